/*
 * Checks an ICS curve worksheet and records diagnostics for it. It accepts two layouts: a wide
 * layout, where each row holds a whole curve with one column per tenor header such as "30Y", and a
 * long layout, where each row holds one TenorYears/Rate point. The layout is chosen by whether the
 * header row has any parsable tenor labels. Both paths fill the same per-problem row lists, build
 * identity keys for duplicate detection and note which curve types appear. A single reporting pass
 * then turns the lists into errors and warnings, and, when ICS is enabled, checks for absent curve
 * series.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    /// <summary>
    /// Headers are first looked up with the wide-layout set. h maps header names to column numbers,
    /// and headerRow is the row those headers sit on. When valuationDate is null, AsOfDate is only
    /// checked for being a readable date.
    /// </summary>
    private static void CheckIcsCurveSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics, bool enabled, DateTime? valuationDate)
    {
        var expectedHeaders = new[] { "Currency", "CurveType", "Bucket", "Source", "AsOfDate" };
        if (!TryGetIcsHeaders(worksheet, diagnostics, expectedHeaders, out var h, out var headerRow))
        {
            return;
        }

        // Keeps the header cells whose trimmed text parses as a tenor label, ordered by years;
        // e.g. headers Currency, 1Y, 0.5Y, 10Y give columns for 0.5, 1 and 10. A label that fails
        // to parse becomes NaN, which the >= 0 filter also drops. An empty result selects the long
        // layout below.
        var knownTenorColumns = worksheet.Row(headerRow).CellsUsed()
            .Select(cell => (Column: cell.Address.ColumnNumber, Tenor: cell.GetString().Trim()))
            .Where(item => TryParseIcsTenorHeader(item.Tenor, out _))
            .Select(item => (item.Column, Years: ParseIcsTenorHeader(item.Tenor)))
            .Where(item => item.Years >= 0)
            .OrderBy(item => item.Years)
            .ToList();
        // Each list collects worksheet row numbers for one kind of problem, and each list is
        // reported together after the loops.
        var missingCurrency = new List<int>();
        var unsupportedType = new List<int>();
        var invalidTenor = new List<int>();
        var missingSource = new List<int>();
        var invalidDate = new List<int>();
        var dateMismatch = new List<int>();
        // Identity keys of curve points; two equal keys mean the same point is supplied twice.
        var keys = new List<(int Row, string Key)>();
        // Curve types seen on rows whose type and bucket both parsed; these drive the
        // missing-series warnings.
        var presentTypes = new HashSet<IcsCurveType>();
        var badBasis = new List<int>();
        if (knownTenorColumns.Count > 0)
        {
            // Group format: one row carries a whole curve as tenor columns.
            foreach (var row in worksheet.RowsUsed().Where(row => row.RowNumber() > headerRow && !row.IsEmpty()))
            {
                var currency = row.Cell(h["Currency"]).GetString().Trim().ToUpperInvariant();
                var curveSetId = h.TryGetValue("CurveSetId", out var idCol) ? IcsCurveSet.NormalizeId(row.Cell(idCol).GetString()) : string.Empty;
                var typeText = row.Cell(h["CurveType"]).GetString().Trim();
                var bucketText = row.Cell(h["Bucket"]).GetString().Trim();
                // A row with none of the identifying cells filled is treated as unused and
                // ignored, even if it holds rates or other text.
                if (string.IsNullOrWhiteSpace(currency)
                    && string.IsNullOrWhiteSpace(typeText)
                    && string.IsNullOrWhiteSpace(bucketText)
                    && string.IsNullOrWhiteSpace(curveSetId))
                {
                    continue;
                }

                // Without a currency the row is reported once, and no further checks or keys are
                // made for it.
                if (string.IsNullOrWhiteSpace(currency))
                {
                    missingCurrency.Add(row.RowNumber());
                    continue;
                }

                var typeOk = TryParseNamedEnum<IcsCurveType>(typeText, out var curveType);
                var bucketOk = TryParseNamedEnum<IcsLiabilityBucket>(bucketText, out var bucket);
                // A type counts as present only when the bucket also parses, so a valid type with
                // a bad bucket stays absent for the series checks.
                if (!typeOk || !bucketOk)
                {
                    unsupportedType.Add(row.RowNumber());
                }
                else
                {
                    presentTypes.Add(curveType);
                }

                CheckIcsBasis(row, badBasis);
                var pointCount = 0;
                // Blank tenor cells are gaps in the curve, not errors; only filled cells count as
                // points.
                foreach (var (column, tenorYears) in knownTenorColumns)
                {
                    var cell = row.Cell(column);
                    if (cell.IsEmpty())
                    {
                        continue;
                    }

                    pointCount++;
                    if (!TryReadFiniteNumber(cell, out var rate))
                    {
                        invalidTenor.Add(row.RowNumber());
                        continue;
                    }

                    // The tenor is formatted with the round-trip "R" format in invariant culture,
                    // so headers 10Y and 10.0Y both give "10" and their points collide as
                    // duplicates. Unparsed type or bucket text is kept raw so such rows can still
                    // be compared.
                    keys.Add((
                        row.RowNumber(),
                        $"{currency}|{(typeOk ? curveType.ToString() : typeText)}|{(bucketOk ? bucket.ToString() : bucketText)}|{curveSetId}|{tenorYears.ToString("R", CultureInfo.InvariantCulture)}{BasisKey(row, h)}"));
                }

                // A row whose tenor cells are all blank carries no curve at all.
                if (pointCount == 0)
                {
                    invalidTenor.Add(row.RowNumber());
                }

                if (string.IsNullOrWhiteSpace(IcsText(row, h, "Source")))
                {
                    missingSource.Add(row.RowNumber());
                }

                // Only the calendar date is compared with the valuation date; any time of day is
                // ignored.
                if (!TryReadWorkbookDate(row.Cell(h["AsOfDate"]), out var rowDate))
                {
                    invalidDate.Add(row.RowNumber());
                }
                else if (valuationDate.HasValue && rowDate.Date != valuationDate.Value.Date)
                {
                    dateMismatch.Add(row.RowNumber());
                }
            }
        }
        else
        {
        // No tenor columns were found, so the headers are looked up again against the long-layout
        // set, replacing h and headerRow. CheckIcsBasis captures the variable h itself, so it sees
        // the new map.
        if (!TryGetIcsHeaders(worksheet, diagnostics, IcsCurveHeaders, out h, out headerRow))
        {
            return;
        }

        // Rows here are selected with IcsRowHasAnyValue over the mapped columns, rather than the
        // wide layout's identifying-cell test.
        foreach (var row in worksheet.RowsUsed().Where(row => row.RowNumber() > headerRow && IcsRowHasAnyValue(row, h)))
        {
            var currency = row.Cell(h["Currency"]).GetString().Trim().ToUpperInvariant();
            var curveSetId = h.TryGetValue("CurveSetId", out var curveSetCol) ? IcsCurveSet.NormalizeId(row.Cell(curveSetCol).GetString()) : string.Empty;
            if (string.IsNullOrWhiteSpace(currency))
            {
                missingCurrency.Add(row.RowNumber());
                continue;
            }

            var typeText = row.Cell(h["CurveType"]).GetString().Trim();
            var bucketText = row.Cell(h["Bucket"]).GetString().Trim();
            var typeOk = TryParseNamedEnum<IcsCurveType>(typeText, out var curveType);
            var bucketOk = TryParseNamedEnum<IcsLiabilityBucket>(bucketText, out var bucket);
            if (!typeOk || !bucketOk)
            {
                unsupportedType.Add(row.RowNumber());
            }
            else
            {
                presentTypes.Add(curveType);
            }

            CheckIcsBasis(row, badBasis);
            var tenorCell = row.Cell(h["TenorYears"]);
            var rateCell = row.Cell(h["Rate"]);
            // A tenor must be finite and at least zero, while a rate only has to be finite, so
            // negative rates pass.
            var tenorOk = TryReadFiniteNumber(tenorCell, out var tenorYears) && tenorYears >= 0.0;
            var rateOk = TryReadFiniteNumber(rateCell, out var rate);
            if (!tenorOk || !rateOk)
            {
                invalidTenor.Add(row.RowNumber());
            }

            if (string.IsNullOrWhiteSpace(IcsText(row, h, "Source")))
            {
                missingSource.Add(row.RowNumber());
            }

            if (!TryReadWorkbookDate(row.Cell(h["AsOfDate"]), out var rowDate))
            {
                invalidDate.Add(row.RowNumber());
            }
            else if (valuationDate.HasValue && rowDate.Date != valuationDate.Value.Date)
            {
                dateMismatch.Add(row.RowNumber());
            }

            var normalizedType = typeOk ? curveType.ToString() : typeText;
            var normalizedBucket = bucketOk ? bucket.ToString() : bucketText;
            // Unlike the wide layout, a key is added even for an invalid row, using the raw tenor
            // text when it does not parse, so repeated bad rows also show as duplicates.
            var normalizedTenor = tenorOk ? tenorYears.ToString("R", CultureInfo.InvariantCulture) : tenorCell.GetString().Trim();
            keys.Add((row.RowNumber(), $"{currency}|{normalizedType}|{normalizedBucket}|{curveSetId}|{normalizedTenor}{BasisKey(row, h)}"));
        }
        }

        // Missing currency, unsupported type or bucket, bad tenor or rate, and bad Basis are
        // errors; a blank source and a missing or mismatched date are warnings.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCurves", missingCurrency, "A populated curve row has no Currency key.", "Enter Currency or clear the entire unused row.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCurves", unsupportedType, "CurveType or Bucket is unsupported.",
            $"CurveType must be one of {string.Join(", ", Enum.GetNames<IcsCurveType>())}; Bucket must be one of {string.Join(", ", Enum.GetNames<IcsLiabilityBucket>())}.");
        // The message is picked by layout, since the tenor check tests different things in each.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCurves", invalidTenor,
            knownTenorColumns.Count > 0 ? "Each curve row must contain at least one finite tenor rate." : "TenorYears must be non-negative and Rate must be finite.",
            "Correct the curve tenor/rate values.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSCurves", missingSource, "The ICS curve source is blank.", "Enter the IAIS/source reference for each curve.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSCurves", invalidDate, "The ICS curve AsOfDate is blank or invalid.", "Enter the curve observation/reference date.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSCurves", dateMismatch, "The ICS curve AsOfDate does not match the workbook ValuationDate.", "Re-export the ICS curves from ICS Curve Tool for the workbook's valuation date.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCurves", badBasis, "Basis is not one of the ICS-family bases.", $"Leave Basis blank for an ICS curve, or enter {string.Join(" or ", IcsBasis.Local.Select(b => b.Id))} for a curve of that regime.");
        AddIcsDuplicateKeys(diagnostics, "ICSCurves", keys);
        // Series coverage is checked only when ICS is enabled; otherwise the sheet is validated
        // for form alone.
        if (enabled)
        {
            var expectedSeries = new[]
            {
                IcsCurveType.Valuation,
                IcsCurveType.InterestMeanReversion, IcsCurveType.InterestUp, IcsCurveType.InterestDown,
                IcsCurveType.NdsrUp, IcsCurveType.NdsrDown
            };
            // For example, with only Valuation and InterestUp present, four of the six series are
            // listed.
            var missingSeries = expectedSeries.Where(type => !presentTypes.Contains(type)).ToList();
            if (missingSeries.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSCurves", "Curve series",
                    $"ICS is enabled but {missingSeries.Count} of the {expectedSeries.Length} adopted curve series are absent: {string.Join(", ", missingSeries)}.",
                    "Supply every applicable adopted ICS curve series or expect a Partial coverage status.");
            }

            // The pure-RFR interest companions. Their absence does not fail the
            // run at import -- but it does make the product path resolve
            // Interest* and carry a Partial coverage note per-instrument.
            var pureRfr = new[] { IcsCurveType.RfrInterestMeanReversion, IcsCurveType.RfrInterestUp, IcsCurveType.RfrInterestDown };
            var missingPure = pureRfr.Where(type => !presentTypes.Contains(type)).ToList();
            // Raised only when InterestMeanReversion is present and at least one companion is
            // missing; a sheet without InterestMeanReversion gets only the series warning above.
            if (presentTypes.Contains(IcsCurveType.InterestMeanReversion) && missingPure.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSCurves", "Pure-RFR interest stresses",
                    $"{missingPure.Count} pure-RFR companion series are absent: {string.Join(", ", missingPure)}.",
                    "Re-export from ICS Curve Tool 2.2 or later so assets, SFTs and interest-rate swaps use the pure risk-free MR/LU/LD stresses. Without them the Interest* curves are used and these positions show Partial coverage.");
            }
        }

        // A Basis cell names an ICS-family basis or is blank (ICS); any other text is collected.
        void CheckIcsBasis(IXLRow row, List<int> bad)
        {
            // Without a Basis header no row is checked; a null from NormalizeKey on the trimmed
            // text marks the row.
            if (h.TryGetValue("Basis", out var column) && IcsBasis.NormalizeKey(row.Cell(column).GetString().Trim()) is null)
            {
                bad.Add(row.RowNumber());
            }
        }
    }

    // The "30Y" label on an ICS tenor column, as years.
    private static bool TryParseIcsTenorHeader(string label, out double tenor)
    {
        tenor = 0;
        // The label must end in Y or y; "Y" alone leaves an empty number, which fails to parse.
        if (string.IsNullOrWhiteSpace(label) || !label.EndsWith("Y", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Parsing uses invariant culture with Float style, so 0.5Y and 1e1Y parse as 0.5 and 10.
        // NaN and infinity are rejected by IsFinite and negative tenors by the last test; in those
        // cases tenor may still hold the parsed value while false is returned.
        return double.TryParse(label[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out tenor)
               && double.IsFinite(tenor) && tenor >= 0;
    }

    private static double ParseIcsTenorHeader(string label)
    {
        // Returns NaN on a failed parse, so callers can filter with a comparison that NaN never
        // passes.
        return TryParseIcsTenorHeader(label, out var tenor) ? tenor : double.NaN;
    }
}
