/*
 * Builds the explanation for one drill-down row of a Solvency II risk module and holds the shared
 * helpers the other explanation builders use. DetailRowSection registers the row's values as input
 * steps in an ExplanationBuilder, then chooses a capital formula by module. It passes the formula
 * to Derive, which shows the capital as a calculation only when the formula, evaluated on the
 * registered operand values, reproduces the stored figure; otherwise the capital is shown as an
 * input. Formulas name operands by the keys that earlier steps returned, so those steps must be
 * added first. Other helpers write correlation aggregations as formula text, sum item lists, fill
 * uncovered cells and build an unavailable section.
 */
using System.Text;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Solvency II explanations: drill-down rows of the risk modules and the helpers that build
/// the derivations shown to the user.
/// </summary>
public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------------ drill-down rows

    private static ExplanationSection DetailRowSection(ScrInvestigation parent, ScrDetailRow row, ExplanationContext context)
    {
        // The switch below and ModuleReference match only the exact keys they list, so any other
        // form of the key falls to the default branch and gets no regulation reference.
        var module = Normalize(parent.Key);
        var b = NewBuilder(context);
        var moduleName = Clip(Plain(parent.Title), 40);
        // A blank or whitespace item name is shown as "row".
        var itemName = string.IsNullOrWhiteSpace(row.Item) ? "row" : row.Item.Trim();
        // The group title joins module and item names and is clipped to the MaxSumItems value.
        b.Group(Clip($"{moduleName}: {itemName}", MaxSumItems), "One row of the drill-down; the module total is explained on the Solvency II results page.");

        // Each Input returns the key under which its step is registered. These keys are the
        // operands passed to Derive below, so all five must exist before any capital formula is
        // checked. The cells argument names the grid column each step answers.
        var exposure = b.Input("alvirio.dr.exposure", "Exposure", row.Exposure, ExplanationFormat.Amount, "Drill-down: exposure", cells: ["Exposure"]);
        var baseV = b.Input("alvirio.dr.base", "Base value", row.Base, ExplanationFormat.Amount, "Drill-down: base value", cells: ["Base"]);
        // Spread rows describe the shocked values as widening and tightening; every other module
        // calls them upward and downward shocks.
        var upV = b.Input("alvirio.dr.up", module == "spread" ? "Value after the widening" : "Value after the upward shock", row.Up, ExplanationFormat.Amount, "Drill-down: up value", cells: ["Up"]);
        var downV = b.Input("alvirio.dr.down", module == "spread" ? "Value after the tightening" : "Value after the downward shock", row.Down, ExplanationFormat.Amount, "Drill-down: down value", cells: ["Down"]);
        var stressV = b.Input("alvirio.dr.stress", "Stress or factor", row.Stress, ExplanationFormat.Percent, "Drill-down: stress", cells: ["Stress"]);
        // This text is passed to Derive as the fallback source, so it is what the user sees when a
        // formula does not reproduce the stored capital.
        var unit = string.IsNullOrWhiteSpace(row.Rule) ? "Drill-down: capital of this row" : $"Drill-down: {Plain(row.Rule)}";
        var reference = ModuleReference(module);
        // A null category counts as an asset; only "Liability", in any letter case, flips the
        // interest formula.
        var liability = (row.Category ?? string.Empty).Equals("Liability", StringComparison.OrdinalIgnoreCase);
        string capital;
        switch (module)
        {
            // Assets lose value when it falls and liabilities cost capital when they rise. Asset:
            // base 100, up 95, down 102 gives MAX(0,5,-2)=5. Liability: base 100, up 104, down 97
            // gives MAX(0,4,-3)=4.
            case "interest":
            case "interestscr":
                capital = liability
                    ? Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "MAX(0,{1}-{0},{2}-{0})", [baseV, upV, downV], ExplanationFormat.Amount, "Larger increase of the liability after the shocks, not below zero", unit, reference, ["Capital"])
                    : Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "MAX(0,{0}-{1},{0}-{2})", [baseV, upV, downV], ExplanationFormat.Amount, "Larger fall in value after the shocks, not below zero", unit, reference, ["Capital"]);
                break;
            // Spread has three cases. With a shocked value and a nonzero base, only the widening
            // counts: base 100, up 92 gives 8. With a zero base, exposure stands in for the base
            // and the larger loss is taken. With no shocked values, exposure × factor: 1,000,000 ×
            // 0.03 = 30,000.
            case "spread":
            case "spreadscr":
                capital = (Math.Abs(row.Up) > 0 || Math.Abs(row.Down) > 0)
                    ? (Math.Abs(row.Base) > 0
                        ? Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}-{1}", [baseV, upV], ExplanationFormat.Amount, "Value − value after the underlying spread widening", unit, reference, ["Capital"])
                        : Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "MAX(0,{0}-{1},{0}-{2})", [exposure, upV, downV], ExplanationFormat.Amount, "Larger loss under widening or tightening, not below zero", unit, reference, ["Capital"]))
                    : Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}*{1}", [exposure, stressV], ExplanationFormat.Amount, "Exposure × spread factor", unit, reference, ["Capital"]);
                break;
            case "property":
            case "currency":
            case "propertyscr":
            case "equity":
            case "equityscr":
            case "fx":
            case "fxscr":
                // The base − down form needs both values nonzero: base 200, down 150 gives 50, and
                // a down value above the base gives a negative charge. Otherwise exposure × stress
                // is used.
                capital = (Math.Abs(row.Down) > 0 && Math.Abs(row.Base) > 0)
                    ? Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}-{1}", [baseV, downV], ExplanationFormat.Amount, "Value − value after the stress (a gain is negative)", unit, reference, ["Capital"])
                    : Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}*{1}", [exposure, stressV], ExplanationFormat.Amount, "Exposure × stress", unit, reference, ["Capital"]);
                break;
            case "concentration":
            case "concentrationscr":
                // Matches the issuer group, or the issuer when the group is blank, against the row
                // item, and the treatment against the row category. Both comparisons trim and
                // ignore letter case, and the first match wins.
                var concentration = context.Results.Concentration.Exposures.FirstOrDefault(x => Same(string.IsNullOrWhiteSpace(x.IssuerGroup) ? x.Issuer : x.IssuerGroup, row.Item) && Same(x.Treatment, row.Category));
                if (concentration is not null)
                {
                    // The excess comes from the concentration results, not from the row, and is
                    // registered so that it can be an operand of the capital formula.
                    var excess = b.Input("alvirio.dr.excess", "Excess exposure", concentration.ExcessExposure, ExplanationFormat.Amount, "Group exposure − assets in the concentration base × threshold, not below zero", reference);
                    capital = Derive(b, "alvirio.dr.capital", "Capital", row.Capital, "{0}*{1}", [excess, stressV], ExplanationFormat.Amount, "Excess exposure × factor", unit, reference, ["Capital"]);
                }
                else
                {
                    // Without a matching exposure there is no operand to check against, so the
                    // capital is shown as a plain input.
                    capital = b.Input("alvirio.dr.capital", "Capital", row.Capital, ExplanationFormat.Amount, unit, reference, cells: ["Capital"]);
                }
                break;
            case "counterparty":
            case "default":
                // When QualifyingMortgageRowCapital returns null, the capital falls back to a
                // plain input step.
                capital = QualifyingMortgageRowCapital(b, row, context, exposure, stressV, unit)
                          ?? b.Input("alvirio.dr.capital", "Capital", row.Capital, ExplanationFormat.Amount, unit, reference, cells: ["Capital"]);
                break;
            default:
                capital = b.Input("alvirio.dr.capital", "Capital", row.Capital, ExplanationFormat.Amount, unit, reference, cells: ["Capital"]);
                break;
        }

        // Whichever branch ran, the capital key becomes both the group result and the section
        // headline.
        b.GroupResult(capital);
        b.Headline(capital);
        b.Summary($"{Clip(moduleName + ": " + itemName, 120)}. Item rows are shown for reconciliation; the module total aggregates the portfolio.");
        return b.Build();
    }

    /// <summary>
    /// "currency" and "fx" share one reference. A null return means the steps carry no regulation
    /// reference.
    /// </summary>
    private static RegulationReference? ModuleReference(string module)
        => module switch
        {
            "interest" or "interestscr" => Regulation.Alvirio.Interest,
            "spread" or "spreadscr" => Regulation.Alvirio.Spread,
            "equity" or "equityscr" => Regulation.Alvirio.Equity,
            "property" or "propertyscr" => Regulation.Alvirio.Property,
            "currency" or "fx" or "fxscr" => Regulation.Alvirio.Currency,
            "concentration" or "concentrationscr" => Regulation.Alvirio.Concentration,
            "market" or "marketscr" => Regulation.Alvirio.MarketModule,
            "counterparty" or "default" => Regulation.Alvirio.Counterparty,
            "lifeuw" or "life" => Regulation.Alvirio.Life,
            "healthuw" or "health" => Regulation.Alvirio.Health,
            "nonlifeuw" or "nonlife" => Regulation.Alvirio.NonLife,
            "basic" or "bscr" => Regulation.Alvirio.Bscr,
            "operational" or "op" => Regulation.Alvirio.OperationalRisk,
            "totalscr" or "total" or "scr" => Regulation.Alvirio.Scr,
            "rm" or "riskmargin" => Regulation.Alvirio.RiskMargin,
            _ => null
        };

    // ------------------------------------------------------------------ builder plumbing

    private static ExplanationBuilder NewBuilder(ExplanationContext context)
        => new(RegimeCode, ExplanationRegistry.RegimeTitle(RegimeCode), context.ReportingCurrency);

    /// <summary>
    /// Trims and ignores case. Two nulls are equal, but null and a blank string are not, because
    /// only the blank string trims to "".
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank currency codes become an empty string; others are trimmed and upper-cased.
    /// </summary>
    private static string Code(string? currency) => string.IsNullOrWhiteSpace(currency) ? string.Empty : currency.Trim().ToUpperInvariant();
    /// <summary>
    /// The "R" format writes the full double, so a coefficient placed in formula text evaluates to
    /// the same value as the matrix entry.
    /// </summary>
    private static string Num(double value) => value.ToString("R", Inv);
    /// <summary>
    /// Two decimals with thousands separators, e.g. 1234.5 becomes "1,234.50".
    /// </summary>
    private static string Money(double value) => value.ToString("#,##0.00", Inv);
    private static string PercentText(double value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Percent);

    /// <summary>
    /// Null is treated as empty. Over-long text keeps length − 1 characters plus an ellipsis, so
    /// the result never exceeds length: "abcdefg" at length 5 gives "abcd…".
    /// </summary>
    private static string Clip(string text, int length = 60)
    {
        var clean = (text ?? string.Empty).Trim();
        return clean.Length <= length ? clean : clean[..(length - 1)].TrimEnd() + "…";
    }

    private static string Plain(string text) => IcsExplainer.Plain(text);
    /// <summary>
    /// Returns the params array itself as the table row.
    /// </summary>
    private static object[] TableRow(params object?[] cells) => cells!;

    private static double Scalar(ExplanationContext context, string name, double fallback)
        => SolvencyCalculationEngine.Scalar(context.Run, name, fallback);

    /// <summary>
    /// Component requires the regulatory status prefix, while Capital below ignores the status and
    /// returns 0 when no key matches.
    /// </summary>
    private static ItemScrComponentRow? Component(IReadOnlyList<ItemScrComponentRow> rows, string key)
        => rows.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && x.RegulatoryStatus.StartsWith("Regulatory", StringComparison.OrdinalIgnoreCase));

    private static double Capital(IReadOnlyList<ItemScrComponentRow> rows, string key)
        => rows.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Capital ?? 0;

    /// <summary>
    /// A derived value: shown as a calculation when its formula reproduces the value from the
    /// operands, otherwise as an input with the fallback source.
    /// </summary>
    private static string Derive(ExplanationBuilder b, string key, string label, double? value, string expression, IReadOnlyList<string> operands, ExplanationFormat format, string formula, string fallbackSource, RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string note = "", string? unit = null)
    {
        // A missing, NaN or infinite value cannot be checked, so it is shown as not applicable,
        // with the caller's note or a default text.
        if (value is null || !double.IsFinite(value.Value))
        {
            return b.NotApplicable(key, label, string.IsNullOrWhiteSpace(note) ? "Not calculated for this item." : note, format, reference, cells);
        }

        // A formula that fails to reproduce the value does not hide the value; it is still shown,
        // as an input naming the fallback source.
        return Reproduces(b, expression, operands, value.Value)
            ? b.Calc(key, label, value.Value, expression, operands, format, formula, reference, unit, note, null, cells)
            : b.Input(key, label, value.Value, format, fallbackSource, reference, unit, note, null, cells);
    }

    private static bool Reproduces(ExplanationBuilder b, string expression, IReadOnlyList<string> operands, double value)
    {
        // Every operand must already be registered with a finite value; one missing operand makes
        // the check fail, and Derive then uses an input step.
        var values = new double?[operands.Count];
        for (var i = 0; i < operands.Count; i++)
        {
            var step = b.Get(operands[i]);
            if (step?.Value is { } operand && double.IsFinite(operand))
            {
                values[i] = operand;
                continue;
            }

            return false;
        }

        // An expression that cannot be evaluated, or evaluates to NaN or infinity, also counts as
        // not reproducing.
        if (!ExplanationExpression.TryEvaluate(expression, values, out var result, out _) || !double.IsFinite(result))
        {
            return false;
        }

        // The tolerance is the larger of 1e-6 and a relative 1e-7. For a value of 30,000,000 it is
        // 3, so a result of 30,000,002 passes; for a value of 2 it is 1e-6.
        var tolerance = Math.Max(1e-6, 1e-7 * Math.Max(Math.Abs(value), Math.Abs(result)));
        return Math.Abs(value - result) <= tolerance;
    }

    private static double? ValueOf(ExplanationBuilder b, string key) => b.Get(key)?.Value;

    /// <summary>A capital charge as a percentage of a denominator, with that denominator named.</summary>
    private static string PercentStep(ExplanationBuilder b, string key, string label, string capitalKey, string denominatorKey, string denominatorWords, IReadOnlyList<string> cells)
    {
        // Dividing by the absolute denominator keeps the sign of the charge: 50 over −1,000 gives
        // 0.05. A denominator within 1e-12 of zero gives a blank step instead.
        var capital = ValueOf(b, capitalKey);
        var denominator = ValueOf(b, denominatorKey);
        if (capital is null || denominator is null || Math.Abs(denominator.Value) <= 1e-12)
        {
            return b.NotApplicable(key, Clip(label), $"Blank: the {denominatorWords} is zero or the charge is not calculated.", ExplanationFormat.Percent, cells: cells);
        }

        return b.Calc(key, Clip(label), capital.Value / Math.Abs(denominator.Value), "{0}/ABS({1})", [capitalKey, denominatorKey], ExplanationFormat.Percent, $"Charge ÷ |{denominatorWords}|", cells: cells);
    }

    /// <summary>
    /// The quadratic form of a correlation matrix over a given subset of modules, written out
    /// with explicit coefficients so the operands are the module capitals themselves.
    /// </summary>
    private static string QuadraticForm(double[,] matrix, IReadOnlyList<int> index)
    {
        // Placeholder i refers to the i-th position in index, not to matrix row index[i], so
        // operands must be passed in index order. With unit diagonals and 0.25 off the diagonal,
        // two modules give "{0}^2+{1}^2+0.5*{0}*{1}".
        var terms = new List<string>();
        for (var i = 0; i < index.Count; i++)
        {
            var diagonal = matrix[index[i], index[i]];
            if (diagonal != 0)
            {
                terms.Add(Coefficient(diagonal) + Placeholder(i) + "^2");
            }
        }

        // Off-diagonal terms of a symmetric matrix appear twice, so each pair is written once, doubled.
        for (var i = 0; i < index.Count; i++)
        {
            for (var j = i + 1; j < index.Count; j++)
            {
                var coefficient = 2 * matrix[index[i], index[j]];
                if (coefficient != 0)
                {
                    terms.Add(Coefficient(coefficient) + Placeholder(i) + "*" + Placeholder(j));
                }
            }
        }

        // An empty index, or a matrix whose chosen entries are all zero, yields the constant "0".
        if (terms.Count == 0)
        {
            return "0";
        }

        var sb = new StringBuilder(terms[0]);
        for (var k = 1; k < terms.Count; k++)
        {
            // Negative coefficients already start with '-', so no "+" is added, giving "a-b"
            // rather than "a+-b".
            sb.Append(terms[k].StartsWith('-') ? terms[k] : "+" + terms[k]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// MAX(0,…) keeps SQRT defined if the quadratic form evaluates below zero.
    /// </summary>
    private static string Aggregation(double[,] matrix, IReadOnlyList<int> index)
        => "SQRT(MAX(0," + QuadraticForm(matrix, index) + "))";

    /// <summary>
    /// Coefficients of 1 and −1 are written as no factor and a bare minus sign.
    /// </summary>
    private static string Coefficient(double c) => c == 1 ? string.Empty : c == -1 ? "-" : Num(c) + "*";

    /// <summary>The formula placeholder for the operand at position <paramref name="i"/>.</summary>
    private static string Placeholder(int i) => "{" + i.ToString(Inv) + "}";

    /// <summary>
    /// For example, Placeholders(3, "+") gives "{0}+{1}+{2}".
    /// </summary>
    private static string Placeholders(int count, string separator)
        => string.Join(separator, Enumerable.Range(0, count).Select(Placeholder));

    /// <summary>
    /// Builds a square table over the chosen subset in index order: a name column, then one factor
    /// column per module, with rows in the same order as the columns.
    /// </summary>
    private static ExplanationTable MatrixTable(string title, string[] names, double[,] matrix, IReadOnlyList<int> index, string note)
    {
        var columns = new List<ExplanationTableColumn> { new("Module", ExplanationFormat.Text) };
        columns.AddRange(index.Select(i => new ExplanationTableColumn(names[i], ExplanationFormat.Factor)));
        var rows = new List<IReadOnlyList<object?>>();
        foreach (var i in index)
        {
            var row = new List<object?> { names[i] };
            row.AddRange(index.Select(j => (object?)matrix[i, j]));
            rows.Add(row);
        }

        return new ExplanationTable { Title = title, Columns = columns, Rows = rows, Note = note };
    }

    /// <summary>
    /// Above MaxSumItems items, the items go into a table capped at MaxTableRows rows and the total
    /// is an unchecked input. Otherwise each item is registered as key.item0, key.item1 and so on,
    /// and the total is checked as their sum.
    /// </summary>
    private static string SumItems(ExplanationBuilder b, string key, string label, double? total, IReadOnlyList<(string Item, double Value)> items, string itemSource, string totalSource, RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string note = "", string tableTitle = "Items included")
    {
        if (items.Count > MaxSumItems)
        {
            // Too many operands for a readable formula: show them in a table and keep the total
            // as an input.
            b.Table(new ExplanationTable
            {
                Title = tableTitle,
                Columns = [new("Item", ExplanationFormat.Text), new("Amount", ExplanationFormat.Amount, b.Currency)],
                Rows = items.Take(MaxTableRows).Select(x => TableRow(x.Item, x.Value)).ToList(),
                Note = items.Count > MaxTableRows ? $"The first {MaxTableRows} of {items.Count} items are shown." : string.Empty
            });
            return b.Input(key, label, total, ExplanationFormat.Amount, totalSource, reference, note: note, cells: cells);
        }

        var operands = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            operands.Add(b.Input(key + ".item" + i.ToString(Inv), Clip(items[i].Item), items[i].Value, ExplanationFormat.Amount, itemSource, reference));
        }

        // With no items the expression is "0", so only a total of 0 is shown as calculated; any
        // other total becomes an input.
        var expression = operands.Count == 0 ? "0" : Placeholders(operands.Count, "+");
        return Derive(b, key, label, total, expression, operands, ExplanationFormat.Amount, operands.Count == 0 ? "No items" : "Sum of the items", totalSource, reference, cells, note);
    }

    /// <summary>
    /// Adds a not-calculated step for each requested cell that the section does not show.
    /// </summary>
    private static ExplanationSection EnsureCells(ExplanationSection section, IReadOnlyList<string> keys, string prefix)
    {
        // The section is changed in place and the same instance is returned. Each step key is the
        // prefix plus the lower-cased cell key, and the step answers that cell.
        var missing = keys.Where(k => section.FindByCell(k) is null).ToList();
        if (missing.Count == 0)
        {
            return section;
        }

        var group = new ExplanationGroup { Title = "Other values", Summary = "Values that are not calculated for this item." };
        foreach (var key in missing)
        {
            group.Steps.Add(new ExplanationStep
            {
                Key = prefix + key.ToLowerInvariant(),
                Label = "Value not calculated",
                Value = null,
                Status = ExplanationStatus.NotApplicable,
                Note = "Not calculated for this item.",
                Source = "Not calculated for this item.",
                CellKeys = [key]
            });
        }

        section.Groups.Add(group);
        return section;
    }

    private static ExplanationSection Missing(ExplanationContext context, string what, string id)
    {
        // The section holds one step with no value, and the whole section is built with
        // Unavailable status.
        var b = NewBuilder(context);
        b.Group("Solvency II result", string.Empty);
        b.Add(new ExplanationStep { Key = "alvirio.missing", Label = "Solvency II result for this item", Value = null, Status = ExplanationStatus.Unavailable, Note = $"The latest calculation has no {what} result with ID {id}. Recalculate after checking the item's inputs.", Source = "Latest calculation" });
        b.Headline("alvirio.missing");
        b.Summary("No Solvency II result is available for this " + what + ". Recalculate after checking the item's inputs.");
        return b.Build(ExplanationStatus.Unavailable);
    }

    /// <summary>
    /// Uses Same, so codes that differ only in case or surrounding spaces count as the same
    /// currency.
    /// </summary>
    private static string FxSource(string? local, string? reporting)
        => Same(local, reporting)
            ? "Same currency as the reporting currency"
            : $"FX rates tab: {local} to {reporting} (via a common currency when needed)";

    /// <summary>
    /// Any value other than UP or DOWN, including null, gives "no".
    /// </summary>
    private static string DirectionWords(string? direction)
        => (direction ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "UP" => "upward",
            "DOWN" => "downward",
            _ => "no"
        };
}
