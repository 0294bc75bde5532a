using System.Globalization;
using System.Reflection;
using System.Text.Json;

using MimeNo.Automation.Results;

namespace MimeNo.Automation;

/// <summary>
/// Edits one named field of a model object by reflection, so the same set covers every kind (a trade's
/// rate and notional, a contract's carrying value, a derivative's fair value...) without a setter per
/// property. A name is <c>Field</c> on the item or <c>Nested.Field</c> into an owned part (the
/// <c>Haircut.HaircutRate</c> of a contract, say). Text is parsed against the field's own type, so an
/// unknown name is refused, a yyyy-MM-dd date reads as a date, and a misspelt enum says
/// which names it does take. Shared by the Edit dialog and the <c>ecl set</c> command.
/// </summary>
public static class FieldEditor
{
    /// <summary>
    /// A deep copy of an item, a contract or trade family alike: serialise and read back. Items are
    /// plain data, so the copy carries everything.
    /// </summary>
    /// <returns>The copy.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="item"/> is null.</exception>
    public static T Clone<T>(T item) where T : class
    {
        ArgumentNullException.ThrowIfNull(item);
        // The copy keeps only what the serializer writes, so properties it skips (such as those
        // marked JsonIgnore) come back at their defaults.
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item)) ?? throw new InvalidOperationException("Could not copy the " + typeof(T).Name + ".");
    }


    /// <summary>
    /// The item's editable fields as <c>(name, type)</c> pairs in declaration order: each simple
    /// field, then the owned value objects (a contract's haircut), spelled <c>Nested.Field</c>. Nested
    /// collections and the calculated fields do not appear.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="type"/> is null.</exception>
    public static IReadOnlyList<(string Name, Type Type)> Fields(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var fields = new List<(string, Type)>();
        foreach (var property in Editable(type))
        {
            // A value field is added once under its own name; a nested object gives only its own
            // value fields, one level deep, to match the Object.Name form Resolve accepts.
            if (IsValue(property.PropertyType))
            {
                fields.Add((property.Name, property.PropertyType));
            }
            else if (IsNested(property.PropertyType))
            {
                foreach (var owned in Editable(property.PropertyType).Where(p => IsValue(p.PropertyType)))
                {
                    fields.Add((property.Name + "." + owned.Name, owned.PropertyType));
                }
            }
        }

        return fields;
    }

    /// <summary>The field's current value as the object itself (not its text).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="target"/> is null.</exception>
    /// <exception cref="ArgumentException">The name matches no editable field of the item.</exception>
    public static object? Get(object target, string field)
    {
        ArgumentNullException.ThrowIfNull(target);
        var (owner, property) = Resolve(target, field, false);
        return property.GetValue(owner);
    }

    /// <summary>Set the field from its text: blank clears it where the field allows.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="target"/> is null.</exception>
    /// <exception cref="ArgumentException">The name matches no editable field of the item.</exception>
    /// <exception cref="FormatException">The text cannot be that field's value.</exception>
    public static void Set(object target, string field, string text)
    {
        ArgumentNullException.ThrowIfNull(target);
        var (owner, property) = Resolve(target, field, true);
        property.SetValue(owner, Parse(property.PropertyType, text, property.Name));
    }

    /// <summary>Set the field from a typed value (a JSON edit file's number, string, bool or null).</summary>
    /// <exception cref="ArgumentNullException"><paramref name="target"/> is null.</exception>
    /// <exception cref="ArgumentException">The name matches no editable field of the item.</exception>
    /// <exception cref="FormatException">The value cannot be that field's value.</exception>
    public static void SetValue(object target, string field, object? value)
    {
        ArgumentNullException.ThrowIfNull(target);
        var (owner, property) = Resolve(target, field, true);
        property.SetValue(owner, Convert(property.PropertyType, value, property.Name));
    }

    static object? Convert(Type type, object? value, string name)
    {
        var underlying = Nullable.GetUnderlyingType(type) ?? type;
        switch (value)
        {
            case null:
                // Null goes through Parse, where blank clears nullable and reference fields, gives
                // an empty string for text fields and fails for other value types.
                return Parse(type, null, name);
            case JsonElement element:
                switch (element.ValueKind)
                {
                    case JsonValueKind.Undefined or JsonValueKind.Null:
                        return Parse(type, null, name);
                    case JsonValueKind.String:
                        return Parse(type, element.GetString(), name);
                    // A JSON bool is taken directly only for a bool field; for other types it
                    // falls to the raw-text parse and the error names the field.
                    case JsonValueKind.True or JsonValueKind.False when underlying == typeof(bool):
                        return element.GetBoolean();
                    case JsonValueKind.Number:
                        return Convert(type, element.GetDouble(), name);
                    default:
                        return Parse(type, element.GetRawText(), name);
                }
            case string text:
                return Parse(type, text, name);
            default:
                // A value already of the field's type passes through unchanged, for example a
                // double for a double field or a DateTime for a date.
                if (underlying.IsInstanceOfType(value))
                {
                    return value;
                }

                if (underlying.IsEnum)
                {
                    // An enum given as a number is turned into text and matched against the names,
                    // so 2 is refused as a name and no unnamed member value gets through.
                    return Parse(type, System.Convert.ToString(value, CultureInfo.InvariantCulture), name);
                }

                // JSON numbers arrive as doubles: a whole-number field (counts, level, term, tenor,
                // classification) takes one only when it is whole and in range, else it is the
                // writer's mistake to say so, not the runtime conversion's.
                try
                {
                    // The 1e-9 tolerance lets 3.0000000001 from a double round-trip set 3, while
                    // 2.5 is refused; NaN and infinity are refused before ChangeType can act on
                    // them.
                    if (value is double fraction && IsWhole(underlying)
                        && (Math.Abs(fraction - Math.Round(fraction)) > 1e-9 || !double.IsFinite(fraction)))
                    {
                        throw new FormatException(name + " takes a whole number; " + fraction.ToString(CultureInfo.InvariantCulture) + " is not.");
                    }

                    // ChangeType rounds an in-range whole double, and an out-of-range one, such as
                    // 300 for a byte, throws OverflowException, which becomes the FormatException
                    // below.
                    return System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                }
                catch (Exception error) when (error is InvalidCastException or OverflowException)
                {
                    throw new FormatException($"{name} cannot take {value} ({error.Message.TrimEnd('.')}).", error);
                }
        }
    }

    static object? Parse(Type type, string? text, string name)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        var target = underlying ?? type;
        if (string.IsNullOrWhiteSpace(text))
        {
            if (target == typeof(string))
            {
                // A blank text field keeps the blank as given (spaces included), and null becomes
                // an empty string, so text fields are never cleared to null.
                return text ?? string.Empty;
            }

            if (underlying is not null || !type.IsValueType)
            {
                return null;
            }

            throw new FormatException(name + " cannot be blank.");
        }

        var value = text.Trim();
        if (target == typeof(string))
        {
            // Text fields keep their spaces: the trimmed copy is only used for parsing other
            // types.
            return text;
        }

        if (target == typeof(bool))
        {
            return value.ToLowerInvariant() switch
            {
                "true" or "yes" or "1" or "y" => true,
                "false" or "no" or "0" or "n" => false,
                _ => throw new FormatException(name + " takes true or false, not '" + value + "'."),
            };
        }

        if (target.IsEnum)
        {
            var names = Enum.GetNames(target);
            // Names match with case, spaces and punctuation ignored, so "level_2" and "Level 2"
            // both find Level2.
            var match = names.FirstOrDefault(n => Normalise(n) == Normalise(value))
                ?? throw new FormatException($"{name} takes one of {string.Join(", ", names)}, not '{value}'.");
            return Enum.Parse(target, match);
        }

        if (target == typeof(DateTime))
        {
            // An ISO date reads as the business day it names, not as UTC midnight: every trade renderer
            // shows and exports DateTime fields date-only, so a Utc-kind value would print a day too early
            // anywhere east of zero once TimeZoneInfo.ConvertTime moved it. yyyy-MM-ddTHH:mm:ss (and O)
            // are read as UTC.
            if (DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "O"],
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var day))
            {
                // Length 10 means the plain yyyy-MM-dd form: 2026-05-28 becomes midnight with
                // Unspecified kind, while a timed value stays UTC.
                return value.Length == 10 ? DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified) : day;
            }

            throw new FormatException(name + " takes a date as yyyy-MM-dd, not '" + value + "'.");
        }

        if (target == typeof(double) || target == typeof(float) || target == typeof(decimal))
        {
            // NumberStyles.Float with the invariant culture accepts 1e-3 and a full stop but
            // refuses "1,5" and thousands separators.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                && double.IsFinite(number))
            {
                // A decimal field goes through double first, so digits past double's precision are
                // lost.
                return System.Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
            }

            throw new FormatException(name + " takes a number (with a full stop for decimals), not '" + value + "'.");
        }

        if (IsWhole(target))
        {
            // Parsing as long first means an out-of-range value for a smaller type becomes a range
            // message instead of a format message.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            {
                throw new FormatException(name + " takes a whole number, not '" + value + "'.");
            }

            try
            {
                return System.Convert.ChangeType(whole, target, CultureInfo.InvariantCulture);
            }
            catch (OverflowException error)
            {
                throw new FormatException(name + " cannot take " + value + ": it is out of range.", error);
            }
        }

        throw new FormatException(name + " cannot be set from text.");
    }

    static bool IsWhole(Type type)
        => type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte);

    static (object Owner, PropertyInfo Property) Resolve(object target, string field, bool forWrite)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        // Parts are trimmed, so "Haircut . HaircutRate" resolves the same as
        // "Haircut.HaircutRate".
        var parts = field.Trim().Split('.', StringSplitOptions.TrimEntries);
        if (parts.Length > 2)
        {
            throw new ArgumentException("Unknown field '" + field + "': a field is Name or Object.Name.", nameof(field));
        }

        var owner = target;
        if (parts.Length == 2)
        {
            var nested = Find(owner.GetType(), parts[0], field);
            if (!IsNested(nested.PropertyType))
            {
                throw new ArgumentException($"'{parts[0]}' of {target.GetType().Name} has no fields.", nameof(field));
            }

            // A nested part that is null cannot be written into, because this code never creates
            // one.
            owner = nested.GetValue(owner) ?? throw new ArgumentException(parts[0] + " of this " + target.GetType().Name + " is blank.", nameof(field));
        }

        var property = Find(owner.GetType(), parts[^1], field);
        if (!IsValue(property.PropertyType))
        {
            throw new ArgumentException($"'{field}' is not a value field of {target.GetType().Name}; edit its own fields (Name.Field).", nameof(field));
        }

        // Editable already keeps only public setters, so this check is a second guard for the
        // write path.
        if (forWrite && property.SetMethod is not { IsPublic: true })
        {
            throw new ArgumentException($"'{field}' of {target.GetType().Name} is calculated and cannot be set.", nameof(field));
        }

        return (owner, property);
    }

    static PropertyInfo Find(Type type, string name, string field)
        => Editable(type).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(type.Name + " has no field '" + field + "'.", nameof(field));

    static IEnumerable<PropertyInfo> Editable(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.SetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0
                        && !Attribute.IsDefined(p, typeof(System.Text.Json.Serialization.JsonIgnoreAttribute)))
            .OrderBy(p => p.MetadataToken);

    static bool IsValue(Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        return target.IsPrimitive || target.IsEnum || target == typeof(string) || target == typeof(decimal)
               || target == typeof(DateTime);
    }

    // A nested entity editable from its own kind's dialog (the haircut of a contract). Owning
    // collections are not table rows, and anything outside the model is some other project's value.
    static bool IsNested(Type type)
        => type.IsClass && type != typeof(string)
           && (type.Namespace?.StartsWith("MimeNo", StringComparison.Ordinal) ?? false)
           && TableFlattener.ElementType(type) is null;

    static string Normalise(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
