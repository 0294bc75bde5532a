using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Recalculates the liability's base present value on the base curve and, where the model
    /// reports it as an input, its present-value-weighted duration, as formulas.
    /// </summary>
    private SectionPlan? LiabilityValuationPlan(LiabilityInvestigation liability, ExplanationSection section)
    {
        var rows = Payments(liability.Rows);
        if (rows.Count == 0 || section.Find("val.cf.total") == null)
            return null;
        var type = liability.UseVa ? CurveType.RFRVA : CurveType.RFR;
        var nodes = NodesFor(CurveNodes(type, CurveScenario.Base), rows.Max(r => r.TimeYears));
        // A payment at time 0 or earlier adds the sentence saying that payment is not discounted.
        var atZero = rows.Any(r => r.TimeYears <= 0);
        // The sheet is built only when this is true. The curve must have nodes, every row's rate,
        // discount factor and present value must follow from the curve (a payment at time 0 or
        // earlier undiscounted), and the row present values must add up to the model's base best
        // estimate to within 1e-9. Otherwise the formulas would show a figure other than the
        // model's own, so the section keeps its plain steps.
        bool Holds(LiabilityValuationRow r) => r.TimeYears <= 0
            ? r.BaseDiscountRate == 0 && r.BaseDiscountFactor == 1 && Close(r.CalibratedCashflow, r.BasePv, ContractFloor)
            : Close(Interpolate(nodes, r.TimeYears), r.BaseDiscountRate, LiveTolerance)
                && Close(LiabilityFactor(r.BaseDiscountRate, r.TimeYears), r.BaseDiscountFactor, LiveTolerance)
                && Close(r.CalibratedCashflow * r.BaseDiscountFactor, r.BasePv, ContractFloor);
        if (nodes.Length == 0 || !rows.All(Holds)
            || !Close(rows.Sum(r => r.BasePv), liability.ModelBaseBel, 1e-9))
            return null;

        var plan = new SectionPlan();
        // A blank currency falls back to MoneyUnit. Any other currency is trimmed and upper-cased
        // for the headings.
        var unit = string.IsNullOrWhiteSpace(_currency) ? MoneyUnit : _currency.Trim().ToUpperInvariant();
        var titleCurve = liability.UseVa ? "risk-free curve with the volatility adjustment" : "risk-free curve";

        var workings = LiabilityWorkings(liability, rows);
        if (workings != null) plan.Tables.AddRange(workings.Tables);

        plan.Tables.Add(new LiveTable(LiabilityCurve, "val.cf.total",
            $"Solvency II {titleCurve} — {unit}, base (Interest curves tab)",
            new[] { new LiveColumn("Tenor (years)", ExplanationFormat.Number, Input: true),
                    new LiveColumn("Discount rate", ExplanationFormat.Percent, Input: true) },
            nodes.Length, (r, c) => LiveCell.Of(c == 0 ? nodes[r].Tenor : nodes[r].Rate)) {
            Note = "Input: the curve the payments are discounted at; a payment between two tenors "
                   + "takes the straight-line rate between them, and the end rates beyond the ends.",
        });
        plan.Tables.Add(new LiveTable(ValuationCashflows, "val.cf.total",
            "Projected liability cashflows, each discounted on the curve",
            new[] { new LiveColumn("Payment", ExplanationFormat.Number),
                    new LiveColumn("Time (years)", ExplanationFormat.Number, Input: workings == null),
                    new LiveColumn("Payment", ExplanationFormat.Amount, unit, Input: workings == null),
                    new LiveColumn("Discount rate", ExplanationFormat.Percent),
                    new LiveColumn("Discount factor", ExplanationFormat.Factor),
                    new LiveColumn("Present value", ExplanationFormat.Amount, unit, true),
                    new LiveColumn("Time × present value", ExplanationFormat.Amount, unit, true) },
            rows.Count, (i, c) =>
            {
                var row = rows[i];
                string? Cell(LiveCells x, int column) => x.Cell(ValuationCashflows, i, column);
                // Times and payments link to the workings where a row of them holds the payment;
                // the time-value-of-options line, added at time 0, to its term.
                return c switch
                {
                    0 => LiveCell.Of(i + 1d),
                    1 => workings is null || workings.RowOf[i] < 0 ? LiveCell.Of(row.TimeYears)
                        : LiveCell.Calc(x => W(x, workings.RowOf[i], workings.TimeColumn), row.TimeYears),
                    2 => workings is null ? LiveCell.Of(row.CalibratedCashflow)
                        : workings.RowOf[i] < 0
                            ? LiveCell.Calc(x => workings.Terms?.Cell(x, "tvog"), row.CalibratedCashflow)
                            : LiveCell.Calc(x => W(x, workings.RowOf[i], workings.PaymentColumn), row.CalibratedCashflow),
                    3 => LiveCell.Calc(x => LiabilityRateFormula(x, LiabilityCurve, 1, nodes.Length, Cell(x, 1), atZero), row.BaseDiscountRate),
                    4 => LiveCell.Calc(x => Join(Cell(x, 3), Cell(x, 1), (a, b) => $"1/(1+{a})^{b}"), row.BaseDiscountFactor),
                    5 => LiveCell.Calc(x => Join(Cell(x, 2), Cell(x, 4), (a, b) => $"{a}*{b}"), row.BasePv),
                    6 => LiveCell.Calc(x => Join(Cell(x, 1), Cell(x, 5), (a, b) => $"{a}*{b}")),
                    _ => LiveCell.Of(null),
                };
            }) {
            // When workings exist, the note names their basis instead of calling the payments
            // inputs.
            Note = (workings == null
                       ? "Payments: the liability cashflows projected by the model (inputs). "
                       : "Times and payments: " + workings.Basis + ". ")
                   + "Each rate, discount factor and present value is a formula: discount rate = the "
                   + "curve above at the payment's time; discount factor = 1 ÷ (1 + rate)^time; present "
                   + "value = payment × discount factor. The last column gives the present-value-weighted "
                   + "time below."
                   + (atZero
                       ? " The payment at time 0 (the time value of options and guarantees) is not "
                       + "discounted."
                       : ""),
        });
        // The cashflow table takes over from the model's per-row steps and its own cashflow table.
        // Both are left out so that no row appears twice.
        plan.OmitTables.Add("Projected liability cashflows");
        foreach (var key in new[] { "val.cf.t", "val.cf.amount", "val.cf.rate", "val.cf.df", "val.cf.pv" })
            plan.Omit.Add(key);
        foreach (var step in section.Steps.Where(s =>
                     s.Key.StartsWith("val.cf.total.item", StringComparison.Ordinal)))
            plan.Omit.Add(step.Key);
        // Column 5 is the present value. Column 6 holds time × present value for the duration.
        plan.Formulas["val.cf.total"] = d => d.Total(ValuationCashflows, 5);
        plan.Notes["val.cf.total"] = "Sum of the present values in the cashflow table";

        var duration = section.Find("val.l.duration");
        // The duration formula replaces the step only when the model reports the duration as an
        // input and the weighted time from these rows agrees with it to within ContractFloor.
        if (duration is { IsInput: true, Value: double reportedDuration }
            && Close(liability.PvWeightedDuration, reportedDuration, ContractFloor))
        {
            plan.Formulas["val.l.duration"] = d => Join(
                d.Total(ValuationCashflows, 6), d.Total(ValuationCashflows, 5),
                (a, b) => $"IF({b}<>0,{a}/{b},0)");
            plan.Notes["val.l.duration"] = "Σ time × present value ÷ Σ present value (cashflow table)";
        }
        return plan;
    }

    /// <summary>
    /// The liability's present values after the upward and downward interest rate shocks,
    /// calculated in the workbook from the shocked curves and the payments under each shock.
    /// </summary>
    private SectionPlan? AlvirioLiabilityPlan(LiabilityInvestigation liability, ExplanationSection section)
    {
        var rows = Payments(liability.Rows);
        // Both shocked values must be reported as inputs. Otherwise there is no step for these
        // formulas to replace.
        if (rows.Count == 0 || section.Find("alvirio.l.ir.up.local") is not { IsInput: true }
            || section.Find("alvirio.l.ir.down.local") is not { IsInput: true })
            return null;
        var liabilityType = liability.UseVa ? CurveType.RFRVA : CurveType.RFR;
        var last = rows.Max(r => r.TimeYears);
        var nodes = new[] { CurveScenario.Base, CurveScenario.Up, CurveScenario.Down }
            .Select(s => NodesFor(CurveNodes(liabilityType, s), last)).ToArray();
        // The tenor column is taken from the base curve alone. Row r of each shocked curve is
        // shown against the base tenor in row r, so all three node lists must have the same
        // length and tenors.
        if (nodes[0].Length == 0 || nodes.Any(n => n.Length != nodes[0].Length
                || n.Select((p, i) => Close(p.Tenor, nodes[0][i].Tenor, LiveTolerance)).Any(same => !same)))
            return null;
        // Each shocked rate and present value must follow from the shocked curves (a payment at
        // time 0 or earlier undiscounted), and the shocked sums must match the model's local up
        // and down results to within WorkTolerance. This is a looser test than the 1e-9 used for
        // the base value.
        bool Holds(LiabilityValuationRow r) => r.TimeYears <= 0
            ? r.UpDiscountRate == 0 && r.DownDiscountRate == 0
                && Close(r.UpCashflow, r.UpPv, ContractFloor) && Close(r.DownCashflow, r.DownPv, ContractFloor)
            : Close(Interpolate(nodes[1], r.TimeYears), r.UpDiscountRate, LiveTolerance)
                && Close(Interpolate(nodes[2], r.TimeYears), r.DownDiscountRate, LiveTolerance)
                && Close(r.UpCashflow * LiabilityFactor(r.UpDiscountRate, r.TimeYears), r.UpPv, ContractFloor)
                && Close(r.DownCashflow * LiabilityFactor(r.DownDiscountRate, r.TimeYears), r.DownPv, ContractFloor);
        if (!rows.All(Holds)
            || !Close(rows.Sum(r => r.UpPv), liability.Result.LocalInterestUpBel, WorkTolerance)
            || !Close(rows.Sum(r => r.DownPv), liability.Result.LocalInterestDownBel, WorkTolerance))
            return null;

        var plan = new SectionPlan();
        var atZero = rows.Any(r => r.TimeYears <= 0);
        var unit = string.IsNullOrWhiteSpace(_currency) ? MoneyUnit : _currency.Trim().ToUpperInvariant();
        var titleCurve = liability.UseVa ? "risk-free curves with the volatility adjustment" : "risk-free curves";
        plan.Tables.Add(new LiveTable(AlvirioLiabilityCurves, "alvirio.l.ir.up.local",
            "Solvency II " + titleCurve + " — " + unit,
            new[] { new LiveColumn("Tenor (years)", ExplanationFormat.Number, Input: true),
                    new LiveColumn("Base", ExplanationFormat.Percent, Input: true),
                    new LiveColumn("After the upward shock", ExplanationFormat.Percent, Input: true),
                    new LiveColumn("After the downward shock", ExplanationFormat.Percent, Input: true) },
            nodes[0].Length, (r, c) => LiveCell.Of(c == 0 ? nodes[0][r].Tenor : nodes[c - 1][r].Rate)) {
            // The shocked curves are inputs, so only discounting and summing happen in the sheet.
            Note = "Input: the base curve and the curves after the Art 166 upward and Art 167 downward shocks.",
        });
        plan.Tables.Add(new LiveTable(AlvirioLiabilityPayments, "alvirio.l.ir.up.local",
            "Each payment discounted on the shocked curves",
            new[] { new LiveColumn("Payment", ExplanationFormat.Number),
                    new LiveColumn("Time (years)", ExplanationFormat.Number),
                    new LiveColumn("Payment after the upward shock", ExplanationFormat.Amount, unit),
                    new LiveColumn("Payment after the downward shock", ExplanationFormat.Amount, unit),
                    new LiveColumn("Rate, upward shock", ExplanationFormat.Percent),
                    new LiveColumn("Rate, downward shock", ExplanationFormat.Percent),
                    new LiveColumn("Present value, upward shock", ExplanationFormat.Amount, unit, true),
                    new LiveColumn("Present value, downward shock", ExplanationFormat.Amount, unit, true) },
            rows.Count, (i, c) =>
            {
                var row = rows[i];
                string? Cell(LiveCells x, int column) => x.Cell(AlvirioLiabilityPayments, i, column);
                // A shocked amount equal to the calibrated cashflow links back to the Valuation
                // sheet; only a changed one is written as a value.
                LiveCell Amount(double amount) => !Close(amount, row.CalibratedCashflow, LiveTolerance)
                    ? LiveCell.Of(amount)
                    : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 2), amount);
                return c switch
                {
                    0 => LiveCell.Of(i + 1d),
                    1 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 1), row.TimeYears),
                    2 => Amount(row.UpCashflow),
                    3 => Amount(row.DownCashflow),
                    4 => LiveCell.Calc(x => LiabilityRateFormula(x, AlvirioLiabilityCurves, 2, nodes[0].Length, Cell(x, 1), atZero), row.UpDiscountRate),
                    5 => LiveCell.Calc(x => LiabilityRateFormula(x, AlvirioLiabilityCurves, 3, nodes[0].Length, Cell(x, 1), atZero), row.DownDiscountRate),
                    6 => LiveCell.Calc(x => Join(Cell(x, 2), Cell(x, 4), Cell(x, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}"), row.UpPv),
                    7 => LiveCell.Calc(x => Join(Cell(x, 3), Cell(x, 5), Cell(x, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}"), row.DownPv),
                    _ => LiveCell.Of(null),
                };
            }) {
            Note = "Times and payments come from the cashflow table of the Valuation sheet (a payment "
                   + "the model projects differently under a shock, for example through dynamic lapses, "
                   + "is an input). Each rate is read from the shocked curves above at the payment's time; "
                   + "present value = payment ÷ (1 + rate)^time.",
        });
        plan.Formulas["alvirio.l.ir.up.local"] = d => d.Total(AlvirioLiabilityPayments, 6);
        plan.Notes["alvirio.l.ir.up.local"] = "Sum of the present values after the upward shock (table above)";
        plan.Formulas["alvirio.l.ir.down.local"] = d => d.Total(AlvirioLiabilityPayments, 7);
        plan.Notes["alvirio.l.ir.down.local"] = "Sum of the present values after the downward shock (table above)";
        return plan;
    }

    /// <summary>
    /// The contract-term workings behind an asset's payments, each payment matched to a row of
    /// the model's generated schedule.
    /// </summary>
    /// <remarks>
    /// Returns null where the payments are not generated from the contract terms, where the
    /// schedule is empty, or where a payment is not a row of the schedule.
    /// </remarks>
    private ItemCalculationWorkbook.CashflowWorkings? AssetWorkings(
        AssetInvestigation asset, List<AssetValuationRow> payments, (double time, double rate)[] swap, bool swapOnSheet)
    {
        var input = asset.Input;
        // These sources do not come from contract terms, so there is nothing to rebuild.
        // PaymentsSource describes the same cases for the note.
        if (!input.InterestRateSensitive
            || CashflowSpecificationTypes.IsExplicit(input.ValuationCashflowSource)
            || asset.IsFund
            || SecuritisationValuation.IsSecuritisation(input)
            || AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(input)
            || StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(input))
        {
            return null;
        }
        try
        {
            var details = ProductCashflowDetail.BaseDetails(Run, input,
                new CurveSet(Run.Curves, false), asset.Result.SolvedValuationSpread).ToList();
            if (details.Count == 0)
            {
                WorkingsTrace?.Invoke($"{input.Id}: no schedule");
                return null;
            }
            var map = new int[payments.Count];
            for (var j = 0; j < payments.Count; j++)
            {
                var p = payments[j];
                // A payment matches a schedule row by the same period and a time and total within
                // 1e-12. FindIndex takes the first such row, so two identical schedule rows both
                // map to the earlier one.
                map[j] = details.FindIndex(d =>
                    d.Period == p.Period && Close(d.TimeYears, p.TimeYears, 1e-12)
                    && Close(d.TotalCashflow, p.TotalCashflow, 1e-12));
                // One payment that cannot be found drops all the workings. A partial schedule
                // would not add up to the model's payments.
                if (map[j] < 0)
                {
                    WorkingsTrace?.Invoke($"{input.Id}: payment {j + 1} is not a row of the schedule");
                    return null;
                }
            }
            // The specific product tests run before the generic fallback. An asset that meets more
            // than one test gets the workings of the first test it meets.
            if (DirectLoanMortgageEngine.IsDirectLoanMortgage(input))
                return LoanWorkings(input, details, map, swap, swapOnSheet);
            if (NominalGiltEngine.IsNominalGovernmentBond(input))
                return NominalWorkings(input, details, map);
            if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(input))
                return LinkerWorkings(input, details, map);
            if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(input))
                return ExactDateWorkings(input, details, map);
            return GenericWorkings(input, details, map, swap, swapOnSheet);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException
                                      or OverflowException or IndexOutOfRangeException or InvalidDataException)
        {
            WorkingsTrace?.Invoke($"{input.Id}: " + e.GetType().Name + " " + e.Message);
            return null;
        }
    }


    /// <summary>
    /// The workings of a fixed or floating rate asset on the model's regular schedule: payments
    /// counted back from maturity at the coupon frequency, each period's notional less the
    /// scheduled amortisation and prepayment, the coupon at the fixed rate (or the index plus the
    /// margin) on the notional at the start, and the payment.
    /// </summary>
    private CashflowWorkings? GenericWorkings(AssetInput a, List<AssetCashflowDetail> details, int[] map,
        (double Tenor, double Rate)[] swap, bool swapOnSheet)
    {
        var n = details.Count;
        // A frequency of zero or below counts as one coupon a year, as the model has it.
        var f = Math.Max(1, a.CouponFrequency);
        var psa = PrepaymentModel.IsPsaRamp(a.PrepaymentRamp);
        var prepaying = a.AnnualPrepayment > 0;
        // The term is the time of the last payment, so the payments count back from it.
        var terms = new WorkTermList()
            .Number("term", "Time of the last payment (years)", details[^1].TimeYears)
            .Amount("notional", "Notional", a.Notional)
            .Number("frequency", "Coupons a year", f);
        if (a.AnnualAmortisation != 0) terms.Rate("amortisation", "Amortisation a year (share of the notional)", a.AnnualAmortisation);
        if (prepaying)
        {
            terms.Rate("cpr", psa ? "Annual prepayment rate after 30 months (PSA ramp)" : "Annual prepayment rate (CPR)", a.AnnualPrepayment);
            if (psa) terms.Number("seasoning", "Age at the valuation date (months)", Math.Max(0, a.PrepaymentSeasoningMonths));
        }
        if (a.IsFloating)
        {
            terms.Rate("margin", "Margin over the index", a.FloatingMargin);
            if (FloatingRateProjection.KnownFixing(a) is { } fixing) terms.Rate("fixing", "Index fixed for the period in progress", fixing);
        }
        else terms.Rate("coupon", "Coupon rate (a year)", a.CouponRate);
        if (a.CouponRampUp != 0) terms.Rate("rampup", "Coupon step-up a year after the first", a.CouponRampUp);
        double Term(string key) => terms.Value(key);

        var cols = new WorkColumns();
        int periods = -1, time = -1, closing = -1;
        // Works back from maturity: each row's count is the next row's plus one, the last row's 0.
        periods = cols.Add(new WorkColumn
        {
            Header = "Payments after this one", Format = ExplanationFormat.Count, Backward = true,
            Plain = r => r == n - 1,
            Formula = (x, r) => W(x, r + 1, periods) is { } next ? next + "+1" : null,
            Value = (r, v) => r == n - 1 ? 0d : v(r + 1, periods) + 1d,
            Application = r => n - 1d - r,
        });
        // Time = term − payments after ÷ frequency: term 5, frequency 4, 3 after gives 4.25.
        time = cols.Add(new WorkColumn
        {
            Header = "Time (years)", Format = ExplanationFormat.Number,
            Formula = (x, r) => terms.Cell(x, "term") is { } term && W(x, r, periods) is { } p && terms.Cell(x, "frequency") is { } fr ? $"{term}-{p}/{fr}" : null,
            Value = (r, v) => Term("term") - v(r, periods) / f,
            Application = r => details[r].TimeYears,
        });
        // Accrual starts one period before the payment time.
        var start = cols.Add(new WorkColumn
        {
            Header = "Accrual start (years)", Format = ExplanationFormat.Number,
            Formula = (x, r) => W(x, r, time) is { } t && terms.Cell(x, "frequency") is { } fr ? t + "-1/" + fr : null,
            Value = (r, v) => v(r, time) - 1d / f,
            Application = r => details[r].AccrualStartYears,
        });
        // The first row opens on the notional, each later row on the row before's closing.
        var opening = cols.Add(new WorkColumn
        {
            Header = "Notional at the start", Unit = a.Currency,
            Formula = (x, r) => r == 0 ? terms.Cell(x, "notional") : W(x, r - 1, closing),
            Value = (r, v) => r == 0 ? Term("notional") : v(r - 1, closing),
            Application = r => details[r].OpeningPrincipal,
        });
        // The last row repays whatever is open; before it, a bullet repays nothing and an
        // amortising asset the smaller of the balance and notional × amortisation ÷ frequency.
        var scheduled = cols.Add(new WorkColumn
        {
            Header = "Scheduled principal", Unit = a.Currency,
            Plain = r => r < n - 1 && a.AnnualAmortisation == 0d,
            Formula = (x, r) => r == n - 1 ? W(x, r, opening)
                : W(x, r, opening) is { } o && terms.Cell(x, "notional") is { } no && terms.Cell(x, "amortisation") is { } am && terms.Cell(x, "frequency") is { } fr
                    ? $"MIN({o},{no}*{am}/{fr})" : null,
            Value = (r, v) => r == n - 1 ? v(r, opening) : a.AnnualAmortisation == 0d ? 0d : Math.Min(v(r, opening), Term("notional") * Term("amortisation") / f),
            Application = r => details[r].ScheduledAmortisation,
        });
        int cpr = -1, prepayment = -1;
        if (prepaying)
        {
            // The rate is held below 1; under the PSA ramp it rises with the age in months over
            // 30 (seasoning 6 at time 1 gives (6 + 12) ÷ 30 = 0.6 of the rate).
            cpr = cols.Add(new WorkColumn
            {
                Header = "Annual prepayment rate", Format = ExplanationFormat.Percent,
                Formula = (x, r) => terms.Cell(x, "cpr") is not { } c ? null
                    : !psa ? "MIN(0.999999,MAX(0," + c + "))"
                    : terms.Cell(x, "seasoning") is { } s && W(x, r, time) is { } t
                        ? $"MIN(0.999999,MAX(0,{c}*MIN(1,MAX(0,({s}+MAX(0,{t})*12)/30))))" : null,
                Value = (r, v) => Math.Min(0.999999, Math.Max(0d, Term("cpr") * (psa ? Math.Clamp((Term("seasoning") + Math.Max(0d, v(r, time)) * 12d) / 30d, 0d, 1d) : 1d))),
            });
            // None on the last row, where the scheduled principal clears the balance; before it
            // the notional × rate ÷ frequency, at most what is left after the scheduled principal.
            prepayment = cols.Add(new WorkColumn
            {
                Header = "Prepayment", Unit = a.Currency, Plain = r => r == n - 1,
                Formula = (x, r) => W(x, r, opening) is { } o && W(x, r, scheduled) is { } s && W(x, r, cpr) is { } c && terms.Cell(x, "frequency") is { } fr
                    ? $"MIN({o}-{s},{o}*{c}/{fr})" : null,
                Value = (r, v) => r == n - 1 ? 0d : Math.Min(Math.Max(0d, v(r, opening) - v(r, scheduled)), v(r, opening) * v(r, cpr) / f),
                Application = r => details[r].Prepayment,
            });
        }
        var index = -1;
        if (a.IsFloating)
            index = FloatingIndexColumns(cols, terms, a, details, time, start, swap,
                swapOnSheet && FloatingRateProjection.NormalizeProjectionCurve(a.FloatingProjectionCurve) == "Market swap", null);
        // The fixed coupon, or the index plus the margin; the step-up applies after the first year.
        var rate = cols.Add(new WorkColumn
        {
            Header = "Coupon rate", Format = ExplanationFormat.Percent,
            Formula = (x, r) =>
            {
                var baseRate = !a.IsFloating ? terms.Cell(x, "coupon")
                    : W(x, r, index) is { } i && terms.Cell(x, "margin") is { } m ? i + "+" + m : null;
                if (baseRate == null || a.CouponRampUp == 0d) return baseRate;
                return terms.Cell(x, "rampup") is { } up && W(x, r, time) is { } t ? $"{baseRate}+{up}*MAX(0,{t}-1)" : null;
            },
            Value = (r, v) => (a.IsFloating ? v(r, index) + Term("margin") : Term("coupon"))
                + (a.CouponRampUp == 0d ? 0d : Term("rampup") * Math.Max(0d, v(r, time) - 1d)),
            Application = r => details[r].CouponRate,
        });
        var coupon = cols.Add(new WorkColumn
        {
            Header = "Coupon", Unit = a.Currency,
            Formula = (x, r) => W(x, r, opening) is { } o && W(x, r, rate) is { } c && terms.Cell(x, "frequency") is { } fr ? $"{o}*{c}/{fr}" : null,
            Value = (r, v) => v(r, opening) * v(r, rate) / f,
            Application = r => details[r].CouponCashflow,
        });
        var principal = cols.Add(new WorkColumn
        {
            Header = "Principal repaid", Unit = a.Currency,
            Formula = (x, r) => W(x, r, scheduled) is not { } s ? null : !prepaying ? s : W(x, r, prepayment) is { } p ? s + "+" + p : null,
            Value = (r, v) => v(r, scheduled) + (prepaying ? v(r, prepayment) : 0d),
            Application = r => details[r].PrincipalCashflow,
        });
        // The closing notional never goes below zero.
        closing = cols.Add(new WorkColumn
        {
            Header = "Notional at the end", Unit = a.Currency,
            Formula = (x, r) => W(x, r, opening) is { } o && W(x, r, principal) is { } p ? $"MAX(0,{o}-{p})" : null,
            Value = (r, v) => Math.Max(0d, v(r, opening) - v(r, principal)),
            Application = r => details[r].ClosingPrincipal,
        });
        var total = cols.Add(new WorkColumn
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (x, r) => W(x, r, coupon) is { } c && W(x, r, principal) is { } p ? c + "+" + p : null,
            Value = (r, v) => v(r, coupon) + v(r, principal),
            Application = r => details[r].TotalCashflow,
        });
        return Finish(terms, cols, details, map, time, total, "Contract terms", TermsNote,
            "Cash flows from the contract terms — coupons and principal on the model's schedule",
            "Payments count back from the last one at the coupon frequency; each accrues over the period before it. "
            + "Each period starts with the notional left at the end of the one before. "
            + (a.AnnualAmortisation != 0 ? "Scheduled principal = MIN(notional left, notional × amortisation ÷ coupons a year), and all that is left at maturity. " : "The notional is repaid at maturity. ")
            + (prepaying ? (psa ? "The prepayment rate rises in a straight line with the age to the plateau at 30 months (PSA). " : "") + "Prepayment = MIN(notional left after the scheduled principal, notional × annual rate ÷ coupons a year), none at maturity. " : "")
            + (a.IsFloating ? "Coupon rate = index + margin (the forward rate of the market swap curve over the period, or the fixing already known)" : "Coupon rate = the fixed coupon")
            + (a.CouponRampUp != 0 ? " plus the step-up × (time − 1 year)" : "") + ". "
            + "Coupon = notional at the start × coupon rate ÷ coupons a year; payment = coupon + principal repaid. A coupon the seller keeps in its ex-coupon period (0) is an input.",
            "the payments of the cash-flow workings above (contract terms)");
    }

    /// <summary>
    /// The floating index of each period: the fixing already known for a period under way, else
    /// the forward rate of the market swap curve on the sheet from the period's accrual start (at
    /// least now) to its payment, (discount factor at the start ÷ discount factor at the end − 1) ÷
    /// years. Without the curve on the sheet the index is the model's (an input). Returns the index
    /// column; rows <paramref name="applies"/> rejects are left as they stand.
    /// </summary>
    private static int FloatingIndexColumns(WorkColumns columns, WorkTermList terms, AssetInput a,
        List<AssetCashflowDetail> details, int time, int startYears, (double Tenor, double Rate)[] swap,
        bool swapLive, Func<int, bool>? applies)
    {
        double? known = terms.Has("fixing") ? terms.Value("fixing") : null;
        bool Applies(int r) => applies?.Invoke(r) ?? true;
        // A fixing applies only to a period whose accrual has already started.
        bool Fixed(int r) => details[r].AccrualStartYears <= WorkTolerance && known.HasValue;
        // Rows outside the applied set give NaN, so no formula is written there.
        Func<int, Func<int, int, double>, double> Restrict(Func<int, Func<int, int, double>, double> value)
            => (r, v) => Applies(r) ? value(r, v) : double.NaN;
        // Times at or before zero discount by 1; the base is kept above zero.
        double Discount(double t) => t <= LiveTolerance ? 1d : Math.Pow(Math.Max(WorkTolerance, 1d + Interpolate(swap, t)), -t);
        int from = -1, to = -1, dfFrom = -1, dfTo = -1;
        if (swapLive && swap.Length > 0)
        {
            // A period already under way is projected from now.
            from = columns.Add(new WorkColumn
            {
                Header = "Forward period from (years)", Format = ExplanationFormat.Number, Plain = r => !Applies(r),
                Formula = (x, r) => W(x, r, startYears) is { } s ? "MAX(0," + s + ")" : null,
                Value = Restrict((r, v) => Math.Max(0d, v(r, startYears))),
            });
            // The end is at least a day after the start, so the forward rate's years are above zero.
            to = columns.Add(new WorkColumn
            {
                Header = "Forward period to (years)", Format = ExplanationFormat.Number, Plain = r => !Applies(r),
                Formula = (x, r) => W(x, r, from) is { } s && W(x, r, time) is { } t ? $"MAX({s}+1/365.25,{t})" : null,
                Value = Restrict((r, v) => Math.Max(v(r, from) + 1d / 365.25, v(r, time))),
            });
            dfFrom = columns.Add(new WorkColumn
            {
                Header = "Discount factor at the start", Format = ExplanationFormat.Factor, Plain = r => !Applies(r),
                Formula = (x, r) => W(x, r, from) is { } s && InterpolationFormula(x, ValuationCurve, 1, swap.Length, s) is { } rate
                    ? $"IF({s}<=0.0000000001,1,(1+{rate})^(-{s}))" : null,
                Value = Restrict((r, v) => Discount(v(r, from))),
            });
            dfTo = columns.Add(new WorkColumn
            {
                Header = "Discount factor at the end", Format = ExplanationFormat.Factor, Plain = r => !Applies(r),
                Formula = (x, r) => W(x, r, to) is { } e && InterpolationFormula(x, ValuationCurve, 1, swap.Length, e) is { } rate
                    ? $"(1+{rate})^(-{e})" : null,
                Value = Restrict((r, v) => Discount(v(r, to))),
            });
        }
        return columns.Add(new WorkColumn
        {
            Header = "Index rate", Format = ExplanationFormat.Percent, Plain = r => !Applies(r),
            Formula = (x, r) => Fixed(r) ? terms.Cell(x, "fixing")
                : dfTo < 0 ? null
                : W(x, r, dfFrom) is { } d0 && W(x, r, dfTo) is { } d1 && W(x, r, from) is { } s && W(x, r, to) is { } e
                    ? $"({d0}/{d1}-1)/({e}-{s})" : null,
            Value = Restrict((r, v) => Fixed(r) ? known!.Value
                : dfTo < 0 ? double.NaN
                : (v(r, dfFrom) / Math.Max(1e-12, v(r, dfTo)) - 1d) / (v(r, to) - v(r, from))),
            Application = r => Applies(r) ? details[r].IndexRate : null,
        });
    }

    private static string PaymentsSource(AssetInput a)
    {
        if (CashflowSpecificationTypes.IsExplicit(a.ValuationCashflowSource)) return "the cash flows entered for the asset";
        if (SecuritisationValuation.IsSecuritisation(a)) return "the tranche's cash flows from the securitisation waterfall";
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(a))
            return "the expected cash flows after the catastrophe losses of the model";
        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(a))
            return "the expected cash flows of the option model";
        return "the cashflows the model projects from the contract terms";
    }

    /// <summary>
    /// The shared columns of the coupon schedules the model generates from contract terms: one row
    /// per payment, its months before maturity counting back from maturity, the coupon date it
    /// falls on (EDATE/EOMONTH from maturity), where the coupon accrues from an earlier date its
    /// accrual start, the payment date and the time in years from the valuation date.
    /// </summary>
    private static Schedule DatedSchedule(WorkColumns cols, WorkTermList terms,
        List<AssetCashflowDetail> details, DateTime maturity, List<DateTime> couponDates,
        int monthsPerPeriod, bool endOfMonth, bool accrualStart, bool timeFromCouponDate = false)
    {
        int r = details.Count, m = monthsPerPeriod;
        double maturityTime = terms.Value("maturity"), valuationTime = terms.Value("valuation");
        int payment = cols.Add(new WorkColumn
        {
            Header = "Payment", Format = ExplanationFormat.Number,
            Plain = _ => true,
            Value = (row, _) => row + 1.0,
        });
        int months = -1;
        // The column is first set to -1 and then assigned. This lets the lambdas below refer to
        // this column's own index once it is known.
        months = cols.Add(new WorkColumn
        {
            Header = "Months before maturity", Format = ExplanationFormat.Number, Backward = true,
            Plain = row => row == r - 1,
            Formula = (x, row) => { var p = W(x, row + 1, months); return p == null ? null : p + "+" + m; },
            Value = (row, v) => row == r - 1 ? 0 : v(row + 1, months) + m,
            Application = row => (r - 1 - row) * (double)m,
        });
        int coupon = cols.Add(new WorkColumn
        {
            Header = "Coupon date", Format = ExplanationFormat.Text, Date = true,
            Formula = (x, row) => { var matCell = terms.Cell(x, "maturity"); var mo = matCell == null ? null : W(x, row, months); return matCell == null || mo == null ? null : MonthsFormula(matCell, mo, endOfMonth); },
            Value = (row, v) => MonthsFrom(maturityTime, -(int)Math.Round(v(row, months)), endOfMonth),
            Application = row => Serial(couponDates[row]),
        });
        int start = -1;
        if (accrualStart)
            start = cols.Add(new WorkColumn
            {
                Header = "Accrual start", Format = ExplanationFormat.Text, Date = true,
                Formula = (x, row) => { var matCell = terms.Cell(x, "maturity"); var endMonth = matCell == null ? null : W(x, row, months); return matCell == null || endMonth == null ? null : MonthsFormula(matCell, $"({endMonth}+{m})", endOfMonth); },
                Value = (row, v) => MonthsFrom(maturityTime, -((int)Math.Round(v(row, months)) + m), endOfMonth),
                Application = row => row <= 0 ? null : Serial(couponDates[row - 1]),
            });
        int paymentDate = cols.Add(new WorkColumn
        {
            Header = "Payment date", Format = ExplanationFormat.Text, Date = true,
            Formula = (x, row) => W(x, row, coupon),
            Value = (row, v) => v(row, coupon),
            Application = row => details[row].PaymentDate is { } d ? Serial(d) : null,
        });
        // Time is measured from the coupon date instead of the payment date when the model times
        // payments that way. Payment dates moved to a business day then do not change the time.
        int timeSource = timeFromCouponDate ? coupon : paymentDate;
        int time = cols.Add(new WorkColumn
        {
            Header = "Time (years)", Format = ExplanationFormat.Number,
            Formula = (x, row) => { var paymentCell = W(x, row, timeSource); var refCell = paymentCell == null ? null : terms.Cell(x, "valuation"); return paymentCell == null || refCell == null ? null : "MAX(0,(" + paymentCell + "-" + refCell + ")/365.25)"; },
            Value = (row, v) => Math.Max(0, (v(row, timeSource) - valuationTime) / 365.25),
            Application = row => details[row].TimeYears,
        });
        int accrualYears = -1;
        if (accrualStart)
            accrualYears = cols.Add(new WorkColumn
            {
                Header = "Accrual start (years)", Format = ExplanationFormat.Number,
                Formula = (x, row) => { var startCell = W(x, row, start); var refCell = startCell == null ? null : terms.Cell(x, "valuation"); return refCell == null || startCell == null ? null : "(" + startCell + "-" + refCell + ")/365.25"; },
                Value = (row, v) => (v(row, start) - valuationTime) / 365.25,
                Application = row => details[row].AccrualStartYears,
            });
        return new Schedule(payment, months, coupon, start, paymentDate, time, accrualYears);
    }

    private List<DateTime> CouponDates(DateTime maturity, int monthsPerPeriod, bool endOfMonth)
        => CouponSchedule.DatesBackFromMaturity(maturity, Run.ValuationDate.Date, monthsPerPeriod, endOfMonth);

    /// <summary>
    /// Finishes the shared shape: the cash-flow workings table, checked against the model's
    /// payments and times, with the contract terms above it and any further tables between them.
    /// Returns null when the workings table cannot be built.
    /// </summary>
    private static CashflowWorkings? Finish(WorkTermList terms, WorkColumns cols,
        List<AssetCashflowDetail> details, int[] map, int time, int payment,
        string termsTitle, string termsNote, string title, string note, string basis,
        params LiveTable[] extra)
    {
        // The table's payment and time columns are checked against the model's total cashflow and
        // time. A null result means those checks did not hold.
        var table = WorkingsTable("val.cf.total", title, note, cols.Items, details.Count, payment,
            row => details[row].TotalCashflow, time, row => details[row].TimeYears);
        if (table == null) return null;
        var result = new CashflowWorkings
        {
            TimeColumn = time, PaymentColumn = payment, RowOf = map, Basis = basis,
            Tables = { terms.Table("val.cf.total", termsTitle, termsNote) },
        };
        result.Tables.AddRange(extra);
        result.Tables.Add(table);
        return result;
    }

    /// <summary>
    /// A nominal government bond: semi-annual coupons of notional × coupon rate ÷ 2 on coupon
    /// dates run back from maturity, the notional at maturity, and their sum. Returns null when
    /// the coupon dates do not match the model's payments.
    /// </summary>
    private CashflowWorkings? NominalWorkings(AssetInput a, List<AssetCashflowDetail> details, int[] map)
    {
        var valuation = Run.ValuationDate.Date;
        var maturity = a.MaturityDate?.Date
                       ?? valuation.AddDays(Math.Round(Math.Max(0, a.MaturityYears) * 365.25));
        var endOfMonth = a.MaturityDate.HasValue
                         ? CouponSchedule.UsesEndOfMonthRule(a, maturity)
                         : a.EndOfMonthRule && CouponSchedule.IsMonthEnd(maturity);

        var dates = CouponDates(maturity, 6, endOfMonth);
        // The coupon dates run back from maturity must give one date per payment the model
        // generates. Otherwise the rows could not line up.
        if (dates.Count != details.Count)
        {
            WorkingsTrace?.Invoke($"{a.Id}: {dates.Count} coupon dates for {details.Count} payments");
            return null;
        }

        var terms = new WorkTermList()
            .Date("valuation", "Valuation date", valuation)
            .Date("maturity", "Maturity date", maturity)
            .Amount("notional", "Notional", a.Notional)
            .Rate("coupon", "Coupon rate (a year)", a.CouponRate);
        var cols = new WorkColumns();
        var s = DatedSchedule(cols, terms, details, maturity, dates, 6, endOfMonth, false);
        double notional = terms.Value("notional"), rate = terms.Value("coupon"), maturityValue = terms.Value("maturity");
        int coupon = cols.Add(new WorkColumn
        {
            Header = "Coupon", Unit = a.Currency,
            Formula = (x, row) => { var notionalCell = terms.Cell(x, "notional"); var couponCell = notionalCell == null ? null : terms.Cell(x, "coupon"); return notionalCell == null || couponCell == null ? null : notionalCell + "*" + couponCell + "/2"; },
            Value = (_, _) => notional * rate / 2,
            Application = row => details[row].CouponCashflow,
        });
        int redemption = cols.Add(new WorkColumn
        {
            Header = "Redemption", Unit = a.Currency,
            Formula = (x, row) => { var dateCell = W(x, row, s.CouponDate); var maturityCell = dateCell == null ? null : terms.Cell(x, "maturity"); var notionalCell = maturityCell == null ? null : terms.Cell(x, "notional"); return dateCell == null || maturityCell == null || notionalCell == null ? null : "IF(" + dateCell + "=" + maturityCell + "," + notionalCell + ",0)"; },
            Value = (row, v) => v(row, s.CouponDate) == maturityValue ? notional : 0,
            Application = row => details[row].PrincipalCashflow,
        });
        int sum = cols.Add(new WorkColumn
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (x, row) => { var couponCell = W(x, row, coupon); var redemptionCell = couponCell == null ? null : W(x, row, redemption); return couponCell == null || redemptionCell == null ? null : couponCell + "+" + redemptionCell; },
            Value = (row, v) => v(row, coupon) + v(row, redemption),
            Application = row => details[row].TotalCashflow,
        });
        return Finish(terms, cols, details, map, s.Time, sum,
            "Contract terms", TermsNote,
            "Cash flows from the contract terms — semi-annual coupons and the notional at maturity",
            "Coupon dates run back from the maturity date six months at a time (EDATE; EOMONTH when the "
            + "maturity date is the last day of its month). A payment date moved to a business day, and a "
            + "coupon the seller keeps because settlement is in its ex-dividend period (0), are inputs. "
            + "Coupon = notional × coupon rate ÷ 2; redemption = the notional on the maturity date; payment = coupon + redemption.",
            "the payments of the cash-flow workings above (contract terms)");
    }
}
