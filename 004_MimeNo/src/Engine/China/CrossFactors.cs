using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.China;

/// <summary>
/// The C-ROSS II factor table (Rules 2 to 12 with 金规〔2023〕5号 and 金规〔2025〕24号): every factor
/// the calculation and its explanation read, through the factor book so that an override on the
/// CROSS tab replaces the built-in value and is reported with it. The correlation matrices are
/// indexed in the order the callers aggregate in.
/// </summary>
public static class CrossFactors
{
    private const string Rule2 = "C-ROSS II Rule 2 (minimum capital)";
    private const string Rule4 = "C-ROSS II Rule 4 (non-life insurance risk)";
    private const string Rule5 = "C-ROSS II Rule 5 (life insurance risk)";
    private const string Rule6 = "C-ROSS II Rule 6 (reinsurers' insurance risk)";
    private const string Rule8 = "C-ROSS II Rule 8 (market risk)";
    private const string Rule9 = "C-ROSS II Rule 9 (credit risk)";
    private const string Rule1 = "C-ROSS II Rule 1 (actual capital)";
    private const string Rule3 = "C-ROSS II Rule 3 (risk margin)";
    private const string Rule12 = "C-ROSS II Rule 12 (control risk)";

    private static CanadaFactor F(CanadaFactorBook b, string key, double builtIn, string citation) => b.Get(key, builtIn, citation);

