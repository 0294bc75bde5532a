/*
 * Groups one model's summary figures under a model name string into a single immutable value that
 * compares by value, as records do.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// The first sixteen parameters are required, and the four funding figures among them are nullable.
/// The optional ones default to null for the two CVaR bounds, to 1 for MaximumObservedLeverage, and
/// to zero for the rest.
/// </summary>
public sealed record ModelMetric(
    string Model,
    double MeanRealSurplus,
    double P05RealSurplus,
    double MedianRealAssets,
    double? FundingProbability,
    double? FundingLower,
    double? FundingUpper,
    double? MedianFunding,
    double PeakDeficitCvar,
    double PaymentFailureProbability,
    double MeanArrears,
    double MeanMissedPayments,
    double BufferBreachProbability,
    double ExpectedPeakBufferGap,
    double MeanTurnover,
    double MeanCosts,
    double? CvarLower = null,
    double? CvarUpper = null,
    double ExpectedUtility = 0,
    double GoalScore = 0,
    double EffectivePaths = 0,
    int Paths = 0,
    double UtilityFloorProbability = 0,
    double MarginCallProbability = 0,
    double FinancingDefaultProbability = 0,
    double MeanBorrowingCosts = 0,
    double MeanFinancingArrears = 0,
    double MaximumObservedLeverage = 1);
