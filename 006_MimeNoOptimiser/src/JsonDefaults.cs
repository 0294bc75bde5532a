/*
 * Holds one shared serializer configuration: case-insensitive property names, compact output, and
 * NaN or Infinity accepted as named literals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Optimiser;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
}
