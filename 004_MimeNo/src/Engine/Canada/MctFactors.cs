namespace MimeNo.Engine.Canada;

/// <summary>
/// Factor tables for the Minimum Capital Test (OSFI) guideline — the Canadian counterpart to
/// LICAT (<c>LicatFactors2025</c>).
/// </summary>
/// <remarks>
/// <para>
/// The factors cover insurance risk (incurred claims, unexpired coverage, earthquake and
/// unregistered reinsurance), market risk (interest rate, FX, equity, real estate, other),
/// credit risk (bonds, unrated, zero-risk, cash, deposits, short-term, mortgages, preferred,
/// securitisation, receivables, other assets, deferred tax and reinsurance held; derivatives),
/// operational risk, aggregation and the capital limits.
/// </para>
/// <para>
/// Every parameter is a <c>CanadaFactor</c> read from the factor book with a built-in default.
/// Keys are stable: <c>Insurance.*</c>, <c>Credit.*</c>, <c>Market.*</c>,
/// <c>OperationalRisk.*</c>, <c>Diversification.*</c>, <c>MinimumCapital.*</c>,
/// <c>Capital.*</c>; a per-class key keeps only the letters and digits of the class name,
/// e.g. <c>Insurance.LIC.Personalproperty</c>.
/// </para>
/// </remarks>
public static class MctFactors
{
    /// <summary>
    /// Also used as the guideline name for the scratch factor book built when deriving the
    /// derivative add-on defaults.
    /// </summary>
    public const string Guideline = "MCT";
    public const string Edition = "MCT 2024";

    // ---------------------------------------------------------------- insurance (§4)

