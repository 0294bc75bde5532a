/*
 * Computes values for spreadsheet formulas held in workbook XML and stores each result back into
 * its cell as the cached value. EvaluateAll gathers every formula cell, and CellResult resolves
 * each one on demand. It looks the cell up in a per-sheet index, parses the formula text with
 * Parser into a tree of Node records, evaluates that tree through Eval, EvalBinary and EvalCall,
 * and caches the result, so a cell that many formulas reference runs once. References evaluate to
 * RangeValue objects that are only read when an operator or function needs them, either reduced to
 * one value by Scalar or spread by Flatten and Matches. Errors travel as FormulaError values,
 * while unreadable formulas, unsupported functions and circular references throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// Evaluates the formulas a workbook contains and writes the results into its
/// cached values.
///
/// <para>The evaluator covers a small subset of Excel's functions rather than
/// being a general calculation engine.</para>
///
/// <para>Arithmetic follows Excel. Concatenating a number into a string writes
/// it in invariant round-trip form, so <c>&quot;Month &quot; &amp; 7</c> is
/// <c>Month 7</c>. COUNTIF compares case-insensitively, and a criterion
/// expression that names no comparison is <c>=</c>. <c>TRUE</c> counts as
/// <c>1</c> and a blank cell as <c>0</c>.</para>
///
/// <para>A function outside this subset is reported as not supported.</para>
/// </summary>
internal sealed class XlsxFormulaEvaluator
{
    /// <summary>
    /// Supplies the sheets whose cell elements are both read as inputs and rewritten in place by
    /// WriteResult.
    /// </summary>
    private readonly XlsxWorkbook _book;
    /// <summary>
    /// Results of formula cells already evaluated, keyed by sheet name and numeric column and row;
    /// literal cells are read afresh on each lookup and never stored here.
    /// </summary>
    private readonly Dictionary<(string Sheet, int Column, int Row), object> _results =
        new Dictionary<(string Sheet, int Column, int Row), object>();

    // A cell that depends on itself has no value; a cycle is a defect and is
    // reported as one.
    private readonly HashSet<(string Sheet, int Column, int Row)> _evaluating = new ();

    // Each sheet's cells, indexed once, so that every reference a formula
    // reads is a dictionary lookup rather than a search of the worksheet XML.
    private readonly Dictionary<string, Dictionary<(int Column, int Row), XElement>> _cells =
        new Dictionary<string, Dictionary<(int Column, int Row), XElement>>(StringComparer.Ordinal);

    /// <summary>
    /// Nothing is read here; each sheet's cell index is built lazily on its first lookup.
    /// </summary>
    public XlsxFormulaEvaluator(XlsxWorkbook book)
    {
        _book = book;
    }

    /// <summary>
    /// Writes a cached value for every cell that holds a formula. Returns the
    /// number of results written.
    /// </summary>
    public int EvaluateAll()
    {
        // Formula cells are collected across every sheet before any result is written, so the
        // edits made below do not happen inside the enumeration of the sheets' cells.
        var formulas = new List<(XlsxSheet Sheet, XElement Cell)>();
        foreach (var sheet in _book.Sheets)
        {
            foreach (var cell in sheet.CellElements().Where(XlsxSheet.HasFormula))
            {
                formulas.Add((sheet, cell));
            }
        }

        // Order does not matter: CellResult evaluates any formula cell it references first and
        // caches it, so a cell already reached as a dependency is only looked up here.
        foreach (var (sheet, cell) in formulas)
        {
            // The r attribute holds the cell's address; it is parsed back to numbers because
            // results are cached by column and row.
            var at = CellAddress.Parse((string)cell.Attribute("r")!);
            var value = CellResult(sheet.Name, at.Column, at.Row);
            WriteResult(cell, value);
        }

        // The count is of formula cells found, one result written for each; an exception from any
        // cell stops the loop with the earlier cells already rewritten.
        return formulas.Count;
    }

    /// <summary>
    /// The value a cell holds after its formulas run.
    /// </summary>
    public object Evaluate(string sheet, string reference)
    {
        // Reads any cell, not only formula cells; a literal comes back as its typed value and an
        // absent cell as Blank.Value.
        var at = CellAddress.Parse(reference);
        return CellResult(sheet, at.Column, at.Row);
    }

    // ------------------------------------------------------------------
    // Writing the result back into the cell
    // ------------------------------------------------------------------

    private static void WriteResult(XElement cell, object value)
    {
        // Only the f element survives; every other child, such as an earlier cached value, is
        // dropped, and the old type attribute goes too, so the cell ends with exactly one new v.
        var formula = cell.Element(XlsxNs.Main + "f");
        foreach (var other in cell.Elements().Where(x => x != formula).ToList())
        {
            other.Remove();
        }

        cell.Attribute("t")?.Remove();

        // A number needs no t attribute; booleans, errors and strings are marked b, e and str. For
        // example TRUE is written with t="b" and v 1, and #DIV/0! with t="e" and that code as
        // text.
        switch (value)
        {
            case double number:
                cell.Add(new XElement(XlsxNs.Main + "v", XlsxSheet.FormatNumber(number)));
                break;
            case bool flag:
                cell.SetAttributeValue("t", "b");
                cell.Add(new XElement(XlsxNs.Main + "v", flag ? "1" : "0"));
                break;
            case FormulaError error:
                cell.SetAttributeValue("t", "e");
                cell.Add(new XElement(XlsxNs.Main + "v", error.Code));
                break;
            // A blank result is stored as the number 0, since a v with no type is read as a
            // number.
            case Blank:
                cell.Add(new XElement(XlsxNs.Main + "v", "0"));
                break;
            // Anything reaching here is expected to be a string; the cast throws for any other
            // type.
            default:
                cell.SetAttributeValue("t", "str");
                cell.Add(new XElement(XlsxNs.Main + "v", (string)value!));
                break;
        }
    }

    // ------------------------------------------------------------------
    // Cell access
    // ------------------------------------------------------------------

    private XElement? CellElement(string sheet, int column, int row)
    {
        // The first lookup on a sheet indexes all of its cells, and later lookups on it only hit
        // the dictionary. If two elements share an address, the later one wins.
        if (!_cells.TryGetValue(sheet, out var index))
        {
            index = new Dictionary<(int Column, int Row), XElement>();
            foreach (var element in _book.Sheet(sheet).CellElements())
            {
                var at = CellAddress.Parse((string)element.Attribute("r")!);
                index[(at.Column, at.Row)] = element;
            }

            _cells[sheet] = index;
        }

        // An address with no element gives null, which CellResult turns into a blank.
        return index.GetValueOrDefault((column, row));
    }

    private object CellResult(string sheet, int column, int row)
    {
        var key = (sheet, column, row);
        // Only successful formula evaluations are cached, so a cell whose evaluation threw is
        // tried again if it is reached again.
        if (_results.TryGetValue(key, out var done))
        {
            return done;
        }

        var cell = CellElement(sheet, column, row);
        if (cell is null)
        {
            return Blank.Value;
        }
        if (!XlsxSheet.HasFormula(cell))
        {
            // A literal is mapped by its kind; an error literal becomes a FormulaError carrying
            // its text, so it propagates like a computed error.
            var literal = _book.Sheet(sheet).Value(cell);
            return literal.Kind switch
            {
                CellKind.Blank => Blank.Value,
                CellKind.Number => literal.Number,
                CellKind.Boolean => literal.Boolean,
                CellKind.Error => new FormulaError(literal.Text),
                _ => literal.Text,
            };
        }

        // The key stays in _evaluating for the whole recursive evaluation, so a formula that
        // reaches its own cell again, directly or through others, fails the Add. For example, with
        // A1 holding =B1+1 and B1 holding =A1, this throws when B1 asks for A1.
        if (!_evaluating.Add(key))
        {
            throw new InvalidDataException(
                $"{sheet}!{new CellAddress(column, row)}: circular reference.");
        }

        try
        {
            // The sheet passed in is the default for references that name none. Parsing repeats on
            // each evaluation, but the cache above limits that to once per cell within one
            // evaluator.
            var node = new Parser(cell.Element(XlsxNs.Main + "f")!.Value, sheet).ParseFormula();
            var result = Scalar(Eval(node));
            _results[key] = result;
            return result;
        }
        finally
        {
            // Removing the key in finally keeps the set correct even when parsing or evaluation
            // throws.
            _evaluating.Remove(key);
        }
    }

    /// <summary>
    /// Reduces a reference to one value where an operator needs one: a single-cell range yields
    /// that cell's value, any larger range yields #VALUE!, and values that are not ranges pass
    /// through. For example A1:A2+1 gives #VALUE!, while A1:A1+1 reads A1.
    /// </summary>
    private object? Scalar(object? value)
    {
        if (value is not RangeValue range)
        {
            return value;
        }

        return range.Width == 1 && range.Height == 1
            ? CellResult(range.Sheet, range.Column1, range.Row1)
            : FormulaError.ValueError;
    }

    /// <summary>
    /// Values are produced lazily in the range's row-major order, and each formula cell is
    /// evaluated as it is reached.
    /// </summary>
    private IEnumerable<object> RangeValues(RangeValue range)
        => range.Cells().Select(at => CellResult(range.Sheet, at.Column, at.Row));

    // ------------------------------------------------------------------
    // Arithmetic, with Excel's number/text/logical coercions
    // ------------------------------------------------------------------

    /// <summary>A blank referenced as a number is 0, as a string it is "".</summary>
    internal sealed class Blank
    {
        /// <summary>
        /// The private constructor leaves Value as the only instance, so a type test for Blank
        /// identifies a blank anywhere.
        /// </summary>
        private Blank()
        {
        }

        public static readonly Blank Value = new ();
    }

    /// <summary>
    /// As a record, two errors with the same code are equal; the static fields are the codes
    /// computed here, while codes read from cells may be any text.
    /// </summary>
    internal sealed record FormulaError(string Code)
    {
        public static readonly FormulaError Div0 = new ("#DIV/0!");
        public static readonly FormulaError ValueError = new ("#VALUE!");
        public static readonly FormulaError Na = new ("#N/A");
        public static readonly FormulaError Num = new ("#NUM!");
    }

    private sealed record RangeValue(string Sheet, int Column1, int Row1, int Column2, int Row2)
    {
        /// <summary>
        /// Walks row by row, left to right, so A1:B2 yields A1, B1, A2, B2; SumIfs and Matches pair
        /// the cells of different ranges by this position.
        /// </summary>
        public IEnumerable<(int Column, int Row)> Cells()
        {
            for (var row = Row1; row <= Row2; row++)
            {
                for (var column = Column1; column <= Column2; column++)
                {
                    yield return (column, row);
                }
            }
        }

        /// <summary>
        /// Relies on the corners being ordered, which ParseRef guarantees; A1:B3 is 2 wide and 3
        /// high.
        /// </summary>
        public int Width => Column2 - Column1 + 1;

        public int Height => Row2 - Row1 + 1;
    }

    /// <summary>
    /// Coerces one operand for arithmetic. Text is parsed in the invariant culture in float style,
    /// so "1e3" is 1000 and "2.5" is 2.5, while "1,000" and "abc" give #VALUE!. An incoming error
    /// is returned unchanged, so the first error wins.
    /// </summary>
    private static object ToNumber(object? value)
        => value switch
        {
            double number => number,
            bool flag => flag ? 1.0 : 0.0,
            Blank => 0.0,
            FormulaError error => error,
            string text when double.TryParse(
                    text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            _ => FormulaError.ValueError,
        };

    /// <summary>
    /// TRUE and FALSE as text match in any case; any other text, such as "yes", is #VALUE!, and any
    /// nonzero number is true.
    /// </summary>
    private static object ToBool(object? value)
        => value switch
        {
            bool flag => flag,
            double number => number != 0.0,
            Blank => false,
            FormulaError error => error,
            string text when text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) => true,
            string text when text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) => false,
            _ => FormulaError.ValueError,
        };

    /// <summary>
    /// Numbers use round-trip formatting in the invariant culture, so 7 becomes "7" and 1.5 becomes
    /// "1.5", with no grouping and no trailing zeros.
    /// </summary>
    private static string ToText(object? value)
        => value switch
        {
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            bool flag => flag ? "TRUE" : "FALSE",
            Blank => "",
            _ => value?.ToString() ?? "",
        };

    /// <summary>
    /// Orders two operands the way Excel does: a blank is the other operand's
    /// type's empty value ("" for text, FALSE for a logical, 0 otherwise),
    /// numbers order before text and text before logicals, and text orders
    /// disregarding case.
    /// </summary>
    private static int Compare(object? a, object? b)
    {
        // A blank is replaced before ranking, so against text it takes part as "" and against a
        // logical as FALSE. When both sides are blank, a becomes 0 first and b then becomes 0 as
        // well, so the two are equal.
        if (a is Blank)
        {
            a = b is string ? "" : (b is bool ? (object)false : 0.0);
        }
        if (b is Blank)
        {
            b = a is string ? "" : (a is bool ? (object)false : 0.0);
        }

        // The ranks put numbers before text and text before logicals, so 5 < "a" and "z" < FALSE
        // are both true whatever the values; text is never parsed here, so "1"=1 is false.
        static int Rank(object? value) => value switch
        {
            double => 0,
            string => 1,
            bool => 2,
            _ => 0,
        };

        // Differing ranks decide the order outright; the value comparison below runs only for two
        // operands of the same kind.
        var rank = Rank(a).CompareTo(Rank(b));
        if (rank != 0)
        {
            return rank;
        }

        // Text compares ordinally ignoring case, so "abc" equals "ABC" and "a" sorts before "B".
        return a switch
        {
            double number => number.CompareTo((double)b!),
            string text => string.Compare(text, (string)b!, StringComparison.OrdinalIgnoreCase),
            bool flag => flag.CompareTo((bool)b!),
            _ => 0,
        };
    }

    // ------------------------------------------------------------------
    // The formula language
    // ------------------------------------------------------------------

    private abstract record Node;

    /// <summary>
    /// The parsed formula tree: a literal value, a rectangular reference with its sheet and ordered
    /// corners, a prefix minus or postfix percent, a two-operand operator, and a named function
    /// with its arguments.
    /// </summary>
    private sealed record Constant(object Value) : Node;

    private sealed record Ref(string Sheet, int Column1, int Row1, int Column2, int Row2) : Node;

    private sealed record Unary(char Op, Node Operand) : Node;

    private sealed record Binary(string Op, Node Left, Node Right) : Node;

    private sealed record Call(string Name, IReadOnlyList<Node> Args) : Node;

    /// <summary>
    /// Turns a formula's text into a Node tree: the constructor splits the text into tokens, and
    /// ParseFormula consumes them by recursive descent, one method per precedence level.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// The alternatives are tried in order at the current position, anchored by \G, and the
        /// first that matches gives the token kind. A reference must not be followed by a letter,
        /// digit, underscore or bracket, so LOG10( is the function LOG10 and not a cell. The bool
        /// group uses the same lookahead, so TRUEX is not read as TRUE. Function names and column
        /// letters are matched in upper case only.
        /// </summary>
        private static readonly Regex Token = new Regex(
            // Strings first, so a reference inside one is not read as a cell;
            // a reference is never followed by "(", which marks a function.
            @"\G\s*(?:"
            + @"(?<str>""(?:[^""]|"""")*"")"
            + @"|(?<ref>(?:(?:'(?:[^']|'')+'|[\p{L}_][\p{L}\p{N}_.]*)!)?\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?)(?![A-Za-z0-9_(])"
            + @"|(?<func>[A-Z][A-Z0-9.]*)\("
            + @"|(?<num>\d+(?:\.\d*)?(?:[Ee][+-]?\d+)?|\.\d+(?:[Ee][+-]?\d+)?)"
            + @"|(?<bool>TRUE|FALSE)(?![A-Za-z0-9_(])"
            + @"|(?<op><=|>=|<>|[-+*/^&=<>%(),])"
            + @")",
            RegexOptions.CultureInvariant);

        private readonly string _sheet;
        private readonly string _text;
        /// <summary>
        /// Built once in the constructor; _at is the index of the next token the descent methods
        /// consume.
        /// </summary>
        private readonly List<(string Kind, string Value)> _tokens =
            new List<(string Kind, string Value)>();
        private int _at;

        public Parser(string text, string sheet)
        {
            _text = text;
            _sheet = sheet;
            // Whitespace is skipped here as well as by \s* in the pattern, so each match starts on
            // a token character.
            for (var position = 0; position < text.Length;)
            {
                if (char.IsWhiteSpace(text[position]))
                {
                    position++;
                    continue;
                }

                var match = Token.Match(text, position);
                // A failed or empty match means the text at this position fits no token kind, and
                // the whole formula is rejected.
                if (!match.Success || match.Length == 0)
                {
                    throw new NotSupportedException(
                        $"{sheet}: the formula {text} cannot be read at '{text.Substring(position)}'.");
                }

                // One named group succeeds per match, and its kind and text become the token. For
                // ref and bool the stored text excludes the lookahead, and for func it excludes
                // the opening bracket, which is consumed along with the name.
                foreach (var kind in new[] { "str", "ref", "func", "num", "bool", "op" })
                {
                    if (match.Groups[kind].Success)
                    {
                        _tokens.Add((kind, match.Groups[kind].Value));
                        break;
                    }
                }

                // Resuming after the match also consumes any leading whitespace the pattern took
                // in.
                position = match.Index + match.Length;
            }
        }

        /// <summary>
        /// Null marks the end of the tokens, which Primary reports as a formula that ends early.
        /// </summary>
        private (string Kind, string Value)? Peek
            => _at < _tokens.Count ? _tokens[_at] : null;

        /// <summary>
        /// Consumes the next token only when it is the given operator, so callers can test and
        /// advance in one step.
        /// </summary>
        private bool TakeOp(string op)
        {
            if (Peek is { Kind: "op", Value: var value } && value == op)
            {
                _at++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parsing starts at the lowest precedence, and every token must be used: for the text 1 2,
        /// Comparison reads 1 and stops, leaving 2, so the formula is rejected.
        /// </summary>
        public Node ParseFormula()
        {
            var node = Comparison();
            if (_at != _tokens.Count)
            {
                throw new NotSupportedException($"{_sheet}: the formula {_text} has unexpected text.");
            }

            return node;
        }

        /// <summary>
        /// Precedence rises from comparison through &amp;, then + and -, then * and /, then ^, then
        /// prefix sign, to postfix % and primaries. Each level loops, so operators of one level
        /// associate to the left: 1=1=TRUE parses as (1=1)=TRUE.
        /// </summary>
        private Node Comparison()
        {
            var left = Concatenation();
            while (Peek is { Kind: "op", Value: var op }
                && op is "=" or "<>" or "<" or ">" or "<=" or ">=")
            {
                _at++;
                left = new Binary(op, left, Concatenation());
            }

            return left;
        }

        /// <summary>
        /// &amp; binds tighter than comparison but looser than arithmetic, so "A"&amp;1+2 is "A3".
        /// </summary>
        private Node Concatenation()
        {
            var left = Additive();
            while (TakeOp("&"))
            {
                left = new Binary("&", left, Additive());
            }

            return left;
        }

        /// <summary>
        /// Left association makes 10-3-2 equal 5.
        /// </summary>
        private Node Additive()
        {
            var left = Multiplicative();
            while (Peek is { Kind: "op", Value: var op } && op is "+" or "-")
            {
                _at++;
                left = new Binary(op, left, Multiplicative());
            }

            return left;
        }

        /// <summary>
        /// 12/3/2 becomes (12/3)/2, which is 2.
        /// </summary>
        private Node Multiplicative()
        {
            var left = Power();
            while (Peek is { Kind: "op", Value: var op } && op is "*" or "/")
            {
                _at++;
                left = new Binary(op, left, Power());
            }

            return left;
        }

        /// <summary>
        /// ^ is also left-associative here, so 2^3^2 is (2^3)^2, which is 64. Because sign is
        /// parsed below this level, -2^2 is (-2)^2, which is 4.
        /// </summary>
        private Node Power()
        {
            var left = UnaryNode();
            while (TakeOp("^"))
            {
                left = new Binary("^", left, UnaryNode());
            }

            return left;
        }

        /// <summary>
        /// A leading minus recurses, so --A1 negates twice; a leading plus is dropped without
        /// making a node.
        /// </summary>
        private Node UnaryNode()
        {
            if (TakeOp("-"))
            {
                return new Unary('-', UnaryNode());
            }
            if (TakeOp("+"))
            {
                return UnaryNode();
            }

            var operand = Primary();
            // Percent is postfix and can repeat: 50% becomes 0.5, and 50%% becomes 0.005.
            while (TakeOp("%"))
            {
                operand = new Unary('%', operand);
            }

            return operand;
        }

        private Node Primary()
        {
            if (Peek is not { } token)
            {
                throw new NotSupportedException($"{_sheet}: the formula {_text} ends early.");
            }

            // The token is consumed before dispatch, so every branch starts after it.
            _at++;
            switch (token.Kind)
            {
                case "num":
                    return new Constant(double.Parse(
                        token.Value, NumberStyles.Float, CultureInfo.InvariantCulture));

                // The quotes are stripped and doubled quotes are unescaped, so "say ""hi"""
                // becomes say "hi".
                case "str":
                    return new Constant(
                        token.Value.Substring(1, token.Value.Length - 2)
                            .Replace("\"\"", "\"", StringComparison.Ordinal));

                case "bool":
                    return new Constant(token.Value == "TRUE");

                case "ref":
                    return ParseRef(token.Value);

                // The func token has already consumed the opening bracket. An immediate ) means no
                // arguments; otherwise each comma-separated argument is a full expression. An
                // empty argument, as in IF(A1,,2), is rejected because Primary meets a comma.
                case "func":
                    var args = new List<Node>();
                    if (!TakeOp(")"))
                    {
                        do
                        {
                            args.Add(Comparison());
                        }
                        while (TakeOp(","));
                        if (!TakeOp(")"))
                        {
                            throw new NotSupportedException(
                                $"{_sheet}: the formula {_text} has an unclosed function.");
                        }
                    }

                    return new Call(token.Value.ToUpperInvariant(), args);

                // A bracket groups a full expression, comparisons included, so (1=1)+1 is TRUE+1,
                // which is 2.
                case "op" when token.Value == "(":
                    var grouped = Comparison();
                    if (!TakeOp(")"))
                    {
                        throw new NotSupportedException(
                            $"{_sheet}: the formula {_text} has an unclosed bracket.");
                    }

                    return grouped;

                // Any other operator in operand position, such as a stray ) or *, stops parsing.
                default:
                    throw new NotSupportedException(
                        $"{_sheet}: the formula {_text} has an unexpected '{token.Value}'.");
            }
        }

        /// <summary>
        /// Text before the last ! names the sheet; without one, the formula's own sheet is used.
        /// Surrounding quotes are trimmed and doubled quotes unescaped, so 'Sales 2'!B3 reads the
        /// sheet Sales 2.
        /// </summary>
        private Ref ParseRef(string text)
        {
            var sheet = _sheet;
            var quote = text.LastIndexOf('!');
            if (quote >= 0)
            {
                sheet = text.Substring(0, quote).Trim('\'').Replace("''", "'", StringComparison.Ordinal);
                text = text.Substring(quote + 1);
            }

            // Dollar signs are removed because they do not change the value a reference reads. A
            // single cell becomes a one-by-one range.
            var parts = text.Replace("$", "", StringComparison.Ordinal).Split(':');
            var first = CellAddress.Parse(parts[0]);
            var last = parts.Length > 1 ? CellAddress.Parse(parts[1]) : first;
            // Corners are normalized, so B5:A1 is stored as A1:B5, the order that
            // RangeValue.Cells, Width and Height assume.
            return new Ref(sheet,
                Math.Min(first.Column, last.Column), Math.Min(first.Row, last.Row),
                Math.Max(first.Column, last.Column), Math.Max(first.Row, last.Row));
        }
    }

    /// <summary>
    /// References are not read here: a Ref becomes a RangeValue without reading any cell, and each
    /// operator or function then either reduces it with Scalar or spreads it.
    /// </summary>
    private object Eval(Node node)
    {
        switch (node)
        {
            case Constant constant:
                return constant.Value;

            case Ref range:
                return new RangeValue(
                    range.Sheet, range.Column1, range.Row1, range.Column2, range.Row2);

            case Unary unary:
            {
                // Sign and percent first reduce the operand to one number, so -A1:A2 is #VALUE!
                // and -"3" is -3.
                var operand = ToNumber(Scalar(Eval(unary.Operand)));
                if (operand is FormulaError)
                {
                    return operand;
                }

                return unary.Op switch
                {
                    '-' => -(double)operand,
                    '%' => (double)operand / 100.0,
                    _ => operand,
                };
            }

            case Binary binary:
                return EvalBinary(binary);

            case Call call:
                return EvalCall(call);
        }

        // Reached only for a node type with no case above.
        throw new InvalidDataException("Unknown formula node.");
    }

    private object EvalBinary(Binary binary)
    {
        // Both operands are evaluated before any error check, so when both sides are errors, the
        // left error is the one reported.
        var left = Scalar(Eval(binary.Left));
        var right = Scalar(Eval(binary.Right));
        if (left is FormulaError leftError)
        {
            return leftError;
        }
        if (right is FormulaError rightError)
        {
            return rightError;
        }

        // Comparison and concatenation take their operands as they are, without turning them into
        // numbers.
        switch (binary.Op)
        {
            case "&":
                return ToText(left) + ToText(right);
            case "=":
                return Compare(left, right) == 0;
            case "<>":
                return Compare(left, right) != 0;
            case "<":
                return Compare(left, right) < 0;
            case ">":
                return Compare(left, right) > 0;
            case "<=":
                return Compare(left, right) <= 0;
            case ">=":
                return Compare(left, right) >= 0;
        }

        // Arithmetic coerces both sides: "3"+1 is 4, TRUE+1 is 2, a blank is 0, and "abc"+1 is
        // #VALUE!.
        var l = ToNumber(left);
        var r = ToNumber(right);
        if (l is FormulaError le)
        {
            return le;
        }
        if (r is FormulaError re)
        {
            return re;
        }

        var a = (double)l;
        var b = (double)r;
        switch (binary.Op)
        {
            case "+":
                return a + b;
            case "-":
                return a - b;
            case "*":
                return a * b;
            case "/":
                // Division by zero, including by a blank cell, gives #DIV/0! rather than infinity.
                return b == 0 ? FormulaError.Div0 : a / b;
            case "^":
                return Math.Pow(a, b);
            default:
                throw new InvalidDataException($"Unsupported operator {binary.Op}.");
        }
    }

    private object EvalCall(Call call)
    {
        var args = call.Args;
        switch (call.Name)
        {
            // Only the chosen branch is evaluated, so an error in the other branch has no effect.
            // A missing branch yields TRUE or FALSE, so IF(0,1) is FALSE.
            case "IF":
            {
                var condition = ToBool(Scalar(Eval(args[0])));
                if (condition is FormulaError)
                {
                    return condition;
                }
                return (bool)condition
                    ? (args.Count > 1 ? Scalar(Eval(args[1])) : true)
                    : (args.Count > 2 ? Scalar(Eval(args[2])) : false);
            }

            // The fallback is evaluated only when the first value is an error.
            case "IFERROR":
            {
                var value = Scalar(Eval(args[0]));
                return value is FormulaError ? Scalar(Eval(args[1])) : value;
            }

            // Cells inside a reference count only when they hold a number or a logical, so text,
            // blanks and errors there are passed over. Values given directly are all converted, so
            // an error, or any text other than TRUE or FALSE, ends the call with that error. With
            // A1 TRUE and A2 "x", AND(A1:A2) is TRUE.
            case "OR":
            case "AND":
            {
                var any = false;
                var all = true;
                var counted = false;
                // Flatten is lazy, so returning on an error stops the evaluation of later
                // arguments.
                foreach (var item in Flatten(args, static v => v is bool or double))
                {
                    if (item is FormulaError error)
                    {
                        return error;
                    }
                    var value = ToBool(item);
                    if (value is FormulaError numberError)
                    {
                        return numberError;
                    }
                    counted = true;
                    any |= (bool)value;
                    all &= (bool)value;
                }

                // When nothing usable is found, as with a range holding only text, the result is
                // #VALUE!.
                if (!counted)
                {
                    return FormulaError.ValueError;
                }
                return call.Name == "AND" ? all : any;
            }

            case "NOT":
            {
                var value = ToBool(Scalar(Eval(args[0])));
                return value is FormulaError ? value : !(bool)value!;
            }

            // Nothing is coerced here: a numeric string is not a number, and a multi-cell range
            // gives #VALUE!, which is not one either.
            case "ISNUMBER":
                return Scalar(Eval(args[0])) is double;

            // Only an absent or blank cell counts; a formula returning empty text is not blank.
            case "ISBLANK":
                return Scalar(Eval(args[0])) is Blank;

            // From references only numbers are added, so text, logicals, blanks and errors in
            // cells are skipped. Direct arguments are coerced, so SUM("3",TRUE) is 4. With A1 1,
            // A2 "x" and A3 blank, SUM(A1:A3,2) is 3.
            case "SUM":
            {
                double total = 0;
                foreach (var item in Flatten(args, static v => v is double))
                {
                    var number = ToNumber(item);
                    if (number is FormulaError error)
                    {
                        return error;
                    }
                    total += (double)number;
                }

                return total;
            }

            // Every value is examined, and only numbers are counted, from ranges and direct
            // arguments alike; with the cells above, COUNT(A1:A3,5) is 2.
            case "COUNT":
                return (double)Flatten(args, static v => true).Count(static v => v is double);

            // Anything not blank counts, including empty text from a formula and error values.
            case "COUNTA":
                return (double)Flatten(args, static v => true).Count(static v => v is not Blank);

            case "AVERAGE":
            case "MAX":
            case "MIN":
            {
                var numbers = new List<double>();
                // Unlike SUM, an error in a referenced cell is kept and returned, while text,
                // logicals and blanks there are skipped. With A1 1, A2 "x" and A3 blank,
                // AVERAGE(A1:A3) is 1.
                foreach (var item in Flatten(args, static v => v is double or FormulaError))
                {
                    var number = ToNumber(item);
                    if (number is FormulaError error)
                    {
                        return error;
                    }
                    numbers.Add((double)number);
                }

                if (call.Name == "AVERAGE")
                {
                    return numbers.Count == 0 ? (object)FormulaError.Div0 : numbers.Average();
                }
                // MAX or MIN over no numbers gives 0, whereas AVERAGE over none gives #DIV/0!.
                return numbers.Count == 0
                    ? 0.0
                    : (call.Name == "MAX" ? numbers.Max() : numbers.Min());
            }

            case "MOD":
            {
                var number = ToNumber(Scalar(Eval(args[0])));
                var divisor = ToNumber(Scalar(Eval(args[1])));
                if (number is FormulaError numberError)
                {
                    return numberError;
                }
                if (divisor is FormulaError divisorError)
                {
                    return divisorError;
                }
                var n = (double)number;
                var d = (double)divisor;
                // The result takes the divisor's sign: MOD(-7,3) is -7 - 3 × (-3) = 2, and
                // MOD(7,-3) is 7 - (-3) × (-3) = -2.
                return d == 0 ? (object)FormulaError.Div0 : n - d * Math.Floor(n / d);
            }

            case "ABS":
            {
                var number = ToNumber(Scalar(Eval(args[0])));
                return number is FormulaError ? number : Math.Abs((double)number);
            }

            case "ROUND":
            {
                var number = ToNumber(Scalar(Eval(args[0])));
                var digits = ToNumber(Scalar(Eval(args[1])));
                if (number is FormulaError numberError)
                {
                    return numberError;
                }
                if (digits is FormulaError digitsError)
                {
                    return digitsError;
                }
                // Digits are truncated toward zero, so 1.9 acts as 1. Negative digits round to the
                // left of the point: ROUND(1234.5,-2) scales to 12.345, rounds to 12 and gives
                // 1200. Midpoints go away from zero, so ROUND(-2.5,0) is -3.
                var scale = Math.Pow(10, (int)(double)digits);
                return Math.Round((double)number * scale, MidpointRounding.AwayFromZero) / scale;
            }

            // The result is the friendly name when one is given, and otherwise the link location
            // itself.
            case "HYPERLINK":
                return Scalar(Eval(args[args.Count > 1 ? 1 : 0]));

            // Arguments beyond the first pair are ignored.
            case "COUNTIF":
                return CountIfs(new[] { args[0], args[1] });

            case "COUNTIFS":
                return CountIfs(args);

            // The sum range defaults to the criteria range, so SUMIF(A1:A5,">3") adds the matching
            // A cells themselves.
            case "SUMIF":
                return SumIfs(args.Count > 2 ? args[2] : args[0], new[] { args[0], args[1] });

            // The first argument is the sum range and the rest are range and criterion pairs, the
            // reverse of SUMIF's order.
            case "SUMIFS":
                return SumIfs(args[0], args.Skip(1).ToList());

            // A function not listed above throws rather than yielding an error value, so the whole
            // evaluation stops.
            default:
                throw new NotSupportedException(
                    $"The formula function {call.Name} is not supported by the tailored workbook builder.");
        }
    }

    /// <summary>Every value a call's arguments cover, ranges spread cell by cell.</summary>
    private IEnumerable<object?> Flatten(
        IReadOnlyList<Node> args, Func<object?, bool> fromRangesOnly)
    {
        // Each argument is evaluated once, as it is reached. The filter applies only to cells
        // spread from a reference; a value given directly, including an error, is always yielded
        // for the caller to judge.
        foreach (var arg in args)
        {
            var value = Eval(arg);
            if (value is RangeValue range)
            {
                foreach (var item in RangeValues(range))
                {
                    if (fromRangesOnly(item))
                    {
                        yield return item;
                    }
                }
            }
            else
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// An error from Matches passes through; otherwise the matching cells are counted, and with no
    /// complete pair the count is 0.
    /// </summary>
    private object CountIfs(IReadOnlyList<Node> pairs)
    {
        var matches = Matches(pairs);
        return matches is bool[] hits
            ? (double)hits.Count(static b => b)
            : matches;
    }

    private object SumIfs(Node sumNode, IReadOnlyList<Node> pairs)
    {
        // The sum argument must be a reference; a constant, as in SUMIF(A1:A3,1,5), gives #VALUE!.
        if (Eval(sumNode) is not RangeValue sumRange)
        {
            return FormulaError.ValueError;
        }

        var matches = Matches(pairs);
        if (matches is FormulaError error)
        {
            return error;
        }

        // Any result of Matches other than an error is the flag array, with one flag per criteria
        // cell.
        var hits = (bool[])matches;
        var cells = sumRange.Cells().ToList();
        double total = 0;
        // Sum cells pair with flags by position in row-major order, and the shorter list bounds
        // the loop, so the sum range need not have the criteria's shape. With criteria A1:A3 and
        // sum B1:B3, a match on A2 adds B2. Only number cells are added, so numeric text is
        // skipped.
        for (var i = 0; i < hits.Length && i < cells.Count; i++)
        {
            if (hits[i] && CellResult(sumRange.Sheet, cells[i].Column, cells[i].Row) is double number)
            {
                total += number;
            }
        }

        return total;
    }

    /// <summary>
    /// The criterion pairs' conjunction: one flag per cell, all ranges the
    /// same shape as Excel requires.
    /// </summary>
    private object Matches(IReadOnlyList<Node> pairs)
    {
        bool[]? result = null;
        // Arguments are read in pairs; an unpaired last argument is ignored.
        for (var i = 0; i + 1 < pairs.Count; i += 2)
        {
            // The range side must be a reference; the criterion is reduced to a single value, and
            // an error there ends the call.
            if (Eval(pairs[i]) is not RangeValue range)
            {
                return FormulaError.ValueError;
            }

            var criterion = Scalar(Eval(pairs[i + 1]));
            if (criterion is FormulaError error)
            {
                return error;
            }

            var test = Criterion(criterion);
            var cells = RangeValues(range).ToList();
            // The first range fixes the number of flags, all starting true. Each later range must
            // have the same cell count, and its test is ANDed in place, so a cell matches only if
            // every pair matches at its position.
            result ??= Enumerable.Repeat(true, cells.Count).ToArray();
            if (cells.Count != result.Length)
            {
                return FormulaError.ValueError;
            }

            for (var c = 0; c < cells.Count; c++)
            {
                result[c] &= test(cells[c]);
            }
        }

        // With no pairs at all, the result is an empty array.
        return result ?? Array.Empty<bool>();
    }

    /// <summary>
    /// Excel's criterion: a number matches equal numbers and numeric text, a
    /// boolean compares exactly, anything else is text with an optional
    /// comparison prefix and * and ? wildcards.
    /// </summary>
    private static Func<object?, bool> Criterion(object? criterion)
    {
        // A number criterion also matches text that parses to it, so 5 matches both 5 and "5".
        if (criterion is double number)
        {
            return v => v is double cell
                ? cell == number
                : (v is string text && double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var parsed) && parsed == number);
        }
        if (criterion is bool flag)
        {
            return v => v is bool cell && cell == flag;
        }

        // A blank criterion cell acts as empty text; values reaching this line are otherwise cast
        // to string.
        var text = criterion is Blank ? "" : (string)criterion!;
        var op = "=";
        // Two-character prefixes are tried before one-character ones, so "<=10" yields <= and 10
        // rather than < and "=10".
        foreach (var prefix in new[] { "<=", ">=", "<>", "<", ">", "=" })
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal))
            {
                op = prefix;
                text = text.Substring(prefix.Length);
                break;
            }
        }

        // The word after the prefix is a number only when it is one; '<160'
        // is a numeric comparison, '<DE' a text one.
        var numeric = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var target);
        // For = and <>, one equality test is built and <> negates it. An empty remainder matches
        // blanks and empty text, so "<>" alone matches every cell that is neither. A numeric
        // remainder matches number cells only, so "=5" skips the text "5", unlike the number 5.
        if (op is "=" or "<>")
        {
            Func<object?, bool> equals = text.Length == 0
                // An empty criterion matches blank cells and empty text.
                ? v => v is Blank || (v is string s && s.Length == 0)
                : numeric
                    ? v => v is double cell && cell == target
                    : (Func<object?, bool>)(v =>
                    {
                        // Only text cells can match. Regex.Escape turns * and ? into \* and \?,
                        // which are then replaced by .* and ., and the anchors require a
                        // whole-cell match: "Ma*" matches "March" and "ma", and "b?t" matches
                        // "bat" but not "boat".
                        if (v is not string cell)
                        {
                            return false;
                        }
                        // Excel's wildcard forms.
                        var pattern = "^" + Regex.Escape(text)
                            .Replace("\\*", ".*", StringComparison.Ordinal)
                            .Replace("\\?", ".", StringComparison.Ordinal) + "$";
                        return Regex.IsMatch(cell, pattern,
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    });

            return op == "=" ? equals : (Func<object?, bool>)(v => !equals(v));
        }

        // An ordered comparison with a numeric target looks at number cells only, so ">3" matches
        // 4 but neither "4" nor a blank; the default arm is >=, the only operator left.
        if (numeric)
        {
            return v =>
            {
                if (v is not double cell)
                {
                    return false;
                }
                return op switch
                {
                    "<" => cell < target,
                    ">" => cell > target,
                    "<=" => cell <= target,
                    _ => cell >= target,
                };
            };
        }

        // Otherwise the comparison is on text, ordinal and ignoring case, and only string cells
        // can match: ">=m" matches "March" and "zebra" but not "apple" or any number.
        return v =>
        {
            if (v is not string cell)
            {
                return false;
            }
            var cmp = string.Compare(cell, text, StringComparison.OrdinalIgnoreCase);
            return op switch
            {
                "<" => cmp < 0,
                ">" => cmp > 0,
                "<=" => cmp <= 0,
                _ => cmp >= 0,
            };
        };
    }
}
