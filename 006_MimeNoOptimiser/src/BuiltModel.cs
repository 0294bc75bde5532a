/*
 * Collects what model building produces: integer entries for holdings, trades, flags and CVaR
 * terms, per-currency cash, legs, reports and risk pieces, kept next to the LinearModel, its input
 * and the asset analytics. CvarExpression combines the CVaR entries with Input's scenarios into a
 * coefficient map.
 */
namespace MimeNo.Optimiser;
public sealed class BuiltModel {
    public int[] Holdings { get; set; } = Array.Empty<int>();
    public int[] Buys { get; set; } = Array.Empty<int>();
    public int[] Sells { get; set; } = Array.Empty<int>();

    public int[] HoldingFlags { get; set; } = Array.Empty<int>();
    public int[] TradeFlags { get; set; } = Array.Empty<int>();
    
    public int FundingVariable { get; set; } = -1;
    /// <summary>
    /// Keys match ignoring case, so "usd" and "USD" share one entry.
    /// </summary>
    public Dictionary<string, int> OpeningCurrencyCash { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CurrencyCashNode> CurrencyCashNodes { get; } = [];
    public List<FutureInstrument> FutureInstruments { get; } = [];
    public List<BuiltSwap> Swaps { get; } = [];
    public List<CashLeg> FutureLegs { get; } = [];
    public List<CashNode> CashNodes { get; } = [];
    public List<ReportDefinition> Reports { get; } = [];
    public List<RowLink> RowLinks { get; } = [];

    public Dictionary<int, double> SoftCosts { get; } = new();
    public List<RiskComponent> RiskComponents { get; } = [];
    public List<SectorRiskCap> SectorCaps { get; } = [];
    public Dictionary<string, int> CvarExcess { get; } = [];
    /// <summary>
    /// Stays -1 until set, and CvarExpression uses it as a key as it stands.
    /// </summary>
    public int CvarEta { get; set; } = -1;

    /// <summary>
    /// Weights CvarEta by 1 and each scenario's CvarExcess entry by probability / (1 - CvarAlpha);
    /// probability 0.01 with alpha 0.95 gives 0.2. Every scenario Id must be in CvarExcess, or the
    /// lookup throws.
    /// </summary>
    public Dictionary<int, double> CvarExpression() {
        Dictionary<int, double> expression = new() { [CvarEta] = 1.0 };
        foreach (Scenario scenario in Input.Scenarios) {
            // This assigns rather than adds, so two scenarios sharing one excess key keep only the
            // later weight.
            expression[CvarExcess[scenario.Id]] = scenario.Probability / (1.0 - Input.N("CvarAlpha"));
        }
        return expression;
    }

    public double[] InitialValues { get; set; }
    public LinearModel Model { get; } = new();
    public required PortfolioInput Input { get; init; }
    public required List<BondAnalytics> Assets { get; init; }
    public int Cash0 { get; set; }
}
