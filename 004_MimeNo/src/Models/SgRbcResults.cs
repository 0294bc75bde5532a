/*
 * Holds the breakdown rows beneath the company summary: portfolio totals of life, general and
 * market risk, one row per market risk scenario, life and general risk detail, net open currency
 * positions and concentration limit checks. Most rows carry an Order for display and a Note. The
 * classes store values only and derive nothing.
 */
namespace MimeNo.Models
{
    public sealed class SgRbcPortfolioResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public bool IsMaPortfolio { get; set; }

        public double LifeUndiversified { get; set; }
        public double LifeDiversified { get; set; }
        public double Pad { get; set; }
        public double PolicyLiabilityRisk { get; set; }
        public double GeneralExcludingAh { get; set; }
        public double GeneralAh { get; set; }
        public double C1 { get; set; }
        /// <summary>
        /// Flags whether life and general risks were diversified together for this portfolio; the
        /// C1 figure above is stored as given, not recomputed from the parts.
        /// </summary>
        public bool LifeGeneralDiversified { get; set; }

        /// <summary>
        /// Market risk results for the portfolio, with the scenario group and direction chosen;
        /// Market and MarketUndiversified are both stored rather than derived.
        /// </summary>
        public string ScenarioGroup { get; set; } = string.Empty;
        public double Equity { get; set; }
        public double InterestRate { get; set; }
        public double CreditSpread { get; set; }
        public string Direction { get; set; } = string.Empty;
        public double Property { get; set; }
        public double Currency { get; set; }
        public double MarketUndiversified { get; set; }
        public double Market { get; set; }
        public double Counterparty { get; set; }
        public double Miscellaneous { get; set; }
        public double C2 { get; set; }
        /// <summary>
        /// Diversified is a stored total, and nothing here ties it to C1 and C2.
        /// </summary>
        public double Diversified { get; set; }
        public double Assets { get; set; }
        public double PolicyLiabilities { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    public sealed class SgRbcMarketRiskResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string Risk { get; set; } = string.Empty;
        public string Direction { get; set; } = string.Empty;
        public double AssetChange { get; set; }
        public double LiabilityChange { get; set; }
        public double Loss { get; set; }
        /// <summary>
        /// Marks whether this scenario's loss fed into the aggregated figure; rows with false are
        /// still listed.
        /// </summary>
        public bool UsedInAggregation { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    public sealed class SgRbcLifeRiskResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string Risk { get; set; } = string.Empty;
        public double Amount { get; set; }
        /// <summary>
        /// Count of blocks contributing to the amount; zero is allowed and is not checked.
        /// </summary>
        public int Blocks { get; set; }
        public string Note { get; set; } = string.Empty;
    }

    public sealed class SgRbcGeneralRiskResult
    {
        public int Order { get; set; }
        public string InsuranceFund { get; set; } = string.Empty;
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public bool AccidentAndHealth { get; set; }
        public double UnexpiredRiskReserve { get; set; }
        public double PremiumLiability { get; set; }
        public double ClaimLiabilities { get; set; }
        /// <summary>
        /// The factors and the risks they apply to are stored side by side; this class does not
        /// multiply them.
        /// </summary>
        public double PremiumFactor { get; set; }
        public double ClaimFactor { get; set; }
        public double PremiumRisk { get; set; }
        public double ClaimRisk { get; set; }
        public int Blocks { get; set; }
        public string VolatilityCategory { get; set; } = string.Empty;
        public string Lines { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Net open position in one currency for a fund and portfolio. Unlike the other rows it has no
    /// Order or Note, and NetOpenPosition is stored rather than computed from assets, liabilities
    /// and derivatives.
    /// </summary>
    public sealed class SgRbcCurrencyPositionResult
    {
        public string Fund { get; set; } = string.Empty;
        public string Portfolio { get; set; } = string.Empty;
        public string Currency { get; set; } = string.Empty;
        public double Assets { get; set; }
        public double Liabilities { get; set; }
        public double Derivatives { get; set; }
        public double NetOpenPosition { get; set; }
    }

    public sealed class SgRbcConcentrationResult
    {
        public int Order { get; set; }
        public string Fund { get; set; } = string.Empty;
        public string Limit { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        /// <summary>
        /// Base, LimitShare and LimitAmount describe the limit, and Exposure and Excess describe
        /// the breach; each is stored separately, with no derivation here.
        /// </summary>
        public double Base { get; set; }
        public double LimitShare { get; set; }
        public double LimitAmount { get; set; }
        public double Exposure { get; set; }
        public double Excess { get; set; }
        public string Note { get; set; } = string.Empty;
    }
}
