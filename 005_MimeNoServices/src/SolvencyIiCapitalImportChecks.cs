/*
 * Adds advisory diagnostics for a run's Solvency II capital inputs, unless the run explicitly
 * switches Solvency II off. Each check reads the run's OtherScrInputs rows, its liabilities or
 * scalar parameters looked up by name through SolvencyIiCapitalRules, and adds Information or
 * Warning entries to the shared diagnostics collection. The checks share no state besides that
 * collection, and none changes the run. Most messages are filed under the "Solvency II" sheet;
 * matching adjustment messages go under "Liabilities".
 */
namespace MimeNo.Services;

/// <summary>
/// Advisory import checks for the Solvency II capital requirements: inputs the engine
/// ignores or only partly uses, values that cannot be applied, and names that do not match.
/// </summary>
internal static class SolvencyIiCapitalImportChecks
{
    private const string Sheet = "Solvency II";
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    internal static void Check(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // Checks are skipped only when the flag is explicitly false; a missing
        // RegulatoryCalculations section makes the null-coalescing default true, so the checks
        // still run.
        if (!(run.RegulatoryCalculations?.SolvencyII ?? true))
        {
            return;
        }

        // The checks are independent, and this call order only sets the order in which their
        // entries appear in the diagnostics.
        CheckUniformCorrelations(diagnostics, run);
        CheckGeographicalDiversification(diagnostics, run);
        CheckRiskMargin(diagnostics, run);
        CheckMcrInputs(diagnostics, run);
        CheckTiers(diagnostics, run);
        CheckMatchingAdjustmentAndTransitional(diagnostics, run);
    }

    private static void CheckUniformCorrelations(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        (string Module, string Item, string Replacement)[] bespoke =
        [
            ("Health", "SLT general", "the Art 151 SLT health matrix"),
            ("Health", "NSLT inter-segment", "the Annex XV NSLT segment correlation (0.5)"),
            ("NonLife", "Premium reserve inter-LoB", "the Annex IV non-life segment matrix"),
        ];
        // Each bespoke entry yields at most one message, and only when a single all-pairs
        // Correlation row exists for the run's regime.
        foreach (var entry in bespoke)
        {
            // All name comparisons ignore case; with duplicate rows, LastOrDefault picks the last
            // one, so its value is the one quoted.
            MimeNo.Models.OtherScrInput? row = run.OtherScrInputs.LastOrDefault(x =>
                x.Regime == run.Regime
                && x.Module.Equals(entry.Module, StringComparison.OrdinalIgnoreCase)
                && x.Group.Equals("Correlation", StringComparison.OrdinalIgnoreCase)
                && x.Item.Equals(entry.Item, StringComparison.OrdinalIgnoreCase)
                && x.Field.Equals("Correlation", StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                continue;
            }

            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Sheet,
                entry.Module + " / Correlation / " + entry.Item,
                $"The single correlation {row.Value.ToString("0.##", Inv)} for every pair ({entry.Module} / {entry.Item}) is no longer used: {entry.Replacement} is applied.",
                "Remove the row, or enter a Correlation row for a single pair (\"A|B\") to change one entry of the standard matrix.");
        }
    }

