using System.Collections.Generic;

namespace MimeNo.Bratedor;

/// <summary>
/// One worksheet: its name and its <paramref name="Rows"/>, each row an array of cell values.
/// </summary>
public sealed record SheetData(string Name, List<object[]> Rows);
