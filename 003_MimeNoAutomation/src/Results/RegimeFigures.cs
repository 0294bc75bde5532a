using System.Globalization;
using System.Reflection;
using MimeNo.Models;

namespace MimeNo.Automation.Results;

/// <summary>Flattens sensitivity and projection results into rows by regime and metric.</summary>
public static class RegimeFigures
{
    public static readonly string[] SensitivityColumns = ["scenario", "keyRateBucket", "regime", "metric", "value", "text"];
    public static readonly string[] ProjectionColumns = ["scenario", "step", "year", "date", "regime", "metric", "value", "text"];
    // Checked in order; the first matching prefix wins.
    private static readonly (string Prefix, string Regime)[] Prefixes =
    [
        ("SolvencyIi", "alvirio"), ("FxOverlay", "fx-overlay"), ("Bermuda", "bscr"), ("HkRbc", "hkrbc"), ("SgRbc", "sgrbc"),
        ("Licat", "licat"), ("Lagic", "lagic"), ("Cross", "cross"), ("Kics", "kics"), ("TwIcs", "twics"), ("Naic", "naic"),
        ("Ics", "ics"), ("Esr", "esr"), ("Mct", "mct"), ("Sst", "sst"), ("Sam", "sam"), ("SandP", "sandp"),
    ];
    // Unprefixed sensitivity properties that are reported under the valuation regime.
    private static readonly HashSet<string> SensitivityValuation = new(StringComparer.Ordinal)
    {
        "PhysicalAssets", "DerivativeAssets", "DerivativeLiabilities", "FinancingAssets", "FinancingLiabilities",
        "ReinsuranceRecoverables", "TotalAssets", "BestEstimateLiabilities", "OtherLiabilities", "ValuationLiabilities",
        "ValuationNetAssets", "ValuationNetAssetsChange", "CollateralCallDerivatives", "CollateralCallFinancing",
        "CollateralCallFunds", "CollateralCalls", "LiquidAssets", "LiquidityHeadroom", "RateRiseCoveredBp",
        "CollateralStressApplies",
    };
    // Row keys and display values, which are not reported as figures.
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "Scenario", "KeyRateBucket", "PostStressSolvencyRatio", "IndicativeSolvencyRatio", "SolvencyRatioAtBaseScrDisplay",
        "DashboardSolvencyRatioDisplay", "IcsCapitalRatioDisplay", "ScenarioId", "ScenarioName", "Step", "ProjectionYear", "ProjectionDate",
    };
    /// <summary>
    /// The regime a property name belongs to and the unprefixed name it now reads as: the named prefix wins, and a
    /// name with none takes the regime <paramref name="unprefixed"/> gives it.
    /// </summary>
    public static (string Regime, string Metric) Classify(string property, Func<string, string> unprefixed)
    {
        // A blank name has no prefix to test and no first letter for Camel to lower.
        ArgumentException.ThrowIfNullOrWhiteSpace(property);
        ArgumentNullException.ThrowIfNull(unprefixed);
        foreach (var (prefix, regime) in Prefixes)
        {
            // The next character must be a capital or a digit, so that a word that only begins
            // with a prefix stays whole; "Icsx" keeps its name, while "IcsRatio" gives ics and
            // ratio. The length test leaves that character inside the string.
            if (property.Length > prefix.Length && property.StartsWith(prefix, StringComparison.Ordinal)
                && (char.IsUpper(property[prefix.Length]) || char.IsDigit(property[prefix.Length])))
            {
                // "FxOverlayGain" gives fx-overlay and "gain".
                return (regime, Camel(property[prefix.Length..]));
            }
        }
        return (unprefixed(property), Camel(property));
    }
    /// <summary>
    /// The sensitivity sweep's figures as one row per (scenario, regime, metric). A scenario whose
    /// <c>SolvencyIiCalculated</c> is clear gives only the Solvency II <c>calculated</c> row.
    /// </summary>
    public static ResultTable Sensitivity(SensitivityPackage sensitivity)
    {
        ArgumentNullException.ThrowIfNull(sensitivity);
        var rows = new List<object?[]>();
        // Unprefixed sensitivity names are valuation if listed, otherwise alvirio.
        var properties = Properties(typeof(SensitivityScenarioResult), name => SensitivityValuation.Contains(name) ? "valuation" : "alvirio");
        // Regimes are decided over all scenarios before any row is written, so each regime is
        // either in every scenario's rows or in none.
        var regimes = CalculatedRegimes(sensitivity.Scenarios, properties);
        foreach (var scenario in sensitivity.Scenarios)
        {
            foreach (var (property, regime, metric) in properties)
            {
                // The flag controls only the Solvency II rows.
                if (!regimes.Contains(regime) || (regime == "alvirio" && !scenario.SolvencyIiCalculated && metric != "calculated"))
                {
                    continue;
                }
                // An infinite, NaN or blank value gives no row, so a scenario can have fewer rows
                // than there are properties.
                if (Cell(property.GetValue(scenario)) is var (value, text))
                {
                    rows.Add([scenario.Scenario, scenario.KeyRateBucket, regime, metric, value, text]);
                }
            }
        }
        return Table("sensitivity.figures", SensitivityColumns, rows);
    }
    /// <summary>
    /// A projection scenario's figures as one row per (step, regime, metric), with <c>year</c> and
    /// <c>date</c> repeated for each row of a step. When <paramref name="regimesOn"/> is given, a catalogued regime
    /// not in it is left out.
    /// </summary>
    public static ResultTable Projection(ProjectionScenarioPackage projection, IReadOnlyCollection<string>? regimesOn = null)
    {
        ArgumentNullException.ThrowIfNull(projection);
        var rows = new List<object?[]>();
        // Every unprefixed projection property is counted as balance-sheet.
        var properties = Properties(typeof(ProjectionScenarioYearResult), _ => "balance-sheet");
        var regimes = CalculatedRegimes(projection.Years, properties);
        if (regimesOn is not null)
        {
            // A catalogued regime that is not switched on is left out of the table.
            regimes.RemoveWhere(regime => RegimeCatalog.Find(regime) is { } info && !regimesOn.Contains(info.Id, StringComparer.OrdinalIgnoreCase));
        }
        foreach (var year in projection.Years)
        {
            // An invariant ISO date keeps the text the same whatever the machine culture.
            var date = year.ProjectionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var (property, regime, metric) in properties)
            {
                if (!regimes.Contains(regime))
                {
                    continue;
                }
                if (Cell(property.GetValue(year)) is var (value, text))
                {
                    // Step and year are written as doubles to match the number type of their
                    // columns.
                    rows.Add([projection.ScenarioId, (double)year.Step, year.ProjectionYear, date, regime, metric, value, text]);
                }
            }
        }
        return Table("projection." + TableId(projection.ScenarioId) + ".figures", ProjectionColumns, rows);
    }
    /// <summary>
    /// The scenario id as it rides in a projection table's id: letters, digits, '-' and '_' are kept, any other
    /// character becomes '-', and an empty id reads as <c>scenario</c>.
    /// </summary>
    public static string TableId(string scenarioId)
    {
        // A null id is treated as empty. The id is trimmed before the characters are mapped, so
        // "Base case" becomes "Base-case".
        var name = new string((scenarioId ?? string.Empty).Trim()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-')
            .ToArray());
        // An id that is empty after trimming still gives a usable table name.
        return name.Length == 0 ? "scenario" : name;
    }
    /// <summary>
    /// Indexers, the row keys and any name ending in "Display" are left out, so only scalar figures
    /// become metrics.
    /// </summary>
    private static List<(PropertyInfo Property, string Regime, string Metric)> Properties(Type type, Func<string, string> unprefixed) => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0 && !Skipped.Contains(p.Name)
            && !p.Name.EndsWith("Display", StringComparison.Ordinal) && IsFigure(p.PropertyType))
        // Declaration order, not the reflection API's own one: the table reads in the order its type was written in.
        .OrderBy(p => p.MetadataToken)
        .Select(p =>
        {
            var (regime, metric) = Classify(p.Name, unprefixed);
            return (p, regime, metric);
        })
        .ToList();
    // A regime calculated in no row is dropped from the table entirely. Its boolean `calculated` metric decides; without
    // one, a regime whose every value is zero or missing is withdrawn rather than printed as a string of zeros.
    private static HashSet<string> CalculatedRegimes<T>(IReadOnlyList<T> rows, List<(PropertyInfo Property, string Regime, string Metric)> properties)
    {
        var regimes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in properties.GroupBy(p => p.Regime))
        {
            // Only a bool property named "calculated" counts as the flag; any other type falls
            // through to the value test.
            var flag = group.FirstOrDefault(p => p.Metric == "calculated" && p.Property.PropertyType == typeof(bool));
            if (flag.Property is not null
                ? rows.Any(row => (bool)flag.Property.GetValue(row)!)
                : rows.Any(row => group.Any(p => Cell(p.Property.GetValue(row)) is var (value, text) && (text is not null || value != 0))))
            {
                regimes.Add(group.Key);
            }
        }
        return regimes;
    }
    private static bool IsFigure(Type type)
    {
        var value = Nullable.GetUnderlyingType(type) ?? type;
        // Enums and nullable forms of these types are included; any other type never becomes a
        // figure.
        return value == typeof(double) || value == typeof(int) || value == typeof(decimal) || value == typeof(bool) || value == typeof(string) || value.IsEnum;
    }
    private static (double? Value, string? Text)? Cell(object? value) => value switch
    {
        // Non-finite numbers and blank text give no row.
        double number when !double.IsFinite(number) => null,
        double number => (number, null),
        int number => (number, null),
        decimal number => ((double)number, null),
        bool flag => (null, flag ? "true" : "false"),
        string text when string.IsNullOrWhiteSpace(text) => null,
        string text => (null, text),
        Enum e => (null, e.ToString()),
        _ => null,
    };
    /// <summary>
    /// Only the first character is lowered, so "SCRRatio" becomes "sCRRatio".
    /// </summary>
    private static string Camel(string name) => name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    private static ResultTable Table(string name, string[] columns, List<object?[]> rows) => new()
    {
        Name = name,
        Columns = columns.Select(c => new ResultColumn
        {
            Name = c,
            Type = c is "value" or "step" or "year" ? ResultColumnType.Number
                : c == "date" ? ResultColumnType.Date
                : ResultColumnType.Text,
        }).ToList(),
        Rows = rows,
    };
}
