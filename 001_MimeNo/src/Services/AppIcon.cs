using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MimeNo.Services;

/// <summary>
/// Loads the application icon once for every window that needs it, from the same ICO
/// resource the executable uses.
/// </summary>
public static class AppIcon
{
    public const string PackUri = "pack://application:,,,/SCRCalculator;component/Assets/SCRCalculator.ico";

    // One instance per thread: a window icon belongs to the dispatcher thread that uses it.
    [ThreadStatic]
    private static ImageSource? _window;

    /// <summary>
    /// Loaded with OnLoad caching, so the resource stream is read in full and closed at once; each
    /// thread builds its own on first use.
    /// </summary>
    public static ImageSource Window =>
        _window ??= BitmapFrame.Create(new Uri(PackUri, UriKind.Absolute),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
}
