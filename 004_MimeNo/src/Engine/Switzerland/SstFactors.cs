/*
 * Supplies the numeric factors used for market, credit, life, health, non-life, aggregation,
 * run-off and expected-return calculations, each resolved through a CanadaFactorBook under a
 * dotted key. Most accessors build that key, choose a built-in default and assemble a citation
 * string, then pass all three to Src. The default can be a fixed constant, a value the caller
 * supplies, a switch on class, band or bucket, or a row of NonLifeTable. Citations that embed
 * Assumption can later be recognised by FlagKind. Currency helpers map any currency code to either
 * a priced code or a regional label.
 */
using System.Globalization;
using MimeNo.Engine.Canada;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// Keys follow a dotted Area.Factor[.Qualifier] pattern. Two calls that build the same key read the
/// same book entry.
/// </summary>
public static class SstFactors
{
    public const string Guideline = "SST";

    /// <summary>The data vintage the built-in defaults are calibrated to.</summary>
    public static readonly DateTime CalibrationDate = new(2025, 12, 31);
    public const int CalibrationYear = 2026;

    /// <summary>
    /// The flag a citation carries when its value is a model assumption rather than a number the guideline states.
    /// </summary>
    public const string FlagAssumption = "model assumption";

    /// <summary>
    /// A null citation counts as empty. The match ignores case, so any citation built with
    /// Assumption, which starts "Model assumption —", returns FlagAssumption; every other citation
    /// returns an empty string.
    /// </summary>
    public static string FlagKind(string citation) =>
        (citation ?? string.Empty).Contains(FlagAssumption, StringComparison.OrdinalIgnoreCase) ? FlagAssumption : string.Empty;

    /// <summary>
    /// These prefixes are interpolated into the citation strings below, so changing one changes the
    /// citation text of every factor that uses it.
    /// </summary>
    public const string Market = "FINMA, Technische Beschreibung SST-Standardmodell Marktrisiko (31.10.2025)";
    public const string Credit = "FINMA, Technische Beschreibung SST-Standardmodell Kreditrisiko (31.10.2025)";
    public const string Life = "FINMA, Technische Beschreibung SST-Standardmodell Leben (31.10.2025)";
    public const string Health = "FINMA, Technische Beschreibung SST-Standardmodell Kranken (31.10.2025)";
    public const string NonLife = "FINMA, Technische Beschreibung SST-Standardmodell Schadenversicherung (31.10.2025)";
    public const string Aggregation = "FINMA, Technische Beschreibung SST-Standardmodell Aggregation und Mindestbetrag (31.10.2025)";
    public const string Scenarios = "FINMA, Technische Beschreibung Szenarien (31.10.2025)";
    public const string Template = "FINMA SST Template 2026 (31.01.2026)";
    public const string NonLifeTemplate = "FINMA SST Nonlife Template 2026";

    /// <summary>
    /// Only MortgageRiskWeight (class B.3.5) and DerivativeAddOn embed this text, which makes their
    /// citations the ones FlagKind reports.
    /// </summary>
    public const string Assumption =
        "Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab";

    public const double ResidentialBeta = 0.3475;

    public const int UnratedClass = 4;

    public const double LifeQuantile = 0.995;

    /// <summary>
    /// Single funnel for every book lookup: it forwards the key, default and citation to the book's
    /// Get and exposes only the returned factor, whose Value each caller reads.
    /// </summary>
    private static CanadaFactor Src(CanadaFactorBook book, string key, double defaultValue, string citation) => book.Get(key, defaultValue, citation);

    // --- market ---

    public static double MarketVolatility(CanadaFactorBook book, string factor, double builtIn) => Src(book,
        $"Market.Volatility.{factor}", builtIn,
        $"{Template}, Market (Dynamic) B7:D45 ({Market} §5.2)").Value;

    /// <summary>
    /// The key is fixed and the default comes from the caller, so the 25% quoted in the citation is
    /// text only and is not enforced here.
    /// </summary>
    public static double ParticipationVolatility(CanadaFactorBook book, double builtIn) => Src(book, "Market.ParticipationVolatility", builtIn,
        $"{Template}, General Parameters D10 ({Market} §3.2.1: 25% for immaterial participations)").Value;