    private static void CheckGeographicalDiversification(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // Every matching row of the run's regime is checked in any module or group, so duplicate
        // rows each produce their own warning.
        foreach (MimeNo.Models.OtherScrInput row in run.OtherScrInputs.Where(x =>
            x.Regime == run.Regime
            && x.Field.Equals("GeographicalDiversificationFactor", StringComparison.OrdinalIgnoreCase)))
        {
            double value = row.Value;
            // The accepted range is 0 exclusive to 1 inclusive: 1 and 0.4 pass, while 0, -0.2 and
            // 1.3 are flagged. NaN fails both comparisons and is flagged as well.
            if (!(value > 0.0) || !(value <= 1.0))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Sheet,
                    $"{row.Module} / {row.Group} / {row.Item}",
                    "The geographical diversification index " + value.ToString("0.####", Inv) + " is outside 0 to 1; it is bounded to that range.",
                    "Enter the Art 116 index (sum of squared regional volumes ÷ squared total volume); 1 means no geographical diversification.");
            }
        }
    }

    private static void CheckRiskMargin(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // Exactly one of the two risk margin notes can appear: either the calculated-SCR note, or
        // the zero-inputs note in the else branch.
        if (MimeNo.Engine.SolvencyIiCapitalRules.RiskMarginUsesCalculatedScr(run))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Sheet,
                "Risk margin",
                "The risk margin starts from the calculated SCR of the reference undertaking (underwriting, counterparty default and operational risk, less the adjustment for technical provisions; Art 38).",
                "Supply RiskMarginLifeScr0 and RiskMarginNonLifeScr0 (or set RiskMarginUseCalculatedScr to 0) to use your own amounts; RiskMarginCounterpartyShare sets the counterparty share (default 100%).");
        }
        else
        {
            double? calculated = MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "RiskMarginUseCalculatedScr");
            // The zero-inputs note needs all of the following: RiskMarginUseCalculatedScr is
            // absent; both SCR0 scalars are absent or zero, since GetValueOrDefault turns absent
            // into 0; and the run has at least one liability.
            if (calculated is null
                && MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "RiskMarginLifeScr0").GetValueOrDefault() == 0.0
                && MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "RiskMarginNonLifeScr0").GetValueOrDefault() == 0.0
                && run.Liabilities.Count > 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    Sheet,
                    "Risk margin",
                    "RiskMarginLifeScr0 and RiskMarginNonLifeScr0 are entered as zero, so the risk margin is zero (older workbooks wrote these zeros as defaults).",
                    "Delete both rows, or set RiskMarginUseCalculatedScr to 1, to start the risk margin from the calculated SCR of the reference undertaking (Art 38).");
            }
        }

        double? horizon = MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "RiskMarginProjectionYears");
        // Only a supplied horizon below 100 is reported; 100 or more gives no message. The "0"
        // format rounds, so 12.6 is shown as "13 years".
        if (horizon is double years && years < 100.0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Sheet,
                "RiskMarginProjectionYears",
                "The risk-margin run-off stops after " + years.ToString("0", Inv) + " years because RiskMarginProjectionYears is supplied; without it the SCR runs off in full (up to 100 years).",
                "Delete RiskMarginProjectionYears unless a shorter horizon is intended.");
        }
    }

    private static void CheckMcrInputs(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // Items are trimmed and de-duplicated without regard to case, so " Motor " and "motor"
        // give a single check under the first spelling seen.
        foreach (string name in run.OtherScrInputs
                     .Where(x => x.Regime == run.Regime && x.Module.Equals("MCR", StringComparison.OrdinalIgnoreCase))
                     .Select(x => x.Item.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A negative index marks a name that McrSegmentIndex does not recognise; each such
            // distinct name gets one warning.
            if (MimeNo.Engine.SolvencyIiStandardParameters.McrSegmentIndex(name) < 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Sheet,
                    "MCR / " + name,
                    "MCR segment '" + name + "' is not an Annex XIX segment; unless TechnicalProvisionFactor and PremiumFactor are supplied it takes the highest factors (18.6% and 15.9%).",
                    "Use the Annex XIX segment names (for example 'Motor vehicle liability', 'Income protection').");
            }
        }

        // The UK minimum capital requirement applies an absolute floor; with no floor supplied it is not applied.
        if ((MimeNo.Engine.SolvencyIiCapitalRules.McrLifeScalars.Any(name => MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, name) is not null)
            || run.OtherScrInputs.Any(x => x.Regime == run.Regime && x.Module.Equals("MCR", StringComparison.OrdinalIgnoreCase)))
            && run.Regime == MimeNo.Models.Regime.UK)
        {
            // Only absence triggers the warning; a floor supplied as zero counts as supplied.
            if (MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "McrAbsoluteFloor") is null)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Sheet,
                    "McrAbsoluteFloor",
                    "No absolute floor is supplied for the UK minimum capital requirement, so the floor is not applied.",
                    "Enter the PRA absolute floor in the reporting currency as the scalar parameter McrAbsoluteFloor.");
            }
        }
    }

    private static void CheckTiers(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // Without any tiering inputs, none of the tier checks below run, including the note on
        // Tier 1 unrestricted.
        if (!MimeNo.Engine.SolvencyIiCapitalRules.TieringInputsSupplied(run))
        {
            return;
        }

        foreach (string name in MimeNo.Engine.SolvencyIiCapitalRules.TierScalars)
        {
            // OwnFundsTier1Unrestricted is excluded from the negative check. Each other negative
            // tier is reported with "N0" formatting, so -1234567.8 reads "-1,234,568".
            if (MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, name) is double amount
                && amount < 0.0
                && name != "OwnFundsTier1Unrestricted")
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Sheet,
                    name,
                    name + " is negative (" + amount.ToString("N0", Inv) + "); it is taken as zero.",
                    "Enter the own funds of the tier as a positive amount.");
            }
        }

        // This note appears whenever tiering inputs exist but Tier 1 unrestricted is not among
        // them.
        if (MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "OwnFundsTier1Unrestricted") is null)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Sheet,
                "OwnFundsTier1Unrestricted",
                "Tier 1 unrestricted is not supplied: it is taken as own funds less the other tiers, so the tiers reconcile to the calculated own funds.",
                "Supply OwnFundsTier1Unrestricted to use your own tier 1 amount; any difference to the calculated own funds is then reported.");
        }
    }

    private static void CheckMatchingAdjustmentAndTransitional(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // The pattern skips liabilities whose matching adjustment is null or exactly zero.
        foreach (MimeNo.Models.LiabilityInput liability in run.Liabilities.Where(x => x.MatchingAdjustmentBp is not null and not 0.0))
        {
            double value = liability.MatchingAdjustmentBp.Value;
            diagnostics.Add(
                value < 0.0 || value > 300.0 ? WorkbookIssueSeverity.Warning : WorkbookIssueSeverity.Information,
                "Liabilities",
                liability.Id,
                $"Matching adjustment of {value.ToString("0.##", Inv)} bp added to the risk-free rate of liability '{liability.Id}' (no volatility adjustment on it). " +
                "The spread is used as entered and kept under the interest-rate shocks; " +
                (liability.MaPortfolio.Length > 0
                    ? "it moves with the spreads of the assets of MA portfolio '" + liability.MaPortfolio + "' in the spread risk scenario and the credit-spread scenarios."
                    : "without an MA_Portfolio it does not move in the spread risk scenario or the credit-spread scenarios."),
                liability.MaPortfolio.Length > 0
                    ? "Check the spread against the approved matching adjustment calculation (the Matching adjustment page works it out for the portfolio)."
                    : "Enter the MA_Portfolio of the liability and of the assets that back it, and check the spread against the approved calculation.");
        }

        // A deduction that is absent or zero is not reported. Any other value gets one entry, a
        // Warning when it is negative.
        if (MimeNo.Engine.SolvencyIiCapitalRules.OptionalScalar(run, "TransitionalTechnicalProvisionsDeduction") is double deduction
            && deduction != 0.0)
        {
            diagnostics.Add(
                deduction < 0.0 ? WorkbookIssueSeverity.Warning : WorkbookIssueSeverity.Information,
                Sheet,
                "TransitionalTechnicalProvisionsDeduction",
                "A transitional deduction from technical provisions of " + deduction.ToString("N0", Inv) + " is applied (Art 308d): it raises own funds and the SCR is not recalculated for it."
                    + (deduction < 0.0 ? " A negative amount is taken as zero." : string.Empty),
                "Enter the approved deduction at the valuation date as a positive amount; projections reduce it linearly to nil on 1 January 2032.");
        }
    }
}
