/*
 * Holds the inputs for one hedging derivative, together with its recomputed per-hedge valuation
 * results, and classifies derivative type names. DerivativeInput cleans most values as they are
 * set. Type, protection-direction, index-family and credit-quality-step strings go through the
 * DerivativeCatalog normalizers, so each stores a catalog spelling. Nullable numeric inputs turn
 * non-finite values into null and clamp to their allowed ranges. Read-only properties then derive
 * the CIC category, label, asset class and reference label from the stored type. Valuation outputs
 * and run-time flags carry JsonIgnore, so System.Text.Json skips them when the inputs are saved.
 */
using System.Collections.ObjectModel;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class DerivativeInput : ObservableObject
{
    /// <summary>
    /// The "N" Guid format gives 32 hex digits with no hyphens, and the range keeps the first
    /// eight. The Id setter falls back to the same scheme, so Id is never blank.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N")[..8];
    private string _name = "New hedge";
    private string _derivativeType = "FX Forward";
    private string _counterparty = string.Empty;
    private double _currentMtmBase;
    private double _maturityYears = 1.0;
    private DateTime? _maturityDate;
    private DateTime? _startDate;
    private string _notes = string.Empty;
    private DerivativeLegInput _leg1 = new();
    /// <summary>
    /// Leg2 starts on the pay side. Its setter rebuilds the same shape when given null, so clearing
    /// Leg2 still leaves a "Pay" leg.
    /// </summary>
    private DerivativeLegInput _leg2 = new() { Direction = "Pay" };

    // Credit-derivative fields.
    private string _protectionDirection = "Buy Protection";
    private string _cdsCurrency = "GBP";
    private double _cdsNotional = 100.0;
    private double _contractCouponBps = 100.0;
    private double _marketSpreadBps = 100.0;
    private double _hazardRate = 0.015;
    private double _recoveryRate = 0.40;
    // Standard corporate CDS/CDS-index coupons are normally quarterly.
    private int _cdsPaymentFrequency = 4;
    private bool _accrualOnDefault = true;
    private string _referenceEntity = string.Empty;
    private bool _defaulted;
    private DateTime? _defaultDate;
    private double _realizedRecovery = 0.40;
    private string _indexFamily = "iTraxx Europe Main";
    private string _indexSeries = "Illustrative";
    private string _indexVersion = "1";
    private string _underlyingCreditQualityStep = "Unrated";
    private string _hedgedExposureIds = string.Empty;
    /// <summary>
    /// The empty collection expression makes a new ObservableCollection. The setter also maps null
    /// to an empty one, so Constituents is never null.
    /// </summary>
    private ObservableCollection<CdsConstituentInput> _constituents = [];
    // Current-engine contract terms for broader derivative models.
    private BroaderDerivativeTermsInput _broaderTerms = new();
    private IcsDerivativeCreditSettings _icsCredit = new();
    private IcsNdsrDerivativeSettings _icsNdsr = new();
    private string _inflationSwapStructure = "Year-on-year";
    /// <summary>
    /// Internal and excluded from JSON, so a deserialized instance starts with this empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string UnrecognisedInflationSwapStructure { get; set; } = string.Empty;

    /// <summary>
    /// Null marks an absent value. The setters below also store null for NaN and infinities instead
    /// of keeping them.
    /// </summary>
    private double? _csaDiscountSpreadBp;
    private double? _cvaCounterpartyAnnualPd;
    private double? _cvaLossGivenDefault;
    /// <summary>
    /// These four fields back the SolvencyIi properties further down.
    /// </summary>
    private double? _alvirioCollateralValue;

    private string _alvirioCounterpartyCqs = string.Empty;
    private string _alvirioLgdTreatment = string.Empty;
    private bool? _alvirioCollateralFullCredit;
    private string _alvirioNettingSet = string.Empty;
    private int? _naicCounterpartyDesignation;
    [System.Text.Json.Serialization.JsonIgnore]
    internal string RejectedNaicCounterpartyDesignation { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    internal double? RejectedSolvencyIiCollateralValue { get; set; }

    /// <summary>
    /// Public but excluded from JSON, so after loading these two start again at false and 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCalibrationAdjustment { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public double CalibrationAdjustmentBase { get; set; }

    // Per-hedge valuation outputs (recomputed; not persisted).
    private double _baseCurrencyMtm;
    private double _scrInterestUpLoss;
    private double _scrInterestDownLoss;
    private double _scrInterest;
    private double _scrFx;
    private double _scrCdsSpreadUpLoss;
    private double _scrCdsSpreadDownLoss;
    private double _scrCdsSpread;
    private double _scrEquitySignedLoss;
    private double _scrPropertySignedLoss;
    private double _scrUnderlyingSpreadSignedLoss;
    private double _scrStandaloneMarket;

    public IcsDerivativeCreditSettings IcsCredit
    {
        get => _icsCredit;
        // A null value is swapped for a default settings object, so IcsCredit is never null.
        set => SetProperty(ref _icsCredit, value ?? new IcsDerivativeCreditSettings());
    }

    public string Id
    {
        get => _id;
        // Input is trimmed, so "  ab12 " is stored as "ab12". A blank or whitespace value gets a
        // fresh eight-character id instead of being stored.
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim());
    }
    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    /// <summary>
    /// The match ignores case and stores the catalog spelling, so "interest rate swap" becomes
    /// "Interest Rate Swap". Any unknown or null text becomes "FX Forward".
    /// </summary>
    public string DerivativeType { get => _derivativeType; set => SetProperty(ref _derivativeType, DerivativeCatalog.NormalizeType(value)); }
    public string Counterparty { get => _counterparty; set => SetProperty(ref _counterparty, value ?? string.Empty); }
    public double CurrentMtmBase { get => _currentMtmBase; set => SetProperty(ref _currentMtmBase, value); }
    public double MaturityYears { get => _maturityYears; set => SetProperty(ref _maturityYears, value); }
    public DateTime? MaturityDate
    {
        get => _maturityDate;
        // .Date drops the time of day, so a value at 14:30 is stored as midnight of the same day.
        // Null stays null.
        set => SetProperty(ref _maturityDate, value?.Date);
    }
    public DateTime? StartDate
    {
        get => _startDate;
        set => SetProperty(ref _startDate, value?.Date);
    }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }

    public DerivativeLegInput Leg1 { get => _leg1; set => SetProperty(ref _leg1, value ?? new DerivativeLegInput()); }
    public DerivativeLegInput Leg2 { get => _leg2; set => SetProperty(ref _leg2, value ?? new DerivativeLegInput { Direction = "Pay" }); }
    /// <summary>
    /// Unknown or null text falls back to "Buy Protection".
    /// </summary>
    public string ProtectionDirection { get => _protectionDirection; set => SetProperty(ref _protectionDirection, DerivativeCatalog.NormalizeProtectionDirection(value)); }
    /// <summary>
    /// A blank value becomes "GBP". Other values are trimmed and upper-cased, so " eur " is stored
    /// as "EUR".
    /// </summary>
    public string CdsCurrency { get => _cdsCurrency; set => SetProperty(ref _cdsCurrency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }
    public double CdsNotional { get => _cdsNotional; set => SetProperty(ref _cdsNotional, value); }
    public double ContractCouponBps { get => _contractCouponBps; set => SetProperty(ref _contractCouponBps, value); }
    public double MarketSpreadBps { get => _marketSpreadBps; set => SetProperty(ref _marketSpreadBps, value); }
    public double HazardRate { get => _hazardRate; set => SetProperty(ref _hazardRate, value); }
    public double RecoveryRate { get => _recoveryRate; set => SetProperty(ref _recoveryRate, value); }
    public int CdsPaymentFrequency { get => _cdsPaymentFrequency; set => SetProperty(ref _cdsPaymentFrequency, value); }
    public bool AccrualOnDefault { get => _accrualOnDefault; set => SetProperty(ref _accrualOnDefault, value); }
    public string ReferenceEntity { get => _referenceEntity; set => SetProperty(ref _referenceEntity, value ?? string.Empty); }
    public bool Defaulted { get => _defaulted; set => SetProperty(ref _defaulted, value); }
    public DateTime? DefaultDate
    {
        get => _defaultDate;
        set => SetProperty(ref _defaultDate, value?.Date);
    }
    public double RealizedRecovery { get => _realizedRecovery; set => SetProperty(ref _realizedRecovery, value); }
    /// <summary>
    /// Unlike the other normalizers, an unknown family falls back to "Custom CDS Index" rather than
    /// the first list entry.
    /// </summary>
    public string IndexFamily { get => _indexFamily; set => SetProperty(ref _indexFamily, DerivativeCatalog.NormalizeIndexFamily(value)); }
    public string IndexSeries { get => _indexSeries; set => SetProperty(ref _indexSeries, value ?? string.Empty); }
    public string IndexVersion { get => _indexVersion; set => SetProperty(ref _indexVersion, value ?? string.Empty); }
    /// <summary>
    /// " 3 " is stored as "3". Blank text or a step outside the list, such as "7", is stored as
    /// "Unrated".
    /// </summary>
    public string UnderlyingCreditQualityStep { get => _underlyingCreditQualityStep; set => SetProperty(ref _underlyingCreditQualityStep, DerivativeCatalog.NormalizeCreditQualityStep(value)); }
    public bool Article180ExemptUnderlying { get => _article180ExemptUnderlying; set => SetProperty(ref _article180ExemptUnderlying, value); }
    private bool _article180ExemptUnderlying;
    public bool IsRiskMitigationPolicy { get => _isRiskMitigationPolicy; set => SetProperty(ref _isRiskMitigationPolicy, value); }
    private bool _isRiskMitigationPolicy;
    public bool BasisRiskImmaterial { get => _basisRiskImmaterial; set => SetProperty(ref _basisRiskImmaterial, value); }
    private bool _basisRiskImmaterial;
    public string HedgedExposureIds { get => _hedgedExposureIds; set => SetProperty(ref _hedgedExposureIds, value ?? string.Empty); }
    /// <summary>
    /// Null becomes a new empty collection. Replacing the collection notifies, but edits to its
    /// items notify only through the collection itself.
    /// </summary>
    public ObservableCollection<CdsConstituentInput> Constituents { get => _constituents; set => SetProperty(ref _constituents, value ?? []); }
    public IcsNdsrDerivativeSettings IcsNdsr { get => _icsNdsr; set => SetProperty(ref _icsNdsr, value ?? new IcsNdsrDerivativeSettings()); }
    public BroaderDerivativeTermsInput BroaderTerms { get => _broaderTerms; set => SetProperty(ref _broaderTerms, value ?? new BroaderDerivativeTermsInput()); }
    public string InflationSwapStructure { get => _inflationSwapStructure; set => SetProperty(ref _inflationSwapStructure, InflationSwapStructures.Normalize(value)); }
    public double? CsaDiscountSpreadBp
    {
        get => _csaDiscountSpreadBp;
        // The pattern takes only non-null values, and NaN or an infinity is stored as null. There
        // is no clamp, so negative spreads are kept.
        set => SetProperty(ref _csaDiscountSpreadBp, value is { } v && double.IsFinite(v) ? v : null);
    }

    // Fraction of one year, not basis points.
    public double? CvaCounterpartyAnnualPd
    {
        get => _cvaCounterpartyAnnualPd;
        // Finite values are clamped to [0, 1], so 1.5 becomes 1.0 and -0.2 becomes 0.0. NaN
        // becomes null.
        set => SetProperty(ref _cvaCounterpartyAnnualPd, value is { } v && double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : null);
    }

    // Fraction, not a percentage-point number.
    public double? CvaLossGivenDefault
    {
        get => _cvaLossGivenDefault;
        // Clamped like the PD above: 40 is stored as 1.0, so a percentage-point input saturates
        // rather than scaling.
        set => SetProperty(ref _cvaLossGivenDefault, value is { } v && double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : null);
    }

    public double? SolvencyIiCollateralValue
    {
        get => _alvirioCollateralValue;
        // Negative amounts are floored at zero, so -5 becomes 0. Null and non-finite input become
        // null.
        set => SetProperty(ref _alvirioCollateralValue, value is { } v && double.IsFinite(v) ? Math.Max(0.0, v) : null);
    }

    /// <summary>
    /// The three SolvencyIi strings are trimmed, and null becomes an empty string.
    /// </summary>
    public string SolvencyIiCounterpartyCqs { get => _alvirioCounterpartyCqs; set => SetProperty(ref _alvirioCounterpartyCqs, (value ?? string.Empty).Trim()); }
    public string SolvencyIiLgdTreatment { get => _alvirioLgdTreatment; set => SetProperty(ref _alvirioLgdTreatment, (value ?? string.Empty).Trim()); }
    public bool? SolvencyIiCollateralFullCredit { get => _alvirioCollateralFullCredit; set => SetProperty(ref _alvirioCollateralFullCredit, value); }
    public string SolvencyIiNettingSet { get => _alvirioNettingSet; set => SetProperty(ref _alvirioNettingSet, (value ?? string.Empty).Trim()); }
    public int? NaicCounterpartyDesignation
    {
        get => _naicCounterpartyDesignation;
        // Only designations 1 to 6 are kept, so 0 or 7 is stored as null rather than rejected with
        // an error.
        set => SetProperty(ref _naicCounterpartyDesignation, value is >= 1 and <= 6 ? value : null);
    }

    /// <summary>
    /// The valuation outputs from here down to BaseCurrencyMtm are recomputed and excluded from
    /// JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrInterestUpLoss { get => _scrInterestUpLoss; set => SetProperty(ref _scrInterestUpLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrInterestDownLoss { get => _scrInterestDownLoss; set => SetProperty(ref _scrInterestDownLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrInterest { get => _scrInterest; set => SetProperty(ref _scrInterest, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrFx { get => _scrFx; set => SetProperty(ref _scrFx, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrCdsSpreadUpLoss { get => _scrCdsSpreadUpLoss; set => SetProperty(ref _scrCdsSpreadUpLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrCdsSpreadDownLoss { get => _scrCdsSpreadDownLoss; set => SetProperty(ref _scrCdsSpreadDownLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrCdsSpread { get => _scrCdsSpread; set => SetProperty(ref _scrCdsSpread, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrEquitySignedLoss { get => _scrEquitySignedLoss; set => SetProperty(ref _scrEquitySignedLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrPropertySignedLoss { get => _scrPropertySignedLoss; set => SetProperty(ref _scrPropertySignedLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrUnderlyingSpreadSignedLoss { get => _scrUnderlyingSpreadSignedLoss; set => SetProperty(ref _scrUnderlyingSpreadSignedLoss, value); }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ScrStandaloneMarket { get => _scrStandaloneMarket; set => SetProperty(ref _scrStandaloneMarket, value); }

    [System.Text.Json.Serialization.JsonIgnore]
    public double BaseCurrencyMtm { get => _baseCurrencyMtm; set => SetProperty(ref _baseCurrencyMtm, value); }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCreditDerivative => DerivativeCatalog.IsCreditDerivative(DerivativeType);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCdsIndex => DerivativeType.Equals("CDS Index", StringComparison.OrdinalIgnoreCase);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsBroaderDerivative => DerivativeCatalog.IsBroaderDerivative(DerivativeType);
    [System.Text.Json.Serialization.JsonIgnore]
    public string RegulatoryCicCategory => DerivativeCatalog.CicCategory(DerivativeType);
    [System.Text.Json.Serialization.JsonIgnore]
    public string RegulatoryCicLabel => DerivativeCatalog.CicLabel(DerivativeType);
    [System.Text.Json.Serialization.JsonIgnore]
    public string AssetClass => DerivativeCatalog.AssetClass(DerivativeType);
    /// <summary>
    /// The first guard that matches wins. For example, family "iTraxx Europe Main", series
    /// "Illustrative" and version "1" give "iTraxx Europe Main Illustrative v1". Swap and forward
    /// types get an empty label.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ReferenceLabel => DerivativeType switch
    {
        _ when DerivativeType.Equals("Single-Name CDS", StringComparison.OrdinalIgnoreCase) => ReferenceEntity,
        _ when IsCdsIndex => $"{IndexFamily} {IndexSeries} v{IndexVersion}",
        _ when IsBroaderDerivative => BroaderTerms.UnderlyingName,
        _ => string.Empty
    };

    // Run-time grouping used when several FX forwards
    // are solved as one overlay.
    public string? FxOverlayId { get; set; }
    /// <summary>
    /// These two auto-properties bypass SetProperty, so changing them raises no change
    /// notification, unlike the other settable properties here.
    /// </summary>
    public double? FxOverlayAllocationWeight { get; set; }
}

