/*
 * Model types for an ICS capital and risk calculation: input settings, resolved capital-tier
 * limits, tier-label normalisation, result and audit rows, curve points and category constants.
 * IcsParameterSettings feeds IcsCapitalLimits.Resolve, which starts from the mutual or non-mutual
 * defaults, applies valid overrides and appends messages for invalid ones to a caller-owned list
 * instead of throwing. IcsCapitalTiers.Normalize maps free-text tier labels to the canonical
 * strings that the rest of the tier logic compares against. The audit rows derive their signed
 * losses, availability and status from their own properties, so those values follow whatever the
 * caller sets.
 */
using MimeNo.Models;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// Optional IA(IG)A 2026 parameter settings. Blank values use the selected IAIG default.
/// </summary>
public sealed class IcsParameterSettings
{
    /// <summary>
    /// Chooses the starting point in Resolve: MutualDefault when true, NonMutualDefault otherwise.
    /// </summary>
    public bool MutualIaig { get; set; }
    /// <summary>
    /// The nullable limits are decimal fractions. Null keeps the default, and a value outside 0 to
    /// 1 or not finite is reported and also falls back to the default.
    /// </summary>
    public double? Tier1LimitedLimit { get; set; }
    public double? Tier1LimitedLossAbsorbingLimit { get; set; }
    public double? Tier2Limit { get; set; }
    public double? Tier2NonPaidUpLimit { get; set; }
    public double? Tier1LimitedAndTier2Limit { get; set; }
    /// <summary>
    /// Null keeps the default. A set value always replaces it, but it counts as an override only
    /// when it differs from the default.
    /// </summary>
    public bool? Tier1LimitedExcessCountsAsTier2 { get; set; }
    public bool NadAppliesToInfrastructureEquity { get; set; }
    public double? TaxRate { get; set; }
    public double? TaxLossCarryBack { get; set; }
    public double? TaxFutureProfits { get; set; }
    public double? NetDeferredTaxLiability { get; set; }
    public string NonInsuranceScope { get; set; } = string.Empty;
    public string NonInsuranceSource { get; set; } = string.Empty;
    public string TaxSource { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// MemberwiseClone is shallow, but every member is a value type or an immutable string, so the
    /// copy shares no mutable state with the original.
    /// </summary>
    public IcsParameterSettings Copy() => (IcsParameterSettings)MemberwiseClone();
}

/// <summary>
/// Resolved JVG 46.8 limits. All values are decimal fractions.
/// </summary>
public sealed record IcsCapitalLimits(
    bool Mutual,
    double Tier1Limited,
    double Tier1LimitedLossAbsorbing,
    double Tier2,
    double Tier2NonPaidUp,
    double? Tier1LimitedAndTier2,
    bool ExcessTier1LimitedCountsAsTier2,
    bool Overridden)
{
    /// <summary>
    /// No combined Tier 1 Limited plus Tier 2 limit applies here (null), and excess Tier 1 Limited
    /// counts as Tier 2.
    /// </summary>
    public static IcsCapitalLimits NonMutualDefault { get; } = new(
        false, 0.10, 0.15, 0.50, 0.00, null, true, false);

    /// <summary>
    /// Compared with the non-mutual set, every individual limit is higher, a 10% non-paid-up Tier 2
    /// allowance replaces 0%, and a combined 60% limit is added.
    /// </summary>
    public static IcsCapitalLimits MutualDefault { get; } = new(
        true, 0.30, 0.30, 0.60, 0.10, 0.60, true, false);

    /// <summary>
    /// A null settings object behaves like an all-blank one and returns the chosen defaults with
    /// Overridden false. problems must not be null; it is only appended to, so one list can collect
    /// messages from several calls. Example: MutualIaig false, Tier2Limit 0.4 and Tier1LimitedLimit
    /// 1.5 give Tier1Limited 0.10 plus one message, Tier2 0.40, and Overridden true.
    /// </summary>
    public static IcsCapitalLimits Resolve(
        IcsParameterSettings? settings,
        List<string> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        var p = settings ?? new IcsParameterSettings();
        var defaults = p.MutualIaig ? MutualDefault : NonMutualDefault;
        var overridden = false;

        // Captures problems and overridden. Any valid supplied value sets overridden, even one
        // equal to the default. The bounds are inclusive, so 0 and 1 are accepted.
        double Pick(double? value, double fallback, string name)
        {
            if (value is null)
            {
                return fallback;
            }

            var number = value.Value;
            // IsFinite is needed because NaN fails both relational patterns and would otherwise
            // pass as in range. It also rejects infinities.
            if (!double.IsFinite(number) || number is < 0d or > 1d)
            {
                // P0 writes the fallback as a whole percentage in the current culture, so 0.15
                // appears as 15%.
                problems.Add($"{name} must be between 0% and 100%; the default {fallback:P0} is used.");
                return fallback;
            }

            overridden = true;
            return number;
        }

        var tier1Limited = Pick(p.Tier1LimitedLimit, defaults.Tier1Limited, "ICSTier1LimitedLimit");
        var tier1LimitedLossAbsorbing = Pick(
            p.Tier1LimitedLossAbsorbingLimit, defaults.Tier1LimitedLossAbsorbing, "ICSTier1LimitedLossAbsorbingLimit");
        var tier2 = Pick(p.Tier2Limit, defaults.Tier2, "ICSTier2Limit");
        var tier2NonPaidUp = Pick(p.Tier2NonPaidUpLimit, defaults.Tier2NonPaidUp, "ICSTier2NonPaidUpLimit");

        // Handled outside Pick because the limit is nullable. The non-mutual default has no
        // combined limit, and an invalid override leaves it null, so the message names no default
        // value.
        var combined = defaults.Tier1LimitedAndTier2;
        if (p.Tier1LimitedAndTier2Limit is { } combinedOverride)
        {
            if (!double.IsFinite(combinedOverride) || combinedOverride is < 0d or > 1d)
            {
                problems.Add("ICSTier1LimitedAndTier2Limit must be between 0% and 100%; the default is used.");
            }
            else
            {
                combined = combinedOverride;
                overridden = true;
            }
        }

        var excessAsTier2 = defaults.ExcessTier1LimitedCountsAsTier2;
        if (p.Tier1LimitedExcessCountsAsTier2 is { } excessOverride)
        {
            // Both defaults are true, so an explicit true never marks the limits as overridden and
            // an explicit false always does.
            overridden |= excessOverride != defaults.ExcessTier1LimitedCountsAsTier2;
            excessAsTier2 = excessOverride;
        }

        // Mutual comes only from the selected defaults, so it always matches MutualIaig and cannot
        // be overridden separately.
        return new IcsCapitalLimits(
            defaults.Mutual,
            tier1Limited,
            tier1LimitedLossAbsorbing,
            tier2,
            tier2NonPaidUp,
            combined,
            excessAsTier2,
            overridden);
    }
}

/// <summary>
/// Canonical JVG 46.8.2 capital descriptors.
/// </summary>
public static class IcsCapitalTiers
{
    /// <summary>
    /// These strings are what Normalize returns and what DefaultInMavNetAssets compares against
    /// exactly, so stored tiers should be Normalize output.
    /// </summary>
    public const string Tier1Unlimited = "Tier 1 Unlimited";
    public const string Tier1Limited = "Tier 1 Limited";
    public const string Tier1LimitedLossAbsorbing = "Tier 1 Limited with principal loss absorbency";
    public const string Tier2PaidUp = "Tier 2 Paid-Up";
    public const string Tier2NonPaidUp = "Tier 2 Non-Paid-Up";
    /// <summary>
    /// The five descriptors, from Tier 1 Unlimited down to Tier 2 Non-Paid-Up.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [
        Tier1Unlimited, Tier1Limited, Tier1LimitedLossAbsorbing, Tier2PaidUp, Tier2NonPaidUp];

