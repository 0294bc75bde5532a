/*
 * Adds Solvency II warnings and information notes to the import diagnostics of a run loaded from a
 * workbook. It covers the equity symmetric adjustment, equity classes on asset rows,
 * securitisation spread factors, qualifying residential mortgages, generated interest shocks and
 * market-sensitive liabilities. Check is the entry point and calls six private checks in a fixed
 * order. Each check only reads the RunModel and appends diagnostics, so none changes the run.
 * Where a message names a fallback, it takes that value from the engine (the adjustment used, the
 * normalised equity class, the sensitivity used) rather than recomputing it here.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Solvency II checks applied while opening a run: the symmetric
/// adjustment, the equity class on asset rows, the securitisation spread
/// factors as of the 30 January 2027 date, the interest shocks generated
/// from the Base curves, qualifying residential mortgages and
/// market-sensitive liabilities.
/// </summary>
internal static class SolvencyIiMarketImportChecks
{
    /// <summary>
    /// Sheet name for run-level messages; asset, liability and curve messages name their own sheets
    /// instead.
    /// </summary>
    private const string Sheet = "Solvency II";
    /// <summary>
    /// Cut-off for the securitisation and interest-shock checks, compared with ValuationDate.Date
    /// using &lt;, so a valuation on this exact day counts as on or after it.
    /// </summary>
    internal static readonly DateTime EuAmendedRegulationDate = new(2027, 1, 30);

    /// <summary>
    /// Invariant formatting keeps the decimal separator and percent layout of the messages the same
    /// on every machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A null RegulatoryCalculations or a null SolvencyII flag both fall back to true, so the
        // checks are skipped only when Solvency II is explicitly switched off.
        if (!(run.RegulatoryCalculations?.SolvencyII ?? true))
        {
            return;
        }

        // The order of these calls only sets the order in which diagnostics are appended; no check
        // depends on another.
        CheckSymmetricAdjustment(diagnostics, run);
        CheckEquityClasses(diagnostics, run);
        CheckSecuritisationFactors(diagnostics, run);
        CheckQualifyingMortgages(diagnostics, run);
        CheckInterestShocks(diagnostics, run);
        CheckLinkedLiabilities(diagnostics, run);
    }

    private static void CheckSymmetricAdjustment(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Only rows for the run's regime count, and the name is trimmed and compared ignoring
        // case. If the parameter appears more than once, the last row is the one checked.
        var parameter = run.ScalarParameters.LastOrDefault(p => p.Regime == run.Regime
            && p.Name.Trim().Equals("EquitySymmetricAdjustment", StringComparison.OrdinalIgnoreCase));
        // Without the parameter, neither the corridor warning nor the EU corridor note below is
        // added.
        if (parameter is null)
        {
            return;
        }

        // The corridor comes from AlvirioEquityRisk, and the warning reports the adjustment that
        // engine actually uses rather than the entered value.
        var cap = AlvirioEquityRisk.SymmetricAdjustmentCap(run);
        // NaN and infinities always warn. The 1e-12 tolerance keeps a value equal to the cap from
        // warning because of rounding. With cap 0.10, an entry of -0.12 warns and an entry of 0.10
        // does not.
        if (!double.IsFinite(parameter.Value) || Math.Abs(parameter.Value) > cap + 1e-12)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Sheet,
                "EquitySymmetricAdjustment",
                $"The equity symmetric adjustment {Percent(parameter.Value)} is outside the corridor of ±{Percent(cap)}; {Percent(AlvirioEquityRisk.SymmetricAdjustment(run))} is used.",
                "Enter the published symmetric adjustment as a decimal (−2.5% as -0.025), or change the corridor with the scalar parameter EquitySymmetricAdjustmentCap.");
        }
        // This note is added for every EU post-reform run that has the parameter, whether or not
        // the value was inside the corridor.
        if (run.Regime == Regime.EUPostReform)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Sheet,
                "EquitySymmetricAdjustmentCap",
                "The symmetric adjustment corridor used for the EU regime is ±" + Percent(cap) + ". The EU reform (Directive (EU) 2025/2) widens the original ±10% corridor for valuations from 30 January 2027.",
                "Confirm the corridor that applies at the valuation date and set the scalar parameter EquitySymmetricAdjustmentCap if it differs.");
        }
    }

    private static void CheckEquityClasses(WorkbookImportDiagnostics diagnostics, RunModel run)
    {

        foreach (var asset in run.Assets)
        {
            // Text that did not match a known class is kept separately from the normalised class.
            // The message names the class derived from the CIC, which is the one charged.
            if (!string.IsNullOrWhiteSpace(asset.UnrecognisedAlvirioEquityType))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Assets",
                    asset.Id,
                    "ALVIRIO_EquityType '" + asset.UnrecognisedAlvirioEquityType + "' is not a Solvency II equity class; the class from the CIC (" + AlvirioEquityTypes.ListingDefault(asset) + ") is used.",
                    "Choose " + string.Join(", ", AlvirioEquityTypes.All) + ", or leave the cell blank for the class from the CIC.");
            }

            // An empty result means no class was declared; the later checks test Length == 0 for
            // that.
            var alvirioEquityType = AlvirioEquityTypes.Normalize(asset.AlvirioEquityType);
            // Any asset class containing "equity" in any case counts, so a class such as "Private
            // equity" qualifies. Type 2 alternatives and structured optional fixed income with an
            // equity underlying also count as equity exposure.
            var isEquity = asset.AssetClass.Contains("equity", StringComparison.OrdinalIgnoreCase)
                || AlternativeInvestmentEngine.IsType2Alternative(asset)
                || (asset.IsStructuredOptionalFixedIncome
                    && asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase));
            // The fund case is tested first and the next branch is an else-if, so a fund gets at
            // most one of these two notes. "Long-term equity" on a fund gets no note at all.
            if (alvirioEquityType.Length > 0 && asset.IsFund && alvirioEquityType != "Long-term equity")
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    "ALVIRIO_EquityType '" + alvirioEquityType + "' on a fund is not used: a fund is charged through its look-through holdings (only Long-term equity applies at fund level).",
                    "Set the equity class on the fund's holdings, or clear the cell.");
            }
            else if (alvirioEquityType.Length > 0 && !asset.IsFund && !isEquity)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    $"ALVIRIO_EquityType '{alvirioEquityType}' is set on an asset without equity exposure (class {asset.AssetClass}); it has no effect.",
                    "Clear the cell, or correct the asset class.");
            }

            // CIC 32 vs XL31: 32 is the equity of a real estate related corporation (type 1),
            // an unlisted share is XL31 (type 2).
            if (alvirioEquityType.Length == 0
                && asset.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase)
                && asset.EffectiveCicCode.Trim() == "32")
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    "CIC 32 is the equity of a real estate related corporation and is charged as type 1 equity. An unlisted share is CIC XL31 (type 2).",
                    "For an unlisted holding, enter CIC XL31 or choose Type 2 in ALVIRIO_EquityType.");
            }

            // Infrastructure shocks (Art 164a) only ever apply when declared.
            if (alvirioEquityType.Length == 0
                && InvestmentKinds.IsInfrastructureEquity(asset)
                && asset.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    "This infrastructure equity is charged at the type 1 or type 2 shock of its listing. The reduced shocks of qualifying infrastructure (30%) and infrastructure corporates (36%) are never inferred.",
                    "If the holding meets Art 164a or 164b, choose Qualifying infrastructure or Infrastructure corporate in ALVIRIO_EquityType.");
            }

            // These names must match the normalised spelling from AlvirioEquityTypes.Normalize
            // exactly, since the comparison is ordinal and case-sensitive.
            if ((alvirioEquityType == "Strategic participation" || alvirioEquityType == "Qualifying infrastructure" || alvirioEquityType == "Infrastructure corporate")
                && asset.UseLongTermEquityTreatment)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    "The Long-Term Equity assertion is not applied to a " + alvirioEquityType.ToLowerInvariant() + ": its own shock applies.",
                    "Clear UseLongTermEquityTreatment or choose Type 1 / Type 2 / Long-term equity.");
            }
        }
    }

    private static void CheckSecuritisationFactors(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Runs only for the EU post-reform regime valued on or after the cut-off; all other runs
        // get no securitisation note.
        if (run.Regime != Regime.EUPostReform || run.ValuationDate.Date < EuAmendedRegulationDate)
        {
            return;
        }

        // Rows flagged LookThroughOnly are not counted. For example, three securitisation rows,
        // one of them look-through only, give "2 securitisation positions".
        var securitisations = run.Assets.Count(x => x.IsSecuritisation && !x.LookThroughOnly);
        if (securitisations == 0)
        {
            return;
        }

        diagnostics.Add(
            WorkbookIssueSeverity.Information,
            Sheet,
            "Securitisation spread factors",
            $"{securitisations} securitisation position{(securitisations == 1 ? string.Empty : "s")} use the securitisation spread factors of the SpreadParameters tables. Delegated Regulation (EU) 2026/269 amends these factors (Art 178) from 30 January 2027, which is on or before the valuation date {run.ValuationDate:yyyy-MM-dd}.",
            "Check the securitisation rows of the EU SpreadParameters tables against Delegated Regulation (EU) 2026/269; the application uses the workbook table as entered.");
    }

    private static void CheckQualifyingMortgages(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // AlvirioQualifyingMortgages.IsQualifying selects the assets. The two tests below are
        // independent, so one asset can receive both messages.
        foreach (var asset in run.Assets.Where(AlvirioQualifyingMortgages.IsQualifying))
        {
            // The mortgage-specific property value takes precedence, and LoanCollateralValue is
            // used only when it is null. A value of zero or below leads to the warning.
            if ((asset.AlvirioMortgagePropertyValue ?? asset.LoanCollateralValue) <= 0)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Assets",
                    asset.Id,
                    "The qualifying residential mortgage has no residential property value: its loss given default in counterparty default risk is the whole loan.",
                    "Enter the risk-adjusted property value in ALVIRIO_MortgagePropertyValue (or LoanCollateralValue).");
            }

            // Either a non-direct-loan mortgage or a loan subtype other than "Residential
            // mortgage" (case ignored) triggers the note.
            if (!asset.IsDirectLoanMortgage
                || !asset.LoanSubtype.Equals("Residential mortgage", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Assets",
                    asset.Id,
                    "The qualifying residential mortgage treatment is used on an asset that is not a residential mortgage loan; it is charged in counterparty default risk (type 2) and excluded from spread and concentration risk.",
                    "Use the treatment only for retail loans secured by residential property that meet Art 191(2)-(13).");
            }
        }
    }

    private static void CheckInterestShocks(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        var settings = run.AlvirioInterestShocks;
        // Without interest-shock settings nothing was generated, so there is nothing to report.
        if (settings is null)
        {
            return;
        }
        // An unrecognised method name is reported here as falling back to the Art 166-167 method.
        if (!string.IsNullOrWhiteSpace(settings.UnrecognisedMethod))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Sheet,
                "AlvirioInterestShockMethod",
                $"Interest shock method '{settings.UnrecognisedMethod}' is not available; the Delegated Regulation 2015/35 Art 166-167 method is used.",
                "Use 'Delegated Regulation 2015/35 Art 166-167' or 'Delegated Regulation 2026/269 (EU post-reform)', or supply the shocked Up/Down curves on the Curves tab.");
        }

        // Only series generated for the run's own regime are reported; with none, the notes and
        // the EU method warning below are all skipped.
        var generated = settings.GeneratedSeries.Where(x => x.Regime == run.Regime).ToList();
        if (generated.Count == 0)
        {
            return;
        }

        // The summary lists at most 12 series, and an ellipsis is appended when there are more.
        // With 14 generated curves, 12 are named, followed by " …".
        var summary = string.Join(", ", generated.Select(
            x => $"{x.Currency} {(x.CurveType == CurveType.RFRVA ? "with volatility adjustment" : "risk-free")} {x.Scenario.ToString().ToLowerInvariant()}").Take(12));
        // The sentence on replaced curves is appended only when at least one supplied curve was
        // overwritten.
        var replaced = generated.Count(x => x.ReplacedSupplied);
        diagnostics.Add(
            WorkbookIssueSeverity.Information,
            "Curves",
            "Interest shocks",
            $"{generated.Count} shocked curve{(generated.Count == 1 ? " was" : "s were")} generated from the Base curves with the {string.Join(" / ", generated.Select(x => x.Method).Distinct())} method ({string.Join(" / ", generated.Select(x => x.TableSource).Distinct()).ToLowerInvariant()}): {summary}{(generated.Count > 12 ? " …" : string.Empty)}."
            + (replaced <= 0 ? string.Empty : $" {replaced} supplied curve{(replaced == 1 ? " was" : "s were")} replaced (GenerateAlvirioInterestShocks = TRUE)."),
            "No action is needed if the regulation shocks apply. Supply the Up/Down curves on the Curves tab, use the Curve builder, or (2015/35 method) replace the factor table with the scalar parameters AlvirioInterestShock.Up.<years> and AlvirioInterestShock.Down.<years>, to use other shocks.");
        // Duplicate notes are collapsed, so a note produced by several currencies gives a single
        // warning.
        foreach (var note in generated.Where(x => !string.IsNullOrWhiteSpace(x.Note)).Select(x => x.Note).Distinct())
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Sheet,
                "AlvirioInterestShockMethod",
                note,
                "Load a curve data workbook that includes Solvency II (Settings CurveDataWorkbook) with ALVIRIO_CurrencyParameters, ALVIRIO_LlfrComponents and ALVIRIO_InterestRateShocks rows for every currency, or supply the shocked Up/Down curves on the Curves tab.");
        }

        // The method name is compared exactly and with case, so it must match the text the
        // generator stores on each series.
        if (generated.Any(x => x.Method == "Delegated Regulation 2015/35 Art 166-167") && run.Regime == Regime.EUPostReform
            && run.ValuationDate.Date >= EuAmendedRegulationDate)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Curves",
                "Interest shocks",
                $"Generated shocks use the original Art 166/167 factor tables. From 30 January 2027 the EU reform (Delegated Regulation (EU) 2026/269) applies a different interest-rate shock method.",
                "Set AlvirioInterestShockMethod to 'Delegated Regulation 2026/269 (EU post-reform)' with a Solvency II curve data workbook (or build the curves with the Curve builder), or supply the EU shocked Up/Down curves on the Curves tab.");
        }
    }

    private static void CheckLinkedLiabilities(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Only liabilities with an imported value are examined. NaN fails both range tests but is
        // caught by the IsFinite test. For example, 1.5 is reported as outside 0 to 1.
        foreach (var liability in run.Liabilities.Where(x =>
                     x.ImportedAlvirioMarketSensitivity is { } value && (value < 0 || value > 1 || !double.IsFinite(value))))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Liabilities",
                liability.Id,
                $"ALVIRIO_MarketSensitivity {liability.ImportedAlvirioMarketSensitivity!.Value.ToString("0.####", Inv)} is outside 0 to 1; {Percent(liability.AlvirioMarketSensitivity)} is used.",
                "Enter the share of the best estimate that moves with the backing assets as a decimal (60% as 0.6).");
        }

        // Counts liabilities whose sensitivity in use is strictly positive; zero means the value
        // does not follow the assets.
        var linked = run.Liabilities.Where(x => x.AlvirioMarketSensitivity > 0).ToList();
        if (linked.Count > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                "ALVIRIO_MarketSensitivity",
                $"{linked.Count} liabilit{(linked.Count == 1 ? "y moves" : "ies move")} with the backing assets under the Solvency II equity, property, spread and currency stresses (simplification: backed pro rata by the whole asset portfolio).",
                "No action is needed. Set ALVIRIO_MarketSensitivity to 0 for business whose value does not follow the assets.");
        }
    }

    /// <summary>
    /// The "%" format multiplies by 100 and keeps up to two decimals, so -0.025 prints as "-2.5%"
    /// and 0.1 as "10%".
    /// </summary>
    private static string Percent(double value) => value.ToString("0.##%", Inv);
}
