/*
 * Adds import diagnostics for a run only when its Bermuda solvency capital requirement flag is on.
 * Check is the entry point: it substitutes empty settings when none are present, then runs three
 * independent checks, each adding at most one issue under the same sheet name. The checks cover
 * the FX proxy fallback, derivatives without a rated counterparty row, and the parameters of any
 * enabled capital modules. Numbers in messages are formatted with the invariant culture, so the
 * text is the same on every machine locale.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Engine.Bermuda;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Import-time diagnostics for the Bermuda BSCR workbooks. The FX proxy fallback, the
/// derivative counterparty ratings and the optional capital-module parameters are
/// unsourced or implementer-specific inputs (BMA BSCR instructions handbook), so a run
/// that relies on them must say so.
/// </summary>
internal static class BermudaImportChecks
{
    private const string Sheet = "BMA";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Comparing with true treats a missing RegulatoryCalculations or a null flag the same as
        // false.
        if (run.RegulatoryCalculations?.BermudaSolvencyCapitalRequirement != true)
            return;

        // Default settings let each check see empty values rather than null.
        var settings = run.BermudaBscrSettings ?? new BermudaBscrSettingsInput();
        CheckProxy(diagnostics, settings);
        CheckDerivativeCounterparties(diagnostics, run, settings);
        CheckCapitalModules(diagnostics, settings);
    }

    private static void CheckProxy(WorkbookImportDiagnostics diagnostics, BermudaBscrSettingsInput settings)
    {
        var proxy = BermudaBscrProxyCalculator.Calculate(settings);
        if (!proxy.UsesFallbackFactor)
            return;
        diagnostics.Add(WorkbookIssueSeverity.Warning, Sheet, "FX proxy",
            $"Neither the ECR history nor a capital-allocation factor (BSCRProxyFactor) is entered, so the Bermuda currency capital uses the documented fallback factor of 10%. It is not a BMA-prescribed value and the currency charge is flagged.",
            "Enter the ECR and total EBS liabilities of the last three submissions (FX proxy history on the BMA sheet), or a factor in BSCRProxyFactor, or choose the First submission method.");
    }

    private static void CheckDerivativeCounterparties(WorkbookImportDiagnostics diagnostics, RunModel run, BermudaBscrSettingsInput settings)
    {
        // Only rows with both a non-blank DerivativeId and a rating count as rated; IDs are
        // trimmed and compared case-insensitively, so a row for " FX1 " covers a derivative with
        // Id "fx1".
        var rated = (settings.CounterpartyExposures ?? new List<BermudaCounterpartyExposureInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.DerivativeId) && x.BscrRating is not null)
            .Select(x => x.DerivativeId!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The lookup trims the derivative Id, but the message lists the Id as entered.
        var unmatched = run.Derivatives
            .Where(d => !rated.Contains(d.Id.Trim()))
            .Select(d => d.Id)
            .ToList();
        // No issue is added when there are no derivatives or every one has a rated row.
        if (unmatched.Count == 0)
            return;
        // At most ten IDs are listed: with 12 unmatched, the count reads "12", ten IDs follow, and
        // ", …" is appended.
        diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, "Counterparty exposures",
            $"A derivative enters the Bermuda concentration charge through its counterparty (positive value less collateral), not its underlying. {unmatched.Count.ToString("N0", Inv)} derivative(s) have no counterparty BSCR rating on the counterparty exposure table and count as unrated (8) when their value is positive: {string.Join(", ", unmatched.Take(10))}{(unmatched.Count > 10 ? ", …" : string.Empty)}.",
            "Add a row per derivative to the Counterparty exposures section of the BMA sheet with DerivativeId, Counterparty, BscrRating and Collateral.");
    }

    private static void CheckCapitalModules(WorkbookImportDiagnostics diagnostics, BermudaBscrSettingsInput settings)
    {
        var capital = settings.Capital ?? new BermudaCapitalSettingsInput();
        // Each enabled module adds one phrase, and ECR can add up to three; the phrases are joined
        // with "; " into a single message.
        var used = new List<string>();
        // A null credit factor list and an empty one both give the default-factor phrase.
        if (capital.CalculateCreditRisk)
            used.Add((settings.CreditFactors?.Count ?? 0) == 0
                ? "credit factors (none entered: the fixed income corporate bond factors by BSCR rating are used)"
                : $"{settings.CreditFactors!.Count} entered credit factor(s)");
        if (capital.CalculateOperationalRisk)
            used.Add($"operational risk {capital.OperationalRiskPercentage.ToString("0.##%", Inv)} of the BSCR (handbook range 1% to 10%)");
        if (capital.CalculateEcr)
        {
            used.Add((settings.BscrCorrelations?.Count ?? 0) == 0
                ? "BSCR covariance with the prescribed Basic BSCR correlations"
                : $"BSCR covariance with the prescribed Basic BSCR correlations and {settings.BscrCorrelations!.Count} entered correlation(s) replacing their pairs");
            // The MSM formula parameters are listed only when no minimum solvency margin is
            // entered.
            used.Add(capital.MinimumSolvencyMargin is null
                ? $"MSM floor {capital.MsmFloor.ToString("N0", Inv)}, {capital.MsmAssetRate.ToString("0.##%", Inv)} of assets up to {capital.MsmAssetThreshold.ToString("N0", Inv)} and {capital.MsmAssetRateAboveThreshold.ToString("0.##%", Inv)} above, {capital.MsmEcrShare.ToString("0.##%", Inv)} of the ECR"
                : "entered minimum solvency margin");
            if (capital.LcatCharge is not null)
                used.Add("the entered LCAT charge (a separate covariance component)");
        }
        // RiskMarginExcludesMarketRisk takes precedence over RiskMarginOnBscr; with neither set,
        // the run-off basis is the ECR.
        if (capital.CalculateEbs)
            used.Add($"risk margin {capital.RiskMarginCostOfCapital.ToString("0.##%", Inv)} cost of capital with {capital.RiskMarginRunoffRate.ToString("0.##%", Inv)} annual run-off of the {(capital.RiskMarginExcludesMarketRisk ? "BSCR without market risk" : capital.RiskMarginOnBscr ? "BSCR" : "ECR")}");
        if (capital.ApplyTiering)
            used.Add($"tier limits (Tier 1 at least {capital.Tier1MinimumShare.ToString("0.##%", Inv)}, Tier 3 at most {capital.Tier3MaximumShare.ToString("0.##%", Inv)}, Tier 2 + 3 at most {capital.Tier2And3MaximumShare.ToString("0.##%", Inv)} of the ECR)");
        // With no optional module enabled, no capital-modules issue is added.
        if (used.Count == 0)
            return;
        diagnostics.Add(WorkbookIssueSeverity.Information, Sheet, "Capital modules",
            $"Optional Bermuda capital modules are on. Parameters used: {string.Join("; ", used)}.",
            "Confirm each parameter against the Insurance (Prudential Standards) (Class C, Class D and Class E Solvency Requirement) Rules 2011 and the BMA BSCR instructions handbook, and record the source in the capital modules section.");
    }
}
