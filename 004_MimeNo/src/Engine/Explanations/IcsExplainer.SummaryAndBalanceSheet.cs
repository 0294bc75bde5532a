/*
 * Builds the explanation section for an insurance capital standard summary: one input per risk
 * module, a diversification step, the capital requirement before and after the tax effect, then
 * the balance sheet, capital tiers, reconciliation and market sub-risk breakdown. The
 * diversification formula and its module list depend on whether the run's basis has the K-ICS
 * structure. All steps write into one ExplanationBuilder under string keys, and later formulas
 * name keys registered earlier, so the call order matters. The section is marked partial whenever
 * the summary status is not Complete.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Explains the FSS insurance capital standard summary: the risk modules, their diversification
/// (the K-ICS correlations for the K-ICS basis, the Table 34 correlations otherwise), the prescribed
/// capital requirement, the market-adjusted balance sheet and the market risk breakdown.</summary>
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Assembles the whole summary section in a fixed order. Module keys come first because every
    /// derivation below refers to them by key, and AddBalanceSheet also reuses ics.sum.life and
    /// ics.sum.nonlife in its MOCE formula.
    /// </summary>
    private static ExplanationSection BuildSummary(IcsCalculationSummary s, ExplanationContext context)
    {
        var b = NewBuilder(context);
        // The package holds the per-module rows that ModuleRisk looks up by module key.
        var ics = context.Results.InsuranceCapitalStandard;
        // Each ModuleRisk call registers an input key such as ics.sum.life; the diversification,
        // requirement and MOCE formulas cite these keys.
        b.Group("Risk modules", "Each module amount from the ICS risk modules table.");
        // The fifth argument must equal the Key of a row in the package's Modules list; if no row
        // matches, the input is still shown with its amount but labelled "no result" and marked
        // not calculated.
        ModuleRisk(b, ics, "ics.sum.life", "Life insurance risk", s.LifeRisk, "Life", nameof(IcsCalculationSummary.LifeRisk), Regulation.Ics.Life);
        ModuleRisk(b, ics, "ics.sum.nonlife", "Non-life insurance risk", s.NonLifeRisk, "NonLife", nameof(IcsCalculationSummary.NonLifeRisk), Regulation.Ics.NonLife);
        ModuleRisk(b, ics, "ics.sum.cat", "Catastrophe risk", s.CatastropheRisk, "Catastrophe", nameof(IcsCalculationSummary.CatastropheRisk), Regulation.Ics.Catastrophe);
        ModuleRisk(b, ics, "ics.sum.market", "Market risk", s.MarketRisk, "Market", nameof(IcsCalculationSummary.MarketRisk), Regulation.Ics.Market);
        ModuleRisk(b, ics, "ics.sum.credit", "Credit risk", s.CreditRisk, "Credit", nameof(IcsCalculationSummary.CreditRisk), Regulation.Ics.Credit);
        ModuleRisk(b, ics, "ics.sum.op", "Operational risk", s.OperationalRisk, "Operational", nameof(IcsCalculationSummary.OperationalRisk), Regulation.Ics.Operational);
        ModuleRisk(b, ics, "ics.sum.nonins", "Non-insurance risk", s.NonInsuranceRisk, "NonInsurance", nameof(IcsCalculationSummary.NonInsuranceRisk), Regulation.Ics.NonInsurance);
        // The tax effect is registered with the modules but is only subtracted at the final PCR
        // step, not inside the diversification.
        ModuleRisk(b, ics, "ics.sum.tax", "Tax effect", s.TaxEffect, "TaxEffect", nameof(IcsCalculationSummary.TaxEffect), Regulation.Ics.TaxEffect);
        // The diversification matrix dimension is the one the run's basis used — the labels, the summed
        // modules and the recorded charge all agree with the calculation.
        var isKics = IcsBasis.Find(s.Basis)?.Structure == IcsBasisStructure.Kics;
        // IcsBasis.Find returning null for an unrecognised basis makes isKics false, so such runs
        // take the Table 34 wording and the five-module formula.
        b.Group("Diversification and management actions",
            isKics
                ? "Life and long-term, general insurance, market and credit risk are combined with the K-ICS correlations."
                : "Insurance, market and credit risk are combined with the Table 34 correlations.");
        if (isKics)
        {
            // General risk is derived first because the K-ICS diversification cites
            // ics.sum.general; for example, non-life 300 and catastrophe 400 give
            // SQRT(300^2+400^2) = 500.
            Derive(b, "ics.sum.general",
                "General insurance risk", IcsBasis.General(s.NonLifeRisk, s.CatastropheRisk),
                "SQRT({0}^2+{1}^2)", ["ics.sum.nonlife", "ics.sum.cat"],
                ExplanationFormat.Amount,
                "Non-life (premium and reserve) and catastrophe risk combined independently (an assumption of the application — check against the FSS rules)",
                "General insurance risk from the K-ICS calculation", Regulation.Ics.TopLevel);
            var gCorr = IcsBasis.KicsTopLevelCorrelation;
            // QuadraticForm spells out the matrix expression over indices 0 to 3; placeholder
            // positions pair with the key list in order (life, general, market, credit), so
            // reordering those keys without reordering the matrix would misstate the formula.
            var corrDiv = "SQRT(" + QuadraticForm(gCorr, [0, 1, 2, 3], [0, 1, 2, 3]) + ")";
            Derive(b, "ics.sum.div",
                "Diversified insurance, market and credit risk", s.DiversifiedRiskCharge, corrDiv,
                ["ics.sum.life", "ics.sum.general", "ics.sum.market", "ics.sum.credit"],
                ExplanationFormat.Amount,
                "Square root of the sum of each pair of module amounts × their K-ICS correlation (life and long-term, general, market, credit: 0 between life and general, 0.25 otherwise)",
                "Diversified charge from the K-ICS calculation", Regulation.Ics.TopLevel, SummaryCell(nameof(IcsCalculationSummary.DiversifiedRiskCharge)));
        }
        else
        {
            // The five indices of the calibration matrix pair positionally with life, non-life,
            // catastrophe, market and credit in the key list below, so both orders must stay
            // aligned.
            var c = IcsCalibration2024.TopLevelCorrelation;
            var corrDiv = "SQRT(" + QuadraticForm(c, [0, 1, 2, 3, 4], [0, 1, 2, 3, 4]) + ")";
            Derive(b, "ics.sum.div",
                "Diversified insurance, market and credit risk", s.DiversifiedRiskCharge, corrDiv,
                ["ics.sum.life", "ics.sum.nonlife", "ics.sum.cat", "ics.sum.market", "ics.sum.credit"],
                ExplanationFormat.Amount,
                "Square root of the sum of each pair of module amounts × their correlation (life, non-life, catastrophe, market, credit)",
                "Diversified charge from the ICS calculation", Regulation.Ics.TopLevel, SummaryCell(nameof(IcsCalculationSummary.DiversifiedRiskCharge)));
        }
        // The pretax formula below names ics.sum.addback, so the add-back step is kept ahead of
        // it.
        AddManagementActionAddBack(b, s);

        b.Group("Prescribed capital requirement", "Diversified risk plus operational and non-insurance risk, less the tax effect.");
        // Sums diversified, operational, non-insurance risk and the add-back, floored at zero; for
        // example, 1000 + 100 + 50 + 0 = 1150, while any sum below zero is shown as 0.
        Derive(b, "ics.sum.pretax", "Requirement before the tax effect",
            s.PreTaxPrescribedCapitalRequirement, "MAX(0,{0}+{1}+{2}+{3})", ["ics.sum.div", "ics.sum.op", "ics.sum.nonins", "ics.sum.addback"], ExplanationFormat.Amount,
            "Diversified risk + operational risk + non-insurance risk + action add-back, not below zero", "Requirement before tax from the ICS calculation", Regulation.Ics.Pcr, SummaryCell(nameof(IcsCalculationSummary.PreTaxPrescribedCapitalRequirement)));
        // Subtracts the tax effect from the pretax amount and floors at zero: 1150 − 200 = 950,
        // whereas a tax effect of 1300 would give 0. The note is empty for a complete run;
        // otherwise it lists the incomplete modules in readable words.
        Derive(b, "ics.sum.pcr", "Prescribed capital requirement (PCR)",
            s.PrescribedCapitalRequirement, "MAX(0,{0}-{1})", ["ics.sum.pretax", "ics.sum.tax"], ExplanationFormat.Amount,
            "Requirement before tax − tax effect, not below zero", "PCR from the ICS calculation", Regulation.Ics.Pcr, SummaryCell(nameof(IcsCalculationSummary.PrescribedCapitalRequirement)),
            s.Status == IcsCalculationStatus.Complete
                ? string.Empty
                : $"Some risk modules are incomplete: {ModuleList(s.IncompletePcrModules)}.");
        // Marks the PCR as this group's result before the later groups open, so the balance sheet
        // and breakdown do not become part of this group.
        b.GroupResult("ics.sum.pcr");
        AddBalanceSheet(b, s, context);
        AddCapitalTiers(b, s, context);
        AddCapitalReconciliation(b, s, context);
        AddMarketBreakdown(b, s);
        // The headline is the PCR, so the capital ratio appears only in the summary sentence.
        b.Headline("ics.sum.pcr");
        // The ratio wording prefers the effective ratio, then the indicative one, then the status
        // text. Each ratio needs both its flag and a value. A ratio of 1.5 prints as "150.0%".
        // TrimEnd('.') stops a status that already ends in a period from printing two.
        b.Summary($"ICS prescribed capital requirement {Money(s.PrescribedCapitalRequirement)} {b.Currency} ({StatusWords(s.Status)}), " +
            (s.HasEffectiveCapitalRatio && s.EffectiveCapitalRatio.HasValue
                ? "capital ratio " + (s.EffectiveCapitalRatio.Value * 100).ToString("#,##0.0", Invariant) + "%."
                : s.HasIndicativeCapitalRatio && s.IndicativeCapitalRatio.HasValue
                    ? "indicative capital ratio " + (s.IndicativeCapitalRatio.Value * 100).ToString("#,##0.0", Invariant) + "% (partial coverage)."
                    : "no capital ratio: " + Plain(s.CapitalRatioStatus).TrimEnd('.') + "."));
        // Passing null for a complete run leaves the section status to the builder; any other
        // summary status forces Partial.
        return b.Build(s.Status != IcsCalculationStatus.Complete ? ExplanationStatus.Partial : null);
    }

    /// <summary>
    /// Turns a comma-separated list of module keys into readable words. A null list gives an empty
    /// string, and blank entries are dropped; for example, "Life, NonLife,,TaxEffect" becomes
    /// "life, non-life, tax effect". Keys not in the mapping are simply lowercased.
    /// </summary>
    private static string ModuleList(string keys) =>
        string.Join(", ", (keys ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k switch { "NonLife" => "non-life", "NonInsurance" => "non-insurance", "TaxEffect" => "tax effect",
                                    "ManagementActions" => "management actions", "InsuranceInputs" => "insurance input routing", _ => k.ToLowerInvariant() }));

    /// <summary>
    /// Registers one module amount as an input, with a source label and status taken from the
    /// matching module row in the package.
    /// </summary>
    private static void ModuleRisk(ExplanationBuilder b, IcsCalculationPackage ics, string key, string label, double value,
        string moduleKey, string property, RegulationReference reference)
    {
        // Matching is by exact, case-sensitive key, and only the first row with that key is used.
        var module = ics.Modules.FirstOrDefault(x => x.Key == moduleKey);
        var status = module?.Status ?? IcsCalculationStatus.NotCalculated;
        // The source text tells the reader whether the amount was supplied as a module total,
        // calculated, or missing from the package.
        var source = module == null ? "no result" : module.UsesSuppliedTotal ? "supplied module total" : "calculated";

        // An incomplete module still contributes its amount; the note and the Partial input status
        // flag it rather than dropping it.
        var note = status == IcsCalculationStatus.Complete ? string.Empty :
            $"The module is {StatusWords(status)}; the amount is included as calculated.";
        b.Input(key, label, value, ExplanationFormat.Amount, $"ICS risk modules table: {label.ToLowerInvariant()} ({source})",
            reference, null, note, status != IcsCalculationStatus.Complete ? ExplanationStatus.Partial : null, SummaryCell(property));
    }

    /// <summary>
    /// Shows MAV assets, current estimate and other liabilities in one of four ways, then the MOCE,
    /// MAV liabilities and net assets. Every branch registers ics.sum.mav, ics.sum.ce and
    /// ics.sum.other, which the closing derivations rely on.
    /// </summary>
    private static void AddBalanceSheet(ExplanationBuilder b, IcsCalculationSummary s, ExplanationContext context)
    {
        var run = context.Run;
        b.Group("Market-adjusted balance sheet", "MAV assets, current estimate, margin over current estimate (MOCE) and other liabilities.");
        // Materialised once so the checks, Count and indexing below all see the same rows.
        var rows = run.IcsBalanceSheetInputs.ToList();
        // A complete sheet needs at least one row. Every row must be complete, have a non-blank
        // scope and source, and have finite, non-negative amounts. Scopes must be unique after
        // trimming, ignoring case, so "Group" and " group " count as duplicates and fail the
        // check.
        var complete = rows.Count > 0 && rows.All(x => x.IsComplete
            && !string.IsNullOrWhiteSpace(x.Scope) && !string.IsNullOrWhiteSpace(x.Source)
            && double.IsFinite(x.MavAssets) && x.MavAssets >= 0
            && double.IsFinite(x.CurrentEstimate) && x.CurrentEstimate >= 0
            && double.IsFinite(x.OtherLiabilities) && x.OtherLiabilities >= 0)
            && rows.Select(x => x.Scope.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == rows.Count;
        // Approval additionally requires that no row asks for calculated values.
        var approved = complete && rows.All(x => !x.UseCalculatedValues);
        // A balance sheet taken from the valuation takes precedence over the row checks; its note
        // quotes the first row's trimmed scope.
        if (s.BalanceSheetFromValuation)
        {
            // An approved balance sheet reached the run from a valuation output: MAV assets and the
            // current estimate are the run's derived valuation values; other liabilities the run's.
            var approvedNote = " (approved as the ICS balance sheet: " + rows[0].Scope.Trim() + ")";
            b.Input("ics.sum.mav", "MAV assets", s.MavAssets, ExplanationFormat.Amount,
                "Total assets of the valuation, with the reinsurers' share of the ICS current estimates" + approvedNote,
                Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.MavAssets)));
            b.Input("ics.sum.ce", "Current estimate", s.CurrentEstimate, ExplanationFormat.Amount,
                "Sum of the liabilities' ICS current estimates" + approvedNote, Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.CurrentEstimate)));
            // Other liabilities are the run's value, shown with its worksheet rows.
            var runSummary = context.Results.Summary;
            // The three parts come from the run's results summary, while the derived total shown
            // is the ICS summary's own OtherLiabilities.
            b.Input("ics.sum.other.1", "Other liabilities of the valuation", runSummary.OtherLiabilities, ExplanationFormat.Amount,
                "Other liabilities tab, in the reporting currency");
            b.Input("ics.sum.other.2", "Derivative liabilities", runSummary.DerivativeLiabilities, ExplanationFormat.Amount,
                "Derivatives with a negative value");
            b.Input("ics.sum.other.3", "Financing liabilities", runSummary.FinancingLiabilities, ExplanationFormat.Amount,
                "Securities financing and other financing liabilities");
            // For example, other 50 + derivative 10 + financing 5 gives 65.
            Derive(b, "ics.sum.other", "Other liabilities", s.OtherLiabilities, "{0}+{1}+{2}",
                ["ics.sum.other.1", "ics.sum.other.2", "ics.sum.other.3"], ExplanationFormat.Amount,
                "Other + derivative + financing liabilities", "Other liabilities from the ICS calculation" + approvedNote,
                Regulation.Ics.Mav, SummaryCell(nameof(IcsCalculationSummary.OtherLiabilities)));
        }
        else if (approved && rows.Count <= 10)
        {
            // With ten rows or fewer, each total is shown as an explicit sum of per-row inputs.
            BalanceSheetSum(b, rows, "ics.sum.mav", "MAV assets", s.MavAssets, x => x.MavAssets, nameof(IcsCalculationSummary.MavAssets));
            BalanceSheetSum(b, rows, "ics.sum.ce", "Current estimate", s.CurrentEstimate, x => x.CurrentEstimate, nameof(IcsCalculationSummary.CurrentEstimate));
            BalanceSheetSum(b, rows, "ics.sum.other", "Other liabilities", s.OtherLiabilities, x => x.OtherLiabilities, nameof(IcsCalculationSummary.OtherLiabilities));
        }
        else if (approved)
        {
            // Too many rows for one expression: reference the summed amounts of the balance sheet tab.
            b.Input("ics.sum.mav", "MAV assets", s.MavAssets, ExplanationFormat.Amount, "Sum of the rows of the ICS balance sheet tab: MavAssets", Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.MavAssets)));
            // More than ten approved rows cite the tab's column totals instead of one input per
            // row.
            b.Input("ics.sum.ce", "Current estimate", s.CurrentEstimate, ExplanationFormat.Amount, "Sum of the rows of the ICS balance sheet tab: CurrentEstimate", Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.CurrentEstimate)));
            b.Input("ics.sum.other", "Other liabilities", s.OtherLiabilities, ExplanationFormat.Amount, "Sum of the rows of the ICS balance sheet tab: OtherLiabilities", Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.OtherLiabilities)));
        }
        else
        {
            // Without an approved sheet, the amounts are labelled indicative, and the text states
            // that no capital ratio is reported.
            b.Input("ics.sum.mav", "MAV assets", s.MavAssets, ExplanationFormat.Amount,
                "Total assets of the valuation, with the reinsurers' share of the ICS current estimates (no approved ICS balance sheet: indicative, and no capital ratio is reported)",
                Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.MavAssets)));
            b.Input("ics.sum.ce", "Current estimate", s.CurrentEstimate, ExplanationFormat.Amount, "Sum of the liabilities' ICS current estimates (no approved ICS balance sheet: indicative, and no capital ratio is reported)", Regulation.Ics.Mav, null, "", null, SummaryCell(nameof(IcsCalculationSummary.CurrentEstimate)));

            // Other liabilities are broken down the same way as in the valuation branch.
            var runSummary = context.Results.Summary;
            b.Input("ics.sum.other.1", "Other liabilities of the valuation", runSummary.OtherLiabilities, ExplanationFormat.Amount,
                "Other liabilities tab, in the reporting currency");
            b.Input("ics.sum.other.2", "Derivative liabilities", runSummary.DerivativeLiabilities, ExplanationFormat.Amount,
                "Derivatives with a negative value");
            b.Input("ics.sum.other.3", "Financing liabilities", runSummary.FinancingLiabilities, ExplanationFormat.Amount,
                "Securities financing and other financing liabilities");
            Derive(b, "ics.sum.other", "Other liabilities", s.OtherLiabilities, "{0}+{1}+{2}",
                ["ics.sum.other.1", "ics.sum.other.2", "ics.sum.other.3"], ExplanationFormat.Amount,
                "Other + derivative + financing liabilities", "Other liabilities from the ICS calculation (no approved ICS balance sheet: indicative, and no capital ratio is reported)",
                Regulation.Ics.Mav, SummaryCell(nameof(IcsCalculationSummary.OtherLiabilities)));
        }
        // For the ESR basis the MOCE is the cost-of-capital rate × the capital requirement × the run-off
        // factor, the three numbers recorded in the run's basis result.
        var basisResult = context.Results.InsuranceCapitalStandard.BasisResult;
        // The cost-of-capital MOCE is shown only for the ESR basis when both the rate and the
        // run-off factor are positive. Otherwise the fixed-factor formula is used, even for ESR,
        // and that formula then carries the ESR MOCE note.
        if (s.Basis == "ESR" && basisResult.MoceCostOfCapitalRate > 0 && basisResult.MoceRunoffFactor > 0)
        {
            b.Input("ics.sum.moce.coc", "Cost-of-capital rate", basisResult.MoceCostOfCapitalRate,
                ExplanationFormat.Percent, "Japan ESR (FSA Notice No. 74 of 2025, Art. 29)", Regulation.Ics.Moce);
            b.Input("ics.sum.moce.rc", "Capital requirement for the MOCE", basisResult.MoceCapitalRequirement,
                ExplanationFormat.Amount, "Life, non-life and catastrophe risk and reinsurance credit (diversified) plus operational risk, from the ESR calculation");
            b.Input("ics.sum.moce.runoff", "Run-off factor", basisResult.MoceRunoffFactor,
                ExplanationFormat.Factor, "Sum over the years of the share of the requirement still held (the run-off of the liabilities' ICS cash flows), discounted on the risk-free curve");
            // For example, a rate of 0.06 × requirement 1000 × run-off factor 8 gives a MOCE of
            // 480.
            Derive(b, "ics.sum.moce", "Margin over current estimate (MOCE)", s.Moce, "{0}*{1}*{2}",
                ["ics.sum.moce.coc", "ics.sum.moce.rc", "ics.sum.moce.runoff"], ExplanationFormat.Amount,
                "Cost-of-capital rate × capital requirement × run-off factor", "MOCE from the ESR calculation",
                Regulation.Ics.Moce, SummaryCell(nameof(IcsCalculationSummary.Moce)), basisResult.MoceNote);
        }
        else
        {
            // These two constants must stay in step with the "40.24%" and "14.96%" wording in the
            // derivation below. For example, life risk 1000 and non-life risk 500 give 402.37 +
            // 74.80 = 477.17.
            b.Input("ics.sum.moce.life", "MOCE factor for life risk", 0.4023688169343453, ExplanationFormat.Percent, "Ratio of the 85% and 99.5% normal quantiles", Regulation.Ics.Moce);
            b.Input("ics.sum.moce.nonlife", "MOCE factor for non-life risk", 0.1495908389102821, ExplanationFormat.Percent, "Ratio of the 65% and 99.5% normal quantiles", Regulation.Ics.Moce);
            // The formula pairs each factor key with a module key registered by BuildSummary, so
            // this method must run after the module inputs exist.
            Derive(b, "ics.sum.moce", "Margin over current estimate (MOCE)", s.Moce, "{0}*{1}+{2}*{3}",
                ["ics.sum.moce.life", "ics.sum.life", "ics.sum.moce.nonlife", "ics.sum.nonlife"], ExplanationFormat.Amount,
                "40.24% × life risk + 14.96% × non-life risk", "MOCE from the ICS calculation", Regulation.Ics.Moce, SummaryCell(nameof(IcsCalculationSummary.Moce)),
                s.Basis == "ESR" ? basisResult.MoceNote : string.Empty);
        }
        // For example, current estimate 800 + MOCE 50 + other 65 gives 915.
        Derive(b, "ics.sum.mavl", "MAV liabilities", s.MavLiabilities, "{0}+{1}+{2}",
            ["ics.sum.ce", "ics.sum.moce", "ics.sum.other"], ExplanationFormat.Amount,
            "Current estimate + MOCE + other liabilities", "MAV liabilities from the ICS calculation", Regulation.Ics.Mav, SummaryCell(nameof(IcsCalculationSummary.MavLiabilities)));
        // For example, MAV assets 1000 − MAV liabilities 915 gives net assets of 85; the result
        // can be negative because there is no floor.
        Derive(b, "ics.sum.net", "MAV net assets", s.MavNetAssets, "{0}-{1}",
            ["ics.sum.mav", "ics.sum.mavl"], ExplanationFormat.Amount,
            "MAV assets − MAV liabilities", "MAV net assets from the ICS calculation", Regulation.Ics.Mav, SummaryCell(nameof(IcsCalculationSummary.MavNetAssets)));
        AddMavBalanceSheetTable(b, context.Results.InsuranceCapitalStandard);
    }

    /// <summary>
    /// Adds one input per balance-sheet row, with keys suffixed by the row index (ics.sum.mav.0,
    /// ics.sum.mav.1, …), then derives the total under the bare key.
    /// </summary>
    private static void BalanceSheetSum(ExplanationBuilder b, List<IcsBalanceSheetInput> rows, string key,
        string label, double value, Func<IcsBalanceSheetInput, double> amount, string property)
    {
        // Collects the keys returned by Input so the sum formula cites exactly the inputs just
        // added.
        var inputs = new List<string>();
        for (var i = 0; i < rows.Count; i++)
        {
            inputs.Add(b.Input($"{key}.{i}", label + ": " + rows[i].Scope.Trim(), amount(rows[i]), ExplanationFormat.Amount,
                "ICS balance sheet tab: " + property, Regulation.Ics.Mav));
        }

        // The template has one positional placeholder per row; three rows give "{0}+{1}+{2}",
        // matched to the inputs in row order.
        Derive(b, key, label, value, string.Join("+", inputs.Select((_, i) => "{" + i.ToString(Invariant) + "}")),
            inputs, ExplanationFormat.Amount, "Sum of the ICS balance sheet rows", label + " from the ICS balance sheet",
            Regulation.Ics.Mav, SummaryCell(property));
    }

    /// <summary>
    /// Lists the market sub-risk amounts as inputs only; none of them is combined into the market
    /// risk module here.
    /// </summary>
    private static void AddMarketBreakdown(ExplanationBuilder b, IcsCalculationSummary s)
    {
        b.Group("Market risk by sub-risk", "Portfolio sub-risk amounts that enter the market risk module (charge components table).");
        b.Input("ics.sum.ir", "Interest rate risk", s.InterestRateRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.InterestAggregation, null, "", null, SummaryCell(nameof(IcsCalculationSummary.InterestRateRisk)));
        b.Input("ics.sum.ndsrup", "NDSR up", s.NdsrUpRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.Ndsr, null, "", null, SummaryCell(nameof(IcsCalculationSummary.NdsrUpRisk)));
        b.Input("ics.sum.ndsrdown", "NDSR down", s.NdsrDownRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.Ndsr, null, "", null, SummaryCell(nameof(IcsCalculationSummary.NdsrDownRisk)));
        // Takes the larger of the two shocks; for example, NDSR up 120 and down 90 give 120.
        Derive(b, "ics.sum.ndsr", "Non-default spread risk", s.NdsrRisk, "MAX({0},{1})",
            ["ics.sum.ndsrup", "ics.sum.ndsrdown"], ExplanationFormat.Amount,
            "Larger of NDSR up and NDSR down", "NDSR from the ICS calculation", Regulation.Ics.Ndsr, SummaryCell(nameof(IcsCalculationSummary.NdsrRisk)));
        b.Input("ics.sum.eq", "Equity risk", s.EquityRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.EquityAggregation, null, "", null, SummaryCell(nameof(IcsCalculationSummary.EquityRisk)));
        b.Input("ics.sum.re", "Real estate risk", s.RealEstateRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.RealEstate, null, "", null, SummaryCell(nameof(IcsCalculationSummary.RealEstateRisk)));
        b.Input("ics.sum.fx", "Currency risk", s.CurrencyRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.Currency, null, "", null, SummaryCell(nameof(IcsCalculationSummary.CurrencyRisk)));
        b.Input("ics.sum.conc", "Asset concentration risk", s.AssetConcentrationRisk, ExplanationFormat.Amount, "ICS charge components table: market risk", Regulation.Ics.Concentration, null, "", null, SummaryCell(nameof(IcsCalculationSummary.AssetConcentrationRisk)));
    }
}
