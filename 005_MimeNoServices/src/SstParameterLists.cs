/*
 * Groups nine untyped lists into one record; its value equality compares the list references, not
 * their contents.
 */
using System.Collections;

namespace MimeNo.Services;

public sealed record SstParameterLists(
    IList FactorOverrides,
    IList Assets,
    IList Liabilities,
    IList OtherLiabilities,
    IList Trades,
    IList NonLifeLines,
    IList Scenarios,
    IList BaselExposures,
    IList NonLifeDistribution
);
