using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MimeNo.Engine.Bermuda.SbaV1;

public sealed record SbaTrial(bool Feasible, double TerminalCash, double TerminalCollateral,
    double MinimumCash, string FirstFailureDate, double Deficit, List<SbaLedgerRow> Ledger)
{
    /// <summary>
    /// Trajectories are kept in memory for reports but left out of the serialized package to keep
    /// it small.
    /// </summary>
    [JsonIgnore]
    public List<SbaAssetProjectionRow> AssetTrajectory { get; init; } = [];
    [JsonIgnore]
    public List<SbaAllocationProjectionRow> AllocationTrajectory { get; init; } = [];
}

public sealed class SbaScenarioResult
{
    public string Scenario { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Null when no feasible required-asset amount was found; check Status before reading it.
    /// </summary>
    public double? RequiredAssets { get; set; }
    public double? FeasibleUpperBound { get; set; }
    public double InfeasibleLowerBound { get; set; }
    public int Iterations { get; set; }
    public int Evaluations { get; set; }
    public bool? BoundaryBelowFeasible { get; set; }
    public SbaTrial? Trial { get; set; }
    public string Message { get; set; } = "";
}

public sealed class SbaPoolResult
{
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Status { get; set; } = "";
    public List<SbaScenarioResult> Scenarios { get; set; } = new();
    public double? BaseRequiredAssets { get; set; }
    public double? WorstRequiredAssets { get; set; }
    public string? BindingScenario { get; set; }
}

public sealed record SbaAssetCalibration(string AssetId, double ContinuousSpread, double PriceResidual);

public sealed class SbaComplianceCheck
{
    public string Area { get; set; } = "";
    public string Status { get; set; } = "";
    public string Evidence { get; set; } = "";
}

public sealed class SbaLiquidityProjectionResult
{
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public string ProjectionSet { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Horizon { get; set; } = "";
    public int HorizonDays { get; set; }
    public string Section { get; set; } = "";
    public string LineItem { get; set; } = "";
    public double Amount { get; set; }
}

public sealed class SbaLiquiditySourceResult
{
    public string Pool { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Bucket { get; set; } = "";
    public double GrossValue { get; set; }
    public double HaircutPct { get; set; }
    public double AvailableValue { get; set; }
    public bool AffiliateRelated { get; set; }
    public string Horizon { get; set; } = "";
}

public sealed class SbaLapseProfileResult
{
    public string Region { get; set; } = "";
    public string BscrCategory { get; set; } = "";
    public string Product { get; set; } = "";
    public double ThreeTimesBaseLapsePct { get; set; }
    public double? BmaFloor { get; set; }
    public double CurrentSbaBel { get; set; }
    public double CurrentStandardApproachBel { get; set; }
    public double PriorSbaBel { get; set; }
    public double PriorStandardApproachBel { get; set; }
    public double AccountValue { get; set; }
    public double CashSurrenderValue { get; set; }
    public double RequiredCapitalWithoutManagementActions { get; set; }
    public double RequiredCapitalWithManagementActions { get; set; }
    public double PriorYearLapsePayments { get; set; }
    public double CurrentYearLapsePayments { get; set; }
    public double TimeRestraintNormalDays { get; set; }
    public double TimeRestraintStressedDays { get; set; }
    public string EvidenceReference { get; set; } = "";
}

public sealed class SbaAnalysisOfChangeResult
{
    public string Pool { get; set; } = "";
    public int Step { get; set; }
    public string Description { get; set; } = "";
    public double? BelAfterStep { get; set; }
    public double? Change { get; set; }
    public double? Percentage { get; set; }
    public string Method { get; set; } = "";
    public double? ImpliedSbaSpread { get; set; }
    public bool ReconcilesToCalculatedClosingBel { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>The complete result package written by the full SBA study.</summary>
public sealed class BermudaSbaResultPackage
{
    public string EngineVersion { get; set; } = "2.0.0-compliance-framework-native";
    public string Status { get; set; } = "";
    public string FilingReadiness { get; set; } = "Evidence incomplete";
    public string ValuationDate { get; set; } = "";
    public string Currency { get; set; } = "";
    public string ReportingCurrency { get; set; } = "";
    public double? BaseRequiredAssets { get; set; }
    public double? SbaRequiredAssets { get; set; }
    /// <summary>
    /// Pools are not netted against each other: each pool's worst scenario is taken and summed
    /// after currency conversion.
    /// </summary>
    public string Aggregation { get; set; } = "Each non-fungible pool maximum, converted to the configured reporting currency; no BSCR offset";
    public List<SbaPoolResult> Pools { get; set; } = new();
    /// <summary>Asset-level certification evidence. It is not an additional scenario: every contractual scenario applies to every security.</summary>
    public List<SbaAssetCalibration> AssetCalibration { get; set; } = new();
    public List<SbaComplianceCheck> ComplianceChecks { get; set; } = new();
    public List<SbaLiquidityProjectionResult> LiquidityProjection { get; set; } = new();
    public List<SbaLiquiditySourceResult> LiquiditySources { get; set; } = new();
    public List<SbaLapseProfileResult> LapseProfile { get; set; } = new();
    public List<SbaAnalysisOfChangeResult> AnalysisOfChange { get; set; } = new();
    public List<string> LiabilityIds { get; set; } = new();
    public List<SbaShockSensitivityResult> BscrShockSensitivities { get; set; } = new();
    public List<string> CurveWarnings { get; set; } = new();
    public string[] Limitations { get; set; } = [
        "Structured assets and derivatives need insurer-supplied, scenario-specific projection cashflows or settlement/collateral schedules; no waterfall or derivative models are built in",
        "Liquidity stresses and haircuts are insurer-defined inputs",
        "Analysis of Change needs prior-period model runs or estimates supplied by the user",
        "Full entered liability runoff is used; actuarial contract boundaries and policy classifications remain user-controlled"];
}

public sealed class SbaShockSensitivityResult
{
    public string Shock { get; set; } = "";
    public string Status { get; set; } = "";
    public double? OpeningAssetValue { get; set; }
    public double? UnshockedOpeningAssetValue { get; set; }
    public double? OpeningAssetValueChange { get; set; }
    public double? BaseRequiredAssets { get; set; }
    public double? SbaRequiredAssets { get; set; }
    public double? UnshockedSbaRequiredAssets { get; set; }
    public double? SbaRequiredAssetsChange { get; set; }
    public string BindingScenarios { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Optional progress snapshot emitted at most once per completed scenario (and once
/// at the end). All values are deterministic counts; nothing here touches the wall clock.</summary>
public sealed record SbaProgress(string Message, int CompletedScenarios, int TotalScenarios)
{
    /// <summary>
    /// Zero total scenarios gives 0 percent instead of dividing by zero.
    /// </summary>
    public double Percent => TotalScenarios > 0 ? 100.0 * CompletedScenarios / TotalScenarios : 0.0;
}

/// <summary>Single, auditable definitions of "exempt from the BSCR interest-rate and equity
/// risk charges" (Appendix E.2.b). The set is closed: an asset is exempt only because a
/// supported ground was chosen AND that ground can actually be demonstrated from the
/// securities file. A CreditCostExempt flag that cannot be demonstrated is not exempt — the
/// asset is scored at full component risk, the conservative direction — so a
/// misclassification can never manufacture a risk-free rate of return.</summary>
public static class SbaCreditCostExemption
{
    /// <summary>The only current inputs that can be government or sovereign bonds.</summary>
    public const string GovernmentBond = "Government bond";

    /// <summary>A separately approved investment. BMA approval cannot be inferred by the
    /// engine, so this reason is valid only with a recorded approval reference.</summary>
    public const string BmaApproved = "BMA approved";

    /// <summary>The supported grounds, as written by users, CSV files and input reviews.</summary>
    public static readonly IReadOnlyList<string> SupportedReasons = [GovernmentBond, BmaApproved];

    /// <summary>True when the asset is exempt from the interest-rate and equity component
    /// risk charges: a Cash row, or a CreditCostExempt row on which <see cref="Check"/> is
    /// Supported. Unsupported markings do not shield the spread.</summary>
    public static bool Applies(SbaAsset asset)
        => asset.Kind == "Cash" || (asset.CreditCostExempt && Check(asset).Supported);

    /// <summary>Whether the marking is supported, and if not, exactly why — the named gap a
    /// finding reports.</summary>
    public static (bool Supported, string Detail) Check(SbaAsset asset)
    {
        // Only an explicit CreditCostExempt marking can be supported; Cash rows are exempt through
        // Applies without ever reaching this check.
        if (!asset.CreditCostExempt)
            return (false, "not marked exempt");
        // Normalizing first lets the equivalent spellings reach the two supported branches; any
        // other text falls through to the unsupported result.
        var reason = Normalize(asset.CreditCostExemptReason);
        // A government reason needs corroboration from the asset class, so a mislabelled corporate
        // is scored at full component risk.
        if (reason == GovernmentBond)
            return IsGovernment(asset.AssetClass)
                ? (true, GovernmentBond)
                : (false, "the reason is " + GovernmentBond + " but the asset class is "
                    + (string.IsNullOrWhiteSpace(asset.AssetClass) ? "blank" : asset.AssetClass.Trim()));
        // Approval cannot be checked by the engine, so only a non-blank approval reference is
        // required; its content is not validated.
        if (reason == BmaApproved)
            return !string.IsNullOrWhiteSpace(asset.CreditApprovalReference)
                ? (true, BmaApproved)
                : (false, "the reason is " + BmaApproved + " but no approval reference is entered");
        // The detail text echoes the entered reason trimmed, so a finding names exactly what the
        // user typed.
        return (false, string.IsNullOrWhiteSpace(asset.CreditCostExemptReason)
            ? "no reason entered"
            : "unsupported reason '" + asset.CreditCostExemptReason.Trim() + "'");
    }

    /// <summary>Maps equivalent supported spellings to a supported canonical value. Existing
    /// user wording such as <c>Government / Sovereign</c> and <c>Approved by the BMA</c>
    /// remains readable, while <see cref="Check"/> still requires demonstrable evidence.</summary>
    public static string Normalize(string? reason)
    {
        var trimmed = (reason ?? string.Empty).Trim();
        // Hyphens and underscores become spaces and case is ignored, so "sovereign_bond" and
        // "Sovereign-Bond" both match "SOVEREIGN BOND"; inner spacing must otherwise match
        // exactly.
        var token = trimmed.ToUpperInvariant().Replace("-", " ", StringComparison.Ordinal).Replace("_", " ", StringComparison.Ordinal);
        return token switch
        {
            "GOVERNMENT BOND" or "GOVERNMENT" or "SOVEREIGN" or "SOVEREIGN BOND" or "GOVERNMENT / SOVEREIGN" => GovernmentBond,
            "BMA APPROVED" or "BMA APPROVAL" or "APPROVED" or "APPROVED BY THE BMA" => BmaApproved,
            _ => trimmed
        };
    }

    private static bool IsGovernment(string? assetClass)
    {
        // Substring matching means any class containing these words counts as government, unless
        // the word is negated with a "NON" prefix, such as "Non-government agency".
        var c = (assetClass ?? string.Empty).ToUpperInvariant();
        return HasUnnegated(c, "SOVEREIGN") || HasUnnegated(c, "GOVERNMENT")
            || HasUnnegated(c, "TREASURY") || HasUnnegated(c, "GILT")
            || HasUnnegated(c, "PUBLIC SECTOR") || HasUnnegated(c, "SUPRANATIONAL");
    }

    private static bool HasUnnegated(string c, string word)
    {
        for (var i = c.IndexOf(word, StringComparison.Ordinal); i >= 0;
             i = c.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            if (!c[..i].TrimEnd(' ', '-', '_').EndsWith("NON", StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}

/// <summary>Floating-rate coupon projection for the SBA projection schedules. A floating
/// coupon is resolved on the scenario-shocked index curve the discounts use (the BSCR
/// interest-rate shock widens it too) and added to the contractual coupon for the accrual
/// period. A forward is <c>(D(t1)/D(t2) - 1)/(t2 - t1)</c>, so the rate is model-invariant
/// across the interpolation methods and compounds consistently — a zero-spread floater
/// reprices at exactly par.</summary>
internal static class SbaFloatingCoupons
{
    /// <summary>Adds the resolved floating amount to each coupon flow of an instrument carrying
    /// floating markers; non-floating and zero-notional instruments are returned unchanged.</summary>
    internal static IReadOnlyList<SbaCashflow> Project(string valuationDate, BermudaSbaCurveProvider curves,
        SbaAsset asset, string scenario, IReadOnlyList<SbaCashflow> flows)
    {
        // The Any pre-check returns the caller's list itself, not a copy, when nothing would
        // change; callers must not rely on getting a fresh list.
        if (!asset.IsFloating || !flows.Any(x => x.FloatingNotional != 0 && x.AccrualYears > 0))
            return flows;
        var result = new List<SbaCashflow>(flows.Count);
        foreach (var cf in flows)
        {
            // Flows with no floating notional or no positive accrual keep their contractual
            // amounts, so principal, fees and fixed coupons pass through in the same order as the
            // input.
            if (cf.FloatingNotional == 0 || cf.AccrualYears <= 0)
            {
                result.Add(cf);
                continue;
            }
            // A blank accrual start means the period is treated as resetting on the valuation
            // date.
            var start = string.IsNullOrWhiteSpace(cf.AccrualStart) ? valuationDate : cf.AccrualStart;
            // A period that began before the valuation date gives negative years; clamping to zero
            // makes it reset at the valuation date, which also lets the current fixing apply in
            // IndexRate.
            var startYears = Math.Max(0, SharedProjectionKernel.Years(valuationDate, start));
            var rate = IndexRate(curves, asset, scenario, startYears, cf.AccrualYears);
            // Example: notional 1,000,000 at a 4% forward over 0.5 years adds 1,000,000 × 0.04 ×
            // 0.5 = 20,000 to both Interest and Amount.
            var floating = cf.FloatingNotional * rate * cf.AccrualYears;
            // A NaN or infinite coupon from a broken curve is thrown rather than carried into the
            // ledger, where it would poison every later cash balance.
            if (!double.IsFinite(floating))
                throw new ArithmeticException("Floating coupon is not finite: " + asset.Id);
            // Interest and Amount must move by the same floating amount so the total stays
            // consistent with its components.
            result.Add(Copy(cf, cf.Interest + floating, cf.Amount + floating));
        }
        return result;
    }

    /// <summary>The scenario forward over the accrual window, the reset date being the
    /// accrual start (or the valuation date for a period in progress — the native, deliberate
    /// assumption: no in-arrears lookback for a period that began before the valuation date).</summary>
    internal static double IndexRate(BermudaSbaCurveProvider curves, SbaAsset asset, string scenario,
        double startYears, double accrualYears)
    {
        // The recorded fixing replaces the curve only for a period resetting at (within 1e-9 years
        // of) the valuation date; a non-finite fixing falls back to the scenario forward, so the
        // scenario shock never alters an already-fixed rate.
        if (startYears <= 1e-09 && asset.CurrentIndexFixing is { } fixing && double.IsFinite(fixing))
            return fixing;
        var currency = asset.Currency;
        // The forward is taken from 0 to accrualYears on the curve viewed from startYears, so the
        // tenor argument is measured from the reset date, not from the valuation date.
        return FloatingRateProjection.ForwardRate(tenor => curves.Rate(currency, scenario, startYears, tenor),
            0, accrualYears);
    }

    /// <summary>
    /// Every field except Interest and Amount is copied across; a field added to SbaCashflow must
    /// be added here too or it is lost from projected floating flows.
    /// </summary>
    private static SbaCashflow Copy(SbaCashflow cf, double interest, double amount)
        => new()
        {
            Date = cf.Date, Scenario = cf.Scenario, Amount = amount, Interest = interest,
            Principal = cf.Principal, Prepayment = cf.Prepayment, CallRedemption = cf.CallRedemption,
            Recovery = cf.Recovery, Fees = cf.Fees, Benefits = cf.Benefits, Premiums = cf.Premiums,
            Expenses = cf.Expenses, ReinsuranceIn = cf.ReinsuranceIn, ReinsuranceOut = cf.ReinsuranceOut,
            AccrualStart = cf.AccrualStart, AccrualYears = cf.AccrualYears, FloatingNotional = cf.FloatingNotional
        };
}
