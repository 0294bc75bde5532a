using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>One regime switch: the overlay it turns on and the name it is shown by.</summary>
public sealed record RegimeDefaultSwitch(RegimeOverlay Overlay, string Label);

/// <summary>
/// How the regime switches of a run meet the app's <see cref="RegimeDefaults"/>: a switch the
/// workbook states keeps the workbook's value; any other takes the default, except that on a
/// large book a default regime is left waiting instead of being calculated straight away.
/// </summary>
public static class RegimeDefaultPolicy
{
    /// <summary>Every regime switch, in the order the app lists them.</summary>
    public static IReadOnlyList<RegimeDefaultSwitch> Switches { get; } =
    [
        new(RegimeOverlay.SolvencyII, "Solvency II"),
        new(RegimeOverlay.BermudaBscr, "Bermuda BSCR"),
        new(RegimeOverlay.InsuranceCapitalStandard, "ICS"),
        new(RegimeOverlay.JapanEsr, "Japan ESR"),
        new(RegimeOverlay.KoreaKics, "Korea K-ICS"),
        new(RegimeOverlay.TaiwanIcs, "Taiwan TW-ICS"),
        new(RegimeOverlay.NaicRbc, "US NAIC RBC"),
        new(RegimeOverlay.CanadaLicat, "Canada LICAT"),
        new(RegimeOverlay.CanadaMct, "Canada MCT"),
        new(RegimeOverlay.ChinaCross, "China C-ROSS"),
        new(RegimeOverlay.AustraliaLagic, "Australia LAGIC"),
        new(RegimeOverlay.HongKongRbc, "Hong Kong RBC"),
        new(RegimeOverlay.SingaporeRbc, "Singapore RBC 2"),
        new(RegimeOverlay.SwissSst, "Swiss SST"),
        new(RegimeOverlay.SouthAfricaSam, "South Africa SAM"),
        new(RegimeOverlay.SandPCapital, "S&P capital model"),
    ];

    /// <summary>Whether the settings have the regime's switch on.</summary>
    public static bool Get(RegulatoryCalculationSettings settings, RegimeOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return overlay switch
        {
            RegimeOverlay.SolvencyII => settings.SolvencyII,
            RegimeOverlay.InsuranceCapitalStandard => settings.InsuranceCapitalStandard,
            RegimeOverlay.BermudaBscr => settings.BermudaSolvencyCapitalRequirement,
            RegimeOverlay.NaicRbc => settings.NaicRiskBasedCapital,
            RegimeOverlay.CanadaLicat => settings.CanadaLicat,
            RegimeOverlay.CanadaMct => settings.CanadaMct,
            RegimeOverlay.ChinaCross => settings.ChinaCross,
            RegimeOverlay.AustraliaLagic => settings.AustraliaLagic,
            RegimeOverlay.JapanEsr => settings.JapanEsr,
            RegimeOverlay.KoreaKics => settings.KoreaKics,
            RegimeOverlay.HongKongRbc => settings.HongKongRbc,
            RegimeOverlay.SingaporeRbc => settings.SingaporeRbc,
            RegimeOverlay.SwissSst => settings.SwissSst,
            RegimeOverlay.SouthAfricaSam => settings.SouthAfricaSam,
            RegimeOverlay.TaiwanIcs => settings.TaiwanIcs,
            RegimeOverlay.SandPCapital => settings.SandPCapital,
            _ => throw new ArgumentOutOfRangeException(nameof(overlay), overlay, null),
        };
    }