/// <summary>
/// Static lists of allowed values, with normalizers that snap text onto them and predicates that
/// classify type names. Every check ignores case and treats null as an empty string.
/// </summary>
public static class DerivativeCatalog
{
    /// <summary>
    /// Order matters: Types[0] is the fallback that NormalizeType returns for unknown text.
    /// </summary>
    public static readonly string[] Types =
    [
        "FX Forward", "Interest Rate Swap", "Interest Rate Basis Swap", "Breakeven Inflation Swap", "Cross-Currency Swap", "Forward Rate Agreement",
        "Interest Rate Future", "Bond Future", "Equity Index Future", "FX Future",
        "Call Option", "Put Option", "Payer Swaption", "Receiver Swaption",
        "Total Return Swap",
        "Single-Name CDS", "CDS Index"
    ];
    public static readonly string[] RateTypes = ["Principal", "Fixed", "Floating", "Inflation", "CDS Premium", "CDS Protection"];
    public static readonly string[] Directions = ["Receive", "Pay"];
    public static readonly string[] ProtectionDirections = ["Buy Protection", "Sell Protection"];
    public static readonly string[] CdsIndexFamilies = ["iTraxx Europe Main", "iTraxx Europe Crossover", "CDX.NA.IG", "CDX.NA.HY", "Custom CDS Index"];
    /// <summary>
    /// "Unrated" comes first because NormalizeCreditQualityStep falls back to the first entry.
    /// </summary>
    public static readonly string[] CreditQualitySteps = ["Unrated", "0", "1", "2", "3", "4", "5", "6"];

