/*
 * Builds the explanation section for one projected balance-sheet row of a projection scenario,
 * laying out how its reported figures fit together. It first finds the scenario and the
 * neighbouring rows of the same scenario in the package, decides whether this is the last
 * projection date, and collects FX overlay and unhedged FX flags. It then adds groups in a fixed
 * order: bank account, assets, liabilities, net assets, unhedged FX, tax, market shocks, the
 * solvency regimes, next-step cash flows and the fixed-income portfolio. The order matters because
 * keys returned early, such as the bank balance, totals, net assets and the ICS and Bermuda keys,
 * become operands of later groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    /// <summary>
    /// Each builder call returns a string key that later Derive and Calc calls use as an operand.
    /// Every figure comes from the row itself, so the section reproduces reported numbers and does
    /// not recompute the projection.
    /// </summary>
    private static ExplanationSection BuildYearSection(
        ProjectionScenarioYearResult row,
        ProjectionScenarioPackage? package,
        ExplanationContext ctx)
    {
        // The scenario may be null. Later steps then fall back to generic wording or skip
        // scenario-based date logic.
        var scenario = FindScenario(ctx, row.ScenarioId);
        var builder = NewProjectionBuilder(package, ctx);
        // Uses the package's valuation date when a package exists and its date is not the default
        // value. Otherwise it uses the run's date. Only the date part is kept.
        var valuation = package is not null &&
            package.ValuationDate != default ? package.ValuationDate.Date :
            ctx.Run.ValuationDate.Date;
        var day = Day(row.ProjectionDate);
        var scenarioName = string.IsNullOrWhiteSpace(row.ScenarioName) ?
            row.ScenarioId : row.ScenarioName;
        // Step 0 is the opening balance sheet at the valuation date, and it is worded and derived
        // differently below.
        var opening = row.Step == 0;
        // Null when there is no package. The neighbour lookups then also give null, and the bank
        // balance falls back to a plain input.
        var rows = package?.Years.Where(x => Same(x.ScenarioId, row.ScenarioId))
            .ToList();
        var previous = rows?.FirstOrDefault(x => x.Step == row.Step - 1);
        var opening0 = rows?.FirstOrDefault(x => x.Step == 0);
        var next = rows?.FirstOrDefault(x => x.Step == row.Step + 1);
        DateTime? nextDate;
        bool lastStep;
        // With package rows, the last step is the one with no step+1 row. For example, rows 0 to 5
        // make step 5 last. A missing step in the middle would also be treated as last.
        if (rows is not null)
        {
            nextDate = next?.ProjectionDate;
            lastStep = next is null;
        }
        else if (scenario is not null)
        {
            // Without package rows, the dates come from the scenario schedule. For example, with 4
            // dates and step 3, step+1 = 4 ≥ 4 gives a null next date, and 3 ≥ 3 marks it as last.
            var dates = ProjectionDates(valuation, scenario);
            nextDate = row.Step < 0 || row.Step + 1 >= dates.Count ? null :
                dates[row.Step + 1];
            lastStep = row.Step >= dates.Count - 1;
        }
        else
        {
            // With neither rows nor scenario, the next date is unknown. The row is not treated as
            // last, so NextStepGroups still runs with a null date.
            nextDate = null;
            lastStep = false;
        }
        // A null overlay list is treated as empty, which means no overlay.
        var fxRows = row.FxOverlayProjection ?? new List<FxOverlayProjectionStepResult>();
        var hasFxOverlay = fxRows.Count > 0;
        // The cumulative hedge result and the projection adjustment are each summed over all
        // overlay policy rows of this step.
        var fxCumulative = fxRows.Sum(x => x.CumulativeOverlayResultBase);
        var fxAdjustment = fxRows.Sum(x => x.TotalProjectionAdjustmentBase);
        // A tolerance of 1e-9 keeps rounding noise from counting as an unhedged FX translation.
        var hasUnhedgedFxTranslation =
            Math.Abs(row.UnhedgedFxAssetTranslation) > 0.000000001 ||
            Math.Abs(row.UnhedgedFxLiabilityTranslation) > 0.000000001;
        // Added after the overlay sum, so fxAdjustment carries both the overlay adjustment and the
        // unhedged translation into the Solvency II group.
        fxAdjustment += row.UnhedgedFxTranslation;
        var anyFxTranslation = hasFxOverlay || hasUnhedgedFxTranslation;
        // True only when a scenario is found and its ReinvestmentEnabled is false. The flag is
        // passed unchanged to NextStepGroups.
        var reinvestment = scenario is not null &&
            !scenario.ReinvestmentEnabled;
        builder.Summary(opening
            ? $"Opening balance sheet (year 0, {day}) of projection scenario '{scenarioName}' on the shared valuation basis: projected risk-free curve, no volatility adjustment and no risk margin."
            : $"Projected balance sheet of scenario '{scenarioName}' at {day} (year {Years(row.ProjectionYear)}). Assets and liabilities are revalued at this date; the cash flows up to the next date pass through the bank account.");
        builder.Group("Bank account at this date",
            "The shareholder bank account carries each step's running surplus or deficit to the next date.");
        // Created before the bank balance because it is an operand in every bank derivation
        // branch.
        var recoveryInput = builder.Input(
            "proj.recovery",
            "Default recovery cash received at this date",
            row.ProjectedCreditRecoveryCash,
            source: HasSpreadPath(ctx, row.ScenarioId)
                ? "Newly defaulted nominal × recovery rate, from the Projection spread shocks table of this scenario"
                : "No default path is entered for this scenario (Projection spread shocks table)",
            cells: new[] { nameof(ProjectionScenarioYearResult.ProjectedCreditRecoveryCash) });
        string bankBalance;
        // At step 0 the formula has the recovery cash as its only operand.
        if (opening)
        {
            bankBalance = Derive(builder, "proj.bank", "Opening bank balance",
                row.OpeningBankBalance, "{0}", new[] { recoveryInput },
                "The bank account starts at zero; recovery cash received at the valuation date is added",
                "Bank balance at the valuation date",
                cells: new[] { nameof(ProjectionScenarioYearResult.OpeningBankBalance) });
        }
        else if (previous is not null)
        {
            // The previous row's ending cash is the starting point for the carried balance.
            var previousBank = builder.Input("proj.bank.previous",
                "Ending bank/cash of the previous date",
                previous.EndingCash,
                source: $"'Ending bank/cash' of the {Day(previous.ProjectionDate)} row");
            // Tax appears as an operand only when it is non-zero beyond 1e-12, so the formula
            // never shows a zero term. For example, previous 100 + recovery 5 − tax 20 gives 85.
            if (Math.Abs(row.TaxOnProjectedProfit) > 1e-12)
            {
                var taxPaid = builder.Input("proj.bank.tax", "Tax paid at this date",
                    row.TaxOnProjectedProfit,
                    source: "Tax on the profit since the previous date (see 'Tax on projected profit' below), paid from the bank account");
                bankBalance = Derive(builder, "proj.bank", "Opening bank balance",
                    row.OpeningBankBalance, "{0}+{1}-{2}",
                    new[] { previousBank, recoveryInput, taxPaid },
                    "Previous ending bank/cash + default recovery cash received at this date − tax paid at this date",
                    "Bank balance carried from the previous date plus default recovery cash, less the tax paid at this date",
                    cells: new[] { nameof(ProjectionScenarioYearResult.OpeningBankBalance) });
            }
            else
            {
                bankBalance = Derive(builder, "proj.bank", "Opening bank balance",
                    row.OpeningBankBalance, "{0}+{1}",
                    new[] { previousBank, recoveryInput },
                    "Previous ending bank/cash + default recovery cash received at this date",
                    "Bank balance carried from the previous date plus default recovery cash received at this date",
                    cells: new[] { nameof(ProjectionScenarioYearResult.OpeningBankBalance) });
            }
        }
        else
        {
            // No previous row is available, for example without a package or with a gap in the
            // steps. The balance is shown as given, with no formula.
            bankBalance = builder.Input("proj.bank", "Opening bank balance",
                row.OpeningBankBalance,
                source: "Ending bank/cash of the previous date plus default recovery cash received at this date",
                cells: new[] { nameof(ProjectionScenarioYearResult.OpeningBankBalance) });
        }
        builder.Group("Assets at this date",
            "Existing holdings and reinvestments valued on the projected curve at this date, with opening spreads held constant plus any scenario spread shock. FX rates stay at the opening spot unless an FX overlay path applies.");
        // Picks one of four wordings depending on which FX translations apply, and leaves the text
        // empty when neither applies.
        var assetFxNote = hasFxOverlay && hasUnhedgedFxTranslation
            ? " (including the FX overlay and unhedged FX translation of foreign assets)"
            : hasFxOverlay
                ? " (including the FX overlay translation of foreign assets)"
                : hasUnhedgedFxTranslation
                    ? " (including the unhedged FX translation of foreign assets)"
                    : string.Empty;
        string physicalTotal;
        // A positive bank balance is split out of physical assets. For example, physical 1000 with
        // bank 50 shows investments of 950, and 950 + 50 gives back 1000.
        if (row.OpeningBankBalance > 0)
        {
            var unlinked = builder.Calc("proj.bank.positive",
                "Positive bank balance held as cash",
                Math.Max(0, row.OpeningBankBalance),
                "MAX(0,{0})",
                new[] { bankBalance },
                ExplanationFormat.Amount,
                "Bank balance when it is positive");
            var investments = builder.Input("proj.investments",
                "Investments valued at this date",
                row.PhysicalAssets - Math.Max(0, row.OpeningBankBalance),
                source: "Projected positions (existing holdings and reinvestments) valued on the projected curve at this date" + assetFxNote);
            physicalTotal = Derive(builder, "proj.physical", "Physical assets",
                row.PhysicalAssets, "{0}+{1}", new[] { investments, unlinked },
                "Investments + positive bank balance", "Projected positions plus the positive bank balance",
                cells: new[] { nameof(ProjectionScenarioYearResult.PhysicalAssets) });
        }
        else
        {
            // When the bank balance is zero or negative, physical assets are shown whole. A
            // negative balance appears later as an overdraft liability.
            physicalTotal = builder.Input("proj.physical", "Physical assets",
                row.PhysicalAssets,
                source: "Projected positions (existing holdings and reinvestments) valued on the projected curve at this date" + assetFxNote,
                cells: new[] { nameof(ProjectionScenarioYearResult.PhysicalAssets) });
        }
        var derivatives = builder.Input("proj.derivative.assets",
            "Derivative assets",
            row.DerivativeAssets,
            source: DerivativeSource(scenario, assets: true),
            cells: new[] { nameof(ProjectionScenarioYearResult.DerivativeAssets) });
        var financing = builder.Input("proj.sft.assets",
            "Securities financing assets",
            row.FinancingAssets,
            source: FinancingSource(scenario, assets: true),
            cells: new[] { nameof(ProjectionScenarioYearResult.FinancingAssets) });
        // The component list grows only for non-zero reinsurance and for an active FX overlay. The
        // label and the Plus formula are extended to match, giving three to five operands.
        var components = new List<string> { physicalTotal, derivatives, financing };
        var label = "Physical + derivative + securities financing assets";
        if (Math.Abs(row.ReinsuranceRecoverables) > 1e-12)
        {
            components.Add(builder.Input("proj.reinsurance",
                "Reinsurers' share of the best estimate",
                row.ReinsuranceRecoverables,
                source: "Remaining liability cash flows × the ceded share of each quota share, surplus or facultative treaty, discounted on the projected risk-free curve",
                cells: new[] { nameof(ProjectionScenarioYearResult.ReinsuranceRecoverables) }));
            label += " + reinsurers' share";
        }
        if (hasFxOverlay)
        {
            components.Add(builder.Input("proj.fx.cumulative",
                "FX overlay hedge result to date",
                fxCumulative,
                source: "Cumulative hedge P&L less hedging costs of the FX overlay policies at this date (FX overlay results table), held as a cash-like asset"));
            label += " + FX overlay hedge result";
        }
        // Plus receives the final component count so that the formula lines up with the operand
        // list.
        var totalAssets = Derive(builder, "proj.assets", "Total assets",
            row.TotalAssets, Plus(components.Count), components, label,
            "Total projected assets at this date",
            cells: new[] { nameof(ProjectionScenarioYearResult.TotalAssets) });
        // This input is created before the liabilities because it is the operand of the linked BEL
        // derivation. It is not added to total assets.
        var linkedAssets = builder.Input("proj.linked.assets",
            "Unit-linked assets",
            row.PolicyholderLinkedAssets,
            source: "Unit-linked / separate-account positions at this date (already included in physical assets)",
            cells: new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedAssets) });
        builder.Group("Liabilities at this date",
            "BEL is the opening best-estimate liability cash flows still to be paid, discounted on the projected risk-free curve without a volatility adjustment. Liability assumptions are not re-projected: only time and the curve change.");
        string linkedBel;
        // The ratio derivation is used only when both linked assets and linked BEL are above 1e-9.
        // This avoids dividing by zero.
        if (row.PolicyholderLinkedAssets > 1e-09 && row.PolicyholderLinkedBel > 1e-09)
        {
            // Prefers the year-0 row as the ratio basis when it has linked assets. For example,
            // year-0 BEL 90 over assets 100 gives 0.9, and assets of 120 now give a BEL of 108.
            var basis = opening0 is not null && opening0.PolicyholderLinkedAssets > 1e-09
                ? opening0 : row;
            var ratio = builder.Input("proj.linked.ratio",
                "Linked BEL per unit of linked assets",
                basis.PolicyholderLinkedBel / basis.PolicyholderLinkedAssets,
                ExplanationFormat.Factor,
                ReferenceEquals(basis, row)
                    ? "Linked BEL ÷ linked assets; the ratio is fixed at the valuation date and is the same at every date"
                    : "Year-0 linked BEL ÷ year-0 linked assets (fixed at the valuation date)");
            linkedBel = Derive(builder, "proj.linked.bel", "Unit-linked BEL",
                row.PolicyholderLinkedBel, "{0}*{1}",
                new[] { linkedAssets, ratio },
                "Unit-linked assets × fixed BEL-to-assets ratio",
                "Unit-linked BEL, moving with the unit-linked assets",
                note: "Linked returns and withdrawals pass through to the linked BEL, not to own funds.",
                cells: new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedBel) });
        }
        else
        {
            linkedBel = builder.Input("proj.linked.bel", "Unit-linked BEL",
                row.PolicyholderLinkedBel,
                source: row.PolicyholderLinkedBel > 1e-09
                    ? "Remaining unit-linked liability cash flows discounted on the projected curve at this date"
                    : "No unit-linked liabilities at this date",
                cells: new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedBel) });
        }
        // Obtained by subtraction so that the two parts add back exactly to the row's BEL total.
        var otherBel = builder.Input("proj.bel.other",
            "BEL outside the unit-linked pool",
            row.BestEstimateLiabilities - row.PolicyholderLinkedBel,
            source: "Remaining opening best-estimate cash flows outside the unit-linked pool, discounted on the projected curve at this date" +
                  (hasFxOverlay ? " (including the FX overlay translation of foreign liabilities)" : string.Empty) +
                  (hasUnhedgedFxTranslation ? " (including the unhedged FX translation of foreign liabilities)" : string.Empty),
            reference: ctx.ValuationReferences.BestEstimate);
        var totalBel = Derive(builder, "proj.bel", "Best estimate liabilities",
            row.BestEstimateLiabilities, "{0}+{1}", new[] { otherBel, linkedBel },
            "BEL outside the unit-linked pool + unit-linked BEL",
            "Projected best estimate liabilities at this date",
            reference: ctx.ValuationReferences.BestEstimate,
            cells: new[] { nameof(ProjectionScenarioYearResult.BestEstimateLiabilities) });
        // The wording depends only on the scenario's schedule flag. With no scenario, the
        // schedules wording is used.
        var otherLiabilitiesHint = scenario is not null && !scenario.UseOtherLiabilitySchedules
            ? "Other liabilities held at their opening amounts (schedules are off for this scenario)"
            : "Other liabilities on their projection schedules (run-off, maturity and refinancing)";
        string totalOther;
        // A negative bank balance is moved into other liabilities. For example, bank −30 gives an
        // overdraft of 30, and scheduled other liabilities equal the row total minus 30.
        if (row.OpeningBankBalance < 0)
        {
            var overdraft = builder.Calc("proj.overdraft",
                "Bank overdraft",
                Math.Max(0, -row.OpeningBankBalance),
                "MAX(0,-{0})",
                new[] { bankBalance },
                ExplanationFormat.Amount,
                "Negative bank balance shown as a liability");
            var otherScheduled = builder.Input("proj.other.scheduled",
                "Other liabilities before the overdraft",
                row.OtherLiabilities - Math.Max(0, -row.OpeningBankBalance),
                source: otherLiabilitiesHint);
            totalOther = Derive(builder, "proj.other", "Other liabilities",
                row.OtherLiabilities, "{0}+{1}", new[] { otherScheduled, overdraft },
                "Scheduled other liabilities + bank overdraft",
                otherLiabilitiesHint + ", plus the bank overdraft",
                cells: new[] { nameof(ProjectionScenarioYearResult.OtherLiabilities) });
        }
        else
        {
            totalOther = builder.Input("proj.other", "Other liabilities",
                row.OtherLiabilities,
                source: otherLiabilitiesHint,
                cells: new[] { nameof(ProjectionScenarioYearResult.OtherLiabilities) });
        }
        var derivativeLiabilities = builder.Input("proj.derivative.liabilities",
            "Derivative liabilities",
            row.DerivativeLiabilities,
            source: DerivativeSource(scenario, assets: false),
            cells: new[] { nameof(ProjectionScenarioYearResult.DerivativeLiabilities) });
        var financingLiabilities = builder.Input("proj.sft.liabilities",
            "Securities financing liabilities",
            row.FinancingLiabilities,
            source: FinancingSource(scenario, assets: false),
            cells: new[] { nameof(ProjectionScenarioYearResult.FinancingLiabilities) });
        // All four operands are keys from the liability steps above, so this must come after them.
        var totalLiabilities = Derive(builder, "proj.liabilities", "Total liabilities",
            row.TotalLiabilities, "{0}+{1}+{2}+{3}",
            new[] { totalBel, totalOther, derivativeLiabilities, financingLiabilities },
            "BEL + other + derivative + securities financing liabilities",
            "Total projected liabilities at this date",
            note: "Shared balance sheet: no risk margin (the Solvency II risk margin is shown separately).",
            cells: new[] { nameof(ProjectionScenarioYearResult.TotalLiabilities) });
        // Net assets key is passed on to TaxGroup.
        var net = Derive(builder, "proj.netassets", "Net assets",
            row.NetAssets, "{0}-{1}", new[] { totalAssets, totalLiabilities },
            "Total assets − total liabilities",
            "Projected net assets at this date",
            cells: new[] { nameof(ProjectionScenarioYearResult.NetAssets) });
        UnhedgedFxGroup(builder, row, hasUnhedgedFxTranslation);
        // TaxGroup receives the previous row and the opening flag along with the net assets key.
        TaxGroup(builder, row, scenario, previous, opening, net);
        // marketPath only changes the group's explanatory text. The five shock inputs below are
        // added in either case.
        var marketPath = HasSpreadPath(ctx, row.ScenarioId) ||
            HasEquityPath(ctx, row.ScenarioId);
        builder.Group("Market scenario at this date",
            marketPath
                ? "Spread, default, downgrade and equity or property paths of this scenario, interpolated to this date and averaged over the assets they apply to (weighted by value)."
                : "No spread or equity path is entered for this scenario, so no market shock applies.");
        builder.Input("proj.mkt.spread", "Spread shock applied",
            row.AppliedSpreadShockBp, ExplanationFormat.Number,
            "Projection spread shocks table of this scenario, interpolated to this date; value-weighted over the credit assets it applies to",
            unit: "bp", cells: new[] { nameof(ProjectionScenarioYearResult.AppliedSpreadShockBp) });
        builder.Input("proj.mkt.equity", "Equity / property level shock",
            row.AppliedEquityLevelShock, ExplanationFormat.Percent,
            "Projection equity shocks table of this scenario, interpolated to this date; value-weighted over the equity and property assets it applies to",
            cells: new[] { nameof(ProjectionScenarioYearResult.AppliedEquityLevelShock) });
        builder.Input("proj.mkt.default", "Credit default loss net of recovery",
            row.AppliedCreditDefaultLossFraction, ExplanationFormat.Percent,
            "Cumulative default rate × (1 − recovery rate) from the Projection spread shocks table of this scenario, interpolated to this date; value-weighted over the credit assets it applies to",
            cells: new[] { nameof(ProjectionScenarioYearResult.AppliedCreditDefaultLossFraction) });
        builder.Input("proj.mkt.downgrade", "Share of credit downgraded",
            row.AppliedCreditDowngradeShare, ExplanationFormat.Percent,
            "Downgraded share of the surviving credit exposure from the Projection spread shocks table of this scenario, interpolated to this date; value-weighted over the credit assets it applies to",
            cells: new[] { nameof(ProjectionScenarioYearResult.AppliedCreditDowngradeShare) });
        builder.Input("proj.mkt.rebalanced", "Share of credit rebalanced",
            row.AppliedCreditRebalancedShare, ExplanationFormat.Percent,
            "Share notionally rebalanced back to the original rating from the Projection spread shocks table of this scenario, interpolated to this date; value-weighted over the credit assets it applies to",
            cells: new[] { nameof(ProjectionScenarioYearResult.AppliedCreditRebalancedShare) });
        // The returned ics and bermuda keys are reused by NextStepGroups. This call therefore has
        // to come before that group.
        var (ics, bermuda) = SolvencyIiGroup(builder, row, scenario, opening,
            opening0, totalAssets, totalLiabilities, anyFxTranslation,
            hasUnhedgedFxTranslation, fxAdjustment, ctx.Run);
        // The remaining regime groups each receive the builder and the row. Only the ICS group
        // also gets the scenario, the year-0 row and the total assets key.
        IcsGroup(builder, row, scenario, opening0, totalAssets);
        BermudaGroup(builder, row);
        LicatGroup(builder, row);
        MctGroup(builder, row);
        CrossGroup(builder, row);
        LagicGroup(builder, row);
        HkRbcGroup(builder, row);
        SgRbcGroup(builder, row);
        SstGroup(builder, row);
        SamGroup(builder, row);
        SandPGroup(builder, row);
        // On the last date, each next-step key is still listed but marked not applicable. This
        // keeps the set of explained cells the same across all rows.
        if (lastStep)
        {
            builder.Group("Cash flows to the next date",
                "This is the last projection date, so there is no following step.");
            foreach (var key in NextStepKeys)
            {
                // The item id is the key in lower case. MoneyMarketRate is the only key shown in
                // rate format.
                builder.NotApplicable("proj.next." + key.ToLowerInvariant(),
                    NextStepLabel(key),
                    "Last projection date: there is no following step.",
                    key == nameof(ProjectionScenarioYearResult.MoneyMarketRate)
                        ? ExplanationFormat.Rate
                        : ExplanationFormat.Amount,
                    cells: new[] { key });
            }
        }
        else
        {
            // Receives the bank balance, ICS and Bermuda keys as operands for the cash flows to
            // the next date.
            NextStepGroups(builder, row, scenario, ctx, package, nextDate,
                bankBalance, ics, bermuda, anyFxTranslation, reinvestment);
        }
        builder.Group("Fixed-income portfolio at this date", string.Empty);
        builder.Input("proj.fi.spread", "Weighted fixed-income spread",
            row.FixedIncomeWeightedSpreadBp, ExplanationFormat.Number,
            "Value-weighted spread of the fixed-income positions at this date: opening spreads held constant plus any scenario spread shock; reinvestments at their bucket's target spread",
            unit: "bp", cells: new[] { nameof(ProjectionScenarioYearResult.FixedIncomeWeightedSpreadBp) });
        builder.Input("proj.fi.maturity", "Weighted remaining maturity",
            row.FixedIncomeWeightedRemainingMaturity, ExplanationFormat.Years,
            "Value-weighted remaining maturity of the fixed-income positions at this date",
            cells: new[] { nameof(ProjectionScenarioYearResult.FixedIncomeWeightedRemainingMaturity) });
        // The headline is the Solvency II ratio item when it exists with a value. Otherwise it
        // falls back to the total assets key.
        var head = builder.Section.FindByCell(nameof(ProjectionScenarioYearResult.SolvencyIiSolvencyRatio));
        builder.Headline(head?.Value is not null ? head.Key : totalAssets);
        return builder.Build();
    }
}
