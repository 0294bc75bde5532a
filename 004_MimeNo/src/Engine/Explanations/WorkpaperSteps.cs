using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Copies a producer's <see cref="CalculationWorkpaper"/> into an explanation trace as
/// individual visible steps, so the trace can show the real intermediate arithmetic (each
/// workpaper node with its own value and source) rather than a single aggregated entry.
/// </summary>
public static class WorkpaperSteps
{
    /// <summary>
    /// Copy every node of <paramref name="workpaper"/> into <paramref name="builder"/> and return
    /// a map from each workpaper node id to its explanation step key, for wiring callers.
    /// </summary>
    public static IReadOnlyDictionary<string, string> AddTo(
        ExplanationBuilder builder,
        CalculationWorkpaper workpaper,
        string prefix,
        RegulationReference reference = null)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(workpaper);

        // Ordinal keys, so ids differing only in case stay distinct. A duplicate id overwrites its
        // earlier mapping.
        var keyMap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var node in workpaper.Nodes)
        {
            var key = prefix + node.Id;
            var (format, fixedUnit) = FormatFor(node.Unit, builder.Currency);
            var source = BusinessSource(node.Source);

            // A node without an expression is treated as an input even if it lists inputs, and
            // those inputs are dropped.
            if (node.Expression is null)
            {
                // Captured model input or caller-supplied value: no arithmetic to show, just the
                // value the trace starts from.
                keyMap[node.Id] = builder.Input(key, node.Label, node.NativeValue, format, source, reference, fixedUnit);
                continue;
            }

            // An input id not yet seen in this workpaper, such as a forward reference or a step
            // added earlier by the caller, falls back to prefix plus id. So nodes must come in
            // dependency order for the mapped key to be used.
            var inputKeys = node.Inputs.Select(x => keyMap.TryGetValue(x, out var mapped) ? mapped : prefix + x).ToList();
            // Calc steps pass no source, so provenance text appears only on input steps.
            keyMap[node.Id] = builder.Calc(key, node.Label, node.NativeValue, node.Expression, inputKeys, format, null, reference, fixedUnit);
        }

        return keyMap;
    }

    /// <summary>Map a workpaper unit hint to the explanation formatter's tag, plus an exact ISO-4217
    /// unit to pin the value to (empty when the result is a ratio/percent/count, not a currency).</summary>
    public static (ExplanationFormat Format, string Unit) FormatFor(string unit, string currency)
    {
        var trimmed = (unit ?? string.Empty).Trim();
        // Any three-letter alphabetic hint is read as a currency code, so "EUR" and "eur" both
        // become Amount in "EUR". An unlisted three-letter word such as "bps" would also become a
        // currency.
        if (trimmed.Length == 3 && trimmed.All(char.IsLetter))
            return (ExplanationFormat.Amount, trimmed.ToUpperInvariant());

        return trimmed.ToLowerInvariant() switch
        {
            "fraction" or "fraction per year" or "decimal" or "percent" or "%" or "rate" =>
                (ExplanationFormat.Percent, string.Empty),
            "year" or "years" => (ExplanationFormat.Years, string.Empty),
            "multiplier" or "factor" => (ExplanationFormat.Factor, string.Empty),
            "count" => (ExplanationFormat.Count, string.Empty),
            "" => (ExplanationFormat.Number, string.Empty),
            // Explicitly a monetary value but with no ISO-4217 code supplied (bare keyword or the
            // trace's own currency): fall back to the trace's reporting currency.
            "amount" or "reporting currency" => (ExplanationFormat.Amount, currency),
            _ => (ExplanationFormat.Number, string.Empty),
        };
    }

    /// <summary>Map a workpaper provenance string to a business-language snippet.</summary>
    public static string BusinessSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return string.Empty;
        var trimmed = source.Trim();

        // Both generic provenance labels collapse to the same wording.
        if (trimmed.Equals("Captured model input", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Calculation step", StringComparison.OrdinalIgnoreCase))
        {
            return "Model input";
        }

        // The ordinal "Native " pass matches text the case-insensitive pass already removed, so it
        // never changes the result.
        return trimmed
            .Replace("native ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Native ", string.Empty, StringComparison.Ordinal)
            .Replace("governed ", string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
