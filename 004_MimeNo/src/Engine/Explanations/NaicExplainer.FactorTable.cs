using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// NAIC RBC explanations for items and cells.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    // One row of a factor table: lower/upper bounds for the range tables, a single designation for the
    // fixed-factor tables, and the factor itself.
    private sealed record FactorRow(
        string Key,
        double Factor,
        string Schedule,
        string Line,
        string Category,
        string? Designation,
        string Source,
        string Note,
        string? Group,
        double? Lower,
        double? Upper);

    // The factor rows of one table, indexed by key and by range group.
    private sealed class FactorTable
    {
        /// <summary>
        /// Keys and group names compare ordinally without regard to case, so "A1" and "a1" name the
        /// same row.
        /// </summary>
        private readonly Dictionary<string, FactorRow> _rows = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<FactorRow>> _groups = new(StringComparer.OrdinalIgnoreCase);

        public FactorTable(NaicRbcFormulaType formula, int year, bool builtIn)
        {
            Formula = formula;
            Year = year;
            BuiltIn = builtIn;
        }

        public NaicRbcFormulaType Formula { get; }
        public int Year { get; }
        public bool BuiltIn { get; }

        public void Add(FactorRow row)
        {
            // Rows with a blank key are not stored at all, not even in their group.
            if (string.IsNullOrWhiteSpace(row.Key)) return;
            // Rows with the same key after trimming keep the first one added, and later duplicates
            // are dropped, but a duplicate can still join a range group below.
            _rows.TryAdd(row.Key.Trim(), row);
            if (string.IsNullOrWhiteSpace(row.Group)) return;
            if (!_groups.TryGetValue(row.Group.Trim(), out var bucket))
                _groups[row.Group.Trim()] = bucket = [];
            bucket.Add(row);
        }

        /// <summary>
        /// A blank or unknown key gives null rather than throwing.
        /// </summary>
        public FactorRow? Row(string key) =>
            string.IsNullOrWhiteSpace(key) || !_rows.TryGetValue(key.Trim(), out var row) ? null : row;

        /// <summary>The rows of a range group, ordered by lower bound.</summary>
        public IReadOnlyList<FactorRow> Group(string group) =>
            string.IsNullOrWhiteSpace(group) || !_groups.TryGetValue(group.Trim(), out var rows)
                ? []
                : rows.OrderBy(x => x.Lower ?? 0).ToList();
    }

    // The decoded diagnostics of one capital package.
    private sealed record CapitalKeys(
        string? Acl,
        string? TaxAcl,
        bool Published,
        RegulationReference ActionLevels,
        RegulationReference TotalAdjustedCapital,
        string? MclKey,
        string? RalKey,
        string? CalKey);
}
