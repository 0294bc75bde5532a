/*
 * Holds the settings of one forward-projection scenario: horizon and time step, curve, spread and
 * return modes, risk premiums, capital management, balance-sheet scaling switches, optional regime
 * projections and new-business inputs. Each field starts with a working default, and each setter
 * normalizes its input before SetProperty stores it. Mode strings fall back to their default on
 * null or whitespace, numeric inputs are clamped to fixed ranges, and a few setters turn
 * non-finite values into 0.
 */
using System;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class ProjectionScenarioInput : ObservableObject
{
    /// <summary>
    /// The identifier and mode strings start non-empty, and their setters restore these same
    /// literals on blank input, so they are never empty; the literal in each field must match the
    /// one in its setter.
    /// </summary>
    private string _scenarioId = "Projection_Base";
    private string _name = "Base forward projection";
    private bool _enabled = true;
    private int _projectionYears = 10;
    private int _timeStepMonths = 12;
    private string _curveConstructionMode = "Forward roll + shock";
    private string _spreadMode = "Hold base spreads";
    private string _nonFixedIncomeReturnMode = "Projected RFR";
    private double _nonFixedIncomeReturnPremiumBp;
    private double _nonFixedIncomeFixedAnnualReturn;
    private bool _useProjectionPoolReturnDefaults = true;
    private double _growthAssetRiskPremiumBp = 300.0;
    private double _ciuFixedIncomeRiskPremiumBp = 100.0;
    private double _ciuMixedRealRiskPremiumBp = 200.0;
    private double _participationRiskPremiumBp = 150.0;
    private double _policyholderLinkedRiskPremiumBp = 250.0;
    /// <summary>
    /// ForceRfrOnlyNonFixedIncomeReturns, ProjectIcs and ProjectBermudaBscr start false, while the
    /// other switches in this class start true.
    /// </summary>
    private bool _forceRfrOnlyNonFixedIncomeReturns;
    private double _annualFixedIncomeCreditLossBp;
    private string _capitalManagementMode = "None";
    private double _targetSolvencyRatio = 2.0;
    private double _capitalDistributionPayoutRatio = 1.0;
    private bool _scaleOperatingAssetsWithBel = true;
    private bool _reinvestmentEnabled = true;
    private bool _autoDeriveBratedor = true;
    private double _defaultLowerTolerance = 0.02;
    private double _defaultUpperTolerance = 0.02;
    private bool _includeDerivatives = true;
    private bool _includeSft = true;
    private bool _useOtherLiabilitySchedules = true;
    private bool _scaleRegulatoryOwnFundsBridgeWithBalanceSheet = true;
    private bool _linkQualifyingSubDebtToProjectedSubDebt = true;
    private bool _projectIcs;
    private bool _projectBermudaBscr;
    private double _projectionTaxRate;
    private double _newBusinessAnnualPremium;
    private double _newBusinessStrain;
    private int _newBusinessTermYears = 10;
    private double _inflationShockShare;
    private string _source = string.Empty;
    private string _notes = string.Empty;

    public string ScenarioId { get => _scenarioId; set => SetProperty(ref _scenarioId, string.IsNullOrWhiteSpace(value) ? "Projection_Base" : value.Trim()); }
    /// <summary>
    /// A blank Name takes the ScenarioId current at that moment and does not follow later changes
    /// to ScenarioId, so set ScenarioId first when loading both.
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, string.IsNullOrWhiteSpace(value) ? ScenarioId : value.Trim()); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    /// <summary>
    /// The horizon is clamped to 1..100 years and the step to 1..120 months, each on its own; for
    /// example 150 years is stored as 100 and a 0-month step as 1.
    /// </summary>
    public int ProjectionYears { get => _projectionYears; set => SetProperty(ref _projectionYears, Math.Clamp(value, 1, 100)); }
    public int TimeStepMonths { get => _timeStepMonths; set => SetProperty(ref _timeStepMonths, Math.Clamp(value, 1, 120)); }
    public string CurveConstructionMode { get => _curveConstructionMode; set => SetProperty(ref _curveConstructionMode, string.IsNullOrWhiteSpace(value) ? "Forward roll + shock" : value.Trim()); }
    public string SpreadMode { get => _spreadMode; set => SetProperty(ref _spreadMode, string.IsNullOrWhiteSpace(value) ? "Hold base spreads" : value.Trim()); }
    public string NonFixedIncomeReturnMode { get => _nonFixedIncomeReturnMode; set => SetProperty(ref _nonFixedIncomeReturnMode, string.IsNullOrWhiteSpace(value) ? "Projected RFR" : value.Trim()); }
    public double NonFixedIncomeReturnPremiumBp { get => _nonFixedIncomeReturnPremiumBp; set => SetProperty(ref _nonFixedIncomeReturnPremiumBp, value); }
    /// <summary>
    /// Uses the same -0.95..5.0 range as the per-target fixed return; the premium on the line above
    /// has no bounds.
    /// </summary>
    public double NonFixedIncomeFixedAnnualReturn { get => _nonFixedIncomeFixedAnnualReturn; set => SetProperty(ref _nonFixedIncomeFixedAnnualReturn, Math.Clamp(value, -0.95, 5.0)); }
    public bool UseProjectionPoolReturnDefaults { get => _useProjectionPoolReturnDefaults; set => SetProperty(ref _useProjectionPoolReturnDefaults, value); }
    /// <summary>
    /// The risk premiums default to 300, 100, 200, 150 and 250 and accept any value, including
    /// negative ones.
    /// </summary>
    public double GrowthAssetRiskPremiumBp { get => _growthAssetRiskPremiumBp; set => SetProperty(ref _growthAssetRiskPremiumBp, value); }
    public double CiuFixedIncomeRiskPremiumBp { get => _ciuFixedIncomeRiskPremiumBp; set => SetProperty(ref _ciuFixedIncomeRiskPremiumBp, value); }
    public double CiuMixedRealRiskPremiumBp { get => _ciuMixedRealRiskPremiumBp; set => SetProperty(ref _ciuMixedRealRiskPremiumBp, value); }
    public double ParticipationRiskPremiumBp { get => _participationRiskPremiumBp; set => SetProperty(ref _participationRiskPremiumBp, value); }
    public double PolicyholderLinkedRiskPremiumBp { get => _policyholderLinkedRiskPremiumBp; set => SetProperty(ref _policyholderLinkedRiskPremiumBp, value); }
    public bool ForceRfrOnlyNonFixedIncomeReturns { get => _forceRfrOnlyNonFixedIncomeReturns; set => SetProperty(ref _forceRfrOnlyNonFixedIncomeReturns, value); }
    /// <summary>
    /// Credit loss is clamped to 0..10000, so -5 is stored as 0.
    /// </summary>
    public double AnnualFixedIncomeCreditLossBp { get => _annualFixedIncomeCreditLossBp; set => SetProperty(ref _annualFixedIncomeCreditLossBp, Math.Clamp(value, 0.0, 10000.0)); }
    public string CapitalManagementMode { get => _capitalManagementMode; set => SetProperty(ref _capitalManagementMode, string.IsNullOrWhiteSpace(value) ? "None" : value.Trim()); }
    /// <summary>
    /// The solvency target is clamped to 0..10 (default 2.0) and the payout ratio to 0..1 (default
    /// 1.0).
    /// </summary>
    public double TargetSolvencyRatio { get => _targetSolvencyRatio; set => SetProperty(ref _targetSolvencyRatio, Math.Clamp(value, 0.0, 10.0)); }
    public double CapitalDistributionPayoutRatio { get => _capitalDistributionPayoutRatio; set => SetProperty(ref _capitalDistributionPayoutRatio, Math.Clamp(value, 0.0, 1.0)); }
    public bool ScaleOperatingAssetsWithBel { get => _scaleOperatingAssetsWithBel; set => SetProperty(ref _scaleOperatingAssetsWithBel, value); }
    public bool ReinvestmentEnabled { get => _reinvestmentEnabled; set => SetProperty(ref _reinvestmentEnabled, value); }
    public bool AutoDeriveBratedor { get => _autoDeriveBratedor; set => SetProperty(ref _autoDeriveBratedor, value); }
    /// <summary>
    /// Both default tolerances start at 0.02 and are clamped to 0..1 without being compared to each
    /// other.
    /// </summary>
    public double DefaultLowerTolerance { get => _defaultLowerTolerance; set => SetProperty(ref _defaultLowerTolerance, Math.Clamp(value, 0.0, 1.0)); }
    public double DefaultUpperTolerance { get => _defaultUpperTolerance; set => SetProperty(ref _defaultUpperTolerance, Math.Clamp(value, 0.0, 1.0)); }
    public bool IncludeDerivatives { get => _includeDerivatives; set => SetProperty(ref _includeDerivatives, value); }
    public bool IncludeSft { get => _includeSft; set => SetProperty(ref _includeSft, value); }
    public bool UseOtherLiabilitySchedules { get => _useOtherLiabilitySchedules; set => SetProperty(ref _useOtherLiabilitySchedules, value); }
    public bool ScaleRegulatoryOwnFundsBridgeWithBalanceSheet { get => _scaleRegulatoryOwnFundsBridgeWithBalanceSheet; set => SetProperty(ref _scaleRegulatoryOwnFundsBridgeWithBalanceSheet, value); }
    public bool LinkQualifyingSubDebtToProjectedSubDebt { get => _linkQualifyingSubDebtToProjectedSubDebt; set => SetProperty(ref _linkQualifyingSubDebtToProjectedSubDebt, value); }
    public bool ProjectIcs { get => _projectIcs; set => SetProperty(ref _projectIcs, value); }
    public bool ProjectBermudaBscr { get => _projectBermudaBscr; set => SetProperty(ref _projectBermudaBscr, value); }
    /// <summary>
    /// These setters map NaN and infinities to 0 before clamping, so positive infinity gives a tax
    /// rate of 0, not 1; the other double setters in this class lack that check, and Math.Clamp
    /// returns NaN unchanged.
    /// </summary>
    public double ProjectionTaxRate { get => _projectionTaxRate; set => SetProperty(ref _projectionTaxRate, double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0); }
    /// <summary>
    /// A premium of -500 is stored as 0, and strain is clamped to -1..5.
    /// </summary>
    public double NewBusinessAnnualPremium { get => _newBusinessAnnualPremium; set => SetProperty(ref _newBusinessAnnualPremium, double.IsFinite(value) ? Math.Max(0.0, value) : 0.0); }
    public double NewBusinessStrain { get => _newBusinessStrain; set => SetProperty(ref _newBusinessStrain, double.IsFinite(value) ? Math.Clamp(value, -1.0, 5.0) : 0.0); }
    /// <summary>
    /// The term is clamped to 1..100 years and defaults to 10.
    /// </summary>
    public int NewBusinessTermYears { get => _newBusinessTermYears; set => SetProperty(ref _newBusinessTermYears, Math.Clamp(value, 1, 100)); }
    /// <summary>
    /// The inflation share is clamped to -1..2, so 2.5 is stored as 2.
    /// </summary>
    public double InflationShockShare { get => _inflationShockShare; set => SetProperty(ref _inflationShockShare, double.IsFinite(value) ? Math.Clamp(value, -1.0, 2.0) : 0.0); }
    /// <summary>
    /// Source and Notes are stored untrimmed; only null becomes empty.
    /// </summary>
    public string Source { get => _source; set => SetProperty(ref _source, value ?? string.Empty); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }
}
