using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Article references (and optional notes) keyed by valuation category for explanation generation.
/// </summary>
/// <remarks>
/// Notes are rendered as parenthetical suffixes, and empty or whitespace-only notes
/// are suppressed entirely.
/// </remarks>
/// <param name="MarketValue">Legal reference for market-value measurement.</param>
/// <param name="Hierarchy">Legal reference for fair-value hierarchy classification.</param>
/// <param name="BestEstimate">Legal reference for BEL/premium-provision measurement.</param>
/// <param name="RiskFreeRates">Legal reference for discount-rate term-structure use.</param>
/// <param name="VolatilityAdjustment">Legal reference for volatility-adjustment use.</param>
/// <param name="MatchingAdjustment">Legal reference for matching-adjustment use.</param>
/// <param name="LookThrough">Legal reference for look-through treatment.</param>
/// <param name="AssetsNote">Optional qualifier for asset-related sentences.</param>
/// <param name="BestEstimateNote">Optional qualifier for insurance-portfolio sentences.</param>
/// <param name="LookThroughNote">Optional qualifier for fund/holding sentences.</param>
/// <param name="BalanceSheetNote">Optional qualifier for balance-sheet-value totals.</param>
public sealed record ValuationReferences(
    RegulationReference MarketValue,
    RegulationReference Hierarchy,
    RegulationReference BestEstimate,
    RegulationReference RiskFreeRates,
    RegulationReference VolatilityAdjustment,
    RegulationReference MatchingAdjustment,
    RegulationReference LookThrough,
    string AssetsNote,
    string BestEstimateNote,
    string LookThroughNote,
    string BalanceSheetNote)
{
    /// <summary>
    /// Unlike the positional references and notes, this flag is not a constructor parameter, so it
    /// stays false unless set in an object initializer or a with-expression. Being an init-only
    /// property of the record, it still takes part in value equality and in the generated ToString,
    /// so two instances with identical references but different flags compare unequal.
    /// </summary>
    public bool SolvencyII { get; init; }

    /// <summary>
    /// Formats a note as a parenthetical qualifier,
    /// or returns an empty string when no content is supplied.
    /// </summary>
    public static string InBrackets(string note) => string.IsNullOrWhiteSpace(note) ? string.Empty : $" ({note})";
}
