/*
 * Rolls a source run's inputs forward to a projection date. Derivatives are aged or dropped,
 * swaptions are carried to expiry or replaced by their exercised swap, and floating legs get
 * fixings. Fund look-through assets are restored and aged, regulatory curves are rebuilt from the
 * projection surface, and underwriting and risk-margin inputs are scaled or run off. Credit-loss
 * allowance and capital-distribution helpers sit alongside. Data flows from the source RunModel
 * and ProjectedRunTemplate into the projected RunModel, whose Assets, Cashflows and
 * ScalarParameters are changed in place. ProjectedDerivatives values each copy against
 * projected.Curves, so those curves must be filled before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine
{
    public sealed partial class ProjectionScenarioEngine
    {
        /// <summary>
        /// Sets the resetting leg's notional on the copy to the notional of the source cashflow
        /// period in progress at elapsedYears. It leaves the copy unchanged when no leg resets, no
        /// time has elapsed, or no period covers that time.
        /// </summary>
        internal static void ResetNotionalAt(DerivativeInput copy, ProjectedRunTemplate template, RunModel sourceRun, DerivativeInput source, double elapsedYears)
        {
            // Zero means no resetting leg. At the assignment below, 1 selects Leg1 and any other
            // value selects Leg2.
            int resetting = DerivativeValuation.ResettingLeg(source);
            if (resetting == 0 || elapsedYears <= 1e-9) return;
            // Periods come from the source run on the opening curves. The 1e-9 tolerance keeps a
            // period starting exactly at elapsedYears and drops one paying exactly then. Example:
            // with elapsedYears 1.5, a period accruing from 1.0 and paying at 2.0 with notional 80
            // is picked, and the leg notional becomes 80. The earliest payment wins if several
            // periods match.
            DerivativeValuationRow? period = DerivativeValuation.GenerateCashflows(sourceRun, source, template.OpeningCurves, true)
                .Where(x => x.LegNumber == resetting && x.AccrualYears > 0 && x.AccrualStartYears <= elapsedYears + 1e-9 && x.TimeYears > elapsedYears + 1e-9)
                .OrderBy(x => x.TimeYears).FirstOrDefault();
            if (period is not null) (resetting == 1 ? copy.Leg1 : copy.Leg2).Notional = period.Notional;
        }

        /// <summary>
        /// Builds the derivative list alive at asOf, valuing each copy on the projected run.
        /// Matured instruments, expired cash swaptions and unexercised physical swaptions are left
        /// out of the result.
        /// </summary>
        internal static List<DerivativeInput> ProjectedDerivatives(
            ProjectedRunTemplate template,
            RunModel sourceRun,
            RunModel projected,
            ProjectionCurveSurface surface,
            DateTime asOf,
            double elapsedYears)
        {
            var output = new List<DerivativeInput>();
            CurveSet? valuationCurves = null;
            foreach (var source in sourceRun.Derivatives)
            {
                DerivativeInput copy;
                // The template's residual becomes the calibration adjustment. It is zeroed for an
                // exercised swap, so a swaption's residual is not carried onto the swap.
                double adjustment = template.DerivativeResidual(source);

                if (MimeNo.Models.DerivativeCatalog.IsSwaption(source.DerivativeType))
                {
                    DateTime expiry = DerivativeTerms.SwaptionExpiryDate(sourceRun, source);
                    // The comparison is strict, so on the expiry date itself the swaption takes
                    // the exercise branch.
                    if (asOf.Date < expiry)
                    {
                        // Before expiry the swaption is aged and carried with its expiry as maturity.
                        copy = AgedDerivative(template.Copy(source), sourceRun, source, elapsedYears);
                        // Expiry is set after aging, so it replaces whatever maturity
                        // AgedDerivative left.
                        copy.MaturityDate = expiry;
                    }
                    else
                    {
                        // After expiry only an exercised physical swaption carries on, as its underlying swap.
                        if (!DerivativeTerms.IsPhysicalSwaption(source)) continue;
                        // Exercise is judged on the curves projected to the expiry year, not on
                        // the asOf curves. The swap is carried only when Item1 of the result is
                        // true.
                        var intrinsic = BroaderDerivativeValuation.SwaptionAtExpiry(sourceRun, source, surface.CurvesAt(ProjectionYear(sourceRun.ValuationDate, expiry)));
                        if (!intrinsic.Item1) continue;
                        var swap = DerivativeTerms.ExercisedSwap(sourceRun, source);
                        // A missing swap, or one maturing on or before asOf, is dropped.
                        if (swap is null || !(swap.MaturityDate > asOf.Date)) continue;
                        copy = swap;
                        adjustment = 0.0;
                        FixProjectedFloatingLegs(copy, template, sourceRun, projected, surface);
                    }
                }
                else if (EffectiveDerivativeMaturity(sourceRun, source) <= asOf.Date) continue;
                else
                {
                    copy = AgedDerivative(template.Copy(source), sourceRun, source, elapsedYears);
                    // The notional is reset from the source schedule after aging and before
                    // fixing. This way the coupon fixing sees the notional that applies to the
                    // current period.
                    ResetNotionalAt(copy, template, sourceRun, source, elapsedYears);
                    FixProjectedFloatingLegs(copy, template, sourceRun, projected, surface);
                }
                copy.HasCalibrationAdjustment = true;
                copy.CalibrationAdjustmentBase = adjustment;
                // The curve set is built once, on first use, and shared by every later derivative.
                valuationCurves ??= new CurveSet(projected.Curves, false);
                copy.CurrentMtmBase = DerivativeValuation.Calculate(projected, copy, valuationCurves).BaseValue;
                output.Add(copy);
            }
            return output;
        }


        /// <summary>
        /// A floating leg whose current coupon period started on or before the opening date keeps its
        /// fixing, or takes one from the opening curves where it has none; a period that started later
        /// is fixed off the projected market-swap forward.
        /// </summary>
        private static void FixProjectedFloatingLegs(
            DerivativeInput copy,
            ProjectedRunTemplate template,
            RunModel sourceRun,
            RunModel projected,
            ProjectionCurveSurface surface)
        {
            // Only legacy two-leg instruments are fixed; zero-coupon inflation swaps are excluded.
            if (!MimeNo.Models.DerivativeCatalog.UsesLegacyTwoLegModel(copy.DerivativeType) || DerivativeValuation.IsZeroCouponInflationSwap(copy))
                return;

            // The opening date is the source valuation date. A period that started on or before it
            // belongs to the opening position.
            DateTime start = sourceRun.ValuationDate.Date;
            foreach (var leg in new[] { copy.Leg1, copy.Leg2 })
            {
                // Fixed legs and zero-notional legs are skipped.
                if (!leg.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase) || leg.Notional == 0) continue;
                // Only the first period of the schedule built on the projected run is considered,
                // and only when it is in progress.
                var period = DerivativeValuation.LegSchedule(projected, copy, leg)?.FirstOrDefault();
                if (period is null || !period.IsInProgress) continue;
                // When no date is given, the start is rebuilt from years at 365.25 days a year.
                // Example: 0.5 years gives 182.625, rounded to 183 days.
                DateTime periodStart = period.StartDate ?? projected.ValuationDate.Date.AddDays(Math.Round(period.StartYears * 365.25));
                if (periodStart <= start)
                {
                    if (leg.CurrentFixing is null)
                    {
                        DateTime periodEnd = period.EndDate ?? projected.ValuationDate.Date.AddDays(Math.Round(period.EndYears * 365.25));
                        // A missing fixing is set to the opening-curve market-swap forward, at
                        // time zero, with a tenor running from the opening date to the period end.
                        leg.CurrentFixing = FloatingRateProjection.MarketSwapForward(template.OpeningCurves, sourceRun.Regime, leg.Currency, CurveScenario.Base, 0.0, CouponSchedule.YearsBetween(start, periodEnd), null);
                    }
                    continue;
                }

                // A period that started after the opening date is fixed at its start year on the
                // projection surface. The accrual length is floored at one day.
                leg.CurrentFixing = surface.ForwardMarketSwap(
                    leg.Currency,
                    ProjectionYear(start, periodStart),
                    0.0,
                    Math.Max(1.0 / 365.25, period.AccrualYears));
            }
        }

        /// <summary>
        /// Restores the assets that the projected funds look through to, expanding fund-of-funds holdings
        /// once. Each restored asset is aged to the projection date. Returns the ids of the restored assets
        /// that have fully matured into cash; their cashflows are not carried.
        /// </summary>
        private static HashSet<string> RestoreProjectedFundLookThroughDependencies(
            RunModel projected,
            ProjectedRunTemplate template,
            Dictionary<string, AssetInput> sourceAssetById,
            DateTime asOf)
        {
            var fullyAgedAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sourceRun = template.Source;
            // The queue is seeded with the distinct fund ids of projected fund assets, compared
            // without case.
            var pendingFundIds = new Queue<string>(projected.Assets
                .Where(x => x.IsFund && !string.IsNullOrWhiteSpace(x.FundId))
                .Select(x => x.FundId!)
                .Distinct(StringComparer.OrdinalIgnoreCase));
            if (pendingFundIds.Count == 0) return fullyAgedAssetIds;

            var expandedFundIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var requiredAssetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holdings with zero weight are dropped before expansion.
            var holdingsByFundId = sourceRun.FundHoldings
                .Where(x => x.Weight != 0)
                .GroupBy(x => x.FundId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            // Expand the fund-of-funds structure once, without duplicating a holding for every fund
            // that owns a shared sub-fund.
            while (pendingFundIds.Count > 0)
            {
                var fundId = pendingFundIds.Dequeue();
                // A fund already expanded is skipped, so shared sub-funds and cycles are walked
                // once and the loop ends.
                if (!expandedFundIds.Add(fundId) || !holdingsByFundId.TryGetValue(fundId, out var rows)) continue;
                foreach (var row in rows)
                {
                    // A "Fund" reference queues a further fund. Any other reference type with an
                    // id is taken as an asset.
                    if (row.ReferenceType.Equals("Fund", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(row.ReferenceId)) pendingFundIds.Enqueue(row.ReferenceId);
                    }
                    else if (!string.IsNullOrWhiteSpace(row.ReferenceId))
                    {
                        requiredAssetIds.Add(row.ReferenceId);
                    }
                }
            }

            // Assets already in the projected run are not added again. Ids unknown to the source
            // map are skipped.
            var existingIds = projected.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var assetId in requiredAssetIds)
            {
                if (existingIds.Contains(assetId) || !sourceAssetById.TryGetValue(assetId, out var original)) continue;
                var copy = template.Copy(original);
                projected.Assets.Add(copy); existingIds.Add(assetId);
                var prospectiveCashflows = sourceRun.Cashflows.Where(x =>
                    x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) &&
                    x.OwnerId.Equals(assetId, StringComparison.OrdinalIgnoreCase)).ToList();
                DateTime? explicitScheduleEnd = null;
                // For explicit cashflow sources, the schedule ends at the latest base-scenario
                // payment date. With no base cashflows, the end is the opening date, so the
                // holding expires as soon as asOf is later.
                if (MimeNo.Models.CashflowSpecificationTypes.IsExplicit(copy.ValuationCashflowSource))
                {
                    var dates = prospectiveCashflows.Where(x => string.IsNullOrWhiteSpace(x.Scenario) || x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.PaymentDate?.Date ?? DateFromYearFraction(sourceRun.ValuationDate.Date, x.TimeYears)).ToList();
                    explicitScheduleEnd = dates.Count > 0 ? dates.Max() : sourceRun.ValuationDate.Date;
                }
                // A holding that turned into cash carries no cashflows. Otherwise every source
                // cashflow it owns, in every scenario, is copied.
                if (AgeLookThroughHolding(copy, sourceRun.ValuationDate.Date, asOf, explicitScheduleEnd))
                {
                    fullyAgedAssetIds.Add(assetId);
                }
                else
                {
                    foreach (var cashflow in prospectiveCashflows)
                        projected.Cashflows.Add(template.Copy(cashflow));
                }
            }
            return fullyAgedAssetIds;
        }

        /// <summary>
        /// Ages a fixed-income look-through holding to the projection date. A holding whose schedule or
        /// maturity has run out becomes cash and the method returns true; otherwise a holding dated only
        /// by its maturity in years has its remaining life shortened.
        /// </summary>
        private static bool AgeLookThroughHolding(AssetInput holding, DateTime openingDate, DateTime asOf, DateTime? scheduleEnd)
        {
            // Holdings that are not fixed income, and funds, are left unchanged.
            if (!SolvencyCalculationEngine.IsFixedIncomeModelAsset(holding) || holding.IsFund) return false;
            double elapsed = ProjectionYear(openingDate, asOf);
            if (elapsed <= 1e-9) return false;

            // The checks run in order: schedule end first, then maturity date, then maturity in
            // years. Example: MaturityYears 2 with elapsed 2.0 expires; with elapsed 1.5 it is
            // shortened to 0.5 below.
            bool expired = scheduleEnd is { } end
                ? end.Date <= asOf.Date
                : holding.MaturityDate is { } maturity ? maturity.Date <= asOf.Date
                : holding.MaturityYears > 0 && holding.MaturityYears <= elapsed + 1e-9;
            if (expired)
            {
                // The expired holding becomes three-month cash with a generated schedule and zero
                // spread, and is not rate-sensitive.
                holding.AssetClass = "Cash";
                holding.InterestRateSensitive = false;
                holding.ValuationCashflowSource = "Generated";
                holding.MaturityDate = null;
                holding.MaturityYears = 0.25;
                holding.AutoCalibrateSpread = false;
                holding.ValuationSpread = 0.0;
                return true;
            }
            // Only a holding dated purely by years is shortened, floored at one day. Dated
            // holdings need no change because their dates already fix the remaining life.
            if (scheduleEnd is null && holding.MaturityDate is null && holding.MaturityYears > 0)
                holding.MaturityYears = Math.Max(1.0 / 365.25, holding.MaturityYears - elapsed);
            return false;
        }

        /// <summary>
        /// Projects the regime's regulatory curves to the projection date. Shocked curves keep the source
        /// run's spread over the base curve, applied to the projected base.
        /// </summary>
        private static List<CurvePoint> BuildProjectedRegulatoryCurves(RunModel sourceRun, ProjectionCurveSurface surface, DateTime asOf)
        {
            // All curves share one projection year, measured from the source valuation date.
            double year = ProjectionYear(sourceRun.ValuationDate, asOf);
            var sourceCurveSet = new CurveSet(sourceRun.Curves, false);
            var output = new List<CurvePoint>();
            // Only curve points of the source run's own regime are projected.
            foreach (var source in sourceRun.Curves.Where(x => x.Regime == sourceRun.Regime))
            {
                double projected;
                bool keptSourceRate = false;
                try
                {
                    // Curve types other than these three keep the source base rate at the tenor. A
                    // failed lookup keeps the point's own source rate.
                    projected = source.CurveType switch
                    {
                        CurveType.MarketSwap => surface.ProjectedMarketSwap(source.Currency, year, source.TenorYears),
                        CurveType.RFR => surface.ProjectedRfr(source.Currency, year, source.TenorYears, out _),
                        // RFRVA is projected as the projected RFR plus the source run's volatility
                        // adjustment at that tenor.
                        CurveType.RFRVA => surface.ProjectedRfr(source.Currency, year, source.TenorYears, out _)
                            + (sourceCurveSet.Rate(sourceRun.Regime, source.Currency, CurveType.RFRVA, CurveScenario.Base, source.TenorYears)
                                - sourceCurveSet.Rate(sourceRun.Regime, source.Currency, CurveType.RFR, CurveScenario.Base, source.TenorYears)),
                        _ => sourceCurveSet.Rate(sourceRun.Regime, source.Currency, source.CurveType, CurveScenario.Base, source.TenorYears)
                    };
                }
                catch { projected = source.Rate; keptSourceRate = true; }
                // Example: source shocked 3.2% over base 3.0% gives a spread of 0.2%. A projected
                // base of 2.5% then gives 2.7%. A failed spread lookup adds nothing.
                double oas = 0.0;
                // A shocked curve is re-derived from the projected base plus its source spread over base.
                // A point that keeps its source rate already includes its shock.
                if (source.Scenario != CurveScenario.Base && !keptSourceRate)
                {
                    try
                    {
                        oas = sourceCurveSet.Rate(sourceRun.Regime, source.Currency, source.CurveType, source.Scenario, source.TenorYears)
                            - sourceCurveSet.Rate(sourceRun.Regime, source.Currency, source.CurveType, CurveScenario.Base, source.TenorYears);
                    }
                    catch { oas = 0.0; }
                }
                output.Add(new CurvePoint
                {
                    Regime = source.Regime,
                    Currency = source.Currency,
                    CurveType = source.CurveType,
                    Scenario = source.Scenario,
                    TenorYears = source.TenorYears,
                    Rate = projected + oas
                });
            }
            return output;
        }

        /// <summary>
        /// Multiplies monetary underwriting amounts in place by factor. In OtherScrInputs, only
        /// Life, Health and NonLife entries whose field name reads as monetary are scaled.
        /// </summary>
        private static void ScaleProjectedUnderwritingInputs(RunModel projected, double factor)
        {
            foreach (var input in projected.UnderwritingStressInputs)
            {
                input.GrossBel *= factor;
                input.NetBel *= factor;
                input.Premiums *= factor;
                input.Reserves *= factor;
                input.PremiumReserveLoss *= factor;
                input.MortalityLoss *= factor;
                input.LongevityLoss *= factor;
                input.DisabilityLoss *= factor;
                input.ExpenseLoss *= factor;
                input.RevisionLoss *= factor;
                input.LapseUpLoss *= factor;
                input.LapseDownLoss *= factor;
                input.MassLapseLoss *= factor;
                input.LapseLoss *= factor;
                input.CatastropheLoss *= factor;
                input.ReinsuranceRecoverables *= factor;
            }
            foreach (var input in projected.OtherScrInputs.Where(x =>
                x.Module.Equals("Life", StringComparison.OrdinalIgnoreCase) ||
                x.Module.Equals("Health", StringComparison.OrdinalIgnoreCase) ||
                x.Module.Equals("NonLife", StringComparison.OrdinalIgnoreCase)))
            {
                if (IsProjectedMonetaryScrField(input.Field)) input.Value *= factor;
            }
        }

        /// <summary>
        /// Classifies a field as monetary by name, case-insensitively. Premium and reserve names
        /// containing Sigma are excluded, so "PremiumSigma" is left unscaled while "PremiumVolume"
        /// is scaled. A null or blank name is false.
        /// </summary>
        private static bool IsProjectedMonetaryScrField(string field)
        {
            string name = (field ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) return false;
            return name.Contains("BEL", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Loss", StringComparison.OrdinalIgnoreCase)
                || (name.Contains("Premium", StringComparison.OrdinalIgnoreCase) && !name.Contains("Sigma", StringComparison.OrdinalIgnoreCase))
                || (name.Contains("Reserve", StringComparison.OrdinalIgnoreCase) && !name.Contains("Sigma", StringComparison.OrdinalIgnoreCase))
                || name.Contains("Exposure", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Recoverable", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Balance", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the risk-margin inputs off over elapsedYears. Runoff rates of 0.1 and 0.2 are
        /// passed as defaults.
        /// </summary>
        private static void RollForwardRiskMarginInputs(RunModel projected, RunModel source, double elapsedYears)
        {
            double lifeScr0 = SolvencyCalculationEngine.Scalar(source, "RiskMarginLifeScr0", 0.0);
            double nonLifeScr0 = SolvencyCalculationEngine.Scalar(source, "RiskMarginNonLifeScr0", 0.0);
            double lifeRunoff = SolvencyCalculationEngine.Scalar(source, "RiskMarginLifeScrRunoffRate", 0.1);
            double nonLifeRunoff = SolvencyCalculationEngine.Scalar(source, "RiskMarginNonLifeScrRunoffRate", 0.2);
            // Only stored SCR bases are run off. Example: 100 at 10% runoff over 2 years gives 100
            // × 0.9² = 81. A rate above 1 floors the factor at zero.
            if (!SolvencyIiCapitalRules.RiskMarginUsesCalculatedScr(source))
            {
                SetScalar(projected, "RiskMarginLifeScr0", lifeScr0 * Math.Pow(Math.Max(0.0, 1.0 - lifeRunoff), elapsedYears));
                SetScalar(projected, "RiskMarginNonLifeScr0", nonLifeScr0 * Math.Pow(Math.Max(0.0, 1.0 - nonLifeRunoff), elapsedYears));
            }
            if (SolvencyIiCapitalRules.OptionalScalar(source, "RiskMarginProjectionYears") is double projectionYears)
            {
                // The horizon is rounded to whole years and then reduced. Example: 10 years with
                // 2.5 elapsed gives ceil(7.5) = 8; with 12 elapsed it floors at 0.
                int wholeYears = Math.Max(0, (int)Math.Round(projectionYears));
                SetScalar(projected, "RiskMarginProjectionYears", Math.Max(0.0, Math.Ceiling(wholeYears - elapsedYears)));
            }
            if (SolvencyIiCapitalRules.OptionalScalar(source, "TransitionalTechnicalProvisionsDeduction") is double deduction)
            {
                SetScalar(projected, "TransitionalTechnicalProvisionsDeduction", deduction * SolvencyIiCapitalRules.TransitionalRunoffFactor(source.ValuationDate, elapsedYears));
            }
        }

        /// <summary>
        /// Updates the last parameter matching the run's regime and name, compared without case. If
        /// none exists, it appends one tagged "Forward projection".
        /// </summary>
        private static void SetScalar(RunModel run, string name, double value)
        {
            var existing = run.ScalarParameters.LastOrDefault(x => x.Regime == run.Regime && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                run.ScalarParameters.Add(new ScalarParameter { Regime = run.Regime, Name = name, Value = value, Source = "Forward projection" });
                return;
            }
            existing.Value = value;
        }

        /// <summary>
        /// Returns one value per bucket name, compared without case, with every bucket present even
        /// at zero. Positions are valued at asOf. Duplicate bucket names make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, double> BucketValues(List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, ProjectionCurveSurface surface, DateTime asOf)
        {
            // Positions in buckets not named in the BRATEDOR are ignored, and negative position values
            // are floored at zero.
            var values = buckets.ToDictionary(x => x.Name, _ => 0.0, StringComparer.OrdinalIgnoreCase);
            foreach (var position in positions)
            {
                if (values.ContainsKey(position.Bucket))
                    values[position.Bucket] += Math.Max(0.0, position.Value(surface, asOf));
            }
            return values;
        }

        /// <summary>
        /// Returns the key's share of total. A missing key or a total at or near zero gives 0.
        /// Example: 30 of 120 gives 0.25.
        /// </summary>
        private static double PreWeight(Dictionary<string, double> values, string key, double total)
            => total <= 1e-12 ? 0.0 : values.GetValueOrDefault(key) / total;

        /// <summary>
        /// Credit deterioration of fixed-income positions over the step. Positions whose cashflows are
        /// already net of defaults are skipped, since deducting the allowance again would count the loss
        /// twice; policyholder-linked pools are skipped too. The annual allowance compounds over the
        /// elapsed time and reduces each position by the same fraction.
        /// </summary>
        private static double ApplyFixedIncomeCreditLossAllowance(
            List<ProjectedAssetPosition> positions,
            ProjectionCurveSurface surface,
            DateTime fromDate,
            DateTime toDate,
            double annualLossBp,
            Dictionary<string, ProjectionAssetLineResult>? assetLineById = null,
            StatutoryReserveLedger? statutoryLedger = null)
        {
            // Negative spans count as zero time, and the annual rate is clamped to 0–95%. Example:
            // 50bp over 2 years gives 1 − 0.995² = 0.009975 of each position.
            double years = Math.Max(0.0, ProjectionYear(fromDate, toDate));
            double annualRate = Math.Clamp(annualLossBp / 10000.0, 0.0, 0.95);
            if (years <= 1e-12 || annualRate <= 1e-12) return 0.0;
            double lossFraction = 1.0 - Math.Pow(1.0 - annualRate, years);
            double totalLoss = 0.0;
            foreach (var position in positions.Where(x =>
                !ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool) &&
                !x.CashflowsNetOfDefaults &&
                (x.IsFixedIncome || string.Equals(x.ProjectionPool, "CIU - fixed income", StringComparison.OrdinalIgnoreCase))))
            {
                // Value is taken at fromDate, before the reduction. The loss is recorded on the
                // line and in the ledger before the position is reduced, and the method returns
                // the summed loss.
                double value = Math.Max(0.0, position.Value(surface, fromDate));
                if (value <= 1e-12) continue;
                double loss = value * lossFraction;
                totalLoss += loss;
                if (assetLineById is not null && assetLineById.TryGetValue(position.Id, out var line))
                    line.NextExpectedCreditLoss += loss;
                statutoryLedger?.RecordAllowance(position, lossFraction, loss, toDate);
                position.ReduceByFraction(lossFraction);
            }
            return totalLoss;
        }

        /// <summary>
        /// Distribution allowed in the following projected year: the share of eligible own funds above
        /// the target solvency ratio, scaled by the payout ratio.
        /// </summary>
        private static double CapitalDistributionForFollowingStep(
            ProjectionScenarioYearResult row,
            ProjectionScenarioInput scenario)
        {
            // Only the "Excess above target ALVIRIO ratio" mode distributes. Every other mode
            // returns 0.
            if (scenario.CapitalManagementMode.Equals("None", StringComparison.OrdinalIgnoreCase)) return 0.0;
            if (!scenario.CapitalManagementMode.Equals("Excess above target ALVIRIO ratio", StringComparison.OrdinalIgnoreCase)) return 0.0;
            // All three solvency figures must be present, even though the ratio itself is not used
            // below.
            if (!row.SolvencyIiEligibleOwnFunds.HasValue ||
                !row.SolvencyIiScr.HasValue || !row.SolvencyIiSolvencyRatio.HasValue)
                return 0.0;
            // Example: own funds 150, SCR 100 and target 1.3 give excess 150 − 130 = 20. A payout
            // ratio of 0.5 then gives 10. A shortfall gives 0.
            double target = Math.Max(0.0, scenario.TargetSolvencyRatio) * Math.Max(0.0, row.SolvencyIiScr.Value);
            return Math.Max(0.0, row.SolvencyIiEligibleOwnFunds.Value - target)
                * Math.Clamp(scenario.CapitalDistributionPayoutRatio, 0.0, 1.0);
        }
    }
}
