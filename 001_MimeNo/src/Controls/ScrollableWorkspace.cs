/*
 * A WPF templated content control that shows its content on a surface inside a scroll viewer,
 * where the surface can be made taller than the visible area. The user picks the height with
 * toolbar buttons, a typed entry, a drag grip or arrow keys. Each of these sets
 * RequestedPageHeight, with NaN meaning fit, and invalidates measure. MeasureOverride then works
 * out PageHeight from the space left under the toolbar and writes it onto the content presenter. A
 * static list of weak references tracks live instances so ResetAllPageHeights can send each one
 * back to fit on its own dispatcher.
 */
using MimeNo.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MimeNo.Controls
{
    [TemplatePart(Name = "PART_PageToolbar", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "PART_PageScroll", Type = typeof(ScrollViewer))]
    [TemplatePart(Name = "PART_PageContent", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "PART_PageHeightGrip", Type = typeof(Thumb))]
    public sealed class ScrollableWorkspace : ContentControl
    {
        /// <summary>
        /// Weak references let instances be collected while registered; dead entries are pruned on
        /// construction and on reset, and the lock guards the list because ResetAllPageHeights may
        /// run on any thread.
        /// </summary>
        private static readonly List<System.WeakReference<ScrollableWorkspace>> Workspaces = new();
        private static readonly object RegistryLock = new();
        /// <summary>
        /// Buttons found in the current template are kept so their Click handlers can be removed
        /// when the template changes.
        /// </summary>
        private readonly List<Button> _buttons = new();
        private FrameworkElement? _toolbar;
        private ScrollViewer? _scroll;
        private ContentPresenter? _surface;
        private TextBox? _heightBox;
        private TextBlock? _state;
        private Thumb? _pageGrip;
        /// <summary>
        /// The element the drag is measured against, plus the height, request and scroll offset
        /// captured at drag start so a cancelled drag can be undone.
        /// </summary>
        private FrameworkElement? _dragRoot;
        private double _dragOriginY;
        private double _dragStartHeight;
        private double _dragPreviousRequest;
        private double _dragPreviousOffset;
        /// <summary>
        /// The three flags stop RefreshReadout from overwriting the box: _invalidEntry marks a
        /// rejected Apply, _entryDirty marks text the user typed, and _syncingEntry marks text the
        /// code is writing.
        /// </summary>
        private bool _invalidEntry;
        private bool _entryDirty;
        private bool _syncingEntry;
        public static readonly DependencyProperty WorkspaceIdProperty = DependencyProperty.Register(
            nameof(WorkspaceId),
            typeof(string),
            typeof(ScrollableWorkspace),
            new PropertyMetadata("Table page"));
        /// <summary>
        /// The validation callback accepts NaN (fit) or a finite value inside the
        /// WorkspaceHeightMath bounds, so any other value makes SetValue throw. AffectsMeasure
        /// makes each change start a new measure pass.
        /// </summary>
        public static readonly DependencyProperty RequestedPageHeightProperty = DependencyProperty.Register(
            nameof(RequestedPageHeight),
            typeof(double),
            typeof(ScrollableWorkspace),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double height && (double.IsNaN(height) || (double.IsFinite(height) && height >= WorkspaceHeightMath.MinimumPageHeight && height <= WorkspaceHeightMath.MaximumPageHeight)));
        /// <summary>
        /// Both values are recomputed in MeasureOverride and read 600 until the first measure.
        /// </summary>
        public double PageHeight { get; private set; } = 600.0;
        public double ViewportHeight { get; private set; } = 600.0;
        /// <summary>
        /// Points the default style key at this type so its theme style and template are found.
        /// </summary>
        static ScrollableWorkspace() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollableWorkspace), new FrameworkPropertyMetadata(typeof(ScrollableWorkspace)));
        public ScrollableWorkspace()
        {
            lock (RegistryLock)
            {
                Workspaces.RemoveAll(item => !item.TryGetTarget(out _));
                Workspaces.Add(new System.WeakReference<ScrollableWorkspace>(this));
            }

            Unloaded += WorkspaceUnloaded;
        }

        public string WorkspaceId
        {
            get => (string)GetValue(WorkspaceIdProperty);
            set => SetValue(WorkspaceIdProperty, value);
        }

        public double RequestedPageHeight
        {
            get => (double)GetValue(RequestedPageHeightProperty);
            private set => SetValue(RequestedPageHeightProperty, value);
        }

        internal double PageOffset => _scroll?.VerticalOffset ?? 0.0;
        internal ScrollViewer? PageViewer => _scroll;
        /// <summary>
        /// Detaches the previous template first, so applying a template again leaves no duplicate
        /// handlers. Any missing part, or one of the wrong type, is null, and the features that use
        /// it are skipped.
        /// </summary>
        public override void OnApplyTemplate()
        {
            DisconnectTemplate();
            base.OnApplyTemplate();
            _toolbar = GetTemplateChild("PART_PageToolbar") as FrameworkElement;
            _scroll = GetTemplateChild("PART_PageScroll") as ScrollViewer;
            _surface = GetTemplateChild("PART_PageContent") as ContentPresenter;
            _heightBox = GetTemplateChild("PART_PageHeightBox") as TextBox;
            _state = GetTemplateChild("PART_PageState") as TextBlock;
            _pageGrip = GetTemplateChild("PART_PageHeightGrip") as Thumb;
            foreach (var name in new[] { "PART_PageFit", "PART_PageOneHalf", "PART_PageTwo", "PART_PageThree", "PART_PageLess", "PART_PageMore", "PART_PageApply" })
            {
                // Buttons that are missing or not Buttons are skipped; the action a button runs
                // comes from its Tag in PageAction, not from its part name.
                if (GetTemplateChild(name) is not Button button)
                    continue;

                button.Click += PageAction;
                _buttons.Add(button);
            }

            if (_heightBox is not null)
            {
                _heightBox.PreviewKeyDown += HeightBoxKeyDown;
                _heightBox.TextChanged += HeightBoxTextChanged;
                // The automation name captures WorkspaceId as it stands when the template is
                // applied.
                AutomationProperties.SetName(_heightBox, $"Page height in layout units — {WorkspaceId}");
            }

            if (_scroll is not null)
                _scroll.PreviewMouseWheel += PagePreviewMouseWheel;

            if (_pageGrip is not null)
            {
                _pageGrip.DragStarted += PageGripStarted;
                _pageGrip.DragDelta += PageGripDelta;
                _pageGrip.DragCompleted += PageGripCompleted;
                _pageGrip.PreviewMouseLeftButtonDown += PageGripMouseDown;
                _pageGrip.PreviewKeyDown += PageGripKeyDown;
                AutomationProperties.SetName(_pageGrip, $"Resize whole page height — {WorkspaceId}");
            }

            RefreshReadout();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The toolbar is measured with unlimited height to get its natural height. For
            // example, a constraint of 800 with a 40-high toolbar gives a viewport of 760. An
            // infinite constraint falls back to 600, and the result is never below 1.
            _toolbar?.Measure(new Size(constraint.Width, double.PositiveInfinity));
            var toolbarHeight = _toolbar?.DesiredSize.Height ?? 0.0;
            ViewportHeight = double.IsFinite(constraint.Height) ? System.Math.Max(1.0, constraint.Height - toolbarHeight) : 600.0;
            PageHeight = WorkspaceHeightMath.ResolveHeight(ViewportHeight, RequestedPageHeight);
            // The default Height is NaN, so the first pass always writes it. After that, only
            // changes above .01 are written, so the measure pass does not retrigger itself.
            // SetCurrentValue leaves any binding on Height in place.
            if (_surface is not null && (!double.IsFinite(_surface.Height) || System.Math.Abs(_surface.Height - PageHeight) > .01))
                _surface.SetCurrentValue(FrameworkElement.HeightProperty, PageHeight);
            RefreshReadout();
            return base.MeasureOverride(constraint);
        }
        /// <summary>
        /// Ignores NaN and infinity, and clamps into the allowed range so the validation callback
        /// never throws. It clears both entry flags so the next readout shows the new height.
        /// </summary>
        public void ResizePageTo(double height)
        {
            if (!double.IsFinite(height))
                return;

            _invalidEntry = false;
            _entryDirty = false;
            RequestedPageHeight = System.Math.Clamp(height, WorkspaceHeightMath.MinimumPageHeight, WorkspaceHeightMath.MaximumPageHeight);
            InvalidateMeasure();
        }

        /// <summary>
        /// Sizes the page as a multiple of the viewport; values up to 1 mean fit. With a 760
        /// viewport, 2 screens gives 1520, capped at the maximum.
        /// </summary>
        public void SetPageScreens(double screens)
        {
            if (!double.IsFinite(screens) || screens <= 0)
                return;

            if (screens <= 1.0)
                FitPage();
            else
                ResizePageTo(System.Math.Min(WorkspaceHeightMath.MaximumPageHeight, ViewportHeight * screens));
        }

        public void GrowPage() => ResizePageTo(WorkspaceHeightMath.ResolveHeight(ViewportHeight, RequestedPageHeight) + 400.0);
        /// <summary>
        /// Steps down 400 from the resolved height, switching to fit once the result would not
        /// exceed the viewport. With a 760 viewport and a height of 1000, the result is 600, so the
        /// page fits.
        /// </summary>
        public void ShrinkPage()
        {
            var next = WorkspaceHeightMath.ResolveHeight(ViewportHeight, RequestedPageHeight) - 400.0;
            if (next <= ViewportHeight)
                FitPage();
            else
                ResizePageTo(next);
        }

        public void FitPage()
        {
            // The drag is cancelled first, because the cancel path in PageGripCompleted restores
            // the old request. Doing that before NaN is set lets the fit win.
            if (_pageGrip?.IsDragging == true)
                _pageGrip.CancelDrag();

            _invalidEntry = false;
            _entryDirty = false;
            RequestedPageHeight = double.NaN;
            ScrollPageTo(0.0);
            InvalidateMeasure();
        }

        public static void ResetAllPageHeights()
        {
            // The list is copied under the lock and FitPage runs outside it. Instances owned by
            // another thread are queued on their dispatcher, and any whose dispatcher is shutting
            // down are skipped.
            System.WeakReference<ScrollableWorkspace>[] snapshot;
            lock (RegistryLock)
            {
                Workspaces.RemoveAll(item => !item.TryGetTarget(out _));
                snapshot = Workspaces.ToArray();
            }

            foreach (var reference in snapshot)
            {
                if (!reference.TryGetTarget(out var workspace))
                    continue;

                if (workspace.Dispatcher.CheckAccess())
                    workspace.FitPage();
                else if (!workspace.Dispatcher.HasShutdownStarted)
                    workspace.Dispatcher.BeginInvoke(new System.Action(workspace.FitPage));
            }
        }

        internal void ScrollPageTo(double offset)
        {
            if (_scroll is not null && double.IsFinite(offset))
                _scroll.ScrollToVerticalOffset(System.Math.Clamp(offset, 0.0, _scroll.ScrollableHeight));
        }

        internal static ScrollableWorkspace? FindFor(DependencyObject? child)
        {
            // Walks up the logical parent, falling back to the visual parent only for Visuals, and
            // stops at a Window. It returns null if no workspace lies between the child and the
            // window.
            for (var current = child; current is not null; current = LogicalTreeHelper.GetParent(current) ?? (current as System.Windows.Media.Visual is null ? null : System.Windows.Media.VisualTreeHelper.GetParent(current)))
            {
                if (current is ScrollableWorkspace workspace)
                    return workspace;

                if (current is Window)
                    break;
            }

            return null;
        }

        private void PageAction(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            switch (button.Tag as string)
            {
                case "Fit": FitPage(); break;
                case "1.5": SetPageScreens(1.5); break;
                case "2": SetPageScreens(2.0); break;
                case "3": SetPageScreens(3.0); break;
                case "Less": ShrinkPage(); break;
                case "More": GrowPage(); break;
                case "Apply": ApplyHeightEntry(); break;
            }

            // Marked handled even when the Tag matches no case.
            e.Handled = true;
        }
        private void ApplyHeightEntry()
        {
            if (_heightBox is null)
                return;

            // Parses with the current culture and allows group separators, so "1,500" under an
            // English culture gives 1500. Text that fails or lies outside the bounds keeps the
            // current height and the typed text, and the status shows the prompt.
            if (!double.TryParse(_heightBox.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var height)
                || !double.IsFinite(height) || height < WorkspaceHeightMath.MinimumPageHeight || height > WorkspaceHeightMath.MaximumPageHeight)
            {
                _invalidEntry = true;
                RefreshReadout();
                return;
            }

            ResizePageTo(height);
            RefreshReadout();
        }

        private void HeightBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the typed value. Escape drops it and writes the current PageHeight
            // back into the box.
            if (e.Key == Key.Return)
            {
                ApplyHeightEntry();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _invalidEntry = false;
                _entryDirty = false;
                SetHeightBoxText();
                RefreshReadout();
                e.Handled = true;
            }
        }

        private void HeightBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_syncingEntry)
                _entryDirty = true;
        }

        private void SetHeightBoxText()
        {
            if (_heightBox is null)
                return;

            // The flag is cleared in finally, so the TextChanged raised by this write is never
            // counted as a user edit, even if the assignment throws.
            _syncingEntry = true;
            try
            {
                _heightBox.Text = PageHeight.ToString("0", CultureInfo.CurrentCulture);
            }
            finally
            {
                _syncingEntry = false;
            }
        }

        private void RefreshReadout()
        {
            // The box is left alone while it has keyboard focus, holds rejected text, or holds
            // unapplied edits; the status line is always refreshed.
            if (_heightBox is not null && !_heightBox.IsKeyboardFocusWithin && !_invalidEntry && !_entryDirty)
                SetHeightBoxText();

            RefreshStatus();
        }
        private void RefreshStatus()
        {
            if (_state is null)
                return;

            _state.Text = _invalidEntry
                ? "Enter 112–10,000; then Apply."
                : double.IsNaN(RequestedPageHeight)
                ? "Fit window · Alt+wheel: page"
                : $"{PageHeight:N0} units · Alt+wheel: page";
        }
        /// <summary>
        /// With Alt held, the wheel scrolls the page directly; without Alt the event passes through
        /// untouched. Delta is subtracted, so a forward notch of 120 moves the view up 120 units.
        /// </summary>
        private void PagePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 || _scroll is null)
                return;

            ScrollPageTo(PageOffset - e.Delta);
            e.Handled = true;
        }

        private void PageGripStarted(object sender, DragStartedEventArgs e)
        {
            _pageGrip?.Focus();
            // The mouse position is read against the window, or this control when no window
            // exists. That keeps the drag distance independent of where the grip sits after each
            // resize.
            _dragRoot = (FrameworkElement?)Window.GetWindow(this) ?? this;
            _dragOriginY = Mouse.GetPosition(_dragRoot).Y;
            _dragStartHeight = PageHeight;
            _dragPreviousRequest = RequestedPageHeight;
            _dragPreviousOffset = PageOffset;
            e.Handled = true;
        }

        private void PageGripDelta(object sender, DragDeltaEventArgs e)
        {
            if (_dragRoot is not null)
                ResizePageTo(_dragStartHeight + Mouse.GetPosition(_dragRoot).Y - _dragOriginY);

            e.Handled = true;
        }

        private void PageGripCompleted(object sender, DragCompletedEventArgs e)
        {
            if (e.Canceled)
            {
                // UpdateLayout runs the measure at once, so ScrollableHeight reflects the restored
                // height before the old offset is clamped against it.
                RequestedPageHeight = _dragPreviousRequest;
                InvalidateMeasure();
                UpdateLayout();
                ScrollPageTo(_dragPreviousOffset);
            }

            _dragRoot = null;
            e.Handled = true;
        }

        private void PageGripMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click on the grip resets to fit; single presses go on to start a drag.
            if (e.ClickCount != 2)
                return;

            FitPage();
            e.Handled = true;
        }

        private void PageGripKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _pageGrip?.IsDragging == true)
            {
                _pageGrip.CancelDrag();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Home)
            {
                FitPage();
                e.Handled = true;
                return;
            }

            if (e.Key is not (Key.Up or Key.Down))
                return;

            // Arrow keys step the resolved PageHeight by 40, or 400 with Shift; Down grows the
            // page. A PageHeight of 760 with Shift+Down requests 1160.
            var amount = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 400.0 : 40.0;
            ResizePageTo(PageHeight + (e.Key == Key.Down ? amount : -amount));
            e.Handled = true;
        }

        private void WorkspaceUnloaded(object sender, RoutedEventArgs e)
        {
            // An unloaded control cancels any drag in progress, so its height and offset return to
            // their values from drag start.
            if (_pageGrip?.IsDragging == true)
                _pageGrip.CancelDrag();

            _dragRoot = null;
        }

        private void DisconnectTemplate()
        {
            // The drag is cancelled while handlers are still attached, so the restore in
            // PageGripCompleted runs before the grip is unhooked.
            if (_pageGrip?.IsDragging == true)
                _pageGrip.CancelDrag();

            foreach (var button in _buttons)
                button.Click -= PageAction;
            _buttons.Clear();
            if (_scroll is not null) _scroll.PreviewMouseWheel -= PagePreviewMouseWheel;
            if (_heightBox is not null)
            {
                _heightBox.PreviewKeyDown -= HeightBoxKeyDown;
                _heightBox.TextChanged -= HeightBoxTextChanged;
            }

            if (_pageGrip is not null)
            {
                _pageGrip.DragStarted -= PageGripStarted;
                _pageGrip.DragDelta -= PageGripDelta;
                _pageGrip.DragCompleted -= PageGripCompleted;
                _pageGrip.PreviewMouseLeftButtonDown -= PageGripMouseDown;
                _pageGrip.PreviewKeyDown -= PageGripKeyDown;
            }

            _toolbar = null;
            _scroll = null;
            _surface = null;
            _heightBox = null;
            _state = null;
            _pageGrip = null;
            _dragRoot = null;
        }
    }
}
