using System.Collections.Generic;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    /// <summary>
    /// Per-currency inputs of the EIOPA zero-coupon curve methodology. One instance
    /// corresponds to one currency and carries the parameters needed to extend the
    /// observed curve at DLT tenors and apply the Last Liquid Forward Rate transition.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="CouponFrequency"/> and <see cref="FspYears"/> are integers; all other
    /// numeric fields are doubles. <see cref="CuraBps"/> is in basis points.
    /// </para>
    /// <para>
    /// <see cref="Relevant"/> flags the currencies that are relevant for the published
    /// curves; it is a hint for downstream filtering.
    /// </para>
    /// </remarks>
    public sealed record EiopaCurrencyParameters(
        string Currency,
        string Name,
        string Instrument,
        int CouponFrequency,
        int FspYears,
        double Ufr,
        string DltTenors,
        IReadOnlyList<(double Tenor, double Weight)> LlfrWeights,
        double CuraBps,
        bool Relevant);
}
