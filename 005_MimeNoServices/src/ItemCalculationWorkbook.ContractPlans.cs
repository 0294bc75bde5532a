/*
 * Turns saved valuation and Bermuda pricing evidence into SectionPlan objects, whose tables,
 * formulas and notes let the workbook recompute reported values from their inputs.
 * BuildContractPlans maps the Derivative or Sft payment rows into ContractPayment records and
 * hands one filtered list to the Valuation, ALVIRIO and BSCR plan builders, in that order; the ICS
 * plan is added only for derivatives. The BSCR builders first check that the rates, discount
 * factors, present values and totals they would write reproduce the recorded figures within a
 * tolerance, and return null instead of a plan when a check fails. Payment rows are paired with
 * rows of the Valuation cashflow table, so agreeing cells become references to that sheet instead
 * of copied values. Successful ALVIRIO and BSCR plans are added to _selfContained.
 */
using System.Collections.Concurrent;
using ClosedXML.Excel;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Services;

namespace MimeNo.Services
{
    internal sealed partial class ItemCalculationWorkbook : IDisposable
    {
        /// <summary>
        /// Reads the contract from Derivative first and falls back to Sft, so when both are set
        /// only the derivative is used; with neither, no plan is written. Each plan is stored under
        /// its section code in report.Plans only when its builder returns one. A missing or failed
        /// Valuation plan stops the rest, while a failed ALVIRIO or BSCR plan leaves the others
        /// unaffected.
        /// </summary>
        private void BuildContractPlans(ExplanationReport report)
        {
            // These are filled from whichever contract is present: the payment rows, the workbook
            // keys for that contract type, the saved upward and downward interest values and the
            // calibration adjustment.
            List<ContractPayment> valuationRows;
            ContractKeys keys;
            double up;
            double down;
            double adjustment;
            if (Derivative is { } derivative)
            {
                // Currency codes are trimmed and upper-cased, and a null currency becomes empty,
                // so the ordinal comparisons made later against the BMA rows, which are built the
                // same way, see identical text.
                valuationRows = derivative.Rows.Select(r => new ContractPayment(
                    ItemReportSheet.Plain(r.LegLabel), r.TimeYears, (r.Currency ?? string.Empty).Trim().ToUpperInvariant(),
                    r.BaseLocalCashflow, r.UpLocalCashflow, r.DownLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate,
                    r.BaseDiscountFactor, r.UpDiscountFactor, r.DownDiscountFactor, r.BasePv, r.UpPv, r.DownPv)).ToList();
                keys = DerivativeKeys;
                up = derivative.Result.InterestUpValue;
                down = derivative.Result.InterestDownValue;
                adjustment = derivative.Result.CalibrationAdjustmentBase;
            }
            else if (Sft is { } sft)
            {
                // A financing transaction has one currency on its input, and that currency is
                // applied to every row.
                var currency = (sft.Input.Currency ?? string.Empty).Trim().ToUpperInvariant();
                valuationRows = sft.Rows.Select(r => new ContractPayment(
                    ItemReportSheet.Plain(r.EventType), r.TimeYears, currency,
                    r.BaseLocalCashflow, r.UpLocalCashflow, r.DownLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate,
                    r.BaseDiscountFactor, r.UpDiscountFactor, r.DownDiscountFactor, r.BasePv, r.UpPv, r.DownPv)).ToList();
                keys = FinancingKeys;
                up = sft.Result.InterestUpValue;
                down = sft.Result.InterestDownValue;
                adjustment = sft.Result.CalibrationAdjustmentBase;
            }
            else return;
            // Rows whose base, upward and downward payments are all zero are dropped before any
            // plan is built; if none remain, there is nothing to explain.
            valuationRows = valuationRows.Where(r => r.Base != 0 || r.Up != 0 || r.Down != 0).ToList();
            if (valuationRows.Count == 0) return;
            // A missing explanation or Valuation section ends the method here, which is why the
            // later section lookups can treat _explanation as non-null.
            var valuation = _explanation?.Section("VAL");
            if (valuation is null) return;
            var valuationPlan = ContractValuationPlan(valuationRows, keys, valuation);
            if (valuationPlan is null) return;
            report.Plans["VAL"] = valuationPlan;
            // The Valuation plan is built first. The ALVIRIO and BSCR plans reuse the same rows and
            // are attempted only when it succeeded.
            var section = _explanation!.Section("ALVIRIO");
            if (section is not null)
            {
                // The ALVIRIO builder also receives the saved shocked values and the adjustment;
                // the section is marked self-contained only when it returns a plan.
                var alvirioPlan = ContractAlvirioPlan(valuationRows, keys, section, up, down, adjustment);
                if (alvirioPlan is not null) { report.Plans["ALVIRIO"] = alvirioPlan; _selfContained.Add("ALVIRIO"); }
            }

            var bscr = _explanation.Section("BSCR");
            if (bscr is not null)
            {
                // The BSCR builder adds BSCR to _selfContained itself when it succeeds.
                var bscrPlan = ContractBermudaPlan(valuationRows, keys, bscr, adjustment);
                if (bscrPlan is not null) report.Plans["BSCR"] = bscrPlan;
            }
            // The ICS interest plan depends only on the derivative and the ICS section, not on the
            // payment rows.
            if (Derivative is not null && _explanation.Section("ICS") is { } ics)
            {
                var icsPlan = IcsDerivativeInterestPlan(ics);
                if (icsPlan is not null) report.Plans["ICS"] = icsPlan;
            }
        }

