/*
 * Builds Excel dropdown list validations for a workbook held as SheetData per sheet. Choices picks
 * the allowed values for a cell from the sheet name and the column's text in row 0; on Settings it
 * also uses the key in column 0 of that row. For walks every sheet except Guide and turns each
 * non-empty choice set into a ListValidation range. Most lists become quoted inline literals,
 * while asset id columns point at the asset_id column of the Assets sheet.
 */
using System.Globalization;

namespace MimeNo.Bratedor;

/// <summary>
/// Range is an A1 address such as a single Settings cell or a column span from row 2; Formula is a
/// quoted inline list or a sheet range reference.
/// </summary>
public sealed record ListValidation(string Range, string Formula);

public static class BratedorInputLists
{
    /// <summary>
    /// Column validations end at this row unless the sheet is longer; for example, 950 rows give
    /// 950 + 200 = 1150.
    /// </summary>
    public const int LastListRow = 1000;

    static readonly string[] ObjectiveModes = [
        "surplus_cvar", "asset_cvar", "terminal_surplus_cvar", "asset_variance", "surplus_variance",
        "asset_max_drawdown_cvar", "surplus_max_drawdown_cvar", "expected_utility", "goals"
    ];
    /// <summary>
    /// Returns an empty string when there is no header row or the column lies past its end, so
    /// callers compare without null checks.
    /// </summary>
    static string Header(SheetData sheet, int column) =>
        sheet.Rows.Count > 0 && column < sheet.Rows[0].Length ? Convert.ToString(sheet.Rows[0][column], CultureInfo.InvariantCulture) ?? "" : "";
    public static string[] Choices(IReadOnlyDictionary<string, SheetData> sheets, string name, int row, int column)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        var sheet = sheets[name];
        var header = Header(sheet, column);
        // Outside Assets, asset id columns offer the distinct non-null ids under Assets' asset_id
        // header, skipping its header row; the Assets sheet itself gets no list here.
        if ((header == "asset_id" || header == "relative_asset_id") && name != "Assets")
        {
            if (!sheets.TryGetValue("Assets", out var assets) || assets.Rows.Count == 0) return [];
            var idColumn = Array.FindIndex(assets.Rows[0], value => value?.ToString() == "asset_id");
            return idColumn < 0
                ? []
                : assets.Rows.Skip(1)
                    .Where(values => values.Length > idColumn && values[idColumn] != null)
                    .Select(values => values[idColumn]!.ToString()!)
                    .Distinct(StringComparer.Ordinal).ToArray();
        }
        if (header == "statistic") return ["annual_log_return", "relative_log_return", "second_moment_log_return", "outperformance_probability", "drawdown_probability", "factor_probability", "factor_mean"];
        if (header == "factor") return ["rate_2y", "rate_5y", "rate_10y", "rate_20y", "rate_30y", "inflation", "credit_oas"];
        if (header == "kind") return ["cash", "government", "credit", "equity"];
        if (header == "indexation") return ["fixed", "inflation"];
        if (header == "enabled") return ["0", "1"];
        if (name == "AdvancedConstraints" && header == "type") return ["weight", "metric", "relationship"];
        if (name == "AdvancedConstraints" && header == "aggregation") return ["nav", "selected_average"];
        if (header == "relation") return [">=", "<=", "="];
        // Returns a copy so callers cannot alter the shared array.
        if (header == "objective_mode") return (string[])ObjectiveModes.Clone();
        if (name == "Goals" && header == "basis") return ["real_assets", "real_surplus", "funding_ratio"];
        // Settings is key/value: the list for column 1 depends on the key in column 0 of the same
        // row, and a row past the sheet yields nothing.
        if (name == "Settings" && column == 1 && row < sheet.Rows.Count)
        {
            var key = sheet.Rows[row].FirstOrDefault()?.ToString() ?? "";
            return key switch
            {
                "liability_mode" => ["asset_only", "cashflows", "sensitivity"],
                "run_mode" => ["single", "compare"],
                "selected_method" => RunOptions.Methods.Select(method => method.Item1).ToArray(),
                "forecast_mode" => ["prior_blend", "bayesian", "black_litterman", "entropy_pooling"],
                "scenario_generator" => ["block_bootstrap", "regime_bootstrap", "gaussian_copula", "student_copula", "neural_vae"],
                "uncertainty_mode" => ["none", "model_set", "parameter_robust", "kl_dro"],
                "bl_prior" => ["asset_priors", "equilibrium"],
                "enable_leverage" or "frontier_enabled" or "enable_entropy_pooling"
                    or "bayesian_predictive_errors" or "lifecycle_enabled" or "run_stability_enabled"
                    or "run_asset_diagnostics_enabled" or "run_lifecycle_comparison_enabled" => ["0", "1"],
                "objective_mode" => (string[])ObjectiveModes.Clone(),
                _ => []
            };
        }
        return [];
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<ListValidation>> For(
        IReadOnlyDictionary<string, SheetData> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        var result = new Dictionary<string, IReadOnlyList<ListValidation>>(StringComparer.Ordinal);
        foreach (var (name, sheet) in sheets)
        {
            if (name == "Guide" || sheet.Rows.Count == 0) continue;
            var validations = new List<ListValidation>();
            if (name == "Settings")
            {
                for (var row = 1; row < sheet.Rows.Count; row++)
                {
                    // Each Settings row gets its own single-cell validation; index 1 maps to B2
                    // because Excel rows start at 1.
                    var choices = Choices(sheets, name, row, 1);
                    if (choices is { Length: > 0 })
                        validations.Add(new ListValidation($"B{row + 1}", Inline(choices)));
                }
            }
            else
            {
                var lastRow = Math.Max(LastListRow, sheet.Rows.Count + 200);
                for (var column = 0; column < sheet.Rows[0].Length; column++)
                {
                    var header = Header(sheet, column);
                    // Outside Settings the row argument is not used to pick choices, so 1 is
                    // passed.
                    var choices = Choices(sheets, name, 1, column);
                    if (choices.Length == 0) continue;
                    var letter = ExcelWorkbook.ColumnName(column);
                    // Asset columns use a range reference, so a long id list is not lost to the
                    // inline length cap; an empty formula skips the column.
                    var formula = header is "asset_id" or "relative_asset_id" ? AssetIds(sheets) : Inline(choices);
                    if (formula.Length > 0)
                        validations.Add(new ListValidation($"{letter}2:{letter}{lastRow}", formula));
                }
            }
            if (validations.Count > 0) result[name] = validations;
        }
        return result;
    }

    static string Inline(IEnumerable<string> values)
    {
        var formula = "\"" + string.Join(",", values) + "\"";
        // Excel limits an inline list source to 255 characters; longer lists come back empty and
        // For drops them.
        return formula.Length <= 255 ? formula : string.Empty;
    }

    static string AssetIds(IReadOnlyDictionary<string, SheetData> sheets)
    {
        // At least one data row below the header is needed for a non-empty range.
        if (!sheets.TryGetValue("Assets", out var assets) || assets.Rows.Count < 2) return string.Empty;
        var id = Array.FindIndex(assets.Rows[0], value => value?.ToString() == "asset_id");
        if (id < 0) return string.Empty;
        var letter = ExcelWorkbook.ColumnName(id);
        // Absolute reference from row 2 to the last Assets row; an 11-row sheet (header plus ten
        // ids) gives rows $2 to $11.
        return $"Assets!${letter}$2:${letter}${assets.Rows.Count}";
    }
}
