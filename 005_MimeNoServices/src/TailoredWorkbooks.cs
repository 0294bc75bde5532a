using ClosedXML.Excel;
using System.Linq;
using System.Reflection;
using MimeNo.Services.Tailoring;

namespace MimeNo.Services;

/// <summary>
/// A tailored workbook that was written: where it went, how it is described, and what its tabs
/// hold.
/// </summary>
public sealed record TailoredWorkbookResult(string Path, ExampleWorkbook Workbook, string Contents);

/// <summary>
/// Writes the tailored workbooks that ship with the application, and describes them.
///
/// <para>No workbook is kept on disk: they are built from the masters on demand, and the masters
/// travel as the assembly's embedded resources.</para>
/// </summary>
public static class TailoredWorkbooks
{
    /// <summary>The library group a tailored workbook appears under.</summary>
    public const string Group = "Build your own";

    /// <summary>The name a tailored workbook is saved under unless the user says otherwise.</summary>
    public const string DefaultFileName = "SCR_Tailored.xlsx";

    /// <summary>The masters and the choices are embedded as resources under this prefix.</summary>
    private const string ResourcePrefix = "TailorBooks.";

    /// <summary>The embedded manifest that lists the masters and the choices.</summary>
    private const string ManifestName = "SCR_Tailor_Manifest.json";

    /// <summary>
    /// The manifest is read once, on first use; a missing or damaged manifest is cached as null,
    /// and every later call sees the same null rather than retrying.
    /// </summary>
    private static readonly Lazy<TailoredWorkbookManifest?> Manifest = new(LoadManifest);

    /// <summary>Is there anything to tailor this installation's workbooks from?</summary>
    /// <remarks>
    /// Every master the manifest names must be embedded as well.
    /// </remarks>
    public static bool IsAvailable =>
        Manifest.Value is { } manifest
        && manifest.Masters.Values.All(x => typeof(TailoredWorkbooks).Assembly.GetManifestResourceInfo(ResourcePrefix + x.File) is not null);

    private static TailoredWorkbookManifest? LoadManifest()
    {
        // A missing manifest resource gives null, so IsAvailable is false rather than an exception
        // being thrown.
        using var stream = typeof(TailoredWorkbooks).Assembly.GetManifestResourceStream(ResourcePrefix + ManifestName);
        if (stream is null) return null;
        try
        {
            return TailoredWorkbookManifest.Read(stream);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or System.Text.Json.JsonException)
        {
            // A damaged manifest is not a runtime failure: <see cref="IsAvailable"/> turns false.
            return null;
        }
    }

    /// <summary>
    /// Only the paths that build or describe a workbook demand the manifest; listing options,
    /// problems and notes fall back to empty or a message instead.
    /// </summary>
    private static TailoredWorkbookManifest Required =>
        Manifest.Value ?? throw new InvalidOperationException("Tailored workbooks are not included in this installation.");

    /// <summary>
    /// The asset-class blocks that may be included, each with the lines beneath it.
    /// </summary>
    public static IReadOnlyList<TailoredWorkbookOption> AssetGroups => Options(m => m.AssetGroups, true);

    /// <summary>The liability kinds the declarant may book, in the order the workbooks show them.</summary>
    public static IReadOnlyList<TailoredWorkbookOption> LiabilityKinds => Options(m => m.LiabilityKinds, false);

    /// <summary>The reporting regimes a copy may demonstrate.</summary>
    public static IReadOnlyList<TailoredWorkbookOption> Regimes =>
        Manifest.Value?.Regimes.Select(x => new TailoredWorkbookOption(x.Id, x.Title, x.Summary)).ToList()
        ?? [];

    /// <summary>
    /// Only asset groups carry lines; an id missing from AssetNames is shown bare, otherwise as "id
    /// — name".
    /// </summary>
    private static List<TailoredWorkbookOption> Options(
        Func<TailoredWorkbookManifest, IEnumerable<ManifestChoice>> choices,
        bool withLines) =>
        Manifest.Value is { } manifest
            ? choices(manifest).Select(x => new TailoredWorkbookOption(
                    x.Id,
                    x.Title,
                    x.Summary)
                {
                    Lines = withLines
                        ? x.Lines.Select(id => manifest.AssetNames.TryGetValue(id, out var name) ? $"{id} — {name}" : id).ToList()
                        : []
                })
                .ToList()
            : [];

    /// <summary>
    /// What is wrong with the declarant's choices. Empty when the build can proceed.
    /// </summary>
    public static IReadOnlyList<string> Problems(TailoredWorkbookChoice choice) =>
        Manifest.Value is { } manifest
            ? TailoredWorkbookBuilder.Problems(manifest, choice)
            : ["Tailored workbooks are not included in this installation."];

    /// <summary>
    /// What the choices leave out, as text for the page that explains the result — nothing when
    /// they leave nothing out.
    /// </summary>
    public static IReadOnlyList<string> Notes(TailoredWorkbookChoice choice)
    {
        // With no manifest there is nothing to explain, so no notes rather than an error.
        if (Manifest.Value is not { } manifest) return [];
        // A regime id with no entry in the manifest is shown by its id instead of a title.
        return TailoredWorkbookBuilder.SwitchedOff(choice)
            .Select(x => TailoredWorkbookBuilder.SwitchedOffSummary(x, manifest.Regimes.FirstOrDefault(r => r.Id == x)?.Title ?? x))
            .ToList();
    }

    /// <summary>
    /// The built workbook for these choices.
    /// </summary>
    public static byte[] Build(TailoredWorkbookChoice choice) => BuildWithFacts(choice).Bytes;

