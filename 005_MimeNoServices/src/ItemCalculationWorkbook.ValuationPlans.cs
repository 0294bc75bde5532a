/*
 * Builds the live-formula plans for two explanation sections: the valuation of an asset's
 * projected payments and its interest-rate shock revaluation. Each plan first recomputes in C# the
 * figures the model reported and returns no plan when they do not match, so every formula it
 * writes reproduces a reported number. The valuation plan creates the cashflow table that the
 * shock plan's payment table refers back to through the "VAL" sheet, reading times, payments and
 * market swap rates from its columns 1 to 3. The effective duration and convexity formulas are
 * added only when both ±0.25% shifts reproduce the reported values.
 */
using System.IO.Compression;
using System.Xml;
using ClosedXML.Excel;
using MimeNo.Models;
using Formatting = MimeNo.Models.ExplanationFormat;

namespace MimeNo.Services
{
    internal sealed partial class ItemCalculationWorkbook : IDisposable
    {
        /// <summary>
        /// Returns null when there are no payments, when the section lacks the cashflow total, or
        /// when the valuation spread is not a number. It also returns null when any row's discount
        /// factor or present value cannot be recomputed from its rate, since the table's formulas
        /// would then disagree with the reported figures.
        /// </summary>
        private SectionPlan? ValuationPlan(AssetInvestigation asset, ExplanationSection section)
        {
            // The cashflow table gets one row per entry of this list, so row i of the table is
            // rows[i] throughout.
            var rows = Payments(asset.Rows);
            if (rows.Count == 0
                || section.Find("val.cf.total") == null
                || section.Find("val.a.spread")?.Value is not double spread)
            {
                return null;
            }

            // The curve nodes are cut to the longest payment time. swapLive holds only when every
            // row's discount rate equals the interpolated swap rate plus the spread. For example,
            // a swap rate of 3.0% and a spread of 0.5% must give a base rate of 3.5% within
            // LiveTolerance.
            var swap = NodesFor(CurveNodes(CurveType.MarketSwap, CurveScenario.Base), rows.Max(r => r.TimeYears));
            var swapLive = swap.Length > 0
                           && rows.All(r => Close(Interpolate(swap, r.TimeYears) + spread, r.BaseDiscountRate, LiveTolerance));
            // Each row must satisfy DF = 1/(1+rate)^t. For example, a rate of 4% and t = 2 give
            // 1/1.0816 ≈ 0.92456. Its PV must also equal the payment times the DF within
            // ContractFloor. The 1e-6 floor keeps the base of the power positive when a rate is at
            // or below −100%.
            if (!rows.All(r => Close(1 / Math.Pow(Math.Max(1e-6, 1 + r.BaseDiscountRate), r.TimeYears), r.BaseDiscountFactor, LiveTolerance)
                               && Close(r.TotalCashflow * r.BaseDiscountFactor, r.BasePv, ContractFloor)))
            {
                return null;
            }

            var plan = new SectionPlan();
            // An empty or blank currency falls back to MoneyUnit. Otherwise the currency is
            // trimmed and upper-cased before it is used as the unit of every amount column.
            var currency = string.IsNullOrWhiteSpace(_currency) ? MoneyUnit : _currency.Trim().ToUpperInvariant();
            // When workings exist, their tables come first, and the time and payment cells below
            // link to them rather than holding fixed values.
            var workings = AssetWorkings(asset, rows, swap, swapLive);
            if (workings != null)
            {
                plan.Tables.AddRange(workings.Tables);
            }

            // The curve table is written only when the swap rates can be read back from it.
            // Otherwise column 3 of the cashflow table holds fixed values.
            if (swapLive)
            {
                plan.Tables.Add(new LiveTable(ValuationCurve, "val.cf.total",
                    $"Market swap curve — {currency}, base (Interest curves tab)",
                    new[]
                    {
                        new LiveColumn("Tenor (years)", Formatting.Number, "", Input: true),
                        new LiveColumn("Market swap rate", Formatting.Rate, "", Input: true)
                    },
                    swap.Length,
                    (i, c) => LiveCell.Of(c == 0 ? swap[i].Tenor : swap[i].Rate))
                {
                    Note = "Input: the curve the payments are discounted at; a payment between two tenors takes the straight-line rate between them, and the end rates beyond the ends."
                });
            }

            // The yield may be absent. Columns 7 and 8 are still written, and the yield check
            // footer and duration formulas below test it separately.
            var yield = section.Find("val.an.yield")?.Value;
            double[]? shockDown = null;
            double[]? shockUp = null;
            var symmetricExact = false;
            // Shifted payments are prepared only when neither effective duration nor convexity is
            // overridden and the effective duration step has a value. If either shift fails to
            // reproduce the reported figures, both are dropped, so they are always present
            // together or absent together.
            if (asset.Input.EffectiveDurationOverride == null
                && asset.Input.ConvexityOverride == null
                && section.Find("val.an.effective")?.Value != null)
            {
                shockDown = ShockedPayments(asset, rows, spread, -0.0025, out var down);
                shockUp = ShockedPayments(asset, rows, spread, 0.0025, out var up);
                symmetricExact = down && up;
                if (!symmetricExact)
                {
                    shockDown = shockUp = null;
                }
            }

            // With both shift columns present, they sit at 10 (down) and 11 (up). Otherwise both
            // indices are −1. Those indices never match a column, so the generator falls through
            // to the fixed columns.
            var downColumn = shockDown == null ? -1 : 10;
            var upColumn = shockUp == null ? -1 : (downColumn >= 0 ? downColumn : 9) + 1;
            // The order of the ten fixed columns is load-bearing: the cell formulas, footers and
            // analytics formulas below address them by index, such as 1 time, 2 payment, 4 rate, 6
            // PV and 7 PV at the yield.
            var columns = new List<LiveColumn>
            {
                new LiveColumn("Payment", Formatting.Count, ""),
                new LiveColumn("Time (years)", Formatting.Number, "", false, workings == null),
                new LiveColumn("Payment", Formatting.Amount, currency, false, workings == null),
                new LiveColumn("Market swap rate", Formatting.Rate, "", false, !swapLive),
                new LiveColumn("Discount rate", Formatting.Rate, ""),
                new LiveColumn("Discount factor", Formatting.Factor, ""),
                new LiveColumn("Present value", Formatting.Amount, currency, Sum: true),
                new LiveColumn("Present value at the yield", Formatting.Amount, currency, Sum: true),
                new LiveColumn("Time × present value at the yield", Formatting.Amount, currency, Sum: true),
                new LiveColumn("Time × present value", Formatting.Amount, currency, Sum: true)
            };
            if (downColumn >= 0)
            {
                columns.Add(new LiveColumn("Payment after the shift down", Formatting.Amount, currency, Input: true));
            }

            if (upColumn >= 0)
            {
                columns.Add(new LiveColumn("Payment after the shift up", Formatting.Amount, currency, Input: true));
            }

            // The generator returns either a fixed value or a formula built from other cells,
            // together with the value that formula is expected to produce.
            var table = new LiveTable(ValuationCashflows, "val.cf.total",
                "Projected cashflows, each discounted at the market swap rate plus the valuation spread",
                columns,
                rows.Count,
                (i, c) =>
                {
                    var row = rows[i];
                    // The shift columns are checked before the switch because their indices can
                    // exceed 9. The arrays are non-null whenever the index is non-negative.
                    if (c == downColumn)
                    {
                        return LiveCell.Of(shockDown![i]);
                    }

                    if (c == upColumn)
                    {
                        return LiveCell.Of(shockUp![i]);
                    }

                    // Column 3 subtracts the spread from the discount rate, so column 4 (swap +
                    // spread) rebuilds the base rate exactly. Columns 7 and 8 carry no expected
                    // value, and their times are floored at zero in the formula.
                    return c switch
                    {
                        0 => LiveCell.Of(i + 1d),
                        1 => workings == null
                            ? LiveCell.Of(row.TimeYears)
                            : LiveCell.Calc(r => W(r, workings.RowOf[i], workings.TimeColumn), row.TimeYears),
                        2 => workings == null
                            ? LiveCell.Of(row.TotalCashflow)
                            : LiveCell.Calc(r => W(r, workings.RowOf[i], workings.PaymentColumn), row.TotalCashflow),
                        3 => swapLive
                            ? LiveCell.Calc(r => InterpolationFormula(r, ValuationCurve, 1, swap.Length, r.Cell(ValuationCashflows, i, 1)), row.BaseDiscountRate - spread)
                            : LiveCell.Of(row.BaseDiscountRate - spread),
                        4 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 3), r.Step("val.a.spread"), (a, b) => a + "+" + b), row.BaseDiscountRate),
                        5 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 4), r.Cell(ValuationCashflows, i, 1), (a, b) => "1/(1+" + a + ")^" + b), row.BaseDiscountFactor),
                        6 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 2), r.Cell(ValuationCashflows, i, 5), (a, b) => a + "*" + b), row.BasePv),
                        7 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 2), r.Step("val.an.yield"), r.Cell(ValuationCashflows, i, 1), (a, y, b) => $"{a}/(1+{y})^MAX(0,{b})")),
                        8 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 1), r.Cell(ValuationCashflows, i, 7), (a, b) => "MAX(0," + a + ")*" + b)),
                        9 => LiveCell.Calc(r => Join(r.Cell(ValuationCashflows, i, 1), r.Cell(ValuationCashflows, i, 6), (a, b) => a + "*" + b)),
                        _ => LiveCell.Of(null)
                    };
                })
            {
                // The note's wording for the last columns depends on whether the shift columns
                // were added.
                Note = (workings == null
                           ? "Payments: " + PaymentsSource(asset.Input) + " (inputs). "
                           : "Times and payments: " + workings.Basis + ". ")
                       + "Each rate, discount factor and present value is a formula: discount rate = market swap rate + valuation spread; discount factor = 1 ÷ (1 + rate)^time; present value = payment × discount factor. "
                       + (downColumn >= 0 || upColumn >= 0
                           ? "Columns 8 to 10 give the durations below; the last columns hold the payments the model projects after the shift of the effective duration and convexity."
                           : "The last three columns give the durations below.")
            };
            plan.Tables.Add(table);
            // The footer compares the total PV at the yield with the target market value. It is
            // added only when the yield is finite and a target step exists, and should sit near
            // zero.
            if (yield is { } y2 && double.IsFinite(y2) && section.Find("val.a.target") != null)
            {
                table.Footers.Add(new LiveFooter("yieldcheck", "Value at the yield − market value", Formatting.Amount,
                    r => Join(r.Total(ValuationCashflows, 7), r.Step("val.a.target"), (a, b) => a + "-" + b),
                    Note: "Close to zero: the yield is the single rate at which the payments are worth the market value."));
            }

            // The plan's table and the formulas below replace these tables and per-payment steps,
            // so they are left out of the sheet.
            plan.OmitTables.Add("Projected cashflows");
            plan.OmitTables.Add("Items included");
            foreach (var key in new[] { "val.cf.t", "val.cf.amount", "val.cf.swap", "val.cf.rate", "val.cf.df", "val.cf.pv" })
            {
                plan.Omit.Add(key);
            }

            // Each per-item contribution to the cashflow total is dropped, because the total now
            // comes from the table sum.
            foreach (var step in section.Steps.Where(s => s.Key.StartsWith("val.cf.total.item", StringComparison.Ordinal)))
            {
                plan.Omit.Add(step.Key);
            }

            // The section total becomes the sum of the present value column, which matches the
            // reported total because every row's PV was checked above.
            plan.Formulas["val.cf.total"] = r => r.Total(ValuationCashflows, 6);
            plan.Notes["val.cf.total"] = "Sum of the present values in the cashflow table";
            // The local value is linked to the table only when it is an input step and the sum of
            // the base PVs equals it within WorkTolerance.
            if (section.Find("val.a.local") is { IsInput: true } localStep
                && localStep.Value is double local
                && Close(rows.Sum(r => r.BasePv), local, WorkTolerance))
            {
                plan.Formulas["val.a.local"] = r => r.Total(ValuationCashflows, 6);
                plan.Notes["val.a.local"] = "Sum of the present values in the cashflow table (Cashflows and discounting below)";
            }

            var input = asset.Input;
            // Macaulay and modified durations are rebuilt only with a finite yield, no duration
            // overrides, and both reported values present.
            if (yield is { } ytm && double.IsFinite(ytm)
                                 && input.MacaulayDurationOverride == null && input.ModifiedDurationOverride == null
                                 && section.Find("val.an.macaulay")?.Value is double durationValue
                                 && section.Find("val.an.modified")?.Value is double modifiedValue)
            {
                // Each payment is discounted at the yield, with times below zero treated as zero
                // and the base floored at WorkTolerance. For example, payments of 100 at t = 1 and
                // t = 2 with a yield of 0 give values 100 and 100, a sum of 200, and a duration of
                // (1×100 + 2×100)/200 = 1.5.
                var durations = rows.Select(r => (time: r.TimeYears, value: r.TotalCashflow / Math.Pow(Math.Max(WorkTolerance, 1 + ytm), Math.Max(0, r.TimeYears)))).ToList();
                var sum = durations.Sum(x => x.value);
                // A near-zero sum gives a duration of 0, which matches the IF guard in the
                // spreadsheet formula.
                var duration = sum <= 1e-12 ? 0 : durations.Sum(x => Math.Max(0, x.time) * x.value) / sum;
                // The formulas are written only if both recomputed durations match the reported
                // ones within ContractFloor. Otherwise the reported values stay as they are.
                if (Close(duration, durationValue, ContractFloor) && Close(duration / (1 + ytm), modifiedValue, ContractFloor))
                {
                    plan.Formulas["val.an.macaulay"] = r => Join(r.Total(ValuationCashflows, 8), r.Total(ValuationCashflows, 7), (a, b) => $"IF({b}>0,{a}/{b},0)");
                    plan.Notes["val.an.macaulay"] = "Σ time × present value at the yield ÷ Σ present value at the yield (cashflow table)";
                    plan.Formulas["val.an.modified"] = r => Join(r.Step("val.an.macaulay"), r.Step("val.an.yield"), (a, b) => a + "/(1+" + b + ")");
                    plan.Notes["val.an.modified"] = "Macaulay duration ÷ (1 + yield)";
                }
            }

            // The PV-weighted duration is Σ t×PV ÷ Σ PV over columns 9 and 6. It is linked only
            // when the asset's own figure equals the step's value.
            if (section.Find("val.an.pvduration") is { } pvStep && pvStep.Value is double pv
                && Close(asset.PvWeightedDuration, pv, ContractFloor))
            {
                plan.Formulas["val.an.pvduration"] = r => Join(r.Total(ValuationCashflows, 9), r.Total(ValuationCashflows, 6), (a, b) => $"IF({b}<>0,{a}/{b},0)");
                plan.Notes["val.an.pvduration"] = "Σ time × present value ÷ Σ present value (cashflow table)";
            }

            // Runs last, because it needs the shift column indices and the symmetric check
            // computed above.
            AddAnalyticsFormulas(plan, asset, section, rows, symmetricExact, shockDown, shockUp, downColumn, upColumn);
            return plan;
        }

        /// <summary>
        /// The payments the model discounts after a parallel shift of the discount rates, the ±0.25 %
        /// the effective duration and convexity rest on: the base payments, which the model does not
        /// project again. <paramref name="exact"/> tells whether their value at the shifted rates is
        /// the value the reported effective duration and convexity imply, value × (1 ∓ duration ×
        /// 0.25 % + convexity × 0.25 %² ÷ 2).
        /// </summary>
        private static double[] ShockedPayments(AssetInvestigation asset, List<AssetValuationRow> rows, double spread, double shift, out bool exact)
        {
            var payments = rows.Select(r => r.TotalCashflow).ToArray();
            var value = rows.Sum(r => r.BasePv);
            // Revalues the unchanged base payments at each row's own discount rate moved by the
            // shift. This is the value the Taylor estimate below is tested against.
            var shifted = rows.Sum(r => r.TotalCashflow / Math.Pow(Math.Max(WorkTolerance, 1 + r.BaseDiscountRate + shift), r.TimeYears));
            var duration = asset.Input.EffectiveDuration ?? 0;
            var convexity = asset.Input.Convexity ?? 0;
            var step = Math.Abs(shift);
            // For example, with a value of 100, duration 5, convexity 30 and a shift of −0.0025,
            // the sign is −1, so implied = 100 × (1 + 0.0125 + 30 × 0.00000625 ÷ 2) = 101.259375.
            // A missing duration or convexity counts as 0.
            var implied = value * (1 - Math.Sign(shift) * duration * step + convexity * step * step / 2);
            // A zero value never counts as exact, because the duration and convexity formulas
            // divide by it.
            exact = Math.Abs(value) > 1e-12 && Close(shifted, implied, ContractFloor);
            return payments;
        }

        /// <summary>
        /// The effective duration and convexity as formulas over the payments after the shifts
        /// down and up: (value down − value up) ÷ (2 × value × 0.25 %) and (value down + value up −
        /// 2 × value) ÷ (value × 0.25 %²), each value the payments discounted at the row's rate
        /// moved by 0.25 %. Only where both shifts reproduce the reported figures and the figures
        /// are calculated rather than entered.
        /// </summary>
        private static void AddAnalyticsFormulas(SectionPlan plan, AssetInvestigation asset, ExplanationSection section,
            List<AssetValuationRow> rows, bool exact, double[]? down, double[]? up, int downColumn, int upColumn)
        {
            // Does nothing unless both shifts matched and both shift columns exist.
            if (!exact || down is null || up is null || downColumn < 0 || upColumn < 0 || rows.Count == 0) return;
            // Builds Σ payment × (1 + rate ± 0.0025)^(−t) over whole columns: the given payment
            // column, rate column 4 and time column 1.
            string? Shifted(LiveCells x, int payments, string shift) => Join(x.Column(ValuationCashflows, payments), x.Column(ValuationCashflows, 4),
                x.Column(ValuationCashflows, 1), (p, r, t) => $"SUMPRODUCT({p},(1+{r}{shift})^(-{t}))");
            // The formula is set only for steps whose IsInput flag is set.
            if (section.Find("val.an.effective") is { IsInput: true })
            {
                // For example, with a value down of 101.26, a value up of 98.76 and a value of
                // 100, the result is 2.5 ÷ (2 × 100 × 0.0025) = 5. The IF returns 0 when the base
                // value total is 0.
                plan.Formulas["val.an.effective"] = x => Join(Shifted(x, downColumn, "-0.0025"), Shifted(x, upColumn, "+0.0025"), x.Total(ValuationCashflows, 6),
                    (d, u, v) => $"IF({v}<>0,({d}-{u})/(2*{v}*0.0025),0)")!;
                plan.Notes["val.an.effective"] = "(value after the shift down − value after the shift up) ÷ (2 × value × 0.25%) (cashflow table)";
            }
            if (section.Find("val.an.convexity") is { IsInput: true })
            {
                // With the same numbers: (101.26 + 98.76 − 200) ÷ (100 × 0.0025²) = 0.02 ÷
                // 0.000625 = 32.
                plan.Formulas["val.an.convexity"] = x => Join(Shifted(x, downColumn, "-0.0025"), Shifted(x, upColumn, "+0.0025"), x.Total(ValuationCashflows, 6),
                    (d, u, v) => $"IF({v}<>0,({d}+{u}-2*{v})/({v}*0.0025^2),0)")!;
                plan.Notes["val.an.convexity"] = "(value after the shift down + value after the shift up − 2 × value) ÷ (value × 0.25%²) (cashflow table)";
            }
        }

        /// <summary>
        /// Returns null when there are no payments, when the asset is a fund, when either shocked
        /// local value step is missing, or when the valuation section has no numeric spread. If the
        /// shocked rows or totals do not match, the plan still comes back, holding only what
        /// SpreadTablePlan adds.
        /// </summary>
        private SectionPlan? AlvirioAssetPlan(AssetInvestigation asset, ExplanationSection section)
        {
            var rows = Payments(asset.Rows);
            var result = asset.Result;
            if (rows.Count == 0 || asset.IsFund
                || section.Find("alvirio.ir.up.local") == null || section.Find("alvirio.ir.down.local") == null)
            {
                return null;
            }

            var plan = new SectionPlan();
            var basechurve = CurveNodes(CurveType.RFR, CurveScenario.Base);
            var upchurve = CurveNodes(CurveType.RFR, CurveScenario.Up);
            var downchurve = CurveNodes(CurveType.RFR, CurveScenario.Down);
            // The spread is read from the valuation section, not from this one, because the
            // shocked discount rates reuse it.
            if (_explanation?.Section("VAL")?.Find("val.a.spread")?.Value is not double spread)
            {
                return null;
            }

            var horizon = rows.Max(r => r.TimeYears);
            // All three curves are cut to the same horizon so that their node lists can be
            // compared index by index.
            basechurve = NodesFor(basechurve, horizon);
            upchurve = NodesFor(upchurve, horizon);
            downchurve = NodesFor(downchurve, horizon);
            // The curve and payment tables require three curves with equal lengths and matching
            // tenors. For each row, the up and down rates must equal the base rate moved by the
            // change in the interpolated risk-free rate, and the shocked PVs must follow from
            // them.
            var tables = basechurve.Length > 0
                         && upchurve.Length == basechurve.Length && downchurve.Length == basechurve.Length
                         && basechurve.Select((n, i) => Close(n.Tenor, upchurve[i].Tenor, LiveTolerance) && Close(n.Tenor, downchurve[i].Tenor, LiveTolerance)).All(x => x)
                         && rows.All(r =>
                         {
                             var baseRate = Interpolate(basechurve, r.TimeYears);
                             // For example, with a base rate of 3.5%, a base risk-free rate of
                             // 2.0% and an up risk-free rate of 3.0%, the up rate is 4.5%.
                             var up = r.BaseDiscountRate + Interpolate(upchurve, r.TimeYears) - baseRate;
                             var down = r.BaseDiscountRate + Interpolate(downchurve, r.TimeYears) - baseRate;
                             return Close(up, r.UpDiscountRate, LiveTolerance) && Close(down, r.DownDiscountRate, LiveTolerance)
                                    && Close(r.UpCashflow / Math.Pow(1 + up, r.TimeYears), r.UpPv, ContractFloor)
                                    && Close(r.DownCashflow / Math.Pow(1 + down, r.TimeYears), r.DownPv, ContractFloor);
                         });
            // The summed shocked PVs must also match the asset result's shocked local values
            // within WorkTolerance.
            var total = Close(rows.Sum(r => r.UpPv), result.LocalInterestUpValue, WorkTolerance)
                        && Close(rows.Sum(r => r.DownPv), result.LocalInterestDownValue, WorkTolerance);
            if (tables && total)
            {
                var local = string.IsNullOrWhiteSpace(_currency) ? MoneyUnit : _currency.Trim().ToUpperInvariant();
                // The curve source in the title and note depends on whether a generated shock
                // series exists for this regime, the risk-free curve and the currency, compared
                // without regard to case.
                var generated = Run.AlvirioInterestShocks.GeneratedSeries.Any(g =>
                    g.Regime == Run.Regime && g.CurveType == CurveType.RFR
                    && string.Equals(g.Currency, local, StringComparison.OrdinalIgnoreCase));
                plan.Tables.Add(new LiveTable(AlvirioCurves, "alvirio.ir.up.local",
                    $"Solvency II risk-free curves — {local} ({(generated ? "shocks generated from the base curve" : "S2Curves tab")})",
                    new[]
                    {
                        new LiveColumn("Tenor (years)", Formatting.Number, "", Input: true),
                        new LiveColumn("Risk-free rate, base", Formatting.Rate, "", Input: true),
                        new LiveColumn("After the upward shock", Formatting.Rate, "", Input: true),
                        new LiveColumn("After the downward shock", Formatting.Rate, "", Input: true)
                    },
                    basechurve.Length,
                    (i, c) =>
                    {
                        var value = c switch
                        {
                            0 => basechurve[i].Tenor,
                            1 => basechurve[i].Rate,
                            2 => upchurve[i].Rate,
                            _ => downchurve[i].Rate
                        };
                        return LiveCell.Of(value);
                    })
                {
                    Note = generated
                        ? "Input: the base curve and the shocked curves generated from it by the Art 166–167 shocks (the factors are on the Regulatory parameters tab)."
                        : "Input: the shocked curves supplied with the base curve (Art 166 upward and Art 167 downward shocks)."
                });
                // Columns 1 to 4 reference the valuation cashflow table, so the valuation plan's
                // table must exist on the "VAL" sheet with the same row order.
                plan.Tables.Add(new LiveTable(AlvirioPayments, "alvirio.ir.up.local",
                    "Each payment revalued on the shocked curves",
                    new[]
                    {
                        new LiveColumn("Payment", Formatting.Count, ""),
                        new LiveColumn("Time (years)", Formatting.Number, ""),
                        new LiveColumn("Payment after the upward shock", Formatting.Amount, local),
                        new LiveColumn("Payment after the downward shock", Formatting.Amount, local),
                        new LiveColumn("Market swap rate", Formatting.Rate, ""),
                        new LiveColumn("Risk-free rate, base", Formatting.Rate, ""),
                        new LiveColumn("Risk-free rate, upward shock", Formatting.Rate, ""),
                        new LiveColumn("Risk-free rate, downward shock", Formatting.Rate, ""),
                        new LiveColumn("Discount rate, upward shock", Formatting.Rate, ""),
                        new LiveColumn("Discount rate, downward shock", Formatting.Rate, ""),
                        new LiveColumn("Present value, upward shock", Formatting.Amount, local, Sum: true),
                        new LiveColumn("Present value, downward shock", Formatting.Amount, local, Sum: true)
                    },
                    rows.Count,
                    (i, c) =>
                    {
                        var row = rows[i];
                        return c switch
                        {
                            0 => LiveCell.Of(i + 1d),
                            1 => LiveCell.Calc(r => r.OtherCell("VAL", ValuationCashflows, i, 1), row.TimeYears),
                            2 => Close(row.UpCashflow, row.TotalCashflow, LiveTolerance)
                                ? LiveCell.Calc(r => r.OtherCell("VAL", ValuationCashflows, i, 2), row.UpCashflow)
                                : LiveCell.Of(row.UpCashflow),
                            3 => Close(row.DownCashflow, row.TotalCashflow, LiveTolerance)
                                ? LiveCell.Calc(r => r.OtherCell("VAL", ValuationCashflows, i, 2), row.DownCashflow)
                                : LiveCell.Of(row.DownCashflow),
                            4 => LiveCell.Calc(r => r.OtherCell("VAL", ValuationCashflows, i, 3), row.BaseDiscountRate - spread),
                            5 => LiveCell.Calc(r => InterpolationFormula(r, AlvirioCurves, 1, basechurve.Length, r.Cell(AlvirioPayments, i, 1))),
                            6 => LiveCell.Calc(r => InterpolationFormula(r, AlvirioCurves, 2, basechurve.Length, r.Cell(AlvirioPayments, i, 1))),
                            7 => LiveCell.Calc(r => InterpolationFormula(r, AlvirioCurves, 3, basechurve.Length, r.Cell(AlvirioPayments, i, 1))),
                            8 => LiveCell.Calc(r => Join(r.Cell(AlvirioPayments, i, 4), r.Cell(AlvirioPayments, i, 6), r.Cell(AlvirioPayments, i, 5), r.Other("VAL", "val.a.spread"), (s, u, b, sp) => $"{s}+{u}-{b}+{sp}"), row.UpDiscountRate),
                            9 => LiveCell.Calc(r => Join(r.Cell(AlvirioPayments, i, 4), r.Cell(AlvirioPayments, i, 7), r.Cell(AlvirioPayments, i, 5), r.Other("VAL", "val.a.spread"), (s, d, b, sp) => $"{s}+{d}-{b}+{sp}"), row.DownDiscountRate),
                            10 => LiveCell.Calc(r => Join(r.Cell(AlvirioPayments, i, 2), r.Cell(AlvirioPayments, i, 8), r.Cell(AlvirioPayments, i, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}"), row.UpPv),
                            11 => LiveCell.Calc(r => Join(r.Cell(AlvirioPayments, i, 3), r.Cell(AlvirioPayments, i, 9), r.Cell(AlvirioPayments, i, 1), (p, rt, t) => $"{p}/(1+{rt})^{t}"), row.DownPv),
                            _ => LiveCell.Of(null)
                        };
                    })
                {
                    Note = "Times, payments and market swap rates come from the cashflow table of the Valuation sheet. Each risk-free rate is read from the curves above at the payment's time. Shocked discount rate = market swap rate + (shocked − base risk-free rate) + valuation spread (Valuation sheet), so the shock moves the asset's curve by the change in the risk-free curve; present value = payment ÷ (1 + rate)^time."
                });
                plan.Formulas["alvirio.ir.up.local"] = r => r.Total(AlvirioPayments, 10);
                plan.Notes["alvirio.ir.up.local"] = "Sum of the present values after the upward shock (table above)";
                // The down total uses the column named by ScDownPv, while the up total uses column
                // 10.
                plan.Formulas["alvirio.ir.down.local"] = r => r.Total(AlvirioPayments, ScDownPv);
                plan.Notes["alvirio.ir.down.local"] = "Sum of the present values after the downward shock (table above)";
            }

            // Called whether or not the shock tables were added, so the plan is returned in both
            // cases.
            SpreadTablePlan(section, plan);
            return plan;
        }
    }
}
