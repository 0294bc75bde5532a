/*
 * Turns `currencyRcs` into a CSSR in basis points, then returns a clamped ratio. In Direct mode
 * the ratio comes straight from the settings. Otherwise the ratio is derived from the run's asset
 * and liability cash flows, discounted on the base curve and on a curve built from it with the
 * CSSR. The derived ratio is the assets' value loss divided by the liabilities' value gain under
 * that curve.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class CssrCalculator
{
    private readonly RfrCurveFactory _curveFactory = new();

    public CssrResult Calculate(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        ResolvedCurveParameters parameters,
        IReadOnlyList<AlvirioCurvePoint> baseCurve,
        double currencyRcs)
    {
        // Scales to basis points. For example, a ratio of 0.85 and `currencyRcs` of 0.012 give 102
        // bps, so `cssr` becomes 0.0102.
        var requestedCssr = settings.GeneralApplicationRatio * currencyRcs * 10000.0;
        var cssrBps = settings.RoundingMode == VaRoundingMode.IntegerBasisPoints
            ? Math.Round(requestedCssr, 0, MidpointRounding.AwayFromZero)
            : requestedCssr;
        var cssr = cssrBps / 10000.0;

        if (settings.CssrMode == CssrMode.Direct)
            return new CssrResult(Math.Clamp(settings.DirectCssr, 0.0, 1.0), 0.0, 0.0, 0.0, 0.0, cssr, cssrBps);

        // `cssr` is passed where a VA amount goes, and the resulting curve is treated as the
        // shocked curve below.
        var shockedCurve = _curveFactory.BuildVaCurve(parameters, baseCurve, cssr, settings.MaxMaturityYears, "Notional CSSR curve");
        // Cash flows are matched to the run case-insensitively. An empty asset or liability set
        // stops the calculation, because the ratio needs both sides.
        var rows = package.Cashflows.Where(x => x.RunId.Equals(settings.RunId, StringComparison.OrdinalIgnoreCase)).ToArray();
        var assets = rows.Where(x => x.CashflowType == CashflowType.FixedIncomeAsset).ToArray();
        var liabilities = rows.Where(x => x.CashflowType == CashflowType.Liability).ToArray();
        if (assets.Length == 0 || liabilities.Length == 0)
            throw new InvalidOperationException("Calculated CSSR requires asset and liability cash flows.");

        var market = assets.Sum(x =>
        {
            // Clamps the year into 1..curve length, so year 0 uses point 1 and years past the
            // curve use its last point.
            var year = Math.Min(Math.Max(x.Year, 1), baseCurve.Count);
            // The spread is a discrete rate in bps and is converted to continuous before being
            // added, because discounting here uses exp(-t·r).
            var rate = baseCurve[year - 1].ZeroRateContinuous
                + CurveMath.ToContinuous(settings.AssetMarketSpreadBps / 10000.0);
            return x.Amount * Math.Exp(-year * rate);
        });
        // The proxy is computed on every call but is used only in DerivedProxy mode. In the other
        // mode a missing observed value throws.
        var assetMarketValue = settings.FiMarketValueMode == FiMarketValueMode.DerivedProxy
            ? market
            : settings.ObservedFiMarketValue
              ?? throw new InvalidOperationException("Observed FI market-value mode requires ObservedFiMarketValue.");

        double Discount(IEnumerable<CashflowInput> cashflows, IReadOnlyList<AlvirioCurvePoint> curve) => cashflows.Sum(x =>
        {
            var year = Math.Min(Math.Max(x.Year, 1), curve.Count);
            return x.Amount * curve[year - 1].DiscountFactor;
        });

        var assetShocked = Discount(assets, shockedCurve);
        var liabilityUnshocked = Discount(liabilities, baseCurve);
        var liabilityShocked = Discount(liabilities, shockedCurve);
        var denominator = liabilityUnshocked - liabilityShocked;
        // A liability gain of zero or less gives a ratio of 1. For example, with MV 100, shocked
        // assets 98 and liabilities moving from 80 to 77, the ratio is 2/3 ≈ 0.667.
        var calculated = denominator <= 0.0 ? 1.0 : (assetMarketValue - assetShocked) / denominator;

        return new CssrResult(Math.Clamp(calculated, 0.0, 1.0), assetMarketValue, assetShocked, liabilityUnshocked,
            liabilityShocked, cssr, cssrBps);
    }
}
