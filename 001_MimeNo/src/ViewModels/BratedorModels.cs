/*
 * Value types for a plotting surface: points, axis-aligned rectangles with edge and hit-test
 * helpers, plot ranges, paints with an opaque default alpha, and an abstract shape base record.
 */
using System;

namespace MimeNo.ViewModels;

public readonly record struct BratedorPoint(double X, double Y);

/// <summary>An axis-aligned rectangle.</summary>
public readonly record struct BratedorRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Edges count as inside, so with X 0 and Width 10 both x = 0 and x = 10 hit.
    /// </summary>
    public bool Contains(BratedorPoint p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>Grow (or shrink, when negative) the rectangle on every side.</summary>
    public BratedorRect Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);
}

public readonly record struct BratedorPlotRange(double X0, double X1, double Y0, double Y1);

public readonly record struct BratedorPaint(BratedorInk Ink, int Index = 0, byte Alpha = 255);

public abstract record BratedorShape;
