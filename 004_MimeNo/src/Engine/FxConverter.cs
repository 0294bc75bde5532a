/*
 * Converts an amount rate between two currencies by treating the run's FX rates as a two-way graph
 * and walking it breadth-first, multiplying the rates along the first path that reaches the
 * target. Rate throws when no path exists, while TryRate reports the same failure as false with a
 * rate of 0.
 */
using MimeNo.Models;
namespace MimeNo.Engine;
public static class FxConverter
{
    public static double Rate(RunModel run, string fromCurrency, string toCurrency)
    {
        if (TryRate(run, fromCurrency, toCurrency, out var rate)) return rate;
        throw new InvalidOperationException(
            $"No FX conversion path is available from {Normalize(fromCurrency)} to {Normalize(toCurrency)}. " +
            "Add a direct or triangulatable rate on the FX Rates tab / FXRates input sheet.");
    }
    public static bool TryRate(RunModel run, string fromCurrency, string toCurrency, out double rate)
    {
        var from = Normalize(fromCurrency);
        var to = Normalize(toCurrency);
        // Codes that are blank after trimming cannot be matched, so the result is false rather
        // than an exception.
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) { rate = 0; return false; }
        // A currency converts to itself at 1 even when the run holds no FX rates at all.
        if (from.Equals(to, StringComparison.OrdinalIgnoreCase)) { rate = 1; return true; }
        var graph = new Dictionary<string, List<(string To, double Rate)>>(StringComparer.OrdinalIgnoreCase);
        // Non-positive rates are skipped, which also keeps 1 / fx.Rate finite, and each kept quote
        // adds a forward and an inverse edge, so EUR→USD 1.25 also gives USD→EUR 0.8.
        foreach (var fx in run.FxRates.Where(x => x.Rate > 0))
        {
            var f = Normalize(fx.FromCurrency); var t = Normalize(fx.ToCurrency);
            if (string.IsNullOrWhiteSpace(f) || string.IsNullOrWhiteSpace(t) || f.Equals(t, StringComparison.OrdinalIgnoreCase)) continue;
            AddEdge(graph, f, t, fx.Rate); AddEdge(graph, t, f, 1 / fx.Rate);
        }
        var queue = new Queue<(string Currency, double Rate)>();
        // The start currency is marked seen up front so paths that loop back to it are never
        // expanded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { from };
        queue.Enqueue((from, 1));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!graph.TryGetValue(current.Currency, out var edges)) continue;
            foreach (var edge in edges)
            {
                // Each currency is reached once, by the path with the fewest hops; GBP→USD 1.25
                // then USD→JPY 150 gives GBP→JPY 187.5.
                if (!seen.Add(edge.To)) continue;
                var nextRate = current.Rate * edge.Rate;
                if (edge.To.Equals(to, StringComparison.OrdinalIgnoreCase)) { rate = nextRate; return true; }
                queue.Enqueue((edge.To, nextRate));
            }
        }
        rate = 0; return false;
    }
    private static void AddEdge(Dictionary<string, List<(string To, double Rate)>> graph, string from, string to, double rate)
    {
        if (!graph.TryGetValue(from, out var edges)) graph[from] = edges = [];
        // Only the first edge per ordered pair is kept, so a later quote for the same pair, or one
        // whose inverse was already added, is ignored.
        if (!edges.Any(x => x.To.Equals(to, StringComparison.OrdinalIgnoreCase))) edges.Add((to, rate));
    }
    private static string Normalize(string currency) => (currency ?? string.Empty).Trim().ToUpperInvariant();
}
