using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Loading curve data workbooks into a run's curve builds.</summary>
public sealed partial class ExcelWorkbookService
{
    /// <summary>
    /// Loads one regime's curve data from a workbook (a path relative to the main workbook's
    /// folder, or absolute) into the run. Returns false, with the reason in
    /// <paramref name="notes"/>, when the workbook cannot be read or holds no data for the
    /// regime; the regime's data is then left as it was.
    /// </summary>
    public static bool LoadCurveData(RunModel run, CurveBuildRegime regime, string path, string? mainWorkbookPath, List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(notes);
        var said = new Dictionary<CurveBuildRegime, List<string>>();
        try
        {
            var result = LoadCurveData(run, [regime], path, mainWorkbookPath, said);
            notes.AddRange(said.GetValueOrDefault(regime) ?? []);
            if (result.Loaded.Contains(regime)) return true;
            if (notes.Count == 0)
                notes.Add($"{FileName(path)} has no {CurveSources.RegimeLabel(regime)} curve data (its sheets: {CurveBuildWorkflow.Sheets(regime)}).");
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            notes.Add(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Loads every one of <paramref name="regimes"/> the workbook holds curve data for into the
    /// run: its data, the workbook path as given and as read, and its load notes (the first a
    /// summary of what was read). Whatever is said about a regime, loaded or not, is added to its
    /// list in <paramref name="notesByRegime"/>. A workbook that cannot be read throws.
    /// </summary>
    public static CurveDataLoadResult LoadCurveData(RunModel run, IEnumerable<CurveBuildRegime> regimes, string path, string? mainWorkbookPath,
        IDictionary<CurveBuildRegime, List<string>> notesByRegime)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(regimes);
        ArgumentNullException.ThrowIfNull(notesByRegime);
        run.CurveBuild ??= new CurveBuildInputs();
        var resolved = CurveDataWorkbooks.ResolvePath(path, mainWorkbookPath);
        var (bytes, sha) = CurveDataWorkbooks.ReadBytes(resolved);
        using var stream = new MemoryStream(bytes, writable: false);
        using var workbook = new XLWorkbook(stream);
        var kind = CurveDataWorkbooks.DetectKind(workbook);
        var name = FileName(path);
        List<string> Notes(CurveBuildRegime regime) =>
            notesByRegime.TryGetValue(regime, out var list) ? list : notesByRegime[regime] = [];

        var requested = regimes.Distinct().ToList();
        List<CurveBuildRegime> loaded = [], absent = [];
        if (kind == CurveDataWorkbookKind.Unknown)
        {
            foreach (var regime in requested) Notes(regime).Add($"{name} is not a curve data workbook. Create curve data workbook… (step 1) writes one.");
            return new CurveDataLoadResult(kind, loaded, requested);
        }

        // Each regime the workbook serves reads its data; the rest are absent from it.
        CurveDataBook? book = kind == CurveDataWorkbookKind.Combined ? CurveDataBookWorkbook.Read(workbook, resolved, sha) : null;
        var solvencyIi = kind == CurveDataWorkbookKind.SolvencyII ? AlvirioCurveDataWorkbook.Read(workbook, resolved) : null;
        var ics = kind == CurveDataWorkbookKind.Ics ? IcsCurveDataWorkbook.Read(workbook, resolved) : null;
        var regulatory = kind == CurveDataWorkbookKind.Regulatory ? RegulatoryCurveDataWorkbook.Read(workbook, resolved) : null;
        // The readers of the separate workbooks leave the fingerprint of the bytes read to their caller.
        if (solvencyIi is not null) solvencyIi.SourceSha256 = sha;
        if (ics is not null) ics.SourceSha256 = sha;
        if (regulatory is not null) regulatory.SourceSha256 = sha;
        foreach (var regime in requested)
        {
            var details = new List<string>();
            var inputs = run.CurveBuild.Get(regime);
            bool served = book?.Has(regime) ?? CurveBuildWorkflow.RegimesServed(kind).Contains(regime);
            switch (inputs)
            {
                case AlvirioCurveBuildInputs alvirio when served && (book?.SolvencyIiData(details) ?? solvencyIi) is { IsEmpty: false } data:
                    alvirio.Data = data;
                    break;
                case IcsCurveBuildInputs icsInputs when served && (book?.IcsData(details) ?? ics) is { IsEmpty: false } data:
                    icsInputs.Data = data;
                    break;
                case RegulatoryCurveBuildInputs other when served && (book?.RegulatoryData(regime) ?? regulatory) is { } data && data.Has(regime):
                    other.Data = data;
                    break;
                default:
                    // The regime's data stays as it was.
                    absent.Add(regime);
                    if (CurveDataWorkbooks.WrongWorkbookMessage(kind, name, regime) is { Length: > 0 } wrong) Notes(regime).Add(wrong);
                    Notes(regime).AddRange(details);
                    continue;
            }

            var keys = CurveBuildWorkflow.DataKeys(inputs);
            var summary = $"{inputs.Label}: {name} ({CurveBuildWorkflow.WorkbookTitle(kind)} workbook) read, {keys.Count} "
                + (regime == CurveBuildRegime.Licat ? "regions" : "currencies") + (keys.Count > 0 ? ": " + string.Join(", ", keys) : string.Empty) + ".";
            inputs.DataWorkbookPath = (path ?? string.Empty).Trim();
            inputs.DataWorkbookResolvedPath = resolved;
            inputs.LoadNotes = [summary, .. details];
            Notes(regime).AddRange(inputs.LoadNotes);
            loaded.Add(regime);
        }
        return new CurveDataLoadResult(kind, loaded, absent);
    }

    private static string FileName(string? path) => Path.GetFileName((path ?? string.Empty).Trim().Trim('"'));
}
