using System.Linq;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation
{
    /// <summary>One calculation in the register Settings shows. Overlay is how the run is calculated;
    /// ExplainerKey and FailureKey name the English labels the screen uses; null where there is no label.</summary>
    public sealed record RegimeInfo(string Id, RegimeOverlay Overlay, string Name, string ExplainerKey, string FailureKey);

    /// <summary>The calculations Settings shows, named in its terms rather than by how they are settled.</summary>
    public static class RegimeCatalog
    {
        /// <summary>Every calculation, in the order Settings lists them.</summary>
        public static IReadOnlyList<RegimeInfo> All { get; } =
        [
            new("alvirio", RegimeOverlay.SolvencyII, "Solvency II", ExplainerKey: "ALVIRIO", FailureKey: null),
            new("ics", RegimeOverlay.InsuranceCapitalStandard, "Insurance Capital Standard", ExplainerKey: "ICS", FailureKey: "ICS"),
            new("esr", RegimeOverlay.JapanEsr, "Japan ESR", ExplainerKey: "ICS", FailureKey: "Japan ESR"),
            new("kics", RegimeOverlay.KoreaKics, "Korea K-ICS", ExplainerKey: "ICS", FailureKey: "Korea K-ICS"),
            new("twics", RegimeOverlay.TaiwanIcs, "Taiwan TW-ICS", ExplainerKey: "ICS", FailureKey: "Taiwan TW-ICS"),
            new("bscr", RegimeOverlay.BermudaBscr, "Bermuda BSCR", ExplainerKey: "BSCR", FailureKey: "Bermuda"),
            new("naic", RegimeOverlay.NaicRbc, "US NAIC RBC", ExplainerKey: "NAIC", FailureKey: "NAIC"),
            new("licat", RegimeOverlay.CanadaLicat, "Canada LICAT", ExplainerKey: "LICAT", FailureKey: "LICAT"),
            new("mct", RegimeOverlay.CanadaMct, "Canada MCT", ExplainerKey: "MCT", FailureKey: "MCT"),
            new("cross", RegimeOverlay.ChinaCross, "China C-ROSS", ExplainerKey: "CROSS", FailureKey: "CROSS"),
            new("lagic", RegimeOverlay.AustraliaLagic, "Australia LAGIC", ExplainerKey: "LAGIC", FailureKey: "LAGIC"),
            new("hkrbc", RegimeOverlay.HongKongRbc, "Hong Kong RBC", ExplainerKey: "HKRBC", FailureKey: "HKRBC"),
            new("sgrbc", RegimeOverlay.SingaporeRbc, "Singapore RBC 2", ExplainerKey: "SGRBC", FailureKey: "SGRBC"),
            new("sst", RegimeOverlay.SwissSst, "Swiss SST", ExplainerKey: "SST", FailureKey: "SST"),
            new("sam", RegimeOverlay.SouthAfricaSam, "South Africa SAM", ExplainerKey: "SAM", FailureKey: "SAM"),
            new("sandp", RegimeOverlay.SandPCapital, "S&P capital model", ExplainerKey: "SANDP", FailureKey: "S&P"),
        ];

        /// <summary>The calculation a word from the caller names: the id Settings stores it by, the label
        /// it displays, or the overlay it is defined by. Null when the words name none, so the caller can
        /// say so and show the full list instead of switching something at random. Checks ordinal and
        /// punctuation-insensitive to id, name and overlay, then to the shorter explainer and failure
        /// labels, so either "naic" or "US NAIC RBC" is accepted.</summary>
        public static RegimeInfo? Find(string text)
        {
            // Null, empty and punctuation-only input all normalise to an empty key, which is
            // refused here rather than allowed to match a label that also normalises to empty.
            string key = Normalise(text);
            if (key.Length == 0)
                return null;
            // Id, name and overlay are tried on every entry before any label, so a shared label
            // such as "ICS" first finds the entry whose own id is ics rather than the first entry
            // that merely shows that label.
            return All.FirstOrDefault(r => Normalise(r.Id) == key || Normalise(r.Name) == key ||
                                           Normalise(r.Overlay.ToString()) == key)
                ?? All.FirstOrDefault(r => Normalise(r.ExplainerKey) == key || Normalise(r.FailureKey) == key);
        }

        /// <summary>Like <see cref="Find"/>, but throws when the words name nothing. Lists the names it
        /// would have accepted.</summary>
        public static RegimeInfo Get(string text)
        {
            // The message lists ids only, since those are the one spelling Find matches exactly
            // once for each entry.
            return Find(text)
                ?? throw new ArgumentException(
                    $"Unknown regime '{text}'. Use one of: {string.Join(", ", All.Select(r => r.Id))}.", nameof(text));
        }

        /// <summary>
        /// Throws when the overlay has no entry in All, so every overlay passed here must be listed
        /// above.
        /// </summary>
        public static RegimeInfo Get(RegimeOverlay overlay) => All.First(r => r.Overlay == overlay);

        /// <summary>Whether a run is calculated with the switch on.</summary>
        public static bool IsOn(RunModel run, RegimeInfo regime) =>
            RegimeDefaultPolicy.Get(run.RegulatoryCalculations ?? new RegulatoryCalculationSettings(), regime.Overlay);

        /// <summary>The ids of the switches a run has on.</summary>
        public static IReadOnlyList<string> OnIds(RunModel run) =>
            All.Where(r => IsOn(run, r)).Select(r => r.Id).ToArray();

        /// <summary>Lower-cases and drops anything that is not a letter or digit, so "LICAT", "licat" and
        /// "L I C A T" all reach the same place.</summary>
        private static string Normalise(string text) =>
            new((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }
}
