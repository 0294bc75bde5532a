namespace MimeNo.Services;

/// <summary>
/// One line of a workbook's Checks sheet: an Excel formula in column B of <paramref name="Row"/> on
/// <paramref name="Sheet"/>, compared with the application's value. Without a stored
/// <paramref name="ApplicationValue"/> the application side is read from column C of the same row,
/// where the sheet keeps its fixed copy.
/// </summary>
internal sealed record ReportCheck(string Sheet, string Label, int Row, string NumberFormat, double? ApplicationValue)
{
    /// <summary>The cell that holds the Excel calculation, as a sheet-qualified reference.</summary>
    internal string Excel => $"{Quoted}!B{Row}";

    /// <summary>The cell that holds the application's fixed value, as a sheet-qualified reference.</summary>
    internal string Application => $"{Quoted}!C{Row}";

    private string Quoted => $"'{Sheet.Replace("'", "''", StringComparison.Ordinal)}'";
}
