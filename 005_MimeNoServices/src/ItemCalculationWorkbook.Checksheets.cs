/*
 * Defines virtual checksheets that lay out valuation rows as cells. Each cell is either a plain
 * value or a formula string built lazily from references to other cells, optionally paired with
 * the cached number the formula should reproduce. The liability sheets, the asset spread-shock
 * sheet and the asset interest-curve sheet also expose a Holds test. Holds recomputes a row's
 * rates, discount factors and present values from interpolated curve nodes and compares them
 * within LiveTolerance or ContractFloor. Formulas reach the VAL workbook through OtherCell and
 * Other, named steps through Step, and same-sheet columns through each class's Cell helper, so the
 * column numbers used in Row, Cell and the totals must stay in step.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    // ── Virtual cells: formulas that keep every cached value verifiable ──────
    private sealed class LiabilityChecksheet(List<LiabilityValuationRow> rows, (double Years, double Rate)[] nodes, CashflowWorkings workings, bool atZero)
    {
        /// <summary>
        /// A row at time zero or earlier must carry a zero rate and a unit factor, and its PV must
        /// equal its cashflow within ContractFloor. A later row must match the rate interpolated
        /// from the nodes, the factor LiabilityFactor gives for that rate and time, and cashflow
        /// times factor.
        /// </summary>
        public bool Holds(LiabilityValuationRow r) => r.TimeYears <= 0
            ? r.BaseDiscountRate == 0 && r.BaseDiscountFactor == 1 && Close(r.CalibratedCashflow, r.BasePv, ContractFloor)
            : Close(Interpolate(nodes, r.TimeYears), r.BaseDiscountRate, LiveTolerance)
                && Close(LiabilityFactor(r.BaseDiscountRate, r.TimeYears), r.BaseDiscountFactor, LiveTolerance)
                && Close(r.CalibratedCashflow * r.BaseDiscountFactor, r.BasePv, ContractFloor);

        /// <summary>
        /// Column 0 holds the node term in years; any other column holds its rate.
        /// </summary>
        public LiveCell Node(int i, int c) => LiveCell.Of(c is 0 ? nodes[i].Years : nodes[i].Rate);

        /// <summary>
        /// Columns are: 0 the 1-based row number, 1 time, 2 cashflow, 3 rate, 4 discount factor, 5
        /// PV, and 6 time times PV, which has a formula but no cached value. Columns 3 to 6 are
        /// formulas over earlier columns of the same row, so this order must not change.
        /// </summary>
        public LiveCell Row(int i, int c)
        {
            var row = rows[i];
            // Time and cashflow link to the workings row when RowOf[i] is zero or more. When the
            // row is unmapped, time is a plain value and the cashflow refers to the named terms
            // cell instead. Without workings, both are plain values.
            return c switch
            {
                0 => LiveCell.Of(i + 1d),
                1 => workings is null || workings.RowOf[i] < 0 ? LiveCell.Of(row.TimeYears)
                    : LiveCell.Calc(x => W(x, workings.RowOf[i], workings.TimeColumn), row.TimeYears),
                2 => workings is null ? LiveCell.Of(row.CalibratedCashflow)
                    : workings.RowOf[i] < 0
                        ? LiveCell.Calc(x => workings.Terms?.Cell(x, "tvog"), row.CalibratedCashflow)
                        : LiveCell.Calc(x => W(x, workings.RowOf[i], workings.PaymentColumn), row.CalibratedCashflow),
                3 => LiveCell.Calc(x => LiabilityRateFormula(x, LiabilityCurve, 1, nodes.Length, Cell(x, i, 1), atZero), row.BaseDiscountRate),
                4 => LiveCell.Calc(x => Join(Cell(x, i, 3), Cell(x, i, 1), (a, b) => $"1/(1+{a})^{b}"), row.BaseDiscountFactor),
                5 => LiveCell.Calc(x => Join(Cell(x, i, 2), Cell(x, i, 4), (a, b) => $"{a}*{b}"), row.BasePv),
                6 => LiveCell.Calc(x => Join(Cell(x, i, 1), Cell(x, i, 5), (a, b) => $"{a}*{b}"), null),
                _ => LiveCell.Of(null)
            };
        }

        /// <summary>
        /// Resolves another column of the same row on the ValuationCashflows sheet.
        /// </summary>
        private static string? Cell(LiveCells x, int i, int column) => x.Cell(ValuationCashflows, i, column);
    }

    /// <summary>
    /// Shock counterpart of the liability sheet, filled through its public fields before use; Holds
    /// reads the up rate from nodes[1] and the down rate from nodes[2].
    /// </summary>
    private sealed class LiabilityShockChecksheet
    {
        public ItemCalculationWorkbook book = null!;
        public CurveType type;
        /// <summary>
        /// Passed to NodesFor together with each scenario's curve nodes.
        /// </summary>
        public double last;
        public (double Years, double Rate)[][] nodes = null!;
        public List<LiabilityValuationRow> rows = null!;
        public bool atZero;

        public (double Years, double Rate)[] Nodes(CurveScenario s) => NodesFor(book.CurveNodes(type, s), last);

        /// <summary>
        /// True when another curve's grid differs in node count, or in any term by more than
        /// LiveTolerance, from nodes[0]. The length test comes first, so nodes[0][i] is never
        /// indexed out of range.
        /// </summary>
        public bool Misaligned((double Years, double Rate)[] other) => other.Length != nodes[0].Length
            || other.Select((p, i) => Close(p.Years, nodes[0][i].Years, LiveTolerance)).Any(same => !same);

        /// <summary>
        /// At time zero or earlier, both shocked rates must be zero and each PV must equal its
        /// cashflow. Later rows are checked against the rates interpolated from nodes[1] and
        /// nodes[2] and the resulting discounted cashflows.
        /// </summary>
        public bool Holds(LiabilityValuationRow r) => r.TimeYears <= 0
            ? r.UpDiscountRate == 0 && r.DownDiscountRate == 0
                && Close(r.UpCashflow, r.UpPv, ContractFloor) && Close(r.DownCashflow, r.DownPv, ContractFloor)
            : Close(Interpolate(nodes[1], r.TimeYears), r.UpDiscountRate, LiveTolerance)
                && Close(Interpolate(nodes[2], r.TimeYears), r.DownDiscountRate, LiveTolerance)
                && Close(r.UpCashflow * LiabilityFactor(r.UpDiscountRate, r.TimeYears), r.UpPv, ContractFloor)
                && Close(r.DownCashflow * LiabilityFactor(r.DownDiscountRate, r.TimeYears), r.DownPv, ContractFloor);

        /// <summary>
        /// Column 0 gives terms from nodes[0]; columns 1, 2 and 3 give rates from nodes[0],
        /// nodes[1] and nodes[2].
        /// </summary>
        public LiveCell Node(int i, int c) => LiveCell.Of(c is 0 ? nodes[0][i].Years : nodes[c - 1][i].Rate);

        public LiveCell Row(int i, int c)
        {
            // A fresh helper per cell binds the row index and row data that the formula lambdas
            // capture.
            var cells = new LiabilityShockRow { sheet = this, i = i, r = rows[i] };
            switch (c)
            {
                case 0: return LiveCell.Of(i + 1d);
                case 1: return LiveCell.Calc(cells.Time, cells.r.TimeYears);
                case 2: return cells.Amount(cells.r.UpCashflow);
                case 3: return cells.Amount(cells.r.DownCashflow);
                case 4: return LiveCell.Calc(cells.UpRate, cells.r.UpDiscountRate);
                case 5: return LiveCell.Calc(cells.DownRate, cells.r.DownDiscountRate);
                case 6: return LiveCell.Calc(cells.UpPv, cells.r.UpPv);
                case 7: return LiveCell.Calc(cells.DownPv, cells.r.DownPv);
                default: return LiveCell.Of(null);
            }
        }
    }

    private sealed partial class LiabilityShockRow
    {
        public int i;
        public LiabilityValuationRow r = null!;
        public LiabilityShockChecksheet sheet = null!;

        public string? Cell(LiveCells x, int column) => x.Cell(AlvirioLiabilityPayments, i, column);

        /// <summary>
        /// A shocked cashflow within LiveTolerance of the calibrated base cashflow links to the VAL
        /// sheet's cashflow column. One that differs is written as a plain value.
        /// </summary>
        public LiveCell Amount(double amount) => !Close(amount, r.CalibratedCashflow, LiveTolerance)
            ? LiveCell.Of(amount)
            : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 2), amount);

        /// <summary>
        /// Time always links to column 1 of the same row on the VAL workbook's ValuationCashflows
        /// sheet.
        /// </summary>
        public string? Time(LiveCells x) => x.OtherCell("VAL", ValuationCashflows, i, 1);
    }

    /// <summary>
    /// Column positions rfr, current, increase and upPv are passed in; increase + 1 is the down
    /// shock and upPv + 1 the down PV. map[i] gives the ValuationCashflows row for asset row i.
    /// </summary>
    private sealed class AssetChecksheet(AssetInvestigation asset, List<ItemDiscountedCashflow> bases, List<ItemDiscountedCashflow> ups, List<ItemDiscountedCashflow> downs, double? flat, (double Years, double Rate)[] nodes, List<AssetValuationRow> rows, int[] map, int rfr, int current, int increase, int upPv, double residual)
    {
        public bool IsAsset(IcsAssetClassificationInput x) => Same(x.AssetId, asset.Input.Id);

        public (AssetValuationRow Row, ItemDiscountedCashflow Base, ItemDiscountedCashflow Up, ItemDiscountedCashflow Down) Zip(AssetValuationRow r, int i)
            => (r, bases[i], ups[i], downs[i]);

        /// <summary>
        /// Worked case: rate 0.05 with a risk-free rate of 0.035 gives a spread of 0.015. The up
        /// rate is then 0.05 plus NdsrUpShock(0.015), and the down rate is computed the same way
        /// with NdsrDownShock.
        /// </summary>
        public bool Holds((AssetValuationRow Row, ItemDiscountedCashflow Base, ItemDiscountedCashflow Up, ItemDiscountedCashflow Down) x)
        {
            var (r, b, u, d) = x;
            // Rows at time zero or earlier fail. So does any base, up or down entry whose time
            // differs by more than 1e-12, or whose amount differs from the row's total cashflow.
            if (r.TimeYears <= 0 || new[] { b, u, d }.Any(p => !Close(p.TimeYears, r.TimeYears, 1e-12) || !Close(p.Amount, r.TotalCashflow, LiveTolerance)))
                return false;
            var rate = r.BaseDiscountRate;
            // A flat reference spread, when set, applies to every row. Otherwise the spread is the
            // row's rate over the risk-free rate interpolated at its time.
            var spread = flat ?? rate - Interpolate(nodes, r.TimeYears);
            var up = rate + NdsrUpShock(spread);
            var down = rate + NdsrDownShock(spread);
            // Shocked PVs are compared with the total cashflow discounted at the shocked rate,
            // within ContractFloor.
            return Close(rate, r.BaseDiscountRate, LiveTolerance)
                && Close(rate, b.DiscountRate, LiveTolerance)
                && Close(up, u.DiscountRate, LiveTolerance)
                && Close(down, d.DiscountRate, LiveTolerance)
                && Close(r.TotalCashflow / Math.Pow(1 + up, r.TimeYears), u.LocalPv, ContractFloor)
                && Close(r.TotalCashflow / Math.Pow(1 + down, r.TimeYears), d.LocalPv, ContractFloor);
        }

        public LiveCell Node(int i, int c) => LiveCell.Of(c is 0 ? nodes[i].Years : nodes[i].Rate);

        public LiveCell Row(int i, int c)
        {
            var row = rows[i];
            if (c == 0) return LiveCell.Of(i + 1d);
            if (c == 1) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 1), row.TimeYears);
            if (c == 2) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 2), row.TotalCashflow);
            if (c == 3) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 4), row.BaseDiscountRate);
            // The risk-free column interpolates the IcsRfrCurve nodes at the time held in column
            // 1.
            if (c == rfr) return LiveCell.Calc(x => InterpolationFormula(x, IcsRfrCurve, 1, nodes.Length, Cell(x, i, 1)), null);
            // With a flat spread, the current-spread cell refers to the reference-spread step;
            // otherwise it is rate minus risk-free.
            if (c == current)
                return flat.HasValue
                    ? LiveCell.Calc(x => x.Step("ics.ndsr.refspread"), flat)
                    : LiveCell.Calc(x => Join(Cell(x, i, 3), Cell(x, i, rfr), (a, b) => a + "-" + b), null);
            // The up shock is 75% of the absolute spread, held between 0.004 and 0.015. A spread
            // of 0.01 gives 0.0075, 0.03 is capped at 0.015, and 0.002 is raised to 0.004.
            if (c == increase)
                return LiveCell.Calc(x => Cell(x, i, current) is { } a ? "MAX(0.004,MIN(0.015,0.75*ABS(" + a + ")))" : null, null);
            // The down shock is minus 75% of the absolute spread with no bounds, so 0.01 gives
            // -0.0075.
            if (c == increase + 1)
                return LiveCell.Calc(x => Cell(x, i, current) is { } a ? "-0.75*ABS(" + a + ")" : null, null);

            // Any column not matched above is treated as a PV column. upPv uses the up shock and
            // any other the down shock, with the cached value taken from the matching up or down
            // entry.
            var shock = c == upPv ? increase : increase + 1;
            return LiveCell.Calc(x => Join(Cell(x, i, 2), Cell(x, i, 3), Cell(x, i, shock), Cell(x, i, 1),
                (p, rt, sh, t) => $"{p}/(1+{rt}+{sh})^{t}"), c == upPv ? ups[i].LocalPv : downs[i].LocalPv);
        }

        /// <summary>
        /// The column total of the payments sheet is multiplied by the VAL FX cell, and the
        /// residual step is added when residual is nonzero. Returns null when any part cannot be
        /// resolved.
        /// </summary>
        public string? Total(LiveCells x, int column)
        {
            var a = x.Total(IcsNdsrPayments, column);
            var b = x.Other("VAL", "val.a.fx");
            if (a is null || b is null) return null;
            if (residual != 0)
            {
                var c = x.Step("ics.ndsr.residual");
                return c is null ? null : $"{a}*{b}+{c}";
            }
            return a + "*" + b;
        }

        public string? UpTotal(LiveCells x) => Total(x, upPv);

        /// <summary>
        /// The down PV column sits directly after the up PV column.
        /// </summary>
        public string? DownTotal(LiveCells x) => Total(x, upPv + 1);

        private static string? Cell(LiveCells x, int i, int column) => x.Cell(IcsNdsrPayments, i, column);
    }

    /// <summary>
    /// Holds treats nodes[0] as the reference curve and nodes[1] to nodes[3] as three shocked
    /// curves; flows holds the matching lists, with flows[0] as the base. n supplies the terms
    /// shown in column 0.
    /// </summary>
    private sealed class AssetTotalsChecksheet(List<ItemDiscountedCashflow> trace, List<AssetValuationRow> rows, IcsCurveSet curves, AssetInvestigation asset, double last, (double Years, double Rate)[][] nodes, List<ItemDiscountedCashflow>[] flows, double fx, double difference, (double Years, double Rate)[] n, int[] map)
    {
        public List<ItemDiscountedCashflow> ForScenario(string s) => trace.Where(x => x.Scenario == s).ToList();

        /// <summary>
        /// Entries are paired with rows by index, so a list with a different count cannot be
        /// checked.
        /// </summary>
        public bool Misfits(List<ItemDiscountedCashflow> f) => f.Count != rows.Count;

        public (double Years, double Rate)[] Nodes(IcsCurveType t) => NodesFor(IcsNodes(curves, asset.Input.Currency, t), last);

        public bool Misaligned((double Years, double Rate)[] other) => other.Length != nodes[0].Length
            || other.Select((p, i) => Close(p.Years, nodes[0][i].Years, LiveTolerance)).Any(same => !same);

        public bool Holds(int i)
        {
            var r = rows[i];
            // Rows at time zero or earlier fail, as does any list whose entry differs in time by
            // more than 1e-12 or in amount from the row.
            if (r.TimeYears <= 0 || flows.Any(f => !Close(f[i].TimeYears, r.TimeYears, 1e-12) || !Close(f[i].Amount, r.TotalCashflow, LiveTolerance)))
                return false;
            var rate = r.BaseDiscountRate;
            if (!Close(rate, r.BaseDiscountRate, LiveTolerance) || !Close(rate, flows[0][i].DiscountRate, LiveTolerance))
                return false;
            var riskFree = Interpolate(nodes[0], r.TimeYears);
            for (var d = 1; d < 4; d++)
            {
                // Each shocked rate adds the change from the reference curve to the shocked curve
                // at the row's time: rate 0.05, reference 0.03 and shocked curve 0.04 give 0.06.
                var shocked = rate + Interpolate(nodes[d], r.TimeYears) - riskFree;
                if (!Close(shocked, flows[d][i].DiscountRate, LiveTolerance)
                    || !Close(r.TotalCashflow / Math.Pow(1 + shocked, r.TimeYears), flows[d][i].LocalPv, ContractFloor))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Local PVs are summed, converted at fx, and the difference is subtracted: PVs 60 and 40
        /// at fx 1.2 with a difference of 2 give 118.
        /// </summary>
        public double Total(List<ItemDiscountedCashflow> f) => f.Sum(x => x.LocalPv) * fx - difference;

        public LiveCell Node(int i, int c) => LiveCell.Of(c is 0 ? n[i].Years : nodes[c - 1][i].Rate);

        public LiveCell Row(int i, int c)
        {
            var row = rows[i];
            switch (c)
            {
                case 0: return LiveCell.Of(i + 1d);
                case 1: return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 1), row.TimeYears);
                case 2: return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 2), row.TotalCashflow);
                case 3: return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 4), row.BaseDiscountRate);
                // Columns 4 to 7 interpolate the first to fourth curves of IcsInterestCurves at
                // the row's time.
                case 4 or 5 or 6 or 7: return LiveCell.Calc(x => InterpolationFormula(x, IcsInterestCurves, c - 4 + 1, n.Length, Cell(x, i, 1)), null);
                case 8: return Pv(1, 5);
                case 9: return Pv(2, 6);
                case 10: return Pv(3, 7);
                default: return LiveCell.Of(null);
            }

            // The PV is the cashflow over (1 + rate + shocked curve − column-4 curve), raised to
            // the time in column 1. Scenarios 1, 2 and 3 pair with curve columns 5, 6 and 7.
            LiveCell Pv(int scenario, int column) => LiveCell.Calc(x => Join(Cell(x, i, 2), Cell(x, i, 3), Cell(x, i, column), Cell(x, i, 4),
                (p, r, s, b) => $"{p}/(1+{r}+{s}-{b})^{Cell(x, i, 1)}"), flows[scenario][i].LocalPv);
        }

        /// <summary>
        /// Computes the payment-sheet column total times the VAL FX cell, less the recon step when
        /// difference is nonzero, matching Total.
        /// </summary>
        public string? TotalFormula(LiveCells x, int column)
        {
            var a = x.Total(IcsInterestPayments, column);
            var b = x.Other("VAL", "val.a.fx");
            if (a is null || b is null) return null;
            if (difference != 0)
            {
                var c = x.Step("ics.ir.recon");
                return c is null ? null : $"{a}*{b}-{c}";
            }
            return a + "*" + b;
        }

        /// <summary>
        /// Columns 8, 9 and 10 hold the three shocked PVs.
        /// </summary>
        public string? FirstShockTotal(LiveCells x) => TotalFormula(x, 8);

        public string? SecondShockTotal(LiveCells x) => TotalFormula(x, 9);

        public string? ThirdShockTotal(LiveCells x) => TotalFormula(x, 10);

        private static string? Cell(LiveCells x, int i, int column) => x.Cell(IcsInterestPayments, i, column);
    }

    private sealed class ItemValuationChecksheet(List<ItemValuationPayment> rows, double baseValue, List<string> currencies, double residual, string baseKey)
    {
        public LiveCell Row(int i, int c)
        {
            var p = rows[i];
            // Columns 3 to 5 and 8 are plain inputs. Columns 6, 7 and 9 are formulas for the
            // discount factor, local PV and reporting PV.
            switch (c)
            {
                // Scenario keys other than Base are shown through Shock.
                case 0: return LiveCell.Of(p.Scenario == "Base" ? "Base" : Shock(p.Scenario));
                case 1: return LiveCell.Of(ItemReportSheet.Plain(p.Component));
                case 2: return LiveCell.Of(p.Currency);
                case 3: return LiveCell.Of(p.TimeYears);
                case 4: return LiveCell.Of(p.Amount);
                case 5: return LiveCell.Of(p.DiscountRate);
                case 6: return LiveCell.Calc(x => Join(Cell(x, i, 5), Cell(x, i, 3), (r, t) => $"1/(1+{r})^{t}"), p.DiscountFactor);
                case 7: return LiveCell.Calc(x => Join(Cell(x, i, 4), Cell(x, i, 6), (a, f) => $"{a}*{f}"), p.LocalPv);
                case 8: return LiveCell.Of(p.ReportingFx);
                case 9: return LiveCell.Calc(x => Join(Cell(x, i, 7), Cell(x, i, 8), (a, f) => $"{a}*{f}"), p.LocalPv * p.ReportingFx);
                default: return LiveCell.Of(null);
            }
        }

        /// <summary>
        /// Returns the reporting-currency PV for one exact scenario key; shock keys take the form
        /// currency:kind, as Base builds them.
        /// </summary>
        public double Sum(string scenario) => rows.Where(p => p.Scenario == scenario).Sum(p => p.LocalPv * p.ReportingFx);

        /// <summary>
        /// Each currency's loss is baseValue minus its scenario sum plus residual, and the losses
        /// are subtracted from baseValue. Base 100, sums 98 and 97, residual 1 give 100 − (1 + 2) =
        /// 97; with no currencies the result is baseValue.
        /// </summary>
        public double Base(string kind) => baseValue - currencies.Sum(c => baseValue - (Sum(c + ":" + kind) + residual));

        public string? Model(LiveCells x) => Join(x.Step(baseKey), x.Step("ics.ir.model"), (b, m) => b + "-" + m);

        /// <summary>
        /// Formula form of Base: returns null when the base, residual or any currency's reference
        /// is missing.
        /// </summary>
        public string? Check(LiveCells x, string kind)
        {
            var b = x.Step(baseKey);
            var res = x.Step("ics.ir.residual");
            if (b is null || res is null) return null;
            var terms = currencies.Select(c => Ref(x, Shock(c + ":" + kind)) is { } r ? $"({b}-({r}+{res}))" : null).ToList();
            return terms.Any(p => p is null) ? null : b + "-(" + string.Join("+", terms) + ")";
        }

        /// <summary>
        /// Resolves references into the IcsDerivativePayments sheet.
        /// </summary>
        private static string? Cell(LiveCells x, int i, int column) => x.Cell(IcsDerivativePayments, i, column);
    }
}
