/*
 * Holds one currency's resolved curve inputs for a data set, giving UFR in discrete and continuous
 * form.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed record ResolvedCurveParameters(
    string DataSetId,
    string Currency,
    int FspYears,
    double UfrDiscrete,
    double UfrContinuous,
    double Alpha,
    double LlfrContinuous,
    double FirstLlfrWeight,
    double LlfrWeightSum,
    string ParameterSource)
{
    /// <summary>
    /// Starts as an empty array when no object initializer sets it.
    /// </summary>
    public IReadOnlyList<double> LlfrLeftOut { get; init; } = Array.Empty<double>();
}