    public static string Normalize(string? value) => Normalize(value, out _);

    /// <summary>
    /// Drops every character that is not a letter or digit and upper-cases the rest before
    /// matching. "tier-1 limited", "T1 L" and "Tier1Limited" therefore all give Tier 1 Limited.
    /// Null, empty or unrecognised input gives an empty string. legacy is set only for bare Tier 1
    /// or T1, read as Unlimited, and bare Tier 2 or T2, read as Paid-Up.
    /// </summary>
    public static string Normalize(string? value, out bool legacy)
    {
        legacy = false;
        // ToUpperInvariant keeps matching independent of the current culture's casing rules.
        var key = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return key switch
        {
            "TIER1UNLIMITED" or "T1UNLIMITED" or "T1U" => Tier1Unlimited,
            "TIER1LIMITED" or "T1LIMITED" or "T1L" => Tier1Limited,
            "TIER1LIMITEDWITHPRINCIPALLOSSABSORBENCY" or "TIER1LIMITEDPRINCIPALLOSSABSORBENCY"
                or "TIER1LIMITEDPLAM" or "T1LPLAM" => Tier1LimitedLossAbsorbing,
            "TIER2PAIDUP" or "T2PAIDUP" or "T2PU" => Tier2PaidUp,
            "TIER2NONPAIDUP" or "TIER2NOTPAIDUP" or "T2NONPAIDUP" or "T2NPU" => Tier2NonPaidUp,
            "TIER1" or "T1" => Set(out legacy, Tier1Unlimited),
            "TIER2" or "T2" => Set(out legacy, Tier2PaidUp),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Only Tier 1 Unlimited is in MAV net assets by default. The match is exact and ordinal, so a
    /// non-canonical label such as "T1U" returns false.
    /// </summary>
    public static bool DefaultInMavNetAssets(string canonicalTier) =>
        canonicalTier == Tier1Unlimited;

    /// <summary>
    /// Lets a switch arm assign the out flag and yield its result in one expression.
    /// </summary>
    private static string Set(out bool flag, string value)
    {
        flag = true;
        return value;
    }
}

/// <summary>
/// Holds per-tier amounts, the limits applied to them and the resulting eligible amounts.
/// CapitalResourceMultiplier starts at 1 rather than 0.
/// </summary>
public sealed class IcsCapitalTieringResult
{
    public bool Applied { get; set; }
    public bool Mutual { get; set; }
    public bool LimitsOverridden { get; set; }
    public double RequirementBase { get; set; }
    public double Tier1Unlimited { get; set; }
    public double Tier1Limited { get; set; }
    public double Tier1LimitedLossAbsorbing { get; set; }
    public double Tier2PaidUp { get; set; }
    public double Tier2NonPaidUp { get; set; }
    public double BeforeLimits { get; set; }
    public double Tier1LimitedLimit { get; set; }
    public double Tier1LimitedLossAbsorbingLimit { get; set; }
    public double Tier2Limit { get; set; }
    public double Tier2NonPaidUpLimit { get; set; }
    /// <summary>
    /// Null means no combined limit applies, as in IcsCapitalLimits.Tier1LimitedAndTier2.
    /// </summary>
    public double? Tier1LimitedAndTier2Limit { get; set; }
    public bool ExcessTier1LimitedCountsAsTier2 { get; set; }
    public double EligibleTier1Limited { get; set; }
    public double EligibleTier1LimitedLossAbsorbing { get; set; }
    public double ExcessTier1Limited { get; set; }
    public double ExcessTier1LimitedAsTier2 { get; set; }
    public double EligibleTier2NonPaidUp { get; set; }
    public double Tier2BeforeLimit { get; set; }
    public double EligibleTier2 { get; set; }
    public double Eligible { get; set; }
    public double ExcludedByLimits { get; set; }
    public double CapitalResourceMultiplier { get; set; } = 1d;
    public string Status { get; set; } = string.Empty;
}

public sealed class IcsCapitalReconciliationResult
{
    /// <summary>
    /// Starts false; the amounts carry no meaning until a producer sets it.
    /// </summary>
    public bool Available { get; set; }
    public double MavNetAssets { get; set; }
    public double Deductions { get; set; }
    public double InstrumentsOutsideMavNetAssets { get; set; }
    public double ResourcesInMavNetAssets { get; set; }
    public double ReconcilingDifference { get; set; }
    public double SuppliedCapitalResources { get; set; }
    public double MultiplierAdjustment { get; set; }
    public double CapitalResourcesBeforeTierLimits { get; set; }
    public double ExcludedByTierLimits { get; set; }
    public double EligibleCapitalResources { get; set; }
    public string MavBasis { get; set; } = string.Empty;
}

public sealed class IcsMavBalanceSheetLine
{
    public string Line { get; set; } = string.Empty;
    public double Calculated { get; set; }
    public double? Supplied { get; set; }
    public double Used { get; set; }
    /// <summary>
    /// Supplied minus calculated, or null when nothing was supplied. Supplied 105 with Calculated
    /// 100 gives 5.
    /// </summary>
    public double? Difference => Supplied is null ? null : Supplied.Value - Calculated;
    public string Basis { get; set; } = string.Empty;
}

public sealed class IcsAssetInterestAuditRow
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double BaseValue { get; set; }
    public double? ModelBaseValue { get; set; }
    public double? MeanReversionValue { get; set; }
    public double? UpValue { get; set; }
    public double? DownValue { get; set; }
    /// <summary>
    /// Each signed loss is the base value minus the scenario value, so it is positive when the
    /// scenario value is lower. Base 100 and Up 97 give an up loss of 3. All three are null unless
    /// Available holds.
    /// </summary>
    public double? SignedMeanReversionLoss => Available ? BaseValue - MeanReversionValue : null;
    public double? SignedUpLoss => Available ? BaseValue - UpValue : null;
    public double? SignedDownLoss => Available ? BaseValue - DownValue : null;
    public double? PricingSpread { get; set; }
    public double? BaseReconciliationDifference { get; set; }
    public int BaseCashflowCount { get; set; }
    public int MeanReversionCashflowCount { get; set; }
    public int UpCashflowCount { get; set; }
    public int DownCashflowCount { get; set; }
    public bool UsesApproximation { get; set; }
    public IcsCalculationStatus Status { get; set; }
    /// <summary>
    /// Requires the base value and all four nullable values to be present and finite.
    /// ModelBaseValue is required even though no loss formula uses it.
    /// </summary>
    public bool Available =>
        double.IsFinite(BaseValue)
        && ModelBaseValue is double model && double.IsFinite(model)
        && MeanReversionValue is double meanReversion && double.IsFinite(meanReversion)
        && UpValue is double up && double.IsFinite(up)
        && DownValue is double down && double.IsFinite(down);
    /// <summary>
    /// Starts as "Not calculated" until a pricing step sets it.
    /// </summary>
    public string PricingMethod { get; set; } = "Not calculated";
    public string CurveFamily { get; set; } = string.Empty;
    public List<IcsCoverageIssue> BusinessIssues { get; set; } = [];
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public sealed class IcsDerivativeInterestCurrencyResult
{
    public string Currency { get; set; } = string.Empty;
    public double BaseValue { get; set; }
    public double MeanReversionValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    /// <summary>
    /// Unlike the asset row, these losses are not nullable and are computed whatever the inputs.
    /// </summary>
    public double SignedMeanLoss => BaseValue - MeanReversionValue;
    public double SignedUpLoss => BaseValue - InterestUpValue;
    public double SignedDownLoss => BaseValue - InterestDownValue;
}

public class IcsDerivativeInterestAuditRow
{
    public string Currency { get; set; } = string.Empty;
    public double BaseValue { get; set; }
    public double? ModelBaseValue { get; set; }
    public double? CalibrationResidual { get; set; }
    public double MeanReversionValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    public bool Available { get; set; }
    public bool CurvesGoverned { get; set; }
    public bool CompatibilityFallback { get; set; }
    public bool UsesApproximation { get; set; }
    public bool CurveExtensionUsed { get; set; }
    public List<IcsCoverageIssue> BusinessIssues { get; set; } = [];
    /// <summary>
    /// Derived from Available, so the two cannot disagree.
    /// </summary>
    public string Availability => !Available ? "Unavailable" : "Calculated";
    public string PricingMethod { get; set; } = "Unavailable";
    public string Note { get; set; } = string.Empty;
    public List<IcsDerivativeInterestCurrencyResult> CurrencyScenarios { get; set; } = [];
    /// <summary>
    /// Complete needs all four conditions. A missing value, ungoverned curves, a compatibility
    /// fallback or an approximation each make the row Partial.
    /// </summary>
    public IcsCalculationStatus Status =>
        Available && CurvesGoverned && !CompatibilityFallback && !UsesApproximation
            ? IcsCalculationStatus.Complete
            : IcsCalculationStatus.Partial;
}

/// <summary>
/// Standardised 46.18 credit-equivalent audit for a reported derivative line.
/// </summary>
public sealed class IcsDerivativeCreditAuditRow
{
    public int? RatingCategory { get; set; }
    public double? EffectiveNotionalBase { get; set; }
    public double? ReplacementCost { get; set; }
    public double? AddOnFactor { get; set; }
    public double? PotentialFutureExposure { get; set; }
    public double? GrossCreditEquivalentAmount { get; set; }
    public double? CollateralValue { get; set; }
    public double? CollateralHaircut { get; set; }
    public double? RecognisedCollateral { get; set; }
    public double? CreditEquivalentAmount { get; set; }
    public double? EffectiveMaturityYears { get; set; }
    public double? Factor { get; set; }
    public double? Charge { get; set; }
    /// <summary>
    /// Depends only on Charge. A row can carry intermediate amounts and still report Unavailable
    /// until a charge is set.
    /// </summary>
    public bool Available => Charge is not null;
    public string Availability => !Available ? "Unavailable" : "Calculated";
    public List<IcsCoverageIssue> BusinessIssues { get; set; } = [];
    public string Method { get; set; } = "Unavailable";
    public string ExposureClass { get; set; } = string.Empty;
    public string AddOnCategory { get; set; } = string.Empty;
    public string Counterparty { get; set; } = string.Empty;
    public string CounterpartyGroup { get; set; } = string.Empty;
    public string MaturityBasis { get; set; } = string.Empty;
    public string FactorReference { get; set; } = string.Empty;
    public string MaturityBand { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// Set independently of Available, and Partial until a producer sets it.
    /// </summary>
    public IcsCalculationStatus Status { get; set; } = IcsCalculationStatus.Partial;
}

/// <summary>
/// Optional SA(CE)R inputs and ALVIRIO audit controls. Omitted values are reported
/// as explicit ALVIRIO assumptions or as incomplete coverage; no market-regime
/// classification is inferred.
/// </summary>
public sealed class IcsDerivativeCreditSettings
{
    public int? RatingCategory { get; set; }
    /// <summary>
    /// Unset inputs fall back to these defaults: Corporate exposure class, one remaining principal
    /// exchange and the "Auto" add-on category.
    /// </summary>
    public string ExposureClass { get; set; } = IcsCreditExposureClasses.Corporate;
    public bool InDefault { get; set; }
    public double? EffectiveNotionalBase { get; set; }
    public double? EffectiveMaturityYears { get; set; }
    public int RemainingPrincipalExchanges { get; set; } = 1;
    public bool ResetToZeroEligible { get; set; }
    public double? NextResetYears { get; set; }
    public string AddOnCategory { get; set; } = "Auto";
    public int? ReferenceRatingCategory { get; set; }
    public string ReferenceExposureClass { get; set; } = IcsCreditExposureClasses.Corporate;
    public double? CollateralValueBase { get; set; }
    public double? CollateralHaircut { get; set; }
    public bool CollateralEligible { get; set; }
    /// <summary>
    /// Valuation date used in the effective-maturity calculation. This must not
    /// alter the run's calibration AsOfDate.
    /// </summary>
    public DateTime? AsOfDate { get; set; }
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Shallow like IcsParameterSettings.Copy. Every member is a value type, nullable value or
    /// string, so the copy shares no mutable state.
    /// </summary>
    public IcsDerivativeCreditSettings Copy() => (IcsDerivativeCreditSettings)MemberwiseClone();
}

public sealed class IcsCurvePoint
{
    public IcsCurveType CurveType { get; set; }
    public IcsLiabilityBucket Bucket { get; set; }
    /// <summary>
    /// A point built without these values gets GBP and a one-year tenor.
    /// </summary>
    public string Currency { get; set; } = "GBP";
    /// <summary>Optional scenario identifier for curves with the same type and tenor.</summary>
    public string CurveSetId { get; set; } = string.Empty;
    /// <summary>Tenor measured in decimal years.</summary>
    public double TenorYears { get; set; } = 1;
    public double Rate { get; set; }
    public DateTime? AsOfDate { get; set; }
    /// <summary>Scenario parallel shift injected at read time; not written when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double ScenarioRateShift { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Basis { get; set; } = string.Empty;
}

/// <summary>
/// All below holds each of the 17 constants exactly once, though not in declaration order.
/// </summary>
public static class IcsCreditExposureClasses
{
    public const string NotApplicable = "Not applicable";
    public const string Corporate = "Corporate";
    public const string Reinsurance = "Reinsurance";
    public const string Infrastructure = "Infrastructure";
    public const string Securitisation = "Securitisation";
    public const string Resecuritisation = "Resecuritisation";
    public const string PublicSector = "Public sector";
    public const string Sovereign = "Sovereign";
    public const string MultilateralDevelopmentBank = "Multilateral development bank";
    public const string Supranational = "Supranational organisation";
    public const string ResidentialMortgage = "Residential mortgage";
    public const string CommercialMortgage = "Commercial mortgage";
    public const string AgriculturalMortgage = "Agricultural mortgage";
    public const string Other = "Other";
    public const string PolicyLoan = "Policy loan";
    public const string ShortTermRegulatedBank =
        "Short-term regulated bank";
    public const string AgentBrokerReceivable = "Agent / broker receivable";

    /// <summary>
    /// Explicitly selectable exposure classes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [
        NotApplicable, Corporate,
        Reinsurance, Infrastructure, Securitisation, Resecuritisation,
        PublicSector, Sovereign, ResidentialMortgage, CommercialMortgage, Other,
        PolicyLoan, ShortTermRegulatedBank, AgentBrokerReceivable,
        AgriculturalMortgage, MultilateralDevelopmentBank, Supranational
    ];
}

public static class IcsEquityCategories
{
    public const string None = "None";
    public const string Listed = "Listed equity";
    public const string Infrastructure = "Infrastructure equity";
    public const string HybridDebtPreference = "Hybrid debt / preference shares";
    public const string Other = "Other equity";

    /// <summary>
    /// Lists every category, with None first.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [None, Listed, Infrastructure, HybridDebtPreference, Other];

    /// <summary>
    /// Trims the input and ignores case, then returns the canonical spelling, so " listed EQUITY "
    /// gives "Listed equity". Unlike IcsCapitalTiers.Normalize it keeps inner punctuation, so
    /// "Listed-equity" does not match. Null or unmatched input gives None rather than an empty
    /// string.
    /// </summary>
    public static string Normalize(string? value) =>
        All.FirstOrDefault(x => x.Equals((value ?? string.Empty).Trim(),
            StringComparison.OrdinalIgnoreCase)) ?? None;
}
