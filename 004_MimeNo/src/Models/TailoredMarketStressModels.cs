using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// A tailored market stress — a named, ordered set of base-driver components (Study II §8.9.b.4).
/// </summary>
public sealed class TailoredMarketStressInput : ObservableObject
{
    private string _id = string.Empty;
    private string _name = string.Empty;
    /// <summary>
    /// New stresses start enabled and included in the sensitivity run.
    /// </summary>
    private bool _enabled = true;
    private bool _runInSensitivity = true;
    private string _description = string.Empty;
    private string _notes = string.Empty;

    public string Id { get => _id; set => SetProperty(ref _id, value); }
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public bool RunInSensitivity { get => _runInSensitivity; set => SetProperty(ref _runInSensitivity, value); }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }
}

/// <summary>
/// A component of a tailored market stress. Magnitudes are in the stress type's unit:
/// basis points for rate and credit-spread shocks, relative percent for the equity level,
/// volatility points for volatility shocks.
/// </summary>
public sealed class TailoredMarketStressComponentInput : ObservableObject
{
    private string _stressId = string.Empty;
    private int _sequence = 1;
    /// <summary>
    /// A new component starts as a 100 bp credit-spread widening at sequence 1.
    /// </summary>
    private string _stressType = TailoredMarketStressTypes.CreditSpreadWidening;
    private double _magnitude = 100d;
    private string _keyRateBucket = string.Empty;
    private string _notes = string.Empty;

    public string StressId { get => _stressId; set => SetProperty(ref _stressId, value); }
    public int Sequence { get => _sequence; set => SetProperty(ref _sequence, value); }
    /// <summary>One of the <see cref="TailoredMarketStressTypes"/> values.</summary>
    public string StressType
    {
        get => _stressType;
        set
        {
            // Dependent notifications fire only when the type really changed. SetProperty returns
            // false for an unchanged value, and bindings then skip the needless refresh.
            if (!SetProperty(ref _stressType, value)) return;
            // Unit, Interpretation and the two Requires flags are computed from StressType and
            // have no setters. Without these raises, the UI would keep showing the previous type's
            // unit and help text.
            RaisePropertyChanged(nameof(Unit));
            RaisePropertyChanged(nameof(Interpretation));
            RaisePropertyChanged(nameof(RequiresKeyRateBucket));
            RaisePropertyChanged(nameof(RequiresMagnitude));
        }
    }
    public double Magnitude { get => _magnitude; set => SetProperty(ref _magnitude, value); }
    /// <summary>
    /// The 0.5/1/2/4/7/10/15/20/30/40/50/60/80/100-year term-structure node a key-rate stress targets
    /// (FINMA Value_Risk_Key_Rate_{Up,Down}, ITen — prescribed for 2025, Gap 4). Ignored by other types.
    /// </summary>
    public string KeyRateBucket { get => _keyRateBucket; set => SetProperty(ref _keyRateBucket, value); }
    /// <summary>Free text — for the <see cref="TailoredMarketStressTypes.RegulatoryInterestUp"/> / <see cref="TailoredMarketStressTypes.RegulatoryInterestDown"/> label (e.g. a waiver scenario); otherwise ignored.</summary>
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    /// <summary>The magnitude column's label suffix — the stress type's natural unit.</summary>
    public string Unit => TailoredMarketStressTypes.Unit(StressType);
    /// <summary>The engine's interpretation, for the workspace's unit help.</summary>
    public string Interpretation => TailoredMarketStressTypes.Interpretation(StressType);
    /// <summary>
    /// These delegate to TailoredMarketStressTypes, so the component and any validation share one
    /// rule set.
    /// </summary>
    public bool RequiresKeyRateBucket => TailoredMarketStressTypes.RequiresKeyRateBucket(StressType);
    public bool RequiresMagnitude => TailoredMarketStressTypes.RequiresMagnitude(StressType);
}

/// <summary>The recognised tailored market-stress component types.</summary>
public static class TailoredMarketStressTypes
{
    /// <summary>Apply the model's regulatory interest-rate up shock (the Life gap-factor <c>Interest up</c>).</summary>
    public const string RegulatoryInterestUp = "Regulatory interest up";
    /// <summary>Apply the regulatory interest-rate down shock.</summary>
    public const string RegulatoryInterestDown = "Regulatory interest down";
    /// <summary>Add a parallel basis-point shift to the interest-rate curves.</summary>
    public const string ParallelInterestUp = "Parallel interest rate up";
    /// <summary>Subtract a parallel basis-point shift from the interest-rate curves.</summary>
    public const string ParallelInterestDown = "Parallel interest rate down";
    /// <summary>FINMA <c>Value_Risk_Key_Rate_Up</c></summary>
    public const string KeyRateUp = "Key-rate interest up";
    /// <summary>FINMA <c>Value_Risk_Key_Rate_Down</c></summary>
    public const string KeyRateDown = "Key-rate interest down";
    public const string CreditSpreadWidening = "Credit spread widening";
    public const string CreditSpreadNarrowing = "Credit spread narrowing";
    public const string EquityDown = "Equity level down";
    public const string EquityVolatilityUp = "Equity volatility up";
    public const string InterestRateVolatilityUp = "Interest-rate volatility up";

