using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

internal static class BermudaItemCalculationEvidence
{
    /// <summary>
    /// Records the item's Bermuda interest revaluation payment by payment. The item is valued again
    /// on the run the BSCR engine revalues on (BMA curves, spreads fixed at the shared calculation,
    /// the liability's VA choice); every Base, Up and Down payment is discounted, and each
    /// scenario's sum, times the reinsurance retention and plus the fixed price adjustment, must
    /// equal the value the calculation applied. Only a fully reconciled set is published.
    /// </summary>
    internal static void Capture(ItemCalculationSnapshot? snapshot, string kind, string id)
    {
        var e = snapshot?.BermudaValuation;
        if (snapshot is null || e is null || !SolvencyCalculationEngine.IsBermudaBscrEnabled(snapshot.Run)) return;
        var bscr = snapshot.Results.BermudaBscr;
        (double? Base, double? Up, double? Down) applied = kind switch
        {
            "Asset" => bscr.Assets.FirstOrDefault(x => Same(x.AssetId, id)) is { } a ? (a.InterestBaseValue, a.InterestUpValue, a.InterestDownValue) : default,
            "Liability" => bscr.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, id)) is { } l ? (l.InterestBaseValue, l.InterestUpValue, l.InterestDownValue) : default,
            "Derivative" => bscr.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, id)) is { } d ? (d.InterestBaseValue, d.InterestUpValue, d.InterestDownValue) : default,
            "SFT" => bscr.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, id)) is { } t ? (t.InterestBaseValue, t.InterestUpValue, t.InterestDownValue) : default,
            _ => default
        };
        if (applied is not ({ } baseValue, { } upValue, { } downValue))
        {
            e.Note = "No Bermuda interest revaluation for this item: it has no full-curve BMA values in this calculation.";
            return;
        }
        try
        {
            var basis = SolvencyCalculationEngine.OtherRegimesBasis(snapshot.Run, snapshot.Results);
            var run = BermudaBscrEngine.CreateInterestRevaluationRun(basis.Run, basis.Shared);
            var engine = new SolvencyCalculationEngine();
            double scale = 1, adjustment = 0;
            var currencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Scenarios(string component, string currency, double t, double fx, (double Amount, double Rate, double Df) b,
                (double Amount, double Rate, double Df) u, (double Amount, double Rate, double Df) d)
            {
                currencies.Add(currency);
                Add(e, "Base", component, currency, t, b.Amount, b.Rate, b.Df, b.Amount * b.Df, fx);
                Add(e, "Up", component, currency, t, u.Amount, u.Rate, u.Df, u.Amount * u.Df, fx);
                Add(e, "Down", component, currency, t, d.Amount, d.Rate, d.Df, d.Amount * d.Df, fx);
            }
            switch (kind)
            {
                case "Asset":
                {
                    var detail = engine.InvestigateAsset(run, run.Assets.First(x => Same(x.Id, id)));
                    e.Model = detail.Result.ValuationNote;
                    e.FixedPricingSpread = detail.Result.SolvedValuationSpread;
                    e.AssetConstruction.AddRange(detail.Rows);
                    foreach (var r in detail.Rows)
                        Scenarios("Cashflow " + r.Period, detail.Input.Currency, r.TimeYears, detail.Result.FxRateToBase,
                            (r.TotalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor), (r.UpCashflow, r.UpDiscountRate, r.UpDiscountFactor),
                            (r.DownCashflow, r.DownDiscountRate, r.DownDiscountFactor));
                    break;
                }
                case "Liability":
                {
                    var liability = run.Liabilities.First(x => Same(x.Id, id));
                    var detail = engine.InvestigateLiability(run, liability);
                    // The BSCR charges the liability net of its reinsurance share.
                    scale = 1d - ReinsuranceAsset.Share(liability.InsuranceTerms);
                    e.Model = detail.Result.CashflowBasis;
                    e.LiabilityCurveType = detail.UseVa ? CurveType.RFRVA : CurveType.RFR;
                    e.LiabilityConstruction.AddRange(detail.Rows);
                    foreach (var r in detail.Rows)
                        Scenarios("Cashflow " + r.Period, liability.Currency, r.TimeYears, detail.Result.FxRateToBase,
                            (r.CalibratedCashflow, r.BaseDiscountRate, r.BaseDiscountFactor), (r.UpCashflow, r.UpDiscountRate, r.UpDiscountFactor),
                            (r.DownCashflow, r.DownDiscountRate, r.DownDiscountFactor));
                    break;
                }
                case "Derivative":
                {
                    var detail = engine.InvestigateDerivative(run, run.Derivatives.First(x => Same(x.Id, id)));
                    e.Model = detail.Result.ValuationMethod;
                    adjustment = detail.Result.CalibrationAdjustmentBase;
                    e.DerivativeConstruction.AddRange(detail.Rows);
                    foreach (var r in detail.Rows)
                        Scenarios(string.IsNullOrWhiteSpace(r.LegLabel) ? "Leg " + r.LegNumber : r.LegLabel, r.Currency, r.TimeYears, r.FxRateToBase,
                            (r.BaseLocalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor), (r.UpLocalCashflow, r.UpDiscountRate, r.UpDiscountFactor),
                            (r.DownLocalCashflow, r.DownDiscountRate, r.DownDiscountFactor));
                    break;
                }
                case "SFT":
                {
                    var transaction = run.SecuritiesFinancingTransactions.First(x => Same(x.Id, id));
                    var detail = engine.InvestigateSecuritiesFinancingTransaction(run, transaction);
                    e.Model = detail.Result.TransactionType;
                    e.FinancingConstruction.AddRange(detail.Rows);
                    foreach (var r in detail.Rows)
                        Scenarios(r.EventType, transaction.Currency, r.TimeYears, r.FxRateToBase,
                            (r.BaseLocalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor), (r.UpLocalCashflow, r.UpDiscountRate, r.UpDiscountFactor),
                            (r.DownLocalCashflow, r.DownDiscountRate, r.DownDiscountFactor));
                    break;
                }
            }
            if (e.Payments.Count == 0) throw new InvalidOperationException("The item has no payment schedule.");
            foreach (var (scenario, value) in new[] { ("Base", baseValue), ("Up", upValue), ("Down", downValue) })
            {
                var evidenceValue = e.Payments.Where(x => x.Scenario == scenario).Sum(x => x.LocalPv * x.ReportingFx) * scale + adjustment;
                if (!Match(value, evidenceValue))
                    throw new InvalidOperationException($"The {scenario} payments do not reproduce the applied value.");
                e.Scenarios.Add(new ItemValuationScenario(scenario, value, scale, adjustment, evidenceValue));
            }
            e.PricingCurves.AddRange(run.Curves.Where(x => currencies.Contains(x.Currency)));
            e.Reconciled = true;
            e.Note = "Payments revalued on the BMA Base, Up and Down curves, asset pricing spreads held at their Base calibration; every scenario sum, with the recorded scale and fixed price adjustment, agrees with the value the BSCR applied.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException or InvalidDataException)
        {
            // A partly built record is never shown.
            e.Reconciled = false;
            e.Payments.Clear(); e.Scenarios.Clear(); e.PricingCurves.Clear();
            e.AssetConstruction.Clear(); e.LiabilityConstruction.Clear(); e.DerivativeConstruction.Clear(); e.FinancingConstruction.Clear();
            e.Note = $"Bermuda payment-level calculation unavailable: {ex.Message} The applied Base, Up and Down values are used as they are.";
        }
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
