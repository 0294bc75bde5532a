namespace MimeNo.Models;

/// <summary>
/// The capital model selects how the SCR is computed.
/// </summary>
public enum CapitalModelMode
{
    /// <summary>
    /// StandardFormula is the default value.
    /// </summary>
    StandardFormula,
    PimProxy,
    ExternalCapital
}
