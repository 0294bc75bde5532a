using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Life cases carry extra same-source TAC figures and a primary security shortfall that the
    /// property-casualty and health cases lack.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct LifeProjectionCompanyRecords(
        double PrimarySecurityShortfall,
        double SubsidiaryC4aOffset,
        double SameSourceTotalAdjustedCapital,
        double SameSourceSensitivityTotalAdjustedCapital,
        double SameSourceTotalAdjustedCapitalExcludingDeferredTaxAssets,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct PcProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    /// <summary>
    /// Same shape as the property-casualty record but kept a separate type, so a health case cannot
    /// be passed where a property-casualty case is expected.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly record struct HealthProjectionCompanyRecords(
        double SubsidiaryC4aOffset,
        double CombinedRatio,
        double ExpectedAuthorizedControlLevelRbc,
        double ExpectedTotalAdjustedCapital,
        double Tolerance);

    [ExcludeFromCodeCoverage(Justification = "Constructor scaffolding, exercised transitively.")]
    private readonly partial record struct ProjectionConstants(
        double OperationalRisk = 0.0,
        double PrimarySecurityMultiplier = 0.0,
        double AuthorizedControlLevel = 0.0,
        double MandatoryControlLevel = 0.0,
        double RegulatoryActionLevel = 0.0,
        double CompanyActionLevel = 0.0,
        double TrendApplicability = 0.0,
        double TrendTrigger = 0.0,
        double DividendCredit = 0.0,
        double CapitalNoteLimit = 0.0);

    /// <summary>
    /// One required constant of the selected pack: exactly one row of the key, with a finite value
    /// and a source.
    /// </summary>
    private static bool TryRequiredNumeric(IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factors, string key, out double value)
    {
        value = 0;
        if (!factors.TryGetValue(key, out var rows) || rows.Count != 1 || !double.IsFinite(rows[0].Factor) || string.IsNullOrWhiteSpace(rows[0].Source)) return false;
        value = rows[0].Factor;
        return true;
    }

    /// <summary>
    /// The PR029-PR034 constants of the selected P/C factor pack.
    /// </summary>
    private static bool TryPcProjectionConstants(RunModel run, out ProjectionFormulaConstants constants, out string message)
    {
        var pack = (run.NaicRbcSettings?.FactorPackId ?? string.Empty).Trim();
        var rows = (run.NaicPcFactors ?? []).Where(x => x.Enabled && SameFactorPack(x.FactorPackId, pack))
            .Select(x => (x.FactorKey, x.Factor, x.Source));
        return TryFormulaConstants(rows,
            ["P-PR032-OPERATIONAL-RISK", "P-PR032-ACL-MULTIPLIER", "P-PR034-MCL-MULTIPLIER", "P-PR034-RAL-MULTIPLIER", "P-PR034-CAL-MULTIPLIER",
             "P-PR033-TREND-RATIO-LOWER", "P-PR033-TREND-RATIO-UPPER", "P-PR033-COMBINED-RATIO-TRIGGER", "P-PR029-DIVIDEND-CREDIT", "P-PR029-CAPITAL-NOTE-LIMIT"],
            "PR029-PR034", out constants, out message);
    }

    /// <summary>
    /// The XR025-XR027 constants of the selected Health factor pack; the Health formula has no
    /// capital-note limitation, so that constant stays zero.
    /// </summary>
    private static bool TryHealthProjectionConstants(RunModel run, out ProjectionFormulaConstants constants, out string message)
    {
        var pack = (run.NaicRbcSettings?.FactorPackId ?? string.Empty).Trim();
        var rows = (run.NaicHealthFactors ?? []).Where(x => x.Enabled && SameFactorPack(x.FactorPackId, pack))
            .Select(x => (x.FactorKey, x.Factor, x.Source));
        return TryFormulaConstants(rows,
            ["H-XR025-OPERATIONAL-RISK", "H-XR025-ACL-MULTIPLIER", "H-XR027-MCL-MULTIPLIER", "H-XR027-RAL-MULTIPLIER", "H-XR027-CAL-MULTIPLIER",
             "H-XR027-TREND-RATIO-LOWER", "H-XR027-TREND-RATIO-UPPER", "H-XR027-COMBINED-RATIO-TRIGGER", "H-XR026-DIVIDEND-CREDIT"],
            "XR025-XR027", out constants, out message);
    }

    /// <summary>
    /// Reads the constants in the order of <see cref="ProjectionFormulaConstants"/>; a key list
    /// shorter than ten leaves the last constants at zero.
    /// </summary>
    private static bool TryFormulaConstants(IEnumerable<(string Key, double Factor, string Source)> rows, string[] keys, string pages,
        out ProjectionFormulaConstants constants, out string message)
    {
        constants = new ProjectionFormulaConstants();
        var byKey = rows.GroupBy(x => (x.Key ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        var values = new double[10];
        var missing = new List<string>();
        for (var i = 0; i < keys.Length; i++)
        {
            if (byKey.TryGetValue(keys[i], out var matches) && matches.Count == 1 && double.IsFinite(matches[0].Factor) && !string.IsNullOrWhiteSpace(matches[0].Source))
                values[i] = matches[0].Factor;
            else
                missing.Add(keys[i]);
        }
        if (missing.Count > 0)
        {
            message = $"The selected NAIC factor table must contain one sourced {pages} constant for each of: {string.Join(", ", missing)}.";
            return false;
        }
        constants = new ProjectionFormulaConstants(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9]);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// One projected company amount: the opening amount times the value (ScaleOpening), else the
    /// value itself; it must be finite, and non-negative where asked.
    /// </summary>
    private static bool TryCompanyAmount(NaicProjectionMethod method, double? value, double? opening, bool nonNegative, out double amount)
    {
        amount = 0;
        if (!ValidFinite(value) || (method == NaicProjectionMethod.ScaleOpening && !ValidFinite(opening))) return false;
        amount = method == NaicProjectionMethod.ScaleOpening ? opening!.Value * value!.Value : value!.Value;
        return double.IsFinite(amount) && (!nonNegative || amount >= 0);
    }

    /// <summary>
    /// The projected Life company records: the primary security shortfall, the subsidiary C-4a
    /// offset and the same-source aggregate TAC figures, each scaled from the opening result or
    /// entered directly, with the independent ACL/TAC controls of a separate source.
    /// </summary>
    private static bool TryResolveLifeCompanyRecords(NaicProjectionCapitalInput input, NaicRbcCalculationPackage opening,
        out LifeProjectionCompanyRecords company, out string message)
    {
        company = default;
        var capital = opening.Capital;
        if (!Enum.IsDefined(input.Method) || !IndependentSources(input.Source, input.ControlSource)
            || !TryCompanyAmount(input.Method, input.PrimarySecurityShortfallValue, capital.PrimarySecurityShortfall, true, out var shortfall)
            || !TryCompanyAmount(input.Method, input.SubsidiaryC4aOffsetValue, capital.SubsidiaryC4aOffset, true, out var offset)
            || !TryCompanyAmount(input.Method, input.TotalAdjustedCapitalValue, capital.TotalAdjustedCapital, false, out var tac)
            || !TryCompanyAmount(input.Method, input.TaxSensitivityTotalAdjustedCapitalValue, capital.TaxSensitivityTotalAdjustedCapital, false, out var sensitivityTac)
            || !TryCompanyAmount(input.Method, input.TotalAdjustedCapitalExcludingDeferredTaxAssetsValue, capital.TotalAdjustedCapitalExcludingDeferredTaxAssets, false, out var exDtaTac)
            || !ValidNonNegative(input.ExpectedAuthorizedControlLevelRbcValue) || !ValidFinite(input.ExpectedTotalAdjustedCapitalValue)
            || !double.IsFinite(input.Tolerance) || input.Tolerance < 0)
        {
            message = "The projected LR031/LR033 company records need finite primary-security shortfall, subsidiary C-4a offset and TAC amounts, expected ACL RBC and TAC, a non-negative tolerance, and a source with a separate control source.";
            return false;
        }
        company = new LifeProjectionCompanyRecords(R(shortfall), R(offset), R(tac), R(sensitivityTac), R(exDtaTac),
            input.ExpectedAuthorizedControlLevelRbcValue!.Value, input.ExpectedTotalAdjustedCapitalValue!.Value, input.Tolerance);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The projected P/C company records: the subsidiary C-4a offset and the PR033 combined ratio
    /// (losses and loss expenses over premiums earned, plus dividends over premiums earned, plus
    /// other underwriting expenses and write-ins over net written premiums), from the opening
    /// formula inputs scaled or from direct amounts.
    /// </summary>
    private static bool TryResolvePcCompanyRecords(RunModel run, NaicRbcCalculationPackage opening, NaicPcProjectionFormulaInput input,
        out PcProjectionCompanyRecords company, out string message)
    {
        company = default;
        var o = run.NaicPcFormula ?? new NaicPcFormulaInput();
        if (!Enum.IsDefined(input.Method) || !IndependentSources(input.Source, input.ControlSource)
            || !TryCompanyAmount(input.Method, input.SubsidiaryC4aOffsetValue, opening.PropertyCasualtyCapital.SubsidiaryC4aOffset, true, out var offset)
            || !TryCompanyAmount(input.Method, input.PremiumsEarnedValue, o.PremiumsEarned, true, out var earned)
            || !TryCompanyAmount(input.Method, input.LossesIncurredValue, o.LossesIncurred, false, out var losses)
            || !TryCompanyAmount(input.Method, input.LossExpensesIncurredValue, o.LossExpensesIncurred, false, out var lossExpenses)
            || !TryCompanyAmount(input.Method, input.OtherUnderwritingExpensesIncurredValue, o.OtherUnderwritingExpensesIncurred, false, out var otherExpenses)
            || !TryCompanyAmount(input.Method, input.AggregateWriteInsUnderwritingDeductionsValue, o.AggregateWriteInsUnderwritingDeductions, false, out var writeIns)
            || !TryCompanyAmount(input.Method, input.DividendsToPolicyholdersValue, o.DividendsToPolicyholders, false, out var dividends)
            || !TryCompanyAmount(input.Method, input.NetWrittenPremiumsValue, o.NetWrittenPremiums, true, out var written)
            || !ValidNonNegative(input.ExpectedAuthorizedControlLevelRbc) || !ValidFinite(input.ExpectedTotalAdjustedCapital)
            || !double.IsFinite(input.Tolerance) || input.Tolerance < 0)
        {
            message = "The projected PR032/PR033 company records need a finite subsidiary C-4a offset and underwriting amounts (scaled ones need the opening P/C formula inputs), expected ACL RBC and TAC, a non-negative tolerance, and a source with a separate control source.";
            return false;
        }
        var combinedRatio = (earned == 0 ? 0 : (losses + lossExpenses) / earned)
            + (earned == 0 ? 0 : dividends / earned)
            + (written == 0 ? 0 : (otherExpenses + writeIns) / written);
        company = new PcProjectionCompanyRecords(R(offset), Round5Projection(combinedRatio),
            input.ExpectedAuthorizedControlLevelRbc!.Value, input.ExpectedTotalAdjustedCapital!.Value, input.Tolerance);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The projected Health company records: the subsidiary C-4a offset and the XR027 combined
    /// ratio, underwriting deductions over total revenue (which must be positive).
    /// </summary>
    private static bool TryResolveHealthCompanyRecords(RunModel run, NaicRbcCalculationPackage opening, NaicHealthProjectionFormulaInput input,
        out HealthProjectionCompanyRecords company, out string message)
    {
        company = default;
        var o = run.NaicHealthFormula ?? new NaicHealthFormulaInput();
        if (!Enum.IsDefined(input.Method) || !IndependentSources(input.Source, input.ControlSource)
            || !TryCompanyAmount(input.Method, input.SubsidiaryC4aOffsetValue, opening.HealthCapital.SubsidiaryC4aOffset, true, out var offset)
            || !TryCompanyAmount(input.Method, input.TotalRevenueValue, o.TotalRevenue, true, out var revenue) || revenue <= 0
            || !TryCompanyAmount(input.Method, input.UnderwritingDeductionsValue, o.UnderwritingDeductions, true, out var deductions)
            || !ValidNonNegative(input.ExpectedAuthorizedControlLevelRbc) || !ValidFinite(input.ExpectedTotalAdjustedCapital)
            || !double.IsFinite(input.Tolerance) || input.Tolerance < 0)
        {
            message = "The projected XR025/XR027 company records need a finite subsidiary C-4a offset, positive total revenue and underwriting deductions (scaled ones need the opening Health formula inputs), expected ACL RBC and TAC, a non-negative tolerance, and a source with a separate control source.";
            return false;
        }
        company = new HealthProjectionCompanyRecords(R(offset), Round5Projection(deductions / revenue),
            input.ExpectedAuthorizedControlLevelRbc!.Value, input.ExpectedTotalAdjustedCapital!.Value, input.Tolerance);
        message = string.Empty;
        return true;
    }
}
