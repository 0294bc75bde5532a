using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

/// <summary>
/// The fixed factors of MAS Notice 133 and the Insurance (Valuation and Capital) Regulations 2004
/// for the SGRBC model: the market and life correlation matrices, the interest rate shocks, the
/// credit spread tables, the equity factors and the CCA, the MaPRI adjustments, the counterparty
/// factors, the life and general insurance factors, the operational risk factors, the illiquidity
/// premium, the curve parameters, and the financial resources and concentration limits.
/// Each value is read through the factor book under its key, with its default and its citation.
/// </summary>
public static class SgRbcFactors
{
    // The flag for a citation that is a model assumption.
    public const string FlagAssumption = "model assumption";
    // Shared by every factor in the book.
    public const string Guideline = "SGRBC";
    public const string Notice = "MAS Notice 133";
    public const string Regulations = "Insurance (Valuation and Capital) Regulations 2004";
    // The citation marker for the readings of the Notice the model commits to, and the
    // SGRBC tab's override notice.
    public const string Assumption = "Model assumption — a reading of the Notice or a choice it leaves to the insurer; override on the SGRBC tab";

    // The five market risk categories of Notice 133 4.3.1.3, in Table 4C's order.
    public const string RiskEquity = "Equity";
    public const string RiskInterest = "Interest rate";
    public const string RiskSpread = "Credit spread";
    public const string RiskProperty = "Property";
    public const string RiskCurrency = "Foreign currency";
    public static readonly IReadOnlyList<string> MarketRisks = new List<string>
        { "Equity", "InterestRate", "CreditSpread", "Property", "Currency" };

    // The equity segments of Table 4D-I and Table 4D-II.
    public const string SegmentA = "A";
    public const string SegmentB = "B";
    public const string SegmentAPrime = "A′";
    public const string SegmentBPrime = "B′";

    // The indices of the CCA in Table 4D-IV.
    public const string IndexSti = "STI";
    public const string IndexMxwo = "MXWO";
    public const string IndexMxef = "MXEF";

    // The flag for a citation: a model assumption, or none.
    public static string FlagKind(string citation) =>
        (citation ?? string.Empty).Contains("Model assumption", StringComparison.OrdinalIgnoreCase)
            ? FlagAssumption
            : string.Empty;

    /// <summary>
    /// The book returns a factor for the key. The value passed here is only the default it is given
    /// along with the citation, so callers read .Value rather than relying on this number.
    /// </summary>
    private static CanadaFactor F(CanadaFactorBook b, string key, double value, string citation) =>
        b.Get(key, value, citation);

    // Notice 133 2.2.1(b): the MCR is 50% of the PCR.
    public static CanadaFactor MinimumCapitalShare(CanadaFactorBook b) =>
        F(b, "Capital.Mcr.ShareOfPcr", 0.5, Notice + " 2.2.1(b) (MCR is 50% of the PCR)");

    // Notice 133 2.1.2 and the Regulations reg. 4(3): the minimum financial resources of $5 million.
    public static CanadaFactor MinimumFinancialResourcesSgd(CanadaFactorBook b) =>
        F(b, "Capital.Minimum.Sgd", 5000000.0, Notice + " 2.1.2; " + Regulations + " reg. 4(3) ($5 million)");

    // Notice 133 5.7: the minimum CET1 and Tier 1 ratios.
    public static CanadaFactor Cet1RatioMinimum(CanadaFactorBook b) =>
        F(b, "Capital.Cet1Ratio.Minimum", 0.6, Notice + " 5.7(a)");
    public static CanadaFactor Tier1RatioMinimum(CanadaFactorBook b) =>
        F(b, "Capital.Tier1Ratio.Minimum", 0.8, Notice + " 5.7(b)");

    // Notice 133 4.3.1.1: the correlation between the market and default requirements.
    public static CanadaFactor MarketDefaultCorrelation(CanadaFactorBook b) =>
        F(b, "C2.Correlation.Market.Default", 0.5, Notice + " 4.3.1.1 (Corr m,d)");

    // Notice 133 4.3.1.4, Table 4C-I (upwards interest rate scenario) and Table 4C-II
    // (downwards interest rate scenario): the correlations between the market risk categories.
    // The diagonal is 1.
    public static double[,] MarketCorrelation(CanadaFactorBook b, bool up)
    {
        string citation = up
            ? "MAS Notice 133 4.3.1.4(a), Table 4C-I (upward interest rate scenario)"
            : "MAS Notice 133 4.3.1.4(b), Table 4C-II (downward interest rate scenario)";
        // Only the entries above the diagonal are read from the book under their own keys and
        // mirrored below, so the matrix stays symmetric and the diagonal cannot be overridden. Row
        // and column order follows MarketRisks, and the keys take their names from that list, not
        // from the Risk constants.
        double[,] central = up
            ? new double[,]
            {
                { 1, 0.1, 0.8, 0.8, 0.1 }, { 0.1, 1, 0.1, 0.1, 0.1 }, { 0.8, 0.1, 1, 0.5, 0.1 },
                { 0.8, 0.1, 0.5, 1, 0.1 }, { 0.1, 0.1, 0.1, 0.1, 1 }
            }
            : new double[,]
            {
                { 1, 0.5, 0.8, 0.8, 0.1 }, { 0.5, 1, 0.5, 0.25, 0.1 }, { 0.8, 0.5, 1, 0.5, 0.1 },
                { 0.8, 0.25, 0.5, 1, 0.1 }, { 0.1, 0.1, 0.1, 0.1, 1 }
            };
        string direction = up ? "Up" : "Down";
        // Each call reads ten entries from the book, so overrides take effect on the next call.
        var r = new double[5, 5];
        for (int i = 0; i < 5; i++)
        {
            r[i, i] = 1;
            for (int j = i + 1; j < 5; j++)
            {
                // The pair order in the key is fixed by i < j, so one override covers both the (i,
                // j) and the (j, i) entry; "Equity.InterestRate" exists as a key but
                // "InterestRate.Equity" does not.
                double value = F(b, $"Market.Correlation.{direction}.{MarketRisks[i]}.{MarketRisks[j]}",
                    central[i, j], citation).Value;
                r[i, j] = value;
                r[j, i] = value;
            }
        }
        return r;
    }

