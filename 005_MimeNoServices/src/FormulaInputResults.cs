using System.Globalization;

using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>The value each formula returns, as the application evaluates it, and whether that value is
/// the one the workbook shows for it.</summary>
internal sealed class FormulaInputResults
{
    private const int CellsReported = 20;

    /// <summary>How many formula cells the application calculated itself.</summary>
    internal int FormulaCount
    { get; private set; }

    // sheet, cell, formula, stored result, calculated result - the result the workbook stores is not
    // what the formula gives, so the formula's result is used.
    private readonly List<(string Sheet, string Cell, string Formula, XLCellValue Stored, XLCellValue Calculated)> _differ = [];

    // sheet, cell, formula, result - no result the workbook stores, so the result the formula gives is
    // used.
    private readonly List<(string Sheet, string Cell, string Formula, XLCellValue Result)> _unsaved = [];

    // sheet, cell - cells whose stored result is used because the formula cannot be calculated.
    private readonly List<(string Sheet, string Cell)> _savedUsed = [];

    // sheet, cell, formula, result - no result the workbook stores, and the formula gives an error or
    // cannot be calculated; the cell is read as blank.
    private readonly List<(string Sheet, string Cell, string Formula, XLCellValue Result)> _unreadable = [];

    // sheet, cell, formula, error - the formula gives the same error the workbook stores.
    private readonly List<(string Sheet, string Cell, string Formula, XLCellValue Error)> _errors = [];

    /// <summary>
    /// Instances are made only through Resolve.
    /// </summary>
    private FormulaInputResults()
    {
    }

    /// <summary>The application's own evaluation of every formula in the workbook. Per formula cell:
    /// a result that differs from the result the workbook stores, no result the workbook stores (the
    /// formula's own result is used), an error the workbook stores as well, or a result that cannot be
    /// calculated although the workbook stores one (the stored result is used). Each evaluated cell is
    /// left holding the value that is used; a cell with no usable value is left blank.</summary>
    internal static FormulaInputResults Resolve(XLWorkbook workbook)
    {
        var results = new FormulaInputResults();

        var cells = workbook.Worksheets
            .SelectMany(sheet => sheet.CellsUsed(XLCellsUsedOptions.AllContents))
            .Where(c => c.HasFormula).ToList();
        if (cells.Count == 0)
            return results;

        // The results the workbook stores, cell by cell.
        var saved = cells.Select(c => c.CachedValue).ToList();
        // The stored results are read into a list before any formula is invalidated, because
        // invalidating discards the cached value that the comparison needs.
        foreach (var cell in cells)
            cell.InvalidateFormula();

        // Cells are visited in the order the sheets list them. A frozen cell keeps its value in
        // place of its formula, so formulas evaluated later read the value already settled here.
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            var formula = "=" + cell.FormulaA1;

            // This is a plain text match, so any formula containing HYPERLINK( anywhere is skipped
            // from counting and reporting, not only a bare hyperlink.
            if (IsNavigation(formula))
            {
                // Hyperlink cells are evaluated but neither counted nor reported.
                TryCalculate(cell, out _);
                continue;
            }

            results.FormulaCount++;

            var sheet = cell.Worksheet.Name;
            var address = cell.Address.ToString() ?? string.Empty;
            var stored = saved[i];
            // A stored error is not a known result, so it never wins over a formula that cannot be
            // calculated.
            var storedKnown = !stored.IsBlank && !stored.IsError;

            if (TryCalculate(cell, out var calculated) && !calculated.IsError)
            {
                if (Same(stored, calculated))
                    Freeze(cell, stored);
                else
                {
                    // A stored error paired with a calculated non-error value is reported as a
                    // difference, not as a missing result.
                    if (storedKnown || stored.IsError)
                        results._differ.Add((sheet, address, formula, stored, calculated));
                    else
                        results._unsaved.Add((sheet, address, formula, calculated));
                    // Dependent formulas use this result, as Excel does.
                    Freeze(cell, calculated);
                }
            }
            else if (storedKnown)
            {
                // The formula cannot be calculated, but the workbook stores a result; that one is used.
                results._savedUsed.Add((sheet, address));
                Freeze(cell, stored);
            }
            else if (calculated.IsError && stored.IsError
                && calculated.GetError() == stored.GetError())
            {
                // The formula gives the error the workbook stores for it.
                results._errors.Add((sheet, address, formula, calculated));
            }
            else
            {
                // No value the workbook stores and none the formula gives: the cell is read as blank.
                results._unreadable.Add((sheet, address, formula, calculated));
                Freeze(cell, Blank.Value);
            }
        }

