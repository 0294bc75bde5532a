/*
 * Offers cashflow export choices in two combo boxes and closes with a true dialog result on
 * Export, after which the caller reads the chosen frequency and amount basis. Each choice is the
 * combo box index cast to an enum, so the item order must follow the order of the enum values.
 */
using System;
using System.Windows;
using MimeNo.Models;

namespace MimeNo;

public partial class CashflowExportWindow : Window
{
    public CashflowExportWindow()
    {
        InitializeComponent();
        FrequencyComboBox.ItemsSource = new[]
        {
            "Daily — sparse date / amount pairs",
            "Weekly — aligned ISO-week columns",
            "Monthly — aligned calendar-month columns",
            "Quarterly — aligned calendar-quarter columns",
            "Yearly — aligned calendar-year columns"
        };
        // Index 2 selects the monthly entry by default.
        FrequencyComboBox.SelectedIndex = 2;
        AmountBasisComboBox.ItemsSource = new[]
        {
            "Local currency — each row remains in the asset currency",
            "Reporting currency — convert every row to the run reporting currency"
        };
        AmountBasisComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Math.Max turns no selection (index -1) into the first enum value instead of an undefined
    /// one.
    /// </summary>
    public AssetCashflowExportFrequency SelectedFrequency =>
        (AssetCashflowExportFrequency)Math.Max(0, FrequencyComboBox.SelectedIndex);

    public AssetCashflowAmountBasis SelectedAmountBasis =>
        (AssetCashflowAmountBasis)Math.Max(0, AmountBasisComboBox.SelectedIndex);

    private void Export_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
