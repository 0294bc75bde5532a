/*
 * Builds a one-asset investigation: it obtains the asset's calculated result, rebuilds a
 * period-by-period table of base, up and down cashflows, discount rates, discount factors and
 * present values, then attaches the SCR breakdown and product summaries. The result is either
 * passed in or found in a full recalculation of the run. For interest-rate-sensitive assets, the
 * first matching test picks the branch that builds the rows, in this order: explicit cashflow
 * source, securitisation, catastrophe-linked, structured optional, direct loan or mortgage,
 * nominal government bond, inflation-linked government bond, exact-date schedule, then the generic
 * generator. Every branch discounts base cashflows at the base market swap rate plus the result's
 * solved valuation spread. The branches differ in how the up and down rates are stressed and in
 * whether cashflows are re-projected for each scenario. Fund assets return early with look-through
 * exposures and no valuation rows.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>Single-item valuation and SCR investigator for the regime-rate and spread paths.</summary>
    private AssetInvestigation InvestigateAssetCore(RunModel run, AssetInput asset, AssetResult? precomputedResult = null)
    {
        // One curve set is built per call and shared by every rate lookup and projection below, so
        // all rows read the same curve data.
        var curves = new CurveSet(run.Curves);
        // When Solvency II is disabled, both stress scenarios collapse to Base and the scenario
        // names become "Base". Up and down columns then repeat the base figures, and rate shifts
        // are zero.
        var solvencyIi = IsSolvencyIiEnabled(run);
        var upScenario = solvencyIi ? CurveScenario.Up : CurveScenario.Base;
        var downScenario = solvencyIi ? CurveScenario.Down : CurveScenario.Base;
        // The names are used only where a cashflow source is looked up by scenario label: the
        // explicit-cashflow resolver and the inflation-linked engine. The enum scenarios serve
        // curve lookups and the other projection engines.
        var upName = solvencyIi ? "InterestUp" : "Base";
        var downName = solvencyIi ? "InterestDown" : "Base";

        // The package stays null when the caller supplies a result, so a calculation snapshot is
        // attached only when this method ran the whole calculation itself.
        CalculationPackage? currentRunPackage = null;
        var result = precomputedResult;
        if (result == null)
        {
            // Recomputes the entire run, not just this asset, and looks the asset up by
            // identifier, ignoring case. If the identifier is absent from the package, the asset
            // is valued on its own with a fresh spread calculator built from the run's spread
            // parameters.
            currentRunPackage = CalculateCore(run);
            result = currentRunPackage.Assets.FirstOrDefault(x => x.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase)) ??
                     CalculateAsset(run, asset, curves, new SpreadRiskCalculator(run.SpreadParameters));
        }
        // The target market value is taken from the input asset, independent of which branch
        // builds the rows.
        var marketValue = EffectiveMarketValue(asset);
        var rows = new List<AssetValuationRow>();
        // Fund holdings stop here, so none of the cashflow branches or product summaries below
        // apply to them. Their SCR still uses the same breakdown and standalone market SCR helpers
        // as direct holdings.
        if (asset.IsFund)
        {
            // The fund definition is matched by identifier, ignoring case. If no definition is
            // found, the summary falls back to the bare fund identifier.
            var fund = run.Funds.FirstOrDefault(x => x.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
            var fundScrComponents = AssetScrBreakdown(run, asset, result);
            var fundStandaloneMarketScr = StandaloneMarketScr(run, fundScrComponents, result.BindingDirection);
            return new AssetInvestigation
            {
                Input = asset,
                Result = result,
                TargetMarketValue = marketValue,
                Rows = rows,
                ScrComponents = fundScrComponents,
                StandaloneMarketScr = fundStandaloneMarketScr,
                CalculationSnapshot = currentRunPackage is null ? null : new ItemCalculationSnapshot(run, currentRunPackage),
                IsFund = true,
                FundSummary = fund == null ? asset.FundId : $"{fund.FundId} — {fund.Name}; {fund.FundType}; {fund.LookThroughMode}",
                FundLookThroughRows = result.LookThroughExposures
            };
        }
        // Set only by the securitisation branch. Its presence later drives the securitisation flag
        // and the pool and waterfall lists, which are empty for any other asset.
        SecuritisationProjection? securitisation = null;
        var securitisationSummary = string.Empty;
        // Assets that are not interest-rate sensitive get an empty row list but still receive SCR
        // components and summaries below.
        if (asset.InterestRateSensitive)
        {
            // An explicit cashflow source takes priority over every product-specific engine,
            // including the securitisation and structured branches.
            if (UsesExplicitCashflows(asset.ValuationCashflowSource))
            {
                // Cashflows are resolved separately for each scenario label, so stressed schedules
                // can differ from the base schedule in both timing and amount.
                var baseCashflows = ResolveAssetCashflows(run, asset, "Base", string.Empty, curves);
                var upCashflows = ResolveAssetCashflows(run, asset, upName, string.Empty, curves);
                var downCashflows = ResolveAssetCashflows(run, asset, downName, string.Empty, curves);
                // Takes the union of time points from all three schedules, removes duplicates and
                // sorts ascending. A payment present in only one scenario still gets a row, and
                // periods are numbered by this sorted order.
                var times = baseCashflows.Select(x => x.TimeYears).Concat(upCashflows.Select(x => x.TimeYears)).Concat(downCashflows.Select(x => x.TimeYears)).Distinct().OrderBy(x => x).ToList();
                for (var i = 0; i < times.Count; i++)
                {
                    var timeYears = times[i];
                    // Each scenario's amount is read at the shared time point through AmountAt, so
                    // the three columns stay aligned even when the schedules have different
                    // lengths.
                    var cash = AmountAt(baseCashflows, timeYears);
                    var upCash = AmountAt(upCashflows, timeYears);
                    var downCash = AmountAt(downCashflows, timeYears);
                    // The base market swap rate at the payment time, combined with the regime RFR
                    // at base and at both stressed scenarios.
                    var curveRate = curves.Rate(run.Regime, asset.Currency, CurveType.MarketSwap, CurveScenario.Base, timeYears);
                    var regimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, CurveScenario.Base, timeYears);
                    var upRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, upScenario, timeYears);
                    var downRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, downScenario, timeYears);
                    // The stressed rates are the base rate moved by the RFR curve's own stress
                    // shift at that time. For example, swap 3.0% plus spread 1.2% gives base 4.2%;
                    // with RFR 2.8% base and 3.3% up, the up rate is 4.2% + 0.5% = 4.7%.
                    var baseDr = curveRate + result.SolvedValuationSpread;
                    var upDr = baseDr + (upRegimeRf - regimeRf);
                    var downDr = baseDr + (downRegimeRf - regimeRf);
                    var df = DiscountFactor(baseDr, timeYears);
                    var upDf = DiscountFactor(upDr, timeYears);
                    var downDf = DiscountFactor(downDr, timeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = i + 1,
                        PaymentDate = run.ValuationDate.Date.AddDays(Math.Round(timeYears * 365.25)),
                        TimeYears = timeYears,
                        MarketSwapRate = curveRate,
                        TotalCashflow = cash,
                        UpCashflow = upCash,
                        DownCashflow = downCash,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = cash * df,
                        UpPv = upCash * upDf,
                        DownPv = downCash * downDf
                    });
                }
            }
            else if (SecuritisationValuation.IsSecuritisation(asset))
            {
                // Each scenario gets its own projection, but only the base projection is kept for
                // the pool and waterfall display lists returned at the end.
                var baseProjection = SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base);
                var upProjection = SecuritisationValuation.Project(run, asset, curves, upScenario);
                var downProjection = SecuritisationValuation.Project(run, asset, curves, downScenario);
                securitisation = baseProjection;
                // The invested tranche selects which waterfall rows apply. The holding share
                // scales tranche-level balances down to this holding.
                var tranche = SecuritisationValuation.InvestedTranche(run, asset);
                var share = SecuritisationValuation.HoldingShare(run, asset);
                var pool = SecuritisationValuation.Pool(run, asset);
                // A pool type from the structure profile is preferred. Otherwise the first pool
                // entry's sub-category is shown, which requires the pool to hold at least one
                // entry.
                var poolTypeForDisplay = SecuritisationProfiles.Of(run, asset)?.PoolType ?? pool[0].SubCategory;
                // With Solvency II enabled, the summary shows the wrapper and CIC from the
                // regulatory classification. Otherwise it states that the shared valuation view is
                // in use.
                if (solvencyIi)
                {
                    var (cic, irr, wrapper) = SecuritisationValuation.RegulatoryClassification(run, asset);
                    securitisationSummary = $"{asset.SecuritisationStructureId} / {tranche.TrancheId} — {poolTypeForDisplay}; {wrapper}; ALVIRIO treatment {cic}.";
                }
                else
                {
                    securitisationSummary = $"{asset.SecuritisationStructureId} / {tranche.TrancheId} — {poolTypeForDisplay}; shared valuation view (Solvency II classification disabled).";
                }
                // Invested cashflows are keyed by period. ToDictionary requires each projection to
                // hold at most one entry per period and throws on a repeat.
                var baseCash = baseProjection.InvestedCashflows.ToDictionary(x => x.Period);
                var upCash = upProjection.InvestedCashflows.ToDictionary(x => x.Period);
                var downCash = downProjection.InvestedCashflows.ToDictionary(x => x.Period);
                // Only the invested tranche's waterfall rows are kept, matched ignoring case,
                // again at one row per period.
                var waterfallByPeriod = baseProjection.WaterfallRows.Where(x => x.TrancheId.Equals(tranche.TrancheId, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(x => x.Period);
                // Rows cover the union of periods from all three scenarios in ascending order, so
                // a period missing from the base still appears.
                foreach (var period in baseCash.Keys.Concat(upCash.Keys).Concat(downCash.Keys).Distinct().OrderBy(x => x))
                {
                    // A scenario with no entry for this period leaves its variable at the default
                    // value. The waterfall row is read with null checks below, so a missing
                    // waterfall row yields zero balances.
                    baseCash.TryGetValue(period, out var b);
                    upCash.TryGetValue(period, out var u);
                    downCash.TryGetValue(period, out var d);
                    waterfallByPeriod.TryGetValue(period, out var w);
                    // The date comes from the first scenario, base first, whose payment date is
                    // not the default. The time does the same with the first positive year
                    // fraction, so a period missing from the base takes its timing from up, then
                    // down.
                    var date = b.PaymentDate == default ? u.PaymentDate == default ? d.PaymentDate : u.PaymentDate : b.PaymentDate;
                    var t = b.TimeYears > 0 ? b.TimeYears : u.TimeYears > 0 ? u.TimeYears : d.TimeYears;
                    var swap = curves.Rate(run.Regime, asset.Currency, CurveType.MarketSwap, CurveScenario.Base, t);
                    var regimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, CurveScenario.Base, t);
                    var upRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, upScenario, t);
                    var downRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, downScenario, t);
                    // As in the explicit-cashflow branch, the stress is applied as the RFR
                    // scenario shift added to the base swap-plus-spread rate.
                    var baseDr = swap + result.SolvedValuationSpread;
                    var upDr = baseDr + (upRegimeRf - regimeRf);
                    var downDr = baseDr + (downRegimeRf - regimeRf);
                    var df = DiscountFactor(baseDr, t);
                    var upDf = DiscountFactor(upDr, t);
                    var downDf = DiscountFactor(downDr, t);
                    rows.Add(new AssetValuationRow
                    {
                        Period = period,
                        PaymentDate = date,
                        TimeYears = t,
                        OpeningPrincipal = (w?.OpeningBalance ?? 0) * share,
                        ScheduledAmortisation = (w?.PrincipalWriteDown ?? 0) * share,
                        ClosingPrincipal = (w?.ClosingBalance ?? 0) * share,
                        MarketSwapRate = swap,
                        CouponRate = w?.CouponRate ?? 0,
                        CouponCashflow = b.CouponCashflow,
                        PrincipalCashflow = b.PrincipalCashflow,
                        TotalCashflow = b.TotalCashflow,
                        UpCashflow = u.TotalCashflow,
                        DownCashflow = d.TotalCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = b.TotalCashflow * df,
                        UpPv = u.TotalCashflow * upDf,
                        DownPv = d.TotalCashflow * downDf
                    });
                }
            }
            else if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
            {
                // Catastrophe-linked schedules are projected once per scenario and keyed by
                // period, with the same requirement of one entry per period.
                var baseCash = AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, CurveScenario.Base).ToDictionary(x => x.Period);
                var upCash = AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, upScenario).ToDictionary(x => x.Period);
                var downCash = AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, downScenario).ToDictionary(x => x.Period);
                foreach (var period in baseCash.Keys.Concat(upCash.Keys).Concat(downCash.Keys).Distinct().OrderBy(x => x))
                {
                    baseCash.TryGetValue(period, out var b);
                    upCash.TryGetValue(period, out var u);
                    downCash.TryGetValue(period, out var d);
                    // Descriptive columns come from the base detail, or from up or down when the
                    // base has no entry for this period. A scenario missing the period contributes
                    // a zero cashflow.
                    var detail = b ?? u ?? d;
                    var t = detail.TimeYears;
                    // Unlike the RFR-shift branches, the stressed rates here read the stressed
                    // market swap curve directly and add the same solved spread to each.
                    var swap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, t);
                    var upSwap = curves.MarketSwapRate(run.Regime, asset.Currency, upScenario, t);
                    var downSwap = curves.MarketSwapRate(run.Regime, asset.Currency, downScenario, t);
                    var baseDr = swap + result.SolvedValuationSpread;
                    var upDr = upSwap + result.SolvedValuationSpread;
                    var downDr = downSwap + result.SolvedValuationSpread;
                    var df = DiscountFactor(baseDr, t);
                    var upDf = DiscountFactor(upDr, t);
                    var downDf = DiscountFactor(downDr, t);
                    var baseCashflow = b?.TotalCashflow ?? 0;
                    var upCashflow = u?.TotalCashflow ?? 0;
                    var downCashflow = d?.TotalCashflow ?? 0;
                    rows.Add(new AssetValuationRow
                    {
                        Period = period,
                        PaymentDate = detail.PaymentDate,
                        TimeYears = t,
                        OpeningPrincipal = detail.OpeningPrincipal,
                        DefaultPrincipal = detail.DefaultPrincipal,
                        UnrecoveredLoss = detail.UnrecoveredLoss,
                        CatastropheTriggerLoss = detail.CatastropheTriggerLoss,
                        ClosingPrincipal = detail.ClosingPrincipal,
                        MarketSwapRate = swap,
                        CouponRate = detail.CouponRate,
                        CouponCashflow = detail.CouponCashflow,
                        PrincipalCashflow = detail.PrincipalCashflow,
                        TotalCashflow = baseCashflow,
                        UpCashflow = upCashflow,
                        DownCashflow = downCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = baseCashflow * df,
                        UpPv = upCashflow * upDf,
                        DownPv = downCashflow * downDf
                    });
                }
            }
            else if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
            {
                // The solved valuation spread is passed into the schedule generation itself, so
                // the projected cashflows, not only their discounting, depend on the spread.
                var baseCash = StructuredOptionalFixedIncomeEngine.CashflowDetails(run, asset, curves, CurveScenario.Base, result.SolvedValuationSpread).ToDictionary(x => x.Period);
                var upCash = StructuredOptionalFixedIncomeEngine.CashflowDetails(run, asset, curves, upScenario, result.SolvedValuationSpread).ToDictionary(x => x.Period);
                var downCash = StructuredOptionalFixedIncomeEngine.CashflowDetails(run, asset, curves, downScenario, result.SolvedValuationSpread).ToDictionary(x => x.Period);

                foreach (var period in baseCash.Keys.Concat(upCash.Keys).Concat(downCash.Keys).Distinct().OrderBy(x => x))
                {
                    baseCash.TryGetValue(period, out var b);
                    upCash.TryGetValue(period, out var u);
                    downCash.TryGetValue(period, out var d);
                    // Every period comes from at least one dictionary, so one of the three details
                    // is always present here.
                    var detail = b ?? u ?? d!;
                    var t = detail.TimeYears;
                    // Stressed discount rates use the stressed swap curve plus the spread, as in
                    // the catastrophe-linked branch.
                    var marketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, t);
                    var upMarketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, upScenario, t);
                    var downMarketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, downScenario, t);
                    var baseDr = marketSwap + result.SolvedValuationSpread;
                    var upDr = upMarketSwap + result.SolvedValuationSpread;
                    var downDr = downMarketSwap + result.SolvedValuationSpread;
                    var df = DiscountFactor(baseDr, t);
                    var upDf = DiscountFactor(upDr, t);
                    var downDf = DiscountFactor(downDr, t);
                    var baseCashflow = b?.TotalCashflow ?? 0;
                    var upCashflow = u?.TotalCashflow ?? 0;
                    var downCashflow = d?.TotalCashflow ?? 0;
                    rows.Add(new AssetValuationRow
                    {
                        Period = period,
                        PaymentDate = detail.PaymentDate,
                        TimeYears = t,
                        OpeningPrincipal = detail.OpeningPrincipal,
                        ScheduledAmortisation = detail.ScheduledAmortisation,
                        Prepayment = detail.Prepayment,
                        PikAccrual = detail.PikAccrual,
                        StepUpApplied = detail.StepUpApplied,
                        OptionExercise = detail.OptionExercise,
                        OptionRedemptionCashflow = detail.OptionRedemptionCashflow,
                        EmbeddedOptionCashflow = detail.EmbeddedOptionCashflow,
                        ReferenceCreditLoss = detail.ReferenceCreditLoss,
                        ClosingPrincipal = detail.ClosingPrincipal,
                        MarketSwapRate = marketSwap,
                        CouponRate = detail.CouponRate,
                        CouponCashflow = detail.CouponCashflow,
                        PrincipalCashflow = detail.PrincipalCashflow,
                        TotalCashflow = baseCashflow,
                        UpCashflow = upCashflow,
                        DownCashflow = downCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = baseCashflow * df,
                        UpPv = upCashflow * upDf,
                        DownPv = downCashflow * downDf
                    });
                }
            }
            else if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
            {
                // Only the base schedule drives the rows, and up and down are looked up by period.
                // A period missing from a stressed schedule reuses the base detail, and periods
                // that exist only in a stressed schedule produce no row.
                var baseDetails = DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, CurveScenario.Base);
                var upDetails = DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, upScenario).ToDictionary(x => x.Period);
                var downDetails = DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, downScenario).ToDictionary(x => x.Period);
                foreach (var detail in baseDetails)
                {
                    var upDetail = upDetails.TryGetValue(detail.Period, out var upFound) ? upFound : detail;
                    var downDetail = downDetails.TryGetValue(detail.Period, out var downFound) ? downFound : detail;
                    // The discount rates use a curve lookup made here, while the row's displayed
                    // market swap rate is the one carried on the base detail.
                    var marketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, detail.TimeYears);
                    var upMarketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, upScenario, detail.TimeYears);
                    var downMarketSwap = curves.MarketSwapRate(run.Regime, asset.Currency, downScenario, detail.TimeYears);
                    var baseDr = marketSwap + result.SolvedValuationSpread;
                    var upDr = upMarketSwap + result.SolvedValuationSpread;
                    var downDr = downMarketSwap + result.SolvedValuationSpread;
                    var df = DiscountFactor(baseDr, detail.TimeYears);
                    var upDf = DiscountFactor(upDr, detail.TimeYears);
                    var downDf = DiscountFactor(downDr, detail.TimeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = detail.Period,
                        PaymentDate = detail.PaymentDate,
                        TimeYears = detail.TimeYears,
                        OpeningPrincipal = detail.OpeningPrincipal,
                        ScheduledAmortisation = detail.ScheduledAmortisation,
                        Prepayment = detail.Prepayment,
                        DefaultPrincipal = detail.DefaultPrincipal,
                        RecoveryCashflow = detail.RecoveryCashflow,
                        UnrecoveredLoss = detail.UnrecoveredLoss,
                        PikAccrual = detail.PikAccrual,
                        ServicingFee = detail.ServicingFee,
                        CommitmentFee = detail.CommitmentFee,
                        PrepaymentPenalty = detail.PrepaymentPenalty,
                        ClosingPrincipal = detail.ClosingPrincipal,
                        MarketSwapRate = detail.MarketSwapRate,
                        CouponRate = detail.CouponRate,
                        CouponCashflow = detail.CouponCashflow,
                        PrincipalCashflow = detail.PrincipalCashflow,
                        TotalCashflow = detail.TotalCashflow,
                        UpCashflow = upDetail.TotalCashflow,
                        DownCashflow = downDetail.TotalCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = detail.TotalCashflow * df,
                        UpPv = upDetail.TotalCashflow * upDf,
                        DownPv = downDetail.TotalCashflow * downDf
                    });
                }
            }
            else if (NominalGiltEngine.IsNominalGovernmentBond(asset))
            {
                // Nominal government bonds produce a single schedule. The up and down cashflows
                // repeat the base amounts, so the stress reaches present values only through the
                // RFR-shifted discount rates.
                var engine = new NominalGiltEngine(run.ValuationDate);
                var cashflows = engine.Generate(asset);
                foreach (var cashflow in cashflows)
                {
                    var marketSwap = curves.Rate(run.Regime, asset.Currency, CurveType.MarketSwap, CurveScenario.Base, cashflow.TimeYears);
                    var regimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, CurveScenario.Base, cashflow.TimeYears);
                    var upRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, upScenario, cashflow.TimeYears);
                    var downRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, downScenario, cashflow.TimeYears);
                    var baseDr = marketSwap + result.SolvedValuationSpread;
                    var upDr = baseDr + (upRegimeRf - regimeRf);
                    var downDr = baseDr + (downRegimeRf - regimeRf);
                    var df = DiscountFactor(baseDr, cashflow.TimeYears);
                    var upDf = DiscountFactor(upDr, cashflow.TimeYears);
                    var downDf = DiscountFactor(downDr, cashflow.TimeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = cashflow.Period,
                        PaymentDate = cashflow.PaymentDate,
                        TimeYears = cashflow.TimeYears,
                        OpeningPrincipal = cashflow.OpeningPrincipal,
                        ScheduledAmortisation = cashflow.ScheduledAmortisation,
                        ClosingPrincipal = cashflow.ClosingPrincipal,
                        MarketSwapRate = marketSwap,
                        CouponRate = cashflow.CouponRate,
                        CouponCashflow = cashflow.CouponCashflow,
                        PrincipalCashflow = cashflow.PrincipalCashflow,
                        TotalCashflow = cashflow.TotalCashflow,
                        UpCashflow = cashflow.TotalCashflow,
                        DownCashflow = cashflow.TotalCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = cashflow.TotalCashflow * df,
                        UpPv = cashflow.TotalCashflow * upDf,
                        DownPv = cashflow.TotalCashflow * downDf
                    });
                }
            }
            else if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
            {
                // Inflation-linked bonds are generated once per scenario label, so indexation can
                // differ between the base and the stresses.
                var engine = new InflationLinkedGiltEngine(run);
                var baseCashflows = engine.Generate(asset, "Base");
                var upCashflows = engine.Generate(asset, upName);
                var downCashflows = engine.Generate(asset, downName);
                // The scenarios are aligned by list position, not by period number. Rows follow
                // the base list, and a stressed list shorter than the base falls back to the base
                // cashflow for the missing positions.
                for (var i = 0; i < baseCashflows.Count; i++)
                {
                    var baseCashflow = baseCashflows[i];
                    var upCashflow = i < upCashflows.Count ? upCashflows[i] : baseCashflow;
                    var downCashflow = i < downCashflows.Count ? downCashflows[i] : baseCashflow;
                    // Curve lookups and discount factors for all three scenarios use the base
                    // cashflow's year fraction.
                    var marketSwap = curves.Rate(run.Regime, asset.Currency, CurveType.MarketSwap, CurveScenario.Base, baseCashflow.TimeYears);
                    var regimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, CurveScenario.Base, baseCashflow.TimeYears);
                    var upRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, upScenario, baseCashflow.TimeYears);
                    var downRegimeRf = curves.Rate(run.Regime, asset.Currency, CurveType.RFR, downScenario, baseCashflow.TimeYears);
                    var baseDr = marketSwap + result.SolvedValuationSpread;
                    var upDr = baseDr + (upRegimeRf - regimeRf);
                    var downDr = baseDr + (downRegimeRf - regimeRf);
                    var baseDf = DiscountFactor(baseDr, baseCashflow.TimeYears);
                    var upDf = DiscountFactor(upDr, baseCashflow.TimeYears);
                    var downDf = DiscountFactor(downDr, baseCashflow.TimeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = baseCashflow.Period,
                        PaymentDate = baseCashflow.PaymentDate,
                        TimeYears = baseCashflow.TimeYears,
                        OpeningPrincipal = baseCashflow.OpeningPrincipal,
                        ClosingPrincipal = baseCashflow.ClosingPrincipal,
                        MarketSwapRate = marketSwap,
                        CouponRate = baseCashflow.CouponRate,
                        CouponCashflow = baseCashflow.CouponCashflow,
                        PrincipalCashflow = baseCashflow.PrincipalCashflow,
                        TotalCashflow = baseCashflow.TotalCashflow,
                        UpCashflow = upCashflow.TotalCashflow,
                        DownCashflow = downCashflow.TotalCashflow,
                        InflationIndexType = baseCashflow.InflationIndexType,
                        ReferenceIndex = baseCashflow.ReferenceIndex,
                        BaseReferenceIndex = baseCashflow.BaseReferenceIndex,
                        IndexRatio = baseCashflow.IndexRatio,
                        ProjectedInflationRate = baseCashflow.ProjectedInflationRate,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = baseDf,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = baseCashflow.TotalCashflow * baseDf,
                        UpPv = upCashflow.TotalCashflow * upDf,
                        DownPv = downCashflow.TotalCashflow * downDf
                    });
                }
            }
            else if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
            {
                // One schedule is generated from the asset and the valuation date, with no
                // scenario input. Up and down cashflows equal the base, and only the stressed swap
                // rates change the present values.
                var schedule = ExactDateFixedIncomeScheduleEngine.GenerateAssetCashflowDetails(asset, run.ValuationDate);
                foreach (var item in schedule)
                {
                    var swap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, item.TimeYears);
                    var upSwap = curves.MarketSwapRate(run.Regime, asset.Currency, upScenario, item.TimeYears);
                    var downSwap = curves.MarketSwapRate(run.Regime, asset.Currency, downScenario, item.TimeYears);
                    var baseDr = swap + result.SolvedValuationSpread;
                    var upDr = upSwap + result.SolvedValuationSpread;
                    var downDr = downSwap + result.SolvedValuationSpread;
                    var df = DiscountFactor(baseDr, item.TimeYears);
                    var upDf = DiscountFactor(upDr, item.TimeYears);
                    var downDf = DiscountFactor(downDr, item.TimeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = item.Period,
                        PaymentDate = item.PaymentDate,
                        TimeYears = item.TimeYears,
                        OpeningPrincipal = item.OpeningPrincipal,
                        ScheduledAmortisation = item.ScheduledAmortisation,
                        Prepayment = 0,
                        ClosingPrincipal = item.ClosingPrincipal,
                        MarketSwapRate = swap,
                        CouponRate = item.CouponRate,
                        CouponCashflow = item.CouponCashflow,
                        PrincipalCashflow = item.PrincipalCashflow,
                        TotalCashflow = item.TotalCashflow,
                        UpCashflow = item.TotalCashflow,
                        DownCashflow = item.TotalCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = item.TotalCashflow * df,
                        UpPv = item.TotalCashflow * upDf,
                        DownPv = item.TotalCashflow * downDf
                    });
                }
            }
            else
            {
                // The generic path projects all three scenarios through the same generator,
                // passing the valuation date so that payment times are measured from it.
                var baseDetails = CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, CurveScenario.Base, valuationDate: run.ValuationDate);
                var upDetails = CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, upScenario, valuationDate: run.ValuationDate).ToDictionary(x => x.Period);
                var downDetails = CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, downScenario, valuationDate: run.ValuationDate).ToDictionary(x => x.Period);
                foreach (var detail in baseDetails)
                {
                    // The indexer requires every base period to exist in both stressed projections
                    // and throws a KeyNotFoundException otherwise. Periods that exist only in a
                    // stressed projection are ignored.
                    var upDetail = upDetails[detail.Period];
                    var downDetail = downDetails[detail.Period];
                    // Stressed rates read the stressed swap curve plus the spread. The row itself
                    // shows the market swap rate carried on the base detail.
                    var swap = curves.MarketSwapRate(run.Regime, asset.Currency, CurveScenario.Base, detail.TimeYears);
                    var upSwap = curves.MarketSwapRate(run.Regime, asset.Currency, upScenario, detail.TimeYears);
                    var downSwap = curves.MarketSwapRate(run.Regime, asset.Currency, downScenario, detail.TimeYears);
                    var baseDr = swap + result.SolvedValuationSpread;
                    var upDr = upSwap + result.SolvedValuationSpread;
                    var downDr = downSwap + result.SolvedValuationSpread;
                    var df = DiscountFactor(baseDr, detail.TimeYears);
                    var upDf = DiscountFactor(upDr, detail.TimeYears);
                    var downDf = DiscountFactor(downDr, detail.TimeYears);
                    rows.Add(new AssetValuationRow
                    {
                        Period = detail.Period,
                        PaymentDate = detail.PaymentDate,
                        TimeYears = detail.TimeYears,
                        OpeningPrincipal = detail.OpeningPrincipal,
                        ScheduledAmortisation = detail.ScheduledAmortisation,
                        Prepayment = detail.Prepayment,
                        ClosingPrincipal = detail.ClosingPrincipal,
                        MarketSwapRate = detail.MarketSwapRate,
                        CouponRate = detail.CouponRate,
                        CouponCashflow = detail.CouponCashflow,
                        PrincipalCashflow = detail.PrincipalCashflow,
                        TotalCashflow = detail.TotalCashflow,
                        UpCashflow = upDetail.TotalCashflow,
                        DownCashflow = downDetail.TotalCashflow,
                        BaseDiscountRate = baseDr,
                        UpDiscountRate = upDr,
                        DownDiscountRate = downDr,
                        BaseDiscountFactor = df,
                        UpDiscountFactor = upDf,
                        DownDiscountFactor = downDf,
                        BasePv = detail.TotalCashflow * df,
                        UpPv = upDetail.TotalCashflow * upDf,
                        DownPv = downDetail.TotalCashflow * downDf
                    });
                }
            }
        }

        // Product-specific cashflow detail is attached to the rows only for generated schedules.
        // Explicit-cashflow assets and non-sensitive assets are left with the rows built above.
        if (asset.InterestRateSensitive && !UsesExplicitCashflows(asset.ValuationCashflowSource))
        {
            ProductCashflowDetail.Attach(rows, run, asset, curves, result.SolvedValuationSpread);
        }

        // The SCR breakdown comes from the run, the input asset and the result, whichever row
        // branch ran. The standalone market SCR below combines these components for the result's
        // binding direction.
        var scrComponents = AssetScrBreakdown(run, asset, result);
        var structured = StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset);
        var useExplicitCashflows = UsesExplicitCashflows(asset.ValuationCashflowSource);
        // An expected redemption date is computed only for structured assets whose cashflows are
        // generated. It uses the base scenario and the solved spread, so it matches the base rows
        // above.
        var expectedRedemptionDate = structured && !useExplicitCashflows
            ? StructuredOptionalFixedIncomeEngine.ExpectedRedemptionDate(run, asset, curves, CurveScenario.Base, result.SolvedValuationSpread)
            : (DateTime?)null;
        // Non-structured assets get an empty summary. Structured assets with an explicit schedule
        // get a shorter text saying the generated optional cashflows were replaced. The date is
        // written as yyyy-MM-dd in the invariant culture, or "n/a" when it is missing.
        var structuredSummary = !structured
            ? string.Empty
            : useExplicitCashflows
                ? $"{asset.StructuredSubtype}; CIC {asset.StructuredCicCode}; generated optional cashflows replaced by the explicit schedule; underlying risk {asset.StructuredUnderlyingRiskType}."
                : $"{asset.StructuredSubtype}; CIC {asset.StructuredCicCode}; {asset.StructuredSeniority}; option {asset.StructuredOptionType}; base expected redemption {expectedRedemptionDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "n/a"}; underlying risk {asset.StructuredUnderlyingRiskType}.";
        var isAltIls = asset.IsAlternativeIls;
        // Probabilities are formatted as percentages under the current culture, the trigger
        // probability to two decimals and the loss fraction to one. For example, 0.0125 becomes
        // 1.25% and 0.35 becomes 35.0%.
        var altSummary = isAltIls
            ? $"{asset.AlternativeSubtype}; CIC {asset.AlternativeCicCode}; {asset.AlternativeWrapperType}; liquidity {asset.AlternativeLiquidityTier}; trigger {asset.AlternativeTriggerType}; peril {asset.AlternativePeril}; catastrophe module {asset.AlternativeCatastropheModule}; expected trigger probability {asset.AlternativeAnnualTriggerProbability:P2}; regulatory loss fraction {asset.AlternativeRegulatoryStressLossFraction:P1}."
            : string.Empty;

        var standaloneMarketScr = StandaloneMarketScr(run, scrComponents, result.BindingDirection);
        // Securitisation pool and waterfall lists are always non-null, empty unless the
        // securitisation branch stored a base projection. The snapshot is present only when the
        // run was recalculated here.
        return new AssetInvestigation
        {
            Input = asset,
            Result = result,
            TargetMarketValue = marketValue,
            Rows = rows,
            ScrComponents = scrComponents,
            StandaloneMarketScr = standaloneMarketScr,
            CalculationSnapshot = currentRunPackage is null ? null : new ItemCalculationSnapshot(run, currentRunPackage),
            IsStructuredOptionalFixedIncome = structured,
            StructuredSummary = structuredSummary,
            IsAlternativeIls = isAltIls,
            AlternativeSummary = altSummary,
            IsSecuritisation = securitisation is not null,
            SecuritisationStructureSummary = securitisationSummary,
            SecuritisationPoolRows = securitisation?.PoolRows ?? new List<SecuritisationPoolProjectionRow>(),
            SecuritisationWaterfallRows = securitisation?.WaterfallRows ?? new List<SecuritisationWaterfallRow>()
        };
    }
}
