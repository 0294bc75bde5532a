/*
 * Holds a fixed per-stage weight schedule. Decide returns a copy of the targets for the last stage
 * whose start month is at or before the observed month.
 */
namespace MimeNo.Bratedor;

public sealed class LifecycleController : IAllocationController
{
  private readonly int[] starts;
  private readonly double[][] targets;
  public LifecycleController(GlideStage[] stages, double[][] weights)
  {
    starts = stages.Select(s => s.StartMonth).ToArray();
    targets = weights.Select(w => (double[])w.Clone()).ToArray();
    if (starts.Length == 0 || starts.Length != targets.Length) throw new ArgumentException("Invalid lifecycle schedule.");
  }
  public string Name => "Precommitted lifecycle allocation schedule";
  public double[] Target(int index) => (double[])targets[index].Clone();
  public double[] Decide(RebalanceObservation observation, CancellationToken cancellation = default)
  {
    cancellation.ThrowIfCancellationRequested();
    // FindLastIndex gives -1 when every start month is after the observation; Math.Max then falls
    // back to the first stage.
    int i = Array.FindLastIndex(starts, m => m <= observation.Month);
    return Target(Math.Max(0, i));
  }
}
