/*
 * Classifies assets for ICS capital treatment. It decides whether a holding is an identified
 * direct exposure or needs look-through, whether a fund may be taken whole as unlisted Other
 * equity (L2-3), and how to rewrite the equity classification input. Five direct-exposure
 * predicates are shared: IsIdentifiedDirect ORs them with a fixed class list, and
 * RequiresLookThrough rules them out before testing fund-like markers. The records that follow
 * describe intervention-table rows and comparator basis differences.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

public static class IcsAssetTreatment
{
    /// <summary>
    /// Subtypes that, together with a qualifying risk type and seniority, make a structured
    /// optional fixed-income asset direct debt. The list match ignores case but not surrounding
    /// spaces, unlike Is.
    /// </summary>
    private static readonly string[] OptionalDebtTypes =
    {
        "Callable bond", "Putable bond", "Step-up callable bond", "PIK bond",
        "Perpetual / hybrid callable bond", "Subordinated bond", "Hybrid bond"
    };

    private static readonly string[] OptionalDebtSeniorities =
    {
        "Senior unsecured", "Senior secured", "Subordinated / Tier 2", "Hybrid / Tier 1"
    };

    /// <summary>
    /// Asset classes that IsIdentifiedDirect accepts on their own, with no other predicate needed.
    /// </summary>
    private static readonly string[] IdentifiedDirectClasses =
    {
        "Property", "Equity", "Cash / deposit", "Corporate bond", "Covered bond",
        "Infrastructure debt", "Direct loan / mortgage", "Sovereign bond", "Nominal gilt",
        "Inflation-linked gilt", "US Treasury", "US TIPS"
    };

    /// <summary>
    /// Trims the value and compares it ignoring case, so " none " matches "None". A null value
    /// yields null after Trim and never equals a non-null expected string.
    /// </summary>
    private static bool Is(string value, string expected) =>
        string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All four conditions must hold. For example, "Callable bond" with "interest rate" risk and
    /// "Senior secured" seniority qualifies, but the same bond with "Equity" underlying risk does
    /// not.
    /// </summary>
    public static bool IsDirectOptionalDebt(AssetInput asset) =>
        asset.IsStructuredOptionalFixedIncome &&
        OptionalDebtTypes.Contains(asset.StructuredSubtype ?? string.Empty, StringComparer.OrdinalIgnoreCase) &&
        (Is(asset.StructuredUnderlyingRiskType, "None") || Is(asset.StructuredUnderlyingRiskType, "Interest rate")) &&
        OptionalDebtSeniorities.Contains(asset.StructuredSeniority ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every branch first requires direct optional debt. The result is true when the seniority is
    /// Tier 2 or Tier 1, or the subtype is perpetual, hybrid or subordinated. So a "Subordinated
    /// bond" subtype counts even with "Senior unsecured" seniority.
    /// </summary>
    public static bool IsHybridDebt(AssetInput asset) =>
        IsDirectOptionalDebt(asset) &&
        Is(asset.StructuredSeniority, "Subordinated / Tier 2") ||
        IsDirectOptionalDebt(asset) &&
        Is(asset.StructuredSeniority, "Hybrid / Tier 1") ||
        IsDirectOptionalDebt(asset) &&
        Is(asset.StructuredSubtype, "Perpetual / hybrid callable bond") ||
        IsDirectOptionalDebt(asset) &&
        Is(asset.StructuredSubtype, "Hybrid bond") ||
        IsDirectOptionalDebt(asset) &&
        Is(asset.StructuredSubtype, "Subordinated bond");

    public static bool IsPhysicalCommodity(AssetInput asset) =>
        asset.IsAlternativeIls &&
        Is(asset.AlternativeSubtype, "Direct commodity exposure") &&
        Is(asset.AlternativeWrapperType, "Physical / spot");

    /// <summary>
    /// Needs a "Direct holding" election plus non-blank evidence and source. A null input therefore
    /// always fails.
    /// </summary>
    public static bool IsDirectPrivateEquity(AssetInput asset, IcsAssetClassificationInput input) =>
        asset.IsAlternativeIls &&
        Is(asset.AlternativeSubtype, "Direct private equity / co-investment") &&
        Is(input?.EconomicTreatment, "Direct holding") &&
        !string.IsNullOrWhiteSpace(input?.EconomicTreatmentEvidence) &&
        !string.IsNullOrWhiteSpace(input?.Source);

    public static bool IsDirectOtherEquity(AssetInput asset) =>
        asset.IsAlternativeIls && InvestmentKinds.IsOtherEquityLike(InvestmentKinds.Of(asset));

    public static bool IsInsuranceLinkedNote(AssetInput asset) =>
        AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset);

    /// <summary>
    /// Any one predicate suffices. The asset-class list is checked last, so it catches plain direct
    /// classes that no predicate covers.
    /// </summary>
    public static bool IsIdentifiedDirect(AssetInput asset, IcsAssetClassificationInput input = null) =>
        IsDirectOptionalDebt(asset) ||
        IsDirectPrivateEquity(asset, input) ||
        IsPhysicalCommodity(asset) ||
        IsDirectOtherEquity(asset) ||
        IsInsuranceLinkedNote(asset) ||
        IdentifiedDirectClasses.Contains(asset.AssetClass, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Assets that match any direct predicate never need look-through. Otherwise, a fund flag,
    /// "fund" or "CIU" in the class name, or an alternative/ILS or structured marker is enough.
    /// </summary>
    public static bool RequiresLookThrough(AssetInput asset, IcsAssetClassificationInput input = null) =>
        !IsDirectOptionalDebt(asset) &&
        !IsDirectPrivateEquity(asset, input) &&
        !IsPhysicalCommodity(asset) &&
        !IsDirectOtherEquity(asset) &&
        !IsInsuranceLinkedNote(asset) &&
        (asset.IsFund ||
         asset.AssetClass.Contains("fund", StringComparison.OrdinalIgnoreCase) ||
         asset.AssetClass.Contains("CIU", StringComparison.OrdinalIgnoreCase) ||
         asset.IsAlternativeIls || asset.IsStructuredOptionalFixedIncome);

    public static bool TryNoLookThrough(
        RunModel run, AssetInput asset, IcsAssetClassificationInput input, out string note)
    {
        // The note stays empty when the election is neither blank, "Auto" nor L2-3. Every other
        // return sets it, and callers receive the note even when the result is false.
        note = string.Empty;

        // A known fund with no holdings or allocations and no explicit
        // election is treated whole as unlisted / Other equity. An explicit
        // "No look-through (L2-3)" election takes the evidence-gated path below.
        if (asset.IsFund &&
            (string.IsNullOrWhiteSpace(input?.EconomicTreatment) ||
             Is(input.EconomicTreatment, "Auto")) &&
            run.Funds.Any(f => Is(f.FundId, asset.FundId)) &&
            !run.FundHoldings.Any(x => Is(x.FundId, asset.FundId) && x.Weight > 0) &&
            !run.FundAllocations.Any(x => Is(x.FundId, asset.FundId) && x.Weight > 0))
        {
            note = "No holdings or allocations: the entire investment is treated as " +
                   "unlisted / Other equity (L2-3), with NAD. No wrapper credit, " +
                   "NDSR or property charge.";
            return true;
        }

        // When no election was made, or the fund fails the automatic test above, the result is
        // false with no note.
        if (!Is(input?.EconomicTreatment, "No look-through (L2-3)"))
            return false;

        if (!asset.IsFund)
        {
            // Refusal notes come back with false so the caller can show why the election was
            // rejected.
            note = "L2-3 election requires a collective fund. It is not a blanket treatment for direct commodities, linked notes or ILS.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(input?.Source) ||
            string.IsNullOrWhiteSpace(input.EconomicTreatmentEvidence))
        {
            note = "L2-3 requires a sourced explanation that neither full nor partial look-through is possible.";
            return false;
        }

        // Zero or negative weights are ignored here and in the automatic test. A fund whose rows
        // all have weight 0 can therefore still take L2-3.
        if (run.FundHoldings.Any(x => Is(x.FundId, asset.FundId) && x.Weight > 0) ||
            run.FundAllocations.Any(x => Is(x.FundId, asset.FundId) && x.Weight > 0))
        {
            note = "L2-3 cannot bypass supplied holdings or partial/target allocations. Assess the usable look-through instead.";
            return false;
        }

        note = "L2-3: entire investment treated as unlisted / Other equity with NAD. No additional wrapper Credit, NDSR or property charge; concentration scope is assessed separately.";
        return true;
    }

    /// <summary>
    /// Returns the input unchanged, which may be null, unless the asset is hybrid debt, direct
    /// private equity, direct other equity, or the caller flags no look-through.
    /// </summary>
    internal static IcsAssetClassificationInput EquityClassification(
        AssetInput asset, IcsAssetClassificationInput input, bool noLookThrough)
    {
        var hybrid = IsHybridDebt(asset);
        var directPrivateEquity = IsDirectPrivateEquity(asset, input);
        // Direct other equity only applies when no equity category was chosen, or the category is
        // "None". An explicit category is left in place.
        var directOtherEquity =
            IsDirectOtherEquity(asset) &&
            (input is null || string.IsNullOrWhiteSpace(input.EquityCategory) ||
             Is(input.EquityCategory, "None"));
        if (!hybrid && !directPrivateEquity && !noLookThrough && !directOtherEquity)
            return input;

        // Edits go to Copy() of the input, or to a fresh input keyed to asset.Id when none was
        // given.
        var copy = input?.Copy() ?? new IcsAssetClassificationInput { AssetId = asset.Id };
        // The default source is filled only when none exists. It is also filled on the
        // no-look-through path only when there was no input at all, so a supplied input with a
        // blank source keeps it blank.
        if (string.IsNullOrWhiteSpace(copy.Source) &&
            (directOtherEquity || (noLookThrough && input is null)))
        {
            copy.Source = directOtherEquity
                ? "Assets list: " + asset.AlternativeSubtype + " held directly (Other equity)"
                : "Funds: no holdings or allocations (L2-3)";
        }
        // Hybrid wins over every other flag. Direct optional subordinated debt is classed as
        // hybrid debt even on the no-look-through path.
        copy.EquityCategory = hybrid ? "Hybrid debt / preference shares" : "Other equity";
        copy.EquitySegment = hybrid ? "Hybrid debt / preference shares" : "Other";
        // Clearing the exposure means no partial equity exposure survives whole-fund L2-3
        // treatment.
        if (noLookThrough)
            copy.EquityExposure = null;
        return copy;
    }

    /// <summary>
    /// The checks run in order: physical commodity first, then direct optional debt, then the
    /// generic indirect-exposure message for everything else.
    /// </summary>
    internal static string UnresolvedMarketNote(AssetInput asset) =>
        IsPhysicalCommodity(asset)
            ? "Direct physical commodity, not an opaque fund. Commodity price risk is not calculated; supply a sourced full market scenario rather than assuming zero commodity risk."
            : IsDirectOptionalDebt(asset)
                ? "Direct optional debt uses its issuer and seniority, not a fund-manager look-through proxy."
                : "Indirect/linked exposure requires underlying risk data. A Base price or a concentration-only allocation is not enough for the market stresses.";
}

/// <summary>
/// One row of an intervention table: an own funds ratio smaller than Below
/// falls into Category, with its Action.
/// </summary>
public sealed record IcsInterventionLevel(double Below, string Category, string Action);

/// <summary>
/// One area where a comparator's reference basis differs from the ICS 2024
/// figure computed here.
/// </summary>
/// <param name="Area">The comparator area</param>
/// <param name="Item">The comparator item compared with the ICS 2024 figure</param>
/// <param name="Ics">The ICS 2024 output (percent or ratio points)</param>
/// <param name="Basis">The reference clause the method describes</param>
/// <param name="Status">The clause's basis-difference status</param>
/// <param name="Reference">Provenance of the basis difference</param>
/// <param name="Modelled">True when the comparison is computed, not asserted</param>
public sealed record IcsBasisDifference(
    string Area, string Item, string Ics, string Basis, string Status,
    string Reference, bool Modelled = true);
