namespace MimeNo.Engine.Naic;

/// <summary>
/// The literals of the NAIC projection summary's range rows (M34/M35), as its replay log records
/// them: the exponent of the row index in the widening of the RBC range over the ten rows, and the
/// base multiplier of the quantity in the lower row (the upper row takes twice it).
/// </summary>
internal static class NaicFormulaFactorCatalog
{
    public const string RbcWideningRatePer10YearsLiteral = "2.03";
    public const string BaseRbcWideningMultiplierLiteral = "10";
}