        return results;
    }

    /// <summary>States what the evaluation found on the import report, with how many formulas it
    /// covered.</summary>
    internal void AddTo(WorkbookImportDiagnostics diagnostics)
    {
        diagnostics.FormulaCellCount = FormulaCount;

        var sampled = 0;
        foreach (var (sheet, cell, formula, stored, calculated) in _differ)
        {
            // The counter is shared with the next loop, so both lists together give at most 20
            // cells. For example, 15 differing and 10 unsaved cells report 15 plus 5.
            if (sampled++ >= CellsReported)
                break;

            var saved = stored.IsError ? $"an error ({Show(stored)})" : Show(stored);
            Add(diagnostics, WorkbookIssueSeverity.Warning, sheet, cell,
                $"The result saved in the workbook for {Short(formula)} is {saved}, but the formula gives {Show(calculated)}. The formula's result, {Show(calculated)}, is used.",
                "Recalculate and save the workbook in Excel, then open it again, so that it shows the value the calculation uses.");
        }

        foreach (var (sheet, cell, formula, result) in _unsaved)
        {
            if (sampled++ >= CellsReported)
                break;

            Add(diagnostics, WorkbookIssueSeverity.Warning, sheet, cell,
                $"No result is saved in the workbook for {Short(formula)}. The formula's result, {Show(result)}, is used.",
                "Recalculate and save the workbook in Excel (a program other than Excel may save formulas without their results), then open it again.");
        }

        // Cells past the limit of those two cases are stated together.
        var extra = _differ.Count + _unsaved.Count - CellsReported;
        if (extra > 0)
        {
            var more = _differ.Select(x => (x.Sheet, x.Cell))
                .Concat(_unsaved.Select(x => (x.Sheet, x.Cell))).Skip(CellsReported).ToList();
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Workbook", Places(more),
                $"{extra} more formula cells have a saved result that differs from their formula's result, or none; the formulas' results are used.",
                "Recalculate and save the workbook in Excel, then open it again, so that it shows the value the calculation uses.");
        }

        foreach (var (sheet, cell, formula, result) in _unreadable)
        {
            Add(diagnostics, WorkbookIssueSeverity.Warning, sheet, cell,
                $"No result is saved in the workbook for {Short(formula)}, and {(result.IsError ? $"the formula gives an error ({Show(result)})." : "the application cannot calculate the formula.")} The cell is read as blank.",
                "Recalculate and save the workbook in Excel, or enter the value instead of the formula, then open the workbook again.");
        }

        foreach (var (sheet, cell, formula, result) in _errors)
        {
            Add(diagnostics, WorkbookIssueSeverity.Warning, sheet, cell,
                $"The formula {Short(formula)} gives an error ({Show(result)}), as saved in the workbook.",
                "Correct the formula or its inputs in Excel, then save and open the workbook again.");
        }

        if (_savedUsed.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Workbook", Places(_savedUsed),
                $"The application cannot calculate {_savedUsed.Count} formula{(_savedUsed.Count == 1 ? string.Empty : "s")}; the result{(_savedUsed.Count == 1 ? string.Empty : "s")} saved in the workbook {(_savedUsed.Count == 1 ? "is" : "are")} used.",
                "Recalculate and save the workbook in Excel after changing the inputs of these formulas.");

        // Issues are sorted once, after every case has been added, so the order of the loops above
        // does not decide the report order.
        diagnostics.SortIssues();
    }

    private static void Add(WorkbookImportDiagnostics diagnostics, WorkbookIssueSeverity severity,
        string sheet, string cell, string message, string action)
    {
        diagnostics.Add(
            new WorkbookImportIssue(severity, sheet, cell, message, action) { Tab = sheet, TabLocation = cell });
    }

    /// <summary>
    /// At most 12 places are named. For 30 cells, 12 are listed followed by "and 18 more".
    /// </summary>
    private static string Places(List<(string Sheet, string Cell)> cells)
        => string.Join(", ", cells.Take(12).Select(x => $"{x.Sheet}!{x.Cell}")) + (cells.Count > 12 ? $" and {cells.Count - 12} more" : string.Empty);

    /// <summary>Leaves the given value in the cell in place of the formula.</summary>
    private static void Freeze(IXLCell cell, XLCellValue value)
    {
        try
        {
            cell.Value = value;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException)
        { /* the cell is left as it is. */ }
    }

    // Cells with a hyperlink formula are handled apart from other formulas.
    private static bool IsNavigation(string formula)
        => formula.Contains("HYPERLINK(", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reading Value makes the library evaluate the formula. Any exception other than
    /// OutOfMemoryException counts as "cannot be calculated", so one bad function never stops the
    /// import.
    /// </summary>
    private static bool TryCalculate(IXLCell cell, out XLCellValue value)
    {
        try
        {
            value = cell.Value;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { // An error of the evaluation's own - a function the library does not carry out, or a
          // corner it mishandles: the result cannot be calculated, and the stored one keeps deciding.
            value = Blank.Value;
            return false;
        }
    }

    /// <summary>Whether the workbook's own stored result and the result the application evaluates for
    /// a formula are the same value.
    ///
    /// The comparison is what a dependent formula is calculated with, not the value's bookkeeping: a
    /// stored 0 and a blank result are the same number, and numeric results are compared within a
    /// relative tolerance. Types and text are compared as stored, and a blank and an empty text are
    /// the same.</summary>
    internal static bool Same(XLCellValue saved, XLCellValue calculated)
    {
        if (saved.IsUnifiedNumber && calculated.IsUnifiedNumber)
        {
            var a = saved.GetUnifiedNumber();
            var b = calculated.GetUnifiedNumber();
            // The tolerance is relative above a magnitude of 1 and absolute (1e-9) below it. For
            // 1,000,000 against 1,000,000.0005, the difference of 5e-4 is within 1e-3, so they are
            // the same.
            return Math.Abs(a - b) <= 1e-9 * Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        if (IsEmpty(saved) && IsEmpty(calculated))
            return true;

        // This is one-sided: only a calculated blank matches a stored 0. A stored blank against a
        // calculated 0 falls through and is treated as a difference.
        if (calculated.IsBlank && saved.IsUnifiedNumber && saved.GetUnifiedNumber() == 0d)
            return true;

        // Values of the same type are compared through their report text. Numbers past ten decimal
        // places, and times within the same day, would compare equal here, but numbers and dates
        // are normally caught by the unified-number branch first.
        return saved.Type == calculated.Type && Show(saved) == Show(calculated);
    }

    private static bool IsEmpty(XLCellValue value)
        => value.IsBlank || (value.IsText && value.GetText().Length == 0);

    /// <summary>
    /// A long formula is cut to 77 characters plus an ellipsis, giving 78 in total.
    /// </summary>
    private static string Short(string formula)
        => formula.Length <= 80 ? formula : formula[..77] + "…";

    internal static string Show(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => "blank",
        XLDataType.Boolean => value.GetBoolean() ? "TRUE" : "FALSE",
        XLDataType.Number => value.GetNumber().ToString("#,##0.##########", CultureInfo.InvariantCulture),
        XLDataType.DateTime => value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        XLDataType.TimeSpan => value.GetTimeSpan().ToString(),
        XLDataType.Text => "'" + value.GetText() + "'",
        XLDataType.Error => value.ToString(CultureInfo.InvariantCulture),
        _ => value.ToString(CultureInfo.InvariantCulture)
    };
}
