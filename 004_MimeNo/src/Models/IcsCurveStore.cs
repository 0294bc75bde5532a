using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// NotCalculated is the default value.
/// </summary>
public enum IcsCalculationStatus { NotCalculated, Partial, Complete, NotApplicable, RequiresReview, Overridden, Unverified, NotImplemented }

/// <summary>Issue purpose for the ICS curve generator.</summary>
public enum IcsIssuePurpose
{
    /// <summary>Something the user must act on before model points can be derived.</summary>
    ActionRequired,
    /// <summary>An approximation the user should be aware of, but which wasn't blocked.</summary>
    ModelNote,
    /// <summary>A healthy status line.</summary>
    StatusSummary,
    /// <summary>Local coverage detail.</summary>
    CoverageDetail
}

/// <summary>
/// Stored as text, so these literals must match saved data.
/// </summary>
public static class IcsEquityMarketClasses
{
    public const string Developed = "Developed";
    public const string Emerging = "Emerging";
}

/// <summary>
/// Liability is the default assignment target.
/// </summary>
public enum IcsLiabilityAssignmentTarget { Liability, HRG }

/// <summary>
/// General is the default bucket.
/// </summary>
public enum IcsLiabilityBucket { General, Middle, Top }
