namespace MimeNo.Models;

/// <summary>
/// User-facing NAIC RBC summary. Missing or incomplete inputs are treated as
/// not calculated states, never as a nominal capital ratio such as 0 or 100.
/// </summary>
public sealed class NaicRbcSummary
{
    public string StandardVersion { get; set; } = string.Empty;
    public bool Calculated { get; set; }
    public NaicCalculationStatus Status { get; set; }
    public NaicRbcFormulaType FormulaType { get; set; }
    public int FormulaYear { get; set; }

    /// <summary>
    /// Date at which statutory balances entered the capital formula.
    /// </summary>
    public DateTime? StatutoryValuationDate { get; set; }

    public string EntityName { get; set; } = string.Empty;
    public string EntityNaicCode { get; set; } = string.Empty;
    public string StatutoryBasis { get; set; } = string.Empty;
    /// <summary>
    /// Input mode defaults to Workpapers when nothing sets it.
    /// </summary>
    public NaicInputMode InputMode { get; set; } = NaicInputMode.Workpapers;
    public string InputBasis { get; set; } = string.Empty;
    public string FactorPackId { get; set; } = string.Empty;
    public string FactorPackVersion { get; set; } = string.Empty;
    /// <summary>
    /// A bundled default pack is for smoke tests and workbench defaults only.
    /// Standing status is Not resolved until a signed regulatory factor pack is
    /// loaded together with its approval record and table hash. Consumers must not
    /// interpret Complete as compliance without the Pack view's Standing fields.
    /// </summary>
    public string FactorPackStatus { get; set; } = "Not resolved";
    /// <summary>
    /// Integrity defaults to "Not checked" rather than passed, so an unverified pack is never shown
    /// as verified.
    /// </summary>
    public string FactorPackIntegrityStatus { get; set; } = "Not checked";
    /// <summary>
    /// Defaults to 1.0 rather than 0.
    /// </summary>
    public double BondPortfolioSizeFactor { get; set; } = 1.0;
    public int DefaultedValueCount { get; set; }
    public int ActiveFactorCount { get; set; }
    public int FactorPackChangeCount { get; set; }

    public int AssetCount { get; set; }
    public int CompleteAssetCount { get; set; }
    /// <summary>
    /// Clamped at zero so that a complete count larger than the total row count never produces a
    /// negative incomplete count.
    /// </summary>
    public int IncompleteAssetCount => Math.Max(0, AssetCount - CompleteAssetCount);
    /// <summary>Sum of completely classified asset rows, not necessarily statutory coverage.</summary>
    public double SupportedStatutoryExposure { get; set; }
    /// <summary>
    /// Backward-compatible alias for <see cref="BaseAssetRiskCharge"/>. New UI and
    /// reporting code should prefer the distinct method-neutral terminology.
    /// </summary>
    public double SupportedAssetCharge { get; set; }

    /// <summary>Primary method-neutral C1 result. In direct mode this is the exact
    /// schedule-level amount; in workpaper mode it is the sum of included rows.</summary>
    public double BaseAssetRiskCharge { get; set; }
    public double BondPortfolioAdjustment { get; set; }
    public double AssetConcentrationCharge { get; set; }
    public double CommonStockConcentrationCharge { get; set; }
    public double HedgeCredit { get; set; }
    public double C0AssetRiskCharge { get; set; }
    public double C1oAssetRiskCharge { get; set; }
    public double C1csAssetRiskCharge { get; set; }
    public double PrimarySecurityShortfallAdjustment { get; set; }
    public int AssetRiskRowCount { get; set; }
    public int CompleteAssetRiskRowCount { get; set; }
    public int ReconciledScheduleCount { get; set; }
    public int ScheduleCount { get; set; }
    public int BondIssuerCount { get; set; }
    /// <summary>
    /// Consolidated v2 calculation status. This is separate from the preserved
    /// v1 status so users can retain the previous balance sheet behavior while
    /// controlling the new formula step by step in Settings.
    /// </summary>
    public NaicCalculationStatus WholeFormulaStatus { get; set; }
    public double C0PostTax { get; set; }
    public double C1oPostTax { get; set; }
    public double C1csPostTax { get; set; }
    public double C2PostTax { get; set; }
    public double C3aPostTax { get; set; }
    public double C3bPostTax { get; set; }
    public double C3cPostTax { get; set; }
    public double C4aPostTax { get; set; }
    public double C4bPostTax { get; set; }
    public double RbcAfterCovarianceBeforeOperationalRisk { get; set; }
    public double GrossOperationalRisk { get; set; }
    public double NetOperationalRisk { get; set; }
    public double TotalRbcAfterCovariance { get; set; }
    public double AuthorizedControlLevelRbc { get; set; }
    public double TotalAdjustedCapital { get; set; }
    // Nullable: the ratio is undefined without an Authorized Control Level, so
    // the app displays "Not calculated" rather than a nominal substitute.
    public double? TotalAdjustedCapitalRatio { get; set; }
    public double TaxSensitivityAuthorizedControlLevelRbc { get; set; }
    public double TaxSensitivityTotalAdjustedCapital { get; set; }
    /// <summary>
    /// Nullable for the same reason as the primary ratio: without a denominator the value stays
    /// null rather than taking a substitute.
    /// </summary>
    public double? TaxSensitivityTotalAdjustedCapitalRatio { get; set; }
    public double TotalAdjustedCapitalExcludingDeferredTaxAssets { get; set; }
    /// <summary>
    /// This ratio is diagnostic; the action level is carried separately in ActionLevel and
    /// TaxSensitivityActionLevel.
    /// </summary>
    public double? ExDtaAuthorizedControlLevelRatio { get; set; }
    /// <summary>
    /// Share of asset rows that are completely classified; zero when there are no asset rows.
    /// </summary>
    public double SupportedScopeCoverage =>
        AssetCount == 0 ? 0.0 : (double)CompleteAssetCount / AssetCount;
    public double PcR0 { get; set; }
    public double PcR1 { get; set; }
    public double PcR2 { get; set; }
    public double PcR3 { get; set; }
    public double PcR4 { get; set; }
    public double PcR5 { get; set; }
    public double PcRcat { get; set; }
    public double PcReserveConcentrationFactor { get; set; }
    public double PcPremiumConcentrationFactor { get; set; }
    public double PcCombinedRatio { get; set; }
    public bool PcTrendTestTriggered { get; set; }
    public double HealthH0 { get; set; }
    public double HealthH1 { get; set; }
    public double HealthH2 { get; set; }
    public double HealthH3 { get; set; }
    public double HealthH4 { get; set; }
    public double HealthCombinedRatio { get; set; }
    public bool HealthTrendTestTriggered { get; set; }

