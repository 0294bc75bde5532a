using MimeNo.Engine.Explanations;

namespace MimeNo.ViewModels;

/// <summary>
/// Measures a string for the given font size and weight.
/// </summary>
public delegate double BratedorTextMeasure(string text, double size, bool bold);

/// <summary>
/// The sections shown in the left rail.
/// </summary>
public enum BratedorSection
{
    /// <summary>
    /// New sections added at the end keep stored or compared numeric values stable.
    /// </summary>
    Inputs,
    RunStudy,
    Frontier,
    Allocations,
    Overview,
    Risk,
    ModelResults,
    Review,
    Methods,
    Validation,
    Guide,
}

/// <summary>
/// The kinds of chart in the BRATEDOR report.
/// </summary>
public enum BratedorChartKind
{
    Bar,
    Scatter,
    Series,
    StackedArea,
    Donut,
}

/// <summary>
/// The colours of the BRATEDOR report's charts. Brushes are the app's concern; here they are named roles.
/// </summary>
public enum BratedorInk
{
    /// <summary>
    /// Roles, not colours, so the app can map each to a brush per theme.
    /// </summary>
    Ink,
    Muted,
    Grid,
    Zero,
    Failed,
    Reference,
    Surface,
    Selected,
    LabelBackground,
    Halo,
    Palette,
    Allocation,
    ReferenceBar,
}

/// <summary>
/// Horizontal placement of a chart label.
/// </summary>
public enum BratedorTextAlign { Left, Centre, Right }
