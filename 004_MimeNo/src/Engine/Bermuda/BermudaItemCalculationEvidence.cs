using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

internal static class BermudaItemCalculationEvidence
{
    /// <summary>
    /// Records the payment-level Bermuda full-curve revaluation of one item (kind "Asset",
    /// "Liability", "Derivative" or "SFT") on the snapshot's Bermuda evidence. The item is valued
    /// again on the same Bermuda interest-revaluation run the BSCR used (the other-regimes basis,
    /// Solvency II only, spreads fixed at the shared solved spread, Bermuda Base/Up/Down curves):
    /// each payment's rate, discount factor and present value under each scenario, with the fixed
    /// cash-flow scale and price adjustment that lead from the discounted sum to the value. The
    /// payments are kept only when Base, Up and Down all reproduce the interest values on the
    /// item's BSCR charge row; otherwise only a note is left.
    /// </summary>
    internal static void Capture(ItemCalculationSnapshot? snapshot, string kind, string id)
    {
        var e = snapshot?.BermudaValuation;
        if (snapshot is null || e is null || string.IsNullOrWhiteSpace(id)) return;
        if (!SolvencyCalculationEngine.IsBermudaBscrEnabled(snapshot.Run)) return;
        var bscr = snapshot.Results.BermudaBscr;
        (double? Base, double? Up, double? Down) applied = kind switch
        {
            "Asset" => bscr.Assets.FirstOrDefault(x => Same(x.AssetId, id)) is { } a ? (a.InterestBaseValue, a.InterestUpValue, a.InterestDownValue) : default,
            "Liability" => bscr.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, id)) is { } l ? (l.InterestBaseValue, l.InterestUpValue, l.InterestDownValue) : default,
            "Derivative" => bscr.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, id)) is { } d ? (d.InterestBaseValue, d.InterestUpValue, d.InterestDownValue) : default,
            "SFT" => bscr.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, id)) is { } f ? (f.InterestBaseValue, f.InterestUpValue, f.InterestDownValue) : default,
            _ => default
        };
        if (applied is not ({ } baseApplied, { } upApplied, { } downApplied))
        {
            e.Note = "No Bermuda full-curve interest revaluation is recorded for this item, so no payment-level calculation is shown.";
            return;
        }
        try
        {
            var (basisRun, basisShared) = SolvencyCalculationEngine.OtherRegimesBasis(snapshot.Run, snapshot.Results);
            var run = BermudaBscrEngine.CreateInterestRevaluationRun(basisRun, basisShared);
            var curves = new CurveSet(run.Curves, true);
            var scenarios = new[] { ("Base", CurveScenario.Base, baseApplied), ("Up", CurveScenario.Up, upApplied), ("Down", CurveScenario.Down, downApplied) };
            var currencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string model;
            double scale = 1, adjustment = 0;
            switch (kind)
            {
                case "Asset":
                {
                    var asset = run.Assets.FirstOrDefault(x => Same(x.Id, id)) ?? throw new InvalidOperationException("The asset is not in the Bermuda revaluation run.");
                    // The revaluation run fixes the spread at the shared solved spread and turns
                    // calibration off, so the asset is priced at exactly this spread.
                    double spread = asset.ValuationSpread;
                    double fx = FxConverter.Rate(run, asset.Currency, run.ReportingCurrency);
                    var baseFlows = SolvencyCalculationEngine.AssetCashflowsForRevaluation(run, asset, curves, spread);
                    foreach (var (name, scenario, _) in scenarios)
                        foreach (var cf in scenario == CurveScenario.Base ? baseFlows : AssetScenarioFlows(run, asset, curves, scenario, spread, baseFlows))
                        {
                            double rate = curves.AssetDiscountRate(run.Regime, asset.Currency, scenario, cf.TimeYears, spread);
                            double df = 1d / Math.Pow(1d + rate, cf.TimeYears);
                            Add(e, name, "Asset cashflow", asset.Currency, cf.TimeYears, cf.Amount, rate, df, cf.Amount * df, fx);
                        }
                    currencies.Add(asset.Currency);
                    e.FixedPricingSpread = spread;
                    model = "Asset schedule of the shared valuation, discounted at the Bermuda market-swap curve of each scenario plus the fixed solved spread";
                    break;
                }
                case "Liability":
                {
                    var liability = run.Liabilities.FirstOrDefault(x => Same(x.Id, id)) ?? throw new InvalidOperationException("The liability is not in the Bermuda revaluation run.");
                    double matching = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability);
                    bool useVa = matching == 0d && SolvencyCalculationEngine.IsSolvencyIiEnabled(run) && (liability.UseVa ?? run.UseVa);
                    var curveType = useVa ? CurveType.RFRVA : CurveType.RFR;
                    bool explicitFlows = SolvencyCalculationEngine.UsesExplicitCashflows(liability.ValuationCashflowSource);
                    double fx = FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
                    foreach (var (name, scenario, _) in scenarios)
                    {
                        // The revaluation run drops explicit interest-scenario rows, so an
                        // explicit schedule is its Base rows in every scenario; a generated one is
                        // projected under the scenario (dynamic lapses take part).
                        var flows = explicitFlows
                            ? SolvencyCalculationEngine.BaseLiabilityCashflows(run, liability)
                            : LiabilityCashflowBasis.Resolve(run, liability, LiabilityCashflowBasis.ScenarioOf(scenario switch
                            {
                                CurveScenario.Up => "InterestUp",
                                CurveScenario.Down => "InterestDown",
                                _ => "Base"
                            })).Cashflows;
                        foreach (var cf in flows)
                        {
                            double rate = curves.Rate(run.Regime, liability.Currency, curveType, scenario, cf.TimeYears) + matching;
                            double df = 1d / Math.Pow(1d + rate, cf.TimeYears);
                            Add(e, name, "Liability cashflow", liability.Currency, cf.TimeYears, cf.Amount, rate, df, cf.Amount * df, fx);
                        }
                    }
                    // The BSCR row is net of the reinsurance share; the TVOG add-on and the
                    // scenario units change are added to every scenario as they are in the
                    // valuation.
                    scale = 1d - ReinsuranceAsset.Share(liability.InsuranceTerms);
                    adjustment = (LiabilityCashflowBasis.TvogAddOn(liability) + LiabilityCashflowBasis.ScenarioUnitsChange(liability)) * fx * scale;
                    currencies.Add(liability.Currency);
                    e.LiabilityCurveType = curveType;
                    model = $"Liability cashflows of the shared projection, discounted at the Bermuda {(useVa ? "volatility-adjusted " : string.Empty)}risk-free curve of each scenario";
                    break;
                }
                case "Derivative":
                {
                    var derivative = run.Derivatives.FirstOrDefault(x => Same(x.Id, id)) ?? throw new InvalidOperationException("The derivative is not in the Bermuda revaluation run.");
                    var rows = DerivativeValuation.GenerateCashflows(run, derivative, curves);
                    foreach (var r in rows)
                    {
                        var component = $"{r.LegLabel} / period {r.Period}";
                        Add(e, "Base", component, r.Currency, r.TimeYears, r.BaseLocalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor, r.BaseLocalCashflow * r.BaseDiscountFactor, r.FxRateToBase);
                        Add(e, "Up", component, r.Currency, r.TimeYears, r.UpLocalCashflow, r.UpDiscountRate, r.UpDiscountFactor, r.UpLocalCashflow * r.UpDiscountFactor, r.FxRateToBase);
                        Add(e, "Down", component, r.Currency, r.TimeYears, r.DownLocalCashflow, r.DownDiscountRate, r.DownDiscountFactor, r.DownLocalCashflow * r.DownDiscountFactor, r.FxRateToBase);
                        currencies.Add(r.Currency);
                    }
                    // The anchor that makes the unstressed value equal the recorded price, held
                    // fixed in every scenario.
                    adjustment = derivative.HasCalibrationAdjustment ? derivative.CalibrationAdjustmentBase : derivative.CurrentMtmBase - rows.Sum(x => x.BasePv);
                    e.DerivativeConstruction.AddRange(rows);
                    e.DiscountBaseFloor = 1e-8;
                    model = "Contractual legs projected and discounted on the Bermuda curves of each scenario; the price calibration is held fixed";
                    break;
                }
                case "SFT":
                {
                    var transaction = run.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, id)) ?? throw new InvalidOperationException("The transaction is not in the Bermuda revaluation run.");
                    var rows = SecuritiesFinancingTransactionEngine.GenerateCashflows(run, transaction, curves);
                    double fx = FxConverter.Rate(run, transaction.Currency, run.ReportingCurrency);
                    foreach (var r in rows)
                    {
                        var component = $"{r.EventType} / period {r.Period}";
                        Add(e, "Base", component, transaction.Currency, r.TimeYears, r.BaseLocalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor, r.BaseLocalCashflow * r.BaseDiscountFactor, r.FxRateToBase);
                        Add(e, "Up", component, transaction.Currency, r.TimeYears, r.UpLocalCashflow, r.UpDiscountRate, r.UpDiscountFactor, r.UpLocalCashflow * r.UpDiscountFactor, r.FxRateToBase);
                        Add(e, "Down", component, transaction.Currency, r.TimeYears, r.DownLocalCashflow, r.DownDiscountRate, r.DownDiscountFactor, r.DownLocalCashflow * r.DownDiscountFactor, r.FxRateToBase);
                    }
                    adjustment = transaction.HasCalibrationAdjustment ? transaction.CalibrationAdjustmentBase
                        : transaction.UseCurrentCarryingValue ? transaction.CurrentCarryingValueLocal * fx - rows.Sum(x => x.BasePv) : 0d;
                    currencies.Add(transaction.Currency);
                    e.FinancingConstruction.AddRange(rows);
                    e.DiscountBaseFloor = 1e-8;
                    model = "Financing and collateral cashflows projected and discounted on the Bermuda risk-free curve of each scenario; the carrying-value calibration is held fixed";
                    break;
                }
                default:
                    return;
            }
            // Each scenario must come back to the value on the BSCR row: the discounted payments
            // in reporting currency, times the fixed scale, plus the fixed adjustment.
            foreach (var (name, _, value) in scenarios)
            {
                double evidence = e.Payments.Where(x => x.Scenario == name).Sum(x => x.LocalPv * x.ReportingFx) * scale + adjustment;
                if (!Match(value, evidence))
                    throw new InvalidOperationException($"the {name} payments come to {evidence:N2}, not the {value:N2} on the BSCR row");
                e.Scenarios.Add(new ItemValuationScenario(name, value, scale, adjustment, evidence));
            }
            e.PricingCurves.AddRange(run.Curves.Where(x => currencies.Contains(x.Currency)));
            e.Model = model;
            e.Reconciled = true;
            e.Note = "Payments recalculated on the Bermuda interest-revaluation basis; Base, Up and Down each agree with the value on the item's BSCR row. The cash-flow scale and price adjustment are fixed; they are not refitted when curves are edited.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException or IOException)
        {
            // Nothing partial is left: a failed reconciliation shows the note only.
            e.Reconciled = false;
            e.Payments.Clear();
            e.Scenarios.Clear();
            e.PricingCurves.Clear();
            e.AssetConstruction.Clear();
            e.LiabilityConstruction.Clear();
            e.DerivativeConstruction.Clear();
            e.FinancingConstruction.Clear();
            e.Note = $"Bermuda payment-level calculation unavailable: {ex.Message}. The interest values on the BSCR row are used as they are.";
        }
    }

    /// <summary>
    /// The asset's schedule under an interest scenario, as the valuation builds it: dedicated
    /// engines re-project under the scenario, a generated floating note re-projects its coupons
    /// on the scenario curve, and every other schedule is the Base one.
    /// </summary>
    static List<Cashflow> AssetScenarioFlows(RunModel run, AssetInput asset, CurveSet curves, CurveScenario scenario, double spread, List<Cashflow> baseFlows)
    {
        if (SolvencyCalculationEngine.UsesExplicitCashflows(asset.ValuationCashflowSource)) return baseFlows;
        if (SecuritisationValuation.IsSecuritisation(asset)) return SecuritisationValuation.Cashflows(run, asset, curves, scenario);
        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset)) return StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, scenario, spread);
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset)) return AlternativeInvestmentEngine.Cashflows(run, asset, curves, scenario);
        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset)) return DirectLoanMortgageEngine.Cashflows(run, asset, curves, scenario, null);
        if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
            return new InflationLinkedGiltEngine(run).Generate(asset, scenario == CurveScenario.Up ? "InterestUp" : "InterestDown")
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow)).ToList();
        if (NominalGiltEngine.IsNominalGovernmentBond(asset) || ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset)) return baseFlows;
        return CashflowGenerator.AssetCashflows(asset, curves, run.Regime, scenario, null, run.ValuationDate);
    }

    static void Add(ItemValuationEvidence e,string scenario,string component,string currency,double t,
        double amount,double rate,double df,double pv,double fx)=>e.Payments.Add(new(scenario,component,currency,t,amount,rate,df,pv,fx));
    /// <summary>
    /// True only when both are finite and differ by at most the larger of 1e-6 and 1e-9 of the
    /// bigger magnitude, so NaN never matches itself.
    /// </summary>
    internal static bool Match(double a,double b)=>double.IsFinite(a)&&double.IsFinite(b)&&Math.Abs(a-b)
        <=Math.Max(1e-6,Math.Max(Math.Abs(a),Math.Abs(b))*1e-9);
    static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
