/*
 * Builds a regulatory run model at a future projection date from a source run and the projected
 * positions for that date. The template supplies a shell, which is dated, given the overlay flags
 * and projected curves, and then filled with asset slices, cash, liabilities with their remaining
 * explicit cash flows, other liabilities, derivatives and SFTs. Each asset position becomes a base
 * slice and, for a downgraded fixed-income position, a second slice at the worse CQS. Floating
 * positions also get InterestUp and InterestDown cash flows and a duration from a bumped curve.
 * The shared projected model is mutated step by step, so curves come first and the per-regime
 * preparation comes last.
 */
using MimeNo.Engine.Bermuda;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Fills the given asset input in place for one share of a projected position and appends it to
    /// projected.Assets. Remaining cash flows go to projected.Cashflows under the slice id. The
    /// caller passes a fresh template copy for each slice, because fields are overwritten here.
    /// </summary>
    private static void AddProjectedSolvencyIiAssetSlice(
        RunModel projected,
        AssetInput asset,
        ProjectedAssetPosition position,
        ProjectionCurveSurface surface,
        DateTime asOf,
        double reportingValue,
        double share,
        int alvirioCqs,
        string idSuffix,
        string nameSuffix,
        Lazy<CurveSet>? projectedCurves = null)
    {
        // The share is clamped to [0, 1]; a share of 1e-10 or less adds no asset and no cash
        // flows.
        share = Math.Clamp(share, 0.0, 1.0);
        if (share <= 1e-10)
            return;
        // The suffix keeps the downgraded slice apart from the base slice, e.g. "B1" and
        // "B1__LIST_DG". Cash flows below reference this id through OwnerId.
        asset.Id = position.Id + idSuffix;
        asset.Name = position.Name + nameSuffix;
        // The valuation asset class, when set, takes precedence over the position's own class.
        asset.AssetClass = string.IsNullOrWhiteSpace(position.ValuationAssetClass)
            ? position.AssetClass
            : position.ValuationAssetClass;
        asset.Currency = position.Currency;
        asset.LookThroughOnly = false;
        // A fund input with a blank FundId is reclassified as an alternative holding with an empty
        // CIC code.
        if (asset.IsFund && string.IsNullOrWhiteSpace(asset.FundId))
        {
            asset.AssetClass = "Alternative / ILS";
            asset.AlternativeSubtype = "Opaque hedge / alternative holding";
            asset.AlternativeCicCode = string.Empty;
        }
        // Reporting value is converted to local currency by dividing by Fx, which is floored at
        // 1e-12. Example: 1,000,000 × 0.8 / 1.25 = 640,000.
        asset.MarketValue = reportingValue * share / Math.Max(1e-12, position.Fx);
        // Durations are replaced for fixed income and for assets not flagged rate-sensitive; a
        // rate-sensitive non-fixed-income asset keeps the template's duration fields. Maturity is
        // floored at 0.25 years, effective duration equals modified duration, and spread duration
        // is cleared. AddProjectedFloatingShocks may set it again.
        if (position.IsFixedIncome || !asset.InterestRateSensitive)
        {
            asset.InterestRateSensitive = position.IsFixedIncome;
            asset.MaturityYears = Math.Max(0.25, position.RemainingMaturityYears(asOf));
            asset.ModifiedDurationOverride = position.ProjectedModifiedDuration(surface, asOf);
            asset.EffectiveDurationOverride = asset.ModifiedDurationOverride;
            asset.SpreadDurationOverride = null;
        }
        // The CQS override is set on every slice to the projected value passed in, base or
        // downgraded.
        asset.AlvirioCqsOverride = alvirioCqs;

        if (position.IsFixedIncome)
        {
            // Notional = nominal × scale × share / Fx, with negative nominal or scale floored at
            // zero.
            asset.Notional = Math.Max(0.0, position.NominalReporting) * Math.Max(0.0, position.Scale) * share
                           / Math.Max(1e-12, position.Fx);
            asset.ValuationCashflowSource = "Explicit schedule";
            asset.ValuationSpread = position.Spread;
            asset.AutoCalibrateSpread = false;
            // The projection year is computed once and used for every remaining cash flow of the
            // position.
            var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
            // Only payments strictly after asOf are kept, so a payment falling on asOf counts as
            // already paid. Amounts are scaled by the position scale and the slice share.
            foreach (var c in position.Cashflows.Where(x => x.PaymentDate > asOf))
            {
                projected.Cashflows.Add(new ExplicitCashflowInput
                {
                    OwnerType = "Asset",
                    OwnerId = asset.Id,
                    Scenario = "Base",
                    PaymentDate = c.PaymentDate,
                    Amount = position.Scale * share * c.LocalCashflow(
                        surface,
                        position.Currency,
                        projectionYear,
                        asOf),
                    Note = string.IsNullOrEmpty(idSuffix)
                        ? "Forward-projection remaining contractual cashflow"
                        : "Forward-projection remaining contractual cashflow — LIST downgraded slice"
                });
            }
            // Floating shocks run only when a curve set is supplied; reading Value here builds the
            // lazy curve set on first use.
            if (position.IsFloating && projectedCurves is not null)
                AddProjectedFloatingShocks(
                    projected,
                    asset,
                    position,
                    surface,
                    asOf,
                    share,
                    projectedCurves.Value);
        }
        else
        {
            // Non-fixed-income slices rely on generated cash flows, so no explicit rows are added
            // for them.
            asset.ValuationCashflowSource = "Generated";
            asset.AutoCalibrateSpread = false;
        }
        projected.Assets.Add(asset);
    }

    /// <summary>
    /// Adds InterestUp and InterestDown cash flows with floating coupons re-fixed on the shocked
    /// curve. It then measures rate sensitivity by re-fixing and discounting all remaining rows on
    /// the base curve shifted by ±25bp in parallel.
    /// </summary>
    private static void AddProjectedFloatingShocks(
        RunModel projected,
        AssetInput asset,
        ProjectedAssetPosition position,
        ProjectionCurveSurface surface,
        DateTime asOf,
        double share,
        CurveSet curves)
    {
        var projectionYear = ProjectionYear(surface.ValuationDate, asOf);
        // The curve name comes from the asset input, so it must already be set on the template
        // copy.
        var curve = asset.FloatingProjectionCurve;
        var rows = position.Cashflows
            .Where(item => item.PaymentDate > asOf)
            .ToList();
        // With no remaining rows, nothing is added and the durations set by the slice stay as they
        // are.
        if (rows.Count == 0)
            return;

        // Shift is 0.0 in these rows; the scenario curve alone carries the shock.
        foreach (var scenario in new[]
                 {
                     (CurveScenario.Up, "InterestUp"),
                     (CurveScenario.Down, "InterestDown")
                 })
        {
            foreach (var row in rows)
                projected.Cashflows.Add(new ExplicitCashflowInput
                {
                    OwnerType = "Asset",
                    OwnerId = asset.Id,
                    Scenario = scenario.Item2,
                    PaymentDate = row.PaymentDate,
                    Amount = ProjectedFloatingMarketValue(
                        row,
                        scenario.Item1,
                        0.0,
                        position,
                        surface,
                        curves,
                        curve,
                        projectionYear,
                        share),
                    Note = "Forward-projection floating coupon re-fixed under the interest rate shock"
                });
        }

        const double bumpBp = 25.0;
        const double bump = bumpBp / 10000.0;
        // Each re-fixed cash flow is discounted on the same bumped projection curve.
        double ValueAt(double bp) => rows.Sum(row =>
        {
            // Time is measured from asOf and floored at one day. The same bp shift both re-fixes
            // the coupon and sets the discount rate.
            var years = Math.Max(1.0 / 365.25, ProjectionYear(surface.ValuationDate, row.PaymentDate) - projectionYear);
            return ProjectedFloatingMarketValue(
                row,
                CurveScenario.Base,
                bp / 10000.0,
                position,
                surface,
                curves,
                curve,
                projectionYear,
                share) * FloatingRateProjection.DiscountFactor(
                    FloatingRateProjection.ProjectionZeroRate(curves, surface.Regime, position.Currency, CurveScenario.Base, years, curve, _ => bp / 10000.0), years);
        });
        // A base value at or near zero returns early, because it would divide the duration below.
        var baseValue = ValueAt(0.0);
        if (Math.Abs(baseValue) <= 1e-9)
            return;
        // Central difference: (V(−25bp) − V(+25bp)) / (2 × 0.0025 × V0), floored at zero. Example:
        // V0 = 100, V(−) = 100.5, V(+) = 99.5 gives 1.0 / 0.5 = 2.0.
        var spreadDuration = Math.Max(0.0, (ValueAt(-bumpBp) - ValueAt(bumpBp)) / (2.0 * bump * baseValue));
        // The slice's modified duration is kept as the spread duration, and the effective duration
        // becomes the bumped-curve measure.
        asset.SpreadDurationOverride = asset.ModifiedDurationOverride;
        asset.EffectiveDurationOverride = spreadDuration;
        asset.IsFloating = true;
    }

    /// <summary>
    /// A remaining cash flow of a floating position, for the slice share: a floating coupon is
    /// re-fixed on the projection curve of the date under the interest scenario and a parallel
    /// shift (the opening principal × accrual × (forward over the accrual period + margin)); the
    /// fixed part, such as a principal repayment, is kept.
    /// </summary>
    private static double ProjectedFloatingMarketValue(
        ProjectedAssetCashflow row,
        CurveScenario scenario,
        double shift,
        ProjectedAssetPosition position,
        ProjectionCurveSurface surface,
        CurveSet curves,
        string curve,
        double projectionYear,
        double share)
    {
        // Starts from the fixed part of the row, which is kept under every scenario.
        var amount = row.FixedLocalCashflow;
        // Only floating coupons with a non-zero opening principal are re-fixed; other rows return
        // their fixed part.
        if (row.IsFloatingCoupon && Math.Abs(row.OpeningPrincipal) > 1e-12)
        {
            // Times are relative to asOf, and payment time is floored at one day.
            var paymentYears = Math.Max(1.0 / 365.25, ProjectionYear(surface.ValuationDate, row.PaymentDate) - projectionYear);
            // The reset date is the payment time minus the accrual period (floored at one day),
            // and it cannot fall before zero. Example: payment at 0.5y with accrual 0.25y gives a
            // forward from 0.25y to 0.5y.
            var resetYears = Math.Max(0.0, paymentYears - Math.Max(1.0 / 365.25, row.AccrualYears));
            var forward = FloatingRateProjection.ForwardRate(
                t => FloatingRateProjection.ProjectionZeroRate(curves, surface.Regime, position.Currency, scenario, t, curve, _ => shift),
                resetYears, paymentYears);
            // Example: 1,000,000 × 0.25 × (3% + 1%) adds 10,000 to the fixed part.
            amount += row.OpeningPrincipal * row.AccrualYears * (forward + row.FloatingMargin);
        }
        // Scale and slice share are applied last, matching the base cash flows.
        return position.Scale * share * amount;
    }

    /// <summary>
    /// Assembles the projected run for one projection year. The order matters: curves come first,
    /// then assets, cash, liabilities, other items and scaling, and the per-regime preparation runs
    /// on the finished model.
    /// </summary>
    private static RunModel BuildProjectedSolvencyIiRun(
        ProjectedRunTemplate template,
        RunModel sourceRun,
        ProjectionCurveSurface surface,
        List<ProjectedAssetPosition> positions,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        List<ProjectedOtherLiabilityPosition> otherLiabilityPositions,
        DateTime asOf,
        double cashBalance,
        ProjectionScenarioYearResult row,
        double baseBel,
        RegulatoryOverlays overlays,
        double dynamicVaSpreadShockBp,
        bool includeDerivatives = true,
        bool includeSft = true,
        ProjectedLiabilityBasis? liabilityBasis = null)
    {
        // The shell comes from the template; its lists are replaced below.
        var projected = template.NewShell();
        projected.ValuationDate = asOf.Date;
        projected.ActiveScenario = "Base";
        projected.ActiveKeyRateBucket = string.Empty;
        // Settings are created when missing, and each overlay flag is copied from the overlays.
        projected.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
        projected.RegulatoryCalculations.SolvencyII = overlays.SolvencyIi;
        projected.RegulatoryCalculations.InsuranceCapitalStandard = overlays.Ics;
        projected.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = overlays.Bermuda;
        // NAIC RBC is switched off for projected runs whatever the overlays say; Japan, Korea and
        // Taiwan are treated the same way below.
        projected.RegulatoryCalculations.NaicRiskBasedCapital = false;
        projected.RegulatoryCalculations.CanadaLicat = overlays.Licat;
        projected.RegulatoryCalculations.CanadaMct = overlays.Mct;
        projected.RegulatoryCalculations.ChinaCross = overlays.Cross;
        projected.RegulatoryCalculations.AustraliaLagic = overlays.Lagic;
        projected.RegulatoryCalculations.HongKongRbc = overlays.HkRbc;
        projected.RegulatoryCalculations.SingaporeRbc = overlays.SgRbc;
        projected.RegulatoryCalculations.SwissSst = overlays.Sst;
        projected.RegulatoryCalculations.SouthAfricaSam = overlays.Sam;
        projected.RegulatoryCalculations.SandPCapital = overlays.SandP;
        projected.RegulatoryCalculations.JapanEsr = false;
        projected.RegulatoryCalculations.KoreaKics = false;
        projected.RegulatoryCalculations.TaiwanIcs = false;
        // Curves are rebuilt before inflation projection and the interest shock generator run,
        // since both act on the projected model.
        projected.Curves = BuildProjectedRegulatoryCurves(sourceRun, surface, asOf);
        ProjectInflationCurves(
            projected,
            surface,
            ProjectionYear(sourceRun.ValuationDate, asOf));
        AlvirioInterestShockGenerator.Apply(projected);
        // The curve set is built only on first use by a floating slice, after the dynamic VA step,
        // from projected.Curves as it is then.
        var projectedCurves = new Lazy<CurveSet>(() => new CurveSet(projected.Curves));
        // The dynamic VA adjustment runs only under Solvency II with a finite, non-zero shock. An
        // InvalidDataException is swallowed, so the run proceeds without it.
        if (overlays.SolvencyIi &&
            double.IsFinite(dynamicVaSpreadShockBp) &&
            Math.Abs(dynamicVaSpreadShockBp) > 1e-12)
        {
            try
            {
                VolatilityAdjustmentEngine.ApplyDynamicT0SpreadAdjustment(
                    sourceRun,
                    projected,
                    SpreadShockVector.All(dynamicVaSpreadShockBp));
            }
            catch (InvalidDataException)
            {
            }
        }
        // Fresh lists are assigned so that nothing carried in the shell mixes with the projected
        // items.
        projected.Cashflows = new List<ExplicitCashflowInput>();
        projected.Assets = new List<AssetInput>();
        projected.Liabilities = new List<LiabilityInput>();
        // ToDictionary throws on duplicate source asset ids, compared case-insensitively.
        var sourceAssetsById = sourceRun.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var sourceSlices = new Dictionary<string, ProjectedSliceSource>(StringComparer.OrdinalIgnoreCase);

        foreach (var position in positions)
        {
            // Value is floored at zero, and positions worth 1e-8 or less add no slice and no slice
            // source.
            var reportingValue = Math.Max(0.0, position.Value(surface, asOf));
            if (reportingValue <= 1e-8)
                continue;
            // The source asset is looked up by position id first, then by the template asset id.
            sourceAssetsById.TryGetValue(position.Id, out var sourceAsset);
            if (sourceAsset is null && !string.IsNullOrWhiteSpace(position.TemplateAssetId))
                sourceAssetsById.TryGetValue(position.TemplateAssetId, out sourceAsset);
            // Projected SCR is valued on the independent LIST block standard
            // table. Do not inherit an asset's own static ALVIRIO-CQS override from
            // the current run; freeze only the positive annually projected
            // CQSt. DG_t is added as its own market-risk block below.
            var baseCqs = NormalizeProjectedAlvirioCqs(position.Cqs);
            // Downgrade steps are rounded and floored at zero. Example: CQS 3 with 1.6 steps gives
            // 2 steps, so the downgraded CQS is the normalised value of 5.
            var downgradeSteps = Math.Max(
                0,
                (int)Math.Round(position.CreditDowngradeCqsSteps));
            var downgradedCqs = NormalizeProjectedAlvirioCqs(position.Cqs + downgradeSteps);
            // A split happens only for fixed income whose downgrade actually changes the
            // normalised CQS; otherwise the whole position stays in the base slice.
            var downgradeShare = position.IsFixedIncome && downgradeSteps > 0 && downgradedCqs != baseCqs
                ? Math.Clamp(position.CreditDowngradeShare, 0.0, 1.0)
                : 0.0;
            // Slice sources are recorded for both ids even when the downgrade share is 0, and
            // later feed the ICS alignment. The flag is true when the source was found through the
            // template id.
            if (sourceAsset is not null)
            {
                var baseFundSource = !position.Id.Equals(sourceAsset.Id, StringComparison.OrdinalIgnoreCase);
                sourceSlices[position.Id] = new ProjectedSliceSource(
                    sourceAsset,
                    0,
                    1.0 - downgradeShare,
                    baseFundSource);
                sourceSlices[position.Id + "__LIST_DG"] =
                    new ProjectedSliceSource(sourceAsset, downgradeSteps, downgradeShare, baseFundSource);
            }
            // Example: with a downgrade share of 0.3, the base slice takes 70% at the base CQS and
            // the "__LIST_DG" slice takes 30% at the downgraded CQS.
            if (1.0 - downgradeShare > 1e-10)
                AddProjectedSolvencyIiAssetSlice(
                    projected,
                    template.Copy(sourceAsset),
                    position,
                    surface,
                    asOf,
                    reportingValue,
                    1.0 - downgradeShare,
                    baseCqs,
                    string.Empty,
                    string.Empty,
                    projectedCurves);
            if (downgradeShare > 1e-10)
                AddProjectedSolvencyIiAssetSlice(
                    projected,
                    template.Copy(sourceAsset),
                    position,
                    surface,
                    asOf,
                    reportingValue,
                    downgradeShare,
                    downgradedCqs,
                    "__LIST_DG",
                    " — LIST downgraded slice",
                    projectedCurves);
        }

        // Positive cash becomes a cash asset in reporting currency, and negative cash becomes a
        // deficit below. A balance within ±1e-8 adds neither.
        if (cashBalance > 1e-8)
        {
            projected.Assets.Add(new AssetInput
            {
                Id = "PROJ-CASH",
                Name = "Projection cash",
                AssetClass = "Cash",
                Currency = projected.ReportingCurrency,
                MarketValue = cashBalance,
                Notional = cashBalance,
                InterestRateSensitive = false,
                AutoCalibrateSpread = false
            });
        }

        // Fund look-through dependencies are restored once all slices exist; the result is used by
        // the ICS alignment.
        var restoredFundDependencies = RestoreProjectedFundLookThroughDependencies(
            projected,
            template,
            sourceAssetsById,
            asOf);

        // Only future liability flows are grouped by id and sorted by date, so remaining[^1] is
        // the last payment.
        var remainingByLiability = liabilityCashflows
            .Where(x => x.PaymentDate > asOf)
            .GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(x => x.PaymentDate).ToList(),
                StringComparer.OrdinalIgnoreCase);
        // Every source id is recorded, including those with no remaining flows, so none of them is
        // later added as new business.
        var modelledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var liability in sourceRun.Liabilities)
        {
            modelledIds.Add(liability.Id);
            if (!remainingByLiability.TryGetValue(liability.Id, out var remaining) || remaining.Count == 0)
                continue;
            IcsLiabilityCashflowProjection.Result? component = null;
            // With no basis, the null-coalescing true still attempts ageing with a null component;
            // with a basis, ageing needs a component projection for that id. An aged copy skips
            // the explicit schedule, stress flows and ICS carry.
            if (LiabilityCashflowBasis.UsesComponentTerms(liability))
            {
                if (liabilityBasis?.ComponentProjections.TryGetValue(liability.Id, out component) ?? true)
                {
                    var aged = template.Copy(liability);
                    if (TryAgeComponentLiability(aged, liability, sourceRun, projected, asOf, remaining, component))
                    {
                        projected.Liabilities.Add(aged);
                        continue;
                    }
                }
            }
            var copy = template.Copy(liability);
            copy.ValuationCashflowSource = "Explicit schedule";
            // Term is the days to the last payment over 365.25, floored at 0.25. Example: 730.5
            // days gives 2.0 years.
            copy.ProjectionTermYears = Math.Max(
                0.25,
                (remaining[^1].PaymentDate - asOf).TotalDays / 365.25);
            projected.Liabilities.Add(copy);
            AddProjectedLiabilityCashflows(
                projected,
                copy.Id,
                remaining,
                IsPolicyholderLinkedLiability(liability) ?
                    "Independent remaining linked liability cashflow; no BEL fitting" :
                    "Forward-projection remaining liability cashflow");
            // Stressed cash flows are added only under Solvency II and when the basis holds a
            // stress response for this id.
            if (overlays.SolvencyIi &&
                liabilityBasis is not null &&
                liabilityBasis.StressResponses.TryGetValue(liability.Id, out var liabilityResponse))
            {
                AddProjectedStressedLiabilityCashflows(
                    projected,
                    copy.Id,
                    remaining,
                    liabilityResponse,
                    asOf);
            }
            // When ageing failed but a component projection exists, ICS carries the opening model
            // onto the explicit-schedule copy.
            if (overlays.Ics && component is not null)
            {
                IcsLiabilityCashflowProjection.CarryOpeningModel(copy, component);
            }
        }

        // New business takes the class of the first non-linked source liability, or "Other
        // liability" when there is none.
        var fallbackClass = sourceRun.Liabilities
            .FirstOrDefault(x => !IsPolicyholderLinkedLiability(x))?.LiabilityClass
            ?? "Other liability";
        // Ids found only in the projected cash flows become new-business liabilities. Their BEL is
        // the present value on the surface and their currency is that of the earliest flow.
        foreach (var pair in remainingByLiability)
        {
            var liabilityId = pair.Key;
            var remaining = pair.Value;
            if (modelledIds.Contains(liabilityId) || remaining.Count == 0)
                continue;
            var newBusiness = new LiabilityInput
            {
                Id = liabilityId,
                Name = "Projected new business " + liabilityId,
                LiabilityClass = fallbackClass,
                Currency = remaining[0].Currency,
                BaseBel = LiabilityPv(surface, remaining, asOf),
                PaymentFrequency = 1,
                UseVa = false,
                ValuationCashflowSource = "Explicit schedule",
                ProjectionTermYears = Math.Max(
                    0.25,
                    (remaining[^1].PaymentDate - asOf).TotalDays / 365.25)
            };
            projected.Liabilities.Add(newBusiness);
            AddProjectedLiabilityCashflows(
                projected,
                liabilityId,
                remaining,
                "Projected new-business benefit");
        }

        // Only other liabilities with a value above 1e-8 are carried over.
        projected.OtherLiabilities = otherLiabilityPositions
            .Where(x => x.ValueReporting > 1e-8)
            .Select(x => x.ToInput())
            .ToList();
        if (cashBalance < -1e-8)
        {
            projected.OtherLiabilities.Add(new OtherLiabilityInput
            {
                Id = "PROJ-CASH-DEFICIT",
                Name = "Projection cash deficit",
                Category = "Projection funding",
                Currency = projected.ReportingCurrency,
                Amount = -cashBalance,
                Source = "Projection engine",
                Note = "Funding required after asset cashflows, liability outgo and BRATEDOR rebalancing."
            });
        }
        var projectedRegulationYear = ProjectionYear(sourceRun.ValuationDate, asOf);
        // For SFTs below, a missing maturity is measured as one year after the source valuation
        // date, so such items drop out once asOf passes that date.
        projected.Derivatives = !includeDerivatives
            ? new List<DerivativeInput>()
            : ProjectedDerivatives(template, sourceRun, projected, surface, asOf, projectedRegulationYear);
        // SFTs are kept when their maturity falls after the projected date. A missing
        // maturity is treated as one year out.
        projected.SecuritiesFinancingTransactions = !includeSft
            ? new List<SecuritiesFinancingTransactionInput>()
            : sourceRun.SecuritiesFinancingTransactions
                .Where(item =>
                    ProjectionYear(asOf, item.MaturityDate ?? sourceRun.ValuationDate.AddYears(1)) > 0.0)
                .Select(item => template.Copy(item))
                .ToList();

        // baseBel is floored to avoid dividing by zero. Example: a projected BEL of 1.2bn over
        // 1.0bn gives a scale of 1.2; the ratio is clamped to [0, 5].
        baseBel = Math.Max(1e-12, baseBel);
        var liabilityScale = Math.Clamp(row.BestEstimateLiabilities / baseBel, 0.0, 5.0);
        ScaleProjectedUnderwritingInputs(projected, liabilityScale);
        RollForwardRiskMarginInputs(
            projected,
            sourceRun,
            ProjectionYear(sourceRun.ValuationDate, asOf));
        // ICS classifications are aligned from the slice sources before the ICS inputs are
        // prepared.
        if (overlays.Ics)
        {
            AlignProjectedIcsClassifications(
                projected,
                sourceSlices,
                restoredFundDependencies,
                ProjectionYear(sourceRun.ValuationDate, asOf));
            PrepareProjectedIcsInputs(
                projected,
                sourceRun,
                surface,
                asOf,
                liabilityScale);
        }
        if (overlays.Bermuda)
            PrepareProjectedBermudaInputs(
                projected,
                sourceRun,
                surface,
                asOf);
        // Regime curves are prepared whatever the overlays; each other preparation runs only when
        // its overlay is on, and a single Canada step covers LICAT and MCT.
        PrepareProjectedRegimeCurves(
            projected,
            sourceRun,
            surface,
            asOf);
        if (overlays.Licat || overlays.Mct)
            PrepareProjectedCanadaInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.Cross)
            PrepareProjectedCrossInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.Lagic)
            PrepareProjectedLagicInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.HkRbc)
            PrepareProjectedHkRbcInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.SgRbc)
            PrepareProjectedSgRbcInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.Sst)
            PrepareProjectedSstInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.Sam)
            PrepareProjectedSamInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);
        if (overlays.SandP)
            PrepareProjectedSandPInputs(
                projected,
                sourceRun,
                liabilityCashflows,
                asOf,
                liabilityScale);

        return projected;
    }

    /// <summary>
    /// Writes each remaining liability flow as a Base-scenario explicit cash flow at its local
    /// amount. Unlike asset flows, the amounts are not scaled here.
    /// </summary>
    private static void AddProjectedLiabilityCashflows(
        RunModel projected,
        string liabilityId,
        IEnumerable<ProjectedLiabilityCashflow> remaining,
        string note)
    {
        foreach (var cashflow in remaining)
        {
            projected.Cashflows.Add(new ExplicitCashflowInput
            {
                OwnerType = "Liability",
                OwnerId = liabilityId,
                Scenario = "Base",
                PaymentDate = cashflow.PaymentDate,
                Amount = cashflow.LocalCashflow,
                Note = note
            });
        }
    }

}
