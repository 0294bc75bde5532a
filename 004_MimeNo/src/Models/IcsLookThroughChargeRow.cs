/*
 * Holds one underlying holding seen through a wrapper asset, identified by both IDs and a weight.
 * It carries the interest, NDSR, equity, real-estate, credit and concentration results, each with
 * its own status. Signed losses are kept as plain doubles, while the reference values that may be
 * missing are nullable. EquityCharge is not stored; it is added from its level and volatility
 * parts.
 */
namespace MimeNo.Models;

public sealed class IcsLookThroughChargeRow
{
    public string WrapperAssetId { get; set; } = string.Empty;
    public string UnderlyingAssetId { get; set; } = string.Empty;
    public double Weight { get; set; }
    public string UnderlyingName { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double ReferenceBaseValue { get; set; }
    public double Exposure { get; set; }
    public double Scale { get; set; }
    public bool InterestAvailable { get; set; }
    public bool InterestUsesApproximation { get; set; }
    public string InterestPricingMethod { get; set; } = string.Empty;
    public double? ReferenceInterestModelBaseValue { get; set; }
    public double? ReferenceInterestMeanReversionValue { get; set; }
    public double? ReferenceInterestUpValue { get; set; }
    public double? ReferenceInterestDownValue { get; set; }
    public double? ReferenceInterestPricingSpread { get; set; }
    public double InterestMeanReversionSignedLoss { get; set; }
    public double InterestUpSignedLoss { get; set; }
    public double InterestDownSignedLoss { get; set; }
    public double? NdsrUpSignedLoss { get; set; }
    public double? NdsrDownSignedLoss { get; set; }
    public string NdsrPricingMethod { get; set; } = string.Empty;
    public IcsCalculationStatus NdsrStatus { get; set; }
    /// <summary>
    /// Defaults to the text "None", not an empty string.
    /// </summary>
    public string EquitySegment { get; set; } = "None";
    public double EquityNad { get; set; }
    public double EquityLevelCharge { get; set; }
    public double EquityVolatilityCharge { get; set; }
    /// <summary>
    /// Recomputed on each read. A level charge of 3 and a volatility charge of 2 give 5.
    /// </summary>
    public double EquityCharge => EquityLevelCharge + EquityVolatilityCharge;
    public double RealEstateCharge { get; set; }
    /// <summary>
    /// Nullable, unlike CreditCharge, so a missing credit exposure is distinct from zero.
    /// </summary>
    public double? CreditExposure { get; set; }
    public string CreditFactorReference { get; set; } = string.Empty;
    public double? CreditFactor { get; set; }
    public double CreditCharge { get; set; }
    public bool IsNationalGovernment { get; set; }
    public bool IsRealEstate { get; set; }
    public string ConnectedGroup { get; set; } = string.Empty;
    public string PropertyGroup { get; set; } = string.Empty;
    public double ConcentrationAllocation { get; set; }
    public IcsCalculationStatus InterestStatus { get; set; }
    public IcsCalculationStatus EquityStatus { get; set; }
    public IcsCalculationStatus RealEstateStatus { get; set; }
    public IcsCalculationStatus CreditStatus { get; set; }
    public IcsCalculationStatus ConcentrationStatus { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