    /// <summary>
    /// The CHF test is an exact, case-sensitive match. "CHF" gets key Market.DeltaShift.CHFRates
    /// with default 0.01; any other string, including "chf", gets its own key with default 0.014.
    /// </summary>
    public static double RateDeltaShift(CanadaFactorBook book, string currency) => Src(book, $"Market.DeltaShift.{currency}Rates",
        currency == "CHF" ? 0.01 : 0.014,
        $"{Template}, Delta Terms D7:F18 ({Market} Table 4)").Value;

    // --- credit ---

    public static double CreditRho(CanadaFactorBook book, double builtIn) => Src(book, "Credit.Rho", builtIn,
        $"{Credit} §3.4 (factor loading ρ = 0.45); {Template}, Credit Risk Parameters U7").Value;

    /// <summary>
    /// Like CreditRho and BaselFactor, the default is supplied by the caller; the percentages in
    /// the citation describe the source and are not applied.
    /// </summary>
    public static double CreditCorrelation(CanadaFactorBook book, double builtIn) => Src(book, "Credit.Corr", builtIn,
        $"{Credit} §2.9 (one-factor model and Basel remainder, 95%); {Template}, Credit Risk Parameters U8").Value;

    /// <summary>
    /// Uses a fixed key with a caller-supplied default, like the other credit parameters above.
    /// </summary>
    public static double BaselFactor(CanadaFactorBook book, double builtIn) => Src(book, "Credit.BaselFactor", builtIn,
        $"{Credit} §2.6 (capital = 8% of the risk-weighted assets); {Template}, General Parameters D7").Value;

    /// <summary>
    /// Keyed per position class, for example "A.1.1" gives Credit.Lgd.A.1.1. The default still
    /// comes from the caller rather than from the percentages quoted in the citation.
    /// </summary>
    public static double Lgd(CanadaFactorBook book, string positionClass, double builtIn) => Src(book, $"Credit.Lgd.{positionClass}", builtIn,
            $"{Credit} §3.3 (A.1.1 65%, B.2.1 10%, else 70%); {Template}, Credit Risk Parameters B7:C60")
        .Value;

    /// <summary>
    /// The integer class is formatted into the key, so class 3 reads Credit.SpreadCurve.3.
    /// </summary>
    public static double SpreadCurve(CanadaFactorBook book, int ratingClass, double builtIn) => Src(book, $"Credit.SpreadCurve.{ratingClass}",
        builtIn,
        $"{Credit} §3.5 (spread change on migration); {Template}, Credit Risk Parameters P7:Q14").Value;

    /// <summary>
    /// A.6.1 corporates — rating classes 1–7 with classes 7 and 8 sharing the 150% bucket.
    /// </summary>
    public static double CorporateRiskWeight(CanadaFactorBook book, int ratingClass)
    {
        // Classes 7 and 8 map to the same grade "7", so one override of Credit.RiskWeight.A.6.1.7
        // changes both. Any class outside 1–8 (0, negative, 9 and above) becomes "Unrated" with
        // 100%.
        var (grade, builtIn) = ratingClass switch
        {
            1 => ("1", 0.20),
            2 => ("2", 0.20),
            3 => ("3", 0.50),
            4 => ("4", 0.75),
            5 => ("5", 1.00),
            6 => ("6", 1.50),
            7 or 8 => ("7", 1.50),
            _ => ("Unrated", 1.00)
        };
        // For example, ratingClass 4 reads Credit.RiskWeight.A.6.1.4 with default 0.75.
        return Src(book, $"Credit.RiskWeight.A.6.1.{grade}", builtIn,
            $"{Credit} §2.7 (A.6.1 corporates: 20/20/50/75/100/150/150%, unrated 100%); {Template}, Credit Risk Basel").Value;
    }

