using System.Globalization;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>One validation result produced before a calculation or I/O operation starts.</summary>
public sealed record SstDiagnostic(SstSeverity Severity, string Keyword, string Message);

/// <summary>Thrown when the model, vectors, matrix, or options are structurally invalid.</summary>
public sealed class SstValidationException : Exception
{
    /// <summary>Initialises an exception with all diagnostics and a concise exception message.</summary>
    public SstValidationException(IEnumerable<SstDiagnostic> diagnostics)
        : this([.. diagnostics])
    {
    }

    /// <summary>
    /// The array is materialised once, so Describe and Diagnostics both see the same snapshot even
    /// if the source sequence is lazy.
    /// </summary>
    private SstValidationException(SstDiagnostic[] diagnostics)
        : base(Describe(diagnostics))
    {
        Diagnostics = diagnostics;
    }

    /// <summary>The complete validation result, including warnings attached to an invalid input.</summary>
    public IReadOnlyList<SstDiagnostic> Diagnostics { get; }

    private static string Describe(IReadOnlyCollection<SstDiagnostic> diagnostics)
    {
        // At most three error messages go into the exception text to keep it short; the complete
        // list, warnings included, stays in Diagnostics.
        var errors = diagnostics
            .Where(d => d.Severity == SstSeverity.Error)
            .Select(d => $"{d.Keyword}: {d.Message}")
            .Take(3)
            .ToArray();
        // If only warnings were passed in, the message carries no details but the exception is
        // still raised.
        return errors.Length == 0
            ? "The SST model input is not valid."
            : "The SST model input is not valid. " + string.Join(" ", errors);
    }
}

/// <summary>A generic sheet row; keys compare ordinally and numeric cells retain numbers.</summary>
public sealed class SstRow : Dictionary<string, object?>
{
    /// <summary>Initialises a row with ordinal keys.</summary>
    public SstRow()
        : base(StringComparer.Ordinal)
    {
    }

    /// <summary>The source row number for diagnostics.</summary>
    public int RowNumber { get; init; }

    /// <summary>Returns a string value, or an empty string when absent.</summary>
    public string Text(string key) => TryGetValue(key, out var value)
        ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        : string.Empty;

    /// <summary>Returns a numeric value, or the supplied missing value.</summary>
    public double Num(string key, double missing = double.NaN) => TryGetValue(key, out var value) && value != null
        ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
        : missing;

    /// <summary>Returns true for a boolean flag that is true; all other values are false.</summary>
    public bool Bool(string key) => TryGetValue(key, out var value) && value is bool b && b;

    /// <summary>Copies the row and its row number.</summary>
    public SstRow CloneRow()
    {
        // The copy is shallow per cell: cell values that are reference types remain shared with
        // the original row.
        var row = new SstRow { RowNumber = RowNumber };
        foreach (var entry in this)
            row[entry.Key] = entry.Value;
        return row;
    }
}

/// <summary>A row-major square matrix with an explicit, equal representation order.</summary>
public sealed record SstMatrix(string[] Names, double[,] Values)
{
    /// <summary>Number of risk types and module rows.</summary>
    public int Size => Names.Length;

    /// <summary>Deep-copies the matrix and its ordered names.</summary>
    public SstMatrix CloneMatrix() => new((string[])Names.Clone(), (double[,])Values.Clone());

    /// <summary>The matrix value for a named pair.</summary>
    public double this[string row, string column] => Values[Array.IndexOf(Names, row), Array.IndexOf(Names, column)];
}

/// <summary>The validated, tool-neutral input for one SST module.</summary>
public sealed class SstModelInput
{
    /// <summary>The dynamically typed model values and source tables.</summary>
    public Dictionary<string, object?> Objects { get; } = new(StringComparer.Ordinal);

    /// <summary>All validation warnings and errors collected before running.</summary>
    public List<SstDiagnostic> Diagnostics { get; } = [];

