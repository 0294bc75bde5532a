/*
 * Holds every output of one ICS calculation in a single object graph: the summary, per-item audit
 * and charge rows, module results, coverage issues, capital tiering and reconciliation, the MAV
 * balance sheet, resolved capital resources and the capital-basis result. Each collection starts
 * as an empty list and each nested result as a new instance, so a freshly created package can be
 * read without null checks before any calculation fills it.
 */
using System.Collections.Generic;

namespace MimeNo.Models
{
    /// <summary>
    /// Complete audit record for an ICS calculation: result, diagnostics and intermediate detail.
    /// </summary>
    public sealed class IcsCalculationPackage
    {
        /// <summary>
        /// Starts as a new summary whose Calculated flag defaults to false, which is how a reader
        /// can tell an unfilled package from a produced result.
        /// </summary>
        public IcsCalculationSummary Summary { get; set; } = new();
        public List<IcsInsuranceAuditRow> InsuranceAudit { get; set; } = [];
        public List<IcsMarketCoverageRow> MarketCoverage { get; set; } = [];
        public List<IcsLookThroughChargeRow> AssetLookThroughAudit { get; set; } = [];
        public List<IcsNdsrAuditRow> NdsrAudit { get; set; } = [];
        public List<IcsAssetChargeResult> Assets { get; set; } = [];
        public List<IcsLiabilityChargeResult> Liabilities { get; set; } = [];
        public List<IcsDerivativeChargeResult> Derivatives { get; set; } = [];
        public List<IcsSftChargeResult> SecuritiesFinancingTransactions { get; set; } = [];
        public List<IcsConcentrationCounterpartyResult> ConcentrationCounterparties { get; set; } = [];
        public List<IcsConcentrationPropertyResult> ConcentrationProperties { get; set; } = [];
        public List<IcsModuleResult> Modules { get; set; } = [];
        public List<IcsCoverageIssue> CoverageIssues { get; set; } = [];
        public List<string> ReplacedNativeScopes { get; set; } = [];
        public IcsCapitalTieringResult CapitalTiering { get; set; } = new();
        public IcsCapitalReconciliationResult CapitalReconciliation { get; set; } = new();
        public List<IcsMavBalanceSheetLine> MavBalanceSheet { get; set; } = [];
        public List<IcsCapitalResourceInput> ResolvedCapitalResources { get; set; } = [];
        public IcsBasisResult BasisResult { get; set; } = new();
    }

    /// <summary>
    /// Capital-basis output: MOCE, operational-risk cap and basic-capital-amount components.
    /// </summary>
    public sealed class IcsBasisResult
    {
        public string BasisId { get; set; } = "ICS";
        public string Name { get; set; } = "ICS";
        public double MoceCostOfCapitalRate { get; set; }
        public double MoceCapitalRequirement { get; set; }
        public double MoceRunoffFactor { get; set; }
        public double MocePercentile { get; set; }
        /// <summary>
        /// The default text is a label only; no member of this class reads it.
        /// </summary>
        public string MoceMethod { get; set; } = "Percentile (85th life, 65th non-life)";
        public string MoceNote { get; set; } = string.Empty;

        public double OperationalRiskBeforeCap { get; set; }
        /// <summary>
        /// Null rather than zero when no cap figure exists, so a zero cap stays distinct from an
        /// absent one; OperationalRiskCapped records separately whether the cap was applied.
        /// </summary>
        public double? OperationalRiskCap { get; set; }
        public bool OperationalRiskCapped { get; set; }

        public int OwnCurveSeries { get; set; }

        public double GeneralInsuranceRisk { get; set; }
        public double InterestTwistRisk { get; set; }

        // Basic capital amount fields.
        public double TransitionalCapital { get; set; }
        public double BasicCapital { get; set; }
        /// <summary>
        /// These nullable figures stay null when not produced, so a display can tell a missing
        /// value from a genuine zero.
        /// </summary>
        public double? BasicCapitalRatio { get; set; }
        public double? BasicCapitalMinimum { get; set; }
        public double? RequirementBeforeTransitional { get; set; }
        public double? NetWorthRatio { get; set; }
        public double? NetWorthRatioPrior { get; set; }
        public string InterventionCategory { get; set; } = string.Empty;
        /// <summary>
        /// The share and phase-in factors default to 1.0 rather than 0, so a result that never sets
        /// them reads as a full, unscaled share.
        /// </summary>
        public double NewRiskShare { get; set; } = 1.0;
        public double EquityInterestShare { get; set; } = 1.0;
        public string BasicCapitalTest { get; set; } = string.Empty;
        public double InterestRateShare { get; set; } = 1.0;
        public double NdsrShare { get; set; } = 1.0;
        public double EquityRealEstatePhaseIn { get; set; } = 1.0;
        public string NetWorthLevel { get; set; } = string.Empty;
        public string CapitalLevel { get; set; } = string.Empty;
    }
}
