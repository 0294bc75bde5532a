/*
 * Converts between A1-style cell references and 1-based column and row numbers. Parse reads the
 * leading capital letters as the column and the digits after them as the row, and ColumnLetters
 * turns a column number back into letters for ToString.
 */
using Ns = MimeNo.Services.Tailoring.XlsxNs;

namespace MimeNo.Services.Tailoring;

/// <summary>A cell reference: a 1-based column and row.</summary>
internal readonly record struct CellAddress(int Column, int Row)
{
    public static CellAddress Parse(string reference)
    {
        int i = 0, column = 0;
        // Only capitals A to Z are read, so "AB12" gives A = 1, then 1 * 26 + 2 = 28.
        while (i < reference.Length && reference[i] is >= 'A' and <= 'Z')
            column = column * 26 + (reference[i++] - 'A' + 1);

        // A reference with no leading letters, no row digits, or a sign or space in the row part
        // (NumberStyles.None) is rejected.
        if (i == 0 || i == reference.Length || !int.TryParse(reference.AsSpan(i),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var row))
            throw new FormatException($"'{reference}' is not a cell address.");
        return new CellAddress(column, row);
    }

    /// <summary>Column letters for a column number, for cell references and messages.</summary>
    public static string ColumnLetters(int column)
    {
        var letters = new System.Text.StringBuilder();
        for (; column > 0; column = (column - 1) / 26)
        {
            // Subtracting 1 first means there is no zero digit: 28 gives remainder 1 ('B'), then
            // (28 - 1) / 26 = 1 gives 'A', so "AB"; a column of 0 or less yields an empty string.
            var remainder = (column - 1) % 26;
            letters.Insert(0, (char)('A' + remainder));
        }
        return letters.ToString();
    }

    public override string ToString() =>
        ColumnLetters(Column) + Row.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
