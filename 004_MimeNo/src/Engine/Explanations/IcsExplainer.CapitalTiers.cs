/*
 * Explains how the ICS capital figures are reached, as a chain of cells on the shared
 * ExplanationBuilder that later formulas refer to by key. Capital resource rows are summed into
 * tiers. Tier limits, applied to a requirement base, then cap Tier 1 Limited and Tier 2, and any
 * transitional capital is added to give eligible capital resources. AddCapitalRatio ends the
 * capital group by relating eligible capital resources to the prescribed capital requirement.
 * AddCapitalReconciliation builds a separate group that walks from the MAV net assets to the same
 * eligible amount. Formulas name "ics.sum.pcr", so that cell must already exist in the builder.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

// K-ICS and TW-ICS: the prescribed capital requirement, the capital resources, the tier limits and the
// capital ratio.
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the capital resources group. When no tier breakdown is available, it shows three
    /// plain inputs. Otherwise it derives every tier total, limit result and eligible amount from
    /// earlier cells, and each derived cell carries the calculation's own value as its result.
    /// </summary>
    private static void AddCapitalTiers(ExplanationBuilder b, IcsCalculationSummary s, ExplanationContext context)
    {
        var run = context.Run;
        var tiering = context.Results.InsuranceCapitalStandard.CapitalTiering;

        b.Group("Capital resources and ratio", "Capital resources by tier, the tier limits relative to the prescribed capital requirement, and the eligible amount compared with the requirement.");

        var crbefore = SummaryCell("CapitalResourcesBeforeTierLimits");
        var crexcl = SummaryCell("CapitalResourcesExcludedByTierLimits");
        var ecr = SummaryCell("EligibleCapitalResources");

        // Resolved resources from the calculation are preferred when there is at least one.
        // Otherwise the run's raw rows are filtered with IsValid, so rows the calculator would
        // reject are never itemised here.
        var resources = context.Results.InsuranceCapitalStandard.ResolvedCapitalResources is { Count: > 0 } resolved
            ? resolved.ToList()
            : run.IcsCapitalResources.Where(IcsCapitalResourcesCalculator.IsValid).ToList();

        // Without rows or without applied tiering, no tier cells are created. The summary figures
        // therefore become inputs rather than derivations, and only the source text differs
        // between the two cases.
        if (resources.Count == 0 || !tiering.Applied)
        {
            var source = resources.Count == 0
                ? "No capital resource row with a name, an ICS capital tier, an amount and a source on the ICS capital resources tab"
                : "Capital resources from the ICS calculation (no breakdown by tier is available for this result)";

            b.Input("ics.sum.crbefore", "Capital resources before tier limits", s.CapitalResourcesBeforeTierLimits, ExplanationFormat.Amount, source, Regulation.Ics.CapitalResources, null, string.Empty, null, crbefore);
            b.Input("ics.sum.crexcluded", "Excluded by the tier limits", s.CapitalResourcesExcludedByTierLimits, ExplanationFormat.Amount, source, Regulation.Ics.CapitalTiering, null, string.Empty, null, crexcl);
            b.Input("ics.sum.ecr", "Eligible capital resources", s.EligibleCapitalResources, ExplanationFormat.Amount, source, Regulation.Ics.CapitalResources, null, string.Empty, null, ecr);
            AddCapitalRatio(b, s);
            return;
        }

        var applyFactor = Math.Abs(1 - 1) >= 1e-12;
        if (applyFactor)
            b.Input("ics.sum.cap.factor", "Local capital-resource multiplier", 1, ExplanationFormat.Factor, "Jurisdiction profile multiplier (run settings)");

        var tierKeys = new List<string>();
        // Each tier gets a cell keyed "ics.sum.tier." plus its TierOrder key. The later formulas
        // use the keys t1u, t1l, t1lp, t2pu and t2npu, so these must match the keys in TierOrder.
        foreach (var (tier, key) in TierOrder)
        {
            var cell = "ics.sum.tier." + key;
            // The tier total comes from the calculation's tiering result, not from summing rows
            // here. The derived cell therefore shows the calculated value next to the formula over
            // the rows.
            var total = TierAmount(tiering, key);
            // Rows are matched on the normalised tier, so a row whose tier text is spelled
            // differently still lands in the tier it normalises to.
            var rows = resources.Where(x => IcsCapitalTiers.Normalize(x.Tier) == tier).ToList();

            // A tier with no rows, or with more than 20, is shown as a single input holding the
            // calculated total. The rows are not itemised, which keeps a large tier to one cell.
            if (rows.Count == 0 || rows.Count > 20)
            {
                tierKeys.Add(b.Input(cell, tier, total, ExplanationFormat.Amount,
                    rows.Count == 0
                        ? "No capital resource of this tier"
                        : "Sum of the " + rows.Count.ToString(Invariant) + " rows of this tier on the ICS capital resources tab (deductions negative)" + (applyFactor ? ", after the local multiplier" : string.Empty),
                    Regulation.Ics.CapitalResources));
                continue;
            }

            var rowKeys = new List<string>();
            // Row cells are keyed by position within the tier. For example, the third Tier 2
            // Paid-Up row becomes "ics.sum.tier.t2pu.2".
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Only the out flag is used here. When it is set, the source text adds which tier
                // the row was read as.
                IcsCapitalTiers.Normalize(r.Tier, out var fromProfile);
                rowKeys.Add(b.Input(
                    cell + "." + i.ToString(Invariant),
                    ClipLabel(r.Name.Trim() + (r.IsDeduction ? " (deduction)" : string.Empty)),
                    IcsCapitalResourcesCalculator.SignedAmount(r),
                    ExplanationFormat.Amount,
                    (r.MavNetAssetsResidual ? "MAV net assets less the other capital resources counted in them (MavNetAssetsResidual)" : "ICS capital resources tab: EligibleAmount" + (r.IsDeduction ? " (deduction, counted as negative)" : string.Empty)) + (fromProfile ? "; tier read as " + tier : string.Empty),
                    Regulation.Ics.CapitalResources));
            }

            // The placeholders refer to the row cells by position. With three rows the formula is
            // "{0}+{1}+{2}", matching the three keys in rowKeys.
            var ownSum = string.Join("+", rowKeys.Select((_, i) => "{" + i.ToString(Invariant) + "}"));
            if (applyFactor)
            {
                rowKeys.Add("ics.sum.cap.factor");
                Derive(b, cell, tier, total, "(" + ownSum + ")*{" + rows.Count.ToString(Invariant) + "}", rowKeys,
                    ExplanationFormat.Amount, "Sum of the rows of this tier (deductions negative) × local multiplier", tier + " from the ICS calculation", Regulation.Ics.CapitalResources);
            }
            else
            {
                // The tier cell is derived from its own rows and compared against the calculated
                // tier total.
                Derive(b, cell, tier, total, ownSum, rowKeys, ExplanationFormat.Amount,
                    "Sum of the rows of this tier, deductions negative", tier + " from the ICS calculation", Regulation.Ics.CapitalResources);
            }

            // tierKeys grows in TierOrder order whichever branch was taken. The five-term sum
            // below relies on exactly five entries in that order.
            tierKeys.Add(cell);
        }

        // This replaces the plain inputs of the untiered path with a sum of the five tier cells,
        // still linked to the same summary cell.
        Derive(b, "ics.sum.crbefore", "Capital resources before tier limits", s.CapitalResourcesBeforeTierLimits,
            "{0}+{1}+{2}+{3}+{4}", tierKeys, ExplanationFormat.Amount, "Sum of the five tiers", "Capital resources before tier limits from the ICS calculation", Regulation.Ics.CapitalResources, crbefore);

        // TW-ICS: the requirement before the transitional measures (TW-ICS basis).
        var reg = Regulation.Ics.CapitalTiering;
        var p = run.IcsParameters ?? new IcsParameterSettings();
        // When the basis result carries a requirement before transitional measures, the limit base
        // is shown as an input with that figure in its source. Otherwise the base is derived from
        // the prescribed capital requirement.
        if (context.Results.InsuranceCapitalStandard.BasisResult.RequirementBeforeTransitional is { } twicsCore)
        {
            b.Input("ics.sum.lim.base", "Requirement used for the tier limits", tiering.RequirementBase, ExplanationFormat.Amount,
                "TW-ICS: the requirement before the transitional measures (" + twicsCore.ToString("N0", Invariant) + "), calculated without them", reg);
        }
        else
        {
            // Floored at zero, so a negative requirement gives a base of 0 and every limit × base
            // product is 0.
            Derive(b, "ics.sum.lim.base", "Requirement used for the tier limits", tiering.RequirementBase, "MAX(0,{0})", new[] { "ics.sum.pcr" },
                ExplanationFormat.Amount, "Prescribed capital requirement, not below zero", "Requirement used for the tier limits", reg);
        }
        // The four limits are percentages applied to the limit base. LimitSource reports whether
        // each one came from the settings or a default, with the mutual flag choosing the default
        // wording.
        b.Input("ics.sum.lim.t1l", "Tier 1 Limited limit", tiering.Tier1LimitedLimit, ExplanationFormat.Percent, LimitSource(p, p.Tier1LimitedLimit, "ICSTier1LimitedLimit", tiering.Mutual), reg);
        b.Input("ics.sum.lim.t1lp", "Tier 1 Limited limit with loss absorbency", tiering.Tier1LimitedLossAbsorbingLimit, ExplanationFormat.Percent, LimitSource(p, p.Tier1LimitedLossAbsorbingLimit, "ICSTier1LimitedLossAbsorbingLimit", tiering.Mutual), reg);
        b.Input("ics.sum.lim.t2", "Tier 2 limit", tiering.Tier2Limit, ExplanationFormat.Percent, LimitSource(p, p.Tier2Limit, "ICSTier2Limit", tiering.Mutual), reg);
        b.Input("ics.sum.lim.t2npu", "Tier 2 Non-Paid-Up limit", tiering.Tier2NonPaidUpLimit, ExplanationFormat.Percent, LimitSource(p, p.Tier2NonPaidUpLimit, "ICSTier2NonPaidUpLimit", tiering.Mutual), reg);

        // Example: Tier 1 Limited 300, limit 10% and base 2,000 give MIN(300, 200) = 200. Derive
        // returns the cell key, and that key is passed into the later formulas.
        var elT1 = Derive(b, "ics.sum.el.t1l", "Eligible Tier 1 Limited", tiering.EligibleTier1Limited, "MIN({0},{1}*{2})",
            new[] { "ics.sum.tier.t1l", "ics.sum.lim.t1l", "ics.sum.lim.base" },
            ExplanationFormat.Amount, "Tier 1 Limited, at most its limit × requirement", "Eligible Tier 1 Limited from the ICS calculation", reg);

        // The loss-absorbing tier uses the higher limit, less what plain Tier 1 Limited already
        // took. Example: limit 15% of 2,000 is 300, less 200 leaves 100, so a tier of 150 is
        // capped at 100. The MAX guards stop a negative remainder.
        var elT1Lp = Derive(b, "ics.sum.el.t1lp", "Eligible Tier 1 Limited with loss absorbency", tiering.EligibleTier1LimitedLossAbsorbing, "MIN({0},MAX(0,{1}*{2}-MAX(0,{3})))",
            new[] { "ics.sum.tier.t1lp", "ics.sum.lim.t1lp", "ics.sum.lim.base", elT1 },
            ExplanationFormat.Amount, "Within the higher limit × requirement, after the other Tier 1 Limited", "Eligible Tier 1 Limited with loss absorbency from the ICS calculation", reg);

        // Continuing the example: 300 + 150 − 200 − 100 = 150 of Tier 1 Limited above its limits.
        var excess = Derive(b, "ics.sum.el.excess", "Tier 1 Limited above its limits", tiering.ExcessTier1Limited, "{0}+{1}-{2}-{3}",
            new[] { "ics.sum.tier.t1l", "ics.sum.tier.t1lp", elT1, elT1Lp },
            ExplanationFormat.Amount, "Tier 1 Limited − eligible Tier 1 Limited", "Tier 1 Limited excess from the ICS calculation", reg);

        // The excess counts as Tier 2 unless the settings exclude it; tiering.ExcessTier1LimitedAsTier2 carries the amount.
        var excessToTier2 = tiering.ExcessTier1LimitedCountsAsTier2
            ? Derive(b, "ics.sum.el.moved", "Tier 1 Limited excess counted as Tier 2", tiering.ExcessTier1LimitedAsTier2, "{0}",
                new[] { excess }, ExplanationFormat.Amount, "All of the excess", "Tier 1 Limited excess counted as Tier 2", reg, null,
                p.Tier1LimitedExcessCountsAsTier2 is null ? "Default: the excess counts as Tier 2." : "Settings: ICSTier1LimitedExcessToTier2.")
            : b.Input("ics.sum.el.moved", "Tier 1 Limited excess counted as Tier 2", tiering.ExcessTier1LimitedAsTier2, ExplanationFormat.Amount, "Settings: ICSTier1LimitedExcessToTier2 is FALSE, so the excess is excluded", reg);

        // Non-Paid-Up Tier 2 is capped on its own before entering the Tier 2 total, in the same
        // way as Tier 1 Limited.
        var elNpu = Derive(b, "ics.sum.el.t2npu", "Eligible Tier 2 Non-Paid-Up", tiering.EligibleTier2NonPaidUp, "MIN({0},{1}*{2})",
            new[] { "ics.sum.tier.t2npu", "ics.sum.lim.t2npu", "ics.sum.lim.base" },
            ExplanationFormat.Amount, "Tier 2 Non-Paid-Up, at most its limit × requirement", "Eligible Tier 2 Non-Paid-Up from the ICS calculation", reg);

        // The Tier 2 allowance before the limits: Paid-Up + the Tier 1 Limited excess + the eligible Non-Paid-Up.
        var before = Derive(b, "ics.sum.el.t2before", "Tier 2 before its limit", tiering.Tier2BeforeLimit, "{0}+{1}+{2}",
            new[] { "ics.sum.tier.t2pu", excessToTier2, elNpu },
            ExplanationFormat.Amount, "Tier 2 Paid-Up + Tier 1 Limited excess + eligible Non-Paid-Up", "Tier 2 before its limit from the ICS calculation", reg);

        // The combined limit applies to Tier 1 Limited AND Tier 2 together, so when it is set the eligible
        // Tier 2 is also bounded by the combined limit less the eligible Tier 1 Limited.
        string elT2;
        // The combined limit cell exists only when the calculation reports a combined limit.
        // Otherwise eligible Tier 2 has the single-limit formula.
        if (tiering.Tier1LimitedAndTier2Limit is { } combined)
        {
            b.Input("ics.sum.lim.combined", "Tier 1 Limited and Tier 2 limit", combined, ExplanationFormat.Percent, LimitSource(p, p.Tier1LimitedAndTier2Limit, "ICSTier1LimitedAndTier2Limit", tiering.Mutual), reg);
            // Example: Tier 2 of 600, limit 50% and base 2,000 give MIN(600, 1,000) = 600. With a
            // combined limit of 40%, 800 − (200 + 100) = 500, so eligible Tier 2 is 500.
            elT2 = Derive(b, "ics.sum.el.t2", "Eligible Tier 2", tiering.EligibleTier2, "MIN(MIN({0},{1}*{2}),MAX(0,{3}*{2}-({4}+{5})))",
                new[] { before, "ics.sum.lim.t2", "ics.sum.lim.base", "ics.sum.lim.combined", elT1, elT1Lp },
                ExplanationFormat.Amount, "Tier 2 within its limit and within the combined limit after eligible Tier 1 Limited", "Eligible Tier 2 from the ICS calculation", reg);
        }
        else
        {
            elT2 = Derive(b, "ics.sum.el.t2", "Eligible Tier 2", tiering.EligibleTier2, "MIN({0},{1}*{2})",
                new[] { before, "ics.sum.lim.t2", "ics.sum.lim.base" },
                ExplanationFormat.Amount, "Tier 2, at most its limit × requirement", "Eligible Tier 2 from the ICS calculation", reg);
        }

        // Transitional capital is added to the eligible capital resources from the tiers.
        var transitional = context.Results.InsuranceCapitalStandard.BasisResult.TransitionalCapital;
        // tiersCell names the cell holding the tier-based eligible amount, which the
        // excluded-amount formula uses. It is a separate cell only when transitional capital is
        // present.
        string tiersCell;
        if (transitional > 0d)
        {
            // The tier part is backed out as eligible capital resources less transitional capital,
            // so the derived sum reconciles to the calculated total.
            tiersCell = Derive(b, "ics.sum.ecr.tiers", "Eligible capital resources from the tiers", s.EligibleCapitalResources - transitional,
                "{0}+{1}+{2}+{3}", new[] { "ics.sum.tier.t1u", elT1, elT1Lp, elT2 },
                ExplanationFormat.Amount, "Tier 1 Unlimited + eligible Tier 1 Limited + eligible Tier 2", "Eligible capital resources from the tiers", Regulation.Ics.CapitalResources, null,
                tiering.Mutual ? "Mutual IAIG limits." : string.Empty);
            // Basis "TWICS" selects the TW-ICS wording for the transitional cell and the total.
            // Any other basis gets the K-ICS wording.
            var twIcs = s.Basis == "TWICS";
            b.Input("ics.sum.tac", twIcs ? "Net asset transitional measure" : "Transitional measure TAC",
                transitional, ExplanationFormat.Amount,
                twIcs
                    ? "TW-ICS net asset transitional measure: the valuation year's share of the decrease in net assets from the high-interest-rate policies (TWICSTransitionalNetAssets, with its Source)"
                    : "K-ICS transitional measure for the capital decrease: the valuation year's share of the decrease (KICSTransitionalCapital, with its Source)",
                Regulation.Ics.CapitalResources);
            // Only this branch links the total to the summary cell through the tier part plus the
            // transitional amount.
            Derive(b, "ics.sum.ecr", "Eligible capital resources", s.EligibleCapitalResources, "{0}+{1}", new[] { tiersCell, "ics.sum.tac" },
                ExplanationFormat.Amount, twIcs ? "Eligible capital resources from the tiers + net asset transitional measure" : "Eligible capital resources from the tiers + transitional measure TAC",
                twIcs ? "Eligible capital resources from the TW-ICS calculation" : "Eligible capital resources from the K-ICS calculation",
                Regulation.Ics.CapitalResources, ecr);
        }
        else
        {
            // Without transitional capital the tier sum is the eligible total itself. tiersCell
            // then refers to "ics.sum.ecr", and the excluded amount compares directly with it.
            tiersCell = Derive(b, "ics.sum.ecr", "Eligible capital resources", s.EligibleCapitalResources, "{0}+{1}+{2}+{3}",
                new[] { "ics.sum.tier.t1u", elT1, elT1Lp, elT2 },
                ExplanationFormat.Amount, "Tier 1 Unlimited + eligible Tier 1 Limited + eligible Tier 2", "Eligible capital resources from the ICS calculation", Regulation.Ics.CapitalResources, ecr, tiering.Mutual ? "Mutual IAIG limits." : string.Empty);
        }
        // The exclusion is derived here, after both of its inputs exist. Example: 1,500 before the
        // limits and 1,400 eligible from the tiers give 100 excluded.
        Derive(b, "ics.sum.crexcluded", "Excluded by the tier limits", s.CapitalResourcesExcludedByTierLimits, "{0}-{1}", new[] { "ics.sum.crbefore", tiersCell },
            ExplanationFormat.Amount, transitional > 0d ? "Before the tier limits − eligible from the tiers" : "Before the tier limits − eligible", "Amount excluded by the tier limits from the ICS calculation", reg, crexcl);

        // Shown only when the basis result provides a basic ratio. The basic capital test result
        // is passed along as the cell's note.
        if (context.Results.InsuranceCapitalStandard.BasisResult.BasicCapitalRatio is { } basicRatio)
            Derive(b, "ics.sum.basic", "Basic capital ratio", basicRatio, "({0}+{1}+{2})/{3}", new[] { "ics.sum.tier.t1u", elT1, elT1Lp, "ics.sum.pcr" }, ExplanationFormat.Ratio, "(Tier 1 Unlimited + eligible Tier 1 Limited) ÷ prescribed capital requirement", "Basic capital ratio from the K-ICS calculation", Regulation.Ics.Ratio, null, context.Results.InsuranceCapitalStandard.BasisResult.BasicCapitalTest);

        // The tiering status is raised as an issue only when more than 0.005 was excluded, so
        // rounding-sized exclusions give no issue.
        if (!string.IsNullOrWhiteSpace(tiering.Status) && tiering.ExcludedByLimits > 0.005)
            b.Issue(Plain(tiering.Status));

        AddCapitalRatio(b, s);
    }

    // The capital ratio: effective, indicative, shown for information only, or not calculated.
    private static void AddCapitalRatio(ExplanationBuilder b, IcsCalculationSummary s)
    {
        // The branches run in order: effective ratio, indicative ratio, information-only quotient,
        // then blank. Exactly one of them writes "ics.sum.ratio".
        if (s.HasEffectiveCapitalRatio && s.EffectiveCapitalRatio is { } effective)
        {
            Derive(b, "ics.sum.ratio", "ICS capital ratio", effective, "{0}/{1}", new[] { "ics.sum.ecr", "ics.sum.pcr" },
                ExplanationFormat.Ratio, "Eligible capital resources ÷ prescribed capital requirement", "Capital ratio from the ICS calculation", Regulation.Ics.Ratio,
                SummaryCell("EffectiveCapitalRatio").Concat(SummaryCell("DisplayCapitalRatio")).ToArray());
        }
        else if (s.HasIndicativeCapitalRatio && s.IndicativeCapitalRatio is { } indicative)
        {
            // For an indicative ratio the effective cell is blanked with the status reason. The
            // indicative quotient goes in "ics.sum.ratio", linked only to the display cell.
            Blank(b, "ics.sum.ratio.effective", "ICS capital ratio", "Not calculated: " + Plain(s.CapitalRatioStatus).TrimEnd('.') + ".", SummaryCell("EffectiveCapitalRatio"), ExplanationFormat.Ratio, Regulation.Ics.Ratio);
            Derive(b, "ics.sum.ratio", "ICS capital ratio (indicative)", indicative, "{0}/{1}", new[] { "ics.sum.ecr", "ics.sum.pcr" },
                ExplanationFormat.Ratio, "Eligible capital resources ÷ prescribed capital requirement from the calculated module amounts", "Indicative capital ratio from the ICS calculation", Regulation.Ics.Ratio,
                SummaryCell("DisplayCapitalRatio"),
                "Indicative: "
                + (string.IsNullOrWhiteSpace(s.IncompletePcrModules)
                    ? string.Empty
                    : ModuleList(s.IncompletePcrModules) + " include positions the application does not cover under the ICS standard method" + (s.BalanceSheetEstimatesPartial ? ", and " : string.Empty))
                + (s.BalanceSheetEstimatesPartial ? "the approved balance sheet uses partial current estimates" : string.Empty)
                + ", so this is not the effective ICS ratio.");
        }
        else if (s.ResourcesToPcr is { } quotient)
        {
            // Same split as the indicative case, but the quotient is described as information only
            // and the note gives the status text.
            Blank(b, "ics.sum.ratio.effective", "ICS capital ratio", "Not calculated: " + Plain(s.CapitalRatioStatus).TrimEnd('.') + ".", SummaryCell("EffectiveCapitalRatio"), ExplanationFormat.Ratio, Regulation.Ics.Ratio);
            Derive(b, "ics.sum.ratio", "ICS capital ratio (not effective)", quotient, "{0}/{1}", new[] { "ics.sum.ecr", "ics.sum.pcr" },
                ExplanationFormat.Ratio, "Eligible capital resources ÷ prescribed capital requirement, shown for information", "Dashboard ratio when the ICS ratio is not effective", Regulation.Ics.Ratio,
                SummaryCell("DisplayCapitalRatio"),
                "Not effective: " + Plain(s.CapitalRatioStatus).TrimEnd('.') + ". The dashboard shows the quotient for information; exports, comparisons and the intervention level leave the ratio blank.");
        }
        else
        {
            // With no ratio at all, a single blank cell carries both summary links and the status
            // reason.
            Blank(b, "ics.sum.ratio", "ICS capital ratio", "Not calculated: " + Plain(s.CapitalRatioStatus).TrimEnd('.') + ".",
                SummaryCell("EffectiveCapitalRatio").Concat(SummaryCell("DisplayCapitalRatio")).ToArray(), ExplanationFormat.Ratio, Regulation.Ics.Ratio);
        }

        // The ratio cell becomes the group result on every path, including the untiered early
        // return.
        b.GroupResult("ics.sum.ratio");
    }

    // Where a limit comes from: the supplied label when it was supplied, else the built-in default.
    private static string LimitSource(IcsParameterSettings p, double? supplied, string key, bool mutual)
        => supplied is null
            ? (mutual ? "Default for mutual IAIGs" : "Default") + " (Settings: " + key + ")"
            : "Settings: " + key + (string.IsNullOrWhiteSpace(p.Source) ? string.Empty : " (" + p.Source.Trim() + ")");

    /// <summary>
    /// Builds the reconciliation group from the calculation's reconciliation result. The walk
    /// starts at the MAV net assets, adds deductions, outside instruments and the reconciling
    /// difference, then takes off the tier-limit exclusion.
    /// </summary>
    private static void AddCapitalReconciliation(ExplanationBuilder b, IcsCalculationSummary s, ExplanationContext context)
    {
        var r = context.Results.InsuranceCapitalStandard.CapitalReconciliation;
        b.Group("Reconciliation to the MAV net assets", "MAV net assets + deductions + capital instruments outside the net assets + reconciling difference = capital resources supplied, before the tier limits; then the tier limits.");

        var diffCell = SummaryCell("CapitalReconcilingDifference");
        var reg = Regulation.Ics.CapitalReconciliation;
        // When reconciliation is unavailable, only a blank difference cell is added, and it is
        // still the group result.
        if (!r.Available)
        {
            Blank(b, "ics.rec.diff", "Reconciling difference to the MAV net assets", "No capital resources are supplied, so there is nothing to reconcile.", diffCell, ExplanationFormat.Amount, reg);
            b.GroupResult("ics.rec.diff");
            return;
        }

        b.Input("ics.rec.net", "MAV net assets", r.MavNetAssets, ExplanationFormat.Amount, Plain(r.MavBasis) + " (balance sheet group above)", Regulation.Ics.Mav);
        b.Input("ics.rec.ded", "Deductions", r.Deductions, ExplanationFormat.Amount, "ICS capital resources tab: rows marked as deductions (negative)", reg);
        b.Input("ics.rec.outside", "Capital instruments outside the MAV net assets", r.InstrumentsOutsideMavNetAssets, ExplanationFormat.Amount, "ICS capital resources tab: Tier 1 Limited and Tier 2 rows, or rows marked as not part of the MAV net assets (MAV liabilities or off-balance-sheet)", reg);
        // The resources inside the MAV net assets are shown so that the difference can be derived.
        // They do not enter the supplied sum directly.
        b.Input("ics.rec.inside", "Capital resources in the MAV net assets", r.ResourcesInMavNetAssets, ExplanationFormat.Amount, "ICS capital resources tab: Tier 1 Unlimited rows, or rows marked as part of the MAV net assets", reg);

        // Example: 1,050 of resources in the net assets against net assets of 1,000 gives a
        // difference of 50. The note appears only when the absolute difference exceeds 0.005.
        var difference = Derive(b, "ics.rec.diff", "Reconciling difference to the MAV net assets", r.ReconcilingDifference, "{0}-{1}", new[] { "ics.rec.inside", "ics.rec.net" },
            ExplanationFormat.Amount, "Capital resources in the MAV net assets − MAV net assets", "Reconciling difference from the ICS calculation", reg, diffCell,
            Math.Abs(r.ReconcilingDifference) > 0.005 ? "Not explained by the supplied rows: add the missing deductions or adjustments, or mark instruments outside the MAV net assets." : string.Empty);
        // Example: net 1,000, deductions −80, outside 300 and difference 50 give 1,270 supplied.
        var supplied = Derive(b, "ics.rec.supplied", "Capital resources supplied", r.SuppliedCapitalResources, "{0}+{1}+{2}+{3}", new[] { "ics.rec.net", "ics.rec.ded", "ics.rec.outside", difference },
            ExplanationFormat.Amount, "MAV net assets + deductions + instruments outside + reconciling difference", "Capital resources supplied", reg);
        // The amount before the tier limits is the supplied amount unchanged, shown as its own
        // step to match the figure in the capital resources group.
        var before = Derive(b, "ics.rec.before", "Capital resources before tier limits", r.CapitalResourcesBeforeTierLimits, "{0}", new[] { supplied },
            ExplanationFormat.Amount, "Capital resources supplied", "Capital resources before tier limits from the ICS calculation", reg);
        // The exclusion is taken as an input here because it is derived in the capital resources
        // group.
        var excluded = b.Input("ics.rec.excluded", "Excluded by the tier limits", r.ExcludedByTierLimits, ExplanationFormat.Amount,
            "Tier limits (capital resources group above)", Regulation.Ics.CapitalTiering);
        Derive(b, "ics.rec.eligible", "Eligible capital resources", r.EligibleCapitalResources, "{0}-{1}", new[] { before, excluded },
            ExplanationFormat.Amount, "Before the tier limits − excluded", "Eligible capital resources from the ICS calculation", Regulation.Ics.CapitalResources);
        // The reconciling difference, not the eligible amount, is this group's headline result.
        b.GroupResult("ics.rec.diff");
    }
}
