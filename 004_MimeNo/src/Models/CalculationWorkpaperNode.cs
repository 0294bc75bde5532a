namespace MimeNo.Models;

/// <summary>
/// One traceable PV, weight, limit-residual, or ALA node.  Native amounts remain
/// native; reports may add a CAD translation column, but never mutate this value.
/// </summary>
public sealed record CalculationWorkpaperNode(string Id, string Label, double? NativeValue,
  string Unit, string Expression,
  IReadOnlyList<string> Inputs, string Source);
