/*
 * Builds the explanation cells for the start of the risk-margin run-off, the run-off horizon, the
 * minimum capital requirement and the own funds eligible to cover the SCR and the MCR. Each method
 * writes input and derived cells to the ExplanationBuilder, and every value comes already computed
 * from context.Results. Each derived cell pairs that value with a formula whose {n} placeholders
 * refer to cell references returned by earlier Input or Derive calls, so a cell must be created
 * before any formula names it. The MCR method returns its result cell, or null when no MCR is
 * calculated, and the own-funds method takes that reference along with the own-funds and SCR
 * cells.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns the references of the life and non-life starting-SCR cells. Both branches register
    /// them under the same ids, "alvirio.rm.life0" and "alvirio.rm.nonlife0", so the caller gets
    /// the same ids whichever basis is used.
    /// </summary>
    private static (string Life, string NonLife) AddRiskMarginStartScr(
        ExplanationBuilder b, ExplanationContext context)
    {
        var rm = context.Results.RiskMargin;
        var summary = context.Results.Summary;
        // When the supplied start amounts are used, the reference-undertaking cells are never
        // added, so nothing later may rely on the "alvirio.rm.ref.*" ids being present.
        if (!rm.UsesCalculatedScr)
        {
            // The basis cell shares the id "alvirio.rm.basis" with the calculated branch, so
            // exactly one version of it exists in a run.
            b.Text("alvirio.rm.basis", "SCR used for the risk margin",
                "Supplied amounts",
                "Scalar parameters: \"RiskMarginLifeScr0\" and \"RiskMarginNonLifeScr0\"",
                Regulation.Alvirio.RiskMargin,
                "Set \"RiskMarginUseCalculatedScr\" to 1 to start from the calculated SCR of the " +
                "reference undertaking (Art 38).");
            // On this path the starting amounts are plain inputs and are returned unchanged, with
            // no split between life and non-life.
            var supplied0 = b.Input("alvirio.rm.life0", "Life SCR at the start", rm.LifeScr0,
                ExplanationFormat.Amount, "Scalar parameters: \"RiskMarginLifeScr0\"",
                Regulation.Alvirio.RiskMargin);
            var suppliedNl0 = b.Input("alvirio.rm.nonlife0", "Non-life SCR at the start", rm.NonLifeScr0,
                ExplanationFormat.Amount, "Scalar parameters: \"RiskMarginNonLifeScr0\"",
                Regulation.Alvirio.RiskMargin);
            return (supplied0, suppliedNl0);
        }

        // The cells describing the reference undertaking cite this regulation, while the module
        // results keep the regulation of their own module.
        var reference = Regulation.Alvirio.RiskMarginReference;
        b.Text("alvirio.rm.basis", "SCR used for the risk margin",
            "Calculated SCR of the reference undertaking",
            "Calculated from this run's SCR modules (\"RiskMarginUseCalculatedScr\" = 1, or no " +
            "supplied risk-margin SCR)",
            reference,
            "Underwriting risk, counterparty default risk related to the insurance obligations and " +
            "operational risk, less the adjustment for technical provisions; no market risk and no " +
            "deferred-tax adjustment.");
        var counterpartyTotal = b.Input("alvirio.rm.ref.cpall", "Counterparty default risk (whole module)",
            summary.CounterpartyScr, ExplanationFormat.Amount, "Counterparty default module result",
            Regulation.Alvirio.Counterparty);
        // The share is a percentage from 0% to 100%, so the cell that follows can only scale the
        // counterparty result down, never up.
        var counterpartyShare = b.Input("alvirio.rm.ref.cpshare",
            "Share on reinsurance and receivables",
            rm.ReferenceCounterpartyShare, ExplanationFormat.Percent,
            "Scalar parameters: \"RiskMarginCounterpartyShare\" (default 100%)", reference,
            note: "Only counterparty risk on reinsurance, intermediaries, policyholders " +
                "and other exposures closely related to the insurance obligations belongs to the " +
                "reference undertaking.");
        // Keeps only the share of the counterparty result that belongs to the reference
        // undertaking; for example, 1,000 × 60% gives 600.
        var referenceCp = Derive(b, "alvirio.rm.ref.cp", "Counterparty default risk kept",
            rm.ReferenceCounterpartyScr, "{0}*{1}", [counterpartyTotal, counterpartyShare],
            ExplanationFormat.Amount, "Counterparty SCR × share",
            "Counterparty default risk of the reference undertaking", reference);
        var referenceLife = b.Input("alvirio.rm.ref.life", "Life underwriting risk", rm.ReferenceLifeScr,
            ExplanationFormat.Amount, "Life underwriting module result", Regulation.Alvirio.Life);
        var referenceHealth = b.Input("alvirio.rm.ref.health", "Health underwriting risk", rm.ReferenceHealthScr,
            ExplanationFormat.Amount, "Health underwriting module result", Regulation.Alvirio.Health);
        var referenceNonLife = b.Input("alvirio.rm.ref.nonlife", "Non-life underwriting risk", rm.ReferenceNonLifeScr,
            ExplanationFormat.Amount, "Non-life underwriting module result", Regulation.Alvirio.NonLife);
        // The basic correlation matrix comes from the run, so it is the same matrix the main basic
        // SCR uses.
        var correlation = SolvencyCalculationEngine.BasicCorrelationMatrix(context.Run);
        // These module indices pick rows and columns of the matrix in the same order as the four
        // inputs passed below. Index 0 is left out, so the matrix and the input list must stay
        // aligned.
        int[] referenceModules = [1, 2, 3, 4];
        // The aggregation starts from the counterparty amount kept in the cell above, not from the
        // whole counterparty module.
        var referenceBasic = Derive(b, "alvirio.rm.ref.basic", "Basic SCR of the reference undertaking",
            rm.ReferenceBasicScr, Aggregation(correlation, referenceModules),
            [referenceCp, referenceLife, referenceHealth, referenceNonLife], ExplanationFormat.Amount,
            "√(Σ correlation × module i × module j) with the basic SCR matrix, no market risk",
            "Basic SCR of the reference undertaking", reference);
        var operationalBase = b.Input("alvirio.rm.ref.opbase", "Operational risk before the cap",
            rm.ReferenceOperationalBase, ExplanationFormat.Amount,
            "Larger of the premium- and provision-based amounts (operational risk section)",
            Regulation.Alvirio.OperationalRisk);
        var unitLinkedAddOn = b.Input("alvirio.rm.ref.ul", "Unit-linked expense add-on",
            rm.ReferenceUnitLinkedAddOn, ExplanationFormat.Amount,
            "25% × unit-linked expenses (operational risk section)", Regulation.Alvirio.OperationalRisk);
        // The cap depends on the basic SCR of the reference undertaking, so this cell must follow
        // referenceBasic. For example, a base of 500 and a basic SCR of 1,000 give a cap of 300,
        // and min(500, 300) + 20 add-on = 320.
        var referenceOperational = Derive(b, "alvirio.rm.ref.op", "Operational risk of the reference undertaking",
            rm.ReferenceOperationalRisk, "MIN({0},0.3*{1})+{2}",
            [operationalBase, referenceBasic, unitLinkedAddOn], ExplanationFormat.Amount,
            "min(amount before the cap, 30% × basic SCR) + unit-linked add-on",
            "Operational risk of the reference undertaking", Regulation.Alvirio.OperationalRisk);
        // The adjustment is read from the run's own SCR summary and is then limited for the
        // reference undertaking in the next cell.
        var referenceAdjustment = b.Input("alvirio.rm.ref.lactpin",
            "Adjustment for technical provisions in the SCR", summary.LacTp,
            ExplanationFormat.Amount, "Adjustment for technical provisions used in the SCR (adjustments section)",
            Regulation.Alvirio.LossAbsorbency);
        // Caps the adjustment at basic SCR + operational risk, treating a negative sum as zero.
        // For example, an adjustment of 2,000 with a basic SCR of 1,000 and operational risk of
        // 320 keeps 1,320, so the next cell gives MAX(0, 1,000 + 320 − 1,320) = 0.
        var referenceLac = Derive(b, "alvirio.rm.ref.lactp", "Adjustment for technical provisions kept",
            rm.ReferenceLacTp, "MIN({0},MAX(0,{1}+{2}))",
            [referenceAdjustment, referenceBasic, referenceOperational], ExplanationFormat.Amount,
            "Adjustment, not above basic SCR + operational risk",
            "Adjustment for technical provisions of the reference undertaking", reference);
        // The MAX(0, …) floor stops a large adjustment from producing a negative starting SCR.
        var referenceScr = Derive(b, "alvirio.rm.ref.scr", "SCR of the reference undertaking",
            rm.ReferenceScr, "MAX(0,{0}+{1}-{2})", [referenceBasic, referenceOperational, referenceLac],
            ExplanationFormat.Amount, "Basic SCR + operational risk − adjustment, not below zero",
            "SCR of the reference undertaking at the start", reference);
        // Life and health run off together at the life rate. For example, with life 300, health
        // 100 and non-life 600, the share is 400 ÷ 1,000 = 40%. When the underwriting total is not
        // above 1e-12, the share is 1, so the whole SCR runs off at the life rate. The MAX in the
        // denominator keeps that division finite even though the branch is not taken.
        var lifeShare = Derive(b, "alvirio.rm.ref.lifeshare", "Life share of the run-off",
            rm.ReferenceLifeShare,
            "IF({0}+{1}+{2}>0.000000000001,({0}+{1})/MAX(0.000000000001,{0}+{1}+{2}),1)",
            [referenceLife, referenceHealth, referenceNonLife], ExplanationFormat.Percent,
            "(life + health) ÷ (life + health + non-life); 100% when there is no underwriting SCR",
            "Share of the SCR that runs off at the life run-off rate", reference,
            note: "Simplification: the SCR is split between the life and non-life run-off " +
                "patterns in proportion to the underwriting modules.");
        // The life and non-life cells use the same share and always add back to the reference SCR;
        // for example, 1,000 × 40% = 400 life and 1,000 × 60% = 600 non-life.
        var lifeScr0 = Derive(b, "alvirio.rm.life0", "Life SCR at the start",
            rm.LifeScr0, "{0}*{1}", [referenceScr, lifeShare], ExplanationFormat.Amount,
            "SCR of the reference undertaking × life share",
            "Life SCR at the start of the run-off", Regulation.Alvirio.RiskMargin);
        var nonLifeScr0 = Derive(b, "alvirio.rm.nonlife0", "Non-life SCR at the start",
            rm.NonLifeScr0, "{0}*(1-{1})", [referenceScr, lifeShare], ExplanationFormat.Amount,
            "SCR of the reference undertaking × (1 − life share)",
            "Non-life SCR at the start of the run-off", Regulation.Alvirio.RiskMargin);
        return (lifeScr0, nonLifeScr0);
    }

    /// <summary>
    /// Adds only input cells and returns nothing, so no later formula can refer to these ids
    /// through a returned reference.
    /// </summary>
    private static void AddRiskMarginHorizon(ExplanationBuilder b, RiskMarginInvestigation rm)
    {
        // A supplied horizon is the one part of this group the case can pick freely: naming
        // how much scr it leaves unprojected tells the filer the run-off is not complete.
        var beyondHorizon = rm.ResidualScrShareAfterHorizon;
        // The note is added only when the years are supplied and more than 0.1% of the starting
        // SCR remains unprojected. A full run-off, or a leftover of 0.1% or less, leaves the note
        // empty.
        var horizonNote = rm.ProjectionYearsSupplied && beyondHorizon > 0.001
            ? "The supplied horizon leaves " + PercentText(beyondHorizon) +
              " of the starting SCR unprojected; delete \"RiskMarginProjectionYears\" to run off " +
              "the SCR in full."
            : string.Empty;
        // The source text changes with whether the horizon was supplied. The cell value is the
        // last projection year in both cases.
        b.Input("alvirio.rm.years", "Last projection year", rm.ProjectionYears,
            ExplanationFormat.Count,
            rm.ProjectionYearsSupplied
                ? "Scalar parameters: \"RiskMarginProjectionYears\" (caps the run-off)"
                : "Full run-off: until the projected SCR is exhausted, at most 100 years",
            Regulation.Alvirio.RiskMargin,
            note: horizonNote);
        // The taper rates and floors are shown only as inputs here. The defaults quoted in the
        // source texts are descriptions and are not applied by this method.
        b.Input("alvirio.rm.lifetaperrate", "Life taper rate (lambda)", rm.LifeTaperRate,
            ExplanationFormat.Factor,
            "Scalar parameters: \"RiskMarginLifeTaperRate\" (default 0.90 UK, 0.96 EU; 1 means no taper)",
            Regulation.Alvirio.RiskMargin);
        b.Input("alvirio.rm.lifetaperfloor", "Life taper floor", rm.LifeTaperFloor,
            ExplanationFormat.Factor,
            "Scalar parameters: \"RiskMarginLifeTaperFloor\" (default 0.25 UK, 0.50 EU)",
            Regulation.Alvirio.RiskMargin);
        b.Input("alvirio.rm.nonlifetaperrate", "Non-life taper rate (lambda)", rm.NonLifeTaperRate,
            ExplanationFormat.Factor,
            "Scalar parameters: \"RiskMarginNonLifeTaperRate\" (default 1.00 UK, 0.96 EU)",
            Regulation.Alvirio.RiskMargin);
        b.Input("alvirio.rm.nonlifetaperfloor", "Non-life taper floor", rm.NonLifeTaperFloor,
            ExplanationFormat.Factor,
            "Scalar parameters: \"RiskMarginNonLifeTaperFloor\" (default 1.00 UK, 0.50 EU)",
            Regulation.Alvirio.RiskMargin);
    }

    /// <summary>
    /// Takes the reference of the SCR cell, which the combined MCR formula needs. Returns the
    /// reference of the MCR cell, or null when no MCR is calculated; AddEligibleOwnFunds reads that
    /// null as "no MCR".
    /// </summary>
    private static string? AddMinimumCapitalRequirement(
        ExplanationBuilder b, ExplanationContext context, string scr)
    {
        var summary = context.Results.Summary;
        var mcr = context.Results.MinimumCapitalRequirement;
        b.Group("Minimum capital requirement", "Linear MCR from net technical provisions, written " +
            "premiums and capital at risk, kept between 25% and 45% of the SCR and not below the " +
            "absolute floor (Directive Art 129; Art 248–251).");
        // Both conditions are checked because the calculation flag and the summary value are
        // separate fields. If either is missing, nothing is derived.
        if (!mcr.Calculated || summary.MinimumCapitalRequirement is null)
        {
            // A blank status falls back to the generic "no inputs" reason; any other status is
            // shown unchanged.
            var reason = string.IsNullOrWhiteSpace(mcr.Status)
                ? "Not calculated: no minimum capital requirement inputs are supplied."
                : mcr.Status;
            // The linear and final MCR cells are still created, as not-applicable cells, with the
            // same ids and anchors as on the calculated path. Those ids therefore exist on both
            // paths.
            b.NotApplicable("alvirio.mcr.linear", "Linear MCR", reason,
                ExplanationFormat.Amount, Regulation.Alvirio.McrLinear, ["Summary.LinearMcr"]);
            var groupNotShown = b.NotApplicable("alvirio.mcr", "Minimum capital requirement (MCR)", reason,
                ExplanationFormat.Amount, Regulation.Alvirio.Mcr,
                ["Summary.MinimumCapitalRequirement", "Metric:Minimum capital requirement (MCR)"]);
            // The group result is the not-applicable MCR cell, but the method returns null rather
            // than that reference, so no later ratio divides by it.
            b.GroupResult(groupNotShown);
            return null;
        }

        // Non-life charges from the calculation: each segment's net provisions, the factor that
        // applied to them, the premium written net of reinsurance and the factor. The formula
        // carries the charge itself.
        var charges = new List<string>();
        // The segment index, formatted with Inv, keeps the ids unique and in a fixed order:
        // segment 0 gets "alvirio.mcr.nl0.tp", "alvirio.mcr.nl0.alpha" and so on, and
        // "alvirio.mcr.nl0" for its charge.
        for (var i = 0; i < mcr.NonLifeSegments.Count; i++)
        {
            var segment = mcr.NonLifeSegments[i];
            var prefix = "alvirio.mcr.nl" + i.ToString(Inv);
            // One source text serves both factors of a segment, so an override is taken to apply
            // to the provisions factor and the premium factor together.
            var factorsSource = segment.FactorsOverridden
                ? "Solvency II tab, other SCR inputs: MCR / Non-life, supplied factor"
                : "Annex XIX factor of the segment";
            // The segment labels pass through Clip with MaxSumItems; ids are built from the index,
            // not from the label, so clipping cannot make two ids collide.
            var tp = b.Input(prefix + ".tp", Clip(segment.Segment + ": net provisions", MaxSumItems),
                segment.TechnicalProvisions, ExplanationFormat.Amount,
                "Solvency II tab, other SCR inputs: MCR / Non-life / \"TechnicalProvisions\" " +
                "(without risk margin, net of reinsurance)", Regulation.Alvirio.McrLinear);
            var alpha = b.Input(prefix + ".alpha", Clip(segment.Segment + ": provisions factor", MaxSumItems),
                segment.TechnicalProvisionFactor, ExplanationFormat.Percent, factorsSource,
                Regulation.Alvirio.McrLinear);
            var premiums = b.Input(prefix + ".p", Clip(segment.Segment + ": net written premiums", MaxSumItems),
                segment.WrittenPremiums, ExplanationFormat.Amount,
                "Solvency II tab, other SCR inputs: MCR / Non-life / \"WrittenPremiums\" " +
                "(last 12 months, net of reinsurance)", Regulation.Alvirio.McrLinear);
            var beta = b.Input(prefix + ".beta", Clip(segment.Segment + ": premium factor", MaxSumItems),
                segment.PremiumFactor, ExplanationFormat.Percent, factorsSource,
                Regulation.Alvirio.McrLinear);
            // The segment charge uses its own prefix as its id. For example, 10% × 1,000
            // provisions + 8% × 500 premiums = 100 + 40 = 140.
            charges.Add(Derive(b, prefix, Clip(segment.Segment + ": linear charge", MaxSumItems),
                segment.Charge, "{0}*{1}+{2}*{3}", [alpha, tp, beta, premiums],
                ExplanationFormat.Amount, "Factor × provisions + factor × premiums",
                "Linear MCR charge of the segment", Regulation.Alvirio.McrLinear));
        }

        // With no segments, the formula is the constant "0" and the input list is empty, so the
        // formula never names a cell that does not exist.
        var nonLife = Derive(b, "alvirio.mcr.nl", "Non-life linear component", mcr.NonLifeLinear,
            charges.Count == 0 ? "0" : Placeholders(charges.Count, "+"),
            charges, ExplanationFormat.Amount,
            charges.Count == 0 ? "No non-life inputs" : "Sum of the segment charges",
            "Non-life linear component (Art 250)", Regulation.Alvirio.McrLinear);

        // Life charges: provisions by guarantee class without the risk margin, net of
        // reinsurance, with capital at risk; factors 3.7%, minus 5.2%, plus 0.7%, plus 2.1%,
        // plus 0.07% on capital at risk.
        var lifeGuaranteed = b.Input("alvirio.mcr.l.tp1", "Guaranteed benefits of with-profit business",
            mcr.LifeGuaranteedBenefitsTp, ExplanationFormat.Amount,
            "Scalar parameters: \"McrLifeGuaranteedBenefitsTp\"", Regulation.Alvirio.McrLinear);
        var lifeDiscretionary = b.Input("alvirio.mcr.l.tp2", "Future discretionary benefits",
            mcr.LifeFutureDiscretionaryBenefitsTp, ExplanationFormat.Amount,
            "Scalar parameters: \"McrLifeFutureDiscretionaryBenefitsTp\"", Regulation.Alvirio.McrLinear);
        var lifeIndexUnit = b.Input("alvirio.mcr.l.tp3", "Index-linked and unit-linked provisions",
            mcr.LifeIndexAndUnitLinkedTp, ExplanationFormat.Amount,
            "Scalar parameters: \"McrLifeIndexAndUnitLinkedTp\"", Regulation.Alvirio.McrLinear);
        var lifeOther = b.Input("alvirio.mcr.l.tp4", "Other life provisions", mcr.LifeOtherTp,
            ExplanationFormat.Amount,
            "Scalar parameters: \"McrLifeOtherTp\" (including similar-to-life health)",
            Regulation.Alvirio.McrLinear);
        var lifeCapital = b.Input("alvirio.mcr.l.car", "Capital at risk", mcr.LifeCapitalAtRisk,
            ExplanationFormat.Amount, "Scalar parameters: \"McrLifeCapitalAtRisk\"",
            Regulation.Alvirio.McrLinear);
        // For example, 3.7% × 1,000 guaranteed − 5.2% × 500 discretionary + 2.1% × 2,000 other +
        // 0.07% × 100,000 capital at risk gives 37 − 26 + 42 + 70 = 123. The discretionary term is
        // the only one that lowers the component.
        var life = Derive(b, "alvirio.mcr.l", "Life linear component", mcr.LifeLinear,
            "0.037*{0}-0.052*{1}+0.007*{2}+0.021*{3}+0.0007*{4}",
            [lifeGuaranteed, lifeDiscretionary, lifeIndexUnit, lifeOther, lifeCapital],
            ExplanationFormat.Amount, "3.7% guaranteed − 5.2% discretionary + 0.7% index- and unit-linked " +
                "+ 2.1% other + 0.07% capital at risk", "Life linear component (Art 251)",
            Regulation.Alvirio.McrLinear,
            note: "Provisions without risk margin, net of reinsurance, each not below zero.");

        // Linear MCR = the two components.
        var linear = Derive(b, "alvirio.mcr.linear", "Linear MCR", mcr.LinearMcr,
            "{0}+{1}", [nonLife, life], ExplanationFormat.Amount,
            "Non-life + life linear components", "Linear MCR (Art 249)", Regulation.Alvirio.McrLinear,
            ["Summary.LinearMcr"]);

        // Combined MCR = linear kept within 25%–45% of the SCR.
        var combined = Derive(b, "alvirio.mcr.combined", "Combined MCR (25% to 45% of the SCR)",
            mcr.CombinedMcr, "MIN(MAX({0},0.25*{1}),0.45*{1})", [linear, scr],
            ExplanationFormat.Amount, "Linear MCR, not below 25% nor above 45% of the SCR",
            "Combined MCR (Art 248(2))", Regulation.Alvirio.Mcr);

        // Both branches give the MCR cell the same id and the same anchors.
        var mcrAnchors = new[] { "Summary.MinimumCapitalRequirement", "Metric:Minimum capital requirement (MCR)" };
        string group;
        // When a floor amount is known, the MCR is the larger of the combined MCR and the floor;
        // for example, a combined MCR of 250 with a floor of 300 gives 300. Otherwise the floor
        // cell is not applicable and the MCR equals the combined MCR.
        if (mcr.AbsoluteFloor is { } floorAmount)
        {
            // The floor's source text comes from the calculation results, so the cell cites where
            // the amount was taken from.
            var floorCell = b.Input("alvirio.mcr.floor", "Absolute floor", floorAmount,
                ExplanationFormat.Amount, mcr.AbsoluteFloorSource, Regulation.Alvirio.Mcr,
                note: "The amount is revised periodically.");
            group = Derive(b, "alvirio.mcr", "Minimum capital requirement (MCR)", mcr.Mcr,
                "MAX({0},{1})", [combined, floorCell], ExplanationFormat.Amount,
                "Larger of the combined MCR and the absolute floor", "Minimum capital requirement",
                Regulation.Alvirio.Mcr, mcrAnchors);
        }
        else
        {
            // No floor amount: the MCR is the combined MCR.
            b.NotApplicable("alvirio.mcr.floor", "Absolute floor", mcr.AbsoluteFloorSource,
                ExplanationFormat.Amount, Regulation.Alvirio.Mcr);
            group = Derive(b, "alvirio.mcr", "Minimum capital requirement (MCR)", mcr.Mcr,
                "{0}", [combined], ExplanationFormat.Amount,
                "Combined MCR (the absolute floor is not applied)", "Minimum capital requirement",
                Regulation.Alvirio.Mcr, mcrAnchors);
        }

        // Only a status that starts with "Calculated from" (ordinal, case-sensitive match) counts
        // as normal. Any other status is raised as an issue even though the MCR was derived.
        if (!mcr.Status.StartsWith("Calculated from", StringComparison.Ordinal))
        {
            b.Issue(mcr.Status);
        }

        // The MCR cell becomes the group result and is also returned, so the own-funds group can
        // refer to it.
        b.GroupResult(group);
        return group;
    }

    /// <summary>
    /// ownFunds, scr and mcr are cell references. mcr is null when no MCR was calculated, and then
    /// the tier-2 MCR limit and the MCR ratio are not derived.
    /// </summary>
    private static void AddEligibleOwnFunds(
        ExplanationBuilder b, ExplanationContext context, string ownFunds, string scr, string? mcr)
    {
        var summary = context.Results.Summary;
        var tiering = context.Results.OwnFundsTiering;
        b.Group("Eligible own funds", "Own funds by tier and the amounts eligible to cover the SCR and " +
            "the MCR (Art 82): for the SCR, tier 2 + tier 3 at most 50% and tier 3 below 15%; for the " +
            "MCR, tier 2 at most 20% and no tier 3; restricted tier 1 below 20% of tier 1.");
        string[] eligibleScrAnchors = ["Summary.EligibleOwnFundsScr", "Metric:Eligible own funds (SCR)"];
        string[] ratioAnchors = ["Summary.EligibleOwnFundsSolvencyRatio", "Metric:Solvency ratio on eligible own funds"];

        // Every path assigns both variables, which lets the MCR ratio and the final group result
        // below use them after either branch.
        string eligibleScr, eligibleMcr;
        // Without tier amounts, both eligible amounts equal own funds before tier limits. The
        // tiered ratio is shown as not applicable because it would just repeat the plain solvency
        // ratio.
        if (!tiering.Applied)
        {
            eligibleScr = Derive(b, "alvirio.of.eligible.scr", "Own funds used for the SCR",
                summary.EligibleOwnFundsScr, "{0}", [ownFunds], ExplanationFormat.Amount,
                "Own funds before tier limits", "Own funds before tier limits", Regulation.Alvirio.Tiering,
                eligibleScrAnchors,
                "Tier limits are not applied: no own-funds tier amounts are supplied (scalar " +
                "parameters \"OwnFundsTier1Unrestricted\", \"OwnFundsTier1Restricted\", " +
                "\"OwnFundsTier2\", \"OwnFundsTier3\").");
            eligibleMcr = Derive(b, "alvirio.of.eligible.mcr", "Own funds used for the MCR",
                summary.EligibleOwnFundsMcr, "{0}", [ownFunds], ExplanationFormat.Amount,
                "Own funds before tier limits", "Own funds before tier limits", Regulation.Alvirio.Tiering,
                ["Summary.EligibleOwnFundsMcr"]);
            b.NotApplicable("alvirio.of.eligible.ratio", "Solvency ratio on eligible own funds",
                "Not shown: no own-funds tier amounts are supplied, so the solvency ratio above uses " +
                "own funds before tier limits.", ExplanationFormat.Ratio, Regulation.Alvirio.Tiering,
                ratioAnchors);
        }
        else
        {
            var restrictedTier1 = b.Input("alvirio.of.t1r", "Tier 1 restricted", tiering.Tier1Restricted,
                ExplanationFormat.Amount,
                "Scalar parameters: \"OwnFundsTier1Restricted\"", Regulation.Alvirio.Tiering);
            var tier2 = b.Input("alvirio.of.t2", "Tier 2", tiering.Tier2, ExplanationFormat.Amount,
                "Scalar parameters: \"OwnFundsTier2\"", Regulation.Alvirio.Tiering);
            var tier3 = b.Input("alvirio.of.t3", "Tier 3", tiering.Tier3, ExplanationFormat.Amount,
                "Scalar parameters: \"OwnFundsTier3\"", Regulation.Alvirio.Tiering);
            // When tier 1 unrestricted is not supplied, it is the reconciling item; for example,
            // own funds of 1,000 less 100 restricted, 200 tier 2 and 50 tier 3 gives 650. When it
            // is supplied, a gap of more than 0.005 from own funds adds a note, and the supplied
            // tiers are still used.
            var unrestrictedTier1 = tiering.Tier1UnrestrictedDerived
                ? Derive(b, "alvirio.of.t1u", "Tier 1 unrestricted", tiering.Tier1Unrestricted,
                    "{0}-{1}-{2}-{3}", [ownFunds, restrictedTier1, tier2, tier3], ExplanationFormat.Amount,
                    "Own funds − the other tiers", "Tier 1 unrestricted (reconciling item)",
                    Regulation.Alvirio.Tiering,
                    note: "Not supplied: taken as own funds less the other tiers, so the tiers " +
                        "add up to the calculated own funds.")
                : b.Input("alvirio.of.t1u", "Tier 1 unrestricted", tiering.Tier1Unrestricted,
                    ExplanationFormat.Amount,
                    "Scalar parameters: \"OwnFundsTier1Unrestricted\"", Regulation.Alvirio.Tiering,
                    note: Math.Abs(tiering.ReconciliationDifference) > 0.005
                        ? "The supplied tiers add up to " + Money(tiering.TierTotal) + ", " +
                          Money(tiering.ReconciliationDifference) +
                          " away from own funds before tier limits; the tiers are used."
                        : string.Empty);
            // A limit of 25% of unrestricted tier 1 is the same as a limit of 20% of total tier 1,
            // since 25 ÷ 125 = 20%. For example, with 650 unrestricted the limit is 162.5, so 200
            // restricted keeps 162.5. A negative unrestricted amount gives a limit of 0.
            var excessRestricted = Derive(b, "alvirio.of.t1r.eligible", "Restricted tier 1 counted as tier 1",
                tiering.EligibleRestrictedTier1, "MIN({0},0.25*MAX(0,{1}))",
                [restrictedTier1, unrestrictedTier1], ExplanationFormat.Amount,
                "Restricted tier 1, at most 25% of unrestricted tier 1 (below 20% of tier 1)",
                "Restricted tier 1 within the limit", Regulation.Alvirio.Tiering);
            // The excess is what remains after the limit; in the example above, 200 − 162.5 =
            // 37.5. This cell must follow the eligible cell it subtracts.
            var restrictedExcess = Derive(b, "alvirio.of.t1r.excess", "Restricted tier 1 counted as tier 2",
                tiering.RestrictedTier1AsTier2, "{0}-{1}",
                [restrictedTier1, excessRestricted], ExplanationFormat.Amount,
                "Restricted tier 1 above the limit", "Excess restricted tier 1",
                Regulation.Alvirio.Tiering, note: "Counted with tier 2.");
            // Tier 1 and tier 2 with the excess together account for every restricted amount
            // exactly once.
            var tier1 = Derive(b, "alvirio.of.tier1", "Tier 1", tiering.Tier1, "{0}+{1}",
                [unrestrictedTier1, excessRestricted], ExplanationFormat.Amount,
                "Unrestricted + restricted within the limit", "Tier 1", Regulation.Alvirio.Tiering);
            var tier2Held = Derive(b, "alvirio.of.tier2", "Tier 2 with excess restricted tier 1",
                tiering.Tier2WithExcessRestricted, "{0}+{1}", [tier2, restrictedExcess],
                ExplanationFormat.Amount, "Tier 2 + excess restricted tier 1",
                "Tier 2 before the limits", Regulation.Alvirio.Tiering);
            // Tier 2 here already includes the excess restricted tier 1. A negative SCR is treated
            // as zero, which makes the limit zero.
            var tier2ForScr = Derive(b, "alvirio.of.t2.scr", "Tier 2 eligible for the SCR",
                tiering.EligibleTier2Scr, "MIN({0},0.5*MAX(0,{1}))", [tier2Held, scr],
                ExplanationFormat.Amount, "Tier 2, at most 50% of the SCR",
                "Eligible tier 2 (Art 82(1)(c))", Regulation.Alvirio.Tiering);
            // Takes the smallest of three amounts: the tier 3 held, 15% of the SCR, and the room
            // that eligible tier 2 leaves under 50% of the SCR. For example, with an SCR of 1,000,
            // tier 3 of 200 and eligible tier 2 of 450, it is min(200, 150, 50) = 50. It depends
            // on tier2ForScr, so it must come after it.
            var tier3ForScr = Derive(b, "alvirio.of.t3.scr", "Tier 3 eligible for the SCR",
                tiering.EligibleTier3Scr, "MIN({0},0.15*MAX(0,{1}),MAX(0,0.5*MAX(0,{1})-{2}))",
                [tier3, scr, tier2ForScr], ExplanationFormat.Amount,
                "Tier 3, below 15% of the SCR and within 50% of the SCR together with tier 2",
                "Eligible tier 3 (Art 82(1)(b)–(c))", Regulation.Alvirio.Tiering);
            // The cell carries a note only when tier 1 is below half of the SCR; the eligible
            // amount itself is not reduced.
            eligibleScr = Derive(b, "alvirio.of.eligible.scr", "Eligible own funds for the SCR",
                tiering.EligibleOwnFundsScr, "{0}+{1}+{2}", [tier1, tier2ForScr, tier3ForScr],
                ExplanationFormat.Amount, "Tier 1 + eligible tier 2 + eligible tier 3",
                "Eligible own funds to cover the SCR", Regulation.Alvirio.Tiering, eligibleScrAnchors,
                tiering.Tier1MinimumMetScr ? string.Empty
                    : "Tier 1 is below half of the SCR (Art 82(1)(a)).");
            // The ratio cell is derived only when the summary holds a ratio. Otherwise RatioReason
            // gives the explanation, and the anchors stay on the cell either way.
            if (summary.EligibleOwnFundsSolvencyRatio is { } tieredRatio)
            {
                Derive(b, "alvirio.of.eligible.ratio", "Solvency ratio on eligible own funds", tieredRatio,
                    "{0}/{1}", [eligibleScr, scr], ExplanationFormat.Ratio, "Eligible own funds ÷ SCR",
                    "Solvency ratio after the tier limits", Regulation.Alvirio.Tiering, ratioAnchors);
            }
            else
            {
                b.NotApplicable("alvirio.of.eligible.ratio", "Solvency ratio on eligible own funds",
                    RatioReason(summary), ExplanationFormat.Ratio, Regulation.Alvirio.Tiering, ratioAnchors);
            }

            // The MCR limits need both the MCR cell and the tiering MCR value. For example, tier 2
            // of 300 with an MCR of 250 keeps 0.2 × 250 = 50. Tier 3 is never added on this path.
            if (mcr is not null && tiering.Mcr is not null)
            {
                var tier2ForMcr = Derive(b, "alvirio.of.t2.mcr", "Tier 2 eligible for the MCR",
                    tiering.EligibleTier2Mcr, "MIN({0},0.2*MAX(0,{1}))", [tier2Held, mcr],
                    ExplanationFormat.Amount, "Tier 2, at most 20% of the MCR; tier 3 is not eligible",
                    "Eligible tier 2 (Art 82(2)(b))", Regulation.Alvirio.Tiering);
                eligibleMcr = Derive(b, "alvirio.of.eligible.mcr", "Eligible own funds for the MCR",
                    tiering.EligibleOwnFundsMcr, "{0}+{1}", [tier1, tier2ForMcr],
                    ExplanationFormat.Amount, "Tier 1 + eligible tier 2",
                    "Eligible own funds to cover the MCR", Regulation.Alvirio.Tiering, ["Summary.EligibleOwnFundsMcr"],
                    tiering.Tier1MinimumMetMcr ? string.Empty
                        : "Tier 1 is below 80% of the MCR (Art 82(2)(a)).");
            }
            else
            {
                // Without an MCR, tier 2 is counted in full and tier 3 is left out, under the same
                // id and anchor as the limited cell.
                eligibleMcr = Derive(b, "alvirio.of.eligible.mcr", "Own funds for the MCR (tier 1 + tier 2)",
                    tiering.EligibleOwnFundsMcr, "{0}+{1}", [tier1, tier2Held], ExplanationFormat.Amount,
                    "Tier 1 + tier 2 (the MCR limits need the MCR)", "Tier 1 and tier 2 own funds",
                    Regulation.Alvirio.Tiering, ["Summary.EligibleOwnFundsMcr"]);
            }

            // A status ending in "amounts." (ordinal match) is treated as normal; any other status
            // is raised as an issue.
            if (!tiering.Status.EndsWith("amounts.", StringComparison.Ordinal))
            {
                b.Issue(tiering.Status);
            }
        }

        var mcrAnchors = new[] { "Summary.McrRatio", "Metric:MCR ratio" };
        // The MCR ratio divides eligibleMcr by the MCR cell, so it is derived only when both the
        // MCR reference and the summary ratio exist. When there is no tiering, eligibleMcr is own
        // funds before tier limits.
        if (mcr is not null && summary.McrRatio is { } mcrRatio)
        {
            Derive(b, "alvirio.mcr.ratio", "MCR coverage ratio", mcrRatio, "{0}/{1}",
                [eligibleMcr, mcr], ExplanationFormat.Ratio, "Own funds for the MCR ÷ MCR",
                "MCR coverage ratio", Regulation.Alvirio.Mcr, mcrAnchors);
        }
        else
        {
            // A missing MCR has its own reason. Otherwise RatioReason explains why the summary has
            // no ratio.
            b.NotApplicable("alvirio.mcr.ratio", "MCR coverage ratio",
                mcr is null
                    ? "Not shown: the minimum capital requirement is not calculated."
                    : RatioReason(summary),
                ExplanationFormat.Ratio, Regulation.Alvirio.Mcr, mcrAnchors);
        }

        // On both paths the group result is the cell for own funds covering the SCR: own funds
        // before tier limits when no tier amounts are supplied, and the tiered eligible amount
        // otherwise.
        b.GroupResult(eligibleScr);
    }
}
