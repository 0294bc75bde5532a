/*
 * Converts result objects and collections into flat ResultTable values by reflection. AddObject
 * and AddList are the entry points, and both append to a caller-owned list of tables. A type's
 * columns and list properties are resolved once by LayoutOf and kept in the shared Layouts cache.
 * Build reads each column's property path per row and normalizes every value through Cell. Rows of
 * nested collections get a Parent column whose value ParentKey derives from the owning row's
 * identifier or its 1-based position.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace MimeNo.Automation.Results;

/// <summary>
/// Walks a result type's public properties and produces normalized tables: scalar properties
/// (and the scalars of nested result objects) become columns, and each collection property
/// becomes a child table carrying a key back to the owning row. Getters whose names start or
/// end with "Display" are filtered out here, so no layer hardcodes a property list.
/// </summary>
internal static class TableFlattener
{
    /// <summary>
    /// Scalar or collection values yield no table here. A null value still yields a table with
    /// columns and zero rows, but no child tables. Child table names join the prefix and the
    /// kebab-cased property, e.g. name "summary" with property "CashFlows" gives
    /// "summary.cash-flows".
    /// </summary>
    internal static void AddObject(List<ResultTable> tables, string name, string regime, object? value, Type declared, string? listPrefix = null)
    {
        // The runtime type is preferred so that properties of a derived class become columns; the
        // declared type is used only when the value is null.
        Type type = value?.GetType() ?? declared;
        if (IsScalar(type) || ElementType(type) is not null)
        {
            return;
        }
        Layout layout = LayoutOf(type);
        tables.Add(Build(name, regime, null, layout, value is null ? [] : [value], parentKey: false));
        if (value is null)
        {
            return;
        }
        foreach (PropertyInfo property in layout.Lists)
        {
            // A single root object owns these lists, so they go through AddList with no Parent
            // column; ElementType cannot be null here because LayoutOf puts only properties with
            // an element type into Lists.
            AddList(tables, (listPrefix ?? name) + "." + Kebab(property.Name), regime, Read(property, value) as IEnumerable, ElementType(property.PropertyType)!, null);
        }
    }

    internal static void AddList(List<ResultTable> tables, string name, string regime, IEnumerable? items, Type element, string? itemKind)
    {
        // A null sequence is treated as empty, giving a table with columns but no rows.
        List<object> rows = [.. items?.Cast<object>() ?? []];
        // A sequence of scalars becomes a single "Value" column with no identifier column.
        if (IsScalar(element))
        {
            ResultColumnType type = TypeOf(element);
            tables.Add(new ResultTable
            {
                Name = name,
                Regime = regime,
                Columns = [new ResultColumn { Name = "Value", Type = type }],
                Rows = [.. rows.Select(r => (object?[])[Cell(r)])],
            });
            return;
        }
        if (element.IsGenericType && element.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
        {
            Type[] kv = element.GetGenericArguments();
            PropertyInfo key = element.GetProperty("Key")!;
            PropertyInfo val = element.GetProperty("Value")!;
            // A dictionary-like sequence is tabulated only when both key and value are scalars;
            // otherwise no table at all is added for it.
            if (!IsScalar(kv[0]) || !IsScalar(kv[1]))
            {
                return;
            }
            tables.Add(new ResultTable
            {
                Name = name,
                Regime = regime,
                IdColumn = "Key",
                Columns =
                [
                    new ResultColumn { Name = "Key", Type = TypeOf(kv[0]) },
                    new ResultColumn { Name = "Value", Type = TypeOf(kv[1]) },
                ],
                Rows = [.. rows.Select(r => (object?[])[Cell(key.GetValue(r)), Cell(val.GetValue(r))])],
            });
            return;
        }
        Layout layout = LayoutOf(element);
        // Null items are dropped before building, and ParentKey positions for child rows are
        // counted against this filtered list.
        List<object> items2 = [.. rows.Cast<object>().Where(r => r is not null)];
        tables.Add(Build(name, regime, itemKind, layout, items2, parentKey: false));
        // Each list property is flattened one level: child rows from all owners are pooled into
        // one table, and owners[i] records the owner of childRows[i].
        foreach (PropertyInfo list in layout.Lists)
        {
            Type child = ElementType(list.PropertyType)!;
            List<object> childRows = [];
            List<object> owners = [];
            foreach (object owner in items2)
            {
                if (Read(list, owner) is IEnumerable inner)
                {
                    foreach (object childRow in inner)
                    {
                        if (childRow is not null)
                        {
                            childRows.Add(childRow);
                            owners.Add(owner);
                        }
                    }
                }
            }
            // AddChildList does not recurse, so collections inside these child rows produce no
            // further tables.
            AddChildList(tables, name + "." + Kebab(list.Name), regime, child, childRows, owners, layout, items2);
        }
    }

    /// <summary>
    /// Scalar elements get Parent and Value columns, key/value pairs are skipped, and object
    /// elements go through Build with a Parent column.
    /// </summary>
    private static void AddChildList(List<ResultTable> tables, string name, string regime, Type element, List<object> rows, List<object> owners, Layout parentLayout, IReadOnlyList<object> parents)
    {
        if (IsScalar(element))
        {
            ResultColumnType type = TypeOf(element);
            tables.Add(new ResultTable
            {
                Name = name,
                Regime = regime,
                Columns =
                [
                    new ResultColumn { Name = "Parent", Type = ResultColumnType.Text },
                    new ResultColumn { Name = "Value", Type = type },
                ],
                Rows = [.. rows.Select((r, i) => (object?[])[ParentKey(parentLayout, parents, owners[i]), Cell(r)])],
            });
            return;
        }
        if (element.IsGenericType && element.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
        {
            return;
        }
        Layout layout = LayoutOf(element);
        ResultTable table = Build(name, regime, null, layout, rows, parentKey: true, childOf: (parentLayout, parents), owners: owners);
        tables.Add(table);
    }

    /// <summary>
    /// When parentKey is true, the Parent column is placed first and every layout column shifts
    /// right by one.
    /// </summary>
    private static ResultTable Build(string name, string regime, string? itemKind, Layout layout, List<object> rows, bool parentKey, (Layout Layout, IReadOnlyList<object> Parents)? childOf = null, List<object>? owners = null)
    {
        List<ResultColumn> columns = [];
        if (parentKey)
        {
            columns.Add(new ResultColumn { Name = "Parent", Type = ResultColumnType.Text });
        }
        columns.AddRange(layout.Columns.Select(c => new ResultColumn { Name = c.Name, Type = c.Type }));

        List<object?[]> tableRows = new(rows.Count);
        for (int r = 0; r < rows.Count; r++)
        {
            object?[] cells = new object?[columns.Count];
            int offset = 0;
            if (parentKey)
            {
                // The Parent cell stays null if no parent layout or owner list was supplied.
                cells[0] = childOf is { } parent && owners is not null ? ParentKey(parent.Layout, parent.Parents, owners[r]) : null;
                offset = 1;
            }
            for (int c = 0; c < layout.Columns.Count; c++)
            {
                // For nested columns, ReadPath stops at a null intermediate object, so the cell
                // becomes null rather than failing.
                cells[c + offset] = Cell(ReadPath(layout.Columns[c].Path, rows[r]));
            }
            tableRows.Add(cells);
        }
        return new ResultTable
        {
            Name = name,
            Regime = regime,
            ItemKind = itemKind,
            IdColumn = layout.IdColumn,
            Columns = columns,
            Rows = tableRows,
        };
    }

    /// <summary>
    /// The owning row's identifier when its layout has one, otherwise its 1-based position in
    /// the owning series — a generated index is still a resolvable key, and it keeps every
    /// child table joinable without inventing identifiers on the model objects.
    /// </summary>
    private static string ParentKey(Layout layout, IReadOnlyList<object> parents, object owner)
    {
        if (layout.IdColumn is { } id)
        {
            // First cannot fail here, because LayoutOf chooses IdColumn only from the layout's own
            // column names.
            PropertyInfo[] idColumn = layout.Columns.First(c => c.Name == id).Path;
            // A null or empty identifier falls through to the positional key.
            if (ReadPath(idColumn, owner) is { } value && Convert.ToString(value, CultureInfo.InvariantCulture) is { Length: > 0 } text)
            {
                return text;
            }
        }
        // The match is by reference, so equal but distinct objects are never confused. For
        // example, an owner that is the third entry of parents gets "3".
        for (int i = 0; i < parents.Count; i++)
        {
            if (ReferenceEquals(parents[i], owner))
            {
                return (i + 1).ToString(CultureInfo.InvariantCulture);
            }
        }
        // An owner that is not in parents gets an empty key.
        return string.Empty;
    }

    // Reflection over result types is per-property work repeated for every row of every
    // collection, so the resolved layout is cached per CLR type.
    private static readonly ConcurrentDictionary<Type, Layout> Layouts = new();

    /// <summary>
    /// Scalar properties become columns named after the property. Collection properties go to
    /// Lists. A MimeNo class property contributes its own scalar properties as "Outer.Inner"
    /// columns, one level deep only. Any other property type is dropped.
    /// </summary>
    private static Layout LayoutOf(Type type) => Layouts.GetOrAdd(type, static t =>
    {
        List<Column> columns = [];
        List<PropertyInfo> lists = [];
        foreach (PropertyInfo property in Properties(t))
        {
            Type propertyType = property.PropertyType;
            if (IsScalar(propertyType))
            {
                columns.Add(new Column(property.Name, TypeOf(propertyType), [property]));
            }
            else if (ElementType(propertyType) is not null)
            {
                lists.Add(property);
            }
            else if (IsResultObject(propertyType))
            {
                foreach (PropertyInfo scalar in Properties(propertyType))
                {
                    if (IsScalar(scalar.PropertyType))
                    {
                        columns.Add(new Column(property.Name + "." + scalar.Name, TypeOf(scalar.PropertyType), [property, scalar]));
                    }
                }
            }
        }
        // The identifier is the first entry of IdNames, in array order, that matches a Text
        // column. Numeric "Id" columns and nested names such as "Outer.Id" never qualify. If both
        // "Key" and "Id" are present, "Id" wins.
        string? identity = IdNames.FirstOrDefault(n => columns.Any(c => c.Name == n && c.Type == ResultColumnType.Text));
        return new Layout(columns, lists, identity);
    });

    private static IEnumerable<PropertyInfo> Properties(Type type)
    {
        // Base levels come first; each level is scanned with DeclaredOnly, in declaration order.
        List<Type> chain = [];
        // Inserting at index 0 builds the chain with the most-base type first, so base properties
        // come before derived ones.
        for (Type? current = type; current is not null && current != typeof(object); current = current.BaseType)
        {
            chain.Insert(0, current);
        }
        foreach (Type level in chain)
        {
            // Non-readable properties are skipped at once. The filter below also drops non-public
            // getters, indexers and names that start or end with "Display".
            foreach (PropertyInfo property in level.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).OrderBy(p => p.MetadataToken))
            {
                if (!property.CanRead)
                {
                    continue;
                }
                MethodInfo? getter = property.GetMethod;
                // An override is skipped: it is reported at the level that first declared its getter.
                if (getter is null || !getter.IsPublic || property.GetIndexParameters().Length > 0 || property.Name.StartsWith("Display", StringComparison.Ordinal) || property.Name.EndsWith("Display", StringComparison.Ordinal) || getter.GetBaseDefinition().DeclaringType != level)
                {
                    continue;
                }
                yield return property;
            }
        }
    }

    /// <summary>
    /// Only classes in MimeNo namespaces are flattened inline. Any other class property is
    /// dropped.
    /// </summary>
    private static bool IsResultObject(Type type) => type.IsClass && type != typeof(string) && (type.Namespace?.StartsWith("MimeNo", StringComparison.Ordinal) ?? false);

    internal static bool IsScalar(Type type)
    {
        // Nullable wrappers are unwrapped, so int? counts as a scalar just as int does.
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;
        return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal) || underlying == typeof(DateTime) || underlying == typeof(DateOnly) || underlying == typeof(DateTimeOffset) || underlying == typeof(Guid) || underlying == typeof(TimeSpan);
    }

    internal static Type? ElementType(Type type)
    {
        if (type == typeof(string))
        {
            return null;
        }
        if (type.IsArray)
        {
            return type.GetElementType()!;
        }
        // GetInterfaces does not return the type itself, so a property typed exactly as
        // IEnumerable<T> is matched directly. Dictionaries resolve to KeyValuePair elements. If
        // several IEnumerable<> interfaces are implemented, the first one returned is used.
        Type? enumerable = type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0];
    }

    private static ResultColumnType TypeOf(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // bool maps to Boolean and date types to Date. Enums, strings, char, Guid and TimeSpan map
        // to Text, and every other scalar, such as int or decimal, maps to Number.
        return type == typeof(bool) ? ResultColumnType.Boolean :
            type == typeof(DateTime) || type == typeof(DateOnly) || type == typeof(DateTimeOffset) ? ResultColumnType.Date :
            type.IsEnum || type == typeof(string) || type == typeof(char) || type == typeof(Guid) || type == typeof(TimeSpan) ? ResultColumnType.Text :
            ResultColumnType.Number;
    }

    private static object? Read(PropertyInfo property, object owner)
    {
        try
        {
            return property.GetValue(owner);
        }
        catch (TargetInvocationException)
        {
            return null;
        }
    }

    private static object? ReadPath(PropertyInfo[] path, object owner)
    {
        object? current = owner;
        foreach (PropertyInfo property in path)
        {
            if (current is null)
            {
                return null;
            }
            current = Read(property, current);
        }
        return current;
    }

    /// <summary>
    /// Every cell is normalized to null, string, bool or double. NaN and infinities become null,
    /// enums become their names, and DateTime values at midnight lose their time part. The string
    /// and char arms must come before the IConvertible arm, because both types implement
    /// IConvertible; that arm turns the remaining integer types into double.
    /// </summary>
    internal static object? Cell(object? value) => value switch
    {
        null => null,
        string text => text,
        bool flag => flag,
        double number => double.IsFinite(number) ? number : null,
        float number => float.IsFinite(number) ? (double)number : null,
        decimal number => (double)number,
        Enum enumeration => enumeration.ToString(),
        DateTime date => date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset date => date.ToString("O", CultureInfo.InvariantCulture),
        char letter => letter.ToString(),
        Guid identifier => identifier.ToString(),
        TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
        IConvertible convertible => Convert.ToDouble(convertible, CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Hyphens go before an upper-case letter that follows a lower-case letter or digit, and before
    /// the last capital of an acronym that is followed by a lower-case letter. For example,
    /// "NPVValue" gives "npv-value" and "Value2Rate" gives "value2-rate"; other characters are
    /// copied unchanged.
    /// </summary>
    internal static string Kebab(string name)
    {
        StringBuilder builder = new(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (char.IsUpper(c))
            {
                bool boundary = i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]));
                bool acronym = i + 1 < name.Length && char.IsLower(name[i + 1]);
                if (i > 0 && (boundary || (acronym && char.IsUpper(name[i - 1]))))
                {
                    builder.Append('-');
                }
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Array order is the priority order LayoutOf uses when more than one name matches.
    /// </summary>
    internal static readonly string[] IdNames = ["Id", "AssetId", "LiabilityId", "DerivativeId", "TransactionId", "TradeId", "ItemId", "LineId", "ComponentId", "Key"];

    /// <summary>
    /// Path holds one property for a direct column and two for a column taken from a nested result
    /// object.
    /// </summary>
    private sealed record Column(string Name, ResultColumnType Type, PropertyInfo[] Path);

    /// <summary>
    /// IdColumn is null when no IdNames entry matches a Text column, and ParentKey then falls back
    /// to positions.
    /// </summary>
    private sealed record Layout(IReadOnlyList<Column> Columns, IReadOnlyList<PropertyInfo> Lists, string? IdColumn);
}
