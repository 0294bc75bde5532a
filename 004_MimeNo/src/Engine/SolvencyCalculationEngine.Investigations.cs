/*
 * Builds an "Other Regimes" basis from a Solvency II calculation package and exposes asset
 * investigations that replay the scenario workflow for a single asset. OtherRegimesBasis
 * recalculates liabilities on the run's Other Regimes view, reapplies reinsurance and rebuilds the
 * dependent summary totals on shallow copies, then stores the result on the source package as a
 * cache. CalculateRegime and IsRegimeCalculationFailure decide which exceptions are recorded per
 * regime rather than thrown. ReportAssetProgress throttles progress callbacks. InvestigateAsset
 * prepares the active scenario, runs the shared core, checks the spread factor against the stored
 * stress and captures ICS and Bermuda evidence.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    // Additive Other Regimes basis: rebuild only the liability results and the summary totals that
    // depend on them. Existing Solvency outputs remain the package truth.
    internal static (RunModel Run, CalculationPackage Shared) OtherRegimesBasis(
        RunModel run,
        CalculationPackage package,
        bool projectionOptimized = false)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        // With Solvency II off, the caller's run and package are returned unchanged and no Other
        // Regimes view is built.
        if (!IsSolvencyIiEnabled(run)) return (run, package);
        var view = run.OtherRegimesView();
        var cached = package.OtherRegimesBasis;
        // A cached basis is paired with a freshly built view, so repeat calls skip the liability
        // recalculation.
        if (cached is not null) return (view, cached);
        // With no liabilities, or no Solvency II adjustment that moves best estimates, the
        // original package is returned as the basis and nothing is cached.
        if (package.Liabilities.Count == 0 || !SolvencyIiChangesTheBestEstimates(run)) return (view, package);
        var curves = new CurveSet(view.Curves, false);
        var liabilities = projectionOptimized
            ? CalculateProjectedLiabilitiesStreaming(view, curves)
            : view.Liabilities.Select(liability =>
            {
                try { return CalculateLiability(view, liability, curves); }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation passes through untouched; any other failure is rethrown with
                    // the liability's id and name so the failing item can be identified.
                    throw new InvalidDataException($"Liability calculation failed for '{liability.Id}' ({liability.Name}): {exception.Message}", exception);
                }
            }).ToList();
        ReinsuranceAsset.Apply(view, liabilities);
        // Shallow copies keep the source package's summary and liability list as they are, though
        // nested objects may still be shared.
        var summary = package.Summary.ShallowCopy();
        summary.BestEstimateLiabilities = liabilities.Sum(liability => liability.BaseBel);
        summary.ReinsuranceRecoverables = liabilities.Sum(liability => liability.ReinsuranceRecoverable);
        summary.TotalAssets = summary.PhysicalAssets + summary.DerivativeAssets + summary.FinancingAssets
                              + summary.ReinsuranceRecoverables;
        var derived = package.ShallowCopy();
        // Keeps the derived package from holding a nested basis of its own.
        derived.OtherRegimesBasis = null;
        derived.Liabilities = liabilities;
        derived.Summary = summary;
        package.OtherRegimesBasis = derived;
        return (view, derived);
    }

    /// <summary>
    /// True when any liability has a nonzero matching adjustment rate, or volatility adjustment is
    /// on (the liability setting falls back to the run's), or it has a nonzero dynamic lapse
    /// sensitivity together with a finite, nonzero scenario risk-free change.
    /// </summary>
    private static bool SolvencyIiChangesTheBestEstimates(RunModel run) =>
        IsSolvencyIiEnabled(run) && run.Liabilities.Any(liability =>
            SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability) != 0 ||
            (liability.UseVa ?? run.UseVa) ||
            (Math.Abs(liability.DynamicLapseSensitivity) > 1e-12 &&
             double.IsFinite(liability.ScenarioRiskFreeChange) && Math.Abs(liability.ScenarioRiskFreeChange) > 1e-15));

    private static void CalculateRegime(CalculationPackage package, string regime, bool containFailure, Action calculate)
    {
        // Without containment, every exception reaches the caller.
        if (!containFailure)
        {
            calculate();
            return;
        }
        // Only the exception types accepted by IsRegimeCalculationFailure are stored, keyed by
        // regime, and a later failure overwrites an earlier message; all other types propagate.
        try
        {
            calculate();
        }
        catch (Exception exception) when (IsRegimeCalculationFailure(exception))
        {
            package.RegimeFailures[regime] = exception.Message;
        }
    }

    internal static bool IsRegimeCalculationFailure(Exception ex) =>
        ex is InvalidOperationException or InvalidDataException or ArgumentException
            or KeyNotFoundException or ArithmeticException;

    private static void ReportAssetProgress(Action<int, int>? progress, int completed, int total)
    {
        if (progress is null) return;
        // A negative total becomes 0 and completed is clamped into 0..total, so (0, 0) is still
        // reported once.
        total = Math.Max(0, total);
        completed = Math.Clamp(completed, 0, total);
        if (total == 0 || completed == 0 || completed == total)
        {
            progress(completed, total);
            return;
        }
        // Outside the start and end, calls are thinned to about a hundred: with total 250 the step
        // is 2, so only even counts are reported; with total 50 the step is 1 and every count is
        // reported.
        var step = Math.Max(1, total / 100);
        if (completed % step == 0) progress(completed, total);
    }

    // Every investigation validates the active scenario and executes the same prepared workflow as
    // Run. The basic item methods then expose their internal steps without a divergent view workflow.
    public AssetInvestigation InvestigateAsset(RunModel run, AssetInput asset)
    {
        var scenario = NormalizeScenario(run, run.ActiveScenario);
        var keyRateBucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        // The base scenario works on a deep clone, so the investigation never changes the caller's
        // run.
        var scenarioRun = scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
            ? DeepClone(run) : PrepareScenarioRun(run, scenario, keyRateBucket);
        // The asset is found in the prepared scenario run by case-insensitive id; an id that is
        // missing there throws.
        var scenarioAsset = scenarioRun.Assets.FirstOrDefault(x => x.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Asset '{asset.Id}' is not in the run.");
        var investigation = InvestigateAssetCore(scenarioRun, scenarioAsset);
        investigation.ActiveScenario = scenario;
        investigation.ActiveKeyRateBucket = keyRateBucket;
        // The target value comes from the caller's asset, not the scenario-adjusted copy.
        investigation.TargetMarketValue = EffectiveMarketValue(asset);
        if (IsSolvencyIiEnabled(scenarioRun) && !scenarioAsset.IsFund)
        {
            var snapshot = investigation.CalculationSnapshot;
            if (snapshot is not null)
            {
                try
                {
                    var spreadFactor = new SpreadRiskCalculator(scenarioRun.SpreadParameters).Calculate(
                        scenarioAsset, scenarioRun.Regime, IsFixedIncomeModelAsset(scenarioAsset) ? investigation.Result.SpreadRiskDuration : null,
                        snapshot.AlvirioSpreadWorkpaper);
                    // The workpaper is linked only when the recalculated stress is finite and
                    // within 1e-12 of the stored spread stress; otherwise its Stress output is
                    // removed.
                    if (double.IsFinite(spreadFactor.Stress) && Math.Abs(spreadFactor.Stress - investigation.Result.SpreadStress) <= 1e-12)
                    {
                        snapshot.AlvirioSpreadEvidenceNote = "Table lookup, duration floor, cap and any collateral/solvency-ratio interpolation reconcile to the stored spread factor. These steps do not refit an effective capital/exposure factor.";
                    }
                    else
                    {
                        snapshot.AlvirioSpreadWorkpaper.Outputs.Remove("Stress");
                        snapshot.AlvirioSpreadEvidenceNote = "The recalculated table factor does not reconcile to the stored factor, so it is not linked.";
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or ArithmeticException)
                {
                    // On these exception types every workpaper output is dropped and the stored
                    // factor is left as the only figure; other exceptions propagate.
                    snapshot.AlvirioSpreadWorkpaper.Outputs.Clear();
                    snapshot.AlvirioSpreadEvidenceNote = "Table-factor steps unavailable: " + exception.Message + ". The stored factor is shown as an input; no replacement factor is fitted.";
                }
            }
        }
        MimeNo.Engine.Ics.IcsItemCalculationEvidence.CaptureAsset(investigation);
        MimeNo.Engine.Ics.IcsItemCalculationEvidence.CaptureAssetNdsr(investigation);
        MimeNo.Engine.Bermuda.BermudaItemCalculationEvidence.Capture(investigation.CalculationSnapshot, "Asset", scenarioAsset.Id);
        return investigation;
    }

    // Projection evidence supplies a precomputed result. Keep it on this same
    // assembly-internal workflow.
    internal AssetInvestigation InvestigateAssetForProjection(
        RunModel run,
        AssetInput asset,
        AssetResult precomputedResult)
    {
        // The precomputed result is passed to the core unchanged, with no scenario preparation,
        // spread reconciliation or evidence capture.
        return InvestigateAssetCore(run, asset, precomputedResult);
    }
}
