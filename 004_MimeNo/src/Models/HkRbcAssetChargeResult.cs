/*
 * Holds the results for one asset: its identifiers and classification, the category, rating and
 * duration chosen for it with where each came from, and the loss under each stress. The nullable
 * factors and shocks can hold no value, which is distinct from a computed zero. TotalStressLoss is
 * not stored; it is added up from the five loss fields each time it is read.
 */
namespace MimeNo.Models;

public sealed class HkRbcAssetChargeResult
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string AssetClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Part { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string CategorySource { get; set; } = string.Empty;
    public double BalanceSheetValue { get; set; }
    public double Exposure { get; set; }
    public double? Duration { get; set; }
    public double? RemainingTermYears { get; set; }
    public string RatingBand { get; set; } = string.Empty;
    public string RatingSource { get; set; } = string.Empty;
    public string DurationSource { get; set; } = string.Empty;
    public string TermBucket { get; set; } = string.Empty;
    public string Infrastructure { get; set; } = string.Empty;
    public string SpreadExemption { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1, unlike the other doubles here, which start at 0. A row whose factor is never
    /// assigned therefore carries 1.
    /// </summary>
    public double SpreadReductionFactor { get; set; } = 1;
    public string CreditSpreadMethod { get; set; } = string.Empty;
    public string EquityType { get; set; } = string.Empty;
    public double PolicyholderShare { get; set; }
    public double FdbAbsorption { get; set; }
    public bool GreenBond { get; set; }

    public bool InterestRateSensitive { get; set; }
    public double? InterestUpChange { get; set; }
    public double? InterestDownChange { get; set; }
    public double? SpreadShock { get; set; }
    public double? SpreadBaseValue { get; set; }
    public double? SpreadStressedValue { get; set; }
    public double CreditSpreadLoss { get; set; }
    public double EquityShare { get; set; }
    public double? EquityFactor { get; set; }
    public double? EquityReductionFactor { get; set; }
    public bool EligibleInfrastructureEquity { get; set; }
    public double EquityLoss { get; set; }
    public double? PropertyFactor { get; set; }
    public double PropertyLoss { get; set; }
    public double? DefaultFactor { get; set; }
    public double DefaultLoss { get; set; }
    public double OtherRiskLoss { get; set; }
    /// <summary>
    /// Recomputed on every read, so it always matches the five loss fields. CapitalDeduction is not
    /// part of the sum. Example: CreditSpreadLoss 10, EquityLoss 5 and PropertyLoss 2, with
    /// DefaultLoss and OtherRiskLoss at 0, give 17.
    /// </summary>
    public double TotalStressLoss => CreditSpreadLoss + EquityLoss + PropertyLoss + DefaultLoss + OtherRiskLoss;
    public double CapitalDeduction { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}
