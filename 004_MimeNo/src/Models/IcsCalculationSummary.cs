using System;
using System.Globalization;
using System.Linq;

namespace MimeNo.Models
{
    /// <summary>
    /// Summary of the latest ICS calculation result.
    /// <para>
    /// The structure intentionally keeps the ICS-specific intermediate values separate from the live
    /// output collection.  This allows the workbench to expose input, risk, coverage and result
    /// diagnostics without adding ICS-specific logic to the UI layer.
    /// </para>
    /// </summary>
    public sealed class IcsCalculationSummary
    {
        /// <summary>Indicates whether a calculation result has been produced.</summary>
        public bool Calculated { get; set; }

        /// <summary>True when the result rests on demo input.</summary>
        public bool IsDemoInput { get; set; }

        /// <summary>Status of the latest calculation.</summary>
        public IcsCalculationStatus Status { get; set; }

        /// <summary>Standard version selected by the user or supplied externally.</summary>
        public string StandardVersion { get; set; } = "ICS 2024 (adopted)";

        public string Basis { get; set; } = "ICS";

        public string RegimeName { get; set; } = "Insurance Capital Standard (IAIS)";

        public string RatioName { get; set; } = "ICS capital ratio";

        public string InterventionLevel { get; set; } = string.Empty;

        public string CapitalTieringStatus { get; set; } = string.Empty;

        public string CapitalResourcesNote { get; set; } = string.Empty;

        public string ManagementActionBasis { get; set; } = string.Empty;

        /// <summary>MAV of on-balance-sheet assets.</summary>
        public double MavAssets { get; set; }

        /// <summary>Current estimate of insurance liabilities.</summary>
        public double CurrentEstimate { get; set; }

        /// <summary>Margin over current estimate.</summary>
        public double Moce { get; set; }

        /// <summary>Reporting liabilities outside item 2.3, such as adjustments and non-technical liabilities.</summary>
        public double OtherLiabilities { get; set; }

        /// <summary>MAV of on-balance-sheet liabilities, including technical provisions.</summary>
        public double MavLiabilities { get; set; }

        /// <summary>ICS MAV net assets used as the balance-sheet basis.</summary>
        public double MavNetAssets { get; set; }

        /// <summary>Eligible capital resources resolved for the requested intervention level.</summary>
        public double EligibleCapitalResources { get; set; }

        public double CapitalResourcesBeforeTierLimits { get; set; }

        public double CapitalResourcesExcludedByTierLimits { get; set; }

        public double? CapitalReconcilingDifference { get; set; }

        public bool HasExplicitCapitalResources { get; set; }

        public bool BalanceSheetFromValuation { get; set; }

        public bool BalanceSheetEstimatesPartial { get; set; }
        public string IncompletePcrModules { get; set; } = string.Empty;

        /// <summary>Life technical provision and underwriting risk charge.</summary>
        public double LifeRisk { get; set; }

        /// <summary>Health and non-life technical provision, premium, catastrophe and underwriting risk charge.</summary>
        public double NonLifeRisk { get; set; }

        public double CatastropheRisk { get; set; }

        /// <summary>Interest-rate risk charge.</summary>
        public double InterestRateRisk { get; set; }

        /// <summary>NDSR upward repricing loss.</summary>
        public double NdsrUpRisk { get; set; }

        /// <summary>NDSR downward repricing loss.</summary>
        public double NdsrDownRisk { get; set; }

        /// <summary>NDSR risk charge (larger of the two repricing losses).</summary>
        public double NdsrRisk { get; set; }

        public IcsCalculationStatus NdsrCalculationStatus { get; set; }

        /// <summary>Signed total loss in an upward spread-curve shift before any recognition floor.</summary>
        public double NdsrSignedUpLoss { get; set; }

        /// <summary>Signed total loss in a downward spread-curve shift before any recognition cap.</summary>
        public double NdsrSignedDownLoss { get; set; }

        /// <summary>Equity risk charge.</summary>
        public double EquityRisk { get; set; }

