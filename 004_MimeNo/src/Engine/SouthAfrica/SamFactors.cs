/*
 * Supplies the South African calibration as book lookups. Each accessor hands CanadaFactorBook.Get
 * a dotted key, a first-run value taken from a constant or a private table, and a citation, then
 * returns the resulting CanadaFactor or its Value. Several methods also carry the arithmetic built
 * on those values: square-root aggregation by a correlation matrix, interpolation of the
 * interest-shock and spread tables, the type 1 default variance, a type 3 factor formula, banded
 * charges on assets under management and the life catastrophe rates. The static arrays and
 * dictionaries are only read by the code here, and the non-life sub-line correlations are built
 * once, when the type initializes, from CorrelationCodes. FlagKind picks out any citation that
 * contains the phrase "model assumption".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

/// <summary>
/// The table keys and first-run values of the South African calibration — the
/// constants of the FSI chapters 2–3, 4 and 4.1–4.4, every deviation and every
/// assumption flagged, so that supervisory updates change values without
/// touching the model.
/// </summary>
public static class SamFactors
{
    /// <summary>
    /// One grouped catastrophe event. Number forms the book key in CatFactor, Factor is only the
    /// first-run value handed to the book, and Lines names the lines the event applies to.
    /// </summary>
    public sealed record CatEvent(int Number, string Name, double Factor, IReadOnlyList<string> Lines);

    /// <summary>
    /// Every accessor goes through this wrapper, so each value's key, first-run value and citation
    /// reach the book's Get together.
    /// </summary>
    private static CanadaFactor F(CanadaFactorBook b, string key, double value, string citation) =>
        b.Get(key, value, citation);

    /// <summary>
    /// FlagKind looks for this text inside citations, ignoring case. The Assumption text, LgdNature
    /// and ProportionalReading all contain it, so any citation built from them is flagged.
    /// </summary>
    public const string FlagAssumption = "model assumption";
    public const string Guideline = "SAM";
    /// <summary>
    /// These prefixes are interpolated into both constant and runtime citation strings, so every
    /// citation of a chapter starts the same way.
    /// </summary>
    public const string Fsi22 = "FSI 2.2";
    public const string Fsi23 = "FSI 2.3";
    public const string Fsi3 = "FSI 3";
    public const string Fsi4 = "FSI 4";
    public const string Fsi41 = "FSI 4.1";
    public const string Fsi42 = "FSI 4.2";
    public const string Fsi43 = "FSI 4.3";
    public const string Fsi44 = "FSI 4.4";

    /// <summary>The flag kind of a citation: a model assumption where the citation says so, else empty.</summary>
    public static string FlagKind(string citation) =>
        (citation ?? string.Empty).Contains(FlagAssumption, StringComparison.OrdinalIgnoreCase)
            ? FlagAssumption : string.Empty;
    /// <summary>
    /// Appended to the citations of ExpectedInflation, SwapRateInflationAdjustment and TaxRate,
    /// which makes FlagKind return FlagAssumption for each of them.
    /// </summary>
    public const string Assumption = "Model assumption — a reading of the standard or a choice it leaves to the insurer; override on the SAM tab";

    /// <summary>
    /// Display names of the market risks. They are equal to the entries of MarketRiskNames, in the
    /// same order.
    /// </summary>
    public const string RiskInterest = "Interest rate";
    public const string RiskEquity = "Equity";
    public const string RiskProperty = "Property";
    public const string RiskSpreadDefault = "Spread and default";
    public const string RiskCurrency = "Currency";
    public const string RiskConcentration = "Concentration";
    public const string RiskIlliquidity = "Illiquidity premium";

    /// <summary>The module order of the BSCR matrix and of the market matrix — interest rate, equity,
    /// property, spread and default, currency, concentration, illiquidity premium.</summary>
    public static readonly IReadOnlyList<string> BscrModules = ["Market", "Life", "NonLife"];
    /// <summary>
    /// Row and column order of MarketCorrelation. An amounts list passed to Aggregate with that
    /// matrix must follow this order index for index, or the charges pair with the wrong
    /// correlations.
    /// </summary>
    public static readonly IReadOnlyList<string> MarketModules =
        ["Interest", "Equity", "Property", "SpreadDefault", "Currency", "Concentration", "Illiquidity"];
    /// <summary>
    /// Display names parallel to MarketModules: the same index refers to the same risk.
    /// </summary>
    public static readonly IReadOnlyList<string> MarketRiskNames =
    [
        "Interest rate", "Equity", "Property", "Spread and default", "Currency", "Concentration",
        "Illiquidity premium"
    ];

    /// <summary>The matrix order of the life module (FSI 4.2 4.9) and the order of its shock rows.</summary>
    public static readonly IReadOnlyList<string> LifeRisks =
        ["Mortality", "Longevity", "Disability-morbidity", "Lapse", "Expense", "Catastrophe", "Retrenchment"];

    /// <summary>The terms of the interest curve shocks, years (FSI 4.1 Attachment 3 Part A and B).</summary>
    public static readonly double[] ShockTerms =
    [
        0.25, 0.5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
        16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30
    ];

    /// <summary>The upward nominal shock by term (FSI 4.1 Attachment 3 Part A), held below 0.25 years and
    /// beyond 30 years.</summary>
    private static readonly double[] NominalUpShocks =
    [
        0.7855, 0.7855, 0.9308, 0.8238, 0.6468, 0.5124, 0.4212, 0.3649, 0.3319, 0.3119, 0.2988, 0.2908,
        0.288, 0.2899, 0.2955, 0.3036, 0.3135, 0.3251, 0.338, 0.352, 0.3666, 0.3816, 0.3967, 0.4115,
        0.4257, 0.4391, 0.4518, 0.4659, 0.4803, 0.4931, 0.5022, 0.5057
    ];

    /// <summary>The downward nominal shock by term (FSI 4.1 Attachment 3 Part A).</summary>
    private static readonly double[] NominalDownShocks =
    [
        -0.4806, -0.4806, -0.5287, -0.5073, -0.4465, -0.3886, -0.3437, -0.3137, -0.2955, -0.2845, -0.2774,
        -0.273, -0.2714, -0.2726, -0.2762, -0.2812, -0.2874, -0.2946, -0.3024, -0.3109, -0.3195, -0.3282,
        -0.3368, -0.3452, -0.3532, -0.3607, -0.3678, -0.3757, -0.3838, -0.3909, -0.396, -0.3979
    ];

    /// <summary>The real shock by term (FSI 4.1 Attachment 3 Part B); negated for the downward shock.</summary>
    private static readonly double[] RealShocks =
    [
        0.7589, 0.7589, 0.7589, 0.7589, 0.6736, 0.6552, 0.6395, 0.6117, 0.5822, 0.5674, 0.5407, 0.5481,
        0.545, 0.5356, 0.5389, 0.5489, 0.5533, 0.544, 0.5302, 0.5227, 0.5223, 0.5272, 0.536, 0.5481,
        0.5632, 0.581, 0.6011, 0.6229, 0.6442, 0.6625, 0.6754, 0.6802
    ];

    /// <summary>The probability of default of each credit quality step (FSI 4.1 9.18).</summary>
    private static readonly double[] Pds =
        [0.0001, 0.0002, 0.0003, 0.0006, 0.0009, 0.0011, 0.0016, 0.0022, 0.0039, 0.0054,
         0.0081, 0.0139, 0.025, 0.0537, 0.0872, 0.2, 0.25, 0.3];

    /// <summary>The type 3 factors by step (FSI 4.1 9.28).</summary>
    private static readonly double[] Type3Factors =
        [0.001, 0.0019, 0.0027, 0.0049, 0.0068, 0.008, 0.0108, 0.0137, 0.0206, 0.0256,
         0.0327, 0.0435, 0.0568, 0.0796, 0.101, 0.1447, 0.1538, 0.1586];

    /// <summary>The durations the spread table is published at (FSI 4.1 Attachment 4 Part A).</summary>
    public static readonly double[] SpreadDurations = [1, 2, 3, 5, 10, 15, 20];

    /// <summary>The credit spread shocks by step (rows, steps 1–18) and duration (columns, 1–20+), FSI 4.1
    /// Attachment 4 Part A.</summary>
    private static readonly double[][] SpreadTable =
    [
        [0.0014, 0.0027, 0.004, 0.0065, 0.013, 0.0194, 0.0258],
        [0.0026, 0.0044, 0.0062, 0.0098, 0.0188, 0.0278, 0.0368],
        [0.0036, 0.0058, 0.008, 0.0124, 0.0234, 0.0344, 0.0454],
        [0.0065, 0.0096, 0.0127, 0.0188, 0.0342, 0.0496, 0.0649],
        [0.0091, 0.0128, 0.0166, 0.024, 0.0426, 0.0611, 0.0797],
        [0.0107, 0.0148, 0.0189, 0.027, 0.0473, 0.0677, 0.088],
        [0.0144, 0.0192, 0.024, 0.0335, 0.0575, 0.0814, 0.1054],
        [0.0183, 0.0238, 0.0292, 0.0401, 0.0674, 0.0946, 0.1219],
        [0.0275, 0.0342, 0.0409, 0.0543, 0.0878, 0.1214, 0.1549],
        [0.0341, 0.0415, 0.0489, 0.0637, 0.1006, 0.1376, 0.1746],
        [0.0436, 0.0517, 0.0599, 0.0762, 0.117, 0.1578, 0.1986],
        [0.0581, 0.0669, 0.0758, 0.0936, 0.138, 0.1824, 0.2268],
        [0.0758, 0.085, 0.0942, 0.1126, 0.1587, 0.2047, 0.2508],
        [0.1062, 0.1155, 0.1249, 0.1435, 0.1902, 0.2369, 0.2836],
        [0.1347, 0.1442, 0.1536, 0.1726, 0.2199, 0.2673, 0.3146],
        [0.1929, 0.2017, 0.2105, 0.2282, 0.2722, 0.3162, 0.3602],
        [0.2051, 0.2133, 0.2215, 0.238, 0.2791, 0.3202, 0.3613],
        [0.2115, 0.2191, 0.2267, 0.2419, 0.2798, 0.3202, 0.3613]
    ];

    /// <summary>The factor g by credit quality step (FSI 4.1 10.8); an unrated counterparty takes 0.73.</summary>
    private static readonly double[] ConcentrationG =
        [0.12, 0.12, 0.12, 0.12, 0.12, 0.12, 0.19, 0.27, 0.36, 0.45, 0.53, 0.56, 0.58, 0.61, 0.63, 0.66, 0.68, 0.71];

    /// <summary>
    /// Appended to each LGD citation. Its leading "Model assumption" makes FlagKind flag the
    /// reinsurance, derivative, other and concentration LGD factors.
    /// </summary>
    private const string LgdNature =
        "Model assumption: an unsecured exposure ranked pari passu (45%); the 9.22 table runs from 5% (fully cash covered) to 100% (equity, junior debt, preference shares) — override on the SAM tab where the nature differs";

    /// <summary>The square-root aggregation of the amounts by a correlation matrix; a negative amount
    /// counts as zero.</summary>
    public static double Aggregate(IReadOnlyList<double> amounts, double[,] correlation)
    {
        // Sums ρ(i,j)·max(0,a_i)·max(0,a_j) over every ordered pair, the diagonal included. The
        // matrix must be at least amounts.Count square, or the indexing throws.
        var sum = 0.0;
        // Example: amounts 3 and 4 with an off-diagonal of 0.5 give 9 + 16 + 2 × 0.5 × 12 = 37,
        // whose root is about 6.08. With the identity matrix the result is 5.
        for (var i = 0; i < amounts.Count; i++)
            for (var j = 0; j < amounts.Count; j++)
                sum += correlation[i, j] * Math.Max(0, amounts[i]) * Math.Max(0, amounts[j]);
        // Negative correlations can pull the sum below zero. Flooring it gives 0 where Math.Sqrt
        // would otherwise return NaN.
        return Math.Sqrt(Math.Max(0, sum));
    }

    /// <summary>The aggregation of two amounts with correlation rho.</summary>
    public static double Pair(double a, double b, double rho)
    {
        // Both inputs are floored at zero before squaring, so a gain in one module never offsets a
        // charge in the other.
        a = Math.Max(0, a);
        b = Math.Max(0, b);
        // The same formula as Aggregate for two amounts. With a = 3, b = 4 and rho = 0.5 this is
        // the root of 9 + 16 + 12, about 6.08. With rho = −1 the result is 1, and the outer floor
        // catches rounding below zero.
        return Math.Sqrt(Math.Max(0, a * a + b * b + 2 * rho * a * b));
    }

    /// <summary>FSI 4 6: the BSCR correlation of the market, life and non-life modules.</summary>
    public static double[,] BscrCorrelation(CanadaFactorBook b)
    {
        // A constant interpolated string, so all three BSCR pairs share one citation.
        const string cite = $"{Fsi4} 6 (CorrBSCR)";
        // Only three pairs exist. Each is looked up once and mirrored, which keeps the matrix
        // symmetric in BscrModules order (Market, Life, NonLife).
        var marketLife = F(b, "Bscr.Correlation.Market.Life", 0.25, cite).Value;
        var marketNonLife = F(b, "Bscr.Correlation.Market.NonLife", 0.25, cite).Value;
        // Life and non-life start uncorrelated, at a first-run value of 0.
        var lifeNonLife = F(b, "Bscr.Correlation.Life.NonLife", 0.0, cite).Value;
        return new double[,]
        {
            { 1, marketLife, marketNonLife },
            { marketLife, 1, lifeNonLife },
            { marketNonLife, lifeNonLife, 1 }
        };
    }

    /// <summary>FSI 4.1 4.8: the market correlation matrix in the MarketModules order; A follows the
    /// direction of the interest rate shock and B the direction of the rand.</summary>
    public static double[,] MarketCorrelation(CanadaFactorBook b, bool nominalDown, bool randDepreciation)
    {
        // Shared citation for the scenario-independent pairs. A and B get their own wording,
        // because their value depends on the scenario flags.
        const string cite = $"{Fsi41} 4.8 (CorrMkt)";
        // Local helper that prefixes the key, so V("Equity.Property", 0.75) reads the book entry
        // Market.Correlation.Equity.Property.
        double V(string key, double value) => F(b, "Market.Correlation." + key, value, cite).Value;
        // Only the key for the chosen interest direction is read. When nominalDown is true A comes
        // from A.Down (first-run 0.5); otherwise it comes from A.Up (first-run 0).
        var aInterest = nominalDown
            ? F(b, "Market.Correlation.A.Down", 0.5, cite + ", A for a level decrease").Value
            : F(b, "Market.Correlation.A.Up", 0.0, cite + ", A for a level increase").Value;
        // B works the same way: a depreciating rand reads B.Depreciation (0.5), any other case
        // reads B.Appreciation (0). B fills only the equity–currency cells.
        var bCurrency = randDepreciation
            ? F(b, "Market.Correlation.B.Depreciation", 0.5, cite + ", B for a depreciating rand").Value
            : F(b, "Market.Correlation.B.Appreciation", 0.0, cite + ", B for an appreciating rand").Value;
        // The interest–currency pair keeps its first-run 0.25 whatever the scenario flags say;
        // only A and B move with them.
        var interestCurrency = V("Interest.Currency", 0.25);
        var equityProperty = V("Equity.Property", 0.75);
        var equitySpread = V("Equity.SpreadDefault", 0.75);
        var propertySpread = V("Property.SpreadDefault", 0.5);
        var propertyCurrency = V("Property.Currency", 0.25);
        var spreadCurrency = V("SpreadDefault.Currency", 0.25);
        // The only negative entry, and illiquidity premium's only non-zero link. Because of it the
        // inner sum in Aggregate can go negative, which Aggregate floors at zero.
        var spreadIlliquidity = V("SpreadDefault.Illiquidity", -0.5);
        // A fills the interest row against equity, property and spread and default. Concentration,
        // the sixth row, correlates with nothing but itself, so its charge adds in quadrature.
        return new double[,]
        {
            { 1, aInterest, aInterest, aInterest, interestCurrency, 0, 0 },
            { aInterest, 1, equityProperty, equitySpread, bCurrency, 0, 0 },
            { aInterest, equityProperty, 1, propertySpread, propertyCurrency, 0, 0 },
            { aInterest, equitySpread, propertySpread, 1, spreadCurrency, 0, spreadIlliquidity },
            { interestCurrency, bCurrency, propertyCurrency, spreadCurrency, 1, 0, 0 },
            { 0, 0, 0, 0, 0, 1, 0 },
            { 0, 0, 0, spreadIlliquidity, 0, 0, 1 }
        };
    }

    public static CanadaFactor NominalRealCorrelation(CanadaFactorBook b) =>
        F(b, "Market.Interest.Correlation.Nominal.Real", 0.25, $"{Fsi41} 5.6 (CorrIntCurve)");
    public static CanadaFactor CurveVolatilityCorrelation(CanadaFactorBook b) =>
        F(b, "Market.Interest.Correlation.Curve.Volatility", 0.5, $"{Fsi41} 5.3 (CorrInt)");
    /// <summary>
    /// First-run value 0.01, one percentage point. ShockedNominal and RealChange look it up again
    /// on every call; neither caches it.
    /// </summary>
    public static CanadaFactor MinimumRateChange(CanadaFactorBook b) =>
        F(b, "Market.Interest.MinimumChange", 0.01, $"{Fsi41} 5.11 (at least one percentage point up and down)");

    /// <summary>
    /// The invariant culture keeps book keys identical on every machine. The "0.##" format turns
    /// 0.25 into "0.25", 0.5 into "0.5" and 10 into "10", so keys carry no trailing zeros.
    /// </summary>
    public static string TermLabel(double term) => term.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: the nominal upward shock at 0.25 years is keyed Market.Interest.Nominal.Up.0.25.
    /// There is a key only for each published term; interpolated terms have no key of their own.
    /// </summary>
    public static string ShockKey(bool real, bool up, double term) =>
        $"Market.Interest.{(real ? "Real" : "Nominal")}.{(up ? "Up" : "Down")}.{TermLabel(term)}";

    /// <summary>The interest shock at a term, held at the first and last published terms and linear
    /// between them (FSI 4.1 Attachment 3).</summary>
    public static double Shock(CanadaFactorBook b, double term, bool real, bool up)
    {
        // The real shocks use one table for both directions, while the nominal directions have
        // separate tables.
        var table = real ? RealShocks : up ? NominalUpShocks : NominalDownShocks;
        // Only the real downward shock negates its table. The nominal downward values are already
        // stored negative.
        var sign = real && !up ? -1 : 1;
        var part = real ? "B" : "A";
        // Each published node is its own book entry, so an override at one term also moves every
        // interpolated term on either side of it.
        double Node(int i)
        {
            // The citation records when an end node stands in for terms outside the published
            // range.
            var held = i == ShockTerms.Length - 1 ? ", held beyond 30 years" : i == 0 ? ", held below 0.25 years" : string.Empty;
            return F(b, ShockKey(real, up, ShockTerms[i]), sign * table[i],
                $"{Fsi41} Attachment 3 Part {part} ({(real ? "real" : "nominal")} {(up ? "upward" : "downward")} shock at {TermLabel(ShockTerms[i])} years{held})").Value;
        }
        // A negative term is read as zero, which then falls into the held-below-0.25-years case.
        var t = Math.Max(0, term);
        if (t <= ShockTerms[0]) return Node(0);
        if (t >= ShockTerms[^1]) return Node(ShockTerms.Length - 1);
        // Scans for the first node at or above t. Starting at 1 guarantees that lo = hi − 1 is a
        // valid index.
        var hi = 1;
        while (hi < ShockTerms.Length - 1 && ShockTerms[hi] < t) hi++;
        var lo = hi - 1;
        // An exact match on a node returns that node alone, skipping an interpolation that would
        // look up two entries.
        if (Math.Abs(t - ShockTerms[hi]) < 1e-12) return Node(hi);
        if (Math.Abs(t - ShockTerms[lo]) < 1e-12) return Node(lo);
        // Example, nominal upward shock at 1.5 years: lo is the 1-year node (0.9308), hi is the
        // 2-year node (0.8238) and w = 0.5, so the shock is 0.9308 − 0.5 × 0.107 = 0.8773.
        var w = (t - ShockTerms[lo]) / (ShockTerms[hi] - ShockTerms[lo]);
        return Node(lo) + w * (Node(hi) - Node(lo));
    }

    /// <summary>FSI 4.1 5.11: the shocked nominal rate, moved by at least the minimum change and not
    /// below zero on the way down.</summary>
    public static double ShockedNominal(CanadaFactorBook b, double rate, double term, bool up)
    {
        var minimum = MinimumRateChange(b).Value;
        var shock = Shock(b, term, false, up);
        // Upward: the relative shock is applied to the rate, but the rate never moves by less than
        // the minimum. With first-run values, 8% at 10 years gains max(0.08 × 0.2908, 0.01) ≈
        // 0.0233, reaching about 10.33%. A negative rate gets the full minimum, because rate ×
        // shock is then negative.
        if (up) return rate + Math.Max(rate * shock, minimum);
        // On the way down, a rate at or below zero stays where it is.
        if (rate <= 0) return rate;
        // A positive rate smaller than the minimum change drops straight to zero instead of going
        // negative.
        if (rate < minimum) return 0;
        // Downward: take the larger fall of the relative shock and the minimum, then floor at
        // zero. For 8% at 10 years, min(0.08 × −0.273, −0.01) ≈ −0.0218, leaving about 5.82%.
        return Math.Max(0, rate + Math.Min(rate * shock, -minimum));
    }

    /// <summary>FSI 4.1 5.11: the change of the real rate, at least the minimum change either way.</summary>
    public static double RealChange(CanadaFactorBook b, double realRate, double term, bool up)
    {
        var minimum = MinimumRateChange(b).Value;
        var shock = Shock(b, term, true, up);
        // Returns a change, not a rate, and applies no zero floor. Example with a 3% real rate at
        // 10 years: up gives max(0.03 × 0.5481, 0.01) ≈ 0.0164, and down gives the same amount
        // negated. For a negative real rate, rate × shock has the wrong sign, so the minimum of
        // ±0.01 applies.
        return up ? Math.Max(realRate * shock, minimum) : Math.Min(realRate * shock, -minimum);
    }

    /// <summary>
    /// Its citation carries the Assumption text, so FlagKind marks it. The 4.5% is only the
    /// first-run value.
    /// </summary>
    public static CanadaFactor ExpectedInflation(CanadaFactorBook b) =>
        F(b, "Market.Interest.ExpectedInflation", 0.045,
            $"Model assumption — the midpoint of the 3%–6% inflation target range the PA Government Bond Curve's ultimate forward rate uses (PA position paper, 2023), to derive the real curve from the nominal one when no SAM Real curve is supplied; {Assumption}");

    /// <summary>
    /// First-run value is zero. Its citation also ends in the Assumption text, so it is flagged as
    /// well.
    /// </summary>
    public static CanadaFactor SwapRateInflationAdjustment(CanadaFactorBook b) =>
        F(b, "Market.Interest.SwapRateInflationAdjustment", 0.0,
            $"Model assumption — the inflation an inflation swap prices above the expected inflation the real curve is derived with, for the real shocks of inflation swaps (FSI 4.1 Attachment 3 Part B); 0 unless entered; {Assumption}");

    /// <summary>FSI 4.1 6.11: the equity shock of a category (Global, SA, Infrastructure, else Other).</summary>
    public static CanadaFactor EquityShock(CanadaFactorBook b, string category) => category switch
    {
        "Global" => F(b, "Market.Equity.Global", 0.39, $"{Fsi41} 6.11 (Global: equities listed in the OECD or EEA)"),
        "SA" => F(b, "Market.Equity.Sa", 0.43, $"{Fsi41} 6.11 (SA: equities listed on a South African exchange)"),
        "Infrastructure" => F(b, "Market.Equity.Infrastructure", 0.33, $"{Fsi41} 6.11 (infrastructure assets meeting Attachment 6)"),
        _ => F(b, "Market.Equity.Other", 0.49, $"{Fsi41} 6.11 (Other: unlisted, emerging markets, hedge funds, other)")
    };

    public static CanadaFactor EquityCategoryCorrelation(CanadaFactorBook b) =>
        F(b, "Market.Equity.Correlation.Categories", 0.75, $"{Fsi41} 6.9 (CorrIndex, every pair of categories)");
    public static CanadaFactor EquityPriceVolatilityCorrelation(CanadaFactorBook b) =>
        F(b, "Market.Equity.Correlation.Price.Volatility", 0.5, $"{Fsi41} 6 (CorrEq)");
    /// <summary>
    /// SymmetricCap and SymmetricWeight match the cap and weight arguments of SymmetricAdjustment.
    /// The two b factors below carry the b value that the citation assigns to each equity category.
    /// </summary>
    public static CanadaFactor SymmetricCap(CanadaFactorBook b) =>
        F(b, "Market.Equity.SymmetricAdjustment.Cap", 0.1, $"{Fsi41} 6.12 (±10%)");
    public static CanadaFactor SymmetricWeight(CanadaFactorBook b) =>
        F(b, "Market.Equity.SymmetricAdjustment.Weight", 0.5, $"{Fsi41} 6.12 (50% × ((CI − AI) ÷ AI − b))");
    public static CanadaFactor SymmetricBGlobal(CanadaFactorBook b) =>
        F(b, "Market.Equity.SymmetricAdjustment.B.Global", 0.08, $"{Fsi41} 6.12 (b of the Global category, MSCI World)");
    public static CanadaFactor SymmetricBSa(CanadaFactorBook b) =>
        F(b, "Market.Equity.SymmetricAdjustment.B.Sa", 0.15, $"{Fsi41} 6.12 (b of the SA and Other categories, FTSE/JSE All Share)");
    /// <summary>
    /// Per its citation, the infrastructure adjustment is this share (first-run 0.77) of the SA
    /// adjustment. No method in this class multiplies by it.
    /// </summary>
    public static CanadaFactor InfrastructureShare(CanadaFactorBook b) =>
        F(b, "Market.Equity.SymmetricAdjustment.Infrastructure", 0.77, $"{Fsi41} 6.12 (the infrastructure adjustment is 77% of the SA adjustment)");

    /// <summary>FSI 4.1 6.12: weight × ((CI − AI) ÷ AI − b), within ±cap; zero without a usable index.</summary>
    public static double SymmetricAdjustment(double current, double average, double b, double weight, double cap)
    {
        // The negated comparison also rejects a NaN average. A zero, negative or NaN average, or a
        // non-finite current index, yields no adjustment.
        if (!(average > 0) || !double.IsFinite(current)) return 0;
        // Example with weight 0.5 and b = 0.08: a current index of 110 against an average of 100
        // gives 0.5 × (0.10 − 0.08) = 0.01. A current index of 150 gives 0.21, which is clamped to
        // the 0.1 cap.
        return Math.Clamp(weight * ((current - average) / average - b), -cap, cap);
    }

    public static CanadaFactor PropertyShock(CanadaFactorBook b) =>
        F(b, "Market.Property", 0.25, $"{Fsi41} 7.5 (25% fall in property values)");
    /// <summary>
    /// Two separate currency scenarios, a 50% rise and a 30% fall of foreign currencies.
    /// MarketCorrelation's randDepreciation flag picks B for the same two directions.
    /// </summary>
    public static CanadaFactor CurrencyDepreciation(CanadaFactorBook b) =>
        F(b, "Market.Currency.Depreciation", 0.5, $"{Fsi41} 8.3 (foreign currencies rise 50% against the rand)");
    public static CanadaFactor CurrencyAppreciation(CanadaFactorBook b) =>
        F(b, "Market.Currency.Appreciation", 0.3, $"{Fsi41} 8.3 (foreign currencies fall 30% against the rand)");
    public static CanadaFactor IlliquidityFall(CanadaFactorBook b) =>
        F(b, "Market.Illiquidity.Fall", 0.65, $"{Fsi41} 11 (65% fall in the illiquidity premium)");
    /// <summary>
    /// Keyed under TechnicalProvisions rather than Market, even though it sits among the market
    /// factors.
    /// </summary>
    public static CanadaFactor IlliquidityCap(CanadaFactorBook b) =>
        F(b, "TechnicalProvisions.IlliquidityPremium.Cap", 0.005, $"{Fsi22} 13.8 (at most 50 basis points)");

    /// <summary>FSI 4.1 9.18: the probability of default of a step; a step below 1 is read as 18.</summary>
    public static CanadaFactor Pd(CanadaFactorBook b, int step)
    {
        // Steps of zero or below are read as unrated (step 18), and steps above 18 clamp to 18.
        // For example, step 5 reads Pds[4] = 0.0009 under the key Market.Default.Pd.Step5.
        var s = Math.Clamp(step < 1 ? 18 : step, 1, 18);
        return F(b, $"Market.Default.Pd.Step{s}", Pds[s - 1], $"{Fsi41} 9.18 (probability of default of credit quality step {s})");
    }

    /// <summary>
    /// The citation gives the cap min(Σ LGD, 3 × √V), where V is the kind of value Type1Variance
    /// returns.
    /// </summary>
    public static CanadaFactor Type1Multiplier(CanadaFactorBook b) =>
        F(b, "Market.Default.Type1.Multiplier", 3.0, $"{Fsi41} 9.17 (Mkt_def,type1 = min(Σ LGD, 3 × √V))");
    public static CanadaFactor Type1Type2Correlation(CanadaFactorBook b) =>
        F(b, "Market.Default.Correlation.Type1.Type2", 0.75, $"{Fsi41} 9.15 (CorrDef)");
    public static CanadaFactor Type2Factor(CanadaFactorBook b) =>
        F(b, "Market.Default.Type2", 0.15, $"{Fsi41} 9.26 (15% of the type 2 exposures)");
    /// <summary>
    /// Receivables from intermediaries that are past due take 90%, in place of the 15% of
    /// Type2Factor.
    /// </summary>
    public static CanadaFactor Type2PastDueFactor(CanadaFactorBook b) =>
        F(b, "Market.Default.Type2.PastDue", 0.9, $"{Fsi41} 9.26 (90% of the receivables from intermediaries past due for more than three months)");
    /// <summary>
    /// The three LGD ratios share a first-run 45% and the LgdNature text, so each is flagged as a
    /// model assumption.
    /// </summary>
    public static CanadaFactor ReinsuranceLgd(CanadaFactorBook b) =>
        F(b, "Market.Default.Lgd.Reinsurance", 0.45, $"{Fsi41} 9.22–9.23 (LGD_ratio of reinsurance recoverables) — {LgdNature}");
    public static CanadaFactor DerivativeLgd(CanadaFactorBook b) =>
        F(b, "Market.Default.Lgd.Derivative", 0.45, $"{Fsi41} 9.22, 9.24 (LGD_ratio of derivatives and financing trades) — {LgdNature}");
    public static CanadaFactor OtherLgd(CanadaFactorBook b) =>
        F(b, "Market.Default.Lgd.Other", 0.45, $"{Fsi41} 9.6(e), 9.22 (LGD_ratio of the assets not captured elsewhere) — {LgdNature}");

    /// <summary>FSI 4.1 9.18–9.19: the variance of the type 1 loss distribution, the counterparties
    /// grouped by probability of default.</summary>
    public static double Type1Variance(IEnumerable<(double Pd, double Lgd)> counterparties)
    {
        // Counterparties without a positive LGD drop out. The rest are grouped by PD rounded to 12
        // decimals, so PDs that differ only by float noise share a group. Each group keeps its LGD
        // sum and its sum of squared LGDs.
        var groups = counterparties
            .Where(x => x.Lgd > 0)
            .GroupBy(x => Math.Round(x.Pd, 12))
            .Select(g => (Pd: g.Key, Lgd: g.Sum(x => x.Lgd), LgdSquared: g.Sum(x => x.Lgd * x.Lgd)))
            .ToList();
        var variance = 0.0;
        foreach (var j in groups)
        {
            var pj = j.Pd;
            // Every ordered pair of groups is visited, j = k included, so the cross term counts
            // each distinct pair of groups twice.
            foreach (var k in groups)
            {
                var pk = k.Pd;
                // u(j,k) = 1.25(pj + pk) − pj·pk. For a single group with PD 0.01 this is 0.025 −
                // 0.0001 = 0.0249.
                var u = 1.25 * (pj + pk) - pj * pk;
                // The negated test skips u = 0 (both PDs zero) and NaN, so no division by zero
                // reaches the sum.
                if (!(u <= 0)) variance += pj * (1 - pj) * pk * (1 - pk) / u * j.Lgd * k.Lgd;
            }
            // The own-group term is 1.5·pj(1 − pj)/(2.5 − pj) times the squared-LGD sum. For one
            // counterparty with PD 0.01 and LGD 100, the cross term is 0.0099² / 0.0249 × 10 000 ≈
            // 39.36 and this term is 0.01485 / 2.49 × 10 000 ≈ 59.64, for a total of about 99.0.
            variance += 1.5 * pj * (1 - pj) / (2.5 - pj) * j.LgdSquared;
        }
        // Empty input, or input with no positive LGD, returns 0.
        return Math.Max(0, variance);
    }

    /// <summary>FSI 4.1 9.28: the type 3 factor of a step; a step below 1 is read as 18.</summary>
    public static CanadaFactor Type3Factor(CanadaFactorBook b, int step)
    {
        var s = Math.Clamp(step < 1 ? 18 : step, 1, 18);
        // Same step handling as Pd: zero or below reads step 18, above 18 clamps to 18. For
        // example, step 9 reads Type3Factors[8] = 0.0206.
        return F(b, $"Market.Default.Type3.Step{s}", Type3Factors[s - 1], $"{Fsi41} 9.28 (type 3 factor of cash at a bank of credit quality step {s})");
    }

    /// <summary>The type 3 factor from a probability of default, by the asset correlation formula and a
    /// 45% loss given default.</summary>
    public static double Type3Formula(double pd)
    {
        // Keeps the PD within [1e-8, 0.999] so the quantile call, the exponentials and the square
        // roots below stay finite.
        pd = Math.Clamp(pd, 1e-8, 0.999);
        // The weight runs from near 0 at tiny PDs to 1 at large ones. At PD 0.01 it is (1 −
        // e^−0.5)/(1 − e^−50) ≈ 0.393.
        var weight = (1 - Math.Exp(-50 * pd)) / (1 - Math.Exp(-50));
        // The correlation r therefore slides from 0.24 at the lowest PDs down to 0.12 at high
        // ones. At PD 0.01 it is about 0.12 × 0.393 + 0.24 × 0.607 ≈ 0.193.
        var r = 0.12 * weight + 0.24 * (1 - weight);
        var z = (SstNumerics.Quantile(pd) + Math.Sqrt(r) * SstNumerics.Quantile(0.995)) / Math.Sqrt(1 - r);
        // 0.45 is the fixed loss given default. If NormalCdf(z) is at or below the PD, the result
        // is zero.
        return 0.45 * Math.Max(0, ValuationOptionFormulas.NormalCdf(z) - pd);
    }

    /// <summary>
    /// Example: step 5 at a duration of 10 is keyed Market.Spread.Step5.10.
    /// </summary>
    public static string SpreadKey(int step, double duration) => $"Market.Spread.Step{step}.{TermLabel(duration)}";

    /// <summary>
    /// Stored as a double so it can be overridden like any other factor. SpreadFactor rounds and
    /// clamps it back to a step between 1 and 18.
    /// </summary>
    public static CanadaFactor UnratedSpreadStep(CanadaFactorBook b) =>
        F(b, "Market.Spread.UnratedStep", 18.0, $"{Fsi41} Attachment 4 Part A (factors by credit quality step only) — Model assumption: an unrated issuer is read at step 18; enter SAM_CreditQualityStep from the insurer's own assessment (9.9–9.10) or override on the SAM tab");

    /// <summary>FSI 4.1 Attachment 4 Part A: the spread factor of a step and duration, the duration held
    /// within 1–20 years and linear between the published durations, with the basis in words.</summary>
    public static (double Factor, string Basis) SpreadFactor(CanadaFactorBook b, int step, double duration)
    {
        // Any step outside 1–18, zero included, counts as unrated and is read at the
        // UnratedSpreadStep factor (first-run 18).
        var unrated = step is < 1 or > 18;
        // Rounding lets an override of 17.6 read as step 18, and the clamp keeps any override
        // inside the table's 18 rows.
        var s = unrated ? Math.Clamp((int)Math.Round(UnratedSpreadStep(b).Value), 1, 18) : step;
        // Each table cell at a published duration is its own book entry, keyed by SpreadKey.
        double Node(int m) => F(b, SpreadKey(s, SpreadDurations[m]), SpreadTable[s - 1][m],
            $"{Fsi41} Attachment 4 Part A (credit quality step {s}, duration {TermLabel(SpreadDurations[m])} years)").Value;
        // A NaN or infinite duration is read as 0. It then clamps to 1 year and is reported as
        // raised.
        var d = double.IsFinite(duration) ? duration : 0;
        var t = Math.Clamp(d, SpreadDurations[0], SpreadDurations[^1]);
        var hi = 0;
        while (hi < SpreadDurations.Length - 1 && SpreadDurations[hi] < t - 1e-12) hi++;
        double factor;
        string how;
        // hi == 0 means t is 1 year, since the clamp allows nothing lower. An exact match on a
        // node is also returned without interpolating.
        if (hi == 0 || Math.Abs(SpreadDurations[hi] - t) < 1e-12)
        {
            factor = Node(hi);
            // how records whether the factor came from a node or was interpolated, and feeds the
            // basis text.
            how = "at " + TermLabel(SpreadDurations[hi]) + " years";
        }
        else
        {
            var lo = hi - 1;
            // Example for step 5 at 7 years: lo is the 5-year node (0.024), hi is the 10-year node
            // (0.0426) and w = 0.4, so the factor is 0.024 + 0.4 × 0.0186 = 0.03144.
            var w = (t - SpreadDurations[lo]) / (SpreadDurations[hi] - SpreadDurations[lo]);
            factor = Node(lo) + w * (Node(hi) - Node(lo));
            how = $"linear between {TermLabel(SpreadDurations[lo])} and {TermLabel(SpreadDurations[hi])} years";
        }
        // Keeps an overridden node from producing a factor outside 0–1.
        factor = Math.Clamp(factor, 0, 1);
        // The note reports the raw duration: a 0.5-year bond is described as raised to 1 and a
        // 25-year bond as capped at 20. The basis shows the clamped value t.
        var note = d < SpreadDurations[0] ? $" (duration {d:0.00} raised to 1)"
            : d > SpreadDurations[^1] ? $" (duration {d:0.00} capped at 20)" : string.Empty;
        // The P2 and 0.00 formats here follow the current culture, unlike the invariant TermLabel.
        // For an unrated step, the text names the step it was read at.
        return (factor, $"{factor:P2} for {(unrated ? "unrated, read at " + SamItemCatalog.StepDisplay(s) : SamItemCatalog.StepDisplay(step))} and duration {t:0.00}{note}, {how} ({Fsi41} Attachment 4 Part A)");
    }

    /// <summary>
    /// First-run 1.0, so the spread factor gets no LGD scaling unless overridden.
    /// </summary>
    public static CanadaFactor LgdAdjustment(CanadaFactorBook b) =>
        F(b, "Market.Spread.LgdAdjustment", 1.0, $"{Fsi41} 9.12 and Attachment 4 Part D (LGD_adj 1 where the step comes from an instrument rating, and 1.00 for unsecured debt ranked pari passu rated at the issuer; Part D runs from 0.11 to 2.22 by the nature of the exposure — enter SAM_SpreadShock for another nature)");
    /// <summary>
    /// First-run 70%, the share of the spread factors that infrastructure assets take per its
    /// citation. No method in this class multiplies by it.
    /// </summary>
    public static CanadaFactor InfrastructureDebtShare(CanadaFactorBook b) =>
        F(b, "Market.Spread.InfrastructureShare", 0.7, $"{Fsi41} Attachment 4 Part A.6 (infrastructure assets at 70% of the factors; Attachment 6 criteria)");
    public static CanadaFactor SaGovernmentSpread(CanadaFactorBook b) =>
        F(b, "Market.Spread.SaGovernmentRand", 0.0, $"{Fsi41} Attachment 4 Part B.1 (instruments issued or guaranteed by the South African Government or Reserve Bank in rand: no spread risk)");

    /// <summary>FSI 4.1 10.5: the concentration threshold by step band, higher for cash and short-term
    /// deposits at South African banks.</summary>
    public static CanadaFactor ConcentrationThreshold(CanadaFactorBook b, int step, bool saBankCashOrDeposit)
    {
        // Steps outside 1–9, including unrated ones (0 or above 18), take the 10–18 thresholds.
        var investmentGrade = step is >= 1 and <= 9;
        // The citation names the band the step fell into, so unrated steps are cited under 10–18.
        var cite = $"{Fsi41} 10.5 (concentration threshold, credit quality steps {(investmentGrade ? "1–9" : "10–18 and unrated")}{(saBankCashOrDeposit ? ", cash and short-term deposits at South African banks" : string.Empty)})";
        // Four distinct keys, one per combination. A step-4 deposit at a South African bank reads
        // Steps1To9.SaBank at 10%; a step-12 bond reads Steps10To18 at 1.5%.
        return (investmentGrade, saBankCashOrDeposit) switch
        {
            (true, true) => F(b, "Market.Concentration.Threshold.Steps1To9.SaBank", 0.1, cite),
            (true, false) => F(b, "Market.Concentration.Threshold.Steps1To9", 0.03, cite),
            (false, true) => F(b, "Market.Concentration.Threshold.Steps10To18.SaBank", 0.05, cite),
            _ => F(b, "Market.Concentration.Threshold.Steps10To18", 0.015, cite)
        };
    }

    public static CanadaFactor CoveredBondThreshold(CanadaFactorBook b) =>
        F(b, "Market.Concentration.Threshold.CoveredBond", 0.15, $"{Fsi41} Attachment 5 Part A (covered bonds of credit quality step 3 or better)");
    public static CanadaFactor PropertyThreshold(CanadaFactorBook b) =>
        F(b, "Market.Concentration.Threshold.Property", 0.05, $"{Fsi41} Attachment 5 Part B.1 (a single property above 5% of the assets in the scope)");
    public static CanadaFactor PropertyConcentrationFactor(CanadaFactorBook b) =>
        F(b, "Market.Concentration.Factor.Property", 0.12, $"{Fsi41} Attachment 5 Part B.4 (g of a single property)");
    /// <summary>
    /// Carries the same 45% LGD assumption as the default module, flagged through LgdNature.
    /// </summary>
    public static CanadaFactor ConcentrationLgd(CanadaFactorBook b) =>
        F(b, "Market.Concentration.Lgd", 0.45, $"{Fsi41} 10.6 and 9.22 (the exposure-at-default of debt instruments, cash and deposits: the exposure × LGD_ratio) — {LgdNature}");

    /// <summary>FSI 4.1 10.8: the factor g of a step; outside 1–18 the unrated factor.</summary>
    public static CanadaFactor ConcentrationFactor(CanadaFactorBook b, int step)
    {
        // Steps of zero or below, and steps above 18, share one unrated key at 0.73. Within range,
        // step 7, for example, reads ConcentrationG[6] = 0.19.
        if (step is < 1 or > 18)
            return F(b, "Market.Concentration.Factor.Unrated", 0.73, $"{Fsi41} 10.8 (g of an unrated counterparty; 10.9 gives an unrated insurer or reinsurer a g by its SCR cover)");
        return F(b, $"Market.Concentration.Factor.Step{step}", ConcentrationG[step - 1], $"{Fsi41} 10.8 (g of credit quality step {step})");
    }

    /// <summary>FSI 4.2 4.9: the life correlation matrix in the LifeRisks order, each pair overridable.</summary>
    public static double[,] LifeCorrelation(CanadaFactorBook b)
    {
        // Standard values in LifeRisks order. Only the upper triangle is read, as the default for
        // each pair's lookup.
        double[,] standard =
        {
            { 1, -0.25, 0.25, 0, 0.25, 0.25, 0 },
            { -0.25, 1, 0, 0.25, 0.25, 0, 0 },
            { 0.25, 0, 1, 0, 0.5, 0.25, 0 },
            { 0, 0.25, 0, 1, 0, 0.25, 0.25 },
            { 0.25, 0.25, 0.5, 0, 1, 0.25, 0.25 },
            { 0.25, 0, 0.25, 0.25, 0.25, 1, 0 },
            { 0, 0, 0, 0.25, 0.25, 0, 1 }
        };
        // Book key segments, matched to LifeRisks by index. Renaming one changes which book entry
        // is read.
        string[] keys = ["Mortality", "Longevity", "Disability", "Lapse", "Expense", "Catastrophe", "Retrenchment"];
        var matrix = new double[7, 7];
        for (var i = 0; i < 7; i++)
        {
            // The diagonal is fixed at 1 and is not a book entry.
            matrix[i, i] = 1;
            // j starts above i, so 21 pairs are looked up once each and mirrored. The matrix stays
            // symmetric even when an override targets one pair. Example key:
            // Life.Correlation.Mortality.Longevity, default −0.25.
            for (var j = i + 1; j < 7; j++)
            {
                var rho = F(b, "Life.Correlation." + keys[i] + "." + keys[j], standard[i, j], $"{Fsi42} 4.9 (CorrLife)").Value;
                matrix[i, j] = rho;
                matrix[j, i] = rho;
            }
        }
        return matrix;
    }

    public static CanadaFactor Mortality(CanadaFactorBook b) =>
        F(b, "Life.Mortality", 0.15, $"{Fsi42} 5.3 (15% permanent increase in mortality rates)");
    public static CanadaFactor Longevity(CanadaFactorBook b) =>
        F(b, "Life.Longevity", 0.1, $"{Fsi42} 6.3 (10% permanent decrease in mortality rates)");
    public static CanadaFactor LongevityImprovement(CanadaFactorBook b) =>
        F(b, "Life.Longevity.Improvement", 0.01, $"{Fsi42} 6.3 (1% absolute increase in the future mortality improvements)");
    public static CanadaFactor DisabilityIncidence(CanadaFactorBook b) =>
        F(b, "Life.Disability.Incidence", 0.25, $"{Fsi42} 7.11 (25% permanent increase in disability-morbidity rates)");
    public static CanadaFactor DisabilityRecovery(CanadaFactorBook b) =>
        F(b, "Life.Disability.Recovery", 0.2, $"{Fsi42} 7.11 (20% permanent decrease in recovery rates)");
    public static CanadaFactor MedicalClaims(CanadaFactorBook b) =>
        F(b, "Life.Medical.Claims", 0.05, $"{Fsi42} 7.8 (medical expense claims ±5%)");
    public static CanadaFactor MedicalInflation(CanadaFactorBook b) =>
        F(b, "Life.Medical.Inflation", 0.01, $"{Fsi42} 7.8 (medical expense inflation ±1 point)");
    public static CanadaFactor LapseLevel(CanadaFactorBook b) =>
        F(b, "Life.Lapse.Level", 0.5, $"{Fsi42} 8.6 (±50% of the option exercise rates, at most 100%)");
    /// <summary>
    /// With group true a separate key at 70% is read; otherwise the 40% mass lapse applies.
    /// </summary>
    public static CanadaFactor MassLapse(CanadaFactorBook b, bool group) =>
        group ? F(b, "Life.Lapse.Mass.Group", 0.7, $"{Fsi42} 8.5 (70% immediate lapse of group business with a positive surrender strain)")
              : F(b, "Life.Lapse.Mass", 0.4, $"{Fsi42} 8.5 (40% immediate lapse)");
    /// <summary>
    /// Per its citation, a level stress that follows a mass lapse is scaled by 1 − 0.5 × the mass
    /// lapse rate. With the 40% mass lapse that is 1 − 0.2 = 0.8.
    /// </summary>
    public static CanadaFactor LapseDampening(CanadaFactorBook b) =>
        F(b, "Life.Lapse.Combined.Dampening", 0.5, $"{Fsi42} 8.7–8.8 (the level stress after a mass lapse × (1 − 0.5 × the mass lapse rate))");
    public static CanadaFactor Expense(CanadaFactorBook b) =>
        F(b, "Life.Expense", 0.1, $"{Fsi42} 9.4 (10% increase in future expenses)");
    /// <summary>
    /// The absolute and relative add-ons are separate factors, and the citation takes whichever is
    /// higher. At 6% expense inflation, +2 points beats +20% (1.2 points).
    /// </summary>
    public static CanadaFactor ExpenseInflationAbsolute(CanadaFactorBook b) =>
        F(b, "Life.ExpenseInflation.Absolute", 0.02, $"{Fsi42} 9.4 (expense inflation +2 points, or +20% if higher)");
    public static CanadaFactor ExpenseInflationRelative(CanadaFactorBook b) =>
        F(b, "Life.ExpenseInflation.Relative", 0.2, $"{Fsi42} 9.4 (expense inflation +20%, or +2 points if higher)");
    public static CanadaFactor Retrenchment(CanadaFactorBook b) =>
        F(b, "Life.Retrenchment", 0.5, $"{Fsi42} 11.3 (50% permanent increase in retrenchment inception rates)");

    /// <summary>The sub-line codes of FSI 4.3 Attachment 6, in the correlation table's order.</summary>
    public static readonly IReadOnlyList<string> CorrelationCodes =
    [
        "1a", "1b", "2a", "2b", "3i", "3ii", "3iii", "4i", "4ii", "5i", "5ii", "6i", "6ii", "7i", "7ii",
        "8i", "8ii", "9", "10i", "10ii", "10iii", "10iv", "10v", "10vi", "10vii", "11", "12", "13", "14",
        "15", "16i", "16ii", "16iii", "17i", "17ii", "17iii", "17iv", "18b", "18c"
    ];

    /// <summary>The premium and reserve standard deviations by sub-line (FSI 4.3 Attachment 4).</summary>
    private static readonly Dictionary<string, (double Premium, double Reserve)> SubLineSigma = new(StringComparer.Ordinal)
    {
        ["1a"] = (0.063, 0.06),
        ["1b"] = (0.07, 0.065),
        ["2a"] = (0.059, 0.117),
        ["2b"] = (0.138, 0.145),
        ["3i"] = (0.40, 0.20),
        ["3ii"] = (0.10, 0.09),
        ["3iii"] = (0.091, 0.232),
        ["4i"] = (0.109, 0.135),
        ["4ii"] = (0.109, 0.135),
        ["5i"] = (0.146, 0.107),
        ["5ii"] = (0.146, 0.107),
        ["6i"] = (0.145, 0.126),
        ["6ii"] = (0.145, 0.126),
        ["7i"] = (0.146, 0.107),
        ["7ii"] = (0.146, 0.107),
        ["8i"] = (0.146, 0.107),
        ["8ii"] = (0.146, 0.107),
        ["9"] = (0.069, 0.130),
        ["10i"] = (0.128, 0.101),
        ["10ii"] = (0.128, 0.101),
        ["10iii"] = (0.128, 0.101),
        ["10iv"] = (0.128, 0.101),
        ["10v"] = (0.128, 0.101),
        ["10vi"] = (0.128, 0.101),
        ["10vii"] = (0.128, 0.101),
        ["11"] = (0.121, 0.197),
        ["12"] = (0.121, 0.197),
        ["13"] = (0.121, 0.197),
        ["14"] = (0.091, 0.232),
        ["15"] = (0.123, 0.193),
        ["16i"] = (0.091, 0.232),
        ["16ii"] = (0.091, 0.232),
        ["16iii"] = (0.091, 0.232),
        ["17i"] = (0.149, 0.110),
        ["17ii"] = (0.149, 0.110),
        ["17iii"] = (0.149, 0.110),
        ["17iv"] = (0.149, 0.110),
        ["18b"] = (0.175, 0.200),
        ["18c"] = (0.200, 0.220)
    };

    /// <summary>The catastrophe events of FSI 4.3 7.30 (Method 2), each with its factor and the lines it
    /// applies to.</summary>
    public static IReadOnlyList<CatEvent> CatEvents { get; } =
    [
        new(1, "Storm", 1.75, NatCatLines(true)),
        new(2, "Flood", 1.13, NatCatLines(true)),
        new(3, "Earthquake", 1.20, NatCatLines(true)),
        new(4, "Hail", 0.30, NatCatLines(false)),
        new(5, "Major fires and explosions", 1.75, NatCatLines(true)),
        new(6, "Major marine, aviation and transit disaster", 1.00, new[] { "Marine — Property", "Aviation — Property", "Transport — Property" }),
        new(7, "Major professional indemnity liability disaster", 1.50, new[] { "Liability — Professional indemnity" }),
        new(8, "Major public liability disaster", 0.80, new[] { "Liability — Public" }),
        new(9, "Major employers liability disaster", 2.00, new[] { "Liability — Employers" }),
        new(10, "Major directors and officers liability disaster", 3.00, new[] { "Liability — Directors and officers" }),
        new(11, "Major product liability disaster", 0.60, new[] { "Liability — Product" }),
        new(12, "Major other liability disaster", 0.85, new[] { "Engineering — Liability", "Marine — Liability", "Aviation — Liability", "Transport — Liability", "Rail — Liability", "Liability — Fidelity", "Liability — Other" }),
        new(13, "Consumer credit, trade credit and guarantees", 1.39, new[] { "Consumer credit", "Trade credit", "Guarantees" }),
        new(14, "Miscellaneous", 0.40, new[] { "Miscellaneous — Warranty", "Miscellaneous — Pet insurance", "Miscellaneous — Other" }),
        new(15, "Non-proportional reinsurance (other)", 2.50, new[] { "Reinsurance — Non-proportional" }),
        new(16, "Other risk mitigation", 2.50, new[] { "Reinsurance — Other risk mitigation" }),
        new(17, "Major accident and health disaster", 0.85, new[] { "Accident and health" }),
        new(18, "Non-proportional reinsurance (accident and health)", 2.50, new[] { "Reinsurance — Non-proportional accident and health" })
    ];

    /// <summary>
    /// Builds a fresh list on every call, so each CatEvent owns its own line list.
    /// </summary>
    private static List<string> NatCatLines(bool engineeringAndRail)
    {
        // The six motor, property and agriculture lines shared by the natural-catastrophe events.
        var l = new List<string> { "Motor — Personal lines", "Motor — Commercial lines", "Property — Personal lines", "Property — Commercial lines", "Agriculture — Equipment", "Agriculture — Other" };
        // Engineering and rail are added for storm, flood, earthquake and fire but not for hail,
        // giving nine lines against seven.
        if (engineeringAndRail) l.AddRange(["Engineering — Other", "Rail — Property"]);
        // Proportional reinsurance comes last in both cases.
        l.Add("Reinsurance — Proportional");
        return l;
    }

    /// <summary>The grouped event's factor.</summary>
    public static CanadaFactor CatFactor(CanadaFactorBook b, CatEvent e) =>
        F(b, $"NonLife.Catastrophe.Event{e.Number}", e.Factor, $"{Fsi43} 7.30 (Method 2, event {e.Number}: {e.Name})");

    /// <summary>FSI 4.3 Attachment 6: the sub-line correlations that differ from the 0.25 default, set on
    /// both triangles.</summary>
    private static Dictionary<(string, string), double> BuildCorrelationEntries()
    {
        // Keys are ordered pairs. Set writes both orders, so CorrSlb finds a pair whichever way
        // round it is asked.
        var d = new Dictionary<(string, string), double>();
        // Pairs one code with a list of others. A pair written twice keeps the later value,
        // because the indexer overwrites.
        void Set(double rho, string a, string[] others)
        {
            foreach (var o in others)
            {
                d[(a, o)] = rho;
                d[(o, a)] = rho;
            }
        }
        // Any pair not set here falls back to 0.25 in CorrSlb.
        Set(0.75, "1b", ["1a"]);
        Set(0.75, "2b", ["2a"]);
        Set(0.75, "3ii", ["3i"]);
        Set(0.75, "3iii", ["3i", "3ii"]);
        Set(0.50, "4i", ["2a", "2b"]);
        Set(0.50, "4ii", ["2a", "2b"]);
        // 4ii appears twice: 0.5 against 2a and 2b, then 0.75 against 4i. The two sets of pairs do
        // not overlap.
        Set(0.75, "4ii", ["4i"]);
        Set(0.75, "5ii", ["5i"]);
        Set(0.75, "6ii", ["6i"]);
        Set(0.50, "7i", ["5i", "5ii", "6i", "6ii"]);
        Set(0.50, "7ii", ["5i", "5ii", "6i", "6ii"]);
        Set(0.75, "7ii", ["7i"]);
        Set(0.50, "8i", ["7i", "7ii"]);
        Set(0.50, "8ii", ["7i", "7ii"]);
        Set(0.75, "8ii", ["8i"]);
        Set(0.50, "9", ["1a", "1b"]);
        Set(0.50, "10iii", ["10i"]);
        Set(0.50, "10iv", ["10i"]);
        Set(0.50, "10v", ["9", "10i", "10iii"]);
        Set(0.50, "10vii", ["10i", "10ii", "10iii", "10iv", "10v", "10vi"]);
        Set(0.50, "11", ["9", "10v"]);
        Set(0.50, "12", ["9", "10v"]);
        Set(0.50, "13", ["9", "10v"]);
        Set(0.75, "12", ["11"]);
        Set(0.75, "13", ["11", "12"]);
        Set(0.75, "14", ["12", "13"]);
        Set(0.50, "15", ["10vi"]);
        // 16iii takes 0.5 with every listed code except itself and the 17i–17iv, 18b and 18c
        // codes, which stay at the 0.25 default. This call reads CorrelationCodes.
        Set(0.50, "16iii", CorrelationCodes.Where(x => x is not ("16iii" or "17iii" or "17i" or "18b" or "18c" or "17ii" or "17iv")).ToArray());
        Set(0.75, "17ii", ["17i"]);
        Set(0.50, "17iii", ["17i", "17ii"]);
        return d;
    }

    /// <summary>
    /// Static initializers run in textual order. This one reads CorrelationCodes through
    /// BuildCorrelationEntries, so it must stay below that field's declaration, or it meets a null
    /// list.
    /// </summary>
    private static readonly Dictionary<(string, string), double> CorrelationEntries = BuildCorrelationEntries();

    /// <summary>
    /// A raw table lookup that bypasses the book. The same code gives 1, a set pair gives its value
    /// and any other pair gives 0.25. For example, ("1a", "1b") gives 0.75 and ("1a", "3i") gives
    /// 0.25.
    /// </summary>
    public static double CorrSlb(string a, string c) =>
        a == c ? 1.0 : (CorrelationEntries.TryGetValue((a, c), out var v) ? v : 0.25);

    /// <summary>FSI 4.3 Attachment 6: the correlation of two lines by their sub-lines, 0.25 where the
    /// table is blank; 1 for the same sub-line.</summary>
    public static double LineCorrelation(CanadaFactorBook b, string a, string c)
    {
        // A null key means the same line or the same parameter row, and returns 1 without any
        // lookup.
        var key = CorrelationKey(a, c);
        if (key is null) return 1.0;
        var (x, y) = key.Value;
        var v = CorrSlb(x, y);
        // The key uses the ordered pair, so (a, c) and (c, a) read one entry, such as
        // NonLife.Correlation.1a.1b.
        return F(b, $"NonLife.Correlation.{x}.{y}", v, $"{Fsi43} Attachment 6 (CorrSlb, sub-lines {x} and {y})").Value;
    }

    /// <summary>The table key of a line pair; null when they are the same sub-line.</summary>
    public static (string, string)? CorrelationKey(string a, string c)
    {
        // Position in CorrelationCodes. A code missing from the list gets Count and sorts after
        // every known code.
        int IndexOf(string code)
        {
            for (var i = 0; i < CorrelationCodes.Count; i++) if (CorrelationCodes[i] == code) return i;
            return CorrelationCodes.Count;
        }
        // Comparing the raw line names first skips the catalog lookup for identical lines.
        if (a == c) return null;
        var x = ParameterCode(a);
        var y = ParameterCode(c);
        // Two different lines that map to the same parameter row also count as the same sub-line.
        if (x == y) return null;
        // Ordering by table position makes the pair key independent of argument order. Two unknown
        // codes tie at Count and keep the order (x, y).
        return IndexOf(x) <= IndexOf(y) ? (x, y) : (y, x);
    }

    /// <summary>The premium and reserve σ of a line (FSI 4.3 Attachment 4); a sub-line without its own
    /// row takes the 16iii row.</summary>
    public static (double Premium, double Reserve) LineSigma(CanadaFactorBook b, string line)
    {
        var code = ParameterCode(line);
        // A code missing from SubLineSigma falls back to the 16iii row (0.091, 0.232).
        var (prem, res) = SubLineSigma.TryGetValue(code, out var s) ? s : SubLineSigma["16iii"];
        // The book keys use SigmaKey, so proportional reinsurance is keyed 18a whatever its
        // catalog code.
        var key = SigmaKey(line);
        // Only the proportional line cites ProportionalReading, whose "Model assumption" text
        // makes it flagged.
        var citation = line == "Reinsurance — Proportional"
            ? $"{Fsi43} Attachment 4 (18a/18d, proportional reinsurance: as per the corresponding sub-line) — {ProportionalReading}"
            : $"{Fsi43} Attachment 4 (sub-line {SamItemCatalog.LineCode(line)}, {line})";
        // Premium σ and reserve σ are separate keys, for example NonLife.Sigma.Premium.1a and
        // NonLife.Sigma.Reserve.1a.
        return (F(b, "NonLife.Sigma.Premium." + key, prem, citation).Value,
            F(b, "NonLife.Sigma.Reserve." + key, res, citation).Value);
    }

    /// <summary>The σ key of a line: the proportional reinsurance line is keyed 18a.</summary>
    public static string SigmaKey(string line) =>
        line == "Reinsurance — Proportional" ? "18a" : ParameterCode(line);

    /// <summary>The parameter table's row of a line: the combined codes 18b/18e and 18c/18f are read as
    /// 18b and 18c.</summary>
    public static string ParameterCode(string line)
    {
        var code = SamItemCatalog.LineCode(line);
        // Any code other than the two combined ones passes through unchanged.
        return code switch { "18b/18e" => "18b", "18c/18f" => "18c", _ => code };
    }

    /// <summary>
    /// Lower bounds of the four AuM bands. Index i pairs with column i of AumRates.
    /// </summary>
    private static readonly double[] AumBands = [0, 25e9, 50e9, 100e9];

    // FSI 4.4 6.1: the rates by AuM band (up to R25bn | R25–50bn | R50–100bn | above R100bn), by category.
    private static readonly double[][] AumRates =
    [
        [0.0025, 0.0015, 0.00075, 0.00025],
        [0.0035, 0.0025, 0.00175, 0.00125],
        [0.0045, 0.0035, 0.00275, 0.00225]
    ];

    public const string Type1FormulaCitation = "FSI 4.1 9.18–9.19 (u(j,k) and v(j) with γ = 0.25; the LGD-weighted probability of default of a corporate group)";
    /// <summary>
    /// Contains "Model assumption", so the citation LineSigma builds for proportional reinsurance
    /// is flagged.
    /// </summary>
    public const string ProportionalReading = "Model assumption: the generic proportional reinsurance line is read as commercial property (2b); inwards proportional reinsurance takes the parameters of the direct sub-line it reinsures (FSI 4.3 Attachment 4, 18a and 18d) — enter it under that sub-line";

    public static CanadaFactor OpPremiumLife(CanadaFactorBook b) => F(b, "Operational.Premium.Life", 0.04, "FSI 4.4 5.2 (4% of the life earned premiums)");
    public static CanadaFactor OpPremiumNonLife(CanadaFactorBook b) => F(b, "Operational.Premium.NonLife", 0.03, "FSI 4.4 5.2 (3% of the non-life earned premiums)");
    /// <summary>
    /// A ratio, not a rate: per its citation, only premium growth above 1.2 times the prior year's
    /// earned premiums is charged.
    /// </summary>
    public static CanadaFactor OpGrowth(CanadaFactorBook b) => F(b, "Operational.Premium.Growth", 1.2, "FSI 4.4 5.2 (growth above 1.2 × the prior earned premiums)");
    public static CanadaFactor OpProvisionsLife(CanadaFactorBook b) => F(b, "Operational.Provisions.Life", 0.0045, "FSI 4.4 5.5 (0.45% of the life technical provisions)");
    public static CanadaFactor OpProvisionsNonLife(CanadaFactorBook b) => F(b, "Operational.Provisions.NonLife", 0.03, "FSI 4.4 5.5 (3% of the non-life technical provisions)");
    public static CanadaFactor OpCap(CanadaFactorBook b) => F(b, "Operational.Cap", 0.30, "FSI 4.4 4.5 (at most 30% of the BSCR)");
    public static CanadaFactor OpInvestmentExpense(CanadaFactorBook b) => F(b, "Operational.Investment.Expense", 0.25, $"{Fsi44} 6.1 (25% of the annual expenses of investment business)");

    /// <summary>FSI 4.4 6.1: the banded charge on the assets under management of a category (1–3);
    /// zero for another category or no assets.</summary>
    public static double OpAum(CanadaFactorBook b, int category, double aum, double rand)
    {
        // Categories outside 1–3, and assets that are zero, negative or NaN, give no charge.
        if (category is < 1 or > 3 || !(aum > 0)) return 0;
        // The assets are divided by rand before banding, and the cost is multiplied back by rand
        // at the end, so the bands are compared against aum ÷ rand. The 1e-12 floor keeps a zero
        // rand from causing a division by zero.
        var r = aum / Math.Max(1e-12, rand);
        var cost = 0.0;
        for (var i = 0; i < AumBands.Length; i++)
        {
            var lo = AumBands[i];
            // The last band has no upper bound.
            var hi = i + 1 < AumBands.Length ? AumBands[i + 1] : double.PositiveInfinity;
            // Stops at the first band the assets do not reach, so higher bands are never looked
            // up.
            if (r <= lo) break;
            // One key per category and band, such as Operational.Aum.Category2.Band3.
            var rate = F(b, $"Operational.Aum.Category{category}.Band{i + 1}", AumRates[category - 1][i],
                $"{Fsi44} 6.1 (category {category}, assets under management {(i + 1 < AumBands.Length ? $"R{lo / 1e9:0}–{hi / 1e9:0} bn" : "above R100 bn")})").Value;
            // Marginal banding: each band charges only the slice inside it. With rand 1, category
            // 1 and 30 bn, the charge is 0.0025 × 25 bn + 0.0015 × 5 bn = 62.5 m + 7.5 m = 70 m.
            cost += rate * (Math.Min(r, hi) - lo);
        }
        return cost * rand;
    }

    /// <summary>FSI 3 5: MCR between 25% and 45% of the SCR.</summary>
    public static CanadaFactor McrFloor(CanadaFactorBook b) => F(b, "Mcr.Floor", 0.25, "FSI 3 5 (at least 25% of the SCR)");
    public static CanadaFactor McrCap(CanadaFactorBook b) => F(b, "Mcr.Cap", 0.45, "FSI 3 5 (at most 45% of the SCR)");
    /// <summary>
    /// A composite reinsurer reads a separate key at R30 million; every other case reads R15
    /// million.
    /// </summary>
    public static CanadaFactor AbsoluteMinimumRand(CanadaFactorBook b, bool composite) =>
        composite ? F(b, "Mcr.Absolute.CompositeReinsurer", 30_000_000, "FSI 3 9 (R30 million for a composite reinsurer)")
                  : F(b, "Mcr.Absolute", 15_000_000, "FSI 3 5 (R15 million)");
    public static CanadaFactor AbsoluteMinimumExpenseShare(CanadaFactorBook b) => F(b, "Mcr.Absolute.ExpenseShare", 0.25, "FSI 3 5 (25% of the annual operating expenses)");

    public static CanadaFactor CatastropheCorrelation(CanadaFactorBook b) =>
        F(b, "Life.Catastrophe.Correlation.Mortality.Morbidity", 0.25, "FSI 4.2 10.4 (mortality and morbidity catastrophe)");

    /// <summary>
    /// Stored as a number of months, with a first-run value of 3.
    /// </summary>
    public static CanadaFactor CatastropheMonths(CanadaFactorBook b) =>
        F(b, "Life.Catastrophe.Months", 3, "FSI 4.2 10.5–10.6 (the shock rate each month for three months)");

    /// <summary>FSI 4.2 10.5: the mortality catastrophe shock, 4 × [min{max{0.2 × M + 0.105; 0.125}; 0.3}].</summary>
    public static double MortalityCatastropheRate(CanadaFactorBook b, double monthlyRatePerMille)
    {
        // Every constant of the formula is its own book entry, and all of them share one citation.
        var multiplier = F(b, "Life.Catastrophe.Mortality.Multiplier", 4.0, $"{Fsi42} 10.5 (mortality catastrophe shock rate)").Value;
        var slope = F(b, "Life.Catastrophe.Mortality.Slope", 0.2, $"{Fsi42} 10.5 (mortality catastrophe shock rate)").Value;
        var intercept = F(b, "Life.Catastrophe.Mortality.Intercept", 0.105, $"{Fsi42} 10.5 (mortality catastrophe shock rate)").Value;
        var floor = F(b, "Life.Catastrophe.Mortality.Floor", 0.125, $"{Fsi42} 10.5 (mortality catastrophe shock rate)").Value;
        var cap = F(b, "Life.Catastrophe.Mortality.Cap", 0.3, $"{Fsi42} 10.5 (mortality catastrophe shock rate)").Value;
        // M is floored at 0, then 0.2M + 0.105 is held between 0.125 and 0.3, multiplied by 4 and
        // turned from per mille into a rate. M = 1 gives min(0.305, 0.3) = 0.3, then 1.2, then
        // 0.0012. M = 0.05 gives 0.115, raised to 0.125, then 0.0005. The cap binds from M =
        // 0.975.
        return multiplier * Math.Min(Math.Max(slope * Math.Max(0, monthlyRatePerMille) + intercept, floor), cap) / 1000.0;
    }

    /// <summary>FSI 4.2 10.6: the morbidity catastrophe shock, 4 × 0.7 × per-mille.</summary>
    public static double MorbidityCatastropheRate(CanadaFactorBook b, double monthlyRatePerMille) =>
        F(b, "Life.Catastrophe.Morbidity.Multiplier", 4.0, $"{Fsi42} 10.6 (morbidity catastrophe shock rate)").Value
        * CatastropheMorbidityShare(b).Value * Math.Max(0, monthlyRatePerMille) / 1000.0;

    /// <summary>
    /// Read by MorbidityCatastropheRate. With M = 2 per mille the rate is 4 × 0.7 × 2 / 1000 =
    /// 0.0056, and a negative M gives 0.
    /// </summary>
    public static CanadaFactor CatastropheMorbidityShare(CanadaFactorBook b) =>
        F(b, "Life.Catastrophe.Morbidity.Share", 0.7, $"{Fsi42} 10.6 (4 × 70% × the monthly morbidity rate per mille)");

    // The simplified calculations of FSI 4.2 Attachments 1–3 and 7.
    public static CanadaFactor SimplifiedMortality(CanadaFactorBook b) => F(b, "Life.Simplified.Mortality", 0.15, $"{Fsi42} Attachment 1 (0.15 × CAR × q × n × 1.1^((n − 1) ÷ 2))");
    public static CanadaFactor SimplifiedLongevity(CanadaFactorBook b) => F(b, "Life.Simplified.Longevity", 0.25, $"{Fsi42} Attachment 2 (0.25 × BE × q × n × 1.1^((n − 1) ÷ 2))");
    public static CanadaFactor SimplifiedDisability(CanadaFactorBook b) => F(b, "Life.Simplified.Disability", 0.25, $"{Fsi42} Attachment 3 (0.25 × CAR × q × n × 1.1^((n − 1) ÷ 2))");
    /// <summary>
    /// Unlike the three factors above it, retrenchment's citation has no growth term.
    /// </summary>
    public static CanadaFactor SimplifiedRetrenchment(CanadaFactorBook b) => F(b, "Life.Simplified.Retrenchment", 0.50, $"{Fsi42} Attachment 7 (0.5 × CAR × q × n)");
    /// <summary>
    /// The 1.1 base of the 1.1^((n − 1) ÷ 2) term cited by the mortality, longevity and disability
    /// factors. For n = 5 that term is 1.1² = 1.21.
    /// </summary>
    public static CanadaFactor SimplifiedGrowth(CanadaFactorBook b) => F(b, "Life.Simplified.Growth", 1.1, $"{Fsi42} Attachments 1–3 (1.1^((n − 1) ÷ 2))");

    /// <summary>FSI 4.3 5.3: the multiplier of the premium and reserve risk.</summary>
    public static CanadaFactor NonLifeMultiplier(CanadaFactorBook b) => F(b, "NonLife.PremiumReserve.Multiplier", 3.0, $"{Fsi43} 5.3 (NL_pr = 3 × σ × V)");
    /// <summary>
    /// α correlates premium risk and reserve risk within one line.
    /// </summary>
    public static CanadaFactor PremiumReserveCorrelation(CanadaFactorBook b) => F(b, "NonLife.PremiumReserve.Alpha", 0.50, $"{Fsi43} 5.22 (premium and reserve risk within a line, α = 0.5)");
    /// <summary>
    /// Per its citation, the volume is scaled by 0.75 + 0.25 × DIV. For example, DIV = 0.6 gives
    /// 0.9.
    /// </summary>
    public static CanadaFactor DiversificationBase(CanadaFactorBook b) => F(b, "NonLife.Diversification.Base", 0.75, $"{Fsi43} 5.19 ((V_prem + V_res) × (0.75 + 0.25 × DIV))");
    // 4.8: 0.25 with the natural catastrophe modules, 0 with lapse.
    public static CanadaFactor CatastrophePremiumReserveCorrelation(CanadaFactorBook b) => F(b, "NonLife.Correlation.PremiumReserve.Catastrophe", 0.25, $"{Fsi43} 4.8 (CorrNL)");
    /// <summary>
    /// The two lapse pairs are separate keys, so either can be overridden alone.
    /// </summary>
    public static CanadaFactor LapsePremiumReserveCorrelation(CanadaFactorBook b) => F(b, "NonLife.Correlation.PremiumReserve.Lapse", 0.00, $"{Fsi43} 4.8 (CorrNL)");
    public static CanadaFactor LapseCatastropheCorrelation(CanadaFactorBook b) => F(b, "NonLife.Correlation.Lapse.Catastrophe", 0.00, $"{Fsi43} 4.8 (CorrNL)");

    /// <summary>The MCR class of a line, by the leading digits of its line code (FSI 3 8).</summary>
    public static string McrClass(string line)
    {
        var code = SamItemCatalog.LineCode(line);
        // Takes only the leading digits: 10iii becomes 10 and 18b becomes 18. An empty code, or
        // one that starts with a letter, yields an empty root.
        var root = new string(code.TakeWhile(char.IsDigit).ToArray());
        // Codes 14 to 17, and any root not matched, fall to the last class.
        return root switch
        {
            "1" => "Motor",
            "2" => "Property",
            "3" => "Agriculture",
            "4" => "Engineering",
            "5" or "6" or "7" or "8" => "Marine, aviation, transport and rail",
            "9" => "Legal expense",
            "10" => "Liability",
            "11" or "12" or "13" => "Consumer credit, trade credit and guarantees",
            "18" => "Reinsurance",
            _ => "Accident and health, travel, miscellaneous and terrorism"
        };
    }

    /// <summary>The class minimum capital requirements per FSI 3 8 — on the class factors:
    /// (α on the net technical provisions, β on the net earned premiums) per mcrClass.</summary>
    public static (double Alpha, double Beta) McrNonLife(CanadaFactorBook b, string mcrClass)
    {
        // An unknown class name takes (0.20, 0.17), the same pair as Legal expense and the last
        // class.
        var (a, be) = mcrClass switch
        {
            "Motor" => (0.13, 0.11),
            "Property" => (0.14, 0.13),
            "Agriculture" => (0.20, 0.17),
            "Engineering" => (0.14, 0.13),
            "Marine, aviation, transport and rail" => (0.18, 0.22),
            "Legal expense" => (0.20, 0.17),
            "Liability" => (0.14, 0.20),
            "Consumer credit, trade credit and guarantees" => (0.25, 0.28),
            "Reinsurance" => (0.26, 0.21),
            _ => (0.20, 0.17)
        };
        // The key segment drops spaces and punctuation, so "Marine, aviation, transport and rail"
        // becomes Marineaviationtransportandrail.
        var key = new string(mcrClass.Where(char.IsLetterOrDigit).ToArray());
        var cite = $"{Fsi3} 8 ({mcrClass})";
        // α and β are separate keys, for example Mcr.NonLife.Motor.TechnicalProvisions and
        // Mcr.NonLife.Motor.Premiums.
        return (F(b, "Mcr.NonLife." + key + ".TechnicalProvisions", a, cite + ", α on the net technical provisions").Value,
                F(b, "Mcr.NonLife." + key + ".Premiums", be, cite + ", β on the net earned premiums of the last 12 months").Value);
    }

    /// <summary>FSI 2.2 14.14: the 6% cost-of-capital rate.</summary>
    public static CanadaFactor CostOfCapital(CanadaFactorBook b) =>
        F(b, "TechnicalProvisions.CostOfCapital", 0.06, $"{Fsi22} 14.14 (cost-of-capital rate 6%)");

    /// <summary>FSI 2.3 9.2 / 9.3: the tier limits of the eligible own funds against the SCR and the MCR,
    /// and FSI 2.3 8: the deduction of intangible assets.</summary>
    public static CanadaFactor Tier1MinimumScr(CanadaFactorBook b) => F(b, "OwnFunds.Scr.Tier1Minimum", 0.50, $"{Fsi23} 9.2 (at least 50% of the SCR met by Tier 1)");
    public static CanadaFactor Tier3MaximumScr(CanadaFactorBook b) => F(b, "OwnFunds.Scr.Tier3Maximum", 0.15, $"{Fsi23} 9.2 (Tier 3 at most 15% of the SCR)");
    /// <summary>
    /// Tier 2 and Tier 3 together share a 50% limit, on top of Tier 3's own 15% limit.
    /// </summary>
    public static CanadaFactor Tier2Tier3MaximumScr(CanadaFactorBook b) => F(b, "OwnFunds.Scr.Tier2Tier3Maximum", 0.50, $"{Fsi23} 9.2 (Tier 2 and Tier 3 together at most 50% of the SCR)");
    public static CanadaFactor Tier1RestrictedMaximum(CanadaFactorBook b) => F(b, "OwnFunds.Tier1RestrictedMaximum", 0.20, $"{Fsi23} 9.2 (other paid-in capital instruments at most 20% of Tier 1)");
    public static CanadaFactor Tier1MinimumMcr(CanadaFactorBook b) => F(b, "OwnFunds.Mcr.Tier1Minimum", 0.80, $"{Fsi23} 9.3 (at least 80% of the MCR met by Tier 1; Tier 3 not eligible)");
    /// <summary>
    /// Share of intangible assets deducted from own funds, with a first-run value of 80%.
    /// </summary>
    public static CanadaFactor IntangibleDeduction(CanadaFactorBook b) => F(b, "OwnFunds.IntangibleDeduction", 0.80, $"{Fsi23} 8 (80% of intangible assets deducted)");

    /// <summary>Model assumption — the South African corporate income tax rate (27% for years of
    /// assessment ending on or after 31 March 2023) for Adj_DT of FSI 4 Attachment 5.</summary>
    public static CanadaFactor TaxRate(CanadaFactorBook b) =>
        F(b, "DeferredTax.Rate", 0.27, $"Model assumption — the South African corporate income tax rate (27% for years of assessment ending on or after 31 March 2023) for Adj_DT of {Fsi4} Attachment 5; {Assumption}");

    /// <summary>FSI 3 7: the factors of the life MCR linear function.</summary>
    public static CanadaFactor McrLifeParticipating(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C11", 0.062, $"{Fsi3} 7 (C.1.1: the minimum (guaranteed) best estimate of business with discretionary participation)");
    /// <summary>
    /// The only negative first-run factor: C.1.2 applies −6.7% to the future discretionary
    /// benefits.
    /// </summary>
    public static CanadaFactor McrLifeFdb(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C12", -0.067, $"{Fsi3} 7 (C.1.2: the future discretionary benefits, the best estimate less C.1.1)");
    public static CanadaFactor McrLifeLinked(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C21", 0.005, $"{Fsi3} 7 (C.2.1: linked and market-related business without guarantees)");
    public static CanadaFactor McrLifeGuaranteed(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C22", 0.018, $"{Fsi3} 7 (C.2.2: business with investment guarantees)");
    public static CanadaFactor McrLifeOther(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C3", 0.029, $"{Fsi3} 7 (C.3: other life business without profit participation)");
    public static CanadaFactor McrLifeCapitalAtRisk(CanadaFactorBook b) =>
        F(b, "Mcr.Life.C4", 0.001, $"{Fsi3} 7 (C.4: capital at risk)");
    /// <summary>
    /// WPfloor is 2% of C.1.1, so a C.1.1 best estimate of 1 000 gives a floor of 20.
    /// </summary>
    public static CanadaFactor McrWithProfitsFloor(CanadaFactorBook b) =>
        F(b, "Mcr.Life.WpFloor", 0.02, $"{Fsi3} 7 (WPfloor = 2% of C.1.1)");
}
