/*
 * Defines the data models for curve builds and for derivative and CDS inputs. Build summaries hold
 * resolved parameters and lists of curve points. The ICS and regulatory summaries hold named
 * tables of rows. The key classes name each curve a build covered, and CurveBuildAppliedState
 * pairs those keys with displaced curve lists and notes. DemoInputProvenance checks a run for
 * auto-fill marker prefixes. The two input classes normalise or reject values in their setters
 * before SetProperty stores them.
 */
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Each object-valued property starts as null! and must be assigned before it is read. Each list
/// starts empty, so a summary that was never filled in shows no points rather than throwing.
/// </summary>
public sealed class AlvirioCurveBuildSummary
{
    public AlvirioCurveSettings Settings { get; set; } = null!;

    public ResolvedCurveParameters CurveParameters { get; set; } = null!;

    public VaResult Va { get; set; } = null!;

    public CssrResult Cssr { get; set; } = null!;

    public ResolvedCurveParameters UpParameters { get; set; } = null!;

    public ResolvedCurveParameters DownParameters { get; set; } = null!;

    public double GovernmentWeight { get; set; }

    public double CorporateWeight { get; set; }

    public List<RcsPortfolioResult> RcsPortfolios { get; set; } = new();

    public List<ResolvedModelBondResult> ResolvedModelBonds { get; set; } = new();

    public List<AlvirioCurvePoint> BaseRfr { get; set; } = new();

    public List<AlvirioCurvePoint> CssrCurve { get; set; } = new();

    public List<AlvirioCurvePoint> FinalVaCurve { get; set; } = new();

    public List<AlvirioCurvePoint> UpBaseCurve { get; set; } = new();

    public List<AlvirioCurvePoint> DownBaseCurve { get; set; } = new();

    public List<AlvirioCurvePoint> UpVaCurve { get; set; } = new();

    public List<AlvirioCurvePoint> DownVaCurve { get; set; } = new();
}

public sealed class IcsCurveBuildSummary
{
    public string RunId { get; set; } = string.Empty;

    public string Mode { get; set; } = string.Empty;

    public string Capability { get; set; } = string.Empty;

    public string ReportingCurrency { get; set; } = string.Empty;

    public string InputHash { get; set; } = string.Empty;

    public string CurveHash { get; set; } = string.Empty;

    /// <summary>
    /// The ordinal comparer makes table lookups case-sensitive, so "Rates" and "rates" are separate
    /// entries.
    /// </summary>
    public Dictionary<string, List<ModelRow>> Tables { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing name returns a new empty list that is not stored in Tables. Rows added to that
    /// list are lost, so write through Tables when a table must be created.
    /// </summary>
    public List<ModelRow> Table(string name) => Tables.TryGetValue(name, out var rows) ? rows : new List<ModelRow>();
}

public sealed class RegulatoryCurveBuildSummary
{
    public string SchemaVersion { get; set; } = string.Empty;

    public string Mode { get; set; } = string.Empty;

    /// <summary>
    /// Uses the same ordinal, case-sensitive keying as the ICS summary's tables.
    /// </summary>
    public Dictionary<string, List<ModelRow>> Tables { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Like the ICS lookup, a missing name returns a detached empty list instead of null.
    /// </summary>
    public List<ModelRow> Table(string name) => Tables.TryGetValue(name, out var rows) ? rows : new List<ModelRow>();
}

/// <summary>
/// Identifies one Solvency II curve by regime, currency, curve type and scenario, using the
/// engine's enums.
/// </summary>
public sealed class CurveBuildAlvirioKey
{
    public Regime Regime { get; set; }
    public string Currency { get; set; } = string.Empty;
    public CurveType CurveType { get; set; }
    public CurveScenario Scenario { get; set; }
}

/// <summary>
/// Identifies one ICS curve by curve type, liability bucket, currency, curve set and basis.
/// </summary>
public sealed class CurveBuildIcsKey
{
    public IcsCurveType CurveType { get; set; }
    public IcsLiabilityBucket Bucket { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string CurveSetId { get; set; } = string.Empty;
    public string Basis { get; set; } = string.Empty;
}

/// <summary>
/// Bermuda curves are identified by currency and scenario only, both held as free text.
/// </summary>
public sealed class CurveBuildBermudaKey
{
    public string Currency { get; set; } = string.Empty;
    public string Scenario { get; set; } = string.Empty;
}

/// <summary>
/// A generic curve key in which regime, key and curve type are all strings.
/// </summary>
public sealed class CurveBuildRegimeCurveKey
{
    public string Regime { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string CurveType { get; set; } = string.Empty;
}

public sealed class CurveBuildAppliedState
{
    /// <summary>
    /// IsEmpty is derived from the four Covered lists only, so displaced curves,
    /// SolvencyIiFromBuild and Notes never make a state non-empty. JsonIgnore keeps this computed
    /// value out of the serialized form.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsEmpty => SolvencyIiCovered.Count == 0 && IcsCovered.Count == 0 && BermudaCovered.Count == 0 && RegimeCovered.Count == 0;

