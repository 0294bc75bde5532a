using System.Collections;

namespace MimeNo.Services;

/// <summary>
/// The editable lists behind a LICAT-style parameter tab (LICAT, MCT, C-ROSS, LAGIC, HK RBC,
/// SG RBC, SAM): the regions (or the regime's other liability lines), the factor overrides and
/// the regime's columns of the assets, liabilities and trades. Records compare list references,
/// not contents.
/// </summary>
public sealed record CanadaParameterLists(
    IList Regions,
    IList FactorOverrides,
    IList Assets,
    IList Liabilities,
    IList Trades
);
