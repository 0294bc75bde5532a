/*
 * Converts between an Excel workbook and IcsCurveData in both directions, refusing formulas and
 * error cells so that only literal values reach the curve builder. Read opens the file from bytes
 * and requires a Manifest with SchemaVersion ICS-APP-1.0 and Run and Policies key/value sheets. It
 * then fills one row list per entry of Tables, reading each sheet either as long rows (one field
 * per column) or, for the three tables listed in Grids, as a wide grid with one series per row and
 * one column per tenor. Build writes the same sheets back, using the grid layout only where
 * CanWriteGrid shows the rows survive the reshape, and adds ReadMe, InvestmentTypes and FieldGuide
 * sheets that Read does not look at. Every sheet is written by AppendTable with the header in
 * HeaderRow, while Header on read looks for the header within the first ten rows, and all cell
 * typing goes through Parse.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Infrastructure;
namespace MimeNo.Services;
/// <summary>
///     The ICS curve data workbook (schema ICS-APP-1.0): reader and writer of the values-only input of the ICS
///     curve builder. Formulas and Excel error cells are rejected.
/// </summary>
public static class IcsCurveDataWorkbook
{
    /// <summary>
    /// Prefix for marker keys that ReadGrid puts on a point to note which value fields a grid line
    /// has already set at that tenor; the markers are removed before the rows are returned.
    /// </summary>
    private const string Flag = "\u0001";
    /// <summary>
    /// Row of the column headers on every sheet AppendTable writes (title in row 1, note in row 2,
    /// row 3 blank, data from row 5); Build also hard-codes row 5 as the first data row when
    /// formatting grid rates, and the value is written into the Manifest.
    /// </summary>
    private const int HeaderRow = 4;

    /// <summary>
    ///     Every table a dated curve-data workbook carries, with the key the ICS curve data
    ///     (<c>IcsCurveData.Tables</c>) files its rows under. A missing sheet reads as no rows.
    ///     The field type drives how <see cref="Parse" /> reads a cell; boolean fields accept TRUE/FALSE, YES/NO and 1/0,
    ///     rating fields 1..7, Unrated or Default.
    /// </summary>
    public static readonly IcsCurveDataTable[] Tables =
    [
        new("Currencies", "currencies", "Dated curve controls (L2-43–65). The long-term spread is derived from the area, never added to the liquid quotes.",
        [
            new("Currency", "currency", "text"),
            new("ReferenceType", "referenceType", "text", "Swap or Government"),
            new("LOTYears", "lot", "number"),
            new("LTFRMode", "ltfrMode", "text", "Approved or Components"),
            new("LTFRDecimal", "ltfr", "number", "Real/inflation LTFR before the L2-65 spread"),
            new("Area", "area", "number", "1, 2 or 3"),
            new("InstrumentRiskFree", "instrumentRiskFree", "boolean"),
            new("CRABps", "craBps", "number", "0 if risk-free, otherwise 10"),
            new("SpreadBucket", "spreadBucket", "text"),
            new("PreviousLTFR", "previousLtfr", "number", "Required in Components mode"),
            new("InflationTarget", "inflationTarget", "number", "Decimal; Components mode"),
            new("TargetAnnounced", "inflationTargetAnnounced", "boolean"),
            new("Source", "source", "text")
        ]),
        new("MarketQuotes", "market", "Observed DLT market quotes, not an interpolated annual grid. Rates are decimals: 0.03 for 3%.",
        [
            new("InstrumentId", "id", "text"),
            new("Currency", "currency", "text"),
            new("TenorYears", "tenor", "number"),
            new("QuoteType", "quoteType", "text", "ZeroAnnual, ZeroContinuous, ParSwap, ParBond, CashflowPrice"),
            new("RateDecimal", "rate", "number"),
            new("Price", "price", "number", "CashflowPrice only"),
            new("Frequency", "frequency", "number", "Regular payments per year for par instruments"),
            new("DLT", "dlt", "boolean"),
            new("PriceCraAdjusted", "priceCraAdjusted", "boolean"),
            new("Source", "source", "text")
        ]),
        new("MarketCashflows", "marketCashflows", "Explicit instrument payment times for CashflowPrice quotes.",
        [
            new("InstrumentId", "instrumentId", "text"),
            new("TimeYears", "time", "number"),
            new("Amount", "amount", "number"),
            new("Source", "source", "text")
        ]),
        new("IRProcess", "process", "L2-210–215 interest-rate process. Process mode refits V0 to the current base curve; Derived mode must match the market fingerprint.",
        [
            new("Currency", "currency", "text"),
            new("Mode", "mode", "text", "Process or Derived"),
            new("Lambda", "lambda", "number"),
            new("FitGrid", "fitGrid", "text", "Annual or Observed"),
            new("K1", "k.0", "number"),
            new("K2", "k.1", "number"),
            new("K3", "k.2", "number"),
            new("Mu1", "mu.0", "number"),
            new("Mu2", "mu.1", "number"),
            new("Mu3", "mu.2", "number"),
            new("Sigma11", "sigma.0.0", "number"),
            new("Sigma21", "sigma.1.0", "number"),
            new("Sigma22", "sigma.1.1", "number"),
            new("Sigma31", "sigma.2.0", "number"),
            new("Sigma32", "sigma.2.1", "number"),
            new("Sigma33", "sigma.2.2", "number"),
            new("DeltaL", "delta.0", "number"),
            new("DeltaS", "delta.1", "number"),
            new("DeltaC", "delta.2", "number"),
            new("Level1", "level.0", "number"),
            new("Level2", "level.1", "number"),
            new("Level3", "level.2", "number"),
            new("Orientation", "orientation", "number", "Derived mode +1 or -1"),
            new("QuantileIncluded", "quantileIncluded", "boolean", "Derived coefficients already include z99.5?"),
            new("AsOf", "asOf", "text", "ISO date"),
            new("MarketFingerprint", "marketFingerprint", "text", "Required for Derived; shown in the audit"),
            new("Source", "source", "text")
        ]),
        new("Spreads", "spreads",
            "General and Middle spread data stay separate; the government correction differs. NS fits raw spreads; the correction components are controlled inputs.",
        [
            new("Currency", "currency", "text"),
            new("Context", "context", "text", "General or Middle"),
            new("Group", "group", "text", "GOV, RC1, RC2, RC3 or RC4"),
            new("Jurisdiction", "jurisdiction", "text", "Required for sovereigns"),
            new("TimeYears", "time", "number"),
            new("Method", "method", "text", "NS or TermStructure"),
            new("Mode", "mode", "text", "Components or ApprovedNet"),
            new("Lambda", "lambda", "number", "Required for NS"),
            new("Tail", "tail", "text", "Flat permits flat tails"),
            new("RawBps", "rawBps", "number"),
            new("ExpectedLossBps", "expectedLossBps", "number"),
            new("CreditPremiumBps", "creditPremiumBps", "number"),
            new("OtherRiskBps", "otherRiskBps", "number"),
            new("Average10yBps", "average10yBps", "number", "Government correction reference"),
            new("NetBps", "netBps", "number", "ApprovedNet only"),
            new("Source", "source", "text")
        ]),
        new("RepresentativeWeights", "generalWeights", "General representative-portfolio weights by currency; they sum to one per liability currency.",
        [
            new("Currency", "currency", "text"),
            new("SourceCurrency", "sourceCurrency", "text"),
            new("Group", "group", "text"),
            new("Jurisdiction", "jurisdiction", "text"),
            new("Weight", "weight", "number"),
            new("Source", "source", "text")
        ]),
        new("Portfolios", "portfolios", "One row per identified single-currency liability portfolio. Evidence is Pass, Fail or Unknown; blank is not Pass.",
        [
            new("PortfolioId", "id", "text"),
            new("Currency", "currency", "text"),
            new("RequestedBucket", "bucket", "text", "General, Middle, Top"),
            new("PremiumMode", "premiumMode", "text", "None, Fixed, Discretionary or Policyholder"),
            new("ModulationMode", "modulationMode", "text", "Calculated or ImportedPV"),
            new("DynamicCashflows", "dynamicCashflows", "boolean", "Material rate-dependent cash-flow response?"),
            new("SeparateManaged", "separateManaged", "text"),
            new("SurrenderCurrent", "surrenderCurrent", "text"),
            new("SurrenderFuture", "surrenderFuture", "text"),
            new("NoUnbundling", "noUnbundling", "text"),
            new("TopAnnuity", "topAnnuity", "text"),
            new("LapseCharge", "lapseCharge", "number", "In the portfolio currency; Middle criterion"),
            new("SubstantialChange", "substantialChange", "boolean"),
            new("Source", "source", "text")
        ]),
        new("Assets", "assets",
            "Backing and unallocated positions (and other financial liabilities via Side). Eligibility does not imply pricing-model capability.",
        [
            new("AssetId", "id", "text"),
            new("PortfolioId", "portfolioId", "text", "Blank for unallocated exposures"),
            new("Currency", "currency", "text"),
            new("Type", "type", "text", "See the investment types"),
            new("Rating", "rating", "rating", "1..7, Unrated, Default"),
            new("MarketValue", "marketValue", "number", "Positive amount in the asset currency"),
            new("Side", "side", "text", "Asset or Liability"),
            new("ValuationModel", "valuationModel", "text", "FixedCashflows, Constant or External"),
            new("IRSensitive", "irSensitive", "boolean"),
            new("SpreadSensitive", "spreadSensitive", "boolean"),
            new("CapitalExcluded", "capitalExcluded", "boolean"),
            new("ExclusionReason", "exclusionReason", "text"),
            new("Callable", "callable", "boolean"),
            new("FirstCallYears", "firstCall", "number"),
            new("CallSafe", "callSafe", "boolean"),
            new("CallEvidence", "callEvidence", "text"),
            new("ReplicationBacking", "replicationBacking", "boolean"),
            new("CentralGovernment", "centralGovernment", "boolean"),
            new("Jurisdiction", "jurisdiction", "text"),
            new("HedgeMode", "hedgeMode", "text", "None, Full, Rolling, GwsException"),
            new("HedgeCostBps", "hedgeCostBps", "number", "Top spread cost in bps"),
            new("CurrencyStress", "currencyStress", "number", "Prescribed currency stress, decimal"),
            new("HedgeIntervalMonths", "hedgeIntervalMonths", "number"),
            new("HedgeApproval", "hedgeApproval", "text"),
            new("ActualSpreadBps", "actualSpreadBps", "number", "External models: approved actual spread"),
            new("TopRiskCorrectionBps", "topRiskCorrectionBps", "number", "Approved risk correction"),
            new("TopRiskCorrectionUpBps", "topRiskCorrectionUpBps", "number",
                "Top sovereign on swap reference: correction under NDSRUp"),
            new("TopRiskCorrectionDownBps", "topRiskCorrectionDownBps", "number", "Top sovereign on swap reference: correction under NDSRDown"),
            new("TopCorrectionSource", "topCorrectionSource", "text"),
            new("Source", "source", "text")
        ]),
        new("AssetCashflows", "assetCashflows",
            "Amount and HedgeCost in the asset currency. Cash with no rows enters matching at time zero at its market value.", [
            new("AssetId", "assetId", "text"),
            new("TimeYears", "time", "number"),
            new("Amount", "amount", "number"),
            new("HedgeCost", "hedgeCost", "number"),
            new("Source", "source", "text")
        ]),
        new("LiabilityCashflows", "liabilityCashflows",
            "Gross outflows and premiums. Current estimate = PV(Benefit + Expense − Premium); net matching uses the allowed premiums only.", [
            new("PortfolioId", "portfolioId", "text"),
            new("TimeYears", "time", "number"),
            new("Benefit", "benefit", "number"),
            new("Expense", "expense", "number"),
            new("Premium", "premium", "number"),
            new("Source", "source", "text")
        ]),
        new("FX", "fx", "Reporting-currency units per one unit of foreign currency; the reporting currency has an explicit rate of 1.", [
            new("Currency", "currency", "text"),
            new("ToReporting", "toReporting", "number"),
            new("Source", "source", "text")
        ]),
        new("PortfolioHistory", "portfolioHistory", "Middle retention: each of the three preceding calendar years, with evidence of eligibility.", [
            new("PortfolioId", "portfolioId", "text"),
            new("Year", "year", "number"),
            new("Eligible", "eligible", "boolean"),
            new("Source", "source", "text")
        ]),
        new("Sensitivities", "sensitivities",
            "Imported portfolio PVBPU (ModulationMode = ImportedPV); all PVs in the liability currency, reconciled to the relevant-curve hash.", [
            new("PortfolioId", "portfolioId", "text"),
            new("Scenario", "scenario", "text"),
            new("ValuationDate", "valuationDate", "text"),
            new("RelevantCurveHash", "relevantCurveHash", "text"),
            new("AssetPV", "assetPV", "number"),
            new("AssetPVUp", "assetPVUp", "number"),
            new("LiabilityPV", "liabilityPV", "number"),
            new("LiabilityPVUp", "liabilityPVUp", "number"),
            new("CashflowsReprojected", "cashflowsReprojected", "boolean"),
            new("Source", "source", "text")
        ]),
        new("TopCaps", "topCaps", "Fallback gross RC4 Middle benchmark for a currency with no own RC4 holdings.", [
            new("Currency", "currency", "text"),
            new("SpreadBps", "spreadBps", "number"),
            new("Source", "source", "text")
        ]),
        new("MiddleTails", "middleTails", "ImportedSpotCurve policy only: nodes start continuously at M, cover the horizon and stay above General.", [
            new("PortfolioId", "portfolioId", "text"),
            new("Scenario", "scenario", "text"),
            new("TimeYears", "time", "number"),
            new("SpotAnnualDecimal", "spot", "number"),
            new("Source", "source", "text")
        ]),
        new("RealRateHistory", "realHistory", "Optional Components LTFR route: one area observation per year; real rate = (nominal − inflation) / (1 + inflation).",
        [
            new("Area", "area", "number"),
            new("Year", "year", "number"),
            new("ShortNominalDecimal", "shortNominal", "number"),
            new("InflationDecimal", "inflation", "number"),
            new("Source", "source", "text")
        ])
    ];

    /// <summary>
    /// Describes how one long table folds into a wide sheet: rows sharing the KeyFields values form
    /// one series, each TimeKey value becomes a tenor column, and when there is more than one entry
    /// in ValueFields each gets its own line, named in a Field column. Ids marks the market grid,
    /// whose sheet carries no InstrumentId (GridId rebuilds it) and whose times must be strictly
    /// positive; the cash-flow grids also accept time zero.
    /// </summary>
    private sealed record IcsGrid(string Table, string TimeKey, string[] KeyFields, string[] ValueFields, bool Ids);

    // Long table field -> wide grid column (re-shape on reader and writer)
    private static readonly IcsGrid[] Grids =
    [
        new("market", "tenor", ["currency", "quoteType", "frequency", "dlt", "priceCraAdjusted", "source"], ["rate"], true),
        new("assetCashflows", "time", ["assetId", "source"], ["amount", "hedgeCost"], false),
        new("liabilityCashflows", "time", ["portfolioId", "source"], ["benefit", "expense", "premium"], false)
    ];

    /// <summary>
    /// Builds the InstrumentId of a market grid row from currency and tenor with up to eight
    /// decimals and no trailing zeros, in the invariant culture: EUR at 10 gives EUR-10 and EUR at
    /// 2.5 gives EUR-2.5. CanWriteGrid demands that stored ids already equal this form, so the id
    /// dropped on writing is recovered exactly on reading.
    /// </summary>
    private static string GridId(string currency, double tenor) =>
        currency + "-" + tenor.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    ///     The header of a sheet in the grid layout, or null where the sheet has the long layout (its time column),
    ///     no tenor columns or no readable header.
    /// </summary>
    private static (int Row, Dictionary<string, int> Columns)? GridHeader(IXLWorksheet sheet, IcsCurveDataTable table, IcsGrid grid)
    {
        // The header is located by the first key field (Currency for market, AssetId or
        // PortfolioId for the cash-flow grids), because a grid sheet has no time column to search
        // for.
        var keyHeader = table.Fields.Single(f => f.Key == grid.KeyFields[0]).Header;
        var timeHeader = table.Fields.Single(f => f.Key == grid.TimeKey).Header;
        try
        {
            var (row, columns) = Header(sheet, keyHeader);
            // A sheet that still has the time column (TenorYears or TimeYears) is read in the long
            // layout; otherwise it counts as a grid only if CurveGrid recognises at least one
            // tenor column, matched without regard to case. Null sends Read to ReadRows.
            return columns.ContainsKey(timeHeader) || CurveGrid.Columns(
                columns.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase), !grid.Ids).Count == 0 ? null : (row, columns);
        }
        catch (InvalidDataException)
        {
            // A missing or duplicated header is not reported here; returning null hands the sheet
            // to ReadRows, which searches for the table's own first header and reports any failure
            // itself.
            return null;
        }
    }

    /// <summary>
    ///     Reads a grid sheet back into the table's long rows: one row per series and tenor with the key fields, the
    ///     time and every value field (0 where the series gave none); market rows get their Currency-Tenor id.
    /// </summary>
    private static List<ModelRow> ReadGrid(IXLWorksheet sheet, IcsCurveDataTable table, IcsGrid grid, (int Row, Dictionary<string, int> Columns) header)
    {
        // Pairs of sheet column and tenor for every tenor header, found with the same
        // case-insensitive match as GridHeader.
        var time = CurveGrid.Columns(
            header.Columns.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase), !grid.Ids);
        // Column number of the Field column, 0 when absent; 0 is only acceptable for the market
        // grid, whose single value field needs no name per line.
        var field = header.Columns.TryGetValue("Field", out var f) ? f : 0;
        if (grid.ValueFields.Length > 1 && field == 0)
            throw new InvalidDataException(sheet.Name + ": a grid needs a Field column (" +
                                           string.Join(", ", grid.ValueFields.Select(v =>
                                               table.Fields.Single(f => f.Key == v).Header)) + ").");
        var last = sheet.LastRowUsed()?.RowNumber() ?? header.Row;
        // Series are keyed by their key-field values joined with the unit separator character;
        // each holds the key values and, per tenor in ascending order, the points built so far.
        // The order list keeps series in the order they first appear on the sheet, which
        // dictionary enumeration does not guarantee.
        var curves = new Dictionary<string, (ModelRow Keys, SortedDictionary<double, List<ModelRow>> Points)>(StringComparer.Ordinal);
        var order = new List<string>();
        for (var r = header.Row + 1; r <= last; r++)
        {
            // Key cells that are blank or whose column is missing are left out of the series key.
            var keys = new ModelRow();
            foreach (var key in grid.KeyFields)
            {
                var t = table.Fields.Single(f => f.Key == key);
                if (header.Columns.TryGetValue(t.Header, out var c) &&
                    Parse(sheet.Cell(r, c), t.Type, sheet.Name + " row " + r + "." + t.Header) is { } value)
                    keys[key] = value;
            }

            string valueKey;
            if (grid.ValueFields.Length == 1)
                valueKey = grid.ValueFields[0];
            else
            {
                var name = sheet.Cell(r, field).GetString().Trim();
                // A line with no key values and no Field name is treated as empty; a line with
                // keys but a blank Field still reaches the lookup below and fails, since no value
                // field matches an empty name.
                if (name.Length == 0 && keys.Count == 0) continue;
                // Field may hold the sheet header (Benefit) or the internal key (benefit), in any
                // case.
                valueKey = grid.ValueFields.FirstOrDefault(v =>
                               table.Fields.Single(f => f.Key == v).Header.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                               v.Equals(name, StringComparison.OrdinalIgnoreCase)) ??
                           throw new InvalidDataException(
                               $"{sheet.Name} row {r}: Field '{name}' is not {string.Join(", ", grid.ValueFields.Select(v => table.Fields.Single(f => f.Key == v).Header))}.");
            }

            // Blank tenor cells parse to null and add no point, so a series may leave gaps; text
            // or a formula in a tenor cell throws with a label naming the row and the tenor
            // header.
            var points = new List<(double, double)>();
            foreach (var (column, tenor) in time)
                if (Parse(sheet.Cell(r, column), "number", sheet.Name + " row " + r + "." + CurveGrid.Header(tenor)) is double value)
                    points.Add((tenor, value));
            // Lines with neither keys nor values are skipped; a line with values but no keys still
            // forms a series whose key fields are all empty.
            if (keys.Count == 0 && points.Count == 0) continue;
            var id = string.Join("\x1f", grid.KeyFields.Select(k => keys.S(k)));
            if (!curves.TryGetValue(id, out var curve))
            {
                curves.Add(id, curve = (keys, new SortedDictionary<double, List<ModelRow>>()));
                order.Add(id);
            }

            foreach (var (tenor, value) in points)
            {
                if (!curve.Points.TryGetValue(tenor, out var row)) curve.Points[tenor] = row = [];
                // Lines for different value fields of one series merge into one point per tenor:
                // the first point at this tenor not yet holding this value field is reused, else a
                // fresh copy of the keys is made. For AssetCashflows, lines Amount 1Y=100, 2Y=100
                // and HedgeCost 1Y=2 give a point at 1 with amount 100 and hedgeCost 2 and a point
                // at 2 with amount 100 and hedgeCost 0; a second Amount line for the same series
                // adds another point at each tenor it fills.
                var point = row.FirstOrDefault(p => !p.ContainsKey(Flag + valueKey)) ?? keys.Copy();
                if (!row.Contains(point))
                {
                    // A new point starts with every value field at 0, so a field no line fills at
                    // this tenor keeps 0.
                    point[grid.TimeKey] = tenor;
                    foreach (var valueField in grid.ValueFields)
                        point[valueField] = 0.0;
                    row.Add(point);
                }

                point[valueKey] = value;
                // The marker records that this point already has this value field, steering the
                // next line of the same field to another point.
                point[Flag + valueKey] = true;
            }
        }

        var result = new List<ModelRow>();
        // Output follows first appearance of each series and, within a series, ascending tenor.
        foreach (var id in order)
            foreach (var point in curves[id].Points.Values.SelectMany(p => p))
            {
                foreach (var valueField in grid.ValueFields)
                    point.Remove(Flag + valueField);
                if (grid.Ids)
                    point["id"] = GridId(point.S("currency"), point.N(grid.TimeKey));
                // Absent text fields become empty strings, matching what ReadRows yields for blank
                // text.
                foreach (var text in table.Fields.Where(f => f.Type == "text").Where(f => !point.ContainsKey(f.Key)))
                    point[text.Key] = "";
                result.Add(point);
            }

        return result;
    }

    /// <summary>
    /// The grid layout is used only when ReadGrid can rebuild the rows without loss: at least one
    /// row; each time a double above zero (or zero outside the market grid); each value field
    /// present as a double; market rows not CashflowPrice, with no price and an id equal to GridId;
    /// no series repeating a time; every other field null or empty. A single market row with a
    /// Price, or with an id such as BOND1, sends the whole table to the long layout.
    /// </summary>
    private static bool CanWriteGrid(List<ModelRow> rows, IcsGrid grid) =>
        rows.Count > 0 &&
        rows.All(r => r.TryGetValue(grid.TimeKey, out var t) && t is double d &&
                      (d > 0 || (!grid.Ids && d == 0)) &&
                      grid.ValueFields.All(v => r.TryGetValue(v, out var value) && value is double) &&
                      (!grid.Ids ||
                       r.S("quoteType") != "CashflowPrice" && !r.Has("price") && r.S("id") == GridId(r.S("currency"), d))) &&
        rows.GroupBy(r => string.Join("\x1f", grid.KeyFields.Select(k => r.S(k))))
            .All(g => CurveGrid.Unique(g.Select(r => r.N(grid.TimeKey)))) &&
        rows.All(r => r.Keys.All(k =>
            k == grid.TimeKey || grid.Ids && k == "id" || grid.KeyFields.Contains(k) || grid.ValueFields.Contains(k) ||
            r[k] is null or ""));
    /// <summary>The grid's curves side by side: every series, one column per tenor the grid defines.</summary>
    private static object?[][] GridRows(IReadOnlyList<ModelRow> rows, IcsGrid grid, IcsCurveDataTable table, IReadOnlyList<double> tenors)
    {
        // One output line per series and value field; series come in order of first occurrence,
        // which GroupBy keeps, and the key cells come from the series' first row since all its
        // rows share them.
        var output = new List<object?[]>();
        foreach (var group in rows.GroupBy(r => string.Join("\x1f", grid.KeyFields.Select(k => r.S(k)))))
            foreach (var value in grid.ValueFields)
            {
                var first = group.First();
                var line = grid.KeyFields.Select(k => first.TryGetValue(k, out var v) ? v : null).ToList();
                if (grid.ValueFields.Length > 1) line.Add(table.Fields.Single(f => f.Key == value).Header);
                // CurveGrid.Values lays the series' (time, value) pairs out against the shared
                // tenor list.
                line.AddRange(CurveGrid.Values(tenors, group.Select(r => (r.N(grid.TimeKey), r.N(value)))));
                output.Add(line.ToArray());
            }

        return output.ToArray();
    }

    /// <summary>
    /// Types of the Run sheet values by key; the match is case-sensitive, so a key written in other
    /// casing is read as text. Policies values are always read as text.
    /// </summary>
    public static string RunType(string key) => key switch
    {
        "maxTenor" or "step" or "seed" or "samples" => "number", "exposuresComplete" or "dataApproved" or "includeNdsr" => "boolean", _ => "text"
    };

    /// <summary>Read an ICS curve data workbook: Manifest and Run identify and control it, Policies and the tables feed the calculator.</summary>
    public static IcsCurveData Read(string path)
    {
        // The workbook is parsed from the same bytes the hash came back with, so SourceSha256
        // describes exactly the content that was read.
        var (bytes, hash) = CurveDataWorkbooks.ReadBytes(path);
        using var stream = new MemoryStream(bytes, false);
        using var workbook = new XLWorkbook(stream);
        var data = Read(workbook, Path.GetFullPath(path));
        data.SourceSha256 = hash;
        return data;
    }

    internal static IcsCurveData Read(XLWorkbook workbook, string sourcePath)
    {
        ModelRow manifest;
        try
        {
            // A missing or unreadable Manifest becomes an empty row, so it fails the schema check
            // below with the same message as a wrong version.
            manifest = ReadSettings(RequiredSheet(workbook, "Manifest", sourcePath), false);
        }
        catch (InvalidDataException)
        {
            manifest = new ModelRow();
        }

        if (manifest.S("SchemaVersion") != "ICS-APP-1.0")
            throw new InvalidDataException(Path.GetFileName(sourcePath) +
                                           " is not an ICS curve data workbook (Manifest SchemaVersion ICS-APP-1.0). " +
                                           "Create curve data workbook… on the Curve builder page shows the current layout.");
        // Run and Policies are required; their absence throws before any table is read.
        var data = new IcsCurveData
        {
            SchemaVersion = manifest.S("SchemaVersion"),
            SourcePath = sourcePath,
            Run = ReadSettings(RequiredSheet(workbook, "Run", sourcePath), true),
            Policies = ReadSettings(RequiredSheet(workbook, "Policies", sourcePath), false)
        };
        // Each declared table gets an entry: no rows for a missing sheet, the grid reader when the
        // table has a grid and the sheet is laid out as one, the long reader otherwise. Sheets not
        // named in Tables are not read.
        foreach (var table in Tables)
            data.Tables[table.Key] = workbook.TryGetWorksheet(table.Name, out var sheet)
                ? (Grids.FirstOrDefault(g => g.Table == table.Key) is { } grid && GridHeader(sheet, table, grid) is { } header
                    ? ReadGrid(sheet, table, grid, header)
                    : ReadRows(sheet, table))
                : [];
        return data;
    }

    /// <summary>Write an ICS curve data workbook in the layout <see cref="Read(string)" /> reads.</summary>
    public static void Write(string path, IcsCurveData data)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(data);
        // Build returns an undisposed workbook; the using here disposes it after saving.
        using var workbook = Build(data);
        workbook.SaveAs(path);
    }

    internal static XLWorkbook Build(IcsCurveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var workbook = new XLWorkbook();
        // Sheets are written in this order: ReadMe, Manifest, Run, Policies, each table in Tables
        // order, then InvestmentTypes and FieldGuide. ReadMe, InvestmentTypes and FieldGuide are
        // for people only; Read ignores them.
        AppendTable(workbook, "ReadMe", "SCR Calculator — ICS curve data",
            "Values-only input of the Curve builder (ICS). Rates are decimals unless the header says Bps; formulas are rejected.",
            ["Step", "Instruction"],
            [
                [1, "Currencies, MarketQuotes and IRProcess build the risk-free curves (Base, MR, LU, LD) of every currency. A currency without quotes takes the run's Market swap curve (to its LOT); with neither it is not built and the checks say so. Settings IcsMarketQuotesFrom = Run prefers the run's Market swap curves. MarketQuotes and the cash flows are grids: one series per row, the values across the tenor columns."],
                [2, "Portfolios, Assets, AssetCashflows, LiabilityCashflows, Spreads and RepresentativeWeights build the General, Middle and Top bucket curves per portfolio; the PortfolioId becomes the curve set of the built curves."],
                [3, "Set Run capability to RiskFreeCurves for the risk-free curves only, PortfolioCurves for the bucket curves too. Interest-rate capital is calculated by SCR Calculator from its own balance sheet."],
                [4, "Set IncludeNdsr = TRUE when NdsrUp/NdsrDown curves are needed; the spread adjustments are rebuilt from the raw spread components."],
                [5, "Mode: Illustrative or Controlled; Controlled needs the approval fields. The import warns about curves built in Mode Illustrative."]
            ]);
        // Read accepts the result only when data.SchemaVersion is ICS-APP-1.0; the other Manifest
        // entries are informational.
        AppendTable(workbook, "Manifest", "Workbook identity",
            "Compatible schema of the ICS Curve Tool input.",
            ["Key", "Value"],
            [
                ["SchemaVersion", data.SchemaVersion], ["WorkbookKind", "ICS curve data"], ["HeaderRow", HeaderRow],
                ["RateUnits", "Decimal annual effective unless explicitly Continuous/Bps"]
            ]);
        // Run and Policies go out as key/value pairs in the order the row enumerates them; on
        // reading, RunType restores the types of Run values.
        foreach (var (name, rows) in new[] { ("Run", data.Run), ("Policies", data.Policies) })
            AppendTable(workbook, name, name, "Run controls and modelling choices; they are kept in the build audit.", ["Key", "Value"],
                rows.Select(k => new object[] { k.Key, k.Value }).ToArray());
        foreach (var table in Tables)
        {
            var rows = data.Rows(table.Key);
            var grid = Grids.FirstOrDefault(g => g.Table == table.Key);
            // The layout is chosen per table: grid only when CanWriteGrid confirms the rows can be
            // read back without loss, otherwise the long layout below writes every declared field.
            if (grid is not null && CanWriteGrid(rows, grid))
            {
                // Tenor columns come from CurveGrid.Tenors over all rows' times, so every series
                // of the table shares one set of columns.
                var tenors = CurveGrid.Tenors(rows.Select(r => r.N(grid.TimeKey)), !grid.Ids);
                var headers = grid.KeyFields.Select(k => table.Fields.Single(f => f.Key == k).Header).ToList();
                // The Field column is added only for the cash-flow grids, whose several value
                // fields need a name per line; ReadGrid looks for this exact header.
                if (grid.ValueFields.Length > 1) headers.Add("Field");
                var purpose = table.Purpose + (grid.Ids
                    ? " One curve per row, the rates across the tenor columns (InstrumentId is Currency-Tenor). Add a tenor by adding a column headed like 25Y."
                    : " One series per row, the amounts across the time columns (Field names the amount). Add a time by adding a column headed like 12Y.");
                var sheet = AppendTable(workbook, table.Name, table.Name, purpose,
                    [.. headers, .. tenors.Select(CurveGrid.Header)], GridRows(rows, grid, table, tenors));
                // Tenor columns follow the key columns (and Field) and are narrowed from the width
                // AppendTable gave them.
                for (var c = headers.Count + 1; c <= headers.Count + tenors.Count; c++)
                    sheet.Column(c).Width = 10;
                // Market rates display as percentages from the first data row, row 5, to the last
                // used row; the stored decimals are unchanged, so 0.03 shows as 3.0000%.
                if (grid.Ids && tenors.Count > 0)
                    sheet.Range(5, headers.Count + 1, Math.Max(5, sheet.LastRowUsed().RowNumber()), headers.Count + tenors.Count).Style
                        .NumberFormat.Format = "0.0000%";
                // Freezing the key columns keeps each series' identity in view while scrolling
                // across tenors.
                sheet.SheetView.FreezeColumns(headers.Count);
                continue;
            }

            // Long layout: one column per declared field in declaration order; a field missing
            // from a row leaves its cell blank, and row fields the table does not declare are not
            // written.
            AppendTable(workbook, table.Name, table.Name, table.Purpose, table.Fields.Select(f => f.Header).ToArray(),
                rows.Select(r => table.Fields.Select(f => r.TryGetValue(f.Key, out var value) ? value : null).ToArray())
                    .ToArray());
        }

        // Reference sheets built from BucketRules.Types and from Tables, so the field guide lists
        // the same headers the reader searches for.
        AppendTable(workbook, "InvestmentTypes", "L2-72 / Table 2",
            "Spread eligibility differs from matching, coverage and modulation scope.", ["TypeCode", "Description", "Table2SpreadEligible"],
            BucketRules.Types.Select(t => new object[] { t.Code, t.Description, t.Table2Eligible }).ToArray());
        AppendTable(workbook, "FieldGuide", "Field-level guide", "The columns of every table.", ["Sheet", "Header", "Type", "Description"],
            Tables.SelectMany(t => t.Fields.Select(f => new object[] { t.Name, f.Header, f.Type, f.Description })).ToArray());
        return workbook;
    }

    internal static IXLWorksheet AppendTable(XLWorkbook workbook, string name, string title, string note, string[] headers,
        object[][] rows)
    {
        var sheet = workbook.Worksheets.Add(name);
        // Title and note merge across at least two columns, even when there is a single header.
        var width = Math.Max(2, headers.Length);
        sheet.Cell(1, 1).Value = title;
        sheet.Range(1, 1, 1, width).Merge();
        sheet.Range(1, 1, 1, width).Style.Fill.BackgroundColor = XLColor.FromHtml("#18364A");
        sheet.Range(1, 1, 1, width).Style.Font.FontColor = XLColor.White;
        sheet.Range(1, 1, 1, width).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, width).Style.Font.FontSize = 14;
        sheet.Cell(2, 1).Value = note;
        sheet.Range(2, 1, 2, width).Merge();
        sheet.Range(2, 1, 2, width).Style.Alignment.WrapText = true;
        sheet.Row(2).Height = 34;
        for (var c = 0; c < headers.Length; c++)
            sheet.Cell(HeaderRow, c + 1).Value = headers[c];
        sheet.Range(HeaderRow, 1, HeaderRow, width).Style.Fill.BackgroundColor = CurveDataWorkbooks.Blue;
        sheet.Range(HeaderRow, 1, HeaderRow, width).Style.Font.FontColor = XLColor.White;
        sheet.Range(HeaderRow, 1, HeaderRow, width).Style.Font.Bold = true;
        sheet.Range(HeaderRow, 1, HeaderRow, width).Style.Alignment.WrapText = true;
        // Data starts right below the header row; a row shorter than the headers leaves the
        // remaining cells blank, and values beyond the header count are not written.
        for (var r = 0; r < rows.Length; r++)
        for (var c = 0; c < headers.Length; c++)
            SetValue(sheet.Cell(HeaderRow + 1 + r, c + 1), c < rows[r].Length ? rows[r][c] : null);
        for (var c = 0; c < headers.Length; c++)
        {
            // Widths follow substrings of the lower-cased header, first match wins: Source,
            // Description or RelevantCurveHash get 42; headers containing id or type get 25, which
            // covers PortfolioId and TypeCode and also Side; all others get 16. Build narrows grid
            // tenor columns afterwards.
            var h = headers[c].ToLowerInvariant();
            sheet.Column(c + 1).Width = h.Contains("source") || h.Contains("message") || h.Contains("description") ||
                                        h.Contains("instruction") || h.Contains("hash")
                ? 42
                : h.Contains("id") || h.Contains("type")
                    ? 25
                    : 16;
        }

        if (name == "ReadMe")
        {
            sheet.Column(1).Width = 8;
            sheet.Column(2).Width = 120;
        }

        // Freezing through HeaderRow keeps title, note and headers in view.
        sheet.SheetView.FreezeRows(HeaderRow);
        return sheet;
    }

    private static IXLWorksheet RequiredSheet(XLWorkbook workbook, string name, string sourcePath)
    {
        // Read catches this exception for the Manifest only and turns it into the schema message;
        // for Run and Policies it reaches the caller.
        if (!workbook.TryGetWorksheet(name, out var sheet))
            throw new InvalidDataException(Path.GetFileName(sourcePath) + " is not an ICS curve data workbook: the " + name +
                                           " sheet is missing.");
        return sheet;
    }

    private static ModelRow ReadSettings(IXLWorksheet sheet, bool run)
    {
        // The run flag selects RunType typing for values; otherwise every value is read as text.
        var (header, columns) = Header(sheet, "Key", "Value");
        var last = sheet.LastRowUsed()?.RowNumber() ?? header;
        var output = new ModelRow();
        for (var r = header + 1; r <= last; r++)
        {
            var cell = sheet.Cell(r, columns["Key"]);
            // The key cell is read with GetString rather than Parse, so its formula check is made
            // explicitly; the Value cell is checked inside Parse.
            CheckFormula(cell, sheet.Name);
            var key = cell.GetString().Trim();
            // Rows with a blank key are skipped even if their Value is filled.
            if (key.Length == 0) continue;
            // A repeated key is an error rather than a silent overwrite.
            if (output.ContainsKey(key)) throw new InvalidDataException(sheet.Name + ": duplicate key " + key + ".");
            output[key] = Parse(sheet.Cell(r, columns["Value"]), run ? RunType(key) : "text", sheet.Name + "." + key);
        }

        return output;
    }

    private static List<ModelRow> ReadRows(IXLWorksheet sheet, IcsCurveDataTable table)
    {
        // The header is found by the table's first field header only, so a sheet without that
        // column is rejected, while any other column may be absent and its field is then left out
        // of every row.
        var (header, columns) = Header(sheet, table.Fields[0].Header);
        var last = sheet.LastRowUsed()?.RowNumber() ?? header;
        // The cap applies to the last used row number, header rows included, and is checked before
        // any row is parsed.
        if (last > 250000) throw new InvalidDataException(sheet.Name + ": at most 250,000 rows are supported.");
        var output = new List<ModelRow>();
        for (var r = header + 1; r <= last; r++)
        {
            var row = new ModelRow();
            var any = false;
            foreach (var field in table.Fields)
                if (columns.TryGetValue(field.Header, out var c) &&
                    Parse(sheet.Cell(r, c), field.Type, sheet.Name + " row " + r + "." + field.Header) is { } value)
                {
                    any = true;
                    row[field.Key] = value;
                }

            // Rows where every known cell is blank are skipped, so empty lines inside the table
            // are allowed.
            if (!any) continue;
            // Absent text fields become empty strings; absent numbers and booleans stay absent.
            foreach (var field in table.Fields.Where(f => f.Type == "text").Where(f => !row.ContainsKey(f.Key)))
                row[field.Key] = "";
            // In Process mode the sheet carries only the lower triangle of sigma (Sigma11 to
            // Sigma33); the three entries above the diagonal, sigma.0.1, sigma.0.2 and sigma.1.2,
            // are set to 0 so the row holds a full 3×3 matrix. Rows in Derived mode are left as
            // read.
            if (table.Key == "process" && row.S("mode") == "Process")
                for (var a = 0; a < 3; a++)
                for (var b = a + 1; b < 3; b++)
                    row["sigma." + a + "." + b] = 0.0;
            output.Add(row);
        }

        return output;
    }

    private static (int Row, Dictionary<string, int> Columns) Header(IXLWorksheet sheet, params string[] required)
    {
        // Columns are scanned up to the last used one, at most 256; an empty sheet yields none and
        // ends in the exception below.
        var last = Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? 0, 256);
        // The first of rows 1 to 10 that contains every required label, compared case-sensitively
        // after trimming, is the header; formula cells never count as labels.
        for (var r = 1; r <= 10; r++)
        {
            var columns = new Dictionary<string, int>(StringComparer.Ordinal);
            var duplicate = false;
            for (var c = 1; c <= last; c++)
            {
                var cell = sheet.Cell(r, c);
                if (cell.HasFormula) continue;
                var label = cell.GetString().Trim();
                if (label.Length > 0 && !columns.TryAdd(label, c)) duplicate = true;
            }

            if (!required.All(columns.ContainsKey)) continue;
            // Duplicate labels matter only in the row chosen as header.
            if (duplicate) throw new InvalidDataException(sheet.Name + ": duplicate column headers.");
            return (r, columns);
        }

        throw new InvalidDataException(sheet.Name + ": expected the header (" + string.Join(", ", required) +
                                       ") within the first 10 rows.");
    }

    /// <summary>
    ///     Nothing passes for a number it was not: a formula and an Excel error cell are refused, text in a number field
    ///     is refused. Dates in text fields become yyyy-MM-dd.
    /// </summary>
    internal static object? Parse(IXLCell cell, string type, string label)
    {
        // Checks run in order: formula, then Excel error, then emptiness, so a formula cell is
        // refused whatever it evaluates to.
        CheckFormula(cell, label);
        if (cell.DataType == XLDataType.Error) throw new InvalidDataException(label + ": Excel error cell.");
        if (cell.IsEmpty()) return null;
        // Text fields return the trimmed string, possibly empty, and null only for an empty cell;
        // a date cell becomes yyyy-MM-dd text whatever its display format.
        if (type == "text")
            return cell.DataType == XLDataType.DateTime && cell.TryGetValue<DateTime>(out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : cell.GetString().Trim();
        var text = cell.GetString().Trim();
        // For the other types a whitespace-only cell counts as blank.
        if (text.Length == 0) return null;
        if (type == "boolean")
        {
            // Native boolean cells pass as they are; text accepts TRUE, YES or 1 and FALSE, NO or
            // 0, the words in any case.
            if (cell.DataType == XLDataType.Boolean && cell.TryGetValue<bool>(out var flag)) return flag;
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
                text == "1") return true;
            if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || text.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
                text == "0") return false;
            throw new InvalidDataException(label + ": use TRUE or FALSE.");
        }

        // Rating words must match exactly: unrated in lower case falls through to the number parse
        // and is rejected.
        if (type == "rating" && (text == "Unrated" || text == "Default"))
            return text;
        // Numeric cells use their stored double; anything else must parse in the invariant
        // culture, so 0.03 and 3e-2 are accepted but 0,03 and 3% are not; infinities and NaN are
        // refused either way.
        if (!(cell.DataType == XLDataType.Number && cell.TryGetValue<double>(out var number)
                ? double.IsFinite(number)
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) || !double.IsFinite(number))
            throw new InvalidDataException(label + ": use a numeric cell (decimal units where specified).");
        // Ratings must be whole numbers from 1 to 7: 3 passes as 3.0, while 3.5, 0 and 8 are
        // rejected. Numbers and numeric ratings are both returned as double.
        if (type == "rating" && (number < 1 || number > 7 || number != Math.Truncate(number)))
            throw new InvalidDataException(label + ": use 1..7, Unrated or Default.");
        return number;
    }

    private static void CheckFormula(IXLCell cell, string label)
    {
        // The message carries the label and the cell address, so the offending cell can be found.
        if (cell.HasFormula)
            throw new InvalidDataException(label + ": formulas are not accepted in curve data tables (" + cell.Address +
                                           "). Save a values-only copy.");
    }

    #region Internal

    /// <summary>
    /// Writes native Excel types for booleans and numbers, decimals converted to double; any other
    /// object goes in as invariant-culture text, and null leaves the cell blank.
    /// </summary>
    private static void SetValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null: break;
            case bool v: cell.Value = v; break;
            case double v: cell.Value = v; break;
            case float v: cell.Value = v; break;
            case int v: cell.Value = v; break;
            case long v: cell.Value = v; break;
            case decimal v: cell.Value = (double)v; break;
            default: cell.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty; break;
        }
    }

    #endregion
}
