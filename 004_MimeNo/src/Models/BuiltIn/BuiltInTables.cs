using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models.BuiltIn;

/// <summary>
/// Completes persisted parameter tables from official built-in rows without ever
/// overwriting a user's value: a row the user has saved (or edited) is left
/// exactly as it is, and a newly added row takes its source from
/// <see cref="SpreadParameterSource"/>.
/// </summary>
public static class BuiltInTables
{
    /// <summary>The persisted names of the tables this class describes.</summary>
    public const string SpreadParametersTable = "Solvency II spread parameters";
    /// <summary>
    /// Persisted name under which this table's merge is reported; the string is the table's
    /// identity, so renaming it detaches previously saved data.
    /// </summary>
    public const string BermudaNonLifeCorrelationsTable = "BMA non-life correlation pairs";
    public const string SbaCreditCostTablesTable = "BMA default and downgrade cost tables (scenario-based approach)";

    /// <summary>Completes the Solvency II spread parameters from built-in rows.</summary>
    public static BuiltInTableMerge CompleteSpreadParameters(List<SpreadParameter> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        int before = rows.Count;
        // Keys are built from the user's rows before any built-in row is added, so built-in rows
        // never count as present for one another.
        var present = new HashSet<(Regime, string, int)>();
        foreach (var row in rows)
        {
            present.Add(SpreadKey(row.Regime, row.Treatment, row.Cqs));
        }

        int added = 0;
        int kept = 0;
        foreach (var built in BuiltInSolvencyIiSpreadParameters.Rows)
        {
            // A user row with the same regime, treatment and CQS wins whatever its other fields
            // hold, so durations, coefficients and cap are never touched.
            if (present.Contains(SpreadKey(built.Regime, built.Treatment, built.Cqs)))
            {
                kept++;
                continue;
            }

            rows.Add(new SpreadParameter
            {
                Regime = built.Regime,
                Treatment = built.Treatment,
                Cqs = built.Cqs,
                DurationFrom = built.DurationFrom,
                DurationTo = built.DurationTo,
                A = built.A,
                B = built.B,
                Anchor = built.Anchor,
                Cap = built.Cap,
                Rule = built.Rule,
                Source = SpreadParameterSource,
            });
            added++;
        }

        // before + added is the new row count; kept counts built-in rows the user already covered,
        // e.g. 10 saved rows, 6 built-ins, 4 matching gives (10, 2, 4).
        return new BuiltInTableMerge(SpreadParametersTable, before, added, kept);
    }

    /// <summary>Completes the Bermuda non-life correlation pairs from built-in rows.</summary>
    public static BuiltInTableMerge CompleteBermudaNonLifeCorrelations(
        List<BermudaNonLifeCorrelationInput> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        int before = rows.Count;
        var present = new HashSet<(string, string)>();
        foreach (var row in rows)
        {
            present.Add(PairKey(row.Group1, row.Group2));
        }

        int added = 0;
        int kept = 0;
        foreach (var built in BuiltInBermudaNonLifeCorrelations.Rows)
        {
            // PairKey is order-free, so a saved (B, A) pair suppresses the built-in (A, B) pair.
            if (present.Contains(PairKey(built.Group1, built.Group2)))
            {
                kept++;
                continue;
            }

            rows.Add(new BermudaNonLifeCorrelationInput
            {
                Group1 = built.Group1,
                Group2 = built.Group2,
                PremiumCorrelation = built.PremiumCorrelation,
                ReserveCorrelation = built.ReserveCorrelation,
            });
            added++;
        }

        return new BuiltInTableMerge(BermudaNonLifeCorrelationsTable, before, added, kept);
    }

    /// <summary>Shown when a spread-parameter row was filled from the workbook rather than typed.</summary>
    public static string SpreadParameterSource =>
        "Built-in table (from SCR_Comprehensive_Layout2_BusinessReady_6.0.92.xlsx, extracted 2026-09-26)";

    /// <summary>
    /// Treatment is compared trimmed and upper-cased, so " spread " and "SPREAD" collide; a null
    /// treatment keys as an empty one.
    /// </summary>
    public static (Regime, string, int) SpreadKey(Regime regime, string? treatment, int cqs)
    {
        return (regime, Normalize(treatment), cqs);
    }

    public static (string, string) PairKey(string? group1, string? group2)
    {
        string a = Normalize(group1);
        string b = Normalize(group2);
        // Ordinal ordering puts the smaller group first, so ("Motor", "Property") and ("property",
        // "motor") both give ("MOTOR", "PROPERTY").
        return string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
    }

    private static string Normalize(string? text) => (text ?? string.Empty).Trim().ToUpperInvariant();
}
