/*
 * Immutable record holding one sale's date, asset, purpose, units and gross proceeds for display.
 */
using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.ViewModels
{
    public sealed record SbaSaleDisplayRow(
        string Date,
        string AssetId,
        string Purpose,
        double Units,
        double GrossProceeds);
}