    /// <summary>
    /// Mortgage risk weights by class, picked by the bucket that holds the loan-to-value ratio; the last bucket has no upper limit.
    /// </summary>
    public static (double Weight, string Bucket) MortgageRiskWeight(CanadaFactorBook book, string mortgageClass, double ltv)
    {
        (double MaxLtv, double Weight)[] schedule = mortgageClass switch
        {
            "B.3.1" => [(0.5, 0.2), (0.6, 0.25), (0.8, 0.35), (0.9, 0.45), (1.0, 0.55), (double.PositiveInfinity, 0.75)],
            "B.3.2" => [(0.5, 0.3), (0.6, 0.35), (0.7, 0.55), (0.8, 0.6), (0.9, 0.75), (1.0, 0.85), (double.PositiveInfinity, 1.1)],
            "B.3.3" => [(0.6, 0.6), (double.PositiveInfinity, 1.0)],
            "B.3.4" => [(0.6, 0.7), (0.8, 1.0), (double.PositiveInfinity, 1.15)],
            _ => [(double.PositiveInfinity, 1.0)]
        };
        // Negative ratios are clamped to 0 and fall into the first bucket. NaN and both infinities
        // become +∞ and fall into the top bucket.
        var value = double.IsFinite(ltv) ? Math.Max(0.0, ltv) : double.PositiveInfinity;
        // Every schedule ends at +∞, so First always finds a row. The 1e-12 slack keeps a ratio a
        // rounding step above a limit inside that limit's bucket. Example: B.3.1 with ltv 0.75
        // stops at MaxLtv 0.8, giving weight 0.35.
        var bucket = schedule.First(s => value <= s.MaxLtv + 1e-12);
        // The top bucket is labelled from the second-to-last limit, so B.3.1 above 1.0 reads "LTV
        // above 100%". The single-row default schedule reads "all LTV". P0 formatting follows the
        // current culture.
        var bucketLabel = double.IsPositiveInfinity(bucket.MaxLtv)
            ? (schedule.Length > 1 ? $"LTV above {schedule[^2].MaxLtv:P0}" : "all LTV")
            : $"LTV up to {bucket.MaxLtv:P0}";
        // B.3.5 and any unrecognised class share the one-row 100% schedule, but only B.3.5 carries
        // the Assumption marker in its citation.
        var citation = mortgageClass == "B.3.5"
            ? $"{Credit} §2.4 (ERV Art. 72c(5)); 100% — {Assumption}"
            : $"{Credit} §2.4, ERV Art. 72c and Annex 3 Ziff. 3 ({mortgageClass}, {bucketLabel})";
        // Invariant formatting keeps the key culture-independent: 0.5 gives "0.5", 1.0 gives "1"
        // and the top bucket gives "Above". B.3.1 at ltv 0.75 therefore reads
        // Credit.RiskWeight.B.3.1.0.8.
        var bucketKey = double.IsPositiveInfinity(bucket.MaxLtv) ? "Above" : bucket.MaxLtv.ToString("0.##", CultureInfo.InvariantCulture);
        // Only the weight can be overridden through the book; the label is always derived from the
        // schedule.
        return (Src(book, $"Credit.RiskWeight.{mortgageClass}.{bucketKey}", bucket.Weight, citation).Value, bucketLabel);
    }

    /// <summary>
    /// Uses a fixed key with a fixed 2% default and no caller input.
    /// </summary>
    public static double ClearedRiskWeight(CanadaFactorBook book) => Src(book, "Credit.RiskWeight.B.7.2", 0.02,
        $"{Credit} §2.7.3 (B.7.2 qualifying central counterparties, 2%)").Value;

    /// <summary>
    /// Each case has its own key and default, 0.10 when cancellable and 0.40 otherwise, so the two
    /// can be overridden independently.
    /// </summary>
    public static double CommitmentConversion(CanadaFactorBook book, bool cancellable) => cancellable
        ? Src(book, "Credit.Ccf.Cancellable", 0.10,
            $"{Credit} §2.7.3.2 (Annex 1a ERV); Basel III standardised approach, paragraph 84 (unconditionally cancellable commitments, 10%)").Value
        : Src(book, "Credit.Ccf.Commitment", 0.40,
            $"{Credit} §2.7.3.2 (Annex 1a ERV); Basel III standardised approach, paragraph 82 (commitments, 40%)").Value;

    /// <summary>
    /// Uses a fixed key with a fixed 100% default.
    /// </summary>
    public static double OtherAssetRiskWeight(CanadaFactorBook book) => Src(book, "Credit.RiskWeight.B.6.6", 1.00,
        $"{Credit} §2.7 (B.6.6 other positions, 100%)").Value;

