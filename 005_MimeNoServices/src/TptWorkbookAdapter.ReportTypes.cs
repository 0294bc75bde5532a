/*
 * Private types the adapter uses to find columns in a TPT report worksheet and to hold what it
 * reads. HeaderResolver maps logical field names to columns of a known header row, first by a
 * numeric code prefix in the header cell and then by the best alias match. It caches each answer
 * and can append a missing column. NativeHeader chooses a header row by scoring the first rows
 * against required names, then reads and writes columns by exact normalised header text.
 * TptReport, TptLine and TptDerivativeGroup are mutable holders: a report owns its lines, groups
 * and funds, and a group sums its lines' reporting market value.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private sealed partial record ContractPlan(
        string Id,
        string Type,
        DerivativeLeg Leg1,
        DerivativeLeg Leg2,
        List<TptLine> Lines,
        bool CarriesCollateral);

    /// <summary>
    /// Codes are compared exactly with a header cell's code prefix. Aliases are split into tokens
    /// and matched against the normalised header text, and are tried only when no code matches.
    /// </summary>
    private sealed record FieldDefinition(IReadOnlyList<string> Codes, IReadOnlyList<string> Aliases);

    /// <summary>
    /// Holds one header row and resolves field names to column numbers, caching results so repeated
    /// lookups for a field do not rescan the headers.
    /// </summary>
    private sealed class HeaderResolver
    {
        private readonly IXLWorksheet _sheet;
        private readonly int _headerRow;
        private readonly IReadOnlyDictionary<string, FieldDefinition> _definitions;
        /// <summary>
        /// Codes from every definition are collected here so that any coded column is kept out of
        /// alias matching.
        /// </summary>
        private readonly HashSet<string> _knownCodes;
        private readonly List<HeaderColumn> _columns = new();
        /// <summary>
        /// Null results are cached as well, so a field that could not be found is not searched for
        /// again. Require overwrites entries when it appends a column.
        /// </summary>
        private readonly Dictionary<string, int?> _cache = new(StringComparer.OrdinalIgnoreCase);

        public HeaderResolver(IXLWorksheet sheet, int headerRow, IReadOnlyDictionary<string, FieldDefinition> definitions)
        {
            _sheet = sheet;
            _headerRow = headerRow;
            _definitions = definitions;
            _knownCodes = definitions.Values.SelectMany(d => d.Codes).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The scan runs to the sheet's last used column, or column 1 on an empty sheet. Blank
            // header cells are skipped, so _columns holds only labelled columns, ordered left to
            // right.
            int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
            for (int column = 1; column <= lastColumn; column++)
            {
                string raw = Text(sheet.Cell(headerRow, column).Value);
                if (!string.IsNullOrWhiteSpace(raw))
                    _columns.Add(new HeaderColumn(column, raw, HeaderCode(raw), Normalise(raw)));
            }
        }

        public bool Has(string field) => Column(field).HasValue;

        public int? ColumnOf(string field) => Column(field);

        /// <summary>
        /// The column of the first of <paramref name="fields"/> the header holds. A missing one
        /// throws when <paramref name="mustExist"/>; otherwise it is added after the last header
        /// cell under the first of <paramref name="headers"/>.
        /// </summary>
        public int Require(bool mustExist, IReadOnlyList<string> fields, IReadOnlyList<string> headers)
        {
            // Fields are tried in the order given, and the first one that resolves wins.
            foreach (string field in fields)
                if (Column(field) is int found)
                    return found;
            if (mustExist)
                throw new InvalidDataException($"The TPT report has no column {headers[0]}.");

            // The new column goes just after the last used cell of the header row, or into column
            // 1 if the row is empty. Every field in fields is then cached to that column, so later
            // lookups return it even if no definition would match the written header text.
            int column = (_sheet.Row(_headerRow).LastCellUsed()?.Address.ColumnNumber ?? 0) + 1;
            _sheet.Cell(_headerRow, column).Value = headers[0];
            _columns.Add(new HeaderColumn(column, headers[0], HeaderCode(headers[0]), Normalise(headers[0])));
            foreach (string field in fields)
                _cache[field] = column;
            return column;
        }

        /// <summary>
        /// Returns null for an unresolved field or an empty cell. Otherwise it returns a DateTime,
        /// double or bool according to the cell's data type, and the text form of the value for any
        /// other type.
        /// </summary>
        public object? Get(int row, string field)
        {
            int? column = Column(field);
            if (!column.HasValue)
                return null;

            IXLCell cell = _sheet.Cell(row, column.Value);
            if (cell.IsEmpty())
                return null;
            if (cell.DataType == XLDataType.DateTime)
                return cell.GetDateTime();
            if (cell.DataType == XLDataType.Number)
                return cell.GetDouble();
            if (cell.DataType == XLDataType.Boolean)
                return cell.GetBoolean();
            return Text(cell.Value);
        }

        private int? Column(string field)
        {
            if (_cache.TryGetValue(field, out int? cached))
                return cached;
            // A field with no definition returns null without being cached.
            if (!_definitions.TryGetValue(field, out FieldDefinition? definition))
                return null;

            // Codes are tried in definition order. For each code, the leftmost column carrying it
            // wins, and the match is cached.
            foreach (string code in definition.Codes)
            {
                HeaderColumn? exact = _columns.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (exact is not null)
                    return _cache[field] = exact.Index;
            }

            (int Score, int Index)? best = null;
            // A column is a candidate when every alias token appears among its header tokens. The
            // score is alias tokens times 100 minus header tokens, so more matched tokens
            // dominate, then fewer extra words, then the leftmost column. For example, a two-token
            // alias scores 197 on a three-token header and 198 on an exact two-token header. The
            // best result is kept across all aliases.
            foreach (string alias in definition.Aliases)
            {
                HashSet<string> tokens = Normalise(alias)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (tokens.Count == 0)
                    continue;

                foreach (HeaderColumn column in _columns)
                {
                    // Columns carrying a code that belongs to another definition are not alias candidates.
                    if (column.Code.Length > 0 && _knownCodes.Contains(column.Code))
                        continue;

                    HashSet<string> semantic = column.Semantic
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    if (!tokens.IsSubsetOf(semantic))
                        continue;

                    int score = tokens.Count * 100 - semantic.Count;
                    if (best is null || score > best.Value.Score || score == best.Value.Score && column.Index < best.Value.Index)
                        best = (score, column.Index);
                }
            }

            // When no alias matched, null is cached and returned.
            return _cache[field] = best?.Index;
        }

        private static string HeaderCode(string raw)
        {
            // The code is one to four digits plus an optional letter, followed by one of _ - . ) :
            // with optional spaces around it. So "12a) Name" yields "12a", while "12 Name" yields
            // an empty code because no separator follows.
            Match match = Regex.Match(raw, @"^\s*(\d{1,4}[a-z]?)\s*[_\-.):]", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.ToLowerInvariant() : string.Empty;
        }
    }

    /// <summary>
    /// Index is the 1-based column number. Code is empty when the header has no prefix, and
    /// Semantic is the normalised header text.
    /// </summary>
    private sealed record HeaderColumn(int Index, string Raw, string Code, string Semantic);

    private sealed class NativeHeader
    {
        private readonly IXLWorksheet _sheet;
        /// <summary>
        /// Keys are normalised header text. When two headers normalise alike, the column further
        /// right overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, int> _columns = new(StringComparer.OrdinalIgnoreCase);

        public int Row { get; }

        private NativeHeader(IXLWorksheet sheet, int row)
        {
            _sheet = sheet;
            Row = row;
            int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
            for (int column = 1; column <= lastColumn; column++)
            {
                string raw = Text(sheet.Cell(row, column).Value);
                if (!string.IsNullOrWhiteSpace(raw))
                    _columns[Normalise(raw)] = column;
            }
        }

        public static NativeHeader Detect(IXLWorksheet sheet, params string[] required)
        {
            // At most the first 12 rows are examined. A row scores 100 for each required name it
            // holds plus its count of distinct non-blank values. Ties keep the earlier row because
            // only a strictly higher score replaces the current best. For example, three required
            // names found in a row of 20 values score 320.
            int lastRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 1, 12);
            (int Score, int Row)? best = null;
            for (int row = 1; row <= lastRow; row++)
            {
                HashSet<string> values = sheet.Row(row).CellsUsed()
                    .Select(c => Normalise(Text(c.Value)))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToHashSet();
                int score = required.Count(name => values.Contains(Normalise(name))) * 100 + values.Count;
                if (best is null || score > best.Value.Score)
                    best = (score, row);
            }

            // The chosen row must reach required.Length times 100 points, or the worksheet is
            // rejected.
            if (best is null || best.Value.Score < required.Length * 100)
                throw new InvalidDataException($"Worksheet '{sheet.Name}' does not contain the required header row: {string.Join(", ", required)}.");

            return new NativeHeader(sheet, best.Value.Row);
        }

        public void Ensure(string name)
        {
            if (Find(name).HasValue)
                return;

            // The column is appended after the rightmost known header column rather than the
            // sheet's last used column, and lands in column 1 if no header was found.
            int column = (_columns.Count == 0 ? 0 : _columns.Values.Max()) + 1;
            _sheet.Cell(Row, column).Value = name;
            _columns[Normalise(name)] = column;
        }

        /// <summary>
        /// Aliases are tried in order, and the first one present returns its column.
        /// </summary>
        public int? Find(params string[] aliases)
        {
            foreach (string alias in aliases)
            {
                if (_columns.TryGetValue(Normalise(alias), out int column))
                    return column;
            }

            return null;
        }

        /// <summary>
        /// Returns false without writing anything when no alias matches. The write itself goes
        /// through SetCell.
        /// </summary>
        public bool Set(int row, object value, params string[] aliases)
        {
            int? column = Find(aliases);
            if (!column.HasValue)
                return false;

            SetCell(_sheet.Cell(row, column.Value), value);
            return true;
        }
    }

    /// <summary>
    /// Mutable state for one parsed report. It defaults to GBP, today's date and the source version
    /// "Unknown" until set.
    /// </summary>
    private sealed class TptReport
    {
        public int HeaderRow { get; init; }
        public TptSourceLayout Layout { get; init; }
        public MimeNo.Models.Regime Regime { get; set; }
        public int FundReportCount { get; set; }
        public bool MessagesForwarded { get; set; }
        public string SourceSheet { get; init; } = string.Empty;
        public IReadOnlyList<(string Date, string Ccy, double Rate)> TemplateFxRates { get; set; } = Array.Empty<(string Date, string Ccy, double Rate)>();
        public HashSet<string> TemplateRateCurrencies { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Portfolio { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<TptLine> Lines { get; } = new();
        public List<TptDerivativeGroup> DerivativeGroups { get; } = new();
        public List<string> Warnings { get; } = new();
        public List<string> Notes { get; } = new();
        public string ReportingCurrency { get; set; } = "GBP";
        public DateTime ValuationDate { get; set; } = DateTime.Today;
        public string SourceVersion { get; set; } = "Unknown";
        public string SourcePath { get; set; } = string.Empty;
        public List<FundPlan> Funds { get; } = new();
    }

    /// <summary>
    /// One data row of the source sheet. Row is the source row number, and Label starts as "row N"
    /// from it.
    /// </summary>
    private sealed class TptLine
    {
        public TptLine(int row, string cic, char family, string category, Dictionary<string, object> values)
        {
            Row = row;
            Cic = cic;
            Family = family;
            Category = category;
            Values = values;
            Label = $"row {row}";
        }

        public List<string> Warnings { get; } = new();
        public List<string> Notes { get; } = new();
        public string Action { get; set; } = string.Empty;
        public string GroupKey { get; set; } = string.Empty;
        public string ModelId { get; set; } = string.Empty;
        public List<string> ExtraModelIds { get; } = new();
        public string FundId { get; set; } = string.Empty;
        public int Row { get; }
        public string Cic { get; }
        public char Family { get; }
        public string Category { get; }
        public Dictionary<string, object> Values { get; }
        public int? OutputRow { get; set; }
        public string Label { get; set; }
        public bool IsLookThrough { get; set; }
        public FundPlan? Fund { get; set; }
        public string? Type1PrivateEquity { get; set; }

        /// <summary>
        /// Returns null for a key absent from Values.
        /// </summary>
        public object? Get(string key) => Values.TryGetValue(key, out object? value) ? value : null;
    }

    private sealed partial class TptDerivativeGroup
    {
        public TptDerivativeGroup(string key, char family, List<TptLine> lines)
        {
            Key = key;
            Family = family;
            Lines = lines;
        }

        public List<string> Warnings { get; } = new();
        public List<string> Notes { get; } = new();
        public string Key { get; }
        public char Family { get; }
        public List<TptLine> Lines { get; }
        public TptLine? Owner { get; set; }
        public double SourceMarketExposureBase { get; set; }
        public double SourceDelta { get; set; }
        public double RawContractUnitExposureBase { get; set; }
        public double ModelContractUnitExposureBase { get; set; }

        /// <summary>
        /// Recomputed on each read by applying Number to each line's market_value_reporting value
        /// with 0 as its second argument, then summing.
        /// </summary>
        public double ReportingMtm => Lines.Sum(x => Number(x.Get("market_value_reporting"), 0d));
    }
}
