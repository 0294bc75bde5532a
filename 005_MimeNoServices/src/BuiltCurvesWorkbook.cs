/*
 * Writes the curves the Curve builder produced into an exchange workbook, and reads such a sheet
 * back so an input workbook's import can adopt its curves. On export, Write collects the rows,
 * Build lays out the BuiltCurves sheet (title, provenance block, a header row and one row per
 * curve across a shared tenor grid) and WriteHowToUse adds a second sheet of instructions. On
 * import, Sheets finds the exchange sheet by its name prefix or its A1 title, and Read locates the
 * header row by its column names rather than by position. Read then parses each row's rates and
 * dates and rejects bad or duplicate rows before Import hands the rows to
 * BuiltCurvesTab.ApplyAsSupplied and records notices. The A1 title written by Build and the one
 * Sheets looks for must stay identical, or pasted sheets with other names stop being found.
 */
using System.Data;
using System.Globalization;
using System.IO;
using ClosedXML;
using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Licensing;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The curves the Curve builder produces as one exchange sheet the import reads back: a single worksheet a whole
/// input workbook's import adopts as the run's supplied curves (S2Curves, ICSCurves, the BMA tab, RegimeCurves)
/// ahead of that workbook's own tables.
/// </summary>
public static class BuiltCurvesWorkbook
{
    /// <summary>
    /// Name of the second worksheet Build adds; it is public so other code can refer to the
    /// instructions sheet by the same name.
    /// </summary>
    public const string HowToUseSheet = "HowToUse";
    /// <summary>
    /// First row of the provenance block. Build writes four entries, so the block fills rows 5 to 8
    /// and leaves row 9 blank before HeaderRow; more than five entries would overwrite the header
    /// row.
    /// </summary>
    private const int ProvenanceRow = 5;
    /// <summary>
    /// Row of the column headers on the exported sheet. Read does not rely on this value: it
    /// searches the first 40 rows for the header names, so the rows above it may change.
    /// </summary>
    private const int HeaderRow = 10;

    /// <summary>
    /// Formats with the invariant culture so the timestamp digits do not depend on the machine's
    /// locale; the minute-resolution stamp means two exports of one run within the same minute get
    /// the same name.
    /// </summary>
    public static string FileName(string runName, DateTime now) =>
        string.Create(CultureInfo.InvariantCulture, $"{SafeName(runName)}_BuiltCurves_{now:yyyyMMdd_HHmm}.xlsx");

    private static string SafeName(string text)
    {
        // Treats null as empty and trims only the ends, then replaces each character the file
        // system rejects with an underscore; inner spaces are kept. For example, "a/b" becomes
        // "a_b", because '/' is invalid on every platform.
        string safe = new((text ?? string.Empty).Trim()
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        // A name that is empty after trimming falls back to "SCR", so the file name never starts
        // with an underscore and a bare suffix.
        return safe.Length > 0 ? safe : "SCR";
    }

    /// <summary>Writes the run's built curves to <paramref name="path"/>.</summary>
    public static BuiltCurvesExport Write(string path, RunModel run)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);

        // FromRun fills this list with the slots that built no curve; it is passed on so both the
        // error message and the HowToUse sheet can report them.
        List<string> skipped = [];
        IReadOnlyList<BuiltCurveRow> rows = BuiltCurvesTab.FromRun(run, skipped);

