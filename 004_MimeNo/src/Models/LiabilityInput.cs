/*
 * Holds one liability's editable inputs, and its setters clean values as they arrive: blank text
 * falls back to a default, text is trimmed, and non-finite numbers become 0 or null. The JSON
 * attributes split the members. Persisted inputs are written and read. Runtime results such as FX
 * translation, base-currency BEL and SCR figures are excluded from JSON and are filled in by other
 * code after loading.
 */
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class LiabilityInput : ObservableObject
{
    /// <summary>
    /// The default ID is the first 8 hex digits of a new GUID, so every new instance starts with a
    /// short random ID.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N")[..8];
    public string Id
    {
        get => _id;
        // A blank value generates a fresh random ID rather than keeping an empty one, so Id is
        // never left empty by this setter.
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim());
    }

    private string _name = "New liability";
    /// <summary>
    /// Null becomes empty, but the text is not trimmed, unlike most other string setters here.
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }

    private string _liabilityClass = "Life annuities";
    /// <summary>
    /// The starting value is "Life annuities", but clearing the field gives "Other liability", not
    /// the original default.
    /// </summary>
    public string LiabilityClass { get => _liabilityClass; set => SetProperty(ref _liabilityClass, string.IsNullOrWhiteSpace(value) ? "Other liability" : value.Trim()); }

    private string _currency = "GBP";
    /// <summary>
    /// Input is trimmed and upper-cased, e.g. " usd " is stored as "USD"; blank input resets to
    /// GBP.
    /// </summary>
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }

    private double _baseBel = 100d;
    /// <summary>
    /// These numeric setters store the value as given, with no finiteness or range check.
    /// </summary>
    public double BaseBel { get => _baseBel; set => SetProperty(ref _baseBel, value); }

    private double _projectionTermYears = 10d;
    public double ProjectionTermYears { get => _projectionTermYears; set => SetProperty(ref _projectionTermYears, value); }

    private int _paymentFrequency = 1;
    public int PaymentFrequency { get => _paymentFrequency; set => SetProperty(ref _paymentFrequency, value); }

    private double _initialAnnualCashflow = 10d;
    public double InitialAnnualCashflow { get => _initialAnnualCashflow; set => SetProperty(ref _initialAnnualCashflow, value); }

    private double _annualEscalation = 0.02;
    public double AnnualEscalation { get => _annualEscalation; set => SetProperty(ref _annualEscalation, value); }

    private double _annualRunoff = 0.03;
    public double AnnualRunoff { get => _annualRunoff; set => SetProperty(ref _annualRunoff, value); }

    private double _additionalCashflowRamp;
    public double AdditionalCashflowRamp { get => _additionalCashflowRamp; set => SetProperty(ref _additionalCashflowRamp, value); }

    private bool? _useVa;
    /// <summary>
    /// Nullable, so "not set" (null) is kept apart from an explicit true or false.
    /// </summary>
    public bool? UseVa { get => _useVa; set => SetProperty(ref _useVa, value); }

    private string _cashflowMode = "Generated";
    public string ValuationCashflowSource
    {
        // The backing field's default "Generated" is not passed through NormalizeOrPreserve; only
        // assigned values are.
        get => _cashflowMode;
        set => SetProperty(
            ref _cashflowMode,
            CashflowSpecificationTypes.NormalizeOrPreserve(value));
    }

    private double? _matchingAdjustmentBp;
    /// <summary>
    /// NaN or infinity is stored as null, the same as having no adjustment.
    /// </summary>
    public double? MatchingAdjustmentBp { get => _matchingAdjustmentBp; set => SetProperty(ref _matchingAdjustmentBp, value is { } adjustment && double.IsFinite(adjustment) ? adjustment : null); }

    private double _alvirioMarketSensitivity;
    public double AlvirioMarketSensitivity
    {
        get => _alvirioMarketSensitivity;
        set => SetProperty(
            ref _alvirioMarketSensitivity,
            double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d);
    }

    /// <summary>
    /// These two are plain auto-properties without SetProperty, and they are left out of JSON
    /// output while they hold 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public double ScenarioRiskFreeChange { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public double ScenarioUnitsChange { get; set; }

    [JsonIgnore]
    internal double? ImportedAlvirioMarketSensitivity { get; set; }

    private double _scrStandaloneMarket;
    private double _dynamicLapseSensitivity;
    private double _tvogAddOn;
    /// <summary>
    /// Non-finite input becomes 0; finite values are kept without bounds, so negatives pass
    /// through.
    /// </summary>
    public double DynamicLapseSensitivity { get => _dynamicLapseSensitivity; set => SetProperty(ref _dynamicLapseSensitivity, double.IsFinite(value) ? value : 0d); }
    public double TvogAddOn { get => _tvogAddOn; set => SetProperty(ref _tvogAddOn, double.IsFinite(value) ? value : 0d); }

    /// <summary>Runtime-only FX translation output; not serialised in the planning/input contract.</summary>
    [JsonIgnore]
    public double FxRateToBase
    {
        get => _fxRateToBase;
        set => SetProperty(ref _fxRateToBase, value);
    }

    /// <summary>
    /// Starts at 1, so a liability whose rate has not been set yet is treated as already in the
    /// base currency.
    /// </summary>
    private double _fxRateToBase = 1d;

    /// <summary>Runtime-only base-currency BEL; never persisted.</summary>
    private double _baseCurrencyBel;
    [JsonIgnore] public double BaseCurrencyBel { get => _baseCurrencyBel; set => SetProperty(ref _baseCurrencyBel, value); }
    private string _displayBaseCurrency = "GBP";
    [JsonIgnore] public string DisplayBaseCurrency { get => _displayBaseCurrency; set => SetProperty(ref _displayBaseCurrency, value); }

    /// <summary>Runtime-only SCR results; never persisted.</summary>
    private double _scrInterestUpLoss, _scrInterestDownLoss, _scrInterest, _scrFx;
    [JsonIgnore] public double ScrInterestUpLoss { get => _scrInterestUpLoss; set => SetProperty(ref _scrInterestUpLoss, value); }
    [JsonIgnore] public double ScrInterestDownLoss { get => _scrInterestDownLoss; set => SetProperty(ref _scrInterestDownLoss, value); }
    [JsonIgnore] public double ScrInterest { get => _scrInterest; set => SetProperty(ref _scrInterest, value); }
    [JsonIgnore] public double ScrFx { get => _scrFx; set => SetProperty(ref _scrFx, value); }
    [JsonIgnore] public double ScrStandaloneMarket { get => _scrStandaloneMarket; set => SetProperty(ref _scrStandaloneMarket, value); }

    /// <summary>
    /// A plain auto-property that starts as a new instance, without the change handling the other
    /// properties use.
    /// </summary>
    public InsuranceLiabilityTermsInput InsuranceTerms { get; set; } = new();

    private string _maPortfolio = string.Empty;
    /// <summary>
    /// Null becomes empty and the text is trimmed, so an all-space value is stored as an empty
    /// string.
    /// </summary>
    public string MaPortfolio { get => _maPortfolio; set => SetProperty(ref _maPortfolio, (value ?? string.Empty).Trim()); }
}
