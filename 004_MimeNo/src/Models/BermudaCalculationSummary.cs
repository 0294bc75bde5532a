/*
 * Collects one run's results into a single summary: module totals, currency detail, capital
 * modules, SBA figures and the insurance result. Most read-only members pick what to show.
 * EffectiveCapitalRequirement takes a complete ECR if one is entered, then the calculated ECR,
 * then the supported-scope requirement. SolvencyRatio and the SBA-adjusted ratio divide by that
 * value, and the label and basis text follow the same order. Several members read through
 * CurrencyRiskDetails, SbaLink and Capital, so these must stay non-null. That is why each starts
 * as a new instance.
 */
namespace MimeNo.Models;

public sealed class BermudaCalculationSummary
{
    public string StandardVersion { get; set; } = "BMA BSCR 2025 — long-term new basis";

    public BermudaCalculationStatus Status { get; set; }

    public string ReportingCurrency { get; set; } = string.Empty;

    public double FixedIncomeRisk { get; set; }

    public bool FixedIncomeRiskAvailable { get; set; }

    public bool FixedIncomeRiskHasCalculatedRows { get; set; }

    public double CreditDerivativeSpreadRisk { get; set; }

    public string CreditDerivativeBindingDirection { get; set; } = string.Empty;

    public double EquityRisk { get; set; }

    public bool EquityRiskAvailable { get; set; }

    public bool EquityRiskHasCalculatedRows { get; set; }

    public double InterestRateLiquidityRisk { get; set; }

    public bool InterestRateLiquidityRiskAvailable { get; set; }

    public bool InterestRateLiquidityRiskHasCalculatedRows { get; set; }

    public string InterestBindingDirection { get; set; } = string.Empty;

    public string LiabilityDiscountCurve { get; set; } = string.Empty;

    /// <summary>
    /// Reads through CurrencyRiskDetails; setting that property to null makes this getter throw
    /// NullReferenceException.
    /// </summary>
    public double? NetFxStressBeforeProxy => CurrencyRiskDetails.NetStressBeforeProxy;

    public double? FxCapitalAllocationAdjustment => CurrencyRiskDetails.CapitalAllocationAdjustment;

    public double CurrencyRisk { get; set; }

    public bool CurrencyRiskAvailable { get; set; }

    public bool CurrencyRiskHasCalculatedRows { get; set; }

    public BermudaCurrencyRiskResult CurrencyRiskDetails { get; set; } = new();

    public double? GrossCurrencySensitivity { get; set; }

    public bool GrossCurrencySensitivityIsPartial { get; set; }

    /// <summary>
    /// Adds "Available" to the wording when only some line FX sensitivities went into the gross
    /// figure.
    /// </summary>
    public string GrossCurrencySensitivityLabel =>
        GrossCurrencySensitivityIsPartial
            ? "Available line FX sensitivities (not capital)"
            : "Gross line FX sensitivities (not capital)";

    /// <summary>
    /// Shown with DisplayCurrencyDashboardAmount. When final currency capital is missing but the
    /// pre-allocation FX stress exists, the label names that stress. When both are missing it keeps
    /// the final-capital wording over a null amount.
    /// </summary>
    public string CurrencyRiskDashboardLabel =>
        CurrencyRiskAvailable
            ? "Currency — final capital"
            : (NetFxStressBeforeProxy.HasValue
                ? "Currency — FX stress before allocation"
                : "Currency — final capital");

    public string CurrencyRiskDashboardNote { get; set; } = string.Empty;

    public double ConcentrationRisk { get; set; }

    public bool ConcentrationRiskAvailable { get; set; }

    public bool ConcentrationRiskHasCalculatedRows { get; set; }

    public double MarketRisk { get; set; }

    public bool MarketRiskAvailable { get; set; }

    public double MarketRiskSubtotal { get; set; }

    public bool MarketRiskSubtotalAvailable { get; set; }

    /// <summary>
    /// Prefers the full market risk, then the supported-items subtotal; the note below is non-empty
    /// only in the subtotal case.
    /// </summary>
    public string MarketRiskDashboardLabel =>
        MarketRiskAvailable
            ? "Market risk"
            : (MarketRiskSubtotalAvailable ? "Market risk subtotal" : "Market risk");

    public string MarketRiskDashboardNote =>
        MarketRiskAvailable
            ? string.Empty
            : (MarketRiskSubtotalAvailable ? "Supported line items only" : string.Empty);

    /// <summary>
    /// The same order as the label: full market risk, then subtotal, else null.
    /// </summary>
    public double? DisplayDashboardMarketRisk =>
        MarketRiskAvailable ? MarketRisk : (MarketRiskSubtotalAvailable ? MarketRiskSubtotal : null);

