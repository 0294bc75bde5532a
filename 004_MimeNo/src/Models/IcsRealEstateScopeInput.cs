/*
 * Records the liability-side scope check for real-estate risk with its date, source and note. The
 * confirmation and IsComplete are separate flags, and both start as false.
 */
namespace MimeNo.Models;

public sealed class IcsRealEstateScopeInput
{
    [System.ComponentModel.Description("Confirms ALL insurance/other liabilities and guarantees have no real-estate-price sensitivity under L2-229(e). Do not confirm merely because liabilities are not labelled property. Otherwise use full Market bases / RealEstate ScenarioValues on all three action bases.")]
    public bool NoPropertySensitiveLiabilitiesConfirmed { get; set; }
    public bool IsComplete { get; set; }
    [System.ComponentModel.Description("Reporting date of the full liability-scope assessment, not the property valuation date.")]
    public string AsOfDate { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
