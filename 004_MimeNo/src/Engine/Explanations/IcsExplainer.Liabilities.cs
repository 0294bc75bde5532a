/*
 * Builds the explanation section for one ICS liability result row. It finds the matching run
 * liability, settles on a currency, then adds groups in a fixed order: curve assignment, current
 * estimate, interest, NDSR audit, currency, insurance, projection, linked life groups and issues.
 * It closes with a headline and a summary. Most helpers read display values through IcsDisplayMask
 * and either blank a cell with a reason when the value is null, or record inputs plus a Derive
 * formula whose placeholders name earlier cell ids. The currency formulas cite "ics.ce", so the
 * current estimate group must be added before them.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns one section per liability row; the order of the Add calls below fixes the order of
    /// groups in the section.
    /// </summary>
    private static ExplanationSection LiabilitySection(IcsLiabilityChargeResult row, ExplanationContext context)
    {
        var builder = NewBuilder(context);
        var summary = context.Results.InsuranceCapitalStandard;
        var liability = context.Run.Liabilities.FirstOrDefault(x => Same(x.Id, row.LiabilityId));
        // The row's own currency wins when it is not blank, then the run liability's, then the
        // empty string; for example a blank row currency and a liability currency "eur" give
        // "eur", shown as "EUR" in the curve set text below.
        var currency = !string.IsNullOrWhiteSpace(row.Currency) ? row.Currency : liability?.Currency ?? string.Empty;
        builder.Group("Curve assignment and valuation basis", "Which ICS discount curves value this liability and how its cashflows are projected.");
        // When the assignment is not Complete, the source text states that the General bucket is
        // used, so the bucket shown may be a fallback rather than a mapped one.
        builder.Text("ics.liab.bucket", "Spread-adjustment bucket", BucketWords(row.Bucket),
            row.AssignmentStatus == IcsCalculationStatus.Complete ? "ICS shared liability assignments" : "No complete assignment: the General bucket is used for compatibility", Regulation.Ics.Ndsr);
        builder.Text("ics.liab.curveset", "Discount curves", currency.Trim().ToUpperInvariant() + " " + CurveSetWords(row.CurveSetId), "ICS curves input: curves for this currency, bucket and curve set");
        builder.Text("ics.liab.assignment", "Assignment", AssignmentWords(row), Plain(row.AssignmentSource), null, Brief(row.AssignmentNote));
        builder.Text("ics.liab.method", "Valuation method", Plain(row.ValuationMethod), Brief(row.ProjectionAssumptions));
        AddLiabilityCurrentEstimate(builder, row);
        AddLiabilityInterest(builder, row, context);
        AddNdsrGroup(builder, row.NdsrAudit, NdsrItem.Liability, row, context);
        AddLiabilityCurrency(builder, row, context, currency);
        AddLiabilityInsurance(builder, row, context);
        AddLiabilityProjection(builder, row, currency);
        AddLinkedInsuranceAudit(builder, row, context);
        AddIssues(builder, summary, row.LiabilityId);
        // The headline is set only after every group has been added, so "ics.ce" already exists
        // whether it was derived, input or blanked.
        builder.Headline("ics.ce");
        var name = string.IsNullOrWhiteSpace(row.LiabilityName) ? row.LiabilityId : row.LiabilityName;
        builder.Summary("ICS current estimate and market risk charges for " + name + ". Liability risks are aggregated with the rest of the portfolio, so the current estimate is the headline value.");
        // A coverage status other than Complete marks the whole section Partial; otherwise null is
        // passed and no status is forced.
        return builder.Build(row.CoverageStatus != IcsCalculationStatus.Complete ? ExplanationStatus.Partial : null);
    }

    /// <summary>
    /// Joins three fixed phrases with semicolons; for example a complete, confirmed assignment with
    /// evidence " X-1 " yields "valid mapping; review confirmed; evidence X-1".
    /// </summary>
    private static string AssignmentWords(IcsLiabilityChargeResult row)
    {
        var integrity = row.AssignmentStatus == IcsCalculationStatus.Complete ? "valid mapping" : "no complete mapping";
        var review = row.AssignmentConfirmed ? "review confirmed" : "review not confirmed";
        var evidence = string.IsNullOrWhiteSpace(row.AssignmentEvidence) ? "no evidence reference" : "evidence " + row.AssignmentEvidence.Trim();
        return $"{integrity}; {review}; {evidence}";
    }

    private static void AddLiabilityCurrentEstimate(ExplanationBuilder b, IcsLiabilityChargeResult row)
    {
        b.Group("Current estimate", "Present value of the projected gross liability cashflows on the ICS valuation curve.");
        // Value returns a nullable number, and a null here sends the method down the blank path.
        var shown = IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayCurrentEstimate));
        var bel = IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.InputBaseBel));
        // The input best estimate is recorded before the null check, so "ics.bel" exists in both
        // paths and is there for the difference formula.
        b.Input("ics.bel", "Best estimate from the Liabilities tab", bel, ExplanationFormat.Amount, "Liabilities tab: local best estimate (BEL) converted to the reporting currency; comparison only", Regulation.Ics.Mav, null, "", null, new[] { nameof(IcsLiabilityChargeResult.InputBaseBel) });
        if (!shown.HasValue)
        {
            // The reason tells an incomplete estimate apart from one that could not be valued at
            // all, and adds the row's coverage note.
            var reason = Reason(row.CurrentEstimateAvailable
                ? "Not shown: the current estimate is incomplete (curve assignment, curve source or projection coverage)."
                : "Not available: the liability could not be valued on the ICS curves.", row.CoverageNote);
            Blank(b, "ics.ce", "Current estimate", reason, CurrentEstimateCells, ExplanationFormat.Amount, Regulation.Ics.Mav);
            // The difference is blanked with the same reason, because it is derived from the
            // missing current estimate.
            Blank(b, "ics.ce.diff", "Current estimate less the input best estimate", reason, new[] { "CurrentEstimateDifference" }, ExplanationFormat.Amount, null);
            b.GroupResult("ics.ce");
            return;
        }
        // Only when both the unscaled value and the scale are present is the estimate shown as a
        // product; for example a present value of 1,000 at scale 1 gives 1,000.
        if (row.UnscaledCurrentEstimate is { } unscaled && row.CashflowScale is { } scale)
        {
            b.Input("ics.ce.pv", "Present value of the projected cashflows", unscaled, ExplanationFormat.Amount, "Projected gross cashflows discounted with the ICS valuation curve, converted at the FX rate", Regulation.Ics.Mav);
            b.Input("ics.ce.scale", "Cashflow scale", scale, ExplanationFormat.Factor, "Independent projection: cashflows are not fitted to the input best estimate (scale 1)");
            Derive(b, "ics.ce", "Current estimate", shown, "{0}*{1}", new[] { "ics.ce.pv", "ics.ce.scale" }, ExplanationFormat.Amount, "Present value × cashflow scale", "Current estimate from the ICS liability valuation", Regulation.Ics.Mav, CurrentEstimateCells);
        }
        else
        {
            // Without both parts the estimate stays a plain input under the same "ics.ce" id, so
            // later formulas still resolve it.
            b.Input("ics.ce", "Current estimate", shown, ExplanationFormat.Amount, "Projected gross cashflows discounted with the ICS valuation curve", Regulation.Ics.Mav, null, "", null, CurrentEstimateCells);
        }
        // The difference is the masked reported value, checked against ce minus bel; for example
        // 1,050 less 1,000 gives 50.
        Derive(b, "ics.ce.diff", "Current estimate less the input best estimate", IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.CurrentEstimateDifference)),
            "{0}-{1}", new[] { "ics.ce", "ics.bel" }, ExplanationFormat.Amount, "Current estimate − input best estimate",
            "Difference from the ICS liability valuation", null, new[] { nameof(IcsLiabilityChargeResult.CurrentEstimateDifference) });
        b.GroupResult("ics.ce");
    }

    private static void AddLiabilityInterest(ExplanationBuilder b, IcsLiabilityChargeResult row, ExplanationContext context)
    {
        b.Group("Interest rate risk", "The liability is revalued on the ICS mean-reversion, level-up and level-down curves of its bucket; a loss is an increase in value.");
        var charge = IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayInterestCharge));
        if (!charge.HasValue)
        {
            // The reason separates an incomplete calculation from missing curves or base value,
            // and adds the coverage note.
            BlankInterest(b, Reason(row.InterestAvailable
                ? "Not shown: the interest rate calculation for this liability is incomplete."
                : "Not available: the ICS interest rate curves for this liability are missing or the base value is unavailable.", row.CoverageNote), false);
            return;
        }
        // Scenario losses are measured against the "ics.ce" cell. The last argument is the share
        // kept after reinsurance; for example a reinsurance share of 0.25 passes 0.75.
        AddScenarioLosses(b, "ics.ce", true,
            (row.MeanReversionValue, row.InterestUpValue, row.InterestDownValue),
            (IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayInterestMeanLoss)), IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayInterestUpLoss)), IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayInterestDownLoss)), charge),
            "Projected cashflows discounted with the ICS scenario curve of the liability's bucket and curve set",
            Regulation.Ics.InterestRevaluation, 1d - row.ReinsuranceShare);
        var snapshot = context.Snapshot;
        // The cashflow table appears only when a snapshot has cashflows, all in this row's
        // currency, and none has a scenario starting with "Rfr" (case ignored). The Count check is
        // needed because All is true on an empty list.
        if (snapshot is not null && snapshot.IcsCashflows.Count > 0 && snapshot.IcsCashflows.All(x => Same(x.Currency, row.Currency) && !x.Scenario.StartsWith("Rfr", StringComparison.OrdinalIgnoreCase)))
        {
            // The note gives the scale and FX rate with at most six decimals in invariant culture,
            // so the text does not depend on the machine's locale.
            b.Table(PaymentTable("Liability cashflows by scenario", snapshot.IcsCashflows, Plain(snapshot.CashflowEvidenceNote) + $" Value in {b.Currency} = sum of present values × cashflow scale {snapshot.EvidenceCashflowScale.ToString("0.######", Invariant)} × FX rate {snapshot.EvidenceFxRate.ToString("0.######", Invariant)}."));
        }
    }

    private static void AddLiabilityCurrency(ExplanationBuilder b, IcsLiabilityChargeResult row, ExplanationContext context, string currency)
    {
        b.Group("Currency risk", "Loss when the liability's currency rises against the reporting currency by the ICS currency stress.");
        var charge = IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayCurrencyCharge));
        if (!charge.HasValue)
        {
            // When the charge is masked, only the charge cell is blanked, and no stress input is
            // added.
            Blank(b, "ics.fx.charge", "Currency charge", "Not shown: the current estimate is not complete.", CurrencyCells, ExplanationFormat.Amount, Regulation.Ics.Currency);
            b.GroupResult("ics.fx.charge");
            return;
        }
        // A blank currency or one equal to the reporting currency skips the stress; the masked
        // charge is still shown as an input.
        if (string.IsNullOrWhiteSpace(currency) || Same(currency, context.Run.ReportingCurrency))
        {
            b.Input("ics.fx.charge", "Currency charge", charge, ExplanationFormat.Amount, "Liability in the reporting currency (" + b.Currency + "): no currency stress applies", Regulation.Ics.Currency, null, "", null, CurrencyCells);
            b.GroupResult("ics.fx.charge");
            return;
        }
        // The stress and its note come from the run for this currency, and the note is carried
        // into the input cell.
        var (stress, note) = CurrencyStress(context.Run, currency);
        b.Input("ics.fx.stress", "Currency stress for " + currency.Trim().ToUpperInvariant(), stress, ExplanationFormat.Percent, note, Regulation.Ics.Currency);
        // With reinsurance, the formula's placeholders are {0}=ce, {1}=stress, {2}=retained; for
        // example ce 1,000, retained 0.75 and stress 0.25 give ABS(750)×0.25 = 187.5.
        if (row.ReinsuranceShare > 0d)
        {
            b.Input("ics.fx.retained", "Share retained after reinsurance", 1d - row.ReinsuranceShare, ExplanationFormat.Percent, "1 − the reinsurers' share of the current estimate (a reinsurance asset in the same currency)", Regulation.Ics.Currency);
            Derive(b, "ics.fx.charge", "Currency charge", charge, "ABS({0}*{2})*{1}", new[] { "ics.ce", "ics.fx.stress", "ics.fx.retained" },
                ExplanationFormat.Amount, "Absolute current estimate net of the reinsurers' share × currency stress", "Currency charge from the ICS calculation", Regulation.Ics.Currency,
                CurrencyCells, "Item loss; the portfolio nets assets and liabilities per currency first.");
        }
        else
        {
            // Gross case: ce −800 with stress 0.1 gives ABS(−800)×0.1 = 80, so the charge is
            // positive whatever the sign of the estimate.
            Derive(b, "ics.fx.charge", "Currency charge", charge, "ABS({0})*{1}", new[] { "ics.ce", "ics.fx.stress" },
                ExplanationFormat.Amount, "Absolute current estimate × currency stress", "Currency charge from the ICS calculation", Regulation.Ics.Currency,
                CurrencyCells, "Gross item loss; the portfolio nets assets and liabilities per currency first.");
        }
        b.GroupResult("ics.fx.charge");
    }

    private static void AddLiabilityInsurance(ExplanationBuilder b, IcsLiabilityChargeResult row, ExplanationContext context)
    {
        b.Group("Insurance risk", "Supplied life, non-life and catastrophe charges attributed to this liability.");
        var charge = IcsDisplayMask.Value(row, nameof(IcsLiabilityChargeResult.DisplayInsuranceRiskCharge));
        if (!charge.HasValue)
        {
            // The wording depends on whether any charge was allocated: if so, the blank means
            // other results are incomplete; if not, it points to the insurance audit.
            var reason = row.InsuranceRiskAllocated
                ? "Not shown: other ICS results for this liability are incomplete."
                : "No supplied life, non-life or catastrophe charge names this liability; detailed insurance charges are reported by risk group in the insurance audit.";
            Blank(b, "ics.ins.charge", "Allocated insurance risk", reason, InsuranceRiskCells, ExplanationFormat.Amount, Regulation.Ics.Life);
            b.GroupResult("ics.ins.charge");
            return;
        }
        // Keeps Life, NonLife and Catastrophe charges whose module is not detailed for the run and
        // whose portfolio equals the liability id or name (case ignored), then keeps only governed
        // inputs.
        var charges = context.Run.IcsRiskChargeInputs
            .Where(x => (IcsModuleKeys.Is(x.Module, "Life") || IcsModuleKeys.Is(x.Module, "NonLife") || IcsModuleKeys.Is(x.Module, "Catastrophe")) && !IcsInsuranceSupport.Detailed(context.Run, x.Module) && (x.Portfolio.Equals(row.LiabilityId, StringComparison.OrdinalIgnoreCase) || x.Portfolio.Equals(row.LiabilityName, StringComparison.OrdinalIgnoreCase)))
            .Where(IcsGovernedInputs.IsGoverned)
            .ToList();
        // With no matching charges or more than 30, the charge is shown as one input rather than
        // itemised.
        if (charges.Count == 0 || charges.Count > 30)
        {
            b.Input("ics.ins.charge", "Allocated insurance risk", charge, ExplanationFormat.Amount, "Sum of the supplied life, non-life and catastrophe charges whose portfolio is this liability (ICS risk charges input)", Regulation.Ics.Life, null, "", null, InsuranceRiskCells);
            b.GroupResult("ics.ins.charge");
            return;
        }
        var cells = new List<string>();
        // Each charge becomes an input "ics.ins.i", and the string Input returns is collected to
        // serve as that formula operand.
        for (var i = 0; i < charges.Count; i++)
        {
            var source = charges[i];
            cells.Add(b.Input("ics.ins." + i, ModuleWords(source.Module) + ": " + Plain(source.SubModule), source.Amount, ExplanationFormat.Amount, "ICS risk charges input" + (string.IsNullOrWhiteSpace(source.Source) ? string.Empty : " (" + Plain(source.Source) + ")")));
        }
        // The formula is built from the cell count, so three charges give "{0}+{1}+{2}".
        Derive(b, "ics.ins.charge", "Allocated insurance risk", charge, string.Join("+", cells.Select((_, i) => "{" + i.ToString(Invariant) + "}")), cells, ExplanationFormat.Amount, "Sum of the supplied charges attributed to this liability", "Allocated insurance risk from the ICS calculation", Regulation.Ics.Life, InsuranceRiskCells, "Supplied charges before diversification; the requirement uses the module totals.");
        b.GroupResult("ics.ins.charge");
    }

    /// <summary>
    /// Maps the three insurance module keys to labels; any other module falls back to
    /// Plain(module).
    /// </summary>
    private static string ModuleWords(string module)
    {
        if (IcsModuleKeys.Is(module, "NonLife")) return "Non-life";
        if (IcsModuleKeys.Is(module, "Catastrophe")) return "Catastrophe";
        return IcsModuleKeys.Is(module, "Life") ? "Life" : Plain(module);
    }

    private static void AddLiabilityProjection(ExplanationBuilder b, IcsLiabilityChargeResult row, string currency)
    {
        // Without projection rows no group is added.
        if (row.ProjectionAudit.Count == 0) return;
        b.Group("Projected cashflows", "Expected gross cashflows used for the current estimate (liability currency, before reinsurance).");
        b.Text("ics.proj.count", "Projection periods", row.ProjectionAudit.Count.ToString(Invariant), Plain(row.ValuationMethod), Regulation.Ics.Mav);
        // Count columns have no currency and amount columns use the liability currency; only the
        // first 200 periods are listed.
        b.Table(new ExplanationTable
        {
            Title = "Cashflow projection",
            Columns = new[]
            {
                new ExplanationTableColumn("Time", ExplanationFormat.Years, ""), new ExplanationTableColumn("Opening policies", ExplanationFormat.Number, ""), new ExplanationTableColumn("Closing policies", ExplanationFormat.Number, ""),
                new ExplanationTableColumn("Deaths", ExplanationFormat.Number, ""), new ExplanationTableColumn("Lapses", ExplanationFormat.Number, ""), new ExplanationTableColumn("Survival benefits", ExplanationFormat.Amount, currency),
                new ExplanationTableColumn("Death benefits", ExplanationFormat.Amount, currency), new ExplanationTableColumn("Surrenders", ExplanationFormat.Amount, currency), new ExplanationTableColumn("Claims", ExplanationFormat.Amount, currency),
                new ExplanationTableColumn("Expenses", ExplanationFormat.Amount, currency), new ExplanationTableColumn("Premiums", ExplanationFormat.Amount, currency), new ExplanationTableColumn("Net outflow", ExplanationFormat.Amount, currency)
            },
            Rows = row.ProjectionAudit.Take(200).Select(x => (IReadOnlyList<object>)new object[] { x.TimeYears, x.OpeningPolicies, x.ClosingPolicies, x.Deaths, x.Lapses, x.SurvivalBenefits, x.DeathBenefits, x.Surrenders, x.Claims, x.Expenses, x.Premiums, x.GrossOutflow }).ToList(),
            Note = Brief(row.ProjectionAssumptions)
        });
    }

    private static void AddLinkedInsuranceAudit(ExplanationBuilder b, IcsLiabilityChargeResult row, ExplanationContext context)
    {
        // Life groups are linked by LiabilityId; the method stops early, adding nothing, when no
        // group is linked or none has audit rows.
        var groups = context.Run.IcsLifeGroups.Where(x => Same(x.LiabilityId, row.LiabilityId)).Select(x => x.GroupId).ToList();
        if (groups.Count == 0) return;
        // Audit rows are matched on RecordId against the linked group ids and capped at 200.
        var rows = context.Results.InsuranceCapitalStandard.InsuranceAudit.Where(x => groups.Any(g => Same(g, x.RecordId))).Take(200).ToList();
        if (rows.Count == 0) return;
        b.Group("Linked life risk groups", "Life risk groups whose cashflows belong to this liability; their charges are part of the life risk module.");
        // Group ids are trimmed and joined with commas in the order they appear in the run.
        b.Text("ics.ins.groups", "Linked life risk groups", string.Join(", ", groups.Select(x => x.Trim())), "ICS life groups: LiabilityId", Regulation.Ics.Life);
        b.Table(InsuranceAuditTable("Life risk results of the linked groups", rows));
    }

    /// <summary>
    /// Prefixes a summary property name with "IcsSummary." to form its cell reference.
    /// </summary>
    private static IReadOnlyList<string> SummaryCell(string property) => new[] { "IcsSummary." + property };

    private static ExplanationSection SummarySection(IcsCalculationSummary summary, ExplanationContext context)
    {
        // The "summary" scope is used only when this is the same object instance as the results'
        // own summary; any other summary passes a null scope to Cached.
        var scope = ReferenceEquals(summary, context.Results.InsuranceCapitalStandard.Summary) ? "summary" : null;
        return Cached(context, scope, () => BuildSummary(summary, context));
    }
}
