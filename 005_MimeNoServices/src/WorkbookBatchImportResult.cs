using System;
using System.Collections.Generic;
using System.IO;

namespace MimeNo.Services;

/// <summary>One workbook's outcome from a batch import: whether it could be read at all, its import
/// diagnostics, and — if calculation was requested — its calculation result and per-regime status.</summary>
public sealed class WorkbookBatchImportResult
{
    /// <summary>The workbook path.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>The file name alone, for the batch report.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Non-empty when the workbook could not be read.</summary>
    public string ReadFailure { get; init; } = string.Empty;

    /// <summary>The import diagnostics, or null when the workbook could not be read at all.</summary>
    public WorkbookImportDiagnostics? Diagnostics { get; init; }

    /// <summary>True when calculation was requested for this workbook.</summary>
    public bool CalculationRequested { get; init; }

    /// <summary>True when the calculation was run and completed.</summary>
    public bool Calculated { get; init; }

    /// <summary>Regimes switched on for this run, by their short name.</summary>
    public IReadOnlyList<string> RegimesSwitchedOn { get; init; } = Array.Empty<string>();

    /// <summary>Non-empty when the calculation could not be run.</summary>
    public string CalculationFailure { get; init; } = string.Empty;

    /// <summary>Per-regime lines from the calculation result.</summary>
    public IReadOnlyList<string> RegimeResults { get; init; } = Array.Empty<string>();

    /// <summary>Notes from the calculation result.</summary>
    public IReadOnlyList<string> CalculationNotes { get; init; } = Array.Empty<string>();

    /// <summary>How long the import took.</summary>
    public TimeSpan ImportDuration { get; init; }

    /// <summary>How long the calculation ran.</summary>
    public TimeSpan CalculationDuration { get; init; }

    /// <summary>Number of error-severity diagnostics (1 if the workbook could not be read).</summary>
    public int ErrorCount => Diagnostics?.ErrorCount ?? (ReadFailure.Length > 0 ? 1 : 0);

    /// <summary>
    /// Number of warning-severity diagnostics; 0 when the workbook could not be read, since there
    /// are no diagnostics to count.
    /// </summary>
    public int WarningCount => Diagnostics?.WarningCount ?? 0;

    /// <summary>
    /// Number of information-severity diagnostics; 0 when the workbook could not be read, because
    /// only ErrorCount stands in a count for a read failure.
    /// </summary>
    public int InformationCount => Diagnostics?.InformationCount ?? 0;

    /// <summary>"Ready", "Warnings", "Blocked", or "Unreadable" — the import's headline outcome.</summary>
    public string Outcome => ReadFailure.Length > 0
        ? "Unreadable"
        : Diagnostics?.HasErrors == true
            ? "Blocked"
            : Diagnostics?.HasWarnings == true
                ? "Warnings"
                : "Ready";

    /// <summary>"Calculated", "Failed", "Not run (import blocked)", or "Not run" — the calculation outcome.</summary>
    public string CalculationOutcome => CalculationRequested
        ? Calculated
            ? "Calculated"
            : CalculationFailure.Length > 0 ? "Failed" : "Not run (import blocked)"
        : "Not run";
}
