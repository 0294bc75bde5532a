/*
 * Holds per-item capital results for liabilities, derivatives and securities financing
 * transactions. SgRbcLiabilityChargeResult covers life and general insurance fields in one shape,
 * so for a given liability only some of them apply. The derivative and transaction rows carry
 * exposure, collateral, default factor and charge figures plus interest change effects. All are
 * plain settable data with no derived members.
 */
namespace MimeNo.Models
{
    public sealed class SgRbcLiabilityChargeResult
    {
        public string LiabilityId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Insurance liability", so a row whose kind is never set carries that text
        /// for anything reading it.
        /// </summary>
        public string LiabilityKind { get; set; } = "Insurance liability";
        public string LiabilityClass { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public string InsuranceFund { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string Business { get; set; } = string.Empty;
        public string Line { get; set; } = string.Empty;
        public string Component { get; set; } = string.Empty;
        public string VolatilityCategory { get; set; } = string.Empty;

        public double BestEstimate { get; set; }
        /// <summary>
        /// Nullable, so a liability with no ceded share given stays null rather than reading as
        /// zero cession.
        /// </summary>
        public double? CededShare { get; set; }
        public double PolicyBestEstimate { get; set; }
        public double NetBestEstimate { get; set; }
        public double Pad { get; set; }
        public double PolicyLiability { get; set; }
        public double ReinsurersShare { get; set; }
        public string ClassSource { get; set; } = string.Empty;
        public string PadSource { get; set; } = string.Empty;

        /// <summary>
        /// The matching adjustment, illiquidity and discount inputs are nullable, so values not
        /// worked out stay null. IpSource, DiscountRateSource and ModelScaleNote carry text on
        /// where the figures came from.
        /// </summary>
        public double? MatchingAdjustment { get; set; }
        public bool IpEligible { get; set; }
        public double? LiabilityDuration { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        public double? MaPrime { get; set; }
        public double MaPrimeChange { get; set; }
        public double? DiscountRate { get; set; }
        public double? ModelScale { get; set; }
        public double? ModelPresentValue { get; set; }
        public double? MinimumConditionLiability { get; set; }
        public string IpSource { get; set; } = string.Empty;
        public string DiscountRateSource { get; set; } = string.Empty;
        public string ModelScaleNote { get; set; } = string.Empty;

        public double NonGuaranteedBenefits { get; set; }
        public string LiabilityBasis { get; set; } = string.Empty;

        public bool GroupBusiness { get; set; }
        public double Mortality { get; set; }
        public double Longevity { get; set; }
        public double Disability { get; set; }
        public double DreadDisease { get; set; }
        public double OtherInsuredEvents { get; set; }
        public double Catastrophe { get; set; }
        public double Expense { get; set; }
        /// <summary>
        /// Lapse up, lapse down and mass lapse are kept as separate amounts next to Lapse and
        /// LapseDirection; this class does not derive Lapse from the three.
        /// </summary>
        public double LapseUp { get; set; }
        public double LapseDown { get; set; }
        public double MassLapse { get; set; }
        public double Lapse { get; set; }
        public double ConversionOfOptions { get; set; }
        public double LifeRiskUndiversified { get; set; }
        public double NegativeReserveAllowance { get; set; }
        public string MassLapseSource { get; set; } = string.Empty;
        public string LapseDirection { get; set; } = string.Empty;
        public string MorbidityRisk { get; set; } = string.Empty;

        /// <summary>
        /// General insurance fields: reserves, premium and claim liabilities, the last two
        /// twelve-month spans of gross premium, and the reinsurance factor and adjustment.
        /// </summary>
        public double UnexpiredRiskReserve { get; set; }
        public double UnearnedPremiumReserve { get; set; }
        public double PremiumLiability { get; set; }
        public double ClaimLiabilities { get; set; }
        public double GrossPremium12m { get; set; }
        public double GrossPremiumPrior12m { get; set; }
        public double GrossPolicyLiability { get; set; }
        public double? ReinsuranceFactor { get; set; }
        public double ReinsuranceAdjustment { get; set; }
        public string GeneralSource { get; set; } = string.Empty;
        public string PremiumSource { get; set; } = string.Empty;
        public string ReinsurerClass { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Complete", so a row reads as complete until the calculation sets another
        /// status.
        /// </summary>
        public string Status { get; set; } = "Complete";
        public string CoverageNote { get; set; } = string.Empty;
    }

    /// <summary>
    /// One derivative position. CreditExposureFactor and DefaultFactor are nullable, so a missing
    /// factor stays null. Exposure and DefaultCharge are stored values and are not derived here
    /// from MarketValue, Notional and Collateral.
    /// </summary>
    public sealed class SgRbcDerivativeChargeResult
    {
        public string DerivativeId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DerivativeType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string CounterpartyClass { get; set; } = string.Empty;
        public string ClassSource { get; set; } = string.Empty;

        public double MarketValue { get; set; }
        public double Notional { get; set; }
        public double? CreditExposureFactor { get; set; }
        public double Collateral { get; set; }
        public double Exposure { get; set; }
        public double? DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }

        /// <summary>
        /// Equity sensitivity and its loss, alongside nullable interest changes that stay null when
        /// not worked out.
        /// </summary>
        public double EquityDelta { get; set; }
        public double EquityLoss { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// One securities financing transaction. GrossExposure, Collateral and NetExposure are set
    /// independently, and nothing here enforces a relation between them. DefaultFactor, unlike the
    /// derivative row's, is a plain double defaulting to 0.
    /// </summary>
    public sealed class SgRbcSftChargeResult
    {
        public string TransactionId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public string Counterparty { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string CounterpartyClass { get; set; } = string.Empty;
        public string ClassSource { get; set; } = string.Empty;
        public double AssetValue { get; set; }
        public double LiabilityValue { get; set; }
        public double GrossExposure { get; set; }
        public double Collateral { get; set; }
        public double NetExposure { get; set; }
        public double DefaultFactor { get; set; }
        public double DefaultCharge { get; set; }
        public double? InterestUpChange { get; set; }
        public double? InterestDownChange { get; set; }
        public string Note { get; set; } = string.Empty;
    }
}
