/*
 * Holds one liability's computed row. It carries the classification into part, business, class,
 * line and component, with the class's source. It also holds the estimates before and after the
 * ceded share, the interest-rate and matching-adjustment sensitivities, and discount-rate and
 * model-scaling values. The rest covers the life-risk amounts by risk, the premium and reserve
 * volumes for general business, and the reinsurance asset with its default charge. The nullable
 * fields can be left unset, which is distinct from zero.
 */
namespace MimeNo.Models;

public sealed class HkRbcLiabilityChargeResult
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Insurance liability", so a row whose kind is never assigned carries that label
    /// rather than an empty string.
    /// </summary>
    public string LiabilityKind { get; set; } = "Insurance liability";
    public string LiabilityClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Part { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    public string ClassSource { get; set; } = string.Empty;
    public double BestEstimate { get; set; }
    /// <summary>
    /// Nullable; a null ceded share is distinct from a share of 0.
    /// </summary>
    public double? CededShare { get; set; }
    public double CurrentEstimate { get; set; }
    public double NetCurrentEstimate { get; set; }
    public double? MatchingAdjustment { get; set; }
    public double? LiabilityDuration { get; set; }
    public double Moce { get; set; }
    public string MoceSource { get; set; } = string.Empty;
    public double? InterestUpChange { get; set; }
    public double? InterestDownChange { get; set; }
    public string DiscountRateSource { get; set; } = string.Empty;
    public double? DiscountRate { get; set; }
    public double? ModelScale { get; set; }
    public double? ModelPresentValue { get; set; }
    public string ModelScaleNote { get; set; } = string.Empty;
    public double MaSpreadChange { get; set; }
    public double MaEquityChange { get; set; }
    public bool GroupBusiness { get; set; }
    public double Mortality { get; set; }
    public double Longevity { get; set; }
    public double LifeCatastrophe { get; set; }
    public double Morbidity { get; set; }
    public double LapseUp { get; set; }
    public double LapseDown { get; set; }
    public string LapseDirection { get; set; } = string.Empty;
    public double MassLapse { get; set; }
    public string MorbidityCategory { get; set; } = string.Empty;
    public double Lapse { get; set; }
    public double Expense { get; set; }
    public string ExpenseRegion { get; set; } = string.Empty;
    public double FdbAbsorption { get; set; }
    public double FutureDiscretionaryBenefits { get; set; }
    public double LifeRiskUndiversified { get; set; }
    public double PremiumVolume { get; set; }
    public double ReserveVolume { get; set; }
    public string PremiumVolumeSource { get; set; } = string.Empty;
    public double GrossPremium12m { get; set; }
    public string PremiumSource { get; set; } = string.Empty;
    public double AverageLiability { get; set; }
    public double ReinsuranceAsset { get; set; }
    public double? ReinsuranceDefaultFactor { get; set; }
    public double ReinsuranceDefaultCharge { get; set; }
    /// <summary>
    /// Starts as "Complete". A row counts as complete unless code assigns another status.
    /// </summary>
    public string Status { get; set; } = "Complete";
    public string CoverageNote { get; set; } = string.Empty;
}
