/*
 * Result models for a capital calculation: a scalar summary of balance-sheet and SCR figures, a
 * package that groups per-item result lists with that summary and one sub-package per capital
 * regime, and small rows for display. Summary figures are settable inputs, and a chain of computed
 * properties reads them on every access: valuation liabilities, then total liabilities, then
 * excess of assets, then own funds, then surplus and ratios. Nothing is cached, so changing an
 * input changes every figure that depends on it. The package's copies share its lists and
 * sub-packages with the source. WithIcsResults swaps in new ICS results and keeps the first ICS
 * package it replaced.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public sealed class CalculationSummary
{
    public string ActiveScenario { get; set; } = "Base";
    public string ActiveKeyRateBucket { get; set; } = string.Empty;

    /// <summary>
    /// The bucket is appended only when CashflowScenarios.IsKeyRate accepts the scenario and the
    /// bucket is not blank. For example, a key-rate scenario "KR" with bucket "10Y" gives "KR /
    /// 10Y". In every other case the scenario name stands alone, so a leftover bucket on another
    /// scenario is not shown.
    /// </summary>
    public string ActiveScenarioLabel =>
        CashflowScenarios.IsKeyRate(ActiveScenario) && !string.IsNullOrWhiteSpace(ActiveKeyRateBucket)
            ? $"{ActiveScenario} / {ActiveKeyRateBucket}"
            : ActiveScenario;
    public string ScenarioScrMethod { get; set; } = string.Empty;
    public string InterestBindingDirection { get; set; } = string.Empty;

    // Conservative valuation balance sheet. These are model-local Solvency II valuation measures,
    // not statutory or consolidated IFRS 17 balance-sheet figures.
    public double PhysicalAssets { get; set; }
    public double DerivativeAssets { get; set; }
    public double DerivativeLiabilities { get; set; }
    public double FinancingAssets { get; set; }
    public double FinancingLiabilities { get; set; }
    public double ReinsuranceRecoverables { get; set; }
    public double MatchingAdjustmentSpreadOffset { get; set; }
    public double MatchingAdjustmentScenarioChangeBp { get; set; }
    public double TotalAssets { get; set; }

    public double BestEstimateLiabilities { get; set; }
    public double RiskMargin { get; set; }
    public double OtherLiabilities { get; set; }
    /// <summary>
    /// Sums best estimate, other, derivative and financing liabilities. Risk margin and the
    /// transitional deduction are left out here and are applied in TotalLiabilities.
    /// </summary>
    public double ValuationLiabilities => BestEstimateLiabilities + OtherLiabilities + DerivativeLiabilities + FinancingLiabilities;
    public double ValuationNetAssets => TotalAssets - ValuationLiabilities;

    public bool SolvencyIiCalculated { get; set; }
    public bool HasSolvencyRatioBalanceSheet { get; set; }

    public double TransitionalTechnicalProvisionsDeduction { get; set; }
    /// <summary>
    /// For example, valuation liabilities 900 plus risk margin 50 minus a transitional deduction of
    /// 20 gives 930. With TotalAssets of 1000, ExcessAssetsOverLiabilities is then 70.
    /// </summary>
    public double TotalLiabilities => ValuationLiabilities + RiskMargin - TransitionalTechnicalProvisionsDeduction;
    public double ExcessAssetsOverLiabilities => TotalAssets - TotalLiabilities;

    public double QualifyingSubordinatedOwnFunds { get; set; }
    public double ForeseeableDistributionsDeduction { get; set; }
    public double GroupOwnFundsDeductions { get; set; }
    public double NonSolvencyIiRegulatedEntityOwnFunds { get; set; }
    public double OtherOwnFundsBridgeResidual { get; set; }
    public bool UsesExplicitOwnFundsBridge { get; set; }
    /// <summary>
    /// The label depends only on the UsesExplicitOwnFundsBridge flag, not on whether any bridge
    /// amounts are non-zero.
    /// </summary>
    public string OwnFundsBridgeSourceLabel => UsesExplicitOwnFundsBridge
        ? "Explicit own-funds bridge"
        : "Legacy aggregate own-funds adjustment";
    public double OtherOwnFundsAdjustment { get; set; }
    /// <summary>
    /// Only OtherOwnFundsAdjustment enters here. The separate bridge fields above are not read by
    /// any derived property in this class, so any bridge total must already be in that single
    /// adjustment.
    /// </summary>
    public double OwnFundsProxy => ExcessAssetsOverLiabilities + OtherOwnFundsAdjustment;

    public CapitalModelMode CapitalModelMode { get; set; }
    public string CapitalModelModeLabel => CapitalModelMode.ToString();
    public double StandardFormulaMarketScr { get; set; }
    public double StandardFormulaCounterpartyScr { get; set; }
    public double StandardFormulaLifeUwScr { get; set; }
    public double StandardFormulaHealthUwScr { get; set; }
    public double StandardFormulaNonLifeUwScr { get; set; }
    public double StandardFormulaBasicScr { get; set; }
    public double StandardFormulaOperationalRisk { get; set; }
    public double StandardFormulaTotalScr { get; set; }
    public double PreAnchorBasicScr { get; set; }
    public double PreAnchorOperationalRisk { get; set; }
    public double PreAnchorLacTp { get; set; }
    public double PreAnchorLacDt { get; set; }
    public double PreAnchorTotalScr { get; set; }
    public double AssetInterestScr { get; set; }
    public double LiabilityInterestScr { get; set; }
    public double DerivativeInterestScr { get; set; }
    public double FinancingInterestScr { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestScr { get; set; }
    public double SpreadScr { get; set; }
    public double CreditDerivativeSpreadScr { get; set; }
    public double EquityType1Scr { get; set; }
    public double EquityType2Scr { get; set; }
    public double EquityScr { get; set; }
    public double PropertyScr { get; set; }
    public double FxScr { get; set; }
    public double ConcentrationScr { get; set; }
    public double MarketScr { get; set; }
    public double CounterpartyScr { get; set; }
    public double LifeUwScr { get; set; }
    public double HealthUwScr { get; set; }
    public double NonLifeUwScr { get; set; }
    public double BasicScr { get; set; }
    public double OperationalRisk { get; set; }
    public double LacTp { get; set; }
    public double LacDt { get; set; }
    /// <summary>
    /// Reported sum only: TotalScr is a stored value and is not reduced by this property.
    /// </summary>
    public double TotalAdjustments => LacTp + LacDt;
    public double TotalScr { get; set; }
    /// <summary>
    /// Computed even when no ratio is available, and negative when SCR exceeds own funds.
    /// </summary>
    public double FreeSurplus => OwnFundsProxy - TotalScr;
    /// <summary>
    /// Every condition must hold. The 1e-12 floor treats a zero or negligible SCR as missing rather
    /// than dividing by it. The IsFinite checks reject NaN and infinity coming from upstream
    /// inputs.
    /// </summary>
    public bool HasEffectiveSolvencyRatio => SolvencyIiCalculated
                                             && HasSolvencyRatioBalanceSheet
                                             && TotalScr > 1e-12
                                             && double.IsFinite(OwnFundsProxy)
                                             && double.IsFinite(TotalScr);
    /// <summary>
    /// Null when the guard fails, otherwise a plain fraction. For example, own funds 1200 over SCR
    /// 800 gives 1.5.
    /// </summary>
    public double? EffectiveSolvencyRatio => HasEffectiveSolvencyRatio
        ? OwnFundsProxy / TotalScr
        : null;
    /// <summary>
    /// Falls back to 0 when no ratio exists, so a zero here cannot be told apart from an
    /// unavailable ratio. Read EffectiveSolvencyRatio when that difference matters.
    /// </summary>
    public double SolvencyRatio => EffectiveSolvencyRatio.GetValueOrDefault();
    /// <summary>
    /// "P1" renders 1.5 as 150.0% with the current culture's separators. "N/A" is shown when the
    /// ratio is null.
    /// </summary>
    public string SolvencyRatioDisplay => EffectiveSolvencyRatio?.ToString("P1", System.Globalization.CultureInfo.CurrentCulture) ?? "N/A";
    /// <summary>
    /// Tests the same conditions as HasEffectiveSolvencyRatio in the same order and reports the
    /// first one that fails. Keep both in step if a condition changes.
    /// </summary>
    public string SolvencyRatioStatus => !SolvencyIiCalculated
        ? "Solvency II overlay is disabled"
        : !HasSolvencyRatioBalanceSheet
            ? "Requires both asset and liability sides"
            : TotalScr <= 1e-12
                ? "No positive SCR denominator"
                : !double.IsFinite(OwnFundsProxy) || !double.IsFinite(TotalScr)
                    ? "Inputs did not produce a finite ratio"
                    : "Own funds (before tiering limits) / SCR";
    public double? MinimumCapitalRequirement { get; set; }
    public double? LinearMcr { get; set; }
    public string McrStatus { get; set; } = "Not calculated";
    public bool OwnFundsTieringApplied { get; set; }
    public string OwnFundsTieringStatus { get; set; } = "Not applied";
    public double EligibleOwnFundsScr { get; set; }
    public double EligibleOwnFundsMcr { get; set; }
    /// <summary>
    /// Requiring HasEffectiveSolvencyRatio guarantees a positive, finite TotalScr before dividing.
    /// The denominator is the same SCR as the unadjusted ratio, so only the numerator changes.
    /// </summary>
    public double? EligibleOwnFundsSolvencyRatio => OwnFundsTieringApplied && HasEffectiveSolvencyRatio && double.IsFinite(EligibleOwnFundsScr)
        ? EligibleOwnFundsScr / TotalScr
        : null;
    /// <summary>
    /// The "is &gt; 1e-12" pattern is false for null, so a missing MCR yields null. Eligible MCR
    /// own funds are used as the numerator once tiering is applied, otherwise OwnFundsProxy.
    /// </summary>
    public double? McrRatio => SolvencyIiCalculated
                               && HasSolvencyRatioBalanceSheet
                               && MinimumCapitalRequirement is > 1e-12
        ? (OwnFundsTieringApplied ? EligibleOwnFundsMcr : OwnFundsProxy) / MinimumCapitalRequirement.Value
        : null;

    /// <summary>
    /// Copies every stored field. Derived properties then recompute from the copy's own values.
    /// </summary>
    internal CalculationSummary ShallowCopy() => (CalculationSummary)MemberwiseClone();
}

public sealed class CalculationPackage
{
    public CalculationSummary Summary { get; set; } = new();

    [JsonIgnore]
    public Dictionary<string, string> RegimeFailures { get; } = new(StringComparer.OrdinalIgnoreCase);

    // Deliberately unserialised: it aliases the source package's liabilities so the
    // other regimes can read them without a deep clone.
    [JsonIgnore]
    internal CalculationPackage? OtherRegimesBasis { get; set; }

    [JsonIgnore]
    public List<LiabilityResult> OtherRegimesLiabilities
        => OtherRegimesBasis?.Liabilities ?? Liabilities;

    /// <summary>
    /// MemberwiseClone copies references only. The result lists, the regime sub-packages and the
    /// get-only RegimeFailures dictionary are shared with the source. Mutating one of them through
    /// the copy changes the source, so assign a new object to a property instead.
    /// </summary>
    internal CalculationPackage ShallowCopy() => (CalculationPackage)MemberwiseClone();

    [JsonIgnore]
    public RunModel? ScenarioRun { get; set; }
    public List<AssetResult> Assets { get; set; } = [];
    public List<LiabilityResult> Liabilities { get; set; } = [];
    public List<DerivativeResult> Derivatives { get; set; } = [];
    public List<SecuritiesFinancingTransactionResult> SecuritiesFinancingTransactions { get; set; } = [];
    public AlvirioLossAbsorbencyResult? LossAbsorbency { get; set; }
    // Counterparty rows behind the derivative exposure totals.
    public List<Engine.AlvirioDerivativeCounterpartyExposure>? AlvirioDerivativeCounterparty { get; set; }
    public ConcentrationCalculationResult Concentration { get; set; } = new();
    public List<MatchingAdjustmentStressResult> MatchingAdjustmentStress { get; set; } = [];
    public RiskMarginInvestigation RiskMargin { get; set; } = new();
    public OperationalRiskInvestigation OperationalRisk { get; set; } = new();
    public MinimumCapitalRequirementResult MinimumCapitalRequirement { get; set; } = new();
    public OwnFundsTieringResult OwnFundsTiering { get; set; } = new();
    public FxOverlayEvaluationResult? FxOverlay { get; set; }
    public IcsCalculationPackage InsuranceCapitalStandard { get; set; } = new();

    // Non-null once the ICS results have been replaced; holds the originally calculated ICS package.
    [JsonIgnore]
    public IcsCalculationPackage? ReplacedIcs { get; private set; }

    /// <summary>Returns a copy of this package carrying the given ICS results.</summary>
    /// <remarks>
    /// The first replaced ICS package is kept in <see cref="ReplacedIcs"/> across repeated replacements.
    /// </remarks>
    public CalculationPackage WithIcsResults(IcsCalculationPackage ics)
    {
        // Rejects null before any copy is made, so a failed call leaves no half-built package
        // behind.
        ArgumentNullException.ThrowIfNull(ics);
        // The copy shares every other field with this package, including RegimeFailures and all
        // result lists.
        var copy = (CalculationPackage)MemberwiseClone();
        // On the first call ReplacedIcs is null, so the current ICS package is stored. Later calls
        // on the copy keep that earliest package instead of overwriting it with an intermediate
        // one.
        copy.ReplacedIcs = ReplacedIcs ?? InsuranceCapitalStandard;
        // Only the copy changes; this package's InsuranceCapitalStandard stays as it was.
        copy.InsuranceCapitalStandard = ics;
        return copy;
    }
    public IcsCalculationPackage JapanEsr { get; set; } = new();
    public IcsCalculationPackage KoreaKics { get; set; } = new();
    public IcsCalculationPackage TaiwanIcs { get; set; } = new();
    public BermudaBscrCalculationPackage BermudaBscr { get; set; } = new();
    public NaicRbcCalculationPackage NaicRiskBasedCapital { get; set; } = new();
    public LicatCalculationPackage Licat { get; set; } = new();
    public MctCalculationPackage Mct { get; set; } = new();
    public CrossCalculationPackage Cross { get; set; } = new();
    public LagicCalculationPackage Lagic { get; set; } = new();
    public HkRbcCalculationPackage HkRbc { get; set; } = new();
    public SgRbcCalculationPackage SgRbc { get; set; } = new();
    public SstCalculationPackage Sst { get; set; } = new();
    public SamCalculationPackage Sam { get; set; } = new();
    public SandPCalculationPackage SandP { get; set; } = new();
}

public sealed class BalanceSheetSlice
{
    public string Label { get; set; } = string.Empty;
    public double Amount { get; set; }
    public double Percentage { get; set; }
}

public sealed class DashboardMetric
{
    public string Label { get; set; } = string.Empty;
    public double Amount { get; set; }
    /// <summary>
    /// A non-blank override always wins. Otherwise Amount is formatted with Format, so 1234567 with
    /// the default "N0" shows as 1,234,567 under an English culture.
    /// </summary>
    public string DisplayValue => string.IsNullOrWhiteSpace(DisplayOverride)
        ? Amount.ToString(Format, System.Globalization.CultureInfo.CurrentCulture)
        : DisplayOverride;
    public string Format { get; set; } = "N0";
    public string DisplayOverride { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class OwnFundsBridgeRow
{
    public string Label { get; set; } = string.Empty;
    public double Impact { get; set; }
    public double RunningTotal { get; set; }
    public bool IsAnchor { get; set; }
    /// <summary>
    /// The three format sections print positives with "+", negatives with "-", and zero as a dash.
    /// For example, 2500 gives "+2,500". Anchor rows always show a dash, because their Impact is
    /// not a change.
    /// </summary>
    public string ImpactDisplay => IsAnchor
        ? "—"
        : Impact.ToString("+#,##0;-#,##0;—", System.Globalization.CultureInfo.CurrentCulture);
    public string RunningTotalDisplay => RunningTotal.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string Note { get; set; } = string.Empty;
}

public sealed class ScrComponentResult
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public double Amount { get; set; }
    public bool PieSlice { get; set; }
    /// <summary>
    /// Rounds to whole units with group separators in the current culture.
    /// </summary>
    public string DisplayValue => Amount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string Description { get; set; } = string.Empty;
}

// Portfolio-level summaries are computational aggregates for diagnostics and
// outputs. They are not accounting balances or reportable IFRS measures.
public sealed class AssetPortfolioMetrics
{
    public int Count { get; set; }
    public double TotalMarketValue { get; set; }
    public double WeightedAverageDuration { get; set; }

    public double WeightedAverageCqs { get; set; }
    public double RatedAssetShare { get; set; }
    public double FixedIncomeMarketValue { get; set; }
    public double FixedIncomeModifiedDuration { get; set; }
    public double SpreadRiskFixedIncomeMarketValue { get; set; }
    public double WeightedAverageRatingScore { get; set; }
    public string WeightedAverageRating { get; set; } = "NR";
    public string WeightedAverageRatingBand { get; set; } = "NR";
    public double WeightedAverageSpread { get; set; }
    /// <summary>
    /// Converts a decimal spread to basis points, for example 0.0125 becomes 125.
    /// </summary>
    public double WeightedAverageSpreadBps => WeightedAverageSpread * 10000.0;

    // MV-weighted across fixed-income assets with non-zero spread-risk SCR.
    // n/a covers a portfolio with no such asset.
    // A NEGATIVE value is a real diagnostic — the price and the cashflows on the
    // curve basis do not reconcile.
    public string WeightedAverageSpreadDisplay =>
        SpreadRiskFixedIncomeMarketValue > 1e-12
            ? $"{WeightedAverageSpreadBps:N1} bp"
            : "n/a";

    /// <summary>
    /// A zero spread-risk market value is tested first. The sign check only runs when a weighted
    /// spread exists, so a negative value is never reported for an empty portfolio.
    /// </summary>
    public string WeightedAverageSpreadDiagnostic =>
        SpreadRiskFixedIncomeMarketValue <= 1e-12
            ? "No fixed-income exposure with non-zero spread SCR"
            : WeightedAverageSpreadBps < 0
                ? "Negative spread-risk Z-spread — inspect price/cashflow and curve basis"
                : "MV-weighted across fixed-income exposures with non-zero spread SCR";
    public double WeightedAverageSpreadStress { get; set; }
    public double StandaloneInterestScr { get; set; }
    public double SpreadScr { get; set; }
    public double ConcentrationScr { get; set; }
    public double FundLookThroughMarketValue { get; set; }
    public double GroupedOrTargetFundMarketValue { get; set; }
    public double TotalAssetsForArticle84 { get; set; }
    /// <summary>
    /// Returns 0 rather than dividing when the denominator is zero or negligible. For example, 30
    /// in grouped or target funds out of 200 total gives 0.15.
    /// </summary>
    public double GroupedOrTargetFundShare => TotalAssetsForArticle84 > 1e-12
        ? GroupedOrTargetFundMarketValue / TotalAssetsForArticle84
        : 0;
}

public sealed class LiabilityPortfolioMetrics
{
    public int Count { get; set; }
    public double TotalBel { get; set; }
    public double WeightedAverageDuration { get; set; }
    public double WeightedAverageProjectionTerm { get; set; }
    public double WeightedAverageRunoff { get; set; }
    public double StandaloneInterestScr { get; set; }
}
