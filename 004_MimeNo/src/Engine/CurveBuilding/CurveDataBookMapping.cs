using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;

namespace MimeNo.Engine.CurveBuilding;

/// <summary>
/// Resolves the Solvency II and ICS market-curve links of a curve data book against its shared
/// MarketCurves quotes, giving the runnable curve data of each regime. The book's own settings
/// are never changed: each mapping works on a copy. A link without a curve, or whose curve has no
/// quotes, leaves its currency waiting for data and says so in the notes.
/// </summary>
internal static class CurveDataBookMapping
{
    /// <summary>
    /// The Solvency II data with, per linked data set and currency, the linked curve less its
    /// credit risk adjustment (the link's, else the workbook default) and the currency's CURA:
    /// the annual zeros to the FSP and the LLFR inputs (<see cref="AlvirioMarketInputs.FromCurve"/>).
    /// </summary>
    public static AlvirioCurveData SolvencyIi(AlvirioCurveData settings, RegulatoryCurveData shared,
        IReadOnlyList<AlvirioMarketLink> links, List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A copy whose market rows are replaced link by link; no data set or currency is "\0".
        var data = settings.WithMarketCurves("\0", "\0", [], []);
        foreach (var link in links)
        {
            var currency = (link.Currency ?? string.Empty).Trim().ToUpperInvariant();
            var dataSet = string.IsNullOrWhiteSpace(link.DataSetId) ? "GLOBAL" : link.DataSetId.Trim();
            var label = $"Solvency II {currency} ({dataSet})";
            if (!Quotes(shared, link.MarketCurveId, label, notes, out var id, out var quotes)) continue;
            var parameters = data.CurrencyParameters.ByDataSet(dataSet, x => x.DataSetId,
                x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (parameters is null)
            {
                notes.Add($"{label}: there is no ALVIRIO_CurrencyParameters row, so the market curve '{id}' cannot be placed.");
                continue;
            }
            try
            {
                var (type, nodes) = RegulatoryCurveMath.Checked(quotes, id);
                var zeros = AlvirioMarketInputs.FromCurve(dataSet, currency, type, nodes,
                    link.CraBps ?? AlvirioMarketLink.DefaultCraBps(parameters), parameters,
                    data.LlfrComponents.ByDataSet(dataSet, x => x.DataSetId,
                        x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)), id);
                notes.AddRange(zeros.Notes.Select(n => $"{label}: {n}"));
                if (zeros.EndsBeforeFsp is { } shortCurve) notes.Add($"{label}: {shortCurve}");
                data = data.WithMarketCurves(dataSet, currency, zeros.Market, zeros.Llfr);
            }
            catch (Exception ex) when (ex is ModelException or FormatException or ArgumentException)
            {
                notes.Add($"{label}: the market curve '{id}' is not used: {ex.Message}");
            }
        }
        return data;
    }

    /// <summary>
    /// The ICS data with, per linked currency, the linked curve's annual zero rates at its own
    /// maturities up to the currency's last observed term as the currency's market quotes. The CRA
    /// stays with ICS_Currencies, which the ICS build takes off.
    /// </summary>
    public static IcsCurveData Ics(IcsCurveData settings, RegulatoryCurveData shared,
        IReadOnlyList<IcsMarketLink> links, List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var data = settings.Copy();
        var market = data.Rows("market");
        data.Tables["market"] = market;
        foreach (var link in links)
        {
            var currency = (link.Currency ?? string.Empty).Trim().ToUpperInvariant();
            var label = $"ICS {currency}";
            if (!Quotes(shared, link.MarketCurveId, label, notes, out var id, out var quotes)) continue;
            var controls = data.Rows("currencies").FirstOrDefault(c =>
                c.S("currency").Trim().Equals(currency, StringComparison.OrdinalIgnoreCase));
            if (controls is null)
            {
                notes.Add($"{label}: there is no ICS_Currencies row, so the market curve '{id}' is not used.");
                continue;
            }
            try
            {
                var lot = controls.I("lot", 1, 100);
                var zeros = RegulatoryCurveMath.Zeros(quotes, id).Where(z => z.Time <= lot + 1e-9).ToList();
                if (!zeros.Any(z => Math.Abs(z.Time - lot) <= 1e-9))
                    notes.Add($"{label}: the market curve '{id}' has no rate at the last observed term ({lot}Y).");
                market.RemoveAll(q => q.S("currency").Trim().Equals(currency, StringComparison.OrdinalIgnoreCase));
                foreach (var (time, rate) in zeros)
                    market.Add(ModelRow.Of(
                        ("id", $"{id}-{time.ToString("0.########", CultureInfo.InvariantCulture)}Y"),
                        ("currency", currency),
                        ("tenor", time),
                        ("quoteType", "ZeroAnnual"),
                        ("rate", rate),
                        ("price", null),
                        ("frequency", 1d),
                        ("dlt", true),
                        ("priceCraAdjusted", false),
                        ("source", string.IsNullOrWhiteSpace(link.Source) ? $"MarketCurves '{id}'" : link.Source)));
            }
            catch (Exception ex) when (ex is ModelException or FormatException or ArgumentException)
            {
                notes.Add($"{label}: the market curve '{id}' is not used: {ex.Message}");
            }
        }
        return data;
    }

    /// <summary>The quotes of a linked curve; false, with a note, when the link names no curve or
    /// the curve has no quotes on MarketCurves.</summary>
    private static bool Quotes(RegulatoryCurveData shared, string? curveId, string label, List<string> notes,
        out string id, out List<RegMarketQuote> quotes)
    {
        id = (curveId ?? string.Empty).Trim();
        var key = id;
        quotes = key.Length == 0 ? [] : shared.MarketCurves
            .Where(q => (q.CurveId ?? string.Empty).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (key.Length == 0)
            notes.Add($"{label}: no market curve is linked; the currency waits for data.");
        else if (quotes.Count == 0)
            notes.Add($"{label}: the market curve '{key}' has no rates on MarketCurves; the currency waits for data.");
        return quotes.Count > 0;
    }
}
