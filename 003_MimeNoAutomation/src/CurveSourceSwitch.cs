using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Automation;

/// <summary>
/// Which line took a curve workbook, the build regimes it carried, and whether the built
/// curves were in use.
/// </summary>
public sealed record CurveWorkbookTaken(
    string Line,
    IReadOnlyList<CurveBuildRegime> Regimes,
    bool BuiltCurvesWereInUse);

/// <summary>
/// The outcome of a curve-source change.
/// </summary>
/// <param name="Switched">Lines switched to the new curve source.</param>
/// <param name="Waiting">Lines not switched, waiting for their own workbook.</param>
/// <param name="Text">The notification text for this change.</param>
/// <param name="NeedsRecalculation">Whether a recalculation is needed.</param>
public sealed record CurveSourceChange(
    IReadOnlyList<string> Switched,
    IReadOnlyList<string> Waiting,
    string Text,
    bool NeedsRecalculation);
