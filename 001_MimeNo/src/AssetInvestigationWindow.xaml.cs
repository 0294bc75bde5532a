/*
 * Runs a WPF window that shows the engine's investigation of one asset. For
 * interest-rate-sensitive fixed-income assets, it lets the user try pricing changes on the pricing
 * asset in two ways: solving a Z-spread from a dirty price, or repricing from a typed Z-spread.
 * Each successful attempt replaces the bound investigation and records which input now leads in
 * _pricingAuthority. Save copies the previewed figures onto the source asset only while that
 * authority is set, and Reset restores the opening snapshot. The explanation tabs are rebuilt
 * after every change, and the Excel export picks the display or pricing run and asset according to
 * the same authority.
 */
using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MimeNo;

public partial class AssetInvestigationWindow : Window
{
    /// <summary>
    /// Records which input the current preview treats as leading; None means there is nothing new
    /// for Save to write.
    /// </summary>
    private enum PricingAuthority
    {
        None,
        MarketPrice,
        ZSpread,
    }

    /// <summary>
    /// The display run and asset are exported when no preview is active; the pricing pair is
    /// mutated by every preview; the source asset only changes on Save.
    /// </summary>
    private readonly RunModel _displayRun;
    private readonly AssetInput _displayAsset;
    private readonly RunModel _pricingRun;
    private readonly AssetInput _pricingAsset;
    private readonly AssetInput _sourceAsset;
    private AssetInvestigation _investigation;
    /// <summary>
    /// The investigation passed in at construction, kept so Reset can restore it after previews
    /// have replaced _investigation.
    /// </summary>
    private readonly AssetInvestigation _openingInvestigation;
    private readonly ExcelWorkbookService _excel;
    private readonly SolvencyCalculationEngine _engine;
    /// <summary>
    /// Snapshots of the pricing asset taken in the constructor, restored by Reset.
    /// </summary>
    private readonly double _openingMarketValue;
    private readonly double _openingDirtyPricePer100;
    private readonly double _openingCleanPricePer100;
    private readonly double _openingAccruedInterestPer100;
    private readonly double _openingValuationSpread;
    private readonly bool _openingAutoCalibrateSpread;
    private PricingAuthority _pricingAuthority = PricingAuthority.None;
    private ItemExplanation? _explanation;

    /// <summary>
    /// Becomes true on the first Save and is never cleared, not even by Reset, because the values
    /// already written to the source asset remain there.
    /// </summary>
    public bool SavedChanges { get; private set; }

    /// <summary>
    /// The regime whose tab is selected when the explanation is first rendered.
    /// </summary>
    public string? OriginRegime { get; init; }

    public AssetInvestigationWindow(
        RunModel displayRun,
        AssetInput displayAsset,
        RunModel pricingRun,
        AssetInput pricingAsset,
        AssetInput sourceAsset,
        AssetInvestigation investigation,
        ExcelWorkbookService excel,
        SolvencyCalculationEngine engine)
    {
        InitializeComponent();
        // The explanation is built on Loaded because RefreshExplanation does nothing until
        // IsLoaded, and the first render uses OriginRegime.
        Loaded += (_, _) => ShowExplanation();
        _displayRun = displayRun;
        _displayAsset = displayAsset;
        _pricingRun = pricingRun;
        _pricingAsset = pricingAsset;
        _sourceAsset = sourceAsset;
        _investigation = investigation;
        _openingInvestigation = investigation;
        _excel = excel;
        _engine = engine;
        _openingMarketValue = pricingAsset.MarketValue;
        _openingDirtyPricePer100 = pricingAsset.DirtyPricePer100;
        _openingCleanPricePer100 = pricingAsset.CleanPricePer100;
        _openingAccruedInterestPer100 = pricingAsset.AccruedInterestPer100;
        _openingValuationSpread = pricingAsset.ValuationSpread;
        _openingAutoCalibrateSpread = pricingAsset.AutoCalibrateSpread;
        DataContext = investigation;
        // Bound to the source asset directly, so this panel keeps its data when previews swap the
        // window's DataContext.
        LinkedFinancingDiagnosticPanel.DataContext = sourceAsset;
        Title = "SCR Calculator — Asset investigation — " + displayAsset.Name;
        // Must run after _investigation and _pricingAsset are assigned, because it reads both.
        InitializePricingFields();
    }

