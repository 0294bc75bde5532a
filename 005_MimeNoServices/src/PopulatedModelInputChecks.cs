/*
 * Runs a fixed set of consistency checks over an already populated RunModel and records findings
 * in the import diagnostics as warnings or information entries, never as errors or exceptions.
 * Check calls the four checks in turn; each reads only the run and adds at most one issue, except
 * the rating band check, which can add two. The FX quotation check relies on UsedCurrencies to
 * collect currencies from the run's positions. Both compare codes after Normalize has trimmed and
 * upper-cased them.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Input checks that run against the populated model.
/// </summary>
internal static class PopulatedModelInputChecks
{
    /// <summary>
    /// Invariant culture keeps the dates and ratios written into messages the same whatever the
    /// machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Compared case-insensitively, so an entered band of bbb or nr counts as known; anything
    /// outside this set is reported by CheckRatingBands.
    /// </summary>
    private static readonly HashSet<string> KnownRatingBands = new(StringComparer.OrdinalIgnoreCase)
    {
        "AAA", "AA", "A", "BBB", "BB", "B", "CCC", "CC", "C", "D", "NR"
    };

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        CheckFxAsOfDates(diagnostics, run);
        CheckFxQuotation(diagnostics, run);
        CheckTargetSolvencyRatio(diagnostics, run);
        CheckRatingBands(diagnostics, run);
    }

    /// <summary>
    /// Flag a currency with no quotation against the reporting currency. TryRate triangulates
    /// through other rates, but the ICS calculations need a rate against the reporting currency.
    /// </summary>
    internal static void CheckFxQuotation(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A blank or missing reporting currency leaves nothing to quote against, so the check
        // stops without reporting.
        var reporting = Normalize(run.ReportingCurrency);
        if (reporting.Length == 0) return;
        var unquoted = new List<string>();
        foreach (var currency in UsedCurrencies(run).Where(
                     x => !x.Equals(reporting, StringComparison.OrdinalIgnoreCase)))
        {
            // A direct quote counts in either direction, but only with a positive rate, so a zero
            // EUR/USD row leaves EUR unquoted against USD.
            var quoted = run.FxRates.Any(r => r.Rate > 0
                                              && ((Normalize(r.FromCurrency) == currency && Normalize(r.ToCurrency) == reporting)
                                                  || (Normalize(r.FromCurrency) == reporting && Normalize(r.ToCurrency) == currency)));
            if (quoted) continue;
            // A currency that TryRate cannot convert at all is skipped, so this entry lists only
            // currencies reached through other rates.
            if (!FxConverter.TryRate(run, currency, reporting, out _)) continue;
            unquoted.Add(currency);
        }

        if (unquoted.Count == 0) return;
        // The count covers every such currency, while the list shows at most the first twelve in
        // ordinal order.
        diagnostics.Add(WorkbookIssueSeverity.Information, "FXRates", "Quotation",
            $"{unquoted.Count} currenc{(unquoted.Count == 1 ? "y has" : "ies have")} no rate against the reporting currency {reporting} " +
            $"and {(unquoted.Count == 1 ? "is" : "are")} converted through other rates (triangulation): {string.Join(", ", unquoted.Take(12))}.",
            $"Quote each currency against the reporting currency {reporting}; the ICS insurance calculations need a rate against the reporting currency.");
    }

    /// <summary>
    /// Flag FX rates dated other than the valuation date.
    /// </summary>
    internal static void CheckFxAsOfDates(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Rates without an AsOfDate are not flagged, and time of day is ignored because only date
        // parts are compared.
        var offDate = run.FxRates.Where(x => x.AsOfDate.HasValue
                                             && x.AsOfDate.Value.Date != run.ValuationDate.Date).ToList();
        if (offDate.Count == 0) return;
        // Distinct dates are sorted ascending; with five distinct off dates the message names the
        // earliest three and adds "and other dates".
        var dates = offDate.Select(x => x.AsOfDate!.Value.Date).Distinct().OrderBy(x => x).Select(x => x.ToString("yyyy-MM-dd", Inv)).ToList();
        // Pairs are deduplicated ignoring case, and the message shows at most eight of them.
        var pairs = offDate.Select(x => $"{x.FromCurrency}/{x.ToCurrency}").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        diagnostics.Add(WorkbookIssueSeverity.Warning, "FXRates", "AsOfDate",
            $"{offDate.Count} FX rate(s) are dated {string.Join(", ", dates.Take(3))}{(dates.Count > 3 ? " and other dates" : string.Empty)}, " +
            $"not the valuation date {run.ValuationDate.ToString("yyyy-MM-dd", Inv)}: {string.Join(", ", pairs.Take(8))}{(pairs.Count > 8 ? " and more" : string.Empty)}.",
            "Use the exchange rates at the valuation date and set AsOfDate to the valuation date.");
    }

    internal static void CheckTargetSolvencyRatio(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Null passes silently, as does any value above 0 up to and including 10. A value of 150
        // gets the percentage wording, while 0 or -1 gets the not-positive wording.
        if (run.TargetSolvencyRatio is not { } value || (value > 0 && value <= 10)) return;
        diagnostics.Add(WorkbookIssueSeverity.Warning, "Settings", "TargetSolvencyRatio",
            value > 10
                ? $"TargetSolvencyRatio {value.ToString("0.##", Inv)} looks like a percentage; it is a decimal multiple (2 = 200%) and projections limit it to 10."
                : $"TargetSolvencyRatio {value.ToString("0.##", Inv)} is not a positive target.",
            "Enter the target as a decimal multiple, for example 2 for 200%.");
    }

    /// <summary>
    /// A supplied rating band outside the known set is used as entered.
    /// </summary>
    internal static void CheckRatingBands(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A blank band means the band is derived from the rating, so only rows with an entered
        // band are checked.
        var supplied = run.RatingMappings.Where(x => !string.IsNullOrWhiteSpace(x.SuppliedRatingBand)).ToList();
        if (supplied.Count == 0) return;
        var unknown = supplied.Where(x => !KnownRatingBands.Contains(x.SuppliedRatingBand!)).ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "RatingMappings", "RatingBand",
                $"{unknown.Count} rating band(s) are not one of {string.Join(", ", KnownRatingBands)}: "
                + string.Join(", ", unknown.Take(8).Select(x => $"{x.Source} {x.Rating} → {x.SuppliedRatingBand}"))
                + ". The entered band is shown as it is.",
                "Enter one of the listed bands, or leave RatingBand blank to derive it from the rating.");
        }

        // Only known bands reach the comparison with RatingScale.Band, so a row appears in at most
        // one of the two messages.
        var mismatched = supplied.Where(x => KnownRatingBands.Contains(x.SuppliedRatingBand!)
            && !x.SuppliedRatingBand!.Equals(RatingScale.Band(x.Rating), StringComparison.OrdinalIgnoreCase)).ToList();
        if (mismatched.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "RatingMappings", "RatingBand",
                $"{mismatched.Count} rating band(s) differ from the band of the rating and are used as entered: "
                + string.Join(", ", mismatched.Take(8).Select(x => $"{x.Source} {x.Rating} → {x.SuppliedRatingBand} (rating band {RatingScale.Band(x.Rating)})")) + ".",
                "Check the RatingBand column; leave it blank to derive the band from the rating.");
        }
    }

    private static IEnumerable<string> UsedCurrencies(RunModel run)
    {
        var currencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(IEnumerable<string> values)
        {
            foreach (var value in values)
            {
                var normalized = Normalize(value);
                if (normalized.Length > 0) currencies.Add(normalized);
            }
        }

        // Assets marked LookThroughOnly add no currency. Credit derivatives add only their CDS
        // currency, and other derivatives add both leg currencies.
        Add(run.Assets.Where(x => !x.LookThroughOnly).Select(x => x.Currency));
        Add(run.Liabilities.Select(x => x.Currency));
        Add(run.OtherLiabilities.Select(x => x.Currency));
        Add(run.SecuritiesFinancingTransactions.Select(x => x.Currency));
        Add(run.Funds.Select(x => x.Currency));
        Add(run.Derivatives.SelectMany(x => x.IsCreditDerivative ? new[] { x.CdsCurrency } : new[] { x.Leg1.Currency, x.Leg2.Currency }));
        // Codes are already normalized, with blanks dropped and duplicates merged; ordinal sorting
        // gives the message a stable order.
        return currencies.OrderBy(x => x, StringComparer.Ordinal);
    }

    /// <summary>
    /// Null becomes empty, so callers test Length; " usd " becomes USD.
    /// </summary>
    private static string Normalize(string currency) => (currency ?? string.Empty).Trim().ToUpperInvariant();
}
