/*
 * A progress report: completed count, total count and current scenario.
 */
namespace MimeNo.Models;

public sealed record SensitivityProgress(int Completed, int Total, string Scenario);
