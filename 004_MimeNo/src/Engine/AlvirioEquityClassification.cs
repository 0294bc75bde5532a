namespace MimeNo.Engine;

/// <summary>
/// One equity row's standard-formula parameters — the market-risk module records its
/// classification here (Art 168/169), so portfolio-level modules (the internal model's equity
/// factor) stress exactly what the standard formula stressed: the same strategic/long-term-
/// equity eligibility and symmetric-adjustment exemption, not a heuristic.
/// </summary>
public sealed record AlvirioEquityClassification(
    string EquityType,            // Art 168(1)(3) type 1/2 or 168(7) participation
    string ListingType,           // Art 169(1)/(2)/(3)
    bool TypeOneLeg,
    double Stress,                // base equity stress incl. dampener
    bool AllowsLongTermEquity,    // parameter flag from the market run
    bool Explicit,                // parameters explicitly say strategic / long-term vs type 1
    string Basis);                // audit string for the run log
