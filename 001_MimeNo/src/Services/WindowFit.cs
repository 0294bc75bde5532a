using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MimeNo.Services;

/// <summary>Keeps a window within the work area of the screen it opens on.</summary>
internal static class WindowFit
{
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// Shrinks a window larger than the work area (the screen less the task bar) to fit it, and
    /// moves it so that none of it lies off that screen. Maximised and minimised windows are left as
    /// they are.
    /// </summary>
    public static void Fit(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;
        var area = WorkArea(window);
        if (area.Width <= 0 || area.Height <= 0) return;

        // The minimum size gives way too, or WPF would keep the window at its minimum.
        if (window.ActualWidth > area.Width)
        {
            window.MinWidth = Math.Min(window.MinWidth, area.Width);
            window.Width = area.Width;
        }
        if (window.ActualHeight > area.Height)
        {
            window.MinHeight = Math.Min(window.MinHeight, area.Height);
            window.Height = area.Height;
        }

        var width = Math.Min(window.ActualWidth, area.Width);
        var height = Math.Min(window.ActualHeight, area.Height);
        if (double.IsFinite(window.Left))
            window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - width));
        if (double.IsFinite(window.Top))
            window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
    }

    /// <summary>
    /// The work area of the monitor nearest the window, in device-independent units; the primary
    /// screen's before the window has a handle.
    /// </summary>
    private static Rect WorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var source = PresentationSource.FromVisual(window);
        if (handle == IntPtr.Zero || source?.CompositionTarget is null) return SystemParameters.WorkArea;
        try
        {
            var monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;
            var toUnits = source.CompositionTarget.TransformFromDevice;
            return new Rect(toUnits.Transform(new Point(info.Work.Left, info.Work.Top)),
                toUnits.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return SystemParameters.WorkArea;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Bounds Monitor;
        public Bounds Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