    /// <summary>
    /// Current exposure method add-ons by maturity band. Each row is (up to 1 year, 1–5 years, beyond 5 years).
    /// </summary>
    public static double DerivativeAddOn(CanadaFactorBook book, string risk, double maturityYears)
    {
        // The limits are inclusive: exactly 1 year is bucket 0 and exactly 5 years is bucket 1.
        // Zero or negative maturities land in bucket 0. NaN fails both comparisons and lands in
        // bucket 2.
        var bucket = maturityYears <= 1.0 ? 0 : maturityYears <= 5.0 ? 1 : 2;
        // The match is exact and case-sensitive; any other risk text, including different casing,
        // takes the last row.
        double[] row = risk switch
        {
            "Interest rate" => [0.000, 0.0050, 0.0150], // 0%, 0.5% and 1.5%
            "Currency" => [0.010, 0.050, 0.075], // 1%, 5% and 7.5%
            "Equity" => [0.060, 0.080, 0.100], // 6%, 8% and 10%
            _ => [0.100, 0.120, 0.150] // 10%, 12% and 15%
        };
        // The band name is appended to the key so each maturity band can be overridden on its own.
        var band = bucket switch { 0 => "UpTo1y", 1 => "1to5y", _ => "Over5y" };
        // Spaces are removed from the key, so "Interest rate" at 3 years reads
        // Credit.AddOn.Interestrate.1to5y with default 0.005. risk must not be null, because
        // Replace is called on it.
        return Src(book, $"Credit.AddOn.{risk.Replace(" ", "", StringComparison.Ordinal)}.{band}", row[bucket],
            $"{Credit} §2.7.3, KreV-FINMA chapter 2 (current exposure method add-ons) — {Assumption}") .Value;
    }

    // --- insurance, life ---

    public static double MortalityShock(CanadaFactorBook book) => Src(book, "Life.Shock.Mortality", 1.15,
        $"{Life} §4 (mortality × 1.15, all non-annuity business)").Value;

    /// <summary>
    /// Each life shock has its own fixed key and default multiplier. Factors below 1 reduce the
    /// rate they scale, as here for annuity mortality.
    /// </summary>
    public static double LongevityShock(CanadaFactorBook book) => Src(book, "Life.Shock.Longevity", 0.85,
        $"{Life} §4 (mortality × 0.85, annuity business)").Value;

    /// <summary>
    /// Uses a fixed key with a default multiplier of 1.25.
    /// </summary>
    public static double DisabilityShock(CanadaFactorBook book) => Src(book, "Life.Shock.Disability", 1.25,
        $"{Life} §4 (disability incidence × 1.25)").Value;

    /// <summary>
    /// The default of 0.60 is below 1, so it lowers reactivation.
    /// </summary>
    public static double ReactivationShock(CanadaFactorBook book) => Src(book, "Life.Shock.Reactivation", 0.60,
        $"{Life} §4 (reactivation × 0.60)").Value;

    /// <summary>
    /// This key is kept separate from CostBvgShock, so the two 1.25 defaults can diverge.
    /// </summary>
    public static double CostsShock(CanadaFactorBook book) => Src(book, "Life.Shock.Costs", 1.25,
        $"{Life} §4 (all costs × 1.25, other than BVG)").Value;

    /// <summary>
    /// Covers BVG costs only; all other costs use CostsShock.
    /// </summary>
    public static double CostBvgShock(CanadaFactorBook book) => Src(book, "Life.Shock.CostBvg", 1.25,
        $"{Life} §4 (BVG costs × 1.25)").Value;

    /// <summary>
    /// Each of the four flag combinations has its own key. Upward shocks default above 1 (1.15
    /// Swiss, 1.25 foreign) and downward ones below 1. For example, foreign and down gives
    /// LapsesForeignDown at 0.75.
    /// </summary>
    public static double LapseShock(CanadaFactorBook book, bool foreign, bool down) => (foreign, down) switch
    {
        (false, false) => Src(book, "Life.Shock.LapsesSwitzerland", 1.15, $"{Life} §4 (lapse × 1.15, Swiss business)").Value,
        (true, false) => Src(book, "Life.Shock.LapsesForeign", 1.25, $"{Life} §4 (lapse × 1.25, foreign business)").Value,
        (false, true) => Src(book, "Life.Shock.LapsesSwitzerlandDown", 0.85,
            $"{Life} §4 fn. 13 (defined adjustment: × 0.85 where fewer lapses are adverse)").Value,
        _ => Src(book, "Life.Shock.LapsesForeignDown", 0.75, $"{Life} §4 fn. 13 (defined adjustment: × 0.75 where fewer lapses are adverse)").Value
    };

