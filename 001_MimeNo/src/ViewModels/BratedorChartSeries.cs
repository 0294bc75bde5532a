using System.Collections.Generic;

namespace MimeNo.ViewModels;

/// <summary>One line of a cartesian chart.</summary>
/// <param name="Name">The series name, for the legend and hit details.</param>
/// <param name="Points">The points in plot units, in drawing order.</param>
/// <param name="Stroke">Line colour.</param>
public sealed record BratedorChartSeries(
    string Name,
    IReadOnlyList<BratedorPoint> Points,
    BratedorPaint Stroke
);
