/*
 * Checks the optional glidepath settings and turns per-stage metrics into a lifecycle objective
 * and a constraint violation. Validate requires a non-empty, strictly ascending glidepath starting
 * at month 0 whenever rows exist. Stage relies on that, because its Last call throws if no stage
 * starts at or before the clamped month. When lifecycle is disabled, Active is false, so Stage
 * returns null, Violation returns 0 and FundingTarget falls back to the global
 * target_funding_ratio.
 */
namespace MimeNo.Bratedor;

public static class LifecycleOptions
{
  public static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
  {
    ["lifecycle_enabled"] = "0", ["lifecycle_iterations"] = "8", ["lifecycle_sweeps"] = "2", ["lifecycle_multi_starts"] = "1"
  };
  public static readonly string[] Modes = ["surplus_cvar", "asset_cvar", "terminal_surplus_cvar", "asset_variance", "surplus_variance", "asset_max_drawdown_cvar", "surplus_max_drawdown_cvar", "expected_utility", "goals"];

  public static bool Active(StudyInput input) => input.Settings.Integer("lifecycle_enabled", 0) == 1 && input.Glidepath.Length > 0;
  /// <summary>
  /// A stage ends where the next one starts, and the last stage ends at the horizon; with starts 0
  /// and 60 and horizon 120, the end months are 60 and 120.
  /// </summary>
  public static int EndMonth(StudyInput input, int index) => index + 1 < input.Glidepath.Length ? input.Glidepath[index + 1].StartMonth : input.Settings.Horizon;
  public static int[] EndMonths(StudyInput input) => Enumerable.Range(0, input.Glidepath.Length).Select(i => EndMonth(input, i)).ToArray();
  public static GlideStage? Stage(StudyInput input, int month) => Active(input) ? input.Glidepath.Last(s => s.StartMonth <= Math.Clamp(month, 0, input.Settings.Horizon - 1)) : null;
  /// <summary>
  /// Looks up the stage covering the month before elapsedMonth, so with stages at 0 and 12,
  /// elapsedMonth 12 reads month 11 and gets the first stage's target.
  /// </summary>
  public static double FundingTarget(StudyInput input, int elapsedMonth) => Stage(input, Math.Max(0, elapsedMonth - 1))?.FundingTarget ?? input.Settings.Number("target_funding_ratio");
  /// <summary>
  /// Modes beginning with "asset_" and expected_utility are asset-based; every other mode, goals
  /// included, counts as surplus.
  /// </summary>
  public static string Perspective(string mode) => mode.StartsWith("asset_", StringComparison.Ordinal) || mode == "expected_utility" ? "asset" : "surplus";
  public static void Validate(StudyInput input)
  {
    Settings settings = input.Settings;
    if (settings.Integer("lifecycle_enabled", 0) is not (0 or 1) || settings.Integer("lifecycle_iterations", 8) is < 1 or > 100
      || settings.Integer("lifecycle_sweeps", 2) is < 1 or > 8 || settings.Integer("lifecycle_multi_starts", 1) is < 1 or > 4)
      throw new InputException("Invalid lifecycle search controls.");
    if (settings.Integer("lifecycle_enabled", 0) == 1 && input.Glidepath.Length == 0) throw new InputException("lifecycle_enabled=1 requires Glidepath rows, starting at month 0.");
    if (input.Glidepath.Length == 0) return;
    // The distinct count rejects duplicate start months, and the comparison with the sorted
    // sequence rejects unsorted ones, so starts must be strictly ascending.
    if (input.Glidepath.Length > 12 || input.Glidepath[0].StartMonth != 0 || input.Glidepath.Select(s => s.StartMonth).Distinct().Count() != input.Glidepath.Length || !input.Glidepath.Select(s => s.StartMonth).SequenceEqual(input.Glidepath.Select(s => s.StartMonth).Order()))
      throw new InputException("Glidepath: at most 12 stages, ordered by unique start_month, starting at 0.");
    foreach (GlideStage s in input.Glidepath)
    {
      if (s.StartMonth < 0 || s.StartMonth >= settings.Horizon || s.StartMonth % settings.Integer("rebalance_months") != 0
        || !Modes.Contains(s.ObjectiveMode) || !double.IsFinite(s.RiskMultiplier) || s.RiskMultiplier is < 0 or > 100
        || !double.IsFinite(s.ObjectiveWeight) || s.ObjectiveWeight is <= 0 or > 100 || s.MinimumExpectedGain is { } l && !double.IsFinite(l)
        || s.MaximumLossCvar is { } m && (!double.IsFinite(m) || m < 0) || s.FundingTarget is { } n && (!double.IsFinite(n) || n <= 0))
        throw new InputException("Glidepath: invalid stage, mode, multiplier, objective weight, return/CVaR limit or funding target. Stage dates must be rebalance dates before the horizon.");
      // At least one goal month must fall after the stage start and no later than its end;
      // Array.IndexOf finds this stage's position to compute that end.
      if (s.ObjectiveMode == "goals" && !input.Goals.Any(g => g.Month > s.StartMonth && g.Month <= EndMonth(input, Array.IndexOf(input.Glidepath, s))))
        throw new InputException("Every goals stage requires at least one Goals date inside that stage.");
      if (settings.Mode == "asset_only" && s.FundingTarget is not null) throw new InputException("Glidepath funding targets require liabilities.");
    }
  }
  /// <summary>
  /// Returns the largest shortfall against any stage's gain floor or CVaR cap, and 0 when all are
  /// met. For example, floor 0.02 against a mean gain of 0.015 gives 0.005, and CVaR 0.12 against a
  /// cap of 0.10 gives 0.02, so the result is 0.02.
  /// </summary>
  public static double Violation(StudyInput input, Evaluation evaluation)
  {
    if (!Active(input)) return 0;
    double v = 0;
    foreach (GlideStage s in input.Glidepath)
      foreach (LifecycleMetric m in evaluation.LifecycleMetrics ?? [])
        if (m.StartMonth == s.StartMonth)
        {
          if (s.MinimumExpectedGain is { } g) v = Math.Max(v, g - m.MeanGain);
          if (s.MaximumLossCvar is { } cap) v = Math.Max(v, m.LossCvar - cap);
        }
    return Math.Max(0, v);
  }
  public static double Objective(StudyInput input, Evaluation evaluation, double risk, string uncertainty)
  {
    LifecycleMetric[] metrics = evaluation.LifecycleMetrics ?? throw new InputException("Lifecycle objective requires stage metrics.");
    double totalWeight = input.Glidepath.Sum(s => s.ObjectiveWeight);
    double Model(string model) => metrics.Where(m => m.Model == model).Sum(m =>
    {
      GlideStage s = input.Glidepath.Single(s => s.StartMonth == m.StartMonth);
      // Stage weights are normalised, so weights 1 and 3 contribute 0.25 and 0.75. Each term is
      // the negated reward (the robust reward under kl_dro) plus risk times the stage multiplier
      // times the stage risk.
      return s.ObjectiveWeight / totalWeight * (-(uncertainty == "kl_dro" ? m.RobustReward : m.MeanReward) + risk * s.RiskMultiplier * m.Risk);
    });
    // With uncertainty "none", only the first model is scored; otherwise the highest objective
    // across models is used.
    return uncertainty == "none" ? Model(evaluation.Metrics[0].Model) : evaluation.Metrics.Max(m => Model(m.Model));
  }
}
