/*
 * Turns the projected statutory capital lines for one scenario and projection year into a total
 * adjusted capital bridge, with one resolver each for the life (LR033), property-casualty (PR029)
 * and health (XR026) formulas. Each resolver filters the run's projected line inputs by scenario
 * and year. It then pairs every enum line type with exactly one projected row and one usable
 * opening line, resolves the amount through TryResolveCapitalLine, and writes an audit row per
 * line. Only when every line type resolves does it build the bridge, check that the bridge is
 * finite, tie selected lines to the row's statutory figures within tolerance and add a control
 * audit row. Issues collect in one list; the method returns true only when that list is empty, and
 * message joins the issues.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Returns false without computing a bridge when any line type fails to resolve. Once all types
    /// resolve, bridge is populated even if later finiteness or tie checks add issues, so a caller
    /// can receive a filled bridge together with false.
    /// </summary>
    private static bool TryResolveLifeCapitalLines(RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ProjectionConstants constants,
        double tolerance,
        ICollection<NaicProjectionFormulaComponentResult> auditRows,
        out ProjectedTacBridge bridge,
        out string message)
    {
        // Assigning the out parameter here lets the early return on incomplete lines leave it at
        // its default.
        bridge = default;
        var issues = new List<string>();
        // A null collection is treated as empty, so every line type then reports a missing
        // projected line. Scenario ids match case-insensitively, and the year match goes through
        // SameProjectionYear.
        var rows = (run.NaicLifeProjectionCapitalLines ?? new System.Collections.ObjectModel.ObservableCollection<NaicLifeProjectionCapitalLineInput>())
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)
                        && SameProjectionYear(x.ProjectionYear, row.ProjectionYear))
            .ToList();
        // Rows with an undefined LineType match no iteration of the loop below, but they still
        // count in rows.Count passed to ValidateLineSet.
        if (rows.Any(x => !Enum.IsDefined(x.LineType))) issues.Add("Projected LR033 rows contain an undefined capital LineType.");
        var values = new Dictionary<NaicCapitalLineType, double>();
        foreach (NaicCapitalLineType type in Enum.GetValues<NaicCapitalLineType>())
        {
            var p = rows.Where(x => x.LineType == type).ToList();
            // Only Complete opening lines with a finite amount qualify. An opening line that
            // exists but is partial or non-finite counts as unavailable.
            var o = (opening.CapitalLines ?? new List<NaicCapitalLineResult>())
                .Where(x => x.LineType == type && x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount)).ToList();
            // Both sides must have exactly one match. The projected count is tested first, so
            // p.Count 2 with o.Count 0 reports "Duplicate projected", not the opening problem.
            if (p.Count != 1 || o.Count != 1)
            {
                string detail = p.Count != 1 ? p.Count == 0 ? $"Missing projected LR033 {type} line." : $"Duplicate projected LR033 {type} lines." : $"Opening LR033 {type} line is unavailable or duplicated.";
                issues.Add(detail);
                // A failed pairing is still audited, with the default method, null input and
                // output amounts, Partial status and an empty source.
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, $"LR033:{type}", default(NaicProjectionMethod), null, null, NaicCalculationStatus.Partial, string.Empty, detail);
                continue;
            }
            var input = p[0];
            // The opening amount is passed so that ScaleOpening lines can be derived from
            // it. The last flag marks the capital-and-surplus line, which TryResolveCapitalLine
            // may treat differently from the other lines.
            if (!TryResolveCapitalLine(input.Method, input.AmountValue, o[0].Amount.Value, input.Source, type == NaicCapitalLineType.CapitalAndSurplus, out var scaled, out var currentIssue))
            {
                // The line type is prefixed here so the joined message shows which line failed.
                issues.Add($"LR033 {type}: {currentIssue}");
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, $"LR033:{type}", input.Method, input.AmountValue, null, NaicCalculationStatus.Partial, input.Source, currentIssue);
                continue;
            }
            // Only lines that resolve successfully enter values; its count is what decides the
            // early return below.
            values[type] = scaled;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, $"LR033:{type}", input.Method, input.AmountValue, scaled, NaicCalculationStatus.Complete, input.Source, input.Method == NaicProjectionMethod.ScaleOpening ? "Opening LR033 source line scaled." : "Direct projected LR033 source line.");
        }
        ValidateLineSet(rows.Count, Enum.GetValues<NaicCapitalLineType>().Length, "LR033", issues);
        // Stops before the bridge and ties when any type lacks a value. The lookups in
        // CalculateLifeTac and the tie array index values directly and would throw
        // KeyNotFoundException for a missing key. The control audit row is also skipped on this
        // path.
        if (values.Count != Enum.GetValues<NaicCapitalLineType>().Length) { message = JoinIssues(issues); return false; }
        bridge = CalculateLifeTac(values, constants.DividendCredit, constants.CapitalNoteLimit);
        // A non-finite bridge is recorded as an issue, but the method goes on to the ties and the
        // control audit so that all problems are reported together.
        if (!TacBridgeFinite(bridge)) issues.Add("Projected LR033 bridge arithmetic produced a non-finite TAC, sensitivity, ex-DTA or contribution amount.");
        // Each tuple pairs a label, the resolved projected line and the row's statutory figure,
        // checked against tolerance. The life set includes the TAC-eligible AVR tie, which the PC
        // and health resolvers do not have.
        ValidateStatutoryTies(row, tolerance, new[]
        {
            ("Capital and surplus", values[NaicCapitalLineType.CapitalAndSurplus], row.NaicStatutoryCapitalAndSurplus),
            ("TAC-eligible AVR", values[NaicCapitalLineType.AssetValuationReserve], row.NaicStatutoryTacEligibleAssetValuationReserve),
            ("Company admitted DTA", values[NaicCapitalLineType.DeferredTaxAssetCompany], row.NaicStatutoryAdmittedDeferredTaxAsset),
            ("Company DTL", values[NaicCapitalLineType.DeferredTaxLiabilityCompany], row.NaicStatutoryDeferredTaxLiability),
            ("Non-admitted insurance affiliate", values[NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue], row.NaicStatutoryNonAdmittedInsuranceAffiliate)
        }, issues);
        // The control audit receives the full issue list, including tie and finiteness failures,
        // and the TAC from the bridge.
        AddBridgeControlAudit(auditRows, scenario, row, NaicRbcFormulaType.LifeFraternal, "LR033:STATUTORY-TIE", issues, bridge.TotalAdjustedCapital);
        message = JoinIssues(issues);
        // Any issue at all, including the undefined LineType check made before the loop, makes the
        // result false.
        return issues.Count == 0;
    }

    /// <summary>
    /// Follows the same flow as the life resolver over NaicPcCapitalLineType and the run's PC
    /// lines. It takes ProjectionFormulaConstants and ties four statutory lines, with no AVR tie.
    /// </summary>
    private static bool TryResolvePcCapitalLines(RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ProjectionFormulaConstants constants,
        double tolerance,
        ICollection<NaicProjectionFormulaComponentResult> auditRows,
        out ProjectedTacBridge bridge,
        out string message)
    {
        bridge = default;
        var issues = new List<string>();
        var rows = (run.NaicPcProjectionCapitalLines ?? new System.Collections.ObjectModel.ObservableCollection<NaicPcProjectionCapitalLineInput>())
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)
                        && SameProjectionYear(x.ProjectionYear, row.ProjectionYear))
            .ToList();
        // Undefined types are flagged up front because the per-type loop never sees them.
        if (rows.Any(x => !Enum.IsDefined(x.LineType))) issues.Add("Projected PR029 rows contain an undefined capital LineType.");
        var values = new Dictionary<NaicPcCapitalLineType, double>();
        foreach (NaicPcCapitalLineType type in Enum.GetValues<NaicPcCapitalLineType>())
        {
            var p = rows.Where(x => x.LineType == type).ToList();
            // A null opening collection makes every type report an unavailable opening line.
            var o = (opening.PropertyCasualtyCapitalLines ?? new List<NaicPcCapitalLineResult>())
                .Where(x => x.LineType == type && x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount)).ToList();
            if (p.Count != 1 || o.Count != 1)
            {
                string detail = p.Count != 1 ? p.Count == 0 ? $"Missing projected PR029 {type} line." : $"Duplicate projected PR029 {type} lines." : $"Opening PR029 {type} line is unavailable or duplicated.";
                issues.Add(detail);
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, $"PR029:{type}", default(NaicProjectionMethod), null, null, NaicCalculationStatus.Partial, string.Empty, detail);
                continue;
            }
            var input = p[0];
            // The final flag is true only for the PR029 capital-and-surplus line.
            if (!TryResolveCapitalLine(input.Method, input.AmountValue, o[0].Amount.Value, input.Source, type == NaicPcCapitalLineType.CapitalAndSurplus, out var scaled, out var issue))
            {
                issues.Add($"PR029 {type}: {issue}");
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, $"PR029:{type}", input.Method, input.AmountValue, null, NaicCalculationStatus.Partial, input.Source, issue);
                continue;
            }
            values[type] = scaled;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, $"PR029:{type}", input.Method, input.AmountValue, scaled, NaicCalculationStatus.Complete, input.Source, input.Method == NaicProjectionMethod.ScaleOpening ? "Opening PR029 source line scaled." : "Direct projected PR029 source line.");
        }
        ValidateLineSet(rows.Count, Enum.GetValues<NaicPcCapitalLineType>().Length, "PR029", issues);
        // Returns before CalculatePcTac, because the bridge and the ties index values for every
        // type.
        if (values.Count != Enum.GetValues<NaicPcCapitalLineType>().Length) { message = JoinIssues(issues); return false; }
        // The PC bridge takes both the dividend credit and the capital note limit from the formula
        // constants.
        bridge = CalculatePcTac(values, constants.DividendCredit, constants.CapitalNoteLimit);
        if (!TacBridgeFinite(bridge)) issues.Add("Projected PR029 bridge arithmetic produced a non-finite TAC, sensitivity, ex-DTA or contribution amount.");
        // Only four ties apply here: capital and surplus, company DTA, company DTL and the
        // non-admitted affiliate.
        ValidateStatutoryTies(row, tolerance, new[]
        {
            ("Capital and surplus", values[NaicPcCapitalLineType.CapitalAndSurplus], row.NaicStatutoryCapitalAndSurplus),
            ("Company admitted DTA", values[NaicPcCapitalLineType.DeferredTaxAssetCompany], row.NaicStatutoryAdmittedDeferredTaxAsset),
            ("Company DTL", values[NaicPcCapitalLineType.DeferredTaxLiabilityCompany], row.NaicStatutoryDeferredTaxLiability),
            ("Non-admitted insurance affiliate", values[NaicPcCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue], row.NaicStatutoryNonAdmittedInsuranceAffiliate)
        }, issues);
        AddBridgeControlAudit(auditRows, scenario, row, NaicRbcFormulaType.PropertyCasualty, "PR029:STATUTORY-TIE", issues, bridge.TotalAdjustedCapital);
        message = JoinIssues(issues);
        return issues.Count == 0;
    }

    /// <summary>
    /// Uses the same structure as the other resolvers over the XR026 health lines and
    /// NaicHealthCapitalLineType.
    /// </summary>
    private static bool TryResolveHealthCapitalLines(RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ProjectionFormulaConstants constants,
        double tolerance,
        ICollection<NaicProjectionFormulaComponentResult> auditRows,
        out ProjectedTacBridge bridge,
        out string message)
    {
        bridge = default;
        var issues = new List<string>();
        var rows = (run.NaicHealthProjectionCapitalLines ?? new System.Collections.ObjectModel.ObservableCollection<NaicHealthProjectionCapitalLineInput>())
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)
                        && SameProjectionYear(x.ProjectionYear, row.ProjectionYear))
            .ToList();
        if (rows.Any(x => !Enum.IsDefined(x.LineType))) issues.Add("Projected XR026 rows contain an undefined capital LineType.");
        var values = new Dictionary<NaicHealthCapitalLineType, double>();
        foreach (NaicHealthCapitalLineType type in Enum.GetValues<NaicHealthCapitalLineType>())
        {
            var p = rows.Where(x => x.LineType == type).ToList();
            var o = (opening.HealthCapitalLines ?? new List<NaicHealthCapitalLineResult>())
                .Where(x => x.LineType == type && x.Status == NaicCalculationStatus.Complete && ValidFinite(x.Amount)).ToList();
            if (p.Count != 1 || o.Count != 1)
            {
                string detail = p.Count != 1 ? p.Count == 0 ? $"Missing projected XR026 {type} line." : $"Duplicate projected XR026 {type} lines." : $"Opening XR026 {type} line is unavailable or duplicated.";
                issues.Add(detail);
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, $"XR026:{type}", default(NaicProjectionMethod), null, null, NaicCalculationStatus.Partial, string.Empty, detail);
                continue;
            }
            var input = p[0];
            // The final flag marks the health capital-and-surplus line.
            if (!TryResolveCapitalLine(input.Method, input.AmountValue, o[0].Amount.Value, input.Source, type == NaicHealthCapitalLineType.CapitalAndSurplus, out var scaled, out var issue))
            {
                issues.Add($"XR026 {type}: {issue}");
                AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, $"XR026:{type}", input.Method, input.AmountValue, null, NaicCalculationStatus.Partial, input.Source, issue);
                continue;
            }
            values[type] = scaled;
            AddFormulaAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, $"XR026:{type}", input.Method, input.AmountValue, scaled, NaicCalculationStatus.Complete, input.Source, input.Method == NaicProjectionMethod.ScaleOpening ? "Opening XR026 source line scaled." : "Direct projected XR026 source line.");
        }
        ValidateLineSet(rows.Count, Enum.GetValues<NaicHealthCapitalLineType>().Length, "XR026", issues);
        // Returns early with a default bridge when any health line type failed to resolve.
        if (values.Count != Enum.GetValues<NaicHealthCapitalLineType>().Length) { message = JoinIssues(issues); return false; }
        // Unlike the life and PC bridges, the health bridge receives only the dividend credit and
        // no capital note limit.
        bridge = CalculateHealthTac(values, constants.DividendCredit);
        if (!TacBridgeFinite(bridge)) issues.Add("Projected XR026 bridge arithmetic produced a non-finite TAC, sensitivity, ex-DTA or contribution amount.");
        ValidateStatutoryTies(row, tolerance, new[]
        {
            ("Capital and surplus", values[NaicHealthCapitalLineType.CapitalAndSurplus], row.NaicStatutoryCapitalAndSurplus),
            ("Company admitted DTA", values[NaicHealthCapitalLineType.DeferredTaxAssetCompany], row.NaicStatutoryAdmittedDeferredTaxAsset),
            ("Company DTL", values[NaicHealthCapitalLineType.DeferredTaxLiabilityCompany], row.NaicStatutoryDeferredTaxLiability),
            ("Non-admitted insurance affiliate", values[NaicHealthCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue], row.NaicStatutoryNonAdmittedInsuranceAffiliate)
        }, issues);
        AddBridgeControlAudit(auditRows, scenario, row, NaicRbcFormulaType.Health, "XR026:STATUTORY-TIE", issues, bridge.TotalAdjustedCapital);
        message = JoinIssues(issues);
        return issues.Count == 0;
    }

    /// <summary>
    /// Every line type read below must be present in amounts. The life resolver calls this only
    /// after confirming that values holds one entry per enum member.
    /// </summary>
    private static ProjectedTacBridge CalculateLifeTac(Dictionary<NaicCapitalLineType, double> amounts, double dividendCredit, double capitalNoteLimit)
    {
        // A indexes the dictionary directly, so a missing key throws instead of defaulting to
        // zero.
        double A(NaicCapitalLineType type) => amounts[type];
        // Adds the AVR, subsidiary AVR and non-admitted affiliate carrying value, and subtracts
        // the hedging fair value adjustment and the non-tabular discount line. The three dividend
        // lines count only at the dividendCredit fraction.
        double sensitivity = A(NaicCapitalLineType.AssetValuationReserve)
            + dividendCredit * A(NaicCapitalLineType.DividendsApportioned)
            + dividendCredit * A(NaicCapitalLineType.DividendsNotYetApportioned)
            - A(NaicCapitalLineType.HedgingFairValueAdjustment)
            + A(NaicCapitalLineType.SubsidiaryAssetValuationReserve)
            + dividendCredit * A(NaicCapitalLineType.SubsidiaryDividendLiability)
            + A(NaicCapitalLineType.NonAdmittedInsuranceAffiliateCarryingValue)
            - A(NaicCapitalLineType.NonTabularDiscountAndAlienInsuranceSubsidiary);
        double capitalBase = A(NaicCapitalLineType.CapitalAndSurplus) + sensitivity;
        double surplusNotes = A(NaicCapitalLineType.SurplusNotes);
        // Admitted capital notes are capped at capitalNoteLimit × (capitalBase − surplusNotes) −
        // surplusNotes, floored at zero, then limited to the pre-limitation amount. Example: limit
        // 0.1, base 1000, surplus notes 50 gives 0.1 × 950 − 50 = 45, so a 60 note is admitted as
        // 45 and a 30 note as 30. With surplus notes at 100 the cap is −10, which floors to 0.
        double capitalNotes = Math.Min(Math.Max(0.0, capitalNoteLimit * (capitalBase - surplusNotes) - surplusNotes), A(NaicCapitalLineType.CapitalNotesBeforeLimitation));
        double rbcShortfall = A(NaicCapitalLineType.ReinsuranceRbcShortfall);
        // TAC is the capital base plus admitted capital notes, less the reinsurance RBC shortfall,
        // before it is passed through R.
        double tac = R(capitalBase + capitalNotes - rbcShortfall);
        double baseAmount = R(A(NaicCapitalLineType.CapitalAndSurplus));
        // The sensitivity amount carries the capital notes and the shortfall, so baseAmount plus
        // sensitivityAmount reproduces the TAC sum. Example: capital and surplus 1000, sensitivity
        // 200, notes 45, shortfall 5 gives TAC 1240 = 1000 + 240.
        double sensitivityAmount = R(sensitivity + capitalNotes - rbcShortfall);
        // In order, the arguments are: TAC; TAC less company and subsidiary DTAs plus their DTLs;
        // TAC less only the company DTA; the base amount; the sensitivity amount; and the residual
        // of TAC minus the base and sensitivity amounts.
        return new ProjectedTacBridge(
            tac,
            R(tac
              - A(NaicCapitalLineType.DeferredTaxAssetCompany)
              + A(NaicCapitalLineType.DeferredTaxLiabilityCompany)
              - A(NaicCapitalLineType.DeferredTaxAssetSubsidiary)
              + A(NaicCapitalLineType.DeferredTaxLiabilitySubsidiary)),
            R(tac - A(NaicCapitalLineType.DeferredTaxAssetCompany)),
            baseAmount,
            sensitivityAmount,
            R(tac - baseAmount - sensitivityAmount));
    }
}
