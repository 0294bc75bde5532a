/*
 * Builds expected gross liability cashflows for one liability by choosing among supplied explicit
 * cashflows, a generic generated run-off shape, a linked-product projection, a closed-cohort life
 * or annuity projection and a non-life claims run-off. Prepare is the entry point: it dispatches
 * on ValuationCashflowSource, ProjectionMode and ProductArchetype, validates the terms, then runs
 * Life or NonLife, which pass each period through Add so Points and Cashflows stay paired. Each
 * Result starts with both completeness flags set, and any branch that lacks part of the model
 * clears them and appends a reason to Note. A weak table lets CarryOpeningModel attach an
 * opening-date projection to one input object, which Prepare reads back only for explicit inputs,
 * so the carry must happen on that same instance before Prepare.
 */
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;
/// <summary>Explanatory UK Solvency II component projection. PolicyCount is closed-cohort only; annuities add with claims/premium/expenses and never silently reduce BEL. Ordinary run-off provisions use an independent generated cashflow shape without BEL fitting.</summary>
internal static class IcsLiabilityCashflowProjection {
    /// <summary>
    /// Output of one projection: the cashflow list, the per-period detail behind it, the method
    /// text, and flags recording whether base and stressed behaviour are fully modelled.
    /// </summary>
    internal sealed class Result {
        public List<Cashflow> Cashflows { get; init; } = [];
        public List<IcsLiabilityProjectionPoint> Points { get; init; } = [];
        /// <summary>
        /// Left false by every path here; IndependentGenerated sets it false explicitly.
        /// </summary>
        public bool CalibrateToInputBel { get; init; }
        /// <summary>
        /// Both completeness flags start true and are only ever cleared by the checks in Prepare,
        /// Life and IndependentGenerated.
        /// </summary>
        public bool BaseModelComplete { get; set; } = true;
        public bool StressModelComplete { get; set; } = true;
        public string Method { get; init; } = "Expected gross component cashflows; no BEL calibration";
        public string Note { get; set; } = "";
        public string Assumptions { get; set; } = "";
        /// <summary>
        /// Only Life sets this, to the cohort count left after the last period.
        /// </summary>
        public double? ClosingPolicies { get; set; }      // null for scalar runoff
        public LiabilityProductModel.LinkedDetail? Linked { get; set; }   // Linked-product detail
    }
    // Opening-date component projections of explicit-basis policies, for the insurance run-off.
    // A short-lived sidecar (the input record cannot carry it without changing its identity):
    // released with the policy, so successive runs never alias on a recycled object.
    private static readonly ConditionalWeakTable<LiabilityInput, Result> OpeningModels = new();
    /// <summary>
    /// The table keys on object identity, so the lookup in Prepare finds this entry only when given
    /// the very same LiabilityInput instance; a second call for that instance replaces the earlier
    /// Result.
    /// </summary>
    internal static void CarryOpeningModel(LiabilityInput projectedCopy, Result opening) =>
        OpeningModels.AddOrUpdate(projectedCopy, opening);

