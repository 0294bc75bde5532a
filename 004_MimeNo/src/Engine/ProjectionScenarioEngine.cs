using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Calculates asset-only scenario outputs on top of the cached latest valuation calibration.</summary>
public sealed partial class ProjectionScenarioEngine
{
    private static NewBusinessStep WriteNewBusiness(ProjectionScenarioInput scenario, ProjectionCurveSurface surface, List<ProjectedLiabilityCashflow> liabilityCashflows, Dictionary<string, List<ProjectedLiabilityCashflow>> liabilityCashflowsById, string currency, DateTime fromDate, DateTime toDate)
    {
        var observed = scenario.NewBusinessAnnualPremium;
        if (!double.IsFinite(observed) || observed <= 0) return default;
        // A negative period counts as zero, so new business is only booked when time moves
        // forward.
        var fraction = Math.Max(0, ProjectionYear(fromDate, toDate));
        if (fraction <= 1e-12) return default;
        // The annual premium is scaled by the elapsed part of the year: 1,000 over half a year
        // gives 500.
        var nominal = observed * fraction;
        // A strain below -1 is floored so the gross written amount never turns negative.
        var grossWritten = nominal * Math.Max(0, 1 + scenario.NewBusinessStrain);
        // The nominal is still reported, but no cashflows are booked.
        if (grossWritten <= 1e-12) return new NewBusinessStep(nominal, 0, 0, string.Empty);
        var years = Math.Clamp(scenario.NewBusinessTermYears, 1, 100);
        // Rates are read from the curve as projected forward to the step's end date.
        var yearFraction = ProjectionYear(surface.ValuationDate, toDate);
        var dates = Enumerable.Range(1, years).Select(y => toDate.Date.AddYears(y)).ToList();
        var annuityFactor = 0.0;
        foreach (var date in dates)
        {
            // Maturity is floored at one day so a payment is never discounted at zero time.
            var maturity = Math.Max(1.0 / 365.25, (date - toDate.Date).TotalDays / 365.25);
            var fx = surface.ProjectedRfr(currency, yearFraction, maturity, out _);
            annuityFactor += DiscountFactor(fx, maturity);
        }
        if (annuityFactor <= 1e-12) return new NewBusinessStep(nominal, 0, 0, string.Empty);
        // The level payment makes the discounted payments sum to the gross written amount: 1,000
        // written over an annuity factor of 4.5 gives about 222.22 a year.
        var payment = grossWritten / annuityFactor;
        // The id depends only on the step's end date.
        var id = "NB-" + toDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var created = dates.Select(date => new ProjectedLiabilityCashflow { LiabilityId = id, ProjectionPool = string.Empty, Currency = currency, Fx = 1, PaymentDate = date, LocalCashflow = payment }).ToList();
        liabilityCashflows.AddRange(created);
        liabilityCashflowsById[id] = created;
        return new NewBusinessStep(nominal, grossWritten, payment, id);
    }

    /// <summary>
    /// The projection time in years between two dates: whole months over 12 when the end lies a
    /// whole number of months after the start (2024-01-31 to 2024-04-30 gives 0.25), otherwise
    /// actual days over 365.25; negative when the end is earlier.
    /// </summary>
    internal static double ProjectionYear(DateTime start, DateTime end)
    {
        start = start.Date; end = end.Date;
        if (end == start) return 0;
        if (end < start) return -ProjectionYear(end, start);
        int months = (end.Year - start.Year) * 12 + end.Month - start.Month;
        if (start.AddMonths(months).Date == end) return months / 12d;
        return (end - start).TotalDays / 365.25;
    }

    /// <summary>The date a number of 365.25-day years after a date, to the nearest day.</summary>
    internal static DateTime DateFromYearFraction(DateTime start, double years)
        => start.Date.AddDays(Math.Round(years * 365.25));

    /// <summary>Annual compounding: 1 / (1 + rate)^years.</summary>
    internal static double DiscountFactor(double rate, double years) => Math.Pow(1d + rate, -years);

    /// <summary>A date as the inputs write it, yyyy-MM-dd.</summary>
    private static string DateText(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The ICS Life insurance risk module, whose stresses run on the Life scenario and component inputs.</summary>
    private static bool IsStochasticLifeModule(IcsModuleResult module) => Ics.IcsModuleKeys.Is(module.Key, Ics.IcsModuleKeys.Life);

    private static void ReportProgress(Action<ProjectionScenarioProgress>? progress, ProjectionScenarioInput scenario, double projectionYear, int step, int totalSteps, string stage, int workCompleted = 0, int workTotal = 0, string workUnit = "")
    {
        progress?.Invoke(new ProjectionScenarioProgress
        {
            ScenarioId = scenario.ScenarioId,
            ScenarioName = scenario.Name,
            ProjectionYear = projectionYear,
            ProjectionYears = scenario.ProjectionYears,
            Step = step,
            TotalSteps = Math.Max(1, totalSteps),
            Stage = stage,
            WorkCompleted = Math.Max(0, workCompleted),
            WorkTotal = Math.Max(0, workTotal),
            WorkUnit = workUnit ?? string.Empty
        });
    }

    /// <summary>
    /// Reports the first and last items and about every hundredth of the total: with 250 items,
    /// every second one.
    /// </summary>
    private static bool ShouldReportWorkProgress(int completed, int total) =>
        total <= 0 || completed <= 0 || completed >= total || completed % Math.Max(1, total / 100) == 0;

    /// <summary>Runs the selected scenario on the run's opening balances.</summary>
    public ProjectionScenarioPackage Calculate(RunModel run, string scenarioId, Action<ProjectionScenarioProgress>? progress = null) => Calculate(run, scenarioId, progress, CancellationToken.None);

    /// <summary>
    /// Same pipeline as the progress overload, but cooperates with a <see cref="CancellationToken"/>.
    /// </summary>
    public ProjectionScenarioPackage Calculate(RunModel run, string scenarioId, Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        var scenario = FindScenario(run, scenarioId);
        ValidateScenario(run, scenario);
        var opening = PrepareOpeningCore(run, scenario, scenario.IncludeDerivatives, scenario.IncludeSft, progress, cancellationToken);
        return CalculateScenario(run, scenario, opening, progress, cancellationToken);
    }
}
