
/*
 * Holds the state and results of one curve build: inputs, status, hashes, built points, issues and
 * named row tables. Table creates lists on first use so Add needs no setup, and Error records
 * exceptions as error issues that HasErrors then reports.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

public sealed class IcsCurveBuild
{
    public const string EngineVersion = "2.2.1-native-csharp";
    public string Version { get; } = EngineVersion;
    public ModelRow Run { get; set; } = new();
    public ModelRow Policies { get; set; } = new();
    public string Status { get; set; } = "Calculating";
    public string CreatedAt { get; } = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    public string InputHash { get; set; } = "";
    public string CurveHash { get; set; } = "";
    public List<IcsBuiltCurvePoint> Curves { get; } = [];
    public List<CurveBuildIssue> Issues { get; } = [];
    public Dictionary<string, List<ModelRow>> Tables { get; } = new(StringComparer.Ordinal);
    public bool HasErrors => Issues.Any(i => i.IsError);
    /// <summary>
    /// An unknown name gets a new empty list stored under it, so repeated calls share one list.
    /// </summary>
    public List<ModelRow> Table(string name) => Tables.TryGetValue(name, out var rows) ? rows : Tables[name] = [];
    public void Add(string table, ModelRow row) => Table(table).Add(row);
    public void Error(Exception exception, string context)
    {
        // Cancellation is rethrown rather than recorded, so it stops the build instead of becoming
        // an issue.
        if (exception is OperationCanceledException) throw exception;
        var model = exception as ModelException;
        // Exceptions that are not ModelException get code CALCULATION, and the caller's context is
        // used when no model location is set.
        Issues.Add(new(CurveBuildSeverity.Error, model?.Code ?? "CALCULATION", exception.Message, string.IsNullOrEmpty(model?.Location) ? context : model!.Location, ""));
    }
    public void Warn(string code, string message) => Issues.Add(new(CurveBuildSeverity.Warning, code, message, "", ""));
}
