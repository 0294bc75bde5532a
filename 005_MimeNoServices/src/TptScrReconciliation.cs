/*
 * Checks and fills in the TPT SCR contribution fields (97–105b) of a converted workbook against
 * the asset and derivative results of a finished calculation. ReadContributions turns the
 * contribution sheet into lines of nullable weights and a NAV. Reconcile compares those weights,
 * scaled by the NAV, with the per-item losses from ModelAmounts. CalculateFields spreads the same
 * losses over the lines and divides by the NAV to give the fields. The workbook entry points then
 * replace the result sheets, stamp the workbook and save it in place. Every eleven-slot array is
 * indexed in the order of SubModules: the line weights, the model amounts, the totals and the
 * ModelBasis texts.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Reconciles the FinDatEx TPT "Capital Requirements" contributions (fields 97-105b) against the
/// calculation, and calculates those fields from it.  Each field is the loss to own funds of the
/// standard shock in one market risk sub-module:
///
/// <code>
///   97  Interest rate up          — base value less value on the Solvency II up curve
///   98  Interest rate down        — base value less value on the Solvency II down curve
///   99  Equity type 1             — charge of the asset (look-through for funds)
///   100 Equity type 2             — charge of the asset, with qualifying infrastructure (Art 168(4))
///   101 Property                  — charge of the asset
///   102 Spread — bonds and loans  — spread charge, CIC 1, 2, 4, 7, 8 (CIC 5, 6 excluded)
///   103 Spread — structured and securitisations  — CIC 5, 6
///   104 Spread — credit derivatives up  — loss from spread widening
///   105 Spread — credit derivatives down  — loss from spread narrowing
///   105a / 105b Currency up / down  — loss from a shock of every foreign currency
/// </code>
///
/// The amounts are positive losses, summed over the lines (no diversification between lines), in
/// reporting currency; field 11 is "Y" when no line with a market value is left unmodelled.
/// Reported and calculated totals are compared per sub-module, and each model item's lines per
/// sub-module; a difference is flagged when it exceeds both a share of the NAV and 10 % of the
/// larger amount.
/// </summary>
public static class TptScrReconciliation
{
    /// <summary>
    /// Sheet names read or written in the workbook; the result sheets are deleted and rebuilt on
    /// each run.
    /// </summary>
    public const string SheetContributions = "TPT SCR Contributions";
    public const string SheetCalculated = "TPT SCR Fields";
    public const string SheetReconciliation = "TPT SCR Reconciliation";
    public const string SheetByLine = "TPT SCR by Line";

    /// <summary>
    /// Status texts. Nil means both sides are near zero. "Not reported" means no line carries the
    /// field, so no comparison is made.
    /// </summary>
    public const string Agrees = "Agrees";
    public const string Review = "Review";
    public const string NotReported = "Not reported";
    public const string Nil = "Nil";

    /// <summary>
    /// The TPT field codes, in sub-module order, each with its key and name.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Key, string Name)> SubModules =
    [
        ("97", "scr_ir_up", "Interest rate up"),
        ("98", "scr_ir_down", "Interest rate down"),
        ("99", "scr_eq_type1", "Equity type 1"),
        ("100", "scr_eq_type2", "Equity type 2"),
        ("101", "scr_property", "Property"),
        ("102", "scr_spread_bonds", "Spread — bonds and loans"),
        ("103", "scr_spread_structured", "Spread — structured and securitisations"),
        ("104", "scr_spread_derivatives_up", "Spread — credit derivatives up"),
        ("105", "scr_spread_derivatives_down", "Spread — credit derivatives down"),
        ("105a", "scr_fx_up", "Currency up"),
        ("105b", "scr_fx_down", "Currency down"),
    ];

    /// <summary>
    /// Basis texts parallel to SubModules: Reconcile takes entry s for the row of sub-module s, so
    /// the order and count must match.
    /// </summary>
    private static readonly string[] ModelBasis =
    [
        "Base value less value on the Solvency II up curves (assets and derivatives)",
        "Base value less value on the Solvency II down curves (assets and derivatives)",
        "Equity type 1 charge of each asset (fund look-through) plus equity derivative stress loss",
        "Equity type 2 charge of each asset (fund look-through; with qualifying infrastructure, Art 168(4)) plus commodity derivative stress loss",
        "Property charge of each asset plus property derivative stress loss",
        "Spread charge of bonds, loans and funds (CIC 1, 2, 4, 7, 8; a fund's structured holdings excluded) plus bond-underlying derivative loss",
        "Spread charge of structured notes and securitisations (CIC 5, 6; and a fund's structured holdings)",
        "Credit derivative loss on spread widening",
        "Credit derivative loss on spread narrowing",
        "Loss when every foreign currency rises by the currency shock (foreign value × shock, sign reversed; a currency-linked note's delta × shock)",
        "Loss when every foreign currency falls by the currency shock (foreign value × shock; a currency-linked note's delta × shock)",
    ];

    /// <summary>
    /// Reads, reconciles and writes back in one pass on the same workbook. It saves over the file
    /// it opened and returns the result for the caller's log.
    /// </summary>
    public static TptScrReconciliationResult ReconcileWorkbook(string convertedWorkbookPath, RunModel run, CalculationPackage package)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        // The workbook is disposed when the method returns, after Save.
        using var workbook = new XLWorkbook(convertedWorkbookPath);
        var (lines, nav) = ReadContributions(workbook);
        var result = Reconcile(lines, nav, run, package);
        // Replaces any earlier reconciliation sheets even when nothing was reported, since
        // WriteSheets is called unconditionally here.
        WriteSheets(workbook, result);
        Licensing.LicenceStamp.Apply(workbook);
        workbook.Save();
        return result;
    }

    /// <summary>
    /// The SCR contribution lines of the contribution sheet, read by header, and the portfolio NAV
    /// from the last line that carries one.  A workbook with no contribution sheet yields no lines.
    /// </summary>
    public static (IReadOnlyList<TptScrContributionLine> Lines, double Nav) ReadContributions(XLWorkbook workbook)
    {
        // Without the contribution sheet the NAV is 0, which makes Reconcile and CalculateFields
        // fall back to the NAV derived from the calculation summary.
        if (!workbook.TryGetWorksheet(SheetContributions, out var sheet))
        {
            return ([], 0);
        }

        // Columns are found by header text, ignoring case and surrounding spaces, so their order
        // may vary. The header texts must be unique ignoring case, because ToDictionary throws on
        // a repeated key.
        var header = sheet.Row(1).CellsUsed()
            .ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        // Column 0 stands for a missing header, as worksheet columns start at 1.
        int Col(string name) => header.TryGetValue(name, out var c) ? c : 0;

        var nav = 0.0;
        var lines = new List<TptScrContributionLine>();
        // A sheet with only a header gives lastRow 1, so no lines are read.
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            // Each row with a non-zero NAV overwrites the previous one, so the last such row wins.
            if (Col("Portfolio NAV") > 0 && sheet.Cell(row, Col("Portfolio NAV")).TryGetValue<double>(out var cellNav) && cellNav != 0)
            {
                nav = cellNav;
            }

            // A reported weight is null when its column is missing, the cell is empty, the text is
            // not a number, or the number is infinite or NaN. Null therefore means "not reported",
            // which is distinct from a reported 0.
            Nullable<double> Weight((string Code, string Key, string Name) m)
            {
                var col = Col(m.Code);
                if (col == 0)
                {
                    return null;
                }

                var cell = sheet.Cell(row, col);
                return !cell.IsEmpty() && cell.TryGetValue<double>(out var v) && double.IsFinite(v)
                    ? v
                    : null;
            }

            // One weight per sub-module, in SubModules order, which is the index Reconcile and
            // CalculateFields use.
            var weights = SubModules.Select(Weight).ToArray();
            // Market value and exposure read as 0 when missing or not numeric; Shares and the
            // not-modelled test rely on these numbers.
            double Value(string name)
                => Col(name) is > 0 and var c && sheet.Cell(row, c).TryGetValue<double>(out var v) && double.IsFinite(v) ? v : 0d;
            // The source row falls back to the sheet row when there is no "Source row" column or
            // no integer in it.
            lines.Add(new TptScrContributionLine(
                Col("Source row") > 0 && sheet.Cell(row, Col("Source row")).TryGetValue<int>(out var sourceRow) ? sourceRow : row,
                Col("Item type") > 0 ? sheet.Cell(row, Col("Item type")).GetString() : string.Empty,
                Col("Model item") > 0 ? sheet.Cell(row, Col("Model item")).GetString() : string.Empty,
                Col("CIC") > 0 ? sheet.Cell(row, Col("CIC")).GetString() : string.Empty,
                Col("Instrument name") > 0 ? sheet.Cell(row, Col("Instrument name")).GetString() : string.Empty,
                weights) { Currency = Col("Quotation currency") > 0 ? sheet.Cell(row, Col("Quotation currency")).GetString().Trim() : string.Empty, MarketValue = Value("Market value"), MarketExposure = Value("Market exposure") });
        }

        return (lines, nav);
    }

    /// <summary>Pure comparison; needs no workbook. Exposed for tests.</summary>
    public static TptScrReconciliationResult Reconcile(IReadOnlyList<TptScrContributionLine> lines, double nav, RunModel run, CalculationPackage package)
    {
        var reportingCurrency = run.ReportingCurrency;
        // The report counts as reported when any line has at least one non-null weight.
        var reported = lines.Any(x => x.Weights.Any(w => w.HasValue));
        var calculated = package.Summary.SolvencyIiCalculated;
        // Without a NAV from the sheet, it is total assets less reinsurance recoverables,
        // derivative liabilities and financing liabilities. For example, 1,000 − 50 − 20 − 30
        // gives 900.
        if (Math.Abs(nav) < 1e-9)
        {
            nav = package.Summary.TotalAssets - package.Summary.ReinsuranceRecoverables - package.Summary.DerivativeLiabilities - package.Summary.FinancingLiabilities;
        }

        var reportedLines = lines.Count(x => x.Weights.Any(w => w.HasValue));
        // Both early results carry no rows and no differences; only the flags and the message tell
        // the two cases apart.
        if (!reported)
        {
            return new TptScrReconciliationResult(false, calculated, nav, reportingCurrency, 0, lines.Count, [], [],
                "The TPT report has no SCR contribution fields (97–105b are optional); nothing to reconcile.");
        }

        if (!calculated)
        {
            return new TptScrReconciliationResult(true, false, nav, reportingCurrency, reportedLines, lines.Count, [], [],
                "The TPT report has SCR contributions, but Solvency II is switched off, so they were not reconciled.");
        }

        // The same scalar call, with 0.25, appears in CalculateFields and Basis, so the shock
        // used, calculated and described is the same.
        var fxShock = SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25);
        var model = ModelAmounts(run, package, fxShock);

        // Lines are grouped by model item; an item listed on several lines is checked as one.
        var itemLines = lines.Where(x => !string.IsNullOrWhiteSpace(x.ModelId))
            .GroupBy(x => x.ModelId, StringComparer.OrdinalIgnoreCase).ToList();

        var rows = new List<TptScrReconciliationRow>();
        var differences = new List<TptScrLineDifference>();
        for (var s = 0; s < SubModules.Count; s++)
        {
            // Counts only lines whose weight for this sub-module is not null; a reported 0 counts.
            var reportedLinesForModule = lines.Count(x => x.Weights[s].HasValue);
            // Reported weights are fractions of the NAV. For example, a weight of 0.002 on a NAV
            // of 50,000,000 becomes a loss of 100,000.
            var tpt = lines.Sum(x => (x.Weights[s] ?? 0) * nav);
            // Sums over every calculated item, whether or not the report lists it, so items
            // missing from the report widen the difference.
            var modelTotal = model.Values.Sum(x => x[s]);
            // The portfolio check allows 0.1 % of the NAV, the figure printed on the
            // reconciliation sheet.
            var status = reportedLinesForModule == 0 ? NotReported : StatusOf(tpt, modelTotal, nav, 0.001);
            rows.Add(new TptScrReconciliationRow(SubModules[s].Name, reportedLinesForModule, tpt, modelTotal, modelTotal - tpt,
                Math.Abs(nav) > 1e-9 ? (modelTotal - tpt) / nav : 0, status, ModelBasis[s]));

            // A sub-module no line reports gets only its portfolio row, with no item checks.
            if (reportedLinesForModule == 0)
            {
                continue;
            }

            foreach (var item in itemLines)
            {
                var tptAmount = item.Sum(x => (x.Weights[s] ?? 0) * nav);
                // One model id cell may list several items separated by ';'. Their amounts are
                // summed, and an id missing from the calculation adds 0.
                var modelAmount = item.Key.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Sum(id => model.TryGetValue(id, out var amounts) ? amounts[s] : 0);
                // Item checks allow only 0.05 % of the NAV, tighter than the portfolio rows, so
                // more items than sub-modules can be flagged.
                var itemStatus = StatusOf(tptAmount, modelAmount, nav, 0.0005);
                if (itemStatus == Review)
                {
                    // Name and CIC come from the item's first line, and all its source rows are
                    // joined for display.
                    var first = item.First();
                    differences.Add(new TptScrLineDifference(item.Key, first.Name, first.Cic,
                        string.Join(", ", item.Select(x => x.SourceRow.ToString(CultureInfo.InvariantCulture))),
                        SubModules[s].Name, tptAmount, modelAmount, modelAmount - tptAmount, itemStatus));
                }
            }
        }

        // Sub-modules flagged for review, named in the summary.
        var flagged = rows.Where(x => x.Status == Review).Select(x => x.SubModule).ToList();
        var agreed = rows.Count(x => x.Status is Agrees or Review or Nil);
        var summary = flagged.Count == 0
            ? $"SCR contributions (TPT fields 97–105b, {reportedLines:N0} of {lines.Count:N0} lines): all {agreed} reported sub-modules agree with the calculation within tolerance."
            : $"SCR contributions (TPT fields 97–105b, {reportedLines:N0} of {lines.Count:N0} lines): {agreed - flagged.Count} of {agreed} reported sub-modules agree; review {string.Join(", ", flagged)} (see {SheetReconciliation}).";
        return new TptScrReconciliationResult(true, true, nav, reportingCurrency, reportedLines, lines.Count, rows,
            differences.OrderByDescending(x => Math.Abs(x.Difference)).Take(20000).ToList(), summary);
    }

    /// <summary>
    /// Agreement within the larger of navTolerance × NAV and 0.1 × the larger amount.  When both
    /// sides are zero the sub-module does not apply to the portfolio.
    /// </summary>
    internal static string StatusOf(double tpt, double model, double nav, double navTolerance)
    {
        // Both sides under 1e-9 in absolute value means the sub-module does not touch the
        // portfolio, so no tolerance applies.
        if (Math.Abs(tpt) < 1e-9 && Math.Abs(model) < 1e-9)
        {
            return Nil;
        }

        // For example, tpt 100, model 115, NAV 10,000 and navTolerance 0.001 give a tolerance of
        // max(10, 11.5) = 11.5. The difference of 15 is Review, while a model of 110 (tolerance
        // 11) would be Agrees.
        var tolerance = Math.Max(navTolerance * Math.Abs(nav), 0.1 * Math.Max(Math.Abs(tpt), Math.Abs(model)));
        return Math.Abs(model - tpt) <= tolerance ? Agrees : Review;
    }

    /// <summary>
    /// The model's sub-module amounts (losses, reporting currency) per model item, taken from the
    /// asset and derivative results of the calculation.  Keys are the item identifiers.
    /// </summary>
    internal static Dictionary<string, double[]> ModelAmounts(RunModel run, CalculationPackage package, double fxShock)
    {
        // A null reporting currency becomes empty, and then every non-blank currency counts as
        // foreign.
        var reporting = run.ReportingCurrency ?? string.Empty;
        // A blank currency is never foreign, and the comparison ignores case.
        bool Foreign(string ccy) => !string.IsNullOrWhiteSpace(ccy) && !ccy.Equals(reporting, StringComparison.OrdinalIgnoreCase);
        // Keeps the first input asset per id, ignoring case; it is used only for the CIC and the
        // currency-linked note checks.
        var assetsById = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var output = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in package.Assets)
        {
            // Slots follow SubModules: 0–1 rates, 2–3 equity, 4 property, 5–6 spread, 7–8 credit
            // derivatives, 9–10 currency. Assets leave 7 and 8 at 0.
            var v = new double[SubModules.Count];
            v[0] = a.BaseValue - a.InterestUpValue;                       // loss = value − value up
            v[1] = a.BaseValue - a.InterestDownValue;
            v[2] = a.EquityType1Scr;
            v[3] = a.EquityType2Scr;
            v[4] = a.PropertyScr;

            // A structured CIC (5, 6) charges its whole spread to field 103; a fund splits its
            // spread between 102 and 103 by its look-through holdings.
            if (assetsById.TryGetValue(a.Id, out var input) && StructuredCic(input.EffectiveCicCode))
            {
                // The structured test uses the input asset's effective CIC. A structured asset
                // therefore never reaches the look-through split, even if it has look-through
                // exposures.
                v[6] = a.SpreadScr;
            }
            else if (a.LookThroughExposures.Count > 0)
            {
                var structured = a.LookThroughExposures.Where(e => StructuredCic(e.CicCode)).Sum(e => e.SpreadScr);
                // The structured share is clamped between 0 and the fund's whole spread charge, so
                // field 102 never takes the opposite sign. For example, a SpreadScr of 100 with
                // 130 from structured holdings gives 100 to field 103 and 0 to field 102.
                v[6] = Math.Clamp(structured, Math.Min(0, a.SpreadScr), Math.Max(0, a.SpreadScr));
                v[5] = a.SpreadScr - v[6];
            }
            else
            {
                v[5] = a.SpreadScr;
            }

            // A fund's foreign value is that of its look-through positions in a foreign currency;
            // a plain asset's is its own value when its currency is foreign.
            var foreignValue = a.LookThroughExposures.Count > 0
                ? a.LookThroughExposures.Where(e => Foreign(e.Currency)).Sum(e => e.BaseValue)
                : Foreign(a.Currency) ? a.BaseValue : 0;
            // With a shock of 0.25 and a foreign value of 1,000,000, field 105a gets −250,000 and
            // field 105b +250,000. A rise of foreign currencies raises the value, so its loss is
            // negative.
            v[9] = -fxShock * foreignValue;
            v[10] = fxShock * foreignValue;

            // Needs both the structured optional fixed income flag and an "FX" underlying risk
            // type, compared ignoring case.
            if (assetsById.TryGetValue(a.Id, out var structuredReversal)
                && structuredReversal.IsStructuredOptionalFixedIncome
                && structuredReversal.StructuredUnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase))
            {
                // A currency-linked note adds its delta exposure × shock to both currency fields.
                var foreignExposure = Math.Abs(structuredReversal.StructuredUnderlyingDeltaExposureOverride ?? 0) * FxConverter.Rate(run, structuredReversal.Currency, run.ReportingCurrency ?? string.Empty);
                // The delta override is taken as absolute, with a missing override giving 0, and
                // converted from the note's currency into reporting currency. Both fields then
                // rise by shock × exposure; for example 0.25 × 400,000 adds 100,000 to each.
                v[9] += fxShock * foreignExposure;
                v[10] += fxShock * foreignExposure;
            }

            // Add sums into an existing array when the id is already present, so repeated package
            // entries for an id are merged.
            Add(output, a.Id, v);
        }

        foreach (var d in package.Derivatives)
        {
            var v = new double[SubModules.Count];
            v[0] = d.BaseValue - d.InterestUpValue;
            v[1] = d.BaseValue - d.InterestDownValue;
            // The stress flag routes the whole equity stress loss to field 100 when set, and to
            // field 99 otherwise; never to both.
            if (d.EquityStressIsType2)
            {
                v[3] = d.EquityStressLoss;
            }
            else
            {
                v[2] = d.EquityStressLoss;
            }

            v[4] = d.PropertyStressLoss;
            v[5] = d.UnderlyingSpreadWideningLoss;
            // Only derivatives fill the credit derivative fields 104 and 105.
            v[7] = d.CreditSpreadWideningLoss;
            v[8] = d.CreditSpreadTighteningLoss;
            // A derivative is sensitive to a currency shock on its foreign-currency exposures.
            var foreign = d.CurrencyExposures.Where(e => Foreign(e.Currency)).Sum(e => e.BaseCurrencyExposure);
            // Same sign convention as for assets: the foreign exposure × shock is a negative loss
            // on a currency rise and a positive one on a fall.
            v[9] = -fxShock * foreign;
            v[10] = fxShock * foreign;
            // A derivative sharing an id with an asset adds to that asset's amounts rather than
            // replacing them.
            Add(output, d.Id, v);
        }

        return output;
    }

    /// <summary>
    /// The first array stored for an id is kept and mutated in place by later calls, so callers
    /// must not reuse an array once they have added it.
    /// </summary>
    private static void Add(Dictionary<string, double[]> output, string id, double[] values)
    {
        // TryGetValue follows the dictionary's case-insensitive comparer, so ids that differ only
        // by case are merged.
        if (!output.TryGetValue(id, out var existing))
        {
            output[id] = values;
            return;
        }

        for (var i = 0; i < values.Length; i++)
        {
            existing[i] += values[i];
        }
    }

    /// <summary>
    /// A CIC of category 5 or 6 (structured notes and collateralised securities): the category is
    /// the third character after a two-letter code, else the first character.
    /// </summary>
    internal static bool StructuredCic(string cic)
    {
        // A null CIC becomes empty and returns false. Case and surrounding spaces do not matter.
        var normalised = (cic ?? string.Empty).Trim().ToUpperInvariant();
        // For example, "AB51" has two leading letters, so its third character '5' decides and it
        // is structured. "52" uses its first character '5', and "AB31" is not structured.
        char letter = normalised.Length >= 3 && char.IsLetter(normalised[0]) && char.IsLetter(normalised[1])
            ? normalised[2] : normalised.Length > 0 ? normalised[0] : '\0';
        return letter is '5' or '6';
    }

    /// <summary>
    /// Reads the contribution lines once and uses them for both the calculated fields and the
    /// reconciliation. It rewrites the converted workbook and can also write the fields into a TPT
    /// output file.
    /// </summary>
    public static TptScrCompletion CompleteWorkbook(string convertedWorkbookPath, RunModel run, CalculationPackage package, TptSourceLayout? source = null, string? tptOutputPath = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        TptScrFieldsResult fields;
        TptScrReconciliationResult reconciliation;
        using (var workbook = new XLWorkbook(convertedWorkbookPath))
        {
            var (lines, nav) = ReadContributions(workbook);
            fields = CalculateFields(lines, nav, run, package);
            reconciliation = Reconcile(lines, nav, run, package);
            // With nothing reported, stale reconciliation sheets from an earlier run are removed
            // rather than left in place.
            if (reconciliation.Reported)
            {
                WriteSheets(workbook, reconciliation);
            }
            else
            {
                foreach (var name in new[] { SheetReconciliation, SheetByLine })
                {
                    if (workbook.TryGetWorksheet(name, out var existing))
                    {
                        existing.Delete();
                    }
                }
            }

            // The fields sheet is written in every case, even when Solvency II is off, and then
            // shows the reason and blank fields.
            WriteFieldsSheet(workbook, fields, package);
            Licensing.LicenceStamp.Apply(workbook);
            workbook.Save();
        }

        // The TPT output is written only with a source layout, an output path, calculated fields
        // and at least one line.
        if (source is not null && !string.IsNullOrWhiteSpace(tptOutputPath) && fields.Calculated && fields.Lines.Count > 0)
        {
            // One weight set per source row; when several lines share a row, the first line's
            // weights are used.
            var weightsByRow = fields.Lines.GroupBy(x => x.SourceRow).ToDictionary(g => g.Key, g => g.First().Weights);
            var outputPath = TptWorkbookAdapter.WriteScrFields(source, weightsByRow, fields.Complete, tptOutputPath);
            // A record copy with the path returned by the adapter; the other values are unchanged.
            fields = fields with { OutputPath = outputPath };
        }

        return new TptScrCompletion(fields, reconciliation);
    }

    /// <summary>Pure calculation, no workbook (hermetic tests). Weights over the NAV, losses positive.</summary>
    public static TptScrFieldsResult CalculateFields(IReadOnlyList<TptScrContributionLine> lines, double nav, RunModel run, CalculationPackage package)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var currency = run.ReportingCurrency;
        // Same NAV fallback as in Reconcile, so both results scale by the same NAV for the same
        // input.
        if (Math.Abs(nav) < 1e-9)
        {
            nav = package.Summary.TotalAssets - package.Summary.ReinsuranceRecoverables - package.Summary.DerivativeLiabilities - package.Summary.FinancingLiabilities;
        }

        var basis = Basis(run, nav);

        // The Solvency II switch is checked before the NAV. Both early results give every line
        // all-null weights, keep its reported weights, and set zero totals and Complete to false.
        if (!package.Summary.SolvencyIiCalculated)
        {
            return new TptScrFieldsResult(false, basis, nav, currency, false,
                lines.Select(x => new TptScrFieldLine(x.SourceRow, x.ItemType, x.ModelId, x.Cic, x.Name,
                    new Nullable<double>[SubModules.Count], ToWeights(x), string.Empty)).ToList(),
                new double[SubModules.Count], [],
                "Solvency II is switched off: the SCR contribution fields (97–105b) were not calculated.", null);
        }

        // A derived NAV that is still zero stops the calculation, since every weight divides by
        // it.
        if (Math.Abs(nav) < 1e-9)
        {
            return new TptScrFieldsResult(false, basis, nav, currency, false,
                lines.Select(x => new TptScrFieldLine(x.SourceRow, x.ItemType, x.ModelId, x.Cic, x.Name,
                    new Nullable<double>[SubModules.Count], ToWeights(x), string.Empty)).ToList(),
                new double[SubModules.Count], [],
                "The portfolio's net asset value is zero: the SCR contribution fields (97–105b) cannot be expressed over it.", null);
        }

        var fxShock = SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25);
        var model = ModelAmounts(run, package, fxShock);
        // First derivative per id, ignoring case; used to tell which owned items are derivatives
        // for the currency split.
        var derivatives = package.Derivatives.GroupBy(d => d.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Each asset or derivative line owns the model items its model id lists (separated by ';').
        var amounts = lines.Select(_ => new double[SubModules.Count]).ToArray();
        var owners = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < lines.Count; row++)
        {
            // Only lines typed exactly "Asset" or "Derivative" own items, as the pattern match is
            // case-sensitive; other types get no share.
            if (lines[row].ItemType is "Asset" or "Derivative")
            {
                foreach (var member in lines[row].ModelId.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!owners.TryGetValue(member, out var rows))
                    {
                        owners[member] = rows = [];
                    }

                    // A row that lists the same id twice is counted once, so it does not take a
                    // double share.
                    if (!rows.Contains(row))
                    {
                        rows.Add(row);
                    }
                }
            }
        }

        var notes = new List<string>();
        var unmatchedModel = new List<string>();
        foreach (var (id, rowsOfItem) in owners)
        {
            // Ids the report names but the calculation lacks are noted, and their lines keep 0.
            if (!model.TryGetValue(id, out var amountsOfItem))
            {
                unmatchedModel.Add(id);
                continue;
            }

            // Shares are computed over the owning lines in row order, matching rowsOfItem.
            var shares = Shares(rowsOfItem.Select(r => lines[r]).ToList());
            for (var module = 0; module < SubModules.Count; module++)
            {
                // Currency slots of a derivative listed on several lines are left to the
                // per-currency pass below rather than split by share.
                if (module is 9 or 10 && rowsOfItem.Count > 1 && derivatives.TryGetValue(id, out var termination))
                {
                    // A derivative on several lines takes its currency fields per currency, below.
                    continue;
                }

                for (var r = 0; r < rowsOfItem.Count; r++)
                {
                    // For example, an item with 1,000 in field 97 on two lines with shares 0.75
                    // and 0.25 gives them 750 and 250.
                    amounts[rowsOfItem[r]][module] += amountsOfItem[module] * shares[r];
                }
            }

            // A derivative on several lines puts its foreign exposure, per currency, on the lines
            // quoted in that currency (on all its lines when none is).
            if (rowsOfItem.Count > 1 && derivatives.TryGetValue(id, out var derivative))
            {
                // Foreign exposures are grouped by currency, ignoring case; exposures in the
                // reporting currency or with no currency are left out.
                var foreign = derivative.CurrencyExposures.Where(e => !string.IsNullOrWhiteSpace(e.Currency)
                    && !e.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase)).GroupBy(e => e.Currency, StringComparer.OrdinalIgnoreCase);
                foreach (var exposure in foreign)
                {
                    var local = exposure.Sum(e => e.BaseCurrencyExposure);
                    // For example, with GBP reporting, a USD exposure of 400 and a shock of 0.25,
                    // the USD-quoted line gets −100 in field 105a and +100 in field 105b, and the
                    // EUR line gets none of it.
                    var claim = rowsOfItem.Where(r => lines[r].Currency.Equals(exposure.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (claim.Count == 0)
                    {
                        // When no line is quoted in the currency, the exposure is spread over all
                        // of the item's lines.
                        claim = rowsOfItem;
                    }

                    var carriers = Shares(claim.Select(r => lines[r]).ToList());
                    for (var r = 0; r < claim.Count; r++)
                    {
                        amounts[claim[r]][9] += -fxShock * local * carriers[r];
                        amounts[claim[r]][10] += fxShock * local * carriers[r];
                    }
                }
            }
        }

        // Calculated items with no owning line, such as rows added by hand, add to no field.
        var unmatched = model.Keys.Where(id => !owners.ContainsKey(id)).ToList();
        if (unmatched.Count > 0)
        {
            // At most five ids are named, followed by an ellipsis when more exist.
            notes.Add($"{unmatched.Count:N0} calculated item(s) carry no TPT line ({string.Join(", ", unmatched.Take(5))}{(unmatched.Count > 5 ? ", …" : string.Empty)}): items added to the converted workbook by hand are not in the report's fields.");
        }

        if (unmatchedModel.Count > 0)
        {
            notes.Add($"{unmatchedModel.Count:N0} item(s) of the report were not in the calculation ({string.Join(", ", unmatchedModel.Take(5))}{(unmatchedModel.Count > 5 ? ", …" : string.Empty)}); their lines have fields of 0.");
        }

        var calculatedLines = new List<TptScrFieldLine>();
        var totals = new double[SubModules.Count];
        var notModelled = 0;
        for (var r = 0; r < lines.Count; r++)
        {
            var line = lines[r];
            Nullable<double>[] weights;
            string note;
            switch (line.ItemType)
            {
                case "Asset":
                case "Derivative":
                    // Owning lines get weights as loss over NAV; the NAV is non-zero here because
                    // of the earlier return.
                    weights = amounts[r].Select(a => (Nullable<double>)(a / nav)).ToArray();
                    note = string.Empty;
                    break;
                case "Duplicate":
                    // A duplicated fund line gets explicit zeros rather than blanks, so it does
                    // not count as unmodelled.
                    weights = Enumerable.Repeat((Nullable<double>)0d, SubModules.Count).ToArray();
                    note = "Fund line duplicated by its embedded positions (field 95): 0.";
                    break;
                default:
                    weights = new Nullable<double>[SubModules.Count];
                    note = "Not modelled: no fields.";
                    // Only lines with a value above 1e-6 × max(1, |NAV|) count; for a NAV of
                    // 100,000,000 that is 100. Other types get blank fields either way.
                    if (Math.Abs(line.MarketValue) > 1e-6 * Math.Max(1, Math.Abs(nav)))
                    {
                        notModelled++;
                    }

                    break;
            }

            for (var column = 0; column < SubModules.Count; column++)
            {
                // Blank weights add nothing to the totals.
                totals[column] += weights[column] ?? 0;
            }

            calculatedLines.Add(new TptScrFieldLine(line.SourceRow, line.ItemType, line.ModelId, line.Cic, line.Name, weights, ToWeights(line), note));
        }

        if (notModelled > 0)
        {
            notes.Add($"{notModelled:N0} line(s) with a value were not modelled, so their fields are blank and field 11 (Complete SCR delivery) is N.");
        }

        // The spread figure adds fields 102 and 103, while the credit derivative figure takes the
        // larger of fields 104 and 105.
        var summary = $"SCR contribution fields 97–105b calculated for {calculatedLines.Count(x => x.ItemType is "Asset" or "Derivative" or "Duplicate"):N0} of {calculatedLines.Count:N0} lines " +
            $"({basis}); interest rate up {totals[0]:P2} / down {totals[1]:P2}, equity type 1 {totals[2]:P2} / type 2 {totals[3]:P2}, property {totals[4]:P2}, " +
            $"spread {totals[5] + totals[6]:P2}, credit derivatives {Math.Max(totals[7], totals[8]):P2}, currency up {totals[9]:P2} / down {totals[10]:P2} of the NAV, before diversification.";
        // Complete, which sets field 11, is true only when no valued line was left unmodelled.
        return new TptScrFieldsResult(true, basis, nav, currency, notModelled == 0, calculatedLines, totals, notes, summary, null);
    }

    /// <summary>Shares of an item that the report lists on several lines (by market exposure, else market value, else equally).</summary>
    private static double[] Shares(List<TptScrContributionLine> rows)
    {
        // A single line takes the whole item, whatever its values.
        if (rows.Count == 1)
        {
            return [1];
        }

        // Absolute values are used, so a short exposure counts by size. For example, exposures of
        // 300 and −100 give shares of 0.75 and 0.25.
        var exposure = rows.Select(r => Math.Abs(r.MarketExposure)).ToArray();
        if (exposure.Sum() > 1e-9)
        {
            return exposure.Select(x => x / exposure.Sum()).ToArray();
        }

        var value = rows.Select(r => Math.Abs(r.MarketValue)).ToArray();
        if (value.Sum() > 1e-9)
        {
            return value.Select(x => x / value.Sum()).ToArray();
        }

        // When exposure and value both sum to near zero, the lines share equally, so the shares
        // always add up to 1.
        return rows.Select(_ => 1d / rows.Count).ToArray();
    }

    private static string Basis(RunModel run, double nav)
    {
        // Any regime other than UK is described as the EU basis.
        var regime = run.Regime == Regime.UK ? "Solvency UK (PRA) basis" : "Solvency II EU basis";
        var symmetric = AlvirioEquityRisk.SymmetricAdjustment(run);
        var fxShock = SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25);
        // Formatting uses the invariant culture, so the text is the same on every machine.
        return $"standard formula, {regime}, valuation date {run.ValuationDate:yyyy-MM-dd}, symmetric adjustment {symmetric.ToString("0.##%", CultureInfo.InvariantCulture)}, " +
            $"currency shock {fxShock.ToString("0.##%", CultureInfo.InvariantCulture)} against {run.ReportingCurrency}; weights over the NAV {nav.ToString("N2", CultureInfo.InvariantCulture)} {run.ReportingCurrency}";
    }

    private static void WriteFieldsSheet(XLWorkbook workbook, TptScrFieldsResult result, CalculationPackage package)
    {
        // The sheet is deleted first so AddWorksheet finds its name free.
        if (workbook.TryGetWorksheet(SheetCalculated, out var existingCalculated))
        {
            existingCalculated.Delete();
        }

        var sheet = workbook.AddWorksheet(SheetCalculated);
        sheet.Cell(1, 1).Value = "TPT SCR contribution fields 97–105b, calculated";
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Value = result.Summary;
        sheet.Cell(3, 1).Value = "Each field is the line's loss under the Solvency II shock of the sub-module (value before less value after), as a weight over the NAV (100 % = 1); positive when the SCR increases; before diversification between lines and sub-modules (FinDatEx TPT V7).";
        // Notes take one row each from row 4, so the field 11 line and the table below move down
        // with their count.
        var row = 4;
        foreach (var note in result.Notes)
        {
            sheet.Cell(row++, 1).Value = note;
        }

        sheet.Cell(row, 1).Value = $"Field 11 (Complete SCR delivery): {(result.Complete ? "Y" : "N")}";
        row += 2;
        string[] lineKeys = ["Source row", "Item type", "Model item", "CIC", "Instrument name"];
        for (var i = 0; i < lineKeys.Length; i++)
        {
            sheet.Cell(row, i + 1).Value = lineKeys[i];
        }

        for (var i = 0; i < SubModules.Count; i++)
        {
            sheet.Cell(row, lineKeys.Length + i + 1).Value = SubModules[i].Code;
            // Headers show the field codes; each cell comment carries the sub-module name.
            sheet.Cell(row, lineKeys.Length + i + 1).CreateComment().AddText(SubModules[i].Name);
        }

        sheet.Cell(row, lineKeys.Length + SubModules.Count + 1).Value = "Note";
        var headerRow = row;
        var noteColumn = lineKeys.Length + SubModules.Count + 1;
        sheet.Range(headerRow, 1, headerRow, noteColumn).Style.Font.Bold = true;
        sheet.Range(headerRow, 1, headerRow, noteColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("D9EAF7");
        row++;
        var firstData = row;
        foreach (var line in result.Lines)
        {
            sheet.Cell(row, 1).Value = line.SourceRow;
            sheet.Cell(row, 2).Value = line.ItemType;
            sheet.Cell(row, 3).Value = line.ModelId;
            sheet.Cell(row, 4).Value = line.Cic;
            sheet.Cell(row, 5).Value = line.Name;
            for (var i = 0; i < SubModules.Count; i++)
            {
                // Blank weights leave the cell empty, keeping "no field" distinct from 0.
                if (line.Weights[i] is { } weight)
                {
                    sheet.Cell(row, lineKeys.Length + i + 1).Value = weight;
                }
            }

            sheet.Cell(row, noteColumn).Value = line.Note;
            row++;
        }

        // Two total rows: the summed weights, then the same totals × NAV in reporting currency.
        sheet.Cell(row, 1).Value = "Total (weight over the NAV)";
        sheet.Cell(row + 1, 1).Value = $"Total ({result.Currency})";
        for (var i = 0; i < SubModules.Count; i++)
        {
            sheet.Cell(row, lineKeys.Length + i + 1).Value = result.Totals[i];
            sheet.Cell(row + 1, lineKeys.Length + i + 1).Value = result.Totals[i] * result.Nav;
        }

        sheet.Range(row, 1, row + 1, noteColumn).Style.Font.Bold = true;
        // The percent format covers the data rows and the weight total row, and applies only when
        // there are lines.
        if (row > firstData)
        {
            sheet.Range(firstData, lineKeys.Length + 1, row, lineKeys.Length + SubModules.Count).Style.NumberFormat.Format = "0.0000%";
        }

        sheet.Range(row + 1, lineKeys.Length + 1, row + 1, lineKeys.Length + SubModules.Count).Style.NumberFormat.Format = "#,##0;[Red](#,##0);-";

        // The portfolio's market risk as the calculation aggregated it, after diversification.
        var summary = package.Summary;
        // The aggregated block starts one blank row below the currency total row.
        var aggregationRow = row + 3;
        sheet.Cell(aggregationRow, 1).Value = $"The portfolio's market risk in the calculation ({result.Currency}, after diversification within each sub-module and between them)";
        sheet.Cell(aggregationRow, 1).Style.Font.Bold = true;
        (string Name, double Scr)[] measures =
        [
            ("Interest rate", summary.InterestScr),
            ("Equity", summary.EquityScr),
            ("Property", summary.PropertyScr),
            ("Spread", summary.SpreadScr),
            ("Currency", summary.FxScr),
            ("Concentration", summary.ConcentrationScr),
            ("Market SCR", summary.MarketScr),
        ];
        for (var i = 0; i < measures.Length; i++)
        {
            sheet.Cell(aggregationRow + 1 + i, 1).Value = measures[i].Name;
            sheet.Cell(aggregationRow + 1 + i, 2).Value = measures[i].Scr;
            // Each measure is also shown over the NAV, or 0 when the NAV is near zero.
            sheet.Cell(aggregationRow + 1 + i, 3).Value = Math.Abs(result.Nav) > 1e-9 ? measures[i].Scr / result.Nav : 0;
        }

        sheet.Range(aggregationRow + 1, 2, aggregationRow + measures.Length, 2).Style.NumberFormat.Format = "#,##0";
        sheet.Range(aggregationRow + 1, 3, aggregationRow + measures.Length, 3).Style.NumberFormat.Format = "0.00%";
        // Freezing through the header row keeps the titles, notes and column headers in view.
        sheet.SheetView.FreezeRows(headerRow);
        if (row > firstData)
        {
            // The filter spans the header and data rows, leaving the totals outside it.
            sheet.Range(headerRow, 1, row - 1, noteColumn).SetAutoFilter();
        }

        sheet.Column(5).Width = 40;
        sheet.Column(noteColumn).Width = 50;
    }

    private static void WriteSheets(XLWorkbook workbook, TptScrReconciliationResult result)
    {
        // Both result sheets are removed first so AddWorksheet can reuse their names.
        foreach (var name in new[] { SheetReconciliation, SheetByLine })
        {
            if (workbook.TryGetWorksheet(name, out var existing))
            {
                existing.Delete();
            }
        }

        var sheet = workbook.AddWorksheet(SheetReconciliation);
        sheet.Cell(1, 1).Value = "TPT SCR contributions (fields 97–105b) against the calculation";
        sheet.Cell(2, 1).Value = result.Summary;
        // The tolerance printed here matches the 0.1 % of NAV used for the portfolio rows in
        // Reconcile.
        sheet.Cell(3, 1).Value = $"Portfolio NAV {result.Nav:N2} {result.Currency}; amounts in {result.Currency}, loss positive, before diversification. Agrees: difference within the larger of 0.1 % of NAV and 10 % of the larger amount.";
        string[] keys =
        [
            "Sub-module", "TPT field", "Lines reported", "TPT amount", "Application amount",
            "Difference", "Difference / NAV", "Status", "Application basis",
        ];
        for (var i = 0; i < keys.Length; i++)
        {
            sheet.Cell(5, i + 1).Value = keys[i];
        }

        var firstData = 6;
        for (var i = 0; i < result.Portfolio.Count; i++)
        {
            var row = result.Portfolio[i];
            var rowNumber = firstData + i;
            sheet.Cell(rowNumber, 1).Value = row.SubModule;
            // The TPT field code is taken by position, which holds because Reconcile adds one
            // portfolio row per sub-module in SubModules order.
            sheet.Cell(rowNumber, 2).Value = SubModules[i].Code;
            sheet.Cell(rowNumber, 3).Value = row.ReportedLines;
            sheet.Cell(rowNumber, 4).Value = row.TptAmount;
            sheet.Cell(rowNumber, 5).Value = row.ModelAmount;
            sheet.Cell(rowNumber, 6).Value = row.Difference;
            sheet.Cell(rowNumber, 7).Value = row.DifferenceShareOfNav;
            sheet.Cell(rowNumber, 8).Value = row.Status;
            sheet.Cell(rowNumber, 9).Value = row.ModelBasis;
            if (row.Status == Review)
            {
                sheet.Range(rowNumber, 1, rowNumber, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("FDE9D9");
            }
        }

        // Math.Max keeps the range at least one row when there are no portfolio rows.
        sheet.Range(firstData, 4, Math.Max(firstData, firstData + result.Portfolio.Count - 1), 6).Style.NumberFormat.Format = "#,##0;[Red](#,##0);-";
        sheet.Range(firstData, 7, Math.Max(firstData, firstData + result.Portfolio.Count - 1), 7).Style.NumberFormat.Format = "0.00%";
        sheet.Range(5, 1, 5, keys.Length).Style.Font.Bold = true;
        sheet.Range(5, 1, 5, keys.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("D9EAF7");
        sheet.Cell(1, 1).Style.Font.Bold = true;
        // Widths are fitted over the header and data rows, between 8 and 70.
        sheet.Columns(1, keys.Length).AdjustToContents(5, Math.Max(5, firstData + result.Portfolio.Count), 8, 70);

        var itemSheet = workbook.AddWorksheet(SheetByLine);
        string[] itemKeys =
        [
            "Model item", "Instrument name", "CIC", "Source rows", "Sub-module",
            "TPT amount", "Application amount", "Difference", "Status",
        ];
        for (var i = 0; i < itemKeys.Length; i++)
        {
            itemSheet.Cell(1, i + 1).Value = itemKeys[i];
        }

        var itemRow = 2;
        // These are only the items flagged for review, largest difference first.
        foreach (var line in result.Lines)
        {
            itemSheet.Cell(itemRow, 1).Value = line.ModelId;
            itemSheet.Cell(itemRow, 2).Value = line.Name;
            itemSheet.Cell(itemRow, 3).Value = line.Cic;
            itemSheet.Cell(itemRow, 4).Value = line.SourceRows;
            itemSheet.Cell(itemRow, 5).Value = line.SubModule;
            itemSheet.Cell(itemRow, 6).Value = line.TptAmount;
            itemSheet.Cell(itemRow, 7).Value = line.ModelAmount;
            itemSheet.Cell(itemRow, 8).Value = line.Difference;
            itemSheet.Cell(itemRow, 9).Value = line.Status;
            itemRow++;
        }

        // With no differences, the table holds only this message below the header.
        if (result.Lines.Count == 0)
        {
            itemSheet.Cell(2, 1).Value = "No item differs beyond the larger of 0.05 % of NAV and 10 % of the larger amount.";
        }

        itemSheet.Range(2, 6, Math.Max(2, itemRow - 1), 8).Style.NumberFormat.Format = "#,##0;[Red](#,##0);-";
        itemSheet.Range(1, 1, 1, itemKeys.Length).Style.Font.Bold = true;
        itemSheet.Range(1, 1, 1, itemKeys.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("D9EAF7");
        itemSheet.SheetView.FreezeRows(1);
        if (itemRow > 2)
        {
            itemSheet.Range(1, 1, itemRow - 1, itemKeys.Length).SetAutoFilter();
        }

        // Widths are fitted over at most the first 200 rows, between 8 and 55.
        itemSheet.Columns(1, itemKeys.Length).AdjustToContents(1, Math.Min(itemRow, 200), 8, 55);
    }

    /// <summary>
    /// Returns a new array of the reported weights, which CalculateFields keeps beside the
    /// calculated weights on each field line.
    /// </summary>
    internal static Nullable<double>[] ToWeights(TptScrContributionLine x)
    {
        return x.Weights.ToArray();
    }
}
