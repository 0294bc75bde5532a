namespace MimeNo.Optimiser;

/// <summary>Layout of the input workbook's tables.</summary>
public static class SchemaRegistry
{
    /// <summary>Every table sheet holds its column headers on row 6, its data from row 7.</summary>
    public const int HeaderRow = 6;
}
