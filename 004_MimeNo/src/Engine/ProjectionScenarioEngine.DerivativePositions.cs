using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    private sealed class ProjectionPoolAssetClassCurrencyComparer : IEqualityComparer<(string Pool, string AssetClass, string Currency)>
    {
        public static ProjectionPoolAssetClassCurrencyComparer Instance { get; } = new();
        public bool Equals((string Pool, string AssetClass, string Currency) x, (string Pool, string AssetClass, string Currency) y)
            => x.Pool.Equals(y.Pool, StringComparison.OrdinalIgnoreCase)
            && x.AssetClass.Equals(y.AssetClass, StringComparison.OrdinalIgnoreCase)
            && x.Currency.Equals(y.Currency, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string Pool, string AssetClass, string Currency) obj)
            => HashCode.Combine(obj.Pool.ToUpperInvariant(), obj.AssetClass.ToUpperInvariant(), obj.Currency.ToUpperInvariant());
    }

    private readonly record struct PoolReturnAssumption(string Mode, double Premium, double FixedAnnualReturn);
    private sealed class NonFixedIncomeReturnStep
    {
        public double Total { get; set; }
        public double Shareholder { get; set; }
        public double PolicyholderLinked { get; set; }
    }

    internal sealed partial class ProjectedDerivativePosition
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<ProjectedDerivativeCashflow> Cashflows { get; set; } = [];
        public string FxOverlayId { get; set; } = string.Empty;

        public double CashflowBetween(ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
            => Swaption is null ? CashflowsBetween(Cashflows, surface, fromExclusive, toInclusive) : Swaption.CashflowBetween(surface, fromExclusive, toInclusive);
        /// <summary>
        /// Sums only flows paid strictly after asOf, so a flow paid exactly on asOf counts as
        /// already settled. Each flow is re-projected, multiplied by its own Fx and discounted at
        /// the projected RFR plus the position-level spread and the row's own spread. The
        /// projection year comes from asOf, so each flow uses the curve as seen at that date.
        /// </summary>
        internal static double PresentValue(IEnumerable<ProjectedDerivativeCashflow> cashflows, ProjectionCurveSurface surface, DateTime asOf, double discountSpread)
        {
            var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
            double total = 0;
            foreach (var flow in cashflows.Where(x => x.PaymentDate > asOf))
            {
                // The one-day floor covers payments only hours after asOf: a flow 6 hours later
                // gets 0.25/365.25 years, which is raised to 1/365.25.
                const double StartYears = 1.0 / 365.25;
                var tenor = Math.Max(StartYears, (flow.PaymentDate - asOf).TotalDays / 365.25);
                var rfr = surface.ProjectedRfr(flow.Currency, projectionYear, tenor, out _);
                var zero = rfr + discountSpread + flow.DiscountSpread;
                total += flow.LocalCashflow(surface, projectionYear, asOf) * flow.Fx * DiscountFactor(zero, tenor);
            }
            return total;
        }
        /// <summary>
        /// Returns the value split by exposure currency, plus the calibration adjustment under the
        /// reporting currency. Contributions within 1e-12 of zero are dropped, so the map can be
        /// empty.
        /// </summary>
        public Dictionary<string, double> ValueByCurrency(ProjectionCurveSurface surface, DateTime asOf, string reportingCurrency)
        {
            var lines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            void Add(string currency, double value)
            {
                // Because zero is skipped, a position past its calibration end adds no
                // reporting-currency entry for the adjustment.
                if (Math.Abs(value) <= 1e-12) return;
                lines[currency] = lines.GetValueOrDefault(currency) + value;
            }
            // The adjustment applies only strictly before CalibrationEndDate; from that date on
            // the position is valued purely from its model.
            var adjustment = asOf < CalibrationEndDate ? CalibrationAdjustmentReporting : 0;
            if (Swaption is not null)
            {
                Add(Swaption.Contract.Leg1.Currency, Swaption.Value(surface, asOf));
                Add(reportingCurrency, adjustment); return lines;
            }
            if (Cashflows.Count == 0)
            {
                // This branch returns without adding the calibration adjustment; the fallback
                // value alone stands in for the position until calibration end.
                Add(reportingCurrency, asOf < CalibrationEndDate ? FallbackCurrentValue : 0); return lines;
            }
            // Rows are grouped by ExposureCurrency, or by Currency when it is null, ignoring case.
            // Rows tagged "usd" and "USD" therefore share one entry, and the key's casing comes
            // from the first row in the group.
            foreach (var group in Cashflows.GroupBy(x => x.ExposureCurrency ?? x.Currency, StringComparer.OrdinalIgnoreCase))
                Add(group.Key, PresentValue(group, surface, asOf, DiscountSpread));
            Add(reportingCurrency, adjustment);
            return lines;
        }

        /// <summary>
        /// Undiscounted sum over the window (fromExclusive, toInclusive], with Fx applied. Every
        /// flow is re-projected from the curves at the window start's projection year.
        /// </summary>
        internal static double CashflowsBetween(IEnumerable<ProjectedDerivativeCashflow> cashflows, ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
        {
            var projectionYear = ProjectionYear(surface.ValuationDate, fromExclusive);
            return cashflows.Where(x => x.PaymentDate > fromExclusive && x.PaymentDate <= toInclusive).Sum(x => x.LocalCashflow(surface, projectionYear, fromExclusive) * x.Fx);
        }
    }

    internal sealed class ProjectedDerivativeCashflow
    {
        public DateTime PaymentDate { get; set; }
        public string Currency { get; set; } = string.Empty;
        public double Fx { get; set; } = 1;
        public string RateType { get; set; } = string.Empty;
        public double DirectionSign { get; set; } = 1;
        public double Notional { get; set; }
        public double AccrualYears { get; set; }
        public double FloatingMargin { get; set; }
        public double PrincipalLocalCashflow { get; set; }
        public double BaseLocalCashflow { get; set; }
        public DateTime? AccrualStartDate { get; set; }
        public bool IndexFixed { get; set; }
        public double DiscountSpread { get; set; }
        public string? ExposureCurrency { get; set; }
        public double? BaseInflationRatio { get; set; }
        public double InflationStartYears { get; set; }

        // Re-project this row's actual local cash flow. Projected RFR is
        // path-dependent and therefore cannot be reconstructed from a single
        // forward/reference-rate scalar supplied by the caller.
        public double LocalCashflow(ProjectionCurveSurface surface, double projectionYear, DateTime asOf)
        {
            // Inflation-linked rows apply only when a base ratio was captured and the surface
            // carries a non-zero inflation share. Example: baseRatio 1.0 and factors 1.10 at
            // payment and 1.05 at start give a ratio of 1.0476. With notional 100 and sign +1 that
            // adds 4.76 to the principal flow.
            if (BaseInflationRatio.HasValue && Math.Abs(surface.InflationShare) > 1e-12)
            {
                var baseRatio = BaseInflationRatio.Value;
                var paymentYear = ProjectionYear(surface.ValuationDate, PaymentDate);
                var ratio = baseRatio * surface.InflationFactor(Currency, projectionYear, paymentYear)
                    / surface.InflationFactor(Currency, projectionYear, Math.Max(0, InflationStartYears));
                return DirectionSign * Notional * (ratio - 1) + PrincipalLocalCashflow;
            }
            // Fixed rows, rows with zero notional and rows without a positive accrual keep the
            // cash flow computed at valuation.
            if (!RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase)
                || Math.Abs(Notional) <= 1e-12 || AccrualYears <= 0) return BaseLocalCashflow;
            // Without an explicit accrual start, the start is backed out from the payment date.
            // Example: AccrualYears 0.5 gives Math.Round(182.625) = 183 days before payment.
            var start = AccrualStartDate?.Date ?? PaymentDate.AddDays(-Math.Round(AccrualYears * 365.25)).Date;
            // A fixed index, or a period that began on or before the valuation date, already had
            // its rate set at valuation, so the base flow stands.
            if (IndexFixed || start <= surface.ValuationDate) return BaseLocalCashflow;
            double forward;
            // Once the accrual start has passed as of asOf, the rate is read at the start date's
            // own projection year, from tenor 0 to AccrualYears. Otherwise it is read from asOf's
            // curve between the start and payment tenors.
            if (start <= asOf.Date)
                forward = surface.ForwardMarketSwap(Currency, ProjectionYear(surface.ValuationDate, start), 0, AccrualYears);
            else
            {
                const double StartYears = 1.0 / 365.25;
                var startTenor = (start - asOf.Date).TotalDays / 365.25;
                // The end tenor is kept at least one day beyond the start tenor, so the forward
                // interval is never empty.
                var endTenor = Math.Max(startTenor + StartYears, (PaymentDate - asOf.Date).TotalDays / 365.25);
                forward = surface.ForwardMarketSwap(Currency, projectionYear, startTenor, endTenor);
            }
            // The floating coupon plus any principal exchanged on the same row, signed by
            // direction.
            return DirectionSign * Notional * (forward + FloatingMargin) * AccrualYears + PrincipalLocalCashflow;
        }
    }

    /// <summary>
    /// Before expiry the option is valued from the curves at each projection year. A cash-settled
    /// option then pays its expiry value once. A physical option, if active at expiry, continues as
    /// the exercised swap's projected cash flows.
    /// </summary>
    internal sealed class ProjectedSwaption
    {
        private ProjectedSwaption(RunModel run, DerivativeInput contract, DateTime expiryDate, double fx,
            List<ProjectedDerivativeCashflow> swapCashflows, double discountSpread)
        {
            Run = run;
            Contract = contract;
            ExpiryDate = expiryDate;
            Fx = fx;
            SwapCashflows = swapCashflows;
            DiscountSpread = discountSpread;
        }

        public RunModel Run { get; }
        public DerivativeInput Contract { get; }
        public DateTime ExpiryDate { get; }
        public double Fx { get; }
        public List<ProjectedDerivativeCashflow> SwapCashflows { get; }
        public double DiscountSpread { get; }
        public bool Physical => DerivativeTerms.IsPhysicalSwaption(Contract);

        /// <summary>
        /// Swap cash flows are generated only for physical settlement, so a cash-settled swaption
        /// keeps an empty list. Fx converts the settlement currency into the reporting currency.
        /// </summary>
        public static ProjectedSwaption Create(RunModel run, DerivativeInput contract)
        {
            var expiry = DerivativeTerms.SwaptionExpiryDate(run, contract);
            var fx = FxConverter.Rate(run, contract.BroaderTerms.SettlementCurrency, run.ReportingCurrency);
            var cashflows = new List<ProjectedDerivativeCashflow>();
            if (DerivativeTerms.IsPhysicalSwaption(contract))
            {
                var swap = DerivativeTerms.ExercisedSwap(run, contract);
                var curves = new CurveSet(run.Curves, false);
                foreach (var row in DerivativeValuation.GenerateCashflows(
                             run, swap, curves, true))
                {
                    var leg = row.LegNumber == 1 ? swap.Leg1 : swap.Leg2;
                    cashflows.Add(new ProjectedDerivativeCashflow
                    {
                        PaymentDate = (row.PaymentDate ?? run.ValuationDate.Date.AddDays(
                            Math.Round(row.TimeYears * 365.25))).Date,
                        Currency = row.Currency,
                        Fx = row.FxRateToBase,
                        RateType = row.RateType,
                        DirectionSign = row.Direction.Equals("Pay", StringComparison.OrdinalIgnoreCase) ? -1 : 1,
                        Notional = row.Notional,
                        AccrualYears = row.AccrualYears,
                        FloatingMargin = leg.FloatingMargin,
                        PrincipalLocalCashflow = row.PrincipalCashflow,
                        BaseLocalCashflow = row.BaseLocalCashflow,
                        AccrualStartDate = row.AccrualStartDate
                    });
                }
            }
            return new ProjectedSwaption(run, contract, expiry, fx, cashflows,
                DerivativeValuation.CsaDiscountSpread(contract));
        }

        /// <summary>
        /// Always evaluated on the curves at the expiry's projection year, whatever asOf is, so
        /// exercise and payoff are fixed for a given surface.
        /// </summary>
        private (bool Active, double Value) AtExpiry(ProjectionCurveSurface surface)
            => BroaderDerivativeValuation.SwaptionAtExpiry(
                Run, Contract, surface.CurvesAt(ProjectionYear(surface.ValuationDate, ExpiryDate)));

        public double Value(ProjectionCurveSurface surface, DateTime asOf)
        {
            if (asOf < ExpiryDate)
            {
                var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
                // The remaining time to forward start shrinks by the projection years already
                // elapsed.
                return BroaderDerivativeValuation.SwaptionValueAt(
                    Run, Contract, surface.CurvesAt(projectionYear),
                    Contract.BroaderTerms.ForwardStartYears - projectionYear);
            }
            // After expiry a cash-settled option carries no value, because its payoff was paid at
            // expiry. A physical option that was not exercised is also worth zero.
            if (!Physical || !AtExpiry(surface).Active) return 0;
            return ProjectedDerivativePosition.PresentValue(
                SwapCashflows, surface, asOf, DiscountSpread);
        }

        public double CashflowBetween(ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
        {
            // Any window ending before expiry produces no flow.
            if (toInclusive < ExpiryDate) return 0;
            double total = 0;
            var expiry = AtExpiry(surface);
            // Cash settlement occurs only at expiry.
            if (!Physical && ExpiryDate > fromExclusive && ExpiryDate <= toInclusive)
                total += expiry.Value * Fx;
            // An exercised physical swaption passes every swap flow dated inside the window
            // through the generic window sum.
            if (Physical && expiry.Active)
                total += ProjectedDerivativePosition.CashflowsBetween(SwapCashflows, surface, fromExclusive, toInclusive);
            return total;
        }
    }

    internal sealed class ProjectedSftPosition
    {
        public SecuritiesFinancingTransactionInput Input { get; set; } = new();
        public double Fx { get; set; } = 1;
        public List<SecuritiesFinancingCashflowRow> Rows { get; set; } = [];
        public double CalibrationAdjustmentReporting { get; set; }
        public DateTime CalibrationEndDate { get; set; }
        public double FallbackCurrentValue { get; set; }
        public bool Rolled => Input.OpenTerm;

        public double Value(ProjectionCurveSurface surface, DateTime asOf)
        {
            // Open-term positions hold their fallback value throughout and are not rebuilt from
            // rows.
            if (Rolled) return FallbackCurrentValue;
            if (Rows.Count == 0)
                return asOf < CalibrationEndDate ? FallbackCurrentValue : 0;
            var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
            double total = 0;
            // The pricing mirrors the derivative one: only rows after asOf count, with a one-day
            // tenor floor. Discounting uses the projected RFR of Input.Currency with no added
            // spread.
            foreach (var row in Rows.Where(x => x.PaymentDate > asOf))
            {
                const double MinTermYears = 1.0 / 365.25;
                var tenor = Math.Max(MinTermYears, (row.PaymentDate - asOf).TotalDays / 365.25);
                var flow = LocalCashflow(surface, projectionYear, asOf, row);
                var rfr = surface.ProjectedRfr(Input.Currency, projectionYear, tenor, out _);
                total += flow * Fx * DiscountFactor(rfr, tenor);
            }
            if (asOf < CalibrationEndDate)
                total += CalibrationAdjustmentReporting;
            return total;
        }

        /// <summary>
        /// Rolled positions accrue over the window length instead of paying from scheduled rows.
        /// </summary>
        public double CashflowBetween(ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
        {
            var projectionYear = ProjectionYear(surface.ValuationDate, fromExclusive);
            if (Rolled) return RolledCashflow(surface, projectionYear, fromExclusive, toInclusive);
            return Rows.Where(x => x.PaymentDate > fromExclusive && x.PaymentDate <= toInclusive)
                .Sum(x => LocalCashflow(surface, projectionYear, fromExclusive, x) * Fx);
        }

        private double RolledCashflow(ProjectionCurveSurface surface, double projectionYear, DateTime fromExclusive, DateTime toInclusive)
        {
            // The accrual is the window length in years. Example: a 91-day window gives 91/365.25
            // = 0.2491.
            var accrual = Math.Max(0, (toInclusive - fromExclusive).TotalDays / 365.25);
            if (accrual <= 0) return 0;

            double total = 0;
            // The repo and securities-loan flags are checked independently, so both contributions
            // add up when both are set.
            if (Input.IsRepoStyle)
            {
                // The floating rate is the forward from window start to the accrual end plus
                // margin, clamped to [RateFloor, RateCap].
                var annualRate = Input.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase)
                    ? Math.Clamp(surface.ForwardMarketSwap(Input.Currency, projectionYear, 0, accrual) + Input.FloatingMargin, Input.RateFloor, Input.RateCap)
                    : Input.FixedRate;
                total += Input.FinancingRateSign * Math.Max(0, Input.Principal) * annualRate * accrual;
            }
            if (Input.IsSecuritiesLoan)
            {
                // The fee base is the security's market value when positive, otherwise the
                // principal, and is never negative.
                var feeBase = Math.Max(0, Input.UnderlyingSecurityMarketValue > 0 ? Input.UnderlyingSecurityMarketValue : Input.Principal);
                // The cash collateral rebate offsets the lending fee under the same sign
                // convention.
                total += Input.LendingFeeSign * feeBase * Input.AnnualLendingFeeRate * accrual
                    - Input.LendingFeeSign * Math.Max(0, Input.CashCollateralAmount) * Input.CashCollateralRebateRate * accrual;
            }
            return total * Fx;
        }

        /// <summary>
        /// Only floating repo rows with positive accrual are re-projected. Their originally
        /// computed financing interest is swapped for re-projected interest, and the row's other
        /// components are kept. Example: base 1000 containing interest 20, re-projected interest
        /// 25, gives 1005.
        /// </summary>
        private double LocalCashflow(ProjectionCurveSurface surface, double projectionYear, DateTime asOf, SecuritiesFinancingCashflowRow row)
        {
            if (!Input.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase)
                || row.AccrualYears <= 0
                || !Input.IsRepoStyle) return row.BaseLocalCashflow;
            const double MinTermYears = 1.0 / 365.25;
            var endTenor = Math.Max(MinTermYears, (row.PaymentDate - asOf).TotalDays / 365.25);
            // When the accrual period has already begun as of asOf, the start tenor is floored at
            // 0.
            var startTenor = Math.Max(0, endTenor - row.AccrualYears);
            var rate = Math.Clamp(surface.ForwardMarketSwap(Input.Currency, projectionYear, startTenor, endTenor) + Input.FloatingMargin, Input.RateFloor, Input.RateCap);
            var interest = Input.FinancingRateSign * Math.Max(0, Input.Principal) * rate * row.AccrualYears;
            return row.BaseLocalCashflow - row.BaseFinancingInterest + interest;
        }
    }

    /// <summary>
    /// Per-bucket allocation settings. Defaults are a 5-year target duration, annual coupons and
    /// the "Projected RFR" mode for non-fixed-income return.
    /// </summary>
    internal sealed class BratedorBucket
    {
        public string Name { get; set; } = string.Empty;
        public string ProjectionPool { get; set; } = string.Empty;
        public bool ParticipatesInBratedor { get; set; } = true;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public double Fx { get; set; } = 1;
        public double TargetWeight { get; set; }
        public double LowerTolerance { get; set; }
        public double UpperTolerance { get; set; }
        public double TargetDurationYears { get; set; } = 5;
        public int CouponFrequency { get; set; } = 1;
        public string ReinvestmentTemplateAssetId { get; set; } = string.Empty;
        public string NonFixedIncomeReturnMode { get; set; } = "Projected RFR";
        public bool IsFixedIncome { get; set; }
        public int TargetCqs { get; set; }
        public double TargetSpread { get; set; }
        public double ReturnPremium { get; set; }
        public double FixedAnnualReturn { get; set; }
    }

    internal sealed partial class ProjectionCurveSurface
    {
        private readonly RunModel _run;
        private readonly ProjectionScenarioInput _scenario;
        private readonly CurveSet _baseCurves;
        private readonly List<ProjectionCurveShockInput> _shocks;
        private readonly List<ProjectionYieldCurveInput> _directCurves;
        public DateTime ValuationDate => _run.ValuationDate.Date;
        public Regime Regime => _run.Regime;
        private readonly ConcurrentDictionary<double, CurveSet> _curvesAt = new();
        private readonly ConcurrentDictionary<string, double[]> _realisedInflation = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Base curves are built once per surface. Shocks and direct yield curves are restricted,
        /// ignoring case, to this scenario's id.
        /// </summary>
        public ProjectionCurveSurface(RunModel run, ProjectionScenarioInput scenario)
        {
            _run = run;
            _scenario = scenario;
            _baseCurves = new CurveSet(run.Curves, false);
            _shocks = run.ProjectionCurveShocks.Where(x => x.ScenarioId.Equals(scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)).ToList();
            _directCurves = run.ProjectionYieldCurves.Where(x => x.ScenarioId.Equals(scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Forward rate implied by the base RFR curve, starting at projectionYear and running for
        /// tenorYears. Example: start 1, tenor 1, y 2% and ys 3% give be 1.0609 and b 1.02. Their
        /// ratio is 1.040098, so the result is about 4.01%. At projection year 0 the spot rate for
        /// the tenor is returned directly.
        /// </summary>
        public double RolledBaseRfr(string currency, double projectionYear, double tenorYears)
        {
            const double MinTermYears = 1.0 / 365.25;
            var tenor = Math.Max(MinTermYears, tenorYears);
            var start = Math.Max(0, projectionYear);
            if (start <= 1e-10)
                return _baseCurves.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, tenor);
            var y = _baseCurves.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, start);
            var ys = _baseCurves.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, start + tenor);
            // The floors keep the power bases positive, so a rate at or below -100% cannot produce
            // NaN or a division by zero.
            var b = Math.Pow(Math.Max(1e-8, 1.0 + y), start);
            var be = Math.Pow(Math.Max(1e-8, 1.0 + ys), start + tenor);
            return Math.Pow(Math.Max(1e-12, be / b), 1.0 / tenor) - 1.0;
        }

        /// <summary>
        /// Interpolates the scenario's shock grid by projection year and tenor. The result is 0
        /// when interpolation yields nothing, for example when this scenario has no shocks.
        /// </summary>
        public double ShockBp(double projectionYear, double tenorYears)
            => InterpolatedSurface(_shocks, projectionYear, tenorYears, x => x.ProjectionYear, x => x.TenorYears, x => x.ShockBp, true) ?? 0;
    }
}
