using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// A swappable factor source for the ICS Life requirement. Regional variants
/// override the accessors.
/// </summary>
public class IcsLifeFactors
{
    /// <summary>
    /// A shared default instance. Subclasses override only the factors that differ.
    /// </summary>
    public static IcsLifeFactors Ics2024 { get; } = new();

    public virtual double Mortality(string region) => IcsLifeCalibration2024.Mortality(region);
    /// <summary>
    /// Longevity and morbidity recovery are fixed and ignore region in the base factors.
    /// </summary>
    public virtual double Longevity(string region) => 0.175;
    public virtual double Lapse(string region) => IcsLifeCalibration2024.Lapse(region);
    public virtual double MassLapse(bool retail) => IcsLifeCalibration2024.MassLapse(retail);
    public virtual double Morbidity(string region, int category, double originalTermYears) =>
        IcsLifeCalibration2024.Morbidity(region, category, originalTermYears);
    public virtual double MorbidityRecovery(string region) => 0.2;
    public virtual double ExpenseLevel(string region) => IcsLifeCalibration2024.ExpenseLevel(region);
    public virtual double ExpenseInflation(string region, int year) => IcsLifeCalibration2024.ExpenseInflation(region, year);
    /// <summary>Mass-lapse shock for a group, by the variant's segmentation (KICS adds savings).</summary>
    public virtual double MassLapse(IcsLifeGroupInput group, IReadOnlyList<IcsLifeProjectionInput> schedule) => MassLapse(group.Retail);
    /// <summary>Share of the recognised Longevity/Lapse/Expense reserve margin; base 100%.</summary>
    public virtual double Recognised(string risk) => 1.0;
}

/// <summary>
/// Korea K-ICS. Longevity/Lapse/Expense are recognised at the new-risk share.
/// Mass lapse is 35% for savings products and 25% otherwise.
/// </summary>
public sealed class KicsLifeFactors : IcsLifeFactors
{
    /// <summary>
    /// With a share of 1.0 the reserve margin is recognised in full, the same as the base.
    /// </summary>
    public static KicsLifeFactors Instance { get; } = new(1.0);

    public KicsLifeFactors(double newRiskShare = 1.0) => NewRiskShare = newRiskShare;

    public double NewRiskShare { get; }

    public override double Mortality(string region) => 0.125;
    public override double Longevity(string region) => 0.175;
    public override double Lapse(string region) => 0.35;
    public override double MassLapse(bool retail) => 0.35;
    /// <summary>
    /// This ignores group.Retail. Any positive survival or maturity benefit in the schedule makes
    /// the group savings, so 35% applies; otherwise 25%.
    /// </summary>
    public override double MassLapse(IcsLifeGroupInput group, IReadOnlyList<IcsLifeProjectionInput> schedule) =>
        IsSavings(schedule) ? 0.35 : 0.25;

    public override double Morbidity(string region, int category, double originalTermYears)
    {
        // The base value is discarded, but the base call still runs, so its validation or errors
        // still apply before the fixed rate is returned.
        _ = base.Morbidity(region, category, originalTermYears);
        return category == 1 ? 0.10 : 0.13;
    }

    public override double ExpenseLevel(string region) => 0.10;
    /// <summary>
    /// Year 0 or a negative year throws. Every positive year gets 1%.
    /// </summary>
    public override double ExpenseInflation(string region, int year) => year > 0 ? 0.01 : throw new ArgumentOutOfRangeException(nameof(year));

    /// <summary>Base reserve components are charged in full; only the new-risk share is recognised.</summary>
    public override double Recognised(string risk) =>
        risk is "Longevity" or "Lapse" or "Expense" ? NewRiskShare : 1.0;

    /// <summary>
    /// An empty schedule is not savings.
    /// </summary>
    public static bool IsSavings(IReadOnlyList<IcsLifeProjectionInput> schedule) =>
        schedule.Any(r => r.SurvivalBenefit > 0 || r.MaturityBenefit > 0);
}