    /// <summary>
    /// The down flag alone selects between two keys, 0.60 and 1.40; BVG lapses have no foreign
    /// variant.
    /// </summary>
    public static double LapseBvgShock(CanadaFactorBook book, bool down) => down
        ? Src(book, "Life.Shock.LapsesBvgDown", 0.60, $"{Life} §4 fn. 13 (BVG lapses × 0.60 where fewer lapses are adverse)").Value
        : Src(book, "Life.Shock.LapsesBvg", 1.40, $"{Life} §4 (BVG lapses × 1.40)").Value;

    // --- insurance, health ---

    public static double KtgSingleClaimCv(CanadaFactorBook book) => Src(book, "Health.Ktg.SingleClaimCv", 2.5,
        $"{Health} §6.2 (CV of a single KTG claim 2.5)").Value;

    /// <summary>
    /// Uses a fixed key with a default of 0.08.
    /// </summary>
    public static double KtgParameterCv(CanadaFactorBook book) => Src(book, "Health.Ktg.ParameterCv", 0.08,
        $"{Health} §6.2 (parameter risk CV 8%)").Value;

    /// <summary>
    /// Every scenario name gets its own key but the same default of 0.005, for example
    /// Health.Scenario.X.Probability.
    /// </summary>
    public static double HealthScenarioProbability(CanadaFactorBook book, string scenario) =>
        Src(book, $"Health.Scenario.{scenario}.Probability", 0.005, $"{Health} §5.3 / §6.3 (probability 0.5%)").Value;

    // --- risk aggregation & MVM ---

    public static double CostOfCapital(CanadaFactorBook book, double builtIn) => Src(book, "Mvm.CostOfCapital", builtIn,
        $"{Aggregation} §6.1 (cost-of-capital rate 6%); {Template}, General Parameters D8").Value;

    /// <summary>
    /// Uses a fixed key with a default of 0.06. The formula quoted in the citation is not computed
    /// here.
    /// </summary>
    public static double NhmrBase(CanadaFactorBook book) => Src(book, "Mvm.NhmrFactor", 0.06,
        $"{Aggregation} §6.3 (6% × Σ χ BẼ ÷ Σ BẼ); {Template}, General Parameters D9").Value;

    /// <summary>
    /// Only the threshold value is returned; the test against it is made by the caller.
    /// </summary>
    public static double NhmrChiThreshold(CanadaFactorBook book) => Src(book, "Mvm.NhmrChiThreshold", 0.10,
        $"{Aggregation} §6.3 (χ = 1 when the payments after 15 years are at least 10% of the non-life best estimate)").Value;

    // --- run-off ---

    public static double RunOffFixedCost(CanadaFactorBook book) => Src(book, "RunOff.FixedCost", 15.0, $"{Life} §3.3.2 (SST fixed-cost provision CHF 15 Mio.)").Value;

    /// <summary>
    /// Returned as a plain share with a default of 0.00075; it is not combined here with
    /// RunOffFixedCost or RunOffCap.
    /// </summary>
    public static double RunOffAssetShare(CanadaFactorBook book) => Src(book, "RunOff.AssetShare", 0.00075,
        $"{Life} §3.3.2 (plus 0.075% of the assets)").Value;

    /// <summary>
    /// The cap is returned as its own factor with a default of 50.0.
    /// </summary>
    public static double RunOffCap(CanadaFactorBook book) => Src(book, "RunOff.Cap", 50.0, $"{Life} §3.3.2 (at most CHF 50 Mio.)").Value;
    
    /// <summary>
    /// γ, §4.2: life 0.8, all other business 0.9.
    /// </summary>
    public static double EfrGamma(CanadaFactorBook book, bool life) => life
        ? Src(book, "Efr.Gamma.Life", 0.8, $"{Market} §4.2 (γ = 0.8 for life insurers); {Template}, General Parameters D6").Value
        : Src(book, "Efr.Gamma.Other", 0.9, $"{Market} §4.2 (γ = 0.9); {Template}, General Parameters D6").Value;

    /// <summary>
    /// Expected excess returns by asset type, §4.2.
    /// </summary>
    public static double EfrReturn(CanadaFactorBook book, string type, double builtIn) => Src(book, $"Efr.Return.{type}", builtIn,
        $"{Market} §4.2 (expected excess returns); {Template}, Expected Financial Result C7:C12").Value;
    
