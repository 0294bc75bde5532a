/*
 * Defines the vocabulary and records for auditing external credit ratings: a fixed set of rating
 * kinds, an audit row per supplied rating, a resolution that gathers those rows with the single
 * category chosen for an asset, and a record pairing a category with two CDR band texts.
 */
using System.Collections.Generic;

namespace MimeNo.Models
{
    /// <summary>
    /// External-agency rating categories.
    /// </summary>
    public static class IcsRatingKinds
    {
        public const string Unspecified = "Unspecified";
        public const string Issue = "Issue-specific";
        public const string Issuer = "Issuer";
        public const string FinancialStrength = "Financial strength";
        /// <summary>
        /// Lists the four kinds in a fixed order with Unspecified first, for callers that need the
        /// full set, such as a selection list.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = [Unspecified, Issue, Issuer, FinancialStrength];
    }

    /// <summary>Per-rating audit row.</summary>
    public sealed class IcsRatingAuditRow
    {
        public string AssetId { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public string Agency { get; set; } = string.Empty;
        public string Rating { get; set; } = string.Empty;
        public string MappingMethod { get; set; } = string.Empty;
        public string RatingKind { get; set; } = string.Empty;
        public bool ShortTerm { get; set; }
        public string HistoryBand { get; set; } = string.Empty;
        public string CdrBand { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so a rating with no supplied CDR or history figure stays distinct from one with
        /// a value of zero.
        /// </summary>
        public double? AverageThreeYearCdr { get; set; }
        public double? PublishedHistoryYears { get; set; }
        public int? MappedCategory { get; set; }
        /// <summary>
        /// Renders a mapped category with an "RC" prefix, so 3 shows as "RC3"; a null category
        /// shows "Not mapped".
        /// </summary>
        public string MappedCategoryDisplay => MappedCategory is int category ? $"RC{category}" : "Not mapped";
        public bool IncludedInSelection { get; set; }
        public string SelectionRole { get; set; } = string.Empty;
        public bool AgencyEligibilityConfirmed { get; set; }
        public bool RatingUseConfirmed { get; set; }
        public bool InvestmentGradeTransferConfirmed { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string EvidenceSource { get; set; } = string.Empty;
    }

    /// <summary>Resolution of an asset's supplied ratings to an ICS rating category.</summary>
    public sealed class IcsRatingResolution
    {
        /// <summary>
        /// Null when no category could be resolved from the supplied ratings.
        /// </summary>
        public int? Category { get; set; }
        public bool HasIssues { get; set; }
        public bool HasCdrInputs { get; set; }
        public string Note { get; set; } = string.Empty;
        /// <summary>
        /// Holds one audit row per assessed rating; rows with IncludedInSelection false stay listed
        /// next to the ones that were selected.
        /// </summary>
        public List<IcsRatingAuditRow> Assessments { get; set; } = [];
    }

    /// <summary>CDR band mapping to rating category.</summary>
    public sealed record IcsCdrBandRow(int Category, string Over20Years, string SevenTo20Years);
}
