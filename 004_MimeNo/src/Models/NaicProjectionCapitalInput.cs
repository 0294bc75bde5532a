/*
 * Holds the editable capital figures for one scenario and projection year. These are Total
 * Adjusted Capital and its adjustments, first- and third-prior-year TAC and authorized control
 * level RBC, expected values and a comparison tolerance. Each property writes through the base
 * class's SetProperty, and several setters normalise input on the way in.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Capital inputs for one scenario and projection year: Total Adjusted Capital
/// and its adjustments, prior-year values, expected amounts and the tolerance
/// a comparison allows.
/// </summary>
public sealed class NaicProjectionCapitalInput : ObservableObject
{
    private string _scenarioId = string.Empty;
    private double _projectionYear;
    private NaicProjectionMethod _method;
    /// <summary>
    /// The amount fields are nullable, so an unset figure stays distinct from an entered zero.
    /// </summary>
    private double? _totalAdjustedCapitalValue;
    private double? _primarySecurityShortfallValue;
    private double? _subsidiaryC4aOffsetValue;
    private double? _taxSensitivityTotalAdjustedCapitalValue;
    private double? _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
    private double? _firstPriorYearTotalAdjustedCapital;
    private double? _firstPriorYearAuthorizedControlLevelRbc;
    private double? _thirdPriorYearTotalAdjustedCapital;
    private double? _thirdPriorYearAuthorizedControlLevelRbc;
    private double? _expectedAuthorizedControlLevelRbcValue;
    private double? _expectedTotalAdjustedCapitalValue;
    /// <summary>
    /// Starts at 1 rather than 0. The setter does not clamp, so whatever value is assigned is
    /// stored as is.
    /// </summary>
    private double _tolerance = 1;
    private string _source = string.Empty;
    private string _controlSource = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId
    {
        get => _scenarioId;
        // Null becomes empty and surrounding whitespace is trimmed, so " base " and "base" are
        // stored the same way.
        set => SetProperty(ref _scenarioId, (value ?? string.Empty).Trim());
    }

    public double ProjectionYear
    {
        get => _projectionYear;
        // Negative years are raised to 0, for example -2 is stored as 0. Fractional years pass
        // through unchanged.
        set => SetProperty(ref _projectionYear, Math.Max(0, value));
    }

    public NaicProjectionMethod Method
    {
        get => _method;
        set => SetProperty(ref _method, value);
    }

    /// <summary>
    /// Null means no TAC was supplied for this scenario and year. Any double, including a negative
    /// one, is stored unchanged.
    /// </summary>
    public double? TotalAdjustedCapitalValue
    {
        get => _totalAdjustedCapitalValue;
        set => SetProperty(ref _totalAdjustedCapitalValue, value);
    }

    public double? PrimarySecurityShortfallValue
    {
        get => _primarySecurityShortfallValue;
        set => SetProperty(ref _primarySecurityShortfallValue, value);
    }

    public double? SubsidiaryC4aOffsetValue
    {
        get => _subsidiaryC4aOffsetValue;
        set => SetProperty(ref _subsidiaryC4aOffsetValue, value);
    }

    public double? TaxSensitivityTotalAdjustedCapitalValue
    {
        get => _taxSensitivityTotalAdjustedCapitalValue;
        set => SetProperty(ref _taxSensitivityTotalAdjustedCapitalValue, value);
    }

    public double? TotalAdjustedCapitalExcludingDeferredTaxAssetsValue
    {
        get => _totalAdjustedCapitalExcludingDeferredTaxAssetsValue;
        set => SetProperty(ref _totalAdjustedCapitalExcludingDeferredTaxAssetsValue, value);
    }

    /// <summary>
    /// Prior-year TAC and the matching authorized control level RBC are separate nullable fields,
    /// so either can be entered without the other.
    /// </summary>
    public double? FirstPriorYearTotalAdjustedCapital
    {
        get => _firstPriorYearTotalAdjustedCapital;
        set => SetProperty(ref _firstPriorYearTotalAdjustedCapital, value);
    }

    public double? FirstPriorYearAuthorizedControlLevelRbc
    {
        get => _firstPriorYearAuthorizedControlLevelRbc;
        set => SetProperty(ref _firstPriorYearAuthorizedControlLevelRbc, value);
    }

    public double? ThirdPriorYearTotalAdjustedCapital
    {
        get => _thirdPriorYearTotalAdjustedCapital;
        set => SetProperty(ref _thirdPriorYearTotalAdjustedCapital, value);
    }

    public double? ThirdPriorYearAuthorizedControlLevelRbc
    {
        get => _thirdPriorYearAuthorizedControlLevelRbc;
        set => SetProperty(ref _thirdPriorYearAuthorizedControlLevelRbc, value);
    }

    /// <summary>
    /// Expected values sit beside the inputs. Tolerance is the allowance the class summary names
    /// for comparing against them.
    /// </summary>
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
        // No range check is made here, so a negative tolerance is kept as assigned.
        set => SetProperty(ref _tolerance, value);
    }

    public string Source
    {
        get => _source;
        // Null is stored as empty, so readers never see null. Unlike ScenarioId, this value is not
        // trimmed.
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