    // --- non-life ---

    /// <summary>
    /// The per-line defaults of Table 6-2 to Table 6-5, by line-of-business code.
    /// </summary>
    public static double PyModelCov(CanadaFactorBook book, string code) => Src(book, $"NonLife.PyModelCov.{code}", NonLifeTable[code].PyModelCov,
        $"{NonLife} Table 6-2 (CoV model risk); {NonLifeTemplate}, NL_Default_Parameter E6:E19").Value;

    /// <summary>
    /// NonLifeTable[code] is read before the book is consulted, so an unknown or differently cased
    /// code throws KeyNotFoundException even if the book holds an entry. The same applies to
    /// PyModelCov.
    /// </summary>
    public static double PyParameterCov(CanadaFactorBook book, string code) => Src(book, $"NonLife.PyParameterCov.{code}",
        NonLifeTable[code].PyParameterCov,
        $"{NonLife} Table 6-2 (CoV parameter risk incl. model error); {NonLifeTemplate}, NL_Default_Parameter F6:F19").Value;

    /// <summary>
    /// Returns null without consulting the book when the line has no array, as for 3b and 5b.
    /// </summary>
    public static double? CyParameterCov(CanadaFactorBook book, string code, double threshold)
    {
        var values = NonLifeTable[code].CyParameterCov;
        // Example: code "1" with threshold 2.0 gives index 2, default 0.082 and key
        // NonLife.CyParameterCov.1.2. Threshold 3.0 gives key …1.3 but falls back to the 1 Mio.
        // default of 0.072.
        return values is null
            ? null
            : Src(book, $"NonLife.CyParameterCov.{code}.{ThresholdKey(threshold)}", values[ThresholdIndex(threshold)],
                $"{NonLife} Table 6-3 (CY parameter CoV by large-loss threshold); {NonLifeTemplate}, NL_Default_Parameter E25:H37").Value;
    }

    /// <summary>
    /// Follows the same null, key and fallback rules as CyParameterCov, using the SingleClaimCov
    /// column.
    /// </summary>
    public static double? SingleClaimCov(CanadaFactorBook book, string code, double threshold)
    {
        var values = NonLifeTable[code].SingleClaimCov;
        return values is null
            ? null
            : Src(book, $"NonLife.SingleClaimCov.{code}.{ThresholdKey(threshold)}", values[ThresholdIndex(threshold)],
                $"{NonLife} Table 6-4 (CoV of a single normal claim by threshold); {NonLifeTemplate}, NL_Default_Parameter E41:H53").Value;
    }

    /// <summary>
    /// Has no threshold dimension. Lines without large-loss data, such as 2, 7, 8, 12, 13, 3b and
    /// 5b, return null.
    /// </summary>
    public static double? LargeShare(CanadaFactorBook book, string code) => NonLifeTable[code].LargeShare is { } value
        ? Src(book, $"NonLife.LargeShare.{code}", value,
            $"{NonLife} Table 6-5 (share of large claims in the number of normal claims at CHF 0.5 Mio.); {NonLifeTemplate}, NL_Default_Parameter E59:E71").Value
        : null;

    /// <summary>
    /// Returns null for the same lines as LargeShare; otherwise it indexes the Pareto α column by
    /// threshold.
    /// </summary>
    public static double? LargeAlpha(CanadaFactorBook book, string code, double threshold)
    {
        var values = NonLifeTable[code].LargeAlpha;
        return values is null
            ? null
            : Src(book, $"NonLife.LargeAlpha.{code}.{ThresholdKey(threshold)}", values[ThresholdIndex(threshold)],
                $"{NonLife} Table 6-5 (Pareto α by threshold); {NonLifeTemplate}, NL_Default_Parameter F59:I71").Value;
    }

    /// <summary>
    /// 0.5 matches index 0, so code "1" reads key NonLife.LargeAlpha.1.0.5 with default 1.5.
    /// </summary>
    public static double? LargeAlphaAtHalf(CanadaFactorBook book, string code) => LargeAlpha(book, code, 0.5);

    public static double InflationG(CanadaFactorBook book, string code) => Src(book, $"NonLife.InflationG.{code}", NonLifeTable[code].InflationG,
        $"{NonLife} §6.11.1 (g-factor of the unexpected inflation shock)").Value;

