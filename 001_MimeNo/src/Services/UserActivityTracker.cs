using System;
using MimeNo.Localization;

namespace MimeNo.Services
{
    /// <summary>
    /// The last thing the user did in the application — the action they selected and where — so that
    /// a busy state can be described as "Working on the Outputs page" rather than a bare status word.
    /// </summary>
    /// <remarks>
    /// The record is small and replaced as a whole under one lock.
    /// </remarks>
    public sealed class UserActivityTracker
    {
        /// <summary>How long after an action it still counts as the thing the user is doing.</summary>
        public static readonly TimeSpan RecentActionWindow = TimeSpan.FromMinutes(5);

        private readonly Func<DateTime> _clock;

        private string _action;
        private string _place;
        private DateTime _at;

        private readonly object _gate = new();

        public UserActivityTracker(Func<DateTime> clock = null)
        {
            // The clock is injectable so tests can move time past the recent-action window; it
            // defaults to UTC so a clock change does not shift the window.
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        /// <summary>The tracker shared by the interface and its workers.</summary>
        public static UserActivityTracker Shared { get; } = new();

        /// <summary>
        /// Where the user is, as words naming a page — "the Inputs page", "the Outputs page".
        /// </summary>
        public static string PagePlace(string page)
        {
            var name = Clean(page);
            return name.Length > 0 ? "the " + name + " page" : string.Empty;
        }

        /// <summary>Where the user is, as words naming a window — "the “About” window".</summary>
        public static string WindowPlace(string title)
        {
            var name = Clean(title);
            return name.Length > 0 ? "the “" + name + "” window" : string.Empty;
        }

        /// <summary>
        /// Notes the action the user has just taken, with the place it was taken on. Without a place,
        /// the description later falls back to the current one.
        /// </summary>
        public void Record(string action, string place = null)
        {
            var name = Clean(action);
            if (name.Length == 0)
            {
                return;
            }

            lock (_gate)
            {
                _action = name;
                // An empty place is kept as empty, so Describe falls back to the caller's current
                // place.
                _place = (place ?? string.Empty).Trim();
                _at = _clock();
            }
        }

        /// <summary>
        /// The sentence for what the application is doing — a busy description when one is set, with
        /// the current place beside it; else the recent action; else the current place.
        /// </summary>
        public string Describe(string busyTitle = null, string currentPlace = null)
        {
            var place = (currentPlace ?? string.Empty).Trim();
            // A trailing ellipsis or dot is removed so the place can follow: "Saving…" with "the
            // Inputs page" reads "Saving (on the Inputs page)".
            var busy = Clean(busyTitle).TrimEnd('…', '.').Trim();

            if (busy.Length > 0)
            {
                return place.Length == 0 ? busy : busy + " (on " + place + ")";
            }

            string action;
            string recordedPlace;
            DateTime at;
            // The three fields are read together under the lock so an action is never paired with
            // another action's place or time.
            lock (_gate)
            {
                action = _action;
                recordedPlace = _place;
                at = _at;
            }

            // An action older than five minutes no longer describes what the user is doing, and
            // the current place is used.
            if (action is not null && _clock() - at <= RecentActionWindow)
            {
                var recorded = string.IsNullOrEmpty(recordedPlace) ? place : recordedPlace;
                return recorded.Length > 0 ? "Using “" + action + "” on " + recorded : "Using “" + action + "”";
            }

            return place.Length > 0 ? "Working on " + place : string.Empty;
        }

        /// <summary>
        /// Reduces a control text to a short fragment: line breaks and repeated spaces collapsed,
        /// access-key underscores dropped while a doubled underscore is kept as a single one, and
        /// anything past 80 characters cut off with an ellipsis.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var cleaned = text.Replace("\r", " ").Replace("\n", " ")
                .Replace("__", "\u0001").Replace("_", string.Empty).Replace("\u0001", "_")
                .Trim();
            // A single pass of Replace can leave doubled spaces from longer runs, so it repeats
            // until none remain.
            while (cleaned.Contains("  ", StringComparison.Ordinal))
            {
                cleaned = cleaned.Replace("  ", " ");
            }

            // A 100-character text keeps its first 80 characters, trailing spaces trimmed, then
            // the ellipsis.
            return cleaned.Length <= 80 ? cleaned : cleaned[..80].TrimEnd() + "…";
        }
    }
}
