/*
 * Holds editable input rows for projection scenarios, grouped by statement family, plus one plain
 * result row for projected statutory balance-sheet lines. Each input class keeps private backing
 * fields and sends every property write through SetProperty from ObservableObject. Several values
 * are normalised on the way in: scenario identifiers are trimmed, projection years are floored at
 * zero, and null free-text becomes an empty string. Numeric amounts are nullable, so a figure that
 * was never supplied stays apart from zero. The result class is a bare property bag with no
 * normalisation, and it holds exactly what the code that fills it assigns.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Carries the expected statutory control figures for one scenario and projection year, with a
/// tolerance stored on the same row. Every expected amount starts null and stays null until
/// assigned, so an unset total cannot be mistaken for zero.
/// </summary>
public sealed class NaicProjectionStatutoryControlInput : ObservableObject
{
    /// <summary>
    /// Starts as an empty string rather than null, and the setter turns null into empty, so
    /// ScenarioId never reads as null.
    /// </summary>
    private string _scenarioId = string.Empty;
    /// <summary>
    /// Defaults to 0, which is also the floor the setter enforces, so a fresh row and a row given a
    /// negative year look the same.
    /// </summary>
    private double _projectionYear;
    /// <summary>
    /// The expected amounts have no range checks: negatives are stored as given, and null means the
    /// figure was not supplied.
    /// </summary>
    private double? _expectedAdmittedAssets;
    private double? _expectedTotalLiabilities;
    private double? _expectedCapitalAndSurplus;
    private double? _expectedAssetValuationReserve;
    private double? _expectedInterestMaintenanceReserve;
    /// <summary>
    /// Independent of _expectedAssetValuationReserve, so a row can carry an eligible portion that
    /// differs from the full reserve. Nothing here ties the two fields together.
    /// </summary>
    private double? _expectedTacEligibleAssetValuationReserve;
    private double? _expectedAdmittedDeferredTaxAsset;
    private double? _expectedDeferredTaxLiability;
    /// <summary>
    /// Defaults to 1.0 and, unlike ProjectionYear, is not clamped: a negative, zero or NaN
    /// tolerance is stored exactly as given.
    /// </summary>
    private double _tolerance = 1.0;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        // Null is replaced by empty before Trim, so "  S1 " is stored as "S1" and null as "".
        // Surrounding whitespace therefore cannot make two otherwise equal identifiers differ as
        // strings.
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        // Math.Max floors negatives at zero, so -3 is stored as 0 while 2.5 stays 2.5. Fractional
        // years pass through, and because Math.Max returns NaN when either argument is NaN, a NaN
        // year is stored as NaN rather than 0.
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public double? ExpectedAdmittedAssets
    {
        get => _expectedAdmittedAssets;
        set => SetProperty(ref _expectedAdmittedAssets, value);
    }

    public double? ExpectedTotalLiabilities
    {
        get => _expectedTotalLiabilities;
        set => SetProperty(ref _expectedTotalLiabilities, value);
    }

    public double? ExpectedCapitalAndSurplus
    {
        get => _expectedCapitalAndSurplus;
        set => SetProperty(ref _expectedCapitalAndSurplus, value);
    }

    public double? ExpectedAssetValuationReserve
    {
        get => _expectedAssetValuationReserve;
        set => SetProperty(ref _expectedAssetValuationReserve, value);
    }

    public double? ExpectedInterestMaintenanceReserve
    {
        get => _expectedInterestMaintenanceReserve;
        set => SetProperty(ref _expectedInterestMaintenanceReserve, value);
    }

    public double? ExpectedTacEligibleAssetValuationReserve
    {
        get => _expectedTacEligibleAssetValuationReserve;
        set => SetProperty(ref _expectedTacEligibleAssetValuationReserve, value);
    }

    public double? ExpectedAdmittedDeferredTaxAsset
    {
        get => _expectedAdmittedDeferredTaxAsset;
        set => SetProperty(ref _expectedAdmittedDeferredTaxAsset, value);
    }

    public double? ExpectedDeferredTaxLiability
    {
        get => _expectedDeferredTaxLiability;
        set => SetProperty(ref _expectedDeferredTaxLiability, value);
    }

    public double Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        // Null becomes an empty string but, unlike ScenarioId, the text is not trimmed, so leading
        // and trailing spaces in Source and Notes are kept.
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Holds one projected value for a single Pc risk component, keyed by scenario, year, component and
/// method. Value is nullable, so a component without a figure is stored as null rather than 0.
/// </summary>
public sealed class NaicPcProjectionComponentInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    /// <summary>
    /// Enum fields start at the enum's zero value until a setter assigns one. An untouched row
    /// reports whichever member has value 0, or an unnamed 0 if no member has it.
    /// </summary>
    private NaicPcRiskComponent _riskComponent;
    private NaicProjectionMethod _method;
    private double? _value;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicPcRiskComponent RiskComponent
    {
        get => _riskComponent;
        set => SetProperty(ref _riskComponent, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Gathers the capital-level figures for one Pc scenario and year: adjusted-capital values, a
/// sensitivity variant, an offset, a ratio, and expected control figures with a tolerance. All are
/// nullable, and the setters accept them without checks.
/// </summary>
public sealed class NaicPcProjectionCapitalInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicProjectionMethod _method;
    /// <summary>
    /// Each nullable amount is stored exactly as assigned, negatives included. Null marks a figure
    /// that has not been supplied.
    /// </summary>
    private double? _totalAdjustedCapitalValue;
    private double? _sensitivityTotalAdjustedCapitalValue;
    private double? _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
    /// <summary>
    /// The formula rows also carry a SubsidiaryC4aOffsetValue. Each row stores its own copy, and
    /// nothing here keeps the copies in step.
    /// </summary>
    private double? _subsidiaryC4aOffsetValue;
    private double? _combinedRatioValue;
    /// <summary>
    /// The expected values sit on the same row as the inputs. The class itself does no comparison
    /// between them.
    /// </summary>
    private double? _expectedAuthorizedControlLevelRbcValue;
    private double? _expectedTotalAdjustedCapitalValue;
    /// <summary>
    /// Defaults to 1.0 like the other tolerance fields in this file, and the setter accepts any
    /// double.
    /// </summary>
    private double _tolerance = 1.0;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? TotalAdjustedCapitalValue
    {
        get => _totalAdjustedCapitalValue;
        set => SetProperty(ref _totalAdjustedCapitalValue, value);
    }

    public double? SensitivityTotalAdjustedCapitalValue
    {
        get => _sensitivityTotalAdjustedCapitalValue;
        set => SetProperty(ref _sensitivityTotalAdjustedCapitalValue, value);
    }

    public double? TotalAdjustedCapitalExcludingDeferredTaxAssetsValue
    {
        get => _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
        set => SetProperty(ref _totalAdjustedCapitalExcludingDeferredTaxAssetsValue, value);
    }

    public double? SubsidiaryC4aOffsetValue
    {
        get => _subsidiaryC4aOffsetValue;
        set => SetProperty(ref _subsidiaryC4aOffsetValue, value);
    }

    public double? CombinedRatioValue
    {
        get => _combinedRatioValue;
        set => SetProperty(ref _combinedRatioValue, value);
    }

    public double? ExpectedAuthorizedControlLevelRbcValue
    {
        get => _expectedAuthorizedControlLevelRbcValue;
        set => SetProperty(ref _expectedAuthorizedControlLevelRbcValue, value);
    }

    public double? ExpectedTotalAdjustedCapitalValue
    {
        get => _expectedTotalAdjustedCapitalValue;
        set => SetProperty(ref _expectedTotalAdjustedCapitalValue, value);
    }

    public double Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// One Pc capital line amount for a scenario and year, identified by line type and projection
/// method. The setters trim the scenario, floor the year at zero and pass AmountValue through
/// unchanged.
/// </summary>
public sealed class NaicPcProjectionCapitalLineInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicPcCapitalLineType _lineType;
    private NaicProjectionMethod _method;
    private double? _amountValue;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicPcCapitalLineType LineType
    {
        get => _lineType;
        set => SetProperty(ref _lineType, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? AmountValue
    {
        get => _amountValue;
        set => SetProperty(ref _amountValue, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Holds the Pc formula inputs for one scenario and year: underwriting figures, written premiums, a
/// subsidiary offset, and expected control figures with their own ControlSource and Tolerance.
/// Every amount is nullable, so a partly filled row keeps its gaps as nulls.
/// </summary>
public sealed class NaicPcProjectionFormulaInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicProjectionMethod _method;
    private double? _subsidiaryC4aOffsetValue;
    /// <summary>
    /// The underwriting items are separate nullable fields rather than one total. None is required,
    /// and a null in one leaves the others untouched.
    /// </summary>
    private double? _premiumsEarnedValue;
    private double? _lossesIncurredValue;
    private double? _lossExpensesIncurredValue;
    private double? _otherUnderwritingExpensesIncurredValue;
    private double? _aggregateWriteInsUnderwritingDeductionsValue;
    private double? _dividendsToPolicyholdersValue;
    private double? _netWrittenPremiumsValue;
    private double? _expectedAuthorizedControlLevelRbc;
    private double? _expectedTotalAdjustedCapital;
    private double _tolerance = 1.0;
    private string _source = string.Empty;
    /// <summary>
    /// Kept apart from _source, so the origin of the expected control figures can be recorded
    /// separately from the origin of the formula inputs. Both default to empty.
    /// </summary>
    private string _controlSource = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? SubsidiaryC4aOffsetValue
    {
        get => _subsidiaryC4aOffsetValue;
        set => SetProperty(ref _subsidiaryC4aOffsetValue, value);
    }

    public double? PremiumsEarnedValue
    {
        get => _premiumsEarnedValue;
        set => SetProperty(ref _premiumsEarnedValue, value);
    }

    public double? LossesIncurredValue
    {
        get => _lossesIncurredValue;
        set => SetProperty(ref _lossesIncurredValue, value);
    }

    public double? LossExpensesIncurredValue
    {
        get => _lossExpensesIncurredValue;
        set => SetProperty(ref _lossExpensesIncurredValue, value);
    }

    public double? OtherUnderwritingExpensesIncurredValue
    {
        get => _otherUnderwritingExpensesIncurredValue;
        set => SetProperty(ref _otherUnderwritingExpensesIncurredValue, value);
    }

    public double? AggregateWriteInsUnderwritingDeductionsValue
    {
        get => _aggregateWriteInsUnderwritingDeductionsValue;
        set => SetProperty(ref _aggregateWriteInsUnderwritingDeductionsValue, value);
    }

    public double? DividendsToPolicyholdersValue
    {
        get => _dividendsToPolicyholdersValue;
        set => SetProperty(ref _dividendsToPolicyholdersValue, value);
    }

    public double? NetWrittenPremiumsValue
    {
        get => _netWrittenPremiumsValue;
        set => SetProperty(ref _netWrittenPremiumsValue, value);
    }

    public double? ExpectedAuthorizedControlLevelRbc
    {
        get => _expectedAuthorizedControlLevelRbc;
        set => SetProperty(ref _expectedAuthorizedControlLevelRbc, value);
    }

    public double? ExpectedTotalAdjustedCapital
    {
        get => _expectedTotalAdjustedCapital;
        set => SetProperty(ref _expectedTotalAdjustedCapital, value);
    }

    public double Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    /// <summary>
    /// Same null-to-empty rule as Source, with no trimming.
    /// </summary>
    public string ControlSource
    {
        get => _controlSource;
        set => SetProperty(ref _controlSource, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Health counterpart of the Pc component row, differing only in the risk component enum it uses.
/// The scenario, year and text rules match the Pc version.
/// </summary>
public sealed class NaicHealthProjectionComponentInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicHealthRiskComponent _riskComponent;
    private NaicProjectionMethod _method;
    private double? _value;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicHealthRiskComponent RiskComponent
    {
        get => _riskComponent;
        set => SetProperty(ref _riskComponent, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Mirrors NaicPcProjectionCapitalInput field for field, with the same 1.0 tolerance default and
/// the same setter rules. The two are separate types with no shared base beyond ObservableObject.
/// </summary>
public sealed class NaicHealthProjectionCapitalInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicProjectionMethod _method;
    private double? _totalAdjustedCapitalValue;
    private double? _sensitivityTotalAdjustedCapitalValue;
    private double? _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
    private double? _subsidiaryC4aOffsetValue;
    private double? _combinedRatioValue;
    private double? _expectedAuthorizedControlLevelRbcValue;
    private double? _expectedTotalAdjustedCapitalValue;
    private double _tolerance = 1.0;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? TotalAdjustedCapitalValue
    {
        get => _totalAdjustedCapitalValue;
        set => SetProperty(ref _totalAdjustedCapitalValue, value);
    }

    public double? SensitivityTotalAdjustedCapitalValue
    {
        get => _sensitivityTotalAdjustedCapitalValue;
        set => SetProperty(ref _sensitivityTotalAdjustedCapitalValue, value);
    }

    public double? TotalAdjustedCapitalExcludingDeferredTaxAssetsValue
    {
        get => _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
        set => SetProperty(ref _totalAdjustedCapitalExcludingDeferredTaxAssetsValue, value);
    }

    public double? SubsidiaryC4aOffsetValue
    {
        get => _subsidiaryC4aOffsetValue;
        set => SetProperty(ref _subsidiaryC4aOffsetValue, value);
    }

    public double? CombinedRatioValue
    {
        get => _combinedRatioValue;
        set => SetProperty(ref _combinedRatioValue, value);
    }

    public double? ExpectedAuthorizedControlLevelRbcValue
    {
        get => _expectedAuthorizedControlLevelRbcValue;
        set => SetProperty(ref _expectedAuthorizedControlLevelRbcValue, value);
    }

    public double? ExpectedTotalAdjustedCapitalValue
    {
        get => _expectedTotalAdjustedCapitalValue;
        set => SetProperty(ref _expectedTotalAdjustedCapitalValue, value);
    }

    public double Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Health capital line row, identical in shape to the Pc line row except for its line type enum.
/// </summary>
public sealed class NaicHealthProjectionCapitalLineInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicHealthCapitalLineType _lineType;
    private NaicProjectionMethod _method;
    private double? _amountValue;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicHealthCapitalLineType LineType
    {
        get => _lineType;
        set => SetProperty(ref _lineType, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? AmountValue
    {
        get => _amountValue;
        set => SetProperty(ref _amountValue, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Health formula row, narrower than the Pc one: it takes total revenue and underwriting deductions
/// instead of separate underwriting items and premiums. It keeps the same expected control figures,
/// tolerance default of 1.0, Source and ControlSource fields.
/// </summary>
public sealed class NaicHealthProjectionFormulaInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicProjectionMethod _method;
    private double? _subsidiaryC4aOffsetValue;
    private double? _totalRevenueValue;
    private double? _underwritingDeductionsValue;
    private double? _expectedAuthorizedControlLevelRbc;
    private double? _expectedTotalAdjustedCapital;
    private double _tolerance = 1.0;
    private string _source = string.Empty;
    private string _controlSource = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? SubsidiaryC4aOffsetValue
    {
        get => _subsidiaryC4aOffsetValue;
        set => SetProperty(ref _subsidiaryC4aOffsetValue, value);
    }

    public double? TotalRevenueValue
    {
        get => _totalRevenueValue;
        set => SetProperty(ref _totalRevenueValue, value);
    }

    public double? UnderwritingDeductionsValue
    {
        get => _underwritingDeductionsValue;
        set => SetProperty(ref _underwritingDeductionsValue, value);
    }

    public double? ExpectedAuthorizedControlLevelRbc
    {
        get => _expectedAuthorizedControlLevelRbc;
        set => SetProperty(ref _expectedAuthorizedControlLevelRbc, value);
    }

    public double? ExpectedTotalAdjustedCapital
    {
        get => _expectedTotalAdjustedCapital;
        set => SetProperty(ref _expectedTotalAdjustedCapital, value);
    }

    public double Tolerance
    {
        get => _tolerance;
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string ControlSource
    {
        get => _controlSource;
        set => SetProperty(ref _controlSource, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Capital line row typed by NaicCapitalLineType. It shares the scenario trim, year floor and
/// null-to-empty text rules of the Pc and Health line rows.
/// </summary>
public sealed class NaicLifeProjectionCapitalLineInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicCapitalLineType _lineType;
    private NaicProjectionMethod _method;
    private double? _amountValue;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        set => SetProperty(ref _projectionYear, Math.Max(0d, value));
    }

    public NaicCapitalLineType LineType
    {
        get => _lineType;
        set => SetProperty(ref _lineType, value);
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    public double? AmountValue
    {
        get => _amountValue;
        set => SetProperty(ref _amountValue, value);
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value ?? string.Empty);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? string.Empty);
    }
}

/// <summary>
/// Output row for one projected statutory balance-sheet line. Unlike the input classes it is not an
/// ObservableObject, and its auto-properties apply no trimming, clamping or null coercion.
/// </summary>
public sealed class NaicProjectionStatutoryLineResult
{
    public string ScenarioId { get; set; } = string.Empty;
    public double ProjectionYear { get; set; }
    /// <summary>
    /// Defaults to DateTime.MinValue until assigned, because DateTime is a value type and has no
    /// initializer here.
    /// </summary>
    public DateTime ProjectionDate { get; set; }
    public string LineId { get; set; } = string.Empty;
    public string StatementReference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NaicStatutoryBalanceSheetLineType LineType { get; set; }
    public NaicAdmissionTreatment AdmissionTreatment { get; set; }
    public string AdmissionAuthority { get; set; } = string.Empty;
    public NaicProjectionMethod Method { get; set; }
    /// <summary>
    /// These amounts start null, so a statement, admitted, eligible or difference value that was
    /// never set reads as null rather than 0.
    /// </summary>
    public double? StatementAmount { get; set; }
    public double? NonAdmittedAmount { get; set; }
    public double? CalculatedAdmittedAmount { get; set; }
    public double? ReportedAdmittedAmount { get; set; }
    public double? TacEligibleAmount { get; set; }
    public double? AdmittedDifference { get; set; }
    /// <summary>
    /// Like the other enum-typed properties here, Status holds its enum's zero value when the
    /// producing code leaves it unset.
    /// </summary>
    public NaicCalculationStatus Status { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to empty like the other strings here, but the auto-property setter still accepts
    /// null.
    /// </summary>
    public string CoverageNote { get; set; } = string.Empty;
}
