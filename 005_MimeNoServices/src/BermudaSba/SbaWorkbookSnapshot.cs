using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.Services.BermudaSba;

/// <summary>
/// A successfully loaded balance-sheet workbook for BCM SBA.
/// </summary>
public sealed class SbaWorkbookSnapshot
{
    /// <summary>
    /// Defaults to an empty string, so this property is never null even when an initializer omits
    /// it.
    /// </summary>
    public string WorkbookPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public DateTime LoadedUtc { get; init; }

    /// <summary>SBA-shaped values read from the workbook.</summary>
    public SbaInput Input { get; init; } = new();

    /// <summary>Human-readable notes on how the workbook was read.</summary>
    public List<string> Notes { get; init; } = [];

    /// <summary>
    /// Row counts are set once through init and are never recomputed from Input.
    /// </summary>
    public int AssetRows { get; init; }
    public int LiabilityRows { get; init; }
    public int DatedLiabilityEvents { get; init; }
}
