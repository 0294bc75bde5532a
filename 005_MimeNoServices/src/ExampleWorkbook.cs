/*
 * Immutable record describing one example workbook, with its file name and list of regimes.
 */
using System.Collections.Generic;

namespace MimeNo.Services;

public sealed record ExampleWorkbook(
    string Id,
    string FileName,
    string Title,
    string Group,
    string Description,
    IReadOnlyList<string> Regimes);
