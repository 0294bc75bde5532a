/*
 * Immutable records describing an input workbook: title text, a per-sheet workflow, and optional
 * extra sheets of header-labelled rows.
 */
using System.Collections.Generic;

namespace MimeNo.Optimiser;

/// <summary>
/// Row cells are untyped and nullable, and nothing here checks row length against Headers.
/// </summary>
public sealed record InformationSheet(
    string Name,
    string Title,
    string? Note,
    IReadOnlyList<string> Headers,
    IReadOnlyList<object?[]> Rows);

/// <summary>
/// ExtraSheets defaults to null rather than an empty list.
/// </summary>
public sealed record InputWorkbookDescription(
    string Title,
    string Subtitle,
    IReadOnlyList<(string Sheet, string Description)> Workflow,
    IReadOnlyList<InformationSheet>? ExtraSheets = null);