        /// <summary>Real-estate risk charge.</summary>
        public double RealEstateRisk { get; set; }

        /// <summary>Currency-mismatch risk charge.</summary>
        public double CurrencyRisk { get; set; }

        /// <summary>Combined asset-concentration risk charge.</summary>
        public double AssetConcentrationRisk { get; set; }

        /// <summary>Non-real-estate exposures included in the asset-concentration calculation.</summary>
        public double ConcentrationNonRealEstateRisk { get; set; }

        /// <summary>Real-estate exposures included in the asset-concentration calculation.</summary>
        public double ConcentrationRealEstateRisk { get; set; }

        /// <summary>Economic exposures within each counterparty group that breach the ICS 5% counterparty threshold before ICS-exempt exclusions.</summary>
        public double ConcentrationExposureThreshold { get; set; }

        /// <summary>Equity charge before ICS-paragraph-221 diversification and the 10% counterparty cap.</summary>
        public double ConcentrationEquityChargeBeforeDiversification { get; set; }

        /// <summary>Credit charge before ICS-paragraph-221 diversification and the 10% counterparty cap.</summary>
        public double ConcentrationCreditChargeBeforeDiversification { get; set; }

        /// <summary>ICS net investment assets used as the denominator for the ICS-paragraph-221 diversification ratio.</summary>
        public double ConcentrationTotalNetInvestmentAssets { get; set; }

        public int ConcentrationGroupsAboveThreshold { get; set; }

        /// <summary>Market-risk charge, including intra-sector diversification.</summary>
        public double MarketRisk { get; set; }

        /// <summary>Combined credit-risk charge.</summary>
        public double CreditRisk { get; set; }

        /// <summary>Operational-risk charge.</summary>
        public double OperationalRisk { get; set; }

        /// <summary>Diversified total before the ICS-paragraph-123(1) non-FDB management-action deduction.</summary>
        public double DiversifiedBeforeManagementActions { get; set; }

        /// <summary>Diversified total after non-FDB management actions and before the ICS-paragraph-123(2) 0 cap.</summary>
        public double DiversifiedAfterNonFdbActions { get; set; }

        /// <summary>Negative non-FDB net management-action effect added back before the ICS-paragraph-123(2) FDB cap.</summary>
        public double ManagementActionFdbCapAddBack { get; set; }

        /// <summary>Amount by which non-FDB management actions are capped to zero.</summary>
        public double ManagementActionFdbCap { get; set; }

        public bool ManagementActionCapApplied { get; set; }

        /// <summary>Mortgage-related transfer within the insurance charge.</summary>
        public double InsuranceMortgageTransfer { get; set; }

        /// <summary>Credit-risk transfer within the insurance charge.</summary>
        public double InsuranceCreditTransfer { get; set; }

        public double InsuranceContingentCredit { get; set; }

        /// <summary>Diversified insurance charge, before the non-insurance risk.</summary>
        public double DiversifiedRiskCharge { get; set; }

        /// <summary>Non-insurance risk, carried gross of tax.</summary>
        public double NonInsuranceRisk { get; set; }

        /// <summary>Deferred-tax effect.</summary>
        public double TaxEffect { get; set; }

        /// <summary>Pre-tax PCR: diversified insurance plus gross non-insurance risk.</summary>
        public double PreTaxPrescribedCapitalRequirement { get; set; }

        /// <summary>Prescribed capital requirement.</summary>
        public double PrescribedCapitalRequirement { get; set; }

        /// <summary>True when the balance sheet lets a capital ratio be computed.</summary>
        public bool HasCapitalRatioBalanceSheet { get; set; }

        /// <summary>True for an effective ICS-path capital ratio.</summary>
        public bool HasEffectiveCapitalRatio { get; set; }

        /// <summary>The effective (ICS-path) capital ratio, when the valuation basis permits it.</summary>
        public double? EffectiveCapitalRatio { get; set; }

        public bool HasIndicativeCapitalRatio { get; set; }

        public double? IndicativeCapitalRatio { get; set; }

