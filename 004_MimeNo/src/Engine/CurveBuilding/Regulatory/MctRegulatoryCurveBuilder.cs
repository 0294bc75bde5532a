/*
 * Builds one IFRS 17 risk-free curve per MCT currency, and a discount curve when a reference
 * spread is usable, adding them to a single shared RegulatoryCurveBuild as curve points, table
 * rows and a provenance line. Build upper-cases and trims each currency, skips blank or repeated
 * ones, and runs BuildCurrency through build.Guarded. BuildCurrency checks the row's parameters
 * and bootstraps the government quotes to zeros. It forms a spread function, then defines local
 * piecewise functions for the risk-free rate and the premium. The grid walk then evaluates both at
 * every node, so all outputs share one definition of the graded and ultimate segments.
 */
using System.Globalization;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// Builds the IFRS 17 bottom-up discount curves from the <c>MCT</c> and
/// <c>MarketCurves</c> sheets.
/// <para>
/// The risk-free curve is the government curve bootstrapped to spot rates, up to the
/// last observable point. It is then graded linearly to the ultimate rate at the
/// ultimate date, and held flat beyond that date. The discount curve adds an
/// illiquidity premium to the risk-free curve. The premium is <c>ConstantBps</c> plus
/// <c>SpreadShare</c> times the reference spread. Beyond the last observable point,
/// the premium is graded in the same way to <c>UltimatePremiumBps</c>. When no
/// ultimate premium is given, the premium stays at its value at the last observable
/// point.
/// </para>
/// </summary>
public static class MctRegulatoryCurveBuilder
{
    /// <summary>Discount-rate table.</summary>
    public const string TableCurves = "MctCurves";
    /// <summary>Bootstrap-trace table.</summary>
    public const string TableBootstrap = "MctBootstrap";

