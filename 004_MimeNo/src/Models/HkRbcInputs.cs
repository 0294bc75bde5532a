/*
 * Bundles key-value items, settings, and per-line asset, liability, trade and catastrophe inputs
 * for an HK RBC calculation. Items stays case-insensitive however it is assigned, and Item filters
 * out unusable values. HasInputs reports whether anything departs from a freshly constructed
 * instance.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>Top-level HKIA RBC input bundle: key-value items, settings, and line inputs.</summary>
public sealed class HkRbcInputs
{
    private System.Collections.Generic.Dictionary<string, double?> _items = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The setter copies the incoming dictionary into a new one with the OrdinalIgnoreCase
    /// comparer, so one built with a case-sensitive comparer still finds "Key" and "KEY" alike, and
    /// later changes to the source are not seen. Null becomes empty, and a source holding two keys
    /// that differ only by case makes the copy throw ArgumentException.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, double?> Items { get => _items; set => _items = new System.Collections.Generic.Dictionary<string, double?>(value ?? new System.Collections.Generic.Dictionary<string, double?>(), System.StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Returns a value only when the key exists and its value is non-null and finite; a missing
    /// key, a null entry, NaN or infinity all give null, and a null key makes TryGetValue throw.
    /// </summary>
    public double? Item(string key) => Items.TryGetValue(key, out var v) && v is { } d && double.IsFinite(d) ? d : null;

    /// <summary>
    /// A fresh instance reports no inputs; turning ProjectHkRbc off or setting HomeCurrency to
    /// "USD" makes HasInputs true, while " hkd " keeps it false because the comparison trims and
    /// ignores case.
    /// </summary>
    public HkRbcSettingsInput Settings { get; set; } = new();

    /// <summary>Sentinel home currency "HKD" counts as absent for settings-only activation.</summary>
    [JsonIgnore]
    public bool HasInputs =>
        Items.Count > 0
        || FactorOverrides.Count > 0
        || CatastropheExposures.Count > 0
        || Assets.Count > 0
        || Liabilities.Count > 0
        || Trades.Count > 0
        || !string.IsNullOrWhiteSpace(Settings.EntityName)
        || !string.IsNullOrWhiteSpace(Settings.CompanyType)
        || !string.IsNullOrWhiteSpace(Settings.RulesBasis)
        || !string.IsNullOrWhiteSpace(Settings.CreditSpreadMethod)
        || !string.IsNullOrWhiteSpace(Settings.CurrentEstimateBasis)
        || !Settings.ProjectHkRbc
        || (!string.IsNullOrWhiteSpace(Settings.HomeCurrency)
            && !string.Equals(Settings.HomeCurrency.Trim(), "HKD", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts empty like the other lists; any entry in any of these five lists makes HasInputs
    /// true.
    /// </summary>
    public System.Collections.Generic.List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = new();

    public System.Collections.Generic.List<HkRbcCatastropheExposureInput> CatastropheExposures { get; set; } = new();
    public System.Collections.Generic.List<HkRbcAssetLineInput> Assets { get; set; } = new();
    public System.Collections.Generic.List<HkRbcLiabilityLineInput> Liabilities { get; set; } = new();
    public System.Collections.Generic.List<HkRbcTradeLineInput> Trades { get; set; } = new();
}

public sealed class HkRbcSettingsInput
{
    public string EntityName { get; set; } = string.Empty;
    public string CompanyType { get; set; } = string.Empty;
    public bool ProjectHkRbc { get; set; } = true;
    /// <summary>
    /// The "HKD" default and the true ProjectHkRbc match the checks in HasInputs, so default
    /// settings contribute nothing to it, and the empty strings likewise count as absent.
    /// </summary>
    public string HomeCurrency { get; set; } = "HKD";
    public string RulesBasis { get; set; } = string.Empty;
    public string CreditSpreadMethod { get; set; } = string.Empty;
    public string CurrentEstimateBasis { get; set; } = string.Empty;
}

public sealed class HkRbcCatastropheExposureInput
{
    public string Region { get; set; } = string.Empty;
    public string Peril { get; set; } = string.Empty;
    public double Exposure { get; set; }
    /// <summary>
    /// Nullable fields in the line inputs keep an unstated value distinct from 0 or false.
    /// </summary>
    public double? Recoveries { get; set; }
    public string Basis { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class HkRbcAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string RatingBand { get; set; } = string.Empty;
    public double? Duration { get; set; }
    public string Fund { get; set; } = string.Empty;
    public double? PolicyholderShare { get; set; }
    public double? FdbAbsorption { get; set; }
    public string Infrastructure { get; set; } = string.Empty;
    public bool? GreenBond { get; set; }
}

public sealed class HkRbcLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public bool? GroupBusiness { get; set; }
    public string Component { get; set; } = string.Empty;
    public double? Moce { get; set; }
    public double? MatchingAdjustment { get; set; }
    public double? MaInterestUp { get; set; }
    public double? MaInterestDown { get; set; }
    public double? MaSpreadStress { get; set; }
    public double? MaEquityStress { get; set; }
    public double? NetPremium { get; set; }
    public double? GrossPremium12m { get; set; }
    public double? AverageLiability { get; set; }
    public string Fund { get; set; } = string.Empty;
    public string MorbidityCategory { get; set; } = string.Empty;
    public string ExpenseRegion { get; set; } = string.Empty;
    public double? FdbAbsorption { get; set; }
    public bool? ShortTermCover { get; set; }
}

public sealed class HkRbcTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;
    public string CounterpartyBand { get; set; } = string.Empty;
    public double? Collateral { get; set; }
    public string Fund { get; set; } = string.Empty;
}
