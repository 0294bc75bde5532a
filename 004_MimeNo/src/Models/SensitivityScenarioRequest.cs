/*
 * One sensitivity request: a scenario label, defaulting to Base, with an optional key-rate bucket
 * and shock.
 */
namespace MimeNo.Models;

public sealed class SensitivityScenarioRequest
{
    public string Scenario { get; set; } = "Base";
    public string KeyRateBucket { get; set; } = string.Empty;
    public double? KeyRateShockBp { get; set; }
}
