using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>The display format of an explained value.</summary>
public enum ExplanationFormat
{
    /// <summary>
    /// Amount is the default format.
    /// </summary>
    Amount,
    Percent,
    Factor,
    Rate,
    Years,
    Count,
    Ratio,
    Number,
    Text
}

/// <summary>How completely a value could be explained.</summary>
public enum ExplanationStatus
{
    /// <summary>
    /// Complete is the default value.
    /// </summary>
    Complete,
    Partial,
    NotApplicable,
    Unavailable,
    /// <summary>
    /// The value is explained only at an aggregate level, not per item.
    /// </summary>
    AggregatedOnly
}
