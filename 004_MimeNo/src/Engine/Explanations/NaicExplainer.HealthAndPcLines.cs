/*
 * Builds the explanation sections for NAIC risk-based capital result rows: schedule reconciliation
 * totals, health component lines (XR024/XR025), P/C component lines and P/C underwriting lines.
 * Each builder reads the statutory package from the context and opens a fresh builder. It records
 * inputs and calculations under string keys, and the key returned by one step is passed as an
 * operand to later calculations. Each builder then sets a headline and builds the section. Health,
 * P/C and underwriting sections go through the context's GetOrAdd under a key made from the
 * trimmed, upper-cased line id or code. Schedule totals are checked against an optional
 * independent control through AddScheduleControl.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explanations for the NAIC risk-based capital calculation.
/// Each result row is documented from the statutory package produced by the RBC calculator.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>Schedule totals: the schedule exposure and charge are the sums of its completed rows.</summary>
    private static ExplanationSection BuildScheduleSection(NaicScheduleReconciliationResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var formula = package.Summary.FormulaType;
        var year = Year(package.Summary);
        var b = NewBuilder(ctx);
        var regulation = Regulation.Naic.Page(formula, year, row.ScheduleCode,
            "statutory schedule totals");
        // Asset rows must be complete and on this schedule, while adjustments are filtered by
        // schedule only, so an adjustment row counts whatever its status.
        var assets = package.AssetRiskCharges.Where(x => Complete(x.Status) && Same(x.StatementSchedule, row.ScheduleCode)).ToList();
        var adjustments = package.Adjustments.Where(x => Same(x.StatementSchedule, row.ScheduleCode)).ToList();
        b.Summary(
            $"Schedule {row.ScheduleCode}: exposure and charge of its completed NAIC asset rows, compared with the independent schedule control when one is supplied.");

        // Exposure: the completed asset rows of the schedule by risk component (charge-only rows excluded).
        b.Group("Exposure");
        // Holds the keys returned by b.Input so that SumR can list them as the addends of the
        // calculated exposure.
        var exposureKeys = new List<string>();
        var i = 0;
        // Only rows flagged IncludeInScheduleExposure are grouped here. Ordering by component
        // makes the numbering repeatable: with components A and B, A gets naic.sched.e1 and B gets
        // naic.sched.e2. If a component appears or drops out, the keys of the later groups shift.
        foreach (var group in assets.Where(x => x.IncludeInScheduleExposure).GroupBy(x => x.RiskComponent).OrderBy(x => x.Key))
        {
            i++;
            exposureKeys.Add(b.Input($"naic.sched.e{i.ToString(CultureInfo.InvariantCulture)}",
                Clip($"{ComponentCode(group.Key)} exposure ({group.Count():N0} rows)", 60),
                Total(group, x => x.StatutoryExposure), ExplanationFormat.Amount,
                $"Sum of the statutory exposure of the {ComponentCode(group.Key)} rows on the schedule"));
        }
        // The value shown is the engine's CalculatedExposure, not a recomputation. The returned
        // key is handed to AddScheduleControl as the operand for the difference formula.
        var calculatedExposure = SumR(b, "naic.sched.exposure", "Calculated exposure", row.CalculatedExposure, exposureKeys,
            "Sum of the rows' statutory exposure (charge-only rows excluded)", regulation, new List<string> { "CalculatedExposure" });
        AddScheduleControl(b, "naic.sched.expexposure", "Expected exposure (control)", row.ExpectedExposure,
            "ExpectedExposure", "naic.sched.exposurediff", "Exposure difference", row.ExposureDifference,
            row.CalculatedExposure, calculatedExposure, "ExposureDifference");

        // Charge.
        b.Group("Charge");
        var chargeKeys = new List<string>();
        // The counter restarts so charge inputs are numbered from naic.sched.c1, independently of
        // the exposure keys.
        i = 0;
        // Unlike exposure, every completed row is grouped here, including charge-only rows. A
        // component can therefore appear under Charge without appearing under Exposure.
        foreach (var group in assets.GroupBy(x => x.RiskComponent).OrderBy(x => x.Key))
        {
            i++;
            chargeKeys.Add(b.Input($"naic.sched.c{i.ToString(CultureInfo.InvariantCulture)}",
                Clip($"{ComponentCode(group.Key)} charges ({group.Count():N0} rows)", 60),
                Total(group, x => x.BaseCharge), ExplanationFormat.Amount,
                $"Sum of the charges of the {ComponentCode(group.Key)} rows on the schedule"));
        }
        // Adjustments become a single extra addend only when the schedule has any, so no
        // zero-valued adjustment input is shown otherwise.
        if (adjustments.Count > 0)
        {
            chargeKeys.Add(b.Input("naic.sched.adjustments", Clip($"Adjustments ({adjustments.Count:N0} rows)", 60),
                adjustments.Sum(x => x.Amount), ExplanationFormat.Amount,
                "Bond size, concentration and hedging adjustments on the schedule"));
        }
        var calculatedCharge = SumR(b, "naic.sched.charge", "Calculated charge", row.CalculatedCharge, chargeKeys,
            "Sum of the rows' charges and adjustments", regulation, new List<string> { "CalculatedCharge" });
        AddScheduleControl(b, "naic.sched.expcharge", "Expected charge (control)", row.ExpectedCharge,
            "ExpectedCharge", "naic.sched.chargediff", "Charge difference", row.ChargeDifference,
            row.CalculatedCharge, calculatedCharge, "ChargeDifference");

        // The charge, not the exposure, is the headline figure of a schedule section.
        b.Headline(calculatedCharge);
        return b.Build();
    }

    /// <summary>
    /// Adds the control value and the difference for one measure. Without a control, both cells are
    /// marked not applicable. With a control, the engine's difference is shown as a formula over
    /// the calculated and expected keys only when it matches calculated − expected. Otherwise it is
    /// shown as a plain input.
    /// </summary>
    private static void AddScheduleControl(ExplanationBuilder b, string key, string label, double? expected,
        string cell, string differenceKey, string differenceLabel, double difference, double calculated,
        string calculatedKey, string differenceCell)
    {
        if (expected.HasValue)
        {
            var expectedKey = b.Input(key, label, expected, ExplanationFormat.Amount,
                "Independent schedule control input", cells: [cell]);
            // The tolerance is relative to the calculated amount but never below 1e-6. For
            // example, calculated 2,500,000 gives a tolerance of 2.5, and calculated 0.4 gives
            // 1e-6.
            var tolerance = 1e-6 * Math.Max(1, Math.Abs(calculated));
            // Example: calculated 100, expected 90 and engine difference 10 give |10 − (100 − 90)|
            // = 0 ≤ 1e-4, so the difference is rendered as {0}-{1}.
            if (Math.Abs(difference - (calculated - expected.Value)) <= tolerance)
            {
                // The engine's difference (negative when the schedule is under-charged) is the calculated amount
                // less the expected amount.
                b.Calc(differenceKey, differenceLabel, difference, "{0}-{1}", new[] { calculatedKey, expectedKey },
                    ExplanationFormat.Amount, "Calculated − expected", cells: [differenceCell]);
            }
            else
            {
                // Reached whenever the engine's difference does not match calculated − expected
                // within the tolerance. The value is shown as given, with no formula linking it to
                // the two amounts.
                b.Input(differenceKey, differenceLabel, difference, ExplanationFormat.Amount,
                    "Not compared: the control row is incomplete (it needs non-negative amounts, a tolerance and a source)",
                    cells: [differenceCell]);
            }
        }
        else
        {
            // Both cells are still explained, as not applicable, so the control and difference
            // columns always carry an entry.
            b.NotApplicable(key, label, "No independent schedule control was supplied (optional for line-item input).",
                ExplanationFormat.Amount, cells: [cell]);
            b.NotApplicable(differenceKey, differenceLabel, "No control, so no difference is calculated.",
                ExplanationFormat.Amount, cells: [differenceCell]);
        }
    }

    /// <summary>Health component rows (XR024/XR025): how each line was derived from the entity rows.</summary>
    private static ExplanationSection HealthLineSection(NaicHealthComponentLineResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|healthline|{row.LineId.Trim().ToUpperInvariant()}", () => BuildHealthLineSection(row, ctx));

    /// <summary>
    /// Picks one of three renderings. Incomplete lines are marked not applicable. In any mode other
    /// than line-item input, the amount is a direct input. In line-item mode, the amount is a sum
    /// of derived parts, or, when there are none, an input described by HealthLineSource. A table
    /// of contributing liability rows follows when any exist.
    /// </summary>
    private static ExplanationSection BuildHealthLineSection(NaicHealthComponentLineResult row, ExplanationContext ctx)
    {
        var pkg = Package(ctx);
        var year = Year(pkg.Summary);
        var table = Factors(ctx);
        var b = NewBuilder(ctx);
        // Only NaicInputMode.LineItems takes the derivation path; every other input mode is
        // treated as direct statement input.
        var lineItems = pkg.Summary.InputMode == NaicInputMode.LineItems;
        var label = Words(row.LineType.ToString());
        var regulation = Regulation.Naic.Page(NaicRbcFormulaType.Health, year, "XR024-XR025", Clip(label, 90));
        b.Summary($"{label}: an XR024/XR025 line of {HealthComponentLabel(row.RiskComponent)}.");
        b.Group(Clip(label, 90));

        // A line blocked by missing entity rows carries no amount; say so rather than inventing one.
        if (!Complete(row.Status))
        {
            // Returning here skips all lineage lookups, so an incomplete line shows no parts and
            // no liability table.
            b.NotApplicable("naic.hline.amount", Clip(label, 60), IncompleteReason, ExplanationFormat.Amount, cells: ["Amount"]);
            b.Headline("naic.hline.amount");
            return b.Build();
        }

        // In direct mode the rows carry no derivation lineage: the amount is the statement input itself.
        if (!lineItems)
        {
            b.Input("naic.hline.amount", Clip(label, 60), row.Amount, ExplanationFormat.Amount,
                "Health component line input (XR024/XR025)", regulation, cells: ["Amount"]);
            b.Headline("naic.hline.amount");
            return b.Build();
        }

        // The asset derivation rows of the package, by asset id (an asset can carry several derivation rows).
        var lineage = pkg.AssetDerivations.GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        // The enum name is compared with each asset's StatementLine using ordinary string
        // equality, so an asset only counts when its StatementLine spells the line type exactly,
        // case included.
        var type = row.LineType.ToString();
        var parts = new List<string>();

        // Sources of the line: statutory exposure x factors (assets), base holding x factor, or the health
        // premium/claim/administrative factor tables.
        if (row.LineType == NaicHealthComponentLineType.AssetConcentration)
        {
            // Sums ConcentrationCharge across every asset derivation row in the package, treating
            // null as zero, with no filter by line.
            parts.Add(b.Input("naic.hline.concentration", "Issuer concentration charges",
                pkg.AssetDerivations.Sum(x => x.ConcentrationCharge ?? 0d), ExplanationFormat.Amount,
                "Sum of the concentration charges of the ten largest eligible issuers (NAIC asset charges table)"));
        }
        else
        {
            // Covers every line type except AssetConcentration. Asset rows whose StatementLine
            // equals the line type contribute their Charge total as one part, and only when at
            // least one such row exists.
            var assetLines = pkg.Assets.Where(x => x.StatementLine == type).ToList();
            if (assetLines.Count > 0)
            {
                parts.Add(b.Input("naic.hline.assets", Clip($"Asset base charges ({assetLines.Count:N0} rows)", 60),
                    assetLines.Sum(x => x.Charge), ExplanationFormat.Amount,
                    "Sum of statutory value × factor of the NAIC asset rows on this line (NAIC asset charges table)"));
            }
            // Three line types also add a balance-sheet holding × factor part through the local
            // Base function. Other line types add nothing here.
            switch (row.LineType)
            {
                case NaicHealthComponentLineType.FixedIncomeAssets:
                    Base("A-Derivatives", "Derivative assets", "H-H1-DERIVATIVE");
                    break;
                case NaicHealthComponentLineType.TotalReinsuranceRbc:
                    Base("A-EntityReinsurance", "Reinsurance recoverables (NAIC tab)", "H-H3-REINSURANCE-RECOVERABLE");
                    break;
                case NaicHealthComponentLineType.TotalOtherReceivablesRbc:
                    Base("A-EntityReceivables", "Other receivables (NAIC tab)", "H-H3-OTHER-RECEIVABLE");
                    break;
            }
        }
        // Pairs each liability derivation with each of its lines whose LineId matches this row. A
        // derivation with several matching lines yields several pairs. The pair count feeds the
        // source text and the table.
        var liabilityLines = pkg.LiabilityDerivations
            .SelectMany(x => x.Lines.Where(line => Same(line.LineId, row.LineId)).Select(line => (x, line)))
            .ToList();

        // With parts, the amount becomes a calculation. The formula is built from the part count:
        // three parts give "{0}+{1}+{2}", each placeholder bound in order to the collected keys.
        if (parts.Count > 0)
        {
            // The tripled braces in the interpolated string emit literal braces around the index,
            // producing "{0}", "{1}" and so on. The trailing arguments attach the
            // whole-currency-unit rounding step and its note.
            CalcR(b, "naic.hline.amount", Clip(label, 60), row.Amount,
                string.Join("+", Enumerable.Range(0, parts.Count).Select(i => $"{{{i.ToString(CultureInfo.InvariantCulture)}}}")),
                parts, ExplanationFormat.Amount, "Sum of the charges on this line, in whole units", regulation,
                ["Amount"], "", null, 1d, "Rounding to whole currency units",
                "The RBC forms are completed in whole currency units");
        }
        else
        {
            // With no asset or base parts, the engine amount is shown as an input, described by
            // its line type and the number of matching liability lines.
            b.Input("naic.hline.amount", Clip(label, 60), row.Amount, ExplanationFormat.Amount,
                HealthLineSource(row.LineType, liabilityLines.Count), regulation, cells: ["Amount"]);
        }

        // The per-row lineage behind the pro-rata shares of the line (max 200 rows).
        if (liabilityLines.Count > 0)
        {
            // The table is capped at 200 rows. shown[0] always exists because of the enclosing
            // Count check, and its Measure titles the amount column for every row.
            var shown = liabilityLines.Take(200).ToList();
            b.Table(new ExplanationTable
            {
                Title = "Liability rows feeding this line",
                Columns = new List<ExplanationTableColumn>
                {
                    new("Liability", ExplanationFormat.Text),
                    new(Clip(shown[0].Item2.Measure, 40), ExplanationFormat.Amount, ctx.ReportingCurrency),
                    new("Pro-rata share of the line", ExplanationFormat.Amount, ctx.ReportingCurrency)
                },
                Rows = shown.Select(x => (IReadOnlyList<object?>)new object?[]
                    { x.Item1.LiabilityId, x.Item2.ExposureContribution, x.Item2.ChargeShare }).ToList(),
                Note = "Tiered factors apply to the line total; the share is pro rata to the exposure."
            });
        }

        // Reached only in line-item mode for a complete line, after either the calculation or the
        // input has been recorded under naic.hline.amount.
        b.Headline("naic.hline.amount");
        return b.Build();

        // Sums StatementAmount over the balance-sheet lines with the given LineId, treating null
        // as zero, and multiplies by the factor-table entry's Factor. A missing entry gives factor
        // 0, so the part is added as zero rather than skipped. Example: 1,000,000 × 0.004 = 4,000,
        // labelled "0.4%" because the factor × 100 is formatted with "0.##". The input key is the
        // lower-cased LineId, for example naic.hline.a-derivatives.
        void Base(string key, string label, string entityId)
        {
            var holding = pkg.StatutoryBalanceSheetLines.Where(x => Same(x.LineId, key))
                .Sum(x => x.StatementAmount ?? 0) * (table.Row(entityId)?.Factor ?? 0);
            parts.Add(b.Input($"naic.hline.{key.ToLowerInvariant()}", label, holding, ExplanationFormat.Amount,
                $"{label} × the NAIC H-H1 factor ({((table.Row(entityId)?.Factor ?? 0) * 100).ToString("0.##", CultureInfo.InvariantCulture)}%)"));
        }
    }

    /// <summary>Which statutory data input a health component line is derived from.</summary>
    private static string HealthLineSource(NaicHealthComponentLineType type, int contributors) => type switch
    {
        NaicHealthComponentLineType.NetUnderwritingRisk =>
            $"Health underwriting factors (tiered) on the premiums of {contributors:N0} medical, Medicare supplement, dental and other health rows, × the NAIC tab health loss ratio",
        NaicHealthComponentLineType.DisabilityIncome =>
            "Disability income premium and claim-reserve factors (tiered) on the disability income rows",
        NaicHealthComponentLineType.LongTermCare =>
            "Long-term care premium and claim-reserve factors on the long-term care rows",
        NaicHealthComponentLineType.AdministrativeExpenseRbc =>
            "Administrative expenses of the health rows × tiered administrative expense factors",
        NaicHealthComponentLineType.PremiumsSubjectToGuarantyFundAssessments =>
            "Health premiums × guaranty-fund assessment factor",
        NaicHealthComponentLineType.ExcessiveGrowthRbc =>
            "Not derived: no prior-year premium history in the line-item input (zero)",
        _ => "Not derived from the line items (zero)"
    };

    /// <summary>PC component rows: the explanation of each line, built once per line.</summary>
    private static ExplanationSection PcLineSection(NaicPcComponentLineResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|pcline|{row.LineId.Trim().ToUpperInvariant()}", () => BuildPcLineSection(row, ctx));

    /// <summary>A P/C component line (PR030–PR032, PR027) with the source it was taken or derived from.</summary>
    private static ExplanationSection BuildPcLineSection(NaicPcComponentLineResult row, ExplanationContext ctx)
    {
        // A P/C component line carries no derivation. Its amount is either not applicable
        // (incomplete status) or an input whose description is row.Source, falling back to fixed
        // text when Source is blank.
        var year = Year(Package(ctx).Summary);
        var b = NewBuilder(ctx);
        var label = Words(row.LineType.ToString());
        // The regulation page is labelled with the statement line when it is non-empty, otherwise
        // with the worded line type.
        var regulation = Regulation.Naic.Page(NaicRbcFormulaType.PropertyCasualty, year, row.ScheduleCode, Clip(row.StatementLine.Length > 0 ? row.StatementLine : label, 90));
        b.Summary($"{label}: a {row.ScheduleCode} line of the P/C component table.");
        b.Group(Clip(label, 90));
        // Either branch records naic.pcline.amount, so the headline set afterwards always refers
        // to an existing key.
        if (!Complete(row.Status))
            b.NotApplicable("naic.pcline.amount", Clip(label, 60), IncompleteReason, ExplanationFormat.Amount, regulation, ["Amount"]);
        else
            b.Input("naic.pcline.amount", Clip(label, 60), row.Amount, ExplanationFormat.Amount,
                string.IsNullOrWhiteSpace(row.Source) ? "P/C component line input" : row.Source, regulation, note: row.CoverageNote, cells: ["Amount"]);
        b.Headline("naic.pcline.amount");
        return b.Build();
    }

    /// <summary>
    /// A PR017/PR018 line of business: its reserve and premium risk after the loss-sensitive
    /// discounts, before the concentration factor of the whole book.
    /// </summary>
    private static ExplanationSection PcUnderwritingSection(NaicPcUnderwritingLineResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|pcuw|{row.LineCode.Trim().ToUpperInvariant()}", () =>
        {
            // Derives the PR017 reserve risk and the PR018 premium risk of one line. Each risk is
            // a floored base RBC less a loss-sensitive discount, and every intermediate value is
            // taken from the engine row.
            var year = Year(Package(ctx).Summary);
            var table = Factors(ctx);
            var b = NewBuilder(ctx);
            var label = Clip($"{row.LineCode} {row.LineName}".Trim(), 90);
            var reserveRef = Regulation.Naic.Page(NaicRbcFormulaType.PropertyCasualty, year, "PR017", "underwriting risk, reserves");
            var premiumRef = Regulation.Naic.Page(NaicRbcFormulaType.PropertyCasualty, year, "PR018", "underwriting risk, net written premium");
            b.Summary($"{label}: PR017 reserve risk and PR018 premium risk of the line, before the concentration factor.");
            b.Group("Reserve risk (PR017)", "(1 + company RBC %) × the investment income factor − 1, on the unpaid losses and expenses, less the loss-sensitive discount.");
            if (!Complete(row.Status))
            {
                // For an incomplete row, CoverageNote replaces the generic reason when it is
                // present, and both risks are marked not applicable with the same reason.
                var reason = string.IsNullOrWhiteSpace(row.CoverageNote) ? IncompleteReason : row.CoverageNote;
                b.NotApplicable("naic.uw.reserve", "Reserve RBC after discount", reason, ExplanationFormat.Amount, reserveRef, ["ReserveRbcAfterDiscount"]);
                b.NotApplicable("naic.uw.premium", "Premium RBC after discount", reason, ExplanationFormat.Amount, premiumRef, ["PremiumRbcAfterDiscount"]);
                // The reserve key is the headline in both the incomplete and the complete case, so
                // callers always find naic.uw.reserve.
                b.Headline("naic.uw.reserve");
                return b.Build();
            }
            // The exposure key becomes placeholder {2} of the reserve base formula.
            var exposure = b.Input("naic.uw.reserve.exposure", "Unpaid losses and expenses + other discount", row.ReserveExposure, ExplanationFormat.Amount,
                row.Source, reserveRef, cells: ["ReserveExposure"]);
            // The development factor is shown for context only and is not an operand of any
            // formula below. Per the percent's description, it enters through the company RBC
            // percent.
            b.Input("naic.uw.reserve.development", "Company development factor", row.CompanyDevelopmentFactor, ExplanationFormat.Factor, row.Source, reserveRef, cells: ["CompanyDevelopmentFactor"]);
            var percent = b.Input("naic.uw.reserve.percent", "Company RBC percent", row.ReserveCompanyRbcPercent, ExplanationFormat.Percent,
                "Industry RBC % × (credibility weight × company ÷ industry development factor + 1 − weight)", reserveRef, cells: ["ReserveCompanyRbcPercent"]);
            // The factor-table key is built from the trimmed line code, so surrounding spaces in
            // LineCode do not change the lookup.
            var investment = FactorInput(b, table, "naic.uw.reserve.investment", "Investment income factor", $"P-PR017-{row.LineCode.Trim()}-INVESTMENT-INCOME", ExplanationFormat.Factor);
            // Placeholders follow the array order: {0} percent, {1} investment factor, {2}
            // exposure. Example: percent 0.10, factor 0.95 and exposure 1,000,000 give (1.10 ×
            // 0.95 − 1) × 1,000,000 = 45,000. Percent 0.05 gives 1.05 × 0.95 − 1 < 0, so the base
            // floors at 0.
            var reserveBase = CalcR(b, "naic.uw.reserve.base", "Reserve RBC before discount", row.ReserveBaseRbc, "MAX(0,(1+{0})*{1}-1)*{2}",
                [percent, investment, exposure], ExplanationFormat.Amount, "max(0, (1 + RBC %) × investment income factor − 1) × exposure", reserveRef, ["ReserveBaseRbc"]);
            var reserveDiscount = b.Input("naic.uw.reserve.discount", "Loss-sensitive discount", row.ReserveLossSensitiveDiscount, ExplanationFormat.Amount,
                "Direct and assumed loss-sensitive shares × their discounts × the reserve RBC", reserveRef, cells: ["ReserveLossSensitiveDiscount"]);
            // Example: a base of 45,000 less a discount of 5,000 gives 40,000. This key is later
            // used as the section headline.
            var reserve = CalcR(b, "naic.uw.reserve", "Reserve RBC after discount", row.ReserveRbcAfterDiscount, "{0}-{1}", [reserveBase, reserveDiscount],
                ExplanationFormat.Amount, "Before discount − loss-sensitive discount", reserveRef, ["ReserveRbcAfterDiscount"]);

            b.Group("Premium risk (PR018)", "Investment income factor × company loss ratio + underwriting expense ratio − 1, on the net written premium, less the loss-sensitive discount.");
            var premium = b.Input("naic.uw.premium.nwp", "Net written premium", row.NetWrittenPremium, ExplanationFormat.Amount, row.Source, premiumRef, cells: ["NetWrittenPremium"]);
            // The average loss and expense ratio is displayed only. The premium formula uses the
            // credibility-weighted RBC ratio instead.
            b.Input("naic.uw.premium.lossratio", "Company average loss and expense ratio", row.CompanyAverageLossAndExpenseRatio, ExplanationFormat.Percent, row.Source, premiumRef,
                cells: ["CompanyAverageLossAndExpenseRatio"]);
            var ratio = b.Input("naic.uw.premium.rbcratio", "Company RBC loss and expense ratio", row.PremiumCompanyRbcLossExpenseRatio, ExplanationFormat.Percent,
                "Industry RBC loss ratio × (credibility weight × company ÷ industry loss ratio + 1 − weight)", premiumRef, cells: ["PremiumCompanyRbcLossExpenseRatio"]);
            var premiumInvestment = FactorInput(b, table, "naic.uw.premium.investment", "Investment income factor", $"P-PR018-{row.LineCode.Trim()}-INVESTMENT-INCOME", ExplanationFormat.Factor);
            var expense = b.Input("naic.uw.premium.expense", "Company underwriting expense ratio", row.CompanyUnderwritingExpenseRatio, ExplanationFormat.Percent, row.Source, premiumRef,
                cells: ["CompanyUnderwritingExpenseRatio"]);
            // MAX wraps the whole product, so a negative margin floors the base at zero. Example:
            // premium 2,000,000, factor 0.95, ratio 0.80 and expense 0.30 give 2,000,000 × (0.76 +
            // 0.30 − 1) = 120,000. With ratio 0.70, the margin is −0.035 and the base is 0.
            var premiumBase = CalcR(b, "naic.uw.premium.base", "Premium RBC before discount", row.PremiumBaseRbc, "MAX(0,{0}*({1}*{2}+{3}-1))",
                [premium, premiumInvestment, ratio, expense], ExplanationFormat.Amount, "max(0, premium × (investment income factor × RBC loss ratio + expense ratio − 1))", premiumRef, ["PremiumBaseRbc"]);
            var premiumDiscount = b.Input("naic.uw.premium.discount", "Loss-sensitive discount", row.PremiumLossSensitiveDiscount, ExplanationFormat.Amount,
                "Direct and assumed loss-sensitive shares × their discounts × the premium RBC", premiumRef, cells: ["PremiumLossSensitiveDiscount"]);
            // The returned key is not kept because premium risk never becomes the headline.
            CalcR(b, "naic.uw.premium", "Premium RBC after discount", row.PremiumRbcAfterDiscount, "{0}-{1}", [premiumBase, premiumDiscount],
                ExplanationFormat.Amount, "Before discount − loss-sensitive discount", premiumRef, ["PremiumRbcAfterDiscount"]);
            // Reserve risk after discount is the headline, while premium risk remains a separate
            // group of the same section.
            b.Headline(reserve);
            return b.Build();
        });
}
