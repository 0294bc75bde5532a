/*
 * Holds optional session settings, and WithSavedRegimeDefaults fills only RegimeDefaults from
 * RegimeDefaultsStore.Load, leaving the rest unset.
 */
using MimeNo.Services;

namespace MimeNo.Automation
{
    public sealed class SessionOptions
    {
        public RegimeDefaults? RegimeDefaults { get; init; }
        public IReadOnlyCollection<string>? Regimes { get; init; }
        public string? Scenario { get; init; }
        public string? KeyRateBucket { get; init; }

        public static SessionOptions WithSavedRegimeDefaults() =>
            new() { RegimeDefaults = RegimeDefaultsStore.Load() };
    }
}
