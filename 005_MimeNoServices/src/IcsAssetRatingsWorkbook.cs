/*
 * Reads, imports and writes a worksheet of per-asset rating metadata, and writes separate audit
 * and mapping sheets from calculation results. ReadRows turns the sheet into validated rows,
 * reading from a combined view built by IcsAssetRatingColumnsWorkbook when inline columns are
 * included. Import matches each row to exactly one asset and checks every row before changing any
 * asset, so a row rejected there leaves the run model untouched. Write rebuilds the sheet from
 * ratings that carry metadata, in the same columns ReadRows accepts, so the two must stay in step.
 * Every cell read goes through Text, which uses cached values and rejects error cells and
 * unevaluated formulas.
 */
using ClosedXML.Excel;
using MimeNo.Models;
using MimeNo.Engine.Ics;
using System.Globalization;

namespace MimeNo.Services;

/// <summary>
/// Optional tabular sheet for bulk entry of asset rating metadata, mapped via
/// IcsCdrRatingMapper. It never writes formulas into the user file.
/// </summary>
internal static class IcsAssetRatingsWorkbook
{
    /// <summary>
    /// Used both as the worksheet name and as the prefix of every error message built by Bad and
    /// Text.
    /// </summary>
    internal const string SheetName = "ICSAssetRatings";
    /// <summary>
    /// Write places these at columns 1 to 12, and its fixed column numbers (5 for CDR, 6 for
    /// history, 12 for evidence) depend on this order; ReadRows finds columns by header name,
    /// ignoring case, so users may reorder them.
    /// </summary>
    internal static readonly string[] Columns =
    [
        "AssetId","Source","Rating","IcsUseCdrMapping",
        "IcsAverageThreeYearCdr","IcsPublishedHistoryYears","IcsRatingKind",
        "IcsShortTermRating","IcsAgencyEligibilityConfirmed",
        "IcsRatingUseConfirmed","IcsInvestmentGradeTransferConfirmed",
        "IcsEvidenceSource"
    ];

    /// <summary>
    /// RowNumber is the worksheet row (the header is row 1), kept so Import can name the failing
    /// row.
    /// </summary>
    internal sealed record InputRow(int RowNumber, string AssetId, AssetRatingInput Rating);

