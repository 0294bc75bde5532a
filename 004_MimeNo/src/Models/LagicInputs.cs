/*
 * Serialisable bag of LAGIC inputs: a case-insensitive map of named scalar values, entity
 * settings, and lists of asset, liability, trade and factor-override lines. Nothing here computes
 * anything; the one lookup helper screens out missing and non-finite values, and HasInputs tells
 * whether anything meaningful was supplied.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public sealed class LagicInputs
{
    /// <summary>
    /// Keys compare ordinally ignoring case, so lookups do not depend on how a key was capitalised.
    /// </summary>
    private Dictionary<string, double?> _items = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, double?> Items
    {
        get => _items;
        // Every assignment copies into a new case-insensitive dictionary, so the comparer survives
        // replacement; null becomes empty, and a source holding keys that differ only by case
        // makes the copy throw.
        set => _items = new Dictionary<string, double?>(
            value ?? new Dictionary<string, double?>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the value only when the key exists, the value is not null and it is finite, so NaN
    /// and infinities read as null just like a missing key.
    /// </summary>
    public double? Item(string key)
        => Items.TryGetValue(key, out var value) && value is { } v && double.IsFinite(v)
            ? v
            : null;

    /// <summary>
    /// True for any item, override or line, or for a non-blank entity name or company type; other
    /// settings such as ProjectLagic or HomeCurrency are not counted.
    /// </summary>
    [JsonIgnore]
    public bool HasInputs =>
        Items.Count > 0 ||
        FactorOverrides.Count > 0 ||
        Assets.Count > 0 ||
        Liabilities.Count > 0 ||
        Trades.Count > 0 ||
        !string.IsNullOrWhiteSpace(Settings.EntityName) ||
        !string.IsNullOrWhiteSpace(Settings.CompanyType);

    public LagicSettingsInput Settings { get; set; } = new();

    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = [];

    public List<LagicAssetLineInput> Assets { get; set; } = [];

    public List<LagicLiabilityLineInput> Liabilities { get; set; } = [];

    public List<LagicTradeLineInput> Trades { get; set; } = [];
}

public sealed class LagicSettingsInput
{
    public string EntityName { get; set; } = string.Empty;
    public string CompanyType { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, unlike the other flags here, which start false.
    /// </summary>
    public bool ProjectLagic { get; set; } = true;
    public bool LendersMortgageInsurer { get; set; }
    public bool Reinsurer { get; set; }
    public string HomeCurrency { get; set; } = "AUD";
    public string InsurerCategory { get; set; } = string.Empty;
    public string CreditSpreadMethod { get; set; } = string.Empty;
}

public sealed class LagicAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    /// <summary>
    /// Numeric and flag fields are nullable, so an unset value stays distinct from zero or false.
    /// </summary>
    public double? Duration { get; set; }
    public double? Yield { get; set; }
    public string SpreadType { get; set; } = string.Empty;
    public bool? StateGuaranteed { get; set; }
    public bool? ApraAuthorised { get; set; }
    public string Fund { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public double? PolicyholderShare { get; set; }
    public bool? InflationLinked { get; set; }
    public double? AgeMonths { get; set; }
    public string ConcentrationClass { get; set; } = string.Empty;
}

public sealed class LagicLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    public double? RiskMargin { get; set; }
    public double? Mnwp { get; set; }
    public double? GrossPremium12m { get; set; }
    public double? GrossPremiumPrior12m { get; set; }
    public double? PriorLiability { get; set; }
    public double? Payments12m { get; set; }
    public bool? InflationLinked { get; set; }
    public string Fund { get; set; } = string.Empty;
    public string OrcBusiness { get; set; } = string.Empty;
}

public sealed class LagicTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;
    public string CounterpartyGrade { get; set; } = string.Empty;
    public double? Collateral { get; set; }
    public string Fund { get; set; } = string.Empty;
}
