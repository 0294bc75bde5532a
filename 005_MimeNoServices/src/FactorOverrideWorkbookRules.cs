/*
 * Cleans factor override rows for the workbook and flags rows with no reason; both methods skip
 * rows whose key is blank or whose factor is not finite, and match keys trimmed and
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Services;
using Inputs = MimeNo.Models.CanadaFactorOverrideInput;

namespace MimeNo.Services;
internal static class FactorOverrideWorkbookRules
{
    internal static IReadOnlyList<Inputs> ForWorkbook(IEnumerable<Inputs>? overrides)
    {
        var keys = new List<string>();
        var last = new Dictionary<string, Inputs>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in overrides ?? Array.Empty<Inputs>())
        {
            if (string.IsNullOrWhiteSpace(row.FactorKey) || !double.IsFinite(row.Factor))
            {
                continue;
            }
            var key = row.FactorKey.Trim();
            // A key seen again keeps its first position; e.g. rows A=1, b=2, a=3 yield [a=3, b=2].
            if (!last.ContainsKey(key))
            {
                keys.Add(key);
            }
            last[key] = row;
        }
        // Last row per key wins, in the order the keys first appear.
        return keys.Select(k => last[k]).ToList();
    }

    /// <summary>
    /// Warns where an overriding factor carries no reason. An unexplained override is a finding,
    /// not an error.
    /// </summary>
    internal static void CheckReasons(WorkbookImportDiagnostics diagnostics, string tab,
        IEnumerable<Inputs>? overrides)
    {
        // Every valid row is judged, not just the one ForWorkbook keeps, so a superseded row
        // without a reason still counts.
        var bare = (overrides ?? Array.Empty<Inputs>())
            .Where(x => !string.IsNullOrWhiteSpace(x.FactorKey) && double.IsFinite(x.Factor)
                && string.IsNullOrWhiteSpace(x.Reason))
            .Select(x => x.FactorKey.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No warning is added when every valid row has a reason.
        if (bare.Count == 0)
        {
            return;
        }
        // At most ten keys are named; more add a trailing ellipsis.
        var keys = string.Join(", ", bare.Take(10)) + (bare.Count > 10 ? ", …" : "");
        diagnostics.Add(WorkbookIssueSeverity.Warning, tab, "Factor Overrides",
            $"Factor override(s) {keys} have no Reason: they are applied, and the results show them without one.",
            "Give the reason for each override in the Reason column; it is reported with the results.");
    }
}