        return Write(path, rows, skipped);
    }

    /// <summary>Writes the rows to <paramref name="path"/>; <paramref name="skipped"/> are the slots that built no
    /// curve.</summary>
    public static BuiltCurvesExport Write(string path, IReadOnlyList<BuiltCurveRow> rows, IReadOnlyList<string> skipped)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(skipped);

        // An empty export is refused before any file is created, so an earlier file at the path is
        // not replaced by a sheet with no curves.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException(NothingToExport(skipped));
        }

        using XLWorkbook wb = Build(rows, skipped, DateTime.UtcNow);
        // The stamp is applied to the finished workbook, including HowToUse, and before saving, so
        // the saved file carries it; the using declaration disposes the workbook after SaveAs
        // returns.
        LicenceStamp.Apply(wb);
        wb.SaveAs(path);

        // The result repeats the row count, the per-regime summary lines that also appear in the
        // Curves provenance cell, and the skipped slots.
        return new BuiltCurvesExport(rows.Count, ByRegime(rows), skipped);
    }

    /// <summary>
    /// Public so callers can show the same message without writing; skipped entries are appended,
    /// separated by single spaces, only when there are any.
    /// </summary>
    public static string NothingToExport(IReadOnlyList<string> skipped) =>
        "There are no built curves to export: build them first (Load curve data…, or Build in a regime's section). A build "
        + "with errors is not exported (of a Solvency II or ICS build, only the curves it completed)."
        + (skipped.Count > 0 ? " " + string.Join(" ", skipped) : string.Empty);

    /// <summary>The "Curves" cell lines: each regime's curve count, in run order.</summary>
    private static List<string> ByRegime(IReadOnlyList<BuiltCurveRow> rows) =>
        CurveBuildInputs.Regimes
            .Where(r => rows.Any(x => x.Regime == r))
            .Select(r => $"{BuiltCurvesTab.RegimeLabel(r)} ({rows.Count(x => x.Regime == r)} curves: {string.Join(", ", Keys(rows, r))})")
            .ToList();

    /// <summary>
    /// Keys are trimmed and de-duplicated ignoring case, keeping the first spelling met, then
    /// sorted ordinally, so upper case sorts before lower case. Example for ByRegime: three rows of
    /// one regime keyed "usd", "EUR", "USD" give "3 curves: EUR, usd", because the count is of rows
    /// while the keys are distinct.
    /// </summary>
    private static IEnumerable<string> Keys(IEnumerable<BuiltCurveRow> rows, CurveBuildRegime regime) => rows
        .Where(x => x.Regime == regime).Select(x => x.Key.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(x => x, StringComparer.Ordinal);

    /// <summary>
    /// Takes the build time as a parameter instead of reading the clock, so tests can build an
    /// identical workbook; Write passes the current UTC time.
    /// </summary>
    internal static XLWorkbook Build(IReadOnlyList<BuiltCurveRow> rows, IReadOnlyList<string> skipped, DateTime builtUtc)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The BuiltCurves sheet is added first so it is the leftmost tab, ahead of the HowToUse
        // sheet added at the end.
        XLWorkbook wb = new();
        IXLWorksheet sheet = wb.AddWorksheet("BuiltCurves");

        // This exact title is the marker Sheets uses to recognise a pasted sheet under any tab
        // name, so its wording must not change on one side only.
        sheet.Cell(1, 1).Value = "SCR Calculator — curves from the Curve builder";
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;
        sheet.Cell(2, 1).Value =
            "Paste this whole sheet into an input workbook: select all (Ctrl+A), copy (Ctrl+C), add a sheet to the input "
            + "workbook, click its cell A1 and paste (Ctrl+V). Or right-click this tab, Move or Copy…, choose the input "
            + "workbook and tick Create a copy.";
        sheet.Cell(3, 1).Value =
            "At import its curves replace the supplied curves of the same keys (S2Curves, ICSCurves, the BMA tab, "
            + "RegimeCurves); the input workbook's own tables stay as they are. Delete the sheet to go back to them. "
            + "HowToUse says what to set first (Solvency II: the Regime setting).";
        // Only the two instruction rows are greyed; the title keeps the default colour.
        sheet.Range(2, 1, 3, 1).Style.Font.FontColor = XLColor.FromHtml("#404040");

        (string Key, string Value)[] provenance =
        [
            ("Built", builtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC"),
            ("Curves", string.Join("; ", ByRegime(rows))),
            ("Sources", string.Join("; ", rows.Select(r => r.Source).Distinct(StringComparer.Ordinal))),
            ("Release", RuntimeBuildIdentity.ImporterRelease)
        ];

        // Keys go in column A in bold and values in column B, from ProvenanceRow down, one row per
        // entry. Sources lists each distinct Source once, compared with case.
        for (int i = 0; i < provenance.Length; i++)
        {
            sheet.Cell(ProvenanceRow + i, 1).Value = provenance[i].Key;
            sheet.Cell(ProvenanceRow + i, 1).Style.Font.Bold = true;
            sheet.Cell(ProvenanceRow + i, 2).Value = provenance[i].Value;
        }

        // The tenor set is the union of every row's tenors, so each curve gets a column for every
        // tenor any curve uses, and tenors a curve lacks are left blank.
        List<double> tenors = CurveGrid.Tenors(rows.SelectMany(r => r.Points.Select(p => p.TenorYears)), false);
        // The key columns come first and the tenor columns after them. The fixed positions 1 to 9
        // written below must match BuiltCurvesTab.KeyHeaders, because the first tenor column is
        // derived from that list's count.
        List<string> headers = [.. BuiltCurvesTab.KeyHeaders, .. tenors.Select(CurveGrid.Header)];

        for (int col = 0; col < headers.Count; col++)
        {
            sheet.Cell(HeaderRow, col + 1).Value = headers[col];
        }

        // The fill covers only the header cells actually written, from column 1 to the last tenor
        // column.
        IXLRange headerRange = sheet.Range(HeaderRow, 1, HeaderRow, headers.Count);
        headerRange.Style.Fill.BackgroundColor = CurveDataWorkbooks.Blue;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Font.Bold = true;

        // One past the key columns. With nine key headers the first tenor lands in column 10.
        int firstTenorColumn = BuiltCurvesTab.KeyHeaders.Count + 1;
        int sheetRow = HeaderRow + 1;

        // Rows are written in the order given, with no sorting or de-duplication; Read later
        // rejects two rows that describe the same curve.
        foreach (BuiltCurveRow row in rows)
        {
            sheet.Cell(sheetRow, 1).Value = BuiltCurvesTab.RegimeLabel(row.Regime);
            sheet.Cell(sheetRow, 2).Value = row.Key;
            sheet.Cell(sheetRow, 3).Value = row.CurveType;
            sheet.Cell(sheetRow, 4).Value = row.Scenario;
            sheet.Cell(sheetRow, 5).Value = row.Bucket;
            sheet.Cell(sheetRow, 6).Value = row.CurveSet;
            sheet.Cell(sheetRow, 7).Value = row.Basis;
            // A missing AsOfDate leaves the cell empty, which Read returns as null. A present one
            // is written as a date value without its time, shown as yyyy-mm-dd.
            if (row.AsOfDate is { } asOf)
            {
                sheet.Cell(sheetRow, 8).Value = asOf.Date;
                sheet.Cell(sheetRow, 8).Style.DateFormat.Format = "yyyy-mm-dd";
            }

            sheet.Cell(sheetRow, 9).Value = row.Source;

            // Values is aligned index by index with tenors. Only double entries are written;
            // anything else leaves the cell blank, which Read treats as no point at that tenor.
            object[] values = CurveGrid.Values(tenors, row.Points.Select(p => (p.TenorYears, p.Rate)));
            for (int i = 0; i < values.Length; i++)
            {
                // Rates are stored as fractions such as 0.045. The percent format below changes
                // only how they display, and Read takes numeric cells as they are.
                if (values[i] is double v)
                {
                    sheet.Cell(sheetRow, firstTenorColumn + i).Value = v;
                }
            }

            sheetRow++;
        }

        // Skipped when there are no data rows or no tenors, because the range would otherwise end
        // before it starts.
        if (sheetRow > HeaderRow + 1 && tenors.Count > 0)
        {
            sheet.Range(HeaderRow + 1, firstTenorColumn, sheetRow - 1, firstTenorColumn + tenors.Count - 1).Style
                .NumberFormat.Format = "0.0000%";
        }

        // Column widths are cosmetic. The 9-wide tenor columns give a value such as 4.5000% room
        // to show.
        sheet.Column(1).Width = 14;
        sheet.Column(2).Width = 22;
        sheet.Column(3).Width = 24;
        sheet.Columns(4, 8).Width = 13;
        sheet.Column(9).Width = 40;
        for (int col = firstTenorColumn; col < firstTenorColumn + tenors.Count; col++)
        {
            sheet.Column(col).Width = 9;
        }

        // Freezes the rows down to the header and the first four columns, so Regime, Key,
        // CurveType and Scenario stay in view while scrolling.
        sheet.SheetView.FreezeRows(HeaderRow);
        sheet.SheetView.FreezeColumns(4);

        // HowToUse is written after the main sheet, so it becomes the second tab. SetTabActive
        // then makes the main sheet the one the file opens on.
        WriteHowToUse(wb, rows, skipped);
        sheet.SetTabActive();
        sheet.TabColor = XLColor.FromHtml("#7F7F7F");

        return wb;
    }

    /// <summary>
    /// Layout: the title in row 1, the steps from row 3, a blank row, then a header row, one row
    /// per regime that has curves, and an optional skipped note after another blank row.
    /// </summary>
    private static void WriteHowToUse(XLWorkbook workbook, IReadOnlyList<BuiltCurveRow> rows, IReadOnlyList<string> skipped)
    {
        IXLWorksheet sheet = workbook.AddWorksheet(HowToUseSheet);
        int row = 1;

        sheet.Cell(row, 1).Value = "Using the built curves in an input workbook";
        sheet.Cell(row, 1).Style.Font.Bold = true;
        sheet.Cell(row, 1).Style.Font.FontSize = 14;
        // Skipping two rows leaves a blank line between the title and the first step.
        row += 2;

        string[] steps =
        [
            "Open the input workbook (any of them: every regime, asset class and kind of liability reads its curves the "
            + "same way) and this workbook in Excel.",
            "On the BuiltCurves sheet of this workbook select all (Ctrl+A) and copy (Ctrl+C). In the input workbook add a "
            + "sheet (a sheet whose cell A1 says \"SCR Calculator — curves from the Curve builder\" is read whatever its "
            + "name; naming it BuiltCurves is clearest), click its cell A1 and paste (Ctrl+V). Or right-click the "
            + "BuiltCurves tab, Move or Copy…, choose the input workbook and tick Create a copy.",
            "Save the input workbook and open it in SCR Calculator. At import the pasted curves replace the supplied "
            + "curves of the same keys (the table below); the import review lists what was replaced, the run currencies "
            + "the sheet does not cover (they keep the workbook's curves) and anything to set first.",
            "To refresh: build again, export again and paste over the whole sheet (Ctrl+A on both). To go back to the "
            + "workbook's own curves, delete the sheet. An input workbook holds one such sheet."
        ];

        // Each step is numbered from 1 and gets a fixed 48-point row height, because wrapped text
        // does not resize rows on its own.
        for (int i = 0; i < steps.Length; i++)
        {
            sheet.Cell(row, 1).Value = $"Step {i + 1}";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).Value = steps[i];
            sheet.Cell(row, 2).Style.Alignment.WrapText = true;
            sheet.Row(row).Height = 48;
            row++;
        }

        // Leaves a blank row between the steps and the regime table.
        row++;

        string[] headers = ["Regime", "Curves", "Keys", "Replace in the input workbook", "Used for", "Before use"];

        for (int col = 0; col < headers.Length; col++)
        {
            sheet.Cell(row, col + 1).Value = headers[col];
        }

        IXLRange headerRange = sheet.Range(row, 1, row, headers.Length);
        headerRange.Style.Fill.BackgroundColor = CurveDataWorkbooks.Blue;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Font.Bold = true;
        row++;

        // Regimes follow CurveBuildInputs.Regimes, and only those with at least one row appear,
        // matching the order of the Curves provenance cell.
        foreach (CurveBuildRegime regime in CurveBuildInputs.Regimes.Where(g => rows.Any(r => r.Regime == g)))
        {
            sheet.Cell(row, 1).Value = BuiltCurvesTab.RegimeLabel(regime);
            // Counts rows, not distinct keys, so a key with several curve types or scenarios is
            // counted once per row.
            sheet.Cell(row, 2).Value = rows.Count(r => r.Regime == regime);
            sheet.Cell(row, 3).Value = string.Join(", ", Keys(rows, regime));
            sheet.Cell(row, 4).Value = BuiltCurvesTab.Replaces(regime);
            sheet.Cell(row, 5).Value = BuiltCurvesTab.UsedFor(regime);
            sheet.Cell(row, 6).Value = BeforeUse(regime, rows);
            sheet.Range(row, 1, row, headers.Length).Style.Alignment.WrapText = true;
            sheet.Range(row, 1, row, headers.Length).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            row++;
        }

        // The skipped note is added only when some slot built nothing, so a complete export has no
        // such row.
        if (skipped.Count > 0)
        {
            row++;
            sheet.Cell(row, 1).Value = "Not exported in full";
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).Value = string.Join(" ", skipped);
            sheet.Cell(row, 2).Style.Alignment.WrapText = true;
        }

        sheet.Column(1).Width = 16;
        sheet.Column(2).Width = 60;
        sheet.Column(3).Width = 28;
        sheet.Columns(4, 6).Width = 48;

        // Grid lines are hidden so the sheet reads as text rather than a data table.
        sheet.ShowGridLines = false;
    }

    /// <summary>
    /// Returns the regime-specific advice for the Before use column. For Solvency II it names every
    /// distinct Basis on that regime's rows, compared with case. Any regime without its own case
    /// gets the generic switch-on line.
    /// </summary>
    private static string BeforeUse(CurveBuildRegime regime, IReadOnlyList<BuiltCurveRow> rows) => regime switch
    {
        CurveBuildRegime.SolvencyII => "The curves are on the "
            + string.Join(", ", rows.Where(x => x.Regime == regime).Select(x => x.Basis).Distinct())
            + " basis: set the input workbook's Solvency II Regime setting to it (the example workbooks use UK). With "
            + "GenerateAlvirioInterestShocks = TRUE, Up and Down are generated from the pasted Base. The workbook's VA inputs "
            + "are not changed.",
        CurveBuildRegime.Ics =>
            "AsOfDate must be the workbook's valuation date. A CurveSet curve is used by the liabilities of that ICS "
            + "portfolio; a curve without CurveSet by every portfolio of its bucket.",
        CurveBuildRegime.Bermuda =>
            "With LiabilityDiscountCurve = StandardApproach (BMA settings) the liabilities use the StandardApproach curve.",
        CurveBuildRegime.Licat => "The regions follow the LICAT Regions section's currencies.",
        CurveBuildRegime.Lagic => "An entered IlliquidityPremium item wins over the Discount curve.",
        CurveBuildRegime.HkRbc => "Beyond the last liquid point the curves are Smith–Wilson extrapolations to the "
            + "G.N. 4006 UFR at the Sch. 4 Table 1 convergence point; the convergence criterion is a model assumption, so "
            + "compare the curves with those the IA publishes. Without AdverseUp and AdverseDown the engine derives the "
            + "r.47 stressed curves from RiskFree.",
        CurveBuildRegime.SgRbc =>
            "Only RiskFree is exported (MAS Notice 133 Appendix 3C: government bond spot rates to the last liquid point, "
            + "Smith–Wilson over the convergence period, the UFR beyond); the engine applies the Table 4E adjustments and "
            + "adds the IP or MA itself. Switch Singapore RBC 2 on to use the curves.",
        CurveBuildRegime.Sst =>
            "Only RiskFree is exported (FINMA SST: the zero rates at FINMA's input maturities less the credit risk "
            + "adjustment, Smith–Wilson with α 0.1 to the UFR). FINMA publishes the curves itself: compare them with the "
            + "published curves. Switch the Swiss SST on to use them.",
        CurveBuildRegime.Sam => "RiskFree (the nominal PA Government Bond Curve) and Real (the real curve) are exported "
            + "as annual-effective spot rates; the PA publishes the nominal curve NACA and the real curve NACC, so "
            + "convert published curves before comparing. The nominal UFR uses the EIOPA real rate on the SAM row "
            + "(blank: 1.25%, published in 2023): check it is the rate published in the year before the valuation year. "
            + "Switch South Africa SAM on to use the curves.",
        _ => "Switch the regime on to use its curves.",
    };

    /// <summary>Reads a workbook's curves sheet back into rows, for the importer.</summary>
    public static IReadOnlyList<BuiltCurveRow> Read(IXLWorksheet ws)
    {
        ArgumentNullException.ThrowIfNull(ws);

        // An empty sheet gives 0, so the header search range is empty and the missing-header error
        // below is raised.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        // Looks for the header row only in the first 40 used rows. The first row that contains
        // Regime, Key and CurveType, ignoring case and surrounding spaces, wins, so the title and
        // provenance rows above it are passed over.
        int headerRow = Enumerable.Range(1, Math.Min(40, lastRow)).FirstOrDefault(r =>
        {
            // Uses cached values, so a header produced by a formula counts only if the workbook
            // saved its result.
            HashSet<string> cells = ((IXLRangeBase)ws.Row(r)).CellsUsed().Select(c => TextOf(c.CachedValue).Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return cells.Contains("Regime") && cells.Contains("Key") && cells.Contains("CurveType");
        });

        if (headerRow == 0)
        {
            throw new InvalidDataException(
                $"{ws.Name} has no header row with Regime, Key and CurveType: paste the whole BuiltCurves sheet the Curve builder exports, from its cell A1.");
        }

        // Maps each header text to its column ignoring case. If a name appears twice, the leftmost
        // column is used.
        Dictionary<string, int> headers = ((IXLRangeBase)ws.Row(headerRow)).CellsUsed()
            .Where(c => TextOf(c.CachedValue).Trim().Length > 0)
            .GroupBy(c => TextOf(c.CachedValue).Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);

        // The tenor columns are found by their header text, so their order and position on the
        // sheet do not matter.
        List<(int Number, double Tenor)> tenorColumns = CurveGrid.Columns(headers, false);

        if (tenorColumns.Count == 0)
        {
            throw new InvalidDataException($"{ws.Name} has no tenor columns (1Y, 2Y, …).");
        }

        List<(int Row, BuiltCurveRow Curve)> parsed = [];

        // Every row below the header up to the last used row is read. Any blank row in between is
        // dropped by the check below.
        for (int row = headerRow + 1; row <= lastRow; row++)
        {
            string regime = Cell(row, "Regime");
            string key = Cell(row, "Key");

            List<BuiltCurveNode> points = [];

            foreach ((int number, double tenor) in tenorColumns)
            {
                IXLCell cell = ws.Cell(row, number);
                // A tenor cell counts as filled unless it is blank without a formula or holds only
                // whitespace text. A formula with no saved result therefore counts as filled, so
                // that Rate raises the paste-the-values error instead of silently dropping the
                // point.
                if (!((cell.CachedValue.IsBlank ? !cell.HasFormula : cell.CachedValue.IsText && cell.CachedValue.GetText().Trim().Length == 0)))
                {
                    points.Add(new(tenor, Rate(ws, cell, row, tenor)));
                }
            }

            // A row is dropped only when Regime, Key and every tenor are all empty. A row holding
            // only other columns, such as Source, is dropped as well.
            if (regime.Length == 0 && key.Length == 0 && points.Count == 0)
            {
                continue;
            }

            // An unknown or empty Regime on a row that has other content fails the whole read, and
            // the message lists every accepted label.
            CurveBuildRegime r = BuiltCurvesTab.ParseRegime(regime)
                ?? throw new InvalidDataException(
                    $"{ws.Name} row {row}: Regime '{regime}' is not {string.Join(", ", CurveBuildInputs.Regimes.Select(BuiltCurvesTab.RegimeLabel))}.");

            // Columns missing from the sheet read as empty strings through Cell, and AsOfDate is
            // null when there is no AsOfDate column, so only the three search headers are
            // required.
            BuiltCurveRow parsedRow = new()
            {
                Regime = r,
                Key = key,
                CurveType = Cell(row, "CurveType"),
                Scenario = Cell(row, "Scenario"),
                Bucket = Cell(row, "Bucket"),
                CurveSet = Cell(row, "CurveSet"),
                Basis = Cell(row, "Basis"),
                AsOfDate = headers.TryGetValue("AsOfDate", out int dc) ? Date(ws, ws.Cell(row, dc), row) : null,
                Source = Cell(row, "Source"),
                Points = points.OrderBy(p => p.TenorYears).ToList()
            };

            // Check returns an empty string for a valid row. Any other text stops the read and is
            // reported with the row number, regime and key.
            string problem = BuiltCurvesTab.Check(parsedRow);
            if (problem.Length > 0)
            {
                throw new InvalidDataException($"{ws.Name} row {row} ({BuiltCurvesTab.RegimeLabel(r)} {key}): {problem}.");
            }

            parsed.Add((row, parsedRow));
        }

        // Rows with the same Identity, compared ignoring case, count as one curve. Only the first
        // such group is reported, with all of its row numbers.
        System.Linq.IGrouping<string, (int Row, BuiltCurveRow Curve)>? duplicate = parsed
            .GroupBy(x => BuiltCurvesTab.Identity(x.Curve), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);

        if (duplicate != null)
        {
            throw new InvalidDataException(
                $"{ws.Name} rows {string.Join(" and ", duplicate.Select(x => x.Row.ToString(CultureInfo.InvariantCulture)))} are the same curve ({duplicate.Key}): keep one row per curve.");
        }

        // The rows come back in sheet order, each with its points sorted by tenor.
        return parsed.Select(x => x.Curve).ToList();

        // Reads a named column of a row as trimmed text. The dictionary lookup ignores case, so
        // the header's capitalisation does not matter.
        string Cell(int row, string header)
        {
            if (!headers.TryGetValue(header, out int number))
            {
                return string.Empty;
            }

            IXLCell cell = ws.Cell(row, number);
            XLCellValue value = cell.CachedValue;

            // An error value, or a formula that was never calculated and saved, is refused instead
            // of being read as an empty field.
            if (value.IsError || (cell.HasFormula && value.IsBlank))
            {
                throw new InvalidDataException($"{ws.Name} row {row}, {header}: a formula without a saved result (or an error); paste the values.");
            }

            return TextOf(value).Trim();
        }
    }

    /// <summary>
    /// Turns any cell value into text without regard to locale. Numbers use the round-trip format
    /// so no digits are lost, dates become yyyy-MM-dd, other kinds use their invariant text, and a
    /// blank gives an empty string.
    /// </summary>
    private static string TextOf(XLCellValue value) =>
        !value.IsBlank
            ? value.IsText ? value.GetText() :
              value.IsNumber ? value.GetNumber().ToString("R", CultureInfo.InvariantCulture) :
              value.IsDateTime ? value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) :
              value.ToString(CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Returns a rate as a fraction. Numeric cells are returned unchanged, so 0.045 stays 0.045,
    /// while text is parsed with the invariant culture, so a comma decimal separator is not
    /// accepted.
    /// </summary>
    private static double Rate(IXLWorksheet ws, IXLCell cell, int row, double tenor)
    {
        string place = $"{ws.Name} row {row}, {CurveGrid.Header(tenor)}";
        XLCellValue value = cell.CachedValue;

        // Same rule as for the text columns: an error, or a formula with no saved result, stops
        // the read with the cell's place.
        if (value.IsError || (cell.HasFormula && value.IsBlank))
        {
            throw new InvalidDataException(place + ": a formula without a saved result (or an error); paste the values.");
        }

        // Non-finite numbers fall through to the text path, where they fail the finite check and
        // raise the not-a-rate error.
        if (value.IsNumber && double.IsFinite(value.GetNumber()))
        {
            return value.GetNumber();
        }

        // A trailing % divides by 100, so "4.5%" gives 0.045, while "4.5" without the sign is
        // taken as 4.5, not as 4.5 percent.
        string text = TextOf(value).Trim();
        bool percent = text.EndsWith('%');
        string body = percent ? text[..^1].Trim() : text;

        return double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
            ? percent ? parsed / 100d : parsed
            : throw new InvalidDataException(place + ": '" + text + "' is not a rate (use 0.045 for 4.5%).");
    }

    /// <summary>
    /// Returns the date without its time of day, or null when the cell is empty or holds only
    /// whitespace.
    /// </summary>
    private static DateTime? Date(IXLWorksheet ws, IXLCell cell, int row)
    {
        XLCellValue value = cell.CachedValue;

        // The formula check comes before the blank check, so an uncalculated formula is an error
        // rather than a missing date.
        if (value.IsError || (cell.HasFormula && value.IsBlank))
        {
            throw new InvalidDataException($"{ws.Name} row {row}, AsOfDate: a formula without a saved result (or an error); paste the values.");
        }

        // Blank and whitespace-only text both mean no as-of date, matching what Build writes when
        // AsOfDate is null.
        if (value.IsBlank || (value.IsText && value.GetText().Trim().Length == 0))
        {
            return null;
        }

        string text = TextOf(value).Trim();

        // Text is tried against the listed patterns. Slash and dot forms are read day first, so
        // "03/04/2020"-style text means the 3rd day of the 4th month.
        if (value.IsText)
        {
            if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss",
                "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "dd-MM-yyyy"], CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
            {
                return parsed.Date;
            }
        }
        else if (WorkbookDateParser.TryRead(cell, value, out DateTime serial))
        {
            // Numeric and date cells go to WorkbookDateParser; only text cells use the patterns
            // above.
            return serial.Date;
        }

        // Reached when neither path yields a date; the message quotes the cell's text form.
        throw new InvalidDataException($"{ws.Name} row {row}: AsOfDate '{text}' is not a date (use yyyy-mm-dd).");
    }

    /// <summary>The worksheets of curves from the Curve builder in a workbook: every sheet named BuiltCurves…, or whose
    /// cell A1 the exporter wrote.</summary>
    public static IReadOnlyList<IXLWorksheet> Sheets(XLWorkbook workbook)
    {
        // Returns every matching sheet, not just the first, so Import can refuse a workbook that
        // holds more than one.
        ArgumentNullException.ThrowIfNull(workbook);

        // A sheet matches on a name beginning with BuiltCurves, ignoring case, or on the
        // exporter's title in A1, compared exactly after trimming. The second test lets a pasted
        // sheet keep any tab name.
        return workbook.Worksheets.Where(ws => ws.Name.StartsWith("BuiltCurves", StringComparison.OrdinalIgnoreCase)
            || TextOf(ws.Cell(1, 1).CachedValue).Trim().StartsWith("SCR Calculator — curves from the Curve builder", StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>Imports the sheet into the run: the pasted curves become the run's supplied curves of same-keyed
    /// slots.</summary>
    internal static void Import(XLWorkbook workbook, RunModel run)
    {
        // Does nothing when the workbook has no exchange sheet, so workbooks without one import
        // with their own curves unchanged.
        ArgumentNullException.ThrowIfNull(workbook);
        ArgumentNullException.ThrowIfNull(run);

        IReadOnlyList<IXLWorksheet> sheets = Sheets(workbook);
        if (sheets.Count == 0)
        {
            return;
        }

        // More than one exchange sheet is an error rather than a merge, because which curves
        // should win would be ambiguous.
        if (sheets.Count > 1)
        {
            throw new InvalidDataException(
                $"The workbook has {sheets.Count} sheets of curves from the Curve builder ({string.Join(", ", sheets.Select(s => s.Name))}): "
                + "keep the one to use and delete the others.");
        }

        IXLWorksheet sheet = sheets[0];
        // Read throws on any bad row, so the whole import fails rather than applying part of the
        // sheet.
        IReadOnlyList<BuiltCurveRow> rows = Read(sheet);

        // A sheet that parses to no curves changes nothing in the run and only leaves a warning.
        if (rows.Count == 0)
        {
            WorkbookImportNotices.Add(workbook, WorkbookIssueSeverity.Warning, sheet.Name, sheet.Name,
                $"{sheet.Name} has no curves: the workbook's own curves are used.",
                "Paste the whole BuiltCurves sheet the Curve builder exports, or delete this sheet.");
            return;
        }

        // ApplyAsSupplied writes the rows into the run and returns notes. Each note is recorded,
        // and a note without its own action gets a default telling the user how to return to the
        // workbook's curves.
        foreach (BuiltCurvesNote note in BuiltCurvesTab.ApplyAsSupplied(run, rows))
        {
            // a warning about a regime the run does not calculate is information: no slot of it receives the curve
            bool applies = note.IsWarning && CurveBuildWorkflow.IsRegimeOn(run, note.Regime);

            WorkbookImportNotices.Add(workbook,
                applies ? WorkbookIssueSeverity.Warning : WorkbookIssueSeverity.Information,
                sheet.Name, BuiltCurvesTab.RegimeLabel(note.Regime), note.Message,
                note.Action.Length > 0 ? note.Action
                : "No action is needed: these are now the run's supplied curves. Delete the " + sheet.Name
                + " sheet to use the workbook's own curves.");
        }

        // The checks below run once per regime present on the sheet, in CurveBuildInputs.Regimes
        // order.
        foreach (CurveBuildRegime regime in CurveBuildInputs.Regimes.Where(g => rows.Any(r => r.Regime == g)))
        {
            List<BuiltCurveRow> regimeRows = rows.Where(r => r.Regime == regime).ToList();
            bool on = CurveBuildWorkflow.IsRegimeOn(run, regime);

            if (!on)
            {
                WorkbookImportNotices.Add(workbook, WorkbookIssueSeverity.Information, sheet.Name,
                    BuiltCurvesTab.RegimeLabel(regime),
                    BuiltCurvesTab.RegimeLabel(regime) + " is not switched on by this workbook: its pasted curves are used if it is calculated (switched on here or by the default regimes).",
                    "No action is needed.");
            }

            // Collects the distinct as-of dates that differ from the valuation date, ignoring
            // time. Rows without AsOfDate never trigger this notice.
            List<DateTime> asOf = regimeRows.Where(r => r.AsOfDate is { } d && d.Date != run.ValuationDate.Date)
                .Select(r => r.AsOfDate!.Value.Date).Distinct().OrderBy(d => d).ToList();

            if (asOf.Count > 0)
            {
                WorkbookImportNotices.Add(workbook, on ? WorkbookIssueSeverity.Warning : WorkbookIssueSeverity.Information,
                    sheet.Name, BuiltCurvesTab.RegimeLabel(regime),
                    $"{BuiltCurvesTab.RegimeLabel(regime)}: the pasted curves are as of {string.Join(", ", asOf.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))}; this workbook's valuation date is {run.ValuationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.",
                    "Build the curves from market data of this valuation date and paste them again, or check that the dates are meant to differ.");
            }

            // For a regime that is off, the coverage check is skipped, because its run keys would
            // not be calculated.
            if (!on)
            {
                continue;
            }

            // Only rows that would serve the run count as covering a key. For Solvency II that
            // means Base-scenario rows whose Basis matches the run's regime, where Basis drops
            // punctuation so "U.K." reads as UK and a blank or unparsable Basis counts as UK.
            // LICAT keys go through RegimeCurveSet.NormalizeKey, and other keys are trimmed and
            // upper-cased.
            HashSet<string> covered = regimeRows.Where(r => regime != CurveBuildRegime.SolvencyII
                || (Basis(r) == run.Regime && r.Scenario.Trim().Equals("Base", StringComparison.OrdinalIgnoreCase)))
                .Select(r => regime == CurveBuildRegime.Licat
                    ? RegimeCurveSet.NormalizeKey("LICAT", r.Key)
                    : r.Key.Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // When no Solvency II row matches the run's basis and Base scenario, the missing-key
            // notice is not raised.
            if (regime == CurveBuildRegime.SolvencyII && covered.Count == 0)
            {
                continue;
            }

            // Keys the run holds positions in but the sheet does not cover keep the workbook's own
            // curves, and this is reported as information, not as a warning.
            List<string> missing = CurveBuildWorkflow.RunKeys(run, regime).Where(k => !covered.Contains(k)).ToList();
            if (missing.Count > 0)
            {
                WorkbookImportNotices.Add(workbook, WorkbookIssueSeverity.Information, sheet.Name,
                    BuiltCurvesTab.RegimeLabel(regime),
                    $"{BuiltCurvesTab.RegimeLabel(regime)}: no pasted curve for {string.Join(", ", missing)}, which this workbook holds "
                    + $"positions in; the workbook's own curves ({BuiltCurvesTab.SuppliedTable(regime)}) are used for {(missing.Count == 1 ? "it" : "them")}.",
                    regime == CurveBuildRegime.Licat
                        ? "To build them too, add the region's currency to the curve data workbook, build, export and paste again."
                        : "To build them too, add the currency to the curve data workbook, build, export and paste again.");
            }
        }
    }

    /// <summary>The basis a pasted row carries: its Basis cell, else UK.</summary>
    private static Regime Basis(BuiltCurveRow row) =>
        Enum.TryParse(new string(row.Basis.Where(char.IsLetterOrDigit).ToArray()), ignoreCase: true, out Regime parsed)
        && row.Basis.Trim().Length > 0
            ? parsed
            : Regime.UK;
}
