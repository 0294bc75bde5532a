/*
 * Converts a Solvency II curve-data spreadsheet to an in-memory curve data object and back, using
 * ClosedXML. Reading opens the workbook from a copy of the file's bytes and requires the Runs and
 * MarketCurves sheets. Each sheet reader then appends rows to its own list on the data object, and
 * an optional sheet that is absent leaves its list empty. Most sheets come in two layouts: a grid,
 * with one series per row and tenor columns across, or a long layout, with one value per row. Each
 * reader picks the layout from whether a long-layout header is present. Writing builds a fresh
 * workbook sheet by sheet, prefers the grid where every series has distinct maturities, falls back
 * to the long layout otherwise, and formats fixed column positions last.
 */
using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// Reads and writes the Solvency II curve-data workbook (template 2.0): the value sheets behind <see cref="AlvirioCurveData"/> —
/// the per-run settings (Runs), the basic zero curves (MarketCurves) and the parameter, shock, cash-flow and portfolio sheets,
/// keyed by data set or run. Sheet access and cell parsing go through <see cref="CurveDataWorkbooks"/>.
/// </summary>
public static class AlvirioCurveDataWorkbook
{
    /// <summary>
    /// The version written to the Manifest sheet and quoted in the missing-sheet error; reading
    /// records whatever version the Manifest states without comparing it to this value.
    /// </summary>
    public const string TemplateVersion = "2.0";

    /// <summary>
    /// Reads a workbook file and stamps the result with the file's absolute path and the hash value
    /// that the helper returns with the bytes, so the loaded data can be traced to the exact file
    /// contents it came from.
    /// </summary>
    public static AlvirioCurveData Read(string path)
    {
        var (bytes, sha) = CurveDataWorkbooks.ReadBytes(path);
        // The workbook is parsed from the byte array already read, so the hash and the parsed
        // contents come from the same bytes; the stream is read-only and is disposed together with
        // the workbook when the method returns.
        using var memory = new MemoryStream(bytes, writable: false);
        using var workbook = new XLWorkbook(memory);
        var data = Read(workbook, Path.GetFullPath(path));
        // Set after parsing because the inner overload sees only the opened workbook and a path,
        // not the bytes.
        data.SourceSha256 = sha;
        return data;
    }

    /// <summary>
    /// Parses an opened workbook; the path is stored as given and otherwise only names the file in
    /// the error message. The readers run one after another and each fills a separate list, so
    /// their order only decides which error surfaces first when several sheets are bad.
    /// </summary>
    internal static AlvirioCurveData Read(XLWorkbook workbook, string sourcePath)
    {
        var data = new AlvirioCurveData { SourcePath = sourcePath };
        var manifest = CurveDataWorkbooks.Sheet(workbook, "Manifest");
        // The Manifest is optional; every used row whose first cell reads TemplateVersion, trimmed
        // and in any case, overwrites the version, so the last such row wins.
        if (manifest is not null)
            foreach (var row in manifest.RowsUsed())
                if (row.Cell(1).GetString().Trim().Equals("TemplateVersion", StringComparison.OrdinalIgnoreCase))
                    data.TemplateVersion = row.Cell(2).GetString().Trim();
        // Runs and MarketCurves are the only mandatory sheets; without either the file is rejected
        // outright, while each other reader returns quietly when its sheet is missing.
        if (CurveDataWorkbooks.Sheet(workbook, "Runs") is null || CurveDataWorkbooks.Sheet(workbook, "MarketCurves") is null)
            throw new InvalidDataException(
                $"{Path.GetFileName(sourcePath)} is not a Solvency II curve data workbook: it needs the Runs and MarketCurves sheets (template {TemplateVersion}). "
                + "Create curve data workbook… on the Curve builder page shows the current layout.");
        // ReadRuns and ReadMarket apply the null-forgiving operator to their sheet lookups, which
        // holds only because of the check above; calling them before it would turn a missing sheet
        // into a NullReferenceException instead of the explanatory error.
        ReadRuns(workbook, data);
        ReadMarket(workbook, data);
        ReadCurrencyParameters(workbook, data);
        ReadConvergenceParameters(workbook, data);
        ReadLlfrComponents(workbook, data);
        ReadLlfrMarket(workbook, data);
        ReadCountryParameters(workbook, data);
        ReadInterestRateShocks(workbook, data);
        ReadCashflows(workbook, data);
        ReadMix(workbook, data);
        ReadBonds(workbook, data);
        // The three yield sheets share one reader and differ only in sheet name and destination
        // list.
        ReadYield(workbook, "GovRates", data.GovernmentRates);
        ReadYield(workbook, "CorpRates", data.CorporateRates);
        ReadYield(workbook, "LTAS", data.Ltas);
        return data;
    }

