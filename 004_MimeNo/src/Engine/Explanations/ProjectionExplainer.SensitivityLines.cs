using MimeNo.Models;
using System;

namespace MimeNo.Engine.Explanations
{
    /// <summary>
    /// Projection explainer. Also builds full explanations for the SENS sensitivity lines
    /// (one base run vs one scenario run).
    /// </summary>
    public sealed partial class ProjectionExplainer : ICellExplainer
    {
        /// <summary>
        /// SENS.LINE.n: one sensitivity line = Change = Scenario value − Base value, where the
        /// value is a single item's value (Asset/Liability/Derivative/SFT sheets) or amount
        /// (Other Liability). Explainer-only: Change is reproduced with the sheet's own operator
        /// (-), children = the two inputs; no engine run, no new persisted state.
        /// </summary>
        private static ExplanationSection BuildSensitivityLineSection(SensitivityLineResult row, ExplanationContext ctx)
        {
            var b = new ExplanationBuilder(SensitivityCode, SensitivityTitle, ctx.ReportingCurrency);

            string scenarioText = ScenarioText(row.Scenario, row.KeyRateBucket);
            string ownerTypeText;
            string valueText;
            // A null OwnerType becomes an empty string and falls to the default case, so it never
            // throws; matching ignores case and surrounding spaces.
            switch ((row.OwnerType ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "ASSET":
                    ownerTypeText = "Asset";
                    valueText = "market value in the reporting currency";
                    break;
                case "LIABILITY":
                    ownerTypeText = "Liability";
                    valueText = "best estimate (liability cash-flow PV)";
                    break;
                case "DERIVATIVE":
                    ownerTypeText = "Derivative";
                    valueText = "value in the reporting currency";
                    break;
                case "SECURITIES FINANCING":
                    ownerTypeText = "Securities financing transaction";
                    valueText = "value in the reporting currency";
                    break;
                case "OTHER LIABILITY":
                    ownerTypeText = "Other liability";
                    valueText = "amount in the reporting currency";
                    break;
                // Unknown owner types still get an explanation, worded generically as an "Item"
                // with a value in the reporting currency.
                default:
                    ownerTypeText = "Item";
                    valueText = "value in the reporting currency";
                    break;
            }

            b.Summary($"{ownerTypeText} {row.OwnerId} ({row.Name}) under scenario '{scenarioText}': "
                + $"{valueText} in the Base scenario and under the scenario.");
            // The group label is clipped to 90 characters, so a long OwnerId is shortened.
            b.Group(Clip($"{ownerTypeText} {row.OwnerId}", 90), "");

            // The ids returned by Input are what Calc refers to; both inputs must be added before
            // the Calc that uses them.
            string base_ = b.Input("sens.line.base", "Base value", row.BaseValue, ExplanationFormat.Number,
                $"The item's {valueText} in the Base scenario of the same sensitivity run",
                cells: new[] { "BaseValue" });

            string scenario_ = b.Input("sens.line.scenario", "Scenario value", row.ScenarioValue, ExplanationFormat.Number,
                $"The item's {valueText} recalculated under the scenario",
                cells: new[] { "ScenarioValue" });

            // The template indexes the children array, so {1}-{0} is scenario minus base; swapping
            // the array order or the template flips the sign of Change.
            var line = b.Calc("sens.line.change", "Change", row.Change, "{1}-{0}",
                new[] { base_, scenario_ }, ExplanationFormat.Number, "Scenario value − Base value",
                cells: new[] { "Change" });
            b.Headline(line);

            return b.Build();
        }
    }
}
