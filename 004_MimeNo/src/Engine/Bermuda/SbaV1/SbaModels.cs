/*
 * Mostly plain property bags for a JSON-serialisable input bundle and for per-date ledger, asset
 * and allocation rows, plus a set of liquidity section labels. Only a few members contain logic:
 * two label classifiers, a computed net outgo, the shared serializer options, and two copy
 * helpers. Every collection and most strings start with a value rather than null. As a result,
 * properties missing from the JSON keep their initialiser defaults. The copy helpers list each
 * property by hand. Any property added to SbaInput or SbaAsset must also be added to its copy
 * helper, or copies will silently fall back to the default.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Engine.Bermuda.SbaV1;

/// <summary>
/// Section and ratio labels kept as constants so that every comparison against a section name uses
/// the same literal text.
/// </summary>
public static class LiquidityTerms
{
    public const string OperatingSources = "Operating Inflows (sources of liquidity)";
    public const string InvestingSources = "Investing Inflows (sources of liquidity)";
    public const string TotalSources = "Total Sources of Liquidity";
    public const string OperatingUses = "Operating Outflows (uses of liquidity)";
    public const string InvestingUses = "Investing Outflows (uses of liquidity)";
    public const string TotalUses = "Total Uses of Liquidity";
    public const string Ratios = "Liquidity Ratios";
    public const string GrossInflows = "Gross Inflows";
    public const string GrossOutflows = "Gross Outflows";
    public const string CashflowRatio = "Cashflow Ratio (Gross Outflows ÷ Gross Inflows)";
    public const string CoverageRatio = "Liquidity Coverage (Gross Inflows ÷ Gross Outflows)";

    /// <summary>
    /// Ordinal, case-sensitive match against exactly two labels. TotalSources, the ratio labels and
    /// any other text, including differently cased or trimmed variants, return false.
    /// </summary>
    public static bool IsSourceSection(string section)
    {
        return section == OperatingSources
               || section == InvestingSources;
    }

    /// <summary>
    /// Mirrors IsSourceSection for the two outflow labels. A section is never both a source and a
    /// use. A total or ratio label is neither.
    /// </summary>
    public static bool IsUseSection(string section)
    {
        return section == OperatingUses
               || section == InvestingUses;
    }
}
/// <summary>
/// Root of a deserialized run. The JSON options below read names case-insensitively, and each list
/// starts empty, so an absent array arrives as an empty list.
/// </summary>
public sealed class SbaInput
{
    public string ValuationDate { get; set; } = "";
    public SbaSettings Settings { get; set; } = new();
    public List<SbaPool> Pools { get; set; } = [];
    public List<string> Scenarios { get; set; } = [];
    public List<SbaAsset> Assets { get; set; } = [];
    public List<SbaAllocationTarget> AllocationTargets { get; set; } = [];
    public List<SbaLiability> Liabilities { get; set; } = [];
    public List<SbaHedgeEvent> Hedges { get; set; } = [];
    public List<SbaCurve> Curves { get; set; } = [];
    public List<SbaShock> Shocks { get; set; } = [];
    public List<SbaFxRate> FxRates { get; set; } = [];
    public List<SbaCreditCostRate> CreditCostRates { get; set; } = [];
    public List<SbaLiquidityHaircut> LiquidityHaircuts { get; set; } = [];
    public List<SbaLapseProfileInput> LapseProfile { get; set; } = [];
    public List<SbaAnalysisOfChangeInput> AnalysisOfChange { get; set; } = [];
    public List<SbaGovernanceEvidence> GovernanceEvidence { get; set; } = [];
    public List<SbaScenarioCurve> BscrShockCurves { get; set; } = [];

    /// <summary>
    /// Builds a shallow copy that swaps in new curve and asset lists. Settings and every other list
    /// are shared by reference with this instance, so mutating them through either object affects
    /// both. BscrShockCurves is reset to an empty list rather than copied. Any code reading that
    /// property from a copy therefore sees no scenario curves.
    /// </summary>
    internal SbaInput With(List<SbaCurve> curves, List<SbaAsset> assets) => new()
    {
        ValuationDate = ValuationDate,
        Settings = Settings,
        Pools = Pools,
        Scenarios = Scenarios,
        Assets = assets,
        AllocationTargets = AllocationTargets,
        Liabilities = Liabilities,
        Hedges = Hedges,
        Curves = curves,
        Shocks = Shocks,
        FxRates = FxRates,
        CreditCostRates = CreditCostRates,
        LiquidityHaircuts = LiquidityHaircuts,
        LapseProfile = LapseProfile,
        AnalysisOfChange = AnalysisOfChange,
        GovernanceEvidence = GovernanceEvidence,
        BscrShockCurves = []
    };

    /// <summary>
    /// One shared options instance. It writes camelCase, indented output and matches incoming names
    /// regardless of case. System.Text.Json locks an options object once it has been used, so
    /// changing its properties after a first serialize or deserialize throws.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
/// <summary>
/// Per-scenario, per-currency curve whose nodes are raw double arrays. Nothing here checks the
/// array length or ordering.
/// </summary>
public sealed class SbaScenarioCurve
{
    public string Scenario { get; set; } = "";
    public string Currency { get; set; } = "";
    /// <summary>
    /// Each node is a separate array; the model itself enforces no pairing or sort order.
    /// </summary>
    public List<double[]> Nodes { get; set; } = [];
}
/// <summary>
/// Run settings. Each initialiser is the value used whenever the JSON omits that property. A
/// boolean left out, such as RunBscrShockSensitivity, is false.
/// </summary>
public sealed class SbaSettings
{
    public string ReportingCurrency { get; set; } = "";
    public string Reinvestment { get; set; } = "Cash only";
    public string SaleOrder { get; set; } = "Shortest maturity first";
    public int RebalanceFrequencyMonths { get; set; } = 12;
    public double RebalanceToleranceBp { get; set; } = 25;
    public string BratedorInterpolation { get; set; } = "Linear";
    public string CreditCostMode { get; set; } = "Explicit tables";
    public string CreditCostMethod { get; set; } = "Cumulative cashflow haircut";
    public double FallbackRate { get; set; } = 0.03;
    public double AnnualCreditLossBp { get; set; } = 10;
    public double SaleCostBp { get; set; } = 5;
    /// <summary>
    /// The two scenario names default to literal identifiers. Nothing here checks that they appear
    /// in SbaInput.Scenarios.
    /// </summary>
    public string LiquidityFastScenario { get; set; } = "SBA_1";
    public string LiquiditySlowScenario { get; set; } = "SBA_2";
    /// <summary>
    /// Absolute and relative tolerances, iteration caps and the asset ceiling are plain numbers
    /// here. No range check is applied in this class.
    /// </summary>
    public double AbsoluteTolerance { get; set; } = 1.0;
    public double RelativeTolerance { get; set; } = 1e-8;
    public double MaxInitialAssets { get; set; } = 1e16;
    public int MaxIterations { get; set; } = 128;
    public int MaxBracketIterations { get; set; } = 64;
    public bool RunBscrShockSensitivity { get; set; }
}
public sealed class SbaPool
{
    public string Id { get; set; } = "";
    public string Currency { get; set; } = "";
}
/// <summary>
/// One dated flow line shared by assets and liabilities. Scenario defaults to "*" when not given.
/// </summary>
public sealed class SbaCashflow
{
    public string Date { get; set; } = "";
    /// <summary>
    /// Anything other than the default "*" is stored as given; this class does no matching on it.
    /// </summary>
    public string Scenario { get; set; } = "*";
    public double Amount { get; set; }
    public double Interest { get; set; }
    public double Principal { get; set; }
    public double Prepayment { get; set; }
    public double CallRedemption { get; set; }
    public double Recovery { get; set; }
    public double Fees { get; set; }
    public double Benefits { get; set; }
    public double Premiums { get; set; }
    public double Expenses { get; set; }
    public double ReinsuranceIn { get; set; }
    public double ReinsuranceOut { get; set; }
    public double AccrualYears { get; set; }
    public string AccrualStart { get; set; } = "";
    public double FloatingNotional { get; set; }
    /// <summary>
    /// Computed from the liability fields and ignored by the serializer, so it is never written out
    /// and any value in input JSON is dropped.
    /// </summary>
    [JsonIgnore]
    public double NetOutgo => Benefits - Premiums + Expenses - ReinsuranceIn + ReinsuranceOut;
}
public sealed class SbaAsset
{
    public string Id { get; set; } = "";
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Kind { get; set; } = "Bond";
    public string AssetClass { get; set; } = "";
    public string AllocationBucket { get; set; } = "Fixed income";
    public string CashflowMethod { get; set; } = "Generated contractual terms";
    public string OptionAssumption { get; set; } = "No exercise before maturity";
    public double MarketValue { get; set; }
    public string CreditCostTable { get; set; } = "";
    public string CreditCostFloorTable { get; set; } = "";
    public int CreditRating { get; set; }
    public double AdditionalDefaultCostPct { get; set; }
    public double AdditionalDowngradeCostPct { get; set; }
    /// <summary>
    /// Defaults to 100 rather than 0 when the property is absent from input.
    /// </summary>
    public double DowngradePhaseInPct { get; set; } = 100;
    public bool CreditCostExempt { get; set; }
    public string CreditCostExemptReason { get; set; } = "";
    public string CreditApprovalReference { get; set; } = "";
    public string LiquidityBucket { get; set; } = "";
    public bool Sellable { get; set; }
    public bool IsFloating { get; set; }
    /// <summary>
    /// Nullable, so an absent fixing stays distinguishable from an entered zero.
    /// </summary>
    public double? CurrentIndexFixing { get; set; }
    public List<SbaCashflow> Cashflows { get; set; } = [];

    /// <summary>
    /// Copy that differs only in MarketValue. Cashflows is the same list object as the source's, so
    /// changes to the flows show up in both assets.
    /// </summary>
    internal SbaAsset WithMarketValue(double marketValue) => new()
    {
        Id = Id,
        Pool = Pool,
        Currency = Currency,
        Kind = Kind,
        AssetClass = AssetClass,
        AllocationBucket = AllocationBucket,
        CashflowMethod = CashflowMethod,
        OptionAssumption = OptionAssumption,
        MarketValue = marketValue,
        CreditCostTable = CreditCostTable,
        CreditCostFloorTable = CreditCostFloorTable,
        CreditRating = CreditRating,
        AdditionalDefaultCostPct = AdditionalDefaultCostPct,
        AdditionalDowngradeCostPct = AdditionalDowngradeCostPct,
        DowngradePhaseInPct = DowngradePhaseInPct,
        CreditCostExempt = CreditCostExempt,
        CreditCostExemptReason = CreditCostExemptReason,
        CreditApprovalReference = CreditApprovalReference,
        LiquidityBucket = LiquidityBucket,
        Sellable = Sellable,
        IsFloating = IsFloating,
        CurrentIndexFixing = CurrentIndexFixing,
        Cashflows = Cashflows
    };
}
/// <summary>
/// One row of a credit cost table, keyed by table id, asset type, rating and tenor year. Enabled is
/// true unless the input sets it false.
/// </summary>
public sealed class SbaCreditCostRate
{
    public string TableId { get; set; } = "";
    public string AssetType { get; set; } = "";
    public int Rating { get; set; }
    public int TenorYear { get; set; }
    public double AnnualCostPct { get; set; }
    public string Source { get; set; } = "BMA";
    public string Component { get; set; } = "Default";
    public bool Enabled { get; set; } = true;
    public string ApprovalReference { get; set; } = "";
    public string Rationale { get; set; } = "";
}
/// <summary>
/// Scenario-specific or "*" FX rate for one currency pair and year.
/// </summary>
public sealed class SbaFxRate
{
    public string Scenario { get; set; } = "*";
    public string Currency { get; set; } = "";
    public string ReportingCurrency { get; set; } = "";
    public double Year { get; set; }
    public double Rate { get; set; }
    public string Source { get; set; } = "";
}
/// <summary>
/// Weight for one bucket of one pool at one year. Weights are not normalised or validated here.
/// </summary>
public sealed class SbaAllocationTarget
{
    public string Pool { get; set; } = "";
    public double Year { get; set; }
    public string Bucket { get; set; } = "";
    public double Weight { get; set; }
}
public sealed class SbaLiability
{
    public string Id { get; set; } = "";
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public List<SbaCashflow> Cashflows { get; set; } = [];
}
/// <summary>
/// Scenario defaults to "*" as on cashflows.
/// </summary>
public sealed class SbaHedgeEvent
{
    public string Id { get; set; } = "";
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Scenario { get; set; } = "*";
    public string Date { get; set; } = "";
    public string ValuationMethod { get; set; } = "Entered scenario projection";
    public double Settlement { get; set; }
    public double Fee { get; set; }
    /// <summary>
    /// The two balances are nullable, keeping "not supplied" apart from an entered zero balance.
    /// </summary>
    public double? CollateralBalance { get; set; }
    public double? InitialMarginBalance { get; set; }
    public double CounterpartyDefaultLoss { get; set; }
    public string ApprovalReference { get; set; } = "";
}
public sealed class SbaCurve
{
    public string Currency { get; set; } = "";
    public List<double[]> Nodes { get; set; } = [];
}
public sealed class SbaShock
{
    public string Scenario { get; set; } = "";
    public double Year { get; set; }
    public List<double[]> Nodes { get; set; } = [];
}
/// <summary>
/// Enabled defaults to true, so a haircut row counts as active unless the input turns it off.
/// </summary>
public sealed class SbaLiquidityHaircut
{
    public string Bucket { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public double OneWeekPct { get; set; }
    /// <summary>
    /// The three horizon percentages are independent values; nothing here requires them to rise or
    /// fall with horizon.
    /// </summary>
    public double ThreeMonthPct { get; set; }
    public double OneYearPct { get; set; }
    public bool AffiliateRelated { get; set; }
    public string Rationale { get; set; } = "";
    public string ApprovalReference { get; set; } = "";
}
public sealed class SbaLapseProfileInput
{
    public string Region { get; set; } = "";
    public string BscrCategory { get; set; } = "";
    public string Product { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public double ThreeTimesBaseLapsePct { get; set; }
    /// <summary>
    /// Null means no floor was entered, which differs from a floor of zero.
    /// </summary>
    public double? BmaFloor { get; set; }
    public double SbaBelWeight { get; set; }
    public double CurrentStandardApproachBel { get; set; }
    public double PriorSbaBel { get; set; }
    public double PriorStandardApproachBel { get; set; }
    public double AccountValue { get; set; }
    public double CashSurrenderValue { get; set; }
    public double RequiredCapitalWithoutManagementActions { get; set; }
    public double RequiredCapitalWithManagementActions { get; set; }
    public double PriorYearLapsePayments { get; set; }
    public double CurrentYearLapsePayments { get; set; }
    public double TimeRestraintNormalDays { get; set; }
    public double TimeRestraintStressedDays { get; set; }
    public string EvidenceReference { get; set; } = "";
}
/// <summary>
/// One analysis-of-change step. BelAfterStep, Change and ImpliedSbaSpread are nullable, so a step
/// can carry either figure or neither.
/// </summary>
public sealed class SbaAnalysisOfChangeInput
{
    public int Step { get; set; }
    public string Pool { get; set; } = "";
    public string Description { get; set; } = "";
    public double? BelAfterStep { get; set; }
    public string Method { get; set; } = "Model run";
    public double? Change { get; set; }
    public string Comment { get; set; } = "";
    /// <summary>
    /// Steps default to enabled, as with the other evidence-style rows.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public double? ImpliedSbaSpread { get; set; }
}
/// <summary>
/// Governance record whose status fields start as "Draft" and "Not complete" when omitted. Dates
/// are kept as unparsed strings.
/// </summary>
public sealed class SbaGovernanceEvidence
{
    public string EvidenceId { get; set; } = "";
    public string Area { get; set; } = "";
    public string Owner { get; set; } = "";
    public string ControlFunctionReviewer { get; set; } = "";
    public string ApprovalStatus { get; set; } = "Draft";
    public string ApprovalDate { get; set; } = "";
    public string BoardOrCommittee { get; set; } = "";
    public bool BmaApprovalRequired { get; set; }
    public string BmaApprovalReference { get; set; } = "";
    public string AttestationStatus { get; set; } = "Not complete";
    public string EvidenceReference { get; set; } = "";
    public string NextReviewDate { get; set; } = "";
    public string Notes { get; set; } = "";
}
/// <summary>
/// Positional record, so two sales with the same id, units, proceeds and purpose compare equal.
/// Purpose is "Funding" unless another value is passed.
/// </summary>
public sealed record SbaSale(
    string AssetId,
    double Units,
    double GrossProceeds,
    string Purpose = "Funding");
/// <summary>
/// Per-date cash ledger. All amounts start at zero and Sales starts empty; FundingFailure is false
/// until set.
/// </summary>
public sealed class SbaLedgerRow
{
    public string Date { get; set; } = "";
    public double OpeningCash { get; set; }
    public double CashInterest { get; set; }
    public double AssetReceipts { get; set; }
    /// <summary>
    /// Holds receipts before any credit haircut. The three haircut fields that follow carry each
    /// part of the difference separately.
    /// </summary>
    public double AssetReceiptsBeforeCreditCost { get; set; }
    public double DefaultCostCashflowHaircut { get; set; }
    public double DowngradeCostCashflowHaircut { get; set; }
    public double AdditionalCreditCostCashflowHaircut { get; set; }
    public double LiabilityBenefits { get; set; }
    public double LiabilityPremiums { get; set; }
    public double LiabilityExpenses { get; set; }
    public double LiabilityReinsuranceIn { get; set; }
    public double LiabilityReinsuranceOut { get; set; }
    public double LiabilityNetOutgo { get; set; }
    public double HedgeSettlement { get; set; }
    public double HedgeFee { get; set; }
    public double CounterpartyDefaultLoss { get; set; }
    public double CollateralChange { get; set; }
    public double RestrictedCollateral { get; set; }
    public double GrossAssetSales { get; set; }
    public double FundingGrossAssetSales { get; set; }
    /// <summary>
    /// Funding and rebalance sales are held alongside the combined GrossAssetSales; this class does
    /// not enforce that they sum to it.
    /// </summary>
    public double RebalanceGrossAssetSales { get; set; }
    public double RebalancePurchases { get; set; }
    public double SaleCosts { get; set; }
    public double EndingCash { get; set; }
    /// <summary>
    /// Individual sales for the date, each a value-equal SbaSale record.
    /// </summary>
    public List<SbaSale> Sales { get; set; } = [];
    public double CreditUnitsLost { get; set; }
    public bool FundingFailure { get; set; }
}
/// <summary>
/// Per-date, per-asset row combining unit movements with credit cost rates and haircuts. It
/// contains no logic.
/// </summary>
public sealed class SbaAssetProjectionRow
{
    public string Date { get; set; } = "";
    public string AssetId { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Kind { get; set; } = "";
    public string CreditCostTable { get; set; } = "";
    public int CreditRating { get; set; }
    public double FxRate { get; set; }
    public double OpeningUnits { get; set; }
    public double CreditUnitsLost { get; set; }
    public double OfficialDefaultCostPct { get; set; }
    public double OfficialDowngradeCostPct { get; set; }
    public double AdditionalDefaultCostPct { get; set; }
    public double AdditionalDowngradeCostPct { get; set; }
    public double EffectiveAnnualCreditCostPct { get; set; }
    /// <summary>
    /// Stored as given; nothing here links it to the annual rate or the haircut amounts.
    /// </summary>
    public double CumulativeCreditHaircutPct { get; set; }
    public double ContractualReceiptBeforeCreditCost { get; set; }
    public double ContractualReceipt { get; set; }
    public double DefaultCostCashflowHaircut { get; set; }
    public double DowngradeCostCashflowHaircut { get; set; }
    public double AdditionalCreditCostCashflowHaircut { get; set; }
    public double FundingUnitsSold { get; set; }
    public double RebalanceUnitsSold { get; set; }
    public double UnitsPurchased { get; set; }
    /// <summary>
    /// Units are tracked apart from value. ClosingMarketValue is stored independently rather than
    /// derived here from ClosingUnits and ModelPrice.
    /// </summary>
    public double ClosingUnits { get; set; }
    public double ModelPrice { get; set; }
    public double ClosingMarketValue { get; set; }
}
/// <summary>
/// Per-date, per-bucket allocation row with weights before and after trading.
/// </summary>
public sealed class SbaAllocationProjectionRow
{
    public string Date { get; set; } = "";
    public string Bucket { get; set; } = "";
    public double TargetWeight { get; set; }
    public double PreTradeValue { get; set; }
    public double PreTradeWeight { get; set; }
    public double GrossSales { get; set; }
    public double Purchases { get; set; }
    public double PostTradeValue { get; set; }
    public double PostTradeWeight { get; set; }
    /// <summary>
    /// Separate field that is not derived from the target weight or the post-trade value within
    /// this class.
    /// </summary>
    public double UnavailableTargetValue { get; set; }
}
