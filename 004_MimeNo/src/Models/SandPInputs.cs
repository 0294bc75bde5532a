/*
 * Holds the S&P model's input data as settable properties and lists that JSON can fill.
 * SandPInputs gathers the settings, the per-line lists and a free-form map of numeric items.
 * HasInputs and the settings' HasValues are computed flags that tell whether anything was
 * supplied. The [JsonIgnore] attribute keeps both flags out of serialized JSON. The other classes
 * are plain records of strings, numbers and nullable flags with no logic of their own.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// JSON overrides for the S&amp;P model. Item keys are matched
/// case-insensitively.
/// </summary>
public sealed class SandPInputs
{
    /// <summary>
    /// Starts out case-insensitive, so item lookups work even when the Items setter is never
    /// called.
    /// </summary>
    private Dictionary<string, double?> _items =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, double?> Items
    {
        get => _items;
        // Copies the incoming map into a new case-insensitive dictionary, because a deserialized
        // dictionary uses the default ordinal comparer. A null value becomes an empty map. If two
        // incoming keys differ only by case, the copy throws ArgumentException.
        set => _items = new Dictionary<string, double?>(
            value ?? new Dictionary<string, double?>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a number only when the key exists, its value is non-null and the value is finite.
    /// For example, with {"Beta": NaN}, Item("beta") matches the key but returns null. Missing
    /// keys, null entries and infinities also give null.
    /// </summary>
    public double? Item(string key) =>
        Items.TryGetValue(key, out var value) && value is { } number && double.IsFinite(number)
            ? number
            : null;

    /// <summary>
    /// Becomes true as soon as any one part holds data: a non-empty list, a non-empty item map, or
    /// settings that report values.
    /// </summary>
    [JsonIgnore]
    public bool HasInputs =>
        Items.Count > 0 ||
        EconomicRiskGroups.Count > 0 ||
        FactorOverrides.Count > 0 ||
        NonLifeLines.Count > 0 ||
        Assets.Count > 0 ||
        Liabilities.Count > 0 ||
        Trades.Count > 0 ||
        Settings.HasValues;

    public SandPSettingsInput Settings { get; set; } = new();
    public List<SandPEconomicRiskGroupInput> EconomicRiskGroups { get; set; } = new();
    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = new();
    public List<SandPNonLifeVolumeInput> NonLifeLines { get; set; } = new();
    public List<SandPAssetLineInput> Assets { get; set; } = new();
    public List<SandPLiabilityLineInput> Liabilities { get; set; } = new();
    public List<SandPTradeLineInput> Trades { get; set; } = new();
}

public sealed class SandPSettingsInput
{
    /// <summary>
    /// Whitespace-only strings do not count as values. ProjectSandP defaults to true, so setting it
    /// to false counts as a value even when every string is empty.
    /// </summary>
    [JsonIgnore]
    public bool HasValues =>
        !string.IsNullOrWhiteSpace(EntityName) ||
        !string.IsNullOrWhiteSpace(InsurerType) ||
        !string.IsNullOrWhiteSpace(Domicile) ||
        !string.IsNullOrWhiteSpace(YieldStressCurrency) ||
        !ProjectSandP;

    public string EntityName { get; set; } = string.Empty;
    public string InsurerType { get; set; } = string.Empty;
    public string Domicile { get; set; } = string.Empty;
    public string YieldStressCurrency { get; set; } = string.Empty;
    public bool ProjectSandP { get; set; } = true;
}

public sealed class SandPEconomicRiskGroupInput
{
    public int Group { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class SandPNonLifeVolumeInput
{
    public string Region { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public double NetPremium { get; set; }
    public double NetReserves { get; set; }
    public bool NonProportional { get; set; }
}

public sealed class SandPAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string RatingInput { get; set; } = string.Empty;
    public string Sector { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public double? Tenor { get; set; }
    public int? RecoveryCategory { get; set; }
    public int? EquityGroup { get; set; }
    public bool? NonProportional { get; set; }
    public int? RealEstateGroup { get; set; }
    public double? Ltv { get; set; }
    public double? Dscr { get; set; }
    public string MortgageStatus { get; set; } = string.Empty;
}

public sealed class SandPLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string LifeRisk { get; set; } = string.Empty;
    public double? NetPremium { get; set; }
    public double? NetReserves { get; set; }
    public bool? NonProportional { get; set; }
    public double? NetAmountAtRisk { get; set; }
    public int? LongevityCategory { get; set; }
    public string Market { get; set; } = string.Empty;
    public int? OtherLifeCategory { get; set; }
    public string DisabilityProduct { get; set; } = string.Empty;
    public double? Claims { get; set; }
    public double? ClaimReserves { get; set; }
    public double? ReserveConfidence { get; set; }
    public double? ReinsuranceRecoverable { get; set; }
    public string Country { get; set; } = string.Empty;
    public string ReinsurerRating { get; set; } = string.Empty;
}

public sealed class SandPTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;
    public string RatingInput { get; set; } = string.Empty;
    public bool? Material { get; set; }
}
