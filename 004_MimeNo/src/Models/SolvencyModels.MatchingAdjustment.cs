using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>Liability-level output for the UK/EU matching-adjustment spread method.</summary>
public sealed class MatchingAdjustmentPortfolioResult
{
    public bool IsIllustration { get; init; }
    public int LiabilityCount { get; init; }
    public int AssetCount { get; init; }
    public int IncludedAssetCount { get; init; }
    public double IncludedAssetValue { get; init; }
    public double BestEstimateAtRiskFree { get; init; }
    /// <summary>
    /// Null until the external delta has been applied.
    /// </summary>
    public double? BestEstimateWithMa { get; init; } // optional after external delta is applied.
    /// <summary>
    /// Positive when applying the MA lowers the best estimate.
    /// </summary>
    public double? MaBenefit { get; init; } // BEL(risk-free) - BEL(with MA).
    public double? AssetCover { get; init; }
    public double LiabilityDuration { get; init; }
    public double AssetDuration { get; init; }
    public double? WeightedSpreadBp { get; init; }
    public double? WeightedFundamentalSpreadBp { get; init; }
    public double? MaBeforeCapBp { get; init; }
    public double? HighlyPredictableShare { get; init; }
    public bool HighlyPredictableCapApplied { get; init; }
    public double? MaBp { get; init; }
    public double? SuppliedMaBp { get; init; }
    public double? SingleRateCheckBp { get; init; }
    public double? SpreadStressMaChangeBp { get; init; }
    public double? BestEstimateWithMaInSpreadStress { get; init; }
    /// <summary>
    /// Additive offset to structured expected non-underwriting liability cost.
    /// A positive MA reduces scenario cost, therefore the offset is negative.
    /// </summary>
    public double? SpreadStressOffset { get; init; }
    /// <summary>
    /// Lookups through MatchingAdjustmentReport.Portfolio match this name case-insensitively and
    /// Basis exactly.
    /// </summary>
    public string Portfolio { get; init; } = string.Empty;
    /// <summary>
    /// Basis must be exactly "UK" or "EU" to match report lookups.
    /// </summary>
    public string Basis { get; init; } = "UK";
    public List<string> Notes { get; init; } = new();
}

/// <summary>
/// Auditable output for the separate UK/EU matching-adjustment spread-stress calculation.
/// This is deliberately not a shocked-balance-sheet solvency result: the supplied result model
/// captures liability shocks and any non-spread asset effects only.
/// </summary>
public sealed class MatchingAdjustmentStressResult
{
    public string Portfolio { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "EU", unlike the portfolio result, which defaults to "UK".
    /// </summary>
    public string Basis { get; init; } = "EU";
    public int AssetCount { get; init; }
    public int IncludedAssetCount { get; init; }
    public int LiabilityCount { get; init; }
    public double AssetValue { get; init; }
    public double AssetSpreadLoss { get; init; }
    public double MaBp { get; init; }
    public double ScenarioChangeBp { get; init; }
    public double SpreadStressChangeBp { get; init; }
    public bool HighlyPredictableCapApplied { get; init; }
    public double BestEstimate { get; init; }
    public double SpreadStressBestEstimate { get; init; }
    /// <summary>Additive offset for the linked owner's llNonUwSpreadScrBe cell.</summary>
    public double Offset { get; init; }
    public List<MatchingAdjustmentStressAssetRow> Assets { get; init; } = new();
    public List<string> LiabilityIds { get; init; } = new();
    public List<string> Notes { get; init; } = new();
}

public sealed class MatchingAdjustmentStressAssetRow
{
    public string AssetId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Cqs { get; init; }
    public bool HighlyPredictable { get; init; }
    public bool Included { get; init; }
    public double MarketValue { get; init; }
    public double SpreadDuration { get; init; }
    public double Weight { get; init; }
    public double StressFactor { get; init; }
    public double SpreadIncreaseBp { get; init; }
    public double ReductionFactor { get; init; }
    public double MaChangeBp { get; init; }
    public double ScenarioSpreadChangeBp { get; init; }
    public string SpreadTreatment { get; init; } = string.Empty;
    public string ReductionFactorRule { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}

/// <summary>Complete separated UK/EU report for one valuation date.</summary>
public sealed class MatchingAdjustmentReport
{
    public string RunName { get; init; } = string.Empty;
    public DateTime ValuationDate { get; init; }
    public string ReportingCurrency { get; init; } = string.Empty;
    public string TableSource { get; init; } = string.Empty;
    /// <summary>
    /// Why the preferred official table was unavailable and the exact fallback that was loaded.
    /// Empty when the official table succeeded.
    /// </summary>
    public IReadOnlyList<string> TableIssues { get; init; } = Array.Empty<string>();
    public bool IllustrativeTable { get; init; }
    /// <summary>EU highly-predictable benefit ceiling in basis points.</summary>
    public double HighlyPredictableBenefitCap { get; init; }
    public List<MatchingAdjustmentBondRow> Bonds { get; init; } = new();
    public List<MatchingAdjustmentPortfolioResult> Portfolios { get; init; } = new();
    public List<string> Notes { get; init; } = new();
    /// <summary>Returns UK or EU rows without mixing their separate bond calculations.</summary>
    public IEnumerable<MatchingAdjustmentBondResult> BondsFor(string basis) =>
        Bonds.Select(b => basis == "EU" ? b.Eu : b.Uk);
    /// <summary>Finds the UK or EU outcome for a named MA portfolio.</summary>
    public MatchingAdjustmentPortfolioResult? Portfolio(string basis, string portfolio) =>
        Portfolios.FirstOrDefault(p => p.Basis == basis && p.Portfolio.Equals(portfolio, StringComparison.OrdinalIgnoreCase));
}
