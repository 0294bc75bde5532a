/*
 * Holds the outcome of a concentration risk calculation: the charge split into real-estate and
 * non-real-estate parts, the threshold and totals it is measured against, a status, and
 * per-counterparty, per-property and coverage-issue lists.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics
{
    public sealed class IcsConcentrationRiskCalculation
    {
        public double Amount { get; set; }
        public double NonRealEstateAmount { get; set; }
        public double RealEstateAmount { get; set; }
        public double ExposureThreshold { get; set; }
        public double TotalNetInvestmentAssets { get; set; }
        public double TotalEquityChargeBeforeDiversification { get; set; }
        public double TotalCreditChargeBeforeDiversification { get; set; }
        public int GroupsAboveThreshold { get; set; }
        public IcsCalculationStatus Status { get; set; }
        /// <summary>
        /// The lists start empty rather than null.
        /// </summary>
        public List<IcsConcentrationCounterpartyResult> Counterparties { get; set; } = [];
        public List<IcsConcentrationPropertyResult> Properties { get; set; } = [];
        public List<IcsCoverageIssue> CoverageIssues { get; set; } = [];
    }

}
