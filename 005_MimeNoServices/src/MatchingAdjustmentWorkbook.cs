/*
 * Reads a fundamental-spread table from an Excel workbook with ClosedXML, and writes two kinds of
 * workbook: a spread template with a guide sheet, and the matching-adjustment report. Reading
 * finds the sheet, locates a header row by its Basis column, maps each header to its canonical
 * name through Canonical, checks every data row into a FundamentalSpreadRow, and sums up the
 * distinct Source values. Both writers lay out the spreads sheet in SpreadHeaders order, with
 * StyleHeader and SetNumber, which is the layout the reader expects. The report's result sheets go
 * through Table and Set, which format each cell by the type of its value.
 */
using ClosedXML.Excel;
using MimeNo.Engine.MatchingAdjustment;
using MimeNo.Licensing;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Reading inputs and writing results for the matching adjustment (MA) page.
/// The fundamental spreads the UK and EU regimes need (probability of default,
/// cost of downgrade, long-term average spread and the resulting fundamental
/// spread (FS), by currency, sector, credit-quality step and term) come in a
/// spreadsheet (<c>Load fundamental spreads</c>, starting from a template that
/// holds illustrative built-in rows). The portfolios, bonds and liabilities
/// use the same element nodes as the technical provisions, tagged
/// MA_Portfolio and MA_HighlyPredictable.
///
/// Nothing here changes the capital calculation: entering a portfolio's MA as
/// ALVIRIO_MatchingAdjustmentBp on the liabilities is a separate step.
/// </summary>
public static class MatchingAdjustmentWorkbook
{
    /// <summary>The sheet the spreads must be on (or the workbook's only
    /// sheet).</summary>
    public const string SpreadSheet = "MA Fundamental Spreads";

    /// <summary>
    /// Canonical column names, and the column order that WriteSpreadTemplate and WriteReport write
    /// (columns 1 to 10 in their loops). Canonical also matches headers against this list ignoring
    /// case, so "basis" is read as "Basis".
    /// </summary>
    public static readonly string[] SpreadHeaders =
    {
        "Basis", "Currency", "Sector", "CQS", "TermYears",
        "PD_bp", "CoD_bp", "LTAS_bp", "FS_bp", "Source",
    };

