namespace MimeNo.Engine;

using System.Globalization;
using MimeNo.Models;

/// <summary>
/// The valuation-spread solver distinguishes three outcomes so a failed bracket search is never
/// reported as a solved spread: <c>Solved</c> (the solve reproduced the market value),
/// <c>NotSolved</c> (no spread in the bracket — the residual PV difference to the market value is
/// reported) and <c>InputSpread</c> (the input valuation spread is used).
/// </summary>
public static class SpreadCalibrationStatuses
{
    public const string Solved = "Solved";
    public const string NotSolved = "Not solved";
    public const string InputSpread = "Input spread";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // A valuation spread larger than this in magnitude (50bp) on a government bond more likely
    // indicates a wrong figure or input — such as a notional that does not match the price, or
    // a wrong curve — than credit or illiquidity. Raised when a calibration solves to one.
    internal const double LargeGovernmentSpread = 0.005;
    internal static string LargeGovernmentSpreadNote(AssetInput asset, string status, double solvedSpread)
    {
        // Only a solved spread can be flagged, since a not-solved or input spread is not a
        // calibration result; NaN and infinite values are skipped as well.
        if (status != Solved || !double.IsFinite(solvedSpread) || Math.Abs(solvedSpread) <= LargeGovernmentSpread)
        {
            return string.Empty;
        }

        var linked = InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset);
        // A bond counts as government when it is nominal or inflation-linked, or when its spread
        // treatment starts with "Zero-rated sovereign"; any other asset never gets the note.
        if (!(linked || NominalGiltEngine.IsNominalGovernmentBond(asset)
            || (asset.SpreadTreatment ?? string.Empty).StartsWith("Zero-rated sovereign", StringComparison.OrdinalIgnoreCase)))
        {
            return string.Empty;
        }

        // The spread is reported in whole basis points with a sign, so 0.0072 prints as "+72bp".
        return "The solved valuation spread of " + (solvedSpread * 10000d).ToString("+0;-0", Inv) + "bp over the market-swap curve is large for a government bond: check the notional against the price" + (linked ? " (the market value of an inflation-linked bond is its notional × its real price × its index ratio; PriceQuoteBasis Real clean price takes the quoted real price)" : string.Empty) + " and the curves.";
    }

    internal static string ValuationNote(RunModel run, AssetInput asset, string status, double residual, double solvedSpread = 0d)
    {
        var parts = new List<string>();

        // The residual is the PV difference left after falling back to the Assets tab spread, so
        // it explains why the model value is off.
        if (status == NotSolved)
        {
            parts.Add("The valuation spread could not be solved: no spread between -95% and 500% reproduces the market value, so the Assets tab spread of " + CouponSchedule.Percent(asset.ValuationSpread) + " is used and the model value differs from the market value by " + residual.ToString("N2", Inv) + " " + asset.Currency + ". Check the price, the cashflow inputs and the curves.");
        }

        // Empty unless status is Solved, so this note never appears together with the not-solved
        // note.
        var large = LargeGovernmentSpreadNote(asset, status, solvedSpread);
        if (large.Length > 0)
        {
            parts.Add(large);
        }

        if (InflationLinkedGiltEngine.UsesAssumedFirstIssueDate(asset))
        {
            parts.Add("The first issue date is missing: the base reference index is taken at " + InflationLinkedGiltEngine.AssumedFirstIssueDate(run.ValuationDate).ToString("yyyy-MM-dd", Inv) + " (12 months before the valuation date). Supply the first issue date or the base reference index.");
        }

        if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            var sources = InflationIndexSources.For(run, asset.Currency, asset.InflationIndexType);
            // A note is added only when the index sources come from another currency; a null
            // source adds nothing.
            if (sources is not null && sources.UsesOtherCurrency)
            {
                parts.Add(sources.BondNote());
            }
        }
        // Parts are joined with single spaces; with no applicable notes the result is an empty
        // string.
        return string.Join(" ", parts);
    }

    internal static string WithValuationNote(string coverageNote, string valuationNote)
    {
        // A whitespace-only valuation note leaves the coverage note as it stands; otherwise the
        // two are joined with a single space.
        if (!string.IsNullOrWhiteSpace(valuationNote))
        {
            return string.IsNullOrWhiteSpace(coverageNote)
                ? valuationNote
                : coverageNote.TrimEnd() + " " + valuationNote;
        }

        return coverageNote;
    }
}