        /// <summary>Best available capital ratio for display. Prefer effective over indicative.</summary>
        public double? DisplayCapitalRatio => HasEffectiveCapitalRatio
            ? EffectiveCapitalRatio
            : HasIndicativeCapitalRatio ? IndicativeCapitalRatio : null;

        /// <summary>
        /// The "(indicative)" suffix appears only when the indicative ratio is shown in place of an
        /// effective one.
        /// </summary>
        public string CapitalRatioLabel => RatioName + (!HasEffectiveCapitalRatio && HasIndicativeCapitalRatio
            ? " (indicative)" : string.Empty);

        /// <summary>
        /// Formatted as a percentage with one decimal in the current culture, for example 1.234
        /// becomes "123.4 %" or similar. If the ratio is null, the text is "N/A", with the suffix
        /// when indicative.
        /// </summary>
        public string CapitalRatioDisplay => DisplayCapitalRatio is double ratio
            ? ratio.ToString("P1", CultureInfo.CurrentCulture) + (!HasEffectiveCapitalRatio && HasIndicativeCapitalRatio ? " (indicative)" : string.Empty)
            : "N/A" + (!HasEffectiveCapitalRatio && HasIndicativeCapitalRatio ? " (indicative)" : string.Empty);

        /// <summary>
        /// A note appears only after a calculation that yields no displayable ratio. If the plain
        /// resources/PCR quotient still exists, the note says the figure is not effective rather
        /// than absent. The status has any trailing full stops removed and exactly one added back.
        /// </summary>
        public string RatioNote => Calculated && !DisplayCapitalRatio.HasValue
            ? (ResourcesToPcr.HasValue ? "Not an effective ratio: " : "No ratio: ")
                + CapitalRatioStatus.Trim().TrimEnd('.') + "."
            : string.Empty;

        public bool HasRatioNote => RatioNote.Length > 0;

        /// <summary>
        /// This default text appears in RatioNote until the calculation replaces it.
        /// </summary>
        public string CapitalRatioStatus { get; set; } = "ICS overlay is disabled";

        public string CapitalRatioBasis { get; set; } = string.Empty;

        /// <summary>
        /// The thresholds stop a near-zero PCR or near-zero resources from producing a huge or
        /// meaningless ratio. Example: 150 / 100 gives 1.5, while a PCR of 0 or resources of 1e-10
        /// give null. A negative PCR also gives null.
        /// </summary>
        public double? ResourcesToPcr => Calculated
                                           && PrescribedCapitalRequirement > 1e-12
                                           && Math.Abs(EligibleCapitalResources) > 1e-9
                                           && double.IsFinite(EligibleCapitalResources / PrescribedCapitalRequirement)
            ? EligibleCapitalResources / PrescribedCapitalRequirement
            : null;

        /// <summary>
        /// Highest-precedence ratio for neutral dashboards. It prefers the effective
        /// ICS-path ratio, then the indicative ratio, then resources/PCR as a fallback.
        /// </summary>
        public double? DashboardCapitalRatio => DisplayCapitalRatio ?? ResourcesToPcr;

        /// <summary>
        /// This mirrors the order in DashboardCapitalRatio, so that the suffix names the source of
        /// the value that is shown.
        /// </summary>
        public string DashboardRatioLabel => RatioName + (HasEffectiveCapitalRatio
            ? string.Empty
            : HasIndicativeCapitalRatio ? " (indicative)" : ResourcesToPcr.HasValue ? " (not effective)" : string.Empty);
    }

    public static class IcsRatioBases
    {
        public const string Effective = "Effective";
        public const string Indicative = "Indicative";
        public const string NotAvailable = "Not available";

        /// <summary>
        /// Uses the same order as DisplayCapitalRatio. The flags alone decide the result, so
        /// Effective is returned even when EffectiveCapitalRatio is null.
        /// </summary>
        public static string Of(IcsCalculationSummary summary) => summary.HasEffectiveCapitalRatio
            ? Effective
            : summary.HasIndicativeCapitalRatio ? Indicative : NotAvailable;
    }
}
