using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>
/// Valuation parameters that distinguish the ICS basis curve from a local risk-free basis.
/// </summary>
/// <param name="Basis">
/// The basis identifier: the empty string for the ICS rules, <c>ESR</c> for Japan ESR and <c>KICS</c> for
/// Korea K-ICS.
/// </param>
/// <param name="Name">
/// The display name of the rule.
/// </param>
/// <param name="FixedLongTermForwardRate">
/// When <c>true</c>, the long-term forward rate is held fixed at the given value.
/// </param>
/// <param name="ModulationFactor">
/// When <c>true</c>, the modulation factor applies.
/// </param>
/// <param name="FlatMiddleSpread">
/// When <c>true</c>, a flat Middle spread applies.
/// </param>
/// <param name="EligibilityRetention">
/// When <c>false</c>, only the current-year bucket criteria apply.
/// </param>
public sealed record IcsCurveRules(
    string Basis,
    string Name,
    bool FixedLongTermForwardRate,
    bool ModulationFactor,
    bool FlatMiddleSpread,
    bool EligibilityRetention)
{
    /// <summary>
    /// The fixed long-term forward rate per currency, keys in ISO currency codes such as <c>"JPY"</c>.
    /// </summary>
    public IReadOnlyDictionary<string, double> FixedRates { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// The year-scheduled long-term forward rate per currency, keys in ISO currency codes such as <c>"KRW"</c>,
    /// then keyed by the calendar year from which the level applies. The level of the latest scheduled year
    /// not after the valuation year holds for that valuation and thereafter until a later scheduled year.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, double>> ScheduledRates { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<int, double>>();

    /// <summary>
    /// The year-scheduled last liquid point per currency, keys in ISO currency codes such as <c>"KRW"</c>,
    /// then keyed by the calendar year from which the last liquid point applies. The last liquid point of
    /// the latest scheduled year not after the valuation year holds for that valuation and thereafter until
    /// a later scheduled year.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>> ScheduledLastLiquidPoints { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<int, int>>();

    /// <summary>
    /// The years for which the schedule is announced, 2026 and 2027 for Korea K-ICS.
    /// </summary>
    public IReadOnlySet<int> AnnouncedYears { get; init; } = new HashSet<int>();

    /// <summary>
    /// When <c>false</c>, the Middle bucket is skipped.
    /// </summary>
    public bool MiddleBucket { get; init; } = true;

    /// <summary>
    /// The regime rules configured for the local risk-free bases, Japan ESR and Korea K-ICS.
    /// </summary>
    public static IReadOnlyList<IcsCurveRules> LocalBases =>
    [
        JapanEsr,
        KoreaKics,
    ];

    /// <summary>
    /// A description of the rules.
    /// </summary>
    public string Description { get; init; } = "the ICS rules";

    /// <summary>
    /// The scheduled level for the given year, that of the latest scheduled year not after it, or of the
    /// earliest scheduled year when no scheduled year precedes it.
    /// </summary>
    /// <param name="table">
    /// The schedule per currency, keys in ISO currency codes.
    /// </param>
    /// <param name="currency">
    /// The ISO currency code.
    /// </param>
    /// <param name="year">
    /// The valuation year.
    /// </param>
    /// <param name="scheduledYear">
    /// The scheduled year whose level applies.
    /// </param>
    /// <typeparam name="T">
    /// The type of the scheduled level, such as <c>double</c> rate or <c>int</c> last liquid point.
    /// </typeparam>
    /// <returns>
    /// The scheduled level of the <paramref name="currency"/> for <paramref name="year"/>,
    /// or <c>null</c> when the currency has no schedule.
    /// </returns>
    public static T? Scheduled<T>(
        IReadOnlyDictionary<string, IReadOnlyDictionary<int, T>> table,
        string currency,
        int year,
        out int scheduledYear) where T : struct
    {
        // scheduledYear is set before the early return because out parameters must be assigned on
        // every path. On a null result it echoes the valuation year, so it is meaningful only when
        // a level comes back.
        scheduledYear = year;
        // A currency with no entry, or with an empty schedule, yields null rather than a default
        // level. Callers must then tell "no schedule" apart from a zero level. The currency lookup
        // follows the comparer of the outer dictionary, which for the built-in rules ignores case.
        if (!table.TryGetValue(currency, out var schedule) || schedule.Count == 0)
            return null;

        // The keys are sorted here because dictionary order is not defined. Both the earliest-year
        // test and Last depend on ascending order. Last cannot throw, since this branch runs only
        // when year is above years[0], so years[0] always matches.
        var years = schedule.Keys.OrderBy(static x => x).ToArray();
        // Before the earliest scheduled year, the earliest level applies rather than none, so a
        // valuation that precedes the schedule still gets a value. Otherwise the latest year not
        // after the valuation year is used. With KRW rates keyed 2023 to 2027, year 2025 gives
        // 0.0430 from 2025, year 2030 gives 0.0380 from 2027, and year 2020 gives 0.0480 from
        // 2023.
        scheduledYear = year <= years[0] ? years[0] : years.Last(y => y <= year);
        // The key always exists here, since scheduledYear is taken from the schedule's own keys.
        return schedule[scheduledYear];
    }

    /// <summary>
    /// The ICS rules.
    /// </summary>
    public static IcsCurveRules Ics { get; } =
        new(
            Basis: string.Empty,
            Name: "ICS",
            FixedLongTermForwardRate: false,
            ModulationFactor: true,
            FlatMiddleSpread: false,
            EligibilityRetention: true);

    /// <summary>
    /// The rules on the Japan ESR basis, with a fixed JPY long-term forward rate.
    /// </summary>
    public static IcsCurveRules JapanEsr { get; } = new IcsCurveRules(
        Basis: "ESR",
        Name: "Japan ESR",
        FixedLongTermForwardRate: true,
        ModulationFactor: false,
        FlatMiddleSpread: true,
        EligibilityRetention: false)
    {
        FixedRates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { ["JPY"] = 0.038 },
        Description = "fixed long-term forward rate, no modulation factor, flat Middle spread, current-year bucket criteria",
    };

    /// <summary>
    /// The rules on the Korea K-ICS risk-free curve, with the KRW long-term forward rate and last liquid
    /// point of the valuation year.
    /// </summary>
    public static IcsCurveRules KoreaKics { get; } = new IcsCurveRules(
        Basis: "KICS",
        Name: "Korea K-ICS",
        FixedLongTermForwardRate: false,
        ModulationFactor: false,
        FlatMiddleSpread: false,
        EligibilityRetention: true)
    {
        MiddleBucket = false,
        ScheduledRates = new Dictionary<string, IReadOnlyDictionary<int, double>>(StringComparer.OrdinalIgnoreCase)
        {
            ["KRW"] = new Dictionary<int, double>
            {
                [2023] = 0.0480,
                [2024] = 0.0455,
                [2025] = 0.0430,
                [2026] = 0.0405,
                [2027] = 0.0380,
            },
        },
        ScheduledLastLiquidPoints =
            new Dictionary<string, IReadOnlyDictionary<int, int>>(StringComparer.OrdinalIgnoreCase)
            {
                ["KRW"] = new Dictionary<int, int>
                {
                    [2023] = 20,
                    [2024] = 20,
                    [2025] = 23,
                    [2026] = 23,
                    [2027] = 23,
                    [2028] = 24,
                    [2029] = 24,
                    [2030] = 25,
                    [2031] = 26,
                    [2032] = 27,
                    [2033] = 28,
                    [2034] = 29,
                    [2035] = 30,
                },
            },
        AnnouncedYears = new HashSet<int> { 2026, 2027 },
        Description = "KRW long-term forward rate and last liquid point of the valuation year, " +
                      "no modulation factor, no Middle bucket",
    };
}
