/*
 * Keeps the per-portfolio charge state and the helpers that fill it. Each fund, portfolio and
 * foreign currency gets its own accumulated asset, liability and derivative totals. Components are
 * numbered in the order they are added. LifeAmount sums one life slot across every PortfolioState
 * in _portfolios.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    private static readonly string[] BankNameFragments =
    [
        "dbs", "ocbc", "uob", "hsbc", "citigroup", "citibank", "standard chartered", "maybank", "barclays", "jpmorgan", "jp morgan",
        "bnp paribas", "societe generale", "credit agricole", "ubs", "mizuho", "mufg", "smbc", "sumitomo mitsui", "anz", "westpac",
        "nab", "commonwealth bank"
    ];

    // Adds an item's assets, liabilities and derivatives in a currency other than the home currency to its fund, portfolio and currency.
    private void AccumulateOutsideExposure(string fund, string portfolio, string currency, double assets, double liabilities, double derivatives,
        Dictionary<(string Fund, string Portfolio, string Currency), (double Assets, double Liabilities, double Derivatives)> positions)
    {
        // The currency is trimmed and upper-cased before the comparison with _home, so " usd" and
        // "USD" share one key. A blank currency or the home currency adds nothing.
        string normalized = (currency ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized.Length == 0 || normalized == _home) return;
        if (fund == "Outside the insurance funds") return; // not accumulated outside the insurance funds
        var key = (fund, portfolio, normalized);
        // A new key yields a zero tuple, so the first call just stores the amounts and later calls
        // add to them: (10, 0, 2) then (5, 3, 0) gives (15, 3, 2).
        var current = positions.GetValueOrDefault(key);
        positions[key] = (current.Assets + assets, current.Liabilities + liabilities, current.Derivatives + derivatives);
    }

    /// <summary>
    /// Only the part not backed by unit reserves counts: a balance sheet value of 1,000 with a unit
    /// reserve share of 0.4 gives 600.
    /// </summary>
    internal static double AssetCurrencyExposure(SgRbcAssetChargeResult r) => r.BalanceSheetValue * (1d - r.UnitReserveShare);

    // Asset categories exempt from the currency exposure.
    internal static bool ExemptAssetCategory(string c) => SgRbcItemCatalog.IsDebtSecurity(c) || SgRbcItemCatalog.IsEquity(c) ||
        c is "Bank deposit" or "Loan" or "Other receivable or intra-group balance" or "Non-standard instrument or other structured product";

    /// <summary>
    /// Order is the count before the add plus one, so it starts at 1 and follows call order.
    /// </summary>
    private void Add(string id, string group, string text, double amount, string note = "")
        => _out.Components.Add(new CanadaComponentResult { Order = _out.Components.Count + 1, ComponentId = id, Group = group,
            Component = text, Amount = amount, Note = note });

    /// <summary>
    /// The index must be valid for every portfolio's Life array, which has nine slots by default.
    /// </summary>
    private double LifeAmount(int i) => _portfolios.Values.Sum(x => x.Life[i]);

    // One portfolio's charges and capital requirements.
    private sealed class PortfolioState
    {
        public string Fund { get; init; } = string.Empty;
        public string Portfolio { get; init; } = string.Empty;
        public string ScenarioGroup { get; set; } = string.Empty;
        public bool Up { get; set; } = true;
        /// <summary>
        /// Nine slots by default; LifeAmount reads the same index from each portfolio.
        /// </summary>
        public double[] Life { get; set; } = new double[9];
        public int LifeBlocks { get; set; }
        public double LifeUndiversified { get; set; }
        public double LifeDiversified { get; set; }
        public double Pad { get; set; }
        public double PolicyLiabilityRisk { get; set; }

        public double GeneralExcludingAh { get; set; }
        public double GeneralAh { get; set; }
        public double C1 { get; set; }
        public bool LifeGeneralDiversified { get; set; }

        // market risk charge
        public double AssetUp { get; set; }
        public double AssetDown { get; set; }
        public double LiabilityUp { get; set; }
        public double LiabilityDown { get; set; }
        /// <summary>
        /// Only a liability rise beyond the asset rise is a loss. With LiabilityUp 50 and AssetUp
        /// 30 the loss is 20; if the assets rise more, it is 0.
        /// </summary>
        public double LossUp => Math.Max(0d, LiabilityUp - AssetUp);
        public double LossDown => Math.Max(0d, LiabilityDown - AssetDown);
        public double EquityA { get; set; }
        public double EquityAPrime { get; set; }
        public double EquityB { get; set; }
        public double EquityBPrime { get; set; }
        public double Equity { get; set; }
        public double SpreadAssets { get; set; }
        public double SpreadLiability { get; set; }
        public double CreditSpread { get; set; }
        public double Property { get; set; }
        public double Currency { get; set; }
        public double Counterparty { get; set; }
        public double Miscellaneous { get; set; }
        /// <summary>
        /// Up, true by default, selects which scenario's loss is the interest rate charge.
        /// </summary>
        public double InterestRate => Up ? LossUp : LossDown;
        public double MarketUndiversified { get; set; }
        public double Market { get; set; }
        public double C2 { get; set; }
        public double Diversified { get; set; }

        public string Note { get; set; } = string.Empty;
        public bool IsMa => SgRbcItemCatalog.IsMaPortfolio(Portfolio);
    }
}
