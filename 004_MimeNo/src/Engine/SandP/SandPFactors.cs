/*
 * Holds the lookup lists and factor readers for a risk-based capital model under a published set
 * of criteria. Each charge method clamps its band inputs, builds a dotted key, picks the built-in
 * value from SandPFactorTables and writes a citation, then reads the value through the
 * CanadaFactorBook it is given. Charges returns four values, one per stress level from 99.99% down
 * to 99.5%, while Single reads one scalar. Other helpers combine those values: tiered net amount
 * at risk, catastrophe loss completion, correlation matrices and diversification, hybrid capital
 * eligibility, and the capital-and-earnings category. The class keeps no mutable state; factor
 * reads all go through the book passed in.
 */
namespace MimeNo.Engine.SandP;

public static class SandPFactors
{
    public const string Guideline = "S&P";
    public const string Criteria = "S&P RBC criteria";
    public const string CriteriaTitle = "S&P Global Ratings, Insurer Risk-Based Capital Adequacy—Methodology And Assumptions (15 November 2023)";
    public const string RatingMethodology = "S&P Insurers Rating Methodology";
    /// <summary>
    /// Contains the phrase "Model assumption", so FlagKind marks any citation built from this text
    /// with FlagAssumption.
    /// </summary>
    public const string Assumption = "Model assumption — a reading of the criteria or a choice they leave to the analyst; override on the S&P tab";
    public const string FlagAssumption = "model assumption";
    /// <summary>
    /// Rating inputs whose names tie them to unrated parties; by RatingKeys order, the reinsurer
    /// and insurance-counterparty inputs (B) sit one category above the general one (CCC).
    /// </summary>
    public const SandPRating UnratedRatingInput = SandPRating.CCC;
    public const SandPRating UnratedReinsurerRatingInput = SandPRating.B;
    public const SandPRating UnratedInsuranceCounterpartyRatingInput = SandPRating.B;

    /// <summary>The disability tiers Table 25 prices (footnote 1): the first $50 million of direct and assumed premiums.</summary>
    public const double DisabilityTierBoundUsd = 50_000_000.0;

    /// <summary>
    /// The four level lists below are parallel, position by position: index 0 is the strictest
    /// level (99.99%, Extreme) and index 3 the 99.5% Moderate level. Code indexes them by
    /// (int)SandPLevel, so the enum's order must match this order.
    /// </summary>
    public static readonly IReadOnlyList<SandPLevel> Levels = [SandPLevel.Extreme, SandPLevel.Severe, SandPLevel.Substantial, SandPLevel.Moderate];
    public static readonly IReadOnlyList<double> ConfidenceLevels = [0.9999, 0.9995, 0.998, 0.995];
    /// <summary>
    /// These keys become the suffix of every per-level book key, e.g.
    /// "Credit.DepositsWithCedents.99.5".
    /// </summary>
    public static readonly IReadOnlyList<string> LevelKeys = ["99.99", "99.95", "99.8", "99.5"];
    public static readonly IReadOnlyList<string> LevelLabels = ["99.99%", "99.95%", "99.8%", "99.5%"];
    public static readonly IReadOnlyList<string> StressNames = ["Extreme", "Severe", "Substantial", "Moderate"];
    /// <summary>
    /// Indexed by (int)SandPRating throughout, both for key segments and for the rating column of
    /// the built-in tables, so the enum must run AAA to D in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> RatingKeys = ["AAA", "AA", "A", "BBB", "BB", "B", "CCC", "D"];
    /// <summary>
    /// Index positions are the 0 to 4 bands that TenorBand returns; the labels below match them one
    /// for one.
    /// </summary>
    public static readonly IReadOnlyList<string> TenorKeys = ["0-1y", "1-5y", "5-10y", "10-20y", "20y+"];
    public static readonly IReadOnlyList<string> TenorLabels = ["1 year or less", "over 1 to 5 years", "over 5 to 10 years", "over 10 to 20 years", "over 20 years"];
    /// <summary>
    /// Index positions are the 0 to 2 bands that LtvBand returns.
    /// </summary>
    public static readonly IReadOnlyList<string> LtvKeys = ["Ltv60", "Ltv60To80", "Ltv80"];
    public static readonly IReadOnlyList<string> LtvLabels = ["LTV below 60%", "LTV 60%-80%", "LTV above 80%"];
    /// <summary>
    /// Indexed by (int)SandPBankDepositBand when citing Table 11.
    /// </summary>
    public static readonly IReadOnlyList<string> BankDepositLabels = ["A- or higher", "BBB", "BB or B", "CCC+ or lower"];
    /// <summary>
    /// One letter per row of DurationMismatchYears; LifeDurationMismatch uses a letter's position
    /// here as the row index.
    /// </summary>
    public static readonly string MismatchGroups = "ABCDEF";
    /// <summary>
    /// The region names NormalizeRegion produces and FindLine compares against the tables' Region
    /// field.
    /// </summary>
    public static readonly IReadOnlyList<string> Regions = ["EMEA", "US", "Canada", "Asia-Pacific", "Latin America"];
    /// <summary>
    /// The order of these names fixes the row and column order of NonLifeCorrelation and the name
    /// pairs in its book keys.
    /// </summary>
    public static readonly IReadOnlyList<string> NonLifeCategories = ["Liability", "Property", "Motor", "Financial", "Health", "MAT", "Other"];
    /// <summary>
    /// One value per stress level, in the same order as ConfidenceLevels.
    /// </summary>
    public static readonly IReadOnlyList<double> CatastropheReturnPeriods = [500, 333, 250, 200];
    public static readonly IReadOnlyList<string> NarTierKeys = ["First50bn", "Next200bn", "Over250bn"];
    public static readonly IReadOnlyList<string> NarTierLabels = ["first $50 billion", "next $200 billion", "in excess of $250 billion"];
    /// <summary>
    /// Cumulative bounds: the first slab ends at $50 billion and the second at $250 billion, so the
    /// middle slab is $200 billion wide.
    /// </summary>
    public static readonly IReadOnlyList<double> NarTierBoundsUsd = [50_000_000_000.0, 250_000_000_000.0];
    /// <summary>
    /// Indexed by (int)SandPDisabilityProduct when citing Table 25.
    /// </summary>
    public static readonly IReadOnlyList<string> DisabilityLabels =
        [
            "noncancelable disability income", "other individual income", "group long-term", "group short-term",
            "credit monthly outstanding balance", "credit single premium with UPR", "credit single premium without UPR", "other disability income"
        ];
    public static readonly IReadOnlyList<string> LifeRisks = ["Mortality", "Morbidity", "Longevity", "OtherLife", "Pandemic"];
    public static readonly IReadOnlyList<string> MarketRisks = ["Equity", "RealEstate", "InterestRate"];
    /// <summary>
    /// Position sets the matrix index: LifeTechnical is 4 and Pandemic is 5, the cell
    /// CategoryCorrelation overwrites.
    /// </summary>
    public static readonly IReadOnlyList<string> RiskCategories = ["Market", "Credit", "NaturalCatastrophe", "NonLifeTechnical", "LifeTechnical", "Pandemic"];
    /// <summary>
    /// Indexed by the category's value minus one; CapitalAndEarnings builds its first four
    /// categories as i + 1.
    /// </summary>
    public static readonly IReadOnlyList<string> CapitalCategoryNames =
        ["Excellent", "Very strong", "Strong", "Satisfactory", "Fair", "Marginal", "Weak", "Vulnerable"];

