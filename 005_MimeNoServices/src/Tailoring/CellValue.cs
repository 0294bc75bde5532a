using System.Globalization;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// A cell's effective value, as a formula engine or a renderer would see it: blank, a number,
/// piece of text, or a logical/error value produced by a formula.
/// </summary>
internal readonly record struct CellValue(CellKind Kind, double Number = 0, string Text = "")
{
    public static readonly CellValue Blank = new(CellKind.Blank);

    public static CellValue Of(double value) => new(CellKind.Number, value);
    public static CellValue Of(string value) => new(Kind: CellKind.Text, Text: value);
    /// <summary>
    /// Logical values reuse Number as 1 or 0, so Boolean reads them back from it.
    /// </summary>
    public static CellValue Of(bool value) => new(Kind: CellKind.Boolean, Number: value ? 1 : 0);
    public static CellValue Error(string code) => new(Kind: CellKind.Error, Text: code);

    public bool IsBlank => Kind == CellKind.Blank;
    /// <summary>
    /// Empty text is treated like a blank cell, unlike IsBlank.
    /// </summary>
    public bool IsEmpty => Kind == CellKind.Blank || (Kind == CellKind.Text && Text.Length == 0);
    public bool Boolean => Number != 0;

    /// <summary>The text form an Excel user would read in the cell.</summary>
    public string? AsText() => Kind switch
    {
        CellKind.Blank => null,
        CellKind.Number => Number == Math.Floor(Number) && Math.Abs(Number) < 1e15
            ? ((long)Number).ToString(CultureInfo.InvariantCulture)
            : Number.ToString("R", CultureInfo.InvariantCulture),
        CellKind.Boolean => Boolean ? "TRUE" : "FALSE",
        _ => Text,
    };
}
