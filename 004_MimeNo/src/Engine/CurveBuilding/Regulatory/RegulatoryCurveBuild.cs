namespace MimeNo.Engine.CurveBuilding.Regulatory;

using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Models;

/// <summary>The product of a regulatory curve build: workbook-style tables, regime curve lines, issues.</summary>
public sealed class RegulatoryCurveBuild
{
    /// <summary>Per-table rows, keyed by the workbook table name (Ordinal — these are identifiers).</summary>
    public Dictionary<string, List<ModelRow>> Tables { get; } = new(StringComparer.Ordinal);

    /// <summary>Bermuda curve lines in the app's long curve model.</summary>
    public List<BermudaCurvePoint> BermudaCurves { get; } = [];

    /// <summary>Regime curve lines in the app's long curve model.</summary>
    public List<RegimeCurvePoint> RegimeCurves { get; } = [];

    /// <summary>What the build found: missing data, guard trips, calculation errors.</summary>
    public List<CurveBuildIssue> Issues { get; } = [];

    /// <summary>One line per curve the build produced, saying where its numbers came from.</summary>
    public List<(string Key, string Summary)> Provenance { get; } = [];

    /// <summary>Whether any issue is an error.</summary>
    public bool HasErrors => Issues.Any(i => i.IsError);

    /// <summary>Append a row to a named workbook table, creating the table on first use.</summary>
    public void Row(string table, ModelRow row)
    {
        if (!Tables.TryGetValue(table, out List<ModelRow>? rows))
        {
            Tables[table] = rows = [];
        }
        rows.Add(row);
    }

    /// <summary>A workbook table's rows; created empty when the table was never written.</summary>
    public List<ModelRow> Table(string name)
        => Tables.TryGetValue(name, out List<ModelRow>? rows) ? rows : (Tables[name] = []);

    public void Warning(string code, string message, string location, string key = "") => Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, code, message, location, key));
    public void Error(string code, string message, string location, string key = "") => Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Error, code, message, location, key));
    public void Information(string code, string message, string location, string key = "") => Issues.Add(new CurveBuildIssue(CurveBuildSeverity.Information, code, message, location, key));

    /// <summary>
    /// Run one per-key step: a model error skips the key with its own message, and an unexpected
    /// calculation failure is contained as a calculation error.
    /// </summary>
    public void Guarded(string key, string location, Action action)
    {
        try
        {
            action();
        }
        catch (ModelException error)
        {
            Error(error.Code, error.Message, error.Location.Length > 0 ? error.Location : location, key);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or ArithmeticException or KeyNotFoundException or FormatException)
        {
            Error("CALCULATION", error.Message, location, key);
        }
    }
}
