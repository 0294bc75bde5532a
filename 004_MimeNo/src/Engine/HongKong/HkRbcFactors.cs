/*
 * Supplies every factor, correlation and shock used by a Hong Kong risk-based capital calculation,
 * with a lookup key and a regulation citation for each. Each number is fetched through F, which
 * hands the CanadaFactorBook a dotted key, the table value and a citation, and uses the Value of
 * the CanadaFactor that comes back. Correlation matrices are built from the upper triangle of a
 * local table, one book lookup per pair, then mirrored. Aggregate and Pair combine amounts with
 * those matrices. RulesBasis returns the basis string, and methods given "2026" switch to the
 * amended tables.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

public static class HkRbcFactors
{
    /// <summary>
    /// Text constants for flags, guideline names, citation fragments and risk labels. Assumption is
    /// the same sentence that several citation strings below end with, so FlagKind can recognise
    /// those citations.
    /// </summary>
    public const string FlagAssumption = "model assumption";
    public const string Guideline = "HKRBC";
    public const string Cap41R = "Cap. 41R";
    public const string Amended = "Cap. 41R as amended by L.N. 58 of 2026";
    public const string Gl36 = "GL36";
    public const string Assumption = "Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab";
    public const string RiskInterest = "Interest rate";
    public const string RiskSpread = "Credit spread";
    public const string RiskEquity = "Equity";
    public const string RiskEquityInfrastructure = "Equity — eligible infrastructure";
    public const string RiskProperty = "Property";
    public const string RiskCurrency = "Currency";

    /// <summary>
    /// A null citation is treated as empty. Any citation containing "Model assumption", in any
    /// letter case, returns FlagAssumption, and every other citation returns an empty string. For
    /// example, the citation built by CryptoStress returns FlagAssumption, and "Cap. 41R r.50(1)"
    /// returns empty.
    /// </summary>
    public static string FlagKind(string citation)
        => (citation ?? string.Empty).Contains("Model assumption", StringComparison.OrdinalIgnoreCase)
            ? FlagAssumption
            : string.Empty;

    /// <summary>
    /// This is the single path by which every number in the class reaches the book. The book's Get
    /// receives the key, the value from the table here and the citation. Callers use the returned
    /// CanadaFactor or its Value. A key must therefore stay stable for a given factor, because two
    /// call sites that use the same key share one entry.
    /// </summary>
    private static CanadaFactor F(CanadaFactorBook b, string key, double value, string citation)
        => b.Get(key, value, citation);

    /// <summary>
    /// The order matters. TopCorrelation uses these names as key segments and as row and column
    /// positions, in the same order as its local table: Market, Life, General, Counterparty.
    /// </summary>
    public static readonly IReadOnlyList<string> Modules =
        ["Market", "Life", "General", "Counterparty"];

    /// <summary>
    /// The order matches the rows and columns of the local table in MarketCorrelation. These names
    /// are also the key segments, for example Market.Correlation.Up.InterestRate.Currency.
    /// </summary>
    public static readonly IReadOnlyList<string> MarketRisks =
        ["InterestRate", "CreditSpread", "Equity", "Property", "Currency"];

    /// <summary>
    /// These three arrays are parallel, with 14 entries each: ShockUp[i] and ShockDown[i] belong to
    /// the term ShockTerms[i], in years. The terms must stay ascending, because InterestShock finds
    /// the bracketing pair with FindIndex. The shocks are relative: ShockedObservableRate
    /// multiplies the rate by 1 + shock going up and by 1 − shock going down.
    /// </summary>
    private static readonly double[] ShockTerms = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 15, 20, 30, 50];
    private static readonly double[] ShockUp = [3.07, 1.94, 1.81, 1.73, 1.60, 1.44, 1.34, 1.25, 1.19, 1.14, 0.99, 0.76, 0.73, 0.73];
    private static readonly double[] ShockDown = [0.75, 0.66, 0.64, 0.63, 0.61, 0.59, 0.57, 0.55, 0.54, 0.53, 0.49, 0.43, 0.42, 0.42];

    /// <summary>
    /// This holds the display labels for the seven buckets that TermBucket returns, 0 to 6.
    /// TermKeys below gives the matching key segments in the same order.
    /// </summary>
    public static readonly IReadOnlyList<string> TermBuckets =
        ["0–5Y", "5–10Y", "10–15Y", "15–20Y", "20–25Y", "25–30Y", "Over 30Y"];

    private static readonly string[] TermKeys =
        ["0To5Y", "5To10Y", "10To15Y", "15To20Y", "20To25Y", "25To30Y", "Over30Y"];

    // r.51(2) Table 6 by currency code.
    private static readonly Dictionary<string, double> CurrencyTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HKD"] = 0.00, ["MOP"] = 0.01, ["USD"] = 0.01, ["SAR"] = 0.05, ["CNY"] = 0.10, ["TWD"] = 0.10,
        ["INR"] = 0.15, ["MYR"] = 0.15, ["PEN"] = 0.15, ["PHP"] = 0.15, ["SGD"] = 0.15, ["THB"] = 0.20,
        ["AUD"] = 0.25, ["CAD"] = 0.25, ["EUR"] = 0.25, ["GBP"] = 0.25, ["ILS"] = 0.25, ["KRW"] = 0.25,
        ["CLP"] = 0.30, ["DKK"] = 0.30, ["JPY"] = 0.30, ["MXN"] = 0.30, ["RON"] = 0.30,
        ["CHF"] = 0.35, ["COP"] = 0.35, ["CZK"] = 0.35, ["IDR"] = 0.35, ["NOK"] = 0.35, ["RUB"] = 0.35, ["SEK"] = 0.35,
        ["NZD"] = 0.40, ["PLN"] = 0.40,
        ["HUF"] = 0.45,
        ["BRL"] = 0.55, ["ZAR"] = 0.55,
        ["TRY"] = 0.60
    };

    /// <summary>
    /// LifeRisks and LifeKeys are parallel and follow the row order of the table in
    /// LifeCorrelation. The keys differ from the labels only for catastrophe, so the key reads
    /// Life.Correlation.Mortality.Catastrophe.
    /// </summary>
    public static readonly IReadOnlyList<string> LifeRisks =
        ["Mortality", "Longevity", "Life catastrophe", "Morbidity", "Lapse", "Expense"];
    private static readonly string[] LifeKeys =
        ["Mortality", "Longevity", "Catastrophe", "Morbidity", "Lapse", "Expense"];

    /// <summary>
    /// This order is both the row order of MoceCorrelation's table and the key segment for each
    /// pair. It differs from LifeRisks: expense comes before lapse, and there is no catastrophe
    /// entry.
    /// </summary>
    public static readonly IReadOnlyList<string> MoceRisks =
        ["Mortality", "Longevity", "Morbidity", "Expense", "Lapse"];

    // Table 9 and Table 10 in Table 8 order.
    private static readonly double[] ReserveFactors =
        [0.25, 0.30, 0.40, 0.40, 0.40, 0.35, 0.35, 0.30, 0.25, 0.30, 0.30, 0.40, 0.40, 0.55, 0.55, 0.50, 0.50, 0.50, 0.50, 0.50, 0.50, 0.50];

    /// <summary>
    /// The entries are indexed by the position Table8Index returns, as are ReserveFactors and the
    /// rows of LineMatrix. All three must therefore follow the order of
    /// HkRbcItemCatalog.Table8Lines.
    /// </summary>
    private static readonly double[] PremiumFactors =
        [0.10, 0.20, 0.30, 0.30, 0.30, 0.20, 0.30, 0.40, 0.30, 0.30, 0.20, 0.35, 0.30, 0.25, 0.25, 0.30, 0.30, 0.30, 0.30, 0.30, 0.30, 0.30];

    // Sch. 7 Table 8 in Table 8 line order; symmetric.
    private static readonly double[,] LineMatrix =
    {
        { 1,    0,    0,    0,    0,    0,    0,    .25,  .25,  .25,  0,    0,    0,    0,    0,    .50,  0,    0,    0,    .25,  0,    0    },
        { 0,    1,    .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  0,    .50,  .25,  .25,  .25,  .25,  .25  },
        { 0,    .25,  1,    .25,  .25,  .25,  .25,  0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .50,  .25,  0,    .25,  .25  },
        { 0,    .25,  .25,  1,    .50,  .25,  .25,  0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .50,  .25,  0,    .25,  .25  },
        { 0,    .25,  .25,  .50,  1,    .25,  .25,  0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .50,  .25,  0,    .25,  .25  },
        { 0,    .25,  .25,  .25,  .25,  1,    1,    0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .25,  .50,  0,    .25,  .25  },
        { 0,    .25,  .25,  .25,  .25,  1,    1,    0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .25,  .50,  0,    .25,  .25  },
        { .25,  .25,  0,    0,    0,    0,    0,    1,    .50,  .75,  .50,  .50,  .50,  .25,  .25,  .25,  .25,  0,    0,    .50,  .50,  .25  },
        { .25,  .25,  0,    0,    0,    0,    0,    .50,  1,    .75,  .50,  .50,  .50,  .25,  .25,  .25,  .25,  0,    0,    .50,  .50,  .25  },
        { .25,  .25,  0,    0,    0,    0,    0,    .75,  .75,  1,    .50,  .50,  .50,  .25,  .25,  .25,  .25,  0,    0,    .50,  .50,  .25  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  1,    .50,  .75,  .50,  .50,  0,    .25,  .25,  .25,  .50,  .50,  .50  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  .50,  1,    .75,  .50,  .50,  0,    .25,  .25,  .25,  .50,  .50,  .50  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  .75,  .75,  1,    .50,  .50,  0,    .25,  .25,  .25,  .50,  .50,  .50  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  1,    .75,  0,    .25,  .25,  .25,  .25,  .50,  .50  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  .75,  1,    0,    .25,  .25,  .25,  .25,  .50,  .50  },
        { .50,  0,    0,    0,    0,    0,    0,    .25,  .25,  .25,  0,    0,    0,    0,    0,    1,    0,    0,    0,    .25,  0,    0    },
        { 0,    .50,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  0,    1,    .25,  .25,  .25,  .25,  .25  },
        { 0,    .25,  .50,  .50,  .50,  .25,  .25,  0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  1,    .25,  0,    .25,  .25  },
        { 0,    .25,  .25,  .25,  .25,  .50,  .50,  0,    0,    0,    .25,  .25,  .25,  .25,  .25,  0,    .25,  .25,  1,    0,    .25,  .25  },
        { .25,  .25,  0,    0,    0,    0,    0,    .50,  .50,  .50,  .50,  .50,  .50,  .25,  .25,  .25,  .25,  0,    0,    1,    .50,  .25  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  .50,  .50,  .50,  .50,  .50,  0,    .25,  .25,  .25,  .50,  1,    .50  },
        { 0,    .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .25,  .50,  .50,  .50,  .50,  .50,  0,    .25,  .25,  .25,  .25,  .50,  1    }
    };
    /// <summary>
    /// TransitionalPercentage measures whole years from this date to choose the year-1 to year-4
    /// percentage.
    /// </summary>
    public static readonly DateTime Commencement = new(2024, 7, 1);

    // RulesBasis setting (case-insensitive): anything else, including blank, means following the valuation date under the
    // Applicability clause — before 1 July 2026 the rules as made (31 December 2025), from 1 July 2026 Cap. 41R as amended.
    public static (string Basis, string Citation) RulesBasis(string setting, DateTime valuationDate)
    {
        // A non-empty result from NormalizeRulesBasis wins outright, and the citation then points
        // to the settings tab. Any other setting falls through to the date comparison.
        var configured = HkRbcItemCatalog.NormalizeRulesBasis(setting);
        if (configured.Length > 0)
            return (configured, "HKRBC tab, Settings, RulesBasis");
        // Only the date part of the valuation date is compared. A valuation date on or after
        // HkRbcItemCatalog.Amendment2026Date yields "2026", and any earlier date yields "2024".
        return valuationDate.Date >= HkRbcItemCatalog.Amendment2026Date
            ? ("2026", "Valuation date on or after 31 December 2026: Cap. 41R as amended by L.N. 58 of 2026")
            : ("2024", "Valuation date before 31 December 2026: Cap. 41R before L.N. 58 of 2026 (as made, with Table 11 and Sch. 7 Table 10 as amended by Ordinance 31 of 2025)");
    }

    // Sch. 7 Table 2. Table 2A of L.N. 58 of 2026 keeps every entry except market–general insurance, 25% → 12.5%.
    public static double[,] TopCorrelation(CanadaFactorBook b, string basis)
    {
        // Only the exact string "2026" selects the amended entry. Any other basis, including null,
        // uses the 25% market–general entry.
        var new2026 = basis == "2026";
        var citation = new2026
            ? "Cap. 41R as amended by L.N. 58 of 2026, Sch. 7 Table 2 (market–general insurance 12.5%)"
            : "Cap. 41R r.37(1)(c), Sch. 7 Table 2";
        // Only the upper triangle of this table is read, through the loop below. Rows and columns
        // follow Modules.
        var ops = new[,]
        {
            { 1.0,   .25,   0,    .25  }, // Market
            { .25,   1.0,   0,    .25  }, // Life
            { 0,     0,     1.0,  .25  }, // General
            { .25,   .25,   .25,  1.0  }, // Counterparty
        };
        // Going through the 2026 basis, this sets Market–General to 0.125. The entry is later read
        // as the default for the key Pca.Correlation.Market.General.
        ops[0, 2] = new2026 ? 0.125 : 0.25;
        ops[2, 0] = new2026 ? 0.125 : 0.25;
        // The diagonal is forced to 1 with no lookup, so self-correlation cannot come from the
        // book. Each off-diagonal pair is looked up once, under the key
        // "Pca.Correlation.{row}.{column}" with row before column in Modules order. Both mirrored
        // cells receive the same value, which keeps the matrix symmetric even if the book returns
        // something else.
        var m = new double[4, 4];
        for (var i = 0; i < 4; i++)
        {
            m[i, i] = 1d;
            for (var j = i + 1; j < 4; j++)
            {
                var factor = F(b, $"Pca.Correlation.{Modules[i]}.{Modules[j]}", ops[i, j], citation).Value;
                m[i, j] = factor;
                m[j, i] = factor;
            }
        }
        return m;
    }

    // Square root of sum over i, j of rho(i,j) * V(i) * V(j).
    public static double Aggregate(IReadOnlyList<double> amounts, double[,] correlation)
    {
        // Both loops run to amounts.Count, so the matrix must be at least that size in each
        // dimension. Negative amounts count as zero, and an empty list gives 0. For example,
        // amounts 3 and 4 with off-diagonal 0.25 give 9 + 16 + 2 × 0.25 × 12 = 31, so the result
        // is √31 ≈ 5.57.
        var sum = 0d;
        for (var i = 0; i < amounts.Count; i++)
            for (var j = 0; j < amounts.Count; j++)
                sum += correlation[i, j] * Math.Max(0, amounts[i]) * Math.Max(0, amounts[j]);
        // The floor at zero keeps Sqrt from returning NaN if negative correlations would pull the
        // sum below zero.
        return Math.Sqrt(Math.Max(0, sum));
    }

    // Two amounts aggregated with correlation rho.
    public static double Pair(double a, double b, double rho)
    {
        // Negative inputs are floored to zero first, as in Aggregate. With a = 3, b = 4 and rho =
        // 0 the result is 5, and with rho = 1 it is 3 + 4 = 7.
        a = Math.Max(0, a);
        b = Math.Max(0, b);
        return Math.Sqrt(Math.Max(0, a * a + b * b + 2 * rho * a * b));
    }

    /// <summary>
    /// This gives the minimum capital share of the prescribed capital amount, 0.5.
    /// </summary>
    public static CanadaFactor MinimumCapitalShare(CanadaFactorBook b)
        => F(b, "Capital.Mca.ShareOfPca", 0.5, "Cap. 41R r.5(3)");

    /// <summary>
    /// The value is an absolute HK dollar amount, not a rate.
    /// </summary>
    public static CanadaFactor MinimumCapitalHkd(CanadaFactorBook b)
        => F(b, "Capital.Minimum.Hkd", 20_000_000, "Cap. 41R r.5(1)(c) (HK$20 million)");

    /// <summary>
    /// The next two methods are caps expressed as shares of the prescribed capital amount: 10% for
    /// limited tier 1 and 50% for tier 2.
    /// </summary>
    public static CanadaFactor LimitedTier1Limit(CanadaFactorBook b)
        => F(b, "Capital.LimitedTier1.MaximumOfPca", 0.10, "Cap. 41R r.7(b)");

    public static CanadaFactor Tier2Limit(CanadaFactorBook b)
        => F(b, "Capital.Tier2.MaximumOfPca", 0.50, "Cap. 41R r.7(c)");

    /// <summary>
    /// The ceiling on the effective tax rate is 0.165.
    /// </summary>
    public static CanadaFactor TaxRateCap(CanadaFactorBook b)
        => F(b, "Pca.Tax.MaximumRate", 0.165, "Cap. 41R r.44(2)(b) (effective tax rate capped at 16.5%)");

    // Sch. 7 Table 3A (up) and 3B (down).
    public static double[,] MarketCorrelation(CanadaFactorBook b, bool up)
    {
        // The citation names table 3A for an upward shock and 3B for a downward one. Both
        // directions share the local table below, except for the interest-rate row and column.
        var table = up ? "Sch. 7 Table 3A (interest rate up)" : "Sch. 7 Table 3B (interest rate down)";
        var citation = "Cap. 41R r.45(2), " + table;
        var ops = new[,]
        {
            { 1.0,   0,     0,     0,     .25 }, // InterestRate
            { 0,     1.0,   .75,   .50,   .25 }, // CreditSpread
            { 0,     .75,   1.0,   .50,   .25 }, // Equity
            { 0,     .50,   .50,   1.0,   .25 }, // Property
            { .25,   .25,   .25,   .25,   1.0 }, // Currency
        };
        // Going up, interest rate is uncorrelated with credit spread, equity and property. Going
        // down, it takes 0.50, 0.50 and 0.25. Interest rate with currency stays at 0.25 in both
        // directions. Only the upper-triangle assignments are read by the loop.
        ops[0, 1] = up ? 0.0 : 0.50;
        ops[0, 2] = up ? 0.0 : 0.50;
        ops[0, 3] = up ? 0.0 : 0.25;
        ops[1, 0] = up ? 0.0 : 0.50;
        ops[2, 0] = up ? 0.0 : 0.50;
        ops[3, 0] = up ? 0.0 : 0.25;
        // The direction goes into the key, so up and down keep separate entries, for example
        // Market.Correlation.Down.InterestRate.Equity.
        var direction = up ? "Up" : "Down";
        var m = new double[5, 5];
        for (var i = 0; i < 5; i++)
        {
            m[i, i] = 1d;
            for (var j = i + 1; j < 5; j++)
            {
                var factor = F(b, $"Market.Correlation.{direction}.{MarketRisks[i]}.{MarketRisks[j]}", ops[i, j], citation).Value;
                m[i, j] = factor;
                m[j, i] = factor;
            }
        }
        return m;
    }

    // Cap. 41R as amended by L.N. 58 of 2026, r.49(1A) and Sch. 7 Table 3C: infrastructure equity with other equity.
    public static CanadaFactor InfrastructureEquityCorrelation(CanadaFactorBook b)
        => F(b, "Market.Equity.Correlation.Infrastructure.Other", 0.75,
            "Cap. 41R as amended by L.N. 58 of 2026, r.49(1A)–(1C) and Sch. 7 Table 3C");

    // Cap. 41R r.47(2)(a) Table 2. Linear interpolation between the table's terms,
    // flat beyond the 50 year point, and the term taken as at least one year.
    public static double InterestShock(CanadaFactorBook b, double term, bool up)
    {
        // The shock is looked up per table term under a key such as Market.InterestRate.Up.10Y.
        // Keys exist only for the 14 listed terms, and values in between are interpolated from
        // them.
        var values = up ? ShockUp : ShockDown;
        var direction = up ? "Up" : "Down";
        var citation = "Cap. 41R r.47(2)(a) Table 2";
        double At(int i) => F(b, $"Market.InterestRate.{direction}.{ShockTerms[i]:0}Y", values[i], citation).Value;
        // A non-finite term, or one of 1 year or less, takes the 1-year point. Zero, negative and
        // NaN terms all land here.
        if (!double.IsFinite(term) || term <= ShockTerms[0]) return At(0);
        // Terms of 50 years or more take the 50-year point, so the curve is flat beyond it.
        if (term >= ShockTerms[^1]) return At(ShockTerms.Length - 1);
        // FindIndex returns the first listed term at or above the given term. The earlier checks
        // guarantee it is at least 1, so i2 − 1 is a valid index.
        var i2 = Array.FindIndex(ShockTerms, x => x >= term);
        // A term within 1e-9 of a listed point returns that point directly, without interpolating.
        if (Math.Abs(ShockTerms[i2] - term) < 1e-9) return At(i2);
        // The value is a linear weight between the neighbouring points. For a term of 12 going up,
        // the neighbours are 10 and 15, w = 0.4, and the result is 1.14 + 0.4 × (0.99 − 1.14) =
        // 1.08.
        var w = (term - ShockTerms[i2 - 1]) / (ShockTerms[i2] - ShockTerms[i2 - 1]);
        return At(i2 - 1) + w * (At(i2) - At(i2 - 1));
    }

    /// <summary>
    /// The absolute cap on the shift of each rate point is 0.02, which is 200 bp. StressedRate
    /// applies it.
    /// </summary>
    public static CanadaFactor InterestMaximumShift(CanadaFactorBook b)
        => F(b, "Market.InterestRate.MaximumShift", 0.02,
            "Cap. 41R r.47(4) (each point within 200 bp of the risk-free curve)");

    /// <summary>
    /// The relative stress to the ultimate forward rate is 0.10.
    /// </summary>
    public static CanadaFactor UfrStress(CanadaFactorBook b)
        => F(b, "Market.InterestRate.UfrStress", 0.10, "Cap. 41R r.47(2)(b) (UFR × 1.1 up, × 0.9 down)");

    // One shocked term without the 200 bp limit.
    public static double ShockedObservableRate(CanadaFactorBook b, double rate, double term, bool up)
    {
        // A non-finite or non-positive rate is returned unchanged, so zero and negative rates are
        // never shocked. Otherwise the shock is applied relatively with no absolute cap. For
        // example, 3% at 1 year going up gives 0.03 × 4.07 = 12.21%.
        if (!double.IsFinite(rate) || rate <= 0) return rate;
        var shock = InterestShock(b, term, up);
        return up ? rate * (1 + shock) : rate * (1 - shock);
    }

    // r.47(4): each point of the curve is shifted by no more than 200 bp.
    public static double StressedRate(CanadaFactorBook b, double rate, double term, bool up)
    {
        // Non-finite and non-positive rates pass through unchanged, as in ShockedObservableRate.
        // The shift is the smaller of the maximum shift and the relative shock. For example, 3% at
        // 1 year going up gives min(0.02, 0.0921) = 0.02, so 5%. Going down it gives min(0.02,
        // 0.0225) = 0.02, so 1%.
        if (!double.IsFinite(rate) || rate <= 0) return rate;
        var shift = Math.Min(InterestMaximumShift(b).Value, rate * InterestShock(b, term, up));
        return up ? rate + shift : rate - shift;
    }

    /// <summary>
    /// Each upper bound is inclusive: 5 falls in bucket 0, 5.01 in bucket 1, 30 in bucket 5 and
    /// anything over 30 in bucket 6. Non-finite and negative terms fall in bucket 0. The result
    /// indexes TermBuckets, TermKeys and the columns of CreditSpreadShock.
    /// </summary>
    public static int TermBucket(double years)
    {
        if (!double.IsFinite(years) || years <= 5) return 0;
        if (years <= 10) return 1;
        if (years <= 15) return 2;
        if (years <= 20) return 3;
        if (years <= 25) return 4;
        if (years <= 30) return 5;
        return 6;
    }

    // Table 4 (basis points), one row per band, one column per term bucket. Bands 6 and 7 share the same amounts.
    public static CanadaFactor CreditSpreadShock(CanadaFactorBook b, string band, int bucket)
    {
        // The table is in basis points and is divided by 10,000 on return, so 275 bp becomes
        // 0.0275. The row comes from HkRbcItemCatalog.BandIndex and must fall within the eight
        // rows. The column is clamped to 0–6, so an out-of-range bucket uses the nearest end.
        double[,] bp =
        {
            { 95,    85,    75,    70,    65,    60,    55    }, // 1
            { 110,   100,   90,    85,    75,    70,    60    }, // 2
            { 175,   145,   130,   120,   110,   100,   90    }, // 3
            { 275,   220,   200,   180,   165,   150,   135   }, // 4
            { 425,   390,   355,   325,   295,   265,   245   }, // 5
            { 640,   585,   530,   485,   440,   400,   365   }, // 6
            { 640,   585,   530,   485,   440,   400,   365   }, // 7
            { 350,   305,   277.5, 252.5, 230,   207.5, 190   }, // Unrated
        };
        var row = HkRbcItemCatalog.BandIndex(band);
        var col = Math.Clamp(bucket, 0, 6);
        // The key uses "Unrated" or "Band" plus the band text as passed, for example
        // Market.CreditSpread.Band4.0To5Y. It is not built from the row index.
        var rowKey = band == "Unrated" ? "Unrated" : $"Band{band}";
        return F(b, $"Market.CreditSpread.{rowKey}.{TermKeys[col]}", bp[row, col] / 10_000d, "Cap. 41R r.48(2) Table 4");
    }

    /// <summary>
    /// This multiplier of 0.9 applies to the spread shock for green bonds.
    /// </summary>
    public static CanadaFactor GreenBondFactor(CanadaFactorBook b)
        => F(b, "Market.CreditSpread.GreenBondFactor", 0.9, "Cap. 41R r.48(3)(c)");

    // Cap. 41R as amended by L.N. 58 of 2026: r.48(3)(ca) Table 4A, applied by factor to the default spread shock.
    // Category A: 0.7 − 0.1 × parameter. Category B: 0.8.
    public static double InfrastructureSpreadFactor(CanadaFactorBook b, string category, double parameter)
    {
        // Only the exact text "Category B" takes the flat 0.8. Every other category string is
        // treated as Category A.
        if (category == "Category B")
            return F(b, "Market.CreditSpread.Infrastructure.CategoryB", 0.8,
                "Cap. 41R as amended by L.N. 58 of 2026, r.48(3)(ca) Table 4A").Value;
        var catA = F(b, "Market.CreditSpread.Infrastructure.CategoryA", 0.7,
            "Cap. 41R as amended by L.N. 58 of 2026, r.48(3)(ca) Table 4A").Value;
        var weight = F(b, "Market.CreditSpread.Infrastructure.ParameterWeight", 0.1,
            "Cap. 41R as amended by L.N. 58 of 2026, r.48(3)(ca) Table 4A").Value;
        // Category A is 0.7 minus the weight times the parameter, kept within 0 to 1. A parameter
        // of 2 gives 0.7 − 0.2 = 0.5. A negative parameter raises the factor, up to the ceiling of
        // 1.
        return Math.Clamp(catA - weight * parameter, 0, 1);
    }

    /// <summary>
    /// Matching is by exact label. Any unrecognised label, including the label
    /// CountercyclicalApplies uses for other equity, takes Market.Equity.Other at 0.5.
    /// </summary>
    public static CanadaFactor EquityFactor(CanadaFactorBook b, string category)
    {
        var citation = "Cap. 41R r.49(2) Table 5";
        return category switch
        {
            "Listed equity — developed market" => F(b, "Market.Equity.DevelopedListed", 0.4, citation),
            "Listed equity — emerging market"  => F(b, "Market.Equity.EmergingListed", 0.5, citation),
            "Strategic investment"             => F(b, "Market.Equity.Strategic", 0.2, citation),
            "Investment in a non-regulated affiliate" => F(b, "Market.Equity.NonRegulatedAffiliate", 0.2, citation),
            "Fund — without look-through"      => F(b, "Market.Equity.FundWithoutLookThrough", 0.5, citation),
            _                                  => F(b, "Market.Equity.Other", 0.5, citation)
        };
    }

    // r.49(3): countercyclical adjustment to listed and to other equity, capped at 10%.
    public static bool CountercyclicalApplies(string equityType) =>
        equityType is "Listed equity — developed market" or "Listed equity — emerging market"
            or "Fund — without look-through" or "Other equity (unlisted, private equity)";

    /// <summary>
    /// A non-finite supplied adjustment counts as 0. The result is clamped symmetrically to the
    /// cap, so 0.15 becomes 0.10 and −0.2 becomes −0.10. The basis argument is not read.
    /// </summary>
    public static double CountercyclicalAdjustment(CanadaFactorBook b, double supplied, string basis)
    {
        var cap = F(b, "Market.Equity.CountercyclicalCap", 0.10, "Cap. 41R r.49(3) (capped at 10% and floored at −10%)").Value;
        return Math.Clamp(double.IsFinite(supplied) ? supplied : 0, -cap, cap);
    }

    // Cap. 41R as amended by L.N. 58 of 2026, r.49(2A) Table 5A. Parameter 0 to 1 inclusive.
    public static double InfrastructureEquityFactor(CanadaFactorBook b, string category, bool listed, double parameter)
    {
        // As with the spread factor, only "Category B" is special, at 0.85. Anything else follows
        // the Category A formula.
        if (category == "Category B")
            return F(b, "Market.Equity.Infrastructure.CategoryB", 0.85,
                "Cap. 41R as amended by L.N. 58 of 2026, r.49(2A) Table 5A").Value;
        // Category A starts from 0.80 if listed and 0.70 if unlisted, less the weight times the
        // parameter, clamped to 0–1. A listed holding with parameter 0.5 gives 0.80 − 0.05 = 0.75.
        var basis = listed
            ? F(b, "Market.Equity.Infrastructure.CategoryA.Listed", 0.80,
                    "Cap. 41R as amended by L.N. 58 of 2026, r.49(2A) Table 5A").Value
            : F(b, "Market.Equity.Infrastructure.CategoryA.Unlisted", 0.70,
                    "Cap. 41R as amended by L.N. 58 of 2026, r.49(2A) Table 5A").Value;
        var weight = F(b, "Market.Equity.Infrastructure.ParameterWeight", 0.1,
            "Cap. 41R as amended by L.N. 58 of 2026, r.49(2A) Table 5A").Value;
        return Math.Clamp(basis - weight * parameter, 0, 1);
    }

    /// <summary>
    /// A single property factor of 0.25 applies with no breakdown by property type.
    /// </summary>
    public static CanadaFactor PropertyFactor(CanadaFactorBook b)
        => F(b, "Market.Property", 0.25, "Cap. 41R r.50(1)");

    // Cap. 41R r.51(2) Table 6; a currency not in the table takes the Others factor of 60%.
    public static CanadaFactor CurrencyFactor(CanadaFactorBook b, string currency)
    {
        // The code from NormalizeCurrency is looked up case-insensitively. A match gets its own
        // key, such as Market.Currency.USD. A miss shares the single key Market.Currency.Others at
        // 0.60.
        var code = HkRbcItemCatalog.NormalizeCurrency(currency);
        if (CurrencyTable.TryGetValue(code, out var value))
            return F(b, $"Market.Currency.{code}", value, "Cap. 41R r.51(2) Table 6");
        return F(b, "Market.Currency.Others", 0.60, "Cap. 41R r.51(2) Table 6");
    }

    /// <summary>
    /// The life shocks from here to MassLapse are single factors. The rules on how they are
    /// applied, such as the caps at 100%, appear only in the citation text.
    /// </summary>
    public static CanadaFactor Mortality(CanadaFactorBook b)
        => F(b, "Life.Mortality", 0.125, "Cap. 41R r.54(2) (permanent increase of 12.5%, stressed rates capped at 100%)");

    public static CanadaFactor Longevity(CanadaFactorBook b)
        => F(b, "Life.Longevity", 0.175, "Cap. 41R r.55(2) (permanent decrease of 17.5%)");

    /// <summary>
    /// This is an absolute addition of 0.0015 to rates, not a relative change like mortality and
    /// longevity.
    /// </summary>
    public static CanadaFactor Catastrophe(CanadaFactorBook b)
        => F(b, "Life.Catastrophe", 0.0015, "Cap. 41R r.56(2) (absolute increase of 1.5 per mille in the first 12 months)");

    /// <summary>
    /// The three tuple parts are the category number, the factor for terms up to 5 years and the
    /// factor for terms over 5 years, under the names zero and infinity. Unrecognised category text
    /// falls to category 4. For example, category 2 with shortTerm false gives the key
    /// Life.Morbidity.Category2.Over5Y and 0.20.
    /// </summary>
    public static CanadaFactor MorbidityIncidence(CanadaFactorBook b, string category, bool shortTerm)
    {
        // Table 7: category, original term 5 years or less, original term over 5 years.
        var (number, zero, infinity) = category switch
        {
            "1 — Medical expenses"              => (1, 0.20, 0.08),
            "2 — Lump sum on a health event"    => (2, 0.25, 0.20),
            "3 — Short-term recurring payments" => (3, 0.20, 0.12),
            _                                   => (4, 0.25, 0.20)
        };
        var key = $"Life.Morbidity.Category{number}.{(shortTerm ? "UpTo5Y" : "Over5Y")}";
        var value = shortTerm ? zero : infinity;
        return F(b, key, value,
            $"{Cap41R} r.57(3)–(4) Table 7 (category {number}, original term {(shortTerm ? "5 years or less" : "over 5 years")})");
    }

    public static CanadaFactor MorbidityRecovery(CanadaFactorBook b)
        => F(b, "Life.Morbidity.Recovery", 0.20, "Cap. 41R r.57(4)(c) (category 4: permanent decrease of 20% of the recovery rates)");

    public static CanadaFactor Lapse(CanadaFactorBook b)
        => F(b, "Life.Lapse", 0.40, "Cap. 41R r.59(3)(b) (permanent increase and decrease of 40%, stressed rates capped at 100%)");

    /// <summary>
    /// Non-individual policies take 0.50 and individual policies 0.30, each under its own key.
    /// </summary>
    public static CanadaFactor MassLapse(CanadaFactorBook b, bool group)
        => group
            ? F(b, "Life.MassLapse.Group", 0.50, "Cap. 41R r.59(4)(a)(ii) (non-individual policies)")
            : F(b, "Life.MassLapse.Individual", 0.30, "Cap. 41R r.59(4)(a)(i) (individual policies)");

    // r.58(2) Table 8 (by row). Expense 6% for the major set of jurisdictions and the EEA, 8% otherwise.
    public static CanadaFactor Expense(CanadaFactorBook b, string region)
    {
        // The key segment and the default come from ExpenseKey. The citation carries the region
        // text exactly as given.
        var (key, value) = ExpenseKey(region);
        return F(b, $"Life.Expense.{key}", value, $"Cap. 41R r.58(2)(a) Table 8 ({region})");
    }

    /// <summary>
    /// Four key segments are possible. Any region text not listed falls to "Other" at 0.08, the
    /// same value as the Hong Kong row but under a separate key.
    /// </summary>
    private static (string Key, double Value) ExpenseKey(string region) => region switch
    {
        "Canada, Japan, Switzerland, United Kingdom, United States" => ("Major", 0.06),
        "European Economic Area"                                    => ("Eea", 0.06),
        "Hong Kong and other developed markets"                     => ("HongKong", 0.08),
        _                                                           => ("Other", 0.08)
    };

    // r.58(2)(b) Table 8 (by column): market-based inflation.
    public static double ExpenseInflation(CanadaFactorBook b, string region, int year)
    {
        // Only the key segment is taken from ExpenseKey. The inflation value itself is chosen
        // below by region text and by year.
        var (key, _) = ExpenseKey(region);
        var citation = $"Cap. 41R r.58(2)(b) Table 8 ({region})";
        // The major jurisdictions and the EEA use a flat 1% for every year, under keys that differ
        // by segment. For other markets, year 15 gives 0.02 and year 25 gives 0.01. Years of zero
        // or below count as years 1–10.
        return region switch
        {
            "Canada, Japan, Switzerland, United Kingdom, United States"
            or "European Economic Area"
                => F(b, $"Life.ExpenseInflation.{key}", 0.01, citation).Value,
            // Other markets: 3%/2%/1% over 1–10/11–20/21+ years. Hong Kong and other developed markets: 2%, then 1% from year 11.
            "Hong Kong and other developed markets" when year > 10
                => F(b, $"Life.ExpenseInflation.{key}.Year11On", 0.01, citation).Value,
            "Hong Kong and other developed markets"
                => F(b, $"Life.ExpenseInflation.{key}.Years1To10", 0.02, citation).Value,
            _ => year <= 10 ? F(b, $"Life.ExpenseInflation.{key}.Years1To10", 0.03, citation).Value
               : year <= 20 ? F(b, $"Life.ExpenseInflation.{key}.Years11To20", 0.02, citation).Value
               : F(b, $"Life.ExpenseInflation.{key}.Year21On", 0.01, citation).Value
        };
    }

    // Sch. 7 Table 4.
    public static double[,] LifeCorrelation(CanadaFactorBook b)
    {
        // Mortality and longevity are the only negative pair, at −0.25. Only the upper triangle is
        // read, and it is mirrored as in TopCorrelation.
        var ops = new[,]
        {
            { 1,     -.25, .25,  .25,  0,    .25  }, // Mortality
            { -.25,  1,    0,    0,    .25,  .25  }, // Longevity
            { .25,   0,    1,    .25,  .25,  .25  }, // Life catastrophe
            { .25,   0,    .25,  1,    0,    .50  }, // Morbidity
            { 0,     .25,  .25,  0,    1,    .50  }, // Lapse
            { .25,   .25,  .25,  .50,  .50,  1    }  // Expense
        };
        var citation = "Cap. 41R r.52(2), Sch. 7 Table 4";
        var m = new double[6, 6];
        for (var i = 0; i < 6; i++)
        {
            m[i, i] = 1d;
            for (var j = i + 1; j < 6; j++)
            {
                var factor = F(b, $"Life.Correlation.{LifeKeys[i]}.{LifeKeys[j]}", ops[i, j], citation).Value;
                m[i, j] = factor;
                m[j, i] = factor;
            }
        }
        return m;
    }

    /// <summary>
    /// This equals the 75th-percentile normal quantile divided by the 99.5th, 0.67449 / 2.57583 ≈
    /// 0.26185.
    /// </summary>
    public static CanadaFactor MoceShareOfCapital(CanadaFactorBook b)
        => F(b, "Moce.ShareOfCapitalRequirement", 0.26185343464599553,
            "Cap. 41R r.25(2) (75th percentile of a normal distribution with the capital requirement at its 99.5th percentile)");

    // Sch. 7 Table 1.
    public static double[,] MoceCorrelation(CanadaFactorBook b)
    {
        // This is a smaller five-risk matrix in MoceRisks order. It is built the same way:
        // diagonal 1, upper-triangle lookups, mirrored.
        var ops = new[,]
        {
            { 1,     -.25, .25,  .25,  0 }, // Mortality
            { -.25,  1,    0,    .25,  .25 }, // Longevity
            { .25,   0,    1,    .50,  0 }, // Morbidity
            { .25,   .25,  .50,  1,    .50 }, // Expense
            { 0,     .25,  0,    .50,  1 }  // Lapse
        };
        var citation = "Cap. 41R r.25(3), Sch. 7 Table 1";
        var m = new double[5, 5];
        for (var i = 0; i < 5; i++)
        {
            m[i, i] = 1d;
            for (var j = i + 1; j < 5; j++)
            {
                var factor = F(b, $"Moce.Correlation.{MoceRisks[i]}.{MoceRisks[j]}", ops[i, j], citation).Value;
                m[i, j] = factor;
                m[j, i] = factor;
            }
        }
        return m;
    }

    /// <summary>
    /// Only letters are kept, so spaces, dashes and digits vanish. "Pecuniary loss — credit and
    /// others" becomes "Pecuniarylosscreditandothers". This is the key segment for the premium and
    /// reserve factors.
    /// </summary>
    private static string LineKey(string line) => new(line.Where(char.IsLetter).ToArray());

    /// <summary>
    /// An exact match in Table8Lines returns its position. Any line not found, including null,
    /// falls back to the position of the pecuniary loss line, so unknown lines silently take that
    /// line's factors.
    /// </summary>
    private static int Table8Index(string line)
    {
        var i = HkRbcItemCatalog.Table8Lines.ToList().IndexOf(line);
        return i >= 0 ? i : HkRbcItemCatalog.Table8Lines.ToList().IndexOf("Pecuniary loss — credit and others");
    }

    // Sch. 7 Table 10 (premium) in Table 8 order.
    public static CanadaFactor PremiumFactor(CanadaFactorBook b, string line)
    {
        // The key and citation use the catalogued line name at the resolved index, not the text
        // passed in. An unknown line therefore reads the pecuniary loss key.
        var i = Table8Index(line);
        return F(b, $"General.Premium.{LineKey(HkRbcItemCatalog.Table8Lines[i])}", PremiumFactors[i],
            $"Cap. 41R r.65(1) Table 10 ({HkRbcItemCatalog.Table8Lines[i]})");
    }

    // Sch. 7 Table 9 (reserve) in Table 8 order.
    public static CanadaFactor ReserveFactor(CanadaFactorBook b, string line, string basis)
    {
        // This works the same way as PremiumFactor but reads from ReserveFactors. The basis
        // argument is not read.
        var i = Table8Index(line);
        return F(b, $"General.Reserve.{LineKey(HkRbcItemCatalog.Table8Lines[i])}", ReserveFactors[i],
            $"Cap. 41R r.64(1) Table 9 ({HkRbcItemCatalog.Table8Lines[i]})");
    }

    // Cap. 41R r.74 Table 14 and r.78 Table 16. L.N. 58 of 2026 replaces the 55% direct and proportional entry
    // by 30%; the 50% non-proportional entry is unchanged.
    public static CanadaFactor MortgageReserveFactor(CanadaFactorBook b, bool nonProportional, string basis)
    {
        // Non-proportional business takes 0.50 whatever the basis. Direct and proportional
        // business takes 0.30 on "2026" and 0.55 otherwise, with both sharing the key
        // General.Mortgage.Reserve.
        if (nonProportional)
            return F(b, "General.Mortgage.Reserve.NonProportional", 0.50,
                "Cap. 41R r.74 Table 14 and r.78 Table 16 (non-proportional)");
        return basis == "2026"
            ? F(b, "General.Mortgage.Reserve", 0.30,
                "Cap. 41R as amended by L.N. 58 of 2026, r.74 Table 14 and r.78 Table 16 (55% replaced by 30%)")
            : F(b, "General.Mortgage.Reserve", 0.55,
                "Cap. 41R r.74 Table 14 and r.78 Table 16 (direct and proportional)");
    }

    // r.73(2), Sch. 7 Table 13.
    public static CanadaFactor MortgageReserveCatastropheCorrelation(CanadaFactorBook b)
        => F(b, "General.Mortgage.Correlation.Reserve.CatastrophePremium", 0.50, "Cap. 41R r.73(2), Sch. 7 Table 13");

    /// <summary>
    /// This fixed correlation of 0.75 links onshore and offshore mortgage components.
    /// </summary>
    public static CanadaFactor MortgageOnshoreOffshoreCorrelation(CanadaFactorBook b)
        => F(b, "General.Mortgage.Correlation.Onshore.Offshore", 0.75, "Cap. 41R r.72(2), Sch. 7 Table 12");

    /// <summary>
    /// This correlation of 0.25 applies to mortgage business within the general business module.
    /// </summary>
    public static CanadaFactor MortgageCorrelation(CanadaFactorBook b)
        => F(b, "General.Correlation.Mortgage", 0.25, "Cap. 41R r.61(2), Sch. 7 Table 5");

    // r.76(c): reverse mortgage reserve factor.
    public static CanadaFactor MortgageReverseReserveFactor(CanadaFactorBook b)
        => F(b, "General.Mortgage.Reverse.Reserve", 0.30, "Cap. 41R r.76(c)");

    // r.79 Table 17: 25% direct and proportional, 30% non-proportional.
    public static CanadaFactor MortgageOffshorePremiumFactor(CanadaFactorBook b, bool nonProportional)
        => nonProportional
            ? F(b, "General.Mortgage.Offshore.Premium.NonProportional", 0.30, "Cap. 41R r.79 Table 17 (non-proportional)")
            : F(b, "General.Mortgage.Offshore.Premium", 0.25, "Cap. 41R r.79 Table 17 (direct and proportional)");

    // r.80 Table 18.
    public static CanadaFactor MortgageOffshoreCatastropheFactor(CanadaFactorBook b, bool nonProportional)
        => nonProportional
            ? F(b, "General.Mortgage.Offshore.Catastrophe.NonProportional", 2.50, "Cap. 41R r.80 Table 18 (non-proportional)")
            : F(b, "General.Mortgage.Offshore.Catastrophe", 1.50, "Cap. 41R r.80 Table 18 (direct and proportional)");

    // Sch. 7 Table 14 (50%, offshore reinsurance).
    public static CanadaFactor MortgageOffshoreCatastropheCorrelation(CanadaFactorBook b)
        => F(b, "General.Mortgage.Correlation.Offshore.PremiumReserve.Catastrophe", 0.50, "Cap. 41R r.72(5), Sch. 7 Table 14");

    // Sch. 7 Table 15 (50%, offshore premium and reserve risk).
    public static CanadaFactor MortgageOffshorePremiumReserveCorrelation(CanadaFactorBook b)
        => F(b, "General.Mortgage.Correlation.Offshore.Reserve.Premium", 0.50, "Cap. 41R r.77(2), Sch. 7 Table 15");

    // Cap. 41R as amended by L.N. 58 of 2026, r.63(2) and Sch. 7 Table 7: premium–reserve correlation 25% (was 50%).
    public static CanadaFactor PremiumReserveCorrelation(CanadaFactorBook b, string basis)
        => basis == "2026"
            ? F(b, "General.Correlation.PremiumReserve", 0.25,
                "Cap. 41R as amended by L.N. 58 of 2026, r.63(2), Sch. 7 Table 7 (50% replaced by 25%)")
            : F(b, "General.Correlation.PremiumReserve", 0.50, "Cap. 41R r.63(2), Sch. 7 Table 7");

    // Sch. 7 Table 8 by pair of lines, keyed by the lower and the higher Table 8 line number.
    public static double LineCorrelation(CanadaFactorBook b, string line1, string line2)
    {
        // Both lines go through Table8Index, so two different unknown lines map to the same index
        // and get 1 without a lookup. Only the upper triangle of LineMatrix is read, under 1-based
        // numbers. For example, indexes 0 and 15 give the key General.Correlation.Lines.1.16 and
        // 0.50.
        var i1 = Table8Index(line1);
        var i2 = Table8Index(line2);
        if (i1 == i2) return 1d;
        var low = Math.Min(i1, i2);
        var high = Math.Max(i1, i2);
        return F(b, $"General.Correlation.Lines.{low + 1}.{high + 1}", LineMatrix[low, high],
            $"{Cap41R} r.63(4), Sch. 7 Table 8 (lines {low + 1} and {high + 1})").Value;
    }

    /// <summary>
    /// This returns the 1-based Table 8 line number, with the same fallback for unknown lines as
    /// the factor lookups.
    /// </summary>
    public static int Table8Number(string line) => Table8Index(line) + 1;

    // Sch. 7 Table 6: premium–reserve–catastrophe correlation 25%, 12.5% on the 2026 basis.
    public static CanadaFactor CatastropheCorrelation(CanadaFactorBook b, string basis)
        => basis == "2026"
            ? F(b, "General.Correlation.PremiumReserve.Catastrophe", 0.125,
                "Cap. 41R as amended by L.N. 58 of 2026, r.62(2), Sch. 7 Table 6 (25% replaced by 12.5%)")
            : F(b, "General.Correlation.PremiumReserve.Catastrophe", 0.25, "Cap. 41R r.62(2), Sch. 7 Table 6");

    // r.68 Table 11 by region and peril: one factor each for direct, proportional treaty and non-proportional
    // treaty exposures; an own estimate takes 100%.
    public static CanadaFactor CatastropheFactor(CanadaFactorBook b, string region, string peril, string basis, string rulesBasis)
    {
        // The rulesBasis argument chooses between the two tables. The basis argument is unrelated:
        // it chooses the column after the tuple has been picked. Unlisted regions and perils fall
        // to the generic tuple of each table. For example, on "2026" Japan, Earthquake and
        // "Non-proportional treaty" give 0.75.
        var new2026 = rulesBasis == "2026";
        var (direct, proportional, nonProportional) = new2026 ? region switch
        {
            // Cap. 41R as amended by L.N. 58 of 2026, r.68 Table 11.
            "Hong Kong" => peril switch
            {
                "Windstorm" => (0.0016, 0.23, 0.25), _ => (0.018, 0.30, 0.40)
            },
            "Macao" => peril switch
            {
                "Windstorm" => (0.0042, 0.23, 0.30), _ => (0.018, 0.30, 0.40)
            },
            "Chinese Mainland" => peril switch
            {
                "Windstorm"  => (0.0016, 0.23, 0.30),
                "Earthquake" => (0.0020, 0.45, 0.70),
                _            => (0.018, 0.30, 0.40)
            },
            "Taiwan" => peril switch
            {
                "Windstorm"  => (0.0070, 0.80, 0.80),
                "Earthquake" => (0.0254, 0.80, 0.80),
                _            => (0.018, 0.30, 0.40)
            },
            "Japan" => peril switch
            {
                "Windstorm"  => (0.0040, 0.35, 0.80),
                "Earthquake" => (0.0325, 0.40, 0.75),
                _            => (0.018, 0.30, 0.40)
            },
            "South Korea" => peril switch
            {
                "Windstorm" => (0.0016, 0.25, 0.65), _ => (0.018, 0.30, 0.40)
            },
            "Indonesia" => peril switch
            {
                "Earthquake" => (0.0200, 0.25, 0.45),
                "Windstorm"  => (0.0070, 0.35, 0.40),
                _            => (0.018, 0.30, 0.40)
            },
            _ => peril switch
            {
                "Windstorm" => (0.0070, 0.35, 0.40), _ => (0.018, 0.30, 0.40)
            }
        } : region switch
        {
            // r.68(7)–(8) Table 11 (as made, and as amended by Ordinance 31 of 2025 for Hong Kong, Macao, Chinese Mainland and Taiwan).
            "Hong Kong" => peril switch
            {
                "Windstorm" => (0.0020, 0.35, 0.50), _ => (0.050, 0.80, 0.80)
            },
            "Macao" => peril switch
            {
                "Windstorm" => (0.0060, 0.35, 0.80), _ => (0.050, 0.80, 0.80)
            },
            "Chinese Mainland" => peril switch
            {
                "Windstorm"  => (0.0030, 0.35, 0.80),
                "Earthquake" => (0.0040, 0.65, 0.80),
                _            => (0.050, 0.80, 0.80)
            },
            "Taiwan" => peril switch
            {
                "Windstorm"  => (0.0100, 0.80, 0.80),
                "Earthquake" => (0.0350, 0.80, 0.80),
                _            => (0.050, 0.80, 0.80)
            },
            "Japan" => peril switch
            {
                "Windstorm"  => (0.0100, 0.45, 0.80),
                "Earthquake" => (0.0900, 0.40, 0.80),
                _            => (0.050, 0.80, 0.80)
            },
            "South Korea" => peril switch
            {
                "Windstorm" => (0.0030, 0.30, 0.80), _ => (0.050, 0.80, 0.80)
            },
            "Indonesia" => peril switch
            {
                "Earthquake" => (0.0200, 0.80, 0.80),
                "Windstorm"  => (0.0200, 0.80, 0.80),
                _            => (0.050, 0.80, 0.80)
            },
            _ => peril switch
            {
                "Windstorm" => (0.0200, 0.80, 0.80), _ => (0.050, 0.80, 0.80)
            }
        };
        // Any basis text other than the three named ones, including "Direct", takes the direct
        // factor. An own estimate is fixed at 1 whatever the region or peril.
        var (basisKey, factor) = basis switch {
            "Proportional treaty" => ("Proportional", proportional),
            "Own estimate"        => ("OwnEstimate", 1d),
            "Non-proportional treaty" => ("NonProportional", nonProportional),
            _                     => ("Direct", direct) };
        // The key carries the table year, the region's letters, the peril as given and the column,
        // for example General.NatCat.2026.HongKong.Windstorm.Direct. An unlisted region still gets
        // its own key segment rather than a shared one.
        var key = $"General.NatCat.{(new2026 ? "2026" : "2024")}.{new string(region.Where(char.IsLetter).ToArray())}.{peril}.{basisKey}";
        var citation = new2026
            ? "Cap. 41R as amended by L.N. 58 of 2026, r.68 Table 11"
            : "Cap. 41R r.68(7)–(8) Table 11 (as amended in 2025)";
        return F(b, key, factor, citation);
    }

    // Cap. 41R r.68(7)(c): Windstorm uses the Greater China group for Hong Kong, Macao, the Chinese Mainland and Taiwan.
    public static string WindstormGroup2024(string region) =>
        region is "Hong Kong" or "Macao" or "Chinese Mainland" or "Taiwan" ? region : "Others";

    // Correlation between two distinct regions for a peril: Sch. 7 Table 11 (Earthquake, 2024 basis) and
    // Sch. 7 Table 10 (Windstorm); two equal regions: 100%.
    public static double RegionCorrelation(CanadaFactorBook b, string peril, string r1, string r2, string rulesBasis)
    {
        // Equal region names return 1 before anything else, so the peril and the basis do not
        // matter. All later branches therefore deal with two distinct names.
        if (r1 == r2) return 1d;
        var new2026 = rulesBasis == "2026";
        if (peril != "Windstorm")
        {
            // Earthquake: 0% on the 2026 basis; on the 2024 basis 0% with or without Hong Kong, open to override.
            if (new2026) return 0d;
            // These two flags test whether exactly one region is Hong Kong. Both cannot be Hong
            // Kong here, because equal names have already returned.
            var hk = r1 == "Hong Kong";
            var other = r2 == "Hong Kong";
            if (hk != other)
                return F(b, "General.NatCat.2024.Correlation.Earthquake.HongKong.Others", 0d,
                    Cap41R + " r.68(8)(c), Sch. 7 Table 11").Value;
            return F(b, "General.NatCat.2024.Correlation.Earthquake.Others.Others", 0d,
                Cap41R + " r.68(8)(c), Sch. 7 Table 11: two distinct regions other than Hong Kong each in the Others row and column (0% with every other region; GL36 10.82: the diversification depends on the granularity of the unnamed regions) — Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab").Value;
        }
        // Windstorm, 2026 basis: Hong Kong–Macao 50%, Hong Kong–Chinese Mainland 12.5%, Macao–Chinese Mainland 12.5%,
        // Chinese Mainland–Taiwan 25%, every other pairing 0%. 2024 basis: Hong Kong–Macao 50%, any pairing with
        // Others 0%, every other pairing 25%.
        var order = new[] { "Hong Kong", "Macao", "Chinese Mainland", "Taiwan", "Others" };
        // On the 2024 basis, regions outside the four named ones collapse to "Others". Two
        // distinct unnamed regions therefore compare equal and take the overridable Others–Others
        // entry, which defaults to 0. On the 2026 basis the names are distinct, so this branch is
        // not reached.
        var w1 = new2026 ? r1 : WindstormGroup2024(r1);
        var w2 = new2026 ? r2 : WindstormGroup2024(r2);
        if (w1 == w2) return F(b, "General.NatCat.2024.Correlation.Windstorm.Others.Others", 0d,
            Cap41R + " r.68(7)(d), Sch. 7 Table 10 (as amended in 2025): two distinct regions outside Hong Kong, Macao, the Chinese Mainland and Taiwan each in the Others row and column (0% with every other region; GL36 10.82) — Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab").Value;
        // The pair is sorted by position in the order list, with unknown names ranked 99 and ties
        // broken by ordinal text. This lets each switch test a single orientation: Macao with Hong
        // Kong becomes ("Hong Kong", "Macao") and gives 0.50.
        var pair = new[] { w1, w2 }.OrderBy(x => { var idx = Array.IndexOf(order, x); return idx < 0 ? 99 : idx; }).ThenBy(x => x, StringComparer.Ordinal).ToArray();
        double rho;
        // On the 2026 basis every pair not listed, for example Japan with Hong Kong, gives 0. On
        // the 2024 basis any pair with "Others" gives 0 and other named pairs give 0.25, for
        // example Chinese Mainland with Taiwan.
        if (new2026)
            rho = (pair[0], pair[1]) switch
            {
                ("Hong Kong", "Macao")            => 0.50,
                ("Hong Kong", "Chinese Mainland") => 0.125,
                ("Macao", "Chinese Mainland")     => 0.125,
                ("Chinese Mainland", "Taiwan")    => 0.25,
                _                                 => 0d
            };
        else rho = (pair[0], pair[1]) switch
        {
            ("Hong Kong", "Macao") => 0.50,
            (_, "Others")          => 0d,
            _                      => 0.25
        };
        // Zero correlations return without a book lookup, so those pairs have no key. Only the
        // nonzero pairs below are fetched by key.
        if (rho == 0d) return 0d;
        var key = $"General.NatCat.{(new2026 ? "2026" : "2024")}.Correlation.Windstorm.{new string(pair[0].Where(char.IsLetter).ToArray())}.{new string(pair[1].Where(char.IsLetter).ToArray())}";
        var citation = new2026
            ? "Cap. 41R as amended by L.N. 58 of 2026, Sch. 7 Table 10"
            : "Cap. 41R r.68(7)(d), Sch. 7 Table 10 (as amended in 2025)";
        return F(b, key, rho, citation).Value;
    }

    // r.68: adjusted net loss for a region = max(peak zone, 65% × aggregate over the distinct affected regions).
    public static CanadaFactor PeakZoneAggregateShare(CanadaFactorBook b)
        => F(b, "General.NatCat.AggregateShare", 0.65,
            "Cap. 41R as amended by L.N. 58 of 2026, r.68 (adjusted net loss = max(peak zone, 65% × annual aggregate))");

    // Cap. 41R r.81(3) Table 19.
    public static CanadaFactor DefaultFactor(CanadaFactorBook b, string band)
    {
        // The row comes from HkRbcItemCatalog.BandIndex, which must fall within these eight
        // values. The key segment uses "Unrated" or "Band" plus the band text, as in
        // CreditSpreadShock.
        double[] values = [0.004, 0.008, 0.016, 0.040, 0.084, 0.160, 0.388, 0.062];
        var i = HkRbcItemCatalog.BandIndex(band);
        var rowKey = band == "Unrated" ? "Unrated" : $"Band{band}";
        return F(b, $"Counterparty.{rowKey}", values[i], "Cap. 41R r.81(3) Table 19");
    }

    /// <summary>
    /// A 100% factor applies to amounts more than one year past due.
    /// </summary>
    public static CanadaFactor PastDueFactor(CanadaFactorBook b)
        => F(b, "Counterparty.PastDueOverOneYear", 1.00, "Cap. 41R r.81(7) (past due for more than one year: 100%)");

    /// <summary>
    /// This share of 0.50 scales the Table 19 factor for deposits callable within three months.
    /// </summary>
    public static CanadaFactor ShortDepositShare(CanadaFactorBook b)
        => F(b, "Counterparty.Deposit.CallableWithin3Months", 0.50, "Cap. 41R r.81(6) (50% of the Table 19 factor)");

    // r.81(5)(b) Table 20: add-on by category and maturity (1 year or less, 5 years or less, over 5 years);
    // credit derivatives take 0%.
    public static CanadaFactor DerivativeAddOn(CanadaFactorBook b, string category, double maturity)
    {
        // Maturities of 1 or less fall in "1Y", above 1 up to 5 in "5Y", and anything else in
        // "Over5Y", including NaN, since both comparisons are false. "FxGold" maps to the
        // ExchangeRate key segment, and any unrecognised category is treated as Commodity.
        var bucket = maturity <= 1 ? "1Y" : maturity <= 5 ? "5Y" : "Over5Y";
        var cat = category switch
        {
            "InterestRate" => "InterestRate",
            "FxGold"       => "ExchangeRate",
            "Equity"       => "Equity",
            "Credit"       => "Credit",
            _              => "Commodity"
        };
        // Credit is 0 in every bucket, and Commodity is 0.100 in every bucket. For the others,
        // Equity at 3 years gives 0.080 and InterestRate within 1 year gives 0.
        var value = cat switch
        {
            "InterestRate"  => bucket == "1Y" ? 0.000 : bucket == "5Y" ? 0.005 : 0.015,
            "ExchangeRate"  => bucket == "1Y" ? 0.010 : bucket == "5Y" ? 0.050 : 0.075,
            "Equity"        => bucket == "1Y" ? 0.060 : bucket == "5Y" ? 0.080 : 0.100,
            "Credit"        => 0.000,
            _               => 0.100
        };
        return F(b, $"Counterparty.Derivative.AddOn.{cat}.{bucket}", value,
            cat == "Credit"
                ? "Cap. 41R r.81(5), r.84–85 (Table 20 has no credit derivative column)"
                : "Cap. 41R r.81(5)(b) Table 20");
    }

    // Cap. 41R as amended by L.N. 58 of 2026: r.85A — cryptoassets at 100%, to be summed with the counterparty
    // default exposures in the counterparty default and other risk module under r.37(1)(c).
    public static CanadaFactor CryptoStress(CanadaFactorBook b)
        => F(b, "Other.CryptoAsset", 1.00,
            "Cap. 41R as amended by L.N. 58 of 2026, r.85A (crypto assets, 100%; summed with the counterparty default exposures in the counterparty default and other risk module of r.37(1)(c) — Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab)");

    // r.86 operational risk.
    public static CanadaFactor OperationalLongTermPremium(CanadaFactorBook b)
        => F(b, "Operational.LongTerm.Premium", 0.04, "Cap. 41R r.86(4)(a)(i)");
    /// <summary>
    /// This is the operational factor of 0.45% on long-term liabilities. The premium and
    /// premium-growth factors for long-term business are both 4%.
    /// </summary>
    public static CanadaFactor OperationalLongTermLiability(CanadaFactorBook b)
        => F(b, "Operational.LongTerm.Liability", 0.0045, "Cap. 41R r.86(4)(a)(ii)");
    public static CanadaFactor OperationalLongTermGrowth(CanadaFactorBook b)
        => F(b, "Operational.LongTerm.PremiumGrowth", 0.04,
            "Cap. 41R r.86(4)(b) (the rule's “portion of the premium growth that exceeds 20% of such premium growth” read, as in the ICS and Solvency II, as the growth above 20% of the prior year's premium — Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab)");
    /// <summary>
    /// Class C and H business takes its own operational liability factor of 0.004.
    /// </summary>
    public static CanadaFactor OperationalLinkedLiability(CanadaFactorBook b)
        => F(b, "Operational.LongTerm.ClassCH.Liability", 0.004, "Cap. 41R r.86(3) (Class C and H business)");
    /// <summary>
    /// General business uses 2.75% for premium, liability and premium growth, each under its own
    /// key.
    /// </summary>
    public static CanadaFactor OperationalGeneralPremium(CanadaFactorBook b)
        => F(b, "Operational.General.Premium", 0.0275, "Cap. 41R r.86(5)(a)(i)");
    public static CanadaFactor OperationalGeneralLiability(CanadaFactorBook b)
        => F(b, "Operational.General.Liability", 0.0275, "Cap. 41R r.86(5)(a)(ii)");
    public static CanadaFactor OperationalGeneralGrowth(CanadaFactorBook b)
        => F(b, "Operational.General.PremiumGrowth", 0.0275,
            "Cap. 41R r.86(5)(b) (the rule's “portion of the premium growth that exceeds 20% of such premium growth” read, as in the ICS and Solvency II, as the growth above 20% of the prior year's premium — Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab)");
    /// <summary>
    /// Both premium-growth factors share this single threshold key.
    /// </summary>
    public static CanadaFactor OperationalGrowthThreshold(CanadaFactorBook b)
        => F(b, "Operational.PremiumGrowth.Threshold", 0.20, "Cap. 41R r.86(4)(b), (5)(b) (20%)");
    /// <summary>
    /// The operational amount is capped at 30% of the prescribed capital amount before operational
    /// risk.
    /// </summary>
    public static CanadaFactor OperationalCap(CanadaFactorBook b)
        => F(b, "Operational.Cap.ShareOfDiversified", 0.30, "Cap. 41R r.86(1)(b) (30% of the prescribed capital amount before operational risk)");

    // r.88: transitional percentage by valuation date.
    public static CanadaFactor TransitionalPercentage(CanadaFactorBook b, DateTime valuationDate)
    {
        // Only the date part is compared with Commencement plus 1, 2 or 3 years, each bound
        // exclusive. A date before Commencement counts as year 1 and gives 0.50. A date 18 months
        // after it gives 0.60, and any date from three years on gives 1.00.
        var date = valuationDate.Date;
        const string citation = "Cap. 41R r.88(2) Table 21";
        return date < Commencement.AddYears(1) ? F(b, "Transitional.Percentage.Year1", 0.50, citation)
             : date < Commencement.AddYears(2) ? F(b, "Transitional.Percentage.Year2", 0.60, citation)
             : date < Commencement.AddYears(3) ? F(b, "Transitional.Percentage.Year3", 0.80, citation)
             :                                   F(b, "Transitional.Percentage.Year4On", 1.00, citation);
    }
}
