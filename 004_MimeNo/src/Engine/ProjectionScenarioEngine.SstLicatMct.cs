/*
 * Holds the input-name lists that set how each capital regime's figures are treated at later
 * projection dates: some move with the projected best estimate and some are kept as opening-only
 * figures. It also rescales a projected run's SST inputs, carries tax losses from one projection
 * year to the next, and fills each year row's SST, LICAT and MCT status, figures and note.
 * PrepareProjectedSstInputs changes the projected run's SST block in place. It uses the opening
 * run's valuation date and liabilities to measure how far the non-life cash flows have run off.
 * The three Populate methods check for problems in the same order before they copy any result
 * figures.
 */
using MimeNo;
using MimeNo.Engine.Naic;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    private readonly SolvencyCalculationEngine _valuationEngine = new();
    private readonly NaicProjectionEngine _naicProjectionEngine = new();

    // Values that scale directly with the business the undertaking writes in the coming years:
    // premium income and expense and technical provision balances.
    private static readonly string[] OperationalRiskScalars =
    [
        "LifeEarnedPremiumCurrent", "LifeEarnedPremiumPrior", "NonLifeEarnedPremiumCurrent", "NonLifeEarnedPremiumPrior",
        "LifeTechnicalProvisions", "NonLifeTechnicalProvisions", "UnitLinkedAnnualExpenses",
        "UnitLinkedEarnedPremiumCurrent", "UnitLinkedEarnedPremiumPrior", "UnitLinkedTechnicalProvisions"
    ];

    /// <summary>
    /// SolvencyIiInputsHeldAtOpeningValue matches these names against the run's scalar parameters
    /// without regard to case, and only counts parameters tagged with the run's own regime.
    /// </summary>
    private static readonly string[] LossAbsorbingScalars =
    [
        "LacTp", "LacDtCapacity", "LacDt", "LacDtRecoverabilityCap"
    ];

    /// <summary>The loss-absorbing capacity inputs entered for the run: the projection keeps them at their opening value.</summary>
    internal static List<string> SolvencyIiInputsHeldAtOpeningValue(RunModel run)
        => LossAbsorbingScalars.Where(name => run.ScalarParameters.Any(x => x.Regime == run.Regime && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();

    // LICAT items that move with the position of the business: the risk adjustment and CSM,
    // the credits, the segregated fund guarantee items and the premium and liability volumes.
    private static readonly string[] LicatItemsFollowingBestEstimate =
    [
        "RiskAdjustment", "ContractualServiceMargin", "EligibleDeposits",
        "SegFundGuaranteedValueGmwb", "SegFundGuaranteedValueGmmb", "SegFundGuaranteedValueGmdb",
        "SegFundGuaranteeRequirement", "OtherCredits",
        "DirectPremiums", "AssumedPremiums",
        "SegFundAccountValuesWithGuarantees", "PayoutAnnuityLiabilities",
        "UniversalLifeAccountValues", "InvestmentProductLiabilities",
        "CededReinsurancePremiums"
    ];

    // MCT items that move with the position of the business: the risk adjustment, the CSM,
    // the premium volumes and the unregistered reinsurance exposure and collateral.
    private static readonly string[] MctItemsFollowingBestEstimate =
    [
        "RiskAdjustment", "ContractualServiceMargin", "TitleContractualServiceMargin",
        "UnregisteredReinsuranceExposure", "UnregisteredReinsuranceCollateral",
        "DirectPremiums", "AssumedPremiums", "AssumedPremiumsIntraGroup",
        "CededPremiums", "CededPremiumsIntraGroup"
    ];

    /// <summary>
    /// Canada prior-year and expected-result figures, kept apart from the LICAT and MCT lists of
    /// items that follow the best estimate.
    /// </summary>
    private static readonly string[] CanadaItemsOpeningOnly =
    [
        "PriorYearDirectPremiums", "ExpectedTotalRatio", "ExpectedBaseSolvencyBuffer", "ExpectedMctRatio", "ExpectedMinimumCapitalRequired"
    ];

    // Cross items that move with the position of the business: the risk margin and catastrophe
    // risk, the loss absorption cap, the FPP capital tiers and the financing guarantee items.
    private static readonly string[] CrossItemsFollowingBestEstimate =
    [
        "RiskMargin", "CatastropheRisk", "LossAbsorptionCap",
        "FppCoreTier1", "FppCoreTier2", "FppSupplementaryTier1", "FppSupplementaryTier2",
        "FinancingGuaranteeMortgage", "FinancingGuaranteePersonal", "FinancingGuaranteeEnterprise"
    ];

    /// <summary>
    /// Cross-regime expected results and the total assets figure, kept apart from the cross items
    /// that follow the best estimate.
    /// </summary>
    private static readonly string[] CrossItemsOpeningOnly =
    [
        "ExpectedCoreRatio", "ExpectedComprehensiveRatio", "ExpectedMinimumCapital", "TotalAssets"
    ];

    // LAGIC items that move with the position of the business: the liability adjustments,
    // the catastrophe and accumulation losses with their recoveries and reinstatement costs,
    // the LMI items, the premiums liability offset and the unpaid-premium, unclosed-business
    // and overdue reinsurance bases.
    private static readonly string[] LagicItemsFollowingBestEstimate =
    [
        "LiabilityAdjustment", "CombinedStressAdjustment",
        "InsuranceConcentrationRiskCharge", "NaturalPerilPml", "NaturalPerilRecoveries",
        "NetWholeOfPortfolioLoss", "NaturalPerilReinstatementPremiums", "NaturalPerilReinstatementCost",
        "H3EventLoss", "H3Recoveries", "H3ReinstatementCost",
        "H4EventLoss", "H4Recoveries", "H4ReinstatementCost",
        "PremiumsLiabilityOffset",
        "OtherAccumulationPml", "OtherAccumulationRecoveries", "OtherAccumulationReinstatementCost",
        "LmiPml", "LmiReinsurance", "LmiPremiumsLiabilityDeduction",
        "UnpaidPremiumsUnder6Months", "UnpaidPremiumsOver6Months", "UnclosedBusiness", "OverdueReinsuranceRecoverables"
    ];

    /// <summary>
    /// LAGIC expected results and accounting net assets, kept apart from the LAGIC items that
    /// follow the best estimate.
    /// </summary>
    private static readonly string[] LagicItemsOpeningOnly =
    [
        "ExpectedPca", "ExpectedCapitalBase", "ExpectedCoverage", "AccountingNetAssets"
    ];

    // HKRBC items that move with the position of the business.
    private static readonly string[] HkRbcItemsFollowingBestEstimate =
    [
        "ValuationAdjustment", "NaturalCatastropheNetLoss", "ManMadeNonSystemicNetLoss", "ManMadeSystemicNetLoss",
        "LifeInsuranceRiskCapital", "FutureDiscretionaryBenefits", "OtherCounterpartyExposure", "NegativeReservesExcess",
        "MinimumFutureDiscretionaryBenefits",
        "MortgageCatastrophePremiumRisk", "MortgageInsuranceRiskCapital", "MortgageReverseUnsettledRecoveries",
        "MortgageOffshoreNextYearPremium"
    ];

    /// <summary>
    /// Prior-year premium figures for HKRBC, kept in a list of their own rather than with the items
    /// that follow the best estimate.
    /// </summary>
    private static readonly string[] HkRbcPremiumGrowthItems =
    [
        "LongTermGrossPremiumPriorYear", "GeneralGrossPremiumPriorYear"
    ];

    /// <summary>
    /// HKRBC expected results, kept apart from the HKRBC lists above.
    /// </summary>
    private static readonly string[] HkRbcItemsOpeningOnly =
    [
        "ExpectedPca", "ExpectedCapitalBase", "ExpectedSolvencyRatio"
    ];

    /// <summary>
    /// Fixed HKRBC cutoff date, built once and shared by every engine instance.
    /// </summary>
    private static readonly DateTime HkRbcTransitionalEnd = new(2027, 6, 30);

    /// <summary>
    /// SGRBC items that move with the position of the business.
    /// </summary>
    private static readonly string[] SgRbcItemsFollowingBestEstimate =
    [
        "ValuationAdjustment", "LifeInsuranceRiskRequirement", "GeneralInsuranceRiskRequirement",
        "OtherCounterpartyExposure", "ReinsuranceCollateral", "NonGuaranteedBenefitsAllowance",
        "NegativeReserveAllowance"
    ];

    /// <summary>
    /// SGRBC expected results, kept apart from the SGRBC items that follow the best estimate.
    /// </summary>
    private static readonly string[] SgRbcItemsOpeningOnly =
    [
        "ExpectedTrr", "ExpectedFinancialResources", "ExpectedCar"
    ];

    // SAM components that scale with the projected technical provisions, premiums and risk charges.
    private static readonly string[] SamItemsFollowingBestEstimate =
    [
        "ValuationAdjustment", "LifeUnderwritingRisk", "NonLifeUnderwritingRisk", "NonLifeLapseRisk",
        "CatastropheMethod1", "StopLossMitigation", "OtherRiskMitigation", "RiskMitigationImpairment",
        "RiskSharingAdjustment", "FirstPartyRequirement", "AdjustmentSes", "FutureDiscretionaryBenefits",
        "RiskMargin", "InterestVolatilityRisk", "EquityVolatilityRisk", "CreditDerivativeSpreadRisk",
        "OperationalRisk", "AnnualOperatingExpenses"
    ];

    /// <summary>
    /// SAM expected results, kept apart from the SAM components that scale with the business.
    /// </summary>
    private static readonly string[] SamItemsOpeningOnly =
    [
        "ExpectedScr", "ExpectedEligibleOwnFunds", "ExpectedScrCover"
    ];

    // S&P CAS items that move with the position of the business.
    private static readonly string[] SandPItemsFollowingBestEstimate =
    [
        "CatLoss200", "CatLoss250", "CatLoss333", "CatLoss500", "CatAnnualAverageLoss",
        "CatPremium", "CatReinsurersShare", "ValueInForce", "LongTermHealthAgingReserves",
        "VariableAnnuity9999", "VariableAnnuity9995", "VariableAnnuity998", "VariableAnnuity995",
        "RingFencedFunds9999", "RingFencedFunds9995", "RingFencedFunds998", "RingFencedFunds995",
        "MortgageInsurancePremium", "MortgageInsuranceReserves",
        "InterestRateNcmv9999", "InterestRateNcmv9995", "InterestRateNcmv998", "InterestRateNcmv995"
    ];

    /// <summary>
    /// S&amp;P common equity, kept apart from the S&amp;P items that follow the best estimate.
    /// </summary>
    private static readonly string[] SandPItemsOpeningOnly = ["CommonEquity"];

    // SST items that follow the projected best estimate.
    private static readonly string[] SstItemsFollowingBestEstimate =
    [
        "ValueCoC", "ExpectedInsuranceResult", "ExpectedInsuranceResultHealth", "MvmNonLife",
        "MvmHealth", "BeTildeHealth", "NonLifeCreditRisk", "HealthSigmaEk", "HealthSigmaKtg",
        "HealthAsEffect", "HealthKtgEffect", "HealthKtgExpectedClaims", "HealthKtgClaimCount"
    ];

    /// <summary>
    /// PrepareProjectedSstInputs deletes these from the projected SST items, so expected results
    /// entered for the opening date are not carried to later dates.
    /// </summary>
    private static readonly string[] SstItemsOpeningOnly = ["ExpectedTargetCapital", "ExpectedRtk", "ExpectedSstRatio"];

    internal static bool IsLifeModuleWithoutSuppliedTotal(IcsModuleResult module)
    {
        // The key comparison is ordinal and case-sensitive, so "life" or "LIFE" returns false. A
        // Life module that uses its supplied total also returns false.
        return module.Key == "Life" && !module.UsesSuppliedTotal;
    }

    /// <summary>
    /// Rewrites the SST inputs of the projected run in place. Listed items and profiles are
    /// multiplied by the clamped best-estimate scale. Non-life line figures are multiplied by a
    /// run-off factor from the non-life cash flows instead. The source run is only read, for its
    /// valuation date and liabilities.
    /// </summary>
    private static void PrepareProjectedSstInputs(
        RunModel projected,
        RunModel source,
        List<ProjectedLiabilityCashflow> liabilityCashflows,
        DateTime asOf,
        double belScale)
    {
        var sst = projected.Sst;
        // A run without an SST block has nothing to prepare, so the projected run is left
        // unchanged.
        if (sst is null)
        {
            return;
        }

        // A non-finite scale falls back to 1, which leaves values unchanged; finite scales are
        // held between 0 and 5. For example, 7.2 becomes 5, -0.3 becomes 0 and 0.8 stays 0.8.
        var scale = double.IsFinite(belScale) ? Math.Clamp(belScale, 0d, 5d) : 1d;
        // Adds every item whose key starts with LifeAddition, in any case, to the fixed list. No
        // fixed name starts that way, so no key is scaled twice.
        var scaleKeys = SstItemsFollowingBestEstimate
            .Concat(sst.Items.Keys.Where(key => key.StartsWith("LifeAddition", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (var key in scaleKeys)
        {
            // Missing, null and non-finite items are left as they are. A value of 200 with scale
            // 0.8 becomes 160.
            if (sst.Items.TryGetValue(key, out var value) && value.HasValue && double.IsFinite(value.Value))
            {
                sst.Items[key] = value.Value * scale;
            }
        }

        // Removing a name that is not present does nothing, so runs without these inputs pass
        // through.
        foreach (var key in SstItemsOpeningOnly)
        {
            sst.Items.Remove(key);
        }

        // Each profile gets a new array with every value multiplied by the same scale, including
        // any non-finite values.
        foreach (var profile in sst.Profiles)
        {
            profile.Values = profile.Values.Select(value => value * scale).ToArray();
        }

        // Only the date part of the opening valuation date counts, so cash flows later on that
        // same day are not counted as after the opening.
        var opening = source.ValuationDate.Date;
        // A liability counts as non-life if its class contains "Non" anywhere, in any case, or if
        // an SST liability mapping with the same id normalises its business to "Non-life". A null
        // class is treated as empty text.
        var nonLifeIds = source.Liabilities
            .Where(l => (l.LiabilityClass ?? string.Empty).Contains("Non", StringComparison.OrdinalIgnoreCase) ||
                        sst.Liabilities.Any(x => x.LiabilityId.Equals(l.Id, StringComparison.OrdinalIgnoreCase) &&
                                                 SstItemCatalog.NormalizeBusiness(x.Business) == "Non-life"))
            .Select(l => l.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var projectedNonLife = liabilityCashflows.Where(x => nonLifeIds.Contains(x.LiabilityId)).ToList();
        // Absolute values are summed, so inflows and outflows both add to the volume instead of
        // cancelling out. Only payments strictly after each date count.
        var openingAmount = projectedNonLife.Where(x => x.PaymentDate > opening).Sum(x => Math.Abs(x.LocalCashflow));
        var projectedAmount = projectedNonLife.Where(x => x.PaymentDate > asOf).Sum(x => Math.Abs(x.LocalCashflow));
        // The ratio of remaining to opening non-life cash-flow volume. With 1000 after the opening
        // and 600 after asOf, the factor is 0.6. With no non-life volume after the opening, the
        // clamped best-estimate scale is used instead. This factor is not clamped.
        var runoffScale = openingAmount > 1e-12 ? projectedAmount / openingAmount : scale;
        // Every figure set on a line is multiplied by the same run-off factor, including counts
        // and frequencies, which can therefore become fractional. Null figures stay null.
        foreach (var line in sst.NonLifeLines)
        {
            if (line.PyReserves is { } reserves)
            {
                line.PyReserves = reserves * runoffScale;
            }

            if (line.ExpectedNormalLosses is { } normalLosses)
            {
                line.ExpectedNormalLosses = normalLosses * runoffScale;
            }

            if (line.ClaimCount is { } claimCount)
            {
                line.ClaimCount = claimCount * runoffScale;
            }

            if (line.EarnedPremium is { } earnedPremium)
            {
                line.EarnedPremium = earnedPremium * runoffScale;
            }

            if (line.WrittenPremium is { } writtenPremium)
            {
                line.WrittenPremium = writtenPremium * runoffScale;
            }

            if (line.Expenses is { } expenses)
            {
                line.Expenses = expenses * runoffScale;
            }

            if (line.OtherResult is { } otherResult)
            {
                line.OtherResult = otherResult * runoffScale;
            }

            if (line.UrrLosses is { } urrLosses)
            {
                line.UrrLosses = urrLosses * runoffScale;
            }

            if (line.LargeLossFrequency is { } largeLossFrequency)
            {
                line.LargeLossFrequency = largeLossFrequency * runoffScale;
            }
        }
    }

    /// <summary>
    /// Keeps the unused loss pool between calls. Charge must be called once per projection year, in
    /// date order, because each call draws on losses recorded by earlier calls. LossUsed and
    /// TaxableProfit describe only the latest call.
    /// </summary>
    internal sealed class ProjectedTaxState
    {
        // Losses carry forward without expiry within this projection run.
        public double LossCarriedForward { get; private set; }

        public double LossUsed { get; private set; }

        public double TaxableProfit { get; private set; }

        /// <summary>
        /// Returns the tax for one year after netting carried losses. With 30 carried, a profit of
        /// 100 and a rate of 0.25: 30 is used, 70 is taxable, the tax is 17.5 and the pool becomes
        /// 0. A loss of 40 instead adds 40 to the pool and returns 0.
        /// </summary>
        public double Charge(double profitBeforeTax, double rate)
        {
            // Reset first so a year with no tax does not show the figures of the previous call.
            LossUsed = 0;
            TaxableProfit = 0;
            // A non-finite profit, or a rate that is zero, negative or NaN, returns no tax and
            // leaves the pool unchanged. A loss in such a year is therefore not carried forward.
            if (!double.IsFinite(profitBeforeTax) || !(rate > 0))
            {
                return 0;
            }

            // A profit of exactly zero adds nothing to the pool.
            if (profitBeforeTax <= 0)
            {
                LossCarriedForward += -profitBeforeTax;
                return 0;
            }

            LossUsed = Math.Min(LossCarriedForward, profitBeforeTax);
            LossCarriedForward -= LossUsed;
            TaxableProfit = profitBeforeTax - LossUsed;
            return rate * TaxableProfit;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: disabled, then not projected, then unavailable, and only then
    /// are the figures copied. Each of the first three sets only the status and note and leaves the
    /// figure fields untouched.
    /// </summary>
    private static void PopulateSstProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        SstCalculationPackage? result,
        string? failure)
    {
        if (!enabled)
        {
            row.SstProjectionStatus = "Disabled";
            row.SstProjectionNote = "The Swiss SST is switched off for this run.";
            return;
        }

        // The year-0 row always reaches the result checks, so the opening result is shown even
        // when projection is off.
        if (!project && row.Step > 0)
        {
            row.SstProjectionStatus = "Not projected";
            row.SstProjectionNote =
                "The Swiss SST is not recalculated at later dates; the opening result is on the year-0 row. " +
                "Set ProjectSST to TRUE on the SST tab to recalculate it at each date.";
            return;
        }

        if (result is null || !result.Summary.Calculated)
        {
            row.SstProjectionStatus = "Unavailable";
            // A failure message takes priority. Without one, the summary's status text is used if
            // it is not empty, and a generic sentence is used otherwise.
            row.SstProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The SST calculation did not run at this date."
                : "The SST calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        row.SstProjectedTargetCapital = FiniteOrNull(summary.TargetCapital);
        row.SstProjectedRtk = FiniteOrNull(summary.Rtk);
        row.SstProjectedMvm = FiniteOrNull(summary.Mvm);
        // A missing ratio stays null rather than being passed through the finite check.
        row.SstProjectedRatio = summary.SstRatio is { } ratio ? FiniteOrNull(ratio) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        row.SstProjectionStatus = $"{label} — {StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial)}";
        // The note counts coverage issues of every severity except "Information", in any case.
        row.SstProjectionNote =
            (row.Step == 0
                ? $"Opening SST result on the opening balance sheet at {summary.Simulations:N0} simulations (ScenarioSimulations, seed {summary.Seed}); the Swiss SST results page uses Simulations. "
                : $"Recalculated on the projected positions and liabilities at {summary.Simulations:N0} simulations with the opening seed; the SST tab's life additions, health inputs and MVM amounts follow the projected best estimate, the non-life volumes run off with the non-life cash flows, and the scenarios and capital items are held at their opening value. ") +
            $"SST ratio {summary.SstRatioDisplay} ({summary.Zone}); coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Same order of checks as the SST method, applied to the LICAT fields and flags.
    /// </summary>
    private static void PopulateLicatProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        LicatCalculationPackage? result,
        string? failure)
    {
        if (!enabled)
        {
            row.LicatProjectionStatus = "Disabled";
            row.LicatProjectionNote = "Canada LICAT is switched off for this run.";
            return;
        }

        if (!project && row.Step > 0)
        {
            row.LicatProjectionStatus = "Not projected";
            row.LicatProjectionNote =
                "LICAT is not recalculated at later dates; the opening result is on the year-0 row. " +
                "Set ProjectLICAT to TRUE on the LICAT tab to recalculate it at each date.";
            return;
        }

        if (result is null || !result.Summary.Calculated)
        {
            row.LicatProjectionStatus = "Unavailable";
            row.LicatProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The LICAT calculation did not run at this date."
                : "The LICAT calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        row.LicatProjectedBaseSolvencyBuffer = FiniteOrNull(summary.BaseSolvencyBuffer);
        row.LicatProjectedCapitalResources = FiniteOrNull(summary.TotalCapitalResources);
        // The total and core ratios can be absent on their own, and each stays null when it is.
        row.LicatProjectedTotalRatio = summary.TotalRatio is { } totalRatio ? FiniteOrNull(totalRatio) : null;
        row.LicatProjectedCoreRatio = summary.CoreRatio is { } coreRatio ? FiniteOrNull(coreRatio) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        row.LicatProjectionStatus = $"{label} — {StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial)}";
        row.LicatProjectionNote =
            (row.Step == 0
                ? "Opening LICAT result on the opening balance sheet (the LICAT results page basis). "
                : "Recalculated on the projected positions and liabilities with the interest rate scenarios on the projected curve; capital instruments and deductions are held at their opening value, and the risk adjustment, CSM, credits and volume items follow the projected best estimate. ") +
            $"Total Ratio {summary.TotalRatioDisplay}, Core Ratio {summary.CoreRatioDisplay}; coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Same order of checks as the SST and LICAT methods, applied to the MCT fields and flags.
    /// </summary>
    private static void PopulateMctProjection(
        ProjectionScenarioYearResult row,
        bool enabled,
        bool project,
        MctCalculationPackage? result,
        string? failure)
    {
        if (!enabled)
        {
            row.MctProjectionStatus = "Disabled";
            row.MctProjectionNote = "Canada MCT is switched off for this run.";
            return;
        }

        if (!project && row.Step > 0)
        {
            row.MctProjectionStatus = "Not projected";
            row.MctProjectionNote =
                "The MCT is not recalculated at later dates; the opening result is on the year-0 row. " +
                "Set ProjectMCT to TRUE on the MCT tab to recalculate it at each date.";
            return;
        }

        if (result is null || !result.Summary.Calculated)
        {
            row.MctProjectionStatus = "Unavailable";
            row.MctProjectionNote = string.IsNullOrWhiteSpace(failure)
                ? result?.Summary.StatusText is { Length: > 0 } statusText ? statusText : "The MCT calculation did not run at this date."
                : "The MCT calculation at this date failed: " + failure;
            return;
        }

        var summary = result.Summary;
        row.MctProjectedMinimumCapitalRequired = FiniteOrNull(summary.MinimumCapitalRequired);
        row.MctProjectedCapitalAvailable = FiniteOrNull(summary.CapitalAvailable);
        // A missing MCT ratio stays null, while the required and available capital always go
        // through the finite check.
        row.MctProjectedRatio = summary.MctRatio is { } mctRatio ? FiniteOrNull(mctRatio) : null;
        var label = row.Step == 0 ? "T0" : "Projected";
        row.MctProjectionStatus = $"{label} — {StatusText(summary.Status == CanadaCalculationStatus.Complete, summary.Status == CanadaCalculationStatus.Partial)}";
        row.MctProjectionNote =
            (row.Step == 0
                ? "Opening MCT result on the opening balance sheet (the MCT results page basis). "
                : "Recalculated on the projected positions and liabilities; the MCT_ amounts of each liability run off with its remaining cash flows, the risk adjustment, CSM, premium volumes and unregistered reinsurance follow the projected best estimate, and capital instruments, deductions and earthquake and nuclear inputs are held at their opening value. ") +
            $"MCT ratio {summary.MctRatioDisplay}; coverage issues at this date: {result.CoverageIssues.Count(x => !x.Severity.Equals("Information", StringComparison.OrdinalIgnoreCase)):N0}.";
    }

    /// <summary>
    /// Value-weighted average remaining maturity, in years, of the fixed-income positions that have
    /// cash flows and sit outside policyholder-linked pools. For example, 100 at 2 years and 300 at
    /// 6 years give (200 + 1800) / 400 = 5. Returns null when the counted value is 1e-9 or less.
    /// </summary>
    private static double? BondRemainingLife(
        IEnumerable<ProjectedAssetPosition> positions,
        ProjectionCurveSurface surface,
        DateTime asOf)
    {
        var weightedLife = 0d;
        var amount = 0d;
        foreach (var position in positions)
        {
            if (!position.IsFixedIncome || position.Cashflows.Count == 0 || ProjectionAssetPools.IsPolicyholderLinked(position.ProjectionPool))
            {
                continue;
            }

            // Negative values are floored at zero, so such a position adds to neither the total
            // nor the weighted life.
            var value = Math.Max(0, position.Value(surface, asOf));
            amount += value;
            weightedLife += value * position.RemainingMaturityYears(asOf);
        }

        return amount > 1e-9 ? weightedLife / amount : null;
    }

    /// <summary>
    /// An immutable bundle of one new-business step's premium, best estimate, annual payment and
    /// liability id; as a record struct it compares by value.
    /// </summary>
    internal readonly record struct NewBusinessStep(double Premium, double Bel, double AnnualPayment, string LiabilityId);
}
