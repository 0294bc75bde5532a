using System.Globalization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// Complete Swiss Solvency Test run output: the SST–EMM Excel model transferred into
/// the Canada-format Solvency Test (KMU) 70-item layout shell.
/// </summary>
public sealed class SstCalculationPackage
{
    public SstSummary Summary { get; set; } = new();
    public List<SstModuleResult> Modules { get; set; } = new();
    public List<SstMarketRowResult> MarketRows { get; set; } = new();
    public List<SstDeltaTermResult> DeltaTerms { get; set; } = new();
    public List<SstAssetResult> Assets { get; set; } = new();
    public List<SstLiabilityResult> Liabilities { get; set; } = new();
    public List<SstTradeResult> Trades { get; set; } = new();
    public List<SstLifeFactorResult> LifeFactors { get; set; } = new();
    public List<SstLifeBlockResult> LifeBlocks { get; set; } = new();
    public List<SstNonLifeLineResult> NonLifeLines { get; set; } = new();
    public List<SstCounterpartyResult> Counterparties { get; set; } = new();
    public List<SstScenarioResult> Scenarios { get; set; } = new();
    public List<SstMvmYearResult> MvmProfile { get; set; } = new();
    public List<SstAttributionResult> Attribution { get; set; } = new();
    public List<CanadaComponentResult> Components { get; set; } = new();
    public List<CanadaCoverageIssue> CoverageIssues { get; set; } = new();
    public List<CanadaFactorUsed> Factors { get; set; } = new();
}

