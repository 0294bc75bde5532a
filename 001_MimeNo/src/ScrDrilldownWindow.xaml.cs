using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// How one SCR component is built: its parts, the correlation between them and each part's
/// contribution to the component, as the investigation of the component on the scenario run gives
/// them.
/// </summary>
public partial class ScrDrilldownWindow : Window
{
    public ScrDrilldownWindow(RunModel run, ScrInvestigation investigation, ExcelWorkbookService excel)
    {
        InitializeComponent();
        DataContext = investigation;
        Title = "SCR Calculator — SCR drill-down — " + investigation.Title + " — " + run.RunName;
        CorrelationHost.Content = Matrix(investigation.MatrixHeaders, investigation.CorrelationMatrix, "0.00");
        ContributionHost.Content = Matrix(investigation.MatrixHeaders, investigation.ContributionMatrix, "N0");
    }

    /// <summary>A square table: a row per part, a column per header, each cell one value.</summary>
    private static DataGrid Matrix(IReadOnlyList<string> headers, IReadOnlyList<MatrixRow> rows, string format)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = rows };
        grid.Columns.Add(new DataGridTextColumn { Header = string.Empty, Binding = new Binding(nameof(MatrixRow.Label)) });
        foreach (var (header, index) in headers.Select((h, i) => (h, i)))
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding($"{nameof(MatrixRow.Values)}[{index}]") { StringFormat = format }
            });
        }
        return grid;
    }
}
