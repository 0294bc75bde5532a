/*
 * Canonical option strings and normalisers for capital-model choices, plus an editable row
 * describing another liability for projection. Each key class exposes a fixed All list, and its
 * IsSupported and Normalize methods compare input after trimming and ignoring case. Aggregation
 * keys and stress modules also accept the hyphenated "Non-life" spelling and map it to "NonLife".
 * DisplayName calls Normalize first, so every accepted spelling gets the same label, and unknown
 * text passes through trimmed. OtherLiabilityInput clamps or defaults each value in its setter
 * before handing it to SetProperty, and excludes its base-currency conversion fields from JSON
 * serialization.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Method choices that are shared by the line-by-line calculators and by the
/// aggregate summary. Keeping the canonical strings here prevents small naming
/// differences in the UI from silently changing a regulatory calculation.
/// </summary>
public static class CapitalAggregationKeys
{
    public const string Market = "Market";
    public const string Counterparty = "Counterparty";
    public const string Life = "Life";
    public const string Health = "Health";
    public const string NonLife = "NonLife";
    public const string Basic = "Basic";
    public const string Operational = "Operational";
    public const string LacTp = "LacTp";
    public const string LacDt = "LacDt";
    public const string Total = "Total";

    /// <summary>
    /// IsSupported and Normalize both search this list. A key added here also needs a DisplayName
    /// case, or its label falls back to the raw key.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Market, Counterparty, Life, Health, NonLife, Basic, Operational,
        LacTp, LacDt, Total
    ];

    public static bool IsSupported(string? value)
    {
        // The hyphenated form is accepted at input boundaries,
        // but Normalize always returns the canonical key.
        return All.Any(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            || (value ?? string.Empty).Trim().Equals("Non-life", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the canonical casing for known keys, for example " basic " becomes "Basic" and
    /// "non-LIFE" becomes "NonLife". Unknown text comes back trimmed but otherwise unchanged, and
    /// null becomes an empty string. Callers that need a valid key must check IsSupported as well.
    /// </summary>
    public static string Normalize(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Equals("Non-life", StringComparison.OrdinalIgnoreCase))
        {
            return NonLife;
        }

        return All.FirstOrDefault(x => x.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    public static string DisplayName(string? value)
    {
        // The switch compares the constant strings ordinally and case-sensitively. It still
        // matches mixed-case input because Normalize has already returned the canonical casing.
        return Normalize(value) switch
        {
            Market => "Market SCR",
            Counterparty => "Counterparty default SCR",
            Life => "Life underwriting SCR",
            Health => "Health underwriting SCR",
            NonLife => "Non-life underwriting SCR",
            Basic => "Basic SCR",
            Operational => "Operational risk",
            LacTp => "Loss-absorbing capacity of technical provisions",
            LacDt => "Loss-absorbing capacity of deferred taxes",
            Total => "Total SCR",
            var other => other
        };
    }
}

public static class CapitalModelInputMethods
{
    public const string CalibrationFactor = "Calibration factor";
    public const string ExternalCapitalAmount = "External capital amount";

    public static readonly IReadOnlyList<string> All =
    [
        CalibrationFactor,
        ExternalCapitalAmount
    ];

    /// <summary>
    /// A non-null externalCapital forces ExternalCapitalAmount whatever the text says, including a
    /// value of 0 and text reading "Calibration factor". Otherwise only the three external
    /// spellings select it. Anything else, including null, empty or unknown text, falls back to
    /// CalibrationFactor, so this method never returns an unknown value.
    /// </summary>
    public static string Normalize(string? value, double? externalCapital = null)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Equals(ExternalCapitalAmount, StringComparison.OrdinalIgnoreCase)
            || text.Equals("ExternalCapital", StringComparison.OrdinalIgnoreCase)
            || text.Equals("External capital", StringComparison.OrdinalIgnoreCase)
            || externalCapital.HasValue
            ? ExternalCapitalAmount
            : CalibrationFactor;
    }
}

public static class UnderwritingStressModules
{
    public const string Life = "Life";
    public const string Health = "Health";
    public const string NonLife = "NonLife";

    public static readonly IReadOnlyList<string> All = [Life, Health, NonLife];

    /// <summary>
    /// Uses the same trimming, case-insensitive matching and "Non-life" alias as
    /// CapitalAggregationKeys.
    /// </summary>
    public static bool IsSupported(string? value)
    {
        return All.Any(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            || (value ?? string.Empty).Trim().Equals("Non-life", StringComparison.OrdinalIgnoreCase);
    }

    public static string Normalize(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Equals("Non-life", StringComparison.OrdinalIgnoreCase))
        {
            return NonLife;
        }

        return All.FirstOrDefault(x => x.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>
    /// Life and Health display as their keys. NonLife displays as the hyphenated "Non-life", which
    /// Normalize also accepts, so the label can be fed back in.
    /// </summary>
    public static string DisplayName(string? value)
    {
        return Normalize(value) switch
        {
            Life => Life,
            Health => Health,
            NonLife => "Non-life",
            var other => other
        };
    }
}

public static class OtherLiabilityProjectionTreatments
{
    public const string Carry = "Carry";
    public const string LinearRunoff = "Linear runoff";
    public const string BulletMaturity = "Bullet maturity";
    public const string RefinanceAtMaturity = "Refinance at maturity";

    public static readonly IReadOnlyList<string> All =
    [
        Carry, LinearRunoff, BulletMaturity, RefinanceAtMaturity
    ];

    /// <summary>
    /// Has no alias handling. Only the four listed names pass, compared after trimming and ignoring
    /// case.
    /// </summary>
    public static bool IsSupported(string? value)
        => All.Any(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
}

public sealed class OtherLiabilityInput : ObservableObject
{
    /// <summary>
    /// The default Id is the first 8 hex characters of a new GUID in "N" format (32 digits, no
    /// hyphens). It is random per instance, so unsaved rows do not share an Id.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N")[..8];
    private string _name = "New other liability";
    private string _category = "Other liability";
    private string _currency = "GBP";
    private double _amount;
    private string _projectionTreatment = OtherLiabilityProjectionTreatments.Carry;
    private double? _projectionPrincipal;
    private DateTime? _maturityDate;
    private double _annualRunoffRate;
    private double _refinancePercentage;
    private double _refinanceTermYears = 5;
    private double _couponRate;
    private int _couponFrequency = 1;
    private double _refinanceSpreadBp;
    private string _source = string.Empty;
    private string _note = string.Empty;
    private double _fxRateToBase = 1;
    private double _baseCurrencyAmount;
    private string _displayBaseCurrency = "GBP";

    public string Id
    {
        get => _id;
        // A blank or whitespace value generates a fresh 8-character Id rather than storing an
        // empty one. Other values are trimmed.
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim());
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, string.IsNullOrWhiteSpace(value) ? "Other liability" : value.Trim());
    }

    public string Currency
    {
        get => _currency;
        // Blank input falls back to GBP, and other text is trimmed and upper-cased. For example, "
        // eur " is stored as "EUR".
        set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant());
    }

    public double Amount
    {
        get => _amount;
        // Negative amounts are stored as 0.
        set => SetProperty(ref _amount, Math.Max(0, value));
    }

    public string ProjectionTreatment
    {
        get => _projectionTreatment;
        // Blank input falls back to Carry. Other text is trimmed and stored as given, without
        // being checked against OtherLiabilityProjectionTreatments.
        set => SetProperty(ref _projectionTreatment, string.IsNullOrWhiteSpace(value)
            ? OtherLiabilityProjectionTreatments.Carry
            : value.Trim());
    }

    public double? ProjectionPrincipal
    {
        get => _projectionPrincipal;
        // Null stays null, meaning no principal was given, and a negative value becomes 0.
        set => SetProperty(ref _projectionPrincipal, value is { } amount ? Math.Max(0, amount) : null);
    }

    public DateTime? MaturityDate
    {
        get => _maturityDate;
        // Only the date part is kept. A value carrying a time of day is truncated to midnight.
        set => SetProperty(ref _maturityDate, value?.Date);
    }

    public double AnnualRunoffRate
    {
        get => _annualRunoffRate;
        // A fraction per year, clamped to 0..1. For example, 1.5 becomes 1 and -0.2 becomes 0.
        set => SetProperty(ref _annualRunoffRate, Math.Clamp(value, 0, 1));
    }

    public double RefinancePercentage
    {
        get => _refinancePercentage;
        set => SetProperty(ref _refinancePercentage, Math.Clamp(value, 0, 1));
    }

    public double RefinanceTermYears
    {
        get => _refinanceTermYears;
        // Has a floor of a quarter-year. For example, 0 or 0.1 becomes 0.25.
        set => SetProperty(ref _refinanceTermYears, Math.Max(0.25, value));
    }

    public double CouponRate
    {
        get => _couponRate;
        set => SetProperty(ref _couponRate, Math.Max(0, value));
    }

    public int CouponFrequency
    {
        get => _couponFrequency;
        // Limited to 1..12 payments a year. For example, 0 becomes 1 and 24 becomes 12.
        set => SetProperty(ref _couponFrequency, Math.Clamp(value, 1, 12));
    }

    public double RefinanceSpreadBp
    {
        get => _refinanceSpreadBp;
        // Stored unclamped, so a negative spread is allowed.
        set => SetProperty(ref _refinanceSpreadBp, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value ?? string.Empty);
    }

    /// <summary>
    /// Marked JsonIgnore, like BaseCurrencyAmount and DisplayBaseCurrency. It is not written to
    /// JSON, and a row read back from JSON keeps its defaults until set again.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double FxRateToBase
    {
        get => _fxRateToBase;
        set => SetProperty(ref _fxRateToBase, value);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public double BaseCurrencyAmount
    {
        get => _baseCurrencyAmount;
        set => SetProperty(ref _baseCurrencyAmount, value);
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayBaseCurrency
    {
        get => _displayBaseCurrency;
        // Unlike Currency, null becomes an empty string rather than GBP.
        set => SetProperty(ref _displayBaseCurrency, value ?? string.Empty);
    }
}
