using static System.Math;

namespace MimeNo.Optimiser;

/// <summary>The reporting layer over a solved cash tape.</summary>
/// <remarks>
/// It redoes no modelling. The closing cash of each period and the terminal wealth are read out of the
/// same ledger that wrote the constraints (PlanningLedger), so the cashflow file and the constraints
/// can only agree.
/// </remarks>
public static class PlanningReporting
{
    public static void Fill(BuiltModel b, double[] x, RunResult result)
    {
        var p = b.Input;
        result.Cashflows.Clear();
        result.Calendar = [.. p.Calendar];

        // Holdings and derivative positions are reported first.
        DerivativeReporting.Fill(b, x, result);

        // The cash-flow file is one continuous tape. The cash on the settlement lines already written
        // (before the calendar starts) is the opening figure.
        result.SettlementCash = b.OpeningCurrencyCash.Sum(kv => x[kv.Value] * p.Scale);

        // A buy of a futures contract is entered as the notional rather than as the deposit that would
        // secure it, because the deposit is merely held and never becomes a cash flow.
        foreach (var i in b.FutureInstruments.Where(i => x[i.Variable] * i.LocalPerUnit > 0.01))
        {
            // Negative positions are floored at zero, so only buys enter the notional, fee and
            // maturity figures.
            var notional = Max(0, x[i.Variable]) * i.LocalPerUnit;
            // The fee is in basis points of notional; 1,000,000 at 5 bp is 500.
            var fee = notional * i.FeeBp / 10000.0;
            var borrow = i.Kind == "TRANSFER_BORROW";
            double proceeds, end;
            if (i.Kind == "FX_EXCHANGE")
            {
                proceeds = -notional;
                // For an exchange the fee is taken out of the delivered amount instead of being
                // added to the outlay, so the fee field is recorded but not paid twice.
                end = notional * i.EndFactor * (1 - i.FeeBp / 10000.0);
            }
            else if (i.Kind == "FX_HEDGE")
            {
                // FX_EXCHANGE is used only for an actual movement between cash accounts; a forward
                // is reported under its own kind.
                proceeds = -notional - fee;
                end = notional * i.EndFactor;
            }
            else
            {
                // For a forward contract with no premium, the rate is in the maturity value rather than in
                // the amount paid now.
                proceeds = (borrow ? notional : -notional) - fee;
                // A borrow reverses both signs: cash arrives now and the notional times the end
                // factor is repaid at maturity.
                end = (borrow ? -1.0 : 1.0) * notional * i.EndFactor;
            }
            result.FutureTrades.Add(new FutureTradeResult(i.Id, i.RuleId, i.Kind, i.Currency,
                i.ToCurrency, i.StartDate, i.EndDate, notional, i.EndFactor, proceeds, end, fee, i.ToCurrency));
        }

        var cash = result.SettlementCash;
        var period = new DateTime(p.AsOf.Year, p.AsOf.Month, 1);
        for (var month = 1; month <= p.Months; month++)
        {
            var from = period.AddMonths(month - 1);
            var end = period.AddMonths(month).AddDays(-1);
            double rollover = 0, reinvestment = 0,
                redemption = 0, liability = 0, fees = 0, unsplit = 0, mtm = 0;
            // Each currency account is reported separately, and its contribution is translated at the
            // date on which it arises rather than by one rate applied to the whole account at period end.
            foreach (var n in b.CurrencyCashNodes.Where(n => n.Date >= from && n.Date <= end).OrderBy(n => n.Date).ThenBy(n => n.Currency))
            {
                // Converts a model unit into the account's own currency, so the figures below are
                // local amounts before translation by the rate on the node date.
                var unit = p.Scale / p.FxFor(n.Currency);
                double Flow(double[] c) => c.Select((coefficient, i) => coefficient * x[b.Holdings[i]] * unit).Sum();
                var opening = x[n.PreviousVariable] * unit;
                var roll = opening * (n.Growth - 1);
                var coupon = Flow(n.Coupon);
                var principal = Flow(n.Principal);
                var split = Flow(n.Unsplit);
                // The cost of funding forward delivery into the lot, at the cost of money in that account.
                var funding = n.Fees is null ? 0 : Flow(n.Fees);
                var liab = n.Liability * unit;
                var fut = n.FutureCoefficients.Sum(kv => kv.Value * x[kv.Key]) * unit;
                var ending = x[n.Variable] * unit;
                // Each value is as an adviser in that currency would state it; taking the view needs
                // both the value and its exchange rate, not their product alone.
                var rate = PlanningMath.Fx(p, n.Currency, n.Date);
                // This is the residual that balances the account: whatever of the closing balance
                // is not explained by roll, coupon, principal, unsplit flow, liability, funding
                // and futures.
                var residual = ending - opening - roll - coupon - principal - split + liab + funding - fut;
                result.CurrencyCashflows.Add(new CurrencyCashResult(n.Date, n.Currency, opening, roll,
                    coupon, principal, split, liab, fut, ending, rate, ending * rate, residual, funding));
                rollover += roll * rate;
                reinvestment += coupon * rate;
                redemption += principal * rate;
                unsplit += split * rate;
                liability += liab * rate;
                fees += fut * rate;
                // Revaluation comes only from the opening balance, taken between the rate at the
                // previous node date and the rate at this one.
                mtm += opening * (rate - PlanningMath.Fx(p, n.Currency, n.PreviousDate));
            }

            // The closing cash is read from the ledger expression the constraints use.
            var terminal = PlanningLedger.CashExpression(b, end, "").Sum(kv => kv.Value * x[kv.Key]) * p.Scale;

            result.Cashflows.Add(new CashResult(end, cash,
                rollover, reinvestment, redemption, liability, terminal, unsplit, fees, mtm));
            // Each period opens on the previous period's closing cash from the ledger, so the tape
            // stays continuous from the settlement cash onward.
            cash = terminal;
        }
        result.TerminalCash = cash;
        result.TerminalWealth = PlanningLedger.TerminalExpression(b).Sum(kv => kv.Value * x[kv.Key]) * p.Scale;
        FillMatching(b, x, result);
    }

