using System.IO;

namespace MimeNo.Services;

/// <summary>Persists failures safely so startup errors can be reported after the window is gone.</summary>
public static class AppErrorLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Per-key state for throttling repeats: the start of the current window, the count in it and
    /// how many were suppressed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Window, int Count, int Suppressed)> Repeats
        = new(StringComparer.Ordinal);

    public const int MaxRepeatsPerMinute = 5;
    public static string Folder { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SCRCalculator", "logs");
    /// <summary>
    /// Uses local time for the file name, while Clock returns UTC.
    /// </summary>
    public static string TodaysFile => Path.Combine(Folder, $"scr-calculator-{DateTime.Now:yyyyMMdd}.log");

    /// <summary>
    /// Replaceable so the repeat window can be driven by a fixed clock.
    /// </summary>
    internal static Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    internal static void ResetRepeats()
    {
        lock (Gate)
            Repeats.Clear();
    }

    /// <summary>
    /// Extracts a short, readable reason from an exception — unwrapping single-inner
    /// AggregateException / TargetInvocationException wrappers, joining the message's lines
    /// into one, collapsing repeated spaces, cutting it at 240 characters and removing
    /// trailing full stops.
    /// </summary>
    public static string ShortMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Exception? inner = exception;
        // Only an aggregate with exactly one inner exception is unwrapped; several inner
        // exceptions keep the aggregate's own message.
        while (inner is AggregateException { InnerExceptions.Count: 1 } aggregate)
            inner = aggregate.InnerExceptions[0];
        while (inner is System.Reflection.TargetInvocationException { InnerException: not null } target)
            inner = target.InnerException;

        var message = (inner.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Repeated until no double space remains, so runs of any length collapse to one space.
        while (message.Contains("  ", StringComparison.Ordinal))
            message = message.Replace("  ", " ");
        // Cut at 240 characters plus an ellipsis; the trim after it then removes trailing full
        // stops and spaces from any message.
        if (message.Length > 240) message = message[..240].TrimEnd() + "…";
        message = message.TrimEnd('.', ' ');
        // An empty message gets fixed wording so the sentence templates below stay readable.
        return string.IsNullOrWhiteSpace(message) ? "an unexpected error occurred" : message;
    }

    /// <summary>
    /// Appends the error to today's log file, with the full details of an error report, and
    /// returns the file's path; null when the log could not be written. The same error (the same
    /// context, kind and message) is written at most <see cref="MaxRepeatsPerMinute"/> times a
    /// minute: later repeats within that minute are only counted (their path is returned, since
    /// the file holds the same details), and the next entry written says how many were left out.
    /// </summary>
    /// <param name="context">What failed, for example "Opening workbook Book1.xlsx".</param>
    /// <param name="exception">The error.</param>
    /// <param name="activity">What the user was doing, when known.</param>
    /// <param name="fatal">Whether the app has to close because of it.</param>
    public static string? Write(string context, Exception exception, string? activity = null, bool fatal = false)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var file = TodaysFile;
        var key = context + "\n" + ErrorReport.Innermost(exception).GetType().FullName + "\n" + ShortMessage(exception);
        lock (Gate)
        {
            var now = Clock();
            var leftOut = 0;
            if (Repeats.TryGetValue(key, out var seen) && now - seen.Window < TimeSpan.FromMinutes(1))
            {
                if (seen.Count >= MaxRepeatsPerMinute)
                {
                    Repeats[key] = (seen.Window, seen.Count, seen.Suppressed + 1);
                    return file;
                }
                Repeats[key] = (seen.Window, seen.Count + 1, seen.Suppressed);
            }
            else
            {
                // A new minute starts; the repeats left out in the last one are reported now.
                leftOut = seen.Suppressed;
                Repeats[key] = (now, 1, 0);
            }

            try
            {
                var report = ErrorReport.Create(exception, new ErrorContext(activity, file, fatal));
                var entry = new System.Text.StringBuilder()
                    .AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                        $"=== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {(fatal ? "FATAL " : string.Empty)}{context}");
                if (leftOut > 0)
                    entry.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                        $"({leftOut} more of the same error in the minute before were not written.)");
                entry.AppendLine(report.Details).AppendLine();
                Directory.CreateDirectory(Folder);
                File.AppendAllText(file, entry.ToString());
                return file;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or System.Security.SecurityException or NotSupportedException)
            {
                System.Diagnostics.Trace.TraceWarning("The error log could not be written: {0}", error.Message);
                return null;
            }
        }
    }

    /// <summary>The body for a report for which the user can safely retry the current work.</summary>
    public static string RecoverableMessage(Exception exception, string? logPath) =>
        $"Something went wrong: {ShortMessage(exception)}. Your inputs are unchanged; "
        + (string.IsNullOrWhiteSpace(logPath)
            ? "the details could not be saved to a log file."
            : "the details were saved to " + logPath + ".");

    /// <summary>The body for an unrecoverable process-level failure.</summary>
    public static string FatalMessage(Exception exception, string? logPath) =>
        $"Something went wrong: {ShortMessage(exception)}. SCR Calculator has to close; changes that were not saved may be lost. "
        + (string.IsNullOrWhiteSpace(logPath)
            ? "The details could not be saved to a log file."
            : "The details were saved to " + logPath + ".");
}
