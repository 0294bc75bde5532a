/*
 * Builds the explanation sections for Insurance Capital Standard risk-module amounts and for
 * single charge-component rows. ModuleSection finds the module's position in the returned results
 * to form a cache key and hands off to BuildModule. BuildModule picks one path from the module's
 * key and shape: a blank when the amount is masked, the supplied total, a formula rebuilt from the
 * module's components or from the run's operational inputs, or a plain input. The shown paths all
 * record the step "ics.mod.amount", which BuildModule then marks as group result and headline
 * before adding a components table and a summary. ComponentSection finds a component's owning
 * module to key its cache entry the same way.
 */
using MimeNo.Models;
using MimeNo.Engine.Ics;

namespace MimeNo.Engine.Explanations;

/// <summary>Explains the Insurance Capital Standard: module amounts and charge components.</summary>
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    // ---------------------------------------------------------------- module amounts

    /// <summary>Explains one risk-module line of the ICS risk modules table: the method, the charge components and,
    /// where the model derives the amount from them, the multiplication, reading only the returned result.</summary>
    private static ExplanationSection ModuleSection(IcsModuleResult module, ExplanationContext context)
    {
        // A negative position means the module is not in the results list; the key is then null.
        // Otherwise the fourth module, for example, gets "module|3".
        int key = IndexOf(context.Results.InsuranceCapitalStandard.Modules, module);
        return Cached(context, key < 0 ? null : "module|" + key.ToString(Invariant), () => BuildModule(module, context));
    }

    /// <summary>The regulation text a module's amount is calculated from.</summary>
    private static RegulationReference ModuleReference(string key) => key switch
    {
        "Life" => Regulation.Ics.Life, "NonLife" => Regulation.Ics.NonLife, "Catastrophe" => Regulation.Ics.Catastrophe,
        "Market" => Regulation.Ics.Market, "Credit" => Regulation.Ics.Credit, "Operational" => Regulation.Ics.Operational,
        "NonInsurance" => Regulation.Ics.NonInsurance, "TaxEffect" => Regulation.Ics.TaxEffect, "ManagementActions" => Regulation.Ics.ManagementActions,
        _ => Regulation.Ics.Pcr,
    };

    private static ExplanationSection BuildModule(IcsModuleResult module, ExplanationContext context)
    {
        var b = NewBuilder(context);
        // A blank label falls back to the module key.
        string label = string.IsNullOrWhiteSpace(module.Label) ? Plain(module.Key) : Plain(module.Label);
        // Keys not matched in ModuleReference, including unknown ones, cite the prescribed capital
        // requirement text.
        RegulationReference? reference = ModuleReference(module.Key);
        // Null means the amount is masked or not calculated, which selects the blank branch below.
        var amount = IcsDisplayMask.Value(module, "Amount");
        b.Group(label, "How the module amount in the ICS risk modules table is obtained.");
        b.Text("ics.mod.method", "Method", Plain(module.Method), Plain(module.Source), reference, string.Empty, null);
        if (amount is null)
        {
            // The reason embeds the lower-cased label, e.g. "Not shown: the market module is …",
            // plus the module note.
            Blank(b, "ics.mod.amount", label, Reason($"Not shown: the {label.ToLowerInvariant()} module is {StatusWords(module.Status)}.", module.Note),
                new[] { "Amount" }, ExplanationFormat.Amount, reference);
        }
        else if (module.UsesSuppliedTotal)
        {
            // This check comes before every key-specific branch, so a supplied total always wins
            // over a rebuilt formula, even for Market or Life.
            b.Input("ics.mod.amount", label, amount, default(ExplanationFormat),
                "Supplied module total (ICS risk charges input)" + (string.IsNullOrWhiteSpace(module.Source) ? string.Empty : ": " + Plain(module.Source)),
                reference, null, "The supplied total replaces the calculated amount; the components below are shown for review.", null, new[] { "Amount" });
        }
        else if (module.Key == "Market")
        {
            // If the summary's basis name is not found, the market formula uses the ICS basis.
            MarketAmount(b, module, amount.Value, label, IcsBasis.Find(context.Results.InsuranceCapitalStandard.Summary.Basis) ?? IcsBasis.Ics);
        }
        else if (module.Key == "Life")
        {
            LifeAmount(b, module, amount.Value, label);
        }
        else if (module.Key == "Credit")
        {
            SumOfComponents(b, module, amount.Value, label, reference);
        }
        else if (module.Key == "Operational")
        {
            OperationalAmount(b, context.Run, amount.Value, label);
        }
        else if (module.Key == "TaxEffect" && module.Components.Count == 5 && module.Components[0].Key == "Gross")
        {
            // TaxAmount reads components 0 to 4 by position, so it is only chosen when there are
            // exactly five and the first is "Gross"; any other shape falls to the plain input.
            TaxAmount(b, module, amount.Value, label, reference);
        }
        else if (module.Key == "Catastrophe" && module.Components.Count == 4 && module.Components.All(x => x.Status == IcsCalculationStatus.Complete))
        {
            // Catastrophe is traced only when it has four components and every one is complete.
            CatastropheAmount(b, module, amount.Value, label);
        }
        else
        {
            // The module note, when non-empty after Brief, replaces the generic source text.
            b.Input("ics.mod.amount", label, amount, default(ExplanationFormat), Brief(module.Note).Length > 0 ? Brief(module.Note) : "Module result of the ICS calculation", reference, null, string.Empty, null, new[] { "Amount" });
        }

        // Every branch above writes "ics.mod.amount", so this step exists when it is marked as the
        // result.
        b.GroupResult("ics.mod.amount");
        // The table lists at most the first 200 components; masked values appear blank.
        if (module.Components.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Charge components",
                Columns = new[]
                {
                    new ExplanationTableColumn("Component", ExplanationFormat.Text, string.Empty),
                    new ExplanationTableColumn("Exposure", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Stress or factor", ExplanationFormat.Percent, string.Empty),
                    new ExplanationTableColumn("Amount", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Status", ExplanationFormat.Text, string.Empty),
                },
                Rows = module.Components.Take(200).Select(c => (IReadOnlyList<object?>)new object?[] { Plain(c.Label), IcsDisplayMask.Value(c, "Exposure"), IcsDisplayMask.Value(c, "Stress"), IcsDisplayMask.Value(c, "Amount"), StatusWords(c.Status) }).ToList(),
                Note = "Blank values are not calculated for that component.",
            });
        }
        b.Headline("ics.mod.amount");
        // When the amount is null the summary reads "not shown" instead of a money figure.
        b.Summary($"{label}: {(amount is null ? "not shown" : Money(amount.GetValueOrDefault()) + " " + b.Currency)} ({StatusWords(module.Status)}).");
        // Any module status other than Complete marks the whole section Partial.
        return b.Build(module.Status == IcsCalculationStatus.Complete ? null : ExplanationStatus.Partial);
    }

    /// <summary>The tax effect module, traced from its five charge components through the recoverability limit.</summary>
    private static void TaxAmount(ExplanationBuilder b, IcsModuleResult module, double amount, string label, RegulationReference? reference)
    {
        // Component 0 carries three values: Exposure is the requirement before tax, Stress the tax
        // rate and Amount the tax on it.
        var gross = module.Components[0];
        // A blank module source leaves only the generic settings name.
        string source = string.IsNullOrWhiteSpace(module.Source) ? "ICS requirement settings" : "ICS requirement settings: " + Plain(module.Source);
        b.Input("ics.mod.tax.base", "Requirement before tax", gross.Exposure, ExplanationFormat.Amount, "Prescribed capital requirement before the tax effect", Regulation.Ics.Pcr);
        b.Input("ics.mod.tax.rate", "Tax rate", gross.Stress, ExplanationFormat.Percent, source + " (ICSTaxRate)", reference);
        // Placeholders follow the key order: {0} is the rate, {1} the base. With a 25% rate on 400
        // the tax before the limit is 100.
        string grossKey = Derive(b, "ics.mod.tax.gross", "Tax rate × requirement before tax", gross.Amount, "{0}*{1}",
            new[] { "ics.mod.tax.rate", "ics.mod.tax.base" }, ExplanationFormat.Amount, "Tax rate × requirement before tax", "Tax effect before the recoverability limit", reference);
        var keys = new List<string>();
        // Components 1 to 3 are matched to the three recoverable-tax settings by position, and n
        // numbers their step keys part1 to part3.
        foreach (var (component, baseKey, n) in new[] { (module.Components[1], "ICSTaxLossCarryBack", 1), (module.Components[2], "ICSTaxFutureProfits", 2), (module.Components[3], "ICSNetDeferredTaxLiability", 3) })
        {
            // Input returns the step key it recorded, which the limit formula below refers to.
            keys.Add(b.Input("ics.mod.tax.part" + n.ToString(Invariant), Plain(component.Label), component.Amount, ExplanationFormat.Amount, source + " (" + baseKey + "; blank is zero)", reference));
        }
        // Component 4 holds the recoverable limit; with parts 30, 20 and 10 it is 60.
        string limit = Derive(b, "ics.mod.tax.limit", "Tax recoverable (limit)", module.Components[4].Amount, "{0}+{1}+{2}",
            keys, ExplanationFormat.Amount, "Loss carry-back + future taxable income + net deferred tax liability", "Recoverable tax from the ICS calculation", reference);
        // Continuing the example, MIN(100, 60) gives a tax effect of 60.
        Derive(b, "ics.mod.amount", label, amount, "MIN({0},{1})", new[] { grossKey, limit }, ExplanationFormat.Amount, "Smaller of the tax on the requirement and the recoverable tax", "Tax effect from the ICS calculation", reference, new[] { "Amount" });
    }

    /// <summary>The market capital charge: the sub-risk charges combined with the correlations of the active ICS basis.</summary>
    private static void MarketAmount(ExplanationBuilder b, IcsModuleResult module, double amount, string label, IcsBasis basis)
    {
        // Collects the step keys of the sub-risk inputs in MarketParts order; formula placeholders
        // refer to them by this position.
        var keys = new List<string>();
        for (int i = 0; i < MarketParts.Length; i++)
        {
            var part = MarketParts[i];
            // A component matches on either of the part's two keys; the first match is used.
            var component = module.Components.FirstOrDefault(x => Same(x.Key, part.Item1) || Same(x.Key, part.Item2));
            if (component is null)
            {
                // If any sub-risk is missing, the formula cannot be written, so the module amount
                // is shown as a plain input instead and no formula step is added.
                b.Input("ics.mod.amount", label, amount, default(ExplanationFormat), "Market sub-risks combined with the Table 16 correlations (charge components)", Regulation.Ics.Market, null, string.Empty, null, new[] { "Amount" });
                // The sub-risk inputs already recorded stay in the section.
                return;
            }
            keys.Add(b.Input("ics.mod.mkt." + i.ToString(Invariant), part.Item3, component.Amount, ExplanationFormat.Amount, "ICS charge components table: " + part.Item3.ToLowerInvariant(), Regulation.Ics.Market));
        }
        // Matrix positions used in the base formula; positions 1 and 2 are left out here and
        // appear only in the alternative terms below.
        var subRiskIndices = new[] { 0, 3, 4, 5, 6 };
        var matrix = basis.MarketCorrelation;
        // Bases without non-default spread risk get only the square root over the five positions.
        if (!basis.IncludeNdsr)
        {
            Derive(b, "ics.mod.amount", label, amount, "SQRT(" + QuadraticForm(matrix, subRiskIndices, subRiskIndices) + ")", keys, ExplanationFormat.Amount,
                basis.Name + " aggregation of the interest rate, equity, real estate, currency and concentration risk (no non-default spread risk)",
                "Market risk from the " + basis.Name + " calculation", Regulation.Ics.Market, new[] { "Amount" });
            return;
        }
        // Adds to the base form the larger of two extra-term expressions built for matrix
        // positions 1 and 2, the alternatives named in the description.
        string basis34 = "SQRT(" + QuadraticForm(matrix, subRiskIndices, subRiskIndices) + "+MAX(" + ExtraTerms(matrix, 1, 1, subRiskIndices, subRiskIndices) + "," + ExtraTerms(matrix, 2, 2, subRiskIndices, subRiskIndices) + "))";
        Derive(b, "ics.mod.amount", label, amount, basis34, keys, ExplanationFormat.Amount,
            "Table 16 aggregation of the sub-risks, taking the larger of the NDSR-up and NDSR-down alternatives", "Market risk from the ICS calculation", Regulation.Ics.Market, new[] { "Amount" });
    }

    /// <summary>The life capital charge: the sub-risk charges combined with the life-ICS correlations.</summary>
    private static void LifeAmount(ExplanationBuilder b, IcsModuleResult module, double amount, string label)
    {
        var keys = new List<string>();
        // Records which LifeParts positions were found, so the correlation matrix is indexed by
        // part while placeholders run 0 to n-1.
        var included = new List<int>();
        for (int i = 0; i < LifeParts.Length; i++)
        {
            var component = module.Components.FirstOrDefault(x => Same(x.Key, LifeParts[i]));
            if (component is not null)
            {
                included.Add(i);
                keys.Add(b.Input("ics.mod.life." + i.ToString(Invariant), Plain(component.Label), component.Amount, ExplanationFormat.Amount, "ICS risk charges input: life sub-risk loss", Regulation.Ics.Life));
            }
        }
        // With no life sub-risk components there is nothing to combine, so the amount is shown as
        // a plain input.
        if (keys.Count == 0)
        {
            b.Input("ics.mod.amount", label, amount, default(ExplanationFormat), "Life risk from the ICS calculation", Regulation.Ics.Life, null, string.Empty, null, new[] { "Amount" });
            return;
        }
        // Matrix rows and columns come from included, placeholders from 0 upward; if parts 0 and 2
        // are found, included is [0,2] and placeholders are {0},{1}. The 2024 calibration matrix
        // is used whatever the basis.
        string terms = "SQRT(" + QuadraticForm(IcsCalibration2024.LifeCorrelation, included, Enumerable.Range(0, included.Count).ToList()) + ")";
        Derive(b, "ics.mod.amount", label, amount, terms, keys, ExplanationFormat.Amount, "Life sub-risks combined with the Table 6 correlations", "Life risk from the ICS calculation", Regulation.Ics.Life, new[] { "Amount" });
    }

    /// <summary>Credit: the module is the sum of its own charge rows.</summary>
    private static void SumOfComponents(ExplanationBuilder b, IcsModuleResult module, double amount, string label, RegulationReference? reference)
    {
        // Zero components, or more than 30, keep the amount as a plain input instead of a long
        // sum.
        if (module.Components.Count == 0 || module.Components.Count > 30)
        {
            b.Input("ics.mod.amount", label, amount, default(ExplanationFormat), "Sum of the charge components (table)", reference, null, string.Empty, null, new[] { "Amount" });
            return;
        }
        var keys = new List<string>();
        for (int i = 0; i < module.Components.Count; i++)
        {
            var component = module.Components[i];
            // Labels fall back to the component key when blank.
            keys.Add(b.Input("ics.mod.c." + i.ToString(Invariant), string.IsNullOrWhiteSpace(component.Label) ? Plain(component.Key) : component.Label, component.Amount, ExplanationFormat.Amount, "ICS charge components table", reference));
        }
        // Builds "{0}+{1}+{2}" for three components, one placeholder per recorded input in order.
        Derive(b, "ics.mod.amount", label, amount, string.Join("+", keys.Select((_, i) => "{" + i.ToString(Invariant) + "}")), keys, ExplanationFormat.Amount, "Sum of the item charges", label + " from the ICS calculation", reference, new[] { "Amount" });
    }

    /// <summary>Operational risk: the summed inputs and the formula that combines them.</summary>
    private static void OperationalAmount(ExplanationBuilder b, RunModel run, double amount, string label)
    {
        // A row is kept only when all seven values are finite and non-negative; one bad value
        // drops the entire row from every sum.
        var rows = run.IcsOperationalRiskInputs.Where(x => new[] { x.NonLifeGrossWrittenPremiumCurrent, x.NonLifeGrossWrittenPremiumPrior, x.NonLifeGrossCurrentEstimate, x.LifeRiskGrossWrittenPremiumCurrent, x.LifeRiskGrossWrittenPremiumPrior, x.LifeRiskGrossCurrentEstimate, x.LifeNonRiskGrossCurrentEstimate }.All(v => double.IsFinite(v) && v >= 0)).ToList();
        // When every row is dropped or none exist, the amount is shown as a plain input.
        if (rows.Count == 0)
        {
            b.Input("ics.mod.amount", label, amount, default(ExplanationFormat), "Operational risk from the ICS calculation", Regulation.Ics.Operational, null, string.Empty, null, new[] { "Amount" });
            return;
        }
        // Names, sums and the formula's placeholders {0} to {6} share one order.
        string[] names = { "Non-life gross written premium, current year", "Non-life gross written premium, prior year", "Non-life gross current estimate", "Life risk gross written premium, current year", "Life risk gross written premium, prior year", "Life risk gross current estimate", "Other life gross current estimate" };
        double[] sums =
        {
            rows.Sum(x => x.NonLifeGrossWrittenPremiumCurrent), rows.Sum(x => x.NonLifeGrossWrittenPremiumPrior), rows.Sum(x => x.NonLifeGrossCurrentEstimate),
            rows.Sum(x => x.LifeRiskGrossWrittenPremiumCurrent), rows.Sum(x => x.LifeRiskGrossWrittenPremiumPrior), rows.Sum(x => x.LifeRiskGrossCurrentEstimate), rows.Sum(x => x.LifeNonRiskGrossCurrentEstimate),
        };
        for (int i = 0; i < names.Length; i++)
            b.Input("ics.mod.op." + i.ToString(Invariant), names[i], sums[i], ExplanationFormat.Amount, "ICS operational risk inputs (sum of the rows)", Regulation.Ics.Operational);
        // Example growth term: current non-life premium 1000 and prior 800 give
        // 0.0275×MAX(0,1000−960) = 1.1. The outer MAX keeps the result non-negative.
        Derive(b, "ics.mod.amount", label, amount, "MAX(0,MAX(0.0275*{0},0.0275*{2})+0.0275*MAX(0,{0}-1.2*{1})+MAX(0.04*{3},0.0045*{5})+0.04*MAX(0,{3}-1.2*{4})+0.004*{6})",
            new[] { "ics.mod.op.0", "ics.mod.op.1", "ics.mod.op.2", "ics.mod.op.3", "ics.mod.op.4", "ics.mod.op.5", "ics.mod.op.6" }, ExplanationFormat.Amount,
            "Larger of 2.75% of non-life premium or current estimate + 2.75% of premium growth above 20% + larger of 4% of life premium or 0.45% of life current estimate + 4% of life premium growth above 20% + 0.4% of other life current estimate",
            "Operational risk from the ICS calculation", Regulation.Ics.Operational, new[] { "Amount" });
    }

    // ---------------------------------------------------------------- charge components

    /// <summary>Explains one row of the ICS charge components table: the shock that produced the loss and the
    /// multiplication, reading only the returned result.</summary>
    private static ExplanationSection ComponentSection(IcsChargeComponentResult component, ExplanationContext context)
    {
        var modules = context.Results.InsuranceCapitalStandard.Modules;
        // Searches each module's component list; the first module containing the component
        // supplies the cache key, e.g. "component|2|5".
        for (int m = 0; m < modules.Count; m++)
        {
            var module = modules[m];
            int key = IndexOf(module.Components, component);
            if (key >= 0) return Cached(context, "component|" + m.ToString(Invariant) + "|" + key.ToString(Invariant), () => BuildComponent(component, module, context));
        }
        // A component found in no module is built without a module and without a cache key.
        return BuildComponent(component, null, context);
    }
}
