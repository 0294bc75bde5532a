namespace MimeNo.ViewModels;

/// <summary>A straight segment from one point to another.</summary>
/// <param name="From">Segment start point.</param>
/// <param name="To">Segment end point.</param>
/// <param name="Stroke">Stroke colour.</param>
/// <param name="Thickness">Stroke thickness in points.</param>
/// <param name="Dashed">
/// When true the segment is drawn as a hidden line.
/// </param>
/// <param name="Dotted">
/// When true the segment is drawn dotted.
/// </param>
public sealed record BratedorLine(
    BratedorPoint From,
    BratedorPoint To,
    BratedorPaint Stroke,
    double Thickness = 1,
    bool Dashed = false,
    bool Dotted = false
) : BratedorShape;
