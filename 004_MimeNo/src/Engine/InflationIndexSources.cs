/*
 * Works out which inflation curve, index history and seasonality rows value an item in a given
 * currency and index, and builds the notes and actions reported about that choice. For picks the
 * curve currency first through CurveCurrencyOf, which uses the item's own currency when the run
 * has a curve for it under the run's regime and otherwise falls back to the index's canonical
 * currency. History and seasonality rows are then kept only when their normalized index matches
 * and Applies accepts their currency against that curve currency. The note and action methods read
 * the resulting state.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed class InflationIndexSources
{
    private InflationIndexSources(string indexType, string itemCurrency, string curveCurrency,
                                  bool hasCurve, IReadOnlyList<InflationIndexPoint> history,
                                  IReadOnlyList<InflationSeasonalityInput> seasonality)
    {
        IndexType = indexType;
        ItemCurrency = itemCurrency;
        CurveCurrency = curveCurrency;
        HasCurve = hasCurve;
        History = history;
        Seasonality = seasonality;
    }
    public string IndexType { get; }
    public string ItemCurrency { get; }
    public string CurveCurrency { get; }
    public bool HasCurve { get; }
    public IReadOnlyList<InflationIndexPoint> History { get; }
    public IReadOnlyList<InflationSeasonalityInput> Seasonality { get; }
    /// <summary>
    /// True only when a curve exists in the chosen curve currency and that currency differs from
    /// the item's, i.e. the fallback actually found a curve.
    /// </summary>
    public bool UsesOtherCurrency => HasCurve && !Same(CurveCurrency, ItemCurrency);
    public string Label => LabelOf(IndexType, CurveCurrency);

    public static InflationIndexSources For(RunModel run, string currency, string indexType)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A blank currency becomes "GBP"; otherwise it is trimmed and upper-cased, so " eur "
        // gives "EUR".
        var item = ItemCurrencyOf(currency);
        var index = InflationCurveResolver.NormalizeIndex(indexType);
        // The curve currency must be settled before filtering, because Applies compares each row
        // against it.
        var curve = CurveCurrencyOf(run, item, index);
        var history = run.InflationIndexData
            .Where(x => InflationCurveResolver.NormalizeIndex(x.IndexType).Equals(index, StringComparison.OrdinalIgnoreCase)
                        && Applies(x.Currency, index, curve)).ToList();
        // A null seasonality list is treated as empty, so seasonality may be absent while history
        // may not.
        var seasonality = (run.InflationSeasonality ?? new List<InflationSeasonalityInput>())
            .Where(x => InflationCurveResolver.NormalizeIndex(x.IndexType).Equals(index, StringComparison.OrdinalIgnoreCase)
                        && Applies(x.Currency, index, curve)).ToList();
        // HasCurve is checked again in the chosen curve currency, so it can be false when neither
        // the item currency nor the canonical one has a curve.
        return new InflationIndexSources(index, item, curve, HasCurveIn(run, curve, index), history, seasonality);
    }

    public static string CurveCurrencyOf(RunModel run, string currency, string indexType)
    {
        ArgumentNullException.ThrowIfNull(run);
        var item = ItemCurrencyOf(currency);
        var index = InflationCurveResolver.NormalizeIndex(indexType);
        if (HasCurveIn(run, item, index))
        {
            return item;
        }
        // Example: for item "EUR" with no EUR curve, an index whose canonical currency is "GBP"
        // gives "GBP", while an empty canonical keeps "EUR".
        var canonical = InflationCurveResolver.CanonicalCurrency(index);
        return canonical.Length == 0 ? item : canonical;
    }

    public static bool HasCurveIn(RunModel run, string currency, string indexType)
    {
        var index = InflationCurveResolver.NormalizeIndex(indexType);
        foreach (var point in run.InflationCurves)
        {
            // Matching uses the run's own regime, so curves for other regimes never count.
            if (IsCurveOf(point, run.Regime, currency, index))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The currency is matched case-insensitively but not trimmed, so callers pass the
    /// already-normalized currency. The index may match either raw or after normalization.
    /// </summary>
    internal static bool IsCurveOf(InflationCurvePoint point, Regime regime, string currency, string index) =>
        point.Regime == regime
        && point.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)
        && (point.IndexType.Equals(index, StringComparison.OrdinalIgnoreCase)
            || InflationCurveResolver.NormalizeIndex(point.IndexType)
                .Equals(index, StringComparison.OrdinalIgnoreCase));

    public static string EffectiveCurrency(string rowCurrency, string indexType)
    {
        // Rows with no currency are assigned the index's canonical currency, which may be empty.
        if (!string.IsNullOrWhiteSpace(rowCurrency))
        {
            return rowCurrency.Trim().ToUpperInvariant();
        }
        return InflationCurveResolver.CanonicalCurrency(indexType);
    }

    public static bool Applies(string rowCurrency, string indexType, string curveCurrency)
    {
        var effective = EffectiveCurrency(rowCurrency, indexType);
        // An empty effective currency matches any curve currency, so such rows are kept for every
        // item with that index.
        return effective.Length == 0 || effective.Equals(curveCurrency, StringComparison.OrdinalIgnoreCase);
    }

    public static string LabelOf(string indexType, string currency)
    {
        var index = InflationCurveResolver.NormalizeIndex(indexType);
        // The currency is shown only when it differs from the index's canonical currency. For
        // example, a "GBP" curve for a GBP-home index yields just the index name.
        if (!string.IsNullOrWhiteSpace(currency) && !Same(currency.Trim(), InflationCurveResolver.CanonicalCurrency(index)))
        {
            return currency.Trim().ToUpperInvariant() + " " + index;
        }
        return index;
    }

    /// <summary>
    /// Returns an empty string unless a fallback curve is in use. Any curve currency other than USD
    /// is described as the GBP/UK curve.
    /// </summary>
    public string LegNote(int legNumber) =>
        UsesOtherCurrency
            ? $"Leg {legNumber} pays {IndexType} inflation in {ItemCurrency}, but the workbook has no {ItemCurrency} {IndexType} curve: it is valued with the {(!Same(CurveCurrency, "USD") ? "GBP" : "USD")} {IndexType} curve and index history (the {(!Same(CurveCurrency, "USD") ? "UK" : "US")} index)."
            : string.Empty;

    public string BondNote() =>
        UsesOtherCurrency
            ? $"The bond is indexed to {IndexType} in {ItemCurrency}, but the workbook has no {ItemCurrency} {IndexType} curve: it is valued with the {(!Same(CurveCurrency, "USD") ? "GBP" : "USD")} {IndexType} curve and index history (the {(!Same(CurveCurrency, "USD") ? "UK" : "US")} index)."
            : string.Empty;

    /// <summary>
    /// Zero or negative values do not count as history, so a list of only zeros reads as none.
    /// </summary>
    public bool HasHistory => History.Any(x => x.Value > 0d);

    public bool NeedsCurrencyRows
    {
        get
        {
            var canonical = InflationCurveResolver.CanonicalCurrency(IndexType);
            // True when the curve in use is not in the index's home currency, which happens when
            // the item's own currency had a curve. History must then carry that currency.
            return !string.IsNullOrEmpty(canonical) && !Same(canonical, CurveCurrency);
        }
    }

    public string BondNoHistoryNote() =>
        $"The bond is indexed to {IndexType} in {ItemCurrency}, but the workbook has no {IndexType} index history in {CurveCurrency}: it cannot be valued.";

    /// <summary>
    /// When NeedsCurrencyRows holds, the message offers two routes: add rows in the curve currency,
    /// or drop that curve so the home-currency data is used instead.
    /// </summary>
    public string BondNoHistoryAction() =>
        NeedsCurrencyRows
            ? $"Add the monthly index to InflationIndexData with Currency {CurveCurrency}, or remove the {CurveCurrency} {IndexType} curve from InflationCurves so that the index's home-currency curve and history ({InflationCurveResolver.CanonicalCurrency(IndexType)}) are used."
            : "Add the monthly index to InflationIndexData.";

    public string LegAction() =>
        "If the leg references another country's index, add its curve (InflationCurves) and history (InflationIndexData) with Currency " + ItemCurrency + ", or give the index its own name.";

    public string BondAction() =>
        "If the bond references another country's index, add its curve (InflationCurves) and history (InflationIndexData) with Currency " + ItemCurrency + ", or give the index its own name.";

    private static string ItemCurrencyOf(string currency) =>
        string.IsNullOrWhiteSpace(currency) ? "GBP" : currency.Trim().ToUpperInvariant();

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
