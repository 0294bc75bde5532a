/*
 * Data types that hold the results of a curve build: per-bond results, up and down shock curves,
 * one scenario's curves and the overall build. They only carry values; the one piece of logic is
 * the error check over the issue list. Every list property starts as an empty array, so readers
 * can loop without null checks, while the single-object properties may stay null.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Positional record, so two results are equal only when every field is equal.
/// </summary>
public sealed record ResolvedModelBondResult(
    ScopeType Scope,
    BondType BondType,
    string Name,
    double NormalisedWeight,
    double DurationYears,
    string RfrCurrency,
    string YieldKey,
    string LtasKey,
    bool IsEeaGovernment,
    double MarketYield,
    double RfrYield,
    double Spread,
    double Ltas,
    double RiskCorrection,
    double RiskCorrectedYield,
    double MarketCashFlow,
    double RfrCashFlow,
    double RcCashFlow,
    double MarketPresentValue,
    double RfrPresentValue,
    double RcPresentValue,
    string Source);

/// <summary>
/// Parameters may be null; each of the four curve lists defaults to empty.
/// </summary>
public sealed class InterestRateShockResult
{
    public ResolvedCurveParameters? UpParameters { get; init; }
    public ResolvedCurveParameters? DownParameters { get; init; }
    public IReadOnlyList<AlvirioCurvePoint> UpBaseCurve  { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public IReadOnlyList<AlvirioCurvePoint> DownBaseCurve { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public IReadOnlyList<AlvirioCurvePoint> UpVaCurve    { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public IReadOnlyList<AlvirioCurvePoint> DownVaCurve  { get; init; } = Array.Empty<AlvirioCurvePoint>();
}

public sealed class AlvirioScenarioCurves
{
    public string ScenarioName { get; init; } = string.Empty;
    public double ShockBps { get; init; }
    public IReadOnlyList<AlvirioCurvePoint> BaseRfr { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public VaResult? Va { get; init; }
    public InterestRateShockResult? InterestRateShocks { get; init; }
    public IReadOnlyList<AlvirioCurvePoint> FinalVaCurve { get; init; } = Array.Empty<AlvirioCurvePoint>();
}

/// <summary>
/// All properties are init-only, set when the object is created, except Issues, a list that code
/// can still add to afterwards.
/// </summary>
public sealed class AlvirioCurveBuild
{
    public AlvirioCurveSettings? Settings { get; init; }
    public ResolvedCurveParameters? CurveParameters { get; init; }
    public IReadOnlyList<CurrencyCurveResult> IssuerRfrCurves { get; init; } = Array.Empty<CurrencyCurveResult>();
    public IReadOnlyList<AlvirioCurvePoint> BaseRfr { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public CssrResult? Cssr { get; init; }
    public IReadOnlyList<AlvirioCurvePoint> CssrCurve { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public VaResult? Va { get; init; }
    public InterestRateShockResult? InterestRateShocks { get; init; }
    public IReadOnlyList<AlvirioCurvePoint> FinalVaCurve { get; init; } = Array.Empty<AlvirioCurvePoint>();
    public IReadOnlyList<RcsPortfolioResult> RcsPortfolios { get; init; } = Array.Empty<RcsPortfolioResult>();
    public IReadOnlyList<ResolvedModelBondResult> ResolvedModelBonds { get; init; } = Array.Empty<ResolvedModelBondResult>();
    public List<CurveBuildIssue> Issues { get; } = new();
    /// <summary>
    /// Evaluated on each read, so it turns true as soon as an issue with IsError is added; an empty
    /// list gives false.
    /// </summary>
    public bool HasErrors => Issues.Any(x => x.IsError);
}
