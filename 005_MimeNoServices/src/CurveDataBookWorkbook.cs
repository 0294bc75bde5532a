using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Models;

using System.IO;
using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// The one curve data workbook of the whole solution: the Curve builder's market data for every regime.
/// <c>MarketCurves</c> holds every market curve (its rates across the shared tenor columns <c>1Y, 2Y, …</c>) once;
/// <c>ALVIRIO_Market</c> names, per Solvency II data set and currency, the curve its zeros come from and the credit risk
/// adjustment taken off; <c>ICS_Market</c> does the same per ICS currency. Each regime has its own sheets (the
/// Solvency II and ICS sheets carry an <c>ALVIRIO_</c> or <c>ICS_</c> prefix, the other regimes' sheets none);
/// <c>Manifest</c> is the workbook's identity; <c>StartHere</c> and <c>FieldGuide</c> are for a human.
/// </summary>
/// <remarks>
/// The workbook is written pre-filled with the installation's data; the user enters the day's rates and loads the
/// workbook back. The valuation date is the Manifest's <c>ValuationDate</c>.
/// </remarks>
public static class CurveDataBookWorkbook
{
    public const string StartHereSheet = "StartHere";
    public const string ManifestSheet = "Manifest";
    public const string MarketCurvesSheet = "MarketCurves";
    public const string FieldGuideSheet = "FieldGuide";
    /// <summary>The prefix of the Solvency II regime's sheets.</summary>
    public const string SolvencyIiPrefix = "ALVIRIO_";
    /// <summary>The prefix of the ICS regime's sheets.</summary>
    public const string IcsPrefix = "ICS_";
    public const string SolvencyIiMarketSheet = "ALVIRIO_Market";
    public const string IcsMarketSheet = "ICS_Market";
    private static readonly string[] SharedTables = ["CurveHistory", "SpreadTables", "Weights", "ShockTables"];
    private static readonly string[] RegimeSheets = ["Bermuda", "LICAT", "MCT", "NAIC", "CROSS", "LAGIC", "HKRBC", "SGRBC", "SST", "SAM"];
    private static readonly string[] SolvencyIiSheets =
    [
        "CurrencyParameters", "ConvergenceParameters", "LlfrComponents", "InterestRateShocks",
        "CountryParameters", "ReferencePortfolio", "PortfolioMix", "GovRates", "CorpRates", "LTAS", "Cashflows"
    ];
    private static readonly string[] IcsSheets =
    [
        "Currencies", "IRProcess", "Spreads", "RepresentativeWeights", "TopCaps", "Portfolios", "Assets",
        "AssetCashflows", "LiabilityCashflows", "FX", "PortfolioHistory", "Sensitivities", "MiddleTails",
        "RealRateHistory", "MarketQuotes", "MarketCashflows", "InvestmentTypes"
    ];
    private const string TenorColumns = "1Y, 2Y, …";

    /// <summary>
    /// One colour for the workbook's own structure (the guide pages and the sheet list notes): a fixed,
    /// settings-agnostic neutral, so the workbook reads the same wherever it is opened.
    /// </summary>
    private static readonly XLColor GuideColour = XLColor.NoColor;
    /// <summary>
    /// One colour for the market-data sheets shared by the regimes (<c>MarketCurves</c>, <c>CurveHistory</c>): a
    /// fixed, settings-agnostic neutral.
    /// </summary>
    private static readonly XLColor SharedColour = XLColor.NoColor;
    private static readonly XLColor GuideBand = XLColor.FromHtml("#404040");
    private static readonly XLColor SectionBand = XLColor.FromHtml("#595959");
    private static readonly XLColor SolvencyIiColour = XLColor.FromHtml("#1F4E78");
    private static readonly XLColor IcsColour = XLColor.FromHtml("#4B2A6E");
    // The tab colour of a regulatory regime's sheet (grey when the palette has none).
    private static XLColor RegimeTab(string sheet) =>
        XLColor.FromHtml(RegimePalette.Find(sheet)?.Primary ?? "#7F7F7F");

    /// <summary>The legend of the shading on the guide page and the workbook's own note.</summary>
    internal const string MarketDataLegend =
        "Rose cells with crimson text are market data: the rates to update for each valuation date (the curves of MarketCurves and CurveHistory and the market rates of the other sheets).";

    /// <summary>The market-data columns painted on a built workbook, as (sheet, header row, shaded headers).</summary>
    internal static readonly IReadOnlyList<(string Sheet, int HeaderRow, string[] Headers)> MarketData =
    [
        ("MarketCurves", 4, [TenorColumns]),
        ("CurveHistory", 4, [TenorColumns]),
        ("ALVIRIO_GovRates", 5, [TenorColumns]),
        ("ALVIRIO_CorpRates", 5, ["Yield"]),
        ("ICS_MarketQuotes", 4, ["RateDecimal", "Price"]),
        ("ICS_FX", 4, ["ToReporting"]),
        ("LICAT", 4, ["Rate90Day"]),
        ("SAM", 4, ["ZaroniaRate", "Sadr1tRate", "Rate3M", "Rate6M", "Rate9M", "Rate12M"]),
    ];

    /// <summary>Writes the book to <paramref name="path"/>; <paramref name="blankRates"/> leaves every rate cell empty.</summary>
    public static void Write(string path, CurveDataBook book, bool blankRates = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(book);
        using var workbook = Build(book, blankRates);
        workbook.SaveAs(path);
    }

