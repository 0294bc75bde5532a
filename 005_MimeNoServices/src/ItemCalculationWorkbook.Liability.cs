#pragma warning disable IDE0018
using ClosedXML.Excel;
using MimeNo.Core;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    // A cash flow carried along with the terms it was projected from: the run-off, the life products and the non-life provisions.
    private static CashflowWorkings? FinishLiability(LiabilityInput l, WorkTermList terms, WorkColumns columns, int rows, int time, int payment, Func<int, double> applicationTime, Func<int, double> applicationPayment, IReadOnlyList<LiabilityValuationRow>? payments, string title, string note, string basis)
    {
        // Without a row mapping there is nothing to tie the workings to, so nothing is returned.
        var a = LiabilityRows(l.Id, payments, rows, applicationTime, applicationPayment);
        if (a == null) return null;
        // A row index below zero means a valuation payment has no row in these workings, such as a
        // time-0 row. Such a row can only be explained by a supplied TVOG term, so without one the
        // mismatch is traced and no workings are built.
        if (a.Any(r => r < 0) && !terms.Has("tvog")) { WorkingsTrace?.Invoke($"{l.Id}: time-0 row without a supplied TVOG"); return null; }
        // No workings are returned if the payment table cannot be built.
        var table = WorkingsTable("val.cf.total", title, note, columns.Items, rows, payment, applicationPayment, time, applicationTime);
        if (table == null) return null;
        // The terms table comes first so that named terms such as `annual` or `mortality` exist
        // for the payment formulas in the second table.
        return new CashflowWorkings { TimeColumn = time, PaymentColumn = payment, RowOf = a, Basis = basis, Terms = terms, Tables = { terms.Table("val.cf.total", "Liability terms", "Inputs: the terms the payments below are projected from (Liabilities tab). Change one and every payment, best estimate and charge that depends on it follows."), table } };
    }

    // Run-off: one payment each 1 ÷ payments a year up to the projection term, an amount escalated and run off according to the terms, with the feature columns the terms declare.
    private static CashflowWorkings? RunoffWorkings(LiabilityInput l, IReadOnlyList<LiabilityValuationRow>? payments)
    {
        var details = CashflowGenerator.LiabilityCashflowDetails(l, 1.0);
        var rows = details.Count;
        // Frequencies of zero or below count as one payment a year. This keeps 1 ÷ frequency and
        // the period lengths finite.
        var f = Math.Max(1, l.PaymentFrequency);
        var terms = new WorkTermList()
            .Amount("annual", "Annual cash flow at the start", l.InitialAnnualCashflow)
            .Number("frequency", "Payments a year", f)
            .Number("term", "Projection term (years)", l.ProjectionTermYears)
            .Rate("escalation", "Annual escalation", l.AnnualEscalation)
            .Rate("runoff", "Annual run-off", l.AnnualRunoff);
        if (l.AdditionalCashflowRamp != 0) terms.Rate("ramp", "Additional ramp a year after the first", l.AdditionalCashflowRamp);
        AddTvog(terms, l);

        var columns = new WorkColumns();
        double Term(string key) => terms.Value(key);
        var number = columns.Add(new() { Header = "Payment", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        // Payment time is the payment number over the frequency: payment 3 at 4 a year is 0.75.
        var time = columns.Add(new() { Header = "Time (years)", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, number) is { } n && terms.Cell(c, "frequency") is { } fr ? n + "/" + fr : null, Value = (r, a) => a(r, number) / f, Application = r => details[r].TimeYears });
        // The first payment carries no escalation or run-off: years count from the start of each
        // payment's period and never go below zero.
        var years = columns.Add(new() { Header = "Years after the first payment", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, time) is { } t && terms.Cell(c, "frequency") is { } fr ? $"MAX(0,{t}-1/{fr})" : null, Value = (r, a) => Math.Max(0, a(r, time) - 1.0 / f) });
        var escalation = columns.Add(new() { Header = "Escalation factor", Format = ExplanationFormat.Factor, Formula = (c, r) => terms.Cell(c, "escalation") is { } e && W(c, r, years) is { } y ? $"(1+{e})^{y}" : null, Value = (r, a) => Math.Pow(1 + Term("escalation"), a(r, years)), Application = r => details[r].EscalationFactor });
        // A run-off above 100% gives a zero factor after the first payment.
        var runoff = columns.Add(new() { Header = "Run-off factor", Format = ExplanationFormat.Factor, Formula = (c, r) => terms.Cell(c, "runoff") is { } ro && W(c, r, years) is { } y ? $"MAX(0,1-{ro})^{y}" : null, Value = (r, a) => Math.Pow(Math.Max(0, 1 - Term("runoff")), a(r, years)), Application = r => details[r].RunoffFactor });
        // −1 marks the absent ramp column. The payment formula and value test ramp ≥ 0 before
        // referring to it, so both must keep that check.
        var ramp = -1; if (l.AdditionalCashflowRamp != 0) ramp = columns.Add(new WorkColumn { Header = "Ramp factor", Format = ExplanationFormat.Factor, Formula = (c, r) => terms.Cell(c, "ramp") is { } rp && W(c, r, time) is { } t ? $"1+{rp}*MAX(0,{t}-1)" : null, Value = (r, a) => 1 + Term("ramp") * Math.Max(0, a(r, time) - 1), Application = r => details[r].RampFactor });
        var payment = columns.Add(new()
        {
            Header = "Payment",
            Unit = l.Currency,
            Formula = (c, r) =>
            {
                if (terms.Cell(c, "annual") is not { } annual || terms.Cell(c, "frequency") is not { } fr
                    || W(c, r, escalation) is not { } e || W(c, r, runoff) is not { } ro) return null;
                if (ramp < 0) return $"{annual}/{fr}*{e}*{ro}";
                return W(c, r, ramp) is { } rp ? $"{annual}/{fr}*{e}*{ro}*{rp}" : null;
            },
            Value = (r, a) => Term("annual") / f * a(r, escalation) * a(r, runoff) * (ramp < 0 ? 1.0 : a(r, ramp)),
            Application = r => details[r].UnscaledCashflow,
        });

        return FinishLiability(l, terms, columns, rows, time, payment, r => details[r].TimeYears, r => details[r].UnscaledCashflow, payments, "Cash flows from the liability terms — run-off",
            $"One payment each 1 ÷ payments a year up to the projection term. Payment = annual cash flow ÷ payments a year × escalation factor × run-off factor" + (ramp >= 0 ? " × ramp factor" : "") + $"; escalation factor = (1 + escalation)^years after the first payment; run-off factor = (1 − run-off)^years after the first payment" + (ramp >= 0 ? "; ramp factor = 1 + ramp × (time − 1) after the first year" : "") + ".",
            "the payments of the cash-flow workings above (liability terms)");
    }

    // Years from one date to another: the whole anniversaries passed plus the elapsed share of the following anniversary year — 31 December 2025 to 31 December 2030 is five years. Not days remaining over 365.
    private static double AnniversaryYears(DateTime start, DateTime end)
    {
        var date = start.Date; var whole = end.Year - date.Year; var anniversary = date.AddYears(whole);
        // The year difference can overshoot when the anniversary in the end year falls after the
        // end date, so one year is stepped back. For 30 June 2024 to 31 March 2025: whole = 1, the
        // anniversary 30 June 2025 is after the end, so whole = 0, giving 274 ÷ 365 ≈ 0.751 years.
        if (anniversary > end.Date) { anniversary = date.AddYears(--whole); }
        // The fraction is measured against the length of that particular anniversary year (365 or
        // 366 days), not a fixed 365.
        return whole + ((end.Date - anniversary).TotalDays / (date.AddYears(whole + 1) - anniversary).TotalDays);
    }

    // A closed cohort of policies run off under mortality and lapses, rebuilt cell by cell from the terms: the policies in force, deaths and lapses each period, the benefits escalating, expenses, surrender values and the option and guarantee cost where priced, and premiums up to the contract boundary. The net outflow is paid at the end of the period.
    private CashflowWorkings? LifeWorkings(LiabilityInput l, List<IcsLiabilityProjectionPoint> points, IReadOnlyList<LiabilityValuationRow>? payments)
    {
        var p = l.InsuranceTerms;
        var structure = p.ProductArchetype.Trim();
        var annuity = structure.Equals("Immediate annuity", StringComparison.OrdinalIgnoreCase) || structure.Equals("Deferred annuity", StringComparison.OrdinalIgnoreCase);
        var deferred = structure.Equals("Deferred annuity", StringComparison.OrdinalIgnoreCase);
        var protection = structure.Equals("Term protection", StringComparison.OrdinalIgnoreCase);
        // Frequencies of zero or below count as one payment a year.
        var f = Math.Max(1, l.PaymentFrequency);
        var n = points.Count;
        // With no projected periods there is nothing to rebuild, so no workings are built.
        if (n == 0) { return null; }

        // With no contract boundary this is NaN, and `premiums` below uses IsFinite to leave
        // premiums out in that case.
        var boundary = p.ContractBoundaryDate is { } b ? AnniversaryYears(Run.ValuationDate, b) : double.NaN;
        // For term protection, the horizon is cut at the contract boundary when that comes
        // earlier.
        var horizon = protection ? Math.Min(p.ProjectionYears, boundary) : p.ProjectionYears;
        // Premiums only where charged and bounded by a contract boundary; expenses, surrender values and the option and guarantee cost only where priced.
        var premiums = p.PremiumPerPolicy != 0 && double.IsFinite(boundary);
        var hasExpense = p.ExpensePerPolicy != 0;
        var hasSurrender = p.SurrenderValuePercent != 0;
        var hasOption = p.OptionGuaranteeCostRate != 0;
        var terms = new WorkTermList()
            .Add("product", "Product", structure, "@")
            .Number("frequency", "Payments a year", f)
            .Number("horizon", protection ? "Projection horizon (years; the earlier of the projection years and the contract boundary)" : "Projection horizon (years)", horizon)
            .Number("policies", "Policies in force", p.PolicyCount)
            .Number("age", "Average age", p.InitialAverageAge)
            .Rate("mortality", "Annual mortality rate", p.MortalityRate);
        // Improvements only where the product has them.
        if (p.AnnualMortalityImprovement != 0) terms.Rate("improvement", "Annual mortality improvement", p.AnnualMortalityImprovement);
        // Longevity improvement is shown as a term only. The mortality formula above uses only the
        // annual improvement.
        if (p.LongevityImprovement != 0) terms.Rate("longevity", "Longevity improvement", p.LongevityImprovement);
        terms.Rate("lapse", "Annual lapse rate", p.LapseRate);
        terms.Amount("benefit", annuity ? "Annual annuity per policy" : "Benefit per policy", p.GuaranteedBenefitPerPolicy);
        terms.Rate("escalation", "Annual escalation of the benefit", l.AnnualEscalation);
        if (deferred) terms.Number("deferral", "Deferral period (years)", p.DeferralYears);
        if (premiums) terms.Number("boundary", "Contract boundary (years after the valuation date)", boundary);
        if (premiums) terms.Amount("premium", "Annual premium per policy", p.PremiumPerPolicy);
        if (hasExpense) terms.Amount("expense", "Annual expense per policy", p.ExpensePerPolicy).Rate("expenseinflation", "Expense inflation", p.ExpenseInflationRate);
        if (hasSurrender) terms.Rate("surrender", "Surrender value (share of the benefit)", p.SurrenderValuePercent);
        // Option and guarantee cost is a yearly rate on the benefit, scaled by average policies
        // and period length.
        if (hasOption) terms.Rate("option", "Option and guarantee cost a year (share of the benefit)", p.OptionGuaranteeCostRate);
        AddTvog(terms, l);

        var columns = new WorkColumns();
        double Term(string key) => terms.Value(key);
        string? TermCell(LiveCells x, string key) => terms.Cell(x, key);
        var number = columns.Add(new() { Header = "Period", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        // Period k starts at (k − 1) ÷ payments a year; its end is capped at the horizon, so the
        // last period may be shorter.
        var start = columns.Add(new() { Header = "Start (years)", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, number) is { } k && TermCell(c, "frequency") is { } fr ? $"({k}-1)/{fr}" : null, Value = (r, a) => (a(r, number) - 1.0) / f });
        var end = columns.Add(new() { Header = "End (years)", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, number) is { } k && TermCell(c, "frequency") is { } fr && TermCell(c, "horizon") is { } h ? $"MIN({h},{k}/{fr})" : null, Value = (r, a) => Math.Min(Term("horizon"), a(r, number) / f), Application = r => points[r].TimeYears });
        var closing = -1;
        // `closing` stays at −1 until it is assigned below; the first row never uses it because
        // row 0 starts from the policies term.
        var opening = columns.Add(new() { Header = "Policies at the start", Format = ExplanationFormat.Factor, Formula = (c, r) => r == 0 ? TermCell(c, "policies") : W(c, r - 1, closing), Value = (r, a) => r == 0 ? Term("policies") : a(r - 1, closing), Application = r => points[r].OpeningPolicies });
        // The age loading is 1.06 per year of age above 60, over whole years elapsed (the small
        // nudge keeps a start such as 0.9999999999 from flooring to 0), and the rate is capped at
        // 1. For example, a rate of 0.01 at age 62 after one year gives 0.01 × 1.06^3 ≈ 0.0119.
        var q = columns.Add(new()
        {
            Header = "Mortality rate (a year)", Format = ExplanationFormat.Rate,
            Formula = (c, r) =>
            {
                if (TermCell(c, "mortality") is not { } mortality || TermCell(c, "age") is not { } age || W(c, r, start) is not { } s) return null;
                var elapsed = "INT(" + s + "+0.0000000001)";
                var reduction = (terms.Has("improvement") ? "-" + TermCell(c, "improvement") : "") + (terms.Has("longevity") ? "-" + TermCell(c, "longevity") : "");
                return reduction.Length != 0
                    ? $"MIN(1,{mortality}*(1{reduction})^{elapsed}*1.06^MAX(0,{age}+{elapsed}-60))"
                    : $"MIN(1,{mortality}*1.06^MAX(0,{age}+{elapsed}-60))";
            },
            Value = (r, a) =>
            {
                var elapsed = Math.Floor(a(r, start) + LiveTolerance);
                var factor = 1.0 - (terms.Has("improvement") ? Term("improvement") : 0) - (terms.Has("longevity") ? Term("longevity") : 0);
                return Math.Min(1.0, Term("mortality") * Math.Pow(factor, elapsed) * Math.Pow(1.06, Math.Max(0, Term("age") + elapsed - 60)));
            },
        });
        // Deaths come first on the policies at the start, converting the annual rate to the period
        // length. Lapses then apply only to those still alive, so one policy is never counted twice.
        var deaths = columns.Add(new() { Header = "Deaths", Format = ExplanationFormat.Factor, Formula = (c, r) => W(c, r, opening) is { } o && W(c, r, q) is { } qq && W(c, r, start) is { } s && W(c, r, end) is { } e ? $"{o}*(1-(1-{qq})^({e}-{s}))" : null, Value = (r, a) => a(r, opening) * (1 - Math.Pow(1 - a(r, q), a(r, end) - a(r, start))), Application = r => points[r].Deaths });
        var lapses = columns.Add(new() { Header = "Lapses", Format = ExplanationFormat.Factor, Formula = (c, r) => W(c, r, opening) is { } o && W(c, r, deaths) is { } d && TermCell(c, "lapse") is { } lp && W(c, r, start) is { } s && W(c, r, end) is { } e ? $"({o}-{d})*(1-(1-{lp})^({e}-{s}))" : null, Value = (r, a) => (a(r, opening) - a(r, deaths)) * (1 - Math.Pow(1 - Term("lapse"), a(r, end) - a(r, start))), Application = r => points[r].Lapses });
        // Policies at the end are the opening count less deaths and lapses, never below zero, and
        // they become the next row's opening count.
        closing = columns.Add(new() { Header = "Policies at the end", Format = ExplanationFormat.Factor, Formula = (c, r) => W(c, r, opening) is { } o && W(c, r, deaths) is { } d && W(c, r, lapses) is { } lp ? $"MAX(0,{o}-{d}-{lp})" : null, Value = (r, a) => Math.Max(0, a(r, opening) - a(r, deaths) - a(r, lapses)), Application = r => points[r].ClosingPolicies });
        var exposure = -1;
        // Average policies are needed only by the premium, expense and option columns, so the
        // column exists only if one of them does. Those columns reference `exposure` and are added
        // only under the same flags.
        if (premiums || hasExpense || hasOption) exposure = columns.Add(new() { Header = "Average policies in force", Format = ExplanationFormat.Factor, Formula = (c, r) => W(c, r, opening) is { } o && W(c, r, closing) is { } cl ? $"({o}+{cl})/2" : null, Value = (r, a) => (a(r, opening) + a(r, closing)) * 0.5 });
        // The benefit escalates from the start of the period.
        var benefit = columns.Add(new() { Header = annuity ? "Annuity per policy (a year)" : "Benefit per policy", Unit = l.Currency, Formula = (c, r) => TermCell(c, "benefit") is { } bb && TermCell(c, "escalation") is { } e && W(c, r, start) is { } s ? $"{bb}*(1+{e})^{s}" : null, Value = (r, a) => Term("benefit") * Math.Pow(1 + Term("escalation"), a(r, start)) });
        var parts = new List<int>();
        // Annuities are paid to the policies in force at the end of the period, a deferred one
        // only for the part of the period after the deferral.
        if (annuity) parts.Add(columns.Add(new()
        {
            Header = "Annuity payments", Unit = l.Currency,
            Formula = (c, r) =>
            {
                if (W(c, r, closing) is not { } cl || W(c, r, benefit) is not { } bb || W(c, r, start) is not { } s || W(c, r, end) is not { } e) return null;
                if (!deferred) return $"{cl}*{bb}*MAX(0,{e}-{s})";
                return TermCell(c, "deferral") is { } d ? $"{cl}*{bb}*MAX(0,{e}-MAX({s},{d}))" : null;
            },
            Value = (r, a) => a(r, closing) * a(r, benefit) * Math.Max(0, a(r, end) - Math.Max(a(r, start), deferred ? Term("deferral") : 0)),
            Application = r => points[r].SurvivalBenefits,
        }));
        else parts.Add(columns.Add(new() { Header = "Death benefits", Unit = l.Currency, Formula = (c, r) => W(c, r, deaths) is { } d && W(c, r, benefit) is { } bb ? $"{d}*{bb}" : null, Value = (r, a) => a(r, deaths) * a(r, benefit), Application = r => points[r].DeathBenefits }));
        if (hasExpense) parts.Add(columns.Add(new() { Header = "Expenses", Unit = l.Currency, Formula = (c, r) => W(c, r, exposure) is { } x && TermCell(c, "expense") is { } ex && TermCell(c, "expenseinflation") is { } i && W(c, r, start) is { } s && W(c, r, end) is { } e ? $"{x}*{ex}*(1+{i})^{s}*({e}-{s})" : null, Value = (r, a) => a(r, exposure) * Term("expense") * Math.Pow(1 + Term("expenseinflation"), a(r, start)) * (a(r, end) - a(r, start)), Application = r => points[r].Expenses }));
        if (hasSurrender) parts.Add(columns.Add(new() { Header = "Surrender values", Unit = l.Currency, Formula = (c, r) => W(c, r, lapses) is { } lp && W(c, r, benefit) is { } bb && TermCell(c, "surrender") is { } sv ? $"{lp}*{bb}*{sv}" : null, Value = (r, a) => a(r, lapses) * a(r, benefit) * Term("surrender"), Application = r => points[r].Surrenders }));
        // The option and guarantee cost runs a year at its rate on the average policies and the benefit.
        if (hasOption) parts.Add(columns.Add(new() { Header = "Option and guarantee cost", Unit = l.Currency, Formula = (c, r) => TermCell(c, "option") is { } op && W(c, r, exposure) is { } x && W(c, r, benefit) is { } bb && W(c, r, start) is { } s && W(c, r, end) is { } e ? $"{op}*{x}*{bb}*({e}-{s})" : null, Value = (r, a) => Term("option") * a(r, exposure) * a(r, benefit) * (a(r, end) - a(r, start)), Application = r => points[r].OptionProxy }));
        // Premiums on the average policies in force for the part of the period before the contract
        // boundary, and for a deferred annuity before the end of the deferral period; a period
        // wholly beyond that point pays nothing rather than a negative premium.
        var premium = -1;
        if (premiums) premium = columns.Add(new()
        {
            Header = "Premiums", Unit = l.Currency,
            Formula = (c, r) =>
            {
                if (W(c, r, exposure) is not { } x || TermCell(c, "premium") is not { } pr || TermCell(c, "boundary") is not { } bd || W(c, r, start) is not { } s || W(c, r, end) is not { } e) return null;
                var d = deferred ? TermCell(c, "deferral") : null;
                if (deferred && d == null) return null;
                var until = deferred ? $"MIN({e},{bd},{d})" : $"MIN({e},{bd})";
                return $"{x}*{pr}*MAX(0,{until}-{s})";
            },
            Value = (r, a) => a(r, exposure) * Term("premium") * Math.Max(0, Math.Min(Math.Min(a(r, end), Term("boundary")), deferred ? Term("deferral") : double.PositiveInfinity) - a(r, start)),
            Application = r => points[r].Premiums,
        });
        // `parts` always holds at least the annuity or death benefit column, so the joined formula
        // is never empty. Premiums are subtracted only where the premium column exists.
        var net = columns.Add(new()
        {
            Header = "Net outflow", Unit = l.Currency,
            Formula = (c, r) =>
            {
                var values = parts.Select(part => W(c, r, part)).ToList();
                if (values.Any(v => v == null)) return null;
                var sum = string.Join("+", values);
                if (premium < 0) return sum;
                return W(c, r, premium) is { } pr ? $"{sum}-{pr}" : null;
            },
            Value = (r, a) => parts.Sum(part => a(r, part)) - (premium >= 0 ? a(r, premium) : 0),
            Application = r => points[r].GrossOutflow,
        });
        var calc = "A closed cohort: each period, deaths = policies × (1 − (1 − mortality rate)^years in the period), the mortality rate being the annual rate" + (terms.Has("improvement") || terms.Has("longevity") ? " × (1 − improvement)^whole years elapsed" : "") + " × 1.06^(age − 60) above age 60, at most 1; lapses = (policies − deaths) × (1 − (1 − lapse rate)^years in the period); the policies left start the next period. " + (annuity ? (deferred ? "Annuity payments = policies at the end × annuity × the years of the period after the deferral period" : "Annuity payments = policies at the end × annuity × years in the period") : "Death benefits = deaths × benefit") + ", the benefit escalating from the start" + (hasExpense ? "; expenses = average policies × expense × (1 + expense inflation)^start × years in the period" : "") + (hasSurrender ? "; surrender values = lapses × benefit × surrender value" : "") + (hasOption ? "; option and guarantee cost = cost × average policies × benefit × years in the period" : "") + (premiums ? "; premiums = average policies × premium × the years of the period before the contract boundary" + (deferred ? " and the end of the deferral period" : "") : "") + ". Net outflow = benefits + expenses" + (hasSurrender ? " + surrenders" : "") + (hasOption ? " + option cost" : "") + (premiums ? " − premiums" : "") + ", paid at the end of the period.";
        return FinishLiability(l, terms, columns, n, end, net, r => points[r].TimeYears, r => points[r].GrossOutflow, payments, "Cash flows from the liability terms — the policies in force, decrements and benefits", calc, "the net outflows of the cash-flow workings above (liability terms)");
    }

    // Non-life: no lives to decrement, a budget of claims for the projection, paid over it on a geometric run-off pattern.
    private CashflowWorkings? NonLifeWorkings(LiabilityInput l, List<IcsLiabilityProjectionPoint> points, IReadOnlyList<LiabilityValuationRow>? payments)
    {
        var p = l.InsuranceTerms;
        var premiumProvision = p.ProductArchetype.Trim().Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase);
        var budgetAmount = premiumProvision ? p.NonLifePremiumProvision : p.NonLifeClaimsProvision;
        // Frequencies of zero or below count as one payment a year.
        var f = Math.Max(1, l.PaymentFrequency);
        var rows = points.Count;
        // No workings are built without periods or for a budget of zero or below. The expense
        // column divides by the budget, so it must stay positive.
        if (rows == 0 || budgetAmount <= 0) return null;
        var boundary = p.ContractBoundaryDate is { } b ? AnniversaryYears(Run.ValuationDate, b) : double.NaN;
        var premiums = premiumProvision && p.PremiumPerPolicy != 0;
        var hasExpense = p.ExpensePerPolicy != 0;
        var terms = new WorkTermList()
            .Add("product", "Product", p.ProductArchetype.Trim(), "@")
            .Number("frequency", "Payments a year", f)
            .Number("years", "Settlement horizon (years)", p.ProjectionYears)
            .Amount("budget", premiumProvision ? "Expected claims of the premium provision (undiscounted)" : "Expected claims outstanding (undiscounted)", budgetAmount)
            .Rate("pattern", "Claims run-off rate a year", p.ClaimsRunoffRate)
            .Rate("escalation", "Claims inflation", l.AnnualEscalation);
        if (hasExpense) terms.Number("policies", "Policies", p.PolicyCount).Amount("expense", "Annual expense per policy", p.ExpensePerPolicy).Rate("expenseinflation", "Expense inflation", p.ExpenseInflationRate);
        // The policies term is needed by both expenses and premiums but added only once, so a
        // premium with expenses does not define it twice.
        if (premiums) { if (!hasExpense) terms.Number("policies", "Policies", p.PolicyCount); terms.Amount("premium", "Annual premium per policy", p.PremiumPerPolicy).Number("boundary", "Contract boundary (years after the valuation date)", boundary); }
        AddTvog(terms, l);
        var dt = 1.0 / f; // year fraction of a payment period
        // This is the number of periods in the geometric series, for example 5 years × 4 payments
        // = 20.
        var periods = p.ProjectionYears * f;
        // rho = (1 - run-off rate)^(1 ÷ payments a year): the share of the outstanding budget still unpaid a period after a payment. Claims paid in a period = budget × (1 - rho) × rho^(period - 1) ÷ (1 - rho^periods) — a geometric series, the whole budget spent by the horizon.
        var rho = Math.Pow(1.0 - p.ClaimsRunoffRate, dt);
        var columns = new WorkColumns();
        double Term(string key) => terms.Value(key);
        string? TermCell(LiveCells x, string key) => terms.Cell(x, key);
        var number = columns.Add(new() { Header = "Period", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        // Period k starts at (k − 1) ÷ payments a year and ends at k ÷ payments a year.
        var start = columns.Add(new() { Header = "Start (years)", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, number) is { } k && TermCell(c, "frequency") is { } fr ? $"({k}-1)/{fr}" : null, Value = (r, a) => (a(r, number) - 1) * dt });
        var end = columns.Add(new() { Header = "End (years)", Format = ExplanationFormat.Number, Formula = (c, r) => W(c, r, number) is { } k && TermCell(c, "frequency") is { } fr ? $"{k}/{fr}" : null, Value = (r, a) => a(r, number) * dt, Application = r => points[r].TimeYears });
        var closing = -1;
        // This reads the closing column before that column is added. It works because the lambda
        // captures the variable `closing`, which is only read when the cells are written.
        var opening = columns.Add(new() { Header = "Claims budget at the start", Unit = l.Currency, Formula = (c, r) => r == 0 ? TermCell(c, "budget") : W(c, r - 1, closing), Value = (r, a) => r == 0 ? Term("budget") : a(r - 1, closing), Application = r => points[r].OpeningClaimsBudget });
        // The last row pays whatever is still open, so the budget always closes at zero even where
        // the rows do not number exactly the periods of the series. With a run-off rate of 0.5,
        // one payment a year and two periods, rho = 0.5: the first period pays budget × 0.5 ÷ 0.75
        // = 2/3 of the budget and the last pays the remaining 1/3.
        var paid = columns.Add(new()
        {
            Header = "Claims paid (current money)", Unit = l.Currency,
            Formula = (c, r) =>
            {
                if (r == rows - 1) return W(c, r, opening);
                if (TermCell(c, "budget") is not { } bb || TermCell(c, "pattern") is not { } pt || TermCell(c, "frequency") is not { } fr
                    || TermCell(c, "years") is not { } y || W(c, r, number) is not { } k) return null;
                var k0 = $"((1-{pt})^(1/{fr}))";
                return $"{bb}*(1-{k0})*{k0}^({k}-1)/(1-{k0}^({y}*{fr}))";
            },
            Value = (r, a) => r == rows - 1 ? a(r, opening) : Term("budget") * (1 - rho) * Math.Pow(rho, a(r, number) - 1) / (1 - Math.Pow(rho, periods)),
        });
        // A closing budget is floored at zero, so a payment larger than the opening balance never
        // carries a negative balance forward.
        closing = columns.Add(new() { Header = "Claims budget at the end", Unit = l.Currency, Formula = (c, r) => W(c, r, opening) is { } o && W(c, r, paid) is { } pd ? $"MAX(0,{o}-{pd})" : null, Value = (r, a) => Math.Max(0, a(r, opening) - a(r, paid)), Application = r => points[r].ClosingClaimsBudget });
        // Claims are inflated from the start of their period, not its end.
        var claims = columns.Add(new() { Header = "Claims paid (inflated)", Unit = l.Currency, Formula = (c, r) => W(c, r, paid) is { } pd && TermCell(c, "escalation") is { } e && W(c, r, start) is { } s ? $"{pd}*(1+{e})^{s}" : null, Value = (r, a) => a(r, paid) * Math.Pow(1 + Term("escalation"), a(r, start)), Application = r => points[r].Claims });
        // Expenses follow the share of the budget still unpaid at the start of the period, so they
        // fall as claims are settled. For example, with half the budget open, 100 policies and an
        // expense of 20 at quarterly payments: 100 × 20 × 0.5 ÷ 4 = 250 before inflation.
        var expense = -1; if (hasExpense) expense = columns.Add(new()
        {
            Header = "Expenses", Unit = l.Currency,
            Formula = (c, r) => TermCell(c, "policies") is { } pl && TermCell(c, "expense") is { } ex && W(c, r, opening) is { } o && TermCell(c, "budget") is { } bb
                && TermCell(c, "expenseinflation") is { } i && W(c, r, start) is { } s && TermCell(c, "frequency") is { } fr
                ? $"{pl}*{ex}*{o}/{bb}*(1+{i})^{s}/{fr}" : null,
            Value = (r, a) => Term("policies") * Term("expense") * a(r, opening) / Term("budget") * Math.Pow(1 + Term("expenseinflation"), a(r, start)) * dt,
            Application = r => points[r].Expenses,
        });
        var premium = -1; if (premiums) premium = columns.Add(new() { Header = "Premiums", Unit = l.Currency, Formula = (c, r) => TermCell(c, "policies") is { } pl && TermCell(c, "premium") is { } pr && TermCell(c, "boundary") is { } bd && W(c, r, start) is { } s && W(c, r, end) is { } e ? $"{pl}*{pr}*MAX(0,MIN({e},{bd})-{s})" : null, Value = (r, a) => Term("policies") * Term("premium") * Math.Max(0, Math.Min(a(r, end), Term("boundary")) - a(r, start)), Application = r => points[r].Premiums });
        var net = columns.Add(new()
        {
            Header = "Net outflow", Unit = l.Currency,
            Formula = (c, r) =>
            {
                if (W(c, r, claims) is not { } cl) return null;
                var formula = cl;
                if (expense >= 0) { if (W(c, r, expense) is not { } ex) return null; formula += "+" + ex; }
                if (premium >= 0) { if (W(c, r, premium) is not { } pr) return null; formula += "-" + pr; }
                return formula;
            },
            Value = (r, a) => a(r, claims) + (expense >= 0 ? a(r, expense) : 0) - (premium >= 0 ? a(r, premium) : 0),
            Application = r => points[r].GrossOutflow,
        });
        var calc = "The claims budget is paid over the settlement horizon on a geometric pattern: with k = (1 − run-off rate)^(1 ÷ payments a year), claims paid in period p = budget × (1 − k) × k^(p − 1) ÷ (1 − k^periods), and all that is left in the last period; claims inflate from the start of the projection" + (hasExpense ? "; expenses = policies × expense × the share of the budget still to pay × (1 + expense inflation)^start ÷ payments a year" : "") + (premiums ? "; premiums = policies × premium × the years of the period before the contract boundary" : "") + ". Net outflow = claims" + (hasExpense ? " + expenses" : "") + (premiums ? " − premiums" : "") + ", paid at the end of the period.";
        return FinishLiability(l, terms, columns, rows, end, net, r => points[r].TimeYears, r => points[r].GrossOutflow, payments, "Cash flows from the liability terms — the claims budget paid out", calc, "the net outflows of the cash-flow workings above (liability terms)");
    }
}
