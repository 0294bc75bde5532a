/*
 * Explains single cells of balance-sheet projection and sensitivity result rows. It builds one
 * explanation section per row and returns the part of it for the requested cell key. Register maps
 * year, FX overlay step, allocation and curve rows to their scenario package in the shared Owners
 * map, which is where the builders get the package for each row. A row that was never registered
 * gets a null owner. Sections are cached per row in the explanation context and are rebuilt when a
 * row's owner changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class ProjectionExplainer : ICellExplainer
{
    private const string RegimeCode = "PROJ";
    private const string SensitivityCode = "SENS";
    private const string ProjectionTitle = "Balance-sheet projection";
    private const string SensitivityTitle = "Sensitivity analysis";
    private const string CacheKey = "PROJ|sections";

    /// <summary>
    /// Indexes the package's years, the FX steps nested in each year, the package-level FX steps,
    /// the allocations and the curves. AddOrUpdate means that registering a row again under another
    /// package replaces its owner.
    /// </summary>
    public static void Register(ProjectionScenarioPackage package)
    {
        if (package == null) return;
        foreach (var year in package.Years)
        {
            Owners.AddOrUpdate(year, package);
            if (year.FxOverlayProjection != null) foreach (var step in year.FxOverlayProjection) Owners.AddOrUpdate(step, package);
        }
        if (package.FxOverlayProjection != null) foreach (var step in package.FxOverlayProjection) Owners.AddOrUpdate(step, package);
        foreach (var result in package.Allocations) Owners.AddOrUpdate(result, package);
        foreach (var result in package.Curves) Owners.AddOrUpdate(result, package);
    }

    public static void Register(IEnumerable<ProjectionScenarioPackage> packages)
    {
        if (packages == null) return;
        foreach (var package in packages) Register(package);
    }

    /// <summary>
    /// Rejects missing input, row types with no key set in CellLookup, and keys outside that set
    /// before any section is built, so an unknown key costs no build. Sensitivity rows are never
    /// registered, so they are cached with a null owner.
    /// </summary>
    public CellExplanation Explain(object row, string key, ExplanationContext context)
    {
        if (row == null || string.IsNullOrWhiteSpace(key) || context == null) return null;
        if (!CellLookup.TryGetValue(row.GetType(), out var keys)) return null;
        string requested = key.Trim();
        if (!keys.Contains(requested)) return null;
        ExplanationSection section = row switch
        {
            ProjectionScenarioYearResult result => Cached(result, Owner(result), context, () => BuildYearSection(result, Owner(result), context)),
            FxOverlayProjectionStepResult result => Cached(result, Owner(result), context, () => BuildFxSection(result, Owner(result), context)),
            ProjectionAllocationResult result => Cached(result, Owner(result), context, () => BuildAllocationSection(result, Owner(result), context)),
            ProjectionCurveResult result => Cached(result, Owner(result), context, () => BuildCurveSection(result, Owner(result), context)),
            SensitivityScenarioResult result => Cached(result, null, context, () => BuildSensitivitySection(result, context)),
            SensitivityLineResult result => Cached(result, null, context, () => BuildSensitivityLineSection(result, context)),
            _ => null
        };
        // The trimmed key is used here as well, so a key with surrounding spaces still finds its
        // cell.
        var cell = section?.FindByCell(requested);
        return cell == null ? null : new CellExplanation(cell, section);
    }

    private static ProjectionScenarioPackage Owner(object row)
        => Owners.TryGetValue(row, out var package) ? package : null;

    private static ExplanationSection Cached(
        object row, object owner, ExplanationContext context, Func<ExplanationSection> build)
    {
        // The cache lives in the context under a fixed key, so every projection row explained
        // through the same context shares it.
        var cache = context.GetOrAdd(CacheKey, () => new SectionCache());
        // When the context yields no cache, the section is built each time and never stored.
        if (cache is null) return build();
        // A hit also needs the same owner reference, so re-registering a row under a new package
        // after it was explained forces a rebuild instead of reusing a section built with the old
        // package.
        if (cache.Rows.TryGetValue(row, out var entry) && ReferenceEquals(entry.Owner, owner))
            return entry.Section;
        var section = build();
        cache.Rows.AddOrUpdate(row, new SectionEntry(section, owner));
        return section;
    }

    private static ExplanationBuilder NewProjectionBuilder(ProjectionScenarioPackage package, ExplanationContext context)
    {
        // The package's reporting currency wins when it is non-blank; otherwise the context's
        // currency is used.
        string currency = package != null && !string.IsNullOrWhiteSpace(package.ReportingCurrency)
            ? package.ReportingCurrency
            : context.ReportingCurrency;
        return new ExplanationBuilder(RegimeCode, ProjectionTitle, currency);
    }

    private static string Derive(ExplanationBuilder b, string key, string label, double? value,
        string expression, IReadOnlyList<string> operands, string formula, string fallbackSource,
        ExplanationFormat format = ExplanationFormat.Amount, RegulationReference reference = null,
        IReadOnlyList<string> cells = null, string note = "", string unit = null)
    {
        // Null, NaN and infinite values become not-applicable entries, using the caller's note or
        // a default text.
        if (value is not { } db || !double.IsFinite(db))
            return b.NotApplicable(key, label, string.IsNullOrWhiteSpace(note)
                ? "Not calculated for this row." : note, format, reference, cells);
        // A value is shown as a calculation only when its expression reproduces it from operands
        // already recorded in the builder. Otherwise it is shown as an input from fallbackSource.
        // Operands therefore have to be added before the values that depend on them.
        return Reproduces(b, expression, operands, db)
            ? b.Calc(key, label, db, expression, operands, format, formula, reference, unit, note, null, cells, "")
            : b.Input(key, label, db, format, fallbackSource, reference, unit, note, null, cells);
    }

    /// <summary>
    /// Any operand key with no recorded value makes the check fail. The tolerance is 1e-7 absolute
    /// or 1e-8 of the larger magnitude. For example, a value near 1e9 may differ from the evaluated
    /// result by up to 10.
    /// </summary>
    private static bool Reproduces(ExplanationBuilder b, string expression, IReadOnlyList<string> operands, double value)
    {
        var inputs = new double?[operands.Count];
        for (int i = 0; i < operands.Count; i++)
        {
            var operand = b.Get(operands[i])?.Value;
            if (operand is null) return false;
            inputs[i] = operand;
        }
        return ExplanationExpression.TryEvaluate(expression, inputs, out double actual, out _)
            && double.IsFinite(actual)
            && Math.Abs(actual - value) <= Math.Max(1e-7, 1e-8 * Math.Max(Math.Abs(actual), Math.Abs(value)));
    }

    /// <summary>
    /// Builds a sum expression over positional operands: a count of 3 gives "{0}+{1}+{2}", and 0
    /// gives "0".
    /// </summary>
    private static string Plus(int count)
        => count == 0 ? "0" : string.Join("+", Enumerable.Range(0, count)
            .Select(i => "{" + i.ToString(Inv) + "}"));

    private static bool Same(string a, string b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", Inv);
    private static string Years(double years) => years.ToString("0.##", Inv);
    private static string Bp(double value) => value.ToString("0.##", Inv) + " bp";
    private static string Pct(double value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Percent, "", null);

    private static string Clip(string text, int length = 60)
    {
        string value = (text ?? string.Empty).Trim();
        // A 70-character text with length 60 keeps its first 59 characters, trims trailing spaces
        // and adds an ellipsis, so the result is never longer than length.
        return value.Length <= length ? value : value[..(length - 1)].TrimEnd() + "…";
    }

    private static ProjectionScenarioInput FindScenario(ExplanationContext context, string scenarioId)
        => context.Run.ProjectionScenarios?.FirstOrDefault(x => Same(x.ScenarioId, scenarioId));

    /// <summary>
    /// Whole-month spans give months/12; for example, 2020-01-15 to 2021-07-15 is 18 months, which
    /// gives 1.5. Other spans give actual days/365.25, and reversed dates give the negative value.
    /// </summary>
    private static double YearFraction(DateTime start, DateTime end)
    {
        start = start.Date; end = end.Date;
        if (end == start) return 0;
        if (end < start) return -YearFraction(end, start);
        int months = (end.Year - start.Year) * 12 + end.Month - start.Month;
        if (start.AddMonths(months).Date == end) return months / 12d;
        return (end - start).TotalDays / 365.25;
    }

    private static List<DateTime> ProjectionDates(DateTime valuationDate, ProjectionScenarioInput scenario)
    {
        var start   = valuationDate.Date;
        int stepMonths = Math.Max(1, scenario.TimeStepMonths);
        // With 5 years and 7-month steps, 60/7 rounds up to 9 steps. That gives dates at months 0,
        // 7, … 56, plus a final date exactly 5 years out. With 0 years there is 1 step whose end
        // equals the start, and Distinct leaves a single date.
        int totalSteps = Math.Max(1, (int)Math.Ceiling(scenario.ProjectionYears * 12.0 / stepMonths));
        return Enumerable.Range(0, totalSteps + 1)
            .Select(i => i == totalSteps ? start.AddYears(scenario.ProjectionYears) : start.AddMonths(i * stepMonths))
            .Distinct().OrderBy(x => x).ToList();
    }

    private static string ScenarioText(string scenario, string bucket = null)
    {
        string s = (scenario ?? string.Empty).Trim();
        // A blank value gives "Base", and the two interest shocks get descriptive names.
        // "KeyRate10Y" gives "Key-rate 10Y". Any other text passes through unchanged, and a bucket
        // is appended in parentheses.
        string text = s.Length == 0 ? "Base"
            : s.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? "Solvency II interest-rate up"
            : s.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? "Solvency II interest-rate down"
            : s.StartsWith("KeyRate", StringComparison.OrdinalIgnoreCase)
                ? "Key-rate " + s["KeyRate".Length..].Trim() : s;
        return string.IsNullOrWhiteSpace(bucket) ? text : text + " (bucket " + bucket.Trim() + ")";
    }
}