    private void SolveSpreadFromPrice_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateFixedIncomePricing())
        {
            return;
        }

        if (!TryReadNumber(MarketPriceTextBox.Text, out var dirtyPricePer100) || dirtyPricePer100 <= 0d)
        {
            MessageBox.Show(this, "Enter a positive dirty market price per 100.", "Invalid market price", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Example: notional 1,000,000 at dirty price 98.5 gives 1,000,000 × 98.5 / 100 =
            // 985,000.
            var requiredMarketValue = _pricingAsset.Notional * dirtyPricePer100 / 100d;
            // Authority is cleared and Save disabled before the asset is mutated, so a failed
            // solve leaves nothing savable.
            _pricingAuthority = PricingAuthority.None;
            SavePricingButton.IsEnabled = false;
            _pricingAsset.DirtyPricePer100 = dirtyPricePer100;
            _pricingAsset.MarketValue = requiredMarketValue;
            // Switching calibration on makes the investigation solve the spread against
            // MarketValue; the solved spread and the calibration difference are then read back.
            _pricingAsset.AutoCalibrateSpread = true;
            var preview = _engine.InvestigateAsset(_pricingRun, _pricingAsset);
            // The tolerance is relative, with a floor of 1e-8. Example: for 985,000 it is 0.00985.
            var tolerance = Math.Max(1e-8, requiredMarketValue * 1e-8);
            // A non-finite solved spread or a residual above tolerance means the goal seek did not
            // converge. The asset fields are already overwritten at this point, but the authority
            // was cleared above, so Save has nothing new to write.
            if (!double.IsFinite(preview.Result.SolvedValuationSpread) || Math.Abs(preview.CalibrationDifference) > tolerance)
            {
                throw new InvalidOperationException("Unable to goal-seek a Z-spread for that market price within the supported spread range. Check the price and cashflows.");
            }

            // Until now the pricing asset held its old spread, so the solved one is written here
            // for Save to copy.
            _pricingAsset.ValuationSpread = preview.Result.SolvedValuationSpread;
            _pricingAuthority = PricingAuthority.MarketPrice;
            ApplyPricingPreview(preview, $"Solved Z-spread from dirty price {dirtyPricePer100:N6}. Saving this preview will make market price authoritative and keep automatic spread calibration enabled.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Z-spread goal seek failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RepriceFromSpread_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateFixedIncomePricing())
        {
            return;
        }

        if (!TryReadNumber(ZSpreadTextBox.Text, out var spreadBasisPoints))
        {
            MessageBox.Show(this, "Enter a valid Z-spread in basis points.", "Invalid Z-spread", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Basis points become a decimal rate, for example 125 bp → 0.0125. Negative spreads
            // are accepted.
            var spread = spreadBasisPoints / 10_000d;
            _pricingAuthority = PricingAuthority.None;
            SavePricingButton.IsEnabled = false;
            _pricingAsset.ValuationSpread = spread;
            // With calibration off, the engine values at the fixed spread, and ModelBaseValue is
            // read as the resulting market value.
            _pricingAsset.AutoCalibrateSpread = false;
            var preview = _engine.InvestigateAsset(_pricingRun, _pricingAsset);
            var marketValue = preview.ModelBaseValue;
            if (!double.IsFinite(marketValue) || marketValue <= 0d)
            {
                throw new InvalidOperationException("The selected Z-spread did not produce a positive finite market value.");
            }

            // Example: a value of 1,012,000 on a notional of 1,000,000 gives 101.2 per 100.
            var dirtyPricePer100 = marketValue / _pricingAsset.Notional * 100d;
            _pricingAsset.MarketValue = marketValue;
            _pricingAsset.DirtyPricePer100 = dirtyPricePer100;
            // The implied value and fixed spread are also written onto the preview, so its target
            // and input show the repriced figures rather than those it was built from.
            preview.TargetMarketValue = marketValue;
            preview.Input.MarketValue = marketValue;
            preview.Input.DirtyPricePer100 = dirtyPricePer100;
            preview.Input.ValuationSpread = spread;
            preview.Input.AutoCalibrateSpread = false;
            _pricingAuthority = PricingAuthority.ZSpread;
            ApplyPricingPreview(preview, $"Repriced from Z-spread {spreadBasisPoints:N2} bp. Saving this preview will make Z-spread authoritative and disable automatic spread calibration.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Fixed-income repricing failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePricing_Click(object sender, RoutedEventArgs e)
    {
        // Only a successful solve or reprice sets the authority, so before that this click does
        // nothing.
        if (_pricingAuthority == PricingAuthority.None)
        {
            return;
        }

        // Save into the original asset object, but keep the valuation convention explicit.
        _sourceAsset.DirtyPricePer100 = _pricingAsset.DirtyPricePer100;
        _sourceAsset.MarketValue = _pricingAsset.MarketValue;
        _sourceAsset.ValuationSpread = _pricingAsset.ValuationSpread;
        // The calibration flag follows the authority: true after a price solve, false after a
        // spread reprice.
        _sourceAsset.AutoCalibrateSpread = _pricingAuthority == PricingAuthority.MarketPrice;
        SavedChanges = true;
        SavePricingButton.IsEnabled = false;
        PricingStatusTextBlock.Text = _pricingAuthority == PricingAuthority.MarketPrice
            ? "Saved to asset: market price / market value and solved Z-spread were written back; Auto-calibrate spread = TRUE."
            : "Saved to asset: Z-spread and implied market price / market value were written back; Auto-calibrate spread = FALSE.";
    }

    /// <summary>
    /// Reset affects only the pricing asset and the view; anything already saved stays on the
    /// source asset.
    /// </summary>
    private void ResetPricing_Click(object sender, RoutedEventArgs e)
    {
        _pricingAsset.MarketValue = _openingMarketValue;
        _pricingAsset.DirtyPricePer100 = _openingDirtyPricePer100;
        _pricingAsset.ValuationSpread = _openingValuationSpread;
        _pricingAsset.AutoCalibrateSpread = _openingAutoCalibrateSpread;
        _investigation = _openingInvestigation;
        _pricingAuthority = PricingAuthority.None;
        DataContext = _openingInvestigation;
        InitializePricingFields();
        RefreshExplanation();
    }

    /// <summary>
    /// Uses the same eligibility test as InitializePricingFields. The positive notional check
    /// prevents a division by zero in the price-per-100 conversions.
    /// </summary>
    private bool ValidateFixedIncomePricing()
    {
        if ((!InputCatalog.IsFixedIncomeAsset(_pricingAsset.AssetClass)
                && !AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(_pricingAsset))
            || !_pricingAsset.InterestRateSensitive)
        {
            MessageBox.Show(this, "Price / Z-spread goal seek is available only for interest-rate-sensitive fixed-income asset types.", "Pricing unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (_pricingAsset.Notional <= 0d)
        {
            MessageBox.Show(this, "A positive notional is required to convert between market value and price per 100.", "Notional required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// This is the shared last step of both pricing actions. The text boxes are reformatted from
    /// the pricing asset, so they show the normalised values that were actually used.
    /// </summary>
    private void ApplyPricingPreview(AssetInvestigation preview, string status)
    {
        _investigation = preview;
        DataContext = preview;
        MarketPriceTextBox.Text = _pricingAsset.DirtyPricePer100.ToString("N6", CultureInfo.CurrentCulture);
        ZSpreadTextBox.Text = (_pricingAsset.ValuationSpread * 10_000d).ToString("N2", CultureInfo.CurrentCulture);
        ImpliedMarketValueTextBlock.Text = $"Market value ({_pricingAsset.Currency}): {_pricingAsset.MarketValue:N2}";
        PricingStatusTextBlock.Text = status + " Goal seek uses the true Base valuation curves; the valuation figures, the cashflow/PV grid and the regime tabs now show the Base pricing preview.";
        SavePricingButton.IsEnabled = true;
        RefreshExplanation();
    }

    /// <summary>
    /// For assets that are not eligible, the pricing fields are left as they are and no status text
    /// is set.
    /// </summary>
    private void InitializePricingFields()
    {
        if ((!InputCatalog.IsFixedIncomeAsset(_pricingAsset.AssetClass)
                && !AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(_pricingAsset))
            || !_pricingAsset.InterestRateSensitive)
        {
            return;
        }

        // The price is derived from the investigation's target value when both it and the notional
        // are positive. Example: 990,000 on 1,000,000 shows 99.000000; otherwise the stored dirty
        // price is shown.
        var displayedDirtyPrice = _pricingAsset.Notional > 0d && _investigation.TargetMarketValue > 0d
            ? _investigation.TargetMarketValue / _pricingAsset.Notional * 100d
            : _pricingAsset.DirtyPricePer100;
        MarketPriceTextBox.Text = displayedDirtyPrice.ToString("N6", CultureInfo.CurrentCulture);
        ZSpreadTextBox.Text = (_investigation.Result.SolvedValuationSpread * 10_000d).ToString("N2", CultureInfo.CurrentCulture);
        ImpliedMarketValueTextBlock.Text = $"Market value ({_pricingAsset.Currency}): {_investigation.TargetMarketValue:N2}";
        // The status describes the source asset's convention, since that is what a later Save
        // would overwrite.
        PricingStatusTextBlock.Text = _sourceAsset.AutoCalibrateSpread
            ? "Current asset convention: market value is authoritative and Z-spread is automatically calibrated."
            : "Current asset convention: stored Z-spread is authoritative; market value is not used to recalibrate the spread.";
        SavePricingButton.IsEnabled = false;
    }

    private static bool TryReadNumber(string? text, out double value)
    {
        // The invariant form is tried first, so a dot decimal is never read as a group separator;
        // then the current culture, with thousands separators only in groups of three.
        return RegimeParameterCatalog.TryParseNumber(text, out value);
    }

    private void ShowExplanation()
    {
        ShowExplanation(OriginRegime);
    }

    /// <summary>
    /// Rebuilds the explanation while keeping the regime tab the user has open, found through the
    /// ExplanationSection stored in the selected tab's Tag.
    /// </summary>
    private void RefreshExplanation()
    {
        if (!IsLoaded)
        {
            return;
        }

        var selectedKey = (RegimeTabs.SelectedItem as TabItem)?.Tag is ExplanationSection selected
            ? selected.RegimeKey
            : null;
        ShowExplanation(selectedKey);
    }

    /// <summary>
    /// Any failure while building or showing the explanation is turned into a failure view, and
    /// _explanation is set to null.
    /// </summary>
    private void ShowExplanation(string? regime)
    {
        try
        {
            _explanation = InvestigationExplanations.Build(_investigation, this, _engine);
            InvestigationExplanations.ShowSections(RegimeTabs, _explanation, regime);
        }
        catch (Exception ex)
        {
            _explanation = null;
            InvestigationExplanations.ShowFailure(RegimeTabs, ex);
        }
        finally
        {
            // Runs in both outcomes, so the copy button is enabled exactly when an explanation
            // exists.
            CopyExplanationButton.IsEnabled = _explanation is not null;
        }
    }

    private void CopyExplanation_Click(object sender, RoutedEventArgs e)
    {
        var text = InvestigationExplanations.Text(_explanation);
        // A missing or blank explanation makes the copy a no-op rather than clearing the
        // clipboard.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // the failure is reported instead of crashing the window.
            Clipboard.SetText(text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The explanation could not be copied to the clipboard: " + ex.Message, "Copy explanation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = SafeFileName(_displayAsset.Name) + "-asset-calculation.xlsx",
            Title = "Download item calculation report — enabled regimes"
        };
        // ShowDialog returns bool?, so a cancel and a null result both stop here.
        if (DialogText.Localized(dialog).ShowDialog(this) != true) return;
        try
        {
            // The exported run and asset are matched to the investigation on screen: the display
            // pair when no preview is active, the pricing pair after a solve or reprice.
            if (_pricingAuthority == PricingAuthority.None)
            {
                _excel.ExportAssetInvestigation(dialog.FileName, _displayRun, _displayAsset, _investigation, _explanation);
            }
            else
            {
                _excel.ExportAssetInvestigation(dialog.FileName, _pricingRun, _pricingAsset, _investigation, _explanation);
            }

            MessageBox.Show(this, "Calculation report exported. Start on its Overview: each regime has one sheet that opens on a summary of its charges, each linked to the workings that calculate it.", "Export complete",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Asset detail export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, for example "A/B"
    /// becomes "A_B".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
