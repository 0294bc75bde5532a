namespace MimeNo.Services;

/// <summary>
/// Marks an element that draws its own text (in OnRender) rather than showing it through text
/// elements, so the translator redraws it when the chosen language changes.
/// </summary>
public interface IDrawsText
{
}
