/*
 * Plain data types for concentration (counterparty) risk inputs: a fixed set of exposure-type
 * labels, one record per counterparty exposure, and run-wide settings for the significance
 * threshold and pre-diversification charges. Exposure records default to the receivable/deposit
 * type and to complete, and keep amounts and charges as plain doubles. The settings keep
 * threshold, total assets and charges nullable, so a value that was never supplied stays distinct
 * from an entered zero.
 */
using System.Collections.Generic;

namespace MimeNo.Models;

public static class IcsConcentrationExposureTypes
{
    /// <summary>
    /// Several constants share one declaration; their values are the display labels stored in
    /// ExposureType, and the securities-financing label is the short form "SFT", not a spelled-out
    /// name.
    /// </summary>
    public const string Derivative = "Derivative", SecuritiesFinancing = "SFT", Reinsurance = "Reinsurance";
    public const string GuaranteeCommitment = "Guarantee / commitment", ReceivableDepositOther = "Receivable / deposit / other";
    public const string PropertyIndirect = "Indirect property", FundStructuredLookThrough = "Fund / structured look-through";
    /// <summary>
    /// The array fixes the order of the seven labels; a new constant is not listed here unless it
    /// is added to this array by hand.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[] { Derivative, SecuritiesFinancing, Reinsurance, GuaranteeCommitment, ReceivableDepositOther, PropertyIndirect, FundStructuredLookThrough };
}

/// <summary>One activity-based counterparty exposure. Material property-owning entities, structured-product
/// look-through and over-7.5% funds are allocated separately to the property/equity perimeter.</summary>
public sealed class IcsConcentrationExposureInput
{
    public string RecordId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A record created without a type falls into the receivable/deposit/other category, not into
    /// an empty string.
    /// </summary>
    public string ExposureType { get; set; } = IcsConcentrationExposureTypes.ReceivableDepositOther;
    public string ConnectedCounterpartyGroup { get; set; } = string.Empty;
    public double NetExposureAmount { get; set; }
    public bool IsRealEstate { get; set; }
    public string PropertyGroup { get; set; } = string.Empty;
    public bool IsNationalGovernment { get; set; }
    public bool IsCentralCounterparty { get; set; }
    public bool IsPolicyholderFlowThroughExcluded { get; set; }
    public double EquityChargeBeforeDiversification { get; set; }
    public double CreditChargeBeforeDiversification { get; set; }
    public bool UseNativeCredit { get; set; }
    /// <summary>
    /// Defaults to true, so a new record counts as complete unless it is explicitly flagged
    /// otherwise.
    /// </summary>
    public bool IsComplete { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>Significance denominator/threshold. Assumptions and listed-derivative margin are confirmed here; the
/// single-name/equity-group charges come from the configured 99.5 single-asset factors.</summary>
public sealed class IcsConcentrationSettingsInput
{
    /// <summary>
    /// These four settings are nullable, so null means not supplied while 0 is a real entered
    /// value.
    /// </summary>
    public double? ExposureThreshold { get; set; }
    public double? TotalNetInvestmentAssets { get; set; }
    public double? EquityChargeBeforeDiversification { get; set; }
    public double? CreditChargeBeforeDiversification { get; set; }
    /// <summary>
    /// Defaults to false, leaving the explicit threshold and totals above as the values in effect
    /// until this is switched on.
    /// </summary>
    public bool DeriveFromPortfolio { get; set; }
    public bool IsComplete { get; set; } = true;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
