/*
 * Copies the per-section worksheets that belong to the Assets tab's asset list into hidden working
 * tabs, then removes those section sheets. Normalise reads the asset list (headers in row 1) into
 * positions keyed case-insensitively by Id, and hands them with the list Table and the optional
 * source map to a Context. The Context methods each turn one group of sections into output rows,
 * checking every row's AssetId against the positions through Known. The call order matters:
 * Derivatives and Financing read Name, value, Currency and maturity from the list before those
 * list rows are cleared. Funds and Securitisations may write identifiers back into the list, and
 * each copied row's origin is recorded in the map when one exists.
 */
namespace MimeNo.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

/// <summary>
/// Moves the section tables typed below the asset list on the Assets tab into the working tabs the model reads. The asset
/// list has one row per position: its market values, currency and asset class. Each section table opens with the AssetId
/// of a position in that list. The one exception is the liability cashflow tables, whose rows name a LiabilityId.
/// </summary>
internal static class AssetListLayout
{
    /// <summary>
    /// Both class names are matched case-insensitively through Position. Rows of either class are
    /// cleared from the asset list once their section data has been copied.
    /// </summary>
    internal const string DerivativeClass = "Derivative";
    internal const string FinancingClass = "Securities financing";

    // The section table names a compacted structure begins with.
    internal const string DerivativeDetails = "Derivative details";
    internal const string DerivativeLegs = "Derivative legs";
    internal const string CdsIndexConstituents = "CDS index constituents";
    internal const string FinancingDetails = "Securities financing details";
    internal const string PoolBuckets = "Securitisation pool buckets";
    internal const string DealTranches = "Securitisation deal tranches";
    internal const string DealTerms = "Securitisation deal terms";
    internal const string FundDetails = "Fund details";
    internal const string FundHoldings = "Fund look-through holdings";
    internal const string FundAllocations = "Fund asset allocations";

    // The cashflow tables: an asset's flows and a liability's flows. They have no asset-list entry of their own; each row
    // names the AssetId (or LiabilityId) of the position it belongs to.
    internal const string AssetCashFlows = "Asset cash flows";
    internal const string LiabilityCashFlowsByYear = "Liability cash flows by year";
    internal const string LiabilityCashFlowsByDate = "Liability cash flows by date";
    internal const string IcsConcentrationExposures = "ICS concentration exposures";

    /// <summary>
    /// Only the sheets named here are looked for. Their presence alone is enough to start
    /// processing, and all of them except the dated liability flows are deleted at the end of
    /// Normalise.
    /// </summary>
    internal static readonly string[] Sections =
    {
        DerivativeDetails, DerivativeLegs, CdsIndexConstituents, FinancingDetails,
        PoolBuckets, DealTranches, DealTerms,
        FundDetails, FundHoldings, FundAllocations,
        AssetCashFlows, LiabilityCashFlowsByYear, LiabilityCashFlowsByDate, IcsConcentrationExposures
    };

    // The columns of the Derivative legs table that describe one leg. Every other column of a derivative is read from the
    // Derivative details table or from the derivative's row in the asset list.
    internal static readonly string[] LegFields =
    {
        "Leg", "Direction", "Currency", "Notional", "RateType", "FixedRate", "FloatingMargin",
        "InflationIndexType", "PaymentFrequency", "ExchangeNotionalAtMaturity", "CurrentFixing",
        "InflationBaseIndex", "IndexationLagMonths",
        "CrossCurrencyBasisBps",
        "NotionalResets",
        "InflationCap", "InflationFloor", "InflationVolatility", "NominalRateVolatility", "InflationRateCorrelation"
    };

