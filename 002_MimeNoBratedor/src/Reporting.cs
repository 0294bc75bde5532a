/*
 * Flat rows for allocation reports: asset weights against reference, bounds and funded share, plus
 * per-group totals with asset counts.
 */
namespace MimeNo.Bratedor;

public sealed record AssetAllocationRow(
    string Id,
    string Label,
    string Group,
    double NavWeight,
    double Reference,
    double Lower,
    double Upper,
    double FundedShare,
    bool BoundsPass);

public sealed record GroupAllocationRow(
    string Group,
    double NavWeight,
    double Reference,
    double FundedShare,
    int AssetCount);
