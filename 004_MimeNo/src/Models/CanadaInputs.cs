/*
 * Defines the JSON input contracts for two independent Canadian capital calculations, LICAT and
 * MCT. Each root object holds settings, a metrics dictionary, factor overrides and lists of asset,
 * liability and trade lines, and LICAT also holds regions. The two roots share the asset, trade
 * and factor-override line types but each has its own settings and liability types. Nullable
 * doubles keep an absent amount distinct from zero. Strings default to empty and lists to empty so
 * that properties left out of the JSON keep usable defaults.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// Input contract for the Canadian LICAT workbook.  The metrics dictionary uses
/// the workbook's own labels, matched case-insensitively.
/// </summary>
public sealed class LicatInputs
{
  /// <summary>
  /// Backing store, built with an ordinal case-insensitive comparer, so the keys "Foo" and "foo"
  /// name the same metric.
  /// </summary>
  private Dictionary<string, double?> _items =
    new(StringComparer.OrdinalIgnoreCase);

  [JsonPropertyName("settings")]
  public LicatSettingsInput Settings { get; set; } = new();
  /// <summary>Missing metrics remain absent.  This deliberately never invents a
  /// zero value for a factor, benefit, or capital amount.</summary>
  [JsonPropertyName("metrics")]
  public Dictionary<string, double?> Items {
    // Returns the live dictionary, so callers can add to it and the case-insensitive comparer
    // still applies.
    get => _items;
    // Copies the incoming entries into a fresh case-insensitive dictionary, and treats null as
    // empty. If two incoming keys differ only in case, the copy constructor throws instead of
    // picking one.
    set => _items = new((value ?? new()), StringComparer.OrdinalIgnoreCase);
  }
  /// <summary>Recognized finite metric, without treating an absent amount as
  /// zero.</summary>
  public double? Item(string key) =>
    Items.TryGetValue(key, out double? value) && value is { } amount &&
    double.IsFinite(amount) ? amount : null;
  /// <summary>
  /// Lets a caller supply its own value for a factor, keyed by FactorKey, with a Reason.
  /// </summary>
  [JsonPropertyName("factorOverrides")]
  public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = [];
  /// <summary>
  /// One entry per region, carrying that region's rate and catastrophe assumptions.
  /// </summary>
  [JsonPropertyName("regions")] public List<LicatRegionInput> Regions { get; set; } = [];
  [JsonPropertyName("assets")] public List<CanadaAssetLineInput> Assets { get; set; } = [];
  [JsonPropertyName("liabilities")] public List<LicatLiabilityLineInput> Liabilities { get; set; } = [];
  [JsonPropertyName("trades")] public List<CanadaTradeLineInput> Trades { get; set; } = [];
}

/// <summary>
/// Run-level options for a LICAT calculation.
/// </summary>
public sealed class LicatSettingsInput
{
  [JsonPropertyName("entityName")] public string EntityName { get; set; } = string.Empty;
  /// <summary>
  /// Defaults to true, so only an explicit false in the JSON turns it off.
  /// </summary>
  [JsonPropertyName("projectLicat")] public bool ProjectLicat { get; set; } = true;
  [JsonPropertyName("mainRegion")] public string MainRegion { get; set; } = string.Empty;
}

/// <summary>Canadian MCT (P&amp;C) input contract.  Independent from the LICAT
/// contract above.</summary>
public sealed class MctInputs
{
  /// <summary>
  /// Same case-insensitive store as the LICAT contract, kept separately.
  /// </summary>
  private Dictionary<string, double?> _items =
    new(StringComparer.OrdinalIgnoreCase);

  [JsonPropertyName("settings")] public MctSettingsInput Settings { get; set; } = new();
  /// <summary>Missing metrics remain absent.  This deliberately never invents a
  /// zero value.</summary>
  [JsonPropertyName("metrics")]
  public Dictionary<string, double?> Items {
    get => _items;
    // Copies into a case-insensitive dictionary, as in LicatInputs. For example, metrics {"ABC":
    // 5, "x": NaN} give Item("abc") = 5 and Item("x") = null.
    set => _items = new((value ?? new()), StringComparer.OrdinalIgnoreCase);
  }
  /// <summary>Recognized finite metric, without treating an absent amount as
  /// zero.</summary>
  public double? Item(string key) =>
    Items.TryGetValue(key, out double? value) && value is { } amount &&
    double.IsFinite(amount) ? amount : null;
  [JsonPropertyName("factorOverrides")]
  public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = [];
  [JsonPropertyName("assets")] public List<CanadaAssetLineInput> Assets { get; set; } = [];
  /// <summary>Class metadata per liability line.</summary>
  [JsonPropertyName("liabilities")] public List<MctLiabilityLineInput> Liabilities { get; set; } = [];
  [JsonPropertyName("trades")] public List<CanadaTradeLineInput> Trades { get; set; } = [];
}

public sealed class MctSettingsInput
{
  [JsonPropertyName("entityName")] public string EntityName { get; set; } = string.Empty;
  /// <summary>
  /// Defaults to true unless the JSON sets it to false.
  /// </summary>
  [JsonPropertyName("projectMct")] public bool ProjectMct { get; set; } = true;
}

public sealed class CanadaFactorOverrideInput
{
  [JsonPropertyName("factorKey")] public string FactorKey { get; set; } = string.Empty;
  /// <summary>
  /// Not nullable, so an override that leaves out "factor" reads as 0 rather than absent.
  /// </summary>
  [JsonPropertyName("factor")] public double Factor { get; set; }
  [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
}

public sealed class LicatRegionInput
{
  [JsonPropertyName("region")] public string Region { get; set; } = string.Empty;
  [JsonPropertyName("currencies")] public string Currencies { get; set; } = string.Empty;
  /// <summary>
  /// Nullable so that a region with no stated rate stays unset instead of reading as zero.
  /// </summary>
  [JsonPropertyName("ultimateRate")] public double? UltimateRate { get; set; }
  [JsonPropertyName("ultimateRateShockBp")] public double? UltimateRateShockBp { get; set; }
  [JsonPropertyName("indexSpreadBp")] public double? IndexSpreadBp { get; set; }
  [JsonPropertyName("insuranceDiscountRate")] public double? InsuranceDiscountRate { get; set; }
  [JsonPropertyName("catastropheDeathsPerThousand")] public double? CatastropheDeathsPerThousand { get; set; }
}

public sealed class CanadaAssetLineInput
{
  [JsonPropertyName("assetId")] public string AssetId { get; set; } = string.Empty;
  [JsonPropertyName("category")] public string Category { get; set; } = string.Empty;
  [JsonPropertyName("rating")] public string Rating { get; set; } = string.Empty;
  [JsonPropertyName("region")] public string Region { get; set; } = string.Empty;
  /// <summary>
  /// Stays null when not given, which is different from a maturity of zero.
  /// </summary>
  [JsonPropertyName("maturityYears")] public double? MaturityYears { get; set; }
}

public sealed class LicatLiabilityLineInput
{
  [JsonPropertyName("liabilityId")] public string LiabilityId { get; set; } = string.Empty;
  [JsonPropertyName("product")] public string Product { get; set; } = string.Empty;
  [JsonPropertyName("region")] public string Region { get; set; } = string.Empty;
}

public sealed class MctLiabilityLineInput
{
  [JsonPropertyName("liabilityId")] public string LiabilityId { get; set; } = string.Empty;
  [JsonPropertyName("class")] public string Class { get; set; } = string.Empty;
  /// <summary>
  /// Optional amounts for each class. Null means not supplied.
  /// </summary>
  [JsonPropertyName("incurredClaims")] public double? IncurredClaims { get; set; }
  [JsonPropertyName("unexpiredCoverage")] public double? UnexpiredCoverage { get; set; }
  /// <summary>Optional 12-month premiums received for the class.</summary>
  [JsonPropertyName("premiumsReceived12m")] public double? PremiumsReceived12m { get; set; }
}

public sealed class CanadaTradeLineInput
{
  [JsonPropertyName("tradeId")] public string TradeId { get; set; } = string.Empty;
  [JsonPropertyName("counterpartyRating")] public string CounterpartyRating { get; set; } = string.Empty;
  /// <summary>
  /// Null means no collateral figure was given, which is different from zero collateral.
  /// </summary>
  [JsonPropertyName("collateral")] public double? Collateral { get; set; }
  [JsonPropertyName("hedgedAssets")] public string HedgedAssets { get; set; } = string.Empty;
}
