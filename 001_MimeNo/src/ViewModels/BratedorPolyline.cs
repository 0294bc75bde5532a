using System.Collections.Generic;

namespace MimeNo.ViewModels;

/// <summary>A chain of connected segments through a list of points.</summary>
/// <param name="Points">The ordered waypoints.</param>
/// <param name="Stroke">Stroke colour.</param>
/// <param name="Thickness">Stroke thickness in points.</param>
/// <param name="Dashed">When true the whole chain is drawn as a hidden line.</param>
public sealed record BratedorPolyline(
    IReadOnlyList<BratedorPoint> Points,
    BratedorPaint Stroke,
    double Thickness,
    bool Dashed = false
) : BratedorShape;
