/*
 * Validates one .xlsx study workbook and turns it into a StudyInput, or throws an InputException
 * at the first rule it breaks. ReadSnapshot parses the sheets once and checks the Settings keys
 * and their ranges. It then reads assets, monthly indices and factors, views, liabilities, models
 * and constraints, checking each against the settings and assets read before it. Projected memory,
 * workload and output row counts are checked against fixed ceilings before the input is returned.
 * Soft concerns are added to the returned Warnings list and do not stop the read; the SHA-256 of
 * the exact input bytes becomes the reproducibility hash.
 */
using System.Globalization;
namespace MimeNo.Bratedor;
/// <summary>Strictly reads one workbook without guessing or silently normalizing inputs.</summary>
public static class InputReader
{
    /// <summary>
    /// Allowed values of the Assets kind column; any other kind is rejected, and the later rules
    /// check cash, equity and credit by these exact strings.
    /// </summary>
    static readonly string[] AssetKinds = { "equity", "government", "credit", "cash" };
    /// <summary>
    /// Leading header of the Indices table, to which every asset identifier is appended so the
    /// sheet must carry exactly one index column per asset.
    /// </summary>
    static readonly string[] DateColumn = { "date" };
    /// <summary>
    /// Sheets that may hold return views; either or both may be present, and rows from both are
    /// read in this order into one array.
    /// </summary>
    static readonly string[] ViewSheets = { "Views", "LTCMA" };

    /// <summary>
    /// Every validation failure goes through this helper, so the first broken rule stops the read
    /// with its own message.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new InputException(message); }

