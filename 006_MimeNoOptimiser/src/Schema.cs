/*
 * Fixed name lists set out what the input workbook may hold. They cover column headings split by
 * value kind (with separate Optional sets), objective names, type names, total metrics, bases and
 * setting keys. IsRunoff is the only logic: it tests a basis string against two of the basis
 * names. The fields are readonly, but the arrays behind them are not, so writing an element
 * changes it for every reader.
 */
using ClosedXML.Excel;
namespace MimeNo.Optimiser;
// ============================================================================
// Input workbook contract
// ============================================================================
public static class Schema
{
    /// <summary>
    /// The match is exact and case-sensitive, so "runoff_value" or a value with spaces around it
    /// returns false. The two names are the RUNOFF entries in Bases.
    /// </summary>
    public static bool IsRunoff(string basis) => basis is "RUNOFF_VALUE" or "RUNOFF_PAR";
    /// <summary>
    /// Text headings, with LOT_ID first. These four arrays split the plain column headings by value
    /// kind. The Optional arrays below hold the extra headings in the same three kinds, with no
    /// optional date set.
    /// </summary>
    public static readonly string[] TextFields = ["LOT_ID", "ID_ISIN", "SECURITY_NAME", "ISSUER_ID", "PARENT_ID", "CNTRY_OF_RISK", "COUNTRY", "REGION", "INDUSTRY_SECTOR", "RTG_SP", "CRNCY", "SECURITY_TYP", "COUPON_TYPE", "DAY_COUNT", "SENIORITY", "COLLATERAL_TYPE", "LIQUIDITY_BUCKET", "NOTES"];
    public static readonly string[] DateFields = ["ISSUE_DT", "NXT_CPN_DT", "MATURITY"];
    public static readonly string[] BoolFields = ["CALLABLE", "PUTABLE", "PERPETUAL", "INFLATION_LINKED", "ELIGIBLE", "LOCKED", "ALLOW_BUY", "ALLOW_SELL", "INCLUDE"];
    public static readonly string[] NumericFields = [
        "RATING_SCORE", "CPN", "CPN_FREQ", "PX_MID", "ACCRUED_INT", "PX_DIRTY", "BOOK_PX", "BOOK_YIELD", "YLD_YTM_MID",
        "YLD_YTW", "OAS_SPREAD_BP", "DUR_ADJ_MID", "CONVEXITY", "SPREAD_DUR", "PD_1Y", "LGD", "CAPITAL_FACTOR",
        "ESG_SCORE", "AMT_OUTSTANDING", "MIN_PIECE", "MIN_INCREMENT",
        "EXISTING_NOMINAL", "MIN_NOMINAL", "MAX_NOMINAL", "BUY_CAP_NOMINAL", "SELL_CAP_NOMINAL",
        "HALF_SPREAD_BP", "BENCHMARK_WEIGHT", "EXPECTED_RETURN_1Y", "IDIO_VOL_1Y", "AVG_DAILY_VOLUME"];
    /// <summary>
    /// Optional counterparts of TextFields, NumericFields and BoolFields; each list is short, with
    /// one to three names.
    /// </summary>
    public static readonly string[] OptionalTextFields = ["CREDIT_COST_TABLE", "ASSET_MANAGER"];
    public static readonly string[] OptionalNumericFields = ["COLLATERAL_HAIRCUT", "MGMT_FEE_BP", "INFLATION_DUR"];
    public static readonly string[] OptionalBoolFields = ["COLLATERAL_ELIGIBLE"];
    /// <summary>
    /// Objective names: each starts with MAX_ or MIN_, which gives the direction of the goal.
    /// </summary>
    public static readonly string[] Objectives = ["MAX_BOOK_YIELD", "MAX_MARKET_YIELD", "MAX_SPREAD", "MAX_BOOK_INCOME", "MAX_COUPON_INCOME", "MAX_EXPECTED_RETURN", "MIN_MARKET_VALUE", "MIN_PURCHASE_COST", "MIN_EXPECTED_LOSS", "MIN_CAPITAL", "MIN_TURNOVER", "MIN_WORST_LOSS", "MIN_CVAR", "MIN_BENCHMARK_L1", "MIN_VARIANCE", "MIN_TRACKING_ERROR", "MAX_MEAN_VARIANCE", "MAX_RETURN_TO_RISK", "MIN_INITIAL_FUNDING", "MAX_TERMINAL_WEALTH", "MIN_FUNDING_AND_CAPITAL_COST"];
    /// <summary>
    /// Type names, including FIELD_SUM and COEFFICIENT_SUM; the metric names of TOTAL-style entries
    /// are listed separately in TotalMetrics.
    /// </summary>
    public static readonly string[] Types = ["TOTAL", "CONCENTRATION", "AVERAGE", "CASHFLOW", "CASH_BALANCE", "SCENARIO_LOSS", "CVAR", "TURNOVER", "CUSTOM", "FIELD_SUM", "HOLDINGS_COUNT", "TRADE_COUNT", "KEY_RATE_DV01", "CUMULATIVE_NET_CASHFLOW", "FUTURE_NOTIONAL", "COEFFICIENT_SUM", "COLLATERAL"];
    public static readonly string[] TotalMetrics = ["MARKET_VALUE", "BOOK_VALUE", "PAR", "ANNUAL_BOOK_INCOME", "COUPON_RUN_RATE", "EXPECTED_RETURN", "EXPECTED_LOSS", "CAPITAL", "DV01", "CS01", "DTS", "CONVEXITY_DOLLAR", "IE01", "MANAGEMENT_FEE"];
    /// <summary>
    /// Six basis names; IsRunoff picks out two of them, and LIABILITY_SHARE is neither a market,
    /// book nor runoff basis.
    /// </summary>
    public static readonly string[] Bases = ["MARKET_VALUE", "BOOK_VALUE", "PAR", "RUNOFF_VALUE", "RUNOFF_PAR", "LIABILITY_SHARE"];
    /// <summary>
    /// Setting keys use PascalCase, unlike the upper snake case column headings above, so lookups
    /// against the two groups must not share a case rule.
    /// </summary>
    public static readonly string[] Settings = ["SchemaVersion", "AsOfDate", "BaseCurrency", "Objective", "FundingCash", "NormalizationValue", "MinimumPortfolioValue", "CashflowHorizonMonths", "TimeLimitSeconds", "Threads", "MipRelativeGap", "FeasibilityTolerance", "FractionalTolerance", "FractionalMaxIterations", "SoftTolerance", "RoundLots", "MinimumHoldingBasePar", "MinimumTradeBasePar", "CvarAlpha", "RiskAversion", "RiskFreeRate", "NlpMaxEvaluations", "NlpRelativeTolerance"];
}
