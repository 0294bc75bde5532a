/*
 * Holds one holding's inputs and its calculated results as a bindable object. Each backed setter
 * normalises what it is given, by trimming, upper-casing, clamping or falling back to a default,
 * and then raises change notifications for the computed properties that read it. Credit quality
 * and bond analytics each keep a derived value, written only by SetDerivedCreditQuality,
 * UseEnteredCreditQuality or SetDerivedAnalytics, beside an optional manual override, and the
 * effective value prefers the override. Agency ratings live in the Ratings collection and are
 * reached through named properties, an indexer, GetRating and SetRating. Properties marked
 * JsonIgnore are run results or views and are left out of the saved input. The CIC code is shared
 * between a general field and separate fields for loans, structured notes and alternatives, and
 * their setters keep these in step.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using MimeNo.Infrastructure;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// Backed properties write through SetProperty from ObservableObject. Where its boolean result is
/// tested, the extra notifications for dependent computed properties are raised only when
/// SetProperty reports a change. Repeating the same value therefore stays quiet.
/// </summary>
public sealed class AssetInput : ObservableObject
{
    /// <summary>
    /// The default id is the first 8 of the 32 hex digits that a new GUID prints in the "N" format,
    /// which has no hyphens.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// A blank or whitespace id is never stored. It is replaced by a fresh 8-digit GUID prefix, so
    /// each blank assignment yields a different id. Non-blank ids are trimmed.
    /// </summary>
    public string Id { get => _id; set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim()); }
    private string _name = "New asset";
    /// <summary>
    /// Null becomes empty. Unlike most string inputs here, the name is not trimmed.
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }
    private string _assetClass = "Corporate bond";
    /// <summary>
    /// A blank class becomes "Other asset", and other values are trimmed. The notification list
    /// names every computed property whose getter reads AssetClass: the Is* flags, the per-class
    /// display columns, the CIC values and the rating score and band. A new getter that reads
    /// AssetClass must be added here, or bound views keep showing stale values after a class
    /// change. The stored _cicCode is not touched, so a code stored earlier still wins over the new
    /// class's default.
    /// </summary>
    public string AssetClass { get => _assetClass; set { if (SetProperty(ref _assetClass, string.IsNullOrWhiteSpace(value) ? "Other asset" : value.Trim())) { RaisePropertyChanged(nameof(AlvirioRatingScoreDisplay)); RaisePropertyChanged(nameof(RatingBand)); RaisePropertyChanged(nameof(IsSecuritisation)); RaisePropertyChanged(nameof(IsFund)); RaisePropertyChanged(nameof(IsDirectLoanMortgage)); RaisePropertyChanged(nameof(IsStructuredOptionalFixedIncome)); RaisePropertyChanged(nameof(IsAlternativeIls)); RaisePropertyChanged(nameof(LoanSubtypeDisplay)); RaisePropertyChanged(nameof(LoanCicCodeDisplay)); RaisePropertyChanged(nameof(StructuredSubtypeDisplay)); RaisePropertyChanged(nameof(StructuredCicCodeDisplay)); RaisePropertyChanged(nameof(AlternativeSubtypeDisplay)); RaisePropertyChanged(nameof(AlternativeCicCodeDisplay)); RaisePropertyChanged(nameof(EffectiveCicCode)); RaisePropertyChanged(nameof(CicDescription)); } } }
    private string _currency = "GBP";
    /// <summary>
    /// The currency is trimmed and upper-cased, so " eur " is stored as "EUR". Blank falls back to
    /// "GBP".
    /// </summary>
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }
    private double _marketValue = 100.0;
    public double MarketValue { get => _marketValue; set => SetProperty(ref _marketValue, value); }
    private bool _interestRateSensitive = true;
    public bool InterestRateSensitive { get => _interestRateSensitive; set => SetProperty(ref _interestRateSensitive, value); }
    private double _notional = 100.0;
    /// <summary>
    /// LoanLtv adds Notional to its numerator, so a notional change must refresh it.
    /// </summary>
    public double Notional { get => _notional; set { if (SetProperty(ref _notional, value)) RaisePropertyChanged(nameof(LoanLtv)); } }
    private double _dirtyPricePer100 = 100.0;
    public double DirtyPricePer100 { get => _dirtyPricePer100; set => SetProperty(ref _dirtyPricePer100, value); }
    private double _maturityYears = 5.0;
    public double MaturityYears { get => _maturityYears; set => SetProperty(ref _maturityYears, value); }
    private double _couponRate = 0.04;
    public double CouponRate { get => _couponRate; set => SetProperty(ref _couponRate, value); }
    private int _couponFrequency = 2;
    public int CouponFrequency { get => _couponFrequency; set => SetProperty(ref _couponFrequency, value); }
    private double _annualPrepayment;
    public double AnnualPrepayment { get => _annualPrepayment; set => SetProperty(ref _annualPrepayment, value); }
    private double _annualAmortisation;
    public double AnnualAmortisation { get => _annualAmortisation; set => SetProperty(ref _annualAmortisation, value); }
    private bool _isFloating;
    public bool IsFloating { get => _isFloating; set => SetProperty(ref _isFloating, value); }
    private double _floatingMargin;
    public double FloatingMargin { get => _floatingMargin; set => SetProperty(ref _floatingMargin, value); }
    private double _couponRampUp;
    public double CouponRampUp { get => _couponRampUp; set => SetProperty(ref _couponRampUp, value); }
    private double _valuationSpread = 0.01;
    public double ValuationSpread { get => _valuationSpread; set => SetProperty(ref _valuationSpread, value); }
    private bool _autoCalibrateSpread = true;
    public bool AutoCalibrateSpread { get => _autoCalibrateSpread; set => SetProperty(ref _autoCalibrateSpread, value); }
    private int _cqs = 2;
    /// <summary>
    /// Any integer is stored as entered. EnteredCqs reads only 0 to 6 and turns anything else into
    /// 9. The credit-quality notifications are raised because CalculatedCqs and EffectiveCqs fall
    /// back to this entry when no derived value or override exists.
    /// </summary>
    public int Cqs { get => _cqs; set { if (SetProperty(ref _cqs, value)) RaiseCreditQualityProperties(); } }
    private string _spreadTreatment = "Regular rated bond/loan";
    /// <summary>
    /// A blank value becomes "No spread treatment", not the initial "Regular rated bond/loan".
    /// Clearing the field therefore does not restore the starting default.
    /// </summary>
    public string SpreadTreatment { get => _spreadTreatment; set => SetProperty(ref _spreadTreatment, string.IsNullOrWhiteSpace(value) ? "No spread treatment" : value.Trim()); }
    /// <summary>
    /// This holds rating source and rating pairs. GetRating and SetRating match sources ignoring
    /// case, and SetRating updates the first match in place. The property has a public setter, so a
    /// caller or a deserialiser can swap in a whole new collection. That swap raises no
    /// notification, because this is an auto-property.
    /// </summary>
    public ObservableCollection<AssetRatingInput> Ratings { get; set; } = [];
    private double _riskAdjustedCollateralRatio;
    public double RiskAdjustedCollateralRatio { get => _riskAdjustedCollateralRatio; set => SetProperty(ref _riskAdjustedCollateralRatio, value); }
    private double _counterpartySolvencyRatio = 1.0;
    public double CounterpartySolvencyRatio { get => _counterpartySolvencyRatio; set => SetProperty(ref _counterpartySolvencyRatio, value); }
    /// <summary>
    /// This property and the auto-properties after it through ExCouponConvention have no backing
    /// field and raise no change notification. Views bound to them do not refresh when code changes
    /// them.
    /// </summary>
    public bool IncludeInFxOverlay { get; set; } = true;
    public string PriceQuoteBasis { get; set; } = "Dirty price";
    public string DayCountConvention { get; set; } = "ACT/ACT ICMA";
    public string BusinessDayConvention { get; set; } = "Unadjusted";
    public int SettlementDays { get; set; } = 2;
    public string FinancialCentre { get; set; } = "Auto by currency";
    public string AdditionalHolidayDates { get; set; } = string.Empty;
    public string AdditionalBusinessDates { get; set; } = string.Empty;
    public string ExCouponConvention { get; set; } = "Auto by product";
    private string _cashflowMode = "Generated";
    /// <summary>
    /// The backing field's name differs from the property's. Every value passes through
    /// CashflowSpecificationTypes.NormalizeOrPreserve before it is stored, and "Generated" is only
    /// the initial value.
    /// </summary>
    public string ValuationCashflowSource { get => _cashflowMode; set => SetProperty(ref _cashflowMode, CashflowSpecificationTypes.NormalizeOrPreserve(value)); }
    private DateTime? _firstIssueDate;
    /// <summary>
    /// Only the calendar day is kept: a time of 15:30 is stored as midnight of the same day. Null
    /// stays null. MaturityDate does the same.
    /// </summary>
    public DateTime? FirstIssueDate { get => _firstIssueDate; set => SetProperty(ref _firstIssueDate, value?.Date); }
    private DateTime? _maturityDate;
    public DateTime? MaturityDate { get => _maturityDate; set => SetProperty(ref _maturityDate, value?.Date); }
    private string _inflationIndexType = "RPI";
    /// <summary>
    /// The index type is trimmed and upper-cased, and blank falls back to "RPI".
    /// </summary>
    public string InflationIndexType { get => _inflationIndexType; set => SetProperty(ref _inflationIndexType, string.IsNullOrWhiteSpace(value) ? "RPI" : value.Trim().ToUpperInvariant()); }
    private int _indexationLagMonths = 3;
    public int IndexationLagMonths { get => _indexationLagMonths; set => SetProperty(ref _indexationLagMonths, value); }
    private double _baseReferenceIndex;
    public double BaseReferenceIndex { get => _baseReferenceIndex; set => SetProperty(ref _baseReferenceIndex, value); }
    private int _indexRatioRoundingDecimals = 5;
    public int IndexRatioRoundingDecimals { get => _indexRatioRoundingDecimals; set => SetProperty(ref _indexRatioRoundingDecimals, value); }
    private int _cashflowRoundingDecimals = 6;
    public int CashflowRoundingDecimals { get => _cashflowRoundingDecimals; set => SetProperty(ref _cashflowRoundingDecimals, value); }
    private string _cashflowRoundingMode = "Nearest";
    public string CashflowRoundingMode { get => _cashflowRoundingMode; set => SetProperty(ref _cashflowRoundingMode, string.IsNullOrWhiteSpace(value) ? "Nearest" : value.Trim()); }
    /// <summary>
    /// FxRateToBase through ScrCoverageStatus are results or display state written by other code.
    /// JsonIgnore keeps them out of saved input, so a loaded asset starts again from these field
    /// initialisers until a run fills them.
    /// </summary>
    private double _fxRateToBase = 1.0;
    [JsonIgnore]
    public double FxRateToBase { get => _fxRateToBase; set => SetProperty(ref _fxRateToBase, value); }
    private double _baseCurrencyMarketValue;
    [JsonIgnore]
    public double BaseCurrencyMarketValue { get => _baseCurrencyMarketValue; set => SetProperty(ref _baseCurrencyMarketValue, value); }
    private int _linkedSftCount;
    [JsonIgnore]
    public int LinkedSftCount { get => _linkedSftCount; set => SetProperty(ref _linkedSftCount, Math.Max(0, value)); }
    private string _linkedFinancingStatus = "—";
    [JsonIgnore]
    public string LinkedFinancingStatus { get => _linkedFinancingStatus; set => SetProperty(ref _linkedFinancingStatus, string.IsNullOrWhiteSpace(value) ? "—" : value); }
    private double? _linkedFinancingLiabilityBase;
    [JsonIgnore]
    public double? LinkedFinancingLiabilityBase { get => _linkedFinancingLiabilityBase; set => SetProperty(ref _linkedFinancingLiabilityBase, value); }
    private double? _netFundedAmountBase;
    [JsonIgnore]
    public double? NetFundedAmountBase { get => _netFundedAmountBase; set => SetProperty(ref _netFundedAmountBase, value); }
    private double? _grossLeverage;
    [JsonIgnore]
    public double? GrossLeverage { get => _grossLeverage; set => SetProperty(ref _grossLeverage, value); }
    private string _linkedFinancingTooltip = string.Empty;
    [JsonIgnore]
    public string LinkedFinancingTooltip { get => _linkedFinancingTooltip; set => SetProperty(ref _linkedFinancingTooltip, value ?? string.Empty); }
    private string _displayBaseCurrency = "GBP";
    /// <summary>
    /// Unlike Currency, this value is stored as given, with no trimming, upper-casing or default.
    /// </summary>
    [JsonIgnore]
    public string DisplayBaseCurrency { get => _displayBaseCurrency; set => SetProperty(ref _displayBaseCurrency, value); }
    private double _scrInterestUpLoss;
    [JsonIgnore]
    public double ScrInterestUpLoss { get => _scrInterestUpLoss; set => SetProperty(ref _scrInterestUpLoss, value); }
    private double _scrInterestDownLoss;
    [JsonIgnore]
    public double ScrInterestDownLoss { get => _scrInterestDownLoss; set => SetProperty(ref _scrInterestDownLoss, value); }
    private double _scrInterest;
    [JsonIgnore]
    public double ScrInterest { get => _scrInterest; set => SetProperty(ref _scrInterest, value); }
    private double _scrSpread;
    [JsonIgnore]
    public double ScrSpread { get => _scrSpread; set => SetProperty(ref _scrSpread, value); }
    private double _scrSpreadDuration;
    [JsonIgnore]
    public double ScrSpreadDuration { get => _scrSpreadDuration; set => SetProperty(ref _scrSpreadDuration, value); }
    private double _scrEquity;
    [JsonIgnore]
    public double ScrEquity { get => _scrEquity; set => SetProperty(ref _scrEquity, value); }
    private double _scrProperty;
    [JsonIgnore]
    public double ScrProperty { get => _scrProperty; set => SetProperty(ref _scrProperty, value); }
    private double _scrFx;
    [JsonIgnore]
    public double ScrFx { get => _scrFx; set => SetProperty(ref _scrFx, value); }
    private double _scrConcentration;
    [JsonIgnore]
    public double ScrConcentration { get => _scrConcentration; set => SetProperty(ref _scrConcentration, value); }
    private double _scrLongTermEquity;
    [JsonIgnore]
    public double ScrLongTermEquity { get => _scrLongTermEquity; set => SetProperty(ref _scrLongTermEquity, value); }
    private string _scrCoverageStatus = string.Empty;
    [JsonIgnore]
    public string ScrCoverageStatus { get => _scrCoverageStatus; set => SetProperty(ref _scrCoverageStatus, value ?? string.Empty); }
    private bool _useLongTermEquityTreatment;
    /// <summary>
    /// This is serialised input, whereas ScrLongTermEquity above is a JsonIgnore result.
    /// </summary>
    public bool UseLongTermEquityTreatment
    {
        get => _useLongTermEquityTreatment;
        set => SetProperty(ref _useLongTermEquityTreatment, value);
    }

    private double _longTermEquityEligibleFraction = 1.0;
    public double LongTermEquityEligibleFraction
    {
        get => _longTermEquityEligibleFraction;
        // The fraction is clamped to the range 0 to 1: 1.4 is stored as 1.0 and -0.2 as 0.0.
        set => SetProperty(ref _longTermEquityEligibleFraction, Math.Clamp(value, 0.0, 1.0));
    }

    private string _longTermEquityPortfolioId = string.Empty;
    public string LongTermEquityPortfolioId
    {
        get => _longTermEquityPortfolioId;
        // Null becomes empty, then the value is trimmed. LongTermEquityEvidence follows the same
        // rule.
        set => SetProperty(ref _longTermEquityPortfolioId, (value ?? string.Empty).Trim());
    }

    private string _longTermEquityEvidence = string.Empty;
    public string LongTermEquityEvidence
    {
        get => _longTermEquityEvidence;
        set => SetProperty(ref _longTermEquityEvidence, (value ?? string.Empty).Trim());
    }
    private double _scrStandaloneMarket;
    /// <summary>
    /// This is a run result and is not serialised.
    /// </summary>
    [JsonIgnore]
    public double ScrStandaloneMarket { get => _scrStandaloneMarket; set => SetProperty(ref _scrStandaloneMarket, value); }

    private string? _alvirioRatingOverride;
    /// <summary>
    /// A blank override is stored as null, which clears it. Anything else is trimmed and
    /// upper-cased, so " bbb+ " is stored as "BBB+". On a change, every credit-quality view is
    /// refreshed, because the effective rating, its source, its score and its band all read this
    /// override first.
    /// </summary>
    public string? AlvirioRatingOverride { get => _alvirioRatingOverride; set { if (SetProperty(ref _alvirioRatingOverride, string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant())) RaiseCreditQualityProperties(); } }
    /// <summary>
    /// These four fields, with _derivedRatingBand, hold the last derivation. Only
    /// SetDerivedCreditQuality and UseEnteredCreditQuality write them. Their initial values are
    /// exactly the cleared state that UseEnteredCreditQuality tests for. Private fields are not
    /// serialised by System.Text.Json, so a derivation has to be run again after loading.
    /// </summary>
    private string _derivedAlvirioRating = "NR";
    private string _derivedAlvirioRatingSource = string.Empty;
    private int? _derivedCqs;
    private string _ratingDerivationRule = string.Empty;

    [JsonIgnore]
    public string CalculatedAlvirioRating => _derivedAlvirioRating;

    [JsonIgnore]
    public int CalculatedCqs => _derivedCqs ?? EnteredCqs;

    /// <summary>
    /// Only 0 to 6 pass through; every other entry reads as 9. For example, 3 gives 3, and both -1
    /// and 8 give 9.
    /// </summary>
    private int EnteredCqs => Cqs is >= 0 and <= 6 ? Cqs : 9;

    [JsonIgnore]
    public string CalculatedAlvirioRatingSource => _derivedAlvirioRatingSource;

    [JsonIgnore]
    public string EffectiveAlvirioRating
    {
        // The getter prefers the manual override, then the derived rating, which is "NR" until a
        // derivation runs. The setter writes AlvirioRatingOverride and gets its normalisation, so
        // assigning blank clears the override.
        get => AlvirioRatingOverride ?? _derivedAlvirioRating;
        set => AlvirioRatingOverride = value;
    }

    [JsonIgnore]
    public int? EffectiveCqs
    {
        // The getter falls back from override to derived to entered. EnteredCqs is an int, so
        // despite the int? type the getter never returns null. The setter writes
        // AlvirioCqsOverride, and null clears it.
        get => AlvirioCqsOverride ?? _derivedCqs ?? EnteredCqs;
        set => AlvirioCqsOverride = value;
    }

    [JsonIgnore]
    public int EffectiveCqsValue => EffectiveCqs ?? 9;

    [JsonIgnore]
    public string AlvirioRatingSource => AlvirioRatingOverride is not null || AlvirioCqsOverride is not null ? "Manual override" : _derivedAlvirioRatingSource;

    private int? _alvirioCqsOverride;
    /// <summary>
    /// Values 0 to 6 are kept, any other number becomes 9 and null stays null. For example, 8 is
    /// stored as 9, and null removes the override so EffectiveCqs falls back to the derived or
    /// entered CQS.
    /// </summary>
    public int? AlvirioCqsOverride { get => _alvirioCqsOverride; set { var normalized = value is >= 0 and <= 6 ? value : value.HasValue ? 9 : null; if (SetProperty(ref _alvirioCqsOverride, normalized)) RaiseCreditQualityProperties(); } }

    [JsonIgnore]
    public double AlvirioRatingScore => RatingScale.Score(EffectiveAlvirioRating);

    [JsonIgnore]
    public double? AlvirioRatingScoreDisplay => InputCatalog.IsFixedIncomeAsset(AssetClass) ? AlvirioRatingScore : null;

    [JsonIgnore]
    public string RatingBand => !InputCatalog.IsFixedIncomeAsset(AssetClass) ? string.Empty : AlvirioRatingOverride is not null || string.IsNullOrWhiteSpace(_derivedRatingBand) ? RatingScale.Band(EffectiveAlvirioRating) : _derivedRatingBand;

    /// <summary>
    /// Null means the last derivation supplied no band. A supplied band is stored trimmed.
    /// </summary>
    private string? _derivedRatingBand;

    [JsonIgnore]
    public string? MappedRatingBand => _derivedRatingBand;

    [JsonIgnore]
    public string RatingDerivationRule => _ratingDerivationRule;

    private double _derivedYieldToMaturity;
    private double _derivedMacaulayDuration;
    private double _derivedModifiedDuration;
    private double _derivedEffectiveDuration;
    private double _derivedConvexity;
    private double? _yieldToMaturityOverride;
    private double? _macaulayDurationOverride;
    private double? _modifiedDurationOverride;
    private double? _spreadDurationOverride;
    private double? _effectiveDurationOverride;
    private double? _convexityOverride;

    /// <summary>
    /// A change to any of these override setters refreshes both the Calculated* and the effective
    /// analytics properties. Overrides are stored unvalidated, so any double, including negative or
    /// non-finite ones, passes.
    /// </summary>
    public double? YieldToMaturityOverride { get => _yieldToMaturityOverride; set { if (SetProperty(ref _yieldToMaturityOverride, value)) RaiseAnalyticsProperties(); } }
    public double? MacaulayDurationOverride { get => _macaulayDurationOverride; set { if (SetProperty(ref _macaulayDurationOverride, value)) RaiseAnalyticsProperties(); } }
    public double? ModifiedDurationOverride { get => _modifiedDurationOverride; set { if (SetProperty(ref _modifiedDurationOverride, value)) RaiseAnalyticsProperties(); } }
    public double? SpreadDurationOverride
    {
        get => _spreadDurationOverride;
        // Unlike the other overrides, this one keeps only finite, non-negative values: -0.5, NaN
        // and infinity are all stored as null. It raises no analytics notifications, because none
        // of the derived analytics properties reads it.
        set => SetProperty(ref _spreadDurationOverride,
                           value is double d && double.IsFinite(d) && d >= 0.0 ? d : (double?)null);
    }
    private bool _securitisationResidual;
    /// <summary>
    /// These two flags are plain inputs. Nothing in this class reads them.
    /// </summary>
    public bool SecuritisationResidual { get => _securitisationResidual; set => SetProperty(ref _securitisationResidual, value); }
    private bool _securitisationDueDiligenceBreach;
    public bool SecuritisationDueDiligenceBreach { get => _securitisationDueDiligenceBreach; set => SetProperty(ref _securitisationDueDiligenceBreach, value); }
    public double? EffectiveDurationOverride { get => _effectiveDurationOverride; set { if (SetProperty(ref _effectiveDurationOverride, value)) RaiseAnalyticsProperties(); } }
    public double? ConvexityOverride { get => _convexityOverride; set { if (SetProperty(ref _convexityOverride, value)) RaiseAnalyticsProperties(); } }
    /// <summary>
    /// These five properties expose the derived values only, and they ignore overrides. Each is 0
    /// until SetDerivedAnalytics has run.
    /// </summary>
    [JsonIgnore] public double CalculatedYieldToMaturity => _derivedYieldToMaturity;
    [JsonIgnore] public double CalculatedMacaulayDuration => _derivedMacaulayDuration;
    [JsonIgnore] public double CalculatedModifiedDuration => _derivedModifiedDuration;
    [JsonIgnore] public double CalculatedEffectiveDuration => _derivedEffectiveDuration;
    [JsonIgnore] public double CalculatedConvexity => _derivedConvexity;
    /// <summary>
    /// Each effective analytic returns the override when set and otherwise the derived value, so
    /// the getter never yields null. Its setter writes the matching override, and assigning null
    /// goes back to the derived figure.
    /// </summary>
    [JsonIgnore] public double? YieldToMaturity { get => YieldToMaturityOverride ?? _derivedYieldToMaturity; set => YieldToMaturityOverride = value; }
    [JsonIgnore] public double? MacaulayDuration { get => MacaulayDurationOverride ?? _derivedMacaulayDuration; set => MacaulayDurationOverride = value; }
    [JsonIgnore] public double? ModifiedDuration { get => ModifiedDurationOverride ?? _derivedModifiedDuration; set => ModifiedDurationOverride = value; }
    [JsonIgnore] public double? EffectiveDuration { get => EffectiveDurationOverride ?? _derivedEffectiveDuration; set => EffectiveDurationOverride = value; }
    [JsonIgnore] public double? Convexity { get => ConvexityOverride ?? _derivedConvexity; set => ConvexityOverride = value; }
    private double _prepaymentRateSensitivity = 30.0;
    /// <summary>
    /// Negative sensitivities are clamped to 0.
    /// </summary>
    public double PrepaymentRateSensitivity { get => _prepaymentRateSensitivity; set => SetProperty(ref _prepaymentRateSensitivity, Math.Max(0, value)); }

    /// <summary>
    /// Each of these four named properties reads and writes the Ratings entry for one fixed source
    /// name. Reading a source with no entry gives "NR". Writing adds the entry if it is not there.
    /// </summary>
    [JsonIgnore] public string RatingMoodys { get => GetRating("Moody's"); set => SetRating("Moody's", value); }
    [JsonIgnore] public string RatingSP { get => GetRating("S&P"); set => SetRating("S&P", value); }
    [JsonIgnore] public string RatingFitch { get => GetRating("Fitch"); set => SetRating("Fitch", value); }
    [JsonIgnore] public string RatingDbrs { get => GetRating("DBRS"); set => SetRating("DBRS", value); }

    [JsonIgnore]
    public string this[string source] { get => GetRating(source); set => SetRating(source, value); }

    /// <summary>
    /// Returns the rating of the first entry whose source matches, ignoring case. It returns "NR"
    /// when no entry matches or when the matched entry's rating is null.
    /// </summary>
    public string GetRating(string source) =>
        Ratings.FirstOrDefault(x => x.Source.Equals(source, StringComparison.OrdinalIgnoreCase))?.Rating ?? "NR";

    /// <summary>
    /// A blank source is filed under "Other" and a blank rating as "NR". Ratings are trimmed and
    /// upper-cased, so SetRating(" Agency ", " bbb ") stores source "Agency" with rating "BBB". An
    /// existing entry is updated in place rather than duplicated. The method does not refresh the
    /// derived credit quality, which stays as it was until SetDerivedCreditQuality or
    /// UseEnteredCreditQuality runs again.
    /// </summary>
    public void SetRating(string source, string rating)
    {
        var cleanSource = string.IsNullOrWhiteSpace(source) ? "Other" : source.Trim();
        var cleanRating = string.IsNullOrWhiteSpace(rating) ? "NR" : rating.Trim().ToUpperInvariant();
        var existing = Ratings.FirstOrDefault(x => x.Source.Equals(cleanSource, StringComparison.OrdinalIgnoreCase));
        if (existing is null) Ratings.Add(new AssetRatingInput { Source = cleanSource, Rating = cleanRating });
        else existing.Rating = cleanRating;
        // All five rating notifications are raised on every call, even when the stored rating did
        // not change, because no change test guards them.
        RaisePropertyChanged("Item[]");
        RaisePropertyChanged(nameof(RatingMoodys));
        RaisePropertyChanged(nameof(RatingSP));
        RaisePropertyChanged(nameof(RatingFitch));
        RaisePropertyChanged(nameof(RatingDbrs));
    }

    /// <summary>
    /// Overwrites the whole derivation at once and always raises the credit-quality notifications.
    /// It has no change test, so calling it twice with the same values still notifies.
    /// </summary>
    public void SetDerivedCreditQuality(string rating, string source, int cqs, string rule, string? mappedRatingBand = null)
    {
        // A blank rating is stored as "NR", matching the initial and cleared state.
        _derivedAlvirioRating = string.IsNullOrWhiteSpace(rating) ? "NR" : rating;
        _derivedAlvirioRatingSource = source ?? string.Empty;
        // Out-of-range CQS values are stored as 9, the same rule EnteredCqs and AlvirioCqsOverride
        // use. For example, a derived 7 becomes 9.
        _derivedCqs = cqs is >= 0 and <= 6 ? cqs : 9;
        _ratingDerivationRule = rule ?? string.Empty;
        // A blank band becomes null, so RatingBand falls back to the band of the effective rating.
        _derivedRatingBand = string.IsNullOrWhiteSpace(mappedRatingBand) ? null : mappedRatingBand.Trim();
        RaiseCreditQualityProperties();
    }

    /// <summary>
    /// Drops the derivation so that CalculatedCqs falls back to the entered Cqs and the calculated
    /// rating reads "NR".
    /// </summary>
    public void UseEnteredCreditQuality()
    {
        // When every derived field already holds its cleared value, the method returns at once and
        // raises no notifications.
        if (_derivedCqs is null && _derivedAlvirioRating == "NR" && _derivedAlvirioRatingSource.Length == 0 && _ratingDerivationRule.Length == 0 && _derivedRatingBand is null) return;
        _derivedAlvirioRating = "NR";
        _derivedAlvirioRatingSource = string.Empty;
        _derivedCqs = null;
        _ratingDerivationRule = string.Empty;
        _derivedRatingBand = null;
        RaiseCreditQualityProperties();
    }

    /// <summary>
    /// Stores the five values as given, with no range or finiteness check, and always raises the
    /// analytics notifications. The @ prefix lets the name yield be used as an identifier.
    /// </summary>
    public void SetDerivedAnalytics(double @yield, double macaulay, double modified, double effective, double convexity)
    {
        _derivedYieldToMaturity = @yield;
        _derivedMacaulayDuration = macaulay;
        _derivedModifiedDuration = modified;
        _derivedEffectiveDuration = effective;
        _derivedConvexity = convexity;
        RaiseAnalyticsProperties();
    }

    /// <summary>
    /// Lists every property that reads the override, derived or entered credit fields. A new
    /// property that depends on them must be added here, or its bound views go stale.
    /// MappedRatingBand is not in this list.
    /// </summary>
    private void RaiseCreditQualityProperties()
    {
        RaisePropertyChanged(nameof(CalculatedAlvirioRating));
        RaisePropertyChanged(nameof(CalculatedCqs));
        RaisePropertyChanged(nameof(CalculatedAlvirioRatingSource));
        RaisePropertyChanged(nameof(EffectiveAlvirioRating));
        RaisePropertyChanged(nameof(EffectiveCqs));
        RaisePropertyChanged(nameof(EffectiveCqsValue));
        RaisePropertyChanged(nameof(AlvirioRatingSource));
        RaisePropertyChanged(nameof(AlvirioRatingScore));
        RaisePropertyChanged(nameof(AlvirioRatingScoreDisplay));
        RaisePropertyChanged(nameof(RatingBand));
        RaisePropertyChanged(nameof(RatingDerivationRule));
    }

    /// <summary>
    /// The ten analytics properties: five derived-only and five effective, override-first.
    /// </summary>
    private void RaiseAnalyticsProperties()
    {
        RaisePropertyChanged(nameof(CalculatedYieldToMaturity));
        RaisePropertyChanged(nameof(CalculatedMacaulayDuration));
        RaisePropertyChanged(nameof(CalculatedModifiedDuration));
        RaisePropertyChanged(nameof(CalculatedEffectiveDuration));
        RaisePropertyChanged(nameof(CalculatedConvexity));
        RaisePropertyChanged(nameof(YieldToMaturity));
        RaisePropertyChanged(nameof(MacaulayDuration));
        RaisePropertyChanged(nameof(ModifiedDuration));
        RaisePropertyChanged(nameof(EffectiveDuration));
        RaisePropertyChanged(nameof(Convexity));
    }

    private string _securitisationStructureId = string.Empty;
    /// <summary>
    /// Either id makes IsSecuritisation true whatever the asset class, so both setters refresh it.
    /// Values are trimmed, and null becomes empty.
    /// </summary>
    public string SecuritisationStructureId { get => _securitisationStructureId; set { if (SetProperty(ref _securitisationStructureId, (value ?? string.Empty).Trim())) RaisePropertyChanged(nameof(IsSecuritisation)); } }
    private string _investedTrancheId = string.Empty;
    public string InvestedTrancheId { get => _investedTrancheId; set { if (SetProperty(ref _investedTrancheId, (value ?? string.Empty).Trim())) RaisePropertyChanged(nameof(IsSecuritisation)); } }

    /// <summary>The ALVIRIO sub-category of a securitisation this piece belongs to:
    /// ABS, RMBS or CMBS. Narrows the SCR symmetric adjustment applied to its
    /// spread shock (Article 176); blank or unrecognised means the generic
    /// securitisation basis point table. Other fixed income leaves it blank.</summary>
    private string _securitisationSubCategory = string.Empty;
    public string SecuritisationSubCategory
    {
        get => _securitisationSubCategory;
        // Every value passes through SecuritisationCatalog.NormalizeSubCategory before it is
        // stored.
        set => SetProperty(ref _securitisationSubCategory,
                           SecuritisationCatalog.NormalizeSubCategory(value));
    }

    private string _fundId = string.Empty;
    /// <summary>
    /// FundId, LinkedLiabilityId and the other id fields below store null as empty and trim what
    /// they are given.
    /// </summary>
    public string FundId { get => _fundId; set => SetProperty(ref _fundId, (value ?? string.Empty).Trim()); }
    private string _linkedLiabilityId = string.Empty;
    public string LinkedLiabilityId { get => _linkedLiabilityId; set => SetProperty(ref _linkedLiabilityId, (value ?? string.Empty).Trim()); }
    private bool _lookThroughOnly;
    public bool LookThroughOnly { get => _lookThroughOnly; set => SetProperty(ref _lookThroughOnly, value); }

    private string _loanSubtype = "Direct lending";
    /// <summary>
    /// A blank subtype becomes "Other loan" without going through the catalogue. Non-blank values
    /// go through DirectLoanMortgageCatalog.NormalizeSubType.
    /// </summary>
    public string LoanSubtype { get => _loanSubtype; set { if (SetProperty(ref _loanSubtype, string.IsNullOrWhiteSpace(value) ? "Other loan" : DirectLoanMortgageCatalog.NormalizeSubType(value))) RaisePropertyChanged(nameof(LoanSubtypeDisplay)); } }
    private string _loanCicCode = "89";
    /// <summary>
    /// A blank code becomes "89". On a change, the general _cicCode field is overwritten directly,
    /// but only while the asset is a direct loan. Writing the field rather than CicCode avoids
    /// re-entering the CicCode setter, which would copy the value back.
    /// </summary>
    public string LoanCicCode { get => _loanCicCode; set { var code = string.IsNullOrWhiteSpace(value) ? "89" : value.Trim(); if (SetProperty(ref _loanCicCode, code)) { if (IsDirectLoanMortgage) _cicCode = code; RaisePropertyChanged(nameof(LoanCicCodeDisplay)); RaisePropertyChanged(nameof(EffectiveCicCode)); RaisePropertyChanged(nameof(CicDescription)); } } }
    private string _loanRepaymentType = "Bullet";
    /// <summary>
    /// A blank repayment type falls back to "Bullet".
    /// </summary>
    public string LoanRepaymentType { get => _loanRepaymentType; set => SetProperty(ref _loanRepaymentType, string.IsNullOrWhiteSpace(value) ? "Bullet" : value.Trim()); }
    private int _loanInterestOnlyMonths;
    /// <summary>
    /// Negative month counts are clamped to 0.
    /// </summary>
    public int LoanInterestOnlyMonths { get => _loanInterestOnlyMonths; set => SetProperty(ref _loanInterestOnlyMonths, Math.Max(0, value)); }
    private double _loanAnnualDefaultRate;
    public double LoanAnnualDefaultRate { get => _loanAnnualDefaultRate; set => SetProperty(ref _loanAnnualDefaultRate, value); }
    /// <summary>The share of handled defaults expected to be recovered later.</summary>
    private double _loanRecoveryRate = 0.70;
    /// <summary>
    /// The rate is stored as given. No 0 to 1 check is made here.
    /// </summary>
    public double LoanRecoveryRate { get => _loanRecoveryRate; set => SetProperty(ref _loanRecoveryRate, value); }
    /// <summary>Months between handling a default and receiving its recovery cash.</summary>
    private int _loanRecoveryLagMonths = 12;
    /// <summary>
    /// Negative lags are clamped to 0.
    /// </summary>
    public int LoanRecoveryLagMonths { get => _loanRecoveryLagMonths; set => SetProperty(ref _loanRecoveryLagMonths, Math.Max(0, value)); }
    private double _loanServicingFeeRate;
    public double LoanServicingFeeRate { get => _loanServicingFeeRate; set => SetProperty(ref _loanServicingFeeRate, value); }
    private double _loanPikRate;
    public double LoanPikRate { get => _loanPikRate; set => SetProperty(ref _loanPikRate, value); }
    private double? _loanRateFloor;
    public double? LoanRateFloor { get => _loanRateFloor; set => SetProperty(ref _loanRateFloor, value); }
    private double? _loanRateCap;
    public double? LoanRateCap { get => _loanRateCap; set => SetProperty(ref _loanRateCap, value); }
    private string _loanCollateralType = "Other collateral";
    /// <summary>
    /// The initial value is "Other collateral", but a blank assignment stores "Unsecured" instead.
    /// </summary>
    public string LoanCollateralType { get => _loanCollateralType; set => SetProperty(ref _loanCollateralType, string.IsNullOrWhiteSpace(value) ? "Unsecured" : value.Trim()); }
    private double _loanCollateralValue;
    /// <summary>
    /// Both LoanLtv and LoanBorrowingBase read this value, so both are refreshed. LoanLtv is
    /// (prior-ranking debt + notional) / collateral, with each term floored at 0. For example,
    /// collateral 200, prior debt 50 and notional 100 give (50 + 100) / 200 = 0.75. Collateral at
    /// or below 1e-12 gives 0.
    /// </summary>
    public double LoanCollateralValue { get => _loanCollateralValue; set { if (SetProperty(ref _loanCollateralValue, value)) { RaisePropertyChanged(nameof(LoanLtv)); RaisePropertyChanged(nameof(LoanBorrowingBase)); } } }

    /// <summary>The loan-to-value ratio of this loan: the prior-ranking debt ahead of it, plus its own
    /// principal, over the collateral value. 0 when there is no collateral.</summary>
    [JsonIgnore] public double LoanLtv => LoanCollateralValue > 1e-12 ? (Math.Max(0.0, LoanPriorRankingDebt ?? 0.0) + Math.Max(0.0, Notional)) / LoanCollateralValue : 0.0;
    private string _loanSeniority = string.Empty;
    /// <summary>
    /// Null becomes empty, and then the value is trimmed. An empty value lets LoanSeniorityResolved
    /// work out the seniority through the catalogue.
    /// </summary>
    public string LoanSeniority { get => _loanSeniority; set => SetProperty(ref _loanSeniority, (value ?? string.Empty).Trim()); }

    /// <summary>The seniority this loan ranks at along the waterfall: <see cref="LoanSeniority"/>
    /// when it names one, otherwise worked out from the type and collateral.</summary>
    [JsonIgnore]
    public string LoanSeniorityResolved => DirectLoanMortgageCatalog.ResolvedSeniority(LoanSeniority, LoanSubtype, LoanCollateralType);
    private double? _loanPriorRankingDebt;
    /// <summary>
    /// Only finite, positive amounts are kept. Zero, negatives, NaN and infinity are stored as
    /// null, and LoanLtv counts null as 0. A change refreshes LoanLtv.
    /// </summary>
    public double? LoanPriorRankingDebt { get => _loanPriorRankingDebt; set { var normalized = value is double d && double.IsFinite(d) && d > 0.0 ? d : (double?)null; if (SetProperty(ref _loanPriorRankingDebt, normalized)) RaisePropertyChanged(nameof(LoanLtv)); } }
    private double? _loanDebtServiceCoverage;
    /// <summary>
    /// Finite values of 0 or more are kept, including 0. Negative or non-finite values become null.
    /// </summary>
    public double? LoanDebtServiceCoverage { get => _loanDebtServiceCoverage; set => SetProperty(ref _loanDebtServiceCoverage, value is double d && double.IsFinite(d) && d >= 0.0 ? d : (double?)null); }
    private double _loanUndrawnCommitment;
    /// <summary>
    /// Non-finite input becomes 0, and negatives are clamped to 0.
    /// </summary>
    public double LoanUndrawnCommitment { get => _loanUndrawnCommitment; set => SetProperty(ref _loanUndrawnCommitment, double.IsFinite(value) ? Math.Max(0.0, value) : 0.0); }
    private double _loanCommitmentFeeRate;
    /// <summary>
    /// Non-finite input becomes 0. Negative rates are kept.
    /// </summary>
    public double LoanCommitmentFeeRate { get => _loanCommitmentFeeRate; set => SetProperty(ref _loanCommitmentFeeRate, double.IsFinite(value) ? value : 0.0); }
    private DateTime? _loanAvailabilityEndDate;
    /// <summary>
    /// Unlike most date inputs in this class, the time part is stored as given.
    /// </summary>
    public DateTime? LoanAvailabilityEndDate { get => _loanAvailabilityEndDate; set => SetProperty(ref _loanAvailabilityEndDate, value); }
    private bool _loanCommitmentCancellable;
    public bool LoanCommitmentCancellable { get => _loanCommitmentCancellable; set => SetProperty(ref _loanCommitmentCancellable, value); }
    private double? _loanAdvanceRate;
    /// <summary>
    /// A finite, non-negative advance rate is kept; anything else is stored as null, which turns
    /// the borrowing base off. LoanEligibleCollateral uses the same rule.
    /// </summary>
    public double? LoanAdvanceRate { get => _loanAdvanceRate; set { var normalized = value is double d && double.IsFinite(d) && d >= 0.0 ? d : (double?)null; if (SetProperty(ref _loanAdvanceRate, normalized)) RaisePropertyChanged(nameof(LoanBorrowingBase)); } }
    private double? _loanEligibleCollateral;
    public double? LoanEligibleCollateral { get => _loanEligibleCollateral; set { var normalized = value is double d && double.IsFinite(d) && d >= 0.0 ? d : (double?)null; if (SetProperty(ref _loanEligibleCollateral, normalized)) RaisePropertyChanged(nameof(LoanBorrowingBase)); } }
    /// <summary>
    /// The borrowing base is null without an advance rate. Otherwise it is the advance rate times
    /// the eligible collateral, or, when none is given, times the collateral value floored at 0.
    /// For example, an advance of 0.8 with collateral 500 gives 400, and with eligible collateral
    /// 300 it gives 240.
    /// </summary>
    [JsonIgnore]
    public double? LoanBorrowingBase => LoanAdvanceRate is double advance ? advance * (LoanEligibleCollateral ?? Math.Max(0.0, LoanCollateralValue)) : null;
    private DateTime? _loanCallProtectionEndDate;
    public DateTime? LoanCallProtectionEndDate { get => _loanCallProtectionEndDate; set => SetProperty(ref _loanCallProtectionEndDate, value); }
    private string _loanPrepaymentPenalty = string.Empty;
    public string LoanPrepaymentPenalty { get => _loanPrepaymentPenalty; set => SetProperty(ref _loanPrepaymentPenalty, (value ?? string.Empty).Trim()); }
    private double _loanPikToggleShare;
    /// <summary>
    /// Non-finite input becomes 0; other values are clamped to the range 0 to 1, so 1.5 is stored
    /// as 1.0.
    /// </summary>
    public double LoanPikToggleShare { get => _loanPikToggleShare; set => SetProperty(ref _loanPikToggleShare, double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0); }
    private string _loanRecourse = string.Empty;
    public string LoanRecourse { get => _loanRecourse; set => SetProperty(ref _loanRecourse, (value ?? string.Empty).Trim()); }
    private string _linkedLoanId = string.Empty;
    /// <summary>
    /// Null becomes empty, and then the value is trimmed.
    /// </summary>
    public string LinkedLoanId { get => _linkedLoanId; set => SetProperty(ref _linkedLoanId, (value ?? string.Empty).Trim()); }

    /// <summary>Provenance-stamped loan structure terms that the asset type does not support are cleared at execution but retained for deterministic reporting.</summary>
    [JsonIgnore] internal double? RejectedLoanUndrawnCommitment { get; set; }
    /// <summary>Provenance-stamped PIK toggle share that the asset type does not support.</summary>
    [JsonIgnore] internal double? RejectedLoanPikToggleShare { get; set; }

    /// <summary>Transient preview state: true when the loan has no recovery rate of its own, so its
    /// recovery rate follows its seniority's floor. Not serialised: the rule itself is.</summary>
    [JsonIgnore]
    public bool LoanRecoveryRateFromSeniority { get; set; }
    private string _structuredSubtype = "Callable bond";
    /// <summary>
    /// A blank subtype becomes "Other structured note".
    /// </summary>
    public string StructuredSubtype { get => _structuredSubtype; set { if (SetProperty(ref _structuredSubtype, string.IsNullOrWhiteSpace(value) ? "Other structured note" : value.Trim())) RaisePropertyChanged(nameof(StructuredSubtypeDisplay)); } }
    private string _structuredCicCode = "21";
    /// <summary>
    /// A blank code takes the catalogue default for the current StructuredSubtype, so the subtype
    /// should be set first. On a change, the general _cicCode is overwritten directly, but only
    /// while the asset is structured fixed income. As with loans, this bypasses the CicCode setter.
    /// </summary>
    public string StructuredCicCode { get => _structuredCicCode; set { var code = string.IsNullOrWhiteSpace(value) ? StructuredOptionalFixedIncomeCatalog.DefaultCicCode(StructuredSubtype) : value.Trim(); if (SetProperty(ref _structuredCicCode, code)) { if (IsStructuredOptionalFixedIncome) _cicCode = code; RaisePropertyChanged(nameof(StructuredCicCodeDisplay)); RaisePropertyChanged(nameof(EffectiveCicCode)); RaisePropertyChanged(nameof(CicDescription)); } } }
    private string _structuredSeniority = "Senior unsecured";
    /// <summary>
    /// A blank seniority becomes "Other".
    /// </summary>
    public string StructuredSeniority { get => _structuredSeniority; set => SetProperty(ref _structuredSeniority, string.IsNullOrWhiteSpace(value) ? "Other" : value.Trim()); }
    private string _structuredOptionType = "Issuer call";
    /// <summary>
    /// A blank option type takes the catalogue default for the current StructuredSubtype, so it
    /// depends on the subtype being set first.
    /// </summary>
    public string StructuredOptionType { get => _structuredOptionType; set => SetProperty(ref _structuredOptionType, string.IsNullOrWhiteSpace(value) ? StructuredOptionalFixedIncomeCatalog.DefaultOptionType(StructuredSubtype) : value.Trim()); }
    private DateTime? _structuredFirstOptionDate;
    public DateTime? StructuredFirstOptionDate { get => _structuredFirstOptionDate; set => SetProperty(ref _structuredFirstOptionDate, value?.Date); }
    private int _structuredOptionFrequencyMonths;
    /// <summary>
    /// A negative frequency is clamped to 0.
    /// </summary>
    public int StructuredOptionFrequencyMonths { get => _structuredOptionFrequencyMonths; set => SetProperty(ref _structuredOptionFrequencyMonths, Math.Max(0, value)); }
    private double _structuredOptionPricePer100 = 100.0;
    public double StructuredOptionPricePer100 { get => _structuredOptionPricePer100; set => SetProperty(ref _structuredOptionPricePer100, value); }
    private DateTime? _structuredStepUpDate;
    public DateTime? StructuredStepUpDate { get => _structuredStepUpDate; set => SetProperty(ref _structuredStepUpDate, value?.Date); }
    private double _structuredStepUpRate;
    public double StructuredStepUpRate { get => _structuredStepUpRate; set => SetProperty(ref _structuredStepUpRate, value); }
    private double _structuredPikRate;
    public double StructuredPikRate { get => _structuredPikRate; set => SetProperty(ref _structuredPikRate, value); }
    private bool _structuredIsPerpetual;
    public bool StructuredIsPerpetual { get => _structuredIsPerpetual; set => SetProperty(ref _structuredIsPerpetual, value); }
    private double _structuredProjectionHorizonYears = 50.0;
    public double StructuredProjectionHorizonYears { get => _structuredProjectionHorizonYears; set => SetProperty(ref _structuredProjectionHorizonYears, value); }
    private string _structuredUnderlyingRiskType = "None";
    /// <summary>
    /// A blank underlying risk type takes the catalogue default for the current StructuredSubtype.
    /// </summary>
    public string StructuredUnderlyingRiskType { get => _structuredUnderlyingRiskType; set => SetProperty(ref _structuredUnderlyingRiskType, string.IsNullOrWhiteSpace(value) ? StructuredOptionalFixedIncomeCatalog.DefaultUnderlyingRiskType(StructuredSubtype) : value.Trim()); }
    private string _structuredUnderlyingCurrency = string.Empty;
    /// <summary>
    /// The currency is trimmed and upper-cased, but unlike Currency a blank value stays empty.
    /// </summary>
    public string StructuredUnderlyingCurrency { get => _structuredUnderlyingCurrency; set => SetProperty(ref _structuredUnderlyingCurrency, (value ?? string.Empty).Trim().ToUpperInvariant()); }
    private double _structuredUnderlyingSpot;
    public double StructuredUnderlyingSpot { get => _structuredUnderlyingSpot; set => SetProperty(ref _structuredUnderlyingSpot, value); }
    private double _structuredUnderlyingInitialLevel;
    public double StructuredUnderlyingInitialLevel { get => _structuredUnderlyingInitialLevel; set => SetProperty(ref _structuredUnderlyingInitialLevel, value); }
    private double _structuredUnderlyingVolatility = 0.25;
    public double StructuredUnderlyingVolatility { get => _structuredUnderlyingVolatility; set => SetProperty(ref _structuredUnderlyingVolatility, value); }
    private double _structuredUnderlyingDividendYield;
    public double StructuredUnderlyingDividendYield { get => _structuredUnderlyingDividendYield; set => SetProperty(ref _structuredUnderlyingDividendYield, value); }
    private double _structuredConversionRatio;
    public double StructuredConversionRatio { get => _structuredConversionRatio; set => SetProperty(ref _structuredConversionRatio, value); }
    private double _structuredParticipationRate = 1.0;
    public double StructuredParticipationRate { get => _structuredParticipationRate; set => SetProperty(ref _structuredParticipationRate, value); }
    private double? _structuredPayoffCapRate;
    public double? StructuredPayoffCapRate { get => _structuredPayoffCapRate; set => SetProperty(ref _structuredPayoffCapRate, value); }
    private double _structuredReferenceAnnualDefaultRate;
    public double StructuredReferenceAnnualDefaultRate { get => _structuredReferenceAnnualDefaultRate; set => SetProperty(ref _structuredReferenceAnnualDefaultRate, value); }
    private double _structuredReferenceRecoveryRate = 0.40;
    public double StructuredReferenceRecoveryRate { get => _structuredReferenceRecoveryRate; set => SetProperty(ref _structuredReferenceRecoveryRate, value); }
    private double _structuredReferenceLossParticipation = 1.0;
    public double StructuredReferenceLossParticipation { get => _structuredReferenceLossParticipation; set => SetProperty(ref _structuredReferenceLossParticipation, value); }
    private double? _structuredUnderlyingDeltaExposureOverride;
    public double? StructuredUnderlyingDeltaExposureOverride { get => _structuredUnderlyingDeltaExposureOverride; set => SetProperty(ref _structuredUnderlyingDeltaExposureOverride, value); }

    private string _alternativeSubtype = "Catastrophe bond / ILS";
    /// <summary>
    /// A blank subtype becomes "Other alternative".
    /// </summary>
    public string AlternativeSubtype { get => _alternativeSubtype; set { if (SetProperty(ref _alternativeSubtype, string.IsNullOrWhiteSpace(value) ? "Other alternative" : value.Trim())) RaisePropertyChanged(nameof(AlternativeSubtypeDisplay)); } }
    private string _alternativeCicCode = "67";
    /// <summary>
    /// A blank code takes the catalogue default for the current AlternativeSubtype. On a change,
    /// the general _cicCode is overwritten directly, but only while the asset is an alternative or
    /// ILS holding.
    /// </summary>
    public string AlternativeCicCode { get => _alternativeCicCode; set { var code = string.IsNullOrWhiteSpace(value) ? AlternativeInvestmentCatalog.DefaultCicCode(AlternativeSubtype) : value.Trim(); if (SetProperty(ref _alternativeCicCode, code)) { if (IsAlternativeIls) _cicCode = code; RaisePropertyChanged(nameof(AlternativeCicCodeDisplay)); RaisePropertyChanged(nameof(EffectiveCicCode)); RaisePropertyChanged(nameof(CicDescription)); } } }
    private string _alternativeWrapperType = "Direct security";
    /// <summary>
    /// A blank wrapper type takes the catalogue default for the current AlternativeSubtype.
    /// </summary>
    public string AlternativeWrapperType { get => _alternativeWrapperType; set => SetProperty(ref _alternativeWrapperType, string.IsNullOrWhiteSpace(value) ? AlternativeInvestmentCatalog.DefaultWrapperType(AlternativeSubtype) : value.Trim()); }
    private bool _alternativeLookThroughAvailable;
    public bool AlternativeLookThroughAvailable { get => _alternativeLookThroughAvailable; set => SetProperty(ref _alternativeLookThroughAvailable, value); }
    private string _alternativeLiquidityTier = "Monthly";
    /// <summary>
    /// The initial value is "Monthly", but a blank assignment stores "Locked / illiquid".
    /// </summary>
    public string AlternativeLiquidityTier { get => _alternativeLiquidityTier; set => SetProperty(ref _alternativeLiquidityTier, string.IsNullOrWhiteSpace(value) ? "Locked / illiquid" : value.Trim()); }
    private int _alternativeNoticeDays;
    /// <summary>
    /// AlternativeNoticeDays and AlternativeLockUpMonths clamp negative values to 0.
    /// </summary>
    public int AlternativeNoticeDays { get => _alternativeNoticeDays; set => SetProperty(ref _alternativeNoticeDays, Math.Max(0, value)); }
    private int _alternativeLockUpMonths;
    public int AlternativeLockUpMonths { get => _alternativeLockUpMonths; set => SetProperty(ref _alternativeLockUpMonths, Math.Max(0, value)); }
    private string _alternativeValuationFrequency = "Monthly";
    /// <summary>
    /// The initial value is "Monthly", but a blank assignment stores "Quarterly".
    /// </summary>
    public string AlternativeValuationFrequency { get => _alternativeValuationFrequency; set => SetProperty(ref _alternativeValuationFrequency, string.IsNullOrWhiteSpace(value) ? "Quarterly" : value.Trim()); }
    private double _alternativeLeverageRatio = 1.0;
    /// <summary>
    /// A negative leverage ratio is clamped to 0.
    /// </summary>
    public double AlternativeLeverageRatio { get => _alternativeLeverageRatio; set => SetProperty(ref _alternativeLeverageRatio, Math.Max(0.0, value)); }
    private DateTime? _alternativeNavAsOfDate;
    /// <summary>
    /// Only the calendar day is kept.
    /// </summary>
    public DateTime? AlternativeNavAsOfDate { get => _alternativeNavAsOfDate; set => SetProperty(ref _alternativeNavAsOfDate, value?.Date); }
    private double _alternativeAnnualTriggerProbability;
    /// <summary>
    /// The probability is stored as given, with no 0 to 1 check.
    /// </summary>
    public double AlternativeAnnualTriggerProbability { get => _alternativeAnnualTriggerProbability; set => SetProperty(ref _alternativeAnnualTriggerProbability, value); }

    /// <summary>The trigger this instrument pays on: None, Physical catastrophe, Market index,
    /// Credit event, Insurance event or Transparent structure.</summary>
    private string _alternativeTriggerType = "None";
    /// <summary>
    /// A blank trigger type becomes "None", and other values are trimmed. The peril and catastrophe
    /// module below follow the same rule; the region stays empty when blank.
    /// </summary>
    public string AlternativeTriggerType { get => _alternativeTriggerType; set => SetProperty(ref _alternativeTriggerType, string.IsNullOrWhiteSpace(value) ? "None" : value.Trim()); }

    /// <summary>The insured or indexed perils this instrument is exposed to, among Hurricane,
    /// Earthquake, Flood, Severe convective storm, Wind, Winter storm, Wildfire, Market index,
    /// Credit event, Mortality and Morbidity (blank or None when there is no peril).</summary>
    private string _alternativePeril = "None";
    public string AlternativePeril { get => _alternativePeril; set => SetProperty(ref _alternativePeril, string.IsNullOrWhiteSpace(value) ? "None" : value.Trim()); }

    /// <summary>The regions this instrument is exposed to: a catalogue model's region tag it
    /// intersects, or a country it maps to through the catalogue.</summary>
    private string _alternativeRegion = string.Empty;
    public string AlternativeRegion { get => _alternativeRegion; set => SetProperty(ref _alternativeRegion, (value ?? string.Empty).Trim()); }

    /// <summary>The catastrophe model that rates this instrument against its exposure; None
    /// leaves the static probability and SST multiplier inputs as they are.</summary>
    private string _alternativeCatastropheModule = "None";
    public string AlternativeCatastropheModule { get => _alternativeCatastropheModule; set => SetProperty(ref _alternativeCatastropheModule, string.IsNullOrWhiteSpace(value) ? "None" : value.Trim()); }

    /// <summary>The PLGT for a member of a peril portfolio that carries no probability or SST
    /// multiplier of its own: the fraction of this instrument's principal lost when it attaches.
    /// A share of the portfolio, or a protection rate; not a loss inside a given year.</summary>
    private double _alternativePrincipalLossGivenTrigger = 1.0;
    /// <summary>
    /// This value and the regulatory stress loss fraction after it are stored as given, with no
    /// range check.
    /// </summary>
    public double AlternativePrincipalLossGivenTrigger { get => _alternativePrincipalLossGivenTrigger; set => SetProperty(ref _alternativePrincipalLossGivenTrigger, value); }
    private double _alternativeRegulatoryStressLossFraction = 1.0;
    public double AlternativeRegulatoryStressLossFraction { get => _alternativeRegulatoryStressLossFraction; set => SetProperty(ref _alternativeRegulatoryStressLossFraction, value); }

    /// <summary>The class 3 equity charge this holding takes on its own, when it
    /// answers for the equity risk the generic cap under its listing tier does
    /// not: a private equity fund, a hedge fund, a soft commodity. Blank declines
    /// it; any value answers it and is read as the declared fraction of its
    /// balance sheet value.</summary>
    private double? _alternativeType2EquityStressOverride;
    public double? AlternativeType2EquityStressOverride { get => _alternativeType2EquityStressOverride; set => SetProperty(ref _alternativeType2EquityStressOverride, value); }
    private string _alternativeUnderlyingRiskDescription = string.Empty;
    public string AlternativeUnderlyingRiskDescription { get => _alternativeUnderlyingRiskDescription; set => SetProperty(ref _alternativeUnderlyingRiskDescription, (value ?? string.Empty).Trim()); }

    /// <summary>
    /// This is a case-insensitive substring test on the class name, so any class whose name
    /// contains "Securitisation" matches. A non-blank structure or tranche id also makes it true,
    /// even for a corporate bond.
    /// </summary>
    [JsonIgnore] public bool IsSecuritisation => AssetClass.Contains("Securitisation", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(SecuritisationStructureId) || !string.IsNullOrWhiteSpace(InvestedTrancheId);
    /// <summary>
    /// Each of these four flags is an exact, case-insensitive match on one class name, so at most
    /// one of them is true. IsSecuritisation can still be true at the same time when an id is set.
    /// </summary>
    [JsonIgnore] public bool IsFund => AssetClass.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsDirectLoanMortgage => AssetClass.Equals("Direct loan / mortgage", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsStructuredOptionalFixedIncome => AssetClass.Equals("Structured / optional fixed income", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsAlternativeIls => AssetClass.Equals("Alternative / ILS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each display column is empty unless the asset is of its class, so per-class values show only
    /// on the matching rows.
    /// </summary>
    [JsonIgnore] public string LoanSubtypeDisplay => IsDirectLoanMortgage ? LoanSubtype : string.Empty;
    [JsonIgnore] public string LoanCicCodeDisplay => IsDirectLoanMortgage ? LoanCicCode : string.Empty;
    [JsonIgnore] public string StructuredSubtypeDisplay => IsStructuredOptionalFixedIncome ? StructuredSubtype : string.Empty;
    [JsonIgnore] public string StructuredCicCodeDisplay => IsStructuredOptionalFixedIncome ? StructuredCicCode : string.Empty;
    [JsonIgnore] public string AlternativeSubtypeDisplay => IsAlternativeIls ? AlternativeSubtype : string.Empty;
    [JsonIgnore] public string AlternativeCicCodeDisplay => IsAlternativeIls ? AlternativeCicCode : string.Empty;

    private string _issuer = string.Empty;
    /// <summary>
    /// The issuer and issuer group are trimmed, and null becomes empty.
    /// </summary>
    public string Issuer { get => _issuer; set => SetProperty(ref _issuer, (value ?? string.Empty).Trim()); }
    private string _issuerGroup = string.Empty;
    public string IssuerGroup { get => _issuerGroup; set => SetProperty(ref _issuerGroup, (value ?? string.Empty).Trim()); }

    /// <summary>The country most exposed to the instrument. Descriptive only: no
    /// calculation uses it.</summary>
    private string _issuerCountry = string.Empty;
    /// <summary>
    /// Every value passes through Countries.Normalize before it is stored.
    /// </summary>
    [Description("The country of the issuer, from the list of countries (descriptive: no calculation uses it).")]
    public string IssuerCountry { get => _issuerCountry; set => SetProperty(ref _issuerCountry, Countries.Normalize(value)); }

    /// <summary>Where the money comes from: a government, an agency, a
    /// supranational, a financial or a non-financial issuer. Blank decides from
    /// the CIC code and the asset class.</summary>
    private string _issuerType = string.Empty;
    /// <summary>
    /// Every value passes through IssuerTypes.Normalize before it is stored.
    /// </summary>
    [Description("The type of the issuer: a government, agency, supranational, financial or non-financial issuer. Blank: the CIC code or asset class decides.")]
    public string IssuerType { get => _issuerType; set => SetProperty(ref _issuerType, IssuerTypes.Normalize(value)); }

    /// <summary>
    /// The getter returns the stored code when it is non-blank. Otherwise it returns the
    /// class-specific code for a loan, a structured note or an alternative, and failing those,
    /// AssetRegulatoryCatalog's default worked out from the whole asset.
    /// </summary>
    private string _cicCode = string.Empty;
    /// <summary>CIC account category. Blank values inherit the asset-class default.</summary>
    public string CicCode { get => !string.IsNullOrWhiteSpace(_cicCode) ? _cicCode : IsDirectLoanMortgage ? LoanCicCode : IsStructuredOptionalFixedIncome ? StructuredCicCode : IsAlternativeIls ? AlternativeCicCode : AssetRegulatoryCatalog.DefaultCicCode(this);
        // On a change, the setter copies the new code into the class-specific field of the current
        // class only. For example, on a direct loan, CicCode = code also sets the loan's CIC code,
        // so CicCode and LoanCicCode agree. It writes the backing fields directly so that neither
        // setter calls the other.
        set
        {
            // A blank value is turned into the catalogue default at the time of setting, and that
            // default is stored. Because _cicCode is then non-blank, a later change of asset class
            // does not move the code.
            var code = string.IsNullOrWhiteSpace(value) ? AssetRegulatoryCatalog.DefaultCicCode(this) : value.Trim();
            // When SetProperty reports no change, the class fields are not synchronised and
            // nothing is raised.
            if (!SetProperty(ref _cicCode, code)) return;
            if (IsDirectLoanMortgage && !_loanCicCode.Equals(code, StringComparison.OrdinalIgnoreCase)) _loanCicCode = code;
            if (IsStructuredOptionalFixedIncome && !_structuredCicCode.Equals(code, StringComparison.OrdinalIgnoreCase)) _structuredCicCode = code;
            if (IsAlternativeIls && !_alternativeCicCode.Equals(code, StringComparison.OrdinalIgnoreCase)) _alternativeCicCode = code;
            // Refreshes the effective code, its description and all three per-class display
            // columns.
            RaisePropertyChanged(nameof(EffectiveCicCode));
            RaisePropertyChanged(nameof(CicDescription));
            RaisePropertyChanged(nameof(LoanCicCodeDisplay));
            RaisePropertyChanged(nameof(StructuredCicCodeDisplay));
            RaisePropertyChanged(nameof(AlternativeCicCodeDisplay));
        } }
    /// <summary>
    /// An alias of CicCode, so it follows the same fallback chain.
    /// </summary>
    [JsonIgnore] public string EffectiveCicCode => CicCode;
    /// <summary>
    /// The description that AssetRegulatoryCatalog gives for the effective code.
    /// </summary>
    [JsonIgnore] public string CicDescription => AssetRegulatoryCatalog.Description(EffectiveCicCode);
    /// <summary>
    /// A blank treatment goes back to "Auto by CIC / asset treatment", the initial value.
    /// </summary>
    private string _concentrationTreatment = "Auto by CIC / asset treatment";
    /// <summary>Risk-mitigating treatment, e.g. Austria Art. 182 or Slovakia loan cap.</summary>
    public string ConcentrationTreatment { get => _concentrationTreatment; set => SetProperty(ref _concentrationTreatment, string.IsNullOrWhiteSpace(value) ? "Auto by CIC / asset treatment" : value.Trim()); }
    private string _concentrationNotes = string.Empty;
    /// <summary>
    /// Null becomes empty, and then the value is trimmed.
    /// </summary>
    public string ConcentrationNotes { get => _concentrationNotes; set => SetProperty(ref _concentrationNotes, (value ?? string.Empty).Trim()); }
    /// <summary>
    /// FxOverlayId and TargetFxHedgeRatio are plain auto-properties and raise no change
    /// notification.
    /// </summary>
    public string FxOverlayId { get; set; }
    public double? TargetFxHedgeRatio { get; set; }

    /// <summary>The age of the youngest borrower of an equity release mortgage today (blank: 75).
    /// The loan ends when the borrowers die or move into long-term care, or repay early.</summary>
    [Description("The age of the youngest borrower of an equity release mortgage today (blank: 75). The loan ends when the borrowers die or move into long-term care, or repay early.")]
    public double? EquityReleaseBorrowerAge
    {
        get => _equityReleaseBorrowerAge;
        // A positive, finite age is kept, and ages above 110 are capped at 110. For example, 120
        // is stored as 110. Zero, negatives, NaN and infinity are stored as null, which is the
        // blank case the description covers.
        set => SetProperty(ref _equityReleaseBorrowerAge,
            value is > 0 and var a && double.IsFinite(a) ? Math.Min(a, 110.0) : null);
    }
    private double? _equityReleaseBorrowerAge;

    /// <summary>Whether the equity release mortgage is to a couple: the loan ends when the
    /// second borrower dies or moves into care, the later of the two events.</summary>
    [Description("Whether the equity release mortgage is to a couple: the loan ends when the second borrower dies or moves into care.")]
    public bool EquityReleaseJointLife
    {
        get => _equityReleaseJointLife;
        // A plain flag with no normalisation.
        set => SetProperty(ref _equityReleaseJointLife, value);
    }
    private bool _equityReleaseJointLife;

    /// <summary>The annual deferment rate of the home under the no-negative-equity guarantee:
    /// what deferred possession gives up each year (blank: 4.5%, the PRA's minimum from
    /// 30 September 2026).</summary>
    [Description("The deferment rate of the home in the no-negative-equity guarantee: what deferred possession gives up each year (blank: 4.5%, the PRA's minimum from 30 September 2026).")]
    public double? EquityReleaseDefermentRate
    {
        get => _equityReleaseDefermentRate;
        // Only finite rates strictly between -0.5 and 1.0 are kept. For example, 0.045 is kept,
        // while 1.0 and -0.5 are stored as null.
        set => SetProperty(ref _equityReleaseDefermentRate,
            value is > -0.5 and < 1.0 and var a && double.IsFinite(a) ? a : null);
    }
    private double? _equityReleaseDefermentRate;

    /// <summary>The annual volatility of the home's value in the no-negative-equity guarantee:
    /// the PRA's Effective Value Test parameter (blank: 13%).</summary>
    [Description("The annual volatility of the home's value in the no-negative-equity guarantee (blank: 13%, the PRA's Effective Value Test parameter).")]
    public double? EquityReleasePropertyVolatility
    {
        get => _equityReleasePropertyVolatility;
        // Only finite volatilities strictly between 0 and 2.0 are kept. For example, 0.13 is kept,
        // while 0 and 2.0 are stored as null.
        set => SetProperty(ref _equityReleasePropertyVolatility,
            value is > 0 and < 2.0 and var a && double.IsFinite(a) ? a : null);
    }
    private double? _equityReleasePropertyVolatility;
    /// <summary>
    /// This and the five auto-properties after it have no backing field, raise no change
    /// notification and keep dates exactly as given.
    /// </summary>
    public double CleanPricePer100 { get; set; }
    public double AccruedInterestPer100 { get; set; }
    public int ExCouponBusinessDays { get; set; }
    public bool EndOfMonthRule { get; set; }
    public DateTime? AccrualStartDate { get; set; }
    public DateTime? NextCouponDate { get; set; }

    private double? _currentIndexFixing;
    /// <summary>
    /// Finite fixings are kept, and NaN or infinity is stored as null.
    /// </summary>
    public double? CurrentIndexFixing { get => _currentIndexFixing; set => SetProperty(ref _currentIndexFixing, value is { } a && double.IsFinite(a) ? a : null); }
    private string _floatingProjectionCurve = "Market swap";
    /// <summary>
    /// A blank curve falls back to "Market swap".
    /// </summary>
    public string FloatingProjectionCurve { get => _floatingProjectionCurve; set => SetProperty(ref _floatingProjectionCurve, string.IsNullOrWhiteSpace(value) ? "Market swap" : value.Trim()); }
    private string _rateOptionVolatility = string.Empty;
    /// <summary>
    /// The three volatility fields store null as empty and trim what they are given.
    /// </summary>
    public string RateOptionVolatility { get => _rateOptionVolatility; set => SetProperty(ref _rateOptionVolatility, (value ?? string.Empty).Trim()); }
    private string _inflationOptionVolatility = string.Empty;
    public string InflationOptionVolatility { get => _inflationOptionVolatility; set => SetProperty(ref _inflationOptionVolatility, (value ?? string.Empty).Trim()); }
    private string _structuredOptionVolatility = string.Empty;
    public string StructuredOptionVolatility { get => _structuredOptionVolatility; set => SetProperty(ref _structuredOptionVolatility, (value ?? string.Empty).Trim()); }
    private string _prepaymentRamp = "Constant CPR";
    /// <summary>
    /// A blank ramp falls back to "Constant CPR".
    /// </summary>
    public string PrepaymentRamp { get => _prepaymentRamp; set => SetProperty(ref _prepaymentRamp, string.IsNullOrWhiteSpace(value) ? "Constant CPR" : value.Trim()); }
    private int _prepaymentSeasoningMonths;
    /// <summary>
    /// Negative seasoning is clamped to 0.
    /// </summary>
    public int PrepaymentSeasoningMonths { get => _prepaymentSeasoningMonths; set => SetProperty(ref _prepaymentSeasoningMonths, Math.Max(0, value)); }

    private string _propertyType = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizePropertyType before it is stored.
    /// </summary>
    [Description("The type of the property: Residential, Commercial, Industrial, Land or Other. For a fund, the property it holds (a real estate fund).")]
    public string PropertyType { get => _propertyType; set => SetProperty(ref _propertyType, RealEstateCatalog.NormalizePropertyType(value)); }

    private string _propertyUse = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizePropertyUse before it is stored.
    /// </summary>
    [Description("Investment, or Own use for property the company occupies. Blank: CIC 93 and 95 are own use.")]
    public string PropertyUse { get => _propertyUse; set => SetProperty(ref _propertyUse, RealEstateCatalog.NormalizePropertyUse(value)); }

    private string _mortgageBorrower = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizeMortgageBorrower before it is stored.
    /// </summary>
    [Description("The borrowers of a residential mortgage loan: Prime, Near-prime or Sub-prime.")]
    public string MortgageBorrower { get => _mortgageBorrower; set => SetProperty(ref _mortgageBorrower, RealEstateCatalog.NormalizeMortgageBorrower(value)); }

    private string _mortgageOccupancy = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizeMortgageOccupancy before it is stored.
    /// </summary>
    [Description("Who lives in the mortgaged home: Owner-occupied, or Buy-to-let for a home let to tenants.")]
    public string MortgageOccupancy { get => _mortgageOccupancy; set => SetProperty(ref _mortgageOccupancy, RealEstateCatalog.NormalizeMortgageOccupancy(value)); }

    private string _mortgageInsurance = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizeMortgageInsurance before it is stored.
    /// </summary>
    [Description("The insurance of a mortgage loan: None, Government (a government body such as CMHC, FHA or VA) or Private.")]
    public string MortgageInsurance { get => _mortgageInsurance; set => SetProperty(ref _mortgageInsurance, RealEstateCatalog.NormalizeMortgageInsurance(value)); }

    private string _securitisationGuarantee = string.Empty;
    /// <summary>
    /// Every value passes through RealEstateCatalog.NormalizeSecuritisationGuarantee before it is
    /// stored.
    /// </summary>
    [Description("The guarantee of a securitisation's payments: None, Government agency (Ginnie Mae, NHA MBS) or Government-sponsored enterprise (Fannie Mae, Freddie Mac).")]
    public string SecuritisationGuarantee { get => _securitisationGuarantee; set => SetProperty(ref _securitisationGuarantee, RealEstateCatalog.NormalizeSecuritisationGuarantee(value)); }

    private string _alvirioEquityType = string.Empty;
    /// <summary>The type of share for the share charge. Blank infers it from
    /// the CIC code the share is classified under.</summary>
    public string AlvirioEquityType
    {
        get => _alvirioEquityType;
        // Every value passes through AlvirioEquityTypes.Normalize. A change refreshes both the
        // shown choice and the resolved type, since both read this field.
        set { if (SetProperty(ref _alvirioEquityType, AlvirioEquityTypes.Normalize(value)))
              { RaisePropertyChanged(nameof(AlvirioEquityTypeChoice));
                RaisePropertyChanged(nameof(AlvirioEquityTypeResolved)); } }
    }

    [JsonIgnore] internal string UnrecognisedAlvirioEquityType { get; set; } = string.Empty;

    /// <summary>The declared type of share, or the automatic choice when none is declared.</summary>
    [JsonIgnore]
    public string AlvirioEquityTypeChoice
    {
        // An empty AlvirioEquityType shows as the automatic choice. Setting this property writes
        // AlvirioEquityType through its normaliser.
        get => string.IsNullOrEmpty(AlvirioEquityType) ? "Automatic (from CIC)" : AlvirioEquityType;
        // The setter passes the text to AlvirioEquityType as it is. Whether writing back
        // "Automatic (from CIC)" clears the type is therefore up to AlvirioEquityTypes.Normalize.
        set => AlvirioEquityType = value;
    }

    /// <summary>The type of share the share charge gives this equity: the share
    /// charge's own categories (listed, non-listed or unlisted, of the EEA or
    /// OECD, strategic, arbitrage), or Other equity for an equity that charge does not
    /// recognise. Blank when the asset is not equity.</summary>
    [JsonIgnore] public string AlvirioEquityTypeResolved => AlvirioEquityTypes.Resolve(this);

    private double? _alvirioMortgagePropertyValue;
    public double? AlvirioMortgagePropertyValue
    {
        get => _alvirioMortgagePropertyValue;
        // Non-finite values are stored as null, and negative values are clamped to 0.
        set => SetProperty(ref _alvirioMortgagePropertyValue,
                           value is double v && double.IsFinite(v) ? Math.Max(0.0, v) : null);
    }

    // ----- Matching adjustment SST portfolio fields (mortgages/sovereigns; blank elsewhere). -----

    private string _maPortfolio = string.Empty;
    /// <summary>The portfolio a mortgage or sovereign belongs to for the matching adjustment: residential
    /// mortgages (nine quality-step bands), commercial mortgages (seven), or a banana-scale sovereign band
    /// (QCCP, CQS0, CQS1, CQS2&amp;3, CQS4&amp;5, CQS6, CQS5B, CQSB&#160;— BG only). Blank means the asset is not
    /// in the matching adjustment (e.g. liquid / private corporate assets, which also need the
    /// highly-predictable flag).</summary>
    public string MaPortfolio { get => _maPortfolio; set => SetProperty(ref _maPortfolio, (value ?? string.Empty).Trim()); }

    /// <summary>
    /// MaSector and MaRating store null as empty and trim what they are given. No default is filled
    /// in.
    /// </summary>
    private string _maSector = string.Empty;
    /// <summary>AT-only sovereign sector: CG, F or L. Other member states and non-sovereign mortgages leave
    /// this blank (no default applied).</summary>
    public string MaSector { get => _maSector; set => SetProperty(ref _maSector, (value ?? string.Empty).Trim()); }

    private string _maRating = string.Empty;
    /// <summary>Moody's rating (one of Aaa, Aa1–Aa3, A1–A3, Baa1–Baa3, Ba1, Ba2) used by the AT residential-mortgage
    /// TMTP (Artikel 77a VersV Anhang 6) and by the national UL, SCR-extrakosten and BG-5 overlays
    /// (VersMinSonderberV). Blank means "best step" (Aaa / AA) for the TMTP; the overlays need it. AT only;
    /// ignored where the active SST specification has no TMTP or overlay tranche.</summary>
    public string MaRating { get => _maRating; set => SetProperty(ref _maRating, (value ?? string.Empty).Trim()); }

    private bool _maHighlyPredictable;
    /// <summary>For liquid / private corporates only: the asset is in the matching adjustment
    /// ("hochvorhersagbar", highly predictable). Ignored for the SST mortgage and sovereign portfolios,
    /// which are in-MA by definition.</summary>
    public bool MaHighlyPredictable { get => _maHighlyPredictable; set => SetProperty(ref _maHighlyPredictable, value); }

    /// <summary>
    /// Any finite value is kept, including negatives, and NaN or infinity is stored as null, which
    /// means blank.
    /// </summary>
    private double? _maHpcfAdditionBp;
    /// <summary>Per-instrument override of the highly-predictable credit-spread add-back (basis points,
    /// AT-E1). Blank derives the ZUA weighted mean of the Anhang 4.4 sector table.</summary>
    public double? MaHpcfAdditionBp { get => _maHpcfAdditionBp; set => SetProperty(ref _maHpcfAdditionBp, value is double v && double.IsFinite(v) ? v : (double?)null); }
}
