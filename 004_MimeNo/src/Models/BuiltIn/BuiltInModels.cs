namespace MimeNo.Models.BuiltIn;


/// <summary>
/// One row of the spread-risk parameter table: a regime's treatment of an asset class.
/// </summary>
/// <param name="Regime">The regime the row belongs to.</param>
/// <param name="Treatment">
/// The matching key, such as a credit quality step, an issuer group or a jurisdictional bucket.
/// </param>
/// <param name="Rule">
/// How the factor is built from the row, e.g. a flat rate or a duration-adjusted one.
/// </param>
/// <param name="Cqs">Which bond credit-quality-step column applies to the row.</param>
/// <param name="DurationFrom">Lower bound of the duration range in years.</param>
/// <param name="DurationTo">Upper bound of the duration range in years.</param>
/// <param name="A">The flat spread fraction, or the intercept on duration-adjusted rows.</param>
/// <param name="B">The slope per year of duration on duration-adjusted rows.</param>
/// <param name="Anchor">The anchor or multiplier used by the row's rule.</param>
/// <param name="Cap">The ceiling applied by the row's rule.</param>
public readonly record struct BuiltInSpreadParameterRow(
    Regime Regime,
    string Treatment,
    string Rule,
    int Cqs,
    double DurationFrom,
    double DurationTo,
    double A,
    double B,
    double Anchor,
    double Cap);

/// <summary>
/// One cell of the nonlife premium/reserve correlation matrices: the correlation
/// coefficient between two business lines.
/// </summary>
public readonly record struct BuiltInNonLifeCorrelationRow(
    string Group1,
    string Group2,
    double PremiumCorrelation,
    double ReserveCorrelation);

/// <summary>
/// One row of the annex credit-cost tables: the BSCR per-year default cost for one asset type
/// and one tenor year, with one column per rating (1 to 8).
/// </summary>
public readonly record struct BuiltInCreditCostRow(
    string TableId,
    string AssetType,
    string Component,
    int TenorYear,
    double Rating1,
    double Rating2,
    double Rating3,
    double Rating4,
    double Rating5,
    double Rating6,
    double Rating7,
    double Rating8,
    string ApprovalReference,
    string Rationale)
{
    /// <summary>
    /// The per-year default cost at credit-quality step or PD class <paramref name="rating"/>
    /// (1 to 8).
    /// </summary>
    public double Rate(int rating) => rating switch
    {
        1 => Rating1,
        2 => Rating2,
        3 => Rating3,
        4 => Rating4,
        5 => Rating5,
        6 => Rating6,
        7 => Rating7,
        8 => Rating8,
        _ => throw new ArgumentOutOfRangeException(nameof(rating), rating, "BSCR ratings run from 1 to 8."),
    };
}

/// <summary>
/// How one table's Built-in rows entered a workbook assumption set: which table, how many rows the
/// workbook carries, how many Built-in rows were used, and how many Built-in rows replaced
/// workbook rows.
/// </summary>
public sealed record BuiltInTableMerge(string Table, int WorkbookRows, int BuiltInRowsUsed, int BuiltInRowsReplaced)
{
    /// <summary>True when any Built-in row is in effect — including a table supplied Built-in only.</summary>
    public bool UsesBuiltIn => BuiltInRowsUsed > 0;

    /// <summary>True when no workbook row exists and the Built-in set stands alone.</summary>
    public bool BuiltInOnly => WorkbookRows == 0 && BuiltInRowsUsed > 0;
}
