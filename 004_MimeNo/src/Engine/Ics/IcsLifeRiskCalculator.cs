/*
 * Computes the detailed life insurance risk charge for a run by revaluing each group under a fixed
 * set of named scenarios and aggregating the losses. The public Calculate may first value at
 * reporting-date curves and passes that result on to the recoveries step. For each life group, the
 * private Calculate validates the group and gets four NAVs per scenario: gross, net without
 * actions, net after non-FDB actions and net with all actions. These come either from Project's
 * cashflow revaluation of an annual schedule or from supplied values read by ReadScenarios. The
 * floored scenario losses are summed into risk columns per basis, scaled by any transitional
 * recognition share, and combined through the life correlation matrix.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Ics;
public static class IcsLifeRiskCalculator
{
    /// <summary>
    /// Labels for the four NAV bases, indexed by basis 0..3, used as the Scenario text in the
    /// regional lapse audit rows.
    /// </summary>
    static readonly string[] LapseBasisLabels =
    [
        "Gross without actions", "Net without actions", "Net after non-FDB actions", "Net with all actions"
    ];
    /// <summary>
    /// Scenario keys that must leave every basis unchanged when a ScenarioValues group has
    /// MorbidityCategory 0.
    /// </summary>
    static readonly string[] MorbidityStressKeys = ["MorbidityInception", "MorbidityRecovery"];
    public static IcsInsuranceDetailResult Calculate(RunModel run)
    {
        // Without a scenario shift, one pass is enough and recoveries receive no reporting-date
        // result. With a shift, a first pass at reporting-date curves is built. It feeds the base
        // reconciliation in Annual mode and the recoveries of the second pass on the run's own
        // curves.
        if (!IcsCurveSet.HasScenarioShift(run)) return Calculate(run, IcsCurveSet.ForRun(run, true), null, null);
        var reportingDateCurves = IcsCurveSet.ForReportingDate(run);
        var atReportingDate = Calculate(run, reportingDateCurves, null, null);
        return Calculate(run, IcsCurveSet.ForRun(run, true), reportingDateCurves, atReportingDate);
    }

    static IcsInsuranceDetailResult Calculate(RunModel run, IcsCurveSet curves,
        IcsCurveSet? reportingDateCurves, IcsInsuranceDetailResult? atReportingDate)
    {
        var r = IcsInsuranceSupport.Start(run, "Life", "Life insurance risk");
        // A run that isn't detailed returns the simplified life module and skips all group-level
        // work.
        if (!r.Detailed) { r.Module = IcsInsuranceRiskCalculator.Life(run); return r; }
        var factors = IcsBasis.Of(run).Life;
        IcsInsuranceSupport.SuppliedTotalsIgnored(run, r);
        var assignments = new IcsLiabilityAssignmentResolver(run);
        // Resolver issues are recorded as problems against "Assignments" and don't stop valuation
        // of the groups.
        foreach (var issue in assignments.Issues)
            IcsInsuranceSupport.Problem(r, "Assignments", issue);
        var groups = new List<GroupResult>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each group is valued inside its own try block. An ArgumentException records a problem
        // under that GroupId and leaves the group out of every later sum. The other groups still
        // count.
        foreach (var g in run.IcsLifeGroups)
        {
            try
            {
                // Uniqueness is checked on the trimmed id, case-insensitively, so "A1" and " a1 "
                // count as duplicates.
                if (string.IsNullOrWhiteSpace(g.GroupId) || !ids.Add(g.GroupId.Trim()))
                    throw new ArgumentException("Life GroupId must be non-empty and unique.");
                IcsInsuranceSupport.Evidence(g.IsComplete, g.Source);
                var assignment = assignments.Resolve(g);
                // A resolution that can't be valued rejects the group. A valuable but incomplete
                // one is kept, with an action-required problem.
                if (!assignment.CanValue) throw new ArgumentException(assignment.Note);
                if (assignment.Status != IcsCalculationStatus.Complete)
                    IcsInsuranceSupport.Problem(r, g.GroupId, assignment.Note,
                        IcsIssuePurpose.ActionRequired);
                var geo = IcsGeography2024.Resolve(g.Jurisdiction);
                var fx = IcsInsuranceSupport.Fx(run, g.Currency);
                // Category 0 means no morbidity benefit; 1 to 3 use the inception scenario; 4 also
                // allows the recovery alternative.
                if (g.MorbidityCategory is < 0 or > 4) throw new ArgumentException("MorbidityCategory must be 0–4.");
                // Only the call is made here, with NaN standing in for a missing term. Project and
                // ScenarioFactor call it again with OriginalTermYears!.Value.
                if (g.MorbidityCategory > 0) factors.Morbidity(geo.Region, g.MorbidityCategory, g.OriginalTermYears ?? double.NaN);
                // The model is checked in both projection modes, though only Project reads it.
                if (g.MorbidityModel is not ("Inception" or "RecoveryOnly" or "Payments")) throw new ArgumentException("MorbidityModel must be Inception, RecoveryOnly or Payments.");
                if (g.MorbidityCategory is 4 && g.MorbidityModel != "Inception") throw new ArgumentException("Category 4 needs explicit inception and recovery scenarios; payment/recovery-only simplifications are not applied.");
                IcsLifeProjectionInput[]? schedule = null;
                Dictionary<string, double[]> nav;
                if (g.ProjectionMode == "Annual")
                {
                    // Rows are sorted by year, so ValidateSchedule can require years 1..N and
                    // rows[^1] is the last runoff year.
                    var rows = run.IcsLifeProjection.Where(x => string.Equals(x.GroupId, g.GroupId, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Year).ToArray();
                    ValidateSchedule(g, rows);
                    schedule = rows;
                    var curvePoints = curves.Points(g.Currency, IcsCurveType.Valuation, assignment.Bucket, assignment.CurveSetId);
                    if (!curves.HasGovernedCurve(g.Currency, IcsCurveType.Valuation, assignment.Bucket, assignment.CurveSetId))
                        throw new ArgumentException("A sourced, dated ICS Valuation curve for " + assignment.CurveKey + " is required.");
                    // Every curve point must carry the run's valuation date. A point with no
                    // AsOfDate fails this test because null never equals a date.
                    if (curvePoints.Any(x => (x.AsOfDate?.Date) != run.ValuationDate.Date)) throw new ArgumentException("Life Valuation curve date for " + assignment.CurveKey + " differs from the run reporting date.");
                    // The longest tenor must reach the final schedule year. For example, a 30-year
                    // schedule needs a point at 30 years or more.
                    if (curvePoints.Max(x => x.TenorYears) < rows[^1].Year) throw new ArgumentException("Life Valuation curve must cover contractual runoff; no flat beyond-last-tenor extrapolation is silently used.");
                    // Project runs once per canonical scenario, giving each scenario four NAVs on
                    // the same curves.
                    nav = IcsLifeCalibration2024.Scenarios.ToDictionary(s => s, s => Project(g, rows, geo.Region, curves, assignment, s, factors));
                    var supplied = IcsInsuranceSupport.Amount(g.BaseNetCurrentEstimate, "BaseNetCurrentEstimate", true);
                    // The reconciliation curves are the run's own IcsBasisInputCurves taken at
                    // reporting date when supplied. Otherwise the reporting-date curves from the
                    // first pass are used. On a single pass, the Base NAV already computed is
                    // reused.
                    var basisCurves = run.IcsBasisInputCurves is null ? reportingDateCurves : IcsCurveSet.AtReportingDate(run.IcsBasisInputCurves);
                    var recalculated = basisCurves is null ? nav["Base"][1] : Project(g, rows, geo.Region, basisCurves, assignment, "Base", factors)[1];
                    // NAV is the negative of the liability, so the recalculated net Base NAV is
                    // negated before it is compared with the supplied positive current estimate.
                    if (!IcsInsuranceSupport.Close(-recalculated, supplied)) throw new ArgumentException($"The calculated base current estimate {-recalculated:G17} does not reconcile to the supplied {supplied:G17}; no stress calibration residual is added.");
                    // The mixed-input check comes last, so a group with scenario rows fails even
                    // when its annual valuation reconciles.
                    if (run.IcsLifeScenarios.Any(x => string.Equals(x.GroupId, g.GroupId, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Annual and ScenarioValues inputs cannot both apply to one group.");
                }
                else if (g.ProjectionMode == "ScenarioValues")
                {
                    // The reverse case: a ScenarioValues group with annual rows is rejected before
                    // its scenarios are read.
                    if (run.IcsLifeProjection.Any(x => string.Equals(x.GroupId, g.GroupId, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("ScenarioValues group also has annual rows; remove the unused route.");
                    nav = ReadScenarios(run, g);
                }
                else throw new ArgumentException("ProjectionMode must be Annual or ScenarioValues.");
                // The group enters aggregation only after every check above has passed.
                groups.Add(new(g, geo, nav, fx));
                foreach (var s in IcsLifeCalibration2024.Scenarios)
                {
                    // Signed loss per basis in reporting currency. For example, Base 1000,
                    // stressed 950 and fx 1.2 give (1000 − 950) × 1.2 = 60. A gain stays negative
                    // here; flooring happens only in aggregation.
                    var net = Enumerable.Range(0, 4).Select(i => (nav["Base"][i] - nav[s][i]) * fx).ToArray();
                    r.Audit.Add(new()
                    {
                        Area = "Life scenarios", RecordId = g.GroupId, Jurisdiction = geo.Jurisdiction, Region = geo.Region,
                        Component = g.MorbidityCategory == 0 ? "Life" : $"Morbidity category {g.MorbidityCategory}",
                        Scenario = s, Method = g.ProjectionMode == "Annual"
                            ? "Annual HRG cashflow revaluation; no management actions"
                            : "Externally revalued full HRG scenario NAV",
                        Factor = ScenarioFactor(g, geo.Region, s, factors, schedule), BaseValue = nav["Base"][1] * fx, StressedValue = nav[s][1] * fx,
                        GrossCharge = net[0], WithoutActions = net[1], AfterNonFdbActions = net[2], WithAllActions = net[3],
                        Status = assignment.Status, Source = g.Source, Currency = g.Currency, Bucket = assignment.Bucket.ToString(), CurveSetId = assignment.CurveSetId,
                        AssignmentKey = assignment.AssignmentKey, AssignmentEvidence = assignment.EvidenceReference, AssignmentStatus = assignment.Status, AssignmentConfirmed = assignment.IsConfirmed,
                        Note = "Signed losses shown before adverse-group floors. Base/stress granularity unchanged; MOCE fixed. External NAV scenario evidence must include the selected curve-set identity, all applicable contract options and dynamic-lapse response. " + assignment.Note
                    });
                }
            }
            catch (ArgumentException ex) { IcsInsuranceSupport.Problem(r, g.GroupId, ex.Message); }
        }
        // Any projection or scenario row whose GroupId matches no group, ignoring case, is
        // reported but never valued.
        foreach (var id in run.IcsLifeProjection.Select(x => x.GroupId).Concat(run.IcsLifeScenarios.Select(x => x.GroupId)).Distinct(StringComparer.OrdinalIgnoreCase))
            if (!run.IcsLifeGroups.Any(x => string.Equals(x.GroupId, id, StringComparison.OrdinalIgnoreCase))) IcsInsuranceSupport.Problem(r, id, "Orphan Life schedule/scenario row.");
        // An empty group list is a problem, not a zero charge, although the columns below still
        // sum to zero.
        if (run.IcsLifeGroups.Count == 0) IcsInsuranceSupport.Problem(r, "Groups", "No Life HRGs supplied. An empty detailed module is not treated as zero.");
        // Four bases by five risk columns, filled as mortality, longevity, morbidity, lapse,
        // expense. They are later read by position in IcsLifeCalibration2024.Risks.
        var v = Enumerable.Range(0, 4).Select(_ => new double[5]).ToArray();
        for (int basis = 0; basis < 4; basis++)
        {
            // Each group's loss is floored at zero before summing, so a gain in one group never
            // offsets a loss in another.
            v[basis][0] = groups.Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["Mortality"][basis])*g.Fx));
            v[basis][1] = groups.Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["Longevity"][basis])*g.Fx));
            v[basis][4] = groups.Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["Expense"][basis])*g.Fx));
            // Categories 1 to 3 take only the inception scenario. Category 0 groups add nothing to
            // the morbidity column.
            v[basis][2] = groups.Where(g => g.Group.MorbidityCategory is >= 1 and <= 3)
                .Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["MorbidityInception"][basis])*g.Fx));
            // Category 4 groups are pooled by region and by original term of at most five years,
            // and each pool adds the larger of its summed inception and summed recovery losses. A
            // null term makes the lifted comparison false, so such groups pool with the longer
            // terms.
            foreach (var level in groups.Where(g => g.Group.MorbidityCategory == 4).GroupBy(g => (Region: g.Geo.Region, Low: g.Group.OriginalTermYears <= 5)))
                v[basis][2] += Math.Max(level.Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["MorbidityInception"][basis])*g.Fx)),
                    level.Sum(g => Math.Max(0, (g.Nav["Base"][basis]-g.Nav["MorbidityRecovery"][basis])*g.Fx)));
            // The lapse choice is made per region and then summed across regions into column 3.
            foreach (var region in groups.GroupBy(g => g.Geo.Region))
            {
                double up=region.Sum(g=>Math.Max(0,(g.Nav["Base"][basis]-g.Nav["LapseUp"][basis])*g.Fx));
                double down=region.Sum(g=>Math.Max(0,(g.Nav["Base"][basis]-g.Nav["LapseDown"][basis])*g.Fx));
                double mass=region.Sum(g=>Math.Max(0,(g.Nav["Base"][basis]-g.Nav["MassLapse"][basis])*g.Fx));
                // Each group takes its own worse of up and down, so within one region groups may
                // pick different directions.
                double hrgAdverseUpDown=region.Sum(g=>Math.Max(Math.Max(0,(g.Nav["Base"][basis]-g.Nav["LapseUp"][basis])*g.Fx),
                    Math.Max(0,(g.Nav["Base"][basis]-g.Nav["LapseDown"][basis])*g.Fx)));
                // Mass lapse replaces level/trend only when the region's summed mass loss is
                // larger. For example, up/down 80 against mass 120 gives 120.
                double choice=Math.Max(hrgAdverseUpDown,mass); v[basis][3]+=choice;
                r.Audit.Add(new() { Area="Life lapse regions", Region=region.Key, Component="Lapse", Scenario=LapseBasisLabels[basis],
                    WithAllActions=choice, Method="max(sum HRG max(adverse up, adverse down), sum HRG floored mass); then sum regions", Status=IcsCalculationStatus.Complete, Source="L2-154–165",
                    Note=$"Up diagnostic={up:G17}; Down diagnostic={down:G17}; HRG-selected level/trend={hrgAdverseUpDown:G17}; Mass={mass:G17}. HRG-first L2-161 interpretation; the level/trend-versus-mass choice is regional, not global."});
            }
        }
        var immaterial=new List<string>();
        for(int i=0;i<IcsLifeCalibration2024.Risks.Length;i++){
            // A factor of 1 or more leaves the risk unchanged. A smaller one scales that risk's
            // column on all four bases, with negatives treated as zero. A factor of 0.6 turns 100
            // into 60 and records "Mortality 60%".
            var factor=factors.Recognised(IcsLifeCalibration2024.Risks[i]); if(factor>=1)continue;
            for(int b=0;b<4;b++)v[b][i]*=Math.Max(0,factor); immaterial.Add($"{IcsLifeCalibration2024.Risks[i]} {factor:0.#%}");
        }
        // The source text depends only on whether the factor set is the TW-ICS type; any other
        // type is labelled K-ICS.
        if(immaterial.Count>0)r.Audit.Add(new(){Area="Life components",Component="Transitional measure",Status=IcsCalculationStatus.Complete,Source=factors is TwIcsLifeFactors?"TW-ICS emerging-risk transitional measure":"K-ICS transitional measure TIR",Method="Each phased-in risk is multiplied by the share recognised in the valuation year",
            Note="Recognised shares: "+string.Join(", ", immaterial)+"."});
        // Gross components come from basis 0, net components from basis 1, and module component
        // amounts from basis 3 (all actions).
        for(int i=0;i<IcsLifeCalibration2024.Risks.Length;i++){var key=IcsLifeCalibration2024.Risks[i];r.GrossComponents[key]=v[0][i];r.NetComponents[key]=v[1][i];
            r.Module.Components.Add(new(){Key=key,Label=key,Amount=v[3][i],Source="Tables 7–12; L2-154–165"});
            r.Audit.Add(new(){Area="Life components",Component=key,GrossCharge=v[0][i],WithoutActions=v[1][i],AfterNonFdbActions=v[2][i],WithAllActions=v[3][i],Status=IcsCalculationStatus.Complete,Source="Tables 6–12",Method="HRG/regional stress aggregation"});}
        // Each basis vector is combined separately with the life correlation matrix, giving the
        // four totals in basis order.
        var totals=v.Select(x=>IcsCalculationMath.Aggregate(x,IcsCalibration2024.LifeCorrelation)).ToArray();
        r.Gross=totals[0];r.WithoutActions=totals[1];r.AfterNonFdbActions=totals[2];r.WithAllActions=totals[3];
        // Recoveries receive the reporting-date result, which is null when no scenario shift
        // applied.
        IcsInsuranceRecoveries.Calculate(run, r, atReportingDate);
        IcsInsuranceSupport.Finish(r, "Detailed Life: HRG revaluation / Table 5 regions / Tables 7–12 stresses / Table 6 covariance"); return r;
    }
    /// <summary>
    /// Signed stress factor shown in the audit for a scenario. Decreasing stresses such as
    /// longevity, lapse down and category 4 recovery are negated. Base and any morbidity scenario
    /// outside its category return null. In Annual mode mass lapse uses the schedule-based
    /// overload, matching Project.
    /// </summary>
    static double? ScenarioFactor(IcsLifeGroupInput group, string region, string scenario, IcsLifeFactors factors,
        IReadOnlyList<IcsLifeProjectionInput>? schedule) => scenario switch
    {
        "Mortality" => factors.Mortality(region),
        "Longevity" => -factors.Longevity(region),
        "MorbidityInception" when group.MorbidityCategory > 0 => factors.Morbidity(region,
            group.MorbidityCategory, group.OriginalTermYears!.Value),
        "MorbidityRecovery" when group.MorbidityCategory == 4 => -factors.MorbidityRecovery(region),
        "LapseUp" => factors.Lapse(region),
        "LapseDown" => -factors.Lapse(region),
        "MassLapse" => schedule is null ? factors.MassLapse(group.Retail) : factors.MassLapse(group, schedule),
        "Expense" => factors.ExpenseLevel(region),
        _ => null
    };
    /// <summary>
    /// Reads the externally revalued NAVs for a ScenarioValues group into the same dictionary shape
    /// Project produces. Each value is in the order gross, net without actions, net after non-FDB
    /// actions, net with all actions.
    /// </summary>
    static Dictionary<string, double[]> ReadScenarios(RunModel run, IcsLifeGroupInput group)
    {
        var rows = run.IcsLifeScenarios.Where(x => string.Equals(x.GroupId, group.GroupId, StringComparison.OrdinalIgnoreCase)).ToArray();
        // L1-116–118 requires the full scenario matrix even where a benefit cannot be hit by a risk.
        if (rows.Length != IcsLifeCalibration2024.Scenarios.Length || rows.Select(x => x.Scenario).Distinct(StringComparer.Ordinal).Count() != rows.Length)
            throw new ArgumentException("ScenarioValues requires exactly one row for each of the nine canonical Base/stress scenarios, including unchanged values for inapplicable risks.");
        // The distinct-count check rejects duplicates, but an unknown name can still pass it. The
        // loop below then fails on the missing canonical scenario.
        var output = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var scenario in IcsLifeCalibration2024.Scenarios)
        {
            var r = rows.SingleOrDefault(x => x.Scenario == scenario) ?? throw new ArgumentException("Missing scenario " + scenario + ".");
            IcsInsuranceSupport.Evidence(r.IsComplete, r.Source);
            // The array order must match the basis index used throughout aggregation.
            output[scenario] = [IcsInsuranceSupport.Amount(r.GrossNav, "GrossNav", true),
                IcsInsuranceSupport.Amount(r.NetNavWithoutActions, "NetNavWithoutActions", true),
                IcsInsuranceSupport.Amount(r.NetNavAfterNonFdbActions, "NetNavAfterNonFdbActions", true),
                IcsInsuranceSupport.Amount(r.NetNavWithAllActions, "NetNavWithAllActions", true)];
        }
        // Actions only change stressed values, so the three net Base NAVs must be close to each
        // other.
        if (!IcsInsuranceSupport.Close(output["Base"][1], output["Base"][2]) ||
            !IcsInsuranceSupport.Close(output["Base"][1], output["Base"][3]))
            throw new ArgumentException("Management actions are post-stress: all three net Base NAVs must agree.");
        // L2-154–161 groups morbidity outcomes by HRG and Category. Category 0 has
        // no morbidity scenario, so a changed morbidity NAV there is rejected rather
        // than silently deleting a benefit.
        if (group.MorbidityCategory == 0 && MorbidityStressKeys.Any(key =>
            Enumerable.Range(0, 4).Any(b => !IcsInsuranceSupport.Close(output[key][b], output["Base"][b]))))
            throw new ArgumentException("Category zero cannot conceal a nonzero morbidity scenario; classify the benefit or use unchanged inapplicable NAVs.");
        // For categories 1 to 3, the recovery scenario must equal Base on every basis, since only
        // inception is aggregated for them.
        if (group.MorbidityCategory is > 0 and < 4 && Enumerable.Range(0, 4)
            .Any(b => !IcsInsuranceSupport.Close(output["MorbidityRecovery"][b], output["Base"][b])))
            throw new ArgumentException("Categories 1–3 use the MorbidityInception scenario (including recovery-only/payment implementation); MorbidityRecovery is the separate Category 4 alternative.");
        return output;
    }
    /// <summary>
    /// Checks an annual schedule before Project uses it, raising ArgumentException on the first
    /// failure so the group is dropped.
    /// </summary>
    static void ValidateSchedule(IcsLifeGroupInput g, IcsLifeProjectionInput[] rows)
    {
        // Years must run exactly 1, 2, …, N with no gaps or repeats; the caller has already sorted
        // them.
        if (rows.Length == 0 || rows.Length > 150 || !rows.Select(x=>x.Year).SequenceEqual(Enumerable.Range(1,rows.Length)))
            throw new ArgumentException("Annual schedule must contain one row for each consecutive year 1..N, N<=150, through contractual runoff.");
        // Disabled lives are part of the initial policies, so active = InitialPolicies −
        // InitiallyDisabled is never negative.
        if (!double.IsFinite(g.InitialPolicies) || g.InitialPolicies <= 0 || !double.IsFinite(g.InitiallyDisabled) ||
            g.InitiallyDisabled < 0 || g.InitiallyDisabled > g.InitialPolicies)
            throw new ArgumentException("Invalid initial active/disabled policy counts.");
        // Any positive cession needs TreatyConfirmed; a share of 0 needs nothing.
        if (!double.IsFinite(g.CededShare) || g.CededShare < 0 || g.CededShare > 1 || (g.CededShare > 0 && !g.TreatyConfirmed))
            throw new ArgumentException("CededShare must be 0..1; a positive proportional cession requires TreatyConfirmed and dated evidence.");
        IcsInsuranceSupport.Amount(g.ImmediateSurrenderPerPolicy,"ImmediateSurrenderPerPolicy",false);
        foreach (var p in rows)
        {
            // Rates are annual probabilities. Stressed values are clamped or capped to [0,1] again
            // in Project.
            if (new[] { p.MortalityRate, p.InceptionRate, p.RecoveryRate, p.LapseRate }.Any(x => !double.IsFinite(x) || x < 0 || x > 1))
                throw new ArgumentException($"Year {p.Year}: all rate probabilities must be explicit decimals in [0,1].");
            if (new[] { p.DeathBenefit, p.SurvivalBenefit, p.HealthClaim, p.DisabilityAnnuity,
                p.SurrenderBenefit,p.MaturityBenefit, p.Premium, p.DisabledPremium, p.Expense }.Any(x => !double.IsFinite(x) || x < 0))
                throw new ArgumentException($"Year {p.Year}: benefit/premium/expense amounts must be finite and non-negative.");
            // Inflation above −100% keeps each compounding factor 1 + inflation positive, before
            // any stress add-on.
            if (!double.IsFinite(p.ExpenseInflation) || p.ExpenseInflation <= -1)
                throw new ArgumentException("Expense inflation must be finite and greater than -100%.");
            // Category 0 forbids every morbidity cashflow and any initially disabled lives, in
            // every year.
            if (g.MorbidityCategory == 0 && (p.HealthClaim != 0 || p.DisabilityAnnuity != 0 ||
                    p.InceptionRate != 0 || g.InitiallyDisabled != 0))
                throw new ArgumentException("Morbidity cashflows require a benefit category; they cannot be hidden in category zero.");
            // These two models apply the stress to recovery or to payments, so a nonzero inception
            // rate is refused.
            if (g.MorbidityModel is "RecoveryOnly" or "Payments" && p.InceptionRate != 0)
                throw new ArgumentException("InceptionRate must be zero for a recovery-only or direct-payment model.");
        }
    }
    // Explicit, auditable actuarial cashflow equations (L2-155/L2-162–165).
    // Decrements occur at year end; premiums and expenses use opening lives.
    // The morbidity stress acts on incidence, on recovery (recovery-only model) or on
    // direct payments; the Category 4 recovery stress changes the disabled stock's recovery.
    static double[] Project(IcsLifeGroupInput g, IcsLifeProjectionInput[] rows, string region, IcsCurveSet curves,
        IcsLiabilityAssignmentResolution assignment, string scenario, IcsLifeFactors factors)
    {
        // Lives start split into active and disabled stocks, and both roll forward year by year.
        var active = g.InitialPolicies - g.InitiallyDisabled;
        var disabled = g.InitiallyDisabled;
        var gross = 0.0; var net = 0.0;
        double cededShare = g.CededShare;
        var expenseInflation = 1.0;
        // Mass lapse happens once at time zero and is not discounted. For example, 100 active,
        // mass 0.4 and surrender 10 per policy add 400 gross and leave 60 active.
        if (scenario == "MassLapse")
        {
            // The immediate-lapse cost is ceded in the proportional share.
            double mass = factors.MassLapse(g, rows);
            double immediateGross = active * mass * g.ImmediateSurrenderPerPolicy;
            gross += immediateGross;
            net += (1 - cededShare) * immediateGross;
            active *= 1 - mass;
        }
        // Category 0 has a zero factor, so no morbidity stress can apply to it.
        var morbidityChargeFactor = g.MorbidityCategory == 0 ? 0 :
            factors.Morbidity(region, g.MorbidityCategory, g.OriginalTermYears!.Value);
        foreach (var p in rows)
        {
            // Mortality stress scales the base rate, up for mortality and down for longevity,
            // clamped to [0,1]. The same scaling applies to lapse.
            var mortality = Math.Clamp(p.MortalityRate * (scenario switch { "Mortality" => 1 + factors.Mortality(region), "Longevity" => 1 - factors.Longevity(region), _ => 1 }), 0, 1);
            var lapse = Math.Clamp(p.LapseRate * (scenario switch { "LapseUp" => 1 + factors.Lapse(region), "LapseDown" => 1 - factors.Lapse(region), _ => 1 }), 0, 1);
            var inception = p.InceptionRate;
            var recovery = p.RecoveryRate;
            var directPayment = 1.0;
            // The morbidity stress acts on one thing, chosen by model: Payments raises the claim
            // multiplier, RecoveryOnly cuts recovery, and Inception raises incidence, capped at 1.
            if (scenario == "MorbidityInception" && g.MorbidityCategory > 0)
            {
                if (g.MorbidityModel == "Payments") directPayment += morbidityChargeFactor;
                else if (g.MorbidityModel == "RecoveryOnly") recovery *= 1 - morbidityChargeFactor;
                else inception = Math.Min(1, inception * (1 + morbidityChargeFactor));
            }
            if (scenario == "MorbidityRecovery" && g.MorbidityCategory == 4)
                recovery *= 1 - factors.MorbidityRecovery(region);

            // Worked year with 100 active, 0 disabled, mortality 0.01, lapse 0.05 and inception 0:
            // 1 death, 4.95 surrenders, and 94.05 survivors who become next year's active lives.
            var opening = active + disabled;
            var deaths = opening * mortality;
            // Only active lives can lapse, and only those who survive the year.
            var surrenders = active * (1 - mortality) * lapse;
            var surviving = active * (1 - mortality) - surrenders;
            var disabledContinuing = disabled * (1 - mortality);
            var newDisability = surviving * inception;
            var postInception = surviving - newDisability;
            // Recovered disabled lives return to the active stock.
            var nextActive = postInception + disabledContinuing * recovery;
            var nextDisabled = disabledContinuing - disabledContinuing * recovery + newDisability;
            // Premiums use the opening stocks, so active and disabled lives can pay different
            // premiums.
            var premiums = active * p.Premium + disabled * p.DisabledPremium;
            // Survival and maturity benefits go to every life alive at year end. Health claims are
            // paid on new disablements, or on opening lives under the Payments model.
            var benefits = deaths * p.DeathBenefit + surrenders * p.SurrenderBenefit +
                (nextActive + nextDisabled) * (p.SurvivalBenefit + p.MaturityBenefit) +
                nextDisabled * p.DisabilityAnnuity + (g.MorbidityModel == "Payments" ?
                    opening * p.HealthClaim * directPayment : newDisability * p.HealthClaim);
            // Inflation compounds before it is used, so year 1 expenses already carry one year of
            // inflation; 3% gives 1.03. The expense stress adds to each year's inflation and also
            // scales the level.
            expenseInflation *= 1 + p.ExpenseInflation + (scenario == "Expense" ?
                factors.ExpenseInflation(region, p.Year) : 0);
            var expenses = opening * p.Expense * expenseInflation *
                (scenario == "Expense" ? 1 + factors.ExpenseLevel(region) : 1);
            var rate = curves.Rate(g.Currency, IcsCurveType.Valuation, p.Year, assignment.Bucket,
                assignment.CurveSetId);
            var prevRate = curves.Rate(g.Currency, IcsCurveType.Valuation, p.Year - 1, assignment.Bucket,
                assignment.CurveSetId);
            if (rate <= -1 || prevRate <= -1) throw new ArgumentException("Valuation spot rates must exceed -100%.");
            // The spot rate for year t discounts over t years; 2% at year 2 gives 1.02^−2 ≈
            // 0.9612. In year 1 the premium factor is (1+r₀)^0 = 1.
            var df = Math.Pow(1 + rate, -p.Year);
            var prevDiscount = Math.Pow(1 + prevRate, -(p.Year - 1));
            // Premiums are received at the start of the year and discounted with the
            // previous year-end factor; benefits and expenses are paid at year end.
            gross += (benefits + expenses) * df - premiums * prevDiscount;
            // Net scales benefits and premiums by the retained share but keeps expenses in full.
            net += (benefits * (1 - cededShare) + expenses) * df -
                premiums * (1 - cededShare) * prevDiscount;
            active = nextActive; disabled = nextDisabled;
        }
        if (!double.IsFinite(gross) || !double.IsFinite(net)) throw new ArgumentException("Annual Life valuation overflowed.");
        // Life charge is the resulting NAV decrease, not an arbitrary liability multiple.
        return [-gross, -net, -net, -net];
    }
    /// <summary>
    /// Holds what aggregation needs from each valued group: its input, its geography for region
    /// grouping, its scenario NAVs, and its reporting-currency rate.
    /// </summary>
    sealed record GroupResult(IcsLifeGroupInput Group, IcsGeographyRow Geo, Dictionary<string, double[]> Nav, double Fx);
}
