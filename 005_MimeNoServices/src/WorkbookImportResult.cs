using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed record WorkbookImportResult(
    RunModel Run,
    WorkbookImportDiagnostics Diagnostics)
{
    /// <summary>
    /// A result needs both a run and no errors; warnings alone never block continuing.
    /// </summary>
    public bool CanContinue => Run is not null && !Diagnostics.HasErrors;

    /// <summary>
    /// Regimes the workbook states as enabled. Empty unless set by the importer.
    /// </summary>
    public IReadOnlySet<RegimeOverlay> StatedRegimes { get; init; } = new HashSet<RegimeOverlay>();
}
