/*
 * Wraps one tailored workbook option as a bindable checkbox row, passing through its id, title,
 * summary and lines and deriving a header and panel visibility from the line count. Selected
 * starts from the constructor argument and raises PropertyChanged only when its value changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using MimeNo.Services;

namespace MimeNo;

/// <summary>
/// A checkbox row for one tailored option, for the portfolio-recipe window.
/// </summary>
public sealed class TailoredOptionChoice : INotifyPropertyChanged
{
    private bool _selected;
    public TailoredOptionChoice(TailoredWorkbookOption option, bool selected)
    {
        Option = option;
        _selected = selected;
    }

    public TailoredWorkbookOption Option { get; }
    public string Id => Option.Id;
    public string Title => Option.Title;
    public string Summary => Option.Summary;
    public IReadOnlyList<string> Lines => Option.Lines;
    /// <summary>
    /// For example, an option with Id "Derivatives" and 3 lines reads "The 3 trades it adds", while
    /// any other id with 3 lines reads "The 3 holdings it adds".
    /// </summary>
    public string LinesHeader => Option.Id == "Derivatives"
        ? $"The {Lines.Count} trades it adds"
        : $"The {Lines.Count} holdings it adds";

    /// <summary>The lines panel is hidden when a selection adds none.</summary>
    public Visibility LinesVisibility => Lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public bool Selected
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