    internal static List<InputRow> ReadRows(XLWorkbook workbook, bool includeInline = true)
    {
        // With includeInline the combined view is disposed when the method returns; otherwise
        // combined is null and the workbook itself is read.
        using var combined = includeInline ? IcsAssetRatingColumnsWorkbook.CreateImportView(workbook) : null;
        var view = combined ?? workbook;
        var rows = new List<InputRow>();
        // A missing sheet is not an error: the empty list makes Import a no-op.
        if (!view.TryGetWorksheet(SheetName, out var sheet)) return rows;

        // Header cells whose text is blank are ignored, but an error value in a header still
        // throws from Text.
        var headerCells = sheet.Row(1).CellsUsed().Where(c => !string.IsNullOrWhiteSpace(Text(c))).ToList();
        if (headerCells.Count == 0) throw new InvalidDataException($"{SheetName}: header row is missing.");
        // Checked before ToDictionary, which would otherwise throw on "Rating" and "RATING" both
        // present because the comparer ignores case.
        if (headerCells.GroupBy(Text, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidDataException($"{SheetName}: duplicate header names.");
        var headers = headerCells.ToDictionary(Text, c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        // Only these three are required; an absent optional column reads as an empty string, which
        // Boolean turns into false and Number into null.
        foreach (var required in new[] { "AssetId", "Source", "Rating" })
            if (!headers.ContainsKey(required)) throw new InvalidDataException($"{SheetName}: missing {required} header.");

        string Get(IXLRow row, string key)
            => headers.TryGetValue(key, out int c) ? Text(row.Cell(c)).Trim() : string.Empty;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in sheet.RowsUsed().Skip(1))
        {
            // Rows blank in every mapped column are skipped, so gaps or formatting-only rows don't
            // fail the import.
            if (headers.Values.All(col => string.IsNullOrWhiteSpace(Text(row.Cell(col)))))
                continue;
            string asset = Get(row,"AssetId"), source=Get(row,"Source"), rating=Get(row,"Rating");
            if (string.IsNullOrWhiteSpace(asset) || string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(rating))
                throw Bad(row, "AssetId, Source and Rating must all be supplied.");
            // The key ignores case, so "A1" with source "x" and "a1" with source "X" count as the
            // same pair and the second is rejected.
            if (!seen.Add(asset + "|" + source)) throw Bad(row, $"Duplicate AssetId/Source: {asset}/{source}.");
            string kindText = Get(row,"IcsRatingKind");
            // A blank kind becomes "Unspecified"; otherwise the spelling stored in
            // IcsRatingKinds.All replaces the typed text, and an unknown kind yields null.
            string? kind = string.IsNullOrWhiteSpace(kindText) ? "Unspecified"
                : IcsRatingKinds.All.FirstOrDefault(k => k.Equals(kindText, StringComparison.OrdinalIgnoreCase));
            if (kind is null) throw Bad(row, "IcsRatingKind must be Unspecified, Issue-specific, Issuer or Financial strength.");
            // CDR may be written as a percentage: "0.1%" becomes 0.001, the same as typing 0.001.
            var cdr = Number(Get(row,"IcsAverageThreeYearCdr"), row, "IcsAverageThreeYearCdr", true);
            var hist = Number(Get(row,"IcsPublishedHistoryYears"), row, "IcsPublishedHistoryYears", false);
            // A blank CDR is null, and a null matches neither relational pattern, so it passes
            // this range check.
            if (cdr is < 0 or > 1) throw Bad(row, "IcsAverageThreeYearCdr must be in [0,1]; 0.001 means 0.10%.");
            // A null history compares false here, so blank is accepted.
            if (hist < 0) throw Bad(row, "IcsPublishedHistoryYears must be non-negative.");
            rows.Add(new InputRow(row.RowNumber(), asset, new AssetRatingInput
            {
                Source = source, Rating = rating,
                IcsUseCdrMapping = Boolean(Get(row,"IcsUseCdrMapping"), row, "IcsUseCdrMapping"),
                IcsAverageThreeYearCdr = cdr, IcsPublishedHistoryYears = hist,
                IcsRatingKind = kind,
                IcsShortTermRating = Boolean(Get(row,"IcsShortTermRating"), row, "IcsShortTermRating"),
                IcsAgencyEligibilityConfirmed = Boolean(Get(row,"IcsAgencyEligibilityConfirmed"), row, "IcsAgencyEligibilityConfirmed"),
                IcsRatingUseConfirmed = Boolean(Get(row,"IcsRatingUseConfirmed"), row, "IcsRatingUseConfirmed"),
                IcsInvestmentGradeTransferConfirmed = Boolean(Get(row,"IcsInvestmentGradeTransferConfirmed"), row, "IcsInvestmentGradeTransferConfirmed"),
                IcsEvidenceSource = Get(row,"IcsEvidenceSource")
            }));
        }
        return rows;
    }

    internal static void Import(XLWorkbook workbook, RunModel run)
    {
        var rows = ReadRows(workbook);
        // Ids are grouped ignoring case so that two assets sharing an id are caught below instead
        // of one being picked silently.
        var assetsById = run.Assets.GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        var planned = new List<(AssetInput Asset, int ExistingIndex, AssetRatingInput Rating)>();
        foreach (var item in rows)
        {
            if (!assetsById.TryGetValue(item.AssetId, out var matches) || matches.Length != 1)
                throw new InvalidDataException($"{SheetName} row {item.RowNumber}: AssetId '{item.AssetId}' must match exactly one existing asset.");
            var asset = matches[0];
            var input = item.Rating;
            // Sources are compared ignoring case, matching the duplicate check in ReadRows.
            var existing = asset.Ratings.Where(r => r.Source.Equals(input.Source, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (existing.Length > 1) throw new InvalidDataException($"{SheetName} row {item.RowNumber}: duplicate shared rating source '{input.Source}'.");
            if (existing.Length == 1)
            {
                string existingRating = existing[0].Rating;
                // An unrated existing rating may be replaced by any value; a rated one must match
                // ignoring case, so "A" against "a" passes while "A" against "BBB" throws.
                if (!IcsCdrRatingMapper.IsUnrated(existingRating) && !existingRating.Equals(input.Rating, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{SheetName} row {item.RowNumber}: rating '{input.Rating}' conflicts with Assets rating '{existingRating}' for {item.AssetId}/{input.Source}. Update both consistently.");
            }
            // Indices are taken before anything changes; appends in the second loop don't shift
            // existing positions, and ReadRows already barred two rows for one asset/source, so
            // each index stays valid. -1 marks an append.
            planned.Add((asset, existing.Length == 1 ? asset.Ratings.IndexOf(existing[0]) : -1, input));
        }
        foreach (var item in planned)
        {
            // The whole AssetRatingInput is replaced, so every field of the old entry, including
            // the spelling of Source, is taken from the sheet row.
            if (item.ExistingIndex >= 0) item.Asset.Ratings[item.ExistingIndex] = item.Rating;
            else item.Asset.Ratings.Add(item.Rating);
        }
    }

    internal static void Write(XLWorkbook workbook, RunModel run)
    {
        // The sheet is deleted and recreated so rows for ratings that no longer exist don't
        // linger.
        if (workbook.TryGetWorksheet(SheetName, out var existing)) existing.Delete();
        var ws=workbook.Worksheets.Add(SheetName);
        for(int c=0;c<Columns.Length;c++) ws.Cell(1,c+1).Value=Columns[c];
        int row=2;
        // Only ratings with HasIcsRatingMetadata are written; other ratings stay on the assets and
        // are not shown here.
        foreach(var asset in run.Assets)
        foreach(var rating in asset.Ratings.Where(r=>r.HasIcsRatingMetadata))
        {
            ws.Cell(row,1).Value=asset.Id; ws.Cell(row,2).Value=rating.Source; ws.Cell(row,3).Value=rating.Rating;
            ws.Cell(row,4).Value=rating.IcsUseCdrMapping;
            // A null CDR leaves the cell empty, which ReadRows reads back as null.
            if(rating.IcsAverageThreeYearCdr is not null) ws.Cell(row,5).Value=rating.IcsAverageThreeYearCdr.Value;
            if(rating.IcsPublishedHistoryYears is not null) ws.Cell(row,6).Value=rating.IcsPublishedHistoryYears.Value;
            ws.Cell(row,7).Value=rating.IcsRatingKind;
            ws.Cell(row,8).Value=rating.IcsShortTermRating;
            ws.Cell(row,9).Value=rating.IcsAgencyEligibilityConfirmed;
            ws.Cell(row,10).Value=rating.IcsRatingUseConfirmed;
            ws.Cell(row,11).Value=rating.IcsInvestmentGradeTransferConfirmed;
            ws.Cell(row,12).Value=rating.IcsEvidenceSource; row++;
        }
        // With no data rows row is 2, so row-1 is 1; Math.Max keeps row 2 inside the formatted,
        // filtered range.
        Format(ws, Columns.Length, Math.Max(2,row-1));
        // The percent format only changes display (0.001 shows as 0.1000%); the cell keeps the
        // decimal, which Text reads as a number, so reading the sheet back gives the same value.
        ws.Column(5).Style.NumberFormat.Format="0.0000%"; ws.Column(6).Style.NumberFormat.Format="0.##"; ws.Column(12).Width=70;
        // Header notes are attached to fixed column numbers, so they move with any change to the
        // order of Columns.
        ws.Cell(1,5).GetComment().AddText("Average three-year CDR for this external agency/grade. Numeric decimal 0.001 = 0.10%; not an annual loan PD. No formula is required.");
        ws.Cell(1,9).GetComment().AddText("L2-320: recognised/regulated in every relevant jurisdiction; default and transition statistics published publicly at least annually for at least seven years; objectivity, independence, international access/transparency, disclosure, resources and credibility are evidenced.");
        ws.Cell(1,10).GetComment().AddText("L2-322–326: this is a chosen agency used consistently for the exposure type; the public external rating is in its transition matrix, covers all payments of this exact obligor/exposure and the applicable currency, is not an internal/group-inferred rating and is not based on unfunded support from the IAIG or affiliates. No double counting of enhancements. Supply the appropriate assessment from each chosen agency; issue-specific ratings take precedence. For reinsurance use financial strength if it exists, otherwise long-term issuer (L2-4).");
        ws.Cell(1,11).GetComment().AddText("L2-325: an investment-grade issuer assessment is transferred only to a senior claim on that same issuer and in the appropriate currency. Other-issue/equivalent-security transfers are not automated by this screen.");
        ws.Cell(1,12).GetComment().AddText("Dated publication reference for the CDR, history, eligibility and rating use.");
    }

    internal static void WriteAudit(XLWorkbook workbook, IcsCalculationPackage package)
    {
        // The audit sheet is replaced on each run rather than appended to.
        if(workbook.TryGetWorksheet("ICS Rating Audit",out var old)) old.Delete();
        var ws=workbook.Worksheets.Add("ICS Rating Audit");
        var headers=new[]{"AssetId","AssetName","Agency","Rating","MappingMethod","RatingKind","ShortTerm","AverageThreeYearCdr","PublishedHistoryYears","HistoryBand","CdrBand","MappedRC","IncludedInSelection","AutomaticRC","AppliedCreditRatingBasis","SelectionBasis","AssessmentStatus","AssessmentNote","EvidenceSource","AgencyEligibilityConfirmed","RatingUseConfirmed","InvestmentGradeTransferConfirmed","SelectionRole"};
        for(int c=0;c<headers.Length;c++) ws.Cell(1,c+1).Value=headers[c];
        int row=2;
        // One row per assessment: an asset with no assessments produces no rows, and asset-level
        // values such as the resolved category and bases repeat on each of its rows.
        foreach(var asset in package.Assets) foreach(var r in asset.RatingResolution.Assessments)
        {
            ws.Cell(row,1).Value=asset.AssetId; ws.Cell(row,2).Value=asset.AssetName; ws.Cell(row,3).Value=r.Agency; ws.Cell(row,4).Value=r.Rating; ws.Cell(row,5).Value=r.MappingMethod; ws.Cell(row,6).Value=r.RatingKind; ws.Cell(row,7).Value=r.ShortTerm;
            if(r.AverageThreeYearCdr is not null) ws.Cell(row,8).Value=r.AverageThreeYearCdr.Value;
            if(r.PublishedHistoryYears is not null) ws.Cell(row,9).Value=r.PublishedHistoryYears.Value;
            ws.Cell(row,10).Value=r.HistoryBand; ws.Cell(row,11).Value=r.CdrBand;
            if(r.MappedCategory is not null) ws.Cell(row,12).Value=r.MappedCategory.Value;
            ws.Cell(row,13).Value=r.IncludedInSelection;
            // The resolved category belongs to the asset, not the assessment; it is left blank
            // when null.
            if(asset.RatingResolution.Category is not null) ws.Cell(row,14).Value=asset.RatingResolution.Category.Value;
            ws.Cell(row,15).Value=asset.CreditRatingBasis; ws.Cell(row,16).Value=asset.RatingSelectionBasis; ws.Cell(row,17).Value=r.Status; ws.Cell(row,18).Value=r.Note; ws.Cell(row,19).Value=r.EvidenceSource; ws.Cell(row,20).Value=r.AgencyEligibilityConfirmed; ws.Cell(row,21).Value=r.RatingUseConfirmed; ws.Cell(row,22).Value=r.InvestmentGradeTransferConfirmed; ws.Cell(row,23).Value=r.SelectionRole; row++;
        }
        Format(ws, headers.Length, Math.Max(2,row-1));
        ws.Column(8).Style.NumberFormat.Format="0.0000%";
        foreach (int c in new[]{16, 18, 19}) ws.Column(c).Width=65;
        // The mapping reference sheet is rebuilt alongside the audit sheet, one row per
        // ReferenceRows entry.
        if(workbook.TryGetWorksheet("ICS CDR Mapping",out var map)) map.Delete();
        var mapWs=workbook.Worksheets.Add("ICS CDR Mapping");
        mapWs.Cell(1,1).Value="ICS RC"; mapWs.Cell(1,2).Value="Over 20 years"; mapWs.Cell(1,3).Value="7–20 years (inclusive)"; mapWs.Cell(1,4).Value="Reference";
        row=2; foreach(var b in IcsCdrRatingMapper.ReferenceRows) { mapWs.Cell(row,1).Value=b.Category; mapWs.Cell(row,2).Value=b.Over20Years; mapWs.Cell(row,3).Value=b.SevenTo20Years; mapWs.Cell(row,4).Value="ICS December 2024, L2-321 / Table 32 (p.107)"; row++; }
        Format(mapWs,4,8); mapWs.Columns(2,4).Width=50;
    }

    /// <summary>
    /// Bolds and fills the header, wraps text through lastRow, freezes the header row and the first
    /// two columns, and puts an autofilter over the range.
    /// </summary>
    private static void Format(IXLWorksheet sheet,int columns,int lastRow)
    {
        sheet.Range(1,1,1,columns).Style.Font.Bold=true;
        sheet.Range(1,1,1,columns).Style.Fill.BackgroundColor=XLColor.FromHtml("DCEAF5");
        sheet.Range(1,1,lastRow,columns).Style.Alignment.WrapText=true;
        sheet.Row(1).Height=48; sheet.Columns(1,columns).Width=24; sheet.SheetView.FreezeRows(1); sheet.SheetView.FreezeColumns(2);
        sheet.Range(1,1,lastRow,columns).SetAutoFilter();
    }
    /// <summary>
    /// CachedValue is read so formulas are never evaluated here; an error, or a formula with no
    /// cached result, throws so the user recalculates in Excel or types a value.
    /// </summary>
    private static string Text(IXLCell cell)
    {
        var cached = cell.CachedValue;
        if (cached.IsError || (cell.HasFormula && cached.IsBlank))
            throw new InvalidDataException($"{SheetName}!{cell.Address}: missing/error cached value; supply an explicit value or recalculate/save in Excel.");
        // Numbers use round-trip invariant formatting so Number parses back the same double,
        // whatever the cell's display format.
        return cached.IsNumber ? cached.GetNumber().ToString("R", CultureInfo.InvariantCulture) : cached.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Empty text (Get has already trimmed) gives null; a trailing "%" is stripped and the result
    /// divided by 100, so "12.5%" gives 0.125.
    /// </summary>
    private static double? Number(string text, IXLRow row, string field, bool allowPercent)
    {
        if (text.Length == 0) return null;
        bool isPct=text.EndsWith('%');
        if(isPct && !allowPercent) throw Bad(row,field+" must be years, not a percentage.");
        string number=isPct ? text[..^1].Trim() : text;
        // NumberStyles.Float has no thousands separator, so "1,5" fails; "NaN" and "Infinity"
        // parse but are rejected by the finiteness check.
        if(!double.TryParse(number,NumberStyles.Float,CultureInfo.InvariantCulture,out double n) || !double.IsFinite(n))
            throw Bad(row,field+$": '{text}' is not a finite number. Use a numeric Excel cell or invariant decimal text."); 
        return isPct ? n/100 : n;
    }
    /// <summary>
    /// Matching uses upper-invariant text, so "yes" and "Y" are true; a numeric cell 1 reads as "1"
    /// and is true, while "2" throws.
    /// </summary>
    private static bool Boolean(string text, IXLRow row, string field) => text.ToUpperInvariant() switch
    {
        "TRUE" or "YES" or "1" or "Y" => true,
        "FALSE" or "NO" or "0" or "N" or "" => false,
        _ => throw Bad(row, field+$": '{text}' is not TRUE/FALSE; blank means not confirmed.")
    };
    /// <summary>
    /// Prefixes the sheet name and the row number so every validation message points to the row to
    /// correct.
    /// </summary>
    private static InvalidDataException Bad(IXLRow row,string message)
        => new($"{SheetName} row {row.RowNumber()}: {message}");
}