    /// <summary>
    /// The display text is resolved from the formula type on every read, so it always follows the
    /// FormulaType value.
    /// </summary>
    public string FormulaTypeDisplay => NaicRbcFormulaTypes.Display(FormulaType);

    /// <summary>
    /// Null, NaN and infinite values all render as "N/A". Any other value is formatted with the
    /// invariant culture, so 1.234 always shows as "123.4%" whatever the user's locale.
    /// </summary>
    internal static string Percent(double? value) =>
        value is { } number && double.IsFinite(number)
            ? number.ToString("#,##0.0%", System.Globalization.CultureInfo.InvariantCulture)
            : "N/A";

    /// <summary>
    /// All three ratio displays share Percent, so a null or non-finite ratio shows "N/A"
    /// consistently.
    /// </summary>
    public string CapitalRatioDisplay => Percent(TotalAdjustedCapitalRatio);
    public string TaxSensitivityCapitalRatioDisplay => Percent(TaxSensitivityTotalAdjustedCapitalRatio);
    public string ExDtaCapitalRatioDisplay => Percent(ExDtaAuthorizedControlLevelRatio);
    public double MandatoryControlLevelRbc { get; set; }
    public double RegulatoryActionLevelRbc { get; set; }
    public double CompanyActionLevelRbc { get; set; }
    public double? MandatoryControlLevelMultiple { get; set; }
    public double? RegulatoryActionLevelMultiple { get; set; }
    public double? CompanyActionLevelMultiple { get; set; }
    /// <summary>Upper end of the formal Trend Test band.</summary>
    public double? TrendTestUpperMultiple { get; set; }
    public double? CompanyActionLevelRatio { get; set; }

    /// <summary>
    /// This ratio uses the same "N/A" rule as the other displayed ratios.
    /// </summary>
    public string CompanyActionLevelRatioDisplay => Percent(CompanyActionLevelRatio);
    public string ActionLevelLadderNote
    {
        get
        {
            // A missing, non-finite, zero or negative Company Action Level multiple produces an
            // empty note rather than a misleading threshold.
            if (CompanyActionLevelMultiple is not { } callMultiple ||
                !double.IsFinite(callMultiple) || callMultiple <= 0)
            {
                return string.Empty;
            }

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // For example, a multiple of 2.0 gives "Company Action Level below 200% of ACL RBC
            // (TAC / CAL 100%)".
            var summary = "Company Action Level below " + callMultiple.ToString("0%", culture) +
                          " of ACL RBC (TAC / CAL 100%)";
            // The trend band is appended only when its upper end is finite and strictly above the
            // CAL multiple. For example, 2.0 and 3.0 add "; trend test between 200% and 300%",
            // while an upper end of 2.0 or less adds nothing.
            if (TrendTestUpperMultiple is { } trendMultiple &&
                double.IsFinite(trendMultiple) && trendMultiple > callMultiple)
            {
                summary += "; trend test between " + callMultiple.ToString("0%", culture) + " and " +
                    trendMultiple.ToString("0%", culture);
            }

            return summary;
        }
    }
    /// <summary>
    /// Defaults to "Not calculated" so that an unpopulated summary never shows a nominal action
    /// level.
    /// </summary>
    public string ActionLevel { get; set; } = "Not calculated";
    public string TaxSensitivityActionLevel { get; set; } = "Not calculated";
    public double StatutoryGrossAssets { get; set; }
    public double StatutoryNonAdmittedAssets { get; set; }
    public double StatutoryAdmittedAssets { get; set; }
    public double StatutoryTotalLiabilities { get; set; }
    public double StatutoryCapitalAndSurplus { get; set; }
    public double StatutoryAssetValuationReserve { get; set; }
    public double StatutoryInterestMaintenanceReserve { get; set; }
    public NaicCalculationStatus StatutoryBalanceSheetStatus { get; set; }
    /// <summary>
    /// Status of the NAIC adjusted-statement bridge. This is distinct from the
    /// balance-sheet identity: the identity proves input reconciliation, while the
    /// bridge determines whether those inputs are recognized as TAC.
    /// </summary>
    public NaicCalculationStatus TacBridgeStatus { get; set; }
    /// <summary>
    /// This default message stays in place until a calculation replaces it, so an empty summary
    /// reads as incomplete rather than as a ratio.
    /// </summary>
    public string CapitalRatioStatus { get; set; } =
        "Not calculated: the NAIC inputs are incomplete.";
}