    /// <summary>Accepted spellings for the columns of this page.</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RuleSet"] = "Basis",
        ["Regime"] = "Basis",
        ["Ccy"] = "Currency",
        ["CreditQualityStep"] = "CQS",
        ["Term"] = "TermYears",
        ["Duration"] = "TermYears",
        ["DurationYears"] = "TermYears",
        ["PD"] = "PD_bp",
        ["ProbabilityOfDefaultBp"] = "PD_bp",
        ["CoD"] = "CoD_bp",
        ["CostOfDowngradeBp"] = "CoD_bp",
        ["LTAS"] = "LTAS_bp",
        ["LongTermAverageSpreadBp"] = "LTAS_bp",
        ["FS"] = "FS_bp",
        ["FundamentalSpreadBp"] = "FS_bp",
        ["Note"] = "Source",
        ["Notes"] = "Source",
    };

    /// <summary>
    /// Invariant culture for parsing numbers typed as text and for turning other values into
    /// strings, so a decimal point is read the same way whatever the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Each of these must be present after alias mapping, or ReadSpreadSheet throws before reading
    /// any row.
    /// </summary>
    private static readonly string[] RequiredHeaders = { "Basis", "Currency", "Sector", "CQS", "TermYears" };

    /// <summary>
    /// The sheet needs at least one of these columns; whether each row holds a value is checked row
    /// by row.
    /// </summary>
    private static readonly string[] FundamentalSpreadHeaders = { "PD_bp", "CoD_bp", "LTAS_bp", "FS_bp" };

    /// <summary>Reads the fundamental spreads from the workbook's sheet, by
    /// header, in any order. FS_bp may instead be left blank when the
    /// components are given. Returns the source given on the rows, or the
    /// file name when there is none.</summary>
    public static (List<FundamentalSpreadRow> Rows, string Source) ReadSpreads(string path)
    {
        // The workbook is disposed when the method ends, including when ReadSpreadSheet throws.
        using var workbook = new XLWorkbook(path);
        IXLWorksheet? sheet;
        // A sheet with the exact name is preferred; a workbook with one sheet is accepted whatever
        // that sheet is called; several sheets without that name is an error.
        if (workbook.TryGetWorksheet(SpreadSheet, out var exact))
            sheet = exact;
        else if (workbook.Worksheets.Count == 1)
            sheet = workbook.Worksheets.First();
        else
            throw new InvalidDataException($"The workbook has no sheet called \"{SpreadSheet}\".");
        var result = ReadSpreadSheet(sheet);
        // ReadSpreadSheet returns an empty list for an empty sheet or one with only blank rows;
        // here that case becomes an error.
        if (result.Rows.Count == 0)
            throw new InvalidDataException($"\"{sheet.Name}\" has no fundamental spreads.");
        // When no row names a source, the file name stands in, e.g. a path ending in "fs.xlsx"
        // gives "fs.xlsx".
        return (result.Rows, string.IsNullOrWhiteSpace(result.Source) ? Path.GetFileName(path) : result.Source);
    }

    /// <summary>
    /// Works on a sheet that is already open and does not check whether it is empty: an unused
    /// sheet gives an empty list and an empty source, and the caller decides whether that is an
    /// error. All other problems throw InvalidDataException naming the sheet and, for data, the
    /// row.
    /// </summary>
    public static (List<FundamentalSpreadRow> Rows, string Source) ReadSpreadSheet(IXLWorksheet sheet)
    {
        // LastRowUsed is null on an unused sheet, which becomes 0 here.
        var last = sheet.LastRowUsed()?.RowNumber() ?? 0;
        if (last == 0)
            return (new List<FundamentalSpreadRow>(), string.Empty);
        // Only the first ten rows are searched (fewer on a shorter sheet), for the first row with
        // a cell that maps to Basis, so a "Regime" or "RuleSet" header also works. Row numbers
        // start at 1, so FirstOrDefault's 0 means no header row was found.
        var headerRow = Enumerable.Range(1, Math.Min(10, last))
            .FirstOrDefault(r => sheet.Row(r).CellsUsed().Any(c => Canonical(c.GetString()) == "Basis"));
        if (headerRow == 0)
            throw new InvalidDataException($"{sheet.Name} needs a header row with Basis, Currency, Sector, CQS and TermYears.");
        // Maps each canonical header to its column number. If two cells map to the same name (e.g.
        // "PD" and "PD_bp"), the first cell of the group wins. Headers that are not recognised are
        // kept under their trimmed text and never looked up.
        var headers = sheet.Row(headerRow).CellsUsed()
            .Where(c => c.GetString().Trim().Length > 0)
            .GroupBy(c => Canonical(c.GetString()), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        var missing = RequiredHeaders.Where(h => !headers.ContainsKey(h)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException($"{sheet.Name} needs the column(s) {string.Join(", ", missing)}.");
        if (!FundamentalSpreadHeaders.Any(headers.ContainsKey))
            throw new InvalidDataException($"{sheet.Name} needs FS_bp, or PD_bp, CoD_bp and LTAS_bp to work the fundamental spread out from.");

        // Trimmed text of a column, or an empty string when the sheet lacks that column, so a
        // missing Source column reads as "".
        string Raw(IXLRow row, string header) => headers.TryGetValue(header, out var c) ? row.Cell(c).GetString().Trim() : string.Empty;
        // Null for a missing column or a blank cell. A numeric cell value is used as it is;
        // otherwise the text is parsed with NumberStyles.Any in the invariant culture, so "1,250"
        // reads as 1250. Text that does not parse, and infinite or NaN results, throw with the row
        // number and header.
        double? Opt(IXLRow row, string header)
        {
            if (!headers.TryGetValue(header, out var c)) return null;
            var cell = row.Cell(c);
            if (cell.IsEmpty() || string.IsNullOrWhiteSpace(cell.GetString())) return null;
            if (cell.TryGetValue<double>(out var d) && double.IsFinite(d)) return d;
            var text = cell.GetString().Trim();
            return double.TryParse(text, System.Globalization.NumberStyles.Any, Inv, out d) && double.IsFinite(d)
                ? d : throw new InvalidDataException($"{sheet.Name} row {row.RowNumber()}: {header} '{text}' is not a number.");
        }

        var rows = new List<FundamentalSpreadRow>();
        // Reads every row from just below the header to the last used row; gaps in between are
        // handled by the blank-row skip.
        for (var r = headerRow + 1; r <= last; r++)
        {
            var row = sheet.Row(r);
            var basis = Raw(row, "Basis");
            // Upper-cased before the check, so "gbp" is stored as "GBP"; only the length is
            // checked, not the characters.
            var currency = Raw(row, "Currency").ToUpperInvariant();
            // A row is skipped only when Basis and Currency are both blank; a row that fills only
            // other columns is passed over silently, while one that fills either of the two goes
            // on to be checked and may throw.
            if (basis.Length == 0 && currency.Length == 0) continue;
            // The stored Basis is the normalised value, not the text as typed; text that Normalize
            // does not accept throws.
            var b = MatchingAdjustmentBases.Normalize(basis)
                    ?? throw new InvalidDataException($"{sheet.Name} row {r}: Basis '{basis}' is not UK or EU.");
            if (currency.Length != 3)
                throw new InvalidDataException($"{sheet.Name} row {r}: Currency '{currency}' is not a three-letter code.");
            var sectorText = Raw(row, "Sector");
            var sector = MatchingAdjustmentSectors.Normalize(sectorText)
                         ?? throw new InvalidDataException($"{sheet.Name} row {r}: Sector '{sectorText}' is not Government, Financial or NonFinancial.");
            var cqs = Opt(row, "CQS");
            // CQS must lie within 1e-9 of a whole number from 0 to 6: 3.0000000001 is accepted and
            // stored as 3, 2.5 is refused, and a blank cell is refused because Opt returns null.
            if (cqs is null || cqs < 0 || cqs > 6 || Math.Abs(cqs.Value - Math.Round(cqs.Value)) > 1e-9)
                throw new InvalidDataException($"{sheet.Name} row {r}: CQS must be a whole number from 0 to 6.");
            var term = Opt(row, "TermYears");
            // Fractional terms are allowed; both ends, 0 and 150, are accepted.
            if (term is null || term < 0 || term > 150)
                throw new InvalidDataException($"{sheet.Name} row {r}: TermYears must be from 0 to 150.");
            var fs = new FundamentalSpreadRow
            {
                Basis = b,
                Currency = currency,
                Sector = sector,
                Cqs = (int)Math.Round(cqs.Value),
                TermYears = term.Value,
                ProbabilityOfDefaultBp = Opt(row, "PD_bp"),
                CostOfDowngradeBp = Opt(row, "CoD_bp"),
                LongTermAverageSpreadBp = Opt(row, "LTAS_bp"),
                FundamentalSpreadBp = Opt(row, "FS_bp"),
                Source = Raw(row, "Source"),
            };
            // This check refuses only a row with all four blank; a row with a single component and
            // no FS_bp passes it.
            if (fs.FundamentalSpreadBp is null && fs.ProbabilityOfDefaultBp is null
                && fs.CostOfDowngradeBp is null && fs.LongTermAverageSpreadBp is null)
                throw new InvalidDataException($"{sheet.Name} row {r}: enter FS_bp, or the components PD_bp, CoD_bp and LTAS_bp.");
            rows.Add(fs);
        }
        // Distinct non-empty sources, ignoring case. One gives itself; two or three are joined
        // with "; "; more than three gives the first three and "; …", e.g. A, B, C, D gives "A; B;
        // C; …". None gives an empty string, which ReadSpreads replaces with the file name.
        var sources = rows.Select(x => x.Source).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var source = sources.Count == 1 ? sources[0]
                     : sources.Count > 1 ? string.Join("; ", sources.Take(3)) + (sources.Count > 3 ? "; …" : string.Empty)
                     : string.Empty;
        return (rows, source);
    }

    /// <summary>
    /// Aliases are tried first, then a match against SpreadHeaders ignoring case, which returns the
    /// canonical spelling; anything else comes back trimmed but otherwise unchanged. Examples: "
    /// Ccy " gives "Currency", "fs_bp" gives "FS_bp", "Rating" stays "Rating".
    /// </summary>
    private static string Canonical(string header)
    {
        var trimmed = header.Trim();
        return Aliases.TryGetValue(trimmed, out var known)
               ? known
               : SpreadHeaders.FirstOrDefault(x => x.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>
    /// Writes the spreads sheet (with its column guide), a starting template for
    /// users bringing their own figures, holding the built-in illustrative rows
    /// when none are given.
    /// </summary>
    public static void WriteSpreadTemplate(string path, IReadOnlyList<FundamentalSpreadRow>? rows = null)
    {
        // A null list writes the built-in illustrative rows; an empty list writes the header row
        // only.
        rows ??= IllustrativeFundamentalSpreads.Rows();
        using var workbook = new XLWorkbook();
        var guide = workbook.Worksheets.Add("Guide");
        // Each string goes into its own row of column A, starting at row 1; the empty strings
        // leave blank rows between paragraphs.
        string[] text =
        {
            "Fundamental spreads for the matching adjustment",
            "",
            $"Put the published fundamental spreads on the sheet \"{SpreadSheet}\", one row per rule set, currency, sector, credit quality step (CQS) and term.",
            "Basis: UK (Solvency UK, the PRA's fundamental spreads) or EU (Solvency II, EIOPA's fundamental spreads).",
            "Sector: Government (central governments and central banks), Financial or NonFinancial.",
            "CQS: 0 (AAA) to 6 (CCC and below). TermYears: the term (duration) in years; terms in between are interpolated, terms outside are held flat.",
            "PD_bp, CoD_bp, LTAS_bp: the credit spreads for default and for downgrade and the long-term average spread, basis points.",
            "FS_bp: the published fundamental spread. Blank: worked out as the larger of PD + CoD and 30% (Government) or 35% (other) of LTAS.",
            "Source: where the figures come from, for example \"PRA technical information, 30 September 2026\".",
            "",
            "The rows supplied with SCR Calculator are not the PRA's or EIOPA's published figures: replace them with the published tables.",
            "The PRA and EIOPA publish the tables each month with their risk-free rate technical information.",
            "Open this workbook on the Matching adjustment page (Load fundamental spreads), or copy the sheet into the input workbook.",
        };
        for (var i = 0; i < text.Length; i++) guide.Cell(i + 1, 1).Value = text[i];
        guide.Cell(1, 1).Style.Font.Bold = true;
        guide.Cell(1, 1).Style.Font.FontSize = 14;
        guide.Column(1).Width = 140;

        // Uses the header names ReadSpreadSheet looks for, under the sheet name ReadSpreads
        // prefers, so a filled-in template can be loaded as it is.
        var sheet = workbook.Worksheets.Add(SpreadSheet);
        for (var c = 0; c < SpreadHeaders.Length; c++) sheet.Cell(1, c + 1).Value = SpreadHeaders[c];
        StyleHeader(sheet.Range(1, 1, 1, SpreadHeaders.Length));
        var r = 2;
        foreach (var row in rows)
        {
            sheet.Cell(r, 1).Value = row.Basis;
            sheet.Cell(r, 2).Value = row.Currency;
            sheet.Cell(r, 3).Value = row.Sector;
            sheet.Cell(r, 4).Value = row.Cqs;
            sheet.Cell(r, 5).Value = row.TermYears;
            // A null component leaves the cell blank, which Opt reads back as null, so a blank
            // FS_bp stays blank when the file is read again.
            SetNumber(sheet.Cell(r, 6), row.ProbabilityOfDefaultBp);
            SetNumber(sheet.Cell(r, 7), row.CostOfDowngradeBp);
            SetNumber(sheet.Cell(r, 8), row.LongTermAverageSpreadBp);
            SetNumber(sheet.Cell(r, 9), row.FundamentalSpreadBp);
            sheet.Cell(r, 10).Value = row.Source;
            r++;
        }
        sheet.SheetView.FreezeRows(1);
        // r ends one past the last written row (5 data rows give r = 7). Column widths are fitted
        // only to the first rows, at most 200, which caps the work on long tables.
        sheet.Columns(1, SpreadHeaders.Length).AdjustToContents(1, Math.Min(r, 200));
        // GetFullPath lets a relative path have a parent directory, which is created if it does
        // not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// A null value leaves the cell as it is rather than writing 0.
    /// </summary>
    private static void SetNumber(IXLCell cell, double? value)
    {
        if (value is not null) cell.Value = value.Value;
    }

    private static void StyleHeader(IXLRange range)
    {
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E78");
        range.Style.Font.FontColor = XLColor.White;
        range.Style.Font.Bold = true;
    }

    /// <summary>
    /// Writes the MA report: a summary (what was run, with what tables), one
    /// row per rule-set portfolio (its MA and its components, with its notes),
    /// one row per bond (both rule sets, every step shown), the fundamental
    /// spreads used, and the method as written down.
    /// </summary>
    public static void WriteReport(string path, MatchingAdjustmentReport report, IReadOnlyList<FundamentalSpreadRow> tableRows)
    {
        // Only the report is checked for null; tableRows is enumerated as given.
        ArgumentNullException.ThrowIfNull(report);
        using var workbook = new XLWorkbook();
        var ccy = report.ReportingCurrency;

        var summary = workbook.Worksheets.Add("Summary");
        // Labels go in column A and values in column B; a null value leaves B empty. The order of
        // these entries fixes the rows: the built-in flag is row 6 and the cap is row 7, which the
        // formats below rely on.
        var lines = new List<(string Label, object? Value)>
        {
            ("Matching adjustment analysis", null),
            ("Run", report.RunName),
            ("Valuation date", report.ValuationDate),
            ("Reporting currency", ccy),
            ("Fundamental spreads", report.TableSource),
            ("Built-in fundamental spreads", report.IllustrativeTable ? "Yes — not the PRA's or EIOPA's published figures" : "No"),
            ("UK cap on the benefit from highly predictable assets", report.HighlyPredictableBenefitCap),
            ("Bonds analysed", report.Bonds.Count),
            ("", null),
        };
        foreach (var p in report.Portfolios)
            lines.Add(($"{p.Basis} matching adjustment — {p.Portfolio} (bp)", p.MaBp is double ma ? Math.Round(ma, 2) : "Not available"));
        lines.Add(("", null));
        // Each note gets its own row labelled "Note", after the blank separator row.
        lines.AddRange(report.Notes.Select(n => ("Note", (object?)n)));
        for (var i = 0; i < lines.Count; i++)
        {
            summary.Cell(i + 1, 1).Value = lines[i].Label;
            Set(summary.Cell(i + 1, 2), lines[i].Value);
        }
        summary.Cell(1, 1).Style.Font.Bold = true;
        summary.Cell(1, 1).Style.Font.FontSize = 14;
        summary.Column(1).Width = 58;
        summary.Column(2).Width = 110;
        // Row 7 is the highly-predictable cap entry, so a fraction such as 0.1 shows as 10%.
        // Adding or removing entries above it moves this row.
        summary.Cell(7, 2).Style.NumberFormat.Format = "0%";
        // Row 6 is the built-in table entry, coloured only when the built-in table was used.
        if (report.IllustrativeTable) summary.Cell(6, 2).Style.Font.FontColor = XLColor.FromHtml("#C00000");

        // The portfolios, one row per rule set and portfolio.
        // The percentage columns: asset cover and the highly predictable share.
        Table(workbook, "Portfolios",
            new[]
            {
                "Rule set", "MA portfolio", "Liabilities", "Assets assigned", "Assets counted",
                $"Assets' value ({ccy})", $"Best estimate at risk-free ({ccy})", $"Best estimate with MA ({ccy})",
                $"MA benefit ({ccy})", "Asset cover", "Liability duration", "Asset duration",
                "Weighted spread (bp)", "Weighted fundamental spread (bp)", "MA before cap (bp)", "Highly predictable share",
                "Cap applied", "Matching adjustment (bp)", "ALVIRIO_MatchingAdjustmentBp today (bp)",
                "Single-rate check (bp)",
                "MA change in the spread risk scenario (bp)",
                $"Best estimate with MA in the spread risk scenario ({ccy})",
                $"Offset to the spread losses ({ccy})",
                "Notes",
            },
            report.Portfolios.Select(p => new object[]
            {
                p.Basis, p.Portfolio, p.LiabilityCount, p.AssetCount, p.IncludedAssetCount,
                p.IncludedAssetValue, p.BestEstimateAtRiskFree, p.BestEstimateWithMa, p.MaBenefit, p.AssetCover,
                p.LiabilityDuration, p.AssetDuration, p.WeightedSpreadBp, p.WeightedFundamentalSpreadBp, p.MaBeforeCapBp,
                p.HighlyPredictableShare, p.HighlyPredictableCapApplied ? "Yes" : "No",
                p.MaBp, p.SuppliedMaBp,
                p.SingleRateCheckBp,
                p.SpreadStressMaChangeBp, p.BestEstimateWithMaInSpreadStress, p.SpreadStressOffset,
                string.Join(" ", p.Notes),
            }),
            percentColumns: new[] { 10, 16 });

        // The bonds: one table; each row carries both rule sets' steps.
        string[] Steps(string b)
        {
            // Fourteen headers for each rule set. They must stay in the same order as the fourteen
            // values that Cells returns, or values land under the wrong headers.
            return new[]
            {
                 $"{b} spread over risk-free (bp)", $"{b} risk-free curve", $"{b} PD (bp)", $"{b} CoD (bp)", $"{b} LTAS (bp)",
                 $"{b} LTAS floor (bp)", $"{b} notch adjustment", $"{b} table FS (bp)", $"{b} HPCF addition (bp)", $"{b} cap (bp)", $"{b} cap applied",
                 $"{b} fundamental spread (bp)", $"{b} MA spread (bp)", $"{b} status",
            };
        }
        // The HPCF addition is shown only for UK results; for EU it is null, which leaves the cell
        // blank.
        object?[] Cells(MatchingAdjustmentBondResult x) =>
            new object?[]
            {
                x.SpreadBp, x.RiskFreeCurve, x.ProbabilityOfDefaultBp, x.CostOfDowngradeBp,
                x.LongTermAverageSpreadBp, x.FloorBp, x.NotchAdjustment, x.TableFundamentalSpreadBp,
                x.Basis == "UK" ? (object?)x.HpcfAdditionBp : null, x.CapBp, x.CapApplied ? "Yes" : "No",
                x.FundamentalSpreadBp, x.MaSpreadBp, x.Status,
            };

        // Fourteen fixed columns matching the fourteen leading values of each bond row below. The
        // sector and rating sources, and the spread duration, are taken from the UK result.
        string[] bondFixed =
        {
            "Asset ID", "Name", "Asset class", "MA portfolio", "Currency", "Sector", "Sector from", "Rating", "Rating from", "CQS",
            "Highly predictable", $"Market value ({ccy})", "Spread duration", "Term for the FS (years)",
        };
        // Columns are the 14 fixed ones, then 14 UK steps, 14 EU steps and Notes: 43 in all. No
        // percentage columns are passed, so doubles here get the thousands or two-decimal format.
        Table(workbook, "Bonds", bondFixed.Concat(Steps("UK")).Concat(Steps("EU")).Concat(new[] { "Notes" }).ToArray(),
            report.Bonds.Select(b => new object?[]
            {
                b.AssetId, b.Name, b.AssetClass, b.Portfolio, b.Currency, b.Sector, b.Uk.SectorSource, b.Rating, b.Uk.RatingSource, b.Cqs,
                b.HighlyPredictable ? "Yes" : "No", b.MarketValue, b.Uk.SpreadDuration, b.TermYears,
            }.Concat(Cells(b.Uk)).Concat(Cells(b.Eu)).Concat(new object?[] { b.Note }).ToArray()).ToList());

        // The spreads used (the table the run read, or the built-in one).
        var spreads = workbook.Worksheets.Add(SpreadSheet);
        // The same layout as the template's spreads sheet, without the column width fitting.
        for (var c = 0; c < SpreadHeaders.Length; c++) spreads.Cell(1, c + 1).Value = SpreadHeaders[c];
        StyleHeader(spreads.Range(1, 1, 1, SpreadHeaders.Length));
        var sr = 2;
        foreach (var row in tableRows)
        {
            spreads.Cell(sr, 1).Value = row.Basis;
            spreads.Cell(sr, 2).Value = row.Currency;
            spreads.Cell(sr, 3).Value = row.Sector;
            spreads.Cell(sr, 4).Value = row.Cqs;
            spreads.Cell(sr, 5).Value = row.TermYears;
            SetNumber(spreads.Cell(sr, 6), row.ProbabilityOfDefaultBp);
            SetNumber(spreads.Cell(sr, 7), row.CostOfDowngradeBp);
            SetNumber(spreads.Cell(sr, 8), row.LongTermAverageSpreadBp);
            SetNumber(spreads.Cell(sr, 9), row.FundamentalSpreadBp);
            spreads.Cell(sr, 10).Value = row.Source;
            sr++;
        }
        spreads.SheetView.FreezeRows(1);

        var method = workbook.Worksheets.Add("Method");
        // One line of the method text per row of column A, with only the title in bold.
        var methodLines = MethodText();
        for (var i = 0; i < methodLines.Length; i++) method.Cell(i + 1, 1).Value = methodLines[i];
        method.Cell(1, 1).Style.Font.Bold = true;
        method.Column(1).Width = 150;

        // The directory is created, then the licence stamp and translation are applied to the
        // finished workbook just before it is saved.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        LicenceStamp.Apply(workbook);
        WorkbookTranslator.Translate(workbook);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The method as written down, for the report's Method sheet.
    /// </summary>
    public static string[] MethodText() => new[]
    {
        "How the matching adjustment is worked out",
        "",
        "Spread: for each bond, the single spread over the basic risk-free curve (the rule set's RFR, no volatility adjustment) that discounts its projected cash flows to its market value.",
        "Fundamental spread (FS): read from the table for the bond's currency, sector and credit quality step at its duration: the larger of the spreads for default and downgrade and 30% (governments) or 35% (other assets) of the long-term average spread.",
        "UK rules (PRA Rulebook, Matching Adjustment Part, from 30 June 2024): the FS reflects the rating notch for CQS 1–5, by linear interpolation between CQS levels with the notches evenly spaced (the published CQS figure is taken to apply to the middle notch: AA, A, BBB, BB, B).",
        "UK rules: no cap for sub-investment-grade assets. An asset with highly predictable cash flows (MA_HighlyPredictable) adds the firm's FS addition (MA_HpcfAdditionBp), and their benefit is capped at 10% of the portfolio's total MA benefit.",
        "EU rules (Directive Art 77b–77c, Delegated Regulation Art 52–54): no notching; the MA of a sub-investment-grade asset may not exceed that of a CQS 3 asset of the same term and sector (approximated here as the CQS 3 long-term average spread less its FS); highly predictable cash flows are not eligible.",
        "MA spread of a bond: its spread less its FS (after the caps).",
        "Portfolio MA: the bonds' MA spreads weighted by market value × spread duration (each bond's share of the value effect of a spread change).",
        "Best estimate with the MA: the liabilities' valuation cash flows discounted at the risk-free curve plus the MA. Asset cover: the assets' value ÷ that best estimate.",
        "Single-rate check: the rules define the MA as the rate at which the liability cash flows are worth the assigned assets less the rate at which they are worth the risk-free best estimate, without the FS. It is close to the portfolio MA when the assets' cash flows match the liabilities'.",
        "Spread risk scenario (Delegated Regulation Art 181, PRA SCR Standard Formula 3D.25): each asset's spread rises by its spread stress factor ÷ its spread duration, and its FS by a share of that increase (45%, 50%, 60% and 75% for CQS 0 to 3; 100% for CQS 4 to 6, unrated assets and qualifying infrastructure). The MA rises by the rest, weighted by market value × spread duration (UK: the highly predictable assets' part capped; EU: those assets excluded). The fall of the best estimate with the MA offsets the spread losses in the Solvency II spread charge, for the liabilities' ALVIRIO_MatchingAdjustmentBp.",
        "Credit-spread scenarios: the MA of a portfolio moves with its assets' spread moves, the FS unchanged (scalar MatchingAdjustmentInScenarios = 0 keeps it as entered). Interest-rate stresses keep the MA, a spread over the stressed risk-free curve.",
        "",
        "Simplifications: the MA on this page is worked out in the base scenario; eligibility (fixed cash flows, matching tests, the PRA's or the supervisor's approval) follows the MA_Portfolio assignment; the sub-investment-grade cap uses long-term averages.",
        "The figures are not used in the capital calculation until \"Use the UK MA\" or \"Use the EU MA\" on the page enters a portfolio's MA as ALVIRIO_MatchingAdjustmentBp of its liabilities.",
    };

    /// <summary>A result table: header row, frozen, number formats by value
    /// (percentage columns by 1-based index).</summary>
    private static void Table(XLWorkbook workbook, string name, string[] headers, IEnumerable<object?[]> rows, params int[] percentColumns)
    {
        // Headers go in row 1 and data from row 2. Each cell's format follows its runtime type: a
        // double in a listed percentage column gets 0.0%, a double of 1000 or more in size gets
        // #,##0, and any other double gets 0.00. For example, 0.953 in column 10 shows 95.3%,
        // 1234.5 shows 1,235 and 12.3 shows 12.30. Integers and text keep the default format.
        var sheet = workbook.Worksheets.Add(name);
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        StyleHeader(sheet.Range(1, 1, 1, headers.Length));
        var r = 2;
        foreach (var values in rows)
        {
            for (var c = 0; c < values.Length; c++)
            {
                Set(sheet.Cell(r, c + 1), values[c]);
                if (values[c] is double && percentColumns.Contains(c + 1))
                    sheet.Cell(r, c + 1).Style.NumberFormat.Format = "0.0%";
                else if (values[c] is double d && Math.Abs(d) >= 1000)
                    sheet.Cell(r, c + 1).Style.NumberFormat.Format = "#,##0";
                else if (values[c] is double)
                    sheet.Cell(r, c + 1).Style.NumberFormat.Format = "0.00";
            }
            r++;
        }
        sheet.SheetView.FreezeRows(1);
        // Widths are fitted to at most the first 300 rows and kept between 8 and 60.
        sheet.Columns(1, headers.Length).AdjustToContents(1, Math.Min(r, 300), 8, 60);
    }

    /// <summary>
    /// Null values, and doubles that are NaN or infinite, leave the cell empty. Finite doubles and
    /// integers are written as numbers, dates with a yyyy-mm-dd format, and booleans as "Yes" or
    /// "No". Any other value is written as its invariant-culture string, so a decimal 1.5 becomes
    /// "1.5".
    /// </summary>
    private static void Set(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null: break;
            case double d when double.IsFinite(d): cell.Value = d; break;
            case double: break;
            case int i: cell.Value = i; break;
            case DateTime dt: cell.Value = dt; cell.Style.DateFormat.Format = "yyyy-mm-dd"; break;
            case bool b: cell.Value = b ? "Yes" : "No"; break;
            default: cell.Value = Convert.ToString(value, Inv) ?? string.Empty; break;
        }
    }
}