    /// <summary>
    /// Turns each Runs row with a non-blank RunId into one settings object; blank-id rows are
    /// skipped, so spacer rows are harmless. Columns are found by header name, so their order on
    /// the sheet is free, and each lookup passes its fallback value as the last argument. Integer
    /// settings come from casting the parsed double, which truncates toward zero: a FspYears of
    /// 20.9 becomes 20.
    /// </summary>
    private static void ReadRuns(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "Runs")!;
        // The row holding the RunId header marks where the table starts; the header map built from
        // it turns names into column numbers for every lookup below.
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "RunId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var runId = CurveDataWorkbooks.Text(row, h, "RunId");
            if (runId.Length == 0) continue;
            // ValuationDate falls back to today's date, so reading the same sheet on different
            // days can give different runs. Currency is upper-cased. CurveDataSetId falls back to
            // the RunId itself, because the inner lookup cannot reach its GLOBAL fallback once
            // RunId is known to be non-blank. RcsCurveDataSetId falls back to an RfrDataSetId
            // column and then to GLOBAL. ObservedFiMarketValue is the one nullable number, which
            // keeps "not entered" apart from zero.
            data.Runs.Add(new AlvirioCurveSettings
            {
                RunId = runId,
                ValuationDate = CurveDataWorkbooks.Date(row, h, "ValuationDate", DateTime.Today),
                Currency = CurveDataWorkbooks.Text(row, h, "Currency", "EUR").ToUpperInvariant(),
                Country = CurveDataWorkbooks.Text(row, h, "Country", "IT"),
                RcsMode = CurveDataWorkbooks.EnumValue(row, h, "RcsMode", RcsMode.ModelBond),
                CssrMode = CurveDataWorkbooks.EnumValue(row, h, "CssrMode", CssrMode.Calculated),
                UseUSA = CurveDataWorkbooks.Bool(row, h, "UseUSA"),
                UseMacroVA = CurveDataWorkbooks.Bool(row, h, "UseMacroVA"),
                RoundingMode = CurveDataWorkbooks.EnumValue(row, h, "RoundingMode", VaRoundingMode.IntegerBasisPoints),
                ApplyVA = CurveDataWorkbooks.Bool(row, h, "ApplyVA", true),
                RecalculateVAUnderKRD = CurveDataWorkbooks.Bool(row, h, "RecalculateVAUnderKRD"),
                RecalculateRcsUnderKRD = CurveDataWorkbooks.Bool(row, h, "RecalculateRcsUnderKRD"),
                ApplyKrdToLlfrMarketInputs = CurveDataWorkbooks.Bool(row, h, "ApplyKrdToLlfrMarketInputs", true),
                CurveParameterMode = CurveDataWorkbooks.EnumValue(row, h, "CurveParameterMode", CurveParameterMode.Derived),
                CurveDataSetId = CurveDataWorkbooks.Text(row, h, "CurveDataSetId", CurveDataWorkbooks.Text(row, h, "RunId", "GLOBAL")),
                RcsCurveDataSetId = CurveDataWorkbooks.Text(row, h, "RcsCurveDataSetId", CurveDataWorkbooks.Text(row, h, "RfrDataSetId", "GLOBAL")),
                ApplicationYear = (int)CurveDataWorkbooks.Number(row, h, "ApplicationYear", 2027),
                ConvergenceRegime = CurveDataWorkbooks.EnumValue(row, h, "ConvergenceRegime", ConvergenceRegime.SteadyState),
                FspYears = (int)CurveDataWorkbooks.Number(row, h, "FspYears", 20),
                UfrDiscrete = CurveDataWorkbooks.Number(row, h, "UfrDiscrete", 0.033),
                Alpha = CurveDataWorkbooks.Number(row, h, "Alpha", 0.11),
                LlfrContinuous = CurveDataWorkbooks.Number(row, h, "LlfrContinuous", 0.0322488712783),
                FirstLlfrWeight = CurveDataWorkbooks.Number(row, h, "FirstLlfrWeight", 0.33),
                MaxMaturityYears = (int)CurveDataWorkbooks.Number(row, h, "MaxMaturityYears", 150),
                GeneralApplicationRatio = CurveDataWorkbooks.Number(row, h, "GeneralApplicationRatio", 0.85),
                MacroCountryMultiple = CurveDataWorkbooks.Number(row, h, "MacroCountryMultiple", 1.30),
                MacroTrigger = CurveDataWorkbooks.Number(row, h, "MacroTrigger", 0.006),
                MacroScale = CurveDataWorkbooks.Number(row, h, "MacroScale", 0.003),
                UsaCap = CurveDataWorkbooks.Number(row, h, "UsaCap", 1.05),
                DirectCssr = CurveDataWorkbooks.Number(row, h, "DirectCssr", 1),
                PublishedCurrencyRcs = CurveDataWorkbooks.Number(row, h, "PublishedCurrencyRcs"),
                PublishedCountryRcs = CurveDataWorkbooks.Number(row, h, "PublishedCountryRcs"),
                OwnPortfolioRcs = CurveDataWorkbooks.Number(row, h, "OwnPortfolioRcs"),
                Dtar = CurveDataWorkbooks.Number(row, h, "Dtar"),
                FiMarketValueMode = CurveDataWorkbooks.EnumValue(row, h, "FiMarketValueMode", FiMarketValueMode.DerivedProxy),
                ObservedFiMarketValue = CurveDataWorkbooks.NullableNumber(row, h, "ObservedFiMarketValue"),
                AssetMarketSpreadBps = CurveDataWorkbooks.Number(row, h, "AssetMarketSpreadBps"),
                KeyRateShockBps = CurveDataWorkbooks.Number(row, h, "KeyRateShockBps", 1),
                KeyRateBucketSet = CurveDataWorkbooks.Text(row, h, "KeyRateBucketSet", "Default"),
                CalculateRegulatoryIrShocks = CurveDataWorkbooks.Bool(row, h, "CalculateRegulatoryIrShocks", true),
                IrShockDataSetId = CurveDataWorkbooks.Text(row, h, "IrShockDataSetId", "GLOBAL"),
                UfrStressBps = CurveDataWorkbooks.Number(row, h, "UfrStressBps", 15),
                RcsDataSetId = CurveDataWorkbooks.Text(row, h, "RcsDataSetId", "GLOBAL"),
            });
        }
    }

    /// <summary>
    /// Reads the basic zero curves as (data set, currency, maturity, rate) points. The table start
    /// is found by a header named DataSetId or RunId, and the Row property turns the result into
    /// the plain row number that GridValues and DataRows take here.
    /// </summary>
    private static void ReadMarket(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "MarketCurves")!;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId", "RunId").Row;
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        // The layout is chosen by the header alone: without a MaturityYears column the sheet is
        // read as a grid, and with one as the long layout.
        if (!h.ContainsKey("MaturityYears"))
        {
            // Grid: one currency per row, the tenors across ("DataSetId"/"RunId" read leniently).
            foreach (var (row, maturity, zero) in GridValues(ws, headerRow, h, "MarketCurves", "BasicZeroRate"))
            {
                // In the grid, a row without a data set contributes nothing and raises no error.
                // Blank tenor cells are skipped by GridValues, so a currency row waiting for data
                // adds no points. Currency is upper-cased, so "eur" and "EUR" end up as the same
                // curve.
                var dataSet = CurveDataWorkbooks.TextEither(row, h, "DataSetId", "RunId");
                if (dataSet.Length > 0)
                    data.MarketCurves.Add(new MarketCurvePoint(dataSet, CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant(), maturity, zero));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.TextEither(row, h, "DataSetId", "RunId");
            if (dataSet.Length == 0) continue;
            // Unlike the grid, the long layout rejects a row that has a data set but no numeric
            // maturity or rate, and names the row in the error.
            var maturity = CurveDataWorkbooks.NullableNumber(row, h, "MaturityYears")
                ?? throw new InvalidDataException($"MarketCurves row {row.RowNumber()} has no numeric MaturityYears.");
            var zero = CurveDataWorkbooks.NullableNumber(row, h, "BasicZeroRate")
                ?? throw new InvalidDataException($"MarketCurves row {row.RowNumber()} has no numeric BasicZeroRate.");
            data.MarketCurves.Add(new MarketCurvePoint(dataSet, CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant(),
                maturity, zero));
        }
    }

    /// <summary>Every numeric value of a grid sheet: one series per row (the key columns before the tenor header), the values across
    /// the tenor columns headed "1Y", "2Y", …. A blank cell is no value; a non-numeric cell is a typed error.</summary>
    private static IEnumerable<(IXLRow Row, double A, double B)> GridValues(IXLWorksheet ws, int headerRow, Dictionary<string, int> h, string sheet, string valueName)
    {
        // The tenor columns come from the header map as pairs of column number and maturity in
        // years; the flag passed is the same false the writer uses when it builds the tenor list.
        var tenors = CurveGrid.Columns(h, false);
        // A sheet with neither tenor columns nor data rows is an empty template and yields
        // nothing, while data rows without tenor columns make the layout unreadable and throw.
        // Because this is an iterator, these checks and every cell error run only when the caller
        // enumerates, not when GridValues is called.
        if (tenors.Count == 0 && !CurveDataWorkbooks.DataRows(ws, headerRow).Any()) yield break;
        if (tenors.Count == 0) throw new InvalidDataException($"Sheet '{sheet}' needs tenor columns (1Y, 2Y, …) or MaturityYears and {valueName} columns.");
        // Values come out row by row and, within a row, in tenor-list order: a row with 1Y =
        // 0.031, 2Y blank and 3Y = 0.033 yields (row, 1, 0.031) and (row, 3, 0.033), and nothing
        // for 2Y.
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
            foreach (var (column, tenor) in tenors)
            {
                var value = GridNumber(row.Cell(column), sheet, CurveGrid.Header(tenor));
                if (value is { } v) yield return (row, tenor, v);
            }
    }

    /// <summary>
    /// Parses one grid cell. An empty cell or whitespace-only text gives null. A numeric cell, or
    /// text in invariant format such as " 3.5E-2 ", gives a finite double (0.035). Anything else
    /// throws with the sheet, row and column header, including NaN, infinity and "3,5", which the
    /// invariant Float style does not accept.
    /// </summary>
    private static double? GridNumber(IXLCell cell, string sheet, string header)
    {
        if (cell.IsEmpty()) return null;
        // A cell whose stored value converts to a finite double is taken as is; text cells and
        // non-finite values fall through to the trimmed-string parse below.
        if (cell.TryGetValue<double>(out var number) && double.IsFinite(number)) return number;
        var text = cell.GetString().Trim();
        if (text.Length == 0) return null;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number)) return number;
        throw new InvalidDataException($"{sheet} row {cell.Address.RowNumber}, column {header}: '{text}' is not a number.");
    }

    /// <summary>
    /// Currency-level parameters from an optional sheet; a row needs both a data set and a
    /// currency, and rows missing either are skipped.
    /// </summary>
    private static void ReadCurrencyParameters(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "CurrencyParameters");
        if (ws is null) return;   // optional sheet
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
            if (dataSet.Length == 0 || currency.Length == 0) continue;
            var tenors = CurveDataWorkbooks.Text(row, h, "DltTenors");
            // The tenor list is normalised by parsing and re-formatting it, so different spellings
            // of the same list are stored alike. A malformed list becomes an InvalidDataException
            // naming the row, and a blank cell stays blank.
            try { tenors = tenors.Length == 0 ? tenors : DltTenors.Format(DltTenors.Parse(tenors)); }
            catch (FormatException e) { throw new InvalidDataException($"CurrencyParameters row {row.RowNumber()}, DltTenors: {e.Message}"); }
            var instrument = CurveDataWorkbooks.Text(row, h, "Instrument").ToUpperInvariant();
            // After upper-casing, the check below accepts a blank instrument or SWP, OIS or GOV in
            // any input case.
            if (instrument == "GVT") instrument = "GOV";   // the sheet used GVT; accept both
            if (instrument.Length > 0 && instrument != "SWP" && instrument != "OIS" && instrument != "GOV")
                throw new InvalidDataException($"CurrencyParameters row {row.RowNumber()}, Instrument: '{instrument}' is not SWP, OIS or GOV.");
            // The frequency is truncated to int before the check, so 2.5 passes as 2. Zero is
            // accepted alongside the four coupon counts, and the writer stores a zero frequency as
            // an empty cell.
            var coupon = (int)CurveDataWorkbooks.Number(row, h, "CouponFrequency");
            if (coupon is not (0 or 1 or 2 or 4 or 12))
                throw new InvalidDataException($"CurrencyParameters row {row.RowNumber()}, CouponFrequency: {coupon} is not 1, 2, 4 or 12 coupons a year.");
            // Name falls back to the currency code, SteadyStateAlpha to 0.11, and FspYears is
            // truncated like the other integer fields.
            data.CurrencyParameters.Add(new CurrencyParameterInput(dataSet, currency, CurveDataWorkbooks.Text(row, h, "Name", currency),
                (int)CurveDataWorkbooks.Number(row, h, "FspYears"),
                CurveDataWorkbooks.Number(row, h, "UfrDiscrete"),
                CurveDataWorkbooks.Number(row, h, "SteadyStateAlpha", 0.11))
            {
                DltTenors = tenors,
                Instrument = instrument,
                CouponFrequency = coupon,
                CuraBps = CurveDataWorkbooks.Number(row, h, "CuraBps"),
                Source = CurveDataWorkbooks.Text(row, h, "Source"),
            });
        }
    }

    /// <summary>
    /// Convergence speeds, from an optional sheet, as (data set, currency, year, regime, alpha)
    /// entries.
    /// </summary>
    private static void ReadConvergenceParameters(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "ConvergenceParameters");
        if (ws is null) return;   // optional sheet
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        // Without an ApplicationYear header the sheet is a grid. Its year columns are the headers
        // that parse as bare digits and lie between 1900 and 2200, sorted by year.
        // NumberStyles.None rejects signs, spaces and decimal points. Other headers, such as
        // DataSetId, Currency or SteadyState, are not year columns.
        if (!h.ContainsKey("ApplicationYear"))
        {
            // Grid: one currency per row, the steady-state alpha and the phase-in alphas across the application-year columns.
            var years = h.Select(x => (Column: x.Value, Ok: int.TryParse(x.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y is >= 1900 and <= 2200, Year: y))
                         .Where(x => x.Ok).OrderBy(x => x.Year).ToList();
            foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
            {
                var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
                var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
                if (dataSet.Length == 0 || currency.Length == 0) continue;
                foreach (var (column, _, year) in years)
                {
                    // Each non-blank year cell becomes a PhaseIn alpha for that year, and blank
                    // cells add nothing, so a currency may fill only some years.
                    if (GridNumber(row.Cell(column), "ConvergenceParameters", year.ToString(CultureInfo.InvariantCulture)) is { } a)
                        data.ConvergenceParameters.Add(new ConvergenceParameterInput(dataSet, currency, year, ConvergenceRegime.PhaseIn, a));
                }
                // The SteadyState column is optional, and its alpha is stored with application
                // year 0, the same convention the writer tests for before it chooses its grid.
                if (h.TryGetValue("SteadyState", out var ss) && GridNumber(row.Cell(ss), "ConvergenceParameters", "SteadyState") is { } s)
                    data.ConvergenceParameters.Add(new ConvergenceParameterInput(dataSet, currency, 0, ConvergenceRegime.SteadyState, s));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
            if (dataSet.Length == 0 || currency.Length == 0) continue;
            // In the long layout the regime defaults to PhaseIn and the year is truncated, with no
            // 1900–2200 range test as in the grid.
            data.ConvergenceParameters.Add(new ConvergenceParameterInput(dataSet, currency,
                (int)CurveDataWorkbooks.Number(row, h, "ApplicationYear"),
                CurveDataWorkbooks.EnumValue(row, h, "Regime", ConvergenceRegime.PhaseIn),
                CurveDataWorkbooks.Number(row, h, "Alpha")));
        }
    }

    /// <summary>
    /// LLFR component maturities and weights, from an optional sheet.
    /// </summary>
    private static void ReadLlfrComponents(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "LlfrComponents");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        if (!h.ContainsKey("MaturityYears"))
        {
            // Grid: one currency per row, each component maturity a tenor column holding its weight.
            foreach (var (row, maturity, weight) in GridValues(ws, headerRow, h, "LlfrComponents", "Weight"))
            {
                // In the grid each tenor header is a component maturity and the cell below it is
                // that component's weight; rows missing a data set or currency are dropped without
                // error.
                var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
                var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
                if (dataSet.Length > 0 && currency.Length > 0)
                    data.LlfrComponents.Add(new LlfrComponentInput(dataSet, currency, maturity, weight));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
            if (dataSet.Length == 0 || currency.Length == 0) continue;
            data.LlfrComponents.Add(new LlfrComponentInput(dataSet, currency,
                CurveDataWorkbooks.Number(row, h, "MaturityYears"),
                CurveDataWorkbooks.Number(row, h, "Weight")));
        }
    }

    /// <summary>
    /// LLFR market zeros; the same two layouts as the component sheet, but the values are zero
    /// rates at the tenor columns.
    /// </summary>
    private static void ReadLlfrMarket(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "LlfrMarketInputs");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        if (!h.ContainsKey("MaturityYears"))
        {
            foreach (var (row, maturity, zero) in GridValues(ws, headerRow, h, "LlfrMarketInputs", "BasicZeroRate"))
            {
                var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
                var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
                if (dataSet.Length > 0 && currency.Length > 0)
                    data.LlfrMarketInputs.Add(new LlfrMarketPoint(dataSet, currency, maturity, zero));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            var currency = CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant();
            if (dataSet.Length == 0 || currency.Length == 0) continue;
            data.LlfrMarketInputs.Add(new LlfrMarketPoint(dataSet, currency,
                CurveDataWorkbooks.Number(row, h, "MaturityYears"),
                CurveDataWorkbooks.Number(row, h, "BasicZeroRate")));
        }
    }

    /// <summary>
    /// Country mapping, from an optional sheet, one entry per row with a data set and a country.
    /// </summary>
    private static void ReadCountryParameters(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "CountryParameters");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            // Country is kept as entered, while Currency below is upper-cased.
            var country = CurveDataWorkbooks.Text(row, h, "Country");
            if (dataSet.Length == 0 || country.Length == 0) continue;
            // A blank peer is stored as null, and Name falls back to the country code.
            var peer = CurveDataWorkbooks.Text(row, h, "PeerCountry");
            data.CountryParameters.Add(new CountryParameterInput(
                dataSet, country, CurveDataWorkbooks.Text(row, h, "Name", country),
                CurveDataWorkbooks.Text(row, h, "Currency").ToUpperInvariant(),
                CurveDataWorkbooks.Bool(row, h, "IsEuroArea"),
                CurveDataWorkbooks.Bool(row, h, "UsesPeer"),
                peer.Length == 0 ? null : peer,
                CurveDataWorkbooks.Bool(row, h, "IsEea")));
        }
    }

    /// <summary>The regulatory interest-rate shock parameters, keyed by data set and parameter name (UpRelative, UpAbsolute,
    /// DownRelative, DownAbsolute, DownFloor): the sheet's rows become one entry per data set and maturity with the five parameters.
    /// A grid has one parameter per row, the maturities across. The value-per-cell layout of template 2.0 (shock columns,
    /// one row per maturity) is still read.</summary>
    private static void ReadInterestRateShocks(XLWorkbook workbook, AlvirioCurveData data)
    {
        // Optional sheet; absent, no shock parameters are loaded.
        var ws = CurveDataWorkbooks.Sheet(workbook, "InterestRateShocks");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        if (!h.ContainsKey("MaturityYears"))
        {
            // Each grid row carries a single parameter, so a grid without the Parameter column
            // cannot say which shock its values are.
            if (!h.ContainsKey("Parameter")) throw new InvalidDataException("Sheet 'InterestRateShocks' needs a Parameter column and maturity columns (1Y, 2Y, …), or MaturityYears columns.");
            // Grid rows hold one parameter each, so the five values for a (data set, whole-year
            // maturity) pair are gathered here, indexed in ShockParameters order, before any entry
            // is built.
            var maps = new Dictionary<(string DataSet, int Maturity), double[]>();
            // "UpRelative" is passed only as the value name in GridValues' missing-tenor error
            // message.
            foreach (var (row, maturity, value) in GridValues(ws, headerRow, h, "InterestRateShocks", "UpRelative"))
            {
                var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
                if (dataSet.Length == 0) continue;
                var parameter = CurveDataWorkbooks.Text(row, h, "Parameter");
                // Parameter names match ignoring case and spaces, so "Down Floor" finds index 4.
                var i = Array.FindIndex(ShockParameters, x => x.Equals(parameter.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
                if (i < 0) throw new InvalidDataException($"InterestRateShocks row {row.RowNumber()}: Parameter '{parameter}' is not {string.Join(", ", ShockParameters)}.");
                // Maturities must be whole years within 1e-9: a 1.5Y column throws, while
                // 2.0000000001 rounds to 2.
                if (Math.Abs(maturity - Math.Round(maturity)) > 1e-9) throw new InvalidDataException($"InterestRateShocks: maturity {CurveGrid.Header(maturity)} is not a whole number of years.");
                var key = (dataSet, (int)Math.Round(maturity));
                // A parameter missing for a maturity stays 0 in the fresh array, and a repeated
                // cell for the same key and parameter overwrites the earlier one. Example:
                // UpRelative and DownFloor rows for data set A, each with a 5Y value, give key (A,
                // 5) with the array [up, 0, 0, 0, floor].
                if (!maps.TryGetValue(key, out var v)) maps[key] = v = new double[ShockParameters.Length];
                v[i] = value;
            }
            // Entries are sorted by data set (ordinal) and then by maturity, so their order does
            // not depend on the sheet's row order.
            foreach (var ((dataSet, maturity), v) in maps.OrderBy(x => x.Key.DataSet, StringComparer.Ordinal).ThenBy(x => x.Key.Maturity))
                data.InterestRateShocks.Add(new InterestRateShockInput(dataSet, maturity, v[0], v[1], v[2], v[3], v[4]));
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            if (dataSet.Length == 0) continue;
            // The long layout truncates the maturity to int, so 2.9 becomes 2, whereas the grid
            // rejects non-whole maturities.
            data.InterestRateShocks.Add(new InterestRateShockInput(dataSet,
                (int)CurveDataWorkbooks.Number(row, h, "MaturityYears"),
                CurveDataWorkbooks.Number(row, h, "UpRelative"),
                CurveDataWorkbooks.Number(row, h, "UpAbsolute"),
                CurveDataWorkbooks.Number(row, h, "DownRelative"),
                CurveDataWorkbooks.Number(row, h, "DownAbsolute"),
                CurveDataWorkbooks.Number(row, h, "DownFloor")));
        }
    }

    /// <summary>
    /// Undertaking cash flows per run, from an optional sheet whose table starts at the RunId
    /// header.
    /// </summary>
    private static void ReadCashflows(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "Cashflows");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "RunId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        // Without a Year header the sheet is a grid, with one run and cash-flow type per row and
        // the years across.
        if (!h.ContainsKey("Year"))
        {
            foreach (var (row, year, amount) in GridValues(ws, headerRow, h, "Cashflows", "Amount"))
            {
                var runId = CurveDataWorkbooks.Text(row, h, "RunId");
                if (runId.Length == 0) continue;
                // Years must be whole within 1e-9, as for shock maturities. The type comes from
                // the row's CashflowType column and defaults to FixedIncomeAsset.
                if (Math.Abs(year - Math.Round(year)) > 1e-9) throw new InvalidDataException($"Cashflows: year {CurveGrid.Header(year)} is not a whole number of years.");
                data.Cashflows.Add(new CashflowInput(runId, CurveDataWorkbooks.EnumValue(row, h, "CashflowType", CashflowType.FixedIncomeAsset), (int)Math.Round(year), amount));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var runId = CurveDataWorkbooks.Text(row, h, "RunId");
            if (runId.Length == 0) continue;
            // In the long layout the year is truncated to int.
            data.Cashflows.Add(new CashflowInput(
                runId,
                CurveDataWorkbooks.EnumValue(row, h, "CashflowType", CashflowType.FixedIncomeAsset),
                (int)CurveDataWorkbooks.Number(row, h, "Year"),
                CurveDataWorkbooks.Number(row, h, "Amount")));
        }
    }

    /// <summary>
    /// Government and corporate exposures per run, from an optional sheet; Scope defaults to
    /// Currency.
    /// </summary>
    private static void ReadMix(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "PortfolioMix");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "RunId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var runId = CurveDataWorkbooks.Text(row, h, "RunId");
            if (runId.Length == 0) continue;
            data.PortfolioMixes.Add(new PortfolioMixInput(
                runId,
                CurveDataWorkbooks.EnumValue(row, h, "Scope", ScopeType.Currency),
                CurveDataWorkbooks.Number(row, h, "GovernmentExposure"),
                CurveDataWorkbooks.Number(row, h, "CorporateExposure")));
        }
    }

    /// <summary>
    /// Reference-portfolio model bonds. A sheet named ReferencePortfolio is preferred, and
    /// ModelBonds is read only when it is absent.
    /// </summary>
    private static void ReadBonds(XLWorkbook workbook, AlvirioCurveData data)
    {
        var ws = CurveDataWorkbooks.Sheet(workbook, "ReferencePortfolio") ?? CurveDataWorkbooks.Sheet(workbook, "ModelBonds");
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "RunId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var runId = CurveDataWorkbooks.Text(row, h, "RunId");
            if (runId.Length == 0) continue;
            var issuer = CurveDataWorkbooks.Text(row, h, "IssuerCountry");
            var sector = CurveDataWorkbooks.Text(row, h, "Sector");
            // Each override may come from either of two columns, the override-named one or the
            // plain one; a blank result becomes null below, so the bond keeps no override.
            var currency = CurveDataWorkbooks.TextEither(row, h, "RfrCurrencyOverride", "RfrCurrency");
            var yieldKey = CurveDataWorkbooks.TextEither(row, h, "YieldKeyOverride", "YieldKey");
            var ltasKey = CurveDataWorkbooks.TextEither(row, h, "LtasKeyOverride", "LtasKey");
            // Composition falls back to a Weight column and then to 0. Cqs is truncated to int
            // only when a number is present, and the RFR currency override is upper-cased. The
            // yields and frozen cash flows stay null when not entered, so a missing value is never
            // mistaken for zero.
            data.ModelBonds.Add(new ModelBondInput
            {
                RunId = runId,
                Scope = CurveDataWorkbooks.EnumValue(row, h, "Scope", ScopeType.Currency),
                BondType = CurveDataWorkbooks.EnumValue(row, h, "BondType", BondType.Government),
                Name = CurveDataWorkbooks.Text(row, h, "Name"),
                Composition = CurveDataWorkbooks.NullableNumberEither(row, h, "Composition", "Weight") ?? 0,
                DurationYears = CurveDataWorkbooks.Number(row, h, "DurationYears"),
                IssuerCountry = issuer.Length == 0 ? null : issuer,
                Sector = sector.Length == 0 ? null : sector,
                Cqs = CurveDataWorkbooks.NullableNumber(row, h, "Cqs") is { } cqs ? (int)cqs : null,
                RfrCurrencyOverride = currency.Length == 0 ? null : currency.ToUpperInvariant(),
                YieldKeyOverride = yieldKey.Length == 0 ? null : yieldKey,
                LtasKeyOverride = ltasKey.Length == 0 ? null : ltasKey,
                IsEeaGovernmentOverride = CurveDataWorkbooks.NullableBoolEither(row, h, "IsEeaGovernmentOverride", "IsEeaGovernment"),
                MarketYield = CurveDataWorkbooks.NullableNumber(row, h, "MarketYield"),
                RfrYield = CurveDataWorkbooks.NullableNumber(row, h, "RfrYield"),
                RiskCorrection = CurveDataWorkbooks.NullableNumber(row, h, "RiskCorrection"),
                RiskCorrectedYield = CurveDataWorkbooks.NullableNumber(row, h, "RiskCorrectedYield"),
                FrozenMarketCashFlow = CurveDataWorkbooks.NullableNumber(row, h, "FrozenMarketCashFlow"),
                FrozenRfrCashFlow = CurveDataWorkbooks.NullableNumber(row, h, "FrozenRfrCashFlow"),
                FrozenRcCashFlow = CurveDataWorkbooks.NullableNumber(row, h, "FrozenRcCashFlow"),
            });
        }
    }

    /// <summary>A yield-curve sheet: one key per row, the maturities across as tenor columns — or the legacy one-point-per-row
    /// layout with MaturityYears and Yield.</summary>
    private static void ReadYield(XLWorkbook workbook, string name, List<YieldCurvePoint> destination)
    {
        // Optional sheet; when absent the destination list is left as it was.
        var ws = CurveDataWorkbooks.Sheet(workbook, name);
        if (ws is null) return;
        var headerRow = CurveDataWorkbooks.HeaderRow(ws, "DataSetId");
        var h = CurveDataWorkbooks.Headers(ws, headerRow);
        // Grid when there is no MaturityYears header; each grid row is one key of one data set.
        if (!h.ContainsKey("MaturityYears"))
        {
            foreach (var (row, maturity, yield) in GridValues(ws, headerRow, h, name, "Yield"))
            {
                var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
                var key = CurveDataWorkbooks.Text(row, h, "Key");
                // A point is kept only when its row has both a data set and a key, in either
                // layout.
                if (dataSet.Length > 0 && key.Length > 0)
                    destination.Add(new YieldCurvePoint(dataSet, key, maturity, yield));
            }
            return;
        }
        foreach (var row in CurveDataWorkbooks.DataRows(ws, headerRow))
        {
            var dataSet = CurveDataWorkbooks.Text(row, h, "DataSetId");
            var key = CurveDataWorkbooks.Text(row, h, "Key");
            if (dataSet.Length == 0 || key.Length == 0) continue;
            destination.Add(new YieldCurvePoint(dataSet, key,
                CurveDataWorkbooks.Number(row, h, "MaturityYears"),
                CurveDataWorkbooks.Number(row, h, "Yield")));
        }
    }

    // ---------------------------------------------------------------- Writing (template generation)

    /// <summary>Writes the data to a new .xlsx, one titled header-bordered sheet per curve entity: tenor curves as grids
    /// (one series per row — a currency or a key — the maturities across as tenor columns), everything else long.</summary>
    public static void Write(string path, AlvirioCurveData data)
    {
        // Both arguments are checked before any workbook is built; the using declaration disposes
        // the built workbook once it is saved.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(data);
        using var workbook = Build(data);
        workbook.SaveAs(path);
    }

    /// <summary>The workbook without saving.</summary>
    internal static XLWorkbook Build(AlvirioCurveData data)
    {
        // The returned workbook is not disposed here, so the caller owns it. Sheets appear in the
        // file in the order they are added below.
        ArgumentNullException.ThrowIfNull(data);
        var workbook = new XLWorkbook();

        // The Manifest takes its title, a Field/Value header in row 3 and the notes from row 4.
        // Its first note is the TemplateVersion row that Read looks for in column 1.
        var manifest = workbook.AddWorksheet("Manifest");
        CurveDataWorkbooks.Title(manifest, 2, "SCR Calculator — Solvency II curve data");
        CurveDataWorkbooks.Header(manifest, 3, ["Field", "Value"]);
        (string Field, string Value)[] notes =
        [
            ("TemplateVersion", TemplateVersion),
            ("Purpose", "Values-only input of the Curve builder (Solvency II): the basic risk-free curve is built from the market zeros and the curve parameters; the VA from the reference portfolio, the risk corrections and the cash flows; the post-reform shocks from InterestRateShocks."),
            ("Runs", "One row per currency (a currency may have several runs). With Settings AlvirioCurveDataRun blank (All currencies) SCR Calculator builds every currency in one pass, the first run of each; a RunId builds that run's currency only."),
            ("Market curve scope", "MarketCurves holds annual basic zero rates only through each currency's FSP, one currency per row across the tenor columns. Post-FSP zeros for the LLFR belong in LlfrMarketInputs. A currency whose row has no rates takes the run's Market swap curve less the CRA (AlvirioMarketCurveCraBps); with neither it is not built and the checks say so. Settings AlvirioMarketCurvesFrom = Run prefers the run's Market swap curve."),
            ("Layout", "Curves, cash flows and shock tables are grids: one series per row, the values across tenor columns headed 1Y, 2Y, … (add a column for a new tenor). The one-value-per-row layout of template 2.0 (MaturityYears, Year or ApplicationYear columns) is still read."),
            ("Adding a VA", "A currency row with ApplyVA No gets RFRVA = RFR. To add a VA, enter the published risk-corrected spread in PublishedCurrencyRcs (RcsMode Published, CssrMode Direct with DirectCssr), or a reference portfolio, and set ApplyVA to Yes."),
            ("RCS", "ReferencePortfolio, GovRates, CorpRates, LTAS and the frozen cash flows feed the model-bond risk-corrected spread; PublishedCurrencyRcs/PublishedCountryRcs are used with RcsMode = Published."),
            ("Key-rate buckets", "SCR Calculator uses the run's own key-rate buckets (Key-rate buckets tab); shared boundary years receive half of the shock in each adjacent bucket."),
            ("Regulatory shocks", "InterestRateShocks supplies the relative and absolute up/down shocks and the down floor by maturity (Delegated Regulation (EU) 2026/269)."),
            ("Source", string.IsNullOrWhiteSpace(data.SourcePath) ? "SCR Calculator" : data.SourcePath),
        ];
        var line = 4;
        foreach (var (field, value) in notes)
        {
            manifest.Cell(line, 1).Value = field;
            manifest.Cell(line, 2).Value = value;
            line++;
        }
        manifest.Column(1).Width = 25;
        manifest.Column(2).Width = 110;
        manifest.Column(2).Style.Alignment.WrapText = true;

        // Unlike the other sheets, Runs is filled directly rather than through WriteRows, because
        // each settings object is flattened by hand.
        var runs = AddInputSheet(workbook, "Runs", "Calculation runs",
            "One row per calculation. Derived curve mode is the default; the curve-parameter override fields are used only when CurveParameterMode is Override.", RunHeaders);
        line = 6;
        foreach (var r in data.Runs)
        {
            // The value array must follow RunHeaders position by position, because the writer
            // places values by index while ReadRuns finds them by header name. Adding a setting
            // needs both arrays and the reader changed together. The percentage formats near the
            // end of Build address Runs columns 20 to 34 by number, so an insertion shifts them
            // too. Enums are written as their names.
            CurveDataWorkbooks.WriteRow(runs, line, [r.RunId, r.ValuationDate.Date, r.Currency, r.Country, r.RcsMode.ToString(), r.CssrMode.ToString(),
                r.UseUSA, r.UseMacroVA, r.RoundingMode.ToString(), r.ApplyVA, r.RecalculateVAUnderKRD, r.RecalculateRcsUnderKRD, r.ApplyKrdToLlfrMarketInputs, r.CurveParameterMode.ToString(),
                r.CurveDataSetId, r.RcsCurveDataSetId, r.ApplicationYear, r.ConvergenceRegime.ToString(), r.FspYears, r.UfrDiscrete,
                r.Alpha, r.LlfrContinuous, r.FirstLlfrWeight, r.MaxMaturityYears, r.GeneralApplicationRatio, r.MacroCountryMultiple,
                r.MacroTrigger, r.MacroScale, r.UsaCap, r.DirectCssr, r.PublishedCurrencyRcs, r.PublishedCountryRcs, r.OwnPortfolioRcs, r.Dtar,
                r.FiMarketValueMode.ToString(), r.ObservedFiMarketValue, r.AssetMarketSpreadBps, r.KeyRateShockBps, r.KeyRateBucketSet,
                r.CalculateRegulatoryIrShocks, r.IrShockDataSetId, r.UfrStressBps, r.RcsDataSetId]);
            line++;
        }
        // Styling is applied only when at least one run was written; with none, the range would
        // end on row 5, above its start.
        if (line > 6) CurveDataWorkbooks.PaintInput(runs.Range(6, 1, line - 1, RunHeaders.Length));
        // ValuationDate sits in column 2 and is shown as a date.
        runs.Column(2).Style.DateFormat.Format = "yyyy-mm-dd";

        // Data set and currency of each run without Solvency II market data: written as empty rows waiting for data.
        var dataSets = data.Runs.Where(r => !MimeNo.Engine.CurveBuilding.CurveBuildService.HasSolvencyIiMarketData(data, r))
            .Select(r => (DataSet: r.CurveDataSetId, r.Currency.Trim().ToUpperInvariant())).Distinct().ToList();
        // Beside the stored points, each (data set, currency) pair of a run for which the
        // market-data check returns false is added as an empty row, once per pair. Two EUR runs on
        // data set GLOBAL with no data give a single GLOBAL, EUR row. If any series repeats a
        // maturity, the long layout is written instead.
        WriteGrid(workbook, "MarketCurves", "Basic market zero curves through the FSP",
            "Annual basic zero rates after the credit risk adjustment, one currency per row, only through the currency's FSP. A row without rates is a currency waiting for data: it takes the run's Market swap curve, or is not built.",
            ["DataSetId", "Currency"],
            Series(data.MarketCurves, x => new object[] { x.DataSetId, x.Currency }, x => (x.MaturityYears, x.BasicZeroRate), dataSets.Select(p => new object[] { p.DataSet, p.Item2 })), rate: true,
            writeLong: () => WriteRows(workbook, "MarketCurves", "Basic market zero curves through the FSP",
                "Annual basic zero rates after the credit risk adjustment, per data set and currency, only through the currency's FSP.",
                MarketHeaders, data.MarketCurves.Select(x => new object[] { x.DataSetId, x.Currency, x.MaturityYears, x.BasicZeroRate })));

        // Always written long. Blank texts, a zero coupon frequency and a zero CuraBps become
        // empty cells.
        WriteRows(workbook, "CurrencyParameters", "Currency FSP and UFR parameters",
            "Currency-level first smoothing point, ultimate forward rate and steady-state convergence speed; the deep, liquid and transparent maturities whose quotes are used (DltTenors, such as 1-15, 20, 25), the instruments (SWP, OIS or GOV), the swap coupons a year and the currency risk adjustment (CuraBps).",
            CurrencyParameterHeaders, data.CurrencyParameters.Select(x => new object[]
            {
                x.DataSetId, x.Currency, x.Name,
                x.FspYears, x.UfrDiscrete, x.SteadyStateAlpha,
                NullIfBlank(x.DltTenors), NullIfBlank(x.Instrument), x.CouponFrequency == 0 ? null : x.CouponFrequency,
                x.CuraBps == 0 ? null : x.CuraBps, NullIfBlank(x.Source),
            }));

        // One row per data set and currency with the alphas across the year columns when each regime and year appears once
        // and the years are plausible; otherwise one alpha per row.
        var years = data.ConvergenceParameters.Where(x => x.Regime == ConvergenceRegime.PhaseIn).Select(x => x.ApplicationYear).Distinct().OrderBy(x => x).ToList();
        // The grid needs each (data set, currency, regime, year) at most once, with year 0 for
        // steady state. Every steady-state entry must carry year 0, and every phase-in year must
        // lie in 1900–2200, the range the reader uses to spot year columns. Example: phase-in
        // years 2025 and 2026 give the columns DataSetId, Currency, SteadyState, 2025 and 2026.
        if (data.ConvergenceParameters.GroupBy(x => (x.DataSetId, x.Currency, x.Regime, Year: x.Regime == ConvergenceRegime.SteadyState ? 0 : x.ApplicationYear)).All(g => g.Count() == 1)
            && data.ConvergenceParameters.All(x => x.Regime != ConvergenceRegime.SteadyState || x.ApplicationYear == 0)
            && years.All(y => y is >= 1900 and <= 2200))
        {
            // Each row holds the keys, then the steady-state alpha, then one alpha per year in
            // ascending order; a year a currency lacks is null and stays an empty cell, which the
            // reader skips.
            var rows = data.ConvergenceParameters.GroupBy(x => (x.DataSetId, x.Currency)).Select(g => new[]
            {
                (object)g.Key.DataSetId, g.Key.Currency,
                (object?)g.LastOrDefault(x => x.Regime == ConvergenceRegime.SteadyState)?.Alpha,
            }.Concat(years.Select(y => (object?)g.LastOrDefault(x => x.Regime == ConvergenceRegime.PhaseIn && x.ApplicationYear == y)?.Alpha)).ToArray()).ToList();
            // The header names are what ReadConvergenceParameters relies on: it finds no
            // ApplicationYear header and reads the numeric headers as years.
            WriteTable(workbook, "ConvergenceParameters", "Phase-in and steady-state alpha",
                "Convergence speed by data set and currency: the steady-state alpha and the phase-in alpha of each application year (columns).",
                ["DataSetId", "Currency", "SteadyState", .. years.Select(y => y.ToString(CultureInfo.InvariantCulture))], rows, keyColumns: 2);
            // The steady-state and year columns hold alphas: 6 decimals.
            foreach (var column in Enumerable.Range(3, years.Count + 1))
                workbook.Worksheet("ConvergenceParameters").Column(column).Style.NumberFormat.Format = "0.000000";
        }
        else
            WriteRows(workbook, "ConvergenceParameters", "Phase-in and steady-state alpha",
                "Convergence speed by data set, currency, application year and regime (PhaseIn or SteadyState).",
                ConvergenceHeaders, data.ConvergenceParameters.Select(x => new object[]
                {
                    x.DataSetId, x.Currency, x.ApplicationYear, x.Regime.ToString(), x.Alpha,
                }));

        // Written as a grid keyed by data set and currency; unlike the market sheets, it gets no
        // empty rows for runs without data.
        WriteGrid(workbook, "LlfrComponents", "LLFR component maturities and weights",
            "One currency per row: the weight of each LLFR component maturity (columns); the weights are normalised.",
            ["DataSetId", "Currency"], Series(data.LlfrComponents, x => new object[] { x.DataSetId, x.Currency }, x => (x.MaturityYears, x.Weight)), rate: true,
            writeLong: () => WriteRows(workbook, "LlfrComponents", "LLFR component maturities and weights",
                "The maturities and weights of the last liquid forward rate; the weights are normalised.",
                LlfrComponentHeaders, data.LlfrComponents.Select(x => new object[] { x.DataSetId, x.Currency, x.MaturityYears, x.Weight })));

        // Gets the same empty rows for data-less runs as MarketCurves, so both sheets list the
        // currencies waiting for data.
        WriteGrid(workbook, "LlfrMarketInputs", "LLFR market-zero inputs",
            "One currency per row: the market zeros at the LLFR component maturities (and beyond the FSP).",
            ["DataSetId", "Currency"], Series(data.LlfrMarketInputs, x => new object[] { x.DataSetId, x.Currency }, x => (x.MaturityYears, x.BasicZeroRate), dataSets.Select(p => new object[] { p.DataSet, p.Item2 })), rate: true,
            writeLong: () => WriteRows(workbook, "LlfrMarketInputs", "LLFR market-zero inputs",
                "Market zeros at the LLFR component maturities (and beyond the FSP).",
                MarketHeaders, data.LlfrMarketInputs.Select(x => new object[] { x.DataSetId, x.Currency, x.MaturityYears, x.BasicZeroRate })));

        // Always written long; the Boolean flags and the nullable peer country are written as they
        // are held.
        WriteRows(workbook, "CountryParameters", "Country, currency, euro-area, peer and EEA mapping",
            "Drives the issuer-currency risk-free curve, the government yield keys, peer-country handling and the macro VA.", CountryHeaders,
            data.CountryParameters.Select(x => new object[] { x.DataSetId, x.Country, x.Name, x.Currency, x.IsEuroArea, x.UsesPeer, x.PeerCountry, x.IsEea }));

        // One row per data set and parameter, the maturities across the columns (1Y, 2Y, …).
        WriteGrid(workbook, "InterestRateShocks", "Regulatory interest-rate shock parameters",
            "Relative and absolute up/down shocks and the down floor (rows) by maturity (columns) (Delegated Regulation (EU) 2026/269).",
            ["DataSetId", "Parameter"],
            data.InterestRateShocks.GroupBy(x => x.DataSetId).SelectMany(g => ShockParameters.Select((name, i) => (new object[] { g.Key, name },
                g.Select(x => (((double)x.MaturityYears), i switch { 0 => x.UpRelative, 1 => x.UpAbsolute, 2 => x.DownRelative, 3 => x.DownAbsolute, _ => x.DownFloor })).ToList()))).ToList(),
            rate: true,
            writeLong: () => WriteRows(workbook, "InterestRateShocks", "Regulatory interest-rate shock parameters",
                "Relative and absolute up/down shocks and the down floor by maturity (Delegated Regulation (EU) 2026/269).",
                IrShockHeaders, data.InterestRateShocks.Select(x => new object[]
                {
                    x.DataSetId, x.MaturityYears, x.UpRelative, x.UpAbsolute, x.DownRelative, x.DownAbsolute, x.DownFloor,
                })));

        // Cash flows: rows times the year columns of each FixedIncomeAsset and Liability — the calculated credit-spread sensitivity needs both.
        WriteGrid(workbook, "Cashflows", "Undertaking cash flows",
            "FixedIncomeAsset and Liability amounts per run (rows) by year (columns), for the calculated credit-spread sensitivity ratio.",
            ["RunId", "CashflowType"], Series(data.Cashflows, x => new object[] { x.RunId, x.CashflowType.ToString() }, x => ((double)x.Year, x.Amount)), rate: false,
            writeLong: () => WriteRows(workbook, "Cashflows", "Undertaking cash flows",
                "FixedIncomeAsset and Liability rows per run, for the calculated credit-spread sensitivity ratio.",
                CashHeaders, data.Cashflows.Select(x => new object[] { x.RunId, x.CashflowType.ToString(), x.Year, x.Amount })));

        // Always written long; Scope is written as its enum name, which the reader parses back.
        WriteRows(workbook, "PortfolioMix", "Government and corporate bond mix",
            "Government and corporate exposures per run and scope, normalised to bond-only weights for the currency and country RCS.",
            MixHeaders, data.PortfolioMixes.Select(x => new object[] { x.RunId, x.Scope.ToString(), x.GovernmentExposure, x.CorporateExposure }));

        // The value array follows ReferenceHeaders position by position, and columns 5, 14, 15 and
        // 16 (Composition and the three yield fields) receive percentage formats at the end of
        // Build.
        WriteRows(workbook, "ReferencePortfolio", "RCS reference-portfolio model bonds",
            "Composition, duration and frozen cash flows are inputs; the RFR currency, yield keys and EEA status are derived unless an override is entered.", ReferenceHeaders,
            data.ModelBonds.Select(x => new object[]
            {
                x.RunId, x.Scope.ToString(), x.BondType.ToString(), x.Name, x.Composition, x.DurationYears,
                x.IssuerCountry, x.Sector, x.Cqs, x.RfrCurrencyOverride, x.YieldKeyOverride, x.LtasKeyOverride, x.IsEeaGovernmentOverride,
                x.MarketYield, x.RiskCorrection, x.RiskCorrectedYield, x.FrozenMarketCashFlow, x.FrozenRfrCashFlow, x.FrozenRcCashFlow,
            }));

        // The three yield sheets are written the same way, each choosing a grid or the long layout
        // on its own.
        foreach (var (name, title, note, points) in new[]
        {
            ("GovRates", "Government market-yield curves", "Government yield curves keyed by issuer, euro area or peer-country proxy.", data.GovernmentRates),
            ("CorpRates", "Corporate market-yield curves", "Corporate duration/yield points by key; proxy rules apply when direct curves are absent.", data.CorporateRates),
            ("LTAS", "Long-term average spreads", "Government and corporate long-term average spreads used by the risk corrections.", data.Ltas),
        })
        {
            // The long writer is a local function so it can capture this iteration's sheet name,
            // texts and points. It serves both as the fallback handed to WriteGrid and as the
            // direct choice below.
            void WriteLong()
            {
                WriteRows(workbook, name, title, note, YieldHeaders, points.Select(x => new object[] { x.DataSetId, x.Key, x.MaturityYears, x.Yield }));
                // Column 4 is Yield. The format shows a percentage with ten decimals, a negative
                // value in red parentheses and zero as a dash.
                workbook.Worksheet(name).Column(4).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
            }

            var series = Series(points, x => new object[] { x.DataSetId, x.Key }, x => (x.MaturityYears, x.Yield));
            // A grid is chosen only when there are points, at most 60 distinct tenors, and at
            // least half the grid's cells filled. Example: 3 keys and 10 tenors need 15 or more
            // points, so 12 points give the long layout.
            var tenorCount = CurveGrid.Tenors(points.Select(x => x.MaturityYears), false).Count;
            // One row per key, the maturities across; a data set with too few common tenors takes the one-point-per-row sheet.
            if (points.Count > 0 && tenorCount <= 60 && points.Count >= 0.5 * tenorCount * series.Count)
                WriteGrid(workbook, name, title, note + " One key per row, the maturities across.", ["DataSetId", "Key"], series, rate: true,
                    writeLong: WriteLong);
            else
                WriteLong();
        }

        // Rate and exposure columns of the long sheets.
        foreach (var column in new[] { 20, 21, 22, 23, 25, 27, 28, 29, 30, 31, 32, 33, 34 })
            runs.Column(column).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
        // Columns 5 and 6 are UfrDiscrete and SteadyStateAlpha. These lookups by name succeed
        // because WriteRows always creates the sheet, even with no rows.
        workbook.Worksheet("CurrencyParameters").Column(5).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
        workbook.Worksheet("CurrencyParameters").Column(6).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
        // Composition, MarketYield, RiskCorrection and RiskCorrectedYield, at their positions in
        // ReferenceHeaders.
        foreach (var column in new[] { 5, 14, 15, 16 })
            workbook.Worksheet("ReferencePortfolio").Column(column).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
        // Columns 3 and 4 of PortfolioMix hold the government and corporate exposures.
        workbook.Worksheet("PortfolioMix").Column(3).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";
        workbook.Worksheet("PortfolioMix").Column(4).Style.NumberFormat.Format = "0.0000000000%;[Red](0.0000000000%);-";

        return workbook;
    }

    /// <summary>
    /// Lays out the skeleton every sheet except the Manifest shares: a title, a merged note in row
    /// 3, headers in row 5 and frozen panes above row 6. Every writer starts its data at row 6 on
    /// this basis.
    /// </summary>
    private static IXLWorksheet AddInputSheet(XLWorkbook workbook, string name, string title, string note, string[] headers)
    {
        var sheet = workbook.AddWorksheet(name);
        CurveDataWorkbooks.Title(sheet, headers.Length, title);
        // The note spans the header columns but at least two, so a one-column sheet still gets a
        // readable merged cell.
        var noteRange = sheet.Range(3, 1, 3, Math.Max(2, headers.Length));
        noteRange.Merge();
        noteRange.FirstCell().Value = note;
        noteRange.Style.Fill.BackgroundColor = CurveDataWorkbooks.Light;
        noteRange.Style.Alignment.WrapText = true;
        CurveDataWorkbooks.Header(sheet, 5, headers);
        sheet.SheetView.FreezeRows(5);
        // All header columns first get width 16, and the key column 1 is then widened to 22.
        sheet.Columns(1, headers.Length).Width = 16;
        sheet.Column(1).Width = 22;
        return sheet;
    }

    /// <summary>
    /// Column order of the Runs sheet. The writer places values by these positions, and the
    /// percentage formats in Build use fixed numbers from this list.
    /// </summary>
    private static readonly string[] RunHeaders = ["RunId", "ValuationDate", "Currency", "Country", "RcsMode", "CssrMode", "UseUSA", "UseMacroVA",
        "RoundingMode", "ApplyVA", "RecalculateVAUnderKRD", "RecalculateRcsUnderKRD", "ApplyKrdToLlfrMarketInputs", "CurveParameterMode", "CurveDataSetId", "RcsCurveDataSetId", "ApplicationYear", "ConvergenceRegime",
        "FspYears", "UfrDiscrete", "Alpha", "LlfrContinuous", "FirstLlfrWeight", "MaxMaturityYears", "GeneralApplicationRatio", "MacroCountryMultiple",
        "MacroTrigger", "MacroScale", "UsaCap", "DirectCssr", "PublishedCurrencyRcs", "PublishedCountryRcs", "OwnPortfolioRcs", "Dtar",
        "FiMarketValueMode", "ObservedFiMarketValue", "AssetMarketSpreadBps", "KeyRateShockBps", "KeyRateBucketSet",
        "CalculateRegulatoryIrShocks", "IrShockDataSetId", "UfrStressBps", "RcsDataSetId"];

    private static readonly string[] MarketHeaders = ["DataSetId", "Currency", "MaturityYears", "BasicZeroRate"];
    private static readonly string[] CurrencyParameterHeaders = ["DataSetId", "Currency", "Name", "FspYears", "UfrDiscrete", "SteadyStateAlpha", "DltTenors", "Instrument", "CouponFrequency", "CuraBps", "Source"];
    private static readonly string[] ConvergenceHeaders = ["DataSetId", "Currency", "ApplicationYear", "Regime", "Alpha"];
    private static readonly string[] LlfrComponentHeaders = ["DataSetId", "Currency", "MaturityYears", "Weight"];
    private static readonly string[] CountryHeaders = ["DataSetId", "Country", "Name", "Currency", "IsEuroArea", "UsesPeer", "PeerCountry", "IsEea"];
    /// <summary>
    /// The index of each name is the parameter slot shared by the shock grid reader, the grid
    /// writer's switch and the InterestRateShockInput argument order, so reordering it changes what
    /// each value means.
    /// </summary>
    private static readonly string[] ShockParameters = ["UpRelative", "UpAbsolute", "DownRelative", "DownAbsolute", "DownFloor"];
    /// <summary>
    /// The long shock layout puts DataSetId and MaturityYears first and then the five parameters in
    /// ShockParameters order.
    /// </summary>
    private static readonly string[] IrShockHeaders = ["DataSetId", "MaturityYears", ..ShockParameters];
    private static readonly string[] CashHeaders = ["RunId", "CashflowType", "Year", "Amount"];
    private static readonly string[] MixHeaders = ["RunId", "Scope", "GovernmentExposure", "CorporateExposure"];
    private static readonly string[] ReferenceHeaders = ["RunId", "Scope", "BondType", "Name", "Composition", "DurationYears", "IssuerCountry", "Sector", "Cqs",
        "RfrCurrencyOverride", "YieldKeyOverride", "LtasKeyOverride", "IsEeaGovernmentOverride", "MarketYield", "RiskCorrection", "RiskCorrectedYield", "FrozenMarketCashFlow", "FrozenRfrCashFlow", "FrozenRcCashFlow"];
    private static readonly string[] YieldHeaders = ["DataSetId", "Key", "MaturityYears", "Yield"];

    /// <summary>Groups items by their key columns into one tenor series each, in first-encounter order — keys, then the (maturity, value)
    /// points; extra (key-only) series are written even when empty, so a chosen data set always keeps its sheet.</summary>
    private static List<(object[] Keys, List<(double M, double V)> Points)> Series<T>(
        IEnumerable<T> items, Func<T, object[]> keys, Func<T, (double M, double V)> point, IEnumerable<object[]>? extra = null)
    {
        // The key lookup is case-insensitive, so keys differing only in case, such as "eur" and
        // "EUR", share one series, and the first key's spelling is the one written.
        var series = new List<(object[] Keys, List<(double M, double V)> Points)>();
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var key = keys(item);
            var signature = string.Join("\u001F", key.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            if (!index.TryGetValue(signature, out var at)) { index[signature] = at = series.Count; series.Add((key, [])); }
            series[at].Points.Add(point(item));
        }
        // Extra keys that already have a series are skipped by TryAdd; new ones get an empty point
        // list and appear after all data-bearing series.
        foreach (var key in extra ?? [])
            if (index.TryAdd(string.Join("\u001F", key.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))), series.Count))
                series.Add((key, []));
        return series;
    }

    /// <summary>Writes a grid sheet or, when a series repeats a tenor, the one-value-per-row sheet <paramref name="writeLong"/> writes.</summary>
    private static void WriteGrid(XLWorkbook workbook, string name, string title, string note, string[] keyHeaders,
        IReadOnlyList<(object[] Keys, List<(double M, double V)> Points)> series, bool rate, Action writeLong)
    {
        // If any series lists the same maturity twice, a grid cell would have to hold two values,
        // so the whole sheet is written by the long writer instead.
        if (!series.All(x => CurveGrid.Unique(x.Points.Select(p => p.M))))
        {
            writeLong();
            return;
        }
        // The tenor columns are the union of all series' maturities, so one series' tenor creates
        // a column, left empty, for every other series.
        var tenors = CurveGrid.Tenors(series.SelectMany(x => x.Points.Select(p => p.M)), false);
        // Each row is the key values followed by CurveGrid.Values for the shared tenor list, one
        // entry per tenor column.
        var rows = series.Select(x => x.Keys.Concat(CurveGrid.Values(tenors, x.Points)).ToArray()).ToList();
        WriteTable(workbook, name, title, note, [.. keyHeaders, .. tenors.Select(CurveGrid.Header)], rows, keyHeaders.Length);
        var sheet = workbook.Worksheet(name);
        // Percentage format covers the tenor block from row 6 to the last data row, and at least
        // row 6 when there are no rows. Example: 2 key columns, 10 tenors and 3 rows format rows
        // 6–8, columns 3–12.
        if (rate && tenors.Count > 0)
            sheet.Range(6, keyHeaders.Length + 1, Math.Max(6, 5 + rows.Count), keyHeaders.Length + tenors.Count).Style.NumberFormat.Format = "0.0000%";
    }

    /// <summary>
    /// A WriteRows sheet made narrower for value columns, with the key columns frozen so they stay
    /// visible while scrolling across the tenors.
    /// </summary>
    private static void WriteTable(XLWorkbook workbook, string name, string title, string note, string[] headers, IReadOnlyList<object[]> rows, int keyColumns)
    {
        WriteRows(workbook, name, title, note, headers, rows);
        var sheet = workbook.Worksheet(name);
        for (var column = keyColumns + 1; column <= headers.Length; column++)
            sheet.Column(column).Width = 10;
        sheet.SheetView.FreezeColumns(keyColumns);
    }

    /// <summary>
    /// Lets optional texts be written as empty cells rather than blank strings.
    /// </summary>
    private static string? NullIfBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// Writes the shared skeleton and one row per value array from row 6, in the order given; the
    /// arrays must match the header order position by position.
    /// </summary>
    private static void WriteRows(XLWorkbook workbook, string name, string title, string note, string[] headers, IEnumerable<object[]> rows)
    {
        var sheet = AddInputSheet(workbook, name, title, note, headers);
        var line = 6;
        foreach (var values in rows)
        {
            CurveDataWorkbooks.WriteRow(sheet, line, values);
            line++;
        }
        // Input colouring only when at least one row was written, so an empty sheet keeps just its
        // title, note and headers.
        if (line > 6) CurveDataWorkbooks.PaintInput(sheet.Range(6, 1, line - 1, headers.Length));
    }
}
