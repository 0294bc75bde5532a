/*
 * Runs a dialog that edits a derivative definition on a `Draft` produced by
 * `InputCloner.CloneDerivative`; the caller reads `Draft` once `DialogResult` is true. The
 * constructor fills credit and broader-derivative defaults, then subscribes to change events on
 * the draft, its legs, its broader terms, its ICS/NDSR settings and its CDS constituents. Each
 * change goes through `AnyChanged`, which first applies defaults tied to the derivative type and
 * then rebuilds the validation messages. The panel visibility properties are computed on read and
 * only refresh when `RaiseVisibilityProperties` or an explicit `Raise` announces them. Saving
 * resyncs the CDS legs, validates again and closes only when no messages remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class DerivativeEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Other positions passed to every validation call through the check context.
    /// </summary>
    private readonly IEnumerable<DerivativeInput> _existing;
    /// <summary>
    /// The Id the source had when the editor opened, kept apart from `Draft.Id`, which the user can
    /// change.
    /// </summary>
    private readonly string _originalId;
    private readonly RunModel _validationRun;
    private bool _isValid;

    public event PropertyChangedEventHandler PropertyChanged;

    public DerivativeEditorWindow(DerivativeInput source, IEnumerable<DerivativeInput> existing, RunModel validationRun, bool isNew)
    {
        InitializeComponent();
        _existing = existing;
        _originalId = source.Id;
        _validationRun = validationRun;
        // Every later edit, default and validation works on `Draft`, not on `source`.
        Draft = InputCloner.CloneDerivative(source);
        // Only a new item with a blank Id gets one: the "N" Guid format gives 32 hex digits with
        // no hyphens, and `[..8]` keeps the first eight.
        if (isNew && string.IsNullOrWhiteSpace(Draft.Id))
            Draft.Id = Guid.NewGuid().ToString("N")[..8];
        // Both default passes run before `Wire`, so their assignments trigger no change handler;
        // `Validate` is then called once explicitly after `DataContext` is set.
        EnsureCdsDefaults();
        EnsureBroaderDefaults();
        Wire();
        DataContext = this;
        Validate();
        Title = isNew
            ? "SCR Calculator — Add derivative"
            : $"SCR Calculator — Edit derivative — {source.Name}";
    }

    public DerivativeInput Draft { get; private set; }
    public IReadOnlyList<string> IcsNdsrScopes => IcsNdsrDerivativeSettings.Scopes;
    public IReadOnlyList<string> DerivativeTypes => DerivativeCatalog.Types;
    public IReadOnlyList<string> SolvencyIiLgdTreatments => AlvirioDerivativeCounterpartyRisk.Treatments;
    /// <summary>
    /// The CDS premium and protection rate types are left out of the leg rate-type choices.
    /// </summary>
    public IReadOnlyList<string> RateTypes => DerivativeCatalog.RateTypes
        .Where(x => x != "CDS Premium" && x != "CDS Protection").ToArray();
    public IReadOnlyList<string> Directions => DerivativeCatalog.Directions;
    public IReadOnlyList<string> ProtectionDirections => DerivativeCatalog.ProtectionDirections;
    public IReadOnlyList<string> CdsIndexFamilies => DerivativeCatalog.CdsIndexFamilies;
    public IReadOnlyList<string> CreditQualitySteps => DerivativeCatalog.CreditQualitySteps;
    /// <summary>
    /// A fixed list, unlike the other choice lists, which come from catalogs.
    /// </summary>
    public IReadOnlyList<string> SolvencyIiCreditQualities { get; } =
        new[] { "0", "1", "2", "3", "4", "5", "6", "Unrated institution", "Unrated" };
    public IReadOnlyList<string> Currencies => InputCatalog.Currencies;
    public IReadOnlyList<string> InflationIndexTypes => InputCatalog.InflationIndexTypes;
    public IReadOnlyList<int> Frequencies => InputCatalog.Frequencies;
    public IReadOnlyList<string> Positions => BroaderDerivativeCatalog.Positions;
    public IReadOnlyList<string> FraDirections => BroaderDerivativeCatalog.FraDirections;
    public IReadOnlyList<string> TotalReturnDirections => BroaderDerivativeCatalog.TotalReturnDirections;
    public IReadOnlyList<string> UnderlyingRiskTypes => BroaderDerivativeCatalog.UnderlyingRiskTypes;
    public IReadOnlyList<string> FinancingRateTypes => BroaderDerivativeCatalog.FinancingRateTypes;
    public IReadOnlyList<string> SettlementTypes => BroaderDerivativeCatalog.SettlementTypes;
    public IReadOnlyList<string> VolatilityTypes => BroaderDerivativeCatalog.VolatilityTypes;
    public ObservableCollection<string> ValidationMessages { get; } = new();
    public string RegulatoryCicLabel => Draft.RegulatoryCicLabel;

    private void Wire()
    {
        Draft.PropertyChanged += AnyChanged;
        Draft.Leg1.PropertyChanged += AnyChanged;
        Draft.Leg2.PropertyChanged += AnyChanged;
        Draft.BroaderTerms.PropertyChanged += AnyChanged;
        Draft.IcsNdsr.PropertyChanged += AnyChanged;
        foreach (CdsConstituentInput c in Draft.Constituents)
            c.PropertyChanged += AnyChanged;
        // Added constituents get the handler and removed ones lose it. Adding or removing an item
        // raises no item `PropertyChanged`, so validation is also run here.
        Draft.Constituents.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (CdsConstituentInput c in e.NewItems) c.PropertyChanged += AnyChanged;
            if (e.OldItems != null) foreach (CdsConstituentInput c in e.OldItems) c.PropertyChanged -= AnyChanged;
            Validate();
        };
    }

    /// <summary>
    /// Defaults are applied before validating, so the messages reflect the values the defaults
    /// produced.
    /// </summary>
    private void AnyChanged(object sender, PropertyChangedEventArgs e)
    {
        ApplyTypeDefaultsIfNeeded(sender, e.PropertyName);
        Validate();
    }

    /// <summary>
    /// Only a change of `DerivativeType` on `Draft` itself resets the type template. For the named
    /// two-leg types, both legs' rate types and notional exchange are overwritten, discarding
    /// earlier leg choices. Setting leg properties here re-enters `AnyChanged` whenever those
    /// setters raise `PropertyChanged`.
    /// </summary>
    private void ApplyTypeDefaultsIfNeeded(object sender, string propertyName)
    {
        if (ReferenceEquals(sender, Draft) && propertyName == nameof(DerivativeInput.DerivativeType))
        {
            if (Draft.DerivativeType == "FX Forward")
            {
                Draft.Leg1.RateType = "Principal"; Draft.Leg2.RateType = "Principal";
                Draft.Leg1.ExchangeNotionalAtMaturity = true; Draft.Leg2.ExchangeNotionalAtMaturity = true;
            }
            else if (Draft.DerivativeType == "Interest Rate Swap")
            {
                Draft.Leg1.RateType = "Fixed"; Draft.Leg2.RateType = "Floating";
                Draft.Leg1.ExchangeNotionalAtMaturity = false; Draft.Leg2.ExchangeNotionalAtMaturity = false;
            }
            else if (DerivativeCatalog.IsInterestRateBasisSwap(Draft.DerivativeType))
            {
                Draft.Leg1.RateType = "Floating"; Draft.Leg2.RateType = "Floating";
                Draft.Leg1.ExchangeNotionalAtMaturity = false; Draft.Leg2.ExchangeNotionalAtMaturity = false;
            }
            else if (Draft.DerivativeType == "Breakeven Inflation Swap")
            {
                Draft.Leg1.RateType = "Inflation"; Draft.Leg2.RateType = "Fixed";
                Draft.Leg1.ExchangeNotionalAtMaturity = false; Draft.Leg2.ExchangeNotionalAtMaturity = false;
            }
            else if (Draft.DerivativeType == "Cross-Currency Swap")
            {
                Draft.Leg1.RateType = "Floating"; Draft.Leg2.RateType = "Fixed";
                Draft.Leg1.ExchangeNotionalAtMaturity = true; Draft.Leg2.ExchangeNotionalAtMaturity = true;
            }
            else if (Draft.IsCreditDerivative)
            {
                // Credit types only fill blank or out-of-range fields, then resync the legs.
                EnsureCdsDefaults();
            }
            else if (Draft.IsBroaderDerivative)
            {
                // Broader types overwrite settlement currency, underlying fields and name with the
                // new type's template.
                ApplyBroaderTypeDefaults();
            }
            // The panels and the CIC label depend on `DerivativeType` but raise no notifications
            // of their own, so they are announced here.
            RaiseVisibilityProperties();
            Raise(nameof(RegulatoryCicLabel));
        }

        // These CDS fields drive the economic legs, so any change to them resyncs the legs before
        // validation runs.
        if (Draft.IsCreditDerivative && ReferenceEquals(sender, Draft) &&
            propertyName is nameof(DerivativeInput.ProtectionDirection) or nameof(DerivativeInput.CdsCurrency) or
            nameof(DerivativeInput.CdsNotional) or nameof(DerivativeInput.CdsPaymentFrequency))
        {
            SyncCdsEconomicLegs();
        }

        // `PriceRiskPanelVisibility` also depends on the underlying risk type, which lives on
        // `BroaderTerms` rather than on `Draft`.
        if (Draft.IsBroaderDerivative && ReferenceEquals(sender, Draft.BroaderTerms) &&
            propertyName == nameof(BroaderDerivativeTermsInput.UnderlyingRiskType))
        {
            Raise(nameof(PriceRiskPanelVisibility));
        }
    }

    private void RaiseVisibilityProperties()
    {
        Raise(nameof(CdsPanelVisibility));
        Raise(nameof(TwoLegPanelVisibility));
        Raise(nameof(BroaderPanelVisibility));
        Raise(nameof(FraPanelVisibility));
        Raise(nameof(OptionOrSwaptionPanelVisibility));
        Raise(nameof(TrsPanelVisibility));
        Raise(nameof(PriceRiskPanelVisibility));
        Raise(nameof(IndexConstituentVisibility));
        Raise(nameof(SingleNameVisibility));
    }

    /// <summary>
    /// Fills only blank strings and non-positive numbers, so values the user has entered survive.
    /// </summary>
    private void EnsureBroaderDefaults()
    {
        if (!Draft.IsBroaderDerivative)
            return;
        var t = Draft.BroaderTerms;
        // Settlement currency is filled before underlying currency because the latter copies it.
        if (string.IsNullOrWhiteSpace(t.SettlementCurrency))
            t.SettlementCurrency = _validationRun.ReportingCurrency;
        if (string.IsNullOrWhiteSpace(t.UnderlyingCurrency))
            t.UnderlyingCurrency = t.SettlementCurrency;
        if (t.Notional <= 0) t.Notional = 100;
        if (t.Quantity <= 0) t.Quantity = 1;
        if (t.ContractMultiplier <= 0) t.ContractMultiplier = 1;
        // Spot is set before the initial price and the strike, which both default to it.
        if (t.UnderlyingSpot <= 0) t.UnderlyingSpot = 100;
        if (t.UnderlyingInitialPrice <= 0) t.UnderlyingInitialPrice = t.UnderlyingSpot;
        if (t.StrikePrice <= 0) t.StrikePrice = t.UnderlyingSpot;
        // Clamps maturity into [0.25, 1]: maturity 0.1 gives 0.25, 3 gives 1 and 0.5 gives 0.5.
        if (t.ForwardStartYears <= 0) t.ForwardStartYears = Math.Min(1, Math.Max(0.25, Draft.MaturityYears));
        if (t.ReferencePeriodYears <= 0) t.ReferencePeriodYears = 0.5;
        if (t.UnderlyingTenorYears <= 0) t.UnderlyingTenorYears = 5;
        // A frequency not in `InputCatalog.Frequencies` is replaced, not just a zero one.
        if (!InputCatalog.Frequencies.Contains(t.UnderlyingPaymentFrequency))
            t.UnderlyingPaymentFrequency = 2;
        if (!InputCatalog.Frequencies.Contains(t.FinancingPaymentFrequency))
            t.FinancingPaymentFrequency = 4;
        if (string.IsNullOrWhiteSpace(t.UnderlyingName))
            t.UnderlyingName = DefaultUnderlyingName();
    }

    /// <summary>
    /// Fills blanks first so that spot and the other values are positive before the type branches
    /// copy them. Settlement currency and underlying name are then overwritten on every type
    /// change.
    /// </summary>
    private void ApplyBroaderTypeDefaults()
    {
        var t = Draft.BroaderTerms;
        EnsureBroaderDefaults();
        t.SettlementCurrency = _validationRun.ReportingCurrency;
        if (DerivativeCatalog.IsFra(Draft.DerivativeType))
        {
            t.UnderlyingRiskType = "Interest rate";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.SettlementType = "Cash";
            // Half the maturity, clamped into [0.25, 0.5]: maturity 0.4 gives 0.25 and 2 gives
            // 0.5.
            t.ForwardStartYears = Math.Min(0.5, Math.Max(0.25, Draft.MaturityYears / 2));
            t.ReferencePeriodYears = 0.5;
        }
        else if (Draft.DerivativeType == "Interest Rate Future")
        {
            t.UnderlyingRiskType = "Interest rate";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.ContractPrice = 97;
            t.ExchangeTraded = true; t.CentrallyCleared = true; t.DailyMargined = true; t.SettlementType = "Cash";
        }
        else if (Draft.DerivativeType == "Bond Future")
        {
            t.UnderlyingRiskType = "Bond / loan";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.ContractPrice = t.UnderlyingSpot;
            t.ExchangeTraded = true; t.CentrallyCleared = true; t.DailyMargined = true;
        }
        else if (Draft.DerivativeType == "Equity Index Future")
        {
            t.UnderlyingRiskType = "Equity / equity index";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.ContractPrice = t.UnderlyingSpot;
            t.ExchangeTraded = true; t.CentrallyCleared = true; t.DailyMargined = true;
        }
        else if (Draft.DerivativeType == "FX Future")
        {
            t.UnderlyingRiskType = "FX";
            // The underlying is EUR when settlement is USD and USD otherwise, so the two
            // currencies always differ.
            t.UnderlyingCurrency = t.SettlementCurrency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? "EUR" : "USD";
            t.UnderlyingSpot = 1; t.ContractPrice = 1;
            t.ExchangeTraded = true; t.CentrallyCleared = true; t.DailyMargined = true;
        }
        else if (DerivativeCatalog.IsOption(Draft.DerivativeType))
        {
            // An interest-rate underlying is moved to equity for options; an FX underlying takes
            // the other currency, as in the FX future branch.
            if (t.UnderlyingRiskType == "Interest rate") t.UnderlyingRiskType = "Equity / equity index";
            t.UnderlyingCurrency = t.UnderlyingRiskType == "FX"
                ? (t.SettlementCurrency.Equals("USD", StringComparison.OrdinalIgnoreCase) ? "EUR" : "USD")
                : t.SettlementCurrency;
            t.StrikePrice = t.UnderlyingSpot;
            t.SettlementType = "Cash";
        }
        else if (DerivativeCatalog.IsSwaption(Draft.DerivativeType))
        {
            t.UnderlyingRiskType = "Interest rate";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.SettlementType = "Cash";
            t.ForwardStartYears = Math.Min(1, Math.Max(0.25, Draft.MaturityYears));
            t.UnderlyingTenorYears = 5;
            t.ContractRate = 0.03;
        }
        else if (DerivativeCatalog.IsTrs(Draft.DerivativeType))
        {
            if (t.UnderlyingRiskType == "Interest rate") t.UnderlyingRiskType = "Equity / equity index";
            t.UnderlyingCurrency = t.SettlementCurrency;
            t.UnderlyingInitialPrice = t.UnderlyingSpot;
            t.SettlementType = "Cash";
        }
        // Runs for every broader type, including those with no branch above.
        t.UnderlyingName = DefaultUnderlyingName();
    }

    /// <summary>
    /// Types not listed fall back to the generic name.
    /// </summary>
    private string DefaultUnderlyingName() => Draft.DerivativeType switch
    {
        "Forward Rate Agreement" => "Reference term rate",
        "Interest Rate Future" => "Short-term interest-rate future",
        "Bond Future" => "Government-bond future",
        "Equity Index Future" => "Equity index",
        "FX Future" => "FX rate",
        "Call Option" => "Vanilla call underlying",
        "Put Option" => "Vanilla put underlying",
        "Payer Swaption" => "Forward-start interest-rate swap",
        "Receiver Swaption" => "Forward-start interest-rate swap",
        "Total Return Swap" => "TRS reference asset / index",
        _ => "Derivative underlying"
    };

    /// <summary>
    /// Leaves non-credit types untouched. It ends by syncing the legs, so the legs match the CDS
    /// fields even when no field changed.
    /// </summary>
    private void EnsureCdsDefaults()
    {
        if (!Draft.IsCreditDerivative)
            return;
        if (string.IsNullOrWhiteSpace(Draft.CdsCurrency))
            Draft.CdsCurrency = _validationRun.ReportingCurrency;
        if (Draft.CdsNotional <= 0)
            Draft.CdsNotional = 100;
        if (Draft.CdsPaymentFrequency <= 0)
            Draft.CdsPaymentFrequency = 4;
        // Recovery must lie strictly between 0 and 1; for example, 0 or 1 becomes 0.40.
        if (Draft.RecoveryRate is <= 0 or >= 1)
            Draft.RecoveryRate = 0.40;
        Draft.UnderlyingCreditQualityStep = DerivativeCatalog.NormalizeCreditQualityStep(Draft.UnderlyingCreditQualityStep);
        // An empty index gets five names weighted 0.2 each, totalling 1. Their hazard rates run
        // from 0.016 (i = 1) to 0.020 (i = 5). Once the editor is wired, each `Add` also triggers
        // the collection handler's validation.
        if (Draft.IsCdsIndex && Draft.Constituents.Count == 0)
        {
            for (int i = 1; i <= 5; i++)
            {
                Draft.Constituents.Add(new CdsConstituentInput
                {
                    Name = $"Reference {i:00}",
                    Weight = 0.2,
                    HazardRate = 0.015 + i * 0.001,
                    RecoveryRate = 0.40
                });
            }
        }
        SyncCdsEconomicLegs();
    }

    private void SyncCdsEconomicLegs()
    {
        PositionChecks.SyncCdsLegs(Draft);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Legs are resynced and validation is rerun, so the save decision never rests on stale
        // messages.
        if (Draft.IsCreditDerivative) SyncCdsEconomicLegs();
        Validate();
        if (!IsValid) return;
        // Setting `DialogResult` closes a window shown with `ShowDialog`. An invalid draft leaves
        // the window open with its messages listed.
        DialogResult = true;
    }

    private void AddConstituent_Click(object sender, RoutedEventArgs e)
    {
        // The new name numbers on from the count with two-digit padding: three existing names give
        // "Reference 04".
        int next = Draft.Constituents.Count + 1;
        Draft.Constituents.Add(new CdsConstituentInput
        {
            Name = $"Reference {next:00}",
            Weight = Draft.Constituents.Count == 0 ? 1 : 0,
            HazardRate = 0.015,
            RecoveryRate = 0.40
        });
    }

    private void RemoveConstituent_Click(object sender, RoutedEventArgs e)
    {
        // The grid's current row is preferred and the selected row is the fallback; with neither,
        // nothing is removed.
        var selected = ConstituentsGrid.CurrentItem as CdsConstituentInput ??
            ConstituentsGrid.SelectedItem as CdsConstituentInput;
        if (selected != null)
        {
            Draft.Constituents.Remove(selected);
        }
    }

    private void Validate()
    {
        // The list is rebuilt from scratch on each call rather than patched.
        ValidationMessages.Clear();
        foreach (var message in PositionChecks.Derivative(Draft, new TradeCheckContext<DerivativeInput>(_existing, _originalId, _validationRun)))
            ValidationMessages.Add(message);
        // Valid means exactly zero messages.
        IsValid = ValidationMessages.Count == 0;
    }

    public bool IsValid
    {
        get => _isValid;
        // Both notifications fire on every assignment, even when the value is unchanged, because
        // `ValidationHeadline` derives from `IsValid`.
        private set
        {
            _isValid = value;
            Raise(nameof(IsValid));
            Raise(nameof(ValidationHeadline));
        }
    }

    public string ValidationHeadline => IsValid
        ? "Definition passes current validation checks"
        : "Validation issues";

    public Visibility CdsPanelVisibility => Draft.IsCreditDerivative ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TwoLegPanelVisibility => DerivativeCatalog.UsesLegacyTwoLegModel(Draft.DerivativeType) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BroaderPanelVisibility => Draft.IsBroaderDerivative ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FraPanelVisibility => DerivativeCatalog.IsFra(Draft.DerivativeType) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OptionOrSwaptionPanelVisibility => DerivativeCatalog.IsOption(Draft.DerivativeType) || DerivativeCatalog.IsSwaption(Draft.DerivativeType) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TrsPanelVisibility => DerivativeCatalog.IsTrs(Draft.DerivativeType) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PriceRiskPanelVisibility => Draft.IsBroaderDerivative && Draft.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IndexConstituentVisibility => Draft.IsCdsIndex ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Matches the type name case-insensitively, unlike the exact string comparisons used for
    /// defaults.
    /// </summary>
    public Visibility SingleNameVisibility => Draft.DerivativeType.Equals("Single-Name CDS", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With no subscribers the null-conditional makes this a no-op.
    /// </summary>
    private void Raise(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