    public List<CurveBuildAlvirioKey> SolvencyIiCovered { get; set; } = new();
    /// <summary>
    /// Held separately from SolvencyIiCovered and not counted by IsEmpty.
    /// </summary>
    public List<CurveBuildAlvirioKey> SolvencyIiFromBuild { get; set; } = new();
    public List<CurvePoint> DisplacedSolvencyIiCurves { get; set; } = new();
    public List<AlvirioGeneratedShockSeries> DisplacedGeneratedSeries { get; set; } = new();
    public List<CurveBuildIcsKey> IcsCovered { get; set; } = new();
    public List<IcsCurvePoint> DisplacedIcsCurves { get; set; } = new();
    public List<CurveBuildBermudaKey> BermudaCovered { get; set; } = new();
    public List<BermudaCurvePoint> DisplacedBermudaCurves { get; set; } = new();
    public List<CurveBuildRegimeCurveKey> RegimeCovered { get; set; } = new();
    public List<RegimeCurvePoint> DisplacedRegimeCurves { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// Detects rows whose provenance was auto-filled under demo input governance.
/// </summary>
public static class DemoInputProvenance
{
    /// <summary>Substring written into blank source fields under InputGovernanceMode=Demo.</summary>
    public const string Marker = "Source not supplied (InputGovernanceMode = Demo)";

    /// <summary>The marker an earlier build wrote; still recognised as demo data.</summary>
    public const string EarlierMarker = "DEMO INPUT - illustrative assumption; not regulatory provenance";

    /// <summary>Notice text for runs flagged as demo input.</summary>
    public const string Notice = "Settings › InputGovernanceMode is Demo: the blank ICS source fields were filled" +
        " with the label \"" + Marker + "\" in memory. Amounts, dates, tiers and completeness flags are unchanged.";

    /// <summary>True when the value starts with one of the auto-fill markers.</summary>
    public static bool IsMarker(string value) => value is not null
        && (value.StartsWith(Marker, StringComparison.Ordinal) || value.StartsWith(EarlierMarker, StringComparison.Ordinal));

    /// <summary>True when the run carries any demo governance marker, including a run driven by the earlier build's label.</summary>
    public static bool IsDemo(RunModel run) =>
        run.IsDemoInput
        || run.IcsCurves.Any(x => IsMarker(x.Source))
        || run.IcsAssetClassifications.Any(x => IsMarker(x.Source) || IsMarker(x.MortgageSource))
        || run.IcsLiabilityAssignments.Any(x => IsMarker(x.Source))
        || run.IcsRiskChargeInputs.Any(x => IsMarker(x.Source))
        || run.IcsBalanceSheetInputs.Any(x => IsMarker(x.Source))
        || run.IcsCapitalResources.Any(x => IsMarker(x.Source))
        || run.IcsCurrencyStresses.Any(x => IsMarker(x.Source))
        || run.IcsOperationalRiskInputs.Any(x => IsMarker(x.Source))
        || run.IcsConcentrationSettings.Any(x => IsMarker(x.Source))
        || run.IcsConcentrationExposures.Any(x => IsMarker(x.Source));
}

public sealed class DerivativeLegInput : ObservableObject
{
    /// <summary>
    /// The setter trims the input and accepts only "Pay", in any case, as Pay. For example, " pay "
    /// becomes "Pay", while "Short", blank or null all become "Receive".
    /// </summary>
    private string _direction = "Receive";
    public string Direction
    {
        get => _direction;
        set => SetProperty(ref _direction, NormalizeDirection(value));
    }

    private string _currency = "GBP";
    public string Currency
    {
        get => _currency;
        // A blank or null currency falls back to GBP. Any other value is trimmed and upper-cased,
        // so " usd " is stored as "USD".
        set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant());
    }

    private double _notional = 100d;
    public double Notional
    {
        get => _notional;
        set => SetProperty(ref _notional, value);
    }

    private string _rateType = "Fixed";
    public string RateType
    {
        get => _rateType;
        // Goes through NormalizeRateType, so only catalog rate types survive and anything else is
        // stored as "Fixed".
        set => SetProperty(ref _rateType, NormalizeRateType(value));
    }

    private double _fixedRate = 0.03;
    public double FixedRate
    {
        get => _fixedRate;
        set => SetProperty(ref _fixedRate, value);
    }

    private double _floatingMargin;
    public double FloatingMargin
    {
        get => _floatingMargin;
        set => SetProperty(ref _floatingMargin, value);
    }

    private string _inflationIndexType = "RPI";
    public string InflationIndexType
    {
        get => _inflationIndexType;
        // A blank index type falls back to RPI. Other values are trimmed and upper-cased but not
        // checked against a list.
        set => SetProperty(ref _inflationIndexType, string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant());
    }

    private int _paymentFrequency = 1;
    public int PaymentFrequency
    {
        get => _paymentFrequency;
        // Stored as given, with no check for zero or negative frequencies.
        set => SetProperty(ref _paymentFrequency, value);
    }

    private bool _exchangeNotionalAtMaturity;
    public bool ExchangeNotionalAtMaturity
    {
        get => _exchangeNotionalAtMaturity;
        set => SetProperty(ref _exchangeNotionalAtMaturity, value);
    }

    private double? _currentFixing;
    public double? CurrentFixing
    {
        get => _currentFixing;
        // NaN or infinity is stored as null, so assigning a non-finite number clears the fixing
        // instead of keeping it.
        set => SetProperty(ref _currentFixing, value is { } x && double.IsFinite(x) ? x : null);
    }

    private double? _inflationBaseIndex;
    public double? InflationBaseIndex
    {
        get => _inflationBaseIndex;
        // Only finite, strictly positive values are kept. For example, 0 or -5 becomes null and
        // the leg has no base index.
        set => SetProperty(ref _inflationBaseIndex, value is { } x && double.IsFinite(x) && x > 0d ? x : null);
    }

    private int? _indexationLagMonths;
    public int? IndexationLagMonths
    {
        get => _indexationLagMonths;
        // Only lags from 0 to 24 months inclusive are kept. A value of 25 or -1 becomes null, and
        // the entered value is not recorded by this setter.
        set => SetProperty(ref _indexationLagMonths, value is { } x && x >= 0 && x <= 24 ? x : null);
    }

    /// <summary>
    /// The lag setter above never assigns this property. It is internal and left out of JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal int? RejectedIndexationLagMonths { get; set; }

    private double? _crossCurrencyBasisBps;
    public double? CrossCurrencyBasisBps
    {
        get => _crossCurrencyBasisBps;
        // Non-finite basis values become null. Any finite value, negative ones included, is kept.
        set => SetProperty(ref _crossCurrencyBasisBps, value is { } x && double.IsFinite(x) ? x : null);
    }

    private bool _notionalResets;
    public bool NotionalResets
    {
        get => _notionalResets;
        set => SetProperty(ref _notionalResets, value);
    }

    private double? _inflationCap;
    public double? InflationCap
    {
        get => _inflationCap;
        // Cap and floor are each filtered only for finiteness. No check here keeps the floor below
        // the cap.
        set => SetProperty(ref _inflationCap, value is { } x && double.IsFinite(x) ? x : null);
    }

    private double? _inflationFloor;
    public double? InflationFloor
    {
        get => _inflationFloor;
        set => SetProperty(ref _inflationFloor, value is { } x && double.IsFinite(x) ? x : null);
    }

    private string _inflationVolatility = string.Empty;
    public string InflationVolatility
    {
        get => _inflationVolatility;
        // A null volatility becomes an empty string, and any text is trimmed. The content is not
        // parsed here.
        set => SetProperty(ref _inflationVolatility, (value ?? string.Empty).Trim());
    }

    private string _nominalRateVolatility = string.Empty;
    public string NominalRateVolatility
    {
        get => _nominalRateVolatility;
        set => SetProperty(ref _nominalRateVolatility, (value ?? string.Empty).Trim());
    }

    private double? _inflationRateCorrelation;
    public double? InflationRateCorrelation
    {
        get => _inflationRateCorrelation;
        // A correlation must be finite and lie within -1 to 1 inclusive. A value of 1.5 or NaN
        // becomes null.
        set => SetProperty(ref _inflationRateCorrelation,
            value is { } x && double.IsFinite(x) && x is >= -1d and <= 1d ? x : null);
    }

    /// <summary>
    /// Like the rejected-lag property, this is internal, left out of JSON, and not set by the
    /// correlation setter.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal double? RejectedInflationRateCorrelation { get; set; }

    /// <summary>
    /// Because Direction is always normalised to "Pay" or "Receive", Sign takes only two values: -1
    /// for Pay and +1 for Receive.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double Sign => Direction.Equals("Pay", StringComparison.OrdinalIgnoreCase) ? -1d : 1d;

    private static string NormalizeDirection(string value) =>
        (value ?? string.Empty).Trim().Equals("Pay", StringComparison.OrdinalIgnoreCase) ? "Pay" : "Receive";

    /// <summary>
    /// Case-insensitive matching returns the catalog's own spelling, so "FIXED" is stored as the
    /// catalog entry. With no match, the result is "Fixed" whether or not the catalog lists it.
    /// </summary>
    private static string NormalizeRateType(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return DerivativeCatalog.RateTypes
            .FirstOrDefault(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase)) ?? "Fixed";
    }
}

/// <summary>
/// Unlike the leg inputs, the numeric setters here store values unchanged. Weight, hazard rate,
/// spread and recovery have no range or finiteness checks.
/// </summary>
public sealed class CdsConstituentInput : ObservableObject
{
    private string _name = "Reference name";
    public string Name
    {
        get => _name;
        // A null name becomes an empty string. Other names are stored untrimmed.
        set => SetProperty(ref _name, value ?? string.Empty);
    }

