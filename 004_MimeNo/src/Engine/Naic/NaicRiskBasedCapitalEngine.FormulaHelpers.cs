/*
 * Helpers shared by the partial risk-based capital engine: they combine component amounts by
 * square-root covariance, aggregate C2 insurance rows, validate factor, constant and tier-table
 * rows from string-keyed factor groups, and charge exposures through tiers. Lookups return false
 * with a message, or record an issue on the package, instead of throwing. The Formula/AssetTax
 * "Incomplete" helpers mark a row Partial and log the issue together. Static arrays built from
 * Enum.GetValues list the required line and component types. Tier tables must pass TryTierTable
 * before ProgressiveCharge, which dereferences LowerBound without checking it.
 */
using MimeNo.Models;
namespace MimeNo.Engine.Naic;
public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Components missing from the dictionary count as zero. C0 and C4a are added outside the root,
    /// and C1o with C3a, and C1cs with C3c, are summed before squaring. Example: C0=10, C4a=5,
    /// C1o=3, C3a=1, C4b=3, others 0 gives 16+9=25, a root of 5, and 20.
    /// </summary>
    private static double Covariance(IReadOnlyDictionary<NaicRiskComponent, double> values)
    {
        var c0 = values.GetValueOrDefault(NaicRiskComponent.C0); var c1o = values.GetValueOrDefault(NaicRiskComponent.C1o); var c1cs = values.GetValueOrDefault(NaicRiskComponent.C1cs);
        var c2 = values.GetValueOrDefault(NaicRiskComponent.C2); var c3a = values.GetValueOrDefault(NaicRiskComponent.C3a); var c3b = values.GetValueOrDefault(NaicRiskComponent.C3b);
        var c3c = values.GetValueOrDefault(NaicRiskComponent.C3c); var c4a = values.GetValueOrDefault(NaicRiskComponent.C4a); var c4b = values.GetValueOrDefault(NaicRiskComponent.C4b);
        var diversified = Math.Pow(c1o + c3a, 2) + Math.Pow(c1cs + c3c, 2) + Math.Pow(c2, 2) + Math.Pow(c3b, 2) + Math.Pow(c4b, 2);
        return R(c0 + c4a + Math.Sqrt(Math.Max(0, diversified)));
    }
    /// <summary>
    /// Only Complete rows count. Health and premium stabilization are added as they are, while
    /// mortality m and longevity l are diversified as sqrt(m²+l²+2ρml). That value is floored at
    /// the larger of guardrail·m and guardrail·l. Example: m=30, l=40, ρ=-0.25 gives
    /// sqrt(1900)≈43.59, and guardrail 0.5 gives a floor of 20, so 43.59 is used.
    /// </summary>
    private static double C2Aggregate(IEnumerable<NaicFormulaLineResult> rows, Func<NaicFormulaLineResult, double> selector, double guardrail, double correlation)
    {
        var complete = rows.Where(x => x.Status == NaicCalculationStatus.Complete).ToList();
        // The filtered list is built once by ToList, so each category sum rescans only complete
        // rows.
        double Category(NaicFormulaLineCategory category) => complete.Where(x => x.Category == category).Sum(selector);
        var m = Category(NaicFormulaLineCategory.InsuranceMortality); var l = Category(NaicFormulaLineCategory.InsuranceLongevity);
        // A correlation below -1 can make the radicand negative; the zero floor keeps Sqrt from
        // returning NaN.
        var diversified = Math.Sqrt(Math.Max(0, m * m + l * l + 2 * correlation * m * l));
        return R(Category(NaicFormulaLineCategory.InsuranceHealth) + Category(NaicFormulaLineCategory.InsurancePremiumStabilization) + Math.Max(Math.Max(guardrail * m, guardrail * l), diversified));
    }
    private static void PopulateComponentSummary(NaicRbcCalculationPackage package)
    {
        // First throws if a component is absent, so package.Components must hold all nine
        // components; with duplicates, the first one wins.
        double Post(NaicRiskComponent component) => package.Components.First(x => x.RiskComponent == component).PostTaxAmount;
        package.Summary.C0PostTax = Post(NaicRiskComponent.C0); package.Summary.C1oPostTax = Post(NaicRiskComponent.C1o); package.Summary.C1csPostTax = Post(NaicRiskComponent.C1cs);
        package.Summary.C2PostTax = Post(NaicRiskComponent.C2); package.Summary.C3aPostTax = Post(NaicRiskComponent.C3a); package.Summary.C3bPostTax = Post(NaicRiskComponent.C3b);
        package.Summary.C3cPostTax = Post(NaicRiskComponent.C3c); package.Summary.C4aPostTax = Post(NaicRiskComponent.C4a); package.Summary.C4bPostTax = Post(NaicRiskComponent.C4b);
    }
    private static bool TryFormulaFactor(IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factors, string? key, NaicRiskComponent component, out double factor, out string source, out string message)
    {
        // The out values are reset before any return, so on failure callers see 0 and an empty
        // source.
        factor = 0; source = string.Empty;
        // The lookup uses the trimmed key, but the message quotes it as given. A key that matches
        // zero rows or several rows is rejected the same way.
        if (string.IsNullOrWhiteSpace(key) || !factors.TryGetValue(key.Trim(), out var rows) || rows.Count != 1) { message = string.IsNullOrWhiteSpace(key) ? "Enter a factor key from the NAIC factor table." : $"Formula factor key '{key}' must match exactly one enabled row."; return false; }
        var row = rows[0]; if (row.RiskComponent != component || !ValidNonNegative(row.Factor) || string.IsNullOrWhiteSpace(row.Source)) { message = $"Formula factor key '{key}' has the wrong component, an invalid factor or missing source."; return false; }
        factor = row.Factor; source = row.Source; message = string.Empty; return true;
    }
    private static bool TryFormulaConstant(NaicRbcCalculationPackage package, IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factors, string key, out double value)
    {
        value = 0;
        // Unlike TryFormulaFactor, the key is not trimmed and the value only has to be finite, so
        // it may be negative. A failure is logged as a package-wide issue instead of being
        // returned as a message.
        if (!factors.TryGetValue(key, out var rows) || rows.Count != 1 || !double.IsFinite(rows[0].Factor) || string.IsNullOrWhiteSpace(rows[0].Source)) { AddGlobalIssue(package, "Formula constant", $"Required factor '{key}' must appear exactly once in the NAIC factor table, with a finite value and a source."); return false; }
        value = rows[0].Factor; return true;
    }
    private static bool TryTierTable(IReadOnlyDictionary<string, List<NaicFormulaFactorInput>> factorGroups, string? group, NaicRiskComponent component, out List<NaicFormulaFactorInput> tiers, out string message)
    {
        tiers = []; if (string.IsNullOrWhiteSpace(group) || !factorGroups.TryGetValue(group.Trim(), out var rows) || rows.Count == 0) { message = string.IsNullOrWhiteSpace(group) ? "Enter a size-band factor group from the NAIC factor table." : $"No enabled tier table matches group '{group}'."; return false; }
        // A null LowerBound sorts as NaN so ordering still succeeds; the check below then rejects
        // that row.
        tiers = rows.OrderBy(x => x.LowerBound ?? double.NaN).ToList();
        // The lowest tier must start at zero, within 1e-12.
        if (tiers.Any(x => x.RiskComponent != component || !x.LowerBound.HasValue || !ValidNonNegative(x.LowerBound) || !ValidNonNegative(x.Factor) || string.IsNullOrWhiteSpace(x.Source)) || Math.Abs(tiers[0].LowerBound!.Value) > 1e-12) { message = $"Tier table '{group}' has an invalid component, lower bound, factor or source."; return false; }
        // Each non-final tier's upper bound must equal the next tier's lower bound within 1e-9,
        // and only the last tier is open-ended. For example, [0,100) followed by [100, blank]
        // passes.
        for (var i = 0; i < tiers.Count; i++) { var tier = tiers[i]; if (i < tiers.Count - 1 && (!tier.UpperBound.HasValue || Math.Abs(tier.UpperBound.Value - tiers[i + 1].LowerBound!.Value) > 1e-9)) { message = $"Tier table '{group}' must be contiguous and non-overlapping."; return false; } if (i == tiers.Count - 1 && tier.UpperBound.HasValue) { message = $"The final tier in '{group}' must have a blank upper bound."; return false; } }
        message = string.Empty; return true;
    }
    private static double ProgressiveCharge(double exposure, IReadOnlyList<NaicFormulaFactorInput> tiers)
    {
        // Each tier charges only the slice of exposure between its bounds, and tiers above the
        // exposure add zero. Example: 0–100 at 0.1 and 100–∞ at 0.05 with exposure 250 gives 10 +
        // 7.5 = 17.5.
        var total = 0.0; foreach (var tier in tiers) { var lower = tier.LowerBound!.Value; var upper = tier.UpperBound ?? double.PositiveInfinity; total += Math.Max(0, Math.Min(exposure, upper) - lower) * tier.Factor; }
        return total;
    }
    /// <summary>
    /// The whole pool is run through the tiers, and this exposure takes its share. Example: pool
    /// 250 charges 17.5, so an exposure of 50 gets 50/250·17.5 = 3.5.
    /// </summary>
    private static double ProRataTierCharge(double exposure, double poolTotal, IReadOnlyList<NaicFormulaFactorInput> tiers) => exposure / poolTotal * ProgressiveCharge(poolTotal, tiers);
    /// <summary>
    /// Each category belongs to exactly one component; unlisted categories match none.
    /// </summary>
    private static bool CategoryMatchesComponent(NaicFormulaLineCategory category, NaicRiskComponent component) => category switch {
        NaicFormulaLineCategory.InsuranceMortality or NaicFormulaLineCategory.InsuranceLongevity or NaicFormulaLineCategory.InsuranceHealth or NaicFormulaLineCategory.InsurancePremiumStabilization => component == NaicRiskComponent.C2,
        NaicFormulaLineCategory.InterestRate => component == NaicRiskComponent.C3a,
        NaicFormulaLineCategory.HealthCredit => component == NaicRiskComponent.C3b,
        NaicFormulaLineCategory.Market => component == NaicRiskComponent.C3c,
        NaicFormulaLineCategory.BusinessPremium or NaicFormulaLineCategory.BusinessLiability => component == NaicRiskComponent.C4a,
        NaicFormulaLineCategory.HealthAdministrative => component == NaicRiskComponent.C4b,
        _ => false
    };
    /// <summary>
    /// The message is stored as the row's coverage note and also logged against the row's LineId
    /// under the given area.
    /// </summary>
    private static void FormulaIncomplete(NaicRbcCalculationPackage package, NaicFormulaLineResult row, string area, string message)
    { row.Status = NaicCalculationStatus.Partial; row.CoverageNote = message; AddIssue(package, row.LineId, area, message); }
    /// <summary>
    /// Same as FormulaIncomplete, keyed by TaxLineId under a fixed area label.
    /// </summary>
    private static void AssetTaxIncomplete(NaicRbcCalculationPackage package, NaicAssetTaxEffectResult row, string message)
    { row.Status = NaicCalculationStatus.Partial; row.CoverageNote = message; AddIssue(package, row.TaxLineId, "LR030 asset tax effect", message); }
    /// <summary>
    /// Null gives false; any supplied amount, or just a non-blank source, counts as input.
    /// </summary>
    private static bool HasWholeFormulaInput(NaicWholeFormulaInput? input) => input is not null && (input.SubsidiaryC4aOffset.HasValue || input.PrimarySecurityShortfall.HasValue || input.FirstPriorYearTotalAdjustedCapital.HasValue || input.FirstPriorYearAuthorizedControlLevelRbc.HasValue || input.ThirdPriorYearTotalAdjustedCapital.HasValue || input.ThirdPriorYearAuthorizedControlLevelRbc.HasValue || !string.IsNullOrWhiteSpace(input.Source));
    private static bool HasCapitalControlInput(NaicCapitalControlInput? input) => input is not null && (input.ExpectedAuthorizedControlLevelRbc.HasValue || input.ExpectedTotalAdjustedCapital.HasValue || !string.IsNullOrWhiteSpace(input.Source));
    /// <summary>
    /// Every defined enum member becomes required, so adding a member makes that line mandatory.
    /// </summary>
    private static readonly NaicHealthComponentLineType[] RequiredHealthComponentLines = Enum.GetValues<NaicHealthComponentLineType>();
    private static readonly NaicHealthRiskComponent[] RequiredHealthComponents = Enum.GetValues<NaicHealthRiskComponent>();
    private static readonly NaicHealthCapitalLineType[] RequiredHealthCapitalLines = Enum.GetValues<NaicHealthCapitalLineType>();
    /// <summary>
    /// Property-casualty underwriting line codes paired with display labels, in declaration order.
    /// </summary>
    private static readonly (string Code, string Label)[] PcUnderwritingLines =
    [
        ("HF", "Homeowners / Farmowners"), ("PPA", "Private passenger auto liability"), ("CA", "Commercial auto liability"), ("WC", "Workers' compensation"),
        ("CMP", "Commercial multi-peril"), ("MPL_OCC", "Medical professional liability — occurrence"), ("MPL_CM", "Medical professional liability — claims made"),
        ("SL", "Special liability"), ("OL", "Other liability"), ("FID_SURETY", "Fidelity / surety"), ("SPECIAL_PROPERTY_PET", "Special property / pet insurance plans"),
        ("AUTO_PHYSICAL", "Auto physical damage"), ("OTHER", "Other, including credit and accident & health"), ("FIN_MORT_GUAR", "Financial / mortgage guaranty"),
        ("INTERNATIONAL", "International"), ("REIN_PROP_FIN", "Reinsurance — property and financial lines"), ("REIN_LIAB", "Reinsurance — liability"),
        ("PRODUCTS_LIAB", "Products liability"), ("WARRANTY", "Warranty")
    ];
    private static readonly NaicPcComponentLineType[] RequiredPcComponentLines = Enum.GetValues<NaicPcComponentLineType>();
    private static readonly NaicPcRiskComponent[] RequiredPcComponents = Enum.GetValues<NaicPcRiskComponent>();
    /// <summary>
    /// Both sides are trimmed and compared ordinally, ignoring case. Two nulls are equal, but null
    /// and whitespace are not, because whitespace trims to "".
    /// </summary>
    internal static bool SameLine(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The outcome of resolving a factor pack: a validity flag, the pack, the enabled rows of each
    /// factor kind, and a message.
    /// </summary>
    private sealed record FactorPackResolution(bool IsValid, NaicFactorPackInput? Pack, List<NaicAssetFactorInput> EnabledFactors, List<NaicFormulaFactorInput> EnabledFormulaFactors, List<NaicPcFactorInput> EnabledPropertyCasualtyFactors, List<NaicHealthFactorInput> EnabledHealthFactors, string Message);
    /// <summary>
    /// Init-only holder for the health formula constants, so the values stay fixed once built.
    /// </summary>
    private sealed class HealthConstants { public double OperationalRisk { get; init; } public double AclMultiplier { get; init; } public double DividendCredit { get; init; } public double MclMultiplier { get; init; } public double RalMultiplier { get; init; } public double CalMultiplier { get; init; } public double TrendRatioLower { get; init; } public double TrendRatioUpper { get; init; } public double CombinedRatioTrigger { get; init; } }
    /// <summary>
    /// Null, NaN and infinities all fail.
    /// </summary>
    private static bool ValidFinite(double? value) => value.HasValue && double.IsFinite(value.Value);
    /// <summary>
    /// Only the capital and surplus line may be negative. Every other line type must be finite and
    /// non-negative.
    /// </summary>
    private static bool ValidCapitalLineAmount(NaicCapitalLineType type, double? amount) => ValidFinite(amount) && (type == NaicCapitalLineType.CapitalAndSurplus || amount!.Value >= 0);
    /// <summary>
    /// Rounds to a whole number with halves away from zero: 2.5 gives 3 and -2.5 gives -3, where
    /// the default banker's rounding would give 2 and -2.
    /// </summary>
    private static double R(double value) => Math.Round(value, MidpointRounding.AwayFromZero);
}
