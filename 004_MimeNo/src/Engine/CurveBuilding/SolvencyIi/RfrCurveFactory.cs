/*
 * Builds a base risk-free zero curve on an annual grid for one data set and currency. The
 * parameters come from the run settings when they match the data set and currency, and are
 * otherwise derived from currency and convergence tables plus a computed LLFR. Market zeros are
 * interpolated up to the FSP. Beyond the FSP, Extrapolate blends from the LLFR toward the UFR at
 * rate alpha. BuildVaCurve reuses the same extrapolation for a curve with the VA added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class RfrCurveFactory
{
    public CurrencyCurveResult Build(AlvirioCurveData package, AlvirioCurveSettings settings, string dataSetId, string currency, IEnumerable<MarketCurvePoint>? marketOverride = null, IEnumerable<LlfrMarketPoint>? llfrOverride = null)
    {
        // The override applies only when the mode is Override and both the data set and currency
        // equal the settings. In that case InstrumentWeightSum is fixed at 1.
        ResolvedCurveParameters parameters = settings.CurveParameterMode == CurveParameterMode.Override && dataSetId.Equals(settings.CurveDataSetId, StringComparison.OrdinalIgnoreCase) && currency.Equals(settings.Currency, StringComparison.OrdinalIgnoreCase)
            ? new ResolvedCurveParameters(dataSetId, currency, settings.FspYears, settings.UfrDiscrete, CurveMath.ToContinuous(settings.UfrDiscrete), settings.Alpha, settings.LlfrContinuous, settings.FirstLlfrWeight, 1d, "Run override")
            : ResolveDerivedParameters(package, settings, dataSetId, currency, marketOverride, llfrOverride);

        // An FSP below 1 or beyond the horizon would make zeros[FspYears - 1] fall out of range.
        if (parameters.FspYears < 1 || settings.MaxMaturityYears < parameters.FspYears)
            throw new InvalidOperationException($"Invalid FSP/horizon for {currency} in data set '{dataSetId}'.");
        if (parameters.Alpha <= 0) throw new InvalidOperationException($"Convergence alpha must be positive for {currency}.");

        MarketCurvePoint[] market = SelectMarket(package, dataSetId, currency, marketOverride);
        if (market.Length == 0) throw new InvalidOperationException($"No market-zero inputs for {currency} in data set '{dataSetId}' or GLOBAL.");
        var nodes = market.Select(x => (x.MaturityYears, Rate: CurveMath.ToContinuous(x.BasicZeroRate))).OrderBy(x => x.MaturityYears).ToArray();
        // Index maturity−1 holds the continuous zero for whole years 1..MaxMaturityYears.
        var zeros = new double[settings.MaxMaturityYears];
        // Only maturities up to the FSP come from market nodes. Extrapolate fills the rest.
        for (int maturity = 1; maturity <= parameters.FspYears; maturity++)
            zeros[maturity - 1] = CurveMath.InterpolateConstantForward(nodes, maturity);
        Extrapolate(zeros, parameters, settings.MaxMaturityYears);
        return new(parameters, CurveMath.FromContinuousZeros(zeros, $"{currency} base RFR from market zeros"));
    }

    /// <summary>
    /// Fills zeros after the FSP in place, and needs zeros[FspYears-1] already set. The forward
    /// used is an average from the FSP to the maturity: UFR + (LLFR−UFR)·(1−e^(−αd))/(αd), where d
    /// is the distance in years. For example, with FSP 20, α 0.1, LLFR 3% and UFR 3.6%, d=10 gives
    /// a weight of about 0.632 and a forward of about 3.22%. The zero at 30 is then (20·z20 +
    /// 10·0.0322)/30. As d grows, the weight goes to 0 and the forward goes to the UFR.
    /// </summary>
    public static void Extrapolate(double[] zeros, ResolvedCurveParameters parameters, int maxMaturityYears)
    {
        double fspZero = zeros[parameters.FspYears - 1];
        for (int maturity = parameters.FspYears + 1; maturity <= maxMaturityYears; maturity++)
        {
            int distance = maturity - parameters.FspYears;
            double weight = (1 - Math.Exp(-parameters.Alpha * distance)) / (parameters.Alpha * distance);
            double forward = parameters.UfrContinuous + (parameters.LlfrContinuous - parameters.UfrContinuous) * weight;
            zeros[maturity - 1] = (parameters.FspYears * fspZero + distance * forward) / maturity;
        }
    }

    /// <summary>
    /// Up to the FSP, each zero is the running average of the base forwards plus the continuous VA.
    /// So baseCurve needs at least FspYears entries, indexed by maturity−1.
    /// </summary>
    public IReadOnlyList<AlvirioCurvePoint> BuildVaCurve(ResolvedCurveParameters parameters, IReadOnlyList<AlvirioCurvePoint> baseCurve, double vaDecimal, int maxMaturityYears, string source)
    {
        double va = CurveMath.ToContinuous(vaDecimal);
        var zeros = new double[maxMaturityYears];
        double sum = 0;
        for (int maturity = 1; maturity <= parameters.FspYears; maturity++)
        {
            sum += baseCurve[maturity - 1].ForwardContinuous + va;
            zeros[maturity - 1] = sum / maturity;
        }

        // Only FirstLlfrWeight of the VA carries into the LLFR. For example, a weight of 0.5 and a
        // VA of 0.002 raise the LLFR by 0.001.
        double llfr = parameters.LlfrContinuous + parameters.FirstLlfrWeight * va;
        double fspZero = zeros[parameters.FspYears - 1];
        for (int maturity = parameters.FspYears + 1; maturity <= maxMaturityYears; maturity++)
        {
            int distance = maturity - parameters.FspYears;
            double weight = (1 - Math.Exp(-parameters.Alpha * distance)) / (parameters.Alpha * distance);
            double forward = parameters.UfrContinuous + (llfr - parameters.UfrContinuous) * weight;
            zeros[maturity - 1] = (parameters.FspYears * fspZero + distance * forward) / maturity;
        }

        return CurveMath.FromContinuousZeros(zeros, source);
    }

    /// <summary>
    /// Returns the weighted average of implied continuous forwards, each running from a start point
    /// x to a component maturity m: (m·r_m − x·r_x)/(m−x). x is the FSP, or FSP−1 when m equals the
    /// FSP. FirstWeight is the share of weight held by components at the FSP. Components whose rate
    /// is unavailable above the FSP are skipped and listed.
    /// </summary>
    public (double Llfr, double FirstWeight, double InstrumentWeightSum, IReadOnlyList<double> LeftOut) CalculateLlfr(AlvirioCurveData package, string dataSetId, string currency, int fspYears, IEnumerable<MarketCurvePoint>? marketOverride = null, IEnumerable<LlfrMarketPoint>? llfrOverride = null, Func<double, double, double>? rateTransform = null)
    {
        var components = DataSelection.ByDataSet(package.LlfrComponents, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase) && x.Weight != 0);
        if (components.Length == 0) throw new InvalidOperationException($"No LLFR components for {currency} in data set '{dataSetId}' or GLOBAL.");
        var llfr = SelectLlfrMarket(package, dataSetId, currency, llfrOverride);
        var market = SelectMarket(package, dataSetId, currency, marketOverride);
        // An LLFR input within 1e-10 of the maturity is used directly. Otherwise the rate is
        // interpolated on LLFR nodes merged with market nodes, with LLFR taking precedence at the
        // same maturity. Past the last node the result is null. rateTransform is applied in both
        // cases.
        Nullable<double> Rate(double maturity)
        {
            LlfrMarketPoint? x = llfr.FirstOrDefault(x => Math.Abs(x.MaturityYears - maturity) < 1e-10);
            double discrete;
            if (x != null) discrete = x.BasicZeroRate;
            else
            {
                var nodes = llfr.Select(x => (x.MaturityYears, Rate: CurveMath.ToContinuous(x.BasicZeroRate)))
                    .Concat(market.Where(m => !llfr.Any(x => Math.Abs(x.MaturityYears - m.MaturityYears) < 1e-10)).Select(x => (x.MaturityYears, CurveMath.ToContinuous(x.BasicZeroRate)))).OrderBy(x => x.MaturityYears).ToArray();
                if (nodes.Length == 0 || maturity > nodes[^1].Item1 + 1e-10) return null;
                discrete = CurveMath.ToDiscrete(CurveMath.InterpolateConstantForward(nodes, maturity));
            }
            return rateTransform is null ? discrete : rateTransform(maturity, discrete);
        }

        double weighted = 0, total = 0, firstWeight = 0;
        var leftOut = new List<double>();
        foreach (LlfrComponentInput c in components)
        {
            // With FSP 20, a component at 25 uses the forward from 20 to 25. A component at 20
            // uses the one-year forward from 19 to 20.
            double maturity = c.MaturityYears, distance = Math.Abs(maturity - fspYears) < 1e-10 ? fspYears - 1 : fspYears;
            // Rejects a start point at or below zero, and a maturity equal to its start point,
            // which would divide by zero below.
            if (distance <= 0 || Math.Abs(maturity - distance) < 1e-12) throw new InvalidOperationException($"Invalid LLFR component maturity {maturity:G} for FSP {fspYears}.");
            Nullable<double> rm = Rate(maturity);
            // Only components above the FSP may be dropped for missing data. A gap at or below the
            // FSP is an error.
            if (rm is null && maturity > fspYears + 1e-10) { leftOut.Add(maturity); continue; }
            if (rm is null) throw new InvalidOperationException($"Missing LLFR market zero for {currency} at {maturity:G} years.");
            Nullable<double> rx = Rate(distance);
            if (rx is null) throw new InvalidOperationException($"Missing LLFR market zero for {currency} at {distance:G} years.");
            double rmC = CurveMath.ToContinuous(rm.Value), rxC = CurveMath.ToContinuous(rx.Value), impliedForward = (maturity * rmC - distance * rxC) / (maturity - distance);
            weighted += c.Weight * impliedForward; total += c.Weight;
            if (Math.Abs(maturity - fspYears) < 1e-10) firstWeight += c.Weight;
        }
        // Weights may have either sign, so only a net total of zero is rejected.
        if (Math.Abs(total) < 1e-15) throw new InvalidOperationException($"LLFR weights for {currency} sum to zero.");
        return (weighted / total, firstWeight / total, total, leftOut);
    }

    public ResolvedCurveParameters ResolveDerivedParameters(AlvirioCurveData package, AlvirioCurveSettings settings, string dataSetId, string currency, IEnumerable<MarketCurvePoint>? marketOverride, IEnumerable<LlfrMarketPoint>? llfrOverride)
    {
        // Only the first matching currency row is used, and having none is an error.
        CurrencyParameterInput currencyRow = DataSelection.ByDataSet(package.CurrencyParameters, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)).FirstOrDefault() ?? throw new InvalidOperationException($"Currency parameters for {currency} were not supplied in data set '{dataSetId}' or GLOBAL.");
        var convergence = DataSelection.ByDataSet(package.ConvergenceParameters, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase) && x.Regime == settings.ConvergenceRegime);
        // Steady state picks alpha from the year-0 row, then from any row, then from the currency
        // row. Phase-in needs an exact application-year row.
        double alpha = settings.ConvergenceRegime == ConvergenceRegime.SteadyState
            ? convergence.FirstOrDefault(x => x.ApplicationYear == 0)?.Alpha ?? convergence.FirstOrDefault()?.Alpha ?? currencyRow.SteadyStateAlpha
            : convergence.FirstOrDefault(x => x.ApplicationYear == settings.ApplicationYear)?.Alpha ?? throw new InvalidOperationException($"No phase-in alpha for {currency}, application year {settings.ApplicationYear}, data set '{dataSetId}'.");
        var llfr = CalculateLlfr(package, dataSetId, currency, currencyRow.FspYears, marketOverride, llfrOverride);
        return new(dataSetId, currency, currencyRow.FspYears, currencyRow.UfrDiscrete, CurveMath.ToContinuous(currencyRow.UfrDiscrete), alpha, llfr.Llfr, llfr.FirstWeight, llfr.InstrumentWeightSum, "CurrencyParameters + ConvergenceParameters + LLFR components") { LlfrLeftOut = llfr.LeftOut };
    }

    /// <summary>
    /// Non-null override rows replace the package rows entirely before filtering by data set and
    /// currency.
    /// </summary>
    internal static MarketCurvePoint[] SelectMarket(AlvirioCurveData package, string dataSetId, string currency, IEnumerable<MarketCurvePoint>? overrideRows)
        => DataSelection.ByDataSet(overrideRows ?? package.MarketCurves, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase));

    internal static LlfrMarketPoint[] SelectLlfrMarket(AlvirioCurveData package, string dataSetId, string currency, IEnumerable<LlfrMarketPoint>? overrideRows = null)
        => DataSelection.ByDataSet(overrideRows ?? package.LlfrMarketInputs, dataSetId, x => x.DataSetId, x => x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase));
}
