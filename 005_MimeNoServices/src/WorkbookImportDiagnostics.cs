/*
 * Gathers the issues and workbook and record counts from one workbook import, and turns them into
 * headline, summary and failure text. Issues are appended through Add. Translate, the two Mark
 * methods and SortIssues then rewrite the list in place. The severity counts, Headline and
 * BuildFailureMessage read the list as it stands when they are called, so they reflect whatever
 * reclassification has already run. The count properties have internal setters, so only code in
 * the same assembly can fill them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// User-facing import/run evidence for the model workbook.
/// Keeping this separate from <see cref="AlvirioWorkbookData"/> prevents the supplier-data contract
/// from becoming a run-reporting object and lets the UI show validation, adaptation, and compute
/// provenance without reverse-engineering the engine.
/// </summary>
public sealed class WorkbookImportDiagnostics
{
    /// <summary>
    /// This list is the only issue store. Every severity property and filter recomputes from it on
    /// each read, so nothing goes stale after a reclassification.
    /// </summary>
    private readonly List<WorkbookImportIssue> _issues = [];
    public string SourcePath { get; init; } = string.Empty;
    /// <summary>
    /// An empty SourcePath gives an empty FileName.
    /// </summary>
    public string FileName => Path.GetFileName(SourcePath);
    /// <summary>
    /// This initializer runs once per instance, so the value is captured when the diagnostics
    /// object is created, not when it is read.
    /// </summary>
    public string BuildSummary { get; } = RuntimeBuildIdentity.ComponentSummary;
    public int WorksheetCount { get; internal set; }
    public int HiddenWorksheetCount { get; internal set; }
    public int FormulaCellCount { get; internal set; }
    public int IgnoredRowCount { get; internal set; }
    public int AssetCount { get; internal set; }
    public int LiabilityCount { get; internal set; }
    public int DerivativeCount { get; internal set; }
    public int SecuritiesFinancingCount { get; internal set; }
    public int OtherLiabilityCount { get; internal set; }
    public int FundCount { get; internal set; }
    public int CashflowSeriesCount { get; internal set; }
    public bool UsesDemoInputs { get; internal set; }
    public string InputGovernanceMode => UsesDemoInputs ? "Demo" : "Governed";
    public string AssignmentInputSummary { get; internal set; } = string.Empty;
    public string SchemaVersion { get; internal set; } = string.Empty;
    public string LayoutVersion { get; internal set; } = string.Empty;
    public IReadOnlyList<WorkbookImportIssue> Issues => _issues;
    /// <summary>
    /// These filters are lazy, so each enumeration sees the list as it stands at that moment.
    /// ActionIssues takes every severity except Information.
    /// </summary>
    public IEnumerable<WorkbookImportIssue> ActionIssues => _issues.Where(x => x.Severity != WorkbookIssueSeverity.Information);
    public IEnumerable<WorkbookImportIssue> InformationIssues => _issues.Where(x => x.Severity == WorkbookIssueSeverity.Information);
    public int ErrorCount => _issues.Count(x => x.Severity == WorkbookIssueSeverity.Error);
    public int WarningCount => _issues.Count(x => x.Severity == WorkbookIssueSeverity.Warning);
    public int InformationCount => _issues.Count(x => x.Severity == WorkbookIssueSeverity.Information);
    public bool HasErrors => ErrorCount > 0;
    public bool HasWarnings => WarningCount > 0;
    /// <summary>
    /// Information rows never affect IsClean, so a list holding only information rows counts as
    /// clean.
    /// </summary>
    public bool IsClean => !HasErrors && !HasWarnings;
    /// <summary>
    /// Other liabilities, funds and cashflow series are left out. For example, 10 assets, 5
    /// liabilities, 2 derivatives, 1 SFT and 3 other liabilities give 18.
    /// </summary>
    public int LogicalPositionCount => AssetCount + LiabilityCount + DerivativeCount + SecuritiesFinancingCount;
    public string Headline
    {
        get
        {
            // Errors win over warnings. One error and two warnings read "Import blocked: 1 error
            // and 2 warnings".
            if (HasErrors)
            {
                return $"Import blocked: {ErrorCount} error{Plural(ErrorCount)} and {WarningCount} warning{Plural(WarningCount)}";
            }

            return HasWarnings
                ? $"Ready with review: {WarningCount} warning{Plural(WarningCount)}"
                : "Ready to import";
        }
    }
    /// <summary>
    /// N0 formatting inserts group separators from the current culture.
    /// </summary>
    public string RecordSummary => $"{AssetCount:N0} assets • {LiabilityCount:N0} liabilities • {DerivativeCount:N0} derivatives • {SecuritiesFinancingCount:N0} SFTs • {OtherLiabilityCount:N0} other liabilities • {CashflowSeriesCount:N0} cashflow rows";
    public string WorkbookSummary => $"Schema {DisplayOrDash(SchemaVersion)} • layout {DisplayOrDash(LayoutVersion)} • {WorksheetCount:N0} worksheets ({HiddenWorksheetCount:N0} advanced/supporting hidden)";

    /// <summary>
    /// Issues are appended with no duplicate check, and insertion order holds until SortIssues
    /// runs.
    /// </summary>
    internal void Add(
        WorkbookIssueSeverity severity,
        string sheet,
        string location,
        string message,
        string suggestedAction)
    {
        _issues.Add(new WorkbookImportIssue(severity, sheet, location, message, suggestedAction));
    }

    internal void Add(WorkbookImportIssue issue)
    {
        _issues.Add(issue);
    }

    /// <summary>
    /// Replaces every issue with its translated form.
    /// </summary>
    internal void Translate(Func<WorkbookImportIssue, WorkbookImportIssue> translate)
    {
        // Each issue is replaced in place by the delegate's result, so the count and positions
        // stay unchanged.
        for (var i = 0; i < _issues.Count; i++)
        {
            _issues[i] = translate(_issues[i]);
        }
    }

    /// <summary>
    /// Reclassifies warnings on supplier sheets for regimes that are not selected on the run
    /// as information, so they do not stand in the way of the active calculation.
    /// </summary>
    internal void MarkInactiveWarningsAsInformation(RunModel run)
    {
        for (var i = 0; i < _issues.Count; i++)
        {
            var issue = _issues[i];
            // Only warnings are considered, so errors are never downgraded here.
            if (issue.Severity != WorkbookIssueSeverity.Warning)
            {
                continue;
            }

            // Any one of these four flags keeps ICS sheets active. A null RegulatoryCalculations
            // makes every flag null, so this is false, every "!= true" test below is true, and
            // warnings on all the listed sheets are downgraded.
            var completeIcsAppendixAvailable = run.RegulatoryCalculations?.InsuranceCapitalStandard == true
                || run.RegulatoryCalculations?.JapanEsr == true
                || run.RegulatoryCalculations?.KoreaKics == true
                || run.RegulatoryCalculations?.TaiwanIcs == true;
            // The "ICS" prefix match ignores case, but the full sheet name must match
            // case-sensitively.
            var inactiveIcs = !completeIcsAppendixAvailable
                && (issue.Sheet.StartsWith("ICS", StringComparison.OrdinalIgnoreCase)
                    || issue.Sheet == "Insurance Capital Standard");
            var rbcNotSelected = run.RegulatoryCalculations?.NaicRiskBasedCapital != true
                && (issue.Sheet.Equals("NAIC", StringComparison.OrdinalIgnoreCase)
                    || issue.Sheet == "US NAIC RBC");
            // The Capital Model sheet only matters when capital comes from its rows (any mode but
            // the standard formula); in the standard formula its warnings become information.
            var summaryFrameworkSelected = run.CapitalModelMode != CapitalModelMode.StandardFormula;
            // Unlike the regime sheets, "Capital Model" is compared case-sensitively.
            var capitalSummaryNotSelected = !summaryFrameworkSelected && issue.Sheet == "Capital Model";
            var licatNotSelected = run.RegulatoryCalculations?.CanadaLicat != true
                && issue.Sheet.Equals("LICAT", StringComparison.OrdinalIgnoreCase);
            var mctNotSelected = run.RegulatoryCalculations?.CanadaMct != true
                && issue.Sheet.Equals("MCT", StringComparison.OrdinalIgnoreCase);
            var crossNotSelected = run.RegulatoryCalculations?.ChinaCross != true
                && issue.Sheet.Equals("CROSS", StringComparison.OrdinalIgnoreCase);
            var lagicNotSelected = run.RegulatoryCalculations?.AustraliaLagic != true
                && issue.Sheet.Equals("LAGIC", StringComparison.OrdinalIgnoreCase);
            var hkrbcNotSelected = run.RegulatoryCalculations?.HongKongRbc != true
                && issue.Sheet.Equals("HKRBC", StringComparison.OrdinalIgnoreCase);
            var sgrbcNotSelected = run.RegulatoryCalculations?.SingaporeRbc != true
                && issue.Sheet.Equals("SGRBC", StringComparison.OrdinalIgnoreCase);
            var sstNotSelected = run.RegulatoryCalculations?.SwissSst != true
                && issue.Sheet.Equals("SST", StringComparison.OrdinalIgnoreCase);
            var samNotSelected = run.RegulatoryCalculations?.SouthAfricaSam != true
                && issue.Sheet.Equals("SAM", StringComparison.OrdinalIgnoreCase);
            var spNotSelected = run.RegulatoryCalculations?.SandPCapital != true
                && issue.Sheet.Equals("S&P", StringComparison.OrdinalIgnoreCase);
            // One matching condition is enough. The with-expression copies the record and changes
            // only Severity.
            if (inactiveIcs || rbcNotSelected || capitalSummaryNotSelected || licatNotSelected || mctNotSelected || crossNotSelected || lagicNotSelected || hkrbcNotSelected || sgrbcNotSelected || sstNotSelected || samNotSelected || spNotSelected)
            {
                _issues[i] = issue with { Severity = WorkbookIssueSeverity.Information };
            }
        }
    }

    /// <summary>
    /// Converts documentation-only warnings (missing source or provenance notes) into information rows.
    /// </summary>
    internal void MarkDocumentationWarningsAsInformation()
    {
        for (var i = 0; i < _issues.Count; i++)
        {
            var issue = _issues[i];
            if (issue.Severity != WorkbookIssueSeverity.Warning)
            {
                continue;
            }

            var message = issue.Message;
            var suggestedAction = issue.SuggestedAction;

            // The message tests look for substrings anywhere in the text, while the
            // suggested-action tests need a prefix. All of them ignore case.
            if (message.Contains("source is blank", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("no MortgageSource", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("no source provenance", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("governed curve source is blank", StringComparison.OrdinalIgnoreCase) ||
                suggestedAction.StartsWith("Document the source", StringComparison.OrdinalIgnoreCase) ||
                suggestedAction.StartsWith("Document the adopted", StringComparison.OrdinalIgnoreCase))
            {
                _issues[i] = issue with { Severity = WorkbookIssueSeverity.Information };
            }
        }
    }

    internal void SortIssues()
    {
        // Severity is ordered by the enum's underlying value, highest first. OrderBy is stable, so
        // issues that tie on severity, sheet and location keep their insertion order.
        var sortedIssues = _issues
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.Sheet, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Location, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // ToList has already materialised the sorted copy, so clearing is safe. Refilling the same
        // list keeps the instance that Issues exposes.
        _issues.Clear();
        _issues.AddRange(sortedIssues);
    }

    public string BuildFailureMessage()
    {
        // These are the first eight errors in current list order, so after SortIssues they come
        // grouped by sheet and location.
        var lines = _issues
            .Where(x => x.Severity == WorkbookIssueSeverity.Error)
            .Take(8)
            .ToList();

        // With no errors recorded, the method falls back to a generic message.
        if (lines.Count == 0)
        {
            return "The selected workbook could not be imported.";
        }

        // The trailing period is trimmed from each message so it does not sit before the dash and
        // suggested action.
        var message = "The workbook did not pass the input checks:\n\n"
            + string.Join("\n", lines.Select(x => $"• {x.DisplayLocation}: {x.DisplayMessage.Trim().TrimEnd('.')} — {x.SuggestedAction.Trim()}"));
        // With 11 errors, eight lines are shown, followed by "…and 3 more error(s)."
        if (ErrorCount > lines.Count)
        {
            message += $"\n• …and {ErrorCount - lines.Count} more error(s).";
        }

        return message;
    }

    /// <summary>
    /// This returns "s" for every count except 1, including 0.
    /// </summary>
    private static string Plural(int value) => value == 1 ? string.Empty : "s";

    /// <summary>
    /// Whitespace-only values also show as a dash.
    /// </summary>
    private static string DisplayOrDash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

}
