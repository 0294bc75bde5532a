/*
 * Defines the static tables that say which cells of each model type the explainer can explain,
 * along with related cell-name groups, shock tenors and module labels. Cells maps each model type
 * to its explainable keys, and CellLookup rebuilds that map as case-insensitive sets for fast
 * membership checks. Summary and metrics names are listed both with a prefix ("Summary.",
 * "AssetMetrics.") and bare, so either spelling matches. Paired arrays with and without a
 * StandardFormula suffix hold two alternative cell groups for total, market, operational and
 * adjustment figures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// Each Asset*Cells pair puts the Scr-prefixed key first and its short column alias second,
        /// and both spellings also appear in AssetKeys.
        /// </summary>
        private static readonly string[] AssetInterestCells = ["ScrInterest", "Interest"];
        private static readonly string[] AssetSpreadCells = ["ScrSpread", "Spread"];
        private static readonly string[] AssetEquityCells = ["ScrEquity", "Equity"];
        private static readonly string[] AssetLteCells = ["ScrLongTermEquity", "LongTermEquity"];
        private static readonly string[] AssetPropertyCells = ["ScrProperty", "Property"];
        private static readonly string[] AssetFxCells = ["ScrFx", "FX"];
        private static readonly string[] AssetConcentrationCells = ["ScrConcentration", "Concentration"];
        private static readonly string[] AssetStandaloneCells = ["ScrStandaloneMarket", "StandaloneMarket"];

        /// <summary>
        /// Asset keys combine four spellings: Scr-prefixed amounts, their Percent forms, short
        /// column aliases and the aliases' Percent forms. AlvirioRatingScoreDisplay is the one
        /// non-SCR key.
        /// </summary>
        private static readonly string[] AssetKeys =
        [
            "ScrInterestUpLoss", "ScrInterestDownLoss", "ScrInterest", "ScrSpreadDuration", "ScrSpread", "ScrEquity",
            "ScrLongTermEquity", "ScrProperty", "ScrFx", "ScrConcentration", "ScrStandaloneMarket", "AlvirioRatingScoreDisplay",
            "ScrInterestPercent", "ScrSpreadPercent", "ScrEquityPercent", "ScrLongTermEquityPercent", "ScrPropertyPercent",
            "ScrFxPercent", "ScrConcentrationPercent", "ScrStandaloneMarketPercent", "Interest", "Spread", "Equity",
            "LongTermEquity", "Property", "FX", "Concentration", "StandaloneMarket", "InterestPercent", "SpreadPercent",
            "EquityPercent", "LongTermEquityPercent", "PropertyPercent", "FXPercent", "ConcentrationPercent",
            "StandaloneMarketPercent"
        ];

        /// <summary>
        /// Funds have no long-term equity or spread duration keys, and expose CalculatedRatingScore
        /// where assets use AlvirioRatingScoreDisplay.
        /// </summary>
        private static readonly string[] FundKeys =
        [
            "ScrInterestUpLoss", "ScrInterestDownLoss", "ScrInterest", "ScrSpread", "ScrEquity", "ScrProperty", "ScrFx",
            "ScrConcentration", "ScrStandaloneMarket", "CalculatedRatingScore", "ScrInterestPercent", "ScrSpreadPercent",
            "ScrEquityPercent", "ScrPropertyPercent", "ScrFxPercent", "ScrConcentrationPercent", "ScrStandaloneMarketPercent",
            "Interest", "Spread", "Equity", "Property", "FX", "Concentration", "StandaloneMarket", "InterestPercent",
            "SpreadPercent", "EquityPercent", "PropertyPercent", "FXPercent", "ConcentrationPercent", "StandaloneMarketPercent"
        ];

        /// <summary>
        /// Constituent rows name amounts with a Scr suffix (InterestScr, FxScrGross) instead of a
        /// Scr prefix, but share the short aliases used by assets and funds.
        /// </summary>
        private static readonly string[] ConstituentKeys =
        [
            "InterestUpLoss", "InterestDownLoss", "InterestScr", "SpreadScr", "EquityScr", "PropertyScr", "FxScrGross",
            "ConcentrationScr", "StandaloneMarketScr", "InterestScrPercent", "SpreadScrPercent", "EquityScrPercent",
            "PropertyScrPercent", "FxScrGrossPercent", "ConcentrationScrPercent", "StandaloneMarketScrPercent", "Interest",
            "Spread", "Equity", "Property", "FX", "Concentration", "StandaloneMarket", "InterestPercent", "SpreadPercent",
            "EquityPercent", "PropertyPercent", "FXPercent", "ConcentrationPercent", "StandaloneMarketPercent"
        ];

        /// <summary>
        /// Securities financing transactions add counterparty fields and carry only the interest
        /// and FX market keys.
        /// </summary>
        private static readonly string[] SftKeys =
        [
            "CounterpartyLgd", "CounterpartyIndicativeCharge", "CollateralisationRatio", "ScrInterestUpLoss", "ScrInterestDownLoss",
            "ScrInterest", "ScrFx", "CounterpartyIndicativeChargePercent", "ScrInterestPercent", "ScrFxPercent", "Counterparty",
            "Interest", "FX", "CounterpartyPercent", "InterestPercent", "FXPercent"
        ];

        /// <summary>
        /// Derivatives carry CDS spread up/down losses and signed equity, property and
        /// underlying-spread losses. The short "Spread" alias sits beside ScrCdsSpread, and there
        /// are no Equity or Property aliases.
        /// </summary>
        private static readonly string[] DerivativeKeys =
        [
            "ScrInterestUpLoss", "ScrInterestDownLoss", "ScrInterest", "ScrFx", "ScrCdsSpreadUpLoss", "ScrCdsSpreadDownLoss",
            "ScrCdsSpread", "ScrEquitySignedLoss", "ScrPropertySignedLoss", "ScrUnderlyingSpreadSignedLoss", "ScrStandaloneMarket",
            "ScrInterestPercent", "ScrFxPercent", "ScrCdsSpreadPercent", "ScrStandaloneMarketPercent", "Interest", "FX",
            "Spread", "StandaloneMarket", "InterestPercent", "FXPercent", "SpreadPercent", "StandaloneMarketPercent"
        ];

        /// <summary>
        /// Liabilities expose only interest, FX and standalone market keys.
        /// </summary>
        private static readonly string[] LiabilityKeys =
        [
            "ScrInterestUpLoss", "ScrInterestDownLoss", "ScrInterest", "ScrFx", "ScrStandaloneMarket", "ScrInterestPercent",
            "ScrFxPercent", "ScrStandaloneMarketPercent", "Interest", "FX", "StandaloneMarket", "InterestPercent", "FXPercent",
            "StandaloneMarketPercent"
        ];

        /// <summary>
        /// Used twice in Cells, once prefixed with "Summary." and once bare. For example,
        /// "TotalScr" yields both "Summary.TotalScr" and "TotalScr", so the 39 names give 78 keys.
        /// </summary>
        private static readonly string[] SummaryProperties =
        [
            "RiskMargin", "TotalLiabilities", "ExcessAssetsOverLiabilities",
            "OtherOwnFundsAdjustment", "OwnFundsProxy", "InterestUpLoss", "InterestDownLoss", "InterestScr", "SpreadScr",
            "CreditDerivativeSpreadScr", "EquityType1Scr", "EquityType2Scr", "EquityScr", "PropertyScr", "FxScr",
            "ConcentrationScr", "MarketScr", "StandardFormulaMarketScr", "CounterpartyScr", "LifeUwScr", "HealthUwScr",
            "NonLifeUwScr", "BasicScr", "OperationalRisk", "LacTp", "LacDt", "TotalAdjustments", "TotalScr",
            "StandardFormulaTotalScr", "FreeSurplus", "EffectiveSolvencyRatio", "SolvencyRatio",
            "TransitionalTechnicalProvisionsDeduction", "LinearMcr", "MinimumCapitalRequirement", "McrRatio",
            "EligibleOwnFundsScr", "EligibleOwnFundsMcr", "EligibleOwnFundsSolvencyRatio"
        ];

        /// <summary>
        /// Registered in Cells both bare and prefixed with "AssetMetrics.", in the same way as
        /// SummaryProperties.
        /// </summary>
        private static readonly string[] MetricsProperties =
        [
            "WeightedAverageRating", "WeightedAverageRatingScore", "WeightedAverageSpreadDisplay", "WeightedAverageSpread"
        ];

        /// <summary>
        /// "RiskMargin" also appears in SummaryProperties, but each type has its own set in
        /// CellLookup, so the two do not clash.
        /// </summary>
        private static readonly string[] RiskMarginProperties = ["RiskMargin", "InterestUpRiskMargin", "InterestDownRiskMargin"];

        private static readonly string[] OperationalProperties =
        [
            "PremiumBasedAmount", "ProvisionBasedAmount", "BaseOperationalAmount", "BscrCap", "UnitLinkedExpenseAddOn",
            "OperationalScr", "LacTp", "GrossTaxEffect", "LacDt", "AppliedLacTp", "AppliedLacDt", "TotalAdjustment"
        ];

        /// <summary>
        /// Column names shared by every ScrDetailRow, whatever SCR module the row belongs to.
        /// </summary>
        private static readonly string[] DetailRowKeys = ["Exposure", "Base", "Up", "Down", "Stress", "Capital"];


        /// <summary>
        /// Every entry here is a prefixed key that is also registered in Cells under
        /// CalculationSummary or AssetPortfolioMetrics.
        /// </summary>
        public static IReadOnlyList<string> DashboardKeys { get; } =
        [
            "Summary.RiskMargin", "Summary.TotalLiabilities", "Summary.OwnFundsProxy", "Summary.TotalScr",
            "Summary.FreeSurplus", "Summary.EffectiveSolvencyRatio", "AssetMetrics.WeightedAverageRating",
            "AssetMetrics.WeightedAverageRatingScore", "AssetMetrics.WeightedAverageSpreadDisplay"
        ];

        /// <summary>
        /// Keys are exact runtime types, so a subclass of a listed model finds no entry. This
        /// initializer reads the key arrays declared above it, and CellLookup below reads Cells.
        /// Static initializers run in textual order within a file, so moving either one above what
        /// it reads leaves it reading null.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
        {
            [typeof(AssetInput)] = AssetKeys,
            [typeof(FundInput)] = FundKeys,
            [typeof(FundConstituentScrRow)] = ConstituentKeys,
            [typeof(SecuritiesFinancingTransactionInput)] = SftKeys,
            [typeof(DerivativeInput)] = DerivativeKeys,
            [typeof(LiabilityInput)] = LiabilityKeys,
            [typeof(CalculationSummary)] = SummaryProperties.Select(x => $"Summary.{x}").Concat(SummaryProperties).ToArray(),
            [typeof(AssetPortfolioMetrics)] = MetricsProperties.Select(x => $"AssetMetrics.{x}").Concat(MetricsProperties).ToArray(),
            [typeof(DashboardMetric)] = ["DisplayValue", "Amount"],
            [typeof(OwnFundsBridgeRow)] = ["ImpactDisplay", "RunningTotalDisplay", "Impact", "RunningTotal"],
            [typeof(ScrComponentResult)] = ["DisplayValue", "Amount"],
            [typeof(ScrInvestigation)] = ["Amount"],
            [typeof(ScrDetailRow)] = DetailRowKeys,
            [typeof(RiskMarginInvestigation)] = RiskMarginProperties,
            [typeof(OperationalRiskInvestigation)] = OperationalProperties
        };

        /// <summary>
        /// Comparison is OrdinalIgnoreCase, so "summary.totalscr" matches "Summary.TotalScr".
        /// Duplicate keys for a type collapse into one set entry.
        /// </summary>
        private static readonly Dictionary<Type, HashSet<string>> CellLookup = Cells.ToDictionary(
            x => x.Key,
            x => new HashSet<string>(x.Value, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Holds 31 tenors: every whole step from 1 to 20, then widening gaps up to 150.
        /// </summary>
        private static readonly double[] ShockTableTenors =
        [
            1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 25, 30, 40, 50, 60, 70, 80, 90, 100, 120, 150
        ];

        /// <summary>
        /// Each plain *Cells array below is a subset of its StandardFormula counterpart. Entries
        /// mix "Summary." keys, "OperationalRisk." keys and "Metric:" keys that carry a display
        /// label after the colon.
        /// </summary>
        private static readonly string[] TotalScrCellsStandardFormula =
            ["Summary.TotalScr", "Summary.StandardFormulaTotalScr", "Metric:Total SCR", "Metric:Standard formula SCR (reference)"];

        private static readonly string[] TotalScrCells =
            ["Summary.TotalScr", "Metric:Total SCR"];

        private static readonly string[] MarketScrCellsStandardFormula =
            ["Summary.MarketScr", "Summary.StandardFormulaMarketScr"];

        /// <summary>
        /// Holds only the standard-formula market key; Summary.MarketScr appears only in the
        /// StandardFormula variant.
        /// </summary>
        private static readonly string[] MarketScrCells =
            ["Summary.StandardFormulaMarketScr"];

        /// <summary>
        /// Basic SCR has a single group, with no StandardFormula variant.
        /// </summary>
        private static readonly string[] BasicScrCells =
            ["Summary.BasicScr", "Metric:Basic SCR"];

        private static readonly string[] OperationalRiskCellsStandardFormula =
            ["Summary.OperationalRisk", "OperationalRisk.OperationalScr", "Metric:Operational risk"];

        /// <summary>
        /// The plain variant leaves out both the Summary key and the Metric label, keeping only the
        /// investigation's own cell.
        /// </summary>
        private static readonly string[] OperationalRiskCells =
            ["OperationalRisk.OperationalScr"];

        private static readonly string[] LacTpCellsStandardFormula =
            ["Summary.LacTp", "OperationalRisk.AppliedLacTp", "Metric:LAC TP"];

        /// <summary>
        /// The plain LAC TP and LAC DT groups drop only the applied figure from the operational
        /// risk investigation.
        /// </summary>
        private static readonly string[] LacTpCells =
            ["Summary.LacTp", "Metric:LAC TP"];

        private static readonly string[] LacDtCellsStandardFormula =
            ["Summary.LacDt", "OperationalRisk.AppliedLacDt", "Metric:LAC DT"];

        private static readonly string[] LacDtCells =
            ["Summary.LacDt", "Metric:LAC DT"];

        private static readonly string[] TotalAdjustmentCellsStandardFormula =
            ["Summary.TotalAdjustments", "OperationalRisk.TotalAdjustment"];

        private static readonly string[] TotalAdjustmentCells =
            ["Summary.TotalAdjustments"];

        /// <summary>
        /// Links each detail row to the investigation it was drilled down from.
        /// </summary>
        private sealed class DrilldownRegistry
        {
            /// <summary>
            /// ConditionalWeakTable matches rows by reference and does not keep them alive. An
            /// entry disappears once its row is garbage-collected, and the table allows concurrent
            /// access.
            /// </summary>
            public ConditionalWeakTable<ScrDetailRow, ScrInvestigation> Parents { get; } = new();
        }

        /// <summary>
        /// Invariant culture keeps number formatting and parsing independent of the current
        /// thread's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// These module names are display labels in a fixed order and differ from the cell keys,
        /// for example "Currency" rather than "FX" and "Non-life" rather than "NonLifeUwScr".
        /// </summary>
        private static readonly string[] MarketModules = new[] { "Interest", "Equity", "Property", "Spread", "Currency", "Concentration" };
        private static readonly string[] BasicModules = new[] { "Market", "Counterparty", "Life", "Health", "Non-life" };
    }
}
