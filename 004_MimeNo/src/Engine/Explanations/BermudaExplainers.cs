/*
 * Turns Bermuda BSCR results into step-by-step explanations. Each step has a key, and later steps
 * use those keys as operands in their formulas. The item entry point sends each line-item kind to
 * its own section builder. The cell entry point matches the row's runtime type and checks that the
 * cell key is listed for that type. It then either re-explains the underlying item through the
 * registry or builds a section for that row, caches it in the context, and picks out the step for
 * the cell. The group helpers write into one shared builder in a set order. The EBS step key feeds
 * the tiering step, and the eligible capital and ECR keys feed the target capital and coverage
 * steps.
 */
using MimeNo.Engine.Bermuda;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Calculation breakdown for the Bermuda BSCR: its instrument charges, insurance modules,
/// economic balance sheet, risk margin, eligible capital and target capital level.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Adds the economic balance sheet steps to the builder and returns the key of the available
    /// capital step, or null when the EBS was not calculated. Tiering uses the returned key as the
    /// base of a derived Tier 1.
    /// </summary>
    private static string? EbsGroup(ExplanationBuilder builder, BermudaCalculationSummary summary, BermudaCapitalResult capital)
    {
        var reference = Regulation.Bscr.EconomicBalanceSheet;
        builder.Group("Economic balance sheet",
            "Available capital = assets − (best estimate + risk margin + other liabilities). The SBA best estimate replaces the standard best estimate of the SBA liabilities when a converged SBA run on the same date is linked.");

        // When no EBS result exists, the risk margin and available capital cells are still filled,
        // as not-applicable steps. The reason is the first note starting "EBS not calculated", or
        // ModulesOff if there is none. The null return tells later groups there is no capital step
        // to reference.
        if (!capital.EbsCalculated)
        {
            var reason = capital.Notes.FirstOrDefault(x => x.StartsWith("EBS not calculated", StringComparison.Ordinal)) ?? ModulesOff;
            builder.NotApplicable("bscr.ebs.rm", "Risk margin", reason, ExplanationFormat.Amount, Regulation.Bscr.RiskMargin, ["EbsRiskMargin"]);
            builder.NotApplicable("bscr.ebs.capital", "EBS available capital", reason, ExplanationFormat.Amount, reference, ["EbsAvailableCapital"]);
            return null;
        }

        var assets = builder.Input("bscr.ebs.assets", "Total assets", capital.EbsAssets, ExplanationFormat.Amount,
            "Solvency II results: total assets (shared valuation)", reference);
        var standardBel = builder.Input("bscr.ebs.bel.standard", "Standard best estimate", capital.StandardBel, ExplanationFormat.Amount,
            "Best estimate of the liabilities (shared valuation)", reference);

        string bestEstimate;
        // With a linked SBA run, the SBA share of the standard best estimate is swapped for the
        // SBA figure. For example, standard 1,000, SBA part 400 and SBA best estimate 350 give
        // 1,000 − 400 + 350 = 950.
        if (capital.SbaBelApplied)
        {
            var sbaStandard = builder.Input("bscr.ebs.bel.sba.standard", "Standard best estimate of the SBA liabilities",
                capital.SbaLiabilitiesStandardBel, ExplanationFormat.Amount,
                "Shared valuation of the liabilities selected in the SBA run", reference);
            var sbaBel = builder.Input("bscr.ebs.bel.sba", "SBA best estimate", capital.SbaBel, ExplanationFormat.Amount,
                "Worst-scenario required assets of the linked SBA run, in the reporting currency", Regulation.Sba.BindingScenario);
            bestEstimate = builder.Calc("bscr.ebs.bel", "EBS best estimate", capital.EbsBestEstimate, "{0}-{1}+{2}",
                [standardBel, sbaStandard, sbaBel], ExplanationFormat.Amount,
                "Standard best estimate − its SBA part + SBA best estimate", reference);
        }
        else
        {
            // Without SBA, the best estimate is the standard one passed through. It is annotated
            // with the first note starting with either of the two EBS prefixes, or with an empty
            // string when no such note exists.
            bestEstimate = builder.Calc("bscr.ebs.bel", "EBS best estimate", capital.EbsBestEstimate, "{0}",
                [standardBel], ExplanationFormat.Amount, "Standard best estimate", reference, null,
                capital.Notes.FirstOrDefault(x => x.StartsWith("EBS: the standard best estimate", StringComparison.Ordinal)
                    || x.StartsWith("EBS: none of", StringComparison.Ordinal)) ?? string.Empty);
        }

        builder.Input("bscr.ebs.rm.capital", "Capital requirement at the start", capital.RiskMarginCapital, ExplanationFormat.Amount,
            "The " + capital.RiskMarginCapitalBasis, Regulation.Bscr.RiskMargin);
        // The description is built from the run-off rate and the discount curve name on the
        // result. The step is flagged with ToValidate.
        var presentValue = builder.Input("bscr.ebs.rm.pv", "Present value of the projected capital", capital.RiskMarginPresentValue,
            ExplanationFormat.Amount,
            "Sum over the years (table) of the capital × (1 − " + BermudaExplanationSupport.Pct(capital.RiskMarginRunoffRate)
            + ")^year × the discount factor on the " + capital.RiskMarginDiscountCurve,
            Regulation.Bscr.RiskMargin, null, ToValidate);
        var costOfCapital = builder.Input("bscr.ebs.rm.coc", "Cost-of-capital rate", capital.RiskMarginCostOfCapital, ExplanationFormat.Percent,
            "Capital modules section on the BMA sheet (6%)", Regulation.Bscr.RiskMargin);
        // Risk margin is the cost-of-capital rate times the present value: for example 6% × 2,000
        // = 120. The trailing cell name ties this step to the EbsRiskMargin cell, so cell lookups
        // can find it.
        var riskMargin = builder.Calc("bscr.ebs.rm", "Risk margin", capital.RiskMargin, "{0}*{1}", [costOfCapital, presentValue],
            ExplanationFormat.Amount, "Cost of capital × present value of the projected capital", Regulation.Bscr.RiskMargin,
            null, "", null, ["EbsRiskMargin"]);

        // The projection table is added only when projection rows exist. Year is cast to double so
        // that every cell in the object row holds a numeric value for the Count column.
        if (capital.RiskMarginRows.Count > 0)
        {
            builder.Table(BermudaExplanationSupport.Table("Risk margin projection", new[]
            {
                new ExplanationTableColumn("Year", ExplanationFormat.Count),
                new ExplanationTableColumn("Projected capital", ExplanationFormat.Amount, builder.Currency),
                new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                new ExplanationTableColumn("Cost of capital", ExplanationFormat.Amount, builder.Currency)
            }, capital.RiskMarginRows.Select(r => new object[]
            {
                (double)r.Year, r.ProjectedCapital, r.DiscountRate, r.DiscountFactor, r.Contribution
            }), capital.RiskMarginRows.Count,
                "Each year's capital is discounted from the end of that year."));
        }

        var otherLiabilities = builder.Input("bscr.ebs.other", "Other liabilities", capital.EbsOtherLiabilities, ExplanationFormat.Amount,
            "Other, derivative and financing liabilities (shared valuation)", reference);
        // Liabilities are the sum of the three step keys built above, so the best estimate, risk
        // margin and other liabilities steps must exist before this line. For example, 950 + 120 +
        // 300 = 1,370.
        var liabilities = builder.Calc("bscr.ebs.liabilities", "EBS liabilities", capital.EbsLiabilities, "{0}+{1}+{2}",
            [bestEstimate, riskMargin, otherLiabilities], ExplanationFormat.Amount,
            "Best estimate + risk margin + other liabilities", reference);
        // For example, assets 5,000 − liabilities 1,370 = 3,630 of available capital. The result
        // is before tier limits and is linked to the EbsAvailableCapital cell.
        return builder.Calc("bscr.ebs.capital", "EBS available capital", capital.EbsAvailableCapital, "{0}-{1}",
            [assets, liabilities], ExplanationFormat.Amount, "Assets − liabilities", reference, null,
            "Before tier limits.", null, ["EbsAvailableCapital"]);
    }

    /// <summary>
    /// Adds the tiering steps and returns the key of the eligible capital step, or null when
    /// tiering did not apply. The ebs argument is the key returned by EbsGroup and may be null.
    /// </summary>
    private static string? TieringGroup(ExplanationBuilder builder, BermudaCapitalResult capital, ExplanationContext context, string? ebs)
    {
        var reference = Regulation.Bscr.Tiering;
        builder.Group("Eligible capital tiers",
            "Tier 3 and Tier 2 + Tier 3 are limited to shares of the ECR; Tier 1 must reach a minimum share.");

        // The property pattern both checks for a missing Tier 1 and binds its value. So tiering
        // that is switched off and tiering without a Tier 1 amount end in the same not-applicable
        // step.
        if (!capital.TieringApplied || capital.Tier1 is not { } tier1)
        {
            var reason = capital.Notes.FirstOrDefault(x => x.StartsWith("Tiering not applied", StringComparison.Ordinal)) ?? ModulesOff;
            builder.NotApplicable("bscr.tier.eligible", "Eligible capital after tier limits", reason, ExplanationFormat.Amount, reference,
                ["TieredEligibleCapital"]);
            return null;
        }

        // If the run has no Bermuda settings, a default settings input stands in. That way the
        // Tier1Capital check below works without a null guard.
        var settings = context.Run.BermudaBscrSettings?.Capital ?? new BermudaCapitalSettingsInput();
        var tier2 = builder.Input("bscr.tier.2", "Tier 2 capital", capital.Tier2, ExplanationFormat.Amount,
            "Capital modules section on the BMA sheet (blank = 0)", reference);
        var tier3 = builder.Input("bscr.tier.3", "Tier 3 capital", capital.Tier3, ExplanationFormat.Amount,
            "Capital modules section on the BMA sheet (blank = 0)", reference);

        string tier1Key;
        // Tier 1 is shown as derived from the EBS step only when no Tier 1 amount was entered and
        // both the EBS step key and its value exist. For example, 3,630 − 500 − 200 = 2,930.
        // Otherwise it is shown as an input, with a source text that depends on whether an amount
        // was entered.
        if (!settings.Tier1Capital.HasValue && ebs is not null && capital.EbsAvailableCapital.HasValue)
        {
            tier1Key = builder.Calc("bscr.tier.1", "Tier 1 capital", tier1, "{0}-{1}-{2}", [ebs, tier2, tier3], ExplanationFormat.Amount,
                capital.TiersAssumed ? "All available capital (no tier amounts entered)" : "Available capital − Tier 2 − Tier 3", reference);
        }
        else
        {
            tier1Key = builder.Input("bscr.tier.1", "Tier 1 capital", tier1, ExplanationFormat.Amount,
                settings.Tier1Capital.HasValue ? "Capital modules section on the BMA sheet" : "Eligible capital less Tier 2 and Tier 3", reference);
        }

        // The limits are explained only when an ECR and both eligible amounts exist. For example,
        // with an ECR of 1,000: Tier 3 of 200 is capped at 15% × 1,000 = 150. Tier 2 + Tier 3 is
        // MIN(500 + 150, 50% × 1,000) = 500. Eligible capital is then 2,930 + 500 = 3,430.
        if (capital.EcrForCoverage is { } ecr && capital.Tier3Eligible.HasValue && capital.Tier2And3Eligible.HasValue)
        {
            var ecrKey = builder.Input("bscr.tier.ecr", "ECR for the tier limits", ecr, ExplanationFormat.Amount,
                capital.EcrForCoverageBasis, Regulation.Bscr.Ecr);
            var tier3Maximum = builder.Input("bscr.tier.3.max", "Tier 3 limit (share of the ECR)", capital.Tier3MaximumShare,
                ExplanationFormat.Percent, "Capital modules section on the BMA sheet", reference, null, ToValidate);
            var tier23Maximum = builder.Input("bscr.tier.23.max", "Tier 2 + Tier 3 limit (share of the ECR)", capital.Tier2And3MaximumShare,
                ExplanationFormat.Percent, "Capital modules section on the BMA sheet", reference, null, ToValidate);
            var tier3Eligible = builder.Calc("bscr.tier.3.eligible", "Eligible Tier 3", capital.Tier3Eligible, "MIN({0},{1}*{2})",
                [tier3, tier3Maximum, ecrKey], ExplanationFormat.Amount, "Tier 3, at most its share of the ECR", reference);
            var tier23Eligible = builder.Calc("bscr.tier.23.eligible", "Eligible Tier 2 and Tier 3", capital.Tier2And3Eligible,
                "MIN({0}+{1},{2}*{3})", [tier2, tier3Eligible, tier23Maximum, ecrKey], ExplanationFormat.Amount,
                "Tier 2 + eligible Tier 3, at most their share of the ECR", reference);
            var eligible = builder.Calc("bscr.tier.eligible", "Eligible capital after tier limits", capital.TieredEligibleCapital, "{0}+{1}",
                [tier1Key, tier23Eligible], ExplanationFormat.Amount, "Tier 1 + eligible Tier 2 and Tier 3", reference,
                null, "", null, ["TieredEligibleCapital"]);
            var tier1Minimum = builder.Input("bscr.tier.1.min", "Tier 1 minimum (share of the ECR)", capital.Tier1MinimumShare,
                ExplanationFormat.Percent, "Capital modules section on the BMA sheet", reference, null, ToValidate);
            // The shown value comes from Tier1MinimumMet, and a null counts as 0. For example,
            // with an 80% minimum, 2,930 ≥ 800 gives 1.
            builder.Calc("bscr.tier.1.check", "Tier 1 minimum met (1 = yes)", capital.Tier1MinimumMet == true ? 1d : 0d,
                "IF({0}>={1}*{2},1,0)", [tier1Key, tier1Minimum, ecrKey], ExplanationFormat.Number,
                "Tier 1 at least its minimum share of the ECR", reference);
            return eligible;
        }

        // With no ECR, the three tiers are simply added, with no caps, and the step is still
        // linked to the TieredEligibleCapital cell.
        return builder.Calc("bscr.tier.eligible", "Eligible capital after tier limits", capital.TieredEligibleCapital, "{0}+{1}+{2}",
            [tier1Key, tier2, tier3], ExplanationFormat.Amount, "Tier 1 + Tier 2 + Tier 3", reference, null,
            "No ECR is available, so the tier limits are not applied.", null, ["TieredEligibleCapital"]);
    }

    /// <summary>
    /// Adds the target capital and coverage steps. The capital argument is the key of the eligible
    /// capital step and ecrKey is the key of an earlier ECR step; either may be null.
    /// </summary>
    private static void TargetCapital(ExplanationBuilder builder, BermudaCalculationSummary summary, string? capital, string? ecrKey)
    {
        var result = summary.Capital;
        var reference = Regulation.Bscr.TargetCapital;
        builder.Group("Target capital level and coverage",
            "TCL = 120% of the ECR; the coverage of the ECR and of the TCL by eligible capital.");

        // Without both a target capital level and an ECR, all three cells get not-applicable steps
        // with the same reason, and nothing else is added.
        if (!result.TargetCapitalLevel.HasValue || result.EcrForCoverage is not { } ecr)
        {
            builder.NotApplicable("bscr.tcl", "Target capital level",
                "Not available: no ECR is entered, constructed or calculated.", ExplanationFormat.Amount, reference, ["TargetCapitalLevel"]);
            builder.NotApplicable("bscr.tcl.ecr.coverage", "Coverage of the ECR",
                "Not available: no ECR is entered, constructed or calculated.", ExplanationFormat.Ratio, Regulation.Bscr.Ecr, ["EcrCoverageRatio"]);
            builder.NotApplicable("bscr.tcl.coverage", "Coverage of the TCL",
                "Not available: no ECR is entered, constructed or calculated.", ExplanationFormat.Ratio, reference, ["TclCoverageRatio"]);
            return;
        }

        // An earlier ECR step is reused only if the builder holds it and its value exactly equals
        // the ECR used for coverage. Otherwise a new ECR input is added, so the formulas never
        // point at a different figure.
        var ecrStep = ecrKey is not null && builder.Get(ecrKey) is { } step && step.Value == ecr
            ? ecrKey
            : builder.Input("bscr.tcl.ecr", "ECR", ecr, ExplanationFormat.Amount, result.EcrForCoverageBasis, Regulation.Bscr.Ecr);
        var multiplier = builder.Input("bscr.tcl.multiplier", "TCL as a multiple of the ECR", result.TclMultiplier, ExplanationFormat.Factor,
            "BMA target capital level: 120% of the ECR (capital modules section on the BMA sheet)", reference);
        // For example, 1.2 × 1,000 = 1,200.
        var targetCapital = builder.Calc("bscr.tcl", "Target capital level", result.TargetCapitalLevel, "{0}*{1}", [multiplier, ecrStep],
            ExplanationFormat.Amount, "Multiple × ECR", reference, null, "", null, ["TargetCapitalLevel"]);

        // For example, 3,430 ÷ 1,000 = 3.43. The step carries an indicative note when the summary
        // uses exploratory capital assumptions.
        if (result.EcrCoverageRatio.HasValue && capital is not null)
        {
            builder.Calc("bscr.tcl.ecr.coverage", "Coverage of the ECR", result.EcrCoverageRatio, "{0}/{1}", [capital, ecrStep],
                ExplanationFormat.Ratio, "Eligible capital ÷ ECR", Regulation.Bscr.Ecr, null,
                summary.UsesExploratoryCapitalAssumptions ? "Indicative: see the notes on eligible capital and the requirement." : string.Empty,
                null, ["EcrCoverageRatio"]);
        }
        else
        {
            builder.NotApplicable("bscr.tcl.ecr.coverage", "Coverage of the ECR", "Not available: eligible capital is missing.",
                ExplanationFormat.Ratio, Regulation.Bscr.Ecr, ["EcrCoverageRatio"]);
        }

        // For example, 3,430 ÷ 1,200 ≈ 2.86. The early return means the not-applicable step below
        // is added only when the ratio or the capital key is missing.
        if (result.TclCoverageRatio.HasValue && capital is not null)
        {
            builder.Calc("bscr.tcl.coverage", "Coverage of the TCL", result.TclCoverageRatio, "{0}/{1}", [capital, targetCapital],
                ExplanationFormat.Ratio, "Eligible capital ÷ TCL", reference, null,
                summary.UsesExploratoryCapitalAssumptions ? "Indicative: see the notes on eligible capital and the requirement." : string.Empty,
                null, ["TclCoverageRatio"]);
            return;
        }

        builder.NotApplicable("bscr.tcl.coverage", "Coverage of the TCL", "Not available: eligible capital is missing.",
            ExplanationFormat.Ratio, reference, ["TclCoverageRatio"]);
    }

    /// <summary>Truncate note text for a table cell, as the workpapers do.</summary>
    private static string Clip(string? text, int length)
    {
        // Null is treated as empty and the text is trimmed. Longer text keeps length − 1
        // characters plus an ellipsis, so the result is exactly length characters long: "abcdef"
        // clipped to 4 becomes "abc…".
        var value = (text ?? string.Empty).Trim();
        return value.Length <= length ? value : value[..(length - 1)] + "…";
    }

    public string RegimeKey => Regime;

    /// <summary>
    /// Throws when the context is null, and returns null when Bermuda is off. A null id becomes
    /// empty and is trimmed before dispatch. Other liabilities share the liability section with the
    /// flag set, and unlisted kinds give null.
    /// </summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.BermudaOn)
        {
            return null;
        }

        id = (id ?? string.Empty).Trim();
        return kind switch
        {
            LineItemKind.Asset => AssetSection(id, context),
            LineItemKind.Derivative => DerivativeSection(id, context),
            LineItemKind.Sft => SftSection(id, context),
            LineItemKind.Liability => LiabilitySection(id, context, false),
            LineItemKind.OtherLiability => LiabilitySection(id, context, true),
            _ => null
        };
    }

    /// <inheritdoc />
    public CellExplanation? Explain(object? row, string key, ExplanationContext context)
    {
        // Unlike the item entry point, a null row, a blank key or a null context returns null
        // instead of throwing.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null)
        {
            return null;
        }

        switch (row)
        {
            // Line-item result rows are not explained on their own. The item explanation is
            // rebuilt through the registry with the row's id, and the step for the cell is found
            // inside it, so cell and item views share one section.
            case BermudaAssetChargeResult result
                when Known(row, key) && context.BermudaOn:
                return FromItem(LineItemKind.Asset, result.AssetId, key, context);

            case BermudaDerivativeChargeResult result
                when Known(row, key) && context.BermudaOn:
                return FromItem(LineItemKind.Derivative, result.DerivativeId, key, context);

            case BermudaSftChargeResult result
                when Known(row, key) && context.BermudaOn:
                return FromItem(LineItemKind.Sft, result.TransactionId, key, context);

            case BermudaLiabilityChargeResult result
                when Known(row, key) && context.BermudaOn:
                return FromItem(result.IsOtherLiability ? LineItemKind.OtherLiability : LineItemKind.Liability, result.LiabilityId, key,
                    context);

            case BermudaCalculationSummary summary:
                // Summary keys may carry SummaryPrefix. It is removed before both the known-cell
                // check and the step lookup.
                var summaryKey = key.StartsWith(SummaryPrefix, StringComparison.Ordinal) ? key[SummaryPrefix.Length..] : key;
                if (!Known(row, summaryKey) || !context.BermudaOn)
                {
                    return null;
                }

                // The cache key uses "current" for the run's own summary and an identity string
                // for any other summary instance. That keeps sections for different summaries
                // apart, and each is built at most once per context key.
                var summarySection = context.GetOrAdd($"BSCR|summary|{(ReferenceEquals(summary, context.Results.BermudaBscr.Summary) ? "current" : BermudaExplanationSupport.Identity(summary))}", () => SummarySection(summary, context));
                return Find(summarySection, summaryKey);

            // Currency sections are cached per currency code and row identity, and insurance
            // sections per module and row identity.
            case BermudaFxCurrencyWorkpaper result
                when Known(row, key) && context.BermudaOn:
                var currencySection = context.GetOrAdd($"BSCR|currency|{BermudaExplanationSupport.Code(result.Currency)}|{BermudaExplanationSupport.Identity(result)}", () => CurrencySection(result, context));
                return Find(currencySection, key);

            case BermudaInsuranceChargeResult result
                when Known(row, key) && context.BermudaOn:
                var insuranceSection = context.GetOrAdd($"BSCR|insurance|{result.Module}|{BermudaExplanationSupport.Identity(result)}", () => InsuranceSection(result, context));
                return Find(insuranceSection, key);

            default:
                return null;
        }
    }

    /// <summary>
    /// A key counts as known only if it matches, ignoring case, a name listed in Cells for the
    /// row's exact runtime type.
    /// </summary>
    private static bool Known(object row, string key) =>
        Cells.TryGetValue(row.GetType(), out var cells)
        && cells.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null section, or a section with no step for the key, gives null. Otherwise the step is
    /// returned together with its section.
    /// </summary>
    private static CellExplanation? Find(ExplanationSection? section, string key)
    {
        var step = section?.FindByCell(key);
        return step is null ? null : new CellExplanation(step, section!);
    }

    /// <summary>
    /// A blank id returns null before the registry is asked to explain anything.
    /// </summary>
    private static CellExplanation? FromItem(LineItemKind kind, string id, string key, ExplanationContext context)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return Find(ExplanationRegistry.ExplainItemSection(Regime, kind, id, context), key);
    }

    /// <summary>
    /// Without a title, the builder uses the registry's regime title, and amounts are shown in the
    /// context's reporting currency.
    /// </summary>
    private static ExplanationBuilder NewBuilder(ExplanationContext context, string? title = null) => new(Regime, title ?? ExplanationRegistry.RegimeTitle(Regime), context.ReportingCurrency);

    /// <summary>
    /// Explains one insurance module row. The module details come from the current run summary's
    /// insurance calculation, not from the row itself.
    /// </summary>
    private static ExplanationSection InsuranceSection(BermudaInsuranceChargeResult row, ExplanationContext context)
    {
        var calculation = context.Results.BermudaBscr.Summary.Insurance;
        var longTerm = IsLongTerm(row.Module);
        var reference = longTerm ? Regulation.Bscr.LongTermInsurance : Regulation.Bscr.PropertyCasualty;
        var builder = NewBuilder(context, $"Bermuda BSCR — {row.Module}");
        builder.Summary(
            $"{row.Module}: {ModuleRule(row.Module)} Gross is before management actions; net includes them. "
            + "Inputs are on the workbook's BMA sheet.");

        builder.Group(row.Module, longTerm ? "Long-term insurance risk module." : "P&C insurance risk module.");
        builder.Text("ins.status", "Status", string.IsNullOrWhiteSpace(row.Status) ? "—" : row.Status);
        // Gross and net charges are added in that order with the same helper, differing only in
        // the net flag and the cell name. The gross step key becomes the headline.
        var grossCell = InsuranceCharge(builder, row, calculation, context, false, "GrossCharge", reference);
        InsuranceCharge(builder, row, calculation, context, true, "NetCharge", reference);

        // Details match the module name exactly, including case. In the table, a zero factor is
        // shown blank, because a zero means the charge is not a single factor.
        var details = calculation.Details.Where(d => string.Equals(d.Module, row.Module, StringComparison.Ordinal)).ToList();
        if (details.Count > 0)
        {
            builder.Table(BermudaExplanationSupport.Table("Input rows", new[]
            {
                new ExplanationTableColumn("Input", ExplanationFormat.Text),
                new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, builder.Currency),
                new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                new ExplanationTableColumn("Gross charge", ExplanationFormat.Amount, builder.Currency),
                new ExplanationTableColumn("Net charge", ExplanationFormat.Amount, builder.Currency)
            }, details.Select(detail => new object?[]
            {
                InputLabel(context, detail.InputId), detail.Exposure, detail.Factor == 0 ? null : (double?)detail.Factor,
                detail.GrossCharge, detail.NetCharge
            }), details.Count,
                "Rows are the module's inputs before aggregation; blank factors mean the charge is not a single factor."));
        }

        builder.Headline(grossCell);
        // The row's note is raised as an issue only when there is no gross charge and the note is
        // not blank.
        if (!row.GrossCharge.HasValue && !string.IsNullOrWhiteSpace(row.Note))
        {
            builder.Issue(row.Note!);
        }

        return builder.Build();
    }
}
