using System.Text.Json;
using MimeNo.Optimiser;

namespace MimeNo.Services.Optimiser;

/// <summary>
/// One event the optimiser worker reports on its standard output, as a <c>@@EVENT {"type":..,"payload":..}</c>
/// line. Payload keys are matched without regard to case, as the optimiser's JSON options read them.
/// </summary>
public sealed class OptimiserWorkerEvent
{
    private const string Prefix = "@@EVENT ";
    private readonly JsonElement _payload;

    private OptimiserWorkerEvent(string type, JsonElement payload)
    {
        Type = type;
        _payload = payload;
    }

    public string Type { get; }

    /// <summary>The event a worker line carries, or null for any other line (plain text for the log).</summary>
    public static OptimiserWorkerEvent? TryParse(string? line)
    {
        if (line is null || !line.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        try
        {
            using var document = JsonDocument.Parse(line.AsMemory(Prefix.Length));
            return Value(document.RootElement, "type") is { ValueKind: JsonValueKind.String } type
                ? new OptimiserWorkerEvent(type.GetString()!, Value(document.RootElement, "payload")?.Clone() ?? default)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A payload value as text: a number as written, a missing or null value as "".</summary>
    public string Text(string key) => Value(_payload, key) switch
    {
        { ValueKind: JsonValueKind.String } value => value.GetString()!,
        { ValueKind: not JsonValueKind.Null } value => value.GetRawText(),
        _ => "",
    };

    /// <summary>A whole-number payload value; 0 when it is missing or not a whole number.</summary>
    public int Int(string key) => Value(_payload, key) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out int number) ? number : 0;

    /// <summary>A payload value read as <typeparamref name="T"/> with the optimiser's JSON options; default when missing.</summary>
    public T? Read<T>(string key) => Value(_payload, key) is { } value ? value.Deserialize<T>(JsonDefaults.Options) : default;

    /// <summary>
    /// The input of an "imported" event, with its lookups' comparers restored (JSON does not carry them).
    /// </summary>
    public PortfolioInput? ImportedInput()
    {
        PortfolioInput? input = Read<PortfolioInput>("input");
        if (input is not null) ScenarioInputs.RestoreComparers(input);
        return input;
    }

    private static JsonElement? Value(JsonElement element, string key)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (element.TryGetProperty(key, out JsonElement exact)) return exact;
        foreach (JsonProperty property in element.EnumerateObject())
            if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }
}