/// <summary>
/// Taiwan TW-ICS. Longevity/Lapse/Expense are recognised at the emerging-risk share.
/// </summary>
public sealed class TwIcsLifeFactors : IcsLifeFactors
{
    public static TwIcsLifeFactors Instance { get; } = new(1.0);

    public TwIcsLifeFactors(double emergingRiskShare = 1.0) => EmergingRiskShare = emergingRiskShare;

    public double EmergingRiskShare { get; }

    public override double Mortality(string region) => 0.10;
    public override double Longevity(string region) => 0.10;
    public override double Lapse(string region) => 0.35;

    public override double Morbidity(string region, int category, double originalTermYears)
    {
        var m = base.Morbidity(region, category, originalTermYears);
        // Only category 2 with an original term over 5 years is overridden, at 7.5%. For example,
        // a 10-year category 2 gives 0.075, while a 5-year term keeps the base value.
        return category == 2 && originalTermYears > 5 ? 0.075 : m;
    }

    public override double Recognised(string risk) =>
        risk is "Longevity" or "Lapse" or "Expense" ? EmergingRiskShare : 1.0;
}

/// <summary>Japan ESR. Japanese Mortality, Lapse and Morbidity rows differ from the base factors.</summary>
public sealed class EsrLifeFactors : IcsLifeFactors
{
    private const string Japan = "Japan";

    public static EsrLifeFactors Instance { get; } = new();

    /// <summary>
    /// The region match is exact and case-sensitive, so "japan" falls back to the base factors.
    /// </summary>
    public override double Mortality(string region) => region == Japan ? 0.125 : base.Mortality(region);
    public override double Longevity(string region) => 0.20;
    public override double Lapse(string region) => region == Japan ? 0.25 : base.Lapse(region);

    /// <remarks>
    /// Japan only: terms up to 5 years use 20% for categories 1 and 3 and 25% otherwise;
    /// longer terms use 12% for categories 1 and 3 and 20% otherwise.
    /// </remarks>
    public override double Morbidity(string region, int category, double originalTermYears)
    {
        var m = base.Morbidity(region, category, originalTermYears);
        // For Japan, a 5-year category 2 gives 0.25 and a 6-year term gives 0.20.
        return region == Japan
            ? (originalTermYears <= 5)
                ? (category is 1 or 3 ? 0.20 : 0.25)
                : category switch { 1 => 0.12, 2 => 0.20, 3 => 0.12, _ => 0.20 }
            : m;
    }
}

/// <summary>Life-risk factors with locally supplied stresses overriding the wrapped factors where set.</summary>
public sealed class UspLifeFactors(IcsLifeFactors inner, IcsLocalBasisSettings usp) : IcsLifeFactors
{
    public override double Mortality(string region) => usp.MortalityStress ?? inner.Mortality(region);
    public override double Longevity(string region) => usp.LongevityStress ?? inner.Longevity(region);
    public override double Lapse(string region) => usp.LapseStress ?? inner.Lapse(region);
    public override double MassLapse(bool retail) => inner.MassLapse(retail);
    public override double MassLapse(IcsLifeGroupInput group, IReadOnlyList<IcsLifeProjectionInput> schedule) =>
        inner.MassLapse(group, schedule);
    public override double Recognised(string risk) => inner.Recognised(risk);
    public override double Morbidity(string region, int category, double originalTermYears)
    {
        // The wrapped morbidity is always evaluated, even when a local stress overrides it, so any
        // exception from the wrapped factors still surfaces.
        var morbidity = inner.Morbidity(region, category, originalTermYears);
        return usp.MorbidityStress ?? morbidity;
    }
    public override double MorbidityRecovery(string region) => inner.MorbidityRecovery(region);
    public override double ExpenseLevel(string region) => inner.ExpenseLevel(region);
    public override double ExpenseInflation(string region, int year) => inner.ExpenseInflation(region, year);
}
