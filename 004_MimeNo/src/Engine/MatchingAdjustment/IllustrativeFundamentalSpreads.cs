namespace MimeNo.Engine.MatchingAdjustment;

using MimeNo.Models;

/// <summary>
/// Illustrative fundamental spreads, so the "MA" figure can be exercised for every Rule Set, sector,
/// currency and a range of credit qualities and terms. They are NOT any regulator's published figures.
/// A co-operator's CQS-and-term table comes in through the run's Fundamental Spreads sheet; without one
/// these figures stand in and the output says they are illustrative. They are internally consistent,
/// not historical.
/// </summary>
public static class IllustrativeFundamentalSpreads
{
    /// <summary>
    /// The currencies of the illustrative table.
    /// </summary>
    public static readonly string[] Currencies = ["GBP", "EUR", "USD"];

    /// <summary>
    /// The terms, in years, of the illustrative table (whole years from 1 to 30).
    /// </summary>
    public static readonly int[] Terms = Enumerable.Range(1, 30).ToArray();

    /// <summary>
    /// Any currency not listed here, GBP included, uses the unscaled figures.
    /// </summary>
    private static double CurrencyFactor(string currency) => currency switch
    {
        "EUR" => 0.9,
        "USD" => 1.05,
        _ => 1.0,
    };

    // Indexed by CQS 0–6, at a 10-year term, GBP.
    private static readonly double[] NonFinancialLtas10 = [55, 75, 110, 170, 320, 520, 950];
    private static readonly double[] GovernmentLtas10 = [15, 35, 75, 140, 280, 450, 800];

    // Default allowance by CQS (bp) at a 10-year term, scaled by term below.
    private static readonly double[] DefaultBp = [0.5, 2, 5, 15, 75, 220, 600];

    // Downgrade allowance by CQS (bp), scaled by term below.
    private static readonly double[] DowngradeBp = [5, 10, 20, 35, 50, 70, 80];

    /// <summary>
    /// The illustrative rows: for each Rule Set, currency, sector, CQS and term. The long-term averages
    /// are the 10-year figures scaled by 0.8 + 0.2 × ln(1 + term) / ln 11 and by a currency factor;
    /// financial issuers carry a markup over non-financial ones. Government rows carry no default or
    /// downgrade allowance.
    /// </summary>
    public static List<FundamentalSpreadRow> Rows()
    {
        var rows = new List<FundamentalSpreadRow>();
        foreach (string basis in MatchingAdjustmentBases.All)
        {
            foreach (string currency in Currencies)
            {
                foreach (string sector in MatchingAdjustmentSectors.All)
                {
                    for (int cqs = 0; cqs <= 6; cqs++)
                    {
                        foreach (int term in Terms)
                        {
                            // The factor is 0.8 at term 0 and exactly 1.0 at 10 years; at 30 years
                            // it is about 1.086.
                            double termFactor = 0.8 + 0.2 * Math.Log(1 + term) / Math.Log(11);
                            // Government rows get zero default and downgrade, so their floor share
                            // of the long-term average alone sets the spread.
                            bool government = sector == "Government";
                            double longTermAverage = Math.Round(
                                (government ? GovernmentLtas10[cqs]
                                    : sector == "Financial" ? NonFinancialLtas10[cqs] * (cqs <= 3 ? 1.2 : 1.1)
                                    : NonFinancialLtas10[cqs]) * termFactor * CurrencyFactor(currency), 1);

                            rows.Add(new FundamentalSpreadRow
                            {
                                Basis = basis,
                                Currency = currency,
                                Sector = sector,
                                Cqs = cqs,
                                TermYears = term,
                                ProbabilityOfDefaultBp = government ? 0 : Math.Round(DefaultBp[cqs] * (0.6 + 0.4 * Math.Min(1, term / 10d)), 1),
                                CostOfDowngradeBp = government ? 0 : Math.Round(DowngradeBp[cqs] * Math.Min(1, 0.5 + 0.05 * term), 1),
                                LongTermAverageSpreadBp = longTermAverage,
                                Source = "ILLUSTRATIVE",
                            });
                        }
                    }
                }
            }
        }
        return rows;
    }

    /// <summary>
    /// The fundamental-spread table a Matching Adjustment calculation reads: the run's own Fundamental
    /// Spreads sheet if it had one, otherwise the illustrative figures, flagged as such.
    /// </summary>
    public static FundamentalSpreadTable TableFor(MatchingAdjustmentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank source name falls back to naming the sheet, so the output always says where the
        // figures came from.
        return settings.HasOwnTable
            ? new FundamentalSpreadTable(settings.FundamentalSpreads, false, string.IsNullOrWhiteSpace(settings.FundamentalSpreadSource) ? "The run's fundamental spreads (sheet MA Fundamental Spreads)" : settings.FundamentalSpreadSource.Trim())
            : new FundamentalSpreadTable(Rows(), true, SourceText);
    }

    /// <summary>
    /// What the illustrative figures are called on the "MA" output.
    /// </summary>
    public const string SourceText = "Built into SCR Calculator; not the PRA's or EIOPA's published fundamental spreads";
}