    /// <summary>
    /// Each module total is shown when the module is fully available or has at least one calculated
    /// row; otherwise null, so an unset default 0 is not shown as a result.
    /// </summary>
    public double? DisplayFixedIncomeRisk => FixedIncomeRiskAvailable || FixedIncomeRiskHasCalculatedRows ? FixedIncomeRisk : null;

    public double? DisplayEquityRisk => EquityRiskAvailable || EquityRiskHasCalculatedRows ? EquityRisk : null;

    public double? DisplayInterestRateLiquidityRisk => InterestRateLiquidityRiskAvailable || InterestRateLiquidityRiskHasCalculatedRows ? InterestRateLiquidityRisk : null;

    public double? DisplayCurrencyRisk => CurrencyRiskAvailable || CurrencyRiskHasCalculatedRows ? CurrencyRisk : null;

    public double? DisplayCurrencyDashboardAmount => CurrencyRiskAvailable ? CurrencyRisk : NetFxStressBeforeProxy;

    public double? DisplayConcentrationRisk => ConcentrationRiskAvailable || ConcentrationRiskHasCalculatedRows ? ConcentrationRisk : null;

    /// <summary>
    /// Unlike the dashboard figure, this never falls back to the subtotal.
    /// </summary>
    public double? DisplayMarketRisk => MarketRiskAvailable ? MarketRisk : null;

    public double? EligibleCapital { get; set; }

    public bool EligibleCapitalIsUserSupplied { get; set; }

    public double? FullEcr { get; set; }

    public string EligibleCapitalBasis { get; set; } = string.Empty;

    public string FullEcrBasis { get; set; } = string.Empty;

    public int UnclassifiedAssetCount { get; set; }

    public double UnclassifiedAssetValue { get; set; }

    /// <summary>
    /// Empty when no asset is unclassified. Example: 3 assets worth 1250000 read "3 asset(s) worth
    /// 1,250,000 …" under an en-US culture, since N0 uses the current culture.
    /// </summary>
    public string UnclassifiedAssetsNote =>
        UnclassifiedAssetCount == 0
            ? string.Empty
            : $"{UnclassifiedAssetCount:N0} asset(s) worth {UnclassifiedAssetValue:N0} have no BSCR market classification and carry no market charge (e.g. receivables or related undertakings; they carry a counterparty credit charge only when the credit risk module is on). Review their asset class or add a BMA item override with an asset category.";

    public bool FullEcrIsConstructed { get; set; }

    public bool UsesAssetProxyDenominator { get; set; }

    public bool UsesMarketOnlyDenominator { get; set; }

    public double? SupportedScopeCapitalRequirement { get; set; }

    public string CoverageNote { get; set; } = string.Empty;

    public BermudaSbaLinkResult SbaLink { get; set; } = new();

    public double? SbaBaseRequiredAssets { get; set; }

    public double? SbaRequiredAssets { get; set; }

    /// <summary>
    /// Null unless both figures are present and finite, and clamped at zero. Base 900 and stressed
    /// 1,000 give 100; stressed 850 gives 0.
    /// </summary>
    public double? SbaRequiredAssetsUplift =>
        SbaBaseRequiredAssets is { } baseAssets && SbaRequiredAssets is { } stressed
            && double.IsFinite(baseAssets) && double.IsFinite(stressed)
            ? Math.Max(0, stressed - baseAssets)
            : null;

    public BermudaCapitalResult Capital { get; set; } = new();

    public bool EligibleCapitalFromEbs { get; set; }

    public double? CreditRisk => Capital.CreditRisk;

    public double? OperationalRisk => Capital.OperationalRisk;

    public double? CalculatedBscr => Capital.Bscr;

    public double? MinimumSolvencyMargin => Capital.MinimumSolvencyMargin;

    public double? CalculatedEcr => Capital.CalculatedEcr;

    public double? TargetCapitalLevel => Capital.TargetCapitalLevel;

    public double? EcrCoverageRatio => Capital.EcrCoverageRatio;

    public double? TclCoverageRatio => Capital.TclCoverageRatio;

    public double? EbsRiskMargin => Capital.RiskMargin;

    public double? EbsAvailableCapital => Capital.EbsAvailableCapital;

    public double? TieredEligibleCapital => Capital.TieredEligibleCapital;

