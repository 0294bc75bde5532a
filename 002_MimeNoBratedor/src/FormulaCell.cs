namespace MimeNo.Bratedor;

/// <summary>
/// A worksheet cell that preserves the original XLSX formula text.
/// </summary>
public sealed record FormulaCell(string Formula, double CachedValue);
