/*
 * Builds the explanation groups for the local capital regimes on a projected year row: Australia
 * LAGIC, Hong Kong RBC, Singapore RBC 2, Swiss SST, South Africa SAM and the S&P capital model.
 * Each method follows the same path. It picks a group description from whether the regime's
 * headline figure is present and whether the row is the opening step. It turns the row's
 * projection status into one shared blank reason. It then adds an input node or a not-applicable
 * node for each figure, and ends with derived ratio nodes. Those ratio nodes take the keys
 * returned for their numerator and denominator, so those nodes must be built first.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Explains one row's LAGIC cells. The PCA is the figure that decides whether the group counts
    /// as available, and it is the denominator of the coverage ratio.
    /// </summary>
    private static void LagicGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // A null status becomes an empty string, and surrounding spaces are trimmed. Both then
        // fall to the default arm of the switch below, unless the trimmed text is exactly one of
        // the two named statuses.
        var status = (row.LagicProjectionStatus ?? string.Empty).Trim();
        // Availability depends only on the PCA. It chooses the group text here and the reason
        // given for a missing coverage ratio further down.
        var available = row.LagicProjectedPca.HasValue;
        // Step 0 is the opening row, so it gets the opening-balance-sheet wording. Later steps get
        // the run-off description.
        b.Group(
            "Australia LAGIC at this date",
            available
                ? row.Step == 0
                    ? "The opening LAGIC result on the opening balance sheet."
                    : "Recalculated on the projected positions and liabilities; the LAGIC_ risk margins, premiums and payments run off with each liability's cash flows and the capital instruments, deductions and supervisory adjustment are held at their opening value."
                : "The LAGIC result is not shown at this date.");
        // The matching is exact and case-sensitive. For example, "disabled" or "Not Projected"
        // falls to the generic reason that sends the reader to the row's LAGIC note. This one text
        // is reused for every blank cell in the group.
        var blank = status switch
        {
            "Disabled" => "Not projected: LAGIC was switched off when the projection ran.",
            "Not projected" => "LAGIC is not recalculated at later dates: ProjectLAGIC is FALSE on the LAGIC tab. The opening result is on the year-0 row.",
            _ => "The LAGIC calculation did not give a result at this date; see the LAGIC note of this row.",
        };
        // Both branches return the node's key. That key is kept in pca so the coverage formula can
        // refer to it as its denominator, even when the PCA cell is blank.
        var pca = row.LagicProjectedPca is not { } p
            ? b.NotApplicable("proj.lagic.pca", "LAGIC prescribed capital amount (PCA)", blank, cells: ["LagicProjectedPca"])
            : b.Input("proj.lagic.pca", "LAGIC prescribed capital amount (PCA)", p, ExplanationFormat.Amount,
                row.Step == 0 ? "Opening PCA" : "PCA recalculated at this date",
                Regulation.Lagic.Pca, cells: ["LagicProjectedPca"]);
        // Built before the coverage node because its returned key is the numerator {0} of that
        // node's formula.
        var capital = row.LagicProjectedCapitalBase is not { } cb
            ? b.NotApplicable("proj.lagic.capital", "LAGIC capital base", blank, cells: ["LagicProjectedCapitalBase"])
            : b.Input("proj.lagic.capital", "LAGIC capital base", cb, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening capital base (CET1 + AT1 + Tier 2)"
                    : "Capital base at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Lagic.CapitalBase, cells: ["LagicProjectedCapitalBase"]);
        // CET1 is shown for information only. Its result is not kept because no ratio here refers
        // to it.
        if (row.LagicProjectedCet1 is { } cet1)
            b.Input("proj.lagic.cet1", "Common Equity Tier 1", cet1, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening Common Equity Tier 1"
                    : "Common Equity Tier 1 at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Lagic.CapitalBase, cells: ["LagicProjectedCet1"]);
        else
            b.NotApplicable("proj.lagic.cet1", "Common Equity Tier 1", blank, cells: ["LagicProjectedCet1"]);
        // The coverage node records the formula "{0}/{1}" over the capital and PCA keys. For
        // example, a capital base of 150 and a PCA of 100 gives 1.5. The row supplies the value,
        // and this code does not recompute it.
        if (row.LagicProjectedCoverage is { } coverage)
            Derive(b, "proj.lagic.coverage", "PCA coverage", coverage, "{0}/{1}", [capital, pca],
                "Capital base ÷ PCA", "PCA coverage at this date",
                ExplanationFormat.Ratio, Regulation.Lagic.Coverage, cells: ["LagicProjectedCoverage"]);
        else
            b.NotApplicable("proj.lagic.coverage", "PCA coverage",
                available ? "No ratio: the PCA is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["LagicProjectedCoverage"]);
    }

    /// <summary>
    /// Explains one row's HK RBC cells. The PCA drives both the MCA and the solvency ratio, so it
    /// is built first.
    /// </summary>
    private static void HkRbcGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        var status = (row.HkRbcProjectionStatus ?? string.Empty).Trim();
        // Only the PCA decides availability. A row with a capital base but no PCA is still treated
        // as not available.
        var available = row.HkRbcProjectedPca.HasValue;
        b.Group(
            "Hong Kong RBC at this date",
            available
                ? row.Step == 0
                    ? "The opening HK RBC result on the opening balance sheet."
                    : "Recalculated on the projected positions and liabilities; the HKRBC_ MOCE, premiums and average liabilities run off with each liability's cash flows, the valuation adjustment and the catastrophe inputs follow the projected best estimate, the transitional reduction ends after 30 June 2027, and the capital instruments and deductions are held at their opening value."
                : "The HK RBC result is not shown at this date.");
        var blank = status switch
        {
            "Disabled" => "Not projected: Hong Kong RBC was switched off when the projection ran.",
            "Not projected" => "HK RBC is not recalculated at later dates: ProjectHKRBC is FALSE on the HKRBC tab. The opening result is on the year-0 row.",
            _ => "The HK RBC calculation did not give a result at this date; see the HK RBC note of this row.",
        };
        // The returned key is used twice below: as {0} in the MCA formula and as {1} in the
        // solvency ratio.
        var pca = row.HkRbcProjectedPca is not { } p
            ? b.NotApplicable("proj.hkrbc.pca", "HK RBC prescribed capital amount (PCA)", blank, cells: ["HkRbcProjectedPca"])
            : b.Input("proj.hkrbc.pca", "HK RBC prescribed capital amount (PCA)", p, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening PCA"
                    : "PCA recalculated at this date (the r.47 shocks on the projected base curve)",
                Regulation.HkRbc.Pca, cells: ["HkRbcProjectedPca"]);
        // The MCA is recorded as half the PCA. For example, a PCA of 200 gives an MCA of 100. The
        // text says this is before any transitional reduction.
        if (row.HkRbcProjectedMca is { } mca)
            Derive(b, "proj.hkrbc.mca", "HK RBC minimum capital amount (MCA)", mca, "0.5*{0}", [pca],
                "50% of the PCA (r.5(3))",
                row.Step == 0
                    ? "Opening MCA: 50% of the PCA before any transitional reduction"
                    : "MCA at this date: 50% of the PCA before any transitional reduction (r.88)",
                ExplanationFormat.Amount, Regulation.HkRbc.Mca, cells: ["HkRbcProjectedMca"]);
        else
            b.NotApplicable("proj.hkrbc.mca", "HK RBC minimum capital amount (MCA)", blank, cells: ["HkRbcProjectedMca"]);
        // The numerator of the solvency ratio. At step 0 it is described by its tiers, and at
        // later steps as coming from projected net assets.
        var capital = row.HkRbcProjectedCapitalBase is not { } cb
            ? b.NotApplicable("proj.hkrbc.capital", "HK RBC capital base", blank, cells: ["HkRbcProjectedCapitalBase"])
            : b.Input("proj.hkrbc.capital", "HK RBC capital base", cb, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening capital base (Unlimited Tier 1 + Limited Tier 1 + Tier 2)"
                    : "Capital base at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.HkRbc.CapitalBase, cells: ["HkRbcProjectedCapitalBase"]);
        // Same pattern as the LAGIC coverage: "{0}/{1}" over the capital base and PCA keys, with
        // the value taken from the row.
        if (row.HkRbcProjectedSolvencyRatio is { } ratio)
            Derive(b, "proj.hkrbc.ratio", "HK RBC solvency ratio", ratio, "{0}/{1}", [capital, pca],
                "Capital base ÷ PCA", "Solvency ratio at this date",
                ExplanationFormat.Ratio, Regulation.HkRbc.Ratio, cells: ["HkRbcProjectedSolvencyRatio"]);
        else
            b.NotApplicable("proj.hkrbc.ratio", "HK RBC solvency ratio",
                available ? "No ratio: the PCA is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["HkRbcProjectedSolvencyRatio"]);
    }

    /// <summary>
    /// Explains one row's SG RBC 2 cells. Here the TRR takes the place of the PCA as the
    /// availability test and as the denominator.
    /// </summary>
    private static void SgRbcGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // Handled like the other regimes: null becomes empty and is trimmed, and only the exact
        // strings "Disabled" and "Not projected" get their own reasons.
        var status = (row.SgRbcProjectionStatus ?? string.Empty).Trim();
        var available = row.SgRbcProjectedTrr.HasValue;
        b.Group(
            "Singapore RBC 2 at this date",
            available
                ? row.Step == 0
                    ? "The opening SG RBC 2 result on the opening balance sheet."
                    : "Recalculated on the projected positions and liabilities; the SGRBC_ PADs, reserves, premiums and gross policy liabilities run off with each liability's cash flows, the valuation adjustment, the supplied C1 amounts and the allowances follow the projected best estimate, the closed book has no premium growth part of the operational risk, and the capital instruments and financial resource adjustment items are held at their opening value."
                : "The SG RBC 2 result is not shown at this date.");
        var blank = status switch
        {
            "Disabled" => "Not projected: Singapore RBC 2 was switched off when the projection ran.",
            "Not projected" => "SG RBC 2 is not recalculated at later dates: ProjectSGRBC is FALSE on the SGRBC tab. The opening result is on the year-0 row.",
            _ => "The SG RBC 2 calculation did not give a result at this date; see the SG RBC 2 note of this row.",
        };
        // The TRR key is reused as {0} in the MCR formula and as {1} in the capital adequacy
        // ratio.
        var trr = row.SgRbcProjectedTrr is not { } t
            ? b.NotApplicable("proj.sgrbc.trr", "SG RBC 2 total risk requirement (TRR)", blank, cells: ["SgRbcProjectedTrr"])
            : b.Input("proj.sgrbc.trr", "SG RBC 2 total risk requirement (TRR)", t, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening TRR"
                    : "TRR recalculated at this date (the Table 4E adjustments on the projected risk-free curve)",
                Regulation.SgRbc.Trr, cells: ["SgRbcProjectedTrr"]);
        // The MCR is recorded as "0.5*{0}" over the TRR key. For example, a TRR of 80 gives 40.
        if (row.SgRbcProjectedMcr is { } mcr)
            Derive(b, "proj.sgrbc.mcr", "SG RBC 2 minimum capital requirement (MCR)", mcr, "0.5*{0}", [trr],
                "50% of the TRR (2.2.1(b))",
                row.Step == 0 ? "Opening MCR: 50% of the PCR" : "MCR at this date: 50% of the PCR",
                ExplanationFormat.Amount, Regulation.SgRbc.Mcr, cells: ["SgRbcProjectedMcr"]);
        else
            b.NotApplicable("proj.sgrbc.mcr", "SG RBC 2 minimum capital requirement (MCR)", blank, cells: ["SgRbcProjectedMcr"]);
        // Financial resources are the numerator of the CAR. The step-0 wording lists Tier 1, Tier
        // 2 and the regulatory adjustment.
        var resources = row.SgRbcProjectedFinancialResources is not { } fr
            ? b.NotApplicable("proj.sgrbc.fr", "SG RBC 2 financial resources", blank, cells: ["SgRbcProjectedFinancialResources"])
            : b.Input("proj.sgrbc.fr", "SG RBC 2 financial resources", fr, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening financial resources (Tier 1 + Tier 2 + regulatory adjustment)"
                    : "Financial resources at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.SgRbc.FinancialResources, cells: ["SgRbcProjectedFinancialResources"]);
        // The CAR is "{0}/{1}" over the resources and TRR keys. For example, resources of 120 over
        // a TRR of 100 gives 1.2.
        if (row.SgRbcProjectedCar is { } car)
            Derive(b, "proj.sgrbc.car", "SG RBC 2 capital adequacy ratio (CAR)", car, "{0}/{1}", [resources, trr],
                "Financial resources ÷ TRR", "Capital adequacy ratio at this date",
                ExplanationFormat.Ratio, Regulation.SgRbc.Car, cells: ["SgRbcProjectedCar"]);
        else
            b.NotApplicable("proj.sgrbc.car", "SG RBC 2 capital adequacy ratio (CAR)",
                available ? "No ratio: the TRR is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["SgRbcProjectedCar"]);
    }

    /// <summary>
    /// Explains one row's Swiss SST cells. The target capital is the availability test and the
    /// denominator, and the RTK is the numerator.
    /// </summary>
    private static void SstGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        var status = (row.SstProjectionStatus ?? string.Empty).Trim();
        // If the target capital is missing, the whole group is reported as not shown, even if the
        // MVM or RTK are present.
        var available = row.SstProjectedTargetCapital.HasValue;
        b.Group(
            "Swiss SST at this date",
            available
                ? row.Step == 0
                    ? "The opening SST result on the opening balance sheet, at ScenarioSimulations with the opening seed (the same count and seed as the later dates)."
                    : "Recalculated on the projected positions and liabilities at ScenarioSimulations with the opening seed; the SST tab's life additions, health inputs and MVM amounts follow the projected best estimate, the non-life volumes run off with the non-life cash flows, and the scenarios and capital items are held at their opening value."
                : "The SST result is not shown at this date.");
        var blank = status switch
        {
            "Disabled" => "Not projected: the Swiss SST was switched off when the projection ran.",
            "Not projected" => "The SST is not recalculated at later dates: ProjectSST is FALSE on the SST tab. The opening result is on the year-0 row.",
            _ => "The SST calculation did not give a result at this date; see the SST note of this row.",
        };
        // Both steps share the same description suffix, and only the prefix changes between the
        // opening figure and the recalculated one.
        var tc = row.SstProjectedTargetCapital is not { } t
            ? b.NotApplicable("proj.sst.tc", "SST target capital", blank, cells: ["SstProjectedTargetCapital"])
            : b.Input("proj.sst.tc", "SST target capital", t, ExplanationFormat.Amount,
                (row.Step == 0 ? "Opening target capital" : "Target capital recalculated at this date") + ": the simulated ES at 1% of ΔRTK",
                Regulation.Sst.TargetCapital, cells: ["SstProjectedTargetCapital"]);
        // The MVM is informational. Its key is not kept because the ratio below does not use it.
        if (row.SstProjectedMvm is { } mvm)
            b.Input("proj.sst.mvm", "SST market value margin", mvm, ExplanationFormat.Amount,
                "The MVM in the SST balance sheet at this date",
                Regulation.Sst.Mvm, cells: ["SstProjectedMvm"]);
        else
            b.NotApplicable("proj.sst.mvm", "SST market value margin", blank, cells: ["SstProjectedMvm"]);
        // The RTK key becomes {0} of the SST ratio. At later steps the description includes any
        // unhedged FX translation.
        var rtk = row.SstProjectedRtk is not { } k
            ? b.NotApplicable("proj.sst.rtk", "SST risk-bearing capital (RTK)", blank, cells: ["SstProjectedRtk"])
            : b.Input("proj.sst.rtk", "SST risk-bearing capital (RTK)", k, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening RTK"
                    : "RTK at this date from the projected SST balance sheet, plus any unhedged FX translation",
                Regulation.Sst.Rtk, cells: ["SstProjectedRtk"]);
        // The SST ratio is "{0}/{1}" over the RTK and target capital keys. For example, an RTK of
        // 180 and a target capital of 100 gives 1.8.
        if (row.SstProjectedRatio is { } ratio)
            Derive(b, "proj.sst.ratio", "SST ratio", ratio, "{0}/{1}", [rtk, tc],
                "RTK ÷ target capital", "SST ratio at this date",
                ExplanationFormat.Ratio, Regulation.Sst.Ratio, cells: ["SstProjectedRatio"]);
        else
            b.NotApplicable("proj.sst.ratio", "SST ratio",
                available ? "No ratio: the target capital is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["SstProjectedRatio"]);
    }

    /// <summary>
    /// Explains one row's SAM cells. The SCR is the availability test and the cover ratio's
    /// denominator.
    /// </summary>
    private static void SamGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        var status = (row.SamProjectionStatus ?? string.Empty).Trim();
        var available = row.SamProjectedScr.HasValue;
        b.Group(
            "South Africa SAM at this date",
            available
                ? row.Step == 0
                    ? "The opening SAM result on the opening balance sheet."
                    : "Recalculated on the projected positions and liabilities; the SAM_ premiums, capital at risk and expenses run off with each liability's cash flows, the valuation adjustment and the supplied requirements follow the projected best estimate, and the capital items are held at their opening value."
                : "The SAM result is not shown at this date.");
        // The fallback reason points to the row's SAM note for any status other than the two named
        // ones, including an empty status.
        var blank = status switch
        {
            "Disabled" => "Not projected: South Africa SAM was switched off when the projection ran.",
            "Not projected" => "SAM is not recalculated at later dates: ProjectSAM is FALSE on the SAM tab. The opening result is on the year-0 row.",
            _ => "The SAM calculation did not give a result at this date; see the SAM note of this row.",
        };
        // The SCR key is kept as {1} of the cover ratio.
        var scr = row.SamProjectedScr is not { } s
            ? b.NotApplicable("proj.sam.scr", "SAM solvency capital requirement (SCR)", blank, cells: ["SamProjectedScr"])
            : b.Input("proj.sam.scr", "SAM solvency capital requirement (SCR)", s, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening SCR"
                    : "SCR recalculated at this date (the FSI 4.1 shocks on the projected curves)",
                Regulation.Sam.Scr, cells: ["SamProjectedScr"]);
        // The MCR is added as a plain input, not a derived node, so the description carries its
        // formula as text only. The result is not kept because no formula here refers to it.
        if (row.SamProjectedMcr is { } mcr)
            b.Input("proj.sam.mcr", "SAM minimum capital requirement (MCR)", mcr, ExplanationFormat.Amount,
                (row.Step == 0 ? "Opening MCR" : "MCR at this date") + ": max(min(max(linear MCR, 25% × SCR), 45% × SCR), the absolute minimum)",
                Regulation.Sam.Mcr, cells: ["SamProjectedMcr"]);
        else
            b.NotApplicable("proj.sam.mcr", "SAM minimum capital requirement (MCR)", blank, cells: ["SamProjectedMcr"]);
        // Eligible own funds are the numerator of the cover ratio, and this node is cited under
        // the SCR eligibility rule.
        var eligible = row.SamProjectedEligibleOwnFunds is not { } e
            ? b.NotApplicable("proj.sam.of", "SAM eligible own funds", blank, cells: ["SamProjectedEligibleOwnFunds"])
            : b.Input("proj.sam.of", "SAM eligible own funds", e, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening eligible own funds for the SCR"
                    : "Eligible own funds at this date from the projected net assets, plus any unhedged FX translation",
                Regulation.Sam.EligibilityScr, cells: ["SamProjectedEligibleOwnFunds"]);
        // The cover ratio is "{0}/{1}" over the own funds and SCR keys. For example, own funds of
        // 130 over an SCR of 100 gives 1.3.
        if (row.SamProjectedScrCover is { } cover)
            Derive(b, "proj.sam.cover", "SAM SCR cover ratio", cover, "{0}/{1}", [eligible, scr],
                "Eligible own funds ÷ SCR", "SCR cover ratio at this date",
                ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, cells: ["SamProjectedScrCover"]);
        else
            b.NotApplicable("proj.sam.cover", "SAM SCR cover ratio",
                available ? "No ratio: the SCR is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["SamProjectedScrCover"]);
    }

    /// <summary>
    /// Explains one row's S&amp;P capital model cells. There are four requirement levels, TAC, two
    /// capital ratios and a text category. Availability depends only on the 99.5% requirement.
    /// </summary>
    private static void SandPGroup(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // The status is normalised the same way as for the other regimes, and the blank reason
        // below is shared by every requirement level, by TAC and by the category.
        var status = (row.SandPProjectionStatus ?? string.Empty).Trim();
        var available = row.SandPProjectedRequirement.HasValue;
        b.Group(
            "S&P capital model at this date",
            available
                ? row.Step == 0
                    ? "The opening S&P result on the opening balance sheet."
                    : "Recalculated on the projected positions and liabilities; the SP_ premiums, reserves and net amounts at risk run off with each liability's cash flows, the catastrophe, product-specific and value-in-force amounts follow the projected best estimate, TAC starts from the projected net assets and the TAC adjustments are held at their opening value."
                : "The S&P result is not shown at this date.");
        var blank = status switch
        {
            "Disabled" => "Not projected: the S&P capital model was switched off when the projection ran.",
            "Not projected" => "The S&P capital model is not recalculated at later dates: ProjectSP is FALSE on the S&P tab. The opening result is on the year-0 row.",
            _ => "The S&P calculation did not give a result at this date; see the S&P note of this row.",
        };
        // One requirement level at this date, or the blank reason. Only the 99.5% and 99.99% nodes
        // are kept, because those are the only denominators of the two ratios below.
        string TotalNode(string key, string label, double? value, string level, string cell)
            => value is { } v
                ? b.Input(key, label, v, ExplanationFormat.Amount, $"S&P total capital requirement at the {level} confidence level at this date",
                    Regulation.SandP.Requirement, cells: [cell])
                : b.NotApplicable(key, label, blank, cells: [cell]);
        // This key is kept as the denominator of the 99.5% ratio.
        var requirement = TotalNode("proj.sandp.req", "S&P total requirement at 99.5%", row.SandPProjectedRequirement, "99.5%", "SandPProjectedRequirement");
        // The 99.8% and 99.95% levels still add their nodes, but their keys are discarded.
        TotalNode("proj.sandp.req998", "S&P total requirement at 99.8%", row.SandPProjectedSubstantialRequirement, "99.8%", "SandPProjectedSubstantialRequirement");
        TotalNode("proj.sandp.req9995", "S&P total requirement at 99.95%", row.SandPProjectedSevereRequirement, "99.95%", "SandPProjectedSevereRequirement");
        // This key is kept as the denominator of the 99.99% ratio.
        var extreme = TotalNode("proj.sandp.req9999", "S&P total requirement at 99.99%", row.SandPProjectedExtremeRequirement, "99.99%", "SandPProjectedExtremeRequirement");
        // TAC is the numerator shared by both ratios. At later steps its description says the TAC
        // adjustments are held at their opening value.
        var tac = row.SandPProjectedTotalAdjustedCapital is not { } tc
            ? b.NotApplicable("proj.sandp.tac", "S&P total adjusted capital", blank, cells: ["SandPProjectedTotalAdjustedCapital"])
            : b.Input("proj.sandp.tac", "S&P total adjusted capital", tc, ExplanationFormat.Amount,
                row.Step == 0
                    ? "Opening total adjusted capital"
                    : "Total adjusted capital at this date from the projected net assets, with the TAC adjustments at their opening value, plus any unhedged FX translation",
                Regulation.SandP.TotalAdjustedCapital, cells: ["SandPProjectedTotalAdjustedCapital"]);
        // The ratio is "{0}/{1}" over TAC and the 99.5% requirement. For example, a TAC of 250 and
        // a requirement of 200 gives 1.25.
        if (row.SandPProjectedRatio is { } ratio)
            Derive(b, "proj.sandp.ratio", "S&P capital ratio at 99.5%", ratio, "{0}/{1}", [tac, requirement],
                "TAC ÷ requirement at 99.5%", "Capital ratio at 99.5% at this date",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPProjectedRatio"]);
        else
            b.NotApplicable("proj.sandp.ratio", "S&P capital ratio at 99.5%",
                available ? "No ratio: the requirement is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["SandPProjectedRatio"]);
        // This ratio uses the same TAC key over the 99.99% requirement key.
        if (row.SandPProjectedExtremeRatio is { } extremeRatio)
            Derive(b, "proj.sandp.ratio9999", "S&P capital ratio at 99.99%", extremeRatio, "{0}/{1}", [tac, extreme],
                "TAC ÷ requirement at 99.99%", "Capital ratio at 99.99% at this date",
                ExplanationFormat.Ratio, Regulation.SandP.CapitalRatio, cells: ["SandPProjectedExtremeRatio"]);
        else
            b.NotApplicable("proj.sandp.ratio9999", "S&P capital ratio at 99.99%",
                available ? "No ratio: the requirement is not positive." : blank,
                ExplanationFormat.Ratio,
                cells: ["SandPProjectedExtremeRatio"]);
        // Null and empty categories both become not-applicable, while any non-empty string, even
        // whitespace, is shown as text. The blank node passes ExplanationFormat.Text so it keeps
        // the same format as the filled one.
        if (row.SandPProjectedCategory is { Length: > 0 } category)
            b.Text("proj.sandp.category", "S&P capital and earnings", category,
                "Table 8 of the Insurers Rating Methodology on the figures at this date: the highest level whose requirement TAC covers, else Fair, Marginal or Weak by the shortfall at 99.5%; Vulnerable with the regulatory breach flag (an indication, not S&P's assessment)",
                Regulation.SandP.CapitalAndEarnings, cells: ["SandPProjectedCategory"]);
        else
            b.NotApplicable("proj.sandp.category", "S&P capital and earnings", blank,
                ExplanationFormat.Text,
                cells: ["SandPProjectedCategory"]);
    }
}