    /// <summary>
    /// Row is the sheet row number on the Assets tab. It is used to read the list's Name, value,
    /// Currency and maturity, to clear the row, and to write FundId or SecuritisationStructureId
    /// back.
    /// </summary>
    private sealed record Position(string Id, int Row, string AssetClass)
    {
        /// <summary>
        /// Case-insensitive, so an AssetClass of "derivative" or "DERIVATIVE" also counts.
        /// </summary>
        public bool IsDerivative => this.AssetClass.Equals(AssetListLayout.DerivativeClass, StringComparison.OrdinalIgnoreCase);
        public bool IsFinancing => this.AssetClass.Equals(AssetListLayout.FinancingClass, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The key column every section row opens with. Table looks headers up case-insensitively.
    /// </summary>
    private const string AssetId = "AssetId";

    /// <summary>
    /// Throws InvalidDataException when the sections and the asset list disagree. The steps that
    /// already ran have by then written their output tabs and cleared list rows, so a failed call
    /// can leave the workbook partly converted.
    /// </summary>
    internal static void Normalise(XLWorkbook workbook)
    {
        // A workbook without an Assets sheet is left untouched.
        if (!workbook.TryGetWorksheet("Assets", out IXLWorksheet? assets))
        {
            return;
        }

        // The map may be null, so every use of it below goes through a null-conditional call.
        WorkbookSourceMap? map = WorkbookSourceMap.Find(workbook);
        Table list = Table.Read(assets);
        Dictionary<string, Position> positions = new(StringComparer.OrdinalIgnoreCase);
        foreach (int row in list.Rows)
        {
            string id = list.Text(row, "Id");
            // A row counts as a position only when both Id and Name are filled. A row with an Id
            // but no Name is skipped, so section rows naming it fail later in Known as unknown.
            if (id.Length > 0 && list.Text(row, "Name").Length > 0)
            {
                // The first row with a given Id wins and later duplicates are ignored. For
                // example, "A1" on row 2 and "a1" on row 7 yield one position pointing at row 2.
                positions.TryAdd(id, new Position(id, row, list.Text(row, "AssetClass")));
            }
        }

        // Holds both derivative and securities-financing positions: these are the list rows
        // cleared after copying.
        List<Position> derivatives = positions.Values.Where(p => p.IsDerivative || p.IsFinancing).ToList();
        // Computed before any step runs, so the output tabs the steps create are never in this
        // list and never deleted.
        List<string> present = AssetListLayout.Sections.Where(name => workbook.TryGetWorksheet(name, out _)).ToList();
        // Nothing to do when there are no derivative or financing positions and no section sheets.
        if (derivatives.Count == 0 && present.Count == 0)
        {
            return;
        }

        Context context = new(workbook, map, list, positions);
        // Derivatives and Financing must run before the clearing loop below, because they read
        // each position's list row.
        context.Derivatives();
        context.Constituents();
        context.Financing();

        // The asset-list row of each derivative and financing transaction is cleared once its values are copied, so the
        // Assets tab keeps no second copy of them. Only the contents are cleared; the formats remain.
        foreach (Position position in derivatives)
        {
            // The used cells are taken as a list before any is cleared, so clearing does not
            // change the set being walked.
            foreach (IXLCell cell in assets.Row(position.Row).CellsUsed().ToList())
            {
                // The row itself stays in place, so the row numbers held by positions and by the
                // list Table remain valid for the later steps.
                cell.Clear(XLClearOptions.Contents);
            }
        }

        // Funds and Securitisations can add FundId or SecuritisationStructureId to list rows, so
        // they run after the clearing. A value written into a derivative row would otherwise be
        // wiped.
        context.Funds();
        context.Securitisations();
        context.CashFlows();
        context.DatedLiabilityCashFlows();
        context.ConcentrationExposures();

        // The source tables that were present are removed, except the dated liability flows, which have already been moved
        // or renamed.
        foreach (string name in present)
        {
            // DatedLiabilityCashFlows has already either renamed this sheet to LiabilityCashflows
            // or deleted it, so it must not be deleted again here.
            if (name == AssetListLayout.LiabilityCashFlowsByDate)
            {
                continue;
            }

            if (workbook.TryGetWorksheet(name, out IXLWorksheet? sheet))
            {
                sheet.Delete();
            }

            // The map entry goes with the sheet, so later Locate calls no longer find the removed
            // section.
            map?.Remove(name);
        }
    }

    /// <summary>
    /// Per-call state for one Normalise run. It holds the workbook, the optional map, the asset
    /// list Table and the positions shared by every step, and it caches the reporting currency.
    /// </summary>
    private sealed class Context
    {
        private readonly XLWorkbook wb;
        private readonly WorkbookSourceMap? map;
        private readonly Table list;
        private readonly Dictionary<string, Position> positions;
        /// <summary>
        /// Stays null until ReportingCurrency first runs. After that it holds the upper-cased code,
        /// or an empty string when Settings gives none.
        /// </summary>
        private string? reporting;

        public Context(XLWorkbook workbook, WorkbookSourceMap? map, Table list, Dictionary<string, Position> positions)
        {
            this.wb = workbook;
            this.map = map;
            this.list = list;
            this.positions = positions;
        }

        /// <summary>
        /// Returns null when the workbook has no sheet with that name. A present sheet is read with
        /// its headers in row 1.
        /// </summary>
        private Table? Section(string name) => this.wb.TryGetWorksheet(name, out IXLWorksheet? sheet) ? Table.Read(sheet) : null;

        /// <summary>
        /// Resolves a section row to its position. It throws when the AssetId is blank, when it is
        /// not in the list, or when it has a different AssetClass from requiredClass
        /// (case-insensitively). The returned Id keeps the list's casing: a section row with "a1"
        /// resolves to the position "A1".
        /// </summary>
        private Position Known(Table table, int row, string section, string? requiredClass = null)
        {
            string id = table.Text(row, AssetId);
            if (id.Length == 0)
            {
                throw new InvalidDataException($"{section}: a row without an AssetId. Each row starts with the AssetId of a position in the asset list at the top of the Assets tab.");
            }

            if (!this.positions.TryGetValue(id, out Position? position))
            {
                throw new InvalidDataException($"{section}: {id} is not in the asset list at the top of the Assets tab. Add a row for it there" + (requiredClass == null ? "." : $" with AssetClass {requiredClass}."));
            }

            if (requiredClass != null && !position.AssetClass.Equals(requiredClass, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"{section}: {id} has AssetClass '{position.AssetClass}' in the asset list; the rows of this table are for AssetClass {requiredClass}.");
            }

            return position;
        }

        /// <summary>
        /// A position's LocalMarketValue in the reporting currency. A position booked in another currency is translated
        /// through the FXRates table; a position already in the reporting currency has no rate of itself, and is returned
        /// unchanged.
        /// </summary>
        private double ReportingValue(Position p, string section)
        {
            // Number gives 0 for a missing column, an empty cell or unreadable text, and a zero
            // value is returned as is without looking up a rate.
            double local = this.list.Number(p.Row, "LocalMarketValue");
            string currency = this.list.Text(p.Row, "Currency").ToUpperInvariant();
            string reporting = this.ReportingCurrency();
            // No conversion happens when either currency is unknown, when both are the same, or
            // when the value is zero.
            if (currency.Length == 0 || reporting.Length == 0 || currency == reporting || local == 0)
            {
                return local;
            }

            if (this.wb.TryGetWorksheet("FXRates", out IXLWorksheet? fx))
            {
                // FXRates is re-read on every call and is not cached.
                Table rates = Table.Read(fx);
                foreach (int row in rates.Rows)
                {
                    string from = rates.Text(row, "FromCurrency").ToUpperInvariant();
                    string to = rates.Text(row, "ToCurrency").ToUpperInvariant();
                    double rate = rates.Number(row, "Rate");
                    // Rates of zero or less are skipped, so they can never cause a division by
                    // zero below.
                    if (rate <= 0)
                    {
                        continue;
                    }

                    // The first usable row in either direction decides. For example, a row EUR→USD
                    // at 1.1 turns 100 EUR into 110 USD, while a row USD→EUR at 0.9 gives 100 /
                    // 0.9 ≈ 111.11 USD.
                    if (from == currency && to == reporting)
                    {
                        return local * rate;
                    }

                    if (from == reporting && to == currency)
                    {
                        return local / rate;
                    }
                }
            }

            // Reached when there is no FXRates sheet or no usable row for this pair.
            throw new InvalidDataException($"{section}: the LocalMarketValue of {p.Id} is in {currency} and Setup has no FXRates row from {currency} to the reporting currency {reporting}. Add the rate, or enter the value in {reporting}.");
        }

        private string ReportingCurrency()
        {
            if (this.reporting != null)
            {
                return this.reporting;
            }

            // Set to empty before searching, so a missing setting is cached too and Settings is
            // scanned at most once.
            this.reporting = string.Empty;
            if (this.wb.TryGetWorksheet("Settings", out IXLWorksheet? settings))
            {
                // Settings is read as label/value pairs: the label in column A and the value in
                // column B. The first matching label wins.
                foreach (IXLRow row in settings.RowsUsed(XLCellsUsedOptions.Contents))
                {
                    if (row.Cell(1).GetString().Trim().Equals("ReportingCurrency", StringComparison.OrdinalIgnoreCase))
                    {
                        this.reporting = row.Cell(2).GetString().Trim().ToUpperInvariant();
                        break;
                    }
                }
            }

            return this.reporting;
        }

        // The two derivative sections become one Derivatives row per leg: the instrument's terms from the details table,
        // the leg's own fields from the legs table, and the name, value and maturity from the derivative's row in the
        // asset list. Columns placed in the wrong table are reported rather than copied.
        internal void Derivatives()
        {
            Table? details = this.Section(DerivativeDetails);
            Table? legs = this.Section(DerivativeLegs);
            List<Position> derivatives = this.positions.Values.Where(p => p.IsDerivative).ToList();
            // Returns only when there are neither tables nor derivative positions. Tables without
            // derivative positions still go on, and their rows then fail in Known.
            if (details == null && legs == null && derivatives.Count == 0)
            {
                return;
            }

            // Both tables are required only when the list has a derivative. The message names
            // whichever table is missing, checking details first.
            if (derivatives.Count > 0)
            {
                if (details == null || legs == null)
                {
                    throw new InvalidDataException($"Assets: {derivatives[0].Id} is a derivative (AssetClass {DerivativeClass}) but the Assets tab has no {(details == null ? DerivativeDetails : DerivativeLegs)} table. Add the table below the asset list, or set the right AssetClass.");
                }
            }

            // The shared empty Table stands in for a missing one, so the loops below see no rows
            // and no columns.
            details ??= Table.Empty;
            legs ??= Table.Empty;

            Dictionary<string, int> detailRow = new(StringComparer.OrdinalIgnoreCase);
            foreach (int row in details.Rows)
            {
                Position position = this.Known(details, row, DerivativeDetails, DerivativeClass);
                // Exactly one details row is allowed per derivative. A second one throws.
                if (!detailRow.TryAdd(position.Id, row))
                {
                    throw new InvalidDataException($"{DerivativeDetails}: {position.Id} has more than one row (one row per derivative; its two legs are in {DerivativeLegs}).");
                }
            }

            Dictionary<string, List<int>> legRows = new(StringComparer.OrdinalIgnoreCase);
            foreach (int row in legs.Rows)
            {
                Position position = this.Known(legs, row, DerivativeLegs, DerivativeClass);
                if (!legRows.TryGetValue(position.Id, out List<int>? rows))
                {
                    // Leg rows are grouped per derivative in sheet order. Any number of leg rows
                    // is accepted, and each becomes one output row.
                    legRows[position.Id] = rows = new List<int>();
                }

                rows.Add(row);
            }

            foreach (Position position in derivatives)
            {
                // Every derivative in the list must have a details row and at least one leg row.
                // Otherwise the copy loop below would fail on the dictionary lookups.
                if (!detailRow.ContainsKey(position.Id))
                {
                    throw new InvalidDataException($"Assets: the derivative {position.Id} has no row in the {DerivativeDetails} table below the asset list.");
                }

                if (!legRows.ContainsKey(position.Id))
                {
                    throw new InvalidDataException($"Assets: the derivative {position.Id} has no rows in the {DerivativeLegs} table (two rows, Leg 1 and Leg 2).");
                }
            }

            // Two tables without rows, one of them without headers either, leave nothing to carry over.
            if (details.Rows.Count == 0 && legs.Rows.Count == 0 && (details.Columns.Count == 0 || legs.Columns.Count == 0))
            {
                return;
            }

            // Columns in the legs table that are neither AssetId nor a leg field are reported and
            // not copied.
            List<string> unreadLeg = legs.Columns.Keys
                .Where(h => !h.Equals(AssetId, StringComparison.OrdinalIgnoreCase) && !AssetListLayout.LegFields.Contains(h, StringComparer.OrdinalIgnoreCase))
                .ToList();
            foreach (string header in unreadLeg)
            {
                this.NoteUncopied(DerivativeLegs, header, $"This table holds the fields of each leg ({string.Join(", ", AssetListLayout.LegFields)}); the other fields of a derivative are read from the {DerivativeDetails} table.");
            }

            // Leg fields typed into the details table are reported, since their values come only
            // from the legs table.
            List<string> unreadDetails = details.Columns.Keys.Where(h => AssetListLayout.LegFields.Contains(h, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (string header in unreadDetails)
            {
                this.NoteUncopied(DerivativeDetails, header, "This field is read from the Derivative legs table, one value for each leg.");
            }

            string[] headline = { "Name", "CurrentMtMBase", "MaturityYears" };
            // Name, CurrentMtMBase and MaturityYears in the details table are reported, because
            // these always come from the asset list.
            List<string> positionLevel = details.Columns.Keys.Where(h => headline.Contains(h)).ToList();
            foreach (string header in positionLevel)
            {
                this.NoteUncopied(DerivativeDetails, header, header == "CurrentMtMBase" ? "The derivative's value is its LocalMarketValue in the asset list." : $"The {header} of the derivative's row in the asset list is used.");
            }

            // Output columns come in this order: the key headers, the details columns that are not
            // AssetId or leg fields, then the leg fields present in the legs table. A header
            // already on the tab is reused and not added again.
            Output instruments = Output.Open(
                this.wb,
                "Derivatives",
                DerivativeKeyHeaders.Concat(details.Columns.Keys.Where(h => !h.Equals(AssetId, StringComparison.OrdinalIgnoreCase) && !AssetListLayout.LegFields.Contains(h, StringComparer.OrdinalIgnoreCase))).Concat(
                    legs.Columns.Keys.Where(h => AssetListLayout.LegFields.Contains(h, StringComparer.OrdinalIgnoreCase))));
            foreach (Position position in derivatives)
            {
                // A derivative with two leg rows produces two Derivatives rows. Both repeat the
                // same DerivativeId, Name, CurrentMtMBase, MaturityYears and details terms, and
                // differ only in the leg fields.
                int source = detailRow[position.Id];
                foreach (int leg in legRows[position.Id])
                {
                    int row = instruments.NewRow();
                    // Only the details columns are noted here, because the row's origin is
                    // recorded against the details row. Leg copies pass null.
                    Dictionary<int, int> columns = new();
                    instruments.Set(row, "DerivativeId", position.Id);
                    instruments.Copy(row, "Name", this.list, position.Row, "Name", null);
                    // The value is the list's LocalMarketValue converted to the reporting
                    // currency. This can throw when no FX rate is found.
                    instruments.Set(row, "CurrentMtMBase", this.ReportingValue(position, "Assets"));
                    instruments.Copy(row, "MaturityYears", this.list, position.Row, "MaturityYears", null);
                    foreach (KeyValuePair<string, int> column in details.Columns)
                    {
                        string header = column.Key;
                        if (!header.Equals(AssetId, StringComparison.OrdinalIgnoreCase) && !AssetListLayout.LegFields.Contains(header, StringComparer.OrdinalIgnoreCase) && !headline.Contains(header))
                        {
                            instruments.Copy(row, header, details, source, header, columns);
                        }
                    }

                    foreach (KeyValuePair<string, int> column in legs.Columns)
                    {
                        string header = column.Key;
                        if (AssetListLayout.LegFields.Contains(header, StringComparer.OrdinalIgnoreCase))
                        {
                            instruments.Copy(row, header, legs, leg, header, null);
                        }
                    }

                    // The origin recorded is the details row, even though each leg row yields its
                    // own output row.
                    this.Record("Derivatives", row, DerivativeDetails, source, columns);
                }
            }
        }

        internal void Constituents()
        {
            Table? table = this.Section(CdsIndexConstituents);
            if (table == null)
            {
                return;
            }

            // ConstituentId is not copied. Each row's DerivativeId is the parent index position's
            // Id from the list.
            Output output = Output.Open(this.wb, "CDS Constituents", DerivativeIdHeader.Concat(table.Columns.Keys.Where(h => h != AssetId && h != "ConstituentId")));
            foreach (int row in table.Rows)
            {
                // Every constituent row must name a position whose AssetClass is Derivative.
                Position parent = this.Known(table, row, CdsIndexConstituents, DerivativeClass);
                int target = output.NewRow();
                Dictionary<int, int> columns = new();
                output.Set(target, "DerivativeId", parent.Id);
                foreach (KeyValuePair<string, int> column in table.Columns)
                {
                    string header = column.Key;
                    if (header != AssetId && header != "ConstituentId")
                    {
                        output.Copy(target, header, table, row, header, columns);
                    }
                }

                this.Record("CDS Constituents", target, CdsIndexConstituents, row, columns);
            }
        }

        internal void Financing()
        {
            Table? earlier = this.Section(FinancingDetails);
            List<Position> transactions = this.positions.Values.Where(p => p.IsFinancing).ToList();
            if (earlier == null && transactions.Count == 0)
            {
                return;
            }

            // The list has a financing transaction but no details table, so the error names the
            // first such transaction.
            if (earlier == null)
            {
                throw new InvalidDataException($"Assets: {transactions[0].Id} is a securities financing transaction (AssetClass {FinancingClass}) but the Assets tab has no {FinancingDetails} table. Add the table below the asset list, or set the right AssetClass.");
            }

            Dictionary<string, int> earlierRow = new(StringComparer.OrdinalIgnoreCase);
            foreach (int row in earlier.Rows)
            {
                // Each details row must name a financing position, and only one row per
                // transaction is allowed.
                Position position = this.Known(earlier, row, FinancingDetails, FinancingClass);
                if (!earlierRow.TryAdd(position.Id, row))
                {
                    throw new InvalidDataException($"Securities financing details: {position.Id} has more than one row (one row per transaction).");
                }
            }

            // These three fields are taken from the asset list. Unlike the derivative value,
            // CurrentCarryingValueLocal is LocalMarketValue unconverted, in the transaction's own
            // currency.
            string[] headline = { "Name", "Currency", "CurrentCarryingValueLocal" };
            foreach (string header in earlier.Columns.Keys.Where(h => headline.Contains(h)))
            {
                this.NoteUncopied(FinancingDetails, header, header == "CurrentCarryingValueLocal" ? "The transaction's carrying value is its LocalMarketValue in the asset list." : $"The {header} of the transaction's row in the asset list is used.");
            }

            Output output = Output.Open(
                this.wb,
                "Securities Financing",
                FinancingKeyHeaders.Concat(earlier.Columns.Keys.Where(h => h != AssetId)));
            foreach (Position position in transactions)
            {
                // Every financing position in the list must have a details row, or the step
                // throws.
                if (!earlierRow.TryGetValue(position.Id, out int source))
                {
                    throw new InvalidDataException($"Assets: the securities financing transaction {position.Id} has no row in the {FinancingDetails} table below the asset list.");
                }

                int row = output.NewRow();
                Dictionary<int, int> columns = new();
                // The key columns come from the list row. The remaining details columns are copied
                // after them, except AssetId and the three headline fields.
                output.Set(row, "TransactionId", position.Id);
                output.Copy(row, "Name", this.list, position.Row, "Name", null);
                output.Copy(row, "Currency", this.list, position.Row, "Currency", null);
                output.Copy(row, "CurrentCarryingValueLocal", this.list, position.Row, "LocalMarketValue", null);
                foreach (KeyValuePair<string, int> column in earlier.Columns)
                {
                    string header = column.Key;
                    if (header != AssetId && !headline.Contains(header))
                    {
                        output.Copy(row, header, earlier, source, header, columns);
                    }
                }

                this.Record("Securities Financing", row, FinancingDetails, source, columns);
            }
        }

        internal void Funds()
        {
            Table? pool = this.Section(FundDetails);
            Table? holdings = this.Section(FundHoldings);
            Table? allocations = this.Section(FundAllocations);
            if (pool == null && holdings == null && allocations == null)
            {
                return;
            }

            // Without a Fund details table no fund is registered, so every holdings or allocations
            // row then fails in FundOf.
            pool ??= Table.Empty;

            // Filled only from the details loop, which therefore has to finish before the holdings
            // and allocations are read.
            Dictionary<string, string> fundOf = new(StringComparer.OrdinalIgnoreCase); // fund position → its fund pool
            Output pools = Output.Open(this.wb, "Funds", FundIdHeader.Concat(pool.Columns.Keys.Where(h => h != AssetId && h != "FundId")));
            // Resolves a holdings or allocations row to its fund pool. It accepts any AssetClass,
            // but the position must have had a Fund details row.
            string FundOf(Table table, int row, string section)
            {
                Position position = this.Known(table, row, section);
                if (!fundOf.TryGetValue(position.Id, out string? fund))
                {
                    throw new InvalidDataException($"{section}: {position.Id} has no row in the {FundDetails} table (the rows of this table belong to a fund position).");
                }

                return fund;
            }

            foreach (int row in pool.Rows)
            {
                Position position = this.Known(pool, row, FundDetails);
                // The pool is the list's FundId when that column exists and is filled; otherwise
                // it is the position's own Id. Two positions that both name FundId "POOL" each
                // write a Funds row, and both rows carry FundId POOL.
                string fund = this.list.Has("FundId") && this.list.Text(position.Row, "FundId") is { Length: > 0 } named ? named : position.Id;
                if (!fundOf.TryAdd(position.Id, fund))
                {
                    throw new InvalidDataException($"Fund details: {position.Id} has more than one row (one row per fund position).");
                }

                // FundId is written into the list only where it is blank, and the column is added
                // to the list when missing. A value already in the list is kept.
                this.SetOnList(position, "FundId", fund);
                int target = pools.NewRow();
                Dictionary<int, int> columns = new();
                pools.Set(target, "FundId", fund);
                foreach (KeyValuePair<string, int> column in pool.Columns)
                {
                    string header = column.Key;
                    if (header != AssetId && header != "FundId")
                    {
                        pools.Copy(target, header, pool, row, header, columns);
                    }
                }

                this.Record("Funds", target, FundDetails, row, columns);
            }

            if (holdings != null)
            {
                Output target = Output.Open(this.wb, "Fund Holdings", FundIdHeader.Concat(holdings.Columns.Keys.Where(h => h != AssetId && h != "FundId")));
                foreach (int row in holdings.Rows)
                {
                    int targetRow = target.NewRow();
                    Dictionary<int, int> columns = new();
                    // FundId comes from the row's AssetId and not from any FundId column in the
                    // table, which is left out of the copy.
                    target.Set(targetRow, "FundId", FundOf(holdings, row, FundHoldings));
                    foreach (KeyValuePair<string, int> column in holdings.Columns)
                    {
                        string header = column.Key;
                        if (header != AssetId && header != "FundId")
                        {
                            target.Copy(targetRow, header, holdings, row, header, columns);
                        }
                    }

                    // A look-through into a fund position names the fund pool, not the fund position's own row.
                    if (holdings.Text(row, "ReferenceType").Equals("Fund", StringComparison.OrdinalIgnoreCase) && fundOf.TryGetValue(holdings.Text(row, "ReferenceId"), out string? inner))
                    {
                        target.Set(targetRow, "ReferenceId", inner);
                    }

                    this.Record("Fund Holdings", targetRow, FundHoldings, row, columns);
                }
            }

            if (allocations != null)
            {
                Output target = Output.Open(this.wb, "Fund Allocations", FundIdHeader.Concat(allocations.Columns.Keys.Where(h => h != AssetId && h != "FundId")));
                foreach (int row in allocations.Rows)
                {
                    int targetRow = target.NewRow();
                    Dictionary<int, int> columns = new();
                    // Allocation rows follow the same rule as holdings: the AssetId must be a fund
                    // position with a Fund details row.
                    target.Set(targetRow, "FundId", FundOf(allocations, row, FundAllocations));
                    foreach (KeyValuePair<string, int> column in allocations.Columns)
                    {
                        string header = column.Key;
                        if (header != AssetId && header != "FundId")
                        {
                            target.Copy(targetRow, header, allocations, row, header, columns);
                        }
                    }

                    this.Record("Fund Allocations", targetRow, FundAllocations, row, columns);
                }
            }
        }

        internal void Securitisations()
        {
            Table? buckets = this.Section(PoolBuckets);
            Table? tranches = this.Section(DealTranches);
            Table? deals = this.Section(DealTerms);
            if (buckets == null && tranches == null && deals == null)
            {
                return;
            }

            // Each row of securitisation source data belongs to an asset. The structure's own Id is that AssetId, unless the
            // asset list names it in a SecuritisationStructureId column.
            string Structure(Table table, int row, string section)
            {
                Position position = this.Known(table, row, section);
                // Uses the list's SecuritisationStructureId when filled, otherwise the AssetId.
                // This value is written back to the list only where that cell is blank, so every
                // row of the same asset gets the same StructureId.
                string id = this.list.Has("SecuritisationStructureId") && this.list.Text(position.Row, "SecuritisationStructureId") is { Length: > 0 } named ? named : position.Id;
                this.SetOnList(position, "SecuritisationStructureId", id);
                return id;
            }

            // The three tables are independent of each other. Each is copied into its own output
            // tab, and a missing table is skipped.
            foreach ((Table? table, string name, string target) in new (Table?, string, string)[]
            {
                (buckets, PoolBuckets, "Securitisation Pools"),
                (tranches, DealTranches, "Securitisation Tranches"),
                (deals, DealTerms, "Securitisation Deals")
            })
            {
                if (table == null)
                {
                    continue;
                }

                // The StructureId key comes from Structure, so any StructureId column in the
                // source is left out.
                Output output = Output.Open(this.wb, target, StructureIdHeader.Concat(table.Columns.Keys.Where(h => h != AssetId && h != "StructureId")));
                foreach (int row in table.Rows)
                {
                    int outputRow = output.NewRow();
                    Dictionary<int, int> columns = new();
                    output.Set(outputRow, "StructureId", Structure(table, row, name));
                    foreach (KeyValuePair<string, int> column in table.Columns)
                    {
                        string header = column.Key;
                        if (header != AssetId && header != "StructureId")
                        {
                            output.Copy(outputRow, header, table, row, header, columns);
                        }
                    }

                    this.Record(target, outputRow, name, row, columns);
                }
            }
        }

        internal void CashFlows()
        {
            Table? assets = this.Section(AssetCashFlows);
            Table? liabilities = this.Section(LiabilityCashFlowsByYear);
            if (assets == null && liabilities == null)
            {
                return;
            }

            // Both tables share one Cashflows tab. Its headers are the key headers, then the asset
            // columns, then the liability columns; a name that appears in both tables maps to one
            // column.
            Output output = Output.Open(this.wb, "Cashflows", CashflowKeyHeaders.Concat((assets?.Columns.Keys ?? (IEnumerable<string>)Array.Empty<string>()).Concat(liabilities?.Columns.Keys ?? (IEnumerable<string>)Array.Empty<string>()).Where(h => h != AssetId && h != "LiabilityId")));

            foreach ((Table? table, string name, string idColumn, string ownerType) in new (Table?, string, string, string)[]
            {
                (assets, AssetCashFlows, AssetId, "Asset"),
                (liabilities, LiabilityCashFlowsByYear, "LiabilityId", "Liability")
            })
            {
                if (table == null)
                {
                    continue;
                }

                foreach (int row in table.Rows)
                {
                    // The owner is read from AssetId for asset flows and from LiabilityId for
                    // liability flows. Liability ids are not checked against anything.
                    string owner = table.Text(row, idColumn);
                    if (owner.Length == 0)
                    {
                        throw new InvalidDataException($"{name}: a row without a {idColumn}.");
                    }

                    if (ownerType == "Asset")
                    {
                        // Asset flows attach only to positions in the asset list, so a flow against an unknown
                        // identifier is rejected by name.
                        this.Known(table, row, name);
                    }

                    int target = output.NewRow();
                    Dictionary<int, int> columns = new();
                    output.Set(target, "OwnerType", ownerType);
                    output.Set(target, "OwnerId", owner);
                    foreach (KeyValuePair<string, int> column in table.Columns)
                    {
                        string header = column.Key;
                        // Only the table's own id column is skipped. The owner is already carried
                        // in OwnerType and OwnerId.
                        if (!header.Equals(idColumn, StringComparison.OrdinalIgnoreCase))
                        {
                            output.Copy(target, header, table, row, header, columns);
                        }
                    }

                    this.Record("Cashflows", target, name, row, columns);
                }
            }
        }

        // A liability's dated flows belong in the LiabilityCashflows tab: they are appended to it, or the section itself
        // becomes that tab when the workbook has none.
        internal void DatedLiabilityCashFlows()
        {
            // A workbook without the dated table is left untouched by this step.
            if (!this.wb.TryGetWorksheet(AssetListLayout.LiabilityCashFlowsByDate, out IXLWorksheet? earlier))
            {
                return;
            }

            if (!this.wb.TryGetWorksheet("LiabilityCashflows", out IXLWorksheet? current))
            {
                // With no LiabilityCashflows tab, the section sheet is renamed in place and keeps
                // its rows, formats and visibility. The map follows the rename.
                earlier.Name = "LiabilityCashflows";
                this.map?.Rename(AssetListLayout.LiabilityCashFlowsByDate, "LiabilityCashflows");
                return;
            }

            Table source = Table.Read(earlier);
            // An existing LiabilityCashflows tab gets any source headers it lacks, and the dated
            // rows are appended below its last used row.
            Output target = Output.Open(this.wb, "LiabilityCashflows", source.Columns.Keys);
            foreach (int row in source.Rows)
            {
                int targetRow = target.NewRow();
                Dictionary<int, int> columns = new();
                foreach (KeyValuePair<string, int> column in source.Columns)
                {
                    string header = column.Key;
                    // Every source column is copied, including any id columns, because this target
                    // has no key columns of its own.
                    target.Copy(targetRow, header, source, row, header, columns);
                }

                this.Record("LiabilityCashflows", targetRow, AssetListLayout.LiabilityCashFlowsByDate, row, columns);
            }

            // The sheet is deleted here, after the copy, which is why the final loop in Normalise
            // skips this section.
            earlier.Delete();
            this.map?.Remove(AssetListLayout.LiabilityCashFlowsByDate);
        }

        internal void ConcentrationExposures()
        {
            Table? earlier = this.Section(IcsConcentrationExposures);
            if (earlier == null)
            {
                return;
            }

            // AssetId, ExposureId and any RecordId column are replaced by one RecordId key column.
            Output output = Output.Open(this.wb, "ICSConcentrationExposures", RecordIdHeader.Concat(earlier.Columns.Keys.Where(h => h != AssetId && h != "ExposureId" && h != "RecordId")));
            foreach (int row in earlier.Rows)
            {
                // A blank AssetId is allowed here, unlike in the other sections.
                string owner = earlier.Text(row, AssetId);
                if (owner.Length > 0)
                {
                    // A record that names an asset must name one in the asset list.
                    this.Known(earlier, row, IcsConcentrationExposures);
                }

                // A record without an AssetId is keyed by its ExposureId.
                string recordId = owner.Length > 0 ? owner : earlier.Text(row, "ExposureId");
                // When both AssetId and ExposureId are blank, the row is still written with an
                // empty RecordId.
                int target = output.NewRow();
                Dictionary<int, int> columns = new();
                output.Set(target, "RecordId", recordId);
                foreach (KeyValuePair<string, int> column in earlier.Columns)
                {
                    string header = column.Key;
                    if (header != AssetId && header != "ExposureId" && header != "RecordId")
                    {
                        output.Copy(target, header, earlier, row, header, columns);
                    }
                }

                this.Record("ICSConcentrationExposures", target, IcsConcentrationExposures, row, columns);
            }
        }

        // A column that is not carried over is reported rather than silently dropped, on the tab that holds the section.
        private void NoteUncopied(string section, string header, string reason)
        {
            // Uses the tab the map gives for the section's first row, and falls back to Assets
            // when there is no map or no match.
            string tab = this.map?.Locate(section, 1)?.Item1 ?? "Assets";
            SharedColumnChecks.NoteUncopied(this.wb, tab, section, header, reason);
        }

        private void SetOnList(Position p, string header, string value)
        {
            // Ensure may append the header after the asset list's last header column, in row 1 of
            // the Assets sheet.
            int column = this.list.Ensure(header);
            // Only blank cells are written, so a value the user typed into the list always wins.
            if (this.list.Sheet.Cell(p.Row, column).GetString().Trim().Length == 0)
            {
                this.list.Sheet.Cell(p.Row, column).Value = value;
            }
        }

        // Notes in the source map where an output row came from, with the output column each source column was copied to.
        private void Record(string logical, int row, string section, int sourceRow, Dictionary<int, int> columns)
        {
            // Returns without recording when there is no map or the map cannot place this section
            // row.
            if (this.map?.Locate(section, sourceRow) is not (string tab, int startRow, string block))
            {
                return;
            }

            // Each output row is recorded as a one-row span. An empty column mapping is passed as
            // null.
            this.map.Record(logical, row, row, tab, startRow, block, columns.Count == 0 ? null : columns);
        }

        /// <summary>
        /// These key headers are ensured first, so on a new tab they take the leading columns.
        /// </summary>
        private static readonly string[] DerivativeKeyHeaders = { "DerivativeId", "Name", "CurrentMtMBase", "MaturityYears" };
        private static readonly string[] DerivativeIdHeader = { "DerivativeId" };
        private static readonly string[] FinancingKeyHeaders = { "TransactionId", "Name", "Currency", "CurrentCarryingValueLocal" };
        private static readonly string[] FundIdHeader = { "FundId" };
        private static readonly string[] StructureIdHeader = { "StructureId" };
        private static readonly string[] CashflowKeyHeaders = { "OwnerType", "OwnerId", "Scenario", "KeyRateBucket", "Note" };
        private static readonly string[] RecordIdHeader = { "RecordId" };
    }

    /// <summary>
    /// One worksheet read by column header text, so a column may sit anywhere on its row.
    /// </summary>
    private sealed class Table
    {
        private Table(IXLWorksheet? sheet, Dictionary<string, int> columns, List<int> rows)
        {
            this.Sheet = sheet;
            this.Columns = columns;
            this.Rows = rows;
        }

        /// <summary>
        /// Has no sheet, so Cell always returns null: Text gives an empty string and Number gives
        /// 0. Ensure cannot be used on it.
        /// </summary>
        internal static readonly Table Empty = new(null, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), new List<int>());

        internal IXLWorksheet? Sheet { get; }

        internal Dictionary<string, int> Columns { get; }

        internal List<int> Rows { get; }

        internal static Table Read(IXLWorksheet sheet)
        {
            Dictionary<string, int> columns = new(StringComparer.OrdinalIgnoreCase);
            foreach (IXLCell cell in sheet.Row(1).CellsUsed())
            {
                string header = cell.GetString().Trim();
                if (header.Length > 0)
                {
                    columns.TryAdd(header, cell.Address.ColumnNumber);
                }
            }

            // Data rows are the used rows below the header that have at least one cell passing
            // HasContent, in ascending order. Blank rows between them are left out.
            List<int> rows = sheet.RowsUsed(XLCellsUsedOptions.Contents).Select(r => r.RowNumber()).Where(r => r > 1).Where(r => sheet.Row(r).CellsUsed().Any(CompactWorkbookLayout.HasContent)).OrderBy(r => r).ToList();

            return new Table(sheet, columns, rows);
        }

        internal bool Has(string header) => this.Columns.ContainsKey(header);

        /// <summary>
        /// Null when the table has no sheet or no column with that header.
        /// </summary>
        internal IXLCell? Cell(int row, string header) => this.Sheet != null && this.Columns.TryGetValue(header, out int column) ? this.Sheet.Cell(row, column) : null;

        /// <summary>
        /// A missing column and an empty cell both read as an empty string.
        /// </summary>
        internal string Text(int row, string header) => this.Cell(row, header)?.GetString().Trim() ?? string.Empty;

        /// <summary>
        /// Reads a typed number directly, otherwise parses the text with invariant culture. "1.5e3"
        /// gives 1500, while "1,5" or any other unparseable text gives 0.
        /// </summary>
        internal double Number(int row, string header)
        {
            IXLCell? cell = this.Cell(row, header);
            if (cell == null || cell.IsEmpty())
            {
                return 0;
            }

            if (cell.TryGetValue(out double value))
            {
                return value;
            }

            return double.TryParse(cell.GetString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>The column for a header, appended after the table's last column when no row names it.</summary>
        internal int Ensure(string header)
        {
            if (this.Columns.TryGetValue(header, out int existing))
            {
                return existing;
            }

            // The new column goes after the highest header column, not after the header count.
            // With headers in columns 1 and 4, a new header lands in column 5.
            int column = (this.Columns.Count == 0 ? 0 : this.Columns.Values.Max()) + 1;
            // The header is written into the sheet as well, so the column is visible to later
            // readers of the tab.
            this.Sheet!.Cell(1, column).Value = header;
            this.Columns[header] = column;
            return column;
        }
    }

    /// <summary>An output tab written header by header; the columns a source does not carry stay empty.</summary>
    private sealed class Output
    {
        private readonly Table table;
        /// <summary>
        /// The next sheet row number to hand out. It only ever increases, so rows are never reused
        /// within one Output.
        /// </summary>
        private int next;

        private Output(Table table, int next)
        {
            this.table = table;
            this.next = next;
        }

        /// <summary>
        /// Opens or creates the named tab, makes sure every given header has a column, and
        /// positions new rows after existing data.
        /// </summary>
        internal static Output Open(XLWorkbook workbook, string name, IEnumerable<string> headers)
        {
            if (!workbook.TryGetWorksheet(name, out IXLWorksheet? sheet))
            {
                sheet = workbook.Worksheets.Add(name);
                // Only a newly created tab is made VeryHidden. An existing tab keeps its
                // visibility.
                sheet.Visibility = XLWorksheetVisibility.VeryHidden;
            }

            // New rows go below the last row the sheet already uses.
            Table table = Table.Read(sheet);
            foreach (string header in headers)
            {
                table.Ensure(header);
            }

            // Read after the headers are written, so a fresh tab starts at row 2. An existing tab
            // with data through row 40 starts at row 41.
            int next = (sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 1) + 1;
            return new Output(table, next);
        }

        internal int NewRow() => this.next++;

        internal int Ensure(string header) => this.table.Ensure(header);

        /// <summary>
        /// The column is created on first use if the header is not on the tab yet.
        /// </summary>
        internal void Set(int row, string header, string value) => this.table.Sheet!.Cell(row, this.Ensure(header)).Value = value;

        internal void Set(int row, string header, double value) => this.table.Sheet!.Cell(row, this.Ensure(header)).Value = value;

        /// <summary>Copies a source cell's value — typed as it was, not its rendering — and, when asked, notes which
        /// source column it came from.</summary>
        internal void Copy(int row, string header, Table source, int sourceRow, string sourceHeader, Dictionary<int, int>? columns)
        {
            // The target column is ensured even when the source has no such column or no value, so
            // the header still appears and the cell stays blank.
            IXLCell? cell = source.Cell(sourceRow, sourceHeader);
            int column = this.Ensure(header);
            if (cell != null && CompactWorkbookLayout.HasContent(cell))
            {
                // Only the value moves; the target cell keeps its own style.
                CompactWorkbookLayout.CopyValueOnly(cell, this.table.Sheet!.Cell(row, column));
            }

            // The mapping is noted whenever the source has the column, even when its cell was
            // empty and nothing was copied.
            if (columns != null && source.Columns.TryGetValue(sourceHeader, out int sourceColumn))
            {
                columns[column] = sourceColumn;
            }
        }
    }
}
