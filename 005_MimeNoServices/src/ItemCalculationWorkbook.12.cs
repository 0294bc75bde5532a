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
        if (section.Find("alvirio.l.ir.up.local") is not { IsInput: true }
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
