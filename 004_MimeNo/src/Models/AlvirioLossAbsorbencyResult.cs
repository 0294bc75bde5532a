namespace MimeNo.Models;

/// <summary>
/// Loss-absorbency breakdown: future discretionary benefits, basic SCR and its net components,
/// the calculated adjustment, any supplied amount, and the per-module and per-block detail.
/// </summary>
public sealed class AlvirioLossAbsorbencyResult
{
    /// <summary>Future discretionary benefits.</summary>
    public double FutureDiscretionaryBenefits { get; set; }
    /// <summary>Basic SCR.</summary>
    public double BasicScr { get; set; }
    /// <summary>Net basic SCR.</summary>
    public double NetBasicScr { get; set; }
    /// <summary>Net market SCR.</summary>
    public double NetMarketScr { get; set; }
    /// <summary>Net life underwriting SCR.</summary>
    public double NetLifeUwScr { get; set; }
    /// <summary>Calculated loss-absorbency adjustment.</summary>
    public double Calculated { get; set; }
    /// <summary>True when a supplied loss-absorbency amount is in force.</summary>
    public bool Supplied { get; set; }
    /// <summary>The supplied amount (meaningful only when <see cref="Supplied"/>).</summary>
    public double SuppliedAmount { get; set; }

    /// <summary>
    /// A parameterless constructor lets JSON deserialisation create the object.
    /// </summary>
    public AlvirioLossAbsorbencyResult()
    {
    }

    /// <summary>
    /// Per-module gross/net rows behind the totals.
    /// </summary>
    public List<AlvirioLossAbsorbencyRow> SubModules { get; set; } = new();

    /// <summary>Per-business-block breakdown.</summary>
    public List<AlvirioLossAbsorbencyBlock> Blocks { get; set; } = new();
}
