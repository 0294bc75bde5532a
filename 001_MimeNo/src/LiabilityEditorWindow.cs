/*
 * Edits one liability in a dialog, working on a draft from InputCloner.CloneLiability rather than
 * on the object passed in, so the caller reads Draft once DialogResult is true. A
 * LiabilityProductDefinition wraps the draft, and changes on either object re-run validation.
 * Product changes, and draft currency or escalation changes, also rebuild the preview from the
 * optional preview run. Validation builds its context from the other liabilities, the original Id,
 * the base currency and a run that exists only to carry FX rates. Copy-from swaps in another
 * liability's data and re-wires handlers through the same path as construction.
 */
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MimeNo;

public partial class LiabilityEditorWindow : Window, INotifyPropertyChanged
{
    private readonly bool _isNew;
    private readonly string _originalId;
    private bool _isValid;
    private readonly string _baseCurrency;
    /// <summary>
    /// Holds only the reporting currency and the supplied rates; both CurrentFxRate and every
    /// validation context read FX from it.
    /// </summary>
    private readonly RunModel _fxRun;
    /// <summary>
    /// May be null; it is handed unchanged to Product.Preview on every refresh.
    /// </summary>
    private readonly RunModel? _previewRun;
    public event PropertyChangedEventHandler? PropertyChanged;

    public LiabilityInput Draft { get; private set; }
    public LiabilityProductDefinition Product { get; private set; } = null!;
    public string PreviewHeadline { get; private set; } = string.Empty;
    public string PreviewNote { get; private set; } = string.Empty;
    public ObservableCollection<LiabilityProductPreviewRow> PreviewRows { get; } = new();
    public ObservableCollection<LiabilityInput> ExistingLiabilities { get; }
    public ObservableCollection<string> ValidationMessages { get; } = new();
    public IReadOnlyList<string> LiabilityCategories => InputCatalog.LiabilityCategories;
    public IReadOnlyList<string> Currencies => InputCatalog.Currencies;
    public IReadOnlyList<int> Frequencies => InputCatalog.Frequencies;
    public IReadOnlyList<string> ValuationCashflowSources => InputCatalog.ValuationCashflowSources;
    public string BaseCurrency => _baseCurrency;
    /// <summary>
    /// A failed lookup yields 0, which FxPreviewText treats as a missing FX path.
    /// </summary>
    public double CurrentFxRate => FxConverter.TryRate(_fxRun, Draft.Currency, _baseCurrency, out var rate) ? rate : 0;
    public string FxPreviewText
    {
        get
        {
            // The comparison ignores case, so a draft currency of "gbp" against base "GBP" shows
            // the base-currency text, not a rate.
            if (!string.Equals(Draft.Currency, _baseCurrency, StringComparison.OrdinalIgnoreCase))
                return CurrentFxRate > 0
                    ? $"1 {Draft.Currency} = {CurrentFxRate:N6} {_baseCurrency}"
                    : $"Missing FX path {Draft.Currency} → {_baseCurrency}";
            return $"Base currency {_baseCurrency}; FX = 1.000000";
        }
    }

    /// <summary>
    /// Its setter raises no notification, so ApplyCopy_Click raises UseVaSelection itself after
    /// changing it.
    /// </summary>
    public int UseVaSelection { get; set; }

    public bool IsValid
    {
        get => _isValid;
        private set
        {
            // Skipping unchanged values keeps each keystroke's revalidation from re-raising
            // IsValid when the result is the same.
            if (_isValid == value) return;
            _isValid = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
        }
    }

    /// <summary>
    /// <paramref name="fxRates"/> is the universe's run-level {from,to} rate
    /// list, used to build a reporting-currency run for the FX checks.
    /// <paramref name="previewRun"/>, when supplied, is the already-loaded run
    /// this liability draft is going into — its market data drives the
    /// valuation preview; it is never persisted or saved from here.
    /// </summary>
    public LiabilityEditorWindow(
        LiabilityInput initial,
        IEnumerable<LiabilityInput> existingLiabilities,
        bool isNew,
        string baseCurrency,
        IEnumerable<FxRateInput> fxRates,
        RunModel? previewRun = null)
    {
        InitializeComponent();
        _previewRun = previewRun;
        _isNew = isNew;
        // A blank base currency falls back to GBP; otherwise " eur " becomes "EUR".
        _baseCurrency = string.IsNullOrWhiteSpace(baseCurrency)
            ? "GBP"
            : baseCurrency.Trim().ToUpperInvariant();
        _fxRun = new RunModel { ReportingCurrency = _baseCurrency, FxRates = fxRates.ToList() };
        // Kept for the window's lifetime: edits reuse it when copying, and each validation context
        // receives it.
        _originalId = initial.Id;
        Draft = InputCloner.CloneLiability(initial, false);
        ExistingLiabilities = new ObservableCollection<LiabilityInput>(existingLiabilities);
        // Maps null to 0, true to 1 and false to 2, matching the combo order.
        UseVaSelection = Draft.UseVa is null ? 0 : (Draft.UseVa.Value ? 1 : 2);
        WireDraft();
        // Validating before DataContext is set means bindings first see a filled
        // ValidationMessages and the right IsValid.
        ValidateDraft();
        DataContext = this;
        Title = isNew
            ? "SCR Calculator — Add liability"
            : $"SCR Calculator — Edit liability — {initial.Name}";
    }

