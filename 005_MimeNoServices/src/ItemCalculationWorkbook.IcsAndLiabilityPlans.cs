using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    // Non-default-spread module: every payment repriced with its spread increased and decreased.
    // The two sums, times the exchange rate and plus any fixed base adjustment, give the keyed up
    // and down values. A flat spread supplied for the holding in the ICS asset classifications
    // replaces the spread measured over the ICS risk-free curve.
    private bool IcsNdsrPlan(AssetInvestigation asset, ExplanationSection section, IcsNdsrAuditRow audit, IcsCurveSet curves, double fx, SectionPlan plan)
    {
        // The map is not used here; only the base payment rows are needed, and their count fixes
        // how many scenario cashflows are expected.
        var (rows, map) = BasePayments(asset.Rows);

        var au = audit.UpValue;
        var ad = audit.DownValue;
        if (au is null || ad is null || section.Find("ics.ndsr.spread") is not { Value: not null })
        {
            return false;
        }
        var (up, down) = (au.Value, ad.Value);

        // Scenario rows are matched to payment rows by position, so all three lists must have
        // exactly one row per payment.
        var bases = _snapshot.IcsNdsrCashflows.Where(x => x.Scenario == "NdsrBase").ToList();
        var ups = _snapshot.IcsNdsrCashflows.Where(x => x.Scenario == "NdsrUp").ToList();
        var downs = _snapshot.IcsNdsrCashflows.Where(x => x.Scenario == "NdsrDown").ToList();
        if (bases.Count != rows.Count || ups.Count != rows.Count || downs.Count != rows.Count)
        {
            return false;
        }
        var flat = Run.IcsAssetClassifications
            .Where(x => Same(x.AssetId, asset.Input.Id))
            .Select(x => x.NonDefaultSpread)
            .LastOrDefault();
        // A supplied flat spread must agree with the keyed reference spread.
        if (flat is not null && (section.Find("ics.ndsr.refspread") is not { IsInput: true, Value: { } supplied } || !Close(flat.Value, supplied, LiveTolerance)))
        {
            return false;
        }
        (double Tenor, double Rate)[] nodes = flat is null
            ? NodesFor(IcsNodes(curves, asset.Input.Currency, IcsCurveType.RFR), rows.Max(r => r.TimeYears))
            : Array.Empty<(double Tenor, double Rate)>();
        if (flat is null && nodes.Length == 0)
        {
            return false;
        }
        // The fixed base adjustment is added to both shocked sums; zero leaves it out of the
        // formulas and notes.
        var residual = audit.CalibrationResidual ?? 0;
        // Each scenario payment must fall at its base payment's time with its amount, each shocked
        // rate and present value must follow from the spread, and the shocked sums with the
        // adjustment must rebuild the keyed values, before the table can stand for them.
        bool Holds((AssetValuationRow Row, ItemDiscountedCashflow Base, ItemDiscountedCashflow Up, ItemDiscountedCashflow Down) t)
        {
            var (r, b, u, d) = t;
            // Rows at or before time zero never pass this check.
            if (r.TimeYears <= 0 || new[] { b, u, d }.Any(p => !Close(p.TimeYears, r.TimeYears, 1e-12) || !Close(p.Amount, r.TotalCashflow, LiveTolerance)))
                return false;
            var rate = r.BaseDiscountRate;
            // With a flat reference spread every row uses it; otherwise the spread is the row's
            // rate minus the interpolated risk-free rate at its time.
            var spread = flat ?? rate - Interpolate(nodes, r.TimeYears);
            var upRate = rate + UpShift(spread);
            var downRate = rate + DownShift(spread);
            return Close(rate, b.DiscountRate, LiveTolerance)
                && Close(upRate, u.DiscountRate, LiveTolerance)
                && Close(downRate, d.DiscountRate, LiveTolerance)
                && Close(r.TotalCashflow / Math.Pow(1 + upRate, r.TimeYears), u.LocalPv, ContractFloor)
                && Close(r.TotalCashflow / Math.Pow(1 + downRate, r.TimeYears), d.LocalPv, ContractFloor);
        }
        if (!rows.Select((r, i) => (Row: r, Base: bases[i], Up: ups[i], Down: downs[i])).All(Holds)
            || !Close(ups.Sum(x => x.LocalPv) * fx + residual, up, WorkTolerance)
            || !Close(downs.Sum(x => x.LocalPv) * fx + residual, down, WorkTolerance))
        {
            return false;
        }
        var currency = asset.Input.Currency.Trim().ToUpperInvariant();

        if (flat is null)
        {
            plan.Tables.Add(new LiveTable(IcsRfrCurve, "ics.ndsr.up.value", "ICS risk-free curve — " + currency + " (ICS curves)", new List<LiveColumn>
            {
                new("Tenor (years)", ExplanationFormat.Number, Input: true), new("ICS risk-free rate", ExplanationFormat.Percent, Input: true)
            }, nodes.Length, (r, c) => new LiveCell(Value: c == 0 ? nodes[r].Tenor : nodes[r].Rate))
            {
                Note = "Input: the ICS risk-free curve the current spread of each payment is measured over; a payment between two tenors takes the straight-line rate between them."
            });
        }

        var columns = new List<LiveColumn>
        {
            new("Payment", ExplanationFormat.Count), new("Time (years)", ExplanationFormat.Number), new("Payment", ExplanationFormat.Amount, currency),
            new("Discount rate at base", ExplanationFormat.Percent)
        };
        // The risk-free column exists only without a flat spread; −1 never matches a column index,
        // so that case of the switch is never taken.
        var rfr = -1;
        if (flat is null)
        {
            rfr = columns.Count;
            columns.Add(new("ICS risk-free rate", ExplanationFormat.Percent));
        }
        var current = columns.Count;
        columns.Add(new("Current spread", ExplanationFormat.Percent));
        var increase = columns.Count;
        columns.Add(new("Spread increase", ExplanationFormat.Percent));
        columns.Add(new("Spread decrease", ExplanationFormat.Percent));
        var upPv = columns.Count;
        columns.Add(new("Present value after the increase", ExplanationFormat.Amount, currency, Sum: true));
        columns.Add(new("Present value after the decrease", ExplanationFormat.Amount, currency, Sum: true));

        plan.Tables.Add(new LiveTable(IcsNdsrPayments, "ics.ndsr.up.value", "Each payment repriced with its spread increased and decreased", columns, rows.Count, (i, c) =>
        {
            var row = rows[i];
            string? Cell(LiveCells x, int column) => x.Cell(IcsNdsrPayments, i, column);
            if (c == 0) return LiveCell.Of(i + 1d);
            // map gives this row's index on the Valuation sheet, so time, amount and base rate are
            // references rather than copies.
            if (c == 1) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 1), row.TimeYears);
            if (c == 2) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 2), row.TotalCashflow);
            if (c == 3) return LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 4), row.BaseDiscountRate);
            if (c == rfr) return LiveCell.Calc(x => InterpolationFormula(x, IcsRfrCurve, 1, nodes.Length, Cell(x, 1)));
            if (c == current)
                return flat.HasValue
                    ? LiveCell.Calc(x => x.Step("ics.ndsr.refspread"), flat)
                    : LiveCell.Calc(x => Join(Cell(x, 3), Cell(x, rfr), (a, b) => a + "-" + b));
            if (c == increase)
                return LiveCell.Calc(x => Cell(x, current) is { } a ? "MAX(0.004,MIN(0.015,0.75*ABS(" + a + ")))" : null);
            if (c == increase + 1)
                return LiveCell.Calc(x => Cell(x, current) is { } a ? "-0.75*ABS(" + a + ")" : null);
            // Only upPv prices with the increase; upPv + 1 prices with the decrease.
            var shock = c == upPv ? increase : increase + 1;
            return LiveCell.Calc(x => Join(Cell(x, 2), Cell(x, 3), Cell(x, shock), Cell(x, 1),
                (p, rt, sh, t) => $"{p}/(1+{rt}+{sh})^{t}"), c == upPv ? ups[i].LocalPv : downs[i].LocalPv);
        })
        {
            Note = "Times, payments and base discount rates (market swap rate + pricing spread) come from the cashflow table of the Valuation sheet. " +
                   (flat is null ? "Current spread = discount rate at base − ICS risk-free rate at the payment's time. " : "Current spread = the non-default spread supplied for the holding in the ICS asset classifications (above), the same at every tenor. ") +
                   "Increase = 75% of the spread, at least 0.4% and at most 1.5%; decrease = −75% of the spread (L2-218). Present value = payment ÷ (1 + base rate + shock)^time; each payment uses the shock for its own tenor."
        });
        // A sum times the Valuation sheet's exchange rate, plus the fixed base adjustment where
        // there is one; a missing cell leaves the step without a formula.
        string? Total(LiveCells x, int column)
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
        plan.Formulas["ics.ndsr.up.value"] = x => Total(x, upPv)!;
        plan.Notes["ics.ndsr.up.value"] = "Sum of the present values after the increase (table above) × exchange rate (Valuation sheet)" + (residual == 0 ? "" : " + fixed base adjustment");
        plan.Formulas["ics.ndsr.down.value"] = x => Total(x, upPv + 1)!;
        plan.Notes["ics.ndsr.down.value"] = "Sum of the present values after the decrease (table above) × exchange rate (Valuation sheet)" + (residual == 0 ? "" : " + fixed base adjustment");
        // The omitted tables and keyed steps are shown by this table and its note, so the sheet
        // does not repeat them.
        plan.OmitTables.Add("NDSR payments by scenario");
        // Keyed cells that the table and its note make explicit.
        foreach (var key in new[] { "ics.ndsr.tenor", "ics.ndsr.upinc", "ics.ndsr.downinc", "ics.ndsr.count.base", "ics.ndsr.count.up", "ics.ndsr.count.down" })
        {
            plan.Omit.Add(key);
        }
        if (flat is null)
        {
            plan.Omit.Add("ics.ndsr.refspread");
        }
        else
        {
            plan.Notes["ics.ndsr.refspread"] = "ICS asset classifications: NonDefaultSpread (supplied flat non-default spread; the shock of every payment is measured on it)";
        }
        // The model and residual steps are dropped only when there is no adjustment and the model
        // value matches the reported base within tolerance.
        if (residual == 0)
        {
            var m = audit.ModelBaseValue;
            // Where the model value recomputes to the run's reported base, the model and residual
            // steps say nothing the sums do not.
            if (m is not null && Close(m.Value, audit.BaseValue, LiveTolerance))
            {
                plan.Omit.Add("ics.ndsr.model");
                plan.Omit.Add("ics.ndsr.residual");
            }
        }
        // Without a benefit value, a branch that only passes on the signed value is pointed at
        // that value so the sheet shows one step, not two.
        if (section.Find("ics.ndsr.benefit") is { Value: null })
        {
            plan.Omit.Add("ics.ndsr.benefit");
            foreach (var part in new[] { "up", "down" })
            {
                var branch = section.Find("ics.ndsr." + part + ".rec");
                if (branch is not null && branch.Expression == "{0}" && branch.Operands.Count == 1 && branch.Operands[0].StepKey == "ics.ndsr." + part + ".signed")
                {
                    plan.Aliases[branch.Key] = "ics.ndsr." + part + ".signed";
                }
            }
        }
        return true;
    }

    /// <summary>
    /// The ICS interest rate shock rebuilt as a table of the ICS base curve and the three scenario
    /// curves, and a table of each payment repriced in the mean-reversion, level-up and level-down
    /// scenarios. The sums, times the exchange rate and less any repricing difference, give the
    /// keyed values.
    /// </summary>
    private bool IcsInterestPlan(AssetInvestigation asset, ExplanationSection section, IcsAssetInterestAuditRow audit, IcsCurveSet curves, double fx, SectionPlan plan)
    {
        var (rows, map) = BasePayments(asset.Rows);
        var mr = audit.MeanReversionValue;
        var up = audit.UpValue;
        var down = audit.DownValue;
        if (mr is null || up is null || down is null || audit.PricingSpread is null)
        {
            return false;
        }
        var trace = _snapshot.IcsCashflows;
        var scenarios = trace.Select(x => x.Scenario).Distinct(StringComparer.Ordinal).ToList();
        // Exactly four scenarios are expected, each naming a curve type; the first in order is the
        // base, then mean reversion, level up and level down, matching sums[1..3] and the table's
        // column order.
        if (scenarios.Count != 4 || !scenarios.All(s => Enum.TryParse<IcsCurveType>(s, out _)))
        {
            return false;
        }
        var order = scenarios.Select(s => Enum.Parse<IcsCurveType>(s)).ToArray();
        var flows = scenarios.Select(s => trace.Where(x => x.Scenario == s).ToList()).ToArray();
        // Every scenario must cover each payment, and each present value must be the payment times
        // its factor, or the table's sums would not match.
        if (flows.Any(p => p.Count != rows.Count || p.Any(x => !Close(x.LocalPv, x.Amount * x.DiscountFactor, ContractFloor))))
        {
            return false;
        }
        var last = rows.Max(r => r.TimeYears);
        (double Tenor, double Rate)[][] nodes = order.Select(s => NodesFor(IcsNodes(curves, asset.Input.Currency, s), last)).ToArray();
        // The base curve must have nodes, every scenario curve the base curve's tenors (they share
        // one tenor column), and no tenor may be negative nor any rate at or below −100%, where the
        // discount formula breaks.
        if (nodes[0].Length == 0 || nodes.Any(n => n.Any(no => no.Tenor < 0 || no.Rate <= -1))
            || nodes.Any(n => n.Length != nodes[0].Length || n.Select((p, i) => Close(p.Tenor, nodes[0][i].Tenor, LiveTolerance)).Any(same => !same)))
        {
            return false;
        }
        // The repricing difference is the model base less the reported base; it is taken off every
        // scenario sum so the sums line up with the reported values.
        var difference = audit.ModelBaseValue is { } m1 ? m1 - audit.BaseValue : 0;
        // Each payment must fall at its row's time with its amount and base rate, and each scenario
        // rate keep the item's own spread over the ICS base curve, moving only by the curve
        // difference, with the present value following from it.
        bool Holds(int i)
        {
            var r = rows[i];
            if (r.TimeYears <= 0 || flows.Any(f => !Close(f[i].TimeYears, r.TimeYears, 1e-12) || !Close(f[i].Amount, r.TotalCashflow, LiveTolerance)))
                return false;
            var rate = r.BaseDiscountRate;
            if (!Close(rate, flows[0][i].DiscountRate, LiveTolerance))
                return false;
            var riskFree = Interpolate(nodes[0], r.TimeYears);
            for (var d = 1; d < 4; d++)
            {
                // For example, rate 0.05, base node 0.03 and shocked node 0.035 give 0.055.
                var shocked = rate + Interpolate(nodes[d], r.TimeYears) - riskFree;
                if (!Close(shocked, flows[d][i].DiscountRate, LiveTolerance)
                    || !Close(r.TotalCashflow / Math.Pow(1 + shocked, r.TimeYears), flows[d][i].LocalPv, ContractFloor))
                    return false;
            }
            return true;
        }
        if (!Enumerable.Range(0, rows.Count).All(Holds))
        {
            return false;
        }
        var sums = flows.Select(p => p.Sum(x => x.LocalPv) * fx - difference).ToArray();
        if (!Close(sums[1], mr.Value, WorkTolerance) || !Close(sums[2], up.Value, WorkTolerance) || !Close(sums[3], down.Value, WorkTolerance))
        {
            return false;
        }
        // The repricing difference must be keyed where the model does not reproduce the reported base exactly.
        if (difference != 0 && section.Find("ics.ir.recon") is null)
        {
            return false;
        }
        var currency = asset.Input.Currency.Trim().ToUpperInvariant();
        var dates = nodes[0];

        plan.Tables.Add(new LiveTable(IcsInterestCurves, "ics.ir.up.value",
            "ICS interest rate curves — " + currency + " (ICS curves)", new List<LiveColumn>
            {
                new("Tenor (years)", ExplanationFormat.Number, Input: true),
                new(order[0] == IcsCurveType.Valuation ? "Base (valuation curve)" : "Base (risk-free)", ExplanationFormat.Percent, Input: true),
                new("Mean reversion", ExplanationFormat.Percent, Input: true),
                new("Level up", ExplanationFormat.Percent, Input: true),
                new("Level down", ExplanationFormat.Percent, Input: true)
            }, dates.Length, (r, c) => LiveCell.Of(c == 0 ? dates[r].Tenor : nodes[c - 1][r].Rate))
        {
            Note = "Input: the ICS base curve and the curves of the three interest rate scenarios; a payment between two tenors takes the straight-line rate between them."
        });
        plan.Tables.Add(new LiveTable(IcsInterestPayments, "ics.ir.up.value",
            "Each payment repriced in the three interest rate scenarios", new List<LiveColumn>
            {
                new("Payment", ExplanationFormat.Count), new("Time (years)", ExplanationFormat.Number), new("Payment", ExplanationFormat.Amount, currency),
                new("Discount rate at base", ExplanationFormat.Percent), new("ICS base rate", ExplanationFormat.Percent),
                new("Mean-reversion rate", ExplanationFormat.Percent), new("Level-up rate", ExplanationFormat.Percent), new("Level-down rate", ExplanationFormat.Percent),
                new("Present value, mean reversion", ExplanationFormat.Amount, currency, Sum: true), new("Present value, level up", ExplanationFormat.Amount, currency, Sum: true), new("Present value, level down", ExplanationFormat.Amount, currency, Sum: true)
            }, rows.Count, (i, c) =>
            {
                var row = rows[i];
                string? Cell(LiveCells x, int column) => x.Cell(IcsInterestPayments, i, column);
                // The scenario present value keeps the item's spread over the ICS base rate of
                // column 4 and moves by the scenario curve's difference from it.
                LiveCell Pv(int scenario, int column) => LiveCell.Calc(x => Join(Cell(x, 2), Cell(x, 3), Cell(x, column), Cell(x, 4),
                    (p, r, s, b) => $"{p}/(1+{r}+{s}-{b})^{Cell(x, 1)}"), flows[scenario][i].LocalPv);
                return c switch
                {
                    0 => LiveCell.Of(i + 1d),
                    1 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 1), row.TimeYears),
                    2 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 2), row.TotalCashflow),
                    3 => LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 4), row.BaseDiscountRate),
                    // Columns 4 to 7 read interest curves 1 to 4 in order, so column 4 is the base.
                    4 or 5 or 6 or 7 => LiveCell.Calc(x => InterpolationFormula(x, IcsInterestCurves, c - 4 + 1, dates.Length, Cell(x, 1))),
                    8 => Pv(1, 5),
                    9 => Pv(2, 6),
                    10 => Pv(3, 7),
                    _ => LiveCell.Of(null)
                };
            })
        {
            Note = "Times, payments and base discount rates (market swap rate + pricing spread) come from the cashflow table of the Valuation sheet. Each ICS rate is read from the curves above at the payment's time. Scenario discount rate = base discount rate + (scenario rate − ICS base rate); present value = payment ÷ (1 + scenario discount rate)^time."
        });
        var difference_ = " (table above) × exchange rate (Valuation sheet)" + (difference == 0 ? "" : " − repricing difference");
        // A sum times the Valuation sheet's exchange rate, less the repricing difference where
        // there is one; a missing cell leaves the step without a formula.
        string? Total(LiveCells x, int column)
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
        plan.Formulas["ics.ir.mr.value"] = x => Total(x, 8)!;
        plan.Notes["ics.ir.mr.value"] = "Sum of the present values in the mean-reversion scenario" + difference_;
        plan.Formulas["ics.ir.up.value"] = x => Total(x, 9)!;
        plan.Notes["ics.ir.up.value"] = "Sum of the present values in the level-up scenario" + difference_;
        plan.Formulas["ics.ir.down.value"] = x => Total(x, 10)!;
        plan.Notes["ics.ir.down.value"] = "Sum of the present values in the level-down scenario" + difference_;
        plan.OmitTables.Add("Interest rate payments by scenario");
        return true;
    }

    /// <summary>
    /// The recomputable form of the derivative interest rate shock. The table holds the contract's
    /// payments at base and with each currency's ICS curves stressed; the unexplained remainder of
    /// the base value is held unchanged across the three scenarios.
    /// </summary>
    private SectionPlan? IcsDerivativeInterestPlan(ExplanationSection section)
    {
        // Only a reconciled valuation with at least one payment can be turned into a table;
        // otherwise no plan is returned and the section keeps its keyed steps.
        if (_snapshot.IcsDerivativeValuation is not { Reconciled: true, Payments.Count: > 0 } evidence || IcsDerivative is not { } derivative)
        {
            return null;
        }
        var audit = derivative.InterestAudit;
        // Every step the formulas below overwrite must be a keyed input, and a calibration
        // residual must exist, since it is held fixed in every scenario.
        if (section.Find("ics.ir.mr.value") is not { IsInput: true } || section.Find("ics.ir.model") is not { IsInput: true, Value: { } model } || audit.CalibrationResidual is not { } residual || section.Find("ics.ir.residual") is not { IsInput: true })
        {
            return null;
        }
        // The base step is keyed ics.ir.base, or ics.base where that key is absent.
        var baseKey = section.Find("ics.ir.base") is not null ? "ics.ir.base" : "ics.base";
        // The model value plus the calibration residual must rebuild the keyed base; otherwise the
        // residual formula written below would not reproduce the run's residual.
        if (section.Find(baseKey)?.Value is not { } baseValue || !Close(baseValue - model, residual, WorkTolerance))
        {
            return null;
        }

        var rows = evidence.Payments.ToList();
        // Each payment's factor recomputes from its own displayed rate and time, and its present value
        // from that factor and the payment.
        if (!rows.All(p => Close(Math.Pow(1 + p.DiscountRate, -p.TimeYears), p.DiscountFactor, LiveTolerance) && Close(p.Amount * p.DiscountFactor, p.LocalPv, ContractFloor)))
        {
            return null;
        }
        // Scenario labels take the form "currency:kind", for example "EUR:Up"; rows without a
        // colon, such as "Base", name no currency.
        var currencies = rows.Where(p => p.Scenario.Contains(':', StringComparison.Ordinal)).Select(p => p.Scenario.Split(':')[0]).Distinct(StringComparer.Ordinal).ToList();

        double OwnSum(string scenario) => rows.Where(p => p.Scenario == scenario).Sum(p => p.LocalPv * p.ReportingFx);

        // A stressed scenario's label on the sheet: "EUR:Up" reads "EUR level up".
        static string Shock(string scenario)
        {
            var parts = scenario.Split(':');
            var kind = parts.Length > 1 ? parts[1] switch { "MR" => "mean reversion", "Up" => "level up", "Down" => "level down", var k => k } : scenario;
            return parts.Length > 1 ? parts[0] + " " + kind : scenario;
        }


        // Each currency's stress is the base value less that currency's loss, so with two
        // currencies the value is base − (base − (A + residual)) − (base − (B + residual)); with
        // one currency it reduces to A + residual.
        double Stressed(string kind) => baseValue - currencies.Sum(c => baseValue - (OwnSum(c + ":" + kind) + residual));

        string? StressedExpression(LiveCells x, string kind)
        {
            var b = x.Step(baseKey);
            var res = x.Step("ics.ir.residual");
            if (b is null || res is null) return null;
            // One bracketed term per currency, the same shape as Stressed; a missing sum leaves
            // the whole value without a formula rather than a partial one.
            var terms = currencies.Select(c => IcsDerivativeSum(x, Shock(c + ":" + kind)) is { } r ? $"({b}-({r}+{res}))" : null).ToList();
            return terms.Any(p => p is null) ? null : b + "-(" + string.Join("+", terms) + ")";
        }

        // With no stressed currency there is nothing to rebuild, and the base rows must sum to the
        // keyed model value for the model formula to hold.
        if (currencies.Count == 0 || !Close(OwnSum("Base"), model, WorkTolerance))
        {
            return null;
        }
        // Each scenario's value recomputes: its own currency's block at the scenario curves, every
        // other currency held at base, then its exchange rate.
        if (!Close(Stressed("MR"), audit.MeanReversionValue, WorkTolerance)
            || !Close(Stressed("Up"), audit.InterestUpValue, WorkTolerance)
            || !Close(Stressed("Down"), audit.InterestDownValue, WorkTolerance))
        {
            return null;
        }
        var plan = new SectionPlan();
        plan.Tables.Add(new LiveTable(IcsDerivativePayments, "ics.ir.model",
            "Each payment of the contract at base and with each currency's ICS curves stressed", new List<LiveColumn>
            {
                new("Scenario", ExplanationFormat.Text), new("Leg", ExplanationFormat.Text), new("Currency", ExplanationFormat.Text),
                new("Time (years)", ExplanationFormat.Number, Input: true), new("Payment (local)", ExplanationFormat.Amount, Input: true), new("Discount rate", ExplanationFormat.Percent, Input: true),
                new("Discount factor", ExplanationFormat.Factor), new("Present value (local)", ExplanationFormat.Amount),
                new("Exchange rate", ExplanationFormat.Factor, Input: true), new("Present value", ExplanationFormat.Amount, MoneyUnit)
            }, rows.Count, (i, c) =>
            {
                var p = rows[i];
                string? Cell(LiveCells x, int column) => x.Cell(IcsDerivativePayments, i, column);
                return c switch
                {
                    0 => LiveCell.Of(p.Scenario == "Base" ? "Base" : Shock(p.Scenario)),
                    1 => LiveCell.Of(ItemReportSheet.Plain(p.Component)),
                    2 => LiveCell.Of(p.Currency),
                    3 => LiveCell.Of(p.TimeYears),
                    4 => LiveCell.Of(p.Amount),
                    5 => LiveCell.Of(p.DiscountRate),
                    6 => LiveCell.Calc(x => Join(Cell(x, 5), Cell(x, 3), (r, t) => $"1/(1+{r})^{t}"), p.DiscountFactor),
                    7 => LiveCell.Calc(x => Join(Cell(x, 4), Cell(x, 6), (a, f) => $"{a}*{f}"), p.LocalPv),
                    8 => LiveCell.Of(p.ReportingFx),
                    9 => LiveCell.Calc(x => Join(Cell(x, 7), Cell(x, 8), (a, f) => $"{a}*{f}"), p.LocalPv * p.ReportingFx),
                    _ => LiveCell.Of(null)
                };
            })
        {
            Note = "Inputs: the payments the pricing model projects for each leg (floating coupons are projected again when a currency's curves are stressed) and the rate of each payment on the ICS curves of the scenario. Discount factor = 1 ÷ (1 + rate)^time; present value = payment × discount factor × exchange rate. Each currency is stressed on its own, with the other currency's curves and the exchange rates at base."
        });
        plan.Formulas["ics.ir.model"] = x => IcsDerivativeSum(x, "Base")!;
        plan.Notes["ics.ir.model"] = "Sum of the present values at base (table above)";
        plan.Formulas["ics.ir.residual"] = x => Join(x.Step(baseKey), x.Step("ics.ir.model"), (b, m) => b + "-" + m)!;
        plan.Notes["ics.ir.residual"] = "Base value − model value; held unchanged in every scenario";
        foreach (var (key, kind, name) in new[] { ("ics.ir.mr.value", "MR", "mean reversion"), ("ics.ir.up.value", "Up", "level up"), ("ics.ir.down.value", "Down", "level down") })
        {
            plan.Formulas[key] = x => StressedExpression(x, kind)!;
            plan.Notes[key] = "Base value less, for each currency, base value − (sum of the present values with that currency's " + name + " curves + fixed adjustment)";
        }
        plan.OmitTables.Add("Contract payments by scenario");
        return plan;
    }

    /// <summary>The liability rows with a non-zero calibrated, up or down payment.</summary>
    private static List<LiabilityValuationRow> Payments(IReadOnlyList<LiabilityValuationRow> rows)
        => rows.Where(r => r.CalibratedCashflow != 0 || r.UpCashflow != 0 || r.DownCashflow != 0).ToList();

    /// <summary>The discount factor at a rate, with 1 + rate floored at 1e-6.</summary>
    private static double LiabilityFactor(double rate, double time) => 1d / Math.Pow(Math.Max(1e-6, 1d + rate), time);

    /// <summary>The rate read from a curve table at a payment's time. When <paramref name="atZero"/>
    /// a payment at time zero or earlier takes a rate of zero.</summary>
    private static string? LiabilityRateFormula(LiveCells cells, string table, int column, int nodes, string? time, bool atZero)
        => time is not null && InterpolationFormula(cells, table, column, nodes, time) is { } rate
            ? (atZero ? $"IF({time}<=0,0,{rate})" : rate)
            : null;

    /// <summary>
    /// Adds the live plans of the liability worksheets: Valuation (VAL), Standard formula (ALVIRIO)
    /// and Bermuda (BSCR). Without a Valuation plan none is added.
    /// </summary>
    private void BuildLiabilityPlans(LiabilityInvestigation liability, ExplanationReport report)
    {
        // The Standard formula and Bermuda sheets are added only after the Valuation plan, and
        // only those plans that can be built.
        if (_explanation?.Section("VAL") is not { } valuation || LiabilityValuationPlan(liability, valuation) is not { } valPlan)
        {
            return;
        }
        report.Plans["VAL"] = valPlan;
        if (_explanation?.Section("ALVIRIO") is { } standard && AlvirioLiabilityPlan(liability, standard) is { } alvirioPlan)
        {
            report.Plans["ALVIRIO"] = alvirioPlan;
            // The Standard formula sheet is marked self-contained once its plan exists.
            _selfContained.Add("ALVIRIO");
        }
        if (_explanation?.Section("BSCR") is { } bermuda && BermudaLiabilityPlan(liability, bermuda) is { } bermudaPlan)
        {
            report.Plans["BSCR"] = bermudaPlan;
        }
    }
}