    /// <summary>
    /// Fixed text when no capital module is on. Otherwise the module notes are joined with spaces,
    /// and any validation notes are added as one final sentence.
    /// </summary>
    public string CapitalModulesNote
    {
        get
        {
            if (!Capital.AnyModuleEnabled)
            {
                return "Optional capital modules (credit and operational risk, covariance, MSM, ECR, TCL, economic balance sheet, tiering) are off; see the capital modules section on the BMA sheet.";
            }

            var parts = new List<string>(Capital.Notes);
            if (Capital.ValidationNotes.Count > 0)
            {
                parts.Add("Parameters to validate: " + string.Join("; ", Capital.ValidationNotes) + ".");
            }

            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// True only when no complete ECR is in use and the calculated ECR is finite and above zero.
    /// </summary>
    public bool UsesCalculatedEcr => !UsesCompleteEcr && Capital.CalculatedEcr is { } calc && double.IsFinite(calc) && calc > 0;

    /// <summary>
    /// Takes the first of these that is finite and positive: complete ECR, calculated ECR,
    /// supported-scope requirement. Example: FullEcr 0 and CalculatedEcr 500 give 500; FullEcr NaN,
    /// no calculated ECR and a supported scope of 300 give 300.
    /// </summary>
    public double? EffectiveCapitalRequirement =>
        FullEcr is { } complete && double.IsFinite(complete) && complete > 0
            ? complete
            : (UsesCalculatedEcr
                ? Capital.CalculatedEcr
                : (SupportedScopeCapitalRequirement is { } fallback && double.IsFinite(fallback) && fallback > 0
                    ? fallback
                    : null));

    /// <summary>
    /// Repeats the first test of EffectiveCapitalRequirement; the two must change together or
    /// labels and ratio will disagree.
    /// </summary>
    public bool UsesCompleteEcr => FullEcr is { } complete && double.IsFinite(complete) && complete > 0;

    /// <summary>
    /// True if capital is not user-supplied, if no complete ECR is used, or if the complete ECR was
    /// constructed; any one of these makes the ratio exploratory.
    /// </summary>
    public bool UsesExploratoryCapitalAssumptions =>
        !EligibleCapitalIsUserSupplied || !UsesCompleteEcr || FullEcrIsConstructed;

    /// <summary>
    /// Calls the ratio a calculated ECR ratio only when capital is user-supplied or from the
    /// economic balance sheet. Credit and operational risk must both be calculated, and at least
    /// one calculated component must be named exactly "Long-term" or "Property and casualty"
    /// (ordinal, case-sensitive).
    /// </summary>
    public bool UsesCalculatedEcrRatio =>
        UsesCalculatedEcr
        && (EligibleCapitalIsUserSupplied || EligibleCapitalFromEbs)
        && Capital.CreditRiskCalculated
        && Capital.OperationalRiskCalculated
        && Capital.Components.Any(x => x.Calculated && (x.Name == "Long-term" || x.Name == "Property and casualty"));

    public string SolvencyRatioLabel => UsesExploratoryCapitalAssumptions
        ? (UsesCalculatedEcrRatio ? "BMA ECR ratio (calculated)" : "Indicative BMA coverage")
        : "BMA solvency ratio";

    /// <summary>
    /// Checks its cases in the same order as EffectiveCapitalRequirement, so the label matches the
    /// denominator actually used.
    /// </summary>
    public string EffectiveCapitalRequirementLabel =>
        UsesCompleteEcr
            ? (FullEcrIsConstructed ? "Constructed ECR (indicative)" : "Complete ECR")
            : (UsesCalculatedEcr
                ? "Calculated ECR"
                : (UsesAssetProxyDenominator
                    ? "Proxy denominator (10% of assets)"
                    : (UsesMarketOnlyDenominator
                        ? "Calculated BSCR market risk (insurance off)"
                        : "Calculated BSCR requirement (market + LT + P&C)")));

    public bool CurrencyRiskUsesFallbackProxy => CurrencyRiskDetails.FallbackFactorUsed;

    /// <summary>
    /// Example: eligible capital 1,200 over a requirement of 800 gives 1.5. A missing or non-finite
    /// capital gives null.
    /// </summary>
    public double? SolvencyRatio =>
        EligibleCapital is { } capital && EffectiveCapitalRequirement is { } requirement
        && double.IsFinite(capital) && requirement > 0
            ? capital / requirement
            : null;

    /// <summary>
    /// Always uses the supported-scope requirement, even when a complete or calculated ECR drives
    /// SolvencyRatio.
    /// </summary>
    public double? SupportedScopeCoverage =>
        EligibleCapital is { } capital && SupportedScopeCapitalRequirement is { } fallback
        && double.IsFinite(capital) && fallback > 0
            ? capital / fallback
            : null;

    /// <summary>
    /// Deducts the SBA uplift from eligible capital, e.g. 1,200 − 100 = 1,100. It is withheld when
    /// capital comes from the economic balance sheet and the SBA best estimate is already applied
    /// there, so the uplift is not taken twice.
    /// </summary>
    public double? SbaAdjustedEligibleCapital =>
        EligibleCapital is { } capital && SbaRequiredAssetsUplift is { } uplift && !(EligibleCapitalFromEbs && Capital.SbaBelApplied)
            ? capital - uplift
            : null;

    public double? SbaAdjustedSolvencyRatio =>
        SbaAdjustedEligibleCapital is { } capital && EffectiveCapitalRequirement is { } requirement
        && double.IsFinite(capital) && requirement > 0
            ? capital / requirement
            : null;

    public string SbaAdjustedSolvencyRatioLabel => "SBA-adjusted BMA ratio (indicative)";

    /// <summary>
    /// Each added sentence starts with its own space; Trim drops the trailing space left when the
    /// unclassified-assets note is empty.
    /// </summary>
    public string SolvencyRatioBasis => (SolvencyRatioBasisCore + FallbackProxySentence + " " + UnclassifiedAssetsNote).Trim();

    /// <summary>
    /// Empty when the user supplies eligible capital; otherwise it says whether the balance-sheet
    /// capital or the net-assets proxy was used.
    /// </summary>
    private string CapitalProxySentence =>
        !EligibleCapitalIsUserSupplied
            ? (!EligibleCapitalFromEbs
                ? " Eligible capital is the shared valuation net-assets proxy."
                : " Eligible capital is the calculated economic balance sheet capital.")
            : string.Empty;

    private string FallbackProxySentence =>
        CurrencyRiskUsesFallbackProxy && CurrencyRiskAvailable
            ? " Currency capital uses the fallback 10% capital-allocation factor because no ECR history or factor is entered."
            : string.Empty;

    /// <summary>
    /// Returns FullEcrBasis alone only for a user-supplied, complete, non-constructed ECR. Other
    /// complete ECRs add the capital sentence. Without one it uses, in order: the calculated-ECR
    /// text, the CoverageNote for proxy or market-only denominators, or the generic exploratory
    /// text, which adds no capital sentence.
    /// </summary>
    private string SolvencyRatioBasisCore
    {
        get
        {
            if (UsesExploratoryCapitalAssumptions)
            {
                if (!UsesCompleteEcr)
                {
                    return UsesCalculatedEcr
                        ? "Calculated ECR: the larger of the BSCR after covariance, operational risk and adjustments, and the minimum solvency margin. Its parameters are flagged for validation." + CapitalProxySentence
                        : (UsesAssetProxyDenominator || UsesMarketOnlyDenominator
                            ? CoverageNote + CapitalProxySentence
                            : "Exploratory estimate: shared valuation net assets are used when eligible capital is blank, and the calculated BSCR market charge plus the final LT and P&C charges (simple sum, no covariance, no operational or credit risk) are used when complete ECR is blank. Both can be replaced in the BMA inputs.");
                }

                return FullEcrBasis + CapitalProxySentence;
            }

            return FullEcrBasis;
        }
    }

    /// <summary>
    /// Uses the fixed explanation only when a supported-scope ratio exists and neither proxy nor
    /// market-only denominator applies; otherwise it falls back to CoverageNote.
    /// </summary>
    public string SupportedScopeCoverageBasis =>
        SupportedScopeCoverage.HasValue && !UsesAssetProxyDenominator && !UsesMarketOnlyDenominator
            ? "Eligible capital (or its net assets proxy) divided by the complete calculated market risk plus the final LT and P&C aggregate charges. It is not a full ECR and is not comparable with Solvency II or ICS ratios."
            : CoverageNote;

    /// <summary>
    /// SbaLink.Note is always included. When an uplift exists, it is preceded by the deduction text
    /// if an adjusted figure was produced, or by the reason it was withheld.
    /// </summary>
    public string SbaAdjustmentBasis =>
        SbaRequiredAssetsUplift is { }
            ? (SbaAdjustedSolvencyRatio.HasValue || SbaAdjustedEligibleCapital.HasValue
                ? "Indicative: deducts only the excess of stressed over base SBA required assets from eligible capital or its proxy. The denominator uses complete ECR when supplied, otherwise the calculated requirement. "
                : "Not shown: eligible capital is the economic balance sheet capital, which already uses the SBA best estimate. ")
              + SbaLink.Note
            : SbaLink.Note;

    public BermudaInsuranceCalculationResult Insurance { get; set; } = new();
}
