/*
 * Suggests the closest known name to a mistyped one. Nearest filters distinct candidates by length
 * and compares them case-insensitively. It picks the candidate with the smallest edit distance
 * from Distance, which counts insertions, deletions, substitutions and adjacent swaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Services;

internal static class InputNameSuggestions
{
    internal static string Nearest(string name, IEnumerable<string> candidates)
    {
        var value = (name ?? string.Empty).Trim();
        if (value.Length == 0)
            return null;

        // Names of up to four characters allow one edit and longer names allow two. For example,
        // "Notinal" against "Notional" scores 1 and is accepted. Because the comparison is a
        // strict <, ties keep the alphabetically first candidate.
        int maxDistance = value.Length <= 4 ? 1 : 2;
        string best = null;
        int bestDistance = int.MaxValue;
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase)
                                            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(candidate) ||
                candidate.Equals(value, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(candidate.Length - value.Length) > maxDistance)
                continue;

            var distance = Distance(value.ToUpperInvariant(), candidate.ToUpperInvariant(), maxDistance);
            if (distance <= maxDistance && distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }
        return best;
    }

    internal static int Distance(string a, string b, int limit = int.MaxValue - 1)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++)
            d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++)
            d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int lowCost = int.MaxValue;
            for (int j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var value = Math.Min(
                    Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + cost);
                // An adjacent swap such as "ab" to "ba" costs one edit, not two.
                if (i > 1 && j > 1 &&
                    a[i - 1] == b[j - 2] &&
                    a[i - 2] == b[j - 1])
                    value = Math.Min(value, d[i - 2, j - 2] + 1);
                d[i, j] = value;
                lowCost = Math.Min(lowCost, value);
            }
            // Once every cell in a row exceeds limit, later rows cannot come back down to it, so
            // limit + 1 is returned early.
            if (lowCost > limit)
                return limit + 1;
        }
        return Math.Min(d[a.Length, b.Length], limit + 1);
    }
}
