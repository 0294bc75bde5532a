/*
 * Converts inline ICS_ classification columns on the shared asset master sheet into a stand-alone
 * workbook holding an ICSAssetClassifications sheet for import, and does the reverse on export.
 * CreateImportView reads each master row that has ICS values and writes it as an AssetId-keyed
 * row. PlaceExportAttributes moves the non-empty fields of such a sheet back into new ICS_ columns
 * on the matching master rows and then deletes the sheet. Both paths reject blank or repeated
 * asset Ids instead of picking one row.
 */
namespace MimeNo.Services;

using ClosedXML.Excel;
using MimeNo.Models;

internal static class IcsAssetColumnsWorkbook {
    /// <summary>
    /// PlaceExportAttributes renames the sheet to AuditSheet when the workbook has no asset master
    /// to receive the attributes.
    /// </summary>
    internal const string Prefix = "ICS_", LegacySheet = "ICSAssetClassifications", AuditSheet = "ICS Asset Input Audit";
    private static readonly string[] AssetIdHeader = ["AssetId"];
    /// <summary>
    /// The order of this list sets the import view's column order after AssetId. It is also the
    /// allowlist for the text after ICS_, matched case-insensitively.
    /// </summary>
    internal static readonly string[] Fields = ["CreditExposureClass", "RatingCategory", "InDefault", "EquityCategory", "EquityListingMarket", "EquitySegment", "InfrastructureEquityEvidence", "SpreadContributing", "ConnectedCounterpartyGroup", "MaturityYears", "CreditExposureAmount", "NonDefaultSpread", "EquityExposure", "RealEstateExposure", "ConcentrationExposureAmount", "ConcentrationPropertyGroup", "ConcentrationFlowThroughExcluded", "ConcentrationLiabilityOffset", "ConcentrationNettingMitigationEvidence", "NeutralAdjustedDampener", "EquityCurrentIndex", "EquityThreeYearAverageIndex", "EquityVolatilityCharge", "Source", "Note", "CreditOriginalMaturityMonths", "CreditBankRegulationConfirmed", "MortgageRepaymentDependsOnPropertyIncome", "MortgageLoanToValue", "MortgageDebtServiceCoverageRatio", "MortgagePerformanceStatus", "MortgageRatedCommercial", "MortgageBorrowerExposureClass", "MortgageDataAvailabilityNote", "MortgageSource", "MortgageExposureNetOfProvisionsConfirmed", "EconomicTreatment", "EconomicTreatmentEvidence", "FundGrossConcentrationConfirmed"];

    internal static XLWorkbook? CreateImportView(XLWorkbook workbook) {
        IcsInlineInputCells.AssetMaster? master = IcsInlineInputCells.FindAssetMaster(workbook);
        if (master is null) return null;
        // ICS_Rating_ headers are left out here because IcsAssetRatingColumnsWorkbook reads them.
        KeyValuePair<string, int>[] adapted = [.. master.Headers.Where(x => x.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && !x.Key.StartsWith("ICS_Rating_", StringComparison.OrdinalIgnoreCase))];
        if (adapted.Length == 0) return null;
        HashSet<string> fields = new(Fields, StringComparer.OrdinalIgnoreCase);
        // Every remaining header must name a known field once the prefix is cut. For example,
        // ICS_RatingCategory passes as RatingCategory, while ICS_Foo throws before any output is
        // built.
        foreach ((string header, _) in adapted) if (!fields.Contains(header[Prefix.Length..])) throw new InvalidDataException($"{master.Sheet.Name}: unknown ICS column '{header}'. Use ICS_ followed by a supported classification field name.");
        IcsInlineInputCells.RejectSeparateRegister(workbook, LegacySheet);
        XLWorkbook result = new();
        try {
            IXLWorksheet source = result.Worksheets.Add(LegacySheet); string[] columns = [.. AssetIdHeader.Concat(Fields)];
            for (int i = 0; i < columns.Length; i++) source.Cell(1, i + 1).Value = columns[i];
            // Maps each column name to its 1-based position. AssetId is 1, CreditExposureClass is
            // 2 and RatingCategory is 3, so an ICS_RatingCategory value lands in column 3.
            Dictionary<string, int> target = columns.Select((field, index) => (field, index + 1)).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            // Data starts on row 2 under the header. A freshly constructed input object supplies
            // the fallback values for InDefault and SpreadContributing.
            int output = 2; IcsAssetClassificationInput defaults = new();
            for (int row = master.Header + 1; row <= master.Last; row++) {
                IXLRow sourceRow = master.Sheet.Row(row);
                Dictionary<string, XLCellValue> values = adapted.ToDictionary(x => x.Key[Prefix.Length..], x => IcsInlineInputCells.Read(sourceRow.Cell(x.Value)), StringComparer.OrdinalIgnoreCase);
                // Rows with no ICS value are skipped, so their Id may be blank or repeated without
                // error.
                if (!values.Values.Any(IcsInlineInputCells.HasValue)) continue;
                string id = IcsInlineInputCells.Read(sourceRow.Cell(master.Headers["Id"])).ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
                RequireUnique(ids, id, $"{master.Sheet.Name} row {row} (ICS columns)");
                source.Cell(output, 1).Value = id;
                foreach ((string field, XLCellValue value) in values) source.Cell(output, target[field]).Value = value;
                // The default is written both when the master has no ICS_InDefault column and when
                // its cell is empty.
                if (!values.TryGetValue("InDefault", out XLCellValue defaultValue) || !IcsInlineInputCells.HasValue(defaultValue))
                    source.Cell(output, target["InDefault"]).Value = defaults.InDefault;
                if (!values.TryGetValue("SpreadContributing", out XLCellValue contribution) || !IcsInlineInputCells.HasValue(contribution))
                    source.Cell(output, target["SpreadContributing"]).Value = defaults.SpreadContributing;
                output++;
            }
            return result;
        } catch { result.Dispose(); throw; }
    }

