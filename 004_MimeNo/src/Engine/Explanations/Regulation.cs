namespace MimeNo.Engine.Explanations;

using System.Globalization;
using System.Text.RegularExpressions;
using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>
/// The formula citations shared across the regime calculators, written once so that the
/// calculators, the consistency tests and the effect analysis name a provision in the same words.
/// </summary>
public static class Regulation
{
    /// <summary>The Bermuda rule set in force for the BSCR calculation; the instructions handbook
    /// is the manual for that rule set.</summary>
    private const string BmaRules = "Insurance (Prudential Standards) (Class C, Class D and Class E Solvency Requirement) Rules 2011";

    private const string BmaHandbook = "BMA BSCR instructions handbook";

    private const string Directive = "Directive 2009/138/EC";

    private const string DelegatedRegulation = "Delegated Regulation (EU) 2015/35";

    /// <summary>The Australia LAGIC citations and links. APRA publishes the Australian Prudential
    /// Standards and their guidance on its online handbook.
    /// Citations stay in the short form the calculator catch-blocks and the tests look up.</summary>
    public static class Lagic
    {
        /// <summary>One overrides key for the whole calculation.</summary>
        private const string Key = "LAGIC";

        /// <summary>APRA's online prudential handbook — where the Australian prudential standards
        /// and their guidance are published.</summary>
        public const string Handbook = "https://handbook.apra.gov.au/standard/";

        /// <summary>Where a citation's standard is under APRA's handbook, the document itself
        /// (<c>standard/gps-115</c>, <c>standard/lps-114</c>); a citation that names no GPS or LPS
        /// standard gets no link.</summary>
        public static string Link(string citation)
        {
            // Null is read as an empty string, so a null citation gets no link rather than
            // throwing. The optional whitespace lets "GPS110" match as well as "GPS 110", and the
            // case is ignored. Only the first match counts: "GPS 110 / LPS 110" links to gps-110.
            var match = Regex.Match(citation ?? string.Empty, @"\b([GL]PS)\s*(\d{3})\b",
                RegexOptions.IgnoreCase);
            // The prefix is lower-cased and joined to the three digits with a hyphen. For example,
            // "LPS 114 Attachment B" gives the handbook address followed by "lps-114".
            return match.Success
                ? Handbook + match.Groups[1].Value.ToLowerInvariant() + "-" + match.Groups[2].Value
                : string.Empty;
        }

        /// <summary>A standard or guide-level citation (GPS 110, LPS 114 Attachment B, the PPGs).</summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>A factor the formula applies (a weight, a cap, a threshold).</summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This overload takes the factor as it was used in a run rather than the declared factor,
        /// and cites it the same way under the one LAGIC key.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>The specified standards, each with its link on APRA's handbook.</summary>
        public static IReadOnlyDictionary<string, string> Standards { get; } =
            new[] { "GPS 110", "GPS 112", "GPS 114", "GPS 115", "GPS 116", "GPS 117", "GPS 118",
                "GPS 340", "LPS 110", "LPS 112", "LPS 114", "LPS 115", "LPS 117", "LPS 118",
                "LPS 340" }.ToDictionary(x => x, x => Link(x), StringComparer.OrdinalIgnoreCase);

        /// <summary>GPS 110 / LPS 110: the prescribed capital amount aggregates the six
        /// modules less the aggregation benefit (+ the combined stress, life), not below the
        /// minimum — A$5 million for a general insurer (A$2 million for Category D or E), A$10
        /// million for a life insurer.</summary>
        public static readonly RegulationReference Pca = Section("GPS 110 / LPS 110",
            "prescribed capital amount = insurance risk + insurance concentration risk (general) " +
            "+ asset risk + asset concentration risk + operational risk charges − aggregation " +
            "benefit (+ combined stress scenario adjustment, life), not below the minimum");

        /// <summary>GPS 112 / LPS 112: the capital base is CET1 + AT1 + Tier 2,
        /// CET1 being equity less the regulatory adjustments.</summary>
        public static readonly RegulationReference CapitalBase = Section("GPS 112 / LPS 112",
            "capital base = Common Equity Tier 1 + Additional Tier 1 + Tier 2; " +
            "CET1 = net assets less the regulatory adjustments");

        /// <summary>GPS 112 paragraph 12: CET1 above 60% of the PCA, Tier 1 above 80%,
        /// and the capital base above the PCR.</summary>
        public static readonly RegulationReference Coverage = Section("GPS 112 / LPS 112 para 12",
            "PCA coverage = capital base ÷ PCA; CET1 above 60% and Tier 1 above 80% of the PCA, " +
            "capital base above the PCR");

        /// <summary>LPS 110 Attachment B: the combined stress scenario adjustment, the insurance and asset
        /// stresses applied together, less the concentration and operational risk charges and
        /// the aggregation benefit, not below zero.</summary>
        public static readonly RegulationReference CombinedStress = Section("LPS 110 Attachment B",
            "combined stress scenario adjustment: the insurance and asset stresses applied together, " +
            "scaled by the aggregation diversification factor, less IRC + ARC − aggregation benefit, " +
            "not below zero");

        /// <summary>LPS 112: the capital tests each statutory fund and the shareholders'
        /// fund must pass — Tier 1 above 80% of the PCA and the capital base above the PCA.</summary>
        public static readonly RegulationReference FundTests = Section("LPS 112",
            "each statutory fund: capital base excluding Tier 2 above 80% of its PCA and capital base " +
            "above its PCA; the shareholders' fund: capital base above its PCA");

        /// <summary>LPS 114: annuity liabilities valued with the illiquidity premium offset the
        /// credit spread stress one for one; the offset rises by 30 bp for ten years, the stressed
        /// premium kept at 150 bp or less.</summary>
        public static readonly RegulationReference IlliquidityPremium = Section("LPS 114",
            "annuities valued with the illiquidity premium: the premium rises by 30 bp for ten years " +
            "(the stressed premium at most 150 bp), offsetting the credit spread stress");

        // ----- general insurance -----

        /// <summary>GPS 340: insurance liabilities are the central estimate plus the risk margin, less
        /// reinsurance; the claim and premium liabilities both, the reinsurance recoverable
        /// on the claims.</summary>
        public static readonly RegulationReference RiskMargin = Section("GPS 340",
            "insurance liabilities = central estimate + risk margin, net of reinsurance");

        /// <summary>GPS 116: the insurance concentration risk charge is the largest of
        /// the natural perils vertical and horizontal requirements, the other accumulations
        /// vertical requirement and the LMI concentration risk charge.</summary>
        public static readonly RegulationReference InsuranceConcentration = Section("GPS 116",
            "insurance concentration risk charge: the largest of the natural perils vertical and " +
            "horizontal requirements, the other accumulations vertical requirement and the LMI " +
            "concentration risk charge");

        public static readonly RegulationReference NaturalPerilVertical = Section("GPS 116",
            "natural perils vertical requirement: the net loss of a single 1-in-200-year event (PML " +
            "less recoveries, at least the whole-of-portfolio net loss), less inwards reinstatement " +
            "premiums, plus the cost of reinstating cover");

        public static readonly RegulationReference NaturalPerilHorizontal = Section("GPS 116",
            "natural perils horizontal requirement: three 1-in-10-year or four 1-in-6-year events net " +
            "of recoveries, plus reinstatement cost, less the premiums liability allowance");

        public static readonly RegulationReference OtherAccumulations = Section("GPS 116",
            "other accumulations vertical requirement: the net loss of a single 1-in-200-year event " +
            "other than a natural peril, plus reinstatement cost");

        /// <summary>Attachment A to GPS 116: the PML of the three-year downturn less allowable
        /// reinsurance (at most 60%) and the premiums liability allowance, at least 10% of the
        /// PML.</summary>
        public static readonly RegulationReference LmiConcentration = Section("GPS 116 Attachment A",
            "LMI concentration risk charge: PML of the three-year downturn less allowable reinsurance " +
            "(at most 60% of the PML) and the premiums liability, at least 10% of the PML");

        /// <summary>The citations attached to the GPS / LPS summary figures.</summary>
        public static Citations General { get; } = new(false);

        /// <summary>
        /// The life and general sets are built once and shared. They differ only where the GPS and
        /// LPS provisions differ.
        /// </summary>
        public static Citations Life { get; } = new(true);

        /// <summary>
        /// A true flag returns the LPS set and a false flag the GPS set. There is no third case.
        /// </summary>
        public static Citations For(bool life) => life ? Life : General;

        /// <summary>One citation set for a GPS/LPS calculation; the GPS and LPS figures are built
        /// from the same provisions.</summary>
        public sealed class Citations
        {
            /// <summary>
            /// The constructor is internal, so General and Life are the only instances callers
            /// receive.
            /// </summary>
            internal Citations(bool life)
            {
                // The shared provisions take their number from this prefix. For example,
                // "{standard} 114" reads "LPS 114" for life and "GPS 114" for general.
                var standard = life ? "LPS" : "GPS";
                // Callers can tell which side a set cites without comparing its citations.
                IsLife = life;
                // The life PCA is set per statutory fund and the shareholders' fund, with the
                // combined stress and the A$10 million company floor. The general PCA includes
                // insurance concentration risk and has the A$5 million and A$2 million floors.
                Pca = life
                    ? Section("LPS 110", "PCA of each statutory fund and the shareholders' fund = insurance risk + asset risk + asset concentration risk + operational risk charges − aggregation benefit + combined stress scenario adjustment; company PCA at least A$10 million")
                    : Section("GPS 110", "PCA = insurance risk + insurance concentration risk + asset risk + asset concentration risk + operational risk charges − aggregation benefit, at least A$5 million (A$2 million for Category D or E insurers)");
                // The requirement is the PCA plus the supervisory adjustment on both sides, so
                // only the standard number changes.
                Pcr = Section($"{standard} 110", "prescribed capital requirement = PCA + the supervisory adjustment determined by APRA");
                Aggregation = life
                    ? Section("LPS 110", "aggregation benefit = A + I − √(A² + I² + 2ρAI), fund by fund: A the asset risk charge, I the insurance risk charge, ρ = 20%")
                    : Section("GPS 110", "aggregation benefit = A + I − √(A² + I² + 2ρAI): A the asset risk charge, I the insurance and insurance concentration risk charges, ρ = 20% (50% for lenders mortgage insurers)");
                // The capital base wording is the same on both sides. Only the standard number
                // follows the flag.
                CapitalBase = Section($"{standard} 112", "capital base = Common Equity Tier 1 + Additional Tier 1 + Tier 2; CET1 = net assets less the regulatory adjustments (goodwill and intangibles, net deferred tax assets, defined benefit surplus and the other deductions)");
                // Tests (d) to (f) repeat the first three with 120% of the net assets in place of
                // CET1. As a worked number, net assets of 100 stand in as 120.
                CapitalTests = Section($"{standard} 112 para 12", "CET1 above 60% and Tier 1 above 80% of the PCA and the capital base above the PCR; tests (d)–(f) repeat them with 120% of the net assets in place of CET1");
                // The seven stresses are aggregated before the tax benefit is taken off. The
                // square root runs over the worst combination of the two-way stresses.
                AssetRisk = Section($"{standard} 114", "asset risk charge: the fall in the capital base under seven instantaneous stresses, aggregated as default + √(ΣΣ max(0, ρ·A·A·s·s)) for the worst combination of the two-way stresses, less the tax benefit");
                // The move is max(3%, r) × 25% up or × 20% down, capped at 200 bp. For example, r
                // = 4% gives +100 bp or −80 bp.
                RealInterest = Section($"{standard} 114", "real interest rate stress: nominal and real risk-free rates up by max(3%, r) × 25% or down by max(3%, r) × 20%, at most 200 bp");
                // Inflation-indexed items are left unchanged, so the stress moves only the
                // expected inflation and the nominal rates.
                Inflation = Section($"{standard} 114", "expected inflation stress: expected inflation and nominal rates +125 bp, or −50 bp to −100 bp with the nominal rate; inflation-indexed items unchanged");
                // Losses are summed currency by currency with no offset. For example, a gain of 5
                // in one currency does not reduce a loss of 8 in another.
                Currency = Section($"{standard} 114", "currency stress: the AUD rises 25% (foreign items −20%) or falls 25% (foreign items +33.3%); losses summed currency by currency, no offset between currencies");
                // The equity loss is 1 − d ÷ (d + Δ). For example, d = 2.5% with a listed Δ of
                // 2.5% gives a 50% fall in value.
                Equity = Section($"{standard} 114", "equity stress: the dividend yield d rises by 2.5% (listed) or 3% (unlisted and other): value falls by 1 − d ÷ (d + Δ)");
                // With r = 2.75% the fall is 1 − 2.75 ÷ 5.5, which is a 50% fall in value.
                Property = Section($"{standard} 114", "property and infrastructure stress: the rental or earnings yield r rises by 2.75%: value falls by 1 − r ÷ (r + 2.75%)");
                // Only the life text gets the illiquidity premium offset clause. The general
                // citation ends after the default factor.
                CreditSpread = Section($"{standard} 114 Table 1", "credit spread stress: loss = value × (1 − (1 − D·s + ½C·s²) × (1 − df)) with the spread s and default factor df of the grade and type" + (life ? "; less the illiquidity premium offset, at least the default factors" : string.Empty));
                // Life uses Table 3 alone. General adds the Table 3 factor for reinsurers not
                // authorised by APRA and a 4% charge on unclosed business.
                Default = life
                    ? Section("LPS 114 Table 3", "default stress: exposure × the factor of the counterparty grade; unpaid premiums 4% (under 6 months) or 8%; loans to directors, employees and related parties 100%")
                    : Section("GPS 114 Tables 2 and 3", "default stress: exposure × the factor of the counterparty grade (Table 3 for reinsurers not authorised by APRA); unpaid premiums 4% (under 6 months) or 8%; unclosed business 4%; related-party loans 100%");
                // The tax benefit is the smaller of the rate times the charge and the deferred tax
                // liabilities left after netting. For example, 30% × 50 = 15, capped at 10 of DTL,
                // gives 10.
                TaxBenefit = Section($"{standard} 114", "tax benefit = min(tax rate × aggregated risk charge component, deferred tax liabilities left after netting)");
                // Life insurance risk is a stress-based charge per fund. General insurance risk is
                // liabilities times a capital factor by risk category.
                InsuranceRisk = life
                    ? Section("LPS 115", "insurance risk charge of a fund: the future and random mortality and morbidity, event and longevity stresses combined with the correlation matrix, plus lapse (the worse direction) and servicing expense (+10%)")
                    : Section("GPS 115 Attachment A", "insurance risk charge = (net central estimate + risk margin, + MNWP for the premiums liability) × the capital factor of the risk category and business (Table 1 direct, Table 2 inwards reinsurance)");
                // The life limit is a share of the fund's assets or capital base, or A$22 million.
                // The general limit is a share of the capital base, or an A$ floor by limit class
                // and grade.
                AssetConcentration = life
                    ? Section("LPS 117 Attachment A", "asset concentration risk charge: a fund's exposure to a counterparty above its limit (a share of the fund's assets or capital base, or A$22 million, by limit class)")
                    : Section("GPS 117 Attachment A", "asset concentration risk charge: the exposure to a counterparty above its limit (a share of the capital base, or an A$ floor, by limit class and grade)");
                // The life charge uses α and β per statutory fund, with none for the shareholders'
                // fund. The general charge is 3% for direct business or 2% for inwards
                // reinsurance, plus the growth term above 20% of GP0.
                Operational = life
                    ? Section("LPS 118", "operational risk charge of a statutory fund: α × (max(GP1, NL) + growth) for risk business, β × (NL + max(0, GP1 − 20% GL0) + max(0, C1 − 20% GL0)) for investment-linked and other business; none for the shareholders' fund")
                    : Section("GPS 118", "operational risk charge = 3% (direct) or 2% (inwards reinsurance) × (max(GP1, NL) + max(0, |GP1 − GP0| − 20% × GP0))");
            }

            /// <summary>
            /// This is set from the constructor flag, so it always agrees with the standard prefix
            /// used in the citations.
            /// </summary>
            public bool IsLife { get; }

            public RegulationReference Pca { get; }

            public RegulationReference Pcr { get; }

            public RegulationReference Aggregation { get; }

            public RegulationReference CapitalBase { get; }

            public RegulationReference CapitalTests { get; }

            public RegulationReference AssetRisk { get; }

            public RegulationReference RealInterest { get; }

            public RegulationReference Inflation { get; }

            public RegulationReference Currency { get; }

            public RegulationReference Equity { get; }

            public RegulationReference Property { get; }

            public RegulationReference CreditSpread { get; }

            public RegulationReference Default { get; }

            public RegulationReference TaxBenefit { get; }

            public RegulationReference InsuranceRisk { get; }

            public RegulationReference AssetConcentration { get; }

            public RegulationReference Operational { get; }
        }
    }

    /// <summary>The Bermuda BSCR citations.</summary>
    public static class Bscr
    {
        /// <summary>The fixed income rule sets broken down by asset category and BSCR rating
        /// (C_fi, market risk).</summary>
        public static readonly RegulationReference FixedIncome = new("BSCR",
            $"{BmaRules} — fixed income investment risk (C_fi)",
            "asset value × prescribed capital factor by asset category and BSCR rating");

        /// <summary>The cash factor reduced by diversification across several institutions.</summary>
        public static readonly RegulationReference CashDiversification = new("BSCR",
            $"{BmaHandbook} — fixed income investment risk (C_fi), cash and deposits",
            "cash factor reduced when cash is spread across several institutions (at most 40%)");

        /// <summary>Credit derivatives under the prescribed spread widening and narrowing (C_fi).</summary>
        public static readonly RegulationReference CreditDerivatives = new("BSCR",
            $"{BmaHandbook} — fixed income investment risk (C_fi), credit derivatives",
            "loss under the prescribed credit spread widening and narrowing; the larger loss applies");

        /// <summary>The equity rule set: value × prescribed equity factor and the type 1 to 4
        /// combination with the equity correlation matrix (C_eq, market risk).</summary>
        public static readonly RegulationReference Equity = new("BSCR",
            $"{BmaRules} — equity investment risk (C_eq)",
            "value × prescribed equity factor; type 1 to 4 charges combined with the equity correlation matrix");

        /// <summary>The interest rate and liquidity rule set: the larger of the losses under the
        /// prescribed upward and downward interest rate curves (C_int, market risk).</summary>
        public static readonly RegulationReference Interest = new("BSCR",
            $"{BmaRules} — interest rate and liquidity risk (C_int)",
            "larger of the losses under the prescribed upward and downward interest rate curves");

        /// <summary>The currency rule set (C_currency): the prescribed shock to each foreign
        /// currency and the net shortfall measured per currency.</summary>
        public static readonly RegulationReference Currency = new("BSCR",
            $"{BmaRules} — currency risk (C_currency)",
            "prescribed shock to each foreign currency; the net shortfall is measured per currency");

        /// <summary>The capital allocated to each currency.</summary>
        public static readonly RegulationReference CurrencyAllocation = new("BSCR",
            "YE2025 Long-Term Handbook C28.i–ii and D20.3–D20.4; Class E Schedule XXA",
            "capital allocated to each currency: liabilities × (ECR ÷ total EBS liabilities)");

        /// <summary>The concentration rule set: the ten largest counterparty exposures and their
        /// prescribed capital factors (C_conc).</summary>
        public static readonly RegulationReference Concentration = new("BSCR",
            $"{BmaRules} — concentration risk (C_conc)",
            "the ten largest counterparty exposures × their prescribed capital factors");

        /// <summary>The market risk covariance across the five component charges.</summary>
        public static readonly RegulationReference MarketRisk = new("BSCR",
            $"{BmaHandbook} — market risk correlation matrix",
            "fixed income, equity, interest rate, currency and concentration charges combined");

        /// <summary>Class E long-term insurance calculation.</summary>
        public static readonly RegulationReference LongTermInsurance = new("BSCR",
            "YE2025 Class E: D23–D31, long-term insurance risk and correlation matrix",
            "long-term insurance risk modules combined with the prescribed correlation matrix");

        /// <summary>Full insurance risk is the weighted mix of the 2019 and 2024 bases while the
        /// Long-Term Handbook transition lasts.</summary>
        public static readonly RegulationReference LongTermTransition = new("BSCR",
            "YE2025 Class E: D23–D31, long-term insurance risk transition",
            "weighted blend of the 2019 and 2024 long-term bases during the transition period");

        /// <summary>The P&C rule set: the premium, reserve and catastrophe charges and their
        /// correlation (C_premium, C_reserve, C_cat).</summary>
        public static readonly RegulationReference PropertyCasualty = new("BSCR",
            $"{BmaRules} — premium, reserve and catastrophe risk",
            "premium, reserve and catastrophe charges combined with the prescribed correlation matrix");

        /// <summary>The enhanced capital requirement and its coverage ratio.</summary>
        public static readonly RegulationReference Coverage = new("BSCR",
            $"{BmaRules} — enhanced capital requirement (ECR)",
            "coverage = eligible capital ÷ capital requirement");

        /// <summary>The counterparty credit risk rule set (C_credit).</summary>
        public static readonly RegulationReference Credit = new("BSCR",
            $"{BmaRules} — credit risk (C_credit)",
            "counterparty exposure less collateral × factor by the counterparty's BSCR rating");

        /// <summary>The operational risk rule set (C_op).</summary>
        public static readonly RegulationReference Operational = new("BSCR",
            $"{BmaRules} — operational risk (C_op)",
            "percentage of the BSCR set by the operational risk management assessment");

        /// <summary>The BSCR covariance across the market, credit, insurance, operational and
        /// adjustment components.</summary>
        public static readonly RegulationReference Covariance = new("BSCR",
            $"{BmaHandbook} — BSCR covariance",
            "square root of the correlated sum of the component charges, plus operational risk and adjustments");

        /// <summary>The minimum solvency margin.</summary>
        public static readonly RegulationReference MinimumMargin = new("BSCR",
            $"{BmaRules} — minimum solvency margin (MSM)",
            "larger of the floor, the asset-based amount and a share of the ECR");

        /// <summary>The enhanced capital requirement.</summary>
        public static readonly RegulationReference Ecr = new("BSCR",
            $"{BmaRules} — enhanced capital requirement (ECR)",
            "larger of the BSCR and the minimum solvency margin");

        /// <summary>The target capital level.</summary>
        public static readonly RegulationReference TargetCapital = new("BSCR",
            $"{BmaHandbook} — target capital level (TCL)",
            "120% of the ECR");

        /// <summary>The economic balance sheet risk margin (cost of capital on the projected ECR).</summary>
        public static readonly RegulationReference RiskMargin = new("BSCR",
            $"{BmaRules} — economic balance sheet, risk margin",
            "cost of capital on the projected capital requirement, discounted at the risk-free rate");

        /// <summary>The economic balance sheet of the Bermuda regulatory standard: the assets
        /// marked at fair value, the best estimate of the liabilities and the risk margin above
        /// it. The residual is the company's available capital, with the risk margin deducted
        /// from it.</summary>
        public static readonly RegulationReference EconomicBalanceSheet = new("BSCR",
            $"{BmaRules} — economic balance sheet",
            "available capital = assets − (best estimate + risk margin + other liabilities)");

        /// <summary>The tiered eligible capital structure and coverage.</summary>
        public static readonly RegulationReference Tiering = new("BSCR",
            $"{BmaRules} — eligible capital tiers",
            "Tier 1 at least, and Tier 2 and Tier 3 at most, set shares of the ECR");
    }

    /// <summary>The Bermuda scenario-based (stochastic) solvency standard: the economic balance
    /// sheet under an explicit set of future scenarios rather than the prescribed formulaic one.</summary>
    public static class Sba
    {
        /// <summary>The required assets the scenario model sets against the liabilities.</summary>
        public static readonly RegulationReference RequiredAssets = new("SBA",
            $"{BmaRules} — economic balance sheet, scenario-based approach",
            "required assets: the smallest opening assets that meet every liability cashflow in the scenario");

        /// <summary>
        /// Every pool is held at its worst case over the base scenario and the prescribed interest
        /// rate scenarios. The binding scenario can therefore differ from pool to pool.
        /// </summary>
        public static readonly RegulationReference BindingScenario = new("SBA",
            $"{BmaRules} — economic balance sheet, scenario-based approach",
            "each pool holds the largest required assets over the base and prescribed interest rate scenarios");

        /// <summary>
        /// Default and downgrade costs reduce the asset cashflows before the required assets are
        /// found.
        /// </summary>
        public static readonly RegulationReference CreditCosts = new("SBA",
            $"{BmaRules} — scenario-based approach, default and downgrade costs",
            "asset cashflows reduced by the prescribed default and downgrade costs");

        /// <summary>
        /// Sales happen only when cash is needed, at scenario prices and net of sale costs.
        /// </summary>
        public static readonly RegulationReference AssetSales = new("SBA",
            $"{BmaRules} — scenario-based approach, asset sales and reinvestment",
            "assets sold at scenario prices, net of sale costs, when cash is needed");
    }

    /// <summary>The Canadian LICAT rule set (2025).</summary>
    public static class Licat
    {
        /// <summary>
        /// This is the one LICAT overrides key. Every LICAT reference, sections and factors alike,
        /// carries it.
        /// </summary>
        private const string Key = "LICAT";
        /// <summary>
        /// Every section citation is prefixed with this guideline name. For example, Section("1.1")
        /// cites "LICAT 2025, 1.1".
        /// </summary>
        private const string Guide = "LICAT 2025";

        /// <summary>
        /// The section text is appended after a comma, so callers pass only the section number.
        /// </summary>
        public static RegulationReference Section(string section, string title) =>
            new(Key, $"{Guide}, {section}", title);

        /// <summary>A factor's citation, prefixed with the guideline unless it already names it.</summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key,
                factor.Citation.StartsWith(Key, StringComparison.OrdinalIgnoreCase)
                    ? factor.Citation : $"{Guide}, {factor.Citation}",
                title);

        // ----- ratios, capital, adjustments -----

        /// <summary>Section 1.1: both ratios carry their own Base Solvency Buffer.</summary>
        public static readonly RegulationReference TotalRatio = Section("1.1",
            "Total Ratio = (Available Capital + Surplus Allowance + Eligible Deposits) ÷ Base Solvency Buffer");

