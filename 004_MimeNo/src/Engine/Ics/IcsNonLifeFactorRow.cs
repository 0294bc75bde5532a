namespace MimeNo.Engine.Ics
{
    /// <summary>
    /// One row from the non-life SCR factor table.
    /// </summary>
    public sealed record IcsNonLifeFactorRow(
        string SegmentId,
        string Section,
        string Segment,
        string Category,
        double PremiumFactor,
        double ReserveFactor,
        string Reference);
}
