/*
 * Holds the fixed tables and small helpers that the other parts of ItemCalculationWorkbook share.
 * The tables map key prefixes to regimes, fix the order of regimes and the sheet guide, and name
 * the contract keys, repeated choices, rated treatments and ICS rating columns. Two helpers put
 * constants and payment tenors into the CalculationWorkpaper only once, so a later call with the
 * same key gets back the id made by the first call. Other helpers turn LiveCells positions into
 * cell addresses, ranges and Excel formula text (SUMIF, VLOOKUP). They pass null on when a block
 * has no cells.
 */
using ClosedXML.Excel;
using MimeNo.Models;
using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// The application's item calculations as live Excel models, with every formula checked against the
/// application's own value.
/// </summary>
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Pairs each key prefix with the regime name it belongs to. The prefix differs from the name
    /// for S2, BMA and S&amp;P.
    /// </summary>
    private static readonly (string Key, string Regime)[] SupportingPrefixes =
    [
        ("S2", "ALVIRIO"), ("ICS", "ICS"), ("BMA", "BSCR"), ("NAIC", "NAIC"), ("LICAT", "LICAT"),
        ("MCT", "MCT"), ("CROSS", "CROSS"), ("LAGIC", "LAGIC"), ("HKRBC", "HKRBC"), ("SGRBC", "SGRBC"),
        ("SST", "SST"), ("SAM", "SAM"), ("S&P", "SANDP")
    ];
    /// <summary>
    /// Fixed order of the regimes, with VAL first. SBA appears here but has no prefix in
    /// SupportingPrefixes.
    /// </summary>
    private static readonly string[] RegimeOrder =
    [
        "VAL", "ALVIRIO", "ICS", "BSCR", "SBA", "NAIC", "LICAT", "MCT", "CROSS", "LAGIC", "HKRBC", "SGRBC", "SST",
        "SAM", "SANDP"
    ];
    /// <summary>
    /// Section title and guide text for each sheet. It is internal so that other code can write it
    /// out.
    /// </summary>
    internal static readonly (string Section, string Content)[] Organisation =
    [
        ("Overview (this sheet)",
            "The headline result of each regime, whether Excel agrees with the application, the item and "
            + "the list of sheets."),
        ("Valuation",
            "How the item's value is calculated, step by step: its payments discounted on the curve and "
            + "summed. The regime sheets take the payments and the value from here."),
        ("One calculation sheet per regime (S2Calculation, ICSCalculation, BSCRCalculation, …)",
            "Start here for a regime. The sheet runs from the inputs — the payments and value of the "
            + "Valuation sheet and the regime's curves and parameters (blue) — through live formulas to the "
            + "charges. At the top, a summary table gives the result of each block of workings (for example "
            + "the interest rate, spread and currency charges) and the regime's total; click a row to go to "
            + "the block that calculates it, and ↑ Summary to come back. Each number is shown once."),
        ("Checks",
            "Every Excel formula next to the application's own value, with OK or CHECK."),
        ("Options",
            "The drop-down lists of the categorical inputs (asset class, rating, credit quality step, the regime's category of the item …): the vocabularies of the input workbook's "
            + "Options tab and the regimes' own categories."),
        ("ReportGuide",
            "Methods, sources and limitations, cell by cell.")
    ];

    /// <summary>
    /// The derivative and financing key sets have the same shape. Their keys differ only in the d
    /// or s segment.
    /// </summary>
    private static readonly ContractKeys DerivativeKeys = new ContractKeys(
        "val.d.model", "val.d.adjustment", "val.d.value", "Contract cashflows", "Leg",
        "alvirio.d.ir.upvalue", "alvirio.d.ir.downvalue");

    private static readonly ContractKeys FinancingKeys = new ContractKeys(
        "val.s.model", "val.s.adjustment", "val.s.value", "Financing cashflows", "Event",
        "alvirio.s.ir.upvalue", "alvirio.s.ir.downvalue");

    private static readonly (string Regime, string Key, string Source, string Description)[] RepeatedChoices =
    [
        ("ALVIRIO", "alvirio.sp.cqs", "alvirio.item.cqs", "The credit quality step of block 1 (Item and classification)"),
        ("ICS", "ics.cr.class", "ics.asset.class", "The credit exposure class of block 1"),
        ("ICS", "ics.cr.rating", "ics.asset.rating", "The ICS rating category of block 1")
    ];

    /// <summary>
    /// Matching ignores case, so "regular rated bond/loan" is also a member.
    /// </summary>
    private static readonly HashSet<string> RatedTreatments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Regular rated bond/loan", "Internally assessed bond/loan", "Sovereign domestic-currency rated",
        "Senior STS securitisation", "Non-senior STS securitisation", "Resecuritisation rated",
        "Senior non-STS securitisation", "Non-senior non-STS securitisation"
    };

    /// <summary>
    /// Seven numbered rating categories plus Unrated, eight columns in all.
    /// </summary>
    private static readonly string[] IcsRatingColumns =
    [
        "RC1", "RC2", "RC3", "RC4", "RC5", "RC6", "RC7", "Unrated"
    ];

    /// <summary>
    /// Adds a sheet only if it exists and is not already listed. A repeated call keeps the sheet's
    /// first position, and a missing name is skipped silently.
    /// </summary>
    private void AddSheet(string name, List<IXLWorksheet> order)
    {
        if (_book.TryGetWorksheet(name, out var sheet) && !order.Contains(sheet))
            order.Add(sheet);
    }

    /// <summary>
    /// Null becomes empty. For example, " ics " becomes "ICS".
    /// </summary>
    private static string Normalise(string s) => (s ?? "").Trim().ToUpperInvariant();

    private static double NodeValue(string id, CalculationWorkpaper graph)
    {
        // The id's first character is skipped and the rest is a 1-based index, so "N3" reads
        // Nodes[2]. A non-numeric rest makes int.Parse throw.
        double? value = graph.Nodes[int.Parse(id.AsSpan(1), CultureInfo.InvariantCulture) - 1].NativeValue;
        if (!value.HasValue)
            throw new InvalidOperationException("Non-finite curve input.");
        return value.GetValueOrDefault();
    }

    /// <summary>
    /// Memoised on both label and value, so the same label with another value makes a separate
    /// input.
    /// </summary>
    private static string ConstantInput(
        string label,
        double value,
        string unit,
        string source,
        CalculationWorkpaper graph,
        Dictionary<(string, double), string> constants)
    {
        if (constants.TryGetValue((label, value), out var id))
            return id;
        // The assignment expression returns the new id, which is also stored for later calls.
        return constants[(label, value)] = graph.Input(label, value, unit, source);
    }

    /// <summary>
    /// Rejects non-finite tenors before the cache lookup, so NaN is never stored as a key. The
    /// cache keys on exact doubles, so 0.5 and 0.5000000001 get separate inputs.
    /// </summary>
    private static string TenorInput(double t, CalculationWorkpaper graph, Dictionary<double, string> timeInputs)
    {
        if (!double.IsFinite(t))
            throw new InvalidOperationException("Non-finite payment tenor.");
        if (timeInputs.TryGetValue(t, out var id))
            return id;
        // G17 writes the double so that it can be read back exactly, which keeps the labels of
        // distinct tenors distinct.
        return timeInputs[t] = graph.Input(
            $"Exact captured payment tenor {t:G17}",
            t,
            "years",
            "Shared exact-tenor lookup. A linked payment's time must equal this tenor. Selection of a different interpolation bracket requires a new model investigation.");
    }

    /// <summary>
    /// Compares the classification's asset id with this workbook's item id.
    /// </summary>
    private bool IsThisItem(IcsAssetClassificationInput x) => Same(x.AssetId, _id);

    private static string ValuationColumn(LiveCells x, int column) => x.Column(ValuationCashflows, column);

    /// <summary>
    /// Column 2 of the given row of the shift table.
    /// </summary>
    private static string ShiftCell(LiveCells x, int row) => x.Cell(ShiftTable, row, 2);

    /// <summary>
    /// Takes 75% of |s| and clamps it to [0.004, 0.015]. For s=0.01 the result is 0.0075; s=0.001
    /// gives 0.00075, raised to 0.004; s=-0.03 gives 0.0225, cut to 0.015.
    /// </summary>
    private static double UpShift(double s) => Math.Max(0.004, Math.Min(0.015, 0.75 * Math.Abs(s)));

    /// <summary>
    /// Has no clamp, unlike UpShift. The result is never positive; s=0.02 gives -0.015.
    /// </summary>
    private static double DownShift(double s) => -0.75 * Math.Abs(s);

    /// <summary>
    /// Turns "eur:Up" into "EUR level up". Text with no colon, or with more than one, comes back
    /// unchanged. Shift codes match case-sensitively, and unknown codes are kept as written.
    /// </summary>
    private static string ScenarioLabel(string scenario)
    {
        var parts = scenario.Split(':');
        if (parts.Length != 2)
            return scenario;
        var shift = parts[1] switch
        {
            "MR" => "mean reversion",
            "Up" => "level up",
            "Down" => "level down",
            _ => parts[1]
        };
        return parts[0].Trim().ToUpperInvariant() + " " + shift;
    }

    /// <summary>
    /// Sums column 9 of the derivative payments over the rows whose column 0 equals the scenario
    /// text.
    /// </summary>
    private static string IcsDerivativeSum(LiveCells x, string scenario) =>
        Join(x.Column(IcsDerivativePayments, 0), x.Column(IcsDerivativePayments, 9),
            (labels, values) => $"SUMIF({labels},\"{scenario}\",{values})");

    /// <summary>
    /// Only row 0 counts as plain.
    /// </summary>
    private static bool IsFirstRow(int r) => r == 0;

    /// <summary>
    /// Gives a range such as "first:last" for one column over work rows from and to.
    /// </summary>
    private static string WorkRange(LiveCells x, int from, int to, int column)
    {
        var first = W(x, from, column);
        // Skips the second lookup once the first has failed. Null from either end makes the whole
        // range null.
        var last = first == null ? null : W(x, to, column);
        return last == null ? null : first + ":" + last;
    }

    private static WorkColumn ValuesColumn(
        string header,
        ExplanationFormat format,
        double[] values,
        Func<LiveCells, int, string> formula,
        Func<int, double?> application = null,
        string unit = "")
    {
        // Row r reads values[r], so values must cover every row shown. A missing application
        // callback stays null rather than being wrapped.
        return new WorkColumn
        {
            Header = header,
            Format = format,
            Unit = unit,
            Plain = IsFirstRow,
            Formula = formula,
            Value = (r, _) => values[r],
            Application = application == null ? null : r => application(r)
        };
    }

    /// <summary>
    /// Drops the day, so 17 March becomes 1 March.
    /// </summary>
    private static DateTime MonthStart(DateTime d) => new DateTime(d.Year, d.Month, 1);

    /// <summary>
    /// Looks up the month in a five-column CPI block and returns the fifth column, with FALSE
    /// requiring an exact match. It returns null when the block is absent.
    /// </summary>
    private static string CpiLookup(LiveCells x, string month)
    {
        var table = x.Block(WorkCpi, 0, 4);
        if (table == null)
            return null;
        return $"VLOOKUP({month},{table},5,FALSE)";
    }

    /// <summary>
    /// Records compare by value, so equal requests can serve as dictionary keys.
    /// </summary>
    private sealed record CurveRequest(
        ItemReportSheet Page,
        int Row,
        string Scenario,
        string Currency,
        double Time,
        double NativeRate);

    /// <summary>
    /// Two keys are equal only when all six parts are equal.
    /// </summary>
    private sealed record ReportCurveKey(
        string Source,
        string Currency,
        string Type,
        string Scenario,
        string Bucket,
        string Set);

    private sealed record ReportCurveNode(double Time, double Rate, string Source);
}
