using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class IcsAssetClassificationInput
{
    public string AssetId { get; set; } = string.Empty;
    /// <summary>1 AAA/Aaa ... 6 CCC-or-lower; 0 explicitly marks a deliberately unrated exposure.</summary>
    public int? RatingCategory { get; set; }
    public string CreditExposureClass { get; set; } = string.Empty;
    public string EquitySegment { get; set; } = string.Empty;
    public string EquityCategory { get; set; } = string.Empty;
    public string EquityListingMarket { get; set; } = string.Empty;
    public string InfrastructureEquityEvidence { get; set; } = string.Empty;
    /// <summary>
    /// Default state is not in default; only an explicit true marks the exposure as defaulted.
    /// </summary>
    public bool InDefault { get; set; }
    /// <summary>
    /// Defaults to true, so an asset contributes to spread unless the input explicitly opts it out.
    /// </summary>
    public bool SpreadContributing { get; set; } = true;
    /// <summary>
    /// Null means no spread was supplied and is kept apart from an explicit zero spread.
    /// </summary>
    public double? NonDefaultSpread { get; set; }
    public string ConnectedCounterpartyGroup { get; set; } = string.Empty;
    /// <summary>Finite maturity in years for a DMTM bond / bond-like mitigation. Infinite equity and missing values remain explicit.</summary>
    public double? MaturityYears { get; set; }
    /// <summary>Current evidenced worst status: Performing, Delinquent/in arrears, Foreclosure or Non-performing.</summary>
    public string MortgagePerformanceStatus { get; set; } = string.Empty;
    public double? MortgageLoanToValue { get; set; }
    public double? MortgageDebtServiceCoverageRatio { get; set; }
    /// <summary>
    /// Null means the data is unknown; false is a positive statement that repayment does not depend
    /// on property income.
    /// </summary>
    public bool? MortgageRepaymentDependsOnPropertyIncome { get; set; }
    public bool? MortgageRatedCommercial { get; set; }
    /// <summary>Approved VM-MR11 mapping: Normalised Regular or Foreclosed Regular. Auto maps a foreclosure status accordingly.</summary>
    public string MortgageBorrowerExposureClass { get; set; } = string.Empty;
    public string MortgageDataAvailabilityNote { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false, so net-of-provisions status must be affirmatively confirmed per asset.
    /// </summary>
    public bool MortgageExposureNetOfProvisionsConfirmed { get; set; }
    public string MortgageSource { get; set; } = string.Empty;
    public double? CreditExposureAmount { get; set; }
    public double? CreditOriginalMaturityMonths { get; set; }
    /// <summary>Required before a same-genus EBA-authorised/regulated bank claim may use the Art 171(3) flow-through zero.</summary>
    public bool CreditBankRegulationConfirmed { get; set; }
    /// <summary>Policyholder/unit-linked BEL pass-through, point (f). Both the flag and complete evidence are required.</summary>
    public bool ConcentrationFlowThroughExcluded { get; set; }
    public double? ConcentrationLiabilityOffset { get; set; }
    public string ConcentrationPropertyGroup { get; set; } = string.Empty;
    public string ConcentrationNettingMitigationEvidence { get; set; } = string.Empty;
    public double? NeutralAdjustedDampener { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;

    // -------- Equity index inputs --------

    public double? EquityCurrentIndex { get; set; }
    /// <summary>Three-year average of the same index/yield basis as EquityCurrentIndex</summary>
    public double? EquityThreeYearAverageIndex { get; set; }
    public double? EquityVolatilityCharge { get; set; }
    /// <summary>Confirms the SCR asset stands for the complete legal-entity gross investment; required before a fund group can use ≥10%.</summary>
    public bool FundGrossConcentrationConfirmed { get; set; }

    // -------- CIU/structured-security look-through inputs --------
    public string EconomicTreatment { get; set; } = "Auto";
    public string EconomicTreatmentEvidence { get; set; } = string.Empty;
    public double? EquityExposure { get; set; }
    public double? RealEstateExposure { get; set; }
    public double? ConcentrationExposureAmount { get; set; }

    /// <summary>
    /// Every field is a string, bool, int, double or nullable of these, so this shallow clone gives
    /// a fully independent copy. Any reference-type field added later would be shared between the
    /// copies.
    /// </summary>
    internal IcsAssetClassificationInput Copy() => (IcsAssetClassificationInput)MemberwiseClone();
}

public static class IcsEquitySegments
{
    public const string None = "None";
    public const string DevelopedListed = "Developed listed";
    public const string DevelopedInfrastructure = "Developed infrastructure";
    public const string EmergingListed = "Emerging listed";
    public const string EmergingInfrastructure = "Emerging infrastructure";
    public const string HybridDebtPreference = "Hybrid debt / preference shares";
    public const string Other = "Other";
    /// <summary>
    /// Lists every segment constant in a fixed order, including None and Other. A new segment
    /// constant must also be added here to appear in the list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        None, DevelopedListed, DevelopedInfrastructure, EmergingListed, EmergingInfrastructure,
        HybridDebtPreference, Other
    };
}
