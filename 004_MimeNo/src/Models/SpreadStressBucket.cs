namespace MimeNo.Models;

/// <summary>
/// The fixed income a credit-spread stress applies to: all of it, or one of the buckets that
/// <see cref="MarketStressSettings"/> gives its own spread widening.
/// </summary>
public enum SpreadStressBucket
{
    All,
    GovernmentAaa,
    GovernmentOther,
    Corporate,
    Mortgage
}
