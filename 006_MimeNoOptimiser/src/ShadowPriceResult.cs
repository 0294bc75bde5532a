namespace MimeNo.Optimiser;

/// <summary>
/// One row of the shadow-price table: the change in the optimal objective per one unit of a
/// binding constraint's right-hand side.
/// </summary>
public sealed record ShadowPriceResult(
    string     Id,
    string     Group,
    string     Kind,
    string     Type,
    string     BindingSide,
    double?    Bound,
    string     BoundUnits,
    double     ShadowPrice,
    string     ObjectiveUnits,
    double?    PerOnePercent,
    string     Note);
