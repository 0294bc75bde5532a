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
    public Dictionary<string, (double NavPerUnit, double PremiumPerUnit)> Liabilities { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds, for each asset, the set of linked ids, its unit share and a fixed value part.
    /// </summary>
    public Dictionary<string, (HashSet<string> Links, double Share, double FixedValue)> AssetShares { get; init; } =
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