    // ── Citations ───────────────────────────────────────────────────────────

    public static string FlagKind(string citation) =>
        (citation ?? string.Empty).Contains("Model assumption", StringComparison.OrdinalIgnoreCase)
            ? FlagAssumption
            : string.Empty;

    /// <summary>
    /// Prefixes the criteria name, so Table(7) gives the Criteria text followed by ", Table 7".
    /// </summary>
    public static string Table(int number) => $"{Criteria}, Table {number}";

    // ── Applying the factor at each stress level ────────────────────────────

    public static double[] Charges(
        Canada.CanadaFactorBook b,
        string key,
        IReadOnlyList<double> builtIn,
        string citation)
    {
        // Reads one book entry per stress level, with key and citation suffixed by the level's key
        // and label. builtIn must hold at least four values in the level order above.
        var charges = new double[4];
        for (int i = 0; i < 4; i++)
            charges[i] = b.Get(key + "." + LevelKeys[i], builtIn[i], citation + " (" + LevelLabels[i] + ")").Value;
        return charges;
    }

    /// <summary>
    /// Single-level version of Charges: the level's integer value picks the key suffix, the
    /// built-in value and the label, so both produce the same entry for one level.
    /// </summary>
    public static double Charge(
        Canada.CanadaFactorBook b,
        string key,
        IReadOnlyList<double> builtIn,
        SandPLevel level,
        string citation) =>
        b.Get(key + "." + LevelKeys[(int)level], builtIn[(int)level], citation + " (" + LevelLabels[(int)level] + ")").Value;

    /// <summary>
    /// Reads a scalar under the key exactly as given, with no level suffix.
    /// </summary>
    private static double Single(Canada.CanadaFactorBook b, string key, double builtIn, string citation) =>
        b.Get(key, builtIn, citation).Value;

    // ── Credit risk ─────────────────────────────────────────────────────────

