/*
 * Reads and checks the optional solver settings and two optional worksheets. Defaults holds the
 * fallback text for each setting key, and Configured and Enabled turn enabled_methods into the set
 * of methods to run. A single-method run narrows that set to the selected method. ReadOptional
 * turns ScenarioViews and Goals rows, fetched through the private Rows extension, into
 * ScenarioView and AllocationGoal records. Validate checks choices and numeric ranges, then calls
 * RunOptions.Validate and InstitutionalOptions.Validate.
 */
using System.Globalization;

namespace MimeNo.Bratedor;

/// <summary>Typed controls for the allocation solvers.</summary>
public static class MethodOptions
{
    /// <summary>
    /// Keys compare ordinally. Values are invariant-culture text: Validate parses them as fallbacks
    /// for numbers and integers, and Choice uses them as the fallback choice.
    /// </summary>
    public static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["enabled_methods"] = "mean_variance,mean_cvar",
        ["forecast_mode"] = "prior_blend",
        ["bl_prior"] = "asset_priors",
        ["bl_tau"] = "0.05",
        ["bl_equilibrium_risk_aversion"] = "2.5",
        ["bl_view_noise_floor"] = "0.00000001",
        ["bayesian_predictive_errors"] = "0",
        ["objective_mode"] = "surplus_cvar",
        ["uncertainty_mode"] = "model_set",
        ["kl_radius"] = "0.02",
        ["parameter_radius"] = "1",
        ["enable_entropy_pooling"] = "0",
        ["entropy_tolerance"] = "0.000001",
        ["entropy_max_iterations"] = "200",
        ["entropy_min_ess_ratio"] = "0.05",
        ["scenario_generator"] = "block_bootstrap",
        ["copula_tail_df"] = "5",
        ["vae_epochs"] = "100",
        ["vae_hidden"] = "12",
        ["vae_latent"] = "3",
        ["vae_learning_rate"] = "0.003",
        ["vae_kl_weight"] = "0.05",
        ["utility_gamma"] = "3",
        ["utility_floor"] = "0.0001",
        ["benchmark_regularization"] = "0.01",
        ["benchmark_cash_weight"] = "0.05",
        ["adaptive_search_candidates"] = "24",
        ["mpc_lookahead_months"] = "3",
        ["mpc_rollouts"] = "8",
        ["mpc_risk_aversion"] = "2",
        ["rl_training_episodes"] = "100",
        ["rl_learning_rate"] = "0.1",
        ["rl_discount"] = "0.99",
        ["rl_epsilon"] = "0.2"
    };

    /// <summary>
    /// The text "none" gives an empty set. Otherwise entries are split on commas and trimmed, so
    /// "mean_cvar, hrp" gives {mean_cvar, hrp}. A doubled comma adds an empty entry, which Validate
    /// rejects because it is not in Methods.
    /// </summary>
    public static HashSet<string> Configured(Settings c) => c.Text("enabled_methods", Defaults["enabled_methods"]) == "none"
        ? [] : c.Text("enabled_methods", Defaults["enabled_methods"]).Split(',').Select(x => x.Trim()).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// When RunOptions.Single is false the configured set is returned. Otherwise the result is only
    /// the selected method, or empty if it is not in Methods. The selection is not checked against
    /// enabled_methods.
    /// </summary>
    public static HashSet<string> Enabled(Settings c) => !RunOptions.Single(c)
        ? Configured(c) : Methods.Contains(RunOptions.Selected(c)) ? new([RunOptions.Selected(c)], StringComparer.Ordinal) : [];

    /// <summary>
    /// Validate checks enabled_methods against this list, and Enabled checks a single-run selection
    /// against it.
    /// </summary>
    public static readonly string[] Methods =
    [
        "mean_variance", "mean_cvar", "utility", "goals", "parameter_robust", "kl_dro",
        "risk_parity", "hrp", "multistage", "mpc", "rl", "minimum_variance", "maximum_diversification"
    ];

    /// <summary>
    /// ReadOptional picks its checks from the prefix "factor" and the suffix "probability", so a
    /// new statistic's name decides which rules apply to it.
    /// </summary>
    private static readonly string[] ViewStatistics = ["annual_log_return", "relative_log_return", "second_moment_log_return",
        "outperformance_probability", "drawdown_probability", "factor_probability", "factor_mean"];

    private static readonly string[] GoalBases = ["real_assets", "real_surplus", "funding_ratio"];

    /// <summary>
    /// Either the forecast mode or the integer switch turns entropy pooling on.
    /// </summary>
    public static bool EntropyEnabled(Settings c) => c.Text("forecast_mode", "prior_blend") == "entropy_pooling"
               || c.Integer("enable_entropy_pooling", 0) == 1;

    /// <summary>
    /// Outcomes are needed when kl_dro is the uncertainty mode or an enabled method.
    /// </summary>
    public static bool NeedsOutcomes(Settings c) => c.Text("uncertainty_mode", "model_set") == "kl_dro" || Enabled(c).Contains("kl_dro");

    /// <summary>
    /// A missing or empty sheet yields an empty array. The first bad row stops reading with an
    /// InputException.
    /// </summary>
    public static (ScenarioView[] Views, AllocationGoal[] Goals) ReadOptional(
        Dictionary<string, SheetData> sheets, Settings c, Asset[] assets)
    {
        // The position in this list is stored on each view. An asset statistic has a blank factor,
        // so Array.IndexOf stores -1.
        string[] factors = ["rate_2y", "rate_5y", "rate_10y", "rate_20y", "rate_30y", "inflation", "credit_oas"];
        // Rows has already checked that every key read here is a header, so the lookup finds it. A
        // null cell reads as an empty string.
        static string Text(Dictionary<string, object?> r, string key)
            => Convert.ToString(r[key], CultureInfo.InvariantCulture)?.Trim() ?? "";
        // A blank optional cell gives null. A blank required cell fails the parse and throws, as
        // does text such as NaN or Infinity.
        static double? Number(Dictionary<string, object?> r, string key, bool required = false)
        {
            string t = Text(r, key);
            if (t == "" && !required)
            {
                return null;
            }
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
            {
                throw new InputException($"{key}: expected finite numeric value.");
            }
            return value;
        }
        static void Ensure(bool b, string m)
        {
            if (!b)
            {
                throw new InputException(m);
            }
        }

        // With a horizon of 12, the text 3.0 gives month 3, while 3.5, 0 or 13 are rejected.
        int HorizonMonth(Dictionary<string, object?> r, string key)
        {
            double value = Number(r, key, true)!.Value;
            if (value < 1 || value > c.Horizon || value != Math.Truncate(value))
            {
                throw new InputException($"{key}: must be a whole month within the allocation horizon.");
            }
            return (int)value;
        }

        // Any InputException raised while reading a row is rethrown with the worksheet row number
        // and view_id prefixed.
        ScenarioView[] views = sheets.Rows("ScenarioViews", "view_id", "statistic", "asset_id", "relative_asset_id",
            "factor", "horizon_month", "threshold", "lower", "upper", "confidence").Select(row =>
        {
            Dictionary<string, object?> r = row.Values;
            try {
            string view = Text(r, "view_id"); string statistic = Text(r, "statistic");
            string asset = Text(r, "asset_id"); string relative = Text(r, "relative_asset_id"); string factor = Text(r, "factor");
            double? lower = Number(r, "lower"), upper = Number(r, "upper"); double confidence = Number(r, "confidence", true)!.Value;
            // A blank threshold reads as 0, which the drawdown check below then rejects.
            double threshold = Number(r, "threshold") ?? 0.0;
            // A view needs a nonblank ID, a confidence in [0,1] and at least one bound. When both
            // bounds are given, lower must not exceed upper.
            Ensure(view != "" && confidence >= 0 && confidence <= 1 && (lower is not null || upper is not null) && (lower is null || upper is null || lower <= upper),
                "ScenarioViews: invalid ID, confidence or bounds.");
            Ensure(ViewStatistics.Contains(statistic), "ScenarioViews: unsupported statistic.");
            // Factor statistics need a listed factor and blank asset columns.
            if (statistic.StartsWith("factor", StringComparison.Ordinal))
            {
                Ensure(factors.Contains(factor), $"factor '{factor}' is unsupported. Choose one of: {string.Join(", ", factors)}.");
                Ensure(asset == "" && relative == "", "asset_id and relative_asset_id must be blank for factor statistics.");
            }
            else
            {
                // Asset statistics need an exact, case-sensitive match on an asset ID.
                Ensure(assets.Any(a => a.Id == asset), "asset_id '" + asset + "' was not found in Assets.asset_id. Use an exact asset identifier from the Assets sheet.");
                Ensure(factor == "", "factor must be blank for asset statistics.");
            }
            // Relative statistics compare two assets, so the second must exist and differ from the
            // first.
            if (statistic is "relative_log_return" or "outperformance_probability")
            {
                Ensure(assets.Any(a => a.Id == relative), "relative_asset_id '" + relative + "' was not found in Assets.asset_id. Use an exact asset identifier from the Assets sheet.");
                Ensure(relative != asset, "relative_asset_id must differ from asset_id.");
            }
            else
            {
                Ensure(relative == "", "relative_asset_id must be blank for this statistic.");
            }
            if (statistic.EndsWith("probability", StringComparison.Ordinal))
            {
                // Each bound that is present must lie in [0,1].
                Ensure(lower is null or >= 0 and <= 1 && (upper is null || upper is >= 0 and <= 1), "Probability bounds must be in [0,1].");
            }
            if (statistic == "drawdown_probability") { Ensure(threshold > 0 && threshold < 1, "Drawdown threshold must be a positive fraction below 1."); }
            // The horizon month is read last, so its error shows only after the other checks pass.
            return new ScenarioView(view, statistic, asset, relative, Array.IndexOf(factors, factor),
                HorizonMonth(r, "horizon_month"), threshold, lower, upper, confidence);
            } catch (InputException e) { throw new InputException($"ScenarioViews row {row.Row} (view_id '{Text(r, "view_id")}'): {e.Message}"); }
        }).ToArray();
        AllocationGoal[] goals = sheets.Rows("Goals", "goal_id", "month", "basis", "target", "weight").Select(row =>
        {
            Dictionary<string, object?> r = row.Values;
            string goal = Text(r, "goal_id");
            string basis = Text(r, "basis");
            double target = Number(r, "target", true)!.Value;
            double weight = Number(r, "weight", true)!.Value;
            // Goals need a nonblank ID, a positive weight and a listed basis.
            Ensure(goal != "" && weight > 0 && GoalBases.Contains(basis), "Goals: invalid ID, weight or basis.");
            // A real_surplus target may be zero or negative; targets for the other bases must be
            // positive.
            Ensure(basis == "real_surplus" || target > 0, "Goals: assets/funding targets must be positive.");
            // A funding_ratio goal is rejected only when the mode is asset_only.
            Ensure(basis != "funding_ratio" || c.Mode != "asset_only", "Funding goals require liabilities.");
            return new AllocationGoal(goal, HorizonMonth(r, "month"), basis, target, weight);
        }).ToArray();
        // IDs are compared ordinally, so IDs differing only in case count as distinct.
        Ensure(views.Length <= 64 && views.Select(v => v.Id).Distinct().Count() == views.Length,
            "Use at most 64 uniquely named scenario views.");
        Ensure(goals.Length <= 24 && goals.Select(g => g.Id).Distinct().Count() == goals.Length,
            "Use at most 24 uniquely named goals.");
        return (views, goals);
    }
    /// <summary>
    /// Checks the method settings against their choices and ranges, then the run and institutional
    /// settings; with the assembled input it also checks what the enabled methods need from it.
    /// </summary>
    public static void Validate(Settings c, StudyInput? input)
    {
        static void Ensure(bool b, string m) { if (!b) throw new InputException(m); }
        string Choice(string key, IEnumerable<string> choices)
        {
            // A blank setting takes its default, and the chosen value is returned for later
            // checks.
            string value = c.Text(key, Defaults[key]);
            Ensure(choices.Contains(value), $"{key}: choose one of {string.Join(", ", choices)}.");
            return value;
        }
        // An open range excludes its lower end; blank values take the defaults.
        void Within(string key, double low, double high, bool open = false)
        {
            // For example, rl_learning_rate is checked as open on (0, 1], so 0 fails and 1 passes.
            double value = c.Number(key, double.Parse(Defaults[key], CultureInfo.InvariantCulture));
            Ensure(open ? value > low && value <= high : value >= low && value <= high, $"{key} must be in {(open ? "(" : "[")}{low.ToString(CultureInfo.InvariantCulture)}, {high.ToString(CultureInfo.InvariantCulture)}].");
        }
        // An empty set from "none" passes this check.
        Ensure(Configured(c).All(Methods.Contains), $"enabled_methods: use none or a comma-separated list of {string.Join(", ", Methods)}.");
        Choice("forecast_mode", BratedorExplanations.ForecastModes.Select(m => m.Id));
        Choice("bl_prior", ["asset_priors", "equilibrium"]);
        Choice("scenario_generator", BratedorExplanations.ScenarioGenerators.Select(m => m.Id));
        string objective = Choice("objective_mode", LifecycleOptions.Modes);
        string uncertainty = Choice("uncertainty_mode", BratedorExplanations.UncertaintyModes.Select(m => m.Id));
        // parameter_robust uncertainty is tied to the surplus_cvar objective; other uncertainty
        // modes allow any objective.
        Ensure(uncertainty != "parameter_robust" || objective == "surplus_cvar", "uncertainty_mode parameter_robust is allowed with the surplus_cvar objective only.");
        // Both switches are integers that must be exactly 0 or 1.
        Ensure(c.Integer("bayesian_predictive_errors", 0) is 0 or 1 && c.Integer("enable_entropy_pooling", 0) is 0 or 1, "bayesian_predictive_errors and enable_entropy_pooling: use 0 or 1.");
        foreach (var key in new[] { "bl_tau", "bl_equilibrium_risk_aversion", "bl_view_noise_floor", "entropy_tolerance", "utility_gamma", "utility_floor", "vae_learning_rate" })
            Within(key, 0, 1000, true);
        foreach (var key in new[] { "kl_radius", "parameter_radius", "benchmark_regularization", "mpc_risk_aversion", "vae_kl_weight" }) Within(key, 0, 1000);
        foreach (var key in new[] { "benchmark_cash_weight", "rl_discount", "rl_epsilon" }) Within(key, 0, 1);
        Within("entropy_min_ess_ratio", 0, 1, true); Within("rl_learning_rate", 0, 1, true);
        Within("copula_tail_df", 3, 100);
        // Whole-number settings must lie from 1 to 100000, falling back to the parsed default when
        // blank.
        foreach (var key in new[] { "entropy_max_iterations", "vae_epochs", "vae_hidden", "vae_latent", "adaptive_search_candidates", "mpc_lookahead_months", "mpc_rollouts", "rl_training_episodes" })
            Ensure(c.Integer(key, int.Parse(Defaults[key], CultureInfo.InvariantCulture)) is >= 1 and <= 100000, $"{key} must be a whole number from 1.");
        // The Goals check needs the assembled input, so it is skipped when input is null. It
        // applies when goals is enabled or is the objective.
        if (input is not null)
            Ensure(!(Enabled(c).Contains("goals") || objective == "goals") || input.Goals.Length > 0, "The goals method and objective require Goals rows.");
        // The run and institutional checks follow the method checks, so a method error is reported
        // first.
        RunOptions.Validate(c, input);
        InstitutionalOptions.Validate(c, input);
    }

    /// <summary>
    /// The nonblank rows of an optional sheet by their header, with their worksheet row number; a
    /// missing sheet has none.
    /// </summary>
    private static IEnumerable<(int Row, Dictionary<string, object?> Values)> Rows(this Dictionary<string, SheetData> sheets, string name, params string[] required)
    {
        // The first row is the header row.
        if (!sheets.TryGetValue(name, out var sheet) || sheet.Rows.Count == 0) yield break;
        var headers = sheet.Rows[0].Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray();
        foreach (var column in required)
            if (!headers.Contains(column)) throw new InputException($"{name}: missing column {column}.");
        for (int i = 1; i < sheet.Rows.Count; i++)
        {
            var row = sheet.Rows[i];
            // A row whose cells are all null or empty text is skipped without error.
            if (row.All(v => v is null || v.ToString() == "")) continue;
            // Reported numbers are 1-based worksheet rows: list index i is row i + 1.
            if (row.Length > headers.Length && row.Skip(headers.Length).Any(v => v is not null)) throw new InputException($"{name}: values beyond the headers at row {i + 1}.");
            // Cells under blank headers are dropped, and short rows read as null in the missing
            // columns. For a repeated header, only the first column's value is kept.
            yield return (i + 1, headers.Select((h, k) => (h, k < row.Length ? row[k] : null)).Where(x => x.h != "").DistinctBy(x => x.h).ToDictionary(x => x.h, x => x.Item2));
        }
    }
}
