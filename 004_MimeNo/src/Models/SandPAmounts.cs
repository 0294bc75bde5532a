using System;
using System.Collections.Generic;

namespace MimeNo.Models;

/// <summary>
///     An amount at each of the four confidence levels: level 0 is Extreme, 1 Severe, 2 Substantial and 3 Moderate.
/// </summary>
public sealed class SandPAmounts
{
    /// <summary>
    ///     Level 0.
    /// </summary>
    public double Extreme { get; set; }

    /// <summary>
    ///     Level 1.
    /// </summary>
    public double Severe { get; set; }

    /// <summary>
    ///     Level 2.
    /// </summary>
    public double Substantial { get; set; }

    /// <summary>
    ///     Level 3.
    /// </summary>
    public double Moderate { get; set; }

    /// <summary>
    ///     By level, 0 to 3; any other level throws.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Always)]
    public double this[int level]
    {
        // Levels follow descending confidence: 0 is Extreme and 3 is Moderate, the same order as
        // ToArray, From and the catalogue's lists that run from 99.99% down.
        get => level switch
        {
            0 => Extreme,
            1 => Severe,
            2 => Substantial,
            3 => Moderate,
            _ => throw new ArgumentOutOfRangeException(nameof(level))
        };
        // The setter lets Sum accumulate through the indexer. Any level outside 0 to 3 throws
        // instead of being ignored.
        set
        {
            switch (level)
            {
                case 0: Extreme = value; break;
                case 1: Severe = value; break;
                case 2: Substantial = value; break;
                case 3: Moderate = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(level));
            }
        }
    }

    /// <summary>
    /// Reads positions 0 to 3 in level order. A list shorter than four throws, and any values past
    /// the fourth are ignored.
    /// </summary>
    public static SandPAmounts From(IReadOnlyList<double> values) => new()
    {
        Extreme = values[0],
        Severe = values[1],
        Substantial = values[2],
        Moderate = values[3]
    };

    /// <summary>
    ///     The amounts added up level by level.
    /// </summary>
    public static SandPAmounts Sum(IEnumerable<SandPAmounts> amounts)
    {
        // Starts from all zeros, so an empty sequence gives zero at every level.
        var total = new SandPAmounts();
        foreach (var amount in amounts)
            for (var level = 0; level < 4; level++)
                total[level] += amount[level];
        return total;
    }

    /// <summary>
    /// Returns a new array in level order, matching From, so From(x.ToArray()) reproduces x.
    /// </summary>
    public double[] ToArray() => [Extreme, Severe, Substantial, Moderate];

    /// <summary>
    ///     Every level multiplied by the exposure.
    /// </summary>
    public SandPAmounts Times(double exposure) => new()
    {
        Extreme = Extreme * exposure,
        Severe = Severe * exposure,
        Substantial = Substantial * exposure,
        Moderate = Moderate * exposure
    };

    /// <summary>
    /// A copy with all four values, so changes to the copy through the indexer or the setters leave
    /// the original unchanged.
    /// </summary>
    public SandPAmounts Copy() => new()
    {
        Extreme = Extreme,
        Severe = Severe,
        Substantial = Substantial,
        Moderate = Moderate
    };
}
