/*
 * Handles the window's events for securitisation links, repos/SFTs, derivatives, liabilities and
 * SCR drill-downs, and passes every change through `_vm`. Add, Edit and Copy open a modal editor
 * seeded with a default draft, the selected item or a clone. The editor's `Draft` reaches the view
 * model only when the dialog returns true. Investigate and Download handlers call `Investigate`
 * and then use the run kept in the result's `CalculationSnapshot`, so the window or workbook shows
 * the run that produced the figures. Liabilities with an explicit cashflow source go through the
 * cashflow suite before they are stored, so the liability and its schedule are committed together
 * or not at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MimeNo.Core;
using MimeNo.Automation;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Bratedor;
using MimeNo.Services;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, MimeNo.Help.IUserGuideHost
{
    /// <summary>
    /// Cell and row edits on the three grids are committed before recalculating. Without this, a
    /// value still being typed would stay in the editing cell, and the recalculation would read the
    /// bound item's old value.
    /// </summary>
    private async void RecalculateSecuritisation_Click(object sender, RoutedEventArgs e)
    {
        SecuritisationPoolsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SecuritisationPoolsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        SecuritisationTranchesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SecuritisationTranchesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        SecuritisationDealsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SecuritisationDealsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        await RecalculateInBackgroundAsync();
    }

    /// <summary>
    /// Both grid selections are cleared first, so neither grid still shows a pool or tranche as
    /// selected after the view model switches to listing all links.
    /// </summary>
    private void ShowAllSecuritisationLinks_Click(object sender, RoutedEventArgs e)
    {
        SecuritisationPoolsGrid.SelectedItem = null;
        SecuritisationTranchesGrid.SelectedItem = null;
        _vm.ShowAllSecuritisationLinks();
    }

    /// <summary>
    /// Returns the linked Assets holding, or null after showing a message. An explicit line-item
    /// selection in the Securitisation scope wins. Next comes a selected tranche, matched on
    /// structure and tranche ID. Last comes the whole linked list. For example, a tranche S1/A
    /// referenced by two holdings gives no tranche result, so the code falls through to the list
    /// check; with two holdings there, the "more than one" message appears.
    /// </summary>
    private AssetInput? SelectedLinkedSecuritisationAsset()
    {
        if (_lineItemSelection.HasSelection("Securitisation"))
            return ResolveSelectedItem<AssetInput>("Securitisation", "Securitisation selection");
        if (SecuritisationTranchesGrid.SelectedItem is SecuritisationTrancheInput tranche)
        {
            // IDs are compared ignoring case, so a holding with structure "s1" and tranche "a"
            // matches tranche "S1"/"A". The Asset Class text plays no part.
            var byRelationship = _vm.SecuritisationLinkedAssets
                .Where(x => x.SecuritisationStructureId.Equals(tranche.StructureId, StringComparison.OrdinalIgnoreCase)
                    && x.InvestedTrancheId.Equals(tranche.TrancheId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When the tranche matches two or more holdings, neither branch returns, and the code
            // falls through to the list-level checks below.
            if (byRelationship.Count == 1)
                return byRelationship[0];
            if (byRelationship.Count == 0)
            {
                MessageBox.Show(
                    this,
                    $"No Assets holding currently references tranche '{tranche.StructureId}/{tranche.TrancheId}'. " +
                    "In the Assets tab, the holding must have Sec structure equal to the Structure ID and Invested tranche equal to this Tranche ID. " +
                    "The relationship is based on those IDs, not on the Asset Class text.",
                    "No linked Assets holding",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return null;
            }
        }
        // Reached when no tranche is selected, or when the selected tranche matched more than one
        // holding.
        if (_vm.SecuritisationLinkedAssets.Count == 1)
            return _vm.SecuritisationLinkedAssets[0];
        if (_vm.SecuritisationLinkedAssets.Count == 0)
        {
            // The message names the selected structure when there is one; otherwise it says no
            // holding has any structure link.
            string suffix = string.IsNullOrWhiteSpace(_vm.SelectedSecuritisationStructureId)
                ? "No Assets holding has a securitisation Structure ID link."
                : $"No Assets holding currently has Sec structure = '{_vm.SelectedSecuritisationStructureId}'.";
            MessageBox.Show(
                this,
                $"{suffix} Link the actual holding in the Assets tab using Sec structure and Invested tranche; pool/tranche rows here are modelling inputs and are not themselves balance-sheet assets.",
                "No linked Assets holding",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }
        else
        {
            MessageBox.Show(
                this,
                "More than one Assets holding uses this securitisation structure. Select the required holding in the Linked Assets table below, then investigate it.",
                "Choose linked Assets holding",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }
    }

    /// <summary>
    /// Switches to the Assets tab, the holdings tab and the first holdings view, then selects the
    /// holding. Scrolling and focus are queued at Loaded priority so they run after the tab change
    /// has laid out the grid. Called at once, the row might not exist yet.
    /// </summary>
    private void GoToLinkedSecuritisationAsset_Click(object sender, RoutedEventArgs e)
    {
        AssetInput? asset = SelectedLinkedSecuritisationAsset();
        if (asset is null) return;
        MainTabs.SelectedItem = AssetsTab;
        AssetKindTabs.SelectedItem = AssetHoldingsTab;
        AssetHoldingsViews.SelectedIndex = 0;
        AssetsGrid.SelectedItem = asset;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AssetsGrid.ScrollIntoView(asset);
            AssetsGrid.Focus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void InvestigateLinkedSecuritisationAsset_Click(object sender, RoutedEventArgs e)
    {
        // A null result, meaning a message has already been shown, ends the handler without
        // opening anything.
        if (SelectedLinkedSecuritisationAsset() is not { } asset) return;
        OpenAssetInvestigation(asset, InvestigationOrigin("Securitisation"));
    }

    /// <summary>
    /// Seeds a three-month repo starting on the valuation date. It has principal 25, a current
    /// carrying value of -25 and collateral worth 25.5. The transaction is added only if the user
    /// confirms the editor; cancelling leaves the collection unchanged.
    /// </summary>
    private void AddSecuritiesFinancingTransaction_Click(object sender, RoutedEventArgs e)
    {
        var editor = new SecuritiesFinancingTransactionEditorWindow(new SecuritiesFinancingTransactionInput
        {
            Name = "New repo transaction",
            TransactionType = "Repo",
            Currency = _vm.ReportingCurrency,
            StartDate = _vm.ValuationDate,
            MaturityDate = _vm.ValuationDate.AddMonths(3),
            Principal = 25,
            UseCurrentCarryingValue = true,
            CurrentCarryingValueLocal = -25,
            CollateralType = "Government bond",
            CollateralHeldByInsurer = false,
            CollateralMarketValue = 25.5,
            UnderlyingSecurityMarketValue = 25.5,
            LegalAgreement = "GMRA",
            EligibleNetting = true,
            NettingSetId = "GMRA-NEW"
        }, _vm.SecuritiesFinancingTransactions, _vm.Snapshot(), isNew: true) { Owner = this };

        if (editor.ShowDialog() == true)
            _vm.AddSecuritiesFinancingTransaction(editor.Draft);
    }

    /// <summary>
    /// The view model swaps the selected transaction for the editor's `Draft` only when the dialog
    /// returns true.
    /// </summary>
    private void EditSecuritiesFinancingTransaction_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedSecuritiesFinancingTransaction();
        if (selected is null) return;
        var editor = new SecuritiesFinancingTransactionEditorWindow(selected, _vm.SecuritiesFinancingTransactions, _vm.Snapshot(), isNew: false) { Owner = this };
        if (editor.ShowDialog() == true)
            _vm.ReplaceSecuritiesFinancingTransaction(selected, editor.Draft);
    }

    /// <summary>
    /// The clone is opened with `isNew: true`, so confirming adds a second transaction instead of
    /// replacing the selected one.
    /// </summary>
    private void CopySecuritiesFinancingTransaction_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedSecuritiesFinancingTransaction();
        if (selected is null) return;
        var draft = InputCloner.CloneSecuritiesFinancingTransaction(selected, true);
        var editor = new SecuritiesFinancingTransactionEditorWindow(draft, _vm.SecuritiesFinancingTransactions, _vm.Snapshot(), isNew: true) { Owner = this };
        if (editor.ShowDialog() == true)
            _vm.AddSecuritiesFinancingTransaction(editor.Draft);
    }

    private void InvestigateSecuritiesFinancingTransaction_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedSecuritiesFinancingTransaction();
        if (selected == null) return;
        OpenSecuritiesFinancingTransactionInvestigation(selected, InvestigationOrigin("SFT"));
    }

    /// <summary>
    /// Any exception, including the one thrown when the result has no snapshot run, ends in an
    /// error message and no window. The window gets `investigation.CalculationSnapshot.Run`, the
    /// run the investigation used, not a fresh `_vm.Snapshot()`.
    /// </summary>
    private void OpenSecuritiesFinancingTransactionInvestigation(SecuritiesFinancingTransactionInput selected, string? origin = null)
    {
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateSecuritiesFinancingTransaction(run, selected));
            var matchingRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain its matching snapshot.");
            var window = new SecuritiesFinancingTransactionInvestigationWindow(matchingRun, investigation.Input, investigation, _excel) { Owner = this, OriginRegime = origin };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Securities-financing investigation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The save dialog is shown before any calculation, so cancelling costs nothing. Only the
    /// workbook write goes through `RunInBackgroundAsync`, and the path is copied to a local first.
    /// The await sits inside the try, so a failed write is reported in the message box instead of
    /// escaping this async void handler.
    /// </summary>
    private async void DownloadSecuritiesFinancingTransactionDetail_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedSecuritiesFinancingTransaction();
        if (selected == null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(selected.Name)}-securities-financing-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        }.Localized();
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateSecuritiesFinancingTransaction(run, selected));
            var exportRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain a calculation snapshot.");
            var explanation = ReportExplanation(investigation);
            var path = dialog.FileName;
            await RunInBackgroundAsync("Writing the securities-financing calculation report…", () =>
                _excel.ExportSecuritiesFinancingTransactionInvestigation(path, exportRun, investigation.Input, investigation, explanation));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Securities-financing detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The selection, the "Repos / SFTs" label and the view model's remove method are passed to the
    /// shared confirm-and-remove helper.
    /// </summary>
    private void RemoveSecuritiesFinancingTransaction_Click(object sender, RoutedEventArgs e)
        => RemoveAfterConfirmation(SelectedSecuritiesFinancingTransaction(), "Repos / SFTs", _vm.RemoveSecuritiesFinancingTransaction);

    /// <summary>
    /// Seeds a one-year FX forward. It receives 100 in the reporting currency and pays 100 USD,
    /// with both notionals exchanged at maturity.
    /// </summary>
    private void AddDerivative_Click(object sender, RoutedEventArgs e)
    {
        var editor = new DerivativeEditorWindow(new DerivativeInput
        {
            DerivativeType = "FX Forward",
            MaturityYears = 1,
            Leg1 = new DerivativeLegInput { Direction = "Receive", Currency = _vm.ReportingCurrency, Notional = 100, RateType = "Principal", ExchangeNotionalAtMaturity = true },
            Leg2 = new DerivativeLegInput { Direction = "Pay", Currency = "USD", Notional = 100, RateType = "Principal", ExchangeNotionalAtMaturity = true }
        }, _vm.Derivatives, _vm.Snapshot(), isNew: true) { Owner = this };

        if (editor.ShowDialog() == true)
            _vm.AddDerivative(editor.Draft);
    }

    /// <summary>
    /// The selected derivative is replaced by the editor's `Draft` only when the dialog is
    /// confirmed.
    /// </summary>
    private void EditDerivative_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedDerivative();
        if (selected is null) return;
        var editor = new DerivativeEditorWindow(selected, _vm.Derivatives, _vm.Snapshot(), isNew: false) { Owner = this };
        if (editor.ShowDialog() == true)
            _vm.ReplaceDerivative(selected, editor.Draft);
    }

    /// <summary>
    /// The clone opens as new, so confirming adds a separate derivative and leaves the original in
    /// place.
    /// </summary>
    private void CopyDerivative_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedDerivative();
        if (selected is null) return;
        var draft = InputCloner.CloneDerivative(selected, true);
        var editor = new DerivativeEditorWindow(draft, _vm.Derivatives, _vm.Snapshot(), isNew: true) { Owner = this };
        if (editor.ShowDialog() == true)
            _vm.AddDerivative(editor.Draft);
    }

    private void InvestigateDerivative_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedDerivative();
        if (selected == null) return;
        OpenDerivativeInvestigation(selected, InvestigationOrigin("Derivatives"));
    }

    /// <summary>
    /// Works the same way as the SFT investigation: the window gets the run stored in the
    /// investigation's snapshot, and any failure, including a missing snapshot, becomes an error
    /// message.
    /// </summary>
    private void OpenDerivativeInvestigation(DerivativeInput selected, string? origin = null)
    {
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateDerivative(run, selected));
            var matchingRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain its matching snapshot.");
            var window = new DerivativeInvestigationWindow(matchingRun, investigation.Input, investigation, _excel) { Owner = this, OriginRegime = origin };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Derivative investigation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The file name is chosen first, the investigation runs next, and only the Excel write is
    /// awaited in the background. Errors from any of these steps are caught by the same try.
    /// </summary>
    private async void DownloadDerivativeDetail_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedDerivative();
        if (selected == null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(selected.Name)}-derivative-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        }.Localized();
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateDerivative(run, selected));
            var exportRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain a calculation snapshot.");
            var explanation = ReportExplanation(investigation);
            var path = dialog.FileName;
            await RunInBackgroundAsync("Writing the derivative calculation report…", () =>
                _excel.ExportDerivativeInvestigation(path, exportRun, investigation.Input, investigation, explanation));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Derivative detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Removal goes through the shared confirmation helper with the "Derivatives" label.
    /// </summary>
    private void RemoveDerivative_Click(object sender, RoutedEventArgs e)
        => RemoveAfterConfirmation(SelectedDerivative(), "Derivatives", _vm.RemoveDerivative);

    /// <summary>
    /// For an explicit cashflow source, the suite receives a snapshot with a clone of the draft
    /// appended, so the new liability exists in the suite's context. A null result, meaning cancel,
    /// abandons the whole add, so the liability is never stored without its schedule.
    /// </summary>
    private void AddLiability_Click(object sender, RoutedEventArgs e)
    {
        var editor = new LiabilityEditorWindow(new LiabilityInput { Currency = _vm.ReportingCurrency }, _vm.Liabilities, true, _vm.ReportingCurrency, _vm.FxRates, _vm.Snapshot()) { Owner = this };
        if (editor.ShowDialog() != true) return;
        if (CashflowSpecificationTypes.IsExplicit(editor.Draft.ValuationCashflowSource))
        {
            var snapshot = _vm.Snapshot();
            snapshot.Liabilities.Add(InputCloner.CloneLiability(editor.Draft, false));
            var cashflows = ShowCashflowSuite(snapshot, "Liability", editor.Draft.Id, editor.Draft.Name, Array.Empty<ExplicitCashflowInput>());
            if (cashflows == null) return;
            _vm.AddLiabilityWithCashflows(editor.Draft, cashflows);
        }
        else _vm.AddLiability(editor.Draft);
    }

    /// <summary>
    /// Handles four source transitions. Generated to explicit opens the suite with an empty
    /// schedule. Explicit to generated asks for confirmation only when the stored schedule has
    /// rows. Any other pair does a plain replace. `wasExplicit` is read before the editor opens, so
    /// it reflects the stored liability, not the draft.
    /// </summary>
    private void EditLiability_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedLiability();
        if (selected is null) return;
        var wasExplicit = CashflowSpecificationTypes.IsExplicit(selected.ValuationCashflowSource);
        var editor = new LiabilityEditorWindow(selected, _vm.Liabilities, false, _vm.ReportingCurrency, _vm.FxRates, _vm.Snapshot()) { Owner = this };
        if (editor.ShowDialog() != true) return;
        var isExplicit = CashflowSpecificationTypes.IsExplicit(editor.Draft.ValuationCashflowSource);
        List<ExplicitCashflowInput>? explicitCashflows = null;
        if (!wasExplicit && isExplicit)
        {
            var snapshot = _vm.Snapshot();
            // The draft takes the old liability's place in the snapshot, matched by Id ignoring
            // case. If no match is found, the snapshot is passed on unchanged.
            var index = snapshot.Liabilities.FindIndex(x => x.Id.Equals(selected.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) snapshot.Liabilities[index] = InputCloner.CloneLiability(editor.Draft, false);
            explicitCashflows = ShowCashflowSuite(snapshot, "Liability", editor.Draft.Id, editor.Draft.Name, Array.Empty<ExplicitCashflowInput>());
            // Cancelling the suite abandons the whole edit, leaving the stored liability and its
            // source as they were.
            if (explicitCashflows == null) return;
        }
        else if (wasExplicit && !isExplicit && _vm.CashflowsFor("Liability", selected.Id).Count > 0 &&
                 MessageBox.Show(this, "Returning this liability to the generated model will remove its explicit cashflow schedule. Continue?", "Remove explicit cashflow override", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The non-null assertion holds because this branch runs only after the suite returned a
        // non-null schedule. The explicit-to-generated branch passes an empty list, which clears
        // the old schedule.
        if (!wasExplicit && isExplicit) _vm.ReplaceLiabilityWithCashflows(selected, editor.Draft, "Explicit schedule", explicitCashflows!);
        else if (wasExplicit && !isExplicit) _vm.ReplaceLiabilityWithCashflows(selected, editor.Draft, "Generated", Array.Empty<ExplicitCashflowInput>());
        else _vm.ReplaceLiability(selected, editor.Draft);
    }

    /// <summary>
    /// When the copy keeps an explicit source, the original's schedule rows are cloned and their
    /// `OwnerId` is moved to the new draft's Id, so they attach to the copy. If there are no rows
    /// to copy, the suite opens instead.
    /// </summary>
    private void CopyLiability_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedLiability();
        if (selected is null) return;
        var editor = new LiabilityEditorWindow(InputCloner.CloneLiability(selected, true), _vm.Liabilities, true, _vm.ReportingCurrency, _vm.FxRates, _vm.Snapshot()) { Owner = this };
        if (editor.ShowDialog() != true) return;
        if (CashflowSpecificationTypes.IsExplicit(editor.Draft.ValuationCashflowSource))
        {
            var copiedCashflows = _vm.CashflowsFor("Liability", selected.Id).Select(CloneCashflow).ToList();
            foreach (var copy in copiedCashflows) copy.OwnerId = editor.Draft.Id;
            if (copiedCashflows.Count == 0)
            {
                var snapshot = _vm.Snapshot();
                snapshot.Liabilities.Add(InputCloner.CloneLiability(editor.Draft, false));
                // A cancelled suite becomes an empty list. Unlike the Add path, an empty schedule
                // here also abandons the copy.
                copiedCashflows = ShowCashflowSuite(snapshot, "Liability", editor.Draft.Id, editor.Draft.Name, Array.Empty<ExplicitCashflowInput>()) ?? new();
                if (copiedCashflows.Count == 0) return;
            }
            _vm.AddLiabilityWithCashflows(editor.Draft, copiedCashflows);
        }
        else _vm.AddLiability(editor.Draft);
    }

    /// <summary>
    /// Opens the cashflow suite directly for the selected liability's stored schedule, without
    /// going through the liability editor.
    /// </summary>
    private void EditLiabilityCashflows_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedLiability();
        if (selected is null) return;
        OpenCashflowSuite("Liability", selected.Id, selected.Name);
    }

    /// <summary>
    /// Investigation from the liabilities grid is handled by the shared scoped routine with the
    /// "Liabilities" scope.
    /// </summary>
    private void InvestigateLiability_Click(object sender, RoutedEventArgs e)
        => OpenScopedInvestigation("Liabilities");

    /// <summary>
    /// Same pattern as the other investigations: the window is built from the run kept in the
    /// investigation's snapshot, and failures are shown as messages.
    /// </summary>
    private void OpenLiabilityInvestigation(LiabilityInput selected, string? origin = null)
    {
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateLiability(run, selected));
            var matchingRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain its matching snapshot.");
            var window = new LiabilityInvestigationWindow(matchingRun, investigation.Input, investigation, _excel) { Owner = this, OriginRegime = origin };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Liability investigation failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The selection is resolved in the Liabilities scope and can be an `OtherLiabilityInput`,
    /// which goes to its own download routine. Any other non-`LiabilityInput` result ends the
    /// handler silently.
    /// </summary>
    private async void DownloadLiabilityDetail_Click(object sender, RoutedEventArgs e)
    {
        var resolved = ResolveSelectedItem("Liabilities", "Liability selection");
        if (resolved is OtherLiabilityInput otherSelected)
        {
            DownloadOtherLiabilityDetail(otherSelected);
            return;
        }
        if (resolved is not LiabilityInput selected) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"{SafeFileName(selected.Name)}-liability-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        }.Localized();
        // The investigation runs after the file choice. Only the workbook write is awaited in the
        // background, and errors from every step are shown in one message box.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var investigation = Investigate($"Calculating {selected.Name}…",
                (engine, run) => engine.InvestigateLiability(run, selected));
            var exportRun = investigation.CalculationSnapshot?.Run
                ?? throw new InvalidOperationException("The investigation did not retain a calculation snapshot.");
            var explanation = ReportExplanation(investigation);
            var path = dialog.FileName;
            await RunInBackgroundAsync("Writing the liability calculation report…", () =>
                _excel.ExportLiabilityInvestigation(path, exportRun, investigation.Input, investigation, explanation));
        }
        catch (Exception ex)
        { MessageBox.Show(this, ex.Message, "Liability detail export failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Removal goes through the shared confirmation helper with the "Liabilities" label.
    /// </summary>
    private void RemoveLiability_Click(object sender, RoutedEventArgs e)
        => RemoveAfterConfirmation(SelectedLiability(), "Liabilities", _vm.RemoveLiability);

    private void ScrComponentsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The selected row is tried before the current row, and its `Key` picks the SCR component
        // to drill into.
        if (CurrentOrSelected<ScrComponentResult>(ScrComponentsGrid) is { } component)
            OpenScrDrilldown(component.Key);
    }

    private void ScrCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a double click opens a drill-down. The sender must be a `FrameworkElement` whose
        // `Tag` holds the component key as a string; otherwise nothing happens.
        if (e.ClickCount < 2 || sender is not FrameworkElement card || card.Tag is not string key) return;
        OpenScrDrilldown(key);
    }

    private void OpenScrDrilldown(string key)
    {
        try
        {
            // A single `Investigate` call returns both the SCR investigation and a prepared
            // scenario run from the same engine and run, so the drill-down window gets two
            // matching inputs. `Item2`, the scenario run, is passed to the window first.
            var investigation = Investigate("Calculating the capital drill-down…", (engine, run) =>
                (engine.InvestigateScr(run, key), engine.PrepareScenarioRun(run)));
            new ScrDrilldownWindow(investigation.Item2, investigation.Item1, _excel) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SCR drilldown failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns the selected item if it is a `T`, otherwise the current item if it is a `T`,
    /// otherwise null.
    /// </summary>
    private static T? CurrentOrSelected<T>(DataGrid grid) where T : class
        => grid.SelectedItem as T ?? grid.CurrentItem as T;
}
