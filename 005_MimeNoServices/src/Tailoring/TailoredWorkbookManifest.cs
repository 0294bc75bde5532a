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

/// <summary>An asset class or kind of business the reader may tick, with the asset lines beneath it.</summary>
internal sealed class ManifestChoice
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Lines { get; set; } = [];
}

/// <summary>A regime the reader may tick: the tabs that belong to it and the prefixes of its own columns.</summary>
internal sealed class ManifestRegime
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Tabs { get; set; } = [];
    public List<string> Prefixes { get; set; } = [];
}

/// <summary>
/// An exercise the guide offers for a regime; it is shown only when every item its tokens name is
/// kept.
/// </summary>
internal sealed class ManifestExercise
{
    public string Regime { get; set; } = "";
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public List<string> Tokens { get; set; } = [];
}

/// <summary>
/// One master workbook: its file and tabs, the figures to scale, the cells that follow the
/// company's profile, the regime switches, the rows each choice keeps, the regimes' own columns
/// and the styles of the guide.
/// </summary>
internal sealed class ManifestMaster
{
    public string File { get; set; } = "";
    public List<string> Sheets { get; set; } = [];
    public List<ManifestCellGroup> Cells { get; set; } = [];
    public List<ManifestProfileCell> ProfileCells { get; set; } = [];
    public List<ManifestAbsentCell> AbsentCells { get; set; } = [];
    /// <summary>Regime id to the cell that switches it on.</summary>
    public Dictionary<string, ManifestSwitch> Switches { get; set; } = [];
    public ManifestCell RunName { get; set; } = new();
    /// <summary>Tab to row number to the tokens that keep the row.</summary>
    public Dictionary<string, Dictionary<string, List<string>>> Rows { get; set; } = [];
    /// <summary>Column prefix to tab to the columns (letters or spans) it covers there.</summary>
    public Dictionary<string, Dictionary<string, List<string>>> PrefixColumns { get; set; } = [];
    /// <summary>Guide row kind to the cell style it takes.</summary>
    public Dictionary<string, int> GuideStyles { get; set; } = [];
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

/// <summary>
/// A cell that follows the company's profile: its value for each base (life, general or
/// composite).
/// </summary>
internal sealed class ManifestProfileCell : ManifestCell
{
    public string Type { get; set; } = "text";
    public Dictionary<string, string?> Values { get; set; } = [];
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
