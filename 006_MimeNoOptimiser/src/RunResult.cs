/*
 * Defines data containers with no behaviour of their own. A positional record holds one factor's
 * portfolio exposure, benchmark exposure and annual volatility. A mutable class gathers run
 * status, solver details, summary figures and lists of per-item results, all set through public
 * setters. String and list properties start empty rather than null.
 */
namespace MimeNo.Optimiser;

/// <summary>
/// As a positional record it gets value-based equality and init-only properties, so two entries
/// with the same factor and numbers compare equal.
/// </summary>
public sealed record RiskResult(string Factor, double PortfolioExposure, double BenchmarkExposure, double AnnualVolatility);

public sealed class RunResult
{
    public bool ProvenOptimal { get; set; }
    /// <summary>
    /// Nullable, so a missing gap stays distinct from a gap of zero; it starts as null.
    /// </summary>
    public double? MipGap { get; set; }
    public string Status { get; set; } = "";
    public double Seconds { get; set; }
    public string Objective { get; set; } = "";
    public string Solver { get; set; } = "";
    public string SolverVersion { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public double MarketValue { get; set; }
    public double BookValue { get; set; }
    public double WeightedBookYield { get; set; }
    public double WeightedMarketYield { get; set; }
    public double WeightedSpreadBp { get; set; }
    public double AnnualBookIncome { get; set; }
    public double WeightedDuration { get; set; }
    public double ExpectedReturn { get; set; }
    public double ModelVolatility { get; set; }
    public double TrackingError { get; set; }
    public double Cvar { get; set; }
    public double Turnover { get; set; }
    public double TransactionCost { get; set; }
    public double SettlementCash { get; set; }
    public double InitialFunding { get; set; }
    public double TerminalCash { get; set; }
    public double TerminalWealth { get; set; }
    public double GrossSwapNotionalBase { get; set; }
    public double MaxHardResidual { get; set; }
    public int HoldingCount { get; set; }
    public string BaseCurrency { get; set; } = "";
    /// <summary>
    /// Each list is initialised with an empty collection expression, so a new instance enumerates
    /// as empty and Add works without creating the list first.
    /// </summary>
    public List<HoldingResult> Holdings { get; set; } = [];
    public List<ConstraintResult> Constraints { get; set; } = [];
    public List<CashResult> Cashflows { get; set; } = [];
    public List<ExposureResult> Exposures { get; set; } = [];
    public List<StressResult> Stress { get; set; } = [];
    public List<RiskResult> Risk { get; set; } = [];
    public List<SectorRiskResult> SectorRisk { get; set; } = [];
    public List<SectorExposureResult> SectorExposures { get; set; } = [];
    public List<ShadowPriceResult> ShadowPrices { get; set; } = [];
    public List<FutureTradeResult> FutureTrades { get; set; } = [];
    public List<CurrencyCashResult> CurrencyCashflows { get; set; } = [];
    public string ShadowPriceNote { get; set; } = "";
    /// <summary>
    /// Until set it holds default(DateTime), which is DateTime.MinValue.
    /// </summary>
    public DateTime AsOfDate { get; set; }
    public List<CalendarPeriod> Calendar { get; set; } = [];
    public List<SwapHoldingResult> SwapHoldings { get; set; } = [];
    public List<SwapCashflowResult> SwapCashflows { get; set; } = [];
    public List<MatchingPeriodResult> MatchingProfile { get; set; } = [];
    /// <summary>
    /// Unlike the lists, this starts as null and needs a null check before use.
    /// </summary>
    public LiabilityMatchingResult? LiabilityMatching { get; set; }
    public double AnnualManagementFee { get; set; }
    public double CapitalCost { get; set; }
    public List<string> Log { get; set; } = [];
}
