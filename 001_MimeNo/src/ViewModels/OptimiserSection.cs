using MimeNo.Engine.Explanations;

namespace MimeNo.ViewModels;

/// <summary>
/// The sections shown by the Optimiser's left rail.
/// </summary>
public enum OptimiserSection
{
    /// <summary>
    /// Order here is the declared order of rail sections; appending keeps existing numeric values
    /// unchanged.
    /// </summary>
    ImportedInputs,
    Validation,
    Assumptions,
    ScenarioSettings,
    Changes,
    Portfolio,
    ConstraintResults,
    RegimeComparison,
    ProposedTrades,
    RunLog,
    CalendarTools,
    UserGuide,
    ShadowPrices,
    LiabilityMatching,
    SbaCheck,
}
