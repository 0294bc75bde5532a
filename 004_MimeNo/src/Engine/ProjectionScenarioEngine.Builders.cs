/*
 * Builds the starting positions for a projection scenario from a base run: liability cashflows,
 * other-liability positions, derivative cashflows and SFT positions. It also rescales operating
 * assets in line with liability present values, prunes exhausted fixed-income positions and
 * averages pool attributes weighted by opening values. The liability, derivative and SFT builders
 * share one loop shape: check for cancellation, report progress when ShouldReportWorkProgress
 * allows it, ask _valuationEngine for the item's projection investigation, convert its rows, and
 * finally post a completion report. Those three builders are instance methods because they need
 * _valuationEngine; the others are static helpers.
 */
using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    #region Solvency II balance-sheet scaling
    /// <summary>
    /// Scales the carry value of every non-fixed-income operating asset by the ratio of the
    /// non-unit-linked liability PV at <paramref name="toDate"/> to that at <paramref name="fromDate"/>,
    /// capped to the range 0 to 2. Returns the total change in carry value.
    /// </summary>
    private static double ScaleOperatingAssetPool(List<ProjectedAssetPosition> positions, ProjectionScenarioInput scenario, ProjectionCurveSurface surface, List<ProjectedLiabilityCashflow> liabilityCashflows, DateTime fromDate, DateTime toDate)
    {
        // When scaling is switched off, positions are left untouched and the reported change is
        // zero.
        if (!scenario.ScaleOperatingAssetsWithBel) return 0.0;
        // This year offset from the valuation date to fromDate is passed only to the toDate
        // present value.
        var tYears = ProjectionYear(surface.ValuationDate, fromDate);
        var pvFrom = LiabilityPv(surface, liabilityCashflows, fromDate, null, "Unit-linked / separate account");
        var pvTo = LiabilityPv(surface, liabilityCashflows, toDate, null, "Unit-linked / separate account", tYears);
        // A zero or negative starting PV would give an undefined or sign-flipped ratio, so the
        // assets are left unscaled instead.
        if (pvFrom <= 1e-12) return 0.0;
        // Example: pvFrom 100 and pvTo 90 give a factor of 0.9; pvTo 250 gives 2.5, clamped to 2;
        // a negative pvTo is clamped to 0.
        var factor = Math.Clamp(pvTo / pvFrom, 0.0, 2.0);
        var scaled = 0.0;
        // Fixed-income positions and positions outside operating pools keep their carry value.
        foreach (var position in positions.Where(x => !x.IsFixedIncome && ProjectionAssetPools.IsOperating(x.ProjectionPool)))
        {
            var before = position.CarryValueReporting;
            // Example: a carry value of 50 with factor 0.9 becomes 45 and adds -5 to the total. A
            // negative carry value is floored to 0.
            position.CarryValueReporting = Math.Max(0.0, before * factor);
            scaled += position.CarryValueReporting - before;
        }
        return scaled;
    }
    #endregion

    #region Projection builders
    /// <summary>
    /// Builds liability projection cashflows. Liabilities valued on component terms use the
    /// product's nominal payments; the others use the investigation rows. The reinsurance
    /// share travels with each payment.
    /// </summary>
    private List<ProjectedLiabilityCashflow> BuildLiabilityCashflows(RunModel baseRun, ProjectionScenarioInput scenario, int totalSteps, Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken = default)
    {
        var result = new List<ProjectedLiabilityCashflow>();
        var liabilityCount = baseRun.Liabilities.Count;
        var completedLiabilities = 0;
        foreach (var liability in baseRun.Liabilities)
        {
            // Cancellation is checked before each liability's investigation, so a cancel takes
            // effect at the next liability boundary.
            cancellationToken.ThrowIfCancellationRequested();
            // This is the 1-based index shown in progress messages; the counter itself advances
            // only after the liability's rows are added.
            var completed = completedLiabilities + 1;
            if (ShouldReportWorkProgress(completed, liabilityCount))
            {
                ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building liability cashflows — liability {completed:N0} / {liabilityCount:N0} — {liability.Id} ({liability.Name})", completed, liabilityCount, "liabilities");
            }
            var inv = _valuationEngine.InvestigateLiabilityForProjection(baseRun, liability, null);
            // The rate converts the liability currency to the reporting currency. It is stored on
            // each cashflow while LocalCashflow stays in local currency.
            var fx = FxConverter.Rate(baseRun, liability.Currency, baseRun.ReportingCurrency);
            var reinsuranceShare = ReinsuranceAsset.Share(liability.InsuranceTerms);
            // For component-term liabilities, the nominal payments replace the investigation's
            // payment rows, and PaymentRows keeps only the calibration rows.
            var productPayments = LiabilityCashflowBasis.ValuedOnComponentTerms(baseRun, liability)
                ? LiabilityProductModel.NominalCashflows(baseRun, liability)
                : null;
            var rows = productPayments is null ? inv.Rows : PaymentRows(inv.Rows, productPayments);
            foreach (var row in rows)
            {
                // Cashflows within 1e-12 of zero are skipped, so they create no entries.
                if (Math.Abs(row.CalibratedCashflow) <= 1e-12) continue;
                // Payment dates are set relative to the base run's valuation date, not the
                // scenario's.
                var cashDate = DateFromYearFraction(baseRun.ValuationDate.Date, row.TimeYears);
                result.Add(new ProjectedLiabilityCashflow
                {
                    LiabilityId = liability.Id,
                    // Policyholder-linked liabilities are matched against the unit-linked pool.
                    ProjectionPool = IsPolicyholderLinkedLiability(liability) ? "Unit-linked / separate account" : string.Empty,
                    Currency = liability.Currency, Fx = fx,
                    PaymentDate = cashDate, LocalCashflow = row.CalibratedCashflow,
                    ReinsuranceShare = reinsuranceShare
                });
            }
            completedLiabilities++;
        }
        // The completion report passes zero counts and an empty unit label.
        ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building liability cashflows — completed {completedLiabilities:N0} / {liabilityCount:N0} liabilities", 0, 0, string.Empty);
        return result;
    }

    /// <summary>
    /// Keeps the time-value and unit-linked rows and adds the component nominal payments
    /// with a calibration factor of one, ordered by time.
    /// </summary>
    private static List<LiabilityValuationRow> PaymentRows(IReadOnlyList<LiabilityValuationRow> rows, IReadOnlyList<(double TimeYears, double Cashflow)> payments)
    {
        // Only rows with these two event types survive; every other investigation row is replaced
        // by the nominal payments.
        var calibration = rows.Where(r => r.EventType is "Time value of options and guarantees" or "Change with the backing units").ToList();
        // Each nominal payment becomes a row whose unscaled, calibrated, up and down values all
        // equal the payment, with EventType left unset.
        calibration.AddRange(payments.Select(p => new LiabilityValuationRow
        {
            TimeYears = p.TimeYears,
            UnscaledCashflow = p.Cashflow,
            CalibrationFactor = 1.0,
            CalibratedCashflow = p.Cashflow,
            UpCashflow = p.Cashflow,
            DownCashflow = p.Cashflow
        }));
        // OrderBy is stable, so at equal times the retained calibration rows stay ahead of the
        // payment rows.
        return calibration.OrderBy(r => r.TimeYears).ToList();
    }

    /// <summary>
    /// Converts each other liability into a projected position. The schedule fields (maturity,
    /// runoff, refinance share, coupon and coupon anchor) are filled only when
    /// UseOtherLiabilitySchedules is on and are otherwise zero or null.
    /// </summary>
    private static List<ProjectedOtherLiabilityPosition> BuildOtherLiabilityPositions(RunModel baseRun, ProjectionScenarioInput scenario)
    {
        var result = new List<ProjectedOtherLiabilityPosition>();
        foreach (var item in baseRun.OtherLiabilities)
        {
            var fx = FxConverter.Rate(baseRun, item.Currency, baseRun.ReportingCurrency);
            // Without schedules every other liability is simply carried.
            var scheduleActive = scenario.UseOtherLiabilitySchedules;
            // Even with schedules active, an unsupported treatment falls back to Carry.
            var treatment = scheduleActive && OtherLiabilityProjectionTreatments.IsSupported(item.ProjectionTreatment)
                ? item.ProjectionTreatment
                : "Carry";
            // The projection principal defaults to the carried amount; the value scale
            // relates the carried amount to that principal.
            var localPrincipal = Math.Max(0.0, item.ProjectionPrincipal ?? item.Amount);
            // Example: a principal of 0 with an amount of 100 becomes 100. A null principal also
            // takes the amount. A negative principal is floored to 0 and then replaced by a
            // positive amount.
            if (localPrincipal <= 1e-12 && item.Amount > 0.0) localPrincipal = item.Amount;
            // Example: a principal of 200 with an amount of 100 gives a scale of 0.5. With no
            // usable principal, the scale is 1.
            var currentValueScale = localPrincipal > 1e-12
                ? item.Amount / localPrincipal
                : 1.0;
            // The refinance term has a floor of 0.25 years and the frequency is clamped to 1–12,
            // both regardless of the schedule flag. The spread converts basis points to a decimal:
            // 25 bp becomes 0.0025. Integer division sets the anchor offset: frequency 4 gives 3
            // months, 5 gives 2, 12 gives 1.
            result.Add(new ProjectedOtherLiabilityPosition
            {
                Id = item.Id,
                Name = item.Name,
                Category = item.Category,
                Currency = item.Currency,
                Fx = fx,
                Treatment = treatment,
                CurrentPrincipalLocal = localPrincipal,
                CurrentValueScale = currentValueScale,
                CurrentMaturity = scheduleActive ? item.MaturityDate?.Date : null,
                AnnualRunoffRate = scheduleActive ? item.AnnualRunoffRate : 0.0,
                RefinancePercentage = scheduleActive ? item.RefinancePercentage : 0.0,
                RefinanceTermYears = Math.Max(0.25, item.RefinanceTermYears),
                CurrentCouponRate = scheduleActive ? item.CouponRate : 0.0,
                CouponFrequency = Math.Clamp(item.CouponFrequency, 1, 12),
                RefinanceSpread = item.RefinanceSpreadBp / 10000.0,
                // A positive coupon rate seeds the first coupon anchor at
                // ValuationDate + 12/frequency months, a calendar approximation.
                // Without a coupon rate there is no coupon anchor.
                NextCouponDate = scheduleActive && item.CouponRate > 0.0
                    ? baseRun.ValuationDate.Date.AddMonths(Math.Max(1, 12 / Math.Clamp(item.CouponFrequency, 1, 12)))
                    : null,
                Source = item.Source,
                Note = item.Note
            });
        }
        return result;
    }

    /// <summary>
    /// Converts the investigated derivative payment rows into projectable cashflows, keeping the
    /// investigation's calibration adjustment. Swaptions are carried as a single option position.
    /// Legacy two-leg derivatives carry their CSA discount spread; others carry none.
    /// </summary>
    private List<ProjectedDerivativePosition> BuildDerivativePositions(RunModel baseRun, ProjectionScenarioInput scenario, int totalSteps, Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Derivatives become one position each. Swaptions keep only an option object; all other
        // derivatives get one cashflow per investigation row.
        var result = new List<ProjectedDerivativePosition>();
        var derivativeCount = baseRun.Derivatives.Count;
        var completedDerivatives = 0;
        foreach (var derivative in baseRun.Derivatives)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var completed = completedDerivatives + 1;
            if (ShouldReportWorkProgress(completed, derivativeCount))
            {
                ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building derivative positions — derivative {completed:N0} / {derivativeCount:N0} — {derivative.Id} ({derivative.Name})", completed, derivativeCount, "derivatives");
            }
            var inv = _valuationEngine.InvestigateDerivativeForProjection(baseRun, derivative);
            // The calibration adjustment and base value come from the investigation and are kept
            // on the position alongside its cashflows.
            var position = new ProjectedDerivativePosition
            {
                Id = derivative.Id,
                Name = derivative.Name,
                FxOverlayId = derivative.FxOverlayId ?? string.Empty,
                CalibrationAdjustmentReporting = inv.Result.CalibrationAdjustmentBase,
                DiscountSpread = DerivativeCatalog.UsesLegacyTwoLegModel(derivative.DerivativeType)
                    ? DerivativeValuation.CsaDiscountSpread(derivative)
                    : 0.0
            };
            // A swaption gets no cashflows; its calibration window ends at expiry, and the counter
            // is advanced here because continue skips the shared tail.
            if (DerivativeCatalog.IsSwaption(derivative.DerivativeType))
            {
                position.Swaption = ProjectedSwaption.Create(baseRun, derivative);
                position.CalibrationEndDate = position.Swaption.ExpiryDate;
                position.FallbackCurrentValue = inv.Result.BaseValue;
                result.Add(position);
                completedDerivatives++;
                continue;
            }
            foreach (var row in inv.Rows)
            {
                // Use the row's payment date where given; otherwise derive it
                // from the year fraction.
                var paymentDate = row.PaymentDate?.Date ?? baseRun.ValuationDate.Date.AddDays(Math.Round(row.TimeYears * 365.25));
                // Any leg number other than 1 is taken from Leg2.
                var leg = row.LegNumber == 1 ? derivative.Leg1 : derivative.Leg2;
                // Pay rows get sign -1 and all others +1. BaseInflationRatio is set only for
                // inflation rows with positive accrual, no cap or floor and nonzero notional: a
                // base coupon of 30 on notional 1000 with leg sign 1 gives 1.03. Each cashflow's
                // discount spread comes from its leg's basis, separate from the position-level CSA
                // spread.
                position.Cashflows.Add(new ProjectedDerivativeCashflow
                {
                    PaymentDate = paymentDate,
                    Currency = row.Currency,
                    Fx = row.FxRateToBase,
                    RateType = row.RateType,
                    DirectionSign = row.Direction.Equals("Pay", StringComparison.OrdinalIgnoreCase) ? -1.0 : 1.0,
                    Notional = row.Notional,
                    AccrualYears = row.AccrualYears,
                    FloatingMargin = leg.FloatingMargin,
                    PrincipalLocalCashflow = row.PrincipalCashflow,
                    BaseLocalCashflow = row.BaseLocalCashflow,
                    AccrualStartDate = row.AccrualStartDate,
                    IndexFixed = row.IndexFixed,
                    DiscountSpread = DerivativeValuation.LegBasis(derivative, leg),
                    ExposureCurrency = row.ExposureCurrency,
                    BaseInflationRatio = row.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase) && row.AccrualYears > 0.0 && !leg.InflationCap.HasValue && !leg.InflationFloor.HasValue && Math.Abs(row.Notional) > 1e-12
                        ? 1.0 + row.BaseCouponCashflow / (leg.Sign * row.Notional)
                        : null,
                    InflationStartYears = row.AccrualStartYears
                });
            }
            // Without rows, the calibration window ends at the derivative's maturity date;
            // otherwise it ends at the latest payment date.
            position.CalibrationEndDate = position.Cashflows.Count == 0 ? EffectiveDerivativeMaturity(baseRun, derivative) : position.Cashflows.Max(x => x.PaymentDate);
            position.FallbackCurrentValue = inv.Result.BaseValue;
            result.Add(position);
            completedDerivatives++;
        }
        ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building derivative positions — completed {completedDerivatives:N0} / {derivativeCount:N0} derivatives", 0, 0, string.Empty);
        return result;
    }

    /// <summary>
    /// Converts the maturity in years into a date from the valuation date.
    /// </summary>
    private static DateTime EffectiveDerivativeMaturity(RunModel run, DerivativeInput derivative)
        => DateFromYearFraction(run.ValuationDate.Date, DerivativeValuation.MaturityYears(run, derivative));

    /// <summary>
    /// Only fixed-income positions are removed. A position goes when its scale is effectively zero
    /// or when no payment falls strictly after asOf, so a last payment on asOf counts as exhausted.
    /// </summary>
    private static void RemoveExhaustedPositions(List<ProjectedAssetPosition> positions, DateTime asOf)
        => positions.RemoveAll(position => position.IsFixedIncome && (position.Scale <= 1e-12 || !position.Cashflows.Any(x => x.PaymentDate > asOf)));
    #endregion

    #region Scenario position aggregation
    /// <summary>
    /// Negative opening values count as zero weight. Example: hints 100 and 300 with values 2 and 4
    /// give (200 + 1200) / 400 = 3.5. With no positive weight, the fallback is returned.
    /// </summary>
    private static double Weighted(IReadOnlyCollection<ProjectedAssetPosition> positions, Func<ProjectedAssetPosition, double> selector, double fallback)
    {
        var weight = positions.Sum(x => Math.Max(0.0, x.InitialValueHint));
        if (weight <= 1e-12) return fallback;
        return positions.Sum(x => Math.Max(0.0, x.InitialValueHint) * selector(x)) / weight;
    }

    private static int RepresentativeCqs(List<ProjectedAssetPosition> positions)
    {
        // The total uses absolute values, so negative positions dilute the classified share, while
        // only positive positions with steps 0–6 count as classified.
        var totalAbsAmount = positions.Sum(x => Math.Abs(x.InitialValueHint));
        var classified = positions.Where(x => x.InitialValueHint > 0.0 && x.Cqs is >= 0 and <= 6).ToList();
        var classifiedAmount = classified.Sum(x => x.InitialValueHint);
        // Example: 30 classified out of 100 in total is under half, so the result is 9.
        if (totalAbsAmount > 1e-12)
        {
            // Fall back to step 9 when less than half of the pool is classified.
            if (classifiedAmount < 0.5 * totalAbsAmount || classifiedAmount <= 1e-12) return 9;
            // Average credit quality step weighted by positive opening values, rounded half away
            // from zero. Example: 60 at step 2 and 40 at step 3 gives 2.4, reported as 2.
            return (int)Math.Round(classified.Sum(x => x.InitialValueHint * x.Cqs) / classifiedAmount, MidpointRounding.AwayFromZero);
        }
        // With no opening values at all, the rule falls back to counting positions: at least half
        // must have a positive amount, otherwise step 9.
        if (positions.Count == 0) return 9;
        if (classified.Count * 2 < positions.Count || classified.Count == 0) return 9;
        // This fallback averages credit quality steps unweighted across the classified positions.
        return (int)Math.Round(classified.Average(x => x.Cqs), MidpointRounding.AwayFromZero);
    }

    private static int WeightedInt(List<ProjectedAssetPosition> positions, Func<ProjectedAssetPosition, int> selector)
    {
        // An empty list yields 0.
        if (positions.Count == 0) return 0;
        var weight = positions.Sum(x => Math.Max(0.0, x.InitialValueHint));
        // With no positive weight, a plain average is used. Midpoints round away from zero: 2.5
        // becomes 3.
        return (int)Math.Round(weight > 1e-12
            ? positions.Sum(x => Math.Max(0.0, x.InitialValueHint) * selector(x)) / weight
            : positions.Average(selector), MidpointRounding.AwayFromZero);
    }
    #endregion

    #region SFT builder
    /// <summary>
    /// Each SFT keeps its input and investigation rows unchanged. Its calibration window ends at
    /// the latest row payment date, or at the valuation date when it has no rows.
    /// </summary>
    private List<ProjectedSftPosition> BuildSftPositions(RunModel baseRun, ProjectionScenarioInput scenario, int totalSteps, Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken = default)
    {
        var result = new List<ProjectedSftPosition>();
        var sftCount = baseRun.SecuritiesFinancingTransactions.Count;
        var completedSft = 0;
        foreach (var item in baseRun.SecuritiesFinancingTransactions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var completed = completedSft + 1;
            if (ShouldReportWorkProgress(completed, sftCount))
            {
                ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building SFT positions — transaction {completed:N0} / {sftCount:N0} — {item.Id} ({item.Name})", completed, sftCount, "transactions");
            }
            var inv = _valuationEngine.InvestigateSecuritiesFinancingTransactionForProjection(baseRun, item);
            result.Add(new ProjectedSftPosition
            {
                Input = item,
                Fx = inv.Result.FxRateToBase,
                Rows = inv.Rows,
                CalibrationAdjustmentReporting = inv.Result.CalibrationAdjustmentBase,
                CalibrationEndDate = inv.Rows.Count > 0 ? inv.Rows.Max(x => x.PaymentDate) : baseRun.ValuationDate.Date,
                FallbackCurrentValue = inv.Result.BaseValue
            });
            // The counter advances only after the position is added, so the completion report
            // counts finished transactions.
            completedSft++;
        }
        ReportProgress(progress, scenario, 0.0, 0, totalSteps, $"Building SFT positions — completed {completedSft:N0} / {sftCount:N0} transactions", 0, 0, string.Empty);
        return result;
    }
    #endregion
}
