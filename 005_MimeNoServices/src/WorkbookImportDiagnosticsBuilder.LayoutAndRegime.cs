/*
 * Checks a ClosedXML workbook before import and records each problem found on a
 * WorkbookImportDiagnostics instance as an error, a warning or an information entry.
 * ReadLayoutMetadata reads the Settings sheet into a case-insensitive key/value map, records the
 * schema and layout versions, and checks the required, boolean and ICS settings.
 * CheckSolvencyIiRegimeValues checks the Regime values on the Solvency II curve and parameter
 * sheets. CheckIcsInputSheets reports missing ICS sheets when an ICS switch is on, then passes
 * each ICS sheet that is present to its own checker. The boolean and date parsers here are shared
 * by these checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    private static void ReadLayoutMetadata(
        XLWorkbook workbook,
        WorkbookImportDiagnostics diagnostics)
    {
        // Without a Settings sheet nothing is checked and SchemaVersion and LayoutVersion stay as
        // they were, so no missing-setting errors are raised either.
        if (!workbook.TryGetWorksheet("Settings", out var settings)) return;

        // Row 1 is skipped as the header. Keys are trimmed and grouped ignoring case, so "RunName"
        // and " runname " count as the same key appearing twice.
        foreach (var duplicate in settings
            .RowsUsed()
            .Skip(1)
            .Where(row => !string.IsNullOrWhiteSpace(row.Cell(1).GetString()))
            .Select(row => row.Cell(1).GetString().Trim())
            .GroupBy(key => key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1))
        {
            // Keys listed in RepeatableLegacyLayoutMetadata only produce an information entry. Any
            // other repeated key is an error, because the value map below silently keeps the first
            // row's value.
            if (RepeatableLegacyLayoutMetadata.Contains(duplicate.Key))
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    "Settings",
                    duplicate.Key,
                    $"Layout setting '{duplicate.Key}' appears {duplicate.Count()} times; the first value is used.",
                    "No action is needed.");
            else
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "Settings",
                    duplicate.Key,
                    $"Setting '{duplicate.Key}' appears {duplicate.Count()} times with ambiguous precedence.",
                    "Keep exactly one row for each setting key.");
        }

        // The map holds the trimmed column-2 text of the first row for each key. Lookups ignore
        // case, and blank-keyed rows are dropped before grouping, so ToDictionary cannot fail on a
        // duplicate key.
        var values = settings
            .RowsUsed()
            .Skip(1)
            .Where(row => !string.IsNullOrWhiteSpace(row.Cell(1).GetString()))
            .GroupBy(row => row.Cell(1).GetString().Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().Cell(2).GetString().Trim(),
                StringComparer.OrdinalIgnoreCase);

        values.TryGetValue("SchemaVersion", out var schema);
        values.TryGetValue("WorkbookLayoutVersion", out var version);
        // A missing version key is stored as an empty string rather than null, which lets the
        // schema check below skip the comparison.
        diagnostics.SchemaVersion = schema ?? string.Empty;
        diagnostics.LayoutVersion = version ?? string.Empty;

        foreach (var key in new[]
        {
            "RunName", "ValuationDate", "ReportingCurrency", "Regime", "UseVA",
            "ActiveScenario", "ActiveKeyRateBucket"
        })
        {
            // A key with no row and a key whose row has a blank value get different messages, but
            // both are errors.
            if (!values.TryGetValue(key, out var value))
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "Settings",
                    key,
                    "Required setting is missing.",
                    "Add the setting name and value using a current template as the reference.");
            else if (string.IsNullOrWhiteSpace(value))
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    "Settings",
                    key,
                    "Required setting has no value.",
                    "Enter a value using the drop-down or a current template as the reference.");
        }

        // The check runs only when a schema version is present. Its absence is not reported here,
        // since SchemaVersion is not in the required list.
        if (!string.IsNullOrWhiteSpace(diagnostics.SchemaVersion) &&
            !diagnostics.SchemaVersion.Equals(ExpectedSchemaVersion, StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Settings",
                "SchemaVersion",
                $"Unsupported schema version '{diagnostics.SchemaVersion}'; the app expects {ExpectedSchemaVersion}.",
                "Migrate the workbook to the current template before importing.");

        // A missing or blank Regime has already been reported by the required-settings loop, so
        // this check only looks at values that are present.
        if (values.TryGetValue("Regime", out var regime) && !string.IsNullOrWhiteSpace(regime) &&
            !IsSupportedSolvencyIiRegime(regime))
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Settings",
                "Regime",
                $"Unsupported Solvency II Regime '{regime}'. Expected UK or EUPostReform.",
                "Choose UK or EUPostReform. Insurance Capital Standard is selected separately and must not be entered as Regime.");

        // A present but blank value for either of these two keys fails boolean parsing and is
        // reported. The lists below skip blank values instead.
        CheckOptionalBooleanSetting(values, diagnostics, "CalculateSolvencyII");
        CheckOptionalBooleanSetting(
            values,
            diagnostics,
            "CalculateInsuranceCapitalStandard");
        // These switches and transitional flags are validated only when they hold text. A missing
        // or blank entry is accepted without comment.
        foreach (var key in new[]
        {
            "CalculateJapanESR", "CalculateESR",
            "CalculateKICS", "CalculateKoreaKICS",
            "KICSTransitionalNewRisks", "KICSTransitionalEquityInterest",
            "CalculateTWICS", "CalculateTaiwanICS",
            "TWICSTransitionalInterestRate", "TWICSTransitionalEmergingRisks",
            "TWICSTransitionalEquityRealEstate"
        })
        {
            if (values.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value))
            {
                CheckOptionalBooleanSetting(values, diagnostics, key);
            }
        }
        foreach (var key in new[]
        {
            "ICSMutualIaig", "ICSTier1LimitedExcessToTier2",
            "ICSNadOnInfrastructureEquity"
        })
        {
            if (values.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value))
                CheckOptionalBooleanSetting(values, diagnostics, key);
        }
        // Any non-blank scope other than None, ignoring case, raises a warning rather than an
        // error, so the import can still go on.
        if (values.TryGetValue("ICSNonInsuranceScope", out var niScope) &&
            !string.IsNullOrWhiteSpace(niScope) &&
            !niScope.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Settings",
                "ICSNonInsuranceScope",
                "ICSNonInsuranceScope '" + niScope.Trim()
                    + "' is not recognised; only None (no non-insurance operations in the ICS"
                    + " perimeter) is.",
                "Enter None with ICSNonInsuranceSource, or supply a NonInsurance total on the ICS"
                    + " risk charges.");
        if (values.TryGetValue("ICSTaxRate", out var taxRate) &&
            !string.IsNullOrWhiteSpace(taxRate))
        {
            // Only trailing percent signs are removed before parsing, with the invariant culture
            // and Float style. Thousands separators and a comma decimal point therefore fail.
            var taxOk = double.TryParse(taxRate.TrimEnd('%'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var invTax);
            if (taxOk)
            {
                // The value is divided by 100 only when the text ended in "%". "25%" becomes 0.25
                // and passes, while a bare "25" stays 25, falls outside 0 to 1, and is warned
                // about.
                var u = taxRate.TrimEnd().EndsWith('%') ? invTax / 100d : invTax;
                if (u < 0d || u > 1d) taxOk = false;
            }
            if (!taxOk)
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Settings",
                    "ICSTaxRate",
                    "ICSTaxRate '" + taxRate
                        + "' is not a rate between 0% and 100%; the tax effect is not calculated.",
                    "Enter the tax rate as a decimal (for example 0.25) or a percentage.");
        }
        // The comparison ignores case but not inner spacing. The value is already trimmed by the
        // map.
        if (values.TryGetValue("InsuranceCapitalStandardVersion", out var icsVersion) &&
            !string.IsNullOrWhiteSpace(icsVersion) &&
            !icsVersion.Equals(ExpectedIcsStandardVersion, StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                "Settings",
                "InsuranceCapitalStandardVersion",
                $"Unsupported Insurance Capital Standard version '{icsVersion}'. Expected '{ExpectedIcsStandardVersion}'.",
                "Enter 'ICS 2024 (adopted)', the ICS calibration the app supports.");
    }

    /// <summary>
    /// Flat sheets are checked row by row. Marked natural tables are checked table by table through
    /// their metadata. Only UK and EUPostReform are accepted as regimes.
    /// </summary>
    private static void CheckSolvencyIiRegimeValues(
        XLWorkbook workbook,
        WorkbookImportDiagnostics diagnostics)
    {
        foreach (var sheetName in new[] { "Curves", "InflationCurves" })
        {
            if (!workbook.TryGetWorksheet(sheetName, out var sheet))
                continue;
            // HeaderMap gives back the row number where the headers were found. A sheet with no
            // Regime header is skipped without any diagnostic.
            var headers = HeaderMap(sheet, new[] { "Regime" }, out var headerRow);
            if (!headers.TryGetValue("Regime", out var regimeColumn))
                continue;
            foreach (var row in sheet.RowsUsed().Where(row => row.RowNumber() > headerRow))
            {
                var regime = row.Cell(regimeColumn).GetString().Trim();
                if (string.IsNullOrWhiteSpace(regime))
                {
                    // A row whose Regime is blank is reported only when some other used cell holds
                    // text. Rows that are used but contain only empty strings produce nothing.
                    if (row.CellsUsed().Any(cell =>
                        !string.IsNullOrWhiteSpace(cell.GetString())))
                        diagnostics.Add(
                            WorkbookIssueSeverity.Error,
                            sheetName,
                            $"Row {row.RowNumber()}",
                            "A populated Solvency II curve row has no Regime value.",
                            "Enter UK or EUPostReform, or clear the entire unused row.");
                }
                else if (!IsSupportedSolvencyIiRegime(regime))
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Error,
                        sheetName,
                        $"Row {row.RowNumber()}",
                        $"Unsupported Solvency II Regime '{regime}'. Expected UK or EUPostReform.",
                        "Keep ICS curves on the dedicated ICS curve sheet; do not mix ICS into the Solvency II Regime column.");
                }
            }
        }

        foreach (var sheetName in new[] { "SpreadParameters", "ScalarParameters", "OtherScrInputs" })
        {
            if (!workbook.TryGetWorksheet(sheetName, out var sheet))
                continue;
            // ReadMarkedTables may throw InvalidDataException for a broken layout. In that case
            // one error is recorded for the whole sheet, and both the table and flat-row checks
            // for it are skipped.
            List<NaturalExcelTable> naturalTables;
            try
            {
                naturalTables = NaturalExcelTableReader.ReadMarkedTables(sheet).ToList();
            }
            catch (InvalidDataException ex)
            {
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    sheetName,
                    "Table layout",
                    ex.Message,
                    "Restore the named functional headers and row labels from your input backup. Remove only optional source-note cells; keep Item, Cap, Model key and the Regime/Module metadata.");
                continue;
            }
            // When marked tables exist they take the place of the flat-header scan below; the
            // continue on the closing brace keeps the two paths apart.
            if (naturalTables.Count > 0)
            {
                foreach (var table in naturalTables)
                {
                    CheckNaturalTableContract(sheetName, table, diagnostics);
                    // Each table's contract is checked first, so a table with missing headers can
                    // report both a contract error and a regime error.
                    var tableRegime = table.MetadataValue("Regime").Trim();
                    // Only ScalarParameters tables may carry the both-regimes text that
                    // IsBothRegimesText recognises. On the other sheets the same text fails the
                    // supported-regime check.
                    if (sheetName == "ScalarParameters" &&
                        ExcelWorkbookService.IsBothRegimesText(tableRegime))
                        continue;
                    if (string.IsNullOrWhiteSpace(tableRegime))
                        diagnostics.Add(
                            WorkbookIssueSeverity.Error,
                            sheetName,
                            table.Title,
                            "The Solvency II table has no Regime metadata.",
                            "Enter UK or EUPostReform in the table metadata.");
                    else if (!IsSupportedSolvencyIiRegime(tableRegime))
                        diagnostics.Add(
                            WorkbookIssueSeverity.Error,
                            sheetName,
                            table.Title,
                            $"Unsupported Solvency II Regime '{tableRegime}'. Expected UK or EUPostReform.",
                            "Move Insurance Capital Standard assumptions to the dedicated ICS input sheets.");
                }
                continue;
            }
            // The fallback for sheets without marked tables is a flat header row that contains a
            // Regime column.
            var header = HeaderMap(sheet, new[] { "Regime" }, out var headerRow);
            if (!header.TryGetValue("Regime", out var column))
                continue;
            foreach (var row in sheet.RowsUsed().Where(row => row.RowNumber() > headerRow))
            {
                var regime = row.Cell(column).GetString().Trim();
                // A blank Regime matters only when the row's identifying column holds text:
                // Treatment for SpreadParameters, Name for ScalarParameters, and Module or Item
                // for OtherScrInputs. A missing identifying header counts as no input.
                var hasOtherInput = (sheetName switch
                {
                    "SpreadParameters" => new[] { "Treatment" },
                    "ScalarParameters" => new[] { "Name" },
                    _ => new[] { "Module", "Item" }
                }).Any(name =>
                    header.TryGetValue(name, out var position) &&
                    !string.IsNullOrWhiteSpace(row.Cell(position).GetString()));
                if (string.IsNullOrWhiteSpace(regime))
                {
                    if (hasOtherInput)
                        diagnostics.Add(
                            WorkbookIssueSeverity.Error,
                            sheetName,
                            $"Row {row.RowNumber()}",
                            "A populated Solvency II input row has no Regime value.",
                            "Enter UK or EUPostReform, or clear the entire unused row.");
                }
                else if (!IsSupportedSolvencyIiRegime(regime))
                {
                    diagnostics.Add(
                        WorkbookIssueSeverity.Error,
                        sheetName,
                        $"Row {row.RowNumber()}",
                        $"Unsupported Solvency II Regime '{regime}'. Expected UK or EUPostReform.",
                        "Move Insurance Capital Standard assumptions to the dedicated ICS input sheets.");
                }
            }
        }
    }

    /// <summary>
    /// A table's required headers and metadata are checked first, then every row is checked for a
    /// key value. A failure in the first part ends the check early.
    /// </summary>
    private static void CheckNaturalTableContract(
        string sheetName,
        NaturalExcelTable table,
        WorkbookImportDiagnostics diagnostics)
    {
        try
        {
            // The explicit throws in this switch, and any InvalidDataException raised by the table
            // helpers, all land in the catch. Each produces one error naming the table, and the
            // row-key scan for that table is skipped.
            switch (sheetName)
            {
                case "SpreadParameters":
                    table.RequireHeaders("CQS", "Duration from", "Duration to", "A", "B", "Anchor", "Cap");
                    if (string.IsNullOrWhiteSpace(table.MetadataValue("Treatment")))
                        throw new InvalidDataException(
                            $"{sheetName} table '{table.Title}' has no Treatment metadata.");
                    break;
                case "ScalarParameters":
                    table.RequireHeaders("Parameter", "Value");
                    break;
                case "OtherScrInputs":
                    table.RequireHeaders("Item");
                    if (string.IsNullOrWhiteSpace(table.MetadataValue("Module")))
                        throw new InvalidDataException(
                            $"{sheetName} table '{table.Title}' has no Module metadata.");
                    break;
            }

            // ScalarParameters rows are keyed by "Model key" when the table has that column, and
            // by "Parameter" when it does not. Every other sheet that is not SpreadParameters uses
            // "Item".
            var keyHeader = sheetName switch
            {
                "SpreadParameters" => "CQS",
                "ScalarParameters" => table.HasHeader("Model key") ? "Model key" : "Parameter",
                _ => "Item"
            };
            foreach (var row in table.Rows)
            {
                // A row is reported only when the key cell is blank. The check does not look at
                // whether the rest of the row has content.
                if (!string.IsNullOrWhiteSpace(table.Text(row, keyHeader)))
                    continue;
                diagnostics.Add(
                    WorkbookIssueSeverity.Error,
                    sheetName,
                    $"{table.Title} / Row {row.RowNumber()}",
                    $"A populated table row has no '{keyHeader}' value. It cannot be imported without its identifier.",
                    "Restore the functional row label from your input backup, or clear the entire unused row.");
            }
        }
        catch (InvalidDataException ex)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Error,
                sheetName,
                table.Title,
                ex.Message,
                "Restore the named functional column or metadata. Optional Source/Note fields may be omitted; calculation keys and caps may not.");
        }
    }

    /// <summary>
    /// A missing key is accepted as-is. A present value, even a blank one, must parse as a workbook
    /// boolean.
    /// </summary>
    private static void CheckOptionalBooleanSetting(
        Dictionary<string, string> values,
        WorkbookImportDiagnostics diagnostics,
        string key)
    {
        if (!values.TryGetValue(key, out var value))
            return;
        if (TryParseWorkbookBoolean(value, out _))
            return;
        diagnostics.Add(
            WorkbookIssueSeverity.Error,
            "Settings",
            key,
            $"Optional setting '{key}' has unsupported boolean value '{value}'.",
            "Enter TRUE or FALSE.");
    }

    /// <summary>
    /// Any casing of true or false is accepted, as are Yes, Y and 1 for true and No, N and 0 for
    /// false. Surrounding spaces are trimmed. Null, an empty string and values such as "2" fail,
    /// leaving value false.
    /// </summary>
    internal static bool TryParseWorkbookBoolean(string text, out bool value)
    {
        var normalized = (text ?? string.Empty).Trim();
        if (bool.TryParse(normalized, out value))
            return true;
        if (normalized.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
            normalized == "1")
        {
            value = true;
            return true;
        }
        if (normalized.Equals("No", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("N", StringComparison.OrdinalIgnoreCase) ||
            normalized == "0")
        {
            value = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Null or blank text is not supported. The comparison ignores case and surrounding spaces, so
    /// " uk " passes.
    /// </summary>
    private static bool IsSupportedSolvencyIiRegime(string text)
    {
        var normalized = (text ?? string.Empty).Trim();
        return normalized.Equals("UK", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("EUPostReform", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only declared member names are matched, ignoring case. Numeric text such as "1" is rejected
    /// even though Enum.TryParse would accept it.
    /// </summary>
    internal static bool TryParseNamedEnum<TEnum>(string text, out TEnum value)
        where TEnum : struct, Enum
    {
        var normalized = (text ?? string.Empty).Trim();
        var match = Enum.GetNames<TEnum>()
            .FirstOrDefault(name => name.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // Enum.Parse is given the name exactly as it is declared, so the case-insensitive match
        // cannot pick a different member.
        if (match is not null)
        {
            value = Enum.Parse<TEnum>(match);
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Missing sheets are reported only when ICS is switched on, but each ICS sheet that is present
    /// is validated either way. The curve check is the only one given the enabled flag and the
    /// valuation date.
    /// </summary>
    private static void CheckIcsInputSheets(
        XLWorkbook workbook,
        WorkbookImportDiagnostics diagnostics,
        IXLWorksheet? inlineClassifications = null)
    {
        var icsEnabled = IsIcsEnabled(workbook);

        if (icsEnabled)
        {
            foreach (var (sheetName, severity, impact) in new[]
            {
                ("ICSCurves", WorkbookIssueSeverity.Information,
                 "the nine adopted ICS valuation and market-stress curve series"),
                ("ICSAssetClassifications", WorkbookIssueSeverity.Information,
                 "asset classifications and exposure overrides"),
                ("ICSRiskChargeInputs", WorkbookIssueSeverity.Information,
                 "insurance/catastrophe/non-insurance risk charges not derived from shared positions"),
                ("ICSOperationalRiskInputs", WorkbookIssueSeverity.Information,
                 "premium and current-estimate measures for operational risk"),
                ("ICSCapitalResources", WorkbookIssueSeverity.Information,
                 "explicit eligible capital resources and deductions"),
                ("ICSBalanceSheetInputs", WorkbookIssueSeverity.Information,
                 "the MAV, current-estimate and other-liability amounts needed for the effective ICS capital ratio"),
                ("ICSCurrencyStresses", WorkbookIssueSeverity.Information,
                 "currency-pair stresses"),
                ("ICSConcentrationSettings", WorkbookIssueSeverity.Information,
                 "the L2-238 exposure threshold T, pre-diversification K^eq/K^cr totals "
                 + "where needed, and L2-244 total net investment assets"),
                ("ICSConcentrationExposures", WorkbookIssueSeverity.Information,
                 "derivative/SFT/reinsurance/off-balance and fund/structured look-through "
                 + "concentration exposures")
            })
            {
                // A missing sheet gets an information entry rather than an error, so the import is
                // not blocked.
                if (workbook.TryGetWorksheet(sheetName, out _))
                    continue;
                // An inline classifications block stands in for the dedicated
                // sheet, so its absence is not an absence at all.
                if (sheetName == "ICSAssetClassifications" && inlineClassifications is not null)
                    continue;
                // The balance-sheet case gets a specific consequence because the effective capital
                // ratio cannot be produced at all without it. Other sheets use their impact text
                // with "may be incomplete".
                var consequence = sheetName.Equals("ICSBalanceSheetInputs", StringComparison.OrdinalIgnoreCase)
                    ? "the effective ICS capital ratio will be N/A because the balance-sheet amounts are missing"
                    : impact + " may be incomplete";
                diagnostics.Add(severity,
                    sheetName, string.Empty,
                    $"ICS is enabled but the optional {sheetName} sheet is absent; {consequence}.",
                    "Add the sheet from the ICS-enabled template or review the exported ICS Coverage sheet for the resulting partial-calculation status.");
            }
        }
        // The date may be null when Settings or ValuationDate is missing or unparseable, and the
        // curve check receives it as such.
        var valuationDate = TryGetWorkbookValuationDate(workbook);
        if (workbook.TryGetWorksheet("ICSCurves", out var curves))
            CheckIcsCurveSheet(curves, diagnostics, icsEnabled, valuationDate);
        // An inline classifications block is checked by the same rules as the
        // dedicated sheet.
        if (inlineClassifications is not null)
            CheckIcsAssetClassificationSheet(inlineClassifications, diagnostics);
        else if (workbook.TryGetWorksheet("ICSAssetClassifications", out var classifications))
            CheckIcsAssetClassificationSheet(classifications, diagnostics);
        if (workbook.TryGetWorksheet("ICSCurrencyStresses", out var currencyStresses))
            CheckIcsCurrencyStressSheet(currencyStresses, diagnostics);
        if (workbook.TryGetWorksheet("ICSRiskChargeInputs", out var riskCharges))
            CheckIcsRiskChargeSheet(riskCharges, diagnostics);
        if (workbook.TryGetWorksheet("ICSOperationalRiskInputs", out var operationalRisk))
            CheckIcsOperationalRiskSheet(operationalRisk, diagnostics);
        if (workbook.TryGetWorksheet("ICSCapitalResources", out var capitalResources))
            CheckIcsCapitalResourceSheet(capitalResources, diagnostics);
        if (workbook.TryGetWorksheet("ICSBalanceSheetInputs", out var balanceSheet))
            CheckIcsBalanceSheetInputSheet(balanceSheet, diagnostics);
    }

    /// <summary>
    /// Returns the date of the first ValuationDate row, matching the first-value rule used for the
    /// settings map. Any time of day is dropped.
    /// </summary>
    private static DateTime? TryGetWorkbookValuationDate(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet("Settings", out var settings))
            return null;
        foreach (var row in settings.RowsUsed().Skip(1))
        {
            if (row.Cell(1).GetString().Trim()
                .Equals("ValuationDate", StringComparison.OrdinalIgnoreCase))
            {
                // The search ends at the first matching row even if that row's date fails to
                // parse. Later duplicates are not tried.
                return TryReadWorkbookDate(row.Cell(2), out var date) ? date.Date : null;
            }
        }
        return null;
    }

    /// <summary>
    /// A typed date cell is read directly. Text is tried first with the invariant culture and then
    /// with the current culture, so the same text may parse differently on different machines.
    /// </summary>
    private static bool TryReadWorkbookDate(IXLCell cell, out DateTime date)
    {
        if (!cell.IsEmpty()
            && cell.TryGetValue<DateTime>(out date))
        {
            return true;
        }
        return DateTime.TryParse(
                cell.GetString().Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out date)
            || DateTime.TryParse(cell.GetString().Trim(), out date);
    }

    /// <summary>
    /// Any row whose key is in IcsFamilySwitches and whose value parses as true turns ICS on. Among
    /// duplicate rows, any one of them can do this, not only the first.
    /// </summary>
    private static bool IsIcsEnabled(XLWorkbook workbook)
    {
        if (!workbook.TryGetWorksheet("Settings", out var settings))
            return false;
        return settings.RowsUsed().Skip(1).Any(x =>
            IcsFamilySwitches.Contains(x.Cell(1).GetString().Trim(), StringComparer.OrdinalIgnoreCase) &&
            TryParseWorkbookBoolean(x.Cell(2).GetString(), out var enabled) && enabled);
    }

    /// <summary>
    /// Returns "|" plus a normalised basis key, ready to be appended to another key. It returns an
    /// empty string when there is no Basis column or the cell is blank.
    /// </summary>
    private static string BasisKey(IXLRow row, Dictionary<string, int> headers)
    {
        if (!headers.TryGetValue("Basis", out var c)) return string.Empty;
        var basis = row.Cell(c).GetString().Trim();
        // When NormalizeKey returns null, the trimmed text is upper-cased instead, so "abc" gives
        // "|ABC".
        var key = MimeNo.Engine.Ics.IcsBasis.NormalizeKey(basis)
                  ?? basis.ToUpperInvariant();
        return key.Length == 0 ? string.Empty : "|" + key;
    }
}
