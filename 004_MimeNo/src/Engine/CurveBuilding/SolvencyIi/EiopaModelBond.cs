namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    /// <summary>
    /// One bond row of an EIOPA representative portfolio for a given
    /// <see cref="Portfolio"/> and <see cref="Scope"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The portfolio composition record (<see cref="EiopaPortfolioComposition"/>)
    /// provides the per-portfolio Government / Corporate weights.
    /// </para>
    /// <para>
    /// <see cref="MarketCashFlow"/>, <see cref="RfrCashFlow"/> and
    /// <see cref="RcCashFlow"/> are optional; a row may carry only a subset of them.
    /// </para>
    /// </remarks>
    public sealed record EiopaModelBond(
        string Portfolio,
        ScopeType Scope,
        BondType BondType,
        string Name,
        double Weight,
        double DurationYears,
        double? MarketCashFlow,
        double? RfrCashFlow,
        double? RcCashFlow);
}
