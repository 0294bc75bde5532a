/*
 * Bounds table heights and the height one grid row trades with another.
 */
using System;

namespace MimeNo.Services;

public static class TableHeightMath
{
    /// <summary>
    /// A non-finite or negative maximum becomes 1800, a bad minimum 0; a non-finite request takes
    /// the minimum.
    /// </summary>
    public static double Clamp(double requested, double minimum, double maximum)
    {
        if (!double.IsFinite(maximum) || maximum < 0)
            maximum = 1800;
        if (!double.IsFinite(minimum) || minimum < 0)
            minimum = 0;
        minimum = Math.Min(minimum, maximum);
        if (!double.IsFinite(requested))
            requested = minimum;
        return Math.Clamp(requested, minimum, maximum);
    }

    /// <summary>
    /// A positive delta grows the target and shrinks the donor. E.g. target 300 (100..500), donor
    /// 400 (min 112): range -200..200, so 250 yields 200; an empty range yields 0.
    /// </summary>
    public static double SharedRowDelta(double requestedDelta, double targetHeight, double donorHeight,
        double targetMinimum, double donorMinimum, double targetMaximum, double donorMaximum)
    {
        if (!double.IsFinite(requestedDelta))
            return 0;

        var minimumDelta = Math.Max(Math.Min(targetHeight, targetMinimum) - targetHeight,
            donorHeight - donorMaximum);
        var maximumDelta = Math.Min(donorHeight - Math.Min(donorHeight, donorMinimum),
            targetMaximum - targetHeight);
        return !(minimumDelta <= maximumDelta)
            ? 0
            : Math.Clamp(requestedDelta, minimumDelta, maximumDelta);
    }
}
