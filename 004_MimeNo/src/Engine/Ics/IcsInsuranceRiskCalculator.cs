/*
 * Builds the life and catastrophe insurance-risk module results of an ICS run from its supplied
 * risk-charge input rows. Life gathers the rows for each of five sub-risks, keeps either one
 * combined row or a set of distinct portfolio rows per sub-risk, sums them, and aggregates the
 * five amounts with a correlation matrix. The result is then passed with any supplied module total
 * row to ApplyTotalOverride. Catastrophe combines supplied component charges as a square root of
 * the sum of squares when no total is supplied. Otherwise it uses ExplicitModule and notes any
 * mismatch between the total and a full set of governed components.
 */
using MimeNo.Models;
using System.Runtime.InteropServices;

namespace MimeNo.Engine.Ics;

public static class IcsInsuranceRiskCalculator
{
    public static IcsModuleResult Life(RunModel run)
    {
        var overrideRow = IcsGovernedInputs.Total(run, "Life");
        // Each entry keeps the sub-risk key, its chosen rows and whether that choice was
        // unambiguous, so that completeness can be judged after components are built.
        var entries = LifeSubModules.Select(key =>
        {
            var selected = SelectLifeInputs(FindLifeInputs(run, key));
            return (key, selected.Rows, selected.Complete);
        }).ToList();
        // Sub-risks with no rows get no component; a sub-risk split into portfolios yields one
        // component whose amount is the sum of the portfolio rows.
        var components = entries.Where(x => x.Rows.Count > 0).Select(x => new IcsChargeComponentResult
        {
            Key = x.key,
            Label = LifeLabel(x.key),
            Amount = x.Rows.Sum(row => IcsGovernedInputs.SafeAmount(row.Amount)),
            Source = string.Join("; ", x.Rows.Select(row => row.Source).Where(source => !string.IsNullOrWhiteSpace(source)).Distinct()),
            Note = string.Join("; ", x.Rows.Select(row => row.Note).Where(note => !string.IsNullOrWhiteSpace(note)))
        }).ToList();
        // Both checks are needed: SelectLifeInputs reports an empty row list as complete, so the
        // row-count test is what catches a missing sub-risk.
        var complete = entries.All(x => x.Rows.Count > 0) && entries.All(x => x.Complete);
        // Overridden status requires all five sub-risks present, unambiguous and made only of
        // governed rows; any gap leaves the result Partial.
        var governed = complete && entries.All(x => x.Rows.All(IcsGovernedInputs.IsGoverned));
        // The vector is always in LifeSubModules order so it lines up with the correlation matrix.
        // A missing sub-risk enters as 0 here, while the status still shows Partial.
        var amount = components.Count == 0
            ? 0
            : IcsCalculationMath.Aggregate(LifeSubModules.Select(key => components.FirstOrDefault(x => x.Key == key)?.Amount ?? 0).ToArray(), IcsCalibration2024.LifeCorrelation);
        return IcsGovernedInputs.ApplyTotalOverride(new IcsModuleResult
        {
            Key = "Life",
            Label = "Life insurance risk",
            Amount = amount,
            Status = governed ? IcsCalculationStatus.Overridden : components.Count > 0 ? IcsCalculationStatus.Partial : IcsCalculationStatus.NotCalculated,
            Method = "Five sub-risk losses aggregated with adopted Table 6 correlation",
            Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)",
            Note = governed ? "All five life sub-risk losses are supplied." : "Mortality, longevity, morbidity/disability, lapse and expense losses are all required; no policy-level stress losses are assumed.",
            Components = components
        }, overrideRow);
    }

    public static IcsModuleResult Catastrophe(RunModel run)
    {
        var overrideRow = IcsGovernedInputs.Total(run, "Catastrophe");
        var rows = IcsCatastropheRiskCalculator.Components.Select(key => (key, row: IcsGovernedInputs.SubModule(run, "Catastrophe", key))).ToList();
        var supplied = rows.Where(x => x.row is not null).ToList();
        // The component path is taken only when no module total is supplied; a supplied total
        // always takes precedence over components.
        if (overrideRow is null && supplied.Count > 0)
        {
            // Every catastrophe key gets a component, including unsupplied ones, which carry
            // amount 0 and NotCalculated status so the gap is visible.
            var components = rows.Select(x => new IcsChargeComponentResult
            {
                Key = x.key,
                Label = CatastropheLabel(x.key),
                Amount = x.row is null ? 0 : IcsGovernedInputs.SafeAmount(x.row.Amount),
                Status = x.row is null ? IcsCalculationStatus.NotCalculated : IcsGovernedInputs.IsGoverned(x.row) ? IcsCalculationStatus.Overridden : IcsCalculationStatus.Partial,
                Source = x.row?.Source ?? string.Empty,
                Note = x.row is null ? "Not supplied; a missing component is not treated as zero." : x.row.Note
            }).ToList();
            // Only a full set of governed components marks the module Overridden; for example,
            // charges of 3 and 4 with the others missing give 5 but stay Partial.
            var complete = rows.All(x => x.row is not null && IcsGovernedInputs.IsGoverned(x.row));
            return new IcsModuleResult
            {
                Key = "Catastrophe",
                Label = "Catastrophe risk",
                Amount = Math.Sqrt(components.Sum(x => x.Amount * x.Amount)),
                Status = complete ? IcsCalculationStatus.Overridden : IcsCalculationStatus.Partial,
                Method = "Supplied component charges combined as independent components (square root of the sum of squares)",
                Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)",
                Note = complete ? "Natural catastrophe, terrorism, pandemic and credit and surety charges are supplied and combined as independent components." : "Natural catastrophe, terrorism, pandemic and credit and surety charges are all required; a missing or incomplete component is not treated as zero.",
                Components = components
            };
        }
        // Reached when a total is supplied or no component is supplied; with neither, the result
        // is NotCalculated.
        var module = ExplicitModule(run, "Catastrophe", "Catastrophe risk");
        if (overrideRow is not null && supplied.Count == rows.Count)
        {
            // An optional reconciliation check: when the total is supplied together with
            // the components, report — but never reject — an inconsistency between them.
            var compositeAmount = supplied.All(x => IcsGovernedInputs.IsGoverned(x.row!))
                ? Math.Sqrt(supplied.Sum(x => x.row!.Amount * x.row.Amount))
                : double.NaN;
            // The tolerance is the larger of 0.01 and one millionth of the bigger amount. For
            // example, a composite of 5,000,000 against a total of 5,000,004 allows 5, so no note
            // is added.
            if (!double.IsNaN(compositeAmount) && Math.Abs(compositeAmount - module.Amount) > Math.Max(0.01, 1e-6 * Math.Max(compositeAmount, module.Amount)))
            {
                module.Note = (string.IsNullOrWhiteSpace(module.Note) ? string.Empty : module.Note + " ") +
                              $"The supplied catastrophe components combine to {compositeAmount:N0} (square root of the sum of squares), not the supplied total {module.Amount:N0}; reconcile them. The total is used.";
            }
        }
        return module;
    }

    static string CatastropheLabel(string key) => key switch
    {
        "Natural" => "Natural catastrophe",
        "Terrorism" => "Terrorism",
        "Pandemic" => "Pandemic",
        "CreditSurety" => "Credit and surety",
        _ => key
    };

    public static IcsModuleResult ExplicitModule(RunModel run, string key, string label)
    {
        var row = IcsGovernedInputs.Total(run, key);
        // A missing total yields NotCalculated with no amount rather than a zero charge.
        if (row is null) return new IcsModuleResult { Key = key, Label = label, Status = IcsCalculationStatus.NotCalculated, Method = "Supplied module total required", Note = "No complete " + label.ToLowerInvariant() + " amount was supplied; missing capital is not treated as zero." };
        // The supplied total is also exposed as a single "Total" component so callers see its
        // source and note.
        var result = new IcsModuleResult { Key = key, Label = label, Components = [new() { Key = "Total", Label = label, Amount = IcsGovernedInputs.SafeAmount(row.Amount), Source = row.Source, Note = row.Note }] };
        return IcsGovernedInputs.ApplyTotalOverride(result, row);
    }

    /// <summary>
    /// Sub-module names are compared only after normalisation, and then ordinally.
    /// </summary>
    static List<IcsRiskChargeInput> FindLifeInputs(RunModel run, string key) => run.IcsRiskChargeInputs.Where(x => IcsModuleKeys.Is(x.Module, "Life") && IcsModuleKeys.Normalize(x.SubModule).Equals(IcsModuleKeys.Normalize(key), StringComparison.Ordinal)).ToList();

    static (List<IcsRiskChargeInput> Rows, bool Complete) SelectLifeInputs(List<IcsRiskChargeInput> rows)
    {
        // A row with a blank or "Total" portfolio counts as a combined figure for the whole
        // sub-risk and takes precedence over portfolio rows.
        var combined = rows.Where(x => string.IsNullOrWhiteSpace(x.Portfolio) || IcsModuleKeys.Is(x.Portfolio, "Total")).ToList();
        if (combined.Count == 1) return ([combined[0]], true);
        // Several combined rows are ambiguous: the last one is used, but the sub-risk is marked
        // incomplete.
        if (combined.Count > 1) return ([combined[^1]], false);
        var portfolios = rows.Select(x => x.Portfolio.Trim()).ToList();
        // Portfolio rows are complete only when their trimmed names are distinct ignoring case;
        // for example, "A" and "a" count as one name, so two such rows are marked incomplete.
        return (rows, portfolios.All(x => !string.IsNullOrWhiteSpace(x)) && portfolios.Distinct(StringComparer.OrdinalIgnoreCase).Count() == portfolios.Count);
    }

    static string LifeLabel(string key) => key == "MorbidityDisability" ? "Morbidity / disability" : key;
    /// <summary>
    /// The order here fixes the order of the life aggregation vector.
    /// </summary>
    static readonly string[] LifeSubModules = ["Mortality", "Longevity", "MorbidityDisability", "Lapse", "Expense"];
}