    // Notice 133 4.3.1.5: square root of the matrix aggregation.
    public static double Aggregate(IReadOnlyList<double> amounts, double[,] correlation)
    {
        // Negative amounts are floored at zero before weighting, and the sum is floored before the
        // root, so a negative correlation can never produce NaN. The matrix must be at least
        // amounts.Count square. For amounts 3 and 4 with a correlation of 0.5: 9 + 16 + 2 × 0.5 ×
        // 12 = 37, and the root is about 6.08.
        double sum = 0;
        for (int i = 0; i < amounts.Count; i++)
            for (int j = 0; j < amounts.Count; j++)
                sum += correlation[i, j] * Math.Max(0, amounts[i]) * Math.Max(0, amounts[j]);
        return Math.Sqrt(Math.Max(0, sum));
    }

    // The square root of the sum of the two squared amounts and twice their product times the
    // pair's correlation — the pairwise formula the Notice gives for the equity segments.
    public static double Pair(double a, double b, double rho)
    {
        // Both amounts are floored at zero, so a negative segment adds nothing. For a = 3, b = 4
        // and rho = 0.9: 9 + 16 + 21.6 = 46.6, and the root is about 6.83.
        a = Math.Max(0, a);
        b = Math.Max(0, b);
        return Math.Sqrt(Math.Max(0, a * a + b * b + 2 * rho * a * b));
    }

    // The time factor for a remaining term under a year: the square root of the whole weeks
    // remaining (at least one) over 52; a year or more, or a term that is not finite, is 1.
    public static double TimeDiscountFactor(double remainingYears)
    {
        if (!double.IsFinite(remainingYears) || remainingYears >= 1) return 1;
        // The 1e-9 stops a term that is an exact number of weeks, such as 0.5 × 52 = 26, from
        // rounding up to 27 through floating-point noise. A zero or negative term still counts as
        // one week. For 0.1 years: 5.2 weeks rounds up to 6, giving √(6/52) ≈ 0.34.
        double weeks = Math.Max(1, Math.Ceiling(Math.Max(0, remainingYears) * 52 - 1e-9));
        return Math.Min(1, Math.Sqrt(weeks / 52));
    }

    // Notice 133 4.3.2.1(a), Table 4D-I and Table 4D-II: the equity shock by segment.
    public static CanadaFactor EquitySegmentA(CanadaFactorBook b) =>
        F(b, "Market.Equity.SegmentA", 0.35, Notice + " 4.3.2.1(a), Table 4D-I (equities listed in developed markets)");
    public static CanadaFactor EquitySegmentB(CanadaFactorBook b) =>
        F(b, "Market.Equity.SegmentB", 0.5, Notice + " 4.3.2.1(a), Table 4D-I (other equities)");
    public static CanadaFactor EquitySegmentAPrime(CanadaFactorBook b) =>
        F(b, "Market.Equity.InfrastructureDeveloped", 0.35, Notice + " 4.3.2.1(a), Table 4D-II (qualifying infrastructure, developed markets)");
    public static CanadaFactor EquitySegmentBPrime(CanadaFactorBook b) =>
        F(b, "Market.Equity.InfrastructureOther", 0.4, Notice + " 4.3.2.1(a), Table 4D-II (qualifying infrastructure, non-developed markets)");

    // Notice 133 4.3.2.1(a)(iii): the correlations between a segment and its infrastructure segment.
    public static CanadaFactor EquityCorrelationA(CanadaFactorBook b) =>
        F(b, "Market.Equity.Correlation.A.APrime", 0.9, Notice + " 4.3.2.1(a)(iii)");
    public static CanadaFactor EquityCorrelationB(CanadaFactorBook b) =>
        F(b, "Market.Equity.Correlation.B.BPrime", 0.75, Notice + " 4.3.2.1(a)(iii)");

    // Notice 133 Appendix 4B paragraph 5: a collective investment scheme without look-through.
    public static CanadaFactor CisWithoutLookThrough(CanadaFactorBook b) =>
        F(b, "Market.Cis.WithoutLookThrough", 0.5,
            Notice + " Appendix 4B paragraph 5 (50% of the market value; in the equity investment risk requirement as segment B without the CCA — " + Assumption + ")");

    // The equity requirement: segment A with A′, plus segment B with B′.
    public static double EquityRequirement(double a, double aPrime, double b, double bPrime, double rhoA, double rhoB) =>
        Pair(a, aPrime, rhoA) + Pair(b, bPrime, rhoB);

    // Notice 133 4.3.2.1(g), Table 4D-IV: the counter-cyclical adjustment by the index's
    // year-on-year return — an increase at or above the upper threshold, a decrease at or below
    // the lower threshold, a larger decrease at or below the lowest; none without a return.
    public static double Cca(CanadaFactorBook b, string index, double? yoyReturn)
    {
        // A missing or non-finite return gives no adjustment, and no factor is read from the book.
        if (yoyReturn is not double r || !double.IsFinite(r)) return 0;
        (double upper, double lower, double lowest) = index switch
        {
            IndexSti => (0.38, -0.16, -0.21),
            IndexMxwo => (0.32, -0.09, -0.14),
            _ => (0.46, -0.15, -0.20)
        };
        string citation = Notice + " 4.3.2.1(g), Table 4D-IV (" + index + ")";
        double upperThreshold = F(b, "Market.Equity.Cca." + index + ".UpperThreshold", upper, citation).Value;
        double lowerThreshold = F(b, "Market.Equity.Cca." + index + ".LowerThreshold", lower, citation).Value;
        double lowestThreshold = F(b, "Market.Equity.Cca." + index + ".LowestThreshold", lowest, citation).Value;
        // The lowest threshold must be tested before the lower one. Every return at or below the
        // lowest threshold is also at or below the lower one, so reversing the tests would give a
        // deep fall only the smaller decrease.
        if (r >= upperThreshold)
            return F(b, "Market.Equity.Cca.Increase", 0.05, Notice + " Table 4D-IV").Value;
        if (r <= lowestThreshold)
            return -F(b, "Market.Equity.Cca.LargeDecrease", 0.1, Notice + " Table 4D-IV").Value;
        if (r <= lowerThreshold)
            return -F(b, "Market.Equity.Cca.Decrease", 0.05, Notice + " Table 4D-IV").Value;
        return 0;
    }

