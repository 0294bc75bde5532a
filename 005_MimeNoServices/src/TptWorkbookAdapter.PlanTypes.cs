using System.Text.Json;
using ClosedXML.Excel;
using MimeNo.Core;
using MimeNo.Optimiser;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    // ── derivative pricing plan ──────────────────────────────────────────────

    /// <summary>One priced leg, traced back to the workbook rows it was generated from.</summary>
    internal sealed record LegPlan(DerivativeLeg Leg, IReadOnlyList<int> SourceRows, bool NotionalDisclosed = true);

    // ── market-implied parameter calibration ────────────────────────────────

    internal sealed record CalibrationTarget(string DerivativeId, CalibrationKind Kind);

    /// <summary>
    /// Volatility and Rate are nullable, so a result can carry neither, one or both. VolatilityType
    /// stays null unless a caller supplies it.
    /// </summary>
    internal sealed record CalibrationOutcome(
        string DerivativeId, string Type, double MarketValue,
        double? Volatility, double? Rate, string Status, string? VolatilityType = null);

    // ── CIU type-based-approach bucketing ────────────────────────────────────

    /// <summary>
    /// A type-based bucket for a fund: its asset class, modified duration <c>D</c> and
    /// credit quality step <c>CQS</c>, the spread treatment applied and whether the fund
    /// fell back to Type 2.
    /// </summary>
    internal sealed record CiuAllocation(
        string AssetClass, string Label, double Duration, bool DurationProxy,
        int Cqs, string SpreadTreatment, bool Type2Fallback, string Reason);

    // ── per-fund look-through allocation state ──────────────────────────────

    /// <summary>One fund's look-through into its held assets.</summary>
    private sealed class FundPlan
    {
        public FundPlan(string fundId, TptLine line, string lookThroughMode)
        {
            // No argument is checked here, so null values are stored as given.
            FundId = fundId;
            Line = line;
            LookThroughMode = lookThroughMode;
        }

        public string FundId { get; }

        public TptLine Line { get; }

        /// <summary>
        /// The list reference is fixed but its contents are not: holdings are added to this same
        /// instance, and it starts empty.
        /// </summary>
        public List<FundHolding> Holdings { get; } = new();

        /// <summary>"Full Holdings" when the fund is looked through holding by holding.</summary>
        public string LookThroughMode { get; set; }

        /// <summary>
        /// The comparison is exact and case-sensitive, so any other spelling or casing counts as
        /// not full holdings. Because LookThroughMode has a setter, this is re-evaluated on every
        /// read rather than fixed at construction.
        /// </summary>
        public bool IsFullHoldings => LookThroughMode == "Full Holdings";

        /// <summary>
        /// Defaults to an empty string rather than null when not initialised.
        /// </summary>
        public string SourceReport { get; init; } = string.Empty;

        /// <summary>
        /// Null until a bucket is assigned.
        /// </summary>
        public CiuAllocation? Allocation { get; set; }

        /// <summary>
        /// Zero unless set in an initializer.
        /// </summary>
        public double Share { get; init; }

        /// <summary>Number of shares in the fund the portfolio owns.</summary>
        public double Units { get; set; }

        public double LocalMarketValue { get; set; }

        /// <summary>
        /// Value of the fund's look-through derivative exposure pulled through onto its named
        /// underlying holdings.
        /// </summary>
        public double PulledDerivativeValue { get; set; }
    }

    /// <summary>One asset held by a fund, with the fund's weight in it.</summary>
    private sealed record FundHolding(TptLine Asset, FundPlan Fund, double Weight);
}
