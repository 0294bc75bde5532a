using System.IO;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed partial class ExcelWorkbookService
{
    /// <summary>
    /// Reads an input workbook into a run. Throws InvalidDataException with the failure message of
    /// the checks when the workbook has errors, so a caller never calculates a partly read run.
    /// </summary>
    public RunModel Import(string path)
    {
        var imported = ImportWithDiagnostics(path);
        if (!imported.CanContinue)
            throw new InvalidDataException(imported.Diagnostics.BuildFailureMessage());
        return imported.Run;
    }

    /// <summary>
    /// Reads an input workbook into a run, with every check of the workbook and of the run read
    /// from it. The layout is put into its flat working form first (compact tabs, the NAIC pages,
    /// the tables below the asset list, the liability cashflows), then each input sheet is read.
    /// A cell that cannot be read is reported with its sheet, row and cell and the rest of the
    /// workbook is still read, so the run comes back with the errors beside it; only a workbook
    /// that cannot be opened or laid out comes back without a run.
    /// </summary>
    public WorkbookImportResult ImportWithDiagnostics(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        path = Path.GetFullPath(path.Trim().Trim('"'));
        using var workbook = Open(path);

        FormulaInputResults formulas;
        DemoWorkbookImportPolicy.Result demo;
        WorkbookImportDiagnostics diagnostics;
        try
        {
            // The order is the one the layout pieces expect: formulas are settled before any
            // table is moved, the compact sections become flat sheets before the asset list's
            // tables are read, and the dated liability flows join Cashflows last.
            formulas = FormulaInputResults.Resolve(workbook);
            SbaDemoWorkbookAdapter.PrepareBeforeCompactExpansion(workbook);
            CompactWorkbookLayout.Expand(workbook);
            NaicWorkbookLayout.Expand(workbook);
            AssetListLayout.Normalise(workbook);
            SbaDemoWorkbookAdapter.Expand(workbook);
            demo = DemoWorkbookImportPolicy.Apply(workbook);
            diagnostics = WorkbookImportDiagnosticsBuilder.Inspect(workbook, path);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException or FormatException)
        {
            var failed = new WorkbookImportDiagnostics { SourcePath = path };
            failed.Add(WorkbookImportFailure.Issue(exception, string.Empty, "laying out its tables",
                "Correct the table the message names and import again."));
            WorkbookSourceMap.Apply(workbook, failed);
            return new WorkbookImportResult(null!, failed);
        }

        formulas.AddTo(diagnostics);
        diagnostics.UsesDemoInputs = demo.Enabled;
        if (demo.AddedLabels > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Workbook", DemoWorkbookImportPolicy.SettingName,
                $"{demo.AddedLabels} blank ICS source field(s) are labelled as demonstration inputs ({demo.Basis}).",
                "Enter the sources and set InputGovernanceMode to Governed for a governed run.");

        var reader = new WorkbookReader(workbook, diagnostics, path);
        RunModel run;
        try
        {
            run = reader.Read();
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException or FormatException)
        {
            diagnostics.Add(WorkbookImportFailure.Issue(exception, string.Empty, "reading its inputs",
                "Correct the input the message names and import again."));
            WorkbookSourceMap.Apply(workbook, diagnostics);
            diagnostics.SortIssues();
            return new WorkbookImportResult(null!, diagnostics);
        }
        run.IsDemoInput = demo.Enabled;
        run.DemoInputBasis = demo.Enabled ? demo.Basis : string.Empty;

        WorkbookImportNotices.MoveTo(workbook, diagnostics);
        WorkbookImportDiagnosticsBuilder.EnrichFromRun(diagnostics, run);
        WorkbookSourceMap.Apply(workbook, diagnostics);
        diagnostics.SortIssues();
        return new WorkbookImportResult(run, diagnostics) { StatedRegimes = reader.Controls.Stated() };
    }

    /// <summary>
    /// Opens the workbook from a copy of its bytes, so a file Excel holds open can still be read and
    /// the changes the layout makes never reach the file.
    /// </summary>
    private static XLWorkbook Open(string path)
    {
        var copy = new MemoryStream();
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            file.CopyTo(copy);
        // A validation rule whose formula is longer than Excel allows is left out of the copy, as it
        // is from the workbooks the program writes.
        WorkbookDataValidationSanitizer.Sanitize(copy);
        copy.Position = 0;
        return new XLWorkbook(copy);
    }
}

