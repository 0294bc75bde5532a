/*
 * Defines the result model for a SAM capital calculation, plus a static catalog for classifying
 * structured and optional fixed-income instruments. SamCalculationPackage groups one SamSummary
 * with per-item result lists: assets, liabilities, derivatives, securities financing transactions,
 * market and life risks, non-life lines, catastrophe events, currency positions and
 * concentrations. It also holds four lists of Canada-prefixed record types. SamSummary keeps every
 * intermediate and final figure in one flat record, and its display properties show N/A or null
 * until a calculation has been marked done. StructuredOptionalFixedIncomeCatalog holds the
 * pick-list labels and maps a subtype label to a default CIC code, option type and underlying risk
 * type.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MimeNo.Models;

/// <summary>
/// Container for one calculation run. The summary starts as a new instance and every list starts
/// empty, so a package that was never filled can be read and enumerated without null checks.
/// </summary>
public sealed class SamCalculationPackage
{
    /// <summary>
    /// A fresh summary has Calculated false and the switched-off status text, so an untouched
    /// package reports the calculation as off rather than showing zero figures.
    /// </summary>
    public SamSummary Summary { get; set; } = new();

    public List<SamAssetChargeResult> Assets { get; set; } = [];

    public List<SamLiabilityChargeResult> Liabilities { get; set; } = [];

    public List<SamDerivativeChargeResult> Derivatives { get; set; } = [];

    public List<SamSftChargeResult> SecuritiesFinancingTransactions { get; set; } = [];

    public List<SamMarketRiskResult> MarketRisks { get; set; } = [];

    public List<SamLifeRiskResult> LifeRisks { get; set; } = [];

    public List<SamNonLifeLineResult> NonLifeLines { get; set; } = [];

    public List<SamCatastropheEventResult> CatastropheEvents { get; set; } = [];

    public List<SamCurrencyPositionResult> CurrencyPositions { get; set; } = [];

    public List<SamConcentrationResult> Concentrations { get; set; } = [];

    /// <summary>
    /// These four lists use record types from the Canada model rather than SAM-specific types; this
    /// package only holds them.
    /// </summary>
    public List<CanadaComponentResult> Components { get; set; } = [];

    public List<CanadaCapitalLineResult> CapitalLines { get; set; } = [];

    public List<CanadaCoverageIssue> CoverageIssues { get; set; } = [];

    public List<CanadaFactorUsed> Factors { get; set; } = [];
}

/// <summary>
/// Flat record of the SAM figures. Strings default to empty, numbers to zero and nullable figures
/// to null, except StatusText, HomeCurrency and the Calculated flag.
/// </summary>
public sealed class SamSummary
{
    /// <summary>
    /// Gates DisplayScr and DisplayEligibleOwnFunds: while this is false they return null even when
    /// Scr or EligibleOwnFundsScr already hold numbers.
    /// </summary>
    public bool Calculated { get; set; }

    public CanadaCalculationStatus Status { get; set; }

    /// <summary>
    /// The default text pairs with Calculated being false, so a summary nobody filled in reads as
    /// switched off instead of as a result.
    /// </summary>
    public string StatusText { get; set; } = "South Africa SAM is switched off.";

    public string EntityName { get; set; } = string.Empty;

    public string InsurerType { get; set; } = string.Empty;

    public string InsurerTypeSource { get; set; } = string.Empty;

    /// <summary>
    /// The only figure-related string with a non-empty default; every other currency or source text
    /// starts empty.
    /// </summary>
    public string HomeCurrency { get; set; } = "ZAR";

    public string ValuationBasis { get; set; } = string.Empty;

    /// <summary>
    /// A count kept as an integer, unlike the double-valued figures around it.
    /// </summary>
    public int ModelAssumptionsUsed { get; set; }

    public string NominalDirection { get; set; } = string.Empty;

    public string RealDirection { get; set; } = string.Empty;

    public string InterestRateCurves { get; set; } = string.Empty;

    /// <summary>
    /// Each curve keeps its up and down figures next to the single nominal or real value. Both
    /// scenarios stay visible alongside NominalDirection and RealDirection.
    /// </summary>
    public double InterestNominalUp { get; set; }
    public double InterestNominalDown { get; set; }
    public double InterestNominal { get; set; }
    public double InterestRealUp { get; set; }
    public double InterestRealDown { get; set; }
    public double InterestReal { get; set; }
    public double InterestCurve { get; set; }
    public double InterestVolatility { get; set; }
    public double InterestRisk { get; set; }

    /// <summary>
    /// Source strings such as this one sit in front of the group of figures they describe and carry
    /// text only; nothing in this record checks them.
    /// </summary>
    public string SymmetricAdjustmentSource { get; set; } = string.Empty;

    public double SymmetricAdjustmentGlobal { get; set; }
    public double SymmetricAdjustmentSa { get; set; }
    public double SymmetricAdjustmentInfrastructure { get; set; }

    public double EquityGlobal { get; set; }
    public double EquitySa { get; set; }
    public double EquityInfrastructure { get; set; }
    public double EquityOther { get; set; }
    public double EquityPriceUndiversified { get; set; }
    public double EquityPrice { get; set; }
    public double EquityVolatility { get; set; }
    public double EquityRisk { get; set; }
    public double PropertyRisk { get; set; }

    public double SpreadRisk { get; set; }
    public double CreditDerivativeSpread { get; set; }
    public double DefaultType1 { get; set; }
    public double DefaultType2 { get; set; }
    public double DefaultType3 { get; set; }
    public double DefaultRisk { get; set; }
    public double Type1Lgd { get; set; }
    public double Type1StandardDeviation { get; set; }
    public double SpreadDefaultRisk { get; set; }
    public double CurrencyUp { get; set; }
    public double CurrencyDown { get; set; }
    public double CurrencyRisk { get; set; }

    public string CurrencyDirection { get; set; } = string.Empty;

    public double ConcentrationRisk { get; set; }

    /// <summary>
    /// The premium and the resulting risk are kept as separate fields.
    /// </summary>
    public double IlliquidityPremium { get; set; }
    public double IlliquidityRisk { get; set; }

    public double MarketUndiversified { get; set; }
    public double MarketDiversified { get; set; }
    public double AdjustmentTechnicalProvisions { get; set; }
    public double MarketRisk { get; set; }

    public string LifeRiskSource { get; set; } = string.Empty;

    public double Mortality { get; set; }
    public double Longevity { get; set; }
    public double DisabilityMedical { get; set; }
    public double DisabilityIncome { get; set; }
    public double Disability { get; set; }
    public double LapseMass { get; set; }
    public double LapseLevel { get; set; }
    public double LapseCombined { get; set; }
    public double Lapse { get; set; }
    public double Expense { get; set; }
    public double CatastropheMortality { get; set; }
    public double CatastropheMorbidity { get; set; }
    public double LifeCatastrophe { get; set; }
    public double Retrenchment { get; set; }
    public double LifeUndiversified { get; set; }
    public double LifeRisk { get; set; }

    public string NonLifeRiskSource { get; set; } = string.Empty;

    public double NonLifeVolume { get; set; }
    public double NonLifeSigma { get; set; }
    public double PremiumReserveRisk { get; set; }
    public double NonLifeLapse { get; set; }
    public double CatastropheMethod1 { get; set; }
    public double CatastropheMethod2 { get; set; }
    public double CatastropheRisk { get; set; }
    public double NonLifeUndiversified { get; set; }
    public double NonLifeDiversified { get; set; }
    public double NonLifeMitigation { get; set; }
    public double RiskMitigationImpairment { get; set; }
    public double FirstPartyRequirement { get; set; }
    public double NonLifeRisk { get; set; }
    /// <summary>
    /// The undiversified and final BSCR are both kept, so a view can show either.
    /// </summary>
    public double BscrUndiversified { get; set; }
    public double Bscr { get; set; }

    public string OperationalSource { get; set; } = string.Empty;

    public double OperationalPremiums { get; set; }
    public double OperationalProvisions { get; set; }
    public double OperationalFormula { get; set; }
    public double OperationalCap { get; set; }
    /// <summary>
    /// A flag stored next to OperationalCap and OperationalFormula; this record does not derive it
    /// from them.
    /// </summary>
    public bool OperationalCapped { get; set; }
    public double OperationalInvestment { get; set; }
    public double OperationalRisk { get; set; }

    public string ParticipationSource { get; set; } = string.Empty;

    public double ParticipationRisk { get; set; }
    public double ScrShock { get; set; }

    public string DeferredTaxSource { get; set; } = string.Empty;

    public double TaxRate { get; set; }
    public double DeferredTaxCapacity { get; set; }
    public double AdjustmentDeferredTaxes { get; set; }
    public double Scr { get; set; }

    public string RiskMarginSource { get; set; } = string.Empty;

    public double BestEstimate { get; set; }
    public double NetBestEstimate { get; set; }
    public double IlliquidityAdjustment { get; set; }
    public double CurveValuationAdjustment { get; set; }
    public double RiskMarginReferenceScr { get; set; }
    public double RiskMarginDuration { get; set; }
    public double CostOfCapitalRate { get; set; }
    public double RiskMargin { get; set; }
    public double TechnicalProvisions { get; set; }
    public double NetAssets { get; set; }

    public double ExcessOfAssetsOverLiabilities { get; set; }
    public double Deductions { get; set; }
    public double Tier1Unrestricted { get; set; }
    public double Tier1Restricted { get; set; }
    public double Tier2 { get; set; }
    public double Tier3 { get; set; }
    public double AncillaryOwnFunds { get; set; }
    public double BasicOwnFunds { get; set; }
    public double EligibleTier1Restricted { get; set; }
    public double EligibleTier2Scr { get; set; }
    public double EligibleTier3Scr { get; set; }
    public double EligibleOwnFundsScr { get; set; }
    public double EligibleTier2Mcr { get; set; }
    public double EligibleOwnFundsMcr { get; set; }

    /// <summary>
    /// Nullable so that "no ratio" differs from a ratio of zero. The display property below shows
    /// N/A for null, NaN and infinity alike.
    /// </summary>
    public double? ScrCoverRatio { get; set; }
    public double Surplus { get; set; }

    public double McrLinearLife { get; set; }
    public double McrLinearNonLife { get; set; }
    public double McrLinear { get; set; }
    public double McrFloor { get; set; }
    public double McrCap { get; set; }
    public double McrCombined { get; set; }
    public double AbsoluteMinimum { get; set; }
    public double MinimumCapitalRequirement { get; set; }
    /// <summary>
    /// Kept nullable for the same reason as ScrCoverRatio, and shown through its own display
    /// property so each ratio can be N/A on its own.
    /// </summary>
    public double? McrCoverRatio { get; set; }

    /// <summary>
    /// Both flags default to false, so an uncalculated summary never shows compliance.
    /// </summary>
    public bool MeetsScr { get; set; }
    public bool MeetsMcr { get; set; }
    /// <summary>
    /// The expected figures are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public double? ExpectedScr { get; set; }
    public double? ExpectedEligibleOwnFunds { get; set; }
    public double? ExpectedScrCover { get; set; }

    public string AbsoluteMinimumSource { get; set; } = string.Empty;

    public string InterventionLevel { get; set; } = string.Empty;

    public string ComplianceAssessment { get; set; } = string.Empty;

    public string ReconciliationStatus { get; set; } = string.Empty;

    /// <summary>
    /// The property pattern fails on null, and double.IsFinite rejects NaN and both infinities; any
    /// of these gives "N/A". Otherwise "P1" formats the value as a percentage with one decimal in
    /// the current culture, for example 1.534 becomes 153.4 % in the culture's own style.
    /// </summary>
    public string ScrCoverRatioDisplay => ScrCoverRatio is { } ratio && double.IsFinite(ratio)
        ? ratio.ToString("P1", CultureInfo.CurrentCulture)
        : "N/A";

    /// <summary>
    /// Same rule as the SCR display, applied to the MCR ratio.
    /// </summary>
    public string McrCoverRatioDisplay => McrCoverRatio is { } ratio && double.IsFinite(ratio)
        ? ratio.ToString("P1", CultureInfo.CurrentCulture)
        : "N/A";

    /// <summary>
    /// Returns null rather than Scr while Calculated is false, so bound views show a blank instead
    /// of a stale or zero figure.
    /// </summary>
    public double? DisplayScr => Calculated ? Scr : null;

    /// <summary>
    /// Exposes the SCR-eligible own funds, not the MCR-eligible figure, under the same Calculated
    /// gate as DisplayScr.
    /// </summary>
    public double? DisplayEligibleOwnFunds => Calculated ? EligibleOwnFundsScr : null;
}

/// <summary>
/// One row per market-risk scenario. Order is an explicit sequence number kept apart from list
/// position, and Used is a plain flag that starts false.
/// </summary>
public sealed class SamMarketRiskResult
{
    public int Order { get; set; }
    public string Risk { get; set; } = string.Empty;
    public string SubRisk { get; set; } = string.Empty;
    public string Scenario { get; set; } = string.Empty;
    public double AssetChange { get; set; }
    public double LiabilityChange { get; set; }
    public double Requirement { get; set; }
    public bool Used { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row per life risk. Blocks is an integer count held beside the amount.
/// </summary>
public sealed class SamLifeRiskResult
{
    public int Order { get; set; }
    public string Risk { get; set; } = string.Empty;
    public double Amount { get; set; }
    public int Blocks { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row per non-life line, keeping the premium inputs, the premium and reserve volumes, their
/// sigmas and the combined values side by side.
/// </summary>
public sealed class SamNonLifeLineResult
{
    public int Order { get; set; }
    public string Line { get; set; } = string.Empty;
    public double PremiumNext12m { get; set; }
    public double PremiumLast12m { get; set; }
    public double FuturePremiumExisting { get; set; }
    public double FuturePremiumFuture { get; set; }
    public double PremiumVolume { get; set; }
    public double ReserveVolume { get; set; }
    public double Volume { get; set; }
    public double PremiumSigma { get; set; }
    public double ReserveSigma { get; set; }
    public double Sigma { get; set; }
    /// <summary>
    /// Defaults to 1, unlike every other number here, which starts at 0; a row that never sets it
    /// carries 1.
    /// </summary>
    public double Diversification { get; set; } = 1;
    public double StandAlone { get; set; }
    public int Blocks { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row per catastrophe event. Event is an integer identifier, and Lines holds all the affected
/// lines as a single text.
/// </summary>
public sealed class SamCatastropheEventResult
{
    public int Order { get; set; }
    public int Event { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Lines { get; set; } = string.Empty;
    public double GrossPremium { get; set; }
    public double Factor { get; set; }
    public double Amount { get; set; }
}

/// <summary>
/// One row per currency, keyed by the Currency text, with no Order field. It keeps assets,
/// liabilities and derivatives beside the net position and the changes in both directions.
/// </summary>
public sealed class SamCurrencyPositionResult
{
    public string Currency { get; set; } = string.Empty;
    public double Assets { get; set; }
    public double Liabilities { get; set; }
    public double Derivatives { get; set; }
    public double NetPosition { get; set; }
    public double DepreciationChange { get; set; }
    public double AppreciationChange { get; set; }
}

/// <summary>
/// One row per concentration exposure. Kind is free text expected to match one of the constants
/// below.
/// </summary>
public sealed class SamConcentrationResult
{
    public int Order { get; set; }
    public string Counterparty { get; set; } = string.Empty;
    /// <summary>
    /// The default literal repeats KindSingleName. If that constant's text changes, this default
    /// must change with it, or new rows get a label that matches no constant.
    /// </summary>
    public string Kind { get; set; } = "Single name";
    public int Step { get; set; }
    public double Exposure { get; set; }
    public double AssetBase { get; set; }
    public double Share { get; set; }
    public double Threshold { get; set; }
    public double ExcessShare { get; set; }
    public double Factor { get; set; }
    public double Requirement { get; set; }
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// These are const strings, so C# copies their values into any referencing assembly at compile
    /// time; other assemblies see a changed value only after they are recompiled.
    /// </summary>
    public const string KindSingleName = "Single name";
    public const string KindSaBank = "Cash and short-term deposits at a South African bank";
    public const string KindCoveredBond = "Covered bonds";
    public const string KindProperty = "Single property";
}

/// <summary>
/// One row per asset, holding the classification, the per-module shocks and losses, the
/// concentration link and coverage notes.
/// </summary>
public sealed class SamAssetChargeResult
{
    public int Step { get; set; }

    /// <summary>
    /// Zero gives an empty string and any negative step gives "Unrated". Only positive steps go to
    /// SamItemCatalog.StepDisplay. For example, -1 shows "Unrated", 0 shows nothing, and 3 shows
    /// whatever the catalog returns for 3.
    /// </summary>
    public string StepDisplay => Step <= 0 ? (Step == 0 ? string.Empty : "Unrated") : SamItemCatalog.StepDisplay(Step);

    public string AssetId { get; set; } = string.Empty;

    public string AssetName { get; set; } = string.Empty;

    public string AssetClass { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string CategorySource { get; set; } = string.Empty;

    public string StepSource { get; set; } = string.Empty;

    public string Counterparty { get; set; } = string.Empty;

    public double BalanceSheetValue { get; set; }
    public double Exposure { get; set; }
    public double PolicyholderShare { get; set; }

    /// <summary>
    /// Null means no duration is held, which differs from a duration of 0. DurationSource carries
    /// the text about where it came from.
    /// </summary>
    public double? Duration { get; set; }

    public string DurationSource { get; set; } = string.Empty;

    public bool InterestRateSensitive { get; set; }
    public bool InflationLinked { get; set; }

    /// <summary>
    /// The scenario changes are nullable so "not applicable" differs from a zero change, while the
    /// loss fields below are plain doubles that start at 0.
    /// </summary>
    public double? NominalUpChange { get; set; }
    public double? NominalDownChange { get; set; }
    public double? RealUpChange { get; set; }
    public double? RealDownChange { get; set; }

    public string EquityCategory { get; set; } = string.Empty;
    /// <summary>
    /// Shocks are nullable but the matching losses are not, so a row with no shock still reports a
    /// loss of 0.
    /// </summary>
    public double? EquityShock { get; set; }
    public double EquityLoss { get; set; }
    public double? ParticipationShock { get; set; }
    public double ParticipationLoss { get; set; }

    public double? PropertyShock { get; set; }
    public double PropertyLoss { get; set; }

    public double? SpreadShock { get; set; }
    public string SpreadSource { get; set; } = string.Empty;
    public double SpreadLoss { get; set; }
    public string DefaultType { get; set; } = string.Empty;
    public double Type1Lgd { get; set; }
    public double? DefaultFactor { get; set; }
    public double DefaultLoss { get; set; }
    public string ConcentrationCounterparty { get; set; } = string.Empty;
    public double ConcentrationRequirement { get; set; }
    public double ConcentrationExposure { get; set; }
    public double Deduction { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// One row per liability, holding its classification, valuation, life stresses, non-life premiums,
/// operational inputs and MCR details.
/// </summary>
public sealed class SamLiabilityChargeResult
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The only string here with a non-empty default, so rows that never set a kind read as
    /// "Insurance".
    /// </summary>
    public string LiabilityKind { get; set; } = "Insurance";
    public string LiabilityClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    public string ClassSource { get; set; } = string.Empty;
    public string LifeMethod { get; set; } = string.Empty;

    public double BestEstimate { get; set; }
    /// <summary>
    /// Nullable, so an unknown ceded share differs from zero; NetBestEstimate is a separate plain
    /// value.
    /// </summary>
    public double? CededShare { get; set; }
    public double NetBestEstimate { get; set; }
    public double? Duration { get; set; }
    public bool InflationLinked { get; set; }
    public bool IpEligible { get; set; }
    public double IlliquidityAdjustment { get; set; }
    public double? NominalUpChange { get; set; }
    public double? NominalDownChange { get; set; }
    public double? RealUpChange { get; set; }
    public double? RealDownChange { get; set; }
    public double? DiscountRate { get; set; }
    public double? ModelPresentValue { get; set; }
    public double? ModelScale { get; set; }
    public string ModelScaleNote { get; set; } = string.Empty;

    public double Mortality { get; set; }
    public double Longevity { get; set; }
    public double DisabilityMedical { get; set; }
    public double DisabilityIncome { get; set; }
    public double LapseUp { get; set; }
    public double LapseDown { get; set; }
    public double MassLapse { get; set; }
    public double MassLapseRate { get; set; }
    public string MassLapseSource { get; set; } = string.Empty;
    public double Expense { get; set; }
    public double CatastropheMortality { get; set; }
    public double CatastropheMorbidity { get; set; }
    public double Retrenchment { get; set; }
    public double FutureDiscretionaryBenefits { get; set; }
    public double LifeUndiversified { get; set; }

    public double PremiumNext12m { get; set; }
    public double PremiumLast12m { get; set; }
    public double FuturePremiumExisting { get; set; }
    public double FuturePremiumFuture { get; set; }
    public double CatMethod2Premium { get; set; }
    public double ReserveVolume { get; set; }
    public string PremiumSource { get; set; } = string.Empty;

    public double EarnedPremium12m { get; set; }
    /// <summary>
    /// Only the prior-period earned premium is nullable, so a missing earlier year is distinct from
    /// zero, while the current year always has a number.
    /// </summary>
    public double? EarnedPremiumPrior12m { get; set; }
    /// <summary>
    /// Held as an integer code; this record gives no meaning to its values.
    /// </summary>
    public int InvestmentCategory { get; set; }
    public double InvestmentExpenses { get; set; }
    public double AssetsUnderManagement { get; set; }
    public double OperationalInvestment { get; set; }

    public double CapitalAtRisk { get; set; }
    public double McrLinear { get; set; }
    public string McrClass { get; set; } = string.Empty;
    public string OwnFundsTier { get; set; } = string.Empty;
    public int ReinsurerStep { get; set; }
    public double ReinsurersShare { get; set; }
    public double Type1Lgd { get; set; }
    public string Status { get; set; } = string.Empty;
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// One row per derivative, keeping counterparty step, market value, collateral, rate changes and
/// equity delta together with the resulting equity loss.
/// </summary>
public sealed class SamDerivativeChargeResult
{
    public string DerivativeId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DerivativeType { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public int Step { get; set; }
    public string StepSource { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public double Collateral { get; set; }
    public double Type1Lgd { get; set; }
    public double? NominalUpChange { get; set; }
    public double? NominalDownChange { get; set; }
    public double? RealUpChange { get; set; }
    public double? RealDownChange { get; set; }
    public double EquityDelta { get; set; }
    public double EquityLoss { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row per securities financing transaction. Asset and liability values are kept apart from the
/// gross exposure and collateral.
/// </summary>
public sealed class SamSftChargeResult
{
    public string TransactionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public int Step { get; set; }
    public string StepSource { get; set; } = string.Empty;
    public double AssetValue { get; set; }
    public double LiabilityValue { get; set; }
    public double GrossExposure { get; set; }
    public double Collateral { get; set; }
    public double Type1Lgd { get; set; }
    public double? NominalUpChange { get; set; }
    public double? NominalDownChange { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Static option lists and defaulting rules. The arrays are static readonly, which fixes only the
/// reference; every caller shares the same array instances, so their elements should be treated as
/// read-only.
/// </summary>
public static class StructuredOptionalFixedIncomeCatalog
{
    /// <summary>
    /// Each label here matches a switch arm below once it is trimmed and upper-cased invariantly;
    /// "Step-up callable bond" becomes "STEP-UP CALLABLE BOND". Renaming a label without updating
    /// the switches sends it to their fallback arms.
    /// </summary>
    public static readonly string[] SubTypes =
    [
        "Callable bond",
        "Putable bond",
        "Step-up callable bond",
        "PIK bond",
        "Perpetual / hybrid callable bond",
        "Subordinated bond",
        "Hybrid bond",
        "Convertible bond",
        "Capital-protected equity-linked note",
        "Credit-linked note",
        "Other structured note"
    ];

    /// <summary>
    /// Every code that DefaultCicCode can return is in this list, and each of the thirteen codes
    /// has its own case in CicDescription.
    /// </summary>
    public static readonly string[] CicCodes = ["21", "22", "25", "26", "27", "28", "29", "51", "52", "53", "54", "55", "59"];

    /// <summary>
    /// DefaultOptionType returns only these three labels, spelled exactly as here.
    /// </summary>
    public static readonly string[] OptionTypes = ["None", "Issuer call", "Investor put"];

    /// <summary>
    /// No default function maps a subtype to a seniority; this list only supplies choices.
    /// </summary>
    public static readonly string[] SeniorityTypes =
    [
        "Senior secured",
        "Senior unsecured",
        "Senior non-preferred",
        "Subordinated / Tier 2",
        "Hybrid / Tier 1",
        "Other"
    ];

    /// <summary>
    /// DefaultUnderlyingRiskType returns only "None", "Equity" or "Credit" from this list.
    /// </summary>
    public static readonly string[] UnderlyingRiskTypes =
    [
        "None",
        "Equity",
        "Interest rate",
        "FX",
        "Credit",
        "Real estate",
        "Other"
    ];

    /// <summary>
    /// Null becomes empty; the input is then trimmed and upper-cased, so " hybrid bond " matches
    /// "HYBRID BOND" and gives "25". Callable, putable, step-up, PIK and any unknown or empty
    /// subtype fall through to "21".
    /// </summary>
    public static string DefaultCicCode(string subtype)
        => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CONVERTIBLE BOND" => "22",
            "PERPETUAL / HYBRID CALLABLE BOND" or "HYBRID BOND" => "25",
            "SUBORDINATED BOND" => "28",
            "CAPITAL-PROTECTED EQUITY-LINKED NOTE" => "51",
            "CREDIT-LINKED NOTE" => "54",
            "OTHER STRUCTURED NOTE" => "59",
            _ => "21"
        };

    /// <summary>
    /// The three callable subtypes map to "Issuer call", for example "perpetual / hybrid callable
    /// bond". Only "Putable bond" maps to "Investor put", and everything else, including null,
    /// gives "None".
    /// </summary>
    public static string DefaultOptionType(string subtype)
        => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CALLABLE BOND" or "STEP-UP CALLABLE BOND" or "PERPETUAL / HYBRID CALLABLE BOND" => "Issuer call",
            "PUTABLE BOND" => "Investor put",
            _ => "None"
        };

    /// <summary>
    /// Convertible bonds and capital-protected equity-linked notes give "Equity", and credit-linked
    /// notes give "Credit". "Other structured note" and all other input give "None".
    /// </summary>
    public static string DefaultUnderlyingRiskType(string subtype)
        => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "CONVERTIBLE BOND" or "CAPITAL-PROTECTED EQUITY-LINKED NOTE" => "Equity",
            "CREDIT-LINKED NOTE" => "Credit",
            _ => "None"
        };

    /// <summary>
    /// Trims the input but does not change its case, since the codes are digits. Matching is on
    /// exact text, so "021" or an empty or null code returns the prompt to choose a classification.
    /// </summary>
    public static string CicDescription(string cicCode)
        => (cicCode ?? string.Empty).Trim() switch
        {
            "21" => "CIC 21 — common corporate bond; callable/putable optionality alone does not make the instrument a CIC 5 structured note.",
            "22" => "CIC 22 — convertible corporate bond, convertible by the holder into issuer equity or equivalent cash value.",
            "25" => "CIC 25 — hybrid corporate bond with debt/equity-like features that is not holder-convertible.",
            "26" => "CIC 26 — common covered corporate bond.",
            "27" => "CIC 27 — covered corporate bond subject to specific law / special public supervision.",
            "28" => "CIC 28 — subordinated corporate bond.",
            "29" => "CIC 29 — other corporate bond not classified in CIC 21–28.",
            "51" => "CIC 51 — structured note mainly exposed to equity risk.",
            "52" => "CIC 52 — structured note mainly exposed to interest-rate risk.",
            "53" => "CIC 53 — structured note mainly exposed to currency / FX risk.",
            "54" => "CIC 54 — structured note mainly exposed to credit risk.",
            "55" => "CIC 55 — structured note mainly exposed to real-estate risk.",
            "59" => "CIC 59 — other structured note.",
            _ => "Select the reporting classification separately from the economic subtype."
        };
}
