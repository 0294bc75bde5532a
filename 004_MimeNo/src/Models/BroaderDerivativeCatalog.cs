/*
 * Defines a fixed catalog of allowed text values for derivative terms and maps free input onto it.
 * Each normalizer trims the input, matches it case-insensitively against its list and returns the
 * list's own spelling, or a fixed fallback when nothing matches. The sign helpers run these
 * normalizers and turn a position or direction into +1 or -1. The terms class routes each
 * catalog-backed string setter through the matching normalizer, so those properties only ever hold
 * catalog spellings, and it stores every value through the inherited SetProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

public static class BroaderDerivativeCatalog
{
    /// <summary>
    /// Constants let other code refer to these entries without repeating the literal. The commodity
    /// constant and all three volatility constants also appear in the lists below.
    /// </summary>
    public const string CommodityUnderlying = "Commodity / alternative";
    public const string Lognormal = "Lognormal";
    public const string Normal = "Normal";
    public const string ShiftedLognormal = "Shifted lognormal";

    public static readonly string[] Positions = ["Long", "Short"];
    /// <summary>
    /// Index 0 is the default direction, both for NormalizeFraDirection and for the terms class.
    /// The second entry begins with Pay floating, which FraDirectionSign turns into -1. Reordering
    /// or rewording the entries therefore changes both defaults and signs.
    /// </summary>
    public static readonly string[] FraDirections =
    [
        "Receive floating / pay fixed",
        "Pay floating / receive fixed"
    ];
    /// <summary>
    /// Follows the same pattern as the FRA directions: index 0 is the default, and the entry
    /// beginning with Pay total gives sign -1.
    /// </summary>
    public static readonly string[] TotalReturnDirections =
    [
        "Receive total return",
        "Pay total return"
    ];
    /// <summary>
    /// List order plays no part in matching. Interest rate is the fallback for unknown text, and
    /// the commodity entry reuses the constant above.
    /// </summary>
    public static readonly string[] UnderlyingRiskTypes =
    [
        "Interest rate",
        "Bond / loan",
        "Equity / equity index",
        "FX",
        "Property",
        CommodityUnderlying,
        "Other"
    ];
    public static readonly string[] FinancingRateTypes = ["Fixed", "Floating"];
    public static readonly string[] SettlementTypes = ["Cash", "Physical"];
    /// <summary>
    /// Holds the three canonical volatility spellings. TryNormalizeVolatilityType accepts these
    /// plus a few aliases.
    /// </summary>
    public static readonly string[] VolatilityTypes =
        [Lognormal, Normal, ShiftedLognormal];

    /// <summary>
    /// Any text that does not match, including null or whitespace, becomes Long. For example, '
    /// short ' trims and matches case-insensitively, returning Short.
    /// </summary>
    public static string NormalizePosition(string? value) =>
        Normalize(value, Positions, "Long");

    public static string NormalizeFraDirection(string? value) =>
        Normalize(value, FraDirections, FraDirections[0]);

    public static string NormalizeTotalReturnDirection(string? value) =>
        Normalize(value, TotalReturnDirections, TotalReturnDirections[0]);

    public static string NormalizeUnderlyingRiskType(string? value) =>
        Normalize(value, UnderlyingRiskTypes, "Interest rate");

    public static string NormalizeFinancingRateType(string? value) =>
        Normalize(value, FinancingRateTypes, "Floating");

    public static string NormalizeSettlementType(string? value) =>
        Normalize(value, SettlementTypes, "Cash");

    /// <summary>
    /// Discards the success flag, so an unknown volatility type becomes Lognormal with no signal.
    /// Callers that need to detect this use the Try form.
    /// </summary>
    public static string NormalizeVolatilityType(string? value) =>
        TryNormalizeVolatilityType(value, out var type) ? type : Lognormal;

    public static bool TryNormalizeVolatilityType(string? value, out string type)
    {
        // Null becomes empty after the trim, and empty counts as a request for the default, so
        // blank input returns true with Lognormal.
        var text = value?.Trim() ?? string.Empty;
        // Aliases are checked first: empty, Black or Black-76 give Lognormal; Bachelier gives
        // Normal; Shifted or Shifted Black give Shifted lognormal. Otherwise a case-insensitive
        // match against the three canonical names is taken, and no match leaves an empty string.
        // For example, 'bachelier' gives Normal, 'shifted lognormal' gives Shifted lognormal, and
        // 'SABR' gives empty.
        type = text.Length == 0 ||
                text.Equals("Black", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Black-76", StringComparison.OrdinalIgnoreCase)
            ? Lognormal
            : text.Equals("Bachelier", StringComparison.OrdinalIgnoreCase)
                ? Normal
                : text.Equals("Shifted", StringComparison.OrdinalIgnoreCase) ||
                  text.Equals("Shifted Black", StringComparison.OrdinalIgnoreCase)
                    ? ShiftedLognormal
                    : VolatilityTypes.FirstOrDefault(v =>
                        v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        // A non-empty result means a recognised name or alias was found.
        if (type.Length > 0)
        {
            return true;
        }
        // On failure the out value is still set to Lognormal, so callers get a usable type
        // alongside false.
        type = Lognormal;
        return false;
    }

    /// <summary>
    /// Normalizes first, so anything other than a recognised Short, including null, gives +1.
    /// </summary>
    public static double PositionSign(string? value) =>
        NormalizePosition(value).Equals("Short", StringComparison.OrdinalIgnoreCase) ? -1d : 1d;

    /// <summary>
    /// The default receive-floating direction gives +1, and only the pay-floating entry gives -1.
    /// Unrecognised text falls back to the default and so also gives +1.
    /// </summary>
    public static double FraDirectionSign(string? value) =>
        NormalizeFraDirection(value).StartsWith("Pay floating", StringComparison.OrdinalIgnoreCase) ? -1d : 1d;

    /// <summary>
    /// Only the pay-total entry gives -1. Unknown or null text normalizes to Receive total return
    /// and so gives +1.
    /// </summary>
    public static double TotalReturnSign(string? value) =>
        NormalizeTotalReturnDirection(value).StartsWith("Pay total", StringComparison.OrdinalIgnoreCase) ? -1d : 1d;

    /// <summary>
    /// Shared matcher that returns the allowed list's own casing rather than the caller's. For
    /// example, '  physical ' against SettlementTypes returns Physical, while 'Phys' returns the
    /// fallback Cash.
    /// </summary>
    private static string Normalize(
        string? value,
        IReadOnlyList<string> allowed,
        string fallback)
    {
        var text = value?.Trim() ?? string.Empty;
        // FirstOrDefault yields null when nothing matches, and the null-coalescing step replaces
        // that with the fallback. The fallback is returned as given, without checking that it is
        // in the list.
        return allowed.FirstOrDefault(v => v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    }
}

/// <summary>
/// Holds mutable terms for one derivative. Every setter stores through SetProperty, and string
/// setters normalize first, so a value such as 'gbp ' is stored as GBP.
/// </summary>
public sealed class BroaderDerivativeTermsInput : Infrastructure.ObservableObject
{
    /// <summary>
    /// The initial values match the catalog fallbacks (Long, the first FRA and total-return
    /// directions, Interest rate, Lognormal, Floating, Cash), so a new instance already holds
    /// normalized values.
    /// </summary>
    private string _position = "Long";
    private string _fraDirection = BroaderDerivativeCatalog.FraDirections[0];
    private string _totalReturnDirection = BroaderDerivativeCatalog.TotalReturnDirections[0];
    private string _underlyingRiskType = "Interest rate";
    private string _underlyingName = string.Empty;
    /// <summary>
    /// Both currencies default to GBP, the same value NormalizeCurrency returns for blank input.
    /// </summary>
    private string _underlyingCurrency = "GBP";
    private string _settlementCurrency = "GBP";
    private double _notional = 100;
    private double _quantity = 1;
    private double _contractMultiplier = 1;
    private double _contractPrice = 100;
    private double _underlyingSpot = 100;
    private double _underlyingInitialPrice = 100;
    private double _strikePrice = 100;
    private double _volatility = 0.20;
    private string _volatilityType = BroaderDerivativeCatalog.Lognormal;
    private double _forwardStartYears = 0.5;
    private double _referencePeriodYears = 0.5;
    private double _underlyingTenorYears = 5;
    /// <summary>
    /// Payment frequencies are ints, defaulting to 2 for the underlying and 4 for financing. Their
    /// setters store any value without range checks.
    /// </summary>
    private int _underlyingPaymentFrequency = 2;
    private double _contractRate = 0.03;
    private string _financingRateType = "Floating";
    private double _financingRate = 0.03;
    private int _financingPaymentFrequency = 4;
    private double _underlyingModifiedDuration = 5;
    private double _underlyingConvexity = 30;
    private double _underlyingSpreadDuration = 5;
    private double _underlyingSpreadStress = 0.015;
    private string _settlementType = "Cash";

    public string Position
    {
        get => _position;
        // Because normalization happens inside the setter, assigning unknown text stores Long, not
        // the text given.
        set => SetProperty(ref _position, BroaderDerivativeCatalog.NormalizePosition(value));
    }

    public string FraDirection
    {
        get => _fraDirection;
        set => SetProperty(ref _fraDirection, BroaderDerivativeCatalog.NormalizeFraDirection(value));
    }

    public string TotalReturnDirection
    {
        get => _totalReturnDirection;
        set => SetProperty(ref _totalReturnDirection, BroaderDerivativeCatalog.NormalizeTotalReturnDirection(value));
    }

    public string UnderlyingRiskType
    {
        get => _underlyingRiskType;
        set => SetProperty(ref _underlyingRiskType, BroaderDerivativeCatalog.NormalizeUnderlyingRiskType(value));
    }

    public string UnderlyingName
    {
        get => _underlyingName;
        // The name is only trimmed, with null stored as empty. It is not checked against any list.
        set => SetProperty(ref _underlyingName, value?.Trim() ?? string.Empty);
    }

    public string UnderlyingCurrency
    {
        get => _underlyingCurrency;
        // The currency is trimmed and upper-cased, so 'usd ' is stored as USD, and blank or null
        // becomes GBP. The code is not checked against any currency list.
        set => SetProperty(ref _underlyingCurrency, NormalizeCurrency(value));
    }
    public string SettlementCurrency
    {
        get => _settlementCurrency;
        set => SetProperty(ref _settlementCurrency, NormalizeCurrency(value));
    }
    /// <summary>
    /// Numeric setters store whatever they receive, including NaN or negatives. Only
    /// VolatilityShift filters out non-finite input.
    /// </summary>
    public double Notional
    {
        get => _notional;
        set => SetProperty(ref _notional, value);
    }
    public double Quantity
    {
        get => _quantity;
        set => SetProperty(ref _quantity, value);
    }
    public double ContractMultiplier
    {
        get => _contractMultiplier;
        set => SetProperty(ref _contractMultiplier, value);
    }
    public double ContractPrice
    {
        get => _contractPrice;
        set => SetProperty(ref _contractPrice, value);
    }
    public double UnderlyingSpot
    {
        get => _underlyingSpot;
        set => SetProperty(ref _underlyingSpot, value);
    }
    public double UnderlyingInitialPrice
    {
        get => _underlyingInitialPrice;
        set => SetProperty(ref _underlyingInitialPrice, value);
    }
    public double StrikePrice
    {
        get => _strikePrice;
        set => SetProperty(ref _strikePrice, value);
    }
    public double Volatility
    {
        get => _volatility;
        set => SetProperty(ref _volatility, value);
    }
    public string VolatilityType
    {
        get => _volatilityType;
        // Unknown types are stored as Lognormal by the non-Try normalizer, so the setter never
        // keeps unrecognised text.
        set => SetProperty(ref _volatilityType, BroaderDerivativeCatalog.NormalizeVolatilityType(value));
    }

    /// <summary>
    /// Internal and marked JsonIgnore, so it is left out of serialized output. Nothing in this
    /// class writes it, and the VolatilityType setter does not record rejected text here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string UnrecognisedVolatilityType { get; set; } = string.Empty;
    public double VolatilityShift
    {
        get => _volatilityShift;
        // Infinity and NaN are replaced with 0, so a non-finite shift reads as no shift. Finite
        // values, including negatives, pass through unchanged.
        set => SetProperty(ref _volatilityShift, double.IsFinite(value) ? value : 0d);
    }
    /// <summary>
    /// Backing fields declared after their properties take the language defaults of 0 or false,
    /// unlike the initialized fields at the top.
    /// </summary>
    private double _volatilityShift;
    public double IncomeYield
    {
        get => _incomeYield;
        set => SetProperty(ref _incomeYield, value);
    }
    private double _incomeYield;
    public double ExpectedPriceReturn
    {
        get => _expectedPriceReturn;
        set => SetProperty(ref _expectedPriceReturn, value);
    }
    private double _expectedPriceReturn;
    public double ForwardStartYears
    {
        get => _forwardStartYears;
        set => SetProperty(ref _forwardStartYears, value);
    }
    public double ReferencePeriodYears
    {
        get => _referencePeriodYears;
        set => SetProperty(ref _referencePeriodYears, value);
    }
    public double UnderlyingTenorYears
    {
        get => _underlyingTenorYears;
        set => SetProperty(ref _underlyingTenorYears, value);
    }
    public int UnderlyingPaymentFrequency
    {
        get => _underlyingPaymentFrequency;
        set => SetProperty(ref _underlyingPaymentFrequency, value);
    }
    public double ContractRate
    {
        get => _contractRate;
        set => SetProperty(ref _contractRate, value);
    }
    public string FinancingRateType
    {
        get => _financingRateType;
        // Unknown or blank input becomes Floating, matching the field's initial value.
        set => SetProperty(ref _financingRateType,
            BroaderDerivativeCatalog.NormalizeFinancingRateType(value));
    }
    public double FinancingRate
    {
        get => _financingRate;
        set => SetProperty(ref _financingRate, value);
    }
    public double FinancingMargin
    {
        get => _financingMargin;
        set => SetProperty(ref _financingMargin, value);
    }
    private double _financingMargin;
    public int FinancingPaymentFrequency
    {
        get => _financingPaymentFrequency;
        set => SetProperty(ref _financingPaymentFrequency, value);
    }
    public double UnderlyingModifiedDuration
    {
        get => _underlyingModifiedDuration;
        set => SetProperty(ref _underlyingModifiedDuration, value);
    }
    public double UnderlyingConvexity
    {
        get => _underlyingConvexity;
        set => SetProperty(ref _underlyingConvexity, value);
    }
    public double UnderlyingSpreadDuration
    {
        get => _underlyingSpreadDuration;
        set => SetProperty(ref _underlyingSpreadDuration, value);
    }
    public double UnderlyingSpreadStress
    {
        get => _underlyingSpreadStress;
        set => SetProperty(ref _underlyingSpreadStress, value);
    }
    public string SettlementType
    {
        get => _settlementType;
        set => SetProperty(ref _settlementType, BroaderDerivativeCatalog.NormalizeSettlementType(value));
    }
    public bool ExchangeTraded
    {
        get => _exchangeTraded;
        set => SetProperty(ref _exchangeTraded, value);
    }
    private bool _exchangeTraded;
    public bool CentrallyCleared
    {
        get => _centrallyCleared;
        set => SetProperty(ref _centrallyCleared, value);
    }
    private bool _centrallyCleared;
    public bool DailyMargined
    {
        get => _dailyMargined;
        set => SetProperty(ref _dailyMargined, value);
    }
    private bool _dailyMargined;
    public double InitialMarginBase
    {
        get => _initialMarginBase;
        set => SetProperty(ref _initialMarginBase, value);
    }
    private double _initialMarginBase;
    public double VariationMarginBase
    {
        get => _variationMarginBase;
        set => SetProperty(ref _variationMarginBase, value);
    }
    private double _variationMarginBase;
    /// <summary>
    /// Shared by both currency properties. For example, ' eur' becomes EUR, and an empty or null
    /// value becomes GBP.
    /// </summary>
    private static string NormalizeCurrency(string? value) => string.IsNullOrWhiteSpace(value)
        ? "GBP"
        : value.Trim().ToUpperInvariant();
}
