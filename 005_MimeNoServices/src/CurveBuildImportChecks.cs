/*
 * Turns the outcome of each curve build regime of an active run into import diagnostics. A regime
 * gets a warning when a non-supplied source was chosen but its build is missing or failed. A
 * completed build is also checked for a valuation date mismatch, an illustrative mode and a
 * Solvency II basis that differs from the run's regime. Up to eight informational build notes per
 * regime follow, then the notes on the applied curves. Nothing is returned; all output goes into
 * the diagnostics collection.
 */
using MimeNo.Engine.CurveBuilding;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Import checks on the curve build results and notes on the applied curves.</summary>
internal static class CurveBuildImportChecks
{
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(run);

        var build = run.CurveBuild;
        // An absent or inactive build adds no diagnostics at all.
        if (build is null || !build.IsActive)
        {
            return;
        }

        foreach (var regime in build.All())
        {
            var label = regime.Label;
            // The setting key appears only in the Solvency II basis message, where it names the
            // setting that can be switched to Supplied.
            var settingKey = ExcelWorkbookService.SourceSettingKey(regime.Regime);
            var result = regime.Result;

            if (result is null)
            {
                // Without a result, a warning is raised only if a built source was chosen and the
                // regime had data to build from; otherwise the regime is skipped silently.
                if (regime.Source != CurveSource.Supplied && regime.HasData)
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Warning,
                        "Curve Build",
                        label,
                        $"{label} curves are set to {CurveSources.Display(regime.Source)}, but no build completed; the supplied curves are used.",
                        "Build the curves on the Curve builder page, or set the source to Supplied.");
                }

                continue;
            }

            // A build with errors or without curves counts as not completed, and the continue
            // below skips the later checks for it.
            if (result.HasErrors || !result.HasCurves)
            {
                if (regime.Source != CurveSource.Supplied)
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Warning,
                        "Curve Build",
                        label,
                        $"{label} curves are set to {CurveSources.Display(regime.Source)}, but the build from {result.SourceFile} did not complete ({result.Status}); the supplied curves are used.",
                        "Correct the curve data workbook (the Curve builder page lists the checks) and build again.");
                }

                continue;
            }

            // A build without a date is not checked. The build date is compared with only the date
            // part of the run's valuation date. The mismatch is information when the source is
            // Supplied and a warning otherwise.
            if (result.ValuationDate is { } buildDate && buildDate != run.ValuationDate.Date)
            {
                diagnostics.Add(
                    regime.Source == CurveSource.Supplied ? WorkbookIssueSeverity.Information : WorkbookIssueSeverity.Warning,
                    "Curve Build",
                    label,
                    $"{label} curve build is dated {buildDate:yyyy-MM-dd}; the run's valuation date is {run.ValuationDate:yyyy-MM-dd}.",
                    "Use curve data of the run's valuation date, or accept the difference knowingly.");
            }

            // Mode is compared ignoring case, so "illustrative" matches too.
            if (result.Mode.Equals("Illustrative", StringComparison.OrdinalIgnoreCase)
                && regime.Source != CurveSource.Supplied)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Curve Build",
                    label,
                    $"{label} curves were built from curve data with Mode Illustrative.",
                    "Set the curve data's Mode to Controlled and fill in its approval fields, or use supplied curves.");
            }

            if (regime.Regime == CurveBuildRegime.SolvencyII
                && regime.Source != CurveSource.Supplied
                && result.SolvencyIiCurves.Count > 0
                && result.SolvencyIiCurves.All(p => p.Regime != run.Regime))
            {
                var curveBasis = string.Join(", ", result.SolvencyIiCurves.Select(p => p.Regime).Distinct());
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Curve Build",
                    label,
                    $"The built Solvency II curves are on the {curveBasis} curve basis, but the run's Solvency II curve basis (its Regime setting) is {run.Regime}; they are not used.",
                    $"Set Regime to {curveBasis} to use the built curves, or set {settingKey} to Supplied.");
            }

            // Only issues of Information severity are listed, at most the first eight per regime.
            foreach (var issue in result.Issues.Where(i => i.Severity == CurveBuildSeverity.Information).Take(8))
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Curve Build",
                    label,
                    $"{label} curve build ({result.SourceFile}): {issue.Message}",
                    "Review the curve data if the note is unexpected; the build completed.");
            }
        }

        // A null Applied gives an empty sequence, so no notes are added.
        foreach (var note in build.Applied?.Notes ?? [])
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Curve Build", "Applied", note,
                "No action is needed. The supplied curves stay on the S2Curves, ICSCurves, BMA and RegimeCurves tabs; " +
                "the Curve builder page compares them with the built curves.");
        }
    }
}
