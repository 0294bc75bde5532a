/*
 * Builds the default list of sensitivity runs for a saved run.
 */
namespace MimeNo.Models;

/// <summary>The set of sensitivity runs for one saved run.</summary>
public sealed class SensitivityRunOptions
{
    public List<SensitivityScenarioRequest> Scenarios { get; set; } = new();

    /// <summary>
    /// Scenarios are added in a fixed order. First come fourteen named scenarios starting with
    /// Base, then each enabled tailored stress that is flagged to run in sensitivity, then an up
    /// and a down request for each key-rate bucket.
    /// </summary>
    public static SensitivityRunOptions CreateDefault(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var options = new SensitivityRunOptions();
        foreach (var scenario in new[]
        {
            "Base",
            "Parallel+1bp",
            "Parallel-1bp",
            "Parallel+100bp",
            "Parallel-100bp",
            "Credit spread widening — AAA government",
            "Credit spread widening — AA and lower government",
            "Credit spread widening — corporates",
            "Credit spread widening — mortgages",
            "Equity down",
            "Equity volatility up",
            "Interest-rate volatility up",
            "FX up",
            "FX down"
        })
            options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = scenario });
        foreach (var stress in run.TailoredMarketStresses.Where(x => x.Enabled && x.RunInSensitivity))
            options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = CashflowScenarios.Tailored(stress.Id) });
        // Buckets are ordered by start tenor, so key-rate requests follow increasing maturity
        // whatever order the run stores them in.
        foreach (var bucket in run.KeyRateBuckets.OrderBy(x => x.FromYears))
        {
            options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = "KeyRate+1bp", KeyRateBucket = bucket.Name, KeyRateShockBp = 1 });
            // Both the up and the down request carry a magnitude of 1, so the sign appears only in
            // the scenario name.
            options.Scenarios.Add(new SensitivityScenarioRequest { Scenario = "KeyRate-1bp", KeyRateBucket = bucket.Name, KeyRateShockBp = 1 });
        }
        return options;
    }
}
