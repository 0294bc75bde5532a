/*
 * Handles the main window's commands for assets, funds, rating mappings and securitisation tables.
 * Each handler opens a dialog or builds a default row, then hands the result to the view model
 * `_vm`, which owns the collections. Heavy work (the cashflow export, investigations) serialises a
 * snapshot of the run to JSON and rebuilds it through DetachedRun, so a fresh
 * SolvencyCalculationEngine works on an independent copy. Asset add, edit and copy share one
 * pattern: the editor returns a Draft, and when its valuation cashflow source is explicit, the
 * cashflow suite is shown against a snapshot holding that draft before the asset and its schedule
 * are stored together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MimeNo.Automation;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;
using MimeNo.Engine;
using MimeNo.Optimiser;
using MimeNo.Help;
namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    // Cashflow exports can be large workbooks. Offer every defined export
    // frequency after a run has been calculated, then run the existing full
    // Excel formatting/cashflow workflow unchanged for the selected option.
    private async void ExportCashflows_Click(object sender, RoutedEventArgs e)
    {
        // The selection dialog supplies both the frequency and the amount basis. Cancelling it
        // ends the export before any file dialog appears.
        var selectionWindow = new CashflowExportWindow { Owner = this };
        if (selectionWindow.ShowDialog() != true)
        {
            return;
        }

        var frequency = selectionWindow.SelectedFrequency;
        var amountBasis = selectionWindow.SelectedAmountBasis;
        // The default name joins the sanitised run name and the lower-cased frequency. For
        // example, run "Q4" with a Monthly frequency gives "Q4-asset-cashflows-monthly.xlsx", if
        // SafeFileName leaves "Q4" unchanged.
        var dialog = DialogText.Localized(new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(_vm.RunName)}-asset-cashflows-{frequency.ToString().ToLowerInvariant()}.xlsx",
            Title = "Export line-level asset cashflows"
        });

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var path = dialog.FileName;
            // This is read before any background work starts, so the completion message names the
            // currency that was in effect when the export began.
            var reportingCurrency = _vm.ReportingCurrency;
            // Complete is called only after the background export returns. If anything throws, the
            // using block disposes the busy scope without Complete having been reached.
            using (var busy = _vm.BeginBusy("export-cashflows", "Exporting asset cashflows to Excel…"))
            {
                // The asset-cashflow aggregate may be intentionally large (all assets and
                // all projection dates).  Build it from a detached model copy and an
                // independent engine so the shared WPF thread remains responsive and the
                // engine progress property cannot race with the user interface.
                await RecalculateInBackgroundAsync();
                // The snapshot is serialised only after the recalculation has finished. The
                // background lambda captures just this string, so later edits to `_vm` cannot
                // reach the export.
                string exportSnapshotJson = System.Text.Json.JsonSerializer.Serialize(_vm.Snapshot());
                await RunInBackgroundAsync("Exporting asset cashflows to Excel…", () =>
                {
                    var exportEngine = new SolvencyCalculationEngine();
                    // The projection is built and the workbook written inside one lambda. path,
                    // frequency and amountBasis are locals captured before the lambda runs.
                    var package = exportEngine.BuildAssetCashflowProjection(
                        DetachedRun(exportSnapshotJson));
                    var exportService = new ExcelWorkbookService();
                    exportService.ExportAssetCashflowMatrix(path, package, frequency, amountBasis);
                });
                busy.Complete();
            }

            // Daily output is sparse: pairs of payment dates and amounts. Every other frequency is
            // described as aligned period columns.
            string shapeDescription = frequency == AssetCashflowExportFrequency.Daily
                ? "sparse payment-date / amount pairs"
                : "aligned period columns";
            // The reporting-currency basis shows the captured currency code, while the local basis
            // shows generic text.
            string currencyDescription = amountBasis == AssetCashflowAmountBasis.ReportingCurrency
                ? reportingCurrency : "asset local currencies";
            MessageBox.Show(this,
                $"Asset cashflows exported in one worksheet using {shapeDescription} and {currencyDescription}:\n{dialog.FileName}",
                "Export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Failures from the recalculation, serialisation, projection or workbook write all end
            // up here, after the using block has already disposed the busy scope.
            MessageBox.Show(this, ex.Message, "Cashflow export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
partial class MainWindow
{
    /// <summary>
    /// The visual refresh and chart redraw happen only when the appearance dialog returns OK, so
    /// cancelling leaves the current rendering untouched.
    /// </summary>
    private void Appearance_Click(object sender, RoutedEventArgs e)
    {
        var appearanceWindow = new AppearanceWindow { Owner = this };
        if (appearanceWindow.ShowDialog() == true)
        {
            InvalidateVisual();
            RenderDashboardCharts();
        }
    }

    private async void Recalculate_Click(object sender, RoutedEventArgs e) => await RecalculateInBackgroundAsync();
    private void SaveRun_Click(object sender, RoutedEventArgs e) => _vm.SaveRun();
    /// <summary>
    /// A space and a local timestamp in yyyyMMdd-HHmmss form are appended to the run name. A blank
    /// or whitespace run name falls back to "Run".
    /// </summary>
    private void SaveAsNew_Click(object sender, RoutedEventArgs e) =>
        _vm.SaveRun($"{(string.IsNullOrWhiteSpace(_vm.RunName) ? "Run" : _vm.RunName)} {DateTime.Now:yyyyMMdd-HHmmss}");

    /// <summary>
    /// A new asset starts in the reporting currency. The editor is opened in add mode (true) with
    /// the current run as context.
    /// </summary>
    private void AddAsset_Click(object sender, RoutedEventArgs e)
    {
        var asset = new AssetInput { Currency = _vm.ReportingCurrency };
        var dialog = new AssetEditorWindow(asset, _vm.Assets, true, _vm.ReportingCurrency, _vm.FxRates, _vm.ValuationDate, _vm.SecuritisationPools, _vm.SecuritisationTranches, _vm.RatingMappings, _vm.Funds, _vm.Snapshot()) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The draft is added to a snapshot so the cashflow suite can work with it in run context.
        // A null result (suite cancelled) abandons the whole add, but an empty list is accepted
        // and stored.
        if (CashflowSpecificationTypes.IsExplicit(dialog.Draft.ValuationCashflowSource))
        {
            var contextRun = _vm.Snapshot();
            contextRun.Assets.Add(InputCloner.CloneAsset(dialog.Draft));
            var cashflows = ShowCashflowSuite(contextRun, "Asset", dialog.Draft.Id, dialog.Draft.Name, Array.Empty<ExplicitCashflowInput>());
            if (cashflows is null)
            {
                return;
            }

            _vm.AddAssetWithCashflows(dialog.Draft, cashflows);
        }
        else
        {
            _vm.AddAsset(dialog.Draft);
        }

        // Runs after every successful add so the rating columns reflect the new row.
        RefreshAssetRatingColumns();
    }

    private void EditAsset_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedAsset();
        if (selected is null)
        {
            return;
        }

        // The explicit/generated state is read before the editor opens, so it can be compared with
        // the draft's state to detect a transition.
        bool previousExplicit = CashflowSpecificationTypes.IsExplicit(selected.ValuationCashflowSource);
        var dialog = new AssetEditorWindow(selected, _vm.Assets, false, _vm.ReportingCurrency, _vm.FxRates, _vm.ValuationDate, _vm.SecuritisationPools, _vm.SecuritisationTranches, _vm.RatingMappings, _vm.Funds, _vm.Snapshot()) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        bool explicitCashflows = CashflowSpecificationTypes.IsExplicit(dialog.Draft.ValuationCashflowSource);
        List<ExplicitCashflowInput>? replacementSchedule = null;
        if (!previousExplicit && explicitCashflows)
        {
            // Do not create an empty, stale cashflow list when an asset becomes
            // explicit. Keep the currently generated valuation cashflows as the
            // editable starting point until the user chooses to save them.
            var contextRun = _vm.Snapshot();
            // The asset is matched by id, ignoring case, and its entry in the snapshot is replaced
            // with the draft. If it is not found, the snapshot keeps no copy of the draft.
            int existingIndex = contextRun.Assets.FindIndex(a => a.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                contextRun.Assets[existingIndex] = InputCloner.CloneAsset(dialog.Draft);
            }

            replacementSchedule = ShowCashflowSuite(contextRun, "Asset", dialog.Draft.Id, dialog.Draft.Name,
                Array.Empty<ExplicitCashflowInput>());
            // Cancelling the suite abandons the whole edit, so the asset is never switched to
            // explicit without a schedule.
            if (replacementSchedule is null)
            {
                return;
            }
        }
        else if (previousExplicit && !explicitCashflows && _vm.CashflowsFor("Asset", selected.Id).Count > 0)
        {
            if (MessageBox.Show(this, "Returning this asset to the generated model will remove its explicit cashflow schedule. Continue?",
                "Remove explicit cashflow override", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // When automatic ICS rating is chosen, the stored RatingCategory is cleared on every
        // classification whose AssetId matches, ignoring case.
        if (dialog.UseAutomaticIcsRatingOnSave)
        {
            foreach (var classification in _vm.IcsAssetClassifications.Where(x =>
                x.AssetId.Equals(selected.Id, StringComparison.OrdinalIgnoreCase)))
            {
                classification.RatingCategory = null;
            }
        }

        // There are three cases. Generated-to-explicit stores the new schedule labelled "Explicit
        // schedule". Explicit-to-generated stores an empty schedule labelled "Generated". Any
        // other combination is a plain replacement.
        if (!previousExplicit && explicitCashflows)
        {
            _vm.ReplaceAssetWithCashflows(selected, dialog.Draft, "Explicit schedule", replacementSchedule);
        }
        else if (previousExplicit && !explicitCashflows)
        {
            _vm.ReplaceAssetWithCashflows(selected, dialog.Draft, "Generated", Array.Empty<ExplicitCashflowInput>());
        }
        else
        {
            _vm.ReplaceAsset(selected, dialog.Draft);
        }

        RefreshAssetRatingColumns();
    }

    private void CopyAsset_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedAsset();
        if (selected is null)
        {
            return;
        }

        // With newIdentity the clone gets a fresh id and name. The editor is opened in add mode (true) so
        // the copy is checked against the existing assets as a new row.
        var copy = InputCloner.CloneAsset(selected, newIdentity: true);
        var dialog = new AssetEditorWindow(copy, _vm.Assets, true, _vm.ReportingCurrency, _vm.FxRates, _vm.ValuationDate, _vm.SecuritisationPools, _vm.SecuritisationTranches, _vm.RatingMappings, _vm.Funds, _vm.Snapshot()) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // This branch decides the copy's schedule only when the edited draft is explicit, whatever
        // the source asset's own setting was.
        if (CashflowSpecificationTypes.IsExplicit(dialog.Draft.ValuationCashflowSource))
        {
            // Copy the explicit cashflows currently stored for the source asset.
            var sourceCashflows = _vm.CashflowsFor("Asset", selected.Id)
                .Select(CloneCashflow).ToList();
            // Each cloned row is re-pointed to the draft's id so it belongs to the new asset
            // rather than to the source.
            foreach (var cashflow in sourceCashflows)
            {
                cashflow.OwnerId = dialog.Draft.Id;
            }

            if (sourceCashflows.Count == 0)
            {
                // No stored schedule exists for the source asset. Require the user
                // to define the cashflows rather than saving a detached explicit asset.
                var runBeforeCopy = _vm.Snapshot();
                runBeforeCopy.Assets.Add(InputCloner.CloneAsset(dialog.Draft));
                var confirmed = ShowCashflowSuite(runBeforeCopy, "Asset", dialog.Draft.Id, dialog.Draft.Name,
                    Array.Empty<ExplicitCashflowInput>());
                // Unlike adding an asset, an empty confirmed schedule also cancels the copy.
                if (confirmed is null || confirmed.Count == 0)
                {
                    return;
                }

                sourceCashflows = confirmed;
            }

            _vm.AddAssetWithCashflows(dialog.Draft, sourceCashflows);
        }
        else
        {
            _vm.AddAsset(dialog.Draft);
        }

        RefreshAssetRatingColumns();
    }

    /// <summary>
    /// Does nothing when no asset is selected. Otherwise the cashflow suite opens for the selected
    /// asset's id and name.
    /// </summary>
    private void EditAssetCashflows_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedAsset();
        if (selected is not null)
        {
            OpenCashflowSuite("Asset", selected.Id, selected.Name);
        }
    }

    private void InvestigateAsset_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedAsset();
        if (selected is not null)
        {
            OpenAssetInvestigation(selected, InvestigationOrigin("Assets"));
        }
    }

    /// <summary>
    /// The investigation and the base valuation run in one long-work call on the same detached run.
    /// A missing calculation snapshot throws, and First throws if the base run lacks the asset.
    /// Both cases end in the error message box.
    /// </summary>
    private void OpenAssetInvestigation(AssetInput selected, string? origin = null)
    {
        try
        {
            var (investigation, baseRun) = Investigate("Calculating " + selected.Name + "…",
                (engine, run) => (engine.InvestigateAsset(run, selected), engine.PrepareBaseValuationRun(run)));
            var investigationRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain its matching snapshot.");
            var inputSnapshot = investigation.Input;
            var basePosition = baseRun.Assets.First(x => x.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
            var window = new AssetInvestigationWindow(investigationRun, inputSnapshot, baseRun, basePosition, selected, investigation, _excel, _engine)
            { Owner = this, OriginRegime = origin };
            window.ShowDialog();
            // The run is recalculated only when the investigation window reports saved changes.
            if (window.SavedChanges) _vm.Recalculate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asset investigation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The snapshot is serialised before RunLongWork starts. The work delegate then gets a
    /// deserialised copy and its own new engine, so each call works on data no other call shares.
    /// </summary>
    private T Investigate<T>(string title, Func<SolvencyCalculationEngine, RunModel, T> investigate)
    {
        string snapshotJson = JsonSerializer.Serialize(_vm.Snapshot());
        return _vm.RunLongWork(
            "investigate",
            title,
            () => investigate(new SolvencyCalculationEngine(), DetachedRun(snapshotJson)));
    }

    /// <summary>
    /// Any failure other than OutOfMemoryException is logged as a trace warning and yields null,
    /// which `null!` passes through the non-nullable return type. Callers therefore receive null in
    /// that case.
    /// </summary>
    private ItemExplanation ReportExplanation(object investigation)
    {
        try
        {
            return InvestigationExplanations.Build(investigation, this);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("Calculation report explanation: {0}", ex.Message);
            return null!;
        }
    }

    /// <summary>
    /// The selection is checked before the save dialog. The investigation then runs through
    /// Investigate, and only the workbook writing is handed to RunInBackgroundAsync.
    /// </summary>
    private async void DownloadAssetDetail_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAsset() is not AssetInput selected)
        {
            return;
        }

        var dialog = DialogText.Localized(new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(selected.Name)}-asset-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        });
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Unlike OpenAssetInvestigation, no base valuation run is prepared here. The report
            // uses the investigation's own snapshot and input.
            var investigation = Investigate("Calculating " + selected.Name + "…", (engine, run) => engine.InvestigateAsset(run, selected));
            var exportRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain a calculation snapshot.");
            var explanation = ReportExplanation(investigation);
            await RunInBackgroundAsync("Writing the asset calculation report…",
                () => _excel.ExportAssetInvestigation(dialog.FileName, exportRun, investigation.Input, investigation, explanation));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asset detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RemoveAsset_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(SelectedAsset(), "Assets", _vm.RemoveAsset);

    /// <summary>
    /// A null item (no selection) returns without prompting. Otherwise the prompt names the table
    /// for one item, and remove runs only on confirmation.
    /// </summary>
    private void RemoveAfterConfirmation<T>(T? item, string tableName, Action<T> remove) where T : class
    {
        if (item is null || !UserPrompts.ConfirmRemoval(this, 1, tableName))
        {
            return;
        }

        remove(item);
    }

    /// <summary>
    /// Each click appends a mapping with fixed placeholder values: source "New source", rating "NR"
    /// and CQS 9.
    /// </summary>
    private void AddRatingMapping_Click(object sender, RoutedEventArgs e) =>
        _vm.AddRatingMapping(new RatingMappingInput
        {
            Source = "New source",
            Rating = "NR",
            Cqs = 9,
            Note = "User-defined rating-to-CQS mapping."
        });

    private void RemoveRatingMapping_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(RatingMappingsGrid.SelectedItem as RatingMappingInput, "Rating mappings", _vm.RemoveRatingMapping);

    private void AddFund_Click(object sender, RoutedEventArgs e)
    {
        // The id comes from the fund count plus one, padded to three digits. With 2 funds this
        // gives "FUND003" and the name "Fund 3"; both read the count before AddFund runs.
        var id = $"FUND{_vm.Funds.Count + 1:000}";
        _vm.AddFund(new FundInput { FundId = id, Name = $"Fund {_vm.Funds.Count + 1}", Currency = _vm.ReportingCurrency, LookThroughMode = "Full Holdings" });
    }

    private void RemoveFund_Click(object sender, RoutedEventArgs e)
    {
        if (FundsGrid.SelectedItem is not FundInput fund)
        {
            return;
        }

        // Removal is refused while any asset's FundId matches, ignoring case. This check runs
        // before the confirmation prompt.
        if (_vm.Assets.Any(x => x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "This FundId is referenced by an Assets row. Remove or change the asset reference first.", "Fund in use", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        RemoveAfterConfirmation(fund, "Funds (with its holdings and allocations)", _vm.RemoveFund);
    }

    /// <summary>
    /// Both fund investigations go through OpenScopedInvestigation, which is passed only a scope
    /// name.
    /// </summary>
    private void InvestigateFund_Click(object sender, RoutedEventArgs e) => OpenScopedInvestigation("Funds");

    private void InvestigateFundConstituent_Click(object sender, RoutedEventArgs e) => OpenScopedInvestigation("FundConstituents");

    private void AddFundHolding_Click(object sender, RoutedEventArgs e)
    {
        // The fund id comes from the selected fund, then the first fund, then "FUND001" when there
        // are no funds.
        string fundId = (FundsGrid.SelectedItem as FundInput)?.FundId ?? _vm.Funds.FirstOrDefault()?.FundId ?? "FUND001";
        // The default reference is the first look-through-only asset that is not itself a fund. If
        // there is none, the reference id is left empty.
        var firstAsset = _vm.Assets.FirstOrDefault(x => x.LookThroughOnly && !x.IsFund);
        _vm.AddFundHolding(new FundHoldingInput
        {
            FundId = fundId,
            HoldingId = $"H{_vm.FundHoldings.Count + 1:000}",
            ReferenceType = "Asset",
            ReferenceId = firstAsset?.Id ?? string.Empty,
            Weight = 1
        });
    }

    private void RemoveFundHolding_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(FundHoldingsGrid.SelectedItem as FundHoldingInput, "Fund holdings", _vm.RemoveFundHolding);

    /// <summary>
    /// The fund id is resolved as for holdings. The allocation id counts allocations, e.g. 9
    /// existing gives "A010", and the remaining fields are fixed defaults.
    /// </summary>
    private void AddFundAllocation_Click(object sender, RoutedEventArgs e)
    {
        string fundId = (FundsGrid.SelectedItem as FundInput)?.FundId ?? _vm.Funds.FirstOrDefault()?.FundId ?? "FUND001";
        _vm.AddFundAllocation(new FundAllocationInput
        {
            FundId = fundId,
            AllocationId = $"A{_vm.FundAllocations.Count + 1:000}",
            AssetClass = "Corporate bond",
            Currency = _vm.ReportingCurrency,
            Weight = 1,
            AlvirioRating = "BBB",
            Cqs = 3,
            ModifiedDuration = 5,
            EffectiveDuration = 5,
            ValuationSpread = 0.01,
            SpreadTreatment = "Regular rated bond/loan"
        });
    }

    private void RemoveFundAllocation_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(FundAllocationsGrid.SelectedItem as FundAllocationInput, "Fund allocations", _vm.RemoveFundAllocation);

    private void AddSecuritisationPool_Click(object sender, RoutedEventArgs e)
    {
        // A new pool reuses the last pool's structure id, or "SEC001" when there are none. The
        // bucket id uses two digits, so 4 pools give "POOL05".
        string structureId = _vm.SecuritisationPools.LastOrDefault()?.StructureId ?? "SEC001";
        _vm.AddSecuritisationPool(new SecuritisationPoolInput
        {
            StructureId = structureId,
            BucketId = $"POOL{_vm.SecuritisationPools.Count + 1:00}",
            Currency = _vm.ReportingCurrency
        });
    }

    private void RemoveSecuritisationPool_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(SecuritisationPoolsGrid.SelectedItem as SecuritisationPoolInput, "Securitisation pools", _vm.RemoveSecuritisationPool);

    private void AddSecuritisationTranche_Click(object sender, RoutedEventArgs e)
    {
        // The structure id comes from the selected pool, then the last pool, then "SEC001". The
        // tranche id counts tranches with two digits.
        string structureId = (SecuritisationPoolsGrid.SelectedItem as SecuritisationPoolInput)?.StructureId
            ?? _vm.SecuritisationPools.LastOrDefault()?.StructureId ?? "SEC001";
        _vm.AddSecuritisationTranche(new SecuritisationTrancheInput
        {
            StructureId = structureId,
            TrancheId = $"T{_vm.SecuritisationTranches.Count + 1:00}"
        });
    }

    private void RemoveSecuritisationTranche_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(SecuritisationTranchesGrid.SelectedItem as SecuritisationTrancheInput, "Securitisation tranches", _vm.RemoveSecuritisationTranche);

    private void AddSecuritisationDeal_Click(object sender, RoutedEventArgs e)
    {
        // The structure id comes from the selected tranche, then the selected pool, then the first
        // pool structure that has no deal yet (matched ignoring case), and "SEC001" as the last
        // resort.
        string structureId = (SecuritisationTranchesGrid.SelectedItem as SecuritisationTrancheInput)?.StructureId
            ?? (SecuritisationPoolsGrid.SelectedItem as SecuritisationPoolInput)?.StructureId
            ?? _vm.SecuritisationPools.Select(x => x.StructureId).FirstOrDefault(x =>
                _vm.SecuritisationDeals.All(d => !d.StructureId.Equals(x, StringComparison.OrdinalIgnoreCase)))
            ?? "SEC001";
        _vm.AddSecuritisationDeal(new SecuritisationDealInput { StructureId = structureId });
    }

    private void RemoveSecuritisationDeal_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(SecuritisationDealsGrid.SelectedItem as SecuritisationDealInput, "Securitisation deal terms", _vm.RemoveSecuritisationDeal);

    /// <summary>
    /// Every committed or cancelled row edit in the securitisation grids flags the inputs as
    /// changed.
    /// </summary>
    private void SecuritisationGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e) =>
        _vm.MarkSecuritisationInputsChanged();

    private void SecuritisationStructureGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Single-selection behaviour across the two grids shares a structure ID:
        // selecting a row in one grid clears the selection of the other because
        // the same structure may be represented there as a pool row and a tranche
        // row. Clearing the counterpart keeps the linked-assets below bound to a
        // single, unambiguous structure.
        string structureId;
        // This stays empty for a pool selection. The auto-select uses that to choose
        // structure-wide matching instead of tranche matching.
        string trancheId = string.Empty;
        // Both grids share this handler, so the branch is chosen by the type of the selected item.
        // A cleared grid has a null selection and reaches the return branch.
        if (sender is DataGrid grid &&
            grid.SelectedItem is SecuritisationPoolInput pool)
        {
            structureId = pool.StructureId;
            if (SecuritisationTranchesGrid.SelectedItem is not null)
            {
                SecuritisationTranchesGrid.SelectedItem = null;
            }
        }
        else if (sender is DataGrid trancheGrid &&
            trancheGrid.SelectedItem is SecuritisationTrancheInput tranche)
        {
            structureId = tranche.StructureId;
            trancheId = tranche.TrancheId;
            if (SecuritisationPoolsGrid.SelectedItem is not null)
            {
                SecuritisationPoolsGrid.SelectedItem = null;
            }
        }
        else
        {
            return;
        }

        // Rows with a blank structure id trigger neither filtering nor auto-selection.
        if (string.IsNullOrWhiteSpace(structureId))
        {
            return;
        }

        _vm.SelectSecuritisationStructure(structureId);
        // Deferring an extra pass lets the refreshed filter settle and then
        // applies the single-linked-vehicle auto-select.
        Dispatcher.BeginInvoke(new Action(() =>
            AutoSelectLinkedSecuritisationAsset(structureId, trancheId)));
    }

    /// <summary>
    /// With a tranche, a linked asset is chosen only when exactly one link matches both structure
    /// and tranche. Without one, it is chosen only when the filtered list holds exactly one asset.
    /// For example, two assets invested in tranche T01 leave nothing selected.
    /// </summary>
    private void AutoSelectLinkedSecuritisationAsset(string structureId, string trancheId)
    {
        AssetInput? selected = null;
        if (!string.IsNullOrWhiteSpace(trancheId))
        {
            var trancheLinks = _vm.SecuritisationLinkedAssets
                .Where(x => x.SecuritisationStructureId.Equals(structureId, StringComparison.OrdinalIgnoreCase)
                    && x.InvestedTrancheId.Equals(trancheId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (trancheLinks.Count == 1)
            {
                selected = trancheLinks[0];
            }
        }
        else if (_vm.SecuritisationLinkedAssets.Count == 1)
        {
            selected = _vm.SecuritisationLinkedAssets[0];
        }

        // Setting null clears any earlier selection, so a stale row from a previous structure is
        // not left selected.
        SecuritisationLinkedAssetsGrid.SelectedItem = selected;
        if (selected is not null)
        {
            SecuritisationLinkedAssetsGrid.ScrollIntoView(selected);
        }
    }
}
