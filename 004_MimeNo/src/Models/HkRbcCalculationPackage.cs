/*
 * Bundles one Hong Kong RBC run: a single HkRbcSummary of totals and settings, plus one list of
 * rows for each kind of detail (assets, liabilities, derivatives, securities financing, parts,
 * market and life risks, lines, catastrophes, currency positions, and the Canada-typed rows).
 * Every collection starts as an empty list and the summary starts as a new object. A freshly built
 * package therefore has no null members and reports Calculated false with the switched-off status
 * text. The summary exposes computed display properties that read its own fields. Which values are
 * shown depends on Calculated and on whether the ratios are finite.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MimeNo.Models;

public sealed class HkRbcCalculationPackage
{
    /// <summary>
    /// Created with the package, so readers can use Summary.StatusText and the Display properties
    /// before any calculation has filled them in.
    /// </summary>
    public HkRbcSummary Summary { get; set; } = new();
    public List<HkRbcAssetChargeResult> Assets { get; set; } = new();
    public List<HkRbcLiabilityChargeResult> Liabilities { get; set; } = new();
    public List<HkRbcDerivativeChargeResult> Derivatives { get; set; } = new();
    public List<HkRbcSftChargeResult> SecuritiesFinancingTransactions { get; set; } = new();
    public List<HkRbcPartResult> Parts { get; set; } = new();
    public List<HkRbcMarketRiskResult> MarketRisks { get; set; } = new();
    public List<HkRbcLifeRiskResult> LifeRisks { get; set; } = new();
    public List<HkRbcLineResult> Lines { get; set; } = new();
    public List<HkRbcCatastropheResult> Catastrophes { get; set; } = new();
    public List<HkRbcCurrencyPositionResult> CurrencyPositions { get; set; } = new();
    /// <summary>
    /// This list and the three below use the Canada-prefixed row and status types rather than
    /// HkRbc-specific ones.
    /// </summary>
    public List<CanadaComponentResult> Components { get; set; } = new();
    public List<CanadaCapitalLineResult> CapitalLines { get; set; } = new();
    public List<CanadaCoverageIssue> CoverageIssues { get; set; } = new();
    public List<CanadaFactorUsed> Factors { get; set; } = new();
}

/// <summary>
/// Holds the scalar results of one run, in groups: the settings and the source of each chosen
/// setting, the market-risk parts, the life-risk parts, the general-insurance and catastrophe
/// parts, the aggregation from undiversified modules to the prescribed and minimum capital amounts,
/// and the capital base with its tiers and ratios. The Expected values are nullable and sit beside
/// the computed PCA, capital base and solvency ratio.
/// </summary>
public sealed class HkRbcSummary
{
    /// <summary>
    /// Gates DisplayPca and DisplayCapitalBase. While it is false, both return null even if
    /// PrescribedCapitalAmount or CapitalBase hold numbers.
    /// </summary>
    public bool Calculated { get; set; }
    /// <summary>
    /// The default text describes the off state, so a summary that is never filled in reads as
    /// switched off. The Status enum starts at its default value.
    /// </summary>
    public string StatusText { get; set; } = "Hong Kong RBC is switched off.";
    public CanadaCalculationStatus Status { get; set; }

    public string EntityName { get; set; } = string.Empty;
    public string CompanyType { get; set; } = string.Empty;
    public string CompanyTypeSource { get; set; } = string.Empty;
    /// <summary>
    /// The only string here with a non-empty default; every other text field starts as an empty
    /// string.
    /// </summary>
    public string HomeCurrency { get; set; } = "HKD";
    public string RulesBasis { get; set; } = string.Empty;
    public string RulesBasisSource { get; set; } = string.Empty;
    public string CurrentEstimateBasis { get; set; } = string.Empty;
    public string InterestRateDirection { get; set; } = string.Empty;
    public string MarketMatrix { get; set; } = string.Empty;
    public string InterestRateCurves { get; set; } = string.Empty;
    public string CreditSpreadMethod { get; set; } = string.Empty;
    public string LifeRiskSource { get; set; } = string.Empty;
    public string LapseComponent { get; set; } = string.Empty;
    public string MorbidityCategory4Stress { get; set; } = string.Empty;
    public string NaturalCatastropheSource { get; set; } = string.Empty;
    public string MortgageInsuranceSource { get; set; } = string.Empty;
    public string LacCapSource { get; set; } = string.Empty;
    public string TransitionalSource { get; set; } = string.Empty;
    public int PartCount { get; set; }

    public double InterestRateUp { get; set; }
    public double InterestRateDown { get; set; }
    public double InterestRateRisk { get; set; }
    public double CreditSpreadRisk { get; set; }
    public double EquityRisk { get; set; }
    public double EquityInfrastructureRisk { get; set; }
    public double EquityOtherRisk { get; set; }
    public double PropertyRisk { get; set; }
    public double CurrencyRisk { get; set; }
    public double MarketRiskUndiversified { get; set; }
    public double MarketRiskBeforeTransitional { get; set; }
    public double TransitionalReduction { get; set; }
    public double MarketRisk { get; set; }

    public double Mortality { get; set; }
    public double Longevity { get; set; }
    public double LifeCatastrophe { get; set; }
    public double Morbidity { get; set; }
    public double Lapse { get; set; }
    public double Expense { get; set; }
    public double LifeRiskUndiversified { get; set; }
    public double LifeRisk { get; set; }
    public string InterventionLevel { get; set; } = string.Empty;
    public double LapseLevelTrend { get; set; }
    public double LapseMass { get; set; }
    public double MorbidityCategory4Inception { get; set; }
    public double MorbidityCategory4Recovery { get; set; }

    public double PremiumRisk { get; set; }
    public double ReserveRisk { get; set; }
    public double PremiumReserveRisk { get; set; }
    public double NaturalCatastrophe { get; set; }
    public double ManMadeNonSystemic { get; set; }
    public double ManMadeSystemic { get; set; }
    public double CatastropheRisk { get; set; }
    public double CatastropheRecoveriesDefault { get; set; }
    public double GeneralOtherThanMortgage { get; set; }
    public double MortgageInsuranceRisk { get; set; }
    public double GeneralInsuranceRisk { get; set; }
    public double CounterpartyDefaultRisk { get; set; }
    public double OtherRisk { get; set; }

    public double ModulesUndiversified { get; set; }
    public double Diversification { get; set; }
    public double DiversifiedRiskCapital { get; set; }
    public double OperationalRisk { get; set; }
    public bool OperationalRiskCapped { get; set; }
    public double PcaWithoutLac { get; set; }
    public double PcaWithLac { get; set; }
    public double LossAbsorbingCapacity { get; set; }
    /// <summary>
    /// Nullable, so the absence of a cap is kept apart from a cap of zero. LacCapAdjustment is a
    /// plain double and starts at 0.
    /// </summary>
    public double? LacCap { get; set; }
    public double LacCapAdjustment { get; set; }
    public double PcaBeforeTax { get; set; }
    public double? EffectiveTaxRate { get; set; }
    public double TaxAdjustment { get; set; }
    public double OtherPcaAdjustment { get; set; }
    public double PrescribedCapitalAmount { get; set; }
    public double PcaBeforeTransitional { get; set; }
    public double? TransitionalPercentage { get; set; }
    public double MinimumCapitalAmount { get; set; }
    public double MinimumCapitalFloor { get; set; }
    public double MoceLongTerm { get; set; }
    public double MoceGeneral { get; set; }
    public double Moce { get; set; }

    public double NetAssets { get; set; }
    public double ValuationAdjustment { get; set; }
    public double Deductions { get; set; }
    public double UnlimitedTier1 { get; set; }
    public double LimitedTier1Instruments { get; set; }
    public double LimitedTier1 { get; set; }
    public double LimitedTier1Excess { get; set; }
    public double Tier2BeforeLimit { get; set; }
    public double Tier2Limit { get; set; }
    public double Tier2 { get; set; }
    public double CapitalBase { get; set; }
    /// <summary>
    /// Null when no ratio was set. Together with non-finite values, this drives the "N/A" in
    /// SolvencyRatioDisplay.
    /// </summary>
    public double? SolvencyRatio { get; set; }
    public double? MinimumCapitalRatio { get; set; }
    public double Surplus { get; set; }
    public bool MeetsPca { get; set; }
    public bool MeetsMca { get; set; }
    public bool MeetsMinimumCapital { get; set; }
    public double? ExpectedPca { get; set; }
    public double? ExpectedCapitalBase { get; set; }
    public double? ExpectedSolvencyRatio { get; set; }

    /// <summary>
    /// Formats the ratio as a percentage with one decimal in the current culture, so 1.5 shows as
    /// 150.0% under en-US. Null, NaN and either infinity all show "N/A", for example a ratio
    /// produced by dividing by a zero amount.
    /// </summary>
    public string SolvencyRatioDisplay =>
        SolvencyRatio is double ratio && double.IsFinite(ratio)
            ? ratio.ToString("P1", CultureInfo.CurrentCulture)
            : "N/A";
    /// <summary>
    /// Follows the same rule as SolvencyRatioDisplay: a finite value is formatted with P1 in the
    /// current culture, and null or non-finite values show "N/A".
    /// </summary>
    public string MinimumCapitalRatioDisplay =>
        MinimumCapitalRatio is double ratio && double.IsFinite(ratio)
            ? ratio.ToString("P1", CultureInfo.CurrentCulture)
            : "N/A";
    public string ComplianceAssessment { get; set; } = string.Empty;
    public string ReconciliationStatus { get; set; } = string.Empty;
    /// <summary>
    /// Returns null while Calculated is false. A stale or default PrescribedCapitalAmount of 0 is
    /// therefore not shown as a real result.
    /// </summary>
    public double? DisplayPca => Calculated ? PrescribedCapitalAmount : null;
    public double? DisplayCapitalBase => Calculated ? CapitalBase : null;
}

/// <summary>
/// The breakdown for one part. It holds per-module amounts, their diversification, operational and
/// other risk, the PCA with and without loss-absorbing capacity, and the part's assets and
/// liabilities. It also carries an Order value, a restriction flag and a note.
/// </summary>
public sealed class HkRbcPartResult
{
    public int Order { get; set; }
    public string Part { get; set; } = string.Empty;
    public bool IsRestricted { get; set; }
    public string Note { get; set; } = string.Empty;

    public double MarketRisk { get; set; }
    public double LifeRisk { get; set; }
    public double GeneralInsuranceRisk { get; set; }
    public double CounterpartyDefaultRisk { get; set; }
    public double Undiversified { get; set; }
    public double Diversification { get; set; }
    public double Diversified { get; set; }
    public double OperationalRisk { get; set; }
    public bool OperationalRiskCapped { get; set; }
    public double OtherRisk { get; set; }

    public double Pca { get; set; }
    public double PcaWithoutLac { get; set; }
    public double LossAbsorbingCapacity { get; set; }
    public double? LacCap { get; set; }
    public double LacCapAdjustment { get; set; }
    public double Assets { get; set; }
    public double Liabilities { get; set; }
}

/// <summary>
/// One market-risk row for a part, risk and direction. It holds the asset and liability changes,
/// the loss both without and with loss-absorbing capacity, a flag for use in aggregation, and a
/// note.
/// </summary>
public sealed class HkRbcMarketRiskResult
{
    public int Order { get; set; }
    public string Part { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public double AssetChange { get; set; }
    public double LiabilityChange { get; set; }
    public double LossWithoutLac { get; set; }
    public double Loss { get; set; }
    public bool UsedInAggregation { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One life-risk row for a part. It holds the amount without and with loss-absorbing capacity and
/// an integer block count.
/// </summary>
public sealed class HkRbcLifeRiskResult
{
    public int Order { get; set; }
    public string Part { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public double AmountWithoutLac { get; set; }
    public double Amount { get; set; }
    public int Blocks { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One general-insurance line for a part. It holds premium and reserve volumes and factors, the
/// resulting risks, the catastrophe amount with its correlation, a combined figure and a block
/// count.
/// </summary>
public sealed class HkRbcLineResult
{
    public int Order { get; set; }
    public string Part { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public double PremiumVolume { get; set; }
    public double ReserveVolume { get; set; }
    public double PremiumFactor { get; set; }
    public double ReserveFactor { get; set; }
    public double PremiumRisk { get; set; }
    public double ReserveRisk { get; set; }
    public double Correlation { get; set; }
    public double CatastropheRisk { get; set; }
    public double CatastropheCorrelation { get; set; }
    public double Combined { get; set; }
    public int Blocks { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One catastrophe row for a region and peril. It holds the exposure and factor, the gross loss,
/// recoveries and net loss, and a basis label.
/// </summary>
public sealed class HkRbcCatastropheResult
{
    public int Order { get; set; }
    public string Region { get; set; } = string.Empty;
    public string Peril { get; set; } = string.Empty;
    public double Exposure { get; set; }
    public double Factor { get; set; }
    public double GrossLoss { get; set; }
    public double Recoveries { get; set; }
    public double NetLoss { get; set; }
    public string Basis { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One currency position for a part. It carries assets, liabilities and derivatives, the net and
/// insurer net positions both with and without loss-absorbing capacity, and the chosen stress with
/// its sign, factor and resulting charges.
/// </summary>
public sealed class HkRbcCurrencyPositionResult
{
    /// <summary>
    /// These labels are meant to be stored in Stress. Being const, they are copied into calling
    /// code at compile time, so changing their text requires rebuilding every assembly that uses
    /// them.
    /// </summary>
    public const string StressFall = "Currency falls (insurer net long)";
    public const string StressRise = "Currency rises (insurer net short)";

    public string Part { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double Assets { get; set; }
    public double Liabilities { get; set; }
    public double Derivatives { get; set; }
    public double NetPosition { get; set; }
    public double NetPositionWithoutLac { get; set; }
    public double InsurerNetPosition { get; set; }
    public double InsurerNetPositionWithoutLac { get; set; }
    public string Stress { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0, while Factor and the charges start at 0.
    /// </summary>
    public double StressSign { get; set; } = 1.0;
    public double Factor { get; set; }
    public double Charge { get; set; }
    public double ChargeWithoutLac { get; set; }
}
