using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Line-by-line explanations of the NAIC RBC package.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------------------
    // Risk-Based Capital components (P&C components / Health components, R0–R5)
    // ------------------------------------------------------------------------

    private static ExplanationSection BuildPcComponentSection(NaicPcComponentResult row, ExplanationContext ctx)
    {
        // Every input and calculation in this section comes from the package fetched here, and the
        // year read from its summary selects which regulation pages are cited as sources.
        var pkg = Package(ctx);
        int eq = Year(pkg.Summary);
        Factors(ctx);
        var cap = pkg.PropertyCasualtyCapital;
        var b = NewBuilder(ctx);
        // the first complete P/C component line of the given type
        string Line(NaicPcComponentLineType type, string key) {
            // Only the first line of the requested type whose status counts as complete is used,
            // so later duplicates are ignored. When none exists, the input is recorded with a null
            // amount and the note says the line is not available.
            var ds = pkg.PropertyCasualtyComponentLines.FirstOrDefault(x => x.LineType == type && Complete(x.Status));
            // The input label is taken from the enum member name passed through Words and Clip
            // with a limit of 60, so renaming an enum member changes the label shown.
            return b.Input(key, Clip(Words(type.ToString()), 60), ds?.Amount, ExplanationFormat.Amount,
                ds == null ? "P/C component line not available" : "P/C component line, page " + ds.ScheduleCode);
        }
        // The switch emits a different set of inputs and a different formula per component, but
        // every branch produces a headline key under "naic.pccomp.amount" that the control group
        // below relies on.
        var c = row.RiskComponent;
        var src = Regulation.Naic.PcComponents(eq);
        // The summary and group are written before the switch so they appear ahead of the
        // component-specific inputs in the built section.
        b.Summary(PcComponentLabel(c) + ": built from the P/C component lines and, for R4 and R5, the PR017/PR018 underwriting risk.");
        b.Group(PcComponentLabel(c), "");
        string headline;
        switch (c) {
            case NaicPcRiskComponent.R0:
                // R0, R1, R2 and the default branch all use the formula "{0}", so the reported
                // amount equals a single total line taken as it stands.
                headline = CalcR(b, "naic.pccomp.amount", "R0", row.Amount, "{0}", [Line(NaicPcComponentLineType.R0Total, "naic.pccomp.r0")],
                    ExplanationFormat.Amount, "R0 total line", src, ["Amount"]);
                break;
            case NaicPcRiskComponent.R1:
                headline = CalcR(b, "naic.pccomp.amount", "R1", row.Amount, "{0}", [Line(NaicPcComponentLineType.R1Total, "naic.pccomp.r1")],
                    ExplanationFormat.Amount, "R1 total line (fixed income including concentration)", src, ["Amount"]);
                break;
            case NaicPcRiskComponent.R2:
                headline = CalcR(b, "naic.pccomp.amount", "R2", row.Amount, "{0}", [Line(NaicPcComponentLineType.R2Total, "naic.pccomp.r2")],
                    ExplanationFormat.Amount, "R2 total line (equity including concentration)", src, ["Amount"]);
                break;
            case NaicPcRiskComponent.R3:
                {
                    var o = Line(NaicPcComponentLineType.OtherCreditRbc, "naic.pccomp.othercredit");
                    // The R3 share of reinsurance RBC is read from the capital record, not
                    // recomputed here; the note and page reference only explain how that figure is
                    // split.
                    var re = b.Input("naic.pccomp.r3reinsurance", "Reinsurance RBC allocated to R3", cap.ReinsuranceRbcAllocatedToR3, ExplanationFormat.Amount,
                        "Half of the reinsurance recoverable RBC, plus the other half unless reserve risk exceeds other credit RBC plus the first half (then it goes to R4)",
                        Regulation.Naic.Page(NaicRbcFormulaType.PropertyCasualty, eq, "PR031/PR032", "allocation of reinsurance RBC between R3 and R4"));
                    var hc = Line(NaicPcComponentLineType.HealthCreditRisk, "naic.pccomp.healthcredit");
                    // Placeholders index into the input array in order, so {0}+{1}+{2} is other
                    // credit + reinsurance + health credit; reordering the array changes the
                    // formula.
                    headline = CalcR(b, "naic.pccomp.amount", "R3", row.Amount, "{0}+{1}+{2}", [o, re, hc], ExplanationFormat.Amount,
                        "Other credit RBC + allocated reinsurance RBC + health credit risk", src, ["Amount"]);
                    break;
                }
            case NaicPcRiskComponent.R4:
                {
                    var re = b.Input("naic.pccomp.r4reinsurance", "Reinsurance RBC allocated to R4", cap.ReinsuranceRbcAllocatedToR4, ExplanationFormat.Amount,
                        "Second half of the reinsurance recoverable RBC when reserve risk exceeds other credit RBC plus the first half");
                    // Reserve RBC is summed over complete underwriting lines only, using the
                    // after-discount figure.
                    var resRbc = b.Input("naic.pccomp.reserverbc", "PR017 reserve RBC, all lines",
                        Total(pkg.PropertyCasualtyUnderwritingLines.Where(x => Complete(x.Status)), x => x.ReserveRbcAfterDiscount), ExplanationFormat.Amount,
                        "Sum of reserve RBC after discount over the 19 lines (P/C underwriting table)", Regulation.Naic.PcReserveRisk(eq));
                    // A concentration factor of zero or below is passed as null, so it shows as
                    // missing instead of silently zeroing the product in the formula.
                    var conc = b.Input("naic.pccomp.reserveconc", "Reserve concentration factor", cap.ReserveConcentrationFactor > 0 ? cap.ReserveConcentrationFactor : null, ExplanationFormat.Factor,
                        "70% + 30% × largest line's share of reserves", Regulation.Naic.PcReserveRisk(eq));
                    var growth = Line(NaicPcComponentLineType.ExcessivePremiumGrowthReserve, "naic.pccomp.growth");
                    var ahR = Line(NaicPcComponentLineType.AccidentHealthClaimsReserve, "naic.pccomp.ahreserve");
                    // Multiplication binds first: with reinsurance 100, reserve RBC 1000, factor
                    // 0.85, growth 20 and A&H 30, the result is 100 + 850 + 20 + 30 = 1000.
                    headline = CalcR(b, "naic.pccomp.amount", "R4", row.Amount, "{0}+{1}*{2}+{3}+{4}", [re, resRbc, conc, growth, ahR],
                        ExplanationFormat.Amount, "Reinsurance RBC in R4 + reserve RBC × concentration factor + excessive growth + A&H claim reserves", src, ["Amount"]);
                    break;
                }
            case NaicPcRiskComponent.R5:
                {
                    var premRbc = b.Input("naic.pccomp.premiumrbc", "PR018 premium RBC, all lines",
                        Total(pkg.PropertyCasualtyUnderwritingLines.Where(x => Complete(x.Status)), x => x.PremiumRbcAfterDiscount), ExplanationFormat.Amount,
                        "Sum of premium RBC after discount over the 19 lines (P/C underwriting table)", Regulation.Naic.PcPremiumRisk(eq));
                    // As in R4, a non-positive premium concentration factor is recorded as null
                    // rather than as a zero multiplier.
                    var conc = b.Input("naic.pccomp.premiumconc", "Premium concentration factor", cap.PremiumConcentrationFactor > 0 ? cap.PremiumConcentrationFactor : null, ExplanationFormat.Factor,
                        "70% + 30% × largest line's share of net written premium", Regulation.Naic.PcPremiumRisk(eq));
                    var growth = Line(NaicPcComponentLineType.ExcessivePremiumGrowthWrittenPremium, "naic.pccomp.growth");
                    var health = Line(NaicPcComponentLineType.NetHealthPremiumRbc, "naic.pccomp.healthpremium");
                    var stab = Line(NaicPcComponentLineType.HealthStabilizationReserve, "naic.pccomp.stabilization");
                    // Only premium RBC is scaled by the factor: premium RBC 2000 × 0.9 + growth 50
                    // + health 40 + stabilization 10 gives 1900.
                    headline = CalcR(b, "naic.pccomp.amount", "R5", row.Amount, "{0}*{1}+{2}+{3}+{4}", [premRbc, conc, growth, health, stab],
                        ExplanationFormat.Amount, "Premium RBC × concentration factor + excessive growth + health premium RBC + stabilization reserve", src, ["Amount"]);
                    break;
                }
            // Any component value other than R0 to R5 falls here and is explained as the
            // catastrophe line.
            default: // Rcat
                headline = CalcR(b, "naic.pccomp.amount", "Rcat", row.Amount, "{0}", [Line(NaicPcComponentLineType.CatastropheRisk, "naic.pccomp.cat")],
                    ExplanationFormat.Amount, "Catastrophe risk line (PR027)", src, ["Amount"]);
                break;
        }
        // The headline key is passed on so that the control's difference formula can reference the
        // calculated amount as its first operand.
        AddComponentControl(b, row.Amount, row.ExpectedAmount, row.Difference, row.Tolerance, headline);
        b.Headline(headline);
        return b.Build();
    }

    /// <summary>
    /// Sections are cached per risk component, so each component is built once per context and
    /// later calls reuse it even if passed a different row.
    /// </summary>
    private static ExplanationSection HealthComponentSection(NaicHealthComponentResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|healthcomponent|{row.RiskComponent}", () => BuildHealthComponentSection(row, ctx));

    private static ExplanationSection BuildHealthComponentSection(NaicHealthComponentResult row, ExplanationContext ctx)
    {
        // Uses the same package and year lookup as the P/C section, but the year is only needed
        // for the regulation reference cited on the sum.
        var pkg = Package(ctx);
        int eq = Year(pkg.Summary);
        var b = NewBuilder(ctx);
        var comp = row.RiskComponent;
        b.Summary(HealthComponentLabel(comp) + ": sum of its XR024/XR025 component lines.");
        b.Group(HealthComponentLabel(comp), "");
        var parts = new List<string>();
        // The counter gives each included line a distinct key, l1, l2 and so on, in the order the
        // complete lines of this component are enumerated; it is formatted with the invariant
        // culture so keys do not vary by locale.
        int k = 0;
        // Lines whose status is not complete, or whose component differs, contribute nothing; if
        // none match, the sum receives an empty list of parts.
        foreach (var line in pkg.HealthComponentLines.Where(x => Complete(x.Status) && x.RiskComponent == comp)) {
            k++;
            parts.Add(b.Input("naic.hcomp.l" + k.ToString(CultureInfo.InvariantCulture), Clip(Words(line.LineType.ToString()), 60),
                line.Amount, ExplanationFormat.Amount, "Health component line (XR024/XR025 table)"));
        }
        var headline = SumR(b, "naic.hcomp.amount", comp.ToString(), row.Amount, parts, "Sum of the component lines",
            Regulation.Naic.HealthComponents(eq), ["Amount"]);
        AddComponentControl(b, row.Amount, row.ExpectedAmount, row.Difference, row.Tolerance, headline);
        b.Headline(headline);
        return b.Build();
    }

    /// <summary>The independent control, and the tolerance that judges the difference.</summary>
    private static void AddComponentControl(ExplanationBuilder b, double amount, double? expected, double difference, double tolerance, string amountKey)
    {
        // The control group is always added, so every component section ends with expected amount,
        // difference and tolerance entries in that order.
        b.Group("Independent control", "");
        string expectedKey;
        if (expected.HasValue) {
            expectedKey = b.Input("naic.control.expected", "Expected amount (control)", expected, ExplanationFormat.Amount,
                "Independent component control input", null, null, "", null, ["ExpectedAmount"]);
            // the stored difference, confirmed against the two inputs
            if (Math.Abs(difference - (amount - expected.Value)) <= 1e-6 * Math.Max(1, Math.Abs(amount)))
                b.Calc("naic.control.difference", "Difference", difference, "{0}-{1}", [amountKey, expectedKey],
                    ExplanationFormat.Amount, "Calculated − expected", null, null, "", null, ["Difference"]);
            else
                b.Input("naic.control.difference", "Difference", difference, ExplanationFormat.Amount, "Not compared: the control row is incomplete (it needs a non-negative tolerance and a source)", null, null, "", null, ["Difference"]);
        } else {
            // no control supplied: there is no difference to reconcile
            b.NotApplicable("naic.control.expected", "Expected amount (control)", "No independent control was supplied (optional for line-item input).", ExplanationFormat.Amount, null, ["ExpectedAmount"]);
            // Both entries are still written as not applicable, keeping the same keys present
            // whether or not a control exists.
            b.NotApplicable("naic.control.difference", "Difference", "No independent control was supplied, so there is no difference.", ExplanationFormat.Amount, null, ["Difference"]);
        }
        // Tolerance is recorded in both branches, taken as given from the row.
        b.Input("naic.control.tolerance", "Tolerance", tolerance, ExplanationFormat.Amount, "Control tolerance (zero when no control is supplied)", null, null, "", null, ["Tolerance"]);
    }

    // Project-in-time rows --------------------

    /// <summary>True for the opening year: step 0, or a projection year of zero.</summary>
    private static bool IsOpening(int step, double projectionYear) =>
        step == 0 || Math.Abs(projectionYear) <= 1e-10;

    /// <summary>A stable key for a scenario year, shared by the numbering and the row sections.</summary>
    private static string YearKey(double projectionYear) => projectionYear.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Where a row's figures came from — the opening result, or a full recalculation.</summary>
    private static string ProjectionOrigin(bool opening, bool fromLineItems)
    {
        // The opening case is checked first, so an opening row is labelled as such even when it
        // also came from line items.
        if (opening) return "Opening annual result (the same values as the NAIC results page)";
        // For non-opening rows the wording depends only on whether the figures came from a full
        // line-item recalculation.
        return fromLineItems
            ? "Recalculated in full on the projected assets and liabilities (line-item input)"
            : "NAIC projection inputs for this scenario and year (scaled opening amounts or direct amounts)";
    }

    /// <summary>The calculation states of the project-in-time table in plain language.</summary>
    private static string ProjectionStatusText(string status) => (status ?? string.Empty).Trim() switch {
        "T0 — Partial" => "opening result incomplete",
        "Partial" => "incomplete",
        "Unavailable" => "not available",
        "Disabled" => "switched off",
        _ => "not calculated",
    };

    /// <summary>
    /// The cache key combines scenario, step and the round-trip text of the projection year, so
    /// rows differing in any of these get separate sections; a year of 2.5 contributes "2.5" to the
    /// key.
    /// </summary>
    private static ExplanationSection ProjectionYearSection(ProjectionScenarioYearResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|projection|{row.ScenarioId}|{row.Step.ToString(CultureInfo.InvariantCulture)}|{YearKey(row.ProjectionYear)}", () => BuildProjectionYearSection(row, ctx));
}
