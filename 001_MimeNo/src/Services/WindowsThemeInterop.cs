using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace MimeNo.Services;

/// <summary>
/// The Windows appearance preferences the app follows — high contrast, the apps' dark mode and the
/// accent colour, read from the system and the current user's registry — and the title bar's dark
/// mode, set through the Desktop Window Manager.
/// </summary>
internal static class WindowsThemeInterop
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string AccentKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent";

    /// <summary>DWMWA_USE_IMMERSIVE_DARK_MODE, and its number before Windows 10 20H1.</summary>
    private const int UseImmersiveDarkMode = 20;
    private const int UseImmersiveDarkModeBefore20H1 = 19;

    /// <summary>Whether a Windows high-contrast scheme is on.</summary>
    public static bool IsHighContrast => SystemParameters.HighContrast;

    /// <summary>
    /// Whether Windows is set to the dark mode for apps ("AppsUseLightTheme" is 0). A missing or
    /// unreadable setting counts as light, the Windows default.
    /// </summary>
    public static bool AppsUseDarkMode() => ReadValue(PersonalizeKey, "AppsUseLightTheme") is int light && light == 0;

    /// <summary>
    /// The user's accent colour and its shades, as Windows stores them: eight RGBA entries, from the
    /// lightest shade (Light3) through the accent itself to the darkest (Dark3). Null when the
    /// setting is missing or unreadable.
    /// </summary>
    public static AccentPalette? SystemAccentPalette()
    {
        if (ReadValue(AccentKey, "AccentPalette") is not byte[] entries || entries.Length < 28) return null;
        Color At(int index) => Color.FromRgb(entries[index * 4], entries[index * 4 + 1], entries[index * 4 + 2]);
        return new AccentPalette(At(3), At(1), At(0), At(4), At(5), At(6));
    }

    /// <summary>
    /// Gives the window a dark or light title bar. A window without its handle yet gets it as soon
    /// as the handle exists; Windows versions without the setting keep their own title bar.
    /// </summary>
    public static void ApplyTitleBarMode(Window window, bool dark)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            EventHandler? created = null;
            created = (_, _) =>
            {
                window.SourceInitialized -= created;
                ApplyTitleBarMode(window, dark);
            };
            window.SourceInitialized += created;
            return;
        }

        var value = dark ? 1 : 0;
        try
        {
            // The older attribute number is tried only when the current one is refused.
            if (DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, UseImmersiveDarkModeBefore20H1, ref value, sizeof(int));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the Desktop Window Manager the title bar stays as Windows draws it.
        }
    }

    private static object? ReadValue(string key, string name)
    {
        try
        {
            using var opened = Registry.CurrentUser.OpenSubKey(key);
            return opened?.GetValue(name);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
                                              or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
