/*
 * Immutable rows for displaying report items, policy settings with their assumptions, and category
 * notes.
 */
namespace MimeNo.ViewModels;

public sealed record SbaDisplayItem(
    string Id,
    string Pool,
    string Currency,
    string Kind,
    string Bucket,
    double Amount,
    int Payments,
    string FirstDate,
    string LastDate);

public sealed record SbaPolicyRow(string Setting, string Assumption);

public sealed record SbaNoteRow(string Category, string Detail);
