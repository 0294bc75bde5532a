/*
 * Per-scenario application and evidence values with scale and adjustment.
 */
namespace MimeNo.Models;

public sealed record ItemValuationScenario(
    string Scenario,
    double ApplicationValue,
    double CashflowScale,
    double FixedAdjustment,
    double EvidenceValue);
