/*
 * Provides the main window's handlers for sensitivity runs, forward projections and their Excel
 * exports, plus the cashflow-suite dialog, saved runs, extra asset rating columns and the curve
 * matrices. Before any handler hands work to the view model, it commits unfinished cell and row
 * edits in the relevant grids and tells the view model the inputs changed, so the run sees what
 * the user typed. Exports read results that are already shown rather than recalculating. Heavy
 * exports go through RunInBackgroundAsync with a status text. Failures end in a message box and
 * are never rethrown, because the async void handlers have no caller to receive them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using MimeNo.Core;
using MimeNo.Help;
using MimeNo.Models;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    /// <summary>
    /// Rebuilds the asset grid's extra rating columns, one for each rating source found on any
    /// asset that is not in CoreRatingAgencies. Old generated columns are removed first, so
    /// repeated calls never stack duplicates.
    /// </summary>
    private void RefreshAssetRatingColumns()
    {
        // Returns without changes when the grid is not available.
        if (AssetsGrid is null)
        {
            return;
        }

        // The ToList copy lets columns be removed while iterating, since changing the Columns
        // collection during its own enumeration would throw.
        foreach (var column in AssetsGrid.Columns.Where(c =>
                     c.SortMemberPath.StartsWith("__rating__:", StringComparison.Ordinal)).ToList())
        {
            AssetsGrid.Columns.Remove(column);
        }

        // Sources are trimmed and compared case-insensitively: " kbra", "KBRA" and "Scope" outside
        // the core set give two columns, keeping the first-seen casing, sorted as kbra then Scope.
        var core = new HashSet<string>(CoreRatingAgencies, StringComparer.OrdinalIgnoreCase);
        var extras = _vm.Assets.SelectMany(a => a.Ratings)
            .Select(r => r.Source?.Trim() ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x) && !core.Contains(x))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        // With no extra sources, the grid is left with only its fixed columns, because the stale
        // generated ones were already removed above.
        if (extras.Count == 0)
        {
            return;
        }

        var insertAt = AssetsGrid.Columns.ToList().FindIndex(c =>
            string.Equals(c.Header?.ToString(), "Rating | DBRS", StringComparison.Ordinal));
        // New columns go right after the "Rating | DBRS" header, for example index 8 when that
        // column is at 7. Without that header they go at index 9, or at the end if the grid has
        // fewer than 9 columns.
        insertAt = insertAt < 0 ? Math.Min(9, AssetsGrid.Columns.Count) : insertAt + 1;
        foreach (var source in extras)
        {
            // The indexer path "[source]" binds each cell to the asset's indexer with the source
            // name as key. TwoWay with PropertyChanged writes every keystroke back to the asset.
            var binding = new Binding($"[{source}]") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            var column = new DataGridTextColumn
            {
                Header = $"Rating | {source}",
                Binding = binding,
                Width = new DataGridLength(95),
                SortMemberPath = $"__rating__:{source}",
                CanUserSort = false
            };
            // The post-increment keeps the alphabetical order of extras from left to right.
            AssetsGrid.Columns.Insert(insertAt++, column);
        }
    }
    /// <summary>
    /// The four selection helpers differ only in item type and the two strings passed to
    /// ResolveSelectedItem.
    /// </summary>
    private AssetInput? SelectedAsset() => ResolveSelectedItem<AssetInput>("Assets", "Asset selection");
    private SecuritiesFinancingTransactionInput? SelectedSecuritiesFinancingTransaction() => ResolveSelectedItem<SecuritiesFinancingTransactionInput>("SFT", "Securities-financing selection");
    private DerivativeInput? SelectedDerivative() => ResolveSelectedItem<DerivativeInput>("Derivatives", "Derivative selection");
    private LiabilityInput? SelectedLiability() => ResolveSelectedItem<LiabilityInput>("Liabilities", "Liability selection");

    /// <summary>
    /// Commits pending edits in the four sensitivity grids and marks tailored-stress inputs as
    /// committed before awaiting the recalculation. Any exception, including one from the refresh,
    /// is shown as an information box.
    /// </summary>
    private async void RecalculateSensitivity_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // For each grid, the cell commit runs before the row commit: the cell value reaches
            // the bound item first, then the row edit transaction ends.
            SensitivityKeyRateSelectionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            SensitivityKeyRateSelectionGrid.CommitEdit(DataGridEditingUnit.Row, true);
            MarketStressSelectionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MarketStressSelectionGrid.CommitEdit(DataGridEditingUnit.Row, true);
            TailoredStressDefinitionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            TailoredStressDefinitionGrid.CommitEdit(DataGridEditingUnit.Row, true);
            TailoredStressComponentGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            TailoredStressComponentGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _vm.TailoredMarketStressInputsCommitted();
            await _vm.RefreshSensitivityAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Sensitivity selection", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    private void CancelSensitivity_Click(object sender, RoutedEventArgs e) => _vm.CancelSensitivity();

    private void SelectAllSensitivityScenarios_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllSensitivityScenarioSelections(true);

    private void ClearSensitivityScenarios_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllSensitivityScenarioSelections(false);

    private void SelectAllMarketStresses_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllMarketStressSelections(true);

    private void ClearMarketStresses_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllMarketStressSelections(false);

    private void AddTailoredStress_Click(object sender, RoutedEventArgs e) => _vm.AddTailoredMarketStress();
    private void CopyTailoredStress_Click(object sender, RoutedEventArgs e) => _vm.CopySelectedTailoredMarketStress();

    /// <summary>
    /// The discard parameter is used because the view model removes its own selected tailored
    /// stress and, per the caption, that stress's components with it.
    /// </summary>
    private void RemoveTailoredStress_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(_vm.SelectedTailoredMarketStress,
            "Tailored stress scenarios (with its components)",
            _ => _vm.RemoveSelectedTailoredMarketStress());

    private void SelectAllTailoredStresses_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllTailoredMarketStressSelections(true);

    private void ClearTailoredStresses_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllTailoredMarketStressSelections(false);

    private void AddTailoredStressComponent_Click(object sender, RoutedEventArgs e)
        => _vm.AddTailoredMarketStressComponent();

    /// <summary>
    /// The `as` cast gives null when nothing is selected or the selection is not a component, for
    /// example the new-item placeholder row.
    /// </summary>
    private void RemoveTailoredStressComponent_Click(object sender, RoutedEventArgs e) =>
        RemoveAfterConfirmation(TailoredStressComponentGrid.SelectedItem as TailoredMarketStressComponentInput,
            "Tailored stress components",
            _vm.RemoveTailoredMarketStressComponent);

    private void TailoredStressGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // RowEditEnding fires before the row commit finishes. Queuing the notification at
        // Background priority lets it run after the DataGrid has written the row back.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(_vm.TailoredMarketStressInputsCommitted));
    }

    private void SelectAllKeyRateSensitivities_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllKeyRateSensitivitySelections(true);

    private void ClearKeyRateSensitivities_Click(object sender, RoutedEventArgs e)
        => _vm.SetAllKeyRateSensitivitySelections(false);

    /// <summary>
    /// Exports the sensitivity results on screen together with the JSON inputs they were calculated
    /// from, so the workbook stays consistent even if inputs changed afterwards.
    /// </summary>
    private async void DownloadSensitivity_Click(object sender, RoutedEventArgs e)
    {
        SensitivityKeyRateSelectionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SensitivityKeyRateSelectionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TailoredStressDefinitionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        TailoredStressDefinitionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        TailoredStressComponentGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        TailoredStressComponentGrid.CommitEdit(DataGridEditingUnit.Row, true);
        _vm.TailoredMarketStressInputsCommitted();
        SaveFileDialog dialog = DialogText.Localized(new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = SafeFileName(_vm.RunName) + "-sensitivity.xlsx",
            Title = "Download live sensitivity workbook"
        });
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // No export happens without displayed scenarios. This check comes after the save
            // dialog, so the dialog still appears first.
            if (_vm.SensitivityScenarios.Count == 0)
            {
                MessageBox.Show(this,
                    "Run the selected sensitivities first. The workbook export uses the currently displayed sensitivity results and does not trigger another long recalculation.",
                    "No sensitivity results", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string inputsJson = _vm.SensitivityInputsJson
                ?? throw new InvalidOperationException(
                    "The inputs of the displayed sensitivities are no longer available. Recalculate the sensitivities, then download them.");
            // The collection expressions copy the current results, so the export works on a fixed
            // set even if the view model's collections change meanwhile.
            var sensitivity = new SensitivityPackage
            {
                Scenarios = [.. _vm.SensitivityScenarios],
                Lines = [.. _vm.SensitivityLines],
                Errors = [.. _vm.SensitivityErrors]
            };
            // The stale flag is read once, so the export's marking and the closing message agree.
            bool outOfDate = _vm.IsSensitivityResultStale;
            await RunInBackgroundAsync("Exporting the sensitivity results to Excel…", () =>
            {
                // Deserialisation happens inside the background work, and an unreadable snapshot
                // surfaces through the outer catch as an export failure.
                var run = JsonSerializer.Deserialize<RunModel>(inputsJson)
                    ?? throw new InvalidDataException("Could not read the inputs of the displayed sensitivities.");
                _excel.ExportSensitivity(dialog.FileName, run, sensitivity, outOfDate);
            });
            MessageBox.Show(this,
                outOfDate
                    ? "The displayed sensitivity results were exported with the inputs they were calculated from. The inputs have changed since; recalculate the sensitivities for current results."
                    : "The currently displayed sensitivity results were exported without recalculating the suite.",
                "Export complete", MessageBoxButton.OK,
                outOfDate ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Sensitivity export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Defers the projection-input notification for the same reason as the tailored-stress row
    /// handler.
    /// </summary>
    private void ProjectionInputs_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(_vm.ProjectionInputsCommitted));
    private void CommitProjectionInputGrids()
    {
        // Fifteen projection grids whose unfinished edits must reach their items before any
        // projection reads the inputs.
        var grids = new[] { ProjectionScenarioDefinitionGrid, ProjectionCurveShockGrid, ProjectionYieldCurveGrid, ProjectionBratedorGrid,
            NaicProjectionComponentGrid, NaicProjectionCapitalGrid, NaicLifeProjectionCapitalLineGrid,
            NaicPcProjectionComponentGrid, NaicPcProjectionFormulaGrid, NaicPcProjectionCapitalLineGrid,
            NaicHealthProjectionComponentGrid, NaicHealthProjectionFormulaGrid, NaicHealthProjectionCapitalLineGrid,
            NaicProjectionStatutoryLineGrid, NaicProjectionStatutoryControlGrid };
        foreach (var grid in grids) { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); }
        _vm.ProjectionInputsCommitted();
    }

    /// <summary>
    /// calculationStarted separates errors raised while committing inputs (shown as information)
    /// from errors during the run. Only a run error with ProjectionEngineFailed set is shown as an
    /// error box.
    /// </summary>
    private async void RecalculateProjection_Click(object sender, RoutedEventArgs e)
    {
        bool calculationStarted = false;
        try
        {
            CommitProjectionInputGrids();
            // Yielding at Background priority lets already queued work, such as deferred
            // RowEditEnding notifications, run before the projection reads its inputs.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            calculationStarted = true;
            await _vm.RefreshProjectionAsync();
        }
        catch (Exception ex)
        {
            if (calculationStarted && _vm.ProjectionEngineFailed)
                MessageBox.Show(this, ex.Message, "Projection failed", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(this, ex.Message, "Projection scenario", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void CancelProjection_Click(object sender, RoutedEventArgs e) => _vm.CancelProjection();

    /// <summary>
    /// Runs every enabled projection scenario, then saves all results to one workbook together with
    /// the batch's input snapshot.
    /// </summary>
    private async void RunAllProjectionsAndSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CommitProjectionInputGrids();
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // The count is taken after committing edits, so a checkbox ticked just before clicking
            // is included. The same number appears in the dialog title.
            int enabled = _vm.ProjectionScenarios.Count(x => x.Enabled);
            if (enabled == 0)
            {
                MessageBox.Show(this, "Enable at least one projection scenario before running the batch.",
                    "Projection batch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Refuses to start while a previous projection is still stopping.
            if (_vm.ProjectionStillStopping)
            {
                MessageBox.Show(this, "The previous projection is still stopping. Run the batch again when it has stopped.",
                    "Projection batch", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The frequency is read before the dialog and reused for both the export and the
            // message, so both always match.
            string cashflowFrequency = SelectedProjectionCashflowFrequency();
            var dialog = DialogText.Localized(new SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = SafeFileName(_vm.RunName) + "-all-projections.xlsx",
                Title = $"Run and save {enabled} enabled projection scenario(s)"
            });
            if (dialog.ShowDialog(this) != true) return;
            var projections = await _vm.RefreshAllProjectionsAsync();
            // An empty result ends the handler without saving and without a message.
            if (projections.Count == 0) return;
            string inputsJson = _vm.ProjectionBatchInputsJson
                ?? throw new InvalidDataException("The inputs of the projection batch are not available; run the batch again.");
            await RunInBackgroundAsync("Saving the projection batch…", () =>
            {
                var run = JsonSerializer.Deserialize<RunModel>(inputsJson)
                    ?? throw new InvalidDataException("The inputs of the projection batch could not be read back.");
                _excel.ExportProjectionBatch(dialog.FileName, run, projections, cashflowFrequency);
            });
            MessageBox.Show(this,
                $"Completed and saved {projections.Count} projection scenario(s) to one workbook, including line-level asset and liability trajectories with {cashflowFrequency.ToLowerInvariant()} horizontal cashflows.\n\n{dialog.FileName}",
                "Projection batch complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Projection batch failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Falls back to "Annual" when the combo has no selection or its value is blank.
    /// </summary>
    private string SelectedProjectionCashflowFrequency()
        => ProjectionCashflowFrequencyCombo.SelectedValue?.ToString() is { } selected && !string.IsNullOrWhiteSpace(selected)
            ? selected
            : "Annual";

    private async void DownloadProjection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The export only writes results already on screen, so with no projected years there
            // is nothing to save.
            if (_vm.ProjectionScenarioYears.Count == 0)
            {
                MessageBox.Show(this,
                    "Run the selected forward projection first. The export uses the currently displayed results and does not trigger another projection.",
                    "No projection results", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedScenario = _vm.SelectedProjectionScenario;
            string cashflowFrequency = SelectedProjectionCashflowFrequency();
            var dialog = DialogText.Localized(new SaveFileDialog
            {
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = SafeFileName(_vm.RunName) + "-" + SafeFileName(selectedScenario?.ScenarioId ?? "projection") + "-projection.xlsx",
                Title = "Download forward projection workbook"
            });

            if (dialog.ShowDialog(this) != true) return;

            // Unlike the sensitivity export, this export takes a fresh snapshot of the run at
            // export time, next to the current projection package.
            var run = _vm.Snapshot();
            var projection = _vm.CurrentProjectionPackage();
            await RunInBackgroundAsync("Exporting the forward projection to Excel…",
                () => _excel.ExportProjection(dialog.FileName, run, projection, cashflowFrequency));
            MessageBox.Show(this,
                "The forward projection was exported with a Read Me sheet, line-level Projection Assets and Projection Liabilities trajectories with " + cashflowFrequency.ToLowerInvariant() + " horizontal cashflows, the BRATEDOR-level Projection Allocation audit, projected curves and projection input/configuration sheets.",
                "Projection export complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Projection export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Opens the modal cashflow suite for one owner and writes its outcome back to the view model.
    /// A saved or converted schedule becomes "Explicit schedule". A revert becomes "Generated" with
    /// an empty row list. Any other confirmed outcome changes nothing.
    /// </summary>
    private void OpenCashflowSuite(string ownerType, string ownerId, string ownerName)
    {
        var existing = _vm.CashflowsFor(ownerType, ownerId);
        var suite = new CashflowSuiteWindow(_vm.Snapshot(), ownerType, ownerId, ownerName, existing) { Owner = this };
        if (suite.ShowDialog() != true) return;

        if (suite.Outcome == CashflowSuiteOutcome.ConvertedToExplicitSchedule
            || suite.Outcome == CashflowSuiteOutcome.SavedExplicitSchedule)
        {
            // The rows are cloned so the view model never holds the dialog's objects.
            _vm.ApplyCashflowSuite(ownerType, ownerId, "Explicit schedule", suite.Rows.Select(CloneCashflow));
        }
        else if (suite.Outcome == CashflowSuiteOutcome.RevertedToGeneratedModel)
        {
            _vm.ApplyCashflowSuite(ownerType, ownerId, "Generated", Array.Empty<ExplicitCashflowInput>());
        }
    }

    /// <summary>
    /// Returns the edited rows as clones. Null covers both a cancelled dialog and a revert to the
    /// generated model.
    /// </summary>
    private List<ExplicitCashflowInput>? ShowCashflowSuite(RunModel run, string ownerType, string ownerId, string ownerName, IEnumerable<ExplicitCashflowInput> existing)
    {
        var suite = new CashflowSuiteWindow(run, ownerType, ownerId, ownerName, existing) { Owner = this };
        if (suite.ShowDialog() != true) return null;
        return suite.Outcome == CashflowSuiteOutcome.RevertedToGeneratedModel
            ? null
            : suite.Rows.Select(CloneCashflow).ToList();
    }

    /// <summary>
    /// Copies all eight properties into a new instance.
    /// </summary>
    private static ExplicitCashflowInput CloneCashflow(ExplicitCashflowInput x) => new()
    {
        OwnerType = x.OwnerType, OwnerId = x.OwnerId, Scenario = x.Scenario,
        KeyRateBucket = x.KeyRateBucket, PaymentDate = x.PaymentDate,
        TimeYears = x.TimeYears, Amount = x.Amount, Note = x.Note
    };

    /// <summary>
    /// Loads the chosen saved run only after ConfirmUnsavedChanges agrees. It then tells the
    /// optimiser and matching-adjustment views that the run changed, so they refresh from the new
    /// data.
    /// </summary>
    private void LoadSavedRun_Click(object sender, RoutedEventArgs e)
    {
        var item = CurrentOrSelected<SavedRunInfo>(SavedRunsGrid);
        if (item is null || !ConfirmUnsavedChanges()) return;
        _vm.LoadSavedRun(item);
        OptimiserView.ViewModel.RunChanged();
        MatchingAdjustmentPage.ViewModel.RunChanged();
        ShowInputContext(item.Name, "Saved run of this app", "\uE81C");
    }

    private void DeleteSavedRun_Click(object sender, RoutedEventArgs e)
    {
        var item = CurrentOrSelected<SavedRunInfo>(SavedRunsGrid);
        if (item is null) return;
        // Deletes only on an explicit Yes. Any other answer keeps the run.
        if (MessageBox.Show(this, $"Delete saved run '{item.Name}'?", "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _vm.DeleteSavedRun(item);
    }

    /// <summary>
    /// The curve matrix is rebuilt before its long sort is applied, and the other-SCR filter lists
    /// are refreshed before that matrix is rebuilt.
    /// </summary>
    private void InitializeHumanReadableDataViews()
    {
        RebuildCurveMatrix();
        ApplyCurveLongSort();
        RebuildInflationCurveMatrix();
        RebuildCashflowMatrix();
        RefreshOtherScrFilterLists();
        RebuildOtherScrMatrix();
    }

    /// <summary>
    /// Rebuilds before sorting so the sort applies to the current curve set.
    /// </summary>
    private void ApplyCurveSort_Click(object sender, RoutedEventArgs e) { RebuildCurveMatrix(); ApplyCurveLongSort(); }
    /// <summary>
    /// Keeps up to five sort keys in order, dropping blanks and case-insensitive repeats. For
    /// example, "Tenor", "", "tenor", "Currency", null gives Tenor, Currency.
    /// </summary>
    private List<string> CurveSortSequence() => new[] { _vm.CurveSort1, _vm.CurveSort2, _vm.CurveSort3, _vm.CurveSort4, _vm.CurveSort5 }
        .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static bool IsMarketSwapCurve(CurvePoint point)
        => point.CurveType == CurveType.MarketSwap;

    /// <summary>
    /// RFR and RFRVA curves both count as Solvency II risk-free curves.
    /// </summary>
    private static bool IsSolvencyIiRfrCurve(CurvePoint point)
        => point.CurveType is CurveType.RFR or CurveType.RFRVA;

    /// <summary>
    /// Market swap curves fill CurveMatrixGrid and its long grid, and RFR or RFRVA curves fill the
    /// ALVIRIO pair. Curves of any other type appear in neither pair.
    /// </summary>
    private void RebuildCurveMatrix()
    {
        PopulateCurveMatrix(
            CurveMatrixGrid,
            _vm.Curves.Where(IsMarketSwapCurve),
            "Curve basis");
        PopulateCurveMatrix(
            AlvirioCurveMatrixGrid,
            _vm.Curves.Where(IsSolvencyIiRfrCurve),
            "ALVIRIO curve basis");
        PopulateIcsCurveMatrix();
        BindCurveLongGrid(CurveLongGrid, IsMarketSwapCurve);
        BindCurveLongGrid(AlvirioCurveLongGrid, IsSolvencyIiRfrCurve);
    }
}
