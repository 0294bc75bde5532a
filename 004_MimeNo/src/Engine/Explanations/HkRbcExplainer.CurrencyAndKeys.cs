/*
 * Builds the step-by-step explanation of one Hong Kong RBC currency risk position and holds the
 * per-type lists of result cell names and labels used across the partial class.
 * CurrencyPositionSection reads one HkRbcCurrencyPositionResult row and writes it as inputs and
 * derived steps: net position, stress direction and charge, then the same chain without the loss
 * absorbing capacity. Each step returns a reference string that later formulas use through {0},
 * {1} and {2} placeholders. The static arrays are read-only tables, and Cells maps each result
 * type to its cell names.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Gives one explanation section per part and currency, built lazily through ctx.GetOrAdd under
    /// a key of the form HKRBC|currency|part|currency. Steps must run in this order, because each
    /// Derive formula refers to the reference strings returned by earlier Input, Derive or
    /// FactorRow calls.
    /// </summary>
    private static ExplanationSection CurrencyPositionSection(HkRbcCurrencyPositionResult row, ExplanationContext ctx)
    {
        return ctx.GetOrAdd($"HKRBC|currency|{row.Part}|{row.Currency}", () =>
        {
            var package = Package(ctx);
            var book = Book(ctx);
            // The home currency only appears in the summary text and in the factor note; the
            // amounts come already computed on the row.
            string home = package.Summary.HomeCurrency;
            var b = NewBuilder(ctx);
            b.Summary($"Currency risk position in {row.Currency} of {PartText(row.Part)} against {home}.");
            b.Group($"{row.Currency} position", "Charge = the currency's factor × the part's net position in the direction of the insurer's stress (a fall for a net long insurer, a rise for a net short one), not below zero; no offset between currencies (r.51, GL36 10.3).");
            // The returned string is a reference to this input. It is not the amount, and it is
            // passed in the arrays below to fill the formula placeholders.
            string assets = b.Input("hk.fx.assets", "Assets", row.Assets, ExplanationFormat.Amount,
                "Assets in the currency × the share kept (funds by their look-through currencies) and financing assets",
                Regulation.HkRbc.Currency, cells: new[] { "Assets" });
            string liabilities = b.Input("hk.fx.liabilities", "Liabilities", row.Liabilities, ExplanationFormat.Amount,
                "Insurance liabilities net of the ceded share, other liabilities and financing liabilities in the currency",
                Regulation.HkRbc.Currency, cells: new[] { "Liabilities" });
            string derivatives = b.Input("hk.fx.derivatives", "Derivatives", row.Derivatives, ExplanationFormat.Amount,
                "Currency exposure of the derivatives", Regulation.HkRbc.Currency, cells: new[] { "Derivatives" });
            // The placeholder order follows the array. With assets 1,000, liabilities 800 and
            // derivatives −50, {0}-{1}+{2} gives a net position of 150.
            string net = CanadaExplainerSupport.Derive(b, "hk.fx.net", "Net position", row.NetPosition,
                "{0}-{1}+{2}", new[] { assets, liabilities, derivatives }, "Assets − liabilities + derivatives",
                "Net position", ExplanationFormat.Amount, Regulation.HkRbc.Currency, cells: new[] { "NetPosition" });
            // The factor is looked up for this currency from the book. row.Factor is the value
            // shown, and the two are both handed to FactorRow.
            string factor = FactorRow(b, "hk.fx.factor", "Currency factor", row.Factor, package,
                HkRbcFactors.CurrencyFactor(book, row.Currency), Regulation.HkRbc.Currency, new[] { "Factor" },
                $"{row.Currency} against {home}: ", ExplanationFormat.Percent);
            // Its reference is not kept, so no formula uses the insurer-wide position directly. It
            // only explains where the sign below comes from.
            b.Input("hk.fx.insurer", "Net position of the insurer as a whole", row.InsurerNetPosition, ExplanationFormat.Amount,
                $"Σ of the {row.Currency} net positions of every part: it sets the direction of the stress (r.51(2)(b), GL36 10.3)",
                Regulation.HkRbc.Currency, cells: new[] { "InsurerNetPosition" });
            // The sign is taken as stored on the row, not recomputed here. row.Stress supplies the
            // wording before the colon.
            string sign = b.Input("hk.fx.sign", "Direction of the stress", row.StressSign, ExplanationFormat.Factor,
                $"{row.Stress}: +1 when the insurer is net long (the currency falls), −1 when net short (it rises)",
                Regulation.HkRbc.Currency, cells: new[] { "StressSign" });
            // Example with a factor of 10%: for a net position of −500 and sign +1, MAX(0, −500)
            // is 0 and there is no charge. With sign −1, 10% × 500 gives 50.
            string charge = CanadaExplainerSupport.Derive(b, "hk.fx.charge", "Charge", row.Charge,
                "{0}*MAX(0,{1}*{2})", new[] { factor, sign, net }, "Factor × the net position in the direction of the stress, not below zero",
                "Currency charge", ExplanationFormat.Amount, Regulation.HkRbc.Currency, cells: new[] { "Charge" });
            // This chain reuses the same factor reference, so only the net position and the sign
            // differ from the main charge.
            string netWithout = b.Input("hk.fx.net.without", "Net position without the loss absorbing capacity",
                row.NetPositionWithoutLac, ExplanationFormat.Amount,
                "The same with the assets at their share after the policy holder share only (no FDB absorption)",
                Regulation.HkRbc.LossAbsorbingCapacity, cells: new[] { "NetPositionWithoutLac" });
            b.Input("hk.fx.insurer.without", "Net position of the insurer without the loss absorbing capacity",
                row.InsurerNetPositionWithoutLac, ExplanationFormat.Amount,
                "Σ of the parts' net positions without the FDB absorption", Regulation.HkRbc.LossAbsorbingCapacity,
                cells: new[] { "InsurerNetPositionWithoutLac" });
            // Unlike the main sign, this one is computed here from
            // row.InsurerNetPositionWithoutLac. A value of exactly zero counts as net long (+1).
            // It has no cells argument because CurrencyKeys has no matching column.
            string signWithout = b.Input("hk.fx.sign.without", "Direction of the stress without the loss absorbing capacity",
                row.InsurerNetPositionWithoutLac >= 0 ? 1 : -1, ExplanationFormat.Factor,
                "+1 when the insurer is net long without the FDB absorption, −1 when net short", Regulation.HkRbc.LossAbsorbingCapacity);
            // The returned reference is discarded because nothing refers to the charge without
            // LAC. The headline is the main charge.
            CanadaExplainerSupport.Derive(b, "hk.fx.charge.without", "Charge without the loss absorbing capacity",
                row.ChargeWithoutLac, "{0}*MAX(0,{1}*{2})", new[] { factor, signWithout, netWithout },
                "Factor × the net position without the LAC in the direction of the stress, not below zero",
                "Currency charge without the loss absorbing capacity", ExplanationFormat.Amount,
                Regulation.HkRbc.LossAbsorbingCapacity, cells: new[] { "ChargeWithoutLac" });
            // Cover is called after every input and step has been added, with the row's type as
            // argument.
            Cover(b, typeof(HkRbcCurrencyPositionResult));
            // The with-LAC charge is marked as the headline of the section.
            b.Headline(charge);
            return b.Build();
        });
    }

    /// <summary>
    /// The names of the summary cells, given in the same form as the keys in the other per-type
    /// arrays.
    /// </summary>
    private static readonly string[] SummaryKeys =
        ["CompanyType", "RulesBasis", "HomeCurrency", "CurrentEstimateBasis", "PartCount", "InterestRateUp", "InterestRateDown", "InterestRateRisk", "InterestRateDirection", "CreditSpreadRisk",
    "EquityRisk", "EquityInfrastructureRisk", "EquityOtherRisk", "PropertyRisk", "CurrencyRisk", "MarketRiskUndiversified", "MarketRiskBeforeTransitional",
    "TransitionalReduction", "MarketRisk", "MarketMatrix", "InterestRateCurves", "CreditSpreadMethod", "Mortality", "Longevity", "LifeCatastrophe", "Morbidity", "Lapse", "Expense",
    "LifeRiskUndiversified", "LifeRisk", "LifeRiskSource", "PremiumRisk", "ReserveRisk", "PremiumReserveRisk", "NaturalCatastrophe", "NaturalCatastropheSource",
    "ManMadeNonSystemic", "ManMadeSystemic", "CatastropheRisk", "CatastropheRecoveriesDefault", "GeneralOtherThanMortgage", "MortgageInsuranceRisk", "MortgageInsuranceSource",
    "GeneralInsuranceRisk", "LapseComponent", "LapseLevelTrend", "LapseMass", "MorbidityCategory4Stress", "MorbidityCategory4Inception", "MorbidityCategory4Recovery",
    "TransitionalPercentage", "TransitionalSource", "CounterpartyDefaultRisk", "OtherRisk", "ModulesUndiversified", "Diversification", "DiversifiedRiskCapital", "OperationalRisk", "OperationalRiskCapped",
    "PcaWithoutLac", "PcaWithLac", "LossAbsorbingCapacity", "LacCap", "LacCapSource", "LacCapAdjustment", "PcaBeforeTax", "EffectiveTaxRate", "TaxAdjustment",
    "OtherPcaAdjustment", "PrescribedCapitalAmount", "DisplayPca", "PcaBeforeTransitional", "MinimumCapitalAmount", "MinimumCapitalFloor", "MoceLongTerm", "MoceGeneral", "Moce", "NetAssets",
    "ValuationAdjustment", "Deductions", "UnlimitedTier1", "LimitedTier1Instruments", "LimitedTier1", "LimitedTier1Excess", "Tier2BeforeLimit", "Tier2Limit", "Tier2", "CapitalBase",
    "DisplayCapitalBase", "SolvencyRatio", "SolvencyRatioDisplay", "MinimumCapitalRatio", "MinimumCapitalRatioDisplay", "Surplus", "MeetsPca", "MeetsMca", "MeetsMinimumCapital",
    "InterventionLevel", "ComplianceAssessment", "ExpectedPca", "ExpectedCapitalBase", "ExpectedSolvencyRatio", "ReconciliationStatus"];

    private static readonly string[] AssetKeys =
        ["BalanceSheetValue", "Exposure", "Duration", "RemainingTermYears", "PolicyholderShare", "FdbAbsorption", "InterestRateSensitive", "InterestUpChange", "InterestDownChange",
    "GreenBond", "SpreadShock", "SpreadReductionFactor", "SpreadBaseValue", "SpreadStressedValue", "CreditSpreadLoss", "EquityShare", "EquityFactor",
    "EquityReductionFactor", "EligibleInfrastructureEquity", "EquityLoss", "PropertyFactor", "PropertyLoss", "DefaultFactor", "DefaultLoss", "OtherRiskLoss", "CapitalDeduction", "TotalStressLoss"];

    private static readonly string[] LiabilityKeys =
        ["BestEstimate", "CededShare", "CurrentEstimate", "NetCurrentEstimate", "MatchingAdjustment", "LiabilityDuration", "Moce", "InterestUpChange", "InterestDownChange",
    "MaSpreadChange", "MaEquityChange", "DiscountRate", "ModelScale", "ModelPresentValue", "GroupBusiness", "Mortality", "Longevity", "LifeCatastrophe", "Morbidity", "LapseUp",
    "LapseDown", "MassLapse", "Lapse", "Expense", "FdbAbsorption", "FutureDiscretionaryBenefits", "LifeRiskUndiversified", "PremiumVolume", "ReserveVolume",
    "GrossPremium12m", "AverageLiability", "ReinsuranceAsset", "ReinsuranceDefaultFactor", "ReinsuranceDefaultCharge"];

    private static readonly string[] DerivativeKeys =
        ["MarketValue", "Notional", "AddOnFactor", "Collateral", "Exposure", "DefaultFactor", "DefaultCharge", "EquityDelta", "EquityLoss", "InterestUpChange", "InterestDownChange"];

    private static readonly string[] SftKeys =
        ["AssetValue", "LiabilityValue", "GrossExposure", "Collateral", "NetExposure", "DefaultFactor", "DefaultCharge", "InterestUpChange", "InterestDownChange"];

    private static readonly string[] PartKeys =
        ["Order", "IsRestricted", "MarketRisk", "LifeRisk", "GeneralInsuranceRisk", "CounterpartyDefaultRisk", "Undiversified", "Diversification", "Diversified", "OperationalRisk",
    "OperationalRiskCapped", "OtherRisk", "Pca", "PcaWithoutLac", "LossAbsorbingCapacity", "LacCap", "LacCapAdjustment", "Assets", "Liabilities"];

    private static readonly string[] MarketRiskKeys =
        ["Order", "AssetChange", "LiabilityChange", "LossWithoutLac", "Loss", "UsedInAggregation"];

    private static readonly string[] LifeRiskKeys =
        ["Order", "AmountWithoutLac", "Amount", "Blocks"];

    private static readonly string[] LineKeys =
        ["Order", "PremiumVolume", "ReserveVolume", "PremiumFactor", "ReserveFactor", "PremiumRisk", "ReserveRisk", "Correlation", "CatastropheRisk",
    "CatastropheCorrelation", "Combined", "Blocks"];

    private static readonly string[] CatastropheKeys =
        ["Order", "Exposure", "Factor", "GrossLoss", "Recoveries", "NetLoss"];

    /// <summary>
    /// Each of these eleven names is passed as a cells argument in CurrencyPositionSection. A new
    /// column on the currency row needs both an entry here and a matching step there.
    /// </summary>
    private static readonly string[] CurrencyKeys =
        ["Assets", "Liabilities", "Derivatives", "NetPosition", "NetPositionWithoutLac", "InsurerNetPosition", "InsurerNetPositionWithoutLac",
    "StressSign", "Factor", "Charge", "ChargeWithoutLac"];

    /// <summary>
    /// This maps each result type to its cell names. The two Canada component types have a single
    /// cell, Amount. A type missing from the dictionary has no entry to look up.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(HkRbcSummary)] = SummaryKeys,
        [typeof(HkRbcAssetChargeResult)] = AssetKeys,
        [typeof(HkRbcLiabilityChargeResult)] = LiabilityKeys,
        [typeof(HkRbcDerivativeChargeResult)] = DerivativeKeys,
        [typeof(HkRbcSftChargeResult)] = SftKeys,
        [typeof(HkRbcPartResult)] = PartKeys,
        [typeof(HkRbcMarketRiskResult)] = MarketRiskKeys,
        [typeof(HkRbcLifeRiskResult)] = LifeRiskKeys,
        [typeof(HkRbcLineResult)] = LineKeys,
        [typeof(HkRbcCatastropheResult)] = CatastropheKeys,
        [typeof(HkRbcCurrencyPositionResult)] = CurrencyKeys,
        [typeof(CanadaComponentResult)] = ["Amount"],
        [typeof(CanadaCapitalLineResult)] = ["Amount"],
    };

    /// <summary>
    /// There are five market risk names, written in lower case for use inside sentences.
    /// </summary>
    private static readonly string[] MarketNames = ["interest rate", "credit spread", "equity", "property", "currency"];
    /// <summary>
    /// LifeFactorKeys and LifeNames have six entries in the same order, so the entry at a given
    /// position in one matches the entry at that position in the other.
    /// </summary>
    private static readonly string[] LifeFactorKeys = ["Mortality", "Longevity", "Catastrophe", "Morbidity", "Lapse", "Expense"];
    private static readonly string[] LifeNames = ["mortality", "longevity", "life catastrophe", "morbidity", "lapse", "expense"];
    private static readonly string[] ModuleNames = ["market", "life insurance", "general insurance", "counterparty default and other"];
    /// <summary>
    /// There are three keys, one per year, each written as a dotted Transitional.Percentage name.
    /// </summary>
    private static readonly string[] TransitionalPercentageKeys =
    [
        "Transitional.Percentage.Year1", "Transitional.Percentage.Year2", "Transitional.Percentage.Year3",
    ];

    /// <summary>
    /// Each Id here is also a name in LiabilityKeys, and each tuple adds a display label and a
    /// format. The discount rate is shown as a rate, the model scale as a factor, and the rest as
    /// amounts.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] LifeLiabilityCells =
    [
        ("DiscountRate", "Discount rate", ExplanationFormat.Rate),
        ("ModelScale", "Model scale", ExplanationFormat.Factor),
        ("ModelPresentValue", "Modelled present value", ExplanationFormat.Amount),
        ("Mortality", "Mortality", ExplanationFormat.Amount),
        ("Longevity", "Longevity", ExplanationFormat.Amount),
        ("LifeCatastrophe", "Life catastrophe", ExplanationFormat.Amount),
        ("Morbidity", "Morbidity", ExplanationFormat.Amount),
        ("LapseUp", "Lapse up", ExplanationFormat.Amount),
        ("LapseDown", "Lapse down", ExplanationFormat.Amount),
        ("MassLapse", "Mass lapse", ExplanationFormat.Amount),
        ("Lapse", "Lapse", ExplanationFormat.Amount),
        ("Expense", "Expense", ExplanationFormat.Amount),
        ("FutureDiscretionaryBenefits", "Future discretionary benefits", ExplanationFormat.Amount),
        ("LifeRiskUndiversified", "Life stresses after the FDB absorption", ExplanationFormat.Amount),
    ];

    /// <summary>
    /// Both Ids are names in LiabilityKeys and are shown as amounts.
    /// </summary>
    private static readonly (string Id, string Label, ExplanationFormat Format)[] GeneralLiabilityCells =
    [
        ("PremiumVolume", "Premium volume", ExplanationFormat.Amount),
        ("ReserveVolume", "Reserve volume", ExplanationFormat.Amount),
    ];
}
