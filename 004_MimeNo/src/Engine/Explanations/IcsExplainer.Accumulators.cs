/*
 * Accumulates per-currency interest scenario totals and builds signed linear-equation text for ICS
 * explanations. Each helper mutates a caller-owned accumulator passed by ref.
 */
using System.Text;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    private static void Add(string currency, double mean, double up, double down,
        ref InterestAccumulator acc)
    {
        // Blank currencies pool under "Unspecified", and trimming plus upper-casing merges " usd"
        // with "USD". The three slots hold mean, up and down totals, with non-finite inputs
        // counted as zero.
        var key = string.IsNullOrWhiteSpace(currency) ? "Unspecified" : currency.Trim().ToUpperInvariant();
        if (!acc.byCurrency.TryGetValue(key, out var target))
        {
            target = new double[3];
            acc.byCurrency[key] = target;
        }
        target[0] += double.IsFinite(mean) ? mean : 0d;
        target[1] += double.IsFinite(up) ? up : 0d;
        target[2] += double.IsFinite(down) ? down : 0d;
    }

    private static void AddProduct(double coefficient, string term, ref EquationAccumulator equation)
    {
        // Zero terms are dropped, and a sign precedes every term except a leading positive one. A
        // magnitude of 1 omits the factor. For example, coefficients -2 then 1 on terms x and y
        // append "-", Num(2), "*x", then "+y".
        if (coefficient == 0d) return;
        bool negative = coefficient < 0d;
        double magnitude = Math.Abs(coefficient);
        if (equation.sb.Length > 0 || negative) equation.sb.Append(negative ? "-" : "+");
        if (magnitude != 1d) equation.sb.Append(Num(magnitude)).Append('*');
        equation.sb.Append(term);
    }

    private enum NdsrItem { Asset, Liability, Derivative }

    private struct InterestAccumulator
    {
        public SortedDictionary<string, double[]> byCurrency;
    }

    private struct EquationAccumulator
    {
        public StringBuilder sb;
    }
}
