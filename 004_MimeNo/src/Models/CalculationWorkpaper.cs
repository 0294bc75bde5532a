/*
 * Builds an append-only list of calculation nodes with ids n1, n2 and so on in insertion order.
 * Each node is either a captured input or a step whose expression uses {0}, {1} placeholders bound
 * to the ids of earlier nodes. Step checks that every dependency names an existing node, so
 * references only point backwards and no cycle can form. Sum and Maximum build such steps,
 * computing their values from the operands and splitting wide reductions into subtotals. Outputs
 * is a case-sensitive map from result names to node ids.
 */
using System.Globalization;

namespace MimeNo.Models;

/// <summary>Ordered arithmetic graph for user-facing calculation summaries.</summary>
public sealed class CalculationWorkpaper
{
    /// <summary>
    /// Node nk sits at list position k-1; id parsing in Step and Reduce relies on this.
    /// </summary>
    private readonly List<CalculationWorkpaperNode> _nodes = [];

    /// <summary>Ordered nodes; node index verifies forward-only dependencies.</summary>
    public IReadOnlyList<CalculationWorkpaperNode> Nodes => _nodes;
    /// <summary>Maps authoritative result outputs to deterministic node ids.</summary>
    public Dictionary<string, string> Outputs { get; } = new(StringComparer.Ordinal);

    /// <summary>Records a captured scenario input and its native units.</summary>
    public string Input(
        string label, double? value, string unit = "",
        string source = "Captured model input") =>
        Add(label, value, unit, null, Array.Empty<string>(), source);

    /// <summary>Records a dependent node after validating its formula shape.</summary>
    public string Step(
        string label, double? value, string expression, string[] inputs,
        string unit = "", string source = "Calculation step")
    {
        foreach (var input in inputs)
        {
            // Each dependency must be n followed by plain digits, since NumberStyles.None rejects
            // signs and spaces, and must name a node already added: with three nodes, n3 passes
            // while n4 and n0 throw.
            if (string.IsNullOrEmpty(input) || input.Length < 2
                || !int.TryParse(input.AsSpan(1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var reference)
                || !input.StartsWith('n') || reference < 1
                || reference > _nodes.Count)
                throw new ArgumentException("A workpaper dependency must refer to an earlier node.", nameof(inputs));
        }
        // Formatting only makes a malformed expression, or a placeholder beyond the inputs, throw
        // FormatException before the node is added; the formatted text is discarded.
        string.Format(CultureInfo.InvariantCulture, expression, inputs.Cast<object>().ToArray());
        return Add(label, value, unit, expression, inputs, source);
    }

    /// <summary>Sums existing nodes and preserves operand placeholders.</summary>
    public string Sum(string label, IEnumerable<string> inputs, string unit = "") =>
        Reduce(label, inputs.ToArray(), maximum: false, unit);

    /// <summary>Takes a maximum of existing nodes and preserves operand placeholders.</summary>
    public string Maximum(string label, IEnumerable<string> inputs, string unit = "") =>
        Reduce(label, inputs.ToArray(), maximum: true, unit);

    /// <summary>
    /// Wide reductions are split into subtotals: 70 inputs become subtotal nodes of 32, 32 and 6
    /// operands, then one node reducing those three; above 1024 inputs the subtotals are split
    /// again.
    /// </summary>
    private string Reduce(string label, string[] inputs, bool maximum, string unit)
    {
        // An empty reduction becomes a constant node with value 0, expression "0" and no inputs.
        if (inputs.Length == 0)
            return Step(label, 0, "0", Array.Empty<string>(), unit);
        // A single node must be able to contain an entire finite portfolio without
        // converting the graph into an unbounded recursive expression.
        if (inputs.Length > 32)
            return Reduce(label, inputs.Chunk(32)
                .Select((chunk, i) => Reduce(
                    label + " subtotal " + (i + 1), chunk, maximum, unit)).ToArray(), maximum, unit);
        // The check is repeated here, ahead of Step, because the operand lookup below indexes
        // _nodes directly and would otherwise fail with an out-of-range error.
        foreach (var input in inputs)
        {
            if (string.IsNullOrEmpty(input) || input.Length < 2 || input[0] != 'n'
                || !int.TryParse(input.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture,
                    out var reference) || reference < 1 || reference > _nodes.Count)
                throw new ArgumentException("A reduction dependency must refer to an existing node.", nameof(inputs));
        }
        var operands = inputs.Select(
            id => _nodes[int.Parse(id.AsSpan(1), CultureInfo.InvariantCulture) - 1].NativeValue).ToArray();
        // If any operand lacks a value, the result is null rather than a partial total; a sum that
        // overflows to infinity is later stored as null by Add.
        var value = operands.All(x => x.HasValue) ? (maximum
            ? operands.Max(x => x!.Value) : operands.Sum(x => x!.Value)) : (double?)null;
        // Placeholders follow input order, so three inputs give {0}+{1}+{2} or MAX({0},{1},{2}).
        var placeholders = inputs.Select((_, i) => "{" + i.ToString(CultureInfo.InvariantCulture) + "}");
        var expression = maximum ? "MAX(" + string.Join(",", placeholders) + ")"
            : string.Join("+", placeholders);
        return Step(label, value, expression, inputs, unit);
    }

    private string Add(
        string label, double? value, string unit, string? expression,
        string[] inputs, string source)
    {
        // Ids come from the node count, so removing or reordering nodes would break existing
        // references.
        var id = "n" + (_nodes.Count + 1).ToString(CultureInfo.InvariantCulture);
        // NaN and infinite values are stored as null, and the inputs array is cloned so that later
        // changes made by the caller do not alter the node.
        _nodes.Add(new CalculationWorkpaperNode(
            id, label, value is { } finite && double.IsFinite(finite) ? finite : null,
            unit, expression, Array.AsReadOnly((string[])inputs.Clone()), source));
        return id;
    }
}
