using System;

namespace MimeNo.Services;

/// <summary>How a keyed source's data is laid out: where it came from and how it parses.</summary>
/// <param name="Path">Path to the underlying file.</param>
/// <param name="Format">"xlsx" or "csv" (case-insensitive).</param>
/// <param name="Sheet">Worksheet name (xlsx only).</param>
/// <param name="HeaderRow">1-based row holding the column headers.</param>
/// <param name="Delimiter">CSV field delimiter.</param>
/// <param name="DecimalSeparator">CSV numeric decimal separator.</param>
/// <param name="EncodingName">CSV file encoding name.</param>
/// <param name="ByteOrderMark">Whether the file carries a byte order mark.</param>
public sealed record TptSourceLayout(
    string Path,
    string Format,
    string Sheet,
    int HeaderRow,
    char Delimiter = ',',
    char DecimalSeparator = '.',
    string EncodingName = "utf-8",
    bool ByteOrderMark = false)
{
    /// <summary><see langword="true"/> for a CSV source, <see langword="false"/> otherwise.</summary>
    public bool IsCsv => Format.Equals("csv", StringComparison.OrdinalIgnoreCase);
}