    /// <summary>Turns the regime's switch on or off.</summary>
    public static void Set(RegulatoryCalculationSettings settings, RegimeOverlay overlay, bool on)
    {
        ArgumentNullException.ThrowIfNull(settings);
        switch (overlay)
        {
            case RegimeOverlay.SolvencyII: settings.SolvencyII = on; break;
            case RegimeOverlay.InsuranceCapitalStandard: settings.InsuranceCapitalStandard = on; break;
            case RegimeOverlay.BermudaBscr: settings.BermudaSolvencyCapitalRequirement = on; break;
            case RegimeOverlay.NaicRbc: settings.NaicRiskBasedCapital = on; break;
            case RegimeOverlay.CanadaLicat: settings.CanadaLicat = on; break;
            case RegimeOverlay.CanadaMct: settings.CanadaMct = on; break;
            case RegimeOverlay.ChinaCross: settings.ChinaCross = on; break;
            case RegimeOverlay.AustraliaLagic: settings.AustraliaLagic = on; break;
            case RegimeOverlay.JapanEsr: settings.JapanEsr = on; break;
            case RegimeOverlay.KoreaKics: settings.KoreaKics = on; break;
            case RegimeOverlay.HongKongRbc: settings.HongKongRbc = on; break;
            case RegimeOverlay.SingaporeRbc: settings.SingaporeRbc = on; break;
            case RegimeOverlay.SwissSst: settings.SwissSst = on; break;
            case RegimeOverlay.SouthAfricaSam: settings.SouthAfricaSam = on; break;
            case RegimeOverlay.TaiwanIcs: settings.TaiwanIcs = on; break;
            case RegimeOverlay.SandPCapital: settings.SandPCapital = on; break;
            default: throw new ArgumentOutOfRangeException(nameof(overlay), overlay, null);
        }
    }

    /// <summary>A copy of the switches; none given is the default settings.</summary>
    public static RegulatoryCalculationSettings Copy(RegulatoryCalculationSettings? settings) =>
        settings?.Copy() ?? new RegulatoryCalculationSettings();

    /// <summary>The regimes' names in the order of <see cref="Switches"/>, as "A, B and C".</summary>
    public static string Labels(IEnumerable<RegimeOverlay> overlays)
    {
        var chosen = overlays.ToHashSet();
        var labels = Switches.Where(x => chosen.Contains(x.Overlay)).Select(x => x.Label).ToList();
        return labels.Count > 1
            ? string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[^1]
            : string.Concat(labels);
    }

    /// <summary>The positions of a run: its assets, liabilities, derivatives and financing trades.</summary>
    public static int Positions(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return run.Assets.Count + run.Liabilities.Count + run.Derivatives.Count + run.SecuritiesFinancingTransactions.Count;
    }

    /// <summary>
    /// Sets the run's switches: those in <paramref name="stated"/> keep the workbook's value; the
    /// others take the default, and on a large book a default regime waits (its switch stays off).
    /// </summary>
    public static RegimeDefaultOutcome Apply(RunModel run, IReadOnlySet<RegimeOverlay> stated, RegimeDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(stated);
        ArgumentNullException.ThrowIfNull(defaults);
        var settings = run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
        var configured = defaults.Regimes ?? new RegulatoryCalculationSettings();
        var positions = Positions(run);
        var large = defaults.LargeBookPositions > 0 && positions > defaults.LargeBookPositions;
        List<RegimeOverlay> fromWorkbook = [], fromDefaults = [], waiting = [];
        foreach (var overlay in Switches.Select(x => x.Overlay))
        {
            if (stated.Contains(overlay))
            {
                if (Get(settings, overlay)) fromWorkbook.Add(overlay);
                continue;
            }

            var on = Get(configured, overlay);
            Set(settings, overlay, on && !large);
            if (on) (large ? waiting : fromDefaults).Add(overlay);
        }

        return new RegimeDefaultOutcome(fromWorkbook, fromDefaults, waiting, positions, defaults.LargeBookPositions);
    }

    /// <summary>The regimes the defaults switched on that the run still has on.</summary>
    public static IReadOnlyList<RegimeOverlay> AddedByDefaults(RunModel run, RegimeDefaultOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(outcome);
        var settings = run.RegulatoryCalculations ?? new RegulatoryCalculationSettings();
        return outcome.FromDefaults.Where(x => Get(settings, x)).ToList();
    }

    /// <summary>The defaults in one line, for the settings page.</summary>
    public static string Describe(RegimeDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        var settings = defaults.Regimes ?? new RegulatoryCalculationSettings();
        var on = Switches.Where(x => Get(settings, x.Overlay)).Select(x => x.Overlay).ToList();
        var text = on.Count == 0
            ? "Default regimes: none. A workbook that does not switch a regime on itself calculates no regime."
            : $"Default regimes: {Labels(on)}. A workbook that does not switch a regime on or off itself calculates these.";
        return defaults.LargeBookPositions > 0
            ? text + $" Above {defaults.LargeBookPositions.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} positions they wait until you choose Calculate now."
            : text;
    }
}
