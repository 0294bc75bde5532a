using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    // Risk-free and stressed rates on a currency curve; missing stressed curves are
    // derived from the r.47 shocks.
    private sealed class asp
    {
        public RegimeCurveSet curves;
        public Dictionary<string, (Func<double, double> Up, Func<double, double> Down)>? derived;
        public HkRbcCalculation sbt;

        /// <summary>
        /// Returns null when the regime has no curve of this type for the normalized currency, so
        /// callers must handle a missing curve.
        /// </summary>
        internal Func<double, double>? sbu(string ccy, string type) =>
            curves.Curve("HKRBC", HkRbcItemCatalog.NormalizeCurrency(ccy), type);

        /// <summary>
        /// Returns the base rate and the up and down stressed rates at term t. Supplied stressed
        /// curves are used only when the regime's own risk-free curve exists; otherwise rf is the
        /// base and stresses are derived.
        /// </summary>
        internal (double Rf, double Hi, double Lo) sbv(string ccy, double t, Func<double, double> rf)
        {
            Func<double, double>? riskFree = sbu(ccy, "RiskFree");
            Func<double, double> curve = riskFree ?? rf;
            double rate = curve(t);
            // Supplied stressed curves are ignored when there is no regime risk-free curve, so the
            // stresses always match the base curve actually used.
            Func<double, double>? up = (riskFree is null) ? null : sbu(ccy, "AdverseUp");
            Func<double, double>? down = (riskFree is null) ? null : sbu(ccy, "AdverseDown");
            // Both supplied stressed curves must exist; if only one does, the other side falls
            // back to a derived stress below.
            if (up is not null && down is not null) return (rate, up(t), down(t));
            // Derived stressed curves are built once per currency and cached; the cache must be
            // initialized before this call.
            if (!derived!.TryGetValue(ccy, out var stressed))
            {
                stressed = (CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.EngineStressedCurve(curve, ccy, true, sbt._book),
                     CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.EngineStressedCurve(curve, ccy, false, sbt._book));
                derived[ccy] = stressed;
                // The notice is raised only for currencies with a specified curve whose
                // extrapolation failed, and only on the first call thanks to the cache.
                if (CurveBuilding.Regulatory.HkRbcRegulatoryCurveBuilder.Specified(ccy) is not null
                    && (stressed.Up is null || stressed.Down is null))
                    sbt.Issue("Information", "Market risk", HkRbcItemCatalog.NormalizeCurrency(ccy),
                        $"The stressed curves of {HkRbcItemCatalog.NormalizeCurrency(ccy)} could not be extrapolated to " +
                        "the stressed UFR: the r.47 shocks are applied at every term.");
            }
            // Each side prefers the supplied curve, then the derived curve, then a flat r.47 shock
            // applied to the base rate at term t.
            return (rate, up is null ? (stressed.Up?.Invoke(t) ?? HkRbcFactors.StressedRate(sbt._book, rate, t, true)) : up(t),
                    down is null ? (stressed.Down?.Invoke(t) ?? HkRbcFactors.StressedRate(sbt._book, rate, t, false)) : down(t));
        }

        internal bool sbw(string ccy) => sbu(ccy, "RiskFree") is not null;

        /// <summary>
        /// A missing line, a missing adjustment or a non-finite adjustment all yield zero.
        /// </summary>
        internal (LiabilityInput, double) sbx(LiabilityInput l) =>
            (l, sbt._liabilityLines.TryGetValue(l.Id, out var line)
                && line.MatchingAdjustment is double adjustment && double.IsFinite(adjustment) ? adjustment : 0);
    }

    private struct arl
    {
        public HkRbcCalculation rza;
        public double rhoInfrastructure;
        public int order;
    }

    private struct arn
    {
        public List<HkRbcAssetChargeResult> assets;
        public List<HkRbcDerivativeChargeResult> derivatives;
        public List<HkRbcSftChargeResult> sfts;
        public List<HkRbcLiabilityChargeResult> liabilities;
    }

    private struct arq
    {
        public List<HkRbcAssetChargeResult> assets;
        public List<HkRbcDerivativeChargeResult> derivatives;
        public double equityLiability;
    }

    private struct asb
    {
        public IGrouping<string, LifeBlock> g;
    }

    private struct ase
    {
        public List<LifeBlock>? list;
    }

    private struct arj
    {
        public HkRbcCalculation ryu;
        public Dictionary<(string Top, string Sub), (double UkAlvirio, double Uniform, double Infrastructure, double LongevityFloor)>? positions;
    }

    private static class arh
    {
        public static Func<HkRbcLiabilityChargeResult, bool>? rkq;
        public static Func<HkRbcLiabilityChargeResult, bool>? rkr;
        public static Func<HkRbcLiabilityChargeResult, bool>? rks;
        public static Func<string, string>? rkt;
    }

    /// <summary>The rows of the lines table of one calculation, numbered in the order they are added.</summary>
    private sealed class LineRows
    {
        internal HkRbcCalculation sbl = null!;
        internal int order;
    }

    /// <summary>The lines table rows of one part.</summary>
    private sealed partial class asn
    {
        internal LineRows sbp = null!;
        internal string part = string.Empty;

        internal void sbr(string line, double premiumVolume, double reserveVolume, double premiumFactor,
            double reserveFactor, double premiumRisk, double reserveRisk, double correlation, double combined,
            int blocks, string note, double catastrophe = 0, double catastropheCorrelation = 0)
        {
            // Lines with no blocks and no positive combined charge are skipped, so empty lines
            // never take an order number.
            if (blocks == 0 && combined <= 0) return;
            sbp.sbl._out.Lines.Add(new HkRbcLineResult
            {
                Order = ++sbp.order, Part = part, Line = line,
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
