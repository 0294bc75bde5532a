namespace MimeNo.Models;

/// <summary>One loss-absorbency row: a gross/net pair for a module item. <see cref="Module"/> is the
/// grouping label; <see cref="Item"/> the row name.</summary>
public sealed class AlvirioLossAbsorbencyRow
{
    /// <summary>
    /// Rows sharing a Module value belong to the same group.
    /// </summary>
    public string Module { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
    public double Gross { get; set; }
    public double Net { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Per-business-block loss-absorbency breakdown row.
/// </summary>
public sealed class AlvirioLossAbsorbencyBlock
{
    /// <summary>
    /// Per-block figures. AssetShare is null when no asset share is given, which is distinct from
    /// zero.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Backing { get; set; } = string.Empty;
    public double BestEstimate { get; set; }
    public double GuaranteedBenefits { get; set; }
    public double FutureDiscretionaryBenefits { get; set; }
    public double FutureParticipation { get; set; }
    public double TerminalBonus { get; set; }
    /// <summary>
    /// Nullable so that "no asset share" stays distinguishable from a zero value.
    /// </summary>
    public double? AssetShare { get; set; }
}