    // Notice 133 4.3.3.2(a), Table 4E: the interest rate shock factors by term. Over 20 years
    // takes the 20-year factor; three months and below the three-month factor.
    private static readonly double[] ShockTerms = { .25, .5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 };
    private static readonly double[] ShockUp = { 1, 1, 1, 1, .95, .95, .9, .85, .8, .8, .75, .7, .65, .6, .6, .55, .5, .45, .4, .35, .3, .25 };
    private static readonly double[] ShockDown = { .75, .7, .7, .7, .65, .65, .6, .55, .5, .5, .45, .4, .4, .35, .35, .3, .3, .3, .3, .25, .25, .25 };

    /// <summary>
    /// Whole-year terms format as "1Y" through "20Y". Only the two sub-year points have their own
    /// names.
    /// </summary>
    private static string TermKey(double t) => t == .25 ? "3M" : t == .5 ? "6M" : $"{t:0}Y";

    public static double InterestShock(CanadaFactorBook b, double term, bool up)
    {
        // The factors stay put between the Table 4E points — 4.3.3.2(a) adopts the closest term,
        // and the level outside the table ends — so 1½ years takes the single-year factor, not a
        // line between the two points either side.
        int nearest = ClosestTerm(term);
        double[] table = up ? ShockUp : ShockDown;
        return F(b, "Market.InterestRate." + (up ? "Up" : "Down") + "." + TermKey(ShockTerms[nearest]),
            table[nearest], "MAS Notice 133 4.3.3.2(a), Table 4E (closest term)").Value;
    }

    // Notice 133 4.3.3.2(a): the closest term in Table 4E, with no interpolation; on a tie the
    // shorter term. Terms at or beyond the ends of the table — three months and below, and
    // 20 years and over — take the end terms.
    private static int ClosestTerm(double term)
    {
        // A NaN term also lands here, on the three-month point.
        if (!double.IsFinite(term) || term <= ShockTerms[0]) return 0;
        if (term >= ShockTerms[^1]) return ShockTerms.Length - 1;
        int nearest = 0;
        for (int k = 1; k < ShockTerms.Length; k++)
            if (Math.Abs(ShockTerms[k] - term) < Math.Abs(ShockTerms[nearest] - term) - 1e-12) nearest = k;
        return nearest;
    }

    // Notice 133 4.3.3.2(b)(i)C: "not more than 200 basis points or 2%" — each absolute adjustment
    // capped at 200 basis points.
    public static CanadaFactor InterestMaximumShift(CanadaFactorBook b) =>
        F(b, "Market.InterestRate.MaximumShift", 0.02, Notice + " 4.3.3.2(b)(i)C (each absolute adjustment at most 200 bp)");

    // The stressed rate: the base rate moved up or down by the Table 4E factor times the rate,
    // the adjustment at most the maximum shift. A rate that is not positive or not finite is
    // returned as it is.
    public static double StressedRate(CanadaFactorBook b, double rate, double term, bool up)
    {
        // The cap applies to the size of the shift, not to the stressed rate. For 3% at 5 years
        // upward: 3% × 0.9 = 2.7% is capped at 2%, giving 5%. For 1%: the shift is 0.9%, giving
        // 1.9%.
        if (!double.IsFinite(rate) || rate <= 0) return rate;
        double cap = InterestMaximumShift(b).Value;
        double shift = Math.Min(cap, rate * InterestShock(b, term, up));
        return up ? rate + shift : rate - shift;
    }

    // Notice 133 4.3.3.3: the term periods of the credit spread risk tables.
    public static readonly IReadOnlyList<string> TermBuckets = new List<string>
        { "Up to 5 years", "5–10 years", "Over 10 years" };
    private static readonly string[] TermBucketKeys = { "0To5Y", "5To10Y", "Over10Y" };
    public static int TermBucket(double years)
    {
        // Each boundary belongs to the shorter period: exactly 5 years is bucket 0 and exactly 10
        // is bucket 1. A non-finite term falls in bucket 0.
        if (!double.IsFinite(years) || years <= 5) return 0;
        return years <= 10 ? 1 : 2;
    }

    // Notice 133 4.3.3.3(a), Table 4F-II: the spread, in basis points converted to a fraction,
    // on a long-term bond — across the credit classes, down the term periods.
    public static CanadaFactor LongTermSpread(CanadaFactorBook b, string cls, int bucket)
    {
        double[,] spread =
        {
            { 105, 120, 165, 245, 405, 540 },
            { 95,  115, 145, 230, 365, 500 },
            { 90,  95,  125, 215, 355, 475 }
        };
        // Any class index above 6 is folded into the last column, "F and below". Defaults are in
        // basis points: 245 becomes 0.0245.
        int column = Math.Min(5, SgRbcItemCatalog.ClassIndex(cls) is var i && i <= 6 ? i : 5);
        // The bucket is clamped, so an out-of-range bucket still reads a real row and a real key.
        int row = Math.Clamp(bucket, 0, 2);
        string key = column == 5 ? "FAndBelow" : "Class" + SgRbcItemCatalog.LongTermClasses[column];
        return F(b, "Market.CreditSpread." + key + "." + TermBucketKeys[row], spread[row, column] / 10000.0,
            Notice + " 4.3.3.3(a), Table 4F-II");
    }

