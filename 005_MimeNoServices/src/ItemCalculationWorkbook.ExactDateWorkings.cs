using System.Text.Json;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>The workings shown on a cash flow explanation: the opening notional, the scheduled
/// principal, the prepayment (and the prepayment rate it is taken from for a loan paying one), the
/// interest, the principal repaid, the notional at the end, and what those cash flows are worth,
/// each cell the formula that defines it. A floating coupon also names its index — the forward
/// rate of the market swap curve built from that curve's discount factors, or the fixing for a
/// period that has already begun; under a PSA ramp a loan's prepayment rate rises in a straight
/// line with its age to a plateau at 30 months.</summary>
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private CashflowWorkings? ExactDateWorkings(AssetInput a,
        List<AssetCashflowDetail> details, int[] map)
    {
        if (a.MaturityDate is not { } maturity) return null;
        var valuation = Run.ValuationDate.Date;
        // A frequency of zero or below is treated as one coupon a year, so the month step below
        // never divides by zero.
        var frequency = Math.Max(1, a.CouponFrequency);
        // Months between coupon dates: 12 for frequency 1, 6 for 2, 3 for 4. Frequencies that do
        // not divide 12 round down, for example 5 gives 2.
        var iterations = Math.Max(1, 12 / frequency);
        var endOfMonth = CouponSchedule.UsesEndOfMonthRule(a, maturity.Date);
        var schedule = CouponDates(maturity.Date, iterations, endOfMonth);
        // Each coupon date must pair with one of the application's payments by position; if the
        // counts differ, no row can be matched and the workings are dropped.
        if (schedule.Count != details.Count)
        {
            WorkingsTrace?.Invoke($"{a.Id}: {schedule.Count} coupon dates for {details.Count} payments");
            return null;
        }

        // A blank convention is read as ACT/ACT ICMA, the same default DayCountNote then
        // describes.
        var convention = string.IsNullOrWhiteSpace(a.DayCountConvention)
            ? "ACT/ACT ICMA" : a.DayCountConvention.Trim();
        var terms = new WorkTermList()
            .Date("valuation", "Valuation date", valuation)
            .Date("maturity", "Maturity date", maturity.Date)
            .Amount("notional", "Notional", a.Notional)
            .Rate("coupon", "Coupon rate (a year)", a.CouponRate)
            .Number("frequency", "Coupons a year", frequency)
            .Add("daycount", "Day count convention", convention, "@");

        var columns = new WorkColumns();
        var dates = DatedSchedule(columns, terms, details, maturity.Date,
            schedule, iterations, endOfMonth, accrualStart: true, timeFromCouponDate: false);

        // The day count fraction of the convention the application applied, read from the two
        // coupon dates.
        var (fractionFormula, fractionValue) = DayCountFormula(convention, frequency);
        // The day count cell reads the accrual start and coupon date of its own row; when the
        // convention has no formula, the column falls back to the application's accrual years.
        var fraction = columns.Add(new WorkColumn
        {
            Header = "Day count fraction", Format = ExplanationFormat.Number,
            Formula = fractionFormula is null ? null : (x, r) =>
                W(x, r, dates.AccrualStart) is { } s && W(x, r, dates.CouponDate) is { } e &&
                    terms.Cell(x, "frequency") is { } f
                    ? fractionFormula(s, e, f) : null,
            Value = fractionValue is null ? null
                : (r, v) => fractionValue(v(r, dates.AccrualStart), v(r, dates.CouponDate)),
            Application = r => details[r].AccrualYears,
        });
        // These values are captured once so the Value lambdas below compare and multiply with the
        // same figures the term cells hold.
        var notional = terms.Value("notional");
        var couponRate = terms.Value("coupon");
        var maturityDate = terms.Value("maturity");
        var coupon = columns.Add(new WorkColumn
        {
            Header = "Coupon", Unit = a.Currency,
            Formula = (x, r) => terms.Cell(x, "notional") is { } n && terms.Cell(x, "coupon") is { } c
                && W(x, r, fraction) is { } f ? $"{n}*{c}*{f}" : null,
            Value = (r, v) => notional * couponRate * v(r, fraction),
            Application = r => details[r].CouponCashflow,
        });
        var principal = columns.Add(new WorkColumn
        {
            Header = "Redemption", Unit = a.Currency,
            Formula = (x, r) => W(x, r, dates.CouponDate) is { } d && terms.Cell(x, "maturity") is { } m
                && terms.Cell(x, "notional") is { } n ? $"IF({d}={m},{n},0)" : null,
            Value = (r, v) => v(r, dates.CouponDate) == maturityDate ? notional : 0.0,
            Application = r => details[r].PrincipalCashflow,
        });
        var payment = columns.Add(new WorkColumn
        {
            Header = "Payment", Unit = a.Currency,
            Formula = (x, r) => W(x, r, coupon) is { } c && W(x, r, principal) is { } p
                ? $"{c}+{p}" : null,
            Value = (r, v) => v(r, coupon) + v(r, principal),
            Application = r => details[r].TotalCashflow,
        });
        return Finish(terms, columns, details, map, dates.Time, payment, "Contract terms", TermsNote,
            "Cash flows from the contract terms — coupons on the exact dates and the notional at maturity",
            "Coupon dates run back from the maturity date " + iterations + " months at a " +
            "time (EDATE; EOMONTH under the end-of-month rule); each coupon accrues from the coupon " +
            "date before it. " +
            "Day count fraction: " + DayCountNote(convention) + ". A payment date moved to a " +
            "business day, and a coupon the seller keeps because settlement is in its ex-coupon " +
            "period (0), are inputs. " +
            "Coupon = notional × coupon rate × day count fraction; redemption = the notional on the " +
            "maturity date; payment = coupon + redemption.",
            "the payments of the cash-flow workings above (contract terms)");
    }

    /// <summary>The day count fraction as a spreadsheet formula and as a value: two OLE Automation
    /// date serials to one. The formula also takes the frequency cell, which ACT/ACT ICMA alone
    /// reads.</summary>
    private static (Func<string, string, string, string>? Formula, Func<double, double, double>? Value)
        DayCountFormula(string convention, int frequency) =>
        convention.Trim().ToUpperInvariant().Replace("ACTUAL", "ACT").Replace("FIXED", "F") switch
        {
            "ACT/360" => ((s, e, _) => $"({e}-{s})/360",
                (s, e) => e > s ? (e - s) / 360.0 : 0.0),
            "ACT/365" or "ACT/365F" => ((s, e, _) => $"({e}-{s})/365",
                (s, e) => e > s ? (e - s) / 365.0 : 0.0),
            "ACT/ACT" or "ACT/ACT ICMA" => ((_, _, f) => $"1/{f}",
                (s, e) => e > s ? (e - s) / Math.Max(1.0, e - s) / frequency : 0.0),
            "30E/360" or "EUROBOND BASIS" => ((s, e, _) =>
                $"((YEAR({e})-YEAR({s}))*360+(MONTH({e})-MONTH({s}))*30+" +
                "MIN(DAY(" + e + "),30)-MIN(DAY(" + s + "),30))/360",
                (s, e) =>
                {
                    (int y1, int m1, int d1) = FromSerial(s);
                    (int y2, int m2, int d2) = FromSerial(e);
                    // For a regular period of 30 days, for example 15 January to 15 February, this
                    // gives (0 × 360 + 1 × 30 + 15 − 15) ÷ 360 = 0.0833.
                    return e <= s ? 0.0
                        : ((y2 - y1) * 360 + (m2 - m1) * 30 + Math.Min(d2, 30) -
                            Math.Min(d1, 30)) / 360.0;
                }),
            _ => (null, null),
        };

    /// <summary>The day count fraction in words.</summary>
    private static string DayCountNote(string convention) =>
        convention.Trim().ToUpperInvariant().Replace("ACTUAL", "ACT").Replace("FIXED", "F") switch
        {
            "ACT/360" => "days in the period ÷ 360",
            "ACT/365" or "ACT/365F" => "days in the period ÷ 365",
            "ACT/ACT" or "ACT/ACT ICMA" =>
                "1 ÷ coupons a year for a regular period (ACT/ACT ICMA)",
            "30E/360" or "EUROBOND BASIS" =>
                "30E/360: (360 × years + 30 × months + days, each day capped at 30) ÷ 360",
            _ => convention + ", as the application calculates it (an input)",
        };

    private static LiveTable? WorkingsTable(string anchor, string title,
        string note, IReadOnlyList<WorkColumn> columns, int rows,
        int paymentColumn, Func<int, double> payment, int timeColumn, Func<int, double> time)
    {
        // With no rows, no table is built.
        if (rows == 0) return null;
        var count = columns.Count;
        var values = new double[rows, count];
        // True where a cell holds the application's figure instead of its formula.
        var entered = new bool[rows, count];

        // Reads outside the grid give NaN instead of throwing, so a value that depends on them is
        // not finite and loses its formula.
        double ValueAt(int r, int c) => r < 0 || r >= rows || c < 0 || c >= count ? double.NaN : values[r, c];

        void Fill(int r, int c)
        {
            var column = columns[c];
            var application = column.Application?.Invoke(r);
            var value = column.Value?.Invoke(r, ValueAt) ?? double.NaN;
            var plain = column.Plain?.Invoke(r) ?? false;
            // A formula is kept only if the column has one, the row is not plain, and the
            // recomputed value is finite and agrees with the application's figure within the
            // tolerance; a mismatch is traced and the cell shows the application's figure.
            var useFormula = column.Formula != null && !plain && double.IsFinite(value);
            if (useFormula && application is { } expected && !Close(value, expected, WorkTolerance))
            {
                useFormula = false;
                WorkingsTrace?.Invoke($"{title} | {column.Header} row {r + 1}: formula {value:R} application {expected:R}");
            }
            // Without a formula the cell holds the application's figure; a plain row with none
            // keeps the computed value, anything else is NaN and shows as an empty cell.
            if (!useFormula) value = application ?? (plain ? value : double.NaN);
            entered[r, c] = !useFormula && !plain;
            values[r, c] = value;
        }

        // The columns that count back are filled from the last row up, then every other column
        // row by row.
        for (var column = 0; column < count; column++)
            if (columns[column].Backward)
                for (var row = rows - 1; row >= 0; row--) Fill(row, column);
        // Backward columns are already complete here, so a forward column in any row can read a
        // backward column's value in any row.
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < count; column++)
                if (!columns[column].Backward) Fill(row, column);

        // The table is shown only if every row's rebuilt payment and time agree with the
        // application within WorkTolerance; a single mismatch drops the whole table rather than
        // show a figure that disagrees.
        for (var row = 0; row < rows; row++)
            if (!Close(values[row, paymentColumn], payment(row), WorkTolerance) ||
                !Close(values[row, timeColumn], time(row), WorkTolerance))
            {
                WorkingsTrace?.Invoke($"{title} | row {row + 1}: payment {values[row, paymentColumn]:R} vs {payment(row):R}, time {values[row, timeColumn]:R} vs {time(row):R}");
                return null;
            }

        // A column counts as input only if every row is entered or plain and at least one row is
        // entered; an all-plain column does not.
        var inputColumn = Enumerable.Range(0, count)
            .Select(c => Enumerable.Range(0, rows).All(r => entered[r, c] || (columns[c].Plain?.Invoke(r) ?? false))
                && Enumerable.Range(0, rows).Any(r => entered[r, c]))
            .ToArray();
        // NaN and infinities are empty cells; a date column holds OLE Automation serials and
        // shows them as dates.
        object? CellValue(int r, int c) => !double.IsFinite(values[r, c]) ? null
            : columns[c].Date ? DateTime.FromOADate(values[r, c]) : values[r, c];
        var live = Enumerable.Range(0, count).Select(c => new LiveColumn(
            columns[c].Header, columns[c].Format, columns[c].Unit, false, inputColumn[c], columns[c].Date)).ToList();
        return new LiveTable(WorkTable, anchor, title, live, rows, (row, column) =>
        {
            var definition = columns[column];
            if (definition.Plain?.Invoke(row) ?? false) return LiveCell.Of(CellValue(row, column));
            // An entered figure inside an input column is an ordinary value; elsewhere it is
            // flagged as entered in place of the column's formula.
            if (entered[row, column])
                return inputColumn[column] ? LiveCell.Of(CellValue(row, column)) : LiveCell.Entered(CellValue(row, column));
            return LiveCell.Calc(x => definition.Formula(x, row), CellValue(row, column));
        })
        { Note = note };
    }

    /// <summary>Formats a number as plain text, as <see cref="LiveCells"/> writes it.</summary>
    private static string N(double value) => LiveCells.Number(value);

    /// <summary>The OLE Automation date serial of a date, as a spreadsheet holds it.</summary>
    private static double Serial(DateTime date) => date.Date.ToOADate();

    /// <summary>The date of an OLE Automation date serial.</summary>
    private static DateTime FromSerial(double serial) => DateTime.FromOADate(serial).Date;

    /// <summary><paramref name="months"/> months after a date serial — on the last day of the
    /// month under the end-of-month rule, clipped to the month's length otherwise.</summary>
    private static double MonthsFrom(double serial, int months, bool endOfMonth)
    {
        // AddMonths already clips to the month's length, for example 31 January plus one month
        // gives 28 or 29 February; the end-of-month rule then moves the date to the month's last
        // day.
        var from = FromSerial(serial).AddMonths(months);
        return Serial(endOfMonth
            ? new DateTime(from.Year, from.Month, DateTime.DaysInMonth(from.Year, from.Month))
            : from);
    }

    /// <summary><paramref name="months"/> months before <paramref name="date"/> as a spreadsheet
    /// formula: EOMONTH under the end-of-month rule, EDATE otherwise.</summary>
    private static string MonthsFormula(string date, string months, bool endOfMonth) =>
        endOfMonth ? $"EOMONTH({date},-{months})" : $"EDATE({date},-{months})";

    /// <summary>One cell of <see cref="WorkTable"/> as a formula reference, or null where there is
    /// none.</summary>
    private static string? W(LiveCells x, int row, int column) => x.Cell(WorkTable, row, column);

    /// <summary>The workings of a liability's cash flows: none for cash flows supplied as inputs;
    /// otherwise a linked, non-life or life component projection, or a simple run-off, worked out
    /// again from its own terms.</summary>
    private CashflowWorkings? LiabilityWorkings(LiabilityInvestigation liability,
        IReadOnlyList<LiabilityValuationRow> payments)
    {
        var l = liability.Input;
        // Cash flows supplied as inputs have no terms to work from, so no workings are built.
        if (CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource))
        {
            WorkingsTrace?.Invoke(l.Id + ": supplied cash flows");
            return null;
        }

        try
        {
            if (LiabilityCashflowBasis.UsesComponentTerms(l))
            {
                var valuation = LiabilityCashflowBasis.Resolve(Run, l, CurveScenario.Base);
                // Only the insurance component projection is worked out here; any other basis
                // falls through to the simple run-off.
                if (valuation.Basis == "Insurance component projection")
                {
                    var insurance = IcsLiabilityCashflowProjection.Prepare(
                        Run, l, CurveScenario.Base);
                    // A linked product is checked before the archetype name, so a linked contract
                    // never reaches the non-life or life workings.
                    if (LiabilityProductModel.IsLinked(l.InsuranceTerms))
                        return LinkedWorkings(l, insurance, payments);
                    var product = l.InsuranceTerms.ProductArchetype.Trim();
                    bool Is(string name) => product.Equals(name, StringComparison.OrdinalIgnoreCase);
                    // The archetype is compared without regard to case and after trimming; any
                    // name other than the two non-life provisions is worked as life.
                    return Is("Non-life premium provision") ||
                        Is("Non-life claims provision")
                            ? NonLifeWorkings(l, insurance.Points, payments)
                            : LifeWorkings(l, insurance.Points, payments);
                }
            }

            return RunoffWorkings(l, payments);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or OverflowException or IndexOutOfRangeException)
        {
            WorkingsTrace?.Invoke($"{l.Id}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    private static int[]? LiabilityRows(string id, IReadOnlyList<LiabilityValuationRow> payments,
        int rows, Func<int, double> time, Func<int, double> amount)
    {
        var map = new int[payments.Count];
        for (var p = 0; p < payments.Count; p++)
        {
            var payment = payments[p];
            // A time-value-of-options line maps to -1, since no projection row holds it.
            if (IsTvog(payment)) map[p] = -1;
            else
            {
                // A payment matches the first row whose time lies within ContractFloor and whose
                // amount agrees within 1e-12; FirstOrDefault returns -1 when no row fits.
                map[p] = Enumerable.Range(0, rows).FirstOrDefault(r =>
                    Math.Abs(time(r) - payment.TimeYears) < ContractFloor &&
                    Close(amount(r), payment.CalibratedCashflow, 1e-12), -1);
                // One unmatched payment drops the whole map, so a partial mapping is never used.
                if (map[p] < 0)
                {
                    WorkingsTrace?.Invoke($"{id}: payment {p + 1} is not a row of the projection");
                    return null;
                }
            }
        }
        return map;
    }

    // A time-value-of-options line is added at time 0 and is not a row of the projection.
    private static bool IsTvog(LiabilityValuationRow row) => row.TimeYears <= 0 &&
        row.EventType.StartsWith("Time value of options", StringComparison.Ordinal);

    private static void AddTvog(WorkTermList terms, LiabilityInput l)
    {
        var cost = LiabilityCashflowBasis.TvogAddOn(l);
        // A cost within 1e-12 of zero adds no term, so the terms list shows the add-on only when
        // there is one.
        if (Math.Abs(cost) > 1e-12)
            terms.Amount("tvog", "Time value of options and guarantees (added at time 0)", cost);
    }
}
