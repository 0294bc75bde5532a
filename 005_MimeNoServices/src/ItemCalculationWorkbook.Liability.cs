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
        var result = new CashflowWorkings { TimeColumn = time, PaymentColumn = payment, RowOf = a, Basis = basis, Terms = terms, Tables = { terms.Table("val.cf.total", "Liability terms", "Inputs: the terms the payments below are projected from (Liabilities tab). Change one and every payment, best estimate and charge that depends on it follows."), table } };
        return result;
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
        var number = columns.Add(new() { Header = "Payment", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        var time = columns.Add(new() { Header = "Time (years)", Format = ExplanationFormat.Number, Formula = (c, r) => $"={c(number, r)}/$c$1", Value = (r, a) => CashflowGenerator.RunoffTime(r + 1, f), Application = r => TimeAtRow(r, rows) });
        // The first payment carries no escalation or run-off. Elapsed years count from it and
        // never go below zero.
        var years = columns.Add(new() { Header = "Years after the first payment", Format = ExplanationFormat.Number, Formula = (c, r) => $"=MAX({c(time, r)}-1,0)", Value = (r, a) => Math.Max(CashflowGenerator.RunoffTime(r + 1, f) - 1, 0) });
        var escalation = columns.Add(new() { Header = "Escalation factor", Format = ExplanationFormat.Factor, Formula = (c, r) => $"=(1+Escalation)^{c(years, r)}", Value = (r, a) => Math.Pow(1 + l.AnnualEscalation, Math.Max(CashflowGenerator.RunoffTime(r + 1, f) - 1, 0)), Application = r => TimeAtRow(r, rows).HasValue ? Math.Pow(1 + l.AnnualEscalation, Math.Max(TimeAtRow(r, rows)!.Value - (1.0 / (double)f), 0)) : (double?)null });
        var runoff = columns.Add(new() { Header = "Run-off factor", Format = ExplanationFormat.Factor, Formula = (c, r) => $"=(1-Runoff)^{c(years, r)}", Value = (r, a) => Math.Pow(1 - l.AnnualRunoff, Math.Max(CashflowGenerator.RunoffTime(r + 1, f) - 1, 0)), Application = r => TimeAtRow(r, rows).HasValue ? Math.Pow(1 - l.AnnualRunoff, Math.Max(TimeAtRow(r, rows)!.Value - (1.0 / (double)f), 0)) : (double?)null });
        // −1 marks the absent ramp column. The payment formula and value test ramp ≥ 0 before
        // referring to it, so both must keep that check.
        var ramp = -1; if (l.AdditionalCashflowRamp != 0) ramp = columns.Add(new WorkColumn { Header = "Ramp factor", Format = ExplanationFormat.Factor, Formula = (c, r) => $"=1+Ramp*MAX({c(time, r)}-1,0)", Value = (r, a) => CashflowGenerator.UncappedRampFactor(r, l.AdditionalCashflowRamp, 1.0 / f), Application = r => TimeAtRow(r, rows).HasValue && TimeAtRow(r, rows)!.Value > 1.0 / f ? 1 + l.AdditionalCashflowRamp * (TimeAtRow(r, rows)!.Value - 1.0 / f) : 1.0 });
        var payment = columns.Add(new()
        {
            Header = "Payment",
            Unit = l.Currency,
            Formula = (c, r) => $"=Annual/Frequency*{c(escalation, r)}*{c(runoff, r)}" + (ramp >= 0 ? $"*{c(ramp, r)}" : ""),
            Value = (r, a) =>
            {
                // This repeats the escalation and run-off columns in code, so the value agrees
                // with the sheet formula.
                var elapsed = Math.Max(CashflowGenerator.RunoffTime(r + 1, f) - 1, 0);
                var factor = Math.Pow(1 + l.AnnualEscalation, elapsed) * Math.Pow(1 - l.AnnualRunoff, elapsed);
                return l.InitialAnnualCashflow / f * factor * (ramp >= 0 ? CashflowGenerator.UncappedRampFactor(r, l.AdditionalCashflowRamp, 1.0 / f) : 1.0);
            },
            Application = r => details[r].Cashflow,
        });

        return FinishLiability(l, terms, columns, rows, time, payment, r => details[r].Time, r => details[r].Cashflow, payments, "Cash flows from the liability terms — run-off",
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
        var number = columns.Add(new() { Header = "Period", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        var start = columns.Add(new() { Header = "Start (years)", Format = ExplanationFormat.Number, Formula = (c, r) => $"=({c(number, r)}-1)/frequency", Value = (r, a) => points[r].StartYears });
        var end = columns.Add(new() { Header = "End (years)", Format = ExplanationFormat.Number, Formula = (c, r) => $"={c(start, r)}+1/frequency", Value = (r, a) => points[r].EndYears, Application = r => TimeAtRow(r, n) });
        var closing = -1;
        // Same forward reference as in the non-life case. `closing` stays at −1 until it is
        // assigned below, and the first row never uses it because row 0 starts from the policies
        // term.
        var opening = columns.Add(new() { Header = "Policies at the start", Format = ExplanationFormat.Factor, Formula = (c, r) => r > 0 ? $"={c(closing, r - 1)}" : "=policies", Value = (r, a) => r == 0 ? p.PolicyCount : points[r - 1].Policies, Application = r => r == 0 ? TimeAtRow(0, n) : TimeAtRow(r - 1, n) });
        // The age loading is 1.06 per year of age above 60, and the rate is capped at 1. For
        // example, a rate of 0.01 at age 70 in the first year gives 0.01 × 1.06^10 ≈ 0.0179.
        var q = columns.Add(new() { Header = "Mortality rate (a year)", Format = ExplanationFormat.Rate, Formula = (c, r) => $"=MIN(mortality{(p.AnnualMortalityImprovement != 0 ? $"*(1-improvement)^INT({c(start, r)})" : "")}*1.06^MAX(age+{c(start, r)}-60,0),1)", Value = (r, a) => Math.Min(p.MortalityRate * Math.Pow(1 - p.AnnualMortalityImprovement, Math.Floor(points[r].StartYears)) * Math.Pow(1.06, Math.Max(p.InitialAverageAge + points[r].StartYears - 60, 0)), 1.0) });
        // Deaths come first on the policies at the start, converting the annual rate to the period
        // length. Lapses then apply only to those still alive.
        var deaths = columns.Add(new() { Header = "Deaths", Format = ExplanationFormat.Factor, Formula = (c, r) => $"={c(opening, r)}*(1-(1-{c(q, r)})^({c(end, r)}-{c(start, r)}))", Value = (r, a) => points[r].DeathsBeforeLapse, Application = r => TimeAtRow(r, n) });
        // Lapses are taken from the survivors after deaths, so one policy is never counted twice.
        var lapses = columns.Add(new() { Header = "Lapses", Format = ExplanationFormat.Factor, Formula = (c, r) => $"=({c(opening, r)}-{c(deaths, r)})*(1-(1-lapse)^({c(end, r)}-{c(start, r)}))", Value = (r, a) => points[r].LapsesAfterDeaths, Application = r => TimeAtRow(r, n) });
        // Policies at the end are the opening count less deaths and lapses, and they become the
        // next row's opening count.
        closing = columns.Add(new() { Header = "Policies at the end", Format = ExplanationFormat.Factor, Formula = (c, r) => $"={c(opening, r)}-{c(deaths, r)}-{c(lapses, r)}", Value = (r, a) => points[r].Policies, Application = r => TimeAtRow(r, n) });
        var exposure = -1;
        // Average policies are needed only by the premium, expense and option columns, so the
        // column exists only if one of them does. Those columns reference `exposure` and are added
        // only under the same flags.
        if (premiums || hasExpense || hasOption) exposure = columns.Add(new() { Header = "Average policies in force", Format = ExplanationFormat.Factor, Formula = (c, r) => $"=({c(opening, r)}+{c(closing, r)})/2", Value = (r, a) => (points[r].PoliciesAtStart + points[r].Policies) / 2.0 });
        var benefit = columns.Add(new() { Header = annuity ? "Annuity per policy (a year)" : "Benefit per policy", Unit = l.Currency, Formula = (c, r) => $"=benefit*(1+escalation)^{c(start, r)}", Value = (r, a) => p.GuaranteedBenefitPerPolicy * Math.Pow(1 + l.AnnualEscalation, points[r].StartYears) });
        var parts = new List<int>();
        // Annuities are paid to the policies in force at the end of the period.
        if (annuity) parts.Add(columns.Add(new() { Header = "Annuity payments", Unit = l.Currency, Formula = (c, r) => $"={c(closing, r)}*{c(benefit, r)}*{(deferred ? $"MAX({c(end, r)}-MAX({c(start, r)},deferral),0)" : $"({c(end, r)}-{c(start, r)})")}", Value = (r, a) => a(closing, r) * a(benefit, r) * (deferred ? Math.Max(points[r].EndYears - Math.Max(points[r].StartYears, p.DeferralYears), 0) : points[r].EndYears - points[r].StartYears), Application = r => TimeAtRow(r, n) })); else parts.Add(columns.Add(new() { Header = "Death benefits", Unit = l.Currency, Formula = (c, r) => $"={c(deaths, r)}*{c(benefit, r)}", Value = (r, a) => a(deaths, r) * a(benefit, r), Application = r => TimeAtRow(r, n) }));
        if (hasExpense) parts.Add(columns.Add(new() { Header = "Expenses", Unit = l.Currency, Formula = (c, r) => $"=expense*(1+expenseinflation)^{c(start, r)}*{c(exposure, r)}*({c(end, r)}-{c(start, r)})", Value = (r, a) => p.ExpensePerPolicy * Math.Pow(1 + p.ExpenseInflationRate, points[r].StartYears) * a(exposure, r) * (points[r].EndYears - points[r].StartYears), Application = r => TimeAtRow(r, n) }));
        if (hasSurrender) parts.Add(columns.Add(new() { Header = "Surrender values", Unit = l.Currency, Formula = (c, r) => $"={c(lapses, r)}*{c(benefit, r)}*surrender", Value = (r, a) => a(lapses, r) * a(benefit, r) * p.SurrenderValuePercent, Application = r => TimeAtRow(r, n) }));
        // The option and guarantee cost runs a year at its rate on the average policies and the benefit.
        if (hasOption) parts.Add(columns.Add(new() { Header = "Option and guarantee cost", Unit = l.Currency, Formula = (c, r) => $"=option*{c(exposure, r)}*{c(benefit, r)}*({c(end, r)}-{c(start, r)})", Value = (r, a) => p.OptionGuaranteeCostRate * a(exposure, r) * a(benefit, r) * (points[r].EndYears - points[r].StartYears), Application = r => TimeAtRow(r, n) }));
        // Premiums on the average policies in force for the part of the period before the contract boundary, and for a deferred annuity before the end of the deferral period.
        var premium = -1;
        // For a deferred annuity, premiums stop at the earlier of the boundary and the end of
        // deferral. The MAX(…, 0) makes periods wholly beyond that point pay nothing rather than a
        // negative premium.
        if (premiums) premium = columns.Add(new() { Header = "Premiums", Unit = l.Currency, Formula = (c, r) => $"=premium*{c(exposure, r)}*MAX(MIN({c(end, r)},boundary{(deferred ? ",deferral" : "")})-{c(start, r)},0)", Value = (r, a) => p.PremiumPerPolicy * a(exposure, r) * Math.Max(Math.Min(points[r].EndYears, deferred ? Math.Min(boundary, p.DeferralYears) : boundary) - points[r].StartYears, 0), Application = r => TimeAtRow(r, n) });
        // `parts` always holds at least the annuity or death benefit column, so the joined formula
        // is never empty. Premiums are subtracted only where the premium column exists (premium ≥
        // 0).
        var net = columns.Add(new() { Header = "Net outflow", Unit = l.Currency, Formula = (c, r) => $"={string.Join("+", parts.Select(part => c(part, r)))}{(premium >= 0 ? $"-{c(premium, r)}" : "")}", Value = (r, a) => parts.Sum(part => a(part, r)) - (premium >= 0 ? a(premium, r) : 0), Application = r => points[r].OutflowPerPolicy * points[r].PoliciesAtStart });
        var calc = "A closed cohort: each period, deaths = policies × (1 − (1 − mortality rate)^years in the period), the mortality rate being the annual rate" + (terms.Has("improvement") || terms.Has("longevity") ? " × (1 − improvement)^whole years elapsed" : "") + " × 1.06^(age − 60) above age 60, at most 1; lapses = (policies − deaths) × (1 − (1 − lapse rate)^years in the period); the policies left start the next period. " + (annuity ? (deferred ? "Annuity payments = policies at the end × annuity × the years of the period after the deferral period" : "Annuity payments = policies at the end × annuity × years in the period") : "Death benefits = deaths × benefit") + ", the benefit escalating from the start" + (hasExpense ? "; expenses = average policies × expense × (1 + expense inflation)^start × years in the period" : "") + (hasSurrender ? "; surrender values = lapses × benefit × surrender value" : "") + (hasOption ? "; option and guarantee cost = cost × average policies × benefit × years in the period" : "") + (premiums ? "; premiums = average policies × premium × the years of the period before the contract boundary" + (deferred ? " and the end of the deferral period" : "") : "") + ". Net outflow = benefits + expenses" + (hasSurrender ? " + surrenders" : "") + (hasOption ? " + option cost" : "") + (premiums ? " − premiums" : "") + ", paid at the end of the period.";
        return FinishLiability(l, terms, columns, n, end, net, r => points[r].StartYears, r => points[r].OutflowPerPolicy * points[r].PoliciesAtStart, payments, "Cash flows from the liability terms — the policies in force, decrements and benefits", calc, "the net outflows of the cash-flow workings above (liability terms)");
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
        var number = columns.Add(new() { Header = "Period", Format = ExplanationFormat.Count, Plain = _ => true, Value = (r, _) => r + 1.0 });
        var start = columns.Add(new() { Header = "Start (years)", Format = ExplanationFormat.Number, Formula = (c, r) => $"=({c(number, r)}-1)/frequency", Value = (r, a) => points[r].StartYears });
        var end = columns.Add(new() { Header = "End (years)", Format = ExplanationFormat.Number, Formula = (c, r) => $"={c(start, r)}+1/frequency", Value = (r, a) => points[r].EndYears, Application = r => TimeAtRow(r, rows) });
        var closing = -1;
        // This reads the closing column before that column is added. It works because the lambda
        // captures the variable `closing`, which is only read when the cells are written.
        // `closing` must therefore be assigned before the workbook is filled.
        var opening = columns.Add(new() { Header = "Claims budget at the start", Unit = l.Currency, Formula = (c, r) => r > 0 ? $"={c(closing, r - 1)}" : "=budget", Value = (r, a) => r == 0 ? budgetAmount : a(closing, r - 1), Application = r => r == 0 ? TimeAtRow(0, rows) : TimeAtRow(r - 1, rows) });
        // The last row pays whatever is still open, so the budget always closes at zero even where
        // the rows do not number exactly the periods of the series. With a run-off rate of 0.5,
        // one payment a year and two periods, rho = 0.5: the first period pays budget × 0.5 ÷ 0.75
        // = 2/3 of the budget and the last pays the remaining 1/3.
        var paid = columns.Add(new() { Header = "Claims paid (current money)", Unit = l.Currency, Formula = (c, r) => r == rows - 1 ? $"={c(opening, r)}" : $"=budget*(1-(1-pattern)^(1/frequency))*((1-pattern)^(1/frequency))^({c(number, r)}-1)/(1-((1-pattern)^(1/frequency))^{periods})", Value = (r, a) => r == rows - 1 ? a(opening, r) : budgetAmount * (1 - rho) * Math.Pow(rho, r) / (1 - Math.Pow(rho, periods)) });
        closing = columns.Add(new() { Header = "Claims budget at the end", Unit = l.Currency, Formula = (c, r) => $"={c(opening, r)}-{c(paid, r)}", Value = (r, a) => a(opening, r) - a(paid, r), Application = r => TimeAtRow(r, rows) });
        // Claims are inflated from the start of their period, not its end.
        var claims = columns.Add(new() { Header = "Claims paid (inflated)", Unit = l.Currency, Formula = (c, r) => $"={c(paid, r)}*(1+escalation)^{c(start, r)}", Value = (r, a) => a(paid, r) * Math.Pow(1 + l.AnnualEscalation, points[r].StartYears), Application = r => TimeAtRow(r, rows) });
        // Expenses follow the share of the budget still unpaid at the start of the period, so they
        // fall as claims are settled. For example, with half the budget open, 100 policies and an
        // expense of 20 at quarterly payments: 100 × 20 × 0.5 ÷ 4 = 250 before inflation.
        var expense = -1; if (hasExpense) expense = columns.Add(new() { Header = "Expenses", Unit = l.Currency, Formula = (c, r) => $"=policies*expense*{c(opening, r)}/budget*(1+expenseinflation)^{c(start, r)}/frequency", Value = (r, a) => p.PolicyCount * p.ExpensePerPolicy * a(opening, r) / budgetAmount * Math.Pow(1 + p.ExpenseInflationRate, points[r].StartYears) * dt, Application = r => TimeAtRow(r, rows) });
        var premium = -1; if (premiums) premium = columns.Add(new() { Header = "Premiums", Unit = l.Currency, Formula = (c, r) => $"=policies*premium*MAX(MIN({c(end, r)},boundary)-{c(start, r)},0)", Value = (r, a) => p.PolicyCount * p.PremiumPerPolicy * Math.Max(Math.Min(points[r].EndYears, boundary) - points[r].StartYears, 0), Application = r => TimeAtRow(r, rows) });
        // The application figure here is outflow per policy × policies at the end. The life
        // workings use the policies at the start.
        var net = columns.Add(new() { Header = "Net outflow", Unit = l.Currency, Formula = (c, r) => $"={c(claims, r)}{(expense >= 0 ? $"+{c(expense, r)}" : "")}{(premium >= 0 ? $"-{c(premium, r)}" : "")}", Value = (r, a) => a(claims, r) + (expense >= 0 ? a(expense, r) : 0) - (premium >= 0 ? a(premium, r) : 0), Application = r => points[r].OutflowPerPolicy * points[r].Policies });
        var calc = "The claims budget is paid over the settlement horizon on a geometric pattern: with k = (1 − run-off rate)^(1 ÷ payments a year), claims paid in period p = budget × (1 − k) × k^(p − 1) ÷ (1 − k^periods), and all that is left in the last period; claims inflate from the start of the projection" + (hasExpense ? "; expenses = policies × expense × the share of the budget still to pay × (1 + expense inflation)^start ÷ payments a year" : "") + (premiums ? "; premiums = policies × premium × the years of the period before the contract boundary" : "") + ". Net outflow = claims" + (hasExpense ? " + expenses" : "") + (premiums ? " − premiums" : "") + ", paid at the end of the period.";
        return FinishLiability(l, terms, columns, rows, end, net, r => points[r].StartYears, r => points[r].OutflowPerPolicy * points[r].Policies, payments, "Cash flows from the liability terms — the claims budget paid out", calc, "the net outflows of the cash-flow workings above (liability terms)");
    }
}