/// <summary>
/// The regime switches a workbook states: the Calculate… settings of the Settings tab and of each
/// regime's own tab (CalculateLICAT on the LICAT tab, CalculateSP on the S&amp;P tab…). A switch the
/// workbook leaves out stays null, and the app's regime defaults decide it. The ICS family accepts
/// its long and short names (CalculateJapanESR or CalculateESR); where both are given they must agree.
/// </summary>
internal sealed class CalculationControlSettings
{
    public bool? CalculateSolvencyII { get; set; }
    public bool? CalculateInsuranceCapitalStandard { get; set; }
    public bool? CalculateJapanESR { get; set; }
    public bool? CalculateESR { get; set; }
    public bool? CalculateKoreaKICS { get; set; }
    public bool? CalculateKICS { get; set; }
    public bool? CalculateTaiwanICS { get; set; }
    public bool? CalculateTWICS { get; set; }
    public bool? CalculateBMA { get; set; }
    public bool? CalculateNAICRBC { get; set; }
    public bool? CalculateLICAT { get; set; }
    public bool? CalculateMCT { get; set; }
    public bool? CalculateCROSS { get; set; }
    public bool? CalculateLAGIC { get; set; }
    public bool? CalculateHKRBC { get; set; }
    public bool? CalculateSGRBC { get; set; }
    public bool? CalculateSST { get; set; }
    public bool? CalculateSAM { get; set; }
    public bool? CalculateSP { get; set; }

    /// <summary>Each regime with the switches that state it, the long name first.</summary>
    internal static readonly (RegimeOverlay Overlay, Func<CalculationControlSettings, bool?>[] Switches)[] Regimes =
    [
        (RegimeOverlay.SolvencyII, [x => x.CalculateSolvencyII]),
        (RegimeOverlay.InsuranceCapitalStandard, [x => x.CalculateInsuranceCapitalStandard]),
        (RegimeOverlay.JapanEsr, [x => x.CalculateJapanESR, x => x.CalculateESR]),
        (RegimeOverlay.KoreaKics, [x => x.CalculateKoreaKICS, x => x.CalculateKICS]),
        (RegimeOverlay.TaiwanIcs, [x => x.CalculateTaiwanICS, x => x.CalculateTWICS]),
        (RegimeOverlay.BermudaBscr, [x => x.CalculateBMA]),
        (RegimeOverlay.NaicRbc, [x => x.CalculateNAICRBC]),
        (RegimeOverlay.CanadaLicat, [x => x.CalculateLICAT]),
        (RegimeOverlay.CanadaMct, [x => x.CalculateMCT]),
        (RegimeOverlay.ChinaCross, [x => x.CalculateCROSS]),
        (RegimeOverlay.AustraliaLagic, [x => x.CalculateLAGIC]),
        (RegimeOverlay.HongKongRbc, [x => x.CalculateHKRBC]),
        (RegimeOverlay.SingaporeRbc, [x => x.CalculateSGRBC]),
        (RegimeOverlay.SwissSst, [x => x.CalculateSST]),
        (RegimeOverlay.SouthAfricaSam, [x => x.CalculateSAM]),
        (RegimeOverlay.SandPCapital, [x => x.CalculateSP]),
    ];

    /// <summary>The value the workbook states for a regime, or null when it states none.</summary>
    internal bool? Of(RegimeOverlay overlay) =>
        Regimes.First(x => x.Overlay == overlay).Switches.Select(s => s(this)).FirstOrDefault(v => v.HasValue);

    /// <summary>The regimes whose switch the workbook states, on or off.</summary>
    internal IReadOnlySet<RegimeOverlay> Stated() =>
        Regimes.Where(x => Of(x.Overlay).HasValue).Select(x => x.Overlay).ToHashSet();

    /// <summary>Sets the run's switches the workbook states; the others keep their values.</summary>
    internal void ApplyTo(RegulatoryCalculationSettings settings)
    {
        foreach (var (overlay, _) in Regimes)
            if (Of(overlay) is { } on)
                RegimeDefaultPolicy.Set(settings, overlay, on);
    }

    /// <summary>The pairs of long and short names that disagree (CalculateJapanESR TRUE, CalculateESR FALSE).</summary>
    internal IEnumerable<string> Conflicts() => Regimes
        .Where(x => x.Switches.Length == 2 && x.Switches[0](this) is { } a && x.Switches[1](this) is { } b && a != b)
        .Select(x => x.Overlay.ToString());
}