/// <summary>The 70-item Solvency Test layout (KMU/AMS) values, plus SST diagnostics.</summary>
public sealed class SstSummary
{
    public bool Calculated { get; set; }
    /// <summary>
    /// The default text describes an unrun package, and it stays until a run replaces it.
    /// </summary>
    public string StatusText { get; set; } = "The Swiss Solvency Test is switched off.";
    public CanadaCalculationStatus Status { get; set; }
    public int Simulations { get; set; }
    public int Seed { get; set; }
    public int TailCount { get; set; }
    public double RunSeconds { get; set; }
    public double TargetCapital { get; set; }
    public double Rtk { get; set; }
    public double? SstRatio { get; set; }
    /// <summary>
    /// SstRatio is null whenever no ratio was produced, and then the display shows "n/a" rather
    /// than 0%. A ratio of 1.234 renders as "123.4%". Invariant culture keeps the decimal point a
    /// dot on every machine locale.
    /// </summary>
    public string SstRatioDisplay => SstRatio is { } ratio
        ? (ratio * 100d).ToString("0.0", CultureInfo.InvariantCulture) + "%"
        : "n/a";
    /// <summary>
    /// The Display* values are null until a run has completed, so a view shows a blank instead of
    /// the zero defaults of an unrun package.
    /// </summary>
    public double? DisplayTargetCapital => Calculated ? TargetCapital : null;
    public double? DisplayRtk => Calculated ? Rtk : null;
    public double? DisplayMvm => Calculated ? Mvm : null;
    public double MarketRisk { get; set; }
    public double MarketInstrumentsRisk { get; set; }
    public bool GammaTermsIncluded { get; set; }
    public double? MarketInstrumentsDeltaOnly { get; set; }
    public double? MarketInstrumentsWithGamma { get; set; }
    public double ParticipationRisk { get; set; }
    public double MarketDiversification { get; set; }
    public double CreditRisk { get; set; }
    public double CreditOneFactor { get; set; }
    public double CreditDefault { get; set; }
    public double CreditMigration { get; set; }
    public double CreditBasel { get; set; }
    public double CreditBaselRest { get; set; }
    public double MortgageCapital { get; set; }
    public double LifeRisk { get; set; }
    public double NonLifeRisk { get; set; }
    public double HealthRisk { get; set; }
    public double InsuranceRisk { get; set; }
    public double MarketInsuranceCredit { get; set; }
    public double Diversification { get; set; }
    public double ScenarioImpact { get; set; }
    public double ExpectedFinancialResult { get; set; }
    public double ExpectedInsuranceResult { get; set; }
    public double AdditionalEffects { get; set; }
    public double RunOffDifference { get; set; }
    /// <summary>
    /// The note appears only for a completed run with a positive run-off difference and a positive
    /// target capital. The last condition also keeps the percentage from dividing by zero. With a
    /// difference of 30,000,000 on a target capital of 200,000,000, the text reads "30,000,000 (15
    /// % of the target capital)". The N0 and P0 formats follow the current culture, unlike
    /// SstRatioDisplay.
    /// </summary>
    public string RunOffNote => Calculated && RunOffDifference > 0d && TargetCapital > 0d
        ? $"Includes the run-off difference {RunOffDifference:N0} " +
          $"({RunOffDifference / TargetCapital:P0} of the target capital)" +
          (string.Equals(Branch, "Life", StringComparison.OrdinalIgnoreCase)
              ? ": the life fixed-cost provision of CHF 15 Mio. + 0.075% of the assets, at most CHF 50 Mio. (Leben §3.3.2)."
              : ": the supplied RunOffAdjustment.")
        : string.Empty;
    /// <summary>
    /// This is derived from RunOffNote, so it can never disagree with whether the note text is
    /// shown.
    /// </summary>
    public bool HasRunOffNote => RunOffNote.Length > 0;
    public double ValueRak { get; set; }
    public double CostOfCapitalCurrentYear { get; set; }
    public double Mvm { get; set; }
    public double MvmLife { get; set; }
    public double MvmNonLife { get; set; }
    public double MvmHealth { get; set; }
    public double MvmNonHedgeableMarket { get; set; }
    public double NhmrFactor { get; set; }
    public double MarketRiskNonHedgeable { get; set; }
    public double AssetsTotal { get; set; }
    public double ReinsuranceAsset { get; set; }
    public double InsuranceProvisions { get; set; }
    public double SharedInsuranceProvisions { get; set; }
    public double UnitLinkedProvisions { get; set; }
    public double NonTechnicalProvisions { get; set; }
    public double Bonds { get; set; }
    public double DerivativeLiabilities { get; set; }
    public double DepositsRetained { get; set; }
    public double OtherLiabilities { get; set; }
    public double AccruedLiabilities { get; set; }
    public double SubordinatedDebt { get; set; }
    public double LiabilitiesBeforeMvm { get; set; }
    public double LiabilitiesTotal { get; set; }
    public double RtkMarketConsistent { get; set; }
    public double Deductions { get; set; }
    public double NetAssets { get; set; }
    public double Tier1RacCore { get; set; }
    public double CoreCapital { get; set; }
    public double SupplementaryCapital { get; set; }
    public double? NonLifeMu { get; set; }
    public double? NonLifeSigma { get; set; }
    public double NonLifeExpectedLosses { get; set; }
    public double NonLifeStandardDeviation { get; set; }
    public double? ExpectedTargetCapital { get; set; }
    public double? ExpectedRtk { get; set; }
    public double? ExpectedSstRatio { get; set; }
    public double AttributionGap { get; set; }

