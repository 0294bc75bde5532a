using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using MimeNo.Automation;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class SecuritiesFinancingTransactionEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The other transactions that the draft is checked against, such as for a duplicate id.
    /// </summary>
    private readonly IEnumerable<SecuritiesFinancingTransactionInput> _existing;
    private readonly string _originalId;
    private readonly RunModel _validationRun;
    private bool _isValid;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Editor for one securities financing transaction. It works on a cloned Draft, so edits reach
    /// the caller only when Save sets DialogResult to true; cancelling leaves the source untouched.
    /// </summary>
    public SecuritiesFinancingTransactionEditorWindow(SecuritiesFinancingTransactionInput source,
        IEnumerable<SecuritiesFinancingTransactionInput> existing, RunModel validationRun, bool isNew)
    {
        InitializeComponent();
        _existing = existing;
        // The id is captured before any edits, so the duplicate-id check still recognises this
        // transaction as itself after a rename.
        _originalId = source.Id;
        _validationRun = validationRun;
        // The window binds to this clone, never to source.
        Draft = InputCloner.CloneSecuritiesFinancingTransaction(source);
        // Every property change reruns all the checks and rebuilds the message list.
        Draft.PropertyChanged += (_, _) => Validate();
        DataContext = this;
        Title = isNew ? "SCR Calculator — Add securities financing transaction"
            : "SCR Calculator — Edit securities financing transaction — " + source.Name;
        // Checks the unedited draft too, so problems show as soon as the window opens.
        Validate();
    }

    public SecuritiesFinancingTransactionInput Draft { get; }
    public IReadOnlyList<string> TransactionTypes => SecuritiesFinancingTransactionCatalog.TransactionTypes;
    public IReadOnlyList<string> RateTypes => SecuritiesFinancingTransactionCatalog.RateTypes;
    public IReadOnlyList<string> DayCountConventions => SecuritiesFinancingTransactionCatalog.DayCountConventions;
    public IReadOnlyList<string> CollateralTypes => SecuritiesFinancingTransactionCatalog.CollateralTypes;
    public IReadOnlyList<string> LegalAgreements => SecuritiesFinancingTransactionCatalog.LegalAgreements;
    public IReadOnlyList<string> CounterpartyTreatments => SecuritiesFinancingTransactionCatalog.CounterpartyTreatments;
    public IReadOnlyList<string> Currencies => InputCatalog.Currencies;
    public ObservableCollection<string> ValidationMessages { get; } = new();

    public bool IsValid
    {
        get => _isValid;
        private set
        {
            // Raises even when the value is unchanged. It also raises the headline, which is
            // derived from IsValid.
            _isValid = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValidationHeadline)));
        }
    }

    public string ValidationHeadline => IsValid
        ? "Definition passes current validation checks"
        : "Validation issues";

    private void Validate()
    {
        ValidationMessages.Clear();
        foreach (var message in PositionChecks.SecuritiesFinancingTransaction(Draft,
                     new TradeCheckContext<SecuritiesFinancingTransactionInput>(_existing, _originalId, _validationRun)))
            ValidationMessages.Add(message);
        IsValid = ValidationMessages.Count == 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The checks run again at save rather than relying on the last result.
        Validate();
        if (!IsValid) return;
        // A true DialogResult closes the window and tells the caller to take the draft.
        DialogResult = true;
    }
}
