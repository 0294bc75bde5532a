using MimeNo.Models;

namespace MimeNo.Automation;

/// <summary>
/// One item in a report: which list it is in (<see cref="Kind"/>), its id, name and currency, and the
/// <see cref="ItemCalculationSnapshot"/> of its latest run under the reporting date and return
/// currency. An item with none yet is on the book but not run.
/// </summary>
public sealed record InvestigatedItem(
    LineItemKind Kind,
    string Id,
    string Name,
    string? Currency,
    ItemCalculationSnapshot? Snapshot);
