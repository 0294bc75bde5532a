using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicProjectionEngine
{
    private readonly NaicProjectionStatutoryEngine _statutoryEngine = new();

    /// <summary>
    /// Returns false with a user-facing message on the first failed check. The message is empty
    /// only when every check passes.
    /// </summary>
    private static bool TryValidateOpening(RunModel run, NaicRbcCalculationPackage opening, out NaicRbcFormulaType formulaType, out string message)
    {
        // The out parameter must be set on every path, so LifeFraternal is the value returned when
        // settings are missing.
        formulaType = NaicRbcFormulaType.LifeFraternal;
        var settings = run.NaicRbcSettings;
        if (settings is null)
        {
            message = "NAIC formula settings are missing.";
            return false;
        }

        formulaType = settings.FormulaType;
        var summary = opening.Summary;
        if (summary is null || summary.Status != NaicCalculationStatus.Complete || summary.WholeFormulaStatus != NaicCalculationStatus.Complete)
        {
            message = "The opening annual NAIC calculation must be Complete.";
            return false;
        }
        // Pack ids compare trimmed and case-insensitive, so " abc " matches "ABC". Two null ids
        // also match here, but the check on the current table below then fails because the
        // selected id is empty.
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
        // The normalized hashes are written back into the audit object, so the caller sees them
        // after this call even if validation fails.
        audit.ExpectedFactorTableSha256 = NaicFactorPackIntegrity.NormalizeSha256(audit.ExpectedFactorTableSha256);
        audit.ActualFactorTableSha256 = NaicFactorPackIntegrity.NormalizeSha256(audit.ActualFactorTableSha256);
        var selectedPackId = settings.FactorPackId?.Trim() ?? string.Empty;

        // Only rows whose trimmed pack id matches the selection count toward the fingerprint. A
        // null row id becomes empty and never matches, because an empty selection is rejected
        // below.
        var currentAssets = (run.NaicAssetFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentFormula = (run.NaicFormulaFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentPc = (run.NaicPcFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentHealth = (run.NaicHealthFactors ?? []).Where(x => SameFactorPack(x.FactorPackId, selectedPackId)).ToList();
        var currentFingerprint = NaicFactorPackIntegrity.ComputeSha256(currentAssets, currentFormula, currentPc, currentHealth);
        var currentFactorCount = currentAssets.Count + currentFormula.Count + currentPc.Count + currentHealth.Count;
        // Both audit hashes must be 64 hex characters and equal to each other. They must also
        // equal a fingerprint recomputed from the run's current factor rows, so editing any
        // selected factor row after the audit makes this false. A selection with no rows fails
        // too.
        var currentTableVerified = selectedPackId.Length > 0
            && currentFactorCount > 0
            && ValidSha256(audit.ExpectedFactorTableSha256)
            && ValidSha256(audit.ActualFactorTableSha256)
            && string.Equals(audit.ExpectedFactorTableSha256, audit.ActualFactorTableSha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(audit.ActualFactorTableSha256, currentFingerprint, StringComparison.OrdinalIgnoreCase);
        // Every audit flag must pass, and the resolved pack id must be the selected one. An
        // approved audit of a different pack is rejected.
        if (audit.Status != NaicFactorPackStatus.Approved || !audit.IntegrityPassed || !audit.EffectiveDatePassed || !audit.ApprovalPassed || !currentTableVerified || !string.Equals(audit.ResolvedFactorPackId?.Trim(), selectedPackId, StringComparison.OrdinalIgnoreCase))
        {
            message = "The opening NAIC factor table must be approved, in effect at the valuation date, pass its integrity check (SHA-256 fingerprint of the current selected factor table) and be the same table as the one selected for the projection.";
            return false;
        }

        // The bridge must be built for the same formula family as the settings, not merely
        // Complete.
        if (opening.StatutoryBalanceSheet?.Status != NaicCalculationStatus.Complete || opening.TacBridge?.Status != NaicCalculationStatus.Complete || opening.TacBridge.FormulaType != formulaType)
        {
            message = "The opening statutory balance sheet and formula-specific TAC bridge must be Complete.";
            return false;
        }
        // The TAC minus ACL difference is checked separately because subtracting two finite values
        // can overflow. For example, 1e308 - (-1e308) is infinity.
        bool openingFinite = AllFinite(summary.RbcAfterCovarianceBeforeOperationalRisk, summary.GrossOperationalRisk, summary.NetOperationalRisk,
                summary.TotalRbcAfterCovariance, summary.AuthorizedControlLevelRbc, summary.TotalAdjustedCapital,
                summary.TaxSensitivityAuthorizedControlLevelRbc, summary.TaxSensitivityTotalAdjustedCapital, summary.TotalAdjustedCapitalExcludingDeferredTaxAssets,
                summary.TotalAdjustedCapital - summary.AuthorizedControlLevelRbc)
            && NullableFinite(summary.TotalAdjustedCapitalRatio) && NullableFinite(summary.TaxSensitivityTotalAdjustedCapitalRatio) && NullableFinite(summary.ExDtaAuthorizedControlLevelRatio);
        // Each family checks its own capital object, components and capital lines. The other
        // families' objects are ignored. An unknown formula type always fails through the default
        // arm.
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
        if (!openingFinite)
        {
            message = "The opening formula-family components, capital lines and independent controls must be Complete.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// True only when there is exactly one valid row for each defined enum value. With a 5-value
    /// enum, 5 rows containing a duplicate key form 4 groups and fail. A missing value, an
    /// undefined key or a sixth row also fails. A null source counts as no rows.
    /// </summary>
    private static bool CompleteUnique<T, TEnum>(IEnumerable<T> source, Func<T, TEnum> key, Func<T, bool> valid)
        where TEnum : struct, Enum
    {
        var rows = source?.ToList() ?? [];
        var values = Enum.GetValues<TEnum>();
        return rows.Count == values.Length
            && rows.All(x => Enum.IsDefined(key(x)) && valid(x))
            && rows.GroupBy(key).Count() == values.Length;
    }

    private static bool AllFinite(params double[] values) => values.All(double.IsFinite);
    private static bool NullableFinite(double? value) => !value.HasValue || double.IsFinite(value.Value);
    private static bool SameFactorPack(string factorPackId, string selectedPackId) => string.Equals((factorPackId ?? string.Empty).Trim(), selectedPackId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A SHA-256 digest is 32 bytes, written as 64 hex characters. Either letter case passes.
    /// </summary>
    private static bool ValidSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Every constant defaults to zero when it is not supplied.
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
}
