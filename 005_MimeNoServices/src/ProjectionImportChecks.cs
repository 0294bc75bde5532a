/*
 * Runs import-time plausibility checks over a loaded run for the forward projection. It adds
 * warnings or information notes to a shared WorkbookImportDiagnostics and does not change or
 * reject any data. Check calls three passes in turn: the percentage columns of the market paths,
 * the settings of each scenario, and whether the unit-linked classification, the market
 * sensitivity and the operational-risk inputs agree. Each diagnostic carries a sheet, a row key, a
 * message and a remedy. Numbers inside the messages go through Number, so they print the same on
 * any machine culture.
 */
using System.Globalization;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Models;
namespace MimeNo.Services;
internal static class ProjectionImportChecks
{
    /// <summary>
    /// Scalar inputs of the operational-risk calculation. If any of them is non-zero, unit-linked
    /// operational data counts as entered (see the last check in CheckUnitLinkedConsistency).
    /// </summary>
    private static readonly string[] UnitLinkedOperationalInputs =
        ["UnitLinkedEarnedPremiumCurrent", "UnitLinkedTechnicalProvisions", "UnitLinkedAnnualExpenses"];

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        CheckMarketPathPercentages(diagnostics, run);
        CheckScenarioSettings(diagnostics, run);
        CheckUnitLinkedConsistency(diagnostics, run);
    }

    private static void CheckMarketPathPercentages(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A null collection is read as empty, so a workbook without this sheet gives no warnings.
        // All four spread columns are collected first, so one row gives at most one warning naming
        // every field above 1. For example, DowngradeShare 20 with DefaultRate 0.02 reports only
        // 'DowngradeShare 20'.
        foreach (ProjectionSpreadShockInput shock in run.ProjectionSpreadShocks ?? [])
        {
            List<string> fields = [];
            if (shock.DowngradeShare > 1d) fields.Add($"DowngradeShare {Number(shock.DowngradeShare)}");
            if (shock.DefaultRate > 1d) fields.Add($"DefaultRate {Number(shock.DefaultRate)}");
            if (shock.RecoveryRate > 1d) fields.Add($"RecoveryRate {Number(shock.RecoveryRate)}");
            if (shock.RebalancedShare > 1d) fields.Add($"RebalancedShare {Number(shock.RebalancedShare)}");
            if (fields.Count == 0) continue;
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ProjectionSpreadShocks",
                $"{shock.ScenarioId} / {shock.ComponentId} / year {Number(shock.ProjectionYear)}",
                $"{string.Join(", ", fields)} look like whole-number percentages. These columns are decimals (0.20 = 20%); values above 1 are used as 100%.",
                "Enter shares and rates as decimals, for example 0.20 for 20%.");
        }

        foreach (ProjectionEquityShockInput shock in run.ProjectionEquityShocks ?? [])
        {
            // The absolute value is tested because a level shock may be negative. A value of -30
            // warns, while -1 (a full fall) and -0.3 pass. The spread columns above are only
            // checked against the upper bound.
            if (Math.Abs(shock.ShockPercent) <= 1d) continue;
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ProjectionEquityShocks",
                $"{shock.ScenarioId} / {shock.ComponentId} / year {Number(shock.ProjectionYear)}",
                $"ShockPercent {Number(shock.ShockPercent)} looks like a whole-number percentage. The column is a decimal level change (-0.30 = -30%); a level below -100% is held at -100%.",
                "Enter the level shock as a decimal, for example -0.30 for a 30% fall.");
        }

        foreach (ProjectionFxPathInput path in run.ProjectionFxPaths ?? [])
        {
            // The pattern match skips rows with no ShockPercent as well as rows within ±1, so a
            // blank FX shock is never reported.
            if (path.ShockPercent is not { } shock || Math.Abs(shock) <= 1d) continue;
            diagnostics.Add(WorkbookIssueSeverity.Warning, "ProjectionFXPaths",
                $"{path.ScenarioId} / {path.Currency} / year {Number(path.ProjectionYear)}",
                $"ShockPercent {Number(shock)} looks like a whole-number percentage. The column is a decimal change in the FX rate (0.10 = +10%).",
                "Enter the FX shock as a decimal, for example 0.10 for a 10% rise.");
        }
    }

    private static void CheckScenarioSettings(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (ProjectionScenarioInput scenario in run.ProjectionScenarios ?? [])
        {
            // The bound includes 1 itself, so a rate of exactly 100% is flagged, as is 25 typed
            // for 25%.
            if (scenario.ProjectionTaxRate >= 1d)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ProjectionScenarios", scenario.ScenarioId,
                    "ProjectionTaxRate is 100% or more (values above 1 are used as 100%). It looks like a whole-number percentage.",
                    "Enter the tax rate on projected profit as a decimal, for example 0.25 for 25%.");
            }

            // A strain of 5 is reported as a best estimate of 6 × premium, the 1 + strain figure
            // that the message prints. A strain of exactly ±1 is also flagged.
            if (Math.Abs(scenario.NewBusinessStrain) >= 1d)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ProjectionScenarios", scenario.ScenarioId,
                    $"NewBusinessStrain {Number(scenario.NewBusinessStrain)} means a best estimate at issue of {Number(1d + scenario.NewBusinessStrain)} × premium; it looks like a whole-number percentage.",
                    "Enter the strain as a decimal, for example 0.05 for a 5% cost at issue or -0.05 for a 5% profit.");
            }

            // The two overlay flags only produce Information notes, because the scenario still
            // runs. The overlay is simply not projected while its calculation is off in the run's
            // settings.
            if (scenario.ProjectIcs && !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(run))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "ProjectionScenarios", scenario.ScenarioId,
                    "ProjectIcs is on but the ICS calculation is switched off, so ICS is not projected.",
                    "Switch on the ICS calculation on the Settings tab, or turn ProjectIcs off.");
            }

            if (scenario.ProjectBermudaBscr && !SolvencyCalculationEngine.IsBermudaBscrEnabled(run))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "ProjectionScenarios", scenario.ScenarioId,
                    "ProjectBermudaBscr is on but the Bermuda BSCR calculation is switched off, so it is not projected.",
                    "Switch on the Bermuda BSCR calculation on the Settings tab, or turn ProjectBermudaBscr off.");
            }
        }
    }

    private static void CheckUnitLinkedConsistency(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        bool solvencyII = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        // The unit-linked list is built with UnitLinkedClassification before the Solvency II
        // switch is tested. When Solvency II is off, none of the checks below run.
        List<LiabilityInput> unitLinked = run.Liabilities.Where(UnitLinkedClassification.IsUnitLinkedLiability).ToList();
        if (!solvencyII) return;

        // Liabilities valued on units are excluded, because their best estimate already follows
        // the units without ALVIRIO_MarketSensitivity.
        foreach (LiabilityInput liability in unitLinked.Where(x =>
                     x.AlvirioMarketSensitivity <= 0d && !LiabilityProductModel.ValuedOnUnits(x)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", liability.Id,
                $"'{liability.Name}' is unit-linked business (product archetype, class or name) but ALVIRIO_MarketSensitivity is 0, so the Solvency II equity, property, spread and currency stresses treat its best estimate as not moving with the backing assets. The forward projection links it to the unit-linked assets.",
                "Enter the share of the best estimate that moves with the backing assets in ALVIRIO_MarketSensitivity (1 for fully unit-linked business), or change the class or name if the business is not unit-linked.");
        }

        // This is the reverse mismatch: a positive sensitivity on business that is not classified
        // as unit-linked. It is only Information, because the projection still runs and keeps the
        // liability outside the unit-linked pool.
        foreach (LiabilityInput liability in run.Liabilities.Where(x => x.AlvirioMarketSensitivity > 0d && !UnitLinkedClassification.IsUnitLinkedLiability(x)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", liability.Id,
                $"'{liability.Name}' has ALVIRIO_MarketSensitivity {Number(liability.AlvirioMarketSensitivity)} but is not unit-linked by product archetype, class or name, so the forward projection keeps it outside the unit-linked pool.",
                "If the business is unit-linked, set the product archetype to 'Unit-linked business' or name it as unit-linked.");
        }

        // An input counts as entered when its magnitude exceeds 1e-9, so tiny rounding residues
        // are read as zero. The value 0 is passed to Scalar as the fallback.
        bool unitLinkedOperationalEntered = UnitLinkedOperationalInputs
            .Any(item => Math.Abs(SolvencyCalculationEngine.Scalar(run, item, 0d)) > 1e-9);
        // Only the two mismatched cases are reported: unit-linked liabilities with no inputs, or
        // inputs with no unit-linked liability. When both are present or both are absent, nothing
        // is added. The message wording follows the count: 1 gives 'liability is' and 3 gives
        // 'liabilities are'.
        if (unitLinked.Count > 0 && !unitLinkedOperationalEntered)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Solvency II", "Operational risk",
                $"{unitLinked.Count} unit-linked liabilit{(unitLinked.Count == 1 ? "y is" : "ies are")} present but the operational-risk unit-linked inputs (UnitLinkedEarnedPremiumCurrent, UnitLinkedTechnicalProvisions, UnitLinkedAnnualExpenses) are zero, so operational risk treats all life business as not unit-linked.",
                "Enter the unit-linked earned premiums, technical provisions and annual expenses (Art 204) if the life totals include unit-linked business.");
        }
        else if (unitLinked.Count == 0 && unitLinkedOperationalEntered)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Solvency II", "Operational risk",
                "Operational-risk unit-linked inputs are entered but no liability is unit-linked by product archetype, class or name.",
                "Check the liability classification, or clear the unit-linked operational-risk inputs if there is no unit-linked business.");
        }
    }

    /// <summary>
    /// Prints at most four decimals, with no trailing zeros, in the invariant culture. For example,
    /// 20 prints as '20' and 0.123456 as '0.1235', and the decimal separator is always a point.
    /// </summary>
    private static string Number(double value) => value.ToString("0.####", Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