    private double _weight = 1d;
    public double Weight
    {
        get => _weight;
        set => SetProperty(ref _weight, value);
    }

    private double _hazardRate = 0.015;
    public double HazardRate
    {
        get => _hazardRate;
        set => SetProperty(ref _hazardRate, value);
    }

    private double _marketSpreadBps;
    public double MarketSpreadBps
    {
        get => _marketSpreadBps;
        set => SetProperty(ref _marketSpreadBps, value);
    }

    private double _recoveryRate = 0.40;
    public double RecoveryRate
    {
        get => _recoveryRate;
        set => SetProperty(ref _recoveryRate, value);
    }

    private bool _defaulted;
    public bool Defaulted
    {
        get => _defaulted;
        set => SetProperty(ref _defaulted, value);
    }

    private DateTime? _defaultDate;
    public DateTime? DefaultDate
    {
        get => _defaultDate;
        // Only the date part is kept, so a default stamped at 14:30 is stored as midnight of the
        // same day. Null stays null.
        set => SetProperty(ref _defaultDate, value?.Date);
    }

    /// <summary>
    /// This is separate from RecoveryRate even though both default to 0.40. Changing one never
    /// updates the other.
    /// </summary>
    private double _realizedRecovery = 0.40;
    public double RealizedRecovery
    {
        get => _realizedRecovery;
        set => SetProperty(ref _realizedRecovery, value);
    }

    private string _creditQualityStep = "Unrated";
    public string CreditQualityStep
    {
        get => _creditQualityStep;
        // The value passes through the catalog's normaliser, so the stored step may differ from
        // the text entered.
        set => SetProperty(ref _creditQualityStep, DerivativeCatalog.NormalizeCreditQualityStep(value));
    }

    private bool _article180ExemptUnderlying;
    public bool Article180ExemptUnderlying
    {
        get => _article180ExemptUnderlying;
        set => SetProperty(ref _article180ExemptUnderlying, value);
    }
}
