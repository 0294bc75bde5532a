/*
 * Builds the Solvency II and ICS parts of the explanation for one projected scenario-year row by
 * adding steps to an ExplanationBuilder. Steps are added in a fixed order so that later
 * derivations can cite the ids returned by earlier ones. SolvencyIiGroup records the risk margin,
 * own-funds bridge, transitional deduction and valuation-basis adjustment first. It then rebuilds
 * own funds from those ids and the balance-sheet total ids passed in, adds the SCR and a ratio
 * derived from the two, and returns the own-funds and SCR ids. IcsGroup hands projected rows to
 * ProjectedIcsSteps; otherwise it explains only the opening ICS figures and marks the ICS cells as
 * not applicable at later dates.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Returns the own-funds and SCR step ids, or (null, null) when Solvency II was not projected
    /// at all. totalAssets and totalLiabilities are ids of earlier steps and become the first two
    /// terms of the projected own-funds formula. year0 is only read for the held bridge. hasFx,
    /// hasUnhedgedFx and fxAdjustment only matter on the opening row, and run only feeds the
    /// HeldAtOpeningText suffix of the SCR source.
    /// </summary>
    private static (string? Assets, string? Liabilities) SolvencyIiGroup(
        ExplanationBuilder b,
        ProjectionScenarioYearResult row,
        ProjectionScenarioInput? scenario,
        bool opening,
        ProjectionScenarioYearResult? year0,
        string? totalAssets,
        string? totalLiabilities,
        bool hasFx,
        bool hasUnhedgedFx,
        double fxAdjustment,
        RunModel run)
    {
        // The opening flag comes from the caller and picks Dashboard wording for year 0 versus
        // recalculation wording for later dates throughout this method.
        b.Group("Solvency II at this date", opening
            ? "Year 0 repeats the Dashboard Solvency II result (Base scenario)."
            : "Solvency II recalculated on the projected balance sheet of this date.");

        // All three headline values being null is read as Solvency II having been off for the
        // whole run, not just missing at this date. A row with only some of them null falls
        // through to the per-item "Not calculated at this date" branches below.
        if (row.SolvencyIiScr is null
            && row.SolvencyIiEligibleOwnFunds is null
            && row.SolvencyIiRiskMargin is null)
        {
            // All seven Solvency II cells get the same switched-off reason here, so none is left
            // without an entry when the method returns early.
            b.NotApplicable("proj.alvirio.rm", "Risk margin", "Not projected: Solvency II was switched off when the projection ran.",
                ExplanationFormat.Amount, Regulation.Alvirio.RiskMargin, ["SolvencyIiRiskMargin"]);
            b.NotApplicable("proj.alvirio.bridge", "Own-funds bridge", "Not projected: Solvency II was switched off when the projection ran.",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, ["SolvencyIiOwnFundsBridge"]);
            b.NotApplicable("proj.alvirio.transitional", "Transitional deduction from technical provisions", "Not projected: Solvency II was switched off when the projection ran.", ExplanationFormat.Amount, null, ["SolvencyIiTransitionalDeduction"]);
            b.NotApplicable("proj.alvirio.discount", "Solvency II valuation basis adjustment", "Not projected: Solvency II was switched off when the projection ran.", ExplanationFormat.Amount, null, ["SolvencyIiDiscountBasisAdjustment"]);
            b.NotApplicable("proj.alvirio.of", "Own funds before tiering", "Not projected: Solvency II was switched off when the projection ran.",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, ["SolvencyIiEligibleOwnFunds"]);
            b.NotApplicable("proj.alvirio.scr", "Solvency capital requirement", "Not projected: Solvency II was switched off when the projection ran.",
                ExplanationFormat.Amount, Regulation.Alvirio.Scr, ["SolvencyIiScr"]);
            b.NotApplicable("proj.alvirio.ratio", "Solvency ratio", "Not projected: Solvency II was switched off when the projection ran.",
                ExplanationFormat.Ratio, null, ["SolvencyIiSolvencyRatio"]);
            // With no steps to cite, both ids are null rather than pointing at the not-applicable
            // entries above.
            return (null, null);
        }

        // --- Risk margin ---
        string? rmId = row.SolvencyIiRiskMargin is null
            ? b.NotApplicable("proj.alvirio.rm", "Risk margin", "Not calculated at this date.",
                ExplanationFormat.Amount, Regulation.Alvirio.RiskMargin, ["SolvencyIiRiskMargin"])
            : b.Input("proj.alvirio.rm", "Risk margin", row.SolvencyIiRiskMargin,
                cells: ["SolvencyIiRiskMargin"],
                note: opening
                    ? "Opening Solvency II risk margin (Dashboard, Base scenario)"
                    : "Recalculated at this date with the Dashboard method on the projected liabilities and curve",
                source: opening ? string.Empty : "The opening SCRs used for the risk margin run off at the entered risk-margin run-off rates.",
                reference: Regulation.Alvirio.RiskMargin);

        // --- Own-funds bridge ---
        string? bridgeId;
        // The rmId step just above, whether an input or a not-applicable entry, is reused as the
        // third own-funds term. The bridge has four cases: missing, opening (Dashboard value),
        // held at the year-0 amount, or any other projected value taken as an input.
        if (row.SolvencyIiOwnFundsBridge is null)
        {
            bridgeId = b.NotApplicable("proj.alvirio.bridge", "Own-funds bridge", "Not calculated at this date.",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, ["SolvencyIiOwnFundsBridge"]);
        }
        else if (opening)
        {
            // On the opening row the bridge is taken directly as the Dashboard figure, with no
            // derivation.
            bridgeId = b.Input("proj.alvirio.bridge", "Own-funds bridge", row.SolvencyIiOwnFundsBridge,
                cells: ["SolvencyIiOwnFundsBridge"],
                note: "Opening own-funds adjustments from the Dashboard own-funds bridge (subordinated debt, deductions and other items)",
                reference: Regulation.Alvirio.OwnFunds);
        }
        else if (year0?.SolvencyIiOwnFundsBridge is { } oBridge
            && scenario is not null && !scenario.ScaleRegulatoryOwnFundsBridgeWithBalanceSheet && !scenario.LinkQualifyingSubDebtToProjectedSubDebt)
        {
            // The held case needs a year-0 bridge, a known scenario, and both bridge scaling and
            // sub-debt linking switched off. The extra opening step is then cited by the
            // single-term formula "{0}", so a year-0 bridge of 120 is explained as 120 here.
            string oId = b.Input("proj.alvirio.bridge.opening", "Opening own-funds bridge", oBridge,
                note: "'ALVIRIO OF bridge' of the year-0 row");
            bridgeId = Derive(b, "proj.alvirio.bridge", "Own-funds bridge", row.SolvencyIiOwnFundsBridge,
                "{0}", [oId],
                "Held at the opening amount (scenario setting 'Scale reg. OF bridge' is off)",
                BridgeSource(scenario), cells: ["SolvencyIiOwnFundsBridge"], reference: Regulation.Alvirio.OwnFunds);
        }
        else
        {
            // Reached when the bridge is scaled or linked, or when the scenario or year-0 bridge
            // is missing; BridgeSource supplies the wording in each of these cases.
            bridgeId = b.Input("proj.alvirio.bridge", "Own-funds bridge", row.SolvencyIiOwnFundsBridge,
                cells: ["SolvencyIiOwnFundsBridge"],
                note: BridgeSource(scenario),
                reference: Regulation.Alvirio.OwnFunds);
        }

        // --- Transitional deduction, running off to nil on 1 January 2032; not applied at the opening row ---
        string? transitionalId;
        // transitionalId is set only for a non-zero deduction at a later date. A null id keeps the
        // term out of the own-funds formula, and on the opening row the deduction is already
        // inside the Dashboard own funds.
        if (opening)
        {
            b.NotApplicable("proj.alvirio.transitional", "Transitional deduction from technical provisions", "Year 0: included in the Dashboard own funds.", ExplanationFormat.Amount, null, ["SolvencyIiTransitionalDeduction"]);
            transitionalId = null;
        }
        else if (row.SolvencyIiTransitionalDeduction is null)
        {
            // A later row with no value still gets an entry so the cell is explained, but it adds
            // no formula term.
            b.NotApplicable("proj.alvirio.transitional", "Transitional deduction from technical provisions", "Not calculated at this date.", ExplanationFormat.Amount, null, ["SolvencyIiTransitionalDeduction"]);
            transitionalId = null;
        }
        else if (Math.Abs(row.SolvencyIiTransitionalDeduction.Value) <= 1e-9)
        {
            // Values within 1e-9 of zero are still shown, but the id stays null so the own-funds
            // formula gains no zero term.
            b.Input("proj.alvirio.transitional", "Transitional deduction from technical provisions", row.SolvencyIiTransitionalDeduction,
                cells: ["SolvencyIiTransitionalDeduction"],
                note: "No transitional deduction from technical provisions applies at this date");
            transitionalId = null;
        }
        else
        {
            // This is the only transitional branch whose id joins the own-funds formula.
            transitionalId = b.Input("proj.alvirio.transitional", "Transitional deduction from technical provisions", row.SolvencyIiTransitionalDeduction,
                cells: ["SolvencyIiTransitionalDeduction"],
                note: "Opening transitional deduction (Solvency II inputs) reduced in a straight line to nil on 1 January 2032",
                reference: Regulation.Alvirio.OwnFunds);
        }

        // --- Valuation-basis adjustment of the Solvency II best estimate; not applied at the opening row ---
        string? discountId;
        // The same four-way pattern as the transitional deduction: only a non-zero value at a
        // later date yields an id.
        if (opening)
        {
            b.NotApplicable("proj.alvirio.discount", "Solvency II valuation basis adjustment", "Year 0: the Dashboard best estimate already uses the volatility or matching adjustment.", ExplanationFormat.Amount, null, ["SolvencyIiDiscountBasisAdjustment"]);
            discountId = null;
        }
        else if (row.SolvencyIiDiscountBasisAdjustment is null)
        {
            // Missing at a later date: explained, but contributes no formula term.
            b.NotApplicable("proj.alvirio.discount", "Solvency II valuation basis adjustment", "Not calculated at this date.", ExplanationFormat.Amount, null, ["SolvencyIiDiscountBasisAdjustment"]);
            discountId = null;
        }
        else if (Math.Abs(row.SolvencyIiDiscountBasisAdjustment.Value) <= 1e-9)
        {
            // A zero adjustment means both valuation bases agree, so the id is left null and no
            // term is added.
            b.Input("proj.alvirio.discount", "Solvency II valuation basis adjustment", row.SolvencyIiDiscountBasisAdjustment,
                cells: ["SolvencyIiDiscountBasisAdjustment"],
                note: "No liability is discounted with a volatility or matching adjustment or carries a supplied time value of options and guarantees, so the best estimate is the same on both bases");
            discountId = null;
        }
        else
        {
            // This is the only discount branch whose id joins the own-funds formula, as a positive
            // term.
            discountId = b.Input("proj.alvirio.discount", "Solvency II valuation basis adjustment", row.SolvencyIiDiscountBasisAdjustment,
                cells: ["SolvencyIiDiscountBasisAdjustment"],
                note: "Remaining liability cash flows discounted on the projected risk-free curve less the same cash flows discounted with the volatility or matching adjustment of the opening date (moved with the scenario spread path when the volatility adjustment is in dynamic mode), less any supplied time value of options and guarantees run off with the liability's best estimate; unit-linked liabilities follow their assets",
                reference: Regulation.Valuation.BestEstimate,
                source: "Keeps the Solvency II best estimate on the same basis at every date.");
        }

        // --- Own funds and SCR ---
        string? ofId;
        // Own funds has four cases: missing, opening with an FX overlay, opening without one, or a
        // projected derivation from the steps above.
        if (row.SolvencyIiEligibleOwnFunds is null)
        {
            ofId = b.NotApplicable("proj.alvirio.of", "Own funds before tiering", "Not calculated at this date.",
                ExplanationFormat.Amount, Regulation.Alvirio.OwnFunds, ["SolvencyIiEligibleOwnFunds"]);
        }
        else if (opening && hasFx && Math.Abs(fxAdjustment) > 1e-9)
        {
            // On the opening row the reported own funds already include the FX adjustment, so it
            // is split back out. For own funds of 1000 with fxAdjustment 50, this step shows 950
            // and the derivation below adds 50 to return 1000.
            string oId = b.Input("proj.alvirio.of.opening", "Own funds before the FX overlay", row.SolvencyIiEligibleOwnFunds!.Value - fxAdjustment,
                note: "Opening Solvency II own funds before tiering (Dashboard, Base scenario)",
                reference: Regulation.Alvirio.OwnFunds);
            // The note wording depends only on hasUnhedgedFx; the amount is the fxAdjustment
            // passed in.
            string fxId = b.Input("proj.alvirio.of.fx", "FX overlay adjustment at this date", fxAdjustment,
                note: hasUnhedgedFx
                    ? "Sum of 'Total BS adjustment' in the FX overlay results at this date plus the unhedged FX translation"
                    : "Sum of 'Total BS adjustment' in the FX overlay results at this date");
            // Two-term sum citing the pre-overlay step and the FX step just created.
            ofId = Derive(b, "proj.alvirio.of", "Own funds before tiering", row.SolvencyIiEligibleOwnFunds,
                "{0}+{1}", [oId, fxId],
                "Opening own funds + FX overlay adjustment",
                "Opening Solvency II own funds with the FX overlay adjustment",
                cells: ["SolvencyIiEligibleOwnFunds"], reference: Regulation.Alvirio.OwnFunds);
        }
        else if (opening)
        {
            // Opening row with no FX overlay, or one within 1e-9 of zero: the Dashboard figure is
            // shown as a plain input.
            ofId = b.Input("proj.alvirio.of", "Own funds before tiering", row.SolvencyIiEligibleOwnFunds,
                cells: ["SolvencyIiEligibleOwnFunds"],
                note: "Opening Solvency II own funds before tiering (Dashboard, Base scenario)",
                reference: Regulation.Alvirio.OwnFunds);
        }
        else
        {
            // Term order must match the placeholders {0} to {3}: assets, liabilities, risk margin,
            // bridge. The list holds nullable ids because the totals passed in and the ids above
            // may be null.
            var terms = new List<string?> { totalAssets, totalLiabilities, rmId, bridgeId };
            string formula = "{0}-{1}-{2}+{3}";
            string source = "Total assets − total liabilities − risk margin + own-funds bridge";
            // Each optional term takes the placeholder index terms.Count - 1 after Add, so its
            // index follows its list position. With both optional terms present the formula
            // becomes "{0}-{1}-{2}+{3}+{4}+{5}"; with only the discount adjustment, that term
            // takes {4}. The source text grows in step with the formula.
            if (transitionalId is not null) { terms.Add(transitionalId); formula += "+{" + (terms.Count - 1).ToString(Inv) + "}"; source += " + transitional deduction"; }
            if (discountId is not null) { terms.Add(discountId); formula += "+{" + (terms.Count - 1).ToString(Inv) + "}"; source += " + Solvency II valuation basis adjustment"; }
            // The derivation reports the row's own stored own funds; the formula and terms explain
            // that value rather than replace it.
            ofId = Derive(b, "proj.alvirio.of", "Own funds before tiering", row.SolvencyIiEligibleOwnFunds,
                formula, terms, source,
                "Projected Solvency II own funds before tier limits",
                cells: ["SolvencyIiEligibleOwnFunds"], reference: Regulation.Alvirio.OwnFunds);
        }

        // The source text is empty on the opening row. At later dates it describes the stress
        // scaling and appends HeldAtOpeningText for this run.
        string? scrId = row.SolvencyIiScr is null
            ? b.NotApplicable("proj.alvirio.scr", "Solvency capital requirement", "Not calculated at this date.",
                ExplanationFormat.Amount, Regulation.Alvirio.Scr, ["SolvencyIiScr"])
            : b.Input("proj.alvirio.scr", "Solvency capital requirement", row.SolvencyIiScr,
                cells: ["SolvencyIiScr"],
                note: opening
                    ? "Opening Solvency II SCR (Dashboard, Base scenario)"
                    : "SCR recalculated with the Dashboard calculation on the projected positions, liabilities and curve of this date",
                source: opening ? string.Empty : "Life, health and non-life underwriting stresses are scaled with projected BEL ÷ opening BEL; partial internal model anchors are those of the opening date." + HeldAtOpeningText(run),
                reference: Regulation.Alvirio.Scr);

        // A null ratio gets a reason covering a non-positive SCR or a missing side of the balance
        // sheet.
        if (row.SolvencyIiSolvencyRatio is null)
        {
            b.NotApplicable("proj.alvirio.ratio", "Solvency ratio",
                "No ratio: the SCR is not positive or the balance sheet lacks an asset or a liability side.",
                ExplanationFormat.Ratio, null, ["SolvencyIiSolvencyRatio"]);
        }
        else
        {
            // The ratio cites ofId and scrId, whichever steps those ids name after the branches
            // above.
            Derive(b, "proj.alvirio.ratio", "Solvency ratio", row.SolvencyIiSolvencyRatio,
                "{0}/{1}", [ofId, scrId], "Own funds before tiering ÷ SCR",
                "Projected Solvency II ratio", ExplanationFormat.Ratio, cells: ["SolvencyIiSolvencyRatio"]);
        }

        // Only these two ids leave the method; the other step ids stay local.
        return (ofId, scrId);
    }

    // --- ICS ---
    private static void IcsGroup(
        ExplanationBuilder b,
        ProjectionScenarioYearResult row,
        ProjectionScenarioInput? scenario,
        ProjectionScenarioYearResult? year0,
        string? totalAssets)
    {
        // Unlike SolvencyIiGroup, which is told whether the row is the opening one, this method
        // works it out from Step == 0.
        bool opening = row.Step == 0;
        bool projectIcs = scenario?.ProjectIcs == true;
        // The coverage status must start with "Projected", compared case-sensitively. A null
        // status counts as empty and gives false, and step 0 is never treated as projected.
        bool projected = !opening && (row.IcsProjectionCoverageStatus ?? string.Empty).StartsWith("Projected", StringComparison.Ordinal);
        // Any one of these three values is enough to count the row as carrying ICS data.
        bool hasIcs = row.IcsMavAssets is not null || row.IcsPrescribedCapitalRequirement is not null || row.IcsCurrentEstimate is not null;
        // The group text has five outcomes: opening with or without 'Project ICS', and a later
        // date that was projected, was attempted but gave no result, or was never projected.
        b.Group("ICS at this date", opening
            ? projectIcs
                ? "Year 0 repeats the opening ICS result; later dates recalculate the ICS requirement on the projected balance sheet (scenario setting 'Project ICS')."
                : "Year 0 repeats the opening ICS result. ICS is not projected to later dates."
            : projected
                ? "ICS recalculated on the projected positions and liabilities of this date (scenario setting 'Project ICS'); the MAV balance sheet and the capital resources move with the projected balance sheet."
                : projectIcs
                    ? "The ICS recalculation did not give a result at this date."
                    : "ICS is reported for the opening date only.");

        // A projected ICS: the ICS calculation re-run on the projected positions and liabilities of the date, with the
        // ICS MAV balance sheet and the capital resources moved with the projected balance sheet
        if (projected && hasIcs)
        {
            // The return keeps the opening-only steps below from being added for a projected row.
            ProjectedIcsSteps(b, row, year0, totalAssets);
            return;
        }

        // Reached by every later row not handled above, including projected rows with no ICS
        // values, and by opening rows without ICS data. All seven ICS cells get one shared reason
        // from IcsReason.
        if (!opening || !hasIcs)
        {
            string reason = IcsReason(row, projectIcs);
            b.NotApplicable("proj.ics.mavassets", "ICS MAV assets", reason, ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsMavAssets"]);
            b.NotApplicable("proj.ics.ce", "ICS current estimate", reason, ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsCurrentEstimate"]);
            b.NotApplicable("proj.ics.moce", "ICS MOCE", reason, ExplanationFormat.Amount, Regulation.Ics.Moce, ["IcsMoce"]);
            b.NotApplicable("proj.ics.mavliabilities", "ICS MAV liabilities", reason, ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsMavLiabilities"]);
            b.NotApplicable("proj.ics.capital", "ICS eligible capital resources", reason, ExplanationFormat.Amount, Regulation.Ics.CapitalResources, ["IcsEligibleCapitalResources"]);
            b.NotApplicable("proj.ics.pcr", "ICS prescribed capital requirement", reason, ExplanationFormat.Amount, Regulation.Ics.Pcr, ["IcsPrescribedCapitalRequirement"]);
            b.NotApplicable("proj.ics.ratio", "ICS capital ratio", reason, ExplanationFormat.Ratio, Regulation.Ics.Ratio, ["IcsCapitalRatioDisplay", "IcsCapitalRatio"]);
            return;
        }

        // From here the row is the opening one and carries ICS data, so each figure is shown as an
        // opening input or marked unavailable.
        string? mavId = row.IcsMavAssets is null
            ? b.NotApplicable("proj.ics.mavassets", "ICS MAV assets", "Not available in the opening ICS result.", ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsMavAssets"])
            : b.Input("proj.ics.mavassets", "ICS MAV assets", row.IcsMavAssets,
                cells: ["IcsMavAssets"], note: "Opening ICS balance sheet: market-adjusted value of assets (ICS balance-sheet input)",
                reference: Regulation.Ics.Mav);
        string? ceId = row.IcsCurrentEstimate is null
            ? b.NotApplicable("proj.ics.ce", "ICS current estimate", "Not available in the opening ICS result.", ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsCurrentEstimate"])
            : b.Input("proj.ics.ce", "ICS current estimate", row.IcsCurrentEstimate,
                cells: ["IcsCurrentEstimate"], note: "Opening ICS current estimate of insurance liabilities (ICS balance-sheet input)",
                reference: Regulation.Ics.Mav);
        string? moceId = row.IcsMoce is null
            ? b.NotApplicable("proj.ics.moce", "ICS MOCE", "Not available in the opening ICS result.", ExplanationFormat.Amount, Regulation.Ics.Moce, ["IcsMoce"])
            : b.Input("proj.ics.moce", "ICS MOCE", row.IcsMoce,
                cells: ["IcsMoce"], note: "Opening ICS margin over current estimate (ICS results)",
                reference: Regulation.Ics.Moce);

        // MAV liabilities are broken down only when the total, current estimate and MOCE are all
        // present.
        double? mavLiab = row.IcsMavLiabilities;
        if (mavLiab is not null && row.IcsCurrentEstimate is not null && row.IcsMoce is not null)
        {
            double mav = mavLiab.Value, ce = row.IcsCurrentEstimate.Value, moce = row.IcsMoce.Value;
            // The other-liabilities amount is the residual. For MAV liabilities of 900, a current
            // estimate of 800 and a MOCE of 40, it is 60, so the derivation 800+40+60 gives back
            // 900. This step carries no cell of its own.
            string otherId = b.Input("proj.ics.other", "Other ICS liabilities", mav - ce - moce,
                note: "Other liabilities on the opening ICS balance sheet (ICS balance-sheet input)",
                reference: Regulation.Ics.Mav);
            Derive(b, "proj.ics.mavliabilities", "ICS MAV liabilities", mav,
                "{0}+{1}+{2}", [ceId, moceId, otherId],
                "Current estimate + MOCE + other liabilities",
                "Opening ICS MAV liabilities", cells: ["IcsMavLiabilities"], reference: Regulation.Ics.Mav);
        }
        else if (row.IcsMavLiabilities is null)
        {
            // With no total there is nothing to break down, whatever the parts hold.
            b.NotApplicable("proj.ics.mavliabilities", "ICS MAV liabilities", "Not available in the opening ICS result.", ExplanationFormat.Amount, Regulation.Ics.Mav, ["IcsMavLiabilities"]);
        }
        else
        {
            // The total is known but the current estimate or MOCE is missing, so it is shown as a
            // plain input.
            b.Input("proj.ics.mavliabilities", "ICS MAV liabilities", row.IcsMavLiabilities,
                cells: ["IcsMavLiabilities"], note: "Opening ICS MAV liabilities (ICS results)",
                reference: Regulation.Ics.Mav);
        }

        // The not-applicable reason here points to the capital resources input rather than the ICS
        // results.
        string? capId = row.IcsEligibleCapitalResources is null
            ? b.NotApplicable("proj.ics.capital", "ICS eligible capital resources", "No complete eligible capital resources are entered on the ICS capital resources input.", ExplanationFormat.Amount, Regulation.Ics.CapitalResources, ["IcsEligibleCapitalResources"])
            : b.Input("proj.ics.capital", "ICS eligible capital resources", row.IcsEligibleCapitalResources,
                cells: ["IcsEligibleCapitalResources"], note: "Opening eligible capital resources (ICS capital resources input, after deductions)",
                reference: Regulation.Ics.CapitalResources);
        string? pcrId = row.IcsPrescribedCapitalRequirement is null
            ? b.NotApplicable("proj.ics.pcr", "ICS prescribed capital requirement", "Not available in the opening ICS result.", ExplanationFormat.Amount, Regulation.Ics.Pcr, ["IcsPrescribedCapitalRequirement"])
            : b.Input("proj.ics.pcr", "ICS prescribed capital requirement", row.IcsPrescribedCapitalRequirement,
                cells: ["IcsPrescribedCapitalRequirement"], note: "Opening ICS prescribed capital requirement (ICS results)",
                reference: Regulation.Ics.Pcr);

        // The reason for a missing ratio depends on whether capital resources were entered at all.
        // The early return skips the derivation, since there is no ratio to explain.
        if (row.IcsCapitalRatio is null)
        {
            b.NotApplicable("proj.ics.ratio", "ICS capital ratio",
                row.IcsEligibleCapitalResources is null
                    ? "No ICS ratio: no complete eligible capital resources are entered."
                    : "No ICS ratio: the opening ICS calculation has neither an effective nor an indicative ratio (see the ICS results).",
                ExplanationFormat.Ratio, Regulation.Ics.Ratio, ["IcsCapitalRatioDisplay", "IcsCapitalRatio"]);
            return;
        }

        // The label and note come from helpers that read the row; the ratio derivation cites the
        // capital resources and requirement steps, which may be not-applicable entries.
        Derive(b, "proj.ics.ratio", IcsRatioLabel(row), row.IcsCapitalRatio,
            "{0}/{1}", [capId, pcrId], "Eligible capital resources ÷ prescribed capital requirement",
            "Opening ICS capital ratio", ExplanationFormat.Ratio,
            cells: ["IcsCapitalRatioDisplay", "IcsCapitalRatio"], reference: Regulation.Ics.Ratio,
            note: IcsRatioNote(row));
    }
}
