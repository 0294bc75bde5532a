using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// One fully-enabled underlying fund leaf, expressed as a weight of its parent
/// feeder fund (Scheme + Sub-fund + Unit Class) and of that top-level fund.
/// </summary>
/// <param name="Asset">The raw enabled asset row for the underlying.</param>
/// <param name="Weight">
/// Product of the Disclosed-Fund Underlying-Fund Weightings over the chain
/// (Instructions B4) - i.e. its share of the feeder fund.
/// </param>
public sealed record IcsFundLeaf(AssetInput Asset, double Weight);
