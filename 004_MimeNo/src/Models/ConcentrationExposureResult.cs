/*
 * Holds the output of a concentration calculation. One ConcentrationCalculationResult carries the
 * assets base, the total SCR and a list of per-name ConcentrationExposureResult entries. Each of
 * those entries lists its ConcentrationAssetAllocation shares of exposure and allocated capital
 * per asset and reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

public sealed class ConcentrationAssetAllocation
{
    public string AssetId { get; set; } = string.Empty;
    public string ReferenceId { get; set; } = string.Empty;
    public string ReferenceName { get; set; } = string.Empty;
    public double Exposure { get; set; }

    public double AllocatedCapital { get; set; }
}

public sealed class ConcentrationExposureResult
{
    public string SingleNameKey { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string IssuerGroup { get; set; } = string.Empty;
    public double Exposure { get; set; }
    public double AssetsBase { get; set; }
    /// <summary>
    /// Stored as an int, so any weighted average has to be rounded or truncated before it is stored
    /// here.
    /// </summary>
    public int WeightedCqs { get; set; }
    public double Threshold { get; set; }
    public double ExcessExposure { get; set; }
    public double RiskFactor { get; set; }
    public double Capital { get; set; }
    public string Treatment { get; set; } = string.Empty;
    public string Rule { get; set; } = string.Empty;

    // Full traceability: which model assets and which disclosed reference
    // resources this concentration exposure was aggregated from, and how much
    // each individual asset/reference contributed.
    public string SourceAssetIds { get; set; } = string.Empty;
    /// <summary>
    /// Plain strings rather than lists; the structured per-asset split lives in AssetAllocations.
    /// </summary>
    public string ReferenceIds { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public List<ConcentrationAssetAllocation> AssetAllocations { get; set; } = new();
}

public sealed class ConcentrationCalculationResult
{
    public double AssetsBase { get; set; }
    public double Scr { get; set; }
    public List<ConcentrationExposureResult> Exposures { get; set; } = new();
}
