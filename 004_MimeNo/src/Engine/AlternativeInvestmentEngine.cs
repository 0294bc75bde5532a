/*
 * Classifies alternative and insurance-linked assets, projects expected cashflows for
 * catastrophe-linked fixed income under a survival model, and supplies the equity and catastrophe
 * stress inputs for the rest. Cashflows filters and reshapes the rows built by CashflowDetails,
 * which produces rows only for assets that IsCatastropheLinkedFixedIncome accepts; the remaining
 * alternative ILS assets are Type 2 and take the equity stress instead. CatastropheStressLossBase
 * depends on CatastropheModuleOf to decide whether any catastrophe loss applies.
 */
using MimeNo.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace MimeNo.Engine
{
    /// <summary>
    /// Alternative investments: insurance-linked securities and other alternatives.
    /// </summary>
    public static class AlternativeInvestmentEngine
    {
        public static bool IsAlternativeIls(AssetInput asset) => asset.IsAlternativeIls;

        /// <summary>Fixed-income ILS whose cashflows are driven by a defined catastrophe trigger rather than government/corporate credit.</summary>
        public static bool IsCatastropheLinkedFixedIncome(AssetInput asset) =>
            asset.IsAlternativeIls && (
                asset.AlternativeSubtype.Equals("Catastrophe bond / ILS", StringComparison.OrdinalIgnoreCase) ||
                asset.AlternativeSubtype.Equals("Other insurance-linked security", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Alternative ILS that is not catastrophe-linked fixed income is treated as Type 2 equity,
        /// so the two classifications never overlap.
        /// </summary>
        public static bool IsType2Alternative(AssetInput asset) =>
            asset.IsAlternativeIls && !IsCatastropheLinkedFixedIncome(asset);

        /// <summary>
        /// An asset-level override wins over the regime default; the result is clamped, so an
        /// override of 2.0 becomes 1.50 and a negative one becomes 0.
        /// </summary>
        public static double Type2Stress(RunModel run, AssetInput asset) =>
            Math.Clamp(asset.AlternativeType2EquityStressOverride ?? AlvirioEquityRisk.Type2Stress(run), 0, 1.50);

        /// <summary>
        /// Reads the run scalar, defaulting to 0.75, and clamps it to a valid correlation range.
        /// </summary>
        public static double Type1Type2Correlation(RunModel run) =>
            Math.Clamp(SolvencyCalculationEngine.Scalar(run, "Type1Type2EquityCorrelation", 0.75), -1, 1);

        /// <summary>
        /// Square-root correlation aggregation: with type1 0.39, type2 0.49 and correlation 0.75,
        /// the sum is 0.1521 + 0.2401 + 0.28665 = 0.67885, giving about 0.824; Max keeps Sqrt from
        /// ever receiving a negative value.
        /// </summary>
        public static double AggregateEquity(double type1, double type2, double correlation) =>
            Math.Sqrt(Math.Max(0, type1 * type1 + type2 * type2 + 2 * correlation * type1 * type2));

        public static List<AssetCashflowDetail> CashflowDetails(
            RunModel run,
            AssetInput asset,
            CurveSet curves,
            CurveScenario scenario = CurveScenario.Base,
            Func<double, double>? marketRateAdjustment = null)
        {
            // Empty results cover non-catastrophe assets, zero or negative notional, and assets
            // already matured at the valuation date.
            if (!IsCatastropheLinkedFixedIncome(asset) || asset.Notional <= 0) return new List<AssetCashflowDetail>();
            if (asset.MaturityDate.HasValue && asset.MaturityDate.Value.Date <= run.ValuationDate.Date) return new List<AssetCashflowDetail>();

            // Frequency is clamped to 1..12 payments a year because it both divides the coupon and
            // converts the annual trigger probability.
            int frequency = Math.Clamp(asset.CouponFrequency, 1, 12);
            var periods = CouponSchedule.ForDatedAsset(asset, run.ValuationDate, frequency);
            if (periods.Count == 0) return new List<AssetCashflowDetail>();
            int periodCount = periods.Count;
            double oneYearTriggerProbability = Math.Clamp(asset.AlternativeAnnualTriggerProbability, 0, 1);
            // Converts the annual probability to a per-period one so that survival compounds back
            // to the annual figure: annual 0.04 with frequency 4 gives 1 - 0.96^0.25 ≈ 0.010153
            // per quarter.
            double periodTriggerProbability = 1 - Math.Pow(1 - oneYearTriggerProbability, 1.0 / frequency);
            double principalLossGivenTrigger = Math.Clamp(asset.AlternativePrincipalLossGivenTrigger, 0, 1);
            double openingPrincipal = Math.Max(0, asset.Notional);
            var details = new List<AssetCashflowDetail>(periodCount);
            // Only the first period's coupon can be dropped by this flag, as checked against i ==
            // 1 below.
            bool excludeNextCoupon = CouponSchedule.IsNextCouponExcluded(asset, run.ValuationDate);

            // Survival model: expected protected coupons and expected payoff at trigger.
            foreach (var p in periods)
            {
                int i = p.Number;
                // Without a schedule payment date, the row is dated at the valuation date.
                DateTime paymentDate = CouponSchedule.PaymentDate(p, run.ValuationDate) ?? run.ValuationDate.Date;
                // The floor keeps the horizon strictly positive for curve lookups on periods
                // ending at or before valuation.
                double horizonYears = Math.Max(0.0027378507871321013, p.EndYears);
                // The optional adjustment is added per horizon, so callers can shift the market
                // curve without rebuilding it.
                double marketSwapRate = curves.MarketSwapRate(run.Regime, asset.Currency, scenario, horizonYears) + (marketRateAdjustment != null ? marketRateAdjustment(horizonYears) : 0);
                double indexRate = 0;
                bool indexFallback = false;
                if (asset.IsFloating)
                {
                    var projectedIndex = FloatingRateProjection.IndexRate(curves, run.Regime, asset, scenario, p.StartYears, p.EndYears, marketRateAdjustment);
                    indexRate = projectedIndex.Item1;
                    indexFallback = projectedIndex.Item2;
                }
                // Floating coupons use the projected index plus margin; fixed coupons ignore the
                // index entirely.
                double couponRate = asset.IsFloating ? indexRate + asset.FloatingMargin : asset.CouponRate;
                bool excludedCoupon = excludeNextCoupon && i == 1;
                // The coupon accrues on the principal that opens the period, before this period's
                // expected trigger loss.
                double coupon = excludedCoupon ? 0 : openingPrincipal * couponRate / frequency;
                double defaultPotential = openingPrincipal * periodTriggerProbability;
                // Expected loss is principal times trigger probability times loss given trigger:
                // opening 100, probability 0.010153 and LGD 0.5 give a loss of about 0.508 and a
                // closing principal of about 99.49.
                double loss = defaultPotential * principalLossGivenTrigger;
                double closing = Math.Max(0, openingPrincipal - loss);
                // Surviving principal is repaid only in the final period, and that row reports a
                // closing principal of zero.
                double principal = i == periodCount ? closing : 0;
                details.Add(new AssetCashflowDetail
                {
                    Period = i,
                    PaymentDate = paymentDate,
                    TimeYears = horizonYears,
                    OpeningPrincipal = openingPrincipal,
                    DefaultPrincipal = defaultPotential,
                    UnrecoveredLoss = loss,
                    CatastropheTriggerLoss = loss,
                    ClosingPrincipal = principal > 0 ? 0 : closing,
                    MarketSwapRate = marketSwapRate,
                    CouponRate = couponRate,
                    CouponCashflow = coupon,
                    PrincipalCashflow = principal,
                    TotalCashflow = coupon + principal,
                    AccrualStartYears = p.StartYears,
                    AccrualYears = p.AccrualYears,
                    IndexRate = indexRate,
                    CouponNote = CouponSchedule.Note(p, asset.IsFloating, indexRate, indexFallback, asset.FloatingMargin, excludedCoupon)
                });
                // Each later period opens on the reduced principal, so expected losses compound
                // across the schedule.
                openingPrincipal = principal > 0 ? 0 : closing;
            }
            return details;
        }

        /// <summary>
        /// Rows with a near-zero total, such as an excluded first coupon with no principal, are
        /// dropped before conversion to time and amount pairs.
        /// </summary>
        public static List<Cashflow> Cashflows(
            RunModel run,
            AssetInput asset,
            CurveSet curves,
            CurveScenario scenario = CurveScenario.Base,
            Func<double, double>? marketRateAdjustment = null)
            => CashflowDetails(run, asset, curves, scenario, marketRateAdjustment)
                .Where(x => Math.Abs(x.TotalCashflow) > 1e-12)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();

        /// <summary>
        /// An explicit module wins unless it is blank or "None"; otherwise the module is derived
        /// from trigger type and peril, compared case-insensitively after trimming.
        /// </summary>
        public static string CatastropheModuleOf(AssetInput asset)
        {
            string explicitModule = (asset.AlternativeCatastropheModule ?? string.Empty).Trim();
            if (explicitModule.Length > 0 && !explicitModule.Equals("None", StringComparison.OrdinalIgnoreCase)) return explicitModule;
            if (!IsCatastropheLinkedFixedIncome(asset)) return "None";

            string trigger = (asset.AlternativeTriggerType ?? string.Empty).Trim().ToUpperInvariant();
            string peril = (asset.AlternativePeril ?? string.Empty).Trim().ToUpperInvariant();
            // Longevity is checked before mortality, so a longevity trigger never maps to life
            // catastrophe whatever its peril.
            if (trigger == "LONGEVITY") return "None";
            if (trigger == "MORTALITY" || peril == "LIFE CATASTROPHE")
                return "Life catastrophe";
            if (peril == "PANDEMIC / HEALTH") return "Health catastrophe";
            bool nonLife =
                peril == "WINDSTORM" ||
                peril == "FLOOD" ||
                peril == "EARTHQUAKE" ||
                peril == "HAIL / SUBSIDENCE" ||
                peril == "OTHER CATASTROPHE" ||
                peril == "MAN-MADE MOTOR LIABILITY" ||
                peril == "MAN-MADE FIRE / AVIATION / MARINE";
            // Any peril not listed, including blank, leaves the asset outside every catastrophe
            // module.
            return nonLife ? "Non-life catastrophe" : "None";
        }

        /// <summary>
        /// Returns zero for non-catastrophe assets and for the "None" or "Other / manual" modules;
        /// otherwise it scales the base value by the regulatory loss fraction, clamped to 0..1.
        /// </summary>
        public static double CatastropheStressLossBase(RunModel run, AssetInput asset, double? baseValue = null)
        {
            string module = CatastropheModuleOf(asset);
            if (!IsCatastropheLinkedFixedIncome(asset) || module.Equals("None", StringComparison.OrdinalIgnoreCase) || module.Equals("Other / manual", StringComparison.OrdinalIgnoreCase)) return 0;
            // A supplied base value is taken as an absolute amount; otherwise the effective market
            // value is converted into the reporting currency.
            double baseMarketValue = Math.Abs(baseValue ?? Math.Abs(SolvencyCalculationEngine.EffectiveMarketValue(asset) * FxConverter.Rate(run, asset.Currency, run.ReportingCurrency)));
            // LGD is already embedded in AlternativePrincipalLossGivenTrigger and the frequency stress already
            // raises the probability of being in the stressed year. This loss floor must not apply LGD/frequency twice.
            return baseMarketValue * Math.Clamp(asset.AlternativeRegulatoryStressLossFraction, 0, 1.0);
        }

        /// <summary>
        /// Perils are matched after trimming and upper-casing; "OTHER CATASTROPHE" and any unknown
        /// peril fall through to the default label.
        /// </summary>
        public static string NonLifeScenarioLabel(string peril) => (peril ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "WINDSTORM" => "Natural cat — windstorm",
            "FLOOD" => "Natural cat — flood",
            "EARTHQUAKE" => "Natural cat — earthquake",
            "HAIL / SUBSIDENCE" => "Natural cat — hail / subsidence",
            "MAN-MADE MOTOR LIABILITY" => "Man-made — motor liability",
            "MAN-MADE FIRE / AVIATION / MARINE" => "Man-made — fire / aviation / marine",
            _ => "Other catastrophe"
        };
    }
}
