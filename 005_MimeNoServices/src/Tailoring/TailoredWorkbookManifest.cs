using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// The tailoring manifest: the asset classes, kinds of business and regimes to choose from, the
/// amounts and names of the example company, the master workbooks, the tabs and the exercises.
/// </summary>
internal sealed class TailoredWorkbookManifest
{
    /// <summary>
    /// Read rejects any other version rather than reading it in part.
    /// </summary>
    public const int SupportedVersion = 1;
    public int Version { get; set; }
    public string Release { get; set; } = "";
    public string Source { get; set; } = "";
    public string ReportingCurrency { get; set; } = "";
    public string ValuationDate { get; set; } = "";
    public List<ManifestChoice> AssetGroups { get; set; } = [];
    public List<ManifestChoice> LiabilityKinds { get; set; } = [];
    public List<string> LifeKinds { get; set; } = [];
    public List<ManifestRegime> Regimes { get; set; } = [];
    public Dictionary<string, List<string>> Tokens { get; set; } = [];
    public Dictionary<string, double> AssetValues { get; set; } = [];
    public Dictionary<string, double> LiabilityValues { get; set; } = [];
    public Dictionary<string, string> LiabilityNames { get; set; } = [];
    public Dictionary<string, string> AssetNames { get; set; } = [];
    public Dictionary<string, string> AssetTexts { get; set; } = [];
    public Dictionary<string, ManifestMaster> Masters { get; set; } = [];
    public Dictionary<string, string> Tabs { get; set; } = [];
    public List<ManifestExercise> Exercises { get; set; } = [];

    public const string Company = "company";
    public const string Liabilities = "liabilities";
    public const string Positions = "positions";

    /// <summary>
    /// Web defaults read camelCase names case-insensitively; comments in the JSON are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static TailoredWorkbookManifest Read(Stream json)
    {
        // A JSON null gives a null result, which is turned into an error here.
        TailoredWorkbookManifest manifest = JsonSerializer.Deserialize<TailoredWorkbookManifest>(json, Options)
            ?? throw new InvalidDataException("The tailored workbook manifest is empty.");
        if (manifest.Version != SupportedVersion)
            throw new InvalidDataException(
                $"The tailored workbook manifest has version {manifest.Version}; this version of the app reads version {SupportedVersion}.");
        // A manifest with nothing to choose from or no master workbook can't build anything, so it
        // is rejected when it is read.
        if (manifest.AssetGroups.Count == 0 || manifest.LiabilityKinds.Count == 0
            || manifest.Regimes.Count == 0 || manifest.Masters.Count == 0)
            throw new InvalidDataException("The tailored workbook manifest has no choices or no master workbooks.");
        return manifest;
    }

    /// <summary>
    /// Throws on an unknown id, so every regime id an exercise refers to must be in Regimes.
    /// </summary>
    public ManifestRegime Regime(string id) =>
        Regimes.FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException($"Unknown regime {id}.", nameof(id));
}

internal class ManifestCell
{
    public string Sheet { get; set; } = "";
    public string Cell { get; set; } = "";
}

/// <summary>A yes/no input cell.</summary>
internal sealed class ManifestSwitch : ManifestCell
{
    public string Type { get; set; } = "bool";
}

/// <summary>A cell that holds text only for some regimes and is blank for the others.</summary>
internal sealed class ManifestAbsentCell : ManifestCell
{
    public string Type { get; set; } = "text";
    /// <summary>
    /// Regimes for which the cell is left blank.
    /// </summary>
    public List<string> Unless { get; set; } = [];
    public string? Value { get; set; }
}

/// <summary>
/// Summands of one amount in the example company, with the basis and weights that share the amount
/// among them and how the shares are rounded.
/// </summary>
internal sealed class ManifestCellGroup
{
    public string Sheet { get; set; } = "";
    public List<string> Cells { get; set; } = [];
    public string Basis { get; set; } = "";
    public Dictionary<string, double>? Weights { get; set; }
    /// <summary>
    /// How the shares are rounded; "cents" unless the manifest says otherwise.
    /// </summary>
    public string Rounding { get; set; } = "cents";
    public string? Why { get; set; }
}
