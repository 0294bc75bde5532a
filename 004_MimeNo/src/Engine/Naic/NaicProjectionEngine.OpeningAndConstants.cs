/*
 * Checks an opening annual NAIC RBC calculation package before a projection, and reads the formula
 * constants and company records that the projection uses. TryValidateOpening runs its checks in a
 * fixed order: settings, summary status, formula identity, the factor-table audit against a
 * freshly computed SHA-256 of the selected pack's rows, the balance sheet and TAC bridge, and then
 * finite and complete figures for the formula family. The first failed check sets the message and
 * returns false. The constant readers take enabled rows of the selected pack and map a key list
 * onto ProjectionFormulaConstants by position. The company-record resolvers get each amount
 * through TryCompanyAmount, which either scales an opening figure or takes a value as entered.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    /// <summary>
    /// Created along with each engine instance and held by it for that instance's lifetime.
    /// </summary>
    private readonly NaicProjectionStatutoryEngine _statutoryEngine = new();

    /// <summary>
    /// Returns true with an empty message only when every check below passes. On failure the
    /// message names the first check that failed, and formulaType holds the selected settings type
    /// once settings exist.
    /// </summary>
    private static bool TryValidateOpening(RunModel run, NaicRbcCalculationPackage opening, out NaicRbcFormulaType formulaType, out string message)
    {
        // Assigned before the settings check so that the out parameter is set on the earliest
        // return; it is replaced as soon as settings are found.
        formulaType = NaicRbcFormulaType.LifeFraternal;
        var settings = run.NaicRbcSettings;
        if (settings is null)
        {
            message = "NAIC formula settings are missing.";
            return false;
        }

        // Taken from the settings, not from the opening summary, so later failures still report
        // the type the user selected.
        formulaType = settings.FormulaType;
        var summary = opening.Summary;
        // Both the overall status and the whole-formula status must be Complete; a null summary is
        // rejected here.
        if (summary is null || summary.Status != NaicCalculationStatus.Complete || summary.WholeFormulaStatus != NaicCalculationStatus.Complete)
        {
            message = "The opening annual NAIC calculation must be Complete.";
            return false;
        }
        // Pack ids are trimmed and compared case-insensitively. Two null ids count as equal here,
        // but an empty selected pack is rejected later by the currentTableVerified check.
        if (summary.FormulaType != formulaType || summary.FormulaYear != settings.FormulaYear || !string.Equals(summary.FactorPackId?.Trim(), settings.FactorPackId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            message = "Opening formula type, formula year and factor pack must exactly match the selected NAIC settings.";
            return false;
        }

        var audit = opening.FactorPackAudit;
        if (audit is null)
        {
            message = "The check of the opening NAIC factor table is missing.";
            return false;
        }
        // The normalized hashes are written back into the audit object, so this validation changes
        // the caller's opening package even when it fails afterwards.
        audit.ExpectedFactorTableSha256 = NaicFactorPackIntegrity.NormalizeSha256(audit.ExpectedFactorTableSha256);
        audit.ActualFactorTableSha256 = NaicFactorPackIntegrity.NormalizeSha256(audit.ActualFactorTableSha256);
        // Trimmed once here because SameFactorPack trims only the row side and compares against
        // this value as given.
        var selectedPackId = settings.FactorPackId?.Trim() ?? string.Empty;

        // All four factor families of the selected pack go into the fingerprint regardless of
        // Enabled. The constant readers further down use only enabled rows.
        var currentAssets = (run.NaicAssetFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentFormula = (run.NaicFormulaFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentPc = (run.NaicPcFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentHealth = (run.NaicHealthFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentFingerprint = NaicFactorPackIntegrity.ComputeSha256(currentAssets, currentFormula, currentPc, currentHealth);
        // A total of zero means the selected pack has no rows in any family, which fails the
        // verification below.
        var currentFactorCount = currentAssets.Count + currentFormula.Count + currentPc.Count + currentHealth.Count;
        // All six conditions must hold: a non-empty pack id, at least one row, two well-formed
        // stored hashes, the expected and actual hashes equal to each other, and the actual hash
        // equal to the one just computed. If a pack row is edited after the audit, the recomputed
        // fingerprint differs and this becomes false.
        var currentTableVerified = selectedPackId.Length > 0
            && currentFactorCount > 0
            && ValidSha256(audit.ExpectedFactorTableSha256)
            && ValidSha256(audit.ActualFactorTableSha256)
            && string.Equals(audit.ExpectedFactorTableSha256, audit.ActualFactorTableSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(audit.ActualFactorTableSha256, currentFingerprint, StringComparison.OrdinalIgnoreCase);
        // Beyond the table fingerprint, the audit must also be Approved, pass its three flags, and
        // have resolved to the same trimmed pack id that was selected.
        if (audit.Status != NaicFactorPackStatus.Approved || !audit.IntegrityPassed || !audit.EffectiveDatePassed || !audit.ApprovalPassed || !currentTableVerified || !string.Equals(audit.ResolvedFactorPackId?.Trim(), selectedPackId, StringComparison.OrdinalIgnoreCase))
        {
            message = "The opening NAIC factor table must be approved, in effect at the valuation date, pass its integrity check (SHA-256 fingerprint of the current selected factor table) and be the same table as the one selected for the projection.";
            return false;
        }

        // A missing balance sheet or bridge gives a null status, which is not Complete.
        // Short-circuiting ensures TacBridge is non-null before its FormulaType is read.
        if (opening.StatutoryBalanceSheet?.Status != NaicCalculationStatus.Complete || opening.TacBridge?.Status != NaicCalculationStatus.Complete || opening.TacBridge.FormulaType != formulaType)
        {
            message = "The opening statutory balance sheet and formula-specific TAC bridge must be Complete.";
            return false;
        }
        // Also includes TAC minus ACL, so two finite values whose difference overflows (for
        // example 1e308 and -1e308) are still rejected. A null ratio is accepted; only a
        // non-finite one fails.
        bool openingFinite = AllFinite(summary.RbcAfterCovarianceBeforeOperationalRisk, summary.GrossOperationalRisk, summary.NetOperationalRisk,
                summary.TotalRbcAfterCovariance, summary.AuthorizedControlLevelRbc, summary.TotalAdjustedCapital,
                summary.TaxSensitivityAuthorizedControlLevelRbc, summary.TaxSensitivityTotalAdjustedCapital, summary.TotalAdjustedCapitalExcludingDeferredTaxAssets,
                summary.TotalAdjustedCapital - summary.AuthorizedControlLevelRbc)
            && NullableFinite(summary.TotalAdjustedCapitalRatio) && NullableFinite(summary.TaxSensitivityTotalAdjustedCapitalRatio) && NullableFinite(summary.ExDtaAuthorizedControlLevelRatio);
        // Picks the figures of the selected formula family, with every object status checked
        // before its fields are read. A formula type outside the three handled values makes the
        // opening invalid.
        openingFinite = openingFinite && formulaType switch
        {
            NaicRbcFormulaType.LifeFraternal => opening.Capital?.Status == NaicCalculationStatus.Complete
                && opening.ActionLevel?.Status == NaicCalculationStatus.Complete
                && AllFinite(opening.Capital.RbcAfterCovarianceBeforeOperationalRisk, opening.Capital.GrossOperationalRisk, opening.Capital.NetOperationalRisk,
                    opening.Capital.PrimarySecurityShortfallAdjustment, opening.Capital.TotalRbcAfterCovariance, opening.Capital.AuthorizedControlLevelRbc,
                    opening.Capital.TotalAdjustedCapital, opening.Capital.TaxSensitivityAuthorizedControlLevelRbc, opening.Capital.TaxSensitivityTotalAdjustedCapital,
                    opening.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssets, opening.Capital.TotalAdjustedCapital - opening.Capital.AuthorizedControlLevelRbc,
                    opening.ActionLevel.TotalAdjustedCapital, opening.ActionLevel.AuthorizedControlLevelRbc)
                && NullableFinite(opening.ActionLevel.TotalAdjustedCapitalRatio)
                && NullableFinite(opening.ActionLevel.TaxSensitivityTotalAdjustedCapitalRatio)
                && NullableFinite(opening.Capital.TotalAdjustedCapitalExcludingDeferredTaxAssetsRatio)
                && CompleteUnique(opening.Components, x => x.RiskComponent, x => x.Passed && double.IsFinite(x.PreTaxAmount) && double.IsFinite(x.TaxEffect) && double.IsFinite(x.PostTaxAmount))
                && CompleteUnique(opening.CapitalLines, x => x.LineType, x => x.Status == NaicCalculationStatus.Complete && x.Amount.HasValue && double.IsFinite(x.Amount.Value)),
            NaicRbcFormulaType.PropertyCasualty => opening.PropertyCasualtyCapital?.Status == NaicCalculationStatus.Complete
                && AllFinite(summary.PcR0, summary.PcR1, summary.PcR2, summary.PcR3, summary.PcR4, summary.PcR5, summary.PcRcat, summary.PcCombinedRatio,
                    opening.PropertyCasualtyCapital.RbcAfterCovarianceBeforeOperationalRisk, opening.PropertyCasualtyCapital.GrossOperationalRisk, opening.PropertyCasualtyCapital.NetOperationalRisk,
                    opening.PropertyCasualtyCapital.AuthorizedControlLevelRbc, opening.PropertyCasualtyCapital.TotalAdjustedCapital, opening.PropertyCasualtyCapital.SensitivityTotalAdjustedCapital,
                    opening.PropertyCasualtyCapital.TotalAdjustedCapitalExcludingDeferredTaxAssets, opening.PropertyCasualtyCapital.CombinedRatio)
                && NullableFinite(opening.PropertyCasualtyCapital.TotalAdjustedCapitalRatio)
                && NullableFinite(opening.PropertyCasualtyCapital.SensitivityCapitalRatio)
                && NullableFinite(opening.PropertyCasualtyCapital.ExDtaCapitalRatio)
                && CompleteUnique(opening.PropertyCasualtyComponents, x => x.RiskComponent, x => x.Passed && double.IsFinite(x.Amount))
                && CompleteUnique(opening.PropertyCasualtyCapitalLines, x => x.LineType, x => x.Status == NaicCalculationStatus.Complete && x.Amount.HasValue && double.IsFinite(x.Amount.Value)),
            NaicRbcFormulaType.Health => opening.HealthCapital?.Status == NaicCalculationStatus.Complete
                && AllFinite(summary.HealthH0, summary.HealthH1, summary.HealthH2, summary.HealthH3, summary.HealthH4, summary.HealthCombinedRatio,
                    opening.HealthCapital.RbcAfterCovarianceBeforeOperationalRisk, opening.HealthCapital.GrossOperationalRisk, opening.HealthCapital.NetOperationalRisk,
                    opening.HealthCapital.AuthorizedControlLevelRbc, opening.HealthCapital.TotalAdjustedCapital, opening.HealthCapital.SensitivityTotalAdjustedCapital,
                    opening.HealthCapital.TotalAdjustedCapitalExcludingDeferredTaxAssets, opening.HealthCapital.CombinedRatio)
                && NullableFinite(opening.HealthCapital.TotalAdjustedCapitalRatio)
                && NullableFinite(opening.HealthCapital.SensitivityCapitalRatio)
                && NullableFinite(opening.HealthCapital.ExDtaCapitalRatio)
                && CompleteUnique(opening.HealthComponents, x => x.RiskComponent, x => x.Passed && double.IsFinite(x.Amount))
                && CompleteUnique(opening.HealthCapitalLines, x => x.LineType, x => x.Status == NaicCalculationStatus.Complete && x.Amount.HasValue && double.IsFinite(x.Amount.Value)),
            _ => false
        };
        // Also reached for an undefined formula type, because the default arm yields false.
        if (!openingFinite)
        {
            message = "The opening formula-family components, capital lines and independent controls must be Complete.";
            return false;
        }
        // Cleared only on success, so callers can use an empty message as the success signal.
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// True when the rows cover every member of the enum exactly once and each row is valid. A null
    /// source counts as no rows. Example: for a three-member enum, rows keyed A, A, B have the
    /// right count but only two groups, so the result is false.
    /// </summary>
    private static bool CompleteUnique<T, TEnum>(IEnumerable<T> source, Func<T, TEnum> key, Func<T, bool> valid)
        where TEnum : struct, Enum
    {
        // Materialized once so the count, the All pass and the GroupBy pass all see the same rows.
        var rows = source?.ToList() ?? [];
        var values = Enum.GetValues<TEnum>();
        // Matching the row count to the number of members, and also the group count, rules out
        // both missing and duplicate keys.
        return rows.Count == values.Length
            && rows.All(x => Enum.IsDefined(key(x)) && valid(x))
            && rows.GroupBy(key).Count() == values.Length;
    }

    /// <summary>
    /// An empty argument list gives true.
    /// </summary>
    private static bool AllFinite(params double[] values) => values.All(double.IsFinite);
    /// <summary>
    /// Null counts as acceptable; only a present NaN or infinity fails.
    /// </summary>
    private static bool NullableFinite(double? value) => !value.HasValue || double.IsFinite(value.Value);
    /// <summary>
    /// A null row pack id is treated as empty and trimmed. The selected id is used untrimmed, so
    /// callers pass it already trimmed.
    /// </summary>
    private static bool SameFactorPack(string factorPackId, string selectedPackId) => string.Equals((factorPackId ?? string.Empty).Trim(), selectedPackId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Requires exactly 64 hexadecimal characters in either case, which is the length of a hex
    /// SHA-256 digest.
    /// </summary>
    private static bool ValidSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Every field defaults to zero. TryFormulaConstants fills the fields by position, so their
    /// order must match each caller's key list.
    /// </summary>
    private sealed record ProjectionFormulaConstants(
        double OperationalRisk = 0, double AclMultiplier = 0, double Mcl = 0, double Ral = 0, double Cal = 0,
        double TrendLower = 0, double TrendUpper = 0, double CombinedRatioTrigger = 0, double DividendCredit = 0, double CapitalNoteLimit = 0);

    private readonly partial record struct ProjectedTacBridge(
        double TotalAdjustedCapital,
        double SensitivityTotalAdjustedCapital,
        double TotalAdjustedCapitalExcludingDeferredTaxAssets,
        double CapitalAndSurplusContribution,
        double OtherAdjustmentsContribution,
        double RoundingContribution);

    /// <summary>
    /// One required constant of the selected pack: exactly one row of the key, with a finite value
    /// and a source.
    /// </summary>
    private static bool TryRequiredNumeric(IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factors, string key, out double value)
    {
        // Left at zero whenever the method returns false.
        value = 0;
        // Fails when the key is absent, has two or more rows, has a non-finite factor, or lacks a
        // source. A duplicated key is never resolved by picking one of its rows.
        if (!factors.TryGetValue(key, out var rows) || rows.Count != 1 || !double.IsFinite(rows[0].Factor) || string.IsNullOrWhiteSpace(rows[0].Source)) return false;
        value = rows[0].Factor;
        return true;
    }

    /// <summary>
    /// The PR029-PR034 constants of the selected P/C factor pack.
    /// </summary>
    private static bool TryPcProjectionConstants(RunModel run, out ProjectionFormulaConstants constants, out string message)
    {
        // A missing settings object or pack id gives an empty pack, which matches only rows whose
        // pack id is empty after trimming.
        var pack = (run.NaicRbcSettings?.FactorPackId ?? string.Empty).Trim();
        // Unlike the fingerprint in TryValidateOpening, disabled rows are dropped here, so a
        // disabled duplicate does not count against a key.
        var rows = (run.NaicPcFactors ?? []).Where(x => x.Enabled && SameFactorPack(x.FactorPackId, pack))
            .Select(x => (x.FactorKey, x.Factor, x.Source));
        // These ten keys line up in order with OperationalRisk, AclMultiplier, Mcl, Ral, Cal,
        // TrendLower, TrendUpper, CombinedRatioTrigger, DividendCredit and CapitalNoteLimit.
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
        // Filtered the same way as the P/C rows: enabled only, and in the selected trimmed pack.
        var rows = (run.NaicHealthFactors ?? []).Where(x => x.Enabled && SameFactorPack(x.FactorPackId, pack))
            .Select(x => (x.FactorKey, x.Factor, x.Source));
        // Nine keys fill the first nine fields, so CapitalNoteLimit remains zero.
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
        // Failing calls return this all-zero record.
        constants = new ProjectionFormulaConstants();
        // Keys are trimmed and grouped case-insensitively, so two rows whose keys differ only in
        // case or surrounding spaces fall into one group and make that key count as duplicated. A
        // null key becomes an empty key.
        var byKey = rows.GroupBy(x => (x.Key ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        // A fixed ten-slot buffer, one slot per record field. Slots past the end of the key list
        // stay zero.
        var values = new double[10];
        var missing = new List<string>();
        // Checks every key before returning, so the message can list every problem at once rather
        // than only the first one.
        for (var i = 0; i < keys.Length; i++)
        {
            // A key is accepted only with exactly one matching row, a finite factor and a
            // non-blank source; anything else adds it to the missing list.
            if (byKey.TryGetValue(keys[i], out var matches) && matches.Count == 1 && double.IsFinite(matches[0].Factor) && !string.IsNullOrWhiteSpace(matches[0].Source))
                values[i] = matches[0].Factor;
            else
                missing.Add(keys[i]);
        }
        if (missing.Count > 0)
        {
            // The pages text names the formula pages in the message, and the missing keys are
            // listed in key-list order.
            message = $"The selected NAIC factor table must contain one sourced {pages} constant for each of: {string.Join(", ", missing)}.";
            return false;
        }
        // Positional mapping, so values[i] becomes the i-th field of the record.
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
        // Stays at zero on any failure.
        amount = 0;
        // The opening figure is checked only for ScaleOpening; for other methods it is ignored and
        // may be null.
        if (!ValidFinite(value) || (method == NaicProjectionMethod.ScaleOpening && !ValidFinite(opening))) return false;
        // Example: with ScaleOpening, an opening of 200 and a value of 1.05 give 210. With any
        // other method, a value of 210 is used as it is.
        amount = method == NaicProjectionMethod.ScaleOpening ? opening!.Value * value!.Value : value!.Value;
        // Rechecked because a product of two finite values can overflow, for example 1e200 times
        // 1e200. Zero passes the non-negative rule.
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
        // Returned as the default on failure.
        company = default;
        // Dereferenced without a null check, so this relies on TryValidateOpening having already
        // accepted a Life opening with a Complete Capital object.
        var capital = opening.Capital;
        // Short-circuit evaluation stops at the first failure, and the single message does not say
        // which check failed. Shortfall and C-4a offset must be non-negative, while the three TAC
        // figures may be negative.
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
        // The five projected amounts pass through R, while the expected ACL, expected TAC and
        // tolerance are stored as entered.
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
        // Set to the default on failure.
        company = default;
        // A missing P/C formula input is replaced by a new default object so the reads below do
        // not throw. Whether scaling then passes depends on that object's field values.
        var o = run.NaicPcFormula ?? new NaicPcFormulaInput();
        // Relies on an accepted P/C opening for PropertyCasualtyCapital. Premiums earned, net
        // written premiums and the offset must be non-negative; losses, expenses, write-ins and
        // dividends may be negative.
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
        // Each term is zero when its denominator is zero, which avoids division by zero. Example:
        // earned 1000, losses 600, loss expenses 100, dividends 20, written 1200, other expenses
        // 300 and write-ins 0 give 0.7 + 0.02 + 0.25 = 0.97.
        var combinedRatio = (earned == 0 ? 0 : (losses + lossExpenses) / earned)
            + (earned == 0 ? 0 : dividends / earned)
            + (written == 0 ? 0 : (otherExpenses + writeIns) / written);
        // The combined ratio is stored after Round5Projection, and the offset after R.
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
        // Set to the default on failure.
        company = default;
        // As for P/C, a missing Health formula input is replaced by a default object instead of
        // failing outright.
        var o = run.NaicHealthFormula ?? new NaicHealthFormulaInput();
        // Revenue must be strictly positive, so the ratio below never divides by zero. Deductions
        // and the offset must not be negative.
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
        // Example: deductions of 850 over revenue of 1000 give a ratio of 0.85 before
        // Round5Projection is applied.
        company = new HealthProjectionCompanyRecords(R(offset), Round5Projection(deductions / revenue),
            input.ExpectedAuthorizedControlLevelRbc!.Value, input.ExpectedTotalAdjustedCapital!.Value, input.Tolerance);
        message = string.Empty;
        return true;
    }
}
