/*
 * Holds the before and after SBA result packages, per-item comparison rows and per-asset
 * positions, and condenses them into a one-line summary built from the all-scenarios total row and
 * the count of changed positions.
 */
using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.Services.Optimiser;

public sealed record SbaCheckRow(
    string Item,
    string Pool,
    string Currency,
    double? Before,
    double? After,
    string Note = "")
{
    /// <summary>
    /// Null whenever either side is missing; for example, Before 100 and After 120 give 20.
    /// </summary>
    public double? Change => Before is null || After is null ? null : After.Value - Before.Value;
}

public sealed record SbaCheckPosition(string AssetId, string Pool, string Currency, double ValueBefore, double ValueAfter, double Ratio, string Action);

/// <summary>
/// Result of a diagnostic SBA calculation over the optimiser's invested assets.
/// </summary>
public sealed class OptimiserSbaCheckResult
{
    public required BermudaSbaResultPackage Before { get; init; }
    public required BermudaSbaResultPackage? After { get; init; }
    public required IReadOnlyList<SbaCheckRow> Rows { get; init; }
    public required IReadOnlyList<SbaCheckPosition> Positions { get; init; }
    public required IReadOnlyList<string> Notes { get; init; }

    public string Summary
    {
        get
        {
            // The total is found by exact item text, so any other label makes Summary return the
            // fallback message.
            var total = Rows.FirstOrDefault(r => r.Item == "SBA required assets (all scenarios)");
            if (total is null) return "The SBA check did not produce a total.";
            return $"SBA required assets {Format(total.Before)} → {Format(total.After)} {total.Currency}" +
                   $"{(total.Change is null ? "" : $" ({(total.Change >= 0 ? "+" : "")}{total.Change.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)})")}" +
                   $"; {Positions.Count(p => p.Action != "Unchanged")} SBA asset(s) changed.";
        }
    }

    /// <summary>
    /// N0 rounds to whole numbers using the current culture's separators.
    /// </summary>
    private static string Format(double? value) => value?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "n/a";
}
