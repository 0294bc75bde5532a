namespace MimeNo.ViewModels;

/// <summary>A circle with optional fill and outline.</summary>
/// <param name="Centre">Circle centre.</param>
/// <param name="Radius">Radius in points.</param>
/// <param name="Fill">Disc fill colour.</param>
/// <param name="Stroke">Disc outline colour.</param>
/// <param name="Thickness">Outline thickness in points.</param>
public sealed record BratedorEllipse(
    BratedorPoint Centre,
    double Radius,
    BratedorPaint? Fill,
    BratedorPaint? Stroke = null,
    double Thickness = 1
) : BratedorShape;
