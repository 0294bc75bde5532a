namespace MimeNo.Models;

using System;
using System.Collections.Generic;
using System.Linq;

public static class InflationSwapStructures
{
    public const string YearOnYear = "Year-on-year";
    public const string ZeroCoupon = "Zero coupon";
    public static readonly string[] All = { YearOnYear, ZeroCoupon };
    /// <summary>
    /// Hyphens and underscores become spaces before matching, so "year-on-year", "YEAR_ON_YEAR" and
    /// "Year on year" all match. Null or blank input counts as recognised Year-on-year and returns
    /// true.
    /// </summary>
    public static bool TryNormalize(string? value, out string structure)
    {
        string text = (value ?? string.Empty).Trim().Replace('-', ' ').Replace('_', ' ');
        if (text.Length == 0 || text.Equals("Year on year", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("YoY", StringComparison.OrdinalIgnoreCase) || text.Equals("Periodic", StringComparison.OrdinalIgnoreCase))
        { structure = YearOnYear; return true; }
        if (text.Equals(ZeroCoupon, StringComparison.OrdinalIgnoreCase) ||
            text.Equals("ZC", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("Zerocoupon", StringComparison.OrdinalIgnoreCase))
        { structure = ZeroCoupon; return true; }
        // Unrecognised text still outputs Year-on-year but returns false, so only a TryNormalize
        // caller can tell it from a real match.
        structure = YearOnYear; return false;
    }
    /// <summary>
    /// The success flag is discarded here, so unknown values quietly become Year-on-year.
    /// </summary>
    public static string Normalize(string? value) { TryNormalize(value, out var structure); return structure; }
    /// <summary>
    /// Compares against the canonical constant, which Normalize always returns exactly, so ordinal
    /// equality is enough.
    /// </summary>
    public static bool IsZeroCoupon(string? value) => Normalize(value) == ZeroCoupon;
}

/// <summary>
/// A bounded spread-stress node inside a projection calibration set.  The target
/// and CQS band select which credit bonds receive the projection-year spread stress;
/// PRA LIST 2025 uses Corporate/Other-Non-Sovereign bonds with CQS bands.
/// CIC remains selectable and is optional.
/// 
/// Downgrade and default fields are calibration inputs: PRA LIST 2025 prescribes
/// set shares which migrate one CQS notch at the next milestone, cumulative default
/// rates per CQS band, 40% recoveries, and specified spread differentials.
/// </summary>
public sealed class ProjectionSpreadShockInput
{
    public string ScenarioId { get; set; } = string.Empty;
    public string ComponentId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public double ProjectionYear { get; set; }
    public string Target { get; set; } = "All credit";
    public string ShockMode { get; set; } = "Additive shock";
    public double SpreadBp { get; set; }
    /// <summary>
    /// Null CQS or CIC bounds leave that band dimension open.
    /// </summary>
    public int? CqsFrom { get; set; }
    public int? CqsTo { get; set; }
    public int? CicFrom { get; set; }
    public int? CicTo { get; set; }
    public string Currency { get; set; } = string.Empty;

    // PRA/LIST style state transition mechanics.  These are optional and zero
    // unless populated.
    public double DowngradeShare { get; set; }
    /// <summary>
    /// One notch is the default step; the PRA preset also sets it explicitly to 1.
    /// </summary>
    public int DowngradeCqsSteps { get; set; } = 1;
    public double DowngradedSpreadBp { get; set; }
    public double DefaultRate { get; set; }
    /// <summary>
    /// A 0.40 recovery is the default, matching the PRA preset value.
    /// </summary>
    public double RecoveryRate { get; set; } = .40;
    public double RebalancedShare { get; set; }
    public double RebalancingSpreadDifferentialBp { get; set; }

    // Calibration node interpolated between projection milestones.
    public string Interpolation { get; set; } = "Linear";
    public string Source { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// A bounded equity-stress node inside a projection calibration set.  Target
/// selects the equity or property segment; the optional CIC band narrows the node.
/// </summary>
public sealed class ProjectionEquityShockInput
{
    public string ScenarioId { get; set; } = string.Empty;
    public string ComponentId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public double ProjectionYear { get; set; }
    public string Target { get; set; } = "All equity";
    public string ShockMode { get; set; } = "Level shock";
    /// <summary>
    /// ShockPercent is a fraction despite its name, for example -0.30 for a 30% fall.
    /// </summary>
    public double ShockPercent { get; set; }
    public double ReturnAdjustmentBp { get; set; }
    public int? CicFrom { get; set; }
    public int? CicTo { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Interpolation { get; set; } = "Linear";
    public string Source { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}


/// <summary>
/// Controls how shocked yields enter carried-forward fixed-income cashflows.
/// 
/// Forward roll + shock:
/// the base forward curve is rolled and the point-in-time shock applied.
/// 
/// Direct projected curve:
/// a projected curve is used directly at each projection milestone.
/// </summary>
public static class ProjectionCurveConstructionModes
{
    public const string ForwardRollPlusShock   = "Forward roll + shock";
    public const string DirectProjectedCurve   = "Direct projected curve";

    public static readonly IReadOnlyList<string> All = new[]
    {
        ForwardRollPlusShock,
        DirectProjectedCurve
    };

    /// <summary>
    /// Matching trims the input and ignores case, and null is treated as empty, which is not in the
    /// list. The same rule applies to the other IsSupported methods.
    /// </summary>
    public static bool IsSupported(string? value)
        => All.Any(x => x.Equals((value ?? string.Empty).Trim(),
                                 StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Controls how scenario spread nodes interact with base spreads.
/// 
/// Hold base spreads (default).
/// </summary>
public static class ProjectionSpreadModes
{
    /// <summary>
    /// This is the only spread mode, so any other value fails IsSupported.
    /// </summary>
    public const string HoldBaseSpreads = "Hold base spreads";

    public static readonly IReadOnlyList<string> All = new[]
    {
        HoldBaseSpreads
    };

    public static bool IsSupported(string? value)
        => All.Any(x => x.Equals((value ?? string.Empty).Trim(),
                                 StringComparison.OrdinalIgnoreCase));
}

public static class ProjectionNonFixedIncomeReturnModes
{
    public const string FlatCarry = "Flat carry";
    public const string ProjectedRfr = "Projected RFR";
    public const string ProjectedRfrPlusPremium = "Projected RFR + premium";
    public const string FixedAnnualReturn = "Fixed annual return";
    public static readonly IReadOnlyList<string> All = new[] { FlatCarry, ProjectedRfr, ProjectedRfrPlusPremium, FixedAnnualReturn };
    public static bool IsSupported(string? value) => All.Any(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
}

public static class ProjectionCapitalManagementModes
{
    /// <summary>
    /// "None" is the value the PRA preset uses for capital management.
    /// </summary>
    public const string None = "None";
    public const string ExcessAboveTargetSolvencyRatio = "Excess above target ALVIRIO ratio";
    public static readonly IReadOnlyList<string> All = new[] { None, ExcessAboveTargetSolvencyRatio };
    public static bool IsSupported(string? value) => All.Any(x => x.Equals((value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Projection-time asset pool assignment.  Policyholder-linked and operating
/// assets do not participate in the shareholder strategic asset allocation.
/// </summary>
public static class ProjectionAssetPools
{
    public const string FixedIncome = "Fixed income";
    public const string Cash = "Cash / deposits";
    public const string GrowthAssets = "Growth assets";
    public const string CiuGrowth = "CIU - growth";
    public const string CiuFixedIncome = "CIU - fixed income";
    public const string CiuMixedReal = "CIU - mixed / real assets";
    public const string Participations = "Participations / related undertakings";
    public const string PolicyholderLinked = "Unit-linked / separate account";
    public const string OperatingAssets = "Operating assets / receivables / DTA";
    public const string OtherInvestments = "Other investments";

    public static readonly IReadOnlyList<string> All = new[]
    {
        FixedIncome,
        Cash,
        GrowthAssets,
        CiuGrowth,
        CiuFixedIncome,
        CiuMixedReal,
        Participations,
        PolicyholderLinked,
        OperatingAssets,
        OtherInvestments
    };

    /// <summary>
    /// Unlike IsSupported, this check does not trim, so padded text does not match and the asset
    /// counts as shareholder BRATEDOR.
    /// </summary>
    public static bool IsPolicyholderLinked(string? value)
        => string.Equals(value, PolicyholderLinked, StringComparison.OrdinalIgnoreCase);

    public static bool IsOperating(string? value)
        => string.Equals(value, OperatingAssets, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, unknown and unlisted values all count as participating; only the two named pools are
    /// excluded.
    /// </summary>
    public static bool ParticipatesInShareholderBratedor(string? value)
        => !IsPolicyholderLinked(value) && !IsOperating(value);
}
