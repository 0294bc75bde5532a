/*
 * Holds the mutable position and response types that the projection engine steps through time.
 * Fixed-income asset positions value their future cashflows by discounting each one at the
 * projected swap rate plus spread. They scale the result and convert it to reporting currency.
 * Other assets keep a carry value. Each asset cashflow resolves itself on the curve surface as an
 * inflation-indexed, floating or fixed amount. Other liabilities change their own principal,
 * coupon date and maturity on each Advance call, so consecutive windows pay each coupon or
 * maturity once. CloneForScenario gives each scenario its own copy of an asset to reduce or
 * rescale.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine
{
    public sealed partial class ProjectionScenarioEngine
    {
        internal sealed partial record LiabilityStressResponse(
            double[] Times,
            double[] Up,
            double[] Down)
        {
            /// <summary>
            /// Interpolates linearly between the stress points and holds the end values flat
            /// outside them. It assumes Times ascends and each series is as long as Times. With no
            /// points it returns 1.0, meaning no change. Example: Times [1,3] and Up [1.0,1.2] at 2
            /// years: BinarySearch misses and gives ~1, so upper is 1, lower is 0 and weight is
            /// 0.5, which returns 1.1.
            /// </summary>
            public double Ratio(bool up, double yearsFromShock)
            {
                var values = up ? Up : Down;
                if (Times.Length == 0)
                {
                    return 1.0;
                }
                if (yearsFromShock <= Times[0])
                {
                    return values[0];
                }
                if (yearsFromShock >= Times[^1])
                {
                    return values[^1];
                }
                // A non-negative result is an exact hit; a negative one is the bitwise complement
                // of the first larger element's index.
                var index = Array.BinarySearch(Times, yearsFromShock);
                if (index >= 0)
                {
                    return values[index];
                }
                var upper = ~index;
                var lower = upper - 1;
                // The end checks above keep lower and upper inside the array; the Max keeps a zero
                // gap from dividing by zero.
                var weight = (yearsFromShock - Times[lower]) / Math.Max(1E-12, Times[upper] - Times[lower]);
                return values[lower] + weight * (values[upper] - values[lower]);
            }
        }
        /// <summary>
        /// Bundles the liability inputs the projection reads by name: stress responses, component
        /// cashflow projections and the names of shocked schedules that matched nothing.
        /// </summary>
        internal sealed class ProjectedLiabilityBasis
        {
            internal ProjectedLiabilityBasis(
                IReadOnlyDictionary<string, LiabilityStressResponse> stressResponses,
                IReadOnlyDictionary<string, IcsLiabilityCashflowProjection.Result> componentProjections,
                IReadOnlyList<string> unmatchedShockedSchedules)
            {
                StressResponses = stressResponses;
                ComponentProjections = componentProjections;
                UnmatchedShockedSchedules = unmatchedShockedSchedules;
            }

            internal IReadOnlyDictionary<string, LiabilityStressResponse> StressResponses { get; }
            internal IReadOnlyDictionary<string, IcsLiabilityCashflowProjection.Result> ComponentProjections { get; }
            internal IReadOnlyList<string> UnmatchedShockedSchedules { get; }
            /// <summary>
            /// A single shared instance with case-insensitive keys, so an empty basis answers
            /// lookups the same way a populated one built with that comparer would.
            /// </summary>
            internal static ProjectedLiabilityBasis Empty { get; } = new(
                new Dictionary<string, LiabilityStressResponse>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, IcsLiabilityCashflowProjection.Result>(StringComparer.OrdinalIgnoreCase),
                Array.Empty<string>());
        }

        /// <summary>
        /// Describes one slice taken from an input asset: the number of rating downgrade steps, the
        /// share of the source it covers and whether it is a purchase.
        /// </summary>
        internal readonly record struct ProjectedSliceSource(
            AssetInput Source,
            int DowngradeSteps,
            double Share,
            bool Purchase);

        /// <summary>
        /// Fixed-income positions are valued from Cashflows times Scale. Every other position is
        /// valued by CarryValueReporting alone, so Scale and Cashflows have no effect for them.
        /// </summary>
        internal sealed class ProjectedAssetPosition
        {
            public string Id { get; set; } = String.Empty;
            public string Name { get; set; } = String.Empty;
            public string AssetClass { get; set; } = string.Empty;
            public string ValuationAssetClass { get; set; } = string.Empty;
            public string TemplateAssetId { get; set; } = String.Empty;
            public string ProjectionPool { get; set; } = String.Empty;
            public string Currency { get; set; } = String.Empty;
            public string Bucket { get; set; } = String.Empty;
            /// <summary>
            /// Converts local-currency amounts to reporting currency by multiplication; 1.0 leaves
            /// them unchanged.
            /// </summary>
            public double Fx { get; set; } = 1.0;
            public bool IsFixedIncome { get; set; }
            public bool IsFloating { get; set; }
            public bool CashflowsNetOfDefaults { get; set; }
            public double Spread { get; set; }
            public int Cqs { get; set; }
            public double TemplateDurationYears { get; set; } = 5.0;
            public int CouponFrequency { get; set; } = 1;
            public double Scale { get; set; } = 1.0;
            public double CarryValueReporting { get; set; }
            public double CalibrationAdjustmentReporting { get; set; }
            public DateTime CalibrationEndDate { get; set; }
            public double InitialValueHint { get; set; }
            public double NominalReporting { get; set; }
            public double CreditDowngradeShare { get; set; }
            public double CreditRebalancedShare { get; set; }
            public double CreditDefaultLossFraction { get; set; }
            public double CreditDefaultRate { get; set; }
            public double CreditDowngradeCqsSteps { get; set; }
            public List<ProjectedAssetCashflow> Cashflows { get; set; } = new();
            public DateTime EntryDate { get; set; }
            public double? StatutoryBookYield { get; set; }
            public IReadOnlyList<FundLookThroughExposure> FundProfile { get; set; } = Array.Empty<FundLookThroughExposure>();
            public IReadOnlyList<string> FundProfilePools { get; set; } = Array.Empty<string>();
            public double? FundRateYear { get; set; }

            /// <summary>
            /// The Cashflows list is new, so adding or removing entries leaves the source
            /// untouched, but the cashflow objects and the fund profile lists are shared
            /// references. StatutoryBookYield starts empty in the copy.
            /// </summary>
            public ProjectedAssetPosition CloneForScenario()
            {
                return new ProjectedAssetPosition
                {
                    Id = Id,
                    Name = Name,
                    AssetClass = AssetClass,
                    ValuationAssetClass = ValuationAssetClass,
                    TemplateAssetId = TemplateAssetId,
                    ProjectionPool = ProjectionPool,
                    Currency = Currency,
                    Bucket = Bucket,
                    Fx = Fx,
                    IsFixedIncome = IsFixedIncome,
                    IsFloating = IsFloating,
                    CashflowsNetOfDefaults = CashflowsNetOfDefaults,
                    Spread = Spread,
                    Cqs = Cqs,
                    TemplateDurationYears = TemplateDurationYears,
                    CouponFrequency = CouponFrequency,
                    Scale = Scale,
                    CarryValueReporting = CarryValueReporting,
                    CalibrationAdjustmentReporting = CalibrationAdjustmentReporting,
                    CalibrationEndDate = CalibrationEndDate,
                    InitialValueHint = InitialValueHint,
                    NominalReporting = NominalReporting,
                    CreditDowngradeShare = CreditDowngradeShare,
                    CreditRebalancedShare = CreditRebalancedShare,
                    CreditDefaultLossFraction = CreditDefaultLossFraction,
                    CreditDefaultRate = CreditDefaultRate,
                    CreditDowngradeCqsSteps = CreditDowngradeCqsSteps,
                    Cashflows = new List<ProjectedAssetCashflow>(Cashflows),
                    EntryDate = EntryDate,
                    StatutoryBookYield = null,
                    FundProfile = FundProfile,
                    FundProfilePools = FundProfilePools,
                    FundRateYear = FundRateYear
                };
            }

            /// <summary>
            /// The calibration residual is added after scaling and the total is floored at zero, so
            /// a position never reports a negative value.
            /// </summary>
            public double Value(ProjectionCurveSurface surface, DateTime asOf)
            {
                if (!IsFixedIncome)
                {
                    return Math.Max(0.0, CarryValueReporting);
                }

                return Math.Max(0.0, Scale * ValueRaw(surface, asOf) + CalibrationResidual(asOf));
            }

            /// <summary>
            /// Unscaled and without the calibration residual, but in reporting currency. It counts
            /// only cashflows dated strictly after asOf, and each time to payment is floored at one
            /// day so a same-day payment still gets a positive year fraction.
            /// </summary>
            public double ValueRaw(ProjectionCurveSurface surface, DateTime asOf)
            {
                if (!IsFixedIncome)
                {
                    return CarryValueReporting;
                }

                // Picks which projected year of the curve surface to read, based on how far asOf
                // lies from the surface's valuation date.
                var valuationYear = ProjectionYear(surface.ValuationDate, asOf);
                var value = 0.0;
                foreach (var cashflow in Cashflows.Where(x => x.PaymentDate > asOf))
                {
                    var years = Math.Max(1.0 / 365.25, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
                    var localCashflow = cashflow.LocalCashflow(surface, Currency, valuationYear, asOf);
                    var rate = surface.ProjectedMarketSwap(Currency, valuationYear, years) + Spread;
                    value += localCashflow * ProjectionScenarioEngine.DiscountFactor(rate, years);
                }

                return value * Fx;
            }

            /// <summary>
            /// A lazy iterator over the window from fromExclusive (excluded) to toInclusive
            /// (included). Amounts are scaled and converted to reporting currency. The curve year
            /// and floating resets are read at the start of the window, not at each payment.
            /// </summary>
            public IEnumerable<(DateTime PaymentDate, double CashflowReporting)> CashflowsBetween(
                ProjectionCurveSurface surface,
                DateTime fromExclusive,
                DateTime toInclusive)
            {
                if (!IsFixedIncome)
                {
                    yield break;
                }

                var valuationYear = ProjectionYear(surface.ValuationDate, fromExclusive);
                foreach (var cashflow in Cashflows.Where(x => x.PaymentDate > fromExclusive && x.PaymentDate <= toInclusive))
                {
                    yield return (
                        cashflow.PaymentDate,
                        Scale * cashflow.LocalCashflow(surface, Currency, valuationYear, fromExclusive)
                        * Fx);
                }
            }

            /// <summary>
            /// Enumerates the iterator once per call, so floating and inflation amounts are
            /// recomputed against the surface every time.
            /// </summary>
            public double CashflowBetween(ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
            {
                return CashflowsBetween(surface, fromExclusive, toInclusive).Sum(x => x.CashflowReporting);
            }

            /// <summary>
            /// Reductions compound: two calls with 0.5 leave Scale at 0.25. The fraction is
            /// clamped, so 1.5 acts as a full write-off and negatives do nothing. The calibration
            /// residual shrinks with Scale because it is multiplied by it.
            /// </summary>
            public void ReduceByFraction(double fraction)
            {
                fraction = Math.Clamp(fraction, 0.0, 1.0);
                if (IsFixedIncome)
                {
                    Scale *= 1.0 - fraction;
                }
                else
                {
                    CarryValueReporting *= 1.0 - fraction;
                }
            }

            /// <summary>
            /// Divides the PV-weighted mean time to payment by one plus the yield at the remaining
            /// maturity. Scale is absent and Fx appears in both the weights and ValueRaw, so
            /// neither changes the result. Example: mean time 4 years and yield 0.04 give 4 / 1.04
            /// ≈ 3.85. The tiny value floor, the 0.25 denominator floor and the 0.05 result floor
            /// keep empty or odd curves finite.
            /// </summary>
            public double ProjectedModifiedDuration(ProjectionCurveSurface surface, DateTime asOf)
            {
                if (!IsFixedIncome)
                {
                    return 0.0;
                }

                var value = Math.Max(1E-12, ValueRaw(surface, asOf));
                var valuationYear = ProjectionYear(surface.ValuationDate, asOf);
                var weighted = 0.0;
                foreach (var cashflow in Cashflows.Where(x => x.PaymentDate > asOf))
                {
                    var years = Math.Max(1.0 / 365.25, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
                    var local = cashflow.LocalCashflow(surface, Currency, valuationYear, asOf);
                    var rate = surface.ProjectedMarketSwap(Currency, valuationYear, years) + Spread;
                    weighted += years * local * ProjectionScenarioEngine.DiscountFactor(rate, years) * Fx;
                }

                return Math.Max(0.05, weighted / value
                    / Math.Max(0.25, 1.0 + surface.ProjectedMarketSwap(Currency, valuationYear, Math.Max(0.25, RemainingMaturityYears(asOf))) + Spread));
            }

            /// <summary>
            /// With no future payment, DefaultIfEmpty makes the latest date asOf itself, so the
            /// result is 0.
            /// </summary>
            public double RemainingMaturityYears(DateTime asOf)
            {
                var last = Cashflows.Where(x => x.PaymentDate > asOf).Select(x => x.PaymentDate).DefaultIfEmpty(asOf).Max();
                return Math.Max(0.0, (last - asOf).TotalDays / 365.25);
            }

            /// <summary>
            /// The adjustment applies only while asOf is before CalibrationEndDate. Amounts within
            /// 1E-12 of zero are ignored. It is scaled so that partial sales reduce it in
            /// proportion.
            /// </summary>
            private double CalibrationResidual(DateTime asOf)
            {
                if (Math.Abs(CalibrationAdjustmentReporting) <= 1E-12 || CalibrationEndDate <= asOf)
                {
                    return 0.0;
                }

                return Scale * CalibrationAdjustmentReporting;
            }
        }

        internal sealed class ProjectedAssetCashflow
        {
            public DateTime PaymentDate { get; set; }
            public double FixedLocalCashflow { get; set; }
            public bool IsFloatingCoupon { get; set; }
            public double OpeningPrincipal { get; set; }
            public double AccrualYears { get; set; }
            public double FloatingMargin { get; set; }
            public bool InflationIndexed { get; set; }

            /// <summary>
            /// Inflation indexing takes priority whenever the surface carries a non-zero inflation
            /// share. A floating coupon is recomputed only when it has principal. Every other case
            /// returns the stored fixed amount.
            /// </summary>
            public double LocalCashflow(ProjectionCurveSurface surface, string currency, double projectionYear, DateTime asOf)
            {
                if (InflationIndexed && Math.Abs(surface.InflationShare) > 1E-12)
                {
                    // The fixed amount is uplifted by the surface's inflation factor between the
                    // current projection year and the payment's projection year.
                    return FixedLocalCashflow * surface.InflationFactor(
                        currency,
                        projectionYear,
                        ProjectionScenarioEngine.ProjectionYear(surface.ValuationDate, PaymentDate));
                }

                if (!IsFloatingCoupon || Math.Abs(OpeningPrincipal) <= 1E-12)
                {
                    return FixedLocalCashflow;
                }

                // The reset date is the payment date minus the accrual period, clamped at 0.
                // Example: payment in 0.75 years with 0.5 years of accrual resets at 0.25, so the
                // forward covers 0.25 to 0.75 years.
                var paymentYears = Math.Max(1.0 / 365.25, (PaymentDate - asOf).TotalDays / 365.25);
                var resetYears = Math.Max(0.0, paymentYears - Math.Max(1.0 / 365.25, AccrualYears));
                var forward = surface.ForwardMarketSwap(currency, projectionYear, resetYears, paymentYears);
                // The fixed part is kept and the floating interest is added on the opening
                // principal: principal × accrual × (forward + margin).
                return FixedLocalCashflow + OpeningPrincipal * AccrualYears * (forward + FloatingMargin);
            }
        }

        /// <summary>
        /// A liability payment in local currency with its own FX rate and reinsured share, keyed by
        /// liability and projection pool.
        /// </summary>
        internal sealed class ProjectedLiabilityCashflow
        {
            public string LiabilityId { get; set; } = String.Empty;
            public string ProjectionPool { get; set; } = String.Empty;
            public DateTime PaymentDate { get; set; }
            public string Currency { get; set; } = String.Empty;
            public double LocalCashflow { get; set; }
            public double Fx { get; set; } = 1.0;
            public double ReinsuranceShare { get; set; }
        }

        /// <summary>
        /// Totals for one Advance step in reporting currency: cash paid out and cash raised by
        /// refinancing.
        /// </summary>
        internal sealed class OtherLiabilityStepCashflow
        {
            public double Outgo { get; set; }
            public double RefinancingProceeds { get; set; }
        }

        /// <summary>
        /// Treatment selects the runoff rule, matched case-insensitively: "Linear runoff", "Bullet
        /// maturity", "Refinance at maturity" or "Carry". In the event loop, any other text behaves
        /// like Carry but without the closing coupon sweep.
        /// </summary>
        internal sealed class ProjectedOtherLiabilityPosition
        {
            public string Id { get; set; } = String.Empty;
            public string Name { get; set; } = String.Empty;
            public string Category { get; set; } = String.Empty;
            public string Currency { get; set; } = String.Empty;
            public double Fx { get; set; } = 1.0;
            public string Treatment { get; set; } = "Carry";
            public double CurrentPrincipalLocal { get; set; }
            public DateTime? CurrentMaturity { get; set; }
            public double AnnualRunoffRate { get; set; }
            public double RefinancePercentage { get; set; }
            public double CurrentCouponRate { get; set; }
            public double RefinanceSpread { get; set; }
            public double CurrentValueScale { get; set; } = 1.0;
            public double RefinanceTermYears { get; set; } = 5.0;
            public int CouponFrequency { get; set; } = 1;
            public DateTime? NextCouponDate { get; set; }
            /// <summary>
            /// A substring test on both Category and Name, so "Subordinated" or "subordinate" in
            /// either field counts.
            /// </summary>
            public bool IsSubordinated =>
                Category.Contains("subordinat", StringComparison.OrdinalIgnoreCase)
                || Name.Contains("subordinat", StringComparison.OrdinalIgnoreCase);
            public string Source { get; set; } = String.Empty;
            public string Note { get; set; } = String.Empty;

            /// <summary>
            /// CurrentValueScale is reset to 1.0 on refinancing, so a new issue is valued at par.
            /// </summary>
            public double ValueReporting => Math.Max(0.0, CurrentPrincipalLocal * CurrentValueScale * Fx);

            /// <summary>
            /// Changes this position's state, so each call should cover the window that follows the
            /// previous one. With no principal, or an end date not after the start date, it returns
            /// zero outgo and changes nothing.
            /// </summary>
            public OtherLiabilityStepCashflow Advance(ProjectionCurveSurface surface, DateTime fromExclusive, DateTime toInclusive)
            {
                var result = new OtherLiabilityStepCashflow();
                if (CurrentPrincipalLocal <= 1E-12 || toInclusive <= fromExclusive)
                {
                    return result;
                }

                // Coupons are paid on the opening principal before the runoff. Runoff is a
                // fraction of the current principal, proportional to the window length and capped
                // at all of it. Example: 100 at a 20% rate over 0.5 years runs off 10 and leaves
                // 90.
                if (Treatment.Equals("Linear runoff", StringComparison.OrdinalIgnoreCase))
                {
                    result.Outgo += CouponOutgoUntil(toInclusive);
                    var years = Math.Max(0.0, (toInclusive.Date - fromExclusive.Date).TotalDays / 365.25);
                    var runoff = CurrentPrincipalLocal * Math.Clamp(AnnualRunoffRate * years, 0.0, 1.0);
                    result.Outgo += runoff * Fx;
                    CurrentPrincipalLocal = Math.Max(0.0, CurrentPrincipalLocal - runoff);
                    return result;
                }

                // Walks the coupon and maturity events in date order until the next event falls
                // after the window or the principal is gone.
                while (CurrentPrincipalLocal > 1E-12)
                {
                    // DateTime.MaxValue stands for "no such event". A zero coupon rate or a
                    // missing coupon date means no coupons are paid.
                    var couponDate = CurrentCouponRate > 0.0 && NextCouponDate.HasValue
                        ? NextCouponDate.Value.Date
                        : DateTime.MaxValue.Date;
                    // Only bullet and refinance treatments ever mature here; carried liabilities
                    // keep their principal indefinitely.
                    var maturityDate = Treatment.Equals("Bullet maturity", StringComparison.OrdinalIgnoreCase)
                        || Treatment.Equals("Refinance at maturity", StringComparison.OrdinalIgnoreCase)
                        ? (CurrentMaturity.HasValue ? CurrentMaturity.Value.Date : DateTime.MaxValue.Date)
                        : DateTime.MaxValue.Date;
                    var nextDate = couponDate <= maturityDate ? couponDate : maturityDate;
                    // Stopping here leaves NextCouponDate and CurrentMaturity pointing at events
                    // the next window will process.
                    if (nextDate == DateTime.MaxValue.Date || nextDate > toInclusive.Date)
                    {
                        break;
                    }
                    // A coupon on the maturity date is paid first, and control then falls through
                    // so the principal is repaid in the same pass.
                    if (couponDate <= maturityDate)
                    {
                        result.Outgo += CurrentPrincipalLocal * CurrentCouponRate / Math.Max(1, CouponFrequency) * Fx;
                        NextCouponDate = AddCouponPeriod(couponDate);
                        if (couponDate < maturityDate)
                        {
                            continue;
                        }
                    }

                    // The whole principal is paid out at maturity, even when part of it is
                    // refinanced straight away.
                    if (maturityDate <= toInclusive.Date && maturityDate <= couponDate)
                    {
                        var maturityPrincipal = CurrentPrincipalLocal;
                        result.Outgo += maturityPrincipal * Fx;
                        // Refinancing books the kept share as proceeds and restarts the loop on
                        // the new issue. Example: 100 maturing at 80% gives outgo 100, proceeds 80
                        // and a new principal of 80.
                        if (Treatment.Equals("Refinance at maturity", StringComparison.OrdinalIgnoreCase)
                            && RefinancePercentage > 1E-12)
                        {
                            var principal = maturityPrincipal * Math.Clamp(RefinancePercentage, 0.0, 1.0);
                            result.RefinancingProceeds += principal * Fx;
                            CurrentPrincipalLocal = principal;
                            CurrentValueScale = 1.0;
                            // The term is floored at a quarter year so the new maturity always
                            // lies after the old one and the loop moves forward.
                            var term = Math.Max(0.25, RefinanceTermYears);
                            CurrentMaturity = maturityDate.AddDays(Math.Round(term * 365.25));
                            var year = ProjectionScenarioEngine.ProjectionYear(surface.ValuationDate, maturityDate);
                            // The new coupon rate is the projected swap rate for the term in the
                            // maturity year plus the spread, floored at zero. A zero rate leaves
                            // no coupon date.
                            CurrentCouponRate = Math.Max(0.0, surface.ProjectedMarketSwap(Currency, year, term) + RefinanceSpread);
                            NextCouponDate = CurrentCouponRate > 0.0 ? AddCouponPeriod(maturityDate) : null;
                        }
                        else
                        {
                            // Clearing the principal ends the loop and makes later calls return at
                            // once.
                            CurrentPrincipalLocal = 0.0;
                            CurrentMaturity = null;
                            NextCouponDate = null;
                        }
                    }
                }

                // For carried liabilities this sweeps up any coupon dated on or before the end of
                // the window.
                if (Treatment.Equals("Carry", StringComparison.OrdinalIgnoreCase))
                {
                    result.Outgo += CouponOutgoUntil(toInclusive);
                }
                return result;
            }

            /// <summary>
            /// Pays each coupon dated on or before the end and rolls the date forward, so a date is
            /// never paid twice. Example: 100 at 4% paid twice a year gives 2 per coupon, times Fx.
            /// </summary>
            private double CouponOutgoUntil(DateTime toInclusive)
            {
                var outgo = 0.0;
                while (CurrentPrincipalLocal > 1E-12
                    && CurrentCouponRate > 0.0
                    && NextCouponDate.HasValue
                    && NextCouponDate.Value.Date <= toInclusive.Date)
                {
                    outgo += CurrentPrincipalLocal * CurrentCouponRate / Math.Max(1, CouponFrequency) * Fx;
                    NextCouponDate = AddCouponPeriod(NextCouponDate.Value.Date);
                }
                return outgo;
            }

            /// <summary>
            /// Uses integer months: a frequency of 4 gives 3 months, 5 gives 2 months, and 24 would
            /// give 0 but is floored to 1 month.
            /// </summary>
            private DateTime AddCouponPeriod(DateTime date)
            {
                return date.AddMonths(Math.Max(1, 12 / Math.Max(1, CouponFrequency)));
            }

            /// <summary>
            /// Converts the current state back to an input record. Amount is the local value
            /// including the value scale, or 0 when Fx is effectively zero. The spread is turned
            /// from a decimal rate into basis points, so 0.015 becomes 150.
            /// </summary>
            public OtherLiabilityInput ToInput()
            {
                return new OtherLiabilityInput
                {
                    Id = Id,
                    Name = Name,
                    Category = Category,
                    Currency = Currency,
                    Amount = Fx <= 1E-12 ? 0.0 : ValueReporting / Fx,
                    ProjectionTreatment = Treatment,
                    ProjectionPrincipal = CurrentPrincipalLocal,
                    MaturityDate = CurrentMaturity,
                    AnnualRunoffRate = AnnualRunoffRate,
                    RefinancePercentage = RefinancePercentage,
                    RefinanceTermYears = RefinanceTermYears,
                    CouponRate = CurrentCouponRate,
                    CouponFrequency = CouponFrequency,
                    RefinanceSpreadBp = RefinanceSpread * 10000.0,
                    Source = Source,
                    Note = Note
                };
            }
        }

        internal sealed partial class ProjectedDerivativePosition
        {
            public double CalibrationAdjustmentReporting { get; set; }
            public DateTime CalibrationEndDate { get; set; }
            public double FallbackCurrentValue { get; set; }
            public double DiscountSpread { get; set; }
            public ProjectedSwaption? Swaption { get; set; }

            /// <summary>
            /// A swaption is valued by its own model. Without a swaption or cashflows, the fallback
            /// value holds until CalibrationEndDate and is 0 from then on. Otherwise the cashflows
            /// are present-valued with DiscountSpread. In every case the calibration adjustment
            /// applies only before the end date.
            /// </summary>
            public double Value(ProjectionCurveSurface surface, DateTime asOf)
            {
                if (Swaption is not null)
                {
                    return Swaption.Value(surface, asOf) + (asOf < CalibrationEndDate ? CalibrationAdjustmentReporting : 0.0);
                }

                if (Cashflows.Count == 0)
                {
                    return asOf >= CalibrationEndDate ? 0.0 : FallbackCurrentValue;
                }

                var value = PresentValue(Cashflows, surface, asOf, DiscountSpread);
                if (asOf < CalibrationEndDate)
                {
                    value += CalibrationAdjustmentReporting;
                }
                return value;
            }
        }
    }
}
