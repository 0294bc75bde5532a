/*
 * Holds the settings, exposure rows, credit factors and correlations given to a Bermuda capital
 * computation, and the result objects it returns. The types carry data only and have no methods,
 * so how the values are combined happens elsewhere. Most strings start empty and every list starts
 * empty, so consumers can read them without null checks. Optional amounts are nullable, so a value
 * left unset stays distinct from an explicit zero.
 */
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>
/// Run settings. All the Calculate flags default to false, so nothing is computed unless enabled,
/// while the rates and limits come with non-zero defaults.
/// </summary>
public sealed class BermudaCapitalSettingsInput
{
    public bool CalculateCreditRisk { get; set; }
    /// <summary>
    /// One of only two switches here that default to true; the other is UseSbaBel.
    /// </summary>
    public bool CreditRiskIncludesUnclassifiedAssets { get; set; } = true;
    public bool CalculateOperationalRisk { get; set; }
    /// <summary>
    /// Held as a fraction, so the default 0.10 is ten percent.
    /// </summary>
    public double OperationalRiskPercentage { get; set; } = 0.10;
    /// <summary>
    /// Nullable, so "not supplied" is kept apart from a charge of zero; LcatSource records where a
    /// supplied value came from.
    /// </summary>
    public double? LcatCharge { get; set; }
    public string LcatSource { get; set; } = string.Empty;
    public bool CalculateEcr { get; set; }
    /// <summary>
    /// Both the adjustment and the minimum margin are nullable, so leaving them unset is distinct
    /// from supplying zero.
    /// </summary>
    public double? BscrAdjustment { get; set; }
    public double? MinimumSolvencyMargin { get; set; }
    public double? MsmTotalAssets { get; set; }
    /// <summary>
    /// These minimum-margin parameters default to a floor of 8,000,000, a 0.02 rate, a 500,000,000
    /// threshold and a lower 0.015 rate, and each can be overridden per run.
    /// </summary>
    public double MsmFloor { get; set; } = 8_000_000.0;
    public double MsmAssetRate { get; set; } = 0.02;
    public double MsmAssetThreshold { get; set; } = 500_000_000.0;
    public double MsmAssetRateAboveThreshold { get; set; } = 0.015;
    public double MsmEcrShare { get; set; } = 0.25;
    /// <summary>
    /// Same 1.20 default as TclMultiplier on the result type.
    /// </summary>
    public double TclMultiplier { get; set; } = 1.20;
    public bool CalculateEbs { get; set; }
    public bool UseSbaBel { get; set; } = true;
    public bool RiskMarginOnBscr { get; set; }
    public bool RiskMarginExcludesMarketRisk { get; set; }
    /// <summary>
    /// Default cost of capital 0.06 and run-off rate 0.10, both held as fractions like the other
    /// rates here.
    /// </summary>
    public double RiskMarginCostOfCapital { get; set; } = 0.06;
    public double RiskMarginRunoffRate { get; set; } = 0.10;
    public bool ApplyTiering { get; set; }
    /// <summary>
    /// Tier amounts are nullable, so a tier left out is distinguishable from a tier of zero.
    /// </summary>
    public double? Tier1Capital { get; set; }
    public double? Tier2Capital { get; set; }
    public double? Tier3Capital { get; set; }
    /// <summary>
    /// The default Tier 1 minimum (0.60) and the Tier 2 and 3 maximum (0.40) add up to exactly 1.0.
    /// </summary>
    public double Tier1MinimumShare { get; set; } = 0.60;
    public double Tier3MaximumShare { get; set; } = 0.15;
    public double Tier2And3MaximumShare { get; set; } = 0.40;
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// One counterparty exposure row. Rating, exposure and collateral are nullable, so a row can arrive
/// only partly filled.
/// </summary>
public sealed class BermudaCounterpartyExposureInput
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public string DerivativeId { get; set; } = string.Empty;
    public int? BscrRating { get; set; }
    public double? Exposure { get; set; }
    public double? Collateral { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Unlike every other string in these inputs, Category defaults to "*" rather than to an empty
/// string.
/// </summary>
public sealed class BermudaCreditFactorInput
{
    public string Category { get; set; } = "*";
    public int BscrRating { get; set; }
    public double Factor { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// One correlation value for the pair named by First and Second.
/// </summary>
public sealed class BermudaBscrCorrelationInput
{
    public string First { get; set; } = string.Empty;
    public string Second { get; set; } = string.Empty;
    public double Correlation { get; set; }
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// A resolved exposure row. Rating, amounts and factor are non-nullable here, and FactorIsDefault
/// flags whether the factor came from a default rather than a matching input.
/// </summary>
public sealed class BermudaCreditExposureResult
{
    public string Id { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public int BscrRating { get; set; }
    public double Exposure { get; set; }
    public double Collateral { get; set; }
    public double NetExposure { get; set; }
    public double Factor { get; set; }
    public bool FactorIsDefault { get; set; }
    public double Charge { get; set; }
}

/// <summary>
/// Amount is a plain double, so the Calculated flag is what separates a computed zero from a
/// component that was not computed.
/// </summary>
public sealed class BermudaBscrComponentResult
{
    public string Name { get; set; } = string.Empty;
    public double Amount { get; set; }
    public bool Calculated { get; set; }
    public string Note { get; set; } = string.Empty;
}

public sealed class BermudaBscrCorrelationTerm
{
    public string First { get; set; } = string.Empty;
    public string Second { get; set; } = string.Empty;
    public double Correlation { get; set; }
}

/// <summary>
/// One row per projected year, with its capital, discount rate, discount factor and contribution.
/// </summary>
public sealed class BermudaRiskMarginRow
{
    public int Year { get; set; }
    public double ProjectedCapital { get; set; }
    public double DiscountRate { get; set; }
    public double DiscountFactor { get; set; }
    public double Contribution { get; set; }
}

/// <summary>
/// A fresh instance reads as not applied: the status text says no run, the FX rate is a neutral
/// 1.0, Converted is false, and the note holds a prompt.
/// </summary>
public sealed class BermudaSbaLinkResult
{
    public bool Applied { get; set; }
    public string Status { get; set; } = "No SBA run";
    public double? SbaBaseRequiredAssets { get; set; }
    public double? SbaWorstRequiredAssets { get; set; }
    public string SbaValuationDate { get; set; } = string.Empty;
    public string SbaCurrency { get; set; } = string.Empty;
    public double FxRate { get; set; } = 1.0;
    public bool Converted { get; set; }
    public List<string> LiabilityIds { get; set; } = new List<string>();
    public string Note { get; set; } =
        "Run a converged SBA calculation on the Bermuda SBA tab to show the SBA figures.";
}

/// <summary>
/// Results of a run. The share and percentage fields have no initialisers, so they stay 0 until
/// set, unlike the matching inputs; only TclMultiplier repeats its 1.20 default.
/// </summary>
public sealed class BermudaCapitalResult
{
    public bool CreditRiskCalculated { get; set; }
    public double? CreditRisk { get; set; }
    public bool CreditFactorsUseDefaults { get; set; }
    public bool BscrCalculated { get; set; }
    public double? BasicBscr { get; set; }
    public bool OperationalRiskCalculated { get; set; }
    public double OperationalRiskPercentage { get; set; }
    public double? OperationalRisk { get; set; }
    public double? LcatCharge { get; set; }
    public double? BscrAdjustment { get; set; }
    public double? Bscr { get; set; }
    public double? BscrExcludingMarketRisk { get; set; }
    public bool EcrCalculated { get; set; }
    public bool MsmSupplied { get; set; }
    public double? MsmTotalAssets { get; set; }
    public double MsmFloor { get; set; }
    public double? MsmAssetTerm { get; set; }
    public double? MsmBeforeEcrShare { get; set; }
    public double MsmEcrShare { get; set; }
    public double? MinimumSolvencyMargin { get; set; }
    public double? CalculatedEcr { get; set; }
    public double? EcrForCoverage { get; set; }
    public double? TargetCapitalLevel { get; set; }
    public string EcrForCoverageBasis { get; set; } = string.Empty;
    public double TclMultiplier { get; set; } = 1.20;
    public double? EcrCoverageRatio { get; set; }
    public double? TclCoverageRatio { get; set; }
    public bool EbsCalculated { get; set; }
    public double? EbsAssets { get; set; }
    public double? StandardBel { get; set; }
    public double? SbaLiabilitiesStandardBel { get; set; }
    public double? SbaBel { get; set; }
    public bool SbaBelApplied { get; set; }
    public double? EbsBestEstimate { get; set; }
    public double? EbsOtherLiabilities { get; set; }
    public double? RiskMarginCapital { get; set; }
    public string RiskMarginCapitalBasis { get; set; } = string.Empty;
    public double RiskMarginCostOfCapital { get; set; }
    public double RiskMarginRunoffRate { get; set; }
    public string RiskMarginDiscountCurve { get; set; } = string.Empty;
    public double? RiskMarginPresentValue { get; set; }
    public double? RiskMargin { get; set; }
    public double? EbsLiabilities { get; set; }
    public double? EbsAvailableCapital { get; set; }
    public bool TieringApplied { get; set; }
    public bool Tier1Supplied { get; set; }
    public bool TiersAssumed { get; set; }
    public double? Tier1 { get; set; }
    public double? Tier2 { get; set; }
    public double? Tier3 { get; set; }
    public double Tier1MinimumShare { get; set; }
    public double Tier3MaximumShare { get; set; }
    public double Tier2And3MaximumShare { get; set; }
    public double? Tier3Eligible { get; set; }
    public double? Tier2And3Eligible { get; set; }
    public double? TieredEligibleCapital { get; set; }
    /// <summary>
    /// Nullable bool, so it can also be left as neither met nor unmet.
    /// </summary>
    public bool? Tier1MinimumMet { get; set; }
    public bool AnyModuleEnabled { get; set; }
    /// <summary>
    /// All result lists start empty and non-null.
    /// </summary>
    public List<BermudaCreditExposureResult> CreditExposures { get; set; } =
        new List<BermudaCreditExposureResult>();
    public List<BermudaBscrComponentResult> Components { get; set; } =
        new List<BermudaBscrComponentResult>();
    public List<BermudaBscrCorrelationTerm> CorrelationTerms { get; set; } =
        new List<BermudaBscrCorrelationTerm>();
    public List<BermudaRiskMarginRow> RiskMarginRows { get; set; } =
        new List<BermudaRiskMarginRow>();
    public List<string> Notes { get; set; } = new List<string>();
    /// <summary>
    /// Validation notes are kept in a separate list from the general Notes.
    /// </summary>
    public List<string> ValidationNotes { get; set; } = new List<string>();
}
