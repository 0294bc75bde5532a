/*
 * An immutable set of optimiser settings whose defaults apply unless a caller overrides them
 * through an object initialiser or a with-expression.
 */
namespace MimeNo.Services.Optimiser;

using MimeNo.Models;

public sealed record OptimiserBuildOptions
{
    public bool IncludeLiabilities { get; init; } = true;

    public double PurchaseCapFraction { get; init; } = 0.10d;

    public double GovernmentHalfSpreadBp { get; init; } = 2d;

    public double OtherHalfSpreadBp { get; init; } = 8d;

    public string Objective { get; init; } = "MAX_MARKET_YIELD";

    /// <summary>
    /// Nullable and without a default, so an unset value stays null, unlike every other setting
    /// here.
    /// </summary>
    public bool? CreditCostHaircuts { get; init; }

    public double ReinvestmentMarginBp { get; init; } = 75d;

    public double DisinvestmentMarginBp { get; init; } = 150d;

    public double ReinvestmentCapShare { get; init; } = 0.075d;

    public double DisinvestmentCapShare { get; init; } = 0.04d;

    public double CostOfCapitalRate { get; init; } = 0.10d;
}
