using System.Globalization;
using System.Text.Json;

namespace MimeNo.Automation;

/// <summary>
/// Builds the list of <see cref="BatchRun"/>s one batch sweep solves — from a folder of workbooks, or
/// from a batch manifest that puts a name, a regime set and (optionally) an edit list against each one.
/// </summary>
public static class BatchPlan
{
    /// <summary>
    /// Lists every workbook (.xlsx / .xlsm) under <paramref name="folder"/>, ordered by path.
    /// <paramref name="recursive"/> is off by default, so only the folder's own files become runs.
    /// </summary>
    public static IReadOnlyList<BatchRun> FromFolder(string folder, bool recursive = false,
        IReadOnlyList<string>? regimes = null, string? scenario = null, string? keyRateBucket = null,
        string? defaults = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        string full = Path.GetFullPath(folder);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException($"There is no folder {full}.");
        }

        List<string> workbooks = Directory.EnumerateFiles(full, "*.*",
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal))   // Excel's lock copies
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The name comes from the path relative to the folder without its extension, so
        // "sub/a.xlsx" becomes "sub-a" once cleaned.
        return workbooks.Select(f => new BatchRun(
            UniqueName(SafeName(Path.ChangeExtension(Path.GetRelativePath(full, f), null)), taken),
            f, regimes, scenario, keyRateBucket, defaults, Array.Empty<EditStep>())).ToList();
    }

    /// <summary>
    /// Reads a batch manifest: a JSON object with a "runs" list and an optional "defaults" object whose
    /// settings apply to every run that does not set its own. Unknown keys are ignored.
    /// </summary>
    public static IReadOnlyList<BatchRun> FromManifest(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;
        string shown = Path.GetFileName(full);

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(File.ReadAllText(full), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{shown} is not a valid batch manifest: {ex.Message}", ex);
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("runs", out JsonElement runsEl)
                || runsEl.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException($"{shown}: a batch manifest is an object with a \"runs\" array.");
            }

            // A missing or non-object "defaults" leaves an undefined element; Setting and the
            // regimes lookup check ValueKind before reading it.
            JsonElement defaults = root.TryGetProperty("defaults", out JsonElement dEl)
                                   && dEl.ValueKind == JsonValueKind.Object ? dEl : default;

            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var runs = new List<BatchRun>();
            int index = 0;
            foreach (JsonElement item in runsEl.EnumerateArray())
            {
                index++;
                // The run number counts from 1 so messages match how a person counts the
                // manifest's runs.
                string where = $"{shown}, run {index.ToString(CultureInfo.InvariantCulture)}";
                if (item.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException($"{where}: a run is a JSON object.");
                }

                // A "workbook" set on the run or in defaults wins over any "savedRun", even one
                // set on the run itself.
                string workbook = Setting(item, defaults, "workbook")
                                  ?? Setting(item, defaults, "savedRun")
                                  ?? throw new InvalidDataException(
                                      $"{where}: \"workbook\" names the input workbook (or \"savedRun\" a saved run).");
                // Relative workbook paths resolve against the manifest's folder, not the current
                // directory.
                string source = Path.GetFullPath(Path.Combine(dir, workbook));

                string requested = Text(item, "name") ?? Path.GetFileNameWithoutExtension(source);
                string name = SafeName(requested);
                // Names are compared after cleaning and ignoring case, so "Base run" and
                // "base-run" collide here. A manifest name clash throws instead of getting a
                // suffix.
                if (!taken.Add(name))
                {
                    throw new InvalidDataException(
                        $"{where}: the name '{requested}' is used twice; each run needs its own.");
                }

                // Only an absent "regimes" key falls back to defaults; a run with an empty or
                // non-list value gets an empty list or null and does not inherit.
                IReadOnlyList<string>? regimes = List(item, "regimes")
                                                 ?? (defaults.ValueKind == JsonValueKind.Object
                                                     ? List(defaults, "regimes") : null);

                IReadOnlyList<EditStep> edits;
                if (item.TryGetProperty("edits", out JsonElement editsEl))
                {
                    // A string value names an edit file relative to the manifest's folder; any
                    // other JSON value is read as an inline edit list.
                    edits = editsEl.ValueKind == JsonValueKind.String
                        ? EditList.Read(Path.Combine(dir, editsEl.GetString() ?? string.Empty))
                        : EditList.Parse(editsEl, dir, where);
                }
                else
                {
                    edits = Array.Empty<EditStep>();
                }

                runs.Add(new BatchRun(name, source,
                    regimes: regimes,
                    scenario: Setting(item, defaults, "scenario"),
                    keyRateBucket: Setting(item, defaults, "bucket"),
                    defaultsName: Setting(item, defaults, "defaults"),
                    edits: edits));
            }

            // An empty "runs" array is an error rather than a batch that does nothing.
            if (runs.Count == 0)
            {
                throw new InvalidDataException($"{shown}: the manifest lists no runs.");
            }

            return runs;
        }
    }

    /// <summary>
    /// A run's name, made safe for a folder and a file title: letters, digits, underscores, and dashes
    /// and dots inside it. Empty input falls back to "run".
    /// </summary>
    public static string SafeName(string name)
    {
        // Every character that is not a letter, digit, dash, dot or underscore becomes a dash, so
        // "Q4 base/v2" becomes "Q4-base-v2". Two different names can clean to the same result.
        string cleaned = new((name ?? string.Empty).Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-')
            .ToArray());
        // Dots and dashes are trimmed only at the ends, so "..a.b--" keeps "a.b"; input made only
        // of punctuation or spaces falls back to "run" rather than an empty folder name.
        return cleaned.Trim('.', '-') is { Length: > 0 } kept ? kept : "run";
    }

    /// <summary>
    /// Two workbooks in different sub-folders can share a file name; the second one gets "-2", "-3", …
    /// so every run keeps its own results directory.
    /// </summary>
    private static string UniqueName(string name, HashSet<string> taken)
    {
        string result = name;
        // Tries the plain name first, then "-2", "-3" and so on until the case-insensitive set
        // accepts one. The set is shared across the whole call, so order decides which workbook
        // keeps the plain name.
        for (int suffix = 2; !taken.Add(result); suffix++)
        {
            result = $"{name}-{suffix.ToString(CultureInfo.InvariantCulture)}";
        }

        return result;
    }

    private static string? Setting(JsonElement run, JsonElement defaults, string name)
    {
        string? fromRun = Text(run, name);
        if (fromRun is not null)
        {
            return fromRun;
        }

        return defaults.ValueKind == JsonValueKind.Object ? Text(defaults, name) : null;
    }

    /// <summary>
    /// Whitespace-only strings count as absent, so they fall through to defaults; values are
    /// trimmed.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    /// <summary>
    /// A list written as a JSON array or, for short lists, as one comma-separated string.
    /// Null when the key is absent.
    /// </summary>
    private static List<string>? List(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.Array:
                // Non-string and blank entries are dropped without error.
                return value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!.Trim()).Where(v => v.Length > 0).ToList();
            case JsonValueKind.String:
                return value.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries
                                                     | StringSplitOptions.TrimEntries).ToList();
            default:
                return null;
        }
    }
}
