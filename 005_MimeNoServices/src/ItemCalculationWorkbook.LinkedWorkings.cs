/*
 * Builds, for one linked liability block, a year-by-year cash-flow working that runs from the
 * valuation date (row 0) to the end of the term, and passes it to FinishLiability with the
 * projection's times and gross outflows. LinkedWorkings first records the terms as named inputs in
 * a WorkTermList. It then computes every yearly value in arrays, and finally declares WorkColumns
 * whose spreadsheet formulas point at those inputs and at other columns through W, so the sheet
 * can recompute what the arrays hold. Unit-linked blocks follow units that grow at the forward
 * rate less a charge, with an optional death guarantee priced as a put. Other blocks follow an
 * account credited with the expected max of the guaranteed rate and participation in the fund's
 * return, with an optional terminal bonus.
 */
using System.Diagnostics.CodeAnalysis;
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>Rows after the valuation date's.</summary>
    private static bool FutureYear(int k) => k > 0;

    /// <summary>
    /// Returns null, after tracing the mismatch, when the projection has not one point per row;
    /// otherwise returns FinishLiability's result. The arrays read their inputs back through Term,
    /// so they use the values as they were added to terms, such as the clamped lapse and surrender
    /// rates.
    /// </summary>
    private CashflowWorkings? LinkedWorkings(
        LiabilityInput l, IcsLiabilityCashflowProjection.Result projection, IReadOnlyList<LiabilityValuationRow> payments)
    {
        var points = projection.Points;
        InsuranceLiabilityTermsInput t = l.InsuranceTerms;
        // A zero or negative ProjectionYears still gives one year, so there are at least two rows
        // and the yearly loops run at least once.
        int n = Math.Max(1, t.ProjectionYears);
        // Row k's Application and the time and outflow lambdas passed to FinishLiability index
        // points[k] for every row, so the counts must match exactly.
        if (points.Count != n + 1) { WorkingsTrace?.Invoke($"{l.Id}: {points.Count} points for {n} years"); return null; }
        bool unitLinked = LiabilityProductModel.KindOf(t) == LiabilityProductModel.Kind.UnitLinked;
        int rows = n + 1;
        LiabilityProductModel.Fund fund = LiabilityProductModel.FundOf(Run, l);
        var curveSet = new CurveSet(Run.Curves, false);
        double sigma = LiabilityProductModel.FundVolatility(t, fund.EquityShare);
        double beta = LiabilityProductModel.ParticipationRate(t), guaranteed = t.GuaranteedRate;
        // The charge stays below 1 so that (1 − charge)^k stays positive; the ahead loop and its
        // formula divide by it.
        double charge = unitLinked ? Math.Clamp(t.UnitLinkedAnnualChargeRate, 0d, 0.999) : 0d;
        double guaranteedDeath = unitLinked ? Math.Max(0d, t.GuaranteedBenefitPerPolicy) : 0d;
        double boundaryYears = t.ContractBoundaryDate is { } b ? Math.Max(0d, (b.Date - Run.ValuationDate.Date).TotalDays / 365.25) : double.NaN;
        bool premiums = t.PremiumPerPolicy > 0d && double.IsFinite(boundaryYears);
        bool expenses = t.ExpensePerPolicy != 0d;
        // Only counts as from holdings when the fund actually reports holdings. The holdings total
        // is then spread over the policies instead of using a per-policy fund input.
        bool fromHoldings = t.FundFromHoldings && fund.Holdings is not null;
        // the asset share per policy behind a participating block; none for unit-linked
        double? share = unitLinked ? null : fund.AssetSharePerPolicy;
        bool put = guaranteedDeath > 0d;                      // the death guarantee carries a value of its own
        // Unit-linked blocks need a guarantee and a volatility. Participating blocks also need a
        // positive participation and a positive strike 1 + guaranteed ÷ participation, because d₁
        // takes its logarithm. For example, 2% ÷ 0.5 gives a strike of 1.04.
        bool optionD1 = unitLinked ? put && sigma > 1e-12                         // the put on the units
                                   : beta > 1e-12 && sigma > 1e-12 && (1d + guaranteed / beta) > 0d;
        // ---- inputs ------------------------------------------------------------------------------------
        var terms = new WorkTermList().Add("product", "Product", t.ProductArchetype.Trim(), "@")
            .Number("term", "Term to maturity (years)", n).Number("policies", "Policies in force", t.PolicyCount)
            .Number("age", "Average age", t.InitialAverageAge).Rate("mortality", "Annual mortality rate", t.MortalityRate);
        if (t.AnnualMortalityImprovement != 0d) { terms.Rate("improvement", "Annual mortality improvement", t.AnnualMortalityImprovement); }
        if (t.LongevityImprovement != 0d) { terms.Rate("longevity", "Longevity improvement", t.LongevityImprovement); }
        // Both rates are clamped into [0, 1] before they reach the inputs, so deaths, lapses and
        // exits never use a negative or above-one rate.
        terms.Rate("lapse", "Annual lapse rate", Math.Clamp(t.LapseRate, 0d, 1d))
             .Rate("surrender", unitLinked ? "Surrender value (share of the units)" : "Surrender value (share of the account)", Math.Clamp(t.SurrenderValuePercent, 0d, 1d));
        if (unitLinked)
        {
            // The null-forgiving read is covered by fromHoldings, which is only true when Holdings
            // is not null.
            if (fromHoldings) { terms.Amount("holdings", "Fund: value of the holdings that back the block (Assets: LinkedLiabilityId)", fund.Holdings!.Value); }
            else { terms.Amount("fund", "Fund: units per policy at the valuation date", fund.UnitsPerPolicy); }
            terms.Rate("charge", "Annual charge taken from the units", charge);
            if (put) { terms.Amount("guarantee", "Death benefit guaranteed per policy", guaranteedDeath); }
            if (put && sigma > 1e-12) { terms.Rate("volatility", "Fund volatility (a year)", sigma); }
        }
        else
        {
            terms.Amount("account", "Account per policy at the valuation date", t.AccountValuePerPolicy)
                 .Rate("guaranteed", "Guaranteed rate", guaranteed).Rate("participation", "Participation in the fund's return", beta);
            if (optionD1) { terms.Rate("volatility", "Fund volatility (a year)", sigma); }
            // When from holdings, the row holds the block total, not the per-policy share s; the
            // bonus then divides it by the policy count.
            if (share is { } s) { terms.Amount(fromHoldings ? "holdings" : "fund", fromHoldings ? "Fund: value of the holdings that back the block (Assets: LinkedLiabilityId)" : "Fund: asset share per policy at the valuation date", fromHoldings ? fund.Holdings!.Value : s); }
        }
        // The boundary may be fractional. Every premium test compares a whole year count against
        // it with a strict "less than".
        if (premiums) { terms.Amount("premium", "Annual premium per policy", t.PremiumPerPolicy).Number("boundary", "Contract boundary (years after the valuation date)", boundaryYears); }
        if (expenses) { terms.Amount("expense", "Annual expense per policy", t.ExpensePerPolicy).Rate("expenseinflation", "Expense inflation", t.ExpenseInflationRate); }
        AddTvog(terms, l);
        // ---- per-year working values, one slot a year from the valuation date ----
        double[] Column() => new double[rows];
        double Term(string key) => terms.Value(key);
        string PremiumIn(LiveCells c, int k) => premiums ? $"+IF({k - 1}<{terms.Cell(c, "boundary")},{terms.Cell(c, "premium")},0)" : "";
        var mortality = Column(); var deaths = Column(); var lapses = Column(); var closing = Column(); var exits = Column(); var spot = Column(); var df = Column(); var forward = Column();
        var d1 = Column(); var credited = Column(); var account = Column(); var atForward = Column(); var guaranteedAccount = Column();
        var option = Column(); var weight = Column(); var ahead = Column(); var table = Column(); var expenseOut = Column();
        var premium = Column(); var bought = Column(); var released = Column(); var bonus = Column(); var payment = Column();
        double improvement = terms.Has("improvement") ? Term("improvement") : 0d, longevity = terms.Has("longevity") ? Term("longevity") : 0d;
        // wp is the yearly factor on mortality once both improvements are taken off. asset is the
        // per-policy starting amount: holdings ÷ policies, the units per policy, or the account.
        double wp = 1d - improvement - longevity, asset = unitLinked
            ? fromHoldings ? Term("holdings") / Term("policies") : Term("fund") : Term("account");
        // Row 0 holds only the starting state: policies in force, a discount factor of 1, and all
        // three account paths at the same starting amount.
        closing[0] = Term("policies"); df[0] = 1d; account[0] = atForward[0] = guaranteedAccount[0] = asset;
        for (int k = 1; k <= n; k++)
        {
            // The rate is 1 once the cohort's age reaches 119 at the start of the year. Otherwise
            // it is the base rate × wp^(k−1) × 1.06 for each year of age above 60 at the end of
            // year k, capped at 1. For example, age 60, rate 1%, wp 1 and k = 3 give 1% × 1.06² ≈
            // 1.124%.
            mortality[k] = Term("age") + k - 1d >= 119d ? 1d : Math.Min(1d, Term("mortality") * Math.Pow(wp, k - 1) * Math.Pow(1.06, Math.Max(0d, Term("age") + k - 61d)));
            deaths[k] = closing[k - 1] * mortality[k];
            lapses[k] = (closing[k - 1] - deaths[k]) * Term("lapse");
            // Floored at 0 so rounding cannot leave a negative count that would feed negative
            // deaths into the next year.
            closing[k] = Math.Max(0d, closing[k - 1] - deaths[k] - lapses[k]);
            // Deaths are paid in full, lapses at the surrender share, and every policy still in
            // force at the end of the term is paid in full.
            exits[k] = deaths[k] + lapses[k] * Term("surrender") + (k == n ? closing[k] : 0d);
            // The spot rate is read at maturity k. The forward rate of year k is df[k−1] ÷ df[k] −
            // 1. For example, spots of 2% and 2.5% give df values of 0.98039 and 0.95181, and a
            // year-2 forward of about 3.0%.
            spot[k] = curveSet.Rate(Run.Regime, l.Currency, CurveType.RFR, CurveScenario.Base, k);
            df[k] = Math.Pow(1d + spot[k], -k);
            forward[k] = df[k - 1] / df[k] - 1d;
            double contribution = premiums && k - 1 < Term("boundary") ? Term("premium") : 0d;
            if (unitLinked)
            {
                // the units grow at the forward rate, less the charge
                account[k] = (account[k - 1] + contribution) * (1d + forward[k]) * (1d - charge);
                if (put)
                {
                    if (optionD1)
                    {
                        // The units are treated as lognormal with total volatility σ√k around
                        // their projected value. The guarantee is the put G·N(dv − d₁) − A·N(−d₁),
                        // with no discounting applied here.
                        double dv = sigma * Math.Sqrt(k); d1[k] = (Math.Log(account[k] / guaranteedDeath) + .5 * dv * dv) / dv;
                        option[k] = Math.Max(0d, guaranteedDeath * LiabilityProductModel.NormalCdf(dv - d1[k]) - account[k] * LiabilityProductModel.NormalCdf(-d1[k]));
                    }
                    else { option[k] = Math.Max(0d, guaranteedDeath - account[k]); }
                }
                // Weights each year's payouts by the charges taken up to that year, so ahead can
                // convert them back to units held at an earlier year.
                weight[k] = exits[k] * Math.Pow(1d - charge, k);
                table[k] = exits[k] * account[k] + (put ? deaths[k] * option[k] : 0d);   // benefits paid this year
                // Released is the units part of the benefits. The payment loop subtracts it from
                // each later year because row 0 already carries those units.
                released[k] = exits[k] * account[k];
            }
            else
            {
                if (beta <= 1e-12) { credited[k] = guaranteed; }               // non-participating: the guaranteed rate
                else if (optionD1)                                              // the max(guarantee, participation × return) call on the return
                {
                    // Black's formula on the gross return, with forward 1 + forward rate and
                    // strike 1 + guaranteed ÷ participation. The credit is the guarantee plus
                    // participation × the expected excess over that strike.
                    d1[k] = (Math.Log((1d + forward[k]) / (1d + guaranteed / beta)) + .5 * sigma * sigma) / sigma;
                    credited[k] = guaranteed + beta * Math.Max(0d, (1d + forward[k]) * LiabilityProductModel.NormalCdf(d1[k])
                        - (1d + guaranteed / beta) * LiabilityProductModel.NormalCdf(d1[k] - sigma));
                }
                else { credited[k] = guaranteed + beta * Math.Max(0d, forward[k] - guaranteed / beta); }
                account[k] = (account[k - 1] + contribution) * (1d + credited[k]);
                atForward[k] = (atForward[k - 1] + contribution) * (1d + forward[k]);
                guaranteedAccount[k] = (guaranteedAccount[k - 1] + contribution) * (1d + guaranteed);
                // Only the excess over the forward-rate account is paid in later years, because
                // row 0 carries the account grown at forward rates.
                table[k] = exits[k] * (account[k] - atForward[k]);   // excess over the account at the forward rates
            }
            // Expenses are charged on the average of opening and closing policies and inflated
            // from year 1. For example, 100 and 90 policies, an expense of 50 and 2% inflation
            // give 95 × 50 × 1.02 = 4845 in year 2.
            expenseOut[k] = expenses ? (closing[k - 1] + closing[k]) / 2d * Term("expense") * Math.Pow(1d + Term("expenseinflation"), k - 1) : 0d;
        }
        // paid out after year k: units per unit held at k (policies paid × (1−charge)^year ÷ (1−charge)^k), or the policies paid
        for (int k = n; k >= 0; k--)
        {
            // ahead[n] is 0. Unit-linked rows sum the later weights and divide by (1 − charge)^k,
            // giving the units paid out per unit held at the end of year k. Participating rows sum
            // the later policies paid.
            ahead[k] = k == n ? 0d : unitLinked ? Enumerable.Range(k + 1, n - k).Sum(j => weight[j]) / Math.Pow(1d - charge, k)
                                                  : Enumerable.Range(k + 1, n - k).Sum(j => exits[j]);
        }
        // the premiums: each bought in advance as at the boundary (a unit price / a credited account), and the new commitment to carry forward
        for (int k = 0; k <= n; k++)
        {
            // No premium is taken in the last row or at or after the boundary. The premium for
            // year k + 1 is collected on the policies at the end of year k.
            bool on = premiums && k < Math.Min(Term("boundary"), n);
            premium[k] = on ? Term("premium") * closing[k] : 0d;
            // Premium per policy × ahead[k] is what the premium buys that is later paid out. It is
            // added back because later rows pay it out while row 0 does not carry it.
            bought[k] = on ? Term("premium") * ahead[k] : 0d;
        }
        // the payment column: the time-0 carriers and the periodic cash flow
        double futureLives = Enumerable.Range(1, n).Sum(k => exits[k]);
        if (share is not null)       // terminal bonus from the asset share
        {
            double shareForBonus = fromHoldings ? Term("holdings") / Term("policies") : Term("fund");
            // Participation × (asset share − account) × the policies paid. A shortfall can cut no
            // more than the discounted future excess of the account over its guaranteed-rate path.
            bonus[0] = Math.Max(beta * (shareForBonus - asset) * futureLives, -Enumerable.Range(1, n).Sum(k => exits[k] * (account[k] - guaranteedAccount[k]) * df[k]));
        }
        // Row 0 carries the starting amount times the policies paid: ahead[0] for units, which
        // nets out future charges, or the plain count for an account. It then adds the bonus and
        // the bought amount and takes off the first premium.
        payment[0] = asset * (unitLinked ? ahead[0] : futureLives) + (share is null ? 0d : bonus[0]) - premium[0] + bought[0];
        // Later rows add benefits and expenses, take off premiums, and, for units, take off the
        // units already carried at row 0.
        for (int k = 1; k <= n; k++) { payment[k] = table[k] + expenseOut[k] - premium[k] + bought[k] - (unitLinked ? released[k] : 0d); }
        // ---- the columns: a value per year, with a formula wherever the row is laid out (−1: off) ----
        var columns = new WorkColumns();
        var yearCol = columns.Add(new WorkColumn { Header = "Year", Format = ExplanationFormat.Number, Plain = k => k > 0, Value = (k, _) => k });
        var cq = columns.Add(ValuesColumn("Mortality rate", ExplanationFormat.Percent, mortality,
            (c, k) => k == 0 ? null : $"IF({terms.Cell(c, "age")}+{k - 1}>=119,1,MIN(1,{terms.Cell(c, "mortality")}*(1{(terms.Has("improvement") ? "-" + terms.Cell(c, "improvement") : "")}{(terms.Has("longevity") ? "-" + terms.Cell(c, "longevity") : "")})^{k - 1}*1.06^MAX(0,{terms.Cell(c, "age")}+{k}-61)))",
            null, ""));
        // Declared before the columns are added because the deaths and lapses formulas refer to
        // cclosing, which is added after them. The lambdas capture the variable, so they see its
        // later index.
        int cdeaths = -1, clapses = -1, cclosing = -1;
        cdeaths = columns.Add(ValuesColumn("Deaths", ExplanationFormat.Number, deaths, (c, k) => k == 0 ? null : $"{W(c, k - 1, cclosing)}*{W(c, k, cq)}", k => deaths[k], ""));
        clapses = columns.Add(ValuesColumn("Lapses", ExplanationFormat.Number, lapses, (c, k) => k == 0 ? null : $"({W(c, k - 1, cclosing)}-{W(c, k, cdeaths)})*{terms.Cell(c, "lapse")}", k => lapses[k], ""));
        // Closing policies are rebuilt from the deaths and lapses columns through at, as well as
        // kept in the closing array.
        cclosing = columns.Add(new WorkColumn { Header = "Policies at the end", Format = ExplanationFormat.Number,
                Formula = (c, k) => k == 0 ? $"{terms.Cell(c, "policies")}" : $"MAX(0,{W(c, k - 1, cclosing)}-{W(c, k, cdeaths)}-{W(c, k, clapses)})",
                Value = (k, at) => k == 0 ? Term("policies") : Math.Max(0d, at(cclosing, k - 1) - at(cdeaths, k) - at(clapses, k)), Application = k => closing[k] });
        var cexits = columns.Add(ValuesColumn(unitLinked ? "Policies paid their units" : "Policies paid their account", ExplanationFormat.Number, exits,
            (c, k) => k == 0 ? null : $"{W(c, k, cdeaths)}+{W(c, k, clapses)}*{terms.Cell(c, "surrender")}{(k == n ? $"+{W(c, k, cclosing)}" : "")}", null, ""));
        // The spot rate has no formula, so the discount-factor and forward formulas rest on the
        // values written in this column.
        var cspot = columns.Add(new WorkColumn { Header = "Risk-free rate", Format = ExplanationFormat.Percent, Plain = FutureYear, Application = k => spot[k] });
        var cdf = columns.Add(new WorkColumn { Header = "Risk-free discount factor", Format = ExplanationFormat.Number, Formula = (c, k) => $"(1+{W(c, k, cspot)})^(-{k})",
                Value = (k, at) => Math.Pow(1d + at(cspot, k), -k) });
        var cforward = columns.Add(ValuesColumn("Forward rate: the fund's expected return", ExplanationFormat.Percent, forward,
            (c, k) => k == 0 ? null : $"{W(c, k - 1, cdf)}/{W(c, k, cdf)}-1", k => k == 0 ? null : df[k - 1] / df[k] - 1d, ""));
        // Each index stays −1 unless its column is added. Formulas refer to an index only under
        // the same condition that adds it, for example creleased only when unitLinked.
        int caccount = -1, cbenefits = -1, cahead = -1, cforwardAccount = -1, cguaranteed = -1, creleased = -1, cbonus = -1;
        if (unitLinked)
        {
            caccount = columns.Add(new WorkColumn { Header = "Units per policy", Unit = l.Currency,
                    Formula = (c, k) => k == 0 ? $"{terms.Cell(c, fromHoldings ? "holdings" : "fund")}{(fromHoldings ? "/" + terms.Cell(c, "policies") : "")}"
                        : $"({W(c, k - 1, caccount)}{PremiumIn(c, k)})*(1+{W(c, k, cforward)})*(1-{terms.Cell(c, "charge")})",
                    Value = (k, _) => account[k], Application = k => account[k] });
            int cd1 = -1, coption = -1;
            if (optionD1) { cd1 = columns.Add(ValuesColumn("d₁ of the guarantee", ExplanationFormat.Number, d1,
                (c, k) => k == 0 ? null : $"(LN({W(c, k, caccount)}/{terms.Cell(c, "guarantee")})+0.5*{terms.Cell(c, "volatility")}^2*{k})/({terms.Cell(c, "volatility")}*{k}^0.5)", null, "")); }
            if (put) { coption = columns.Add(ValuesColumn("Guarantee above the units, per death", ExplanationFormat.Amount, option,
                (c, k) => k == 0 ? null : optionD1
                    ? $"MAX(0,{terms.Cell(c, "guarantee")}*NORM.S.DIST({terms.Cell(c, "volatility")}*{k}^0.5-{W(c, k, cd1)},TRUE)-{W(c, k, caccount)}*NORM.S.DIST(-{W(c, k, cd1)},TRUE))"
                    : $"MAX(0,{terms.Cell(c, "guarantee")}-{W(c, k, caccount)})", null, l.Currency)); }
            var cweight = columns.Add(ValuesColumn("Policies paid × (1 − charge)^year", ExplanationFormat.Number, weight,
                (c, k) => k == 0 ? null : $"{W(c, k, cexits)}*(1-{terms.Cell(c, "charge")})^{k}", null, ""));
            cahead = columns.Add(new WorkColumn { Header = "Units paid out per unit held at the end of the year", Format = ExplanationFormat.Number, Plain = k => k == n,
                Formula = (c, k) => k == n ? null : $"SUM({W(c, k + 1, cweight)}:{W(c, n, cweight)})/(1-{terms.Cell(c, "charge")})^{k}",
                Value = (k, _) => ahead[k] });
            cbenefits = columns.Add(ValuesColumn("Benefits paid", ExplanationFormat.Amount, table,
                (c, k) => k == 0 ? null : $"{W(c, k, cexits)}*{W(c, k, caccount)}{(put ? $"+{W(c, k, cdeaths)}*{W(c, k, coption)}" : "")}",
                k => table[k], l.Currency));
            creleased = columns.Add(ValuesColumn("Units paid out (carried at time 0)", ExplanationFormat.Amount, released,
                (c, k) => k == 0 ? null : $"{W(c, k, cexits)}*{W(c, k, caccount)}", null, l.Currency));
        }
        else
        {
            int cd1 = -1;
            // The volatility is not scaled by √k here, unlike the unit-linked d₁, because the
            // option is on a single year's return.
            if (optionD1) { cd1 = columns.Add(ValuesColumn("d₁ of the participation", ExplanationFormat.Number, d1,
                (c, k) => k == 0 ? null : $"(LN((1+{W(c, k, cforward)})/(1+{terms.Cell(c, "guaranteed")}/{terms.Cell(c, "participation")}))+0.5*{terms.Cell(c, "volatility")}^2)/{terms.Cell(c, "volatility")}", null, "")); }
            var ccredited = columns.Add(ValuesColumn("Expected credit: max(guarantee, participation × return)", ExplanationFormat.Percent, credited,
                (c, k) => k == 0 ? null : beta <= 1e-12 ? $"{terms.Cell(c, "guaranteed")}"
                    : optionD1 ? $"{terms.Cell(c, "guaranteed")}+{terms.Cell(c, "participation")}*MAX(0,(1+{W(c, k, cforward)})*NORM.S.DIST({W(c, k, cd1)},TRUE)-(1+{terms.Cell(c, "guaranteed")}/{terms.Cell(c, "participation")})*NORM.S.DIST({W(c, k, cd1)}-{terms.Cell(c, "volatility")},TRUE))"
                    : $"{terms.Cell(c, "guaranteed")}+{terms.Cell(c, "participation")}*MAX(0,{W(c, k, cforward)}-{terms.Cell(c, "guaranteed")}/{terms.Cell(c, "participation")})",
                k => credited[k], ""));
            caccount = columns.Add(new WorkColumn { Header = "Account per policy", Unit = l.Currency,
                    Formula = (c, k) => k == 0 ? $"{terms.Cell(c, "account")}" : $"({W(c, k - 1, caccount)}{PremiumIn(c, k)})*(1+{W(c, k, ccredited)})",
                    Value = (k, _) => account[k], Application = k => account[k] });
            cforwardAccount = columns.Add(new WorkColumn { Header = "Account at the forward rates (carried at time 0)", Unit = l.Currency,
                    Formula = (c, k) => k == 0 ? $"{terms.Cell(c, "account")}" : $"({W(c, k - 1, cforwardAccount)}{PremiumIn(c, k)})*(1+{W(c, k, cforward)})",
                    Value = (k, _) => atForward[k] });
            // Added only when an asset share exists, because only the bonus formula reads this
            // column. In this branch that condition matches share not being null.
            if (fund.AssetSharePerPolicy is not null) { cguaranteed = columns.Add(new WorkColumn { Header = "Account at the guaranteed rate", Unit = l.Currency,
                    Formula = (c, k) => k == 0 ? $"{terms.Cell(c, "account")}" : $"({W(c, k - 1, cguaranteed)}{PremiumIn(c, k)})*(1+{terms.Cell(c, "guaranteed")})",
                    Value = (k, _) => guaranteedAccount[k] }); }
            // Only premiums need this count here. Row 0 of the net outflow sums the policies paid
            // directly instead.
            if (premiums) { cahead = columns.Add(new WorkColumn { Header = "Policies paid after the year", Format = ExplanationFormat.Number, Plain = k => k == n,
                    Formula = (c, k) => k == n ? null : $"SUM({W(c, k + 1, cexits)}:{W(c, n, cexits)})",
                    Value = (k, _) => ahead[k] }); }
            cbenefits = columns.Add(ValuesColumn("Guarantee and participation", ExplanationFormat.Amount, table,
                (c, k) => k == 0 ? null : $"{W(c, k, cexits)}*({W(c, k, caccount)}-{W(c, k, cforwardAccount)})",
                k => exits[k] * (account[k] - atForward[k]), l.Currency));
            if (fund.AssetSharePerPolicy is not null) { cbonus = columns.Add(new WorkColumn { Header = "Terminal bonus from the asset share", Unit = l.Currency, Plain = k => k > 0,
                Formula = (c, k) => k > 0 ? null : $"MAX({terms.Cell(c, "participation")}*({(fromHoldings ? terms.Cell(c, "holdings") + "/" + terms.Cell(c, "policies") : terms.Cell(c, "fund"))}-{W(c, 0, caccount)})*SUM({W(c, 1, cexits)}:{W(c, n, cexits)}),-SUMPRODUCT({W(c, 1, cexits)}:{W(c, n, cexits)},{W(c, 1, caccount)}:{W(c, n, caccount)}-{W(c, 1, cguaranteed)}:{W(c, n, cguaranteed)},{W(c, 1, cdf)}:{W(c, n, cdf)}))",
                Value = (k, _) => bonus[k], Application = k => bonus[k] }); }
        }
        int cexpenses = -1, cpremium = -1, cbought = -1;
        if (expenses)
        {
            cexpenses = columns.Add(ValuesColumn("Expenses", ExplanationFormat.Amount, expenseOut,
                (c, k) => k == 0 ? null : $"({W(c, k - 1, cclosing)}+{W(c, k, cclosing)})/2*{terms.Cell(c, "expense")}*(1+{terms.Cell(c, "expenseinflation")})^{k - 1}",
                k => expenseOut[k], l.Currency));
        }
        if (premiums)
        {
            cpremium = columns.Add(new WorkColumn { Header = "Premiums for the next year", Unit = l.Currency,
                    Formula = (c, k) => $"IF(AND({k}<{terms.Cell(c, "boundary")},{k}<{n}),{terms.Cell(c, "premium")}*{W(c, k, cclosing)},0)",
                    Value = (k, _) => premium[k], Application = k => premium[k] });
            cbought = columns.Add(new WorkColumn { Header = unitLinked ? "Units the premiums buy that are paid out" : "Account the premiums buy that is paid out", Unit = l.Currency,
                    Formula = (c, k) => $"IF(AND({k}<{terms.Cell(c, "boundary")},{k}<{n}),{terms.Cell(c, "premium")}*{W(c, k, cahead)},0)",
                    Value = (k, _) => bought[k] });
        }
        int cpayments = columns.Add(new WorkColumn { Header = "Net outflow", Unit = l.Currency, Formula = (c, k) => k == 0
                ? $"{W(c, 0, caccount)}*{(unitLinked ? W(c, 0, cahead) : $"SUM({W(c, 1, cexits)}:{W(c, n, cexits)})")}{(cbonus >= 0 ? "+" + W(c, 0, cbonus) : "")}{(premiums ? "-" + W(c, 0, cpremium) + "+" + W(c, 0, cbought) : "")}"
                : $"{W(c, k, cbenefits)}{(expenses ? "+" + W(c, k, cexpenses) : "")}{(premiums ? "-" + W(c, k, cpremium) + "+" + W(c, k, cbought) : "")}{(unitLinked ? "-" + W(c, k, creleased) : "")}",
                Value = (k, _) => payment[k],
                Application = k => points[k].GrossOutflow });
        // The 1.06 factor, the age cut-off at 120 and the forward-rate rule are stated so the
        // reader can check them against the mortality and forward formulas.
        string caption = "One row a year; the first row is the valuation date. Deaths = policies × the mortality rate "
            + "(the annual rate" + (t.AnnualMortalityImprovement != 0d || t.LongevityImprovement != 0d
                ? " × (1 − improvement)^years elapsed" : "") + " × 1.06^(age − 60) above age 60, "
            + "at most 1, and 1 in the year the cohort reaches age 120); lapses = (policies − deaths) × lapse rate. "
            + (unitLinked ? "The units are" : "The account is") + " paid on death, as the surrender value share on lapse and in full at the end of the term. The forward rate of a year is the risk-free discount factor before it ÷ the one after it − 1 (risk-free rates: Interest curves tab, without the volatility adjustment). ";
        // The wording follows the same switches as the columns (premiums, expenses, the put, d₁
        // and the bonus), so it only describes rows that are laid out.
        string narrative = unitLinked
            ? caption + "The units grow each year at the forward rate less the charge" + (premiums ? ", after the premium paid at its start" : "")
              + ": they follow the fund, so change the fund input and every row follows. "
              + (put ? "The death benefit is at least the guaranteed amount: the excess over the units is the value"
                     + " of a put on them" + (optionD1 ? " (lognormal units, volatility × √year)" : "") + ". " : "")
              + "Time 0 carries the units at their value today less the charges they will pay: units per policy × Σ policies paid × (1 − charge)^year"
              + (premiums ? ", less the first premium and plus the units it buys" : "") + ". Each later year: benefits paid"
              + (expenses ? " + expenses" : "")
              + (premiums ? " − the next premium + the units it buys that are paid out" : "") + " − the units paid out, which time 0 already carries."
            : caption + "The account is credited each year with the expected max(guaranteed rate, participation × the fund's return)"
              + (optionD1 ? ", the return lognormal around the forward rate with the fund volatility" : "")
              + (premiums ? ", after the premium paid at its start" : "") + ". "
              + "Time 0 carries the account grown at the forward rates, which is worth the account today: account per policy × the policies paid"
              + (fund.AssetSharePerPolicy is not null ? ", plus the terminal bonus: participation × (asset share − account)"
                 + " × the policies paid, a shortfall cutting no more than the future participation (Σ policies paid × (account − account at the guaranteed rate) × discount factor)" : "")
              + (premiums ? ", less the first premium and plus the account it buys" : "") + ". Each later year: the guarantee and participation (policies paid × (account − account at the forward rates))"
              + (expenses ? " + expenses" : "")
              + (premiums ? " − the next premium + the account it buys that is paid out" : "") + ".";
        // Hands over each row's projection time and gross outflow along with the workings, the
        // liability's valuation rows and the labels for the result.
        return FinishLiability(l, terms, columns, rows, yearCol, cpayments, k => points[k].TimeYears, k => points[k].GrossOutflow, payments,
            unitLinked ? "Cash flows from the liability terms — the units follow the fund"
                       : "Cash flows from the liability terms — the account follows the fund's return",
            narrative,
            $"the net outflows of the cash-flow workings above (liability terms and the fund)");
    }
}
