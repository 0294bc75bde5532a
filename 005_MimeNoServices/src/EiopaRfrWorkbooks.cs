/*
 * Reads the two kinds of EIOPA Solvency II workbooks and uses them to update a curve data
 * workbook. A workbook's kind is decided from its sheet names. Parameter workbooks become one
 * EiopaCurrencyParameters per currency code, and portfolio workbooks become compositions and model
 * bonds. UpdateCurveData loads the curve data once, then applies every given workbook in order:
 * parameters through ApplyParameters, portfolios through EiopaRfrParameters.ApplyPortfolios. It
 * writes the output only after all of them have been read and applied. Each public reader opens
 * and disposes its own workbook, and the internal overloads work on a workbook the caller already
 * holds.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.SolvencyIi;

namespace MimeNo.Services;

/// <summary>
/// Detects and reads the EIOPA workbooks of the monthly Solvency II update and
/// turns them into the data the engine reads, without dialogs or windows:
/// the risk-free rate parameter workbook (currency parameters, DLT maturities
/// and LLFR weights) and the representative portfolio workbook (bond weights,
/// durations and cash-flow quantities).
/// </summary>
public static class EiopaRfrWorkbooks
{
    /// <summary>
    /// Matches exactly three uppercase letters. It is used both to find the row of currency codes
    /// in Other Parameters and to pick the currency columns in the DLT header row.
    /// </summary>
    private static readonly Regex CurrencyCode = new("^[A-Z]{3}$", RegexOptions.CultureInvariant);

    /// <summary>Which EIOPA workbook this is, decided by its sheets.</summary>
    public static EiopaWorkbookKind DetectKind(string path)
    {
        // The workbook is disposed as soon as its kind is known, so ReadParameters and
        // ReadPortfolios open the file again.
        using var workbook = Open(path);
        return DetectKind(workbook);
    }

    internal static EiopaWorkbookKind DetectKind(XLWorkbook workbook)
    {
        // Parameters is tested first, so a workbook that has both sets of sheets counts as a
        // parameter workbook.
        if (workbook.TryGetWorksheet("Other Parameters", out _) &&
            workbook.TryGetWorksheet("DLT Points & LLFR Weights", out _))
            return EiopaWorkbookKind.Parameters;
        // Only a sheet name starting with Cu_Overall is checked here; the Co_ sheets are required
        // later, when ReadPortfolios calls Table and throws if one is missing.
        if (workbook.Worksheets.Any(w => w.Name.StartsWith("Cu_Overall", StringComparison.OrdinalIgnoreCase)))
            return EiopaWorkbookKind.Portfolios;
        return EiopaWorkbookKind.Unknown;
    }

    /// <summary>Reads the parameter workbook: one block per currency, and the
    /// FSP, UFR, instrument type, swap coupon frequency and currency risk
    /// adjustment of every one of them, plus the DLT maturity list and LLFR
    /// weights of each.</summary>
    public static List<EiopaCurrencyParameters> ReadParameters(string path)
    {
        using var workbook = Open(path);
        return ReadParameters(workbook, Path.GetFileName(path));
    }

    /// <summary>
    /// The DetectKind check repeats the one in UpdateCurveData, so this overload can also be called
    /// directly with any workbook.
    /// </summary>
    internal static List<EiopaCurrencyParameters> ReadParameters(XLWorkbook workbook, string file)
    {
        if (DetectKind(workbook) != EiopaWorkbookKind.Parameters)
            throw new InvalidDataException(file + " is not an EIOPA parameter workbook: it needs the sheets " +
                                           "Other Parameters and DLT Points & LLFR Weights.");
        var other = workbook.Worksheet("Other Parameters");
        var (currencyRow, codes) = CurrencyRow(other) ??
                                   throw new InvalidDataException(file + ", Other Parameters: no row of currency codes.");
        // Labels such as FSP and UFR are read from the column just left of the leftmost currency
        // column.
        var labelColumn = codes.Values.Min() - 1;
        var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // LastRowUsed cannot be null here, because CurrencyRow has already found a used row on
        // this sheet.
        for (int row = currencyRow + 1; row <= other.LastRowUsed()!.RowNumber(); row++)
        {
            var label = other.Cell(row, labelColumn).GetString().Trim();
            // If a label appears twice, the lower row wins, because each later row overwrites the
            // dictionary entry.
            if (label.Length > 0) labels[label] = row;
        }

        // Returns an empty string when the label row is absent, so a missing Instrument Type gives
        // an empty type rather than an error.
        string Text(string label, string currency) =>
            labels.TryGetValue(label, out var row) ? other.Cell(row, codes[currency]).GetString().Trim() : string.Empty;
        // Returns null when the label is absent or the cell is empty. Otherwise it takes a finite
        // numeric cell value, and falls back to parsing the cell text with the invariant culture,
        // so a value stored as "4.2" still reads as 4.2.
        double? Number(string label, string currency)
        {
            if (!labels.TryGetValue(label, out var row)) return null;
            var cell = other.Cell(row, codes[currency]);
            if (cell.IsEmpty()) return null;
            if (cell.TryGetValue(out double d) && double.IsFinite(d)) return d;
            return double.TryParse(cell.GetString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed : null;
        }

        // DLT points & LLFR weights: column headers are currencies, the rows
        // below each hold a maturity and that currency's weight.
        var dlt = workbook.Worksheet("DLT Points & LLFR Weights");
        // The first used cell whose trimmed text is Maturity, in any case, fixes both the header
        // row and the maturity column.
        var header = dlt.CellsUsed().FirstOrDefault(c => c.GetString().Trim()
                         .Equals("Maturity", StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidDataException(file + ", DLT Points & LLFR Weights: no Maturity column.");
        int headerRow = header.Address.RowNumber;
        int maturityColumn = header.Address.ColumnNumber;
        var weightColumns = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only header cells right of the Maturity column that look like currency codes become
        // weight columns. If a code repeats, the rightmost column is kept.
        foreach (var cell in dlt.Row(headerRow).CellsUsed().Where(c => c.Address.ColumnNumber > maturityColumn))
        {
            var code = cell.GetString().Trim();
            if (CurrencyCode.IsMatch(code)) weightColumns[code] = cell.Address.ColumnNumber;
        }
        var points = new Dictionary<string, List<(double maturity, double weight)>>(StringComparer.Ordinal);
        foreach (var (code, weightColumn) in weightColumns)
        {
            var list = new List<(double, double)>();
            for (int row = headerRow + 1; row <= dlt.LastRowUsed()!.RowNumber(); row++)
            {
                var maturityCell = dlt.Cell(row, maturityColumn);
                // Rows whose maturity is empty or not numeric are skipped. A missing or
                // non-numeric weight is stored as 0, which the filters below then drop.
                if (maturityCell.IsEmpty() || !maturityCell.TryGetValue(out double maturity)) continue;
                var weightCell = dlt.Cell(row, weightColumn);
                list.Add((maturity, !weightCell.IsEmpty() && weightCell.TryGetValue(out double weight) ? weight : 0d));
            }
            points[code] = list;
        }

        // A single flag for the whole workbook: it is false for every currency when any used cell
        // of the Overview sheet contains the removal phrase. It stays true when there is no
        // Overview sheet.
        bool valid = !Overview(workbook).Contains(
            "removed from the list of relevant currencies", StringComparison.OrdinalIgnoreCase);
        var result = new List<EiopaCurrencyParameters>();
        foreach (var code in codes.Keys)
        {
            // FSP and UFR are required; FSP is rounded to a whole maturity, so 20.0 becomes 20.
            int fsp = (int)Math.Round(Number("FSP", code) ?? throw new InvalidDataException(
                $"{file}, Other Parameters: no FSP for {code}."));
            double ufr = Number("UFR", code) ?? throw new InvalidDataException(
                $"{file}, Other Parameters: no UFR for {code}.");
            var type = Text("Instrument Type", code).ToUpperInvariant();
            if (type == "GVT") type = "GOV";
            // A missing coupon frequency becomes 0, and a missing currency risk adjustment becomes
            // 0 as well.
            int coupon = (int)Math.Round(Number("Swap Coupon Frequency", code) ?? 0);
            // The adjustment fraction is scaled by 10000 and rounded to six decimals, so 0.0035
            // becomes 35.
            double adjustment = Math.Round((Number("Currency Risk Adjustment", code) ?? 0) * 10000, 6);
            var currencyPoints = points.TryGetValue(code, out var own) ? own :
                                 points.TryGetValue("EUR", out var euro) && code == "DKK" ? euro : null; // DKK shares the EUR schedule
            // Below the FSP, only maturities with a weight of 1 (within 1e-9) count as DLT points;
            // at or above the FSP, any positive weight counts. With FSP 20 and rows (10,1),
            // (12,0.4) and (20,0.5), the maturities are 10 and 20.
            var maturities = currencyPoints == null ? new List<double>()
                : currencyPoints.Where(v => (v.maturity < fsp && Math.Abs(v.weight - 1) < 1e-9) ||
                                            (v.maturity >= fsp && v.weight > 0)).Select(v => v.maturity).ToList();
            // LLFR weights take only maturities at or above the FSP. When a currency has no
            // schedule, or none of its points pass the filter, the single pair (FSP, 1) is used
            // instead.
            var weights = currencyPoints?.Where(v => v.maturity >= fsp && v.weight > 0).Select(v => (v.maturity, v.weight)).ToList();
            if (weights is null or { Count: 0 }) weights = [(fsp, 1d)];
            result.Add(new EiopaCurrencyParameters(
                code, Name(code), type, coupon, fsp, ufr,
                DltTenors.Format(maturities), weights, adjustment, valid));
        }
        return result;
    }

    /// <summary>Reads a representative portfolio workbook into the portfolio
    /// definitions the engine reads: one bond per held position with its weight,
    /// duration and MYCF, RFRCF and RCYCF values, one composition per
    /// portfolio and scope.</summary>
    public static EiopaRepresentativePortfolios ReadPortfolios(string path)
    {
        using var workbook = Open(path);
        return ReadPortfolios(workbook, Path.GetFileName(path));
    }

    /// <summary>
    /// Fills the result in a fixed order: the reference date from Overview, then for the Cu scope
    /// and then the Co scope, the compositions from the _Overall table followed by the bonds of the
    /// Gov and Corp tables.
    /// </summary>
    internal static EiopaRepresentativePortfolios ReadPortfolios(XLWorkbook workbook, string file)
    {
        if (DetectKind(workbook) != EiopaWorkbookKind.Portfolios)
            throw new InvalidDataException(file + " is not an EIOPA representative portfolio workbook: " +
                                           "it needs the Cu_ and Co_ sheets.");
        var result = new EiopaRepresentativePortfolios { Source = file };
        // The reference date is optional. A date cell is written as yyyy-MM-dd, any other value as
        // its trimmed text, and it stays unset when there is no Overview sheet or no value right
        // of the label.
        if (workbook.TryGetWorksheet("Overview", out var overview))
        {
            var label = overview.CellsUsed().FirstOrDefault(c => c.GetString().Trim()
                .Equals("Reference Date", StringComparison.OrdinalIgnoreCase));
            if (label is not null)
            {
                var cell = overview.Row(label.Address.RowNumber).CellsUsed()
                    .FirstOrDefault(c => c.Address.ColumnNumber > label.Address.ColumnNumber);
                if (cell is not null) result.ReferenceDate = cell.TryGetValue(out DateTime d)
                    ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : cell.GetString().Trim();
            }
        }
        foreach (var (prefix, scope) in new[] { ("Cu", ScopeType.Currency), ("Co", ScopeType.Country) })
        {
            var overall = Table(workbook, prefix + "_Overall", file);
            foreach (var (portfolio, row) in overall.Rows)
            {
                // Takes the first column whose name starts with Gov or Corp. It throws when no
                // such column exists or the cell was null, meaning empty, non-numeric or not
                // finite in Table.
                double Share(Dictionary<string, double?> v, string start) =>
                    v.FirstOrDefault(x => x.Key.StartsWith(start, StringComparison.OrdinalIgnoreCase)).Value
                    ?? throw new InvalidDataException($"{file}, {prefix}_Overall: no {start}. Bonds share for {portfolio}.");
                result.Compositions.Add(new EiopaPortfolioComposition(
                    portfolio, scope, Share(row, "Gov"), Share(row, "Corp")));
            }
            foreach (var (bondType, typeName) in new[] { ("Gov", BondType.Government), ("Corp", BondType.Corporate) })
            {
                var weight = Table(workbook, $"{prefix}_{bondType}_Weight", file);
                var dur = Table(workbook, $"{prefix}_{bondType}_Dur", file);
                var mycf = Table(workbook, $"{prefix}_{bondType}_MYCF", file);
                var rfrcf = Table(workbook, $"{prefix}_{bondType}_RFRCF", file);
                var rcycf = Table(workbook, $"{prefix}_{bondType}_RCYCF", file);
                // One bond is created for each positive weight cell, with the bond's column name
                // as its identifier. The duration of the same portfolio and bond is required,
                // while MYCF, RFRCF and RCYCF may be null.
                foreach (var (portfolio, row) in weight.Rows)
                    foreach (var (bond, value) in row)
                    {
                        // Zero and missing cells carry no position.
                        if (value is null or <= 0) continue;
                        double duration = dur.Value(portfolio, bond) ?? throw new InvalidDataException(
                            $"{file}, {prefix}_{bondType}_Dur: no duration for {portfolio} {bond}.");
                        result.Bonds.Add(new EiopaModelBond(portfolio, scope, typeName, bond, value.Value, duration,
                            mycf.Value(portfolio, bond), rfrcf.Value(portfolio, bond), rcycf.Value(portfolio, bond)));
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// Updates a curve data workbook (single-company or consolidation-book) from
    /// EIOPA workbooks, each detected by its own content: parameter workbooks
    /// and representative portfolio workbooks. The result is written to the
    /// output path. Returns one line per change, for the log and the
    /// completion message.
    /// </summary>
    public static List<string> UpdateCurveData(string curveDataPath, IReadOnlyList<string> eiopaFiles, string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(curveDataPath);
        ArgumentNullException.ThrowIfNull(eiopaFiles);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        if (eiopaFiles.Count == 0) throw new ArgumentException("Choose at least one EIOPA workbook.", nameof(eiopaFiles));
        // Only Solvency II or combined curve data workbooks are accepted; any other kind is
        // rejected before an EIOPA file is opened.
        var kind = CurveDataWorkbooks.DetectKind(curveDataPath);
        if (kind is not (CurveDataWorkbookKind.SolvencyII or CurveDataWorkbookKind.Combined))
            throw new InvalidDataException(Path.GetFileName(curveDataPath) + " is not a curve data workbook " +
                                           "with Solvency II sheets.");
        CurveDataBook? book = null;
        AlvirioCurveData data;
        // A combined workbook is read as a whole book and its Solvency II part is changed in
        // place, so writing the book back keeps its other parts.
        if (kind == CurveDataWorkbookKind.Combined)
        {
            book = CurveDataBookWorkbook.Read(curveDataPath);
            data = book.SolvencyIi ?? throw new InvalidDataException(
                Path.GetFileName(curveDataPath) + " has no Solvency II sheets.");
        }
        else
        {
            data = AlvirioCurveDataWorkbook.Read(curveDataPath);
        }
        var log = new List<string>();
        // Files are applied one after another against the same data. An unrecognised file throws
        // in the middle of the loop, and because writing happens after the loop, nothing is
        // written in that case.
        foreach (var file in eiopaFiles)
        {
            var name = Path.GetFileName(file);
            switch (DetectKind(file))
            {
                case EiopaWorkbookKind.Parameters:
                    log.AddRange(ApplyParameters(data, ReadParameters(file), name));
                    break;
                case EiopaWorkbookKind.Portfolios:
                    var portfolios = ReadPortfolios(file);
                    var changed = EiopaRfrParameters.ApplyPortfolios(data, portfolios);
                    // When ApplyPortfolios reports no change, the log still gets one line for the
                    // file, explaining why.
                    log.Add(changed.Count > 0
                        ? name + " (reference date " + portfolios.ReferenceDate + "): " + string.Join("; ", changed)
                        : name + ": no run uses a representative portfolio (RcsMode ModelBond) or a euro-area " +
                          "country; nothing to change.");
                    break;
                default:
                    throw new InvalidDataException(name + " is not an EIOPA parameter or representative portfolio workbook.");
            }
        }
        // The output path may differ from the input path; the input file itself is only read.
        if (book is not null) CurveDataBookWorkbook.Write(outputPath, book);
        else AlvirioCurveDataWorkbook.Write(outputPath, data);
        return log;
    }

    /// <summary>
    /// Applies one parameter workbook's currencies to the data sets the runs
    /// use (curve and RCS sets, an empty one read as GLOBAL) that already list
    /// the currency, or to the first run's set where none does.
    /// Returns one line per set of what changed.
    /// </summary>
    internal static List<string> ApplyParameters(AlvirioCurveData data, IReadOnlyList<EiopaCurrencyParameters> currencies, string file)
    {
        // Each run contributes both its curve set and its RCS set. Blank ids become GLOBAL, and
        // ids are trimmed and de-duplicated ignoring case.
        var sets = data.Runs.SelectMany(r => new[] { r.CurveDataSetId, r.RcsCurveDataSetId })
            .Select(x => string.IsNullOrWhiteSpace(x) ? "GLOBAL" : x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The fallback set is the first run's curve set, or GLOBAL when there are no runs or the
        // id is empty; with no runs at all, it is the only set.
        var mainSet = data.Runs.FirstOrDefault()?.CurveDataSetId is { Length: > 0 } s ? s.Trim() : "GLOBAL";
        if (sets.Count == 0) sets.Add(mainSet);
        var affected = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var currency in currencies)
        {
            // A currency goes to every used set that already has parameters for it, and otherwise
            // to the fallback set. For example, if runs use sets A and B and only B lists EUR,
            // then EUR updates B, while a currency listed in neither updates A.
            var targets = sets.Where(set => data.CurrencyParameters.Any(p =>
                    p.DataSetId.Equals(set, StringComparison.OrdinalIgnoreCase) &&
                    p.Currency.Equals(currency.Currency, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (targets.Count == 0) targets.Add(mainSet);
            foreach (var target in targets)
            {
                // Each currency is applied alone, with a source text that gets a note appended
                // when the currency is not marked relevant.
                EiopaRfrParameters.Apply(data, target, [currency], file +
                    (currency.Relevant ? string.Empty : ": EIOPA's recommended parameters; not a relevant currency"));
                (affected.TryGetValue(target, out var list) ? list : affected[target] = []).Add(currency.Currency);
            }
        }
        // One log line per affected set, naming every currency written to it.
        return affected.Select(x => file + ": data set " + x.Key + " — FSP, UFR, convergence speeds, DLT " +
                                    "maturities and LLFR weights of " + string.Join(", ", x.Value)).ToList();
    }

    /// <summary>
    /// The workbook is built from an in-memory, read-only copy of the file's bytes.
    /// </summary>
    private static XLWorkbook Open(string path) =>
        new(new MemoryStream(CurveDataWorkbooks.ReadBytes(path).Bytes, writable: false));

    /// <summary>
    /// All used cell texts of the Overview sheet are joined with spaces, so a phrase held in a
    /// single cell can be searched with Contains.
    /// </summary>
    private static string Overview(XLWorkbook workbook) =>
        workbook.TryGetWorksheet("Overview", out var overview)
            ? string.Join(" ", overview.CellsUsed().Select(c => c.GetString()))
            : string.Empty;

    /// <summary>The row of currency codes in the parameter sheet, as a map from
    /// code to column.</summary>
    private static (int row, Dictionary<string, int> codes)? CurrencyRow(IXLWorksheet sheet)
    {
        foreach (var row in sheet.RowsUsed())
        {
            var codes = row.CellsUsed().Where(c => CurrencyCode.IsMatch(c.GetString().Trim()))
                .GroupBy(c => c.GetString().Trim()).ToDictionary(g => g.Key, g => g.First().Address.ColumnNumber, StringComparer.Ordinal);
            if (codes.Count > 0) return (row.RowNumber(), codes);
        }
        return null;
    }

    /// <summary>A portfolio table (Overall, Weight, Dur, MYCF, RFRCF, RCYCF): a
    /// Currency or Country column naming the portfolio, and one column per bond
    /// to its right; <c>null</c> where the cell is empty, not a number or not
    /// finite.</summary>
    private static PortfolioTable Table(XLWorkbook workbook, string prefix, string file)
    {
        // Uses the first sheet whose name starts with the given prefix, ignoring case. The header
        // is the first cell whose trimmed text is exactly Currency or Country, matched
        // case-sensitively.
        var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException(file + ": no sheet " + prefix + "….");
        var header = sheet.CellsUsed().FirstOrDefault(c => c.GetString().Trim() is "Currency" or "Country")
                     ?? throw new InvalidDataException(file + ", " + sheet.Name + ": no Currency or Country column.");
        // Every non-blank header right of the Currency or Country cell becomes a column. Under a
        // repeated header name, the later column overwrites the earlier one in each row's
        // dictionary.
        var columns = sheet.Row(header.Address.RowNumber).CellsUsed()
            .Where(c => c.Address.ColumnNumber > header.Address.ColumnNumber).Select(c => (c.GetString().Trim(), c.Address.ColumnNumber))
            .Where(c => c.Item1.Length > 0).ToList();
        var table = new PortfolioTable();
        for (int row = header.Address.RowNumber + 1; row <= sheet.LastRowUsed()!.RowNumber(); row++)
        {
            var portfolio = sheet.Cell(row, header.Address.ColumnNumber).GetString().Trim();
            // Rows with a blank portfolio name are skipped, so gaps and trailing notes below the
            // table add no rows.
            if (portfolio.Length == 0) continue;
            var values = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            foreach (var (columnName, column) in columns)
            {
                var cell = sheet.Cell(row, column);
                values[columnName] = cell.IsEmpty() || !cell.TryGetValue(out double v) || !double.IsFinite(v) ? null : v;
            }
            table.Rows.Add((portfolio, values));
        }
        return table;
    }

    /// <summary>
    /// Codes without a listed name use the code itself as their name.
    /// </summary>
    private static string Name(string currency) => currency switch
    {
        "EUR" => "Euro", "CHF" => "Swiss franc", "CZK" => "Czech koruna", "DKK" => "Danish krone",
        "HUF" => "Hungarian forint", "ISK" => "Icelandic króna", "NOK" => "Norwegian krone",
        "PLN" => "Polish zloty", "RON" => "Romanian leu", "SEK" => "Swedish krona",
        "AUD" => "Australian dollar", "CAD" => "Canadian dollar", "CNY" => "Renminbi-yuan",
        "GBP" => "Pound sterling", "JPY" => "Japanese yen", "USD" => "US dollar",
        "COP" => "Colombian peso", "HKD" => "Hong Kong dollar", "TWD" => "New Taiwan dollar",
        _ => currency,
    };

    /// <summary>
    /// A list of portfolio rows in sheet order, each holding its column values looked up by name,
    /// ignoring case.
    /// </summary>
    private sealed class PortfolioTable
    {
        public List<(string portfolio, Dictionary<string, double?> values)> Rows { get; } = new();
        /// <summary>
        /// Looks up the first row whose portfolio name matches, ignoring case. It returns null when
        /// no row matches, because the default tuple has null values, and also when the column is
        /// absent or its cell was null.
        /// </summary>
        public double? Value(string portfolio, string column) =>
            Rows.FirstOrDefault(r => r.portfolio.Equals(portfolio, StringComparison.OrdinalIgnoreCase)).values is { } v
                && v.TryGetValue(column, out var value) ? value : null;
    }
}
