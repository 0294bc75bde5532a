namespace MimeNo;

/// <summary>
/// Outcome of the cashflow calculation path.
/// </summary>
public enum CashflowSuiteOutcome
{
    /// <summary>
    /// Default value, so an uninitialised outcome reads as no cashflow step having completed.
    /// </summary>
    None,
    SavedExplicitSchedule,
    ConvertedToExplicitSchedule,
    RevertedToGeneratedModel,
}
