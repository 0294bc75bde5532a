using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Linked-units anchor values for a scenario run: the base units, unit shares, NAV and
/// premium per unit by liability, asset shares, the items valued on units and the units
/// under the non-rate scenario.
/// </summary>
internal sealed class ScenarioLinkedUnitsAnchor
{
    public double BaseUnits { get; init; }
    public Dictionary<string, double> UnitShares { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (double Amount, double Rate)> Liabilities { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds, for each liability with an asset share, the holdings behind it (null for every
    /// holding), their base backing and the exchange rate at the base point.
    /// </summary>
    public Dictionary<string, (HashSet<string>? Holdings, double Backing, double Rate)> AssetShares { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ValuedOnUnits { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set after construction, since the non-rate scenario is valued later than the anchor.
    /// </summary>
    public double? NonRateScenarioUnits { get; set; }
    /// <summary>
    /// Has no initializer, unlike the other collections, so it is null unless it is set at
    /// construction.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> BlockUnits { get; init; }
    public bool Identified { get; init; }
    // Assets valued under the non-rate scenario.
    public IReadOnlyList<AssetResult>? NonRateScenarioAssets { get; set; }
}
