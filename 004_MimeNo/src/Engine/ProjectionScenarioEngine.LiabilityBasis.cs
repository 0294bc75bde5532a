/*
 * Rolls the liability side and related inputs of a run forward in time, and checks the result.
 * BuildProjectedLiabilityBasis collects base-curve opening projections for component-term
 * liabilities. When an ALVIRIO base run and package are both given, it also builds per-liability
 * interest-shock ratio curves, which AddProjectedStressedLiabilityCashflows later applies to
 * remaining cash flows. TryAgeComponentLiability moves a component liability's terms forward a
 * whole number of years and accepts them only if ReproducesRemaining finds that the regenerated
 * cash flows match the remaining ones. The remaining helpers shift ICS asset classifications,
 * inflation curves and derivative terms by the elapsed time, mutating the objects they are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Returns the opening projections keyed by liability id, the stress responses, and the
    /// uncaptured list filled by ExplicitLiabilityStressResponses. Responses taken from explicit
    /// stress data are stored first, so the investigation loop only adds curves for liabilities
    /// they did not cover.
    /// </summary>
    private ProjectedLiabilityBasis BuildProjectedLiabilityBasis(RunModel sourceRun, RunModel alvirioBaseRun,
        CalculationPackage alvirioPackage, CancellationToken cancellationToken)
    {
        var openingProjections = new Dictionary<string, IcsLiabilityCashflowProjection.Result>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in sourceRun.Liabilities.Where(LiabilityCashflowBasis.UsesComponentTerms))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank ids are skipped. Because keys are case-insensitive, only the first liability
            // for each id is projected.
            if (string.IsNullOrWhiteSpace(liability.Id) || openingProjections.ContainsKey(liability.Id)) continue;
            // A liability whose projection throws one of these exception types, or yields no
            // points, gets no entry in the opening map.
            try
            {
                var projection = IcsLiabilityCashflowProjection.Prepare(sourceRun, liability, CurveScenario.Base);
                if (projection.Points.Count > 0) openingProjections[liability.Id] = projection;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException)
            {
            }
        }

        var responses = new Dictionary<string, LiabilityStressResponse>(StringComparer.OrdinalIgnoreCase);
        var uncaptured = new List<string>();
        // The opening projections are still returned when no ALVIRIO base is available. In that case
        // responses and uncaptured are empty.
        if (alvirioBaseRun == null || alvirioPackage == null) return new(responses, openingProjections, uncaptured);

        foreach (var (liabilityId, response) in ExplicitLiabilityStressResponses(alvirioBaseRun, uncaptured))
            responses[liabilityId] = response;

        // Package liabilities are indexed by id, keeping the first of any case-insensitive
        // duplicates. A base-run liability with no match passes a null source to the
        // investigation.
        var sourcesById = alvirioPackage.Liabilities
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var liability in alvirioBaseRun.Liabilities)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only liabilities with non-explicit valuation cash flows, a non-zero dynamic lapse
            // sensitivity and no response yet are investigated.
            if (MimeNo.Models.CashflowSpecificationTypes.IsExplicit(liability.ValuationCashflowSource) ||
                Math.Abs(liability.DynamicLapseSensitivity) <= 1e-12 || responses.ContainsKey(liability.Id)) continue;
            sourcesById.TryGetValue(liability.Id, out var source);
            LiabilityInvestigation investigation;
            try
            {
                investigation = _valuationEngine.InvestigateLiabilityForProjection(alvirioBaseRun, liability, source);
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // A failed investigation leaves the liability without a response rather than
                // stopping the build.
                continue;
            }
            var times = new List<double>();
            var up = new List<double>();
            var down = new List<double>();
            // Each future row's shocked cash flows are divided by its calibrated cash flow, in
            // time order. For example, calibrated 200, up 190 and down 212 give ratios of 0.95 and
            // 1.06.
            foreach (var row in investigation.Rows.Where(x => x.TimeYears > 0 && Math.Abs(x.CalibratedCashflow) > 1e-12).OrderBy(x => x.TimeYears))
            {
                var upRatio = row.UpCashflow / row.CalibratedCashflow;
                var downRatio = row.DownCashflow / row.CalibratedCashflow;
                if (!double.IsFinite(upRatio) || !double.IsFinite(downRatio)) continue;
                // Times must rise strictly, so a row at the same time as the last kept row is
                // dropped and the first one wins.
                if (times.Count > 0 && row.TimeYears <= times[^1] + 1e-12) continue;
                times.Add(row.TimeYears);
                up.Add(upRatio);
                down.Add(downRatio);
            }
            var response = Response(times, up, down);
            if (response != null) responses[liability.Id] = response;
        }
        return new(responses, openingProjections, uncaptured);
    }

    /// <summary>
    /// Returns null when no rows survived, or when every up and every down ratio lies within 1e-12
    /// of 1, meaning the shock showed no effect on that liability.
    /// </summary>
    private static LiabilityStressResponse? Response(List<double> times, List<double> up, List<double> down) =>
        times.Count > 0 && (!up.All(x => Math.Abs(x - 1) <= 1e-12) || !down.All(x => Math.Abs(x - 1) <= 1e-12))
            ? new(times.ToArray(), up.ToArray(), down.ToArray()) : null;

    /// <summary>
    /// Appends an InterestUp row and an InterestDown row for every remaining cash flow without
    /// removing earlier rows. Elapsed time is counted from asOf in years of 365.25 days and floored
    /// at zero. For example, a payment 730.5 days after asOf uses 2.0 years, and an up ratio of
    /// 0.97 there turns 1000 into 970.
    /// </summary>
    private static void AddProjectedStressedLiabilityCashflows(RunModel projected, string liabilityId,
        IEnumerable<ProjectedLiabilityCashflow> remaining, LiabilityStressResponse response, DateTime asOf)
    {
        foreach (var cashflow in remaining)
        {
            var elapsed = Math.Max(0, (cashflow.PaymentDate - asOf).TotalDays / 365.25);
            foreach (var scenario in new[] { (Scenario: "InterestUp", Up: true), (Scenario: "InterestDown", Up: false) })
            {
                projected.Cashflows.Add(new ExplicitCashflowInput
                {
                    OwnerType = "Liability",
                    OwnerId = liabilityId,
                    Scenario = scenario.Scenario,
                    PaymentDate = cashflow.PaymentDate,
                    Amount = cashflow.LocalCashflow * response.Ratio(scenario.Up, elapsed),
                    Note = "Forward-projection remaining liability cashflow under the Solvency II interest shock: the opening response of the cash flow at the same time from the shock"
                });
            }
        }
    }

    /// <summary>
    /// Writes the rolled-forward terms into aged.InsuranceTerms and returns true only when the aged
    /// liability regenerates the remaining cash flows. The terms, ValuationCashflowSource and
    /// TvogAddOn of aged are written before the final checks, so a false result can leave aged
    /// partly changed.
    /// </summary>
    internal static bool TryAgeComponentLiability(LiabilityInput aged, LiabilityInput source, RunModel sourceRun,
        RunModel projected, DateTime asOf, IReadOnlyList<ProjectedLiabilityCashflow> remaining,
        IcsLiabilityCashflowProjection.Result? opening = null)
    {
        if (!LiabilityCashflowBasis.UsesComponentTerms(source)) return false;
        var elapsed = ProjectionYear(sourceRun.ValuationDate, asOf);
        var year = (int)Math.Round(elapsed);
        // Only exact anniversaries qualify. The elapsed time must round to a whole year of at
        // least 1, lie within 1e-9 of it, and asOf must equal the valuation date plus that many
        // calendar years.
        if (year < 1 || Math.Abs(elapsed - year) > 1e-9 || sourceRun.ValuationDate.Date.AddYears(year) != asOf.Date) return false;
        try
        {
            opening ??= IcsLiabilityCashflowProjection.Prepare(sourceRun, source, CurveScenario.Base);
            if (opening.Points.Count == 0) return false;
            // The opening point at the anniversary supplies the closing state carried into the
            // aged terms: claims budget, policies, account value and terminal bonus.
            var state = opening.Points.FirstOrDefault(x => Math.Abs(x.TimeYears - year) <= 1e-9);
            if (state == null) return false;
            var current = source.InsuranceTerms;
            var next = aged.InsuranceTerms;
            var premium = current.ProductArchetype.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase);
            var claims = current.ProductArchetype.Equals("Non-life claims provision", StringComparison.OrdinalIgnoreCase);
            if (premium || claims)
            {
                var ultimate = premium ? current.NonLifePremiumProvision : current.NonLifeClaimsProvision;
                var budget = state.ClosingClaimsBudget;
                if (!(ultimate > 0) || !(budget > 1e-12)) return false;
                // Example: an ultimate of 1000 and a budget of 600 give a runoff of 0.6. With 2%
                // escalation in year 1 the new ultimate is 612, 100 policies become 60, and a
                // premium of 10 per policy becomes 16.67, keeping the total premium unchanged.
                var runoff = budget / ultimate;
                var indexedUltimate = budget * Math.Pow(1 + source.AnnualEscalation, year);
                if (premium) next.NonLifePremiumProvision = indexedUltimate; else next.NonLifeClaimsProvision = indexedUltimate;
                next.PolicyCount = current.PolicyCount * runoff;
                // A null boundary date makes this comparison false, so the premium is rescaled. A
                // boundary on or before asOf sets it to zero.
                next.PremiumPerPolicy = current.ContractBoundaryDate?.Date <= asOf.Date
                    ? 0 : current.PremiumPerPolicy / runoff;
                next.ExpensePerPolicy = current.ExpensePerPolicy * Math.Pow(1 + current.ExpenseInflationRate, year);
            }
            else
            {
                if (!(state.ClosingPolicies > 1e-12)) return false;
                next.PolicyCount = state.ClosingPolicies;
                next.InitialAverageAge = current.InitialAverageAge + year;
                // Mortality improvement compounds yearly. With 1% improvement and 0.5% longevity,
                // two years give a factor of 0.985², about 0.970.
                next.MortalityRate = current.MortalityRate * Math.Pow(1 - current.AnnualMortalityImprovement - current.LongevityImprovement, year);
                var product = LiabilityProductModel.KindOf(current);
                // For an indexed annuity, the benefit uses an indexation built over year + 1 years
                // and read at the anniversary. Participating benefits stay unchanged, and every
                // other kind compounds at AnnualEscalation.
                next.GuaranteedBenefitPerPolicy = product switch
                {
                    LiabilityProductModel.Kind.IndexedAnnuity => current.GuaranteedBenefitPerPolicy *
                        LiabilityProductModel.IndexationOf(sourceRun, source, CurveScenario.Base, year + 1)
                            .Factor(year),
                    LiabilityProductModel.Kind.Participating =>
                        current.GuaranteedBenefitPerPolicy,
                    _ => current.GuaranteedBenefitPerPolicy * Math.Pow(1 + source.AnnualEscalation, year),
                };
                if (product == LiabilityProductModel.Kind.Participating) next.AccountValuePerPolicy = state.AccountValuePerPolicy;
                if (product == LiabilityProductModel.Kind.UnitLinked) next.UnitLinkedFundValuePerPolicy = state.AccountValuePerPolicy;
                next.FundFromHoldings = false;
                if (product == LiabilityProductModel.Kind.Participating)
                {
                    // An explicit terminal bonus implies the internal assets
                    // available for the participation ratio. Age that reserve
                    // instead of leaving the account value as the only basis.
                    var rate = LiabilityProductModel.ParticipationRate(current);
                    // Example: an account value of 100, a terminal bonus of 5 and a participation
                    // rate of 0.9 give an asset share of 100 + 5 / 0.9 ≈ 105.56. A zero bonus or a
                    // non-positive rate leaves it null.
                    next.AssetSharePerPolicy = state.TerminalBonusPerPolicy == 0 || !(rate > 1e-12)
                        ? null
                        : Math.Max(0, state.AccountValuePerPolicy + state.TerminalBonusPerPolicy / rate);
                }
                next.ExpensePerPolicy = current.ExpensePerPolicy * Math.Pow(1 + current.ExpenseInflationRate, year);
                // For example, a deferral of 5 years after 2 elapsed years becomes 3, and it never
                // goes below zero.
                next.DeferralYears = Math.Max(0, current.DeferralYears - year);
            }
            next.ProjectionYears = current.ProjectionYears - year;
            // At least part of the term must remain, otherwise there is nothing to reproduce.
            if (next.ProjectionYears <= 0) return false;
            // Marks the aged liability as generated with no TVOG add-on, so its projection comes
            // from the aged terms.
            aged.ValuationCashflowSource = "Generated";
            aged.TvogAddOn = 0;
            var agedProjection = IcsLiabilityCashflowProjection.Prepare(projected, aged, CurveScenario.Base);
            // For linked products each point is compared as gross outflow minus the linked
            // adjustment. Other products use the projection's own cash flow list.
            var cashflows = LiabilityProductModel.IsLinked(next)
                ? agedProjection.Points.Select(p => new Cashflow(p.TimeYears, p.GrossOutflow - p.LinkedAdjustment)).ToList()
                : agedProjection.Cashflows;
            return ReproducesRemaining(cashflows, remaining, asOf);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException) { return false; }
    }

    /// <summary>
    /// Both sides are reduced to strictly future, non-zero flows in time order and compared
    /// pairwise. The lists must have the same non-zero length.
    /// </summary>
    private static bool ReproducesRemaining(IReadOnlyList<Cashflow> aged, IReadOnlyList<ProjectedLiabilityCashflow> remaining, DateTime asOf)
    {
        var agedRows = aged.Where(x => x.TimeYears > 0 && Math.Abs(x.Amount) > 1e-12).OrderBy(x => x.TimeYears).ToList();
        var remainingRows = remaining.Where(x => x.PaymentDate > asOf && Math.Abs(x.LocalCashflow) > 1e-12).OrderBy(x => x.PaymentDate).ToList();
        if (agedRows.Count != remainingRows.Count || agedRows.Count == 0) return false;
        for (var index = 0; index < agedRows.Count; index++)
        {
            // Timing may differ by up to 0.02 years, about 7.3 days. Amounts must agree to 1e-7
            // relative, with an absolute floor, so a local flow of 5000 allows 0.0005 and a flow
            // of 0.3 allows 1e-7.
            if (Math.Abs((remainingRows[index].PaymentDate - asOf).TotalDays / 365.25 - agedRows[index].TimeYears) > 0.02) return false;
            var local = remainingRows[index].LocalCashflow;
            if (Math.Abs(agedRows[index].Amount - local) > 1e-7 * Math.Max(1, Math.Abs(local))) return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps, shifts and extends the ICS classifications so they match the projected holdings, then
    /// rewrites projected.IcsAssetClassifications in place.
    /// </summary>
    internal static void AlignProjectedIcsClassifications(RunModel projected,
        IReadOnlyDictionary<string, ProjectedSliceSource> sliceSources, IReadOnlySet<string>? maturedHoldingIds = null,
        double elapsedYears = 0)
    {
        var assetIds = projected.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Built from the unfiltered list, keeping the last entry per id. A slice can therefore
        // copy its source holding's classification even when that holding has matured or dropped
        // out.
        var existing = projected.IcsAssetClassifications.Where(x => !string.IsNullOrWhiteSpace(x.AssetId))
            .GroupBy(x => x.AssetId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        // Keeps entries without an asset id, plus entries for assets still held and not matured.
        var aligned = projected.IcsAssetClassifications.Where(x =>
            string.IsNullOrWhiteSpace(x.AssetId) || assetIds.Contains(x.AssetId!) && maturedHoldingIds?.Contains(x.AssetId!) != true).ToList();
        // Durations are defined from the applicable valuation date. After a
        // one-year shift a seven-year bond has six years until maturity.
        if (elapsedYears > 1e-9)
            foreach (var c in aligned.Where(x => x.MaturityYears != null))
                c.MaturityYears = Math.Max(0, c.MaturityYears!.Value - elapsedYears);
        var covered = aligned.Select(x => x.AssetId!).ToHashSet(StringComparer.OrdinalIgnoreCase);

        double? Share(double? amount, double share) => amount == null ? null : amount.Value * share;
        foreach (var (sliceId, details) in sliceSources)
        {
            if (!assetIds.Contains(sliceId)) continue;
            // A partial slice is a non-purchased holding kept at less than its full share, for
            // example 40% of the original. Its exposures must be rescaled even if it is already
            // covered.
            var partialSlice = !details.Purchase && details.DowngradeSteps == 0 && details.Share < 0.999999999999;
            // An unchanged full holding that already has a classification is left as it is.
            if (covered.Contains(sliceId) && details.DowngradeSteps == 0 && !partialSlice) continue;
            existing.TryGetValue(details.Source.Id, out var sourceClassification);
            // A base rating is only needed for a downgrade. It falls back to mapping the source
            // holding when the source has no classification.
            var baseRating = details.DowngradeSteps <= 0
                ? null
                : sourceClassification?.RatingCategory ?? IcsRatingCategoryMapper.Map(details.Source);
            // Skips the slice when there is nothing to copy and no rating to downgrade from.
            if (sourceClassification == null && (details.DowngradeSteps == 0 || baseRating == null)) continue;
            // The JSON round trip gives the slice its own object, so edits below do not alter the
            // source holding's classification.
            var classification = sourceClassification == null
                ? new IcsAssetClassificationInput { Source = $"Projection: LIST downgrade of {details.Source.Id}" }
                : System.Text.Json.JsonSerializer.Deserialize<IcsAssetClassificationInput>(
                    System.Text.Json.JsonSerializer.Serialize(sourceClassification))!;
            if (sourceClassification != null)
            {
                // A purchase keeps the descriptive fields but clears exposures, maturity and
                // default, so these are not inherited from the source holding.
                if (details.Purchase)
                {
                    classification.CreditExposureAmount = null;
                    classification.EquityExposure = null;
                    classification.RealEstateExposure = null;
                    classification.ConcentrationExposureAmount = null;
                    classification.ConcentrationLiabilityOffset = null;
                    classification.EquityVolatilityCharge = null;
                    classification.InDefault = false;
                    classification.MaturityYears = null;
                    classification.CreditOriginalMaturityMonths = null;
                }
                else
                {
                    // Exposures scale by the slice share, so a credit exposure of 1000 at share
                    // 0.4 becomes 400. Null values stay null.
                    classification.CreditExposureAmount = Share(classification.CreditExposureAmount, details.Share);
                    classification.EquityExposure = Share(classification.EquityExposure, details.Share);
                    classification.RealEstateExposure = Share(classification.RealEstateExposure, details.Share);
                    classification.ConcentrationExposureAmount = Share(classification.ConcentrationExposureAmount, details.Share);
                    classification.ConcentrationLiabilityOffset = Share(classification.ConcentrationLiabilityOffset, details.Share);
                    classification.EquityVolatilityCharge = Share(classification.EquityVolatilityCharge, details.Share);
                }
            }
            classification.AssetId = sliceId;
            // Downgrades are capped at category 7, so rating 5 plus 3 steps gives 7.
            if (baseRating != null) classification.RatingCategory = Math.Min(7, baseRating.Value + details.DowngradeSteps);
            // Replaces any retained entry for this slice so each slice ends with a single
            // classification.
            aligned.RemoveAll(x => string.Equals(x.AssetId, sliceId, StringComparison.OrdinalIgnoreCase));
            aligned.Add(classification);
            covered.Add(sliceId);
        }
        projected.IcsAssetClassifications.Clear();
        foreach (var classification in aligned) projected.IcsAssetClassifications.Add(classification);
    }

    internal static void ProjectInflationCurves(RunModel projected, ProjectionCurveSurface surface, double projectionYear)
    {
        // With a negligible inflation share the curves are left unchanged.
        if (Math.Abs(surface.InflationShare) <= 1e-12) return;
        foreach (var point in projected.InflationCurves)
        {
            // Tenors are floored at one month so the annualising exponent below stays bounded.
            var tenor = Math.Max(1.0 / 12.0, point.TenorYears);
            // The rate is compounded to a cumulative factor, scaled by the surface, and
            // re-annualised. For example, 2% over 2 years with a factor of 1.01 gives 1.0404 ×
            // 1.01 = 1.050804, which annualises to about 2.51%.
            var rate = Math.Pow(Math.Max(1e-9, 1 + point.Rate), tenor) * surface.InflationFactor(point.Currency, projectionYear, tenor);
            point.Rate = Math.Pow(Math.Max(1e-12, rate), 1 / tenor) - 1;
        }
    }

    internal static DerivativeInput AgedDerivative(DerivativeInput copy, RunModel sourceRun, DerivativeInput source, double elapsedYears)
    {
        // Fills only values that are missing, then returns the same copy instance after changing
        // it in place.
        copy.MaturityDate ??= EffectiveDerivativeMaturity(sourceRun, source);
        if (DerivativeCatalog.UsesLegacyTwoLegModel(copy.DerivativeType)) copy.StartDate ??= sourceRun.ValuationDate.Date;
        var broader = copy.BroaderTerms;
        if (broader != null && broader.ForwardStartYears > 0 && elapsedYears > 0)
            broader.ForwardStartYears = Math.Max(1.0 / 365, broader.ForwardStartYears - elapsedYears);
        return copy;
    }
}
