using System.Collections;
using System.IO;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public sealed partial class ExcelWorkbookService
{
    /// <summary>The prefixes of the regime columns on the shared sheets, each read into its regime's lines.</summary>
    private static readonly (string Prefix, Func<RunModel, object> Inputs, Func<string, IReadOnlyList<string>> Fields)[] RegimeColumns =
    [
        (NaicLineItemCatalog.ColumnPrefix, r => r.NaicLineItems, s => SheetKind(s) switch
        {
            LineKind.Asset => NaicAssetColumnFields,
            LineKind.Liability => NaicLiabilityColumnFields,
            _ => [],
        }),
        (CanadaItemCatalog.LicatColumnPrefix, r => r.Licat, s => CanadaFields(s, CanadaItemCatalog.LicatColumnPrefix)),
        (CanadaItemCatalog.MctColumnPrefix, r => r.Mct, s => CanadaFields(s, CanadaItemCatalog.MctColumnPrefix)),
        (CrossItemCatalog.ColumnPrefix, r => r.Cross, CrossFieldsOf),
        (LagicItemCatalog.ColumnPrefix, r => r.Lagic, LagicFieldsOf),
        (HkRbcItemCatalog.ColumnPrefix, r => r.HkRbc, HkRbcFieldsOf),
        (SgRbcItemCatalog.ColumnPrefix, r => r.SgRbc, SgRbcFieldsOf),
        (SstItemCatalog.ColumnPrefix, r => r.Sst, SstFieldsOf),
        (SamItemCatalog.ColumnPrefix, r => r.Sam, SamFieldsOf),
        (SandPItemCatalog.ColumnPrefix, r => r.SandP, SandPFieldsOf),
    ];

    private static IReadOnlyList<string> CanadaFields(string sheet, string prefix) =>
        CanadaFieldsOf(sheet).FirstOrDefault(x => x.Prefix == prefix).Fields ?? [];

    /// <summary>The regime tabs and the inputs each one fills: settings, capital items and tables.</summary>
    private static readonly (string Tab, Func<RunModel, object> Inputs)[] RegimeTabs =
    [
        ("LICAT", r => r.Licat), ("MCT", r => r.Mct), ("CROSS", r => r.Cross), ("LAGIC", r => r.Lagic),
        ("HKRBC", r => r.HkRbc), ("SGRBC", r => r.SgRbc), ("SST", r => r.Sst), ("SAM", r => r.Sam), ("S&P", r => r.SandP),
    ];

    /// <summary>Headers of the shared sheets that name another field than their own.</summary>
    private static readonly Dictionary<string, string> AssetAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AssetId"] = nameof(AssetInput.Id), ["AssetName"] = nameof(AssetInput.Name),
        ["LocalMarketValue"] = nameof(AssetInput.MarketValue), ["CIC"] = nameof(AssetInput.CicCode),
        ["CreditQualityStep"] = nameof(AssetInput.Cqs), ["Rating"] = nameof(AssetInput.RatingSP),
        ["ALVIRIORating"] = nameof(AssetInput.AlvirioRatingOverride),
    };

    private static readonly Dictionary<string, string> DerivativeAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DerivativeId"] = nameof(DerivativeInput.Id), ["Type"] = nameof(DerivativeInput.DerivativeType),
        ["BroaderNotional"] = nameof(DerivativeInput.BroaderTerms) + "." + nameof(BroaderDerivativeTermsInput.Notional),
    };

    private static readonly Dictionary<string, string> FinancingAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TransactionId"] = nameof(SecuritiesFinancingTransactionInput.Id),
    };

    /// <summary>Key columns of the tables the workbook checks do not check already.</summary>
    private static readonly Dictionary<string, string[]> KeyColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CDS Constituents"] = ["DerivativeId"],
        ["Fund Holdings"] = ["FundId"],
        ["Fund Allocations"] = ["FundId"],
        ["Securitisation Pools"] = ["StructureId"],
        ["Securitisation Tranches"] = ["StructureId"],
        ["Securitisation Deals"] = ["StructureId"],
        ["KeyRateBuckets"] = ["Name", "FromYears", "ToYears"],
        ["RatingMappings"] = ["Rating", "CQS"],
    };

    /// <summary>Settings that describe the workbook rather than the run; the workbook checks read them.</summary>
    private static readonly HashSet<string> WorkbookSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        "SchemaVersion", "WorkbookLayoutVersion", "WorkbookLayoutMode", "WorkbookPreparedOn",
        DemoWorkbookImportPolicy.SettingName, "InsuranceCapitalStandardVersion",
    };

    /// <summary>Settings keys that name their field otherwise.</summary>
    private static readonly Dictionary<string, string> SettingAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ICSTier1LimitedExcessToTier2"] = "ICS" + nameof(IcsParameterSettings.Tier1LimitedExcessCountsAsTier2),
        ["ICSNadOnInfrastructureEquity"] = "ICS" + nameof(IcsParameterSettings.NadAppliesToInfrastructureEquity),
    };

    /// <summary>Sections of the BMA tab that the Bermuda readers read themselves.</summary>
    private static readonly HashSet<string> BermudaSections = new(StringComparer.OrdinalIgnoreCase)
    {
        BermudaCapitalWorkbook.SettingsSection, BermudaCapitalWorkbook.ExposureSection,
        BermudaCapitalWorkbook.FactorSection, BermudaCapitalWorkbook.CorrelationSection,
        "Insurance settings", "Life exposures", "Insurance shocks", "Insurance cashflows", "VA exposures",
        "Non-life exposures", "Non-life factors", "Non-life correlations", "Catastrophes",
        "Capital ratio inputs", "FX proxy settings", "FX proxy history", "FX proxy guide", "Curves",
    };

    /// <summary>Sheets a template carries for its reader (guides, checks, audits, results); they hold no inputs.</summary>
    private static readonly HashSet<string> DocumentationSheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "Start Here", "Checks", "Guide", "Column Guide", "Overview", "Notes", "Contents", "Lists", "README",
        "SBA", "Run", "Results", "Summary",
    };

    private sealed partial class WorkbookReader
    {
        /// <summary>
        /// Reads the workbook into the run: the settings and regime switches, the positions with
        /// their regime columns, cashflows, curves, the Solvency II parameters, the ICS tables, the
        /// regime tabs, every other input table by its sheet's name, then the curve data workbooks
        /// the settings name and the pasted built curves. Sheets nothing reads are reported last.
        /// </summary>
        internal RunModel Read()
        {
            Step("Settings", ReadSettings);
            Step("Assets", ReadAssets);
            Step("Liabilities", ReadLiabilities);
            Step("Other Liabilities", ReadOtherLiabilities);
            Step("Derivatives", ReadDerivatives);
            Step("Securities Financing", ReadFinancing);
            Step("Cashflows", ReadCashflows);
            Step("Curves", ReadCurves);
            Step("ScalarParameters", () => ReadParameters("ScalarParameters", Run.ScalarParameters, typeof(ScalarParameter)));
            Step("SpreadParameters", () => ReadParameters("SpreadParameters", Run.SpreadParameters, typeof(SpreadParameter)));
            Step("OtherScrInputs", () => ReadParameters("OtherScrInputs", Run.OtherScrInputs, typeof(OtherScrInput)));
            Step("ICS", ReadIcs);
            foreach (var (tab, inputs) in RegimeTabs)
                Step(tab, () => ReadRegimeTab(tab, inputs(Run)));
            Step(NaicWorkbookLayout.CurrentSheet, ReadNaic);
            Step("BMA", ReadBermuda);
            Step("Workbook", ReadLists);

            foreach (var regime in Controls.Conflicts())
                Error("Settings", regime, $"The long and short switches of {regime} disagree.",
                    "Keep one of the two settings, or give both the same value.");
            Controls.ApplyTo(Run.RegulatoryCalculations);

            Step("Settings", LoadCurveWorkbooks);
            foreach (var sheet in BuiltCurvesWorkbook.Sheets(_workbook)) _read.Add(sheet.Name);
            Step("BuiltCurves", () => BuiltCurvesWorkbook.Import(_workbook, Run));
            ReportUnreadSheets();
            return Run;
        }

        // --- Settings -------------------------------------------------------------------------

        private readonly Dictionary<CurveBuildRegime, string> _curveData = [];

        /// <summary>
        /// The Settings sheet: Setting and Value rows for the run (RunName, ValuationDate,
        /// ReportingCurrency, Regime, UseVA, ActiveScenario…), the regime switches, the market
        /// stress and matching adjustment settings, the ICS, ESR, K-ICS and TW-ICS settings by their
        /// prefix (ICSTaxRate, KICSTransitionalNewRisks…), and the curve sources and data workbooks.
        /// </summary>
        private void ReadSettings()
        {
            if (!Sheet(out var sheet, "Settings")) return;
            var first = sheet.FirstRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
            if (first == 0) return;
            ReadKeyValues(sheet, first, sheet.LastRowUsed(XLCellsUsedOptions.Contents)!.RowNumber(), Setting);
        }

        private bool Setting(string key, IXLCell cell)
        {
            if (WorkbookSettings.Contains(key) || CurveSetting(key, cell)) return true;
            if (SettingAliases.TryGetValue(key, out var alias)) key = alias;
            return SetField(Controls, key, cell)
                || SetField(Run, key, cell)
                || SetField(Run.MarketStressSettings, key, cell)
                || SetField(Run.MatchingAdjustment, key, cell)
                || SetField(Run.IcsParameters, key, cell, "ICS")
                || SetField(Run.JapanEsrSettings, key, cell, "ESR")
                || SetField(Run.KoreaKicsSettings, key, cell, "KICS")
                || SetField(Run.TaiwanIcsSettings, key, cell, "TWICS")
                || SetField(Run.NaicRbcSettings, key, cell, "NAIC");
        }

        /// <summary>A regime's curve source, where its market curves come from, or its curve data workbook.</summary>
        private bool CurveSetting(string key, IXLCell cell)
        {
            foreach (var regime in Enum.GetValues<CurveBuildRegime>())
            {
                var inputs = Run.CurveBuild.Get(regime);
                if (key.Equals(SourceSettingKey(regime), StringComparison.OrdinalIgnoreCase))
                    return SetField(inputs, nameof(inputs.Source), cell);
                if (key.Equals(SettingPrefix(regime) + nameof(inputs.MarketCurvesFrom), StringComparison.OrdinalIgnoreCase))
                    return SetField(inputs, nameof(inputs.MarketCurvesFrom), cell);
                if (key.Equals(DataWorkbookSettingKey(regime), StringComparison.OrdinalIgnoreCase)
                    || (regime == CurveBuildRegime.SolvencyII && key.Equals("AlvirioCurveDataWorkbook", StringComparison.OrdinalIgnoreCase)))
                {
                    if (ReadCell(cell, typeof(string), key, out var file) && file is string { Length: > 0 } named)
                        _curveData[regime] = named;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the curve data workbook each regime's setting names, as the Curve builder page
        /// does; a workbook that cannot be loaded is a warning, and the supplied curves stay.
        /// </summary>
        private void LoadCurveWorkbooks()
        {
            foreach (var (regime, file) in _curveData)
            {
                var key = DataWorkbookSettingKey(regime);
                var notes = new List<string>();
                bool loaded;
                try
                {
                    loaded = ExcelWorkbookService.LoadCurveData(Run, regime, file, _path, notes);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                {
                    notes.Add(exception.Message);
                    loaded = false;
                }
                var text = string.Join(" ", notes);
                if (loaded)
                    _diagnostics.Add(WorkbookIssueSeverity.Information, "Settings", key,
                        $"{CurveSources.RegimeLabel(regime)} curve data loaded from {Path.GetFileName(file)}. {text}".Trim(),
                        "No action is needed; build the curves on the Curve builder page to use them.");
                else
                    Warning("Settings", key, $"The {CurveSources.RegimeLabel(regime)} curve data workbook {file} was not loaded. {text}".Trim(),
                        $"Correct {key} to the path of a curve data workbook, or clear it; the supplied curves are used.");
            }
        }

        // --- The shared sheets ----------------------------------------------------------------

        private static bool RegimeColumn(string header) =>
            header.StartsWith(IcsAssetColumnsWorkbook.Prefix, StringComparison.OrdinalIgnoreCase)
            || RegimeColumns.Any(x => header.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The Assets list (the tables below it are laid out on their own sheets by then), with each
        /// agency's rating from its Rating_ column (Rating_SP, Rating_Moodys…).
        /// </summary>
        private void ReadAssets()
        {
            if (!Sheet(out var sheet, "Assets") || TableOf(sheet, "Id") is not { } table) return;
            static bool Rating(string header) => header.StartsWith("Rating_", StringComparison.OrdinalIgnoreCase);
            // The SBA_ columns are the Bermuda SBA reader's.
            static bool Sba(string header) => header.StartsWith("SBA_", StringComparison.OrdinalIgnoreCase);
            var rows = Items(table, typeof(AssetInput), AssetAliases, h => RegimeColumn(h) || Rating(h) || Sba(h), null,
                table.Headers.ContainsKey("Id") ? "Id" : "AssetId");
            foreach (var (item, row) in rows)
            {
                var asset = (AssetInput)item;
                foreach (var (header, column) in table.Headers.Where(h => Rating(h.Key)))
                    if (ReadCell(sheet.Cell(row, column), typeof(string), header, out var rating) && rating is string { Length: > 0 } text)
                        asset.SetRating(IcsAssetRatingColumnsWorkbook.Source(header["Rating_".Length..]), text);
                Run.Assets.Add(asset);
            }
            RegimeLines(table, LineKind.Asset, rows.Select(x => (((AssetInput)x.Item).Id, x.Row)));
        }

        /// <summary>The Liabilities sheet, with each liability's product terms and its regime columns.</summary>
        private void ReadLiabilities()
        {
            if (!Sheet(out var sheet, "Liabilities") || TableOf(sheet, "Id") is not { } table) return;
            var terms = InsuranceLiabilityTermsWorkbook.HeaderNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rows = Items(table, typeof(LiabilityInput), null, h => RegimeColumn(h) || terms.Contains(h), null, "Id");
            foreach (var (item, row) in rows)
            {
                var liability = (LiabilityInput)item;
                try
                {
                    InsuranceLiabilityTermsWorkbook.Read(sheet.Row(row), table.Headers, liability.InsuranceTerms);
                }
                catch (InvalidDataException exception)
                {
                    Error(sheet.Name, $"row {row}", exception.Message, "Enter the product terms the message names, or change the projection mode.");
                }
                Run.Liabilities.Add(liability);
            }
            RegimeLines(table, LineKind.Liability, rows.Select(x => (((LiabilityInput)x.Item).Id, x.Row)));
        }

        private void ReadOtherLiabilities()
        {
            if (!Sheet(out var sheet, "Other Liabilities", "OtherLiabilities") || TableOf(sheet, "Id") is not { } table) return;
            var rows = Items(table, typeof(OtherLiabilityInput), null, RegimeColumn, null, "Id");
            foreach (var (item, _) in rows) Run.OtherLiabilities.Add((OtherLiabilityInput)item);
            RegimeLines(table, LineKind.OtherLiability, rows.Select(x => (((OtherLiabilityInput)x.Item).Id, x.Row)));
        }

        /// <summary>
        /// The Derivatives sheet, one row per leg: the instrument's terms from its first row, each
        /// row's leg fields into Leg 1 or Leg 2, and the CDS index constituents by DerivativeId.
        /// </summary>
        private void ReadDerivatives()
        {
            if (!Sheet(out var sheet, "Derivatives") || TableOf(sheet, "DerivativeId") is not { } table) return;
            var legFields = AssetListLayout.LegFields.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var rows = Items(table, typeof(DerivativeInput), DerivativeAliases, h => RegimeColumn(h) || legFields.Contains(h), null, "DerivativeId");
            var legColumns = Columns(table, typeof(DerivativeLegInput), null, h => !legFields.Contains(h) || h.Equals("Leg", StringComparison.OrdinalIgnoreCase), null);
            var byId = new Dictionary<string, DerivativeInput>(StringComparer.OrdinalIgnoreCase);
            var firstRows = new List<(string, int)>();
            foreach (var (item, row) in rows)
            {
                var derivative = (DerivativeInput)item;
                if (!byId.TryGetValue(derivative.Id, out var instrument))
                {
                    byId[derivative.Id] = instrument = derivative;
                    Run.Derivatives.Add(derivative);
                    firstRows.Add((derivative.Id, row));
                }
                if (!table.Headers.TryGetValue("Leg", out var legColumn)) continue;
                var legCell = sheet.Cell(row, legColumn);
                if (!ReadCell(legCell, typeof(int?), "Leg", out var leg)) continue;
                if (leg is not (1 or 2))
                {
                    Error(sheet.Name, At(legCell), $"Leg '{legCell.GetString().Trim()}' of derivative {derivative.Id} is not 1 or 2; the row's leg is not read.",
                        "Enter 1 or 2: one row for each leg of the derivative.");
                    continue;
                }
                var target = leg is 1 ? instrument.Leg1 : instrument.Leg2;
                foreach (var (column, (field, header)) in legColumns)
                    Assign(target, field, sheet.Cell(row, column), header);
            }
            RegimeLines(table, LineKind.Trade, firstRows);
            Step(sheet.Name, () =>
            {
                // The ICS credit columns of a derivative may sit on either of its leg rows.
                if (!table.Headers.Keys.Any(h => h.StartsWith(IcsAssetColumnsWorkbook.Prefix, StringComparison.OrdinalIgnoreCase))) return;
                foreach (var group in rows.GroupBy(x => ((DerivativeInput)x.Item).Id, StringComparer.OrdinalIgnoreCase))
                {
                    var legRows = group.Select(x => sheet.Row(x.Row)).ToList();
                    byId[group.Key].IcsCredit = IcsDerivativeCreditColumnsWorkbook.Read(legRows[0], legRows[^1], table.Headers);
                }
            });

            if (!Sheet(out var constituents, "CDS Constituents") || TableOf(constituents, "DerivativeId") is not { } parts) return;
            foreach (var (item, row) in Items(parts, typeof(CdsConstituentInput), null, h => h.Equals("DerivativeId", StringComparison.OrdinalIgnoreCase), KeyColumns["CDS Constituents"], "DerivativeId"))
            {
                var id = constituents.Cell(row, parts.Headers["DerivativeId"]).GetString().Trim();
                if (byId.TryGetValue(id, out var derivative)) derivative.Constituents.Add((CdsConstituentInput)item);
                else Error(constituents.Name, $"row {row}", $"DerivativeId '{id}' is not a derivative of the Derivatives sheet; the constituent is not read.",
                    "Correct the DerivativeId to the CDS index it belongs to.");
            }
        }

        private void ReadFinancing()
        {
            if (!Sheet(out var sheet, "Securities Financing") || TableOf(sheet, "TransactionId") is not { } table) return;
            var rows = Items(table, typeof(SecuritiesFinancingTransactionInput), FinancingAliases, RegimeColumn, null, "TransactionId");
            var icsCredit = table.Headers.Keys.Any(h => h.StartsWith(IcsAssetColumnsWorkbook.Prefix, StringComparison.OrdinalIgnoreCase));
            foreach (var (item, row) in rows)
            {
                var transaction = (SecuritiesFinancingTransactionInput)item;
                if (icsCredit) Step(sheet.Name, () => transaction.IcsCredit = IcsSftCreditColumnsWorkbook.Read(sheet.Row(row), table.Headers));
                Run.SecuritiesFinancingTransactions.Add(transaction);
            }
            RegimeLines(table, LineKind.Trade, rows.Select(x => (((SecuritiesFinancingTransactionInput)x.Item).Id, x.Row)));
        }

        /// <summary>
        /// The regime columns of a shared sheet's rows: for each regime prefix, one line per row
        /// that has a value in its columns, keyed by the row's id. A column whose field the sheet
        /// does not have is already an error of the workbook checks, so the prefix is then left out.
        /// </summary>
        private void RegimeLines(InputTable table, LineKind kind, IEnumerable<(string Id, int Row)> rows)
        {
            var keyed = rows.ToList();
            var (listName, idName) = kind switch
            {
                LineKind.Asset => ("Assets", "AssetId"),
                LineKind.Liability => ("Liabilities", "LiabilityId"),
                LineKind.OtherLiability => ("OtherLiabilities", "LiabilityId"),
                _ => ("Trades", "TradeId"),
            };
            foreach (var (prefix, inputsOf, fieldsOf) in RegimeColumns)
            {
                var fields = fieldsOf(table.Name);
                Dictionary<string, int> columns;
                try
                {
                    columns = CanadaColumns(table.Headers, table.Name, prefix, fields);
                }
                catch (InvalidDataException exception)
                {
                    // The workbook checks report the regime columns of the sheets that have them.
                    if (fields.Count == 0)
                        Warning(table.Name, $"row {table.HeaderRow}", exception.Message,
                            $"Remove the {prefix} columns from this sheet; they are not read here.");
                    continue;
                }
                var inputs = inputsOf(Run);
                if (columns.Count == 0 || inputs.GetType().GetProperty(listName)?.GetValue(inputs) is not IList lines
                    || ElementOf(lines.GetType()) is not { } element)
                    continue;
                var schema = SchemaOf(element);
                var id = schema[Key(idName)];
                foreach (var (rowId, row) in keyed)
                {
                    if (columns.Values.All(c => Blank(table.Sheet.Cell(row, c)))) continue;
                    var line = Activator.CreateInstance(element)!;
                    id.Set(line, rowId);
                    foreach (var (field, column) in columns)
                        // The Canadian Maturity column holds the line's MaturityYears.
                        if ((schema.GetValueOrDefault(Key(field)) ?? schema.GetValueOrDefault(Key(field + "Years"))) is { } target)
                            Assign(line, target, table.Sheet.Cell(row, column), prefix + field);
                    lines.Add(line);
                }
            }
        }

        // --- Cashflows and curves ---------------------------------------------------------------

        /// <summary>
        /// The Cashflows sheet: a row per owner and scenario with a column per tenor ("1Y") or
        /// payment date (yyyy-MM-dd), each value a cashflow; or a row per cashflow with its Amount.
        /// The LiabilityCashflows sheet is in it by now.
        /// </summary>
        private void ReadCashflows()
        {
            Sheet(out _, "LiabilityCashflows");
            if (!Sheet(out var sheet, "Cashflows") || TableOf(sheet, "OwnerId") is not { } table) return;
            if (table.Headers.ContainsKey(nameof(ExplicitCashflowInput.Amount)))
            {
                ReadList(table, Run.Cashflows, typeof(ExplicitCashflowInput), key: "OwnerId");
                return;
            }
            var periods = new List<(int Column, string Header, double Years, DateTime? Date)>();
            foreach (var (header, column) in table.Headers)
                if (TryParseCashflowHeader(header, out var years, out var date))
                    periods.Add((column, header, years, date));
            var columns = Columns(table, typeof(ExplicitCashflowInput), null, h => periods.Any(p => p.Header == h), null);
            var ownerColumn = table.Headers.GetValueOrDefault("OwnerId");
            foreach (var row in table.Rows)
            {
                if (ownerColumn == 0 || Blank(sheet.Cell(row, ownerColumn))) continue;
                var series = new ExplicitCashflowInput();
                foreach (var (column, (field, header)) in columns)
                    Assign(series, field, sheet.Cell(row, column), header);
                foreach (var (column, header, years, date) in periods)
                {
                    if (!Number(sheet.Cell(row, column), header, out var amount)) continue;
                    Run.Cashflows.Add(new ExplicitCashflowInput
                    {
                        OwnerType = series.OwnerType,
                        OwnerId = series.OwnerId,
                        Scenario = string.IsNullOrWhiteSpace(series.Scenario) ? "Base" : series.Scenario,
                        KeyRateBucket = series.KeyRateBucket,
                        Note = series.Note,
                        // A dated flow has no tenor of its own; the engine takes it from the date.
                        TimeYears = date is null ? years : 0,
                        PaymentDate = date,
                        Amount = amount,
                    });
                }
            }
        }

        /// <summary>
        /// The Curves sheet: a row per regime, currency, curve type and scenario with a column per
        /// node (1Y to 150Y); or a row per node with its TenorYears and Rate.
        /// </summary>
        private void ReadCurves()
        {
            if (!Sheet(out var sheet, "Curves") || TableOf(sheet, "Regime") is not { } table) return;
            if (table.Headers.ContainsKey(nameof(CurvePoint.TenorYears)))
            {
                ReadList(table, Run.Curves, typeof(CurvePoint));
                return;
            }
            var nodes = new List<(int Column, string Header, double Years)>();
            foreach (var (header, column) in table.Headers)
                if (TryParseCashflowHeader(header, out var years, out var date) && date is null && years > 0)
                    nodes.Add((column, header, years));
            var columns = Columns(table, typeof(CurvePoint), null, h => nodes.Any(n => n.Header == h), null);
            foreach (var row in table.Rows)
            {
                if (columns.Keys.All(c => Blank(sheet.Cell(row, c)))) continue;
                var curve = new CurvePoint();
                // A curve whose keys cannot be read gives no nodes: they would land on another curve.
                var keysRead = true;
                foreach (var (column, (field, header)) in columns)
                    keysRead &= Assign(curve, field, sheet.Cell(row, column), header);
                if (!keysRead) continue;
                foreach (var (column, header, years) in nodes)
                    if (Number(sheet.Cell(row, column), header, out var rate))
                        Run.Curves.Add(new CurvePoint
                        {
                            Regime = curve.Regime, Currency = curve.Currency, CurveType = curve.CurveType,
                            Scenario = curve.Scenario, TenorYears = years, Rate = rate,
                        });
            }
        }

        // --- Solvency II parameters -----------------------------------------------------------------

        /// <summary>
        /// ScalarParameters, SpreadParameters and OtherScrInputs: marked tables whose metadata give
        /// the Regime (one basis or both), the spread Treatment or the OtherScrInputs Module; or, with
        /// no marked table, one flat table with a column per field. A table the workbook checks
        /// refuse is left out.
        /// </summary>
        private void ReadParameters(string name, IList list, Type element)
        {
            if (!Sheet(out var sheet, name)) return;
            List<NaturalExcelTable> tables;
            try
            {
                tables = NaturalExcelTableReader.ReadMarkedTables(sheet).ToList();
            }
            catch (InvalidDataException)
            {
                // The workbook checks report the table layout once; nothing of the sheet is read.
                return;
            }
            if (tables.Count == 0)
            {
                if (TableOf(sheet) is { } flat) ReadList(flat, list, element);
                return;
            }
            foreach (var marked in tables)
            {
                var regimeText = marked.MetadataValue("Regime").Trim();
                Regime[] regimes = IsBothRegimesText(regimeText) && name == "ScalarParameters"
                    ? [Regime.UK, Regime.EUPostReform]
                    : WorkbookImportDiagnosticsBuilder.TryParseNamedEnum<Regime>(regimeText, out var one) ? [one] : [];
                if (regimes.Length == 0 || marked.Rows.Count == 0) continue;
                var table = new InputTable(sheet, $"the {marked.Title} table of the {name} sheet", marked.Rows[0].RowNumber() - 1,
                    new Dictionary<string, int>(marked.Headers, StringComparer.OrdinalIgnoreCase), marked.Rows.Select(r => r.RowNumber()).ToList());
                var source = marked.MetadataValue("Source");
                IEnumerable<object> items = name switch
                {
                    "OtherScrInputs" => OtherScrRows(table, marked),
                    "ScalarParameters" => Items(table, element,
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [marked.HasHeader("Model key") ? "Model key" : "Parameter"] = nameof(ScalarParameter.Name) },
                        h => h.Equals("Parameter", StringComparison.OrdinalIgnoreCase) && marked.HasHeader("Model key"),
                        null, marked.HasHeader("Model key") ? "Model key" : "Parameter").Select(x => x.Item),
                    _ => Items(table, element, null, null, null, "CQS").Select(x => x.Item),
                };
                foreach (var item in items)
                {
                    if (item is SpreadParameter spread) spread.Treatment = marked.MetadataValue("Treatment", spread.Treatment);
                    foreach (var regime in regimes)
                    {
                        var copy = regime == regimes[0] ? item : Copy(item);
                        element.GetProperty(nameof(ScalarParameter.Regime))!.SetValue(copy, regime);
                        if (source.Length > 0 && element.GetProperty(nameof(ScalarParameter.Source)) is { } property
                            && string.IsNullOrWhiteSpace(property.GetValue(copy) as string))
                            property.SetValue(copy, source);
                        list.Add(copy);
                    }
                }
            }
        }

        /// <summary>
        /// The rows of an OtherScrInputs table: each value cell of an Item row is one input, its
        /// column the Field; the group is the table's Group metadata, or its title.
        /// </summary>
        private IEnumerable<object> OtherScrRows(InputTable table, NaturalExcelTable marked)
        {
            var module = marked.MetadataValue("Module");
            var group = marked.MetadataValue("Group", marked.Title);
            var notes = new[] { "Item", "Source", "Note", "Notes", "Source / note" };
            var fields = table.Headers.Where(h => !notes.Contains(h.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            var items = new List<object>();
            foreach (var row in table.Rows)
            {
                var item = marked.Text(table.Sheet.Row(row), "Item");
                if (item.Length == 0) continue;
                foreach (var (field, column) in fields)
                {
                    var cell = table.Sheet.Cell(row, column);
                    if (Blank(cell)) continue;
                    var input = new OtherScrInput { Module = module, Group = group, Item = item, Field = field, Source = marked.Text(table.Sheet.Row(row), "Source") };
                    var value = IcsInlineInputCells.Read(cell);
                    if (value.IsNumber) input.Value = value.GetNumber();
                    else if (value.IsBoolean) { input.Value = value.GetBoolean() ? 1 : 0; input.TextValue = value.GetBoolean() ? "TRUE" : "FALSE"; }
                    else if (TryNumber(value.ToString(Inv).Trim(), out var number)) input.Value = number;
                    else input.TextValue = value.ToString(Inv).Trim();
                    items.Add(input);
                }
            }
            return items;
        }

        private static object Copy(object item)
        {
            var copy = Activator.CreateInstance(item.GetType())!;
            foreach (var property in Writable(item.GetType())) property.SetValue(copy, property.GetValue(item));
            return copy;
        }

        // --- ICS, the regime tabs, NAIC and Bermuda ---------------------------------------------------

        /// <summary>
        /// The ICS inputs: the insurance tables, the asset classifications from the ICS_ columns of
        /// the Assets sheet, and the ICS asset ratings; the other ICS tables are read by their
        /// sheet's name with the other lists.
        /// </summary>
        private void ReadIcs()
        {
            foreach (var name in IcsInsuranceWorkbook.SheetNames) Sheet(out _, name);
            IcsInsuranceWorkbook.Import(_workbook, Run);
            XLWorkbook? view;
            try
            {
                view = IcsAssetColumnsWorkbook.CreateImportView(_workbook);
            }
            catch (InvalidDataException)
            {
                // The workbook checks report the ICS_ columns they refuse.
                view = null;
            }
            using (view)
            {
                if (view?.TryGetWorksheet(IcsAssetColumnsWorkbook.LegacySheet, out var classifications) == true
                    && TableOf(classifications, "AssetId", "the ICS_ columns of the Assets sheet") is { } table)
                    ReadList(table, Run.IcsAssetClassifications, typeof(IcsAssetClassificationInput), key: "AssetId");
            }
            Sheet(out _, IcsAssetRatingsWorkbook.SheetName);
            IcsAssetRatingsWorkbook.Import(_workbook, Run);
        }

        /// <summary>
        /// A regime tab (LICAT, MCT, CROSS…): its switch, its settings and capital items as Setting
        /// or Item and Value rows (a key that is not a setting is an item), and its tables (regions,
        /// factor overrides…) by their section's name. The regime's lines come from its columns on
        /// the shared sheets.
        /// </summary>
        private void ReadRegimeTab(string tab, object inputs)
        {
            if (!Sheet(out var sheet, tab)) return;
            var settings = inputs.GetType().GetProperty("Settings")?.GetValue(inputs);
            var items = inputs.GetType().GetProperty("Items")?.GetValue(inputs) as IDictionary<string, double?>;
            var lists = ListsOf(inputs, include: p => p.Name is not ("Assets" or "Liabilities" or "OtherLiabilities" or "Trades"));
            ReadSections(sheet, (key, cell) => SetField(Controls, key, cell) || SetField(settings, key, cell) || SetItem(items, key, cell), lists);
        }

        /// <summary>
        /// The NAIC page and the NAIC input sheets laid out from it: the switch, the RBC settings
        /// and the company-entity items as key and value rows, and the NAIC tables by their name.
        /// </summary>
        private void ReadNaic()
        {
            var lists = ListsOf(Run, "Naic", p => p.Name.StartsWith("Naic", StringComparison.Ordinal));
            foreach (var (key, list) in ListsOf(Run.NaicLineItems, include: p => p.Name is not ("Assets" or "Liabilities")))
                lists.TryAdd(key, list);
            var inputSheets = NaicWorkbookLayout.InputSheets.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { NaicWorkbookLayout.CurrentSheet, NaicWorkbookLayout.ProjectionSheet }.Concat(inputSheets))
            {
                if (!Sheet(out var sheet, name)) continue;
                if (inputSheets.Contains(name) && SectionsOf(sheet).Count == 1)
                {
                    // A laid-out input sheet without sections is one table of the list its name names.
                    if ((lists.TryGetValue(Key(name), out var target) || lists.TryGetValue(Key(name["NAIC ".Length..]), out target))
                        && TableOf(sheet) is { } table)
                        ReadList(table, target.List, target.Element);
                    else
                        Warning(name, string.Empty, $"The {name} sheet is not a table the program reads.",
                            "Lay the sheet out as sections named after the NAIC tables of a current template.");
                    continue;
                }
                // The page's sections that are input sheets were laid out as those sheets and are
                // read there.
                ReadSections(sheet, NaicValue, lists, inputSheets);
            }
        }

        private bool NaicValue(string key, IXLCell cell)
        {
            if (SetField(Controls, key, cell) || SetField(Run.NaicRbcSettings, key, cell)) return true;
            var entity = Run.NaicLineItems.Entity;
            if (NaicEntityItems.TryFind(key, out var item))
            {
                // A switch item holds TRUE or FALSE, the others a number.
                var switchItem = item.Kind == NaicEntityItemKind.Boolean;
                if (ReadCell(cell, switchItem ? typeof(bool?) : typeof(double?), key, out var value) && value is not null)
                {
                    item.Set(entity, value is bool on ? (on ? 1 : 0) : (double)value);
                    Run.NaicLineItems.EntitySupplied = true;
                }
                return true;
            }
            if (!SetField(entity, key, cell)) return false;
            Run.NaicLineItems.EntitySupplied = true;
            return true;
        }

        /// <summary>
        /// The BMA tab: the Bermuda capital, insurance and FX proxy readers take their sections; the
        /// switch, the BSCR settings and the other Bermuda tables (curves, item overrides…) are read
        /// here.
        /// </summary>
        private void ReadBermuda()
        {
            if (!Sheet(out var sheet, "BMA")) return;
            Step("BMA", () => BermudaCapitalWorkbook.Import(_workbook, Run));
            Step("BMA", () => BermudaInsuranceWorkbook.Import(_workbook, Run));
            Step("BMA", () => BermudaFxWorkbook.Import(_workbook, Run));
            var lists = ListsOf(Run, "Bermuda", p => p.Name.StartsWith("Bermuda", StringComparison.Ordinal));
            foreach (var (key, list) in ListsOf(Run.BermudaBscrSettings)) lists.TryAdd(key, list);
            ReadSections(sheet, (key, cell) => SetField(Controls, key, cell) || SetField(Run.BermudaBscrSettings, key, cell),
                lists, BermudaSections);
        }

        // --- Every other input table ----------------------------------------------------------------

        /// <summary>
        /// The other lists of the run, each from the sheet of its name (FXRates, RatingMappings,
        /// KeyRateBuckets, InflationCurves, Funds, Fund Holdings, ICSRiskChargeInputs,
        /// ProjectionScenarios…): a header row of its fields and a row per item.
        /// </summary>
        private void ReadLists()
        {
            var lists = ListsOf(Run);
            lists.TryAdd(Key("Securities Financing"), lists[Key(nameof(RunModel.SecuritiesFinancingTransactions))]);
            foreach (var sheet in _workbook.Worksheets.ToList())
            {
                if (_read.Contains(sheet.Name) || !lists.TryGetValue(Key(sheet.Name), out var target)) continue;
                _read.Add(sheet.Name);
                var keys = KeyColumns.GetValueOrDefault(sheet.Name);
                if (TableOf(sheet, keys?[0]) is not { } table) continue;
                // The sheet's rows replace the list, defaults included (the standard key-rate buckets).
                target.List.Clear();
                ReadList(table, target.List, target.Element, required: keys, key: keys?[0]);
            }
        }

        /// <summary>
        /// A visible sheet that nothing read, that lays out no sections and that is not one of a
        /// template's guide, check, audit or result sheets is reported: its name is not one the
        /// program reads, so its inputs would be lost.
        /// </summary>
        private void ReportUnreadSheets()
        {
            foreach (var sheet in _workbook.Worksheets)
            {
                if (_read.Contains(sheet.Name) || sheet.Visibility != XLWorksheetVisibility.Visible
                    || DocumentationSheets.Contains(sheet.Name) || SectionsOf(sheet).Count > 1
                    || sheet.Name.StartsWith("TPT ", StringComparison.OrdinalIgnoreCase)
                    || sheet.Name.StartsWith("NAIC ", StringComparison.OrdinalIgnoreCase)
                    || sheet.Name.StartsWith("BMA ", StringComparison.OrdinalIgnoreCase)
                    || sheet.Name.EndsWith(" Audit", StringComparison.OrdinalIgnoreCase)
                    || sheet.Name.EndsWith(" Results", StringComparison.OrdinalIgnoreCase)
                    || sheet.Name.EndsWith(" Mapping", StringComparison.OrdinalIgnoreCase)
                    || sheet.IsEmpty())
                    continue;
                Warning(sheet.Name, "A1", $"The sheet '{sheet.Name}' is not an input sheet the program reads; its values are not read.",
                    "Rename the sheet to the name of an input sheet of a current template, or remove it (guides and notes may stay).");
            }
        }
    }
}
