using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Resolves how a run feeds the 2025 RBC forecast. An explicitly selected mode wins; otherwise a
/// run carrying any workpaper table is the workpaper mode, a run carrying only statutory line
/// items is the line-item mode, and a run carrying neither falls back to the workpaper mode.
/// </summary>
public static class NaicInputModes
{
    public static NaicInputMode Resolve(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // An explicit mode wins even when the run holds data only for the other mode.
        if (run.NaicRbcSettings?.InputMode is { } selected) return selected;
        // Workpaper tables are checked before line items, so a run carrying both resolves to the
        // workpaper mode.
        if (HasLegacyWorkpapers(run)) return NaicInputMode.Workpapers;
        // A run with neither workpapers nor line items falls back to the workpaper mode.
        return run.NaicLineItems?.HasAnyInput == true ? NaicInputMode.LineItems : NaicInputMode.Workpapers;
    }

    /// <summary>
    /// True when any one of these collections has at least one row; null collections count as
    /// empty, so a run with none set returns false.
    /// </summary>
    public static bool HasLegacyWorkpapers(RunModel run) =>
        (run.NaicFactorPacks?.Count ?? 0) > 0 ||
        (run.NaicAssetClassifications?.Count ?? 0) > 0 ||
        (run.NaicAssetFactors?.Count ?? 0) > 0 ||
        (run.NaicMortgageExposures?.Count ?? 0) > 0 ||
        (run.NaicRealEstateExposures?.Count ?? 0) > 0 ||
        (run.NaicOtherAssetExposures?.Count ?? 0) > 0 ||
        (run.NaicAffiliateExposures?.Count ?? 0) > 0 ||
        (run.NaicFormulaFactors?.Count ?? 0) > 0 ||
        (run.NaicFormulaLines?.Count ?? 0) > 0 ||
        (run.NaicCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicStatutoryBalanceSheetLines?.Count ?? 0) > 0 ||
        (run.NaicPcFactors?.Count ?? 0) > 0 ||
        (run.NaicPcUnderwritingLines?.Count ?? 0) > 0 ||
        (run.NaicPcComponentLines?.Count ?? 0) > 0 ||
        (run.NaicPcCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicHealthFactors?.Count ?? 0) > 0 ||
        (run.NaicHealthComponentLines?.Count ?? 0) > 0 ||
        (run.NaicHealthCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicProjectionComponents?.Count ?? 0) > 0 ||
        (run.NaicProjectionCapital?.Count ?? 0) > 0 ||
        (run.NaicProjectionStatutoryLines?.Count ?? 0) > 0 ||
        (run.NaicProjectionStatutoryControls?.Count ?? 0) > 0 ||
        (run.NaicLifeProjectionCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicPcProjectionComponents?.Count ?? 0) > 0 ||
        (run.NaicPcProjectionCapital?.Count ?? 0) > 0 ||
        (run.NaicPcProjectionCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicPcProjectionFormula?.Count ?? 0) > 0 ||
        (run.NaicHealthProjectionComponents?.Count ?? 0) > 0 ||
        (run.NaicHealthProjectionCapital?.Count ?? 0) > 0 ||
        (run.NaicHealthProjectionCapitalLines?.Count ?? 0) > 0 ||
        (run.NaicHealthProjectionFormula?.Count ?? 0) > 0;
}