    /// <summary>Atomically snapshots one input workbook and reconstructs/audits its reproducibility hash.</summary>
    public static StudyInput Read(string path)
    {
        // The extension and size are checked before any bytes are loaded; a path ending in .XLSX
        // also passes because the comparison ignores case.
        Require(Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase), "Choose an .xlsx input workbook.");
        Require(new FileInfo(path).Length <= 64 * 1024 * 1024, "Input workbook exceeds 64 MiB.");
        // The whole file is read into memory once, so the hash computed in ReadSnapshot covers
        // exactly the bytes that were parsed.
        return ReadSnapshot(File.ReadAllBytes(path));
    }

    /// <summary>Reads an exact input-byte snapshot for application and official-artifact reconstruction.</summary>
    public static StudyInput ReadSnapshot(byte[] snapshot)
    {
        // All later tables come from this one parse of the snapshot, keyed by sheet name.
        var sheets = ExcelWorkbook.ReadBytes(snapshot);
        var settings = new Table(sheets, "Settings", "key", "value");
        var c = new Settings();
        // Whitelist of recognised setting keys; the option classes add their own default keys
        // below, and any key outside the union is an error rather than being ignored.
        var allowed = new HashSet<string>(new[] { "schema_version", "title", "data_label", "base_currency",
            "initial_assets", "horizon_months", "rebalance_months", "training_paths", "validation_paths",
            "bootstrap_block_months", "training_seed", "validation_seed", "long_run_state", "mean_reversion_annual",
            "forecast_error_correlation", "annual_fee", "transaction_cost", "annual_contribution", "cash_buffer_months",
            "target_funding_ratio", "checkpoints_months", "cvar_confidence", "max_peak_deficit_cvar",
            "max_expected_cash_buffer_gap", "max_expected_unpaid", "risk_aversion_grid", "reference_penalty",
            "liquidity_penalty", "benchmark_risk_aversion", "covariance_shrinkage", "max_iterations", "multi_starts",
            "min_search_step", "constraint_tolerance", "max_key_rate_gap_years", "liability_mode",
            "valuation_basis", "liability_currency", "discount_spread", "base_inflation_annual",
            "inflation_projection_speed", "reported_pv", "pv_reconciliation_tolerance", "liability_pv",
            "liability_krds", "liability_carry_annual" });
        allowed.UnionWith(new[] { "cvar_bootstrap_resamples", "stability_candidates", "stability_objective_tolerance",
            "stability_weight_radius" });
        allowed.UnionWith(MethodOptions.Defaults.Keys);
        allowed.UnionWith(RunOptions.Defaults.Keys);
        allowed.UnionWith(InstitutionalOptions.Defaults.Keys);
        allowed.UnionWith(LifecycleOptions.Defaults.Keys);
        foreach (var row in settings.Rows)
        {
            var key = settings.Text(row, "key");
            Require(allowed.Contains(key), $"Settings: unknown key {key}; it will not be silently ignored.");
            // Values are read with optional set, so a blank value is stored as an empty string;
            // TryAdd fails on a repeated key, which rejects duplicates.
            Require(c.Values.TryAdd(key, settings.Text(row, "value", true)), $"Settings: duplicate key {key}.");
        }
        Require(c.Text("schema_version") == "1", "Unsupported input schema_version. Expected 1.");
        // First validation pass, with only the settings; it runs again with the assembled input
        // once all sheets are read.
        MethodOptions.Validate(c, null);
        Require(c.Initial > 0, "initial_assets must be positive.");
        // Horizon must be a whole number of years: 120 passes, 18 fails the modulo test, 612 fails
        // the range.
        Require(c.Horizon is >= 12 and <= 600 && c.Horizon % 12 == 0, "horizon_months must be whole years in 12..600.");
        Require(c.Integer("rebalance_months") > 0 && c.Integer("rebalance_months") <= c.Horizon, "Invalid rebalance_months.");
        Require(c.Integer("training_paths") is >= 32 and <= 10000 && c.Integer("validation_paths") is >= 128 and <= 20000,
            "Use 32..10000 training paths and 128..20000 validation paths.");
        Require(c.Integer("training_seed") != c.Integer("validation_seed"), "Training and validation seeds must differ.");
        Require(c.Number("cvar_confidence") is > 0 and < 1, "cvar_confidence must be in (0,1).");
        Require(c.Number("target_funding_ratio") > 0, "target_funding_ratio must be positive.");
        // Optional returns null for an absent key, so these costs and budgets may be left out;
        // when present they must be zero or more.
        foreach (var key in new[] { "annual_fee", "transaction_cost", "annual_contribution", "reference_penalty", "liquidity_penalty",
            "max_peak_deficit_cvar", "max_expected_cash_buffer_gap", "max_expected_unpaid" })
            Require(c.Optional(key) is null or >= 0, $"{key} must be nonnegative.");
        // Defaults of 0 let a missing fee or cost pass this upper-bound check.
        Require(c.Number("annual_fee", 0) < 1 && c.Number("transaction_cost", 0) < .5,
            "Costs must be less than 100% annual fee and 50% per unit turnover.");
        Require(c.Tolerance is > 0 and <= .001, "constraint_tolerance must be in (0,0.001].");
        Require(c.Number("forecast_error_correlation") is >= 0 and <= 1 && c.Number("covariance_shrinkage") is >= 0 and <= 1,
            "Forecast correlation and covariance shrinkage must be in [0,1].");
        Require(c.Integer("max_iterations") is >= 1 and <= 500 && c.Integer("multi_starts") is >= 1 and <= 8 &&
            c.Number("min_search_step") is >= 1e-5 and <= .05, "Invalid search controls.");
        {
            var resamples = c.Integer("cvar_bootstrap_resamples", 200);
            // Resampling is either off (0) or between 100 and 1000; a value such as 50 is
            // rejected.
            Require(resamples is 0 or >= 100 and <= 1000, "cvar_bootstrap_resamples must be 0 (disabled) or 100..1000.");
            var stabilityCandidates = c.Integer("stability_candidates", 24);
            Require(stabilityCandidates is >= 0 and <= 80, "stability_candidates must be 0..80; zero disables the comparison.");
            var stabilityTolerance = c.Number("stability_objective_tolerance", .01);
            Require(stabilityTolerance is >= 0 and <= 1 && c.Number("stability_weight_radius", .04) is > 0 and <= .25,
                "Invalid stability tolerance/radius.");
        }
        var checkpoints = c.List("checkpoints_months");
        // Checkpoints are whole months inside the horizon; with a 120-month horizon, 0, 121 and
        // 6.5 all fail.
        Require(checkpoints.Length > 0 && checkpoints.All(x => x > 0 && x <= c.Horizon && x == Math.Truncate(x)), "Invalid checkpoints_months.");
        Require(checkpoints.Distinct().Count() == checkpoints.Length, "checkpoints_months must not contain duplicates.");
        var grid = c.List("risk_aversion_grid");
        Require(grid.Length is > 0 and <= 10 && grid.All(x => x > 0) && grid.Distinct().Count() == grid.Length,
            "Provide 1..10 distinct positive risk aversion values.");
        // Both lists need exactly seven entries, and every reversion speed must be strictly
        // positive.
        Require(c.List("long_run_state").Length == 7 && c.List("mean_reversion_annual").Length == 7 &&
            c.List("mean_reversion_annual").All(x => x > 0), "Seven long-run levels and positive reversion speeds required.");
        // Liabilities are valued only in the base currency; no currency conversion is done.
        Require(c.Text("valuation_basis").Length > 0 && c.Text("liability_currency") == c.Currency,
            "Provide a named valuation basis and matching liability currency.");

        var assetHeaders = new[] { "asset_id", "label", "kind", "currency", "current_yield", "spread_duration", "convexity",
            "equity_beta", "prior_annual_log_return", "min_weight", "max_weight", "reference_weight",
            "krd_2y", "krd_5y", "krd_10y", "krd_20y", "krd_30y", "forecast_error_annual" };
        var at = new Table(sheets, "Assets", assetHeaders);
        // Each KRD array holds one value per entry of Maths.Tenors, read from the matching
        // krd_{k}y column.
        var assets = at.Rows.Select(r => new Asset(at.Text(r, "asset_id"), at.Text(r, "label"), at.Text(r, "kind"),
            at.Text(r, "currency"), at.Number(r, "current_yield"), at.Number(r, "spread_duration"), at.Number(r, "convexity"),
            at.Number(r, "equity_beta"), at.Number(r, "prior_annual_log_return"), at.Number(r, "min_weight"),
            at.Number(r, "max_weight"), at.Number(r, "reference_weight"), Maths.Tenors.Select(k => at.Number(r, $"krd_{k}y")).ToArray(),
            at.Number(r, "forecast_error_annual"))).ToArray();
        // At least two assets, and identifiers must be unique because they name the Indices
        // columns and Models shift columns.
        Require(assets.Length >= 2 && assets.Select(a => a.Id).Distinct().Count() == assets.Length, "Provide at least two assets with unique identifiers.");
        foreach (var a in assets)
        {
            Require(AssetKinds.Contains(a.Kind), $"{a.Id}: unsupported asset kind.");
            Require(a.Currency == c.Currency, $"{a.Id}: use base-currency or already hedged returns.");
            // With leverage on, only cash may go negative, down to one minus the maximum leverage;
            // with a maximum of 1.5, cash may reach -0.5 and other assets up to 1.5. Without
            // leverage all bounds lie in 0..1.
            double minimum = InstitutionalOptions.Leverage(c) && a.Kind == "cash" ? 1 - InstitutionalOptions.MaximumLeverage(c) : 0;
            double maximum = InstitutionalOptions.Leverage(c) && a.Kind != "cash" ? InstitutionalOptions.MaximumLeverage(c) : 1;
            Require(a.Minimum >= minimum && a.Maximum <= maximum && a.Minimum <= a.Maximum &&
                    a.Reference >= a.Minimum && a.Reference <= a.Maximum,
                $"{a.Id}: invalid bounds/reference; negative weights are reserved for cash borrowing when leverage is enabled.");
            Require(a.Krd.All(x => x >= 0) && a.SpreadDuration >= 0 && a.Convexity >= 0 &&
                a.EquityBeta >= 0 && a.ForecastError >= 0, $"{a.Id}: sensitivities and forecast error must be nonnegative.");
            // Cash and equity carry no key-rate exposure, and only credit may have spread
            // duration.
            Require(a.Kind is not ("cash" or "equity") || a.Krd.All(x => x == 0), $"{a.Id}: cash/equity KRDs must be zero in this model.");
            Require(a.Kind == "credit" || a.SpreadDuration == 0, $"{a.Id}: only credit supports spread duration.");
            Require(a.Kind != "cash" || a.ForecastError == 0, "Cash forecast uncertainty must enter through interest-rate states.");
        }
        // Reference weights must add to 1 within 1e-8, and the universe must contain a cash asset.
        Require(assets.Any(a => a.Kind == "cash") && Math.Abs(assets.Sum(a => a.Reference) - 1) < 1e-8,
            "Include cash and reference weights summing to 1.");
        // If the minimums add to more than 1 or the maximums to less than 1, no allocation can be
        // fully invested.
        Require(assets.Sum(a => a.Minimum) <= 1 && assets.Sum(a => a.Maximum) >= 1, "Weight bounds cannot sum to one.");
        // Only positive reference weights count toward funded leverage; a negative cash weight
        // does not reduce the total.
        Require(assets.Sum(a => Math.Max(a.Reference, 0)) <= InstitutionalOptions.MaximumLeverage(c) + 1e-8,
            "Reference exceeds max_funded_leverage.");

        var it = new Table(sheets, "Indices", DateColumn.Concat(assets.Select(a => a.Id)).ToArray());
        // Table already requires the date and asset columns and rejects duplicate headers, so an
        // equal count means there are no extra columns.
        Require(it.Headers.Length == assets.Length + 1, "Indices columns must match asset identifiers exactly.");
        var ft = new Table(sheets, "Factors", "date", "rate_2y", "rate_5y", "rate_10y", "rate_20y", "rate_30y", "inflation", "credit_oas", "equity_log_return");
        // Returns are differences of index levels, so 60 factor months need 61 index rows.
        Require(ft.Rows.Count >= 60 && ft.Rows.Count <= 1200 && it.Rows.Count == ft.Rows.Count + 1,
            "Provide 60..1200 aligned return months plus one initial index observation.");
        var idates = it.Rows.Select(it.Date).ToArray(); var fdates = ft.Rows.Select(ft.Date).ToArray();
        // The return for month i is dated at the later of its two index observations, so index
        // dates after the first must equal the factor dates one for one.
        Require(idates.Skip(1).SequenceEqual(fdates), "Factors dates must match computed return dates exactly.");
        // Month numbers are year*12+month, so December 2020 to January 2021 gives 24253 - 24252 =
        // 1; any gap or repeat fails.
        Require(idates.Zip(idates.Skip(1)).All(x => x.Second.Year*12 + x.Second.Month - (x.First.Year*12+x.First.Month) == 1),
            "Index months must be consecutive without duplicates.");
        // Rows are return months; factor columns follow the factorColumns order, so index 6 is
        // credit_oas.
        var logs = new double[ft.Rows.Count, assets.Length]; var factors = new double[ft.Rows.Count, 8];
        string[] factorColumns = ["rate_2y", "rate_5y", "rate_10y", "rate_20y", "rate_30y", "inflation", "credit_oas", "equity_log_return"];
        for (var i = 0; i < ft.Rows.Count; i++)
        {
            for (var k = 0; k < assets.Length; k++)
            {
                var a = it.Number(it.Rows[i], assets[k].Id); var b = it.Number(it.Rows[i + 1], assets[k].Id);
                Require(a > 0 && b > 0, "Index levels must be strictly positive.");
                // Monthly log return from consecutive levels; a move from 100 to 110 gives
                // ln(1.1), about 0.0953.
                logs[i, k] = Math.Log(b) - Math.Log(a);
            }
            for (var k = 0; k < 8; k++) factors[i, k] = ft.Number(ft.Rows[i], factorColumns[k]);
            Require(factors[i, 6] >= 0, "Credit OAS must be nonnegative.");
        }

        Require(sheets.ContainsKey("Views") || sheets.ContainsKey("LTCMA"), "Provide Views or LTCMA with horizon-specific return assumptions.");
        // Rows from both view sheets are merged into one array, so duplicates across the two
        // sheets are caught below.
        View[] views = ViewSheets.Where(sheets.ContainsKey).SelectMany(name =>
        {
            var vt = new Table(sheets, name, "asset_id", "horizon_years", "annual_log_return", "confidence");
            return vt.Rows.Select(r =>
            {
                var id = vt.Text(r, "asset_id");
                // Horizons are given in years and turned into months; 2.5 years gives 30 months,
                // while 0.3 years gives 3.6 and fails the whole-month test.
                double months = 12 * vt.Number(r, "horizon_years"), confidence = vt.Number(r, "confidence");
                // Views may target only known non-cash assets.
                Require(assets.Any(a => a.Id == id && a.Kind != "cash"), $"{name}: unknown asset or unsupported cash view {id}.");
                Require(months is > 0 and <= 1200 && Math.Abs(months - Math.Round(months)) < 1e-8 && confidence is >= 0 and <= 1, "Invalid view horizon/confidence.");
                return new View(id, (int)Math.Round(months), vt.Number(r, "annual_log_return"), confidence);
            });
        }).ToArray();
        // Each asset and month pair may appear at most once across both sheets.
        Require(views.Select(v => (v.AssetId, v.Month)).Distinct().Count() == views.Length, "Duplicate asset/horizon across Views and LTCMA; use one row per asset and horizon.");

        var lt = new Table(sheets, "Liabilities", "payment_month", "amount", "indexation");
        var cash = lt.Rows.Select(r =>
        {
            var month = lt.Number(r, "payment_month"); var amount = lt.Number(r, "amount"); var indexation = lt.Text(r, "indexation");
            // Payment months must be whole numbers in 1..1200 and amounts nonnegative; indexation
            // is exactly fixed or inflation.
            Require(month > 0 && month <= 1200 && month == Math.Truncate(month) && amount >= 0 &&
                    indexation is "fixed" or "inflation", "Invalid liability payment month, amount or indexation.");
            return new Cashflow((int)month, amount, indexation == "inflation");
        }).ToArray();
        Require(c.Mode is "cashflows" or "sensitivity" or "asset_only", "Invalid liability_mode.");
        // Cash buffers depend on known payments, so modes without cashflows must set the buffer to
        // zero.
        Require(c.Mode == "cashflows" || c.Integer("cash_buffer_months") == 0, "Without cashflows, set cash_buffer_months to zero; payment coverage cannot be inferred.");
        if (c.Mode == "cashflows") Require(cash.Sum(x => x.Amount) > 0, "Cashflow liability mode requires positive payment amounts.");
        else Require(cash.Length == 0, "Remove cashflow rows when using sensitivity or asset_only mode; they cannot be silently ignored.");
        // KRD-only liabilities are limited to horizons of at most 12 months and need a positive
        // PV, five nonnegative KRDs and a finite carry.
        if (c.Mode == "sensitivity")
            Require(c.Horizon <= 12 && c.Integer("cash_buffer_months") == 0 && c.Number("liability_pv") > 0 &&
                c.List("liability_krds").Length == 5 && c.List("liability_krds").All(x => x >= 0) &&
                double.IsFinite(c.Number("liability_carry_annual")),
                "KRD-only mode requires PV, five KRDs and explicit carry; it supports <=12 months and no cashflow buffer.");
        if (c.Optional("reported_pv") is { } reported) Require(reported > 0, "reported_pv must be positive.");
        var tolerance = c.Number("pv_reconciliation_tolerance", .005);
        Require(tolerance is > 0 and <= .1, "Invalid PV reconciliation tolerance.");

        var mt = new Table(sheets, "Models", "name", "volatility_scale", "rate_shift", "inflation_shift", "oas_shift");
        // Every asset needs a shift_<id> column; extra columns are not checked here.
        foreach (var a in assets) Require(mt.Headers.Contains($"shift_{a.Id}"), $"Models: missing shift_{a.Id} column.");
        var models = mt.Rows.Select(r => new EconomicModel(mt.Text(r, "name"), mt.Number(r, "volatility_scale"),
            mt.Number(r, "rate_shift"), mt.Number(r, "inflation_shift"), mt.Number(r, "oas_shift"),
            assets.Select(a => mt.Number(r, $"shift_{a.Id}")).ToArray())).ToArray();
        Require(models.Length is >= 1 and <= 8 && models.Select(m => m.Name).Distinct().Count() == models.Length &&
            models.All(m => m.VolatilityScale > 0), "Provide 1..8 unique models with positive volatility scales.");
        // Return shifts for cash assets must be zero in every model.
        Require(models.All(m => assets.Select((a, i) => (a, i)).Where(x => x.a.Kind == "cash").All(x => m.ReturnShifts[x.i] == 0)),
            "Cash return shifts must enter through rate assumptions.");
        // Projected size of the scenario arrays in bytes, 8 per double; the double cast keeps
        // large path counts from overflowing int. With 2000 paths, one model, a 120-month horizon
        // and 4 assets it is 2000*121*20*8, about 38.7 MB.
        double estimatedBytes = (c.Integer("training_paths") + c.Integer("validation_paths")) * (double)models.Length * (c.Horizon + 1) *
                                (assets.Length * 2 + 12) * 8;
        estimatedBytes += c.Integer("validation_paths") * (double)(c.Horizon + 1) * 3 * 8;
        Require(estimatedBytes < 1.5e9, "Scenario configuration exceeds the 1.5 GB estimated working-array limit " +
            "including simultaneous training/validation and detailed paths; reduce paths, horizon, assets or models.");
        var block = c.Integer("bootstrap_block_months");
        // A bootstrap block must fit within the history, from one month up to the number of factor
        // rows.
        Require(block >= 1 && block <= ft.Rows.Count, "Invalid bootstrap block size.");
        // The Constraints sheet is required even when it has only its header row.
        var gt = new Table(sheets, "Constraints", "name", "asset_ids", "min_weight", "max_weight");
        var groups = gt.Rows.Select(r =>
        {
            // A comma-separated id list such as "a, b" becomes ["a","b"]; each id must exist and
            // may appear only once.
            var ids = gt.Text(r, "asset_ids").Split(',').Select(x => x.Trim()).ToArray();
            var min = gt.Number(r, "min_weight"); var max = gt.Number(r, "max_weight");
            Require(ids.All(id => assets.Any(a => a.Id == id)) && ids.Distinct().Count() == ids.Length &&
                min >= 1 - InstitutionalOptions.MaximumLeverage(c) && max <= InstitutionalOptions.MaximumLeverage(c) && min <= max, "Invalid group assets or group limits.");
            // Each group becomes a linear limit with coefficient 1 for member assets and 0
            // elsewhere, bounded by min and max.
            return new LinearLimit(gt.Text(r, "name"), assets.Select(a => ids.Contains(a.Id) ? 1d : 0).ToArray(), min, max);
        }).ToArray();
        Require(groups.Select(g => g.Name).Distinct().Count() == groups.Length,
            "Constraint names must be unique so every reported slack is identifiable.");
        // The catalog is built from the raw Assets sheet, so its asset order is checked against
        // the parsed assets before its metadata is used by position.
        var catalog = AssetCatalog.Inspect(sheets["Assets"]);
        Require(catalog.Assets.Select(a => a.Id).SequenceEqual(assets.Select(a => a.Id)),
            "Asset metadata order does not match the asset universe.");
        var advancedRules = AllocationRules.Read(sheets, catalog);
        // Rule names must be unique across both sources before compiling, so a clash is reported
        // by its own name.
        Require(groups.Select(g => g.Name).Concat(advancedRules.Select(r => r.Name)).Distinct(StringComparer.Ordinal).Count()
            == groups.Length + advancedRules.Length, "Constraint names must be unique across Constraints and AdvancedConstraints.");
        // Compiled rules are appended to the group limits; the uniqueness check is repeated
        // because compiled names may differ from the rule names checked above.
        groups = [.. groups, .. AllocationRules.Compile(advancedRules, catalog)];
        Require(groups.Select(g => g.Name).Distinct(StringComparer.Ordinal).Count() == groups.Length,
            "Generated average-limit names collide with another constraint; rename the rule.");
        // A key stored with a blank value counts as not set, so no KRD gap check runs.
        if (c.Values.TryGetValue("max_key_rate_gap_years", out var gap) && gap != "")
            Require(c.Mode != "asset_only" && c.List("max_key_rate_gap_years").Length == 5 &&
                c.List("max_key_rate_gap_years").All(x => x >= 0), "KRD gap constraints require liabilities and five nonnegative tolerances.");
        var (scenarioViews, goals) = MethodOptions.ReadOptional(sheets, c, assets);
        var glidepath = Array.Empty<GlideStage>();
        if (sheets.ContainsKey("Glidepath"))
        {
            var schedule = new Table(sheets, "Glidepath", "start_month", "objective_mode", "risk_multiplier",
                "objective_weight", "min_expected_gain", "max_loss_cvar", "target_funding_ratio");
            // Blank optional cells become null rather than failing the numeric parse.
            double? optional(System.Collections.Generic.Dictionary<string,object?> row, string key)
                => schedule.Text(row, key, true) == "" ? null : schedule.Number(row, key);
            glidepath = schedule.Rows.Select(row =>
            {
                var start = schedule.Number(row, "start_month");
                // Stages start at a whole month from 0 up to one month before the horizon.
                Require(start == Math.Truncate(start) && start >= 0 && start < c.Horizon,
                    "Glidepath start_month must be a whole month before the horizon.");
                var mode = schedule.Text(row, "objective_mode", true);
                // A blank objective_mode falls back to the global objective_mode setting, or
                // surplus_cvar when that is absent too.
                return new GlideStage((int)start, mode.Length > 0 ? mode : c.Text("objective_mode", "surplus_cvar"),
                    schedule.Number(row, "risk_multiplier"), schedule.Number(row, "objective_weight"),
                    optional(row, "min_expected_gain"), optional(row, "max_loss_cvar"),
                    optional(row, "target_funding_ratio"));
            }).ToArray();
        }
        // Generators other than block_bootstrap add draw storage, sized for the larger of the two
        // path counts.
        if (c.Text("scenario_generator", "block_bootstrap") != "block_bootstrap")
            estimatedBytes += Math.Max(c.Integer("training_paths"), c.Integer("validation_paths")) * (double)c.Horizon *
                              ((assets.Length + 8) * 8 + 32);
        if (MethodOptions.NeedsOutcomes(c))
        {
            var retained = models.Length * 8.0 * 7.0;
            var workspace = 64.0 * c.Integer("training_paths");
            var candidates = 24 + grid.Length + 2 * (c.Integer("frontier_points", 9) + 2) *
                c.Text("frontier_risks", "volatility").Split(',').Length;
            // Retained outcomes grow with the candidate count, which includes frontier points for
            // each listed frontier risk.
            estimatedBytes += retained * (workspace + candidates * c.Integer("validation_paths"));
        }
        if (MethodOptions.EntropyEnabled(c))
            estimatedBytes += (scenarioViews.Length + views.Length) *
                Math.Max(c.Integer("training_paths"), c.Integer("validation_paths")) * 8.0 * 3.0;
        // Second memory check, now including the optional generator, outcome and entropy
        // additions.
        Require(estimatedBytes < 1.5e9, "Optional capabilities exceed the 1.5 GB estimated working-array limit, including " +
            "generator draws, entropy features and retained KL samples; reduce paths, horizon, views, assets or models.");

        // Dates holds the return dates, not the index dates, so it lines up with the rows of
        // LogReturns and Factors.
        var input = new StudyInput { Settings = c, Assets = assets, Dates = fdates, LogReturns = logs, Factors = factors,
            Views = views, Cashflows = cash, Models = models, GroupLimits = groups, SourceSheets = sheets,
            ScenarioViews = scenarioViews, Goals = goals, Glidepath = glidepath, Catalog = catalog,
            AllocationRules = advancedRules, Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(snapshot)).ToLowerInvariant() };
        MethodOptions.Validate(c, input);
        LifecycleOptions.Validate(input);
        // Frontier solves are one per risk measure per point plus two, doubled when liabilities
        // exist; two risks with 9 points in cashflows mode give 2*2*11 = 44.
        long frontierSolves = c.Integer("frontier_enabled", 1) == 1
            ? (c.Mode == "asset_only" ? 1 : 2) * c.Text("frontier_risks", "volatility").Split(',').Length *
              (c.Integer("frontier_points", 9) + 2)
            : 0;
        // Total policy solves: nine fixed ones, one per risk aversion, one per enabled method,
        // plus the frontier solves.
        long mainSolves = 9 + grid.Length + MethodOptions.Enabled(c).Count + frontierSolves;
        // Sum of bucket counts over all grouping columns; it scales the projected GroupAllocations
        // rows.
        int groupingColumns = catalog.GroupingColumns.Sum(col => catalog.Buckets(col).Length);
        // Projected output rows must stay below 100,000; a run over the limit stops here rather
        // than after the simulations.
        Require(mainSolves * 2L * models.Length * InstitutionalOptions.RiskMonths(input).Length * groupingColumns < 100000,
            "Estimated GroupAllocations output exceeds 100,000 rows; reduce categorical metadata columns, horizons, models or frontier points.");
        Require(mainSolves * 2L * models.Length * InstitutionalOptions.RiskMonths(input).Length * 2L * 3L *
            InstitutionalOptions.Levels(c).Length < 100000,
            "Estimated TailRisk output exceeds 100,000 rows; reduce horizons, confidence levels, frontier points, methods or models.");
        // Frontier cost in path-months; the sum 4 plus twice the assets times the iterations
        // stands for evaluations per iteration.
        long frontierWork = c.Integer("frontier_enabled", 1) != 1 ? 0 :
            (c.Mode == "asset_only" ? 1L : 2L) * c.Text("frontier_risks", "volatility").Split(',').Length *
            (c.Integer("frontier_points", 9) + 2) * c.Integer("frontier_multi_starts", 1) *
            (4L + 2L * assets.Length * c.Integer("frontier_iterations", 4)) * c.Integer("training_paths") *
            models.Length * c.Horizon;
        Require(frontierWork <= 1_000_000_000L,
            "Frontier workload exceeds one billion estimated path-months; reduce frontier iterations/points, " +
            "frontier_multi_starts, training paths, assets, models or horizon; or set frontier_enabled=0 for " +
            "candidate-only charts.");
        // Lifecycle search cost counts only when lifecycle is active, scaling with stages,
        // iterations, sweeps, starts, assets, paths, models and horizon.
        long lifecycleWork = !LifecycleOptions.Active(input) ? 0 :
            (long)glidepath.Length * c.Integer("lifecycle_iterations", 8) * c.Integer("lifecycle_sweeps", 2) *
            c.Integer("lifecycle_multi_starts", 1) * 2L * assets.Length * c.Integer("training_paths") * models.Length * c.Horizon;
        Require(lifecycleWork <= 1_000_000_000L, "Lifecycle workload exceeds one billion estimated path-months; reduce stages, passes, sweeps or paths.");
        // Fan-chart rows are one per solve, model and month including month zero; 30 solves, 2
        // models and 120 months give 7260.
        Require(mainSolves * models.Length * (c.Horizon + 1) < 100000,
            "Monthly fan-chart output exceeds 100,000 rows; reduce policies, models or horizon.");
        // Bytes for captured risk profiles and per-month records, added to the scenario estimate
        // for the final 1.5 GB check.
        long riskCaptureBytes = Math.Max(c.Integer("training_paths"), c.Integer("validation_paths")) *
            (long)InstitutionalOptions.RiskMonths(input).Length * 9L * 8L +
            (mainSolves * 2L + assets.Length * 2L) * models.Length * InstitutionalOptions.RiskMonths(input).Length * (400L + 6L *
            InstitutionalOptions.Levels(c).Length * 160L);
        riskCaptureBytes += mainSolves * models.Length * (c.Horizon + 1) * 600L +
            mainSolves * 2L * models.Length * InstitutionalOptions.RiskMonths(input).Length * assets.Length * 8L;
        riskCaptureBytes += mainSolves * 2L * models.Length * InstitutionalOptions.RiskMonths(input).Length * groupingColumns * 300L;
        Require(estimatedBytes + riskCaptureBytes < 1.5e9,
            "Risk capture and retained profiles exceed the 1.5 GB estimated working-array limit.");
        // A legacy setting is accepted but only flagged, since the key is still on the whitelist.
        if (c.Values.TryGetValue("inflation_projection_speed", out var ignoredSpeed) && ignoredSpeed != "")
            input.Warnings.Add("inflation_projection_speed is no longer used: indexed liabilities follow the simulated inflation of each economic model (long_run_state, inflation_shift and mean_reversion_annual).");
        if (scenarioViews.Length > 0 && !MethodOptions.EntropyEnabled(c))
            input.Warnings.Add("ScenarioViews rows are inactive: enable entropy pooling to apply them.");
        if (glidepath.Length > 0 && !LifecycleOptions.Active(input))
            input.Warnings.Add("Glidepath rows are inactive; set lifecycle_enabled=1 to apply dated budgets and search a precommitted allocation schedule.");
        if (c.Text("scenario_generator", "block_bootstrap") == "neural_vae" || MethodOptions.Enabled(c).Contains("rl"))
            input.Warnings.Add("Neural generation and tabular reinforcement learning are experimental; examine held-out and policy diagnostics before drawing conclusions.");
        if (InstitutionalOptions.Leverage(c))
            input.Warnings.Add("Leverage uses long funded securities and one negative cash/borrowing weight. " +
                "Borrowing accrues the cash-rate proxy plus spread; maintenance breaches trigger full " +
                "deleveraging, and lender recourse survives insolvency. Securities shorting, derivatives, " +
                "collateral haircuts and prime-broker netting are not represented.");
        // These three notes are added to every input, whatever the settings.
        input.Warnings.Add("Bond returns use carry/KRD/convexity proxies; 2-year yield is the cash-rate proxy. Exact instrument pricing, FX, derivatives and private assets are not modelled.");
        input.Warnings.Add("Allocation search is local: it may not find the best possible allocation. Optional KL DRO uses an explicit finite-support ambiguity set for expected reward; empirical CVaR budgets keep the stated scenario distribution.");
        input.Warnings.Add("Inputs are expected annual average log returns. Provider CAGR and arithmetic forecasts require conversion before entry.");
        if (advancedRules.Length > 0)
            input.Warnings.Add("Metadata, duration and relative-weight rules apply to target allocations at every decision. Metrics are fixed workbook values, not simulated future instrument durations or continuous limits on drifted holdings. " +
                "Sleeve averages enforce a positive sleeve-weight floor. Classification sector limits require supplied look-through exposure columns to constrain sectors within an index.");
        if (c.Mode == "sensitivity") input.Warnings.Add("KRD-only liabilities have local rate sensitivity and assumed carry; no payment/runoff coverage can be inferred.");
        if (c.Integer("validation_paths") < 1000)
            input.Warnings.Add("Fewer than 1,000 validation paths per model: tail and funding estimates may be noisy.");
        foreach (var label in new[] { "training_paths", "validation_paths" })
        {
            // Tail observations are paths times (1 - confidence); 1000 paths at 0.95 give 50,
            // while 500 give 25 and trigger the warning.
            var effectiveTail = c.Integer(label) * (1 - c.Number("cvar_confidence"));
            if (effectiveTail < 30)
                input.Warnings.Add($"{label}: CVaR uses only {effectiveTail:F1} effective tail observations per model; increase the paths for more precise allocations. A bootstrap cannot recover unobserved extremes.");
        }
        // Suppressed when lifecycle is active.
        if (!checkpoints.Contains(c.Horizon) && !LifecycleOptions.Active(input))
            input.Warnings.Add("The final month is absent from checkpoints_months; peak-deficit CVaR does not include the terminal checkpoint.");
        return input;
    }

    /// <summary>One worksheet with a required header row; blank rows are skipped and stray values rejected.</summary>
    sealed class Table
    {
        /// <summary>
        /// Sheet name, used as the prefix of every error message from this table.
        /// </summary>
        public string Name { get; }
        public string[] Headers { get; }
        public List<Dictionary<string, object?>> Rows { get; } = new();

        /// <summary>
        /// Reads the whole sheet at construction; row 1 is the header and the required columns must
        /// be present, though extra columns are allowed.
        /// </summary>
        public Table(Dictionary<string, SheetData> sheets, string name, params string[] required)
        {
            Name = name;
            if (!sheets.TryGetValue(name, out var sheet) || sheet.Rows.Count == 0)
                throw new InputException($"Missing worksheet {name} with a header in row 1.");
            // Header cells are turned into strings with the invariant culture and trimmed, so a
            // blank or null cell becomes an empty header and is rejected below.
            Headers = sheet.Rows[0].Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray();
            if (Headers.Any(h => h == "") || Headers.Distinct().Count() != Headers.Length)
                throw new InputException($"{name}: blank or duplicate column headers.");
            foreach (var column in required)
                if (!Headers.Contains(column)) throw new InputException($"{name}: missing column {column}.");
            for (var i = 1; i < sheet.Rows.Count; i++)
            {
                var row = sheet.Rows[i];
                // Rows whose cells are all null or empty are skipped, so blank separator lines
                // never become data.
                if (row.All(v => v is null || v.ToString() == "")) continue;
                // Cells beyond the last header must be null; any value there fails with the row
                // number as it appears in Excel.
                if (row.Length > Headers.Length && row.Skip(Headers.Length).Any(v => v is not null))
                    throw new InputException($"{name}: values beyond the headers at row {i + 1}.");
                // Each row becomes a header-to-value map; rows shorter than the header get null
                // for the missing cells.
                Rows.Add(Headers.Select((h, k) => (Header: h, Value: k < row.Length ? row[k] : null))
                    .ToDictionary(x => x.Header, x => x.Value));
            }
        }

        /// <summary>
        /// A missing key and a blank cell are treated alike: both give an empty string, which is an
        /// error unless optional is set.
        /// </summary>
        public string Text(Dictionary<string, object?> row, string key, bool optional = false)
        {
            var text = row.TryGetValue(key, out var value)
                ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? ""
                : "";
            if (text == "" && !optional) throw new InputException($"{Name}: blank {key}.");
            return text;
        }

        public double Number(Dictionary<string, object?> row, string key)
        {
            // Parses with the invariant culture and rejects NaN and infinities, so "1,5" or
            // "Infinity" both fail.
            if (!double.TryParse(Text(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                throw new InputException($"{Name}: {key} must be a finite numeric value.");
            return number;
        }

        public DateTime Date(Dictionary<string, object?> row)
        {
            // A numeric cell is taken as an Excel serial date and its time part is dropped; text
            // must match one of the ISO formats exactly.
            if (row["date"] is double serial) return DateTime.FromOADate(serial).Date;
            if (!DateTime.TryParseExact(Text(row, "date"), new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fffZ" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new InputException($"{Name}: use real Excel dates or ISO dates yyyy-MM-dd.");
            return date.Date;
        }
    }
}
