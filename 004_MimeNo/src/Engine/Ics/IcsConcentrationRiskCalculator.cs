/*
 * Computes an ICS concentration-risk charge from asset, derivative and SFT charge results.
 * Exposure lines are gathered in two passes. The first pass takes asset rows, either directly or
 * through full-holdings fund look-through. The second takes the run's supplied
 * concentration-exposure rows. Non-real-estate lines are then grouped by connected counterparty
 * group, and real-estate lines by property group. A threshold T selects the counterparty groups
 * charged on their excess, weighted by their equity and credit charges relative to portfolio
 * pre-diversification totals; property groups are charged on exposure above a share of total net
 * investment assets. Charges are written back onto the caller's rows in proportion to exposure,
 * and one completeness flag plus coverage issues record every gap.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>ICS Level 2 concentration risk (L2-238..L2-244).</summary>
public static class IcsConcentrationRiskCalculator
{
    /// <summary>
    /// Scales both the excess-weighted term and T in the non-real-estate amount, and is also the
    /// factor on the T share spread across above-threshold groups.
    /// </summary>
    public const double GranularityFactor = 0.71656;
    /// <summary>
    /// The d weight on equity charges: the portfolio denominator and each group's index both use
    /// 0.95 × K^eq + K^cr.
    /// </summary>
    public const double EquityWeight = 0.95;
    /// <summary>
    /// Non-K-ICS property factor applied to each property group's exposure above the property
    /// threshold.
    /// </summary>
    public const double PropertyExcessFactor = 0.25;
    /// <summary>
    /// Non-K-ICS property threshold as a share of total net investment assets; 1,000,000 of
    /// investments gives a 30,000 threshold.
    /// </summary>
    public const double PropertyThresholdRate = 0.03;

    /// <summary>
    /// run and valuation must be non-null. The three row lists have their concentration fields
    /// reset and then accumulated, so the caller's rows are changed in place.
    /// additionalCreditBeforeDiversification is checked only when positive non-real-estate
    /// exposures exist; if it is negative or not finite, ArgumentOutOfRangeException is thrown
    /// after many rows have already been modified.
    /// </summary>
    public static IcsConcentrationRiskCalculation Calculate(RunModel run, CalculationPackage valuation, IList<IcsAssetChargeResult> assetRows, IList<IcsDerivativeChargeResult> derivativeRows, IList<IcsSftChargeResult> sftRows, double additionalCreditBeforeDiversification = 0)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(valuation);
        var result = new IcsConcentrationRiskCalculation();
        // Cleared by each gap found; combined with settings completeness at the end to choose
        // Complete or Partial.
        var complete = true;
        var settingsRows = run.IcsConcentrationSettings.ToList();
        // Settings are used only when exactly one row exists; otherwise settings is null and later
        // reads fall back to portfolio-derived or indicative values.
        var settings = settingsRows.Count == 1 ? settingsRows[0] : null;
        if (settingsRows.Count != 1 || settings == null || !settings.IsComplete || string.IsNullOrWhiteSpace(settings.Source))
        {
            complete = false;
            // An empty record id marks a portfolio-level issue; the wording differs between having
            // no settings row and having the wrong count or an incomplete row.
            Issue(result, string.Empty, settingsRows.Count == 0
                ? "One complete, sourced ICS concentration-settings row is required. T is needed when non-real-estate exposures exist; total net investment assets is needed when real-estate exposures exist."
                : "ICS concentration settings must contain exactly one complete sourced row.", "", "", IcsIssuePurpose.ActionRequired);
        }
        // ToDictionary throws if two assets share an id under case-insensitive comparison.
        var assetById = run.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // When several classifications share an AssetId, the last one in input order is kept; rows
        // without an AssetId are dropped.
        var classifications = run.IcsAssetClassifications.Where(x => !string.IsNullOrWhiteSpace(x.AssetId)).GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        var exposures = new List<ExposureLine>();
        // Wrappers whose own equity and credit charges are left out of the calculated K totals
        // because their underlying rows stand in for them.
        var lookThroughWrapperIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Funds concentrated through full holdings; supplied look-through rows for these ids are
        // skipped both as exposures and in the K totals.
        var nativeFundIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Funds whose charge fell back to no-look-through equity; their supplied look-through rows
        // stay out of the K totals so the wrapper's own charge is not counted twice.
        var fallbackFundIds = assetRows.Where(x => x.NoLookThroughEquityApplied).Select(x => x.AssetId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Trimmed RecordIds of wrappers that have at least one complete, sourced Fund / structured
        // look-through row.
        var asupplied = run.IcsConcentrationExposures.Where(x => x.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase) && x.IsComplete && !string.IsNullOrWhiteSpace(x.Source) && !string.IsNullOrWhiteSpace(x.RecordId)).Select(x => x.RecordId.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rows without a matching run asset are skipped before the reset below and so keep their
        // previous concentration values.
        foreach (var assetResult in assetRows)
        {
            if (!assetById.TryGetValue(assetResult.AssetId, out var asset)) continue;
            classifications.TryGetValue(assetResult.AssetId, out var cls);
            // Each matched row starts as Complete with zero charge and exposures; MarkPartial may
            // downgrade it, and the allocators add charge later.
            assetResult.ConcentrationCalculationStatus = IcsCalculationStatus.Complete;
            assetResult.ConcentrationCharge = 0;
            assetResult.ConcentrationNetExposure = 0;
            assetResult.ConcentrationGroupExposure = 0;
            // National governments and flow-through-excluded assets get a descriptive group label
            // but no exposure line.
            var isSovereign = assetResult.CreditExposureClass.Equals("Sovereign", StringComparison.OrdinalIgnoreCase);
            if (isSovereign || cls?.ConcentrationFlowThroughExcluded == true) { assetResult.ConcentrationConnectedGroup = isSovereign ? "National government — excluded" : "Flow-through — excluded"; continue; }
            // Physical commodities never form a line; they only mark the row and the result
            // partial.
            if (IcsAssetTreatment.IsPhysicalCommodity(asset)) { complete = false; MarkPartial(assetResult, "Direct physical commodity: custody/counterparty concentration scope is not assessed. No wrapper-manager exposure is assumed."); Issue(result, assetResult.AssetId, "Establish the actual ownership/custody/counterparty exposure and its applicable ICS treatment.", "COMMODITY_CONCENTRATION_COVERAGE", "Commodity custody and counterparty treatment require a separate assessment.", IcsIssuePurpose.CoverageDetail); continue; }
            // Full-holdings path: requires calculated look-through charges and a classification
            // confirming gross fund concentration. Each underlying becomes its own line, and no
            // wrapper exposure is added.
            if (assetResult.LookThroughCharges.Count > 0 && cls?.FundGrossConcentrationConfirmed == true)
            {
                nativeFundIds.Add(assetResult.AssetId);
                assetResult.ConcentrationConnectedGroup = "Full holdings — underlying groups";
                foreach (var charge in assetResult.LookThroughCharges)
                {
                    // Cleared so the allocators can accumulate into it.
                    charge.ConcentrationAllocation = 0;
                    // National-government and non-positive underlyings add neither net exposure
                    // nor a line.
                    if (charge.IsNationalGovernment || charge.Exposure <= 0) continue;
                    assetResult.ConcentrationNetExposure += charge.Exposure;
                    // An incomplete underlying is still added as a line below; only the row and
                    // the result are downgraded.
                    if (charge.ConcentrationStatus != IcsCalculationStatus.Complete) { complete = false; MarkPartial(assetResult, "Full-holdings concentration evidence/underlying capital is incomplete: " + charge.UnderlyingAssetId); Issue(result, assetResult.AssetId, charge.Note, purpose: IcsIssuePurpose.ActionRequired); }
                    // A missing group identifier drops the line. Real-estate underlyings need
                    // PropertyGroup, and the others need ConnectedGroup. The exposure already
                    // added to the wrapper's net exposure is kept.
                    if (charge.Exposure > 0 && (charge.IsRealEstate ? string.IsNullOrWhiteSpace(charge.PropertyGroup) : string.IsNullOrWhiteSpace(charge.ConnectedGroup))) { complete = false; MarkPartial(assetResult, "An underlying property/counterparty group is missing."); continue; }
                    // The line carries the underlying's own K as explicit charges and routes its
                    // allocation to both the wrapper row and the look-through row; AssetRow stays
                    // null, so the wrapper's K is not read again when groups are summed.
                    exposures.Add(new ExposureLine { RecordType = "Fund look-through", RecordId = $"{assetResult.AssetId}/{charge.UnderlyingAssetId}", Name = charge.UnderlyingName, Group = charge.ConnectedGroup, PropertyGroup = charge.PropertyGroup, Exposure = charge.Exposure, ExplicitEquityCharge = charge.EquityCharge, ExplicitCreditCharge = charge.CreditCharge, IsRealEstate = charge.IsRealEstate, AllocationAssetRow = assetResult, LookThroughRow = charge, Source = charge.Source, Note = charge.Note });
                }
                assetResult.CoverageNote = Join(assetResult.CoverageNote, "Concentration uses the same owned full holdings and calculated underlying K inputs once; no wrapper/manager exposure is added.");
                continue;
            }
            // Look-through is required but full holdings are not confirmed, so the wrapper itself
            // never becomes an exposure line.
            if (IcsAssetTreatment.RequiresLookThrough(asset, cls))
            {
                // Rows that applied no-look-through equity keep their own charges in the K totals;
                // other wrappers are removed from them.
                if (!assetResult.NoLookThroughEquityApplied) lookThroughWrapperIds.Add(assetResult.AssetId);
                // Supplied non-government, non-real-estate rows must match the wrapper's
                // calculated K within the larger of 0.01 and 1e-6 relative; for wrapper equity K
                // of 50,000 the tolerance is 0.05. The supplied rows become lines in the second
                // loop.
                if (asupplied.Contains(assetResult.AssetId)) { assetResult.ConcentrationConnectedGroup = "Look-through — supplied"; assetResult.ConcentrationNetExposure = 0; if (assetResult.LookThroughCharges.Count > 0 || assetResult.NoLookThroughEquityApplied) { var amounts = run.IcsConcentrationExposures.Where(x => x.RecordId.Equals(assetResult.AssetId, StringComparison.OrdinalIgnoreCase) && x.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase) && x.IsComplete && !x.IsNationalGovernment && !x.IsRealEstate).ToArray(); if (Math.Abs(amounts.Sum(x => x.EquityChargeBeforeDiversification) - assetResult.EquityCharge) > Math.Max(0.01, assetResult.EquityCharge * 1e-6) || Math.Abs(amounts.Sum(x => x.CreditChargeBeforeDiversification) - assetResult.CreditCharge) > Math.Max(0.01, assetResult.CreditCharge * 1e-6)) { complete = false; MarkPartial(assetResult, "Supplied concentration-only underlying K amounts do not reconcile to the calculated full-holdings / L2-3 equity treatment; refresh the schedule. No capital input may be counted twice."); } } assetResult.CoverageNote = Join(assetResult.CoverageNote, "L2-241(c) concentration is represented by the Fund / structured look-through rows rather than the wrapper."); }
                else { complete = false; MarkPartial(assetResult, "L2-241(c) requires look-through for funds and structured products. Supply complete, sourced underlying concentration exposures in ICSConcentrationExposures instead of concentrating the wrapper."); Issue(result, assetResult.AssetId, $"{assetResult.AssetName}: wrapper exposure is excluded from the concentration grouping until Fund / structured look-through rows with this AssetId are supplied.", purpose: IcsIssuePurpose.ActionRequired); }
                continue;
            }
            // Real estate is detected by a positive classified real-estate exposure, a positive
            // real-estate charge, or "property" or "real estate" in the asset class.
            var isRealEstate = cls?.RealEstateExposure > 0 || assetResult.RealEstateCharge > 1e-12 || asset.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Contains("real estate", StringComparison.OrdinalIgnoreCase);
            // A finite, non-negative ConcentrationExposureAmount is used as given. Otherwise the
            // value is |BaseValue| minus a finite liability offset (offset floored at 0), with the
            // result floored at 0. Base −800 with offset 300 gives 500; with offset 1,000 it gives
            // 0.
            var netExposure = cls?.ConcentrationExposureAmount is { } explicitExposure && double.IsFinite(explicitExposure) && explicitExposure >= 0 ? explicitExposure : Math.Max(0, Math.Abs(assetResult.BaseValue) - Math.Max(0, cls?.ConcentrationLiabilityOffset is { } offset && double.IsFinite(offset) ? offset : 0));
            // The fallback value is still used, but the result becomes indicative.
            if (cls?.ConcentrationExposureAmount is null || !double.IsFinite(cls.ConcentrationExposureAmount.Value) || cls.ConcentrationExposureAmount.Value < 0) { complete = false; MarkPartial(assetResult, "ICS concentration net exposure is indicative from MAV/base value. Supply ConcentrationExposureAmount after L2-241/L2-242 netting/substitution/haircut for a complete result."); Issue(result, assetResult.AssetId, $"{assetResult.AssetName}: a ConcentrationExposureAmount is required for complete L2-241/L2-242 net exposure."); }
            if (cls is null || string.IsNullOrWhiteSpace(cls.Source)) { complete = false; MarkPartial(assetResult, "ICS concentration classification/exposure requires source provenance."); }
            if (isRealEstate)
            {
                var property = cls?.ConcentrationPropertyGroup?.Trim() ?? string.Empty;
                assetResult.ConcentrationPropertyGroup = property; assetResult.ConcentrationNetExposure = netExposure;
                // A positive exposure without a property group is dropped. A zero exposure is
                // still added, but grouping later ignores non-positive lines.
                if (netExposure > 0 && string.IsNullOrWhiteSpace(property)) { complete = false; MarkPartial(assetResult, "Real-estate concentration requires a single-property / <=250m property-group identifier."); Issue(result, assetResult.AssetId, $"{assetResult.AssetName}: ConcentrationPropertyGroup is required by L2-243."); }
                else exposures.Add(new ExposureLine { RecordType = "Asset", RecordId = assetResult.AssetId, Name = assetResult.AssetName, PropertyGroup = property, Exposure = netExposure, AssetRow = assetResult, Source = cls?.Source ?? string.Empty, Note = cls?.Note ?? string.Empty, IsRealEstate = true });
                continue;
            }
            // The line is still added; a partial credit charge only downgrades completeness,
            // because the group's K_i^cr is read from this row.
            if (netExposure > 0 && assetResult.CreditCalculationStatus == IcsCalculationStatus.Partial)
            {
                complete = false;
                MarkPartial(assetResult, "The calculated K_i^cr input is partial; an uncalculated or indicative asset credit charge cannot give a complete concentration result.");
                Issue(result, assetResult.AssetId, $"{assetResult.AssetName}: complete the asset credit factor/exposure calculation for its L2-238 K_i^cr contribution.");
            }
            // L2-239 treats a counterparty's exposures as a single group: the
            // concentration group is the connected group, not the BCBS
            // counterparty alone. Without a supplied ConnectedCounterpartyGroup
            // the asset's IssuerGroup (a modelled issuer group) is used.
            var connectedGroup = cls?.ConnectedCounterpartyGroup?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(connectedGroup)) connectedGroup = asset.IssuerGroup?.Trim() ?? string.Empty;
            assetResult.ConcentrationConnectedGroup = connectedGroup;
            assetResult.ConcentrationNetExposure = netExposure;
            // A positive exposure without any group is dropped; a zero exposure with an empty
            // group is added but later filtered out by the positive-exposure checks.
            if (netExposure > 0 && string.IsNullOrWhiteSpace(connectedGroup)) { complete = false; MarkPartial(assetResult, "A connected-counterparty group is required; neither the ICS override nor Asset.IssuerGroup is populated, and the app does not invent independent single names."); Issue(result, assetResult.AssetId, $"{assetResult.AssetName}: supply the BCBS connected-counterparty group required by L2-239 (ICS override, or the asset IssuerGroup when that already represents the connected group)."); continue; }
            exposures.Add(new ExposureLine { RecordType = "Asset", RecordId = assetResult.AssetId, Name = assetResult.AssetName, Group = connectedGroup, Exposure = netExposure, AssetRow = assetResult, Source = cls?.Source ?? string.Empty, Note = cls?.Note ?? string.Empty });
        }
        // Both lookups throw on duplicate ids under case-insensitive comparison.
        var derivativeById = derivativeRows.ToDictionary(x => x.DerivativeId, StringComparer.OrdinalIgnoreCase);
        var sftById = sftRows.ToDictionary(x => x.TransactionId, StringComparer.OrdinalIgnoreCase);
        // Charges restart at zero because allocation below only adds to them.
        foreach (var dr in derivativeRows) dr.ConcentrationCharge = 0;
        foreach (var sr in sftRows) sr.ConcentrationCharge = 0;
        // Ids covered by a supplied row, including failed UseNativeCredit attempts; derivatives
        // and SFTs not in these sets are flagged after the loop.
        var seenDerivativeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSftIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var supplied in run.IcsConcentrationExposures)
        {
            // cx is the row actually processed; with UseNativeCredit it is replaced by a copy
            // built from the calculated credit results.
            var cx = supplied;
            if (supplied.UseNativeCredit)
            {
                var isDerivativeUnit = supplied.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase);
                var isSftUnit = supplied.ExposureType.Equals("SFT", StringComparison.OrdinalIgnoreCase);
                double? unitCreditExposure = null;
                double? unitCreditCharge = null;
                var unitCreditComplete = false;
                // A missing credit-equivalent amount counts as 0; the charge may still be null,
                // which is rejected below.
                if (isDerivativeUnit && derivativeById.TryGetValue(supplied.RecordId ?? string.Empty, out var creditDerivative) && creditDerivative.CreditAudit.Available) { unitCreditExposure = creditDerivative.CreditAudit.CreditEquivalentAmount ?? 0; unitCreditCharge = creditDerivative.CreditAudit.Charge; unitCreditComplete = creditDerivative.CreditAudit.Status == IcsCalculationStatus.Complete; }
                else if (isSftUnit && sftById.TryGetValue(supplied.RecordId ?? string.Empty, out var creditSft) && creditSft.CreditAvailable) { unitCreditExposure = creditSft.CreditNetExposure ?? 0; unitCreditCharge = creditSft.CreditCharge; unitCreditComplete = creditSft.CreditCalculationStatus == IcsCalculationStatus.Complete; }
                // Without a finite calculated exposure and charge the row is dropped, but its id
                // is still marked as seen, so it does not also raise a missing-row issue.
                if (!unitCreditExposure.HasValue || !unitCreditCharge.HasValue || !double.IsFinite(unitCreditExposure.Value) || !double.IsFinite(unitCreditCharge.Value)) { complete = false; Issue(result, supplied.RecordId ?? string.Empty, isDerivativeUnit || isSftUnit ? $"{supplied.Name}: UseNativeCredit needs the calculated ICS credit charge of {supplied.RecordId}, which is not available." : $"{supplied.Name}: UseNativeCredit applies to Derivative and SFT rows only.", "", "", IcsIssuePurpose.ActionRequired); if (isDerivativeUnit) seenDerivativeIds.Add(supplied.RecordId ?? string.Empty); if (isSftUnit) seenSftIds.Add(supplied.RecordId ?? string.Empty); continue; }
                // A partial calculated charge is still used; only completeness is lost.
                if (!unitCreditComplete) { complete = false; Issue(result, supplied.RecordId ?? string.Empty, $"{supplied.Name}: the calculated ICS credit charge of {supplied.RecordId} is partial (see its credit coverage note); it is used, and the concentration result stays partial.", "CONCENTRATION_NATIVE_CREDIT_PARTIAL", "A calculated credit charge used for concentration is partial.", IcsIssuePurpose.CoverageDetail); }
                // Calculated values are floored at 0 and equity K is forced to 0; flags, groups,
                // source and completeness are copied from the supplied row.
                cx = new IcsConcentrationExposureInput { ExposureType = supplied.ExposureType, RecordId = supplied.RecordId ?? string.Empty, Name = supplied.Name, ConnectedCounterpartyGroup = supplied.ConnectedCounterpartyGroup, PropertyGroup = supplied.PropertyGroup, NetExposureAmount = Math.Max(0, unitCreditExposure.Value), EquityChargeBeforeDiversification = 0, CreditChargeBeforeDiversification = Math.Max(0, unitCreditCharge.Value), IsRealEstate = supplied.IsRealEstate, IsNationalGovernment = supplied.IsNationalGovernment, IsCentralCounterparty = supplied.IsCentralCounterparty, IsPolicyholderFlowThroughExcluded = supplied.IsPolicyholderFlowThroughExcluded, UseNativeCredit = true, IsComplete = supplied.IsComplete, Source = supplied.Source, Note = supplied.Note };
            }
            // Rows replaced by the full-holdings treatment raise only an informational note and do
            // not affect completeness.
            if (nativeFundIds.Contains(cx.RecordId ?? string.Empty) && cx.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase)) { result.CoverageIssues.Add(new IcsCoverageIssue { Severity = "Info", Area = "Concentration risk", RecordId = cx.RecordId ?? string.Empty, Message = "The full-holdings / gross-MAV treatment selected for this fund replaces this concentration-only schedule. The row is not added again; remove it from the inputs." }); continue; }
            // A look-through row for an asset held directly is excluded so the same exposure is
            // not counted twice.
            if (cx.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase) && assetById.TryGetValue(cx.RecordId ?? string.Empty, out var selectedAsset) && IcsAssetTreatment.IsIdentifiedDirect(selectedAsset, classifications.GetValueOrDefault(cx.RecordId ?? string.Empty))) { complete = false; var wrapper = assetRows.FirstOrDefault(a => a.AssetId.Equals(cx.RecordId, StringComparison.OrdinalIgnoreCase)); if (wrapper is not null) MarkPartial(wrapper, "A direct economic holding still has a wrapper look-through concentration schedule; remove or reconcile it."); Issue(result, cx.RecordId ?? string.Empty, "A wrapper look-through row conflicts with a direct economic holding; it is excluded to avoid duplicate exposures.", "CONCENTRATION_DUPLICATE_EXCLUDED", "Duplicate wrapper exposure is excluded; the direct holding is used once.", IcsIssuePurpose.ModelNote); continue; }
            // Types are matched case-insensitively against the allowed list.
            if (!IcsConcentrationExposureTypes.All.Contains(cx.ExposureType, StringComparer.OrdinalIgnoreCase)) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: unsupported concentration ExposureType '{cx.ExposureType}'.", purpose: IcsIssuePurpose.ActionRequired); continue; }
            // Any invalid value rejects the whole row rather than clamping it.
            if (!cx.IsComplete || string.IsNullOrWhiteSpace(cx.Source) || !double.IsFinite(cx.NetExposureAmount) || cx.NetExposureAmount < 0 || !double.IsFinite(cx.EquityChargeBeforeDiversification) || cx.EquityChargeBeforeDiversification < 0 || !double.IsFinite(cx.CreditChargeBeforeDiversification) || cx.CreditChargeBeforeDiversification < 0) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: concentration exposure row must be complete, sourced and contain finite non-negative exposure/charge values.", purpose: IcsIssuePurpose.ActionRequired); continue; }
            // Both lookups run for every type, and d or s is attached to the line whenever
            // RecordId matches.
            derivativeById.TryGetValue(cx.RecordId ?? string.Empty, out var d); sftById.TryGetValue(cx.RecordId ?? string.Empty, out var s);
            // Look-through rows must name an existing wrapper asset.
            if (cx.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(cx.RecordId) || !assetById.ContainsKey(cx.RecordId))) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: Fund / structured look-through RecordId must match the wrapper AssetId.", purpose: IcsIssuePurpose.ActionRequired); continue; }
            if (cx.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase))
            {
                // This case is not skipped: the row can still become an exposure line, with no
                // derivative attached.
                if (d is null) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: derivative concentration RecordId does not match an existing derivative.", purpose: IcsIssuePurpose.ActionRequired); }
                else
                {
                    // Marked seen before the exclusion flags are checked, so a CCP or government
                    // row still counts as covering the derivative.
                    seenDerivativeIds.Add(cx.RecordId ?? string.Empty);
                    var creditAudit = d.CreditAudit;
                    // Absolute tolerance of 0.01 on exposure and credit charge; excluded rows are
                    // not reconciled because they add no exposure.
                    if (creditAudit.Available && !cx.IsCentralCounterparty && !cx.IsNationalGovernment && !cx.IsPolicyholderFlowThroughExcluded && (Math.Abs(cx.NetExposureAmount - (creditAudit.CreditEquivalentAmount ?? 0)) > 0.01 || Math.Abs(cx.CreditChargeBeforeDiversification - (creditAudit.Charge ?? 0)) > 0.01))
                    {
                        // Only the derivative row's coverage is marked; the supplied values are
                        // kept.
                        complete = false; MarkPartial(d, "Concentration exposure/credit inputs differ from the calculated gross derivative Credit. Reconcile the connected-group/mitigation allocation and the full K^cr total; supplied concentration inputs are not overwritten.");
                        Issue(result, cx.RecordId ?? string.Empty, "Concentration exposure/credit inputs differ from the calculated gross derivative Credit. Reconcile the connected-group/mitigation allocation and the full K^cr total; supplied concentration inputs are not overwritten.", "CONCENTRATION_RECONCILIATION", "Reconcile concentration exposures and credit totals with the credit calculation.", IcsIssuePurpose.ActionRequired);
                    }
                }
            }
            if (cx.ExposureType.Equals("SFT", StringComparison.OrdinalIgnoreCase))
            {
                // As with derivatives, an unmatched SFT row is not skipped here.
                if (s is null) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: SFT concentration RecordId does not match an existing securities-financing transaction.", purpose: IcsIssuePurpose.ActionRequired); }
                else
                {
                    seenSftIds.Add(cx.RecordId ?? string.Empty);
                    // Same 0.01 reconciliation against the SFT's calculated net exposure and
                    // credit charge.
                    if (s.CreditAvailable && !cx.IsCentralCounterparty && !cx.IsNationalGovernment && !cx.IsPolicyholderFlowThroughExcluded && (Math.Abs(cx.NetExposureAmount - (s.CreditNetExposure ?? 0)) > 0.01 || Math.Abs(cx.CreditChargeBeforeDiversification - s.CreditCharge) > 0.01))
                    {
                        complete = false; MarkPartial(s, "Concentration exposure/credit inputs differ from the ICS credit calculation of the securities-financing transaction. Reconcile the connected-group allocation and the full K^cr total; supplied concentration inputs have not been overwritten.");
                        Issue(result, cx.RecordId ?? string.Empty, "Concentration exposure/credit inputs differ from the ICS credit calculation of the securities-financing transaction. Reconcile the connected-group allocation and the full K^cr total; supplied concentration inputs have not been overwritten.", "CONCENTRATION_RECONCILIATION", "Reconcile concentration exposures and credit totals with the credit calculation.", IcsIssuePurpose.ActionRequired);
                    }
                }
            }
            // Excluded rows stop here, after reconciliation and seen-marking.
            if (cx.IsNationalGovernment || cx.IsCentralCounterparty || cx.IsPolicyholderFlowThroughExcluded) continue;
            // The Indirect property type is treated as real estate even without the flag.
            var isRealEstate = cx.IsRealEstate || cx.ExposureType.Equals("Indirect property", StringComparison.OrdinalIgnoreCase);
            // Real-estate rows need PropertyGroup, other rows need ConnectedCounterpartyGroup;
            // zero-exposure rows pass either check.
            if (isRealEstate && cx.NetExposureAmount > 0 && string.IsNullOrWhiteSpace(cx.PropertyGroup)) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: real-estate concentration exposure requires PropertyGroup (single property or <=250m cluster). ", purpose: IcsIssuePurpose.ActionRequired); continue; }
            if (!isRealEstate && cx.NetExposureAmount > 0 && string.IsNullOrWhiteSpace(cx.ConnectedCounterpartyGroup)) { complete = false; Issue(result, cx.RecordId ?? string.Empty, $"{cx.Name}: non-real-estate concentration exposure requires ConnectedCounterpartyGroup.", purpose: IcsIssuePurpose.ActionRequired); continue; }
            // Group keys are trimmed here; grouping below compares them case-insensitively.
            exposures.Add(new ExposureLine { RecordType = cx.ExposureType, RecordId = cx.RecordId ?? string.Empty, Name = cx.Name, Group = cx.ConnectedCounterpartyGroup.Trim(), PropertyGroup = cx.PropertyGroup.Trim(), Exposure = cx.NetExposureAmount, ExplicitEquityCharge = cx.EquityChargeBeforeDiversification, ExplicitCreditCharge = cx.CreditChargeBeforeDiversification, DerivativeRow = d, SftRow = s, Source = cx.Source, Note = cx.Note, IsRealEstate = isRealEstate });
        }
        // Every derivative without a supplied row makes the result partial.
        foreach (var d in derivativeRows.Where(x => !seenDerivativeIds.Contains(x.DerivativeId))) { complete = false; MarkPartial(d, "L2-241(b) requires a credit-equivalent concentration exposure or an explicit CCP exclusion."); Issue(result, d.DerivativeId, $"{d.DerivativeName}: add an ICSConcentrationExposures Derivative row (or CCP exclusion). ", purpose: IcsIssuePurpose.ActionRequired); }
        foreach (var t in sftRows.Where(x => !seenSftIds.Contains(x.TransactionId))) { complete = false; MarkPartial(t, "SFT concentration exposure requires the L2-241/L2-242 net exposure and connected-group treatment."); Issue(result, t.TransactionId, $"{t.TransactionName}: add an ICSConcentrationExposures SFT row.", purpose: IcsIssuePurpose.ActionRequired); }
        // Positive non-real-estate lines, used only to decide whether the threshold branch runs.
        var nationalOrExcludedBeforeThreshold = exposures.Where(x => !x.IsRealEstate && x.Exposure > 0).ToList();
        var realEstateExposures = exposures.Where(x => x.IsRealEstate && x.Exposure > 0).ToList();
        // Groups are sorted by exposure, largest first. K^eq and K^cr combine asset-row charges
        // from direct lines with explicit charges from look-through and supplied lines. For
        // example, lines of 400 and 600 in one group, with asset credit K 20 and explicit credit K
        // 30, give exposure 1,000 and credit 50.
        var groups = exposures.Where(x => !x.IsRealEstate && x.Exposure > 0).GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase).Select(g => (Group: g.Key, Lines: g.ToList(), Exposure: g.Sum(x => x.Exposure), Equity: g.Sum(x => x.AssetRow?.EquityCharge ?? 0) + g.Sum(x => x.ExplicitEquityCharge), Credit: g.Sum(x => x.AssetRow?.CreditCharge ?? 0) + g.Sum(x => x.ExplicitCreditCharge))).OrderByDescending(x => x.Exposure).ToList();
        // With no positive non-real-estate exposure, T is taken from settings only if valid, and
        // the K totals are not set in this branch.
        if (nationalOrExcludedBeforeThreshold.Count == 0)
        {
            result.ExposureThreshold = settings?.ExposureThreshold is { } suppliedThreshold && double.IsFinite(suppliedThreshold) && suppliedThreshold >= 0 ? suppliedThreshold : 0;
            result.GroupsAboveThreshold = 0;
            result.NonRealEstateAmount = 0;
        }
        else
        {
            var threshold = settings?.ExposureThreshold;
            var mText = false;
            // T is derived only when none is supplied and the single settings row asks for
            // derivation and is complete.
            if (!threshold.HasValue && settings?.DeriveFromPortfolio == true && settings.IsComplete)
            {
                threshold = DerivedThreshold(groups.Select(x => x.Exposure).ToList());
                mText = true;
                // True when every group exceeds the derived T: either ten or fewer groups, or no
                // exposure after the tenth is smaller than it.
                var fewer = groups.All(x => x.Exposure > threshold.Value);
                Issue(result, string.Empty, $"ExposureThreshold T derived from the portfolio: {threshold.Value:N0}, {(fewer ? "just below the smallest connected-group exposure, so every group exceeds it." : "halfway between the 10th largest connected-group exposure and the next smaller one, so ten groups (more with equal exposures) exceed it: the highest T that L2-238 allows. Enter ExposureThreshold to use a lower T.")}", "CONCENTRATION_THRESHOLD_DERIVED", "The concentration threshold is derived from the portfolio.", IcsIssuePurpose.ModelNote);
            }
            else if (!threshold.HasValue || !double.IsFinite(threshold.Value) || threshold.Value < 0)
            {
                complete = false;
                // A missing or invalid T falls back to the indicative midpoint and makes the
                // result partial.
                threshold = IndicativeThreshold(groups.Select(x => x.Exposure).ToList());
                Issue(result, string.Empty, "ExposureThreshold T is missing or invalid. An indicative threshold is used; the IAIG must select T so 10–100 groups satisfy E_i > T.", purpose: IcsIssuePurpose.ActionRequired);
            }
            result.ExposureThreshold = threshold ?? 0;
            result.GroupsAboveThreshold = groups.Count(x => x.Exposure > result.ExposureThreshold);
            // Fewer than ten groups above T is accepted as a note only when every group exceeds T;
            // any other count outside 10–100 makes the result partial. Seven groups all above T
            // gives a note; 15 groups with 8 above T is partial.
            if (result.GroupsAboveThreshold is < 10 or > 100) { if (result.GroupsAboveThreshold < 10 && result.GroupsAboveThreshold == groups.Count) { Issue(result, string.Empty, $"The portfolio has {groups.Count} connected group(s), fewer than the ten L2-238 asks to exceed T; every group exceeds T{(mText ? string.Empty : " as entered")}.", "CONCENTRATION_FEW_GROUPS", "Fewer than ten connected groups: every group exceeds the threshold.", IcsIssuePurpose.ModelNote); } else { complete = false; Issue(result, string.Empty, $"L2-238 threshold validation failed: {result.GroupsAboveThreshold} connected groups have E_i > T; the required range is 10–100.", purpose: IcsIssuePurpose.ActionRequired); } }
            // Supplied rows counted in the K totals: complete, sourced, not excluded and not real
            // estate. Look-through rows count only when their fund is neither full-holdings nor
            // fallback and the asset is not held directly. These are the original rows, not the
            // UseNativeCredit copies.
            var naqAll = run.IcsConcentrationExposures.Where(x => x.IsComplete && !string.IsNullOrWhiteSpace(x.Source) && !x.IsNationalGovernment && !x.IsCentralCounterparty && !x.IsPolicyholderFlowThroughExcluded && !x.IsRealEstate && (!x.ExposureType.Equals("Fund / structured look-through", StringComparison.OrdinalIgnoreCase) || (!nativeFundIds.Contains(x.RecordId) && !fallbackFundIds.Contains(x.RecordId) && (!assetById.TryGetValue(x.RecordId, out var wrapperAsset) || !IcsAssetTreatment.IsIdentifiedDirect(wrapperAsset, classifications.GetValueOrDefault(x.RecordId)))))).ToList();
            // Equity K: non-negative asset charges except look-through wrappers, plus supplied
            // equity K.
            var includedEq = assetRows.Where(x => !lookThroughWrapperIds.Contains(x.AssetId)).Sum(x => Math.Max(0, x.EquityCharge)) + naqAll.Sum(x => Math.Max(0, x.EquityChargeBeforeDiversification));
            // Credit K combines several sources. It adds non-wrapper asset charges, available
            // derivative and SFT credit charges, and supplied credit K. Supplied derivative or SFT
            // rows whose calculated credit is already counted are left out.
            var includedCr = assetRows.Where(x => !lookThroughWrapperIds.Contains(x.AssetId)).Sum(x => Math.Max(0, x.CreditCharge)) + derivativeRows.Where(x => x.CreditAudit.Available).Sum(x => x.CreditAudit.Charge ?? 0) + sftRows.Where(x => x.CreditAvailable).Sum(x => Math.Max(0, x.CreditCharge)) + naqAll.Where(x => !((x.ExposureType.Equals("Derivative", StringComparison.OrdinalIgnoreCase) && derivativeById.TryGetValue(x.RecordId, out var d) && d.CreditAudit.Available) || (x.ExposureType.Equals("SFT", StringComparison.OrdinalIgnoreCase) && sftById.TryGetValue(x.RecordId, out var s) && s.CreditAvailable))).Sum(x => Math.Max(0, x.CreditChargeBeforeDiversification));
            // Runs only when some derivative or SFT credit is available, and compares a supplied
            // K^cr with a 0.01 tolerance.
            if ((derivativeRows.Any(x => x.CreditAudit.Available) || sftRows.Any(x => x.CreditAvailable)) && settings?.CreditChargeBeforeDiversification is { } suppliedCreditForCheck && suppliedCreditForCheck + .01 < includedCr)
            {
                complete = false;
                Issue(result, string.Empty, "Supplied K^cr is below the calculated asset/derivative Credit; reconcile the full concentration denominator, including derivative Credit.", "CONCENTRATION_RECONCILIATION", "Reconcile concentration exposures and credit totals with the credit calculation.", IcsIssuePurpose.ActionRequired);
            }
            // Validated only here, so the argument is never checked when no non-real-estate
            // exposure exists.
            if (!double.IsFinite(additionalCreditBeforeDiversification) || additionalCreditBeforeDiversification < 0) throw new ArgumentOutOfRangeException(nameof(additionalCreditBeforeDiversification));
            includedCr += additionalCreditBeforeDiversification;
            // Repeats the supplied K^cr check once the extra credit is included.
            if (additionalCreditBeforeDiversification > 0 && settings?.CreditChargeBeforeDiversification is { } suppliedScopeTotal && suppliedScopeTotal + .01 < includedCr)
            {
                complete = false;
                Issue(result, string.Empty, $"Supplied K^cr {suppliedScopeTotal:G17} is below the calculated credit plus insurance-related credit {includedCr:G17}; reconcile the full pre-diversification/pre-action denominator.", "CONCENTRATION_RECONCILIATION", "Reconcile concentration exposures and credit totals with the credit calculation.", IcsIssuePurpose.ActionRequired);
            }
            var supEq = settings?.EquityChargeBeforeDiversification;
            // An invalid supplied total is discarded and the calculated total is used instead.
            if (supEq is { } supEqV && (!double.IsFinite(supEqV) || supEqV < 0)) { complete = false; Issue(result, string.Empty, "EquityChargeBeforeDiversification must be finite and non-negative when supplied.", purpose: IcsIssuePurpose.ActionRequired); supEq = null; }
            var supCr = settings?.CreditChargeBeforeDiversification;
            if (supCr is { } supCrV && (!double.IsFinite(supCrV) || supCrV < 0)) { complete = false; Issue(result, string.Empty, "CreditChargeBeforeDiversification must be finite and non-negative when supplied.", purpose: IcsIssuePurpose.ActionRequired); supCr = null; }
            // Supplied totals, when valid, override the calculated ones.
            result.TotalEquityChargeBeforeDiversification = supEq ?? includedEq;
            result.TotalCreditChargeBeforeDiversification = supCr ?? includedCr;
            var includedEqSum = groups.Sum(x => Math.Max(0, x.Equity));
            var includedCrSum = groups.Sum(x => Math.Max(0, x.Credit));
            // A total below the sum of its included groups cannot be correct, so the result is
            // marked partial; the tolerance is 1e-9.
            if (result.TotalEquityChargeBeforeDiversification + 1e-9 < includedEqSum) { complete = false; Issue(result, string.Empty, $"K^eq total ({result.TotalEquityChargeBeforeDiversification:N2}) is below the sum of included connected-group K_i^eq ({includedEqSum:N2}); review the supplied pre-diversification total.", "CONCENTRATION_EQUITY_RECONCILIATION", "Reconcile the concentration equity total with the included holdings.", IcsIssuePurpose.ActionRequired); }
            if (result.TotalCreditChargeBeforeDiversification + 1e-9 < includedCrSum) { complete = false; Issue(result, string.Empty, $"K^cr total ({result.TotalCreditChargeBeforeDiversification:N2}) is below the sum of included connected-group K_i^cr ({includedCrSum:N2}); review the supplied pre-diversification total.", "CONCENTRATION_RECONCILIATION", "Reconcile concentration exposures and credit totals with the credit calculation.", IcsIssuePurpose.ActionRequired); }
            // Incomplete item coverage only matters when no total is supplied.
            if (supEq is null && assetRows.Any(x => x.EquityCalculationStatus != IcsCalculationStatus.Complete)) { complete = false; Issue(result, string.Empty, "The calculated K^eq includes incomplete asset equity coverage; without a supplied total it is indicative.", purpose: IcsIssuePurpose.ActionRequired); }
            if (supCr is null && assetRows.Any(x => x.CreditCalculationStatus != IcsCalculationStatus.Complete)) { complete = false; Issue(result, string.Empty, "The calculated K^cr includes incomplete asset credit coverage. Complete the item calculations or supply a reconciled full total.", purpose: IcsIssuePurpose.ActionRequired); }
            var derivativeEquityRevaluationNotCalculated = derivativeRows.Any(x => x.CoverageNote.Contains("Equity-sensitive derivative", StringComparison.OrdinalIgnoreCase));
            // Derivative equity risk is detected from the coverage-note text, so a supplied equity
            // total is then required.
            if (supEq is null && derivativeEquityRevaluationNotCalculated) { complete = false; Issue(result, string.Empty, "An EquityChargeBeforeDiversification total is required because the app does not calculate item-level equity risk for one or more equity-sensitive derivatives.", purpose: IcsIssuePurpose.ActionRequired); }
            // For example, K^eq 100 and K^cr 200 give 0.95 × 100 + 200 = 295.
            var denominator = EquityWeight * result.TotalEquityChargeBeforeDiversification + result.TotalCreditChargeBeforeDiversification;
            var selected = groups.Where(x => x.Exposure > result.ExposureThreshold).ToList();
            // Only groups strictly above T contribute, each by excess × (0.95 × K_i^eq + K_i^cr).
            var selectedExcess = selected.Sum(x => (x.Exposure - result.ExposureThreshold) * (EquityWeight * x.Equity + x.Credit));
            if (selected.Count > 0 && denominator <= 1e-12) { complete = false; Issue(result, string.Empty, "L2-238 denominator d*K^eq + K^cr is zero while above-threshold exposures exist; concentration cannot be completed.", purpose: IcsIssuePurpose.ActionRequired); }
            // With T 100 and one group at 300 with equity 10 and credit 20, the index is 29.5, the
            // excess 200 and the numerator 5,900. With the denominator of 295 this gives 0.71656 ×
            // (5,900 / 295 + 100) = 85.9872. A zero denominator yields 0.
            result.NonRealEstateAmount = denominator > 1e-12 ? Math.Max(0, GranularityFactor * (selectedExcess / denominator + result.ExposureThreshold)) : 0;
        }
        // Runs in both branches; when there are no non-real-estate exposures, groups is empty.
        var selectedNew = groups.Where(x => x.Exposure > result.ExposureThreshold).ToList();
        var selectedNewDenominator = EquityWeight * result.TotalEquityChargeBeforeDiversification + result.TotalCreditChargeBeforeDiversification;
        // The f·T term, shared by above-threshold groups in proportion to their excess.
        var selectedExposure = selectedNew.Count > 0 ? GranularityFactor * result.ExposureThreshold : 0;
        var selectedNewTotal = selectedNew.Sum(x => Math.Max(0, x.Exposure - result.ExposureThreshold));
        foreach (var g in groups)
        {
            var excess = Math.Max(0, g.Exposure - result.ExposureThreshold);
            var index = EquityWeight * g.Equity + g.Credit;
            var riskWeightNumerator = excess * index;
            // Continuing the example: 0.71656 × 5,900 / 295 = 14.3312, and allocExposure is 71.656
            // × 200 / 200 = 71.656. The total of 85.9872 equals NonRealEstateAmount.
            var richarge = selectedNewDenominator > 1e-12 ? GranularityFactor * riskWeightNumerator / selectedNewDenominator : 0;
            var allocExposure = selectedNewTotal > 1e-12 ? selectedExposure * excess / selectedNewTotal : 0;
            // Groups at or below T receive no charge.
            var allocatedIndex = g.Exposure > result.ExposureThreshold ? richarge + allocExposure : 0;
            var cp = new IcsConcentrationCounterpartyResult { Group = g.Group, NetExposure = g.Exposure, EquityChargeBeforeDiversification = g.Equity, CreditChargeBeforeDiversification = g.Credit, ExcessExposure = excess, RiskWeightNumerator = riskWeightNumerator, AllocatedCharge = allocatedIndex, Source = "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)", Note = g.Exposure > result.ExposureThreshold ? "L2-238 connected-group contribution using undiversified K_i^eq/K_i^cr; row allocation includes a proportional share of the f*T term." : "Below or equal to the IAIG-selected T threshold." };
            result.Counterparties.Add(cp);
            // Spreads the group charge over its lines in proportion to line exposure.
            AllocateToLines(g.Lines, allocatedIndex, g.Exposure, cp);
        }
        var totalNetInvestmentAssets = settings?.TotalNetInvestmentAssets;
        // Derived from the valuation's physical assets only when not supplied, derivation is
        // requested, settings are complete, and real estate exists.
        if (!totalNetInvestmentAssets.HasValue && settings?.DeriveFromPortfolio == true && settings.IsComplete && realEstateExposures.Count > 0)
        {
            totalNetInvestmentAssets = valuation.Summary.PhysicalAssets;
            Issue(result, string.Empty, $"TotalNetInvestmentAssets derived from the portfolio: the physical assets of the valuation, {totalNetInvestmentAssets.Value:N0}.", "CONCENTRATION_INVESTMENTS_DERIVED", "Total net investment assets are the valuation's physical assets.", IcsIssuePurpose.ModelNote);
        }
        // Real estate needs a positive amount, or the amount becomes 0 and the result partial.
        // Without real estate, an invalid amount is simply replaced by 0.
        if (realEstateExposures.Count > 0 && (totalNetInvestmentAssets is not { } supInv0 || !double.IsFinite(supInv0) || supInv0 <= 0)) { complete = false; totalNetInvestmentAssets = 0; Issue(result, string.Empty, "A positive TotalNetInvestmentAssets amount is required for the L2-244 3% real-estate concentration threshold.", purpose: IcsIssuePurpose.ActionRequired); }
        else if (realEstateExposures.Count == 0 && (totalNetInvestmentAssets is not { } supInvAny || !double.IsFinite(supInvAny) || supInvAny < 0)) totalNetInvestmentAssets = 0;
        result.TotalNetInvestmentAssets = totalNetInvestmentAssets.GetValueOrDefault();
        var basis = IcsBasis.Of(run);
        var kics = basis.Structure == IcsBasisStructure.Kics;
        // K-ICS uses its own factor and thresholds from IcsBasis instead of the 25% and 3%
        // constants.
        var propertyFactor = kics ? IcsBasis.KicsPropertyConcentrationFactor : PropertyExcessFactor;
        var propertyThreshold = (kics ? IcsBasis.KicsSinglePropertyThreshold : PropertyThresholdRate) * result.TotalNetInvestmentAssets;
        var propertyGroups = realEstateExposures.GroupBy(x => x.PropertyGroup, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(y => y.Exposure)).ToList();
        var realEstateNet = propertyGroups.Sum(x => x.Sum(y => y.Exposure));
        // Sum over property groups of the factor times exposure above the single-property
        // threshold.
        var largestPropertyExcess = propertyGroups.Sum(x => propertyFactor * Math.Max(0, x.Sum(y => y.Exposure) - propertyThreshold));
        // The all-property test exists only under K-ICS and charges total property above a
        // separate total threshold.
        var allPropertyRealEstate = kics ? propertyFactor * Math.Max(0, realEstateNet - IcsBasis.KicsTotalPropertyThreshold * result.TotalNetInvestmentAssets) : 0;
        // Under K-ICS the larger of the two tests is used.
        var useAllProperty = kics && allPropertyRealEstate > largestPropertyExcess && realEstateNet > 1e-12;
        foreach (var g in propertyGroups)
        {
            var net = g.Sum(x => x.Exposure);
            var excess = Math.Max(0, net - propertyThreshold);
            // The all-property charge is split by exposure share. Otherwise each group pays factor
            // × excess: with 1,000,000 of investments and a 50,000 group, the charge is 0.25 ×
            // 20,000 = 5,000.
            var charge = useAllProperty ? allPropertyRealEstate * net / realEstateNet : propertyFactor * excess;
            var row = new IcsConcentrationPropertyResult { PropertyGroup = g.Key, NetExposure = net, ThresholdAmount = propertyThreshold, ExcessExposure = excess, Charge = charge, Source = kics ? basis.Regulator : "IAIS Insurance Capital Standard — Level 1 and Level 2 texts (December 2024)", Note = !kics ? "L2-243/L2-244: 25% of net property exposure above 3% of total net investment assets." : useAllProperty ? $"{basis.Name}: the all-property test applies (20% of all property above 25% of the investment assets, {allPropertyRealEstate:N2}), allocated by exposure; the one-property test (20% above 6%) gives {largestPropertyExcess:N2}." : $"{basis.Name}: 20% of the exposure above 6% of the investment assets (one property); the all-property test (20% above 25%) gives {allPropertyRealEstate:N2}." };
            result.Properties.Add(row);
            result.RealEstateAmount += charge;
            // Allocates the property charge to its lines by exposure share.
            AllocatePropertyLines(g.ToList(), charge, net, row);
        }
        // K-ICS combines the two amounts as the square root of the sum of squares, so 30 and 40
        // give 50; otherwise they are added, giving 70.
        result.Amount = kics ? Math.Sqrt(Math.Max(0, result.NonRealEstateAmount) * Math.Max(0, result.NonRealEstateAmount) + Math.Max(0, result.RealEstateAmount) * Math.Max(0, result.RealEstateAmount)) : Math.Max(0, result.NonRealEstateAmount + result.RealEstateAmount);
        // Complete needs no gaps and a complete settings row. Otherwise the status is Partial if
        // any line or settings row exists, else NotApplicable.
        result.Status = complete && settings?.IsComplete == true ? IcsCalculationStatus.Complete : exposures.Count > 0 || run.IcsConcentrationSettings.Count > 0 ? IcsCalculationStatus.Partial : IcsCalculationStatus.NotApplicable;
        return result;
    }

    /// <summary>T where exactly ten groups exceed it, the highest threshold
    /// L2-238 allows; when ten or fewer positive groups exist, just below
    /// the smallest one so every group exceeds it.</summary>
    private static double DerivedThreshold(IReadOnlyList<double> exposures)
    {
        // Only finite positive exposures count.
        var sorted = exposures.Where(x => double.IsFinite(x) && x > 0).OrderByDescending(x => x).ToList();
        if (sorted.Count == 0) return 0;
        // Multiplying the smallest exposure by 0.999999 places T just below it; 1,000,000 gives
        // 999,999.
        if (sorted.Count <= 10) return Math.Max(0, sorted[^1] * 0.999999);
        var tenth = sorted[9];
        // The first exposure after the tenth that is strictly smaller; ties with the tenth are
        // skipped. FirstOrDefault gives 0 when none exists.
        var gap = sorted.Skip(10).FirstOrDefault(x => x < tenth);
        // Tenth 50, then 50, 50, 40 gives T 45, so twelve groups exceed it. With no smaller
        // exposure it falls back to just below the smallest.
        return gap > 0 ? (tenth + gap) / 2 : Math.Max(0, sorted[^1] * 0.999999);
    }

    // Midpoint between the tenth and eleventh largest group exposures; with
    // ten or fewer groups, just below the smallest so every group exceeds T.
    private static double IndicativeThreshold(IReadOnlyList<double> exposures)
    {
        // Only finite positive exposures count.
        var sorted = exposures.Where(x => double.IsFinite(x) && x > 0).OrderByDescending(x => x).ToList();
        if (sorted.Count == 0) return 0;
        if (sorted.Count < 10) return Math.Max(0, sorted[^1] * 0.999999);
        if (sorted.Count == 10) return Math.Max(0, sorted[9] * 0.999999);
        // Tenth 50 and eleventh 40 give T 45.
        return Math.Max(0, (sorted[9] + sorted[10]) / 2);
    }

    /// <summary>
    /// One exposure contribution, with back-references to every row that should receive a share of
    /// its allocated charge.
    /// </summary>
    private sealed class ExposureLine
    {
        public double Exposure { get; init; }
        /// <summary>
        /// Set for direct asset lines, whose charges are read as the group's K and which receive
        /// group-level fields.
        /// </summary>
        public IcsAssetChargeResult? AssetRow { get; init; }
        public IcsDerivativeChargeResult? DerivativeRow { get; init; }
        public IcsSftChargeResult? SftRow { get; init; }
        /// <summary>
        /// Charges supplied or taken from look-through rows, added to group K alongside asset-row
        /// charges.
        /// </summary>
        public double ExplicitEquityCharge { get; init; }
        public double ExplicitCreditCharge { get; init; }
        /// <summary>
        /// Wrapper row that only receives allocated charge, without its own K being read.
        /// </summary>
        public IcsAssetChargeResult? AllocationAssetRow { get; init; }
        public IcsLookThroughChargeRow? LookThroughRow { get; init; }
        public bool IsRealEstate { get; init; }
        public string RecordType { get; init; } = string.Empty;
        public string RecordId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Group { get; init; } = string.Empty;
        public string PropertyGroup { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
    }

    /// <summary>
    /// Each line gets charge × line exposure / group exposure; lines of 400 and 600 sharing 100
    /// receive 40 and 60. A zero group exposure gives 0.
    /// </summary>
    private static void AllocateToLines(IEnumerable<ExposureLine> lines, double charge, double groupExposure, IcsConcentrationCounterpartyResult group)
    {
        foreach (var line in lines)
        {
            var lineCharge = groupExposure > 1e-12 ? charge * line.Exposure / groupExposure : 0;
            // Group-level fields are overwritten, while charges accumulate because one row can
            // receive several allocations.
            if (line.AssetRow is not null) { line.AssetRow.ConcentrationGroupExposure = group.NetExposure; line.AssetRow.ConcentrationGroupEquityCharge = group.EquityChargeBeforeDiversification; line.AssetRow.ConcentrationGroupCreditCharge = group.CreditChargeBeforeDiversification; line.AssetRow.ConcentrationCharge += lineCharge; }
            if (line.AllocationAssetRow is not null) line.AllocationAssetRow.ConcentrationCharge += lineCharge;
            if (line.LookThroughRow is not null) line.LookThroughRow.ConcentrationAllocation += lineCharge;
            if (line.DerivativeRow is not null) line.DerivativeRow.ConcentrationCharge += lineCharge;
            if (line.SftRow is not null) line.SftRow.ConcentrationCharge += lineCharge;
        }
    }

    /// <summary>
    /// Same proportional split for property groups; only the group exposure and charge are written
    /// to asset rows.
    /// </summary>
    private static void AllocatePropertyLines(IEnumerable<ExposureLine> lines, double charge, double groupExposure, IcsConcentrationPropertyResult property)
    {
        foreach (var line in lines)
        {
            var lineCharge = groupExposure > 1e-12 ? charge * line.Exposure / groupExposure : 0;
            if (line.AssetRow is not null) { line.AssetRow.ConcentrationGroupExposure = property.NetExposure; line.AssetRow.ConcentrationCharge += lineCharge; }
            if (line.AllocationAssetRow is not null) line.AllocationAssetRow.ConcentrationCharge += lineCharge;
            if (line.LookThroughRow is not null) line.LookThroughRow.ConcentrationAllocation += lineCharge;
            if (line.DerivativeRow is not null) line.DerivativeRow.ConcentrationCharge += lineCharge;
            if (line.SftRow is not null) line.SftRow.ConcentrationCharge += lineCharge;
        }
    }

    /// <summary>
    /// Model notes are logged as Info and everything else as Warning, all under the concentration
    /// area and scope.
    /// </summary>
    private static void Issue(IcsConcentrationRiskCalculation result, string recordId, string message, string code = "", string shortMessage = "", IcsIssuePurpose purpose = IcsIssuePurpose.ActionRequired) => result.CoverageIssues.Add(new IcsCoverageIssue { Severity = purpose == IcsIssuePurpose.ModelNote ? "Info" : "Warning", Area = "Concentration risk", RecordId = recordId, Message = message, Code = code, ShortMessage = shortMessage, Purpose = purpose, NativeScopes = ["Market/Concentration"] });
    /// <summary>
    /// For asset rows, both the concentration status and the coverage status become Partial.
    /// </summary>
    private static void MarkPartial(IcsAssetChargeResult row, string note) { row.ConcentrationCalculationStatus = IcsCalculationStatus.Partial; row.CoverageStatus = IcsCalculationStatus.Partial; row.CoverageNote = Join(row.CoverageNote, note); }
    /// <summary>
    /// Derivative and SFT rows have only their coverage status and note changed.
    /// </summary>
    private static void MarkPartial(IcsDerivativeChargeResult row, string note) { row.CoverageStatus = IcsCalculationStatus.Partial; row.CoverageNote = Join(row.CoverageNote, note); }
    private static void MarkPartial(IcsSftChargeResult row, string note) { row.CoverageStatus = IcsCalculationStatus.Partial; row.CoverageNote = Join(row.CoverageNote, note); }
    /// <summary>
    /// Appends a note after a space, or returns it alone when the existing text is blank.
    /// </summary>
    private static string Join(string existing, string note) => string.IsNullOrWhiteSpace(existing) ? note : existing + " " + note;
}
