/*
 * Builds, completes and totals the result rows of the NAIC risk-based capital engine, and runs the
 * Health formula path. When inputs are blocked, every asset, exposure and formula line still gets
 * a Partial row that carries the blocking message. Asset rows are mirrored into risk-charge rows.
 * The completion helpers turn a non-finite charge into a null, Partial result. FinalizeSummary
 * then totals only Complete risk rows plus all adjustments, and combines the asset status with the
 * whole-formula status. For Health, constants, component lines, components, capital and the TAC
 * bridge are resolved in turn, and all of them must succeed for a Complete status.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Rows are still emitted for blocked inputs, so FinalizeSummary sees a non-zero row count with
    /// no Complete rows and reports Partial rather than NotCalculated.
    /// </summary>
    private static void MarkAllInputsIncomplete(NaicRbcCalculationPackage package, RunModel run, CalculationPackage shared, string message)
    {
        foreach (AssetResult a in shared.Assets)
        {
            NaicAssetChargeResult row = NewAsset(a, package.FactorPackAudit.ResolvedFactorPackId);
            // Status and note must be set before AddRiskRow, because it copies them into the risk
            // row at call time.
            row.Status = NaicCalculationStatus.Partial; row.CoverageNote = message;
            package.Assets.Add(row); AddRiskRow(package, row, a.Id, "Shared asset mapping");
        }
        // A null exposure collection is treated as empty; the module text becomes the row's Module
        // label.
        foreach (NaicMortgageExposureInput v in run.NaicMortgageExposures ?? new ObservableCollection<NaicMortgageExposureInput>()) AddBlockedRiskRow(package, v.ExposureId, "Mortgages", v.StatementSchedule, message);
        foreach (NaicRealEstateExposureInput v in run.NaicRealEstateExposures ?? new ObservableCollection<NaicRealEstateExposureInput>()) AddBlockedRiskRow(package, v.ExposureId, "Real estate", v.StatementSchedule, message);
        foreach (NaicOtherAssetExposureInput v in run.NaicOtherAssetExposures ?? new ObservableCollection<NaicOtherAssetExposureInput>()) AddBlockedRiskRow(package, v.ExposureId, "Other asset / off-balance", v.StatementSchedule, message);
        foreach (NaicAffiliateExposureInput v in run.NaicAffiliateExposures ?? new ObservableCollection<NaicAffiliateExposureInput>()) AddBlockedRiskRow(package, v.ExposureId, "Affiliates", v.StatementSchedule, message);
        // Each formula line is copied field by field and marked Partial with the message; no
        // amount is computed for it.
        foreach (NaicFormulaLineInput line in run.NaicFormulaLines ?? new ObservableCollection<NaicFormulaLineInput>())
            package.FormulaLines.Add(new NaicFormulaLineResult { LineId = line.LineId, ScheduleCode = line.ScheduleCode, StatementLine = line.StatementLine, Description = line.Description, RiskComponent = line.RiskComponent, Category = line.Category, CalculationMethod = line.CalculationMethod, Exposure = line.Exposure, FactorKey = line.FactorKey, FactorGroup = line.FactorGroup, Source = line.Source, Status = NaicCalculationStatus.Partial, CoverageNote = message });
    }
    /// <summary>
    /// BaseCharge stays unset and no coverage issue is added here; the caller passes the message
    /// that explains the block.
    /// </summary>
    private static void AddBlockedRiskRow(NaicRbcCalculationPackage package, string id, string module, string schedule, string message)
        => package.AssetRiskCharges.Add(new NaicAssetRiskChargeResult { ExposureId = id, Module = module, StatementSchedule = schedule, Status = NaicCalculationStatus.Partial, CoverageNote = message });
    /// <summary>
    /// Runs after the rows and adjustments are built and turns them into portfolio totals and one
    /// overall status.
    /// </summary>
    private static void FinalizeSummary(NaicRbcCalculationPackage package)
    {
        NaicRbcSummary summary = package.Summary;
        // The Property/Casualty and Health formulas take their status from the whole-formula
        // result, and the asset counts and totals are left as they are.
        if (summary.FormulaType is NaicRbcFormulaType.PropertyCasualty or NaicRbcFormulaType.Health)
        { summary.Status = summary.WholeFormulaStatus; return; }
        summary.AssetCount = package.Assets.Count; summary.CompleteAssetCount = package.Assets.Count(x => x.Status == NaicCalculationStatus.Complete);
        summary.AssetRiskRowCount = package.AssetRiskCharges.Count; summary.CompleteAssetRiskRowCount = package.AssetRiskCharges.Count(x => x.Status == NaicCalculationStatus.Complete);
        // Only Complete rows flagged for schedule exposure count; a null exposure adds 0.
        summary.SupportedStatutoryExposure = package.AssetRiskCharges.Where(x => x.Status == NaicCalculationStatus.Complete && x.IncludeInScheduleExposure).Sum(x => x.StatutoryExposure ?? 0);
        summary.BaseAssetRiskCharge = package.AssetRiskCharges.Where(x => x.Status == NaicCalculationStatus.Complete).Sum(x => x.BaseCharge ?? 0);
        // Adjustments are summed whatever the status of the risk rows, unlike the base charge
        // above.
        summary.BondPortfolioAdjustment = package.Adjustments.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.PortfolioAdjustment).Sum(x => x.Amount);
        // Concentration adjustments are split by a case-insensitive id prefix; one with another
        // prefix still enters SupportedAssetCharge but neither concentration total.
        summary.AssetConcentrationCharge = package.Adjustments.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.Concentration && x.AdjustmentId.StartsWith("LR010:", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        summary.CommonStockConcentrationCharge = package.Adjustments.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.Concentration && x.AdjustmentId.StartsWith("LR011:", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Amount);
        summary.HedgeCredit = package.Adjustments.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.HedgeCredit).Sum(x => x.Amount);
        // Every adjustment is added, of whatever method: base 100 with adjustments of 5 and 3
        // gives 108.
        summary.SupportedAssetCharge = summary.BaseAssetRiskCharge + package.Adjustments.Sum(x => x.Amount);
        summary.C0AssetRiskCharge = ComponentTotal(package, NaicRiskComponent.C0);
        summary.C1oAssetRiskCharge = ComponentTotal(package, NaicRiskComponent.C1o);
        summary.C1csAssetRiskCharge = ComponentTotal(package, NaicRiskComponent.C1cs);
        summary.ScheduleCount = package.ScheduleReconciliations.Count;
        summary.ReconciledScheduleCount = package.ScheduleReconciliations.Count(x => x.Passed);
        // BondPortfolioSizeFactor is checked too. The issue added here is not informational, so it
        // forces the asset status to Partial below.
        if (new[] { summary.SupportedStatutoryExposure, summary.BaseAssetRiskCharge, summary.BondPortfolioAdjustment, summary.AssetConcentrationCharge, summary.CommonStockConcentrationCharge, summary.HedgeCredit, summary.SupportedAssetCharge, summary.C0AssetRiskCharge, summary.C1oAssetRiskCharge, summary.C1csAssetRiskCharge, summary.BondPortfolioSizeFactor }.Any(value => !double.IsFinite(value)))
            AddGlobalIssue(package, "Asset-risk finite-output control", "Finite asset-risk rows produced a non-finite annual portfolio total or adjustment.");
        // Having no rows is never treated as complete. It is reported as NotCalculated further down.
        bool allRows = summary.AssetRiskRowCount > 0 && summary.CompleteAssetRiskRowCount == summary.AssetRiskRowCount;
        // At least one schedule reconciliation is required; with none the asset status cannot be
        // Complete.
        bool scheduleControl = summary.ScheduleCount > 0 && summary.ReconciledScheduleCount == summary.ScheduleCount;
        // With no rows the status is NotCalculated. For example, 4 rows all Complete, 2 of 2
        // schedules passed and only informational issues give Complete; anything else gives
        // Partial.
        NaicCalculationStatus assetStatus = summary.AssetRiskRowCount == 0 ? NaicCalculationStatus.NotCalculated : allRows && scheduleControl && package.CoverageIssues.All(x => x.IsInformational) ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
        // When the whole formula was not calculated, the asset status stands alone. Otherwise both
        // must be Complete, so an asset status of NotCalculated with a Complete whole formula
        // yields Partial.
        summary.Status = summary.WholeFormulaStatus == NaicCalculationStatus.NotCalculated ? assetStatus : assetStatus == NaicCalculationStatus.Complete && summary.WholeFormulaStatus == NaicCalculationStatus.Complete ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
        // The issue is raised only when neither asset rows nor a whole-formula result exist.
        if (summary.AssetRiskRowCount == 0 && summary.WholeFormulaStatus == NaicCalculationStatus.NotCalculated) AddGlobalIssue(package, "Asset risk", "No asset classification rows or detailed NAIC exposure rows were supplied.");
    }
    /// <summary>
    /// Adds the base charges of Complete risk rows for one component to every adjustment tagged
    /// with that component.
    /// </summary>
    private static double ComponentTotal(NaicRbcCalculationPackage package, NaicRiskComponent component)
        => package.AssetRiskCharges.Where(x => x.Status == NaicCalculationStatus.Complete && x.RiskComponent == component).Sum(x => x.BaseCharge ?? 0) + package.Adjustments.Where(x => x.RiskComponent == component).Sum(x => x.Amount);
    private static NaicAssetChargeResult NewAsset(AssetResult asset, string factorPackId)
        => new() { AssetId = asset.Id, AssetName = asset.Name, SharedAssetClass = asset.AssetClass, FactorPackId = factorPackId };
    /// <summary>
    /// Sets no Status or charge; the caller fills those in through RiskComplete or RiskIncomplete.
    /// Rows are counted in schedule exposure unless the caller passes false.
    /// </summary>
    private static NaicAssetRiskChargeResult NewRiskRow(string id, string module, string schedule, string line, string category, string designation, string issuerId, NaicRiskComponent component, NaicAssetCalculationMethod method, double? exposure, string source, bool assetConcentration, bool commonConcentration, bool includeInScheduleExposure = true)
        => new() { ExposureId = id, Module = module, StatementSchedule = schedule, StatementLine = line, AssetCategory = category, Designation = designation, IssuerId = issuerId, RiskComponent = component, CalculationMethod = method, StatutoryExposure = exposure, Source = source, AssetConcentrationEligible = assetConcentration, CommonStockConcentrationEligible = commonConcentration, IncludeInScheduleExposure = includeInScheduleExposure };
    /// <summary>
    /// The method is always SimpleFactor, and the exposure comes from the asset's statutory
    /// carrying value, so the risk row repeats the asset row's factor result.
    /// </summary>
    private static void AddRiskRow(NaicRbcCalculationPackage package, NaicAssetChargeResult asset, string id, string module) => package.AssetRiskCharges.Add(new() { ExposureId = id, Module = module, StatementSchedule = asset.StatementSchedule, StatementLine = asset.StatementLine, AssetCategory = asset.AssetCategory, Designation = asset.Designation, IssuerId = asset.IssuerId, RiskComponent = asset.RiskComponent, CalculationMethod = NaicAssetCalculationMethod.SimpleFactor, StatutoryExposure = asset.StatutoryCarryingValue, BaseFactor = asset.Factor, BaseCharge = asset.Charge, FactorKey = asset.FactorKey, FactorSource = asset.FactorSource, AssetConcentrationEligible = asset.AssetConcentrationEligible, CommonStockConcentrationEligible = asset.CommonStockConcentrationEligible, Source = asset.ClassificationSource, Status = asset.Status, CoverageNote = asset.CoverageNote });
    /// <summary>
    /// A non-finite charge is stored as null with Partial status, but no coverage issue is added;
    /// FinalizeSummary still sees the row as not Complete.
    /// </summary>
    private static void Complete(NaicAssetChargeResult row, double charge, string note)
    {
        if (!double.IsFinite(charge)) { row.Charge = null; row.Status = NaicCalculationStatus.Partial; row.CoverageNote = "Finite asset inputs produced a non-finite calculated charge."; return; }
        row.Charge = charge; row.Status = NaicCalculationStatus.Complete; row.CoverageNote = note;
    }
    /// <summary>
    /// Same rule as Complete, applied to the BaseCharge of a risk row.
    /// </summary>
    private static void RiskComplete(NaicAssetRiskChargeResult row, double charge, string note)
    {
        if (!double.IsFinite(charge)) { row.BaseCharge = null; row.Status = NaicCalculationStatus.Partial; row.CoverageNote = "Finite asset-risk inputs produced a non-finite calculated charge."; return; }
        row.BaseCharge = charge; row.Status = NaicCalculationStatus.Complete; row.CoverageNote = note;
    }
    /// <summary>
    /// Adds a coverage issue keyed by asset id; Charge is left untouched here, while RiskIncomplete
    /// clears BaseCharge.
    /// </summary>
    private static void Incomplete(NaicRbcCalculationPackage package, NaicAssetChargeResult row, string area, string message)
    { row.Status = NaicCalculationStatus.Partial; row.CoverageNote = message; AddIssue(package, row.AssetId, area, message); }
    private static void RiskIncomplete(NaicRbcCalculationPackage package, NaicAssetRiskChargeResult row, string area, string message)
    { row.Status = NaicCalculationStatus.Partial; row.BaseCharge = null; row.CoverageNote = message; AddIssue(package, row.ExposureId, area, message); }
    /// <summary>
    /// Any unlisted calculation type falls back to the generic text.
    /// </summary>
    private static string AffiliateMethodText(NaicAffiliateCalculationType type) => type switch
    {
        NaicAffiliateCalculationType.RbcFiler => "ownership share of the affiliate's RBC after covariance",
        NaicAffiliateCalculationType.PubliclyTradedRbcFiler => "ownership share of the affiliate's RBC plus the factor on market value above book value",
        NaicAffiliateCalculationType.InvestmentSubsidiaryLookThrough => "ownership share of the look-through RBC of the investment subsidiary",
        NaicAffiliateCalculationType.FactorBased => "carrying value × affiliate factor",
        _ => "affiliate method"
    };
    /// <summary>
    /// Blank or null input gives "Not calculated", NONE in any case gives "No action level", and
    /// other text is returned trimmed, so " RAL " becomes "RAL".
    /// </summary>
    internal static string ActionLevelText(string? level)
        => string.IsNullOrWhiteSpace(level) ? "Not calculated" : string.Equals(level.Trim(), "NONE", StringComparison.OrdinalIgnoreCase) ? "No action level" : level.Trim();
    /// <summary>
    /// Null, NaN, infinities and negatives are rejected.
    /// </summary>
    private static bool ValidNonNegative(double? value) => value is not null && double.IsFinite(value.Value) && value.Value >= 0;
    private static bool ValidNonNegative(double value) => double.IsFinite(value) && value >= 0;
    /// <summary>
    /// Expects a fraction: 0.25 passes, 25 fails.
    /// </summary>
    private static bool ValidPercent(double value) => double.IsFinite(value) && value >= 0 && value <= 1;
    private static bool IsAssetComponent(NaicRiskComponent component) => component is NaicRiskComponent.C0 or NaicRiskComponent.C1o or NaicRiskComponent.C1cs;
    /// <summary>
    /// An empty asset id marks the issue as applying to the whole package.
    /// </summary>
    private static void AddGlobalIssue(NaicRbcCalculationPackage package, string area, string message) => AddIssue(package, string.Empty, area, message);
    private static bool IsLineItemPackage(NaicRbcCalculationPackage package) => package.Summary.InputMode == NaicInputMode.LineItems;
    /// <summary>
    /// Informational issues do not block the Complete status in FinalizeSummary.
    /// </summary>
    private static void AddInformation(NaicRbcCalculationPackage package, string area, string message) => package.CoverageIssues.Add(new NaicCoverageIssue { Area = area, Message = message, IsInformational = true });
    /// <summary>
    /// Issues added here are non-informational, so any of them keeps the asset status at Partial.
    /// </summary>
    private static void AddIssue(NaicRbcCalculationPackage package, string id, string area, string message) => package.CoverageIssues.Add(new NaicCoverageIssue { AssetId = id, Area = area, Message = message });
    private static void CalculateHealth(RunModel run, NaicRbcCalculationPackage package, IReadOnlyList<NaicHealthFactorInput> enabledFactors)
    {
        package.Summary.StandardVersion = $"NAIC Health RBC {package.Summary.FormulaYear} — XR024-XR027 formula";
        // The balance sheet is checked first and whatever its result, so its issues are reported
        // even when later steps fail.
        bool statutoryReconciled = CalculateStatutoryBalanceSheet(run, package);
        // Blank keys are dropped, and keys are trimmed and grouped case-insensitively. Duplicates
        // stay together in one list for TryHealthFactor to resolve.
        Dictionary<string, List<NaicHealthFactorInput>> factorsByKey = enabledFactors.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey)).GroupBy(x => x.FactorKey.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        bool constantsResolved = TryHealthConstants(package, factorsByKey, out HealthConstants constants);
        // Component lines are built even when constants failed, so their own issues are still
        // reported.
        bool componentInputsComplete = CalculateHealthComponentLines(run, package, out Dictionary<NaicHealthComponentLineType, double> lines);
        Dictionary<NaicHealthRiskComponent, double> components = new();
        // Short-circuits: when the component inputs are incomplete, components stays an empty
        // dictionary.
        bool componentsResolved = componentInputsComplete && CalculateHealthComponents(run, package, lines, out components);
        if (!componentsResolved)
        {
            package.HealthCapital.Status = NaicCalculationStatus.Partial;
            package.HealthCapital.Message = "Health component prerequisites are incomplete; XR025-XR027 capital was not published.";
        }
        // Capital needs both constants and components; the TAC bridge on the next line needs only
        // constants.
        bool capitalCalculated = constantsResolved && componentsResolved && CalculateHealthCapital(run, package, constants, components);
        bool tacBridgeComplete = constantsResolved && BuildHealthTacBridge(package, constants);
        // All six checks must pass; any single failure makes the whole formula Partial.
        bool complete = constantsResolved && componentInputsComplete && componentsResolved && statutoryReconciled && capitalCalculated && tacBridgeComplete;
        package.Summary.WholeFormulaStatus = complete ? NaicCalculationStatus.Complete : NaicCalculationStatus.Partial;
        package.Summary.CapitalRatioStatus = complete ? $"{ActionLevelText(package.Summary.ActionLevel)}: Total Adjusted Capital compared with multiples of Authorized Control Level RBC. All inputs and checks of the {package.Summary.FormulaYear} Health RBC calculation are complete." : "Not complete: the statutory balance sheet, a Health formula input, a factor or a reconciliation check is missing or does not agree. See NAIC coverage checks.";
    }
    private static bool TryHealthConstants(NaicRbcCalculationPackage package, IReadOnlyDictionary<string, List<NaicHealthFactorInput>> factors, out HealthConstants constants)
    {
        // Assigned first so the out value is defined on the early false return.
        constants = new HealthConstants();
        string[] keys = { HealthOperationalRiskKey, HealthAclMultiplierKey, HealthDividendCreditKey, HealthMclMultiplierKey, HealthRalMultiplierKey, HealthCalMultiplierKey, HealthTrendLowerKey, HealthTrendUpperKey, HealthCombinedRatioTriggerKey };
        Dictionary<string, double> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string key in keys)
        {
            // Each missing or invalid key adds its own issue, so every failing key is reported
            // rather than only the first.
            if (!TryHealthFactor(factors, key, out double value, out string reason))
                AddGlobalIssue(package, "Health constants", reason);
            else values[key] = value;
        }
        // If any key failed, false is returned before the range checks run.
        if (values.Count != keys.Length) return false;
        constants = new HealthConstants
        {
            OperationalRisk = values[HealthOperationalRiskKey], AclMultiplier = values[HealthAclMultiplierKey], DividendCredit = values[HealthDividendCreditKey],
            MclMultiplier = values[HealthMclMultiplierKey], RalMultiplier = values[HealthRalMultiplierKey], CalMultiplier = values[HealthCalMultiplierKey],
            TrendRatioLower = values[HealthTrendLowerKey], TrendRatioUpper = values[HealthTrendUpperKey], CombinedRatioTrigger = values[HealthCombinedRatioTriggerKey]
        };
        // Ranges: the first four lie in 0..1, RAL is at least 1, CAL is at least RAL, the trend
        // bounds satisfy 0 ≤ lower < upper, and the trigger is non-negative. RAL 2 with CAL 1.5
        // fails.
        bool valid = new[] { constants.OperationalRisk, constants.AclMultiplier, constants.DividendCredit, constants.MclMultiplier }.All(x => x is >= 0 and <= 1)
            && constants.RalMultiplier >= 1 && constants.CalMultiplier >= constants.RalMultiplier
            && constants.TrendRatioLower >= 0 && constants.TrendRatioUpper > constants.TrendRatioLower
            && constants.CombinedRatioTrigger >= 0;
        if (!valid) AddGlobalIssue(package, "Health constants", "The XR025-XR027 constants are outside their permitted ranges.");
        return valid;
    }
}
