/*
 * Runs the S&P capital calculation for a run and combines per-row interest rate losses into a
 * four-year requirement. Calculate hands the work to SandPCalculation and returns a failed
 * package, not an exception, when the regime calculation fails. CombineInterestRate is static and
 * uses only its arguments: for each year it sums row losses according to the step code, applies
 * that step's floor and records which scenario set the result. The records and input class below
 * carry diversification figures.
 */
using MimeNo.Models;

namespace MimeNo.Engine.SandP;

public sealed record SandPInterestRateOutcome(
    SandPAmounts Requirement,
    IReadOnlyList<string> Scenario,
    bool FloorApplied,
    SandPAmounts Floor);

public sealed class SandPEngine
{
    public const string Life = "Life";
    public const string NonLife = "Non-life";
    public const string Capital = "Capital";
    public const string Up = "Up";
    public const string Down = "Down";
    public const string NotKnown = "Not known";

    public SandPCalculationPackage Calculate(RunModel run, CalculationPackage shared, Func<string, SandPRegulatoryRatio?>? regulatoryRatio = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        // Null arguments throw before the try. Only exceptions that IsRegimeCalculationFailure
        // accepts become a package with Calculated false and one Error issue; any other exception
        // reaches the caller.
        try { return new SandPCalculation(run, shared, regulatoryRatio).Run(); }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            return new SandPCalculationPackage
            {
                Summary =
                {
                    Calculated = false,
                    Status = CanadaCalculationStatus.Failed,
                    StatusText = $"S&P capital could not be calculated: {exception.Message}"
                },
                CoverageIssues =
                {
                    new CanadaCoverageIssue
                    {
                        Severity = "Error",
                        Area = "Calculation",
                        Message = exception.Message
                    }
                }
            };
        }
    }

    /// <summary>
    /// Always runs exactly four years and reads index 0 to 3 of each row's arrays, so every row
    /// needs at least four entries. An unknown step sums LossUp only, labels each year Up and
    /// leaves floor at its default.
    /// </summary>
    public static SandPInterestRateOutcome CombineInterestRate(IReadOnlyList<SandPInterestRateResult> rows, string step, IReadOnlyList<double>? ncmv = null, double step2FloorYears = 1.0)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var requirement = new SandPAmounts();
        var floor = new SandPAmounts();
        var scenario = new List<string>();
        var floorApplied = false;
        for (var year = 0; year < 4; year++)
        {
            double up = 0, down = 0;
            switch (step)
            {
                case "1a":
                    up = rows.Sum(r => r.LossUp[year]);
                    down = rows.Sum(r => r.LossDown[year]);
                    var unfloored = Math.Max(up, down);
                    // ncmv is used only when it holds exactly four values, otherwise the minimum
                    // is 0. Negative entries are raised to 0.
                    var minimum = Math.Max(0, ncmv is { Count: 4 } ? ncmv[year] : 0);
                    floor[year] = unfloored;
                    requirement[year] = Math.Max(minimum, unfloored);
                    // The 1e-9 margin keeps ties and rounding noise from setting the flag.
                    // Example: up 5, down 3, ncmv 4 gives requirement 5 and "Up (floor)". With
                    // ncmv 6 it gives requirement 6 and "NCMV".
                    floorApplied |= unfloored > minimum + 1e-9;
                    scenario.Add(unfloored > minimum + 1e-9 ? (up >= down ? "Up (floor)" : "Down (floor)") : "NCMV");
                    break;
                case "1b":
                    up = rows.Sum(r => r.LossUp[year]);
                    down = rows.Sum(r => r.LossDown[year]);
                    requirement[year] = Math.Max(up, down);
                    // Ties go to Up.
                    scenario.Add(up >= down ? Up : Down);
                    break;
                case "2":
                    // Capital rows add to up whatever their Onerous value. Non-capital rows add to
                    // down only when Onerous is Down. Non-capital rows with any other Onerous
                    // value, such as Not known, add to neither side.
                    up = rows.Where(r => r.Segment == Capital || r.Onerous == Up).Sum(r => r.LossUp[year]);
                    down = rows.Where(r => r.Segment != Capital && r.Onerous == Down).Sum(r => r.LossDown[year]);
                    var upWins = up >= down;
                    var winning = upWins ? up : down;
                    var years = Math.Max(0, step2FloorYears);
                    // The stress column follows the winning side. Example: exposure 100, one year
                    // and stress 0.02 give a floor of 2. Against a winning loss of 1.5 the
                    // requirement becomes 2 and the label "Up (floor)". A negative step2FloorYears
                    // is clamped to 0, which makes the floor 0.
                    var floored = rows.Sum(r => r.Exposure * years * (upWins ? r.StressUp[year] : r.StressDown[year]));
                    floor[year] = floored;
                    requirement[year] = Math.Max(winning, floored);
                    floorApplied |= floored > winning + 1e-9;
                    scenario.Add((upWins ? Up : Down) + (floored > winning + 1e-9 ? " (floor)" : string.Empty));
                    break;
                default:
                    requirement[year] = rows.Sum(r => r.LossUp[year]);
                    scenario.Add(Up);
                    break;
            }
        }
        return new SandPInterestRateOutcome(requirement, scenario, floorApplied, floor);
    }
}

public sealed record SandPRegulatoryRatio(string Regime, double Ratio);

public sealed record SandPLevelDiversification(
    double Market,
    double NonLifeLevel1,
    double NonLife,
    double LifeTechnical,
    double LifePandemicCorrelation,
    double Categories,
    double FinancialLinesAdjustment,
    double VariableAnnuityAdjustment,
    double MarketCredit,
    double NonLifeLevel1Credit,
    double NonLifeLevel2Credit,
    double LifeCredit,
    double Level3Credit)
{
    /// <summary>
    /// Only the five credit fields are summed. The other level values do not enter the total.
    /// </summary>
    public double Total => MarketCredit + NonLifeLevel1Credit + NonLifeLevel2Credit + LifeCredit + Level3Credit;
}

public sealed class SandPDiversificationInput
{
    /// <summary>
    /// Premium and Reserve start as seven-element arrays. Because they are init properties, callers
    /// can supply arrays of any length.
    /// </summary>
    public double[] Premium { get; init; } = new double[7];
    public double[] Reserve { get; init; } = new double[7];
    public double Equity { get; init; }
    public double RealEstate { get; init; }
    public double InterestRate { get; init; }
    public double Credit { get; init; }
    public double NaturalCatastrophe { get; init; }
    public double Mortality { get; init; }
    public double Morbidity { get; init; }
    public double Longevity { get; init; }
    public double OtherLife { get; init; }
    public double Pandemic { get; init; }
    public double LongTermHealth { get; init; }
    public double VariableAnnuities { get; init; }
}
