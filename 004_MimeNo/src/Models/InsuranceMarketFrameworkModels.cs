/*
 * Mutable input and result records for the insurance risk modules: settings, life groups with
 * their annual projections and scenario NAVs, non-life exposures, catastrophe rows and safeguards,
 * recoveries, market sub-risk bases, liability assignments and local-basis settings. Coded choices
 * such as module, method, component and scenario are plain strings with defaults and are not
 * checked here. Optional figures are nullable so that "not supplied" stays distinct from zero.
 * IcsInsuranceDetailResult gathers charges, per-component amounts, audit rows and coverage issues.
 * IcsLocalBasisSettings derives presence flags from its own fields, and
 * IcsMortgagePerformanceStatuses maps free text onto one canonical status spelling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MimeNo.Models;

public sealed class IcsInsuranceSettingsInput
{
    /// <summary>
    /// Stored as free text; nothing in this type rejects a value other than Life or NonLife.
    /// </summary>
    public string Module { get; set; } = "Life"; // Life or NonLife
    [Description("ISO reporting date yyyy-MM-dd. Must match the run valuation date; frozen detailed inputs are not rolled forward automatically.")]
    public string AsOfDate { get; set; } = "";
    public bool UseDetailedInputs { get; set; }
    [Description("Confirms that the detailed inputs cover the entire module, including documented zero exposures.")]
    public bool ScopeComplete { get; set; }
    public bool NoReinsurance { get; set; }
    [Description("Only on the ManagementActions row: initial insurance liabilities related to FDB, in reporting currency. L2-139.")]
    public double? InitialFdbLiabilities { get; set; }
    public string Source { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// Per-group life settings; the projection and scenario rows carry a GroupId of the same form, and
/// that is the only field shown that ties them to a group.
/// </summary>
public sealed class IcsLifeGroupInput
{
    public string GroupId { get; set; } = "";
    public string LiabilityId { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string Currency { get; set; } = "GBP";
    [Description("Annual: supported deterministic active/disabled/dead/lapsed model. ScenarioValues: externally revalued, prescribed-stress NAVs. Neither route accepts a flat BEL multiplier.")]
    public string ProjectionMode { get; set; } = "Annual";
    public string MorbidityModel { get; set; } = "Inception";
    [Description("0=no morbidity benefits; 1=medical; 2=lump sum; 3=temporary recurring; 4=long-term recurring. Life-like health belongs here, not Non-life.")]
    public int MorbidityCategory { get; set; }
    /// <summary>
    /// Defaults to true, so a group counts as retail unless the flag is cleared.
    /// </summary>
    public bool Retail { get; set; } = true;
    public double? OriginalTermYears { get; set; }
    /// <summary>
    /// Counts and per-policy amounts are plain doubles that default to 0; no range is enforced
    /// here.
    /// </summary>
    public double InitialPolicies { get; set; }
    public double InitiallyDisabled { get; set; }
    public double ImmediateSurrenderPerPolicy { get; set; }
    [Description("Annual route only: fixed proportional cession of benefits and premiums, excluding expenses. Other treaty forms use ScenarioValues.")]
    public double CededShare { get; set; }
    public bool TreatyConfirmed { get; set; }
    [Description("Annual route: independently supplied base net current estimate in local currency; used as a reconciliation, not as a stressed valuation calibration.")]
    public double? BaseNetCurrentEstimate { get; set; }
    [Description("Fallback bucket, used only when no shared ICSLiabilityAssignments mapping applies; it does not override a shared assignment.")]
    public IcsLiabilityBucket Bucket { get; set; }
    [Description("Base/stress grouping, technical basis, model limitations, original term, option scope and any stated absence of management actions have been reviewed.")]
    public bool IsComplete { get; set; }
    public string Source { get; set; } = "";
}

public sealed class IcsLifeProjectionInput
{
    public string GroupId { get; set; } = "";
    /// <summary>
    /// Defaults to 1; each row holds one projection year for the group named by GroupId.
    /// </summary>
    public int Year { get; set; } = 1;
    /// <summary>
    /// Decrement rates are plain doubles; this type does not check that they lie between 0 and 1.
    /// </summary>
    public double MortalityRate { get; set; }
    public double InceptionRate { get; set; }
    public double RecoveryRate { get; set; }
    public double LapseRate { get; set; }
    public double DeathBenefit { get; set; }
    public double SurvivalBenefit { get; set; }
    public double HealthClaim { get; set; }
    public double DisabilityAnnuity { get; set; }
    public double SurrenderBenefit { get; set; }
    public double MaturityBenefit { get; set; }
    public double Premium { get; set; }
    public double DisabledPremium { get; set; }
    [Description("Reporting-date unit expense. Projected with compounded annual expense inflation; Table 12 stresses unit expense and inflation simultaneously.")]
    public double Expense { get; set; }
    public double ExpenseInflation { get; set; }
}

public sealed class IcsLifeScenarioInput
{
    public string GroupId { get; set; } = "";
    /// <summary>
    /// Rows default to the "Base" scenario, so a stress row must name its scenario explicitly.
    /// </summary>
    public string Scenario { get; set; } = "Base";
    /// <summary>
    /// The NAV figures are nullable so an absent value stays distinct from 0; the three net figures
    /// follow the same without / after non-FDB / all-actions split used by the market basis and the
    /// detail result.
    /// </summary>
    public double? GrossNav { get; set; }
    public double? NetNavWithoutActions { get; set; }
    public double? NetNavAfterNonFdbActions { get; set; }
    public double? NetNavWithAllActions { get; set; }
    [Description("Required scenario factors, adverse-policy scope, dynamic lapse base-rate stress, contract options and management-action conditions were applied by the valuation model. Include its dated run/reference.")]
    public bool IsComplete { get; set; }
    public string Source { get; set; } = "";
}

public sealed class IcsNonLifeExposureInput
{
    public string Id { get; set; } = "";
    public string Portfolio { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string SegmentId { get; set; } = "";
    public string Currency { get; set; } = "GBP";
    public double NetPremiumEarned { get; set; }
    public double NetPremiumToBeEarned { get; set; }
    public double NetCurrentEstimate { get; set; }
    [Description("Location of risk / Annex 2 classification, net bases, qualifying mitigation and renewal costs are documented. No catastrophe premium factor or additional latent-liability charge is added.")]
    public bool IsComplete { get; set; }
    public string Source { get; set; } = "";
}

/// <summary>
/// One catastrophe row; which of the nullable exposure, loss, mean and quantile fields is
/// meaningful depends on Component and Method, and the rest stay null.
/// </summary>
public sealed class IcsCatastropheInput
{
    public string Id { get; set; } = "";
    [Description("Natural, TerrorProperty, TerrorPeople, Pandemic, Mortgage, TradeCredit or Surety.")]
    public string Component { get; set; } = "Natural";
    [Description("AnnualStatistics, ScenarioLoss, PandemicExposure, PropertyBands, NoExposure. ScenarioLoss is an output of your catastrophe model; the app does not simulate catastrophes.")]
    public string Method { get; set; } = "ScenarioLoss";
    [Description("Geographical concentration for terrorism; counterparty/principal for surety. Repeated rows aggregate to one group before ranking.")]
    public string GroupId { get; set; } = "";
    public string Currency { get; set; } = "GBP";
    [Description("Surety: penal-sum exposure used for selecting the ten largest principals. PandemicExposure: gross sum at risk, including reserve release, for one extra death per thousand.")]
    public double? Exposure { get; set; }
    public double? NetExposure { get; set; }
    public double? DistanceMetres { get; set; }
    public double? GrossLoss { get; set; }
    public double? NetLoss { get; set; }
    public double? GrossMean { get; set; }
    public double? NetMean { get; set; }
    public double? GrossQuantile995 { get; set; }
    public double? NetQuantile995 { get; set; }
    [Description("Mortgage: 0.25 home-price decline; TradeCredit: 0.80 investment grade / 2.00 other. For these externally valued scenarios this records the applied prescribed stress, not a charge on sum insured.")]
    public double? AppliedStress { get; set; }
    /// <summary>
    /// Defaults to false, so a row counts as non-investment-grade unless the flag is set.
    /// </summary>
    public bool InvestmentGrade { get; set; }
    public string Note { get; set; } = "";
    [Description("All material exposures/expected in-force business, associated perils, concentration selection and qualifying net protection are covered. TerrorPeople evidence must explicitly address the L2-193 outer-band wording.")]
    public bool IsComplete { get; set; }
    public string Source { get; set; } = "";
}

/// <summary>
/// One confirmation per numbered safeguard; Safeguard defaults to 1 and Confirmed to false.
/// </summary>
public sealed class IcsCatSafeguardInput
{
    public int Safeguard { get; set; } = 1;
    public bool Confirmed { get; set; }
    public string Evidence { get; set; } = "";
}

/// <summary>
/// Module defaults to "Catastrophe" and Component to "Natural", so a bare row reads as a
/// natural-catastrophe recovery.
/// </summary>
public sealed class IcsInsuranceRecoveryInput
{
    public string Id { get; set; } = "";
    public string Module { get; set; } = "Catastrophe";
    [Description("Catastrophe: Natural, Terrorism, Pandemic or CreditSurety. Life: the five sub-risks. Recoveries are before management actions and support allocation, not an extra insurance risk credit.")]
    public string Component { get; set; } = "Natural";
    public string CounterpartyGroup { get; set; } = "";
    [Description("1..7; 0 means explicitly unrated. Financial-strength rating where it exists.")]
    public int RatingCategory { get; set; }
    public string Currency { get; set; } = "GBP";
    public double Recovery { get; set; }
    public double EffectiveMaturityYears { get; set; }
    public string Source { get; set; } = "";
    public bool IsComplete { get; set; }
}

/// <summary>
/// One row per market sub-risk, choosing between native results and supplied paired values.
/// </summary>
public sealed class IcsMarketBasisInput
{
    [Description("InterestRate, NdsrUp, NdsrDown, Equity, RealEstate, Currency or Concentration. Paired values must be full sub-risk amounts after the prescribed internal aggregation, not summed item maxima.")]
    public string SubRisk { get; set; } = "InterestRate";
    [Description("NativeNoActions: the app's own results are used, confirmed to have no omitted behavioural or management-action effects. ScenarioValues: full paired results from a valuation model, including behaviour, replace the app's own amounts.")]
    public string Method { get; set; } = "NativeNoActions";
    /// <summary>
    /// The three paired amounts are nullable, so a missing figure stays null rather than 0.
    /// </summary>
    public double? WithoutActions { get; set; }
    public double? AfterNonFdbActions { get; set; }
    public double? WithAllActions { get; set; }
    public bool IsComplete { get; set; }
    public string Source { get; set; } = "";
}

/// <summary>
/// Flat audit record shared by all insurance areas; nullable numbers leave blank cells where a
/// field does not apply to the row's Area.
/// </summary>
public sealed class IcsInsuranceAuditRow
{
    public string Area { get; set; } = "";
    public string RecordId { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string Region { get; set; } = "";
    public string Component { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Method { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Currency { get; set; } = "";
    public double? Exposure { get; set; }
    public double? ReserveExposure { get; set; }
    public double? Factor { get; set; }
    public double? ReserveFactor { get; set; }
    public double? BaseValue { get; set; }
    public double? StressedValue { get; set; }
    public double? GrossCharge { get; set; }
    public double? WithoutActions { get; set; }
    public double? AfterNonFdbActions { get; set; }
    public double? WithAllActions { get; set; }
    public string Bucket { get; set; } = "";
    public string CurveSetId { get; set; } = "";
    public bool AssignmentConfirmed { get; set; }
    /// <summary>
    /// AssignmentStatus records the liability-assignment outcome, and Status below records the
    /// row's own calculation status.
    /// </summary>
    public IcsCalculationStatus AssignmentStatus { get; set; }
    public string AssignmentKey { get; set; } = "";
    public string AssignmentEvidence { get; set; } = "";
    public IcsCalculationStatus Status { get; set; }
    public string Source { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// Collects one insurance module's outcome: charge totals, a module result, per-component amounts,
/// audit rows and coverage issues.
/// </summary>
public sealed class IcsInsuranceDetailResult
{
    public bool Detailed { get; set; }
    /// <summary>
    /// Complete starts true and Detailed starts false, so the result reads as a complete
    /// non-detailed outcome unless these are changed.
    /// </summary>
    public bool Complete { get; set; } = true;
    public double Gross { get; set; }
    public double WithoutActions { get; set; }
    public double AfterNonFdbActions { get; set; }
    public double WithAllActions { get; set; }
    public double MortgageTransfer { get; set; }
    public double CreditTransfer { get; set; }
    public double ContingentCredit { get; set; }
    public IcsModuleResult Module { get; set; } = new();
    /// <summary>
    /// Both dictionaries use OrdinalIgnoreCase keys, so "natural" and "Natural" reach the same
    /// entry.
    /// </summary>
    public Dictionary<string, double> GrossComponents { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> NetComponents { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<IcsInsuranceAuditRow> Audit { get; set; } = new();
    public List<IcsCoverageIssue> Issues { get; set; } = new();
}

/// <summary>
/// One bucket, currency and curve-set decision per liability or life-group target.
/// </summary>
public sealed class IcsLiabilityAssignmentInput
{
    [Description("Liability: shared Liabilities.Id. HRG: ICSLifeGroups.GroupId. Exactly one row per target; linked targets must agree.")]
    public string TargetId { get; set; } = "";
    /// <summary>
    /// TargetType sets whether TargetId names a liability or a life group.
    /// </summary>
    public IcsLiabilityAssignmentTarget TargetType { get; set; }
    public IcsLiabilityBucket Bucket { get; set; }
    public string Currency { get; set; } = "";
    [Description("External curve-family ID, matched with currency/type/bucket. Blank selects the unnamed curve family; there is no fallback from a named set.")]
    public string CurveSetId { get; set; } = "";
    [Description("Records review of the bucket, liability/HRG perimeter, currency and curve-set selection. Required for Middle/Top. Explicit General mappings can calculate without recorded confirmation; the audit retains FALSE.")]
    public bool IsConfirmed { get; set; }
    [Description("Reference to the bucket and portfolio/HRG allocation decision. Middle/Top selections also require reviewed eligibility evidence (L1-18, L2-66–71, L2-77, L2-84). Not a curve-source reference alone.")]
    public string EvidenceReference { get; set; } = "";
    public string Source { get; set; } = "";
    [Description("Reporting date for the assignment. Excel dates and common date formats are accepted on import; the date must match the run valuation date. Frozen decisions are not automatically carried to a new reporting date.")]
    public string AsOfDate { get; set; } = "";
}

/// <summary>
/// Optional local-basis overrides; every numeric field is nullable, so null means no override while
/// 0 is an entered value.
/// </summary>
public sealed class IcsLocalBasisSettings
{
    public string UspSource { get; set; } = string.Empty;
    public double? TaxRate { get; set; }
    public double? MortalityStress { get; set; }
    public double? LongevityStress { get; set; }
    public double? LapseStress { get; set; }
    public double? MorbidityStress { get; set; }
    public double? InterestTwistRisk { get; set; }
    public bool TransitionalNewRisks { get; set; }
    public bool TransitionalEquityInterest { get; set; }
    public double? TransitionalCapital { get; set; }
    public bool TransitionalInterestRate { get; set; }
    public bool TransitionalEmergingRisks { get; set; }
    public bool TransitionalEquityRealEstate { get; set; }
    public double? TransitionalNetAssets { get; set; }
    public double? NetWorthRatio { get; set; }
    public double? NetWorthRatioPrior { get; set; }
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// True when any of the three interest/emerging/equity-real-estate flags is set or
    /// TransitionalNetAssets holds a value; TransitionalNewRisks, TransitionalEquityInterest and
    /// TransitionalCapital are outside it.
    /// </summary>
    public bool AnyTaiwanTransitional => TransitionalInterestRate || TransitionalEmergingRisks || TransitionalEquityRealEstate || TransitionalNetAssets is not null;
    /// <summary>
    /// Covers every stored property: any non-null number (including 0), any true flag, or a
    /// non-blank source; for example TaxRate = 0 makes it true, while Source = "  " alone leaves it
    /// false.
    /// </summary>
    public bool Any => TaxRate is not null || MortalityStress is not null || LongevityStress is not null ||
        LapseStress is not null || MorbidityStress is not null || InterestTwistRisk  is not null ||
        TransitionalNewRisks || TransitionalEquityInterest || TransitionalCapital is not null || AnyTaiwanTransitional ||
        NetWorthRatio is not null || NetWorthRatioPrior is not null ||
        !string.IsNullOrWhiteSpace(UspSource) || !string.IsNullOrWhiteSpace(Source);
}

/// <summary>
/// Canonical mortgage performance labels; note the hyphen in "Non-performing".
/// </summary>
public static class IcsMortgagePerformanceStatuses
{
    public const string Performing = "Performing";
    public const string Delinquent = "Delinquent";
    public const string Foreclosure = "Foreclosure";
    public const string NonPerforming = "Non-performing";

    public static IReadOnlyList<string> All { get; } = new[] { Performing, Delinquent, Foreclosure, NonPerforming };

    /// <summary>
    /// Trims the input, compares it to each canonical label ignoring case and returns the canonical
    /// spelling; " non-performing " gives "Non-performing", while null, blank or an unlisted value
    /// such as "Nonperforming" gives an empty string.
    /// </summary>
    public static string Normalize(string? value) =>
        All.FirstOrDefault(x => x.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
}

/// <summary>
/// Audit record of how one asset's mortgage inputs were read; the nullable fields mirror the
/// nullable mortgage inputs so absent data stays visible.
/// </summary>
public sealed class IcsMortgageAuditRow
{
    public bool IsMortgage { get; set; }
    public string Method { get; set; } = string.Empty;
    public string CommercialCategory { get; set; } = string.Empty;
    public string PerformanceStatus { get; set; } = string.Empty;
    public double? LoanToValue { get; set; }
    public double? DebtServiceCoverageRatio { get; set; }
    public bool? RepaymentDependsOnPropertyIncome { get; set; }
    public bool? RatedCommercial { get; set; }
    public string RegularBorrowerClass { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a row with no regular-borrower factor shows blank rather than 0.
    /// </summary>
    public double? RegularBorrowerFactor { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
