/*
 * Wraps one example workbook as a bindable checkbox row, exposing its title, group and file name
 * and marking it unavailable when ExampleWorkbooks.IsAvailable rejects it; Selected raises
 * PropertyChanged only on a real change.
 */
using System.ComponentModel;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// A checkbox row for one example workbook, for the Examples window.
/// </summary>
public sealed class ExampleWorkbookChoice : INotifyPropertyChanged
{
    private bool _selected;
    public ExampleWorkbookChoice(ExampleWorkbook workbook)
    {
        Workbook = workbook;
        Available = ExampleWorkbooks.IsAvailable(workbook);
        // Rows start checked only when available and in the "All regimes" group, so an unavailable
        // workbook always starts unchecked.
        _selected = Available && workbook.Group == "All regimes";
    }

    public ExampleWorkbook Workbook { get; }
    public bool Available { get; }
    public string Title => Workbook.Title;
    public string Group => Workbook.Group;
    public string FileName => Workbook.FileName;
    public string Description => Available ? Workbook.Description : Workbook.Description + " Not part of this build.";
    public bool Selected
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
