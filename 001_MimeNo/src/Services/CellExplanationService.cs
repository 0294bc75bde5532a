using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MimeNo.Engine.Explanations;

namespace MimeNo.Services;

/// <summary>
/// How a result cell's figure was calculated: the core's explanation of the cell (its row and the
/// column's bound property) in the context of the results the window shows.
/// </summary>
internal static class CellExplanationService
{
    public static bool HasExplanation(DataGridCell cell) => Explain(cell) is not null;

    /// <summary>The explanation as tooltip text; empty when the cell has none.</summary>
    public static string GetText(DataGridCell cell) => Explain(cell)?.ToTooltip() ?? string.Empty;

    private static CellExplanation? Explain(DataGridCell cell)
    {
        if (cell.DataContext is not { } row
            || cell.Column is not DataGridBoundColumn { Binding: Binding { Path.Path: { Length: > 0 } key } }
            || (Window.GetWindow(cell)?.DataContext as IExplanationContextSource)?.ExplanationContext is not { } context)
            return null;
        return ExplanationRegistry.ExplainCell(row, key, context);
    }
}
