namespace MimeNo.Services;

/// <summary>
/// Pure arithmetic of the scrollable page and of the table resize drags, with no dependency on WPF
/// elements.
/// </summary>
public static class WorkspaceHeightMath
{
    public const double MinimumPageHeight = 112.0;
    public const double MaximumPageHeight = 10000.0;

    /// <summary>The depth of the band at the top and bottom of the viewport that scrolls the page.</summary>
    public const double EdgeBand = 40.0;

    /// <summary>The largest step a single auto-scroll tick moves the page.</summary>
    public const double MaximumEdgeStep = 40.0;

    /// <summary>
    /// The height of the page: the requested height, kept within 112–10,000, or the viewport's
    /// height when none is requested (NaN), so the page fits the window.
    /// </summary>
    public static double ResolveHeight(double viewportHeight, double requestedHeight)
    {
        if (double.IsFinite(requestedHeight))
            return Math.Clamp(requestedHeight, MinimumPageHeight, MaximumPageHeight);
        return double.IsFinite(viewportHeight)
            ? Math.Clamp(viewportHeight, MinimumPageHeight, MaximumPageHeight)
            : MinimumPageHeight;
    }

    /// <summary>
    /// How far one auto-scroll tick moves the page for a pointer at the given height in the
    /// viewport: negative within the top band or above the viewport, positive within the bottom band
    /// or below it, zero between. The step grows the deeper the pointer is, from 4 at the band's
    /// edge up to 40. The band is at most a quarter of a short viewport.
    /// </summary>
    public static double EdgeScrollStep(double pointerY, double viewportHeight)
    {
        if (!double.IsFinite(pointerY) || !double.IsFinite(viewportHeight) || viewportHeight <= 0)
            return 0;
        var band = Math.Min(EdgeBand, viewportHeight / 4);
        if (pointerY < band)
            return -Step(band - pointerY);
        if (pointerY > viewportHeight - band)
            return Step(pointerY - (viewportHeight - band));
        return 0;

        static double Step(double depth) => Math.Min(MaximumEdgeStep, 4 + depth / 2);
    }

    /// <summary>
    /// How far a drag has moved over the page: the pointer's movement in the window plus how far the
    /// page scrolled under it since the drag started, so auto-scrolling carries the drag on.
    /// </summary>
    public static double DragDistance(double pointerMovement, double scrolled)
        => (double.IsFinite(pointerMovement) ? pointerMovement : 0) + (double.IsFinite(scrolled) ? scrolled : 0);
}