    /// <summary>
    /// Year indices are zero-based: 0 gives the year-1 shock and 1 gives the year-2 shock. Any
    /// other year, including negatives, returns 0.0 without consulting the book, so no key exists
    /// for later years.
    /// </summary>
    public static double InflationShock(CanadaFactorBook book, int year) => year switch
    {
        0 => Src(book, "NonLife.Inflation.Year1", 0.045, $"{NonLife} §6.10 (unexpected inflation 4.5% in year 1)").Value,
        1 => Src(book, "NonLife.Inflation.Year2", 0.01, $"{NonLife} §6.10 (unexpected inflation 1% in year 2)").Value,
        _ => 0.0
    };

    /// <summary>
    /// The non-life default parameters as a single record per line of business.
    /// </summary>
    public sealed record NonLifeDefaults(
        string Code, double PyModelCov, double PyParameterCov,
        double[]? CyParameterCov, double[]? SingleClaimCov, double? LargeShare, double[]? LargeAlpha, double InflationG);

    /// <summary>The large-loss thresholds CHF 0.5 / 1 / 2 / 5 Mio.</summary>
    public static IReadOnlyList<double> Thresholds { get; } = [0.5, 1.0, 2.0, 5.0];

    /// <summary>
    /// The lookup is ordinal and case-sensitive, and codes are strings such as "3b" and "5a". Each
    /// array has four entries in the same order as Thresholds.
    /// </summary>
    public static IReadOnlyDictionary<string, NonLifeDefaults> NonLifeTable { get; } = new Dictionary<string, NonLifeDefaults>(StringComparer.Ordinal)
    {
        ["1"] = new NonLifeDefaults("1", 0.028, 0.035, new[] { 0.067, 0.072, 0.082, 0.084 },
            new[] { 3.5, 5.0, 6.5, 8.0 }, 0.0009, new[] { 1.5, 1.8, 2.0, 2.3 }, 0.8),
        ["2"] = new NonLifeDefaults("2", 0.036, 0.045, new[] { 0.070, 0.070, 0.070, 0.070 },
            new[] { 2.5, 2.5, 2.5, 2.5 }, null, null, 1.3),
        ["3"] = new NonLifeDefaults("3", 0.028, 0.035, new[] { 0.069, 0.070, 0.071, 0.073 },
            new[] { 4.0, 4.5, 6.0, 7.5 }, 0.000264, new[] { 1.4, 1.4, 1.5, 1.5 }, 1.5),
        ["3b"] = new NonLifeDefaults("3b", 0.028, 0.035, null, null, null, null, 1.5),
        ["4"] = new NonLifeDefaults("4", 0.036, 0.045, new[] { 0.080, 0.080, 0.080, 0.080 },
            new[] { 5.0, 6.5, 8.0, 10.0 }, 0.000728, new[] { 1.5, 1.6, 1.8, 1.9 }, 1.15),
        ["5a"] = new NonLifeDefaults("5a", 0.040, 0.050, new[] { 0.080, 0.080, 0.080, 0.080 },
            new[] { 4.0, 6.0, 7.0, 9.5 }, 0.000448, new[] { 1.5, 2.1, 2.7, 2.8 }, 0.7),
        ["5b"] = new NonLifeDefaults("5b", 0.016, 0.020, null, null, null, null, 0.0),
        ["6"] = new NonLifeDefaults("6", 0.040, 0.050, new[] { 0.060, 0.060, 0.060, 0.060 },
            new[] { 3.5, 4.5, 4.8, 5.5 }, 0.000607, new[] { 2.5, 2.5, 2.5, 2.5 }, 1.3),
        ["7"] = new NonLifeDefaults("7", 0.024, 0.030, new[] { 0.078, 0.078, 0.078, 0.078 },
            new[] { 2.0, 2.0, 2.0, 2.0 }, null, null, 0.0),
        ["8"] = new NonLifeDefaults("8", 0.040, 0.050, new[] { 0.160, 0.160, 0.160, 0.160 },
            new[] { 2.3, 2.3, 2.3, 2.3 }, null, null, 1.3),
        ["9"] = new NonLifeDefaults("9", 0.052, 0.065, new[] { 0.080, 0.080, 0.080, 0.090 },
            new[] { 3.5, 4.5, 5.0, 6.0 }, 0.000805, new[] { 1.6, 1.9, 1.9, 1.9 }, 1.0),
        ["10"] = new NonLifeDefaults("10", 0.040, 0.050, new[] { 0.120, 0.120, 0.120, 0.120 },
            new[] { 1.5, 2.0, 2.5, 3.5 }, 0.000264, new[] { 1.0, 1.1, 1.5, 2.5 }, 1.0),
        ["11"] = new NonLifeDefaults("11", 0.080, 0.100, new[] { 0.100, 0.100, 0.100, 0.100 },
            new[] { 3.0, 3.5, 4.0, 5.0 }, 0.00595, new[] { 1.1, 1.2, 1.2, 1.2 }, 0.8),
        ["12"] = new NonLifeDefaults("12", 0.028, 0.035, new[] { 0.075, 0.075, 0.075, 0.075 },
            new[] { 3.0, 3.0, 3.0, 3.0 }, null, null, 0.5),
        ["13"] = new NonLifeDefaults("13", 0.040, 0.050, new[] { 0.090, 0.090, 0.090, 0.090 },
            new[] { 5.0, 5.0, 5.0, 5.0 }, null, null, 1.0)
    };

