using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;
namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains a South African SAM run. One explanation per row of the "SA_Solvency" tab: the
/// shock at its own 99.5% VaR factor, the correlation matrix with its root terms and the
/// diversified solvency capital requirement, the own funds and the eligibility limits of FSI 2.3
/// 9.2, and the minimum capital requirement with the factor each life block or non-life class
/// contributes.
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------ own funds (2.3 sections 2 to 9)

    // The balance sheet of FSI section 2.3: net assets of the shared valuation; add the
    // reinsurers' share of the best estimates on the SAM basis less the shared amount; less the
    // change from the prescribed curve; add the illiquidity premium; less the risk margin and the
    // valuation adjustment; less the deductions of FSI 2.3 section 8 (80% of the intangible
    // assets, foreseeable dividends, other deductions); then the tiers and the eligibility limits
    // of FSI 2.3 9.2, with the excess of restricted Tier 1 counting as Tier 2.
    private static (string Excess, string Tier1, string Tier1Restricted, string Tier2, string EligibleTier1Restricted) OwnFundsSteps(
        ExplanationBuilder b, SamSummary s, SamCalculationPackage package,
        CanadaFactorBook book, SamInputs inputs, string riskMargin, string scr)
    {
        b.Group("Own funds (FSI 2.3)", "From the net assets of the shared valuation to the excess of assets over liabilities (net technical provisions with the risk margin), less the deductions; the tiers and the limits of FSI 2.3 9.2 give the eligible own funds for the SCR.");

        var excess = new List<string>
        {
            Input(b, "NetAssets", "Net assets of the shared valuation",
                "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities",
                cells: ["NetAssets"]),
            Input(b, "ReinsurersShare", "Add: reinsurers' share on the SAM basis less the shared one",
                "Best estimate × reinsurance share less the shared one",
                reference: Regulation.Sam.TechnicalProvisions),
        };
        // A row is shown only when the calculation wrote its line. A missing row is then simply
        // absent from the sum and is not entered as zero.
        if (package.CapitalLines.Any(x => x.LineId == "PrescribedCurve"))
            excess.Add(Input(b, "PrescribedCurve", "Less: best estimates on the PA Government Bond Curve",
                "Gross best estimates on the SAM curve less the shared values",
                reference: Regulation.Sam.RiskFreeCurve));
        if (package.CapitalLines.Any(x => x.LineId == "IlliquidityPremium"))
            excess.Add(Input(b, "IlliquidityPremium", "Add: illiquidity premium on eligible annuities",
                "Premium × duration × net best estimate",
                reference: Regulation.Sam.IlliquidityPremium));
        // The risk margin is the Capital block's input.
        excess.Add(CanadaExplainerSupport.Derive(
            b, "sam.cap.RiskMargin", "Less: risk margin",
            -s.RiskMargin, "-{0}", [riskMargin], "The risk margin as a deduction",
            fallbackSource: "Risk margin", reference: Regulation.Sam.RiskMargin,
            cells: ["Capital:RiskMargin"]));
        if (package.CapitalLines.Any(x => x.LineId == "ValuationAdjustment"))
            excess.Add(Input(b, "ValuationAdjustment", "Less: valuation adjustment",
                "SAM tab, ValuationAdjustment",
                reference: Regulation.Sam.TechnicalProvisions));
        // The format adds as many terms as the list holds. The optional rows are included only
        // when they carry a value, which keeps the term count and the placeholders aligned.
        var excessKey = CanadaExplainerSupport.Derive(
            b, "sam.of.excess", "Excess of assets over liabilities",
            s.ExcessOfAssetsOverLiabilities, CanadaExplainerSupport.Plus(excess.Count), excess,
            "Net assets + reinsurers' share − prescribed curve change + illiquidity premium − risk margin − valuation adjustment",
            fallbackSource: "Excess of assets over liabilities",
            reference: Regulation.Sam.OwnFunds,
            cells: ["ExcessOfAssetsOverLiabilities", "Capital:Excess"]);

        // FSI 2.3 8: intangible assets 80% (Intangible asset rows), foreseeable dividends, other.
        var deductions = new List<string>
        {
            Input(b, "Intangibles", "Less: intangible assets deducted",
                "80% of the Intangible asset rows", reference: Regulation.Sam.Deductions),
        };
        if (package.CapitalLines.Any(x => x.LineId == "Dividends"))
            deductions.Add(Input(b, "Dividends", "Less: foreseeable dividends", "SAM tab, ForeseeableDividends", reference: Regulation.Sam.Deductions));
        if (package.CapitalLines.Any(x => x.LineId == "OtherDeductions"))
            deductions.Add(Input(b, "OtherDeductions", "Less: other deductions", "SAM tab, OtherDeductions", reference: Regulation.Sam.Deductions));
        // The whole sum is negated so that the deductions enter the Tier 1 formula as a positive
        // amount that is subtracted.
        var deductionsKey = CanadaExplainerSupport.Derive(
            b, "sam.of.ded", "Deductions", s.Deductions,
            "-(" + CanadaExplainerSupport.Plus(deductions.Count) + ")", deductions,
            $"80% of the intangible assets + foreseeable dividends + other deductions (FSI 2.3 section 8)",
            fallbackSource: "Deductions",
            reference: Regulation.Sam.Deductions, cells: ["Deductions"]);

        // This row is shown for reference only and is not used as a term. The amounts per tier
        // enter through the subordinated keys below.
        if (package.CapitalLines.Any(x => x.LineId == "Subordinated"))
            Input(b, "Subordinated", "Subordinated liabilities in own funds",
                "Other Liabilities rows with SAM_OwnFundsTier");

        var t1r = OutKey(b, "sam.of.t1r.item", "Restricted Tier 1 items", "Tier1RestrictedCapital");
        var t2 = OutKey(b, "sam.of.t2.item", "Tier 2 basic own funds items", "Tier2BasicOwnFunds");
        var t3 = OutKey(b, "sam.of.t3.item", "Tier 3 basic own funds items", "Tier3BasicOwnFunds");
        var subT1 = SubordK(b, "sam.of.sub.t1", "Tier 1");
        var subT1r = SubordK(b, "sam.of.sub.t1r", "Tier 1 restricted");
        var subT2 = SubordK(b, "sam.of.sub.t2", "Tier 2");
        var subT3 = SubordK(b, "sam.of.sub.t3", "Tier 3");

        // FSI 2.3 8 second part: the intangible assets remaining after the 80% deduction are
        // treated as Tier 3 (the 20% of the Intangible asset rows).
        var intT3 = b.Input("sam.of.int.t3", "Intangible assets left after the deduction (Tier 3)",
            Math.Max(0.0, package.Assets.Where(x => x.Category == "Intangible asset").Sum(x => Math.Max(0.0, x.BalanceSheetValue)) - package.Assets.Where(x => x.Category == "Intangible asset").Sum(x => x.Deduction)), ExplanationFormat.Amount,
            package.Assets.Any(x => x.Category == "Intangible asset")
                ? $"20% of the {package.Assets.Count(x => x.Category == "Intangible asset")} Intangible asset row(s): the value after the 80% deduction is Tier 3 (FSI 2.3 section 8)"
                : "No Intangible asset rows: 0",
            Regulation.Sam.Deductions);

        // Everything assigned to another tier comes out of the excess so that the four tiers add
        // back to basic own funds. The intangible remainder leaves here and is added to Tier 3
        // below, and the subordinated Tier 1 is added because it sits outside the excess.
        var excessRow = CanadaExplainerSupport.Derive(
            b, "sam.of.t1", "Tier 1 unrestricted", s.Tier1Unrestricted,
            "{0}-{1}-{2}-{3}-{4}-{5}+{6}", [excessKey, deductionsKey, t1r, t2, t3, intT3, subT1],
            "Excess − deductions − the restricted Tier 1, Tier 2 and Tier 3 items − the intangible assets left after the deduction + subordinated liabilities in Tier 1",
            fallbackSource: "Tier 1 unrestricted", reference: Regulation.Sam.OwnFunds, cells: ["Tier1Unrestricted", "Capital:Tier1"]);
        var tier1r = CanadaExplainerSupport.Derive(
            b, "sam.of.t1r", "Tier 1 restricted (other paid-in capital)", s.Tier1Restricted,
            "{0}+{1}", [t1r, subT1r],
            "Tier1RestrictedCapital + subordinated liabilities in restricted Tier 1",
            fallbackSource: "Tier 1 restricted", reference: Regulation.Sam.OwnFunds, cells: ["Tier1Restricted", "Capital:Tier1Restricted"]);
        var tier2 = CanadaExplainerSupport.Derive(
            b, "sam.of.t2", "Tier 2 basic own funds", s.Tier2,
            "{0}+{1}", [t2, subT2],
            "Tier2BasicOwnFunds + subordinated liabilities in Tier 2",
            fallbackSource: "Tier 2", reference: Regulation.Sam.OwnFunds, cells: ["Tier2"]);
        var tier3 = CanadaExplainerSupport.Derive(
            b, "sam.of.t3", "Tier 3", s.Tier3,
            "{0}+{1}+{2}", [t3, subT3, intT3],
            "Tier3BasicOwnFunds + subordinated liabilities in Tier 3 + the intangible assets left after the deduction",
            fallbackSource: "Tier 3", reference: Regulation.Sam.OwnFunds, cells: ["Tier3", "Capital:Tier3"]);
        var aof = OutKey(b, "sam.of.aof", "Ancillary own funds (Tier 2)", "Tier2AncillaryOwnFunds",
            reference: Regulation.Sam.AncillaryOwnFunds, cells: ["AncillaryOwnFunds"]);
        // The combined Tier 2 line is for display only. Eligibility uses basic Tier 2 and the
        // ancillary amount separately.
        CanadaExplainerSupport.Derive(
            b, "sam.of.t2.line", "Tier 2 (basic and ancillary)", s.Tier2 + s.AncillaryOwnFunds,
            "{0}+{1}", [tier2, aof], "Basic Tier 2 + ancillary own funds",
            fallbackSource: "Tier 2", reference: Regulation.Sam.AncillaryOwnFunds, cells: ["Capital:Tier2"]);
        // Ancillary own funds are not basic own funds, so they are kept out of this sum.
        CanadaExplainerSupport.Derive(
            b, "sam.of.bof", "Basic own funds", s.BasicOwnFunds,
            "{0}+{1}+{2}+{3}", [excessRow, tier1r, tier2, tier3], "Tier 1 + restricted Tier 1 + Tier 2 + Tier 3",
            fallbackSource: "Basic own funds", reference: Regulation.Sam.OwnFunds, cells: ["BasicOwnFunds", "Capital:BasicOwnFunds"]);

        // FSI 2.3 9.2: restricted Tier 1 at most 20% of the Tier 1 total (25% of unrestricted
        // Tier 1); Tier 3 at most 15% of the SCR; Tier 2 + Tier 3 at most half the SCR; the
        // restricted Tier 1 in excess of its limit counts as Tier 2.
        var factor1R = Factor(
            b, "sam.of.f.t1r", "Restricted Tier 1: share of Tier 1", package,
            SamFactors.Tier1RestrictedMaximum(book), Regulation.Sam.EligibilityScr);
        var factor3 = Factor(
            b, "sam.of.f.t3", "Tier 3: share of the SCR", package,
            SamFactors.Tier3MaximumScr(book), Regulation.Sam.EligibilityScr);
        var factor23 = Factor(
            b, "sam.of.f.t23", "Tier 2 and Tier 3: share of the SCR", package,
            SamFactors.Tier2Tier3MaximumScr(book), Regulation.Sam.EligibilityScr);
        // The limit on restricted Tier 1 is a share f of the Tier 1 total, so against unrestricted
        // Tier 1 it is f/(1−f) of it: with f = 20%, 0.2/0.8 = 25%, and unrestricted Tier 1 of 800
        // allows at most 200 restricted. A negative unrestricted Tier 1 is floored at zero, so
        // nothing restricted is eligible then.
        var eT1R = CanadaExplainerSupport.Derive(
            b, "sam.of.e.t1r", "Eligible restricted Tier 1", s.EligibleTier1Restricted,
            "MIN(MAX(0,{0}),{1}/(1-{1})*MAX(0,{2}))", [tier1r, factor1R, excessRow],
            "min(restricted Tier 1, 20% of the Tier 1 total: 25% of unrestricted Tier 1); the rest counts as Tier 2 (FSI 2.3 9.2)",
            fallbackSource: "Eligible restricted Tier 1", reference: Regulation.Sam.EligibilityScr,
            cells: ["EligibleTier1Restricted"]);
        // The restricted Tier 1 above its limit (restricted Tier 1 less the eligible part) moves
        // into Tier 2 before the cap. For example, Tier 2 of 100, ancillary 20, restricted 250
        // with 200 eligible, and an SCR of 400 at 50% give min(120 + 50, 200) = 170.
        var eT2 = CanadaExplainerSupport.Derive(
            b, "sam.of.e.t2", "Eligible Tier 2 for the SCR", s.EligibleTier2Scr,
            "MIN(MAX(0,{0}+{1})+MAX(0,{2})-{3},{4}*MAX(0,{5}))", [tier2, aof, tier1r, eT1R, factor23, scr],
            "min(Tier 2 + ancillary + the restricted Tier 1 above its limit, 50% of the SCR)",
            fallbackSource: "Eligible Tier 2 for the SCR", reference: Regulation.Sam.EligibilityScr,
            cells: ["EligibleTier2Scr"]);
        // Tier 3 takes the smaller of its own limit and what the joint Tier 2 and Tier 3 limit
        // leaves after eligible Tier 2. With an SCR of 400, eligible Tier 2 of 170 and Tier 3 of
        // 90, the result is min(90, 60, 200 − 170) = 30. The leftover is floored at zero, so Tier
        // 2 at the joint cap leaves no Tier 3.
        var eT3 = CanadaExplainerSupport.Derive(
            b, "sam.of.e.t3", "Eligible Tier 3 for the SCR", s.EligibleTier3Scr,
            "MIN(MAX(0,{0}),MIN({1}*MAX(0,{3}),MAX(0,{2}*MAX(0,{3})-{4})))", [tier3, factor3, factor23, scr, eT2],
            "min(Tier 3, 15% of the SCR, 50% of the SCR − eligible Tier 2)",
            fallbackSource: "Eligible Tier 3 for the SCR", reference: Regulation.Sam.EligibilityScr,
            cells: ["EligibleTier3Scr"]);

        var eligibleKeys = new[] { "EligibleOwnFundsScr", "DisplayEligibleOwnFunds", "Capital:EligibleScr" };
        // Unrestricted Tier 1 below zero drops eligible Tier 2 and Tier 3 entirely, leaving Tier 1
        // plus eligible restricted Tier 1; the derivation must match the branch the summary took,
        // or the shown formula disagrees with its value.
        var eligibleKey = s.Tier1Unrestricted < 0
            // When the unrestricted Tier 1 is negative, no Tier 2 or Tier 3 counts.
            ? CanadaExplainerSupport.Derive(
                b, "sam.of.e", "Eligible own funds for the SCR", s.EligibleOwnFundsScr,
                "{0}+{1}", [excessRow, eT1R],
                "Tier 1 is negative: no Tier 2 or Tier 3 counts",
                fallbackSource: "Eligible own funds for the SCR", reference: Regulation.Sam.EligibilityScr,
                cells: eligibleKeys)
            : CanadaExplainerSupport.Derive(
                b, "sam.of.e", "Eligible own funds for the SCR", s.EligibleOwnFundsScr,
                "{0}+{1}+{2}+{3}", [excessRow, eT1R, eT2, eT3], "Tier 1 + eligible restricted Tier 1 + eligible Tier 2 + eligible Tier 3 (FSI 2.3 9.2)",
                fallbackSource: "Eligible own funds for the SCR", reference: Regulation.Sam.EligibilityScr,
                cells: eligibleKeys);
        b.GroupResult(eligibleKey);
        // The tuple's names do not match its order: the first element holds the eligible-own-funds
        // key, the second the unrestricted Tier 1 key. Callers must take them by position.
        return (eligibleKey, excessRow, tier1r, tier2, eT1R);

        // A line of the own funds as the calculation wrote it, with its sign; each step gets the
        // cell "Capital:" plus its id, plus any extra cells.
        string Input(ExplanationBuilder b, string id, string label, string source, RegulationReference? reference = null, IReadOnlyList<string>? cells = null)
        {
            var line = package.CapitalLines.FirstOrDefault(x => x.LineId == id);
            return b.Input("sam.cap." + id, label, line?.Amount ?? 0D, ExplanationFormat.Amount, line?.Source ?? source,
                reference ?? Regulation.Sam.OwnFunds, cells: ["Capital:" + id, .. cells ?? []]);
        }
        // An own funds item of the SAM tab, not below zero, as the calculation reads it.
        string OutKey(ExplanationBuilder b, string key, string label, string item, RegulationReference? reference = null, IReadOnlyList<string>? cells = null)
            => b.Input(key, label, Math.Max(0d, inputs.Item(item) ?? 0d), ExplanationFormat.Amount,
                inputs.Item(item) is null ? $"No {item} on the SAM tab: 0" : $"SAM tab, Items, {item} (not below zero)",
                reference ?? Regulation.Sam.OwnFunds, cells: cells);
        // The subordinated liabilities counted in one tier (Other Liabilities rows with SAM_OwnFundsTier).
        string SubordK(ExplanationBuilder b, string key, string tier)
        {
            var rows = package.Liabilities.Where(x => x.LiabilityKind == "Other liability" && x.OwnFundsTier == tier).ToList();
            return b.Input(key, "Subordinated liabilities in " + tier, rows.Sum(x => x.BestEstimate), ExplanationFormat.Amount,
                rows.Count == 0 ? $"No Other Liabilities rows with SAM_OwnFundsTier {tier}: 0" : $"Σ of the {rows.Count} Other Liabilities row(s) with SAM_OwnFundsTier {tier}",
                Regulation.Sam.OwnFunds);
        }
    }

    /// <summary>
    /// A total over rows: each row an input and their sum checked against the total, or, above
    /// <paramref name="maxRows"/> rows, a table of the first of them with the total as given.
    /// </summary>
    private static string Total<T>(ExplanationBuilder b, string key, string label, double total, IReadOnlyList<T> rows,
        Func<T, double> value, Func<T, string> name, string itemSource, RegulationReference? reference = null,
        IReadOnlyList<string>? cells = null, string note = "", int maxRows = 30)
    {
        if (rows.Count > maxRows)
        {
            b.Table(new ExplanationTable
            {
                Title = label,
                Columns = [new ExplanationTableColumn("Item", ExplanationFormat.Text), new ExplanationTableColumn("Amount", ExplanationFormat.Amount, b.Currency)],
                Rows = rows.Take(maxRows).Select(x => (IReadOnlyList<object>)[name(x), value(x)]).ToList(),
                Note = $"The first {maxRows} of {rows.Count} rows are shown.",
            });
            return b.Input(key, label, total, ExplanationFormat.Amount, $"Σ over the {rows.Count} rows of {itemSource}", reference, note: note, cells: cells);
        }
        var items = rows.Select((x, i) => b.Input($"{key}.{i + 1}", CanadaExplainerSupport.Clip(name(x)), value(x), ExplanationFormat.Amount, itemSource, reference)).ToList();
        return CanadaExplainerSupport.Derive(b, key, label, total, CanadaExplainerSupport.Plus(items.Count), items,
            items.Count == 0 ? "No rows" : "Sum of the rows", $"Σ over the rows of {itemSource}", ExplanationFormat.Amount, reference, cells, note);
    }

    // ------------------------------------------------------------ MCR (FSI section 3)

    // FSI 3: the linear MCR (life: the factors of the classes C.1 to C.4 applied to the net
    // best estimates, the with-profit floor and 0.1% of the capital at risk; non-life:
    // max(α×TP, β×P) by class), bounded by 25% and 45% of the SCR; the MCR is at least the
    // absolute minimum (R15 million, R30 million for a composite reinsurer, or 25% of the
    // operating expenses if higher).
    private static string McrSteps(
        ExplanationBuilder b, ExplanationContext ctx, SamSummary s,
        SamCalculationPackage package, CanadaFactorBook book, SamInputs inputs, string scr)
    {
        b.Group("Minimum capital requirement (FSI 3)",
            "The linear MCR (life: the factors of the classes C.1 to C.4; non-life: max(α × TP, β × P) by class) within 25% and 45% of the SCR, at least the absolute minimum.");

        var life = Blocks(package, "Life");
        var nonLife = Blocks(package, "Non-life");
        // At most 30 block rows are listed. The total still comes from the summary, so it covers
        // every block.
        var lifeKey = Total(b, "sam.mcr.life", "Linear MCR — life", s.McrLinearLife, life,
            x => x.McrLinear, x => x.LiabilityId + " (" + x.McrClass + ")",
            "the block's factor × net best estimate + 0.1% × the capital at risk (participating: its share of max(6.2% × C.1.1 − 6.7% × C.1.2, 2% × C.1.1), C.1.1 the best estimate less the future discretionary benefits C.1.2)",
            reference: Regulation.Sam.McrLife, cells: ["McrLinearLife"], maxRows: 30);
        var nonLifeKey = Total(b, "sam.mcr.nl", "Linear MCR — non-life", s.McrLinearNonLife, nonLife,
            x => x.McrLinear, x => x.LiabilityId + " (" + x.McrClass + ")",
            "the block's share of max(α × the class's net best estimate, β × its premiums of the last 12 months)",
            reference: Regulation.Sam.McrNonLife, cells: ["McrLinearNonLife"], maxRows: 30);
        var linearKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr.linear", "Linear MCR", s.McrLinear, "{0}+{1}", [lifeKey, nonLifeKey],
            $"Life + non-life", fallbackSource: "Linear MCR", reference: Regulation.Sam.Mcr, cells: ["McrLinear"]);

        // Factor keys are matched by prefix ignoring case. When no key matches, the table is left
        // out rather than shown empty.
        var factors = package.Factors.Where(x =>
            x.FactorKey.StartsWith("Mcr.Life.", StringComparison.OrdinalIgnoreCase)
            || x.FactorKey.StartsWith("Mcr.NonLife.", StringComparison.OrdinalIgnoreCase)).ToList();
        if (factors.Count > 0)
            b.Table(new ExplanationTable
            {
                Title = "Linear MCR factors used",
                Columns =
                [
                    new ExplanationTableColumn("Factor", ExplanationFormat.Text),
                    new ExplanationTableColumn("Value", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Citation", ExplanationFormat.Text),
                ],
                Rows = CanadaExplainerSupport.Rows(factors, x => [x.FactorKey, x.Applied, x.Citation]),
                Note = "Life: C.1.1 the minimum (guaranteed) best estimate of participating business, C.1.2 its future discretionary benefits, the with-profit floor 2% of C.1.1, C.2.1 linked and market-related, C.2.2 with guarantees, C.3 other, C.4 capital at risk; non-life: α on the technical provisions and β on the earned premiums of the last 12 months by class (FSI 3 8 gives proportional reinsurance the factors of the line it reinsures; the generic proportional reinsurance line is read as property — model assumption).",
            });

        var floorF = Factor(b, "sam.mcr.f.floor", "Floor: share of the SCR", package,
            SamFactors.McrFloor(book), Regulation.Sam.Mcr);
        var capF = Factor(b, "sam.mcr.f.cap", "Cap: share of the SCR", package,
            SamFactors.McrCap(book), Regulation.Sam.Mcr);
        var floorKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr.floor", "MCR floor", s.McrFloor, "{0}*{1}", [floorF, scr],
            $"25% × SCR", fallbackSource: "MCR floor",
            reference: Regulation.Sam.Mcr, cells: ["McrFloor"]);
        var capKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr.cap", "MCR cap", s.McrCap, "{0}*{1}", [capF, scr], $"45% × SCR",
            fallbackSource: "MCR cap", reference: Regulation.Sam.Mcr, cells: ["McrCap"]);
        // The floor is applied before the cap. If the floor factor ever exceeded the cap factor,
        // the cap would win.
        var combinedKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr.combined", "Combined MCR", s.McrCombined, "MIN(MAX({0},{1}),{2})",
            [linearKey, floorKey, capKey], $"min(max(linear, 25% × SCR), 45% × SCR)",
            fallbackSource: "Combined MCR", reference: Regulation.Sam.Mcr, cells: ["McrCombined"]);

        // The insurer type is matched exactly, case included; any other spelling takes the
        // single-entity rand amount.
        var compositeReinsurer = s.InsurerType == "Composite reinsurer";
        var amFactor = Factor(b, "sam.mcr.f.rand",
            compositeReinsurer ? "Absolute minimum in rand (composite reinsurer)" : "Absolute minimum in rand", package,
            SamFactors.AbsoluteMinimumRand(book, compositeReinsurer), Regulation.Sam.AbsoluteMinimum, ExplanationFormat.Number);
        // Reporting currency per rand. The FX note names the currency that actually converted,
        // so an unusable rate states the fallback rather than claiming a value the arithmetic
        // did not use.
        var zarToReporting = 1.0;
        string zarNote;
        // The reporting currency is compared with "ZAR" ignoring case, so a rand run never needs
        // an FX lookup.
        if (string.Equals(ctx.Run.ReportingCurrency, "ZAR", StringComparison.OrdinalIgnoreCase))
        {
            zarNote = "Reporting in rand: 1";
        }
        else if (FxConverter.TryRate(ctx.Run, "ZAR", ctx.Run.ReportingCurrency, out var zarRate) && double.IsFinite(zarRate) && zarRate > 0)
        {
            zarToReporting = zarRate;
            zarNote = $"The run's FX rate of ZAR to {ctx.Run.ReportingCurrency}";
        }
        else
        {
            zarNote = $"No ZAR rate to {ctx.Run.ReportingCurrency}: the rand amount is applied to the {ctx.Run.ReportingCurrency} amount";
        }
        var zar = b.Input("sam.mcr.zar", ctx.ReportingCurrency + " per rand", zarToReporting, ExplanationFormat.Factor,
            zarNote, Regulation.Sam.AbsoluteMinimum);
        // A missing rand factor yields 0 rather than failing. The absolute minimum then rests on
        // the expense share alone.
        var amKey = b.Calc("sam.mcr.randamount", "Absolute minimum in the reporting currency",
            (b.Get(amFactor)?.Value ?? 0.0) * zarToReporting, "{0}*{1}", [amFactor, zar],
            ExplanationFormat.Amount, "Rand amount × FX", Regulation.Sam.AbsoluteMinimum);
        // An absent or non-numeric item gives 0, and a negative one is floored at 0, so the
        // expense leg can never make the absolute minimum negative.
        var expenses = inputs.Item("AnnualOperatingExpenses") is double de
            ? Math.Max(0.0, de) : 0.0;
        var expensesKey = b.Input("sam.mcr.expenses", "Annual operating expenses", expenses, ExplanationFormat.Amount,
            inputs.Item("AnnualOperatingExpenses") is double
                ? "SAM tab, Items, AnnualOperatingExpenses" : "No AnnualOperatingExpenses on the SAM tab: 0",
            Regulation.Sam.AbsoluteMinimum);
        var expF = Factor(b, "sam.mcr.f.exp", "Share of the operating expenses", package,
            SamFactors.AbsoluteMinimumExpenseShare(book), Regulation.Sam.AbsoluteMinimum);
        // For example, a rand amount of 15 million at a factor of 1 and expenses of 80 million at
        // 25% give max(15, 20) = 20 million.
        var amcrKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr.amcr", "Absolute minimum (AMCR)", s.AbsoluteMinimum,
            "MAX({0},{1}*{2})", [amKey, expF, expensesKey],
            "max(R15 million (R30 million for a composite reinsurer), 25% × the operating expenses) (FSI 3)",
            fallbackSource: "Absolute minimum", reference: Regulation.Sam.AbsoluteMinimum,
            cells: ["AbsoluteMinimum"]);
        b.Text("sam.mcr.amcr.source", "Absolute minimum basis", s.AbsoluteMinimumSource,
            "FSI 3 sections 5 and 9", Regulation.Sam.AbsoluteMinimum,
            cells: ["AbsoluteMinimumSource"]);

        // The absolute minimum is applied after the floor and cap, so it can lift the MCR above
        // 45% of the SCR.
        var mcrKey = CanadaExplainerSupport.Derive(
            b, "sam.mcr", "Minimum capital requirement (MCR)", s.MinimumCapitalRequirement,
            "MAX({0},{1})", [combinedKey, amcrKey], "max(combined MCR, AMCR) (FSI 3 5)",
            fallbackSource: "MCR", reference: Regulation.Sam.Mcr,
            cells: ["MinimumCapitalRequirement", "Component:Mcr"]);
        b.GroupResult(mcrKey);
        return mcrKey;
    }

    // ------------------------------------------------------------ market risk modules

    /// <summary>
    /// One section per market-risk row, built once per explanation context.
    /// </summary>
    private static ExplanationSection MarketRiskSection(SamMarketRiskResult row, ExplanationContext ctx)
    {
        // The cache key combines order, risk, sub-risk and scenario, so two rows that agree on all
        // four share one section.
        return ctx.GetOrAdd($"SAM|market|{row.Order}|{row.Risk}|{row.SubRisk}|{row.Scenario}",
            () => BuildMarketRisk(row, ctx));
    }
}