    /// <summary>The supported types.</summary>
    public static readonly string[] All =
    {
        RegulatoryInterestUp, RegulatoryInterestDown, ParallelInterestUp, ParallelInterestDown, KeyRateUp, KeyRateDown,
        CreditSpreadWidening, CreditSpreadNarrowing, EquityDown, EquityVolatilityUp,
        InterestRateVolatilityUp
    };

    /// <summary>
    /// A null value is treated as empty and never matches. Matching ignores case but not
    /// surrounding whitespace, so " Equity level down" is rejected.
    /// </summary>
    public static bool IsSupported(string? value)
        => All.Any(x => x.Equals(value ?? string.Empty, StringComparison.OrdinalIgnoreCase));
    public static bool RequiresKeyRateBucket(string? type) => EqualsType(type, KeyRateUp) || EqualsType(type, KeyRateDown);
    /// <summary>
    /// Every type except the two regulatory ones needs a magnitude. This includes unknown types,
    /// which return true here.
    /// </summary>
    public static bool RequiresMagnitude(string? type) => !EqualsType(type, RegulatoryInterestUp) && !EqualsType(type, RegulatoryInterestDown);
    /// <summary>The two regulatory-curve interest-rate stressed directions (the Life gap-factor Interest up/down): no magnitude, empty <c>KeyRateBucket</c>.</summary>
    public static bool IsRegulatoryInterest(string? type) => EqualsType(type, RegulatoryInterestUp) || EqualsType(type, RegulatoryInterestDown);

    /// <summary>
    /// An unknown or null type gets an empty unit and the "Unsupported component type."
    /// interpretation, rather than an exception.
    /// </summary>
    public static string Unit(string? type)
    {
        if (EqualsType(type, RegulatoryInterestUp) || EqualsType(type, RegulatoryInterestDown)) return "regulatory curve";
        if (EqualsType(type, ParallelInterestUp) || EqualsType(type, ParallelInterestDown) || EqualsType(type, KeyRateUp) || EqualsType(type, KeyRateDown) ||
            EqualsType(type, CreditSpreadWidening) || EqualsType(type, CreditSpreadNarrowing)) return "bp";
        if (EqualsType(type, EquityDown)) return "%";
        if (EqualsType(type, EquityVolatilityUp) || EqualsType(type, InterestRateVolatilityUp)) return "vol pts";
        return string.Empty;
    }

    public static string Interpretation(string? type)
    {
        if (EqualsType(type, RegulatoryInterestUp)) return "Apply the model's prescribed regulatory interest-up curve shock.";
        if (EqualsType(type, RegulatoryInterestDown)) return "Apply the model's prescribed regulatory interest-down curve shock.";
        if (EqualsType(type, ParallelInterestUp)) return "Add the entered basis points to the Base interest-rate curves at every tenor.";
        if (EqualsType(type, ParallelInterestDown)) return "Subtract the entered basis points from the Base interest-rate curves at every tenor.";
        if (EqualsType(type, KeyRateUp)) return "Add the entered basis points only inside the selected key-rate bucket.";
        if (EqualsType(type, KeyRateDown)) return "Subtract the entered basis points only inside the selected key-rate bucket.";
        if (EqualsType(type, CreditSpreadWidening)) return "Widen market credit spreads by the entered basis points.";
        if (EqualsType(type, CreditSpreadNarrowing)) return "Narrow market credit spreads by the entered basis points.";
        if (EqualsType(type, EquityDown)) return "Reduce equity spot/NAV by the entered relative percentage.";
        if (EqualsType(type, EquityVolatilityUp)) return "Increase equity implied volatility by the entered absolute volatility points.";
        if (EqualsType(type, InterestRateVolatilityUp)) return "Increase interest-rate implied volatility by the entered absolute volatility points.";
        return "Unsupported component type.";
    }

    /// <summary>
    /// A null first argument compares as empty, so it never equals a named type.
    /// </summary>
    public static bool EqualsType(string? a, string b) => (a ?? string.Empty).Equals(b, StringComparison.OrdinalIgnoreCase);
}