    static void FillMatching(BuiltModel b, double[] x, RunResult result)
    {
        var p = b.Input;
        var previous = p.AsOf;
        double assetFlow = 0, gap = 0, creditLoss = 0;
        foreach (var period in p.Calendar.Where(c => c.EndDate > p.AsOf).OrderBy(c => c.EndDate))
        {
            double assetsRow = 0; double liabilities = 0;
            // The cost of funding forward delivery is not an asset cash flow: it is a cost the
            // strategy incurs alongside the redemption it pays.
            double liability = 0, loss = 0;
            // Nodes fall in the half-open window after the previous period end up to this period
            // end, so each node is counted in exactly one period.
            foreach (var node in b.CurrencyCashNodes.Where(n => n.Date > previous && n.Date <= period.EndDate))
            {
                var unit = p.Scale / p.FxFor(node.Currency);
                var rate = PlanningMath.Fx(p, node.Currency, node.Date);
                double Flow(double[] c) => c is null
                    ? 0
                    : c.Select((coefficient, i) => coefficient * x[b.Holdings[i]] * unit).Sum() * rate;
                var coupon = Flow(node.Coupon) + Flow(node.Principal) + Flow(node.Unsplit);
                // Without a separate contractual schedule the contractual flow equals the expected
                // flow, so that node adds nothing to the credit loss.
                var contractual = node.Contractual is null ? coupon : Flow(node.Contractual);
                assetsRow += contractual;
                liabilities += coupon;
                liability += node.Liability * unit * rate;
                loss += Flow(node.Fees);
                // The shortfall of contractual over expected flow is discounted to the valuation
                // date on the base curve before it is accumulated across all periods.
                creditLoss += (contractual - coupon) * PlanningMath.Discount(p, p.BaseCurrency, node.Date, "");
            }
            double settle(string kind) => b.FutureInstruments.Where(i =>
                i.Kind == kind && i.StartDate > previous && i.StartDate <= period.EndDate)
                .Sum(i => Max(0, x[i.Variable]) * i.LocalPerUnit * PlanningMath.Fx(p, i.Currency, i.StartDate));

            var request = PlanningLedger.CashExpression(b, period.EndDate, "").Sum(kv => kv.Value * x[kv.Key]) * p.Scale;
            result.MatchingProfile.Add(new MatchingPeriodResult(period.EndDate, assetsRow,
                assetsRow - liabilities, liabilities, liability,
                settle("REINVESTMENT") + settle("TRANSFER_LEND"), settle("TRANSFER_BORROW"), loss, request));
            assetFlow += assetsRow;
            gap += assetsRow - liabilities;
            previous = period.EndDate;
        }

        // With no liabilities the matching summary is left unset, though the period profile above
        // is still filled.
        if (p.Liabilities.Count == 0)
            return;
        var payments = p.Liabilities.Where(l => l.Date > p.AsOf)
            .Select(l => (l.Date, Amount: l.Amount * PlanningMath.Fx(p, l.Currency, l.Date))).ToList();
        var curve = PlanningMath.Curve(p, p.BaseCurrency, "");
        double Pv(double spread) => payments.Sum(l =>
        {
            // Tenor is on an actual/365 basis; a payment 730 days out has a tenor of 2.0 and is
            // discounted at exp(-(r + s) * 2).
            var tenor = (l.Date - p.AsOf).TotalDays / 365.0;
            return l.Amount * Exp(-(CurveInterpolation.Rate(p, curve, tenor) + spread) * tenor);
        });
        var terminalPayment = result.TerminalWealth;
        var terminalPv = terminalPayment * PlanningMath.Discount(p, p.BaseCurrency, p.Horizon, "");
        // The residual is what the market value and opening cash leave over after the discounted
        // terminal wealth, and it is the asset figure the spread is solved against.
        var residual = result.MarketValue + result.SettlementCash - terminalPv;
        result.LiabilityMatching = new LiabilityMatchingResult(payments.Sum(l => l.Amount),
            Pv(0), result.MarketValue, result.SettlementCash,
            terminalPayment, terminalPv, residual, ImpliedSpread(Pv, residual),
            p.CreditCostsOn && b.Assets.Any(a => a.HaircutFlows is not null),
            b.Assets.Count(a => a.HaircutFlows is not null &&
                result.Holdings.Any(h => h.LotId == a.Bond.Id && h.MarketValue > 0.01)),
            assetFlow, gap, creditLoss);
    }