    // Notice 133 4.3.3.3(a), Table 4F-I: the spread on a short-term instrument, by credit class.
    public static CanadaFactor ShortTermSpread(CanadaFactorBook b, string cls)
    {
        // Any class other than A1 to D1 takes the 540 bp default. The key falls back to E1 only
        // when the catalog does not recognise the class as short-term.
        double bp = cls switch { "A1" => 105, "B1" => 120, "C1" => 165, "D1" => 245, _ => 540 };
        string key = SgRbcItemCatalog.IsShortTermClass(cls) ? cls : "E1";
        return F(b, "Market.CreditSpread.ShortTerm.Class" + key, bp / 10000.0,
            Notice + " 4.3.3.3(a), Table 4F-I");
    }

    // Notice 133 4.3.3.3(f), Table 4F-III: the spread for unrated debt.
    public static CanadaFactor UnratedSpread(CanadaFactorBook b, int bucket)
    {
        double[] bp = { 325, 298, 285 };
        int row = Math.Clamp(bucket, 0, 2);
        return F(b, "Market.CreditSpread.Unrated." + TermBucketKeys[row], bp[row] / 10000.0,
            Notice + " 4.3.3.3(f), Table 4F-III");
    }

    // Notice 133 4.3.3.3(p), Table 4F-IV: unrated infrastructure debt and debt-like securities.
    public static CanadaFactor UnratedInfrastructureSpread(CanadaFactorBook b, int bucket)
    {
        double[] bp = { 260, 239, 228 };
        int row = Math.Clamp(bucket, 0, 2);
        return F(b, "Market.CreditSpread.InfrastructureUnrated." + TermBucketKeys[row], bp[row] / 10000.0,
            Notice + " 4.3.3.3(p), Table 4F-IV");
    }

    // Notice 133 4.3.3.3(e): a statutory board's debt takes 50% of the Class A spread.
    public static CanadaFactor StatutoryBoardShare(CanadaFactorBook b) =>
        F(b, "Market.CreditSpread.StatutoryBoardShareOfClassA", 0.5, Notice + " 4.3.3.3(e)");

    // Notice 133 Appendix 4G paragraph 3A(a)-(b): debt-based securitised instruments carry a 0.5
    // loading, a non-debt-based one of Class D or better a 3.0 loading, and below Class D a 5.0
    // loading.
    public static CanadaFactor SecuritisationLoading(CanadaFactorBook b, bool debtBased, bool classDOrBetter)
    {
        // A debt-based instrument takes the 0.5 loading whatever its class; classDOrBetter is only
        // consulted otherwise.
        if (debtBased)
            return F(b, "Market.CreditSpread.Securitisation.DebtBasedLoading", 0.5,
                "MAS Notice 133 Appendix 4G paragraph 3A(a)");
        return classDOrBetter
            ? F(b, "Market.CreditSpread.Securitisation.NonDebtBasedLoading", 3.0,
                "MAS Notice 133 Appendix 4G paragraph 3A(b)(i) (Class D and better)")
            : F(b, "Market.CreditSpread.Securitisation.NonDebtBasedLoadingBelowD", 5.0,
                "MAS Notice 133 Appendix 4G paragraph 3A(b)(ii) (below Class D)");
    }

    // Notice 133 4.3.3.5, Table 4G: the MaPRI spread adjustments and factor by long-term credit
    // class and term. Returns null below Class D (no row).
    public static (double SpreadDecrease, double MaFactor)? MaPrime(CanadaFactorBook b, string cls, double years)
    {
        // Rows are term periods and columns are classes, the reverse of how the comment reads. The
        // last two rows carry the same defaults but separate keys, so they can be overridden
        // apart. One call reads two factors: the adjustment for the term and the class's MA
        // factor, which does not depend on term.
        int column = SgRbcItemCatalog.ClassIndex(cls);
        if (column > 3) return null;               // rows run down A, B, C and D only
        double[,] bp =
        {
            { 105, 120, 165, 245 }, { 95, 115, 145, 230 }, { 90, 95, 125, 215 }, { 90, 95, 125, 215 }
        };
        double[] ma = { .8, .8, .8, .5 };
        // The rows are the term periods: up to 5, 10 and 15 years, and over 15 years.
        int row = !double.IsFinite(years) || years <= 5 ? 0 : years <= 10 ? 1 : years <= 15 ? 2 : 3;
        string[] keys = { "0To5Y", "5To10Y", "10To15Y", "Over15Y" };
        string citation = Notice + " 4.3.3.5, Table 4G";
        string letter = SgRbcItemCatalog.LongTermClasses[column];
        return (F(b, "MaPrime.Adjustment.Class" + letter + "." + keys[row], bp[row, column] / 10000.0, citation).Value,
            F(b, "MaPrime.Factor.Class" + letter, ma[column], citation).Value);
    }

    // Notice 133 4.3.4.1(a): the property shock of 30%.
    public static CanadaFactor PropertyFactor(CanadaFactorBook b) =>
        F(b, "Market.Property", 0.3, Notice + " 4.3.4.1(a)");

    // Notice 133 4.3.4.1(b): a property fund without look-through, 50% of the market value.
    public static CanadaFactor PropertyFundFactor(CanadaFactorBook b) =>
        F(b, "Market.Property.FundWithoutLookThrough", 0.5, Notice + " 4.3.4.1(b)");

    // Notice 133 4.3.5.3(a): the currency fluctuation factor.
    public static CanadaFactor CurrencyFactor(CanadaFactorBook b) =>
        F(b, "Market.Currency", 0.12, Notice + " 4.3.5.3(a)");