    // Shared between construction and the Copy-from path, which replaces
    // Draft with a whole new instance -- each needs the same wiring, so
    // keep it in one place rather than duplicating the handshake.
    private void WireDraft()
    {
        // Removing before adding keeps a repeated call from attaching the handler twice to the
        // same draft.
        Draft.PropertyChanged -= Draft_PropertyChanged;
        Draft.PropertyChanged += Draft_PropertyChanged;
        // Product is null on the first call, so there is nothing to detach yet.
        if (Product is not null) Product.PropertyChanged -= Product_PropertyChanged;
        Product = new LiabilityProductDefinition(Draft);
        Product.PropertyChanged += Product_PropertyChanged;
        // Bindings hold the old Product instance until this notification.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Product)));
        RefreshPreview();
    }

    private void Product_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        ValidateDraft();
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        var (amount, note, rows) = Product.Preview(_previewRun, 6);
        // A null amount leaves the headline empty instead of showing a number.
        PreviewHeadline = amount is { } a ? $"Best estimate {a:N0} {Draft.Currency}" : string.Empty;
        PreviewNote = note;
        // Refilling the same collection keeps bound lists attached; only the two string properties
        // need explicit notifications.
        PreviewRows.Clear();
        foreach (var r in rows) PreviewRows.Add(r);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewHeadline)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewNote)));
    }

    /// <summary>
    /// The product change these cause reaches Product_PropertyChanged, which revalidates and
    /// refreshes the preview.
    /// </summary>
    private void Lpi5_Click(object sender, RoutedEventArgs e) => Product.ApplyLpi(5.0);
    private void Lpi25_Click(object sender, RoutedEventArgs e) => Product.ApplyLpi(2.5);

    private void Draft_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Draft.Currency))
        {
            // The two FX properties are computed, so nothing else tells bindings they changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFxRate)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxPreviewText)));
        }
        ValidateDraft();
        // Other draft edits only revalidate; the preview depends on these two here.
        if (e.PropertyName is nameof(Draft.Currency) or "AnnualEscalation")
            RefreshPreview();
    }

    private void ApplyCopy_Click(object sender, RoutedEventArgs e)
    {
        if (CopySourceCombo.SelectedItem is not LiabilityInput source) return;
        // Capture identity BEFORE replacing Draft: a new liability gets a fresh
        // short Id, while an edit keeps the original so the same List index
        // gets replaced in place rather than appended.
        var stableId = _isNew ? Guid.NewGuid().ToString("N")[..8] : _originalId;
        // Detach from the old draft now, because WireDraft's own detach only acts on the new
        // Draft.
        Draft.PropertyChanged -= Draft_PropertyChanged;
        Draft = InputCloner.CloneLiability(source, false);
        Draft.Id = stableId;
        if (_isNew)
            Draft.Name = "Copy of " + source.Name;
        UseVaSelection = Draft.UseVa is null ? 0 : (Draft.UseVa.Value ? 1 : 2);
        WireDraft();
        // WireDraft refreshes the preview but does not validate, so this call is still needed.
        ValidateDraft();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseVaSelection)));
    }

    private void VaSelection_Changed(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Fires during InitializeComponent itself, before the constructor's own
        // UseVaSelection assignment has happened. Only track genuine interactions.
        if (!IsLoaded) return;
        // Any other index, including -1 for no selection, gives null.
        Draft.UseVa = UseVaCombo.SelectedIndex switch { 1 => true, 2 => false, _ => (bool?)null };
        ValidateDraft();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // ComboBox -> nullable: 0=Inherit (null), 1=Yes, 2=No. Must flush
        // before validation, since IsValid/Save both gate on the result.
        Draft.UseVa = UseVaCombo.SelectedIndex switch { 1 => true, 2 => false, _ => (bool?)null };
        ValidateDraft();
        if (!IsValid)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, ValidationMessages),
                "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the window and reports success to the ShowDialog caller.
        DialogResult = true;
    }

    private void ValidateDraft()
    {
        ValidationMessages.Clear();
        // Rebuilt on each call so it reflects the current ExistingLiabilities and FX run.
        var context = new LiabilityCheckContext(ExistingLiabilities, _originalId, _baseCurrency, _fxRun);
        foreach (var message in PositionChecks.Liability(Draft, context))
            ValidationMessages.Add(message);
        IsValid = ValidationMessages.Count == 0;
    }
}
