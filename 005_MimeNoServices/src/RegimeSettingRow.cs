using System.Reflection;

namespace MimeNo.Services;

/// <summary>
/// One simple input of a Settings section: a writable property of <paramref name="root"/>,
/// shown and typed as text and written back to the object as its own type.
/// </summary>
public sealed class RegimeSettingRow(object root, PropertyInfo property, string title,
    IReadOnlyList<string>? choices, string note)
{
    private bool _detached;

    /// <summary>The setting as words.</summary>
    public string Setting => RegimeParameterCatalog.Humanize(property.Name);

    /// <summary>The value as invariant text; text typed here is parsed into the property's type.</summary>
    /// <exception cref="FormatException">The text is not a value of the setting's type.</exception>
    public string Value
    {
        get => RegimeParameterCatalog.Format(property.GetValue(root));
        set
        {
            var parsed = RegimeParameterCatalog.Parse(value, property.PropertyType,
                title.Length > 0 ? $"{title}: {Setting}" : Setting);
            if (!_detached)
            {
                property.SetValue(root, parsed);
            }
        }
    }

    /// <summary>The kind of value the setting takes.</summary>
    public string TypeName => RegimeParameterCatalog.TypeLabel(property.PropertyType);

    /// <summary>The input's name in the model.</summary>
    public string Key => property.Name;

    /// <summary>The values offered in a drop-down: the given ones, else the names of an enum.</summary>
    public IReadOnlyList<string>? Choices { get; } = choices
        ?? ((Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) is { IsEnum: true } type
            ? Enum.GetNames(type)
            : null);

    public bool HasChoices => Choices is { Count: > 0 };

    /// <summary>A note shown with the setting.</summary>
    public string Note => note;

    internal void Detach() => _detached = true;
}