    /// <summary>
    /// Formats with at most one decimal using the invariant culture, so 0.5 gives "0.5" and 1.0
    /// gives "1".
    /// </summary>
    private static string ThresholdKey(double threshold) => threshold.ToString("0.#", CultureInfo.InvariantCulture);

    private static int ThresholdIndex(double threshold)
    {
        // A threshold matches within 1e-9. The list is copied on each call.
        var index = Thresholds.ToList().FindIndex(t => Math.Abs(t - threshold) < 1e-9);
        // An unmatched threshold uses column 1, the 1 Mio. value, while its key still carries the
        // requested threshold.
        return index >= 0 ? index : 1;
    }

    /// <summary>
    /// Currencies outside the priced ones, bucketed by region.
    /// </summary>
    private static readonly HashSet<string> Americas = new(StringComparer.OrdinalIgnoreCase)
    {
        "USD", "CAD", "MXN", "BRL", "ARS", "CLP", "COP", "PEN", "UYU", "BOB", "PYG", "VES", "CRC", "GTQ", "HNL", "NIO", "PAB",
        "DOP", "JMD", "TTD", "BSD", "BBD", "BZD", "BMD", "KYD", "XCD", "HTG", "AWG", "ANG", "SRD", "GYD"
    };

    /// <summary>
    /// Like Americas, this set ignores case; callers normalise the code anyway.
    /// </summary>
    private static readonly HashSet<string> AsiaPacific = new(StringComparer.OrdinalIgnoreCase)
    {
        "JPY", "CNY", "CNH", "RMB", "HKD", "SGD", "AUD", "NZD", "KRW", "TWD", "INR", "IDR", "MYR", "THB", "PHP", "VND",
        "PKR", "BDT", "LKR", "NPR", "MMK", "KHR", "LAK", "MOP", "BND", "FJD", "PGK", "MNT"
    };

    /// <summary>
    /// A priced currency stays as it is; any other code is priced as USD (Americas), JPY (Asia-Pacific) or EUR (everything else).
    /// </summary>
    public static string RowCurrency(string currency)
    {
        // Null becomes empty, and surrounding spaces and case are normalised before any lookup.
        var code = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // The catalog is checked first, so a code that is both priced and in a region set returns
        // itself.
        if (MimeNo.Models.SstItemCatalog.Currencies.Contains(code)) return code;
        if (Americas.Contains(code)) return "USD";
        // For example, "thb" returns "JPY" and "BRL" returns "USD".
        if (AsiaPacific.Contains(code)) return "JPY";
        // Every remaining code, including an empty one the catalog does not list, is priced as
        // EUR.
        return "EUR";
    }

    /// <summary>
    /// The regional spot bucket of a quoted currency, labelled as the sheet presents it ("Europe, Middle East, Africa" etc.).
    /// </summary>
    public static string RegionOf(string currency)
    {
        var code = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // A priced currency returns its own code rather than a region label.
        if (MimeNo.Models.SstItemCatalog.Currencies.Contains(code)) return code;
        if (Americas.Contains(code)) return "Americas";
        // Unlisted and empty codes fall into the third label, mirroring the EUR default in
        // RowCurrency.
        return AsiaPacific.Contains(code) ? "Asia-Pacific" : "Europe, Middle East, Africa";
    }
}
