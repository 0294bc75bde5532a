using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// One item of a capital items section: its definition and its value in the run's items, where
/// a blank value removes the item so the default in <see cref="BlankMeans"/> applies.
/// </summary>
public sealed class CanadaCapitalItemRow(CanadaItemDefinition definition, Dictionary<string, double?> items)
{
    private bool _detached;

    public string Key => definition.Key;

    /// <summary>The item's value, or null when it is absent.</summary>
    public double? Value
    {
        get => items.TryGetValue(definition.Key, out var value) ? value : null;
        set
        {
            if (_detached)
            {
                return;
            }

            if (value is null)
            {
                items.Remove(definition.Key);
            }
            else
            {
                items[definition.Key] = value;
            }
        }
    }

    public string Meaning => definition.Meaning;

    public string BlankMeans => definition.BlankMeans;

    internal void Detach() => _detached = true;
}
