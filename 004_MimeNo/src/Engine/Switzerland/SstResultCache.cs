using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// In-process cache of calculated SST packages, held as JSON and keyed by a hash of the run's
/// input, the simulation count and the route. The most recently used entry is kept first and the
/// cache is bounded to four entries; packages whose summary is not calculated are not stored.
/// </summary>
internal static class SstResultCache
{
    private const int Capacity = 4;
    /// <summary>
    /// Named literals let NaN and infinities, such as an infinite Pareto mean, round-trip through
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private static readonly object Gate = new();
    private static readonly LinkedList<(string Key, string Json)> Entries = new();

    /// <summary>
    /// Key over the SHA-256 of the run's input JSON, the simulation count ("tab" when none) and
    /// the route. Null when the input cannot be serialised, which bypasses the cache rather
    /// than failing the calculation.
    /// </summary>
    internal static string? Key(RunModel run, int? simulations, string path)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(run, Options);
            // The simulation count and route are part of the key, so the same input run another
            // way is cached apart.
            return $"{Convert.ToHexString(SHA256.HashData(json))}|{simulations?.ToString(CultureInfo.InvariantCulture) ?? "tab"}|{path}";
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    internal static SstCalculationPackage? Get(string? key)
    {
        if (key == null)
            return null;
        string? json = null;
        lock (Gate)
        {
            for (var node = Entries.First; node != null; node = node.Next)
            {
                if (node.Value.Key != key)
                    continue;
                json = node.Value.Json;
                Entries.Remove(node);
                // Moving the hit to the front makes RemoveLast evict the least recently used
                // entry.
                Entries.AddFirst(node);
                break;
            }
        }
        // Deserialising outside the lock keeps the lock short and gives each caller its own copy
        // of the package.
        return json == null ? null : JsonSerializer.Deserialize<SstCalculationPackage>(json, Options);
    }

    internal static void Add(string? key, SstCalculationPackage package)
    {
        if (key == null || !package.Summary.Calculated)
            return;
        string json;
        try
        {
            json = JsonSerializer.Serialize(package, Options);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            return;
        }

        lock (Gate)
        {
            // An existing entry for the key is replaced, so a key appears at most once.
            for (var node = Entries.First; node != null; node = node.Next)
                if (node.Value.Key == key)
                {
                    Entries.Remove(node);
                    break;
                }
            Entries.AddFirst((key, json));
            // Evicts from the back until at most four entries remain.
            while (Entries.Count > Capacity)
                Entries.RemoveLast();
        }
    }

    internal static void Clear()
    {
        lock (Gate)
            Entries.Clear();
    }
}
