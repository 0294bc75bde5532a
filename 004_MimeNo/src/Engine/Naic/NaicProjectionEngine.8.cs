using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    private readonly partial struct ProjectedTacBridge : IEquatable<ProjectedTacBridge>
    {
        public override int GetHashCode()
        {
            // Uses EqualityComparer<double>.Default rather than ==, so NaN equals NaN and Equals
            // stays consistent with GetHashCode for bridges carrying NaN figures.
            var comparer = EqualityComparer<double>.Default;
            int hash = comparer.GetHashCode(oab);
            // Multiply-and-add over the six fields in a fixed order; the constant may overflow and
            // wrap, which is harmless in the default unchecked context but would throw if built as
            // checked.
            hash = hash * -1521134295 + comparer.GetHashCode(oac);
            hash = hash * -1521134295 + comparer.GetHashCode(oad);
            hash = hash * -1521134295 + comparer.GetHashCode(oae);
            hash = hash * -1521134295 + comparer.GetHashCode(oaf);
            hash = hash * -1521134295 + comparer.GetHashCode(oag);
            return hash;
        }

        public override bool Equals(object? obj) => obj is ProjectedTacBridge other && Equals(other);

        /// <summary>
        /// Compares the same six fields as GetHashCode; adding a field to one without the other
        /// breaks hashing in dictionaries and sets.
        /// </summary>
        public bool Equals(ProjectedTacBridge other)
        {
            var comparer = EqualityComparer<double>.Default;
            return comparer.Equals(oab, other.oab)
                && comparer.Equals(oac, other.oac)
                && comparer.Equals(oad, other.oad)
                && comparer.Equals(oae, other.oae)
                && comparer.Equals(oaf, other.oaf)
                && comparer.Equals(oag, other.oag);
        }

        /// <summary>
        /// Lets callers write var (tac, sensitivity, exDta, capital, other, rounding) = bridge; the
        /// out order is the positional contract, so reordering silently swaps values at every call
        /// site.
        /// </summary>
        public void Deconstruct(
            out double TotalAdjustedCapital,
            out double SensitivityTotalAdjustedCapital,
            out double TotalAdjustedCapitalExcludingDeferredTaxAssets,
            out double CapitalAndSurplusContribution,
            out double OtherAdjustmentsContribution,
            out double RoundingContribution)
        {
            TotalAdjustedCapital = this.TotalAdjustedCapital;
            SensitivityTotalAdjustedCapital = this.SensitivityTotalAdjustedCapital;
            TotalAdjustedCapitalExcludingDeferredTaxAssets = this.TotalAdjustedCapitalExcludingDeferredTaxAssets;
            CapitalAndSurplusContribution = this.CapitalAndSurplusContribution;
            OtherAdjustmentsContribution = this.OtherAdjustmentsContribution;
            RoundingContribution = this.RoundingContribution;
        }
    }

    /// <summary>
    /// Life cases carry extra same-source TAC figures and a primary security shortfall that the
    /// property-casualty and health cases lack.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct LifeProjectionCompanyRecords(
        double PrimarySecurityShortfall,
        double SubsidiaryC4aOffset,
        double SameSourceTotalAdjustedCapital,
        double SameSourceSensitivityTotalAdjustedCapital,
        double SameSourceTotalAdjustedCapitalExcludingDeferredTaxAssets,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct PcProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    /// <summary>
    /// Same shape as the property-casualty record but kept a separate type, so a health case cannot
    /// be passed where a property-casualty case is expected.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct HealthProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly partial record struct ProjectionConstants(
        double OperationalRisk = 0.0,
        double PrimarySecurityMultiplier = 0.0,
        double AuthorizedControlLevel = 0.0,
        double MandatoryControlLevel = 0.0,
        double RegulatoryActionLevel = 0.0,
        double CompanyActionLevel = 0.0,
        double TrendApplicability = 0.0,
        double TrendTrigger = 0.0,
        double DividendCredit = 0.0,
        double CapitalNoteLimit = 0.0);
}
