using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MimeNo.Automation;

/// <summary>
/// Application edits as data: one JSON file is a reviewable, repeatable batch of changes to the
/// contracts and trades on the book, applied to whatever the app has open.
///
/// <code>{ "edits": [
///   { "kind": "sft", "id": "REPO-01", "set": { "HaircutRate": 0.03, "InstructedDate": "2026-05-28" } },
///   { "kind": "asset", "rows": "updated_assets.csv" },
///   { "kind": "asset", "id": "LEGACY", "remove": true }
/// ] }</code>
///
/// Each edit names an item (kind plus id) and does one thing: <c>set</c> changes named fields the way
/// the Edit dialog would, <c>rows</c> re-keys a whole set from a CSV of the same columns
/// <c>ecl import</c> reads (identified by id), and <c>remove</c> takes it off the book. Field names are
/// the model's own (see <c>--list</c>); numbers are plain values and dates are yyyy-MM-dd. A <c>rows</c>
/// path is relative to the folder of the edits file.
/// </summary>
public static class EditList
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Read an edits file.</summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is blank.</exception>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="InvalidDataException">
    /// The file is invalid JSON or an edit is malformed; the message names which edit.
    /// </exception>
    public static IReadOnlyList<EditStep> Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        JsonDocument file;
        try
        {
            file = JsonDocument.Parse(File.ReadAllText(full),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(Path.GetFileName(full) + " is not a valid edit list: " + error.Message, error);
        }

        // Disposal waits until Parse returns; every value Parse keeps is already copied out as a
        // string, double, bool or null, so nothing refers back into the pooled document.
        using (file)
        {
            // A path with no directory part (a root) gives null here, and relative rows paths then
            // resolve against the current directory.
            return Parse(file.RootElement, Path.GetDirectoryName(full) ?? Environment.CurrentDirectory,
                Path.GetFileName(full));
        }
    }

    /// <summary>
    /// The edits in <paramref name="element"/>: an object with an <c>edits</c> array (a job file is one)
    /// or the array itself. <paramref name="folder"/> resolves relative <c>rows</c> paths.
    /// </summary>
    /// <param name="where">What to call the source, for error messages.</param>
    public static IReadOnlyList<EditStep> Parse(JsonElement element, string folder, string where = "the edit list")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // An object without an edits property is not unwrapped and fails the array check below, so
        // a job file with a misspelt key is refused rather than read as empty.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("edits", out var edits))
        {
            element = edits;
        }

        if (element.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(where + ": the edits are a JSON array.");
        }

        var steps = new List<EditStep>();
        var index = 0;
        foreach (var entry in element.EnumerateArray())
        {
            // Counting starts at 1 so the message matches how a person counts edits in the file.
            index++;
            var where_ = where + ", edit " + index.ToString(CultureInfo.InvariantCulture);
            if (entry.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(where_ + ": an edit is a JSON object.");
            }

            var kind = Text(entry, "kind")
                ?? throw new InvalidDataException(where_ + ": \"kind\" is missing (asset, liability, derivative, sft).");
            try
            {
                // The kind is checked only to refuse a bad one early with the edit's position; the
                // parsed value is dropped and Apply parses it again.
                ItemReports.ParseKind(kind);
            }
            catch (ArgumentException error)
            {
                throw new InvalidDataException(where_ + ": " + error.Message, error);
            }

            var id = Text(entry, "id");
            // Only a JSON true counts; "remove": false or "remove": "yes" reads as no remove, and
            // the one-action check below then refuses the edit.
            var remove = entry.TryGetProperty("remove", out var flag) && flag.ValueKind == JsonValueKind.True;
            var rows = Text(entry, "rows");
            Dictionary<string, object?>? set = null;
            if (entry.TryGetProperty("set", out var fields))
            {
                if (fields.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException(where_ + ": \"set\" is an object of fields and values.");
                }

                // Field names match without regard to case; if two names differ only in case, the
                // later one wins.
                set = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in fields.EnumerateObject())
                {
                    set[field.Name] = Value(field.Value);
                }
            }

            // An edit with none of the three actions is refused as well as one with two, so every
            // step does exactly one thing.
            if ((set is not null ? 1 : 0) + (rows is not null ? 1 : 0) + (remove ? 1 : 0) != 1)
            {
                throw new InvalidDataException(where_ + ": give exactly one of \"set\", \"rows\" or \"remove\".");
            }

            // A rows edit alone may leave id out because each CSV row carries its own id.
            if ((set is not null || remove) && string.IsNullOrWhiteSpace(id))
            {
                throw new InvalidDataException(where_ + ": \"id\" names the item.");
            }

            // Rows paths are made absolute here, against the edits file's folder, so applying the
            // steps later from another working directory reads the same file.
            steps.Add(new EditStep(kind, id, set, rows is null ? null : Path.GetFullPath(Path.Combine(folder, rows)), remove));
        }

        return steps;
    }

    /// <summary>Apply the edits in order, then recalculate once if any item was touched.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="session"/> is null.</exception>
    /// <exception cref="ArgumentException">The id matches no item of that kind, or a rows file has no id column.</exception>
    /// <exception cref="FileNotFoundException">A rows file does not exist.</exception>
    /// <exception cref="FormatException">A field cannot take its value.</exception>
    /// <returns>The number of items touched.</returns>
    public static int Apply(CalculationSession session, IReadOnlyList<EditStep> steps)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(steps);
        var touched = 0;
        foreach (var step in steps)
        {
            // Parse has already checked the kind, but steps built in code skip Parse, so a bad
            // kind still throws here.
            var kind = ItemReports.ParseKind(step.Kind);
            if (step.Set is not null)
            {
                // Each step passes recalculate: false so a long batch pays for one calculation at
                // the end instead of one per edit.
                session.Update(kind, step.Id!, step.Set, recalculate: false);
                touched++;
            }
            else if (step.Rows is not null)
            {
                // The check lets a missing file fail with its full path before any session work
                // for this step; earlier steps have already been applied.
                if (!File.Exists(step.Rows))
                {
                    throw new FileNotFoundException("The rows file " + step.Rows + " does not exist.", step.Rows);
                }

                // The CSV reports how many items it updated, so a file that matches nothing adds
                // zero.
                touched += session.UpdateFromCsv(kind, step.Rows, recalculate: false);
            }
            else if (step.Remove)
            {
                session.Remove(kind, step.Id!, recalculate: false);
                touched++;
            }
        }

        // A list that touches nothing, for example rows files that update no item, leaves the
        // session's results as they were.
        if (touched > 0)
        {
            session.Calculate();
        }

        return touched;
    }

    /// <summary>Write <paramref name="steps"/> as an edits file to <paramref name="path"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is blank.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="steps"/> is null.</exception>
    public static void Write(string path, IReadOnlyList<EditStep> steps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(steps);
        // GetFullPath first so a bare file name still gives a folder (the current one) to create.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var edits = steps.Select(step =>
        {
            var edit = new Dictionary<string, object?> { ["kind"] = step.Kind };
            if (step.Id is not null)
            {
                edit["id"] = step.Id;
            }

            if (step.Set is not null)
            {
                edit["set"] = step.Set;
            }

            if (step.Rows is not null)
            {
                // Rows is written as the absolute path Parse resolved, so the written file reads
                // back to the same CSV from any folder.
                edit["rows"] = step.Rows;
            }

            if (step.Remove)
            {
                edit["remove"] = true;
            }

            return edit;
        }).ToList();

        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object?> { ["edits"] = edits }, Indented));
    }

    /// <summary>
    /// Blank or non-string values count as absent, so "id": "" or "id": 5 fails the id check
    /// instead of naming an item.
    /// </summary>
    static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(text.GetString())
            ? text.GetString()!.Trim()
            : null;

    /// <summary>
    /// A JSON value as one of the shapes <see cref="FieldEditor.SetValue"/> takes: numbers stay numbers
    /// (they set whole-number and money fields from a writer that never quotes), text stays text (yyyy-MM-dd
    /// dates, enum names), booleans, or null to blank.
    /// </summary>
    /// <exception cref="InvalidOperationException"><paramref name="value"/> is a default element.</exception>
    public static object? Value(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => value.GetRawText(),
        };
}
