/*
 * Fills parts of a model workbook from a parsed TPT report. It looks up FX rates in a template
 * table, infers FX rates from reported exposures, and writes FX rows. It also copies proxy curve
 * sets for missing currencies, clears optional input sheets and the BMA insurance sections, and
 * writes a per-line SCR contribution sheet. EnsureCurrencyCurves and WriteScrContributions append
 * messages to report.Warnings and report.Notes. GroupedWarnings later merges report.Warnings with
 * line and derivative-group warnings into one summary list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace MimeNo.Services;

/// <summary>
/// Adapter that maps a filled TPT workbook onto the ALVIRIO model workbook: FX rates, currency curves,
/// optional input sheets, SCR contributions and grouped import warnings.
/// </summary>
public static partial class TptWorkbookAdapter
{
    #region FX

    /// <summary>Template rate lookup (from → to): direct, inverted or chained through one other currency; <c>null</c> when no rate is found.</summary>
    internal static (double Rate, string FromCurrency)? TemplateRate(
        IReadOnlyList<(string From, string To, double Rate)> table,
        string from,
        string to)
    {
        // Scans the table in order and returns the first row that matches the pair in either
        // orientation, taking the reciprocal for a reversed row. For example, with a row EUR→USD
        // 1.1, Direct(USD, EUR) gives 1/1.1 ≈ 0.909.
        double? Direct(string a, string b)
        {
            foreach (var row in table)
            {
                if (row.From.Equals(a, StringComparison.OrdinalIgnoreCase) && row.To.Equals(b, StringComparison.OrdinalIgnoreCase))
                    return row.Rate;
                if (row.From.Equals(b, StringComparison.OrdinalIgnoreCase) && row.To.Equals(a, StringComparison.OrdinalIgnoreCase))
                    return 1d / row.Rate;
            }

            return null;
        }

        // Equal currencies return 1 without reading the table, so even an empty table yields a
        // rate for this case.
        if (from.Equals(to, StringComparison.OrdinalIgnoreCase))
            return (1d, "identity");

        // The second tuple element is a route label, such as "EUR/USD", rather than a currency
        // code.
        if (Direct(from, to) is { } direct)
            return (direct, from + "/" + to);

        // chain x/y * y/z
        foreach (var via in table.SelectMany(r => new[] { r.From, r.To }).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Candidate intermediates are every currency in the table, deduplicated
            // case-insensitively in first-seen order. Only one hop is tried, and the first
            // candidate that links both legs wins.
            if (via.Equals(from, StringComparison.OrdinalIgnoreCase) || via.Equals(to, StringComparison.OrdinalIgnoreCase)) continue;
            // For example, with rows EUR→USD 1.1 and GBP→USD 1.25, GBP to EUR goes via USD: 1.25 ×
            // (1/1.1) ≈ 1.136, labelled "GBP/USD × USD/EUR".
            if (Direct(from, via) is { } first && Direct(via, to) is { } second)
                return (first * second, $"{from}/{via} × {via}/{to}");
        }

        // Reached when neither a direct pair nor a one-hop chain exists.
        return null;
    }

    /// <summary>
    /// Computes per-currency FX ratios (local → reporting currency) from the reported exposures, as an
    /// exposure-weighted median together with the relative spread of the observed rates.
    /// </summary>
    private static Dictionary<string, (double Rate, double Spread)> FxMedians(
        IEnumerable<TptLine> lines, string reportingCurrency)
    {
        var result = new Dictionary<string, (double Rate, double Spread)>(StringComparer.OrdinalIgnoreCase);
        // Collects each currency's observed (rate, weight) samples before the median pass below.
        var ratesByCurrency = new Dictionary<string, List<(double Rate, double Abs)>>(StringComparer.OrdinalIgnoreCase);
        // The "Excluded" comparison is ordinal and case-sensitive.
        foreach (var line in lines.Where(x => x.Action != "Excluded"))
        {
            var currency = Currency(Text(line.Get("position_currency")), reportingCurrency);
            // Lines already in the reporting currency add no sample, so the reporting currency
            // never appears in the result.
            if (currency.Equals(reportingCurrency, StringComparison.OrdinalIgnoreCase)) continue;

            var unitExposure = Number(line.Get("market_exposure_local"), 0d);
            var reportedExposure = Number(line.Get("market_exposure_reporting"), 0d);
            var marketValueLocal = Number(line.Get("market_value_local"), 0d);
            var marketValueReporting = Number(line.Get("market_value_reporting"), 0d);

            // Each side falls back to market value independently when its exposure is effectively
            // zero. A line can therefore pair a local exposure with a reporting market value.
            var baseLocal = Math.Abs(unitExposure) > 1e-12 ? unitExposure : marketValueLocal;
            var baseReporting = Math.Abs(reportedExposure) > 1e-12 ? reportedExposure : marketValueReporting;
            // Both bases must be non-zero, otherwise the division below would be undefined.
            if (Math.Abs(baseLocal) < 1e-12 || Math.Abs(baseReporting) < 1e-12) continue;

            var rate = baseReporting / baseLocal;
            // Opposite signs give a negative ratio and are dropped. Two negative bases, as on a
            // short position, give a positive ratio and are kept.
            if (!double.IsFinite(rate) || rate <= 0) continue;

            if (!ratesByCurrency.TryGetValue(currency, out var values))
                ratesByCurrency[currency] = values = new List<(double, double)>();
            // The weight is the absolute reporting-currency base, so larger positions pull the
            // median harder.
            values.Add((rate, Math.Abs(baseReporting)));
        }

        foreach (var kvp in ratesByCurrency)
        {
            var ordered = kvp.Value.OrderBy(v => v.Rate).ToList();
            var totalWeight = ordered.Sum(v => v.Abs);
            var running = 0d;
            // Starts from the unweighted middle sample. The loop then picks the first rate whose
            // cumulative weight reaches half the total. For example, with rates 1.0/1.1/1.2
            // weighted 10/30/20, half is 30 and the running sums 10 then 40 select 1.1.
            var median = ordered[ordered.Count / 2].Rate;
            foreach (var (rate, weight) in ordered)
            {
                running += weight;
                if (running >= totalWeight / 2d)
                {
                    median = rate;
                    break;
                }
            }

            // Spread is the rate range relative to the median: (1.2 − 1.0)/1.1 ≈ 0.18 in the
            // example above. A single sample gives 0.
            var spread = ordered.Count > 1
                ? (ordered.Max(v => v.Rate) - ordered.Min(v => v.Rate)) / median
                : 0d;

            result[kvp.Key] = (median, spread);
        }

        return result;
    }

    /// <summary>Writes the inferred FX rates (local → reporting currency) below the header of the template's FX sheet.</summary>
    private static void WriteFxRates(IXLWorksheet sheet, NativeHeader header, TptReport report, IReadOnlyDictionary<string, double> rates)
    {
        // Rows are written from just below the header. Each row takes its style from the first
        // data row, which for the first currency is itself.
        var row = header.Row + 1;
        // Ordering by currency code case-insensitively gives the same row order for the same
        // rates.
        foreach (var rate in rates.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            CopyTemplateStyle(sheet, header.Row + 1, row);
            header.Set(row, rate.Key, new[] { "FromCurrency" });
            header.Set(row, report.ReportingCurrency, new[] { "ToCurrency" });
            header.Set(row, rate.Value, new[] { "Rate" });
            header.Set(row, report.ValuationDate, new[] { "AsOfDate" });
            // The Source label is Identity for the reporting currency itself, "Template FX table"
            // for currencies listed in TemplateRateCurrencies, and otherwise "TPT inferred".
            header.Set(row,
                rate.Key.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
                    ? "Identity"
                    : report.TemplateRateCurrencies.Contains(rate.Key) ? "Template FX table" : "TPT inferred",
                new[] { "Source" });
            header.Set(row, "Reporting/local market-exposure weighted median; review proxy rates noted in TPT Import Summary.", new[] { "Note" });
            row++;
        }
    }

    #endregion

    #region Currency curves

    /// <summary>
    /// Adds a curve set for every position currency the template's Curves sheet lacks, copying the reporting
    /// currency's curves (else GBP, else EUR, else the first available) as a proxy and warning about it.
    /// </summary>
    private static void EnsureCurrencyCurves(XLWorkbook workbook, TptReport report, IEnumerable<string> currencies)
    {
        var sheet = FindSheet(workbook, new[] { "Curves" });
        // A workbook without a Curves sheet is left untouched and raises no warning.
        if (sheet == null) return;

        var header = NativeHeader.Detect(sheet, new[] { "Regime", "Currency", "CurveType", "Scenario" });
        // This relies on the detected header exposing a Currency column, since its column number
        // is read through .Value.
        var currencyCol = header.Find(new[] { "Currency" }).Value;
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? header.Row;
        // Data rows run from header+1 to the last used row. For example, header row 1 and last row
        // 10 give rows 2–10. Math.Max yields an empty range when nothing sits below the header.
        var dataRows = Enumerable.Range(header.Row + 1, Math.Max(0, lastRow - header.Row));

        var present = dataRows
            .Select(r => Currency(Text(sheet.Cell(r, currencyCol).Value), string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The proxy source is chosen by preference: the reporting currency, then GBP, then EUR,
        // then whichever currency the set yields first.
        var sourceCurrency = present.Contains(report.ReportingCurrency) ? report.ReportingCurrency
            : present.Contains("GBP") ? "GBP"
            : present.Contains("EUR") ? "EUR"
            : present.FirstOrDefault();
        // An empty Curves sheet leaves no source to copy, so missing currencies are skipped
        // silently.
        if (string.IsNullOrWhiteSpace(sourceCurrency)) return;

        // Source rows are fixed here, before any rows are appended, so copied proxy rows are never
        // copied again.
        var sourceRows = dataRows
            .Where(r => Currency(Text(sheet.Cell(r, currencyCol).Value), string.Empty).Equals(sourceCurrency, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        var target = lastRow + 1;
        // Input codes pass through the same Currency normalisation as the sheet values, so case
        // and format differences do not create duplicates.
        foreach (var currency in currencies
                     .Select(x => Currency(x, string.Empty))
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (present.Contains(currency)) continue;

            foreach (var row in sourceRows)
            {
                // Each source row is copied across the full used width, then only its Currency
                // cell is overwritten. For example, three GBP rows and missing USD and JPY yield
                // USD at lastRow+1..+3 and JPY at +4..+6.
                sheet.Range(row, 1, row, lastCol).CopyTo(sheet.Cell(target, 1));
                sheet.Cell(target, currencyCol).Value = currency;
                target++;
            }

            // Adding the currency keeps the presence set in step with the appended rows.
            present.Add(currency);
            report.Warnings.Add($"The template had no {currency} curve set; the {sourceCurrency} curves were copied as a proxy. Replace them with {currency} curves.");
        }
    }

    #endregion

    #region Input sheets

    ///<summary>Clears the data rows of the optional input sheets of the model workbook, keeping their header rows.</summary>
    private static void ClearOptionalInputSheets(XLWorkbook workbook)
    {
        // Several entries are alternative names for the same kind of sheet. Each is matched
        // against the workbook's sheet names after both pass through Normalise.
        var legacyNames = new[]
        {
            "Liabilities", "LiabilityCashflows", "Other Liabilities", "Underwriting Stress",
            "ICSBalanceSheetInputs", "ICSRiskChargeInputs", "ICSOperationalRiskInputs", "ICSCapitalResources", "ICSConcentrationSettings",
            "UnderwritingStressInputs", "ICSLiabilityAssignments", "ICSConcentrationExposures", "ICSInsuranceSettings", "ICSLifeGroups", "ICSLifeProjection",
            "SecuritisationPools", "SecuritisationTranches", "SecuritisationDeals",
            "Cashflows", "Asset Cashflows", "Securities Financing", "Securities Financing Transactions", "SFTs",
            "Securitisation Pools", "Securitisation Tranches", "Securitisation Deals", "CDS Constituents", "Fund Holdings"
        };
        for (var i = 0; i < legacyNames.Length; i++)
        {
            var name = legacyNames[i];
            var sheet = workbook.Worksheets.FirstOrDefault(x => Normalise(x.Name) == Normalise(name));
            // Names with no matching sheet are skipped, so a workbook holding only some of these
            // sheets is fine.
            if (sheet == null) continue;

            // Preserve the header row; clear the rows below it.
            var header = FindLikelyHeaderRow(sheet);
            // Only rows below the detected header row are cleared, so the sheet's column labels
            // survive for later writers.
            ClearBelowHeader(sheet, header);
        }
    }

    ///<summary>Adds a worksheet with the given header row.</summary>
    private static IXLWorksheet AddTable(XLWorkbook workbook, string name, params string[] headers)
    {
        var sheet = workbook.AddWorksheet(name);
        // Headers go into row 1 starting at column A, in the order given.
        for (var i = 0; i < headers.Length; i++)
            sheet.Cell(1, i + 1).Value = headers[i];
        return sheet;
    }

    ///<summary>Clears the data rows of the insurance sections of the template's BMA tab (asset-only mode).</summary>
    private static void ClearBermudaInsuranceSections(XLWorkbook workbook, List<string> notes)
    {
        // Without a BMA tab nothing is cleared and no note is added.
        if (!workbook.TryGetWorksheet("BMA", out var sheet)) return;
        var headerSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Liability balances", "Life exposures", "Insurance shocks", "Insurance cashflows", "VA exposures",
            "Non-life exposures", "Catastrophes"
        };

        // Section headings are rows whose column A text starts with "SECTION — " (with an em
        // dash). The title is the trimmed rest of the text, and headings are sorted by row.
        var sectionHeadings = sheet.RowsUsed(XLCellsUsedOptions.Contents)
            .Select(row => (Row: row.RowNumber(), Label: row.Cell(1).GetString().Trim()))
            .Where(x => x.Label.StartsWith("SECTION — ", StringComparison.OrdinalIgnoreCase))
            .Select(x => (x.Label.Substring("SECTION — ".Length).Trim(), x.Row))
            .OrderBy(x => x.Row)
            .ToList();

        var lastRow = sheet.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;
        var lastCol = sheet.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 1;
        var cleared = 0;
        for (var i = 0; i < sectionHeadings.Count; i++)
        {
            if (!headerSections.Contains(sectionHeadings[i].Item1)) continue;
            // Each cleared block starts two rows below its heading, which keeps the row directly
            // under it. It ends one row above the next heading, or at the last used row for the
            // final section. For example, headings at rows 10 and 20 clear rows 12–19.
            var sectionStart = sectionHeadings[i].Item2 + 2;
            var end = i + 1 < sectionHeadings.Count ? sectionHeadings[i + 1].Item2 - 1 : lastRow;
            // Only contents are cleared, so formatting stays, and an empty section such as one
            // whose next heading follows immediately is not counted.
            if (end >= sectionStart) { sheet.Range(sectionStart, 1, end, lastCol).Clear(XLClearOptions.Contents); cleared++; }
        }
        if (cleared > 0)
            notes.Add($"Asset-only mode cleared the data rows of {cleared} Bermuda insurance section(s) of the template's BMA tab; parameters and settings were kept.");
    }

    #endregion

    #region SCR contributions and warnings

    ///<summary>Writes the per-line SCR contributions (TPT fields 97–105b) to a "TPT SCR Contributions" sheet; returns the number of lines that carry any.</summary>
    private static int WriteScrContributions(XLWorkbook workbook, TptReport report, double nav)
    {
        // Earlier output sheets, including the related reconciliation sheets, are deleted first.
        // This lets a repeated import add "TPT SCR Contributions" anew.
        foreach (var name in new[] { "TPT SCR Contributions", "TPT SCR Reconciliation", "TPT SCR by Line", "TPT SCR Fields" })
            if (workbook.TryGetWorksheet(name, out var existing)) existing.Delete();

        // codes holds the field keys (Item2) and is indexed in parallel with SubModules, whose
        // Item1 supplies the column headings.
        var codes = TptScrReconciliation.SubModules.Select(m => m.Item2).ToArray();
        // Look-through lines are left out, and rows follow the source row order.
        var lines = report.Lines.Where(l => !l.IsLookThrough).OrderBy(l => l.Row).ToList();
        var reported = lines.Where(l => codes.Any(c => HasNumeric(l.Get(c)))).ToList();

        // Contributions above 150 % of NAV are taken as percentages and scaled to fractions.
        var scale = reported.SelectMany(l => codes.Select(c => Math.Abs(Number(l.Get(c), 0d)))).DefaultIfEmpty(0d).Max() > 1.5 ? 0.01 : 1.0;
        if (scale < 1) report.Warnings.Add("The SCR contribution fields (97–105b) look like percentages (a weight above 150 % of NAV); they were divided by 100. TPT expects fractions of the NAV (100 % = 1).");

        var sheet = workbook.AddWorksheet("TPT SCR Contributions");
        var labels = new[] { "Source row", "Item type", "Model item", "CIC", "Instrument name", "Portfolio NAV", "Quotation currency", "Market value", "Market exposure" };
        for (var i = 0; i < labels.Length; i++) sheet.Cell(1, i + 1).Value = labels[i];
        for (var i = 0; i < codes.Length; i++) sheet.Cell(1, labels.Length + i + 1).Value = TptScrReconciliation.SubModules[i].Item1;
        var out_ = 2;
        // Every non-look-through line gets a row, including lines with no contributions, so the
        // sheet mirrors the source lines.
        foreach (var line in lines)
        {
            sheet.Cell(out_, 1).Value = line.Row;
            sheet.Cell(out_, 2).Value = line.Action;
            // The primary and extra model ids are joined with ";", skipping blanks.
            sheet.Cell(out_, 3).Value = string.Join(";", new[] { line.ModelId }.Concat(line.ExtraModelIds).Where(x => !string.IsNullOrWhiteSpace(x)));
            sheet.Cell(out_, 4).Value = line.Cic;
            sheet.Cell(out_, 5).Value = Text(line.Get("instrument_name"));
            sheet.Cell(out_, 6).Value = nav;
            sheet.Cell(out_, 7).Value = Currency(Text(line.Get("position_currency")), report.ReportingCurrency);
            sheet.Cell(out_, 8).Value = Number(line.Get("market_value_reporting"), 0);
            sheet.Cell(out_, 9).Value = Number(line.Get("market_exposure_reporting"), 0);
            for (var i = 0; i < codes.Length; i++)
            {
                // Non-numeric or absent fields leave the cell blank instead of writing zero.
                if (!TryNumber(line.Get(codes[i]), out var val)) continue;
                sheet.Cell(out_, labels.Length + i + 1).Value = val * scale;
            }
            out_++;
        }
        sheet.Range(1, 1, 1, labels.Length + codes.Length).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, labels.Length + codes.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("D9EAF7");
        sheet.SheetView.FreezeRows(1);
        // The returned count is the number of lines with at least one numeric field, not the
        // number of rows written.
        if (reported.Count > 0) report.Notes.Add($"{reported.Count:N0} line(s) carry SCR contributions (fields 97–105b); they are reconciled with the calculation after import ({"TPT SCR Reconciliation"}).");
        return reported.Count;
    }

    ///<summary>Groups repeated TPT warnings by message, listing the scopes they apply to (for the summary sheet).</summary>
    private static List<string> GroupedWarnings(TptReport report)
    {
        // Portfolio warnings, line warnings and derivative-group warnings are tagged with a scope
        // and grouped case-insensitively by message text. Groups keep their first-appearance
        // order.
        return report.Warnings
            .Select(w => (Scope: "Portfolio", Message: w))
            .Concat(report.Lines.SelectMany(x => x.Warnings.Select(w => (Scope: x.Label, Message: w))))
            .Concat(report.DerivativeGroups.SelectMany(x => x.Warnings.Select(w => (Scope: "derivative " + x.Key, Message: w))))
            .GroupBy(x => x.Message, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var scopes = g.Select(x => x.Scope).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var scope = string.Join(", ", scopes.Take(4));
                // At most four scopes are listed. For example, six distinct scopes show as the
                // first four followed by "(+2 more)".
                if (scopes.Length > 4) scope += $" (+{scopes.Length - 4} more)";
                return scope + ": " + MimeNo.Models.BusinessNoticePresentation.Compact(g.Key);
            })
            .ToList();
    }

    #endregion
}
