/*
 * Carries the settings that drive a Bermuda BSCR run as one mutable input object. Numeric and text
 * settings are nullable and stay null when not supplied. The lists and Capital start out empty or
 * newly built, so callers can add entries without checking for null first.
 */
namespace MimeNo.Models;

public sealed class BermudaBscrSettingsInput
{
    public string? StandardVersion { get; set; }
    public string? LiabilityDiscountCurve { get; set; }
    public double? BscrProxyFactor { get; set; }
    /// <summary>
    /// Not nullable, so when it is never set it holds the default value of BermudaBscrProxyMethod
    /// rather than null.
    /// </summary>
    public BermudaBscrProxyMethod ProxyMethod { get; set; }
    public string? ProxyOverrideSource { get; set; }
    public List<BermudaBscrProxyHistoryInput> ProxyHistory { get; set; } = [];
    public double? FirstSubmissionEcrExcludingCurrencyRisk { get; set; }
    public double? FirstSubmissionTotalEbsLiabilities { get; set; }
    public string? FirstSubmissionSource { get; set; }
    public double? EligibleCapital { get; set; }
    public double? FullEcr { get; set; }
    public string? CapitalRatioSource { get; set; }
    public bool UseSbaOffset { get; set; }
    public BermudaCapitalSettingsInput Capital { get; set; } = new();
    public List<BermudaCounterpartyExposureInput> CounterpartyExposures { get; set; } = [];
    public List<BermudaCreditFactorInput> CreditFactors { get; set; } = [];
    public List<BermudaBscrCorrelationInput> BscrCorrelations { get; set; } = [];
}