    public static string NormalizeType(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Trimmed text is compared ignoring case, and the list's own spelling is returned. Null,
        // blank and unknown text all give "FX Forward".
        return Types.FirstOrDefault(v => v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? Types[0];
    }

    public static bool IsCreditDerivative(string? value) => (value ?? string.Empty).Equals("Single-Name CDS", StringComparison.OrdinalIgnoreCase)
        || (value ?? string.Empty).Equals("CDS Index", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The suffix test matches all four future types in Types: interest rate, bond, equity index
    /// and FX.
    /// </summary>
    public static bool IsFuture(string? value) => (value ?? string.Empty).EndsWith("Future", StringComparison.OrdinalIgnoreCase);
    public static bool IsInterestRateBasisSwap(string? value) => (value ?? string.Empty).Equals("Interest Rate Basis Swap", StringComparison.OrdinalIgnoreCase);
    public static bool IsFra(string? value) => (value ?? string.Empty).Equals("Forward Rate Agreement", StringComparison.OrdinalIgnoreCase);
    public static bool IsOption(string? value) => (value ?? string.Empty).Equals("Call Option", StringComparison.OrdinalIgnoreCase)
        || (value ?? string.Empty).Equals("Put Option", StringComparison.OrdinalIgnoreCase);
    public static bool IsSwaption(string? value) => (value ?? string.Empty).Equals("Payer Swaption", StringComparison.OrdinalIgnoreCase)
        || (value ?? string.Empty).Equals("Receiver Swaption", StringComparison.OrdinalIgnoreCase);
    public static bool IsTrs(string? value) => (value ?? string.Empty).Equals("Total Return Swap", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True for futures, FRAs, options, swaptions and total return swaps. These are the types whose
    /// terms sit in BroaderTerms.
    /// </summary>
    public static bool IsBroaderDerivative(string? value) => IsFuture(value) || IsFra(value) || IsOption(value) || IsSwaption(value) || IsTrs(value);
    /// <summary>
    /// Among Types, this is true for FX Forward, Interest Rate Swap, Interest Rate Basis Swap,
    /// Breakeven Inflation Swap and Cross-Currency Swap. It is also true for any string outside the
    /// catalog.
    /// </summary>
    public static bool UsesLegacyTwoLegModel(string? value) => !IsCreditDerivative(value) && !IsBroaderDerivative(value);

    public static string CicCategory(string? value)
    {
        // The order of the checks matters. "Payer Swaption" contains "Swap", so it must hit the
        // option checks before the "Swap" test, giving "B" rather than "D". Every name in Types
        // gets a letter, and only names outside the list return empty.
        if (IsFuture(value)) return "A";
        if ((value ?? string.Empty).Equals("Call Option", StringComparison.OrdinalIgnoreCase)
            || (value ?? string.Empty).Equals("Payer Swaption", StringComparison.OrdinalIgnoreCase)) return "B";
        if ((value ?? string.Empty).Equals("Put Option", StringComparison.OrdinalIgnoreCase)
            || (value ?? string.Empty).Equals("Receiver Swaption", StringComparison.OrdinalIgnoreCase)) return "C";
        // This catches all five swap types and TRS. "Single-Name CDS" and "CDS Index" contain no
        // "Swap" and fall through to "F".
        if ((value ?? string.Empty).Contains("Swap", StringComparison.OrdinalIgnoreCase) || IsTrs(value)) return "D";
        if ((value ?? string.Empty).Equals("FX Forward", StringComparison.OrdinalIgnoreCase) || IsFra(value)) return "E";
        if (IsCreditDerivative(value)) return "F";
        return string.Empty;
    }

    /// <summary>
    /// Builds on CicCategory, so an empty category shows as "Unclassified derivative".
    /// </summary>
    public static string CicLabel(string? value) => CicCategory(value) switch
    {
        "A" => "A — Futures",
        "B" => "B — Call options",
        "C" => "C — Put options",
        "D" => "D — Swaps",
        "E" => "E — Forwards / FRAs",
        "F" => "F — Credit derivatives",
        _ => "Unclassified derivative"
    };

    /// <summary>
    /// The first match wins. The legacy two-leg swaps, FX forwards and FRAs all land in the general
    /// fallback.
    /// </summary>
    public static string AssetClass(string? value)
    {
        if (IsCreditDerivative(value)) return "CDS / credit derivatives";
        if (IsFuture(value)) return "Futures";
        if (IsOption(value) || IsSwaption(value)) return "Options / swaptions";
        if (IsTrs(value)) return "Total return swaps";
        return "Hedging derivatives";
    }

    public static string NormalizeProtectionDirection(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Null, blank and unknown text give "Buy Protection", and a match returns the list
        // spelling.
        return ProtectionDirections.FirstOrDefault(v => v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? ProtectionDirections[0];
    }

    public static string NormalizeIndexFamily(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // "cdx.na.hy" becomes "CDX.NA.HY". Null or unlisted names become "Custom CDS Index".
        return CdsIndexFamilies.FirstOrDefault(v => v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? "Custom CDS Index";
    }

    public static string NormalizeCreditQualityStep(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Blank text returns "Unrated" straight away. Other text must match a listed step exactly
        // after trimming, or it also becomes "Unrated".
        if (string.IsNullOrWhiteSpace(text)) return CreditQualitySteps[0];
        return CreditQualitySteps.FirstOrDefault(v => v.Equals(text, StringComparison.OrdinalIgnoreCase)) ?? CreditQualitySteps[0];
    }
}
