using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// The treatments of the market-derived inputs of the Solvency II risk-free curve.
/// </summary>
public static class AlvirioMarketInputs
{
    /// <summary>
    /// Turns a curve's quotes into the market inputs. Only the quotes at a maturity of one year or longer are used,
    /// and where DLT maturities are set only the quotes at those maturities. The credit risk adjustment and the
    /// currency's curve adjustment are taken off the quoted rates. Par quotes are bootstrapped; zero quotes are
    /// converted to annual compounding and read at each whole year up to the last quoted maturity. The annual
    /// zeros up to the FSP form the market curve, and the zeros with the LLFR component maturities feed the LLFR.
    /// </summary>
    public static AlvirioMarketZeros FromCurve(
        string dataSetId,
        string currency,
        string quoteType,
        IReadOnlyList<(double MaturityYears, double SpotRate)> quotes,
        double craBps, CurrencyParameterInput parameters,
        IEnumerable<LlfrComponentInput> components, string? curveId)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var b = new AlvirioMarketZeros();
        var curveLabel = string.IsNullOrWhiteSpace(curveId) ? currency : $"'{curveId}'";
        var type = RegulatoryQuoteTypes.Normalize(quoteType);
        if (type.Length == 0) type = "ZeroAnnual";
        var componentStops = components.Where(c => c.Weight != 0).Select(c => c.MaturityYears).ToList();
        // Both adjustments are in basis points and taken off every quoted rate before any
        // conversion or bootstrap; 10 bp CRA and 5 bp CURA remove 0.0015.
        var adjustment = (craBps + parameters.CuraBps) / 10000.0;
        if (craBps != 0 && string.Equals(parameters.Instrument, "OIS", StringComparison.OrdinalIgnoreCase))
        {
            b.Notes.Add(string.Create(CultureInfo.InvariantCulture, $"The curve is of overnight indexed swaps (CurrencyParameters Instrument OIS), to which EIOPA applies no credit risk adjustment; the {craBps:0.##} bp entered is taken off."));
        }
        // One usable quote per maturity (the last kept), in maturity order, non-finite quotes dropped, and only
        // the quotes at a maturity of one year or longer used.
        var nodes = quotes
            .Where(q => double.IsFinite(q.MaturityYears) && double.IsFinite(q.SpotRate))
            .GroupBy(q => Math.Round(q.MaturityYears, 10))
            .Select(g => (MaturityYears: g.Key, SpotRate: g.Last().SpotRate))
            .OrderBy(q => q.MaturityYears).ToList();
        // The cut happens after grouping, so a duplicate maturity below one year never displaces a
        // kept quote.
        nodes.RemoveAll(q => q.MaturityYears < 1 - 1e-9);
        var dlt = DltTenors.Parse(parameters.DltTenors);
        if (dlt.Count > 0)
        {
            // The LLFR component maturities join the DLT set; only the quotes at those maturities are used, and
            // the DLT maturities up to the last quote that have no quote are noted.
            foreach (var m in componentStops) dlt.Add(m);
            // Quotes are matched to DLT maturities within 1e-9, the same tolerance used for the
            // grouping and whole-year tests, so a maturity rounded to ten places still matches.
            nodes.RemoveAll(q => !dlt.Any(d => Math.Abs(d - q.MaturityYears) < 1e-9));
            var lastQuoted = nodes.Count > 0 ? nodes[^1].MaturityYears : 0;
            // Only DLT maturities at or before the last kept quote count as missing; those beyond
            // the curve's end are left to the flat extension below.
            var missing = dlt.Where(d => d <= lastQuoted + 1e-9 && !nodes.Any(q => Math.Abs(q.MaturityYears - d) < 1e-9)).ToList();
            if (missing.Count > 0)
                b.Notes.Add(string.Create(CultureInfo.InvariantCulture, $"Curve {curveLabel} has no quote at the DLT maturities {DltTenors.Format(missing)}Y; the curve runs on constant forward rates between the quotes it has."));
        }
        // Stops here when filtering leaves no quote, because both branches below read the last
        // node.
        Guard.Require(nodes.Count > 0, "NO_DLT_QUOTES", $"{currency}: curve {curveLabel} has no quote at a maturity of one year or longer that is used.", "MarketCurves");
        List<(double MaturityYears, double SpotRate)> zeros;
        if (type is "ParAnnual" or "ParSemiAnnual" or "ParQuarterly")
        {
            var frequency = type switch { "ParSemiAnnual" => 2, "ParQuarterly" => 4, _ => 1 };
            // A zero or negative CouponFrequency keeps the frequency given by the quote type.
            if (parameters.CouponFrequency > 0 && parameters.CouponFrequency != frequency)
            {
                b.Notes.Add(string.Create(CultureInfo.InvariantCulture, $"Curve {curveLabel} is quoted {type}; its par rates are bootstrapped with the currency's {parameters.CouponFrequency} coupons a year (CurrencyParameters CouponFrequency)."));
                frequency = parameters.CouponFrequency;
            }
            zeros = EiopaBootstrap.FromPar(nodes.Select(q => (q.MaturityYears, q.SpotRate - adjustment)).ToList(), frequency, curveId);
            b.Method = string.Create(CultureInfo.InvariantCulture, $"par rates at {DltTenors.Format(nodes.Select(q => q.MaturityYears))}Y less {craBps:0.##} bp CRA{(parameters.CuraBps != 0 ? $" and {parameters.CuraBps:0.##} bp CURA" : string.Empty)}, bootstrapped with {frequency} coupons a year and constant forward rates between them");
        }
        else
        {
            var annual = nodes.Select(q =>
            {
                // Each zero is made annual before the adjustment is taken off; a continuous 0.02
                // becomes e^0.02 - 1, about 0.0202.
                var z = type switch
                {
                    "ZeroSemiAnnual" => Math.Pow(1 + q.SpotRate / 2, 2) - 1,
                    "ZeroContinuous" => Math.Exp(q.SpotRate) - 1,
                    _ => q.SpotRate
                };
                return (q.MaturityYears, z - adjustment);
            }).ToList();
            // The 1e-9 keeps a last maturity like 9.9999999999 from flooring to 9; a curve whose
            // only quotes lie between one and two years still yields the one-year point through
            // Math.Max.
            var lastWhole = (int)Math.Floor(annual[^1].MaturityYears + 1e-9);
            zeros = Enumerable.Range(1, Math.Max(1, lastWhole)).Select(y => ((double)y, EiopaBootstrap.ZeroAt(annual, y))).ToList();
            // The quotes at maturities that are not whole years are kept at their own maturities.
            foreach (var a in annual.Where(a => !IsWhole(a.MaturityYears))) zeros.Add(a);
            // Sorting after the non-whole maturities are added keeps the points in maturity order
            // for ZeroAt and for the last point read below.
            zeros = zeros.OrderBy(z => z.MaturityYears).ToList();
            b.Method = string.Create(CultureInfo.InvariantCulture, $"zero rates at {DltTenors.Format(nodes.Select(q => q.MaturityYears))}Y less {craBps:0.##} bp CRA{(parameters.CuraBps != 0 ? $" and {parameters.CuraBps:0.##} bp CURA" : string.Empty)}, with constant forward rates between them");
        }

        var fsp = parameters.FspYears;
        // The last point sets where the flat extension starts, both for the FSP market curve and
        // for the LLFR points.
        var last = zeros[^1].MaturityYears;
        if (last < fsp - 1e-9)
            b.EndsBeforeFsp = string.Create(CultureInfo.InvariantCulture, $"Curve {curveLabel} ends at {last.ToString("0.##", CultureInfo.InvariantCulture)}Y, before the FSP ({fsp}Y); its last rate is used flat up to the FSP.");
        // Years run from 1 to the FSP inclusive; an FSP below one adds no market point.
        for (var y = 1; y <= fsp; y++) b.Market.Add(new MarketCurvePoint(dataSetId, currency, y, EiopaBootstrap.ZeroAt(zeros, y)));
        foreach (var z in zeros) b.Llfr.Add(new LlfrMarketPoint(dataSetId, currency, z.MaturityYears, z.SpotRate));
        // The LLFR component maturities up to the curve's end that the curve has no point at.
        var componentMaturities = componentStops.Where(m => m <= last + 1e-9 && !zeros.Any(z => Math.Abs(z.MaturityYears - m) < 1e-9));
        // Points are added only up to the curve's end, so an LLFR component is never read from the
        // flat extension here.
        foreach (var m in componentMaturities) b.Llfr.Add(new LlfrMarketPoint(dataSetId, currency, m, EiopaBootstrap.ZeroAt(zeros, m)));
        // The last rate carried flat past a curve that ends before the FSP.
        if (last < fsp - 1e-9)
            for (var y = (int)Math.Floor(last + 1e-9) + 1; y <= fsp; y++) b.Llfr.Add(new LlfrMarketPoint(dataSetId, currency, y, zeros[^1].SpotRate));
        return b;
    }

    private static bool IsWhole(double x) => Math.Abs(x - Math.Round(x)) < 1e-9;
}
