namespace MimeNo.ViewModels;

/// <summary>One slice of a pie chart.</summary>
/// <param name="Label">The slice label, for the legend and hit details.</param>
/// <param name="Value">The slice's amount; its share of the total sets the sweep.</param>
/// <param name="Fill">Slice colour.</param>
public sealed record BratedorPieSlice(
    string Label,
    double Value,
    BratedorPaint Fill
);
