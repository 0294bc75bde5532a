namespace MimeNo.Models;

/// <summary>
/// SG RBC data-capture inputs attached to a run: keyed data items, settings, factor overrides
/// and asset, liability, other-liability and trade lines.
/// </summary>
public sealed class SgRbcInputs
{
    /// <summary>
    /// Data items keyed by name (case-insensitive). Null or absent means "not entered".
    /// </summary>
    public Dictionary<string, double?> Items
    {
        get => _items;
        // Always copies into a case-insensitive dictionary, because a deserialised or assigned
        // dictionary would otherwise keep its own comparer. Null becomes empty. Keys that differ
        // only by case make the copy throw.
        set => _items = new Dictionary<string, double?>(value ?? new(), StringComparer.OrdinalIgnoreCase);
    }
    private Dictionary<string, double?> _items = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A numeric item's value, or null when the key is absent, not entered or not finite.</summary>
    public double? Item(string key) => Items.TryGetValue(key, out var v) && v.HasValue && double.IsFinite(v.Value) ? v.Value : null;

    public SgRbcSettingsInput Settings { get; set; } = new();

    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = new();

    public List<SgRbcAssetLineInput> Assets { get; set; } = new();
    public List<SgRbcLiabilityLineInput> Liabilities { get; set; } = new();
    public List<SgRbcOtherLiabilityLineInput> OtherLiabilities { get; set; } = new();
    public List<SgRbcTradeLineInput> Trades { get; set; } = new();

    /// <summary>
    /// Derived, so it is excluded from JSON. It is true when anything differs from the defaults.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasInputs => Items.Count > 0 || FactorOverrides.Count > 0
        || Assets.Count > 0 || Liabilities.Count > 0 || OtherLiabilities.Count > 0
        || Trades.Count > 0 || !string.IsNullOrWhiteSpace(Settings.EntityName)
        || !string.IsNullOrWhiteSpace(Settings.CompanyType)
        || !Settings.IncorporatedInSingapore || !string.IsNullOrWhiteSpace(Settings.CreditSpreadMethod)
        || !string.IsNullOrWhiteSpace(Settings.ValuationBasis) || !Settings.ProjectSgRbc
        || !Settings.RevalueGeneralLiabilities || !Settings.LifeGeneralDiversification
        || !string.IsNullOrWhiteSpace(Settings.HomeCurrency)
            && !string.Equals(Settings.HomeCurrency.Trim(), "SGD", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Entity-level SG RBC settings. The defaults (incorporated in Singapore, projection on,
/// SGD home currency, revaluation and life-general diversification on) count as "no input".
/// </summary>
public sealed class SgRbcSettingsInput
{
    public string EntityName { get; set; } = string.Empty;

    public string CompanyType { get; set; } = string.Empty;

    /// <summary>
    /// These true defaults count as "no input" in HasInputs; only a false value marks input.
    /// </summary>
    public bool IncorporatedInSingapore { get; set; } = true;
    public bool ProjectSgRbc { get; set; } = true;

    /// <summary>
    /// An SGD home currency, in any case or with surrounding spaces, counts as no input in
    /// HasInputs.
    /// </summary>
    public string HomeCurrency { get; set; } = "SGD";

    /// <summary>Credit-spread method code.</summary>
    public string CreditSpreadMethod { get; set; } = string.Empty;

    /// <summary>Valuation basis code.</summary>
    public string ValuationBasis { get; set; } = string.Empty;

    public bool RevalueGeneralLiabilities { get; set; } = true;

    public bool LifeGeneralDiversification { get; set; } = true;
}

/// <summary>SG RBC per-asset-line inputs.</summary>
public sealed class SgRbcAssetLineInput
{
    /// <summary>Identifier of the asset line.</summary>
    public string AssetId { get; set; } = string.Empty;

    /// <summary>Category code.</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Credit-quality class.</summary>
    public string CreditQualityClass { get; set; } = string.Empty;

    /// <summary>Counterparty class.</summary>
    public string CounterpartyClass { get; set; } = string.Empty;

    /// <summary>Fund.</summary>
    public string Fund { get; set; } = string.Empty;

    /// <summary>Pooled-portfolio class (empty = not part of a pooled portfolio).</summary>
    public string MaPortfolio { get; set; } = string.Empty;

    /// <summary>Counterparty type.</summary>
    public string CounterpartyType { get; set; } = string.Empty;

    /// <summary>Bonds: modified duration in years.</summary>
    public double? Duration { get; set; }

    /// <summary>
    /// Null means not entered, distinct from false.
    /// </summary>
    public bool? RelatedCorporation { get; set; }

    public bool? WithdrawableWithin6Months { get; set; }

    /// <summary>Unit-reserve share.</summary>
    public double? UnitReserveShare { get; set; }
}
