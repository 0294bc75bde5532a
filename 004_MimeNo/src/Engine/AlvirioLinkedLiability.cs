using System.Collections.Generic;

namespace MimeNo.Engine;

// One portfolio-level linked liability, with its value, sensitivity and linked amount.
public sealed record AlvirioLinkedLiability(
    string Id,
    string Name,
    string Currency,
    double Bel,
    double Sensitivity,
    double LinkedAmount,
    double EffectiveLinkedAmount)
{
    // Backing: by default "Whole portfolio, pro rata".
    public string Backing { get; init; } = "Whole portfolio, pro rata";

    // This liability's share of the whole-portfolio linked pool.
    public double EquityShare { get; init; }

    // Asset Id -> (OwnEquity weight, OtherEquity weight), used by a non-uniform profile. Empty by default.
    public IReadOnlyDictionary<string, (double OwnEquity, double OtherEquity)> Weights { get; init; } =
        new Dictionary<string, (double OwnEquity, double OtherEquity)>();
}