    public static bool TryParseRating(string text, out SandPRating rating)
    {
        // The out value is CCC whenever parsing fails, including empty input.
        rating = SandPRating.CCC;
        // Trimming, upper-casing and stripping inner spaces lets inputs such as " bb + " reach
        // RatingScale.Band as "BB+".
        string value = (text ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
        if (value.Length == 0)
            return false;
        // DDD and DD are mapped to D before banding.
        if (value is "DDD" or "DD")
        {
            rating = SandPRating.D;
            return true;
        }

        // CC and C share the CCC slot because the rating enum has no separate entries for them; a
        // band outside the listed cases makes the parse fail.
        string band = MimeNo.Models.RatingScale.Band(value);
        switch (band)
        {
            case "AAA": rating = SandPRating.AAA; return true;
            case "AA": rating = SandPRating.AA; return true;
            case "A": rating = SandPRating.A; return true;
            case "BBB": rating = SandPRating.BBB; return true;
            case "BB": rating = SandPRating.BB; return true;
            case "B": rating = SandPRating.B; return true;
            case "CCC" or "CC" or "C": rating = SandPRating.CCC; return true;
            case "D": rating = SandPRating.D; return true;
            default: return false;
        }
    }

    public static SandPRating Step4RatingInput(SandPSector sector, int economicRiskGroup, int adjustment = 0)
    {
        // Groups outside 1 to 10 are pulled to the nearest end, so 0 reads group 1 and 12 reads
        // group 10.
        int group = Math.Clamp(economicRiskGroup, 1, 10);
        // A table entry that does not parse falls back to CCC.
        SandPRating raw = TryParseRating(SandPFactorTables.RatingInputBySector[(int)sector][group - 1], out SandPRating parsed)
            ? parsed
            : SandPRating.CCC;
        // The adjustment is limited to one notch either way and subtracted, so +1 moves one
        // category toward AAA: a raw BBB with adjustment 5 becomes A. The result is clamped to
        // AAA..CCC, so it is never D.
        return (SandPRating)Math.Clamp((int)raw - Math.Clamp(adjustment, -1, 1), (int)SandPRating.AAA, (int)SandPRating.CCC);
    }

    /// <summary>
    /// Upper bounds are inclusive: 5.0 years is band 1 and 5.01 is band 2. NaN and infinities fall
    /// to band 0.
    /// </summary>
    public static int TenorBand(double years) =>
        !double.IsFinite(years) || years <= 1.0 ? 0
            : years <= 5.0 ? 1
            : years <= 10.0 ? 2
            : years <= 20.0 ? 3
            : 4;

    public static double[] BondCharges(Canada.CanadaFactorBook b, int recoveryCategory, int tenorBand, SandPRating rating)
    {
        // Recovery categories 1 to 4 map to Tables 3 to 6 through Table(2 + category);
        // out-of-range values are clamped, while the rating is used as given. Example key:
        // "Credit.Bond.2.5-10y.A".
        int category = Math.Clamp(recoveryCategory, 1, 4);
        int tenor = Math.Clamp(tenorBand, 0, 4);
        return Charges(
            b,
            $"Credit.Bond.{category}.{TenorKeys[tenor]}.{RatingKeys[(int)rating]}",
            SandPFactorTables.Bonds[category - 1][tenor][(int)rating],
            $"{Table(2 + category)}, {TenorLabels[tenor]}, {RatingLabel(rating)}");
    }

    /// <summary>
    /// CCC stands for the whole CCC-to-C band in citations, matching how TryParseRating folds CC
    /// and C into it.
    /// </summary>
    public static string RatingLabel(SandPRating rating) => rating == SandPRating.CCC ? "CCC to C" : RatingKeys[(int)rating];

    /// <summary>OTC derivative charges when not materially exposed: equal to the A-rated category 2 charges for over 5 to 10 years.</summary>
    public static double[] OtcDerivativeImmaterialCharges(Canada.CanadaFactorBook b) =>
        BondCharges(b, 2, 2, SandPRating.A);

    /// <summary>
    /// 0.6 exactly falls in the middle band and 0.8 still does; anything above 0.8 is band 2. NaN
    /// fails both tests and lands in band 2.
    /// </summary>
    public static int LtvBand(double loanToValue) =>
        loanToValue < 0.6 ? 0 : loanToValue <= 0.8 ? 1 : 2;

    /// <summary>Good-standing status implied by the debt service coverage ratio, given as a multiple.</summary>
    public static SandPCommercialMortgageStatus GoodStandingStatus(double dscr) =>
        dscr > 1.4 ? SandPCommercialMortgageStatus.DscrAbove140
            : dscr >= 1.1 ? SandPCommercialMortgageStatus.Dscr110To140
            : SandPCommercialMortgageStatus.DscrBelow110;

    /// <summary>
    /// Unlike the LTV band, the status is not clamped; its integer value indexes the innermost
    /// table dimension.
    /// </summary>
    public static double[] CommercialMortgageCharges(Canada.CanadaFactorBook b, int ltvBand, SandPCommercialMortgageStatus status)
    {
        int band = Math.Clamp(ltvBand, 0, 2);
        // The built-in table is laid out by level first, so this collects one value per level for
        // the chosen band and status.
        double[] builtIn = SandPFactorTables.CommercialMortgages.Select(level => level[band][(int)status]).ToArray();
        return Charges(b, $"Credit.CommercialMortgage.{LtvKeys[band]}.{status}", builtIn, $"{Table(7)}, {LtvLabels[band]}, {status}");
    }

    /// <summary>
    /// Non-performing loans take a single row of charges, so the LTV band is ignored in that case.
    /// </summary>
    public static double[] ResidentialMortgageCharges(Canada.CanadaFactorBook b, int ltvBand, bool performing)
    {
        if (!performing)
            return Charges(b, "Credit.ResidentialMortgage.NonPerforming", SandPFactorTables.ResidentialNonPerforming, Table(8) + ", non-performing");
        int band = Math.Clamp(ltvBand, 0, 2);
        return Charges(
            b,
            "Credit.ResidentialMortgage." + LtvKeys[band],
            SandPFactorTables.ResidentialMortgages.Select(level => level[band]).ToArray(),
            Table(8) + ", performing, " + LtvLabels[band]);
    }

    /// <summary>
    /// The rating is used unclamped, so D reads the last column of the reinsurance table.
    /// </summary>
    public static double[] ReinsuranceCharges(Canada.CanadaFactorBook b, SandPRating rating) =>
        Charges(b, "Credit.Reinsurance." + RatingKeys[(int)rating], SandPFactorTables.Reinsurance[(int)rating], Table(9) + ", " + RatingLabel(rating));

    public static double[] ContingentReinsuranceCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Credit.ContingentReinsurance", SandPFactorTables.ContingentReinsurance, Table(10));

    /// <summary>
    /// A null sovereign rating, CCC and D all fall to the lowest band.
    /// </summary>
    public static SandPBankDepositBand BankDepositBand(SandPRating? sovereignLocalCurrency) =>
        sovereignLocalCurrency is SandPRating.AAA or SandPRating.AA or SandPRating.A ? SandPBankDepositBand.AMinusOrHigher
            : sovereignLocalCurrency == SandPRating.BBB ? SandPBankDepositBand.BBB
            : sovereignLocalCurrency is SandPRating.BB or SandPRating.B ? SandPBankDepositBand.BBOrB
            : SandPBankDepositBand.CCCPlusOrLower;

    public static double[] BankDepositCharges(Canada.CanadaFactorBook b, SandPBankDepositBand band) =>
        Charges(b, $"Credit.BankDeposit.{band}", SandPFactorTables.BankDeposits[(int)band], Table(11) + ", sovereign local currency rating " + BankDepositLabels[(int)band]);

    /// <summary>
    /// One fixed row of Table 12, with no banding input.
    /// </summary>
    public static double[] DepositsWithCedentsCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Credit.DepositsWithCedents", SandPFactorTables.DepositsWithCedents, Table(12));

    public static double[] OtherChargeableCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Credit.OtherChargeable", SandPFactorTables.OtherChargeable, Table(13));

    /// <summary>
    /// Priced as a category 2 bond over 20 years (band 4) at the given rating, so it shares
    /// BondCharges' keys and Table 4 citation.
    /// </summary>
    public static double[] ColiCharges(Canada.CanadaFactorBook b, SandPRating rating) =>
        BondCharges(b, 2, 4, rating);

    /// <summary>
    /// Built-in 100% at each level; the citation is written out in full because this charge has no
    /// table number.
    /// </summary>
    public static double[] OtherAssetCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Other.Assets", [1.0, 1.0, 1.0, 1.0], "S&P RBC criteria, other asset risks (other assets: 100% at each level)");

    // ── Market risk ─────────────────────────────────────────────────────────

    public static double[] EquityCharges(Canada.CanadaFactorBook b, int equityMarketGroup, bool listed)
    {
        // Groups are clamped to 1..4 and select the row of the listed or unlisted table; both
        // share Table 14 in the citation.
        int group = Math.Clamp(equityMarketGroup, 1, 4);
        string profile = listed ? "Listed" : "Unlisted";
        double[][] table = listed ? SandPFactorTables.EquityListed : SandPFactorTables.EquityUnlisted;
        return Charges(b, $"Market.Equity.{profile}.{group}", table[group - 1], $"{Table(14)}, {profile.ToLowerInvariant()}, equity market group {group}");
    }

    public static double[] InfrastructureEquityCharges(Canada.CanadaFactorBook b, int category)
    {
        // Only two infrastructure categories exist; any other input is clamped to 1 or 2.
        int cat = Math.Clamp(category, 1, 2);
        return Charges(b, $"Market.Equity.Infrastructure.{cat}", SandPFactorTables.EquityInfrastructure[cat - 1], $"{Table(14)}, eligible infrastructure, category {cat}");
    }

    public static double[] RealEstateCharges(Canada.CanadaFactorBook b, int realEstateGroup, bool ownerOccupied)
    {
        // Owner-occupied and investment property use separate tables and separate key branches.
        int group = Math.Clamp(realEstateGroup, 1, 4);
        string use = ownerOccupied ? "OwnerOccupied" : "Investment";
        double[][] table = ownerOccupied ? SandPFactorTables.RealEstateOwnerOccupied : SandPFactorTables.RealEstateInvestment;
        return Charges(b, $"Market.RealEstate.{use}.{group}", table[group - 1], $"{Table(15)}, {(ownerOccupied ? "owner occupied" : "investment")}, real estate group {group}");
    }

    public static double LifeDurationMismatch(Canada.CanadaFactorBook b, char group)
    {
        // Matching is case-insensitive; a letter outside A to F falls to the last group, so 'b'
        // reads group B and 'Z' reads group F.
        int index = MismatchGroups.IndexOf(char.ToUpperInvariant(group));
        if (index < 0)
            index = MismatchGroups.Length - 1;
        // The read is a scalar number of years, not a per-level array.
        return Single(b, $"Market.Interest.Mismatch.{MismatchGroups[index]}", SandPFactorTables.DurationMismatchYears[index], $"{Table(17)}, group {MismatchGroups[index]}");
    }

    /// <summary>The Table 16 yield stress of a category (1 to 5) at each level, up or down, as a rate (the
    /// table's basis points / 10,000).</summary>
    public static double[] YieldStress(Canada.CanadaFactorBook b, int category, bool up)
    {
        // The category is clamped to the rows the table actually has.
        int cat = Math.Clamp(category, 1, SandPFactorTables.YieldStressBp.Length);
        string direction = up ? "Up" : "Down";
        // Column 0 holds the up stresses and column 1 the down stresses; each basis-point value is
        // divided by 10,000, so 250 becomes 0.025.
        double[] rates = SandPFactorTables.YieldStressBp[cat - 1][up ? 0 : 1].Select(bp => bp / 10_000.0).ToArray();
        return Charges(b, $"Market.Interest.Yield.{direction}.{cat}", rates, $"{Table(16)}, yield stress category {cat}, {direction.ToLowerInvariant()}");
    }

    /// <summary>
    /// The three floors below are scalar reads, each under its own key.
    /// </summary>
    public static double CompanySpecificMismatchFloor(Canada.CanadaFactorBook b) =>
        Single(b, "Market.Interest.CompanySpecificFloor", 0.5, "S&P RBC criteria, chart 5, step 1 (a floor of 0.5 year)");

    public static double Step2MismatchFloor(Canada.CanadaFactorBook b) =>
        Single(b, "Market.Interest.Step2Floor", 1.0, "S&P RBC criteria, chart 5, step 2 (a floor of one year)");

    public static double CapitalDurationFloor(Canada.CanadaFactorBook b) =>
        Single(b, "Market.Interest.CapitalDurationFloor", 1.0, "S&P RBC criteria, interest rate risk (capital segment: a floor of one year)");

    /// <summary>
    /// Mismatch is the share of the mean term, floored: with the built-in third and one-year floor,
    /// a 6-year mean term gives 2 years, and 2 years gives 0.667, raised to 1. A negative term
    /// counts as zero and gives the floor.
    /// </summary>
    public static double NonLifeDurationMismatch(Canada.CanadaFactorBook b, double meanTermYears)
    {
        double share = Single(b, "Market.Interest.NonLifeMismatchShare", 1.0 / 3.0, "S&P RBC criteria, interest rate risk (a third of the mean term of non-life liabilities)");
        double floor = Single(b, "Market.Interest.MinimumMismatch", 1.0, "S&P RBC criteria, interest rate risk (a floor of one year)");
        return Math.Max(floor, share * Math.Max(0, meanTermYears));
    }

    // ── Premium and reserve risk ────────────────────────────────────────────

    public static IReadOnlyList<SandPNonLifeLine> PremiumLines => SandPFactorTables.PremiumLines;
    /// <summary>
    /// Both properties expose the built-in line lists directly.
    /// </summary>
    public static IReadOnlyList<SandPNonLifeLine> ReserveLines => SandPFactorTables.ReserveLines;

    public static SandPNonLifeLine? FindLine(string region, string line, bool reserve)
    {
        // Reserve and premium lines are separate lists, so the same code can match in one and not
        // the other.
        var lines = reserve ? SandPFactorTables.ReserveLines : SandPFactorTables.PremiumLines;
        // The region must equal the normalized name exactly, while the line may match either its
        // name or its code, case-insensitively. The first match wins and null means no line.
        string target = NormalizeRegion(region);
        string wanted = (line ?? string.Empty).Trim();
        return lines.FirstOrDefault(x => x.Region == target
            && (string.Equals(x.Line, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Code, wanted, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Maps a dump's entity region label onto a Table 18/19 geography; unrecognised labels are returned trimmed.
    /// </summary>
    public static string NormalizeRegion(string region)
    {
        // Keeps letters only, so "Asia-Pacific", "U.S." and "Latin America" become "ASIAPACIFIC",
        // "US" and "LATINAMERICA" before the switch. An unrecognised label keeps its own case and
        // inner punctuation.
        string key = new string((region ?? string.Empty).Where(char.IsLetter).ToArray()).ToUpperInvariant();
        return key switch
        {
            "EMEA" or "EUROPE" => "EMEA",
            "US" or "USA" or "UNITEDSTATES" => "US",
            "CANADA" or "CA" or "CANADIAN" => "Canada",
            "APAC" or "ASIA" or "ASIAPACIFIC" => "Asia-Pacific",
            "LATINAMERICA" or "LATAM" or "LATIN" => "Latin America",
            _ => (region ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Premium and reserve risk charges for one non-life line. A nonproportional reinsurance product is priced
    /// at the nonproportional multiplier (125% by default) of the proportional charge.
    /// </summary>
    public static double[] NonLifeCharges(Canada.CanadaFactorBook b, SandPNonLifeLine line, bool reserve, bool nonProportional)
    {
        // Premium charges cite Table 18 and reserve charges Table 19.
        int table = reserve ? 19 : 18;
        string key = $"NonLife.{(reserve ? "Reserve" : "Premium")}.{line.Region}.{line.Code}";
        double[] charges = Charges(b, key, line.Charges, $"{Table(table)}, {line.Region}, {line.Line}");
        if (!nonProportional)
            return charges;
        // This key is shared with MortgageInsuranceCharges, so one book entry sets the multiplier
        // for both.
        double multiplier = Single(b, "NonLife.NonProportionalMultiplier", 1.25, "S&P RBC criteria, text after Tables 18-20 (nonproportional reinsurance)");
        // Each scaled charge is rounded to a tenth of a percent: 0.27 × 1.25 = 0.3375 becomes
        // 0.338. The tiny nudge inside RoundPercent keeps a product such as 337.4999… from
        // rounding down.
        return charges.Select(x => RoundPercent(x * multiplier)).ToArray();
    }

    /// <summary>Rounds a fraction to the tenth of a percent.</summary>
    public static double RoundPercent(double fraction) =>
        Math.Round((fraction * 1000) + (1e-9 * Math.Sign(fraction)), MidpointRounding.AwayFromZero) / 1000.0;

    public static double[] MortgageInsuranceCharges(Canada.CanadaFactorBook b, bool reserve, bool nonProportional)
    {
        // Premium and reserve mortgage-insurance rows come from separate Table 20 entries.
        double[] charges = reserve
            ? Charges(b, "NonLife.MortgageInsurance.Reserve", SandPFactorTables.MortgageInsuranceReserve, Table(20) + ", reserve risk")
            : Charges(b, "NonLife.MortgageInsurance.Premium", SandPFactorTables.MortgageInsurancePremium, Table(20) + ", premium risk factor");
        if (!nonProportional)
            return charges;
        // Same multiplier and rounding as NonLifeCharges.
        double multiplier = Single(b, "NonLife.NonProportionalMultiplier", 1.25, "S&P RBC criteria, text after Tables 18-20 (nonproportional reinsurance)");
        return charges.Select(x => RoundPercent(x * multiplier)).ToArray();
    }

    // ── Natural catastrophe risk ────────────────────────────────────────────

    public static double[] CatastropheScaling(Canada.CanadaFactorBook b) =>
        Charges(b, "NatCat.Scaling", [1.65, 1.40, 1.20, 1.00], "S&P RBC criteria, natural catastrophe risk (scaling factors)");

    /// <summary>
    /// The three scalars below are read independently, each with its own key.
    /// </summary>
    public static double CatastropheIndustryLossRatio(Canada.CanadaFactorBook b) =>
        Single(b, "NatCat.IndustryLossRatio", 0.5, "S&P RBC criteria, Appendix II (industry average catastrophe loss ratio)");

    public static double CatastropheIndustryExpenseRatio(Canada.CanadaFactorBook b) =>
        Single(b, "NatCat.IndustryExpenseRatio", 0.3, "S&P RBC criteria, Appendix II (industry average expense ratio)");

    public static double CatastropheOepUplift(Canada.CanadaFactorBook b) =>
        Single(b, "NatCat.OepUplift", 1.3, "S&P RBC criteria, chart 6, step 2 (OEP losses increased by 30%)");

    /// <summary>Chart 6's step-3 shares of property and of total net premium written.</summary>
    public static (double PropertyShare, double TotalShare) CatastropheStep3Shares(Canada.CanadaFactorBook b) =>
        (Single(b, "NatCat.Step3PropertyShare", 0.4, "S&P RBC criteria, chart 6, step 3 (40% of total property net premium written)"),
         Single(b, "NatCat.Step3TotalShare", 0.1, "S&P RBC criteria, chart 6, step 3 (10% of total net premium written)"));

    /// <summary>
    /// Completes the losses at the stress levels not given: interpolated linearly in the scaling factor between
    /// the known neighbours where both exist, and scaled proportionally from the nearest known level otherwise.
    /// </summary>
    public static double[] CompleteCatastropheLosses(IReadOnlyList<double?> losses, IReadOnlyList<double> scaling)
    {
        // Losses and scaling must each hold at least four entries in level order. Values that are
        // null or not finite count as missing.
        var complete = new double[4];
        var known = Enumerable.Range(0, 4).Where(i => losses[i] is { } v && double.IsFinite(v)).ToList();
        // With no known level, all four losses are returned as zero.
        if (known.Count == 0)
            return complete;
        for (int i = 0; i < 4; i++)
        {
            if (losses[i] is { } own && double.IsFinite(own))
            {
                complete[i] = own;
                continue;
            }
            // Picks the known level with the next larger scaling factor and the one with the next
            // smaller; equal factors count as neither.
            int? higher = known.Where(k => scaling[k] > scaling[i]).OrderBy(k => scaling[k]).Select(k => (int?)k).FirstOrDefault();
            int? lower = known.Where(k => scaling[k] < scaling[i]).OrderByDescending(k => scaling[k]).Select(k => (int?)k).FirstOrDefault();
            if (higher is { } up && lower is { } down)
            {
                // With the built-in scaling, known losses of 330 at 1.65 and 200 at 1.00 give
                // Severe (1.40) a weight of 0.40 / 0.65 ≈ 0.615, so 200 + 0.615 × 130 = 280.
                double weight = (scaling[i] - scaling[down]) / (scaling[up] - scaling[down]);
                complete[i] = losses[down]!.Value + (weight * (losses[up]!.Value - losses[down]!.Value));
            }
            else
            {
                // Only one side is known, so the nearest known loss is scaled by the ratio of
                // factors: 200 at 1.00 gives 330 at 1.65.
                int anchor = higher ?? lower!.Value;
                complete[i] = losses[anchor]!.Value * scaling[i] / scaling[anchor];
            }
        }
        return complete;
    }

    /// <summary>
    /// Multipliers per level, 1.00 at 99.5%, read like any other per-level charge.
    /// </summary>
    public static double[] RingFencedScaling(Canada.CanadaFactorBook b) =>
        Charges(b, "Product.RingFenced.Scaling", [2.20, 1.70, 1.30, 1.00], "S&P RBC criteria, ring-fenced funds (factors from the 99.5% requirement)");

    // ── Mortality and morbidity risk ────────────────────────────────────────

    public static double[] MortalityCharges(Canada.CanadaFactorBook b, bool highlyDeveloped, int tier) =>
        NarCharges(b, "Mortality", highlyDeveloped, tier, highlyDeveloped ? SandPFactorTables.MortalityHighlyDeveloped : SandPFactorTables.MortalityLessDeveloped, highlyDeveloped ? 21 : 22);

    /// <summary>
    /// Highly developed markets cite Table 23 and less developed ones Table 24; mortality uses
    /// Tables 21 and 22 the same way.
    /// </summary>
    public static double[] CriticalIllnessCharges(Canada.CanadaFactorBook b, bool highlyDeveloped, int tier) =>
        NarCharges(b, "CriticalIllness", highlyDeveloped, tier, highlyDeveloped ? SandPFactorTables.CriticalIllnessHighlyDeveloped : SandPFactorTables.CriticalIllnessLessDeveloped, highlyDeveloped ? 23 : 24);

    private static double[] NarCharges(Canada.CanadaFactorBook b, string risk, bool highlyDeveloped, int tier, double[][] table, int number)
    {
        // Tiers outside 0..2 are clamped to the first or last NAR tier.
        int band = Math.Clamp(tier, 0, NarTierKeys.Count - 1);
        string market = highlyDeveloped ? "HighlyDeveloped" : "LessDeveloped";
        return Charges(b, $"Life.{risk}.{market}.{NarTierKeys[band]}", table[band], $"{Table(number)}, {(highlyDeveloped ? "highly developed" : "less developed")} markets, {NarTierLabels[band]}");
    }

    /// <summary>
    /// The tiered charge: each slab of net amount at risk priced at its own tier's rate, the tiers added.
    /// </summary>
    public static double[] TieredNarCharge(double narUsd, double[][] tierCharges)
    {
        // A negative NAR is treated as zero.
        double nar = Math.Max(0, narUsd);
        // Slabs of, say, $300 billion NAR are $50 billion, $200 billion and $50 billion; each is
        // multiplied by its tier's rate at every level.
        double[] slabs =
        [
            Math.Min(nar, NarTierBoundsUsd[0]),
            Math.Clamp(nar - NarTierBoundsUsd[0], 0, NarTierBoundsUsd[1] - NarTierBoundsUsd[0]),
            Math.Max(0, nar - NarTierBoundsUsd[1])
        ];
        var charges = new double[4];
        for (int level = 0; level < 4; level++)
            for (int tier = 0; tier < 3; tier++)
                charges[level] += slabs[tier] * tierCharges[tier][level];
        return charges;
    }

    public static double[] DisabilityPremiumCharges(Canada.CanadaFactorBook b, SandPDisabilityProduct product, bool excess)
    {
        // The excess flag picks the table for premium over the first $50 million, and also changes
        // the key suffix and citation.
        double[][] table = excess ? SandPFactorTables.DisabilityExcess : SandPFactorTables.DisabilityFirst;
        return Charges(b, $"Life.Disability.{product}.{(excess ? "Over50m" : "First50m")}", table[(int)product], $"{Table(25)}, {DisabilityLabels[(int)product]}, {(excess ? "premium in excess of $50 million" : "first $50 million of premium")}");
    }

    public static double[] DisabilityClaimReserveCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Life.Disability.ClaimReserves", SandPFactorTables.DisabilityClaimReserves, Table(25) + ", total disability claims reserves");

    public static double[] LongTermCareCharges(Canada.CanadaFactorBook b, SandPLongTermCareMeasure measure)
    {
        (string books, double[] builtIn, string citation) = measure switch
        {
            SandPLongTermCareMeasure.UsPremiums => ("UsPremiums", SandPFactorTables.LtcUsPremiums, Table(26) + ", U.S., earned premiums"),
            SandPLongTermCareMeasure.UsClaims => ("UsClaims", SandPFactorTables.LtcUsClaims, Table(26) + ", U.S., claims"),
            SandPLongTermCareMeasure.UsClaimReserves => ("UsClaimReserves", SandPFactorTables.LtcUsClaimReserves, Table(26) + ", U.S., claims reserves"),
            _ => ("NonUsLiabilities", SandPFactorTables.LtcNonUsLiabilities, Table(26) + ", outside the U.S., liabilities")
        };
        return Charges(b, $"Life.LongTermCare.{books}", builtIn, citation);
    }

    // ── Longevity ───────────────────────────────────────────────────────────

    /// <summary>
    /// Longevity charges by longevity gap category, reduced where the annuity reserve is held at a confidence
    /// level of 70% or more; reserves below 70% are unreduced.
    /// </summary>
    public static double[] LongevityCharges(Canada.CanadaFactorBook b, int category, double? reserveConfidence = null)
    {
        // Categories are clamped to 1..3.
        int cat = Math.Clamp(category, 1, 3);
        double[] charges = Charges(b, $"Life.Longevity.{cat}", SandPFactorTables.Longevity[cat - 1], $"{Table(27)}, category {cat}");
        double reduction = LongevityReduction(b, reserveConfidence);
        // With no reduction, the book's charges are returned unscaled.
        if (reduction == 0)
            return charges;
        // The reduction is a proportional cut: a charge of 0.10 with a reduction of 0.2 becomes
        // 0.08.
        return charges.Select(x => x * (1 - reduction)).ToArray();
    }

    public static double LongevityReduction(Canada.CanadaFactorBook b, double? reserveConfidence)
    {
        // Null, NaN, infinite and sub-70% confidence all give no reduction.
        if (reserveConfidence is not { } confidence || !double.IsFinite(confidence) || confidence < 0.70)
            return 0.0;
        double[] builtIn = SandPFactorTables.LongevityReserveReduction;
        string citation = "S&P RBC criteria, text after Table 27 (reserves at a confidence level of";
        // Bands are checked from the top: 0.90 and above reads entry 2, 0.80 up to 0.90 entry 1,
        // and 0.70 up to 0.80 entry 0.
        if (confidence >= 0.90)
            return Single(b, "Life.Longevity.Reduction.90Plus", builtIn[2], citation + " 90% or more)");
        return confidence >= 0.80
            ? Single(b, "Life.Longevity.Reduction.80To90", builtIn[1], citation + " 80% to 90%)")
            : Single(b, "Life.Longevity.Reduction.70To80", builtIn[0], citation + " 70% to 80%)");
    }

    public static double[] OtherLifeCharges(Canada.CanadaFactorBook b, int category)
    {
        // Categories are clamped to 1..3.
        int cat = Math.Clamp(category, 1, 3);
        return Charges(b, $"Life.OtherLife.{cat}", SandPFactorTables.OtherLife[cat - 1], $"{Table(28)}, category {cat}");
    }

    /// <summary>
    /// The next three are fixed single rows with no banding input.
    /// </summary>
    public static double[] PandemicCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Life.Pandemic", SandPFactorTables.Pandemic, Table(29) + ", net amount at risk");

    public static double[] LongTermHealthCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Life.LongTermHealth", SandPFactorTables.LongTermHealth, Table(30) + ", net aging reserves");

    public static double[] ValueInForceCharges(Canada.CanadaFactorBook b) =>
        Charges(b, "Life.ValueInForce", SandPFactorTables.ValueInForce, Table(31) + ", value of in-force life business");

    /// <summary>The CTE levels applied at each of the four stress levels for variable annuities.</summary>
    public static double[] VariableAnnuityCteLevels(Canada.CanadaFactorBook b) =>
        Charges(b, "Product.VariableAnnuity.Cte", [0.9975, 0.9875, 0.9650, 0.9200], "S&P RBC criteria, variable annuities (CTE levels)");

    /// <summary>The credit for hedging the guarantee market risk, at most 80%, net of the company's own E factor.</summary>
    public static double VariableAnnuityHedgeCredit(Canada.CanadaFactorBook b, double? eFactor = null)
    {
        // Without a finite E factor, the full maximum is the credit.
        double maximum = Single(b, "Product.VariableAnnuity.MaxHedgeCredit", 0.80, "S&P RBC criteria, variable annuities (credit for hedging)");
        if (eFactor is not { } e || !double.IsFinite(e))
            return maximum;
        // The credit is the smaller of the maximum and 1 − E, kept within 0..1: E = 0.3 gives 0.7,
        // E = 0.1 gives 0.9 capped to 0.8, and E = 1.2 gives 0.
        return Math.Clamp(Math.Min(maximum, 1.0 - e), 0.0, 1.0);
    }

    // ── Capital requirements and diversification ────────────────────────────

    /// <summary>The premium-to-reserve correlation.</summary>
    public static double PremiumReserveCorrelation(Canada.CanadaFactorBook b) =>
        Single(b, "Diversification.NonLife.Premium.Reserve", 0.75, Table(32));

    /// <summary>
    /// Matrix indices follow the order of the name list passed, and each off-diagonal cell has its
    /// own key, e.g. "Diversification.Market.Equity.RealEstate".
    /// </summary>
    public static double[,] NonLifeCorrelation(Canada.CanadaFactorBook b) =>
        Matrix(b, "Diversification.NonLife", NonLifeCategories, SandPFactorTables.NonLifeCorrelation, 33);

    public static double[,] LifeCorrelation(Canada.CanadaFactorBook b) =>
        Matrix(b, "Diversification.Life", LifeRisks, SandPFactorTables.LifeCorrelation, 34);

    public static double[,] MarketCorrelation(Canada.CanadaFactorBook b) =>
        Matrix(b, "Diversification.Market", MarketRisks, SandPFactorTables.MarketCorrelation, 35);

    /// <summary>Table 36's six-by-six matrix, with the life pandemic correlation patched into it.</summary>
    public static double[,] CategoryCorrelation(Canada.CanadaFactorBook b, double lifePandemic)
    {
        double[,] matrix = Matrix(b, "Diversification.Categories", RiskCategories, SandPFactorTables.CategoryCorrelation, 36);
        // Indices 4 and 5 are LifeTechnical and Pandemic; setting the cell after Matrix means this
        // argument replaces whatever the book returned for that pair, in both triangles.
        matrix[4, 5] = matrix[5, 4] = lifePandemic;
        return matrix;
    }

    private static double[,] Matrix(Canada.CanadaFactorBook b, string prefix, IReadOnlyList<string> names, double[][] values, int table)
    {
        int n = names.Count;
        var m = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            // Only the upper triangle of values is read and mirrored, so the result is always
            // symmetric with ones on the diagonal.
            m[i, i] = 1.0;
            for (int j = i + 1; j < n; j++)
            {
                double ricc = values[i][j];
                // A NaN cell is left at zero and gets no book key.
                if (double.IsNaN(ricc))
                    continue;
                m[i, j] = m[j, i] = Single(b, $"{prefix}.{names[i]}.{names[j]}", ricc, $"{Table(table)}, {names[i]} and {names[j]}");
            }
        }
        return m;
    }

    /// <summary>The correlation implied between two components by their combined risk charge.</summary>
    public static double ImpliedCorrelation(double a, double b, double combined)
    {
        // A non-positive component gives zero correlation, which also avoids dividing by zero.
        if (a <= 0 || b <= 0)
            return 0.0;
        // Inverts combined² = a² + b² + 2ρab: a = 3, b = 4 and combined 5 give ρ = 0, and combined
        // 7 gives 1. Results are clamped to −1..1.
        return Math.Clamp(((combined * combined) - (a * a) - (b * b)) / (2.0 * a * b), -1.0, 1.0);
    }

    public static double[] DiversificationHaircuts(Canada.CanadaFactorBook b) =>
        Charges(b, "Diversification.Haircut", SandPFactorTables.DiversificationHaircut, "S&P RBC criteria, diversification (haircuts to the diversification credit)");

    public static double Diversify(IReadOnlyList<double> amounts, double[,] correlation, double haircut)
    {
        // Negative amounts are floored to zero before both the simple sum and the diversified
        // total.
        double[] clean = amounts.Select(v => Math.Max(0.0, v)).ToArray();
        double undiversified = clean.Sum();
        double diversified = Canada.CanadaMath.Quadratic(clean, correlation);
        // The haircut removes part of the diversification credit: sum 100, diversified 80 and
        // haircut 0.25 keep 75% of the 20 credit, giving 85. A haircut of 1 or more returns the
        // plain sum.
        return undiversified - ((1.0 - Math.Clamp(haircut, 0.0, 1.0)) * (undiversified - diversified));
    }

    /// <summary>
    /// Each limit below is a fraction of adjusted capital, read as a scalar.
    /// </summary>
    public static double HighEquityHybridLimit(Canada.CanadaFactorBook b) =>
        Single(b, "Tac.Hybrid.HighEquityLimit", 0.40, Table(2) + ", high-equity-content hybrids");

    public static double IntermediateEquityHybridLimit(Canada.CanadaFactorBook b) =>
        Single(b, "Tac.Hybrid.IntermediateEquityLimit", 0.30, Table(2) + ", intermediate-equity-content hybrids");

    public static double DebtFundedCapitalLimit(Canada.CanadaFactorBook b) =>
        Single(b, "Tac.DebtFundedLimit", 0.20, Table(2) + ", debt-funded capital");

    public static (double High, double Intermediate, double DebtFunded) EligibleHybrids(
        Canada.CanadaFactorBook b,
        double ace,
        double high,
        double intermediate,
        double debtFunded)
    {
        // Negative hybrid amounts count as zero in both the capital base and the limits.
        high = Math.Max(0.0, high);
        intermediate = Math.Max(0.0, intermediate);
        debtFunded = Math.Max(0.0, debtFunded);
        // The limits apply to capital that already includes the hybrids, floored at zero.
        double adjustedCapital = Math.Max(0.0, ace + high + intermediate + debtFunded);
        double excessThreshold = Single(b, "Tac.Hybrid.ExcessThreshold", 0.10, Table(2) + ", notes (10% of capital)");
        double allHybridThreshold = Single(b, "Tac.Hybrid.AllHybridThreshold", 0.20, Table(2) + ", notes (20% of capital)");
        double eligibleHigh = Math.Min(high, HighEquityHybridLimit(b) * adjustedCapital);
        // High-equity hybrids above 10% of capital use up the intermediate limit.
        double intermediateLimit = Math.Max(0.0, IntermediateEquityHybridLimit(b) * adjustedCapital - Math.Max(0.0, eligibleHigh - (excessThreshold * adjustedCapital)));
        double eligibleIntermediate = Math.Min(intermediate, intermediateLimit);
        // Debt-funded room is cut by the larger of intermediate hybrids over 10% of capital and
        // all hybrids over 20%. With ace 100, high 20, intermediate 10 and debt 10, capital is
        // 140; the built-in values give eligible high 20, intermediate 10, remaining 30 − 28 = 2,
        // and debt limit 28 − 2 = 26, so all 10 is eligible.
        double remaining = Math.Max(
            Math.Max(0.0, eligibleIntermediate - (excessThreshold * adjustedCapital)),
            Math.Max(0.0, eligibleHigh + eligibleIntermediate - (allHybridThreshold * adjustedCapital)));
        double debtLimit = Math.Max(0.0, DebtFundedCapitalLimit(b) * adjustedCapital - remaining);
        return (eligibleHigh, eligibleIntermediate, Math.Min(debtFunded, debtLimit));
    }

    /// <summary>
    /// Group strength picks between two separate keys: weak groups read the 50% built-in and others
    /// read 20%.
    /// </summary>
    public static double NohcAssetHaircut(Canada.CanadaFactorBook b, bool weakGroup) =>
        weakGroup
            ? Single(b, "Tac.NohcHaircut.Weak", 0.50, "S&P RBC criteria, text after Table 2 (group stand-alone credit profile 'bb+' or lower)")
            : Single(b, "Tac.NohcHaircut", 0.20, "S&P RBC criteria, text after Table 2 (high structural subordination)");

    /// <summary>
    /// The category's value counts from 1, so it is shifted down to index the names.
    /// </summary>
    public static string CapitalCategoryName(SandPCapitalCategory category) => CapitalCategoryNames[(int)category - 1];

    /// <summary>
    /// The capital-and-earnings assessment against the four requirements, with the Fair and Marginal
    /// shortfalls read from the factor book.
    /// </summary>
    public static SandPCapitalCategory CapitalAndEarnings(
        Canada.CanadaFactorBook b,
        double tac,
        IReadOnlyList<double> requirements,
        bool regulatoryBreachRisk = false)
    {
        // A regulatory breach risk forces Vulnerable before capital is compared.
        if (regulatoryBreachRisk)
            return SandPCapitalCategory.Vulnerable;
        // Requirements run strictest first, so the first one met gives the highest category:
        // meeting the 99.99% level returns the first category, Excellent.
        for (int i = 0; i < 4; i++)
            if (tac >= requirements[i])
                return (SandPCapitalCategory)(i + 1);
        (double fair, double marginal) = CategoryShortfalls(b);
        // Shortfalls are read from the book only after all four tests fail; the overload repeats
        // those tests with the breach flag already handled.
        return CapitalAndEarnings(tac, requirements, false, fair, marginal);
    }

    /// <summary>The shortfalls below the 99.5% requirement that still rate Fair and Marginal (Table 8).</summary>
    public static (double Fair, double Marginal) CategoryShortfalls(Canada.CanadaFactorBook b) =>
        (Single(b, "CapitalEarnings.FairShortfall", 0.30, "S&P Insurers Rating Methodology, Table 8 (Fair: no more than 30% below the 99.5% requirement)"),
         Single(b, "CapitalEarnings.MarginalShortfall", 0.60, "S&P Insurers Rating Methodology, Table 8 (Marginal: no more than 60% below)"));

    /// <summary>
    /// The capital-and-earnings assessment against the four requirements (ordered 99.99%, 99.95%, 99.8%,
    /// 99.5%), the category required below the 99.5%, and whether a risk of breaching a regulatory
    /// requirement forces Vulnerable.
    /// </summary>
    public static SandPCapitalCategory CapitalAndEarnings(
        double tac,
        IReadOnlyList<double> requirements,
        bool regulatoryBreachRisk,
        double fair,
        double marginal)
    {
        // Requirements must hold at least four values in level order.
        ArgumentNullException.ThrowIfNull(requirements);
        if (regulatoryBreachRisk)
            return SandPCapitalCategory.Vulnerable;
        for (int i = 0; i < 4; i++)
            if (tac >= requirements[i])
                return (SandPCapitalCategory)(i + 1);
        // Shortfall is measured against the 99.5% requirement: with 100 required, capital 80 falls
        // 20% short and rates Fair under the built-in 30%, 50 rates Marginal, and 30 rates Weak.
        double fifth = requirements[3];
        // A non-positive 99.5% requirement counts as a full shortfall, which gives Weak with the
        // built-in thresholds.
        double shortfall = fifth > 0 ? (fifth - tac) / fifth : 1.0;
        return shortfall <= fair ? SandPCapitalCategory.Fair
            : shortfall <= marginal ? SandPCapitalCategory.Marginal
            : SandPCapitalCategory.Weak;
    }

    // ── Presentation ────────────────────────────────────────────────────────

    public static string LevelLabel(SandPLevel level) => LevelLabels[(int)level];

    /// <summary>
    /// Formats with up to three decimals in the invariant culture: 0.12345 gives "12.345%" and 0.5
    /// gives "50%".
    /// </summary>
    public static string Percent(double fraction) => (fraction * 100.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
