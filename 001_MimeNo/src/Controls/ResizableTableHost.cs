/*
 * A WPF content control that sizes its content to a height the user can change through a template
 * thumb named PART_HeightGrip, by dragging it, by arrow keys, or by resetting it. Measure and
 * arrange pick the height from RequestedHeight, then DefaultHeight, then DefaultMaximumHeight,
 * then the available space, and cap it at MaximumTableHeight. A drag records the pointer origin
 * and starting height and sends each move through ApplyDragPosition into ResizeTo. It also keeps
 * an undo closure that runs if the drag is canceled. A static list of weak references lets
 * ResetAllHeights reset every live host on its own dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MimeNo.Services;

namespace MimeNo.Controls
{
    [TemplatePart(Name = GripPart, Type = typeof(Thumb))]
    public sealed class ResizableTableHost : ContentControl
    {
        private const string GripPart = "PART_HeightGrip";
        public const double GripHeight = 14;
        /// <summary>
        /// Weak references keep the registry from holding controls alive. Dead entries are pruned
        /// on each construction and in ResetAllHeights, always under HostsLock.
        /// </summary>
        private static readonly List<WeakReference<ResizableTableHost>> Hosts = [];
        private static readonly object HostsLock = new();
        private Thumb? _grip;
        private FrameworkElement? _dragRoot;
        private Action? _undoDrag;
        private TableResizeAutoScroll? _dragScroll;
        private double _dragOriginY;
        private double _dragStartHeight;
        /// <summary>
        /// Stays infinite until the first measure, which sets it from the constraint height.
        /// </summary>
        private double _availableHeight = double.PositiveInfinity;
        /// <summary>
        /// Written by ArrangeOverride. Drags and arrow-key steps start from this height.
        /// </summary>
        private double _visibleHeight;
        /// <summary>
        /// Read at drag start so the direction of the delta stays fixed even if HandleOnTop changes
        /// mid-drag.
        /// </summary>
        private bool _dragWasTop;

        public static readonly DependencyProperty TableIdProperty = DependencyProperty.Register(
            nameof(TableId), typeof(string), typeof(ResizableTableHost), new PropertyMetadata("Table"));
        public static readonly DependencyProperty DefaultHeightProperty = HeightPropertyFor(nameof(DefaultHeight), double.NaN);
        public static readonly DependencyProperty DefaultMaximumHeightProperty = HeightPropertyFor(nameof(DefaultMaximumHeight), double.NaN);
        public static readonly DependencyProperty RequestedHeightProperty = HeightPropertyFor(nameof(RequestedHeight), double.NaN);
        public static readonly DependencyProperty MinimumTableHeightProperty = HeightPropertyFor(nameof(MinimumTableHeight), 112, false);
        public static readonly DependencyProperty MaximumTableHeightProperty = HeightPropertyFor(nameof(MaximumTableHeight), 1800, false);
        private static readonly DependencyPropertyKey HandleOnTopPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(HandleOnTop), typeof(bool), typeof(ResizableTableHost), new PropertyMetadata(false));
        public static readonly DependencyProperty HandleOnTopProperty = HandleOnTopPropertyKey.DependencyProperty;

        static ResizableTableHost()
            => DefaultStyleKeyProperty.OverrideMetadata(typeof(ResizableTableHost), new FrameworkPropertyMetadata(typeof(ResizableTableHost)));

        public ResizableTableHost()
        {
            lock (HostsLock)
            {
                Hosts.RemoveAll(reference => !reference.TryGetTarget(out _));
                Hosts.Add(new WeakReference<ResizableTableHost>(this));
            }
            Loaded += HostLoaded;
            Unloaded += HostUnloaded;
        }

        public string TableId { get => (string)GetValue(TableIdProperty); set => SetValue(TableIdProperty, value); }
        public double DefaultHeight { get => (double)GetValue(DefaultHeightProperty); set => SetValue(DefaultHeightProperty, value); }
        public double DefaultMaximumHeight { get => (double)GetValue(DefaultMaximumHeightProperty); set => SetValue(DefaultMaximumHeightProperty, value); }
        public double RequestedHeight { get => (double)GetValue(RequestedHeightProperty); private set => SetValue(RequestedHeightProperty, value); }
        public double MinimumTableHeight { get => (double)GetValue(MinimumTableHeightProperty); set => SetValue(MinimumTableHeightProperty, value); }
        public double MaximumTableHeight { get => (double)GetValue(MaximumTableHeightProperty); set => SetValue(MaximumTableHeightProperty, value); }
        public bool HandleOnTop => (bool)GetValue(HandleOnTopProperty);
        public double VisibleTableHeight => _visibleHeight;
        internal double AvailableHeight => _availableHeight;
        /// <summary>
        /// Grows with font size but never goes below the base value. FontSize 18 gives 112 * 1.5 =
        /// 168, while FontSize 10 keeps 112.
        /// </summary>
        internal double ResizeMinimum => MinimumTableHeight * Math.Max(1.0, FontSize / 12.0);
        internal bool HasDesignHeight => double.IsFinite(DefaultHeight) || double.IsFinite(DefaultMaximumHeight);

        /// <summary>
        /// NaN, meaning automatic, passes validation only when allowAuto is true. Any other value
        /// must be finite and at least GripHeight (14), so the minimum and maximum properties can
        /// never be NaN. Because of AffectsMeasure, every change re-runs MeasureOverride.
        /// </summary>
        private static DependencyProperty HeightPropertyFor(string name, double initial, bool allowAuto = true)
            => DependencyProperty.Register(name, typeof(double), typeof(ResizableTableHost),
                new FrameworkPropertyMetadata(initial, FrameworkPropertyMetadataOptions.AffectsMeasure),
                value => value is double height && (allowAuto && double.IsNaN(height)
                    || (double.IsFinite(height) && height >= GripHeight)));

        public override void OnApplyTemplate()
        {
            // Detaches the previous thumb first, so a re-applied template does not leave handlers
            // or an active drag on the old one.
            DisconnectGrip();
            base.OnApplyTemplate();
            _grip = GetTemplateChild(GripPart) as Thumb;
            if (_grip is null) return;
            _grip.DragStarted += GripDragStarted;
            _grip.DragDelta += GripDragDelta;
            _grip.DragCompleted += GripDragCompleted;
            _grip.PreviewMouseLeftButtonDown += GripMouseDown;
            _grip.PreviewKeyDown += GripKeyDown;
            _grip.ToolTip = "Drag to resize the table. Double-click or Home to reset; Escape to cancel.";
            System.Windows.Automation.AutomationProperties.SetName(_grip, "Resize table height — " + TableId);
            System.Windows.Automation.AutomationProperties.SetHelpText(_grip, _grip.ToolTip!.ToString());
            var reset = new MenuItem { Header = "Reset this table height" };
            reset.Click += (_, _) => ResetHeight();
            _grip.ContextMenu = new ContextMenu { Items = { reset } };
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Kept for TableHeightLayout callers through AvailableHeight.
            _availableHeight = constraint.Height;
            var requested = double.IsFinite(RequestedHeight)
                ? Math.Max(RequestedHeight, ResizeMinimum)
                : DefaultHeight;
            // Example: RequestedHeight and DefaultHeight NaN, DefaultMaximumHeight 400, constraint
            // 600 gives 400. The final fallback of 300 covers unbounded space, such as inside a
            // scroll viewer.
            var target = double.IsFinite(requested) ? requested
                : double.IsFinite(DefaultMaximumHeight) ? DefaultMaximumHeight
                : double.IsFinite(constraint.Height) ? constraint.Height : 300;
            target = Math.Min(MaximumTableHeight, target);
            if (double.IsFinite(constraint.Height))
            {
                target = Math.Min(target, TableHeightLayout.MeasureMaximum(this, constraint.Height));
            }
            target = Math.Max(0, target);
            var measured = base.MeasureOverride(new Size(constraint.Width, target));
            // An explicit height is reported exactly. An automatic height shrinks to the content,
            // so a 400 cap with 250 of content reports 250.
            return new Size(measured.Width,
                double.IsFinite(requested) ? target : Math.Min(target, measured.Height));
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Repeats the measure choice but uses the arranged bounds in place of the content
            // size. The content is arranged at the clipped visible height, while the full bounds
            // are still claimed.
            var requested = double.IsFinite(RequestedHeight)
                ? Math.Max(RequestedHeight, ResizeMinimum)
                : DefaultHeight;
            var preferred = double.IsFinite(requested) ? requested
                : double.IsFinite(DefaultMaximumHeight) ? Math.Min(DefaultMaximumHeight, arrangeBounds.Height)
                : arrangeBounds.Height;
            _visibleHeight = Math.Max(0, Math.Min(arrangeBounds.Height,
                Math.Min(preferred, MaximumTableHeight)));
            base.ArrangeOverride(new Size(arrangeBounds.Width, _visibleHeight));
            return arrangeBounds;
        }

        private void HostLoaded(object sender, RoutedEventArgs e) => UpdateGripEdge();
        private void HostUnloaded(object sender, RoutedEventArgs e)
        {
            // Cancels before the drag state is cleared, so the canceled DragCompleted can still
            // run the undo closure.
            if (_grip?.IsDragging == true) _grip.CancelDrag();
            _undoDrag = null;
            _dragScroll?.Dispose();
            _dragScroll = null;
            _dragRoot = null;
        }

        private void UpdateGripEdge()
            => SetValue(HandleOnTopPropertyKey, TableHeightLayout.UseTopEdge(this));

        public void ResizeTo(double height)
        {
            // Infinite or NaN requests are ignored. Use ResetHeight to return to automatic sizing.
            if (!double.IsFinite(height)) return;
            UpdateGripEdge();
            // When TableHeightLayout handles the resize through its rows, RequestedHeight is left
            // unchanged.
            if (TableHeightLayout.TryResizeRows(this, height)) return;
            var local = TableHeightLayout.LocalMaximum(this);
            if (local < GripHeight) return;
            // Example: a request of 50 with ResizeMinimum 112 and a local maximum of 600 stores
            // 112. If the local maximum is below GripHeight, nothing changes.
            RequestedHeight = TableHeightMath.Clamp(height, ResizeMinimum, local);
            InvalidateMeasure();
        }

        public void ResetHeight()
        {
            // NaN returns measure and arrange to the default and automatic chain.
            RequestedHeight = double.NaN;
            TableHeightLayout.ResetRows(this);
            InvalidateMeasure();
        }

        public static void ResetAllHeights()
        {
            WeakReference<ResizableTableHost>[] hosts;
            // Takes a snapshot under the lock, so the resets below run without holding it.
            lock (HostsLock) { Hosts.RemoveAll(reference => !reference.TryGetTarget(out _)); hosts = Hosts.ToArray(); }
            foreach (var host in hosts)
                if (host.TryGetTarget(out var live))
                {
                    // Resets directly on the owning thread. Otherwise the reset is queued on the
                    // host's dispatcher unless that dispatcher is shutting down.
                    if (live.Dispatcher.CheckAccess()) live.ResetHeight();
                    else if (!live.Dispatcher.HasShutdownStarted) live.Dispatcher.BeginInvoke(live.ResetHeight);
                }
        }
        private void GripDragStarted(object? sender, DragStartedEventArgs e)
        {
            UpdateGripEdge();
            _grip?.Focus();
            // Pointer positions are taken relative to the window, or to the control itself when it
            // has no window.
            _dragRoot = Window.GetWindow(this) ?? (FrameworkElement)this;
            _dragOriginY = Mouse.GetPosition(_dragRoot).Y;
            _dragStartHeight = VisibleTableHeight;
            _dragWasTop = HandleOnTop;
            _dragScroll?.Dispose();
            // The auto-scroll helper receives ApplyDragPosition as its callback, and its offset
            // change is added into each drag distance.
            _dragScroll = TableResizeAutoScroll.Start(this, ApplyDragPosition);
            var previous = RequestedHeight;
            var undoRows = TableHeightLayout.CaptureRows(this);
            // Captures the height and row state from before any delta, so a canceled drag restores
            // the exact starting layout and scroll offset.
            _undoDrag = () => { RequestedHeight = previous; undoRows(); _dragScroll?.RestoreOffset(); InvalidateMeasure(); };
            e.Handled = true;
        }
        private void GripDragDelta(object? sender, DragDeltaEventArgs e)
        {
            ApplyDragPosition();
            e.Handled = true;
        }

        private void ApplyDragPosition()
        {
            if (_dragRoot is null) return;
            // Vertical pointer movement since the drag started, relative to the same root as the
            // origin.
            var pointer = Mouse.GetPosition(_dragRoot).Y - _dragOriginY;
            var intentDirection = WorkspaceHeightMath.DragDistance(
                pointer, _dragScroll?.OffsetChange ?? 0);
            // A top-edge handle grows the table when dragged upward, so the distance is negated.
            // If the distance is 40 from a start of 300, a bottom handle requests 340 and a top
            // handle 260.
            ResizeTo(_dragStartHeight + (_dragWasTop ? -intentDirection : intentDirection));
        }
        private void GripDragCompleted(object? sender, DragCompletedEventArgs e)
        {
            // Canceled drags come from Escape, Home, unloading and template re-application. Each
            // of these runs the undo.
            if (e.Canceled) _undoDrag?.Invoke();
            _undoDrag = null;
            _dragScroll?.Dispose();
            _dragScroll = null;
            _dragRoot = null;
            e.Handled = true;
        }
        private void GripMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs in the preview phase so a double-click resets the height, and the event is then
            // marked handled.
            if (e.ClickCount != 2) return;
            ResetHeight();
            e.Handled = true;
        }
        private void GripKeyDown(object sender, KeyEventArgs e)
        {
            // Escape only matters during a drag. Otherwise it falls through and is ignored.
            if (e.Key == Key.Escape && _grip?.IsDragging == true) { _grip.CancelDrag(); e.Handled = true; return; }
            if (e.Key == Key.Home) { if (_grip?.IsDragging == true) _grip.CancelDrag(); ResetHeight(); e.Handled = true; return; }
            if (e.Key is not Key.Up and not Key.Down) return;
            UpdateGripEdge();
            // Example: Shift+Up with a bottom handle requests VisibleTableHeight - 40, while with
            // a top handle it requests VisibleTableHeight + 40.
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 40.0 : 10.0;
            var sign = e.Key == Key.Down ? step : -step;
            ResizeTo(VisibleTableHeight + (HandleOnTop ? -sign : sign));
            e.Handled = true;
        }

        private void DisconnectGrip()
        {
            // Cancels any active drag and removes every handler and the context menu, so the old
            // thumb no longer drives this host.
            if (_grip is null) return;
            if (_grip.IsDragging) _grip.CancelDrag();
            _grip.DragStarted -= GripDragStarted;
            _grip.DragDelta -= GripDragDelta;
            _grip.DragCompleted -= GripDragCompleted;
            _grip.PreviewMouseLeftButtonDown -= GripMouseDown;
            _grip.PreviewKeyDown -= GripKeyDown;
            _grip.ContextMenu = null;
            _grip = null;
        }
    }
}