    /// <summary>Writes the example workbook into <paramref name="folder"/> and returns its path.</summary>
    public static string WriteExample(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "SCR_CurveData_Example.xlsx");
        Write(path, CurveDataBookDemo.Create(), blankRates: false);
        return path;
    }

    internal static XLWorkbook Build(CurveDataBook book, bool blankRates)
    {
        ArgumentNullException.ThrowIfNull(book);
        // The caller owns the returned workbook and must dispose it. On success the using block
        // disposes only the intermediate regulatory workbook.
        var workbook = new XLWorkbook();
        // the rows of the field guide
        var fields = new List<object[]>();
        var regimes = book.Regimes;

        var start = workbook.AddWorksheet(StartHereSheet);
        WriteManifest(workbook, book, regimes, blankRates);

        // MarketCurves first: the regime sheets name its curves
        WriteMarketCurves(workbook, book, blankRates, fields);
        // the shared regulatory tables; <c>CurveHistory</c> is blanked on a blank-rates workbook: its rates are market data
        var regulatory = book.RegulatoryData(CurveBuildRegime.Cross);
        // On a blank-rates workbook the curve history is emptied before the shared tables are
        // built from it. Its rates are market data, like those of MarketCurves.
        if (blankRates)
            regulatory.CurveHistory = [];
        using (var regulatoryBuilt = RegulatoryCurveDataWorkbook.Build(regulatory))
        {
            // A shared table is included only when the sheet guide marks it as needed by at least
            // one of the workbook's regimes.
            foreach (var shared in SharedTables.Where(name => Needed(name, regimes)))
            {
                Copy(regulatoryBuilt, shared, workbook, shared, SharedLabel(shared, regimes), SharedColour);
                fields.AddRange(GuideRows(regulatoryBuilt, shared, shared));
            }

            // the Solvency II sheets when that regime is in the workbook (the ALVIRIO_ prefix is the regime's sheets')
            var solvencyIi = book.SolvencyIi;
            if (solvencyIi is not null && regimes.Contains(CurveBuildRegime.SolvencyII))
            {
                // A Solvency II copy with its market curves stripped: the regime's builder writes
                // none of its own market curve sheets, so its zeros come only from MarketCurves
                // through ALVIRIO_Market.
                var copy = solvencyIi.WithMarketCurves("\0", "\0", Array.Empty<MarketCurvePoint>());
                copy.MarketCurves = [];
                copy.LlfrMarketInputs = [];
                using var built = AlvirioCurveDataWorkbook.Build(copy);
                Copy(built, "Runs", workbook, "ALVIRIO_Runs", "Solvency II only", SolvencyIiColour);
                fields.AddRange(HeaderRows(workbook.Worksheet("ALVIRIO_Runs"), 5));
                WriteSolvencyIiMarket(workbook, book, fields);
                foreach (var sheet in SolvencyIiSheets)
                {
                    // copied if the built workbook has the sheet
                    if (Copy(built, sheet, workbook, SolvencyIiPrefix + sheet, "Solvency II only", SolvencyIiColour))
                        fields.AddRange(HeaderRows(workbook.Worksheet(SolvencyIiPrefix + sheet), 5));
                }
            }
            // the ICS sheets when that regime is in the workbook (the ICS_ prefix is the regime's sheets', as the ALVIRIO_ prefix is Solvency II's)
            var ics = book.Ics;
            if (ics is not null && regimes.Contains(CurveBuildRegime.Ics))
            {
                var copy = ics.Copy();
                // the currencies' market curve links own these rows (ICS_Market, below): the rows sheet would shadow them at read time.
                var linked = book.IcsMarket.Where(link => !string.IsNullOrWhiteSpace(link.MarketCurveId))
                                           .Select(link => link.Currency.Trim().ToUpperInvariant())
                                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Drops the ICS market rows of every currency that ICS_Market links to a curve,
                // matching the trimmed currency case-insensitively, so the linked curve is the
                // only source of that currency's quotes once the workbook is read back.
                copy.Tables["market"] = [.. copy.Rows("market").Where(row => !linked.Contains(row.S("currency", "").Trim()))];
                using var built = IcsCurveDataWorkbook.Build(copy);
                foreach (var sheet in new[] { "Run", "Policies" })
                    if (Copy(built, sheet, workbook, IcsPrefix + sheet, "ICS only", IcsColour))
                        fields.Add([IcsPrefix + sheet, "Key, Value", "text", "Yes", $"The run controls ({sheet}): one key per row"]);
                WriteIcsMarket(workbook, book, fields);
                // The built ICS workbook's field guide is read once for all sheets. Each guide row
                // it holds has four columns: sheet, header, type and description. Required is set
                // empty and the sheet name is prefixed.
                var guides = GuideRows(built, null, null).ToList();
                foreach (var sheet in IcsSheets)
                    if (Copy(built, sheet, workbook, IcsPrefix + sheet, "ICS only", IcsColour))
                        fields.AddRange(guides.Where(row => string.Equals(row[0] as string, sheet, StringComparison.OrdinalIgnoreCase))
                                              .Select(row => (object[])[IcsPrefix + sheet, row[1], row[2], string.Empty, row[3]]));
            }

            // each regulatory sheet when its regime is being curved (labelled with the regime)
            foreach (var (regime, sheet) in CurveBuildInputs.RegulatoryRegimes.Zip(RegimeSheets))
                if (regimes.Contains(regime))
                {
                    Copy(regulatoryBuilt, sheet, workbook, sheet, $"{CurveBuildWorkflow.RegimeTitle(regime)} only", RegimeTab(sheet));
                    fields.AddRange(GuideRows(regulatoryBuilt, sheet, sheet));
                }
            IcsCurveDataWorkbook.AppendTable(workbook, FieldGuideSheet, "Field-level guide", "The columns of every sheet of this workbook.",
                ["Sheet", "Column", "Type", "Required", "Description"], [.. fields]).TabColor = GuideColour;

            // Painting runs after every sheet has been copied, because MarketData names sheets
            // that are written above, such as ALVIRIO_GovRates and ICS_FX.
            MarkMarketData(workbook);
            // The start page is filled last, because its sheet list shows only the sheets that
            // exist in the finished workbook. It was added first only so that it becomes the first
            // tab.
            WriteStartHere(start, workbook, book, regimes, blankRates);
            return workbook;
        }
    }

    /// <summary>
    /// Paints the market-data cells rose (<see cref="CurveDataWorkbooks.PaintMarket"/>) on the sheets of
    /// <see cref="MarketData"/>: in each column whose header is one of the sheet's market headers (any tenor header for
    /// the tenor columns), every cell from below the header row down to the sheet's last filled row. A sheet without data
    /// rows is skipped. Returns the number of cells painted.
    /// </summary>
    internal static int MarkMarketData(XLWorkbook workbook)
    {
        var painted = 0;
        foreach (var (sheet, headerRow, marketHeaders) in MarketData)
        {
            if (!workbook.TryGetWorksheet(sheet, out var ws))
                continue;
            // Header cells holding only whitespace are ignored. A sheet with no real headers is
            // skipped, like a missing sheet.
            var header = ws.Row(headerRow).CellsUsed().Where(c => c.GetString().Trim().Length > 0).ToList();
            if (header.Count == 0)
                continue;
            var lastColumn = header.Max(c => c.Address.ColumnNumber);
            var lastRow = headerRow;
            // A data row is counted while any cell from column 1 to the last header column is
            // filled. The first fully empty row ends the table, so rows below a gap are not
            // painted.
            while (Enumerable.Range(1, lastColumn).Any(c => !ws.Cell(lastRow + 1, c).IsEmpty()))
                lastRow++;
            if (lastRow == headerRow)
                continue;   // no data rows
            foreach (var cell in header)
            {
                var text = cell.GetString().Trim();
                // The tenor entry accepts any header that parses as a tenor, such as 4Y or 0.25Y,
                // so tenor columns a user adds are painted too.
                if (!marketHeaders.Any(x => x == TenorColumns ? CurveGrid.TryTenor(text, out _) : x.Equals(text, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var column = cell.Address.ColumnNumber;
                CurveDataWorkbooks.PaintMarket(ws.Range(headerRow + 1, column, lastRow, column));
                // Counts the cells of this column's painted range: for a header in row 4 with data
                // to row 9, that is 5 cells.
                painted += lastRow - headerRow;
            }
        }
        return painted;
    }

    /// <summary>Whether the sheet is what the workflow guide says the regimes need.</summary>
    private static bool Needed(string sheet, IReadOnlyList<CurveBuildRegime> regimes)
    {
        var row = CurveBuildWorkflow.SheetGuide.FirstOrDefault(r => r.Sheet == sheet);
        return row is not null && regimes.Any(r => row.For(r).Length > 0);
    }

    private static string SharedLabel(string sheet, IReadOnlyList<CurveBuildRegime> regimes)
    {
        var row = CurveBuildWorkflow.SheetGuide.FirstOrDefault(r => r.Sheet == sheet);
        var labels = row is null ? new List<string>() : regimes.Where(r => row.For(r).Length > 0)
                                                               .Select(CurveSources.RegimeLabel).ToList();
        return labels.Count == 0 ? "Shared market data" : "Shared market data, used by " + string.Join(", ", labels);
    }

    /// <summary>Copies a sheet, labelling it (the label goes before the text of cell A1) and colouring its tab.</summary>
    private static bool Copy(XLWorkbook from, string name, XLWorkbook to, string newName, string label, XLColor tab)
    {
        if (!from.TryGetWorksheet(name, out var source))
            return false;
        var sheet = source.CopyTo(to, newName);
        var description = sheet.Cell(1, 1).GetString();
        // An empty A1 takes the label alone. Otherwise the label is put before the sheet's
        // existing description with a dash.
        sheet.Cell(1, 1).Value = description.Length == 0 ? label : $"{label} — {description}";
        sheet.TabColor = tab;
        return true;
    }

    /// <summary>The field guide rows of a built sheet, under <paramref name="newName"/> for the copied sheets.</summary>
    private static IEnumerable<object[]> GuideRows(XLWorkbook from, string? sheet, string? newName)
    {
        if (!from.TryGetWorksheet(FieldGuideSheet, out var guide))
            yield break;
        var header = CurveDataWorkbooks.HeaderRow(guide, "Sheet");
        var headers = CurveDataWorkbooks.Headers(guide, header);
        foreach (var row in CurveDataWorkbooks.DataRows(guide, header))
        {
            var name = CurveDataWorkbooks.Text(row, headers, "Sheet", "");
            if (name.Length == 0 || (sheet is not null && !name.Equals(sheet, StringComparison.OrdinalIgnoreCase)))
                continue;
            // a guide without a <c>Required</c> column gives four columns
            yield return headers.ContainsKey("Required")
                ? [newName ?? name, CurveDataWorkbooks.Text(row, headers, "Header", ""), CurveDataWorkbooks.Text(row, headers, "Type", ""),
                   CurveDataWorkbooks.Text(row, headers, "Required", ""), CurveDataWorkbooks.Text(row, headers, "Description", "")]
                : [newName ?? name, CurveDataWorkbooks.Text(row, headers, "Header", ""), CurveDataWorkbooks.Text(row, headers, "Type", ""),
                   CurveDataWorkbooks.Text(row, headers, "Description", "")];
        }
    }

    /// <summary>A minimal column guide from a sheet's headers (used where the regime's builder did not ship one).</summary>
    private static IEnumerable<object[]> HeaderRows(IXLWorksheet ws, int headerRow) =>
        ws.Row(headerRow).CellsUsed().Select(c => c.GetString().Trim()).Where(t => t.Length > 0)
          .Select(t => (object[])[ws.Name, t, string.Empty, string.Empty, string.Empty]);

    private static void WriteManifest(XLWorkbook workbook, CurveDataBook book, IReadOnlyList<CurveBuildRegime> regimes, bool blankRates)
    {
        IcsCurveDataWorkbook.AppendTable(workbook, ManifestSheet, "Workbook identity", "SchemaVersion identifies the layout; ValuationDate is compared with the run's; Regimes lists the regimes this workbook has sheets for.",
            ["Key", "Value"],
            [
                ["SchemaVersion", "SCR-CURVEDATA-1.0"],
                ["Name", book.Name],
                ["Mode", book.Mode],
                ["ValuationDate", book.ValuationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty],
                ["Regimes", string.Join(", ", regimes.Select(CurveSources.RegimeLabel))],
                ["MarketRates", blankRates ? "Blank: enter the rates of MarketCurves (and CurveHistory)" : "Entered"],
                ["HeaderRow", "4 (the ALVIRIO_ sheets: 5)"],
                ["RateUnits", "Decimal (0.045 = 4.5%); columns ending Bps are basis points"],
            ]).TabColor = GuideColour;
    }

    /// <summary>The currency of the first market link or regime curve that names this curve (or empty).</summary>
    private static string WaitingCurrency(CurveDataBook book, string id)
    {
        // Matches the trimmed id case-insensitively. A null id compares as empty.
        bool Is(string? x) => string.Equals((x ?? string.Empty).Trim(), id, StringComparison.OrdinalIgnoreCase);
        // The first match wins, in this order: Solvency II links, then ICS links, then the regime
        // curves. An id with no match gives an empty currency.
        return book.SolvencyIiMarket.FirstOrDefault(l => Is(l.MarketCurveId))?.Currency
            ?? book.IcsMarket.FirstOrDefault(l => Is(l.MarketCurveId))?.Currency
            ?? book.Shared.Bermuda.FirstOrDefault(b => Is(b.MarketCurveId) || Is(b.GovernmentCurveId))?.Currency
            ?? book.Shared.Mct.FirstOrDefault(b => Is(b.GovernmentCurveId) || Is(b.SpreadCurveId))?.Currency
            ?? book.Shared.Naic.FirstOrDefault(b => Is(b.TreasuryCurveId))?.Currency
            ?? book.Shared.Lagic.FirstOrDefault(b => Is(b.GovernmentCurveId) || Is(b.SpreadCurveId))?.Currency
            ?? book.Shared.HkRbc.FirstOrDefault(b => Is(b.ReferenceCurveId))?.Currency
            ?? book.Shared.SgRbc.FirstOrDefault(b => Is(b.GovernmentCurveId))?.Currency
            ?? book.Shared.Sst.FirstOrDefault(b => Is(b.MarketCurveId))?.Currency
            ?? book.Shared.Sam.FirstOrDefault(b => Is(b.NominalCurveId) || Is(b.RealCurveId))?.Currency
            ?? book.Shared.Licat.FirstOrDefault(b => Is(b.GovernmentCurveId) || Is(b.SpreadCurveId))?.Currency
            ?? string.Empty;
    }

    /// <summary>
    /// The market curves of the installation, one row per curve over the shared tenor grid (the union of the curves'
    /// own maturities). A curve id in <c>Shared.CurvesWithoutRates</c> that has no quotes is a curve waiting for data:
    /// a row with its currency and a note and none of the tenor columns' values. The regime sheets name the curve they
    /// use in a curve id column.
    /// </summary>
    private static void WriteMarketCurves(XLWorkbook workbook, CurveDataBook book, bool blankRates, List<object[]> fields)
    {
        // which regimes use each curve (the UsedBy column)
        var users = book.CurveUsers();
        var shared = book.Shared;
        // the shared tenor grid: the union of the curves' own maturities
        var tenors = CurveGrid.Tenors(shared.MarketCurves.Select(q => q.MaturityYears));
        // When no curve has quotes, the sheet starts on the standard 1Y to 30Y grid so a blank
        // workbook still has tenor columns.
        if (tenors.Count == 0)
            tenors = [1, 2, 3, 5, 7, 10, 15, 20, 25, 30];   // the standard grid 1Y..30Y: a blank shared sheet starts on it
        var rows = new List<object[]>();
        foreach (var group in shared.MarketCurves.GroupBy(q => q.CurveId.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var first = group.First();
            var values = blankRates
                ? new object[tenors.Count]   // nulls: empty rate cells
                : CurveGrid.Values(tenors, group.Select(q => (q.MaturityYears, q.Rate)));
            rows.Add([group.Key, Describe(group.Key), first.Currency, first.Instrument, first.QuoteType, first.Source, .. values]);
        }
        // the curves waiting for data: rows with the terms and the source, no rates
        string Describe(string id) => !users.TryGetValue(id, out var u) || u.Count == 0 ? "(not used)" : string.Join(", ", u);
        // A curve waiting for data is listed once, and only when it is non-blank and has no
        // quotes. A curve with quotes already has a row from the loop above.
        foreach (var id in shared.CurvesWithoutRates.Select(x => x.Trim()).Where(x => x.Length > 0 && shared.Curve(x).Count == 0).Distinct(StringComparer.OrdinalIgnoreCase))
            rows.Add([id, Describe(id), WaitingCurrency(book, id), null, null, "Waiting for data: enter the rates across the tenor columns", .. new object[tenors.Count]]);
        var headers = new List<string> { "CurveId", "UsedBy", "Currency", "Instrument", "QuoteType", "Source" };
        headers.AddRange(tenors.Select(CurveGrid.Header));
        var sheet = IcsCurveDataWorkbook.AppendTable(workbook, MarketCurvesSheet, "Shared market data — every market curve, entered once",
            "One curve per row, its rates across the tenor columns (decimals: 0.045 = 4.5%). The regime sheets name the curves they use by CurveId; UsedBy (filled when the workbook is written) shows which regimes use each curve. QuoteType: ParSemiAnnual (government par yields), ParAnnual (swap par rates), ZeroAnnual, ZeroSemiAnnual, ZeroContinuous, or Spread. Rates before any credit risk adjustment: each regime takes off its own. A row without rates is a curve waiting for data. Add a tenor by adding a column headed like 4Y or 0.25Y.",
            [.. headers], [.. rows]);
        // The first six columns are the descriptive ones, so the tenor columns run from 7 to 6
        // plus the tenor count. A grid of 10 tenors ends at column 16.
        var lastColumn = 6 + tenors.Count;
        for (var column = 7; column <= lastColumn; column++)
            sheet.Column(column).Width = 9;
        if (rows.Count > 0)
        {
            // Data starts in row 5 because AppendTable puts the headers in row 4, which matches
            // the HeaderRow entry in the Manifest.
            sheet.Range(5, 7, 4 + rows.Count, lastColumn).Style.NumberFormat.Format = "0.0000%";
            CurveDataWorkbooks.PaintInput(sheet.Range(5, 1, 4 + rows.Count, lastColumn));
            // <c>UsedBy</c> is information, like the regimes' guide text: grey, not rose
            var usedBy = sheet.Range(5, 2, 4 + rows.Count, 2);
            usedBy.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDEDED");
            usedBy.Style.Font.FontColor = XLColor.FromHtml("#404040");
            usedBy.Style.Font.Italic = true;
        }
        sheet.Column(2).Width = 30;
        // Freezing the first two columns keeps CurveId and UsedBy in view while the user scrolls
        // across the tenor columns.
        sheet.SheetView.FreezeColumns(2);
        sheet.TabColor = SharedColour;

        fields.Add([MarketCurvesSheet, "CurveId", "text", "Yes", "The name the regime sheets, ALVIRIO_Market and ICS_Market use"]);
        fields.Add([MarketCurvesSheet, "UsedBy", "text", "No", "The regimes that name the curve (written with the workbook; not read)"]);
        fields.Add([MarketCurvesSheet, "Currency", "text", "No", "ISO currency"]);
        fields.Add([MarketCurvesSheet, "Instrument", "text", "No", "Government, Swap, Corporate, Provincial… (information)"]);
        fields.Add([MarketCurvesSheet, "QuoteType", "text", "No", string.Join(", ", RegulatoryQuoteTypes.All)]);
        fields.Add([MarketCurvesSheet, "Source", "text", "No", "Where the rates come from"]);
        fields.Add([MarketCurvesSheet, "1Y, 2Y, … 50Y", "rate", "No", "Tenor columns: the rate (or spread) at that maturity; blank = no quote"]);
    }

    /// <summary>The <c>ALVIRIO_Market</c> sheet: per Solvency II data set and currency, the market curve and the credit
    /// risk adjustment taken off.</summary>
    private static void WriteSolvencyIiMarket(XLWorkbook workbook, CurveDataBook book, List<object[]> fields)
    {
        var rows = book.SolvencyIiMarket
            .Select(l => (object[])[l.DataSetId, l.Currency, l.MarketCurveId, (object?)l.CraBps, l.Source])
            .ToArray();
        var ws = IcsCurveDataWorkbook.AppendTable(workbook, SolvencyIiMarketSheet, "Solvency II only — market curves of the currencies",
            "For each data set and currency of ALVIRIO_CurrencyParameters: the MarketCurves curve its market zeros come from and the credit risk adjustment (basis points) taken off. As EIOPA does, the builder uses the quotes at the currency's DLT maturities (ALVIRIO_CurrencyParameters DltTenors), takes the CRA (and the CURA) off the quoted rates — off par rates before the bootstrap — and puts constant forward rates between the maturities: the zero rates at every whole year to the FSP, and to the last DLT maturity quoted for the LLFR. A blank MarketCurveId is a currency waiting for data (it takes the run's market swap curve, or is not built).",
            ["DataSetId", "Currency", "MarketCurveId", "CraBps", "Source"], rows);
        // Only the first four columns, up to CraBps, are marked as input. Source is left
        // unpainted.
        if (rows.Length > 0)
            CurveDataWorkbooks.PaintInput(ws.Range(5, 1, 4 + rows.Length, 4));
        ws.TabColor = SolvencyIiColour;
        fields.Add([SolvencyIiMarketSheet, "DataSetId", "text", "No", "The data set of ALVIRIO_Runs CurveDataSetId / RcsCurveDataSetId (blank: GLOBAL)"]);
        fields.Add([SolvencyIiMarketSheet, "Currency", "text", "Yes", "ISO currency"]);
        fields.Add([SolvencyIiMarketSheet, "MarketCurveId", "text", "No", "The MarketCurves curve (blank: waiting for data)"]);
        fields.Add([SolvencyIiMarketSheet, "CraBps", "number", "No", "Credit risk adjustment taken off the curve, basis points (blank: none for an OIS currency, else 10)"]);
        fields.Add([SolvencyIiMarketSheet, "Source", "text", "No", string.Empty]);
    }

    /// <summary>
    /// The <c>ICS_Market</c> sheet: per ICS currency, the market curve its market quotes come from.
    /// </summary>
    private static void WriteIcsMarket(XLWorkbook workbook, CurveDataBook book, List<object[]> fields)
    {
        var rows = book.IcsMarket
            .Select(l => (object[])[l.Currency, l.MarketCurveId, l.Source])
            .ToArray();
        var ws = IcsCurveDataWorkbook.AppendTable(workbook, IcsMarketSheet, "ICS only — market curves of the currencies",
            "For each currency of ICS_Currencies: the MarketCurves curve its market quotes come from — the curve's annual zero rates at its own maturities to the currency's last observed term (LOT). The CRA is ICS_Currencies' CRABps, taken off by the ICS method. A blank MarketCurveId is a currency waiting for data.",
            ["Currency", "MarketCurveId", "Source"], rows);
        // Only Currency and MarketCurveId are marked as input.
        if (rows.Length > 0)
            CurveDataWorkbooks.PaintInput(ws.Range(5, 1, 4 + rows.Length, 2));
        ws.TabColor = IcsColour;
        fields.Add([IcsMarketSheet, "Currency", "text", "Yes", "ISO currency"]);
        fields.Add([IcsMarketSheet, "MarketCurveId", "text", "No", "The MarketCurves curve (blank: waiting for data)"]);
        fields.Add([IcsMarketSheet, "Source", "text", "No", string.Empty]);
    }

    private static void WriteStartHere(IXLWorksheet ws, XLWorkbook workbook, CurveDataBook book, IReadOnlyList<CurveBuildRegime> regimes, bool blankRates)
    {
        // The start page is at least four columns wide, and two more than the number of regimes:
        // with five regimes it spans seven columns.
        var width = Math.Max(4, 2 + regimes.Count);
        var labels = regimes.Select(CurveSources.RegimeLabel).ToList();
        void Band(int row, string text, XLColor colour, double size)
        {
            ws.Cell(row, 1).Value = text;
            var band = ws.Range(row, 1, row, width);
            band.Merge();
            band.Style.Fill.BackgroundColor = colour;
            band.Style.Font.FontColor = XLColor.White;
            band.Style.Font.Bold = true;
            band.Style.Font.FontSize = size;
        }

        void Note(int row, string text, double height)
        {
            ws.Cell(row, 1).Value = text;
            var band = ws.Range(row, 1, row, width);
            band.Merge();
            band.Style.Alignment.WrapText = true;
            band.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = height;
        }

        void Header(int row, params string[] headers)
        {
            for (var i = 0; i < headers.Length; i++)
                ws.Cell(row, i + 1).Value = headers[i];
            var band = ws.Range(row, 1, row, width);
            band.Style.Fill.BackgroundColor = CurveDataWorkbooks.Blue;
            band.Style.Font.FontColor = XLColor.White;
            band.Style.Font.Bold = true;
            band.Style.Alignment.WrapText = true;
        }

        Band(1, "SCR Calculator — curve data workbook: start here", GuideBand, 14);
        Note(2, "The curve data workbook holds the market data of every regime the Curve builder builds curves for. Each market curve is entered once, as a row of the shared MarketCurves sheet (government yields, swap curves, spreads); each regime has its own sheets for what only it needs and names the shared curves it is built from. Solvency II (the ALVIRIO_ sheets) and ICS (the ICS_ sheets) need much more than curves — the VA reference portfolio, the LLFR, the interest-rate process, portfolios and cash flows — the other regimes one sheet each. A workbook made for some regimes carries only their sheets.", 62);
        Note(3, (labels.Count == 0
            ? "This workbook has no regime's sheets yet."
            : $"This workbook is for {string.Join(", ", regimes.Select(CurveBuildWorkflow.RegimeTitle))}.")
              + (blankRates ? " Its market rates are blank: enter them on MarketCurves (and CurveHistory)." : string.Empty)
              + " Load it in SCR Calculator on the Curve builder page (left navigation, under Inputs) with Load curve data…: it is loaded into every regime it has sheets for.", 34);

        ws.Cell(4, 1).Value = "Market data";
        CurveDataWorkbooks.PaintMarket(ws.Range(4, 1, 4, 1));
        ws.Cell(4, 2).Value = MarketDataLegend;
        var legend = ws.Range(4, 2, 4, width);
        legend.Merge();
        legend.Style.Alignment.WrapText = true;
        ws.Range(4, 1, 4, width).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(4).Height = 32;

        var row = 6;
        Band(row++, "Which sheets each regime needs", SectionBand, 12);
        Header(row++, ["Sheet", "Holds", .. labels]);
        foreach (var guide in CurveBuildWorkflow.SheetGuide.Where(g => workbook.TryGetWorksheet(g.Sheet, out _)))
        {
            ws.Cell(row, 1).Value = guide.Sheet;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = guide.Holds;
            for (var j = 0; j < regimes.Count; j++)
            {
                var status = guide.For(regimes[j]);
                var cell = ws.Cell(row, 3 + j);
                cell.Value = status;
                if (status == "Required")
                {
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9EAD3");
                    cell.Style.Font.Bold = true;
                }
                else if (status == "Optional")
                {
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");
                }
            }
            ws.Range(row, 1, row, width).Style.Alignment.WrapText = true;
            ws.Range(row, 1, row, width).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            row++;
        }
        Note(row++, "Required: the regime's build needs the sheet. Optional: only for the choices named in Holds (the volatility adjustment's reference portfolio, the ICS bucket curves, the Bermuda standard approach…). The sheets of the other regimes are not in this workbook.", 32);

        row++;
        Band(row++, "Workflow", SectionBand, 12);
        for (var i = 0; i < CurveBuildWorkflow.Steps.Count; i++)
        {
            ws.Cell(row, 1).Value = $"Step {i + 1}";
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Cell(row, 2).Value = CurveBuildWorkflow.Steps[i];
            var band = ws.Range(row, 2, row, width);
            band.Merge();
            band.Style.Alignment.WrapText = true;
            ws.Row(row).Height = 62;
            row++;
        }

        row++;
        Band(row++, "What market data goes where", SectionBand, 12);
        Header(row++, "Market data", "Where to enter it", "Used by");
        // Rows that are used by every regime are always shown. Any other row is shown only when
        // its UsedBy text contains one of this workbook's regime labels, matched case-sensitively.
        foreach (var md in CurveBuildWorkflow.MarketDataGuide.Where(g => g.UsedBy.StartsWith("Every", StringComparison.Ordinal) || labels.Any(l => g.UsedBy.Contains(l, StringComparison.Ordinal))))
        {
            ws.Cell(row, 1).Value = md.MarketData;
            ws.Cell(row, 2).Value = md.WhereToEnterIt;
            ws.Cell(row, 3).Value = md.UsedBy;
            // The Used by cell is merged across the remaining columns only when there is more than
            // one column to merge.
            if (width > 3)
                ws.Range(row, 3, row, width).Merge();
            ws.Range(row, 1, row, width).Style.Alignment.WrapText = true;
            ws.Range(row, 1, row, width).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = 76;
            row++;
        }

        ws.Column(1).Width = 30;
        ws.Column(2).Width = 90;
        for (var c = 3; c <= width; c++)
            ws.Column(c).Width = 13;
        ws.ShowGridLines = false;
        ws.TabColor = GuideColour;
    }

    /// <summary>Reads a book back; throws, naming the sheet and cell, on a workbook that is not one or a value
    /// that does not read.</summary>
    public static CurveDataBook Read(string path)
    {
        // The file is read into memory once. The same bytes give both the hash recorded on every
        // part of the book and the workbook that is parsed.
        var (bytes, sha) = CurveDataWorkbooks.ReadBytes(path);
        using var stream = new MemoryStream(bytes, writable: false);
        using var workbook = new XLWorkbook(stream);
        return Read(workbook, Path.GetFullPath(path), sha);
    }

    /// <summary>Reads a book from an open workbook.</summary>
    internal static CurveDataBook Read(XLWorkbook workbook, string sourcePath, string sha)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var sheetName = Path.GetFileName(sourcePath);
        var manifest = KeyValues(workbook, ManifestSheet);
        var schemaVersion = manifest.GetValueOrDefault("SchemaVersion") ?? string.Empty;
        // Any schema version starting with SCR-CURVEDATA is accepted, whatever its case or version
        // suffix.
        if (!schemaVersion.StartsWith("SCR-CURVEDATA", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{sheetName} is not a curve data workbook (Manifest SchemaVersion SCR-CURVEDATA-1.0). Create curve data workbook… on the Curve builder page writes one.");
        var book = new CurveDataBook
        {
            SchemaVersion = schemaVersion,
            SourcePath = sourcePath,
            SourceSha256 = sha,
            Name = manifest.GetValueOrDefault("Name") ?? string.Empty,
            Mode = manifest.GetValueOrDefault("Mode") is { Length: > 0 } mode ? mode : "Illustrative",
        };
        var dateText = manifest.GetValueOrDefault("ValuationDate") ?? string.Empty;
        if (dateText.Length > 0)
        {
            // A valuation date is accepted in ISO form, with or without a time, or as
            // day/month/year. Any time of day is dropped. An empty date leaves the book without
            // one.
            if (!DateTime.TryParseExact(dateText, ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd/MM/yyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new InvalidDataException($"{sheetName}: Manifest ValuationDate '{dateText}' is not a date (use yyyy-mm-dd).");
            // Keeps the date only, dropping any time of day.
            book.ValuationDate = date.Date;
        }

        // the shared and regulatory sheets, read by the regulatory reader under their own names
        using (var rebuilt = new XLWorkbook())
        {
            IcsCurveDataWorkbook.AppendTable(rebuilt, ManifestSheet, "Workbook identity", string.Empty, ["Key", "Value"],
            [
                ["SchemaVersion", "SCR-REGCURVES-1.0"],
                ["Name", book.Name],
                ["Mode", book.Mode],
                ["ValuationDate", book.ValuationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty],
            ]);
            // The shared MarketCurves, the shared tables and the regime sheets are copied under
            // their own names into a workbook the regulatory reader accepts. Its manifest carries
            // that reader's schema, not this workbook's.
            foreach (var sheet in new[] { MarketCurvesSheet }.Concat(SharedTables).Concat(RegimeSheets))
                if (workbook.TryGetWorksheet(sheet, out var ws))
                    ws.CopyTo(rebuilt, sheet);
            var regulatory = RegulatoryCurveDataWorkbook.Read(rebuilt, sourcePath);
            // The regulatory reader's result takes on this workbook's schema and hash, so the
            // shared data is marked as coming from this file.
            regulatory.SchemaVersion = "SCR-CURVEDATA-1.0";
            regulatory.SourceSha256 = sha;
            book.Shared = regulatory;
        }

        // Any sheet whose name starts with ALVIRIO_ counts, apart from ALVIRIO_Market, so a stray ALVIRIO_
        // sheet is enough to require ALVIRIO_Runs.
        var solvencyIi = workbook.Worksheets.Where(ws => ws.Name.StartsWith(SolvencyIiPrefix, StringComparison.OrdinalIgnoreCase)
                                                      && !ws.Name.Equals(SolvencyIiMarketSheet, StringComparison.OrdinalIgnoreCase)).ToList();
        if (solvencyIi.Count > 0)
        {
            if (!solvencyIi.Any(ws => ws.Name.Equals("ALVIRIO_Runs", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"{sheetName} has Solvency II sheets but no ALVIRIO_Runs sheet.");
            using var rebuilt = new XLWorkbook();
            var mark = rebuilt.AddWorksheet(ManifestSheet);
            mark.Cell(1, 1).Value = "TemplateVersion";
            mark.Cell(1, 2).Value = "SCR-CURVEDATA-1.0";
            foreach (var ws in solvencyIi)
                ws.CopyTo(rebuilt, ws.Name.Substring(SolvencyIiPrefix.Length));
            // The Solvency II reader expects a MarketCurves table. The ALVIRIO_ sheets never carry
            // one, so an empty sheet with the reader's headers is added before reading.
            if (!rebuilt.TryGetWorksheet(MarketCurvesSheet, out _))   // the regime never reads it; the reader wants the shape
                EmptySheet(rebuilt, MarketCurvesSheet, ["DataSetId", "Currency", "MaturityYears", "BasicZeroRate"]);
            var alvirioRead = AlvirioCurveDataWorkbook.Read(rebuilt, sourcePath);
            alvirioRead.SourceSha256 = sha;
            book.SolvencyIi = alvirioRead;
            book.SolvencyIiMarket = ReadSolvencyIiMarket(workbook);
        }

        var ics = workbook.Worksheets.Where(ws => ws.Name.StartsWith(IcsPrefix, StringComparison.OrdinalIgnoreCase)
                                               && !ws.Name.Equals(IcsMarketSheet, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ics.Count > 0)
        {
            // A workbook with any ICS_ sheet must carry both ICS_Run and ICS_Policies.
            foreach (var required in new[] { "Run", "Policies" })
                if (!ics.Any(ws => ws.Name.Equals(IcsPrefix + required, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"{sheetName} has ICS sheets but no {IcsPrefix}{required} sheet.");
            using var rebuilt = new XLWorkbook();
            IcsCurveDataWorkbook.AppendTable(rebuilt, ManifestSheet, "Workbook identity", string.Empty, ["Key", "Value"],
                [["SchemaVersion", "ICS-APP-1.0"]]);
            foreach (var ws in ics)
                ws.CopyTo(rebuilt, ws.Name.Substring(IcsPrefix.Length));
            var icsRead = IcsCurveDataWorkbook.Read(rebuilt, sourcePath);
            icsRead.SourceSha256 = sha;
            book.Ics = icsRead;
            book.IcsMarket = ReadIcsMarket(workbook);
        }
        return book;
    }

    /// <summary>An empty sheet with the given headers in row 1 (the regime's reader wants every table of its schema).</summary>
    private static void EmptySheet(XLWorkbook workbook, string name, IReadOnlyList<string> headers)
    {
        var sheet = workbook.AddWorksheet(name);
        for (var i = 0; i < headers.Count; i++)
            sheet.Cell(1, i + 1).Value = headers[i];
    }

    /// <summary>The Key/Value pairs of a sheet (columns found by header text); empty when the sheet is missing or keyless.</summary>
    private static Dictionary<string, string> KeyValues(XLWorkbook workbook, string name)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!workbook.TryGetWorksheet(name, out var ws))
            return values;
        int header;
        // A sheet without a Key header reads as empty rather than failing. The caller then rejects
        // the workbook on its missing SchemaVersion.
        try { header = CurveDataWorkbooks.HeaderRow(ws, "Key"); }
        catch (InvalidDataException) { return values; }
        var headers = CurveDataWorkbooks.Headers(ws, header);
        if (!headers.ContainsKey("Value"))
            return values;
        foreach (var row in CurveDataWorkbooks.DataRows(ws, header))
        {
            var key = CurveDataWorkbooks.Text(row, headers, "Key", "");
            if (key.Length > 0)
                values[key] = CurveDataWorkbooks.Text(row, headers, "Value", "");
        }
        return values;
    }

    private static List<AlvirioMarketLink> ReadSolvencyIiMarket(XLWorkbook workbook)
    {
        var links = new List<AlvirioMarketLink>();
        if (!workbook.TryGetWorksheet(SolvencyIiMarketSheet, out var ws))
            return links;
        var header = CurveDataWorkbooks.HeaderRow(ws, "MarketCurveId");
        var headers = CurveDataWorkbooks.Headers(ws, header);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, header))
        {
            // Currencies are upper-cased and rows without one are skipped. A blank DataSetId is
            // read as GLOBAL, as the field guide says.
            var currency = CurveDataWorkbooks.Text(row, headers, "Currency", "").ToUpperInvariant();
            if (currency.Length == 0) continue;
            var cra = CurveDataWorkbooks.NullableNumber(row, headers, "CraBps");
            // A CraBps cell that has text but does not parse as a number is rejected. A blank cell
            // stays null, which means the default adjustment applies.
            if (CurveDataWorkbooks.Text(row, headers, "CraBps", "").Length > 0 && !cra.HasValue)
                throw new InvalidDataException($"{SolvencyIiMarketSheet} row {row.RowNumber()}: CraBps must be a number of basis points.");
            links.Add(new AlvirioMarketLink
            {
                DataSetId = CurveDataWorkbooks.Text(row, headers, "DataSetId", "GLOBAL"),
                Currency = currency,
                MarketCurveId = CurveDataWorkbooks.Text(row, headers, "MarketCurveId", ""),
                CraBps = cra,
                Source = CurveDataWorkbooks.Text(row, headers, "Source", ""),
            });
        }
        return links;
    }

    private static List<IcsMarketLink> ReadIcsMarket(XLWorkbook workbook)
    {
        var links = new List<IcsMarketLink>();
        if (!workbook.TryGetWorksheet(IcsMarketSheet, out var ws))
            return links;
        var header = CurveDataWorkbooks.HeaderRow(ws, "MarketCurveId");
        var headers = CurveDataWorkbooks.Headers(ws, header);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, header))
        {
            var currency = CurveDataWorkbooks.Text(row, headers, "Currency", "").ToUpperInvariant();
            if (currency.Length == 0) continue;
            links.Add(new IcsMarketLink { Currency = currency, MarketCurveId = CurveDataWorkbooks.Text(row, headers, "MarketCurveId", ""), Source = CurveDataWorkbooks.Text(row, headers, "Source", "") });
        }
        return links;
    }
}
