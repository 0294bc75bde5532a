/*
 * Registers the named cells of each SAM result type, and turns capital lines, SAM tab items and
 * liability rows into traceable explanation inputs. Cells maps each result type to its key array,
 * so those arrays are the full list of names that type exposes. Each helper takes a Ctx by
 * reference, records its value through the context's ExplanationBuilder (directly or via
 * CanadaExplainerSupport.Derive), and returns the cell id that the builder gives back. Symmetric
 * picks one of three routes in a fixed order: a supplied item first, then a rebuild from index
 * values, then a bare input.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Closes every Appendix-G SAM SCR cell (docs §11.2): the top→bottom calculation, the market risk sheet
/// (FSI 2.3), the life/non-life premium and catastrophe formulae, market-wide values (yield curve and
/// equity sub-types, currency FX changes, credit spread tiers, look-through fund decomposition), the
/// data-entry and diversification rules, and the priority-ladder item rows.
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Cell names for SamSummary, published through Cells; a summary cell added elsewhere also
    /// needs its name listed here to appear in that map.
    /// </summary>
    private static readonly string[] SummaryKeys =
        ["EntityName", "InsurerType", "InsurerTypeSource", "HomeCurrency", "ValuationBasis", "ModelAssumptionsUsed",
        "InterestNominalUp", "InterestNominalDown", "InterestNominal", "NominalDirection", "InterestRealUp", "InterestRealDown", "InterestReal", "RealDirection", "InterestCurve", "InterestVolatility", "InterestRisk", "InterestRateCurves",
        "SymmetricAdjustmentGlobal", "SymmetricAdjustmentSa", "SymmetricAdjustmentInfrastructure", "SymmetricAdjustmentSource",
        "EquityGlobal", "EquitySa", "EquityInfrastructure", "EquityOther", "EquityPriceUndiversified", "EquityPrice", "EquityVolatility", "EquityRisk",
        "PropertyRisk", "SpreadRisk", "CreditDerivativeSpread", "DefaultType1", "DefaultType2", "DefaultType3", "DefaultRisk", "Type1Lgd", "Type1StandardDeviation", "SpreadDefaultRisk",
        "CurrencyUp", "CurrencyDown", "CurrencyRisk", "CurrencyDirection",
        "ConcentrationRisk",
        "IlliquidityPremium", "IlliquidityRisk",
        "MarketUndiversified", "MarketDiversified", "AdjustmentTechnicalProvisions", "MarketRisk", "Mortality", "Longevity",
        "DisabilityMedical", "DisabilityIncome", "Disability", "LapseMass", "LapseLevel", "LapseCombined", "Lapse", "Expense",
        "CatastropheMortality", "CatastropheMorbidity", "LifeCatastrophe", "Retrenchment", "LifeUndiversified", "LifeRisk", "LifeRiskSource", "NonLifeVolume", "NonLifeSigma",
        "PremiumReserveRisk", "NonLifeLapse", "CatastropheMethod1", "CatastropheMethod2", "CatastropheRisk", "NonLifeUndiversified", "NonLifeDiversified", "NonLifeMitigation", "RiskMitigationImpairment", "FirstPartyRequirement", "NonLifeRisk", "NonLifeRiskSource",
        "BscrUndiversified", "Bscr", "OperationalPremiums", "OperationalProvisions", "OperationalFormula", "OperationalCap", "OperationalCapped", "OperationalInvestment", "OperationalRisk", "OperationalSource", "ParticipationRisk", "ParticipationSource", "ScrShock",
        "TaxRate", "DeferredTaxCapacity", "AdjustmentDeferredTaxes", "DeferredTaxSource", "Scr", "DisplayScr",
        "BestEstimate", "NetBestEstimate", "IlliquidityAdjustment", "CurveValuationAdjustment", "RiskMarginReferenceScr", "RiskMarginDuration", "CostOfCapitalRate", "RiskMargin", "RiskMarginSource",
        "TechnicalProvisions", "NetAssets", "ExcessOfAssetsOverLiabilities", "Deductions", "Tier1Unrestricted", "Tier1Restricted", "Tier2", "Tier3", "AncillaryOwnFunds", "BasicOwnFunds",
        "EligibleTier1Restricted", "EligibleTier2Scr", "EligibleTier3Scr", "EligibleOwnFundsScr", "DisplayEligibleOwnFunds", "EligibleTier2Mcr", "EligibleOwnFundsMcr",
        "ScrCoverRatio", "ScrCoverRatioDisplay", "Surplus", "McrLinearLife", "McrLinearNonLife", "McrLinear", "McrFloor", "McrCap", "McrCombined", "AbsoluteMinimum", "AbsoluteMinimumSource", "MinimumCapitalRequirement",
        "McrCoverRatio", "McrCoverRatioDisplay", "MeetsScr", "MeetsMcr", "InterventionLevel", "ComplianceAssessment", "ExpectedScr", "ExpectedEligibleOwnFunds", "ExpectedScrCover", "ReconciliationStatus"];

    /// <summary>
    /// Per-asset cell names, published in Cells under SamAssetChargeResult.
    /// </summary>
    private static readonly string[] AssetKeys =
        ["Category", "StepDisplay", "Counterparty", "BalanceSheetValue", "PolicyholderShare", "Exposure", "Duration", "InterestRateSensitive", "InflationLinked",
        "NominalUpChange", "NominalDownChange", "RealUpChange", "RealDownChange", "EquityCategory", "EquityShock", "EquityLoss", "ParticipationShock",
        "ParticipationLoss", "PropertyShock", "PropertyLoss", "SpreadShock", "SpreadLoss", "DefaultType", "Type1Lgd", "DefaultFactor", "DefaultLoss", "ConcentrationRequirement", "Deduction"];

    /// <summary>
    /// Per-liability cell names, published in Cells under SamLiabilityChargeResult; Type1Lgd and
    /// OwnFundsTier also appear in the asset and derivative lists, but each list is keyed by its
    /// own result type.
    /// </summary>
    private static readonly string[] LiabilityKeys =
        ["Business", "Product", "Line", "Component", "BestEstimate", "CededShare", "NetBestEstimate", "Duration", "InflationLinked", "IpEligible", "IlliquidityAdjustment",
        "NominalUpChange", "NominalDownChange", "RealUpChange", "RealDownChange", "LifeMethod", "DiscountRate", "ModelPresentValue", "ModelScale",
        "Mortality", "Longevity", "DisabilityMedical", "DisabilityIncome", "LapseUp", "LapseDown", "MassLapse", "MassLapseRate", "Expense",
        "CatastropheMortality", "CatastropheMorbidity", "Retrenchment", "FutureDiscretionaryBenefits", "LifeUndiversified", "PremiumNext12m", "PremiumLast12m", "FuturePremiumExisting", "FuturePremiumFuture", "CatMethod2Premium", "ReserveVolume", "EarnedPremium12m", "EarnedPremiumPrior12m", "InvestmentCategory", "InvestmentExpenses", "AssetsUnderManagement", "OperationalInvestment", "CapitalAtRisk", "McrClass", "McrLinear",
        "ReinsurerStep", "ReinsurersShare", "Type1Lgd", "OwnFundsTier"];

    /// <summary>
    /// These smaller arrays each serve one result type in Cells; the two Canada result types get an
    /// inline single-key list there instead.
    /// </summary>
    private static readonly string[] DerivativeKeys = ["Counterparty", "Step", "MarketValue", "Collateral", "Type1Lgd", "NominalUpChange", "NominalDownChange", "EquityDelta", "EquityLoss"];
    private static readonly string[] SftKeys = ["Counterparty", "Step", "AssetValue", "LiabilityValue", "GrossExposure", "Collateral", "Type1Lgd", "NominalUpChange", "NominalDownChange"];
    private static readonly string[] MarketRiskKeys = ["Order", "AssetChange", "LiabilityChange", "Requirement", "Used"];
    private static readonly string[] LifeRiskKeys = ["Order", "Amount", "Blocks"];
    private static readonly string[] NonLifeLineKeys = ["Order", "PremiumNext12m", "PremiumLast12m", "FuturePremiumExisting", "FuturePremiumFuture", "PremiumVolume", "ReserveVolume", "Diversification", "Volume", "PremiumSigma", "ReserveSigma", "Sigma", "StandAlone", "Blocks"];
    private static readonly string[] CatastropheKeys = ["Order", "Event", "GrossPremium", "Factor", "Amount"];
    private static readonly string[] CurrencyKeys = ["Assets", "Liabilities", "Derivatives", "NetPosition", "DepreciationChange", "AppreciationChange"];
    private static readonly string[] ConcentrationKeys = ["Order", "Step", "Exposure", "AssetBase", "Share", "Threshold", "ExcessShare", "Factor", "Requirement"];

    /// <summary>Every cell in the file, for the replica check (docs §11.2).</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(SamSummary)] = SummaryKeys,
        [typeof(SamAssetChargeResult)] = AssetKeys,
        [typeof(SamLiabilityChargeResult)] = LiabilityKeys,
        [typeof(SamDerivativeChargeResult)] = DerivativeKeys,
        [typeof(SamSftChargeResult)] = SftKeys,
        [typeof(SamMarketRiskResult)] = MarketRiskKeys,
        [typeof(SamLifeRiskResult)] = LifeRiskKeys,
        [typeof(SamNonLifeLineResult)] = NonLifeLineKeys,
        [typeof(SamCatastropheEventResult)] = CatastropheKeys,
        [typeof(SamCurrencyPositionResult)] = CurrencyKeys,
        [typeof(SamConcentrationResult)] = ConcentrationKeys,
        [typeof(CanadaComponentResult)] = ["Amount"],
        [typeof(CanadaCapitalLineResult)] = ["Amount"],
    };

    /// <summary>SCR <c>SAM_EarnedPremium12m</c> — FSI 2.8, the prior year (latest-year fallback) summed over all units; null when absent.</summary>
    internal static double? EarnedPremium(List<SamLiabilityChargeResult> rows) =>
        rows.Any(x => x.EarnedPremium12m != 0 || x.EarnedPremiumPrior12m is not null)
            ? rows.Sum(x => x.EarnedPremiumPrior12m ?? x.EarnedPremium12m) : null;

    /// <summary>One own-fund row of Appendix G, read from the calculation package so it always ties out.</summary>
    private static string Cap(string id, string label, string source, ref Ctx a, IReadOnlyList<string>? cells = null,
        RegulationReference? reference = null)
    {
        // Takes the first capital line with a matching id; when none matches, the amount falls
        // back to 0 and the caller's own source text is used.
        var row = a.package.CapitalLines.FirstOrDefault(x => x.LineId == id);
        // The cell path always starts with the capital line marker and then appends any extra
        // cells, so the input is linked both to the package line and to the caller's cells.
        var path = new List<string> { "Capital:" + id };
        if (cells is not null) path.AddRange(cells);
        // Without an explicit reference the row is cited under the SAM own-funds rule.
        return a.b.Input("sam.cap." + id, label, row?.Amount ?? 0, source: row?.Source ?? source, reference: reference ?? Regulation.Sam.OwnFunds, cells: path);
    }

    /// <summary>
    /// Cap reports 0 both for a missing line and for a line whose amount is 0, so callers use this
    /// check to tell the two apart.
    /// </summary>
    private static bool HasCap(string id, ref Ctx a) => a.package.CapitalLines.Any(x => x.LineId == id);

    /// <summary>A SAM tab deduction item (FSI 2.7) as a positive own-funds amount.</summary>
    private static string Item(string key, string label, string item, ref Ctx a, IReadOnlyList<string>? cells = null,
        RegulationReference? reference = null)
    {
        // Negative or missing items both become 0, so an item of -5 is recorded as 0 and only
        // amounts at or above zero pass through unchanged.
        var value = Math.Max(0, a.inputs.Item(item) ?? 0);
        // The source text is chosen by whether the item exists, not by whether it was clamped: a
        // supplied item is labelled "not below zero" even when it was already positive.
        return a.b.Input(key, label, value, source: a.inputs.Item(item) is not null ? "SAM tab, Items, " + item + " (not below zero)" : "No " + item + " on the SAM tab: 0",
            reference: reference ?? Regulation.Sam.OwnFunds, cells: cells);
    }

    /// <summary>Subordinated Other Liabilities in an own-fund tier, read from the detailed rows (docs §11.5).</summary>
    private static string Subordinated(string key, string tier, ref Ctx a)
    {
        // Keeps only rows that pass IsOther and whose tier string matches exactly; with no match
        // the sum is 0 and the source text says no row was found.
        var rows = a.package.Liabilities.Where(x => IsOther(x) && x.OwnFundsTier == tier).ToList();
        return a.b.Input(key, "Subordinated liabilities in " + tier, rows.Sum(x => x.BestEstimate), source:
            rows.Count == 0 ? "No Other Liabilities row with SAM_OwnFundsTier " + tier : $"{rows.Count} Other Liabilities row(s) with SAM_OwnFundsTier {tier}",
            reference: Regulation.Sam.OwnFunds);
    }

    private sealed partial class Ctx
    {
        /// <summary>
        /// Every field starts as null!, so all of them must be set before any helper reads them;
        /// the context is passed by ref so each helper works on the same instance.
        /// </summary>
        public SamInputs inputs = null!;
        public ExplanationBuilder b = null!;
        /// <summary>
        /// Cell id used as the bound in the symmetric-adjustment formulas, appearing there as -cap
        /// and +cap.
        /// </summary>
        public string cap = null!;
        public SamCalculationPackage package = null!;
        public CanadaFactorBook book = null!;
        public ExplanationContext ctx = null!;
        public List<SamAssetChargeResult> lookThroughFunds = null!;
        public List<SamLiabilityChargeResult> life = null!;
    }

    /// <summary>Rebuild the FSI 4.1 item-6.12 symmetric adjustment (docs §11.7).</summary>
    private static string Symmetric(string key, string label, string item, string current, string average,
        Func<CanadaFactor> bFactor, double value, string cell, ref Ctx a)
    {
        // Precedence is fixed: a supplied adjustment wins even when current and average index
        // values are also present.
        if (a.inputs.Item(item) is { } supplied)
        {
            // The supplied figure is recorded as its own input so the derived cell can reference
            // it.
            var suppliedCell = a.b.Input(key + ".item", label + ": SAM tab " + item, supplied, MimeNo.Models.ExplanationFormat.Percent,
                source: "SAM tab, Items, " + item, reference: Regulation.Sam.SymmetricAdjustment);
            // The value argument is passed in as the result; the formula text only records that
            // the supplied figure is clamped between -cap and +cap. For example, a supplied 14%
            // with a 10% bound is shown as 10%.
            return CanadaExplainerSupport.Derive(a.b, key, label, value, "MIN({1},MAX(-{1},{0}))",
                [suppliedCell, a.cap], "The supplied adjustment within ±10%", label, MimeNo.Models.ExplanationFormat.Percent,
                Regulation.Sam.SymmetricAdjustment, [cell]);
        }
        // The average must be strictly positive because it is the divisor below; an average of 0
        // or below, or a missing index, falls through to the bare input.
        if (a.inputs.Item(current) is { } ci && a.inputs.Item(average) is { } ai && ai > 0)
        {
            var ciCell = a.b.Input(key + ".ci", label + ": current index CI", ci, MimeNo.Models.ExplanationFormat.Number, source: "SAM tab, Items, " + current, reference: Regulation.Sam.SymmetricAdjustment);
            var aiCell = a.b.Input(key + ".ai", label + ": three-year average AI", ai, MimeNo.Models.ExplanationFormat.Number, source: "SAM tab, Items, " + average, reference: Regulation.Sam.SymmetricAdjustment);
            // The weight and b are read as factors from the book through the package, so they can
            // differ from the 50% written in the description.
            var weight = SamExplainer.Factor(a.b, key + ".w", label + ": weight", a.package, SamFactors.SymmetricWeight(a.book), Regulation.Sam.SymmetricAdjustment, MimeNo.Models.ExplanationFormat.Percent);
            var b = SamExplainer.Factor(a.b, key + ".b", label + ": b", a.package, bFactor(), Regulation.Sam.SymmetricAdjustment, MimeNo.Models.ExplanationFormat.Percent);
            // Placeholders follow the array order: {0} CI, {1} AI, {2} weight, {3} b, {4} bound.
            // For example, CI 110, AI 100, weight 50% and b 8% give (110 − 100) ÷ 100 = 10%, then
            // 10% − 8% = 2%, then × 50% = 1%, which lies within ±10% and stays 1%.
            return CanadaExplainerSupport.Derive(a.b, key, label, value, "MIN({4},MAX(-{4},{2}*(({0}-{1})/{1}-{3})))",
                [ciCell, aiCell, weight, b, a.cap], "min(10%, max(−10%, 50% × ((CI − AI) ÷ AI − b))) (FSI 4.1 6.12)",
                label, MimeNo.Models.ExplanationFormat.Percent, Regulation.Sam.SymmetricAdjustment, [cell]);
        }
        // When none of the three items is present, the passed-in value is recorded as a plain
        // input, and the source text states that it is 0.
        return a.b.Input(key, label, value, MimeNo.Models.ExplanationFormat.Percent, $"No {item} and no {current} / {average} on the SAM tab: 0", Regulation.Sam.SymmetricAdjustment, cells: [cell]);
    }
}
