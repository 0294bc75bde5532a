/*
 * Builds each calculation worksheet with ClosedXML and a Checks sheet that puts the Excel formulas
 * beside the application's values. The top of each calculation sheet is a summary that links to
 * every block of workings and shows its result. Write creates the sheet frame through CreateSheet
 * and hands the body to SectionWriter. SectionWriter reserves rows for the summary, writes each
 * block's steps and tables while recording the row of every step key, and then fills the cells
 * whose formulas needed rows not yet known. It writes the summary last, because the summary's
 * links and formulas point down at those rows. A step becomes an Excel formula over the B-column
 * cells of the steps it uses when those rows already exist; otherwise it becomes a blue input
 * value. The recorded rows, tables, checks, dropdowns and agreement cells go back to the caller in
 * the returned ExplanationSheet and to the live registry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Lays an item's calculation out on one sheet: a summary on top that lists every block of
/// workings with its result and links to the block, and below it the workings themselves,
/// one block after another.
///
/// The registry is given the sheet name and the rows of every step and live table written here.
/// </summary>
internal static class ExplanationSheetWriter
{
    /// <summary>
    /// Names of the workbook's fixed sheets; WriteChecks creates its sheet under ChecksSheet.
    /// </summary>
    internal const string OverviewSheet = "Overview";
    internal const string ChecksSheet = "Checks";
    internal const string SummaryTitle = "Summary — the capital charges and the blocks of workings that calculate them";
    internal const string ValuationSummaryTitle = "Summary — the valuation and the blocks of workings that calculate it";
    internal const string BackToSummary = "↑ Summary";
    /// <summary>
    /// First row the body of a calculation sheet uses; rows 1 to 3 hold the banner, the scope and
    /// the legend or header, and they stay frozen.
    /// </summary>
    internal const int HeadlineRow = 4;
    /// <summary>
    /// Reference tables show at most this many rows; WriteTable adds a note giving the shown and
    /// total counts when it cuts a table.
    /// </summary>
    internal const int MaxTableRows = 1000;
    /// <summary>
    /// Formulas longer than this are not written, and the cell keeps the application value as an
    /// input instead; the limit stays below Excel's 8,192-character limit for a cell formula.
    /// </summary>
    internal const int MaxFormulaLength = 8000;
    /// <summary>
    /// Relative tolerance of the agreement checks: a value agrees when the difference is at most
    /// this times the larger of 1 and the application value's size, so 2,000,000 allows a
    /// difference of 2.
    /// </summary>
    internal const double Tolerance = 1e-6;
    /// <summary>
    /// Write passes this to CreateSheet, which puts it in row 3 because calculation sheets have no
    /// header row.
    /// </summary>
    internal const string Legend =
        "Read top-down: the summary lists every block of workings with its result; click a block to go to it and " + BackToSummary + " to come back. " +
        "Blue values are inputs you can change, black values are Excel formulas over the cells they use, and n/a means not available, never zero.";
    /// <summary>
    /// Column captions of a step table; the Section helper in WriteGroup places them at columns 1,
    /// 2, 3, HowColumn, RuleColumn and NotesColumn.
    /// </summary>
    internal static readonly string[] Headers =
    {
        "Step", "Value", "Unit", "How it is calculated", "Rule", "Source / notes"
    };
    /// <summary>
    /// The "How it is calculated" text of each step row is merged over columns 4 to 8.
    /// </summary>
    internal const int HowColumn = 4;
    internal const int HowLast = 8;
    /// <summary>
    /// Captions of the summary; WriteSummary drops the fifth one, the share of the item's value,
    /// when no result has a recorded denominator.
    /// </summary>
    internal static readonly string[] SummaryHeaders =
    {
        "Block of workings (click to open)", "Result", "Unit",
        "What the result is", "% of the item's value",
        "Excel agrees with the app"
    };
    /// <summary>
    /// Width of each of the 13 columns of a calculation sheet; Span sums runs of these to size
    /// merged text, and columns past the last take the last width.
    /// </summary>
    private static readonly double[] Widths =
    {
        46, 16, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13, 13
    };
    /// <summary>
    /// The rule text is merged over columns 9 to 11 and the notes over columns 12 to 13, so a step
    /// row ends at LastColumn.
    /// </summary>
    internal const int RuleColumn = 9;
    internal const int RuleLast = 11;
    internal const int NotesColumn = 12;
    internal const int NotesLast = 13;
    /// <summary>
    /// Columns A to H of the Checks sheet, with their widths in the same order.
    /// </summary>
    private static readonly string[] CheckHeaders = { "Sheet", "Step", "Excel value", "Application value", "Difference", "Tolerance", "Result", "Open" };
    private static readonly double[] CheckWidths = { 18, 46, 18, 18, 14, 12, 10, 10 };
    /// <summary>The last column of a step's row.</summary>
    internal const int LastColumn = 13;
    /// <summary>
    /// Fill and font colours as HTML codes, parsed with XLColor.FromHtml where they are used.
    /// </summary>
    private const string TitleFill = "#404040";
    private const string HeaderFill = "#EEF3F7";
    private const string GroupFill = "#DDEBF3";
    private const string SummaryFill = "#C9DCEB";
    private const string ResultFill = "#F3F7FA";
    private const string TotalFill = "#E2EDF6";
    private const string InputFont = "#1754A3";
    private const string InputFill = "#EAF2FC";
    private const string ApplicationFont = "#647080";
    private const string MutedFont = "#7F8C8D";
    private const string NoteFont = "#526477";
    private const string LinkFont = "#146546";
    private const string HyperlinkFont = "#0563C1";
    private const string IssueFill = "#FFF2CC";
    private const string IssueFont = "#7F6000";
    private const string DifferenceFill = "#FFE699";
    private const string RuleColour = "#9FB6C9";

    /// <summary>
    /// Total width of the 1-based columns first to last inclusive, used to estimate the height of
    /// wrapped text in a merged range; Span(4, 8) is 5 × 13 = 65.
    /// </summary>
    private static double Span(int first, int last) =>
        System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(Widths, first - 1), last - first + 1));

    // Worksheet names are short, unique and identify the item's calculation.
    internal static string SheetName(string? regimeKey) => (regimeKey ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "VAL" => "Valuation",
        "ALVIRIO" => "S2Calculation",
        "ICS" => "ICSCalculation",
        "BSCR" => "BSCRCalculation",
        "SBA" => "SBACalculation",
        "NAIC" => "NAICCalculation",
        "LICAT" => "LICATCalculation",
        "MCT" => "MCTCalculation",
        "CROSS" => "CROSSCalculation",
        "LAGIC" => "LAGICCalculation",
        "HKRBC" => "HKRBCCalculation",
        "SGRBC" => "SGRBCCalculation",
        "SST" => "SSTCalculation",
        "SAM" => "SAMCalculation",
        "SANDP" => "S&PCalculation",
        var key => key + "Calculation",
    };

    internal static XLColor TabColour(string? regimeKey) => XLColor.FromHtml(TabColourHtml(regimeKey));

    /// <summary>
    /// Returns the palette's primary colour for the trimmed, upper-cased key, or MutedFont when the
    /// palette has no entry for it.
    /// </summary>
    internal static string TabColourHtml(string? regimeKey)
    {
        // The valuation sheet keeps a neutral grey tab.
        var key = (regimeKey ?? string.Empty).Trim().ToUpperInvariant();
        return key == "VAL"
            ? "#7F7F7F"
            : MimeNo.Models.RegimePalette.Find(key)?.Primary ?? MutedFont;
    }

    /// <summary>A lighter tint of the regime's tab colour.</summary>
    internal static XLColor SupportingTabColour(string? regimeKey)
    {
        // Expects six hex digits once the hash is trimmed; each pair is read as one colour
        // component.
        var html = TabColourHtml(regimeKey).TrimStart('#');
        // Each component c becomes round(0.45 × c + 140.25), which pulls it toward light: 0 gives
        // 140, 100 gives 185 and 255 stays 255.
        int Tint(int offset) => (int)System.Math.Round(int.Parse(html.AsSpan(offset, 2),
            NumberStyles.HexNumber, CultureInfo.InvariantCulture) * 0.45 + 140.25);
        return XLColor.FromArgb(Tint(0), Tint(2), Tint(4));
    }

    /// <summary>
    /// Rates are shown as a percentage with three decimals, ratios as a percentage with one
    /// decimal.
    /// </summary>
    internal static string NumberFormat(ExplanationFormat format) => format switch
    {
        // Amounts have a thousands separator and no symbol; negatives show red.
        ExplanationFormat.Amount => "#,##0.00;[Red]-#,##0.00",
        ExplanationFormat.Percent => "0.00##%",
        ExplanationFormat.Factor => "0.00####",
        ExplanationFormat.Rate => "0.000%",
        ExplanationFormat.Years => "0.00",
        ExplanationFormat.Count => "#,##0",
        ExplanationFormat.Ratio => "0.0%",
        _ => "General",
    };

    /// <summary>
    /// Adds a sheet with the standard frame. Row 1 is a merged title banner, and row 2 holds the
    /// scope text with a link back to the overview at the right. Row 3 holds either the column
    /// headers or, when there are none, the legend. The frame spans the larger of the header count
    /// and the width count, rows 1 to 3 stay frozen, and the page is set to landscape.
    /// </summary>
    internal static IXLWorksheet CreateSheet(XLWorkbook book, string name, string title, string scope,
        IReadOnlyList<string> headers, IReadOnlyList<double> widths, XLColor tab, string? legend = null)
    {
        var sheet = book.Worksheets.Add(name);
        ItemReportDocumentation.Register(book, sheet);
        sheet.Style.Font.FontName = "Calibri";
        sheet.Style.Font.FontSize = 11;
        sheet.ShowGridLines = false;
        sheet.TabColor = tab;
        // For example, the Checks sheet has 8 headers and 8 widths, giving 8, and a calculation
        // sheet has no headers and 13 widths, giving 13.
        var width = System.Math.Max(headers.Count, widths.Count);

        var banner = sheet.Range(1, 1, 1, width);
        banner.Merge();
        sheet.Cell(1, 1).Value = title;
        // The banner takes the palette colour registered for this sheet name, or else the neutral
        // title fill.
        banner.Style.Fill.BackgroundColor = XLColor.FromHtml(MimeNo.Models.RegimePalette.ForSheet(name)?.Primary ?? TitleFill);
        banner.Style.Font.FontColor = XLColor.White;
        banner.Style.Font.Bold = true;
        banner.Style.Font.FontSize = 16;
        banner.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Row(1).Height = 30;

        // The scope sits on row 2, beside the back link.
        var scopeRange = sheet.Range(2, 1, 2, width - 1);
        // The scope stops one column short so that the last column is free for the back link.
        scopeRange.Merge();
        sheet.Cell(2, 1).Value = scope;
        scopeRange.Style.Alignment.WrapText = true;
        scopeRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        scopeRange.Style.Font.FontColor = XLColor.FromHtml(NoteFont);
        // Right-aligned "back to overview" link sits in the same row, top-right.
        Hyperlink(sheet.Cell(2, width), "← Overview", "'Overview'!A1");
        sheet.Cell(2, width).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        sheet.Row(2).Height = 30;
        // Header band on row 3: bold text on a light fill.
        if (headers.Count > 0)
        {
            for (var index = 0; index < headers.Count; index++)
            {
                var cell = sheet.Cell(3, index + 1);
                cell.Value = headers[index];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                cell.Style.Alignment.WrapText = true;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            sheet.Row(3).Height = 30;
        }
        else if (!string.IsNullOrWhiteSpace(legend))
        {
            // Sheets without a table header use row 3 for the legend.
            var note = sheet.Range(3, 1, 3, width);
            note.Merge();
            sheet.Cell(3, 1).Value = legend;
            note.Style.Alignment.WrapText = true;
            note.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            note.Style.Font.Italic = true;
            note.Style.Font.FontSize = 9;
            note.Style.Font.FontColor = XLColor.FromHtml(NoteFont);
            note.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
            // The legend's height is estimated over the full frame width stretched by 1.15, with a
            // minimum of 24 points.
            sheet.Row(3).Height = System.Math.Max(24, Height((legend, System.Linq.Enumerable.Sum(widths) * 1.15)));
        }
        for (var index = 0; index < widths.Count; index++)
            sheet.Column(index + 1).Width = widths[index];
        // Freezing three rows keeps the title, scope and header or legend visible while scrolling.
        sheet.SheetView.FreezeRows(3);
        sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Prints one page wide and as many pages tall as needed.
        sheet.PageSetup.FitToPages(1, 0);
        return sheet;
    }

    /// <summary>
    /// Writes an item's calculation sheet in three parts. CreateSheet builds the frame with no
    /// header row, so row 3 holds the legend. SectionWriter then writes the body, and a
    /// documentation note goes on A1. Without a given sheet name, the name is derived from the
    /// regime key.
    /// </summary>
    internal static ExplanationSheet Write(XLWorkbook book, ExplanationSection section, ExplanationScope scope,
        string? sheetName = null, SectionPlan? plan = null, LiveRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(book);
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(scope);
        var name = sheetName ?? SheetName(section.RegimeKey);
        var title = string.Equals(section.RegimeKey, "VAL", StringComparison.OrdinalIgnoreCase)
            ? "Valuation — summary and step-by-step workings"
            : $"{section.Title} — summary and step-by-step workings";
        var sheet = CreateSheet(book, name, title, scope.Text, System.Array.Empty<string>(), Widths, TabColour(section.RegimeKey), Legend);

        // The writer returns the rows, checks and links the caller needs to connect the sheet to
        // the rest of the workbook.
        var result = new SectionWriter(sheet, section, scope, plan, registry).Write();
        ItemReportDocumentation.Record(sheet.Cell(1, 1),
            $"{name}: the {section.Title} calculation of this item. The summary at the top gives the result of each block of workings and the total; " +
            "each block below repeats, step by step and in the same order as the Investigate window and the cell tooltips, how its result is calculated. " +
            "Blue values are inputs you can change; the other values are Excel formulas over the cells of the steps they use. " +
            "The application's own values are on the Checks sheet, which compares every formula with them.");
        return result;
    }

    internal static IXLWorksheet WriteChecks(XLWorkbook book, ExplanationScope scope, IReadOnlyList<ReportCheck> checks) =>
        WriteChecks(book, scope, checks, out _);

    /// <summary>Also reports where each step's comparison is on the sheet, so a change can highlight it there.</summary>
    internal static IXLWorksheet WriteChecks(XLWorkbook book, ExplanationScope scope,
        IReadOnlyList<ReportCheck> checks, out Dictionary<(string Sheet, int Row), int> rows)
    {
        // Maps a calculation's sheet and row to the Checks row that holds its comparison; when two
        // checks point at the same cell, the first keeps the entry.
        rows = new Dictionary<(string Sheet, int Row), int>();
        var sheet = CreateSheet(book, ChecksSheet, "Checks — Excel calculation against the application", scope.Text,
            CheckHeaders, CheckWidths, XLColor.FromHtml("#44546A"));
        // Check rows start below the frozen three-row frame.
        var row = 4;
        // With no checks, a single italic note fills the first row and the conditional formats
        // below are skipped.
        if (checks.Count == 0)
        {
            sheet.Cell(row, 1).Value = "There are no calculated values to compare for this item.";
            sheet.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(MutedFont);
            sheet.Cell(row, 1).Style.Font.Italic = true;
        }
        foreach (var check in checks)
        {
            var current = row++;
            rows.TryAdd((check.Sheet, check.Row), current);
            sheet.Cell(current, 1).Value = check.Sheet;
            sheet.Cell(current, 2).Value = check.Label;
            sheet.Cell(current, 2).Style.Alignment.WrapText = true;
            // check.Excel serves both as the formula of column C and as the address of the Open
            // link.
            sheet.Cell(current, 3).FormulaA1 = check.Excel;
            // Without a stored application value, the application side is its own formula.
            if (check.ApplicationValue is { } applied)
            {
                // A stored value that is infinite or NaN is shown as n/a, which also leaves the
                // difference blank.
                if (double.IsFinite(applied)) sheet.Cell(current, 4).Value = applied;
                else sheet.Cell(current, 4).Value = "n/a";
            }
            else sheet.Cell(current, 4).FormulaA1 = check.Application;
            // The difference is written only when both sides are numbers; n/a on either side
            // leaves it empty, and the result column then shows a dash.
            sheet.Cell(current, 5).FormulaA1 = $"IF(AND(ISNUMBER(C{current}),ISNUMBER(D{current})),C{current}-D{current},\"\")";
            // The tolerance is the larger of 0.000001 and 0.000001 × |D|; if D is an error,
            // IFERROR keeps the fixed 0.000001.
            sheet.Cell(current, 6).FormulaA1 = $"IFERROR(MAX({Number(Tolerance)},{Number(Tolerance)}*ABS(D{current})),{Number(Tolerance)})";
            // Example: C = 100.0000005 and D = 100 give E = 0.0000005 and F = 0.0001, so G shows
            // OK.
            sheet.Cell(current, 7).FormulaA1 = $"IF(ISNUMBER(E{current}),IF(ABS(E{current})<=F{current},\"OK\",\"CHECK\"),\"—\")";
            Hyperlink(sheet.Cell(current, 8), "Open", check.Excel);
            // Columns C to E share the step's number format, so the two values and their
            // difference read alike.
            var format = string.IsNullOrWhiteSpace(check.NumberFormat) ? "General" : check.NumberFormat;
            sheet.Range(current, 3, current, 5).Style.NumberFormat.Format = format;
            sheet.Range(current, 3, current, 5).Style.Font.FontColor = XLColor.FromHtml(LinkFont);
            sheet.Cell(current, 4).Style.Font.FontColor = XLColor.FromHtml(ApplicationFont);
            sheet.Cell(current, 6).Style.NumberFormat.Format = "0.0E+00";
            sheet.Cell(current, 6).Style.Font.FontColor = XLColor.FromHtml(MutedFont);
            sheet.Cell(current, 7).Style.Font.Bold = true;
            sheet.Cell(current, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // The row height follows the wrapped label in the step column.
            sheet.Row(current).Height = Height((check.Label, CheckWidths[1]));
        }
        // The conditional formats need at least one check row; row − 1 is then the last of them.
        if (checks.Count > 0)
        {
            var outcome = sheet.Range(4, 7, row - 1, 7);
            // The condition refers to G4 as a relative reference, so Excel applies it to each
            // row's own result cell across the range.
            outcome.AddConditionalFormat().WhenIsTrue($"G{4}=\"CHECK\"").Fill.BackgroundColor = XLColor.FromHtml(DifferenceFill);
            outcome.AddConditionalFormat().WhenIsTrue($"G{4}=\"OK\"").Font.FontColor = XLColor.FromHtml(LinkFont);
        }
        ItemReportDocumentation.Record(sheet.Cell(1, 1),
            "Checks: every Excel calculation in this workbook next to the application's value. Result is OK when the difference is within the tolerance (the larger of 0.000001 and 0.000001 × the application value) and CHECK otherwise; after you edit an input, CHECK shows every value it changed. Open goes to the row that holds the calculation.");
        return sheet;
    }

    /// <summary>
    /// Writes the text, sets the link and styles the cell like a web link; the address can be a
    /// sheet reference such as 'Name'!A12.
    /// </summary>
    internal static void Hyperlink(IXLCell cell, string text, string address)
    {
        cell.Value = text;
        cell.SetHyperlink(new XLHyperlink(address));
        cell.Style.Font.FontColor = XLColor.FromHtml(HyperlinkFont);
        cell.Style.Font.Underline = XLFontUnderlineValues.Single;
    }

    /// <summary>
    /// Estimates a row height in points for wrapped text. For each text and width pair, it splits
    /// the text at newlines and counts each segment as chunks of about 1.1 characters per width
    /// unit (at least 8). It then takes the largest line count over the pairs. For example, 120
    /// characters at width 46 give chunks of 50 and 3 lines, so the height is 15 × 3 + 4 = 49.
    /// Empty texts are skipped, and the result is capped at 409, Excel's largest row height.
    /// </summary>
    internal static double Height(params (string? Text, double Width)[] cells)
    {
        var lines = 1;
        foreach (var (text, width) in cells)
        {
            if (string.IsNullOrEmpty(text)) continue;
            int unit = Math.Max(8, (int)(width * 1.1));
            int count = 0;
            foreach (var part in text.Split('\n'))
                count += Math.Max(1, (part.Length + unit - 1) / unit);
            lines = Math.Max(lines, count);
        }
        return Math.Min(15 * lines + 4, 409);
    }

    /// <summary>
    /// A share-of-value step has "% of |" in its label and is either an input or a percent of two
    /// operands whose expression, with spaces removed, is exactly {0}/ABS({1}). Plan keeps such
    /// steps out of the result rows, and FindShares leaves them off the sheet when no step uses
    /// them.
    /// </summary>
    internal static bool IsShareOfValue(ExplanationStep step) =>
        step.Label.Contains("% of |", StringComparison.Ordinal) && (step.IsInput ||
            step.Format == ExplanationFormat.Percent && step.Operands.Count == 2 &&
            string.Equals(step.Expression?.Replace(" ", string.Empty, StringComparison.Ordinal), "{0}/ABS({1})", StringComparison.Ordinal));

    /// <summary>
    /// Formats a number as a formula literal in the invariant culture with up to 12 decimals and no
    /// exponent, so 1e-6 becomes 0.000001.
    /// </summary>
    private static string Number(double value) => value.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the body of one calculation sheet and holds the state that links its parts. Write
    /// drives it, and the order of its phases matters because later phases read maps that earlier
    /// ones fill.
    /// </summary>
    private sealed class SectionWriter
    {
        private readonly IXLWorksheet _sheet;
        private readonly ExplanationSection _section;
        private readonly ExplanationScope _scope;
        private readonly SectionPlan? _plan;
        private readonly LiveRegistry? _registry;
        /// <summary>
        /// Maps each step key to the sheet row of its value. It is filled as each step is written,
        /// so Formula finds only steps above the current one, while deferred cells, the summary and
        /// the registry see all of them.
        /// </summary>
        private readonly Dictionary<string, int> _rows = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps each live table's name to its placed layout, for deferred formulas that refer to
        /// table cells.
        /// </summary>
        private readonly Dictionary<string, LiveTableLayout> _tables = new(StringComparer.Ordinal);
        /// <summary>
        /// Cells whose formula is built once every row is known. Each entry holds the builder, the
        /// value to fall back on, and the step, which is null for table and footer cells so they
        /// get no check.
        /// </summary>
        private readonly List<(IXLCell Cell, Func<LiveCells, string> Expression, object? Fallback, ExplanationStep? Step)> _deferred = new();
        /// <summary>
        /// Steps whose value cell ended up as a formula; only these get an agreement check in the
        /// summary.
        /// </summary>
        private readonly Dictionary<string, ExplanationStep> _formulaSteps = new(StringComparer.Ordinal);
        private readonly List<ReportCheck> _checks = new();
        /// <summary>
        /// Heading row of each block, by group index, which the summary's links point to.
        /// </summary>
        private readonly List<int> _blockRows = new();
        /// <summary>
        /// Share-of-value steps that no step uses; they get no row.
        /// </summary>
        private readonly HashSet<string> _skipped = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps the numerator step key of each ratio to its denominator step key, for the summary's
        /// share column.
        /// </summary>
        private readonly Dictionary<string, string> _shares = new(StringComparer.Ordinal);
        /// <summary>
        /// Step keys used as an operand by a step of another group, or not owned by any group;
        /// ResultOf falls back on these.
        /// </summary>
        private readonly HashSet<string> _usedElsewhere = new(StringComparer.Ordinal);
        private readonly List<ReportDropdown> _dropdowns = new();
        private readonly List<(IXLCell Cell, int Row)> _agreements = new();
        /// <summary>
        /// Next free row; every writer takes its row from here and advances it.
        /// </summary>
        private int _row = ExplanationSheetWriter.HeadlineRow;
        /// <summary>
        /// Widest column written so far; tables with more than 13 columns raise it so that Write
        /// can size the extra columns.
        /// </summary>
        private int _lastColumn = ExplanationSheetWriter.Widths.Length;
        private int _summaryRow;

        public SectionWriter(IXLWorksheet sheet, ExplanationSection section, ExplanationScope scope, SectionPlan? plan, LiveRegistry? registry)
        {
            _sheet = sheet;
            _section = section;
            _scope = scope;
            _plan = plan;
            _registry = registry;
        }

        /// <summary>
        /// Writes the section in a fixed order: the banners, the shares, the reserved summary rows,
        /// each block, the deferred formulas once every row is known, and finally the summary,
        /// which links and refers down into the blocks. It returns the sheet with the headline row
        /// (0 when that step was not written), the summary row and the checks sorted by row.
        /// </summary>
        internal ExplanationSheet Write()
        {
            // The section summary is a plain note, and each non-blank issue gets its own
            // highlighted row.
            if (!string.IsNullOrWhiteSpace(_section.Summary)) Banner(_section.Summary!, NoteFont, null, false);
            foreach (var issue in _section.Issues.Where(x => !string.IsNullOrWhiteSpace(x)))
                Banner("• " + issue.Trim(), IssueFont, IssueFill, false);
            // A blank row follows the banners only when there were any.
            if (_row > ExplanationSheetWriter.HeadlineRow) _row++;

            // With no groups the sheet gets a single note, and the result carries 0 for both the
            // headline and the summary row.
            if (_section.Groups.Count == 0)
            {
                var note = _sheet.Cell(_row++, 1);
                note.Value = "No calculation steps are available for this item under this regime; see the summary above.";
                note.Style.Font.Italic = true;
                note.Style.Font.FontColor = XLColor.FromHtml(MutedFont);
                return new ExplanationSheet(_sheet, _section, 0, 0, _checks);
            }

            // Must run before Plan, because ResultOf reads the keys used elsewhere and Plan reads
            // the shares.
            FindShares();
            var summary = Plan();
            _summaryRow = _row;
            // Reserves the summary's rows plus two, so the first block starts one blank row below
            // the summary's last row.
            _row += summary.Rows + 2;
            for (var index = 0; index < _section.Groups.Count; index++)
                WriteGroup(index + 1, _section.Groups[index]);
            // Runs after every block, so a deferred formula can refer to steps and tables below it
            // as well as above.
            ResolveDeferred();
            // Runs last, because its links need every block's heading row, its values need step
            // rows, and its agreement cells need to know which steps became formulas.
            WriteSummary(summary);
            // Deferred checks were added after the direct ones, so sorting restores sheet order.
            _checks.Sort((a, b) => a.Row.CompareTo(b.Row));
            // Makes this sheet's step rows and tables known to the registry, where live formulas
            // for other sheets can look them up.
            _registry?.Add(_section.RegimeKey, _sheet.Name, _rows, _tables);
            // Columns past the thirteenth are used only by wide tables; they take the last
            // standard width.
            for (var column = ExplanationSheetWriter.Widths.Length + 1; column <= _lastColumn; column++)
                _sheet.Column(column).Width = ExplanationSheetWriter.Widths[ExplanationSheetWriter.Widths.Length - 1];
            var headlineStep = _section.Headline;
            var headline = headlineStep is not null && _rows.TryGetValue(headlineStep.Key, out var headlineRow) ? headlineRow : 0;
            return new ExplanationSheet(_sheet, _section, headline, _summaryRow, _checks)
            {
                Dropdowns = _dropdowns,
                Agreements = _agreements,
            };
        }

        /// <summary>
        /// Sorts the blocks for the summary. The first block whose result is the section's numeric
        /// headline becomes the total block. Blocks with a numeric result that is not a share of
        /// value become result rows. The rest, including blocks without a result, are listed as
        /// others. For example, a headline T and groups with results A, T, a text step and none
        /// give results [0, 1], total block 1 and others [2, 3].
        /// </summary>
        private SummaryPlan Plan()
        {
            // A text headline gets no total row.
            var total = _section.Headline is { } head && head.Format != ExplanationFormat.Text ? head : null;
            int? totalBlock = null;
            var results = new List<int>();
            var others = new List<int>();
            for (var index = 0; index < _section.Groups.Count; index++)
            {
                var group = ResultOf(_section.Groups[index]);
                if (total is not null && group is not null && string.Equals(group.Key, total.Key, StringComparison.Ordinal) && totalBlock is null)
                {
                    totalBlock = index;
                    results.Add(index);
                }
                else if (group is not null && group.Format != ExplanationFormat.Text && !IsShareOfValue(group))
                    results.Add(index);
                else others.Add(index);
            }
            // Every index in the result rows has a non-null result, so each lookup has a key; the
            // share column appears when any of those results is the numerator of a ratio.
            var hasShares = results.Any(i => _shares.ContainsKey(ResultOf(_section.Groups[i])!.Key));
            return new SummaryPlan(results, totalBlock, total, others, hasShares);
        }

        /// <summary>A group's headline answer: its own result, or for a ratio the step behind it.</summary>
        private ExplanationStep? ResultOf(ExplanationGroup group)
        {
            // A ratio result is replaced by its numerator step when that step is in the same
            // group, so the summary shows the amount; otherwise the ratio itself stays.
            var headline = group.Result;
            if (headline is not null && IsRatio(headline))
                headline = group.Steps.FirstOrDefault(x => string.Equals(x.Key, headline.Operands[0].StepKey, StringComparison.Ordinal)) ?? headline;
            // Without a declared result, the last numeric step that another group uses stands in;
            // this depends on FindShares having filled that set.
            return headline ?? group.Steps.LastOrDefault(x => x.Format != ExplanationFormat.Text && _usedElsewhere.Contains(x.Key));
        }

        /// <summary>
        /// A computed percent of two operands whose expression, with spaces removed, is exactly
        /// {0}/ABS({1}); IsShareOfValue applies the same test, adds the label check and also
        /// accepts inputs.
        /// </summary>
        private static bool IsRatio(ExplanationStep step) =>
            !step.IsInput && step.Format == ExplanationFormat.Percent && step.Operands.Count == 2 &&
            string.Equals(step.Expression?.Replace(" ", string.Empty, StringComparison.Ordinal), "{0}/ABS({1})", StringComparison.Ordinal);

        /// <summary>
        /// Scans every step once to fill three sets: the keys that other groups use, the numerator
        /// and denominator of each ratio, and the share-of-value steps that nothing references.
        /// </summary>
        private void FindShares()
        {
            // The first group that lists a key owns it.
            var owner = new Dictionary<string, ExplanationGroup>(StringComparer.Ordinal);
            foreach (var group in _section.Groups)
                foreach (var step in group.Steps)
                    owner.TryAdd(step.Key, group);

            var referenced = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in _section.Groups)
                foreach (var step in group.Steps)
                    foreach (var operand in step.Operands)
                    {
                        referenced.Add(operand.StepKey);
                        // An operand that no group owns also counts as used elsewhere.
                        if (!owner.TryGetValue(operand.StepKey, out var source) || !ReferenceEquals(source, group))
                            _usedElsewhere.Add(operand.StepKey);
                    }

            foreach (var step in _section.Steps)
            {
                // For a numerator used by several ratios, the first ratio's denominator is kept.
                if (IsRatio(step)) _shares.TryAdd(step.Operands[0].StepKey, step.Operands[1].StepKey);
                // A share step that some step uses stays on the sheet, so that step's formula can
                // still refer to its row.
                if (IsShareOfValue(step) && !referenced.Contains(step.Key))
                    _skipped.Add(step.Key);
            }
        }

        /// <summary>
        /// Fills the rows reserved at _summaryRow: a title, the column headers, and one linked row
        /// per result block, with the total block styled as the headline. An extra headline row
        /// follows when the headline step is no block's result. After a blank row come the other
        /// blocks, each with a note on what it holds.
        /// </summary>
        private void WriteSummary(SummaryPlan layout)
        {
            var header = _summaryRow;
            var banner = _sheet.Range(header, 1, header, ExplanationSheetWriter.Widths.Length);
            banner.Style.Fill.BackgroundColor = XLColor.FromHtml(SummaryFill);
            banner.Style.Font.Bold = true;
            _sheet.Cell(header, 1).Value = string.Equals(_section.RegimeKey, "VAL", StringComparison.OrdinalIgnoreCase)
                ? ExplanationSheetWriter.ValuationSummaryTitle : ExplanationSheetWriter.SummaryTitle;
            _sheet.Cell(header, 1).Style.Font.FontSize = 12;
            _sheet.Row(header).Height = 24;

            // Without shares, the "% of value" caption is dropped and the agreement column moves
            // from 10 to 9.
            var labels = layout.HasShares
                ? ExplanationSheetWriter.SummaryHeaders
                : ExplanationSheetWriter.SummaryHeaders.Where((_, i) => i != 4).ToArray();
            header++;
            var columns = layout.HasShares ? new[] { 1, 2, 3, 4, 9, 10 } : new[] { 1, 2, 3, 4, 9 };
            // "What the result is" is merged over columns 4 to 8, like the calculation text of the
            // steps.
            _sheet.Range(header, 4, header, 8).Merge();
            for (var index = 0; index < labels.Length; index++)
            {
                var cell = _sheet.Cell(header, columns[index]);
                cell.Value = labels[index];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                cell.Style.Alignment.WrapText = true;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            _sheet.Row(header).Height = 30;
            // Column of the agreement cell, passed on to every summary row.
            var reason = layout.HasShares ? 10 : 9;

            foreach (var block in layout.Results)
            {
                SummaryRow(++header, block, ResultOf(_section.Groups[block])!, layout.HasShares, reason);
                // Headline runs after SummaryValues so it can prefix the reason text already in
                // column 4.
                if (block == layout.TotalBlock) Headline(header);
            }
            if (layout.Total is not null && layout.TotalBlock is null)
            {
                header++;
                _sheet.Cell(header, 1).Value = "Headline result";
                SummaryValues(header, layout.Total, layout.HasShares, reason);
                // The extra headline row links to its step only when that step was written.
                if (_rows.TryGetValue(layout.Total.Key, out var totalRow))
                    _sheet.Cell(header, 1).SetHyperlink(new XLHyperlink($"'{_sheet.Name}'!A{totalRow}"));
                Headline(header);
            }

            if (layout.Others.Count > 0)
            {
                header += 2;
                _sheet.Cell(header, 1).Value = "Inputs and reference blocks";
                _sheet.Range(header, 1, header, ExplanationSheetWriter.Widths.Length).Style.Font.Italic = true;
                _sheet.Range(header, 1, header, ExplanationSheetWriter.Widths.Length).Style.Font.FontColor = XLColor.FromHtml(MutedFont);
                // Every operand key of the section, used to tell inputs that other blocks use from
                // blocks kept only for reference.
                var used = _section.Steps.SelectMany(x => x.Operands).Select(x => x.StepKey).ToHashSet(StringComparer.Ordinal);
                foreach (var block in layout.Others)
                {
                    header++;
                    var group = _section.Groups[block];
                    BlockLink(header, block);
                    _sheet.Cell(header, 2).Value = "—";
                    _sheet.Cell(header, 2).Style.Font.FontColor = XLColor.FromHtml(MutedFont);
                    _sheet.Cell(header, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    // The note is chosen in this order. A text result shows its label and text,
                    // and a block with only tables is a reference table. A block none of whose
                    // steps is used is marked for reference, or, on the valuation sheet, as
                    // figures the regime sheets read when it holds any of the valuation cells. Any
                    // other block holds inputs for the other blocks.
                    var detail = group.Result is { Format: ExplanationFormat.Text } only
                        ? only.Label + ": " + TextOf(only)
                        : group.Steps.Count == 0 && group.Tables.Count > 0
                        ? "Reference table"
                        : !group.Steps.Any(x => used.Contains(x.Key))
                        ? string.Equals(_section.RegimeKey, "VAL", StringComparison.OrdinalIgnoreCase) && group.Steps.Any(x => ExplanationReport.ValuationCells.Contains(x.Key))
                            ? "Figures the regime sheets use (for example the modified duration)"
                            : "For reference: not used in this item's result"
                        : "Inputs used by the other blocks";
                    _sheet.Range(header, 4, header, 8).Merge();
                    _sheet.Cell(header, 4).Value = detail;
                    _sheet.Cell(header, 4).Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                    _sheet.Cell(header, 4).Style.Alignment.WrapText = true;
                    _sheet.Row(header).Height = System.Math.Max(20,
                        ExplanationSheetWriter.Height(
                            (_sheet.Cell(header, 1).GetString(), ExplanationSheetWriter.Widths[0]),
                            (detail, ExplanationSheetWriter.Span(4, 8))));
                }
            }
        }

        /// <summary>
        /// Marks a summary row as the headline: it prefixes the reason text and gives the row bold
        /// text, a fill, a thin top rule and a double bottom rule.
        /// </summary>
        private void Headline(int row)
        {
            var cell = _sheet.Cell(row, 4);
            cell.Value = "Headline: " + cell.GetString();
            var range = _sheet.Range(row, 1, row, ExplanationSheetWriter.Widths.Length);
            range.Style.Font.Bold = true;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml(TotalFill);
            range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            range.Style.Border.TopBorderColor = XLColor.FromHtml(RuleColour);
            range.Style.Border.BottomBorder = XLBorderStyleValues.Double;
            range.Style.Border.BottomBorderColor = XLColor.FromHtml(RuleColour);
        }

        private void SummaryRow(int row, int block, ExplanationStep result, bool shares, int checkColumn)
        {
            BlockLink(row, block);
            SummaryValues(row, result, shares, checkColumn);
        }

        /// <summary>
        /// Writes the block's numbered title in column 1 as a link to its heading row; this needs
        /// _blockRows, so it runs only after every block is written.
        /// </summary>
        private void BlockLink(int row, int block)
        {
            var group = _section.Groups[block];
            var title = _sheet.Cell(row, 1);
            title.Value = BlockTitle(block + 1, group.Title);
            title.SetHyperlink(new XLHyperlink($"'{_sheet.Name}'!A{_blockRows[block]}"));
            title.Style.Font.FontColor = XLColor.FromHtml(HyperlinkFont);
            title.Style.Font.Underline = XLFontUnderlineValues.Single;
            title.Style.Alignment.WrapText = true;
            _sheet.Row(row).Height = System.Math.Max(20,
                ExplanationSheetWriter.Height((title.GetString(), ExplanationSheetWriter.Widths[0])));
        }

        /// <summary>
        /// Fills a summary row's value, unit, reason, optional share and agreement cell. The
        /// variable at stays 0 when the step was not written, which makes the value n/a and skips
        /// both the share and the check.
        /// </summary>
        private void SummaryValues(int row, ExplanationStep result, bool shares, int checkColumn)
        {
            var value = _sheet.Cell(row, 2);
            if (_rows.TryGetValue(result.Key, out var at))
            {
                // The value refers to the step's own cell, so it follows any input change.
                value.FormulaA1 = $"B{at}";
                value.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(result.Format);
            }
            else
                NotAvailable(value);
            _sheet.Cell(row, 3).Value = Unit(result);
            // A result that is not complete carries its status, lower-cased, in brackets.
            var reason = result.Label + (result.Status == ExplanationStatus.Complete ? string.Empty : " (" + result.StatusText.ToLowerInvariant() + ")");
            _sheet.Range(row, 4, row, 8).Merge();
            _sheet.Cell(row, 4).Value = reason;
            _sheet.Cell(row, 4).Style.Alignment.WrapText = true;
            _sheet.Row(row).Height = System.Math.Max(_sheet.Row(row).Height,
                ExplanationSheetWriter.Height((reason, ExplanationSheetWriter.Span(4, 8))));
            // Example: a result in B40 with its denominator in B12 gives IFERROR(B40/ABS(B12),""),
            // so a zero denominator leaves the cell blank.
            if (shares && _shares.TryGetValue(result.Key, out var reference) && _rows.TryGetValue(reference, out var denominator) && at > 0)
            {
                var cell = _sheet.Cell(row, 9);
                cell.FormulaA1 = $"IFERROR(B{at}/ABS(B{denominator}),\"\")";
                cell.Style.NumberFormat.Format = "0.00%";
            }
            var check = _sheet.Cell(row, checkColumn);
            check.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            if (at > 0 && _formulaSteps.ContainsKey(result.Key) && result.Value is { } applied && double.IsFinite(applied))
            {
                var literal = ExplanationSheetWriter.Number(applied);
                // Compares the live value with the application's number, fixed as a literal; it
                // turns CHECK when an edited input moves the value beyond the tolerance, and the
                // conditional format then fills it. A literal of 2500000 allows a difference of up
                // to 2.5.
                check.FormulaA1 = $"IFERROR(IF(ABS(B{at}-{literal})<={ExplanationSheetWriter.Number(ExplanationSheetWriter.Tolerance)}*MAX(1,ABS({literal})),\"OK\",\"CHECK\"),\"—\")";
                // Returned to the caller with the row it checks, so a change can find the cell.
                _agreements.Add((check, at));
                check.Style.Font.FontColor = XLColor.FromHtml(LinkFont);
                _sheet.Range(row, checkColumn, row, checkColumn).AddConditionalFormat()
                    .WhenIsTrue($"{XLHelperColumn(checkColumn)}{row}=\"CHECK\"")
                    .Fill.BackgroundColor = XLColor.FromHtml(DifferenceFill);
            }
            else
            {
                // A written, finite input shows "input"; anything else shows a dash.
                check.Value = at > 0 && result.IsInput && result.Value is { } hand && double.IsFinite(hand) ? "input" : "—";
                check.Style.Font.FontColor = XLColor.FromHtml(MutedFont);
            }
        }

        // Conditional-format ranges take A1-style column letters.
        private static string XLHelperColumn(int column) => ((char)('A' + column - 1)).ToString();

        /// <summary>The block's heading: its number, then its title.</summary>
        internal static string BlockTitle(int number, string title) => number.ToString(CultureInfo.InvariantCulture) + ". " + title;

        /// <summary>
        /// Writes one block: a heading row with its number, status and a link back to the summary,
        /// then an optional summary banner. The steps follow, with the plan's live tables anchored
        /// on this block's steps placed among them. The block ends with its reference tables and a
        /// blank row.
        /// </summary>
        private void WriteGroup(int number, ExplanationGroup group)
        {
            var available = _row++;
            _blockRows.Add(available);
            var heading = _sheet.Range(available, 1, available, ExplanationSheetWriter.Widths.Length);
            heading.Style.Fill.BackgroundColor = XLColor.FromHtml(GroupFill);
            var cell = _sheet.Cell(available, 1);
            cell.Value = BlockTitle(number, group.Title);
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 12;
            cell.Style.Alignment.WrapText = true;
            if (group.Status != ExplanationStatus.Complete)
            {
                _sheet.Cell(available, 4).Value = group.StatusText;
                _sheet.Cell(available, 4).Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                _sheet.Cell(available, 4).Style.Font.Italic = true;
            }
            // The way back to the summary closes the row on the right.
            ExplanationSheetWriter.Hyperlink(_sheet.Cell(available, ExplanationSheetWriter.Widths.Length), ExplanationSheetWriter.BackToSummary,
                $"'{_sheet.Name}'!A{_summaryRow}");
            _sheet.Cell(available, ExplanationSheetWriter.Widths.Length).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            heading.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            heading.Style.Border.TopBorderColor = XLColor.FromHtml(RuleColour);
            _sheet.Row(available).Height = System.Math.Max(24,
                ExplanationSheetWriter.Height((cell.GetString(), ExplanationSheetWriter.Widths[0])));

            if (!string.IsNullOrWhiteSpace(group.Summary)) Banner(group.Summary!, NoteFont, null, true);
            var anchors = group.Steps.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
            // A live table belongs to the block that holds its anchor step.
            var tables = _plan?.Tables.Where(t => anchors.Contains(t.Anchor)).ToList() ?? new List<LiveTable>();

            // Skipped share steps and steps the plan omits get no row.
            var steps = group.Steps.Where(x => !_skipped.Contains(x.Key) && !Omitted(x.Key)).ToList();
            // Live tables go in front of the first step that anchors one. For example, steps a, b
            // and c with a table anchored on b give a, a blank row, the table, then b and c. If
            // the anchor step was filtered out, FindIndex returns −1 and every table goes before
            // all steps.
            var split = tables.Count == 0 ? 0 : System.Math.Max(0,
                steps.FindIndex(x => tables.Any(t => string.Equals(t.Anchor, x.Key, StringComparison.Ordinal))));

            ExplanationStep? result = null;

            // Writes a step-table header row and then each step of the part; an empty part writes
            // nothing, not even the header.
            void Section(IEnumerable<ExplanationStep> part)
            {
                var ordered = part.ToList();
                if (ordered.Count == 0) return;
                var argument = _row++;
                var columns = new[] { 1, 2, 3, HowColumn, RuleColumn, NotesColumn };
                _sheet.Range(argument, HowColumn, argument, HowLast).Merge();
                _sheet.Range(argument, RuleColumn, argument, RuleLast).Merge();
                _sheet.Range(argument, NotesColumn, argument, NotesLast).Merge();
                _sheet.Range(argument, 1, argument, LastColumn).Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                for (var index = 0; index < ExplanationSheetWriter.Headers.Length; index++)
                {
                    var header = _sheet.Cell(argument, columns[index]);
                    header.Value = ExplanationSheetWriter.Headers[index];
                    header.Style.Font.Bold = true;
                    header.Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                    header.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                }
                _sheet.Row(argument).Height = 18;
                foreach (var step in ordered)
                    WriteStep(step, result is not null && string.Equals(step.Key, result.Key, StringComparison.Ordinal));
            }

            // Set before Section runs, because the local function reads it to bold the result row.
            result = ResultOf(group);
            Section(steps.Take(split));
            // The blank row between the first part and the tables appears only when there was a
            // first part.
            if (split > 0 && tables.Count > 0) _row++;
            foreach (var table in tables) WriteLiveTable(table);
            Section(steps.Skip(split));
            // Reference tables that the plan omits by title are left out.
            foreach (var table in group.Tables.Where(t => _plan?.OmitTables.Contains(t.Title) != true))
                WriteTable(table);
            _row++;
        }

        /// <summary>
        /// Aliased keys are always dropped. Keys in the plan's omit list are dropped unless a step
        /// that is neither omitted nor given a plan formula uses them.
        /// </summary>
        private bool Omitted(string key)
        {
            if (_plan is null) return false;
            if (_plan.Aliases.ContainsKey(key)) return true;
            if (!_plan.Omit.Contains(key)) return false;
            // A step marked to leave out stays when a step that remains on the sheet uses it.
            return !_section.Steps.Any(s => !_plan.Omit.Contains(s.Key) && !_plan.Formulas.ContainsKey(s.Key)
                && s.Operands.Any(o => string.Equals(o.StepKey, key, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Writes a live table: its title and note, a header row, and one row per table row holding
        /// values or deferred formulas. An optional total row of sums and the footer rows follow.
        /// The table's layout is then recorded under its name, so formulas can find its data rows,
        /// total row and footers.
        /// </summary>
        private void WriteLiveTable(LiveTable table)
        {
            var title = _sheet.Cell(_row, 1);
            title.Value = table.Title;
            title.Style.Font.Bold = true;
            title.Style.Alignment.WrapText = true;
            if (!string.IsNullOrWhiteSpace(table.Note))
            {
                var noteRange = _sheet.Range(_row, 2, _row, System.Math.Max(ExplanationSheetWriter.Widths.Length, table.Columns.Count));
                noteRange.Merge();
                _sheet.Cell(_row, 2).Value = table.Note;
                noteRange.Style.Font.Italic = true;
                noteRange.Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                noteRange.Style.Alignment.WrapText = true;
                _sheet.Row(_row).Height = System.Math.Max(
                    ExplanationSheetWriter.Height((table.Title, ExplanationSheetWriter.Widths[0])),
                    ExplanationSheetWriter.Height((table.Note, ExplanationSheetWriter.Span(2, System.Math.Max(ExplanationSheetWriter.Widths.Length, table.Columns.Count)))));
            }
            _row++;
            // Tables wider than the standard 13 columns raise the width that Write sizes at the
            // end.
            _lastColumn = System.Math.Max(_lastColumn, table.Columns.Count);
            var header = _row++;
            for (var column = 0; column < table.Columns.Count; column++)
            {
                var cell = _sheet.Cell(header, column + 1);
                var definition = table.Columns[column];
                // Captions add the unit in brackets for amounts, and (%) for percent or rate
                // columns.
                cell.Value = definition.Format == ExplanationFormat.Amount && !string.IsNullOrWhiteSpace(definition.Unit)
                    ? $"{definition.Header} ({definition.Unit})" : definition.Format is ExplanationFormat.Percent or ExplanationFormat.Rate ? $"{definition.Header} (%)" : definition.Header;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                cell.Style.Alignment.WrapText = true;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            // The header height fits the tallest caption, with a minimum of 30; columns past the
            // thirteenth use the last standard width.
            _sheet.Row(header).Height = System.Math.Max(30, System.Linq.Enumerable.Max(table.Columns.Select((x, c) =>
                ExplanationSheetWriter.Height((_sheet.Cell(header, c + 1).GetString(),
                    c < ExplanationSheetWriter.Widths.Length ? ExplanationSheetWriter.Widths[c] : ExplanationSheetWriter.Widths[ExplanationSheetWriter.Widths.Length - 1])))));
            var firstRow = _row;
            for (var row = 0; row < table.Rows; row++)
            {
                var current = _row++;
                for (var column = 0; column < table.Columns.Count; column++)
                {
                    var definition = table.Columns[column];
                    var value = table.Cell(row, column);
                    var cell = _sheet.Cell(current, column + 1);
                    // A formula cell keeps its static value as the fallback and stays empty until
                    // ResolveDeferred runs.
                    if (value.Formula is not null) _deferred.Add((cell, value.Formula, value.Value, null));
                    else
                    {
                        TableValue(cell, value.Value);
                        // Only a non-text value in an input column is styled as an editable input.
                        if (definition.Input && value.Value is not null and not string) Input(cell);
                    }
                    if (definition.Date) cell.Style.NumberFormat.Format = "yyyy-mm-dd";
                    else if (definition.Format is not ExplanationFormat.Text) cell.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(definition.Format);
                    // A cell's own number format overrides the column's.
                    if (value.NumberFormat is { } custom) cell.Style.NumberFormat.Format = custom;
                    if (column == 0)
                    {
                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        cell.Style.Alignment.Indent = 1;
                    }
                }
            }
            // A total row of 0 means there is none, and it is recorded that way in the layout.
            var total = 0;
            if (table.Rows > 0 && table.Columns.Any(x => x.Sum))
            {
                total = _row++;
                var totalRange = _sheet.Range(total, 1, total, table.Columns.Count);
                totalRange.Style.Font.Bold = true;
                totalRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                totalRange.Style.Border.TopBorderColor = XLColor.FromHtml(RuleColour);
                _sheet.Cell(total, 1).Value = "Total";
                for (var column = 0; column < table.Columns.Count; column++)
                {
                    if (!table.Columns[column].Sum) continue;
                    var letter = LiveTableLayout.Column(column);
                    var cell = _sheet.Cell(total, column + 1);
                    // Example: data in rows 20 to 24 of column C give SUM(C20:C24).
                    cell.FormulaA1 = $"SUM({letter}{firstRow}:{letter}{firstRow + table.Rows - 1})";
                    cell.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(table.Columns[column].Format);
                }
            }
            // Maps each footer name to its row, for formulas that refer to a footer.
            var footers = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var footer in table.Footers)
            {
                var current = _row++;
                footers[footer.Name] = current;
                _sheet.Cell(current, 1).Value = footer.Label;
                _sheet.Cell(current, 1).Style.Alignment.Indent = 1;
                var cell = _sheet.Cell(current, 2);
                // Every footer value is a deferred formula in column B.
                _deferred.Add((cell, footer.Formula, footer.Fallback, null));
                cell.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(footer.Format);
                if (!string.IsNullOrWhiteSpace(footer.Note))
                {
                    _sheet.Range(current, 4, current, 13).Merge();
                    _sheet.Cell(current, 4).Value = footer.Note;
                    _sheet.Cell(current, 4).Style.Alignment.WrapText = true;
                    _sheet.Cell(current, 4).Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                    _sheet.Row(current).Height = System.Math.Max(18,
                        ExplanationSheetWriter.Height((footer.Note, ExplanationSheetWriter.Span(4, 13))));
                }
            }
            // The layout stores the sheet name so that formulas on other sheets can reach it
            // through the registry.
            _tables[table.Name] = new LiveTableLayout(_sheet.Name, firstRow, table.Rows, total, footers, table.Slopes);
            _row++;
        }

        /// <summary>
        /// Turns every deferred builder into a formula now that all rows are known. If a builder
        /// throws one of three lookup exceptions, returns null or returns more than
        /// MaxFormulaLength characters, the cell keeps its fallback as an input, or n/a when there
        /// is no fallback. A formula that is written replaces the input styling, and its step gets
        /// a check when the step has a finite value.
        /// </summary>
        private void ResolveDeferred()
        {
            // Lookups see this sheet's step rows and tables, and whatever the registry passed in
            // holds.
            var cells = new LiveCells(_sheet.Name, _rows, _tables, _registry);
            foreach (var (cell, expression, fallback, step) in _deferred)
            {
                string? text;
                try
                {
                    text = expression(cells);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
                {
                    // Not an error: the value is not reproducible from inputs on the sheet, so it is stated.
                    text = null;
                }
                if (text is null || text.Length > ExplanationSheetWriter.MaxFormulaLength)
                {
                    if (fallback is null) NotAvailable(cell);
                    else { TableValue(cell, fallback); Input(cell); }
                    continue;
                }
                cell.FormulaA1 = text;
                cell.Style.Font.FontColor = XLColor.Black;
                cell.Style.Fill.BackgroundColor = XLColor.NoColor;
                if (step?.Value is { } value && double.IsFinite(value))
                {
                    _formulaSteps[step.Key] = step;
                    // The check uses the plan's label, when there is one, so it matches the
                    // caption on the row.
                    _checks.Add(new ReportCheck(_sheet.Name, _plan?.Labels.GetValueOrDefault(step.Key) ?? step.Label, cell.Address.RowNumber,
                        ExplanationSheetWriter.NumberFormat(step.Format), value));
                }
            }
        }

        /// <summary>
        /// Writes one step row. It writes the label, the value (as text, formula, input or n/a),
        /// the unit, and the calculation, rule and notes texts. It records the row last, so later
        /// steps and the summary can refer to it.
        /// </summary>
        private void WriteStep(ExplanationStep step, bool isResult)
        {
            // A step relabelled for this item keeps that label on its row and in its check.
            var row = _row++;
            var label = _sheet.Cell(row, 1);
            // A label from the plan overrides the step's own label.
            var caption = _plan?.Labels.GetValueOrDefault(step.Key) ?? step.Label;
            label.Value = caption;
            label.Style.Alignment.WrapText = true;
            label.Style.Alignment.Indent = 1;
            var value = _sheet.Cell(row, 2);
            string? source = null;
            ReportChoice? choice = null;
            if (step.Format == ExplanationFormat.Text)
            {
                var text = TextOf(step);
                value.Value = text;
                value.Style.Alignment.WrapText = true;
                // A text step with a plan formula gets that formula later, with its current text
                // as the fallback.
                if (_plan?.Formulas.TryGetValue(step.Key, out var compute) == true)
                {
                    // The cell opens with the application's text and gets the plan's formula once the rows are known.
                    Input(value);
                    _deferred.Add((value, compute, text, step));
                }
                else
                {
                    if (step.IsInput) Input(value);
                    // A text step offers a dropdown only when its current text is one of the
                    // choice's values; otherwise the choice is dropped and no hint is added to the
                    // notes.
                    choice = _plan?.Choices.GetValueOrDefault(step.Key) ?? ReportOptions.For(step, _section.RegimeKey);
                    if (choice is not null && choice.Values.Contains(text, StringComparer.Ordinal)) _dropdowns.Add(new ReportDropdown(value, choice, caption));
                    else choice = null;
                }
            }
            else if (step.Value is not { } number || !double.IsFinite(number))
                NotAvailable(value);
            else if (_plan?.Formulas.TryGetValue(step.Key, out var compute) == true)
            {
                // The cell opens with the application's number and gets the plan's formula once the rows are known.
                value.Value = number;
                Input(value);
                // A plan formula takes precedence over the step's own expression.
                _deferred.Add((value, compute, number, step));
                value.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(step.Format);
            }
            else
            {
                // Inputs never get a formula; for other steps, Formula may return null with a
                // reason, which goes into the notes.
                var expression = step.IsInput ? null : Formula(step, out source);
                if (expression is null)
                {
                    value.Value = number;
                    Input(value);
                }
                else
                {
                    value.FormulaA1 = expression;
                    value.Style.Font.FontColor = XLColor.Black;
                    // Marks the step for an agreement check in the summary and adds its comparison
                    // to the Checks list.
                    _formulaSteps[step.Key] = step;
                    _checks.Add(new ReportCheck(_sheet.Name, caption, row, ExplanationSheetWriter.NumberFormat(step.Format), number));
                }
                value.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(step.Format);
            }
            _sheet.Cell(row, 3).Value = Unit(step);
            // A note from the plan replaces the step's calculation text.
            var calculation = _plan?.Notes.TryGetValue(step.Key, out var noted) == true ? noted : step.CalculationText;
            var referenceText = step.ReferenceText;
            var notes = Notes(step, calculation, source);
            if (choice is not null) notes = (notes + " " + ReportOptions.Hint(choice)).Trim();
            _sheet.Range(row, HowColumn, row, HowLast).Merge();
            _sheet.Range(row, RuleColumn, row, RuleLast).Merge();
            _sheet.Range(row, NotesColumn, row, NotesLast).Merge();
            _sheet.Cell(row, HowColumn).Value = calculation;
            _sheet.Cell(row, RuleColumn).Value = referenceText;
            _sheet.Cell(row, NotesColumn).Value = notes;
            foreach (var col in new[] { HowColumn, RuleColumn, NotesColumn })
                _sheet.Cell(row, col).Style.Alignment.WrapText = true;
            _sheet.Cell(row, NotesColumn).Style.Font.FontColor = XLColor.FromHtml(NoteFont);
            var textRange = _sheet.Range(row, 1, row, ExplanationSheetWriter.Widths.Length);
            textRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            if (isResult)
            {
                var range = _sheet.Range(row, 1, row, ExplanationSheetWriter.Widths.Length);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml(ResultFill);
                range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                range.Style.Border.TopBorderColor = XLColor.FromHtml(RuleColour);
                label.Style.Font.Bold = true;
                value.Style.Font.Bold = true;
            }
            // The label width is reduced by 2 for the indent, and the value column counts only for
            // text steps.
            _sheet.Row(row).Height = ExplanationSheetWriter.Height((caption, ExplanationSheetWriter.Widths[0] - 2),
                (step.Format == ExplanationFormat.Text ? value.GetString() : null, ExplanationSheetWriter.Widths[1]),
                (calculation, ExplanationSheetWriter.Span(ExplanationSheetWriter.HowColumn, ExplanationSheetWriter.HowLast)), (referenceText, ExplanationSheetWriter.Span(ExplanationSheetWriter.RuleColumn, ExplanationSheetWriter.RuleLast)),
                (notes, ExplanationSheetWriter.Span(ExplanationSheetWriter.NotesColumn, ExplanationSheetWriter.LastColumn)));
            // Recorded last, so Formula, which ran earlier for this step, saw only the rows above
            // it.
            _rows[step.Key] = row;
        }

        /// <summary>
        /// Joins the source, note, status and formula problem with spaces, dropping blanks, repeats
        /// and any part equal to the calculation text. The source loses any leading semicolons and
        /// spaces.
        /// </summary>
        private static string Notes(ExplanationStep step, string calculation, string? problem)
        {
            var parts = new List<string>();
            Add(step.Source?.Trim().TrimStart(';', ' '));
            Add(step.Note);
            if (step.Status != ExplanationStatus.Complete) Add(step.StatusText + ".");
            Add(problem);
            return string.Join(" ", parts);

            void Add(string? text)
            {
                // A note that merely restates the calculation is not a second note.
                var value = text?.Trim();
                if (string.IsNullOrEmpty(value) || value.Equals(calculation.Trim(), StringComparison.Ordinal) || parts.Contains(value, StringComparer.Ordinal)) return;
                parts.Add(value);
            }
        }

        /// <summary>
        /// Turns the step's expression into an Excel formula. Each {n} becomes B plus the row of
        /// the n-th operand's step, after following aliases. Quoted literals are copied unchanged,
        /// whitespace outside them is dropped, and other characters are copied. For example, "{0} *
        /// (1 + {1})" with operands at rows 12 and 15 gives B12*(1+B15). It returns null, with a
        /// reason in problem, when the expression fails to evaluate, has an unclosed quote, names
        /// an operand outside the list or not yet on the sheet, or grows too long.
        /// </summary>
        private string? Formula(ExplanationStep step, out string? problem)
        {
            problem = null;
            var expression = step.Expression ?? string.Empty;
            // The expression is rejected only when evaluation fails and also reports a problem.
            if (!ExplanationExpression.TryEvaluate(expression, step.Operands.Select(x => x.Value).ToArray(), out _, out var evaluationProblem)
                && evaluationProblem is not null)
            {
                problem = "The formula of this step could not be written to Excel, so the application value is shown as a fixed input.";
                return null;
            }
            var sb = new StringBuilder(expression.Length + 8 * step.Operands.Count + 16);
            for (var index = 0; index < expression.Length; index++)
            {
                var ch = expression[index];
                if (ch == '"')
                {
                    // A literal is passed through to Excel so the rest of the references stay
                    // readable. A stray quote makes the remainder unparsable; fall back to the
                    // value-as-input form below rather than emit a broken formula.
                    var close = expression.IndexOf('"', index + 1);
                    if (close < 0)
                    {
                        problem = "The formula of this step could not be written to Excel, so the application value is shown as a fixed input.";
                        return null;
                    }
                    // Copies the literal with both of its quotes.
                    sb.Append(expression, index, close - index + 1);
                    index = close;
                    continue;
                }
                if (ch == '{')
                {
                    var close = expression.IndexOf('}', index + 1);
                    // NumberStyles.None accepts digits only, so a brace that is not followed by a
                    // plain number and a closing brace is copied like any other character.
                    if (close > index && int.TryParse(expression.AsSpan(index + 1, close - index - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var operand))
                    {
                        // _rows holds only the rows written above this one, so an operand further
                        // down the sheet also fails here.
                        if (operand >= step.Operands.Count || !_rows.TryGetValue(Alias(step.Operands[operand].StepKey), out var at))
                        {
                            problem = "The step it uses (“" + (operand < step.Operands.Count ? step.Operands[operand].Label : "{" + operand.ToString(CultureInfo.InvariantCulture) + "}") + "”) is not on this sheet, so the application value is shown as a fixed input.";
                            return null;
                        }
                        sb.Append('B').Append(at.ToString(CultureInfo.InvariantCulture));
                        index = close;
                        continue;
                    }
                }
                if (!char.IsWhiteSpace(ch)) sb.Append(ch);
            }
            // When the step's value or any operand's value is missing or not finite, the formula
            // is wrapped so that an Excel error shows as n/a.
            var compact = step.Value is { } row && double.IsFinite(row) && step.Operands.All(o => o.Value is { } v && double.IsFinite(v))
                ? sb.ToString()
                : $"IFERROR({sb},\"n/a\")";
            // A valid but extreme step can exceed the cell formula limit once its references are
            // written; leave an input fallback, never a malformed formula.
            if (compact.Length <= MaxFormulaLength) return compact;
            problem = "The formula of this step is too long for an Excel cell, so the application value is shown as a fixed input.";
            return null;
        }

        /// <summary>
        /// Follows the plan's alias chain for at most eight hops, so a → b → c returns c, and a
        /// cycle stops after eight hops instead of looping.
        /// </summary>
        private string Alias(string key)
        {
            for (var hop = 0; hop < 8 && _plan?.Aliases.TryGetValue(key, out var to) == true; hop++) key = to;
            return key;
        }

        /// <summary>
        /// Writes a static reference table: its title and note, a header row, and at most
        /// MaxTableRows value rows, with a note when rows were cut, then a blank row. A table
        /// without columns writes only its title row.
        /// </summary>
        private void WriteTable(ExplanationTable table)
        {
            var columns = table.Columns;
            var title = _sheet.Cell(_row, 1);
            title.Value = string.IsNullOrWhiteSpace(table.Title) ? "Table" : table.Title;
            title.Style.Font.Bold = true;
            title.Style.Alignment.WrapText = true;
            if (!string.IsNullOrWhiteSpace(table.Note))
            {
                _sheet.Range(_row, 4, _row, 13).Merge();
                var note = _sheet.Cell(_row, 4);
                note.Value = table.Note;
                note.Style.Font.Italic = true;
                note.Style.Font.FontColor = XLColor.FromHtml(NoteFont);
                note.Style.Alignment.WrapText = true;
                _sheet.Row(_row).Height = ExplanationSheetWriter.Height((table.Title, ExplanationSheetWriter.Widths[0]), (table.Note, ExplanationSheetWriter.Span(4, 13)));
            }
            _row++;
            if (columns.Count == 0) return;

            _lastColumn = System.Math.Max(_lastColumn, columns.Count);
            var headerRow = _row++;
            for (var index = 0; index < columns.Count; index++)
            {
                var cell = _sheet.Cell(headerRow, index + 1);
                var column = columns[index];
                cell.Value = column.Format == ExplanationFormat.Amount && !string.IsNullOrWhiteSpace(column.Unit)
                    ? $"{column.Header} ({column.Unit})" : column.Header;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
                cell.Style.Alignment.WrapText = true;
            }
            _sheet.Row(headerRow).Height = 30;

            // Example: a table of 2,500 rows writes 1,000 of them and then the note "The first
            // 1,000 of 2,500 rows are shown."
            var limit = System.Math.Min(table.Rows.Count, ExplanationSheetWriter.MaxTableRows);
            for (var rowIndex = 0; rowIndex < limit; rowIndex++)
            {
                var row = _row++;
                var values = table.Rows[rowIndex];
                for (var column = 0; column < columns.Count; column++)
                {
                    var cell = _sheet.Cell(row, column + 1);
                    // A short row leaves its missing trailing cells blank.
                    TableValue(cell, column < values.Count ? values[column] : null);
                    // The number format goes only on cells that received a number, so text and Yes
                    // or No stay as written.
                    if (cell.DataType == XLDataType.Number) cell.Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(columns[column].Format);
                }
            }
            if (table.Rows.Count > limit)
            {
                var note = _sheet.Cell(_row++, 1);
                note.Value = $"The first {limit.ToString("N0", CultureInfo.InvariantCulture)} of {table.Rows.Count.ToString("N0", CultureInfo.InvariantCulture)} rows are shown.";
                note.Style.Font.Italic = true;
                note.Style.Font.FontColor = XLColor.FromHtml(MutedFont);
            }
            _row++;
        }

        /// <summary>
        /// Writes a value by its runtime type: numbers as doubles, with non-finite ones as n/a;
        /// booleans as Yes or No; dates with a day format; strings unchanged; anything else through
        /// invariant-culture conversion. Null leaves the cell untouched.
        /// </summary>
        private static void TableValue(IXLCell cell, object? value)
        {
            switch (value)
            {
                case null:
                    return;
                case double number:
                    if (double.IsFinite(number)) cell.Value = number;
                    else cell.Value = "n/a";
                    return;
                case float single:
                    if (float.IsFinite(single)) cell.Value = (double)single;
                    else cell.Value = "n/a";
                    return;
                case int whole:
                    cell.Value = whole;
                    return;
                case long big:
                    cell.Value = big;
                    return;
                case decimal amount:
                    cell.Value = (double)amount;
                    return;
                case bool flag:
                    cell.Value = flag ? "Yes" : "No";
                    return;
                case DateTime date:
                    cell.Value = date;
                    cell.Style.NumberFormat.Format = "yyyy-mm-dd";
                    return;
                case string text:
                    cell.Value = text;
                    return;
                default:
                    cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                    return;
            }
        }

        /// <summary>
        /// Writes a full-width merged text row in the given font and optional fill, then advances
        /// _row; the height is estimated over 95% of the total width of 205.
        /// </summary>
        private void Banner(string text, string font, string? fill, bool italic)
        {
            var row = _row++;
            var range = _sheet.Range(row, 1, row, ExplanationSheetWriter.Widths.Length);
            range.Merge();
            _sheet.Cell(row, 1).Value = text.Trim();
            range.Style.Alignment.WrapText = true;
            range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            range.Style.Font.FontColor = XLColor.FromHtml(font);
            range.Style.Font.Italic = italic;
            if (fill is not null) range.Style.Fill.BackgroundColor = XLColor.FromHtml(fill);
            _sheet.Row(row).Height = ExplanationSheetWriter.Height((text, ExplanationSheetWriter.Widths.Sum() * .95));
        }

        /// <summary>
        /// The unit beside a value: % for percent formats, × for factors, "years" for years, the
        /// step's unit or else the reporting currency for amounts, and nothing for text.
        /// </summary>
        private string Unit(ExplanationStep step) => step.Format switch
        {
            ExplanationFormat.Text => string.Empty,
            ExplanationFormat.Percent or ExplanationFormat.Rate or ExplanationFormat.Ratio => "%",
            ExplanationFormat.Factor => "×",
            ExplanationFormat.Years => "years",
            ExplanationFormat.Amount => string.IsNullOrWhiteSpace(step.Unit) ? _scope.ReportingCurrency : step.Unit.Trim(),
            _ => step.Unit?.Trim() ?? string.Empty,
        };

        /// <summary>
        /// Uses the text, or else the display value, and falls back to a dash so an empty value is
        /// not left blank.
        /// </summary>
        private static string TextOf(ExplanationStep step)
        {
            var text = step.Text ?? step.DisplayValue;
            return string.IsNullOrWhiteSpace(text) ? "—" : text;
        }

        /// <summary>
        /// Marks a value the user may edit with the blue input font and fill; ResolveDeferred
        /// clears both when a formula replaces the value.
        /// </summary>
        private static void Input(IXLCell cell)
        {
            cell.Style.Font.FontColor = XLColor.FromHtml(ExplanationSheetWriter.InputFont);
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(ExplanationSheetWriter.InputFill);
        }

        /// <summary>
        /// Shows n/a in a muted italic font, so a missing value reads differently from zero.
        /// </summary>
        private static void NotAvailable(IXLCell cell)
        {
            cell.Value = "n/a";
            cell.Style.Font.FontColor = XLColor.FromHtml(ExplanationSheetWriter.MutedFont);
            cell.Style.Font.Italic = true;
        }

        /// <summary>What the summary lists: the result blocks, the block that holds the total, and the other blocks.</summary>
        private sealed record SummaryPlan(List<int> Results, int? TotalBlock, ExplanationStep? Total, List<int> Others, bool HasShares)
        {
            /// <summary>The rows the summary runs to, counted exactly the way writing it does.</summary>
            internal int Rows => 1 + Results.Count + (Total is not null && TotalBlock is null ? 1 : 0) + (Others.Count == 0 ? 0 : 2 + Others.Count);
        }
    }
}