    // Notice 133 4.3.5.6 / 4.3.5.7: a 10% threshold applies to a Singapore insurance fund and a
    // 20% threshold to an offshore fund.
    public static CanadaFactor CurrencyThreshold(CanadaFactorBook b, bool offshore) => offshore
        ? F(b, "Market.Currency.Threshold.Offshore", 0.20, Notice + " 4.3.5.7 (offshore insurance fund)")
        : F(b, "Market.Currency.Threshold.Singapore", 0.10, Notice + " 4.3.5.6 (Singapore insurance fund)");

    // Notice 133 4.3.6.2(b), Table 4H: the long-term default factors; unrated under 4.3.6.2(d).
    public static CanadaFactor DefaultFactor(CanadaFactorBook b, string cls)
    {
        string column = SgRbcItemCatalog.LongTermEquivalent(cls);
        double[] factor = { .005, .010, .020, .050, .105, .200, .485 };
        // The class is first mapped to its long-term equivalent. Any index past the seven columns
        // falls to the unrated factor and never indexes the array.
        int index = SgRbcItemCatalog.ClassIndex(column);
        return index > 6
            ? F(b, "Counterparty.Unrated", 0.0775, Notice + " 4.3.6.2(d) (unrated: between Class D and E)")
            : F(b, "Counterparty.Class" + SgRbcItemCatalog.LongTermClasses[index], factor[index],
                Notice + " 4.3.6.2(b), Table 4H");
    }

    // Notice 133 4.3.6.2(b)(ii), (iv), (vi) and (x): recoverables and premiums overdue more than a
    // year, treaty premiums overdue more than two years and intra-group balances overdue more
    // than 90 days: 100% regardless of class.
    public static CanadaFactor OverdueFactor(CanadaFactorBook b) =>
        F(b, "Counterparty.Overdue", 1.0, Notice + " 4.3.6.2(b)(ii), (iv), (vi), (x) (recoverables over 1 year, premiums over 1 year or treaty premiums over 2 years, intra-group balances over 90 days: 100%)");

    // Notice 133 4.3.6.2(b)(vii): withdrawable within six months — 50%.
    public static CanadaFactor ShortDepositShare(CanadaFactorBook b) =>
        F(b, "Counterparty.Deposit.WithdrawableWithin6Months", 0.5, Notice + " 4.3.6.2(b)(vii)");

    // Notice 133 4.3.6.4(d), Appendix 4H: the credit exposure percentages by category and
    // residual maturity — up to one year, one to five years, and over five years.
    public static CanadaFactor CreditExposureFactor(CanadaFactorBook b, string category, double maturity)
    {
        // Exactly 1 year is in the first band and exactly 5 in the second. A NaN maturity fails
        // both tests and lands in "Over5Y".
        string band = maturity <= 1 ? "1Y" : maturity <= 5 ? "5Y" : "Over5Y";
        // Any unrecognised category is charged as Commodity.
        string cat = category switch
        {
            "InterestRate" => "InterestRate", "FxGold" => "ForeignExchange", RiskEquity => RiskEquity,
            "Credit" => "Credit", _ => "Commodity"
        };
        // The Credit row — model assumption (the Notice has no credit derivative row in Appendix
        // 4H; the protection bought is in the Credit spread risk).
        string credit = cat == "Credit"
            ? Notice + " Appendix 4H (no credit derivative row; the protection bought is in the credit spread risk — " + Assumption + ")"
            : Notice + " 4.3.6.4(d), Appendix 4H";
        double percent = (cat, band) switch
        {
            ("InterestRate", "1Y") => 0.0,      ("InterestRate", "5Y") => 0.005,   ("InterestRate", _) => 0.015,
            ("ForeignExchange", "1Y") => 0.010, ("ForeignExchange", "5Y") => 0.050, ("ForeignExchange", _) => 0.075,
            (RiskEquity, "1Y") => 0.060,        (RiskEquity, "5Y") => 0.080,       (RiskEquity, _) => 0.100,
            ("Commodity", "1Y") => 0.100,       ("Commodity", "5Y") => 0.120,      ("Commodity", _) => 0.150,
            // The Credit requirement is zero throughout.
            ("Credit", _) => 0.0,
            _ => 0.0
        };
        return F(b, "Counterparty.CreditExposure." + cat + "." + band, percent, credit);
    }

    // Notice 133 4.3.7.1: the miscellaneous asset factor.
    public static CanadaFactor MiscellaneousFactor(CanadaFactorBook b) =>
        F(b, "Miscellaneous", 0.08, Notice + " 4.3.7.1");

    // Notice 133 4.3.1.12(b)(i), Appendix 4G paragraph 4A: the capital charge factor of 100% of
    // the book value for a non-standard instrument.
    public static CanadaFactor NonStandardFactor(CanadaFactorBook b) =>
        F(b, "Miscellaneous.NonStandardInstrument", 1.0,
            Notice + " 4.3.1.12(b)(i), Appendix 4G paragraph 4A");

    // Notice 133 4.3.6.1(a): a policy loan is secured by the policy's cash value — no loss on
    // default, a model assumption.
    public static CanadaFactor PolicyLoanFactor(CanadaFactorBook b) =>
        F(b, "Counterparty.PolicyLoan", 0.0, Notice + " 4.3.6.1(a): a policy loan is secured by the policy's cash value (no loss on default — " + Assumption + ")");

