using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Automation.Results;

/// <summary>
/// Serialises a result set to the two documented forms — a human-readable CSV folder
/// and a machine-readable, versioned JSON file — and reads the JSON back for comparison.
/// </summary>
public static class ResultSetWriter
{
    // Property names are written camelCase to match the names the file documents.
    // UnsafeRelaxedJsonEscaping so non-ASCII text is not \u-escaped; the content is not HTML.
    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    /// <summary>
    /// The options are frozen after creation, so the shared static instance cannot be changed by a
    /// caller after first use.
    /// </summary>
    private static JsonSerializerOptions CreateOptions()
    {
        // With strict number handling, numbers must be JSON numbers, never quoted strings, on both
        // write and read.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // A dictionary's keys (Seeds) are written as they are, not renamed.
            DictionaryKeyPolicy = null,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.Strict,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        };
        // The default resolver is filled in before freezing. Without it, read-only options would
        // have no type information to serialise with.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    // ---- JSON ----------------------------------------------------------------

    public static string ToJson(ResultSet results)
    {
        ArgumentNullException.ThrowIfNull(results);
        return JsonSerializer.Serialize(results, JsonOptions);
    }

    /// <summary>
    /// The path is written as given. Only the parent folder is resolved from the full path so it
    /// can be created first.
    /// </summary>
    public static void WriteJson(ResultSet results, string path)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // A direct create-or-overwrite.
        using var stream = File.Create(path);
        // This streams straight to the file, so a failure partway leaves a truncated file behind.
        JsonSerializer.Serialize(stream, results, JsonOptions);
    }

    /// <summary>
    /// Reads a results JSON file back. Cell values serialise as plain JSON scalars;
    /// the deserialiser cannot know whether "0.1" was a number or a string, so
    /// scalars are mapped by JSON kind: number → double, string → string, true/false
    /// → bool, null → null.
    /// </summary>
    public static ResultSet ReadJson(string json)
    {
        // An empty or whitespace document is rejected before parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        // A JSON literal null deserialises to null and is reported as holding no results.
        var document = JsonSerializer.Deserialize<ResultSet>(json, JsonOptions)
            ?? throw new InvalidDataException("The file holds no results.");

        if (!string.Equals(document.Format, "scrcalc.results", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Not an SCR Calculator results file (format '{document.Format}').");
        }
        // Only the major version has to match. For example, 1.0 or 1.7 is read by this reader and
        // 2.0 is refused.
        const string supported = "1.1";
        if (document.FormatVersion.Split('.')[0] != supported.Split('.')[0])
        {
            throw new InvalidDataException($"Results format {document.FormatVersion} cannot be read by this version (it reads {supported}).");
        }

        foreach (var table in document.Tables)
        {
            foreach (var row in table.Rows)
            {
                for (var i = 0; i < row.Length; i++)
                {
                    // Cells arrive as JsonElement because rows are object arrays. Converting them
                    // here gives callers plain doubles, strings and bools.
                    row[i] = row[i] is JsonElement e ? FromJson(e) : row[i];
                }
            }
        }
        return document;
    }

    /// <summary>
    /// Arrays and objects also map to null, so a cell can never hold a nested structure after
    /// reading.
    /// </summary>
    private static object? FromJson(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    // ---- CSV folder ------------------------------------------------------------

    private static readonly string[] CheckColumns = ["severity", "source", "sheet", "location", "message", "suggestedAction"];

    /// <summary>
    /// Writes <c>results.json</c>, <c>identity.csv</c>, one table per CSV, and
    /// <c>checks.csv</c> into <paramref name="folder"/>; returns what was written.
    /// </summary>
    public static IReadOnlyList<string> Write(ResultSet results, string folder, bool csv = true)
    {
        // results.json is always written. The CSV folder is optional.
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        folder = Path.GetFullPath(folder);
        // The folder is created here even though WriteJson would create it too, so the combined
        // path is guaranteed to exist.
        Directory.CreateDirectory(folder);

        var json = Path.Combine(folder, "results.json");
        WriteJson(results, json);
        var written = new List<string> { json };

        if (csv)
        {
            written.AddRange(WriteCsv(results, folder));
        }

        return written;
    }

    /// <summary>Writes only the CSV forms of <paramref name="results"/> into <paramref name="folder"/>.</summary>
    public static IReadOnlyList<string> WriteCsv(ResultSet results, string folder)
    {
        // The same checks as Write, so WriteCsv can be called on its own.
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);

        var files = new List<string>();

        // This records each file only after it is written, so the returned list holds the paths
        // actually produced, in order.
        void Csv(string name, IEnumerable<string> header, IEnumerable<IEnumerable<object?>> rows)
        {
            var path = Path.Combine(folder, name);
            WriteCsvFile(path, header, rows);
            files.Add(path);
        }

        var identity = results.Identity;
        // Identity is written as field/value rows, not as columns, so new fields add rows without
        // changing the header.
        Csv("identity.csv", ["field", "value"],
            new[]
            {
                new object?[] { "format", results.Format },
                new object?[] { "formatVersion", results.FormatVersion },
                new object?[] { "app", identity.App },
                new object?[] { "appVersion", identity.AppVersion },
                new object?[] { "sourceKind", identity.Source.Kind },
                new object?[] { "sourceFile", identity.Source.File },
                new object?[] { "sourceSha256", identity.Source.Sha256 },
                new object?[] { "sourceEdited", identity.Source.Edited },
                new object?[] { "runName", identity.RunName },
                new object?[] { "valuationDate", identity.ValuationDate },
                new object?[] { "reportingCurrency", identity.ReportingCurrency },
                new object?[] { "regimes", string.Join(" ", identity.Regimes) },
                new object?[] { "scenario", identity.Scenario },
                new object?[] { "keyRateBucket", identity.KeyRateBucket },
                new object?[] { "seeds", string.Join(" ", identity.Seeds.Select(s => s.Key + "=" + s.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))) },
                new object?[] { "usesDemoInputs", identity.UsesDemoInputs },
                new object?[] { "calculatedAtUtc", identity.CalculatedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture) },
                new object?[] { "durationMs", (double)identity.DurationMs },
            });

        // Notes are joined with " | " so each regime stays on one CSV line.
        Csv("regimes.csv",
            ["id", "name", "on", "calculated", "currency", "requirement", "requirementName", "capital", "capitalName", "ratio", "ratioName", "level", "status", "failure", "notes"],
            results.Regimes.Select(r => new object?[]
            {
                r.Id, r.Name, r.On, r.Calculated, r.Currency, r.Requirement, r.RequirementName, r.Capital,
                r.CapitalName, r.Ratio, r.RatioName, r.Level, r.Status, r.Failure, string.Join(" | ", r.Notes),
            }));

        Csv("checks.csv", CheckColumns, results.Checks.Select(CheckRow));

        // Row and durationMs are cast to double so they go through the double formatting path like
        // every other number.
        Csv("values.csv",
            ["regime", "table", "itemKind", "row", "item", "metric", "value"],
            results.LongValues().Select(v => new object?[] { v.Regime, v.Table, v.ItemKind, (double)v.Row, v.Item, v.Metric, v.Value }));

        // Table names become file names under a tables subfolder, and WriteCsvFile creates that
        // subfolder.
        foreach (var table in results.Tables)
        {
            Csv(Path.Combine("tables", table.Name + ".csv"), table.Columns.Select(c => c.Name), table.Rows);
        }

        return files;
    }

    private static object?[] CheckRow(ResultCheck c) => [c.Severity, c.Source, c.Sheet, c.Location, c.Message, c.SuggestedAction];

    /// <summary>
    /// Writes checks to <paramref name="path"/> in the one shape checks.csv has.
    /// Pass an empty sequence for a run that produced none.
    /// </summary>
    public static void WriteChecksCsv(IEnumerable<ResultCheck> checks, string path)
    {
        // Only checks is validated here. The path is validated by WriteCsvFile.
        ArgumentNullException.ThrowIfNull(checks);
        WriteCsvFile(path, CheckColumns, checks.Select(CheckRow));
    }

    /// <summary>
    /// Writes one RFC-4180 CSV file: CRLF newlines, UTF-8 without a BOM, quote a
    /// field only when it must be. Doubles round-trip ("R") and use the invariant
    /// culture; non-finite doubles are empty cells (the honesty rule).
    /// </summary>
    public static void WriteCsvFile(string path, IEnumerable<string> header, IEnumerable<IEnumerable<object?>> rows)
    {
        // A blank path is rejected before the folder is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The CRLF newline and no-BOM UTF-8 are set on the writer, so every line, including the
        // header, gets them.
        using var writer = new StreamWriter(path, append: false, encoding: new UTF8Encoding(false)) { NewLine = "\r\n" };
        writer.WriteLine(Line(header));
        foreach (var row in rows)
        {
            writer.WriteLine(Line(row));
        }
    }

    /// <summary>
    /// No trailing comma is added. A row with fewer cells than the header produces a shorter line.
    /// </summary>
    private static string Line(IEnumerable<object?> cells) => string.Join(",", cells.Select(Field));

    /// <summary>
    /// Only the field's content is quoted and escaped here. Commas and newlines are added by the
    /// callers.
    /// </summary>
    internal static string Field(object? value)
    {
        // The order matters: double and bool are matched before IFormattable, so NaN and infinity
        // become empty and bools stay lowercase.
        var text = value switch
        {
            null => string.Empty,
            double d => double.IsFinite(d) ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };

        // Fields are quoted when they contain a comma, quote, CR or LF, or start or end with
        // whitespace. Inner quotes are doubled, so a"b becomes "a""b". Empty text is never quoted.
        return text.Length > 0 && (text.IndexOfAny([',', '"', '\r', '\n']) >= 0 || char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]))
            ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : text;
    }
}