    internal static void PlaceExportAttributes(XLWorkbook workbook) {
        if (!workbook.TryGetWorksheet(LegacySheet, out IXLWorksheet? source)) return;
        Dictionary<string, int> sourceHeaders = IcsInlineInputCells.ReadHeaders(source, 1);
        // A row counts only if some cell under a header has a value, so empty rows are dropped.
        IXLRow[] rows = [.. source.RowsUsed().Where(r => r.RowNumber() > 1 && sourceHeaders.Values.Any(c => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(r.Cell(c)))))];
        // With no data rows, the empty sheet is removed and nothing is added to the master.
        if (rows.Length == 0) { source.Delete(); return; }
        IcsInlineInputCells.AssetMaster? master = IcsInlineInputCells.FindAssetMaster(workbook);
        // Without a master sheet, the data is kept under the audit name. This throws if that name
        // is already taken.
        if (master is null) {
            if (workbook.TryGetWorksheet(AuditSheet, out _)) throw new InvalidDataException("Duplicate ICS Asset Input Audit sheet.");
            source.Name = AuditSheet; return;
        }
        if (!sourceHeaders.TryGetValue("AssetId", out int sourceId)) throw new InvalidDataException("ICSAssetClassifications: AssetId is required.");
        Dictionary<string, int> targetRows = new(StringComparer.OrdinalIgnoreCase);
        // Blank master Ids are skipped. A non-blank Id that appears twice throws, because each
        // attribute row must map to exactly one master row.
        for (int row = master.Header + 1; row <= master.Last; row++) {
            XLCellValue id = IcsInlineInputCells.Read(master.Sheet.Cell(row, master.Headers["Id"]));
            string text = id.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
            if (text.Length > 0 && !targetRows.TryAdd(text, row)) throw new InvalidDataException($"{master.Sheet.Name}: duplicate Id '{text}'.");
        }
        HashSet<string> sourceIds = new(StringComparer.OrdinalIgnoreCase);
        // All source Ids are checked before any write, so a blank, duplicate or unmatched Id fails
        // while the master is still unchanged.
        foreach (IXLRow row in rows) {
            XLCellValue id = IcsInlineInputCells.Read(row.Cell(sourceId)); string text = id.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
            RequireUnique(sourceIds, text, $"{LegacySheet} row {row.RowNumber()}");
            if (!targetRows.ContainsKey(text)) throw new InvalidDataException($"ICSAssetClassifications: AssetId '{text}' has no shared asset row; export cannot drop it.");
        }
        // Only fields that have a header on the source sheet and at least one filled row become
        // new master columns.
        string[] installed = [.. Fields.Where(f => sourceHeaders.TryGetValue(f, out int c) && rows.Any(r => IcsInlineInputCells.HasValue(IcsInlineInputCells.Read(r.Cell(c)))))];
        // New columns are appended to the right of the master's rightmost known header.
        int column = master.Headers.Values.Max() + 1;
        // The clash check covers every installed field before the first column is written.
        foreach (string field in installed) if (master.Headers.ContainsKey(Prefix + field)) throw new InvalidDataException($"{master.Sheet.Name}: ICS_{field} already exists. Keep one source of ICS attributes.");
        foreach (string field in installed) {
            int target = column++;
            IXLCell heading = master.Sheet.Cell(master.Header, target);
            heading.Value = Prefix + field; heading.Style = source.Cell(1, sourceHeaders[field]).Style; heading.Style.Alignment.WrapText = true;
            heading.GetComment().AddText("ICS-specific attribute for this existing asset Id. Shared currency, terms, market value and ratings are entered once. Source and Note retain the input evidence.");
            // Source, Evidence and Note columns get the wider width of 38; all others get 24.
            master.Sheet.Column(target).Width = field.Contains("Source", StringComparison.Ordinal) || field.Contains("Evidence", StringComparison.Ordinal) || field == "Note" ? 38 : 24;
            foreach (IXLRow row in rows) {
                XLCellValue id = IcsInlineInputCells.Read(row.Cell(sourceId)); string text = id.ToString(System.Globalization.CultureInfo.InvariantCulture).Trim();
                IXLCell output = master.Sheet.Cell(targetRows[text], target);
                // The value and the cell style are both copied from the source row with the same
                // AssetId.
                output.Value = IcsInlineInputCells.Read(row.Cell(sourceHeaders[field])); output.Style = row.Cell(sourceHeaders[field]).Style;
            }
        }
        source.Delete();
    }

    /// <summary>
    /// Throws on a blank Id, then on an Id already in seen, compared case-insensitively. Otherwise
    /// it records the Id.
    /// </summary>
    private static void RequireUnique(HashSet<string> seen, string id, string location) {
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidDataException($"{location}: ICS attributes are populated but the asset Id is blank.");
        if (!seen.Add(id)) throw new InvalidDataException($"{location}: duplicate ICS attributes for asset '{id}'. Keep one shared asset row per ID; no last-row-wins selection is applied.");
    }
}
