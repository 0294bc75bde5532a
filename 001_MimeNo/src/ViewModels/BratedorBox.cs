namespace MimeNo.ViewModels;

/// <summary>An axis-aligned rectangle.</summary>
/// <param name="Bounds">Pixel bounds of the box.</param>
/// <param name="Fill">Box fill colour, or null for a stroke-only box.</param>
/// <param name="Stroke">Box outline colour, or null for a fill-only box.</param>
/// <param name="Thickness">Outline thickness in points when <paramref name="Stroke"/> is set.</param>
/// <param name="Dotted">When true the outline is drawn dotted.</param>
public sealed record BratedorBox(
    BratedorRect Bounds,
    BratedorPaint? Fill,
    BratedorPaint? Stroke = null,
    double Thickness = 1,
    bool Dotted = false
) : BratedorShape;
