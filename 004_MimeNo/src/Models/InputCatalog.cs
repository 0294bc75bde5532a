/*
 * Supplies the fixed pick lists used for asset and liability inputs, plus a simple yearly
 * projection of an insurance liability book. InputCatalog mostly re-exposes arrays from other
 * catalog classes and adds inline lists of its own. InsuranceLiabilityProjectionEngine.Project
 * reads an InsuranceLiabilityTermsInput, rolls the policy count forward one year at a time and
 * records each year's benefits, expenses, income and reinsurance effects as an
 * InsuranceLiabilityProjectionPoint. Once the loop ends it sums those points into undiscounted
 * totals, factor-based capital charges and a cost-of-capital risk margin proxy on an
 * InsuranceLiabilityProjectionResult. Two private helpers turn each year's gross loss into a
 * reinsurance recovery and a reinsurance premium, depending on the treaty type.
 */
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models
{
    /// <summary>
    /// Fields such as DirectLoanMortgageSubTypes are assigned once from other catalog classes
    /// during type initialisation, whereas AssetCicCodes and ConcentrationTreatments are
    /// expression-bodied properties that read AssetRegulatoryCatalog on every access.
    /// </summary>
    public static class InputCatalog
    {
        public static IReadOnlyList<string> AssetCicCodes => AssetRegulatoryCatalog.CicCodes;
        public static IReadOnlyList<string> ConcentrationTreatments => AssetRegulatoryCatalog.ConcentrationTreatments;
        /// <summary>
        /// Null or whitespace returns false; otherwise the match ignores case but not surrounding
        /// spaces, so "corporate bond" matches and " Corporate bond" does not.
        /// </summary>
        public static bool IsFixedIncomeAsset(string? assetClass) => !string.IsNullOrWhiteSpace(assetClass) && FixedIncomeAssetCategories.Contains(assetClass, StringComparer.OrdinalIgnoreCase);
        public static readonly string[] AssetCategories =
{
"Cash / deposit","Sovereign bond","Nominal gilt","Inflation-linked gilt","US Treasury","US TIPS","Covered bond","Corporate bond",
"Infrastructure debt","Direct loan / mortgage","Structured / optional fixed income","Securitisation tranche","Fund / CIU","Equity","Property","Alternative / ILS","Other asset"
};
        /// <summary>
        /// Every entry here also appears in AssetCategories; cash, funds, equity, property,
        /// alternatives and other assets are left out, so IsFixedIncomeAsset returns false for
        /// them.
        /// </summary>
        public static readonly string[] FixedIncomeAssetCategories =
        {
            "Sovereign bond","Nominal gilt","Inflation-linked gilt","US Treasury","US TIPS","Covered bond","Corporate bond",
            "Infrastructure debt","Direct loan / mortgage","Structured / optional fixed income","Securitisation tranche"
        };

        public static readonly string[] DirectLoanMortgageSubTypes = DirectLoanMortgageCatalog.SubTypes;
        public static readonly string[] DirectLoanMortgageCicCodes = DirectLoanMortgageCatalog.CicCodes;
        public static readonly string[] DirectLoanMortgageRepaymentTypes = DirectLoanMortgageCatalog.RepaymentTypes;
        public static readonly string[] DirectLoanMortgageCollateralTypes = DirectLoanMortgageCatalog.CollateralTypes;
        public static readonly string[] StructuredOptionalFixedIncomeSubTypes = StructuredOptionalFixedIncomeCatalog.SubTypes;
        public static readonly string[] StructuredOptionalFixedIncomeCicCodes = StructuredOptionalFixedIncomeCatalog.CicCodes;
        public static readonly string[] StructuredOptionalFixedIncomeOptionTypes = StructuredOptionalFixedIncomeCatalog.OptionTypes;
        public static readonly string[] StructuredOptionalFixedIncomeSeniorityTypes = StructuredOptionalFixedIncomeCatalog.SeniorityTypes;
        public static readonly string[] StructuredOptionalFixedIncomeUnderlyingRiskTypes = StructuredOptionalFixedIncomeCatalog.UnderlyingRiskTypes;
        public static readonly string[] AlternativeInvestmentSubTypes = AlternativeInvestmentCatalog.SubTypes;
        public static readonly string[] AlternativeInvestmentCicCodes = AlternativeInvestmentCatalog.CicCodes;
        public static readonly string[] AlternativeInvestmentWrapperTypes = AlternativeInvestmentCatalog.WrapperTypes;
        public static readonly string[] AlternativeInvestmentLiquidityTiers = AlternativeInvestmentCatalog.LiquidityTiers;
        public static readonly string[] AlternativeInvestmentTriggerTypes = AlternativeInvestmentCatalog.TriggerTypes;
        public static readonly string[] AlternativeInvestmentPerils = AlternativeInvestmentCatalog.Perils;
        public static readonly string[] AlternativeInvestmentCatastropheModules = AlternativeInvestmentCatalog.CatastropheModules;
        public static readonly string[] SecuritiesFinancingTransactionTypes = SecuritiesFinancingTransactionCatalog.TransactionTypes;
        public static readonly string[] SecuritiesFinancingRateTypes = SecuritiesFinancingTransactionCatalog.RateTypes;
        public static readonly string[] SecuritiesFinancingDayCountConventions = SecuritiesFinancingTransactionCatalog.DayCountConventions;
        public static readonly string[] SecuritiesFinancingCollateralTypes = SecuritiesFinancingTransactionCatalog.CollateralTypes;
        public static readonly string[] SecuritiesFinancingLegalAgreements = SecuritiesFinancingTransactionCatalog.LegalAgreements;
        public static readonly string[] SecuritiesFinancingCounterpartyTreatments = SecuritiesFinancingTransactionCatalog.CounterpartyTreatments;
        public static readonly string[] FundTypes = { "Bond Fund", "Equity Fund", "Mixed Fund", "Money Market Fund", "Property Fund", "Infrastructure Fund", "Private Equity Fund", "Hedge / Alternative Fund", "Private Credit Fund", "Residential Mortgage Fund", "Commercial Mortgage Fund", "Commodity Fund", "ILS Fund", "ETF", "Fund of Funds", "Other Fund" };
        public static readonly string[] FundLookThroughModes = MimeNo.Models.FundLookThroughModes.All;
        public static readonly string[] LiabilityCategories =
        {
            "Life annuities","Participating","Protection","Unit-linked","Health","Non-Life","Other liability"
        };
        public static readonly string[] Currencies =
            { "GBP", "EUR", "USD", "JPY", "CHF", "CAD", "AUD", "NZD", "SEK", "NOK", "DKK", "ZAR" };

        public static readonly int[] Frequencies = { 1, 2, 4, 12 };
        public static readonly int[] CqsValues = { 0, 1, 2, 3, 4, 5, 6, 9 };
        public static readonly string[] RatingValues = { "AAA","AA+","AA","AA-","A+","A","A-","BBB+","BBB","BBB-","BB+","BB","BB-","B+","B","B-","CCC+","CCC","CCC-","CC","C","D","NR","Aaa","Aa1","Aa2","Aa3","A1","A2","A3","Baa1","Baa2","Baa3","Ba1","Ba2","Ba3","B1","B2","B3","Caa1","Caa2","Caa3","Ca" };
        /// <summary>
        /// Holds the same two strings as CashflowSpecificationTypes.Generated and ExplicitSchedule,
        /// which that class compares case-insensitively after trimming.
        /// </summary>
        public static readonly string[] ValuationCashflowSources =
        {
            "Generated",
            "Explicit schedule"
        };

        public static readonly string[] InflationIndexTypes =
{
    "RPI",
    "CPI",
    "CPIH",
    "CPI-U"
};

        public static readonly int[] IndexationLags =
        {
    3,
    8
};

        public static readonly string[] GiltRoundingModes =
{
    "Nearest",
    "Down"
};

        public static readonly string[] CashflowOwnerTypes =
{ "Asset", "Liability" };

        public static readonly string[] CashflowScenarioValues = CashflowScenarios.ExplicitCashflow;

        public static readonly string[] SpreadTreatments =
        {
            "No spread treatment",
            "Regular rated bond/loan",
            "Internally assessed bond/loan",
            "Unrated uncollateralised",
            "Unrated collateralised",
            "Covered bond",
            "Sovereign domestic-currency rated",
            "Regional/local authority (CQS2 table)",
            "Zero-rated sovereign/public-sector exposure",
            "Unrated insurer - MCR met",
            "Unrated insurer - MCR failed",
            "Equivalent third-country insurer / compliant unrated bank",
            "Qualifying infrastructure project",
            "Qualifying infrastructure project unrated",
            "Qualifying infrastructure corporate",
            "Qualifying infrastructure corporate unrated",
            "Senior STS securitisation",
            "Non-senior STS securitisation",
            "Senior STS securitisation unrated",
            "Non-senior STS securitisation unrated",
            "Resecuritisation rated",
            "Senior non-STS securitisation",
            "Non-senior non-STS securitisation",
            "Other securitisation unrated",
            "Qualifying residential mortgage"
        };

        /// <summary>
        /// These get-only properties are built once at type initialisation, so every read returns
        /// the same array, typed as IReadOnlyList.
        /// </summary>
        public static IReadOnlyList<string> PriceQuoteBases { get; } = new[]
        {
            "Dirty price",
            "Clean price",
            "Real clean price"
        };

        public static IReadOnlyList<string> DayCountConventions { get; } = new[]
        {
            "ACT/ACT ICMA",
            "ACT/ACT ISDA",
            "ACT/365F",
            "ACT/360",
            "30/360 US",
            "30E/360",
            "30E/360 ISDA"
        };

        public static IReadOnlyList<string> BusinessDayConventions { get; } = new[]
        {
            "Unadjusted",
            "Following",
            "Modified following",
            "Preceding",
            "Modified preceding"
        };

        public static IReadOnlyList<string> FinancialCentres { get; } = new[]
        {
            "Auto by currency",
            "Weekend only",
            "London",
            "New York (Federal Reserve)",
            "TARGET",
            "Tokyo",
            "Zurich (SIC)",
            "Toronto",
            "Sydney (RITS)",
            "Auckland",
            "Stockholm",
            "Oslo",
            "Copenhagen"
        };

        public static IReadOnlyList<string> ExCouponConventions { get; } = new[]
        {
            "Auto by product",
            "None",
            "Custom business days"
        };
    }

    /// <summary>
    /// Plain settable inputs that Project reads. The defaults give one policy aged 50 over 30 years
    /// with 1% mortality and 5% lapse, but Enabled starts false, so Project returns an empty result
    /// until it is set.
    /// </summary>
    public sealed class InsuranceLiabilityTermsInput
    {
        public bool Enabled { get; set; }
        public string ProjectionMode { get; set; } = "Legacy runoff / explicit cashflows";
        public string ProductArchetype { get; set; } = "Other";
        public string UnderwritingModule { get; set; } = "Life";
        public DateTime? ContractBoundaryDate { get; set; }
        public int ProjectionYears { get; set; } = 30;
        public double PolicyCount { get; set; } = 1d;
        public double InitialAverageAge { get; set; } = 50d;
        public int DeferralYears { get; set; }
        public double GuaranteedBenefitPerPolicy { get; set; }
        public double DiscretionaryBenefitRate { get; set; }
        public double PremiumPerPolicy { get; set; }
        public double ExpensePerPolicy { get; set; }
        public double ExpenseInflationRate { get; set; } = 0.025d;
        public double MortalityRate { get; set; } = 0.01d;
        public double AnnualMortalityImprovement { get; set; }
        public double LongevityImprovement { get; set; }
        public double LapseRate { get; set; } = 0.05d;
        public double MorbidityIncidenceRate { get; set; }
        public double MorbidityRecoveryRate { get; set; }
        public double DisabilityBenefitPerPolicy { get; set; }
        public double InitiallyDisabled { get; set; }
        public double SurrenderValuePercent { get; set; }
        public double OptionGuaranteeCostRate { get; set; }
        public double UnitLinkedFundValuePerPolicy { get; set; }
        public double UnitLinkedAnnualChargeRate { get; set; }
        public double? IndexationFloor { get; set; }
        public double? IndexationCap { get; set; }
        public string IndexationIndex { get; set; } = string.Empty;
        public double? InflationVolatility { get; set; }
        public double AccountValuePerPolicy { get; set; }
        public double GuaranteedRate { get; set; }
        public double? ParticipationRate { get; set; }
        public double FundEquityShare { get; set; }
        public double? FundVolatility { get; set; }
        public bool FundFromHoldings { get; set; }
        public double? AssetSharePerPolicy { get; set; }
        public double NonLifePremiumProvision { get; set; }
        public double NonLifeClaimsProvision { get; set; }
        /// <summary>
        /// Share of the remaining non-life claims provision paid out each year; with 0.25 and a
        /// provision of 100, the payouts are 25, 18.75, 14.0625 and so on.
        /// </summary>
        public double ClaimsRunoffRate { get; set; } = 0.25d;
        public string ReinsuranceTreatyType { get; set; } = "None";
        public string ReinsuranceCounterparty { get; set; } = string.Empty;
        public int ReinsuranceCounterpartyCqs { get; set; } = 3;
        public double CededShare { get; set; }
        public double Attachment { get; set; }
        public double TreatyLimit { get; set; }
        public int ReinstatementCount { get; set; }
        public double ReinstatementPremiumRate { get; set; }
        /// <summary>
        /// Clamped to [0,1] and multiplied into every treaty recovery; the default of 1 leaves
        /// recoveries unchanged.
        /// </summary>
        public double RecoveryProbability { get; set; } = 1d;
        public double CounterpartyDefaultProbability { get; set; }
        public double CounterpartyRecoveryRate { get; set; } = 0.5d;
        public int RecoveryLagMonths { get; set; }
        public int TimingDifferenceMonths { get; set; }
        public double CostOfCapitalRate { get; set; } = 0.06d;
        public double RiskMarginDurationYears { get; set; } = 5d;
        public string ModellingNotes { get; set; } = string.Empty;
    }

    /// <summary>
    /// One projected year, init-only so it cannot be altered once added to a result. NetOutflow
    /// equals GrossOutflow minus ReinsuranceRecovery plus CounterpartyDefaultLoss and
    /// ReinsurancePremium.
    /// </summary>
    public sealed class InsuranceLiabilityProjectionPoint
    {
        public int Year { get; init; }
        public DateTime Date { get; init; }
        public double OpeningPolicies { get; init; }
        public double ClosingPolicies { get; init; }
        public double GuaranteedBenefits { get; init; }
        public double DiscretionaryBenefits { get; init; }
        public double Expenses { get; init; }
        public double Premiums { get; init; }
        public double Surrenders { get; init; }
        public double MortalityBenefits { get; init; }
        public double MorbidityBenefits { get; init; }
        public double OptionsAndGuarantees { get; init; }
        public double GrossOutflow { get; init; }
        public double ReinsuranceRecovery { get; init; }
        public double ReinsurancePremium { get; init; }
        public double CounterpartyDefaultLoss { get; init; }
        public double NetOutflow { get; init; }
    }

    /// <summary>
    /// Points is filled first; the totals and capital figures are set from those points after the
    /// yearly loop finishes.
    /// </summary>
    public sealed class InsuranceLiabilityProjectionResult
    {
        public List<InsuranceLiabilityProjectionPoint> Points { get; } = new();
        public double GrossUndiscounted { get; set; }
        public double CededUndiscounted { get; set; }
        public double NetUndiscounted { get; set; }
        public double MortalityScr { get; set; }
        public double LongevityScr { get; set; }
        public double MorbidityScr { get; set; }
        public double LapseScr { get; set; }
        public double ExpenseScr { get; set; }
        public double CatastropheScr { get; set; }
        public double PremiumReserveScr { get; set; }
        public double ReinsuranceCounterpartyScr { get; set; }
        public double RiskMarginProxy { get; set; }
    }

    public static class InsuranceLiabilityProjectionEngine
    {
        public static InsuranceLiabilityProjectionResult Project(InsuranceLiabilityTermsInput t, DateTime valuationDate)
        {
            var result = new InsuranceLiabilityProjectionResult();
            // A disabled input, a zero or negative horizon, or no policies returns a result with
            // no points and every total at zero.
            if (!t.Enabled || t.ProjectionYears <= 0 || t.PolicyCount <= 0d) return result;
            double inForce = t.PolicyCount;
            double disabled = Math.Max(0d, t.InitiallyDisabled);
            double claims = Math.Max(0d, t.NonLifeClaimsProvision);
            // Years to the contract boundary use 365.25-day years, are rounded up and are floored
            // at 0, so a boundary 400 days ahead gives ceil(1.095) = 2 and a past boundary gives
            // 0; with no boundary, the full ProjectionYears is used.
            int boundaryYears = t.ContractBoundaryDate.HasValue ? Math.Max(0, (int)Math.Ceiling((t.ContractBoundaryDate.Value - valuationDate).TotalDays / 365.25d)) : t.ProjectionYears;
            // The loop always runs at least one year, even when the boundary has passed; for
            // example, ProjectionYears 30 with boundaryYears 2 gives n = 2.
            int n = Math.Min(Math.Max(1, t.ProjectionYears), Math.Max(1, boundaryYears));
            for (int y = 1; y <= n; y++)
            {
                double opening = inForce;
                double age = t.InitialAverageAge + y - 1d;
                // The base rate is reduced each year by both improvement rates, raised by 6% for
                // each year of age above 60, then clamped to [0,1]; a rate of 0.01 with no
                // improvement at age 62 gives 0.01 × 1.06² ≈ 0.01124.
                double mort = Math.Clamp(t.MortalityRate * Math.Pow(1d - t.AnnualMortalityImprovement - t.LongevityImprovement, y - 1) * Math.Pow(1.06d, Math.Max(0d, age - 60d)), 0d, 1d);
                double lapse = Math.Clamp(t.LapseRate, 0d, 1d);
                double morb = Math.Clamp(t.MorbidityIncidenceRate, 0d, 1d);
                double deaths = opening * mort;
                // Lapses apply only to policies that survive this year's deaths; 1,000 policies at
                // 1% mortality and 5% lapse give 10 deaths, then 49.5 lapses, leaving 940.5 in
                // force.
                double lapses = Math.Max(0d, opening - deaths) * lapse;
                // The disabled count carries over between years, shrinks by the recovery rate and
                // gains new cases from this year's survivors who did not lapse; because it is
                // updated before morbidity benefits are computed, year one already pays on new
                // incidence.
                disabled = Math.Max(0d, disabled * (1d - Math.Clamp(t.MorbidityRecoveryRate, 0d, 1d)) + Math.Max(0d, opening - deaths - lapses) * morb);
                inForce = Math.Max(0d, opening - deaths - lapses);
                // Guaranteed benefits are based on opening policies and start only after the
                // deferral; DeferralYears 5 gives nothing in years 1 to 5.
                double guaranteed = (y > t.DeferralYears ? opening : 0d) * t.GuaranteedBenefitPerPolicy;
                double discretionary = guaranteed * Math.Max(0d, t.DiscretionaryBenefitRate);
                // Year 1 is unindexed; in year 3 at 2.5% inflation, expenses are 1.025² ≈ 1.0506
                // times the base.
                double expenses = opening * t.ExpensePerPolicy * Math.Pow(1d + t.ExpenseInflationRate, y - 1);
                // Since n never exceeds boundaryYears when that is at least 1, premiums drop to
                // zero only when the boundary is already past and boundaryYears is 0.
                double premiums = y <= boundaryYears ? opening * t.PremiumPerPolicy : 0d;
                // Each lapsed policy is paid SurrenderValuePercent of the guaranteed benefit per
                // policy, with negative percentages treated as zero.
                double surrenders = lapses * t.GuaranteedBenefitPerPolicy * Math.Max(0d, t.SurrenderValuePercent);
                double mortalityBenefits = deaths * t.GuaranteedBenefitPerPolicy;
                double morbidityBenefits = disabled * t.DisabilityBenefitPerPolicy;
                double options = Math.Max(0d, t.OptionGuaranteeCostRate) * (guaranteed + t.UnitLinkedFundValuePerPolicy * opening);
                // Unit-linked charges are income and are subtracted in the gross outflow, as
                // premiums are.
                double charges = t.UnitLinkedFundValuePerPolicy * opening * Math.Max(0d, t.UnitLinkedAnnualChargeRate);
                // The non-life premium provision is paid out in full in year 1 and in no later
                // year.
                double ownUpfront = y == 1 ? Math.Max(0d, t.NonLifePremiumProvision) : 0d;
                // The runoff is the remaining provision times the clamped rate, and the remainder
                // carries into the next year, so a rate of 1 pays everything in year 1 and nothing
                // afterwards.
                double claimRunoff = Math.Min(claims, claims * Math.Clamp(t.ClaimsRunoffRate, 0d, 1d));
                claims = Math.Max(0d, claims - claimRunoff);
                // Gross outflow adds every benefit, expense and provision payout and subtracts
                // premiums and charges, so it is negative in a year where income exceeds outgo.
                double gross = guaranteed + discretionary + expenses + surrenders + mortalityBenefits + morbidityBenefits + options + ownUpfront + claimRunoff - premiums - charges;
                // Only a positive gross figure is offered to the treaty, so a year with net income
                // gets no recovery and no reinsurance premium.
                double grossLoss = Math.Max(0d, gross);
                double baseRecovery = ApplyTreaty(grossLoss, t) * Math.Clamp(t.RecoveryProbability, 0d, 1d);
                // The expected unrecovered part of the recovery: a recovery of 100 with a 2%
                // default probability and a 50% recovery rate gives 1.
                double defaultLoss = baseRecovery * Math.Clamp(t.CounterpartyDefaultProbability, 0d, 1d) * (1d - Math.Clamp(t.CounterpartyRecoveryRate, 0d, 1d));
                double reinsPremium = ReinsurancePremium(grossLoss, baseRecovery, t);
                // With gross 1,000 under a 40% quota share, the recovery is 400, the premium is 20
                // and there is no default, so net is 620.
                double net = gross - baseRecovery + defaultLoss + reinsPremium;
                // Each point is dated y whole years after the valuation date.
                result.Points.Add(new InsuranceLiabilityProjectionPoint { Year = y, Date = valuationDate.AddYears(y), OpeningPolicies = opening, ClosingPolicies = inForce, GuaranteedBenefits = guaranteed, DiscretionaryBenefits = discretionary, Expenses = expenses, Premiums = premiums, Surrenders = surrenders, MortalityBenefits = mortalityBenefits, MorbidityBenefits = morbidityBenefits, OptionsAndGuarantees = options, GrossOutflow = gross, ReinsuranceRecovery = baseRecovery, ReinsurancePremium = reinsPremium, CounterpartyDefaultLoss = defaultLoss, NetOutflow = net });
            }
            // Totals are plain sums with no discounting.
            result.GrossUndiscounted = result.Points.Sum(x => x.GrossOutflow);
            // Ceded is recovery less reinsurance premium and default loss, so GrossUndiscounted
            // minus CededUndiscounted equals NetUndiscounted.
            result.CededUndiscounted = result.Points.Sum(x => x.ReinsuranceRecovery - x.ReinsurancePremium - x.CounterpartyDefaultLoss);
            result.NetUndiscounted = result.Points.Sum(x => x.NetOutflow);
            // Exposures sum each year's amounts floored at zero; guaranteed benefits count in both
            // the death and the survival exposure.
            double deathCapital = result.Points.Sum(x => Math.Max(0d, x.GuaranteedBenefits + x.MortalityBenefits));
            double lifeSurvivalCapital = result.Points.Sum(x => Math.Max(0d, x.GuaranteedBenefits));
            double morbidCapital = result.Points.Sum(x => Math.Max(0d, x.MorbidityBenefits));
            double surrenderExposure = result.Points.Sum(x => Math.Max(0d, x.Surrenders + x.Premiums));
            double expenseExposure = result.Points.Sum(x => Math.Max(0d, x.Expenses));
            // Uses the input provisions, not the amounts paid out in the projection.
            double premiumClaimsProvision = Math.Max(0d, t.NonLifePremiumProvision + t.NonLifeClaimsProvision);
            // Mortality and longevity charges scale a fixed factor by the clamped base mortality
            // rate, not by the aged and improved rate used in the loop.
            result.MortalityScr = deathCapital * 0.15d * Math.Clamp(t.MortalityRate, 0d, 1d);
            result.LongevityScr = lifeSurvivalCapital * 0.20d * Math.Clamp(t.MortalityRate, 0d, 1d);
            result.MorbidityScr = morbidCapital * 0.35d;
            // The lapse factor uses the lapse rate plus one point: at 5% lapse, the charge is 0.40
            // × 0.06 = 0.024 of the surrender-plus-premium exposure.
            result.LapseScr = surrenderExposure * 0.40d * Math.Clamp(t.LapseRate + 0.01d, 0d, 1d);
            result.ExpenseScr = expenseExposure * 0.10d;
            result.CatastropheScr = deathCapital * 0.0015d;
            result.PremiumReserveScr = premiumClaimsProvision * 0.15d;
            double recoverables = result.Points.Sum(x => Math.Max(0d, x.ReinsuranceRecovery));
            // Applies a default probability of at least 0.5% to the summed recoveries, even when
            // the input is lower, times the loss-given-default share.
            result.ReinsuranceCounterpartyScr = recoverables * Math.Max(0.005d, t.CounterpartyDefaultProbability) * (1d - Math.Clamp(t.CounterpartyRecoveryRate, 0d, 1d));
            // Own-risk charges combine as the square root of the sum of squares (3 and 4 give 5);
            // the counterparty charge is then added outside the root.
            double own = Math.Sqrt(result.MortalityScr * result.MortalityScr + result.LongevityScr * result.LongevityScr + result.MorbidityScr * result.MorbidityScr + result.LapseScr * result.LapseScr + result.ExpenseScr * result.ExpenseScr + result.CatastropheScr * result.CatastropheScr + result.PremiumReserveScr * result.PremiumReserveScr);
            // With the defaults of 6% and 5 years, the proxy is 0.30 times the combined capital,
            // so capital of 100 gives 30.
            result.RiskMarginProxy = Math.Max(0d, t.CostOfCapitalRate) * Math.Max(0d, t.RiskMarginDurationYears) * (own + result.ReinsuranceCounterpartyScr);
            return result;
        }

        /// <summary>
        /// Maps a year's positive gross loss to a recovery. None yields nothing, and the three
        /// proportional types cede the clamped CededShare. Stop loss pays the layer above
        /// Attachment, capped at TreatyLimit. Any other name, including unrecognised text, is
        /// treated as an excess layer whose cover is multiplied by one plus the reinstatement count
        /// and capped at the loss. Names match exactly, apart from case.
        /// </summary>
        private static double ApplyTreaty(double loss, InsuranceLiabilityTermsInput t)
        {
            if (loss <= 0d || string.Equals(t.ReinsuranceTreatyType, "None", StringComparison.OrdinalIgnoreCase)) return 0d;
            if (string.Equals(t.ReinsuranceTreatyType, "Quota share", StringComparison.OrdinalIgnoreCase) || string.Equals(t.ReinsuranceTreatyType, "Surplus", StringComparison.OrdinalIgnoreCase) || string.Equals(t.ReinsuranceTreatyType, "Longevity reinsurance / swap", StringComparison.OrdinalIgnoreCase)) return loss * Math.Clamp(t.CededShare, 0d, 1d);
            double eroded = Math.Max(0d, loss - Math.Max(0d, t.Attachment));
            // A loss of 500 with attachment 200, limit 100 and one reinstatement erodes 300, is
            // capped at 100 and is doubled to 200, and the final return gives min(500, 200) = 200;
            // negative reinstatement counts give a multiplier of 1.
            double available = (t.TreatyLimit > 0d ? Math.Min(eroded, t.TreatyLimit) : eroded) * Math.Max(1, 1 + t.ReinstatementCount);
            // Stop loss ignores reinstatements, so the same example returns 100.
            if (string.Equals(t.ReinsuranceTreatyType, "Stop loss", StringComparison.OrdinalIgnoreCase)) return t.TreatyLimit > 0d ? Math.Min(eroded, t.TreatyLimit) : eroded;
            return Math.Min(loss, available);
        }

        /// <summary>
        /// Returns zero without a recovery. Quota share pays 5% of the ceded gross loss before
        /// RecoveryProbability is applied; other types pay 5% of the recovery. A reinstatement
        /// charge of rate × count × recovery is added, with negative rates and counts treated as
        /// zero.
        /// </summary>
        private static double ReinsurancePremium(double grossLoss, double recovery, InsuranceLiabilityTermsInput t)
        {
            if (recovery <= 0d) return 0d;
            double upfront = string.Equals(t.ReinsuranceTreatyType, "Quota share", StringComparison.OrdinalIgnoreCase) ? Math.Max(0d, grossLoss) * Math.Clamp(t.CededShare, 0d, 1d) * 0.05d : recovery * 0.05d;
            return upfront + recovery * Math.Max(0d, t.ReinstatementPremiumRate) * Math.Max(0, t.ReinstatementCount);
        }
    }
}
