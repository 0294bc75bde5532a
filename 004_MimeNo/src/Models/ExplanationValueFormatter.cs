/*
 * Turns explanation values into display strings with the invariant culture, and rewrites a step's
 * placeholder formula into readable arithmetic with operand values filled in. Format picks a
 * pattern by ExplanationFormat and appends the unit only to amounts, counts and plain numbers.
 * Substitute formats each operand through Bare, the unit-free form.
 */
using System.Globalization;

namespace MimeNo.Models;

/// <summary>Renders explanation values consistently.</summary>
public static class ExplanationValueFormatter
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    public static string Format(double? value, ExplanationFormat format, string unit = "", string? text = null)
    {
        if (format == ExplanationFormat.Text) return text ?? (value is { } textValue ? Number(textValue) : string.Empty);
        // Null, NaN and infinities show the supplied text, or "n/a", instead of a number.
        if (value is not { } number || !double.IsFinite(number)) return text ?? "n/a";

        var rendered = format switch
        {
            ExplanationFormat.Amount => number.ToString("#,##0.00", Culture),
            ExplanationFormat.Percent => Percent(number),
            ExplanationFormat.Factor => number.ToString("0.00####", Culture),
            ExplanationFormat.Rate => (number * 100d).ToString("0.000", Culture) + "%",
            ExplanationFormat.Years => number.ToString("0.00", Culture) + " years",
            ExplanationFormat.Count => number.ToString("#,##0", Culture),
            ExplanationFormat.Ratio => (number * 100d).ToString("#,##0.0", Culture) + "%",
            _ => Number(number),
        };
        return format is ExplanationFormat.Amount or ExplanationFormat.Count or ExplanationFormat.Number
                && !string.IsNullOrWhiteSpace(unit)
            ? rendered + " " + unit
            : rendered;
    }

    public static string Bare(double? value, ExplanationFormat format, string? text = null) => Format(value, format, string.Empty, text);

    private static string Percent(double v)
    {
        var percent = v * 100d;
        // Percents of at least 1, or exactly 0, get two decimals with grouping. Smaller ones keep
        // up to four, so 0.001234 shows as "0.1234%" rather than "0.00%".
        return (Math.Abs(percent) >= 1d || percent == 0d ? percent.ToString("#,##0.00", Culture) : percent.ToString("0.00##", Culture)) + "%";
    }

    /// <summary>
    /// 12345.678 shows as "12,345.68" and 0.1234567 as "0.123457".
    /// </summary>
    private static string Number(double v) => Math.Abs(v) >= 1000d
        ? v.ToString("#,##0.##", Culture)
        : v.ToString("0.######", Culture);

    public static string StatusText(ExplanationStatus status) => status switch
    {
        ExplanationStatus.Complete => "Calculated",
        ExplanationStatus.Partial => "Calculated with assumptions — see notes",
        ExplanationStatus.NotApplicable => "Not applicable",
        ExplanationStatus.Unavailable => "Not available",
        ExplanationStatus.AggregatedOnly => "Calculated at portfolio level",
        _ => string.Empty,
    };

    public static string Substitute(string expression, IReadOnlyList<ExplanationOperand> operands)
    {
        var result = new System.Text.StringBuilder(expression.Length + 16 * operands.Count);
        for (var i = 0; i < expression.Length; i++)
        {
            var ch = expression[i];
            if (ch == '{')
            {
                var close = expression.IndexOf('}', i + 1);
                // An index past the operand list, or non-numeric content, leaves the brace text as
                // written.
                if (close > i && int.TryParse(expression.AsSpan(i + 1, close - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index < operands.Count)
                {
                    var operand = operands[index];
                    var formatted = Bare(operand.Value, operand.Format, operand.Text);
                    // Negative values are bracketed, so "{0}*{1}" with 2 and -3 in Number format
                    // reads "2 × (-3)".
                    result.Append(formatted.StartsWith('-') ? "(" + formatted + ")" : formatted);
                    i = close;
                    continue;
                }
            }

            switch (ch)
            {
                case '*': result.Append(" × "); break;
                case '/': result.Append(" ÷ "); break;
                case '+': result.Append(" + "); break;
                // A minus after a letter, digit, ')' or '}' is taken as subtraction and spaced.
                // Otherwise it is a sign and kept tight, so "-{0}" starts with "−".
                case '-': result.Append(i > 0 && (char.IsLetterOrDigit(expression[i - 1]) || expression[i - 1] is ')' or '}') ? " − " : "−"); break;
                case ',': result.Append("; "); break;
                default: result.Append(ch); break;
            }
        }
        // Spaced operators beside existing spaces produce doubled spaces, which this collapses; "a
        // + b" would otherwise read "a  +  b".
        return result.ToString().Replace("  ", " ", StringComparison.Ordinal).Trim();
    }
}
