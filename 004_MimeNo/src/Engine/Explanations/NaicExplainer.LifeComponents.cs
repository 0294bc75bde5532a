/*
 * Builds the explanation for one NAIC life risk component row: a pre-tax total, an LR030 tax
 * effect, and the after-tax amount, which is pre-tax minus tax. Asset components group their asset
 * charges by statement schedule, add the portfolio adjustments and sum their completed tax lines.
 * C-2 combines its insurance formula lines, by category, through a guardrail and correlation
 * formula that is used for both the pre-tax charges and the tax effects. Other components sum
 * their own completed formula lines. Each total is checked against the row's stored amount, and
 * the keys the builder returns become the inputs of the after-tax step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// Derives both the pre-tax reference and the tax reference in whichever branch fits the
        /// component, then feeds them into the after-tax calculation. It also records the two
        /// independent control values and makes the after-tax step the headline.
        /// </summary>
        private static ExplanationSection BuildLifeComponentSection(
            NaicComponentResult row, ExplanationContext ctx)
        {
            NaicRbcCalculationPackage pkg = Package(ctx);
            // The year chooses the regulation references attached to each step below.
            int year = Year(pkg.Summary);
            FactorTable factors = Factors(ctx);

            ExplanationBuilder b = NewBuilder(ctx);
            NaicRiskComponent component = row.RiskComponent;
            string componentLabel = ComponentLabel(component);
            b.Summary(componentLabel + ": pre-tax total of its lines, less the LR030 tax effect. "
                + "The after-tax amount enters the LR031 covariance.");

            // Underlying charges.
            string baseRef;
            // Each branch assigns both baseRef and taxRef, so the shared after-tax step below can
            // always use them.
            string taxRef;
            // Asset components take the schedule-and-adjustment path. C-2 and the others work from
            // formula lines instead.
            if (IsAssetComponent(component))
            {
                b.Group("Asset charges", "Charges of the NAIC asset rows in " + ComponentCode(component) + ", by schedule, plus the portfolio adjustments.");
                List<string> chargeRefs = new List<string>();
                int n = 0;
                // Rows of other components, and rows with no statement schedule or a blank one,
                // are left out of the grouping.
                // Schedule codes that differ only in case or surrounding spaces fall into one
                // group, and groups are ordered without regard to case, so the numbered keys s1,
                // s2… stay stable.
                foreach (IGrouping<string, NaicAssetRiskChargeResult> schedule in pkg.AssetRiskCharges
                    .Where(x => x.RiskComponent == component && x.StatementSchedule != null && x.StatementSchedule.Trim().Length > 0)
                    .GroupBy(x => x.StatementSchedule.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // The counter follows the ordered groups, so the first schedule becomes
                    // naic.comp.s1. The invariant culture keeps the key's digits the same in every
                    // locale.
                    n++;
                    chargeRefs.Add(b.Input("naic.comp.s" + n.ToString(CultureInfo.InvariantCulture),
                        Clip("Schedule " + schedule.Key + " charges (" + schedule.Count().ToString("N0") + " rows)", 60),
                        Total(schedule, x => x.BaseCharge),
                        ExplanationFormat.Amount,
                        "Sum of the NAIC asset charges on schedule " + schedule.Key + " in " + ComponentCode(component)));
                }

                // The adjustments are appended to chargeRefs, so the pre-tax sum covers the
                // schedule charges and the portfolio adjustments together.
                AddAdjustmentInputs(b, pkg, component, chargeRefs, year);
                // SumR adds up chargeRefs and compares the result with row.PreTaxAmount. P ties
                // the step to the PreTaxAmount cell of the row.
                baseRef = SumR(b, "naic.comp.pretax", Clip(componentLabel + " before tax", 60), row.PreTaxAmount, chargeRefs, "Sum of the schedule charges and adjustments", null, P("PreTaxAmount"));

                b.Group("Tax effect (LR030)", "Schedule charges × LR030 tax factor, rounded per tax line.");
                List<string> taxRefs = new List<string>();
                // The counter is reset so the tax keys start again at t1. Tax keys use the "t"
                // prefix, so they never clash with the s keys.
                n = 0;
                // Only the component's tax lines with Complete status are shown. The sum is
                // checked against row.TaxEffect as the reconciliation target.
                foreach (NaicAssetTaxEffectResult line in pkg.AssetTaxEffects.Where(x => x.Status == NaicCalculationStatus.Complete && x.RiskComponent == component))
                {
                    n++;
                    taxRefs.Add(b.Input("naic.comp.t" + n.ToString(CultureInfo.InvariantCulture),
                        Clip("Tax effect, " + TaxLineName(line), 60),
                        line.TaxEffect,
                        ExplanationFormat.Amount,
                        Amount(line.BaseAmount) + " × " + Percent(line.TaxFactor) + " (LR030 tax line for " + TaxLineName(line) + ")",
                        Regulation.Naic.LifeTaxEffect(year)));
                }

                // The tax lines sum to the tax reference, which is checked against row.TaxEffect
                // and subtracted in the after-tax step.
                taxRef = SumR(b, "naic.comp.tax", "Tax effect", row.TaxEffect, taxRefs, "Sum of the LR030 tax lines", Regulation.Naic.LifeTaxEffect(year), P("TaxEffect"));
            }
            else if (component == NaicRiskComponent.C2)
            {
                // Lines are not filtered by component here. Each FormulaLine call below picks out
                // its lines by category instead.
                List<NaicFormulaLineResult> lines = pkg.FormulaLines.Where(x => Complete(x.Status)).ToList();
                b.Group("Insurance risk lines", "Mortality (LR025) and longevity (LR025-A) are combined with a correlation; health and premium stabilization are added.");
                string mortality = FormulaLine(NaicFormulaLineCategory.InsuranceMortality, "naic.comp.mortality", "Mortality risk (LR025)", x => x.PreTaxCharge, ref lines);
                string longevity = FormulaLine(NaicFormulaLineCategory.InsuranceLongevity, "naic.comp.longevity", "Longevity risk (LR025-A)", x => x.PreTaxCharge, ref lines);
                string health = FormulaLine(NaicFormulaLineCategory.InsuranceHealth, "naic.comp.health", "Health insurance risk (LR019-LR024)", x => x.PreTaxCharge, ref lines);
                string stabilization = FormulaLine(NaicFormulaLineCategory.InsurancePremiumStabilization, "naic.comp.stabilization", "Premium stabilization", x => x.PreTaxCharge, ref lines);
                // Guardrail and correlation are registered once and used by both the pre-tax
                // formula and the tax formula.
                string guardrail = FactorInput(b, factors, "naic.comp.guardrail", "Guardrail factor", "L-LR031-C2-GUARDRAIL", ExplanationFormat.Percent);
                string correlation = FactorInput(b, factors, "naic.comp.correlation", "Mortality-longevity correlation", "L-LR031-C2-CORRELATION", ExplanationFormat.Factor);
                // Placeholders {0} to {5} follow the list order. For example, take mortality 100,
                // longevity 60, health 10, stabilization 5, guardrail 0.5 and correlation −0.25.
                // The square root is √(10,000 + 3,600 − 3,000) ≈ 102.96, which beats 50 and 30, so
                // the total is about 117.96. The adjustment arguments describe the gap to the
                // stored whole-unit amount as rounding.
                baseRef = CalcR(b, "naic.comp.pretax", "C-2 insurance risk before tax", row.PreTaxAmount,
                    "{2}+{3}+MAX({4}*{0},{4}*{1},SQRT({0}^2+{1}^2+2*{5}*{0}*{1}))",
                    new List<string> { mortality, longevity, health, stabilization, guardrail, correlation }, ExplanationFormat.Amount,
                    "Health + stabilization + larger of guardrail × each and √(mortality² + longevity² + 2 × correlation × mortality × longevity)", Regulation.Naic.LifeInsuranceRisk(year),
                    P("PreTaxAmount"), maxAdjustment: 1, adjustmentLabel: "Rounding to whole currency units", adjustmentSource: "The RBC forms are completed in whole currency units");

                // Tax keys carry a "t" prefix, so they do not collide with the pre-tax inputs
                // already added to the same builder.
                b.Group("Tax effect (LR030)", "The same combination applied to the lines' tax effects.");
                string tMortality = FormulaLine(NaicFormulaLineCategory.InsuranceMortality, "naic.comp.tmortality", "Mortality tax effect", x => x.TaxEffect, ref lines);
                string tLongevity = FormulaLine(NaicFormulaLineCategory.InsuranceLongevity, "naic.comp.tlongevity", "Longevity tax effect", x => x.TaxEffect, ref lines);
                string tHealth = FormulaLine(NaicFormulaLineCategory.InsuranceHealth, "naic.comp.thealth", "Health tax effect", x => x.TaxEffect, ref lines);
                string tStabilization = FormulaLine(NaicFormulaLineCategory.InsurancePremiumStabilization, "naic.comp.tstabilization", "Stabilization tax effect", x => x.TaxEffect, ref lines);
                // The same expression is reused with the tax-effect inputs, keeping the guardrail
                // and correlation references in positions {4} and {5}.
                taxRef = CalcR(b, "naic.comp.tax", "Tax effect", row.TaxEffect,
                    "{2}+{3}+MAX({4}*{0},{4}*{1},SQRT({0}^2+{1}^2+2*{5}*{0}*{1}))",
                    new List<string> { tMortality, tLongevity, tHealth, tStabilization, guardrail, correlation }, ExplanationFormat.Amount,
                    "Same combination of the lines' tax effects", Regulation.Naic.LifeTaxEffect(year),
                    P("TaxEffect"), maxAdjustment: 1, adjustmentLabel: "Rounding to whole currency units", adjustmentSource: "The RBC forms are completed in whole currency units");
            }
            else
            {
                // Only the component's completed formula lines are listed. The pre-tax and tax
                // inputs of a line share one number, so l3 and t3 always refer to the same line.
                List<NaicFormulaLineResult> lines = pkg.FormulaLines.Where(x => Complete(x.Status) && x.RiskComponent == component).ToList();
                // This branch is a plain sum with no correlation, unlike C-2.
                b.Group("Formula lines", "Pre-tax charges of the formula lines in " + ComponentCode(component) + ".");
                List<string> basic = new List<string>();
                List<string> taxes = new List<string>();
                int n = 0;
                foreach (NaicFormulaLineResult line in lines)
                {
                    n++;
                    string key = n.ToString(CultureInfo.InvariantCulture);
                    // The label falls back to LineId when Description is empty. The source names
                    // the line's schedule page.
                    basic.Add(b.Input("naic.comp.l" + key, Clip(line.Description.Length > 0 ? line.Description : line.LineId, 60),
                        line.PreTaxCharge, ExplanationFormat.Amount,
                        "Formula line on page " + line.ScheduleCode + ", pre-tax charge (formula lines table)"));
                    taxes.Add(b.Input("naic.comp.t" + key, Clip("Tax effect, " + (line.Description.Length > 0 ? line.Description : line.LineId), 60),
                        line.TaxEffect, ExplanationFormat.Amount,
                        "LR030 tax effect of the formula line (formula lines table)", Regulation.Naic.LifeTaxEffect(year)));
                }

                // Both sums are checked against the row's stored pre-tax amount and stored tax
                // effect.
                baseRef = SumR(b, "naic.comp.pretax", Clip(componentLabel + " before tax", 60), row.PreTaxAmount, basic, "Sum of the formula lines", null, P("PreTaxAmount"));
                taxRef = SumR(b, "naic.comp.tax", "Tax effect", row.TaxEffect, taxes, "Sum of the lines' tax effects", Regulation.Naic.LifeTaxEffect(year), P("TaxEffect"));
            }

            // The group has an empty description. The step's own text carries the explanation.
            b.Group("After tax", "");
            // For example, a pre-tax amount of 1,000 less a tax effect of 210 gives 790. This key
            // must match the one passed to Headline below.
            CalcR(b, "naic.comp.posttax", Clip(componentLabel + " after tax", 60), row.PostTaxAmount,
                "{0}-{1}", new List<string> { baseRef, taxRef }, ExplanationFormat.Amount,
                "Pre-tax − tax effect", Regulation.Naic.LifeCovariance(year),
                P("PostTaxAmount"), "The after-tax amount enters the LR031 covariance on the dashboard.",
                maxAdjustment: 1, adjustmentLabel: "Rounding to whole currency units", adjustmentSource: "The RBC forms are completed in whole currency units");
            // The expected values are shown on their own and are not fed into any formula. Each
            // one becomes an input or a not-applicable entry, depending on whether it was
            // supplied.
            AddExpected(b, "naic.comp.expected.pretax", "Expected pre-tax (independent control)", row.ExpectedPreTaxAmount, "ExpectedPreTaxAmount");
            AddExpected(b, "naic.comp.expected.tax", "Expected tax effect (independent control)", row.ExpectedTaxEffect, "ExpectedTaxEffect");
            // The after-tax step becomes the section's headline.
            b.Headline("naic.comp.posttax");
            return b.Build();

            // The completed formula lines of one insurance category, summed on the given amount.
            string FormulaLine(NaicFormulaLineCategory category, string key, string label, Func<NaicFormulaLineResult, double?> amount, ref List<NaicFormulaLineResult> lines)
            {
                // The method captures b and year from the enclosing method and only reads lines;
                // it does not reassign them. A category with no lines still adds an input, with
                // the count shown as 0.
                var mine = lines.Where(x => x.Category == category).ToList();
                return b.Input(key, label, Total(mine, amount), ExplanationFormat.Amount,
                    $"Sum of the {mine.Count:N0} formula line(s) of the category (formula lines table)", Regulation.Naic.LifeInsuranceRisk(year));
            }
        }

        /// <summary>The cells of the component row a step is tied to.</summary>
        private static IReadOnlyList<string> P(string cell) => [cell];

        /// <summary>
        /// Adjustments match a component only when the two values are exactly equal.
        /// </summary>
        private static bool SameComponent(NaicRiskComponent adjustment, NaicRiskComponent component) => adjustment == component;

        /// <summary>One kind of the component's adjustments: their total as one part, when there are any.</summary>
        private static void FlowGroup(ExplanationBuilder b, string key, string label, IEnumerable<NaicAssetRiskAdjustmentResult> rows,
            string source, RegulationReference reference, double total, List<string> parts)
        {
            // An empty kind adds no input and no part, so its key is absent and the pre-tax sum
            // does not include it.
            var count = rows.Count();
            if (count == 0) return;
            parts.Add(b.Input(key, Clip($"{label} ({count:N0} rows)", 60), total, ExplanationFormat.Amount, source + " (asset risk adjustments table)", reference));
        }

        /// <summary>The component's asset-risk adjustments, added to its parts.</summary>
        private static void AddAdjustmentInputs(ExplanationBuilder b, NaicRbcCalculationPackage pkg, NaicRiskComponent component, List<string> parts, int year)
        {
            // Adjustments are matched to the component through SameComponent.
            List<NaicAssetRiskAdjustmentResult> mine = pkg.Adjustments.Where(x => SameComponent(x.RiskComponent, component)).ToList();
            // Bond size and hedging credits are chosen by calculation method, while LR010 and
            // LR011 are chosen by an AdjustmentId prefix, ignoring case. Each group filters the
            // component's adjustments on its own, and its total is passed in beside the rows that
            // were counted.
            FlowGroup(b, "naic.comp.bondsize", "Bond portfolio size adjustment", mine.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.PortfolioAdjustment), "Charge × (size factor − 1) over eligible bonds", Regulation.Naic.LifeBondSize(year), Total(mine.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.PortfolioAdjustment), x => x.Amount), parts);
            FlowGroup(b, "naic.comp.lr010", "Asset concentration (LR010)", mine.Where(x => x.AdjustmentId.StartsWith("LR010:", StringComparison.OrdinalIgnoreCase)), "Concentration charges of the ten largest eligible issuers", Regulation.Naic.LifeAssetConcentration(year), Total(mine.Where(x => x.AdjustmentId.StartsWith("LR010:", StringComparison.OrdinalIgnoreCase)), x => x.Amount), parts);
            FlowGroup(b, "naic.comp.lr011", "Common-stock concentration (LR011)", mine.Where(x => x.AdjustmentId.StartsWith("LR011:", StringComparison.OrdinalIgnoreCase)), "Charges of the five largest eligible common-stock issuers", Regulation.Naic.LifeCommonStockConcentration(year), Total(mine.Where(x => x.AdjustmentId.StartsWith("LR011:", StringComparison.OrdinalIgnoreCase)), x => x.Amount), parts);
            FlowGroup(b, "naic.comp.hedge", "Hedging credits (LR014)", mine.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.HedgeCredit), "Hedging credits linked to fixed-income exposures", Regulation.Naic.LifeHedgeCredit(year), Total(mine.Where(x => x.CalculationMethod == NaicAssetCalculationMethod.HedgeCredit), x => x.Amount), parts);
        }

        /// <summary>
        /// The name uses the source schedule when it has content, otherwise the tax line id.
        /// </summary>
        private static string TaxLineName(NaicAssetTaxEffectResult line)
            => string.IsNullOrWhiteSpace(line.SourceScheduleCode) ? line.TaxLineId : "schedule " + line.SourceScheduleCode;

        /// <summary>
        /// Records an optional control value against its row cell, so a missing value shows as not
        /// applicable rather than as zero.
        /// </summary>
        private static void AddExpected(ExplanationBuilder b, string key, string label, double? value, string cell)
        {
            if (value.HasValue)
            {
                // The cell array ties the control input to the matching column of the row.
                b.Input(key, label, value, ExplanationFormat.Amount, "Independent control input (reconciliation target)", null, null, "", null, new[] { cell });
            }
            else
            {
                b.NotApplicable(key, label, "No independent control was supplied (optional for line-item input).", ExplanationFormat.Amount, null, new[] { cell });
            }
        }
        /// <summary>
        /// The P&amp;C section is requested from the context under a key built from a fixed prefix
        /// and the row's risk component, with BuildPcComponentSection passed as the factory.
        /// </summary>
        private static ExplanationSection PcComponentSection(
            NaicPcComponentResult row, ExplanationContext ctx)
            => ctx.GetOrAdd($"NAIC|pccomponent|{row.RiskComponent}", () => BuildPcComponentSection(row, ctx));
    }
}