    /// <summary>The highest spread s at which pv(s) is no smaller than the assets.</summary>
    /// <remarks>
    /// pv is decreasing in s. The search brackets s between -10% and 50% and returns null when the
    /// assets are not positive or no root lies inside the bracket. The result is in basis points.
    /// </remarks>
    public static double? ImpliedSpread(Func<double, double> pv, double assets)
    {
        // Written as a negated comparison so that a NaN residual also returns null rather than
        // entering the search.
        if (!(assets > 0)) return null;
        double low = -0.10, high = 0.50;
        // Because pv decreases in the spread, a root lies inside only when pv(-10%) is at least
        // the assets and pv(50%) is at most the assets.
        if (pv(low) < assets || pv(high) > assets) return null;    // no interior root
        // Bisection keeps low on the side where pv exceeds the assets, so pv(low) stays above and
        // pv(high) at or below; 200 halvings of a 0.60 bracket reach the 1e-12 width long before
        // the cap.
        for (var i = 0; i < 200 && high - low > 1e-12; i++)
        {
            var m = (low + high) / 2;
            if (pv(m) > assets) low = m; else high = m;
        }
        // The midpoint is a decimal rate, so a midpoint of 0.0125 is reported as 125 basis points.
        return (low + high) / 2 * 10_000.0;
    }
}
