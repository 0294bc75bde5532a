namespace MimeNo.Models;

/// <summary>
/// Sequenced, authority-bound admitted-balance amounts used to recognize
/// annual-statement capital and surplus as Total Adjusted Capital.
/// </summary>
public sealed class NaicTacBridgeLineResult
{
    public string LineId { get; set; } = string.Empty;
    /// <summary>
    /// Sequence fixes the order in which bridge lines are applied.
    /// </summary>
    public int Sequence { get; set; }
    public string Label { get; set; } = string.Empty;
    public string StatementReference { get; set; } = string.Empty;
    public double Amount { get; set; }
    public double PrimaryTacFactor { get; set; }
    public double PrimaryTacContribution { get; set; }
    /// <summary>
    /// The sensitivity contribution is recorded alongside the primary contribution but is separate
    /// from the running primary total.
    /// </summary>
    public double SensitivityContribution { get; set; }
    /// <summary>
    /// RunningPrimaryTac reads as the cumulative primary TAC after this line, so the lines must
    /// stay in Sequence order.
    /// </summary>
    public double RunningPrimaryTac { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
