/*
 * Holds the inputs for a cross run: free-form numeric items keyed case-insensitively, factor
 * overrides, run settings, and asset, liability and trade lines. The line types are plain property
 * bags whose optional numbers and flags are nullable, so an unset value stays distinct from zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public sealed class CrossInputs
{
    private Dictionary<string, double?> _items = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, double?> Items
    {
        get => _items;
        // The setter copies the incoming dictionary into one with a case-insensitive comparer, so
        // lookups ignore case after deserialization too. Null becomes an empty dictionary. Keys
        // that differ only by case, such as "Rate" and "rate", make the copy throw.
        set => _items = new Dictionary<string, double?>(value ?? new Dictionary<string, double?>(), StringComparer.OrdinalIgnoreCase);
    }

    public double? Item(string key)
    {
        // Yields a value only for a finite number. A missing key, a null entry, NaN or an infinity
        // all give null, and a null key throws from TryGetValue.
        return Items.TryGetValue(key, out var v) && v is { } d && double.IsFinite(d) ? d : null;
    }

    /// <summary>
    /// This is computed and excluded from JSON. Among the settings, only EntityName and CompanyType
    /// count, so changing ProjectCross, HomeCurrency or IntegratedRiskRating alone still leaves it
    /// false.
    /// </summary>
    [JsonIgnore]
    public bool HasInputs =>
        Items.Count > 0
        || FactorOverrides.Count > 0
        || Assets.Count > 0
        || Liabilities.Count > 0
        || Trades.Count > 0
        || !string.IsNullOrWhiteSpace(Settings.EntityName)
        || !string.IsNullOrWhiteSpace(Settings.CompanyType);

    public List<CanadaFactorOverrideInput> FactorOverrides { get; set; } = [];

    public CrossSettingsInput Settings { get; set; } = new();

    public List<CrossAssetLineInput> Assets { get; set; } = [];

    public List<CrossLiabilityLineInput> Liabilities { get; set; } = [];

    public List<CrossTradeLineInput> Trades { get; set; } = [];
}

public sealed class CrossSettingsInput
{
    public string EntityName { get; set; } = string.Empty;

    public string CompanyType { get; set; } = string.Empty;

    public bool ProjectCross { get; set; } = true;

    /// <summary>
    /// This default applies whenever the input leaves the currency unset.
    /// </summary>
    public string HomeCurrency { get; set; } = "CNY";

    public string IntegratedRiskRating { get; set; } = string.Empty;
}

public sealed class CrossAssetLineInput
{
    public string AssetId { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Rating { get; set; } = string.Empty;

    public string Market { get; set; } = string.Empty;

    public string Counterparty { get; set; } = string.Empty;

    public double? Duration { get; set; }

    public double? HoldingYears { get; set; }

    public bool? Green { get; set; }

    public double? CapitalRatio { get; set; }

    public double? AgeMonths { get; set; }

    public double? Layers { get; set; }

    public string Account { get; set; } = string.Empty;
}

public sealed class CrossLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;

    public string Line { get; set; } = string.Empty;

    public string Business { get; set; } = string.Empty;

    public double? Premium12m { get; set; }

    public double? ClaimsReserve { get; set; }

    public string LapseType { get; set; } = string.Empty;

    public bool? Technology { get; set; }

    public string Account { get; set; } = string.Empty;
}

public sealed class CrossTradeLineInput
{
    public string TradeId { get; set; } = string.Empty;

    public string CounterpartyRating { get; set; } = string.Empty;

    public string HedgedAssets { get; set; } = string.Empty;

    public double? Collateral { get; set; }

    public double? HedgeEffectiveness { get; set; }
}
