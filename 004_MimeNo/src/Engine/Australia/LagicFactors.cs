using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia {
    /// <summary>
    /// The APRA LAGIC factor catalogue — Prudential Standards LPS 110–118 (life) / GPS 110–118
    /// (general). Every factor the two runners use is read from here, so the scoreboard is editable
    /// on the LAGIC tab and no cell carries a hard-coded assumption.
    ///
    /// Factors that are ordinary named factors in the Standards are exposed as named functions; the
    /// ones that are really model assumptions — the 25% lapse stress, the random and future
    /// mortality and morbidity magnitudes, the 30% tax rate, the default yields — are stored as
    /// editable named factors <b>marked as assumptions</b> and returned through those functions too,
    /// so an override still takes effect.
    /// </summary>
    public static class LagicFactors {
        /// <summary>The source attached to a factor the APRA standards provide.</summary>
        public const string Guideline = "LAGIC";

        // --- capital adequacy, GPS 110 / LPS 110 -------------------------------------
        public const string G110 = "GPS 110 (capital adequacy)";
        /// <summary>
        /// The citation strings are stored with each factor entry, so the text shown on the tab
        /// comes from the first argument supplied for a key.
        /// </summary>
        public const string G112 = "GPS 112 (measurement of capital)";

        // --- asset risk, GPS 114 / LPS 114 -------------------------------------------
        public const string G114 = "GPS 114 (asset risk charge)";

        // --- insurance risk, GPS 115 / LPS 115 ---------------------------------------
        public const string G115 = "GPS 115 (insurance risk charge)";

        // --- insurance concentration, GPS 116 ----------------------------------------
        public const string G116 = "GPS 116 (insurance concentration risk charge)";

        // --- asset concentration, GPS 117 --------------------------------------------
        public const string G117 = "GPS 117 (asset concentration risk charge)";

        // --- operational risk, GPS 118 -----------------------------------------------
        public const string G118 = "GPS 118 (operational risk charge)";

        // --- life (LPS) counterparts -------------------------------------------------
        public const string L110 = "LPS 110 (capital adequacy)";
        /// <summary>
        /// These share their text pattern with the GPS citations above.
        /// </summary>
        public const string L112 = "LPS 112 (measurement of capital)";
        /// <summary>
        /// The life citations are kept apart from the GPS ones so a factor shared across both
        /// sectors still reports the standard that matches the insurer type.
        /// </summary>
        public const string L114 = "LPS 114 (asset risk charge)";
        /// <summary>
        /// L115 cites the life insurance-risk factors below.
        /// </summary>
        public const string L115 = "LPS 115 (insurance risk charge)";
        /// <summary>
        /// L117 cites the life concentration factors.
        /// </summary>
        public const string L117 = "LPS 117 (asset concentration risk charge)";
        /// <summary>
        /// L118 cites the life operational rates.
        /// </summary>
        public const string L118 = "LPS 118 (operational risk charge)";

        /// <summary>The source attached to a factor the model supplies rather than the APRA standard.</summary>
        public const string Assumption = "Model assumption — not published by APRA; override on the LAGIC tab";

        /// <summary>
        /// The source attached to an assumption the APRA standard names but sets at an
        /// Appointed-Actuary sufficiency confidence level, so the number is the Appointed Actuary's
        /// to set rather than the model's.
        /// </summary>
        public const string ActuaryAssumption =
            "LPS 115: set by the Appointed Actuary at 99.5% sufficiency — model assumption; override on the LAGIC tab";

        /// <summary>The single stress recorded for a factor whose name is not stress-specific.</summary>
        public const string DefaultStressName = "Default";

        // ---- the factor book ---------------------------------------------------------

        private static CanadaFactor F(CanadaFactorBook b, string key, double value, string citation) =>
            b.Get(key, value, citation);

        // --- Prudential Capital Amount (GPS 110 para 10) ---

        /// <summary>
        /// The correlation assumed between asset risk and insurance risk when the two are aggregated
        /// into the PCA — 0.2 under GPS 110 (capital adequacy) and LPS 110 (capital adequacy). A
        /// general lenders' mortgage insurer uses 0.5 instead.
        /// </summary>
        public static CanadaFactor AggregationCorrelation(CanadaFactorBook b, bool life, bool lmi)
        {
            // The LMI correlation is used only for general insurers. A life insurer that is
            // flagged as LMI still gets the 0.2 factor under the LPS 110 citation.
            if (lmi && !life)
            {
                // This is a separate key, so overriding the standard correlation leaves LMI
                // unchanged.
                return F(b, "Pca.Aggregation.Correlation.Lmi", 0.5,
                    "GPS 110 (capital adequacy) (lenders mortgage insurers)");
            }
            // Life and general share the single key "Pca.Aggregation.Correlation", so an override
            // on this key changes both; only the citation differs.
            return F(b, "Pca.Aggregation.Correlation", 0.2, life ? L110 : G110);
        }

        /// <summary>
        /// The diversification benefit between asset risk and insurance risk —
        /// AR + IR − sqrt(AR² + IR² + 2ρ·AR·IR) — which both runners deduct from the stresses they sum
        /// so the PCA is neither double counted nor understated. Each component is clamped at zero.
        /// </summary>
        /// <returns>
        /// AR + IR&#160;−&#160;PCA; zero when there is no risk to benefit.
        /// </returns>
        public static double AggregationBenefit(double assetRisk, double insuranceRisk, double rho)
        {
            // Components are clamped before aggregation, so a negative stress from a runner adds
            // nothing and takes nothing away; with both at zero the benefit is exactly zero.
            double ar = System.Math.Max(0.0, assetRisk);
            double ir = System.Math.Max(0.0, insuranceRisk);
            // The inner max stops a negative ρ override from driving the radicand below zero and
            // returning NaN. With AR = 30, IR = 40 and ρ = 0.2 the PCA is sqrt(900 + 1600 + 480) ≈
            // 54.6, so the benefit is 70 − 54.6 ≈ 15.4.
            double pca = System.Math.Sqrt(System.Math.Max(0.0, ar * ar + ir * ir + 2.0 * rho * ar * ir));
            // The result is never negative for ρ of 1 or below.
            return ar + ir - pca;
        }

        /// <summary>
        /// The APRA prescribed-capital-amount floor — GPS 110 (capital adequacy),
        /// LPS 110 (capital adequacy).
        /// </summary>
        public static CanadaFactor MinimumPcaAud(CanadaFactorBook b, bool life, string insurerCategory)
        {
            if (life)
            {
                // A life insurer ignores insurerCategory; one key holds the 10 million company
                // floor.
                return F(b, "Pca.Minimum.Life", 10_000_000, L110 + " (company)");
            }
            // Category D and E general insurers file the reduced floor; the others the standard one.
            bool reduced = insurerCategory == "D" || insurerCategory == "E";
            // Any category other than exactly "D" or "E", null included, gets the 5 million
            // standard floor. The reduced key is shared by D and E while the citation names the
            // one actually passed.
            return reduced
                ? F(b, "Pca.Minimum.General.CategoryDE", 2_000_000, G110 + " (Category " + insurerCategory + ")")
                : F(b, "Pca.Minimum.General", 5_000_000, G110);
        }

        // --- Minimum capital — measurement and surplus (GPS/LPS 112) ---

        /// <summary>CET1 must be at least 60% of the PCA — GPS/LPS 112 (measurement of capital) para 11(a).</summary>
        public static CanadaFactor Cet1Minimum(CanadaFactorBook b, bool life) =>
            F(b, "Capital.Cet1.MinimumOfPca", 0.60, life ? L112 : G112);

        /// <summary>CET1 + additional Tier 1 must be at least 80% of the PCA — para 11(b).</summary>
        public static CanadaFactor Tier1Minimum(CanadaFactorBook b, bool life) =>
            F(b, "Capital.Tier1.MinimumOfPca", 0.80, life ? L112 : G112);

        /// <summary>The APRA reserve — net assets may not fall below 120% of the PCA — para 12(d)–(f).</summary>
        public static CanadaFactor NetAssetsMultiple(CanadaFactorBook b, bool life) =>
            F(b, "Capital.NetAssets.Multiple", 1.20, (life ? L112 : G112) + " para 12(d)–(f)");

        /// <summary>A life statutory fund's Tier 1 (ex Tier 2) floor — LPS 112 (statutory funds).</summary>
        public static CanadaFactor StatutoryFundTier1Minimum(CanadaFactorBook b) =>
            F(b, "Capital.StatutoryFund.ExTier2MinimumOfPca", 0.80, L112 + " (statutory funds)");

        // --- asset risk charge (GPS 114 / LPS 114) ---

        private static string Asset(bool life) => life ? L114 : G114;

        /// <summary>
        /// The Standard Asset-Risk-Charge correlation matrix — GPS 114 / LPS 114
        /// (correlation matrix). Symmetric, 1 on the diagonal, over <see cref="StressNames"/>.
        /// </summary>
        public static double[,] AssetCorrelation(CanadaFactorBook b, bool life)
        {
            // The names order must match StressNames and the definition rows, because the factor
            // keys and the matrix indices both depend on it.
            string[] names = { "RealInterest", "Inflation", "Currency", "Equity", "Property", "CreditSpread" };
            // The Standard ARC correlation matrix (same in GPS 114 and LPS 114). 6×6, symmetric,
            // 1.0 on the diagonal.
            double[,] definition =
            {
                /*   RealInt  Infl   Curr   Eq    Prop   Credit  */
                /* RealInt */ { 1.0,  0.2,  0.2,  0.2,  0.2,   0.2 },
                /* Infl    */ { 0.2,  1.0,  0.2,  0.4,  0.4,   0.2 },
                /* Curr    */ { 0.2,  0.2,  1.0,  0.6,  0.2,   0.4 },
                /* Eq      */ { 0.2,  0.4,  0.6,  1.0,  0.4,   0.8 },
                /* Prop    */ { 0.2,  0.4,  0.2,  0.4,  1.0,   0.4 },
                /* Credit  */ { 0.2,  0.2,  0.4,  0.8,  0.4,   1.0 },
            };
            // The matrix is freshly built on every call, so a caller may change it without
            // affecting the book or any later call.
            double[,] m = new double[6, 6];
            // A single citation string is used for every cell of the matrix.
            string citation = Asset(life) + " (correlation matrix)";
            // Pairs are visited once, in the order of the names array.
            for (int i = 0; i < 6; i++)
            {
                // The diagonal is set here, not read from the definition table, so 1.0 on the
                // diagonal always holds.
                m[i, i] = 1.0;
                // j starts at i + 1, so each pair is read once.
                for (int j = i + 1; j < 6; j++)
                {
                    // Only the upper triangle is read from the factor book, one key per pair in
                    // the form Asset.Correlation.A.B with A earlier in the order. The diagonal is
                    // fixed at 1, so it cannot be overridden.
                    double v = F(b, "Asset.Correlation." + names[i] + "." + names[j],
                        definition[i, j], citation).Value;
                    // Writing to both cells here means a caller never sees an asymmetric matrix.
                    m[i, j] = v;
                    // Mirroring each value keeps the matrix symmetric whatever value an override
                    // supplies. The lower triangle of the definition table is never read.
                    m[j, i] = v;
                }
            }
            // The matrix is returned as a plain array with no link back to the book.
            return m;
        }

        /// <summary>
        /// ARC = defaultCharge + sqrt[ sum over stresses of max(0, ρ × max(0,siᵢ) × max(0,siⱼ) × signᵢ × signⱼ) ].
        /// <paramref name="signs"/> gives the direction of each stress.
        /// </summary>
        public static double AggregateAssetRisk(IReadOnlyList<double> charges, IReadOnlyList<int> signs,
            double defaultCharge, double[,] correlation)
        {
            // Zero charges produce a zero sum, and the result is then just the default charge.
            double sum = 0.0;
            // The loops are fixed at 6 by 6 and never read the list lengths, so charges, signs and
            // correlation must each cover all six stresses in StressNames order; shorter inputs
            // throw an index error.
            for (int i = 0; i < 6; i++)
            {
                // Every ordered pair is included, so off-diagonal terms count twice, as the
                // quadratic form requires.
                for (int j = 0; j < 6; j++)
                {
                    // Each product is clamped at zero before it is summed, so a negatively signed
                    // pair of stresses, or a negative correlation, never reduces the total. With
                    // charges 10 and 20, ρ 0.6 and opposite signs, the cell gives max(0, −120) = 0
                    // rather than −120.
                    sum += System.Math.Max(0.0, correlation[i, j] * System.Math.Max(0.0, charges[i])
                        * System.Math.Max(0.0, charges[j]) * signs[i] * signs[j]);
                }
            }
            // The default charge is added outside the square root, so it is not diversified
            // against the six stresses. With default 5 and a sum of 100, ARC = 5 + 10 = 15.
            return System.Math.Max(0.0, defaultCharge) + System.Math.Sqrt(System.Math.Max(0.0, sum));
        }

        /// <summary>The real-interest stresses — GPS 114 / LPS 114; General and Life share these rates.</summary>
        public static double RealInterestShift(CanadaFactorBook b, bool life, double rate, bool up)
        {
            // Life and general read the same keys, so one override moves both; Asset(life) changes
            // only the citation.
            double floor = F(b, "Asset.RealInterest.RateFloor", 0.03, Asset(life)).Value;
            // Both multipliers are read on every up and down request, the cap applying to either
            // direction alike.
            double multiplier = up
                ? F(b, "Asset.RealInterest.UpMultiplier", 0.25, Asset(life)).Value
                : F(b, "Asset.RealInterest.DownMultiplier", 0.20, Asset(life)).Value;
            // The cap applies after the multiplier, so it limits both the up and the down shifts.
            double cap = F(b, "Asset.RealInterest.MaximumShift", 0.02, Asset(life)).Value;
            // A NaN or infinite rate is replaced by the floor, and any rate below the floor is
            // raised to it. With the defaults, a 2% rate moving up gives 0.03 × 0.25 = 0.75%; a
            // 10% rate gives 2.5%, which is capped at 2%.
            double baseRate = System.Math.Max(floor, double.IsFinite(rate) ? rate : floor);
            // The result is never negative for a non-negative multiplier.
            return System.Math.Min(cap, baseRate * multiplier);
        }

        /// <summary>
        /// The inflation stresses — GPS 114 / LPS 114. The down stress runs from a 0.5% minimum up
        /// to a 1% maximum, adding half the inflation rate to the minimum.
        /// </summary>
        public static double InflationShift(CanadaFactorBook b, bool life, double rate, bool up)
        {
            // The up stress is a flat amount that does not depend on the rate.
            if (up)
            {
                // The rate is ignored when the stress is up.
                return F(b, "Asset.Inflation.Up", 0.0125, Asset(life)).Value;
            }
            // The up branch above returns before these are read, so the down factors are recorded
            // only once a down stress is requested.
            double minimum = F(b, "Asset.Inflation.Down.Minimum", 0.005, Asset(life)).Value;
            double maximum = F(b, "Asset.Inflation.Down.Maximum", 0.010, Asset(life)).Value;
            // A negative or non-finite inflation rate gives the minimum instead of a down stress
            // below 0.5%.
            if (!double.IsFinite(rate) || rate < 0.0)
            {
                // A 0.5% down stress applies when the rate is unknown.
                return minimum;
            }
            // A 0.6% rate gives 0.5% + 0.3% = 0.8%. Any rate of 1% or more reaches the 1% maximum.
            return System.Math.Min(maximum, minimum + rate / 2.0);
        }

        /// <summary>The currency appreciation stress — GPS 114 / LPS 114.</summary>
        public static CanadaFactor CurrencyAppreciation(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Currency.AppreciationFall", 0.20, Asset(life) + " (AUD +25%)");

        /// <summary>The currency depreciation stress — GPS 114 / LPS 114.</summary>
        public static CanadaFactor CurrencyDepreciation(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Currency.DepreciationRise", 1.0 / 3.0, Asset(life) + " (AUD −25%)");

        /// <summary>The S&amp;P/ASX&#160;200 dividend yield assumed at the reporting date — an assumption.</summary>
        public static CanadaFactor Asx200DividendYield(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Equity.Asx200DividendYield", 0.035,
                Asset(life) + "; " + Assumption + " (S&P/ASX 200 dividend yield at the reporting date)");

        /// <summary>
        /// The equity fall — increase / (dividend yield + increase), where the increase is the
        /// dividend yield increase for listed or other equity. Returns the dividend yield increase
        /// as well, as a report must show both.
        /// </summary>
        public static double EquityFall(CanadaFactorBook b, bool life, double dividendYield, bool listed,
            out double increase)
        {
            // The increase is passed out even when the fall returns zero, so a report can show it
            // next to a zero fall.
            increase = listed
                ? F(b, "Asset.Equity.ListedYieldIncrease", 0.025, Asset(life)).Value
                : F(b, "Asset.Equity.OtherYieldIncrease", 0.030, Asset(life)).Value;
            // A negative dividend yield is treated as zero, which with a positive increase gives a
            // 100% fall.
            double base_ = System.Math.Max(0.0, dividendYield);
            // The negated comparison returns zero when the denominator is tiny and also when it is
            // NaN, so a NaN input yields no fall instead of a NaN. With yield 3.5% and the listed
            // increase 2.5%, the fall is 0.025 / 0.06 ≈ 41.7%.
            return !(base_ + increase > 1e-12) ? 0.0 : increase / (base_ + increase);
        }

        /// <summary>The default property net rental yield — assumed 0.05, overridable — an assumption.</summary>
        public static CanadaFactor DefaultPropertyYield(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Property.DefaultYield", 0.05, Asset(life) + "; " + Assumption + " (net rental yield)");

        /// <summary>The default infrastructure pre-tax earnings yield — assumed 0.06 — an assumption.</summary>
        public static CanadaFactor DefaultInfrastructureYield(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Infrastructure.DefaultYield", 0.06, Asset(life) + "; " + Assumption + " (pre-tax earnings yield)");

        /// <summary>
        /// Same shape as the equity fall, with the 2.75% property yield increase.
        /// </summary>
        public static double PropertyFall(CanadaFactorBook b, bool life, double yield, out double increase)
        {
            // There is a single key for every property.
            increase = F(b, "Asset.Property.YieldIncrease", 0.0275, Asset(life)).Value;
            // A negative rental yield is treated as zero, which gives a 100% fall.
            double base_ = System.Math.Max(0.0, yield);
            // With the default 5% rental yield the fall is 0.0275 / 0.0775 ≈ 35.5%.
            return !(base_ + increase > 1e-12) ? 0.0 : increase / (base_ + increase);
        }

        /// <summary>
        /// The credit-spread stress, by grade and spread type (Table 1): bonds, securitised assets
        /// and re-securitised assets each have their own row.
        /// </summary>
        public static CanadaFactor CreditSpread(CanadaFactorBook b, bool life, string grade, string spreadType)
        {
            // GradeIndex must return 0 to 7; the arrays below hold eight entries, and anything
            // outside that range throws here.
            int g = LagicItemCatalog.GradeIndex(grade);
            // GPS 114 (asset risk charge) — Table 1. Grade 1 (government) carries no stress.
            double[] bond = { 0, 0.006, 0.008, 0.012, 0.016, 0.020, 0.025, 0.030 };
            // All three rows share one grade index, so a grade is stressed consistently across
            // bond, securitised and re-securitised assets.
            double[] securitised = { 0, 0.010, 0.014, 0.020, 0.025, 0.030, 0.035, 0.045 };
            // This row holds the highest stresses at every grade.
            double[] reSecuritised = { 0, 0.018, 0.024, 0.032, 0.040, 0.050, 0.060, 0.075 };
            // Any spread type other than the two exact strings, null included, falls back to the
            // bond row.
            var (name, values) = spreadType switch
            {
                "Securitised" => ("Securitised", securitised),
                "Re-securitised" => ("ReSecuritised", reSecuritised),
                _ => ("Bond", bond),
            };
            // GradeKey(grade) and GradeIndex(grade) must agree. Two grade strings that map to the
            // same key share a single override in the book.
            return F(b, "Asset.CreditSpread." + name + "." + GradeKey(grade), values[g], Asset(life) + " Table 1");
        }

        /// <summary>The APRA credit-spread default equivalent factors, by grade.</summary>
        public static CanadaFactor CreditSpreadDefault(CanadaFactorBook b, bool life, string grade)
        {
            // Index 0 holds zero, in keeping with the grade-1 government row that carries no
            // stress.
            double[] values = { 0.000, 0.002, 0.006, 0.012, 0.030, 0.060, 0.100, 0.160 };
            // The key follows the same GradeKey scheme as the spread key.
            return F(b, "Asset.CreditSpread.DefaultFactor." + GradeKey(grade),
                values[LagicItemCatalog.GradeIndex(grade)], Asset(life) + " Table 1");
        }

        /// <summary>
        /// The asset's <b>default factor</b> — GPS 114 Table 2 general insurers, LPS 114 Table 3 life
        /// insurers; a general insurer's exposure to a non-APRA reinsurer takes the GPS 114 Table 3
        /// row set. Grade 1 is a government security with no default factor.
        /// </summary>
        public static CanadaFactor Default(CanadaFactorBook b, bool life, string grade, bool nonApraReinsurer)
        {
            // The index is computed before branching, so an unknown grade throws on either path.
            int g = LagicItemCatalog.GradeIndex(grade);
            // The non-APRA row applies only to general insurers. For a life insurer the flag is
            // ignored and the APRA row is used.
            if (!life && nonApraReinsurer)
            {
                // The non-APRA reinsurer row charges 2% even at index 0, where the APRA row below
                // charges nothing.
                double[] nonApra = { 0.02, 0.02, 0.04, 0.06, 0.08, 0.12, 0.20, 0.20 };
                // Cited to GPS 114 Table 3 only.
                return F(b, "Asset.Default.NonApraReinsurer." + GradeKey(grade), nonApra[g], G114 + " Table 3");
            }
            // Indices line up with the credit-spread tables: 0 is the government grade, 7 the
            // lowest grade.
            double[] apra = { 0.000, 0.02, 0.02, 0.04, 0.06, 0.08, 0.12, 0.20 };
            // Life cites LPS 114 Table 3, general cites GPS 114 Table 2.
            return F(b, "Asset.Default." + GradeKey(grade), apra[g],
                life ? L114 + " Table 3" : G114 + " Table 2");
        }

        /// <summary>An unpaid premium: 4% if the balances have not exceeded 6 months, 8% if they have.</summary>
        public static CanadaFactor UnpaidPremium(CanadaFactorBook b, bool life, bool overSixMonths) =>
            overSixMonths
                ? F(b, "Asset.Default.UnpaidPremium.Over6Months", 0.08, Asset(life))
                : F(b, "Asset.Default.UnpaidPremium.Under6Months", 0.04, Asset(life));

        /// <summary>The unclosed-business factor — GPS 114.</summary>
        public static CanadaFactor UnclosedBusiness(CanadaFactorBook b) =>
            F(b, "Asset.Default.UnclosedBusiness", 0.04, G114);

        /// <summary>The per-item default factor for related-party loans and advances — GPS 114 / LPS 114.</summary>
        public static CanadaFactor FullDefault(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Default.RelatedPartyLoans", 1.0, Asset(life));

        /// <summary>The per-item default factor for overdue reinsurance — GPS 114 / LPS 114.</summary>
        public static CanadaFactor OverdueReinsurance(CanadaFactorBook b, bool life) =>
            F(b, "Asset.Default.OverdueReinsurance", 1.0, Asset(life));

        /// <summary>
        /// The standard illiquidity-premium stress magnitude — LPS 114 — a flat
        /// 0.30%, subject to the 1.50% cap.
        /// </summary>
        public static CanadaFactor IlliquidityPremiumStress(CanadaFactorBook b) =>
            F(b, "Asset.CreditSpread.IlliquidityPremium.Increase", 0.003, L114 + " (standard illiquidity premium)");

        /// <summary>The standard illiquidity-premium cap — LPS 114 — capped at 1.50%.</summary>
        public static CanadaFactor IlliquidityPremiumCap(CanadaFactorBook b) =>
            F(b, "Asset.CreditSpread.IlliquidityPremium.Cap", 0.015, L114 + " (standard illiquidity premium)");

        /// <summary>The years used to amortise the standard illiquidity premium's asset-value fall — LPS 114 — ten years.</summary>
        public static CanadaFactor IlliquidityPremiumYears(CanadaFactorBook b) =>
            F(b, "Asset.CreditSpread.IlliquidityPremium.Years", 10, L114 + " (standard illiquidity premium)");

        /// <summary>The tax rate used for the cost measurement and the tax adjustment — a model assumption (the standard Australian corporate rate).</summary>
        public static CanadaFactor TaxRate(CanadaFactorBook b, bool life) =>
            F(b, "Asset.TaxBenefit.Rate", 0.30, Asset(life) + "; " + Assumption + " (Australian corporate tax rate)");

        /// <summary>
        /// Only the exact text "1 (government)" is special-cased; every other grade string becomes
        /// "Grade" followed by the text as given.
        /// </summary>
        private static string GradeKey(string grade) =>
            grade == "1 (government)" ? "Grade1Government" : "Grade" + grade;

        // --- insurance risk, general (GPS 115 Attachment A) ---

        /// <summary>
        /// The Insurance Multiple — GPS 115 Attachment A, Table 1 for direct business and Table 2
        /// for proportional and non-proportional reinsurance, by insurer category (A, B, otherwise C).
        /// A premiums-liability factor is <b>150%</b> of the tabled value.
        /// </summary>
        /// <param name="category">A, B, or anything else (treated as C).</param>
        /// <param name="business">"Direct (including inwards proportional treaty)", "Proportional reinsurance", or "Non-proportional reinsurance".</param>
        /// <param name="component">"Premiums liability" or "Outstanding claims".</param>
        public static CanadaFactor GeneralCapitalFactor(CanadaFactorBook b, string category, string business,
            string component)
        {
            // Any category other than "A" or "B", null included, takes row C. Line 394 maps the
            // key the same way so that these lookups share one override.
            int row = category switch { "A" => 0, "B" => 1, _ => 2 };
            // Any business string other than the two reinsurance names, null included, is treated
            // as direct.
            int col = business switch
            {
                "Proportional reinsurance" => 1,
                "Non-proportional reinsurance" => 2,
                _ => 0,
            };
            // GPS 115 Attachment A — the outer index is the business type, the inner index the
            // insurer category (A, B, C and below).
            double[,] table =
            {
                /* direct */ { 0.09, 0.11, 0.14 },
                /* proportional */ { 0.10, 0.12, 0.15 },
                /* non-proportional */ { 0.12, 0.14, 0.17 },
            };
            // A premiums-liability factor is 150% of the tabled value.
            bool premiums = component == "Premiums liability";
            // The table is indexed by business first and category second. A category B
            // non-proportional premiums liability gives 0.14 × 1.5 = 0.21.
            double value = table[col, row] * (premiums ? 1.5 : 1.0);
            // The dimension name matches the column chosen above, so the override key stays tied
            // to the table cell it replaces.
            string dim = col switch { 1 => "Proportional", 2 => "NonProportional", _ => "Direct" };
            // Only direct business cites Table 1; both reinsurance types cite Table 2.
            string citation = col == 0 ? G115 + " Attachment A Table 1" : G115 + " Attachment A Table 2";
            // The key is built from the normalised category and business names, so every string
            // that falls back to C or to direct shares one factor.
            string cat = category is "A" or "B" ? category : "C";
            // The component name in the key follows the same premiums test as the multiplier, so
            // the key always matches the value.
            return F(b, $"Insurance.General.{dim}.{cat}.{(premiums ? "PremiumsLiability" : "OutstandingClaims")}",
                value, citation);
        }

        /// <summary>GPS 116 — the 3-event horizontal aggregation factor.</summary>
        public static CanadaFactor HorizontalH3Events(CanadaFactorBook b) =>
            F(b, "Concentration.Horizontal.H3Events", 3, G116);

        /// <summary>GPS 116 — the 4-event horizontal aggregation factor.</summary>
        public static CanadaFactor HorizontalH4Events(CanadaFactorBook b) =>
            F(b, "Concentration.Horizontal.H4Events", 4, G116);

        /// <summary>GPS 116 Attachment A — the 60% LMI reinsurance cap.</summary>
        public static CanadaFactor LmiReinsuranceCap(CanadaFactorBook b) =>
            F(b, "Concentration.Lmi.ReinsuranceCap", 0.60, G116 + " Attachment A (allowable reinsurance)");

        /// <summary>GPS 116 Attachment A — the LMI floor (10% of the PML).</summary>
        public static CanadaFactor LmiFloor(CanadaFactorBook b) =>
            F(b, "Concentration.Lmi.Floor", 0.10, G116 + " Attachment A (at least 10% of the PML)");

        // --- insurance risk, life (LPS 115) ---

        /// <summary>LPS 115 — the +10% mortality-random stress (model's magnitude; see factor note).</summary>
        public static CanadaFactor MortalityRandom(CanadaFactorBook b) =>
            F(b, "Insurance.Life.MortalityRandom", 0.10, ActuaryAssumption + " (first-year mortality +10%)");

        /// <summary>LPS 115 — the +7.5% mortality-future stress (model's magnitude; see factor note).</summary>
        public static CanadaFactor MortalityFuture(CanadaFactorBook b) =>
            F(b, "Insurance.Life.MortalityFuture", 0.075, ActuaryAssumption + " (mortality +7.5% for the remaining term)");

        /// <summary>LPS 115 — the +15% morbidity-random stress (model's magnitude; see factor note).</summary>
        public static CanadaFactor MorbidityRandom(CanadaFactorBook b) =>
            F(b, "Insurance.Life.MorbidityRandom", 0.15, ActuaryAssumption + " (first-year claim incidence +15%)");

        /// <summary>LPS 115 — the +10% morbidity-future stress (model's magnitude; see factor note).</summary>
        public static CanadaFactor MorbidityFuture(CanadaFactorBook b) =>
            F(b, "Insurance.Life.MorbidityFuture", 0.10, ActuaryAssumption + " (claim incidence +10% for the remaining term)");

        /// <summary>LPS 115 — the −10% future-termination stress (model's magnitude; see factor note).</summary>
        public static CanadaFactor MorbidityTermination(CanadaFactorBook b) =>
            F(b, "Insurance.Life.MorbidityFutureTermination", 0.10,
                ActuaryAssumption + " (disability claim terminations −10% for the remaining term)");

        /// <summary>LPS 115 — the +0.5 per thousand-life pandemic mortality stress.</summary>
        public static CanadaFactor PandemicMortality(CanadaFactorBook b) =>
            F(b, "Insurance.Life.Event.MortalityAddition", 0.0005, L115 + " (pandemic: +0.5 per thousand at each age for two years)");

        /// <summary>LPS 115 — the pandemic's two-year duration.</summary>
        public static CanadaFactor PandemicYears(CanadaFactorBook b) =>
            F(b, "Insurance.Life.Event.Years", 2, L115 + " (pandemic)");

        /// <summary>LPS 115 — the −20% mortality longevity stress.</summary>
        public static CanadaFactor Longevity(CanadaFactorBook b) =>
            F(b, "Insurance.Life.Longevity", 0.20, L115 + " (mortality −20% at each age)");

        /// <summary>LPS 115 — the 25% lapse stress (model's magnitude; the direction that raises the liability). See factor note.</summary>
        public static CanadaFactor Lapse(CanadaFactorBook b) =>
            F(b, "Insurance.Life.Lapse", 0.25, ActuaryAssumption + " (lapse rates ±25%, the direction that raises the liability)");

        /// <summary>LPS 115 — the 10% expense stress.</summary>
        public static CanadaFactor Expense(CanadaFactorBook b) =>
            F(b, "Insurance.Life.Expense", 0.10, L115 + " (servicing unit costs +10%)");

        /// <summary>
        /// LPS 115 — the correlation matrix (mortality-future / morbidity-future +25%,
        /// mortality-future / longevity −25%); the other stresses are independent. 6×6, symmetric,
        /// over <see cref="LifeStressNames"/>.
        /// </summary>
        public static double[,] LifeCorrelation(CanadaFactorBook b)
        {
            // Indices follow LifeStressNames: 0 mortality future, 1 mortality random, 2 morbidity
            // future, 3 morbidity random, 4 event, 5 longevity. Only the two pairs set below are
            // correlated; every other off-diagonal cell stays at the zero the new array starts
            // with, so those stresses add in quadrature as if independent.
            double[,] m = new double[6, 6];
            // The diagonal is fixed here and is not a book factor.
            for (int i = 0; i < 6; i++) m[i, i] = 1.0;
            // Reading through F records both correlations in the book, so they appear on the tab
            // and can be overridden like any other factor.
            double morbFut = F(b, "Insurance.Life.Correlation.MortalityFuture.MorbidityFuture", 0.25, L115).Value;
            // The negative default means mortality-future and longevity partly offset each other
            // when the charges are combined.
            double longFut = F(b, "Insurance.Life.Correlation.MortalityFuture.Longevity", -0.25, L115).Value;
            // Both halves of each pair are written so the matrix stays symmetric. An override of
            // either correlation therefore moves both cells together, and CombineLife gets the
            // same result whichever way round it walks the pair.
            m[0, 2] = m[2, 0] = morbFut;
            // Index 5 is longevity, index 0 is mortality future.
            m[0, 5] = m[5, 0] = longFut;
            return m;
        }

        /// <summary>sqrt[ sum_i sum_j E_i E_j rho_ij ] over the life insurance stresses — LPS 115.</summary>
        public static double CombineLife(IReadOnlyList<double> charges, double[,] correlation)
        {
            // An empty charges list gives zero.
            double sum = 0.0;
            // Unlike AggregateAssetRisk, the loop bounds come from charges.Count and the terms are
            // not clamped, so the negative mortality-future/longevity correlation here really
            // lowers the combined charge. The correlation matrix must be at least Count by Count.
            for (int i = 0; i < charges.Count; i++)
            {
                for (int j = 0; j < charges.Count; j++)
                {
                    // Without clamping, a negative charge is multiplied as it stands, so its sign
                    // flows into the cross terms.
                    sum += correlation[i, j] * charges[i] * charges[j];
                }
            }
            // A negative total is possible only with an overridden, non-positive-definite matrix;
            // it is clamped to zero before the root so the method never returns NaN.
            return System.Math.Sqrt(System.Math.Max(0.0, sum));
        }

        // --- asset concentration (GPS 117 / LPS 117) ---

        /// <summary>GPS 117 — the short-term business regulatory floor, in AUD.</summary>
        public static CanadaFactor GeneralShortTermFloorAud(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.ShortTermFloor", 22_500_000, G117 + " Attachment A Table 2");

        /// <summary>GPS 117 — the short-term business share of capital counted (100%).</summary>
        public static CanadaFactor GeneralShortTermShare(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.ShortTermShareOfCapital", 1.0, G117 + " Attachment A Table 2");

        /// <summary>GPS 117 — the long-tail business regulatory floor, in AUD.</summary>
        public static CanadaFactor GeneralLongTermFloorAud(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.LongTermFloor", 11_200_000, G117 + " Attachment A Table 2");

        /// <summary>GPS 117 — the long-tail business share of capital counted (50%).</summary>
        public static CanadaFactor GeneralLongTermShare(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.LongTermShareOfCapital", 0.50, G117 + " Attachment A Table 2");

        /// <summary>GPS 117 — the other business share of capital counted (25%).</summary>
        public static CanadaFactor GeneralOtherShare(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.OtherShareOfCapital", 0.25, G117 + " Attachment A Table 2");

        /// <summary>GPS 117 Table 1 — the reinsurance grade 4 share (50%).</summary>
        public static CanadaFactor GeneralReinsuranceGrade4Share(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.ReinsuranceGrade4", 0.50, G117 + " Attachment A Table 1");

        /// <summary>GPS 117 Table 1 — the reinsurance grade 5–7 share (25%).</summary>
        public static CanadaFactor GeneralReinsuranceGrade5To7Share(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.General.ReinsuranceGrade5To7", 0.25, G117 + " Attachment A Table 1");

        /// <summary>LPS 117 — the fixed regulatory floor, in AUD.</summary>
        public static CanadaFactor LifeFloorAud(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.Floor", 22_000_000, L117 + " Attachment A");

        /// <summary>LPS 117 — a bank-loan exposure's share of the gross VAF (25%).</summary>
        public static CanadaFactor LifeBankShare(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.BankShareOfVaf", 0.25, L117 + " Attachment A (c), (d)");

        /// <summary>LPS 117 — an ADI-deposit exposure's share of the gross VAF (50%).</summary>
        public static CanadaFactor LifeDepositShare(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.DepositShareOfVaf", 0.50, L117 + " Attachment A (d)");

        /// <summary>LPS 117 — a reinsurer-exposure's share of the gross VAF (25%).</summary>
        public static CanadaFactor LifeReinsuranceVaf(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.ReinsuranceShareOfVaf", 0.25, L117 + " Attachment A (e)");

        /// <summary>LPS 117 — a reinsurer-exposure's share of total capital available (125%).</summary>
        public static CanadaFactor LifeReinsuranceCapital(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.ReinsuranceShareOfCapital", 1.25, L117 + " Attachment A (e)");

        /// <summary>LPS 117 — an affiliated-exposure's share of the gross VAF (12.5%).</summary>
        public static CanadaFactor LifeAffiliatedVaf(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.AffiliatedShareOfVaf", 0.125, L117 + " Attachment A (g)");

        /// <summary>LPS 117 — an affiliated-exposure's share of total capital available (62.5%).</summary>
        public static CanadaFactor LifeAffiliatedCapital(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.AffiliatedShareOfCapital", 0.625, L117 + " Attachment A (g)");

        /// <summary>LPS 117 — a traded-exposure's share of the gross VAF (5%).</summary>
        public static CanadaFactor LifeTradedVaf(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.TradedShareOfVaf", 0.05, L117 + " Attachment A (h)");

        /// <summary>LPS 117 — a traded-exposure's share of total capital available (25%).</summary>
        public static CanadaFactor LifeTradedCapital(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.TradedShareOfCapital", 0.25, L117 + " Attachment A (h)");

        /// <summary>LPS 117 — an "other" exposure's share of the gross VAF (2.5%).</summary>
        public static CanadaFactor LifeOtherVaf(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.OtherShareOfVaf", 0.025, L117 + " Attachment A (i)");

        /// <summary>LPS 117 — an "other" exposure's share of total capital available (12.5%).</summary>
        public static CanadaFactor LifeOtherCapital(CanadaFactorBook b) =>
            F(b, "Concentration.Asset.Life.OtherShareOfCapital", 0.125, L117 + " Attachment A (i)");

        // --- operational risk (GPS 118 / LPS 118) ---

        /// <summary>GPS 118 — the operational risk rate: 2% for inwards reinsurance business, 3% for other business.</summary>
        public static CanadaFactor GeneralOperational(CanadaFactorBook b, bool inwards) =>
            inwards
                ? F(b, "Operational.General.InwardsReinsurance", 0.02, G118 + " (inwards reinsurance business)")
                : F(b, "Operational.General.Direct", 0.03, G118 + " (other business)");

        /// <summary>GPS 118 / LPS 118 — the 20% growth threshold.</summary>
        public static CanadaFactor GrowthThreshold(CanadaFactorBook b, bool life) =>
            F(b, "Operational.GrowthThreshold", 0.2, life ? L118 : G118);

        /// <summary>LPS 118 — α for risk business: 3%, or 2% for a specialist reinsurer.</summary>
        public static CanadaFactor LifeRiskAlpha(CanadaFactorBook b, bool specialistReinsurer) =>
            specialistReinsurer
                ? F(b, "Operational.Life.Risk.SpecialistReinsurer", 0.02, L118 + " (α, specialist reinsurer)")
                : F(b, "Operational.Life.Risk", 0.03, L118 + " (α)");

        /// <summary>LPS 118 — β for investment and other business: 0.25%, or 0.15% for a specialist reinsurer.</summary>
        public static CanadaFactor LifeOtherBeta(CanadaFactorBook b, bool specialistReinsurer) =>
            specialistReinsurer
                ? F(b, "Operational.Life.InvestmentAndOther.SpecialistReinsurer", 0.0015, L118 + " (β, specialist reinsurer)")
                : F(b, "Operational.Life.InvestmentAndOther", 0.0025, L118 + " (β)");

        /// <summary>
        /// GPS 118 — rate × (max(GP₁, net liabilities) + max(0, |GP₁ − GP₀| − threshold × GP₀)).
        /// In Australian dollars.
        /// </summary>
        public static double OperationalPremiumBased(double rate, double gp1, double gp0, double netLiabilities,
            double threshold) =>
            rate * (System.Math.Max(gp1, netLiabilities) + System.Math.Max(0.0, System.Math.Abs(gp1 - gp0) - threshold * gp0));

        /// <summary>
        /// LPS 118 — β × (net liabilities + the excess of GP₁ and of payments over threshold × prior
        /// gross liabilities), each term floored at zero.
        /// </summary>
        public static double OperationalLiabilityBased(double beta, double netLiabilities, double gp1,
            double priorGrossLiabilities, double payments, double threshold) =>
            beta * (System.Math.Max(0.0, netLiabilities) + System.Math.Max(0.0, gp1 - threshold * priorGrossLiabilities)
                + System.Math.Max(0.0, payments - threshold * priorGrossLiabilities));

        /// <summary>
        /// The Standard Asset-Risk-Charge stress names, in the order of the asset correlation matrix.
        /// </summary>
        public static readonly IReadOnlyList<string> StressNames =
        [
            "Real interest rates", "Expected inflation", "Currency", "Equity", "Property", "Credit spreads",
        ];

        /// <summary>The (6) insurance-risk stress names used for LPS 115, in report order.</summary>
        public static readonly IReadOnlyList<string> LifeStressNames =
        [
            "Mortality future", "Mortality random", "Morbidity future", "Morbidity random", "Event", "Longevity",
        ];
    }
}