    // Notice 133 4.2.20(b), Table 4A: life risk factors for each of the life categories.
    public static CanadaFactor Mortality(CanadaFactorBook b) =>
        F(b, "Life.Mortality", 0.20, Notice + " 4.2.20(b), Table 4A (+20% to best estimate mortality rates)");
    public static CanadaFactor Longevity(CanadaFactorBook b) =>
        F(b, "Life.Longevity", 0.25, Notice + " 4.2.20(b), Table 4A (−25% to best estimate mortality rates)");
    public static CanadaFactor Disability(CanadaFactorBook b) =>
        F(b, "Life.Disability", 0.20, Notice + " 4.2.20(b), Table 4A (+20% to best estimate disability rates)");
    public static CanadaFactor DreadDisease(CanadaFactorBook b, bool guaranteed) =>
        guaranteed
            ? F(b, "Life.DreadDisease.Guaranteed", 0.40, Notice + " Table 4A (dread disease, premium rates guaranteed)")
            : F(b, "Life.DreadDisease.NotGuaranteed", 0.30, Notice + " Table 4A (dread disease, premium rates not guaranteed)");
    public static CanadaFactor OtherInsuredEvents(CanadaFactorBook b, bool guaranteed) =>
        guaranteed
            ? F(b, "Life.OtherInsuredEvents.Guaranteed", 0.40, Notice + " Table 4A (other insured events, premium rates guaranteed)")
            : F(b, "Life.OtherInsuredEvents.NotGuaranteed", 0.30, Notice + " Table 4A (other insured events, premium rates not guaranteed)");
    public static CanadaFactor ExpenseFirstYear(CanadaFactorBook b) =>
        F(b, "Life.Expense.FirstYear", 0.20, Notice + " Table 4A (+20% in the first year, expenses including inflation)");
    public static CanadaFactor ExpenseLater(CanadaFactorBook b) =>
        F(b, "Life.Expense.Thereafter", 0.10, Notice + " Table 4A (+10% thereafter)");

    // Notice 133 4.2.21(a): lapse ±50%; a one-off shock for specified large terminations.
    public static CanadaFactor Lapse(CanadaFactorBook b) =>
        F(b, "Life.Lapse", 0.50, Notice + " 4.2.21(a)(i)–(ii) (±50% to best estimate lapse rates)");
    public static CanadaFactor MassLapse(CanadaFactorBook b, bool group) => group
        ? F(b, "Life.MassLapse.Group", 0.50, Notice + " 4.2.21(a)(iii)B (group life business)")
        : F(b, "Life.MassLapse.Individual", 0.30, Notice + " 4.2.21(a)(iii)A (individual life business)");

    // Notice 133 4.2.24: 0.001, applied as a one-year risk.
    public static CanadaFactor Catastrophe(CanadaFactorBook b) =>
        F(b, "Life.Catastrophe", 0.001, Notice + " 4.2.24 (an absolute increase of 1 per 1000 in the rate of dying over the next year)");

    // Notice 133 4.2.28, Table 4B: the life correlation coefficients.
    public static double[,] LifeCorrelation(CanadaFactorBook b)
    {
        double[,] central =
        {
            //        Mortality Longevity Disability DreadDisease OtherInsured Catastrophe Expense Lapse Conversion
            /*Mort*/   {  1,    -0.25,   0.25,     0.50,        0.50,         0.25,       0.25,   0.00, 0.00 },
            /*Long*/   { -0.25,  1,       0.00,     0.25,        0.25,        0.00,       0.25,    0.25, 0.25 },
            /*Disab*/  {  0.25,  0.00,   1,         0.50,        0.50,        0.25,       0.50,    0.00, 0.00 },
            /*Dread*/  {  0.50,  0.25,   0.50,      1,           0.50,        0.50,       0.50,    0.00, 0.00 },
            /*Other*/  {  0.50,  0.25,   0.50,      0.50,        1,           0.75,       0.50,    0.00, 0.00 },
            /*Cata*/   {  0.25,  0.00,   0.25,      0.50,        0.75,        1,          0.25,    0.25, 0.25 },
            /*Expense*/{  0.25,  0.25,   0.50,      0.50,        0.50,        0.25,       1,       0.50, 0.50 },
            /*Lapse*/  {  0.00,  0.25,   0.00,      0.00,        0.00,        0.25,       0.50,    1,    0.00 },
            /*Conv*/   {  0.00,  0.25,   0.00,      0.00,        0.00,        0.25,       0.50,    0.00, 1    }
        };
        string citation = Notice + " 4.2.28, Table 4B";
        var r = new double[9, 9];
        // As with the market matrix, only the upper triangle is read and mirrored. LifeKeys must
        // stay in the same order as the rows of central, and LifeRisks gives the display names in
        // that same order.
        for (int i = 0; i < 9; i++)
        {
            r[i, i] = 1;
            for (int j = i + 1; j < 9; j++)
            {
                double value = F(b, "Life.Correlation." + LifeKeys[i] + "." + LifeKeys[j], central[i, j], citation).Value;
                r[i, j] = value; r[j, i] = value;
            }
        }
        return r;
    }
    public static readonly IReadOnlyList<string> LifeRisks = new List<string>
        { "Mortality", "Longevity", "Disability", "Dread disease", "Other insured events", "Catastrophe", "Expense", "Lapse", "Conversion of options" };
    private static readonly string[] LifeKeys = { "Mortality", "Longevity", "Disability", "DreadDisease", "OtherInsuredEvents", "Catastrophe", "Expense", "Lapse", "Conversion" };

    // Notice 133 4.2.31 / 4.2.33, Appendix 4A Table 1: volatility multipliers.
    public static CanadaFactor PremiumLiabilityFactor(CanadaFactorBook b, string category) => category switch
    {
        "Low" => F(b, "General.Premium.Low", 1.24, Notice + " 4.2.31, Appendix 4A Table 1 (low volatility)"),
        "Medium" => F(b, "General.Premium.Medium", 1.30, Notice + " 4.2.31, Appendix 4A Table 1 (medium volatility)"),
        _ => F(b, "General.Premium.High", 1.36, Notice + " 4.2.31, Appendix 4A Table 1 (high volatility)")
    };
    public static CanadaFactor ClaimLiabilityFactor(CanadaFactorBook b, string category) => category switch
    {
        "Low" => F(b, "General.Claim.Low", 1.20, Notice + " 4.2.33, Appendix 4A Table 1 (low volatility)"),
        "Medium" => F(b, "General.Claim.Medium", 1.25, Notice + " 4.2.33, Appendix 4A Table 1 (medium volatility)"),
        _ => F(b, "General.Claim.High", 1.30, Notice + " 4.2.33, Appendix 4A Table 1 (high volatility)")
    };