        /// <summary>
        /// Tier 1 counts in full, while the Surplus Allowance and Eligible Deposits count at 70%.
        /// For example, Tier 1 of 80, an allowance of 10 and deposits of 10 give a numerator of 94.
        /// </summary>
        public static readonly RegulationReference CoreRatio = Section("1.1",
            "Core Ratio = (Tier 1 capital + 70% of the Surplus Allowance + 70% of Eligible Deposits) ÷ Base Solvency Buffer");

        /// <summary>Section 1.1.3: the Surplus Allowance is the net risk adjustment of insurance contracts.</summary>
        public static readonly RegulationReference SurplusAllowance = Section("1.1.3",
            "Surplus Allowance: the net risk adjustment of insurance contracts");

        /// <summary>Section 1.1.4: Eligible Deposits are collateral and letters of credit from
        /// unregistered reinsurers and claims fluctuation reserves.</summary>
        public static readonly RegulationReference EligibleDeposits = Section("1.1.4",
            "Eligible Deposits: collateral and letters of credit from unregistered reinsurers, claims fluctuation reserves");

        /// <summary>
        /// The factor of 1.0 applies to the net sum of the aggregate requirement, less credits,
        /// plus segregated fund guarantee risk and operational risk.
        /// </summary>
        public static readonly RegulationReference BaseSolvencyBuffer = Section("1.1.5 and 11.3",
            "Base Solvency Buffer = 1.0 × (aggregate requirement − credits + segregated fund guarantee risk + operational risk)");

        /// <summary>
        /// The targets sit above the minimums: 100% against 90% for the Total Ratio, and 70%
        /// against 55% for the Core Ratio.
        /// </summary>
        public static readonly RegulationReference Targets = Section("1.2",
            "supervisory targets: Total Ratio 100%, Core Ratio 70%; minimums 90% and 55%");

        /// <summary>
        /// The CSM counts in Tier 1 alongside common equity and adjusted retained earnings.
        /// </summary>
        public static readonly RegulationReference Tier1 = Section("2.1",
            "Tier 1 capital: common equity and adjusted retained earnings, including the CSM");

        /// <summary>
        /// These deductions come off before the Tier 1 limits are applied.
        /// </summary>
        public static readonly RegulationReference Deductions = Section("2.1.2",
            "deductions from Tier 1: goodwill, intangibles, DTA, pension assets, CSV deficiencies and others");

        /// <summary>
        /// This is a two-part treatment. Temporary-difference DTA above 10% of Net Tier 1 is
        /// deducted, and the rest carries a 25% charge. For example, Net Tier 1 of 100 and DTA of
        /// 15 give a deduction of 5 and a charge of 2.5.
        /// </summary>
        public static readonly RegulationReference DeferredTax = Section("2.1.2.5",
            "temporary-difference DTA above 10% of Net Tier 1 deducted; the rest charged 25%");

        /// <summary>
        /// The Tier 2 cap is measured against Net Tier 1, not against the requirement.
        /// </summary>
        public static readonly RegulationReference Tier2 = Section("2.2",
            "Tier 2 capital, limited to 100% of Net Tier 1");

        /// <summary>
        /// The 25% cap applies to non-common Tier 1 as a share of Net Tier 1.
        /// </summary>
        public static readonly RegulationReference CapitalLimits = Section("2.3",
            "non-common Tier 1 capital limited to 25% of Net Tier 1");

        // ----- asset risk and the market factors -----

        public static readonly RegulationReference CreditRisk = Section("3.1",
            "credit risk: balance sheet value × credit factor by rating and term");

        /// <summary>
        /// Factors are given at terms of 1, 2, 3, 4, 5 and 10 years and interpolated between them.
        /// For example, a 7-year bond falls between the 5-year and 10-year factors.
        /// </summary>
        public static readonly RegulationReference BondFactors = Section("3.1.2",
            "bond and loan factors by rating and residual term (1, 2, 3, 4, 5 and 10 years), interpolated");

        /// <summary>
        /// Insured mortgages carry no charge. The factors rise from 2% for qualifying residential
        /// to 10% for construction.
        /// </summary>
        public static readonly RegulationReference Mortgages = Section("3.1.6",
            "mortgage factors: insured 0%, qualifying residential 2%, commercial 6%, construction 10%");

        /// <summary>
        /// A BB securitisation is charged at three times the bond BB factor. A resecuritisation
        /// doubles the charge.
        /// </summary>
        public static readonly RegulationReference Securitisation = Section("3.4",
            "securitisation: bond factors to BBB, 3 × BB factor, unrated 60%; resecuritisation × 2");

        /// <summary>
        /// The credit factor applies to the reinsurance asset held.
        /// </summary>
        public static readonly RegulationReference Reinsurance = Section("3.1.7",
            "reinsurance held: credit factor on the reinsurance asset");

        /// <summary>
        /// The credit equivalent is replacement cost plus notional times add-on. Netting blends 40%
        /// gross with 60% times the net-to-gross ratio.
        /// </summary>
        public static readonly RegulationReference Derivatives = Section("4.2",
            "derivatives: credit equivalent = replacement cost + notional × add-on, netted 40/60 by the net-to-gross ratio");

        /// <summary>
        /// Eligible collateral reduces the exposure before the counterparty factor applies.
        /// </summary>
        public static readonly RegulationReference Financing = Section("3.5",
            "repo-style transactions: exposure after eligible collateral × counterparty factor");

        /// <summary>
        /// Canada and the US share one region, so their losses are not split.
        /// </summary>
        public static readonly RegulationReference InterestRate = Section("5.1",
            "interest rate risk: the largest loss of four prescribed scenarios, by region (Canada and the US share one)");

        /// <summary>
        /// All four scenarios grade to the ultimate rate at 70 years.
        /// </summary>
        public static readonly RegulationReference InterestScenarios = Section("5.1.2",
            "Down, Flattener, Up and Steepener scenarios: shocks graded to the ultimate rate at 70 years");

        /// <summary>
        /// The +5% for unlisted equity is added on top of the listed rate. For example, developed
        /// unlisted equity is 35% + 5% = 40%.
        /// </summary>
        public static readonly RegulationReference Equity = Section("5.2",
            "equity risk: 35% developed-market listed, 45% other, +5% unlisted, 30% infrastructure; preferred shares by rating");

        /// <summary>
        /// Real estate is one flat factor of 30% with no split by use.
        /// </summary>
        public static readonly RegulationReference RealEstate = Section("5.3",
            "real estate risk: 30% of the value");

        /// <summary>
        /// Without look-through, a fund takes the highest charge its mandate allows.
        /// </summary>
        public static readonly RegulationReference LookThrough = Section("5.4",
            "funds: look-through to the holdings, otherwise the highest charge the mandate allows");

        /// <summary>
        /// The charge is 30% of the larger net open position. For example, long 10 and short 6
        /// gives 3.
        /// </summary>
        public static readonly RegulationReference Currency = Section("5.6",
            "currency risk: 30% of the larger of the long and short net open positions");

        // ----- insurance risk and its aggregation -----

        public static readonly RegulationReference Insurance = Section("6.1",
            "insurance risk: shocks to the best estimate cash flows at the LICAT discount rate");

        /// <summary>
        /// The designation as life-supported or death-supported sets the direction of the mortality
        /// shocks.
        /// </summary>
        public static readonly RegulationReference Mortality = Section("6.2",
            "mortality risk: level, trend, volatility and catastrophe; life- or death-supported designation");

        /// <summary>
        /// There are two shocks, one to the level and one to the improvement trend.
        /// </summary>
        public static readonly RegulationReference Longevity = Section("6.3",
            "longevity risk: level and improvement-trend shocks");

        /// <summary>
        /// Morbidity covers incidence, termination, volatility and catastrophe.
        /// </summary>
        public static readonly RegulationReference Morbidity = Section("6.4",
            "morbidity risk: incidence, termination, volatility and catastrophe");

        /// <summary>
        /// Level and trend move ±30%. Lapse-sensitive or lapse-supported business sets the
        /// direction.
        /// </summary>
        public static readonly RegulationReference Lapse = Section("6.5",
            "lapse risk: level and trend ±30%, volatility and catastrophe; lapse sensitive or supported");

        /// <summary>
        /// Expenses rise by 20% in the first year and 10% after.
        /// </summary>
        public static readonly RegulationReference Expense = Section("6.6",
            "expense risk: +20% in the first year, +10% after");

        /// <summary>
        /// Property and casualty business inside LICAT borrows the MCT insurance risk margins.
        /// </summary>
        public static readonly RegulationReference PropertyCasualty = Section("6.7",
            "property and casualty business: MCT insurance risk margins");

        /// <summary>
        /// Segregated fund guarantee risk has its own chapter and enters the Base Solvency Buffer
        /// separately.
        /// </summary>
        public static readonly RegulationReference SegregatedFunds = Section("7",
            "segregated fund guarantee risk (simplified or standard approach)");

        /// <summary>
        /// The operational charge has four parts: volume factors, 5.75% of the requirement, 4.5% of
        /// SFG risk and 2.5% of ceded premiums.
        /// </summary>
        public static readonly RegulationReference OperationalRisk = Section("8",
            "operational risk: volume factors + 5.75% of the requirement + 4.5% of SFG risk + 2.5% of ceded premiums");

        /// <summary>
        /// The credit is limited by how far dividends can pass losses through.
        /// </summary>
        public static readonly RegulationReference ParticipatingCredit = Section("9.1",
            "participating business credit: pass-through capacity of dividends");

        public static readonly RegulationReference Aggregation = Section("11",
            "aggregation by region: A, I, D = √(A² + A·I + I²), then K from U, LT and D");

        /// <summary>
        /// The level-and-trend haircut comes before the correlation matrix is applied.
        /// </summary>
        public static readonly RegulationReference InsuranceCorrelation = Section("11.2.1",
            "insurance risk components combined with the correlation matrix, after the level-and-trend haircut");

