namespace MimeNo.Bratedor;

/// <summary>
/// One sample of scenario paths per economic model, named as the models (or the stresses), with
/// the seed it was drawn from and the share of state updates that hit the clamp bounds.
/// </summary>
public sealed record ScenarioSet(string[] Names, ModelPaths[] Models, int Seed, double ClipFraction);
