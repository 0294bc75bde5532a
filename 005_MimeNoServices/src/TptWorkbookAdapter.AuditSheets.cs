/*
 * Writes an imported TPT report into a ClosedXML workbook as four audit worksheets, and maps a
 * single TPT line to an asset-class label. WriteAuditSheets first removes any earlier copies of
 * the audit sheets. It then fills the summary, line, derivative-group and check-detail sheets from
 * the report and the totals its caller passes in. Header styling, filters and column widths are
 * applied only after all four sheets hold data, because they work from each sheet's used range.
 * AssetClass works on its own and is a pure function of the line and the currency, frequency and
 * rate type given to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private static void WriteAuditSheets(ClosedXML.Excel.XLWorkbook workbook, TptReport report, int assetCount, int lookThroughRows,
        IReadOnlyDictionary<string, int> familyCounts, double assetMv, double derivativeMv, double reportedNav, double navDifference)
    {
        string[] sheetNames = ["TPT Import Summary", "TPT Line Audit", "TPT Derivative Groups", "TPT Check Detail", "TPT SCR Reconciliation", "TPT SCR by Line", "TPT Market Calibration"];
        foreach (string sheetName in sheetNames)
        {
            // Any sheet with one of these names is deleted before the new sheets are added, so
            // running the export again on the same workbook replaces the old audit sheets instead
            // of failing on a duplicate worksheet name.
            if (workbook.TryGetWorksheet(sheetName, out ClosedXML.Excel.IXLWorksheet stale))
            {
                stale.Delete();
            }
        }
        // Family is a char here: futures are the 'A' groups and options are the 'B' and 'C'
        // groups, and only these feed the exposure totals further down.
        List<TptDerivativeGroup> futures = report.DerivativeGroups.Where(x => x.Family == 'A').ToList();
        List<TptDerivativeGroup> options = report.DerivativeGroups.Where(x => x.Family is 'B' or 'C').ToList();
        ClosedXML.Excel.IXLWorksheet summary = workbook.AddWorksheet("TPT Import Summary");
        // The order of this list is fixed by the hard-coded ranges at the end of the method.
        // Metric index n is written to sheet row n + 2, so inserting or moving an entry shifts
        // which rows get date and number formats.
        List<(string Metric, object? Value)> metrics =
        [
            ("Adapter version", Version),
            ("Source worksheet", report.SourceSheet),
            ("Source TPT version", report.SourceVersion),
            ("Portfolio ID", Text(report.Portfolio.GetValueOrDefault("portfolio_id"))),
            ("Portfolio name", Text(report.Portfolio.GetValueOrDefault("portfolio_name"))),
            ("Valuation date", report.ValuationDate),
            ("Reporting currency", report.ReportingCurrency),
            ("Mapped asset rows", assetCount),
            ("Derivative source rows", report.Lines.Count(x => x.Action == "Derivative" && !x.IsLookThrough)),
            ("Mapped derivative contracts", familyCounts.Values.Sum()),
            ("CIC A futures", familyCounts.GetValueOrDefault("A")),
            ("CIC B calls/swaptions", familyCounts.GetValueOrDefault("B")),
            ("CIC C puts/swaptions", familyCounts.GetValueOrDefault("C")),
            ("CIC D swaps", familyCounts.GetValueOrDefault("D")),
            ("CIC E forwards/FRAs", familyCounts.GetValueOrDefault("E")),
            ("CIC F credit derivatives", familyCounts.GetValueOrDefault("F")),
            ("Asset market value", assetMv),
            ("Derivative fair value", derivativeMv),
            ("Imported portfolio value", assetMv + derivativeMv),
            ("Reported portfolio NAV", reportedNav),
            ("NAV difference", navDifference),
            ("TPT futures market exposure", futures.Sum(x => x.SourceMarketExposureBase)),
            ("Unnormalised futures contract-unit exposure", futures.Sum(x => x.RawContractUnitExposureBase)),
            ("Normalised futures contract-unit exposure", futures.Sum(x => x.ModelContractUnitExposureBase)),
            ("TPT option delta-equivalent exposure", options.Sum(x => x.SourceMarketExposureBase)),
            ("Unnormalised option contract-unit exposure", options.Sum(x => x.RawContractUnitExposureBase)),
            ("Normalised option contract-unit exposure", options.Sum(x => x.ModelContractUnitExposureBase)),
            ("Liabilities", "Ignored/cleared for this asset-only import"),
            ("Derivative grouping", "TPT field 16; blank codes remain standalone; all source-row fair values summed once"),
            ("Curve treatment", "Missing currencies use copied proxy curves, listed in the warnings"),
            ("Base valuation anchoring", "Interest-sensitive physical assets calibrate their valuation spread to the disclosed TPT market value; imported z-spreads are the solver's starting values and are kept for reference."),
            ("Exposure scaling", "Futures use TPT field 28; vanilla options use field 28 divided by disclosed |delta|. Source contract size is retained only when these fields are unavailable."),
            ("Portfolio report", Path.GetFileName(report.SourcePath)),
            ("Fund TPT reports supplied", report.FundReportCount),
            ("Funds looked through (own TPT report)", report.Funds.Count(x => x.IsFullHoldings)),
            ("Look-through holding rows (LookThroughOnly)", lookThroughRows),
            ("Funds on their reported allocation", report.Funds.Count(x => !x.IsFullHoldings)),
            ("Fund treatment", "A fund with its own TPT report is looked through (Art 84(1)): its holdings at the portfolio's share (CIU line value / fund NAV), its derivatives in the Derivatives table. Without one, the CIU line's own fields give its allocation (Art 84(3)); otherwise type 2 equity (Art 168(3)).")
        ];
        summary.Cell(1, 1).Value = "Metric";
        summary.Cell(1, 2).Value = "Value";
        for (int index = 0; index < metrics.Count; index++)
        {
            summary.Cell(index + 2, 1).Value = metrics[index].Metric;
            SetCell(summary.Cell(index + 2, 2), metrics[index].Value);
        }
        // With the 38 metrics above, the last metric sits on row 39, so this sets row to 42. The
        // heading goes on row 42, the first warning on row 43, and rows 40 and 41 stay blank.
        int row = metrics.Count + 4;
        summary.Cell(row, 1).Value = "Warnings / required review";
        List<string> grouped = GroupedWarnings(report);
        if (grouped.Count == 0)
        {
            summary.Cell(++row, 1).Value = "None";
        }
        else
        {
            foreach (string warning in grouped)
            {
                summary.Cell(++row, 1).Value = warning;
            }
        }
        // Notes are gathered from the portfolio, then lines, then groups. Duplicates are dropped
        // ignoring case, so the first spelling seen is the one kept, and the row += 2 below leaves
        // one blank row after the warnings.
        string[] notes = report.Notes.Concat(report.Lines.SelectMany(x => x.Notes)).Concat(report.DerivativeGroups.SelectMany(x => x.Notes))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (notes.Length > 0)
        {
            row += 2;
            summary.Cell(row, 1).Value = "Import model notes";
            foreach (string note in notes)
            {
                summary.Cell(++row, 1).Value = note;
            }
        }

        ClosedXML.Excel.IXLWorksheet lines = workbook.AddWorksheet("TPT Line Audit");
        string[] headers = ["Source row", "Instrument ID", "Instrument name", "CIC", "Category", "Asset/Liability", "Action", "Derivative group", "Output row", "Reporting MV", "Custodian", "Custodian country", "Bail-in eligibility", "Expected maturity", "Expected modified duration", "Expected credit sensitivity", "PIK classification", "Infrastructure QRT", "NACE 2.1", "Warnings", "Model notes", "Source (fund look-through)"];
        for (int index = 0; index < headers.Length; index++)
        {
            lines.Cell(1, index + 1).Value = headers[index];
        }
        int r = 2;
        // Each report line becomes one row in report order, with its warnings and notes joined by
        // " | ". The last column is filled only for look-through lines, using their label.
        foreach (TptLine line in report.Lines)
        {
            object?[] values =
            [
                line.Row, Text(line.Get("instrument_id")), Text(line.Get("instrument_name")), line.Cic, line.Category, Text(line.Get("asset_liability")),
                line.Action, line.GroupKey, line.OutputRow, Number(line.Get("market_value_reporting")), Text(line.Get("custodian")), Text(line.Get("custodian_country")),
                Text(line.Get("bail_in")), Date(line.Get("expected_maturity")), Number(line.Get("expected_duration")), Number(line.Get("expected_credit_sensitivity")),
                Text(line.Get("pik")), Text(line.Get("infrastructure_additional_qrt")), Text(line.Get("nace21")), string.Join(" | ", line.Warnings), string.Join(" | ", line.Notes),
                line.IsLookThrough ? line.Label : string.Empty
            ];
            for (int index = 0; index < values.Length; index++)
            {
                SetCell(lines.Cell(r, index + 1), values[index]);
            }
            r++;
        }

        ClosedXML.Excel.IXLWorksheet groups = workbook.AddWorksheet("TPT Derivative Groups");
        string[] groupHeaders = ["Group key", "CIC family", "Category", "Model type", "Source rows", "Source leg count", "Reporting MtM", "Notional", "Collateral", "TPT market exposure", "TPT delta", "Unnormalised contract-unit exposure", "Model contract-unit exposure", "Currencies", "Rate types", "Reference indices", "Payment frequencies", "Underlying", "Warnings", "Model notes"];
        for (int index = 0; index < groupHeaders.Length; index++)
        {
            groups.Cell(1, index + 1).Value = groupHeaders[index];
        }
        int g = 2;
        // Each derivative group becomes one row. Its per-line fields are collapsed into distinct,
        // separator-joined lists. Source rows show the sheet row number in invariant culture, or
        // the label for look-through lines.
        foreach (TptDerivativeGroup group in report.DerivativeGroups)
        {
            object?[] values =
            [
                group.Key, group.Family.ToString(), string.Join(", ", group.Lines.Select(x => x.Category).Distinct()), DerivativeType(group),
                string.Join(", ", group.Lines.Select(x => x.IsLookThrough ? x.Label : x.Row.ToString(System.Globalization.CultureInfo.InvariantCulture))), group.Lines.Count, group.ReportingMtm, group.Notional,
                group.Collateral, group.SourceMarketExposureBase, group.SourceDelta, group.RawContractUnitExposureBase, group.ModelContractUnitExposureBase,
                string.Join("; ", group.Lines.Select(x => Currency(Text(x.Get("position_currency")), report.ReportingCurrency)).Distinct(StringComparer.OrdinalIgnoreCase)),
                string.Join("; ", group.Lines.Select(x => NormaliseRateType(Text(x.Get("interest_rate_type")))).Distinct(StringComparer.OrdinalIgnoreCase)),
                string.Join("; ", group.Lines.Select(x => Text(x.Get("interest_index_name"))).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)),
                string.Join("; ", group.Lines.Select(x => Frequency(x.Get("coupon_frequency"), 2)).Distinct()),
                string.Join("; ", group.Lines.Select(x => Text(x.Get("underlying_name"))).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)),
                string.Join(" | ", group.Warnings), string.Join(" | ", group.Notes)
            ];
            for (int index = 0; index < values.Length; index++)
            {
                SetCell(groups.Cell(g, index + 1), values[index]);
            }
            g++;
        }
        ClosedXML.Excel.IXLWorksheet detail = workbook.AddWorksheet("TPT Check Detail");
        detail.Cell(1, 1).Value = "Level"; detail.Cell(1, 2).Value = "Record"; detail.Cell(1, 3).Value = "Detail";
        // Unlike the summary notes, these messages are not deduplicated. The order is portfolio
        // warnings, portfolio notes, then each line's warnings and notes, then each group's, with
        // group records prefixed "derivative ".
        IEnumerable<(string Level, string Record, string Text)> messages = report.Warnings.Select(x => ("Warning", "Portfolio", x))
            .Concat(report.Notes.Select(x => ("Note", "Portfolio", x)))
            .Concat(report.Lines.SelectMany(l => l.Warnings.Select(x => ("Warning", l.Label, x)).Concat(l.Notes.Select(x => ("Note", l.Label, x)))))
            .Concat(report.DerivativeGroups.SelectMany(g => g.Warnings.Select(x => ("Warning", "derivative " + g.Key, x)).Concat(g.Notes.Select(x => ("Note", "derivative " + g.Key, x)))));
        int i = 2;
        foreach ((string level, string record, string text) in messages)
        {
            detail.Cell(i, 1).Value = level; detail.Cell(i, 2).Value = record; detail.Cell(i, 3).Value = text; i++;
        }
        detail.Column(3).Style.Alignment.WrapText = true;
        // Runs after all four sheets are filled because RangeUsed, LastColumnUsed and LastRowUsed
        // must see the final contents. A sheet with no used range is only frozen.
        foreach (ClosedXML.Excel.IXLWorksheet sheet in new[] { summary, lines, groups, detail })
        {
            sheet.SheetView.FreezeRows(1);
            ClosedXML.Excel.IXLRange? used = sheet.RangeUsed();
            if (used != null)
            {
                used.SetAutoFilter();
                used.FirstRow().Style.Font.Bold = true;
                used.FirstRow().Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("D9EAF7");
                used.FirstRow().Style.Alignment.WrapText = true;
                // Column widths are fitted for at most the first 20 columns and the first 150
                // rows, and each width is held between 8 and 55.
                sheet.Columns(1, Math.Min(sheet.LastColumnUsed()?.ColumnNumber() ?? 1, 20)).AdjustToContents(1, Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 1, 150), 8, 55);
            }
        }
        // Row 7 is the valuation date, metric index 5.
        summary.Cell(7, 2).Style.DateFormat.Format = "yyyy-mm-dd";
        // Rows 9 to 17 hold the integer counts, from mapped asset rows through CIC F. This format
        // shows negatives in red parentheses and zero as a dash.
        summary.Range(9, 2, 17, 2).Style.NumberFormat.Format = "#,##0;[Red](#,##0);-";
        // Rows 18 to 28 hold the monetary and exposure values, from asset market value through
        // normalised option exposure. They use the same red-negative, dash-for-zero layout with
        // two decimals.
        summary.Range(18, 2, 28, 2).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);-";
    }

    /// <summary>
    /// Returns a label chosen mainly by the line's CIC family character, refined by category and,
    /// for family '1', by inflation, country and coupon checks. Unknown families give "Other
    /// asset".
    /// </summary>
    private static string AssetClass(TptLine line, string currency, int couponFrequency, string rateType)
    {
        string cic = CicPrefix(line.Cic);
        string typeText = (Text(line.Get("instrument_name")) + " " + Text(line.Get("interest_rate_type"))).ToLowerInvariant();
        // A line counts as inflation-linked if the given rate type is "Inflation", or if the
        // instrument name plus its raw rate-type text contains "inflation", "tips", "index linked"
        // or "index-linked".
        bool inflation = rateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase) ||
            typeText.Contains("inflation", StringComparison.OrdinalIgnoreCase) || typeText.Contains("tips", StringComparison.OrdinalIgnoreCase) ||
            typeText.Contains("index linked", StringComparison.OrdinalIgnoreCase) || typeText.Contains("index-linked", StringComparison.OrdinalIgnoreCase);
        // Needs all three conditions: couponFrequency equal to exactly 2, a "Fixed" rate type, and
        // a redemption that IsBulletRedemption accepts.
        bool fixedBullet = couponFrequency == 2 && rateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase) && IsBulletRedemption(line.Get("redemption_type"));
        // The CIC prefix, the currency and the issuer country must all agree. For example, a GB
        // prefix with a USD currency is neither gbp nor usd.
        bool gbp = cic == "GB" && currency.Equals("GBP", StringComparison.OrdinalIgnoreCase) && IsIssuerCountry(line.Get("issuer_country"), "GB");
        bool usd = cic == "US" && currency.Equals("USD", StringComparison.OrdinalIgnoreCase) && IsIssuerCountry(line.Get("issuer_country"), "US");
        // Arms are tried in order, so for family '1' category "16" wins over the inflation check,
        // and inflation wins over the gilt and Treasury checks. For example, a GB, GBP, fixed,
        // bullet, frequency-2 line whose name contains "index-linked" is labelled "Sovereign
        // bond", not "Nominal gilt".
        return line.Family switch
        {
            '0' => "Alternative / ILS",
            '1' when line.Category == "16" => "Covered bond",
            '1' when inflation => "Sovereign bond",
            '1' when gbp && fixedBullet => "Nominal gilt",
            '1' when usd && fixedBullet => "US Treasury",
            '1' => "Sovereign bond",
            '2' when line.Category is "26" or "27" || IsTrue(line.Get("covered")) => "Covered bond",
            '2' when line.Category == "22" => "Structured / optional fixed income",
            '2' => "Corporate bond",
            '3' => "Equity",
            '4' => "Fund / CIU",
            '5' or '6' when line.Category is "57" or "58" or "67" or "68" => "Alternative / ILS",
            '5' or '6' when line.Category is "56" or "66" => "Alternative / ILS",
            '5' => "Structured / optional fixed income",
            '6' => "Corporate bond",
            '7' => "Cash / deposit",
            '8' => "Direct loan / mortgage",
            '9' => "Property",
            _ => "Other asset"
        };
    }
}
