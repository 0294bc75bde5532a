/*
 * Holds one finished study's inputs, candidate policies, calibration, warnings and timings, and
 * picks which policy to show by default through an ordered chain of fallbacks.
 */
using System.Text.Json;

namespace MimeNo.Bratedor;

public sealed record StudyResult(
    StudyInput Input,
    LiabilityEngine Liabilities,
    PolicyResult[] Policies,
    CalibrationRow[] Calibration,
    List<string> Warnings,
    DateTime CompletedUtc,
    double ElapsedSeconds,
    double TrainingClipFraction,
    double ValidationClipFraction,
    StabilityStudy[]? Stability = null,
    ForecastRow[]? Forecasts = null,
    MethodDiagnostic[]? MethodDiagnostics = null,
    AssetClassResult[]? AssetClasses = null,
    RunTiming[]? Timings = null)
{
    /// <summary>
    /// Each rule below is tried in turn and the first match returns its index in Policies.
    /// </summary>
    public int DefaultPolicy
    {
        get
        {
            // In single-run mode, the candidate matching the requested policy wins even if it is
            // infeasible.
            if (RunOptions.Single(Input.Settings))
            {
                int requested = Array.FindIndex(
                    Policies,
                    candidate => RunOptions.RequestedCandidate(Input.Settings, candidate.Policy));
                if (requested >= 0)
                    return requested;
            }

            // A lifecycle search prefers the first lifecycle candidate that is feasible in both
            // training and validation.
            if (RunOptions.LifecycleSearch(Input))
            {
                int index = Array.FindIndex(
                    Policies,
                    candidate => candidate.Policy.Method == "lifecycle"
                        && candidate.Policy.TrainingFeasible && candidate.ValidationFeasible);
                if (index >= 0)
                    return index;
            }

            // Next comes the first feasible candidate whose risk aversion is exactly 2.
            int selected = Array.FindIndex(
                Policies,
                candidate =>
                    candidate.Policy.RiskAversion == 2
                    && candidate.Policy.TrainingFeasible && candidate.ValidationFeasible);
            if (selected >= 0)
                return selected;
            // Failing that, any feasible candidate with a risk aversion set is accepted.
            selected = Array.FindIndex(
                Policies,
                candidate =>
                    candidate.Policy.RiskAversion.HasValue
                    && candidate.Policy.TrainingFeasible && candidate.ValidationFeasible);
            // FindIndex gives -1 on no match, so the default falls back to index 0.
            return selected < 0 ? 0 : selected;
        }
    }
}
