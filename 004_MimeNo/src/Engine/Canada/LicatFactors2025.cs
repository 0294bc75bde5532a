/*
 * Supplies default LICAT factor values and a few closed-form formulas to the capital engine.
 * Nearly every method builds a dotted key, such as "Credit.Mortgage.Commercial", and hands that
 * key, a default value and a citation string to CanadaFactorBook.Get. The book returns the final
 * factor, while this class fixes the key names and their defaults. Bond is the one lookup that
 * calls the book twice and blends the two results by maturity, with defaults taken from a private
 * rating-by-maturity table. ScenarioShock and AggregateRequirement are plain arithmetic that never
 * touch the book, and InsuranceCorrelation with InsuranceComponents give a nine-by-nine matrix and
 * its matching labels.
 */
namespace MimeNo.Engine.Canada;

/// <summary>
/// Default LICAT 2025 factor values. Each factor is resolved through a <see cref="CanadaFactorBook"/>
/// by key, with the default value and the guideline citation given here.
/// </summary>
public static class LicatFactors2025
{
    public const string Guideline = "LICAT";
    public const string Edition = "LICAT 2025";

    /// <summary>Canonical key for a bond rating row + maturity column, e.g. "Credit.Bond.BBB.5Y".</summary>
    public static string BondKey(string ratingRow, double maturity) =>
        $"Credit.Bond.{ratingRow.Replace(" ", string.Empty)}.{maturity:0}Y";

    /// <summary>
    /// Column headings of BondTable, in years. Bond's search needs them in ascending order, and
    /// each table row needs one factor per entry. Adding a maturity therefore means adding a column
    /// to every row.
    /// </summary>
    public static IReadOnlyList<double> BondMaturities { get; } = [1, 2, 3, 4, 5, 10];

