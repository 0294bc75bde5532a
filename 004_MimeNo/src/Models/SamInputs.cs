using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// Optional, per-run overrides for the SAM calculation.
///
/// Keys are compared case-insensitively. A blank / missing entry means "no override";
/// only entries actually present in <see cref="Items"/> carry a value.
/// </summary>
public sealed class SamInputs
{
    /// <summary>Metric key → value (keys compared case-insensitively).</summary>
    public Dictionary<string, double?> Items
    {
        // Returns the stored dictionary itself, so later writes through Items or the setter's copy
        // are seen by Item and HasInputs.
        get => _items;
        // Copies rather than keeps the caller's dictionary so lookups stay case-insensitive
        // whatever comparer it used; a null assignment yields an empty map instead of a null that
        // would break Item and HasInputs.
        set => _items = new Dictionary<string, double?>(value ?? new Dictionary<string, double?>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Look up a value; <see langword="null"/> when blank or non-finite.</summary>
    public double? Item(string key) => Items.TryGetValue(key, out var v) && v.HasValue && double.IsFinite(v.GetValueOrDefault()) ? v : null;

    /// <summary>
    /// Starts empty with the same comparer, so a run with no Items set still looks up
    /// case-insensitively and counts zero entries.
    /// </summary>
    private Dictionary<string, double?> _items = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Factor overrides applied on top of the <see cref="Items"/> numerics.
    /// Empty by default.</summary>
    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = new();

    /// <summary>Optional asset-line records. Empty by default.</summary>
    public List<SamAssetLineInput> Assets { get; set; } = new();

    /// <summary>Optional liability-line records. Empty by default.</summary>
    public List<SamLiabilityLineInput> Liabilities { get; set; } = new();

    /// <summary>Optional own-funds account-line records. Empty by default.</summary>
    public List<SamOtherLiabilityLineInput> OtherLiabilities { get; set; } = new();

    /// <summary>Optional trade-line records. Empty by default.</summary>
    public List<SamTradeLineInput> Trades { get; set; } = new();

    /// <summary>True when at least one SAM override is present.</summary>
    [JsonIgnore]
    public bool HasInputs => Items.Count > 0 || FactorOverrides.Count > 0 || Assets.Count > 0 || Liabilities.Count > 0 || OtherLiabilities.Count > 0 || Trades.Count > 0 ||
                             !string.IsNullOrWhiteSpace(Settings.EntityName) || !string.IsNullOrWhiteSpace(Settings.InsurerType) ||
                             !string.IsNullOrWhiteSpace(Settings.ValuationBasis) || !Settings.ProjectSam ||
                             (!string.IsNullOrWhiteSpace(Settings.HomeCurrency) && !string.Equals(Settings.HomeCurrency.Trim(), "ZAR", StringComparison.OrdinalIgnoreCase));

    /// <summary>Structured SAM run settings.</summary>
    public SamSettingsInput Settings { get; set; } = new();
}

/// <summary>Non-numeric SAM run settings.</summary>
public sealed class SamSettingsInput
{
    /// <summary>Entity / grouping name.</summary>
    public string EntityName { get; set; } = string.Empty;

    /// <summary>Insurer category key.</summary>
    public string InsurerType { get; set; } = string.Empty;

    /// <summary>When false, SAM is framed as a point-in-time valuation — nothing is projected.</summary>
    public bool ProjectSam { get; set; } = true;

    /// <summary>Home currency (default "ZAR").</summary>
    public string HomeCurrency { get; set; } = "ZAR";

    /// <summary>SAM valuation basis (free text).</summary>
    public string ValuationBasis { get; set; } = string.Empty;
}

/// <summary>
/// Per-line asset record. Every field beyond <see cref="AssetId"/>, <see cref="Category"/>,
/// <see cref="CreditQualityStep"/> and <see cref="Counterparty"/> is nullable.
/// </summary>
public sealed class SamAssetLineInput
{
    /// <summary>
    /// Text fields default to empty rather than null, so consumers can test them with
    /// IsNullOrWhiteSpace without a null check.
    /// </summary>
    public string AssetId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Nullable numerics keep "not supplied" distinct from a supplied zero.
    /// </summary>
    public double? Duration { get; set; }
    public string CreditQualityStep { get; set; } = string.Empty;
    public double? SpreadShock { get; set; }
    /// <summary>
    /// Nullable flags keep "not supplied" distinct from an explicit false.
    /// </summary>
    public bool? PastDue { get; set; }
    public string Counterparty { get; set; } = string.Empty;
    public double? Collateral { get; set; }
    public double? PolicyholderShare { get; set; }
    public bool? InflationLinked { get; set; }
}

/// <summary>
/// Per-line liability record. Every field beyond the text fields
/// (<see cref="LiabilityId"/>, <see cref="Business"/>, <see cref="Product"/>, <see cref="Line"/>,
/// <see cref="Component"/>, <see cref="ReinsurerCqs"/>) is nullable.
/// </summary>
public sealed class SamLiabilityLineInput
{
    /// <summary>
    /// Text fields default to empty, never null, unless a caller or deserializer assigns null.
    /// </summary>
    public string LiabilityId { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so an absent flag stays distinguishable from false.
    /// </summary>
    public bool? GroupBusiness { get; set; }
    /// <summary>
    /// Each nullable amount stays null when not supplied, so zero remains a real value.
    /// </summary>
    public double? SurrenderValue { get; set; }
    public bool? IpEligible { get; set; }
    public bool? InflationLinked { get; set; }
    public double? CapitalAtRisk { get; set; }
    public double? AnnualDecrementRate { get; set; }
    public double? Expenses12m { get; set; }
    public double? AssetsUnderManagement { get; set; }
    public double? EarnedPremium12m { get; set; }
    public double? EarnedPremiumPrior12m { get; set; }
    public double? NetPremiumNext12m { get; set; }
    public double? NetPremiumLast12m { get; set; }
    public double? FuturePremiumExisting { get; set; }
    public double? FuturePremiumFuture { get; set; }
    public double? CatMethod2Premium { get; set; }
    /// <summary>
    /// Kept as text like the asset-line CreditQualityStep; empty means not given.
    /// </summary>
    public string ReinsurerCqs { get; set; } = string.Empty;
}

/// <summary>
/// Per-line own-funds account record — currently just the tier classification.
/// </summary>
public sealed class SamOtherLiabilityLineInput
{
    /// <summary>
    /// Identifies the own-funds line; empty when not supplied.
    /// </summary>
    public string LiabilityId { get; set; } = string.Empty;

    /// <summary>Own-funds tier classification.</summary>
    public string OwnFundsTier { get; set; } = string.Empty;
}

/// <summary>
/// Per-line trade record (one trade = one CQS reading).
/// </summary>
public sealed class SamTradeLineInput
{
    /// <summary>
    /// One record per trade; the step is kept as text and empty means not given.
    /// </summary>
    public string TradeId { get; set; } = string.Empty;
    public string CreditQualityStep { get; set; } = string.Empty;
    /// <summary>
    /// Null when no collateral figure was supplied, distinct from zero.
    /// </summary>
    public double? Collateral { get; set; }
}
