namespace MimeNo.Engine
{
    /// <summary>
    /// One pending asset position change: the identifier of the asset and the
    /// notional it is to hold.
    /// </summary>
    public sealed record AssetPositionChange(string AssetId, double NewNotional);
}