    // Notice 133 4.4.3(a): operational capital charge.
    public static CanadaFactor OperationalPremium(CanadaFactorBook b) =>
        F(b, "Operational.Premium", 0.04, Notice + " 4.4.3(a)(i) (4% of GP1)");
    public static CanadaFactor OperationalGrowth(CanadaFactorBook b) =>
        F(b, "Operational.PremiumGrowth", 0.04, Notice + " 4.4.3(a)(i) (4% × ((GP1 − GP0) − 20% × GP0))");
    public static CanadaFactor OperationalGrowthThreshold(CanadaFactorBook b) =>
        F(b, "Operational.PremiumGrowth.Threshold", 0.20, Notice + " 4.4.3(a)(i)");
    public static CanadaFactor OperationalLiability(CanadaFactorBook b) =>
        F(b, "Operational.Liability", 0.005, Notice + " 4.4.3(a)(ii) (0.5% of the gross policy liability)");
    // Notice 133 4.4.2(a)(ii): the operational charge does not exceed 10% of the TRR after
    // diversification, excluding the operational risk.
    public static CanadaFactor OperationalCap(CanadaFactorBook b) =>
        F(b, "Operational.Cap.ShareOfTrr", 0.10, Notice + " 4.4.2(a)(ii) (10% of the TRR after diversification, excluding the operational risk)");

    // Notice 133 Appendix 3G paragraph 3: the illiquidity premium at the valuation date — 55 bp
    // before 31 March 2022, 75 bp from then, 65 bp from 31 December 2022, 50 bp from
    // 31 December 2023, and 35 bp on or after 30 June 2024.
    public static CanadaFactor IlliquidityPremium(CanadaFactorBook b, System.DateTime valuationDate)
    {
        // The time of day is dropped, so any moment on a boundary date counts as that date.
        System.DateTime d = valuationDate.Date;
        const string notice = " Appendix 3G paragraph 3";
        // The tests run from the latest period to the earliest, so the first match is the period
        // the date falls in. Each period has its own key and can be overridden separately.
        if (d >= new System.DateTime(2024, 6, 30)) return F(b, "Ip.CorporateDebt", 0.0035, Notice + notice + " (35 bp on or after 30 June 2024)");
        if (d >= new System.DateTime(2023, 12, 31)) return F(b, "Ip.CorporateDebt.2023Dec", 0.0050, Notice + notice + " (50 bp, 31 December 2023 to 29 June 2024)");
        if (d >= new System.DateTime(2022, 12, 31)) return F(b, "Ip.CorporateDebt.2022Dec", 0.0065, Notice + notice + " (65 bp, 31 December 2022 to 30 December 2023)");
        if (d >= new System.DateTime(2022, 3, 31)) return F(b, "Ip.CorporateDebt.2022Mar", 0.0075, Notice + notice + " (75 bp, 31 March 2022 to 30 December 2022)");
        return F(b, "Ip.CorporateDebt.Before2022Mar", 0.0055, Notice + notice + " (55 bp before 31 March 2022)");
    }

    private static readonly double[] IpAmortisation = { .95, .9, .8, .7, .55, .4, .25, .12, .03, .0 };

    // The level of the illiquidity premium from year 10 after the last liquid point (0.10%);
    // the premium is amortised towards it in one-year steps (Appendix 3G paragraph 5).
    public static CanadaFactor IpLongTermLevel(CanadaFactorBook b) =>
        F(b, "Ip.AfterAmortisation", 0.001, Notice + " Appendix 3G paragraph 5 (10 bp from year 10 after the LLP)");

    // Notice 133 Appendix 3G paragraph 6: the illiquidity premium at a term — the band is the
    // number of years past the last liquid point, rounded up, and the premium is the long-term
    // level plus the band's amortisation factor times the fund's premium above that level.
    public static double IlliquidityPremiumAt(CanadaFactorBook b, double fundIp, double term, double llp)
    {
        // The LLP is the last liquid point the spot curve holds — a term at or below it carries
        // the full illiquidity premium (4.3.3.1(d)).
        if (!double.IsFinite(term) || term <= llp) return fundIp;
        double longTerm = IpLongTermLevel(b).Value;
        // The 1e-9 keeps a term exactly a whole number of years past the LLP in that year's band.
        // For an LLP of 20 and a term of 22.3: the band is 3 with a factor of 0.8, and a fund
        // premium of 0.35% gives 0.10% + 0.8 × 0.25% = 0.30%.
        int band = (int)Math.Ceiling(term - llp - 1e-9);    // year bands past the LLP
        // From the tenth band on, the premium is the long-term level alone; no amortisation factor
        // is read.
        if (band >= 10) return longTerm;
        // A term only just past the LLP can round to band 0, which is lifted to band 1 so the
        // array index stays valid.
        double factor = F(b, $"Ip.Amortisation.Year{Math.Max(1, band)}", IpAmortisation[Math.Max(1, band) - 1],
            Notice + " Appendix 3G paragraph 6").Value;
        return longTerm + factor * (fundIp - longTerm);
    }

    // The curve parameters per currency: two periods in years and a rate; null for a currency
    // not listed.
    public static (double, double, double)? CurveParameters(string currency)
    {
        // The lookup trims and ignores case, so " usd" matches. CNH and RMB share the CNY
        // parameters.
        return (currency ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "SGD" => (20, 40, .038),
            "USD" => (30, 30, .038),
            "AUD" => (30, 30, .038),
            "CAD" => (30, 30, .038),
            "CHF" => (20, 40, .028),
            "CNY" or "CNH" or "RMB" => (10, 50, .060),
            "DKK" => (20, 40, .038),
            "EUR" => (20, 40, .038),
            "GBP" => (50, 30, .038),
            "HKD" => (15, 45, .044),
            "IDR" => (10, 50, .080),
            "INR" => (10, 50, .070),
            "JPY" => (30, 30, .038),
            "KRW" => (20, 40, .044),
            "MYR" => (15, 45, .050),
            "NOK" => (10, 50, .050),
            "NZD" => (20, 40, .048),
            "PHP" => (10, 50, .070),
            "SAR" => (15, 45, .060),
            "SEK" => (10, 50, .038),
            "THB" => (10, 50, .050),
            "TWD" => (10, 50, .044),
            "ZAR" => (30, 30, .070),
            _ => null
        };
    }

