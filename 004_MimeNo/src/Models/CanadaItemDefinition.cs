namespace MimeNo.Models;

/// <summary>Definition of one Canadian workbook item: its key, meaning, what a
/// blank value means, and whether it is a rate.</summary>
public sealed record CanadaItemDefinition(string Key, string Meaning,
  string BlankMeans, bool IsRate = false);
