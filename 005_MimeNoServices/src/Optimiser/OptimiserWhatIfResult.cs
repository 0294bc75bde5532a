/*
 * Carries an optimiser what-if outcome: the rebalanced run, before and after calculation packages,
 * comparison and position rows, notes, and a summary built from the rebalance counts.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services.Optimiser;

public sealed class OptimiserWhatIfResult
{
    public required RebalancedRun Rebalanced { get; init; }

    public required CalculationPackage Before { get; init; }

    public required CalculationPackage After { get; init; }

    public required IReadOnlyList<RegimeComparisonRow> Rows { get; init; }

    public required IReadOnlyList<WhatIfPositionRow> Positions { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }

    public required string RunName { get; init; }

    public required string BaseCurrency { get; init; }

    public required DateTime ValuationDate { get; init; }

    /// <summary>
    /// Moves kept underlyings from the resized count to the sold-out count, so Resized 5, SoldOut 2
    /// and one kept gives "4 holding(s) resized, 3 sold out".
    /// </summary>
    public string Summary =>
        string.Create(CultureInfo.CurrentCulture, $"{Rebalanced.Resized - KeptUnderlyings} holding(s) resized, {Rebalanced.SoldOut + KeptUnderlyings} sold out, {Rebalanced.Bought} new bond(s) bought; every switched-on regime recalculated.");

    /// <summary>
    /// Counts "Sell out" rows whose asset id still appears, ignoring case, among the rebalanced
    /// run's assets.
    /// </summary>
    private int KeptUnderlyings =>
        Positions.Count(p =>
            p.Action == "Sell out" &&
            Rebalanced.Run.Assets.Any(a => a.Id.Equals(p.AssetId, StringComparison.OrdinalIgnoreCase)));
}
