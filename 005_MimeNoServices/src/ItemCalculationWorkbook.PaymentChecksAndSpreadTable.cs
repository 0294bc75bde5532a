/*
 * Builds the cells and formula text for workbook sheets that check payments: BMA payments against
 * curve nodes, contract payments, valuation cash flows, up and down shocked payments, and a spread
 * factor table. Each cell is either a literal or a formula built through LiveCells references plus
 * the value to show with it. Rows whose index in map is non-negative link their time, amounts or
 * FX to the matching row on the "VAL" ValuationCashflows sheet, and amounts link only when they
 * agree within tolerance. Totals sum a PV column and then append an FX cell or an adjustment term.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private sealed partial class BmaPaymentsChecksheet
    {
        /// <summary>
        /// Node set 0 is the base curve, and Item1 is its time.
        /// </summary>
        internal bool MatchesBaseNodeTime((double T, double Rate) p, int i) => Close(p.T, nodes[0][i].Item1, LiveTolerance);

        internal bool PaymentHolds(BmaPayment r)
        {
            // At time zero or earlier a payment holds only on a liability sheet, with all three
            // rates zero and each PV equal to its undiscounted amount within ContractFloor.
            if (r.Time <= 0) return liability && r.BaseRate == 0 && r.UpRate == 0 && r.DownRate == 0 && Close(r.Base, r.BasePv, ContractFloor) && Close(r.Up, r.UpPv, ContractFloor) && Close(r.Down, r.DownPv, ContractFloor);
            // rr holds the base, up and down node sets, each interpolated at the payment time and
            // shifted by the spread; each rate is then compared, and so is each amount times its
            // liability factor against the recorded PV.
            var rr = nodes.Select(n => Interpolate(n, r.Time) + spread).ToArray();
            return Close(rr[0], r.BaseRate, LiveTolerance) && Close(rr[1], r.UpRate, LiveTolerance) && Close(rr[2], r.DownRate, LiveTolerance) && Close(r.Base * LiabilityFactor(rr[0], r.Time), r.BasePv, ContractFloor) && Close(r.Up * LiabilityFactor(rr[1], r.Time), r.UpPv, ContractFloor) && Close(r.Down * LiabilityFactor(rr[2], r.Time), r.DownPv, ContractFloor);
        }

        /// <summary>
        /// Returns -1 when no valuation row has the same time within 1e-12; when several match, the
        /// first one wins.
        /// </summary>
        internal int ValuationRowIndex(BmaPayment r) => valuationRows.FindIndex(v => Close(v.Item1, r.Time, 1e-12));

        /// <summary>
        /// map[i] is checked before indexing because a negative entry marks a payment with no
        /// valuation row.
        /// </summary>
        internal bool MatchesValuationAmount(int i, double amount) => map[i] >= 0 && Close(amount, valuationRows[map[i]].Item2, LiveTolerance);

        internal bool AllAmountsMatchValuation(BmaPayment r, int i) => MatchesValuationAmount(i, r.Base) && MatchesValuationAmount(i, r.Up) && MatchesValuationAmount(i, r.Down);

        /// <summary>
        /// Column 0 is the time from the base nodes, and column c ≥ 1 is the rate from node set
        /// c-1, so columns 1 to 3 hold the base, up and down rates.
        /// </summary>
        internal LiveCell NodeCell(int i, int c) => LiveCell.Of(c == 0 ? nodes[0][i].Item1 : nodes[c - 1][i].Item2);

        /// <summary>
        /// Columns run in this order: a 1-based row number, the time, the paid amounts in columns 2
        /// to rate-1, the rates in columns rate to pv-1, then the PVs from pv.
        /// </summary>
        internal LiveCell PaymentCell(int i, int c)
        {
            var r = rows[i];
            if (c == 0) return LiveCell.Of(i + 1d);
            // The time refers to the VAL sheet only when the payment was matched to a valuation
            // row.
            if (c == 1) return map[i] < 0 ? LiveCell.Of(r.Time) : LiveCell.Calc(cells => cells.OtherCell("VAL", ValuationCashflows, map[i], timeColumn), r.Time);
            // On a single sheet every paid column shows Base; otherwise paid[0] selects Base,
            // paid[1] selects Up, and any other column selects Down.
            if (c >= 2 && c < rate) return Link(single ? r.Base : c == paid[0] ? r.Base : c == paid[1] ? r.Up : r.Down);
            // The shown rate excludes the spread because the PV formula adds the spread cell back;
            // the second argument is the column's position in the rate block plus one.
            if (c < pv) return LiveCell.Calc(cells => LiabilityRateFormula(cells, BmaCurves, c - rate + 1, nodes[0].Length, At(cells, 1), atZero), (c - rate) switch { 0 => r.BaseRate - spread, 1 => r.UpRate - spread, _ => r.DownRate - spread });
            // PV columns pv, pv+1 and pv+2 map to base, up and down, and any later column also
            // falls to down.
            var scenario = c - pv;
            var factor = scenario switch { 0 => r.BasePv, 1 => r.UpPv, _ => r.DownPv };
            return LiveCell.Calc(cells =>
            {
                var spreadCell = spreadKey == null ? null : cells.Other("VAL", spreadKey);
                // A spread key whose VAL cell is missing makes the whole formula null rather than
                // leaving the spread out.
                if (spreadKey != null && spreadCell == null) return null;
                var plus = spreadCell == null ? "" : "+" + spreadCell;
                // With paid 100, rate 0.03, spread 0 and time 2 this evaluates to 100/1.03^2 ≈
                // 94.26.
                return Join(At(cells, paid[scenario]), At(cells, rate + scenario), At(cells, 1), (p, rt, t) => $"{p}/(1+{rt}{plus})^{t}");
            }, factor);

            string At(LiveCells x, int column) => x.Cell(BmaPayments, i, column);
            // A scenario amount that differs from its valuation amount stays a literal, so it is
            // never replaced by the VAL figure.
            LiveCell Link(double amount) => !MatchesValuationAmount(i, amount) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], paymentColumn), amount);
        }

        /// <summary>
        /// Multiplies a PV column total by the VAL FX cell, and yields null if either part is
        /// missing.
        /// </summary>
        string FxTotal(LiveCells x, int column) => Join(x.Total(BmaPayments, column), x.Other("VAL", fxKey), (total, r) => total + "*" + r);

        internal string BaseTotal(LiveCells x) => FxTotal(x, pv);

        internal string UpTotal(LiveCells x) => FxTotal(x, pv + 1);

        internal string DownTotal(LiveCells x) => FxTotal(x, pv + 2);
    }

    private sealed class CurvePointFilter
    {
        public CurveScenario scenario;
        public BmaPaymentsChecksheet sheet;

        /// <summary>
        /// Currency is trimmed and compared case-insensitively; regime, curve type and scenario
        /// must match exactly.
        /// </summary>
        internal bool Matches(CurvePoint p) => p.Regime == sheet.book.Run.Regime && p.CurveType == sheet.curveType && p.Scenario == scenario && string.Equals(p.Currency?.Trim(), sheet.currency, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ContractPaymentsChecksheet
    {
        public double bmaAdjustment;
        public ItemValuationEvidence e;
        public ItemCalculationWorkbook book;
        /// <summary>
        /// Holds the valuation row indexes already claimed, so two payments cannot match the same
        /// row.
        /// </summary>
        public HashSet<int> used;
        public List<ContractPayment> valuationRows;
        public int[] map;
        public List<ContractPayment> rows;
        public int fxColumn;
        public bool single;
        public int[] paidColumns;
        public int pv;
        public int rate;
        public List<string> currencies;
        public bool live;
        public Dictionary<string, (double Time, double Rate)[][]> curves;
        public ContractKeys keys;
        public bool recalibrated;
        public double adjustment;

        /// <summary>
        /// Uses a 1e-12 tolerance, so tiny float noise does not count as a different adjustment.
        /// </summary>
        internal bool DiffersFromBmaAdjustment(ItemValuationScenario x) => !Close(x.FixedAdjustment, bmaAdjustment, 1e-12);

        /// <summary>
        /// Keeps the spot points for this regime, scenario and currency, sorts them by tenor and
        /// hands them to NodesFor together with last.
        /// </summary>
        internal (double Time, double Rate)[] SpotNodes(string currency, CurveScenario scenario, double last) => NodesFor(e.PricingCurves.Where(p => p.Regime == book.Run.Regime && p.CurveType == CurveType.Spot && p.Scenario == scenario && string.Equals(p.Currency?.Trim(), currency, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.TenorYears).Select(p => (p.TenorYears, p.Rate)).ToArray(), last);

        internal bool MatchesValuationBase(int i, double amount) => map[i] >= 0 && Close(amount, valuationRows[map[i]].Base, LiveTolerance);

        internal bool AllAmountsMatchValuation(ContractPayment r, int i) => MatchesValuationBase(i, r.Base) && MatchesValuationBase(i, r.Up) && MatchesValuationBase(i, r.Down);

        /// <summary>
        /// Columns run in this order: label, time, currency, the paid amounts up to fxColumn, FX,
        /// the rates from rate to pv-1, then the base, up and down PVs from pv.
        /// </summary>
        internal LiveCell PaymentCell(int i, int c)
        {
            var r = rows[i];
            if (c == 0) return Linked(0, r.Label);
            if (c == 1) return Linked(1, r.Time);
            if (c == 2) return LiveCell.Of(r.Currency);
            // Up or down amounts equal to the valuation base also link to VAL column 3.
            if (c < fxColumn) return Paid(single ? r.Base : c == paidColumns[0] ? r.Base : c == paidColumns[1] ? r.Up : r.Down);
            // FX links to VAL column 4 only when the row is matched and both FX values agree.
            if (c == fxColumn) return map[i] < 0 || !Close(r.Fx, valuationRows[map[i]].Fx, LiveTolerance) ? LiveCell.Of(r.Fx) : Linked(4, r.Fx);
            if (c < pv)
            {
                var rateValue = (c - rate) switch { 0 => r.BaseRate, 1 => r.UpRate, _ => r.DownRate };
                var curve = currencies.IndexOf(r.Currency);
                // A rate becomes a formula only in live mode, for a known currency and a time
                // strictly above zero; !(r.Time > 0) also sends NaN to the literal.
                return !live || curve < 0 || !(r.Time > 0) ? LiveCell.Of(rateValue) : LiveCell.Calc(cells => InterpolationFormula(cells, CurveTable(BmaCurves, curve), c - rate + 1, curves[r.Currency][0].Length, At(cells, 1)), rateValue);
            }
            var scenario = c - pv;
            var factor = scenario switch { 0 => r.BasePv, 1 => r.UpPv, _ => r.DownPv };
            // MAX(0,t) makes past payments undiscounted. For example, paid 200, rate 0.05, time 1
            // and FX 1.2 give 200/1.05*1.2 ≈ 228.57.
            return LiveCell.Calc(cells => Join(At(cells, paidColumns[scenario]), At(cells, rate + scenario), At(cells, 1), At(cells, fxColumn), (p, rt, t, f) => $"{p}/(1+{rt})^MAX(0,{t})*{f}"), factor);

            string At(LiveCells x, int column) => x.Cell(BmaPayments, i, column);
            LiveCell Linked(int column, object value) => map[i] < 0 ? LiveCell.Of(value) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], column), value);
            LiveCell Paid(double amount) => !MatchesValuationBase(i, amount) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 3), amount);
        }

        /// <summary>
        /// Gives the VAL value minus the base PV total, so a zero shows that the two agree.
        /// </summary>
        internal string ValuationGapFormula(LiveCells x) => Join(x.Other("VAL", keys.Value), x.Total(BmaPayments, pv), (value, total) => value + "-" + total);

        /// <summary>
        /// A recalibrated sheet adds its own "adjustment" footer; otherwise a zero adjustment
        /// leaves the bare total, and any other value adds the VAL adjustment cell. A missing
        /// reference gives null.
        /// </summary>
        string AdjustedTotal(LiveCells x, int column)
        {
            var total = x.Total(BmaPayments, column);
            if (total == null) return null;
            if (recalibrated)
            {
                var a = x.Footer(BmaPayments, "adjustment");
                return a == null ? null : total + "+" + a;
            }
            if (adjustment == 0) return total;
            var addition = x.Other("VAL", keys.Adjustment);
            return addition == null ? null : total + "+" + addition;
        }

        internal string BaseTotal(LiveCells x) => AdjustedTotal(x, pv);

        internal string UpTotal(LiveCells x) => AdjustedTotal(x, pv + 1);

        internal string DownTotal(LiveCells x) => AdjustedTotal(x, pv + 2);
    }

    private sealed class ValuationRowMatch
    {
        public ContractPayment r;
        public ContractPaymentsChecksheet sheet;

        /// <summary>
        /// Label and currency use exact, case-sensitive equality, and time is compared within
        /// 1e-12.
        /// </summary>
        internal bool Matches(int j) => !sheet.used.Contains(j) && sheet.valuationRows[j].Label == r.Label && Close(sheet.valuationRows[j].Time, r.Time, 1e-12) && sheet.valuationRows[j].Currency == r.Currency;
    }

    private sealed class ValuationCashflowsSheet
    {
        public List<ContractPayment> rows;
        public List<string> currencies;
        public Dictionary<string, (double Time, double Rate)[]> curves;
        public ContractKeys keys;
        public Func<ExplanationStep, bool> itemStepFilter;

        /// <summary>
        /// Columns 0 to 4 are literals, 5 is the base rate, 6 the discount factor and 7 the PV as
        /// amount times factor times FX; any other column is empty.
        /// </summary>
        internal LiveCell Cell(int i, int c)
        {
            var r = rows[i];
            var curve = currencies.IndexOf(r.Currency);
            return c switch
            {
                0 => LiveCell.Of(r.Label),
                1 => LiveCell.Of(r.Time),
                2 => LiveCell.Of(r.Currency),
                3 => LiveCell.Of(r.Base),
                4 => LiveCell.Of(r.Fx),
                5 => curves != null && curve >= 0 && r.Time > 0 ? LiveCell.Calc(x => InterpolationFormula(x, CurveTable("val.ccurve", curve), 1, curves[r.Currency].Length, At(x, 1)), r.BaseRate) : LiveCell.Of(r.BaseRate),
                6 => LiveCell.Calc(x => Join(At(x, 5), At(x, 1), (a, b) => $"1/(1+{a})^MAX(0,{b})"), r.BaseDf),
                7 => LiveCell.Calc(x => Join(At(x, 3), At(x, 6), At(x, 4), (a, b, f) => $"{a}*{b}*{f}"), r.BasePv),
                _ => LiveCell.Of(null)
            };

            string At(LiveCells x, int column) => x.Cell(ValuationCashflows, i, column);
        }

        /// <summary>
        /// An ordinal prefix match on the model key followed by ".item".
        /// </summary>
        internal bool IsItemStep(ExplanationStep s) => s.Key.StartsWith(keys.Model + ".item", StringComparison.Ordinal);
    }

    private sealed class AlvirioShockedPayments
    {
        public Dictionary<string, (double Time, double Rate)[]> upCurves;
        public Dictionary<string, (double Time, double Rate)[]> downCurves;
        public List<ContractPayment> rows;
        public List<string> currencies;
        public bool live;
        public double adjustment;
        public ContractKeys keys;

        /// <summary>
        /// Lengths are compared first, and the || short-circuit keeps the indexed time comparison
        /// within range.
        /// </summary>
        internal bool GridsDiffer(string c) => upCurves[c].Length != downCurves[c].Length || upCurves[c].Select((p, i) => Close(p.Time, downCurves[c][i].Time, LiveTolerance)).Any(same => !same);

        /// <summary>
        /// Row i links straight to VAL row i with no map, so rows must follow the valuation cash
        /// flow order.
        /// </summary>
        internal LiveCell Cell(int i, int c)
        {
            var r = rows[i];
            var curve = currencies.IndexOf(r.Currency);
            return c switch
            {
                0 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 0), r.Label),
                1 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 1), r.Time),
                2 => LiveCell.Of(r.Currency),
                3 => Shocked(r.Up),
                4 => Shocked(r.Down),
                5 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 4), r.Fx),
                6 => Rate(1, r.UpRate),
                7 => Rate(2, r.DownRate),
                8 => Discounted(3, 6, r.UpPv),
                9 => Discounted(4, 7, r.DownPv),
                _ => LiveCell.Of(null)
            };

            string At(LiveCells x, int column) => x.Cell(AlvirioContractPayments, i, column);
            // Shocked amounts equal to the base link to the VAL base amount, and any other amount
            // stays literal.
            LiveCell Shocked(double amount) => !Close(amount, r.Base, LiveTolerance) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 3), amount);
            // Curve table columns 1 and 2 hold the up and down rates.
            LiveCell Rate(int column, double rate) => !live || curve < 0 || !(r.Time > 0) ? LiveCell.Of(rate) : LiveCell.Calc(x => InterpolationFormula(x, CurveTable("alvirio.ccurve", curve), column, upCurves[r.Currency].Length, At(x, 1)), rate);
            // Gives payment / (1+rate)^MAX(0,time) * FX, with FX taken from column 5.
            LiveCell Discounted(int payment, int rate, double fallback) => LiveCell.Calc(x => Join(At(x, payment), At(x, rate), At(x, 1), At(x, 5), (p, rt, t, f) => $"{p}/(1+{rt})^MAX(0,{t})*{f}"), fallback);
        }

        internal string ShockedTotal(LiveCells x, int column)
        {
            var t = x.Total(AlvirioContractPayments, column);
            if (t == null) return null;
            // A zero adjustment leaves the bare total; otherwise the VAL adjustment cell is added,
            // and null is returned if it is missing.
            if (adjustment == 0) return t;
            var value = x.Other("VAL", keys.Adjustment);
            return value == null ? null : t + "+" + value;
        }

        internal string UpTotal(LiveCells x) => ShockedTotal(x, 8);

        internal string DownTotal(LiveCells x) => ShockedTotal(x, 9);
    }

    private sealed class InputStepFilter
    {
        public ExplanationReport report;
        public string regime;
        public ExplanationSection section;

        /// <summary>
        /// Returns false when the regime has no plan.
        /// </summary>
        internal bool HasFormula(string key) => report.Plans.TryGetValue(regime, out var p) && p.Formulas.ContainsKey(key);

        internal bool IsPlainInput(string k)
        {
            var s = section.Find(k);
            // A step counts as a plain input only when it is marked as input, has a value and no
            // plan formula overrides it.
            return s is { IsInput: true, Value: not null } && !HasFormula(k);
        }
    }

    private sealed class SpreadTableSection
    {
        public ExplanationGroup group;
        public ExplanationStep itemCqs;
        public ItemCalculationWorkbook book;
        public int cqs;
        public double f;
        public double t;
        public double av;
        public double bv;
        public double an;
        public double cp;
        public SpreadParameter selected;
        public bool drives;
        public int offset;
        public List<SpreadParameter> table;
        public int top;
        public string duration;
        public bool open;
        public SectionPlan plan;
        public ExplanationStep cqsStep;

        /// <summary>
        /// Takes the first input step whose label ends with the suffix, using ordinal comparison.
        /// </summary>
        internal ExplanationStep InputStep(string suffix) => group.Steps.FirstOrDefault(s => s.Label.EndsWith(suffix, StringComparison.Ordinal) && s.IsInput);

        internal string ItemCqsCell(LiveCells x) => x.Step(itemCqs.Key);

        /// <summary>
        /// Every band bound and coefficient is compared within LiveTolerance, while regime and CQS
        /// must match exactly.
        /// </summary>
        internal bool MatchesSelectedBand(SpreadParameter p) => p.Regime == book.Run.Regime && p.Cqs == cqs && Close(p.DurationFrom, f, LiveTolerance) && Close(p.DurationTo, t, LiveTolerance) && Close(p.A, av, LiveTolerance) && Close(p.B, bv, LiveTolerance) && Close(p.Anchor, an, LiveTolerance) && Close(p.Cap, cp, LiveTolerance);

        /// <summary>
        /// Treatments are compared trimmed and case-insensitively; two null treatments count as
        /// equal.
        /// </summary>
        internal bool SameTreatment(SpreadParameter p) => p.Regime == book.Run.Regime && string.Equals(p.Treatment?.Trim(), selected.Treatment?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A driving CQS shows every row; otherwise only rows of the selected CQS are shown.
        /// </summary>
        internal bool InTable(SpreadParameter p) => drives || p.Cqs == cqs;

        /// <summary>
        /// Column c-offset selects the field: -1 for CQS, 0 to 4 for from, to, A, B and anchor, and
        /// anything higher for cap.
        /// </summary>
        internal LiveCell TableCell(int i, int c) => LiveCell.Of((c - offset) switch { -1 => table[i].Cqs, 0 => table[i].DurationFrom, 1 => table[i].DurationTo, 2 => table[i].A, 3 => table[i].B, 4 => table[i].Anchor, _ => table[i].Cap });

        /// <summary>
        /// Assumes rows for a CQS are contiguous and sorted by upper bound. If that CQS starts at
        /// row 4 with upper bounds 5, 10 and 15, years 7 gives row 5; years 20 gives row 7 when
        /// open but is capped at row 6 when closed.
        /// </summary>
        internal string RowFormula(LiveCells x) => Join(x.Column(AlvirioSpreadTable, 0), x.Column(AlvirioSpreadTable, 2), x.Footer(AlvirioSpreadTable, "cqs"), x.Step(duration), (q, upper, step, years) => open ? $"MATCH({step},{q},0)+COUNTIFS({q},{step},{upper},\"<\"&{years})" : $"MATCH({step},{q},0)+MIN(COUNTIF({q},{step}),COUNTIFS({q},{step},{upper},\"<\"&{years})+1)-1");

        /// <summary>
        /// Uses reference identity, so an equal-valued copy of the selected parameter does not
        /// count.
        /// </summary>
        internal bool IsSelected(SpreadParameter p) => ReferenceEquals(p, selected);

        /// <summary>
        /// With column 1 holding 5, 10 and 15, years 7 gives 2; years 20 gives 4 when open and is
        /// capped at 3 when closed.
        /// </summary>
        internal string BandCountFormula(LiveCells x) => Join(x.Column(AlvirioSpreadTable, 1), x.Step(duration), (range, years) => open ? $"COUNTIF({range},\"<\"&{years})+1" : $"MIN(ROWS({range}),COUNTIF({range},\"<\"&{years})+1)");

        internal bool IsSelectedParameter(SpreadParameter p) => ReferenceEquals(p, selected);

        internal void LinkFactorStep(ExplanationStep step, int column)
        {
            // The step reads its factor from the table column at the row given by the "row"
            // footer.
            plan.Formulas[step.Key] = x => Join(x.Column(AlvirioSpreadTable, column + offset), x.Footer(AlvirioSpreadTable, "row"), (range, row) => $"INDEX({range},{row})");
            plan.Notes[step.Key] = "Factor table above, on the row that applies";
        }

        internal bool UsesCqsStep(ExplanationStep st) => st.Operands.Any(o => o.StepKey == cqsStep.Key);
    }

    private sealed class CqsNumberFormula
    {
        public string shownKey;
        public SpreadTableSection section;

        internal string Formula(LiveCells x)
        {
            var v = x.Step(shownKey);
            // Strips the "CQS" text, reads the number and caps it at top, so "CQS9" with top 6
            // gives 6; a missing cell gives null.
            return v == null ? null : $"MIN(VALUE(SUBSTITUTE({v},\"CQS\",\"\")),{section.top.ToString(CultureInfo.InvariantCulture)})";
        }
    }
}
