/*
 * Builds currency conversion factors from an "initialFX" table whose rows all quote against one
 * shared target currency, and declares records for Swiss SST risk-margin values and cash flows.
 * Each currency's factor is relative to that target, so any pair converts by dividing two factors.
 */
namespace MimeNo.Engine.Switzerland.Toolkit;

public sealed class SstFxRates
{
    private readonly Dictionary<string, double> _toBase = new(StringComparer.Ordinal);

    public SstFxRates(SstModelInput input)
    {
        var rows = input.Table("initialFX");
        var target = rows.Select(r => r.Text("to")).Distinct().ToArray();
        // An empty table yields no target and also throws here.
        if (target.Length != 1)
            throw new InvalidDataException("The initial FX rates must have one common target currency.");
        // The target's own factor is 1, so it converts like any listed currency.
        _toBase[target[0]] = 1;
        foreach (var row in rows)
        {
            double rate = row.Num("fx", double.NaN);
            if (!double.IsFinite(rate) || rate <= 0)
                throw new InvalidDataException("The initial FX rates must be finite and positive.");
            _toBase[row.Text("from")] = rate;
        }
    }

    public double Convert(string from, string to)
    {
        if (from == to) return 1;
        if (!_toBase.TryGetValue(from, out double f) || !_toBase.TryGetValue(to, out double t))
            throw new InvalidDataException($"No FX conversion is defined from {from} to {to}.");
        // Factors f=2 and t=4 give 0.5, so multiplying an amount in "from" by the result turns it
        // into "to".
        return f / t;
    }
}

/// <summary>Switzerland SST life risk margin (MVM) value with its regulatory capital by time.</summary>
public sealed record SstLifeMvm(double Value, SortedDictionary<int, double> RegulatoryCapital);

/// <summary>Swiss risk-margin cash flow.</summary>
public sealed record SstMvmFlow(int Time, double Value, double Delta);
