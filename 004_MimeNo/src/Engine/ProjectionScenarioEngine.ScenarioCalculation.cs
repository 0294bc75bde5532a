/*
 * Projects one scenario's balance sheet forward, date by date, and collects the results into a
 * ProjectionScenarioPackage. CalculateScenario first works out the step grid and which regulatory
 * regimes are active. It builds scenario-owned lists of positions (through CloneForScenario) and
 * liability cash flows, writes notes and warnings, and computes or reuses each regime's opening
 * result, which is cached on the shared ProjectionOpeningState. The date loop then values assets,
 * liabilities, bank cash and tax at each date. It fills the regime columns (opening results at
 * step 0, recalculated packages later) and rolls cash flows, returns, new business, distributions
 * and reinvestment into the next date. A running bank balance carries between iterations, so the
 * dates must be processed in order.
 */
using MimeNo.Models;
using MimeNo.Engine.Ics;
using MimeNo.Engine.Naic;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Builds the full result of one scenario. Opening regime results live on the shared opening
    /// state: the first scenario that needs one computes it, and later scenarios reuse it.
    /// Cancellation is checked once here and again at each date, so a cancelled run stops between
    /// dates rather than partway through a valuation.
    /// </summary>
    private ProjectionScenarioPackage CalculateScenario(RunModel run, ProjectionScenarioInput scenario, ProjectionOpeningState opening, Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A zero or negative step length is raised to one month, so the division below never
        // divides by zero.
        var stepMonths = Math.Max(1, scenario.TimeStepMonths);
        // Step count is the projection horizon in months divided by the step length, rounded up
        // and at least 1. For example, 5 years with 12-month steps gives 60/12 = 5 steps; with
        // 7-month steps it gives ceil(60/7) = ceil(8.57) = 9; 0 years still gives 1.
        var totalSteps = Math.Max(1, (int)Math.Ceiling(scenario.ProjectionYears * 12d / stepMonths));
        ReportProgress(progress, scenario, 0, 0, totalSteps, "Preparing projection", 0, 0, "");
        var projectSolvencyIi = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var icsEnabled = SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(run);
        var naicEnabled = SolvencyCalculationEngine.IsNaicRbcEnabled(run);
        var bermudaEnabled = SolvencyCalculationEngine.IsBermudaBscrEnabled(run);
        // NAIC has no scenario-level switch, so the run setting alone decides it. ICS and Bermuda
        // also need their scenario flags to be recalculated at later dates.
        var projectNaic = naicEnabled;
        var projectIcs = icsEnabled && scenario.ProjectIcs;
        var projectBermuda = bermudaEnabled && scenario.ProjectBermudaBscr;
        // Each regime below has two flags: the run-level "enabled" flag and a second flag that
        // also requires the regime's own projection setting. A missing settings object counts as
        // true. For LICAT the enabled flag is projectLicatRegime and the recalculation flag is
        // projectLicat; for the other regimes the pairing is the reverse, for example projectMct
        // and projectMctRegime.
        var projectLicatRegime = SolvencyCalculationEngine.IsLicatEnabled(run);
        var projectMct = SolvencyCalculationEngine.IsMctEnabled(run);
        var projectLicat = projectLicatRegime && (run.Licat?.Settings?.ProjectLicat ?? true);
        var projectMctRegime = projectMct && (run.Mct?.Settings?.ProjectMct ?? true);
        var projectCross = SolvencyCalculationEngine.IsCrossEnabled(run);
        var projectCrossRegime = projectCross && (run.Cross?.Settings?.ProjectCross ?? true);
        var projectLagic = SolvencyCalculationEngine.IsLagicEnabled(run);
        var projectLagicRegime = projectLagic && (run.Lagic?.Settings?.ProjectLagic ?? true);
        var projectHkRbc = SolvencyCalculationEngine.IsHkRbcEnabled(run);
        var projectHkRbcRegime = projectHkRbc && (run.HkRbc?.Settings?.ProjectHkRbc ?? true);
        var projectSgRbc = SolvencyCalculationEngine.IsSgRbcEnabled(run);
        var projectSgRbcRegime = projectSgRbc && (run.SgRbc?.Settings?.ProjectSgRbc ?? true);
        var projectSst = SolvencyCalculationEngine.IsSstEnabled(run);
        var projectSstRegime = projectSst && (run.Sst?.Settings?.ProjectSst ?? true);
        var projectSam = SolvencyCalculationEngine.IsSamEnabled(run);
        var projectSamRegime = projectSam && (run.Sam?.Settings?.ProjectSam ?? true);
        var projectSandP = SolvencyCalculationEngine.IsSandPEnabled(run);
        var projectSandPRegime = projectSandP && (run.SandP?.Settings?.ProjectSandP ?? true);
        var naicSettings = run.NaicRbcSettings;
        // The Solvency II opening package and its summary are only picked up when the Solvency II
        // projection is on. Otherwise both stay null, and later code falls back to
        // opening.BasePackage.
        var solvencyIiBasePackage = projectSolvencyIi ? opening.SolvencyIiBasePackage : null;
        var solvencyIiSummary = solvencyIiBasePackage?.Summary;
        // The overlays record only the flags for regimes recalculated at later dates. Solvency II
        // also needs an opening summary, so an enabled regime without an opening result is not
        // recalculated.
        var overlays = new RegulatoryOverlays(projectSolvencyIi && solvencyIiSummary != null, projectIcs, projectBermuda, projectLicat, projectMctRegime,
            projectCrossRegime, projectLagicRegime, projectHkRbcRegime, projectSgRbcRegime, projectSstRegime, projectSamRegime, projectSandPRegime);

        ReportProgress(progress, scenario, 0, 0, totalSteps, "Preparing projection cashflows and positions", 0, 0, "");
        // One curve surface serves every valuation, cash flow and discount in this scenario, so
        // all figures for a date sit on the same projected curves.
        var surface = new ProjectionCurveSurface(opening.BaseRun, scenario);
        // The loop mutates this list and its members (credit losses, removals, purchases and
        // sales). It is built from CloneForScenario results so that opening.TemplatePositions
        // itself is not changed.
        var positions = opening.TemplatePositions.Select(x => x.CloneForScenario()).ToList();
        // A new list, because WriteNewBusiness adds cash flows to it during the projection. The
        // opening state's list is left as it was for other scenarios.
        var liabilityCashflows = new List<ProjectedLiabilityCashflow>(opening.LiabilityCashflows);
        // Per-liability cash flows, sorted by payment date, with liability ids matched
        // case-insensitively. It refers to the same cash-flow objects as liabilityCashflows, and
        // WriteNewBusiness receives both so that they stay in step.
        var cashflowsByLiability = liabilityCashflows.GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(x => x.PaymentDate).ToList(), StringComparer.OrdinalIgnoreCase);
        var otherLiabilities = BuildOtherLiabilityPositions(opening.BaseRun, scenario);
        // Excluded derivatives and financing transactions become empty lists, so their sums below
        // are zero and they never reach the balance sheet or cash.
        var derivatives = scenario.IncludeDerivatives ? EnsureDerivativePositions(opening, scenario, totalSteps, progress, cancellationToken) : new List<ProjectedDerivativePosition>();
        var financingTransactions = scenario.IncludeSft ? EnsureSftPositions(opening, scenario, totalSteps, progress, cancellationToken) : new List<ProjectedSftPosition>();
        ReportProgress(progress, scenario, 0, 0, totalSteps, "Building projection BRATEDOR buckets", 0, 0, "");
        // Buckets are built before positions are assigned to them. The reinvestment warning and
        // the distribution and rebalancing steps later depend on those assignments.
        var buckets = BuildBratedorBuckets(opening.BaseRun, scenario, positions, opening.BasePackage);
        AssignBuckets(positions, buckets);
        ReportProgress(progress, scenario, 0, 0, totalSteps, "Projection positions ready", 0, 0, "");
        var positionWarnings = new List<string>();
        if (scenario.ReinvestmentEnabled)
        {
            // The warning fires only when a positive BRATEDOR target points at a fund bucket that has
            // no template asset to buy.
            if (buckets.Any(x => x.ParticipatesInBratedor && x.TargetWeight > 0 && !x.IsFixedIncome &&
                                 x.AssetClass.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase) &&
                                 string.IsNullOrWhiteSpace(x.ReinvestmentTemplateAssetId)))
                positionWarnings.Add("The BRATEDOR targets a Fund / CIU bucket but the run holds no fund to model purchases on: fund purchases are valued as other alternative investments (no look-through) in the regulatory projection.");
        }

        // Sets up the policyholder-linked pool. Negative values are floored at zero. The linked
        // BEL/assets ratio is fixed at the start; for example, linked assets 1,000 and linked BEL
        // 950 give startRatio 0.95.
        var linkedLiabilityIds = UnitLinkedClassification.UnitLinkedLiabilityIds(opening.BaseRun);
        var linkedAssetValueAtStart = positions.Where(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool)).Sum(x => Math.Max(0, x.InitialValueHint));
        var linkedBelAtStart = opening.BasePackage.Liabilities.Where(x => linkedLiabilityIds.Contains(x.Id)).Sum(x => Math.Max(0, x.BaseBel));
        // With no linked assets, or no linked BEL, the ratio is 0. The loop then values linked BEL
        // from the linked-pool cash flows directly, and linked funding uses the cash flows one for
        // one.
        var startRatio = linkedAssetValueAtStart > 1e-12 && linkedBelAtStart > 0 ? linkedBelAtStart / linkedAssetValueAtStart : 0;
        // The same ratio measured on the Solvency II opening BEL. It is used only for the Solvency
        // II discount-basis adjustment.
        var snapshotLinkedBel = solvencyIiBasePackage != null
            ? solvencyIiBasePackage.Liabilities.Where(x => linkedLiabilityIds.Contains(x.Id)).Sum(x => Math.Max(0, x.BaseBel))
            : 0;
        // Falls back to startRatio when there is no Solvency II package or when it holds no linked
        // BEL.
        var snapshotRatio = linkedAssetValueAtStart > 1e-12 && snapshotLinkedBel > 0 ? snapshotLinkedBel / linkedAssetValueAtStart : startRatio;
        ProjectionScenarioPackage package = new ProjectionScenarioPackage { ScenarioId = scenario.ScenarioId, ScenarioName = scenario.Name, ReportingCurrency = opening.BaseRun.ReportingCurrency, ValuationDate = opening.BaseRun.ValuationDate.Date };
        package.Warnings.AddRange(positionWarnings);
        // Any active scenario other than "Base" (compared case-insensitively) is only noted; the
        // projection itself always starts from opening.BaseRun.
        if (!string.IsNullOrWhiteSpace(run.ActiveScenario) && !run.ActiveScenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
            package.Notes.Add("The projection starts from the Base balance sheet; the scenario '" + run.ActiveScenario + "' chosen at the top of the window is not applied to it.");
        if (projectSolvencyIi)
        {
            // The opening Solvency II result already includes the excluded instruments, so year 0
            // and later dates are measured on different bases.
            if ((!scenario.IncludeDerivatives && opening.BaseRun.Derivatives.Count > 0) ||
                (!scenario.IncludeSft && opening.BaseRun.SecuritiesFinancingTransactions.Count > 0))
                package.Warnings.Add("Derivatives or securities financing are left out of this scenario: the year-0 Solvency II figures are the opening results, which include them; later dates leave them out of the balance sheet and the SCR.");
        }
        package.Notes.Add($"Yield-focused core projection: base fixed-income spreads are held constant. FX remains at input spot inside the core position engine; projection FX paths retranslate foreign-currency assets and liabilities in the reported projection (through the FX overlay policies where they exist, otherwise as unhedged translation). Unknown non-fixed-income pools fall back to '{scenario.NonFixedIncomeReturnMode}' total-return accrual (premium {scenario.NonFixedIncomeReturnPremiumBp:0.##} bp; fixed-return override {scenario.NonFixedIncomeFixedAnnualReturn:P2}). Pool-specific defaults are {(scenario.UseProjectionPoolReturnDefaults ? "enabled" : "disabled")}; ProjectionBRATEDOR rows can override them.");
        if (positions.Any(x => x.FundProfile is { Count: > 0 }))
            package.Notes.Add("Funds with a look-through revalue through their holdings: the scenario's curve shocks move their rate-sensitive holdings by duration, and the spread, default, equity and property paths act on the holdings they target, with the fund's opening weights and durations. Their pool return accrues as before.");
        if (scenario.UseProjectionPoolReturnDefaults && !scenario.ForceRfrOnlyNonFixedIncomeReturns)
            package.Notes.Add($"Default real-world return assumptions: shareholder growth assets RFR + {scenario.GrowthAssetRiskPremiumBp:0} bp; fixed-income CIUs RFR + {scenario.CiuFixedIncomeRiskPremiumBp:0} bp; mixed/real CIUs RFR + {scenario.CiuMixedRealRiskPremiumBp:0} bp; participations RFR + {scenario.ParticipationRiskPremiumBp:0} bp; policyholder-linked assets RFR + {scenario.PolicyholderLinkedRiskPremiumBp:0} bp. Policyholder-linked returns are passed through to linked BEL rather than Own Funds.");
        if (scenario.ForceRfrOnlyNonFixedIncomeReturns)
            package.Notes.Add("Conservative non-FI return override is active: every non-fixed-income investment pool earns projected RFR only. Pool risk-premium defaults and ProjectionBRATEDOR return overrides are ignored; operating assets remain non-returning and linked returns remain pass-through to linked BEL.");
        if (scenario.AnnualFixedIncomeCreditLossBp > 0)
        {
            package.Notes.Add($"Expected credit-loss allowance is active at {scenario.AnnualFixedIncomeCreditLossBp:0.##} bp p.a. on shareholder fixed-income assets and fixed-income CIUs. The allowance permanently reduces surviving exposure and its future contractual cashflows; policyholder-linked assets are excluded from shareholder losses.");
            // Positions whose cash flows are already net of defaults are skipped by the allowance.
            // The note lists at most ten of their ids and adds an ellipsis when more are skipped.
            var skipped = positions.Where(x => x.CashflowsNetOfDefaults).Select(x => x.Id).ToList();
            if (skipped.Count > 0)
                package.Notes.Add("The allowance is not applied to the securitisation positions valued through their waterfall (" + string.Join(", ", skipped.Take(10)) + (skipped.Count > 10 ? ", …" : string.Empty) + "): their cash flows are already net of the pool's assumed defaults and recoveries.");
        }
        // Any mode other than "None" (case-insensitive) counts as configured. Without the Solvency
        // II overlay a distribution cannot be sized, so a warning and a note explain why none is
        // paid.
        if (!scenario.CapitalManagementMode.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            if (!projectSolvencyIi)
                package.Warnings.Add("Capital distributions are configured but cannot run. Enable the Solvency II projection overlay.");
            package.Notes.Add(projectSolvencyIi
                ? $"Capital management is active: '{scenario.CapitalManagementMode}', target ALVIRIO solvency ratio {scenario.TargetSolvencyRatio:P1}, payout ratio {scenario.CapitalDistributionPayoutRatio:P0}. Each distribution is based on opening projected eligible own funds and SCR and is paid during the following step."
                : "Capital-management mode '" + scenario.CapitalManagementMode + "' is configured but cannot distribute capital because the Solvency II projection overlay is disabled.");
        }
        // The tolerances keep the note out of runs whose linked pool is empty or rounds to zero.
        if (linkedAssetValueAtStart > 1e-8 && linkedBelAtStart > 1e-8)
            package.Notes.Add($"Policyholder-linked pool is modelled separately from shareholder BRATEDOR: T0 linked assets {linkedAssetValueAtStart:N0}, linked BEL {linkedBelAtStart:N0}, BEL/assets ratio {startRatio:P3}. Linked benefits are funded directly from linked assets.");
        if (startRatio > 1e-12)
        {
            // Warns when the opening ratio is outside 80%–120%. For example, 0.75 or 1.25 triggers
            // it, while 0.95 does not.
            if (startRatio < 0.8 || startRatio > 1.2)
                package.Warnings.Add($"Policyholder-linked BEL/assets ratio {startRatio:P1} is far from 100%; the pass-through projection may be distorted. Check the asset/liability pool classification.");
        }
        // Linked liabilities with no linked assets leave startRatio at 0, so their benefits fall
        // entirely on shareholder cash in the roll-forward.
        if (linkedLiabilityIds.Count > 0 && linkedAssetValueAtStart <= 1e-8)
            package.Warnings.Add("Unit-linked liabilities are present but no asset is in the unit-linked pool: their benefits are paid from shareholder cash. Name the backing assets as unit-linked (or policyholder-linked / separate account) to link them.");
        if (scenario.ScaleOperatingAssetsWithBel)
            package.Notes.Add("Operating assets / receivables / DTA are excluded from shareholder BRATEDOR and scale with the non-linked BEL run-off (measured on the curve of the current date) instead of earning an investment return.");
        package.Notes.Add(scenario.ReinvestmentEnabled
            ? "Reinvestment is ON: shareholder cash surplus/deficit is rebalanced through the scenario BRATEDOR using the existing purchase/sale rules. Purchases enter the portfolio at the scenario market level of their purchase date (fixed income at the current path spread) and then take only later market-path moves."
            : "Reinvestment is OFF: no shareholder BRATEDOR purchases or rebalancing trades are made. The accumulated reporting-currency bank surplus/deficit is carried forward; its opening balance earns/pays the projected money-market RFR over each step. Intra-step cashflows are treated as settling at the step end, so only the opening bank balance earns/pays interest during that step.");
        package.Notes.Add("Liability cash flows are the opening best-estimate projection rolled forward: cash flows paid are dropped and the remaining ones are revalued on each date's projected curve. The assumptions behind them (mortality, lapse, expenses, inflation) are those of the opening date.");
        if (projectSolvencyIi && opening.LiabilityBasis.StressResponses.Count > 0)
            package.Notes.Add($"At later dates the Solvency II interest shocks keep each liability's opening cash-flow response (dynamic lapse, supplied shocked schedules), read at the same time from the shock ({opening.LiabilityBasis.StressResponses.Count:N0} liabilities).");
        if (projectSolvencyIi && opening.LiabilityBasis.UnmatchedShockedSchedules.Count > 0)
            package.Warnings.Add("Supplied shocked schedules have rows on dates without a Base cash flow (" + string.Join(", ", opening.LiabilityBasis.UnmatchedShockedSchedules.Take(5)) + (opening.LiabilityBasis.UnmatchedShockedSchedules.Count > 5 ? ", …" : string.Empty) + "): at later dates their Solvency II shocks discount the Base cash flows only.");
        if (opening.LiabilityBasis.ComponentProjections.Count > 0 && (projectSolvencyIi || projectIcs))
            package.Notes.Add($"Liabilities on insurance component terms ({opening.LiabilityBasis.ComponentProjections.Count:N0}) are carried on their terms aged to each whole-year date when the aged terms reproduce the remaining cash flows, so their dynamic lapse and ICS valuation use their own model. At other dates they are carried on their remaining cash flows, with the ICS completeness of the opening model.");
        if (opening.BaseRun.Assets.Any(x => FixedIncomeDurations.PaysFloatingCoupons(opening.BaseRun, x)))
            package.Notes.Add("Floating-rate fixed-income coupons are re-fixed from the projected market-swap curve, and at each date again under the Solvency II interest rate shocks; other existing optional/prepayment cashflow behaviour follows the T0 projected path.");
        if (opening.BaseRun.OtherLiabilities.Count > 0)
        {
            package.Notes.Add(scenario.UseOtherLiabilitySchedules
                ? "Other-liability projection schedules are active. Principal runoff/maturity and coupons are cash outflows; refinancing proceeds are cash inflows and newly issued refinancing is carried at par."
                : "Other-liability projection schedules are disabled for this scenario; Other Liabilities are carried at their T0 amounts with no projected coupon/principal cashflows.");
            // A bullet or refinancing liability with no maturity date has no repayment to project.
            // The warning is only raised when schedules are in use.
            if (scenario.UseOtherLiabilitySchedules && opening.BaseRun.OtherLiabilities.Any(x => (x.ProjectionTreatment.Equals("Bullet maturity", StringComparison.OrdinalIgnoreCase) || x.ProjectionTreatment.Equals("Refinance at maturity", StringComparison.OrdinalIgnoreCase)) && !x.MaturityDate.HasValue))
                package.Warnings.Add("Supply maturity dates for bullet or refinancing liabilities; they are currently carried without repayment.");
        }
        if (scenario.ProjectionTaxRate > 0)
            package.Notes.Add($"Tax on projected profit is active at {scenario.ProjectionTaxRate:P1}: at each date the change in net assets since the previous date (plus any distribution paid) is taxed and the tax is paid from the bank account; losses are carried forward against later profits and no tax is refunded. This is a market-value approximation, not a tax computation.");
        if (scenario.NewBusinessAnnualPremium > 0)
            package.Notes.Add($"New business is active: {scenario.NewBusinessAnnualPremium:N0} premium a year, best estimate at issue = premium × (1 + {scenario.NewBusinessStrain:P1}), paid as a level annual benefit over {scenario.NewBusinessTermYears} years and run off with the other liabilities. In the US NAIC projection it adds a statutory reserve of its remaining benefits on the opening curve × (1 + the reserve margin).");
        // Preset-specific notes are chosen by the scenario id, compared case-insensitively.
        if (scenario.ScenarioId.Equals("PRA_LIST_2025_CORE", StringComparison.OrdinalIgnoreCase))
        {
            package.Notes.Add("PRA LIST 2025 core preset: 0.0Y / 0.5Y / 1.0Y are viewing milestones for Stages 1 / 2 / 3. The PRA specifies each stage as an instantaneous stress to the 31-Dec-2024 Solvency UK balance sheet; do not interpret the milestone spacing as regulatory scenario timing.");
            package.Notes.Add("LIST 2025 coverage in this projection: nominal RFR, equity/property levels, rating-banded spreads, default/recovery and blended downgrade/rebalancing are represented. Equity option volatility, real-rate/implied-inflation split, technical VA/SAECC treatment, ERM restructuring, liquidity/collateral constraints and discretionary management actions are not modelled.");
        }
        if (projectSolvencyIi)
        {
            var bridgeScaling = scenario.ScaleRegulatoryOwnFundsBridgeWithBalanceSheet
                ? "non-contractual own-funds bridge components scale with projected gross balance-sheet assets versus T0"
                : "non-contractual own-funds bridge components are held at T0 amounts by scenario choice";
            var subDebtTreatment = scenario.LinkQualifyingSubDebtToProjectedSubDebt
                ? "qualifying subordinated own funds follow the projected subordinated-liability balance"
                : "qualifying subordinated own funds follow the generic bridge scaling choice";
            package.Notes.Add($"Solvency II projection columns are an optional regulatory overlay: RM is rolled forward; SCR is recalculated on the projected state using T0 PIM anchors; {bridgeScaling}; {subDebtTreatment}; the best estimate in own funds keeps the Solvency II basis of the opening date (volatility or matching adjustment and any supplied time value of options and guarantees, run off with the best estimate).");
        }
        // Notes for regime components held at opening values are added here, from the overlay
        // flags just built.
        AddFrozenComponentNotes(package, run, overlays);
        if (icsEnabled)
            package.Notes.Add(projectIcs
                ? "ICS projection columns: the opening result at year 0 and, at later dates, the ICS prescribed capital requirement recalculated on the projected balance sheet (scenario setting 'Project ICS')."
                : "ICS projection columns report the opening ICS result only. Later projection rows are marked Unavailable unless the scenario setting 'Project ICS' is on.");

        // Both stay null unless the NAIC line-item projection applies and its opening result can
        // be built. The loop then falls back to _naicProjectionEngine.
        NaicLineItemProjection? naicLineItemProjection = null;
        Dictionary<string, double>? openingLiabilityPvs = null;
        if (projectNaic && NaicLineItemProjection.Applies(opening.BaseRun))
        {
            ReportProgress(progress, scenario, 0, 0, totalSteps, "Preparing US NAIC line-item projection", 0, 0, "");
            // The opening NAIC result is attempted once per opening state and shared across
            // scenarios. A recoverable failure is stored as a message and reported as a warning by
            // every scenario, rather than being retried.
            if (!opening.NaicOpeningAttempted)
            {
                opening.NaicOpeningAttempted = true;
                try
                {
                    var (usStatutoryRun, usStatutoryPackage) = SolvencyCalculationEngine.OtherRegimesBasis(opening.BaseRun, opening.SolvencyIiBasePackage ?? opening.BasePackage, false);
                    opening.NaicOpening = NaicLineItemProjection.Create(usStatutoryRun, usStatutoryPackage);
                }
                catch (Exception exception) when (NaicLineItemProjection.IsRecoverable(exception))
                {
                    opening.NaicOpening = null;
                    opening.NaicOpeningError = exception.Message;
                }
            }
            if (opening.NaicOpening != null)
            {
                // Each scenario works on the result of Fork, not on opening.NaicOpening itself,
                // because the projection rolls it forward.
                naicLineItemProjection = opening.NaicOpening.Fork();
                // Records each liability's statutory PV at the valuation date. NAIC reserves at
                // later dates are run off against these opening values.
                openingLiabilityPvs = cashflowsByLiability.ToDictionary(
                    pair => pair.Key,
                    pair => StatutoryLiabilityPv(surface, pair.Value, opening.BaseRun.ValuationDate.Date),
                    StringComparer.OrdinalIgnoreCase);
            }
            else
                package.Warnings.Add("The US NAIC line-item projection could not be prepared (" + opening.NaicOpeningError + "); NAIC projection rows are reported from the opening result only.");
        }

        if (projectNaic)
        {
            if (naicLineItemProjection != null)
            {
                var formulaType = NaicRbcFormulaTypes.Display(naicLineItemProjection.OpeningPackage.Summary.FormulaType);
                package.Notes.Add(!naicLineItemProjection.ProjectFutureDates
                    ? $"US NAIC projection reports the opening {formulaType} result only; future-date recalculation is switched off on the NAIC tab."
                    : $"US NAIC projection recalculates the {formulaType} RBC at every projection date from the projected positions and liabilities, using the built-in {naicLineItemProjection.OpeningPackage.Summary.FormulaYear} factors held fixed. Bonds with known cash flows are carried at amortised cost at their book yield, other opening holdings keep their statutory-to-market ratio and other purchases are carried at their projected value; the AVR and IMR are rolled forward from realised gains, credit losses, contributions and amortisation; statutory reserves, net amount at risk and premiums run off with each liability's remaining cash flows discounted on the opening curve (they do not move with market rates), new business adds a reserve of its best estimate × (1 + the reserve margin), and other NAIC tab entity amounts are {(naicLineItemProjection.EntityItemProjection == NaicEntityItemProjection.HoldOpeningAmount ? "held at their opening amounts" : "scaled with admitted assets")}.");
                if (naicLineItemProjection.ProjectFutureDates)
                    package.Warnings.Add("US NAIC AVR and IMR roll-forward uses built-in approximations for the AVR basic-contribution and maximum-reserve factors and the IMR amortisation rule; replace them in the NAIC tab factor overrides (keys starting 'L-AVR-' and 'L-IMR-').");
            }
            else
                package.Notes.Add(naicSettings == null
                    ? "US NAIC projection is enabled but its formula settings are missing. Projection rows will remain Partial until a formula type, year and factor pack are selected."
                    : $"US NAIC projection uses the opening {NaicRbcFormulaTypes.Display(naicSettings.FormulaType)} annual result and the pinned {naicSettings.FormulaYear} formula constants. Every later scenario/year requires a sourced projected US SAP ledger with independent controls plus the selected formula family's sourced components and capital assumptions. Shared market values and other-regime capital measures are never substituted for statutory assumptions.");
        }
        // Dates run from the valuation date in steps of stepMonths, with the last date forced to
        // valuation + ProjectionYears. For example, 5 years in 7-month steps gives months 0, 7, …,
        // 56 and then 60 instead of 63. Distinct removes coincident dates (0 years gives one
        // date), so dates.Count can be below totalSteps + 1.
        var dates = Enumerable.Range(0, totalSteps + 1).Select(i => i == totalSteps ? opening.BaseRun.ValuationDate.Date.AddYears(scenario.ProjectionYears) : opening.BaseRun.ValuationDate.Date.AddMonths(i * stepMonths)).Distinct().OrderBy(x => x).ToList();
        // The bank balance holds only the accumulated cash surplus or deficit, not opening
        // holdings, so it starts at zero. It is carried from each date to the next and split into
        // an asset or a liability when reported.
        var bankBalance = 0d;
        AddCurveAuditRows(package, surface, opening.BaseRun, scenario, dates);

        // The opening allocation audit is written at step 0, with zero purchases and sales.
        AddAllocationAudit(package, surface, scenario, positions, buckets, opening.BaseRun.ValuationDate.Date, 0, 0, 0);
        var marketEntryContext = new MarketEntryContext(run, scenario);
        // The statutory reserve ledger exists only when NAIC future dates are projected. Market
        // default events reach it through creditHistoryOnDefault; otherwise the callback is null.
        var statutoryReserveLedger = naicLineItemProjection != null && naicLineItemProjection.ProjectFutureDates ? new StatutoryReserveLedger(naicLineItemProjection, surface) : null;
        Action<ProjectionMarketScenarioEngine.DefaultEvent>? creditHistoryOnDefault = statutoryReserveLedger == null ? null : statutoryReserveLedger.RecordDefault;
        // Remaining bond life at the valuation date is measured once. NAIC line-item population
        // reads it at every date.
        var remainingLifeAtStart = BondRemainingLife(positions, surface, opening.BaseRun.ValuationDate.Date);
        // The tax rate is clamped to [0, 1]: 1.5 becomes 1 and −0.1 becomes 0, which switches tax
        // off.
        var taxRate = Math.Clamp(scenario.ProjectionTaxRate, 0, 1);
        var taxState = new ProjectedTaxState();
        // The Solvency II best estimate keeps the opening discount basis (volatility or matching
        // adjustment) and runs off any supplied time value of options and guarantees with it.
        var solvencyIiDiscountBasis = overlays.SolvencyIi ? new SolvencyIiDiscountBasis(run) : null;
        BermudaBscrCalculationPackage? openingBermudaBscr = null;
        var openingBermudaBscrError = string.Empty;
        // Bermuda follows the same compute-once pattern as the other regimes. Only the listed
        // exception types are caught and stored as a message; any other exception ends the
        // scenario.
        if (bermudaEnabled)
        {
            if (!opening.BermudaOpeningAttempted)
            {
                opening.BermudaOpeningAttempted = true;
                try { opening.BermudaOpening = _valuationEngine.CalculateBermudaBscr(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or KeyNotFoundException or ArithmeticException)
                {
                    opening.BermudaOpening = null;
                    opening.BermudaOpeningError = exception.Message;
                }
            }

            // A reused opening state brings back both the earlier result and its error message, so
            // the warning below repeats for each scenario.
            openingBermudaBscr = opening.BermudaOpening;
            openingBermudaBscrError = opening.BermudaOpeningError;
        }

        LicatCalculationPackage? openingLicat = null;
        // LICAT opening uses the Solvency II package when there is one, otherwise the base
        // package, and is attempted once per opening state. Failures matched by
        // IsRegimeCalculationFailure become an error message and a null result.
        if (projectLicatRegime)
        {
            if (!opening.LicatOpeningAttempted)
            {
                opening.LicatOpeningAttempted = true;
                try { opening.LicatOpening = _valuationEngine.CalculateLicat(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.LicatOpening = null;
                    opening.LicatOpeningError = exception.Message;
                }
            }

            openingLicat = opening.LicatOpening;
        }

        MctCalculationPackage? openingMct = null;
        // MCT opening, computed once and cached like LICAT. Any failure that the filter does not
        // match propagates out of the scenario.
        if (projectMct)
        {
            if (!opening.MctOpeningAttempted)
            {
                opening.MctOpeningAttempted = true;
                try { opening.MctOpening = _valuationEngine.CalculateMct(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.MctOpening = null;
                    opening.MctOpeningError = exception.Message;
                }
            }

            openingMct = opening.MctOpening;
        }

        CrossCalculationPackage? openingCross = null;
        // C-ROSS opening, computed once and cached in the same way.
        if (projectCross)
        {
            if (!opening.CrossOpeningAttempted)
            {
                opening.CrossOpeningAttempted = true;
                try { opening.CrossOpening = _valuationEngine.CalculateCross(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.CrossOpening = null;
                    opening.CrossOpeningError = exception.Message;
                }
            }

            openingCross = opening.CrossOpening;
        }

        LagicCalculationPackage? openingLagic = null;
        // LAGIC opening, computed once and cached in the same way.
        if (projectLagic)
        {
            if (!opening.LagicOpeningAttempted)
            {
                opening.LagicOpeningAttempted = true;
                try { opening.LagicOpening = _valuationEngine.CalculateLagic(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.LagicOpening = null;
                    opening.LagicOpeningError = exception.Message;
                }
            }

            openingLagic = opening.LagicOpening;
        }

        HkRbcCalculationPackage? openingHkRbc = null;
        // HK RBC opening, computed once and cached in the same way.
        if (projectHkRbc)
        {
            if (!opening.HkRbcOpeningAttempted)
            {
                opening.HkRbcOpeningAttempted = true;
                try { opening.HkRbcOpening = _valuationEngine.CalculateHkRbc(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.HkRbcOpening = null;
                    opening.HkRbcOpeningError = exception.Message;
                }
            }

            openingHkRbc = opening.HkRbcOpening;
        }

        SgRbcCalculationPackage? openingSgRbc = null;
        // SG RBC opening, computed once and cached in the same way.
        if (projectSgRbc)
        {
            if (!opening.SgRbcOpeningAttempted)
            {
                opening.SgRbcOpeningAttempted = true;
                try { opening.SgRbcOpening = _valuationEngine.CalculateSgRbc(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.SgRbcOpening = null;
                    opening.SgRbcOpeningError = exception.Message;
                }
            }

            openingSgRbc = opening.SgRbcOpening;
        }

        SstCalculationPackage? openingSst = null;
        // SST opening also takes the run's scenario simulations; it is computed once and cached in
        // the same way.
        if (projectSst)
        {
            if (!opening.SstOpeningAttempted)
            {
                opening.SstOpeningAttempted = true;
                try { opening.SstOpening = _valuationEngine.CalculateSst(run, opening.SolvencyIiBasePackage ?? opening.BasePackage, SolvencyCalculationEngine.SstScenarioSimulations(run)); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.SstOpening = null;
                    opening.SstOpeningError = exception.Message;
                }
            }

            openingSst = opening.SstOpening;
        }

        SamCalculationPackage? openingSam = null;
        // SAM opening, computed once and cached in the same way.
        if (projectSam)
        {
            if (!opening.SamOpeningAttempted)
            {
                opening.SamOpeningAttempted = true;
                try { opening.SamOpening = _valuationEngine.CalculateSam(run, opening.SolvencyIiBasePackage ?? opening.BasePackage); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.SamOpening = null;
                    opening.SamOpeningError = exception.Message;
                }
            }

            openingSam = opening.SamOpening;
        }

        SandPCalculationPackage? openingSandP = null;
        // S&P must come after the other regimes, because its basis carries their opening results.
        // A regime that is disabled or failed is given an empty package instead of null.
        if (projectSandP)
        {
            if (!opening.SandPOpeningAttempted)
            {
                opening.SandPOpeningAttempted = true;
                // The regime fields are assigned on the ShallowCopy result rather than on the
                // opening package that other scenarios read.
                var sandPBasis = (opening.SolvencyIiBasePackage ?? opening.BasePackage).ShallowCopy();
                sandPBasis.BermudaBscr = openingBermudaBscr ?? new BermudaBscrCalculationPackage();
                sandPBasis.Licat = openingLicat ?? new LicatCalculationPackage();
                sandPBasis.Mct = openingMct ?? new MctCalculationPackage();
                sandPBasis.Cross = openingCross ?? new CrossCalculationPackage();
                sandPBasis.Lagic = openingLagic ?? new LagicCalculationPackage();
                sandPBasis.HkRbc = openingHkRbc ?? new HkRbcCalculationPackage();
                sandPBasis.SgRbc = openingSgRbc ?? new SgRbcCalculationPackage();
                sandPBasis.Sst = openingSst ?? new SstCalculationPackage();
                sandPBasis.Sam = openingSam ?? new SamCalculationPackage();
                // ICS and NAIC are taken from opening.BasePackage even when the Solvency II
                // package supplies the rest of the basis.
                sandPBasis.InsuranceCapitalStandard = opening.BasePackage.InsuranceCapitalStandard;
                sandPBasis.NaicRiskBasedCapital = opening.BasePackage.NaicRiskBasedCapital;
                try { opening.SandPOpening = _valuationEngine.CalculateSandP(run, opening.SolvencyIiBasePackage ?? opening.BasePackage, sandPBasis); }
                catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
                {
                    opening.SandPOpening = null;
                    opening.SandPOpeningError = exception.Message;
                }
            }

            openingSandP = opening.SandPOpening;
        }

        // Keyed by regime name, case-insensitively. The closing warnings read Step as the number
        // of dates that failed and Reason as the first failure message.
        var regimeFailureCounts = new Dictionary<string, (int Step, string Reason)>(StringComparer.OrdinalIgnoreCase);
        // Each warning needs the regime on, a null result and a stored error message. A null
        // result with no message produces no warning.
        if (projectLicatRegime && openingLicat == null && !string.IsNullOrWhiteSpace(opening.LicatOpeningError))
            package.Warnings.Add("The opening LICAT result could not be calculated (" + opening.LicatOpeningError + "); the year-0 LICAT result is blank.");
        if (projectMct && openingMct == null && !string.IsNullOrWhiteSpace(opening.MctOpeningError))
            package.Warnings.Add("The opening MCT result could not be calculated (" + opening.MctOpeningError + "); the year-0 MCT result is blank.");
        if (projectCross && openingCross == null && !string.IsNullOrWhiteSpace(opening.CrossOpeningError))
            package.Warnings.Add("The opening C-ROSS result could not be calculated (" + opening.CrossOpeningError + "); the year-0 C-ROSS result is blank.");
        if (projectLagic && openingLagic == null && !string.IsNullOrWhiteSpace(opening.LagicOpeningError))
            package.Warnings.Add("The opening LAGIC result could not be calculated (" + opening.LagicOpeningError + "); the year-0 LAGIC result is blank.");
        if (projectHkRbc && openingHkRbc == null && !string.IsNullOrWhiteSpace(opening.HkRbcOpeningError))
            package.Warnings.Add("The opening HK RBC result could not be calculated (" + opening.HkRbcOpeningError + "); the year-0 HK RBC result is blank.");
        if (projectSgRbc && openingSgRbc == null && !string.IsNullOrWhiteSpace(opening.SgRbcOpeningError))
            package.Warnings.Add("The opening SG RBC 2 result could not be calculated (" + opening.SgRbcOpeningError + "); the year-0 SG RBC 2 result is blank.");
        if (projectSst && openingSst == null && !string.IsNullOrWhiteSpace(opening.SstOpeningError))
            package.Warnings.Add("The opening Swiss SST result could not be calculated (" + opening.SstOpeningError + "); the year-0 SST result is blank.");
        if (projectSam && openingSam == null && !string.IsNullOrWhiteSpace(opening.SamOpeningError))
            package.Warnings.Add("The opening SAM result could not be calculated (" + opening.SamOpeningError + "); the year-0 SAM result is blank.");
        if (projectSandP && openingSandP == null && !string.IsNullOrWhiteSpace(opening.SandPOpeningError))
            package.Warnings.Add("The opening S&P result could not be calculated (" + opening.SandPOpeningError + "); the year-0 S&P result is blank.");
        if (bermudaEnabled && openingBermudaBscr == null && !string.IsNullOrWhiteSpace(openingBermudaBscrError))
            package.Warnings.Add("The opening Bermuda result could not be calculated (" + openingBermudaBscrError + "); the year-0 Bermuda result is blank.");

        // Each pass values the balance sheet at dates[step] and then, except on the last date,
        // rolls cash flows and returns forward to dates[step + 1].
        for (var step = 0; step < dates.Count; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var asOf = dates[step];
            var year = ProjectionYear(opening.BaseRun.ValuationDate, asOf);
            ReportProgress(progress, scenario, year, step, totalSteps, step == 0 ? "Valuing opening projected balance sheet" : "Valuing projected balance sheet", 0, 0, "");
            // The ledger is moved to this date before any valuation, so defaults recorded by the
            // market scenario below are booked against it.
            statutoryReserveLedger?.At(asOf);
            // Look-through funds are revalued for curve moves before the market scenario paths act
            // on the positions.
            var assetMoveBp = RevalueFundsForCurveMoves(positions, surface, asOf);
            var markets = ProjectionMarketScenarioEngine.ApplyToProjectionPositions(run, scenario, positions, asOf, creditHistoryOnDefault);
            // Recovery cash from credit events goes into the bank before tax and net assets are
            // measured, so it counts at this date.
            bankBalance += markets.CreditRecoveryCash;
            var assets = positions.Sum(x => x.Value(surface, asOf));
            var derivativeAssets = derivatives.Sum(x => x.Value(surface, asOf));
            var financingAssets = financingTransactions.Sum(x => x.Value(surface, asOf));
            var linkedAssets = positions.Where(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool)).Sum(x => Math.Max(0, x.Value(surface, asOf)));
            // Linked BEL follows the linked assets at the opening ratio. For example, linked
            // assets of 1,100 with startRatio 0.95 give 1,045. With ratio 0, the PV of the
            // linked-pool cash flows is used instead.
            var linkedBel = startRatio > 0 ? linkedAssets * startRatio : LiabilityPv(surface, liabilityCashflows, asOf, "Unit-linked / separate account", null, null, false);
            // BEL is the PV of non-linked cash flows plus the linked BEL; reinsurance recoverables
            // are the same PV with the reinsurance flag set.
            var pointInTimeBel = LiabilityPv(surface, liabilityCashflows, asOf, null, "Unit-linked / separate account", null, false) + linkedBel;
            var reinsuranceRecoverables = LiabilityPv(surface, liabilityCashflows, asOf, null, "Unit-linked / separate account", null, true);
            var otherLiabilityValue = otherLiabilities.Sum(x => x.ValueReporting);
            var prior = package.Years.LastOrDefault();
            var projectedProfitBeforeTax = 0d;
            var taxCharge = 0d;
            // Tax applies from the second date onward. Profit is the change in net assets since
            // the prior date, plus the distribution paid in between so that it does not count as a
            // loss. For example, prior net 1,000, distribution 50 and current net 1,020 give 70 of
            // profit.
            if (prior != null && taxRate > 0)
            {
                projectedProfitBeforeTax = assets + bankBalance + derivativeAssets + financingAssets + reinsuranceRecoverables - pointInTimeBel - otherLiabilityValue - prior.NetAssets + prior.CapitalDistribution;
                taxCharge = taxState.Charge(projectedProfitBeforeTax, taxRate);
                // Tax is paid from the bank before the balance is split below, so it lowers this
                // date's net assets.
                bankBalance -= taxCharge;
            }
            // A positive bank balance is reported as an asset and a negative one as an other
            // liability. For example, −200 adds 0 to physical assets and 200 to other liabilities.
            // Derivatives and financing are split by sign in the same way.
            var physicalAssets = assets + Math.Max(0, bankBalance);
            var otherLiabilitiesTotal = otherLiabilityValue + Math.Max(0, -bankBalance);
            var derivativeAssetValue = Math.Max(0, derivativeAssets);
            var derivativeLiabilityValue = Math.Max(0, -derivativeAssets);
            var financingAssetValue = Math.Max(0, financingAssets);
            var financingLiabilityValue = Math.Max(0, -financingAssets);
            // OpeningBankBalance is the balance after this date's tax. TaxLossCarriedForward is
            // read after Charge has updated it.
            var yearResult = new ProjectionScenarioYearResult { ScenarioId = scenario.ScenarioId, ScenarioName = scenario.Name, Step = step, ProjectionYear = year, ProjectionDate = asOf, PhysicalAssets = physicalAssets, DerivativeAssets = derivativeAssetValue, FinancingAssets = financingAssetValue, ReinsuranceRecoverables = reinsuranceRecoverables, TotalAssets = physicalAssets + derivativeAssetValue + financingAssetValue + reinsuranceRecoverables, BestEstimateLiabilities = pointInTimeBel, OtherLiabilities = otherLiabilitiesTotal, DerivativeLiabilities = derivativeLiabilityValue, FinancingLiabilities = financingLiabilityValue, TotalLiabilities = pointInTimeBel + otherLiabilitiesTotal + derivativeLiabilityValue + financingLiabilityValue, PolicyholderLinkedAssets = linkedAssets, PolicyholderLinkedBel = linkedBel, OpeningBankBalance = bankBalance, ProjectedProfitBeforeTax = projectedProfitBeforeTax, TaxOnProjectedProfit = taxCharge, TaxLossCarriedForward = taxState.LossCarriedForward };
            yearResult.NetAssets = yearResult.TotalAssets - yearResult.TotalLiabilities;
            PopulateFixedIncomeMetrics(yearResult, positions, surface, asOf);
            yearResult.ProjectedFundCurveRevaluation = assetMoveBp;
            if (Math.Abs(assetMoveBp) > 1e-6)
                yearResult.Notes = AppendProjectionNote(yearResult.Notes, $"Funds revalued for the scenario's curve moves through their look-through: {assetMoveBp:N0}");

            CalculationPackage? recalcPackage = null;
            var recalcError = string.Empty;
            // Year 0 reports the opening Solvency II summary; no regime is recalculated at step 0.
            if (step == 0)
            {
                if (overlays.SolvencyIi)
                    PopulateProjectedSolvencyIiMetrics(yearResult, null, solvencyIiSummary, run, otherLiabilities, scenario, 0, 0);
            }
            else if (overlays.Any)
            {
                ReportProgress(progress, scenario, year, step, totalSteps, overlays.SolvencyIi ? "Recalculating projected ALVIRIO SCR" : "Recalculating projected regulatory capital", 0, 0, "");
                var weightedSpreadShockBp = markets.WeightedSpreadShockBp;
                try
                {
                    // Recalculates every active regime on the projected state in a single call.
                    // Failures of individual regimes come back in RegimeFailures; each becomes a
                    // row note and is counted.
                    recalcPackage = CalculateProjectedRegulatoryPackage(
                        EnsureRegulatoryTemplate(opening), run, surface, positions, liabilityCashflows,
                        otherLiabilities, asOf, bankBalance, yearResult,
                        opening.BasePackage.Summary.BestEstimateLiabilities, overlays, weightedSpreadShockBp,
                        solvencyIiSummary ?? opening.BasePackage.Summary, progress, scenario, year, step, totalSteps, cancellationToken,
                        opening.LiabilityBasis);
                    foreach (var regimeFailure in recalcPackage.RegimeFailures)
                    {
                        yearResult.Notes = AppendProjectionNote(yearResult.Notes, regimeFailure.Key + " not recalculated at this date: " + regimeFailure.Value);
                        CountRegimeFailure(regimeFailureCounts, regimeFailure.Key, regimeFailure.Value);
                    }
                }
                catch (Exception regimeException) when (!overlays.SolvencyIi && SolvencyCalculationEngine.IsRegimeCalculationFailure(regimeException))
                {
                    recalcError = regimeException.Message;
                    if (overlays.Ics) CountRegimeFailure(regimeFailureCounts, "ICS", regimeException.Message);
                    if (overlays.Bermuda) CountRegimeFailure(regimeFailureCounts, "Bermuda", regimeException.Message);
                    if (overlays.Licat) CountRegimeFailure(regimeFailureCounts, "LICAT", regimeException.Message);
                    if (overlays.Mct) CountRegimeFailure(regimeFailureCounts, "MCT", regimeException.Message);
                    if (overlays.Cross) CountRegimeFailure(regimeFailureCounts, "CROSS", regimeException.Message);
                    if (overlays.Lagic) CountRegimeFailure(regimeFailureCounts, "LAGIC", regimeException.Message);
                    if (overlays.HkRbc) CountRegimeFailure(regimeFailureCounts, "HKRBC", regimeException.Message);
                    if (overlays.SgRbc) CountRegimeFailure(regimeFailureCounts, "SGRBC", regimeException.Message);
                    if (overlays.Sst) CountRegimeFailure(regimeFailureCounts, "SST", regimeException.Message);
                    if (overlays.Sam) CountRegimeFailure(regimeFailureCounts, "SAM", regimeException.Message);
                    if (overlays.SandP) CountRegimeFailure(regimeFailureCounts, "S&P", regimeException.Message);
                }

                if (overlays.SolvencyIi && recalcPackage != null)
                {
                    // Adds the opening discount-basis effect to the Solvency II best estimate,
                    // using the linked ratios and this date's spread shock.
                    var pvDiscountAdjustment = solvencyIiDiscountBasis == null ? 0d : SolvencyIiDiscountBasisAdjustment(solvencyIiDiscountBasis, surface, liabilityCashflows, asOf, weightedSpreadShockBp, linkedAssets, startRatio, snapshotRatio);
                    PopulateProjectedSolvencyIiMetrics(yearResult, recalcPackage, solvencyIiSummary, run, otherLiabilities, scenario, pvDiscountAdjustment, weightedSpreadShockBp);
                }
            }

            // A missing failure key gives null and falls back to recalcError, which is empty
            // unless the whole call failed. An empty error selects the recalculated package.
            var icsError = recalcPackage?.RegimeFailures.GetValueOrDefault("ICS") ?? recalcError;
            var bermudaError = recalcPackage?.RegimeFailures.GetValueOrDefault("Bermuda") ?? recalcError;
            // ICS is recalculated only at later dates with 'Project ICS' on. Otherwise only its
            // opening coverage is reported.
            if (projectIcs && step > 0)
                PopulateProjectedIcs(yearResult, opening.BasePackage.InsuranceCapitalStandard, recalcPackage?.InsuranceCapitalStandard, package.Years.FirstOrDefault(), icsError, IcsGovernedInputs.SuppliedChargeProblems(run));
            else
                PopulateIcsProjectionCoverage(yearResult, icsEnabled, opening.BasePackage.InsuranceCapitalStandard);

            // At step 0 each regime column takes the cached opening result and opening error. At
            // later dates it takes the recalculated package, or null when that regime failed.
            PopulateBermudaProjection(yearResult, bermudaEnabled, projectBermuda, step == 0 ? openingBermudaBscr : string.IsNullOrEmpty(bermudaError) ? recalcPackage?.BermudaBscr : null,
                step == 0 ? openingBermudaBscrError : bermudaError, openingBermudaBscr, package.Years.FirstOrDefault());

            var licatError = recalcPackage?.RegimeFailures.GetValueOrDefault("LICAT") ?? recalcError;
            var mctError = recalcPackage?.RegimeFailures.GetValueOrDefault("MCT") ?? recalcError;
            PopulateLicatProjection(yearResult, projectLicatRegime, projectLicat, step == 0 ? openingLicat : string.IsNullOrEmpty(licatError) ? recalcPackage?.Licat : null,
                step == 0 ? opening.LicatOpeningError : licatError);
            PopulateMctProjection(yearResult, projectMct, projectMctRegime, step == 0 ? openingMct : string.IsNullOrEmpty(mctError) ? recalcPackage?.Mct : null,
                step == 0 ? opening.MctOpeningError : mctError);
            var crossError = recalcPackage?.RegimeFailures.GetValueOrDefault("CROSS") ?? recalcError;
            PopulateCrossProjection(yearResult, projectCross, projectCrossRegime, step == 0 ? openingCross : string.IsNullOrEmpty(crossError) ? recalcPackage?.Cross : null,
                step == 0 ? opening.CrossOpeningError : crossError);
            var lagicError = recalcPackage?.RegimeFailures.GetValueOrDefault("LAGIC") ?? recalcError;
            PopulateLagicProjection(yearResult, projectLagic, projectLagicRegime, step == 0 ? openingLagic : string.IsNullOrEmpty(lagicError) ? recalcPackage?.Lagic : null,
                step == 0 ? opening.LagicOpeningError : lagicError);
            var hkRbcError = recalcPackage?.RegimeFailures.GetValueOrDefault("HKRBC") ?? recalcError;
            PopulateHkRbcProjection(yearResult, projectHkRbc, projectHkRbcRegime, step == 0 ? openingHkRbc : string.IsNullOrEmpty(hkRbcError) ? recalcPackage?.HkRbc : null,
                step == 0 ? opening.HkRbcOpeningError : hkRbcError);
            var sgRbcError = recalcPackage?.RegimeFailures.GetValueOrDefault("SGRBC") ?? recalcError;
            PopulateSgRbcProjection(yearResult, projectSgRbc, projectSgRbcRegime, step == 0 ? openingSgRbc : string.IsNullOrEmpty(sgRbcError) ? recalcPackage?.SgRbc : null,
                step == 0 ? opening.SgRbcOpeningError : sgRbcError);
            var sstError = recalcPackage?.RegimeFailures.GetValueOrDefault("SST") ?? recalcError;
            PopulateSstProjection(yearResult, projectSst, projectSstRegime, step == 0 ? openingSst : string.IsNullOrEmpty(sstError) ? recalcPackage?.Sst : null,
                step == 0 ? opening.SstOpeningError : sstError);
            var samError = recalcPackage?.RegimeFailures.GetValueOrDefault("SAM") ?? recalcError;
            PopulateSamProjection(yearResult, projectSam, projectSamRegime, step == 0 ? openingSam : string.IsNullOrEmpty(samError) ? recalcPackage?.Sam : null,
                step == 0 ? opening.SamOpeningError : samError);
            var sAndPError = recalcPackage?.RegimeFailures.GetValueOrDefault("S&P") ?? recalcError;
            PopulateSandPProjection(yearResult, run, projectSandP, projectSandPRegime, step == 0 ? openingSandP : string.IsNullOrEmpty(sAndPError) ? recalcPackage?.SandP : null,
                step == 0 ? opening.SandPOpeningError : sAndPError);
            // With an active line-item projection NAIC is rolled forward here, including reserves
            // and the linked BEL ratio to the opening amount. Otherwise the separate NAIC engine
            // fills the package's NAIC tables from the opening result.
            if (naicLineItemProjection != null)
            {
                if (step > 0 && naicLineItemProjection.ProjectFutureDates)
                    ReportProgress(progress, scenario, year, step, totalSteps, "Recalculating projected US NAIC RBC", 0, 0, "");
                double? linkedBelRatio = linkedBelAtStart > 1e-9 ? linkedBel / linkedBelAtStart : null;
                PopulateNaicLineItemProjection(
                    naicLineItemProjection, scenario, yearResult, package, positions, surface, asOf,
                    bankBalance, derivativeAssets, financingAssets, otherLiabilities, cashflowsByLiability,
                    openingLiabilityPvs, linkedBelRatio, statutoryReserveLedger, remainingLifeAtStart,
                    prior == null ? 0 : ProjectionYear(prior.ProjectionDate, asOf));
            }
            else
            {
                _naicProjectionEngine.Populate(
                    run, scenario, yearResult, opening.BasePackage.NaicRiskBasedCapital, package.NaicProjectionComponents, package.NaicProjectionFormulaComponents,
                    package.NaicProjectionStatutoryLines, package.NaicProjectionCapitalChanges, package.Years.LastOrDefault());
            }

            // Market-scenario impacts are written onto the row before it joins package.Years,
            // which the next date reads as prior.
            ProjectionMarketScenarioEngine.ApplyImpactToYearResult(yearResult, markets);
            package.Years.Add(yearResult);
            var nextDate = step < dates.Count - 1 ? (DateTime?)dates[step + 1] : null;
            // Line snapshots use the Solvency II opening package at step 0 and the recalculated
            // package at later dates, but only when Solvency II is projected.
            var linePackage = step == 0 ? solvencyIiBasePackage : overlays.SolvencyIi ? recalcPackage : null;

            // The returned opening lines are updated below by the credit-loss allowance, the
            // cash-flow loop and the return accrual for this step.
            var openingBalancesById = AddProjectionAssetLineSnapshot(package, scenario, positions, surface, asOf, bankBalance, linePackage);
            AddProjectionLiabilityLineSnapshot(package, scenario, opening.BaseRun, cashflowsByLiability, surface, asOf, nextDate, linkedBel, linkedBelAtStart, linePackage);

            foreach (var derivative in derivatives)
                foreach (var row in derivative.ValueByCurrency(surface, asOf, opening.BaseRun.ReportingCurrency))
                    package.DerivativeLines.Add(new ProjectionDerivativeLineResult { ScenarioId = scenario.ScenarioId, Step = step, ProjectionYear = year, ProjectionDate = asOf, DerivativeId = derivative.Id, Name = derivative.Name, FxOverlayId = derivative.FxOverlayId, Currency = row.Key, Value = row.Value });

            // Roll to the next date. Cashflows and money-market interest accrue over the step.
            if (step >= dates.Count - 1) { ReportProgress(progress, scenario, year, step, totalSteps, "Projection complete", 0, 0, ""); continue; }
            var next = dates[step + 1];
            ReportProgress(progress, scenario, year, step, totalSteps, "Applying credit loss and rolling cashflows", 0, 0, "");
            // The credit-loss allowance is charged before cash flows are collected, so the reduced
            // exposure also lowers the step's contractual cash flows.
            yearResult.FixedIncomeCreditLoss = ApplyFixedIncomeCreditLossAllowance(positions, surface, asOf, next, scenario.AnnualFixedIncomeCreditLossBp, openingBalancesById, statutoryReserveLedger);
            var assetCf = 0d;
            var linkedCf = 0d;
            foreach (var position in positions)
            {
                var paid = 0d;
                // Sums each position's cash flows over the step. Zero amounts are left out of the
                // line cash-flow table but still count in the sums.
                foreach (var (cashflowDate, cashflowAmount) in position.CashflowsBetween(surface, asOf, next))
                {
                    paid += cashflowAmount;
                    if (Math.Abs(cashflowAmount) > 1e-12)
                        package.LineCashflows.Add(new ProjectionLineCashflowResult { ScenarioId = scenario.ScenarioId, OwnerType = "Asset", OwnerId = position.Id, CashflowDate = cashflowDate, Amount = cashflowAmount });
                }

                assetCf += paid;
                if (ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool)) linkedCf += paid;
                if (openingBalancesById.TryGetValue(position.Id, out var openingLine)) openingLine.NextCashflow = paid;
            }

            // Linked asset cash flows are excluded from shareholder cash; they fund linked
            // benefits below.
            var shareholderAssetCf = assetCf - linkedCf;
            // Payments dated after asOf and up to and including next. A cash flow on a step
            // boundary is counted in the step that ends on it, never twice.
            var stepLiabilityCashflows = liabilityCashflows.Where(x => x.PaymentDate > asOf && x.PaymentDate <= next).ToList();
            var liabilityCf = stepLiabilityCashflows.Sum(x => x.LocalCashflow * x.Fx);
            var linkedLiabilityCf = stepLiabilityCashflows.Where(x => x.ProjectionPool.Equals("Unit-linked / separate account", StringComparison.OrdinalIgnoreCase)).Sum(x => x.LocalCashflow * x.Fx);
            foreach (var cf in stepLiabilityCashflows)
            {
                var amount = cf.LocalCashflow * cf.Fx;
                if (Math.Abs(amount) > 1e-12)
                    package.LineCashflows.Add(new ProjectionLineCashflowResult { ScenarioId = scenario.ScenarioId, OwnerType = "Liability", OwnerId = cf.LiabilityId, CashflowDate = cf.PaymentDate, Amount = amount });
            }

            // Linked benefits are funded from the linked assets at the opening BEL/assets ratio:
            // surplus linked cash stays in the linked pool, and only what the pool cannot fund
            // falls to shareholder cash.
            var linkedAssetsRequired = startRatio > 1e-12 ? linkedLiabilityCf / startRatio : linkedLiabilityCf;
            var linkedSurplus = Math.Max(0, linkedCf - linkedAssetsRequired);
            if (linkedSurplus > 1e-12) RetainPolicyholderLinkedSurplus(positions, surface, asOf, linkedSurplus, marketEntryContext);
            var linkedShortfall = Math.Max(0, linkedAssetsRequired - linkedCf);
            var linkedConsumed = ConsumePolicyholderLinkedAssets(positions, surface, asOf, linkedShortfall);
            var residualLinkedOutgo = Math.Max(0, linkedShortfall - linkedConsumed);
            var residualOutgo = startRatio > 1e-12 ? residualLinkedOutgo * startRatio : residualLinkedOutgo;
            // The reinsured share of non-linked payments is recovered in cash over the same step.
            var reinsuranceRecovery = stepLiabilityCashflows.Where(x => !x.ProjectionPool.Equals("Unit-linked / separate account", StringComparison.OrdinalIgnoreCase)).Sum(x => x.LocalCashflow * x.Fx * x.ReinsuranceShare);
            // Shareholder liability outgo is non-linked payments, plus unfunded linked outgo,
            // minus reinsurance recovery.
            var liabilityOutgo = liabilityCf - linkedLiabilityCf + residualOutgo - reinsuranceRecovery;
            var otherRefinancingProceeds = 0d;
            var otherOutgo = 0d;
            foreach (var other in otherLiabilities)
            {
                // Advance moves each other liability to the next date and returns its outgo and
                // any refinancing proceeds for the step.
                var otherStep = other.Advance(surface, asOf, next);
                otherOutgo += otherStep.Outgo;
                otherRefinancingProceeds += otherStep.RefinancingProceeds;
            }

            var derivativeCf = derivatives.Sum(x => x.CashflowBetween(surface, asOf, next));
            var financingCf = financingTransactions.Sum(x => x.CashflowBetween(surface, asOf, next));
            var starting = bankBalance;
            // The step length in years is floored at a small positive value, so the money-market
            // rate and the compounding below always get a positive term.
            var years = Math.Max(0.0027378507871321013, ProjectionYear(asOf, next));
            // The projected reporting-currency risk-free rate for this step is used as the
            // money-market rate.
            var moneyMarket = surface.ProjectedRfr(run.ReportingCurrency, year, years, out _);
            // Without reinvestment no trades are made, so the opening cash stays cash and earns
            // its money-market rate over the step.
            var interest = scenario.ReinvestmentEnabled ? 0d : starting * (Math.Pow(Math.Max(1e-8, 1 + moneyMarket), years) - 1);
            var stepCashMovement = shareholderAssetCf + derivativeCf + financingCf + otherRefinancingProceeds - liabilityOutgo - otherOutgo;
            // Net cash before operating-asset scaling, new business, distribution and rebalancing.
            var netCash = starting + interest + stepCashMovement;
            yearResult.AssetCashflow = assetCf;
            yearResult.PolicyholderLinkedAssetCashflow = linkedCf;
            // LiabilityOutgo is gross of the linked split and of reinsurance; the cash movement
            // above used the net shareholder outgo.
            yearResult.LiabilityOutgo = liabilityCf;
            yearResult.PolicyholderLinkedOutgo = linkedLiabilityCf;
            yearResult.ReinsuranceRecovery = reinsuranceRecovery;
            yearResult.OtherLiabilityOutgo = otherOutgo;
            yearResult.OtherLiabilityRefinancingProceeds = otherRefinancingProceeds;
            yearResult.DerivativeCashflow = derivativeCf;
            yearResult.FinancingCashflow = financingCf;
            yearResult.MoneyMarketRate = moneyMarket;
            yearResult.MoneyMarketInterest = interest;
            ReportProgress(progress, scenario, year, step, totalSteps, "Updating projected asset pools", 0, 0, "");
            // Positions with nothing left by the next date are dropped after their final cash
            // flows have been collected.
            RemoveExhaustedPositions(positions, next);
            // A rise in the operating-asset pool is paid from cash and a fall releases cash, hence
            // the subtraction.
            yearResult.OperatingAssetScaleChange = ScaleOperatingAssetPool(positions, scenario, surface, liabilityCashflows, asOf, next);
            netCash -= yearResult.OperatingAssetScaleChange;
            // New business adds its premium to cash now. Its benefit cash flows enter both
            // liability collections and run off from later dates.
            var newBusiness = WriteNewBusiness(scenario, surface, liabilityCashflows, cashflowsByLiability, opening.BaseRun.ReportingCurrency, asOf, next);
            yearResult.NewBusinessPremium = newBusiness.Premium;
            yearResult.NewBusinessBel = newBusiness.Bel;
            netCash += newBusiness.Premium;
            ReportProgress(progress, scenario, year, step, totalSteps, "Accruing non-FI and linked returns", 0, 0, "");
            // Non-fixed-income and linked returns accrue over the step; they are reported in total
            // and split into shareholder and linked parts.
            var nonFixedIncomeReturn = AccrueNonFixedIncomeReturns(positions, buckets, surface, asOf, next, openingBalancesById);
            yearResult.NonFixedIncomeReturn = nonFixedIncomeReturn.Total;
            yearResult.ShareholderNonFixedIncomeReturn = nonFixedIncomeReturn.Shareholder;
            yearResult.PolicyholderLinkedReturn = nonFixedIncomeReturn.PolicyholderLinked;
            var targetDistribution = CapitalDistributionForFollowingStep(yearResult, scenario);
            // With reinvestment on, a distribution may be funded by selling shareholder BRATEDOR
            // assets, so that value counts as available. With it off, only positive cash counts.
            var availableCashForDistribution = scenario.ReinvestmentEnabled ? Math.Max(0, ShareholderBratedorMarketValue(positions, buckets, surface, next) + netCash) : Math.Max(0, netCash);
            // The distribution is capped by what can fund it. For example, a target of 100 with
            // net cash 60 pays 60 with reinvestment off. With reinvestment on and 500 of
            // shareholder BRATEDOR assets, 560 is available and the full 100 is paid.
            yearResult.CapitalDistribution = Math.Min(targetDistribution, availableCashForDistribution);
            if (yearResult.CapitalDistribution > 1e-8)
            {
                netCash -= yearResult.CapitalDistribution;
                // The note shows both the amount paid and the amount requested, so a capped
                // distribution can be seen on the row.
                yearResult.Notes = AppendProjectionNote(yearResult.Notes, $"Capital distribution to next date: {yearResult.CapitalDistribution:N0} (requested {targetDistribution:N0})");
            }
            yearResult.NetCashBeforeRebalancing = netCash;
            ReportProgress(progress, scenario, year, step, totalSteps, scenario.ReinvestmentEnabled ? "Rebalancing and reinvesting" : "Finalising projected cash balance", 0, 0, "");
            var purchases = 0d;
            var sales = 0d;
            if (scenario.ReinvestmentEnabled)
            {
                // Rebalancing trades the net cash through the BRATEDOR at the next date and
                // returns the bank balance left after purchases and sales.
                bankBalance = Rebalance(positions, buckets, surface, next, scenario, netCash, out purchases, out sales, package, step + 1, marketEntryContext, statutoryReserveLedger);
            }
            else
            {
                // Without reinvestment the whole net cash carries to the next date, and its
                // interest is earned in the next step.
                bankBalance = netCash;
                AddAllocationAudit(package, surface, scenario, positions, buckets, next, step + 1, 0, 0);
                yearResult.Notes = AppendProjectionNote(yearResult.Notes, $"Reinvestment OFF: running bank surplus/(deficit) carried to next date {bankBalance:N0}; opening bank interest {interest:N0} at {moneyMarket:P3} p.a.");
            }
            yearResult.Purchases = purchases;
            yearResult.Sales = sales;
            // EndingCash equals the bank balance that the next date starts from.
            yearResult.EndingCash = bankBalance;
            ReportProgress(progress, scenario, year, step, totalSteps, "Advancing to next projection date", 0, 0, "");
        }

        // Adds one warning per regime that failed at any later date, with its count of failing
        // dates and first reason.
        foreach (var failure in regimeFailureCounts)
            package.Warnings.Add($"{failure.Key} could not be recalculated at {failure.Value.Step} of {dates.Count - 1} projected dates (see the {failure.Key} note of those rows); first failure: {failure.Value.Reason}");
        // FX overlay results are attached only after every date has been added, so the full set of
        // rows is available to it.
        MimeNo.Core.Engine.FxOverlayRuntimeBridge.AttachProjectionResult(run, scenario, package);
        return package;
    }
}
