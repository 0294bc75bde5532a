namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    /// <summary>
    /// Government/Corporate split disclosed by EIOPA for a reference portfolio and scope.
    /// </summary>
    /// <remarks>
    /// One <see cref="EiopaPortfolioComposition"/> instance carries the two weight values
    /// (<see cref="Government"/> and <see cref="Corporate"/>) used in portfolio aggregation.
    /// </remarks>
    public sealed record EiopaPortfolioComposition(
        string Portfolio,
        ScopeType Scope,
        double Government,
        double Corporate);
}
