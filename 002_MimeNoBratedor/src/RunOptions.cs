/*
 * Reads and checks run-mode settings that decide which optimisation methods and risk preferences a
 * run uses. In single mode only the selected method runs. In compare mode the risk-aversion grid
 * drives static search, and every candidate except the baseline and the simulation frontier is
 * requested. The Methods table gives the accepted method identifiers with a label and explanation
 * for each. Validate rejects unknown modes, methods, out-of-range aversion and non-binary flags.
 */
namespace MimeNo.Bratedor;

public static class RunOptions
{
    /// <summary>
    /// Fallback text values used when a setting is absent; keys are compared ordinally.
    /// </summary>
    public static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["run_mode"] = "compare", ["selected_method"] = "static_policy_search", ["selected_risk_aversion"] = "2", ["run_stability_enabled"] = "1",
        ["run_asset_diagnostics_enabled"] = "1", ["run_lifecycle_comparison_enabled"] = "1"
    };

    /// <summary>
    /// Validate accepts selected_method only when it matches one of these identifiers.
    /// </summary>
    public static readonly (string Id, string Label, string Explanation)[] Methods =
    [
        ("static_policy_search", "Simulation / workbook objective", "Full-horizon simulation search using objective_mode and uncertainty_mode; one risk preference."),
        ("mean_variance", "Regularised mean-variance", "One-year proxy with covariance shrinkage; asset perspective for asset_only, surplus otherwise."),
        ("mean_cvar", "Regularised mean-CVaR", "One-year capital-deficit CVaR proxy; selected allocation is assessed through the complete ledger."),
        ("utility", "Expected utility", "Full-horizon CRRA utility; utility_gamma and utility_floor control preferences."),
        ("goals", "Goals-based allocation", "Weighted dated goal achievement; requires Goals rows."),
        ("parameter_robust", "Parameter-robust surplus allocation", "Ellipsoidal penalty for uncertain mean returns, with a surplus-CVaR objective."),
        ("kl_dro", "KL distributionally robust allocation", "Workbook objective with a KL bound on expected reward; risk budgets use stated probabilities."),
        ("risk_parity", "Equal risk contribution", "Historical covariance diversification target, projected to mandate bounds."),
        ("hrp", "Hierarchical risk parity", "Historical covariance clustering and recursive diversification, projected to bounds."),
        ("minimum_variance", "Historical minimum variance", "Lowest historical variance, assessed through the full simulation ledger."),
        ("maximum_diversification", "Historical maximum diversification", "Highest historical diversification ratio, assessed through the full simulation ledger."),
        ("lifecycle", "Lifecycle / glidepath", "Searches dated allocations only; requires lifecycle_enabled=1 and Glidepath rows."),
        ("multistage", "Multistage feedback policy", "Finite nonanticipative feedback-rule search using defensive, reference and growth actions."),
        ("mpc", "Model predictive control", "Conditional rollouts across three actions; can be substantially slower than static methods."),
        ("rl", "Reinforcement learning (experimental)", "Experimental tabular learner using three projected actions.")
    ];

    public static bool Single(Settings configuration) => configuration.Text("run_mode", Defaults["run_mode"]) == "single";
    public static string Selected(Settings configuration) => configuration.Text("selected_method", Defaults["selected_method"]);
    /// <summary>
    /// Single mode uses the chosen aversion, 2 by default; compare mode takes the first grid entry.
    /// </summary>
    public static double Preference(Settings configuration) => Single(configuration) ? configuration.Number("selected_risk_aversion", 2.0) : configuration.List("risk_aversion_grid")[0];
    public static bool StaticSearch(Settings configuration) => !Single(configuration) || Selected(configuration) == "static_policy_search";
    /// <summary>
    /// Single mode with a method other than static search yields no levels, so no static search is
    /// run.
    /// </summary>
    public static double[] RiskLevels(Settings configuration) => Single(configuration) ? (StaticSearch(configuration) ? [Preference(configuration)] : []) : configuration.List("risk_aversion_grid");
    /// <summary>
    /// Always false unless lifecycle is active. When it is active, compare mode follows the
    /// comparison flag and single mode requires lifecycle to be the selected method.
    /// </summary>
    public static bool LifecycleSearch(StudyInput input) => LifecycleOptions.Active(input) && (!Single(input.Settings) ? input.Settings.Integer("run_lifecycle_comparison_enabled", 1) == 1 : Selected(input.Settings) == "lifecycle");

    public static bool Stability(Settings configuration) => configuration.Integer("run_stability_enabled", 1) == 1;
    /// <summary>
    /// Either the frontier flag or the diagnostics flag turns diagnostics on.
    /// </summary>
    public static bool AssetDiagnostics(Settings configuration) => configuration.Integer("frontier_enabled", 1) == 1 || configuration.Integer("run_asset_diagnostics_enabled", 1) == 1;
    /// <summary>
    /// In single mode only the policy whose method matches the selection counts. In compare mode
    /// every method except baseline and simulation_frontier does.
    /// </summary>
    public static bool RequestedCandidate(Settings configuration, Policy policy) => Single(configuration) ? policy.Method == Selected(configuration) : policy.Method is not "baseline" and not "simulation_frontier";

    public static void Validate(Settings configuration, StudyInput? input = null)
    {
        var mode = configuration.Text("run_mode", Defaults["run_mode"]);
        if (mode is not ("single" or "compare")) throw new InputException("run_mode: choose single or compare.");
        if (!Methods.Any(m => m.Id == Selected(configuration))) throw new InputException("selected_method: unknown optimisation method.");
        var selected = configuration.Number("selected_risk_aversion", 2.0);
        // Keeps risk aversion within 0.01 to 1000 inclusive.
        if (selected < .01 || selected > 1000) throw new InputException("selected_risk_aversion must be between 0.01 and 1000.");
        foreach (var key in new[] { "run_stability_enabled", "run_asset_diagnostics_enabled", "run_lifecycle_comparison_enabled" })
        {
            var flag = configuration.Integer(key, 1);
            if (flag is not (0 or 1)) throw new InputException($"{key}: use 0 or 1.");
        }
        // The lifecycle check runs only when study input is supplied, since it needs the glidepath
        // data.
        if (input is not null && Single(configuration) && Selected(configuration) == "lifecycle" && !LifecycleOptions.Active(input))
            throw new InputException("The selected lifecycle method requires lifecycle_enabled=1 and Glidepath rows, starting at month 0.");
    }
}
