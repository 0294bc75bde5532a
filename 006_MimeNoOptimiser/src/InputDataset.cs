/*
 * Turns a saved PortfolioInput into a sorted list of named, grouped views, each producing a
 * DataTable on demand. InputCatalogue.Create reflects over the input's enumerable properties and
 * picks a builder for each. Most get a generic reflection-based record table, while bonds, sector
 * correlations and swap flows get custom layouts. It then adds three bond cashflow matrices.
 * InputDataset keeps only the builder delegate, so no table exists until Build runs, and Build
 * also appends a combined text column for searching.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace MimeNo.Optimiser;

/// <summary>
/// Count and Note are supplied by the catalogue, not read from the built table, so Count can differ
/// from the number of rows Build returns.
/// </summary>
public sealed class InputDataset
{
    public string Name { get; }
    public string Group { get; }
    public int Count { get; }
    public string Note { get; }
    /// <summary>
    /// With Name "Bonds" and Count 1234 under an en-US culture this gives "Bonds (1,234)".
    /// </summary>
    public string Label => $"{Name} ({Count.ToString("N0", CultureInfo.CurrentCulture)})";
    public InputDataset(string name, string group, int count, string note, Func<DataTable> build) { Name = name; Group = group; Count = count; Note = note; _build = build; }
    private readonly Func<DataTable> _build;

    /// <summary>Adds one searchable combined value column.</summary>
    public DataTable Build()
    {
        // The delegate runs on every call, so each Build returns a new table.
        DataTable result = _build();
        // Underscores are prefixed until the name is free, so if "__Search" already exists the
        // column becomes "___Search".
        string search = "__Search";
        while (result.Columns.Contains(search)) search = "_" + search;
        result.Columns.Add(search, typeof(string));
        // The chosen name is stored on the table so callers can find the search column without
        // assuming "__Search".
        result.ExtendedProperties["SearchColumn"] = search;
        // ItemArray already includes the new, still empty search column, which adds an empty
        // trailing piece. Dates are written as yyyy-MM-dd whatever the culture, while other values
        // use the current culture.
        foreach (DataRow row in result.Rows) row[search] = string.Join(" ", row.ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.CurrentCulture)));
        return result;
    }
}

/// <summary>
/// Catches every array/list property in the saved portfolio input and adds a deliberate
/// curated display where the saved representation is sparse or JSON-shaped. Bonds also gets
/// real date/number columns because its imported fields vary by mapping.
/// </summary>
public static class InputCatalogue
{
    public static List<InputDataset> Create(PortfolioInput p)
    {
        var result = new List<InputDataset>();
        // Strings are excluded because string itself implements IEnumerable.
        foreach (var property in typeof(PortfolioInput).GetProperties().Where(prop => typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) && prop.PropertyType != typeof(string)))
        {
            if (property.Name == nameof(PortfolioInput.ScenarioChanges)) continue;
            // Properties whose value is null are skipped, so they get no dataset at all.
            if (property.GetValue(p) is not IEnumerable source || source is string) continue;
            int count = source.Cast<object>().Count();
            // For the swap matrix the count is the number of SwapMatrixLegs entries rather than
            // individual flows, because the matrix shows one row per leg.
            if (property.Name == nameof(PortfolioInput.SwapMatrixFlows)) count = p.SwapMatrixLegs.Count;
            // The lambdas capture p and source and only run when Build is called, so the input
            // must not be changed in between if the counts are to match.
            Func<DataTable> builder = property.Name switch
            {
                nameof(PortfolioInput.Bonds) => () => Bonds(p),
                nameof(PortfolioInput.SectorCorrelations) => () => Correlation(p),
                nameof(PortfolioInput.SwapMatrixFlows) => () => SwapMatrix(p),
                _ => () => Records(source, property.PropertyType.GenericTypeArguments.LastOrDefault() ?? typeof(string))
            };
            // Settings entries are key/value pairs, so they are mapped to InputSetting records to
            // produce Key and Value columns.
            if (property.Name == nameof(PortfolioInput.Settings)) builder = () => Records(p.Settings.Select(k => new InputSetting(k.Key, k.Value)), typeof(InputSetting));
            result.Add(new InputDataset(property.Name == nameof(PortfolioInput.SwapMatrixFlows) ? "Swap cashflow matrix" : property.Name, Category(property.Name), count, Note(property.Name), builder));
        }
        // The three matrix views share one builder and differ only in the series filter and their
        // lot list.
        foreach (var (series, name, lots) in new[] { ("COUPON", "Coupon matrix", p.CouponMatrixLots), ("PRINCIPAL", "Principal matrix", p.PrincipalMatrixLots), ("TOTAL", "Total cashflow matrix", p.TotalMatrixLots) })
            result.Add(new InputDataset(name, "Bond cashflows", lots.Count, "Local-currency amounts per 100 nominal; date headers come from the shared Calendar. These are imported entries, including any inactive previews.", () => BondMatrix(p, series, lots)));
        // Datasets are grouped first and then sorted alphabetically by name inside each group.
        return result.OrderBy(d => d.Group).ThenBy(d => d.Name).ToList();
    }
    /// <summary>
    /// Any property not listed here falls into "Liabilities and future cash".
    /// </summary>
    private static string Category(string name) => name switch { nameof(PortfolioInput.Settings) or nameof(PortfolioInput.Calendar) => "Portfolio and dates", nameof(PortfolioInput.Bonds) or nameof(PortfolioInput.BondTerms) or nameof(PortfolioInput.CustomFields) => "Bond data", nameof(PortfolioInput.MatrixFlows) or nameof(PortfolioInput.CashflowOverrides) or nameof(PortfolioInput.CouponMatrixLots) or nameof(PortfolioInput.CreditCostTables) or nameof(PortfolioInput.PrincipalMatrixLots) or nameof(PortfolioInput.TotalMatrixLots) => "Bond cashflows", nameof(PortfolioInput.FxCurves) or nameof(PortfolioInput.CurveOptions) or nameof(PortfolioInput.InflationCurves) or nameof(PortfolioInput.Curves) or nameof(PortfolioInput.FinanceCurves) or nameof(PortfolioInput.Fx) => "Curves, inflation and FX", nameof(PortfolioInput.Coefficients) or nameof(PortfolioInput.Constraints) or nameof(PortfolioInput.CustomTerms) or nameof(PortfolioInput.BoundSchedules) or nameof(PortfolioInput.CoefficientDefinitions) => "Constraints and measures", nameof(PortfolioInput.SwapLegs) or nameof(PortfolioInput.Swaps) or nameof(PortfolioInput.SwapLadders) or nameof(PortfolioInput.SwapMatrixFlows) or nameof(PortfolioInput.SwapMatrixLegs) => "Swaps", nameof(PortfolioInput.Scenarios) or nameof(PortfolioInput.RiskFactors) or nameof(PortfolioInput.SectorRiskLimits) or nameof(PortfolioInput.Sectors) or nameof(PortfolioInput.SectorCorrelations) => "Risk inputs", _ => "Liabilities and future cash" };
    private static string Note(string name) => name switch { nameof(PortfolioInput.Bonds) => "All imported bond columns, including user-defined fields. Dates and rate characteristics come from the import; scenario position caps are edited on the Scenario tab.", nameof(PortfolioInput.BondTerms) => "Explicit fixed, floating and inflation-linked terms. These control coupon and index projections when supplied.", nameof(PortfolioInput.Curves) or nameof(PortfolioInput.FinanceCurves) => "Zero rates are decimal annual rates; TenorYears is the actual year fraction from AsOfDate. CurveOptions shows the selected interpolation methods.", nameof(PortfolioInput.SectorCorrelations) => "User-supplied sector correlations. Empty cells are missing inputs, rather than assumed zero.", nameof(PortfolioInput.SwapMatrixFlows) => "Signed local cash per 100 anchor-currency nominal. Ratios are already included; columns use the shared Calendar. PROJECTED entries are previews.", nameof(PortfolioInput.Settings) => "The imported values. The objective and editable settings for your next solve are on the Scenario tab.", nameof(PortfolioInput.CreditCostTables) => "Default-and-downgrade costs by table and tenor year (decimal a year). A lot's CREDIT_COST_TABLE applies them to the cash flows the cash ledger receives while the setting CreditCostHaircuts is ON.", _ => "Complete imported records. This view is read-only; current scenario changes are shown on the Scenario and Changes tabs." };

    /// <summary>
    /// Columns come from the public, non-indexed instance properties of itemType. Primitive,
    /// string, DateTime and decimal types keep their type, with Nullable unwrapped, and every other
    /// property type becomes a string column.
    /// </summary>
    private static DataTable Records(IEnumerable data, Type itemType)
    {
        var table = new DataTable();
        if (itemType == typeof(string))
        {
            table.Columns.Add("Value");
            foreach (var value in data) table.Rows.Add(value);
            return table;
        }
        var props = itemType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0).ToArray();
        foreach (var p in props)
        {
            Type type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            table.Columns.Add(p.Name, type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal) ? type : typeof(string));
        }
        foreach (object item in data)
        {
            var row = table.NewRow();
            foreach (var p in props)
            {
                object? v = p.GetValue(item);
                // Null becomes DBNull, and non-string values placed in string columns are stored
                // as JSON text, so a list-valued property shows as a JSON array.
                row[p.Name] = v is null ? DBNull.Value : table.Columns[p.Name].DataType == typeof(string) && v is not string ? JsonSerializer.Serialize(v, JsonDefaults.Options) : v;
            }
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// The columns are the case-insensitive union of every bond's text, number and date keys.
    /// LOT_ID, ID_ISIN and SECURITY_NAME come first, then the rest in alphabetical order.
    /// </summary>
    private static DataTable Bonds(PortfolioInput p)
    {
        var result = new DataTable();
        string[] headers = p.Bonds.SelectMany(b => b.Text.Keys.Concat(b.Numbers.Keys).Concat(b.Dates.Keys)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f == "LOT_ID" ? 0 : f == "ID_ISIN" ? 1 : f == "SECURITY_NAME" ? 2 : 3).ThenBy(f => f).ToArray();
        // The row-number column is renamed with leading underscores if an imported field already
        // uses the name.
        string rowColumn = "_ExcelRow";
        while (headers.Contains(rowColumn, StringComparer.OrdinalIgnoreCase)) rowColumn = "_" + rowColumn;
        result.Columns.Add(rowColumn, typeof(int)).Caption = "Excel row";
        // p.FieldType decides each column's type, and anything other than DATE, NUMBER or BOOLEAN
        // is shown as text.
        foreach (string h in headers) result.Columns.Add(h, p.FieldType(h) switch { "DATE" => typeof(DateTime), "NUMBER" => typeof(double), "BOOLEAN" => typeof(bool), _ => typeof(string) });
        foreach (var b in p.Bonds)
        {
            var row = result.NewRow();
            row[rowColumn] = b.ExcelRow;
            foreach (string h in headers)
            {
                Type type = result.Columns[h].DataType;
                // Booleans are read from the Numbers dictionary, where any nonzero value means
                // true. A missing date, number or flag becomes DBNull, while missing text becomes
                // an empty string.
                row[h] = type == typeof(DateTime) ? (b.Dates.TryGetValue(h, out DateTime d) ? d : DBNull.Value) : type == typeof(double) ? (b.Numbers.TryGetValue(h, out double n) ? n : DBNull.Value) : type == typeof(bool) ? (b.Numbers.TryGetValue(h, out double flag) ? flag != 0 : DBNull.Value) : b.Text.GetValueOrDefault(h, "");
            }
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Builds a square sector-by-sector grid. Each cell matches only the ordered pair (row,
    /// column), so a correlation given as (B, A) fills only row B. Cells with no match stay DBNull
    /// rather than zero.
    /// </summary>
    private static DataTable Correlation(PortfolioInput p)
    {
        var result = new DataTable();
        // Sector ids are deduplicated case-insensitively, so each one appears once as a row and as
        // a column.
        string[] ids = p.Sectors.Select(s => s.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string sectorColumn = "_Sector";
        while (ids.Contains(sectorColumn, StringComparer.OrdinalIgnoreCase)) sectorColumn = "_" + sectorColumn;
        result.Columns.Add(sectorColumn).Caption = "Sector";
        foreach (string id in ids) result.Columns.Add(id, typeof(double));
        // Column 0 is the renamed sector column. Each cell scans all correlations, so the work
        // grows with the square of the sector count times the correlation count.
        foreach (string id in ids) { var row = result.NewRow(); row[0] = id; foreach (string other in ids) { var c = p.SectorCorrelations.FirstOrDefault(c => c.Sector1.Equals(id, StringComparison.OrdinalIgnoreCase) && c.Sector2.Equals(other, StringComparison.OrdinalIgnoreCase)); row[other] = c is null ? DBNull.Value : c.Correlation; } result.Rows.Add(row); }
        return result;
    }

    /// <summary>
    /// Adds one column per Calendar end date, which must be distinct or Columns.Add throws. Flows
    /// for the chosen series are summed per lot and date, flows on dates outside the Calendar are
    /// dropped, and empty cells become 0.
    /// </summary>
    private static DataTable BondMatrix(PortfolioInput p, string series, IEnumerable<string> lots)
    {
        var result = new DataTable();
        result.Columns.Add("LOT_ID"); result.Columns.Add("CRNCY");
        foreach (var d in p.Calendar.Select(c => c.EndDate)) result.Columns.Add(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), typeof(double));
        var values = p.MatrixFlows.Where(f => f.Series == series).GroupBy(f => (f.LotId, f.Date)).ToDictionary(g => g.Key, g => g.Sum(f => f.Per100));
        foreach (var lot in lots.Order())
        {
            var row = result.NewRow(); row[0] = lot;
            // Currency comes from the first bond whose Id equals the lot, or is left blank if no
            // bond matches.
            row[1] = p.Bonds.FirstOrDefault(b => b.Id == lot)?.T("CRNCY") ?? "";
            foreach (var c in p.Calendar) row[c.EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = values.GetValueOrDefault((lot, c.EndDate));
            result.Rows.Add(row);
        }
        return result;
    }

    private static DataTable SwapMatrix(PortfolioInput p)
    {
        var result = new DataTable();
        foreach (string c in new[] { "SWAP_ID", "LEG_ID", "CRNCY" }) result.Columns.Add(c);
        // AsOf is put before the Calendar end dates, and Distinct stops it from creating a
        // duplicate column when it equals an end date.
        DateTime[] dates = p.Calendar.Select(c => c.EndDate).Prepend(p.AsOf).Distinct().ToArray();
        foreach (DateTime d in dates) result.Columns.Add(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), typeof(double));
        var values = p.SwapMatrixFlows.GroupBy(f => (f.SwapId, f.LegId, f.Date)).ToDictionary(g => g.Key, g => g.Sum(f => f.Per100));
        // Legs are matched on keys of the form "SwapId::LegId" and keep the SwapLegs order. Legs
        // missing from SwapLegs get no row.
        foreach (var leg in p.SwapLegs.Where(l => p.SwapMatrixLegs.Contains(l.SwapId + "::" + l.LegId)))
        {
            var row = result.NewRow(); row[0] = leg.SwapId; row[1] = leg.LegId; row[2] = leg.Currency;
            // Missing flows show as 0 rather than blank, as in the bond matrices.
            foreach (DateTime d in dates) row[d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = values.GetValueOrDefault((leg.SwapId, leg.LegId, d));
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Its two string properties are what Records turns into the Key and Value columns of the
    /// settings table.
    /// </summary>
    private sealed record InputSetting(string Key, string Value);
}
