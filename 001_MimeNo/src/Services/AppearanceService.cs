using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MimeNo.Localization;
using MimeNo.Models;
using Color = System.Windows.Media.Color;

namespace MimeNo.Services;

/// <summary>Persists and applies the small set of visual preferences that the user can control.</summary>
public sealed class AppearanceService
{
    private const string ColorDictionaryMarker = "/Themes/Fluent/Colors.";
    private const string LightColorsUri = "pack://application:,,,/SCRCalculator;component/Themes/Fluent/Colors.Light.xaml";
    private const string DarkColorsUri = "pack://application:,,,/SCRCalculator;component/Themes/Fluent/Colors.Dark.xaml";

    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Folder = Path.Combine(LocalAppData, "SCRCalculator");
    private static readonly string LegacyFolder = Path.Combine(LocalAppData, "SolvencyIIModel");
    private static readonly string FilePath = Path.Combine(Folder, "appearance.json");
    private static readonly string LegacyFilePath = Path.Combine(LegacyFolder, "appearance.json");
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Body type size — the default (Fluent's 14px). The other type sizes scale from it.
    /// </summary>
    private const double FluentBodySize = 14;

    public static readonly string[] FontFamilies =
        ["Segoe UI", "Segoe UI Variable Text", "Aptos", "Calibri", "Arial", "Verdana"];

    public static readonly double[] FontSizes = [12, 13, 14, 15, 16, 17, 18, 20];

    public static readonly AppearanceChoice[] Themes =
    [
        new("System", "Use my Windows setting"),
        new("Light", "Light"),
        new("Dark", "Dark")
    ];

    public static readonly AppearanceChoice[] Accents =
    [
        new("Windows", "Windows accent colour"),
        new("Blue", "Blue"),
        new("Teal", "Teal"),
        new("Burgundy", "Burgundy"),
        new("Slate", "Slate"),
        new("Forest", "Forest"),
        new("Purple", "SCR Calculator purple")
    ];

    private static ResourceDictionary? _lightColors, _darkColors, _runtimeTokens, _activeColors;
    private static AppearanceSettings? _current;
    private static AccentPalette? _appliedAccent;
    private static bool _systemHooksInstalled;
    public static event EventHandler? ThemeChanged;

    /// <summary>Whether the shell is currently wearing the dark palette (cards around charts).</summary>
    public static bool IsDarkTheme { get; private set; }

    /// <summary>Whether the app is currently rendering the system's high-contrast scheme verbatim.</summary>
    public static bool IsHighContrastTheme { get; private set; }

    /// <summary>
    /// A copy of the settings last applied to the shell, or null before the first apply.
    /// </summary>
    public static AppearanceSettings? Applied =>
        _current is null
            ? null
            : new AppearanceSettings
            {
                FontFamily = _current.FontFamily,
                FontSize = _current.FontSize,
                Theme = _current.Theme,
                Accent = _current.Accent,
                Language = _current.Language
            };

    public AppearanceSettings Load()
    {
        try
        {
            // The new file wins whenever it exists; the legacy folder is read only when it does
            // not, and it is never written back.
            var read = File.Exists(FilePath) ? FilePath : LegacyFilePath;
            if (!File.Exists(read)) return new AppearanceSettings();
            return Migrate(JsonSerializer.Deserialize<AppearanceSettings>(File.ReadAllText(read))
                           ?? new AppearanceSettings());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException or NotSupportedException)
        {
            // Any unreadable, locked or malformed file falls back to defaults rather than failing
            // startup; other exception types still propagate.
            return new AppearanceSettings();
        }
    }

    /// <summary>Keeps preference files written by the first styling pass in the new token vocabulary.</summary>
    internal static AppearanceSettings Migrate(AppearanceSettings settings)
    {
        // Old files stored an accent name in Theme; those values move to Accent and the theme
        // becomes System. Unknown names give null and are left to the checks below.
        var migratedTheme = ((settings.Theme ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "NAVY" => "Windows",
            "TEAL" => "Teal",
            "BURGUNDY" => "Burgundy",
            "SLATE" => "Slate",
            "FOREST" => "Forest",
            _ => null
        });
        if (migratedTheme is not null)
        {
            settings.Theme = "System";
            settings.Accent = migratedTheme;
            // The old default body size of 12 is lifted to the Fluent default of 14; any other
            // chosen size is kept.
            if (Math.Abs(settings.FontSize - 12) < 0.01) settings.FontSize = FluentBodySize;
        }

        // Theme and accent values outside the offered lists, including null, are reset so later
        // lookups always see a known value.
        if (!Themes.Any(x => x.Value.Equals(settings.Theme, StringComparison.OrdinalIgnoreCase)))
            settings.Theme = "System";
        if (!Accents.Any(x => x.Value.Equals(settings.Accent, StringComparison.OrdinalIgnoreCase)))
            settings.Accent = "Windows";
        if (string.IsNullOrWhiteSpace(settings.FontFamily)) settings.FontFamily = "Segoe UI";
        settings.Language = Localizer.Normalise(settings.Language);
        return settings;
    }

    public void Save(AppearanceSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, IndentedJson));
    }

    public void Apply(AppearanceSettings settings)
    {
        if (Application.Current is null) return;
        // Stored before anything else so ReapplyOnDispatcher and Applied see these settings even
        // if a later step throws.
        _current = settings;

        var resources = Application.Current.Resources;
        // The language is preloaded before Localizer.Current is set, so the switch finds it ready.
        Localizer.Preload(settings.Language);
        Localizer.Current = Localizer.Normalise(settings.Language);
        IsHighContrastTheme = WindowsThemeInterop.IsHighContrast;
        // High contrast overrides the theme: dark is never reported while high contrast is on.
        IsDarkTheme = !IsHighContrastTheme && ResolveDark(settings.Theme);

        // High contrast renders a neutral, system-derived copy of the palette verbatim.
        // Every brush key below re-points at those values, so no rule changes — and every
        // colour the system cannot derive (report charts, regime colours) keeps its own.
        SwapColorDictionary(resources, IsHighContrastTheme
            ? BuildHighContrastColors() : IsDarkTheme ? DarkColors() : LightColors());

        // A fresh dictionary each time; adding it after removing the previous one makes these
        // tokens override the colour dictionary and everything merged before them.
        var tokens = new ResourceDictionary();
        ApplyTypography(tokens, settings);
        // No accent is applied in high contrast, so the system highlight colours chosen by
        // HighContrastColor stay in force.
        _appliedAccent = IsHighContrastTheme ? null : ResolveAccent(settings.Accent);
        if (_appliedAccent is not null) ApplyAccent(tokens, _appliedAccent, IsDarkTheme);

        // Only the dictionary this service added is removed, so repeated applies never stack token
        // dictionaries.
        if (_runtimeTokens is not null) resources.MergedDictionaries.Remove(_runtimeTokens);
        resources.MergedDictionaries.Add(tokens);
        _runtimeTokens = tokens;

        foreach (var window in ApplicationWindows.Open())
            WindowsThemeInterop.ApplyTitleBarMode(window, IsDarkTheme);
        DataGridAppearanceService.RefreshAllRegisteredGrids();
        RaiseThemeChanged();
    }

    private static void RaiseThemeChanged()
    {
        // A snapshot of the invocation list lets handlers subscribe or unsubscribe during the loop
        // without affecting it.
        foreach (var handler in ThemeChanged?.GetInvocationList().Cast<EventHandler>()
                                ?? Array.Empty<EventHandler>())
        {
            // Handlers owned by an object on another dispatcher are posted to that dispatcher, not
            // called on this thread; once it is shutting down they are skipped.
            if (handler.Target is DispatcherObject hosted
                && !hosted.Dispatcher.CheckAccess())
            {
                if (!hosted.Dispatcher.HasShutdownStarted)
                    hosted.Dispatcher.BeginInvoke(handler, null, EventArgs.Empty);
                continue;
            }
            // Other handlers, including static ones with no target, run synchronously on the
            // calling thread.
            handler(null, EventArgs.Empty);
        }
    }

    public void LoadAndApply() => Apply(Load());

    /// <summary>
    /// Installs the application-wide hooks that keep the chrome in step with the live
    /// Windows preferences: the title bar, the window style and icon on every window as
    /// it opens, and the accent / dark-mode / high-contrast changes that arrive while the
    /// app is running. Idempotent — only the first call installs anything.
    /// </summary>
    public static void InstallSystemHooks(Application application)
    {
        if (_systemHooksInstalled) return;
        // Set before installing so a re-entrant call cannot register the handlers twice.
        _systemHooksInstalled = true;

        UiTranslator.Install();
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, WindowLoaded);
        SystemEvents.UserPreferenceChanged += UserPreferenceChanged;
        SystemParameters.StaticPropertyChanged += SystemParametersChanged;
        // The static SystemEvents subscription is removed on exit; SystemEvents keeps static
        // handlers referenced until then.
        application.Exit += (_, _) =>
        {
            SystemEvents.UserPreferenceChanged -= UserPreferenceChanged;
            SystemParameters.StaticPropertyChanged -= SystemParametersChanged;
        };
    }

    private static void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        // Only windows without a style of their own, and not transparent, take the app's window style.
        if (window.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue
            && !window.AllowsTransparency)
            window.SetResourceReference(FrameworkElement.StyleProperty, "AppWindowStyle");
        // Only fills an icon the window does not already have.
        window.Icon ??= AppIcon.Window;
        WindowsThemeInterop.ApplyTitleBarMode(window, IsDarkTheme);
        WindowFit.Fit(window);   // a window never opens larger than the screen it is on
    }

    private static void UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Other preference categories (fonts, power, locale and so on) cannot change the resolved
        // appearance and are ignored.
        if (e.Category is not (UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle
            or UserPreferenceCategory.General)) return;
        ReapplyOnDispatcher();
    }

    private static void SystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.HighContrast)) return;
        ReapplyOnDispatcher();
    }

    /// <summary>
    /// Re-applies the current settings when — and only when — the change above is one the
    /// resolved appearance can show: high-contrast toggled, the dark-mode resolution flipped,
    /// or the system accent changed while the Accent setting defers to Windows. The resolution
    /// compare keeps ordinary colour changes free.
    /// </summary>
    private static void ReapplyOnDispatcher()
    {
        var application = Application.Current;
        if (application is null || _current is null) return;
        var settings = _current;
        // With a fixed theme, a fixed accent and an unchanged high-contrast state, no system
        // change can alter what is shown, so nothing is queued.
        if (!string.Equals(settings.Theme, "System", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(settings.Accent, "Windows", StringComparison.OrdinalIgnoreCase)
            && WindowsThemeInterop.IsHighContrast == IsHighContrastTheme) return;
        // System events may arrive on another thread; resources and windows are touched only on
        // the UI dispatcher.
        application.Dispatcher.InvokeAsync(() =>
        {
            var highContrast = WindowsThemeInterop.IsHighContrast;
            var dark = !highContrast && ResolveDark(settings.Theme);
            // AccentPalette is compared with != here, so the re-apply relies on how that type
            // defines equality.
            var accentChanged = !highContrast
                                && string.Equals(settings.Accent, "Windows", StringComparison.OrdinalIgnoreCase)
                                && ResolveAccent(settings.Accent) != _appliedAccent;
            if ((highContrast != IsHighContrastTheme || dark != IsDarkTheme) || accentChanged)
                new AppearanceService().Apply(settings);
        });
    }

    /// <summary>Whether the resolved appearance is dark: Light and Dark force it, System follows Windows.</summary>
    private static bool ResolveDark(string? theme) => (theme ?? "System").Trim().ToUpperInvariant() switch
    {
        "DARK" => true,
        "LIGHT" => false,
        _ => WindowsThemeInterop.AppsUseDarkMode()
    };

    /// <summary>Lazily loads the brush dictionaries, once per process.</summary>
    private static ResourceDictionary LightColors()
        => _lightColors ??= new ResourceDictionary
        {
            Source = new Uri(LightColorsUri, UriKind.Absolute)
        };

    private static ResourceDictionary DarkColors()
        => _darkColors ??= new ResourceDictionary
        {
            Source = new Uri(DarkColorsUri, UriKind.Absolute)
        };

    /// <summary>
    /// Replaces the shell's colour-vocabulary dictionary with the one for the resolved mode.
    /// Every Brush key in a Colors dictionary overrides the same key in whatever dictionary
    /// precedes it, so swapping one merged dictionary re-maps the whole shell at once.
    /// </summary>
    private static void SwapColorDictionary(ResourceDictionary resources, ResourceDictionary colors)
    {
        var merged = resources.MergedDictionaries;
        var index = -1;
        for (var i = 0; i < merged.Count; i++)
        {
            // Matches either the dictionary this service inserted last or, on the first call, the
            // one loaded from XAML whose Source contains the Colors marker.
            if (!ReferenceEquals(merged[i], _activeColors)
                && !(merged[i].Source?.OriginalString.Contains(ColorDictionaryMarker, StringComparison.OrdinalIgnoreCase) ?? false))
                continue;
            index = i;
            break;
        }

        // Already in place: the collection is not touched, avoiding a needless resource refresh.
        if (index >= 0 && ReferenceEquals(merged[index], colors))
        {
            _activeColors = colors;
            return;
        }
        if (index >= 0) merged[index] = colors;
        else merged.Insert(Math.Min(1, merged.Count), colors);
        _activeColors = colors;
    }

    internal static AccentPalette ResolveAccent(string? accent) => (accent ?? "Windows").Trim().ToUpperInvariant() switch
    {
        "BLUE" => AccentPalette.WindowsDefaultBlue,
        "TEAL" => AccentPalette.Teal,
        "BURGUNDY" => AccentPalette.Burgundy,
        "SLATE" => AccentPalette.Slate,
        "FOREST" => AccentPalette.Forest,
        "PURPLE" => AccentPalette.Purple,
        _ => WindowsThemeInterop.SystemAccentPalette() ?? AccentPalette.WindowsDefaultBlue
    };

    private static void ApplyAccent(ResourceDictionary target, AccentPalette palette, bool dark)
    {
        // Dark mode uses the lighter shades and light mode the darker ones. Secondary and tertiary
        // fills are the same colour at alpha 230 and 204 (about 90% and 80%).
        var fill = dark ? palette.Light2 : palette.Dark1;
        SetColor(target, "AccentFillColorDefault", fill);
        SetColor(target, "AccentFillColorSecondary", WithAlpha(fill, 230));
        SetColor(target, "AccentFillColorTertiary", WithAlpha(fill, 204));
        SetColor(target, "AccentTextFillColorPrimary", dark ? palette.Light3 : palette.Dark2);
        SetColor(target, "AccentTextFillColorSecondary", dark ? palette.Light3 : palette.Dark3);
        SetColor(target, "AccentTextFillColorTertiary", dark ? palette.Light2 : palette.Dark1);
        SetColor(target, "SystemFillColorAttention", fill);
        SetColor(target, "AccentFillColorSelectedTextBackground", palette.Base);
        // Selected rows are a faint tint: alpha 51 (20%) on dark, 38 (about 15%) on light; hover
        // is one step stronger, 64 or 51.
        SetColor(target, "DataGridRowSelectedBackground", WithAlpha(dark ? palette.Light2 : palette.Base, dark ? (byte)51 : (byte)38));
        SetColor(target, "DataGridRowSelectedHoverBackground", WithAlpha(dark ? palette.Light2 : palette.Base, dark ? (byte)64 : (byte)51));
    }

    /// <summary>
    /// Builds the high-contrast palette: every key of the light palette is mapped onto the
    /// system colours, so the roles stay distinguishable without hardcoded colours.
    /// </summary>
    private static ResourceDictionary BuildHighContrastColors()
    {
        var light = LightColors();
        var themed = new ResourceDictionary();
        // Only string keys are copied; the light palette supplies the key set, so the
        // high-contrast dictionary has the same keys.
        foreach (var key in light.Keys.OfType<string>())
        {
            switch (light[key])
            {
                case Color color:
                    themed[key] = HighContrastColor(key, color);
                    break;
                case SolidColorBrush brush:
                    // A brush key maps like its colour key, without the "Brush" suffix.
                    var mapped = new SolidColorBrush(HighContrastColor(
                        key.EndsWith("Brush", StringComparison.Ordinal) ? key[..^5] : key, brush.Color));
                    // Frozen so the brush can be shared across threads and is not tracked for
                    // changes.
                    mapped.Freeze();
                    themed[key] = mapped;
                    break;
                // Any other brush becomes the system window text colour.
                case Brush _:
                    var sys = new SolidColorBrush(SystemColors.WindowTextColor);
                    sys.Freeze();
                    themed[key] = sys;
                    break;
                default:
                    // Non-colour resources (sizes, thicknesses) are copied unchanged.
                    themed[key] = light[key];
                    break;
            }
        }
        return themed;
    }

    /// <summary>
    /// Rules are checked in order and the first match wins, so a narrower rule must stay above any
    /// broader one that would also match its key.
    /// </summary>
    internal static Color HighContrastColor(string key, Color original)
    {
        var text = SystemColors.WindowTextColor;
        var fill = SystemColors.WindowColor;
        var disabled = SystemColors.GrayTextColor;

        // Regime and chart series colours keep their own values.
        if (key.StartsWith("Regime", StringComparison.Ordinal)
            || key.StartsWith("ChartSeries", StringComparison.Ordinal)) return original;

        // Text on accent and selected rows → the system's highlight text colour.
        if (key.StartsWith("TextOnAccent", StringComparison.Ordinal)
            || key is "DataGridRowSelectedForeground")
            return SystemColors.HighlightTextColor;

        // Disabled text and strokes must be caught before the broader text and stroke rules.
        if (key.Contains("Disabled", StringComparison.Ordinal)
            && (key.Contains("Text", StringComparison.Ordinal)
                || key.Contains("Stroke", StringComparison.Ordinal))) return disabled;

        if (key.StartsWith("AccentText", StringComparison.Ordinal)) return SystemColors.HotTrackColor;
        if (key is "TextFillColorInverse") return fill;
        if (key.StartsWith("TextFill", StringComparison.Ordinal) || key.StartsWith("ChartText", StringComparison.Ordinal)
            || key.StartsWith("ChartMutedText", StringComparison.Ordinal)) return text;

        // Fills: disabled accent → disabled, accent / attention / selected rows → system highlight.
        if (key.StartsWith("AccentFillColorDisabled", StringComparison.Ordinal)) return disabled;
        if (key.StartsWith("AccentFill", StringComparison.Ordinal) || key is "SystemFillColorAttention"
            || key.StartsWith("DataGridRowSelected", StringComparison.Ordinal)) return SystemColors.HighlightColor;
        if (key is "FocusStrokeColorInner") return fill;     // inner focus stroke → fill colour

        // Strokes, lines, gridlines, axes and borders → text colour.
        if (key.Contains("Stroke", StringComparison.Ordinal) || key.StartsWith("ControlStrongFill", StringComparison.Ordinal)
            || key is "DataGridGridLines"
            || key.StartsWith("ChartAxis", StringComparison.Ordinal) || key.StartsWith("ChartGridLine", StringComparison.Ordinal)) return text;
        if (key is "SystemFillColorSuccess" or "SystemFillColorCaution" or "SystemFillColorCritical"
            or "SystemFillColorNeutral" or "SystemFillColorSolidNeutral") return text;

        // The smoke overlay stays a translucent black; everything else follows the window colour.
        if (key is "SmokeFillColorDefault") return Color.FromArgb(77, 0, 0, 0);
        return fill;
    }

    private static void ApplyTypography(ResourceDictionary target, AppearanceSettings settings)
    {
        // The body size is kept between 10 and 24.
        var body = Math.Clamp(settings.FontSize, 10, 24);
        // Scales a Fluent type size from the 14px default to the chosen body size, in whole pixels.
        double Scale(double size) => Math.Round(body * size / FluentBodySize);

        target["AppFontFamily"] = new System.Windows.Media.FontFamily(
            $"{settings.FontFamily}, {LanguageFonts(settings.Language)}Segoe UI");
        target["AppFontSize"] = body;                                 // default for controls
        target["FontSizeBody"] = body;
        target["FontSizeCaption"] = Scale(12);
        target["FontSizeBodyLarge"] = Scale(18);
        target["FontSizeSubtitle"] = Scale(20);
        target["FontSizeTitle"] = Scale(28);
        target["FontSizeTitleLarge"] = Scale(40);
        target["LineHeightCaption"] = Scale(16);
        target["LineHeightBody"] = Scale(20);
        target["LineHeightBodyLarge"] = Scale(24);
        target["LineHeightSubtitle"] = Scale(28);
        target["LineHeightTitle"] = Scale(36);
        target["LineHeightTitleLarge"] = Scale(52);
        // Icons never shrink below 16 and 12 even when the body size is under 14.
        target["FontSizeIcon"] = Math.Max(16, Scale(16));
        target["FontSizeIconSmall"] = Math.Max(12, Scale(12));

        // The input height tracks the body size: 32 dips keeps the default (14px) layout exact
        // and grows with the appearance setting.
        target["ControlHeight"] = Math.Max(32, 2 * Math.Round(body * 32 / FluentBodySize / 2));

        // Table column minimum widths grow with the body size above 12px and never shrink below
        // their base widths.
        var growth = Math.Max(1, body / 12);
        target["TableProfileLabelMinWidth"] = 240 * growth;
        target["TableProfileBarMinWidth"] = 120 * growth;
        target["TableProfileAmountMinWidth"] = 150 * growth;
        target["TableProfilePercentMinWidth"] = 90 * growth;
    }

    /// <summary>
    /// The CJK faces to try before Segoe UI, per UI language. Empty for Latin-script
    /// languages, which keep the plain Segoe UI-first stack.
    /// </summary>
    internal static string LanguageFonts(string? language) => Localizer.Normalise(language) switch
    {
        "zh-Hans" => "Microsoft YaHei UI, Microsoft YaHei, ",
        "ja" => "Yu Gothic UI, Meiryo UI, Meiryo, ",
        _ => string.Empty
    };

    private static Color WithAlpha(Color color, byte alpha)
        => Color.FromArgb(alpha, color.R, color.G, color.B);

    private static void SetColor(ResourceDictionary target, string key, Color color)
    {
        target[key] = color;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        // Every colour key gets a matching "Brush" key holding a frozen brush, which is the
        // pairing BuildHighContrastColors relies on.
        target[key + "Brush"] = brush;
    }

    /// <summary>
    /// Resolves a semantic brush key from the application resources, which the
    /// personalisation above may have rewritten for the user's accent and mode,
    /// falling back to the given brush.
    /// </summary>
    public static Brush ResourceBrush(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;
}

/// <summary>Display value paired with the system behaviour it represents.</summary>
public sealed record AppearanceChoice(string Value, string Label)
{
    public override string ToString() => Label;
}
