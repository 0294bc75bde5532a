namespace MimeNo.Models;

/// The analyst's appearance choice: a typeface, a text size, a theme, an accent and a
/// language.
public sealed class AppearanceSettings
{
    /// The typeface behind every window.
    public string FontFamily { get; set; } = "Segoe UI";

    /// The text size in points.
    public double FontSize { get; set; } = 14;

    /// The surface the calculator wears: System follows Windows, Dark and Light hold it still.
    public string Theme { get; set; } = "System";

    /// The colour accent for buttons and focus rings. Windows follows the operating
    /// system.
    public string Accent { get; set; } = "Windows";

    /// The language the calculator speaks.
    public string Language { get; set; } = "en";
}
