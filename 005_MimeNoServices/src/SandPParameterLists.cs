/*
 * Groups six untyped lists into one record, passed around as a single value.
 */
using System.Collections;

namespace MimeNo.Services;

public sealed record SandPParameterLists(
    IList FactorOverrides,
    IList Assets,
    IList Liabilities,
    IList Trades,
    IList NonLifeLines,
    IList EconomicRiskGroups
);
