using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// A positional record, so two instances compare equal when the worksheet, section, both rows and
/// the checks list compare equal. Dropdowns and Agreements also join that comparison even though
/// they are set by init.
/// </summary>
internal sealed record ExplanationSheet(
    /// <summary>
    /// The sheet that holds the explanation.
    /// </summary>
    IXLWorksheet Sheet,
    /// <summary>
    /// Where the explanation comes from.
    /// </summary>
    ExplanationSection Section,
    /// <summary>
    /// The row of the headline number in column B, or `0` when there isn't one.
    /// </summary>
    int HeadlineRow,
    /// <summary>
    /// The row in column A that the Summary points at.
    /// </summary>
    int SummaryRow,
    /// <summary>
    /// The checks the Summary totals.
    /// </summary>
    IReadOnlyList<ReportCheck> Checks)
{
    /// <summary>
    /// The dropdowns the sheet needs to hand back.
    /// </summary>
    internal IReadOnlyList<ReportDropdown> Dropdowns { get; init; } = Array.Empty<ReportDropdown>();

    /// <summary>
    /// The cells and rows that have to agree.
    /// </summary>
    internal IReadOnlyList<(IXLCell Cell, int Row)> Agreements { get; init; } = Array.Empty<(IXLCell, int)>();

    /// <summary>
    /// Name and both addresses read the worksheet name on each call, so a rename shows up at once.
    /// </summary>
    internal string Name => Sheet.Name;

    /// <summary>
    /// Zero or a negative row means no headline, and HeadlineExcel would then point at row 0, so
    /// callers should check this first.
    /// </summary>
    internal bool HasHeadline => HeadlineRow > 0;

    /// <summary>
    /// The headline as a sheet-qualified Excel address in column B.
    /// </summary>
    internal string HeadlineExcel => $"'{Sheet.Name}'!B{HeadlineRow}";

    /// <summary>
    /// The sheet-qualified address in column A that the Summary points at.
    /// </summary>
    internal string SummaryAddress => $"'{Sheet.Name}'!A{Math.Max(1, SummaryRow)}";
}
