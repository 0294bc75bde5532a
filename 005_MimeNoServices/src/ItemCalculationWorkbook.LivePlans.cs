using System.Text.Json;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Builds the workbook that explains, number by number, how one item was measured: the
/// inputs the item arrived with are recorded as they were received, and each figure
/// afterwards is a live formula taking the inputs and the earlier figures as arguments —
/// added, multiplied, divided, maxed, or moved along the risk-free curve; the discount
/// factors are that curve read at the contract's own payment times, the same way for
/// every asset type.
/// </summary>
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// The pricing model's own cashflow table for a contract valued through an analytical pricer: its payments in
    /// each currency, discounted on the curves they are discounted on, each present value carried to the reporting
    /// currency — the way the run's contracts tab values a rate swap, payment by payment.
    /// </summary>
    private SectionPlan? ContractValuationPlan(
        List<ContractPayment> rows,
        ContractKeys keys,
        ExplanationSection section)
    {
        // Without a reported model value there is nothing for the payment table to add up to, so
        // no plan is made.
        var model = section.Find(keys.Model);
        if (model is not { Value: { } reported })
            return null;

        // the proof first: the file's own discount factors are this curve's and every present value is its product.
        if (!rows.All(r => Close(LiabilityFactor(r.BaseRate, r.Time), r.BaseDf, LiveTolerance)
                             && Close(r.Base * r.BaseDf * r.Fx, r.BasePv, ContractFloor))
            || !Close(rows.Sum(r => r.BasePv), reported, WorkTolerance))
        {
            // If any discount factor, any present value or the total fails to match what the file
            // recorded, no plan is made. The section then keeps its recorded figures rather than
            // formulas that would reach a different number.
            return null;
        }

        // ContractCurves fills this with each currency's curve type, which the curve table titles
        // use. Keys match regardless of letter case.
        var scenarios = new Dictionary<string, CurveType>(StringComparer.OrdinalIgnoreCase);
        var curves = ContractCurves(rows, CurveScenario.Base, r => r.BaseRate, scenarios);

        // The ordinal sort fixes the table order, so index c and the name CurveTable builds from
        // it are the same on every run. When ContractCurves gives null, no curve tables are drawn
        // and the payment table keeps its discount rates as inputs.
        var curveOrder = curves?.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList() ?? [];
        var plan = new SectionPlan();

        for (var c = 0; c < curveOrder.Count; c++)
        {
            // This is only reached when curveOrder is non-empty, which means curves was not null.
            var nodes = curves![curveOrder[c]];
            plan.Tables.Add(new LiveTable(
                CurveTable("val.ccurve", c),
                keys.Model,
                $"Discount curve — {curveOrder[c]}, {CurveWords(scenarios[curveOrder[c]])}, base (Interest curves tab)",
                [
                    new LiveColumn("Tenor (years)", ExplanationFormat.Number, "", false, true, false),
                    new LiveColumn("Discount rate", ExplanationFormat.Percent, "", false, true, false)
                ],
                nodes.Length,
                (i, col) => LiveCell.Of(col == 0 ? nodes[i].Tenor : nodes[i].Rate))
            {
                Note = "Input: the curve the payments in this currency are discounted at; a payment between two tenors takes the straight-line rate between them."
            });
        }

        // Columns are numbered from 0: label, time, currency, payment, exchange rate, rate,
        // factor, present value. The present value is therefore column 7, the column the model
        // total below sums.
        plan.Tables.Add(new LiveTable(
            ValuationCashflows,
            keys.Model,
            $"{keys.Table}, each discounted and converted to the reporting currency",
            [
                new LiveColumn(keys.LabelHeader, ExplanationFormat.Text, "", false, false, false),
                new LiveColumn("Time (years)", ExplanationFormat.Number, "", false, true, false),
                new LiveColumn("Currency", ExplanationFormat.Text, "", false, false, false),
                new LiveColumn("Payment (local)", ExplanationFormat.Amount, "", false, true, false),
                new LiveColumn("Exchange rate", ExplanationFormat.Ratio, "", false, true, false),
                new LiveColumn("Discount rate", ExplanationFormat.Percent, "", false, curves == null, false),
                new LiveColumn("Discount factor", ExplanationFormat.Ratio, "", false, false, false),
                new LiveColumn("Present value", ExplanationFormat.Amount, MoneyUnit, true, false, false)
            ],
            rows.Count,
            (i, c) =>
            {
                var r = rows[i];
                var curve = curveOrder.IndexOf(r.Currency);
                string? At(LiveCells x, int column) => x.Cell(ValuationCashflows, i, column);
                // A payment after time 0 whose currency has a curve reads its rate off it; the
                // factor and present value are formulas on the row.
                return c switch
                {
                    0 => LiveCell.Of(r.Label),
                    1 => LiveCell.Of(r.Time),
                    2 => LiveCell.Of(r.Currency),
                    3 => LiveCell.Of(r.Base),
                    4 => LiveCell.Of(r.Fx),
                    5 => curves != null && curve >= 0 && r.Time > 0
                        ? LiveCell.Calc(x => InterpolationFormula(x, CurveTable("val.ccurve", curve), 1, curves[r.Currency].Length, At(x, 1)), r.BaseRate)
                        : LiveCell.Of(r.BaseRate),
                    6 => LiveCell.Calc(x => Join(At(x, 5), At(x, 1), (a, b) => $"1/(1+{a})^MAX(0,{b})"), r.BaseDf),
                    7 => LiveCell.Calc(x => Join(At(x, 3), At(x, 6), At(x, 4), (a, b, f) => $"{a}*{b}*{f}"), r.BasePv),
                    _ => LiveCell.Of(null)
                };
            })
        {
            Note =
                "Payments: the cashflows the pricing model projects from the contract terms, in each payment's "
                + "currency (inputs). "
                + (curves == null
                    ? "Discount rates: the rates of the curves the contract is priced on (inputs). "
                    : "Each discount rate is read from the curve of the payment's currency above. ")
                + "Discount factor = 1 ÷ (1 + rate)^time; present value = payment × discount factor × exchange rate."
        });

        // the repeated appendix makes a second place to carry a value from — the step ships as the supporting sheet
        // or as an appendix, both the same formatted read-back — and the cashflow table is the sheet's own bullets
        plan.OmitTables.Add(keys.Table);
        // These step keys are dropped from the section so each figure is drawn in one place only,
        // the cashflow table.
        foreach (var formula in new[] { "val.cf.amount", "val.cf.df", "val.cf.fx", "val.cf.pv" })
            plan.Omit.Add(formula);
        foreach (var table in section.Steps.Where(s => s.Key.StartsWith(keys.Model + ".item", StringComparison.Ordinal)))
            plan.Omit.Add(table.Key);

        // The number 7 is the present value column of ValuationCashflows. Adding or reordering a
        // column above means changing it.
        plan.Formulas[keys.Model] = x => x.Total(ValuationCashflows, 7);
        plan.Notes[keys.Model] = "Sum of the present values in the cashflow table";

        return plan;
    }

    private static string CurveWords(CurveType type)
    {
        return type switch
        {
            CurveType.RFR => "risk-free curve",
            CurveType.RFRVA => "risk-free curve with the volatility adjustment",
            CurveType.MarketSwap => "market swap curve",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// The contract under each of its two shocked curve sets at once (Arts. 166/167), every payment carried at the
    /// present value the pricing model itself carried, all of it discounted on the model's own curves. A payment the
    /// model projects differently under a shock is an input; a floating coupon follows the shocked curve instead.
    /// </summary>
    private SectionPlan? ContractAlvirioPlan(
        List<ContractPayment> rows,
        ContractKeys keys,
        ExplanationSection section,
        double upValue,
        double downValue,
        double adjustment)
    {
        // Only steps recorded as inputs can be replaced by formulas. A shocked value the section
        // already computes is left as it is.
        if (section.Find(keys.Up) is not { IsInput: true } || section.Find(keys.Down) is not { IsInput: true })
            return null;

        if (!rows.All(r => Close(LiabilityFactor(r.UpRate, r.Time), r.UpDf, LiveTolerance)
                             && Close(LiabilityFactor(r.DownRate, r.Time), r.DownDf, LiveTolerance)
                             && Close(r.Up * r.UpDf * r.Fx, r.UpPv, ContractFloor)
                             && Close(r.Down * r.DownDf * r.Fx, r.DownPv, ContractFloor))
            || !Close(rows.Sum(r => r.UpPv) + adjustment, upValue, WorkTolerance)
            || !Close(rows.Sum(r => r.DownPv) + adjustment, downValue, WorkTolerance))
        {
            // Both shocked totals must reconcile, each with the calibration adjustment added. One
            // mismatch drops the whole plan.
            return null;
        }

        // Both shocks write into the same map. A currency's curve type is taken to be the same
        // under the upward and the downward curve.
        var scenarios = new Dictionary<string, CurveType>(StringComparer.OrdinalIgnoreCase);
        var upCurves = ContractCurves(rows, CurveScenario.Up, r => r.UpRate, scenarios);
        // The downward curves are only read when the upward ones exist. The rates become live only
        // when both exist.
        var downCurves = upCurves == null
            ? null
            : ContractCurves(rows, CurveScenario.Down, r => r.DownRate, scenarios);
        var live = upCurves != null && downCurves != null;
        var currencies = live
            ? upCurves!.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList()
            : [];

        // A currency whose upward and downward curves differ in node count or tenors cannot share
        // one tenor column, and falls back to input rates for every currency, not just that one.
        // A row never mixes a live rate with an input rate.
        if (live && currencies.Any(c => upCurves![c].Length != downCurves![c].Length
                || upCurves[c].Select((p, i) => Close(p.Tenor, downCurves[c][i].Tenor, LiveTolerance)).Any(same => !same)))
        {
            live = false;
            currencies = [];
        }

        var plan = new SectionPlan();

        for (var c = 0; c < currencies.Count; c++)
        {
            // Tenors come from the upward curve alone. Row i of the downward curve is taken to sit
            // at the same tenor.
            var up = upCurves![currencies[c]];
            var down = downCurves![currencies[c]];
            plan.Tables.Add(new LiveTable(
                CurveTable("alvirio.ccurve", c),
                keys.Up,
                "Shocked curves — " + currencies[c] + ", " + CurveWords(scenarios[currencies[c]]),
                [
                    new LiveColumn("Tenor (years)", ExplanationFormat.Number, "", false, true, false),
                    new LiveColumn("After the upward shock", ExplanationFormat.Percent, "", false, true, false),
                    new LiveColumn("After the downward shock", ExplanationFormat.Percent, "", false, true, false)
                ],
                up.Length,
                (i, col) => LiveCell.Of(col switch
                {
                    0 => up[i].Tenor,
                    1 => up[i].Rate,
                    _ => down[i].Rate
                })) { Note = "Input: the curves after the Art 166 upward and Art 167 downward shocks." });
        }

        plan.Tables.Add(new LiveTable(
            AlvirioContractPayments,
            keys.Up,
            "Each payment projected and discounted on the shocked curves",
            [
                new LiveColumn(keys.LabelHeader, ExplanationFormat.Text, "", false, false, false),
                new LiveColumn("Time (years)", ExplanationFormat.Number, "", false, false, false),
                new LiveColumn("Currency", ExplanationFormat.Text, "", false, false, false),
                new LiveColumn("Payment after the upward shock (local)", ExplanationFormat.Amount, "", false, false, false),
                new LiveColumn("Payment after the downward shock (local)", ExplanationFormat.Amount, "", false, false, false),
                new LiveColumn("Exchange rate", ExplanationFormat.Ratio, "", false, false, false),
                new LiveColumn("Rate, upward shock", ExplanationFormat.Percent, "", false, !live, false),
                new LiveColumn("Rate, downward shock", ExplanationFormat.Percent, "", false, !live, false),
                new LiveColumn("Present value, upward shock", ExplanationFormat.Amount, MoneyUnit, true, false, false),
                new LiveColumn("Present value, downward shock", ExplanationFormat.Amount, MoneyUnit, true, false, false)
            ],
            rows.Count,
            (i, c) =>
            {
                var r = rows[i];
                var curve = currencies.IndexOf(r.Currency);
                string? At(LiveCells x, int column) => x.Cell(AlvirioContractPayments, i, column);
                // An unshocked amount equal to the base cash flow is linked to it; only a changed
                // amount is written as a value.
                LiveCell Shocked(double amount) => !Close(amount, r.Base, LiveTolerance) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, i, 3), amount);
                // Both shock columns use the upward curve's node count, which the check above
                // holds to the downward grid.
                LiveCell Rate(int column, double rate) => !live || curve < 0 || !(r.Time > 0) ? LiveCell.Of(rate) : LiveCell.Calc(x => InterpolationFormula(x, CurveTable("alvirio.ccurve", curve), column, upCurves![r.Currency].Length, At(x, 1)), rate);
                LiveCell Discounted(int payment, int rate, double fallback) => LiveCell.Calc(x => Join(At(x, payment), At(x, rate), At(x, 1), At(x, 5), (p, rt, t, f) => $"{p}/(1+{rt})^MAX(0,{t})*{f}"), fallback);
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
            })
        {
            Note =
                "Times, exchange rates and base payments come from the cashflow table of the Valuation sheet; "
                + "a payment the model projects differently under a shock (a floating coupon follows the shocked "
                + "curve) is an input. "
                + (live
                    ? "Each rate is read from the shocked curve of the payment's currency above. "
                    : "Rates: the shocked curves at each payment's time (inputs). ")
                + "Present value = payment ÷ (1 + rate)^time × exchange rate; the value after a shock adds the "
                + "calibration adjustment of the Valuation sheet, held fixed."
        });

        // A zero adjustment leaves out the "+ adjustment" term, so neither the formula nor its
        // note mentions a step that is not drawn.
        var tail = adjustment == 0d ? " (table above)" : " (table above) + calibration adjustment (Valuation sheet)";
        // Columns 8 and 9 are the upward and downward present values of AlvirioContractPayments. Both
        // numbers move if a column is added before them.
        // A missing total or adjustment cell leaves the step without a formula rather than with a
        // partial sum.
        string? Adjusted(LiveCells x, int column)
        {
            var t = x.Total(AlvirioContractPayments, column);
            if (t == null) return null;
            if (adjustment == 0d) return t;
            var value = x.Other("VAL", keys.Adjustment);
            return value == null ? null : t + "+" + value;
        }
        plan.Formulas[keys.Up] = x => Adjusted(x, 8)!;
        plan.Notes[keys.Up] = "Sum of the present values after the upward shock" + tail;
        plan.Formulas[keys.Down] = x => Adjusted(x, 9)!;
        plan.Notes[keys.Down] = "Sum of the present values after the downward shock" + tail;

        return plan;
    }

    /// <summary>
    /// Builds the formula plans for the regime sections whose steps read a fact or a curve every
    /// section shares — the point where the value in the file and the value recomputed here must agree.
    /// </summary>
    private void BuildLivePlans(ExplanationReport report)
    {
        if (_explanation == null)
            return;

        if (Asset is { } asset)
        {
            if (_explanation.Section("VAL") is { } val)
            {
                var plan = ValuationPlan(asset, val);
                if (plan != null)
                    report.Plans["VAL"] = plan;
            }

            // The regime sections refer to figures on the Valuation sheet. Each is only planned
            // once a valuation plan exists.
            if (_explanation.Section("ALVIRIO") is { } alvirio && report.Plans.ContainsKey("VAL"))
            {
                var plan = AlvirioAssetPlan(asset, alvirio);
                if (plan != null)
                {
                    report.Plans["ALVIRIO"] = plan;
                    // An ALVIRIO plan that draws its own tables is marked self-contained.
                    // NeedsSupportingSheets then returns false for it.
                    if (plan.Tables.Count > 0)
                        _selfContained.Add("ALVIRIO");
                }
            }

            if (_explanation.Section("ICS") is { } ics && report.Plans.ContainsKey("VAL"))
            {
                var plan = IcsAssetPlan(asset, ics);
                if (plan != null)
                    report.Plans["ICS"] = plan;
            }

            if (_explanation.Section("BSCR") is { } bscr && report.Plans.ContainsKey("VAL"))
            {
                var plan = BermudaAssetPlan(asset, bscr);
                if (plan != null)
                    report.Plans["BSCR"] = plan;
            }
        }
        else if (Liability is { } liability)
        {
            BuildLiabilityPlans(liability, report);
        }
        else if (Derivative != null || Sft != null)
        {
            BuildContractPlans(report);
        }

        // This runs for assets, liabilities and contracts alike. Plan creates the BSCR plan if
        // none exists yet.
        if (_explanation.Section("BSCR") is { } bermudaSection)
            BermudaEquityTypes(bermudaSection, Plan(report, "BSCR"));

        // Linking runs after the regime plans, so a formula a plan already gave a step is kept
        // (TryAdd).
        LinkRepeatedChoices(report);
        // Slopes are added last, once every plan, including ones Plan created, has its final curve
        // tables.
        foreach (var plan in report.Plans.Values)
        {
            for (var i = 0; i < plan.Tables.Count; i++)
            {
                if (IsCurveTable(plan.Tables[i].Name))
                    plan.Tables[i] = LiveTable.WithSlopes(plan.Tables[i]);
            }
        }

        // a choice a sheet made on its own tab — a pillar's credit factors taken from a look-through — is the
        // same choice of an appendix, so a step that reads it says so once, pointing at the tab
        if (Asset is not null)
        {
            if (_explanation.Section("ICS") is { } icsSection)
                IcsCreditFactorPlan(icsSection, Plan(report, "ICS"));
            if (_explanation.Section("BSCR") is { } bscrSection)
                BermudaFactorPlan(bscrSection, Plan(report, "BSCR"));
        }
    }

    /// <summary>The curve tables the yield-slope pass draws their long end on — the sheet and the appendix copies of both.</summary>
    private static bool IsCurveTable(string name)
        => name is ValuationCurve or AlvirioCurves or IcsRfrCurve or IcsInterestCurves or BmaCurves or LiabilityCurve or WorkInflationCurve or AlvirioLiabilityCurves
        || name.StartsWith("bscr.curve.", StringComparison.Ordinal)
        || name.StartsWith("val.ccurve.", StringComparison.Ordinal)
        || name.StartsWith("alvirio.ccurve.", StringComparison.Ordinal);

    /// <summary>
    /// Re-points every step that carries over a choice an earlier section recorded in its inputs at that
    /// section, so the same choice is drawn once. A step this pass has already given a formula of its
    /// own keeps it.
    /// </summary>
    private void LinkRepeatedChoices(ExplanationReport report)
    {
        foreach (var (section, step, from, words) in RepeatedChoices)
        {
            if (_explanation?.Section(section)?.Find(step) is not { } used
                || used.Format != ExplanationFormat.Text
                || _explanation.Section(section)?.Find(from) is not { Format: ExplanationFormat.Text } earlier
                || !string.Equals(used.Text, earlier.Text, StringComparison.Ordinal))
            {
                continue;
            }

            var plan = Plan(report, section);
            // TryAdd never overwrites. A step that already has a formula keeps it, and its note is
            // left unchanged too.
            if (plan.Formulas.TryAdd(used.Key, x => x.Step(earlier.Key)))
                plan.Notes[used.Key] = words;
        }
    }

    private static SectionPlan Plan(ExplanationReport report, string regime)
        => report.Plans.TryGetValue(regime, out var plan) ? plan : report.Plans[regime] = new SectionPlan();

    /// <summary>
    /// The pillar's equity charge uses the correlation of the section's one type when the pillar has
    /// only one; otherwise the portfolio is worked from the components and each component is this.
    /// </summary>
    private static void BermudaEquityTypes(ExplanationSection section, SectionPlan plan)
    {
        // The key must be exactly one character longer than the prefix, e.g. "bscr.eq.type1".
        // Longer keys such as "bscr.eq.type1.x" are excluded.
        var types = section.Steps.Where(s => s.Key.StartsWith("bscr.eq.type", StringComparison.Ordinal) && s.Key.Length == "bscr.eq.type".Length + 1).ToList();
        // The type's value must equal the charge to within 1e-12 relative. Only then can the step
        // be shown as a plain reference to it.
        if (types.Count != 1 || types[0] is not { IsInput: true, Value: { } type } || section.Find("bscr.eq.charge") is not { Value: { } charge } || !Close(type, charge, 1e-12))
            return;

        plan.Formulas[types[0].Key] = x => x.Step("bscr.eq.charge");
        plan.Notes[types[0].Key] = "The item's equity charge (above), all of it of this type; the portfolio combines the four types with the equity correlation matrix";
    }

    /// <summary>
    /// Whether a section's steps carry the same values as supporting sheets that feed back into it.
    /// Steps a surviving sheet mirrors are not drawn again as appendices: checking the sheet checks
    /// the steps, because the steps' formulas are the sheet's own formulas.
    /// </summary>
    private bool NeedsSupportingSheets(ExplanationReport report, string regime)
    {
        // The checks are ordered: forced appendices win, then self-contained regimes, then a
        // section that is missing or was not written.
        if (_appendices)
            return true;
        if (_selfContained.Contains(regime))
            return false;
        if (_explanation?.Section(regime) is not { } section || !report.Wrote(regime))
        {
            return true;
        }

        var curves = regime switch
        {
            "ALVIRIO" => (string[])["alvirio.ir.up.local", "alvirio.ir.down.local", "alvirio.l.ir.up.local", "alvirio.l.ir.down.local"],
            "ICS" => ["ics.ir.mr.value", "ics.ir.up.value", "ics.ir.down.value", "ics.ndsr.up.value", "ics.ndsr.down.value", "ics.ce", "ics.ce.pv"],
            "BSCR" => ["bscr.int.base.value", "bscr.int.up.value", "bscr.int.down.value"],
            _ => []
        };

        // a fund has none of the item's own payments to repeat, and each placement's are drawn by its own sheets
        if (Asset is { IsFund: true })
            return false;

        // Supporting sheets are needed only when at least one curve-driven step is computed rather
        // than recorded.
        var riskFree = curves.Any(k => section.Find(k) is { IsInput: false });
        var cashflows = regime switch
        {
            "ICS" => _snapshot.IcsCashflows.Count > 0 || _snapshot.IcsNdsrCashflows.Count > 0 || _snapshot.IcsDerivativeValuation.Reconciled && _snapshot.IcsDerivativeValuation.Payments.Count > 0,
            "BSCR" => _snapshot.BermudaValuation.Reconciled && _snapshot.BermudaValuation.Payments.Count > 0,
            _ => true
        };

        // For ALVIRIO the cashflow condition is always true, so only the curve steps decide.
        return riskFree && cashflows;
    }

    /// <summary>The run's curve of the item's currency for one curve type and scenario, at its nodes, by tenor.</summary>
    private (double Tenor, double Rate)[] CurveNodes(CurveType type, CurveScenario scenario)
        => Run.Curves
            .Where(p => p.Regime == Run.Regime && p.CurveType == type && p.Scenario == scenario
                        && string.Equals(p.Currency?.Trim(), _currency?.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.TenorYears)
            .Select(p => (p.TenorYears, p.Rate))
            .ToArray();

    /// <summary>The curve's nodes up to one past the first node at or beyond the last payment time; all of them when none reaches it.</summary>
    private static (double Tenor, double Rate)[] NodesFor((double Tenor, double Rate)[] nodes, double lastTime)
    {
        // The floor keeps this consistent with Interpolate. Take(start + 2) keeps one node beyond
        // the first node that reaches the last time. For example, with tenors 1, 2, 5, 10 and a
        // last time of 3, start is 2 (tenor 5), so nodes 1, 2, 5 and 10 are kept.
        var from = Math.Max(0.0001, lastTime);
        var start = Array.FindIndex(nodes, n => n.Item1 >= from);
        return start < 0
            ? nodes
            : nodes.Take(Math.Min(nodes.Length, start + 2)).ToArray();
    }

    /// <summary>The curve's rate at a time, the way the engine reads it: between nodes a straight line, held flat outside them.</summary>
    private static double Interpolate((double Tenor, double Rate)[] nodes, double time)
    {
        // A time at or below zero is read at 0.0001, the same floor the worksheet formula uses.
        // The nodes must be sorted by tenor and there must be at least one.
        var t = Math.Max(0.0001, time);
        if (t <= nodes[0].Item1)
            return nodes[0].Item2;
        if (t >= nodes[nodes.Length - 1].Item1)
            return nodes[nodes.Length - 1].Item2;

        var lower = 0;
        var upper = nodes.Length - 1;
        // The loop keeps nodes[lower] < t <= nodes[upper]. It ends with the two nodes that bracket
        // t.
        while (upper - lower > 1)
        {
            var middle = (lower + upper) >> 1;
            if (nodes[middle].Item1 < t)
                lower = middle;
            else
                upper = middle;
        }

        // Two nodes with the same tenor would divide by zero, so the upper rate is used instead.
        // For example, nodes (1, 2%) and (2, 3%) at t = 1.5 give 2% + 0.5 × 1% = 2.5%.
        var dtenor = nodes[upper].Item1 - nodes[lower].Item1;
        return Math.Abs(dtenor) >= 1e-12
            ? nodes[lower].Item2 + (t - nodes[lower].Item1) / dtenor * (nodes[upper].Item2 - nodes[lower].Item2)
            : nodes[upper].Item2;
    }

    /// <summary>
    /// The same straight-line interpolation, written as a worksheet formula over a curve table's cells, so the
    /// reader can open the curve at the time the payment is discounted at; the flat-ended arithmetic above is
    /// what this spells out.
    /// </summary>
    private static string? InterpolationFormula(LiveCells cells, string table, int rateColumn, int nodes, string? time)
    {
        // A rate cell the table already provides for this time is used directly, in place of the
        // written-out interpolation.
        if (time != null && cells.Rate(table, rateColumn, time) is { } given)
            return given;

        var tenors = cells.Column(table, 0);
        var rates = cells.Column(table, rateColumn);
        var first = cells.Cell(table, 0, 0);
        var last = cells.Cell(table, nodes - 1, 0);
        var front = cells.Cell(table, 0, rateColumn);
        var back = cells.Cell(table, nodes - 1, rateColumn);
        // Any missing cell reference means no formula. The caller then keeps the rate as an input.
        if (time == null || tenors == null || rates == null || first == null || last == null || front == null || back == null)
            return null;

        var t = $"MAX(0.0001,{time})";
        // MATCH with type 1 needs tenors in ascending order. It returns the position of the last
        // tenor at or below t, which is the same node as lower in Interpolate.
        var row = $"MATCH({t},{tenors},1)";
        return $"IF({t}<={first},{front},IF({t}>={last},{back},"
               + $"INDEX({rates},{row})+({t}-INDEX({tenors},{row}))*(INDEX({rates},{row}+1)-INDEX({rates},{row}))"
               + $"/(INDEX({tenors},{row}+1)-INDEX({tenors},{row}))))";
    }

    /// <summary>The valuation rows that carry a payment in the base or in either shocked scenario.</summary>
    private static List<AssetValuationRow> Payments(IReadOnlyList<AssetValuationRow> rows)
        => rows.Where(r => r.TotalCashflow != 0 || r.UpCashflow != 0 || r.DownCashflow != 0).ToList();

    /// <summary>The payments with a base cashflow, together with their positions among all the payments.</summary>
    private static (List<AssetValuationRow>, int[]) BasePayments(IReadOnlyList<AssetValuationRow> rows)
    {
        var all = Payments(rows);
        // positions[i] is the index among all payments of the i-th base payment. Rows that carry
        // only a shocked cashflow are skipped but still counted in the index.
        var positions = Enumerable.Range(0, all.Count).Where(i => all[i].TotalCashflow != 0).ToArray();
        return (positions.Select(i => all[i]).ToList(), positions);
    }

    /// <summary>Whether two figures agree within a tolerance relative to the expected one, never tighter than absolute.</summary>
    private static bool Close(double value, double expected, double tolerance = 1e-10)
        => Math.Abs(value - expected) <= tolerance * Math.Max(1d, Math.Abs(expected));
}
