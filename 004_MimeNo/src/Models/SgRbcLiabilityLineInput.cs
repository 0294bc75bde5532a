/*
 * Carries one liability line as a mutable record whose properties are set one by one after
 * construction. Text fields start as empty strings, so reading them gives no null unless null is
 * assigned; the number and yes/no fields are nullable and stay null until set.
 */
namespace MimeNo.Models;

public sealed class SgRbcLiabilityLineInput
{
    public string LiabilityId { get; set; } = string.Empty;
    public string Business { get; set; } = string.Empty;
    public string Fund { get; set; } = string.Empty;
    public string MaPortfolio { get; set; } = string.Empty;
    public string MorbidityRisk { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Component { get; set; } = string.Empty;
    /// <summary>
    /// Null here means no value was given, which code reading this must keep apart from 0 or false.
    /// </summary>
    public double? Pad { get; set; }
    public double? MatchingAdjustment { get; set; }
    public bool? IpEligible { get; set; }
    public string RiskDomicile { get; set; } = string.Empty;
    public string ReinsurerClass { get; set; } = string.Empty;
    public bool? GroupBusiness { get; set; }
    public double? SurrenderValue { get; set; }
    public bool? PremiumRatesGuaranteed { get; set; }
    public double? ConversionOptionRisk { get; set; }
    public double? MinimumConditionLiability { get; set; }
    public double? UnexpiredRiskReserve { get; set; }
    public double? UnearnedPremiumReserve { get; set; }
    public bool? MaximumLossProvided { get; set; }
    public double? GrossPremium12m { get; set; }
    public double? GrossPremiumPrior12m { get; set; }
    public double? GrossPolicyLiability { get; set; }
}
