/*
 * Holds one liability's valuation results as settable values with no logic. These cover BEL
 * amounts in local and base currency under the base and interest scenarios, reinsurance
 * recoverables, matching adjustment figures and lapse multipliers.
 */
namespace MimeNo.Models;

public sealed class LiabilityResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string LiabilityClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = string.Empty;
    public double FxRateToBase { get; set; } = 1.0;
    public string BindingDirection { get; set; } = string.Empty;
    public string CashflowBasis { get; set; } = string.Empty;
    public string CashflowBasisNote { get; set; } = string.Empty;
    /// <summary>
    /// Both lapse multipliers and FxRateToBase default to 1.0, so unset values leave a product
    /// unchanged rather than zeroing it.
    /// </summary>
    public double DynamicLapseUpMultiplier { get; set; } = 1.0;
    public double DynamicLapseDownMultiplier { get; set; } = 1.0;
    public string MaPortfolio { get; set; } = string.Empty;
    public double LocalBaseBel { get; set; }
    public double BaseBel { get; set; }
    public double LocalInterestUpBel { get; set; }
    public double LocalInterestDownBel { get; set; }
    public double InterestUpBel { get; set; }
    public double InterestDownBel { get; set; }
    public double InterestScr { get; set; }
    public double PvWeightedDuration { get; set; }
    public double TvogAddOn { get; set; }
    public double ScenarioUnitsChange { get; set; }
    public double ReinsuranceShare { get; set; }
    public double ReinsuranceRecoverable { get; set; }
    /// <summary>
    /// The up and down recoverables are stored next to the base recoverable and ReinsuranceShare;
    /// nothing here derives any of them from the others.
    /// </summary>
    public double ReinsuranceRecoverableUp { get; set; }
    public double ReinsuranceRecoverableDown { get; set; }
    public double MatchingAdjustmentBp { get; set; }
    public double MatchingAdjustmentScenarioChangeBp { get; set; }
    public double MatchingAdjustmentSpreadStressChangeBp { get; set; }
    public double SpreadStressBel { get; set; }
    public double MatchingAdjustmentSpreadOffset { get; set; }
}