    /// <summary>MCT 4.2.1 incurred-claims factor and MCT 4.2.2 unexpired-coverage factor by insurance class.</summary>
    private static readonly Dictionary<string, (double LIC, double UC)> ClassFactors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Personal property"] = (0.15, 0.20),
        ["Commercial property"] = (0.10, 0.20),
        ["Aircraft"] = (0.20, 0.25),
        ["Automobile — liability"] = (0.10, 0.15),
        ["Automobile — personal accident"] = (0.10, 0.15),
        ["Automobile — other"] = (0.15, 0.20),
        ["Boiler and machinery"] = (0.15, 0.20),
        ["Credit"] = (0.20, 0.25),
        ["Credit protection"] = (0.20, 0.25),
        ["Fidelity"] = (0.20, 0.25),
        ["Hail"] = (0.20, 0.25),
        ["Legal expense"] = (0.25, 0.30),
        ["Liability"] = (0.25, 0.30),
        ["Other approved products"] = (0.20, 0.25),
        ["Surety"] = (0.20, 0.25),
        ["Title"] = (0.15, 0.20),
        ["Marine"] = (0.20, 0.25),
        ["Accident and sickness"] = (0.20, 0.25),
    };

    /// <summary>Insurance classes with built-in MCT factors.</summary>
    public static bool IsInsuranceClass(string mctClass) =>
        !string.IsNullOrWhiteSpace(mctClass) && ClassFactors.ContainsKey(mctClass.Trim());

    /// <summary>
    /// Keeps only letters and digits, so "Automobile — liability" becomes "Automobileliability" and
    /// "Personal property" becomes "Personalproperty". Two class names that differ only in spaces
    /// or punctuation share one override key. A null class throws here.
    /// </summary>
    private static string ClassKey(string mctClass) => new(mctClass.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>MCT 4.2.1 incurred-claims factor for a class (default 0.25).</summary>
    public static CanadaFactor IncurredClaims(CanadaFactorBook b, string mctClass)
    {
        // The lookup ignores case but does not trim, unlike IsInsuranceClass. A padded or unknown
        // class name falls back to the 0.25 default. A null class throws before the key is built.
        var built = ClassFactors.TryGetValue(mctClass, out var f) ? f.LIC : 0.25;
        // The reference text is picked by an exact, case-sensitive comparison, while the factor
        // lookup above ignores case. The override key is built from the caller's spelling.
        return b.Get($"Insurance.LIC.{ClassKey(mctClass)}", built, mctClass == "Accident and sickness" ? "MCT 4.6 (built in at the 'other approved products' factor)" : "MCT 4.2.1");
    }

    /// <summary>MCT 4.2.2 unexpired-coverage factor for a class (default 0.30).</summary>
    public static CanadaFactor UnexpiredCoverage(CanadaFactorBook b, string mctClass)
    {
        // Same lookup rules as IncurredClaims: case-insensitive and untrimmed, with unknown
        // classes falling back to 0.30.
        var built = ClassFactors.TryGetValue(mctClass, out var f) ? f.UC : 0.30;
        // Accident and sickness carries its own reference because its built-in pair equals the
        // "Other approved products" row (0.20, 0.25).
        return b.Get($"Insurance.UC.{ClassKey(mctClass)}", built, mctClass == "Accident and sickness" ? "MCT 4.6 (built in at the 'other approved products' factor)" : "MCT 4.2.2");
    }

    /// <summary>MCT 4.2.1 incurred-claims multiplier (default 1.1).</summary>
    public static CanadaFactor IncurredClaimsMultiplier(CanadaFactorBook b) => b.Get("Insurance.LICMultiplier", 1.10, "MCT 4.2.1");

    /// <summary>Premium floor share of the unexpired-coverage charge (default 30%, MCT 4.2.2).</summary>
    public static CanadaFactor PremiumFloorShare(CanadaFactorBook b) => b.Get("Insurance.UCPremiumFloor", 0.30, "MCT 4.2.2");

    /// <summary>MCT 4.5.1 earthquake multiplier (default 1.25).</summary>
    public static CanadaFactor EarthquakeMultiplier(CanadaFactorBook b) => b.Get("Insurance.Earthquake.Multiplier", 1.25, "MCT 4.5.1");

    /// <summary>Earthquake capital cap (default 0.10).</summary>
    public static CanadaFactor EarthquakeCapitalCap(CanadaFactorBook b) => b.Get("Insurance.Earthquake.CapitalCap", 0.10, "MCT 4.5.1.2; OSFI earthquake exposure data form instructions");

    /// <summary>Earthquake exponent (default 1.5).</summary>
    public static CanadaFactor EarthquakeExponent(CanadaFactorBook b) => b.Get("Insurance.Earthquake.Exponent", 1.50, "MCT 4.5.1");

    /// <summary>Unregistered reinsurance charge (default 0.20).</summary>
    public static CanadaFactor UnregisteredReinsurance(CanadaFactorBook b) => b.Get("Insurance.UnregisteredReinsurance", 0.20, "MCT 4.3.3");

    // ---------------------------------------------------------------- market (§5)

    /// <summary>MCT 5.1 interest-rate factor (default 1.25%).</summary>
    public static CanadaFactor InterestRateShock(CanadaFactorBook b) => b.Get("Market.InterestRateShock", 0.0125, "MCT 5.1");

    /// <summary>MCT 5.2 foreign exchange factor (default 10%).</summary>
    public static CanadaFactor ForeignExchange(CanadaFactorBook b) => b.Get("Market.ForeignExchange", 0.10, "MCT 5.2");

    /// <summary>MCT 5.3 equity factor (default 30%).</summary>
    public static CanadaFactor Equity(CanadaFactorBook b) => b.Get("Market.Equity", 0.30, "MCT 5.3");

    /// <summary>MCT 5.4 owner-occupied real estate factor (default 10%).</summary>
    public static CanadaFactor RealEstateOwnerOccupied(CanadaFactorBook b) => b.Get("Market.RealEstate.OwnerOccupied", 0.10, "MCT 5.4");

    /// <summary>MCT 5.4 investment real estate factor (default 20%).</summary>
    public static CanadaFactor RealEstateInvestment(CanadaFactorBook b) => b.Get("Market.RealEstate.Investment", 0.20, "MCT 5.4");

    /// <summary>MCT 5.5 other market risk exposures factor (default 10%).</summary>
    public static CanadaFactor OtherMarket(CanadaFactorBook b) => b.Get("Market.Other", 0.10, "MCT 5.5");

    // ---------------------------------------------------------------- credit (§6)

    /// <summary>Term buckets used by the MCT bond matrix.</summary>
    public static IReadOnlyList<string> TermBuckets { get; } = ["1 year or less", "Over 1 to 5 years", "Over 5 years"];

    /// <summary>MCT 6.1 bond factors by credit-rating row and maturity bucket (0 = ≤1Y, 1 = ≤5Y, 2 = &gt;5Y).</summary>
    private static readonly Dictionary<string, double[]> BondTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AAA"] = [0.0025, 0.0050, 0.0125],
        ["AA"] = [0.0025, 0.0100, 0.0175],
        ["A"] = [0.0075, 0.0175, 0.0300],
        ["BBB"] = [0.0150, 0.0375, 0.0475],
        ["BB"] = [0.0375, 0.0775, 0.0800],
        ["B"] = [0.0750, 0.1050, 0.1050],
        ["Lower than B"] = [0.1550, 0.1800, 0.1800],
    };

    /// <summary>Maturity bucket index for a maturity in years.</summary>
    public static int TermBucket(double maturity) => maturity <= 1 ? 0 : maturity <= 5 ? 1 : 2;

    /// <summary>MCT 6.1 long-term debt factor for a rating row and maturity.</summary>
    public static CanadaFactor Bond(CanadaFactorBook b, string ratingRow, double maturity)
    {
        // A non-finite maturity is treated as 10 years and lands in the over-5-year bucket.
        // Without this, NaN and positive infinity would reach bucket 2 anyway, but negative
        // infinity would land in bucket 0.
        var bucket = TermBucket(double.IsFinite(maturity) ? maturity : 10);
        // The rating-row lookup ignores case. An unknown row uses 0.06, which matches the Unrated
        // default, but that value is not read through the Credit.Unrated key, so overriding
        // Unrated does not change it.
        var builtIn = BondTable.TryGetValue(ratingRow, out var row) ? row[bucket] : 0.06;
        // The key suffix must follow the same bucket boundaries as TermBucket. For example, 1 year
        // gives "1Y", 3 years gives "5Y" and 7.5 years gives "Over5Y".
        var term = bucket switch { 0 => "1Y", 1 => "5Y", _ => "Over5Y" };
        // Only spaces are removed from the rating row, so "Lower than B" becomes
        // Credit.Bond.LowerthanB.Over5Y. The key keeps the caller's casing, so "aaa" and "AAA"
        // read different overrides even though both get the same built-in value.
        return b.Get($"Credit.Bond.{ratingRow.Replace(" ", "")}.{term}", builtIn, "MCT 6.1");
    }

    /// <summary>MCT 6.1 unrated long-term debt securities (default 6%).</summary>
    public static CanadaFactor Unrated(CanadaFactorBook b) => b.Get("Credit.Unrated", 0.06, "MCT 6.1");

    /// <summary>MCT 6.1 zero-risk entities — Canada, provinces, Crown corporations (default 0%).</summary>
    public static CanadaFactor ZeroRisk(CanadaFactorBook b) => b.Get("Credit.Government", 0.00, "MCT 6.1");

    /// <summary>MCT 6.1 cash-on-premises (default 0%).</summary>
    public static CanadaFactor CashOnPremises(CanadaFactorBook b) => b.Get("Credit.CashOnPremises", 0.00, "MCT 6.1");

    /// <summary>MCT 4.3.3.4 / 6.1 deposits (default 0.25%).</summary>
    public static CanadaFactor Deposit(CanadaFactorBook b) => b.Get("Credit.Deposit", 0.0025, "MCT 4.3.3.4 and 6.1");

    /// <summary>MCT 6.1 short-term debt by rating row (<c>AAA</c>, <c>AA</c>, <c>A</c>, <c>BBB</c>, else Other).</summary>
    public static CanadaFactor ShortTerm(CanadaFactorBook b, string ratingRow) => ratingRow switch
    {
        "AAA" or "AA" or "A" => b.Get("Credit.ShortTerm.Investment", 0.0025, "MCT 6.1"),
        "BBB" => b.Get("Credit.ShortTerm.BBB", 0.015, "MCT 6.1"),
        _ => b.Get("Credit.ShortTerm.Other", 0.06, "MCT 6.1"),
    };

    /// <summary>MCT 6.1 mortgage factor by category.</summary>
    public static CanadaFactor Mortgage(CanadaFactorBook b, string category) => category switch
    {
        "Mortgage — insured (CMHC / NHA)" => b.Get("Credit.Mortgage.Insured", 0.00, "MCT 6.1"),
        "Mortgage — qualifying residential" => b.Get("Credit.Mortgage.QualifyingResidential", 0.02, "MCT 6.1"),
        "Mortgage — non-qualifying residential" => b.Get("Credit.Mortgage.NonQualifyingResidential", 0.06, "MCT 6.1"),
        "Mortgage — commercial" => b.Get("Credit.Mortgage.Commercial", 0.06, "MCT 6.1"),
        "Mortgage — land or construction" => b.Get("Credit.Mortgage.Construction", 0.10, "MCT 6.1"),
        _ => Impaired(b),
    };

    /// <summary>MCT 6.1 impaired mortgage and other impaired assets (default 18%).</summary>
    public static CanadaFactor Impaired(CanadaFactorBook b) => b.Get("Credit.Impaired", 0.18, "MCT 6.1");

    /// <summary>MCT 6.1 securitisation multiplier on the bond factor (default 3).</summary>
    public static CanadaFactor SecuritisationBbMultiplier(CanadaFactorBook b) => b.Get("Credit.Securitisation.BBMultiplier", 3.00, "MCT 6.1");

    /// <summary>MCT 6.1 re-securitisation multiplier (default 2).</summary>
    public static CanadaFactor ResecuritisationMultiplier(CanadaFactorBook b) => b.Get("Credit.Resecuritisation.Multiplier", 2.00, "MCT 6.1");

    /// <summary>MCT 6.1 unrated securitisation factor (default 60%).</summary>
    public static CanadaFactor SecuritisationUnrated(CanadaFactorBook b) => b.Get("Credit.Securitisation.Unrated", 0.60, "MCT 6.1");

    /// <summary>MCT 6.1 preferred share factor by rating row — P1…P5 buckets.</summary>
    public static CanadaFactor Preferred(CanadaFactorBook b, string ratingRow) => ratingRow switch
    {
        "AAA" or "AA" => b.Get("Credit.Preferred.P1", 0.03, "MCT 6.1"),
        "A" => b.Get("Credit.Preferred.P2", 0.05, "MCT 6.1"),
        "BBB" => b.Get("Credit.Preferred.P3", 0.10, "MCT 6.1"),
        "BB" => b.Get("Credit.Preferred.P4", 0.20, "MCT 6.1"),
        _ => b.Get("Credit.Preferred.P5", 0.30, "MCT 6.1"),
    };

    /// <summary>MCT 6.1 receivables — current (default 5%).</summary>
    public static CanadaFactor ReceivableCurrent(CanadaFactorBook b) => b.Get("Credit.Receivable.Current", 0.05, "MCT 2.4 and 6.1");

    /// <summary>MCT 6.1 receivables — overdue (default 10%).</summary>
    public static CanadaFactor ReceivableOverdue(CanadaFactorBook b) => b.Get("Credit.Receivable.Overdue", 0.10, "MCT 2.4 and 6.1");

    /// <summary>MCT 6.1 other assets (default 10%).</summary>
    public static CanadaFactor OtherAsset(CanadaFactorBook b) => b.Get("Credit.OtherAsset", 0.10, "MCT 6.1");

    /// <summary>MCT 2.3.1.7 deferred tax asset eligible for carryback (default 10%).</summary>
    public static CanadaFactor DeferredTaxCarryback(CanadaFactorBook b) => b.Get("Credit.DeferredTaxCarryback", 0.10, "MCT 2.3.1.7");

    /// <summary>MCT 6.1 reinsurance held (default 2.5%).</summary>
    public static CanadaFactor ReinsuranceHeld(CanadaFactorBook b) => b.Get("Credit.Reinsurance.Registered", 0.025, "MCT 4.3.2.2 and 6.1");

    // ---------------------------------------------------------------- derivatives (§6.2)

    /// <summary>MCT 6.2 add-on factor by derivative category and maturity.</summary>
    public static CanadaFactor DerivativeAddOn(CanadaFactorBook b, string category, double maturity)
    {
        // The built-in value comes from the LICAT add-on table.
        var builtIn = LicatFactors2025.DerivativeAddOn(new CanadaFactorBook(Guideline, System.Array.Empty<MimeNo.Models.CanadaFactorOverrideInput>()), category, maturity);
        // These boundaries repeat TermBucket but are not routed through it, so a change to one
        // must be made to the other. A NaN maturity falls to "Over5Y" because both comparisons are
        // false.
        var term = maturity <= 1 ? "1Y" : maturity <= 5 ? "5Y" : "Over5Y";
        // Only the LICAT built-in value is carried over. It is computed with an empty book under
        // the MCT guideline name, so LICAT overrides never leak in; the MCT book alone decides the
        // override. The category is embedded in the key verbatim, spaces and all.
        return b.Get($"Credit.Derivative.AddOn.{category}.{term}", builtIn.BuiltIn, "MCT 6.2");
    }

    /// <summary>MCT 6.2 net-to-gross ratio weight on the gross amount (default 0.4).</summary>
    public static CanadaFactor NettingGrossWeight(CanadaFactorBook b) => b.Get("Credit.Derivative.NettingGross", 0.40, "MCT 6.2");

    /// <summary>MCT 6.2 net-to-gross ratio weight on the net amount (default 0.6).</summary>
    public static CanadaFactor NettingNetWeight(CanadaFactorBook b) => b.Get("Credit.Derivative.NettingNet", 0.60, "MCT 6.2");

    // ---------------------------------------------------------------- operational risk (MCT 7)

    public static CanadaFactor OperationalCap(CanadaFactorBook b) => b.Get("OperationalRisk.Cap", 0.30, "MCT 7");
    /// <summary>
    /// Operational risk rate applied to capital required (default 8.5%).
    /// </summary>
    public static CanadaFactor OperationalCapitalRequired(CanadaFactorBook b) => b.Get("OperationalRisk.CapitalRequired", 0.085, "MCT 7");
    /// <summary>
    /// Operational risk rate on direct premiums written (default 2.5%).
    /// </summary>
    public static CanadaFactor OperationalDirectPremiums(CanadaFactorBook b) => b.Get("OperationalRisk.DirectPremiums", 0.025, "MCT 7");
    /// <summary>
    /// The rate on assumed premiums (default 1.75%) is set apart from the direct-premium rate, so
    /// overriding one does not move the other.
    /// </summary>
    public static CanadaFactor OperationalAssumedPremiums(CanadaFactorBook b) => b.Get("OperationalRisk.AssumedPremiums", 0.0175, "MCT 7");
    /// <summary>
    /// Ceded premiums share the 2.5% default with direct premiums but have their own key, so either
    /// can be overridden alone.
    /// </summary>
    public static CanadaFactor OperationalCededPremiums(CanadaFactorBook b) => b.Get("OperationalRisk.CededPremiums", 0.025, "MCT 7");
    /// <summary>
    /// Rate applied to premium growth (default 2.5%). Its use depends on the growth threshold
    /// below.
    /// </summary>
    public static CanadaFactor OperationalGrowth(CanadaFactorBook b) => b.Get("OperationalRisk.Growth", 0.025, "MCT 7");
    /// <summary>
    /// This is a ratio, not a capital charge. The default of 0.20 means 20% growth, so an override
    /// should be given as a fraction rather than a percentage.
    /// </summary>
    public static CanadaFactor OperationalGrowthThreshold(CanadaFactorBook b) => b.Get("OperationalRisk.GrowthThreshold", 0.20, "MCT 7");
    /// <summary>
    /// Intra-group rate (default 0.75%), the smallest of the operational-risk premium rates.
    /// </summary>
    public static CanadaFactor OperationalIntraGroup(CanadaFactorBook b) => b.Get("OperationalRisk.IntraGroup", 0.0075, "MCT 7");

    // ---------------------------------------------------------------- aggregation and divisors

    /// <summary>MCT 8 diversification correlation (default 0.5).</summary>
    public static CanadaFactor DiversificationCorrelation(CanadaFactorBook b) => b.Get("Diversification.Correlation", 0.50, "MCT 8");

    /// <summary>MCT 1.1.2 minimum capital divisor (default 1.5).</summary>
    public static CanadaFactor TargetDivisor(CanadaFactorBook b) => b.Get("MinimumCapital.Divisor", 1.50, "MCT 1.1.2");

    // ---------------------------------------------------------------- capital limits

    /// <summary>MCT 2.2 Category B and C capital limit (default 40%).</summary>
    public static CanadaFactor CategoryBcLimit(CanadaFactorBook b) => b.Get("Capital.CategoryBcLimit", 0.40, "MCT 2.2");

    /// <summary>MCT 2.2 Category C capital limit (default 7%).</summary>
    public static CanadaFactor CategoryCLimit(CanadaFactorBook b) => b.Get("Capital.CategoryCLimit", 0.07, "MCT 2.2");

    /// <summary>The share of the net best estimate assumed as the risk adjustment (proxy parameter, default 5%).</summary>
    public static CanadaFactor DefaultRiskAdjustmentShare(CanadaFactorBook b) => b.Get("Capital.RiskAdjustmentPercentOfBel", 0.05, "Proxy: risk adjustment as a share of the net best estimate");
}
