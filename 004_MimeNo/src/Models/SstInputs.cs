/*
 * Holds the raw inputs for a calculation: a case-insensitive map of optional numbers, lists of
 * per-row records, and one settings object, all gathered under SstInputs. Computed properties are
 * marked JsonIgnore so they stay out of System.Text.Json output. SstInputs.HasInputs calls
 * SstSettingsInput.IsDefault, so the two must agree on what counts as untouched. Apart from Item,
 * which filters out non-finite values, nothing here validates or range-checks values.
 */
namespace MimeNo.Models;

public sealed class SstInputs
{
    private Dictionary<string, double?> _items = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The setter copies the incoming dictionary into a new one with an OrdinalIgnoreCase comparer,
    /// so lookups ignore case however the data arrived; null becomes an empty map, and keys
    /// differing only in case, such as "a" and "A", make the copy constructor throw
    /// ArgumentException.
    /// </summary>
    public Dictionary<string, double?> Items { get => _items; set => _items = new Dictionary<string, double?>(value ?? new(), StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Returns null for a missing key, a null value, NaN or either infinity; e.g. with "Rate" set
    /// to 0.5, Item("RATE") gives 0.5, while a stored NaN gives null.
    /// </summary>
    public double? Item(string key) => Items.TryGetValue(key, out var v) && v.HasValue && double.IsFinite(v.Value) ? v.Value : null;
    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = [];
    public List<SstAssetLineInput> Assets { get; set; } = [];
    public List<SstLiabilityLineInput> Liabilities { get; set; } = [];
    public List<SstOtherLiabilityLineInput> OtherLiabilities { get; set; } = [];
    public List<SstTradeLineInput> Trades { get; set; } = [];
    public List<SstNonLifeLineInput> NonLifeLines { get; set; } = [];
    public List<SstScenarioInput> Scenarios { get; set; } = [];
    public List<SstBaselExposureInput> BaselExposures { get; set; } = [];
    public List<SstProfileInput> Profiles { get; set; } = [];
    public List<SstDistributionPointInput> NonLifeDistribution { get; set; } = [];
    public SstSettingsInput Settings { get; set; } = new();
    /// <summary>
    /// True when any collection has at least one element or a setting differs from its initial
    /// value; an Items entry whose value is null still counts.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasInputs => Items.Count > 0 || FactorOverrides.Count > 0 || Assets.Count > 0 || Liabilities.Count > 0 || OtherLiabilities.Count > 0 || Trades.Count > 0 || NonLifeLines.Count > 0 || Scenarios.Count > 0 || BaselExposures.Count > 0 || Profiles.Count > 0 || NonLifeDistribution.Count > 0 || !Settings.IsDefault;
}

public sealed class SstSettingsInput
{
    /// <summary>
    /// These constants serve both as property initializers and as IsDefault comparisons, so
    /// changing one keeps the two consistent.
    /// </summary>
    public const int DefaultSimulations = 100_000;
    public const int DefaultScenarioSimulations = 20_000;
    public string EntityName { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
    public string SstCurrency { get; set; } = string.Empty;
    public int Simulations { get; set; } = DefaultSimulations;
    public int Seed { get; set; } = 1;
    public int ScenarioSimulations { get; set; } = DefaultScenarioSimulations;
    public bool ProjectSst { get; set; } = true;
    public string NonLifeMode { get; set; } = string.Empty;
    public string NonLifeBasis { get; set; } = string.Empty;
    public bool LargeLosses { get; set; } = true;
    public bool MortalityAdverseOnly { get; set; } = true;
    public bool LapseAdverseDirection { get; set; } = true;
    public bool ComputeMvmCashflows { get; set; }
    public bool DerivativeGammaTerms { get; set; }
    /// <summary>
    /// Strings that are null, empty or whitespace count as default; Seed must be 1, and each flag
    /// must equal its initializer, e.g. ComputeMvmCashflows false and ProjectSst true.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDefault => string.IsNullOrWhiteSpace(EntityName) && string.IsNullOrWhiteSpace(Branch) && string.IsNullOrWhiteSpace(SstCurrency) && Simulations == DefaultSimulations && Seed == 1 && ScenarioSimulations == DefaultScenarioSimulations && ProjectSst && string.IsNullOrWhiteSpace(NonLifeMode) && string.IsNullOrWhiteSpace(NonLifeBasis) && LargeLosses && MortalityAdverseOnly && LapseAdverseDirection && !ComputeMvmCashflows && !DerivativeGammaTerms;
}

public sealed class SstAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;
    public string Treatment { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string SpreadClass { get; set; } = string.Empty;
    public string RowCurrency { get; set; } = string.Empty;
    public string EfrClass { get; set; } = string.Empty;
    public string CreditModel { get; set; } = string.Empty;
    public string CounterpartyId { get; set; } = string.Empty;
    public string RatingClass { get; set; } = string.Empty;
    public string PositionClass { get; set; } = string.Empty;
    public string MortgageClass { get; set; } = string.Empty;
    /// <summary>
    /// Nullable members let an absent value stay null, distinct from false or 0.
    /// </summary>
    public bool? Migration { get; set; }
    public double? LoanToValue { get; set; }
    public double? RiskWeight { get; set; }
}

public sealed class SstLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string ReinsurerRatingClass { get; set; } = string.Empty;
    public string ReinsurerId { get; set; } = string.Empty;
    /// <summary>
    /// Null means the value was not supplied, distinct from false.
    /// </summary>
    public bool? GuaranteedBonus { get; set; }
}
public sealed class SstOtherLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string BalanceSheetLine { get; set; } = string.Empty;
    public string Treatment { get; set; } = string.Empty;
}
public sealed class SstTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;
    public string Treatment { get; set; } = string.Empty;
    public string CounterpartyRatingClass { get; set; } = string.Empty;
    /// <summary>
    /// Collateral and RiskWeight stay null when unset, distinct from 0.
    /// </summary>
    public double? Collateral { get; set; }
    public double? RiskWeight { get; set; }
}
public sealed class SstNonLifeLineInput
{
    public string Line { get; set; } = string.Empty;
    /// <summary>
    /// Every numeric field is nullable, so an unset value stays null rather than 0.
    /// </summary>
    public double? Threshold { get; set; }
    public double? ClaimCount { get; set; }
    public double? ExpectedNormalLosses { get; set; }
    public double? EarnedPremium { get; set; }
    public double? WrittenPremium { get; set; }
    public double? Expenses { get; set; }
    public double? OtherResult { get; set; }
    public double? UrrLosses { get; set; }
    public double? PyReserves { get; set; }
    public double? PyRandomCov { get; set; }
    public double? PyParameterCov { get; set; }
    public double? CyParameterCov { get; set; }
    public double? SingleClaimCov { get; set; }
    public double? LargeLossFrequency { get; set; }
    public double? LargeLossAlpha { get; set; }
    public double? LargeLossCap { get; set; }
    public double? LargeLossCededShare { get; set; }
}
public sealed class SstScenarioInput
{
    public string Label { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Effect and Probability stay null when unset, distinct from 0.
    /// </summary>
    public double? Effect { get; set; }
    public double? Probability { get; set; }
}
public sealed class SstBaselExposureInput
{
    public string Description { get; set; } = string.Empty;
    public string PositionClass { get; set; } = string.Empty;
    /// <summary>
    /// Exposure and RiskWeight stay null when unset, distinct from 0.
    /// </summary>
    public double? Exposure { get; set; }
    public double? RiskWeight { get; set; }
}
public sealed class SstProfileInput
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts as 50 zeros, but the setter accepts an array of any length, including null.
    /// </summary>
    public double[] Values { get; set; } = new double[50];
}
public sealed class SstDistributionPointInput
{
    /// <summary>
    /// Unlike the other numeric inputs, X and Cdf are not nullable, so an omitted value reads as 0.
    /// </summary>
    public double X { get; set; }
    public double Cdf { get; set; }
}
