/*
 * Evaluates the small formula language of explanation steps and lists the operand indices a
 * formula mentions. TryEvaluate drives a Parser that computes as it reads, with one method per
 * precedence level from comparison down to primary and no syntax tree. Syntax problems surface as
 * FormatException and become the error text. A null operand only marks the parse as missing, so
 * later syntax errors are still found.
 */
using System.Globalization;

namespace MimeNo.Models;

public static class ExplanationExpression
{
    public static bool TryEvaluate(string expression, IReadOnlyList<double?> operands,
        out double value, out string? error)
    {
        value = double.NaN;
        error = null;
        if (string.IsNullOrWhiteSpace(expression)) { error = "empty expression"; return false; }
        try
        {
            var parser = new Parser(expression, operands);
            var result = parser.ParseComparison();
            parser.SkipSpaces();
            // Leftover text, such as the "2" in "1 2", is reported here. This check runs before
            // the missing-operand one, so a syntax error wins over a missing value.
            if (!parser.AtEnd) { error = $"unexpected '{parser.Current}' at position {parser.Position + 1}"; return false; }
            if (parser.MissingOperand) return false; // a hole, not a defect: nothing arithmetic was wrong
            value = result;
            return true;
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Placeholders used by an expression ({0},{1}...), for the validator.</summary>
    public static IReadOnlySet<int> Placeholders(string expression)
    {
        // Scans every '{', including ones inside quoted text that the parser skips. Content up to
        // the next '}' that is not a plain unsigned integer, such as "{a}" or "{ 1}", is ignored.
        var result = new HashSet<int>();
        for (var i = 0; i < expression.Length; i++)
        {
            if (expression[i] != '{') continue;
            var close = expression.IndexOf('}', i + 1);
            if (close > i && int.TryParse(expression.AsSpan(i + 1, close - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                result.Add(index);
        }
        return result;
    }

    /// <summary>
    /// Small recursive-descent parser. Operands are {0},{1}... so a missing upstream value
    /// anywhere makes the whole expression undefined (NaN) rather than wrong.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly IReadOnlyList<double?> _operands;
        private int _pos;

        public Parser(string text, IReadOnlyList<double?> operands)
        {
            _text = text;
            _operands = operands;
        }

        /// <summary>
        /// Once set it stays set, even when the null operand sits in an argument whose value goes
        /// unused, such as the untaken branch of IF.
        /// </summary>
        public bool MissingOperand { get; private set; }
        public bool AtEnd => _pos >= _text.Length;
        public char Current => AtEnd ? '\0' : _text[_pos];
        public int Position => _pos;

        public void SkipSpaces()
        {
            while (!AtEnd && char.IsWhiteSpace(_text[_pos])) _pos++;
        }

        /// <summary>
        /// Skips spaces, then consumes the token only on an exact ordinal match. On no match the
        /// position stays just after the skipped spaces.
        /// </summary>
        private bool Accept(string token)
        {
            SkipSpaces();
            if (string.CompareOrdinal(_text, _pos, token, 0, token.Length) != 0) return false;
            _pos += token.Length;
            return true;
        }

        private void Expect(char c)
        {
            SkipSpaces();
            if (Current != c) throw new FormatException($"expected '{c}' at position {_pos + 1}");
            _pos++;
        }

        /// <summary>
        /// Comparisons give 1 or 0 and chain left to right: 1 &lt; 2 &lt; 3 is (1 &lt; 2) = 1, then
        /// 1 &lt; 3 = 1.
        /// </summary>
        public double ParseComparison()
        {
            var left = ParseAdditive();
            while (true)
            {
                // Two-character operators are tried first, so "<=" is not read as '<' followed by
                // a stray '='. With a NaN side every comparison gives 0 except "<>", which gives
                // 1.
                if (Accept("<=")) left = left <= ParseAdditive() ? 1 : 0;
                else if (Accept(">=")) left = left >= ParseAdditive() ? 1 : 0;
                else if (Accept("<>")) left = left != ParseAdditive() ? 1 : 0;
                else if (Accept("<")) left = left < ParseAdditive() ? 1 : 0;
                else if (Accept(">")) left = left > ParseAdditive() ? 1 : 0;
                else if (Accept("=")) left = left == ParseAdditive() ? 1 : 0;
                else break;
            }
            return left;
        }

        private double ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                if (Accept("+")) left += ParseMultiplicative();
                else if (Accept("-")) left -= ParseMultiplicative();
                else break;
            }
            return left;
        }

        private double ParseMultiplicative()
        {
            var left = ParsePower();
            while (true)
            {
                if (Accept("*")) left *= ParsePower();
                else if (Accept("/"))
                {
                    var right = ParsePower();
                    // Division by zero gives NaN, not an infinity, so the result reads as
                    // undefined.
                    left = right == 0 ? double.NaN : left / right;
                }
                else break;
            }
            return left;
        }

        private double ParsePower()
        {
            // Signs are parsed below '^', so -2^2 is (-2)^2 = 4. The loop folds left, so 2^3^2 is
            // (2^3)^2 = 64.
            var left = ParseUnary();
            while (Accept("^")) left = Math.Pow(left, ParseUnary());
            return left;
        }

        private double ParseUnary()
        {
            if (Accept("-")) return -ParseUnary();
            if (Accept("+")) return ParseUnary();
            return ParsePrimary();
        }

        private double ParsePrimary()
        {
            SkipSpaces();
            if (AtEnd) throw new FormatException("unexpected end of expression");

            var c = Current;
            if (c == '(')
            {
                _pos++;
                var inner = ParseComparison();
                Expect(')');
                return inner;
            }
            if (c == '"')
            {
                // A quoted text literal carries no number.
                var end = _text.IndexOf('"', _pos + 1);
                if (end < 0) throw new FormatException($"unterminated text at position {_pos + 1}");
                _pos = end + 1;
                // No MissingOperand is set here, so a text literal makes the result NaN while
                // TryEvaluate still succeeds.
                return double.NaN;
            }
            if (c == '{')
            {
                var close = _text.IndexOf('}', _pos + 1);
                // NumberStyles.None rejects signs and spaces, so "{-1}" and "{ 0}" are malformed.
                if (close < 0 || !int.TryParse(_text.AsSpan(_pos + 1, close - _pos - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                    throw new FormatException($"malformed placeholder at position {_pos + 1}");

                _pos = close + 1;
                // An index beyond the operand list is a syntax error, unlike a null operand, which
                // only counts as missing.
                if (index >= _operands.Count) throw new FormatException($"placeholder {{{index}}} has no operand");
                if (_operands[index] is { } operand) return operand;
                MissingOperand = true;
                return double.NaN;
            }
            if (char.IsDigit(c) || c == '.')
            {
                // Digits and dots are taken greedily and judged by double.TryParse, so "1.2.3" is
                // read whole and rejected as a bad number.
                var start = _pos;
                while (!AtEnd && (char.IsDigit(Current) || Current == '.')) _pos++;
                // Scientific notation, for example 1.66837E-05.
                if (!AtEnd && (Current == 'E' || Current == 'e'))
                {
                    // The exponent counts only when digits follow 'E' and an optional sign.
                    // Otherwise the position rewinds, and in "2E" the 'E' then fails as unexpected
                    // text.
                    var save = _pos;
                    _pos++;
                    if (!AtEnd && (Current == '+' || Current == '-')) _pos++;
                    if (!AtEnd && char.IsDigit(Current)) { while (!AtEnd && char.IsDigit(Current)) _pos++; }
                    else _pos = save;
                }
                if (!double.TryParse(_text.AsSpan(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new FormatException($"bad number at position {start + 1}");
                return number;
            }
            if (char.IsLetter(c))
            {
                var start = _pos;
                while (!AtEnd && char.IsLetterOrDigit(Current)) _pos++;
                // Names are upper-cased, so "max" reaches MAX. A name without '(' after it fails
                // in Expect.
                var name = _text[start.._pos].ToUpperInvariant();
                Expect('(');
                var args = new List<double>();
                SkipSpaces();
                // An empty list such as "SUM()" passes no arguments.
                if (Current != ')')
                {
                    do { args.Add(ParseComparison()); } while (Accept(","));
                }
                Expect(')');
                return Call(name, args);
            }
            throw new FormatException($"unexpected '{c}' at position {_pos + 1}");
        }

        /// <summary>
        /// Arguments arrive already evaluated, so IF computes both branches. Arity enforces exact
        /// argument counts.
        /// </summary>
        private static double Call(string name, List<double> a)
        {
            void Arity(int n) { if (a.Count != n) throw new FormatException($"{name} takes {n} argument(s)"); }

            switch (name)
            {
                // MAX, MIN, AND and OR need at least one argument, while SUM of none is 0.
                case "MAX": if (a.Count == 0) throw new FormatException("MAX needs arguments"); return a.Max();
                case "MIN": if (a.Count == 0) throw new FormatException("MIN needs arguments"); return a.Min();
                case "SUM": return a.Sum();
                // SQRT of a negative and LN of zero or less return NaN instead of reaching
                // Math.Sqrt or Math.Log.
                case "SQRT": Arity(1); return a[0] < 0 ? double.NaN : Math.Sqrt(a[0]);
                case "ABS": Arity(1); return Math.Abs(a[0]);
                case "EXP": Arity(1); return Math.Exp(a[0]);
                case "LN": Arity(1); return a[0] <= 0 ? double.NaN : Math.Log(a[0]);
                case "POWER": Arity(2); return Math.Pow(a[0], a[1]);
                // Any non-zero condition counts as true, so IF(0.5, 1, 2) is 1. AND, OR and NOT
                // use the same rule.
                case "IF": Arity(3); return a[0] != 0 ? a[1] : a[2];
                case "AND": if (a.Count == 0) throw new FormatException("AND needs arguments"); return a.All(x => x != 0) ? 1 : 0;
                case "OR": if (a.Count == 0) throw new FormatException("OR needs arguments"); return a.Any(x => x != 0) ? 1 : 0;
                case "NOT": Arity(1); return a[0] == 0 ? 1 : 0;
                default: throw new FormatException($"unknown function {name}");
            }
        }
    }
}
