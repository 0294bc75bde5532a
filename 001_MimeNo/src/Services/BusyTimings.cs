using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MimeNo.Services;

/// <summary>
/// Last run time of each long operation, persisted so the busy gauge has something to judge by
/// the next time.
/// </summary>
public sealed class BusyTimings
{
    /// <summary>
    /// Below this the previous time is not worth quoting: shorter phases are too quick for the
    /// figure to be a fair estimate of them.
    /// </summary>
    public const double MinimumEstimateSeconds = 2;

    private readonly Dictionary<string, Entry> _entries;
    private readonly string? _path;

    public BusyTimings(string? path = null)
    {
        _path = path;
        _entries = Load(path);
    }

    /// <summary>AppData path used by the application.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SCRCalculator", "busy-timings.json");

    /// <summary>
    /// The remembered duration of <paramref name="key"/> scaled to a job of <paramref name="size"/>,
    /// or <c>null</c> if none is remembered or what is remembered is too short to say anything.
    /// </summary>
    public double? Estimate(string key, int size)
    {
        // No run recorded for this key means no estimate.
        if (!_entries.TryGetValue(key, out var last))
        {
            return null;
        }

        var seconds = Scale(last, size);
        // Scaled figures under two seconds are withheld, as they are too short to be a fair
        // estimate.
        return seconds >= MinimumEstimateSeconds ? seconds : null;
    }

    public void Record(string key, double seconds, int size)
    {
        // Blank keys, negative times, NaN and infinity are ignored, so the file never holds them.
        if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(seconds) || seconds < 0)
        {
            return;
        }

        // Each record replaces the previous one and is saved at once; a negative size is stored as
        // zero.
        _entries[key] = new Entry(Math.Round(seconds, 2), Math.Max(0, size));
        Save();
    }

    /// <summary>
    /// The previous run time, scaled by how much bigger or smaller this job is, and clamped to an
    /// order of magnitude either way — a figure that is wildly wrong is worse than none at all.
    /// </summary>
    public static double Scale(Entry last, int size)
    {
        // Without a usable size on either side the raw time is returned unscaled.
        if (last.Size <= 0 || size <= 0)
        {
            return last.Seconds;
        }

        // E.g. 30 s for 100 items scales to 60 s for 200, but at most 300 s and at least 3 s
        // whatever the size.
        return last.Seconds * Math.Clamp((double)size / last.Size, 0.1, 10);
    }

    /// <summary>
    /// The busy dialog's timing line: the run time so far, and the time this last took when that
    /// is remembered.
    /// </summary>
    public static string TimingText(TimeSpan elapsed, double? estimateSeconds)
    {
        var so_far = Clock(elapsed.TotalSeconds) + " so far";
        // A missing or too-short estimate leaves only the elapsed time.
        if (estimateSeconds is null or < MinimumEstimateSeconds)
        {
            return so_far + ".";
        }

        var estimate = estimateSeconds.GetValueOrDefault();
        return elapsed.TotalSeconds <= estimate
            ? so_far + " — about " + Clock(estimate) + " expected, from the last time this ran."
            : so_far + " — longer than the " + Clock(estimate) + " of the last time this ran.";
    }

    public static string Clock(double seconds)
    {
        // Rounded up to whole seconds, with NaN, infinity and negatives shown as 0:00; e.g. 61.2 s
        // gives "1:02" and 3725 s gives "1:02:05".
        var span = TimeSpan.FromSeconds((long)Math.Ceiling(Math.Max(0, double.IsFinite(seconds) ? seconds : 0)));
        return span.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{span.Minutes}:{span.Seconds:00}");
    }

    private static Dictionary<string, Entry> Load(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) is { } stored)
            {
                return new Dictionary<string, Entry>(
                    stored.Where(x => x.Value is not null && double.IsFinite(x.Value.Seconds) && x.Value.Seconds >= 0),
                    StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // An unreadable or corrupt file just loses the estimates; it never stops a run.
        }

        // Keys compare ordinally, so case differences make separate entries.
        return new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            // The folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Read-only disk or permission problems just lose the memory, never the run.
        }
    }

    public sealed record Entry(double Seconds, int Size);
}
