/*
 * Copies C-ROSS overlay results from a calculation package into the view model's bound
 * collections, and keeps the run's C-ROSS input lists in step with editable collections. Every
 * apply, clear and recalculate path ends in PublishCross, which refills each output collection; an
 * empty package stands in for no results. An overlay-only recalculation reuses the last shared
 * package. Load and write copy the four input lists between the run model and the observable
 * collections, in opposite directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    public MainViewModel() : this(new RegimeActivationService())
    {
    }

    private void PublishCross(CrossCalculationPackage cross)
    {
        CrossSummary = cross.Summary;
        // Factors may be null, so an empty list is used in its place; the other lists are passed
        // on as they are.
        ReplaceCollection(_crossFactorsUsed, cross.Factors ?? []);
        ReplaceCollection(CrossAssetCharges, cross.Assets);
        ReplaceCollection(CrossLiabilityCharges, cross.Liabilities);
        ReplaceCollection(CrossDerivativeCharges, cross.Derivatives);
        ReplaceCollection(CrossSftCharges, cross.SecuritiesFinancingTransactions);
        ReplaceCollection(CrossLineResults, cross.Lines);
        ReplaceCollection(CrossCurrencyPositions, cross.CurrencyPositions);
        ReplaceCollection(CrossConcentrationResults, cross.Concentrations);
        ReplaceCollection(CrossComponentResults, cross.Components);
        ReplaceCollection(CrossCapitalLineResults, cross.CapitalLines);
        ReplaceCollection(CrossCoverageIssues, cross.CoverageIssues);
    }

    private void ApplyCrossResults(CalculationPackage package) =>
        PublishCross(package.Cross ?? new CrossCalculationPackage());

    private void ClearCrossOutputs() => PublishCross(new CrossCalculationPackage());

    private void ApplyCrossPackage(CrossCalculationPackage cross)
    {
        // The overlay is stored on the shared package, so it cannot be applied before a full
        // calculation has produced one.
        if (_lastCalculationPackage == null)
            throw new InvalidOperationException("No shared balance sheet is available.");
        _lastCalculationPackage.Cross = cross;
        // Explanations are invalidated because the stored package has just changed.
        InvalidateExplanations();
        PublishCross(cross);
    }

    private void ClearCrossResults()
    {
        InvalidateExplanations();
        var cleared = new CrossCalculationPackage();
        if (_lastCalculationPackage != null) _lastCalculationPackage.Cross = cleared;
        PublishCross(cleared);
        Status = "China C-ROSS overlay disabled.";
    }

    private void RecalculateCrossOnly()
    {
        // With no package, or with a scenario run attached, control goes to a full recalculation
        // instead of the overlay-only path.
        if (_lastCalculationPackage == null || _lastCalculationPackage.ScenarioRun != null)
        {
            Recalculate();
            return;
        }
        try
        {
            ApplyCrossPackage(_engine.CalculateCross(Snapshot(), _lastCalculationPackage));
            Status = WithProjectionNotice($"China C-ROSS calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex)
        {
            // Errors go only to the status line and are not rethrown, so the results already
            // published stay in place.
            Status = "China C-ROSS calculation error: " + ex.Message;
        }
    }

    private void LoadCrossParameterLists()
    {
        // If the run has no C-ROSS inputs yet, an empty one is created and stored on the run, so
        // later writes have a target.
        var cross = _run.Cross ??= new CrossInputs();
        _crossFactorOverrides = new ObservableCollection<CanadaFactorOverrideInput>(cross.FactorOverrides ?? []);
        _crossAssetLines = new ObservableCollection<CrossAssetLineInput>(cross.Assets ?? []);
        _crossLiabilityLines = new ObservableCollection<CrossLiabilityLineInput>(cross.Liabilities ?? []);
        _crossTradeLines = new ObservableCollection<CrossTradeLineInput>(cross.Trades ?? []);
        // The factors-used list is emptied rather than loaded from the run; it is filled again
        // only when a package is published.
        _crossFactorsUsed.Clear();
    }

    private void WriteCrossParameterLists()
    {
        var cross = _run.Cross ??= new CrossInputs();
        cross.FactorOverrides = _crossFactorOverrides.ToList();
        cross.Assets = _crossAssetLines.ToList();
        cross.Liabilities = _crossLiabilityLines.ToList();
        cross.Trades = _crossTradeLines.ToList();
    }

    private void RefreshCrossParameters(RunModel run)
    {
        // Old sections are detached before the catalog builds new ones over the same collections.
        foreach (RegimeParameterSection section in _crossParameterSections) section.Detach();
        CrossParameterSections = RegimeParameterCatalog.Cross(
            run,
            new CanadaParameterLists(new List<LicatRegionInput>(), _crossFactorOverrides, _crossAssetLines, _crossLiabilityLines, _crossTradeLines),
            _crossFactorsUsed);
    }

    internal CalculationPackage? LastCalculationPackage => _lastCalculationPackage;
}
