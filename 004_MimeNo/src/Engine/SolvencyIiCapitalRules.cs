using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Solvency-II-specific capital calculations (Directive 2009/138/EC) that sit on top of the SCR aggregation: the transitional
/// deduction from technical provisions (Art 308d), the matching-adjustment rate, the reference-undertaking SCR for the risk
/// margin, the MCR and the own-funds tiering. All driven by named scalar parameters supplied for the run's regime.
/// </summary>
public static class SolvencyIiCapitalRules
{
    public const string RiskMarginUseCalculatedScrScalar = "RiskMarginUseCalculatedScr";
    public const string RiskMarginCounterpartyShareScalar = "RiskMarginCounterpartyShare";

    /// <summary>Run-off horizon used in the quantified risk margin [Solvency II risk margin: 100 years].</summary>
    public const int RiskMarginFullRunoffYears = 100;

    // ALVIRIO-xii: MCR scalar inputs (Commission Delegated Regulation (EU) 2015/35 Art 248-258 and Art 129(1)): the life
    // segment's amounts and the absolute floor (Directive Art 129(1)(d); the PRA supplies its own amounts).
    public const string McrLifeGuaranteedBenefitsTpScalar = "McrLifeGuaranteedBenefitsTp";
    public const string McrLifeFutureDiscretionaryBenefitsTpScalar = "McrLifeFutureDiscretionaryBenefitsTp";
    public const string McrLifeIndexAndUnitLinkedTpScalar = "McrLifeIndexAndUnitLinkedTp";
    public const string McrLifeOtherTpScalar = "McrLifeOtherTp";
    public const string McrLifeCapitalAtRiskScalar = "McrLifeCapitalAtRisk";
    public const string McrAbsoluteFloorScalar = "McrAbsoluteFloor";

    // ALVIRIO-xii: the non-life segment rows — OtherScrInputs with this module ("MCR") and group ("Non-life"), the Item carrying the segment
    // name and recognised Annex XIX row (case-insensitive), the Field one of TechnicalProvisions / WrittenPremiums /
    // TechnicalProvisionFactor / PremiumFactor. The factors take the segment's Annex XIX defaults when not supplied, or the highest
    // 18.6% / 15.9% when the segment is not recognised.
    public const string McrModule = "MCR";
    public const string McrNonLifeGroup = "Non-life";
    public const string McrTechnicalProvisionsField = "TechnicalProvisions";
    public const string McrWrittenPremiumsField = "WrittenPremiums";
    public const string McrTechnicalProvisionFactorField = "TechnicalProvisionFactor";
    public const string McrPremiumFactorField = "PremiumFactor";

    // ALVIRIO-xiii: own-funds tiers (Delegated Regulation Art 82-84; Directive Art 91). Restricted tier 1 above its limit is
    // counted with tier 2, and OwnFundsTier1Unrestricted is optional — when not supplied it is derived
    // as own funds − tier 1 restricted − tier 2 − tier 3, and a supplied total gives a reconciliation warning instead.
    // Tiering scalars are optional everywhere: when none of them is supplied the tiering (and its metrics / report section)
    // is omitted and own funds are used before tiering limits.
    public const string Tier1UnrestrictedScalar = "OwnFundsTier1Unrestricted";
    public const string Tier1RestrictedScalar = "OwnFundsTier1Restricted";
    public const string Tier2Scalar = "OwnFundsTier2";
    public const string Tier3Scalar = "OwnFundsTier3";

    // ALVIRIO-xiv: the LAC DT recoverability cap and the Art 308d transitional deduction, both supplied amounts.
    public const string LacDtRecoverabilityCapScalar = "LacDtRecoverabilityCap";
    public const string TransitionalTechnicalProvisionsScalar = "TransitionalTechnicalProvisionsDeduction";
    /// <summary>End of the Art 308d transitional period.</summary>
    public static readonly DateTime TransitionalPeriodEnd = new(2032, 1, 1);

