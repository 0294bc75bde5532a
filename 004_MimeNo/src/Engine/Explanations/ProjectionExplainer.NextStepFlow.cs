/*
 * Builds the "next step" part of a projection cell explanation: the flows from one projection date
 * to the next, ending with the bank balance carried forward. The main method registers each amount
 * of the result row as an input, or as a derivation from earlier inputs, on an ExplanationBuilder.
 * Each registration returns a reference string, and later formulas cite those references as {0},
 * {1} and so on. Because of this, inputs must be registered before any derivation that refers to
 * them. Small helpers give labels for result properties and the source texts for ICS, derivative
 * and securities financing explanations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    #region Next-step flow

    /// <summary>
    /// Writes two groups, cash flows and then bank/reinvestment, and chains their references into
    /// one bank reconciliation. bank, alvirioOwnFunds and alvirioScr are references registered
    /// earlier; the ALVIRIO ones may be null. nextDate is null when no later projection date is
    /// known, and the texts and the step length then fall back to generic wording.
    /// </summary>
    private static void NextStepGroups(ExplanationBuilder b, ProjectionScenarioYearResult row,
        ProjectionScenarioInput? scenario, ExplanationContext ctx, ProjectionScenarioPackage? package,
        DateTime? nextDate, string bank, string? alvirioOwnFunds, string? alvirioScr, bool hasFx, bool reinvestmentOff)
    {
        // nd is read only when nextDate has a value, so the default DateTime never reaches a
        // label.
        var nd = nextDate ?? default;
        var nextLabel = nextDate is { } ? Day(nd) : "the next projection date";
        // The step length has a floor of one day. If YearFraction returns 0 for equal dates,
        // stepYears becomes 1/365.25 ≈ 0.00274 rather than zero. It stays null without a next
        // date, and that later turns the bank-interest derivation into a plain input.
        double? stepYears = nextDate is { } stepEnd ? Math.Max(1d / 365.25, YearFraction(row.ProjectionDate, stepEnd)) : null;

        b.Group("Cash flows to the next date",
            "Amounts arising between this date and " + nextLabel + "; cash items pass through the bank account, returns change asset values.");
        // The references g through p are kept in locals because the running-surplus formula below
        // cites them by position. Renaming or reordering them changes which amount each
        // placeholder means.
        string g = b.Input("proj.cf.assets", "Asset cash flows", row.AssetCashflow, ExplanationFormat.Amount,
            "Coupons and redemptions of all projected positions (including the unit-linked pool) falling due up to " + nextLabel,
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.AssetCashflow) });
        string h = b.Input("proj.cf.linkedassets", "Unit-linked asset cash flows", row.PolicyholderLinkedAssetCashflow, ExplanationFormat.Amount,
            "Part of the asset cash flows arising in the unit-linked pool; it stays in, or funds, that pool",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedAssetCashflow) });
        string i = b.Input("proj.cf.bel", "BEL outgo", row.LiabilityOutgo, ExplanationFormat.Amount,
            "Opening best-estimate liability cash flows (benefits and expenses net of premiums) falling due up to " + nextLabel + ", all pools",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.LiabilityOutgo) });
        string j = b.Input("proj.cf.linkedbel", "Unit-linked outgo", row.PolicyholderLinkedOutgo, ExplanationFormat.Amount,
            "Part of the BEL outgo in the unit-linked pool; funded from the unit-linked assets",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedOutgo) });
        string k = b.Input("proj.cf.other", "Other-liability outgo", row.OtherLiabilityOutgo, ExplanationFormat.Amount,
            scenario?.UseOtherLiabilitySchedules == false ? "No other-liability cash flows: schedules are off for this scenario" : "Coupons, run-off and maturity payments on other liabilities under their projection schedules",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.OtherLiabilityOutgo) });
        string l = b.Input("proj.cf.refinancing", "Refinancing proceeds", row.OtherLiabilityRefinancingProceeds, ExplanationFormat.Amount,
            "Cash raised by refinancing other liabilities at maturity (new issue carried at par)",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.OtherLiabilityRefinancingProceeds) });
        string m = b.Input("proj.cf.derivatives", "Derivative cash flows", row.DerivativeCashflow, ExplanationFormat.Amount,
            scenario?.IncludeDerivatives == false ? "Derivatives are left out of this scenario" : "Contractual cash flows of existing derivatives on the projected curves",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.DerivativeCashflow) });
        string n = b.Input("proj.cf.sft", "Securities financing cash flows", row.FinancingCashflow, ExplanationFormat.Amount,
            scenario?.IncludeSft == false ? "Securities financing transactions are left out of this scenario" : "Contractual cash flows of existing securities financing transactions",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.FinancingCashflow) });
        // Non-fixed-income returns are registered for the return total only. They change asset
        // values and are not terms of the bank reconciliation.
        string o = b.Input("proj.ret.shareholder", "Shareholder non-fixed-income return", row.ShareholderNonFixedIncomeReturn, ExplanationFormat.Amount,
            ReturnSource(scenario), null, null, "A change in value, not a cash flow.", null,
            new[] { nameof(ProjectionScenarioYearResult.ShareholderNonFixedIncomeReturn) });
        string p = b.Input("proj.ret.linked", "Unit-linked return", row.PolicyholderLinkedReturn, ExplanationFormat.Amount,
            "Growth of the unit-linked pool at its return assumption (projected 1-year risk-free rate at mid-step plus the linked premium, unless set otherwise)",
            null, null, "Passed through to the unit-linked BEL; it does not create own funds.", null,
            new[] { nameof(ProjectionScenarioYearResult.PolicyholderLinkedReturn) });
        // The total return splits into shareholder and unit-linked parts, plus a third "other"
        // part when needed. That third part is whatever remains after the first two are
        // subtracted.
        var retParts = new List<string> { o, p };
        // Example: total 120, shareholder 80, unit-linked 30 gives other 10, which is above the
        // 1e-6 tolerance, so a third reference is added.
        double otherReturn = row.NonFixedIncomeReturn - row.ShareholderNonFixedIncomeReturn - row.PolicyholderLinkedReturn;
        if (Math.Abs(otherReturn) > 1e-6)
        {
            retParts.Add(b.Input("proj.ret.other", "Return on operating assets", otherReturn, ExplanationFormat.Amount,
                "Non-fixed-income growth outside the shareholder and unit-linked pools"));
        }
        // Plus receives the part count so that the formula covers the two or three references. The
        // reason text also switches on the count.
        Derive(b, "proj.ret.total", "Non-fixed-income return", row.NonFixedIncomeReturn,
            Plus(retParts.Count), retParts,
            retParts.Count > 2 ? "Shareholder + unit-linked + other pool returns" : "Shareholder return + unit-linked return",
            "Total non-fixed-income return to the next date", ExplanationFormat.Amount, null,
            new[] { nameof(ProjectionScenarioYearResult.NonFixedIncomeReturn) }, "", null);
        string s = b.Input("proj.operating", "Operating-asset change", row.OperatingAssetScaleChange, ExplanationFormat.Amount,
            scenario?.ScaleOperatingAssetsWithBel == false ? "Operating assets do not scale with BEL in this scenario ('Scale operating w/BEL' is off)" : "Operating assets × (non-linked BEL at the next date ÷ BEL at this date − 1); a reduction is realised into cash",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.OperatingAssetScaleChange) });
        // A missing scenario counts as a zero credit-loss setting, which selects the "no credit
        // loss" text.
        var creditLossBp = scenario?.AnnualFixedIncomeCreditLossBp ?? 0;
        // Example for the formula text: at 50 bp over 2 years the factor is 1 − 0.995² = 0.009975,
        // so opening fixed income of 1000 loses about 9.98. The loss is registered but is not a
        // bank term.
        string u = b.Input("proj.creditloss", "Fixed-income credit loss", row.FixedIncomeCreditLoss, ExplanationFormat.Amount,
            creditLossBp > 0 ? "Opening value of shareholder fixed income × (1 − (1 − " + Bp(creditLossBp) + ")^years) (scenario setting 'FI credit loss (bp p.a.)')" : "No expected credit loss: scenario setting 'FI credit loss (bp p.a.)' is zero",
            null, null, "Reduces the holdings and their future cash flows; it is not paid from the bank account.", null,
            new[] { nameof(ProjectionScenarioYearResult.FixedIncomeCreditLoss) });
        // The property pattern matches only a non-null scenario with a premium ≤ 0. A null
        // scenario gets the descriptive text instead.
        string v = b.Input("proj.nb.premium", "New business premium", row.NewBusinessPremium, ExplanationFormat.Amount,
            scenario is { NewBusinessAnnualPremium: <= 0d } ? "No new business: the scenario setting 'New business premium p.a.' is zero" : "Scenario setting 'New business premium p.a.' × length of the step to " + nextLabel + "; received in the bank account",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.NewBusinessPremium) });
        // The strain derivation needs both a positive premium and the scenario's strain and term
        // settings. Otherwise the BEL is only described.
        if (row.NewBusinessPremium > 1e-12 && scenario is not null)
        {
            var strainRef = b.Input("proj.nb.strain", "New business strain", scenario.NewBusinessStrain, ExplanationFormat.Percent, "Scenario setting 'New business strain'");
            // MAX(0,1+strain) keeps the BEL from going negative. A premium of 100 with 5% strain
            // gives 105, and a strain of −150% gives 0.
            Derive(b, "proj.nb.bel", "New business best estimate at issue", row.NewBusinessBel, "{0}*MAX(0,1+{1})", new[] { v, strainRef },
                "Premium × (1 + strain)",
                "Best estimate set up at the next date for the new business written in this step",
                ExplanationFormat.Amount, null,
                new[] { nameof(ProjectionScenarioYearResult.NewBusinessBel) },
                "Paid as a level annual benefit over " + scenario.NewBusinessTermYears.ToString(Inv) + " years, valued on the projected risk-free curve; it then runs off with the other liabilities.",
                null);
        }
        else
        {
            b.Input("proj.nb.bel", "New business best estimate at issue", row.NewBusinessBel, ExplanationFormat.Amount,
                row.NewBusinessPremium > 1e-12 ? "Premium × (1 + strain) (scenario settings)" : "No new business in this step",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.NewBusinessBel) });
        }
        // setInput always receives one of four distribution references, because the net-cash
        // formula uses it as term {11}.
        string setInput;
        if (scenario is null)
        {
            setInput = b.Input("proj.distribution", "Capital distribution", row.CapitalDistribution, ExplanationFormat.Amount,
                "Capital distribution paid to shareholders before the next date",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.CapitalDistribution) });
        }
        else if (scenario.CapitalManagementMode.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            // The mode is compared without regard to case, so "none" and "NONE" also select this
            // branch.
            setInput = b.Input("proj.distribution", "Capital distribution", row.CapitalDistribution, ExplanationFormat.Amount,
                "No capital distribution: capital management is 'None' for this scenario",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.CapitalDistribution) });
        }
        else if (!hasFx && alvirioOwnFunds is not null && alvirioScr is not null
            && row.SolvencyIiSolvencyRatio.HasValue && row.SolvencyIiEligibleOwnFunds.HasValue && row.SolvencyIiScr.HasValue)
        {
            // The traced derivation needs the ALVIRIO own-funds and SCR references and all three
            // Solvency II values on the row. An FX case also falls back to the descriptive input.
            var target = b.Input("proj.distribution.target", "Target Solvency II ratio", scenario.TargetSolvencyRatio, ExplanationFormat.Ratio,
                "Scenario setting 'Target ALVIRIO ratio' (a blank workbook cell takes the target ratio of the Solvency II settings, otherwise 200%)");
            var payout = b.Input("proj.distribution.payout", "Distribution payout ratio", scenario.CapitalDistributionPayoutRatio, ExplanationFormat.Percent,
                "Scenario setting 'Distribution payout'");
            double ownFunds = row.SolvencyIiEligibleOwnFunds!.Value;
            // Requested = max(0, own funds − max(0, target) × max(0, SCR)) × payout clamped to
            // [0,1]. With own funds 500, target 2.0, SCR 200 and payout 0.5: 500 − 400 = 100, and
            // 100 × 0.5 = 50. A payout of 1.3 counts as 1.
            double requested = Math.Max(0d, ownFunds - Math.Max(0d, scenario.TargetSolvencyRatio) * Math.Max(0d, row.SolvencyIiScr!.Value))
                * Math.Clamp(scenario.CapitalDistributionPayoutRatio, 0d, 1d);
            // The formula string mirrors the code line by line. MIN(MAX({3},0),1) is the
            // Math.Clamp of the payout ratio.
            string req = b.Calc("proj.distribution.requested", "Requested distribution", requested,
                "MAX(0,{0}-MAX(0,{1})*MAX(0,{2}))*MIN(MAX({3},0),1)", new[] { alvirioOwnFunds, target, alvirioScr, payout },
                ExplanationFormat.Amount, "(Own funds − target ratio × SCR, not below zero) × payout ratio");
            // The row value shown may be lower than the requested amount, because the paid
            // distribution is capped by available cash or saleable shareholder assets.
            setInput = Derive(b, "proj.distribution", "Capital distribution", row.CapitalDistribution, "{0}", new[] { req },
                "Requested distribution, paid in full",
                "Requested distribution limited to the cash (or saleable shareholder assets) available",
                ExplanationFormat.Amount, null,
                new[] { nameof(ProjectionScenarioYearResult.CapitalDistribution) }, "", null);
        }
        else
        {
            setInput = b.Input("proj.distribution", "Capital distribution", row.CapitalDistribution, ExplanationFormat.Amount,
                "(Opening own funds − target ratio × SCR) × payout ratio, limited to the cash or saleable shareholder assets available",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.CapitalDistribution) });
        }
        // The group text follows the reinvestmentOff flag. The bank-interest branch below tests
        // the scenario's ReinvestmentEnabled instead.
        b.Group("Bank account and reinvestment",
            reinvestmentOff
                ? "Reinvestment is off: the running surplus or deficit stays in the bank account and earns or pays the projected money-market rate."
                : "Reinvestment is on: the running surplus is invested, or a deficit funded by sales, through the strategic asset allocation.");
        // A blank or missing package currency falls back to the run's reporting currency.
        var reportingCurrency = package is not null && !string.IsNullOrWhiteSpace(package.ReportingCurrency) ? package.ReportingCurrency : ctx.Run.ReportingCurrency;
        // The curve row must match scenario, currency and projection year. Its tenor must equal
        // the step length within 1e-9, so a one-year step finds only a 1.0-year tenor point.
        // Without a package or a step length there is no lookup.
        ProjectionCurveResult? stepCurve = package is not null && stepYears is { } stepTenor
            ? package.Curves.FirstOrDefault(x => Same(x.ScenarioId, row.ScenarioId) && Same(x.Currency, reportingCurrency)
                && Math.Abs(x.ProjectionYear - row.ProjectionYear) <= 1e-9 && Math.Abs(x.TenorYears - stepTenor) <= 1e-9)
            : null;
        string mmCurve;
        // When a curve point is found, the money-market rate is traced to it. Otherwise the rate
        // is only described.
        if (stepCurve is not null)
        {
            var rateRef = b.Input("proj.mm.curve", "Projected risk-free rate for the step length", stepCurve.ProjectedRfr, ExplanationFormat.Rate,
                $"Projected curve table: {reportingCurrency}, year {Years(row.ProjectionYear)}, tenor {Years(stepCurve.TenorYears)}");
            mmCurve = Derive(b, "proj.mm.rate", "Money-market rate", row.MoneyMarketRate, "{0}", new[] { rateRef },
                "Projected risk-free rate at this date for a term equal to the step",
                "Projected risk-free rate of the reporting currency for the step",
                ExplanationFormat.Rate, null,
                new[] { nameof(ProjectionScenarioYearResult.MoneyMarketRate) }, "", null);
        }
        else
        {
            mmCurve = b.Input("proj.mm.rate", "Money-market rate", row.MoneyMarketRate, ExplanationFormat.Rate,
                "Projected risk-free rate of the reporting currency at this date for a term equal to the step (projected curve)",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.MoneyMarketRate) });
        }
        string mm;
        // Three cases: reinvestment on (interest described as not credited), a known step length
        // (full derivation), and no next date (description only).
        if (scenario is { ReinvestmentEnabled: true })
        {
            mm = b.Input("proj.mm.interest", "Bank interest", row.MoneyMarketInterest, ExplanationFormat.Amount,
                "Reinvestment is on: surplus cash is invested, so no bank interest is credited",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.MoneyMarketInterest) });
        }
        else if (stepYears is { } stepLength)
        {
            var years = b.Input("proj.step.years", "Length of the step", stepLength, ExplanationFormat.Years, "From " + Day(row.ProjectionDate) + " to " + nextLabel);
            // Bank interest = opening bank × ((1 + rate)^years − 1). For example, 1000 at 3% over
            // 1 year gives 30.
            mm = Derive(b, "proj.mm.interest", "Bank interest", row.MoneyMarketInterest, "{0}*((1+{1})^{2}-1)", new[] { bank, mmCurve, years },
                "Opening bank balance × ((1 + money-market rate)^years − 1)",
                "Interest on the opening bank balance at the projected money-market rate",
                ExplanationFormat.Amount, null,
                new[] { nameof(ProjectionScenarioYearResult.MoneyMarketInterest) }, "", null);
        }
        else
        {
            mm = b.Input("proj.mm.interest", "Bank interest", row.MoneyMarketInterest, ExplanationFormat.Amount,
                "Opening bank balance × ((1 + money-market rate)^years − 1) when reinvestment is off",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.MoneyMarketInterest) });
        }
        // The positions in terms must match the placeholders in formula. Index 11 is the
        // distribution, and any items appended later take the next free index.
        var terms = new List<string> { bank, mm, g, h, m, n, l, i, j, k, s, setInput };
        // This reads as bank + interest + (asset cash flows − unit-linked asset cash flows) +
        // derivatives + financing + refinancing − (BEL outgo − unit-linked outgo) − other outgo −
        // operating change − distribution. The unit-linked parts cancel out of the shareholder
        // cash.
        string formula = "{0}+{1}+({2}-{3})+{4}+{5}+{6}-({7}-{8})-{9}-{10}-{11}";
        // calc already includes the new business premium, while the base formula and reason do
        // not. The premium term is added to them further down only when it is non-zero.
        double calc = row.OpeningBankBalance + row.MoneyMarketInterest + (row.AssetCashflow - row.PolicyholderLinkedAssetCashflow) + row.DerivativeCashflow + row.FinancingCashflow + row.OtherLiabilityRefinancingProceeds - (row.LiabilityOutgo - row.PolicyholderLinkedOutgo) - row.OtherLiabilityOutgo - row.OperatingAssetScaleChange - row.CapitalDistribution + row.NewBusinessPremium;
        string reason = "Opening bank + interest + shareholder asset cash flows + derivative and financing cash flows + refinancing − shareholder BEL outgo − other-liability outgo − operating-asset change − distribution";
        // Reinsurance recoveries join the sum only when they are not negligible, so the formula
        // stays shorter when there is no reinsurance.
        if (Math.Abs(row.ReinsuranceRecovery) > 1e-12)
        {
            terms.Add(b.Input("proj.cf.reinsurance", "Reinsurance recoveries", row.ReinsuranceRecovery, ExplanationFormat.Amount,
                "Ceded share of the non-linked BEL outgo falling due up to " + nextLabel + " (quota share, surplus and facultative treaties)",
                null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.ReinsuranceRecovery) }));
            // The placeholder index is the position of the item just appended, written in
            // invariant culture so the braces hold plain digits.
            formula += "+{" + (terms.Count - 1).ToString(Inv) + "}";
            calc += row.ReinsuranceRecovery;
            reason += " + reinsurance recoveries";
        }
        // The premium reference v is reused here rather than registered again. calc is left
        // unchanged because it already holds the premium.
        if (Math.Abs(row.NewBusinessPremium) > 1e-12)
        {
            terms.Add(v);
            formula += "+{" + (terms.Count - 1).ToString(Inv) + "}";
            reason += " + new business premium";
        }
        // A positive gap means the reported net cash is below the sum of the listed terms. That
        // gap is shown as unit-linked outgo paid from shareholder cash.
        double linkedShortfall = calc - row.NetCashBeforeRebalancing;
        // The tolerance is the larger of 1e-6 and a relative 1e-9 of calc. Example: calc 1000
        // against net cash 940 gives 60, which is added as a subtracted term. A negative gap adds
        // no term.
        if (linkedShortfall > Math.Max(1e-6, 1e-9 * Math.Abs(calc)))
        {
            terms.Add(b.Input("proj.linked.shortfall", "Unit-linked outgo paid from shareholder cash", linkedShortfall, ExplanationFormat.Amount,
                "Unit-linked benefits the unit-linked assets could not fund, charged to the shareholder bank account"));
            formula += "-{" + (terms.Count - 1).ToString(Inv) + "}";
        }
        // The derivation shows the row's NetCashBeforeRebalancing together with the formula and
        // terms collected above.
        string net = Derive(b, "proj.netcash", "Running surplus/(deficit)", row.NetCashBeforeRebalancing, formula, terms, reason,
            "Shareholder cash position before the reinvestment decision", ExplanationFormat.Amount, null,
            new[] { nameof(ProjectionScenarioYearResult.NetCashBeforeRebalancing) }, "", null);
        // Purchases and sales are registered in both modes so that their references exist. Only
        // the reinvestment-on derivation uses them.
        string buys = b.Input("proj.purchases", "Purchases", row.Purchases, ExplanationFormat.Amount,
            reinvestmentOff ? "Reinvestment is off: no purchases" : "Total of the bucket purchases in the allocation table at " + nextLabel + ": surplus cash invested towards the target weights plus rebalancing trades",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.Purchases) });
        string sells = b.Input("proj.sales", "Sales", row.Sales, ExplanationFormat.Amount,
            reinvestmentOff ? "Reinvestment is off: no sales" : "Total of the bucket sales in the allocation table at " + nextLabel + ": sales to fund a deficit plus rebalancing trades",
            null, null, "", null, new[] { nameof(ProjectionScenarioYearResult.Sales) });
        // With reinvestment off, ending cash equals the running surplus. With it on, ending cash =
        // net − purchases + sales, for example 200 − 150 + 20 = 70.
        if (reinvestmentOff)
        {
            Derive(b, "proj.ending", "Ending bank/cash", row.EndingCash, "{0}", new[] { net },
                "Running surplus/(deficit) kept as the bank balance (reinvestment off)",
                "Bank balance carried to the next date", ExplanationFormat.Amount, null,
                new[] { nameof(ProjectionScenarioYearResult.EndingCash) },
                "Carried to the next date as its opening bank balance.", null);
        }
        else
        {
            Derive(b, "proj.ending", "Ending bank/cash", row.EndingCash, "{0}-{1}+{2}", new[] { net, buys, sells },
                "Running surplus − purchases + sales", "Cash left after the reinvestment and rebalancing trades",
                ExplanationFormat.Amount, null,
                new[] { nameof(ProjectionScenarioYearResult.EndingCash) },
                "Carried to the next date as its opening bank balance.", null);
        }
    }

    /// <summary>
    /// Maps result property names to the same display titles used by the inputs above. Keep both in
    /// step when a title changes. Keys not listed, such as ReinsuranceRecovery, get the generic
    /// label.
    /// </summary>
    private static string NextStepLabel(string key) => key switch
    {
        nameof(ProjectionScenarioYearResult.AssetCashflow) => "Asset cash flows",
        nameof(ProjectionScenarioYearResult.PolicyholderLinkedAssetCashflow) => "Unit-linked asset cash flows",
        nameof(ProjectionScenarioYearResult.LiabilityOutgo) => "BEL outgo",
        nameof(ProjectionScenarioYearResult.PolicyholderLinkedOutgo) => "Unit-linked outgo",
        nameof(ProjectionScenarioYearResult.OtherLiabilityOutgo) => "Other-liability outgo",
        nameof(ProjectionScenarioYearResult.OtherLiabilityRefinancingProceeds) => "Refinancing proceeds",
        nameof(ProjectionScenarioYearResult.DerivativeCashflow) => "Derivative cash flows",
        nameof(ProjectionScenarioYearResult.FinancingCashflow) => "Securities financing cash flows",
        nameof(ProjectionScenarioYearResult.ShareholderNonFixedIncomeReturn) => "Shareholder non-fixed-income return",
        nameof(ProjectionScenarioYearResult.PolicyholderLinkedReturn) => "Unit-linked return",
        nameof(ProjectionScenarioYearResult.NonFixedIncomeReturn) => "Non-fixed-income return",
        nameof(ProjectionScenarioYearResult.OperatingAssetScaleChange) => "Operating-asset change",
        nameof(ProjectionScenarioYearResult.FixedIncomeCreditLoss) => "Fixed-income credit loss",
        nameof(ProjectionScenarioYearResult.CapitalDistribution) => "Capital distribution",
        nameof(ProjectionScenarioYearResult.MoneyMarketRate) => "Money-market rate",
        nameof(ProjectionScenarioYearResult.MoneyMarketInterest) => "Bank interest",
        nameof(ProjectionScenarioYearResult.NetCashBeforeRebalancing) => "Running surplus/(deficit)",
        nameof(ProjectionScenarioYearResult.Purchases) => "Purchases",
        nameof(ProjectionScenarioYearResult.Sales) => "Sales",
        nameof(ProjectionScenarioYearResult.EndingCash) => "Ending bank/cash",
        nameof(ProjectionScenarioYearResult.NewBusinessPremium) => "New business premium",
        nameof(ProjectionScenarioYearResult.NewBusinessBel) => "New business best estimate at issue",
        _ => "Amount to the next date"
    };

    #endregion
    /// <summary>
    /// Picks the text that explains a missing ICS value from the row's coverage status and step.
    /// projectIcs only matters for "Unavailable" after the opening step.
    /// </summary>
    private static string IcsReason(ProjectionScenarioYearResult row, bool projectIcs)
    {
        // A null status becomes empty and falls to the default arm. Matching after Trim is
        // case-sensitive, so "disabled" also takes the default. The default says the value is
        // missing from the opening result at step 0 and not projected otherwise.
        return (row.IcsProjectionCoverageStatus ?? string.Empty).Trim() switch
        {
            "Disabled" => "Not projected: ICS was switched off when the projection ran.",
            "Unavailable" when projectIcs && row.Step > 0 => "The ICS recalculation did not give a result at this date; see the ICS coverage note of this row.",
            "Unavailable" => "ICS is not projected to later dates; only the opening (year 0) ICS result is shown.",
            "Not calculated" => "The opening ICS calculation did not run.",
            _ => row.Step == 0
                ? "Not available in the opening ICS result."
                : "ICS is not projected to later dates; only the opening (year 0) ICS result is shown."
        };
    }

    /// <summary>
    /// Only an explicit false setting selects the "left out" text. A null scenario is described by
    /// sign, where assets picks the positive-value wording and otherwise the negative-value
    /// wording.
    /// </summary>
    private static string DerivativeSource(ProjectionScenarioInput? scenario, bool assets)
    {
        return scenario?.IncludeDerivatives == false
            ? "Derivatives are left out of this scenario (setting 'Derivatives' is off)"
            : assets
                ? "Positive values of existing derivatives rolled forward on the projected curves"
                : "Negative values of existing derivatives rolled forward on the projected curves";
    }

    /// <summary>
    /// Uses the same rule as DerivativeSource, applied to the IncludeSft setting.
    /// </summary>
    private static string FinancingSource(ProjectionScenarioInput? scenario, bool assets)
    {
        return scenario?.IncludeSft == false
            ? "Securities financing transactions are left out of this scenario (setting 'SFT' is off)"
            : assets
                ? "Positive values of existing securities financing transactions on the projected curves"
                : "Negative values of existing securities financing transactions on the projected curves";
    }
}
