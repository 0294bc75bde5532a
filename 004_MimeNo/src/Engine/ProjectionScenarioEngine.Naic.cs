/*
 * Advances asset positions through one projection step and builds the inputs for the US NAIC
 * line-item recalculation. Non-fixed-income holdings are grown at a rate chosen by their bucket's
 * return mode. Purchases either top up existing equity-like holdings pro rata or create a
 * synthetic bullet bond, whose maturity is bisected to hit a target duration and whose coupon is
 * set at par. Sales scale every holding in a bucket by one common fraction.
 * PopulateNaicLineItemProjection clears the row's reserve roll-forward first, then fills a
 * projected state from positions, balances, statutory ledger movements and liability scale
 * factors, and hands the result or a failure message to the derived-results engine.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
        /// <summary>
        /// Sums the market value of positions whose bucket is flagged ParticipatesInBratedor, with
        /// each value floored at zero so short or negative positions add nothing. Positions whose
        /// bucket name matches no flagged bucket are left out.
        /// </summary>
        private static double ShareholderBratedorMarketValue(List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, ProjectionCurveSurface surface, DateTime asOf)
    {
        // Bucket names are matched case-insensitively, and duplicate flagged names collapse into
        // one entry.
        var shareholderBuckets = buckets.Where(x => x.ParticipatesInBratedor).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return positions.Where(x => shareholderBuckets.Contains(x.Bucket)).Sum(x => Math.Max(0d, x.Value(surface, asOf)));
    }

    /// <summary>
    /// Grows each non-fixed-income position's carry value over the interval from fromDate to toDate
    /// and returns the change. The change is split into shareholder and policyholder-linked totals,
    /// and it is also added to the matching asset line when a lookup by Id is supplied.
    /// </summary>
    private static NonFixedIncomeReturnStep AccrueNonFixedIncomeReturns(List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, ProjectionCurveSurface surface, DateTime fromDate, DateTime toDate, Dictionary<string, ProjectionAssetLineResult> assetLineById = null)
    {
        var result = new NonFixedIncomeReturnStep();
        // A zero or reversed interval returns an empty result and leaves every position unchanged.
        double step = Math.Max(0d, ProjectionYear(fromDate, toDate));
        if (step <= 1e-12) return result;
        double t0 = ProjectionYear(surface.ValuationDate, fromDate);
        double t1 = ProjectionYear(surface.ValuationDate, toDate);
        // ToDictionary throws if two buckets share a name, case-insensitively.
        var bucketByName = buckets.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        // Positions with zero carry are skipped, so they can never grow back from zero here.
        foreach (var position in positions.Where(x => !x.IsFixedIncome && x.CarryValueReporting > 1e-12))
        {
            bucketByName.TryGetValue(position.Bucket, out var bucket);
            // A position whose bucket is unknown is treated as "Projected RFR" with no premium and
            // no fixed return.
            string mode = bucket?.NonFixedIncomeReturnMode ?? "Projected RFR";
            double premium = bucket?.ReturnPremium ?? 0d;
            double fixedAnnual = bucket?.FixedAnnualReturn ?? 0d;
            double annualReturn;
            // Any mode other than the two named here falls through to a risk-free rate, and the
            // premium is added only for "Projected RFR + premium". Cash and operating pools take
            // the rate starting at t0 with a tenor equal to the step, floored at one day.
            if (mode.Equals("Flat carry", StringComparison.OrdinalIgnoreCase))
                annualReturn = 0d;
            else if (mode.Equals("Fixed annual return", StringComparison.OrdinalIgnoreCase))
                annualReturn = fixedAnnual;
            else if (string.Equals(position.ProjectionPool, "Cash / deposits", StringComparison.OrdinalIgnoreCase) || ProjectionAssetPools.IsOperating(position.ProjectionPool))
                annualReturn = surface.ProjectedRfr(position.Currency, t0, Math.Max(1d / 365.25d, step), out _) + (mode.Equals("Projected RFR + premium", StringComparison.OrdinalIgnoreCase) ? premium : 0d);
            else
            {
                // Other pools use a one-year rate read at the midpoint of the interval. For
                // example, t0 = 2 and t1 = 3 read the curve at year 2.5.
                double y = 0.5d * (t0 + t1);
                annualReturn = surface.ProjectedRfr(position.Currency, y, 1, out _) + (mode.Equals("Projected RFR + premium", StringComparison.OrdinalIgnoreCase) ? premium : 0d);
            }
            // Limits the annual return to the range −95% to +500%, so the growth factor used below
            // stays at 0.05 or more.
            annualReturn = Math.Clamp(annualReturn, -0.95, 5d);
            double before = position.CarryValueReporting;
            // Compounds over a fractional year. For example, 4% over half a year gives 1.04^0.5 ≈
            // 1.0198, so a carry of 100 becomes 101.98 and the delta is 1.98.
            double compounded = Math.Pow(Math.Max(0.05, 1d + annualReturn), step);
            position.CarryValueReporting = Math.Max(0d, before * compounded);
            double delta = position.CarryValueReporting - before;
            if (assetLineById != null && assetLineById.TryGetValue(position.Id, out var line)) line.NextNonFixedIncomeReturn += delta;
            result.Total += delta;
            // Operating-pool deltas count only toward Total. Policyholder-linked deltas go to
            // PolicyholderLinked, and every other delta goes to Shareholder.
            if (ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool)) result.PolicyholderLinked += delta;
            else if (!ProjectionAssetPools.IsOperating(position.ProjectionPool)) result.Shareholder += delta;
        }
        return result;
    }

    /// <summary>
    /// Invests amountReporting into a bucket by mutating the positions list in place.
    /// Non-fixed-income buckets top up existing holdings or add one new holding. Fixed-income
    /// buckets always add a new bullet bond priced at the entry spread.
    /// </summary>
    private static void Purchase(List<ProjectedAssetPosition> positions, BratedorBucket bucket, ProjectionCurveSurface surface, DateTime purchaseDate, double amountReporting, MarketEntryContext marketEntry = null)
    {
        // Amounts at or below 1e-10, including negative ones, are ignored.
        if (amountReporting <= 1e-10) return;
        if (!bucket.IsFixedIncome)
        {
            var matching = positions.Where(x => !x.IsFixedIncome && x.Bucket.Equals(bucket.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matching.Count == 0)
            {
                // The optional template asset only supplies the fund profile fields. If the
                // template id is not found among the positions, those fields stay null.
                var template = string.IsNullOrWhiteSpace(bucket.ReinvestmentTemplateAssetId) ? null : positions.FirstOrDefault(x => x.Id.Equals(bucket.ReinvestmentTemplateAssetId, StringComparison.OrdinalIgnoreCase));
                // The Id is "PROJ-" followed by the first 13 hex characters of a new GUID, 18
                // characters in total.
                var pos = new ProjectedAssetPosition
                {
                    Id = ("PROJ-" + Guid.NewGuid().ToString("N"))[..18],
                    Name = "Projected " + bucket.AssetClass,
                    AssetClass = bucket.AssetClass,
                    ValuationAssetClass = bucket.AssetClass,
                    TemplateAssetId = bucket.ReinvestmentTemplateAssetId,
                    Cqs = bucket.TargetCqs,
                    FundProfile = template?.FundProfile,
                    FundProfilePools = template?.FundProfilePools,
                    FundRateYear = ProjectionYear(surface.ValuationDate, purchaseDate),
                    ProjectionPool = bucket.ProjectionPool,
                    Currency = bucket.Currency,
                    Fx = bucket.Fx > 0 ? bucket.Fx : 1,
                    Bucket = bucket.Name,
                    CarryValueReporting = amountReporting,
                    InitialValueHint = amountReporting,
                    EntryDate = purchaseDate.Date
                };
                // Registered with the market-entry context without a shock, unlike the bond path.
                positions.Add(pos); marketEntry?.Register(pos, purchaseDate, null);
            }
            else
            {
                // Splits the purchase in proportion to current carry. For example, holdings of 60
                // and 40 receiving 10 become 66 and 44.
                double total = matching.Sum(x => Math.Max(0d, x.CarryValueReporting));
                // When every matching holding is zero or negative, the whole amount goes to the
                // first one.
                if (total <= 1e-12) matching[0].CarryValueReporting += amountReporting;
                else foreach (var p in matching) p.CarryValueReporting += amountReporting * Math.Max(0d, p.CarryValueReporting) / total;
            }
            return;
        }
        // Uses the FX of the first existing position in the bucket of any type, falling back to
        // the bucket's rate; a non-positive rate becomes 1.
        double fx = positions.FirstOrDefault(x => x.Bucket.Equals(bucket.Name, StringComparison.OrdinalIgnoreCase))?.Fx ?? bucket.Fx;
        if (fx <= 0) fx = 1;
        double nominalLocal = amountReporting / fx;
        // Frequencies outside 1 to 12 are clamped into that range.
        int frequency = Math.Clamp(bucket.CouponFrequency, 1, 12);
        double y = ProjectionYear(surface.ValuationDate, purchaseDate);
        // Without a template asset, securitisation, structured and loan classes are valued as
        // corporate bonds.
        var created = new ProjectedAssetPosition
        {
            Id = ("REINV-" + Guid.NewGuid().ToString("N"))[..20],
            Name = $"Reinvestment {bucket.AssetClass} {purchaseDate:yyyy}",
            AssetClass = bucket.AssetClass,
            ValuationAssetClass = string.IsNullOrWhiteSpace(bucket.ReinvestmentTemplateAssetId) ? SyntheticFixedIncomeValuationAssetClass(bucket.AssetClass) : bucket.AssetClass,
            TemplateAssetId = bucket.ReinvestmentTemplateAssetId,
            ProjectionPool = bucket.ProjectionPool,
            Currency = bucket.Currency,
            Fx = fx,
            IsFixedIncome = true,
            Spread = bucket.TargetSpread,
            Cqs = bucket.TargetCqs,
            TemplateDurationYears = bucket.TargetDurationYears,
            CouponFrequency = frequency,
            Bucket = bucket.Name,
            InitialValueHint = amountReporting,
            NominalReporting = amountReporting,
            EntryDate = purchaseDate.Date
        };
        var shock = marketEntry?.AtEntry(created, purchaseDate);
        // The spread shock is given in basis points. For example, 50bp adds 0.005 to the target
        // spread, and both the maturity solve and the par coupon use this shocked spread.
        double entrySpread = bucket.TargetSpread + (shock?.SpreadShockBp ?? 0d) / 10000d;
        created.Spread = entrySpread;
        double maturityYears = SolveMaturityForTargetDuration(surface, bucket.Currency, y, bucket.TargetDurationYears, entrySpread, frequency);
        double coupon = ParCoupon(surface, bucket.Currency, y, maturityYears, entrySpread, frequency);
        var cashflows = BuildBulletCashflows(purchaseDate, nominalLocal, maturityYears, coupon, frequency);
        // The last cashflow is the maturity payment, so CalibrationEndDate is the maturity date.
        created.Cashflows = cashflows; created.CalibrationEndDate = cashflows.Max(x => x.PaymentDate);
        // Registered with the same shock that priced the bond, so the context sees the entry
        // conditions it supplied.
        positions.Add(created); marketEntry?.Register(created, purchaseDate, shock);
    }

    private static string SyntheticFixedIncomeValuationAssetClass(string assetClass)
    {
        if (assetClass.Equals("Securitisation tranche", StringComparison.OrdinalIgnoreCase)) return "Corporate bond";
        if (assetClass.Equals("Structured / optional fixed income", StringComparison.OrdinalIgnoreCase)) return "Corporate bond";
        if (assetClass.Equals("Direct loan / mortgage", StringComparison.OrdinalIgnoreCase)) return "Corporate bond";
        return assetClass;
    }

    /// <summary>
    /// Sells up to requested from a bucket by reducing every holding in it by the same fraction of
    /// its market value, and returns the amount actually sold.
    /// </summary>
    private static double Sell(List<ProjectedAssetPosition> positions, string bucketName, ProjectionCurveSurface surface, DateTime asOf, double requested, StatutoryReserveLedger statutoryLedger = null)
    {
        if (requested <= 1e-10) return 0;
        // Values are floored at zero, and holdings worth 1e-10 or less are excluded from both the
        // pool and the sale.
        var matching = positions.Where(x => x.Bucket.Equals(bucketName, StringComparison.OrdinalIgnoreCase)).Select(x => (Position: x, Value: Math.Max(0d, x.Value(surface, asOf)))).Where(x => x.Value > 1e-10).ToList();
        double available = matching.Sum(x => x.Value); if (available <= 1e-12) return 0;
        // For example, with 200 available a request of 50 sells 50 at fraction 0.25. A request of
        // 300 sells the whole 200 at fraction 1.
        double sold = Math.Min(requested, available); double fraction = sold / available;
        foreach (var item in matching)
        {
            // The ledger records the sale before the position is reduced, so it sees the pre-sale
            // holding.
            statutoryLedger?.RecordSale(item.Position, fraction, item.Value * fraction, asOf);
            item.Position.ReduceByFraction(fraction);
        }
        return sold;
    }

    /// <summary>
    /// Builds a bullet schedule with regular coupons strictly before maturity and one final payment
    /// of notional plus the stub coupon.
    /// </summary>
    private static List<ProjectedAssetCashflow> BuildBulletCashflows(DateTime purchaseDate, double notional, double maturityYears, double couponRate, int frequency)
    {
        var list = new List<ProjectedAssetCashflow>();
        // The month step is rounded from 12 / frequency. For example, 4 gives 3 months, 12 gives
        // 1, and 5 gives round(2.4) = 2.
        int stepMonths = Math.Max(1, (int)Math.Round(12d / frequency));
        DateTime maturityDate = DateFromYearFraction(purchaseDate, maturityYears);
        DateTime next = purchaseDate.AddMonths(stepMonths).Date;
        DateTime previous = purchaseDate;
        // A coupon date landing exactly on maturity is not added here, because the final payment
        // below covers that period.
        while (next < maturityDate)
        {
            // Accrual is measured on an actual/365.25 basis and floored at one day.
            double accrual = Math.Max(1d / 365.25d, (next - previous).TotalDays / 365.25d);
            list.Add(new ProjectedAssetCashflow { PaymentDate = next, FixedLocalCashflow = notional * couponRate * accrual });
            previous = next; next = next.AddMonths(stepMonths).Date;
        }
        double finalAccrual = Math.Max(1d / 365.25d, (maturityDate - previous).TotalDays / 365.25d);
        list.Add(new ProjectedAssetCashflow { PaymentDate = maturityDate, FixedLocalCashflow = notional * (1d + couponRate * finalAccrual) });
        return list;
    }

    /// <summary>
    /// Bisects maturity until the approximate modified duration of a par bond equals the clamped
    /// target. This assumes duration rises with maturity.
    /// </summary>
    private static double SolveMaturityForTargetDuration(ProjectionCurveSurface surface, string currency, double projectionYear, double targetDurationYears, double spread, int frequency)
    {
        double target = Math.Clamp(targetDurationYears, 0.25, 75d);
        // For example, a target of 5 searches 0.25 to 15, while a target of 40 would give 120 and
        // is capped at 100.
        double low = 0.25, high = Math.Min(100.0, Math.Max(target + 2.0, target * 3.0));
        double dLow = ApproxModifiedDuration(surface, currency, projectionYear, low, spread, frequency);
        double dHigh = ApproxModifiedDuration(surface, currency, projectionYear, high, spread, frequency);
        // Targets outside the durations of the two bounds return the nearest bound without
        // iterating.
        if (target <= dLow) return low;
        if (target >= dHigh) return high;
        // Thirty-two halvings shrink the bracket by a factor of 2^32.
        for (int i = 0; i < 32; i++)
        {
            double mid = (low + high) / 2d;
            if (ApproxModifiedDuration(surface, currency, projectionYear, mid, spread, frequency) < target) low = mid; else high = mid;
        }
        return (low + high) / 2d;
    }

    /// <summary>
    /// Estimates modified duration by a central difference: the par-coupon bond is repriced with
    /// the curve shifted up and down by one basis point.
    /// </summary>
    private static double ApproxModifiedDuration(ProjectionCurveSurface surface, string currency, double projectionYear, double maturityYears, double spread, int frequency)
    {
        double coupon = ParCoupon(surface, currency, projectionYear, maturityYears, spread, frequency);
        double price = BondPriceAtParallelShift(surface, currency, projectionYear, maturityYears, spread, coupon, frequency, 0);
        double up = BondPriceAtParallelShift(surface, currency, projectionYear, maturityYears, spread, coupon, frequency, 0.0001);
        double down = BondPriceAtParallelShift(surface, currency, projectionYear, maturityYears, spread, coupon, frequency, -0.0001);
        // A near-zero price falls back to the maturity itself, and a negative estimate is clamped
        // to zero.
        return price <= 1e-12 ? maturityYears : Math.Max(0, -(up - down) / (2d * price * 0.0001d));
    }

    /// <summary>
    /// Prices one unit of notional, discounting each coupon and the final principal at the
    /// projected swap rate plus spread plus the shift.
    /// </summary>
    private static double BondPriceAtParallelShift(ProjectionCurveSurface surface, string currency, double projectionYear, double maturityYears, double spread, double couponRate, int frequency, double parallelShift)
    {
        double step = 1d / Math.Max(1, frequency);
        // For example, 2.3 years paid semiannually gives 5 periods, and the last one pays at 2.3
        // with an accrual of 0.3.
        int count = Math.Max(1, (int)Math.Ceiling(maturityYears * frequency - 1e-10));
        double pv = 0, previous = 0;
        for (int i = 1; i <= count; i++)
        {
            double t = Math.Min(maturityYears, i * step);
            double accrual = Math.Max(1d / 365.25d, t - previous);
            double annual = surface.ProjectedMarketSwap(currency, projectionYear, t) + spread + parallelShift;
            double cf = couponRate * accrual + (i == count ? 1d : 0d);
            pv += cf * DiscountFactor(annual, t); previous = t;
        }
        return pv;
    }

    /// <summary>
    /// Returns the coupon c for which c × annuity + finalDf = 1, so that a bond priced on the same
    /// curve and spread is worth par.
    /// </summary>
    private static double ParCoupon(ProjectionCurveSurface surface, string currency, double projectionYear, double maturityYears, double spread, int frequency)
    {
        double step = 1d / Math.Max(1, frequency);
        int count = Math.Max(1, (int)Math.Ceiling(maturityYears * frequency - 1e-10));
        double annuity = 0, finalDf = 1, previous = 0;
        for (int i = 1; i <= count; i++)
        {
            double t = Math.Min(maturityYears, i * step), accrual = Math.Max(1d / 365.25d, t - previous);
            double df = DiscountFactor(surface.ProjectedMarketSwap(currency, projectionYear, t) + spread, t);
            annuity += accrual * df; finalDf = df; previous = t;
        }
        // An empty or zero annuity gives a coupon of zero.
        return annuity > 1e-12 ? (1d - finalDf) / annuity : 0d;
    }

    /// <summary>
    /// Fills the NAIC results for one projection row. Step 0 reuses the opening package. Later
    /// steps recalculate from the projected state only when future-date projection is enabled;
    /// otherwise a message explains why only the opening result is reported.
    /// </summary>
    private void PopulateNaicLineItemProjection(
            Naic.NaicLineItemProjection naic,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        ProjectionScenarioPackage package,
        IReadOnlyList<ProjectedAssetPosition> positions,
        ProjectionCurveSurface surface,
        DateTime asOf,
        double cashBalance,
        double derivativeValue,
        double financingValue,
        IEnumerable<ProjectedOtherLiabilityPosition> otherLiabilityPositions,
        IReadOnlyDictionary<string, List<ProjectedLiabilityCashflow>> liabilityCashflowsById,
        Dictionary<string, double> openingLiabilityPv,
        double? linkedBelScale,
        StatutoryReserveLedger statutoryLedger,
        double? openingBondLife,
        double stepYears)
    {
        NaicRbcCalculationPackage naicResult = null;
        // Runs first, so a row that is not recalculated or that fails ends with null reserve
        // fields rather than earlier values.
        ClearNaicRollForward(row);
        string naicFailure = string.Empty;
        if (row.Step == 0)
            naicResult = naic.OpeningPackage;
        else if (!naic.ProjectFutureDates)
            naicFailure = "Future-date NAIC recalculation is switched off on the NAIC tab; only the opening result is reported.";
        else
        {
            var naicState = new Naic.NaicProjectedState
            {
                Date = asOf,
                ProjectionYear = row.ProjectionYear,
                CashBalance = cashBalance,
                DerivativeNetValue = derivativeValue,
                FinancingNetValue = financingValue,
                OtherLiabilities = otherLiabilityPositions.Sum(x => x.ValueReporting)
            };
            // Each position carries its market value, its policyholder-linked flag and its ledger
            // book value, which is null when no ledger is supplied.
            foreach (var pos in positions)
                naicState.Positions.Add(new Naic.NaicProjectedPosition(
                    pos.Id,
                    pos.TemplateAssetId,
                    pos.Name,
                    pos.Value(surface, asOf),
                    pos.IsFixedIncome,
                    pos.Cqs,
                    pos.AssetClass,
                    ProjectionAssetPools.IsPolicyholderLinked(pos.ProjectionPool),
                    statutoryLedger?.BookValue(pos, asOf)));
            if (statutoryLedger != null)
            {
                // The three tuple items are realised interest gains, realised credit losses and
                // the remaining life of sold bonds, in that order.
                var movements = statutoryLedger.TakeStep();
                naicState.RollStatutoryReserves = true;
                naicState.StepYears = stepYears;
                naicState.RealisedInterestGains = movements.Item1;
                naicState.RealisedCreditLosses = movements.Item2;
                naicState.SoldBondRemainingLifeYears = movements.Item3;
                naicState.OpeningBondRemainingLifeYears = openingBondLife;
            }
            double openingLiabilityPvGross = 0d;
            double closingLiabilityPv = 0d;
            foreach (var (templateId, liabilityFlows) in liabilityCashflowsById)
            {
                // When a finite linked scale is supplied, any template with policyholder-linked
                // flows uses that scale, floored at zero. These templates are left out of the
                // aggregate totals that feed the default scale.
                if (linkedBelScale.HasValue && double.IsFinite(linkedBelScale.Value) &&
                    liabilityFlows.Any(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool)))
                {
                    naicState.LiabilityScale[templateId] = Math.Max(0d, linkedBelScale.Value);
                    continue;
                }
                if (!openingLiabilityPv.ContainsKey(templateId))
                {
                    // Only newly issued policies are added to the direct BEL.
                    double newPv = StatutoryLiabilityPv(surface, liabilityFlows, asOf);
                    // Only a finite, positive present value is added; these templates receive no
                    // scale factor.
                    if (double.IsFinite(newPv) && newPv > 0d) naicState.NewBusinessBel += newPv;
                    continue;
                }
                double openingPv = openingLiabilityPv[templateId];
                // A template whose opening present value is effectively zero gets no scale and
                // does not affect the default scale.
                if (Math.Abs(openingPv) <= 1e-9) continue;
                double currentPv = StatutoryLiabilityPv(surface, liabilityFlows, asOf);
                // For example, an opening PV of 200 and a current PV of 180 give 0.9. A non-finite
                // or non-positive ratio is stored as 0.
                var scale = currentPv / openingPv;
                naicState.LiabilityScale[templateId] = double.IsFinite(scale) && scale > 0d ? scale : 0d;
                openingLiabilityPvGross += openingPv;
                closingLiabilityPv += currentPv;
            }
            // The aggregate ratio of closing to opening PV serves as the default scale. For
            // example, openings of 200 + 100 and closings of 180 + 110 give 290 / 300 ≈ 0.967.
            // With no opening PV the default scale is 1.
            double defaultScale = openingLiabilityPvGross > 1e-9 ? closingLiabilityPv / openingLiabilityPvGross : 1d;
            naicState.DefaultLiabilityScale = double.IsFinite(defaultScale) && defaultScale > 0d ? defaultScale : 0d;
            // Only exceptions that IsRecoverable accepts are turned into a failure message; any
            // other exception propagates. The roll-forward is copied only after a successful
            // calculation that leaves a non-null LastRollForward.
            try
            {
                naicResult = naic.Calculate(naicState);
                var roll = naic.LastRollForward;
                if (roll != null)
                    PopulateNaicRollForward(row, roll);
            }
            catch (Exception ex) when (Naic.NaicLineItemProjection.IsRecoverable(ex))
            {
                naicFailure = $"The US NAIC line-item recalculation failed at {asOf:yyyy-MM-dd}: {ex.Message}";
            }
        }
        // Always runs, even with a null result and a failure message, and passes the last year
        // already in the package, which is null when the list is empty.
        _naicProjectionEngine.PopulateDerived(
            naic.WorkingRun,
            scenario,
            row,
            naicResult,
            naicFailure,
            package.NaicProjectionComponents,
            package.NaicProjectionFormulaComponents,
            package.NaicProjectionStatutoryLines,
            package.NaicProjectionCapitalChanges,
            package.Years.LastOrDefault());
    }

    /// <summary>
    /// Resets every NAIC reserve roll-forward field on the row to null.
    /// </summary>
    private static void ClearNaicRollForward(ProjectionScenarioYearResult row)
    {
        row.NaicImrOpeningBalance = null;
        row.NaicImrDeferredGains = null;
        row.NaicImrAmortisation = null;
        row.NaicImrAmortisationYears = null;
        row.NaicAvrOpeningBalance = null;
        row.NaicAvrContribution = null;
        row.NaicAvrCreditLosses = null;
        row.NaicAvrMaximumReserve = null;
        row.NaicRealisedInterestGains = null;
        row.NaicRealisedCreditLosses = null;
        row.NaicReserveTaxRate = null;
    }

    /// <summary>
    /// Copies the reserve roll-forward onto the row. Realised gains and losses are taken from the
    /// before-tax figures.
    /// </summary>
    private static void PopulateNaicRollForward(
        ProjectionScenarioYearResult row,
        Naic.NaicReserveRollForward roll)
    {
        row.NaicImrOpeningBalance = roll.ImrOpening;
        row.NaicImrDeferredGains = roll.ImrDeferredGains;
        row.NaicImrAmortisation = roll.ImrAmortisation;
        row.NaicImrAmortisationYears = roll.ImrAmortisationYears;
        row.NaicAvrOpeningBalance = roll.AvrOpening;
        row.NaicAvrContribution = roll.AvrContribution;
        row.NaicAvrCreditLosses = roll.AvrCreditLosses;
        row.NaicAvrMaximumReserve = roll.AvrMaximumReserve;
        row.NaicRealisedInterestGains = roll.InterestGainsBeforeTax;
        row.NaicRealisedCreditLosses = roll.CreditLossesBeforeTax;
        row.NaicReserveTaxRate = roll.TaxRate;
    }

    /// <summary>
    /// Sums the present value of liability cashflows paid strictly after asOf, converted by each
    /// flow's Fx. Flows can optionally be restricted to one projection pool or exclude one pool.
    /// When reinsurersShare is set, each flow is multiplied by its ReinsuranceShare.
    /// </summary>
    private static double LiabilityPv(ProjectionCurveSurface surface, IEnumerable<ProjectedLiabilityCashflow> cashflows, DateTime asOf, string includeProjectionPool = null, string excludeProjectionPool = null, double? curveProjectionYear = null, bool reinsurersShare = false)
    {
        // The curve is read at curveProjectionYear when one is given; otherwise at the projection
        // year of asOf.
        double t0 = curveProjectionYear ?? ProjectionYear(surface.ValuationDate, asOf);
        var flows = cashflows.Where(x => x.PaymentDate > asOf);
        if (!string.IsNullOrWhiteSpace(includeProjectionPool))
            flows = flows.Where(x => x.ProjectionPool.Equals(includeProjectionPool, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(excludeProjectionPool))
            flows = flows.Where(x => !x.ProjectionPool.Equals(excludeProjectionPool, StringComparison.OrdinalIgnoreCase));
        double total = 0;
        foreach (var flow in flows)
        {
            // Time to payment is floored at one day, and each flow is discounted at the projected
            // risk-free rate for its own currency and tenor.
            double t = Math.Max(1d / 365.25d, (flow.PaymentDate - asOf).TotalDays / 365.25d);
            double annual = surface.ProjectedRfr(flow.Currency, t0, t, out _);
            total += flow.LocalCashflow * flow.Fx * (reinsurersShare ? flow.ReinsuranceShare : 1d) * DiscountFactor(annual, t);
        }
        return total;
    }
}