    /// <summary>The input company name.</summary>
    public string CompanyName => Text("companyName");

    /// <summary>Returns a numeric scalar, or NaN when absent or null.</summary>
    public double Num(string key) => Objects.TryGetValue(key, out var value) && value != null
        ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
        : double.NaN;

    /// <summary>Returns a string scalar, or the empty string.</summary>
    public string Text(string key) => Objects.TryGetValue(key, out var value)
        ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        : string.Empty;

    /// <summary>Returns true for a boolean flag that is true; all other values are false.</summary>
    public bool Bool(string key) => Objects.TryGetValue(key, out var value) && value is bool b && b;

    /// <summary>Returns an ordered input table; missing lists are normalised to empty tables.</summary>
    public List<SstRow> Table(string key) => Objects.TryGetValue(key, out var value)
        && value is List<SstRow> rows
        ? rows
        : [];

    /// <summary>Returns an input matrix or throws a missing-matrix error.</summary>
    public SstMatrix Matrix(string key) => Objects.TryGetValue(key, out var value) && value is SstMatrix matrix
        ? matrix
        : throw new InvalidDataException("Missing matrix: " + key + ".");

    /// <summary>Returns a named sensitivity vector or throws a missing-vector error.</summary>
    public Dictionary<string, double> Vector(string key) => Objects.TryGetValue(key, out var value)
        && value is Dictionary<string, double> vector
        ? vector
        : throw new InvalidDataException("Missing sensitivity vector: " + key + ".");

    /// <summary>Records an error condition that prevents a reliable calculation.</summary>
    public void Require(bool condition, string keyword, string message)
    {
        // The condition states the failure, so passing true records an error. Nothing is thrown
        // here, which lets every problem be collected before ThrowIfErrors.
        if (condition)
            Diagnostics.Add(new SstDiagnostic(SstSeverity.Error, keyword, message));
    }

    /// <summary>Records a non-blocking input anomaly that the caller may expose to a user.</summary>
    public void Warn(string keyword, string message) => Diagnostics.Add(new SstDiagnostic(SstSeverity.Warning, keyword, message));

    /// <summary>Throws when at least one validation error was recorded.</summary>
    public void ThrowIfErrors()
    {
        // Warnings alone never throw; the exception still carries them alongside the errors.
        if (Diagnostics.Any(x => x.Severity == SstSeverity.Error))
            throw new SstValidationException(Diagnostics);
    }

    /// <summary>Creates a copy of the input with copied tables, matrices and vectors.</summary>
    public SstModelInput CloneInput()
    {
        var result = new SstModelInput();
        foreach (var entry in Objects)
        {
            // Tables, matrices and vectors are copied so that edits on the clone stay out of the
            // source. Every other value, including other reference types, is carried over as the
            // same instance.
            result.Objects[entry.Key] = entry.Value switch
            {
                List<SstRow> rows => rows.Select(x => x.CloneRow()).ToList(),
                SstMatrix matrix => matrix.CloneMatrix(),
                Dictionary<string, double> vector => new Dictionary<string, double>(vector, StringComparer.Ordinal),
                _ => entry.Value,
            };
        }
        // Diagnostics are copied as a list, but the records in it are the same immutable
        // instances.
        result.Diagnostics.AddRange(Diagnostics);
        return result;
    }
}

/// <summary>Validated Monte Carlo controls.</summary>
public sealed record SstRunOptions(int Simulations = 100_000, int Seed = 1)
{
    /// <summary>The minimum supported simulation count.</summary>
    public const int MinimumSimulations = 1_000;

    /// <summary>The maximum supported simulation count.</summary>
    public const int MaximumSimulations = 10_000_000;

    /// <summary>Returns true for every simulation count accepted by the tool.</summary>
    public static bool IsValidCount(int simulations) => simulations is >= MinimumSimulations and <= MaximumSimulations && simulations % 100 == 0;

