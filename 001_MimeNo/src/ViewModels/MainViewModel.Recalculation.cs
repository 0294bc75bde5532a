/*
 * Recalculates the balance sheet and the enabled regimes, then publishes the results into the view
 * model's summaries and bound collections. Recalculate guards against re-entry with a counter and
 * a flag. A call made while another is active only sets the flag, and the active call's loop runs
 * another pass. In background mode the work runs on a serialized snapshot, and the result is
 * dropped if `_run` was replaced in the meantime. ApplyCalculationPackage stores the package in
 * `_lastCalculationPackage`, which the Bermuda-only methods later reuse or patch in place.
 */
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using MimeNo.Automation;
using MimeNo.Optimiser;
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Copies the stress collections into the run, raises change notifications for the scenario
    /// properties and clears the sensitivity results.
    /// </summary>
    private void NotifyTailoredStressStructureChanged()
    {
        // ToList makes a new list, so later edits to the bound collection do not reach the run
        // until this method runs again.
        _run.TailoredMarketStresses = TailoredMarketStresses.ToList();

        _run.TailoredMarketStressComponents = TailoredMarketStressComponents.ToList();

        RaisePropertyChanged(nameof(ScenarioValues));
        RaisePropertyChanged(nameof(ScenarioChoices));
        RaisePropertyChanged(nameof(ActiveScenarioDisplay));
        RaisePropertyChanged(nameof(SelectedTailoredMarketStressSummary));

        // Older sensitivity rows may reference named stresses that no longer
        // exist, so they are cleared.
        ClearSensitivityResults();
    }

    public void Recalculate()
    {
        // While another Recalculate call is still between its increment and its finally block,
        // this call only records the request. The active call's do-while loop sees the flag and
        // runs a fresh pass.
        if (_inlineRecalculations > 0)
        {
            _recalculationRequestedMeanwhile = true;
            return;
        }

        InvalidateRegimeActivation();
        InvalidateProjectionResults(recalculated: true);
        Interlocked.Increment(ref _recalculationVersion);
        IsRecalculationInProgress = false;
        // The counter is only raised after the early-exit check, and the finally block always
        // lowers it again.
        _inlineRecalculations++;

        try
        {
            do
            {
                // The flag is reset at the start of each pass, so only requests that arrive during
                // this pass cause another pass.
                _recalculationRequestedMeanwhile = false;

                CalculationPackage package;
                if (RunLongWorkInBackground)
                {
                    // Captured so the code can tell whether the run object was swapped while the
                    // background work ran.
                    var runAtStart = _run;
                    // The worker receives a JSON copy of the snapshot rather than the live
                    // objects, which the UI may still change during the work.
                    var snapshotJson = JsonSerializer.Serialize(Snapshot());
                    // The asset list is taken before the work starts and is later paired with the
                    // calculated assets in CopyDerivedAssetState.
                    var derivedAssetState = Assets.ToList();
                    var (calculatedPackage, calculatedAssets,
                        calculatedCurveAssets, calculatedCurveNotes) =
                        RunLongWork("recalculate",
                            "Recalculating the balance sheet and the enabled regimes…",
                            () => CalculateDetached(snapshotJson));

                    package = calculatedPackage;
                    // If `_run` now refers to another object, these results belong to the old run
                    // and are discarded. The finally block still resets the counter and the flag.
                    if (!ReferenceEquals(_run, runAtStart)) return;
                    // Inside a do-while, continue jumps to the condition, which is true here. The
                    // stale package is skipped and a new pass starts from a fresh snapshot.
                    if (_recalculationRequestedMeanwhile) continue;

                    CopyDerivedAssetState(
                        derivedAssetState, calculatedAssets, calculatedCurveAssets);
                    MergeCurveBuildNotes(calculatedCurveNotes);
                }
                else
                {
                    // Each regime's notes are cleared under a lock on the notes collection itself,
                    // so the clear cannot interleave with other code that locks the same object.
                    foreach (var regimeInputs in _run.CurveBuild.All())
                        lock (regimeInputs.CalculationNotes)
                            regimeInputs.CalculationNotes.Clear();

                    package = _engine.Calculate(Snapshot(), assetProgress: null);
                    RaisePropertyChanged(nameof(CurveBuildChecksText));
                }

                // Both paths end here. The status text is set only after the package has been
                // applied.
                ApplyCalculationPackage(package);
                Status = WithProjectionNotice(CalculatedStatusText());
            }
            while (_recalculationRequestedMeanwhile);
        }
        catch (Exception exception)
        {
            // Only the status changes here; the collections keep whatever they last held.
            Status = WithProjectionNotice(
                "Calculation failed — the results pages still show the last successful results. " +
                exception.Message);
        }
        finally
        {
            _inlineRecalculations--;
            _recalculationRequestedMeanwhile = false;
        }
    }

    private string CalculatedStatusText() =>
        $"Calculated {Assets.Count} physical assets, {SecuritiesFinancingTransactions.Count} securities-financing transactions, {Derivatives.Count} hedging derivatives and {Liabilities.Count} liabilities under scenario {ActiveScenarioDisplay} at {DateTime.Now:T}.";

    /// <summary>
    /// Recomputes only the Bermuda overlay, using the last full package as its base. It falls back
    /// to a full recalculation when no package exists or the package is scenario-tilted.
    /// </summary>
    private void RecalculateBermudaOnly()
    {
        // If no shared balance-sheet calculation exists yet, a normal full
        // calculation is the least surprising behaviour.
        if (_lastCalculationPackage == null)
        {
            Recalculate();
            return;
        }

        // A scenario-tilted package is not the base balance sheet; let the
        // full recalculation rebuild it first.
        if (_lastCalculationPackage.ScenarioRun is not null)
        {
            Recalculate();
            return;
        }

        try
        {
            // The existing package supplies the shared balance sheet, so the other regimes are not
            // recalculated.
            var bermuda = _engine.CalculateBermudaBscr(Snapshot(), _lastCalculationPackage);
            ApplyBermudaPackage(bermuda);
            Status = WithProjectionNotice($"Bermuda BSCR market risk calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            Status = "Bermuda BSCR calculation error: " + ex.Message;
        }
    }

    /// <summary>
    /// Patches the Bermuda part of the stored package in place and refreshes only the Bermuda
    /// views. The results of the other regimes stay as they were.
    /// </summary>
    private void ApplyBermudaPackage(BermudaBscrCalculationPackage bermuda)
    {
        if (_lastCalculationPackage == null)
            throw new InvalidOperationException("No shared balance sheet is available.");

        // Mutating the stored package lets later readers of `_lastCalculationPackage`, such as
        // explanations, see the new Bermuda figures.
        _lastCalculationPackage.BermudaBscr = bermuda;
        InvalidateExplanations();

        BermudaBscrSummary = bermuda.Summary;
        ApplyLatestBermudaSbaResult();

        ReplaceCollection(BermudaAssetCharges, bermuda.Assets);
        ReplaceCollection(BermudaLiabilityCharges, bermuda.Liabilities);
        ReplaceCollection(BermudaDerivativeCharges, bermuda.Derivatives);
        ReplaceCollection(BermudaSecuritiesFinancingTransactionCharges, bermuda.SecuritiesFinancingTransactions);
        RefreshSpecialisedAssetRegimeViews(_lastCalculationPackage);
    }

    /// <summary>
    /// Replaces the Bermuda results with an empty package rather than null, so the summary and
    /// later readers still get an object. This method also clears the fund and securitisation
    /// charge collections, which ApplyBermudaPackage does not replace directly.
    /// </summary>
    private void ClearBermudaResults()
    {
        _latestBermudaSbaResult = null;
        _explanationSbaResult = null;
        InvalidateExplanations();

        var empty = new BermudaBscrCalculationPackage();
        // Without a stored package there is nothing to patch, but the displayed collections are
        // still cleared.
        if (_lastCalculationPackage != null) _lastCalculationPackage.BermudaBscr = empty;
        BermudaBscrSummary = empty.Summary;
        BermudaAssetCharges.Clear();
        BermudaLiabilityCharges.Clear();
        BermudaDerivativeCharges.Clear();
        BermudaSecuritiesFinancingTransactionCharges.Clear();
        BermudaFundAssetCharges.Clear();
        BermudaSecuritisationAssetCharges.Clear();
        Status = "Bermuda BSCR overlay disabled.";
    }

    /// <summary>
    /// The package is stored and the explanations are invalidated before anything is published, so
    /// nothing built from the previous package outlives the new results.
    /// </summary>
    private void ApplyCalculationPackage(CalculationPackage package)
    {
        _lastCalculationPackage = package;
        InvalidateExplanations();

        Summary = package.Summary;
        BermudaBscrSummary = package.BermudaBscr.Summary;
        NaicRbcSummary = package.NaicRiskBasedCapital.Summary;
        ApplyLatestBermudaSbaResult();
        ReplaceCollection(AssetResults, package.Assets);
        ReplaceCollection(LiabilityResults, package.Liabilities);
        ReplaceCollection(DerivativeResults, package.Derivatives);
        ReplaceCollection(SecuritiesFinancingTransactionResults, package.SecuritiesFinancingTransactions);
        ApplyIcsFamilyResults(package);
        ReplaceCollection(NaicAssetCharges, package.NaicRiskBasedCapital.Assets);
        ReplaceCollection(NaicAssetRiskCharges, package.NaicRiskBasedCapital.AssetRiskCharges);
        ReplaceCollection(NaicScheduleReconciliations, package.NaicRiskBasedCapital.ScheduleReconciliations);
        ReplaceCollection(NaicFormulaLineResults, package.NaicRiskBasedCapital.FormulaLines);
        ReplaceCollection(NaicAssetTaxEffectResults, package.NaicRiskBasedCapital.AssetTaxEffects);
        ReplaceCollection(NaicComponentResults, package.NaicRiskBasedCapital.Components);
        ReplaceCollection(NaicCapitalLineResults, package.NaicRiskBasedCapital.CapitalLines);
        ReplaceCollection(NaicStatutoryBalanceSheetLineResults, package.NaicRiskBasedCapital.StatutoryBalanceSheetLines);
        ReplaceCollection(NaicTacBridgeLineResults, package.NaicRiskBasedCapital.TacBridgeLines);
        ReplaceCollection(NaicPcUnderwritingLineResults, package.NaicRiskBasedCapital.PropertyCasualtyUnderwritingLines);
        ReplaceCollection(NaicPcComponentResults, package.NaicRiskBasedCapital.PropertyCasualtyComponents);
        ReplaceCollection(NaicPcCapitalLineResults, package.NaicRiskBasedCapital.PropertyCasualtyCapitalLines);
        ReplaceCollection(NaicHealthComponentLineResults, package.NaicRiskBasedCapital.HealthComponentLines);
        ReplaceCollection(NaicHealthComponentResults, package.NaicRiskBasedCapital.HealthComponents);
        ReplaceCollection(NaicHealthCapitalLineResults, package.NaicRiskBasedCapital.HealthCapitalLines);
        ReplaceCollection(NaicCoverageIssues, package.NaicRiskBasedCapital.CoverageIssues);
        ReplaceCollection(BermudaAssetCharges, package.BermudaBscr.Assets);
        ReplaceCollection(BermudaLiabilityCharges, package.BermudaBscr.Liabilities);
        ReplaceCollection(BermudaDerivativeCharges, package.BermudaBscr.Derivatives);
        ReplaceCollection(BermudaSecuritiesFinancingTransactionCharges, package.BermudaBscr.SecuritiesFinancingTransactions);
        ApplyCanadaResults(package);
        ApplyCrossResults(package);
        ApplyLagicResults(package);
        ApplyHkRbcResults(package);
        ApplySgRbcResults(package);
        ApplySstResults(package);
        ApplySamResults(package);
        ApplySandPResults(package);

        // One snapshot is shared by the curve-build refreshes and serves as the fallback for the
        // hedge profile below.
        var runSnapshot = Snapshot();
        RefreshCurveBuildComparison(runSnapshot);
        RefreshCurveBuildOverview(runSnapshot);
        RefreshSpecialisedAssetRegimeViews(package);
        RefreshDerivativeDisplayFields(package);
        RefreshSecuritiesFinancingDisplayFields(package);
        RefreshAssetFinancingDiagnostics(package);
        RefreshItemScrDisplayFields(package);
        RefreshFundScrDisplayFields(package);
        BuildFundConstituentScrRows(package);
        // Uses the package's scenario run when it has one, otherwise the current snapshot. This
        // keeps the hedge profile consistent with the scenario the package was calculated under.
        ReplaceCollection(CurrencyHedgeProfile, _engine.CurrencyHedgeProfile(package.ScenarioRun ?? runSnapshot, package));
        RefreshFxDisplayFields(package);
        BuildProfiles();
        BuildDashboardCollections(package);
        BuildPortfolioMetrics(package);
        // A full apply covers the securitisation inputs, so the pending-recalculation flag is
        // cleared before the linked assets are refreshed.
        IsSecuritisationRecalculationRequired = false;
        RefreshSecuritisationLinkedAssets();
        // The label comes from the package, not from the current selection, so the results pages
        // name the scenario that was actually calculated.
        _resultsScenarioLabel = PackageScenarioLabel(package);
        RaiseResultsScenarioChanged();
        CheckSensitivityInputs();
    }
}
