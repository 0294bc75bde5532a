/*
 * Carries the figures produced for one asset in a risk-based capital run. It holds identifying
 * text and classification choices, each paired with a text field naming where the choice came
 * from. It also holds per-risk factors and losses for credit spread, equity, property, default and
 * miscellaneous risk. Every property is settable plain data except TotalStressLoss, which is
 * derived on read from five loss fields and C2Share.
 */
namespace MimeNo.Models
{
    public sealed class SgRbcAssetChargeResult
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string AssetClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string InsuranceFund { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public double BalanceSheetValue { get; set; }
        public double Exposure { get; set; }
        public string Category { get; set; } = string.Empty;
        public string CategorySource { get; set; } = string.Empty;
        public string CreditQualityClass { get; set; } = string.Empty;
        public string ClassSource { get; set; } = string.Empty;
        public string CounterpartyClass { get; set; } = string.Empty;
        public double? Duration { get; set; }
        public double? RemainingTermYears { get; set; }
        public string DurationSource { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 1.0 rather than the double default of zero, so a record whose factor is never
        /// assigned carries a neutral multiplier.
        /// </summary>
        public double TimeDiscountFactor { get; set; } = 1.0;
        public string TermBucket { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1.0, so TotalStressLoss returns the plain sum of losses until a share is
        /// assigned; a share of 0 makes the total zero whatever the losses.
        /// </summary>
        public double C2Share { get; set; } = 1.0;
        public bool InterestRateSensitive { get; set; }
        public double UnitReserveShare { get; set; }
        public double ConcentrationExcess { get; set; }
        public double FinancialResourceShare { get; set; }
        /// <summary>
        /// Nullable, so an interest change that was never worked out stays null instead of reading
        /// as a zero change.
        /// </summary>
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }

        public double? SpreadShock { get; set; }
        public double SecuritisationLoading { get; set; }
        public string SpreadExemption { get; set; } = string.Empty;
        public string SpreadTable { get; set; } = string.Empty;
        public string CreditSpreadMethod { get; set; } = string.Empty;
        public double? SpreadBaseValue { get; set; }
        public double? SpreadStressedValue { get; set; }
        public double CreditSpreadLoss { get; set; }

        public double EquityShare { get; set; }
        public string EquitySegment { get; set; } = string.Empty;
        public double? EquityFactor { get; set; }
        public double EquityCca { get; set; }
        public double EquityLoss { get; set; }
        public double EquityChargeA { get; set; }
        public double EquityChargeAPrime { get; set; }
        public double EquityChargeB { get; set; }
        public double EquityChargeBPrime { get; set; }

        public double? PropertyFactor { get; set; }
        public double PropertyLoss { get; set; }

        public double? DefaultFactor { get; set; }
        public double DefaultLoss { get; set; }

        public double? MiscellaneousFactor { get; set; }
        public double MiscellaneousLoss { get; set; }

        public double FinancialResourceDeduction { get; set; }
        /// <summary>
        /// Recomputed on every read and never stored: losses of 10, 20, 0, 5 and 5 sum to 40, and a
        /// C2Share of 0.5 gives 20. The equity charge parts, ConcentrationExcess and
        /// FinancialResourceDeduction are not part of the sum.
        /// </summary>
        public double TotalStressLoss => (CreditSpreadLoss + EquityLoss + PropertyLoss + DefaultLoss + MiscellaneousLoss) * C2Share;
        public string CoverageNote { get; set; } = string.Empty;
    }
}
