/*
 * Builds the explanation entries for two groups of projection cells: unhedged FX translation, and
 * tax on the profit made between projection dates. Each group opens with a heading and a
 * description. Each cell it covers then gets either a not-applicable note or an input, and derived
 * entries whose formulas name earlier entries by the keys that Input, Calc and Derive return. All
 * entries go into one shared ExplanationBuilder. The tax group reads an entry with the key
 * "proj.bank.tax" only if it is already in the builder, so adding that entry first changes how the
 * profit is explained.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    private static void UnhedgedFxGroup(ExplanationBuilder b, ProjectionScenarioYearResult row, bool hasUnhedgedFx)
    {
        b.Group(
            "FX translation without an overlay policy",
            hasUnhedgedFx
                ? "Assets and liabilities in a currency that has an FX path but no FX overlay policy are translated at the path rate, unhedged."
                : "No FX path applies at this date to a currency without an FX overlay policy.");
        // Even when the group does not apply, all three FX cells still get an entry, each carrying
        // the same reason.
        if (!hasUnhedgedFx)
        {
            b.NotApplicable("proj.fx.unhedged.assets", "Unhedged FX translation of assets", "No FX path applies at this date to a currency without an FX overlay policy.", ExplanationFormat.Amount, cells: new[] { "UnhedgedFxAssetTranslation" });
            b.NotApplicable("proj.fx.unhedged.liabilities", "Unhedged FX translation of liabilities", "No FX path applies at this date to a currency without an FX overlay policy.", ExplanationFormat.Amount, cells: new[] { "UnhedgedFxLiabilityTranslation" });
            b.NotApplicable("proj.fx.unhedged", "Unhedged FX translation", "No FX path applies at this date to a currency without an FX overlay policy.", ExplanationFormat.Amount, cells: new[] { "UnhedgedFxTranslation" });
            return;
        }
        // Input returns the entry's key, and Derive uses it as an operand. In "{0}-{1}", the
        // placeholders take the keys in array order, so assets of 120 and liabilities of 80 give a
        // net translation of 40.
        var assets = b.Input("proj.fx.unhedged.assets", "Unhedged FX translation of assets", row.UnhedgedFxAssetTranslation, ExplanationFormat.Amount, "Projected value at the opening FX rate × (FX path multiplier at this date − 1), for each currency with an FX path and no FX overlay policy; included in physical assets", cells: new[] { "UnhedgedFxAssetTranslation" });
        var liabilities = b.Input("proj.fx.unhedged.liabilities", "Unhedged FX translation of liabilities", row.UnhedgedFxLiabilityTranslation, ExplanationFormat.Amount, "Projected value at the opening FX rate × (FX path multiplier at this date − 1), for each currency with an FX path and no FX overlay policy; included in the best estimate (a unit-linked best estimate moves with its assets)", cells: new[] { "UnhedgedFxLiabilityTranslation" });
        Derive(b, "proj.fx.unhedged", "Unhedged FX translation", row.UnhedgedFxTranslation, "{0}-{1}", new[] { assets, liabilities }, "Translation of assets − translation of liabilities", "Net unhedged FX translation added to net assets", ExplanationFormat.Amount, cells: new[] { "UnhedgedFxTranslation" });
    }

    /// <summary>
    /// A null scenario gives a rate of zero. The netAssets argument is the key of an entry already
    /// in the builder, not an amount.
    /// </summary>
    private static void TaxGroup(ExplanationBuilder b, ProjectionScenarioYearResult row, ProjectionScenarioInput? scenario, ProjectionScenarioYearResult? previous, bool opening, string netAssets)
    {
        var rate = scenario?.ProjectionTaxRate ?? 0.0;
        // The 1e-12 tolerance ignores rounding noise. Because of the last three tests, a zero-rate
        // scenario whose row still holds a non-zero tax, loss or profit is explained in full
        // rather than marked not applicable.
        var applies = rate > 0.0 || Math.Abs(row.TaxOnProjectedProfit) > 1e-12 || Math.Abs(row.TaxLossCarriedForward) > 1e-12 || Math.Abs(row.ProjectedProfitBeforeTax) > 1e-12;
        b.Group("Tax on projected profit", applies ? "The profit since the previous date (change in net assets plus the distribution paid) is taxed at the scenario tax rate and paid from the bank account; losses are carried forward and no tax is refunded. A market-value approximation, not a tax computation." : "No tax on projected profit: the scenario setting 'Tax rate on profit' is zero.");
        if (!applies || opening)
        {
            // On the opening date there is no earlier date to measure profit from. So when the
            // group applies, the note says tax starts from the next date.
            var note = applies ? "Year 0: tax is charged on the profit between projection dates, from the next date on." : "No tax on projected profit: the scenario setting 'Tax rate on profit' is zero.";
            b.NotApplicable("proj.tax.profit", "Profit before tax since the previous date", note, ExplanationFormat.Amount, cells: new[] { "ProjectedProfitBeforeTax" });
            b.NotApplicable("proj.tax.paid", "Tax on projected profit", note, ExplanationFormat.Amount, cells: new[] { "TaxOnProjectedProfit" });
            b.NotApplicable("proj.tax.losses", "Tax losses carried forward", note, ExplanationFormat.Amount, cells: new[] { "TaxLossCarriedForward" });
            return;
        }
        var rateCell = b.Input("proj.tax.rate", "Tax rate on projected profit", rate, ExplanationFormat.Percent, "Scenario setting 'Tax rate on profit'");
        // Without a previous row there is nothing to reference, so the three values are shown as
        // plain inputs with only their formula in words.
        if (previous is null)
        {
            b.Input("proj.tax.profit", "Profit before tax since the previous date", row.ProjectedProfitBeforeTax, ExplanationFormat.Amount, "Net assets before tax − net assets at the previous date + distribution paid in between", cells: new[] { "ProjectedProfitBeforeTax" });
            b.Input("proj.tax.paid", "Tax on projected profit", row.TaxOnProjectedProfit, ExplanationFormat.Amount, "Tax rate × (profit − losses brought forward, not below zero)", cells: new[] { "TaxOnProjectedProfit" });
            b.Input("proj.tax.losses", "Tax losses carried forward", row.TaxLossCarriedForward, ExplanationFormat.Amount, "Losses brought forward − profit, not below zero", cells: new[] { "TaxLossCarriedForward" });
            return;
        }
        // The profit is measured before tax. If the bank group has recorded tax paid, that tax is
        // added back: net assets of 1,000 after 50 of tax give 1,050. Otherwise net assets are
        // used as they stand.
        var netAssetsBeforeTax = b.Get("proj.bank.tax") is null ? netAssets : b.Calc("proj.tax.netassets.before", "Net assets before tax", row.NetAssets + row.TaxOnProjectedProfit, "{0}+{1}", new[] { netAssets, "proj.bank.tax" }, ExplanationFormat.Amount, "Net assets + tax paid at this date");
        var previousNetAssets = b.Input("proj.tax.netassets.previous", "Net assets at the previous date", previous.NetAssets, ExplanationFormat.Amount, "'Net assets' of the " + Day(previous.ProjectionDate) + " row");
        var previousDistribution = b.Input("proj.tax.distribution", "Distribution paid since the previous date", previous.CapitalDistribution, ExplanationFormat.Amount, "'Capital distribution' of the " + Day(previous.ProjectionDate) + " row");
        // For example, 1,050 before tax, 1,000 at the previous date and a distribution of 30 give
        // a profit of 80. The distribution is added back because paying it lowered net assets
        // without being a loss.
        var profitKey = Derive(b, "proj.tax.profit", "Profit before tax since the previous date", row.ProjectedProfitBeforeTax, "{0}-{1}+{2}", new[] { netAssetsBeforeTax, previousNetAssets, previousDistribution }, "Net assets before tax − previous net assets + distribution paid", "Change in net assets since the previous date before tax, plus the distribution paid in between", ExplanationFormat.Amount, cells: new[] { "ProjectedProfitBeforeTax" });
        var lossesBroughtForward = b.Input("proj.tax.losses.previous", "Tax losses brought forward", previous.TaxLossCarriedForward, ExplanationFormat.Amount, "'Tax losses carried forward' of the " + Day(previous.ProjectionDate) + " row");
        // At a 25% rate, a profit of 80 against 100 of losses brought forward gives 0.25 × MAX(0,
        // −20) = 0 tax. A profit of 150 against the same losses gives 0.25 × 50 = 12.5.
        Derive(b, "proj.tax.paid", "Tax on projected profit", row.TaxOnProjectedProfit, "{0}*MAX(0,{1}-{2})", new[] { rateCell, profitKey, lossesBroughtForward }, "Tax rate × (profit − losses brought forward, not below zero)", "Tax on the profit since the previous date after using the losses brought forward", ExplanationFormat.Amount, cells: new[] { "TaxOnProjectedProfit" });
        // Continuing the example, a profit of 80 leaves MAX(0, 100 − 80) = 20 carried forward. A
        // loss of 40 is a negative profit, so 100 grows to 140, and no tax is refunded.
        Derive(b, "proj.tax.losses", "Tax losses carried forward", row.TaxLossCarriedForward, "MAX(0,{0}-{1})", new[] { lossesBroughtForward, profitKey }, "Losses brought forward − profit, not below zero (a loss adds to them)", "Tax losses carried to the next date", ExplanationFormat.Amount, cells: new[] { "TaxLossCarriedForward" });
    }

    private static string HeldAtOpeningText(RunModel run)
    {
        // The engine returns the items held at their opening value. Only its count and its joined
        // text are used here.
        var held = ProjectionScenarioEngine.SolvencyIiInputsHeldAtOpeningValue(run);
        // The result starts with a space so it can be appended straight after another sentence.
        // When nothing is held it is empty, so appending it adds nothing.
        return held.Count == 0 ? string.Empty : " Held at the opening value: " + string.Join("; ", held) + ".";
    }

}
