/*
 * Converts between a JSON object catalogue and SstModelInput.Objects. Each entry is tagged by
 * "kind" as a table (a list of SstRow), a matrix (SstMatrix), a vector (an ordinal
 * string-to-double dictionary) or a scalar. ReadInput parses a stream and passes its "Objects"
 * property to ReadObjects, which fills the input one entry at a time through ReadObject.
 * WriteObjects emits the same tagged shape. WriteScalar writes non-finite doubles as strings that
 * Scalar and Number parse back, so NaN and infinities survive a round trip.
 */
using System.Text.Json;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>Round-trip JSON serialisation of original-shaped data objects.</summary>
public static class SstToolkitJson
{
    /// <summary>
    /// The element must be a JSON object, or EnumerateObject throws; a name that already exists in
    /// input.Objects is overwritten.
    /// </summary>
    public static void ReadObjects(JsonElement objects, SstModelInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        foreach (var property in objects.EnumerateObject())
        {
            input.Objects[property.Name] = ReadObject(property.Value);
        }
    }

    /// <summary>Reads a complete object catalogue.</summary>
    public static SstModelInput ReadInput(Stream stream)
    {
        // The document is disposed on return, and ReadObject copies every value into new .NET
        // objects, so nothing read from it outlives the document.
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true });
        var root = document.RootElement;
        // A top-level array uses only its first element, and an empty array throws.
        if (root.ValueKind == JsonValueKind.Array)
        {
            root = root[0];
        }

        var input = new SstModelInput();
        // GetProperty throws if the root has no "Objects" property.
        ReadObjects(root.GetProperty("Objects"), input);
        return input;
    }

    public static object? ReadObject(JsonElement value)
    {
        // Plain JSON values go to Scalar, and an object without "kind" reaches Scalar's fallback
        // and becomes null.
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("kind", out var kind))
        {
            return Scalar(value);
        }

        switch (kind.GetString())
        {
            case "table":
                var rows = new List<SstRow>();
                foreach (var r in value.GetProperty("rows").EnumerateArray())
                {
                    // The row number is taken only when it is a JSON number and is otherwise 0; a
                    // non-integer number makes GetInt32 throw.
                    int rowNumber = r.TryGetProperty("rowNumber", out var rn) && rn.ValueKind == JsonValueKind.Number ? rn.GetInt32() : 0;
                    var row = new SstRow { RowNumber = rowNumber };
                    foreach (var property in r.EnumerateObject())
                    {
                        // "rowNumber" is kept out of the cells because it is stored on RowNumber,
                        // and WriteObjects writes it back from there.
                        if (property.Name != "rowNumber")
                        {
                            row[property.Name] = Scalar(property.Value);
                        }
                    }

                    rows.Add(row);
                }

                return rows;
            case "matrix":
                string[] names = [.. value.GetProperty("names").EnumerateArray().Select(x => x.GetString() ?? string.Empty)];
                // The matrix is square and sized by the name count, so extra rows or cells throw,
                // while missing ones stay 0.
                var matrix = new double[names.Length, names.Length];
                int mr = 0;
                foreach (var row in value.GetProperty("values").EnumerateArray())
                {
                    int mc = 0;
                    foreach (var cell in row.EnumerateArray())
                    {
                        matrix[mr, mc++] = Number(cell);
                    }

                    mr++;
                }

                return new SstMatrix(names, matrix);
            case "vector":
                string[] keys = [.. value.GetProperty("names").EnumerateArray().Select(x => x.GetString() ?? string.Empty)];
                // Keys and values are paired by position; extra values are ignored, too few throw,
                // and a repeated key keeps its last value.
                double[] values = [.. value.GetProperty("values").EnumerateArray().Select(Number)];
                var vector = new Dictionary<string, double>(StringComparer.Ordinal);
                for (int i = 0; i < keys.Length; i++)
                {
                    vector[keys[i]] = values[i];
                }

                return vector;
            default:
                // Every other kind, including "scalar", reads its "value" property, and a missing
                // one gives null.
                return value.TryGetProperty("value", out var v) ? Scalar(v) : null;
        }
    }

    /// <summary>
    /// The non-finite numbers that WriteScalar writes as strings read back as doubles.
    /// </summary>
    private static object? Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString() is "NaN" or "Infinity" or "-Infinity" ? Number(value) : value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>
    /// Strings are parsed with invariant culture, which accepts "NaN", "Infinity" and "-Infinity";
    /// other non-numeric text throws, and any other token kind gives NaN.
    /// </summary>
    private static double Number(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => double.Parse(value.GetString() ?? "NaN", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.Number => value.GetDouble(),
        _ => double.NaN,
    };

    public static void WriteObjects(Utf8JsonWriter writer, SstModelInput input)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(input);
        // Entries are written in the enumeration order of input.Objects, each as a property
        // holding a "kind"-tagged object.
        writer.WriteStartObject();
        foreach (var pair in input.Objects)
        {
            writer.WritePropertyName(pair.Key);
            writer.WriteStartObject();
            switch (pair.Value)
            {
                case List<SstRow> rows:
                    writer.WriteString("kind", "table");
                    writer.WriteStartArray("rows");
                    foreach (var row in rows)
                    {
                        writer.WriteStartObject();
                        foreach (var property in row)
                        {
                            writer.WritePropertyName(property.Key);
                            WriteScalar(writer, property.Value);
                        }

                        // The row number is written after the cells and is always a number, which
                        // ReadObject needs in order to restore it.
                        writer.WriteNumber("rowNumber", row.RowNumber);
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                    break;

                case SstMatrix matrix:
                    writer.WriteString("kind", "matrix");
                    writer.WriteStartArray("names");
                    foreach (string name in matrix.Names)
                    {
                        writer.WriteStringValue(name);
                    }

                    writer.WriteEndArray();
                    writer.WriteStartArray("values");
                    // Size bounds both loops because the matrix is square, matching how ReadObject
                    // rebuilds it from the names.
                    for (int r = 0; r < matrix.Size; r++)
                    {
                        writer.WriteStartArray();
                        for (int c = 0; c < matrix.Size; c++)
                        {
                            WriteScalar(writer, matrix.Values[r, c]);
                        }

                        writer.WriteEndArray();
                    }

                    writer.WriteEndArray();
                    break;

                case Dictionary<string, double> vector:
                    writer.WriteString("kind", "vector");
                    writer.WriteStartArray("names");
                    // Names and values come from two passes over the same unchanged dictionary, so
                    // their order matches and ReadObject pairs them by position.
                    foreach (string name in vector.Keys)
                    {
                        writer.WriteStringValue(name);
                    }

                    writer.WriteEndArray();
                    writer.WriteStartArray("values");
                    foreach (double value in vector.Values)
                    {
                        WriteScalar(writer, value);
                    }

                    writer.WriteEndArray();
                    break;

                default:
                    // Any other value is written as a scalar and read back through Scalar, so an
                    // int returns as a double and other types return as strings.
                    writer.WriteString("kind", "scalar");
                    writer.WritePropertyName("value");
                    WriteScalar(writer, pair.Value);
                    break;
            }

            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    private static void WriteScalar(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case double d when double.IsFinite(d):
                writer.WriteNumberValue(d);
                break;
            case double d:
                // With invariant culture the non-finite values print as "NaN", "Infinity" or
                // "-Infinity", the exact strings Scalar turns back into doubles.
                writer.WriteStringValue(d.ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case int i:
                writer.WriteNumberValue(i);
                break;
            default:
                // Values that are not null, bool, double or int are written as invariant-culture
                // text.
                writer.WriteStringValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                break;
        }
    }
}
