/*
 * Validates the Curves and FXRates sheets of a ClosedXML workbook and records problems in a
 * WorkbookImportDiagnostics. It also holds lookup tables and small helpers that the other checks
 * share. Each check first looks up its sheet and the columns it needs by header text, matched
 * after trimming and ignoring case, and returns without adding anything if they are absent. Rows
 * are then scanned below the header row, and problems are reported as Error or Warning entries.
 * Each entry carries a sheet name, a location, a message and a suggested remedy.
 */
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    private static readonly string[] RequiredSheets =
    {
        "Settings",
        "FXRates",
        "RatingMappings",
        "Assets",
        "Liabilities",
        "Curves",
        "InflationIndexData",
        "InflationCurves",
        "ScalarParameters",
        "OtherScrInputs",
        "KeyRateBuckets"
    };

    /// <summary>
    /// Looked up ignoring case, so "workbooklayoutmode" matches "WorkbookLayoutMode".
    /// </summary>
    private static readonly HashSet<string> RepeatableLegacyLayoutMetadata = new(StringComparer.OrdinalIgnoreCase)
    {
        "WorkbookLayoutVersion",
        "WorkbookLayoutMode",
        "WorkbookPreparedOn"
    };

    internal static readonly DateTime EuReformEffectiveDate = new(2027, 1, 30);

    private static readonly (string Module, string Group, string Item, string Field, double Value, string Source)[]
        RegulatoryParameterValues =
        {
            ("Counterparty", "PD Mapping", "CQS 5", "PD", 0.042, "Art 199(2) as amended by Regulation 2019/981"),
            ("Counterparty", "PD Mapping", "CQS 6", "PD", 0.042, "Art 199(2) as amended by Regulation 2019/981"),
            ("Counterparty", "PD Mapping", "CQS 9", "PD", 0.042, "Art 199(2) as amended by Regulation 2019/981 (unrated treated as CQS 6)"),
            ("Life", "Correlation", "Longevity|Revision", "Correlation", 0.25, "Art 136 / Annex IV"),
            ("Life", "Correlation", "Lapse|Catastrophe", "Correlation", 0.25, "Art 136 / Annex IV"),
            ("Health", "Correlation", "NSLT|Cat", "Correlation", 0.25, "Art 144")
        };

    /// <summary>
    /// Looked up ignoring case, like the metadata set above.
    /// </summary>
    private static readonly HashSet<string> SolvencyIiOnlySheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "ScalarParameters", "OtherScrInputs"
    };

    /// <summary>
    /// The Settings keys that switch on a regime of the ICS family, as the Settings checks read them.
    /// </summary>
    private static readonly string[] IcsFamilySwitches =
    {
        "CalculateInsuranceCapitalStandard",
        "CalculateJapanESR",
        "CalculateESR",
        "CalculateKICS",
        "CalculateKoreaKICS",
        "CalculateTWICS",
        "CalculateTaiwanICS"
    };

    /// <summary>
    /// Seven column names, in the order listed here.
    /// </summary>
    private static readonly string[] IcsCurveHeaders =
    {
        "Currency", "CurveType", "Bucket", "TenorYears", "Rate", "Source", "AsOfDate"
    };
    private static readonly string[] RegionHeader = { "Region" };
    private static readonly string[] SourceNoteHeaders = { "Source", "Note" };
    private static readonly string[] ScopeHeader = { "Scope" };
    private static readonly string[] CompleteSourceNoteHeaders = { "IsComplete", "Source", "Note" };

    /// <summary>
    /// Checks that Curves has the wide layout, with four key columns and one column per annual
    /// tenor, and that each fully keyed row holds a valid rate in every tenor.
    /// </summary>
    private static void CheckCurveContract(XLWorkbook workbook,
        WorkbookImportDiagnostics diagnostics)
    {
        if (!workbook.TryGetWorksheet("Curves", out var curves))
            return;

        // Headers come from row 1 only, unlike HeaderMap, which searches for an anchor row. A
        // repeated header keeps the column of the first cell found.
        var headers = curves.Row(1).CellsUsed()
            .Where(cell => !string.IsNullOrWhiteSpace(cell.GetString()))
            .GroupBy(cell => cell.GetString().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Address.ColumnNumber,
                StringComparer.OrdinalIgnoreCase);

        // Without all four key columns there is no way to label a row, so nothing is reported.
        if (new[] { "Regime", "Currency", "CurveType", "Scenario" }
            .Any(key => !headers.ContainsKey(key)))
            return;

        // If 1Y to 20Y are missing, the message lists 1Y to 12Y and then " ...".
        var missing = Enumerable.Range(1, 150)
            .Select(tenor => $"{tenor}Y")
            .Where(label => !headers.ContainsKey(label))
            .ToList();
        if (missing.Count > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Curves",
                "Headers",
                $"The Curves sheet needs annual tenor columns 1Y through " +
                $"150Y; missing " +
                $"{string.Join(", ", missing.Take(12))}{(missing.Count > 12 ? " ..." : string.Empty)}.",
                "Restore the complete 1Y-150Y curve matrix before importing.");
            // Returning here is required, because the loop below indexes headers with every tenor
            // label and would throw KeyNotFoundException on a missing one.
            return;
        }

        var invalidRates = new List<(string Address, string RowLabel, string TenorLabel)>();
        // Row 1 is the header row, so scanning starts at row 2.
        var activeCurveRows = curves.RowsUsed()
            .Where(row => row.RowNumber() > 1);
        foreach (var row in activeCurveRows)
        {
            var regime = row.Cell(headers["Regime"]).GetString().Trim();
            var currency = row.Cell(headers["Currency"]).GetString().Trim().ToUpperInvariant();
            var curveType = row.Cell(headers["CurveType"]).GetString().Trim();
            var scenario = row.Cell(headers["Scenario"]).GetString().Trim();
            // Rows with all four keys blank are spacing and are skipped.
            if (string.IsNullOrWhiteSpace(regime) &&
                string.IsNullOrWhiteSpace(currency) &&
                string.IsNullOrWhiteSpace(curveType) &&
                string.IsNullOrWhiteSpace(scenario))
                continue;
            // A row missing some of its keys is also skipped, so only fully keyed rows have their
            // rates checked.
            if (string.IsNullOrWhiteSpace(regime) ||
                string.IsNullOrWhiteSpace(currency) ||
                string.IsNullOrWhiteSpace(curveType) ||
                string.IsNullOrWhiteSpace(scenario))
                continue;

            for (var tenor = 1; tenor <= 150; tenor++)
            {
                var cell = row.Cell(headers[$"{tenor}Y"]);
                // Any tenor cell that fails TryReadFiniteNumber is recorded with its address and a
                // label built from the row's keys.
                if (!TryReadFiniteNumber(cell, out _))
                {
                    invalidRates.Add((
                        cell.Address.ToString() ?? string.Empty,
                        $"{regime}/{currency}/{curveType}/{scenario}",
                        $"{tenor}Y"));
                    // At most 20 problems are collected across the whole sheet. A row with 25 bad
                    // tenors fills the cap, and later rows are never read.
                    if (invalidRates.Count >= 20) break;
                }
            }
            if (invalidRates.Count >= 20) break;
        }

        foreach (var issue in invalidRates)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Curves",
                issue.Address,
                $"Missing/non-numeric curve rate for {issue.RowLabel}/{issue.TenorLabel}.",
                "Enter a finite numeric rate in the named tenor cell; compact curve sheets are converted to this layout before import.");
        }
    }

    /// <summary>
    /// Checks that each FX row that has a source currency also has a strictly positive, finite
    /// rate.
    /// </summary>
    private static void CheckFxRates(XLWorkbook workbook,
        WorkbookImportDiagnostics diagnostics)
    {
        if (!workbook.TryGetWorksheet("FXRates", out var sheet))
            return;

        // Anchoring on "FromCurrency" lets the header sit below title rows. "Rate" must appear in
        // that same row.
        var headers = HeaderMap(sheet, new[] { "FromCurrency" },
            out var headerRowNumber);
        if (!headers.TryGetValue("FromCurrency", out var from) ||
            !headers.TryGetValue("Rate", out var rate))
            return;

        var invalid = new List<int>();
        var activeRateRows = sheet.RowsUsed().Where(r => r.RowNumber() > headerRowNumber);
        foreach (var row in activeRateRows)
        {
            if (string.IsNullOrWhiteSpace(row.Cell(from).GetString()))
                continue;
            // Zero, -1.2, "n/a" or an empty cell all mark the row as invalid.
            if (!row.Cell(rate).TryGetValue<double>(out var value) || !double.IsFinite(value) || value <= 0)
                invalid.Add(row.RowNumber());
        }

        if (invalid.Count > 0)
        {
            // All bad rows are reported in one error. The count covers every bad row, but
            // CompactRows lists at most 25 row numbers.
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "FXRates",
                CompactRows(invalid),
                $"{invalid.Count} FX rate row{Plural(invalid.Count)} is non-numeric, zero or negative.",
                "Enter a strictly positive numeric conversion rate.");
        }
    }

    /// <summary>
    /// Warns once for each ID that appears more than once, up to 20 IDs.
    /// </summary>
    private static void CheckDuplicateModelIds(WorkbookImportDiagnostics diagnostics,
        string sheet, IEnumerable<string> ids)
    {
        // IDs are trimmed and compared ignoring case, so "A1" and " a1 " count as duplicates.
        // Blank IDs are ignored.
        var duplicates = ids.Where(id => !string.IsNullOrWhiteSpace(id))
            .GroupBy(id => id.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Take(20)
            .ToList();
        foreach (var duplicate in duplicates)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                sheet,
                duplicate.Key,
                $"The imported model contains {duplicate.Count()} records with this ID.",
                "Assign a unique ID to each logical record.");
        }
    }

    /// <summary>
    /// Tries the main name first, then the alias if one is given.
    /// </summary>
    private static bool TryResolveWorksheet(XLWorkbook workbook, string sheetName,
        string? alias, out IXLWorksheet worksheet)
    {
        if (workbook.TryGetWorksheet(sheetName, out worksheet))
            return true;
        if (!string.IsNullOrWhiteSpace(alias) &&
            workbook.TryGetWorksheet(alias, out worksheet))
            return true;
        // Set to null only to satisfy the out parameter. Callers must check the return value
        // before using worksheet.
        worksheet = null!;
        return false;
    }

    /// <summary>
    /// Uses the first used row that contains any anchor text, after trimming and ignoring case, as
    /// the header row. If no row matches, row 1 is used and headerRowNumber is 1. The result maps
    /// each trimmed header to its column, and a repeated header keeps the first cell found.
    /// </summary>
    private static Dictionary<string, int> HeaderMap(IXLWorksheet worksheet,
        IReadOnlyList<string> anchorHeaders, out int headerRowNumber)
    {
        var headerRow = worksheet.RowsUsed().FirstOrDefault(row =>
            anchorHeaders.Any(anchor => row.CellsUsed().Any(cell =>
                cell.GetString().Trim().Equals(anchor,
                    StringComparison.OrdinalIgnoreCase))));
        headerRowNumber = headerRow?.RowNumber() ?? 1;
        return (headerRow ?? worksheet.Row(1)).CellsUsed()
            .Where(cell => !string.IsNullOrWhiteSpace(cell.GetString()))
            .GroupBy(cell => cell.GetString().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Address.ColumnNumber,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only cells without formulas count, so text produced by a formula never marks a row.
    /// </summary>
    private static bool IsExplicitInactiveExampleRow(IXLRow row)
    {
        var nonFormulaText = string.Join(" | ", row.CellsUsed()
            .Where(cell => !cell.HasFormula)
            .Select(cell => cell.GetString().Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value)));

        if (string.IsNullOrWhiteSpace(nonFormulaText))
            return false;

        // These are substring tests, so a cell reading "Counterexample" also counts as EXAMPLE.
        var markedAsExample = nonFormulaText.Contains("EXAMPLE", StringComparison.OrdinalIgnoreCase);
        var markedInactive = nonFormulaText.Contains("INACTIVE", StringComparison.OrdinalIgnoreCase) ||
                             nonFormulaText.Contains("IGNORED", StringComparison.OrdinalIgnoreCase);
        var markedPlaceholder = nonFormulaText.Contains("PLACEHOLDER", StringComparison.OrdinalIgnoreCase) ||
                                nonFormulaText.Contains("_HERE", StringComparison.OrdinalIgnoreCase) ||
                                nonFormulaText.Contains("ID HERE", StringComparison.OrdinalIgnoreCase);

        // "EXAMPLE | ASSET_ID_HERE" gives true, but "EXAMPLE" alone gives false, because both a
        // marker and an inactive or placeholder word are required.
        return markedAsExample && (markedInactive || markedPlaceholder);
    }

    /// <summary>
    /// Accepts null entries. " eur" becomes "EUR", blank values are dropped, and the set removes
    /// repeats.
    /// </summary>
    private static void AddCurrencies(HashSet<string> target, IEnumerable<string> currencies)
    {
        foreach (var raw in currencies)
        {
            var normalised = (raw ?? string.Empty).Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(normalised))
                target.Add(normalised);
        }
    }

    /// <summary>
    /// {7, 3, 7} gives "rows 3, 7", {5} gives "row 5", and an empty input gives an empty string.
    /// Only the 25 lowest distinct rows are listed.
    /// </summary>
    private static string CompactRows(IEnumerable<int> rows)
    {
        var ordered = rows.Distinct().OrderBy(x => x).Take(25).ToList();
        if (ordered.Count == 0)
            return string.Empty;
        return $"row{(ordered.Count == 1 ? " " : "s ")}{string.Join(", ", ordered)}";
    }

    /// <summary>
    /// Returns "s" for every value except 1, including 0.
    /// </summary>
    private static string Plural(int value) => value == 1 ? string.Empty : "s";
}