    public string EntityName { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
    public string BranchSource { get; set; } = string.Empty;
    /// <summary>
    /// CHF is the default SST currency. ReportingCurrency starts empty and has no default.
    /// </summary>
    public string SstCurrency { get; set; } = "CHF";
    public string ReportingCurrency { get; set; } = string.Empty;
    /// <summary>
    /// The default is 1, so amounts pass through unchanged when the SST and reporting currencies
    /// are the same or no rate is supplied.
    /// </summary>
    public double FxSstToReporting { get; set; } = 1d;
    public string FxSource { get; set; } = string.Empty;
    public string CurveSource { get; set; } = string.Empty;
    public string Zone { get; set; } = string.Empty;
    public string CostOfCapitalSource { get; set; } = string.Empty;
    public string NonLifeMode { get; set; } = string.Empty;
    public string ReconciliationStatus { get; set; } = string.Empty;
}

/// <summary>A specification §15.1 module/component result.</summary>
public sealed class SstModuleResult
{
    public int Order { get; set; }
    /// <summary>E.g. "1. Markt Finanzinstrumente".</summary>
    public string Module { get; set; } = string.Empty;
    /// <summary>E.g. "1.2 Delta-Risiko der Finanzinstrumente".</summary>
    public string Component { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public double ExpectedShortfall { get; set; }
    /// <summary>Expected shortfall delta (the marginal-risk attribution, not an Euler allocation).</summary>
    public double? TailContribution { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One row of the SST–EMM "Market Instruments & Participation" sheet — related positions,
/// participations and assets-backing-liabilities grouped into one instrument kind, currency
/// and class (MIP columns 22–31), with its implied spread and its target-risk attribution
/// alongside the diagnostic market-driver attribution (specification §8.7.1).
/// </summary>
public sealed class SstMarketRowResult
{
    public int Order { get; set; }
    /// <summary>E.g. "Asset".</summary>
    public string Kind { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public int Positions { get; set; }
    public double Value { get; set; }
    /// <summary>The structural-diversification-adjusted spread; null for cash equivalents.</summary>
    public double? ImpliedSpread { get; set; }
    /// <summary>Diagnostic: the row's part of the primary market-driver tail mean (Study II §8.15.a).</summary>
    public double TailContributionMarket { get; set; }
    /// <summary>The row's part of the target-effect tail mean (Interaction A, 2025 attribution).</summary>
    public double TailContributionTarget { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>One market delta-risk term of the portfolio tail (Interaction B term list, 2025).</summary>
public sealed class SstDeltaTermResult
{
    public int Order { get; set; }
    /// <summary>E.g. "Rates CHF key-rate 10y", "Equity (one index)".</summary>
    public string Factor { get; set; } = string.Empty;
    /// <summary>The factor's IR-VaR (global-shape) exposure, in the SST currency.</summary>
    public double Exposure { get; set; }
    /// <summary>The quote convention: "bp", "% of NAV", or "vol-pt".</summary>
    public string Unit { get; set; } = string.Empty;
    /// <summary>Exposure per one unit of the quote convention.</summary>
    public double ExposurePerUnit { get; set; }
    public int Positions { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One asset row of the SST–EMM "Market Instruments & Participation" sheet — columns
/// 25–30 residual fields and the per-row tail attribution.
/// </summary>
public sealed class SstAssetResult
{
    public string AssetId { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
    public string AssetClass { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public double? SstValue { get; set; }
    /// <summary>Current average spread over the risk-free rate, where the row carries it.</summary>
    public double? ImpliedSpread { get; set; }
    public double? Duration { get; set; }
    public string RowCurrency { get; set; } = string.Empty;
    public string Treatment { get; set; } = string.Empty;
    public string TreatmentSource { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string SpreadClass { get; set; } = string.Empty;
    public string ClassSource { get; set; } = string.Empty;
    /// <summary>The legacy EFR 1–8 class, when mapped; null where the workbook has no mapping.</summary>
    public int? RatingClass { get; set; }
    public bool? Migration { get; set; }
    public string EfrClass { get; set; } = string.Empty;
    public string CreditModel { get; set; } = string.Empty;
    public string CounterpartyId { get; set; } = string.Empty;
    public string RatingSource { get; set; } = string.Empty;
    public string PositionClass { get; set; } = string.Empty;
    public double? RiskWeightedExposure { get; set; }
    public double? CommitmentCreditEquivalent { get; set; }
    public double? CommitmentRiskWeightedExposure { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
    /// <summary>Diagnostic: the row's overall expected-shortfall attribution (Study II §8.15.a).</summary>
    public double TailContributionMarket { get; set; }
    /// <summary>The row's part of the target-effect tail mean (Interaction A, 2025 attribution).</summary>
    public double TailContributionTarget { get; set; }
    /// <summary>The credit part of the target-effect attribution.</summary>
    public double TailContributionCredit { get; set; }
    /// <summary>The part of the primary market-driver attribution carried inside the target attribution (2025).</summary>
    public double TailContributionMarketInTarget { get; set; }
}

/// <summary>
/// One liability row of the Non Life / Health reserves sheet (specification §10.4,
/// Total column), or the Life opening model value carried as informational details.
/// </summary>
public sealed class SstLiabilityResult
{
    public string LiabilityId { get; set; } = string.Empty;
    /// <summary>The typed liability label — never a synthetic or template name.</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New rows default to the "Insurance" kind and the "Complete" status, until the calculation
    /// sets them otherwise.
    /// </summary>
    public string LiabilityKind { get; set; } = "Insurance";
    /// <summary>The raw CashflowClass — never replaced by the branch.</summary>
    public string LiabilityClass { get; set; } = string.Empty;
    /// <summary>SST Life / Non Life / Health (§10.2).</summary>
    public string Business { get; set; } = string.Empty;
    public string BusinessSource { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string RowCurrency { get; set; } = string.Empty;
    /// <summary>The shared insurance-provision best estimate.</summary>
    public double SharedBestEstimate { get; set; }
    public double CededShare { get; set; }
    /// <summary>PV(shared x (1 - cededShare)) — the row's two-date median.</summary>
    public double SstBestEstimate { get; set; }
    public double? ModelScale { get; set; }
    public string ModelScaleNote { get; set; } = string.Empty;
    public double? LifeExposure { get; set; }
    /// <summary>Diagnostic: the row's overall expected-shortfall attribution (Study II §8.15.a).</summary>
    public double TailContributionMarket { get; set; }
    /// <summary>The row's part of the target-effect tail mean (Interaction A, 2025 attribution).</summary>
    public double TailContributionTarget { get; set; }
    /// <summary>The part of the primary market-driver attribution carried inside the target attribution (2025).</summary>
    public double TailContributionMarketInTarget { get; set; }
    /// <summary>Life assumed-shock attribution carried by this row (2025); zero for excluded rows and outside Life.</summary>
    public double TailContributionLife { get; set; }
    /// <summary>Non Life simulated large-loss attribution carried by this row (2025).</summary>
    public double TailContributionNonLife { get; set; }
    /// <summary>RI-asset credit attribution carried by this row (2025, too-good-for-own-credit).</summary>
    public double TailContributionReinsurance { get; set; }
    public string Status { get; set; } = "Complete";
    public string CoverageNote { get; set; } = string.Empty;
}

/// <summary>
/// One liquid book position — the matrix's signed residual fields and the column-27
/// convexity approximation, with its overall tail attribution and the credit part.
/// </summary>
public sealed class SstTradeResult
{
    public string TradeId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TradeKind { get; set; } = string.Empty;
    public string TradeType { get; set; } = string.Empty;
    public double MarketValue { get; set; }
    public string Treatment { get; set; } = string.Empty;
    public string TreatmentSource { get; set; } = string.Empty;
    public int? CounterpartyClass { get; set; }
    public double CreditExposure { get; set; }
    public double RiskWeight { get; set; }
    public double RiskWeightedExposure { get; set; }
    public string CoverageNote { get; set; } = string.Empty;
    public double TailContributionMarket { get; set; }
    /// <summary>The row's part of the target-effect tail mean (Interaction A, 2025 attribution).</summary>
    public double TailContributionTarget { get; set; }
    public double TailContributionCredit { get; set; }
    /// <summary>The part of the primary market-driver attribution carried inside the target attribution (2025).</summary>
    public double TailContributionMarketInTarget { get; set; }
    /// <summary>Diagnostic: the convexity-style delta-response curvature (specification §8.13.4).</summary>
    public double ConvexityOneSigma { get; set; }
    /// <summary>The engine's sensitivity inputs the column-27 approximation used.</summary>
    public string GammaTerms { get; set; } = string.Empty;
}

/// <summary>
/// One SST Life risk-factor row (SST–EMM "Life" sheet): the factor's modelled shocked
/// liability impairment before and after the explicit addition, with its inputs.
/// </summary>
public sealed class SstLifeFactorResult
{
    public int Order { get; set; }
    public string Factor { get; set; } = string.Empty;
    public string Shock { get; set; } = string.Empty;
    public double Modelled { get; set; }
    public double Addition { get; set; }
    public double Exposure { get; set; }
    public double Sigma { get; set; }
    public double StandaloneEs { get; set; }
    public int Blocks { get; set; }
    /// <summary>The factor's marginal-risk share of the Life tail — carried inside each row's market totals.</summary>
    public double TailContribution { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One administered block of an SST Life shock (the "Coherence" task breakdown):
/// its base present value, its shocked present value, and the block's ChangeInRtk per
/// unit of net assets (specification §11.3, eq. 11.6).
/// </summary>
public sealed class SstLifeBlockResult
{
    public int Order { get; set; }
    public string Factor { get; set; } = string.Empty;
    public string Shock { get; set; } = string.Empty;
    public string LiabilityId { get; set; } = string.Empty;
    public double BasePresentValue { get; set; }
    public double ShockedPresentValue { get; set; }
    public double ChangeInRtk { get; set; }
    /// <summary>False for blocks excluded from the aggregation (e.g. unit-linked, §6.2.1).</summary>
    public bool Counted { get; set; } = true;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One explicitly-set SST Non Life loss line (SST–EMM "NonLife" sheet).
/// </summary>
public sealed class SstNonLifeLineResult
{
    public int Order { get; set; }
    public string Line { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public double Threshold { get; set; }
    public double PyReserves { get; set; }
    public double PyDiscounted { get; set; }
    public double PyCov { get; set; }
    public double CyExpected { get; set; }
    public double CyCov { get; set; }
    public double UrrExpected { get; set; }
    public double UrrCov { get; set; }
    public double InflationFactor { get; set; }
    public double StandardDeviation { get; set; }
    public double LargeLossFrequency { get; set; }
    public double? LargeLossAlpha { get; set; }
    public double LargeLossMean { get; set; }
    public double ExpectedResult { get; set; }
    public double TailContribution { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One Risk-column cell of the SST–EMM "Credit Risk" sheet: a counterparty's
/// negative-adjustment contribution under the default and the migration channel.
/// </summary>
public sealed class SstCounterpartyResult
{
    public int Order { get; set; }
    public string CounterpartyId { get; set; } = string.Empty;
    public int RatingClass { get; set; }
    public int Positions { get; set; }
    public double MarketValue { get; set; }
    public double TailContributionDefault { get; set; }
    public double TailContributionMigration { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One Risk-column cell of the SST–EMM "Scenario worksheet" (scenario-sensitivity size).
/// </summary>
public sealed class SstScenarioResult
{
    public int Order { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>The user's magnitude column before the investment markup / scenario scaling.</summary>
    public double EnteredEffect { get; set; }
    /// <summary>The market-consistent effect applied, after the investment markup (Study II §9.4).</summary>
    public double MarketEffect { get; set; }
    public double Effect { get; set; }
    public double Probability { get; set; }
    /// <summary>True when the scenario travelled through the portfolio's driver decomposition.</summary>
    public bool Aggregated { get; set; }
    /// <summary>The scenario's part of the primary market-driver tail mean (Study II §8.15.a).</summary>
    public double TailContribution { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// One shared amount of the §6.1.6 carried SST cost-of-capital profile — §6.3.3 eq. 6.4
/// (MVM element (d)) applies the year-by-year differences starting in year 3:
/// (Q_t,Non-life + Q_t,Health) − (Q_t+1,Non-life + Q_t+1,Health), discounted at /1.04^t.
/// </summary>
public sealed class SstMvmYearResult
{
    public int Year { get; set; }
    public double LifeCapital { get; set; }
    public double NonLifeCapital { get; set; }
    public double HealthCapital { get; set; }
    /// <summary>LifeCapital + NonLifeCapital + HealthCapital (specification §12.3).</summary>
    public double Total { get; set; }
    /// <summary>The ln-interpolated run-off reserve releases passed.</summary>
    public double RunOff { get; set; }
    public double DiscountFactor { get; set; }
}

/// <summary>
/// One Excel AO/AP bridge row reconciling Risk Capital with RAK/RTK.
/// </summary>
public sealed class SstAttributionResult
{
    public int Order { get; set; }
    public string Group { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public double Amount { get; set; }
    public string Note { get; set; } = string.Empty;
}