    /// <summary>Throws an <see cref="ArgumentException"/> if any option is invalid.</summary>
    public void Validate()
    {
        // With these rules 1,000, 1,100 and 10,000,000 are accepted, while 999, 1,050 and
        // 10,000,100 are rejected.
        if (!IsValidCount(Simulations))
            throw new ArgumentException("The SST simulation count must be between 1,000 and 10,000,000 and a multiple of 100.");
        // Zero is an accepted seed; only negative seeds are refused.
        if (Seed < 0)
            throw new ArgumentException("The SST seed must be a non-negative integer.");
    }
}

/// <summary>Named equal-length simulation columns for one SST module.</summary>
public sealed class SstSimulationTable(int count)
{
    /// <summary>The named simulation columns.</summary>
    public Dictionary<string, double[]> Columns { get; } = new(StringComparer.Ordinal);

    /// <summary>Number of Monte Carlo draws in each column.</summary>
    public int Count { get; } = count;

    /// <summary>A value from a column; length-one columns are broadcast by design.</summary>
    public double this[string column, int row] => Columns[column].Length == 1
        ? Columns[column][0]
        : Columns[column][row];

    /// <summary>The raw series for a named column; a new series must hold one value or one per draw.</summary>
    public double[] this[string column]
    {
        get => Columns[column];
        set
        {
            // Lengths other than one or Count are rejected so that the row indexer can either
            // broadcast or read the draw directly without a bounds check per use.
            if (value.Length != 1 && value.Length != Count)
                throw new ArgumentException("Simulation length mismatch.");
            Columns[column] = value;
        }
    }

    /// <summary>Adds a constant column without allocating one value per draw.</summary>
    public void Constant(string name, double value) => this[name] = [value];

    /// <summary>Adds a pathwise transparent sum of inputs.</summary>
    public void Sum(string name, params string[] inputs)
    {
        // The sum is always materialised at full length, even when every input is a constant, so
        // the result is one value per draw.
        var result = new double[Count];
        foreach (var input in inputs)
            for (var row = 0; row < Count; row++)
                result[row] += this[input, row];
        this[name] = result;
    }

    /// <summary>Returns a new table with vector columns reordered by the permutation.</summary>
    public SstSimulationTable Permute(int[] permutation)
    {
        var result = new SstSimulationTable(Count);
        foreach (var entry in Columns)
        {
            // Length-one columns are shared by reference, not copied, because a broadcast constant
            // is the same in every draw and needs no reordering.
            if (entry.Value.Length == 1)
            {
                result[entry.Key] = entry.Value;
                continue;
            }
            var values = new double[Count];
            // Each draw takes the value the source column held at the permuted index, so
            // permutation[row] must lie in 0..Count-1 and the array must hold at least Count
            // entries. A repeated index repeats a draw rather than failing.
            for (var row = 0; row < Count; row++)
                values[row] = entry.Value[permutation[row]];
            result[entry.Key] = values;
        }
        return result;
    }

    /// <summary>Combines module tables under their module prefix and a total column.</summary>
    public static SstSimulationTable Combine(IReadOnlyDictionary<string, SstSimulationTable> tables)
    {
        // Every table is assumed to have the draw count of the first one, and each must contain an
        // "all" column; an empty dictionary throws here before anything is built.
        var count = tables.First().Value.Count;
        var result = new SstSimulationTable(count);
        var total = new double[count];
        foreach (var module in tables)
        {
            foreach (var column in module.Value.Columns)
                result[module.Key + "." + column.Key] = column.Value;
            for (var row = 0; row < count; row++)
                total[row] += module.Value["all", row];
        }
        // The combined total is written after the prefixed module columns, so it sits beside
        // entries such as "market.all" without overwriting them.
        result["all"] = total;
        return result;
    }
}

/// <summary>A stochastic module and diagnostic common-random-number factors.</summary>
public sealed record SstModuleSimulation(SstSimulationTable Sim, SstSimulationTable? Factors = null);
