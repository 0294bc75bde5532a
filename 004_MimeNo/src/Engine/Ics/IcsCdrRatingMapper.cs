/*
 * Assigns ICS rating categories to an asset's agency ratings, either from agency symbols via
 * IcsRatingCategoryMapper or from a three-year cumulative default rate (CDR) and the length of
 * published history through Table 32. TryMap does the numeric Table 32 lookup. Resolve walks every
 * kept rating of one asset, records an audit row with its issues and status, and combines the
 * included categories through the mapper's Select. ConflictingMappingKeys should be built across
 * all assets first and passed to Resolve, so that inconsistent CDR data for the same agency, grade
 * and scale gets flagged. RemainingMaturity supplies the year-fraction maturity that Resolve uses
 * for symbol and short-term checks.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Ics
{
    /// <summary>ICS 2024 Table 32 CDR rating mapping (p.107) — L2-321–326</summary>
    public static class IcsCdrRatingMapper
    {
        public const string Reference = "ICS December 2024, L2-321 / Table 32 (p.107)";
        public const string AgencyConfirmation = "L2-320: recognised/regulated in every relevant jurisdiction; default and transition statistics published publicly at least annually for at least seven years; objectivity, independence, international access/transparency, disclosure, resources and credibility are evidenced.";
        public const string UseConfirmation = "L2-322–326: this is a chosen agency used consistently for the exposure type; the public external rating is in its transition matrix, covers all payments of this exact obligor/exposure and the applicable currency, is not an internal/group-inferred rating and is not based on unfunded support from the IAIG or affiliates. No double counting of enhancements. Supply the appropriate assessment from each chosen agency; issue-specific ratings take precedence. For reinsurance use financial strength if it exists, otherwise long-term issuer (L2-4).";
        public const string TransferConfirmation = "L2-325: an investment-grade issuer assessment is transferred only to a senior claim on that same issuer and in the appropriate currency. Other-issue/equivalent-security transfers are not automated by this screen.";

        /// <summary>Table 32 bands per rating category.</summary>
        public static IReadOnlyList<IcsCdrBandRow> ReferenceRows { get; } =
        [
            new(1, "No band specified", "No band specified"),
            new(2, "0 <= CDR <= 0.15%", "No band specified"),
            new(3, "0.15% < CDR <= 0.35%", "0 <= CDR <= 0.15%"),
            new(4, "0.35% < CDR <= 1.20%", "0.15% < CDR <= 0.35%"),
            new(5, "1.20% < CDR <= 10.00%", "0.35% < CDR <= 1.20%"),
            new(6, "10.00% < CDR <= 25.00%", "1.20% < CDR <= 10.00%"),
            new(7, "CDR > 25.00%", "CDR > 10.00%")
        ];

        /// <summary>
        /// Returns false with a message when either input is missing or out of range; otherwise
        /// returns a category from 2 to 7 and the matching band texts. For example, a CDR of 0.002
        /// with 10 years falls in the 7–20 band, gives category 4 and "0.15% &lt; CDR &lt;= 0.35%";
        /// with 25 years the same CDR gives category 3 and the same band text.
        /// </summary>
        public static bool TryMap(double? averageThreeYearCdr, double? publishedHistoryYears, out int? category,
            out string historyBand, out string cdrBand, out string error)
        {
            // Outputs are set first so that every failure return leaves a null category and empty
            // strings.
            category = null; historyBand = cdrBand = error = string.Empty;
            // The CDR is a decimal fraction, so 0.5 means 50%; NaN and infinities fail IsFinite.
            if (averageThreeYearCdr is not { } cdr || !double.IsFinite(cdr) || cdr < 0 || cdr > 1)
            {
                error = "Supply a finite average three-year agency/grade CDR from 0% to 100% (Excel/JSON decimal: 0.001 = 0.10%).";
                return false;
            }

            // Exactly seven years is accepted; exactly 20 years still counts as the 7–20 band
            // because only values above 20 switch bands.
            if (publishedHistoryYears is not { } history || !double.IsFinite(history) || history < 7)
            {
                error = "Table 32 requires at least seven years of published default/transition data; business age or loan maturity is not the history length.";
                return false;
            }

            var over20 = history > 20;
            historyBand = over20 ? "Over 20 years" : "7–20 years (inclusive)";
            // Each upper limit is inclusive, so a CDR of exactly 0.0015 gives category 2 over 20
            // years or 3 otherwise. Having less history shifts every band one category worse, and
            // anything above 10% lands in 7.
            category = over20
                ? (cdr <= .0015 ? 2 : cdr <= .0035 ? 3 : cdr <= .012 ? 4 : cdr <= .1 ? 5 : cdr <= .25 ? 6 : 7)
                : (cdr <= .0015 ? 3 : cdr <= .0035 ? 4 : cdr <= .012 ? 5 : cdr <= .1 ? 6 : 7);
            // The category is always 2 to 7 here, so the index stays within the seven rows.
            var row = ReferenceRows[category.Value - 1];
            cdrBand = over20 ? row.Over20Years : row.SevenTo20Years;
            return true;
        }

        /// <summary>
        /// Flattens the CDR-flagged ratings of all assets and groups them by MappingKey. A key is
        /// returned when its group holds more than one distinct DatasetKey. For example, two "BBB"
        /// ratings from the same agency with equal CDRs but 10 and 25 years of history give
        /// different keys and are returned.
        /// </summary>
        public static HashSet<string> ConflictingMappingKeys(IEnumerable<AssetInput> assets) =>
            assets.SelectMany(a => a.Ratings).Where(r => r.IcsUseCdrMapping)
                .GroupBy(MappingKey, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(DatasetKey).Distinct(StringComparer.Ordinal).Count() > 1)
                .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Joins the CDR (15 significant digits), the history (round-trip format) and the mapped
        /// category, which is empty when TryMap fails; a null input gives an empty segment. Equal
        /// inputs therefore always produce equal strings.
        /// </summary>
        public static string DatasetKey(AssetRatingInput rating) =>
            $"{rating.IcsAverageThreeYearCdr?.ToString("G15", CultureInfo.InvariantCulture)}|{rating.IcsPublishedHistoryYears?.ToString("R", CultureInfo.InvariantCulture)}|{(TryMap(rating.IcsAverageThreeYearCdr, rating.IcsPublishedHistoryYears, out var c, out _, out _, out _) ? c : null)}";

        /// <summary>
        /// Agency and grade are trimmed and upper-cased; every kind other than "Financial strength"
        /// collapses to "Credit", and the short-term flag is appended as True or False.
        /// </summary>
        public static string MappingKey(AssetRatingInput rating) =>
            $"{rating.Source.Trim().ToUpperInvariant()}|{rating.Rating.Trim().ToUpperInvariant()}|{(rating.IcsRatingKind == "Financial strength" ? "FSR" : "Credit")}|{rating.IcsShortTermRating}";

        /// <summary>
        /// Blank text or one of the listed not-rated tokens after trimming and upper-casing counts
        /// as unrated.
        /// </summary>
        public static bool IsUnrated(string? rating) => string.IsNullOrWhiteSpace(rating) ||
            rating.Trim().ToUpperInvariant() is "NR" or "N/R" or "UNRATED" or "NA" or "N/A";

        /// <summary>Selects one usable assessment from each agency and resolves two/three agencies to the worse (L2-324)</summary>
        public static IcsRatingResolution Resolve(AssetInput asset, double remainingMaturityYears,
            bool forReinsurance = false, IReadOnlySet<string>? conflictingMappings = null)
        {
            ArgumentNullException.ThrowIfNull(asset);
            var r = new IcsRatingResolution { HasCdrInputs = asset.Ratings.Any(x => x.IcsUseCdrMapping) };
            // If any rating carries ICS metadata, the detailed checks and kind precedence apply to
            // every rating of the asset.
            var hasDetailedMetadata = asset.Ratings.Any(x => x.HasIcsRatingMetadata);
            // Unrated entries are dropped unless they carry metadata; kept ones are then flagged
            // at the unrated check below.
            var ratings = asset.Ratings.Where(x => !IsUnrated(x.Rating) || x.HasIcsRatingMetadata).ToList();
            // Agencies are compared by AgencyKey, so aliases of one agency collide. Every rating
            // in such a group gets an issue, so none of them is included.
            var duplicateAgencies = ratings.GroupBy(x => IcsRatingCategoryMapper.AgencyKey(x.Source), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Reinsurance prefers financial-strength ratings when any exist; other exposures
            // prefer issue-specific ones; otherwise issuer ratings are preferred.
            var preferredKind = forReinsurance
                ? (ratings.Any(x => x.IcsRatingKind == "Financial strength") ? "Financial strength" : "Issuer")
                : (ratings.Any(x => x.IcsRatingKind == "Issue-specific") ? "Issue-specific" : "Issuer");
            foreach (var rating in ratings)
            {
                var shortTerm = rating.IcsShortTermRating || IcsRatingCategoryMapper.IsShortTermSymbol(rating.Source, rating.Rating);
                var audit = new IcsRatingAuditRow
                {
                    AssetId = asset.Id,
                    AssetName = asset.Name,
                    Agency = rating.Source,
                    Rating = rating.Rating,
                    MappingMethod = rating.IcsUseCdrMapping ? "CDR / Table 32" : "Agency symbol / Table 1",
                    RatingKind = rating.IcsRatingKind,
                    ShortTerm = shortTerm,
                    AverageThreeYearCdr = rating.IcsAverageThreeYearCdr,
                    PublishedHistoryYears = rating.IcsPublishedHistoryYears,
                    EvidenceSource = rating.IcsEvidenceSource,
                    AgencyEligibilityConfirmed = rating.IcsAgencyEligibilityConfirmed,
                    RatingUseConfirmed = rating.IcsRatingUseConfirmed,
                    InvestmentGradeTransferConfirmed = rating.IcsInvestmentGradeTransferConfirmed
                };
                // The row is added before any check, so rejected and skipped ratings still appear
                // in the audit.
                r.Assessments.Add(audit);
                var issues = new List<string>();
                if (IsUnrated(rating.Rating)) issues.Add("An agency rating grade is required; NR is not a CDR-derived rating.");
                if (duplicateAgencies.Contains(IcsRatingCategoryMapper.AgencyKey(rating.Source)))
                    issues.Add("Duplicate agency/alias: retain one applicable assessment for this agency, not multiple votes.");
                if (rating.IcsUseCdrMapping)
                {
                    if (rating.Rating.Trim().ToUpperInvariant() is "D" or "DEFAULT" or "SD" or "RD")
                        issues.Add("A current default assessment must use the InDefault exposure treatment, not Table 32.");
                    if (IcsRatingCategoryMapper.IsTable1Agency(rating.Source))
                        issues.Add("Use the prescribed Table 1 mapping for a named agency; Table 32 is not an alternative to obtain a different RC.");
                    if (rating.Source.Trim().ToUpperInvariant() is "OTHER" or "*" or "GENERIC" or ""
                        || rating.Source.StartsWith("Other ECAI", StringComparison.OrdinalIgnoreCase)
                        || rating.Source.Equals("New source", StringComparison.OrdinalIgnoreCase)
                        || rating.Source.StartsWith("New source ", StringComparison.OrdinalIgnoreCase))
                        issues.Add("Identify the external agency and scale, not a generic Other label.");
                    // On failure MappedCategory stays null and TryMap's message becomes an issue.
                    if (TryMap(rating.IcsAverageThreeYearCdr, rating.IcsPublishedHistoryYears, out var mapped, out var history, out var cdrBand, out var cdrMessage))
                    {
                        audit.MappedCategory = mapped; audit.HistoryBand = history; audit.CdrBand = cdrBand;
                    }
                    else issues.Add(cdrMessage);
                    if (!rating.IcsAgencyEligibilityConfirmed) issues.Add("L2-320 agency eligibility has not been confirmed.");
                    // With a null set the cross-asset conflict check is skipped.
                    if (conflictingMappings is not null && conflictingMappings.Contains(MappingKey(rating)))
                        issues.Add("Conflicting CDR/history values exist for this agency/grade/scale elsewhere in the asset inputs; reconcile them before use.");
                }
                else
                {
                    audit.MappedCategory = rating.IcsRatingKind == "Financial strength" ? IcsRatingCategoryMapper.MapFinancialStrength(rating.Source, rating.Rating) : IcsRatingCategoryMapper.Map(rating.Source, rating.Rating, remainingMaturityYears);
                    // The ?? makes either input alone enough to raise this issue.
                    if ((rating.IcsAverageThreeYearCdr ?? rating.IcsPublishedHistoryYears) is not null) issues.Add("CDR/history inputs are present but Use CDR mapping is not selected; they are not silently substituted for a symbol mapping.");
                    if (audit.MappedCategory is null && !IsUnrated(rating.Rating)) issues.Add("No permitted Table 1 symbol/maturity mapping; enter Table 32 data for another eligible agency or an explicit sourced ICS RC.");
                }
                // Issuer rows give way to a higher-priority kind before the detailed checks;
                // issues found so far are only added to the note and do not set HasIssues.
                if (hasDetailedMetadata && rating.IcsRatingKind == "Issuer" && preferredKind != "Issuer")
                { audit.Status = "Not selected"; audit.Note = preferredKind + " assessments take precedence; issuer assessment not used. " + string.Join(" ", issues); continue; }
                if (hasDetailedMetadata)
                {
                    if (!IcsRatingKinds.All.Contains(rating.IcsRatingKind) || rating.IcsRatingKind == "Unspecified") issues.Add("Identify the rating kind for every active agency when using the detailed ICS/CDR workflow.");
                    if (!rating.IcsRatingUseConfirmed) issues.Add("L2-322–326 rating use/applicability is not confirmed.");
                    if (string.IsNullOrWhiteSpace(rating.IcsEvidenceSource)) issues.Add("Provide a dated evidence reference for the agency's published data and eligibility; a numeric CDR alone is not eligibility evidence.");
                    if (shortTerm)
                    {
                        // The maturity must lie from 0 to 1 year inclusive; NaN fails.
                        if (!double.IsFinite(remainingMaturityYears) || remainingMaturityYears < 0 || remainingMaturityYears > 1) issues.Add("Short-term assessments require remaining contractual maturity of one year or less (not credit effective maturity).");
                    }
                    if (shortTerm && rating.IcsRatingKind != "Issue-specific") issues.Add("Short-term assessments apply only to the rated issue/facility; issuer/financial-strength transfer is not permitted here.");
                    if (forReinsurance && rating.IcsRatingKind == "Issue-specific") issues.Add("Reinsurance uses financial-strength ratings if available, otherwise long-term issuer ratings (L2-4).");
                    if (!forReinsurance && rating.IcsRatingKind == "Financial strength") issues.Add("Financial-strength assessments are used only for reinsurance exposures (L2-4).");
                    // Categories 1 to 4 are treated as investment grade here.
                    if (!forReinsurance && rating.IcsRatingKind == "Issuer" && audit.MappedCategory is >= 1 and <= 4 && !rating.IcsInvestmentGradeTransferConfirmed) issues.Add("An investment-grade issuer assessment requires confirmation of seniority/currency transfer eligibility under L2-325.");
                }
                else if (forReinsurance) issues.Add("The reinsurance rating kind is not identified: identify financial strength / issuer or supply an explicit sourced ICS RC.");
                // Status is chosen by precedence: any issue, then a kind other than the preferred
                // one, then inclusion.
                if (issues.Count > 0)
                { audit.Status = "Review required"; audit.Note = string.Join(" ", issues); r.HasIssues = true; }
                else if (hasDetailedMetadata && rating.IcsRatingKind != preferredKind)
                { audit.Status = "Not selected"; audit.Note = preferredKind + " assessments take precedence; no substitution by a lower-priority rating."; }
                else
                {
                    // A row is included only when it passed every check and has a mapped category.
                    audit.IncludedInSelection = audit.MappedCategory.HasValue;
                    audit.Status = audit.IncludedInSelection ? "Included" : "Not mapped";
                    audit.Note = rating.IcsUseCdrMapping
                        ? "ICS December 2024, L2-321 / Table 32 (p.107); numeric mapping and user-evidenced eligibility accepted."
                        : hasDetailedMetadata ? "Table 1 assessment; user-evidenced scope/use accepted." : "Table 1 assessment; the detailed rating-use checks are not applied.";
                }
            }
            // Sorting puts the highest category number, the worst rating, first; ties are ordered
            // by agency name so roles are assigned the same way on every run.
            var selected = r.Assessments.Where(x => x.IncludedInSelection).OrderByDescending(x => x.MappedCategory).ThenBy(x => x.Agency, StringComparer.OrdinalIgnoreCase).ToList();
            r.Category = IcsRatingCategoryMapper.Select(selected.Select(x => x.MappedCategory!.Value));
            // Roles mirror the count rule. For included categories 3, 5 and 4, the sorted order is
            // 5, 4, 3: the 5 is the discarded worst and the 4 determines the result. With two, the
            // first determines it.
            for (var i = 0; i < selected.Count; i++)
                selected[i].SelectionRole = selected.Count switch
                {
                    2 => i == 0 ? "Determines worse-of-two RC" : "Other accepted assessment",
                    1 => "Single assessment",
                    _ => i == 0 ? "Discarded one worst RC" : i == 1 ? "Determines remaining worst RC" : "Other accepted assessment"
                };
            r.Note = selected.Count == 0
                ? "No usable automatic category; unrated factor where applicable."
                : $"{selected.Count} applicable agency assessment(s): {selected.Count switch { 2 => "use the worse RC", 1 => "use the single RC", _ => "discard one worst RC and use the worst remaining" }} (L2-324) => RC{r.Category}.";
            // Any issue on a row that reached the status step marks the whole result as partial
            // coverage.
            if (r.HasIssues) r.Note += " Rating coverage is Partial; inspect rejected/ambiguous assessments. Any amount calculated from remaining ratings is indicative.";
            return r;
        }

        /// <summary>Year-fraction remaining contractual maturity from the valuation date.</summary>
        public static double RemainingMaturity(RunModel run, AssetInput asset)
        {
            // Without a maturity date the stored MaturityYears is returned unchanged.
            if (asset.MaturityDate is null) return asset.MaturityYears;
            var start = run.ValuationDate.Date; var end = asset.MaturityDate.Value.Date;
            // Past or same-day maturities count as zero.
            if (end <= start) return 0;
            // Counts whole anniversaries and steps back one when the last one overshoots the end
            // date.
            var whole = end.Year - start.Year; if (start.AddYears(whole) > end) whole--;
            var anniversary = start.AddYears(whole);
            if (anniversary == end) return whole;
            // The fraction uses the real length of the year after the last anniversary, 365 or 366
            // days, so 100 days into a 365-day year adds 100/365. It falls back to 365 when that
            // year would pass DateTime's maximum year.
            var yearLength = start.Year + whole + 1 <= DateTime.MaxValue.Year ? (start.AddYears(whole + 1) - anniversary).TotalDays : 365;
            return whole + (end - anniversary).TotalDays / yearLength;
        }
    }

}
