/*
 * Pairs a worksheet cell and label with a grouped, annotated list of allowed values.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed record ReportChoice(string Group, IReadOnlyList<string> Values, string Note, bool Drives = false);
internal sealed record ReportDropdown(IXLCell Cell, ReportChoice Choice, string Label);