    /// <summary>
    /// A parameter only matches for the run's own regime, and names are compared
    /// case-insensitively. If a name appears more than once, the first match wins. Null means the
    /// parameter was not supplied, which callers keep apart from 0.
    /// </summary>
    public static double? OptionalScalar(RunModel run, string name) =>
        run.ScalarParameters.FirstOrDefault(p => p.Regime == run.Regime && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// ALVIRIO-x + ALVIRIO-ix + ALVIRIO-iv(TP): applied during summary calculation. The transitional deduction from technical provisions
    /// (Art 308d), the MCR, and the own-funds tiering (Art 82-84 Delegated Regulation) applied to the computed totals.
    /// Edits the package summary in place.
    /// </summary>
    internal static void ApplyToPackage(RunModel run, CalculationPackage package)
    {
        var summary = package.Summary;
        // The transitional deduction is capped at the calculated BEL + risk margin.
        summary.TransitionalTechnicalProvisionsDeduction =
            TransitionalTechnicalProvisionsDeduction(run, summary.BestEstimateLiabilities + summary.RiskMargin);

        // The MCR needs the final total SCR, because it sets the corridor.
        var mcr = CalculateMcr(run, summary.TotalScr);
        package.MinimumCapitalRequirement = mcr;
        // When the MCR is not calculated, the summary holds null rather than 0. This keeps the
        // dashboard showing "Not calculated" and the MCR ratio N/A.
        summary.MinimumCapitalRequirement = mcr.Calculated ? mcr.Mcr : null;
        summary.LinearMcr = mcr.Calculated ? mcr.LinearMcr : null;
        summary.McrStatus = mcr.Status;

        // Tiering runs after the MCR, because eligibility against the MCR depends on it. A null
        // MCR (not calculated) skips the MCR limits.
        var tiering = ApplyTiering(run, summary.OwnFundsProxy, summary.TotalScr, summary.MinimumCapitalRequirement);
        package.OwnFundsTiering = tiering;
        summary.OwnFundsTieringApplied = tiering.Applied;
        summary.EligibleOwnFundsScr = tiering.EligibleOwnFundsScr;
        summary.EligibleOwnFundsMcr = tiering.EligibleOwnFundsMcr;
        summary.OwnFundsTieringStatus = tiering.Status;
    }

    /// <summary>Dashboard metrics for these capital rules — the transitional deduction, the MCR, own-funds tiering.</summary>
    public static IEnumerable<DashboardMetric> DashboardMetrics(CalculationSummary s)
    {
        // This metric is shown only when a positive deduction is applied.
        if (s.TransitionalTechnicalProvisionsDeduction > 0)
            yield return new DashboardMetric
            {
                Label = "Transitional deduction from technical provisions",
                Amount = s.TransitionalTechnicalProvisionsDeduction,
                Note = "Directive Art 308d: supplied amount deducted from technical provisions (included in total liabilities); the SCR is not recalculated.",
            };
        yield return new DashboardMetric { Label = "Minimum capital requirement (MCR)", Amount = s.MinimumCapitalRequirement ?? 0, DisplayOverride = s.MinimumCapitalRequirement is null ? "Not calculated" : string.Empty, Note = s.McrStatus };
        yield return new DashboardMetric { Label = "MCR ratio", Amount = s.McrRatio ?? 0, Format = "P1", DisplayOverride = s.McrRatio is null ? "N/A" : string.Empty, Note = s.OwnFundsTieringApplied ? "Eligible own funds for the MCR ÷ MCR" : "Own funds (before tiering limits) ÷ MCR" };
        // The eligible own-funds metrics are emitted only when tiering inputs exist. Otherwise the
        // summary eligible values are just own funds.
        if (!s.OwnFundsTieringApplied) yield break;
        yield return new DashboardMetric { Label = "Eligible own funds (SCR)", Amount = s.EligibleOwnFundsScr, Note = "Delegated Regulation Art 82: tier 1 + tier 2 and tier 3 within the limits. " + s.OwnFundsTieringStatus };
        yield return new DashboardMetric { Label = "Solvency ratio on eligible own funds", Amount = s.EligibleOwnFundsSolvencyRatio ?? 0, Format = "P1", DisplayOverride = s.EligibleOwnFundsSolvencyRatio is null ? "N/A" : string.Empty, Note = "Eligible own funds ÷ SCR" };
    }

    /// <summary>True when <see cref="RiskMarginUseCalculatedScrScalar"/> is at least 0.5 (e.g. 1). When it is blank, true unless
    /// <c>RiskMarginLifeScr0</c> or <c>RiskMarginNonLifeScr0</c> is supplied.</summary>
    public static bool RiskMarginUsesCalculatedScr(RunModel run)
    {
        var explicitFlag = OptionalScalar(run, RiskMarginUseCalculatedScrScalar);
        if (explicitFlag is { } useCalc)
        {
            // A supplied flag is read as a boolean with 0.5 as the threshold. A flag that is
            // present wins over the presence of the Scr0 inputs.
            return useCalc >= 0.5;
        }

        // When the flag is blank, supplying either fixed Scr0 amount switches the risk margin away
        // from the calculated SCR.
        return OptionalScalar(run, "RiskMarginLifeScr0") is null && OptionalScalar(run, "RiskMarginNonLifeScr0") is null;
    }

    public sealed record RiskMarginReference(
        double CounterpartyShare,
        double Counterparty,
        double Life,
        double Health,
        double NonLife,
        double BasicScr,
        double OperationalBase,
        double UnitLinkedAddOn,
        double OperationalRisk,
        double LacTp,
        double Scr,
        double LifeShare);

    /// <summary>The reference undertaking's SCR for the risk margin: the Basic SCR over counterparty, life, health and non-life
    /// underwriting risk, plus the operational risk, less LAC TP, with the life-and-health share of the underwriting risk.</summary>
    public static RiskMarginReference ReferenceUndertakingScr(RunModel run, CalculationSummary summary, OperationalRiskInvestigation operational)
    {
        // When the counterparty share is not supplied, the full counterparty SCR is used. A
        // supplied share is clamped to 0..1.
        var counterpartyShare = Math.Clamp(OptionalScalar(run, RiskMarginCounterpartyShareScalar) ?? 1.0, 0.0, 1.0);
        var counterparty = summary.CounterpartyScr * counterpartyShare;
        double[] moduleScrs = [counterparty, summary.LifeUwScr, summary.HealthUwScr, summary.NonLifeUwScr];
        // These are index positions into the basic correlation matrix. Market (0) and intangible
        // (5) are left out, so only counterparty, life, health and non-life enter the reference
        // undertaking's Basic SCR.
        int[] modules = [1, 2, 3, 4]; // 0 Market … 5 Intangible, as in the engine's basic-SCR aggregation
        var correlation = SolvencyCalculationEngine.BasicCorrelationMatrix(run);
        double variance = 0;
        for (var i = 0; i < moduleScrs.Length; i++)
            for (var j = 0; j < moduleScrs.Length; j++)
                variance += correlation[modules[i], modules[j]] * moduleScrs[i] * moduleScrs[j];
        // Rounding or a matrix that is not positive semi-definite can push the variance slightly
        // negative. Flooring it at 0 keeps Sqrt from returning NaN.
        var basicScr = Math.Sqrt(Math.Max(0, variance));
        // The base operational amount is capped at 30% of the reference Basic SCR. The unit-linked
        // expense add-on is added after the cap and is not limited by it.
        var operationalBase = Math.Min(operational.BaseOperationalAmount, 0.30 * basicScr);
        var operationalRisk = operationalBase + operational.UnitLinkedExpenseAddOn;
        // LAC TP is limited to the pre-adjustment SCR, and that SCR is floored at 0. The
        // adjustment therefore cannot make the reference SCR negative.
        var lacTp = Math.Min(summary.LacTp, Math.Max(0, basicScr + operationalRisk));
        var scr = Math.Max(0, basicScr + operationalRisk - lacTp);
        var underwritingBase = summary.LifeUwScr + summary.HealthUwScr;
        var underwritingTotal = underwritingBase + summary.NonLifeUwScr;
        // When there is no underwriting SCR, the life share defaults to 1, which avoids a division
        // by zero. For example, life 30 + health 10 + non-life 60 gives a share of 40 ÷ 100 = 0.4.
        var lifeShare = underwritingTotal > 1e-12 ? underwritingBase / underwritingTotal : 1.0;
        return new RiskMarginReference(counterpartyShare, counterparty, summary.LifeUwScr, summary.HealthUwScr, summary.NonLifeUwScr, basicScr, operational.BaseOperationalAmount, operational.UnitLinkedExpenseAddOn, operationalRisk, lacTp, scr, lifeShare);
    }

    /// <summary>
    /// ALVIRIO-iv: the Solvency II matching adjustment rate for a liability (Directive 2009/138/EC Art 77b). The supplied
    /// <see cref="LiabilityInput.MatchingAdjustmentBp"/> is in basis points (e.g. 190 for +1.90%); zero when the liability
    /// has no matching adjustment or Solvency II is not enabled for the run (Art 77d requires prior supervisory approval).
    /// </summary>
    public static double MatchingAdjustmentRate(RunModel run, LiabilityInput liability) =>
        SolvencyCalculationEngine.IsSolvencyIiEnabled(run) && liability.MatchingAdjustmentBp is { } bp && bp != 0 && double.IsFinite(bp)
            ? bp / 10000.0
            : 0.0;

    /// <summary>
    /// ALVIRIO-iv: the supplied Art 308d transitional deduction, capped at BEL + risk margin; never negative.
    /// </summary>
    public static double TransitionalTechnicalProvisionsDeduction(RunModel run, double bestEstimatePlusRiskMargin) =>
        Math.Min(Math.Max(0, OptionalScalar(run, TransitionalTechnicalProvisionsScalar) ?? 0), Math.Max(0, bestEstimatePlusRiskMargin));

    /// <summary>Directive Art 308d: the reference value decreases straight-line over the transitional period.</summary>
    public static double TransitionalRunoffFactor(DateTime valuationDate, double elapsedYears)
    {
        // Days are divided by 365.25, so a remaining period is measured in average Julian years.
        // The time of day on the valuation date is dropped.
        var remainingPeriod = (TransitionalPeriodEnd - valuationDate.Date).TotalDays / 365.25;
        // When the valuation date is on or after the end of the period, the factor is 0, which
        // also keeps the division below from going by zero or a negative period.
        if (remainingPeriod <= 1e-9)
            return 0;
        // The factor is (remaining − elapsed) ÷ remaining, clamped to 0..1. For example, 6 years
        // remaining and 1.5 elapsed gives 4.5 ÷ 6 = 0.75. A negative elapsed value counts as 0, so
        // the factor never goes above 1.
        return Math.Clamp((remainingPeriod - Math.Max(0, elapsedYears)) / remainingPeriod, 0, 1);
    }

    // ----- ALVIRIO-xii: MCR (Commission Delegated Regulation (EU) 2015/35 Art 248-258 and Art 129(1)) -----

    /// <summary>The life-segment MCR scalars; when none of them is supplied there is no life segment in the MCR.</summary>
    public static IReadOnlyList<string> McrLifeScalars { get; } =
        [McrLifeGuaranteedBenefitsTpScalar, McrLifeFutureDiscretionaryBenefitsTpScalar, McrLifeIndexAndUnitLinkedTpScalar, McrLifeOtherTpScalar, McrLifeCapitalAtRiskScalar];

    /// <summary>
    /// ALVIRIO-xii: the Minimum Capital Requirement. The linear MCR is the sum of the non-life segment charges (factor × technical
    /// provisions + factor × written premiums) and the life charges; it is kept within 25%-45% of the SCR and is not below the
    /// absolute floor.
    /// </summary>
    public static MinimumCapitalRequirementResult CalculateMcr(RunModel run, double scr)
    {
        var result = new MinimumCapitalRequirementResult { Scr = scr };
        // Any life scalar being present counts as life input, even when its value is zero.
        var hasLifeInputs = McrLifeScalars.Any(name => OptionalScalar(run, name) is not null);
        var nonLifeRows = run.OtherScrInputs
            .Where(x => x.Regime == run.Regime
                && x.Module.Equals(McrModule, StringComparison.OrdinalIgnoreCase)
                && x.Group.Equals(McrNonLifeGroup, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Without any life or non-life input the result stays Calculated = false, and the summary
        // then records null for the MCR.
        if (!hasLifeInputs && nonLifeRows.Count == 0)
        {
            result.Status = $"Not calculated: no minimum capital requirement inputs (scalar parameters \"McrLife…\" or {McrModule} / {McrNonLifeGroup} rows) are supplied.";
            return result;
        }

        var unrecognised = new List<string>();
        var liabilityClasses = false;
        // Rows are grouped by trimmed segment name, ignoring case, and blank names are skipped.
        // Duplicate fields within a segment resolve to the last row.
        foreach (var item in nonLifeRows.Select(x => x.Item.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var index = SolvencyIiStandardParameters.McrSegmentIndex(item);
            // A segment that is not recognised falls back to the highest Annex XIX factors, 18.6%
            // on technical provisions and 15.9% on premiums.
            var defaults = index >= 0 ? SolvencyIiStandardParameters.McrNonLifeSegments[index] : (item, 0.186, 0.159);
            // A segment that is not recognised is reported only when at least one of its two
            // factors comes from the fallback. When both factors are supplied, no warning is
            // given.
            if (index < 0 && (!FieldSupplied(McrTechnicalProvisionFactorField) || !FieldSupplied(McrPremiumFactorField)))
                unrecognised.Add(item);

            double FieldValue(string field, double fallback) =>
                nonLifeRows.LastOrDefault(x => x.Item.Trim().Equals(item, StringComparison.OrdinalIgnoreCase) && x.Field.Equals(field, StringComparison.OrdinalIgnoreCase))?.Value ?? fallback;
            bool FieldSupplied(string field) =>
                nonLifeRows.Any(x => x.Item.Trim().Equals(item, StringComparison.OrdinalIgnoreCase) && x.Field.Equals(field, StringComparison.OrdinalIgnoreCase));

            var row = new McrNonLifeSegmentRow
            {
                Segment = index >= 0 ? defaults.Item1 : item,
                TechnicalProvisions = Math.Max(0, FieldValue(McrTechnicalProvisionsField, 0)),
                WrittenPremiums = Math.Max(0, FieldValue(McrWrittenPremiumsField, 0)),
                TechnicalProvisionFactor = FieldValue(McrTechnicalProvisionFactorField, defaults.Item2),
                PremiumFactor = FieldValue(McrPremiumFactorField, defaults.Item3),
                FactorsOverridden = FieldSupplied(McrTechnicalProvisionFactorField) || FieldSupplied(McrPremiumFactorField),
            };
            row.Charge = row.TechnicalProvisionFactor * row.TechnicalProvisions + row.PremiumFactor * row.WrittenPremiums;
            result.NonLifeSegments.Add(row);
            // A segment with zero volume does not count towards the liability-class floor amount.
            if ((row.TechnicalProvisions > 0d || row.WrittenPremiums > 0d) && SolvencyIiStandardParameters.McrLiabilityClassSegments.Contains(row.Segment))
                liabilityClasses = true;
        }

        result.NonLifeLinear = result.NonLifeSegments.Sum(x => x.Charge);
        result.LifeGuaranteedBenefitsTp = Math.Max(0, OptionalScalar(run, McrLifeGuaranteedBenefitsTpScalar) ?? 0);
        result.LifeFutureDiscretionaryBenefitsTp = Math.Max(0, OptionalScalar(run, McrLifeFutureDiscretionaryBenefitsTpScalar) ?? 0);
        result.LifeIndexAndUnitLinkedTp = Math.Max(0, OptionalScalar(run, McrLifeIndexAndUnitLinkedTpScalar) ?? 0);
        result.LifeOtherTp = Math.Max(0, OptionalScalar(run, McrLifeOtherTpScalar) ?? 0);
        result.LifeCapitalAtRisk = Math.Max(0, OptionalScalar(run, McrLifeCapitalAtRiskScalar) ?? 0);
        // The future discretionary benefits factor is negative, so that term reduces the life
        // linear MCR. The life linear MCR can therefore be negative.
        result.LifeLinear = 0.037 * result.LifeGuaranteedBenefitsTp + -0.052 * result.LifeFutureDiscretionaryBenefitsTp + 0.007 * result.LifeIndexAndUnitLinkedTp + 0.021 * result.LifeOtherTp + 0.0007 * result.LifeCapitalAtRisk;
        result.LinearMcr = result.NonLifeLinear + result.LifeLinear;
        result.CorridorFloor = 0.25 * scr;
        result.CorridorCap = 0.45 * scr;
        // The linear MCR is held between 25% and 45% of the SCR. For example, with an SCR of 100
        // and a linear MCR of 10, the combined MCR is 25; with a linear MCR of 60, it is 45.
        result.CombinedMcr = Math.Min(Math.Max(result.LinearMcr, result.CorridorFloor), result.CorridorCap);

        var life = result.LifeGuaranteedBenefitsTp + result.LifeFutureDiscretionaryBenefitsTp
            + result.LifeIndexAndUnitLinkedTp + result.LifeOtherTp + result.LifeCapitalAtRisk > 0;
        var nonLife = result.NonLifeSegments.Any(x => x.TechnicalProvisions > 0 || x.WrittenPremiums > 0);
        (result.AbsoluteFloor, result.AbsoluteFloorSource) = AbsoluteFloor(run, life, nonLife, liabilityClasses);
        // The absolute floor is applied after the corridor, so it can lift the MCR above 45% of
        // the SCR. When there is no floor (null), only the corridor applies.
        result.Mcr = Math.Max(result.CombinedMcr, result.AbsoluteFloor ?? 0);
        result.Calculated = true;
        result.Status = unrecognised.Count == 0
            ? "Calculated from the supplied minimum capital requirement inputs."
            : $"Calculated; segment(s) not recognised and given the highest Annex XIX factors (18.6% / 15.9%): {string.Join(", ", unrecognised)}.";
        return result;
    }

    /// <summary>
    /// The MCR absolute floor. A supplied <c>McrAbsoluteFloor</c> scalar always applies. Otherwise, for the EU regime only,
    /// the Directive Art 129(1)(d) amounts: EUR 4 million for life, EUR 4 million for non-life with liability classes and
    /// EUR 2.7 million without, added where both apply and converted at the run's EUR exchange rate. Elsewhere (the PRA sets
    /// its own sterling amounts) the floor is not applied unless the scalar is supplied.
    /// </summary>
    private static (double? Amount, string Source) AbsoluteFloor(RunModel run, bool life, bool nonLife, bool liabilityClasses)
    {
        // A supplied floor overrides the regime rules and the amounts derived from the business
        // mix, even for non-EU regimes. A negative value is treated as 0.
        if (OptionalScalar(run, McrAbsoluteFloorScalar) is { } supplied)
            return (Math.Max(0, supplied), $"Scalar parameters: \"{McrAbsoluteFloorScalar}\"");
        if (run.Regime != Regime.EUPostReform)
            return (null, $"Not applied: the absolute floor is not supplied (the PRA sets its own sterling amounts; enter \"{McrAbsoluteFloorScalar}\")");
        // Life and non-life amounts are added together. For example, life plus non-life with
        // liability classes gives 8,000,000 EUR, and non-life alone without liability classes
        // gives 2,700,000 EUR.
        double euros = (life ? 4_000_000d : 0d) + (nonLife ? liabilityClasses ? 4_000_000d : 2_700_000d : 0d);
        if (euros <= 0d)
            return (null, "Not applied: no life or non-life business in the MCR inputs");
        // The floor is dropped rather than applied in euros when no EUR conversion is available.
        if (!FxConverter.TryRate(run, "EUR", run.ReportingCurrency, out var fx))
            return (null, $"Not applied: no EUR to {run.ReportingCurrency} exchange rate for the Directive Art 129(1)(d) euro amounts");
        return (euros * fx, $"Directive Art 129(1)(d): EUR {euros:N0} ({(life && nonLife ? "life and non-life amounts added" : life ? "life amount" : liabilityClasses ? "non-life amount with liability classes" : "non-life amount")}) × EUR exchange rate {fx:0.######}");
    }

    // ----- ALVIRIO-xiii: own-funds tiers (Commission Delegated Regulation (EU) 2015/35 Art 82-84; Directive Art 91) -----

    /// <summary>The own-funds tier scalar names; tiering is applied only when at least one of them is supplied.</summary>
    public static IReadOnlyList<string> TierScalars { get; } =
        [Tier1UnrestrictedScalar, Tier1RestrictedScalar, Tier2Scalar, Tier3Scalar];

    public static bool TieringInputsSupplied(RunModel run) => TierScalars.Any(name => OptionalScalar(run, name) is not null);

    /// <summary>
    /// Own-funds tiering (Art 82-84 Delegated Regulation; Directive Art 91). Restricted tier 1 is eligible up to 20% of total
    /// tier 1 (25% of unrestricted tier 1); the excess is counted with tier 2. Against the SCR: tier 3 ≤ 15% of the SCR and
    /// tier 2 plus tier 3 ≤ 50% of the SCR, with a warning when tier 1 is below 50% of the SCR. Against the MCR: tier 2 ≤ 20%
    /// of the MCR, tier 3 not eligible, with a warning when tier 1 is below 80% of the MCR. The unrestricted tier 1 amount is
    /// the supplied <see cref="Tier1UnrestrictedScalar"/> or, when not supplied, derived as own funds − restricted tier 1 −
    /// tier 2 − tier 3; a supplied amount is reconciled against own funds instead, with a difference raising a warning.
    /// Amounts are taken as given.
    /// </summary>
    public static OwnFundsTieringResult ApplyTiering(RunModel run, double ownFunds, double scr, double? mcr)
    {
        var result = new OwnFundsTieringResult { OwnFunds = ownFunds, Scr = scr, Mcr = mcr };
        if (!TieringInputsSupplied(run))
        {
            result.Status = "Not applied: no own-funds tier amounts are supplied; own funds are used before tiering limits.";
            result.EligibleOwnFundsScr = ownFunds;
            result.EligibleOwnFundsMcr = ownFunds;
            return result;
        }

        result.Applied = true;
        result.Tier1Restricted = Math.Max(0, OptionalScalar(run, Tier1RestrictedScalar) ?? 0);
        result.Tier2 = Math.Max(0, OptionalScalar(run, Tier2Scalar) ?? 0);
        result.Tier3 = Math.Max(0, OptionalScalar(run, Tier3Scalar) ?? 0);
        if (OptionalScalar(run, Tier1UnrestrictedScalar) is { } supplied)
        {
            // A supplied unrestricted tier 1 is taken as given, even when negative. The difference
            // from own funds is only reported as a warning.
            result.Tier1Unrestricted = supplied;
            result.ReconciliationDifference = result.TierTotal - ownFunds;
        }
        else
        {
            result.Tier1UnrestrictedDerived = true;
            // The derived unrestricted tier 1 can go negative when the other tiers exceed own
            // funds.
            result.Tier1Unrestricted = ownFunds - result.Tier1Restricted - result.Tier2 - result.Tier3;
        }

        // Restricted tier 1 up to 20% of total tier 1, i.e. 25% of unrestricted tier 1; the excess is counted with tier 2.
        var tier1Capped = Math.Min(result.Tier1Restricted, 0.25 * Math.Max(0, result.Tier1Unrestricted));
        result.EligibleRestrictedTier1 = tier1Capped;
        result.RestrictedTier1AsTier2 = result.Tier1Restricted - tier1Capped;
        result.Tier1 = result.Tier1Unrestricted + result.EligibleRestrictedTier1;
        result.Tier2WithExcessRestricted = result.Tier2 + result.RestrictedTier1AsTier2;

        // SCR: tier 2 ≤ 50% of SCR (Art 83(1)(a)); tier 3 together with tier 2 ≤ 50% and tier 3 ≤ 15% of the SCR (Art 84(1)(a)).
        var scrAmount = Math.Max(0, scr);
        result.EligibleTier2Scr = Math.Min(result.Tier2WithExcessRestricted, 0.50 * scrAmount);
        // Tier 3 is limited both to 15% of the SCR and to whatever room tier 2 leaves under the
        // 50% combined limit. For example, with an SCR of 100 and eligible tier 2 of 40, tier 3 is
        // capped at min(15, 10) = 10.
        result.EligibleTier3Scr = Math.Min(result.Tier3, Math.Min(0.15 * scrAmount, Math.Max(0, 0.50 * scrAmount - result.EligibleTier2Scr)));
        result.EligibleOwnFundsScr = result.Tier1 + result.EligibleTier2Scr + result.EligibleTier3Scr;
        // A 1e-9 tolerance keeps floating-point rounding from failing a tier 1 test that is
        // exactly met.
        result.Tier1MinimumMetScr = result.Tier1 >= 0.50 * scrAmount - 1e-9;

        // MCR: tier 1 ≥ 80% of MCR (Art 82(2)(a)); tier 2 ≤ 20% of MCR (Art 83(1)(b)); tier 3 not eligible (Art 84(1)(b)).
        if (mcr is { } supportedMcr)
        {
            var mcrAmount = Math.Max(0, supportedMcr);
            result.EligibleTier2Mcr = Math.Min(result.Tier2WithExcessRestricted, 0.20 * mcrAmount);
            result.EligibleOwnFundsMcr = result.Tier1 + result.EligibleTier2Mcr;
            result.Tier1MinimumMetMcr = result.Tier1 >= 0.80 * mcrAmount - 1e-9;
        }
        else
        {
            // Without an MCR, tier 2 and the excess restricted tier 1 count in full, and tier 3 is
            // still left out.
            result.EligibleOwnFundsMcr = result.Tier1 + result.Tier2WithExcessRestricted;
        }

        var caveats = new List<string>();
        if (!result.Tier1MinimumMetScr) caveats.Add("tier 1 is below half of the SCR (Art 82(1)(a))");
        if (mcr is not null && !result.Tier1MinimumMetMcr) caveats.Add("tier 1 is below 80% of the MCR (Art 82(2)(a))");
        if (result.RestrictedTier1AsTier2 > 1e-9) caveats.Add("restricted tier 1 above the 20% limit is counted with tier 2");
        // Differences up to half a cent are treated as rounding and produce no warning.
        if (!result.Tier1UnrestrictedDerived && Math.Abs(result.ReconciliationDifference) > 0.005)
            caveats.Add($"the supplied tiers differ from own funds before tiering by {result.ReconciliationDifference:N2}");
        result.Status = "Applied to the supplied tier amounts" + (caveats.Count == 0 ? "." : ": " + string.Join("; ", caveats) + ".");
        return result;
    }
}
