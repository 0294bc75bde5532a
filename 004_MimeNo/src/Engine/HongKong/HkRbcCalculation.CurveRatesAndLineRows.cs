/*
 * Nested helpers of the Hong Kong RBC calculation. CurrencyCurveRates looks up each currency's
 * risk-free and adverse curves in the regime curve set. Where adverse curves are missing, it
 * builds stressed curves once per currency, keeps them in a cache, and falls back to per-term
 * shocks when a stressed curve cannot be built. PartLineRows appends rows to the calculation's
 * lines output, and all parts sharing one LineRows draw their row numbers from its single counter.
 * The remaining structs and static class only bundle fields.
 */
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    // Risk-free and stressed rates on a currency curve; missing stressed curves are
    // derived from the r.47 shocks.
    private sealed class CurrencyCurveRates
    {
        public RegimeCurveSet curves;
        /// <summary>
        /// Cache of built stressed curves, keyed by the currency string exactly as passed, not
        /// normalized. It must be set before StressedRates reaches the cache lookup, since that
        /// lookup uses the null-forgiving operator.
        /// </summary>
        public Dictionary<string, (Func<double, double> Up, Func<double, double> Down)>? derived;
        public HkRbcCalculation calculation;

        internal Func<double, double>? RegimeCurve(string ccy, string type) =>
            curves.Curve("HKRBC", HkRbcItemCatalog.NormalizeCurrency(ccy), type);

        /// <summary>
        /// The base rate comes from the regime risk-free curve, or from rf when the regime set has
        /// none. The regime adverse curves are used directly only when both exist.
        /// </summary>
        internal (double Rf, double Hi, double Lo) StressedRates(string ccy, double t, Func<double, double> rf)
        {
            Func<double, double>? riskFree = RegimeCurve(ccy, "RiskFree");
            Func<double, double> curve = riskFree ?? rf;
            double rate = curve(t);
            // Without a regime risk-free curve the adverse lookups are skipped, so a caller's rf
            // is never paired with regime adverse curves.
            Func<double, double>? up = (riskFree is null) ? null : RegimeCurve(ccy, "AdverseUp");
            Func<double, double>? down = (riskFree is null) ? null : RegimeCurve(ccy, "AdverseDown");
            if (up is not null && down is not null) return (rate, up(t), down(t));
            // On a cache hit the build and the issue below are skipped, so each currency key
            // raises the information issue at most once.
            if (!derived!.TryGetValue(ccy, out var stressed))
            {
                // Built from the chosen base curve, which may be the caller's rf; true gives the
                // up curve and false the down curve.
                stressed = (CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.EngineStressedCurve(curve, ccy, true, calculation._book),
                     CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.EngineStressedCurve(curve, ccy, false, calculation._book));
                derived[ccy] = stressed;
                if (CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.Specified(ccy) is not null
                    && (stressed.Up is null || stressed.Down is null))
                    calculation.Issue("Information", "Market risk", HkRbcItemCatalog.NormalizeCurrency(ccy),
                        $"The stressed curves of {HkRbcItemCatalog.NormalizeCurrency(ccy)} could not be extrapolated to " +
                        "the stressed UFR: the r.47 shocks are applied at every term.");
            }
            // Each side is resolved on its own: regime curve, then built curve, then the factor
            // shock on the base rate. For example, with a regime up curve but no down curve, Hi is
            // up(t) and Lo comes from the built down curve or StressedRate(..., false).
            return (rate, up is null ? (stressed.Up?.Invoke(t) ?? HkRbcFactors.StressedRate(calculation._book, rate, t, true)) : up(t),
                    down is null ? (stressed.Down?.Invoke(t) ?? HkRbcFactors.StressedRate(calculation._book, rate, t, false)) : down(t));
        }

        /// <summary>
        /// True only when the HKRBC set holds a risk-free curve for the normalized currency.
        /// </summary>
        internal bool CoversCurrency(string ccy) => RegimeCurve(ccy, "RiskFree") is not null;

        /// <summary>
        /// The adjustment is 0 when the liability has no line, the line has no value, or the value
        /// is NaN or infinite.
        /// </summary>
        internal (LiabilityInput, double) WithMatchingAdjustment(LiabilityInput l) =>
            (l, calculation._liabilityLines.TryGetValue(l.Id, out var line)
                && line.MatchingAdjustment is double adjustment && double.IsFinite(adjustment) ? adjustment : 0);
    }

    private struct MarketRiskRowsScope
    {
        public HkRbcCalculation calculation;
        public double rhoInfrastructure;
        public int order;
    }

    private struct MarketPartResults
    {
        public List<HkRbcAssetChargeResult> assets;
        public List<HkRbcDerivativeChargeResult> derivatives;
        public List<HkRbcSftChargeResult> sfts;
        public List<HkRbcLiabilityChargeResult> liabilities;
    }

    private struct EquityChargeInputs
    {
        public List<HkRbcAssetChargeResult> assets;
        public List<HkRbcDerivativeChargeResult> derivatives;
        public double equityLiability;
    }

    private struct LifeBlockGroup
    {
        public IGrouping<string, LifeBlock> g;
    }

    private struct LifeBlockList
    {
        public List<LifeBlock>? list;
    }

    private struct SubRiskPositions
    {
        public HkRbcCalculation calculation;
        public Dictionary<(string Top, string Sub), (double UkAlvirio, double Uniform, double Infrastructure, double LongevityFloor)>? positions;
    }

    private static class CachedLambdas
    {
        /// <summary>
        /// Static fields, so every HkRbcCalculation instance in the process shares them.
        /// </summary>
        public static Func<HkRbcLiabilityChargeResult, bool>? firstLiabilityFilter;
        public static Func<HkRbcLiabilityChargeResult, bool>? secondLiabilityFilter;
        public static Func<HkRbcLiabilityChargeResult, bool>? thirdLiabilityFilter;
        public static Func<string, string>? textMap;
    }

    /// <summary>The rows of the lines table of one calculation, numbered in the order they are added.</summary>
    private sealed class LineRows
    {
        internal HkRbcCalculation calculation = null!;
        /// <summary>
        /// Shared by all PartLineRows that hold this instance, so row numbers continue across
        /// parts.
        /// </summary>
        internal int order;
    }

    /// <summary>The lines table rows of one part.</summary>
    private sealed partial class PartLineRows
    {
        internal LineRows lineRows = null!;
        internal string part = string.Empty;

        internal void AddLine(string line, double premiumVolume, double reserveVolume, double premiumFactor,
            double reserveFactor, double premiumRisk, double reserveRisk, double correlation, double combined,
            int blocks, string note, double catastrophe = 0, double catastropheCorrelation = 0)
        {
            // A row is kept if it has blocks or a positive combined charge. It is dropped only
            // when both are absent, for example blocks 0 with combined 0.
            if (blocks == 0 && combined <= 0) return;
            // The pre-increment numbers the first row 1. CatastropheCorrelation is stored as 0
            // unless the catastrophe charge is positive.
            lineRows.calculation._out.Lines.Add(new HkRbcLineResult
            {
                Order = ++lineRows.order, Part = part, Line = line,
                PremiumVolume = premiumVolume, ReserveVolume = reserveVolume,
                PremiumFactor = premiumFactor, ReserveFactor = reserveFactor,
                PremiumRisk = premiumRisk, ReserveRisk = reserveRisk,
                Correlation = correlation, Combined = combined, Blocks = blocks, Note = note,
                CatastropheRisk = catastrophe,
                CatastropheCorrelation = catastrophe > 0 ? catastropheCorrelation : 0
            });
        }
    }
}
