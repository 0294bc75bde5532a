/*
 * Imports each workbook in a caller-supplied list without user interaction, optionally runs the
 * solvency calculation on it, and turns the outcomes into a plain-text batch report. Test handles
 * one path at a time. It catches read or calculation exceptions and records them on a
 * WorkbookBatchImportResult, so one bad file does not end the batch; cancellation and
 * out-of-memory still propagate. Regimes and RegimeResults walk the regulatory switches in the
 * same fixed order, so the listed regimes and their result lines line up. Report takes the
 * finished results, prints a summary table, then a detailed section per workbook that uses the
 * private formatting helpers.
 */
namespace MimeNo.Services;

using System.Diagnostics;
using System.Globalization;
using System.Text;

using MimeNo.Engine;
using MimeNo.Models;

/// <summary>
/// Non-interactive import checks for a user-supplied workbook list.
/// The paths are supplied by the caller and each workbook is processed
/// independently.
/// </summary>
public static class WorkbookBatchImportTest
{
    /// <summary>
    /// Line-break characters used by Clean to split multi-line issue text.
    /// </summary>
    private static readonly char[] SplitCharacters = ['\r', '\n'];

    /// <summary>
    /// Imports one workbook and, when asked, calculates it; failures come back as fields on the
    /// result rather than as exceptions. The excel and engine services are optional, and a new
    /// instance is created for each call when none is passed.
    /// </summary>
    public static WorkbookBatchImportResult Test(
        string path,
        bool calculate,
        ExcelWorkbookService? excel = null,
        SolvencyCalculationEngine? engine = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any work, so a cancelled batch does not start reading another file.
        cancellationToken.ThrowIfCancellationRequested();
        excel ??= new ExcelWorkbookService();
        var sw = Stopwatch.StartNew();
        WorkbookImportResult imported;
        try
        {
            imported = excel.ImportWithDiagnostics(path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // A single unreadable file is an ordinary batch outcome. Let
            // cancellation stop the whole batch instead of masquerading as a
            // parser failure for that workbook.
            return new()
            {
                Path = path,
                ReadFailure = ex.Message,
                CalculationRequested = calculate,
                ImportDuration = sw.Elapsed
            };
        }

        // Captured before the stopwatch is restarted, so the import time excludes calculation
        // time.
        var importDuration = sw.Elapsed;
        var run = imported.Run;
        // A missing run yields an empty regime list rather than null, so the report can always
        // test Count.
        var regimes = run is null
            ? (IReadOnlyList<string>)[]
            : Regimes(run.RegulatoryCalculations);
        // Calculation is skipped when it was not requested, when the import produced no run, or
        // when diagnostics hold errors. CalculationRequested still records the caller's choice,
        // which Report uses to tell a blocked calculation from one never asked for.
        if (!calculate || run is null || imported.Diagnostics.HasErrors)
        {
            return new()
            {
                Path = path,
                Diagnostics = imported.Diagnostics,
                RegimesSwitchedOn = regimes,
                CalculationRequested = calculate,
                ImportDuration = importDuration
            };
        }

        // Second cancellation point, between import and the possibly long calculation.
        cancellationToken.ThrowIfCancellationRequested();
        // Restarting reuses the stopwatch so CalculationDuration measures only the engine call.
        sw.Restart();
        try
        {
            // The engine receives only the run; the cancellation token is not passed into
            // Calculate.
            var package = (engine ?? new SolvencyCalculationEngine())
                .Calculate(run);
            return new()
            {
                Path = path,
                Diagnostics = imported.Diagnostics,
                RegimesSwitchedOn = regimes,
                CalculationRequested = true,
                Calculated = true,
                RegimeResults = RegimeResults(run, package),
                CalculationNotes = CalculationNotes(run, package),
                ImportDuration = importDuration,
                CalculationDuration = sw.Elapsed
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Import diagnostics and import time are kept on a calculation failure, so the report
            // can still show the import section.
            return new()
            {
                Path = path,
                Diagnostics = imported.Diagnostics,
                RegimesSwitchedOn = regimes,
                CalculationRequested = true,
                CalculationFailure = ex.Message,
                ImportDuration = importDuration,
                CalculationDuration = sw.Elapsed
            };
        }
    }

    /// <summary>
    /// Maps each regulatory switch that is on to its display name, in a fixed order that matches
    /// RegimeResults. A null settings argument falls back to a default-constructed settings object
    /// instead of throwing.
    /// </summary>
    public static IReadOnlyList<string> Regimes(RegulatoryCalculationSettings? settings)
    {
        settings ??= new();
        var values = new List<string>();
        if (settings.SolvencyII) values.Add("Solvency II");
        if (settings.InsuranceCapitalStandard) values.Add("ICS");
        if (settings.JapanEsr) values.Add("Japan ESR");
        if (settings.KoreaKics) values.Add("Korea K-ICS");
        if (settings.TaiwanIcs) values.Add("Taiwan TW-ICS");
        if (settings.BermudaSolvencyCapitalRequirement) values.Add("Bermuda BSCR");
        if (settings.NaicRiskBasedCapital) values.Add("US NAIC RBC");
        if (settings.CanadaLicat) values.Add("Canada LICAT");
        if (settings.CanadaMct) values.Add("Canada MCT");
        if (settings.ChinaCross) values.Add("China C-ROSS");
        if (settings.AustraliaLagic) values.Add("Australia LAGIC");
        if (settings.HongKongRbc) values.Add("Hong Kong RBC");
        if (settings.SingaporeRbc) values.Add("Singapore RBC 2");
        if (settings.SwissSst) values.Add("Swiss SST");
        if (settings.SouthAfricaSam) values.Add("South Africa SAM");
        if (settings.SandPCapital) values.Add("S&P capital model");
        return values;
    }

    /// <summary>
    /// Builds one summary line per enabled regime from the calculation package, then adds
    /// curve-builder lines. Each regime reads its own summary type, so the fields shown differ by
    /// regime.
    /// </summary>
    private static List<string> RegimeResults(
        RunModel run,
        CalculationPackage package)
    {
        var settings = run.RegulatoryCalculations ?? new();
        var values = new List<string>();
        // Solvency II reads package.Summary directly; the other regimes read their own
        // sub-package's Summary.
        if (settings.SolvencyII)
            values.Add(
                $"Solvency II: SCR {Amount(package.Summary.TotalScr)}, solvency ratio {package.Summary.SolvencyRatioDisplay}");
        if (settings.InsuranceCapitalStandard)
        {
            var item = package.InsuranceCapitalStandard.Summary;
            values.Add($"ICS: {item.Status}, capital ratio {item.CapitalRatioDisplay}{Suffix(item.CapitalRatioStatus)}");
        }
        if (settings.JapanEsr)
        {
            var item = package.JapanEsr.Summary;
            // The intervention level is added in parentheses only when it is non-empty. For
            // example, a status "OK", a ratio "150%" and a level "Level 1" produce "Japan ESR: OK,
            // ESR 150% (Level 1)".
            values.Add($"Japan ESR: {item.Status}, ESR {item.CapitalRatioDisplay}{Suffix(item.CapitalRatioStatus)}{(item.InterventionLevel.Length == 0 ? string.Empty : " (" + item.InterventionLevel + ")")}");
        }
        if (settings.KoreaKics)
        {
            var item = package.KoreaKics.Summary;
            values.Add($"Korea K-ICS: {item.Status}, K-ICS ratio {item.CapitalRatioDisplay}{Suffix(item.CapitalRatioStatus)}{(item.InterventionLevel.Length == 0 ? string.Empty : " (" + item.InterventionLevel + ")")}");
        }
        if (settings.TaiwanIcs)
        {
            var item = package.TaiwanIcs.Summary;
            values.Add($"Taiwan TW-ICS: {item.Status}, TW-ICS capital adequacy ratio {item.CapitalRatioDisplay}{Suffix(item.CapitalRatioStatus)}{(item.InterventionLevel.Length == 0 ? string.Empty : " (" + item.InterventionLevel + ")")}");
        }
        if (settings.BermudaSolvencyCapitalRequirement)
        {
            var item = package.BermudaBscr.Summary;
            // Bermuda formats the raw ratio through Percent, so a null or non-finite ratio prints
            // "N/A".
            values.Add($"Bermuda BSCR: {item.Status}, {item.SolvencyRatioLabel} {Percent(item.SolvencyRatio)}");
        }
        if (settings.NaicRiskBasedCapital)
        {
            var item = package.NaicRiskBasedCapital.Summary;
            values.Add($"US NAIC RBC: {item.Status}, TAC / CAL RBC {item.CompanyActionLevelRatioDisplay}, TAC / ACL {item.CapitalRatioDisplay}");
        }
        if (settings.CanadaLicat)
        {
            var item = package.Licat.Summary;
            values.Add($"Canada LICAT: {item.Status}, Total ratio {item.TotalRatioDisplay}, Core ratio {item.CoreRatioDisplay}");
        }
        if (settings.CanadaMct)
        {
            var item = package.Mct.Summary;
            values.Add($"Canada MCT: {item.Status}, MCT ratio {item.MctRatioDisplay}");
        }
        if (settings.ChinaCross)
        {
            var item = package.Cross.Summary;
            values.Add($"China C-ROSS: {item.Status}, core ratio {item.CoreRatioDisplay}, comprehensive ratio {item.ComprehensiveRatioDisplay}");
        }
        if (settings.AustraliaLagic)
        {
            var item = package.Lagic.Summary;
            values.Add($"Australia LAGIC: {item.Status}, PCA coverage {item.PcaCoverageDisplay}, CET1 coverage {item.Cet1CoverageDisplay}");
        }
        if (settings.HongKongRbc)
        {
            var item = package.HkRbc.Summary;
            values.Add($"Hong Kong RBC: {item.Status}, solvency ratio {item.SolvencyRatioDisplay}, minimum capital ratio {item.MinimumCapitalRatioDisplay}");
        }
        if (settings.SingaporeRbc)
        {
            var item = package.SgRbc.Summary;
            values.Add($"Singapore RBC 2: {item.Status}, capital adequacy ratio {item.CapitalAdequacyRatioDisplay}, CET1 ratio {item.Cet1RatioDisplay}, Tier 1 ratio {item.Tier1RatioDisplay}");
        }
        if (settings.SwissSst)
        {
            var item = package.Sst.Summary;
            // The zone is bracketed only when non-empty, and the simulation count uses N0
            // grouping.
            values.Add($"Swiss SST: {item.Status}, SST ratio {item.SstRatioDisplay}{(item.Zone.Length > 0 ? " (" + item.Zone + ")" : string.Empty)}, {item.Simulations:N0} simulations");
        }
        if (settings.SouthAfricaSam)
        {
            var item = package.Sam.Summary;
            values.Add($"South Africa SAM: {item.Status}, SCR cover {item.ScrCoverRatioDisplay}, MCR cover {item.McrCoverRatioDisplay}, SCR {Amount(item.Scr)}");
        }
        if (settings.SandPCapital)
        {
            var item = package.SandP.Summary;
            // RatioDisplay is called with 0 for the 99.99% figure and 3 for the 99.5% figure. An
            // empty capital category name prints "N/A".
            values.Add($"S&P capital model: {item.Status}, capital ratio {item.RatioDisplay(0)} at 99.99% and {item.RatioDisplay(3)} at 99.5%, capital and earnings {(item.CapitalCategoryName.Length > 0 ? item.CapitalCategoryName : "N/A")}, TAC {Amount(item.TotalAdjustedCapital)}");
        }
        // A null CurveBuild falls back to an empty sequence, so a run without curve settings adds
        // no lines.
        foreach (var item in run.CurveBuild?.All()
            ?? [])
        {
            // A curve entry is listed when its source is set to anything other than Supplied, or
            // when a build result exists even though the source is Supplied. Entries that are
            // Supplied and have no result are left out.
            if (item.Source != CurveSource.Supplied || item.Result is not null)
            {
                values.Add("Curve builder (" + item.Label + "): " +
                    CurveSources.Display(item.Source) +
                    (item.Result is null
                        ? ", no build"
                        : $", {item.Result.Label} from {item.Result.SourceFile}: {item.Result.Status}"));
            }
        }
        return values;
    }

    /// <summary>
    /// Collects coverage issues from the nine regimes whose packages expose CoverageIssues,
    /// dropping any whose severity is "Information". The Solvency II, ICS, Japan, Korea, Taiwan,
    /// Bermuda and NAIC regimes add no notes here.
    /// </summary>
    private static List<string> CalculationNotes(
        RunModel run,
        CalculationPackage package)
    {
        var settings = run.RegulatoryCalculations
            ?? new RegulatoryCalculationSettings();
        var notes = new List<string>();
        // Local helper shared by every regime below. It appends to the enclosing notes list and
        // labels each note with the regime text passed in.
        void Canada(string regime, IEnumerable<CanadaCoverageIssue> issues)
        {
            foreach (var issue in issues
                .Where(x => !x.Severity.Equals(
                    "Information",
                    StringComparison.OrdinalIgnoreCase)))
            {
                // The item id is appended after the area only when it is not blank, giving for
                // example "[Warning] MCT — Premiums P12: message".
                notes.Add($"[{issue.Severity}] {regime} — {issue.Area}{(string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId)}: {issue.Message}");
            }
        }

        if (settings.CanadaLicat)
            Canada("LICAT", package.Licat.CoverageIssues);
        if (settings.CanadaMct)
            Canada("MCT", package.Mct.CoverageIssues);
        if (settings.ChinaCross)
            Canada("C-ROSS", package.Cross.CoverageIssues);
        if (settings.AustraliaLagic)
            Canada("LAGIC", package.Lagic.CoverageIssues);
        if (settings.HongKongRbc)
            Canada("HK RBC", package.HkRbc.CoverageIssues);
        if (settings.SingaporeRbc)
            Canada("SG RBC 2", package.SgRbc.CoverageIssues);
        if (settings.SwissSst)
            Canada("SST", package.Sst.CoverageIssues);
        if (settings.SouthAfricaSam)
            Canada("SAM", package.Sam.CoverageIssues);
        if (settings.SandPCapital)
            Canada("S&P", package.SandP.CoverageIssues);
        return notes;
    }

    /// <summary>
    /// Renders all results as one text report: header totals, a fixed-width summary table, then a
    /// detail block per workbook. When includeInformation is false, information issues are still
    /// counted in every total but are not listed.
    /// </summary>
    public static string Report(
        IReadOnlyList<WorkbookBatchImportResult> results,
        DateTime testedAt,
        bool includeInformation)
    {
        // Invariant culture keeps counts and times formatted the same on every machine.
        var invariant = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        var divider = new string('=', 100);
        sb.AppendLine("SCR Calculator — batch import test");
        sb.AppendLine(invariant, $"Application: {RuntimeBuildIdentity.ComponentSummary}");
        sb.AppendLine(invariant, $"Tested: {testedAt:yyyy-MM-dd HH:mm:ss}");
        // The four counts compare Outcome against fixed strings, so a result with any other
        // outcome is in the workbook total but in none of the four groups.
        sb.AppendLine(invariant,
            $"Workbooks: {results.Count} — {Count(results, "Ready")} ready, {Count(results, "Warnings")} with warnings, {Count(results, "Blocked")} blocked by errors, {Count(results, "Unreadable")} unreadable");
        sb.AppendLine(invariant,
            $"Totals: {results.Sum(x => x.ErrorCount)} errors, {results.Sum(x => x.WarningCount)} warnings, {results.Sum(x => x.InformationCount)} information notes");
        // The calculation line appears only if at least one result asked for calculation. The
        // third count takes every requested result that neither calculated nor failed.
        if (results.Any(x => x.CalculationRequested))
            sb.AppendLine(invariant,
                $"Calculation: {results.Count(x => x.Calculated)} calculated, {results.Count(x => x.CalculationFailure.Length > 0)} failed, {results.Count(x => x.CalculationRequested && !x.Calculated && x.CalculationFailure.Length == 0)} not run because the import was blocked");
        sb.AppendLine(includeInformation
            ? "Information notes are listed."
            : "Information notes are counted but not listed.");
        sb.AppendLine();
        sb.AppendLine("SUMMARY");
        // The name column fits the longest file name, clamped to 10..60 characters; DefaultIfEmpty
        // keeps Max from throwing on an empty list. A 75-character name gives width 60.
        var width = Math.Clamp(
            results.Select(x => x.FileName.Length).DefaultIfEmpty(10).Max(),
            10,
            60);
        sb.AppendLine(invariant,
            $"{"#",3}  {"Workbook".PadRight(width)}  {"Import",-10}  {"Errors",6}  {"Warnings",8}  {"Info",5}  Calculation");
        for (var index = 0; index < results.Count; index++)
        {
            var item = results[index];
            // Over-long names are cut to width-1 characters plus an ellipsis, so a 75-character
            // name becomes 59 characters and "…", exactly 60.
            var name = item.FileName.Length > width
                ? item.FileName[..(width - 1)] + "…"
                : item.FileName;
            sb.AppendLine(invariant,
                $"{index + 1,3}  {name.PadRight(width)}  {item.Outcome,-10}  {item.ErrorCount,6}  {item.WarningCount,8}  {item.InformationCount,5}  {item.CalculationOutcome}");
        }

        sb.AppendLine();
        for (var index = 0; index < results.Count; index++)
        {
            var item = results[index];
            sb.AppendLine(divider);
            sb.AppendLine(invariant, $"{index + 1}. {item.FileName} — {item.Outcome}");
            sb.AppendLine(divider);
            sb.AppendLine(invariant, $"Path: {item.Path}");
            // A read failure is reported and the loop moves to the next workbook, because that
            // result carries no import diagnostics to print.
            if (item.ReadFailure.Length > 0)
            {
                sb.AppendLine(invariant, $"The workbook could not be read: {item.ReadFailure}");
                sb.AppendLine();
                continue;
            }
            var diagnostics = item.Diagnostics;
            sb.AppendLine(invariant, $"Import: {diagnostics.Headline}");
            sb.AppendLine(invariant, $"Contents: {diagnostics.RecordSummary}");
            sb.AppendLine(invariant,
                $"Workbook: {diagnostics.WorkbookSummary}; inputs {diagnostics.InputGovernanceMode}");
            sb.AppendLine("Regimes switched on: " +
                (item.RegimesSwitchedOn.Count == 0
                    ? "none"
                    : string.Join(", ", item.RegimesSwitchedOn)));
            sb.AppendLine(invariant,
                $"Import time: {item.ImportDuration.TotalSeconds:0.0} s");
            // Errors and warnings are always listed. Information is listed only when
            // includeInformation is set, though its heading and count still appear.
            Issues(sb, "Errors", diagnostics.Issues
                .Where(x => x.Severity == WorkbookIssueSeverity.Error).ToList(), true);
            Issues(sb, "Warnings", diagnostics.Issues
                .Where(x => x.Severity == WorkbookIssueSeverity.Warning).ToList(), true);
            Issues(sb, "Information", diagnostics.Issues
                .Where(x => x.Severity == WorkbookIssueSeverity.Information).ToList(),
                includeInformation);
            if (item.CalculationRequested)
            {
                sb.AppendLine();
                // The three branches mirror Test's outcomes: calculated, failed with a message, or
                // requested but not run.
                if (item.Calculated)
                {
                    sb.AppendLine(invariant,
                        $"Calculation: completed in {item.CalculationDuration.TotalSeconds:0.0} s");
                    foreach (var line in item.RegimeResults)
                        sb.AppendLine("  " + line);
                    if (item.CalculationNotes.Count > 0)
                    {
                        sb.AppendLine(invariant,
                            $"Calculation checks ({item.CalculationNotes.Count}):");
                        foreach (var note in item.CalculationNotes)
                            sb.AppendLine("  " + note);
                    }
                }
                else if (item.CalculationFailure.Length > 0)
                    sb.AppendLine(invariant,
                        $"Calculation: FAILED — {item.CalculationFailure}");
                else
                    sb.AppendLine("Calculation: not run, because the import checks found errors.");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes a titled section with its issue count. It always writes the heading, but lists the
    /// issues only when list is true and the list is non-empty.
    /// </summary>
    private static void Issues(
        StringBuilder sb,
        string title,
        List<WorkbookImportIssue> issues,
        bool list)
    {
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"{title} ({issues.Count})");
        // The heading is written before this check, so an empty or suppressed section still shows
        // "(0)" or its count.
        if (!list || issues.Count == 0) return;
        foreach (var issue in issues)
        {
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"  - {issue.DisplayLocation}: {Clean(issue.DisplayMessage)}");
            if (!string.IsNullOrWhiteSpace(issue.SuggestedAction))
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"      Action: {Clean(issue.SuggestedAction)}");
            if (!string.IsNullOrWhiteSpace(issue.Details))
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"      Details: {Clean(issue.Details)}");
        }
    }

    /// <summary>
    /// Flattens multi-line text onto one report line: it splits on CR and LF, drops empty pieces,
    /// trims each piece and joins them with single spaces. For example, "Sheet A\r\n  row 4 "
    /// becomes "Sheet A row 4".
    /// </summary>
    private static string Clean(string text) => string.Join(
        " ",
        text.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()));

    /// <summary>
    /// Matches Outcome by exact, case-sensitive string comparison.
    /// </summary>
    private static int Count(
        IEnumerable<WorkbookBatchImportResult> results,
        string outcome) => results.Count(x => x.Outcome == outcome);

    /// <summary>
    /// Returns the trimmed text in parentheses with a leading space, or nothing for null or blank
    /// input. For example, " Warning " becomes " (Warning)".
    /// </summary>
    private static string Suffix(string? text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : " (" + text.Trim() + ")";

    /// <summary>
    /// Rounds to whole units with comma grouping, so 1234567.8 gives "1,234,568". NaN and
    /// infinities print "N/A".
    /// </summary>
    private static string Amount(double value) => double.IsFinite(value)
        ? value.ToString("N0", CultureInfo.InvariantCulture)
        : "N/A";

    /// <summary>
    /// Null, NaN or infinite values print "N/A". Otherwise the value is multiplied by 100 with one
    /// decimal, so 1.234 shows as 123.4 with a percent sign.
    /// </summary>
    private static string Percent(double? value) => value is { } item && double.IsFinite(item)
        ? item.ToString("P1", CultureInfo.InvariantCulture)
        : "N/A";
}
