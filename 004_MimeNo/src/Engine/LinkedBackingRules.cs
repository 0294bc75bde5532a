namespace MimeNo.Engine;

/// <summary>
/// The linked-asset backing rules, kept as literal display strings.
/// </summary>
public static class LinkedBackingRules
{
    /// <summary>
    /// These literals are matched as stored text, so renaming one breaks existing data and UI
    /// choices that hold the old string.
    /// </summary>
    public const string WholePortfolio = "Whole portfolio, pro rata";
    public const string FundMix = "Fund mix";
    public const string MarkedHoldings = "Marked holdings";
    public const string RegimeUnits = "Units identified by the regime columns";
}
