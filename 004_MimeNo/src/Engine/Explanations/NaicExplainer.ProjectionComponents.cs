/*
 * Builds step-by-step explanations for projected NAIC risk-based capital figures. For each
 * projected risk component, it shows the pre-tax amount and tax effect from one of three sources:
 * a scale factor applied to the opening component, a direct or opening amount, or a value
 * recalculated from line items. It then derives the after-tax amount as pre-tax minus tax. A
 * separate routine explains the IMR and AVR roll-forward as opening balance, less releases or
 * losses, plus additions. When the reported reserve does not match that sum, the reserve is shown
 * as a plain input instead. Sections are fetched from the explanation context under a composite
 * key, so repeated requests for the same row go through one entry.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Calculation break-down for the NAIC RBC screen: the asset and insurance risk capital charges at one
/// point in time, and the charges of the projected balance sheets.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>Reason shown for the AVR/IMR roll-forward, by projection date and input mode.</summary>
    private static string ReserveRollForwardReason(bool opening, bool fromLineItems)
    {
        // The opening check comes first, so year 0 gets this reason whatever the input mode is.
        if (opening) return "Year 0 shows the opening AVR and IMR; they are rolled forward from the next projection date.";
        // Only reached for later dates, when the summary was not built from line-item input.
        if (!fromLineItems) return "The AVR and IMR roll-forward needs the line-item NAIC input.";
        return "The AVR and IMR are rolled forward only in the forward projection of the balance sheet, when it recalculates the NAIC result at later dates.";
    }

    /// <summary>
    /// Shows how the IMR and the AVR rolled forward since the previous date: the balances carried from the
    /// previous date and the amounts released, absorbed, contributed or deferred since then, ending in the
    /// reported reserve on the projected statutory balance sheet.
    /// </summary>
    private static void ReserveRollForwardSteps(ExplanationBuilder b, ProjectionScenarioYearResult row)
    {
        // The tax rate is a percentage, and it feeds the deferred-gain step below. For example, a
        // rate of 0.21 keeps 79% of each realised gain.
        var taxRate = b.Input("naic.p.rf.tax", "Tax rate on realised gains and losses", row.NaicReserveTaxRate, ExplanationFormat.Percent, source: "NAIC tab federal tax rate", cells: ["NaicReserveTaxRate"]);
        var openingIMR = b.Input("naic.p.rf.imr.opening", "IMR at the previous date", row.NaicImrOpeningBalance, source: "Interest maintenance reserve of the previous projection date", cells: ["NaicImrOpeningBalance"]);
        var realisedGains = b.Input("naic.p.rf.gains", "Realised interest-related gains before tax", row.NaicRealisedInterestGains, source: "Sale value less amortised cost (book value) of the bonds sold since the previous date", cells: ["NaicRealisedInterestGains"]);
        // The deferred gain is gains × (1 − tax). For example, 200 of realised gains at a 0.21
        // rate defers 158 into the IMR.
        var deferred = CalcR(b, "naic.p.rf.imr.deferred", "Gains deferred to the IMR", row.NaicImrDeferredGains, "{0}*(1-{1})", [realisedGains, taxRate],
            ExplanationFormat.Amount, "Realised interest-related gains × (1 − tax rate)", null, ["NaicImrDeferredGains"]);
        // Shown for reference only. No later step in this method refers to this entry's id.
        b.Input("naic.p.rf.imr.years", "IMR amortisation period of the new gains", row.NaicImrAmortisationYears, ExplanationFormat.Years,
            source: "Value-weighted remaining life of the bonds sold (the opening IMR: of the opening bonds), unless set in the NAIC tab factor overrides (keys starting 'L-AVR-' and 'L-IMR-'), otherwise the built-in approximations",
            cells: ["NaicImrAmortisationYears"]);
        var release = b.Input("naic.p.rf.imr.release", "IMR released since the previous date", row.NaicImrAmortisation,
            source: "Each deferred amount released in a straight line over its amortisation period, for the time since the previous date",
            cells: ["NaicImrAmortisation"]);

        // Missing parts count as zero, so a row without an opening balance is checked as release
        // and deferral alone.
        double expected = (row.NaicImrOpeningBalance ?? 0D) - (row.NaicImrAmortisation ?? 0D) + (row.NaicImrDeferredGains ?? 0D);
        // The reported IMR is shown as a calculation only if it is within about one unit of the
        // sum. With opening 100, release 10 and deferred 5, the expected value is 95, so a
        // reported 95.8 is shown as a calculation, while 97 or a null value falls through to the
        // input branch.
        if (row.NaicStatutoryInterestMaintenanceReserve is { } reportedImr && Math.Abs(reportedImr - expected) <= 1.000001)
        {
            CalcR(b, "naic.p.imr", "Interest maintenance reserve", reportedImr, "{0}-{1}+{2}", [openingIMR, release, deferred],
                ExplanationFormat.Amount, "Previous IMR − release + gains deferred", null, ["NaicStatutoryInterestMaintenanceReserve"]);
        }
        else
        {
            // Same id as the calculated branch, so later references resolve to whichever entry was
            // added.
            b.Input("naic.p.imr", "Interest maintenance reserve", row.NaicStatutoryInterestMaintenanceReserve,
                source: "Previous IMR − release + gains deferred, as reported on the projected statutory balance sheet",
                cells: ["NaicStatutoryInterestMaintenanceReserve"]);
        }

        var openingAVR = b.Input("naic.p.rf.avr.opening", "AVR at the previous date", row.NaicAvrOpeningBalance, source: "Asset valuation reserve of the previous projection date", cells: ["NaicAvrOpeningBalance"]);
        // Shown as the pre-tax context for the absorbed losses. The AVR check uses the after-tax
        // figure on the next input.
        b.Input("naic.p.rf.losses", "Credit losses before tax", row.NaicRealisedCreditLosses, source: "Book value written off by defaults and the credit-loss allowance since the previous date, less the recoveries received", cells: ["NaicRealisedCreditLosses"]);
        var creditLossesAfterTax = b.Input("naic.p.rf.avr.losses", "Credit losses absorbed by the AVR", row.NaicAvrCreditLosses,
            source: "Credit losses × (1 − tax rate), up to the default component of the AVR",
            cells: ["NaicAvrCreditLosses"]);
        var avrContribution = b.Input("naic.p.rf.avr.contribution", "AVR contributions", row.NaicAvrContribution,
            source: "Basic contribution factor × statutory value × years since the previous date (plus any credit gains), stopping at the maximum reserve; NAIC tab factor overrides (keys starting 'L-AVR-' and 'L-IMR-'), otherwise the built-in approximations",
            cells: ["NaicAvrContribution"]);
        b.Input("naic.p.rf.avr.maximum", "AVR maximum reserve", row.NaicAvrMaximumReserve,
            source: "Maximum-reserve factor × statutory value of the holdings at this date; NAIC tab factor overrides (keys starting 'L-AVR-' and 'L-IMR-'), otherwise the built-in approximations",
            cells: ["NaicAvrMaximumReserve"]);

        // This mirrors the IMR check: opening AVR − absorbed losses + contributions, with missing
        // values counted as zero.
        double avrExpected = (row.NaicAvrOpeningBalance ?? 0D) - (row.NaicAvrCreditLosses ?? 0D) + (row.NaicAvrContribution ?? 0D);
        // A null reported AVR, or one more than about one unit away from the expected sum, is
        // displayed as an input rather than a derivation.
        if (row.NaicStatutoryAssetValuationReserve is { } reportedAvr && Math.Abs(reportedAvr - avrExpected) <= 1.000001)
        {
            CalcR(b, "naic.p.avr", "Asset valuation reserve", reportedAvr, "{0}-{1}+{2}", [openingAVR, creditLossesAfterTax, avrContribution],
                ExplanationFormat.Amount, "Previous AVR − credit losses absorbed + contributions", null, ["NaicStatutoryAssetValuationReserve"],
                "A balance above the maximum reserve is held, not released; voluntary contributions are not modelled.");
        }
        else
        {
            b.Input("naic.p.avr", "Asset valuation reserve", row.NaicStatutoryAssetValuationReserve,
                source: "Previous AVR − credit losses absorbed + contributions, as reported on the projected statutory balance sheet",
                note: "A balance above the maximum reserve is held, not released; voluntary contributions are not modelled.",
                cells: ["NaicStatutoryAssetValuationReserve"]);
        }
    }

    /// <summary>
    /// Returns true when a result key belongs to a formula type other than the one given, so
    /// callers can leave it out. Property-casualty hides health and life keys, and health hides
    /// property-casualty and life keys. Any other formula type hides property-casualty and health
    /// keys plus the combined ratio, but not life keys.
    /// </summary>
    private static bool IsForOtherFormula(string key, NaicRbcFormulaType formula)
    {
        return formula switch
        {
            NaicRbcFormulaType.PropertyCasualty => key.StartsWith("NaicHealthH", StringComparison.Ordinal) || IsLifeKey(key),
            NaicRbcFormulaType.Health => key.StartsWith("NaicPcR", StringComparison.Ordinal) || IsLifeKey(key),
            _ => key.StartsWith("NaicPcR", StringComparison.Ordinal) || key.StartsWith("NaicHealthH", StringComparison.Ordinal) || key == "NaicCombinedRatio",
        };
    }

    private static bool IsLifeKey(string key)
    {
        // A key counts as a life key if it is exactly the primary-security shortfall adjustment,
        // or if it starts with "NaicC" and ends with "PostTax" (ordinal, case-sensitive).
        return key == "NaicPrimarySecurityShortfallAdjustment"
            || (key.StartsWith("NaicC", StringComparison.Ordinal) && key.EndsWith("PostTax", StringComparison.Ordinal));
    }

    // --------- NAIC projection components ---------

    private static string ProjectionComponentSource(bool opening, bool fromLineItems)
    {
        // Later dates choose their wording by input mode. The opening date always uses the
        // opening-result wording.
        if (!opening)
        {
            return fromLineItems
                ? "Recalculated from the projected line items (formula components table on the NAIC Results tab)"
                : "NAIC projection component input: opening amount × scale factor, or a direct amount (formula components table)";
        }

        return "Opening annual result (component table on the NAIC results page)";
    }

    /// <summary>
    /// Builds, once per scenario, year and risk component, the explanation of a projected NAIC risk component:
    /// the scale-factor or direct-amount inputs, the projected pre-tax amount and tax effect, and the after-tax
    /// amount used in the projected covariance.
    /// </summary>
    private static ExplanationSection ProjectionComponentSection(NaicProjectionComponentResult row, ExplanationContext ctx)
    {
        // The key joins scenario, normalised year and risk component, so rows that share all three
        // share one section.
        return ctx.GetOrAdd($"NAIC|pcomponent|{row.ScenarioId}|{YearKey(row.ProjectionYear)}|{row.RiskComponent}",
            () => BuildProjectionComponentSection(row, ctx));
    }

    private static ExplanationSection BuildProjectionComponentSection(NaicProjectionComponentResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var formulaYear = Year(package.Summary);
        var b = NewBuilder(ctx);
        // The row is treated as the opening date when its year is zero within 1e-10, which absorbs
        // floating-point noise from the projection.
        bool opening = Math.Abs(row.ProjectionYear) <= 1e-10;
        bool fromLineItems = package.Summary.InputMode == NaicInputMode.LineItems;
        string label = ComponentLabel(row.RiskComponent);
        // The lookup is null when the opening table has no entry for this component. In that case
        // the scale-factor branch below cannot be used.
        var openingComponent = package.Components.FirstOrDefault(x => x.RiskComponent == row.RiskComponent);
        b.Summary(label + " at year " + row.ProjectionYear.ToString("0.##", CultureInfo.InvariantCulture)
                + ": pre-tax amount less tax effect, for the projected covariance.");
        b.Group(Clip(label, 90), ProjectionOrigin(opening, fromLineItems));

        // Rows that are not complete show only the raw inputs and mark every derived amount as not
        // applicable. The headline is set by key because no id was returned for it.
        if (!Complete(row.Status))
        {
            // Under the scale-opening method the input is a factor, so it is formatted as a plain
            // number. Otherwise it is an amount.
            b.Input("naic.pcomp.inpre", "Projection input (pre-tax)", row.InputPreTaxValue,
                format: row.Method == NaicProjectionMethod.ScaleOpening
                    ? ExplanationFormat.Number
                    : ExplanationFormat.Amount, source: "NAIC projection component input", cells: ["InputPreTaxValue"]);
            b.Input("naic.pcomp.intax", "Projection input (tax effect)", row.InputTaxEffectValue,
                format: row.Method == NaicProjectionMethod.ScaleOpening
                    ? ExplanationFormat.Number
                    : ExplanationFormat.Amount, source: "NAIC projection component input", cells: ["InputTaxEffectValue"]);
            b.NotApplicable("naic.pcomp.pre", "Projected pre-tax amount", IncompleteReason, cells: ["ProjectedPreTaxAmount"]);
            b.NotApplicable("naic.pcomp.tax", "Projected tax effect", IncompleteReason, cells: ["ProjectedTaxEffect"]);
            b.NotApplicable("naic.pcomp.post", "Projected after-tax amount", IncompleteReason, cells: ["ProjectedPostTaxAmount"]);
            b.Headline("naic.pcomp.post");
            return b.Build();
        }

        string pre;
        string tax;
        // The scale branch needs a later date, the scale-opening method, both inputs, and a
        // matching opening component. For example, an opening pre-tax amount of 500 with a factor
        // of 1.1 gives 550.
        if (!opening && row.Method == NaicProjectionMethod.ScaleOpening
            && row.InputPreTaxValue.HasValue && row.InputTaxEffectValue.HasValue && openingComponent is not null)
        {
            string openingPre = b.Input("naic.pcomp.openpre", "Opening pre-tax amount", openingComponent.PreTaxAmount, source: "Opening annual result (NAIC component table)");
            string inputPre = b.Input("naic.pcomp.inpre", "Pre-tax scale factor", row.InputPreTaxValue, format: ExplanationFormat.Number, source: "NAIC projection component input", cells: ["InputPreTaxValue"]);
            pre = CalcR(b, "naic.pcomp.pre", "Projected pre-tax amount", row.ProjectedPreTaxAmount, "{0}*{1}", [openingPre, inputPre],
                ExplanationFormat.Amount, "Opening pre-tax × scale factor", null, ["ProjectedPreTaxAmount"]);
            string openingTax = b.Input("naic.pcomp.opentax", "Opening tax effect", openingComponent.TaxEffect, source: "Opening annual result (NAIC component table)");
            string inputTax = b.Input("naic.pcomp.intax", "Tax-effect scale factor", row.InputTaxEffectValue, format: ExplanationFormat.Number, source: "NAIC projection component input", cells: ["InputTaxEffectValue"]);
            // The tax effect is scaled the same way, with its own factor. For example, an opening
            // tax of 100 at a factor of 1.1 gives 110.
            tax = CalcR(b, "naic.pcomp.tax", "Projected tax effect", row.ProjectedTaxEffect, "{0}*{1}", [openingTax, inputTax],
                ExplanationFormat.Amount, "Opening tax effect × scale factor", Regulation.Naic.LifeTaxEffect(formulaYear), ["ProjectedTaxEffect"]);
        }
        else if (row.InputPreTaxValue.HasValue && row.InputTaxEffectValue.HasValue)
        {
            // The same two input fields hold the opening result at year 0 and a direct amount
            // afterwards, so only the wording changes.
            string origin = opening ? "Opening annual result (NAIC component table)" : "NAIC projection component input: direct amount";
            string inputPre = b.Input("naic.pcomp.inpre", opening ? "Opening pre-tax amount" : "Direct pre-tax amount", row.InputPreTaxValue, source: origin, cells: ["InputPreTaxValue"]);
            pre = CalcR(b, "naic.pcomp.pre", "Projected pre-tax amount", row.ProjectedPreTaxAmount, "{0}", [inputPre],
                ExplanationFormat.Amount, opening ? "Opening amount" : "Direct amount in whole units", null, ["ProjectedPreTaxAmount"]);
            string inputTax = b.Input("naic.pcomp.intax", opening ? "Opening tax effect" : "Direct tax effect", row.InputTaxEffectValue, source: origin, cells: ["InputTaxEffectValue"]);
            tax = CalcR(b, "naic.pcomp.tax", "Projected tax effect", row.ProjectedTaxEffect, "{0}", [inputTax],
                ExplanationFormat.Amount, opening ? "Opening amount" : "Direct amount in whole units", Regulation.Naic.LifeTaxEffect(formulaYear), ["ProjectedTaxEffect"]);
        }
        else
        {
            b.NotApplicable("naic.pcomp.inpre", "Projection input (pre-tax)", "No projection input: the amount is recalculated from the projected line items.", cells: ["InputPreTaxValue"]);
            b.NotApplicable("naic.pcomp.intax", "Projection input (tax effect)", "No projection input: the amount is recalculated from the projected line items.", cells: ["InputTaxEffectValue"]);
            pre = b.Input("naic.pcomp.pre", "Projected pre-tax amount", row.ProjectedPreTaxAmount, source: ProjectionOrigin(opening, fromLineItems), cells: ["ProjectedPreTaxAmount"]);
            tax = b.Input("naic.pcomp.tax", "Projected tax effect", row.ProjectedTaxEffect, ExplanationFormat.Amount, ProjectionOrigin(opening, fromLineItems), Regulation.Naic.LifeTaxEffect(formulaYear), cells: ["ProjectedTaxEffect"]);
        }

        // The pre and tax ids come from whichever branch ran, so the after-tax step links to
        // scaled, direct or recalculated values alike. For example, 550 − 110 = 440.
        string post = CalcR(b, "naic.pcomp.post", "Projected after-tax amount", row.ProjectedPostTaxAmount, "{0}-{1}", [pre, tax],
            ExplanationFormat.Amount, "Pre-tax − tax effect", Regulation.Naic.LifeCovariance(formulaYear), ["ProjectedPostTaxAmount"]);
        b.Headline(post);
        return b.Build();
    }

    // --------- projection formula components ---------

    private static ExplanationSection ProjectionFormulaComponentSection(NaicProjectionFormulaComponentResult row, ExplanationContext ctx)
    {
        // The "pformula" prefix keeps these entries apart from the "pcomponent" sections, even
        // when scenario and year match.
        return ctx.GetOrAdd($"NAIC|pformula|{row.ScenarioId}|{YearKey(row.ProjectionYear)}|{row.ComponentCode}",
            () => BuildProjectionFormulaComponentSection(row, ctx));
    }
}
