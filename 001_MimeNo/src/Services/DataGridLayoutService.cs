/*
 * Works out and applies readable minimum column widths for WPF DataGrids, and keeps user-chosen
 * widths apart from computed ones. Apply must run once the grid's columns exist. On first sight of
 * a column it creates a per-column ColumnLayout record that holds the declared width and minimum,
 * whether the user sized it, and a cached minimum. The cached minimum is recomputed only when the
 * header, binding path, format or font change. The public width methods flip the user-sized flag,
 * update preferences through DataGridColumnResizeService, and mostly call Apply again so MinWidth
 * follows the new state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MimeNo.Services;

/// <summary>
/// Keeps dense workbench grids readable. Columns auto-adjust using their
/// column type, whole-label measurement, and data/editor intent.
/// Full user resizes persist.
/// </summary>
public static class DataGridLayoutService
{
    public const double ManualMinimumWidth = 40;
    public const double ManualMaximumWidth = 10_000;
    public const double StandardMinimumWidth = 120;
    public const double AmountMinimumWidth = 150;
    public const double IdentifierMinimumWidth = 140;
    public const double NameMinimumWidth = 180;
    public const double NotesMinimumWidth = 300;
    public const double CurrencyMinimumWidth = 100;
    public const double CheckBoxMinimumWidth = 90;
    public const double RowNumberMinimumWidth = 44;

    /// <summary>
    /// Keyed weakly by column, so layout state lives exactly as long as the column object and never
    /// keeps a removed column alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridColumn, ColumnLayout> Layouts = new();
    /// <summary>
    /// Word breaks used when measuring header labels; the longest piece, not the whole header,
    /// drives the header-aware width.
    /// </summary>
    private static readonly char[] SplitCharacters = [' ', '|', '/', '\r', '\n', '\t'];

    public static void Apply(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        DataGridColumnResizeService.Attach(grid);

        // Scale never drops below 1, so small fonts keep the full minimums; at FontSize 15 scale
        // is 1.25 and the grid minimum becomes 150.
        var scale = Math.Max(1.0, grid.FontSize / 12.0);
        grid.SetCurrentValue(DataGrid.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        grid.SetCurrentValue(DataGrid.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        grid.SetCurrentValue(DataGrid.CanUserResizeColumnsProperty, true);
        grid.SetCurrentValue(DataGrid.MaxColumnWidthProperty, double.PositiveInfinity);
        grid.SetCurrentValue(DataGrid.MinColumnWidthProperty, StandardMinimumWidth * scale);
        grid.SetCurrentValue(DataGrid.EnableRowVirtualizationProperty, true);
        grid.SetCurrentValue(DataGrid.EnableColumnVirtualizationProperty, true);
        grid.SetCurrentValue(ScrollViewer.CanContentScrollProperty, true);

        foreach (var column in grid.Columns)
        {
            // The first GetValue for a column runs the ColumnLayout constructor, which reads the
            // column's local MinWidth before this method overwrites it.
            var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
            column.CanUserResize = true;
            column.MaxWidth = double.PositiveInfinity;

            // A stored preference is read at most once per column; later passes keep whatever
            // width is in place.
            if (!state.PreferenceChecked)
            {
                state.PreferenceChecked = true;
                if (DataGridColumnResizeService.TryGetPreference(grid, column, out var restoredWidth))
                {
                    state.UserSized = true;
                    column.Width = restoredWidth;
                }
            }

            var header = column.Header?.ToString() ?? string.Empty;
            var binding = column as DataGridBoundColumn;
            var path = (binding?.Binding as Binding)?.Path?.Path;
            path ??= column.SortMemberPath ?? string.Empty;
            var format = (binding?.Binding as Binding)?.StringFormat ?? string.Empty;
            // Joins every input that affects the measured minimum, separated by a control
            // character, so any change to one of them triggers a recalculation.
            var measuredInputs = $"{header}\u001F{path}\u001F{format}\u001F{grid.FontFamily.Source}\u001F{grid.FontSize:R}";
            if (state.Signature != measuredInputs)
            {
                state.Minimum = CalculateMinimum(grid, column, state, header, path, format, scale);
                state.Signature = measuredInputs;
            }

            // WPF's DataGrid does expose a real column MinWidth contract. It is
            // enforced during user header drags; clearing it would allow even very
            // short columns to collapse below 40px. Assign an effective readable
            // minimum rather than accepting the DataGrid's generic scaled default.
            column.MinWidth = state.UserSized ? ManualFloor(column) : state.Minimum;
        }
    }

    /// <summary>
    /// Lower bound used once a width is user-chosen: 24 for the "#" column, 8 for a headerless
    /// template column, otherwise 40.
    /// </summary>
    public static double ManualFloor(DataGridColumn column)
    {
        var header = column.Header?.ToString()?.Trim();
        if (string.Equals(header, "#", StringComparison.Ordinal))
            return 24;

        if (column is DataGridTemplateColumn && string.IsNullOrWhiteSpace(column.Header?.ToString()))
            return 8;

        return ManualMinimumWidth;
    }

    public sealed record WidthSnapshot(DataGridLength Width, bool WasUserSized);

    /// <summary>
    /// Apply runs first so the column has layout state and its user-sized flag reflects any
    /// restored preference before the snapshot is taken; RestoreWidth is the counterpart.
    /// </summary>
    public static WidthSnapshot CaptureWidth(DataGrid grid, DataGridColumn column)
    {
        Apply(grid);
        var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
        return new WidthSnapshot(column.Width, state.UserSized);
    }

    public static void SetUserWidth(DataGrid grid, DataGridColumn column, DataGridLength width)
    {
        if (!grid.Columns.Contains(column)) return;
        var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
        state.UserSized = true;
        state.PreferenceChecked = true;
        column.CanUserResize = true;
        column.MaxWidth = double.PositiveInfinity;
        // The floor must be set before clamping because the clamp reads column.MinWidth.
        column.MinWidth = ManualFloor(column);
        // Only pixel widths are clamped: 20 becomes 40 for an ordinary column, and 20000 becomes
        // 10000; star and auto widths pass through unchanged.
        if (width.IsAbsolute)
            width = new DataGridLength(Math.Clamp(width.Value, column.MinWidth, ManualMaximumWidth));
        column.Width = width;
        DataGridColumnResizeService.RememberPreference(grid, column, width);
    }

    public static void RestoreWidth(DataGrid grid, DataGridColumn column, WidthSnapshot snapshot)
    {
        if (!grid.Columns.Contains(column)) return;
        var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
        // Restores the preference store to match the snapshot, then re-applies so MinWidth
        // switches between the manual floor and the computed minimum.
        state.UserSized = snapshot.WasUserSized;
        if (snapshot.WasUserSized)
            DataGridColumnResizeService.RememberPreference(grid, column, snapshot.Width);
        else
            DataGridColumnResizeService.ForgetPreference(grid, column);
        column.Width = snapshot.Width;
        Apply(grid);
    }

    public static void ResetWidth(DataGrid grid, DataGridColumn column)
    {
        if (!grid.Columns.Contains(column)) return;
        var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
        state.UserSized = false;
        // Marking the preference as checked stops the next Apply from reloading a width from the
        // store while the column is being reset.
        state.PreferenceChecked = true;
        DataGridColumnResizeService.ForgetPreference(grid, column);
        column.Width = state.DefaultWidth;
        Apply(grid);
    }

    public static void ResetWidths(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            var state = Layouts.GetValue(column, static c => new ColumnLayout(c));
            state.UserSized = false;
            state.PreferenceChecked = true;
            column.Width = state.DefaultWidth;
        }
        // Preferences are cleared once for the whole grid rather than per column; Apply then gives
        // every column its computed minimum.
        DataGridColumnResizeService.ClearPreferences(grid);
        Apply(grid);
    }

    private static double CalculateMinimum(
        DataGrid grid,
        DataGridColumn column,
        ColumnLayout state,
        string header,
        string path,
        string format,
        double scale)
    {
        // A narrow headerless template column keeps its declared pixel width unscaled instead of
        // being widened to a readable text minimum.
        if (state.SpacerWidth is { } spacer)
        {
            if (string.IsNullOrWhiteSpace(header))
                return spacer;
        }

        // Only the text after the last '|' decides intent, so "Group | Amount" is classified as
        // "Amount"; word measurement below still uses the whole header.
        var normalizedHeader = header.Split('|')[^1].Trim();
        var frozenPath = path.ToLowerInvariant();

        // The first matching branch wins. A column bound to "CategoryId" gets 140, not 180,
        // because the identifier test comes before the name test. A path containing "reason" gets
        // 300 before any other test is tried.
        double intentMinimum;
        if (string.Equals(normalizedHeader, "#", StringComparison.Ordinal))
            intentMinimum = RowNumberMinimumWidth;
        else if (column is DataGridCheckBoxColumn)
            intentMinimum = CheckBoxMinimumWidth;
        else if (ContainsAny(frozenPath, "note", "description", "evidence", "rationale", "reason")
            || ContainsAny(normalizedHeader.ToLowerInvariant(),
                "note", "description", "evidence", "rationale", "finding",
                "recommended action", "meaning / coverage")
            || normalizedHeader.ToLowerInvariant() is "source" or "official source" or "method" or "rule")
            intentMinimum = NotesMinimumWidth;
        else if (normalizedHeader.ToLowerInvariant() is "currency" or "ccy" or "base ccy"
            || frozenPath.EndsWith("currency", StringComparison.Ordinal))
            intentMinimum = CurrencyMinimumWidth;
        else if (normalizedHeader.ToLowerInvariant() is "time" or "year" or "period"
            || frozenPath is "timeyears" or "projectionyear" or "period")
            intentMinimum = CurrencyMinimumWidth;
        else if (normalizedHeader.ToLowerInvariant().EndsWith(" id", StringComparison.Ordinal)
            || normalizedHeader.ToLowerInvariant() is "id"
            || frozenPath.EndsWith("id", StringComparison.Ordinal)
            || frozenPath.StartsWith("__rating__:", StringComparison.Ordinal))
            intentMinimum = IdentifierMinimumWidth;
        else if (ContainsAny(frozenPath, "name", "category", "exposureclass", "segment", "connectedgroup", "propertygroup")
            || ContainsAny(normalizedHeader.ToLowerInvariant(), "name", "category", "class", "segment", "group", "target")
            || column is DataGridComboBoxColumn)
            intentMinimum = NameMinimumWidth;
        else if (format.StartsWith("N", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(format) && ContainsAny(frozenPath, "amount", "exposure", "charge", "capital", "loss", "notional"))
            intentMinimum = AmountMinimumWidth;
        else
            intentMinimum = StandardMinimumWidth;

        // An empty or all-separator header yields 0 here, leaving the intent minimum in charge.
        var longestWord = header
            .Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => MeasureHeaderWord(grid, word))
            .DefaultIfEmpty(0)
            .Max();

        // Keep long headers readable, but never let a very long unbreakable
        // label become an unreasonable first-paint width.
        var headerAware = Math.Min(240 * scale, longestWord + 24 * scale);
        // The declared minimum from markup can raise the intent value, and both are scaled. For
        // example, with scale 1, an identifier column whose widest word measures 30 has a
        // headerAware of 54, so the result is 140.
        return Math.Ceiling(Math.Max(Math.Max(intentMinimum, state.DeclaredMinimum) * scale, headerAware));
    }

    private static double MeasureHeaderWord(DataGrid grid, string word)
    {
        // Measures at 1 pixel per dip with the grid's own typeface; the brush has no effect on the
        // width.
        return new FormattedText(
                word,
                CultureInfo.CurrentUICulture,
                grid.FlowDirection,
                new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch),
                grid.FontSize,
                Brushes.Black,
                1)
            .WidthIncludingTrailingWhitespace;
    }

    private static bool ContainsAny(string value, params string[] terms) =>
        terms.Any(value.Contains);

    private sealed class ColumnLayout
    {
        public ColumnLayout(DataGridColumn column)
        {
            DefaultWidth = column.Width;
            // Reads only a locally set MinWidth, so a value inherited from a style or a default
            // counts as 0.
            DeclaredMinimum = column.ReadLocalValue(DataGridColumn.MinWidthProperty) is double declared
                ? declared
                : 0;

            // A template column counts as a spacer only when it has no header text and an absolute
            // width of 32 or less.
            if (column is DataGridTemplateColumn
                && string.IsNullOrWhiteSpace(column.Header?.ToString())
                && column.Width.IsAbsolute
                && column.Width.Value <= 32)
            {
                SpacerWidth = column.Width.Value;
            }
        }

        public DataGridLength DefaultWidth { get; }
        public bool UserSized { get; set; }
        public bool PreferenceChecked { get; set; }
        public double DeclaredMinimum { get; }
        public double? SpacerWidth { get; }
        /// <summary>
        /// The joined inputs behind the cached Minimum; null until the first Apply forces a
        /// calculation.
        /// </summary>
        public string? Signature { get; set; }
        public double Minimum { get; set; }
    }
}
