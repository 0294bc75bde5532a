using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Small helpers shared by the Bermuda BSCR and SBA explanation builders.</summary>
internal static class BermudaExplanationSupport
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const int MaxTableRows = 200;

    /// <summary>
    /// A calculation when the expression reproduces the value from the recorded operands;
    /// otherwise an input with the fallback source, so no formula disagrees with its figure.
    /// </summary>
    public static string CalcOrInput(ExplanationBuilder b, string key, string label, double? value, string expression,
        IReadOnlyList<string> operands, ExplanationFormat format, string formula, string fallbackSource,
        RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string? unit = null, string note = "")
        => b.Derive(key, label, value, expression, operands, formula, fallbackSource, format, reference, cells, note, unit);

    /// <summary>Ids and codes compare trimmed and without regard to case.</summary>
    public static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string Code(string? currency) => string.IsNullOrWhiteSpace(currency) ? string.Empty : currency.Trim().ToUpperInvariant();

    public static string Count(int count) => count.ToString("#,##0", Inv);

    public static string Pct(double? value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Percent);

    /// <summary>A key part that tells result objects apart for as long as they live.</summary>
    public static string Identity(object value) => RuntimeHelpers.GetHashCode(value).ToString(Inv);

    /// <summary>"{0}+{1}+…" over <paramref name="count"/> operands.</summary>
    public static string Placeholders(int count) => CanadaExplainerSupport.Plus(count);

    public static string MaxOf(int count)
        => count == 0 ? "0" : "MAX(" + string.Join(",", Enumerable.Range(0, count).Select(i => "{" + i.ToString(Inv) + "}")) + ")";

    /// <summary>
    /// √(Σ ρᵢⱼ × xᵢ × xⱼ) with the matrix written into the expression; operand i sits at placeholder
    /// i + <paramref name="offset"/>. Zero correlations are left out, so 30 and 40 uncorrelated
    /// give SQRT({0}^2+{1}^2) = 50.
    /// </summary>
    public static string Quadratic(double[,] correlation, int offset)
    {
        var n = correlation.GetLength(0);
        var terms = new List<string>();
        for (var i = 0; i < n; i++)
        {
            for (var j = i; j < n; j++)
            {
                // The matrix is symmetric, so each pair off the diagonal is written once, doubled.
                var c = i == j ? correlation[i, i] : 2 * correlation[i, j];
                if (c == 0) continue;
                var factor = c == 1 ? string.Empty : c.ToString("0.######", Inv) + "*";
                terms.Add(i == j ? $"{factor}{{{i + offset}}}^2" : $"{factor}{{{i + offset}}}*{{{j + offset}}}");
            }
        }
        return terms.Count == 0 ? "0" : "SQRT(MAX(0," + string.Join("+", terms).Replace("+-", "-", StringComparison.Ordinal) + "))";
    }

    /// <summary>A table of at most 200 rows; the note says how many there are when some are left out.</summary>
    public static ExplanationTable Table(string title, IReadOnlyList<ExplanationTableColumn> columns, IEnumerable<object[]> rows, int count, string note = "")
        => new()
        {
            Title = title,
            Columns = columns,
            Rows = rows.Take(MaxTableRows).Select(r => (IReadOnlyList<object>)r).ToList(),
            Note = (note + (count > MaxTableRows ? $" The first {MaxTableRows} of {count} rows are shown." : string.Empty)).Trim(),
        };

    public static string Status(BermudaCalculationStatus status) => Words(status.ToString());

    public static string Product(BermudaLifeProduct product) => Words(product.ToString());

    public static string CurveScenario(string? scenario) => Words(scenario);

    /// <summary>The item kind of a currency line or a missing item ("SFT", "OtherLiability", …) in words.</summary>
    public static string ItemKind(string? kind) => kind == "SFT" ? "Financing transaction" : Words(kind);

    /// <summary>The binding shock: "Up" and "Down" for interest rates, or the stored words; none when nothing is lost.</summary>
    public static string Direction(string? direction) => (direction ?? string.Empty).Trim() switch
    {
        "" => "None: no loss under either shock",
        "Up" => "Rates up",
        "Down" => "Rates down",
        var other => other,
    };

    /// <summary>
    /// A code written in capitals in words: "NonMonotone" gives "Non monotone", while a run of
    /// capitals such as "LT" or "BMA" is kept as it is.
    /// </summary>
    public static string Words(string? code)
    {
        var text = (code ?? string.Empty).Trim();
        var sb = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            var starts = i > 0 && char.IsUpper(ch) && (char.IsLower(text[i - 1]) || (i + 1 < text.Length && char.IsLower(text[i + 1]) && char.IsUpper(text[i - 1])));
            if (starts) sb.Append(' ');
            // A capital that starts a later word is lowered unless it belongs to a run of capitals.
            var acronym = (i + 1 < text.Length && char.IsUpper(text[i + 1])) || (i > 0 && char.IsUpper(text[i - 1]) && !starts);
            sb.Append(starts && !acronym ? char.ToLowerInvariant(ch) : ch);
        }
        return sb.ToString();
    }
}
