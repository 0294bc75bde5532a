using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MimeNo.Automation;
using MimeNo.Help;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    internal static readonly RoutedCommand SaveCopyCommand = new("SaveCopyCommand", typeof(MainWindow));
    internal static readonly RoutedCommand RecalculateCommand = new("RecalculateCommand", typeof(MainWindow));
    internal static readonly RoutedCommand ExportResultsCommand = new("ExportResultsCommand", typeof(MainWindow));
    private static readonly string[] CoreRatingAgencies = ["Moody's", "S&P", "Fitch", "DBRS"];

    /// <summary>
    /// Case-insensitive, so "abc" counts as taken when a deal already uses "ABC"; with no deals
    /// every id is free.
    /// </summary>
    private bool IsStructureIdFree(string x)
    {
        return !_vm.SecuritisationDeals.Any(d => d.StructureId.Equals(x, StringComparison.OrdinalIgnoreCase));
    }

    private readonly record struct ChartPart(string Label, string Short, double Amount, Color Color);

    /// <summary>
    /// One editable grid row per currency, curve type, liability bucket and curve set, with one
    /// indexer column per tenor key.
    /// </summary>
    private sealed class IcsCurveSeriesMatrixRow(
        string currency,
        IcsCurveType curveType,
        IcsLiabilityBucket bucket,
        string curveSetId,
        IEnumerable<IcsCurvePoint> points) : INotifyPropertyChanged
    {
        /// <summary>
        /// Points are keyed by their tenor key, and a key shared by two or more points is dropped,
        /// so that tenor shows an empty cell and cannot be edited.
        /// </summary>
        private readonly Dictionary<string, IcsCurvePoint> _points = points
            .GroupBy(x => CurveSeriesMatrixRow.TenorKey(x.TenorYears), StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() == 1)
            .ToDictionary(x => x.Key, x => x.Single(), StringComparer.OrdinalIgnoreCase);

        public string Currency { get; } = currency;
        public IcsCurveType CurveType { get; } = curveType;
        public IcsLiabilityBucket Bucket { get; } = bucket;
        public string CurveSetId { get; } = curveSetId;

        public double? this[string tenorKey]
        {
            // Rates are held as fractions and shown as percentages: a stored 0.035 reads as 3.5,
            // and an absent tenor reads as null.
            get => _points.TryGetValue(tenorKey, out var point) ? point.Rate * 100 : null;
            set
            {
                // A cleared cell or a tenor with no point is ignored, so the stored rate stays as
                // it was.
                if (!value.HasValue || !_points.TryGetValue(tenorKey, out var point)) return;
                // Entering 3.5 stores 0.035 on the point held for that tenor.
                point.Rate = value.Value / 100;
                // "Item[]" is the name WPF bindings watch for indexer changes, so every tenor cell
                // of this row refreshes.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

public sealed class ModulePageWindow : Window
{
    private readonly Action _showGuide;

    /// <summary>
    /// ModulePageHost puts the page into this border and takes it out again when the window closes.
    /// </summary>
    internal Border Frame { get; } = new();

    internal ModulePageWindow(string title, Action showGuide)
    {
        _showGuide = showGuide;
        Title = $"{title} — SCR Calculator";
        MinWidth = 900;
        MinHeight = 600;
        ShowInTaskbar = true;
        // A resource reference, so the style is looked up in the application resources and follows
        // later changes to them.
        SetResourceReference(StyleProperty, "AppWindowStyle");
        Content = Frame;
    }

    internal void ShowGuide() => _showGuide();
}

// A module page may live in its own window. While it does, the home page frame shows a one-line
// notice in its place. The page keeps its single set of controls: it is re-parented between the
// frame and the window.
internal sealed class ModulePageHost(
    Window main,
    Decorator home,
    FrameworkElement page,
    UIElement awayNote,
    string title,
    Action showGuide,
    Action<bool> showState)
{
    /// <summary>
    /// Non-null exactly while the page lives in its own window.
    /// </summary>
    private ModulePageWindow? _window;
    /// <summary>
    /// Kept after the window closes, so reopening puts it back where it was.
    /// </summary>
    private Rect? _lastBounds;
    private WindowState _lastState;

    internal bool InOwnWindow => _window != null;
    internal ModulePageWindow? OwnWindow => _window;

    internal void Toggle()
    {
        if (_window == null) Open();
        else BringBack();
    }

    internal void Open()
    {
        // A second open request only brings the existing window forward.
        if (_window != null) { Activate(); return; }

        var window = new ModulePageWindow(title, showGuide);
        if (_lastBounds is { } bounds)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = bounds.Left;
            window.Top = bounds.Top;
            window.Width = bounds.Width;
            window.Height = bounds.Height;
        }
        else
        {
            // Before the main window is measured, 1400×900 is assumed; a 1600-wide main window
            // gives 1360, capped by the work area and floored at MinWidth 900.
            var main_w = main.ActualWidth > 0 ? main.ActualWidth : 1400;
            var main_h = main.ActualHeight > 0 ? main.ActualHeight : 900;
            window.Width = Math.Max(window.MinWidth, Math.Min(main_w * 0.85, SystemParameters.WorkArea.Width));
            window.Height = Math.Max(window.MinHeight, Math.Min(main_h * 0.9, SystemParameters.WorkArea.Height));
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // The page is detached from the home frame first, because a WPF element can have only one
        // parent.
        home.Child = null;
        window.Frame.Child = page;
        awayNote.Visibility = Visibility.Visible;

        window.Closing += (_, _) =>
        {
            // RestoreBounds gives the normal-state bounds even when the window is maximized; a
            // minimized window is remembered as Normal.
            _lastBounds = window.RestoreBounds;
            _lastState = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        };
        window.Closed += (_, _) => Return(window);

        _window = window;
        showState(true);
        window.Show();
        // The maximized state is applied after Show, so the window first takes the saved normal
        // bounds.
        if (_lastState == WindowState.Maximized) window.WindowState = WindowState.Maximized;
        window.Activate();
    }

    internal void Activate()
    {
        if (_window == null) return;
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// Closing fires Closed, which runs Return and puts the page back home.
    /// </summary>
    internal void BringBack() => _window?.Close();

    private void Return(ModulePageWindow window)
    {
        // Ignores a Closed event from a window this host no longer tracks.
        if (_window != window) return;
        _window = null;
        // The page leaves the window frame before re-entering home, again because of the
        // single-parent rule.
        window.Frame.Child = null;
        home.Child = page;
        awayNote.Visibility = Visibility.Collapsed;
        showState(false);
    }
}
