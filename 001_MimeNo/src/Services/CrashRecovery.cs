using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MimeNo.Services
{
    /// <summary>
    /// When the app dies without warning — a crash, or something other than an orderly
    /// Close — the optimiser may have been mid‑run with the inputs lost with the process.
    /// A last breath survives instead: before letting an exception take the process down
    /// (the one point where we know the time and have all the state), the app rescues the
    /// GUI's current inputs as a recovered run and records the event; the next launch reads
    /// the note back once and offers to open that run.
    ///
    /// The note lives beside the log, not in the user stores: it is a one‑shot, machine‑
    /// written signal, written last and read exactly once.
    /// </summary>
    public static class CrashRecovery
    {
        /// <summary>The persisted note: where and when the process went away, and the
        /// recovered run (empty when nothing could be rescued — the note then only
        /// records that the app did not close properly).</summary>
        public sealed record Notice(DateTime Time, string Message, string? RecoveredRunPath,
                                    string? LogPath);

        /// <summary>
        /// Fixed file name beside the error log, so the writer and the next launch's reader agree
        /// on one location without any stored setting.
        /// </summary>
        public static string NoticePath => Path.Combine(AppErrorLog.Folder, "unexpected-close.json");

        /// <summary>The name of the run rebuilt from a crash: the run's own name, marked as
        /// recovered and dated. Pure, so the naming is testable apart from the file I/O.</summary>
        public static string RecoveredRunName(string? runName, DateTime time) =>
            $"{(string.IsNullOrWhiteSpace(runName) ? "Run" : runName.Trim())} (recovered {time:yyyy-MM-dd HH.mm.ss})";

        /// <summary>Writes the note. Best effort: this runs on the way down, so a failure to
        /// write is swallowed and logged with a trace line. The message travels in
        /// proper JSON escaping, so path separators and quotes in it are safe.</summary>
        public static bool WriteNotice(Notice notice)
        {
            try
            {
                // The log folder may not exist yet on a first crash; creating it first keeps the
                // write from failing on a missing directory.
                Directory.CreateDirectory(AppErrorLog.Folder);
                File.WriteAllText(NoticePath, JsonSerializer.Serialize(notice));
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Only a trace line is possible here, since the process is already going down and
                // nothing can be shown to the user.
                Trace.TraceWarning($"The unexpected-close note could not be written: {ex.Message}");
                return false;
            }
        }

        /// <summary>Reads and consumes the note — read once, then deleted, so a normal run
        /// afterwards never reports a crash. Null when there is no note or it can't be read.</summary>
        public static Notice? TakeNotice()
        {
            try
            {
                // No note means the last session closed normally, so there is nothing to report.
                if (!File.Exists(NoticePath)) return null;
                string text = File.ReadAllText(NoticePath);
                // Deleted before parsing, so a note that fails to deserialize is still consumed
                // and cannot be reported again on every launch.
                File.Delete(NoticePath);
                return JsonSerializer.Deserialize<Notice>(text);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Trace.TraceWarning($"The unexpected-close note could not be read: {ex.Message}");
                // A note that could not be read is removed too; any failure of that delete is
                // ignored, as there is no better fallback at startup.
                try { File.Delete(NoticePath); }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// The startup question for a found note. The wording depends on whether a run was
        /// rescued, because the prompt is a question whenever a run exists to open — never a
        /// claim that might not apply if the file was deleted since. Pure, for testing.
        /// </summary>
        public static string StartupQuestion(Notice notice)
        {
            // Formatted in the user's culture because this text goes straight into the startup
            // prompt.
            var when = notice.Time.ToString("d MMMM yyyy 'at' HH:mm", CultureInfo.CurrentCulture);
            // The trailing full stop is trimmed so the message does not end with a doubled stop
            // inside the parentheses.
            string intro = $"SCR Calculator closed unexpectedly on {when} ({notice.Message.TrimEnd('.')}).";
            // The recovered file may have been deleted since the crash, so the question to open it
            // is only asked when the file still exists.
            if (string.IsNullOrWhiteSpace(notice.RecoveredRunPath) || !File.Exists(notice.RecoveredRunPath))
            {
                return intro + (string.IsNullOrWhiteSpace(notice.LogPath)
                    ? string.Empty
                    : "\n\nThe details were saved to " + notice.LogPath + ".");
            }
            return intro + "\n\nYour inputs from then were saved as the run \u201c"
                 + Path.GetFileNameWithoutExtension(notice.RecoveredRunPath)
                 + "\u201d (it is on the Runs page).\n\nOpen it now?";
        }

        /// <summary>Whether the note rescued a run that is still on disk — the condition for
        /// offering to open it.</summary>
        public static bool HasRecoveredRun(Notice notice) =>
            !string.IsNullOrWhiteSpace(notice.RecoveredRunPath) && File.Exists(notice.RecoveredRunPath);
    }
}