    /// <summary>Builds the requested curves; failures are contained per currency.</summary>
    /// <param name="data">Parsed workbook data.</param>
    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var build = new RegulatoryCurveBuild();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MctCurveSpec spec in data.Mct)
        {
            // Trimming and upper-casing make " cad" and "CAD" the same key, so the duplicate check
            // below treats them as one currency.
            string currency = (spec.Currency ?? string.Empty).Trim().ToUpperInvariant();
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "An MCT row has no Currency.", "MCT", string.Empty);
                continue;
            }

            if (!seen.Add(currency))
            {
                build.Error("DUPLICATE", $"The MCT sheet has {currency} more than once.", "MCT", currency);
                continue;
            }

            build.Guarded(currency, "MCT", () => BuildCurrency(data, spec, currency, build));
        }

        return build;
    }

    private static void BuildCurrency(RegulatoryCurveData data, MctCurveSpec spec, string currency, RegulatoryCurveBuild build)
    {
        data.RequireDeclared(spec.GovernmentCurveId, "GovernmentCurveId", currency, "MCT");
        data.RequireDeclared(spec.SpreadCurveId, "SpreadCurveId", currency, "MCT");

        // As in the LICAT builder, a blank id and an empty curve both end the currency early, with
        // different messages.
        List<RegMarketQuote> quotes = string.IsNullOrWhiteSpace(spec.GovernmentCurveId) ? [] : data.Curve(spec.GovernmentCurveId);
        if (quotes.Count == 0)
        {
            build.Warning("NO_MARKET_DATA", string.IsNullOrWhiteSpace(spec.GovernmentCurveId) ? $"{currency} is not built: its MCT row names no government curve." : $"{currency} is not built: there are no rates for government curve '{spec.GovernmentCurveId}' on the MarketCurves sheet.", "MarketCurves", currency);
            return;
        }

        List<(double Tenor, double Zero)> government = RegulatoryCurveMath.Zeros(quotes, spec.GovernmentCurveId, build.Table(TableBootstrap), currency);
        // A government curve quoted in another currency only warns; it is still used.
        string currencyOf = RegulatoryCurveMath.CurrencyOf(quotes);
        if (currencyOf.Length > 0 && currencyOf != currency) build.Warning("CURVE_CURRENCY", $"The {currency} row uses government curve '{spec.GovernmentCurveId}', which is in {currencyOf}.", "MCT", currency);

        // The last observable point splits the Observed segment, taken from market data, from the
        // Graded segment that follows it.
        double lop = spec.LastObservableYears;
        Guard.Require(double.IsFinite(lop) && lop >= 1.0 && lop <= 100.0, "LAST_OBSERVABLE", $"{currency}: LastObservableYears must be between 1 and 100.", "MCT");

        // The ultimate rate has no default. A missing one raises ModelException inside the guarded
        // call, so only this currency is lost.
        if (!spec.UltimateRate.HasValue) throw new ModelException("ULTIMATE_RATE", $"{currency}: the MCT row needs the ultimate risk-free rate (UltimateRate, e.g. 0.04).", "MCT");
        double ultimate = spec.UltimateRate.Value;
        Guard.Require(double.IsFinite(ultimate) && ultimate > -0.05 && ultimate < 0.2, "ULTIMATE_RATE", $"{currency}: UltimateRate must be an annual rate such as 0.04.", "MCT");
        double ultimateYears = spec.UltimateYears;
        // Requiring UltimateYears to be strictly after the last observable point keeps the grading
        // denominator (UltimateYears − lop) positive.
        Guard.Require(double.IsFinite(ultimateYears) && ultimateYears > lop && ultimateYears <= 200.0, "ULTIMATE_YEARS", $"{currency}: UltimateYears must be after the last observable point ({lop:0.#}Y).", "MCT");
        double maxMaturity = spec.MaxMaturityYears;
        // MaxMaturityYears only sets the grid end. It is independent of the last observable point
        // and UltimateYears, and may be shorter than either.
        Guard.Require(double.IsFinite(maxMaturity) && maxMaturity >= 1.0 && maxMaturity <= 200.0, "MAX_MATURITY", $"{currency}: MaxMaturityYears must be between 1 and 200.", "MCT");
        Guard.Require(double.IsFinite(spec.SpreadShare) && spec.SpreadShare >= 0.0 && spec.SpreadShare <= 2.0, "SPREAD_SHARE", $"{currency}: SpreadShare must be a share such as 0.75.", "MCT");
        Guard.Require(double.IsFinite(spec.ConstantBps) && Math.Abs(spec.ConstantBps) <= 500.0, "CONSTANT", $"{currency}: ConstantBps must be basis points between −500 and 500.", "MCT");

        if (government[^1].Tenor < lop - 1e-9) build.Warning("GOVERNMENT_SHORT", string.Create(CultureInfo.InvariantCulture, $"{currency}: the government curve ends at {government[^1].Tenor:0.##}Y, before the last observable point ({lop:0.#}Y); its last rate is used flat up to it."), "MarketCurves", currency);

        // The default spread is zero and discount stays true. With no SpreadCurveId, the Discount
        // curve is still built, using ConstantBps alone.
        Func<double, double> spread = _ => 0.0;
        string spreadSource = "no reference spread";
        bool discount = true;
        // A named spread curve with no quotes turns the Discount curve off. The table then gets
        // null premium, spread and discount columns.
        if (!string.IsNullOrWhiteSpace(spec.SpreadCurveId) && data.Curve(spec.SpreadCurveId).Count == 0)
        {
            build.Warning("NO_MARKET_DATA", $"{currency}: there are no rates for reference spread curve '{spec.SpreadCurveId}'; only the RiskFree curve is built (no Discount curve).", "MarketCurves", currency);
            discount = false;
        }
        else if (!string.IsNullOrWhiteSpace(spec.SpreadCurveId))
        {
            List<RegMarketQuote> spreadQuotes = data.Curve(spec.SpreadCurveId);
            if (RegulatoryCurveMath.IsSpreadCurve(spreadQuotes))
            {
                List<(double Tenor, double Spread)> nodes = RegulatoryCurveMath.Spreads(spreadQuotes, spec.SpreadCurveId);
                spread = t => RegulatoryCurveMath.Interpolate(nodes, t);
                spreadSource = $"spreads '{spec.SpreadCurveId}'";
            }
            else
            {
                List<(double Tenor, double Zero)> zeros = RegulatoryCurveMath.Zeros(spreadQuotes, spec.SpreadCurveId, build.Table(TableBootstrap), currency);
                // For example, reference zero 0.05 less government zero 0.036 gives a spread of
                // 0.014.
                spread = t => RegulatoryCurveMath.Interpolate(zeros, t) - RegulatoryCurveMath.Interpolate(government, t);
                spreadSource = $"'{spec.SpreadCurveId}' spot less the government spot";
            }
        }
        else if (spec.SpreadShare > 0.0)
        {
            build.Warning("SPREAD_CURVE", $"{currency}: SpreadShare is set but there is no SpreadCurveId; the premium is ConstantBps only.", "MCT", currency);
        }

        // This zero, with lopPremium below, anchors the start of grading, which keeps both curves
        // continuous at the last observable point.
        double lopZero = RegulatoryCurveMath.Interpolate(government, lop);
        // Example: ConstantBps 10, SpreadShare 0.75 and spread 0.012 give 0.001 + 0.009 = 0.010.
        double Premium(double t) => spec.ConstantBps * 0.0001 + spec.SpreadShare * spread(t);
        double lopPremium = Premium(lop);
        // With no UltimatePremiumBps, the ultimate premium equals the premium at the last
        // observable point, so the graded premium is flat.
        double ultimatePremium = spec.UltimatePremiumBps.HasValue ? spec.UltimatePremiumBps.Value * 0.0001 : lopPremium;

        // Example: lop 20, lopZero 0.03, ultimate 0.04 and UltimateYears 60. At t = 40 the rate is
        // 0.03 + 0.01 × 20 / 40 = 0.035, and from 60 on it is 0.04.
        double RiskFree(double t) => t <= lop
            ? RegulatoryCurveMath.Interpolate(government, t)
            : t >= ultimateYears ? ultimate : lopZero + (ultimate - lopZero) * (t - lop) / (ultimateYears - lop);
        // This has the same three-part shape as the risk-free rate. Up to the last observable
        // point the premium follows the live spread.
        double IlliquidityPremium(double t) => t <= lop
            ? Premium(t)
            : t >= ultimateYears ? ultimatePremium : lopPremium + (ultimatePremium - lopPremium) * (t - lop) / (ultimateYears - lop);

        string rule = "Curve builder — MCT (IFRS 17 bottom-up discount curves) 1.0";
        // The Liquidity label appears only in the source text. It does not change any rate.
        string liquidity = string.IsNullOrWhiteSpace(spec.Liquidity) ? string.Empty : spec.Liquidity.Trim() + " contracts: ";
        string premiumRule = string.Create(CultureInfo.InvariantCulture, $"{liquidity}{spec.ConstantBps:0.##} bp + {spec.SpreadShare:0.##} × {spreadSource}");

        bool negative = false;
        foreach (double tenor in RegulatoryCurveMath.Grid(maxMaturity, 1.0, false))
        {
            double riskFree = RiskFree(tenor);
            double premium = IlliquidityPremium(tenor);
            if (premium < 0.0) negative = true;
            // The label uses a 1e-9 tolerance at the last observable point and a strict < at
            // UltimateYears. A node exactly at UltimateYears is therefore labelled Ultimate, which
            // matches the t >= ultimateYears branch of RiskFree.
            string segment = tenor <= lop + 1e-9 ? "Observed" : tenor < ultimateYears ? "Graded" : "Ultimate";
            build.RegimeCurves.Add(Point(currency, "RiskFree", tenor, riskFree, $"{rule}; risk-free: '{spec.GovernmentCurveId}' to {lop:0.#}Y, graded to {ultimate:0.00%} at {ultimateYears:0.#}Y"));
            if (discount) build.RegimeCurves.Add(Point(currency, "Discount", tenor, riskFree + premium, $"{rule}; IFRS 17 bottom-up: risk-free + illiquidity premium ({premiumRule})"));

            // The reference spread is reported only in the observed segment, because beyond it the
            // premium is graded and no longer reads the spread.
            double? referenceSpread = discount && tenor <= lop + 1e-9 ? spread(tenor) : null;
            double? premiumOut = discount ? premium : null;
            double? discountOut = discount ? riskFree + premium : null;
            build.Row(TableCurves, ModelRow.Of(("currency", currency), ("tenor", tenor), ("segment", segment), ("riskFree", riskFree), ("referenceSpread", referenceSpread), ("illiquidityPremium", premiumOut), ("discount", discountOut)));
        }

        // The negative flag is set even when discount is off, so the warning also checks discount.
        if (negative && discount) build.Warning("NEGATIVE_PREMIUM", $"{currency}: the illiquidity premium is negative at some terms; check the reference spread and the constant.", "MCT", currency);

        // The 10-year rate falls in the graded segment when the last observable point is below 10.
        string riskFreeProvenance = string.Create(CultureInfo.InvariantCulture, $"risk-free '{spec.GovernmentCurveId}' to {lop:0.#}Y then to {ultimate:0.00%} at {ultimateYears:0.#}Y (10Y {RiskFree(10):0.0000%}); ");
        string premiumProvenance = discount
            ? string.Create(CultureInfo.InvariantCulture, $"premium {premiumRule} ({IlliquidityPremium(10) / 0.0001:0.#} bp at 10Y)")
            : "no Discount curve (no reference spread rates)";
        build.Provenance.Add((currency, riskFreeProvenance + premiumProvenance));
    }

    /// <summary>
    /// The curve point's rate is rounded by RegulatoryCurveMath.Round, while the table rows keep
    /// the unrounded values.
    /// </summary>
    private static RegimeCurvePoint Point(string currency, string type, double t, double rate, string source) => new()
    {
        Regime = "MCT",
        Key = currency,
        CurveType = type,
        TenorYears = t,
        Rate = RegulatoryCurveMath.Round(rate),
        Source = source
    };
}
