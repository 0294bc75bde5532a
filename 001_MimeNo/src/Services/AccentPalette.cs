using System.Windows.Media;

namespace MimeNo.Services;

/// <summary>
/// An accent colour and the lighter and darker shades Windows derives from it: light themes fill
/// with the dark shades, dark themes with the light ones. Compared by value, so a re-read system
/// accent equals the one applied when nothing changed.
/// </summary>
public sealed record AccentPalette(Color Base, Color Light2, Color Light3, Color Dark1, Color Dark2, Color Dark3)
{
    /// <summary>The Windows default blue, with the shades Windows itself uses for it.</summary>
    public static AccentPalette WindowsDefaultBlue { get; } = new(
        Color.FromRgb(0x00, 0x78, 0xD4), Color.FromRgb(0x60, 0xCD, 0xFF), Color.FromRgb(0x99, 0xEB, 0xFF),
        Color.FromRgb(0x00, 0x5F, 0xB8), Color.FromRgb(0x00, 0x3E, 0x92), Color.FromRgb(0x00, 0x1A, 0x68));

    public static AccentPalette Teal { get; } = Shades(Color.FromRgb(0x00, 0x80, 0x80));
    public static AccentPalette Burgundy { get; } = Shades(Color.FromRgb(0x8C, 0x1C, 0x3A));
    public static AccentPalette Slate { get; } = Shades(Color.FromRgb(0x4A, 0x5C, 0x72));
    public static AccentPalette Forest { get; } = Shades(Color.FromRgb(0x2E, 0x7D, 0x32));
    public static AccentPalette Purple { get; } = Shades(Color.FromRgb(0x6B, 0x3F, 0xA0));

    /// <summary>
    /// The shades of a base colour: the light ones mix in 50% and 70% white, the dark ones 20%,
    /// 40% and 60% black.
    /// </summary>
    internal static AccentPalette Shades(Color accent) => new(accent,
        Mix(accent, Colors.White, 0.5), Mix(accent, Colors.White, 0.7),
        Mix(accent, Colors.Black, 0.2), Mix(accent, Colors.Black, 0.4), Mix(accent, Colors.Black, 0.6));

    private static Color Mix(Color from, Color to, double share) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * share),
        (byte)Math.Round(from.G + (to.G - from.G) * share),
        (byte)Math.Round(from.B + (to.B - from.B) * share));
}
