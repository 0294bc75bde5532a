/*
 * Turns a finished CalculationPackage into the rows and aggregates the dashboard binds to.
 * BuildDashboardCollections reads the package summary and fills BalanceSheetMetrics,
 * OwnFundsBridgeMetrics and ScrComponents. It shows the full Solvency II layout only when
 * SolvencyIiEnabled is set; otherwise it shows a plain valuation balance sheet and empties the
 * other two collections. BuildPortfolioMetrics sets AssetMetrics and LiabilityMetrics, matching
 * calculated results to the view model's Assets and Liabilities input rows by Id to read asset
 * class, projection term and runoff. RefreshSavedRuns reloads SavedRuns from the repository, and
 * every collection here is refilled through ReplaceCollection.
 */
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Builds three dashboard collections from the package summary, so it must run after a
    /// calculation has produced that summary; the Solvency II switch decides which of two
    /// balance-sheet layouts is used.
    /// </summary>
    private void BuildDashboardCollections(CalculationPackage package)
    {
        var s = package.Summary;

        // Without Solvency II, liabilities carry no risk margin, and the net line is "Valuation
        // net assets" rather than excess of assets over liabilities and own funds.
        if (!SolvencyIiEnabled)
        {
            ReplaceCollection(BalanceSheetMetrics, new[]
            {
                new DashboardMetric { Label = "Physical assets valuation", Amount = s.PhysicalAssets, Note = "Shared valuation under " + s.ActiveScenarioLabel },
                new DashboardMetric { Label = "Positive derivative MtM", Amount = s.DerivativeAssets, Note = "Positive derivative MtM shown on the asset side" },
                new DashboardMetric { Label = "SFT financing assets", Amount = s.FinancingAssets, Note = "Reverse repo / securities-borrowing and other positive financing balances" },
                new DashboardMetric { Label = "Reinsurers' share of the best estimates", Amount = s.ReinsuranceRecoverables, Note = "Best estimate × ceded share of each quota share, surplus or facultative treaty" },
                new DashboardMetric { Label = "Total assets valuation", Amount = s.TotalAssets, Note = "Physical assets + positive derivative MtM + SFT financing assets + reinsurers' share" },
                new DashboardMetric { Label = "Liability cashflow valuation", Amount = s.BestEstimateLiabilities, Note = "Shared liability cashflow valuation under " + s.ActiveScenarioLabel + "; no Solvency II risk margin" },
                new DashboardMetric { Label = "Other liabilities", Amount = s.OtherLiabilities, Note = "Non-technical liabilities" },
                new DashboardMetric { Label = "Negative derivative MtM", Amount = s.DerivativeLiabilities, Note = "Absolute value of negative derivative MtM" },
                new DashboardMetric { Label = "SFT financing liabilities", Amount = s.FinancingLiabilities, Note = "Repo / cash-collateral-return and other negative financing balances" },
                new DashboardMetric { Label = "Valuation liabilities", Amount = s.ValuationLiabilities, Note = "Liability cashflows + other liabilities + negative derivatives + SFT liabilities; excludes regime-specific risk margin" },
                new DashboardMetric { Label = "Valuation net assets", Amount = s.ValuationNetAssets, Note = "Total assets − valuation liabilities" }
            });

            // Both collections are emptied so that rows from an earlier Solvency II run do not
            // stay on screen beside the valuation-only balance sheet.
            OwnFundsBridgeMetrics.Clear();
            ScrComponents.Clear();
            return;
        }

        // Deductions are shown negated so each row reads as its signed effect on own funds. The
        // rules-specific metrics from SolvencyIiCapitalRules.DashboardMetrics are appended after
        // the solvency ratio row.
        ReplaceCollection(BalanceSheetMetrics, new[]
        {
            new DashboardMetric { Label = "Physical assets valuation", Amount = s.PhysicalAssets, Note = "Calculated physical-asset values under " + s.ActiveScenarioLabel },
            new DashboardMetric { Label = "Positive derivative MtM", Amount = s.DerivativeAssets, Note = "Positive hedge MtM shown on the asset side" },
            new DashboardMetric { Label = "SFT financing assets", Amount = s.FinancingAssets, Note = "Reverse repo / securities-borrowing and other positive financing balances" },
            new DashboardMetric { Label = "Reinsurers' share of the best estimates", Amount = s.ReinsuranceRecoverables, Note = "Best estimate × ceded share of each quota share, surplus or facultative treaty" },
            new DashboardMetric { Label = "Total assets valuation", Amount = s.TotalAssets, Note = "Physical assets + positive derivative MtM + SFT financing assets + reinsurers' share" },
            new DashboardMetric { Label = "Best estimate liabilities", Amount = s.BestEstimateLiabilities, Note = "Cashflow valuation under " + s.ActiveScenarioLabel },
            new DashboardMetric { Label = "Risk margin", Amount = s.RiskMargin, Note = "Cost-of-capital runoff model" },
            new DashboardMetric { Label = "Other liabilities", Amount = s.OtherLiabilities, Note = "Non-technical liabilities: debt, tax, payables, pensions/provisions and similar balance-sheet items" },
            new DashboardMetric { Label = "Negative derivative MtM", Amount = s.DerivativeLiabilities, Note = "Absolute value of negative hedge MtM shown on liability side" },
            new DashboardMetric { Label = "SFT financing liabilities", Amount = s.FinancingLiabilities, Note = "Repo / cash-collateral-return and other negative financing balances" },
            new DashboardMetric { Label = "Total liabilities valuation", Amount = s.TotalLiabilities, Note = "BEL + risk margin + other liabilities + negative derivative MtM + SFT financing liabilities" + (s.TransitionalTechnicalProvisionsDeduction > 0 ? " − transitional deduction from technical provisions" : string.Empty) },
            new DashboardMetric { Label = "Excess of assets over liabilities", Amount = s.ExcessAssetsOverLiabilities, Note = "Solvency II balance-sheet net assets = total assets − total liabilities. This is the amount that balances the balance sheet; it is not the same as Eligible Own Funds." },
            new DashboardMetric { Label = "Qualifying subordinated own funds", Amount = s.QualifyingSubordinatedOwnFunds, Note = "Subordinated liabilities that remain on the liability side of the balance sheet but qualify as regulatory own funds." },
            new DashboardMetric { Label = "Foreseeable distributions deduction", Amount = -s.ForeseeableDistributionsDeduction, Note = "Deduction for foreseeable dividends, distributions and charges." },
            new DashboardMetric { Label = "Group / non-available / D&A deductions", Amount = -s.GroupOwnFundsDeductions, Note = "Group availability, non-available own-fund and deduction-and-aggregation deductions." },
            new DashboardMetric { Label = "Non-Solvency II regulated entity own funds", Amount = s.NonSolvencyIiRegulatedEntityOwnFunds, Note = "Eligible own funds contributed by non-Solvency II regulated entities / sectoral regimes." },
            new DashboardMetric { Label = s.UsesExplicitOwnFundsBridge ? "Other own-funds bridge residual" : "Legacy aggregate own-funds adjustment", Amount = s.UsesExplicitOwnFundsBridge ? s.OtherOwnFundsBridgeResidual : s.OtherOwnFundsAdjustment, Note = s.UsesExplicitOwnFundsBridge ? "Signed residual / rounding reconciliation in the explicit own-funds bridge." : "A single aggregate adjustment. Enter the own-funds bridge components separately to split it into its regulatory parts." },
            new DashboardMetric { Label = "Total own-funds bridge adjustment", Amount = s.OtherOwnFundsAdjustment, Note = s.OwnFundsBridgeSourceLabel },
            new DashboardMetric { Label = "Own funds (before tiering limits)", Amount = s.OwnFundsProxy, Note = "Excess of assets over liabilities + regulatory own-funds bridge adjustments. Tiering and eligibility limits are not applied." },
            new DashboardMetric { Label = "Basic SCR", Amount = s.BasicScr, Note = "Market + counterparty + underwriting modules after correlation" },
            new DashboardMetric { Label = "Operational risk", Amount = s.OperationalRisk, Note = "Standard-formula operational calculation" },
            new DashboardMetric { Label = "LAC TP", Amount = s.LacTp, Note = "Loss-absorbing capacity of technical provisions" },
            new DashboardMetric { Label = "LAC DT", Amount = s.LacDt, Note = "Loss-absorbing capacity of deferred taxes" },
            new DashboardMetric { Label = "Total SCR", Amount = s.TotalScr, Note = $"{s.CapitalModelModeLabel}: BSCR + operational − LAC TP − LAC DT" },
            new DashboardMetric { Label = "Standard formula SCR (reference)", Amount = s.StandardFormulaTotalScr, Note = "Standard formula SCR shown for comparison alongside a partial internal model or external headline capital" },
            new DashboardMetric { Label = "Free surplus", Amount = s.FreeSurplus, Note = "Own funds (before tiering limits) − SCR" },
            new DashboardMetric { Label = "Solvency ratio", Amount = s.SolvencyRatio, Format = "P1", DisplayOverride = s.SolvencyRatioDisplay, Note = s.SolvencyRatioStatus },
        }.Concat(SolvencyIiCapitalRules.DashboardMetrics(s)));

        // The bridge starts from balance-sheet net assets, and each later row adds its impact to
        // this running value.
        var bridgeRunning = s.ExcessAssetsOverLiabilities;
        var bridgeRows = new List<OwnFundsBridgeRow>
        {
            new()
            {
                Label = "Excess of assets over liabilities",
                RunningTotal = bridgeRunning,
                IsAnchor = true,
                Note = "Balance-sheet net assets: assets − liabilities."
            }
        };

        // Local function that captures bridgeRunning and bridgeRows. Each call adds the impact
        // first and then records the new cumulative total, so row order sets the running totals.
        // For example, a start of 100, then +20 subordinated funds and −5 distributions gives
        // totals 120 and 115.
        void AddBridge(string label, double impact, string note)
        {
            bridgeRunning += impact;
            bridgeRows.Add(new OwnFundsBridgeRow
            {
                Label = label,
                Impact = impact,
                RunningTotal = bridgeRunning,
                Note = note
            });
        }

        // With an explicit bridge, five separate component rows are added; otherwise one aggregate
        // adjustment row stands for all of them.
        if (s.UsesExplicitOwnFundsBridge)
        {
            AddBridge("Qualifying subordinated own funds", s.QualifyingSubordinatedOwnFunds, "Liability remains on the Solvency II balance sheet but qualifies as regulatory own funds.");
            // Deductions are passed as negative impacts, matching the sign shown for the same
            // amounts in the balance-sheet list.
            AddBridge("Foreseeable dividends / distributions", -s.ForeseeableDistributionsDeduction, "Regulatory deduction from own funds.");
            AddBridge("Group / non-available / D&A deductions", -s.GroupOwnFundsDeductions, "Group availability and deduction-and-aggregation deductions.");
            AddBridge("Non-Solvency II regulated entities", s.NonSolvencyIiRegulatedEntityOwnFunds, "Sectoral / D&A eligible own funds added at group level.");
            // The residual is signed and added as it stands, so it can move the running total
            // either up or down.
            AddBridge("Other / rounding residual", s.OtherOwnFundsBridgeResidual, "Signed reconciliation residual; normally immaterial.");
        }
        else
        {
            // Uses the same summary field that the balance-sheet list labels "Total own-funds
            // bridge adjustment", so the two views show the same aggregate.
            AddBridge("Legacy aggregate own-funds adjustment", s.OtherOwnFundsAdjustment, "A single aggregate adjustment. Enter the own-funds bridge components separately to replace it.");
        }

        // The closing anchor takes OwnFundsProxy straight from the summary, not the running total.
        // Any difference between the summary figure and the sum of the shown components therefore
        // shows up as a gap before this row.
        bridgeRows.Add(new OwnFundsBridgeRow
        {
            Label = "Own funds (before tiering limits)",
            RunningTotal = s.OwnFundsProxy,
            IsAnchor = true,
            Note = "Amount used in the solvency ratio."
        });

        ReplaceCollection(OwnFundsBridgeMetrics, bridgeRows);

        // Each row carries a Group used to arrange the breakdown. Only the five BSCR modules have
        // PieSlice set. The Market description depends on the capital model mode and shows the
        // standard-formula figure as a diagnostic when another mode sets the headline.
        ReplaceCollection(ScrComponents, new[]
        {
            new ScrComponentResult { Key = "Interest", Label = "Interest-rate SCR", Amount = s.InterestScr, Group = "Market submodule", Description = "Portfolio cashflow revaluation; " + s.InterestBindingDirection + " binds" },
            new ScrComponentResult { Key = "Spread", Label = "Spread SCR", Amount = s.SpreadScr, Group = "Market submodule", Description = "Regulatory treatment/CQS/duration lookup" },
            new ScrComponentResult { Key = "Equity", Label = "Equity SCR", Amount = s.EquityScr, Group = "Market submodule", Description = "Exposure × equity stress" },
            new ScrComponentResult { Key = "Property", Label = "Property SCR", Amount = s.PropertyScr, Group = "Market submodule", Description = "Exposure × property stress" },
            new ScrComponentResult { Key = "FX", Label = "Currency / FX SCR", Amount = s.FxScr, Group = "Market submodule", Description = "Physical assets + SFT financing balances + derivative leg hedge exposure by non-base currency × FX stress" },
            new ScrComponentResult { Key = "Concentration", Label = "Market concentration SCR", Amount = s.ConcentrationScr, Group = "Market submodule", Description = "Issuer-group / single-name excess exposure after CIC, CQS and eligible special-treatment rules" },
            new ScrComponentResult { Key = "Market", Label = "Market SCR", Amount = s.MarketScr, Group = "BSCR module", Description = s.CapitalModelMode == CapitalModelMode.StandardFormula ? "Quadratic aggregation of six market submodules; concentration is uncorrelated with the other market submodules" : $"Headline {s.CapitalModelModeLabel} capital; SF diagnostic {s.StandardFormulaMarketScr:N2}", PieSlice = true },
            new ScrComponentResult { Key = "Counterparty", Label = "Counterparty default SCR", Amount = s.CounterpartyScr, Group = "BSCR module", Description = "Detailed Type 1 / Type 2 default-risk calculation including SFT collateral and netting", PieSlice = true },
            new ScrComponentResult { Key = "Life", Label = "Life underwriting SCR", Amount = s.LifeUwScr, Group = "BSCR module", Description = "Scenario-loss submodules with life correlation aggregation", PieSlice = true },
            new ScrComponentResult { Key = "Health", Label = "Health underwriting SCR", Amount = s.HealthUwScr, Group = "BSCR module", Description = "NSLT + SLT + catastrophe aggregation", PieSlice = true },
            new ScrComponentResult { Key = "NonLife", Label = "Non-life underwriting SCR", Amount = s.NonLifeUwScr, Group = "BSCR module", Description = "Premium/reserve + lapse + catastrophe aggregation", PieSlice = true },
            new ScrComponentResult { Key = "Basic", Label = "Basic SCR", Amount = s.BasicScr, Group = "Aggregation", Description = "Quadratic aggregation of five BSCR modules" },
            new ScrComponentResult { Key = "Operational", Label = "Operational risk", Amount = s.OperationalRisk, Group = "SCR", Description = "Premium/provision calculation with BSCR cap" },
            new ScrComponentResult { Key = "Total", Label = "Total SCR", Amount = s.TotalScr, Group = "SCR", Description = "BSCR + operational − adjustments" }
        });
    }

    /// <summary>
    /// Computes market-value-weighted asset and liability statistics. Fixed-income figures combine
    /// directly held bonds with the fixed-income exposures found inside look-through funds.
    /// </summary>
    private void BuildPortfolioMetrics(CalculationPackage package)
    {
        // Sums every calculated asset, funds included; this total weights the overall duration and
        // spread-stress averages.
        var totalAssets = package.Assets.Sum(a => a.BaseValue);
        // The lookup ignores case in Ids. ToDictionary throws if two input rows share an Id,
        // including Ids that differ only by case.
        var assetInputById = Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Direct fixed income covers only assets with no look-through exposures, so fund holdings
        // are not counted twice. An asset with no matching input row is left out. A CQS from 0 to
        // 6 counts as rated, and a position counts as in spread risk when its spread SCR exceeds
        // 0.000001 in absolute value.
        var directFixedIncome = package.Assets
            .Where(a =>
                a.LookThroughExposures.Count == 0 &&
                assetInputById.TryGetValue(a.Id, out var input) &&
                InputCatalog.IsFixedIncomeAsset(input.AssetClass))
            .Select(a => (
                Mv: a.BaseValue,
                Score: a.AlvirioRatingScore,
                Cqs: (double)a.Cqs,
                Rated: a.Cqs >= 0 && a.Cqs <= 6,
                Modified: a.ModifiedDuration,
                Spread: a.SolvedValuationSpread,
                InSpreadRisk: Math.Abs(a.SpreadScr) > 0.000001))
            .ToList();
        // Fund exposures get their CQS by mapping their rating through GenericMap, and an unmapped
        // rating becomes 9, which falls outside 0 to 6 and so counts as unrated. Without Solvency
        // II, every exposure is forced to score 9.5, CQS 9, unrated and outside spread risk.
        var fundFixedIncome = package.Assets
            .SelectMany(a => a.LookThroughExposures)
            .Where(x => InputCatalog.IsFixedIncomeAsset(x.AssetClass))
            .Select(x => (
                Mv: x.BaseValue,
                Score: SolvencyIiEnabled ? x.AlvirioRatingScore : 9.5,
                Cqs: (double)(SolvencyIiEnabled ? RatingCreditQualityEngine.GenericMap(x.AlvirioRating) ?? 9 : 9),
                Rated: SolvencyIiEnabled && (RatingCreditQualityEngine.GenericMap(x.AlvirioRating) ?? 9) >= 0 && (RatingCreditQualityEngine.GenericMap(x.AlvirioRating) ?? 9) <= 6,
                Modified: x.ModifiedDuration,
                Spread: x.ValuationSpread,
                InSpreadRisk: SolvencyIiEnabled && Math.Abs(x.SpreadScr) > 0.000001))
            .ToList();
        var fixedIncome = directFixedIncome.Concat(fundFixedIncome).ToList();
        var totalFixedIncomeMv = fixedIncome.Sum(a => a.Mv);
        var totalFixedIncomeAbsMv = fixedIncome.Sum(a => Math.Abs(a.Mv));
        // Only rated positions feed the average CQS later, while the rating score is averaged over
        // all fixed income.
        var ratedFixedIncomeMv = fixedIncome.Where(a => a.Rated).Sum(a => a.Mv);
        // Signed market-value weighting, with 9.5 used when the total is zero. For example, 60 at
        // score 2 and 40 at score 5 give (120 + 200) / 100 = 3.2.
        var weightedRatingScore = totalFixedIncomeMv == 0 ? 9.5 : fixedIncome.Sum(a => a.Mv * a.Score) / totalFixedIncomeMv;
        // Weighting by absolute market value stops short or negative positions from cancelling
        // long ones. For example, +100 at duration 5 and −50 at duration 2 give (500 + 100) / 150
        // = 4. A near-zero denominator gives 0.
        var weightedModified = totalFixedIncomeAbsMv <= 1e-12
            ? 0
            : fixedIncome.Sum(a => Math.Abs(a.Mv) * a.Modified) / totalFixedIncomeAbsMv;
        // The spread average covers only positions that carry spread SCR. The list is left empty
        // when Solvency II is off, so the weighted spread becomes 0.
        var spreadRiskFixedIncome = SolvencyIiEnabled
            ? fixedIncome.Where(a => a.InSpreadRisk).ToList()
            : new List<(double Mv, double Score, double Cqs, bool Rated, double Modified, double Spread, bool InSpreadRisk)>();
        var spreadRiskFixedIncomeMv = spreadRiskFixedIncome.Sum(a => Math.Abs(a.Mv));
        var weightedSpread = spreadRiskFixedIncomeMv <= 1e-12
            ? 0
            : spreadRiskFixedIncome.Sum(a => Math.Abs(a.Mv) * a.Spread) / spreadRiskFixedIncomeMv;
        // Market value of every fund that has look-through exposures, whatever its look-through
        // mode.
        var fundLookThroughMarketValue = package.Assets
            .Where(a => a.LookThroughExposures.Count > 0)
            .Sum(a => a.BaseValue);
        // The subset of those funds whose look-through mode is anything other than "Full
        // Holdings", compared without regard to case.
        var groupedOrTargetFundMarketValue = package.Assets
            .Where(a => a.LookThroughExposures.Count > 0 && !a.LookThroughMode.Equals("Full Holdings", StringComparison.OrdinalIgnoreCase))
            .Sum(a => a.BaseValue);

        // Most risk-related fields fall back to 0 or "NR" when Solvency II is off. The Article 84
        // total removes reinsurance recoverables from total assets. Overall duration and spread
        // stress are weighted over all assets, not only fixed income.
        AssetMetrics = new AssetPortfolioMetrics
        {
            Count = package.Assets.Count,
            TotalMarketValue = totalAssets,
            WeightedAverageDuration = totalAssets == 0 ? 0 : package.Assets.Sum(a => a.BaseValue * a.PvWeightedDuration) / totalAssets,
            WeightedAverageCqs = SolvencyIiEnabled && ratedFixedIncomeMv != 0 ? fixedIncome.Where(a => a.Rated).Sum(a => a.Mv * a.Cqs) / ratedFixedIncomeMv : 0,
            RatedAssetShare = SolvencyIiEnabled && totalFixedIncomeMv != 0 ? ratedFixedIncomeMv / totalFixedIncomeMv : 0,
            FixedIncomeMarketValue = totalFixedIncomeMv,
            FixedIncomeModifiedDuration = weightedModified,
            SpreadRiskFixedIncomeMarketValue = spreadRiskFixedIncomeMv,
            WeightedAverageRatingScore = SolvencyIiEnabled ? weightedRatingScore : 9.5,
            WeightedAverageRating = SolvencyIiEnabled ? RatingScale.RatingFromScore(weightedRatingScore) : "NR",
            WeightedAverageRatingBand = SolvencyIiEnabled ? RatingScale.BandFromScore(weightedRatingScore) : "NR",
            WeightedAverageSpread = SolvencyIiEnabled ? weightedSpread : 0,
            WeightedAverageSpreadStress = SolvencyIiEnabled && totalAssets != 0 ? package.Assets.Sum(a => a.BaseValue * a.SpreadStress) / totalAssets : 0,
            StandaloneInterestScr = SolvencyIiEnabled ? package.Assets.Sum(a => a.InterestScr) : 0,
            SpreadScr = SolvencyIiEnabled ? package.Assets.Sum(a => a.SpreadScr) : 0,
            ConcentrationScr = SolvencyIiEnabled ? package.Summary.ConcentrationScr : 0,
            FundLookThroughMarketValue = fundLookThroughMarketValue,
            GroupedOrTargetFundMarketValue = groupedOrTargetFundMarketValue,
            TotalAssetsForArticle84 = package.Summary.TotalAssets - package.Summary.ReinsuranceRecoverables
        };

        // BEL-weighted liability averages. A liability with no matching input row adds 0 to the
        // term and runoff numerators but its BEL still counts in the denominator, so it pulls
        // those averages down.
        var totalLiabilities = package.Liabilities.Sum(l => l.BaseBel);
        // Same case-insensitive Id lookup as for assets; duplicate liability Ids make ToDictionary
        // throw.
        var inputsById = Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        LiabilityMetrics = new LiabilityPortfolioMetrics
        {
            Count = package.Liabilities.Count,
            TotalBel = totalLiabilities,
            WeightedAverageDuration = totalLiabilities == 0 ? 0 : package.Liabilities.Sum(l => l.BaseBel * l.PvWeightedDuration) / totalLiabilities,
            WeightedAverageProjectionTerm = totalLiabilities == 0 ? 0 : package.Liabilities.Sum(l => l.BaseBel * (inputsById.TryGetValue(l.Id, out var input) ? input.ProjectionTermYears : 0)) / totalLiabilities,
            WeightedAverageRunoff = totalLiabilities == 0 ? 0 : package.Liabilities.Sum(l => l.BaseBel * (inputsById.TryGetValue(l.Id, out var input) ? input.AnnualRunoff : 0)) / totalLiabilities,
            StandaloneInterestScr = SolvencyIiEnabled ? package.Liabilities.Sum(l => l.InterestScr) : 0
        };
    }

    /// <summary>
    /// Replaces the whole SavedRuns collection with what the repository currently lists.
    /// </summary>
    private void RefreshSavedRuns()
    {
        ReplaceCollection(SavedRuns, _repository.List());
    }
}
