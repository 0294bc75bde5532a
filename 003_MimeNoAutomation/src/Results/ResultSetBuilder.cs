/*
 * Builds a result set from a finished calculation and its run. The static Headlines map gives, for
 * each catalogue regime id, where that regime's package sits and how to read its calculated flag,
 * requirement, capital, ratio and status. Build makes a headline for every catalogue regime, then
 * adds tables only for those that calculated, found by reflecting over each package's public
 * properties, then the optional sensitivity, projection and SBA tables. The identity records the
 * run, the switched-on regimes and a seed. Every catalogue id must have a Headlines entry, or the
 * dictionary lookup throws KeyNotFoundException.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation.Results;

/// <summary>
/// Turns a calculation into a <see cref="ResultSet"/>: the identity of the run, one headline per
/// regime of the catalogue, and the tables of every regime that calculated — its summary, its
/// item lists and its other results, flattened by <see cref="TableFlattener"/> — with the
/// sensitivity, projection and SBA figures when they are given. The result carries the stamp of
/// the licence in force.
/// </summary>
public static class ResultSetBuilder
{
    /// <summary>
    /// Only run, package and context are required; each null optional package simply adds no
    /// tables.
    /// </summary>
    public static ResultSet Build(
        RunModel run,
        CalculationPackage package,
        ResultSetContext context,
        SensitivityPackage? sensitivity = null,
        IReadOnlyList<ProjectionScenarioPackage>? projections = null,
        BermudaSbaResultPackage? sba = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(context);

        // The switched-on ids feed both the identity's Regimes list and each projection table, so
        // the two agree.
        IReadOnlyList<string> on = RegimeCatalog.OnIds(run);
        // Headlines are built for the whole catalogue, including switched-off regimes, so every
        // regime appears in the result, with null figures when it did not calculate.
        List<RegimeHeadline> regimes = RegimeCatalog.All.Select(info => Headline(run, package, info)).ToList();

        var tables = new List<ResultTable>();
        // Only a regime that calculated has tables; one switched off or failed has its headline
        // alone, so no empty figures stand in for it.
        foreach (RegimeHeadline regime in regimes.Where(r => r.Calculated))
        {
            // For the Solvency II entry the package is the whole CalculationPackage, so AddParts
            // must skip the nested regime packages that are listed in RegimePackages.
            AddParts(tables, regime.Id, Headlines[regime.Id].Package(package));
        }
        if (sensitivity is not null)
        {
            tables.Add(RegimeFigures.Sensitivity(sensitivity));
            // The sensitivity lines become one list table, each row labelled with the item kind
            // "line", under the "valuation" regime.
            TableFlattener.AddList(tables, "sensitivity.lines", "valuation", sensitivity.Lines, typeof(SensitivityLineResult), "line");
        }
        foreach (ProjectionScenarioPackage projection in projections ?? [])
        {
            // Each projection scenario yields its own table, in the order the caller passed them.
            tables.Add(RegimeFigures.Projection(projection, on));
        }
        if (sba is not null)
        {
            // The SBA package is flattened as a single object under the bscr regime, and the
            // prefix "sba" names its nested lists.
            TableFlattener.AddObject(tables, "sba", "bscr", sba, typeof(BermudaSbaResultPackage), listPrefix: "sba");
        }

        // A blank or whitespace-only bucket is stored as null, so an empty string never reaches
        // the identity.
        string bucket = package.Summary.ActiveKeyRateBucket;
        return new ResultSet
        {
            Licence = ResultLicence.Of(LicenceContext.Current),
            Identity = new ResultIdentity
            {
                AppVersion = RuntimeBuildIdentity.CoreRelease,
                Source = context.Source,
                RunName = run.RunName,
                ValuationDate = run.ValuationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ReportingCurrency = run.ReportingCurrency,
                Regimes = on,
                Scenario = package.Summary.ActiveScenario,
                KeyRateBucket = string.IsNullOrWhiteSpace(bucket) ? null : bucket,
                // The SST's simulation is the one random draw of a calculation.
                Seeds = regimes.Any(r => r.Id == "sst" && r.Calculated)
                    ? new Dictionary<string, int> { ["sst"] = package.Sst.Summary.Seed }
                    : new Dictionary<string, int>(),
                UsesDemoInputs = context.UsesDemoInputs,
                CalculatedAtUtc = context.CalculatedAtUtc,
                DurationMs = context.DurationMs,
            },
            Checks = context.Checks,
            Regimes = regimes,
            Tables = tables,
        };
    }

    /// <summary>One regime's headline: switched on, calculated (on, with figures, and not failed), and its three figures.</summary>
    private static RegimeHeadline Headline(RunModel run, CalculationPackage package, RegimeInfo info)
    {
        // Throws if info.Id has no Headlines entry, so RegimeCatalog.All and Headlines must list
        // the same ids.
        Figures figures = Headlines[info.Id];
        bool on = RegimeCatalog.IsOn(run, info);
        // A regime with no FailureKey can never be marked failed; otherwise the reason is read
        // from the package's failure map.
        string? failure = info.FailureKey is not null && package.RegimeFailures.TryGetValue(info.FailureKey, out string? reason) ? reason : null;
        // Calculated needs all three conditions: switched on, no recorded failure, and the
        // regime's own calculated flag. Only then are the figure delegates called.
        bool calculated = on && failure is null && figures.Calculated(package);
        return new RegimeHeadline
        {
            Id = info.Id,
            Name = info.Name,
            On = on,
            Calculated = calculated,
            RequirementName = figures.RequirementName,
            CapitalName = figures.CapitalName,
            RatioName = figures.RatioName,
            Currency = run.ReportingCurrency,
            Requirement = calculated ? Finite(figures.Requirement(package)) : null,
            Capital = calculated ? Finite(figures.Capital(package)) : null,
            Ratio = calculated ? Finite(figures.Ratio(package)) : null,
            Status = calculated ? figures.Status(package) : null,
            Failure = on ? failure : null,
        };
    }

    /// <summary>
    /// NaN and infinities become null, so a ratio of 0/0 is reported as missing rather than as NaN.
    /// </summary>
    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;

    /// <summary>
    /// A regime's results as tables named "regime.part": each list (an item kind per row) and each
    /// result object (the summary among them). What is not serialised with the package, and
    /// the other regimes' packages that the Solvency II package carries, are left out.
    /// </summary>
    private static void AddParts(List<ResultTable> tables, string regime, object package)
    {
        // Indexers, JsonIgnore'd properties and other regimes' packages are excluded. Ordering by
        // metadata token keeps the table order stable, because GetProperties returns properties in
        // no guaranteed order.
        foreach (PropertyInfo property in package.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<JsonIgnoreAttribute>() is null
                                 && !RegimePackages.Contains(p.PropertyType))
                     .OrderBy(p => p.MetadataToken))
        {
            // The property name is kebab-cased and prefixed with the regime id, so the Licat
            // Summary property becomes "licat.summary".
            string name = regime + "." + TableFlattener.Kebab(property.Name);
            object? value;
            try
            {
                // Getters run through reflection, so an exception thrown inside one arrives
                // wrapped in TargetInvocationException.
                value = property.GetValue(package);
            }
            catch (TargetInvocationException)
            {
                // A property whose getter throws is skipped, and the remaining properties still
                // produce their tables.
                continue;
            }
            // Properties with an element type become list tables, one row per item. Non-scalar
            // objects become object tables. Scalar properties produce no table.
            if (TableFlattener.ElementType(property.PropertyType) is { } element)
            {
                TableFlattener.AddList(tables, name, regime, value as IEnumerable, element, ItemKind(property.Name));
            }
            else if (!TableFlattener.IsScalar(property.PropertyType))
            {
                TableFlattener.AddObject(tables, name, regime, value, property.PropertyType);
            }
        }
    }

    /// <summary>What one row of a list is, in the singular: "Liabilities" gives "liability", "CoverageIssues" "coverage issue".</summary>
    private static string ItemKind(string property)
    {
        // Kebab case is turned into spaced words before the plural ending is removed.
        string words = TableFlattener.Kebab(property).Replace('-', ' ');
        // "ies" becomes "y" ("liabilities" gives "liability"). A single trailing "s" is dropped
        // ("coverage issues" gives "coverage issue"). A word ending in "ss", such as "class", is
        // left unchanged.
        return words.EndsWith("ies", StringComparison.Ordinal) ? words[..^3] + "y"
            : words.EndsWith('s') && !words.EndsWith("ss", StringComparison.Ordinal) ? words[..^1]
            : words;
    }

    /// <summary>
    /// The set is checked against each property's exact declared type, and any property of one of
    /// these types is left out of the tables.
    /// </summary>
    private static readonly HashSet<Type> RegimePackages =
    [
        typeof(IcsCalculationPackage), typeof(BermudaBscrCalculationPackage), typeof(NaicRbcCalculationPackage),
        typeof(LicatCalculationPackage), typeof(MctCalculationPackage), typeof(CrossCalculationPackage),
        typeof(LagicCalculationPackage), typeof(HkRbcCalculationPackage), typeof(SgRbcCalculationPackage),
        typeof(SstCalculationPackage), typeof(SamCalculationPackage), typeof(SandPCalculationPackage),
    ];

    /// <summary>Where a regime's package is, whether it calculated, and its requirement, capital and ratio, named by the column of its summary they are read from.</summary>
    private sealed record Figures(
        Func<CalculationPackage, object> Package,
        Func<CalculationPackage, bool> Calculated,
        string RequirementName, Func<CalculationPackage, double?> Requirement,
        string CapitalName, Func<CalculationPackage, double?> Capital,
        string RatioName, Func<CalculationPackage, double?> Ratio,
        Func<CalculationPackage, string?> Status);

    /// <summary>
    /// The ICS-family regimes share one summary shape, so this factory builds their Figures from a
    /// single accessor. The accessor is re-invoked on every read.
    /// </summary>
    private static Figures Ics(Func<CalculationPackage, IcsCalculationPackage> of) => new(
        of, p => of(p).Summary.Calculated,
        "PrescribedCapitalRequirement", p => of(p).Summary.PrescribedCapitalRequirement,
        "EligibleCapitalResources", p => of(p).Summary.EligibleCapitalResources,
        "DisplayCapitalRatio", p => of(p).Summary.DisplayCapitalRatio,
        p => of(p).Summary.Status.ToString());

    /// <summary>Every regime of <see cref="RegimeCatalog.All"/>, by id.</summary>
    private static readonly Dictionary<string, Figures> Headlines = new(StringComparer.Ordinal)
    {
        ["alvirio"] = new(p => p, p => p.Summary.SolvencyIiCalculated,
            "TotalScr", p => p.Summary.TotalScr, "OwnFundsProxy", p => p.Summary.OwnFundsProxy,
            "EffectiveSolvencyRatio", p => p.Summary.EffectiveSolvencyRatio, p => p.Summary.SolvencyRatioStatus),
        ["ics"] = Ics(p => p.InsuranceCapitalStandard),
        ["esr"] = Ics(p => p.JapanEsr),
        ["kics"] = Ics(p => p.KoreaKics),
        ["twics"] = Ics(p => p.TaiwanIcs),
        ["bscr"] = new(p => p.BermudaBscr, p => p.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated,
            "EffectiveCapitalRequirement", p => p.BermudaBscr.Summary.EffectiveCapitalRequirement,
            "EligibleCapital", p => p.BermudaBscr.Summary.EligibleCapital,
            "SolvencyRatio", p => p.BermudaBscr.Summary.SolvencyRatio, p => p.BermudaBscr.Summary.Status.ToString()),
        ["naic"] = new(p => p.NaicRiskBasedCapital, p => p.NaicRiskBasedCapital.Summary.Calculated,
            "AuthorizedControlLevelRbc", p => p.NaicRiskBasedCapital.Summary.AuthorizedControlLevelRbc,
            "TotalAdjustedCapital", p => p.NaicRiskBasedCapital.Summary.TotalAdjustedCapital,
            "TotalAdjustedCapitalRatio", p => p.NaicRiskBasedCapital.Summary.TotalAdjustedCapitalRatio,
            p => p.NaicRiskBasedCapital.Summary.ActionLevel),
        ["licat"] = new(p => p.Licat, p => p.Licat.Summary.Calculated,
            "BaseSolvencyBuffer", p => p.Licat.Summary.BaseSolvencyBuffer,
            "TotalCapitalResources", p => p.Licat.Summary.TotalCapitalResources,
            "TotalRatio", p => p.Licat.Summary.TotalRatio, p => p.Licat.Summary.Status.ToString()),
        ["mct"] = new(p => p.Mct, p => p.Mct.Summary.Calculated,
            "MinimumCapitalRequired", p => p.Mct.Summary.MinimumCapitalRequired,
            "CapitalAvailable", p => p.Mct.Summary.CapitalAvailable,
            "MctRatio", p => p.Mct.Summary.MctRatio, p => p.Mct.Summary.Status.ToString()),
        ["cross"] = new(p => p.Cross, p => p.Cross.Summary.Calculated,
            "MinimumCapital", p => p.Cross.Summary.MinimumCapital,
            "ActualCapital", p => p.Cross.Summary.ActualCapital,
            "ComprehensiveRatio", p => p.Cross.Summary.ComprehensiveRatio, p => p.Cross.Summary.Status.ToString()),
        ["lagic"] = new(p => p.Lagic, p => p.Lagic.Summary.Calculated,
            "PrescribedCapitalAmount", p => p.Lagic.Summary.PrescribedCapitalAmount,
            "CapitalBase", p => p.Lagic.Summary.CapitalBase,
            "PcaCoverage", p => p.Lagic.Summary.PcaCoverage, p => p.Lagic.Summary.Status.ToString()),
        ["hkrbc"] = new(p => p.HkRbc, p => p.HkRbc.Summary.Calculated,
            "PrescribedCapitalAmount", p => p.HkRbc.Summary.PrescribedCapitalAmount,
            "CapitalBase", p => p.HkRbc.Summary.CapitalBase,
            "SolvencyRatio", p => p.HkRbc.Summary.SolvencyRatio, p => p.HkRbc.Summary.Status.ToString()),
        ["sgrbc"] = new(p => p.SgRbc, p => p.SgRbc.Summary.Calculated,
            "TotalRiskRequirement", p => p.SgRbc.Summary.TotalRiskRequirement,
            "FinancialResources", p => p.SgRbc.Summary.FinancialResources,
            "CapitalAdequacyRatio", p => p.SgRbc.Summary.CapitalAdequacyRatio, p => p.SgRbc.Summary.Status.ToString()),
        ["sst"] = new(p => p.Sst, p => p.Sst.Summary.Calculated,
            "TargetCapital", p => p.Sst.Summary.TargetCapital,
            "Rtk", p => p.Sst.Summary.Rtk,
            "SstRatio", p => p.Sst.Summary.SstRatio, p => p.Sst.Summary.Status.ToString()),
        ["sam"] = new(p => p.Sam, p => p.Sam.Summary.Calculated,
            "Scr", p => p.Sam.Summary.Scr,
            "EligibleOwnFundsScr", p => p.Sam.Summary.EligibleOwnFundsScr,
            "ScrCoverRatio", p => p.Sam.Summary.ScrCoverRatio, p => p.Sam.Summary.Status.ToString()),
        // Of the four S&P ratios the fourth is the headline one, as the sensitivities read it.
        ["sandp"] = new(p => p.SandP, p => p.SandP.Summary.Calculated,
            "TotalRequirement.Moderate", p => p.SandP.Summary.TotalRequirement.Moderate,
            "TotalAdjustedCapital", p => p.SandP.Summary.TotalAdjustedCapital,
            "Ratio", p => p.SandP.Summary.Ratio.Count == 4 ? p.SandP.Summary.Ratio[3] : null,
            p => p.SandP.Summary.CapitalCategoryName),
    };
}
