using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MimeNo.Controls;

namespace MimeNo.Services
{
    /// <summary>
    /// Pans the page while the pointer drags a resize grip of an input table, so the drag keeps
    /// following the pointer once it is held near or past the edge of the viewport.
    /// </summary>
    /// <remarks>
    /// A ticking timer applies the edge-scroll step while the left button is held, and asks the drag
    /// to update after every move of the page that actually happened.
    /// </remarks>
    internal sealed class TableResizeAutoScroll : IDisposable
    {
        private readonly ScrollableWorkspace _workspace;
        private readonly Action _updateDrag;
        private readonly double _startOffset;
        private readonly DispatcherTimer _timer;
        private bool _disposed;

        private TableResizeAutoScroll(ScrollableWorkspace workspace, Action updateDrag)
        {
            _workspace = workspace;
            _updateDrag = updateDrag;
            // The offset at the moment the grip was pressed; OffsetChange and RestoreOffset both
            // measure from it.
            _startOffset = workspace.PageOffset;
            // Input priority keeps the ticks level with pointer handling, so the page moves while
            // the drag is still live; 30 ms gives about 33 steps a second.
            _timer = new DispatcherTimer(DispatcherPriority.Input, workspace.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(30),
            };
            _timer.Tick += Tick;
            _timer.Start();
        }

        /// <summary>The auto-scroll helper for the workspace the table belongs to, or null without one.</summary>
        internal static TableResizeAutoScroll Start(DependencyObject table, Action updateDrag)
        {
            var workspace = ScrollableWorkspace.FindFor(table);
            // Without a page viewer there is nothing to scroll, so the caller gets null and must
            // resize without auto-scroll.
            return workspace?.PageViewer != null ? new TableResizeAutoScroll(workspace, updateDrag) : null;
        }

        /// <summary>How far the page moved since the grip was pressed.</summary>
        internal double OffsetChange => _workspace.PageOffset - _startOffset;

        /// <summary>Scrolls back to where the page was when the grip was pressed.</summary>
        internal void RestoreOffset()
        {
            _workspace.ScrollPageTo(_startOffset);
        }

        private void Tick(object sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // The button can be released outside the grid, which no handler on it then sees.
            if (Mouse.LeftButton != MouseButtonState.Pressed || !_workspace.IsVisible)
            {
                // Stopping here ends the ticking even when the drag's own release handler never
                // runs.
                Dispose();
                return;
            }

            var viewer = _workspace.PageViewer;
            if (viewer == null)
            {
                return;
            }

            var position = Mouse.GetPosition(viewer);

            // Only when the pointer is over the content or just beside it.
            if (position.X < -48
                || position.X > viewer.ActualWidth + 48)
            {
                return;
            }

            var step = WorkspaceHeightMath.EdgeScrollStep(position.Y, viewer.ViewportHeight);
            // A step this small means the pointer is away from the top and bottom edges, so the
            // page is left still.
            if (Math.Abs(step) < 0.01)
            {
                return;
            }

            var before = viewer.VerticalOffset;
            _workspace.ScrollPageTo(before + step);
            // The layout is brought up to date here so VerticalOffset below reads the new
            // position, not the one before the scroll.
            viewer.UpdateLayout();

            // Only a move that landed stretches the table.
            if (Math.Abs(viewer.VerticalOffset - before) > 0.01)
            {
                _updateDrag();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer.Stop();
            _timer.Tick -= Tick;
        }
    }
}