    // The currencies CurveParameters covers.
    public static IReadOnlyList<string> CurveCurrencies { get; } = new List<string>
        { "SGD", "USD", "AUD", "CAD", "CHF", "CNY", "DKK", "EUR", "GBP", "HKD", "IDR", "INR", "JPY", "KRW", "MYR", "NOK", "NZD", "PHP", "SAR", "SEK", "THB", "TWD", "ZAR" };

    // Notice 133 Appendix 5E paragraphs 13 and 15: the related corporation factors by class, the
    // related deposits threshold (5% of the insurance fund's assets) and the contingency
    // reserves share.
    public static CanadaFactor RelatedCorporationFactor(CanadaFactorBook b, string cls)
    {
        string equivalent = SgRbcItemCatalog.LongTermEquivalent(cls);
        const string citation = Notice + " Appendix 5E paragraph 15, Table 1";
        // Any class whose long-term equivalent is not A, B or C, including an unknown one, takes
        // the full 100%.
        return equivalent == "A" || equivalent == "B"
            ? F(b, "FinancialResources.RelatedCorporation.ClassAToB", 0.20, citation)
            : equivalent == "C"
                ? F(b, "FinancialResources.RelatedCorporation.ClassC", 0.50, citation)
                : F(b, "FinancialResources.RelatedCorporation.ClassDAndBelow", 1.0, citation);
    }
    public static CanadaFactor RelatedDepositThreshold(CanadaFactorBook b) =>
        F(b, "FinancialResources.RelatedDeposits.ShareOfFundAssets", 0.05, Notice + " Appendix 5E paragraph 13(a)(i), (b)");
    public static CanadaFactor ContingencyReserveShare(CanadaFactorBook b) =>
        F(b, "FinancialResources.ContingencyReserves.Share", 0.5, Notice + " Appendix 5E paragraph 13(g)");

    // Notice 133 Appendix 5E paragraph 17B / Table 2-I: concentration limits for insurance funds.
    public static CanadaFactor ConcentrationMinimumSgd(CanadaFactorBook b) =>
        F(b, "Concentration.MinimumLimit.Sgd", 5000000.0, Notice + " Appendix 5E paragraph 17B ($5 million)");
    /// <summary>
    /// The type must match exactly, including case. Any other string is treated as an unlisted
    /// counterparty at 5%.
    /// </summary>
    public static CanadaFactor ConcentrationCounterparty(CanadaFactorBook b, string type) => type switch
    {
        "Government, statutory board or investment-grade sovereign" =>
            F(b, "Concentration.Counterparty.Government", 1.0, Notice + " Table 2-I item (1)(a)"),
        "Approved financial institution" =>
            F(b, "Concentration.Counterparty.ApprovedFinancialInstitution", 0.20, Notice + " Table 2-I item (1)(b)"),
        "Listed company" =>
            F(b, "Concentration.Counterparty.Listed", 0.10, Notice + " Table 2-I item (1)(c)"),
        _ => F(b, "Concentration.Counterparty.Unlisted", 0.05, Notice + " Table 2-I item (1)(d)")
    };
    public static CanadaFactor ConcentrationListedEquity(CanadaFactorBook b) =>
        F(b, "Concentration.Equity.ListedSingle", 0.05, Notice + " Table 2-I item (2)(a)");
    public static CanadaFactor ConcentrationUnlistedEquity(CanadaFactorBook b) =>
        F(b, "Concentration.Equity.UnlistedSingle", 0.025, Notice + " Table 2-I item (2)(b)");
    public static CanadaFactor ConcentrationUnlistedEquityAggregate(CanadaFactorBook b) =>
        F(b, "Concentration.Equity.UnlistedAggregate", 0.10, Notice + " Table 2-I item (2)(c)");
    public static CanadaFactor ConcentrationCis(CanadaFactorBook b) =>
        F(b, "Concentration.Equity.CisSingle", 0.10, Notice + " Table 2-I item (2)(d)");
    public static CanadaFactor ConcentrationUnsecuredLoan(CanadaFactorBook b) =>
        F(b, "Concentration.UnsecuredLoans.Single", 0.010, Notice + " Table 2-I item (3)(a)");
    public static CanadaFactor ConcentrationUnsecuredLoans(CanadaFactorBook b) =>
        F(b, "Concentration.UnsecuredLoans.Aggregate", 0.025, Notice + " Table 2-I item (3)(b)");
    public static CanadaFactor ConcentrationProperty(CanadaFactorBook b) =>
        F(b, "Concentration.Property", 0.35, Notice + " Table 2-I item (4)");
    public static CanadaFactor ConcentrationCurrency(CanadaFactorBook b) =>
        F(b, "Concentration.ForeignCurrency", 0.40, Notice + " Table 2-I item (5)");
    public static CanadaFactor ConcentrationMiscellaneous(CanadaFactorBook b) =>
        F(b, "Concentration.Miscellaneous", 0.025, Notice + " Table 2-I item (6)");
    // Table 2-II item (7): the claim liability share for a general fund.
    public static CanadaFactor ConcentrationGeneralClaimShare(CanadaFactorBook b) =>
        F(b, "Concentration.GeneralFund.ClaimLiabilityShare", 0.30, Notice + " Table 2-II item (7)");
}