    // Bond factors by credit rating and maturity (LICAT 3.1.2)
    private static readonly Dictionary<string, double[]> BondTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AAA"] = [0.0025, 0.0025, 0.0050, 0.0050, 0.0100, 0.0125],
        ["AA"] = [0.0025, 0.0050, 0.0075, 0.0100, 0.0125, 0.0175],
        ["A"] = [0.0075, 0.0100, 0.0150, 0.0175, 0.0200, 0.0300],
        ["BBB"] = [0.0150, 0.0275, 0.0325, 0.0375, 0.0400, 0.0475],
        ["BB"] = [0.0375, 0.0600, 0.0725, 0.0775, 0.0800, 0.0800],
        ["B"] = [0.0750, 0.1000, 0.1050, 0.1050, 0.1050, 0.1050],
        ["Lower than B"] = [0.1550, 0.1800, 0.1800, 0.1800, 0.1800, 0.1800],
    };

    /// <summary>Bond credit factor for a rating and maturity, interpolating between adjacent table columns.</summary>
    public static CanadaBondFactor Bond(CanadaFactorBook book, string ratingRow, double maturity, string citation = "LICAT 2025, 3.1.2")
    {
        // A NaN or infinite maturity is treated as ten years, and a negative one as zero. The
        // requested value is kept in the result, while the clamped value, between 1 and 10, drives
        // the lookup.
        var requested = double.IsFinite(maturity) ? Math.Max(0, maturity) : 10;
        var clamped = Math.Clamp(requested, BondMaturities[0], BondMaturities[^1]);
        // Finds the first column whose maturity is not below the clamped value. For 7 years the
        // loop stops at index 5 (10Y); for anything at or below 1 it stays at 0.
        var upper = 0;
        while (upper < BondMaturities.Count - 1 && BondMaturities[upper] < clamped)
        {
            upper++;
        }

        // The lower column is normally the one before upper, and at the bottom edge both are
        // column 0. When clamped lands on a column within a tiny tolerance, both collapse to it so
        // no blend happens. For example, 5 years stops the loop at index 4, lower starts at 3,
        // then the exact match resets it to 4.
        var lower = clamped <= BondMaturities[0] ? 0 : Math.Max(0, upper - 1);
        if (Math.Abs(BondMaturities[upper] - clamped) < 1e-12)
        {
            lower = upper;
        }

        // Each column is resolved separately through the book, so an entry for one column key
        // changes the blend, and the table value is only the default. BondKey strips spaces and
        // prints the maturity with no decimals, so "Lower than B" at 10 gives
        // "Credit.Bond.LowerthanB.10Y".
        var lowerFactor = book.Get(BondKey(ratingRow, BondMaturities[lower]), BondColumn(ratingRow, lower), citation);
        var upperFactor = book.Get(BondKey(ratingRow, BondMaturities[upper]), BondColumn(ratingRow, upper), citation);
        // Linear weight between the two column maturities, zero when they coincide. With the
        // default BBB row and 7 years: lower 5Y is 0.0400, upper 10Y is 0.0475, the weight is
        // (7-5)/(10-5) = 0.4, and the value is 0.0400 + 0.4 × 0.0075 = 0.0430.
        var weight = lower == upper ? 0 : (clamped - BondMaturities[lower]) / (BondMaturities[upper] - BondMaturities[lower]);
        var value = lowerFactor.Value + (weight * (upperFactor.Value - lowerFactor.Value));
        return new CanadaBondFactor(ratingRow, requested, clamped, BondMaturities[lower], BondMaturities[upper],
            lowerFactor, upperFactor, weight, value);
    }

    /// <summary>
    /// Default for one table cell. The rating match ignores case but not spaces, so "lower than b"
    /// matches and "LowerThanB" does not. Any rating not in the table gets 0.06 for every column.
    /// The column must be an index from 0 to 5.
    /// </summary>
    public static double BondColumn(string ratingRow, int column) =>
        BondTable.TryGetValue(ratingRow, out var row) ? row[column] : 0.06;

    /// <summary>
    /// Same 0.06 default as an unknown bond rating, but under its own key, so the two can differ
    /// once the book holds entries for them.
    /// </summary>
    public static CanadaFactor Unrated(CanadaFactorBook b) =>
        // LICAT 3.1.5 — unrated exposures
        b.Get("Credit.Unrated", 0.06, "LICAT 2025, 3.1.5");

    /// <summary>
    /// Its own key, separate from Credit.Unrated, with a default of half that rate (0.03 against
    /// 0.06).
    /// </summary>
    public static CanadaFactor UnratedInfrastructure(CanadaFactorBook b) =>
        // OSFI letter, 3 July 2025 — unrated infrastructure
        b.Get("Credit.InfrastructureUnrated", 0.03, "OSFI letter, 3 July 2025 (LICAT 3.1.5)");

    public static CanadaFactor ZeroRisk(CanadaFactorBook b) =>
        b.Get("Credit.Government", 0, "LICAT 2025, 3.1.4");

    public static CanadaFactor CashOnPremises(CanadaFactorBook b) =>
        b.Get("Credit.CashOnPremises", 0, "LICAT 2025, 3.1.8");

    public static CanadaFactor Deposit(CanadaFactorBook b)
    {
        return b.Get("Credit.Deposit", 0.003, "LICAT 2025, 3.1.3");
    }

    /// <summary>
    /// The rating match here is exact and case-sensitive, unlike BondTable's lookup. So "aa", "BB"
    /// or "Lower than B" all fall to the Other bucket at 0.1. AAA and AA share the S1 key, whose
    /// default equals Deposit's 0.003 under a different key.
    /// </summary>
    public static CanadaFactor ShortTerm(CanadaFactorBook b, string ratingRow) => ratingRow switch
    {
        "AAA" or "AA" => b.Get("Credit.ShortTerm.S1", 0.003, "LICAT 2025, 3.1.3"),
        "A" => b.Get("Credit.ShortTerm.S2", 0.006, "LICAT 2025, 3.1.3"),
        "BBB" => b.Get("Credit.ShortTerm.S3", 0.025, "LICAT 2025, 3.1.3"),
        _ => b.Get("Credit.ShortTerm.Other", 0.1, "LICAT 2025, 3.1.3"),
    };

    // LICAT 3.1.6 mortgages; any other category falls back to the impaired factor
    public static CanadaFactor Mortgage(CanadaFactorBook b, string category) => category switch
    {
        "Mortgage — insured (CMHC / NHA)" => b.Get("Credit.Mortgage.Insured", 0.0, "LICAT 2025, 3.1.6"),
        "Mortgage — qualifying residential" => b.Get("Credit.Mortgage.QualifyingResidential", 0.02, "LICAT 2025, 3.1.6"),
        "Mortgage — non-qualifying residential" => b.Get("Credit.Mortgage.NonQualifyingResidential", 0.06, "LICAT 2025, 3.1.6"),
        "Mortgage — commercial" => b.Get("Credit.Mortgage.Commercial", 0.06, "LICAT 2025, 3.1.6"),
        "Mortgage — land or construction" => b.Get("Credit.Mortgage.Construction", 0.10, "LICAT 2025, 3.1.6"),
        _ => b.Get("Credit.Impaired", 0.18, "LICAT 2025, 3.1.10"),
    };

    /// <summary>
    /// Shares the Credit.Impaired key with the fallback arm of Mortgage. One book entry therefore
    /// sets both the impaired factor and the rate for any mortgage category string that is not
    /// matched exactly.
    /// </summary>
    public static CanadaFactor Impaired(CanadaFactorBook b) =>
        // LICAT 3.1.10 — "impaired obligations"
        b.Get("Credit.Impaired", 0.18, "LICAT 2025, 3.1.10");

    /// <summary>
    /// Returns a multiplier with default 3.0, not a rate, even though it is resolved the same way
    /// as the rates around it.
    /// </summary>
    public static CanadaFactor SecuritisationBbMultiplier(CanadaFactorBook b) =>
        b.Get("Credit.Securitisation.BBMultiplier", 3.0, "LICAT 2025, 3.4");

    /// <summary>
    /// Also a multiplier, with default 2.0, under its own key.
    /// </summary>
    public static CanadaFactor ResecuritisationMultiplier(CanadaFactorBook b) =>
        b.Get("Credit.Resecuritisation.Multiplier", 2.0, "LICAT 2025, 3.4");

    public static CanadaFactor SecuritisationUnrated(CanadaFactorBook b) =>
        b.Get("Credit.Securitisation.Unrated", 0.6, "LICAT 2025, 3.4");

    public static CanadaFactor ReceivableCurrent(CanadaFactorBook b) =>
        // LICAT 3.1.8: accounts receivable
        b.Get("Credit.Receivable.Current", 0.05, "LICAT 2025, 3.1.8");

    public static CanadaFactor ReceivableOverdue(CanadaFactorBook b) =>
        b.Get("Credit.Receivable.Overdue", 0.1, "LICAT 2025, 3.1.8");

    public static CanadaFactor OtherAsset(CanadaFactorBook b) =>
        b.Get("Credit.OtherAsset", 0.1, "LICAT 2025, 3.1.8");

    public static CanadaFactor HeldForSale(CanadaFactorBook b) =>
        b.Get("Credit.HeldForSale", 0.2, "LICAT 2025, 3.1.8");

    public static CanadaFactor DeferredTaxAsset(CanadaFactorBook b) =>
        b.Get("Credit.DeferredTaxAsset", 0.25, "LICAT 2025, 2.1.2.5 and 3.1.8");

    public static CanadaFactor ReinsuranceHeld(CanadaFactorBook b) =>
        b.Get("Credit.Reinsurance.Registered", 0.025, "LICAT 2025, 3.1.7");

    // Rating-independent derivative add-on rates (LICAT 4.1)
    public static CanadaFactor DerivativeAddOn(CanadaFactorBook b, string category, double maturity)
    {
        // Maturities up to 1 year fall in 1Y, those above 1 up to 5 in 5Y, and anything longer in
        // Over5Y. A NaN maturity fails both tests and lands in Over5Y.
        var band = maturity <= 1 ? "1Y" : maturity <= 5 ? "5Y" : "Over5Y";
        // Category and band pick the default. A category not named here, such as "Commodity", gets
        // 0.10, 0.12 or 0.15 by band, while Credit is zero in every band.
        var value = (category, band) switch
        {
            ("InterestRate", "1Y") => 0.00,
            ("InterestRate", "5Y") => 0.005,
            ("InterestRate", _) => 0.015,
            ("FxGold", "1Y") => 0.01,
            ("FxGold", "5Y") => 0.05,
            ("FxGold", _) => 0.075,
            ("Equity", "1Y") => 0.06,
            ("Equity", "5Y") => 0.08,
            ("Equity", _) => 0.10,
            ("PreciousMetals", "1Y") => 0.07,
            ("PreciousMetals", "5Y") => 0.07,
            ("PreciousMetals", _) => 0.08,
            ("Credit", _) => 0.00,
            (_, "1Y") => 0.10,
            (_, "5Y") => 0.12,
            _ => 0.15,
        };
        // The key embeds the raw category and band, so Equity at 3 years resolves
        // "Credit.Derivative.AddOn.Equity.5Y" with default 0.08. Every unrecognised category gets
        // a key of its own.
        return b.Get($"Credit.Derivative.AddOn.{category}.{band}", value, "LICAT 2025, 4.1");
    }

    // LICAT 4.2 — netting set grossing factors
    public static CanadaFactor NettingGrossWeight(CanadaFactorBook b) =>
        b.Get("Credit.Derivative.NettingGross", 0.4, "LICAT 2025, 4.2");

    /// <summary>
    /// The defaults sum to one with NettingGrossWeight (0.4 + 0.6), but each weight is resolved
    /// independently through the book.
    /// </summary>
    public static CanadaFactor NettingNetWeight(CanadaFactorBook b) =>
        b.Get("Credit.Derivative.NettingNet", 0.6, "LICAT 2025, 4.2");

    // LICAT 4.4.2 credit conversion factors for commitments
    public static CanadaFactor CommitmentConversion(CanadaFactorBook b, string kind) => kind switch
    {
        "Cancellable" => b.Get("Credit.Ccf.Commitment.Cancellable", 0.0, "LICAT 2025, 4.4.2 (commitments unconditionally cancellable at any time without notice)"),
        "OneYearOrLess" => b.Get("Credit.Ccf.Commitment.OneYearOrLess", 0.2, "LICAT 2025, 4.4.2 (commitments with an original maturity of one year and under)"),
        _ => b.Get("Credit.Ccf.Commitment.OverOneYear", 0.5, "LICAT 2025, 4.4.2 (commitments with an original maturity of over one year)"),
    };

    // LICAT 5.2.1 equity
    public static CanadaFactor EquityDeveloped(CanadaFactorBook b) =>
        b.Get("Market.Equity.Developed", 0.35, "LICAT 2025, 5.2.1");

    public static CanadaFactor EquityOther(CanadaFactorBook b) =>
        b.Get("Market.Equity.Other", 0.45, "LICAT 2025, 5.2.1");

    /// <summary>
    /// An add-on with its own key, kept apart from the developed and other equity factors.
    /// </summary>
    public static CanadaFactor EquityUnlistedAddOn(CanadaFactorBook b) =>
        b.Get("Market.Equity.UnlistedAddOn", 0.05, "LICAT 2025, 5.2.1");

    // OSFI letter, 3 July 2025 — infrastructure equity
    public static CanadaFactor EquityInfrastructure(CanadaFactorBook b) =>
        b.Get("Market.Equity.Infrastructure", 0.30, "OSFI letter, 3 July 2025 (LICAT 5.2.1)");

    /// <summary>
    /// Ratings below BB, or not matched exactly, fall back to EquityDeveloped. The result then
    /// carries that factor's key, value and citation, not a preferred-share entry.
    /// </summary>
    public static CanadaFactor Preferred(CanadaFactorBook b, string ratingRow) => ratingRow switch
    {
        "AAA" or "AA" => b.Get("Market.Preferred.P1", 0.03, "LICAT 2025, 5.2.2"),
        "A" => b.Get("Market.Preferred.P2", 0.05, "LICAT 2025, 5.2.2"),
        "BBB" => b.Get("Market.Preferred.P3", 0.10, "LICAT 2025, 5.2.2"),
        "BB" => b.Get("Market.Preferred.P4", 0.20, "LICAT 2025, 5.2.2"),
        _ => EquityDeveloped(b),
    };

    public static CanadaFactor RealEstate(CanadaFactorBook b) =>
        b.Get("Market.RealEstate", 0.30, "LICAT 2025, 5.3");

    public static CanadaFactor Currency(CanadaFactorBook b) =>
        b.Get("Market.Currency", 0.30, "LICAT 2025, 5.6");

    // LICAT 5.1.1 ultimate rate per currency region; the LICAT body default (other currencies) is 4.5%.
    public static CanadaFactor UltimateRate(CanadaFactorBook b, string region) => region switch
    {
        "Europe other than UK" => b.Get("Interest.UltimateRate.Europe", 0.028, "LICAT 2025, 5.1.1"),
        "Japan" => b.Get("Interest.UltimateRate.Japan", 0.010, "LICAT 2025, 5.1.1"),
        _ => b.Get("Interest.UltimateRate." + RegionKey(region), 0.045, "LICAT 2025, 5.1.1"),
    };

    // LICAT 5.1.2.1 paragraph 5: UFR shock 0.4%; 0.25% for Europe and 0.2% for Japan
    public static CanadaFactor UltimateRateShock(CanadaFactorBook b, string region) => region switch
    {
        "Europe other than UK" => b.Get("Interest.UltimateShock.Europe", 0.0025, "LICAT 2025, 5.1.2.1"),
        "Japan" => b.Get("Interest.UltimateShock.Japan", 0.0020, "LICAT 2025, 5.1.2.1"),
        _ => b.Get("Interest.UltimateShock." + RegionKey(region), 0.004, "LICAT 2025, 5.1.2.1"),
    };

    public static CanadaFactor IndexSpreadShare(CanadaFactorBook b) =>
        // LICAT 5.1.1
        b.Get("Interest.IndexSpreadShare", 0.9, "LICAT 2025, 5.1.1");

    public static CanadaFactor UltimateSpread(CanadaFactorBook b) =>
        // LICAT 5.1.1 ultimate spread
        b.Get("Interest.UltimateSpread", 0.008, "LICAT 2025, 5.1.1");

    /// <summary>
    /// Four scenario names. ScenarioShock takes an integer scenario, not one of these strings.
    /// </summary>
    public static IReadOnlyList<string> InterestScenarios { get; } = ["Down", "Flattener", "Up", "Steepener"];

    /// <summary>LICAT 5.1.2.1 interest-risk shock, as a fraction of the risk-free rate. Horizon-varying:
    /// the short shock formula up to twenty years, a linear transition to the ultimate-rate shock between
    /// twenty and seventy years, and the flat ultimate shock beyond.</summary>
    public static double ScenarioShock(int scenario, double t, Func<double, double> riskFree, double ultimateShock)
    {
        // Short-end shock formula. The rate is floored at 0.005 before the square root, so zero or
        // negative rates give the same root, and both slope and intercept move linearly with tt.
        // Scenarios 1 and 3 share one coefficient set with opposite signs on the root term; 2 and
        // any other value use the second set, again with opposite signs.
        double Short(int s, double tt, double r)
        {
            var root = Math.Sqrt(Math.Max(r, 0.005));
            return s switch
            {
                1 => -((0.139468 - 0.001873 * tt) * root) + (0.00492658 - 0.00010633 * tt),
                2 => ((0.112699 - 0.005997 * tt) * root) + (0.00394084 - 0.00008336 * tt),
                3 => (0.139468 - 0.001873 * tt) * root + (0.00492658 - 0.00010633 * tt),
                _ => -((0.112699 - 0.005997 * tt) * root) + (0.00394084 - 0.00008336 * tt),
            };
        }

        // Scenarios 1 and 2, and any lower number, take the negative ultimate shock beyond twenty
        // years; 3 and above take the positive one.
        var sign = scenario <= 2 ? -1.0 : 1.0;
        if (t <= 20)
        {
            // Horizons below a quarter year, including zero or negative t, are evaluated at 0.25,
            // and riskFree is called at that floored horizon.
            var tt = Math.Max(0.25, t);
            return Short(scenario, tt, riskFree(tt));
        }

        // The twenty-year value anchors the blend. It is computed on every call past twenty years,
        // so riskFree(20) is called even when t is seventy or more.
        var atTwenty = Short(scenario, 20, riskFree(20));
        if (t >= 70)
        {
            // From seventy years on, the result no longer depends on riskFree or on the short
            // formula.
            return sign * ultimateShock;
        }

        // Straight-line blend over the fifty years from 20 to 70. At t = 45 the weight is 25/50 =
        // 0.5, so the result sits halfway between the twenty-year short shock and the signed
        // ultimate shock.
        return atTwenty + ((sign * ultimateShock - atTwenty) * (t - 20) / 50);
    }

    // LICAT 6.1: rate used to discount insurance liabilities
    public static CanadaFactor InsuranceDiscountRate(CanadaFactorBook b, string region) => region switch
    {
        "Europe other than UK" => b.Get("Insurance.DiscountRate.Europe", 0.036, "LICAT 2025, 6.1"),
        "Japan" => b.Get("Insurance.DiscountRate.Japan", 0.018, "LICAT 2025, 6.1"),
        _ => b.Get("Insurance.DiscountRate." + RegionKey(region), 0.053, "LICAT 2025, 6.1"),
    };

    // LICAT 6.2.2 / 6.2.3 / 6.2.4 — mortality
    public static CanadaFactor MortalityLevelBase(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.LevelBase", 0.11, "LICAT 2025, 6.2.2");

    public static CanadaFactor MortalityLevelVolatilityWeight(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.LevelVolatilityWeight", 0.20, "LICAT 2025, 6.2.2");

    public static CanadaFactor MortalityLevelCap(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.LevelCap", 0.25, "LICAT 2025, 6.2.2");

    public static CanadaFactor MortalityDeathSupportedLevel(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.DeathSupportedLevel", 0.15, "LICAT 2025, 6.2.2");

    public static CanadaFactor MortalityTrendReduction(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.TrendReduction", 0.75, "LICAT 2025, 6.2.3");

    /// <summary>
    /// A number of years (default 25), not a rate, though it is resolved like the other factors.
    /// </summary>
    public static CanadaFactor MortalityTrendYears(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.TrendYears", 25.0, "LICAT 2025, 6.2.3");

    public static CanadaFactor MortalityDeathSupportedTrend(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.DeathSupportedTrend", 0.75, "LICAT 2025, 6.2.3");

    /// <summary>
    /// A multiplier with default 2.7, not a percentage.
    /// </summary>
    public static CanadaFactor MortalityVolatilityMultiplier(CanadaFactorBook b) =>
        b.Get("Insurance.Mortality.VolatilityMultiplier", 2.7, "LICAT 2025, 6.2.4");

    // LICAT 6.2.5 mortality catastrophe
    public static CanadaFactor MortalityCatastrophe(CanadaFactorBook b, string region) => region switch
    {
        "Canada" => b.Get("Insurance.Mortality.Catastrophe.Canada", 1.0, "LICAT 2025, 6.2.5"),
        "United States" => b.Get("Insurance.Mortality.Catastrophe.UnitedStates", 1.2, "LICAT 2025, 6.2.5"),
        "United Kingdom" => b.Get("Insurance.Mortality.Catastrophe.UnitedKingdom", 1.2, "LICAT 2025, 6.2.5"),
        "Europe other than UK" => b.Get("Insurance.Mortality.Catastrophe.Europe", 1.5, "LICAT 2025, 6.2.5"),
        _ => b.Get("Insurance.Mortality.Catastrophe." + RegionKey(region), 2.0, "LICAT 2025, 6.2.5"),
    };

    // LICAT 6.3 longevity
    public static CanadaFactor LongevityLevel(CanadaFactorBook b, string region, bool registered) =>
        region is "Canada" or "United States" or "United Kingdom"
            ? (registered
                ? (region == "Canada"
                    ? b.Get("Insurance.Longevity.Level.RegisteredCanada", 0.10, "LICAT 2025, 6.3")
                    : b.Get("Insurance.Longevity.Level.RegisteredUsUk", 0.12, "LICAT 2025, 6.3"))
                : b.Get("Insurance.Longevity.Level.NonRegistered", 0.20, "LICAT 2025, 6.3"))
            : b.Get("Insurance.Longevity.Level.Other", 0.15, "LICAT 2025, 6.3");

    public static CanadaFactor LongevityTrend(CanadaFactorBook b) =>
        b.Get("Insurance.Longevity.Trend", 0.75, "LICAT 2025, 6.3");

    // LICAT 6.4 morbidity
    public static CanadaFactor MorbidityIncidence(CanadaFactorBook b, string product) => product switch
    {
        "Critical illness" => b.Get("Insurance.Morbidity.Incidence.CriticalIllness", 0.35, "LICAT 2025, 6.4"),
        "Long-term care" => b.Get("Insurance.Morbidity.Incidence.LongTermCare", 0.30, "LICAT 2025, 6.4"),
        "Disability income" => b.Get("Insurance.Morbidity.Incidence.Disability", 0.25, "LICAT 2025, 6.4"),
        _ => b.Get("Insurance.Morbidity.Incidence.Other", 0.20, "LICAT 2025, 6.4"),
    };

    /// <summary>
    /// Only "Long-term care" has its own key. Every other product, critical illness and unknown
    /// names included, resolves the Disability termination key.
    /// </summary>
    public static CanadaFactor MorbidityTermination(CanadaFactorBook b, string product) =>
        product == "Long-term care"
            ? b.Get("Insurance.Morbidity.Termination.LongTermCare", 0.25, "LICAT 2025, 6.4")
            : b.Get("Insurance.Morbidity.Termination.Disability", 0.25, "LICAT 2025, 6.4");

    /// <summary>
    /// Unknown products default to 0.30 here, while MorbidityIncidence gives them 0.20 and
    /// MorbidityCatastrophe gives them 0.25.
    /// </summary>
    public static CanadaFactor MorbidityVolatility(CanadaFactorBook b, string product) => product switch
    {
        "Critical illness" => b.Get("Insurance.Morbidity.Volatility.CriticalIllness", 0.50, "LICAT 2025, 6.4"),
        "Long-term care" => b.Get("Insurance.Morbidity.Volatility.LongTermCare", 0.30, "LICAT 2025, 6.4"),
        "Disability income" => b.Get("Insurance.Morbidity.Volatility.Disability", 0.25, "LICAT 2025, 6.4"),
        _ => b.Get("Insurance.Morbidity.Volatility.Other", 0.30, "LICAT 2025, 6.4"),
    };

    public static CanadaFactor MorbidityCatastrophe(CanadaFactorBook b, string product) => product switch
    {
        "Critical illness" => b.Get("Insurance.Morbidity.Catastrophe.CriticalIllness", 0.05, "LICAT 2025, 6.4"),
        "Long-term care" => b.Get("Insurance.Morbidity.Catastrophe.LongTermCare", 0.10, "LICAT 2025, 6.4"),
        "Disability income" => b.Get("Insurance.Morbidity.Catastrophe.Disability", 0.25, "LICAT 2025, 6.4"),
        _ => b.Get("Insurance.Morbidity.Catastrophe.Other", 0.25, "LICAT 2025, 6.4"),
    };

    // LICAT 6.5 lapse
    public static CanadaFactor LapseLevelTrend(CanadaFactorBook b) => b.Get("Insurance.Lapse.LevelTrend", 0.30, "LICAT 2025, 6.5");

    public static CanadaFactor LapseVolatility(CanadaFactorBook b) => b.Get("Insurance.Lapse.Volatility", 0.30, "LICAT 2025, 6.5");

    /// <summary>
    /// Sensitive and supported lapse catastrophe use separate keys, with defaults 0.20 and 0.40.
    /// </summary>
    public static CanadaFactor LapseCatastropheSensitive(CanadaFactorBook b) => b.Get("Insurance.Lapse.CatastropheSensitive", 0.20, "LICAT 2025, 6.5");

    public static CanadaFactor LapseCatastropheSupported(CanadaFactorBook b) => b.Get("Insurance.Lapse.CatastropheSupported", 0.40, "LICAT 2025, 6.5");

    // LICAT 6.6 expense
    public static CanadaFactor ExpenseFirstYear(CanadaFactorBook b) => b.Get("Insurance.Expense.FirstYear", 0.20, "LICAT 2025, 6.6");

    public static CanadaFactor ExpensePermanent(CanadaFactorBook b) => b.Get("Insurance.Expense.Permanent", 0.10, "LICAT 2025, 6.6");

    // LICAT 11.1.1 mortality life/death correlation
    public static CanadaFactor MortalityLifeDeathCorrelation(CanadaFactorBook b) =>
        b.Get("Aggregation.MortalityLifeDeathCorrelation", -0.75, "LICAT 2025, 11.1.1");

    // LICAT 11.2.1 level-trend haircut
    public static CanadaFactor LevelTrendHaircut(CanadaFactorBook b) =>
        b.Get("Aggregation.LevelTrendHaircut", 0.5, "LICAT 2025, 11.2.1");

    // LICAT 11.2.2 credit, market and insurance correlation
    public static CanadaFactor CreditMarketInsuranceCorrelation(CanadaFactorBook b) =>
        b.Get("Aggregation.CreditMarketInsuranceCorrelation", 0.5, "LICAT 2025, 11.2.2");

    /// <summary>LICAT 11.1.1 closed-form aggregate requirement for one risk branch; zero when u is not positive.</summary>
    public static double AggregateRequirement(double u, double lt, double d)
    {
        // Any u at or below a tiny tolerance, zero or negative included, returns zero before any
        // division.
        if (u <= 1e-12)
        {
            return 0;
        }

        // The quadratic term divides by 2u − lt. When lt is at least twice u, the bracket is
        // dropped instead of dividing by zero or a negative number.
        var denominator = (2 * u) - lt;
        // A negative bracket adds nothing, because it is floored at zero in the return.
        var bracket = denominator > 1e-12
            ? (((14 * u) - (7 * lt) - (62 * d)) / 60) + (2 * d * d / denominator)
            : 0;
        // Worked example: u = 100, lt = 40 and d = 10 give a denominator of 160. The bracket is
        // (1400 − 280 − 620)/60 + 200/160 ≈ 8.333 + 1.25 = 9.583, so the result is 80 + 4 + 9.583
        // ≈ 93.58.
        return (0.8 * u) + (0.1 * lt) + Math.Max(bracket, 0);
    }

    // LICAT 7.4 segregated fund guarantee factors
    public static CanadaFactor SegFundGmwb(CanadaFactorBook b) => b.Get("SegFund.Gmwb", 0.15, "LICAT 2025, 7.4");

    public static CanadaFactor SegFundGmmb(CanadaFactorBook b) => b.Get("SegFund.Gmmb", 0.10, "LICAT 2025, 7.4");

    public static CanadaFactor SegFundGmdb(CanadaFactorBook b) => b.Get("SegFund.Gmdb", 0.10, "LICAT 2025, 7.4");

    // LICAT 7.5.2 segregated fund transition factor
    public static CanadaFactor SegFundTransition(CanadaFactorBook b) =>
        b.Get("SegFund.Transition", 1.1, "LICAT 2025, 7.5.2");

    // LICAT 8.2 operational risk basic charges
    public static CanadaFactor OperationalDirectPremiums(CanadaFactorBook b) =>
        b.Get("OperationalRisk.DirectPremiums", 0.025, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalAssumedPremiums(CanadaFactorBook b) =>
        b.Get("OperationalRisk.AssumedPremiums", 0.0175, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalSegFundGuaranteed(CanadaFactorBook b) =>
        b.Get("OperationalRisk.SegFundGuaranteed", 0.004, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalPayoutAnnuities(CanadaFactorBook b) =>
        b.Get("OperationalRisk.PayoutAnnuities", 0.0015, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalUniversalLife(CanadaFactorBook b) =>
        b.Get("OperationalRisk.UniversalLife", 0.001, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalInvestmentProducts(CanadaFactorBook b) =>
        b.Get("OperationalRisk.InvestmentProducts", 0.001, "LICAT 2025, 8.2.1");

    public static CanadaFactor OperationalLargeIncreaseThreshold(CanadaFactorBook b) =>
        b.Get("OperationalRisk.LargeIncreaseThreshold", 1.2, "LICAT 2025, 8.2.2");

    public static CanadaFactor OperationalGeneral(CanadaFactorBook b) =>
        b.Get("OperationalRisk.General", 0.0575, "LICAT 2025, 8.2.3");

    public static CanadaFactor OperationalSegFund(CanadaFactorBook b) =>
        b.Get("OperationalRisk.SegFund", 0.045, "LICAT 2025, 8.2.3");

    public static CanadaFactor OperationalCededPremiums(CanadaFactorBook b) =>
        b.Get("OperationalRisk.CededPremiums", 0.025, "LICAT 2025, 8.2.3");

    // LICAT 9 par products
    public static CanadaFactor ParDividendShare(CanadaFactorBook b) =>
        b.Get("Par.DividendShare", 0.75, "LICAT 2025, 9.1.2");

    public static CanadaFactor ParFloorOtherRisks(CanadaFactorBook b) =>
        b.Get("Par.FloorOtherRisks", 0.30, "LICAT 2025, 9.1.2");

    public static CanadaFactor Scalar(CanadaFactorBook b) =>
        b.Get("Aggregation.Scalar", 1.0, "LICAT 2025, 1.1.5 and 11.3");

    /// <summary>
    /// A limit expressed as a fraction (default 0.10), under the Capital key family, not Credit.
    /// </summary>
    public static CanadaFactor DtaTemporaryLimit(CanadaFactorBook b) =>
        b.Get("Capital.DtaTemporaryLimit", 0.10, "LICAT 2025, 2.1.2.5");

    public static CanadaFactor NonCommonTier1Limit(CanadaFactorBook b) =>
        b.Get("Capital.NonCommonTier1Limit", 0.25, "LICAT 2025, 2.3");

    /// <summary>
    /// Capital key family, default 0.75. The key name differs from the method name, so the book
    /// must use "Capital.CsvDeficiencyTier2".
    /// </summary>
    public static CanadaFactor CsvDeficiencyTier2Share(CanadaFactorBook b) =>
        b.Get("Capital.CsvDeficiencyTier2", 0.75, "LICAT 2025, 2.2");

    public static CanadaFactor Tier2Limit(CanadaFactorBook b) =>
        b.Get("Capital.Tier2Limit", 1.0, "LICAT 2025, 2.3");

    public static CanadaFactor CoreSurplusAllowanceShare(CanadaFactorBook b) =>
        b.Get("Ratio.CoreSurplusAllowanceShare", 0.7, "LICAT 2025, 1.1");

    /// <summary>
    /// The citation here is a descriptive label, not a guideline section as in the other entries.
    /// </summary>
    public static CanadaFactor DefaultRiskAdjustmentShare(CanadaFactorBook b) =>
        b.Get("Capital.RiskAdjustmentPercentOfBel", 0.05, "Proxy: risk adjustment as a share of the net best estimate");

    /// <summary>
    /// Maps display region names to key fragments. Any unlisted name becomes "Other", so all such
    /// regions share one book entry. In MortalityCatastrophe, for example, Japan reaches the
    /// default arm and resolves "Insurance.Mortality.Catastrophe.Japan" with default 2.0.
    /// </summary>
    public static string RegionKey(string region) => region switch
    {
        "Canada" => "Canada",
        "United States" => "UnitedStates",
        "United Kingdom" => "UnitedKingdom",
        "Europe other than UK" => "Europe",
        "Japan" => "Japan",
        _ => "Other",
    };

    /// <summary>Correlation matrix C2 (LICAT 2025, 11.4.1) over the nine-element insurance risk order:
    /// [Mortality, Longevity, Morbidity-incidence, Morbidity-termination, Lapse-sensitive,
    ///  Lapse-supported, Lapse-sensitive-SEG, Lapse-supported-SEG, Expenses].</summary>
    public static double[,] InsuranceCorrelation { get; } = new double[,]
    {
        { 1.00, -0.25, 0.50, -0.25, 0.25, 0.00, 0.25, 0.00, 0.50 },
        { -0.25, 1.00, -0.25, 0.50, 0.25, -0.25, 0.25, -0.25, 0.25 },
        { 0.50, -0.25, 1.00, 0.25, 0.50, 0.00, 0.50, 0.00, 0.50 },
        { -0.25, 0.50, 0.25, 1.00, 0.50, -0.25, 0.50, -0.25, 0.50 },
        { 0.25, 0.25, 0.50, 0.50, 1.00, -0.50, 1.00, -0.50, 0.50 },
        { 0.00, -0.25, 0.00, -0.25, -0.50, 1.00, -0.25, 1.00, -0.25 },
        { 0.25, 0.25, 0.50, 0.50, 1.00, -0.25, 1.00, -0.25, 0.50 },
        { 0.00, -0.25, 0.00, -0.25, -0.50, 1.00, -0.25, 1.00, -0.25 },
        { 0.50, 0.25, 0.50, 0.50, 0.50, -0.25, 0.50, -0.25, 1.00 },
    };

    /// <summary>
    /// Labels for InsuranceCorrelation: nine names in the order given in the matrix summary, so
    /// index i here names row and column i of the matrix.
    /// </summary>
    public static IReadOnlyList<string> InsuranceComponents { get; } =
    [
        "Mortality",
        "Longevity",
        "Morbidity incidence and claims",
        "Morbidity termination",
        "Lapse sensitive",
        "Lapse supported",
        "Lapse sensitive (segregated funds)",
        "Lapse supported (segregated funds)",
        "Expense",
    ];
}
