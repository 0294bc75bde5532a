/*
 * Holds the results of a minimum capital requirement calculation, split into non-life segment rows
 * and life technical provision components. It also holds the tiering of own funds and their
 * eligibility against SCR and MCR. The classes only store values; TierTotal is the one derived
 * member.
 */
using System.Collections.Generic;

namespace MimeNo.Models
{
    public sealed class McrNonLifeSegmentRow
    {
        public string Segment { get; set; } = string.Empty;
        public double TechnicalProvisions { get; set; }
        public double WrittenPremiums { get; set; }
        public double TechnicalProvisionFactor { get; set; }
        public double PremiumFactor { get; set; }
        /// <summary>
        /// Flags that the row's factors were overridden; the two factor fields do not record which
        /// values they replaced.
        /// </summary>
        public bool FactorsOverridden { get; set; }
        public double Charge { get; set; }
    }

    public sealed class MinimumCapitalRequirementResult
    {
        public bool Calculated { get; set; }
        public string Status { get; set; } = string.Empty;
        public double NonLifeLinear { get; set; }
        /// <summary>
        /// Starts empty, so a result with no non-life segments can still be enumerated.
        /// </summary>
        public List<McrNonLifeSegmentRow> NonLifeSegments { get; set; } = new List<McrNonLifeSegmentRow>();
        public double LifeGuaranteedBenefitsTp { get; set; }
        public double LifeFutureDiscretionaryBenefitsTp { get; set; }
        public double LifeIndexAndUnitLinkedTp { get; set; }
        public double LifeOtherTp { get; set; }
        public double LifeCapitalAtRisk { get; set; }
        public double LifeLinear { get; set; }
        public double LinearMcr { get; set; }
        public double Scr { get; set; }
        public double CorridorFloor { get; set; }
        public double CorridorCap { get; set; }
        public double CombinedMcr { get; set; }
        /// <summary>
        /// Nullable, so a missing absolute floor stays null, while Mcr, a plain double, always
        /// holds a number.
        /// </summary>
        public double? AbsoluteFloor { get; set; }
        public string AbsoluteFloorSource { get; set; } = string.Empty;
        public double Mcr { get; set; }
    }

    public sealed class OwnFundsTieringResult
    {
        public bool Applied { get; set; }
        public string Status { get; set; } = string.Empty;
        public double OwnFunds { get; set; }
        public double Tier1Unrestricted { get; set; }
        public bool Tier1UnrestrictedDerived { get; set; }
        public double Tier1Restricted { get; set; }
        public double Tier2 { get; set; }
        public double Tier3 { get; set; }
        /// <summary>
        /// Summed on each read from the four tier amounts, so 60 + 10 + 20 + 5 gives 95.
        /// ReconciliationDifference is stored separately and is not computed from this total here.
        /// </summary>
        public double TierTotal => Tier1Unrestricted + Tier1Restricted + Tier2 + Tier3;
        public double ReconciliationDifference { get; set; }
        public double EligibleRestrictedTier1 { get; set; }
        public double RestrictedTier1AsTier2 { get; set; }
        public double Tier1 { get; set; }
        public double Tier2WithExcessRestricted { get; set; }
        public double Scr { get; set; }
        public double EligibleTier2Scr { get; set; }
        public double EligibleTier3Scr { get; set; }
        public double EligibleOwnFundsScr { get; set; }
        public bool Tier1MinimumMetScr { get; set; }
        /// <summary>
        /// Nullable, unlike Scr, so an MCR that was not supplied stays null while Scr defaults to
        /// 0.
        /// </summary>
        public double? Mcr { get; set; }
        public double EligibleTier2Mcr { get; set; }
        public double EligibleOwnFundsMcr { get; set; }
        public bool Tier1MinimumMetMcr { get; set; }
    }
}
