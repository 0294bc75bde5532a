/*
 * Holds a tolerance test for whether two optional amounts agree.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static partial class IcsDerivativeCreditEvidence
{
    /// <summary>
    /// Both values must be present and finite; the tolerance is the larger of 1e-6 and one
    /// billionth of b, so b = 1e9 allows a difference of 1.0.
    /// </summary>
    private static bool Same(double? a, double? b) => a is not null && b is not null && double.IsFinite(a.Value) && double.IsFinite(b.Value) && Math.Abs(a.Value - b.Value) <= Math.Max(1e-6, Math.Abs(b.Value) * 1e-9);
}
