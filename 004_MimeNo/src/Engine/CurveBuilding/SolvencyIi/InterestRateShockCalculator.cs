/*
 * Builds regulatory up and down shocked risk-free curves from a base RFR result. Shock parameters
 * are chosen by data set and interpolated by maturity. The shock moves both the liquid zero rates
 * up to the FSP and the market rates used to recompute the LLFR, and the UFR is shifted by a fixed
 * stress. Each shifted parameter set must be produced before its curve, because the extrapolation
 * reads it. The VA curves then reuse the shocked curves with the same applied VA.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class InterestRateShockCalculator
{
    private readonly RfrCurveFactory _curveFactory = new();

    public static InterestRateShockInput[] ShockRows(AlvirioCurveData package, AlvirioCurveSettings settings)
        => DataSelection.ByDataSet(package.InterestRateShocks, settings.IrShockDataSetId, x => x.DataSetId, _ => true);

    public static InterestRateShockInput ShockAt(IReadOnlyList<InterestRateShockInput> shockRows, string dataSetId, double maturity)
    {
        // Each shock component is interpolated separately against the rows' maturities. The stored
        // maturity is only the rounded query value.
        double H(Func<InterestRateShockInput, double> selector) => CurveMath.Interpolate(
            shockRows.Select(x => ((double)x.MaturityYears, selector(x))).ToArray(), maturity);
        return new InterestRateShockInput(
            dataSetId,
            (int)Math.Round(maturity),
            H(x => x.UpRelative),
            H(x => x.UpAbsolute),
            H(x => x.DownRelative),
            H(x => x.DownAbsolute),
            H(x => x.DownFloor));
    }

    /// <summary>
    /// An up shock scales the rate and then adds an absolute shift. A down shock shrinks and
    /// subtracts, but never goes below `DownFloor`. For example, at 3% an up shock of 0.5 relative
    /// and 0.01 absolute gives 5.5%, and a down shock of 0.4 relative with a floor of 0 gives 1.8%.
    /// </summary>
    public static double Transform(InterestRateShockInput shock, double rate, bool up)
        => up
            ? rate * (1.0 + shock.UpRelative) + shock.UpAbsolute
            : Math.Max(rate * (1.0 - shock.DownRelative) - shock.DownAbsolute, shock.DownFloor);

    public InterestRateShockResult Calculate(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        CurrencyCurveResult baseRfr,
        double appliedVa,
        IEnumerable<MarketCurvePoint>? marketOverride = null,
        IEnumerable<LlfrMarketPoint>? llfrOverride = null)
    {
        var shockRows = ShockRows(package, settings);
        if (shockRows.Length == 0)
            throw new InvalidOperationException("No interest-rate shock parameters in data set '" + settings.IrShockDataSetId + "' or GLOBAL.");

        InterestRateShockInput Shock(double maturity) => ShockAt(shockRows, settings.IrShockDataSetId, maturity);

        double Move(double maturity, double rate, bool up) => Transform(Shock(maturity), rate, up);

        ResolvedCurveParameters Shifted(bool up)
        {
            // For example, a 3.45% UFR with a 15 bps stress becomes 3.60% up and 3.30% down.
            var ufr = baseRfr.Parameters.UfrDiscrete + (up ? 1 : -1) * settings.UfrStressBps / 10000.0;
            // The LLFR is recomputed with every input market rate passed through the same shock
            // transform, not just shifted.
            var (llfr, firstWeight, weightSum, left) = _curveFactory.CalculateLlfr(
                package, settings.CurveDataSetId, settings.Currency, baseRfr.Parameters.FspYears,
                marketOverride, llfrOverride, (maturity, rate) => Move(maturity, rate, up));
            return baseRfr.Parameters with
            {
                UfrDiscrete = ufr,
                UfrContinuous = CurveMath.ToContinuous(ufr),
                LlfrContinuous = llfr,
                FirstLlfrWeight = firstWeight,
                LlfrWeightSum = weightSum,
                LlfrLeftOut = left,
                ParameterSource = up ? "Regulatory up shock" : "Regulatory down shock"
            };
        }

        IReadOnlyList<AlvirioCurvePoint> Curve(bool up, ResolvedCurveParameters parameters)
        {
            // The array spans `MaxMaturityYears`. Only maturities up to the FSP are filled here,
            // and `Extrapolate` supplies the rest. This assumes the base curve has at least
            // `FspYears` points.
            var baseZero = new double[settings.MaxMaturityYears];
            for (var maturity = 1; maturity <= parameters.FspYears; maturity++)
            {
                // The shock is applied to the discrete zero rate, and the result is converted to
                // continuous for extrapolation.
                var shockedRate = Move(maturity, baseRfr.Curve[maturity - 1].ZeroRateDiscrete, up);
                baseZero[maturity - 1] = CurveMath.ToContinuous(shockedRate);
            }

            RfrCurveFactory.Extrapolate(baseZero, parameters, settings.MaxMaturityYears);
            return CurveMath.FromContinuousZeros(baseZero, up ? "Regulatory up-shocked RFR" : "Regulatory down-shocked RFR");
        }

        var upParameters = Shifted(true);
        var downParameters = Shifted(false);
        var upCurve = Curve(true, upParameters);
        var downCurve = Curve(false, downParameters);
        return new InterestRateShockResult
        {
            UpBaseCurve = upCurve,
            DownBaseCurve = downCurve,
            UpVaCurve = _curveFactory.BuildVaCurve(upParameters, upCurve, appliedVa, settings.MaxMaturityYears, "Regulatory up shock with VA"),
            DownVaCurve = _curveFactory.BuildVaCurve(downParameters, downCurve, appliedVa, settings.MaxMaturityYears, "Regulatory down shock with VA"),
            UpParameters = upParameters,
            DownParameters = downParameters
        };
    }
}