        /// <summary>
        /// The diversification formula needs 2U − LT to be non-zero, and its max term is not
        /// allowed to fall below zero.
        /// </summary>
        public static readonly RegulationReference Diversification = Section("11.2.2",
            "diversification credit: requirement K = 0.8U + 0.1LT + max[(14U − 7LT − 62D)/60 + 2D²/(2U − LT), 0]");
    }

    /// <summary>The Canadian Minimum Capital Test rule set (MCT).</summary>
    public static class Mct
    {
        /// <summary>
        /// The MCT references are keyed "MCT" throughout, matching this constant.
        /// </summary>
        private const string Key = "MCT";
        /// <summary>
        /// The guideline name is also "MCT", so section citations read as "MCT 1.1".
        /// </summary>
        private const string Guide = "MCT";

        /// <summary>
        /// The prefix is a single space, unlike LICAT's "guide, section" form.
        /// </summary>
        public static RegulationReference Section(string section, string title) => new("MCT", $"MCT {section}", title);

        /// <summary>
        /// A factor citation that already starts with "MCT" in any case is kept as written.
        /// Otherwise "MCT " is prefixed, so the prefix is never doubled.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) => new("MCT",
            factor.Citation.StartsWith("MCT", StringComparison.OrdinalIgnoreCase) ? factor.Citation : $"MCT {factor.Citation}",
            title);

        /// <summary>
        /// The supervisory target is 150% and the minimum is 100%.
        /// </summary>
        public static readonly RegulationReference Ratio = Section("1.1",
            "MCT ratio = capital available ÷ minimum capital required; supervisory target 150%, minimum 100%");

        /// <summary>
        /// For example, capital required at target of 150 gives a minimum capital required of 100.
        /// </summary>
        public static readonly RegulationReference MinimumCapitalRequired = Section("1.1.2",
            "minimum capital required = capital required at target ÷ 1.5");

        /// <summary>
        /// Capital is summed across Categories A, B and C before the deductions come off.
        /// </summary>
        public static readonly RegulationReference CapitalAvailable = Section("2",
            "capital available: Category A, B and C capital less deductions");

        /// <summary>
        /// The limits are shares of capital available excluding AOCI. For example, on 100, B plus C
        /// may be at most 40 and C at most 7.
        /// </summary>
        public static readonly RegulationReference CapitalLimits = Section("2.2",
            "Category B and C together at most 40%, Category C at most 7% of capital available (excluding AOCI)");

        public static readonly RegulationReference Deductions = Section("2.3",
            "deductions: goodwill, intangibles, non-carryback DTA, non-qualifying investments, pension assets and others");

        /// <summary>
        /// DTA recoverable by carryback stays in capital and takes a 10% credit factor.
        /// </summary>
        public static readonly RegulationReference DeferredTax = Section("2.3.1.7",
            "DTA recoverable by carryback: not deducted, 10% credit factor");

        /// <summary>
        /// The 1.10 multiplier applies on top of the class factor. For example, a factor of 10% on
        /// claims of 100 gives 11.
        /// </summary>
        public static readonly RegulationReference IncurredClaims = Section("4.2.1",
            "margin for incurred claims: 1.10 × class factor × incurred claims liabilities");

        /// <summary>
        /// Unexpired coverage is floored at 30% of premiums. For example, unexpired coverage of 20
        /// against premiums of 100 uses 30.
        /// </summary>
        public static readonly RegulationReference UnexpiredCoverage = Section("4.2.2",
            "margin for unexpired coverage: class factor × the larger of unexpired coverage and 30% of premiums");

        /// <summary>
        /// The 20% margin applies, and any exposure above collateral is also deducted.
        /// </summary>
        public static readonly RegulationReference UnregisteredReinsurance = Section("4.3.3",
            "unregistered reinsurance: 20% margin and a deduction for exposure above collateral");

        /// <summary>
        /// PML = (E^1.5 + W^1.5)^(1/1.5). For example, E = W = 100 gives about 159.
        /// </summary>
        public static readonly RegulationReference Earthquake = Section("4.5.1",
            "earthquake reserve: 1.25 × (PML above resources + excess EPR), PML = (E^1.5 + W^1.5)^(1/1.5)");

        /// <summary>
        /// The nuclear reserve is added to the insurance risk margin, not to market risk.
        /// </summary>
        public static readonly RegulationReference Nuclear = Section("4.5.2",
            "nuclear reserve added to the insurance risk margin");

        /// <summary>
        /// Only the larger of the rise and the fall counts.
        /// </summary>
        public static readonly RegulationReference InterestRate = Section("5.1",
            "interest rate risk: the larger loss when rates rise or fall by the shock");

        /// <summary>
        /// The charge is 10% of the larger net open position.
        /// </summary>
        public static readonly RegulationReference ForeignExchange = Section("5.2",
            "foreign exchange risk: 10% of the larger net open position");

        /// <summary>
        /// Delta-equivalent positions are charged at 30% like the holdings.
        /// </summary>
        public static readonly RegulationReference Equity = Section("5.3",
            "equity risk: 30% of equity holdings and delta-equivalent positions");

        /// <summary>
        /// Owner-occupied real estate is charged 10% and investment property 20%.
        /// </summary>
        public static readonly RegulationReference RealEstate = Section("5.4",
            "real estate risk: 10% owner-occupied, 20% investment property");

        /// <summary>
        /// Any market exposure not otherwise classified takes 10%.
        /// </summary>
        public static readonly RegulationReference OtherMarket = Section("5.5",
            "other market risk exposures: 10%");

        /// <summary>
        /// Factors are set by rating and term bucket.
        /// </summary>
        public static readonly RegulationReference CreditRisk = Section("6.1",
            "credit risk: balance sheet value × factor by rating and term bucket");

        /// <summary>
        /// Off-balance-sheet items are converted to a credit equivalent first.
        /// </summary>
        public static readonly RegulationReference Derivatives = Section("6.2",
            "off-balance-sheet exposures: credit equivalent amount × counterparty factor");

        /// <summary>
        /// Registered reinsurance takes 2.5% of the reinsurance assets. This is cited in two
        /// sections.
        /// </summary>
        public static readonly RegulationReference Reinsurance = Section("4.3.2.2 and 6.1",
            "registered reinsurance: 2.5% of reinsurance assets");

        /// <summary>
        /// The operational charge has a cap. For example, on capital required of 100 it is at most
        /// 30.
        /// </summary>
        public static readonly RegulationReference OperationalRisk = Section("7",
            "operational risk: 8.5% of capital required + premium factors, capped at 30% of capital required");

        /// <summary>
        /// Diversification uses a single correlation of 0.5 between insurance risk and market plus
        /// credit risk.
        /// </summary>
        public static readonly RegulationReference Diversification = Section("8",
            "diversification credit between insurance risk and market plus credit risk (correlation 0.5)");
    }

    /// <summary>The Chinese C-ROSS II rule set and its 2023 amendments.</summary>
    public static class Cross
    {
        /// <summary>
        /// This is the one C-ROSS overrides key. It differs from the printed guide name.
        /// </summary>
        private const string Key = "CROSS";
        /// <summary>
        /// Section citations read as "C-ROSS II Rule 1".
        /// </summary>
        private const string Guide = "C-ROSS II";

        /// <summary>
        /// The guide and section are joined with a space.
        /// </summary>
        public static RegulationReference Section(string section, string title) => new(Key, $"{Guide} {section}", title);

        /// <summary>
        /// C-ROSS factor citations are used exactly as the factor gives them, with no guide prefix
        /// added.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) => new(Key,
            factor.Citation, title);

        /// <summary>The compliance ratios and the integrated rating.</summary>
        public static readonly RegulationReference Ratios = new(Key,
            "保险公司偿付能力管理规定 Arts. 8 and 23",
            "core solvency ratio ≥ 50%, comprehensive solvency ratio ≥ 100% and integrated risk rating " +
            "B or better; watch list below 60% / 120%");

        /// <summary>
        /// Actual capital splits into four tiers: core tier 1 and 2, and supplementary tier 1 and
        /// 2.
        /// </summary>
        public static readonly RegulationReference ActualCapital = Section("Rule 1",
            "actual capital = admitted assets − admitted liabilities, in core tier 1 and 2 and supplementary tier 1 and 2");

        /// <summary>
        /// Capital above these limits is reclassified as a capital liability, not dropped.
        /// </summary>
        public static readonly RegulationReference CapitalLimits = Section("Rule 1 Art. 41",
            "supplementary capital ≤ 100%, core tier 2 ≤ 30%, supplementary tier 2 ≤ 25% of core capital; the excess is a capital liability");

        /// <summary>
        /// Future policy profits can make up at most 40% of core capital within core capital.
        /// </summary>
        public static readonly RegulationReference FuturePolicyProfits = Section("Rule 1 Arts. 35–37; 金规〔2023〕5号 item 三",
            "future policy profits by remaining term; at most 40% of core capital in core capital");

        /// <summary>
        /// The risk margin scales minimum capital by the ratio of the 85% quantile to the 99.5%
        /// quantile.
        /// </summary>
        public static readonly RegulationReference RiskMargin = Section("Rule 3 Art. 21",
            "risk margin = minimum capital × F⁻¹(85%) ÷ F⁻¹(99.5%)");

        /// <summary>
        /// Minimum capital has three addends: quantifiable risk, control risk and additional
        /// capital.
        /// </summary>
        public static readonly RegulationReference MinimumCapital = Section("Rule 2 Art. 5",
            "minimum capital = quantifiable risk + control risk + additional capital");

        /// <summary>
        /// The loss-absorbing effect is taken off after the square root. The matrix follows the
        /// company type.
        /// </summary>
        public static readonly RegulationReference Aggregation = Section("Rule 2 Arts. 15–18",
            "quantifiable risk = √(MCᵀ ρ MC) − loss-absorbing effect, with the matrix of the company type");

        /// <summary>
        /// β rises with the ratio of cap to MC_PU but never exceeds 0.5. For example, a ratio of 1
        /// gives β = 0.24.
        /// </summary>
        public static readonly RegulationReference LossAbsorption = Section("Rule 2 Art. 19",
            "loss-absorbing effect = min(MC_PU × β, cap), β = min(0.5, 0.22 × cap ÷ MC_PU + 0.02)");

        /// <summary>
        /// The size factor is a reduction of −0.05 or −0.10 on quantifiable risk, chosen by total
        /// assets.
        /// </summary>
        public static readonly RegulationReference SizeFactor = new(Key,
            "金规〔2023〕5号 items 一 and 二",
            "size factor −0.05 or −0.10 of quantifiable risk by total assets");

        /// <summary>
        /// For example, a SARMRA score S equal to M gives Q = 0, and S = 0 gives Q = 0.4.
        /// </summary>
        public static readonly RegulationReference ControlRisk = Section("Rule 12",
            "control risk = Q × quantifiable risk, Q = 0.4 × (1 − S ÷ M) from the SARMRA score");

        /// <summary>
        /// Additional capital covers counter-cyclical, systemic importance and other add-ons.
        /// </summary>
        public static readonly RegulationReference AdditionalCapital = Section("Rule 2 Art. 21",
            "additional capital: counter-cyclical, systemic importance and other");

        // ----- quantifiable risk -----

        public static readonly RegulationReference NonLife = Section("Rule 4",
            "premium and reserve risk: net premiums and claims reserves × line factors, aggregated across lines");

        /// <summary>
        /// Catastrophe risk joins premium and reserve risk at a correlation of 0.25.
        /// </summary>
        public static readonly RegulationReference Catastrophe = Section("Rule 4 Arts. 39–40",
            "catastrophe risk, combined with premium and reserve risk at 0.25");

        /// <summary>
        /// Proportional reinsurance reuses the Rule 4 factors.
        /// </summary>
        public static readonly RegulationReference Reinsurers = Section("Rule 6",
            "reinsurers: proportional business at the Rule 4 factors, non-proportional property, liability and special risks");

        /// <summary>
        /// Adverse minus base is floored at zero, so a gain under stress gives no credit.
        /// </summary>
        public static readonly RegulationReference Life = Section("Rule 5",
            "life insurance risk: PV of net cash flows under the adverse scenario − base scenario, not below zero");

        /// <summary>
        /// Duration factors apply to P&amp;C and reinsurers, and curve scenarios apply to life.
        /// </summary>
        public static readonly RegulationReference InterestRate = Section("Rule 8 Arts. 14, 18–20",
            "interest rate risk: duration factors (P&C and reinsurers) or adverse discount-curve scenarios (life)");

        /// <summary>
        /// K adjusts the base factor RF0 multiplicatively.
        /// </summary>
        public static readonly RegulationReference Equity = Section("Rule 8 Arts. 24–37; 金规〔2023〕5号; 金规〔2025〕24号",
            "equity price risk: exposure × RF0 × (1 + K)");

        /// <summary>
        /// For example, outside municipalities and provincial capitals the factor is 0.15 × 1.2 =
        /// 0.18.
        /// </summary>
        public static readonly RegulationReference RealEstate = Section("Rule 8 Arts. 39–43",
            "real estate price risk: 0.15 × (1 + k1), k1 = 0.2 outside municipalities and provincial capitals");

        /// <summary>
        /// Overseas assets reuse the domestic factors, with the emerging-market k1 added.
        /// </summary>
        public static readonly RegulationReference Overseas = Section("Rule 8 Arts. 46–50",
            "overseas assets: fixed income, equity and real estate factors with the emerging-market k1");

        /// <summary>
        /// The charge is on the absolute net position, so long and short positions are charged
        /// alike.
        /// </summary>
        public static readonly RegulationReference Currency = Section("Rule 8 Art. 57",
            "foreign exchange risk: |net position| × 5% (USD and pegged), 8% (EUR, GBP), 15% (other)");

        /// <summary>
        /// The 0.4 applies only to the part above the threshold.
        /// </summary>
        public static readonly RegulationReference Concentration = Section("Rule 8 Arts. 62–67",
            "concentration: k = 0.4 on the part of a counterparty above the threshold; 0.5 on real estate above 25%");

        /// <summary>
        /// The square root runs over six sub-risks.
        /// </summary>
        public static readonly RegulationReference MarketAggregation = Section("Rule 8 Art. 68",
            "market risk = √(MCᵀ ρ MC) over the six sub-risks");

        /// <summary>
        /// RF0 is set by duration and rating.
        /// </summary>
        public static readonly RegulationReference Spread = Section("Rule 9 Arts. 12–17",
            "spread risk: fair value × RF0(D, rating)");

        /// <summary>
        /// The factor follows the counterparty type.
        /// </summary>
        public static readonly RegulationReference Default = Section("Rule 9 Arts. 19–38",
            "counterparty default risk: exposure × RF0 of the counterparty type");

        /// <summary>
        /// Spread and default are correlated at 0.25. For example, 3 and 4 give √(9 + 16 + 6) ≈
        /// 5.57.
        /// </summary>
        public static readonly RegulationReference CreditAggregation = Section("Rule 9 Art. 43",
            "credit risk = √(spread² + default² + 2 × 0.25 × spread × default)");

        /// <summary>
        /// For example, n = 3 gives K_p = 0.2.
        /// </summary>
        public static readonly RegulationReference LookThrough = Section("Rule 7",
            "look-through of non-basic assets: K_p = (n − 1) × 0.1 for debt");
    }

    /// <summary>
    /// The valuation methodology every regime is built on: market-consistent balance sheet, shared
    /// by Solvency II and the other regimes, plus each regime's own named provision where it states
    /// one.
    /// </summary>
    /// <remarks>
    /// A Solvency II run (or one with no regulatory settings) cites Solvency II's own texts. Any
    /// other run cites, for each valuation point, the provision of the imposed regime that states
    /// one, the joined citations where several do, and the shared methodology where none does.
    /// </remarks>
    public static class Valuation
    {
        /// <summary>The shared reference every regime's balance sheet is taken from.</summary>
        public const string SharedValuation = "The application's shared market-consistent valuation";

        /// <summary>
        /// This stands in for market value in a non-Solvency II run where no chosen regime names
        /// one.
        /// </summary>
        private const string MarketValueStep = "assets at their market value";

        /// <summary>
        /// This stands in for the valuation hierarchy when no chosen regime states one.
        /// </summary>
        private const string HierarchyStep = "a quoted price where there is one, else a model of the cash flows calibrated to the market value";

        /// <summary>
        /// This stands in for the best estimate when no chosen regime states one.
        /// </summary>
        private const string BestEstimateStep = "probability-weighted cash flows discounted at the run's risk-free curve";

        /// <summary>
        /// No regime provision is looked up for the curves. A non-Solvency II run always cites this
        /// shared step.
        /// </summary>
        private const string RiskFreeStep = "the run's curves: the market swap curve for assets, the risk-free curve for liabilities";

        /// <summary>
        /// The volatility adjustment is always cited from the shared methodology outside Solvency
        /// II.
        /// </summary>
        private const string VolatilityStep = "the volatility adjustment chosen for the run's risk-free curve";

        /// <summary>
        /// The matching adjustment is always cited from the shared methodology outside Solvency II.
        /// </summary>
        private const string MatchingStep = "the matching adjustment of the run's risk-free curve for a matching adjustment portfolio";

        /// <summary>
        /// This stands in for look-through when no chosen regime states one.
        /// </summary>
        private const string LookThroughStep = "a fund split over its holdings by weight";

        /// <summary>
        /// This is the ESR notice name, kept on its own for text that cites the notice as a whole.
        /// </summary>
        private const string EsrNotice = "FSA Notice No. 74 of 2025";

        /// <summary>
        /// This is the K-ICS annex name, kept on its own for text that cites the annex as a whole.
        /// </summary>
        private const string KicsAnnex = "Detailed Enforcement Rules on Supervision of Insurance Business, Annex 22";

        /// <summary>Solvency II's own provisions — what the balance sheet is and is priced on.</summary>
        public static ValuationReferences SolvencyIi => SolvencyIiReferences.Value;

        /// <summary>
        /// The valuation set a run's balance sheet is read against: Solvency II's own texts for a
        /// Solvency II or no regulatory run, each imposed regime's own provision where it states one,
        /// and the shared methodology for a step no regime names.
        /// </summary>
        public static ValuationReferences For(RegulatoryCalculationSettings? settings)
        {
            // Null settings, or a run with Solvency II selected, return Solvency II's own texts.
            // Any other regimes chosen alongside Solvency II are then ignored.
            if (settings is null || settings.SolvencyII)
            {
                // This is the cached set, so every Solvency II run returns the same instance.
                return SolvencyIi;
            }

            // The order of the following checks sets the order of the joined citations when
            // several regimes state one point.
            var chosen = new List<RegimeProvisions>();
            // Each flag adds that regime's provisions. Unselected regimes never appear in the
            // citation.
            if (settings.InsuranceCapitalStandard) chosen.Add(IcsNamed);
            if (settings.JapanEsr) chosen.Add(EsrNamed);
            if (settings.KoreaKics) chosen.Add(KicsNamed);
            if (settings.TaiwanIcs) chosen.Add(TwIcsNamed);
            if (settings.BermudaSolvencyCapitalRequirement) chosen.Add(BermudaNamed);
            if (settings.CanadaLicat) chosen.Add(LicatNamed);
            if (settings.CanadaMct) chosen.Add(MctNamed);
            if (settings.ChinaCross) chosen.Add(CrossNamed);
            if (settings.AustraliaLagic) chosen.Add(LagicNamed);
            if (settings.HongKongRbc) chosen.Add(HongKongNamed);
            if (settings.SingaporeRbc) chosen.Add(SingaporeNamed);
            if (settings.SwissSst) chosen.Add(SstNamed);
            if (settings.SouthAfricaSam) chosen.Add(SamNamed);
            // With no flag set the list stays empty, and every point falls back to the shared
            // methodology.
            if (settings.SandPCapital) chosen.Add(SandPNamed);

            // Each point is picked on its own. One regime can therefore supply market value while
            // another supplies the best estimate.
            var marketValue = Pick(r => r.MarketValue, MarketValueStep, ref chosen);
            var hierarchy = Pick(r => r.Hierarchy, HierarchyStep, ref chosen);
            var bestEstimate = Pick(r => r.BestEstimate, BestEstimateStep, ref chosen);
            // The four picked points are the only ones a regime can override.
            var lookThrough = Pick(r => r.LookThrough, LookThroughStep, ref chosen);

            // The risk-free, volatility and matching references are built fresh with the shared
            // citation, whatever regimes were chosen.
            return new ValuationReferences(
                marketValue.Reference,
                hierarchy.Reference,
                bestEstimate.Reference,
                new RegulationReference("VAL", SharedValuation, RiskFreeStep),
                new RegulationReference("VAL", SharedValuation, VolatilityStep),
                new RegulationReference("VAL", SharedValuation, MatchingStep),
                lookThrough.Reference,
                marketValue.Short,
                bestEstimate.Short,
                lookThrough.Short,
                marketValue.Short);
        }

        /// <summary>
        /// The provision for one valuation point: the one imposed regime's own where a single regime
        /// states it, the citations of every stating regime joined where several do, and the shared
        /// methodology where none does.
        /// </summary>
        private static (RegulationReference Reference, string Short) Pick(Func<RegimeProvisions, Provision?> pick, string step, ref List<RegimeProvisions> regimes)
        {
            // Regimes that state nothing for this point are dropped. The survivors keep the order
            // of the chosen list.
            var imposed = regimes.Select(r => (r.Regime, Provision: pick(r))).Where(x => x.Provision is not null).ToList();
            // When no chosen regime names the point, the shared methodology is cited and the short
            // form is left empty.
            if (imposed.Count == 0)
            {
                return (new RegulationReference("VAL", SharedValuation, step), string.Empty);
            }

            // A single stating regime gives its own citation, title and short form unchanged.
            if (imposed.Count == 1)
            {
                return (new RegulationReference("VAL", imposed[0].Provision!.Citation, imposed[0].Provision!.Title), imposed[0].Provision!.Short);
            }

            // With several regimes the citations are joined with "; ", each tagged with its
            // regime, and the step text becomes the title. For example: "AVO (SR 961.011), Art. 24
            // (Swiss SST); FSI 2.1 5.7 (South Africa SAM)".
            var reference = new RegulationReference("VAL", string.Join("; ", imposed.Select(x => $"{x.Provision!.Citation} ({x.Regime})")), step);
            // A joined result has no single short form, so the Notes entry is left empty.
            return (reference, string.Empty);
        }

        /// <summary>One regime's own statement of one valuation point: the regulation it cites, the
        /// title that text is printed under, and the terse form the Notes sheet uses.</summary>
        private sealed record Provision(string Citation, string Title, string Short);

        /// <summary>One regime's statements of the four valuation points the model run composes;
        /// a null point is one the regime states nothing for, and the shared methodology stands in.</summary>
        private sealed record RegimeProvisions(string Regime, Provision? MarketValue, Provision? Hierarchy, Provision? BestEstimate, Provision? LookThrough);

        /// <summary>The ICS (IAIS ICS 2024): the MAV of assets and the current-estimate liabilities it
        /// names.</summary>
        private static readonly RegimeProvisions IcsNamed = new("ICS",
            new("IAIS ICS (2024), L1-13 to L1-15", "the market-adjusted valuation (MAV) of the assets", "ICS L1-13 to L1-15"),
            null,
            new("IAIS ICS (2024), L1-18", "current estimate: the probability-weighted present value of the future cash flows", "ICS L1-18"),
            null);

        /// <summary>The Japan ESR (FSA notice 74): the economic value measurement and the current
        /// estimate it names.</summary>
        private static readonly RegimeProvisions EsrNamed = new("Japan ESR",
            new("FSA Notice No. 74 of 2025, Art. 10", "revaluation on the economic value basis: financial instruments at fair value", "ESR Notice Art. 10"),
            null,
            new("FSA Notice No. 74 of 2025, Art. 12", "current estimate: the probability-weighted present value of the future cash flows", "ESR Notice Art. 12"),
            new("FSA Notice No. 74 of 2025, Art. 3", "look-through of investment funds", "ESR Notice Art. 3"));

        /// <summary>The Korea K-ICS (Detailed Enforcement Rules, Annex 22): the economic
        /// market-consistent valuation and the present value of the future cash flows.</summary>
        private static readonly RegimeProvisions KicsNamed = new("Korea K-ICS",
            new("Detailed Enforcement Rules on Supervision of Insurance Business, Annex 22 Ⅱ.2-3", "the valuation of the assets at their economic, market-consistent value", "K-ICS Annex 22 Ⅱ.2-3"),
            new("Detailed Enforcement Rules on Supervision of Insurance Business, Annex 22 Ⅱ.제1장.나 to 라", "fair value; the valuation hierarchy, market prices first", "K-ICS Annex 22 Ⅱ.제1장"),
            new("Detailed Enforcement Rules on Supervision of Insurance Business, Annex 22 Ⅱ.3-2.가", "current estimate: the weighted average of the present values of the future cash flows", "K-ICS Annex 22 Ⅱ.3-2.가"),
            null);

        /// <summary>The Taiwan TW-ICS (FSC TIS Methodology): the MAV adjustment and the current
        /// estimate read off the regulator's curve.</summary>
        private static readonly RegimeProvisions TwIcsNamed = new("Taiwan TW-ICS",
            new("FSC TIS Methodology ¶36 to ¶38", "the market-adjusted valuation (MAV) adjustments of the assets", "TIS Methodology ¶36 to ¶38"),
            null,
            new("FSC TIS Methodology ¶40", "current estimate: discounted on the yield curve of the currency and bucket", "TIS Methodology ¶40"),
            null);

        /// <summary>The Bermuda BSCR (Schedule XXVI): the economic balance sheet, the valuation
        /// hierarchy, the best estimate, and the look-through.</summary>
        private static readonly RegimeProvisions BermudaNamed = new("Bermuda BSCR",
            new($"{BmaRules}, Schedule XXVI, para 1", "economic balance sheet: assets and liabilities fair valued", "Schedule XXVI para 1"),
            new($"{BmaRules}, Schedule XXVI, para 3", "valuation hierarchy: quoted prices, quoted prices of similar items, mark-to-model", "Schedule XXVI para 3"),
            new($"{BmaRules}, Schedule XXVI, para 15", "best estimate: probability-weighted average of the future cash flows, discounted on the relevant risk-free term structure", "Schedule XXVI para 15"),
            new($"{BmaRules}, Schedule I, Table 1A, instruction (c)", "look-through of funds", "Schedule I Table 1A (c)"));

        /// <summary>The Canada LICAT (2025 guideline): the balance sheet restatement and the best
        /// estimate liabilities.</summary>
        private static readonly RegimeProvisions LicatNamed = new("Canada LICAT",
            new("LICAT 2025, 1.3", "amounts from the financial statements under Canadian GAAP, restated as the guideline specifies", "LICAT 1.3"),
            null,
            new("LICAT 2025, 1.4.4", "best estimate cash flows and assumptions", "LICAT 1.4.4"),
            null);

        /// <summary>The Canada MCT (2024 guideline): assets at economic value for interest rate
        /// risk and the policy liability margins.</summary>
        private static readonly RegimeProvisions MctNamed = new("Canada MCT",
            new("MCT 2024, 5.1.1.1", "assets measured at their economic value for interest rate risk", "MCT 5.1.1.1"),
            null,
            new("MCT 2024, 4.2.1 and 4.2.2", "best estimates without the risk adjustment for non-financial risk", "MCT 4.2.1 and 4.2.2"),
            null);

        /// <summary>The China C-ROSS II (Rule 1): the admitted asset values and the unexpired risk
        /// reserve.</summary>
        private static readonly RegimeProvisions CrossNamed = new("China C-ROSS",
            new("C-ROSS II Rule 1 Arts. 12–16", "admitted values of the assets", "C-ROSS Rule 1 Arts. 12–16"),
            null,
            new("C-ROSS II Rule 3 Art. 4", "unexpired risk reserve: best estimate plus risk margin", "C-ROSS Rule 3 Art. 4"),
            null);

        /// <summary>The Australia LAGIC (GPS 340 / LPS 112): the risk-free insurance liabilities,
        /// named in place of the run's per-regulation discounting.</summary>
        private static readonly RegimeProvisions LagicNamed = new("Australia LAGIC",
            null, null,
            new("GPS 340; LPS 112 Attachment F", "insurance liabilities as a central estimate discounted at risk-free rates; the risk-free best estimate liability", "GPS 340, LPS 112 Att. F"),
            null);

        /// <summary>The Hong Kong RBC (Cap. 41R): the regulatory balance sheet, the current estimate
        /// and the look-through.</summary>
        private static readonly RegimeProvisions HongKongNamed = new("Hong Kong RBC",
            new("Cap. 41R, r.34", "assets at market value", "Cap. 41R r.34"),
            null,
            new("Cap. 41R, r.16 and r.28", "current estimate: the probability-weighted present value of the cash flows, gross of reinsurance", "Cap. 41R r.16 and r.28"),
            new("Cap. 41R, r.38 and r.39", "look-through approach", "Cap. 41R r.38 and r.39"));

        /// <summary>The Singapore RBC 2 (MAS Notice 133): the best estimates of the policy
        /// liabilities.</summary>
        private static readonly RegimeProvisions SingaporeNamed = new("Singapore RBC 2",
            null, null,
            new("MAS Notice 133, 1.5; Insurance (Valuation and Capital) Regulations 2004, regulations 19(1) and 20", "best estimates of the policy liabilities", "MAS Notice 133 1.5"),
            null);

        /// <summary>The Swiss SST (AVO Art. 24 to 30): the market value at which an asset is
        /// reliable, a model value otherwise, and the risk-free best estimate.</summary>
        private static readonly RegimeProvisions SstNamed = new("Swiss SST",
            new("AVO (SR 961.011), Art. 24", "market-consistent value of assets: the market value where it is reliable, else a model value", "AVO Art. 24"),
            new("AVO (SR 961.011), Art. 24 to 26 and 28", "reliable market values, else valuation models", "AVO Art. 24 to 26, 28"),
            new("AVO (SR 961.011), Art. 30", "best estimate: the expected value of the future cash flows, discounted risk-free", "AVO Art. 30"),
            null);

        /// <summary>The South Africa SAM (FSI 2.1 and 2.2): the fair values and the best estimate
        /// in each financial soundness standard.</summary>
        private static readonly RegimeProvisions SamNamed = new("South Africa SAM",
            new("FSI 2.1 5.7", "financial assets at fair value", "FSI 2.1 5.7"),
            null,
            new("FSI 2.2 6.1 to 6.12", "best estimate: probability-weighted cash flows discounted with the risk-free curve, gross of reinsurance", "FSI 2.2 6.1 to 6.12"),
            null);

        /// <summary>The S&P capital model (the RBC criteria): the bonds a fund holds charged as the
        /// assets they are, or the whole fund at the equity charge where it is mainly equities.</summary>
        private static readonly RegimeProvisions SandPNamed = new("S&P capital model",
            null, null, null,
            new("S&P RBC criteria, the text after Table 14", "a fund primarily invested in bonds: each holding charged as the asset it is; primarily equities: the whole fund at the equity charge", "S&P criteria, after Table 14"));

        /// <summary>Solvency II's own valuation provisions.</summary>
        public static readonly RegulationReference MarketValue = new("VAL", $"{Directive}, Art 75", "assets valued at the amount they could be exchanged for between knowledgeable willing parties");

        /// <summary>
        /// This is the Delegated Regulation article, where the market value points cite the
        /// Directive.
        /// </summary>
        public static readonly RegulationReference Hierarchy = new("VAL", $"{DelegatedRegulation}, Art 10", "valuation hierarchy: quoted prices, then alternative valuation methods");

        /// <summary>
        /// This cites Art 77(2), not Art 77 as a whole.
        /// </summary>
        public static readonly RegulationReference BestEstimate = new("VAL", $"{Directive}, Art 77(2)", "best estimate: probability-weighted cashflows discounted at the risk-free rate");

        /// <summary>
        /// This citation is used only for Solvency II runs. Other runs cite the shared curve step.
        /// </summary>
        public static readonly RegulationReference RiskFreeRates = new("VAL", $"{Directive}, Art 77a", "relevant risk-free interest rate term structure");

        /// <summary>
        /// The volatility adjustment is cited under Art 77d for Solvency II runs only.
        /// </summary>
        public static readonly RegulationReference VolatilityAdjustment = new("VAL", $"{Directive}, Art 77d", "volatility adjustment to the risk-free rate");

        /// <summary>
        /// The matching adjustment is cited under Arts 77b to 77c for Solvency II runs only.
        /// </summary>
        public static readonly RegulationReference MatchingAdjustment = new("VAL", $"{Directive}, Art 77b–77c", "matching adjustment to the risk-free rate");

        /// <summary>
        /// This is also exposed as Alvirio.LookThrough, so both names return the same reference.
        /// </summary>
        public static readonly RegulationReference LookThrough = new("VAL", $"{DelegatedRegulation}, Art 84", "look-through of collective investment undertakings");

        /// <summary>
        /// The set is built once on first use. It must come after the fields it reads, because
        /// static initializers run in textual order.
        /// </summary>
        private static readonly Lazy<ValuationReferences> SolvencyIiReferences = new(() =>
            new ValuationReferences(MarketValue, Hierarchy, BestEstimate, RiskFreeRates, VolatilityAdjustment,
                MatchingAdjustment, LookThrough, "Directive Art 75", "Directive Art 77", "Art 84 look-through",
                "Directive Art 75, Art 81") { SolvencyII = true });
    }

    /// <summary>The EU Solvency II (Directive 2009/138/EC, Delegated Regulation (EU) 2015/35) citations.</summary>
    public static class Alvirio
    {
        /// <summary>The aggregation of the Basic Solvency Capital Requirement with operational risk
        /// (Directive Art 103).</summary>
        public static readonly RegulationReference Scr = new("ALVIRIO",
            $"{Directive}, Art 103",
            "SCR = basic SCR + adjustment + operational risk");

        /// <summary>The basic solvency capital requirement and its correlation matrix (Directive Art 104, Annex IV).</summary>
        public static readonly RegulationReference Bscr = new("ALVIRIO",
            $"{Directive}, Art 104 and Annex IV; {DelegatedRegulation}, Art 87",
            "basic SCR: modules combined with the correlation matrix");

        /// <summary>The market risk module and its sub-modules (Art 164).</summary>
        public static readonly RegulationReference MarketModule = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 164",
            "market risk module: sub-modules combined with the market correlation matrix");

        /// <summary>Interest rate risk under both prescribed shocks (Art 165).</summary>
        public static readonly RegulationReference Interest = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 165",
            "interest rate risk: the larger of the losses under the upward and downward shocks");

        /// <summary>The upward interest rate shock (Art 166).</summary>
        public static readonly RegulationReference InterestUp = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 166",
            "upward shock to the risk-free term structure");

        /// <summary>The downward interest rate shock (Art 167).</summary>
        public static readonly RegulationReference InterestDown = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 167",
            "downward shock to the risk-free term structure");

        /// <summary>Equity risk, type 1 and type 2 combined at 75% (Art 168).</summary>
        public static readonly RegulationReference Equity = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 168",
            "equity risk: type 1 and type 2 combined at 75% correlation");

        /// <summary>The standard equity shocks and the symmetric adjustment (Art 169).</summary>
        public static readonly RegulationReference EquityStandard = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 169",
            "equity shocks: 39% type 1, 49% type 2, 30% qualifying infrastructure, 36% infrastructure corporates, plus the symmetric adjustment");

        /// <summary>The strategic participation shock (Art 171).</summary>
        public static readonly RegulationReference StrategicEquity = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 171",
            "22% shock for strategic participations");

        /// <summary>The qualifying long-term equity investments shock (Art 171a).</summary>
        public static readonly RegulationReference LongTermEquity = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 171a",
            "22% shock for qualifying long-term equity investments");

        /// <summary>The symmetric adjustment of the equity shock (Art 172).</summary>
        public static readonly RegulationReference SymmetricAdjustment = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 172",
            "symmetric adjustment of the equity shock, within ±10%");

        /// <summary>The property risk module (Art 174).</summary>
        public static readonly RegulationReference Property = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 174",
            "property: loss under a 25% fall in value");

        /// <summary>The spread risk module (Art 175).</summary>
        public static readonly RegulationReference Spread = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 175",
            "spread risk: sum of bond, securitisation and credit-derivative charges");

        /// <summary>The bonds and loans spread charge (Art 176).</summary>
        public static readonly RegulationReference SpreadBonds = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 176",
            "bonds and loans: market value × risk factor by credit quality step and modified duration");

        /// <summary>The securitisation spread charge (Art 178).</summary>
        public static readonly RegulationReference SpreadSecuritisation = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 178",
            "securitisation positions: risk factor by type, credit quality step and duration");

        /// <summary>The credit derivative spread charge (Art 179).</summary>
        public static readonly RegulationReference SpreadCreditDerivatives = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 179",
            "credit derivatives: loss under a spread widening or narrowing");

        /// <summary>The exempt and reduced spread exposures (Art 180).</summary>
        public static readonly RegulationReference SpreadExemptions = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 180",
            "specific exposures: exempt or reduced spread factors");

        /// <summary>The matching adjustment spread de-risking module (Art 181).</summary>
        public static readonly RegulationReference SpreadMatchingAdjustment = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 181; PRA Rulebook, SCR Standard Formula 3D.25",
            "spread risk of a matching adjustment portfolio: the technical provisions recalculated with the matching adjustment after the stress, each fundamental spread rising by 45% to 100% of the spread increase");

        /// <summary>The concentration risk charge above the threshold (Arts 182-187).</summary>
        public static readonly RegulationReference Concentration = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 182–187",
            "market risk concentration: excess exposure over the threshold × risk factor");

        /// <summary>The foreign currency charge (Art 188).</summary>
        public static readonly RegulationReference Currency = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 188",
            "currency risk: loss under a 25% rise or fall of each foreign currency");

        /// <summary>The counterparty default risk module (Art 189).</summary>
        public static readonly RegulationReference Counterparty = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 189",
            "counterparty default risk module");

        /// <summary>
        /// Loss given default is measured after risk mitigation and collateral.
        /// </summary>
        public static readonly RegulationReference CounterpartyLgd = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 192",
            "loss given default after risk mitigation and collateral");

        /// <summary>
        /// The probability of default is set by credit quality step.
        /// </summary>
        public static readonly RegulationReference CounterpartyPd = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 199",
            "probability of default by credit quality step");

        /// <summary>
        /// The effect is the market SCR without the derivative, less the market SCR with it.
        /// </summary>
        public static readonly RegulationReference CounterpartyRiskMitigation = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 196",
            "risk-mitigating effect: the market SCR without the derivative less the market SCR");

        /// <summary>
        /// Type 1 exposures take a variance-based charge.
        /// </summary>
        public static readonly RegulationReference CounterpartyType1 = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 200",
            "type 1 exposures: variance-based capital requirement");

        /// <summary>
        /// For example, a receivable past due over three months with an LGD of 10 is charged 9,
        /// against 1.5 otherwise.
        /// </summary>
        public static readonly RegulationReference CounterpartyType2 = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 201–202",
            "type 2 exposures: 15% of loss given default (90% for receivables past due over three months)");

        /// <summary>The type 2 treatment of qualifying residential mortgage loans (Arts 189(3), 191-192).</summary>
        public static readonly RegulationReference CounterpartyMortgage = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 189(3), 191(2)–(13), 192(2)",
            "qualifying residential mortgage loans: type 2 exposures, loss given default max(0, loan − 80% × risk-adjusted property value)");

        /// <summary>The interest rate sub-module shock tables (Arts 166-167).</summary>
        public static readonly RegulationReference InterestShockTables = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 166(1)–(2) and 167(1)–(2)",
            "relative interest-rate shocks by maturity: upward at least one percentage point, no downward shock on negative rates");

        /// <summary>The Delegated Regulation (EU) 2026/269 amendment of the interest rate sub-module:
        /// relative and absolute shocks with a floor, stress of the liquid and ultimate forward
        /// rates, re-extrapolation of the curve.</summary>
        public static readonly RegulationReference InterestShockReform = new("ALVIRIO",
            "Delegated Regulation (EU) 2026/269, Art 166–167 as amended",
            "EU post-reform interest-rate shocks: relative and absolute shocks with a floor up to the first smoothing point, the ultimate forward rate stressed, the last liquid forward rate recomputed and the curve re-extrapolated");

        /// <summary>The life underwriting risk module (Art 136).</summary>
        public static readonly RegulationReference Life = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 136",
            "life underwriting risk: sub-modules combined with the life correlation matrix");

        /// <summary>
        /// The health module combines its own sub-modules with its own correlation matrix.
        /// </summary>
        public static readonly RegulationReference Health = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 144",
            "health underwriting risk: sub-modules combined with the health correlation matrix");

        /// <summary>
        /// Non-life combines premium and reserve, lapse and catastrophe risk.
        /// </summary>
        public static readonly RegulationReference NonLife = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 114",
            "non-life underwriting risk: premium and reserve, lapse and catastrophe risk combined");

        /// <summary>The operational risk charge and its overall cap (Art 204).</summary>
        public static readonly RegulationReference OperationalRisk = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 204",
            "operational risk: premium and technical-provision based charge, capped at 30% of the basic SCR");

        /// <summary>The loss-absorbing capacity adjustments (Arts 205-207).</summary>
        public static readonly RegulationReference LossAbsorbency = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 205–207",
            "adjustment for the loss-absorbing capacity of technical provisions and deferred taxes");

        /// <summary>
        /// The adjustment is capped at the future discretionary benefits.
        /// </summary>
        public static readonly RegulationReference LossAbsorbencyOfProvisions = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 206",
            "adjustment for the loss-absorbing capacity of technical provisions: the basic SCR less the basic SCR with the future discretionary benefits varying in every scenario, at most the future discretionary benefits");

        /// <summary>The risk margin (Arts 37-39).</summary>
        public static readonly RegulationReference RiskMargin = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 37–39",
            "risk margin: cost of capital on projected SCRs, discounted at the risk-free rate");

        /// <summary>The basic own funds (Directive Art 88).</summary>
        public static readonly RegulationReference OwnFunds = new("ALVIRIO",
            $"{Directive}, Art 88",
            "basic own funds: excess of assets over liabilities");

        /// <summary>The tier limits (Art 82).</summary>
        public static readonly RegulationReference Tiering = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 82",
            "tier limits on eligible own funds");

        /// <summary>The risk margin reference undertaking SCR (Art 38).</summary>
        public static readonly RegulationReference RiskMarginReference = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 38",
            "risk margin: SCR of the reference undertaking (underwriting, counterparty default on reinsurance, operational risk)");

        /// <summary>The minimum capital requirement (Directive Art 129, Art 248).</summary>
        public static readonly RegulationReference Mcr = new("ALVIRIO",
            $"{Directive}, Art 129; {DelegatedRegulation}, Art 248",
            "minimum capital requirement: linear MCR within 25%–45% of the SCR, not below the absolute floor");

        /// <summary>
        /// The linear MCR applies factors to technical provisions, premiums and capital at risk.
        /// </summary>
        public static readonly RegulationReference McrLinear = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 249–251 and Annex XIX",
            "linear MCR: factors on technical provisions, premiums and capital at risk");

        /// <summary>The deferred tax adjustment cap (Art 207).</summary>
        public static readonly RegulationReference DeferredTaxRecoverability = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 207",
            "deferred-tax adjustment limited to what is recoverable from deferred tax liabilities and future profits");

        /// <summary>The transitional deduction from technical provisions (Directive Art 308d).</summary>
        public static readonly RegulationReference TransitionalTechnicalProvisions = new("ALVIRIO",
            $"{Directive}, Art 308d",
            "transitional deduction from technical provisions");

        /// <summary>SCR sub-module Art 117: the non-life premium and reserve risk aggregation.</summary>
        public static readonly RegulationReference NonLifePremiumReserve = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 115–117 and Annex IV",
            "non-life premium and reserve risk: 3 × combined standard deviation × volume, segments correlated per Annex IV");

        /// <summary>SCR sub-module Arts 119-135: the catastrophe module.</summary>
        public static readonly RegulationReference NonLifeCatastrophe = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 119–135",
            "non-life catastrophe risk: natural, non-proportional property, man-made and other catastrophe scenarios");

        /// <summary>The SLT health SCR aggregation (Art 151).</summary>
        public static readonly RegulationReference HealthSlt = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 151",
            "SLT health: sub-modules combined with the Art 151 correlation matrix");

        /// <summary>NSLT health per Art 145-150 and Annex XV.</summary>
        public static readonly RegulationReference HealthNslt = new("ALVIRIO",
            $"{DelegatedRegulation}, Art 145–150 and Annex XV",
            "NSLT health: premium and reserve risk (segments correlated 0.5) combined with lapse risk");

        /// <summary>The look-through framework shared with the other regimes.</summary>
        public static readonly RegulationReference LookThrough = Valuation.LookThrough;
    }

    /// <summary>The Hong Kong RBC citations (Cap. 41R and its amendments by L.N. 58 of 2026).</summary>
    public static class HkRbc
    {
        /// <summary>
        /// This is the one HKRBC overrides key. Every Section and Factor reference here carries it.
        /// </summary>
        private const string Key = "HKRBC";

        /// <summary>The Insurance (Valuation and Capital) (General) Rules — the calculation rules.</summary>
        private const string Rules = "Cap. 41R";

        /// <summary>
        /// Provisions inserted or changed by the amending notice cite this form rather than the
        /// bare Rules.
        /// </summary>
        private const string Amended = "Cap. 41R as amended by L.N. 58 of 2026";

        /// <summary>Where the Rules live on the Department of Justice eLegislation site.</summary>
        public const string RulesLink = "https://www.elegislation.gov.hk/hk/cap41R";

        /// <summary>Where the Insurance Ordinance (Cap. 41) lives on the same site.</summary>
        public const string OrdinanceLink = "https://www.elegislation.gov.hk/hk/cap41";

        /// <summary>
        /// The page that shows a provision: a Rules citation (Cap. 41R, a rule r.n or a Schedule)
        /// links to the Rules, an Ordinance citation (Cap. 41, s.35AA) to the Insurance Ordinance;
        /// anything else gets no link.
        /// </summary>
        public static string Link(string citation)
        {
            // Null is treated as empty, so it gets no link.
            var reference = citation ?? string.Empty;
            // The Rules pattern is checked first. A citation naming both the Ordinance and a rule,
            // such as "Cap. 41 s.35AA; Cap. 41R r.6", links to the Rules. "Cap. 41R" does not
            // match the Ordinance pattern, because 41 is followed by a letter.
            if (Regex.IsMatch(reference, @"Cap\.\s*41R|\br\.\s*\d|\bSch\.\s*\d", RegexOptions.IgnoreCase))
            {
                // Rule numbers and Schedules all share one Rules page.
                return RulesLink;
            }

            // This is reached only when no Rules reference matched. Anything else gets an empty
            // string.
            return Regex.IsMatch(reference, @"Cap\.\s*41\b|\bs\.\s*35AA", RegexOptions.IgnoreCase)
                ? OrdinanceLink
                : string.Empty;
        }

        /// <summary>
        /// The citation is used exactly as the caller wrote it, with no "Cap. 41R" prefix added.
        /// </summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>
        /// Factor citations pass through unchanged under the HKRBC key.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This is the same as the declared-factor overload, for a factor as used in a run.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        // ----- the regime as a whole -----

        /// <summary>Rule 37: the prescribed capital amount — the risk-specific amounts aggregated with
        /// the Schedule 7 Table 2 factors, plus operational risk, the loss absorbing capacity above
        /// its cap, less the adjustment for tax effect.</summary>
        public static readonly RegulationReference Pca = Section($"{Rules} r.37",
            "prescribed capital amount = the market, life insurance, general insurance and counterparty " +
            "default and other risk capital amounts aggregated with Sch. 7 Table 2, plus operational " +
            "risk (r.86); plus the loss absorbing capacity above its cap (r.43), less the adjustment " +
            "for tax effect (r.44)");

        /// <summary>GL36 paragraph 10.3 and Rule 37(5): the prescribed capital amount is calculated
        /// separately for each restricted capital component and for the rest of the business, the
        /// parts added up to the company total; the interest rate direction and the lapse component
        /// are the ones that bite for the insurer as a whole.</summary>
        public static readonly RegulationReference Parts = Section($"GL36 10.3; {Rules} r.37",
            "the PCA of each restricted capital component (for example a participating fund) and of the " +
            "rest of the business is calculated separately and added up (r.37(5)): no diversification " +
            "between them; the interest rate direction and the lapse component are the ones that bite for " +
            "the insurer as a whole, and the operational risk basis is the insurer's");

        /// <summary>Rule 37 and Schedule 7 Table 2: the diversification credit between the four
        /// risk-specific modules; life–general no interaction, market–general 12.5% from 31 December 2026.</summary>
        public static readonly RegulationReference Aggregation = Section($"{Rules} r.37 and Sch. 7 Table 2",
            "diversified amount = √(Σ ρ × RCA × RCA) over market, life insurance, general insurance and " +
            "counterparty default and other risk: 25% between modules except life–general 0%; " +
            "market–general 12.5% from 31 December 2026 (L.N. 58 of 2026)");

        /// <summary>Rule 43: the loss absorbing capacity of future discretionary benefits at the PCA
        /// level and the cap of r.43(5).</summary>
        public static readonly RegulationReference LossAbsorbingCapacity = Section($"{Rules} r.43",
            "loss absorbing capacity of future discretionary benefits: the fall in the PCA when future " +
            "discretionary benefits absorb part of the losses; the cap is max(PV FDB base − PV FDB min, " +
            "0) (r.43(5)); the part above the cap is added back to the PCA (r.43(6)), for each restricted " +
            "capital component and for the rest of the business (r.37(5))");

        /// <summary>Rule 44: the adjustment for tax effect — the effective rate times the PCA before
        /// the adjustment, capped at what the insurer can support.</summary>
        public static readonly RegulationReference Tax = Section($"{Rules} r.44",
            "adjustment for tax effect = effective tax rate (at most the 16.5% profits tax rate) × the " +
            "PCA before the adjustment, at most what the insurer can support");

        /// <summary>Rule 88: the transitional arrangement — the market risk capital amount
        /// reduced by the r.88(2) percentage (50%, 60%, 80%) with the IA's approval — and the r.88(3)
        /// rule that the MCA and the Limited Tier 1 and Tier 2 limits keep using the PCA before the
        /// reduction.</summary>
        public static readonly RegulationReference Transitional = Section($"{Rules} r.88",
            $"transitional arrangement: with the IA's approval the market risk capital amount × the " +
            $"Table 21 percentage (50%, 60%, 80% in the three years from 1 July 2024); the MCA and the " +
            $"Limited Tier 1 and Tier 2 limits use the PCA before the reduction (r.88(3))");

        /// <summary>L.N. 58 of 2026 (from 31 December 2026): the correlation between market risk
        /// and general insurance risk becomes 12.5%, the catastrophe factors move to Table 11 with
        /// the peak zone test, and the new definitions follow the same date.</summary>
        public static readonly RegulationReference Amendments2026 = Section("L.N. 58 of 2026",
            "amendments from 31 December 2026: market–general correlation 12.5%, " +
            "catastrophe correlations halved (Sch. 7 Tables 6–7), new Table 11 natural catastrophe " +
            "factors and the peak zone test, eligible infrastructure investments, crypto assets in " +
            "other risk, mortgage insurance reserve factor 30%");

        /// <summary>Rule 5(3): the minimum capital amount is 50% of the prescribed capital amount
        /// before any transitional reduction.</summary>
        public static readonly RegulationReference Mca = Section($"{Rules} r.5(3)",
            "minimum capital amount = 50% of the prescribed capital amount (before any transitional " +
            "reduction of r.88)");

        /// <summary>Rule 5(1)(c): the capital base must also be at least HK$20 million.</summary>
        public static readonly RegulationReference MinimumCapital = Section($"{Rules} r.5(1)(c)",
            "the capital base must be at least HK$20 million");

        // ----- capital base and coverage -----

        /// <summary>Rule 5(1): the capital base must not be less than the PCA, the MCA and the
        /// minimum capital — the solvency ratio is the capital base ÷ the PCA.</summary>
        public static readonly RegulationReference Ratio = Section($"{Rules} r.5(1)",
            "the capital base must be at least the PCA, the MCA and HK$20 million; the solvency ratio is the capital base ÷ the PCA");

        /// <summary>Insurance Ordinance s.35AA and Rule 6: the intervention below the PCA and below
        /// the MCA, and the insurer's notification.</summary>
        public static readonly RegulationReference Intervention = Section(
            $"Insurance Ordinance (Cap. 41) s.35AA; {Rules} r.6",
            "below the PCA the IA may require a plan for the restoration of a sound financial position " +
            "(within 30 days); below the MCA a short-term financial scheme (within 7 days); the insurer " +
            "must notify the IA (r.6)");

        /// <summary>Rule 7: the capital base = Unlimited Tier 1 + Limited Tier 1 (limited to 10% of
        /// the PCA) + Tier 2 (limited to 50% of the PCA).</summary>
        public static readonly RegulationReference CapitalBase = Section($"{Rules} r.7",
            $"capital base = Unlimited Tier 1 + Limited Tier 1 (at most 10% of the PCA) + Tier 2 (at most 50% of the PCA); both limits on the PCA before any transitional reduction (r.88(3))");

        /// <summary>Rule 8: Unlimited Tier 1 = net assets less the margin over current estimate and
        /// the regulatory deductions of r.8(3).</summary>
        public static readonly RegulationReference UnlimitedTier1 = Section($"{Rules} r.8",
            "Unlimited Tier 1 = net assets on the Part 4 valuation less the margin over current estimate " +
            "and the regulatory deductions of r.8(3) (goodwill and intangibles, deferred tax assets, " +
            "pension surplus, own credit gains, holdings, encumbered assets, negative reserves, " +
            "restricted capital, non-qualifying reinsurance and, before 31 December 2026, crypto assets)");

        /// <summary>Rule 9 and Schedule 2: Limited Tier 1 capital instruments.</summary>
        public static readonly RegulationReference LimitedTier1 = Section($"{Rules} r.9 and Sch. 2",
            "Limited Tier 1 capital instruments; the part above 10% of the PCA counts as Tier 2");

        /// <summary>Rule 10 and Schedule 3: Tier 2 capital.</summary>
        public static readonly RegulationReference Tier2 = Section($"{Rules} r.10 and Sch. 3",
            "Tier 2 = Tier 2 instruments + the deferred tax assets, encumbered assets, negative reserves " +
            "and restricted capital in excess deducted from Unlimited Tier 1 (r.10(1)(c)–(f)) + the " +
            $"Limited Tier 1 excess; at most 50% of the PCA");

        /// <summary>
        /// The crypto deduction applies only before the cut-over date. Afterwards crypto is charged
        /// as other risk.
        /// </summary>
        public static readonly RegulationReference CryptoDeduction = Section($"{Rules} r.8(3)(o)",
            "before 31 December 2026: crypto assets and commitments to buy them are deducted from Unlimited Tier 1");

        // ----- valuation -----

        /// <summary>Rule 23 and Schedule 4: the current estimate of liabilities on the specified
        /// risk-free curve of the currency.</summary>
        public static readonly RegulationReference CurrentEstimate = Section($"{Rules} r.23 and Sch. 4",
            "current estimate: the liability cash flows discounted on the specified risk-free curve of the currency (nine specified currencies with their ultimate forward rates)");

        /// <summary>Rule 24 and Schedule 5: the matching adjustment as a parallel shift of the
        /// specified risk-free curve for a matching adjustment portfolio.</summary>
        public static readonly RegulationReference MatchingAdjustment = Section($"{Rules} r.24 and Sch. 5",
            "matching adjustment: a parallel shift of the specified risk-free curve for the liabilities " +
            "of a matching adjustment portfolio (long-term business)");

        /// <summary>Rules 25 and 32: the margin over current estimate for long-term business and
        /// for general business.</summary>
        public static readonly RegulationReference Moce = Section($"{Rules} r.25 and r.32",
            $"margin over current estimate: long-term business Φ⁻¹(75%) ÷ Φ⁻¹(99.5%) × the mortality, " +
            $"longevity, morbidity, expense and level and trend lapse capital requirements, aggregated " +
            $"with Sch. 7 Table 1 (r.25); general business at a 75% probability of adequacy, net of " +
            $"reinsurance (r.32)");

        // ----- market risk -----

        /// <summary>Rule 45: the market risk capital — interest rate, credit spread, equity,
        /// property and currency risk aggregated with Table 3A when a rise in rates bites, Table 3B
        /// when a fall does.</summary>
        public static readonly RegulationReference MarketRisk = Section($"{Rules} r.45 and Sch. 7 Tables 3A–3B",
            $"market risk = √(Σ ρ × R × R) over interest rate, credit spread, equity, property and " +
            $"currency risk; Table 3A when the rate rise bites, Table 3B when the fall bites");

        /// <summary>Rule 46: each market scenario also recalculates the matching adjustment.</summary>
        public static readonly RegulationReference MarketScenarioMa = Section($"{Rules} r.46",
            "each market scenario recalculates the matching adjustment, so the liabilities of a matching adjustment portfolio move with it");

        /// <summary>Rule 47: the interest rate risk charge in the direction that bites for the
        /// insurer as a whole.</summary>
        public static readonly RegulationReference InterestRate = Section($"{Rules} r.47",
            $"interest rate risk: the observable market rates of the specified curve × (1 + the Table 2 " +
            $"factor) to the last liquid point (none on a negative rate), the UFR × 1.1 or × 0.9, each " +
            $"point within 200 bp of the risk-free curve; the fall in net assets in the direction that " +
            $"bites for the insurer as a whole");

        /// <summary>Rule 48: the credit spread charge by credit rating band and term to maturity,
        /// with the green bond factor, the exemptions and, from 31 December 2026, the Table 4A factor
        /// on eligible infrastructure investments.</summary>
        public static readonly RegulationReference CreditSpread = Section($"{Rules} r.48 Table 4",
            "credit spread risk: spread shocks by credit rating band and term to maturity; green bonds × " +
            "0.9; sovereigns in bands 1–2, government bonds in their own specified currency and Sch. 10 " +
            "multilateral development banks exempt; from 31 December 2026 eligible " +
            "infrastructure × the Table 4A factor");

        /// <summary>Rule 49 and Table 5: the equity risk charge by market category.</summary>
        public static readonly RegulationReference Equity = Section($"{Rules} r.49 Table 5",
            $"equity risk: listed developed market 40%, listed emerging market 50%, other equity 50%, " +
            $"strategic investments and non-regulated affiliates 20%; the countercyclical adjustment " +
            $"(within ±10%) on listed equity");

        /// <summary>Rule 49 as amended by L.N. 58 of 2026: eligible infrastructure equity with the
        /// Table 5A reduction factor, combined with the other equity at 75%.</summary>
        public static readonly RegulationReference EquityInfrastructure = Section($"{Amended}, r.49(1A)–(2A), Table 5A and Sch. 7 Table 3C",
            "eligible infrastructure equity: the equity stress × the Table 5A reduction factor; its risk combined with the other equity risk at 75%");

        /// <summary>Rule 50: the property risk charge.</summary>
        public static readonly RegulationReference Property = Section($"{Rules} r.50",
            "property risk: a 25% fall in the value of property");

        /// <summary>Rule 51: the currency risk charge.</summary>
        public static readonly RegulationReference Currency = Section($"{Rules} r.51",
            "currency risk: the factor of the currency × the net long or short position against the Hong " +
            "Kong dollar, determined for the insurer's assets and liabilities as a whole (each part takes " +
            "the insurer's direction, GL36 10.3), summed over the currencies (USD and MOP 1%)");

        // ----- life insurance risk -----

        /// <summary>Rules 52-53 and Schedule 7 Table 4: life insurance risk.</summary>
        public static readonly RegulationReference LifeRisk = Section($"{Rules} r.52–53 and Sch. 7",
            $"life insurance risk = √(Σ ρ × L × L) over mortality, longevity, life catastrophe, morbidity, " +
            $"lapse and expense risk (Sch. 7 Table 4); each the fall in net asset value under its stress");

        /// <summary>
        /// Mortality rates rise permanently by 12.5%. For example, q = 0.002 becomes 0.00225.
        /// </summary>
        public static readonly RegulationReference Mortality = Section($"{Rules} r.54",
            "mortality risk: a permanent 12.5% rise in the mortality rates");

        /// <summary>
        /// Mortality rates fall permanently by 17.5%. For example, q = 0.002 becomes 0.00165.
        /// </summary>
        public static readonly RegulationReference Longevity = Section($"{Rules} r.55",
            "longevity risk: a permanent 17.5% fall in the mortality rates");

        /// <summary>
        /// The addition is absolute: 1.5 per thousand is added to each rate for 12 months. For
        /// example, q = 0.002 becomes 0.0035.
        /// </summary>
        public static readonly RegulationReference LifeCatastrophe = Section($"{Rules} r.56",
            "life catastrophe risk: 1.5 per thousand added to the mortality rates for the next 12 months, for the insurer as a whole");

        /// <summary>Rule 57: a rise in the inception rates by benefit category and original term;
        /// for category 4 the inception stress or the recovery stress, whichever has the larger sum
        /// over the blocks.</summary>
        public static readonly RegulationReference Morbidity = Section($"{Rules} r.57", "morbidity risk: a permanent rise in the inception rates by benefit " +
            "category and original term (Table 7); category 4 the inception stress " +
            "or a 20% fall in the recovery rates, whichever has the larger sum over the category 4 blocks (r.57(4))");

        /// <summary>
        /// The expense stress is set by expense region and taken for the insurer as a whole.
        /// </summary>
        public static readonly RegulationReference Expense = Section($"{Rules} r.58", "expense risk: a rise in the expenses and an addition to the expense inflation " +
            "by expense region (Table 8), for the insurer as a whole");

        /// <summary>Rule 59: the lapse capital requirement — the larger of the level and trend and
        /// the mass lapse components at the insurer level.</summary>
        public static readonly RegulationReference Lapse = Section($"{Rules} r.59", $"lapse risk: the larger, for the insurer as a whole, of the level and trend " +
            $"component (Σ over the groups of the worse of lapse rates ±40%) and the mass lapse component " +
            $"(30% of individual, 50% of other policies)");

        // ----- general insurance risk -----

        public static readonly RegulationReference GeneralRisk = Section($"{Rules} r.60–62",
            "general insurance risk: reserve and premium risk with catastrophe risk (Sch. 7 Table 6), and mortgage insurance risk (Table 5, 25%)");

        /// <summary>Rules 63-65: the reserve risk and premium risk capital requirements by line of
        /// business.</summary>
        public static readonly RegulationReference PremiumReserve = Section($"{Rules} r.63–65 and Sch. 7 Tables 7–8",
            "reserve risk = Table 9 factor × net outstanding claims and premium risk = Table 10 factor × " +
            "the premium exposure base, for each of the 22 lines of business; combined within each line " +
            "(Table 7) and between the lines (Table 8)");

        /// <summary>
        /// The onshore and offshore blocks are combined at 75% after each is built with its
        /// internal 50% correlations.
        /// </summary>
        public static readonly RegulationReference Mortgage = Section($"{Rules} r.71–80 and Sch. 7 Tables 12–15",
            "mortgage insurance risk: onshore (the onshore standard reserve risk, r.74, with its " +
            "catastrophe and premium risk, r.75, at 50%, plus the onshore reverse reserve risk, r.76) " +
            "and offshore (reserve and premium risk at 50% with the catastrophe risk at 50%, r.77–80), " +
            "combined at 75%");

        /// <summary>
        /// The three catastrophe components are uncorrelated. For example, 3, 4 and 0 give 5.
        /// </summary>
        public static readonly RegulationReference Catastrophe = Section($"{Rules} r.66–70",
            "catastrophe risk = √(natural² + man-made non-systemic² + man-made systemic²): uncorrelated (Sch. 7 Table 9)");

        /// <summary>
        /// Perils are independent, while regions are combined by the tables. From the amendment
        /// onward, the peak zone test takes the larger of the peak zone loss and 65% of the
        /// aggregate.
        /// </summary>
        public static readonly RegulationReference NaturalCatastrophe = Section($"{Rules} r.68 Table 11 and Sch. 8",
            "natural catastrophe: factor × exposure by region, peril and basis, net of recoveries; " +
            "regions combined with Sch. 7 Tables 10–11, perils independent; plus the counterparty " +
            "default charge on the recoveries (r.68(9)); from 31 December 2026 the larger " +
            "of the peak zone loss and 65% of the aggregate, × the scale-down factor");

        /// <summary>
        /// Non-systemic scenarios fall under r.69 and the systemic scenario under r.70.
        /// </summary>
        public static readonly RegulationReference ManMade = Section($"{Rules} r.69–70",
            "man-made catastrophe: the non-systemic scenarios (explosion or conflagration, marine vessel, aircraft, default of a large principal; r.69) and the systemic scenario (r.70)");

        // ----- counterparty default risk -----

        /// <summary>Rules 81-85: the counterparty default and other risk requirement — the exposure
        /// after eligible collateral times the factor of the counterparty's credit rating band, with
        /// no diversification between exposures.</summary>
        public static readonly RegulationReference Counterparty = Section($"{Rules} r.81–85",
            $"counterparty default and other risk: exposure after eligible collateral (r.83) × the " +
            $"Table 19 factor of the counterparty's credit rating band (deposits withdrawable within 3 " +
            $"months at 50%; loans, receivables and premiums past due for more than one year at 100%, " +
            $"r.81(7)); derivatives at replacement cost plus the Table 20 add-on on the notional; no " +
            $"diversification between exposures");

        /// <summary>Rule 85A, inserted by L.N. 58 of 2026: other risk, crypto assets charged a 100%
        /// fall in the counterparty default and other risk module — model assumption: the text of
        /// r.85A was not available.</summary>
        public static readonly RegulationReference OtherRisk = Section($"{Amended}, r.85A",
            $"other risk: crypto assets, a 100% fall, in the counterparty default and other risk module " +
            $"(model assumption: the text of r.85A was not available)");

        // ----- operational risk (r.86) -----

        /// <summary>Rule 86: operational risk — a share of the gross premium or of the average
        /// current estimate, whichever is higher for the insurer as a whole, plus a charge on premium
        /// growth above 20%, at most 30% of the PCA before operational risk.</summary>
        public static readonly RegulationReference Operational = Section($"{Rules} r.86",
            "operational risk: long-term business (other than Class C and H) 4% × gross premium or " +
            "0.45% × average current estimate, the higher for the insurer as a whole, plus 4% of the " +
            "premium growth above 20%; Class C and H 0.4% × average current estimate; general business " +
            "the same with 2.75%; at most 30% of the PCA before operational risk");
    }

    /// <summary>
    /// The IAIS Insurance Capital Standard (2024) citations.
    /// </summary>
    public static class Ics
    {
        /// <summary>
        /// Every ICS citation here starts with this standard name.
        /// </summary>
        private const string Standard = "IAIS ICS (2024)";

        /// <summary>The credit factor table named on a calculated factor.</summary>
        /// <remarks>Tables 22 to 26 map to their own citations; mortgage references (L2-282 to
        /// L2-290, Tables 27 to 31) are matched before the L2-246 exemption and the L2-281 fixed
        /// items; any other reference falls back to the general credit risk citation.</remarks>
        public static RegulationReference CreditFactorTable(string factorReference)
        {
            // Null is treated as empty, which falls through to the general credit citation.
            var reference = factorReference ?? string.Empty;
            // The exact tables are checked before the mortgage list. A reference naming both Table
            // 23 and L2-283 is classed as corporate.
            if (reference.Contains("Table 22", StringComparison.OrdinalIgnoreCase)) return CreditPublicSector;
            if (reference.Contains("Table 23", StringComparison.OrdinalIgnoreCase)) return CreditCorporate;
            if (reference.Contains("Table 24", StringComparison.OrdinalIgnoreCase)) return CreditSecuritisation;
            if (reference.Contains("Table 25", StringComparison.OrdinalIgnoreCase)) return CreditResecuritisation;
            if (reference.Contains("Table 26", StringComparison.OrdinalIgnoreCase)) return CreditInfrastructure;
            // Mortgage references are matched before the L2-246 and L2-281 checks. A reference
            // naming L2-246 and L2-285 is therefore classed as mortgage.
            foreach (var citation in MortgageCitations)
            {
                // The first listed mortgage citation found wins. All of them lead to the same
                // reference.
                if (reference.Contains(citation, StringComparison.OrdinalIgnoreCase)) return CreditMortgage;
            }

            // The exemption is checked before the fixed items.
            if (reference.Contains("L2-246", StringComparison.OrdinalIgnoreCase)) return CreditExemption;
            // Any reference that names none of the above gets the general credit risk citation.
            return reference.Contains("L2-281", StringComparison.OrdinalIgnoreCase) ? CreditFixed : Credit;
        }

        /// <summary>
        /// The requirement is floored at zero after the tax effect.
        /// </summary>
        public static readonly RegulationReference Pcr = new(
            "ICS", $"{Standard}, Level 1 — prescribed capital requirement",
            "diversified insurance, market and credit risk plus operational and non-insurance risk and " +
            "any management-action add-back, less the tax effect, not below zero");

        /// <summary>
        /// Life and non-life are uncorrelated. Every other pair is at 25%.
        /// </summary>
        public static readonly RegulationReference TopLevel = new(
            "ICS", $"{Standard}, Table 34",
            "correlations between life, non-life, catastrophe, market and credit risk (25%; life and non-life 0%)");

        /// <summary>
        /// The diversified FDB benefit is capped at the initial FDB liabilities.
        /// </summary>
        public static readonly RegulationReference ManagementActions = new(
            "ICS", $"{Standard}, L2-138 and L2-139",
            "management actions: the diversified benefit from future discretionary benefits is capped at the initial FDB liabilities");

        /// <summary>
        /// For example, life risk of 100 and non-life risk of 100 give 40.24 + 14.96 = 55.2.
        /// </summary>
        public static readonly RegulationReference Moce = new(
            "ICS", $"{Standard}, L1-43 and L2-107",
            "margin over current estimate: 40.24% of life risk plus 14.96% of non-life risk");

        /// <summary>
        /// This is the MAV balance sheet the capital resources start from.
        /// </summary>
        public static readonly RegulationReference Mav = new(
            "ICS", $"{Standard}, Level 1 — market-adjusted valuation",
            "assets and liabilities on the market-adjusted valuation (MAV) balance sheet");

        /// <summary>
        /// Capital resources are counted after the tier limits and deductions.
        /// </summary>
        public static readonly RegulationReference CapitalResources = new(
            "ICS", $"{Standard}, Level 1 — capital resources",
            "eligible capital resources after tier limits and deductions");

        /// <summary>
        /// The ICS ratio is eligible capital resources over the prescribed capital requirement.
        /// </summary>
        public static readonly RegulationReference Ratio = new(
            "ICS", $"{Standard}, Level 1 — ICS ratio",
            "eligible capital resources divided by the prescribed capital requirement");

        /// <summary>
        /// Each of these tiers is limited to a share of the ICS capital requirement.
        /// </summary>
        public static readonly RegulationReference CapitalTiering = new(
            "ICS", $"{Standard}, Level 1 — capital resources: capital composition limits",
            "Tier 1 Limited, Tier 2 and Tier 2 Non-Paid-Up limited to shares of the ICS capital requirement");

        /// <summary>
        /// This reconciles capital resources back to the MAV net assets.
        /// </summary>
        public static readonly RegulationReference CapitalReconciliation = new(
            "ICS", $"{Standard}, Level 1 — capital resources and market-adjusted valuation",
            "capital resources reconciled to the MAV net assets through deductions and instruments outside the net assets");

        /// <summary>
        /// The four components are independent, so they combine as the square root of the sum of
        /// squares.
        /// </summary>
        public static readonly RegulationReference CatastropheAggregation = new(
            "ICS", $"{Standard}, L2-199",
            "natural catastrophe, terrorism, pandemic and credit and surety combined as independent components");

        /// <summary>
        /// Recognised collateral is netted from the exposure first.
        /// </summary>
        public static readonly RegulationReference SftCredit = new(
            "ICS", $"{Standard}, L2-279 and L2-280",
            "securities financing: exposure net of recognised collateral multiplied by the credit factor " +
            "of the counterparty class, ICS rating category and maturity");

        /// <summary>
        /// Collateral counts at its value after the haircut.
        /// </summary>
        public static readonly RegulationReference CreditMitigation = new(
            "ICS", $"{Standard}, L2-301 to L2-319",
            "credit risk mitigation: eligible collateral recognised at its value after a haircut");

        /// <summary>
        /// The growth charge applies only to premium growth above 20%.
        /// </summary>
        public static readonly RegulationReference Operational = new(
            "ICS", $"{Standard}, Table 33",
            "operational risk: premium and current-estimate based charge plus a charge for premium growth above 20%");

        /// <summary>
        /// Non-insurance risk is added after diversification, so it earns no diversification
        /// credit.
        /// </summary>
        public static readonly RegulationReference NonInsurance = new(
            "ICS", $"{Standard}, Level 1 — non-insurance risk",
            "capital for non-insurance activities, added after diversification");

        /// <summary>
        /// The tax effect reduces the requirement.
        /// </summary>
        public static readonly RegulationReference TaxEffect = new(
            "ICS", $"{Standard}, Level 1 — tax effect",
            "reduction of the requirement for the tax effect of the stressed losses");

        // ----- insurance risk components -----

        public static readonly RegulationReference Life = new(
            "ICS", $"{Standard}, L2-154 to L2-165 and Tables 6 to 12",
            "life risk: mortality, longevity, morbidity or disability, lapse and expense stresses combined with the Table 6 correlations");

        /// <summary>
        /// Premium and reserve risk is set by segment, category and region.
        /// </summary>
        public static readonly RegulationReference NonLife = new(
            "ICS", $"{Standard}, L2-174 to L2-177 and Tables 13 and 14",
            "non-life premium and reserve risk by segment, category and region");

        /// <summary>
        /// This cites the catastrophe components and their aggregation together.
        /// </summary>
        public static readonly RegulationReference Catastrophe = new(
            "ICS", $"{Standard}, L2-186 to L2-199",
            "catastrophe risk components and their aggregation");

        /// <summary>
        /// This is credit risk on the recoveries arising in the stress scenarios.
        /// </summary>
        public static readonly RegulationReference InsuranceRecoveries = new(
            "ICS", $"{Standard}, L2-200, L2-201 and L2-262",
            "credit risk on reinsurance recoveries arising in the stress scenarios");

        /// <summary>
        /// Mortgage and credit insurance are charged under real estate and credit risk instead.
        /// </summary>
        public static readonly RegulationReference InsuranceTransfers = new(
            "ICS", $"{Standard}, L2-174 and L2-175",
            "mortgage and credit insurance charged in real estate and credit risk");

        // ----- market risk -----

        public static readonly RegulationReference Market = new(
            "ICS", $"{Standard}, L2-203 and Table 16",
            "market risk: sub-risks combined with the Table 16 correlations, taking " +
            "the larger of the NDSR up and NDSR down alternatives");

        /// <summary>
        /// Mean-reversion losses are added outright. The level-and-twist losses are combined across
        /// currencies at 75%.
        /// </summary>
        public static readonly RegulationReference InterestAggregation = new(
            "ICS", $"{Standard}, L2-206 to L2-208",
            "interest rate risk: mean-reversion losses plus the 99.5% level-and-twist loss across currencies (75% correlation)");

        /// <summary>
        /// The base pricing spread is held fixed under each scenario.
        /// </summary>
        public static readonly RegulationReference InterestRevaluation = new(
            "ICS", $"{Standard}, L2-209",
            "items repriced under the mean-reversion, up and down interest rate scenarios with the base pricing spread held fixed");

        /// <summary>
        /// NDSR reprices fully under both the increase and the decrease.
        /// </summary>
        public static readonly RegulationReference Ndsr = new(
            "ICS", $"{Standard}, L2-217 to L2-219",
            "non-default spread risk: full repricing under a spread increase and a spread decrease");

        /// <summary>
        /// For example, a 1% spread gives an increase of 0.75%, which lies within the 0.4% to 1.5%
        /// bounds. A 3% spread is capped at 1.5%.
        /// </summary>
        public static readonly RegulationReference NdsrShock = new(
            "ICS", $"{Standard}, L2-218",
            "spread increase of 75% of the current spread (at least 0.4%, at most 1.5%); spread decrease of 75% of the current spread");

        /// <summary>
        /// Gains on risk-mitigating derivatives can be recognised.
        /// </summary>
        public static readonly RegulationReference NdsrMitigation = new(
            "ICS", $"{Standard}, L2-130 to L2-133",
            "recognition of gains on risk-mitigating derivatives");

        /// <summary>
        /// Equity category and developed or emerging listing decide the level stress.
        /// </summary>
        public static readonly RegulationReference EquityClassification = new(
            "ICS", $"{Standard}, L2-221 to L2-225",
            "equity categories and developed or emerging listing markets");

        /// <summary>
        /// The level stress is read from Table 17 by equity category.
        /// </summary>
        public static readonly RegulationReference EquityLevel = new(
            "ICS", $"{Standard}, L2-226 and Table 17",
            "equity level stress by equity category");

        /// <summary>
        /// The dampener is bounded between −10% and +10%.
        /// </summary>
        public static readonly RegulationReference EquityNad = new(
            "ICS", $"{Standard}, L2-227",
            "neutral adjusted dampener added to the level stress, between -10% and +10%");

        /// <summary>
        /// The volatility increase is absolute and set by maturity.
        /// </summary>
        public static readonly RegulationReference EquityVolatility = new(
            "ICS", $"{Standard}, L2-226(e) and Table 18",
            "absolute increase in implied equity volatility by maturity");

        /// <summary>
        /// The volatility scenario is added after the level scenarios are correlated.
        /// </summary>
        public static readonly RegulationReference EquityAggregation = new(
            "ICS", $"{Standard}, L2-228 and Table 19",
            "equity level scenarios combined with the Table 19 correlations, then the volatility scenario added");

        /// <summary>
        /// The real estate loss is from a 25% fall in value.
        /// </summary>
        public static readonly RegulationReference RealEstate = new(
            "ICS", $"{Standard}, Level 2 — real estate risk",
            "loss from a 25% fall in the value of real estate exposures");

        /// <summary>
        /// This covers the real estate sensitivity of the liabilities as well as the assets.
        /// </summary>
        public static readonly RegulationReference RealEstateScope = new(
            "ICS", $"{Standard}, L2-229(e)",
            "real estate sensitivity of liabilities");

        /// <summary>
        /// Long and short positions are combined at 50%.
        /// </summary>
        public static readonly RegulationReference Currency = new(
            "ICS", $"{Standard}, Level 2 — currency risk",
            "loss from the prescribed fall of each foreign currency against the reporting currency; " +
            "long and short positions combined with 50% correlation");

        /// <summary>
        /// The granularity factor f and the equity weight d are fixed at 71.656% and 95%.
        /// </summary>
        public static readonly RegulationReference Concentration = new(
            "ICS", $"{Standard}, L2-237 to L2-242",
            "asset concentration: connected-counterparty groups with exposure above the threshold T " +
            "(granularity factor f = 71.656%, equity weight d = 95%)");

        /// <summary>
        /// For example, net investment assets of 1,000 set a threshold of 30, so a net property
        /// exposure of 50 is charged 25% × 20 = 5.
        /// </summary>
        public static readonly RegulationReference ConcentrationRealEstate = new(
            "ICS", $"{Standard}, L2-243 and L2-244",
            "real estate concentration: 25% of net property exposure above 3% of total net investment assets");

        // ----- credit risk -----

        public static readonly RegulationReference Credit = new(
            "ICS", $"{Standard}, L2-246 to L2-290",
            "credit risk: exposure multiplied by the factor for its exposure class, ICS rating category and maturity");

        /// <summary>
        /// These exposures carry no credit charge.
        /// </summary>
        public static readonly RegulationReference CreditExemption = new(
            "ICS", $"{Standard}, L2-246",
            "exposures not subject to credit risk (national governments, multilateral development banks, supranational organisations)");

        /// <summary>
        /// Effective maturity is measured per connected counterparty and rating bucket.
        /// </summary>
        public static readonly RegulationReference CreditMaturity = new(
            "ICS", $"{Standard}, L2-254 to L2-257",
            "effective maturity of the connected-counterparty and rating bucket");

        /// <summary>
        /// This is returned for a reference naming Table 22.
        /// </summary>
        public static readonly RegulationReference CreditPublicSector = new(
            "ICS", $"{Standard}, L2-280 and Table 22",
            "public sector credit risk factors by ICS rating category and maturity");

        /// <summary>
        /// This is returned for a reference naming Table 23.
        /// </summary>
        public static readonly RegulationReference CreditCorporate = new(
            "ICS", $"{Standard}, L2-280 and Table 23",
            "corporate and reinsurance credit risk factors by ICS rating category and maturity");

        /// <summary>
        /// This is returned for a reference naming Table 24.
        /// </summary>
        public static readonly RegulationReference CreditSecuritisation = new(
            "ICS", $"{Standard}, L2-280 and Table 24",
            "securitisation credit risk factors by ICS rating category and maturity");

        /// <summary>
        /// This is returned for a reference naming Table 25.
        /// </summary>
        public static readonly RegulationReference CreditResecuritisation = new(
            "ICS", $"{Standard}, L2-280 and Table 25",
            "resecuritisation credit risk factors by ICS rating category and maturity");

        /// <summary>
        /// This is returned for a reference naming Table 26.
        /// </summary>
        public static readonly RegulationReference CreditInfrastructure = new(
            "ICS", $"{Standard}, L2-280 and Table 26",
            "qualifying infrastructure credit risk factors by ICS rating category and maturity");

        /// <summary>
        /// This is returned for L2-281 when no table, mortgage or exemption reference matched
        /// first.
        /// </summary>
        public static readonly RegulationReference CreditFixed = new(
            "ICS", $"{Standard}, L2-281",
            "fixed credit factors for policy loans, short-term regulated bank exposures, agent and broker receivables and other assets");

        /// <summary>The mortgage credit factor tables L2-282 to L2-290 with the Table 27 to 31 factors by
        /// loan-to-value, debt-service cover and performance status.</summary>
        public static readonly RegulationReference CreditMortgage = new(
            "ICS", $"{Standard}, L2-282 to L2-290 and Tables 27 to 31",
            "mortgage credit factors by loan-to-value, debt-service cover and performance status");

        /// <summary>
        /// The derivative exposure is positive replacement cost plus notional times the add-on
        /// factor.
        /// </summary>
        public static readonly RegulationReference DerivativeCredit = new(
            "ICS", $"{Standard}, L2-265 to L2-272",
            "derivative credit exposure: positive replacement cost plus potential future exposure (notional × add-on factor)");

        /// <summary>
        /// Sold protection is charged on the full reference notional.
        /// </summary>
        public static readonly RegulationReference SoldProtection = new(
            "ICS", $"{Standard}, L2-266 and L2-278(b)",
            "sold credit protection charged on the full reference notional");

        /// <summary>
        /// This maps external ratings and cumulative default rates to ICS categories.
        /// </summary>
        public static readonly RegulationReference Rating = new(
            "ICS", $"{Standard}, L2-320 to L2-326, Tables 1 and 32",
            "mapping of external ratings and cumulative default rates to ICS rating categories");

        /// <summary>
        /// Look-through uses the owned underlying exposures.
        /// </summary>
        public static readonly RegulationReference LookThrough = new(
            "ICS", $"{Standard}, L1-6 and L2-1",
            "funds: risk charges on the owned underlying exposures (full holdings look-through)");

        /// <summary>
        /// Investments without look-through are treated as other equity.
        /// </summary>
        public static readonly RegulationReference NoLookThrough = new(
            "ICS", $"{Standard}, L2-3",
            "investments without look-through treated as other equity");

        /// <summary>The references that name a mortgage credit factor.</summary>
        private static readonly string[] MortgageCitations =
        {
            "L2-282", "L2-283", "L2-284", "L2-285", "L2-286", "L2-287", "L2-288", "L2-289", "L2-290",
            "Table 27", "Table 28", "Table 29", "Table 30", "Table 31", "Tables 27",
        };
    }

    /// <summary>Links into the NAIC RBC instructions by page and line.</summary>
    public static class Naic
    {
        /// <summary>
        /// This is the one NAIC key. Every page, line and statutory reference here carries it.
        /// </summary>
        private const string Key = "NAIC";

        /// <summary>The named instructions for a year (2025 when no year is given): the formula's
        /// own instructions, with no model's name in them.</summary>
        public static string Instructions(NaicRbcFormulaType formula, int year)
        {
            // A year of zero or less falls back to 2025. The invariant culture keeps the digits as
            // plain ASCII.
            var year4 = (year > 0 ? year : 2025).ToString(CultureInfo.InvariantCulture);
            // Any formula other than property/casualty and health, including the life/fraternal
            // value, reads as the Life instructions.
            return formula switch
            {
                NaicRbcFormulaType.PropertyCasualty => $"NAIC {year4} Property/Casualty RBC instructions",
                NaicRbcFormulaType.Health => $"NAIC {year4} Health RBC instructions",
                _ => $"NAIC {year4} Life RBC instructions",
            };
        }

        /// <summary>Where a printed statement (a page number or a line range) is the best the source
        /// gives the reader.</summary>
        public static RegulationReference Page(NaicRbcFormulaType formula, int year, string page, string title) =>
            new(Key,
                string.IsNullOrWhiteSpace(page)
                    ? Instructions(formula, year) : $"{Instructions(formula, year)}, {page.Trim()}",
                title);

        /// <summary>Where the source names a line of its own schedule: a single line reads as a line,
        /// a value already in the reading grammar is kept as written.</summary>
        public static RegulationReference Line(NaicRbcFormulaType formula, int year, string page, string line, string title)
        {
            // A line the grammar recognises is appended to the page. Otherwise the label moves
            // into the title.
            var part = LinePart(line);
            if (part.Length > 0)
            {
                return Page(formula, year, $"{page.Trim()} {part}", title);
            }

            // A null line is treated as empty.
            var label = (line ?? string.Empty).Trim();
            // The label is dropped when it is empty or already appears in the title. It stands
            // alone when the title is blank, and otherwise comes first with a dash. For example,
            // "Total" with "capital" reads "Total — capital".
            var text = label.Length == 0 || title.Contains(label, StringComparison.OrdinalIgnoreCase)
                ? title
                : string.IsNullOrWhiteSpace(title) ? label : $"{label} — {title}";
            // The raw page is passed on, and Page trims it or drops it when it is blank.
            return Page(formula, year, page, text);
        }

        /// <summary>The line place within the page named by the source's own wording: a bare figure
        /// or "Line n" reads as a line, "Lines ..." as lines.</summary>
        public static string LinePart(string line)
        {
            // Null is treated as empty and returns no line part.
            var text = (line ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return string.Empty;
            }

            // A bare figure made only of digits and dots reads as a single line. For example,
            // "12.3" gives "line 12.3".
            if (text.All(c => char.IsDigit(c) || c == '.'))
            {
                return $"line {text}";
            }

            // For example, "Lines 1-5" gives "lines 1-5". The six-character prefix is cut off and
            // the rest is trimmed.
            if (text.StartsWith("Lines ", StringComparison.OrdinalIgnoreCase))
            {
                return $"lines {text[6..].Trim()}";
            }

            // "Line 7" gives "line 7". Any other wording returns empty, so the caller treats it as
            // a label.
            return text.StartsWith("Line ", StringComparison.OrdinalIgnoreCase) ? $"line {text[5..].Trim()}" : string.Empty;
        }

        /// <summary>
        /// C-0 and C-4a sit outside the square root and are added in full.
        /// </summary>
        public static RegulationReference LifeCovariance(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031",
            "RBC after covariance = C-0 + C-4a + √((C-1o + C-3a)² + (C-1cs + C-3c)² + C-2² + C-3b² + C-4b²)");

        /// <summary>
        /// The larger of the guardrail amounts and the correlated mortality and longevity term is
        /// what enters C-2.
        /// </summary>
        public static RegulationReference LifeInsuranceRisk(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031",
            "C-2 = health + premium stabilization + larger of the guardrail amounts and " +
            "√(mortality² + longevity² + 2 × correlation × mortality × longevity)");

        /// <summary>
        /// Operational risk is floored at zero after the offsets.
        /// </summary>
        public static RegulationReference LifeOperationalRisk(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031",
            "operational risk: RBC after covariance × operational-risk factor, less post-tax C-4a and any subsidiary offset, not below zero");

        /// <summary>
        /// The shortfall is multiplied before it is added.
        /// </summary>
        public static RegulationReference LifePrimarySecurity(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031", "Actuarial Guideline 48 primary-security shortfall × multiplier");

        /// <summary>
        /// The ACL factor is applied to total RBC after covariance.
        /// </summary>
        public static RegulationReference LifeAuthorizedControlLevel(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031", "Authorized Control Level RBC = total RBC after covariance × ACL factor");

        /// <summary>
        /// This leaves out operational risk and the AG 48 shortfall, so it differs from the
        /// reported ACL.
        /// </summary>
        public static RegulationReference LifeTaxSensitivity(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR031",
            "tax sensitivity: pre-tax covariance × ACL factor, without operational risk or the AG 48 shortfall");

        /// <summary>
        /// This is the tax effect applied to each risk component's charges.
        /// </summary>
        public static RegulationReference LifeTaxEffect(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR030", "tax effect on the charges of each risk component");

        /// <summary>
        /// Total Adjusted Capital for the life formula is read from page LR033.
        /// </summary>
        public static RegulationReference LifeTotalAdjustedCapital(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR033", "Total Adjusted Capital");

        /// <summary>
        /// Action levels are expressed as multiples of ACL RBC.
        /// </summary>
        public static RegulationReference LifeActionLevels(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR034-LR035", "action levels as multiples of ACL RBC, and the trend test");

        /// <summary>
        /// The bond adjustment scales with the number of issuers.
        /// </summary>
        public static RegulationReference LifeBondSize(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR002", "bond portfolio adjustment by number of issuers");

        /// <summary>
        /// This covers the ten largest issuers, within a combined cap.
        /// </summary>
        public static RegulationReference LifeAssetConcentration(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR010", "asset concentration: base charge of the ten largest issuers repeated, within a combined cap");

        /// <summary>
        /// This covers the five largest common-stock issuers.
        /// </summary>
        public static RegulationReference LifeCommonStockConcentration(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR011", "common-stock concentration: five largest issuers");

        /// <summary>
        /// The hedging credit is tied to a fixed-income exposure.
        /// </summary>
        public static RegulationReference LifeHedgeCredit(int year) =>
            Page(NaicRbcFormulaType.LifeFraternal, year, "LR014", "hedging credit linked to a fixed-income exposure");

        /// <summary>
        /// R0 sits outside the square root and is added in full.
        /// </summary>
        public static RegulationReference PcCovariance(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR032",
            "RBC after covariance = R0 + √(R1² + R2² + R3² + R4² + R5² + Rcat²)");

        /// <summary>
        /// These are the component pages for R0 to Rcat.
        /// </summary>
        public static RegulationReference PcComponents(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR030-PR032", "R0 to Rcat risk components");

        /// <summary>
        /// Operational risk is floored at zero after the subsidiary offset.
        /// </summary>
        public static RegulationReference PcOperationalRisk(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR032", "operational risk: RBC after covariance × operational-risk factor, less any subsidiary offset, not below zero");

        /// <summary>
        /// The ACL factor is applied to total RBC after covariance.
        /// </summary>
        public static RegulationReference PcAuthorizedControlLevel(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR032", "Authorized Control Level RBC = total RBC after covariance × ACL factor");

        /// <summary>
        /// Total Adjusted Capital for the P/C formula is read from page PR029.
        /// </summary>
        public static RegulationReference PcTotalAdjustedCapital(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR029", "Total Adjusted Capital");

        /// <summary>
        /// Action levels are expressed as multiples of ACL RBC.
        /// </summary>
        public static RegulationReference PcActionLevels(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR033-PR034", "action levels as multiples of ACL RBC, and the trend test");

        /// <summary>
        /// Reserve risk is set by line of business.
        /// </summary>
        public static RegulationReference PcReserveRisk(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR017", "reserve risk by line of business");

        /// <summary>
        /// Premium risk is set by line of business.
        /// </summary>
        public static RegulationReference PcPremiumRisk(int year) =>
            Page(NaicRbcFormulaType.PropertyCasualty, year, "PR018", "premium risk by line of business");

        /// <summary>
        /// H0 sits outside the square root and is added in full.
        /// </summary>
        public static RegulationReference HealthCovariance(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR025", "RBC after covariance = H0 + √(H1² + H2² + H3² + H4²)");

        /// <summary>
        /// These are the component pages for H0 to H4.
        /// </summary>
        public static RegulationReference HealthComponents(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR024-XR025", "H0 to H4 risk components");

        /// <summary>
        /// Operational risk is floored at zero after the subsidiary offset.
        /// </summary>
        public static RegulationReference HealthOperationalRisk(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR025", "operational risk: RBC after covariance × operational-risk factor, less any subsidiary offset, not below zero");

        /// <summary>
        /// The ACL factor is applied to total RBC after covariance.
        /// </summary>
        public static RegulationReference HealthAuthorizedControlLevel(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR025", "Authorized Control Level RBC = total RBC after covariance × ACL factor");

        /// <summary>
        /// Total Adjusted Capital for the health formula is read from page XR026.
        /// </summary>
        public static RegulationReference HealthTotalAdjustedCapital(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR026", "Total Adjusted Capital");

        /// <summary>
        /// Action levels are expressed as multiples of ACL RBC.
        /// </summary>
        public static RegulationReference HealthActionLevels(int year) =>
            Page(NaicRbcFormulaType.Health, year, "XR027", "action levels as multiples of ACL RBC, and the trend test");

        /// <summary>The statutory basis annual statement values are reconciled to (US SAP page and line,
        /// or a note).</summary>
        public static RegulationReference StatutoryAccounting(string? authority = null) =>
            new(Key, string.IsNullOrWhiteSpace(authority) ? "NAIC Accounting Practices and Procedures Manual (US SAP)" : $"US SAP, {authority.Trim()}",
            "statutory value and admitted assets");
    }

    /// <summary>The S&amp;P RBC model rule set each model statement's source is named by.</summary>
    public static class SandP
    {
        /// <summary>The one overrides key for the whole S&amp;P formula.</summary>
        private const string Key = "SANDP";

        /// <summary>
        /// This is the prefix for the capital criteria sections below.
        /// </summary>
        private const string Criteria = "S&P RBC criteria";

        /// <summary>
        /// This is the prefix for the rating table citations.
        /// </summary>
        private const string Rating = "S&P Insurers Rating Methodology";

        /// <summary>A section or a table of the S&P criteria or the rating methodology.</summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>A figure from the criteria, a usage class or a rating band.</summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This is the same as the declared-factor overload, for a factor as used in a run.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// There are four confidence levels, from 99.99% down to 99.5%.
        /// </summary>
        public static readonly RegulationReference StressLevels = Section($"{Criteria}, scope and the confidence levels",
            "the requirements at four confidence levels: 99.99% (extreme stress), 99.95% (severe), " +
            "99.8% (substantial) and 99.5% (moderate)");

        /// <summary>
        /// Hybrids and debt-funded capital count only within the Table 2 limits.
        /// </summary>
        public static readonly RegulationReference TotalAdjustedCapital = Section($"{Criteria}, Table 1",
            "TAC = common shareholders' equity with the routine adjustments of Table 1 (adjusted common " +
            "equity), plus policyholder capital, hybrids and debt-funded capital within the tolerance " +
            "limits of Table 2");

        /// <summary>
        /// The limits are shares of ACE.
        /// </summary>
        public static readonly RegulationReference HybridLimits = Section($"{Criteria}, Table 2",
            "hybrid capital and debt-funded capital in TAC: at most the tolerance limits of Table 2 as a " +
            "share of ACE, and the haircut on the assets of a non-operating holding company");

        /// <summary>
        /// The diversification credit is haircut before it is deducted.
        /// </summary>
        public static readonly RegulationReference Requirement = Section($"{Criteria}, risk-based capital requirements and diversification",
            "the requirement at each level: the asset and liability risks less the diversification credit " +
            "after the haircut, plus the ring-fenced funds and the life value in force");

        /// <summary>
        /// The redundancy is TAC less the requirement. For example, TAC of 120 against 100 gives
        /// +20 and a ratio of 120%.
        /// </summary>
        public static readonly RegulationReference CapitalRatio = Section($"{Criteria}; {Rating}, Table 8",
            "the capital adequacy at each level: TAC against the requirement, the redundancy (deficiency) " +
            "and the ratio TAC ÷ requirement");

        /// <summary>
        /// For example, TAC 20% below the 99.5% requirement is Fair, and 50% below is Marginal.
        /// </summary>
        public static readonly RegulationReference CapitalAndEarnings = Section($"{Rating}, Table 8",
            "capital and earnings: Excellent where TAC covers the requirement at 99.99%, Very strong at " +
            "99.95%, Strong at 99.8%, Satisfactory at 99.5%; Fair no more than 30% and Marginal no more " +
            "than 60% below the 99.5% requirement, else Weak; Vulnerable where there is a significant risk " +
            "of breaching the regulatory minimum");

        /// <summary>
        /// The charge is set by rating, recovery category and tenor, or by loan-to-value, or by
        /// counterparty.
        /// </summary>
        public static readonly RegulationReference CreditRisk = Section($"{Criteria}, credit risk, Tables 3-13",
            "credit risk: each exposure times the charge of its rating, recovery category and tenor " +
            "(bonds and loans), its loan-to-value and status (mortgages) or its counterparty " +
            "(reinsurance, bank deposits, deposits with cedents, other chargeable assets)");

        /// <summary>
        /// These are the rating inputs for an exposure, including the fallback for an unrated
        /// issuer.
        /// </summary>
        public static readonly RegulationReference RatingInputs = Section($"{Criteria}, chart 4",
            "the rating input of an exposure: an S&P rating, another credit rating agency's rating, the " +
            "regulator's mapping, the economic risk group of an unrated issuer");

        /// <summary>
        /// The equity charge follows the market group, listed or unlisted status, and
        /// infrastructure.
        /// </summary>
        public static readonly RegulationReference EquityRisk = Section($"{Criteria}, Table 14",
            "equity risk: the market value times the charge of its market group, listed or not, and of infrastructure");

        /// <summary>
        /// The real estate charge distinguishes investment from owner-occupied property.
        /// </summary>
        public static readonly RegulationReference RealEstateRisk = Section($"{Criteria}, Table 15",
            "real estate risk: the market value times the charge of its market group, investment or owner-occupied");

        /// <summary>
        /// There are three steps in order: the company-specific mismatch, up or down without
        /// offsets, and the up losses of every segment.
        /// </summary>
        public static readonly RegulationReference InterestRateRisk = Section($"{Criteria}, interest rate risk, chart 5, Tables 16-17",
            "interest rate risk: exposure × duration mismatch × the yield stress of the currency's " +
            "category (Table 16), the larger of the up and down scenarios, by the company-specific " +
            "mismatch (step 1), the larger of up and down without offsets (step 2) or the up losses of " +
            "every segment (step 3)");

        /// <summary>
        /// Other assets take 100% and are added after diversification.
        /// </summary>
        public static readonly RegulationReference OtherAssets = Section($"{Criteria}, other asset risks",
            "other assets (not chargeable as credit, equity or real estate): 100% at each level, added " +
            "after diversification");

        /// <summary>
        /// The charges are set by line and region.
        /// </summary>
        public static readonly RegulationReference NonLifeRisk = Section($"{Criteria}, Tables 18-20",
            "non-life premium and reserve risk: the net premiums written and net loss reserves of each " +
            "line times the charges of its region (Tables 18-19); mortgage insurance (Table 20)");

        /// <summary>
        /// The fallbacks apply in order: AEP, then OEP × 1.3, then the premium proxies at 1-in-200.
        /// </summary>
        public static readonly RegulationReference NaturalCatastrophe = Section($"{Criteria}, natural catastrophe risk, chart 6, Table 10",
            "natural catastrophe risk: the modelled losses at each return period (AEP, else OEP × 1.3, " +
            "else 40% of property or 10% of total net premiums at 1-in-200) less the catastrophe premium, " +
            "plus the contingent reinsurance credit risk (Table 10)");

        /// <summary>
        /// Mortality and critical illness charges use the net amount at risk.
        /// </summary>
        public static readonly RegulationReference LifeRisk = Section($"{Criteria}, Tables 21-28",
            "life technical risk: mortality and critical illness on the net amount at risk (Tables 21-24), " +
            "disability and long-term care (Tables 25-26), longevity (Table 27) and other life (Table 28)");

        /// <summary>
        /// The pandemic charge comes with contingent reinsurance credit risk on the recoveries.
        /// </summary>
        public static readonly RegulationReference Pandemic = Section($"{Criteria}, Table 29, Table 10",
            "pandemic risk on the mortality net amount at risk, with the contingent reinsurance credit " +
            "risk on the recoveries");

        /// <summary>
        /// Long-term health, the life value in force, variable annuities and ring-fenced
        /// participating funds are covered here.
        /// </summary>
        public static readonly RegulationReference ProductSpecific = Section($"{Criteria}, Tables 30-31",
            "long-term health with aging reserves (Table 30), the life value in force (Table 31), variable " +
            "annuities and ring-fenced participating funds");

        /// <summary>
        /// There are three levels of diversification. Financial lines and variable annuities get no
        /// credit against credit and market risk.
        /// </summary>
        public static readonly RegulationReference Diversification = Section($"{Criteria}, diversification, Tables 32-36",
            "level 1: premium and reserve risk by category (Table 32); level 2: the non-life categories " +
            "(Table 33), the life risks (Table 34) and the market risks (Table 35); level 3: the risk " +
            "categories (Table 36), life technical and pandemic at the implied correlation; no credit for " +
            "financial lines or variable annuities against credit and market risk");

        /// <summary>
        /// For example, a credit of 50 becomes 35 at 99.99%.
        /// </summary>
        public static readonly RegulationReference Haircut = Section($"{Criteria}, diversification (haircuts to the diversification credit)",
            "the diversification credit is cut by 30% at 99.99%, 20% at 99.95% and 10% at 99.8%; none at 99.5%");

        /// <summary>
        /// This tags the built-in values flagged as model assumptions.
        /// </summary>
        public static readonly RegulationReference ModelAssumptions = Section($"{Criteria}",
            "built-in values that rest on a reading of the criteria or a choice they leave to the " +
            "analyst: flagged Model assumption under Factors used; replace them on the S&P tab (Factor Overrides)");
    }

    /// <summary>
    /// The Singapore RBC 2 citations (MAS Notice 133 and the Insurance (Valuation and Capital)
    /// Regulations 2004).
    /// </summary>
    public static class SgRbc
    {
        /// <summary>
        /// This is the one SGRBC overrides key.
        /// </summary>
        private const string Key = "SGRBC";

        /// <summary>The regulator's notice — the RBC framework most citations here rest on.</summary>
        private const string Notice = "MAS Notice 133";

        /// <summary>
        /// Regulation citations read under this title.
        /// </summary>
        private const string Regulations = "Insurance (Valuation and Capital) Regulations 2004";

        /// <summary>Where the notice and the regulations live.</summary>
        public const string NoticeLink = "https://www.mas.gov.sg/regulation/notices/notice-133";

        /// <summary>
        /// This is the link for citations that name the regulations rather than the notice.
        /// </summary>
        public const string RegulationsLink = "https://sso.agc.gov.sg/SL/IA1966-S498-2004";

        /// <summary>
        /// The provision reader's next address from a citation: a notice citation goes to the
        /// notice, a regulation citation (reg. 4(2), regulation 20(1)) to the regulations; a name
        /// with neither keeps no link.
        /// </summary>
        public static string Link(string citation)
        {
            // Null is treated as empty and gets no link.
            var reference = citation ?? string.Empty;
            // The notice pattern is tested first. A mixed citation such as "Regulations 2004, reg.
            // 4(11); MAS Notice 133 2.1.3" links to the notice. Any dotted paragraph number or
            // "Table n" also counts as the notice.
            if (Regex.IsMatch(reference, @"Notice\s*133|\b\d\.\d|Appendix\s*\d|Table\s*\d", RegexOptions.IgnoreCase))
            {
                // Every citation to the notice shares one page.
                return NoticeLink;
            }

            // This is reached only when nothing in the notice pattern matched.
            return Regex.IsMatch(reference, @"Valuation and Capital\) Regulations|\breg\.\s*\d|\bregulation\s*\d", RegexOptions.IgnoreCase)
                ? RegulationsLink
                : string.Empty;
        }

        /// <summary>
        /// The citation is used as written. Callers include the "MAS Notice 133" prefix themselves.
        /// </summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>
        /// Factor citations pass through unchanged under the SGRBC key.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This is the same as the declared-factor overload, for a factor as used in a run.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        // ----- the framework -----

        /// <summary>4.1.4–4.1.5: the TRR of the insurer aggregates the TRRs of the adjusted funds
        /// plus the TRR outside the insurance funds.</summary>
        public static readonly RegulationReference Trr = Section($"{Notice} 4.1.4–4.1.5 and 2.1.2",
            "total risk requirement of the insurer = Σ over the adjusted funds of their TRR, plus (an " +
            "insurer incorporated in Singapore) the TRR of the assets and liabilities outside the " +
            "insurance funds; TRR of an adjusted fund = Σ over its portfolios of √(C1² + C2²) + the " +
            "operational risk requirement");

        /// <summary>reg. 4(11) and 2.1.3: the adjusted funds.</summary>
        public static readonly RegulationReference AdjustedFunds = Section($"{Regulations}, reg. 4(11); {Notice} 2.1.3",
            "the adjusted funds: the participating fund of the Singapore policies (SIF-Par), that of " +
            "the offshore policies (OIF-Par), and the other funds (non-participating, investment-linked " +
            "and general) of the Singapore policies (SIF-Others) and of the offshore policies (OIF-Others)");

        /// <summary>4.1.2–4.1.3: the MA portfolios are non-diversifiable from each other and from the
        /// rest of the fund.</summary>
        public static readonly RegulationReference Portfolios = Section($"{Notice} 4.1.2–4.1.3",
            "within an adjusted fund each matching adjustment portfolio is non-diversifiable from the " +
            "other MA portfolios and from the rest of the fund: each has its own diversified C1 and " +
            "C2, √(C1² + C2²)");

        /// <summary>4.1.6 and 4.1.8: what is left out of the TRR.</summary>
        public static readonly RegulationReference Exclusions = Section($"{Notice} 4.1.6 and 4.1.8",
            "not in the TRR: the part of an investment-linked fund that backs the unit reserves (except " +
            "for the operational risk), the C2 of the reinsurers' share of policy liabilities, and any " +
            "asset or part of an asset excluded from the financial resources or above a " +
            "concentration limit");

        /// <summary>4.3.1.3A: the time discount factor applies on the C2 charge of an asset with
        /// less than one year to run.</summary>
        public static readonly RegulationReference TimeDiscount = Section($"{Notice} 4.3.1.3A",
            "time discount factor √(T ÷ 52), T the remaining tenor in weeks rounded up to the next " +
            "week, at most 100%, on the C2 requirements of an asset with less than one year to run " +
            "(from 31 March 2026)");

        // ----- C1 — insurance risk (4.2) -----

        /// <summary>reg. 19–20 and Section 3: the policy liabilities net of reinsurance.</summary>
        public static readonly RegulationReference PolicyLiabilities = Section($"{Regulations}, reg. 19–20; {Notice} Section 3",
            "policy liabilities net of reinsurance: the best estimate on the risk-free discount rate " +
            "(with the IP or MA) plus the provision for adverse deviation; general business at a 75% " +
            "level of sufficiency");

        /// <summary>reg. 19–20 and 4.2.7(c)(ii): the provision for adverse deviation by business
        /// type.</summary>
        public static readonly RegulationReference Pad = Section($"{Regulations}, reg. 19 and 20(1); {Notice} 4.2.7(c)(ii)",
            "provision for adverse deviation from the expected experience: life business as for the " +
            "liability net of reinsurance (reg. 20(1), 20(2)); a participating policy consistent with " +
            "the minimum condition liability; general business at 75% sufficiency (reg. 19)");

        /// <summary>reg. 19(1)(a): the general business premium liabilities.</summary>
        public static readonly RegulationReference PremiumLiability = Section($"{Regulations}, reg. 19(1)(a)",
            "premium liabilities of general business: the higher of the unearned premium reserve and the " +
            "unexpired risk reserve (both net of reinsurance)");

        /// <summary>reg. 19(1)(b): the general business claim liabilities.</summary>
        public static readonly RegulationReference ClaimLiabilities = Section($"{Regulations}, reg. 19(1)(b)",
            "claim liabilities of general business: the best estimate of the claims net of reinsurance " +
            "plus the PAD for a 75% level of sufficiency");

        /// <summary>3.3.4 and Appendix 3C: the risk-free discount rate curve.</summary>
        public static readonly RegulationReference RiskFreeCurve = Section($"{Notice} 3.3.4 and Appendix 3C",
            "risk-free discount rate: government bond rates to the last liquid point, Smith–Wilson " +
            "extrapolation over the convergence period to the ultimate forward rate " +
            "(SGD LLP 20 years, convergence 40 years, UFR 3.8%; " +
            "USD 30 / 30 / 3.8%; Table 1 for other currencies)");

        /// <summary>3.4.16–3.4.17 and Appendix 3G: the illiquidity premium and its run-off.</summary>
        public static readonly RegulationReference IlliquidityPremium = Section($"{Notice} 3.4.16–3.4.17 and Appendix 3G",
            "illiquidity premium for eligible SGD and USD whole life, endowment and annuity business: " +
            "the corporate debt weight of the fund × the IP (35 bp from " +
            "30 June 2024), in full to the LLP and amortised to " +
            "10 bp over the following 10 years");

        /// <summary>3.4.14–3.4.15: the matching adjustment and its floor.</summary>
        public static readonly RegulationReference MatchingAdjustment = Section($"{Notice} 3.4",
            "matching adjustment: a spread added to the risk-free rate for the liabilities of an " +
            "approved MA portfolio, floored at the IP of the portfolio (3.4.14–3.4.15); the MA and " +
            "IP are kept in the discount rates of the C1 and C2 requirements other than the credit " +
            "spread (3.4.18)");

        /// <summary>4.2.5–4.2.7: the policy liability risk requirement.</summary>
        public static readonly RegulationReference PolicyLiabilityRisk = Section($"{Notice} 4.2.5–4.2.7",
            "policy liability risk requirement of the life business of an adjusted fund and of each " +
            "MA portfolio = max(diversified C1 requirement for life business − the PAD of the " +
            "policies, 0)");

        /// <summary>4.2.18–4.2.28 and Table 4B: the life insurance risk design.</summary>
        public static readonly RegulationReference LifeRisk = Section($"{Notice} 4.2.18–4.2.28 and Table 4B",
            "diversified C1 for life business = √(Σ ρ × Life × Life) over mortality, longevity, " +
            "disability, dread disease, other insured events, catastrophe, expense, lapse and " +
            "conversion of options; each risk the rise in the liability of each HRG under its shock, " +
            "not below zero, summed over the HRGs of the fund or MA portfolio");

        /// <summary>
        /// The liability rise is floored at zero per HRG and taken net of reinsurance.
        /// </summary>
        public static readonly RegulationReference LifeShocks = Section($"{Notice} 4.2.19–4.2.20 and Table 4A",
            "life insurance risk of an HRG = max(liability after the Table 4A shock − liability " +
            "before it, 0), net of reinsurance; a participating fund on its minimum condition liability");

        /// <summary>
        /// Mortality rates rise by 20%. For example, q = 0.001 becomes 0.0012.
        /// </summary>
        public static readonly RegulationReference Mortality = Section($"{Notice} Table 4A", "mortality risk: +20% to the best estimate mortality rates");

        /// <summary>
        /// Mortality rates fall by 25%. For example, q = 0.001 becomes 0.00075.
        /// </summary>
        public static readonly RegulationReference Longevity = Section($"{Notice} Table 4A", "longevity risk: −25% to the best estimate mortality rates");

        /// <summary>
        /// The dread disease rate depends on whether the premium rates are guaranteed.
        /// </summary>
        public static readonly RegulationReference Morbidity = Section($"{Notice} Table 4A", "disability risk: +20% to the disability rates; dread disease and other insured " +
            "events (accident and health): +40% where the premium rates are guaranteed, +30% where not");

        /// <summary>
        /// Expenses rise by 20% in year one and 10% after.
        /// </summary>
        public static readonly RegulationReference Expense = Section($"{Notice} Table 4A", "expense risk: expenses (including inflation) +20% in the first year and " +
            "+10% thereafter");

        /// <summary>
        /// Conversion rates are stressed in both directions.
        /// </summary>
        public static readonly RegulationReference Conversion = Section($"{Notice} Table 4A", "conversion of options risk: ±50% on the conversion rates");

        /// <summary>
        /// The highest of three results counts, each floored at zero. The mass lapse is 30%, or 50%
        /// for group business.
        /// </summary>
        public static readonly RegulationReference Lapse = Section($"{Notice} 4.2.21–4.2.23", "lapse risk of an HRG: the highest of the rise in the liability with the lapse rates +50%, with them −50%, and with a mass lapse of 30% of the policies (50% for group business), each not below zero");

        /// <summary>
        /// The addition is absolute. For example, q = 0.001 becomes 0.002 for one year.
        /// </summary>
        public static readonly RegulationReference LifeCatastrophe = Section($"{Notice} 4.2.24–4.2.25", "insurance catastrophe risk: an absolute increase of 1 per 1,000 in the rate of dying over the next year, net of reinsurance");

        /// <summary>4.2.29–4.2.35 and Appendix 4A: the general business insurance risk C1.</summary>
        public static readonly RegulationReference GeneralRisk = Section($"{Notice} 4.2.29–4.2.35 and Appendix 4A",
            "C1 for general business = the premium liability risk requirement + the claim liability risk " +
            "requirement, by volatility category (low, medium, high) of Appendix 4A Tables 2–3");

        /// <summary>
        /// For example, a medium factor of 130% on URR of 100 against premium liabilities of 110
        /// gives 20.
        /// </summary>
        public static readonly RegulationReference PremiumLiabilityRisk = Section($"{Notice} 4.2.31–4.2.32, Appendix 4A Table 1",
            "premium liability risk of a volatility category = max(premium liability risk factor × " +
            "unexpired risk reserves − premium liabilities, 0); factors " +
            "124%, 130%, 136% for low, medium and high volatility");

        /// <summary>
        /// For example, a 125% factor on claims of 100 gives 25.
        /// </summary>
        public static readonly RegulationReference ClaimLiabilityRisk = Section($"{Notice} 4.2.33–4.2.34, Appendix 4A Table 1",
            "claim liability risk of a volatility category = max(claim liability risk factor × claim " +
            "liabilities − claim liabilities, 0), leaving out policies whose maximum loss is already " +
            "provided for; factors 120%, 125%, 130%");

        /// <summary>
        /// The column of the Singapore or offshore fund selects the category.
        /// </summary>
        public static readonly RegulationReference VolatilityCategory = Section($"{Notice} 4.2.35, Appendix 4A Tables 2–3",
            "volatility category of a business line: the column of the Singapore or the offshore " +
            "insurance fund; political risk by the domicile of the risk");

        /// <summary>
        /// A&amp;H sits outside the square root. This form is not used for participating funds or
        /// MA portfolios.
        /// </summary>
        public static readonly RegulationReference LifeGeneral = Section($"{Notice} 4.2.36–4.2.38",
            "C1 of an adjusted fund with life and general business = √(C1 life² + C1 general excluding " +
            "A&H²) + C1 general A&H, where capital is fungible between the funds; not for a " +
            "participating fund or an MA portfolio");

        // ----- market/counterparty risk (4.3) -----

        /// <summary>4.3.1.1: the C2 charge of an insurance fund.</summary>
        public static readonly RegulationReference C2 = Section($"{Notice} 4.3.1.1",
            "C2 = C2 misc + √(C2 market² + C2 default² + 2 × 0.5 × C2 market × C2 default)");

        /// <summary>4.3.1.2–4.3.1.4 and Tables 4C-I/4C-II: the market risk design.</summary>
        public static readonly RegulationReference MarketRisk = Section($"{Notice} 4.3.1.2–4.3.1.4, Tables 4C-I and 4C-II",
            $"market-related C2 = √(Σ ρ × Market × Market) over equity, interest rate mismatch, credit " +
            $"spread, property and foreign currency mismatch; Table 4C-I in the upward and Table 4C-II " +
            $"in the downward interest rate scenario");

        /// <summary>
        /// Participating funds and MA portfolios each choose their own scenario. The rest share the
        /// insurer-wide choice.
        /// </summary>
        public static readonly RegulationReference DominantScenario = Section($"{Notice} 4.3.1.5–4.3.1.7",
            $"the dominant interest rate scenario (up or down, the higher aggregated loss) is set for " +
            $"the insurer as a whole across the funds other than the participating funds and MA " +
            $"portfolios; each participating fund and each MA portfolio has its own");

        /// <summary>
        /// For example, A = 10 and A′ = 0 leave segment A at 10. A and B are added, not correlated.
        /// </summary>
        public static readonly RegulationReference Equity = Section($"{Notice} 4.3.2.1, Tables 4D-I and 4D-II",
            "equity investment risk = √(A² + A′² + 2 × 0.9 × A × A′) + " +
            "√(B² + B′² + 2 × 0.75 × B × B′): segment A equities listed in " +
            "developed markets 35%, B other equities 50%, " +
            "A′ and B′ qualifying infrastructure 35% and 40%");

        /// <summary>
        /// The adjustment moves the stress by +5%, −5% or −10%.
        /// </summary>
        public static readonly RegulationReference Cca = Section($"{Notice} 4.3.2.1(g), Tables 4D-III and 4D-IV",
            "counter-cyclical adjustment of the segment A and B stresses by the rolling average " +
            "year-on-year return of the STI, MSCI World or MSCI Emerging Markets index: " +
            "+5% above the upper threshold, −5% or −10% below the lower thresholds");

        /// <summary>
        /// A short position offsets its segment.
        /// </summary>
        public static readonly RegulationReference EquityDerivatives = Section($"{Notice} 4.3.2.3",
            "equity derivatives: the notional equity position in the underlying is charged as equity " +
            "(a short position offsets the segment)");

        /// <summary>
        /// Without look-through, a scheme takes 50% of its market value.
        /// </summary>
        public static readonly RegulationReference Cis = Section($"{Notice} Appendix 4B",
            "collective investment schemes: look-through to the underlying assets (paragraphs 1–3), " +
            "else 50% of the market value (paragraph 5)");

        /// <summary>
        /// Each move is capped at 200 bp. The liabilities keep their IP or MA.
        /// </summary>
        public static readonly RegulationReference InterestRate = Section($"{Notice} 4.3.3.2, Table 4E",
            "interest rate mismatch risk: the fall in the value of the assets less that of the " +
            "liabilities when the risk-free spot rates move up or down by the Table 4E share of the " +
            "rate at each term, each move at most 200 bp; the liabilities keep their IP or MA");

        /// <summary>
        /// Sovereigns of Class C or better are exempt.
        /// </summary>
        public static readonly RegulationReference CreditSpread = Section($"{Notice} 4.3.3.3, Tables 4F-I to 4F-IV",
            "credit spread risk: the fall in the value of debt securities when their spread widens by " +
            "the adjustment of their credit quality class and term; sovereigns of Class C or better " +
            "exempt; statutory boards at 50% of Class A; unrated at " +
            "Table 4F-III (infrastructure 4F-IV)");

        /// <summary>
        /// The loading is capped at the market value.
        /// </summary>
        public static readonly RegulationReference Securitisation = Section($"{Notice} Appendix 4G",
            "rated securitisations: the credit spread risk with a loading (50% " +
            "debt-based, 300% or 500% " +
            "non-debt-based) capped at the market value, and the counterparty default risk on the " +
            "product offeror; unrated securitisations and re-securitisations are non-standard " +
            "instruments");

        /// <summary>
        /// For MA portfolios only, the fall in the liabilities offsets the spread charge.
        /// </summary>
        public static readonly RegulationReference MaPrime = Section($"{Notice} 4.3.3.4–4.3.3.5, Table 4G",
            "for an MA portfolio the credit spread risk is reduced by the fall in the liabilities when " +
            "the modified matching adjustment MA′ = Σ weight × F × credit spread adjustment of the " +
            "assets (Table 4G) is added to their discount rate");

        /// <summary>
        /// Property without look-through rises from 30% to 50%.
        /// </summary>
        public static readonly RegulationReference Property = Section($"{Notice} 4.3.4", "property investment risk: 30% of immovable property; 50% of a REIT or property fund without look-through");

        /// <summary>
        /// For example, long 100 less 10% of assets of 500 leaves 50, which is charged 6.
        /// </summary>
        public static readonly RegulationReference Currency = Section($"{Notice} 4.3.5", "foreign currency mismatch risk = 12% × the foreign " +
            "currency risk exposure: max(Σ net long, Σ net short open positions) less " +
            "10% (Singapore insurance fund) or 20% " +
            "(offshore insurance fund) of the fund's assets, for each fund and MA portfolio; none " +
            "outside the insurance funds");

        /// <summary>4.3.6.1–4.3.6.3 and Table 4H: the counterparty default risk per counterparty risk
        /// class with the 6-month withdrawal period and the ageing limits.</summary>
        public static readonly RegulationReference Counterparty = Section($"{Notice} 4.3.6.1–4.3.6.3, Table 4H",
            "counterparty default risk: exposure × the charge of the counterparty risk class (A 0.5% … " +
            "G 48.5%; unrated 7.75%); deposits withdrawable within 6 months at 50%; overdue balances " +
            "beyond the ageing limits 100%; no diversification");

        /// <summary>
        /// Exchange-traded and centrally cleared contracts carry no charge.
        /// </summary>
        public static readonly RegulationReference DerivativeCounterparty = Section($"{Notice} 4.3.6.4 and Appendix 4H",
            "derivatives: credit equivalent amount = max(replacement cost, 0) + notional × the " +
            "Appendix 4H credit exposure factor, less acceptable collateral (Appendix 4F), × the " +
            "Table 4H charge; none for exchange-traded and centrally cleared contracts");

        /// <summary>
        /// This is the catch-all at 8%. Non-standard instruments take 100%.
        /// </summary>
        public static readonly RegulationReference Miscellaneous = Section($"{Notice} 4.3.7 and 4.3.1.12",
            "miscellaneous risk: 8% of the assets no other C2 " +
            "requirement charges; non-standard instruments (unrated or re-securitisations, other " +
            "structured products) 100%");

        // ----- operational risk (4.4) -----

        /// <summary>4.4.2–4.4.3: the operational risk requirement.</summary>
        public static readonly RegulationReference Operational = Section($"{Notice} 4.4.2–4.4.3",
            "operational risk of an adjusted fund = max(0, min(Σ over its insurance funds of " +
            "max(4% × GP1 + max(0, 4% × " +
            "((GP1 − GP0) − 20% × GP0)), " +
            "0.5% × the policy liability gross of reinsurance), " +
            "10% of the fund's diversified C1 and C2))");

        // ----- financial resources and the solvency ratios (5.1-5.5) -----

        /// <summary>5.1: the financial resources of the insurer and of a fund.</summary>
        public static readonly RegulationReference FinancialResources = Section($"{Notice} 5.1",
            "financial resources of the insurer = Tier 1 + Tier 2 (insurers incorporated in Singapore) " +
            "+ the regulatory adjustment; of an insurance fund, its surplus (a participating fund " +
            "its surplus account) plus the regulatory adjustment, less the reinsurance, financial " +
            "resource and asset concentration adjustments");

        /// <summary>5.2: Tier 1 and its non-fund composition.</summary>
        public static readonly RegulationReference Tier1 = Section($"{Notice} 5.2",
            "Tier 1 = the surpluses of the insurance funds and the surplus accounts of the " +
            "participating funds, plus (incorporated in Singapore) the capital outside the funds and " +
            "Additional Tier 1, less the reinsurance, financial resource and asset concentration " +
            "adjustments");

        /// <summary>5.5 and Appendix 5C: Tier 2 capital instruments.</summary>
        public static readonly RegulationReference Tier2 = Section($"{Notice} 5.5 and Appendix 5C",
            "Tier 2: capital instruments of an insurer incorporated in Singapore that meet Appendix 5C");

        /// <summary>5.6 and Appendix 5B: CET1.</summary>
        public static readonly RegulationReference Cet1 = Section($"{Notice} 5.6 and Appendix 5B",
            "CET1 = Tier 1 less Additional Tier 1 (the instruments that meet Appendix 5B)");

        /// <summary>5.7: the capital ratio tests.</summary>
        public static readonly RegulationReference CapitalRatios = Section($"{Notice} 5.7", "CET1 ratio (insurers incorporated in Singapore) at least 60% " +
            "and Tier 1 ratio at least 80% of the total risk requirements " +
            "excluding the participating funds");

        /// <summary>Appendix 5E: the regulatory adjustment = participating fund NGB + negative reserves.</summary>
        public static readonly RegulationReference RegulatoryAdjustment = Section($"{Notice} Appendix 5E A–C",
            "regulatory adjustment = the allowance for provision for non-guaranteed benefits of the " +
            "participating funds + the allowance for negative reserves");

        /// <summary>
        /// The allowance is the lower of the two amounts.
        /// </summary>
        public static readonly RegulationReference NgbAllowance = Section($"{Notice} Appendix 5E paragraph 2", "allowance for provision for non-guaranteed benefits of a participating fund: the lower of the " +
            "liability less the minimum condition liability and the non-guaranteed benefits plus their PAD");

        /// <summary>
        /// This counts as a positive regulatory adjustment.
        /// </summary>
        public static readonly RegulationReference NegativeReserves = Section($"{Notice} Appendix 5E paragraphs 4–7",
            "allowance for negative reserves: the negative reserve of an HRG remaining after the C1 shocks, " +
            "a positive regulatory adjustment");

        /// <summary>Appendix 5E paragraphs 8–9: the reinsurance adjustment.</summary>
        public static readonly RegulationReference ReinsuranceAdjustment = Section($"{Notice} Appendix 5E paragraphs 8–9",
            "reinsurance adjustment C = A × B: the reinsurers' share of the policy liabilities (less " +
            "acceptable collateral) × the Table 4H charge of the reinsurer, at most A");

        /// <summary>Appendix 5E paragraphs 13–15: the financial resource adjustment.</summary>
        public static readonly RegulationReference FinancialResourceAdjustment = Section($"{Notice} Appendix 5E paragraphs 13–15",
            "financial resource adjustment: related corporation deposits, loans and unsecured amounts × " +
            "the counterparty risk factor, charged assets, deferred tax assets, intangibles, " +
            "credit enhancement securities, related equity, less half the contingency reserves (at " +
            "most half the fund's C1)");

        /// <summary>Appendix 5E part F and Tables 2-I/2-II: the asset concentration adjustment.</summary>
        public static readonly RegulationReference AssetConcentration = Section($"{Notice} Appendix 5E F, Tables 2-I and 2-II",
            "adjustment for asset concentration: the assets above the concentration limits (shares of " +
            "the total assets less the reinsurers' share, each limit at least $5 million), deducted " +
            "from the financial resources and left out of C2");

        /// <summary>2.1.2 and 2.2.2(b): the capital adequacy ratio and its intervention level.</summary>
        public static readonly RegulationReference Car = Section($"{Notice} 2.1.2 and 2.2.2(b)",
            "capital adequacy ratio = financial resources ÷ total risk requirement, at least " +
            "100% at the " +
            "prescribed capital requirement (PCR) with paragraph 5.7 met");

        /// <summary>2.1.3, 2.2.2(a) and reg. 4(2): the per-fund solvency test.</summary>
        public static readonly RegulationReference FundSolvency = Section($"{Notice} 2.1.3 and 2.2.2(a); {Regulations}, reg. 4(2)", "fund solvency ratio of each adjusted fund = its financial resources ÷ its total " +
            "risk requirement, at least 100% (and 50% " +
            "at the MCR)");

        /// <summary>2.2.1(a): the higher solvency intervention level.</summary>
        public static readonly RegulationReference Pcr = Section($"{Notice} 2.2.1(a)",
            "the higher solvency intervention level: the TRR calibrated at 99.5% value-at-risk over one " +
            "year, the prescribed capital requirement (PCR)");

        /// <summary>2.2.1(b) and 2.2.3: the minimum capital requirement and its test.</summary>
        public static readonly RegulationReference Mcr = Section($"{Notice} 2.2.1(b) and 2.2.3",
            "minimum capital requirement = 50% of the PCR (90% " +
            "value-at-risk); CAR and each fund solvency ratio at least 50%, " +
            "and the MCR excluding the participating funds met by CET1 (or by the fund surpluses " +
            "less the adjustments)");

        /// <summary>2.1.2 and reg. 4(3): the minimum financial resources requirement.</summary>
        public static readonly RegulationReference MinimumFinancialResources = Section($"{Notice} 2.1.2; {Regulations}, reg. 4(3)",
            "the financial resources must not be lower than $5 million");

        /// <summary>reg. 4(1): the per-fund solvency surplus.</summary>
        public static readonly RegulationReference FundSurplus = Section($"{Notice} 2.2.4; {Regulations}, reg. 4(1)",
            "each insurance fund's total assets must at all times be at least its total liabilities " +
            "(surplus not below zero)");

        /// <summary>reg. 4(4)/(7)/(8): the prudential intervention actions.</summary>
        public static readonly RegulationReference Intervention = Section($"{Regulations}, reg. 4(4), 4(7) and 4(8)",
            "the insurer must notify the Authority immediately; below the PCR the Authority may direct it to restore the requirement and submit a plan; below the MCR it may also direct it to stop issuing or renewing policies");
    }

    /// <summary>The South Africa SAM citations: the Prudential Standards (FSI) under the Insurance
    /// Act 18 of 2017 — the SCR and its modules, the MCR, the technical provisions and the own
    /// funds.</summary>
    public static class Sam
    {
        /// <summary>The one overrides key for the whole SAM formula.</summary>
        private const string Key = "SAM";

        /// <summary>
        /// The FSI numbers below are interpolated into the citations, so the whole module cites one
        /// spelling.
        /// </summary>
        private const string Fsi22 = "FSI 2.2"; // the technical provisions standard

        private const string Fsi23 = "FSI 2.3"; // the own funds standard

        private const string Fsi3 = "FSI 3"; // the minimum capital requirement standard

        private const string Fsi4 = "FSI 4"; // the solvency capital requirement standard

        private const string Fsi41 = "FSI 4.1"; // the market risk standard

        private const string Fsi42 = "FSI 4.2"; // the life underwriting risk standard

        private const string Fsi43 = "FSI 4.3"; // the non-life underwriting risk standard

        private const string Fsi44 = "FSI 4.4"; // the operational risk standard

        /// <summary>
        /// This is used only by the intervention citation.
        /// </summary>
        private const string Act = "Insurance Act 18 of 2017";

        /// <summary>The document of the FSI standard a citation names; no link where it names none
        /// of the listed standards.</summary>
        public static string Link(string citation)
        {
            // Null is treated as empty. The first FSI number only is taken, so "FSI 4; FSI 4.1;
            // FSI 4.3" links to FSI 4, and "FSI 4.1 9.3" to FSI 4.1. A compact "FSI4.1" also
            // matches.
            var match = Regex.Match(citation ?? string.Empty, @"\bFSI\s*(\d(?:\.\d)?)\b", RegexOptions.IgnoreCase);
            // The key is rebuilt with one space before the lookup. A number outside the table,
            // such as FSI 5, gets no link.
            return match.Success && StandardLinks.TryGetValue("FSI " + match.Groups[1].Value, out var link)
                ? link
                : string.Empty;
        }

        /// <summary>A Solvency Assessment and Management provision.</summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>
        /// Factor citations pass through unchanged under the SAM key.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This is the same as the declared-factor overload, for a factor as used in a run.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>Where each FSI standard's text is published.</summary>
        private static readonly Dictionary<string, string> StandardLinks = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FSI 2.1"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7992",
            ["FSI 2.2"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7993",
            ["FSI 2.3"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7994",
            ["FSI 3"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7995",
            ["FSI 4"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7996",
            ["FSI 4.1"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7997",
            ["FSI 4.2"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7998",
            ["FSI 4.3"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/7999",
            ["FSI 4.4"] = "https://www.lawexplorer.co.za/StatutoryDatabase/SubordinateFile/SubordinateFileDownload/8000",
        };

        // FSI 4 — SCR structure and correlation
        /// <summary>FSI 4 5: SCR = BSCR with the operational risk and the insurance-related
        /// participations, less the loss-absorbing capacity of deferred taxes.</summary>
        public static readonly RegulationReference Scr = Section($"{Fsi4} 5",
            "SCR = BSCR + SCR_Op + SCR_Part + Adj_DT: the basic SCR, the operational risk, the " +
            "insurance-related participations and the adjustment for the loss-absorbing capacity of deferred taxes");

        /// <summary>FSI 4 6 and the correlation table: BSCR across the market, life and non-life modules.</summary>
        public static readonly RegulationReference Bscr = Section($"{Fsi4} 6",
            "BSCR = √(Σ CorrBSCR × SCR_r × SCR_c) over the market, life underwriting and non-life " +
            "underwriting modules; market–life 0.25, market–non-life 0.25, " +
            "life–non-life 0");

        /// <summary>FSI 4 Attachment 3: the insurance-related participations SCR.</summary>
        public static readonly RegulationReference Participations = Section($"{Fsi4} Attachment 3",
            "SCR_Part: the fall in basic own funds when the equity price shocks of FSI 4.1 6.11 apply to " +
            "the insurance-related participations (left out of the equity risk)");

        /// <summary>FSI 4 Attachment 5: the loss-absorbing capacity of deferred taxes.</summary>
        public static readonly RegulationReference DeferredTaxes = Section($"{Fsi4} Attachment 5",
            "Adj_DT ≤ 0: the fall in deferred taxes after an instantaneous loss of " +
            "SCR_shock = BSCR + SCR_Op + SCR_Part, at most the net deferred tax liabilities released " +
            "plus the tax on the profits expected over the next three years");

        /// <summary>FSI 4.1 4.7–4.8: the market risk correlation matrix.</summary>
        public static readonly RegulationReference MarketRisk = Section($"{Fsi41} 4.7–4.8",
            "Mkt = √(Σ CorrMkt × Mkt_r × Mkt_c) over interest rate, equity, property, spread and default, " +
            "currency, concentration and illiquidity premium; A = 0 " +
            "(nominal level increase) or 0.5 (decrease) between interest " +
            "rate and equity, property and spread; B = 0 (rand appreciation) or " +
            "0.5 (depreciation) between equity and currency");

        /// <summary>FSI 4.1 Attachment 2: the adjustment for the double-counting of the loss-absorbing capacity of technical provisions.</summary>
        public static readonly RegulationReference AdjustmentTechnicalProvisions = Section($"{Fsi41} Attachment 2",
            "Adj_SES (4.7, Attachment 2): the adjustment for the double-counting of the loss-absorbing " +
            "capacity of technical provisions, Σ max(0, −(BEL_base − BEL_min − SES_delta_BEL)) over " +
            "the funds with discretionary participation, added to the market risk");

        // FSI 4.1 — market sub-modules
        /// <summary>FSI 4.1 5: the interest rate risk module — spot curves shocked up and down, with
        /// the volatility risk.</summary>
        public static readonly RegulationReference InterestRate = Section($"{Fsi41} section 5",
            "interest rate risk: the nominal and real spot curves shocked up and down with the other " +
            "curve held (5.8, 5.10), at least one percentage " +
            "point, a nominal rate below 1% falling to " +
            "0% (5.11), combined with CorrIntCurve 0.25 and " +
            "with the volatility risk at 0.5");

        /// <summary>FSI 4.1 Attachment 3: the relative interest-rate shocks by term.</summary>
        public static readonly RegulationReference InterestShocks = Section($"{Fsi41} Attachment 3",
            "relative shocks to the nominal (Part A) and real (Part B) spot rates by term from 0.25 to " +
            "30 years: rates × (1 + s(t)), linear between the terms, the 30-year shocks beyond");

        /// <summary>FSI 4.1 5.17-5.18: the interest rate volatility risk — a 0.1 rise in the
        /// swaption implied volatilities, computed outside the tool.</summary>
        public static readonly RegulationReference InterestVolatility = Section($"{Fsi41} 5.17–5.18",
            "interest rate volatility risk: the change in own funds when the swaption implied " +
            "volatilities rise by 0.1 ÷ √t, calculated outside the tool");

        /// <summary>FSI 4.1 6: the equity market categories and their shocks.</summary>
        public static readonly RegulationReference Equity = Section($"{Fsi41} 6.9–6.11",
            "equity price risk: Global 39% (listed in the OECD or EEA), SA 43% (listed on a South African " +
            "exchange), Infrastructure 33%, Other 49%, each with its symmetric adjustment; the " +
            "categories combined at 0.75");

        /// <summary>FSI 4.1 6.12: the symmetric adjustment of the equity shock.</summary>
        public static readonly RegulationReference SymmetricAdjustment = Section($"{Fsi41} 6.12",
            "symmetric adjustment SA = min(10%, max(−10%, 50% × ((CI − AI) ÷ AI − b))): MSCI World with " +
            "b 8% (Global), FTSE/JSE All Share with b 15% (SA and Other); Infrastructure 77% of the SA adjustment");

        /// <summary>FSI 4.1 6.17: the equity volatility risk — a 15-point rise in the implied
        /// volatilities, computed outside the tool.</summary>
        public static readonly RegulationReference EquityVolatility = Section($"{Fsi41} 6.17", "equity volatility risk: the change in own funds when the implied volatilities rise by " +
            "15 points, calculated outside the tool; combined with the price risk at " +
            "0.5");

        /// <summary>FSI 4.1 Attachment 1: the look-through approach, else Other equity.</summary>
        public static readonly RegulationReference LookThrough = Section($"{Fsi41} Attachment 1",
            "collective investment schemes: look-through to the underlying assets; without it, the " +
            "scheme is Other equity");

        /// <summary>FSI 4.1 7: the property risk module.</summary>
        public static readonly RegulationReference Property = Section($"{Fsi41} 7.5", "property risk: a 25% fall in the value of property");

        /// <summary>FSI 4.1 8: the currency risk module.</summary>
        public static readonly RegulationReference Currency = Section($"{Fsi41} 8.3", "currency risk: the larger loss when every foreign currency rises 50% " +
            "or falls 30% against the rand, on the net position of each currency");

        /// <summary>FSI 4.1 9.3 and 9.15: the spread and default risk module.</summary>
        public static readonly RegulationReference SpreadDefault = Section($"{Fsi41} 9.3 and 9.15",
            "spread and default risk = spread risk + credit derivative spread risk + default risk; " +
            "default = √(type1² + 2 × 0.75 × type1 × type2 + type2²) + type3");

        /// <summary>FSI 4.1 9.12 and Attachment 4: the spread risk charges.</summary>
        public static readonly RegulationReference Spread = Section($"{Fsi41} 9.12 and Attachment 4", "spread risk of interest-bearing instruments: Σ MV × factor(credit quality step, modified " +
            "duration of 1 to 20 years) × LGD_adj (Part A, Part D); qualifying infrastructure debt at " +
            "70% (A.6); rand instruments of the South African Government or Reserve Bank at " +
            "0 (Part B.1)");

        /// <summary>FSI 4.1 9.14: the spread risk of credit derivatives, computed outside the tool.</summary>
        public static readonly RegulationReference CreditDerivatives = Section($"{Fsi41} 9.14",
            "spread risk of credit derivatives: the higher of the widening of Attachment 4 Part E and " +
            "the relative narrowing, calculated outside the tool");

        /// <summary>FSI 4.1 9.17-9.25: the type 1 default risk.</summary>
        public static readonly RegulationReference DefaultType1 = Section($"{Fsi41} 9.17–9.25",
            "type 1 default risk = min(Σ LGD, 3 × √V), V = Σ u(j,k) y(j) y(k) + " +
            "Σ v(j) z(j) with γ = 0.25 (9.18) from the probabilities of " +
            "default of the 18 credit quality steps " +
            "(0.01% … 30%), the LGD-weighted " +
            "average for a corporate group (9.19); LGD = LGD_ratio × (exposure − collateral), the " +
            "LGD_ratio of 9.22 by the nature of the exposure (45% unsecured and ranked pari passu)");

        /// <summary>FSI 4.1 9.26: the type 2 default risk.</summary>
        public static readonly RegulationReference DefaultType2 = Section($"{Fsi41} 9.26",
            $"type 2 default risk: 15% of the receivables from intermediaries and policyholders and other " +
            $"receivables, 90% of the receivables from intermediaries past due for more than three months");

        /// <summary>FSI 4.1 9.27-9.29: the type 3 default risk.</summary>
        public static readonly RegulationReference DefaultType3 = Section($"{Fsi41} 9.27–9.29",
            "type 3 default risk: cash at banks × the factor of the bank's credit quality step (9.28: " +
            "0.10% at step 1 to 15.86% at step 18); an " +
            "unrated bank at least one step below the lowest-rated South African bank (9.29)");

        /// <summary>FSI 4.1 section 10: the concentration risk.</summary>
        public static readonly RegulationReference Concentration = Section($"{Fsi41} section 10",
            "concentration risk: XS = max(0, E ÷ Assets_xl − CT) of each counterparty, E the " +
            "exposure-at-default (× LGD_ratio for debt, cash, deposits and risk mitigation, " +
            "10.6) at the rounded average " +
            "step (10.7), CT 3% (" +
            "10% for cash and short-term " +
            "deposits at South African banks, a separate counterparty) for steps 1–9 and " +
            "1.5% (" +
            "5%) for " +
            "steps 10–18; Conc = XS × g × Assets_xl; Mkt_conc = √(Σ Conc²)");

        /// <summary>FSI 4.1 10.8 and Attachment 5: the concentration factors and adjustments.</summary>
        public static readonly RegulationReference ConcentrationFactors = Section($"{Fsi41} 10.8 and Attachment 5",
            "the concentration factor g of each credit quality step (10.8: " +
            "0.12 for steps 1–6 to " +
            "0.71 for step " +
            "18, 0.73 unrated) and the " +
            "adjustments of Attachment 5: covered bonds of step 3 or better at a " +
            "15% threshold, a single property above 5% at " +
            "g 0.12, no requirement on rand exposures to the " +
            "South African Government or Reserve Bank, collective investment schemes looked through");

        /// <summary>FSI 4.1 section 11: the illiquidity premium risk.</summary>
        public static readonly RegulationReference IlliquidityRisk = Section($"{Fsi41} section 11",
            "illiquidity premium risk: the rise in the technical provisions when the illiquidity premium falls by 65%");

        /// <summary>FSI 4.2 4.9: the life underwriting risk correlation matrix.</summary>
        public static readonly RegulationReference LifeRisk = Section($"{Fsi42} 4.9",
            "Life = √(Σ CorrLife × Life_r × Life_c) over mortality, longevity, disability-morbidity, lapse, " +
            "expense, catastrophe and retrenchment (lapse–expense 0)");

        /// <summary>FSI 4.2 5.3: mortality.</summary>
        public static readonly RegulationReference Mortality = Section($"{Fsi42} 5.3", "mortality risk: a 15% permanent increase in the mortality rates");

        /// <summary>FSI 4.2 6.3: longevity.</summary>
        public static readonly RegulationReference Longevity = Section($"{Fsi42} 6.3", "longevity risk: a 10% permanent decrease in the mortality rates and " +
            "a 1% absolute increase in the future mortality improvements");

        /// <summary>FSI 4.2 7.6/7.8/7.11: disability-morbidity.</summary>
        public static readonly RegulationReference Disability = Section($"{Fsi42} 7.6, 7.8 and 7.11",
            "disability-morbidity risk = medical expense (claims ±5%, " +
            "inflation ±1 point) + income protection and lump sum (incidence +25%, " +
            "recovery −20%)");

        /// <summary>FSI 4.2 8.4-8.8: lapse.</summary>
        public static readonly RegulationReference Lapse = Section($"{Fsi42} 8.4–8.8",
            "lapse risk = max(mass lapse 40% (70% for group business), " +
            "level lapse ±50%, the combined stress of the mass lapse and the level stress)");

        /// <summary>FSI 4.2 9.4: expense.</summary>
        public static readonly RegulationReference Expense = Section($"{Fsi42} 9.4", "expense risk: a 10% increase in future expenses and expense inflation up by " +
            "max(2 points, 20%)");

        /// <summary>FSI 4.2 section 10: the catastrophe risk.</summary>
        public static readonly RegulationReference LifeCatastrophe = Section($"{Fsi42} section 10",
            "catastrophe risk: mortality 4 × min(max(0.2q + " +
            "0.105, 0.125), " +
            "0.3) ÷ 1000 and morbidity 4 × " +
            "70% × the rate ÷ 1000 each month for three months, " +
            "combined at 0.25");

        /// <summary>FSI 4.2 11.3: retrenchment.</summary>
        public static readonly RegulationReference Retrenchment = Section($"{Fsi42} 11.3", "retrenchment risk: a 50% permanent increase in the retrenchment inception rates");

        /// <summary>FSI 4.2 Attachments 1-7: the simplified calculations for business with short
        /// contract boundaries.</summary>
        public static readonly RegulationReference SimplifiedLife = Section($"{Fsi42} Attachments 1–7",
            "simplified calculations for business with short contract boundaries from the capital at " +
            "risk (CAR), the decrement rate q and the term n: mortality 0.15 × CAR × q × n × " +
            "1.1^((n − 1) ÷ 2), longevity, disability, expense, catastrophe and retrenchment");

        // FSI 4.3 — non-life underwriting risk module
        /// <summary>FSI 4.3 4.8: the non-life underwriting risk correlation matrix.</summary>
        public static readonly RegulationReference NonLifeRisk = Section($"{Fsi43} 4.8",
            "NL = √(Σ CorrNL × NL_r × NL_c) over premium and reserve, lapse and catastrophe " +
            "(premium and reserve–catastrophe 0.25, lapse 0) − " +
            "RM_SL − RM_other + IMP_SL_Other − ADJ_Lossabs + SCR_nl_fp");

        /// <summary>FSI 4.3 5.3 and 5.10-5.23: the premium and reserve risk.</summary>
        public static readonly RegulationReference PremiumReserve = Section($"{Fsi43} 5.3 and 5.10–5.23",
            "premium and reserve risk NL_pr = 3 × σ × V; V = (V_prem + V_res) × " +
            "(0.75 + " +
            "0.25" +
            " × DIV), V_prem = max(P, P_last) + FP_existing + FP_future, V_res the net claims provision; " +
            "σ of a line from its premium and reserve σ at α = 0.5");

        /// <summary>FSI 4.3 Attachment 4: the premium and reserve standard deviations.</summary>
        public static readonly RegulationReference NonLifeSigma = Section($"{Fsi43} Attachment 4",
            "the premium and reserve risk standard deviations of each (sub-)line of business of " +
            "Attachment 3 (inwards proportional reinsurance at those of the sub-line it reinsures)");

        /// <summary>FSI 4.3 Attachment 6: the inter-segment correlations.</summary>
        public static readonly RegulationReference NonLifeCorrelation = Section($"{Fsi43} Attachment 6",
            "CorrSlb, the correlations between the (sub-)lines of business: 0.75 or " +
            "0.5 between related sub-lines, 0.25 " +
            "otherwise; 18a and " +
            "18d as the sub-line they reinsure");

        /// <summary>FSI 4.3 6.3: the non-life lapse risk, computed outside the tool.</summary>
        public static readonly RegulationReference NonLifeLapse = Section($"{Fsi43} 6.3",
            "non-life lapse risk: the discontinuance of 40% of the in-force policies " +
            "and 40% fewer future policies, calculated outside the tool");

        /// <summary>FSI 4.3 7.6: the catastrophe risk.</summary>
        public static readonly RegulationReference Catastrophe = Section($"{Fsi43} 7.6", "catastrophe risk NL_CAT = √(CAT1² + CAT2²)");

        /// <summary>FSI 4.3 7.4 and 7.11: catastrophe Method 1.</summary>
        public static readonly RegulationReference CatastropheMethod1 = Section($"{Fsi43} 7.4 and 7.11",
            "catastrophe Method 1 for the South African exposures that can be segmented: the natural " +
            "catastrophe scenarios of Attachment 8 and the man-made scenarios of Attachment 9, " +
            "calculated outside the tool");

        /// <summary>FSI 4.3 7.30: catastrophe Method 2.</summary>
        public static readonly RegulationReference CatastropheMethod2 = Section($"{Fsi43} 7.30", "catastrophe Method 2: factor × the gross premium of the next 12 months for " +
            "18 events, CAT2 = √(Σ events 1–16 (c × P)² " +
            "+ (c17 × P17 + c18 × P18)²), for the exposures outside South Africa and the lines " +
            "Method 1 does not cover");

        /// <summary>FSI 4.3 4.8 and FSI 4 Attachment 2: the risk mitigation adjustments.</summary>
        public static readonly RegulationReference RiskMitigation = Section($"{Fsi43} 4.8; {Fsi4} Attachment 2",
            "RM_SL and RM_other (stop-loss and other risk mitigation not allowed for elsewhere), " +
            "ADJ_Lossabs (risk sharing), IMP_SL_Other (their impairment) and SCR_nl_fp (first-party structures)");

        /// <summary>FSI 4.4 4.5, 5.2 and 5.5: the operational risk — the premium- and provision-based
        /// charge with its growth add-on, capped at 30% of the BSCR, plus the investment business
        /// charge.</summary>
        public static readonly RegulationReference Operational = Section($"{Fsi44} 4.5, 5.2 and 5.5",
            "SCR_Op = min(30% × BSCR, Op) + OpInvestment; Op = max(Op_premiums, " +
            "Op_provisions); Op_premiums = 4% × Earn_life + " +
            "3% × Earn_NL + the growth above 1.2 × the " +
            "prior year's earned premiums; Op_provisions = 0.45% × " +
            "TP_life + 3% × TP_NL");

        /// <summary>FSI 4.4 6.1: the operational risk for investment business.</summary>
        public static readonly RegulationReference OperationalInvestment = Section($"{Fsi44} 6.1",
            "OpInvestment = Σ over the investment business categories (linked, market-related, other) " +
            "of max(25% × the annual expenses, OpAUM by the bands " +
            "R0–25 bn, 25–50 bn, 50–100 bn and " +
            "above R100 bn of the assets under management)");

        // FSI 3 — the MCR and the absolute minimum
        /// <summary>FSI 3 section 5: the MCR.</summary>
        public static readonly RegulationReference Mcr = Section($"{Fsi3} section 5", "MCR = max(min(max(MCR_linear, 25% × SCR), " +
            "45% × SCR), AMCR)");

        /// <summary>FSI 3 sections 5 and 9: the absolute minimum AMCR.</summary>
        public static readonly RegulationReference AbsoluteMinimum = Section($"{Fsi3} sections 5 and 9",
            "absolute minimum AMCR = max(R15 million (R30 million for a composite reinsurer), " +
            "25% of the annual operating expenses)");

        /// <summary>FSI 3 section 7: the life linear MCR.</summary>
        public static readonly RegulationReference McrLife = Section($"{Fsi3} section 7",
            "life linear MCR: max(6.2% × C.1.1 − 6.7% × C.1.2, the with-profit " +
            "floor) + 0.5% × C.2.1 + 1.8% × C.2.2 + 2.9% × C.3 + " +
            "0.1% × C.4 (the capital at risk)");

        /// <summary>FSI 3 section 8: the non-life linear MCR.</summary>
        public static readonly RegulationReference McrNonLife = Section($"{Fsi3} section 8",
            "non-life linear MCR: Σ over the classes of max(α × the net technical provisions, β × the net " +
            "written premiums)");

        // FSI 2.2 — the technical provisions and the risk margin
        /// <summary>FSI 2.2: the technical provisions.</summary>
        public static readonly RegulationReference TechnicalProvisions = Section($"{Fsi22}",
            "technical provisions = the best estimate (on the risk-free curve, with the illiquidity " +
            "premium where allowed) + the risk margin");

        /// <summary>FSI 2.2 13.1: the risk-free interest rate curve.</summary>
        public static readonly RegulationReference RiskFreeCurve = Section($"{Fsi22} 13.1",
            "the risk-free interest rate term structure is the PA Government Bond Curve published by the Prudential Authority");

        /// <summary>The PA Government Bond Curve: the position paper and the 2026 communication that
        /// define it.</summary>
        public static readonly RegulationReference PaCurve = Section("PA position paper on the review of the risk-free curve (2023); " +
            "Prudential Communication 11 of 2026",
            "PA Government Bond Curve: nominal zero rates bootstrapped from the overnight rate " +
            "(ZARONIA from 30 June 2026), the 3- and " +
            "6-month rates, the 9- and " +
            "12-month " +
            "forward-implied rates and the rand government bonds, extrapolated to the ultimate forward " +
            "rate at 120 years; the real curve from the " +
            "CPI-linked government bonds, real UFR 1.5%");

        /// <summary>FSI 2.2 13.7-13.9: the illiquidity premium.</summary>
        public static readonly RegulationReference IlliquidityPremium = Section($"{Fsi22} 13.7–13.9",
            "illiquidity premium: 50% of the spread on the matching " +
            "assets, at most 50 basis points, on " +
            "eligible annuities (not on foreign currency liabilities)");

        /// <summary>FSI 2.2 section 14: the risk margin.</summary>
        public static readonly RegulationReference RiskMargin = Section($"{Fsi22} section 14", "risk margin = cost-of-capital rate 6% (14.14) × Σ the " +
            "reference undertaking's SCR (14.9–14.11: underwriting risks, the default risk on the " +
            "ceded reinsurance, the operational risk and the participation risk) discounted at the " +
            "risk-free rates; simplifications allowed (14.18–14.20)");

        /// <summary>FSI 2.3 section 6: basic own funds.</summary>
        public static readonly RegulationReference OwnFunds = Section($"{Fsi23} section 6",
            "basic own funds: the excess of assets over liabilities (FSI 2.1 and 2.2 valuation) and the " +
            "subordinated liabilities, less the deductions, classified in Tier 1, 2 and 3");

        /// <summary>FSI 2.3 section 8: the deductions.</summary>
        public static readonly RegulationReference Deductions = Section($"{Fsi23} section 8",
            "deductions from own funds: 80% of intangible assets, foreseeable dividends and " +
            "distributions, and the other regulatory deductions");

        /// <summary>FSI 2.3 section 7: the ancillary own funds.</summary>
        public static readonly RegulationReference AncillaryOwnFunds = Section($"{Fsi23} section 7",
            "ancillary own funds approved by the Prudential Authority, in Tier 2");

        /// <summary>FSI 2.3 9.2: the eligibility tier limits for the SCR.</summary>
        public static readonly RegulationReference EligibilityScr = Section($"{Fsi23} 9.2", "eligible own funds for the SCR: Tier 1 at least 50% of the SCR, " +
            "Tier 3 at most 15% of the SCR, Tier 2 and Tier 3 together at most " +
            "50% of the SCR, restricted Tier 1 (other paid-in capital) at most " +
            "20% of Tier 1");

        /// <summary>FSI 2.3 9.3: the eligibility tier limits for the MCR.</summary>
        public static readonly RegulationReference EligibilityMcr = Section($"{Fsi23} 9.3", "eligible own funds for the MCR: Tier 1 at least 80% of the MCR; " +
            "basic Tier 2 for the rest; no Tier 3 or ancillary own funds");

        /// <summary>FSI 4 5 and FSI 2.3 9: the cover ratios.</summary>
        public static readonly RegulationReference CoverRatio = Section($"{Fsi4} 5; {Fsi23} 9", "SCR cover = eligible own funds ÷ SCR; MCR cover = eligible own funds for the MCR " +
            "÷ MCR; each at least 100%");

        /// <summary>The Insurance Act and the FSI 3/FSI 4 intervention ladder.</summary>
        public static readonly RegulationReference Intervention = Section($"{Act}; {Fsi3}; {Fsi4}", $"below the SCR the insurer notifies the Prudential Authority and restores the cover " +
            $"under a recovery plan; below the MCR the Authority's strongest measures apply, up to " +
            $"the withdrawal of the licence");

        /// <summary>The assumption citation tagged onto the built-in values the SAM model carries,
        /// so they reach the Assumptions tab as auditable assumption entries.</summary>
        public static readonly RegulationReference ModelAssumptions = Section($"{Fsi4}; {Fsi41}; {Fsi43}",
            "built-in values that rest on a reading of a standard or a choice it leaves to the insurer " +
            "(the LGD ratios by the nature of an exposure, the step of an unrated issuer, the sub-line " +
            "of the generic proportional reinsurance line): flagged Model assumption under Factors used; " +
            "replace them on the SAM tab (Factor Overrides)");
    }

    /// <summary>The Swiss Solvency Test citations (VAG Art. 22 ff., AVO and the FINMA Technical
    /// Descriptions): the expected shortfall target capital, the risk-bearing capital, the
    /// aggregation of the modules and the market value margin.</summary>
    public static class Sst
    {
        /// <summary>
        /// This is the one SST overrides key.
        /// </summary>
        private const string Key = "SST";

        /// <summary>
        /// This is the ordinance name cited in the article references.
        /// </summary>
        private const string Avo = "AVO (SR 961.011)"; // Ordinance on the Supervision of Insurance Undertakings

        /// <summary>
        /// This is the source for RTK, target capital, aggregation and MVM.
        /// </summary>
        private const string AggregationMvm = "FINMA, Technische Beschreibung Standardmodell Aggregation und MVM";

        /// <summary>
        /// This is the balance sheet technical description.
        /// </summary>
        private const string Balance = "FINMA, Technische Beschreibung SST-Bilanz";

        /// <summary>
        /// This is the market risk technical description.
        /// </summary>
        private const string Market = "FINMA, Technische Beschreibung Standardmodell Marktrisiko";

        /// <summary>
        /// This is the credit risk technical description.
        /// </summary>
        private const string Credit = "FINMA, Technische Beschreibung Standardmodell Kreditrisiko";

        /// <summary>
        /// This is the life technical description.
        /// </summary>
        private const string Life = "FINMA, Technische Beschreibung Standardmodell Leben";

        /// <summary>
        /// This is the non-life technical description.
        /// </summary>
        private const string NonLife = "FINMA, Technische Beschreibung Standardmodell Schaden";

        /// <summary>
        /// This is the health technical description.
        /// </summary>
        private const string Health = "FINMA, Technische Beschreibung Standardmodell Kranken";

        /// <summary>
        /// This is the scenarios technical description.
        /// </summary>
        private const string Scenarios = "FINMA, Technische Beschreibung Szenarien";

        /// <summary>Where a standard citation is read.</summary>
        public const string FinmaLink = "https://www.finma.ch/en/supervision/insurers/cross-sectoral-tools/swiss-solvency-test-sst/";

        /// <summary>The ordinance and the FINMA technical descriptions all link to the SST page above.</summary>
        public static string Link(string citation) =>
            Regex.IsMatch(citation ?? string.Empty, @"\bAVO\b|AVO-FINMA|\bVAG\b|FINMA|Technische Beschreibung|SST", RegexOptions.IgnoreCase)
                ? FinmaLink
                : string.Empty;

        /// <summary>A SST provision.</summary>
        public static RegulationReference Section(string citation, string title) => new(Key, citation, title);

        /// <summary>
        /// Factor citations pass through unchanged under the SST key.
        /// </summary>
        public static RegulationReference Factor(CanadaFactor factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// This is the same as the declared-factor overload, for a factor as used in a run.
        /// </summary>
        public static RegulationReference Factor(CanadaFactorUsed factor, string title) =>
            new(Key, factor.Citation, title);

        /// <summary>
        /// The ratio is shown only when target capital is positive.
        /// </summary>
        public static readonly RegulationReference Ratio = Section($"Art. 39 {Avo}; Art. 9b VAG",
            "SST ratio = risk-bearing capital ÷ target capital, shown when the target capital is " +
            "positive; the SST protection level is met when the ratio is at least 100%");

        /// <summary>
        /// These thresholds are used only to label the zone.
        /// </summary>
        public static readonly RegulationReference Zones = Section($"Art. 39 {Avo}; FINMA SST supervisory practice",
            "intervention thresholds of the SST ratio: 100% (protection level), " +
            "80% and " +
            "33% — Model assumption — " +
            "a reading of FINMA's supervisory practice used for the zone label only");

        /// <summary>AVO Art. 32: the risk-bearing capital.</summary>
        public static readonly RegulationReference Rtk = Section($"Art. 32 {Avo}; {AggregationMvm} §2.1.2",
            "risk-bearing capital = market-consistent assets − market-consistent liabilities (with the " +
            "MVM) − the deductions + the risk-absorbing capital instruments counted in the core and " +
            "supplementary capital");

        /// <summary>
        /// These deductions come off the risk-bearing capital.
        /// </summary>
        public static readonly RegulationReference Deductions = Section($"Art. 32 Abs. 4 {Avo}; {AggregationMvm} §2.2",
            "deductions: the planned dividend, capital repayments, certain own shares, intangible " +
            "assets and certain taxes");

        /// <summary>
        /// Only instruments approved by FINMA count.
        /// </summary>
        public static readonly RegulationReference CapitalInstruments = Section($"Art. 37 {Avo}",
            "risk-absorbing capital instruments approved by FINMA, in the core capital (Tier 1) or the " +
            "supplementary capital");

        /// <summary>AVO Art. 35-36: the target capital, the expected shortfall of the one-year
        /// change in the risk-bearing capital.</summary>
        public static readonly RegulationReference TargetCapital = Section($"Art. 35 Abs. 2 and Art. 36 {Avo}; " +
            $"{AggregationMvm} §2.1.3 and §3", "target capital = −ES at 1% of the one-year change in the discounted risk-bearing capital, " +
            "(1 + r₀,₁)⁻¹ RTK₁ − RTK₀; the expected shortfall is the mean of the 1% worst outcomes");

        /// <summary>
        /// For example, with 10,000 simulations the mean of the 100 worst outcomes, with the sign
        /// flipped, is the ES.
        /// </summary>
        public static readonly RegulationReference ExpectedShortfall = Section($"Art. 36 and Art. 22 {Avo}; {AggregationMvm} §7.1",
            "expected shortfall at α = 1% (protection level 99%): the mean of " +
            "the worst 1% of the simulated outcomes, sign flipped " +
            "(ES of a loss is positive)");

        /// <summary>The rank-reordering aggregation and its correlation matrix.</summary>
        public static readonly RegulationReference Aggregation = Section($"{AggregationMvm} §4",
            "aggregation of market, credit and insurance risk: the simulated module outcomes are " +
            "reordered by rank (Iman–Conover) with the FINMA correlation matrix (market–credit " +
            "90%, insurance–market and insurance–credit 15%, " +
            "life–non-life 25%)");

        /// <summary>
        /// Each scenario is drawn as an independent event.
        /// </summary>
        public static readonly RegulationReference ScenarioAggregation = Section($"Art. 43 {Avo}; {AggregationMvm} §5; {Scenarios}",
            "the FINMA and the insurer's own scenarios: each with its effect on the RTK and its " +
            "probability, drawn as an independent event in the simulation");

        /// <summary>Euler allocation of the expected shortfall — model assumption: FINMA reports the
        /// RTK of the module runs, the contributions are an analysis added by the app.</summary>
        public static readonly RegulationReference Contributions = Section($"{AggregationMvm} §7.1 (Euler allocation of the expected shortfall)",
            "tail contribution of a part = −mean of its change in the RTK over the 1% worst outcomes " +
            "of the total change; the contributions add up to the target capital — Model assumption — " +
            "an analysis the app adds; the SST reports the module values");

        /// <summary>AVO Art. 24, 27, 30 and AVO-FINMA Art. 3 and 5: the SST balance sheet —
        /// market-consistent assets and liabilities, the insurance liabilities discounted on the
        /// FINMA risk-free curves.</summary>
        public static readonly RegulationReference BalanceSheet = Section($"Art. 24, 27 and 30 {Avo}; Art. 3 and 5 AVO-FINMA; {Balance}",
            "SST balance sheet: market-consistent assets and liabilities; insurance liabilities = best " +
            "estimate (Art. 30 Abs. 3) + the minimum amount (MVM, Art. 30 Abs. 4), the cash flows " +
            "discounted on the FINMA risk-free curves (Art. 31)");

        /// <summary>
        /// Rates are compounded annually, and the model works in ln(1 + r). For example, 2% becomes
        /// about 1.98%.
        /// </summary>
        public static readonly RegulationReference RiskFreeCurves = Section($"Art. 31 {Avo}; {AggregationMvm} §2.3",
            "risk-free interest rates of the SST currencies as published by FINMA for the reference date " +
            "(annual compounding; the model uses ln(1 + r))");

        /// <summary>MVM = cost of capital × Σ future one-year capitals (α method life, decay method non-life) + non-hedgeable market risk.</summary>
        public static readonly RegulationReference Mvm = Section($"Art. 30 Abs. 4 {Avo}; {AggregationMvm} §6",
            "market value margin = cost of capital × Σ the discounted future one-year capitals of the " +
            "run-off (life by the α method, non-life by the decay method, health from the MVM profile) " +
            "+ the non-hedgeable market risk; the current year's cost of capital is in the target capital");

        /// <summary>
        /// The cost-of-capital rate is fixed at 6%.
        /// </summary>
        public static readonly RegulationReference CostOfCapital = Section($"{AggregationMvm} §6.1", "cost-of-capital rate 6%");

        /// <summary>Non-hedgeable market risk for life and non-life.</summary>
        public static readonly RegulationReference Nhmr = Section($"{AggregationMvm} §6.3",
            "non-hedgeable market risk in the MVM: 6% × (BẼ life + BẼ health + χ BẼ " +
            "non-life) ÷ Σ BẼ of the market risk of the run-off portfolio, χ = 0 for short-tail " +
            "non-life business");

        /// <summary>Life fixed-cost provision CHF 15 Mio. + 0.075% of the assets, at most CHF 50 Mio.</summary>
        public static readonly RegulationReference RunOff = Section($"{Life} §3.3.2",
            "life insurers: the SST fixed-cost provision in the run-off at t = 1, CHF 15 Mio. + " +
            "0.075% of the market-consistent assets at t = 0, at most CHF 50 Mio.");

        /// <summary>Expected financial result γ × Σ excess returns.</summary>
        public static readonly RegulationReference ExpectedFinancialResult = Section($"{Market} §4.2",
            "expected financial result over the risk-free return: γ × Σ the excess returns of the asset " +
            "classes × their exposures (γ 80% life, 90% other insurers), deducted from the target capital");

        // ----- SST Standard Model Market Risk -----

        /// <summary>Market risk of the instruments under the 39 simulated risk factors.</summary>
        public static readonly RegulationReference MarketRisk = Section($"{Market} §3",
            "market risk: the instruments revalued on the simulated 39 risk factors (interest rates by " +
            "currency and maturity, spreads by rating class, equity indices, real estate, hedge funds, " +
            "private equity, FX, volatility) over one year");

        /// <summary>Bonds revalued from the nominal cash flows on the risk-free curve plus the spread.</summary>
        public static readonly RegulationReference FixedIncome = Section($"{Market} §3.2.2 and Table 3",
            "fixed income: the nominal cash flows by year on the risk-free curve of the row currency " +
            "plus the implied spread of the row's rating class (GOVI, CANT, CORP, EUGO, AAA … BB)");

        /// <summary>Equities, hedge funds, private equity and real estate with the log-normal factors.</summary>
        public static readonly RegulationReference AssetPrices = Section($"{Market} §3.2.1 and Table 3",
            "asset prices: equities by region, hedge funds, private equity and Swiss real estate " +
            "(private, commercial) as log-normal changes of their factor");

        /// <summary>Δ terms for instruments without closed revaluation.</summary>
        public static readonly RegulationReference DeltaTerms = Section($"{Market} §3.3 and Table 5",
            "delta terms: linear sensitivities to the risk factors (rates by maturity band, spreads, FX, " +
            "equity, volatility) for instruments without a closed revaluation");

        /// <summary>Immaterial participations revalued by exp(σ·Z − σ²/2) − 1 with σ = 25%.</summary>
        public static readonly RegulationReference Participations = Section($"{Market} §3.2.1 (immaterial participations)",
            "immaterial participations: the value × (exp(σZ − σ²/2) − 1), σ = 25%, comonotone with the market");

        /// <summary>The Merton one-factor credit model for the rated positions.</summary>
        public static readonly RegulationReference CreditRisk = Section($"{Credit} §2",
            "credit risk: the one-factor (Merton) model for rated positions — default and migration " +
            "losses with the FINMA ρ, LGD and transition matrix — and Basel III risk weights for the " +
            "other positions (8% of the risk-weighted exposure)");

        /// <summary>The Basel III standard approach.</summary>
        public static readonly RegulationReference Basel = Section($"{Credit} §2.4–2.5",
            "Basel III standard approach: mortgages deterministic at 8% of the risk-weighted exposure, " +
            "the remainder as a centred normal; risk weights by position class (B.3 mortgages by " +
            "loan-to-value, B.6.6 other positions)");

        // ----- SST Life -----

        /// <summary>Nine life sub-risk blocks with the Table 1 correlation matrix.</summary>
        public static readonly RegulationReference LifeRisk = Section($"{Life} §4 and Table 1",
            "life risk: nine centred normal risk factors (mortality, longevity, disability, reactivation, " +
            "costs, lapses, capital option, BVG costs, BVG lapses) whose 0.5% quantile is the change in " +
            "the RTK under the prescribed shock, with the Table 1 correlations");

        /// <summary>Per-sub-risk shocks.</summary>
        public static readonly RegulationReference LifeShocks = Section($"{Life} §4.1–4.9",
            "life shocks: mortality × 1.15 (non-annuity business), longevity: mortality × 0.85 (annuities), " +
            "disability incidence × 1.25, reactivation × 0.60, costs × 1.25, lapses × 1.15 (Swiss) or × 1.25 " +
            "(foreign business), BVG lapses × 1.40 — in the adverse direction");

        // ----- SST Non-Life -----

        /// <summary>The non-life sub-risk blocks: prior-year reserves, current-year normal losses,
        /// large losses, unexpired-risk reserve.</summary>
        public static readonly RegulationReference NonLifeRisk = Section($"{NonLife} §3",
            "non-life risk: prior-year reserve risk, current-year normal losses and the unexpired-risk " +
            "reserve as lognormal blocks aggregated with the 45 × 45 correlation and the inflation shock, " +
            "plus the current-year large losses as compound Poisson–Pareto sums by line");

        /// <summary>
        /// The threshold is set per line at 0.5, 1, 2 or 5 million CHF.
        /// </summary>
        public static readonly RegulationReference NonLifeLargeLosses = Section($"{NonLife} §3.6.4 and §6.6", "large losses above the threshold (0.5, 1, 2 or 5 Mio. CHF): Poisson frequency and Pareto " +
            "severity with the FINMA defaults by line, optionally capped at the PML");

        /// <summary>
        /// The expected insurance result is deducted from the target capital.
        /// </summary>
        public static readonly RegulationReference ExpectedInsuranceResult = Section($"{NonLife} §3.8; {Health}",
            "expected insurance result of the year: premiums − costs − the expected claims " +
            "(discounted), deducted from the target capital");

        /// <summary>
        /// The two health blocks are individual health and collective daily allowance.
        /// </summary>
        public static readonly RegulationReference HealthRisk = Section($"{Health}", "health risk: individual health (EK) and collective daily allowance (KTG) as " +
            "normal or lognormal blocks with the health scenarios");

        /// <summary>The FINMA scenarios with prescribed probabilities and the insurer's own scenarios.</summary>
        public static readonly RegulationReference ScenarioDefinitions = Section(Scenarios,
            "FINMA scenarios (financial distress, pandemic, natural catastrophes, terror, reserve " +
            "deterioration and others) with their prescribed probabilities and the insurer's own scenarios");
    }
}
