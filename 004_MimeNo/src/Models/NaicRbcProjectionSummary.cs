namespace MimeNo.Models;

/// <summary>How the line items of a projection summary are partitioned.</summary>
public enum NaicRbcLineItemPartitionMode { Empirical }

/// <summary>How far a methodology candidate's result may be reported.</summary>
public enum NaicRbcReportingState { QualifiedFormulaResult }

/// <summary>Where the quantity index lies against the range the projection summary covers.</summary>
public enum NaicProjectionStatus { NoRisk, TooLow, InRange, TooHigh }

/// <summary>
/// One projection row of the summary: the lower and upper RBC of the row's year, the above-trend
/// test ratio and the trigger it is held to, the transaction risk and the width over the prior
/// raw RBC (null without history).
/// </summary>
public sealed record NaicRbcProjectionYear(int CalendarYear, int Row, double RangeLowerRbc, double RangeUpperRbc, double AboveTrendTestAct)
{
    public double AboveTrendTriggerApl { get; init; }
    public double TxRiskAmount { get; init; }
    public double? IncrementalWidth { get; init; }
}

/// <summary>
/// The NAIC RBC projection summary of the selected methodology candidate: the quantity index and
/// its status, the RBC range and the rows behind it, and the replay log with its SHA-256 hashes.
/// </summary>
public sealed record NaicRbcProjectionSummary(
    int FormulaYear,
    string Basis,
    string PartitionScope,
    NaicRbcLineItemPartitionMode PartitionMode,
    bool NamedScenarioDecision,
    string MethodologyCandidate,
    string MethodologyDisplayName,
    NaicRbcReportingState ReportingState,
    NaicProjectionStatus Status,
    double Quantity,
    double QuantityBaseRiskFactor,
    double? SelectedRawRbc,
    double? RangeLower,
    double? RangeUpper,
    double FinalAboveTrendTestAct,
    double FinalAboveTrendTriggerApl,
    double? PriorSelectedFinalAmount,
    double? SelectedFinalAmount,
    double TenthYearAboveTrendTestAct,
    double? SelectedRangeUpper,
    double CompanyActionLevel,
    bool Aftermath,
    string? AftermathNote,
    IReadOnlyList<NaicRbcProjectionYear> Years,
    string Log,
    string LogSha256,
    string ResultSha256);
