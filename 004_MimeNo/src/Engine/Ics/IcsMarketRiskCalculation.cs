/*
 * Holds the output of a market risk calculation: a module result, one figure per risk type,
 * per-item charge lists, coverage rows and an NDSR audit trail. The NDSR figure is derived from
 * its up and down figures rather than stored. Per-component statuses fall back to the module's own
 * status when a component has no entry.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

public sealed class IcsMarketRiskCalculation
{
    public IcsModuleResult Module { get; set; } = new() { Key = "Market", Label = "Market risk" };
    public double InterestRateRisk { get; set; }
    public double NdsrUpRisk { get; set; }
    public double NdsrDownRisk { get; set; }

    /// <summary>
    /// Recomputed on every read, so it always tracks the latest up and down figures; with up 120
    /// and down 80 it returns 120.
    /// </summary>
    public double NdsrRisk => Math.Max(NdsrUpRisk, NdsrDownRisk);

    public IcsCalculationStatus NdsrCalculationStatus { get; set; }
    public double NdsrSignedUpLoss { get; set; }
    public double NdsrSignedDownLoss { get; set; }
    public double EquityRisk { get; set; }
    public double EquityDevelopedLevelRisk { get; set; }
    public double EquityEmergingLevelRisk { get; set; }
    public double EquityHybridLevelRisk { get; set; }
    public double EquityOtherLevelRisk { get; set; }
    public double EquityVolatilityRisk { get; set; }
    public double RealEstateRisk { get; set; }
    public double CurrencyRisk { get; set; }
    public double ConcentrationRisk { get; set; }
    /// <summary>
    /// A key missing from ComponentStatuses gets Module.Status.
    /// </summary>
    public IcsCalculationStatus ComponentStatus(string key) =>
        ComponentStatuses.TryGetValue(key, out var status) ? status : Module.Status;
    public List<IcsAssetChargeResult> Assets { get; set; } = [];
    public List<IcsLiabilityChargeResult> Liabilities { get; set; } = [];
    public List<IcsDerivativeChargeResult> Derivatives { get; set; } = [];
    public List<IcsSftChargeResult> SecuritiesFinancingTransactions { get; set; } = [];
    public List<IcsCoverageIssue> CoverageIssues { get; set; } = [];
    public List<IcsNdsrAuditRow> NdsrAudit { get; set; } = [];
    /// <summary>
    /// Keys match regardless of case, so "Equity" and "equity" are one entry. A dictionary assigned
    /// through the setter keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, IcsCalculationStatus> ComponentStatuses { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<IcsMarketCoverageRow> MarketCoverage { get; set; } = [];
    public List<IcsConcentrationCounterpartyResult> ConcentrationCounterparties { get; set; } = [];
    public List<IcsConcentrationPropertyResult> ConcentrationProperties { get; set; } = [];
}
