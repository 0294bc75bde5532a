/*
 * Searches a lifecycle schedule by optimising one stage at a time. Each multi-start builds one
 * weight vector per glidepath stage. Each sweep then re-optimises the stages in turn with the
 * other stages held fixed, scoring every trial by evaluating the whole schedule through a
 * LifecycleController. After each start, the finished plan is re-evaluated and kept if it ranks
 * best so far. Returns an empty array when lifecycle search is off; otherwise it returns one
 * policy carrying the best plan.
 */
namespace MimeNo.Bratedor;

public static class LifecycleTraining
{
  public static Policy[] Build(StudyInput input, PortfolioEvaluator evaluator, Policy[] candidates, IProgress<RunProgress>? progress = null, CancellationToken cancellation = default)
  {
    if (!RunOptions.LifecycleSearch(input)) return [];
    Settings s = input.Settings;
    PolicyProblem problem = new(evaluator, null, cancellation);
    // Seeds from the feasible static search result when one exists, otherwise from the reference
    // weights.
    double[] baseWeights = candidates.FirstOrDefault(p => p.Method == "static_policy_search" && p.TrainingFeasible)?.Weights ?? input.Reference;
    double risk = RunOptions.Preference(s);
    string uncertainty = s.Text("uncertainty_mode", "model_set");
    List<SearchRun> runs = [];
    double[][]? bestPlan = null;
    double bestObjective = double.PositiveInfinity, bestViolation = double.PositiveInfinity;
    for (int start = 0; start < s.Integer("lifecycle_multi_starts", 1); start++)
    {
      // Adding the start index gives each start its own reproducible random stream.
      StableRandom random = new((ulong)s.Integer("training_seed") + 397_790UL + (ulong)start);
      // Start 0 gives every stage the same projected base weights; later starts use random draws
      // projected by the problem.
      double[][] plan = input.Glidepath.Select(_ => start == 0 ? problem.Project(baseWeights) : problem.Project(input.Assets.Select(_ => random.Uniform()).ToArray())).ToArray();
      for (int sweep = 0; sweep < s.Integer("lifecycle_sweeps", 2); sweep++)
        for (int n = 0; n < plan.Length; n++)
        {
          cancellation.ThrowIfCancellationRequested();
          // A per-iteration copy, so the closure keeps this stage index.
          int selected = n;
          SearchRun run = problem.Search(plan[n], w =>
          {
            // Trials work on a copy, so the shared plan changes only after the search finishes.
            double[][] p = plan.Select(v => (double[])v.Clone()).ToArray();
            p[selected] = w;
            LifecycleController candidate = new(input.Glidepath, p);
            // The first stage's weights serve as the initial allocation; the controller switches
            // targets at later stage dates.
            Evaluation e = evaluator.Evaluate(p[0], controller: candidate, cancellation: cancellation);
            return (evaluator.Objective(p[0], e, risk, "lifecycle_schedule", uncertainty), evaluator.RiskViolation(e));
          }, "Lifecycle stage " + n, s.Integer("lifecycle_iterations", 8), runs.Count + 1) with
          { ObjectiveBasis = $"Whole lifecycle objective; start {start + 1}, sweep {sweep + 1}, stage starting {input.Glidepath[n].StartMonth}; weights/trace describe this stage; other stage targets held fixed" };
          runs.Add(run);
          // Accepted weights are used by the next stage's search within the same sweep.
          plan[n] = run.Weights;
          progress?.Report(new RunProgress(58, $"Optimising lifecycle stage {n + 1}/{plan.Length}, sweep {sweep + 1}"));
        }
      Evaluation final = evaluator.Evaluate(plan[0], controller: new LifecycleController(input.Glidepath, plan), cancellation: cancellation);
      double violation = evaluator.RiskViolation(final), objective = evaluator.Objective(plan[0], final, risk, "lifecycle_schedule", uncertainty);
      bool feasible = violation <= s.Tolerance, bestFeasible = bestViolation <= s.Tolerance;
      // The first start is always kept. After that, a feasible plan beats an infeasible one; among
      // feasible plans the lower objective wins, and among infeasible ones the lower violation
      // wins, then the lower objective.
      if (bestPlan is null || feasible && !bestFeasible || feasible == bestFeasible && (feasible ? objective < bestObjective : violation < bestViolation || violation == bestViolation && objective < bestObjective))
      { bestPlan = plan.Select(w => (double[])w.Clone()).ToArray(); bestObjective = objective; bestViolation = violation; }
    }
    bool bestPlanFeasible = bestViolation <= s.Tolerance;
    // The evaluation count adds one final whole-plan evaluation per start to the search
    // evaluations.
    return [new("Lifecycle / glidepath", bestPlan![0], bestPlanFeasible ? "Training-feasible precommitted lifecycle; local alternating search" : "Lifecycle candidate fails dated or global budgets", RiskAversion: risk, TrainingObjective: bestObjective, Evaluations: runs.Sum(r => r.Evaluations) + s.Integer("lifecycle_multi_starts", 1), TrainingViolation: bestViolation, TrainingFeasible: bestPlanFeasible, Searches: [.. runs], ObjectiveMode: "lifecycle_schedule", UncertaintyMode: uncertainty, Method: "lifecycle", Controller: new LifecycleController(input.Glidepath, bestPlan))];
  }
}