    /// <summary>The letters and digits of a label, as the key part of a factor.</summary>
    private static string KeyOf(string label) => new((label ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>√(Σᵢⱼ ρᵢⱼ xᵢ xⱼ), not below zero.</summary>
    public static double Aggregate(IReadOnlyList<double> risks, double[,] correlation)
    {
        var sum = 0d;
        for (var i = 0; i < risks.Count; i++)
            for (var j = 0; j < risks.Count; j++)
                sum += correlation[i, j] * risks[i] * risks[j];
        return Math.Sqrt(Math.Max(0, sum));
    }

    private static double[,] Matrix(CanadaFactorBook b, string prefix, IReadOnlyList<string> names, Func<int, int, double> builtIn, string citation)
    {
        var n = names.Count;
        var m = new double[n, n];
        for (var i = 0; i < n; i++)
        {
            m[i, i] = 1;
            for (var j = i + 1; j < n; j++)
                m[i, j] = m[j, i] = F(b, $"{prefix}.{KeyOf(names[i])}.{KeyOf(names[j])}", builtIn(i, j), citation).Value;
        }
        return m;
    }

    // ------------------------------------------------------------------ minimum capital (Rule 2)

    private static readonly string[] TopRisks = ["Life insurance", "Non-life insurance", "Market", "Credit"];

    /// <summary>
    /// The aggregation matrix of the company type, life 0, non-life 1, market 2, credit 3. A property
    /// and casualty company adds its life business to its insurance risk, so life moves with
    /// non-life there.
    /// </summary>
    public static double[,] TopCorrelation(CanadaFactorBook b, string companyType)
    {
        var pc = companyType == CrossItemCatalog.PropertyCasualty;
        double[,] life = { { 1, 0.18, 0.25, 0.18 }, { 0.18, 1, 0.24, 0.18 }, { 0.25, 0.24, 1, 0.34 }, { 0.18, 0.18, 0.34, 1 } };
        return Matrix(b, "Correlation.Top." + KeyOf(companyType), TopRisks,
            (i, j) => pc && i == 0 ? (j == 1 ? 1 : life[1, j]) : life[i, j], $"{Rule2} Art. 9 ({companyType})");
    }

    public static CanadaFactor ControlMaximum(CanadaFactorBook b) => F(b, "Control.Q", 0.4, $"{Rule12} Art. 3 (Q = 0.4 × (1 − S ÷ M))");

    /// <summary>The adjusted base score M of the company type's sector.</summary>
    public static CanadaFactor BaseScore(CanadaFactorBook b, string companyType)
        => F(b, "Control.BaseScore." + KeyOf(companyType), 80, $"{Rule12} Art. 3 (adjusted base score M, {companyType})");

    /// <summary>The size factor of the company: a smaller insurer's quantifiable risk is reduced by 5%.</summary>
    public static double SizeFactor(CanadaFactorBook b, string companyType, double totalAssetsCny, out string band)
    {
        var limit = companyType == CrossItemCatalog.Life ? 50e9 : 10e9;
        var small = totalAssetsCny > 0 && totalAssetsCny < limit;
        band = small ? $"total assets below CNY {limit / 1e9:0} billion" : $"total assets of CNY {limit / 1e9:0} billion or more";
        return small ? F(b, "Size.Small." + KeyOf(companyType), -0.05, $"{Rule2} Art. 10 ({band})").Value : 0;
    }

    // ------------------------------------------------------------------ market risk (Rule 8)

    /// <summary>The market sub-risks, in the order of the market correlation matrix.</summary>
    public static IReadOnlyList<string> MarketRisks { get; } =
        ["Interest rate", "Equity", "Real estate", "Overseas fixed income", "Overseas equity and real estate", "Foreign exchange"];

    public static double[,] MarketCorrelation(CanadaFactorBook b)
    {
        double[,] m =
        {
            { 1, 0.25, 0.25, 0.25, 0.15, 0.1 },
            { 0.25, 1, 0.5, 0.15, 0.5, 0.1 },
            { 0.25, 0.5, 1, 0.15, 0.25, 0.1 },
            { 0.25, 0.15, 0.15, 1, 0.25, 0.25 },
            { 0.15, 0.5, 0.25, 0.25, 1, 0.25 },
            { 0.1, 0.1, 0.1, 0.25, 0.25, 1 },
        };
        return Matrix(b, "Correlation.Market", MarketRisks, (i, j) => m[i, j], $"{Rule8} Art. 68");
    }

    /// <summary>RF0 of a domestic equity-type holding, with the long-holding reliefs of 金规〔2025〕24号.</summary>
    public static CanadaFactor Equity(CanadaFactorBook b, string category, double? holdingYears)
    {
        var (key, value) = category switch
        {
            CrossItemCatalog.EquityCsi300 or CrossItemCatalog.EquityDividendLowVol when holdingYears >= 3 => ("LongHeld", 0.27),
            CrossItemCatalog.EquityStar when holdingYears >= 2 => ("LongHeld", 0.36),
            CrossItemCatalog.EquityCsi300 or CrossItemCatalog.EquityDividendLowVol => (string.Empty, 0.3),
            CrossItemCatalog.EquityStar => (string.Empty, 0.4),
            CrossItemCatalog.EquityMainBoard => (string.Empty, 0.35),
            CrossItemCatalog.EquityChiNext => (string.Empty, 0.41),
            CrossItemCatalog.EquityUnlisted or CrossItemCatalog.SubsidiaryOther or CrossItemCatalog.AssociateUnlisted => (string.Empty, 0.28),
            CrossItemCatalog.EquityUnlistedStrategic => (string.Empty, 0.4),
            CrossItemCatalog.SubsidiaryInsurance => (string.Empty, 0.1),
            CrossItemCatalog.AssociateListed => (string.Empty, 0.35),
            CrossItemCatalog.FundMoneyMarket => (string.Empty, 0.01),
            CrossItemCatalog.FundBond => (string.Empty, 0.06),
            CrossItemCatalog.FundEquity => (string.Empty, 0.25),
            CrossItemCatalog.FundMixed => (string.Empty, 0.2),
            CrossItemCatalog.ConvertibleBond => (string.Empty, 0.18),
            CrossItemCatalog.Preferred => (string.Empty, 0.12),
            _ => (string.Empty, 0.6),
        };
        return F(b, $"Market.Equity.{KeyOf(category)}{(key.Length > 0 ? "." + key : string.Empty)}", value,
            $"{Rule8} Art. 25{(key.Length > 0 ? ", 金规〔2025〕24号 (held long term)" : string.Empty)}");
    }

    public static CanadaFactor EquityKCap(CanadaFactorBook b) => F(b, "Market.Equity.k1.Cap", 0.05, $"{Rule8} Art. 26");

    public static CanadaFactor IndexFuture(CanadaFactorBook b) => F(b, "Market.Equity.IndexFuture", 0.35, $"{Rule8} Art. 31");

    public static CanadaFactor RealEstate(CanadaFactorBook b) => F(b, "Market.RealEstate", 0.08, $"{Rule8} Art. 40");

    public static CanadaFactor RealEstateOtherLocationK(CanadaFactorBook b) => F(b, "Market.RealEstate.OtherLocation.k1", 0.2, $"{Rule8} Art. 41");

    /// <summary>RF0 of an overseas holding.</summary>
    public static CanadaFactor Overseas(CanadaFactorBook b, string category) => F(b, "Market.Overseas." + KeyOf(category), category switch
    {
        CrossItemCatalog.OverseasShortFixedIncome or CrossItemCatalog.OverseasMoneyMarketFund => 0.01,
        CrossItemCatalog.OverseasFixedIncome => 0.05,
        CrossItemCatalog.OverseasBondFund => 0.06,
        CrossItemCatalog.OverseasListedEquity => 0.3,
        CrossItemCatalog.OverseasUnlistedEquity => 0.35,
        _ => 0.1,
    }, $"{Rule8} Arts. 47, 49");

    /// <summary>The market factor k1 of an overseas holding: 0 developed, 0.25 emerging; 0.2 / 0.4 for real estate.</summary>
    public static CanadaFactor OverseasMarketK(CanadaFactorBook b, string category, bool emerging)
    {
        var property = category == CrossItemCatalog.OverseasProperty;
        var value = property ? (emerging ? 0.4 : 0.2) : emerging ? 0.25 : 0;
        return F(b, $"Market.Overseas.{(property ? "RealEstate" : "Other")}.k1.{(emerging ? "Emerging" : "Developed")}", value, $"{Rule8} Arts. 48, 50");
    }

    /// <summary>RF0(D) of domestic fixed income: D × (−0.001D + 0.0217) to 5, D × (−0.00106D + 0.022) to 10, 0.0114 × D beyond.</summary>
    public static double InterestFactor(CanadaFactorBook b, double duration, out string source)
    {
        var d = Math.Max(0, duration);
        source = $"{Rule8} Art. 14, RF0(D) at D = {d:0.00}";
        return d <= 5 ? d * (-0.001 * d + 0.0217) : d <= 10 ? d * (-0.00106 * d + 0.022) : 0.0114 * d;
    }

    public static CanadaFactor Currency(CanadaFactorBook b, string currency)
    {
        var code = (currency ?? string.Empty).Trim().ToUpperInvariant();
        var value = code is "USD" or "HKD" ? 0.05 : code is "EUR" or "GBP" ? 0.08 : 0.15;
        return F(b, "Market.Currency." + (code.Length > 0 ? code : "Other"), value, $"{Rule8} Art. 16 (5% USD and pegged, 8% EUR and GBP, 15% other)");
    }

    // ------------------------------------------------------------------ concentration (Rule 8)

    /// <summary>
    /// The counterparty threshold in CNY: the marginal shares 8%, 5%, 4% and 3% of the total assets
    /// in the bands to 10, 50 and 100 billion and above.
    /// </summary>
    public static double ConcentrationThreshold(CanadaFactorBook b, bool life, double totalAssetsCny, out string basis)
    {
        (double Upper, double Share)[] bands = [(10e9, 0.08), (50e9, 0.05), (100e9, 0.04), (double.PositiveInfinity, 0.03)];
        var threshold = 0d;
        var lower = 0d;
        foreach (var (upper, share) in bands)
        {
            threshold += Math.Max(0, Math.Min(totalAssetsCny, upper) - lower) * share;
            lower = upper;
        }
        basis = $"8% to CNY 10 billion, 5% to 50 billion, 4% to 100 billion and 3% above ({(life ? "life" : "property and casualty")} insurer)";
        return threshold;
    }

    public static CanadaFactor ConcentrationK(CanadaFactorBook b) => F(b, "Concentration.k", 0.4, $"{Rule8} Art. 63");

    public static CanadaFactor RealEstateConcentrationLimit(CanadaFactorBook b) => F(b, "Concentration.RealEstate.Limit", 0.25, $"{Rule8} Art. 66");

    public static CanadaFactor RealEstateConcentrationK(CanadaFactorBook b) => F(b, "Concentration.RealEstate.k", 0.5, $"{Rule8} Art. 67");

    // ------------------------------------------------------------------ credit risk (Rule 9)

    private static readonly Dictionary<string, double> SpreadByRating = new(StringComparer.Ordinal)
    {
        ["AAA"] = 0.006, ["AA+"] = 0.0075, ["AA"] = 0.009, ["AA-"] = 0.0115,
        ["A+"] = 0.0145, ["A"] = 0.0175, ["A-"] = 0.022, [CrossItemCatalog.BelowA] = 0.03,
    };

    /// <summary>The spread factor RF0(D) of rated domestic debt: the rating's factor per year of duration, to ten years.</summary>
    public static double SpreadFactor(CanadaFactorBook b, string category, string rating, double duration, out string source)
    {
        var (key, perYear) = category switch
        {
            CrossItemCatalog.PolicyBankBond => ("PolicyBank", 0.001),
            CrossItemCatalog.AgencyBond => ("Agency", 0.003),
            _ => (KeyOf(rating.Length > 0 ? rating : "Unrated"), SpreadByRating.GetValueOrDefault(rating, SpreadByRating[CrossItemCatalog.BelowA])),
        };
        var d = Math.Min(Math.Max(0, duration), 10);
        source = $"{Rule9} Art. 12, D = {d:0.00}";
        return d * F(b, "Credit.Spread." + key, perYear, $"{Rule9} Art. 12 (per year of duration, to ten years)").Value;
    }

    public static CanadaFactor GreenK(CanadaFactorBook b) => F(b, "Credit.Spread.Green.k", -0.1, $"{Rule9} Art. 13 (green bonds)");

    public static CanadaFactor SpreadDefaultCorrelation(CanadaFactorBook b) => F(b, "Correlation.Credit.Spread.Default", 0.25, $"{Rule9} Art. 40");

    public static CanadaFactor LayerK(CanadaFactorBook b) => F(b, "Credit.NonBasic.Layer.k", 0.1, $"{Rule9} Art. 24 (value-creation layers)");

    public static CanadaFactor DebtInvestmentPlanK(CanadaFactorBook b) => F(b, "Credit.DebtInvestmentPlan.k", -0.1, $"{Rule9} Art. 24 (infrastructure debt investment plans)");

    private static readonly Dictionary<string, double> DefaultByRating = new(StringComparer.Ordinal)
    {
        ["AAA"] = 0.005, ["AA+"] = 0.006, ["AA"] = 0.01, ["AA-"] = 0.015,
        ["A+"] = 0.02, ["A"] = 0.03, ["A-"] = 0.04, [CrossItemCatalog.BelowA] = 0.08,
    };

    /// <summary>The counterparty factor of an OTC derivative or a securities loan by the counterparty's rating (unrated 10%).</summary>
    public static CanadaFactor Derivative(CanadaFactorBook b, string rating)
        => F(b, "Credit.Counterparty." + KeyOf(rating.Length > 0 ? rating : "Unrated"), DefaultByRating.GetValueOrDefault(rating, 0.1), $"{Rule9} Art. 31");

    public static CanadaFactor ReverseRepo(CanadaFactorBook b) => F(b, "Credit.ReverseRepo", 0, $"{Rule9} Art. 20 (secured by the securities)");

    public static CanadaFactor Guarantee(CanadaFactorBook b) => F(b, "Credit.GuaranteesGiven", 0.3, $"{Rule9} Art. 35");

    /// <summary>
    /// The default factor of an asset, or null when its category carries no counterparty default
    /// risk. Deposits take the band of the bank's capital adequacy ratio (the weakest band without
    /// one), domestic reinsurance the band of the reinsurer's solvency ratio (200% or more without
    /// one), receivables their age.
    /// </summary>
    public static CanadaFactor? Default(CanadaFactorBook b, string category, string rating, double? capitalRatio, double? ageMonths, out string source)
    {
        source = string.Empty;
        string Band(double? ratio, double high, double low, string what)
            => ratio is not { } r ? $"no {what}: the weakest band" : r >= high ? $"{what} of {high:P1} or more" : r >= low ? $"{what} from {low:P1} to {high:P1}" : $"{what} below {low:P1}";
        double Deposit(double strong, double middle, double weak)
            => capitalRatio is not { } r ? weak : r >= 0.13 ? strong : r >= 0.105 ? middle : weak;
        double? value;
        switch (category)
        {
            case CrossItemCatalog.Cash or CrossItemCatalog.PolicyLoan:
                value = 0;
                break;
            case CrossItemCatalog.DepositLargeBank:
                value = 0.003;
                break;
            case CrossItemCatalog.DepositJointStock or CrossItemCatalog.DepositCityCommercial or CrossItemCatalog.DepositRural or CrossItemCatalog.DepositOther:
                var bands = category switch
                {
                    CrossItemCatalog.DepositJointStock => (0.01, 0.015, 0.03),
                    CrossItemCatalog.DepositCityCommercial => (0.015, 0.025, 0.05),
                    CrossItemCatalog.DepositRural => (0.02, 0.03, 0.06),
                    _ => (0.025, 0.04, 0.08),
                };
                value = Deposit(bands.Item1, bands.Item2, bands.Item3);
                source = Band(capitalRatio, 0.13, 0.105, "capital adequacy ratio");
                break;
            case CrossItemCatalog.InterbankLending:
                value = 0.01;
                break;
            case CrossItemCatalog.Loan:
                value = 0.05;
                break;
            case CrossItemCatalog.NonBasicDebt or CrossItemCatalog.DebtInvestmentPlan:
                value = DefaultByRating.GetValueOrDefault(rating, 0.1);
                source = "rating " + (rating.Length > 0 ? rating : "unrated");
                break;
            case CrossItemCatalog.AbsPlan:
                value = 0.04;
                break;
            case CrossItemCatalog.ReinsuranceDomestic:
                value = capitalRatio is not { } s || s >= 2 ? 0.008 : s >= 1.5 ? 0.025 : s >= 1 ? 0.05 : 0.3;
                source = capitalRatio is null ? "no reinsurer solvency ratio: 200% or more" : Band(capitalRatio, 2, 1, "reinsurer solvency ratio");
                break;
            case CrossItemCatalog.ReinsuranceOverseasCollateralised:
                value = 0.03;
                break;
            case CrossItemCatalog.ReinsuranceOverseasUncollateralised:
                value = 0.1;
                break;
            case CrossItemCatalog.ReinsuranceOverseasNonCompliant:
                value = 0.5;
                break;
            case CrossItemCatalog.Retrocession:
                value = DefaultByRating.GetValueOrDefault(rating, 0.1);
                source = "rating " + (rating.Length > 0 ? rating : "unrated");
                break;
            case CrossItemCatalog.PremiumReceivable:
                value = ageMonths is not { } age ? 0.03 : age <= 3 ? 0.005 : age <= 6 ? 0.03 : age <= 12 ? 0.1 : 1;
                source = ageMonths is null ? "no age: 3 to 6 months" : $"age {ageMonths:0} months";
                break;
            case CrossItemCatalog.AgriculturePremiumReceivable:
                value = 0.02;
                break;
            case CrossItemCatalog.ReinsuranceReceivable or CrossItemCatalog.OtherReceivable:
                value = 0.05;
                break;
            case CrossItemCatalog.InterestReceivable or CrossItemCatalog.ThirdPartyPayment:
                value = 0.01;
                break;
            default:
                return null;
        }
        var suffix = source.Length > 0 ? "." + KeyOf(source) : string.Empty;
        return F(b, $"Credit.Default.{KeyOf(category)}{suffix}", value.Value, $"{Rule9} Arts. 14–19{(source.Length > 0 ? " (" + source + ")" : string.Empty)}");
    }

    // ------------------------------------------------------------------ non-life insurance risk (Rules 4 and 6)

    /// <summary>The correlation groups of the non-life lines, in the order of the 13 × 13 line matrix.</summary>
    public static IReadOnlyList<string> GroupNames { get; } =
    [
        CrossItemCatalog.Motor, CrossItemCatalog.Property, CrossItemCatalog.Marine, CrossItemCatalog.Liability,
        CrossItemCatalog.Agriculture, "Credit and surety", CrossItemCatalog.ExportCredit, CrossItemCatalog.ShortTermAccident,
        CrossItemCatalog.ShortTermHealth, CrossItemCatalog.ShortTermLife, CrossItemCatalog.OtherNonLife,
        "Non-proportional — property", "Non-proportional — liability and other",
    ];

    /// <summary>The non-proportional group of a line: property-type lines, or liability and other.</summary>
    public static int NonProportionalGroup(string line)
        => line is CrossItemCatalog.Motor or CrossItemCatalog.Property or CrossItemCatalog.Agriculture or CrossItemCatalog.Marine ? 11 : 12;

    /// <summary>The correlation group of a line of business.</summary>
    public static int LineGroup(string line, string business)
    {
        if (business == CrossItemCatalog.NonProportional) return NonProportionalGroup(line);
        var index = CrossItemCatalog.NonLifeLines.ToList().IndexOf(line);
        return index < 0 ? 10 : index;
    }

    /// <summary>The 13 × 13 correlation between the line groups.</summary>
    public static double[,] LineCorrelation { get; } = LineMatrix();

    private static double[,] LineMatrix()
    {
        var m = new double[13, 13];
        for (var i = 0; i < 13; i++)
            for (var j = 0; j < 13; j++)
                m[i, j] = i == j ? 1 : 0.25;
        return m;
    }

    private static readonly Dictionary<string, (double Premium, double Reserve)> NonLifeBase = new(StringComparer.Ordinal)
    {
        [CrossItemCatalog.Motor] = (0.095, 0.09),
        [CrossItemCatalog.Property] = (0.27, 0.32),
        [CrossItemCatalog.Marine] = (0.25, 0.27),
        [CrossItemCatalog.Liability] = (0.2, 0.26),
        [CrossItemCatalog.Agriculture] = (0.27, 0.2),
        [CrossItemCatalog.CreditSurety] = (0.3, 0.4),
        [CrossItemCatalog.ExportCredit] = (0.35, 0.35),
        [CrossItemCatalog.ShortTermAccident] = (0.12, 0.16),
        [CrossItemCatalog.ShortTermHealth] = (0.1, 0.15),
        [CrossItemCatalog.ShortTermLife] = (0.12, 0.15),
        [CrossItemCatalog.OtherNonLife] = (0.25, 0.25),
    };

    /// <summary>The premium or reserve risk factor of a line and business.</summary>
    public static CanadaFactor NonLife(CanadaFactorBook b, string line, string business, bool premium)
    {
        var what = premium ? "Premium" : "Reserve";
        if (business == CrossItemCatalog.NonProportional)
        {
            var group = NonProportionalGroup(line);
            return F(b, $"Insurance.NonProportional.{KeyOf(GroupNames[group])}.{what}", group == 11 ? 0.45 : 0.5, $"{Rule6} Art. 10 ({GroupNames[group]})");
        }
        var factors = NonLifeBase.GetValueOrDefault(line, NonLifeBase[CrossItemCatalog.OtherNonLife]);
        var rule = business == CrossItemCatalog.Proportional ? $"{Rule6} Art. 9" : $"{Rule4} Arts. 9–10";
        return F(b, $"Insurance.{(business == CrossItemCatalog.Proportional ? "Proportional" : "Direct")}.{KeyOf(line)}.{what}",
            premium ? factors.Premium : factors.Reserve, $"{rule} ({line})");
    }

    public static CanadaFactor PremiumReserveCorrelation(CanadaFactorBook b) => F(b, "Correlation.Insurance.Premium.Reserve", 0.5, $"{Rule4} Art. 16");

    public static CanadaFactor CatastropheCorrelation(CanadaFactorBook b) => F(b, "Correlation.Insurance.Catastrophe", 0, $"{Rule4} Art. 22");

    public static CanadaFactor NonProportionalCatastrophe(CanadaFactorBook b) => F(b, "Insurance.NonProportional.Catastrophe", 0.185, $"{Rule6} Art. 14");

    public static CanadaFactor DeviationRelief(CanadaFactorBook b) => F(b, "Insurance.DeviationRelief", 0.95, $"{Rule4} Art. 14 (reserve deviation −5% or better)");

    public static CanadaFactor TechnologyK(CanadaFactorBook b) => F(b, "Insurance.Technology.k", -0.1, $"{Rule4} Art. 12 (technology insurance)");

    /// <summary>Financing credit and surety: the factor on the loan balance of the loan kind.</summary>
    public static CanadaFactor FinancingGuarantee(CanadaFactorBook b, string category)
        => F(b, "Insurance.FinancingGuarantee." + category, category switch { "Mortgage" => 0.052, "Personal" => 0.078, _ => 0.105 }, $"{Rule4} Art. 11");

    /// <summary>Motor premium k1 from the combined ratio of the last 12 months.</summary>
    public static double MotorK1(double combinedRatio) => combinedRatio <= 0.95 ? -0.05 : combinedRatio <= 1 ? 0 : combinedRatio <= 1.05 ? 0.05 : 0.1;

    /// <summary>Motor premium k2 from the change in the combined ratio against the previous year.</summary>
    public static double MotorK2(double change) => change <= -0.05 ? -0.05 : change >= 0.05 ? 0.05 : 0;

    /// <summary>Motor premium k3 from the net non-proportional ceded ratio.</summary>
    public static double MotorK3(double cededRatio) => cededRatio >= 0.05 ? -0.05 : 0;

    /// <summary>Reserve k1 from the run-off deviation ratio of the claims reserves.</summary>
    public static double ReserveK1(bool motor, double deviation) => deviation >= 0.1 ? 0.1 : deviation >= 0.05 ? 0.05 : deviation <= -0.05 ? -0.05 : 0;

    /// <summary>Agriculture premium k: −0.05 from an 80% policy-supported share, −0.10 from 90%.</summary>
    public static double AgricultureK(double policyShare) => policyShare >= 0.9 ? -0.1 : policyShare >= 0.8 ? -0.05 : 0;

    // ------------------------------------------------------------------ life insurance risk (Rule 5)

    public static CanadaFactor Mortality(CanadaFactorBook b) => F(b, "Insurance.Life.Mortality", 0.15, $"{Rule5} Art. 11");

    public static CanadaFactor MortalityCatastrophe(CanadaFactorBook b) => F(b, "Insurance.Life.MortalityCatastrophe", 0.0018, $"{Rule5} Art. 12 (next year)");

    public static CanadaFactor LongevityRate1(CanadaFactorBook b) => F(b, "Insurance.Life.Longevity.Years1To10", 0.03, $"{Rule5} Art. 13");

    public static CanadaFactor LongevityRate2(CanadaFactorBook b) => F(b, "Insurance.Life.Longevity.Years11To20", 0.02, $"{Rule5} Art. 13");

    public static CanadaFactor LongevityRate3(CanadaFactorBook b) => F(b, "Insurance.Life.Longevity.Years21To30", 0.01, $"{Rule5} Art. 13");

    public static CanadaFactor MorbidityIncidence(CanadaFactorBook b) => F(b, "Insurance.Life.Morbidity.Incidence", 0.2, $"{Rule5} Art. 14");

    public static CanadaFactor MorbidityTrend(CanadaFactorBook b) => F(b, "Insurance.Life.Morbidity.Trend", 0.02, $"{Rule5} Art. 14 (yearly, ten years)");

    public static CanadaFactor MorbidityIncidenceTrendCorrelation(CanadaFactorBook b) => F(b, "Correlation.Life.Morbidity.Incidence.Trend", 0.25, $"{Rule5} Art. 14");

    public static CanadaFactor MedicalLossRatio(CanadaFactorBook b) => F(b, "Insurance.Life.Medical", 0.2, $"{Rule5} Art. 14");

    public static CanadaFactor Expense(CanadaFactorBook b) => F(b, "Insurance.Life.Expense", 0.1, $"{Rule5} Art. 16");

    public static CanadaFactor LapseTypeI(CanadaFactorBook b) => F(b, "Insurance.Life.Lapse.TypeI", 0.3, $"{Rule5} Art. 15 (type I)");

    public static CanadaFactor LapseTypeII(CanadaFactorBook b) => F(b, "Insurance.Life.Lapse.TypeII", 0.4, $"{Rule5} Art. 15 (type II)");

    public static CanadaFactor MassLapse(CanadaFactorBook b) => F(b, "Insurance.Life.MassLapse", 1.5, $"{Rule5} Art. 15 (next 12 months)");

    public static CanadaFactor MassLapseFloor(CanadaFactorBook b) => F(b, "Insurance.Life.MassLapse.Floor", 0.25, $"{Rule5} Art. 15");

    private static readonly string[] LossRisks = ["Mortality", "Mortality catastrophe", "Longevity", "Morbidity", "Medical", "Other"];

    /// <summary>
    /// The loss-occurrence matrix, mortality 0 to other 5: one common correlation between the risks,
    /// a correlation of its own between mortality and longevity, and none with longevity otherwise.
    /// </summary>
    public static double[,] LifeLossCorrelation(CanadaFactorBook b)
    {
        var common = F(b, "Correlation.Life.LossOccurrence", 0.25, $"{Rule5} Art. 17").Value;
        var mortalityLongevity = F(b, "Correlation.Life.Mortality.Longevity", -0.25, $"{Rule5} Art. 17").Value;
        var m = new double[LossRisks.Length, LossRisks.Length];
        for (var i = 0; i < LossRisks.Length; i++)
            for (var j = 0; j < LossRisks.Length; j++)
                m[i, j] = i == j ? 1 : (i, j) is (0, 2) or (2, 0) ? mortalityLongevity : i == 2 || j == 2 ? 0 : common;
        return m;
    }

    public static CanadaFactor LossExpenseCorrelation(CanadaFactorBook b) => F(b, "Correlation.Life.Loss.Expense", 0.4, $"{Rule5} Art. 17");

    public static CanadaFactor ExpenseLapseCorrelation(CanadaFactorBook b) => F(b, "Correlation.Life.Expense.Lapse", 0.5, $"{Rule5} Art. 17");

    public static CanadaFactor LossLapseCorrelation(CanadaFactorBook b) => F(b, "Correlation.Life.Loss.Lapse", 0, $"{Rule5} Art. 17");

    /// <summary>The scale of the Annex 3 rising stresses in the adverse rising-rate scenario of a life insurer.</summary>
    public static CanadaFactor LifeAdverseUp(CanadaFactorBook b) => F(b, "Market.Interest.Life.Up", 1, $"{Rule8} Art. 19 (× the Annex 3 rising stresses)");

    /// <summary>The scale of the Annex 3 falling stresses in the adverse falling-rate scenario.</summary>
    public static CanadaFactor LifeAdverseDown(CanadaFactorBook b) => F(b, "Market.Interest.Life.Down", 1, $"{Rule8} Art. 19 (× the Annex 3 falling stresses)");

    /// <summary>
    /// The Annex 3 stresses: the relative rise and fall of the base curve by term, the full stress to
    /// 20 years, fading linearly to none at 40 years, where the curve reaches its ultimate rate.
    /// </summary>
    public static IReadOnlyList<(double Years, double Up, double Down)> AdverseStresses { get; } = [(0, 0.2, 0.2), (20, 0.2, 0.2), (40, 0, 0)];

    /// <summary>The Annex 3 stress at term t, interpolated linearly and flat beyond the table: the rise, or the fall as a negative.</summary>
    public static double AdverseStress(double t, bool up)
    {
        var table = AdverseStresses;
        double At(int i) => up ? table[i].Up : -table[i].Down;
        if (t <= table[0].Years) return At(0);
        for (var i = 1; i < table.Count; i++)
            if (t <= table[i].Years)
                return At(i - 1) + (At(i) - At(i - 1)) * (t - table[i - 1].Years) / (table[i].Years - table[i - 1].Years);
        return At(table.Count - 1);
    }

    // ------------------------------------------------------------------ loss-absorbing effect (Rule 8 Art. 43)

    public static CanadaFactor LossAbsorptionCorrelation(CanadaFactorBook b) => F(b, "LossAbsorption.Correlation", 0.35, $"{Rule8} Art. 43");

    public static CanadaFactor LossAbsorptionK(CanadaFactorBook b) => F(b, "LossAbsorption.k", 0, $"{Rule8} Art. 43");

    public static CanadaFactor LossAbsorptionBetaCap(CanadaFactorBook b) => F(b, "LossAbsorption.Beta.Cap", 0.5, $"{Rule8} Art. 43");

    public static CanadaFactor LossAbsorptionBetaSlope(CanadaFactorBook b) => F(b, "LossAbsorption.Beta.Slope", 0.22, $"{Rule8} Art. 43");

    public static CanadaFactor LossAbsorptionBetaIntercept(CanadaFactorBook b) => F(b, "LossAbsorption.Beta.Intercept", 0.02, $"{Rule8} Art. 43");

    // ------------------------------------------------------------------ capital (Rules 1 and 3)

    /// <summary>The risk margin of a life insurer without an entered one: F⁻¹(85%) ÷ F⁻¹(99.5%) of its life insurance risk.</summary>
    public static CanadaFactor RiskMarginRatio(CanadaFactorBook b) => F(b, "RiskMargin.Ratio", 1.0364334 / 2.5758293, $"{Rule3} Art. 21");

    public static CanadaFactor FppCoreLimit(CanadaFactorBook b) => F(b, "Capital.Fpp.CoreLimit", 0.4, $"{Rule1} Art. 41, 金规〔2023〕5号");

    public static CanadaFactor CoreTier2Limit(CanadaFactorBook b) => F(b, "Capital.CoreTier2.Limit", 0.3, $"{Rule1} Art. 41");

    public static CanadaFactor SupplementaryTier2Limit(CanadaFactorBook b) => F(b, "Capital.SupplementaryTier2.Limit", 0.25, $"{Rule1} Art. 34, 金规〔2023〕5号");

    public static CanadaFactor SupplementaryLimit(CanadaFactorBook b) => F(b, "Capital.Supplementary.Limit", 1, $"{Rule1} Art. 35");
}
