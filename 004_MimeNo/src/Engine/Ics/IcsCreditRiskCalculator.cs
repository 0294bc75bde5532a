/*
 * Calculates an indicative credit-risk module from three kinds of position: physical assets,
 * derivatives and securities-financing transactions (SFTs). As it goes, it writes per-row audit
 * fields onto the result rows passed in and collects coverage issues. Calculate sends each
 * valuation asset down one route: look-through sum, full equity treatment, not applicable, L2-246
 * exemption, mortgage, tabulated factor or fixed factor. Derivative rows are then audited by
 * IcsDerivativeCreditCalculator and re-priced per counterparty bucket by
 * AlignDerivativeMaturities, and SFT rows go to IcsSftCreditCalculator. The calculated and partial
 * counters run across all three passes and set the module status, while the module amount is the
 * sum of the components added.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Indicative ICS credit-risk charge from auditable rating/maturity inputs.
/// No actual, historical or default rates are inferred from valuation NAVs.
/// </summary>
public static class IcsCreditRiskCalculator
{
    /// <summary>
    /// Mutates the supplied asset, derivative and SFT rows in place and returns the module with its
    /// components and coverage issues. Status follows the two counters: any partial count gives
    /// Partial; otherwise at least one calculated row gives Complete; otherwise NotCalculated.
    /// </summary>
    public static IcsCreditRiskCalculation Calculate(
        RunModel run,
        CalculationPackage valuation,
        IList<IcsAssetChargeResult> assetRows,
        IList<IcsDerivativeChargeResult> derivativeRows,
        IList<IcsSftChargeResult> sftRows)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(valuation);

        var result = new IcsCreditRiskCalculation();
        var components = result.Module.Components;
        // ToDictionary throws if two assets share an Id that differs only by case, because the
        // comparer treats them as equal.
        var inputById = run.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Rows with a blank AssetId are dropped before grouping, so they never classify an asset;
        // they are only counted in the partial total below.
        var classGroups = run.IcsAssetClassifications
            .Where(x => !string.IsNullOrWhiteSpace(x.AssetId))
            .GroupBy(x => x.AssetId!, StringComparer.OrdinalIgnoreCase).ToList();
        // When an asset has several classification rows, the last one wins; the ambiguity is
        // reported separately rather than resolved.
        var assetClasses = classGroups.ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        // Holds the ids with more than one classification row; such assets are still priced, using
        // the last row, but marked partial.
        var ambiguousClasses = classGroups.Where(x => x.Count() > 1).Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keys the prior asset charge rows by AssetId so credit fields can be written onto the row
        // already built for each asset; duplicate ids throw.
        var assetResults = assetRows.ToDictionary(x => x.AssetId, StringComparer.OrdinalIgnoreCase);
        // The partial count starts with orphan classification rows. Example: three rows, one with
        // a blank AssetId and one naming an id absent from run.Assets, gives partial = 2, so the
        // module can never be Complete for this run.
        int calculated = 0, partial = run.IcsAssetClassifications.Count(x => string.IsNullOrWhiteSpace(x.AssetId) || !inputById.ContainsKey(x.AssetId));
        // One summary issue covers every orphan row rather than one issue per row.
        if (partial > 0) result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", Message = "Every ICS asset-classification row must reference exactly one existing AssetId." });
        // Stores the first effective maturity seen for each class|group|RC bucket; later rows in
        // the same bucket are compared against it.
        var groupMaturities = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Worked out once for the whole run and passed to every rating resolution below.
        var conflictingMappingKeys = IcsCdrRatingMapper.ConflictingMappingKeys(run.Assets);

        // Valuation assets with no matching input or no prior charge row are skipped silently: no
        // issue, no counter change.
        foreach (var item in valuation.Assets)
        {
            if (!inputById.TryGetValue(item.Id, out var input) || !assetResults.TryGetValue(item.Id, out var row)) continue;
            // Clearing first makes Complete the starting status, so any MarkPartial below can only
            // downgrade it. It also stops values written on this row object by an earlier call
            // from carrying over.
            ResetCreditAudit(row);
            assetClasses.TryGetValue(input.Id, out var cls);
            // Set after the reset, which blanks the source.
            row.CreditInputSource = cls?.Source ?? string.Empty;
            // Ambiguity flags the row but does not stop pricing; the last classification row is
            // still used.
            if (ambiguousClasses.Contains(input.Id))
            {
                partial++;
                MarkPartial(row, "Multiple ICS asset-classification rows are ambiguous; the last row is shown indicatively.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": supply exactly one ICS asset-classification row per AssetId." });
            }
            // A classification row without Source is still applied, but the result can no longer
            // be complete.
            if (cls is not null && string.IsNullOrWhiteSpace(cls.Source))
            {
                partial++;
                MarkPartial(row, "ICS asset-classification overrides lack source provenance.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": enter the Source of its ICS asset-classification row for a complete result." });
            }
            var look = row.LookThroughCharges;
            // Any look-through charges replace the asset's own credit treatment entirely; the
            // wrapper gets no factor of its own.
            if (look.Count > 0)
            {
                row.CreditExposureClass = "Full holdings look-through"; row.CreditRatingBasis = "Underlying assessments";
                // Underlying rows with no exposure count as zero in the sum, while their charges
                // are summed as given.
                row.CreditExposure = look.Sum(x => x.CreditExposure.GetValueOrDefault());
                row.CreditCharge = look.Sum(x => x.CreditCharge);
                row.CreditFactorReference = "L1-6/L2-1: sum of owned underlying credit charges";
                row.CreditCalculationNote = "No single wrapper factor. Underlying credit exposures/factors are evaluated before NAV scaling; reference-only holdings are not charged twice. See ICS Asset Look-through.";
                // Counted as calculated even when an underlying row is incomplete; the partial
                // increment below still forces the module to Partial.
                calculated++;
                if (look.Any(x => x.CreditStatus != IcsCalculationStatus.Complete))
                {
                    partial++; MarkPartial(row, "At least one underlying credit calculation or full-holdings attestation is incomplete.");
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = row.CreditCalculationNote, Code = "FUND_CREDIT_COVERAGE", Purpose = IcsIssuePurpose.CoverageDetail, ShortMessage = "The supplied fund data does not support complete underlying credit charges." });
                }
                // The component carries the row's own status, so an incomplete underlying row
                // shows as Partial here too.
                components.Add(new IcsChargeComponentResult { Key = input.Id, Label = input.Name, Exposure = row.CreditExposure ?? 0, Amount = row.CreditCharge, Status = row.CreditCalculationStatus, Source = row.CreditInputSource, Note = row.CreditCalculationNote });
                continue;
            }
            // Assets already given full other-equity treatment count as calculated but add no
            // component; their credit charge stays at the reset value of zero.
            if (row.NoLookThroughEquityApplied)
            {
                calculated++; row.CreditExposureClass = "Not applicable"; row.CreditRatingBasis = "L2-3 full unlisted-equity treatment"; row.CreditFactorReference = "L2-3 / no separate wrapper Credit charge"; row.CreditCalculationNote = "The entire investment receives Other-equity treatment, not an unsupported zero factor. Concentration coverage is separate."; continue;
            }
            // Hybrid debt is recognised from the asset itself, the classification's segment or
            // category, or the segment already on the charge row. Any one of the four is enough.
            bool hybridEquity = IcsAssetTreatment.IsHybridDebt(input)
                || string.Equals(cls?.EquitySegment, "Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls?.EquityCategory, "Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase)
                || string.Equals(row.EquitySegment, "Hybrid debt / preference shares", StringComparison.OrdinalIgnoreCase);
            // An explicit classification class wins and is trimmed. Without one, hybrid debt
            // becomes Not applicable and everything else is inferred from the asset.
            var exposureClass = string.IsNullOrWhiteSpace(cls?.CreditExposureClass)
                ? (hybridEquity ? "Not applicable" : InferExposureClass(run, input))
                : cls.CreditExposureClass.Trim();
            // An explicit credit class on a hybrid asset is overridden rather than trusted, so
            // hybrid debt never gets both an equity and a credit charge.
            if (hybridEquity && !exposureClass.Equals("Not applicable", StringComparison.OrdinalIgnoreCase))
            {
                partial++; MarkPartial(row, "Hybrid debt/preference shares are excluded from ICS credit risk; the contradictory credit class is ignored.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": HybridDebtPreference cannot also receive a Table 22–26 credit charge.", Code = "CREDIT_HYBRID_EXCLUDED", Purpose = IcsIssuePurpose.ModelNote, ShortMessage = "Hybrid debt uses equity treatment; a second credit charge is excluded." });
                exposureClass = "Not applicable";
            }
            row.CreditExposureClass = exposureClass;
            // The mortgage input audit is captured before any selection, so it is visible even if
            // the mortgage lookup later fails.
            bool mortgage = IcsMortgageFactors.IsMortgage(exposureClass);
            if (mortgage) row.MortgageAudit = IcsMortgageFactors.InputAudit(cls);
            // Tabulated means the factor depends on rating and maturity: either a table class or a
            // mortgage class that needs a borrower factor.
            bool tabulated = IcsCreditFactors.IsTabulated(exposureClass) || IcsMortgageFactors.RequiresBorrowerFactor(exposureClass, cls);
            // The valuation's cash-flow weighted maturity is used only when all of these hold: no
            // maturity was supplied, the class is exactly "Securitisation" or "Resecuritisation"
            // (case-sensitive), the class is tabulated, and the value is finite and positive.
            // Otherwise the shared remaining maturity applies.
            bool securitisationMaturity = cls?.MaturityYears is null && tabulated &&
                (exposureClass == "Securitisation" || exposureClass == "Resecuritisation") &&
                double.IsFinite(item.EffectiveMaturity) && item.EffectiveMaturity > 0d;
            // Supplied ICS maturity is authoritative and must stay auditable even
            // when a rating route is absent (for example local Level-3 rating tags).
            var maturity = cls?.MaturityYears ?? (securitisationMaturity ? item.EffectiveMaturity : RemainingMaturity(run, input));
            if (securitisationMaturity)
                row.CreditCalculationNote = Append(row.CreditCalculationNote, $"Maturity {maturity:0.00} years: the cash-flow weighted maturity of the projected cash flows (L2-254).");
            // NaN, infinities and negative values all fail. The flag below applies only to
            // tabulated classes, because fixed factors ignore maturity.
            bool maturityValid = double.IsFinite(maturity) && maturity >= 0d;
            if (tabulated && !maturityValid)
            {
                partial++; MarkPartial(row, "ICS credit maturity must be finite and non-negative.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": invalid maturity cannot support a complete Table 22–26 factor lookup." });
            }
            // Positive infinity is kept as is and any other invalid value becomes 0. Example: a
            // supplied −2 is recorded as 0, while +∞ stays +∞ for the bucket comparison. The
            // factor lookups below still receive the raw maturity.
            double creditMaturity = double.IsPositiveInfinity(maturity) ? maturity : maturityValid ? maturity : 0d;
            // Only whole categories 1 to 7 count as a supplied override; null or out-of-range
            // values fall back to the automatic resolution.
            bool suppliedMappedRating = cls?.RatingCategory is >= 1 and <= 7;
            // Example: a supplied RatingCategory of 8 on a tabulated class marks the row partial
            // and then uses the automatically resolved category. No coverage issue is raised for
            // this case.
            if (tabulated && cls?.RatingCategory is not null && !suppliedMappedRating)
            {
                partial++; MarkPartial(row, "Explicit ICS RatingCategory must be RC1 through RC7.");
            }
            // The resolver gets its own remaining-maturity calculation, not the credit maturity
            // chosen above, plus a flag for the Reinsurance class.
            var resolution = IcsCdrRatingMapper.Resolve(input, IcsCdrRatingMapper.RemainingMaturity(run, input),
                exposureClass.Equals("Reinsurance", StringComparison.OrdinalIgnoreCase), conflictingMappingKeys);
            row.RatingResolution = resolution;
            // A valid supplied RC takes precedence; otherwise the resolver's category, which may
            // be null, is applied.
            int? category = suppliedMappedRating ? cls!.RatingCategory : resolution.Category;
            row.IcsRatingCategory = category;
            // Precedence of the explanation: In Default first, then a supplied override, then the
            // resolver's own note.
            row.RatingSelectionBasis = cls?.InDefault == true
                ? "In Default treatment takes precedence over any RC; CDR is not a current-default indicator."
                : suppliedMappedRating
                    ? $"Supplied ICS RC{category} override; automatic result {row.AutomaticRatingCategoryDisplay} is shown for reference only. Table 32 did not set the applied RC."
                    : resolution.Note;
            // Resolver issues matter only when the automatic rating actually sets the factor: a
            // tabulated class, not in default and not overridden.
            if (tabulated && cls?.InDefault != true && !suppliedMappedRating && resolution.HasIssues)
            {
                partial++; MarkPartial(row, resolution.Note);
                // Appends to the message each agency assessment whose status is "Review required",
                // in the form agency: note.
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit rating", RecordId = input.Id, Message = $"{input.Name}: {resolution.Note} {string.Join(" ", resolution.Assessments.Where(x => x.Status == "Review required").Select(x => $"{x.Agency}: {x.Note}"))}" });
            }
            // Not applicable rows get no factor, no component and no calculated count; their
            // charge stays zero from the reset.
            if (exposureClass.Equals("Not applicable", StringComparison.OrdinalIgnoreCase))
            {
                row.CreditRatingBasis = "Not applicable"; row.CreditFactorReference = "Not applicable (no credit factor selected)";
                row.CreditCalculationNote = Append(row.CreditCalculationNote, "No credit factor is applied to this classification; this is not a 0% calibration lookup.");
            }
            else if (IcsCreditFactors.IsExempt(exposureClass))
            {
                // Exemption classes ignore rating, maturity and currency, so the rating text is
                // replaced with an informational note.
                row.CreditRatingBasis = "Not rating-dependent (L2-246 exemption)";
                row.RatingSelectionBasis = "L2-246: any supplied or automatic rating is informational for Credit; the exemption does not depend on RC, maturity or currency.";
                // Failing eligibility stops the asset here with no component, so no 0% factor is
                // accepted for it.
                if (!HasCreditExemptionEligibility(input, cls, exposureClass, out string exemptionNote))
                {
                    partial++; MarkPartial(row, exemptionNote);
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": " + exemptionNote });
                    continue;
                }
                // A supplied credit exposure is preferred; otherwise the absolute base value is
                // shown. Example: a base value of −500 gives an exposure of 500.
                var exemptExposure = cls?.CreditExposureAmount ?? Math.Abs(item.BaseValue);
                if (!double.IsFinite(exemptExposure) || exemptExposure < 0d)
                {
                    partial++; MarkPartial(row, "L2-246 classification does not waive input validation: the supplied exposure (or Base audit value) must be finite and non-negative.");
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": invalid L2-246 credit exposure; no factor has been accepted." });
                    continue;
                }
                // The lookup passes no rating, zero maturity and not-in-default; an exemption
                // class with no table entry aborts the whole calculation with an exception.
                if (!IcsCreditFactors.TrySelect(exposureClass, null, 0d, false, out var factor))
                    throw new InvalidOperationException("A supported L2-246 exemption has no selection.");
                calculated++;
                // The charge is fixed at zero here regardless of the factor returned.
                row.CreditExposure = exemptExposure; row.CreditFactor = factor.Factor; row.CreditCharge = 0d;
                row.CreditFactorReference = factor.Reference; row.CreditMaturityBand = factor.MaturityBand;
                // Falls back to the shared asset class as the stated source only when the
                // classification gave none.
                if (string.IsNullOrWhiteSpace(row.CreditInputSource)) row.CreditInputSource = "Shared asset classification: " + input.AssetClass;
                row.CreditCalculationNote = Append(row.CreditCalculationNote, "Credit exempt under L2-246 (0%). " + exemptionNote + " " +
                    (cls?.CreditExposureAmount is null ? "Absolute shared Base value is shown for reference; a separate credit exposure is not required for this exemption." : "The supplied credit exposure is shown for reference.") +
                    " Other ICS risk charges and their coverage are assessed separately.");
                row.CoverageNote = Append(row.CoverageNote, "Credit exempt under L2-246 (0%).");
                components.Add(new IcsChargeComponentResult { Key = input.Id, Label = input.Name, Exposure = exemptExposure, Stress = factor.Factor, Amount = 0, Source = $"IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024); {factor.Reference}", Note = $"{exposureClass}; {row.CreditCalculationNote} Credit calculation {row.CreditCalculationStatus}. Input source: {row.CreditInputSource}." });
                continue;
            }
            else
            {
            // A missing group becomes empty, which leaves the bucket incomplete.
            string group = cls?.ConnectedCounterpartyGroup?.Trim() ?? string.Empty;
            // A complete bucket needs four things: a supplied maturity that is valid, a
            // connected-counterparty group and a source. The cls null check comes first, so
            // cls.Source is reached only when cls exists.
            bool bucketComplete = cls?.MaturityYears is not null && maturityValid && !string.IsNullOrWhiteSpace(group) && !string.IsNullOrWhiteSpace(cls.Source);
            // Only a supplied CreditExposureAmount counts; the absolute base value used below does
            // not satisfy this check.
            bool creditInputsValid = cls?.CreditExposureAmount is { } valid && double.IsFinite(valid) && valid >= 0d;
            // This marks the row partial but does not stop it; pricing continues indicatively with
            // whatever exposure and maturity are available.
            if (!creditInputsValid || (tabulated && !bucketComplete))
            {
                partial++; MarkPartial(row, tabulated ? "Complete ICS credit factors require an explicit exposure amount and L2-254 effective maturity by connected-group/RC bucket." : "A non-negative CreditExposureAmount is required; fixed factors do not require a rating or effective-maturity bucket.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = tabulated ? $"{input.Name}: shared final maturity/base value are indicative only; supply ConnectedCounterpartyGroup, effective MaturityYears and CreditExposureAmount." : $"{input.Name}: supply a sourced CreditExposureAmount for this fixed-factor case." });
            }
            // The bucket check runs only for complete buckets; incomplete ones are already flagged
            // above.
            if (tabulated && bucketComplete)
            {
                // Example key: "Corporate|GroupA|RC3", or "Corporate|GroupA|Unrated" when no
                // category resolved.
                string maturityKey = $"{exposureClass}|{group}|{(category.HasValue ? $"RC{category}" : "Unrated")}";
                // The first row in a bucket fixes its maturity. Example: the first row stores 5.0
                // and a second row with 5.5 is flagged and not stored, so a third row with 5.0
                // passes.
                if (groupMaturities.TryGetValue(maturityKey, out double priorMaturity) && Math.Abs(priorMaturity - creditMaturity) > 1e-10)
                {
                    partial++; MarkPartial(row, "Rows in the same connected-group/RC bucket must use one effective maturity.");
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": inconsistent effective maturity within " + maturityKey + "." });
                }
                else groupMaturities[maturityKey] = creditMaturity;
            }
            // Mirrors the exemption branch: supplied amount first, else the absolute base value. A
            // supplied negative or NaN amount reaches the check below and excludes the asset.
            double? exposure = cls?.CreditExposureAmount ?? Math.Abs(item.BaseValue);
            if (!double.IsFinite(exposure!.Value) || exposure < 0d)
            {
                partial++; MarkPartial(row, "ICS credit exposure must be finite and non-negative.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": invalid credit exposure is excluded from the indicative charge." });
                continue;
            }
            double exposureValue = exposure!.Value;
            // The effective maturity is recorded only for tabulated classes with a valid maturity.
            // The rating basis reads In Default, the applied RC display, or Not rating-dependent.
            row.CreditExposure = exposureValue; row.CreditEffectiveMaturityYears = tabulated && maturityValid ? maturity : null; row.CreditRatingBasis = tabulated ? cls?.InDefault == true ? "In Default" : row.RatingCategoryDisplay : "Not rating-dependent";
            IcsCreditFactorSelection selection;
            if (mortgage)
            {
                // Wrappers are detected from the fund flag or from securitisation and
                // mortgage-backed wording in the asset class; these rows stop without a charge.
                if (input.IsFund || input.AssetClass.Contains("securit", StringComparison.OrdinalIgnoreCase) || input.AssetClass.Contains("mortgage-backed", StringComparison.OrdinalIgnoreCase))
                {
                    partial++; MarkPartial(row, "Mortgage loan factors are not applied directly to a fund or securitisation wrapper; classify the instrument or provide look-through data.");
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": mortgage/wrapper classification conflict." });
                    continue;
                }
                // The mortgage lookup receives the raw maturity and the applied category; failure
                // records the reason on the mortgage audit as well as the row.
                if (!IcsMortgageFactors.TrySelect(exposureClass, cls, category, maturity, out var mortgageSelection, out var mortgageIssue))
                {
                    partial++; row.MortgageAudit.Note = mortgageIssue; MarkPartial(row, mortgageIssue);
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": " + mortgageIssue });
                    continue;
                }
                // A non-performing mortgage is flagged, though still priced, when all of these
                // hold: it is not residential, its repayment does not depend on property income,
                // and it is not a rated commercial mortgage in default.
                if (IcsMortgageFactors.IsNonPerforming(cls) && !exposureClass.Equals("Residential mortgage", StringComparison.OrdinalIgnoreCase) && cls?.MortgageRepaymentDependsOnPropertyIncome is not true &&
                    !(exposureClass.Equals("Commercial mortgage", StringComparison.OrdinalIgnoreCase) && cls?.MortgageRatedCommercial == true && cls.InDefault))
                {
                    partial++; MarkPartial(row, "The indicative 35% uses the broad wording of L2-290 outside its residential heading. This case is not the explicit property-income-dependent CM6/CM7 route or rated-commercial In Default route; confirm the scope treatment with an external calculation.");
                    result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": non-performing non-residential scope convention requires confirmation; the 35% charge is indicative, not a complete treatment." });
                }
                row.MortgageAudit = mortgageSelection.Audit;
                // Converts the mortgage result into the common selection shape, so the shared
                // reference, charge and note code below serves both routes.
                selection = new IcsCreditFactorSelection(mortgageSelection.Factor, mortgageSelection.Reference, mortgageSelection.MaturityBand);
                // Non-tabulated mortgages report their performance status in place of a rating.
                if (!tabulated) row.CreditRatingBasis = mortgageSelection.Audit.PerformanceStatus;
            }
            else if (!IcsCreditFactors.TrySelect(exposureClass, category, maturity, cls?.InDefault ?? false, out selection))
            {
                // No accepted lookup for this class and input combination; the asset gets no
                // charge.
                partial++; MarkPartial(row, "ICS credit treatment for " + exposureClass + " requires a supplied charge or more granular exposure data.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": " + exposureClass + " has no accepted Table 22–26 / L2-281 lookup with the supplied inputs." });
                continue;
            }
            // Reference and band are written before the eligibility check, so a row rejected below
            // still shows which factor was found.
            row.CreditFactorReference = selection.Reference; row.CreditMaturityBand = selection.MaturityBand;
            // The eligibility checks apply only to fixed-factor, non-mortgage classes; tabulated
            // and mortgage rows have passed their own input checks above.
            if (!tabulated && !mortgage && !HasFixedFactorEligibility(run, input, cls, exposureClass, out string eligibilityNote, out string eligibilityCode, out var eligibilityPurpose, out string eligibilityAction))
            {
                partial++; MarkPartial(row, eligibilityNote);
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": " + eligibilityNote, Code = eligibilityCode, Purpose = eligibilityPurpose, ShortMessage = eligibilityAction });
                continue;
            }
            // Example: an exposure of 1,000,000 times a factor of 0.08 gives a charge of 80,000.
            double factor = selection.Factor; double charge = exposureValue * factor;
            // Guards against overflow to infinity from a very large exposure times a factor.
            if (!double.IsFinite(charge))
            {
                partial++; MarkPartial(row, "Credit exposure times factor is non-finite; no charge has been accepted.");
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = input.Id, Message = input.Name + ": non-finite factor result." });
                continue;
            }
            calculated++;
            // A negative product is clamped to a zero charge; the factor itself is recorded
            // unchanged.
            row.CreditFactor = factor; row.CreditCharge = Math.Max(0d, charge);
            // The note text depends on the route: mortgage method details, rating and maturity for
            // tabulated classes, or a fixed-factor statement. Short-term bank rows add their
            // original maturity in months.
            row.CreditCalculationNote = Append(row.CreditCalculationNote,
                mortgage ? $"{selection.Reference}; {row.MortgageAudit.Method}; {row.MortgageAudit.CommercialCategory}. {row.MortgageAudit.Note} Mortgage source: {row.MortgageAudit.Source}. Exposure is not reduced again by the property collateral value."
                : tabulated ? $"{selection.Reference}; {row.CreditRatingBasis}; effective maturity {creditMaturity:G17} years; {selection.MaturityBand}."
                : $"{selection.Reference}; fixed factor independent of rating/effective maturity.{(exposureClass.Equals("Short-term regulated bank", StringComparison.OrdinalIgnoreCase) ? $" Original maturity {cls!.CreditOriginalMaturityMonths:G17} months; Basel bank regulation confirmed." : string.Empty)}");
            components.Add(new IcsChargeComponentResult { Key = input.Id, Label = input.Name, Exposure = exposureValue, Stress = factor, Amount = row.CreditCharge,
                Source = $"IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024); {selection.Reference}", Note = $"{exposureClass}; {row.CreditCalculationNote} Connected group {(!string.IsNullOrWhiteSpace(group) ? group : "not supplied")}; credit calculation {row.CreditCalculationStatus}. Input source: {row.CreditInputSource}." });
            }
        }

        // Derivative inputs are keyed by Id without regard to case; duplicate ids throw.
        var derivativeInputs = run.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Every row gets a fresh audit. A row whose input is missing gets an audit carrying only
        // an explanatory note.
        foreach (var row in derivativeRows)
            row.CreditAudit = derivativeInputs.TryGetValue(row.DerivativeId, out var d) ? IcsDerivativeCreditCalculator.Calculate(run, d, row.BaseValue) : new IcsDerivativeCreditAuditRow { Note = "Derivative input is missing; credit calculation unavailable." };
        // Must run after every audit exists and before the loop below, because it rewrites
        // maturities, factors, charges and statuses per bucket.
        AlignDerivativeMaturities(run, derivativeRows, derivativeInputs, assetClasses, inputById, assetResults);
        foreach (var row in derivativeRows)
        {
            // A missing charge is stored as zero on the row itself.
            var credit = row.CreditAudit; row.CreditCharge = credit.Charge ?? 0d;
            // Only available audits produce a component; an unavailable one adds nothing to the
            // module amount.
            if (credit.Available)
            {
                calculated++;
                components.Add(new IcsChargeComponentResult { Key = $"Derivative/{row.DerivativeId}", Label = row.DerivativeName, Exposure = credit.CreditEquivalentAmount ?? 0,
                    Stress = credit.Factor ?? 0, Amount = credit.Charge!.Value, Status = credit.Status, Source = credit.Source, Note = $"{credit.Method}. {credit.Note}" });
            }
            // A row is partial if its audit is incomplete or unavailable. Example: an available
            // audit marked Partial by AlignDerivativeMaturities keeps its component but is also
            // flagged.
            if (credit.Status != IcsCalculationStatus.Complete || !credit.Available)
            {
                partial++; MarkPartial(row, credit.Note);
                // When the audit carries business issues, each one has its message overwritten
                // with the derivative name and the full audit note, and these replace the generic
                // issue below.
                if (credit.BusinessIssues.Count > 0) { foreach (var x in credit.BusinessIssues) x.Message = row.DerivativeName + ": " + credit.Note; result.CoverageIssues.AddRange(credit.BusinessIssues); continue; }
                result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = row.DerivativeId, Message = row.DerivativeName + ": " + credit.Note });
            }
        }

        // Unlike asset classifications, the first SFT input with a given Id is used when ids
        // repeat.
        var sftInputs = run.SecuritiesFinancingTransactions.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in sftRows)
        {
            sftInputs.TryGetValue(row.TransactionId, out var input);
            // Only SFTs with supplied credit inputs are calculated; the calculator writes its
            // results straight onto the row.
            if (input is not null && input.IcsCredit.IsSupplied)
            {
                IcsSftCreditCalculator.Calculate(run, input, row);
                if (row.CreditAvailable)
                {
                    calculated++;
                    components.Add(new IcsChargeComponentResult { Key = "SFT/" + row.TransactionId, Label = row.TransactionName, Exposure = row.CreditNetExposure ?? 0, Stress = row.CreditFactor ?? 0, Amount = row.CreditCharge, Status = row.CreditCalculationStatus, Source = row.CreditFactorReference, Note = row.CreditNote });
                }
                // A complete, available result only gains a coverage note. Anything else is
                // flagged with the calculator's own note.
                if (row.CreditAvailable && row.CreditCalculationStatus == IcsCalculationStatus.Complete) row.CoverageNote = Append(row.CoverageNote, "Credit: calculated from the transaction's ICS credit inputs.");
                else { partial++; MarkPartial(row, row.CreditNote); result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = row.TransactionId, Message = row.TransactionName + ": " + row.CreditNote, Code = "SFT_CREDIT_INPUT", ShortMessage = "Complete the ICS credit inputs of the securities-financing transaction." }); }
                continue;
            }
            // SFTs with no input or no supplied credit data are flagged and add nothing to the
            // amount.
            partial++; MarkPartial(row, "SFT counterparty exposure, collateral and netting require a separately supplied ICS calculation.");
            result.CoverageIssues.Add(new IcsCoverageIssue { NativeScopes = ["Credit", "Market/Concentration"], Area = "Credit risk", RecordId = row.TransactionId, Message = row.TransactionName + ": SFT credit risk is not inferred from Solvency II counterparty metrics.", Code = "SFT_CREDIT_COVERAGE", Purpose = IcsIssuePurpose.CoverageDetail, ShortMessage = "Securities-financing credit risk requires a separate calculation." });
        }

        // Zero-amount exemption components are included, so they appear in the list without
        // changing the total.
        result.Module.Amount = components.Sum(x => x.Amount);
        // Example: ten complete assets and one orphan classification row give partial = 1, so the
        // status is Partial despite ten calculated rows.
        result.Module.Status = partial > 0 ? IcsCalculationStatus.Partial : calculated > 0 ? IcsCalculationStatus.Complete : IcsCalculationStatus.NotCalculated;
        result.Module.Method = "L2-246 credit exemptions; IAIS Tables 22–26 by ICS RC/effective maturity; L2-281 fixed cases; L2-282–290 mortgage methods / Tables 27–31; L2-265..272 gross derivative CEM; L2-266/L2-278(b) sold protection";
        result.Module.Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)";
        // The note text follows the status just chosen.
        result.Module.Note = result.Module.Status == IcsCalculationStatus.Complete ? "All identified rows passed the exemption and factor-input checks." : result.Module.Status == IcsCalculationStatus.Partial ? "Physical-asset and derivative charges are shown; positions that need unavailable or specialised mitigation/clearing treatment are flagged." : "No credit exposure was identified; supply an explicit zero or total to complete the module.";
        return result;
    }

    /// <summary>
    /// Re-prices available derivative audits by bucket: one effective maturity is chosen per
    /// counterparty group, exposure class, RC and default flag, and factor and charge are
    /// recomputed from it. Buckets with conflicting supplied maturities lose their charge. Matching
    /// physical-asset classifications can raise the maturity or mark conflicts, but asset rows are
    /// never written.
    /// </summary>
    private static void AlignDerivativeMaturities(
        RunModel run, IList<IcsDerivativeChargeResult> rows, Dictionary<string, DerivativeInput> inputs,
        IReadOnlyDictionary<string, IcsAssetClassificationInput> assetClasses,
        Dictionary<string, AssetInput> assets, Dictionary<string, IcsAssetChargeResult> assetResults)
    {
        // Only available audits with a known input take part; all other rows keep the calculator's
        // result untouched.
        var candidates = rows.Where(x => x.CreditAudit.Available && inputs.ContainsKey(x.DerivativeId)).Select(row =>
        {
            var input = inputs[row.DerivativeId];
            // Group allocations come only from complete, sourced concentration records for this
            // derivative that name a group; names are trimmed and de-duplicated without regard to
            // case.
            var groups = run.IcsConcentrationExposures
                .Where(x => x.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase)
                    && x.RecordId.Equals(input.Id, StringComparison.OrdinalIgnoreCase) && x.IsComplete
                    && !string.IsNullOrWhiteSpace(x.Source) && !string.IsNullOrWhiteSpace(x.ConnectedCounterpartyGroup))
                .Select(x => x.ConnectedCounterpartyGroup.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Sold protection is recognised from the audit method's text prefix (case-sensitive)
            // and is grouped by its reference entity, falling back to the derivative Id.
            bool sold = row.CreditAudit.Method.StartsWith("Sold credit protection", StringComparison.Ordinal);
            // Other derivatives use the single allocated group when exactly one exists; otherwise
            // they use the trimmed counterparty name.
            var group = sold ? (!string.IsNullOrWhiteSpace(input.ReferenceEntity) ? input.ReferenceEntity.Trim() : input.Id)
                : groups.Length == 1 ? groups[0] : input.Counterparty.Trim();
            row.CreditAudit.CounterpartyGroup = group;
            // Several allocations still leave the counterparty name as the group, but the audit is
            // downgraded to Partial.
            if (!sold && groups.Length > 1)
            {
                Flag(row, "CREDIT_GROUP_CONFLICT", "Reconcile the derivative counterparty-group allocations.");
                row.CreditAudit.Status = IcsCalculationStatus.Partial;
                row.CreditAudit.Note += " Multiple concentration group allocations: gross Credit uses the named counterparty only; reconcile connected-group scope.";
            }
            return new { row, input, group, sold };
        }).ToArray();
        // Example key: "BankA|Corporate|3|False". The default flag comes from Defaulted for sold
        // protection and from IcsCredit.InDefault otherwise, and keys are compared without regard
        // to case.
        foreach (var entry in candidates.GroupBy(
            x => x.group + "|" + x.row.CreditAudit.ExposureClass + "|" + (x.row.CreditAudit.RatingCategory?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "Unrated") + "|" + (x.sold ? x.input.Defaulted : x.input.IcsCredit.InDefault), StringComparer.OrdinalIgnoreCase).ToArray())
        {
            // The first member's group, exposure class and RC are used to find matching
            // physical-asset classifications.
            var first = entry.First();
            // L2-254 for asset-derivative groups: combine with the existing
            // physical classification in the same group/RC.  Different assets
            // remain separate debtors; this is maturity aggregation, not netting.
            var assetGroup = assetClasses.Values.Where(c =>
                (c.ConnectedCounterpartyGroup ?? "").Equals(first.group, StringComparison.OrdinalIgnoreCase) &&
                assets.ContainsKey(c.AssetId)
                && (assetResults.TryGetValue(c.AssetId, out var ar) ? (c.RatingCategory ?? ar.IcsRatingCategory) : c.RatingCategory) == first.row.CreditAudit.RatingCategory &&
                (c.CreditExposureClass ?? "").Equals(first.row.CreditAudit.ExposureClass, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Collects the distinct supplied maturities in the bucket. Values must be exactly
            // equal to count as one; there is no tolerance here.
            var known = entry.Where(x => x.input.IcsCredit.EffectiveMaturityYears.HasValue).Select(x => x.input.IcsCredit.EffectiveMaturityYears!.Value).Distinct().ToArray();
            // Two different supplied maturities void the charge of every member in the bucket
            // rather than picking one.
            if (known.Length > 1)
            {
                foreach (var member in entry) { Flag(member.row, "CREDIT_MATURITY_CONFLICT", "Use one consistent effective maturity for each counterparty and rating group."); member.row.CreditAudit.Charge = null; member.row.CreditAudit.Status = IcsCalculationStatus.Partial; member.row.CreditAudit.Note += " Credit unavailable: conflicting effective maturities in the same identified counterparty-group/RC bucket (L2-257)."; }
                continue;
            }
            // A single supplied value is used as is. With none, the largest calculator maturity in
            // the bucket is taken, which assumes every available audit has EffectiveMaturityYears
            // set.
            double maturity = known.Length == 1 ? known[0] : entry.Max(x => x.row.CreditAudit.EffectiveMaturityYears!.Value);
            // Matching assets can only raise the maturity, and only when no derivative maturity
            // was supplied. Example: derivatives at 2.0 and 4.0 with a matching asset at 6.5 give
            // 6.5.
            foreach (var asset in assetGroup)
            {
                // The asset's supplied maturity is preferred; otherwise its remaining maturity,
                // floored at zero.
                double? m = asset.MaturityYears ?? RemainingMaturity(run, assets[asset.AssetId]);
                if (double.IsFinite(m!.Value) && known.Length == 0) maturity = Math.Max(maturity, m.Value);
            }
            foreach (var member in entry)
            {
                // Every member of the bucket gets the same maturity; the note records that PFE
                // still uses each contract's own maturity.
                var audit = member.row.CreditAudit; audit.EffectiveMaturityYears = maturity;
                audit.MaturityBasis = known.Length == 1 ? "Supplied common group/RC effective maturity" : "Conservative maximum maturity for identified group/RC (gross contracts)";
                audit.Note += $" {audit.MaturityBasis}: {maturity:G17} years; CEM PFE still uses each contract's own maturity. Connected-group assignment is not inferred from counterparty names.";
                // Any matching asset without a supplied maturity, or with one more than 1e-10
                // away, downgrades the derivative to Partial. This holds even when that asset's
                // remaining maturity set the bucket value.
                if (assetGroup.Any(c => c.MaturityYears is null || Math.Abs(c.MaturityYears.Value - maturity) > 1e-10))
                {
                    Flag(member.row, "CREDIT_MATURITY_CONFLICT", "Use one consistent effective maturity for each counterparty and rating group.");
                    audit.Status = IcsCalculationStatus.Partial;
                    audit.Note += " Existing physical-asset group maturities differ: reconcile the combined asset/derivative group for a complete portfolio Credit result. Physical-asset inputs are not overwritten.";
                }
                // The factor lookup is repeated with the aligned maturity and the same default
                // flag used in the bucket key.
                if (IcsCreditFactors.TrySelect(audit.ExposureClass, audit.RatingCategory, maturity, member.sold ? member.input.Defaulted : member.input.IcsCredit.InDefault, out var factor))
                {
                    audit.Factor = factor.Factor; audit.FactorReference = factor.Reference; audit.MaturityBand = factor.MaturityBand;
                    // This replaces the calculator's own charge. Example: a credit equivalent
                    // amount of 2,000,000 times 0.015 gives 30,000.
                    audit.Charge = audit.CreditEquivalentAmount!.Value * factor.Factor;
                    // A non-finite product voids the charge rather than adding infinity to the
                    // module total.
                    if (!double.IsFinite(audit.Charge.Value)) { Flag(member.row, "CREDIT_GROUP_OVERFLOW", "Check the group exposure and factor; the credit result is not finite."); audit.Charge = null; audit.Status = IcsCalculationStatus.Partial; audit.Note += " Credit unavailable: group charge overflow."; }
                }
                else { Flag(member.row, "CREDIT_GROUP_FACTOR", "Supply valid group maturity and rating inputs for the credit factor."); audit.Charge = null; audit.Status = IcsCalculationStatus.Partial; audit.Note += " Credit unavailable: no aligned maturity factor."; }
            }
        }
    }

    /// <summary>
    /// Applies ordered first-match rules, so the position of each test decides the class. Example:
    /// a "cash deposit" label hits the deposit rule and becomes Corporate before the cash rule
    /// could make it Other.
    /// </summary>
    public static string InferExposureClass(RunModel run, AssetInput asset)
    {
        // A securitisation position is an exposure to a tranche, not to its
        // residential, corporate or other collateral pool (L2-272/L2-290).
        var securitisation = SecuritisationProfiles.Of(run, asset);
        if (securitisation is not null)
            return securitisation.IsResecuritisation ? "Resecuritisation" : "Securitisation";
        // Checked before issuer type, so infrastructure debt stays Corporate even with a public
        // issuer recorded.
        if (asset.AssetClass.Contains("infrastructure debt", StringComparison.OrdinalIgnoreCase)) return "Corporate";
        // A recorded issuer type settles the class whenever it maps to one; unmapped types fall
        // through to label matching.
        var issuerClass = ClassOfIssuerType(MimeNo.Models.IssuerTypes.PublicDebtType(asset));
        if (issuerClass is not null) return issuerClass;
        // No recorded issuer type: fall back to the name of the holding.
        if (asset.AssetClass.Contains("public sector", StringComparison.OrdinalIgnoreCase) ||
            asset.AssetClass.Contains("municipal", StringComparison.OrdinalIgnoreCase) ||
            asset.AssetClass.Contains("regional government", StringComparison.OrdinalIgnoreCase) ||
            asset.AssetClass.Contains("provincial", StringComparison.OrdinalIgnoreCase)) return "Public sector";
        // Exact sovereign labels are tested after the public-sector wording. Example: "Municipal
        // bond" returns Public sector here, never Sovereign.
        if (IsKnownSovereignAssetClass(asset.AssetClass)) return "Sovereign";
        // Labels that look like mortgage-backed securities become Securitisation even without a
        // securitisation profile, ahead of the mortgage label rule below.
        if (asset.AssetClass.Contains("mortgage-backed", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("RMBS", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("CMBS", StringComparison.OrdinalIgnoreCase)) return "Securitisation";
        // A missing subtype is treated as empty, which skips the direct-loan subtype rules.
        var loanSubtype = asset.LoanSubtype ?? string.Empty;
        if (EquityReleaseMortgageEngine.IsEquityRelease(asset)) return "Residential mortgage";
        if (IcsAssetTreatment.IsInsuranceLinkedNote(asset)) return "Corporate";
        if (IcsAssetTreatment.IsDirectOtherEquity(asset)) return "Not applicable";
        // Subtype rules apply only to direct loan mortgages with a subtype. Residential and
        // agricultural wording is tested before generic mortgage wording.
        if (asset.IsDirectLoanMortgage && !string.IsNullOrWhiteSpace(loanSubtype))
        {
            if (loanSubtype.Contains("residential mortgage", StringComparison.OrdinalIgnoreCase)) return "Residential mortgage";
            if (loanSubtype.Contains("agricultural", StringComparison.OrdinalIgnoreCase)) return "Agricultural mortgage";
            if (loanSubtype.Contains("mortgage", StringComparison.OrdinalIgnoreCase)) return "Commercial mortgage";
            // Policy loans need an exact subtype match (case-insensitive); any other direct-loan
            // subtype defaults to Corporate.
            if (loanSubtype.Equals("Policy loan", StringComparison.OrdinalIgnoreCase)) return "Policy loan";
            return "Corporate";
        }
        // Label fallback for mortgages: residential, then agricultural, otherwise commercial.
        if (asset.AssetClass.Contains("mortgage", StringComparison.OrdinalIgnoreCase))
            return asset.AssetClass.Contains("residential", StringComparison.OrdinalIgnoreCase) ? "Residential mortgage" : asset.AssetClass.Contains("agricultural", StringComparison.OrdinalIgnoreCase) ? "Agricultural mortgage" : "Commercial mortgage";
        if (asset.AssetClass.Contains("deposit", StringComparison.OrdinalIgnoreCase)) return "Corporate";
        if (asset.AssetClass.Contains("cash", StringComparison.OrdinalIgnoreCase)) return "Other";
        // Equity is not debt and must not enter Tables 22–26 as a Corporate
        // issuer credit exposure (L2-246 | Equities). Positive reported
        // exposure remains visible but carries no Credit charge without an
        // explicit credit classification.
        if (IcsAssetTreatment.IsHybridDebt(asset)) return "Not applicable";
        // Optional debt is tested after hybrid debt, so an asset meeting both tests is Not
        // applicable.
        if (IcsAssetTreatment.IsDirectOptionalDebt(asset)) return "Corporate";
        // This takes the last classification row, matching the last-row-wins rule in Calculate. A
        // row with a null AssetId never matches.
        var icsClassification = run.IcsAssetClassifications.LastOrDefault(x => string.Equals(x.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase));
        // The classification row is used here only to recognise direct private equity.
        if (IcsAssetTreatment.IsDirectPrivateEquity(asset, icsClassification)) return "Not applicable";
        // Corporate, covered bond and direct loan wording all map to Corporate.
        if (asset.AssetClass.Contains("corporate", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Contains("covered bond", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Contains("direct loan", StringComparison.OrdinalIgnoreCase)) return "Corporate";
        // Equity and property wording reaches here only after every debt-like test has failed.
        if (asset.AssetClass.Contains("equity", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase)) return "Not applicable";
        // Anything unrecognised becomes the residual Other class. Explicit Other classes are
        // checked against this result in HasFixedFactorEligibility.
        return "Other";
    }

    /// <summary>
    /// Matches exact, case-sensitive issuer-type strings; unlisted or empty types give null, which
    /// means no issuer-based class. A guaranteed agency maps to Sovereign, while a non-guaranteed
    /// agency maps to Public sector.
    /// </summary>
    private static string? ClassOfIssuerType(string issuerType) => issuerType switch
    {
        "Regional government" or "Local authority" or "Government agency, not guaranteed" => "Public sector",
        "Multilateral development bank" => "Multilateral development bank",
        "International organisation" => "Supranational organisation",
        "Government agency, guaranteed" or "Central government" or "Central bank" => "Sovereign",
        _ => null,
    };

    /// <summary>
    /// Trims and upper-cases before an exact comparison with five labels, so " us treasury "
    /// matches but "US Treasury bill" does not; null gives false.
    /// </summary>
    private static bool IsKnownSovereignAssetClass(string? assetClass)
    {
        var c = assetClass?.Trim().ToUpperInvariant();
        return c == "SOVEREIGN BOND" || c == "NOMINAL GILT" || c == "INFLATION-LINKED GILT" || c == "US TREASURY" || c == "US TIPS";
    }

    /// <summary>
    /// Checks run in order and the first one that decides wins. Wrapper and equity-like holdings
    /// are rejected, then an explicit sourced class is accepted, then a matching issuer type, then
    /// a known sovereign label; anything else is rejected. The note explains the outcome either
    /// way.
    /// </summary>
    private static bool HasCreditExemptionEligibility(AssetInput asset, IcsAssetClassificationInput? input, string exposureClass, out string note)
    {
        var label = asset.AssetClass;
        // Any single flag or label fragment rejects the asset. Example: "Sovereign bond fund"
        // fails on "fund". An equity category or segment other than None also rejects it.
        if (asset.IsFund || asset.IsSecuritisation || !string.IsNullOrWhiteSpace(asset.FundId) || !string.IsNullOrWhiteSpace(asset.SecuritisationStructureId) || asset.IsAlternativeIls || asset.IsStructuredOptionalFixedIncome || label.Contains("fund", StringComparison.OrdinalIgnoreCase) || label.Contains("CIU", StringComparison.OrdinalIgnoreCase) || label.Contains("securit", StringComparison.OrdinalIgnoreCase) || label.Contains("structured", StringComparison.OrdinalIgnoreCase) || label.Contains("mortgage-backed", StringComparison.OrdinalIgnoreCase) || label.Equals("RMBS", StringComparison.OrdinalIgnoreCase) || label.Equals("CMBS", StringComparison.OrdinalIgnoreCase) || label.Contains("alternative", StringComparison.OrdinalIgnoreCase) || label.Contains("hybrid", StringComparison.OrdinalIgnoreCase) || label.Contains("convertible", StringComparison.OrdinalIgnoreCase) || label.Contains("equity", StringComparison.OrdinalIgnoreCase) || label.Contains("preference", StringComparison.OrdinalIgnoreCase) || label.Contains("preferred", StringComparison.OrdinalIgnoreCase) || label.Contains("subordinated", StringComparison.OrdinalIgnoreCase) || label.Contains("property", StringComparison.OrdinalIgnoreCase) || ((!string.IsNullOrWhiteSpace(input?.EquityCategory) && !string.Equals(input?.EquityCategory, "None", StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(input?.EquitySegment) && !string.Equals(input?.EquitySegment, "None", StringComparison.OrdinalIgnoreCase))))
        {
            note = "L2-246 cannot exempt an entire fund/structured wrapper, equity or property holding from its issuer/reference label. Classify the actual exposure or supply look-through data; no 0% factor has been accepted.";
            return false;
        }
        // Having an explicit class means the exemption class came from the classification row, so
        // only its Source decides.
        if (input is not null && !string.IsNullOrWhiteSpace(input.CreditExposureClass))
        {
            if (string.IsNullOrWhiteSpace(input.Source))
            {
                note = "L2-246 requires a sourced exemption classification. Confirm the actual national-government, MDB or supranational credit exposure; no 0% factor has been accepted.";
                return false;
            }
            note = "Explicit sourced " + exposureClass + " classification applies to the whole reported credit exposure. Partial guarantees, government ownership and collateral alone do not establish this exemption.";
            return true;
        }
        // Accepted only when the entered issuer type maps to the same class as the exemption being
        // claimed.
        if (MimeNo.Models.IssuerTypes.IsEntered(asset))
        {
            var issuerType = MimeNo.Models.IssuerTypes.PublicDebtType(asset);
            if (issuerType is { Length: > 0 } && string.Equals(ClassOfIssuerType(issuerType), exposureClass, StringComparison.OrdinalIgnoreCase))
            {
                note = $"IssuerType '{issuerType}' on the Assets tab gives the {exposureClass} class; verify the issuer against the L2-246 list in the position master.";
                return true;
            }
        }
        // Only the Sovereign class can be supported by a known sovereign asset label.
        if (exposureClass.Equals("Sovereign", StringComparison.OrdinalIgnoreCase) && IsKnownSovereignAssetClass(label))
        {
            note = $"The asset class '{label}' identifies a national-government bond; verify issuer classification in the position master.";
            return true;
        }
        note = "Supply an explicit sourced L2-246 exposure class. No sovereign/MDB/supranational exemption is inferred from an issuer name, credit rating or currency.";
        return false;
    }

    /// <summary>
    /// Requires an explicit sourced classification with a valid exposure, then rejects commodities,
    /// look-through wrappers, a mismatched residual Other class and ineligible short-term bank
    /// deposits. The out parameters carry the issue code, purpose and short action for the caller's
    /// coverage issue.
    /// </summary>
    private static bool HasFixedFactorEligibility(
        RunModel run, AssetInput asset, IcsAssetClassificationInput? input, string exposureClass,
        out string note, out string code, out IcsIssuePurpose purpose, out string action)
    {
        // Defaults are set first, so the input failure below reports the generic code; later
        // checks overwrite only what they change.
        note = string.Empty; code = "CREDIT_FACTOR_INPUT"; purpose = IcsIssuePurpose.ActionRequired; action = "Complete the credit classification and exposure inputs.";
        // A class inferred without a classification row always fails here, so a fixed factor is
        // never applied to an inferred class.
        if (input is null || string.IsNullOrWhiteSpace(input.CreditExposureClass) || string.IsNullOrWhiteSpace(input.Source) ||
            input.CreditExposureAmount is null || !double.IsFinite(input.CreditExposureAmount.Value) || input.CreditExposureAmount.Value < 0d)
        {
            note = "L2-281 requires an explicit sourced credit classification and non-negative CreditExposureAmount; no fixed factor is inferred from a shared asset label.";
            return false;
        }
        // Commodities are rejected before the look-through test, so they report their own coverage
        // code.
        if (IcsAssetTreatment.IsPhysicalCommodity(asset))
        {
            code = "COMMODITY_CREDIT_COVERAGE"; purpose = IcsIssuePurpose.CoverageDetail; action = "Direct commodity credit treatment requires a separate assessment.";
            note = "Direct physical commodity: specific credit-exposure treatment is not established by a cash/deposit or opaque-fund label. Supply a separate calculation; credit risk is not assumed to be zero.";
            return false;
        }
        if (IcsAssetTreatment.RequiresLookThrough(asset, input))
        {
            code = "FUND_CREDIT_COVERAGE"; purpose = IcsIssuePurpose.CoverageDetail; action = "The supplied fund data does not support complete underlying credit charges.";
            note = "An opaque fund/structured wrapper cannot receive an L2-281 fixed factor; its underlying credit treatment requires look-through or a supplied calculation.";
            return false;
        }
        // An explicit Other is accepted only when inference also gives Other. Example: Other on a
        // "Corporate bond" infers Corporate and is rejected.
        if (exposureClass.Equals("Other", StringComparison.OrdinalIgnoreCase) && !InferExposureClass(run, asset).Equals("Other", StringComparison.OrdinalIgnoreCase))
        {
            code = "CREDIT_CLASS_CONFLICT"; action = "Correct the credit classification; 'Other' does not match these holdings.";
            note = "The explicit residual Other class conflicts with an identifiable dedicated exposure class; the 8% factor cannot replace bank-deposit, mortgage, sovereign, equity or Tables 22-26 treatment.";
            return false;
        }
        // Original maturity must be confirmed and lie in [0, 3) months: 2.9 passes, while 3 or a
        // missing value fails.
        if (exposureClass.Equals("Short-term regulated bank", StringComparison.OrdinalIgnoreCase) &&
            (!input.CreditBankRegulationConfirmed || input.CreditOriginalMaturityMonths is null || !double.IsFinite(input.CreditOriginalMaturityMonths.Value) || input.CreditOriginalMaturityMonths.Value < 0d || input.CreditOriginalMaturityMonths.Value >= 3d))
        {
            note = "L2-250/L2-281: the 0.4% bank factor requires CreditBankRegulationConfirmed=TRUE and CreditOriginalMaturityMonths from 0 (demand deposit) to strictly less than 3. Remaining/effective maturity is not a substitute. Other bank debt belongs in Corporate.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Leaves CoverageStatus and CoverageNote untouched, so MarkPartial keeps appending to any
    /// coverage note the row already carries.
    /// </summary>
    private static void ResetCreditAudit(IcsAssetChargeResult row)
    {
        row.CreditCharge = 0d; row.MortgageAudit = new IcsMortgageAuditRow(); row.CreditExposure = null; row.CreditFactor = null; row.CreditEffectiveMaturityYears = null; row.CreditMaturityBand = string.Empty; row.CreditRatingBasis = string.Empty; row.CreditFactorReference = string.Empty;
        row.CreditInputSource = string.Empty;
        row.CreditCalculationStatus = IcsCalculationStatus.Complete; row.CreditCalculationNote = string.Empty;
    }

    /// <summary>
    /// Uses actual days over 365.25 when a maturity date exists: 730.5 days gives 2.0 years, and a
    /// date already past gives 0. Without a date, the stored years are floored at zero.
    /// </summary>
    private static double RemainingMaturity(RunModel run, AssetInput asset) => asset.MaturityDate.HasValue
        ? Math.Max(0d, (asset.MaturityDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25)
        : Math.Max(0d, asset.MaturityYears);

    /// <summary>
    /// Downgrades both the credit result and the row's overall coverage, appending the same note to
    /// each.
    /// </summary>
    private static void MarkPartial(IcsAssetChargeResult row, string note)
    {
        row.CreditCalculationStatus = IcsCalculationStatus.Partial;
        row.CreditCalculationNote = Append(row.CreditCalculationNote, note);
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    /// <summary>
    /// Touches only coverage fields; the derivative credit audit's status is set separately by the
    /// caller.
    /// </summary>
    private static void MarkPartial(IcsDerivativeChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    private static void MarkPartial(IcsSftChargeResult row, string note)
    {
        row.CoverageStatus = IcsCalculationStatus.Partial;
        row.CoverageNote = Append(row.CoverageNote, note);
    }

    /// <summary>
    /// A blank or whitespace-only current value is replaced rather than joined, so notes never
    /// start with a stray space.
    /// </summary>
    private static string Append(string current, string note)
    {
        return string.IsNullOrWhiteSpace(current) ? note : current + " " + note;
    }

    /// <summary>
    /// The issue is created without a Message; Calculate fills it with the derivative name and
    /// audit note when it adds the issue to the result.
    /// </summary>
    private static void Flag(IcsDerivativeChargeResult row, string code, string action) => row.CreditAudit.BusinessIssues.Add(new IcsCoverageIssue
    {
        Area = "Credit risk", RecordId = row.DerivativeId, NativeScopes = ["Credit", "Market/Concentration"], Code = code, ShortMessage = action
    });
}
