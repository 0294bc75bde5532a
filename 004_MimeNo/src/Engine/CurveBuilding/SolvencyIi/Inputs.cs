namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// One row of the curve-dataset parameter table.
/// </summary>
public sealed record CurrencyParameterInput(
    string DataSetId,
    string Currency,
    string Name,
    int FspYears,
    double UfrDiscrete,
    double SteadyStateAlpha)
{
    /// <summary>
    /// Stored as a single unparsed string; defaults to empty rather than null, so a row built
    /// without it still gives consumers a non-null value.
    /// </summary>
    public string DltTenors { get; init; } = string.Empty;
    public string Instrument { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to zero when not set, so a row built without a frequency reads as zero, not as a
    /// missing value.
    /// </summary>
    public int CouponFrequency { get; init; }
    /// <summary>
    /// Held in basis points as given in the row; defaults to zero when unset.
    /// </summary>
    public double CuraBps { get; init; }
    public string Source { get; init; } = string.Empty;
}

/// <summary>
/// One row of the per-currency convergence parameter set.
/// </summary>
public sealed record ConvergenceParameterInput(
    string DataSetId,
    string Currency,
    int ApplicationYear,
    ConvergenceRegime Regime,
    double Alpha);

/// <summary>
/// One row of the LLFR component table.
/// </summary>
public sealed record LlfrComponentInput(
    string DataSetId,
    string Currency,
    double MaturityYears,
    double Weight);

/// <summary>
/// One row of the country parameter table.
/// </summary>
public sealed record CountryParameterInput(
    string DataSetId,
    string Country,
    string Name,
    string Currency,
    bool IsEuroArea,
    bool UsesPeer,
    string PeerCountry,
    bool IsEea);
