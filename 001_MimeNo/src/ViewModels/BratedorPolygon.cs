using System.Collections.Generic;

namespace MimeNo.ViewModels;

/// <summary>A filled outline traced through a list of points.</summary>
/// <param name="Points">Outline vertices in order; the last connects back to the first.</param>
/// <param name="Fill">Area fill colour.</param>
/// <param name="Stroke">Optional outline colour.</param>
/// <param name="Thickness">Outline thickness in points when <paramref name="Stroke"/> is set.</param>
public sealed record BratedorPolygon(
    IReadOnlyList<BratedorPoint> Points,
    BratedorPaint Fill,
    BratedorPaint? Stroke = null,
    double Thickness = 1
) : BratedorShape;
