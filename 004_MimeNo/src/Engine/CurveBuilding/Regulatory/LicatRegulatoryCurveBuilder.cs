/*
 * Builds one LICAT risk-free curve per region, plus an index spread curve when an index is usable,
 * and adds them to a single shared RegulatoryCurveBuild as curve points, table rows and a
 * provenance line. Build turns each row's region into a canonical name and skips unknown or
 * repeated regions, then runs BuildRegion through build.Guarded. BuildRegion bootstraps the
 * government quotes to zero rates and picks the 90-day rate. It forms a spread function from
 * direct spread quotes, or from index zeros less government zeros, then walks a half-year grid.
 * Missing market data ends a region with a warning rather than an exception.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// Builds the LICAT risk-free spot rate curves and index spread curves from the
/// <c>LICAT</c> and <c>MarketCurves</c> sheets.
/// <para>
/// The risk-free curve is the government curve bootstrapped to spot rates, with the
/// 90-day rate <c>r₀.₂₅</c> at the short end. If the government curve ends before
/// 20 years, its last rate is used flat to 20 years. The index spread is either
/// supplied directly as a spread curve, or taken as the index spot less the risk-free
/// spot. It is read from six months to 20 years.
/// </para>
/// </summary>
public static class LicatRegulatoryCurveBuilder
{
    /// <summary>Bootstrap-trace table.</summary>
    public const string TableBootstrap = "LicatBootstrap";
    /// <summary>Spot rate and spread table.</summary>
    public const string TableCurves = "LicatCurves";

    /// <summary>
    /// Builds the requested curves one region at a time, so that one defective region
    /// cannot lose the others.
    /// </summary>
    /// <param name="data">Parsed workbook data.</param>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        // Duplicates are judged after the region is made canonical, so the first row for a region
        // is built and every later row for it is reported and skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LicatCurveSpec spec in data.Licat)
        {
            // An empty result marks a region the catalog does not recognise. The row is reported
            // with its raw text and skipped.
            string region = CanadaItemCatalog.NormalizeRegion(spec.Region);
            if (region.Length == 0)
            {
                build.Error("REGION", $"LICAT region '{spec.Region}' is not one of {string.Join(", ", CanadaItemCatalog.Regions)}.", "LICAT", spec.Region ?? string.Empty);
                continue;
            }

            if (!seen.Add(region))
            {
                build.Error("DUPLICATE", $"The LICAT sheet has {region} more than once.", "LICAT", region);
                continue;
            }

            build.Guarded(region, "LICAT", () => BuildRegion(data, spec, region, build));
        }

        // Other locations has no curves of its own. Saying so once stops a workbook
        // that prices Other locations from concluding a missing row is a defect.
        if (seen.Count > 0 && !seen.Contains("Other locations") && seen.Contains("United States"))
            build.Information("OTHER_LOCATIONS", "Other locations have no curves of their own: their items stay on their own currency's risk-free curve, and without a Regions IndexSpreadBp they take the United States index spread.", "LICAT", "Other locations");
        return build;
    }

    private static void BuildRegion(RegulatoryCurveData data, LicatCurveSpec spec, string region, RegulatoryCurveBuild build)
    {
        data.RequireDeclared(spec.GovernmentCurveId, "GovernmentCurveId", region, "LICAT");
        data.RequireDeclared(spec.SpreadCurveId, "SpreadCurveId", region, "LICAT");

        // A blank government id yields an empty list without calling data.Curve. Both "no id" and
        // "no quotes" then return early with different messages, and nothing is added for the
        // region.
        List<RegMarketQuote> quotes = string.IsNullOrWhiteSpace(spec.GovernmentCurveId) ? [] : data.Curve(spec.GovernmentCurveId);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", string.IsNullOrWhiteSpace(spec.GovernmentCurveId) ? $"{region} is not built: its LICAT row names no government curve." : $"{region} is not built: there are no rates for government curve '{spec.GovernmentCurveId}' on the MarketCurves sheet.", "MarketCurves", region);
            return;
        }

        // The bootstrap writes its trace rows to the LicatBootstrap table. The last element of the
        // result is read below as the curve's end, so the list is used as ordered by tenor.
        List<(double Tenor, double Zero)> government = RegulatoryCurveMath.Zeros(quotes, spec.GovernmentCurveId, build.Table(TableBootstrap), region);
        // A Currency on the row wins after trimming and upper-casing. Only a blank one falls back
        // to the currency found on the quotes.
        string currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
        if (currency.Length == 0) currency = RegulatoryCurveMath.CurrencyOf(quotes);

        List<(double Tenor, double Zero)> rawGovernment = government;
        // Despite its name, this holds the longest government tenor, whether or not it falls short
        // of 20 years.
        double governmentShort = rawGovernment[rawGovernment.Count - 1].Tenor;
        const double span = 20.0;
        if (governmentShort < span - 1e-9) build.Warning("GOVERNMENT_SHORT", string.Create(CultureInfo.InvariantCulture, $"{region}: the government curve ends at {governmentShort:0.##}Y; LICAT reads the spot rates to 20 years, so its last rate is used flat to 20."), "MarketCurves", region);
        // A MaxMaturityYears that is not finite or is below 20 falls back to 30.
        double maxMaturity = double.IsFinite(spec.MaxMaturityYears) && spec.MaxMaturityYears >= span ? spec.MaxMaturityYears : 30.0;
        // Grid end example: government ends at 30 and max is 30 gives 30. Ends at 10 gives max(20,
        // 10) = 20. Ends at 50 with max 40 gives 40. The grid therefore always reaches 20, and
        // only passes the government end when that end is before 20.
        double netLimit = Math.Max(span, Math.Min(maxMaturity, governmentShort));

        // Without Rate90Day, the short rate is the government zero interpolated at 0.25. Only a
        // supplied value is range-checked.
        double rate90 = spec.Rate90Day ?? RegulatoryCurveMath.Interpolate(government, 0.25);
        // The open range −0.5 to 0.5 refuses a rate typed as a percentage, such as 3 instead of
        // 0.03.
        if (spec.Rate90Day.HasValue) Guard.Require(double.IsFinite(rate90) && rate90 > -0.5 && rate90 < 0.5, "RATE_90_DAY", $"{region}: Rate90Day must be a decimal rate such as 0.03.", "LICAT");

        // A null spread means no Spread points are written, and the table's spread and
        // liabilitySpreadTo20 columns stay null.
        Func<double, double>? spread = null;
        string spreadSource = "no index spread curve (the Regions IndexSpreadBp is used)";
        // An index id with no quotes only warns. A blank index id skips both branches, so in
        // either case the spread stays null with the default source text.
        if (!string.IsNullOrWhiteSpace(spec.SpreadCurveId) && data.Curve(spec.SpreadCurveId).Count == 0)
        {
            build.Warning("NO_MARKET_DATA", $"{region}: there are no rates for index curve '{spec.SpreadCurveId}'; no Spread curve is built (the Regions IndexSpreadBp is used).", "MarketCurves", region);
        }
        else if (!string.IsNullOrWhiteSpace(spec.SpreadCurveId))
        {
            List<RegMarketQuote> indexQuotes = data.Curve(spec.SpreadCurveId);
            if (RegulatoryCurveMath.IsSpreadCurve(indexQuotes))
            {
                List<(double Tenor, double Spread)> nodes = RegulatoryCurveMath.Spreads(indexQuotes, spec.SpreadCurveId);
                spread = t => RegulatoryCurveMath.Interpolate(nodes, t);
                spreadSource = $"index spreads '{spec.SpreadCurveId}' as supplied";
            }
            else
            {
                List<(double Tenor, double Zero)> indexZeros = RegulatoryCurveMath.Zeros(indexQuotes, spec.SpreadCurveId, build.Table(TableBootstrap), region);
                // The closure captures both zero lists, so each call interpolates both at the same
                // tenor. For example, index 0.045 less government 0.035 gives 0.01, which is 100
                // bp.
                spread = t => RegulatoryCurveMath.Interpolate(indexZeros, t) - RegulatoryCurveMath.Interpolate(government, t);
                spreadSource = $"index '{spec.SpreadCurveId}' spot less the risk-free spot";
            }

            string indexCurrency = RegulatoryCurveMath.CurrencyOf(indexQuotes);
            // The check runs only when both currencies are known, and a mismatch does not stop the
            // build.
            if (indexCurrency.Length > 0 && currency.Length > 0 && indexCurrency != currency) build.Warning("INDEX_CURRENCY", $"{region}: the index '{spec.SpreadCurveId}' is in {indexCurrency}, the government curve in {currency}.", "LICAT", region);
        }

        // Nodes at 0.25 years, then at the end of each six-month period.
        string rule = "Curve builder — LICAT (5.1.1 risk-free spot rates and index spreads) 1.0";
        // With a grid end of 20 this gives 0.25, 0.5, 1.0 … 20.0, which is 41 nodes. The 1e-9
        // tolerance keeps the end node itself.
        var grid = new List<double> { 0.25 };
        for (double t = 0.5; t <= netLimit + 1e-9; t += 0.5) grid.Add(t);

        bool negative = false;
        foreach (double tenor in grid)
        {
            // Only the 0.25 node uses rate90. Every later node interpolates the bootstrapped
            // government zeros.
            double riskFreeRate = tenor < 0.5 - 1e-9 ? rate90 : RegulatoryCurveMath.Interpolate(government, tenor);
            build.RegimeCurves.Add(Point(region, "RiskFree", tenor, riskFreeRate, $"{rule}; {(tenor < 0.5 ? "90-day rate r0.25" : $"spot rate of '{spec.GovernmentCurveId}'")}"));

            double? spreadOut = null;
            // Spread points exist only from 0.5 to 20. The 0.25 node and any node past 20 carry a
            // null spread.
            if (spread != null && tenor >= 0.5 - 1e-9 && tenor <= span + 1e-9)
            {
                spreadOut = spread(tenor);
                if (spreadOut < 0) negative = true;
                build.RegimeCurves.Add(Point(region, "Spread", tenor, spreadOut.Value, $"{rule}; market average spread: {spreadSource}"));
            }

            // The liability spread is 0.9 times the spread, so 0.01 gives 0.009. A null spread
            // stays null through the nullable multiplication. The rows keep unrounded values.
            build.Row(TableCurves, ModelRow.Of(("region", region), ("currency", currency), ("tenor", tenor), ("riskFree", riskFreeRate), ("spread", spreadOut), ("liabilitySpreadTo20", 0.9 * spreadOut)));
        }

        // One warning per region, however many nodes were negative.
        if (negative) build.Warning("NEGATIVE_SPREAD", $"{region}: the index spread is negative at some terms; check the index and the government curve.", "MarketCurves", region);

        // The 10-year figures feed only the provenance text. Dividing by 0.0001 gives basis
        // points, so 0.0123 shows as 123 bp.
        double ten = RegulatoryCurveMath.Interpolate(government, 10);
        string tenSpread = spread != null ? string.Create(CultureInfo.InvariantCulture, $", 10Y spread {spread(10) / 0.0001:0.#} bp") : string.Empty;
        build.Provenance.Add((region, string.Create(CultureInfo.InvariantCulture, $"'{spec.GovernmentCurveId}' ({currency}) bootstrapped to spot rates to {netLimit:0.#}Y, 10Y {ten:0.0000%}, r0.25 {rate90:0.0000%}; {spreadSource}{tenSpread}")));
    }

    /// <summary>
    /// The curve point's rate is rounded by RegulatoryCurveMath.Round, while the table rows hold
    /// the unrounded figures.
    /// </summary>
    private static RegimeCurvePoint Point(string region, string type, double t, double rate, string source) => new()
    {
        Regime = "LICAT",
        Key = region,
        CurveType = type,
        TenorYears = t,
        Rate = RegulatoryCurveMath.Round(rate),
        Source = source
    };
}
