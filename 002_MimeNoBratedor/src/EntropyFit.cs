namespace MimeNo.Bratedor;

/// <summary>Result of an entropic probability reweighting: the views, their centers, scales and bounds, the fitted multipliers and the iteration count.</summary>
public sealed record EntropyFit(ScenarioView[] Views, double[] Centers, double[] Scales, double[] Lower, double[] Upper, double[] Multipliers, int Iterations);
