namespace MimeNo.Optimiser;

// LinearModel - variables, constraint rows and a linear/quadratic objective.

public sealed class LinearModel
{
    public List<ModelVariable> Variables { get; set; } = new();
    public List<ModelRow> Rows { get; set; } = new();
    public double ObjectiveOffset { get; set; } = 0.0;
    /// <summary>
    /// Bounds at or beyond this magnitude act as unbounded; AddVariable's default upper bound uses
    /// it.
    /// </summary>
    public const double Infinity = 1e30;

    /// <summary>Adds a named variable. Returns its index.</summary>
    public int AddVariable(string name, double lower = 0.0, double upper = Infinity, int integer = 0)
    {
        Variables.Add(new ModelVariable { Name = name, Lower = lower, Upper = upper, Integer = integer });
        // Indices are positions in Variables, so row coefficient keys and Hessian entries stay
        // valid only while variables are appended, never removed or reordered.
        return Variables.Count - 1;
    }

    /// <summary>Adds a named constraint row `lower <= sum(coef * x) <= upper`.</summary>
    public ModelRow AddRow(
        string name,
        Dictionary<int, double> coefficients,
        double lower,
        double upper,
        string rule = "SYSTEM")
    {
        // The coefficients dictionary is stored by reference, so later edits by the caller change
        // this row.
        var row = new ModelRow
        {
            Name = name,
            Coefficients = coefficients,
            Lower = lower,
            Upper = upper,
            RuleId = rule,
        };
        Rows.Add(row);
        return row;
    }

    /// <summary>Clears the objective and resets the offset to zero.</summary>
    public void ClearObjective()
    {
        foreach (var v in Variables)
        {
            v.Cost = 0.0;
            v.QDiagonal = 0.0;
        }
        // Off-diagonal terms are cleared too, otherwise IsQp would stay true after the diagonals
        // are zeroed.
        OffDiagonalHessian.Clear();
        ObjectiveOffset = 0.0;
    }

    /// <summary>
    /// Row and Column are variable indices, as returned by AddVariable.
    /// </summary>
    public List<HessianEntry> OffDiagonalHessian { get; set; } = new List<HessianEntry>();

    /// <summary>True when any variable is integer (MIP).</summary>
    public bool IsMip => Variables.Any(v => v.Integer != 0);

    /// <summary>True when the objective is quadratic (diagonal or off-diagonal).</summary>
    public bool IsQp => Variables.Any(v => v.QDiagonal != 0.0) || OffDiagonalHessian.Count > 0;
}

/// <summary>Off-diagonal Hessian entry.</summary>
public sealed record HessianEntry(int Row, int Column, double Value);
