/*
 * Builds one currency's SGRBC risk-free curve and records it in the build. It reads the government
 * bond quotes and fills each blank parameter from the row, then the appendix, then a default taken
 * from the data. It fits Smith–Wilson to whole-year spot rates up to the last liquid point. It
 * then writes yearly curve points, the fit and curve audit rows, and a provenance line.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;
using static MimeNo.Engine.CurveBuilding.Regulatory.RegulatoryCurveMath;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

public static partial class SgRbcRegulatoryCurveBuilder
{
    /// <summary>
    /// One SGRBC row: the government bond spot rates to the last liquid point (par yields
    /// bootstrapped at their own coupon frequency, linear between the quoted terms), the
    /// Smith–Wilson curve fitted to the spot rates at every whole year to the last liquid point
    /// from there to the end of the convergence period, and the forward rate held at the UFR after
    /// it (MAS Notice 133 Appendix 3C). Every parameter the row leaves blank comes from Appendix 3C.
    /// </summary>
    private static void BuildCurrency(RegulatoryCurveData data, SgRbcCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        var appendix = Parameters(currency);
        var curveId = (spec.GovernmentCurveId ?? string.Empty).Trim();
        data.RequireDeclared(curveId, "GovernmentCurveId", currency, Sheet);
        // A blank GovernmentCurveId gives no quotes, which leads to a NO_MARKET_DATA warning and
        // an early return.
        var quotes = curveId.Length == 0 ? new List<RegMarketQuote>() : data.Curve(curveId);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", curveId.Length == 0
                ? $"{currency} is not built: its SGRBC row names no government bond curve."
                : $"{currency} is not built: there are no rates for government bond curve '{curveId}' on the MarketCurves sheet.", "MarketCurves", currency);
            return;
        }
        // An unlisted currency still builds, but only from the row's values and the defaults
        // below. Ufr has no such default, so a blank Ufr throws.
        if (appendix is null)
            build.Information("NOT_LISTED", $"{currency} is not a currency of {ParameterSource} ({string.Join(", ", Currencies)}): the row's LastLiquidYears, ConvergencePeriodYears and Ufr are used.", Sheet, currency);
        var instrument = quotes.Select(q => q.Instrument).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i)) ?? string.Empty;
        if (IsNotGovernment(instrument))
            build.Warning("NOT_GOVERNMENT", $"{currency}: curve '{curveId}' holds {instrument} rates; {ParameterSource} builds the risk-free curve from government bond spot rates.", Sheet, currency);
        // Only the quote type is kept from Checked; it is used in the fit row and in the
        // provenance line.
        var quoteType = Checked(quotes, curveId).Item1;
        var stamped = CurrencyOf(quotes);
        // A curve stamped with another currency only warns, and the build goes on with it.
        if (stamped.Length > 0 && HkRbcItemCatalog.NormalizeCurrency(stamped) != currency)
            build.Warning("CURVE_CURRENCY", $"The {currency} row uses government bond curve '{curveId}', which is in {stamped}.", Sheet, currency);
        var zeros = Zeros(quotes, curveId, build.Table(TableBootstrap), currency);

        // By default the last liquid point is the last quote's whole year, so a curve ending at
        // 29.5Y gives 29. The 1e-9 keeps a value stored just under 30 at 30.
        var llp = spec.LastLiquidYears ?? appendix?.LastLiquidYears ?? Math.Floor(zeros[^1].Time + 1e-9);
        Guard.Require(double.IsFinite(llp) && llp >= 1 && llp <= DefaultMaxMaturityYears && Math.Abs(llp - Math.Round(llp)) < 1e-9,
            "LAST_LIQUID", $"{currency}: LastLiquidYears must be a whole number of years from 1 to 100.", Sheet);
        // The default period ends at DefaultConvergencePointYears. For example, a point of 60 with
        // llp 20 gives a 40-year period.
        var period = spec.ConvergencePeriodYears ?? appendix?.ConvergenceYears ?? DefaultConvergencePointYears - llp;
        Guard.Require(double.IsFinite(period) && period > 0 && llp + period <= 200,
            "CONVERGENCE", string.Create(CultureInfo.InvariantCulture, $"{currency}: ConvergencePeriodYears must be above 0, with the last liquid point ({llp:0}Y) at most 200 years."), Sheet);
        var convergence = llp + period;
        var ufr = spec.Ufr ?? appendix?.Ufr
            ?? throw new ModelException("UFR", $"{currency}: the SGRBC row needs Ufr (an annual rate such as 0.038): {ParameterSource} sets the UFR of the listed currencies only.", Sheet);
        Guard.Require(double.IsFinite(ufr) && ufr > -0.05 && ufr < 0.2, "UFR", $"{currency}: Ufr must be an annual rate such as 0.038.", Sheet);
        var max = spec.MaxMaturityYears;
        Guard.Require(double.IsFinite(max) && max >= llp && max <= 200, "MAX_MATURITY",
            string.Create(CultureInfo.InvariantCulture, $"{currency}: MaxMaturityYears must be at least the last liquid point ({llp:0}Y) and at most 200."), Sheet);
        // A zero, negative or non-finite tolerance falls back to the default.
        var tolerance = double.IsFinite(spec.ConvergenceToleranceBps) && spec.ConvergenceToleranceBps > 0
            ? spec.ConvergenceToleranceBps : DefaultConvergenceToleranceBps;
        if (spec.Alpha is double fixedAlpha)
            Guard.Require(double.IsFinite(fixedAlpha) && fixedAlpha >= 0.05 && fixedAlpha <= 20, "ALPHA", $"{currency}: Alpha must be between 0.05 and 20.", Sheet);
        // This only warns and the build continues. Spot rates up to the last liquid point then
        // come from Interpolate past the curve's last term.
        if (zeros[^1].Time < llp - 1e-9)
            build.Warning("DATA_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: government bond curve '{curveId}' ends at {zeros[^1].Time:0.##}Y, before the last liquid point ({llp:0}Y); its last spot rate is used flat up to it."), "MarketCurves", currency);

        // The fit targets are the interpolated spot rates at 1, 2, … llp years. Since llp was
        // checked to be whole, the rounding only removes float noise.
        var times = Enumerable.Range(1, (int)Math.Round(llp)).Select(t => (double)t).ToArray();
        var (fit, alpha, gap) = SmithWilsonFit(times, times.Select(t => Interpolate(zeros, t)).ToArray(),
            ufr, convergence, tolerance, spec.Alpha, max, Sheet, AlphaStep);
        // Only a fixed alpha is compared with the tolerance here.
        if (spec.Alpha is not null && gap > tolerance)
            build.Warning("CONVERGENCE", string.Create(CultureInfo.InvariantCulture, $"{currency}: with the fixed alpha {alpha:0.##} the forward rate at {convergence:0}Y is {gap:0.##} bp from the UFR (tolerance {tolerance:0.##} bp)."), Sheet, currency);
        // After the convergence period the forward rate is the UFR itself, continuously ln(1 + UFR).
        var discountAtConvergence = fit.Discount(convergence);
        // The curve has three segments: market spot rates up to llp, Smith–Wilson spots up to
        // convergence, then the convergence discount factor rolled on at ln(1 + UFR). For example,
        // a UFR of 3.8% gives a continuous forward of about 3.73%.
        double Zero(double t) => t <= llp + 1e-9 ? Interpolate(zeros, t)
            : t <= convergence + 1e-9 ? fit.Spot(t)
            : Math.Pow(discountAtConvergence * Math.Exp(-Math.Log(1 + ufr) * (t - convergence)), -1 / t) - 1;

        build.Row(TableFit, ModelRow.Of(
            ("currency", currency), ("curveType", "RiskFree"), ("governmentCurve", curveId), ("quoteType", quoteType),
            ("llpYears", llp), ("convergencePeriodYears", period), ("ufr", ufr), ("alpha", alpha),
            ("alphaFixed", spec.Alpha is not null), ("convergenceGapBps", gap), ("toleranceBps", tolerance)));
        var source = string.Create(CultureInfo.InvariantCulture,
            $"Curve builder — SG RBC 2 ({ParameterSource}: government bond spot rates to the last liquid point, Smith–Wilson over the convergence period to the UFR; RiskFree only) 1.0; '{curveId}' to {llp:0}Y, Smith–Wilson (α {alpha:0.##}) to the UFR {ufr:0.00%} at {convergence:0}Y");
        // Points are stored tenor by tenor. A non-finite rate stops the currency after the earlier
        // points have already been added.
        foreach (var t in Grid(max, 1, true))
        {
            var rate = Zero(t);
            Guard.Require(double.IsFinite(rate) && rate > -1, "RATE",
                string.Create(CultureInfo.InvariantCulture, $"{currency}: the curve is not finite at {t:0.##}Y."), Sheet);
            // The published rate goes through Round, while the audit row keeps the unrounded rate.
            build.RegimeCurves.Add(new RegimeCurvePoint
            {
                Regime = Sheet, Key = currency, CurveType = "RiskFree", TenorYears = t, Rate = Round(rate), Source = source,
            });
            build.Row(TableCurves, ModelRow.Of(
                ("currency", currency), ("tenor", t),
                ("segment", t <= llp + 1e-9 ? "1 Liquid" : t <= convergence + 1e-9 ? "2 Convergence" : "3 Ultimate"),
                ("riskFree", rate), ("forwardContinuous", Forward(Zero, t))));
        }
        // The UFR's source is given as the SGRBC sheet when the row set Ufr, and as the appendix
        // otherwise.
        build.Provenance.Add((currency, string.Create(CultureInfo.InvariantCulture,
            $"government bond curve '{curveId}' ({quotes.Count} quotes to {zeros[^1].Time:0.##}Y, {quoteType}); last liquid point {llp:0}Y, convergence period {period:0}Y, UFR {ufr:0.00%} ({(spec.Ufr is null ? ParameterSource : "SGRBC sheet")}); α {alpha:0.##}, {gap:0.###} bp from the UFR at {convergence:0}Y; 10Y {Zero(10):0.0000%}")));
    }
}
