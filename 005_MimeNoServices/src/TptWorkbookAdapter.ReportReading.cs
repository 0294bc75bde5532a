/*
 * Converts a horizontal TPT holdings sheet into a TptReport. ReadReport finds the header row,
 * turns each data row into a TptLine keyed by the Fields names, and sorts lines into Asset,
 * Derivative or Excluded by CIC family. It then settles the reporting currency, valuation date and
 * source version, falling back with warnings where they are missing. Three passes follow in a
 * fixed order: market values are filled in against the settled currency, fund lines duplicated by
 * embedded positions are marked, and derivative lines are grouped into contracts. The currency
 * helpers compare a derivative group with ReportingCurrency, so they only make sense after that
 * field is set.
 */
using System.IO;
using ClosedXML.Excel;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private static TptReport ReadReport(string path, TptImportOptions options, TemplateSettings defaults)
    {
        using var workbook = OpenReport(path, out TptSourceLayout layout);
        var (sheet, headerRow) = DetectHeader(workbook);
        var resolver = new HeaderResolver(sheet, headerRow, Fields);
        // The report is rejected unless it has a CIC column and at least one of the two
        // market-value columns, because every later step classifies and values lines from these.
        if (!resolver.Has("cic"))
        {
            throw new InvalidDataException("No CIC column was detected. Select a horizontal TPT holdings report, not the TPT specification workbook.");
        }

        if (!resolver.Has("market_value_reporting") && !resolver.Has("market_value_local"))
        {
            throw new InvalidDataException("No TPT market-valuation column was detected.");
        }

        var report = new TptReport
        {
            SourceSheet = sheet.Name,
            HeaderRow = headerRow,
            Layout = layout with { Sheet = sheet.Name, HeaderRow = headerRow }
        };

        // On a sheet with nothing below the header, the fallback to headerRow makes the loop run
        // zero times, and the empty-report check further down then throws.
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? headerRow;
        for (var row = headerRow + 1; row <= lastRow; row++)
        {
            // The dictionary ignores case, so later lookups such as values["portfolio_id"] find a
            // key whatever case Fields uses.
            var values = Fields.Keys.ToDictionary(key => key, key => resolver.Get(row, key), StringComparer.OrdinalIgnoreCase);
            var rawCic = Text(values.GetValueOrDefault("cic")).ToUpperInvariant();
            var instrumentId = Text(values.GetValueOrDefault("instrument_id"));
            var instrumentName = Text(values.GetValueOrDefault("instrument_name"));
            var hasMarketValue = HasNumeric(values.GetValueOrDefault("market_value_reporting")) || HasNumeric(values.GetValueOrDefault("market_value_local"));
            // A row with no CIC, identifier, name or numeric market value is treated as padding
            // and skipped without a warning.
            if (string.IsNullOrWhiteSpace(rawCic) && string.IsNullOrWhiteSpace(instrumentId) && string.IsNullOrWhiteSpace(instrumentName) && !hasMarketValue)
            {
                continue;
            }

            // A row that has some content but no CIC cannot be classified, so it is left out with
            // a warning rather than silently dropped.
            if (string.IsNullOrWhiteSpace(rawCic))
            {
                report.Warnings.Add($"Source row {row} has no CIC and was excluded.");
                continue;
            }

            var family = CicFamily(rawCic);
            var line = new TptLine(row, rawCic, family, CicCategory(rawCic), values);
            if (!AssetFamilies.Contains(family) && !DerivativeFamilies.Contains(family))
            {
                line.Action = "Excluded";
                // A family of '\0' is shown as '?' so the warning never carries an invisible
                // character.
                line.Warnings.Add($"Unsupported CIC family '{(family == '\0' ? "?" : family.ToString())}'.");
            }
            else
            {
                line.Action = DerivativeFamilies.Contains(family) ? "Derivative" : "Asset";
            }
            report.Lines.Add(line);

            // Portfolio columns are repeated in every row: the first populated value is the portfolio summary.
            foreach (var key in new[] { "portfolio_id", "portfolio_name", "valuation_date", "reporting_date", "portfolio_currency", "portfolio_nav", "tpt_version" })
            {
                // The first non-blank value wins. If a later row gives a different portfolio id or
                // date, it is ignored without a warning.
                if (!report.Portfolio.ContainsKey(key) && !string.IsNullOrWhiteSpace(Text(values.GetValueOrDefault(key))))
                {
                    report.Portfolio[key] = values[key];
                }
            }
        }

        if (report.Lines.Count == 0)
        {
            throw new InvalidDataException("The detected TPT sheet contains no holdings rows.");
        }

        // Only a non-empty result counts as a reported currency. Otherwise the currency is
        // inferred from the lines, then the template's currency is tried, and EUR is the last
        // resort.
        var reportingCurrency = Currency(Text(report.Portfolio.GetValueOrDefault("portfolio_currency")), string.Empty);
        if (reportingCurrency.Length > 0)
        {
            report.ReportingCurrency = reportingCurrency;
        }
        else
        {
            var inferred = InferPortfolioCurrency(report);
            if (inferred != null)
            {
                report.ReportingCurrency = inferred;
                report.Warnings.Add("The portfolio currency (field 4) is not reported; " + inferred +
                    " was inferred from the lines valued at the same amount in their quotation and portfolio currencies (fields 22 and 24).");
            }
            else
            {
                // A template currency is used only if it has exactly three characters. Anything
                // else falls back to EUR.
                report.ReportingCurrency = defaults.Currency.Length == 3 ? defaults.Currency : "EUR";
                report.Warnings.Add("The portfolio currency (field 4) is not reported and cannot be inferred from the lines; the " +
                    (defaults.Currency.Length == 3 ? "template's reporting currency" : "default currency") + " " + report.ReportingCurrency +
                    " was used. Check it: every market value (field 24) is in that currency.");
            }
        }

        // The valuation date is preferred, then the reporting date, then the template's date, then
        // today. Every fallback leaves a warning.
        var valuationDate = Date(report.Portfolio.GetValueOrDefault("valuation_date"));
        var reportingDate = Date(report.Portfolio.GetValueOrDefault("reporting_date"));
        if (valuationDate.HasValue)
        {
            report.ValuationDate = valuationDate.Value;
        }
        else if (reportingDate.HasValue)
        {
            report.ValuationDate = reportingDate.Value;
            report.Warnings.Add($"The valuation date (field 6) is not reported; the reporting date (field 7) {reportingDate.Value:yyyy-MM-dd} was used.");
        }
        else
        {
            report.ValuationDate = defaults.ValuationDate ?? DateTime.Today;
            report.Warnings.Add("Neither the valuation date (field 6) nor the reporting date (field 7) is reported; the " +
                (defaults.ValuationDate is null ? "date of the conversion" : "template's valuation date") + $" {report.ValuationDate:yyyy-MM-dd} was used.");
        }

        // A blank version becomes "Unknown". It matches neither V6 nor V7, so it raises a warning,
        // or an exception in strict mode.
        report.SourceVersion = Text(report.Portfolio.GetValueOrDefault("tpt_version"));
        if (string.IsNullOrWhiteSpace(report.SourceVersion))
        {
            report.SourceVersion = "Unknown";
        }

        if (report.SourceVersion.StartsWith("V6", StringComparison.OrdinalIgnoreCase))
        {
            if (!options.AcceptVersion6)
            {
                throw new InvalidDataException($"The selected report identifies itself as {report.SourceVersion}; v6 compatibility is disabled.");
            }

            report.Notes.Add($"Source report is {report.SourceVersion}; imported in backward-compatible mode. TPT v7-only fields remain blank where unavailable.");
        }
        else if (!report.SourceVersion.StartsWith("V7", StringComparison.OrdinalIgnoreCase))
        {
            var message = $"Source TPT version is '{report.SourceVersion}', not V7.x.";
            if (options.Strict)
            {
                throw new InvalidDataException(message);
            }

            report.Warnings.Add(message);
        }

        // Order matters here. Normalising first fills in market_value_reporting on same-currency
        // lines, which ApplyEmbeddedPositions then sums. Grouping runs last, so it sees the CIU
        // lines already marked as Duplicate.
        NormaliseMarketValues(report);
        ApplyEmbeddedPositions(report);
        GroupDerivatives(report, options);
        return report;
    }

    /// <summary>
    /// Infers the portfolio currency from the lines whose market values in the quotation currency
    /// (field 23) and in the portfolio currency (field 24) agree: the currency (field 22) with the
    /// largest absolute total of such lines is taken. Returns null when the report carries no usable line.
    /// </summary>
    private static string InferPortfolioCurrency(TptReport report)
    {
        // Totals are keyed without regard to case, so "usd" and "USD" add to one total.
        var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in report.Lines.Where(x => x.Action != "Excluded"))
        {
            var currency = Currency(Text(line.Get("position_currency")), string.Empty);
            // A line counts only if it has a three-letter currency, two numeric values, a non-zero
            // local value, and values that agree within one part per million. For example, local
            // 1000 and reporting 1000.0005 differ by 0.0005, which is within 0.001, so the line
            // counts.
            if (currency.Length != 3 ||
                !TryNumber(line.Get("market_value_local"), out var local) ||
                !TryNumber(line.Get("market_value_reporting"), out var reporting) ||
                Math.Abs(local) < 1e-9 || Math.Abs(local - reporting) > 1e-6 * Math.Abs(local))
            {
                continue;
            }

            // Absolute values are added, so short positions still support their currency. For
            // example, USD lines of 1000 and -400 give 1400, which beats a EUR total of 500.
            totals[currency] = totals.GetValueOrDefault(currency) + Math.Abs(local);
        }

        return totals.Count == 0 ? null : totals.OrderByDescending(x => x.Value).First().Key;
    }

    /// <summary>
    /// True when the derivative group involves more than one currency, is not in the portfolio currency,
    /// or the report holds positions in another foreign currency.
    /// </summary>
    private static bool HasSecondCurrency(TptDerivativeGroup group, TptReport report) =>
        group.Lines.SelectMany(l => new[] { Currency(Text(l.Get("position_currency")), report.ReportingCurrency), Currency(Text(l.Get("underlying_currency")), string.Empty) })
            .Where(x => x.Length == 3).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 ||
        !Currency(Text(group.Lines[0].Get("position_currency")), report.ReportingCurrency).Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ||
        LargestForeignCurrency(report, Currency(Text(group.Lines[0].Get("position_currency")), report.ReportingCurrency)) != null;

    /// <summary>
    /// The foreign currency, other than the given one and the portfolio currency, with the largest
    /// absolute market value among the report's asset and derivative lines; null when there is none.
    /// </summary>
    private static string LargestForeignCurrency(TptReport report, string except) =>
        report.Lines.Where(l => l.Action is "Asset" or "Derivative")
            .Select(l => (Currency: Currency(Text(l.Get("position_currency")), report.ReportingCurrency), Amount: Math.Abs(Number(l.Get("market_value_reporting"), 0d))))
            .Where(x => !x.Currency.Equals(except, StringComparison.OrdinalIgnoreCase) && !x.Currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            .GroupBy(x => x.Currency, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(x => x.Amount)).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).FirstOrDefault();

    /// <summary>
    /// Lines carrying an Identifier of Embedded CIU (field 95) are positions of that fund. When a CIU
    /// line for the same fund is also present and the embedded positions add up to its value, the CIU
    /// line is marked as a duplicate; otherwise both are kept and a warning is raised.
    /// </summary>
    private static void ApplyEmbeddedPositions(TptReport report)
    {
        // Embedded lines are grouped by the trimmed fund id without regard to case, so "F1" and
        // "f1 " form one group.
        var embedded = report.Lines.Where(x => x.Action != "Excluded")
            .Select(x => (Line: x, Fund: Text(x.Get("embedded_fund_id")).Trim()))
            .Where(x => x.Fund.Length > 0).GroupBy(x => x.Fund, StringComparer.OrdinalIgnoreCase).ToList();
        if (embedded.Count == 0)
        {
            return;
        }

        var portfolioId = Text(report.Portfolio.GetValueOrDefault("portfolio_id")).Trim();
        foreach (var group in embedded)
        {
            //Positions embedded from the reported portfolio itself are its own holdings.
            if (group.Key.Equals(portfolioId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var amount = group.Sum(x => Number(x.Line.Get("market_value_reporting"), 0d));
            // The matching CIU line must be an asset of family '4', with an instrument id equal to
            // the fund id and no embedded id of its own. This keeps an embedded line from matching
            // itself.
            var fund = report.Lines.FirstOrDefault(l => l.Action == "Asset" && l.Family == '4' &&
                Text(l.Get("instrument_id")).Trim().Equals(group.Key, StringComparison.OrdinalIgnoreCase) &&
                Text(l.Get("embedded_fund_id")).Trim().Length == 0);
            // When the fund itself is not listed, the embedded lines stay as ordinary holdings and
            // only a note is added.
            if (fund == null)
            {
                report.Notes.Add($"{group.Count():N0} line(s) are positions of fund {group.Key} embedded in the report (field 95, {amount:N0} {report.ReportingCurrency}); they are modelled as holdings of the portfolio.");
                continue;
            }

            var fundValue = Number(fund.Get("market_value_reporting"), 0d);
            // Sums within 2% of the fund value count as equal. For example, a fund value of
            // 1,000,000 and a sum of 985,000 differ by 15,000, which is within 20,000. A fund
            // value of zero never counts as a match.
            if (Math.Abs(fundValue) > 1e-9 && Math.Abs(amount - fundValue) <= 0.02 * Math.Abs(fundValue))
            {
                //The embedded positions add up to the fund line: the line duplicates its constituents.
                fund.Action = "Duplicate";
                fund.Warnings.Add($"The fund's positions are embedded in the report (field 95 = {group.Key}, {group.Count():N0} lines, {amount:N0} {report.ReportingCurrency}); its CIU line duplicates them and was left out, with SCR fields of 0.");
            }
            else
            {
                fund.Warnings.Add($"The report has both this CIU line ({fundValue:N0} {report.ReportingCurrency}) and {group.Count():N0} positions embedded from the same fund (field 95, {amount:N0}); they do not add up to the line, so both were kept. Check that the fund is not counted twice.");
            }
        }
    }

    private static void NormaliseMarketValues(TptReport report)
    {
        foreach (var line in report.Lines.Where(x => x.Action != "Excluded"))
        {
            // The resolved currency is written back, so later readers of position_currency get the
            // fallback rather than a blank.
            var currency = Currency(Text(line.Get("position_currency")), report.ReportingCurrency);
            line.Values["position_currency"] = currency;
            var hasLocal = TryNumber(line.Get("market_value_local"), out var local);
            var hasReporting = TryNumber(line.Get("market_value_reporting"), out var reporting);
            //When a portfolio currency is given it is the currency of field 24; row evaluation currency blanks
            //in repeated sample files must not create a false FX mismatch.
            if (!hasReporting && hasLocal && currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            {
                reporting = local;
                hasReporting = true;
                line.Values["market_value_reporting"] = reporting;
            }
            if (!hasLocal && hasReporting && currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase))
            {
                local = reporting;
                hasLocal = true;
                line.Values["market_value_local"] = local;
            }
            // Zero is written only when both values are missing, so every non-excluded line ends
            // this pass with at least one numeric value.
            if (!hasLocal && !hasReporting)
            {
                line.Values["market_value_local"] = 0d;
                line.Values["market_value_reporting"] = 0d;
                line.Warnings.Add("Both local and reporting-currency market valuations are blank; zero was used.");
            }

            if (line.Action == "Asset")
            {
                // A negative value, a negative quantity or a liability flag marks a short
                // position. The line is kept signed and only a note is added.
                var negativePosition = Number(line.Get("market_value_reporting"), 0d) < 0 || Number(line.Get("quantity"), 0d) < 0 || IsLiabilityFlag(line.Get("asset_liability"));
                if (negativePosition)
                {
                    line.Notes.Add("Signed physical/short position retained. Review short-position and concentration treatment.");
                }
            }
        }
    }

    private static void GroupDerivatives(TptReport report, TptImportOptions options)
    {
        // Grouping codes are compared without regard to case, so "T1" and "t1" merge. A blank code
        // gets a per-row key such as "ROW-17", so blank-coded lines never merge.
        var grouped = new Dictionary<string, List<TptLine>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in report.Lines.Where(x => x.Action == "Derivative"))
        {
            var key = Text(line.Get("transaction_id"));
            var group = string.IsNullOrWhiteSpace(key) ? $"ROW-{line.Row}" : key;
            if (string.IsNullOrWhiteSpace(key))
            {
                line.Notes.Add("Grouping code is blank; this source row was treated as a standalone derivative contract.");
            }
            if (!grouped.TryGetValue(group, out var lines))
            {
                grouped[group] = lines = [];
            }
            lines.Add(line);
        }

        foreach (var original in grouped)
        {
            var families = original.Value.Select(x => x.Family).Distinct().OrderBy(x => x).ToList();
            // Under strict mode, mixed families stop the import. Otherwise each family becomes its
            // own group, keyed for example "T1-D" and "T1-F".
            if (families.Count > 1)
            {
                var message = $"Grouping code '{original.Key}' contains mixed derivative families {string.Join(", ", families)}.";
                if (options.Strict)
                {
                    throw new InvalidDataException(message);
                }

                report.Warnings.Add(message + " The group was split by CIC family.");
            }

            foreach (var family in families)
            {
                var lines = original.Value.Where(x => x.Family == family).OrderBy(x => x.Row).ToList();
                var groupKey = families.Count > 1 ? $"{original.Key}-{family}" : original.Key;
                // Only multi-line A, B or C codes are split into one group per line, keyed like
                // "T1-17". A single line of those families falls through to an ordinary group.
                if (family is 'A' or 'B' or 'C' && lines.Count > 1)
                {
                    //Futures and options: each line is its own contract.
                    foreach (var line in lines)
                    {
                        var id = $"{groupKey}-{line.Row}";
                        var group = new TptDerivativeGroup(id, family, [line]);
                        line.GroupKey = id;
                        group.Notes.Add($"Grouping code '{original.Key}' has {lines.Count} futures / option lines; each line is its own contract.");
                        report.DerivativeGroups.Add(group);
                    }
                    continue;
                }

                var derivativeGroup = new TptDerivativeGroup(groupKey, family, lines);
                foreach (var line in lines)
                {
                    line.GroupKey = groupKey;
                }
                // Groups of more than two lines are always kept whole. The warning is added only
                // for family F, or when IsCompressedFamilyGroup accepts the lines.
                if (lines.Count > 2)
                {
                    //Family F and compressed groups are reduced to the model's two legs;
                    //the fair value still represents all source rows.
                    if (family == 'F' || IsCompressedFamilyGroup(lines))
                    {
                        derivativeGroup.Warnings.Add($"{lines.Count} TPT rows are compressed into the model's two-leg derivative representation; fair value still sums every source row once.");
                    }
                }
                // Blank counterparties are ignored, so a group that names one counterparty and
                // leaves others blank raises no warning.
                if (lines.Select(x => Text(x.Get("counterparty"))).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                {
                    derivativeGroup.Warnings.Add("Multiple counterparties appear in one grouped derivative.");
                }
                report.DerivativeGroups.Add(derivativeGroup);
            }
        }

        // Each line belongs to exactly one group, so no two groups share a minimum row. Groups
        // therefore end up in the order of their first source row.
        report.DerivativeGroups.Sort((a, b) => a.Lines.Min(x => x.Row).CompareTo(b.Lines.Min(x => x.Row)));
    }
}
