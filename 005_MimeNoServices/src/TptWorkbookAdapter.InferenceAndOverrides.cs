/*
 * Infers derivative attributes from the free text and codes on a group's TPT lines: inflation
 * index, underlying risk type, credit-protection direction, credit-index look and exposure base.
 * It also rewrites an asset-only workbook so that insurer-specific inputs become zero, fills the
 * settings sheet, reads the regime and builds the FX-rate table. The inference methods return a
 * value and add their reasons to the group's Notes and Warnings. The asset-only methods find a
 * worksheet with FindSheet, find header rows by their labels and write 0.0 into matching cells,
 * then report a count through the shared notes or warnings lists. InferFxRates returns the rate
 * map and also adds to the report's Notes, Warnings and TemplateRateCurrencies.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Tests run from most to least specific, and the first match wins. The index, instrument and
    /// underlying names of every line are searched together in upper case. The country field is
    /// consulted only when no text names an index.
    /// </summary>
    private static InflationIndexSelection InferInflationIndex(TptDerivativeGroup group)
    {
        // Only the first non-blank index name goes into the message, so the message is empty when
        // the match came from an instrument or underlying name.
        var raw = group.Lines.Select(x => Text(x.Get("interest_index_name"))).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        var joined = string.Join(" ", group.Lines.SelectMany(x =>
            new[] { Text(x.Get("interest_index_name")), Text(x.Get("instrument_name")), Text(x.Get("underlying_name")) }))
            .ToUpperInvariant();

        // "CPI-U" or "CPI U" must end at a word boundary, so "CPI-UK" fails here and falls through
        // to the plain CPI test below.
        if (Regex.IsMatch(joined, @"CPI[- ]U\b") ||
            joined.Contains("CPI URBAN", StringComparison.Ordinal) || joined.Contains("US CPI", StringComparison.Ordinal))
            return new(
                "CPI-U",
                string.IsNullOrWhiteSpace(raw) ? "" : $"Inflation index '{raw}' was mapped to CPI-U.");

        // CPIH must be tested before plain CPI, because every text containing CPIH also contains
        // CPI.
        if (joined.Contains("CPIH", StringComparison.Ordinal))
            return new(
                "CPIH",
                string.IsNullOrWhiteSpace(raw) ? "" : $"Inflation index '{raw}' was mapped to CPIH.");

        if (joined.Contains("RPI", StringComparison.Ordinal) || joined.Contains("RETAIL PRICE", StringComparison.Ordinal))
            return new(
                "RPI",
                string.IsNullOrWhiteSpace(raw) ? "" : $"Inflation index '{raw}' was mapped to RPI.");

        if (joined.Contains("CPI", StringComparison.Ordinal))
            return new(
                "CPI",
                string.IsNullOrWhiteSpace(raw) ? "" : $"Inflation index '{raw}' was mapped to CPI.");

        // When lines disagree on the issuer country, US is checked first and wins over GB.
        if (group.Lines.Any(x => IsIssuerCountry(x.Get("issuer_country"), "US")))
            return new("CPI-U", "No explicit inflation index was supplied; CPI-U was inferred from the disclosed US country field.");

        if (group.Lines.Any(x => IsIssuerCountry(x.Get("issuer_country"), "GB")))
            return new("RPI", "No explicit inflation index was supplied; UK RPI was inferred from the disclosed GB/UK country field.");

        return new("RPI", "No explicit inflation index or index country was supplied; the TPT import defaulted the contract to UK RPI.");
    }

    /// <summary>
    /// The FX contract types short-circuit. After that, the first non-blank line category is
    /// mapped, then two-letter category codes are tried, and last the CIC family of the first line
    /// whose underlying CIC yields one.
    /// </summary>
    private static string UnderlyingRiskType(TptDerivativeGroup group, string type)
    {
        if (type is "FX Forward" or "FX Future" or "Cross-Currency Swap") return "FX";
        var category = group.Lines.Select(x => x.Category).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        var observed = DerivativeUnderlyingByCategory(category);
        // A two-character category ending in 9 that maps to "Other" first tries the underlying's
        // CIC. Failing that, it is treated as a commodity or alternative with a warning, so it
        // never reaches the catastrophe warning below.
        if (observed == "Other" && category.Length == 2 && category[1] == '9')
        {
            var byCic = UnderlyingByCic(group);
            if (byCic.Length > 0)
            {
                group.Notes.Add($"CIC {category} (other): the underlying {byCic.ToLowerInvariant()} from its CIC " +
                    "(field 67) or category (field 131).");
                return byCic;
            }
            group.Warnings.Add($"CIC {category} (other): the underlying is not identified (fields 67, 131), " +
                "so it is shocked as a commodity or other alternative investment, type 2 equity (Art 168(3)).");
            return "Commodity / alternative";
        }
        if (observed == "Commodity / alternative")
            group.Notes.Add($"CIC {category}: a commodity underlying, shocked as type 2 equity (Art 168(3), 49 % + symmetric adjustment).");
        else if (observed == "Other")
            group.Warnings.Add($"CIC {category}: a catastrophe, weather or mortality contract is an underwriting risk, " +
                "outside the market risk module; it has no market risk charge (other than through its currency and interest " +
                "rate legs). Enter its risk in the catastrophe or life modules.");
        // Any non-empty category mapping is final, including "Other", which returns after the
        // underwriting-risk warning.
        if (observed.Length > 0) return observed;
        // These code fallbacks apply only when the category mapping returned an empty string.
        if (category is "B3" or "C3") return "FX";
        if (category is "B1" or "C1" or "B4" or "C4") return "Equity / equity index";
        if (category is "B2" or "C2") return "Bond / loan";
        if (category is "B6" or "C6") return "Interest rate";
        // A total return swap with no identifiable underlying CIC family on any line defaults to
        // equity rather than reaching the switch's interest-rate default.
        if (type == "Total Return Swap" && group.Lines.Select(x => CicFamily(x.Get("underlying_cic"))).FirstOrDefault(x => x != default) == default)
            return "Equity / equity index";
        // Family '7' means FX only for call and put options; for any other type it falls to the
        // default arm. In that arm, options become "Bond / loan" and every other type, futures
        // included, becomes "Interest rate".
        return group.Lines.Select(x => CicFamily(x.Get("underlying_cic"))).FirstOrDefault(x => x != default) switch
        {
            '1' or '2' or '5' or '6' or '8' => "Bond / loan",
            '3' or '4' or 'A' or 'B' or 'C' => "Equity / equity index",
            '7' when type is "Call Option" or "Put Option" => "FX",
            '9' => "Property",
            _ => type.Contains("Option", StringComparison.OrdinalIgnoreCase)
                ? "Bond / loan"
                : type.Contains("Future", StringComparison.OrdinalIgnoreCase)
                    ? "Interest rate"
                    : "Interest rate"
        };
    }

    private static string CreditProtectionDirection(TptDerivativeGroup group)
    {
        // Lower-casing makes the phrase tests case-insensitive, and a phrase may come from any of
        // the three fields of any line.
        var text = string.Join(" ", group.Lines.SelectMany(x => new[] { Text(x.Get("instrument_name")), Text(x.Get("direction")), Text(x.Get("asset_liability")) }))
            .ToLowerInvariant();
        // Sell phrases are checked first, so text containing both a sell and a buy phrase yields
        // Sell Protection.
        if (text.Contains("sell protection") || text.Contains("protection sold")) return "Sell Protection";
        if (text.Contains("buy protection") || text.Contains("protection bought")) return "Buy Protection";
        // A total-return swap (category F4): receiving the total return counts as selling
        // protection, paying it as buying; the market-exposure sign decides when the text
        // cannot answer.
        if (group.Lines.Any(x => x.Category.Equals("F4", StringComparison.OrdinalIgnoreCase)))
        {
            // The net signed exposure of all lines decides when the text is silent. For example,
            // +500 and -200 sum to 300, giving Sell; a net within 1e-8 of zero decides nothing and
            // falls through.
            var exposure = group.Lines.Sum(x => Number(x.Get("market_exposure_reporting"), 0));
            if (text.Contains("receive total return") || text.Contains("total return receiver") || exposure > 1e-8)
                return "Sell Protection";
            if (text.Contains("pay total return") || text.Contains("total return payer") || exposure < -1e-8)
                return "Buy Protection";
        }
        // An asset/liability flag recognised as a liability on any line outranks the warned
        // default.
        if (group.Lines.Any(x => IsLiabilityFlag(x.Get("asset_liability")))) return "Sell Protection";
        group.Warnings.Add("Credit-protection direction was not explicit; Buy Protection was used as the calculable non-strict default.");
        return "Buy Protection";
    }

    /// <summary>
    /// This is a plain substring test, so any instrument or underlying name containing "index"
    /// counts, not just named credit indices.
    /// </summary>
    private static bool LooksLikeCreditIndex(TptDerivativeGroup group)
    {
        var text = string.Join(" ", group.Lines.SelectMany(x => new[] { Text(x.Get("instrument_name")), Text(x.Get("underlying_name")) })).ToLowerInvariant();
        return text.Contains("itraxx") || text.Contains("cdx") || text.Contains("index");
    }

    /// <summary>
    /// An exact, case-sensitive match against the listed type names; any other spelling returns
    /// false.
    /// </summary>
    private static bool IsBroaderDerivative(string type) => type is "Forward Rate Agreement" or "Interest Rate Future" or "Bond Future" or
        "Call Option" or "Equity Index Future" or "FX Future" or "Put Option" or "Payer Swaption" or "Receiver Swaption" or "Total Return Swap";

    /// <summary>
    /// Returns the absolute net exposure, or the gross sum of absolutes when the net is within 1e-8
    /// of zero. For example, +100 and -40 give 60, while +100 and -100 give 200.
    /// </summary>
    private static double SourceMarketExposureBase(TptDerivativeGroup group)
    {
        var signed = group.Lines.Sum(x => Number(x.Get("market_exposure_reporting"), 0));
        return Math.Abs(signed) > 1e-8
            ? Math.Abs(signed)
            : group.Lines.Sum(x => Math.Abs(Number(x.Get("market_exposure_reporting"), 0)));
    }

    /// <summary>
    /// Rows are scanned top to bottom with column state carried between them. A "Table" row in
    /// column A resets the state, a header row records the Value and source columns, and a row
    /// holding one of the listed keys gets 0.0 in its value column.
    /// </summary>
    private static void ApplyAssetOnlyScalarOverrides(XLWorkbook workbook, List<string> warnings, List<string> notes)
    {
        var sheet = FindSheet(workbook, "ScalarParameters", "Scalar Parameters");
        if (sheet is null)
        {
            warnings.Add("ScalarParameters worksheet was not found; asset-only insurance and loss-absorbing-capacity overrides could not be applied.");
            return;
        }
        // Keys match case-insensitively, and only the first matching cell in a row is used.
        var zeroKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LifeEarnedPremiumCurrent", "LifeEarnedPremiumPrior", "LifeTechnicalProvisions", "NonLifeEarnedPremiumCurrent",
            "NonLifeEarnedPremiumPrior", "NonLifeTechnicalProvisions", "UnitLinkedAnnualExpenses", "UnitLinkedEarnedPremiumCurrent",
            "UnitLinkedEarnedPremiumPrior", "UnitLinkedTechnicalProvisions", "RiskMarginLifeScr0", "RiskMarginNonLifeScr0",
            "LacDtCapacity", "LacTp"
        };
        var modified = 0;
        // keyCol holds the Value column of the current table's header, not the key column; 0 means
        // no header has been seen since the last "Table" row.
        int keyCol = 0, sourceCol = 0;
        foreach (var row in sheet.RowsUsed())
        {
            var cells = row.CellsUsed().ToList();
            // The "Table" marker counts only when it is the row's first used cell and sits in
            // column A.
            if (cells.Count > 0 && cells[0].Address.ColumnNumber == 1 &&
                Text(cells[0].Value).Equals("Table", StringComparison.OrdinalIgnoreCase))
            {
                keyCol = 0;
                sourceCol = 0;
                continue;
            }
            var valueHeader = cells.FirstOrDefault(cell => Text(cell.Value).Equals("Value", StringComparison.OrdinalIgnoreCase));
            if (valueHeader is not null)
            {
                // A row with a Value cell but no "Parameter" or "Model key" header is not a
                // header, so it still goes through the key search below.
                if (cells.Any(cell =>
                {
                    var header = Text(cell.Value);
                    return header is "Parameter" or "Model key";
                }))
                {
                    keyCol = valueHeader.Address.ColumnNumber;
                    sourceCol = cells.FirstOrDefault(cell =>
                    {
                        var header = Text(cell.Value);
                        return header is "Source" or "Source / note";
                    })?.Address.ColumnNumber ?? 0;
                    continue;
                }
            }
            var keyCell = cells.FirstOrDefault(cell => zeroKeys.Contains(Text(cell.Value)));
            if (keyCell is null) continue;
            // Without a usable header, the value goes one column left of the key. For example, a
            // key in column B with no header writes to column A, and a key in column A gives
            // column 0 and the row is skipped. With Value in column C and the key in B, column C
            // is used.
            var targetColumn = keyCol > 0 && keyCol != keyCell.Address.ColumnNumber ? keyCol : keyCell.Address.ColumnNumber - 1;
            if (targetColumn < 1) continue;
            sheet.Cell(row.RowNumber(), targetColumn).Value = 0.0;
            var sourceCell = sheet.Cell(row.RowNumber(), sourceCol > 0 ? sourceCol : keyCell.Address.ColumnNumber + 1);
            // Only this exact marker text is replaced; any other source note is kept.
            if (sourceCell.GetString().Trim().Equals("Engine fallback made explicit", StringComparison.Ordinal))
                sourceCell.Value = "Asset-only TPT conversion: set to zero";
            // Rows are counted, not distinct keys, so a repeated key counts once per row.
            modified++;
        }
        if (modified > 0) notes.Add($"Asset-only mode set {modified} insurance, operational-risk, risk-margin and loss-absorbing-capacity scalar inputs to zero.");
        else warnings.Add("No asset-only scalar override keys were found; review operational risk, risk margin and loss-absorbing-capacity inputs manually.");
    }

    /// <summary>
    /// Any row with an "Item" header and at least one listed exposure or loss header starts a
    /// block. Its data rows run down to the first blank, "Item" or "Table" item cell. The outer
    /// loop still visits every row, so data rows are also tested as header rows.
    /// </summary>
    private static void ApplyAssetOnlyOtherScrOverrides(XLWorkbook workbook, List<string> warnings, List<string> notes)
    {
        var sheet = FindSheet(workbook, "OtherScrInputs", "Other SCR Inputs");
        if (sheet is null)
        {
            warnings.Add("OtherScrInputs worksheet was not found; asset-only underwriting and counterparty exposure overrides could not be applied.");
            return;
        }
        var zeroColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ExposureAtDefault", "CollateralRecoverables", "Balance", "BEL", "MortalityLoss", "LongevityLoss", "DisabilityLoss",
            "ExpenseLoss", "RevisionLoss", "LapseUpLoss", "LapseDownLoss", "MassLapseLoss", "CatLoss", "NetPremium", "NetReserve", "Loss"
        };
        var modified = 0;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        for (var row = 1; row <= lastRow; row++)
        {
            var headerColumns = new List<int>();
            var itemColumn = 0;
            for (var column = 1; column <= lastColumn; column++)
            {
                var header = Text(sheet.Cell(row, column).Value);
                if (header.Equals("Item", StringComparison.OrdinalIgnoreCase)) itemColumn = column;
                if (zeroColumns.Contains(header)) headerColumns.Add(column);
            }
            if (itemColumn == 0 || headerColumns.Count == 0) continue;
            for (var dataRow = row + 1; dataRow <= lastRow; dataRow++)
            {
                var itemValue = Text(sheet.Cell(dataRow, itemColumn).Value);
                // A blank item, a repeated header or a new table ends the current block.
                if (string.IsNullOrWhiteSpace(itemValue) ||
                    itemValue.Equals("Item", StringComparison.OrdinalIgnoreCase) ||
                    itemValue.Equals("Table", StringComparison.OrdinalIgnoreCase)) break;
                foreach (var headerColumn in headerColumns)
                {
                    var cell = sheet.Cell(dataRow, headerColumn);
                    // Zero is written when the cell is not read as a number, is non-zero beyond
                    // 1e-12, or is empty. A cell already holding 0 is left alone and not counted;
                    // 1500 or text such as "n/a" becomes 0.0 and is counted.
                    if (!cell.TryGetValue(out double existing) || Math.Abs(existing) > 1e-12 || cell.IsEmpty())
                    {
                        cell.Value = 0.0;
                        modified++;
                    }
                }
            }
        }
        if (modified > 0) notes.Add($"Asset-only mode set {modified} insurer-specific OtherScrInputs exposure/loss cells to zero while retaining regulatory parameters, PD mappings and correlations.");
        else warnings.Add("No insurer-specific OtherScrInputs exposure/loss cells were changed; review the asset-only counterparty and underwriting inputs manually.");
    }

    /// <summary>
    /// The Solvency II underwriting modules each need a row of the underwriting-stress sheet, whose
    /// template rows were cleared; the fund has no insurance business, so each gets a row without losses.
    /// </summary>
    private static void WriteAssetOnlyUnderwritingRows(XLWorkbook workbook, List<string> notes)
    {
        // Unlike the other asset-only methods, a missing sheet here is skipped without a warning.
        if (FindSheet(workbook, "UnderwritingStressInputs") is not { } sheet) return;
        // The three rows are written directly under the detected header, in rows Row+1 to Row+3.
        // Only the Module and Portfolio columns are set.
        var header = NativeHeader.Detect(sheet, "Module", "Portfolio");
        string[] modules = ["Life", "Health", "NonLife"];
        for (var i = 0; i < modules.Length; i++)
        {
            header.Set(header.Row + 1 + i, modules[i], "Module");
            header.Set(header.Row + 1 + i, "Asset-only TPT conversion", "Portfolio");
        }
        notes.Add("Asset-only mode replaced the template's underwriting-stress rows with a Life, a Health and a NonLife row without losses.");
    }

    /// <summary>
    /// Only rows already present whose Setting name matches a dictionary key are updated; no rows
    /// are added. A missing Setting or Value column throws InvalidDataException.
    /// </summary>
    private static void UpdateSettings(IXLWorksheet sheet, NativeHeader header, TptReport report)
    {
        var nameColumn = header.Find("Setting") ?? throw new InvalidDataException("Settings sheet has no Setting column.");
        var valueColumn = header.Find("Value") ?? throw new InvalidDataException("Settings sheet has no Value column.");
        // RunName uses the portfolio name, or "TPT " plus the portfolio id when the name is blank.
        var settings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["RunName"] = string.IsNullOrWhiteSpace(Text(report.Portfolio.GetValueOrDefault("portfolio_name")))
                ? "TPT " + Text(report.Portfolio.GetValueOrDefault("portfolio_id"))
                : Text(report.Portfolio.GetValueOrDefault("portfolio_name")),
            ["ValuationDate"] = report.ValuationDate,
            ["ReportingCurrency"] = report.ReportingCurrency,
            ["ActiveScenario"] = "Base"
        };
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? header.Row;
        // Math.Max keeps the count from going negative, which Enumerable.Range would reject. With
        // the header on row 3 and nothing used below it, the count is 0 and nothing is written.
        foreach (var row in Enumerable.Range(header.Row + 1, Math.Max(0, lastRow - header.Row)))
        {
            var key = Text(sheet.Cell(row, nameColumn).Value);
            if (settings.TryGetValue(key, out var value)) SetCell(sheet.Cell(row, valueColumn), value);
        }
    }

    private static Regime ReadRegime(IXLWorksheet sheet, NativeHeader header)
    {
        var keyColumn = header.Find("Setting");
        var valueColumn = header.Find("Value");
        // A sheet without Setting or Value columns, or without a Regime row, is read on the UK
        // basis, as an empty Regime setting is.
        if (keyColumn is null || valueColumn is null) return Regime.UK;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? header.Row;
        // The first Regime row wins; later duplicates are ignored.
        for (var row = header.Row + 1; row <= lastRow; row++)
            if (Text(sheet.Cell(row, keyColumn.Value).Value).Equals("Regime", StringComparison.OrdinalIgnoreCase))
                return RegimeSetting(sheet.Cell(row, valueColumn.Value).Value);
        return Regime.UK;
    }

    /// <summary>
    /// The currencies a line's contract is in: its position currency and, for a derivative or a
    /// fund, its underlying's (blank when not reported).
    /// </summary>
    private static IEnumerable<string> ContractCurrencies(TptLine line) => line.Action == "Excluded"
        ? []
        : [Currency(Text(line.Get("position_currency")), string.Empty), Currency(Text(line.Get("underlying_currency")), string.Empty)];

    /// <summary>
    /// Observed medians come first, then the template's FX table, then 1.0. The reporting currency
    /// is seeded at 1.0.
    /// </summary>
    private static Dictionary<string, double> InferFxRates(TptReport report)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [report.ReportingCurrency] = 1.0 };
        var reporting = FxMedians(report.Lines.Where(x => x.Get("rate_basis") is "RR"), report.ReportingCurrency);
        var clean = FxMedians(report.Lines.Where(x => x.Get("rate_basis") is "CR"), report.ReportingCurrency);
        // TryAdd keeps the RR median when both bases give one. For example, USD at 0.79 on RR and
        // 0.80 on CR uses 0.79.
        foreach (var item in clean) reporting.TryAdd(item.Key, item.Value);
        foreach (var item in reporting)
        {
            result[item.Key] = item.Value.Rate;
            // A spread above 0.05 is reported as a percentage with one decimal, and the median is
            // used anyway.
            if (item.Value.Spread > 0.05) report.Warnings.Add(
                $"{item.Key}/{report.ReportingCurrency} inferred FX observations vary by {item.Value.Spread:P1}; the exposure-weighted median {item.Value.Rate:N8} was used.");
        }
        // A currency without an observed rate falls back to the template's own FX table,
        // and failing that to 1.0 with a warning.
        foreach (var currency in report.Lines.SelectMany(ContractCurrencies)
                     .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList())
        {
            if (result.ContainsKey(currency)) continue;
            // The deconstruction pattern matches only when TemplateRate yields a rate and its
            // source; otherwise the 1.0 branch runs.
            if (TemplateRate(report.TemplateFxRates, currency, report.ReportingCurrency) is var (templateRate, source))
            {
                result[currency] = templateRate;
                // TemplateRateCurrencies records which currencies took their rate from the
                // template rather than from the report.
                report.TemplateRateCurrencies.Add(currency);
                report.Notes.Add($"{currency}/{report.ReportingCurrency} {templateRate:N6} from the template's FX table ({source}); " +
                    $"the report gives no rate for {currency}.");
            }
            else
            {
                result[currency] = 1.0;
                report.Warnings.Add($"No FX rate for {currency}: the report gives none and the template's FX table has no {currency} rate; " +
                    $"a rate of 1.0 to {report.ReportingCurrency} is used. Enter the FX rate.");
            }
        }
        return result;
    }
}
