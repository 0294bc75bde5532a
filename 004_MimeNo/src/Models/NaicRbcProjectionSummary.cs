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

/// <summary>
/// The projection-summary selections of the NAIC settings: the quantity index, the methodology
/// candidates with the one selected, its history, and the hash of the factor table the candidates
/// were calculated on.
/// </summary>
public sealed partial class NaicRbcSettingsInput
{
    public NaicRbcQuantityIndexInput? QuantityIndex { get; set; }
    public List<NaicRbcMethodologyCandidateResult> CandidateResults { get; set; } = [];
    public string FactorHash { get; set; } = string.Empty;
    public string? SelectedMethodologyCandidate { get; set; }
    public string? SelectedMethodologyDisplayName { get; set; }
    public string SelectedPartitionScope { get; set; } = string.Empty;
    public List<NaicRbcMethodologyHistoryInput> SelectedHistory { get; set; } = [];
}

/// <summary>The quantity index, as entered: its period amounts, whose sum is the cumulative actual.</summary>
public sealed class NaicRbcQuantityIndexInput
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>One earlier raw RBC amount of the selected methodology.</summary>
public sealed class NaicRbcMethodologyHistoryInput
{
    public double RawRbcDollars { get; set; }
}

/// <summary>
/// One methodology candidate's result: the formula, pack and hashes it was calculated on, how far
/// it may be reported, its basis and final hash, and its current-period RBC.
/// </summary>
public sealed class NaicRbcMethodologyCandidateResult
{
    public string CandidateId { get; set; } = string.Empty;
    public NaicRbcFormulaType FormulaType { get; set; }
    public int FormulaYear { get; set; }
    public string FactorPackId { get; set; } = string.Empty;
    public string InputRunHash { get; set; } = string.Empty;
    public string AssumptionHash { get; set; } = string.Empty;
    public string FactorHash { get; set; } = string.Empty;
    public NaicRbcReportingState ReportingState { get; set; }
    public string Basis { get; set; } = string.Empty;
    public string BasisDisplayName { get; set; } = string.Empty;
    public string FinalHash { get; set; } = string.Empty;
    public double? SelectedCurrentPeriodRbc { get; set; }
    public NaicRbcCandidateMetrics Metrics { get; set; } = new();
}

/// <summary>The candidate's total before the zero floor or the dividend, in US dollars.</summary>
public sealed class NaicRbcCandidateMetrics
{
    public double? TotalBeforeZeroOrDividendUsd { get; set; }
}