    /// <summary>
    /// Picks the valuation route for one liability; the scenario argument is used only by the
    /// linked and indexed-annuity routes, so explicit amounts stay fixed under curve stresses.
    /// </summary>
    internal static Result Prepare(RunModel run, LiabilityInput liability,
        CurveScenario scenario = CurveScenario.Base) {
        var t = liability.InsuranceTerms;
        if (CashflowSpecificationTypes.IsExplicit(liability.ValuationCashflowSource)) {
            // Keeps only this liability's Base rows, matched case-insensitively, converts each to
            // a tenor with TimeYears, drops negative tenors such as payment dates before the
            // valuation date, and sorts by time.
            var m = new Result { Method = "PV of explicit Base cashflows on selected external curves",
                Cashflows = [.. run.Cashflows.Where(x => x.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                    && x.OwnerId.Equals(liability.Id, StringComparison.OrdinalIgnoreCase)
                    && x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
                    .Select(x => new Cashflow(TimeYears(run.ValuationDate, x), x.Amount)).Where(x => x.TimeYears >= 0).OrderBy(x => x.TimeYears)],
                Assumptions = "Supplied Base expected cashflows. Amounts remain fixed under the curve-only stresses." };
            // An opening-date policy projection supplies the remaining cashflows; its
            // completeness carries through.
            if (OpeningModels.TryGetValue(liability, out var om)) {
                // Completeness is inherited from the opening projection rather than assumed, so an
                // incomplete opening model stays incomplete here.
                m.BaseModelComplete = om.BaseModelComplete;
                m.StressModelComplete = om.StressModelComplete;
                // Trim removes the trailing space of the fixed prefix when the opening model's
                // note is empty.
                m.Note = ("Remaining cashflows of the insurance component projection at the opening date; completeness as that model. "
                    + om.Note).Trim();
                m.Assumptions = "Remaining expected cashflows of the opening component projection. " + om.Assumptions;
            }
            else if (FinancialFeatures(t)) { m.StressModelComplete = false; m.Note = "Explicit Base cashflows do not establish the stressed response of surrender, fund-linked, discretionary or option benefits."; }
            // Without an opening model or any financial feature, both flags remain true and Note
            // stays empty.
            return m;
        }
        // Any source that is neither explicit nor "Generated" is rejected rather than treated as a
        // default.
        if (!liability.ValuationCashflowSource.Equals("Generated", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unknown liability cashflow source.");
        if (t.ProjectionMode.Equals("Legacy runoff / explicit cashflows", StringComparison.OrdinalIgnoreCase))
            return IndependentGenerated(liability, "No independent component projection is selected.");
        if (!t.ProjectionMode.Equals("Insurance component projection", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Unknown ProjectionMode '{t.ProjectionMode}'.");
        var product = t.ProductArchetype;
        // Linked products are routed before the archetype list below, so a linked policy never
        // reaches Life or NonLife.
        if (LiabilityProductModel.IsLinked(t)) return LiabilityProductModel.ProjectLinked(run, liability, scenario);
        // Archetype names are compared case-insensitively; anything outside these six names falls
        // back to the generic run-off shape.
        bool annuity = Eq(product, "Immediate annuity") || Eq(product, "Deferred annuity");
        bool life = Eq(product, "Term protection") || Eq(product, "Whole-life / protection");
        bool nonLife = Eq(product, "Non-life premium provision") || Eq(product, "Non-life claims provision");
        if (!annuity && !life && !nonLife) {
            // Each fallback gets its own explanation; an unknown archetype is reported by name
            // instead of being mapped to the nearest product.
            var reason = Eq(product, "Health / disability") ? "Health/disability requires an evidenced initial active/disabled population and state-transition benefit model."
                : Eq(product, "Participating savings") ? "Participating savings are valued on their fund when AccountValuePerPolicy, GuaranteedRate and ParticipationRate are entered; without an account value the run-off cash flows are used."
                : Eq(product, "Unit-linked business") ? "Unit-linked business is valued on its units when UnitLinkedFundValuePerPolicy is entered; without it the run-off cash flows are used."
                : $"ProductArchetype '{product}' is not a supported independent component model; no product is inferred from the name.";
            return IndependentGenerated(liability, reason);
        }
        // Validation runs only on the component route, after the fallbacks, because the generic
        // shape uses different fields.
        Validate(liability, nonLife);
        var result = nonLife ? NonLife(run, liability) : Life(run, liability, annuity, scenario);
        // An undocumented basis still yields cashflows but clears both flags; the leading space
        // keeps the appended sentence separate from any earlier note.
        if (string.IsNullOrWhiteSpace(t.ModellingNotes)) { result.BaseModelComplete = result.StressModelComplete = false; result.Note += " The projection basis must be documented in the LiabilityModellingNotes field."; }
        // The basis text is appended even when ModellingNotes is blank, so the suffix may be
        // empty.
        result.Assumptions = $"{result.Assumptions} Source/basis: {t.ModellingNotes}";
        return result;
    }

    /// <summary>
    /// Closed-cohort projection: each period removes deaths then lapses from the opening count, and
    /// values benefits, premiums, expenses, surrenders and an option cost on the resulting counts.
    /// </summary>
    private static Result Life(RunModel run, LiabilityInput l, bool annuity, CurveScenario scenario) {
        var t = l.InsuranceTerms;
        // Only indexed annuities use an index, built for the whole-year horizon plus one year,
        // with at least one year, so every anniversary reached has a factor.
        var indexation = annuity && LiabilityProductModel.KindOf(t) == LiabilityProductModel.Kind.IndexedAnnuity
            ? LiabilityProductModel.IndexationOf(run, l, scenario, Math.Max(1, t.ProjectionYears) + 1) : null;
        var m = new Result { Assumptions = "Gross closed cohort; period-end benefit/claim settlement and level nominal premiums; expenses and premiums use average in-force exposure. AnnualEscalation applies to benefits; ExpenseInflationRate to expenses. Scalar mortality convention: q = min(1, MortalityRate * (1 - AnnualMortalityImprovement - LongevityImprovement)^year * 1.06^max(0, age-60)); this is an aggregate-cohort assumption, not a supplied mortality table. Lapses are conditional on surviving mortality and fixed under curve shocks. No reinsurance is netted from CE." };
        bool term = Eq(t.ProductArchetype, "Term protection"); bool deferred = Eq(t.ProductArchetype, "Deferred annuity");
        // Years from valuation to boundary on an anniversary basis; null when no boundary is
        // entered.
        double? settlement = t.ContractBoundaryDate.HasValue ? Years(run.ValuationDate, t.ContractBoundaryDate.Value) : null;
        if ((t.PremiumPerPolicy != 0 || term) && settlement == null) throw new InvalidOperationException("ContractBoundaryDate is required for term coverage or future premiums.");
        // A boundary on or before the valuation date is refused instead of returning no cashflows
        // for term cover.
        if (term && settlement <= 0) throw new InvalidOperationException("Expired term coverage needs an explicit outstanding-claims schedule, not an assumed zero liability.");
        // Term protection projects to the earlier of the supplied horizon and the coverage boundary.
        double horizon = term ? Math.Min(t.ProjectionYears, settlement!.Value) : t.ProjectionYears;
        // A fractional horizon adds a short final period; for example horizon 10.3 at 4 payments a
        // year gives ceil(41.2) = 42 periods, the last running from 10.25 to 10.3 with width 0.05.
        // The checked cast throws rather than wrapping on a huge count.
        int periods = checked((int)Math.Ceiling(horizon * l.PaymentFrequency));
        double closing = t.PolicyCount;
        for (int p = 1; p <= periods; p++) {
            // end is capped at the horizon, so only the final period can be shorter than
            // 1/frequency.
            double start = (p - 1d) / l.PaymentFrequency, end = Math.Min(horizon, p / (double)l.PaymentFrequency);
            double width = end - start, open = closing;
            // Whole policy years elapsed at period start; the small offset stops a start such as
            // 0.9999999999 from flooring a year low. Mortality therefore steps once a year, not
            // per period.
            double probabilityAge = Math.Floor(start + 1e-10);
            // For example MortalityRate 0.01, age 62 in year 0: q = 0.01 * 1 * 1.06^2 = 0.011236.
            // At the maximum age q is 1, closing the cohort.
            double q = LiabilityProductModel.AtMaximumAge(t.InitialAverageAge + probabilityAge) ? 1
                : Math.Min(1, t.MortalityRate * Math.Pow(1 - t.AnnualMortalityImprovement - t.LongevityImprovement, probabilityAge) * Math.Pow(1.06, Math.Max(0, t.InitialAverageAge + probabilityAge - 60)));
            // The annual rate is scaled to the period width as 1 - (1 - q)^width, so a
            // quarter-year period with q = 0.04 kills about 1.015% of the opening count.
            double deaths = open * (1 - Math.Pow(1 - q, width));
            // Lapses apply only to those surviving mortality in the period, matching the
            // assumption text.
            double lapsed = (open - deaths) * (1 - Math.Pow(1 - t.LapseRate, width));
            // Clamped at zero against rounding; premiums, expenses and the option cost use the
            // average of opening and closing counts.
            closing = Math.Max(0, open - deaths - lapsed); double exposure = (open + closing) / 2;
            // Benefit amount is evaluated at the period start; settlement is at the period end.
            double benefit = indexation == null ? t.GuaranteedBenefitPerPolicy * Math.Pow(1 + l.AnnualEscalation, start)
                              : t.GuaranteedBenefitPerPolicy * indexation.Factor(start);
            // A level increase dated at a whole anniversary lands exactly on the payment grid,
            // where its timing is unambiguous; dates between grid points are left to the index.
            int startYear = (int)Math.Floor(start + 1e-10);
            // An increase is reported only for periods starting exactly on anniversary 1 or later;
            // other periods record 0.
            double increase = indexation != null && Math.Abs(start - startYear) < 1e-10 && startYear >= 1
                              ? indexation.Increase(startYear) : 0;
            // Annuities pay only for the part of the period after the deferral; with deferral 5,
            // the period 4.75 to 5.0 pays 0 and 5.0 to 5.25 pays 0.25 years. Protection products
            // pay no survival benefit.
            double payingWidth = annuity ? Math.Max(0, end - Math.Max(start, deferred ? t.DeferralYears : 0)) : 0;
            // Survival benefits use the closing count, consistent with period-end settlement;
            // annuities pay nothing on death.
            double survivalBenefits = closing * benefit * payingWidth, deathBenefits = deaths * benefit * (annuity ? 0 : 1);
            // Premium time is the part of the period before the boundary, and zero when no
            // boundary exists.
            double realtimePremiumYears = double.IsFinite(settlement ?? double.NaN) ? Math.Max(0, Math.Min(end, settlement!.Value) - start) : 0;
            // Deferred annuities also stop premiums at the end of deferral, whichever comes first.
            if (deferred && double.IsFinite(settlement ?? double.NaN)) realtimePremiumYears = Math.Max(0, Math.Min(Math.Min(end, settlement!.Value), t.DeferralYears) - start);
            double premiums = exposure * t.PremiumPerPolicy * realtimePremiumYears;
            double expense = exposure * t.ExpensePerPolicy * Math.Pow(1 + t.ExpenseInflationRate, start) * width;
            // Each lapse is paid the entered fraction of the current benefit amount.
            double surrenders = lapsed * benefit * t.SurrenderValuePercent;
            double optionProxy = t.OptionGuaranteeCostRate * exposure * benefit * width;
            Add(m, new IcsLiabilityProjectionPoint { LiabilityId = l.Id, Currency = l.Currency, TimeYears = end, OpeningPolicies = open, ClosingPolicies = closing, Deaths = deaths, Lapses = lapsed, SurvivalBenefits = survivalBenefits, DeathBenefits = deathBenefits, Expenses = expense, Premiums = premiums, Surrenders = surrenders, OptionProxy = optionProxy, IndexationRate = increase });
        }
        m.ClosingPolicies = closing;
        // The assumption text is edited in place so an indexed run does not claim that
        // AnnualEscalation drives benefits.
        if (indexation != null) m.Assumptions = m.Assumptions.Replace(
            "AnnualEscalation applies to benefits", "Benefits rise each anniversary with the index (AnnualEscalation is not used)", StringComparison.Ordinal) + " " + indexation.Note;
        // Term cover is incomplete if the horizon stops before the boundary; other products are
        // incomplete while any policies remain at the horizon.
        if ((!term && closing > 0) || (term && t.ProjectionYears < settlement!.Value - 1e-10)) { m.BaseModelComplete = m.StressModelComplete = false; m.Note += term ? " ProjectionYears ends before the term-coverage boundary; extend the projection to cover the outstanding term." : $" Lifetime tail is unresolved: {closing:G10} expected policies survive the {horizon:G8}-year projection. ContractBoundaryDate is not used to extinguish vested benefits. Supply a full lifetime basis and curve horizon."; }
        if (t.OptionGuaranteeCostRate > 0) { m.BaseModelComplete = m.StressModelComplete = false; m.Note += " OptionGuaranteeCostRate is only a deterministic cost proxy; the financial option/guarantee value and stressed response are not fully modelled."; }
        // Surrenders leave base cashflows intact but clear only the stress flag.
        if (t.SurrenderValuePercent > 0 && t.LapseRate > 0) { m.StressModelComplete = false; m.Note += " Surrender values are interpreted as the entered fraction of the escalated guaranteed benefit; rate-sensitive surrender behaviour is not modelled. Base cashflows are available, but Interest/NDSR model coverage is Partial."; }
        return m;
    }
    /// <summary>
    /// Spreads a fixed undiscounted claims budget over the horizon with geometric weights,
    /// inflating each payment from its period start.
    /// </summary>
    private static Result NonLife(RunModel run, LiabilityInput l) {
        var t = l.InsuranceTerms;
        var premium = Eq(t.ProductArchetype, "Non-life premium provision");
        double provision = premium ? t.NonLifePremiumProvision : t.NonLifeClaimsProvision;
        if (provision <= 0) throw new InvalidOperationException("The selected non-life product requires a positive expected undiscounted claims budget in its NonLife*Provision field.");
        // Exactly one of the two budgets must be used; a non-zero other budget is refused instead
        // of dropped.
        if ((premium ? t.NonLifeClaimsProvision : t.NonLifePremiumProvision) != 0) throw new InvalidOperationException("Split combined premium and claims budgets into their existing product rows; this model does not silently ignore the other budget.");
        if (!premium && t.PremiumPerPolicy != 0) throw new InvalidOperationException("Claims-only runoff cannot contain unallocated future premiums.");
        double? settlement = t.ContractBoundaryDate.HasValue ? Years(run.ValuationDate, t.ContractBoundaryDate.Value) : null;
        // Premium-provision premiums need a boundary after the valuation date and inside the
        // horizon, with a small tolerance at the horizon end.
        if (premium && t.PremiumPerPolicy != 0 && (settlement == null || settlement <= 0 || settlement > t.ProjectionYears + 1e-10)) throw new InvalidOperationException("Future premiums require a valid boundary within the settlement horizon.");
        var m = new Result { Assumptions = "NonLife*Provision is an undiscounted gross expected claims budget in current money, NOT a PV calibration target. ClaimsRunoffRate defines geometric payment weights normalised over ProjectionYears, the assumed full settlement horizon; no residual budget is discarded. Claim inflation uses AnnualEscalation. ExpensePerPolicy is an annual opening expense allowance per policy, running off with the remaining claims budget. Future premiums on recognised premium-provision business are level to ContractBoundaryDate. No new business or ceded recoverables are included." };
        // ProjectionYears times frequency, checked against overflow; every period has the same
        // width here.
        int periods = checked(t.ProjectionYears * l.PaymentFrequency); double width = 1d / l.PaymentFrequency;
        // terminal is the share of an unlimited geometric run-off that falls inside the horizon;
        // weights are divided by it so they sum to one. For example rate 0.5, one payment a year,
        // 2 years: survival 0.5, terminal 0.75, payments 2/3 and then 1/3 of the budget.
        double perPeriodSurvival = Math.Pow(1 - t.ClaimsRunoffRate, width); double terminal = 1 - Math.Pow(perPeriodSurvival, periods);
        if (terminal <= 0) throw new InvalidOperationException("Claims runoff must distribute a positive expected budget.");
        double paid = 0;
        for (int p = 1; p <= periods; p++) {
            double start = (p - 1) * width, end = p * width; double open = Math.Max(0, provision - paid);
            // The final period pays whatever is left, so rounding never leaves budget unpaid.
            double claims = p == periods ? open : provision * (1 - perPeriodSurvival) * Math.Pow(perPeriodSurvival, p - 1) / terminal;
            paid += claims;
            // Expenses fall in proportion to the unpaid share of the budget, open / provision, at
            // the period start.
            double expense = t.PolicyCount * t.ExpensePerPolicy * open / provision * Math.Pow(1 + t.ExpenseInflationRate, start) * width;
            double premiums = premium && t.PremiumPerPolicy != 0 ? t.PolicyCount * t.PremiumPerPolicy * Math.Max(0, Math.Min(end, settlement!.Value) - start) : 0;
            // Budget fields stay in current money; only the reported claim amount is inflated.
            Add(m, new IcsLiabilityProjectionPoint { LiabilityId = l.Id, Currency = l.Currency, TimeYears = end, Claims = claims * Math.Pow(1 + l.AnnualEscalation, start), Expenses = expense, Premiums = premiums, OpeningClaimsBudget = open, ClosingClaimsBudget = Math.Max(0, provision - paid) });
        }
        return m;
    }
    private static void Add(Result result, IcsLiabilityProjectionPoint point) {
        // Rejects any non-finite amount before adding, so Points and Cashflows always hold the
        // same periods in the same order.
        if (!double.IsFinite(point.GrossOutflow)) throw new InvalidOperationException("Non-finite expected component cashflow.");
        result.Points.Add(point); result.Cashflows.Add(new Cashflow(point.TimeYears, point.GrossOutflow));
    }
    private static Result IndependentGenerated(LiabilityInput l, string reason) {
        // The generic shape uses ProjectionTermYears, not the component ProjectionYears, and
        // checks it separately.
        if (!double.IsFinite(l.ProjectionTermYears) || l.ProjectionTermYears <= 0 || l.ProjectionTermYears > 200 || !InputCatalog.Frequencies.Contains(l.PaymentFrequency)) throw new InvalidOperationException("Runoff requires a finite positive horizon no longer than 200 years and supported payment frequency.");
        // Both completeness flags are cleared whatever the reason, and the caller's reason is
        // placed at the start of Note.
        return new Result { Cashflows = CashflowGenerator.LiabilityCashflows(l), CalibrateToInputBel = false, BaseModelComplete = false, StressModelComplete = false, Method = "Independent generated cashflow shape; no BEL fitting", Note = $"{reason} Cashflows use entered cashflow parameters without BEL fitting. Product completeness remains Partial; this is not an assignment error.", Assumptions = l.InsuranceTerms.ModellingNotes };
    }
    private static void Validate(LiabilityInput l, bool nonLife) {
        var t = l.InsuranceTerms;
        // ProjectionYears must be in 1..200, and the frequency must be one of the catalogue
        // values.
        if (!InputCatalog.Frequencies.Contains(l.PaymentFrequency) || t.ProjectionYears is <= 0 or > 200) throw new InvalidOperationException("Component projection requires 1, 2, 4 or 12 payments per year and ProjectionYears in 1..200.");
        // The deferral must end strictly before the horizon, so a deferred annuity has at least
        // part of a year of payments.
        if (!double.IsFinite(t.PolicyCount) || t.PolicyCount <= 0 || t.DeferralYears < 0 || t.DeferralYears >= t.ProjectionYears) throw new InvalidOperationException("Positive PolicyCount and a deferral shorter than the projection are required.");
        // Every listed amount or rate must be finite and non-negative, including fields the chosen
        // product does not use.
        if (new[] { t.GuaranteedBenefitPerPolicy, t.ExpensePerPolicy, t.PremiumPerPolicy, t.OptionGuaranteeCostRate, t.NonLifePremiumProvision, t.NonLifeClaimsProvision, t.DiscretionaryBenefitRate, t.UnitLinkedFundValuePerPolicy, t.UnitLinkedAnnualChargeRate, t.MorbidityIncidenceRate, t.MorbidityRecoveryRate, t.DisabilityBenefitPerPolicy }.Any(x => !double.IsFinite(x) || x < 0)) throw new InvalidOperationException("Component amounts must be finite and non-negative.");
        if (!double.IsFinite(l.AnnualEscalation) || l.AnnualEscalation <= -1 || !double.IsFinite(t.ExpenseInflationRate) || t.ExpenseInflationRate <= -1) throw new InvalidOperationException("Benefit/claim and expense inflation must be finite and greater than -100%.");
        // The combined improvement below one keeps the base of the mortality power positive.
        if (new[] { t.MortalityRate, t.LapseRate, t.SurrenderValuePercent, t.ClaimsRunoffRate, t.AnnualMortalityImprovement, t.LongevityImprovement }.Any(x => !double.IsFinite(x) || x < 0 || x > 1) || t.AnnualMortalityImprovement + t.LongevityImprovement >= 1) throw new InvalidOperationException("Probabilities must be in [0,1]; the combined mortality improvement must be below 100%.");
        if (!double.IsFinite(t.InitialAverageAge) || t.InitialAverageAge < 0 || t.InitialAverageAge > 130) throw new InvalidOperationException("InitialAverageAge must be a finite age in 0..130, not an Excel date.");
        // Components that belong to other models are refused instead of left out of the
        // projection.
        if (t.DiscretionaryBenefitRate != 0 || t.UnitLinkedFundValuePerPolicy != 0 || t.UnitLinkedAnnualChargeRate != 0 || t.MorbidityIncidenceRate != 0 || t.DisabilityBenefitPerPolicy != 0)
            throw new InvalidOperationException("The selected simple product contains discretionary, fund-linked or disability components requiring a different model.");
        if (!nonLife && t.GuaranteedBenefitPerPolicy <= 0) throw new InvalidOperationException("The selected annuity/protection product requires a positive contractual benefit amount.");
        // Life products must carry no non-life budgets, so no budget is silently left out.
        if (!nonLife && t.NonLifePremiumProvision + t.NonLifeClaimsProvision != 0) throw new InvalidOperationException("A life model cannot silently omit non-life claims budgets.");
        if (nonLife && (t.ClaimsRunoffRate <= 0 || t.GuaranteedBenefitPerPolicy != 0 || t.OptionGuaranteeCostRate != 0 || t.SurrenderValuePercent != 0)) throw new InvalidOperationException("Non-life runoff requires a positive ClaimsRunoffRate and no unmodelled life benefits/options.");
    }
    /// <summary>
    /// True when any option, discretionary, fund or surrender feature is set, or the archetype
    /// names a savings or unit-linked product; used only for explicit cashflows.
    /// </summary>
    private static bool FinancialFeatures(InsuranceLiabilityTermsInput t) => t.OptionGuaranteeCostRate != 0 || t.DiscretionaryBenefitRate != 0 || t.UnitLinkedFundValuePerPolicy != 0 || t.SurrenderValuePercent != 0 || Eq(t.ProductArchetype, "Participating savings") || Eq(t.ProductArchetype, "Unit-linked business");
    private static bool Eq(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Whole anniversaries plus the fraction of the current anniversary year by actual days; from
    /// 31 Mar 2024 to 30 Sep 2025 this gives 1 + 183/365 = 1.5014.
    /// </summary>
    private static double Years(DateTime start, DateTime end) { int years = end.Year - start.Year; var anniversary = start.Date.AddYears(years); if (anniversary > end.Date) anniversary = start.Date.AddYears(years -= 1); return years + (end.Date - anniversary).TotalDays / (start.Date.AddYears(years + 1) - anniversary).TotalDays; }
    /// <summary>
    /// A positive TimeYears wins; otherwise a payment date is converted at 365.25 days a year, so
    /// 730.5 days gives 2.0; a zero tenor with no date is time 0.
    /// </summary>
    private static double TimeYears(DateTime valuationDate, ExplicitCashflowInput x) { if (!double.IsFinite(x.TimeYears) || x.TimeYears < 0) throw new InvalidOperationException("Invalid explicit liability cashflow tenor."); return x.TimeYears > 0 ? x.TimeYears : x.PaymentDate.HasValue ? (x.PaymentDate.Value.Date - valuationDate.Date).TotalDays / 365.25 : 0; }
}