        /// <summary>
        /// Builds the BSCR plan for a contract from the saved Bermuda valuation: a table of each
        /// payment on the BMA base, upward and downward curves, plus formulas that sum each present
        /// value column and add one fixed adjustment. It returns null unless the evidence is
        /// reconciled, both shocked values are inputs of the section, one adjustment covers every
        /// scenario, and every row and total reproduces the saved figures.
        /// </summary>
        private SectionPlan? ContractBermudaPlan(
            List<ContractPayment> valuationRows,
            ContractKeys keys,
            ExplanationSection section,
            double adjustment)
        {
            var saved = _snapshot.BermudaValuation;
            // Without both shocked values as input items, there are no cells for the formulas to
            // replace.
            if (!saved.Reconciled || section.Find("bscr.int.up.value") is not { IsInput: true }
                || section.Find("bscr.int.down.value") is not { IsInput: true }) return null;

            // Only a single fixed adjustment is supported: the first scenario's value is used, or
            // 0 when there are no scenarios. A scenario with another adjustment makes the table
            // unable to reproduce the saved values, so no plan is built.
            var bmaAdjustment = saved.Scenarios.Select(x => x.FixedAdjustment).DefaultIfEmpty(0).First();
            if (saved.Scenarios.Any(x => !Close(x.FixedAdjustment, bmaAdjustment, 1e-12))) return null;
            // Recalibrated means the BMA adjustment differs from the Valuation sheet's adjustment.
            // Within 1e-12, 0.5 and 0.5000000000001 count as equal.
            var recalibrated = !Close(bmaAdjustment, adjustment, 1e-12);
            double? baseValue; double? up; double? down; List<ContractPayment> rows;
            // The BMA rows come from the saved construction for whichever contract type is
            // present, in the same ContractPayment shape as the Valuation rows so the two can be
            // paired. A financing contract also needs Sft for its currency.
            if (BmaDerivative is { } derivative)
            {
                baseValue = derivative.InterestBaseValue; up = derivative.InterestUpValue; down = derivative.InterestDownValue;
                rows = saved.DerivativeConstruction.Select(r => new ContractPayment(
                    ItemReportSheet.Plain(r.LegLabel), r.TimeYears, (r.Currency ?? string.Empty).Trim().ToUpperInvariant(),
                    r.BaseLocalCashflow, r.UpLocalCashflow, r.DownLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate,
                    r.BaseDiscountFactor, r.UpDiscountFactor, r.DownDiscountFactor, r.BasePv, r.UpPv, r.DownPv)).ToList();
            }
            else if (BmaSft is { } financing && Sft is { } transaction)
            {
                baseValue = financing.InterestBaseValue; up = financing.InterestUpValue; down = financing.InterestDownValue;
                var currency = (transaction.Input.Currency ?? string.Empty).Trim().ToUpperInvariant();
                rows = saved.FinancingConstruction.Select(r => new ContractPayment(
                    ItemReportSheet.Plain(r.EventType), r.TimeYears, currency,
                    r.BaseLocalCashflow, r.UpLocalCashflow, r.DownLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate,
                    r.BaseDiscountFactor, r.UpDiscountFactor, r.DownDiscountFactor, r.BasePv, r.UpPv, r.DownPv)).ToList();
            }
            else return null;
            rows = rows.Where(r => r.Base != 0 || r.Up != 0 || r.Down != 0).ToList();
            // All three saved BMA interest values must exist, because they are the totals the
            // table has to reproduce.
            if (rows.Count == 0 || baseValue is not { } bitmapBase || up is not { } bitmapUp || down is not { } bitmapDown) return null;
            if (recalibrated)
            {
                // When recalibrated, the footer writes the adjustment as market value minus the
                // base total. The base total plus the saved adjustment must therefore already
                // equal the Valuation market value: a market value of 1,000 with base present
                // values summing to 980 needs an adjustment of 20.
                var marketValue = _explanation?.Section("VAL")?.Find(keys.Value)?.Value;
                if (marketValue is not { } bitmapMarket
                    || !Close(rows.Sum(r => r.BasePv) + bmaAdjustment, bitmapMarket, WorkTolerance)) return null;
            }
            // Each row's discount factors must follow from its rates and time, and each present
            // value must equal payment × discount factor × exchange rate. Each scenario total plus
            // the adjustment must then match the saved value, or the sheet formulas would not
            // reproduce the evidence.
            if (!rows.All(r => Close(LiabilityFactor(r.BaseRate, r.Time), r.BaseDf, LiveTolerance)
                   && Close(LiabilityFactor(r.UpRate, r.Time), r.UpDf, LiveTolerance)
                   && Close(LiabilityFactor(r.DownRate, r.Time), r.DownDf, LiveTolerance)
                   && Close(r.Base * r.BaseDf * r.Fx, r.BasePv, ContractFloor)
                   && Close(r.Up * r.UpDf * r.Fx, r.UpPv, ContractFloor)
                   && Close(r.Down * r.DownDf * r.Fx, r.DownPv, ContractFloor))
                || !Close(rows.Sum(r => r.BasePv) + bmaAdjustment, bitmapBase, WorkTolerance)
                || !Close(rows.Sum(r => r.UpPv) + bmaAdjustment, bitmapUp, WorkTolerance)
                || !Close(rows.Sum(r => r.DownPv) + bmaAdjustment, bitmapDown, WorkTolerance)) return null;

            // Only payments after time 0 read a curve. Currencies are de-duplicated
            // case-insensitively and sorted ordinally, and this order fixes the index of each
            // currency's curve table.
            var currencies = rows.Where(r => r.Time > 0).Select(r => r.Currency)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Holds the base, upward and downward node arrays for each currency. It is emptied
            // when any currency fails, so it ends either complete or empty.
            var curves = new Dictionary<string, (double T, double R)[][]>(StringComparer.OrdinalIgnoreCase);
            // The BMA curves of a currency and scenario the pricing evidence holds, by tenor.
            (double T, double R)[] BermudaCurveNodes(string currency, CurveScenario scenario, double last) => NodesFor(saved.PricingCurves
                .Where(p => p.Regime == Run.Regime && p.CurveType == CurveType.RFR && p.Scenario == scenario
                    && string.Equals(p.Currency?.Trim(), currency, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.TenorYears).Select(p => (p.TenorYears, p.Rate)).ToArray(), last);
            foreach (var currency in currencies)
            {
                // The list is never empty, because the currency came from a row after time 0, so
                // Max below cannot fail.
                var paymentRows = rows.Where(r => r.Time > 0 && string.Equals(r.Currency, currency, StringComparison.OrdinalIgnoreCase)).ToList();
                var maxTime = paymentRows.Max(r => r.Time);
                var tableCurves = new[] { BermudaCurveNodes(currency, CurveScenario.Base, maxTime), BermudaCurveNodes(currency, CurveScenario.Up, maxTime), BermudaCurveNodes(currency, CurveScenario.Down, maxTime) };
                // A currency's curves qualify only if the base curve has nodes, the shocked curves
                // have as many nodes at the same tenors, and interpolating each curve at every
                // payment time gives that row's rate. The first failure drops all live curves.
                if (tableCurves[0].Length == 0 || tableCurves.Any(x => x.Length != tableCurves[0].Length
                    || x.Select((p, i) => Close(p.T, tableCurves[0][i].T, LiveTolerance)).Any(same => !same))
                    || !paymentRows.All(r => Close(Interpolate(tableCurves[0], r.Time), r.BaseRate, LiveTolerance)
                        && Close(Interpolate(tableCurves[1], r.Time), r.UpRate, LiveTolerance)
                        && Close(Interpolate(tableCurves[2], r.Time), r.DownRate, LiveTolerance))) { curves.Clear(); break; }
                curves[currency] = tableCurves;
            }
            // Live decides whether rates become lookups into curve tables or are written as
            // inputs. It needs a curve set for every currency and at least one currency.
            var live = curves.Count == currencies.Count && currencies.Count > 0;
            // Keeps any Valuation row from being claimed twice.
            var used = new HashSet<int>();
            var map = new int[rows.Count];
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Each BMA row is paired with at most one unused Valuation row by label, currency
                // and time, so duplicate payments pair one-to-one. A row left unmatched stays at
                // -1.
                map[i] = Enumerable.Range(0, valuationRows.Count).FirstOrDefault(v => !used.Contains(v)
                    && valuationRows[v].Label == r.Label
                    && Close(valuationRows[v].Time, r.Time, 1e-12)
                    && valuationRows[v].Currency == r.Currency, -1);
                if (map[i] >= 0) used.Add(map[i]);
            }
            // A payment links to its Valuation row only where the amount agrees with that row's
            // base payment.
            bool Matches(int i, double amount) => map[i] >= 0 && Close(amount, valuationRows[map[i]].Base, LiveTolerance);
            // A single payment column is used only when every row matched and its base, upward and
            // downward payments agree with the Valuation payment. Otherwise floating payments
            // differ per curve and need three columns.
            var single = rows.Select((r, i) => Matches(i, r.Base) && Matches(i, r.Up) && Matches(i, r.Down)).All(x => x);
            // Columns 0 to 2 hold the label, time and currency, and payments start at column 3, so
            // the later positions depend on single. With single, fxColumn is 4, rate is 5 and pv
            // is 8; with three payment columns they are 6, 7 and 10.
            var columns = new List<LiveColumn> { new(keys.LabelHeader, ExplanationFormat.Text), new("Time (years)", ExplanationFormat.Years), new("Currency", ExplanationFormat.Text) };
            int[] paidColumns;
            if (single)
            {
                // All three scenarios read the one payment column.
                paidColumns = [3, 3, 3];
                columns.Add(new("Payment (local)", ExplanationFormat.Number));
            }
            else
            {
                paidColumns = [3, 4, 5];
                columns.Add(new("Payment, base (local)", ExplanationFormat.Number));
                columns.Add(new("Payment, upward shock (local)", ExplanationFormat.Number));
                columns.Add(new("Payment, downward shock (local)", ExplanationFormat.Number));
            }
            var fxColumn = columns.Count;
            columns.Add(new("Exchange rate", ExplanationFormat.Factor));
            var rate = columns.Count;
            // Rates are marked as inputs when they cannot be looked up from curve tables.
            columns.Add(new("BMA base rate", ExplanationFormat.Rate, Input: !live));
            columns.Add(new("BMA rate, upward shock", ExplanationFormat.Rate, Input: !live));
            columns.Add(new("BMA rate, downward shock", ExplanationFormat.Rate, Input: !live));
            var pv = columns.Count;
            columns.Add(new("Present value, base", ExplanationFormat.Number, MoneyUnit, Sum: true));
            columns.Add(new("Present value, upward shock", ExplanationFormat.Number, MoneyUnit, Sum: true));
            columns.Add(new("Present value, downward shock", ExplanationFormat.Number, MoneyUnit, Sum: true));
            var plan = new SectionPlan();
            // The tables attach to bscr.int.base.value when the section has that item, and
            // otherwise to bscr.int.down.value.
            var intermediate = section.Find("bscr.int.base.value") is not null ? "bscr.int.base.value" : "bscr.int.down.value";
            if (live)
            {
                // Adds one curve table per currency, named by its position in currencies; the rate
                // formulas look tables up by the same index. Column 0 of a table holds the base
                // curve's tenors, and column k holds the rates of curve k − 1.
                for (var c = 0; c < currencies.Count; c++)
                {
                    var curveSet = curves[currencies[c]];
                    plan.Tables.Add(new LiveTable(CurveTable(BmaCurves, c), intermediate,
                        "BMA interest rate curves — " + currencies[c] + " (BMA curves)", new[]
                        {
                            new LiveColumn("Tenor (years)", ExplanationFormat.Years, Input: true),
                            new LiveColumn("Base", ExplanationFormat.Rate, Input: true),
                            new LiveColumn("After the upward shock", ExplanationFormat.Rate, Input: true),
                            new LiveColumn("After the downward shock", ExplanationFormat.Rate, Input: true)
                        }, curveSet[0].Length, (i, col) => LiveCell.Of(col == 0 ? curveSet[0][i].T : curveSet[col - 1][i].R))
                    { Note = "Input: the BMA base curve and the curves after the prescribed upward and downward shocks." });
                }
            }
            // Each cell is either a plain value or a formula paired with the value it should
            // evaluate to.
            plan.Tables.Add(new LiveTable(BmaPayments, intermediate,
                "Each payment projected and discounted on the three BMA curves", columns, rows.Count, (i, c) =>
                {
                    var r = rows[i];
                    string? At(LiveCells x, int column) => x.Cell(BmaPayments, i, column);
                    // Refers to the given column of the matched Valuation cashflow row; an
                    // unmatched row writes the value itself.
                    LiveCell Linked(int column, object value) => map[i] < 0 ? LiveCell.Of(value) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], column), value);
                    // Links to column 3 of the Valuation cashflow table only when the amount
                    // equals that row's base payment.
                    LiveCell Paid(double amount) => !Matches(i, amount) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 3), amount);
                    if (c == 0) return Linked(0, r.Label);
                    if (c == 1) return Linked(1, r.Time);
                    if (c == 2) return LiveCell.Of(r.Currency);
                    // Cells before fxColumn are payments; with three columns, column 3 is base, 4
                    // upward and 5 downward.
                    if (c < fxColumn) return Paid(single ? r.Base : c == paidColumns[0] ? r.Base : c == paidColumns[1] ? r.Up : r.Down);
                    // The exchange rate links to the Valuation row only when a match exists and the
                    // rates agree; otherwise the row's own rate is written.
                    if (c == fxColumn) return map[i] < 0 || !Close(r.Fx, valuationRows[map[i]].Fx, LiveTolerance) ? LiveCell.Of(r.Fx) : Linked(4, r.Fx);
                    // c − rate gives 0, 1 or 2 for the base, upward and downward rate, and c −
                    // rate + 1 is the matching column of the currency's curve table.
                    if (c < pv)
                    {
                        var rateValue = (c - rate) switch { 0 => r.BaseRate, 1 => r.UpRate, _ => r.DownRate };
                        var curve = currencies.IndexOf(r.Currency);
                        // A rate becomes a curve lookup at the row's time cell only when curves
                        // are live, the currency has a table and the payment is after time 0;
                        // otherwise the recorded rate is written.
                        return !live || curve < 0 || !(r.Time > 0) ? LiveCell.Of(rateValue) : LiveCell.Calc(x => InterpolationFormula(x, CurveTable(BmaCurves, curve), c - rate + 1, curves[r.Currency][0].Length, At(x, 1)), rateValue);
                    }
                    var scenario = c - pv;
                    var value = scenario switch { 0 => r.BasePv, 1 => r.UpPv, _ => r.DownPv };
                    // MAX(0, time) leaves a payment at or before time 0 undiscounted. For example,
                    // a payment of 100 at rate 0.05, time 2 and exchange rate 1 gives 100/1.05^2 ≈
                    // 90.70.
                    return LiveCell.Calc(x => Join(At(x, paidColumns[scenario]), At(x, rate + scenario), At(x, 1), At(x, fxColumn), (p, rt, t, f) => $"{p}/(1+{rt})^MAX(0,{t})*{f}"), value);
                })
            {
                // The note's wording follows the same single and live choices that shaped the
                // columns and cells.
                Note = (single
                    ? "Times, payments and exchange rates come from the cashflow table of the Valuation sheet. "
                    : "Times, exchange rates and base payments come from the cashflow table of the Valuation sheet where they agree with it; the model projects the payments again on each BMA curve (floating coupons follow the curve), so a payment that differs is an input. ")
                    + (live ? "Each BMA rate is read from the curves of the payment's currency above; " : "BMA rates: the BMA curves at each payment's time (inputs); ")
                    + "present value = payment ÷ (1 + rate)^time × exchange rate; each value adds the calibration adjustment, held fixed."
            });
            // Tables[^1] is the payment table just added, which comes after any curve tables.
            var table = plan.Tables[^1];
            if (recalibrated)
            {
                // The footer formula is the market value cell minus the base present value total,
                // so the base value comes out equal to the Valuation market value.
                table.Footers.Add(new LiveFooter("adjustment", "Calibration adjustment on the BMA curves",
                    ExplanationFormat.Number, cells => Join(cells.Other("VAL", keys.Value), cells.Total(BmaPayments, pv), (value, total) => value + "-" + total)!,
                    bmaAdjustment, "Market value (Valuation sheet) − present value on the BMA base curve, so the base value is the market value; held fixed on the shocked curves."));
            }
            // The tail names the adjustment that AdjustedTotal adds: the footer when recalibrated,
            // nothing when the Valuation adjustment is exactly zero, and otherwise the Valuation
            // sheet's adjustment cell.
            var intermediateTail = recalibrated
                ? " (table above) + calibration adjustment on the BMA curves"
                : adjustment == 0 ? " (table above)" : " (table above) + calibration adjustment (Valuation sheet)";
            // A scenario's present values plus the adjustment that tail names; a missing total or
            // adjustment cell leaves the step without a formula rather than with a partial sum.
            string? AdjustedTotal(LiveCells x, int column)
            {
                var total = x.Total(BmaPayments, column);
                if (total == null) return null;
                if (recalibrated)
                {
                    // Reads the footer by the key "adjustment", the same key used when the
                    // recalibrated footer is added.
                    var a = x.Footer(BmaPayments, "adjustment");
                    return a == null ? null : total + "+" + a;
                }
                // An exact zero adjustment adds nothing, so the formula is just the total.
                if (adjustment == 0) return total;
                var addition = x.Other("VAL", keys.Adjustment);
                return addition == null ? null : total + "+" + addition;
            }
            // The base value gets a formula only when it is an input, while the shocked values
            // were checked as inputs on entry. pv, pv + 1 and pv + 2 are the base, upward and
            // downward present value columns.
            if (section.Find("bscr.int.base.value") is { IsInput: true }) { plan.Formulas["bscr.int.base.value"] = x => AdjustedTotal(x, pv)!; plan.Notes["bscr.int.base.value"] = "Sum of the present values on the BMA base curve" + intermediateTail; }
            plan.Formulas["bscr.int.up.value"] = x => AdjustedTotal(x, pv + 1)!; plan.Notes["bscr.int.up.value"] = "Sum of the present values on the upward-shock curve" + intermediateTail;
            plan.Formulas["bscr.int.down.value"] = x => AdjustedTotal(x, pv + 2)!; plan.Notes["bscr.int.down.value"] = "Sum of the present values on the downward-shock curve" + intermediateTail;
            plan.OmitTables.Add("Revaluation by BMA curve");
            plan.OmitTables.Add("Payments discounted on each BMA curve");
            // BSCR is marked self-contained only once the plan is complete.
            _selfContained.Add("BSCR");
            return plan;
        }

        /// <summary>An asset's values on the three BMA curves, from the Bermuda pricing evidence.</summary>
        private SectionPlan? BermudaAssetPlan(AssetInvestigation asset, ExplanationSection section)
        {
            var saved = _snapshot.BermudaValuation;
            // Asset payments use TotalCashflow as the base amount, the RFR curve, the saved fixed
            // pricing spread, and the val.a.spread and val.a.fx Valuation keys. The amounts they
            // can link to come from the asset's own payment rows.
            return BermudaItemPlan(section,
                saved.AssetConstruction.Select(r => new BmaPayment(r.TimeYears, r.TotalCashflow, r.UpCashflow, r.DownCashflow,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate, r.BasePv, r.UpPv, r.DownPv)).ToList(),
                Payments(asset.Rows).Select(r => (r.TimeYears, r.TotalCashflow)).ToList(),
                CurveType.RFR, saved.FixedPricingSpread, "val.a.spread", "val.a.fx", liability: false);
        }

        /// <summary>A liability's values on the three BMA curves, from the Bermuda pricing evidence.</summary>
        private SectionPlan? BermudaLiabilityPlan(LiabilityInvestigation liability, ExplanationSection section)
        {
            var saved = _snapshot.BermudaValuation;
            // Liability payments use CalibratedCashflow as the base amount and the curve type
            // recorded in the evidence, with no spread and no spread key; liability: true allows
            // an undiscounted payment at time 0.
            return BermudaItemPlan(section,
                saved.LiabilityConstruction.Select(r => new BmaPayment(r.TimeYears, r.CalibratedCashflow, r.UpCashflow, r.DownCashflow,
                    r.BaseDiscountRate, r.UpDiscountRate, r.DownDiscountRate, r.BasePv, r.UpPv, r.DownPv)).ToList(),
                Payments(liability.Rows).Select(r => (r.TimeYears, r.CalibratedCashflow)).ToList(),
                saved.LiabilityCurveType, 0d, null, "val.l.fx", liability: true);
        }

        /// <summary>
        /// An item's Bermuda interest rate revaluation as formulas: each payment the pricing model
        /// projected on the BMA base, upward and downward curves of the item's currency, discounted
        /// at the curve plus the fixed pricing spread, the sums carried to the reporting currency at
        /// the Valuation sheet's exchange rate. A payment at the time of a Valuation payment and
        /// equal to it links to it. Only built when every rate, present value and total the model
        /// recorded follows from the curves.
        /// </summary>
        private SectionPlan? BermudaItemPlan(ExplanationSection section, List<BmaPayment> rows,
            List<(double Time, double Amount)> valuationRows, CurveType curveType, double spread,
            string? spreadKey, string fxKey, bool liability)
        {
            var saved = _snapshot.BermudaValuation;
            rows = rows.Where(r => r.Base != 0 || r.Up != 0 || r.Down != 0).ToList();
            // Unlike the contract plan, the shocked values must hold numbers, and the exchange
            // rate must be found in the Valuation section under fxKey, since every total is
            // converted by it.
            if (!saved.Reconciled || rows.Count == 0
                || section.Find("bscr.int.up.value") is not { IsInput: true, Value: double upValue }
                || section.Find("bscr.int.down.value") is not { IsInput: true, Value: double downValue }
                || _explanation?.Section("VAL")?.Find(fxKey)?.Value is not double fx) return null;
            var currency = (_currency ?? string.Empty).Trim();
            // The latest payment time is passed to NodesFor for every scenario.
            var last = rows.Max(r => r.Time);
            // nodes[0], nodes[1] and nodes[2] are the base, upward and downward curves; this order
            // matches curve table columns 1 to 3 and the rate columns.
            var nodes = new[] { CurveScenario.Base, CurveScenario.Up, CurveScenario.Down }
                .Select(s => NodesFor(saved.PricingCurves
                    .Where(p => p.Regime == Run.Regime && p.CurveType == curveType && p.Scenario == s
                        && string.Equals(p.Currency?.Trim(), currency, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.TenorYears).Select(p => (p.TenorYears, p.Rate)).ToArray(), last)).ToArray();
            // All three curves share the base curve's tenors, so one tenor column serves them.
            if (nodes[0].Length == 0 || nodes.Any(n => n.Length != nodes[0].Length
                    || n.Select((p, i) => Close(p.Tenor, nodes[0][i].Tenor, LiveTolerance)).Any(same => !same))) return null;
            // Checks one payment against the curves. A payment at or before time 0 passes only for
            // a liability whose three rates are zero and whose present values equal its payments,
            // that is, undiscounted.
            bool Holds(BmaPayment r)
            {
                if (r.Time <= 0) return liability && r.BaseRate == 0 && r.UpRate == 0 && r.DownRate == 0 && Close(r.Base, r.BasePv, ContractFloor) && Close(r.Up, r.UpPv, ContractFloor) && Close(r.Down, r.DownPv, ContractFloor);
                // Each scenario rate is that scenario's curve at the payment time plus the spread,
                // the same rate the sheet shows.
                var rr = nodes.Select(n => Interpolate(n, r.Time) + spread).ToArray();
                // Each present value must equal the payment times LiabilityFactor at the
                // spread-inclusive rate.
                return Close(rr[0], r.BaseRate, LiveTolerance) && Close(rr[1], r.UpRate, LiveTolerance) && Close(rr[2], r.DownRate, LiveTolerance)
                    && Close(r.Base * LiabilityFactor(rr[0], r.Time), r.BasePv, ContractFloor)
                    && Close(r.Up * LiabilityFactor(rr[1], r.Time), r.UpPv, ContractFloor)
                    && Close(r.Down * LiabilityFactor(rr[2], r.Time), r.DownPv, ContractFloor);
            }
            // Totals are multiplied by the exchange rate before comparison, and the base total is
            // checked only when the section holds a numeric base value. For example, present
            // values summing to 500 at an exchange rate of 1.2 must give 600.
            if (!rows.All(Holds)
                || (section.Find("bscr.int.base.value")?.Value is double baseValue && !Close(rows.Sum(r => r.BasePv) * fx, baseValue, WorkTolerance))
                || !Close(rows.Sum(r => r.UpPv) * fx, upValue, WorkTolerance)
                || !Close(rows.Sum(r => r.DownPv) * fx, downValue, WorkTolerance)) return null;

            // atZero tells the rate formulas and the note to allow for a payment at time 0.
            var atZero = rows.Any(r => r.Time <= 0);
            // Each payment is matched to the Valuation payment at the same time, if any.
            var map = rows.Select(r => valuationRows.FindIndex(v => Close(v.Time, r.Time, 1e-12))).ToArray();
            bool Matches(int i, double amount) => map[i] >= 0 && Close(amount, valuationRows[map[i]].Amount, LiveTolerance);
            var single = rows.Select((r, i) => Matches(i, r.Base) && Matches(i, r.Up) && Matches(i, r.Down)).All(x => x);
            // Column 0 numbers the payments and column 1 holds the time, so payments start at
            // column 2. With single, rate is 3 and pv is 6; otherwise rate is 5 and pv is 8.
            var columns = new List<LiveColumn> { new("Payment", ExplanationFormat.Count), new("Time (years)", ExplanationFormat.Years) };
            int[] paid;
            if (single)
            {
                paid = [2, 2, 2];
                columns.Add(new("Payment", ExplanationFormat.Amount, _currency ?? ""));
            }
            else
            {
                paid = [2, 3, 4];
                columns.Add(new("Payment, base", ExplanationFormat.Amount, _currency ?? ""));
                columns.Add(new("Payment, upward shock", ExplanationFormat.Amount, _currency ?? ""));
                columns.Add(new("Payment, downward shock", ExplanationFormat.Amount, _currency ?? ""));
            }
            var rate = columns.Count;
            columns.Add(new("BMA base rate", ExplanationFormat.Rate));
            columns.Add(new("BMA rate, upward shock", ExplanationFormat.Rate));
            columns.Add(new("BMA rate, downward shock", ExplanationFormat.Rate));
            var pv = columns.Count;
            columns.Add(new("Present value, base", ExplanationFormat.Amount, _currency ?? "", Sum: true));
            columns.Add(new("Present value, upward shock", ExplanationFormat.Amount, _currency ?? "", Sum: true));
            columns.Add(new("Present value, downward shock", ExplanationFormat.Amount, _currency ?? "", Sum: true));

            var plan = new SectionPlan();
            var target = section.Find("bscr.int.base.value") is not null ? "bscr.int.base.value" : "bscr.int.down.value";
            // One curve table, named BmaCurves, serves the item's single currency. Column 0 holds
            // the base curve's tenors, and column c holds the rates of nodes[c − 1].
            plan.Tables.Add(new LiveTable(BmaCurves, target, "BMA interest rate curves — " + currency + " (BMA curves)", new[]
                {
                    new LiveColumn("Tenor (years)", ExplanationFormat.Years, Input: true),
                    new LiveColumn("Base", ExplanationFormat.Rate, Input: true),
                    new LiveColumn("After the upward shock", ExplanationFormat.Rate, Input: true),
                    new LiveColumn("After the downward shock", ExplanationFormat.Rate, Input: true)
                }, nodes[0].Length, (i, c) => LiveCell.Of(c == 0 ? nodes[0][i].Tenor : nodes[c - 1][i].Rate))
            { Note = "Input: the BMA base curve and the curves after the prescribed upward and downward shocks." });
            plan.Tables.Add(new LiveTable(BmaPayments, target, "Each payment projected and discounted on the three BMA curves", columns, rows.Count, (i, c) =>
            {
                var r = rows[i];
                string? At(LiveCells x, int column) => x.Cell(BmaPayments, i, column);
                // Links to the Valuation sheet only when the amount agrees with the matched
                // Valuation payment; otherwise the model's amount is written.
                LiveCell Link(double amount) => !Matches(i, amount) ? LiveCell.Of(amount) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 2), amount);
                // Numbering starts at 1, so the first payment shows as 1.
                if (c == 0) return LiveCell.Of(i + 1d);
                // Time links to column 1 of the matched Valuation cashflow row whenever a match
                // exists, whatever the amounts.
                if (c == 1) return map[i] < 0 ? LiveCell.Of(r.Time) : LiveCell.Calc(x => x.OtherCell("VAL", ValuationCashflows, map[i], 1), r.Time);
                // Cells before rate are payments; with three columns, column 2 is base, 3 upward
                // and 4 downward.
                if (c < rate) return Link(single ? r.Base : c == paid[0] ? r.Base : c == paid[1] ? r.Up : r.Down);
                // The rate cell shows the curve rate without the spread, because the present value
                // adds the spread separately.
                if (c < pv) return LiveCell.Calc(x => LiabilityRateFormula(x, BmaCurves, c - rate + 1, nodes[0].Length, At(x, 1), atZero), (c - rate) switch { 0 => r.BaseRate - spread, 1 => r.UpRate - spread, _ => r.DownRate - spread });
                var scenario = c - pv;
                // Divides the payment by (1 + rate + spread cell)^time. Without a spread key, as
                // for a liability, the spread term is left out; at time 0 the power is 1, so the
                // amount stays undiscounted, as Holds required.
                return LiveCell.Calc(x =>
                {
                    var spreadCell = spreadKey == null ? null : x.Other("VAL", spreadKey);
                    // A spread key whose cell cannot be found gives no formula rather than a
                    // present value that silently leaves the spread out.
                    if (spreadKey != null && spreadCell == null) return null;
                    var plus = spreadCell == null ? "" : "+" + spreadCell;
                    return Join(At(x, paid[scenario]), At(x, rate + scenario), At(x, 1), (p, rt, t) => $"{p}/(1+{rt}{plus})^{t}");
                }, scenario switch { 0 => r.BasePv, 1 => r.UpPv, _ => r.DownPv });
            })
            {
                Note = (single
                    ? "Times and payments come from the cashflow table of the Valuation sheet. "
                    : "Times and base payments come from the cashflow table of the Valuation sheet where they agree with it; the model projects the payments again on each BMA curve, so a payment that differs is an input. ")
                    + "Each BMA rate is read from the curves above at the payment's time; present value = payment ÷ (1 + rate"
                    + (spreadKey == null ? "" : " + valuation spread") + ")^time."
                    + (atZero ? " The payment at time 0 is not discounted." : "")
            });
            // Each scenario total is converted at the Valuation sheet's exchange rate.
            string? FxTotal(LiveCells x, int column) => Join(x.Total(BmaPayments, column), x.Other("VAL", fxKey), (total, r) => total + "*" + r);
            // The base formula is added only when bscr.int.base.value is an input of the section.
            if (section.Find("bscr.int.base.value") is { IsInput: true })
            {
                plan.Formulas["bscr.int.base.value"] = x => FxTotal(x, pv)!;
                plan.Notes["bscr.int.base.value"] = "Sum of the present values on the BMA base curve (table above) × exchange rate (Valuation sheet)";
            }
            plan.Formulas["bscr.int.up.value"] = x => FxTotal(x, pv + 1)!;
            plan.Notes["bscr.int.up.value"] = "Sum of the present values on the upward-shock curve (table above) × exchange rate (Valuation sheet)";
            plan.Formulas["bscr.int.down.value"] = x => FxTotal(x, pv + 2)!;
            plan.Notes["bscr.int.down.value"] = "Sum of the present values on the downward-shock curve (table above) × exchange rate (Valuation sheet)";
            plan.OmitTables.Add("Revaluation by BMA curve");
            plan.OmitTables.Add("Payments discounted on each BMA curve");
            _selfContained.Add("BSCR");
            return plan;
        }

        /// <summary>
        /// For each currency of the payments after time 0, takes the first Run.Curves curve of the
        /// scenario whose interpolation at every payment time reproduces the rate selected by rate.
        /// Candidates are the type already recorded in types for that currency, or else RFR, RFRVA
        /// and MarketSwap in that order. A found type is written back, so a later call with the
        /// same dictionary tries only that type. Returns null when any currency has no fitting
        /// curve, and an empty dictionary when no payment is after time 0.
        /// </summary>
        private Dictionary<string, (double Tenor, double Rate)[]>? ContractCurves(List<ContractPayment> rows, CurveScenario scenario,
            Func<ContractPayment, double> rate, Dictionary<string, CurveType>? types = null)
        {
            var curves = new Dictionary<string, (double Tenor, double Rate)[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in rows.Where(r => r.Time > 0).GroupBy(r => r.Currency, StringComparer.OrdinalIgnoreCase))
            {
                var maxTime = group.Max(r => r.Time);
                var candidates = types is not null && types.TryGetValue(group.Key, out var chosen)
                    ? [chosen] : new[] { CurveType.RFR, CurveType.RFRVA, CurveType.MarketSwap };
                var solved = false;
                foreach (var type in candidates)
                {
                    var nodes = NodesFor(
                        Run.Curves.Where(p => p.Regime == Run.Regime
                            && p.CurveType == type && p.Scenario == scenario
                            && string.Equals(p.Currency?.Trim(), group.Key, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(p => p.TenorYears).Select(p => (p.TenorYears, p.Rate)).ToArray(), maxTime);
                    if (nodes.Length == 0 || !group.All(r => Close(Interpolate(nodes, r.Time), rate(r), LiveTolerance))) continue;
                    curves[group.Key] = nodes;
                    if (types is not null) types[group.Key] = type;
                    solved = true;
                    break;
                }
                if (!solved) return null;
            }
            return curves;
        }

        /// <summary>
        /// Uses invariant digits, so index 12 always gives the prefix followed by ".12", whatever
        /// the current culture.
        /// </summary>
        private static string CurveTable(string prefix, int index) => prefix + "." + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