    private static (byte[] Bytes, TailoredBuildFacts Facts) BuildWithFacts(TailoredWorkbookChoice choice)
    {
        // The manifest is required here, so a build without one throws InvalidOperationException.
        return TailoredWorkbookBuilder.Build(Required, OpenMaster, choice, ApplicationVersion, DateTime.Today, true, true);
    }

    private static Stream OpenMaster(string file) =>
        typeof(TailoredWorkbooks).Assembly.GetManifestResourceStream(ResourcePrefix + file)
        ?? throw new InvalidOperationException($"The tailored workbook master {file} is not included in this installation.");

    /// <summary>
    /// The application's release, without SourceLink's commit suffix, so a copy says which
    /// release of the product wrote it.
    /// </summary>
    private static string ApplicationVersion
    {
        get
        {
            var informational = typeof(TailoredWorkbooks).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // An informational version such as "1.4.0+abc123" becomes "1.4.0"; without a '+' the
            // whole value is kept.
            if (!string.IsNullOrWhiteSpace(informational)) return informational.Split('+')[0];
            var version = typeof(TailoredWorkbooks).Assembly.GetName().Version;
            return version is null ? "" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Writes the tailored workbook under <paramref name="folder"/> and describes it and what it
    /// contains. A file that already carries the name gets a numbered copy instead, unless
    /// <paramref name="overwrite"/> is set.
    /// </summary>
    public static TailoredWorkbookResult Write(TailoredWorkbookChoice choice, string folder, bool overwrite, string fileName = DefaultFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // The workbook is built before the folder is created or a name chosen, so a failed build
        // leaves nothing on disk.
        var (bytes, facts) = BuildWithFacts(choice);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        if (!overwrite)
        {
            // The first unused numbered name, so writing again the same way never prompts
            // and never destroys what the declarant's been working on.
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            // Numbering starts at 2, so "SCR_Tailored.xlsx" is followed by "SCR_Tailored
            // (2).xlsx", then "SCR_Tailored (3).xlsx", keeping the stem and extension.
            var number = 2;
            while (File.Exists(path)) path = Path.Combine(folder, $"{stem} ({number++}){extension}");
        }

        // The staging name sits beside the target, in the same folder.
        var staging = path + ".writing";
        try
        {
            File.WriteAllBytes(staging, bytes);
            // The move replaces whatever is at path; with overwrite off, path was just found
            // unused, so only a file created since then can be replaced. Writing to a staging name
            // first means a failed write never leaves a half-written workbook under the real name.
            File.Move(staging, path, overwrite: true);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception is the one rethrown, not
            // one from deleting a staging file that may not exist.
            try { File.Delete(staging); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        // The description uses the name actually written, which may be a numbered copy rather than
        // fileName.
        return new TailoredWorkbookResult(path, Describe(choice, Path.GetFileName(path)), Contents(facts));
    }

    /// <summary>
    /// Describes what would be written for these choices, without writing anything or reading a
    /// workbook of any size — what the declarant sees before choosing a folder.
    /// </summary>
    public static ExampleWorkbook Describe(TailoredWorkbookChoice choice, string fileName = DefaultFileName)
    {
        var manifest = Required;
        // Titles follow the manifest's order, not the order of the choices, and ids the manifest
        // lacks are left out silently.
        var assetTitles = manifest.AssetGroups.Where(x => choice.AssetGroups.Contains(x.Id)).Select(x => x.Title);
        var businessTitles = manifest.LiabilityKinds.Where(x => choice.LiabilityKinds.Contains(x.Id)).Select(x => x.Title);
        // Unlike the asset and business titles, the regime titles are materialised, because they
        // are both joined into the summary and kept as Reports.
        var reports = manifest.Regimes.Where(x => choice.Regimes.Contains(x.Id)).Select(x => x.Title).ToList();
        return new ExampleWorkbook(
            Id: "Tailored",
            FileName: fileName,
            Title: "Tailored workbook",
            Group: Group,
            Description: $"Asset classes: {string.Join(", ", assetTitles)}. Business: {string.Join(", ", businessTitles)}. "
                     + $"Regimes: {string.Join(", ", reports)}.",
            Regimes: reports);
    }

    /// <summary>What the saved workbook's tabs hold, in one line — beside where it was written.</summary>
    private static string Contents(TailoredBuildFacts facts)
    {
        // Holdings and liability blocks take a plural "s" for any count but 1, including 0;
        // derivatives and financing trades are always plural.
        var contents = $"{facts.Holdings} holding{(facts.Holdings == 1 ? "" : "s")}, {facts.Liabilities} liability block{(facts.Liabilities == 1 ? "" : "s")}, "
            + $"{facts.Derivatives} derivatives and {facts.FinancingTrades} financing trades; tabs {string.Join(", ", facts.Tabs)}.";
        // The switched-off sentence is appended only when the build switched something off.
        return facts.SwitchedOff.Count > 0
            ? $"{contents} Switched off (no business for it to test): {string.Join(", ", facts.SwitchedOff)}."
            : contents;
    }
}

/// <summary>A choice offered to the declarant, and what it says in the declaration library.</summary>
public sealed record TailoredWorkbookOption(string Id, string Title, string Summary)
{
    /// <summary>Any lines beneath an asset class, one to a row — its instruments.</summary>
    public IReadOnlyList<string> Lines { get; init; } = [];
}

/// <summary>What the declarant chose: one holder's copy.</summary>
public sealed record TailoredWorkbookChoice(
    IReadOnlyCollection<string> AssetGroups,
    IReadOnlyCollection<string> LiabilityKinds,
    IReadOnlyCollection<string> Regimes);
