using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private void NdsrValues(ItemReportSheet p, IcsNdsrAuditRow a)
    {
        var status = Coverage(a.DisplayStatus, a.PricingMethod, a.Source, a.ScopeBasis + ". " + a.Note);
        p.Section("Non-default spread scenarios", "Measure", "Value", "Unit");
        p.Metric("NDSR up value", a.UpValue, MoneyUnit, status);
        p.Metric("NDSR down value", a.DownValue, MoneyUnit, status);
        p.Metric("Raw signed NDSR up loss", a.SignedUpLoss, MoneyUnit, status + " Negative is a modelled gain.");
        p.Metric("Raw signed NDSR down loss", a.SignedDownLoss, MoneyUnit, status + " Negative is a modelled gain.");
        p.Metric("Recognised signed NDSR up loss", a.RecognisedUpLoss, MoneyUnit, status + " Includes applicable benefit-recognition restrictions.");

        p.Metric("Recognised signed NDSR down loss", a.RecognisedDownLoss, MoneyUnit, status + " Includes applicable benefit-recognition restrictions.");
        // The diagnostic is blank rather than zero when the row is not available.
        p.Metric("NDSR item diagnostic", a.Available ? a.DiagnosticCharge : null, MoneyUnit,
            status + " Item diagnostic, not an allocation of diversified portfolio SCR/PCR. Signed losses retain gains; floored row diagnostics must not be summed to calculate portfolio capital.");
        p.Gap();
    }

    private void WriteCurveWorkpapers()
    {
        var series = new Dictionary<ReportCurveKey, ReportCurveNode[]>();
        void AddCurves(CurveData? curves, string regime)
        {
            if (curves is null) return;
            Add(curves.ZeroRates, nameof(CurveType.ZeroRate), regime, curves.Currency);
            Add(curves.ParRates, nameof(CurveType.ParRate), regime, curves.Currency);
            Add(curves.DiscountRates, nameof(CurveType.DiscountRate), regime, curves.Currency);
            if (curves.ForwardRates is not null)
                foreach (var kv in curves.ForwardRates) Add(kv.Value, nameof(CurveType.ForwardRate), regime, curves.Currency, kv.Key);
        }
        AddCurves(Run.Curves, "S2");
        AddCurves(_snapshot.BermudaValuation.PricingCurves, "BMA");
        // ICS curves are split by currency, curve type, bucket and curve set. The fourth key part
        // is empty here, while forward curves from the other regimes carry their forward key in
        // that slot.
        foreach (var g in Run.IcsCurves.Where(x => IcsBasis.IsIcsCurve(x.Basis)).GroupBy(x => new ReportCurveKey("ICS", Clean(x.Currency), x.CurveType.ToString(), "", x.Bucket.ToString(), Clean(x.CurveSetId))))
            series[g.Key] = g.OrderBy(x => x.TenorYears).Select(x => new ReportCurveNode(x.TenorYears, x.Rate, x.Source + "; as-of " + (x.AsOfDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "missing") + "; bucket=" + x.Bucket + "; set=" + (string.IsNullOrWhiteSpace(x.CurveSetId) ? "[unnamed]" : x.CurveSetId))).ToArray();
        // A series is flagged when any node has a non-finite time or rate, or when tenors are not
        // strictly increasing. Equal consecutive tenors also count as invalid.
        var invalidSeries = series.Where(kv => kv.Value.Any(x => !double.IsFinite(x.Time) || !double.IsFinite(x.Rate)) || kv.Value.Zip(kv.Value.Skip(1)).Any(x => x.First.Time >= x.Second.Time)).Select(kv => kv.Key).ToHashSet();
        // Requests are grouped by sheet-name prefix. Any sheet not starting with "ICS" or "BMA"
        // falls into the S2 group.
        foreach (var g in _curveRequests.GroupBy(x => x.Page.Sheet.Name.StartsWith("ICS", StringComparison.Ordinal) ? "ICS" : x.Page.Sheet.Name.StartsWith("BMA", StringComparison.Ordinal) ? "BMA" : "S2"))
        {
            var graph = new CalculationWorkpaper(); var timeInputs = new Dictionary<double, string>();
            var constants = new Dictionary<(string Unit, double Value), string>();
            var sourceNodes = new Dictionary<(ReportCurveKey Key, int Index), (string Rate, string Time)>();
            var interpolationCache = new Dictionary<(ReportCurveKey Key, double Time), string>();
            // Constants are cached by unit and value, so repeated flat values become one labelled
            // input row.
            string FlatRef(string unit, double value) =>
                constants.TryGetValue((unit, value), out var existing) ? existing : constants[(unit, value)] = InputRef(graph, unit, value, unit + " constant");
            // Several payments use the same curve and tenor. One labelled source
            // lookup per distinct tenor keeps the Excel graph smaller while every
            // derived rate and its payment link remain traceable.
            string TimeRef(double time)
            {
                // Times are cached by exact double equality. Tenors that differ only by rounding
                // get separate input rows.
                if (timeInputs.TryGetValue(time, out var existing)) return existing;
                var id = InputRef(graph, "years", time, $"Shared payment time T = {time.ToString("R", CultureInfo.InvariantCulture)} years; used by every payment with this curve tenor and calculated in years from the relevant start date elsewhere in the model.");
                return timeInputs[time] = id;
            }
            var evidenceRows = new Dictionary<(string Currency, string Scenario, double Time, double NativeRate), (string? Result, string? Time, string Evidence)>();
            foreach (var r in g)
            {
                // The key keeps only the scenario text before " /", so payments that share
                // currency, scenario prefix, time and captured rate reuse a single evidence entry
                // and a single curve derivation. The second loop must build this key the same way,
                // or the lookup there fails.
                var key = (Clean(r.Currency), r.Scenario.Split(" /", StringSplitOptions.None)[0], r.Time, r.NativeRate);
                if (evidenceRows.ContainsKey(key)) continue;
                try
                {
                    var timeRef = TimeRef(r.Time);
                    // The graph is passed by reference because the curve formula builder may
                    // replace it. Time and result ids are kept as node ids and turned into cell
                    // addresses only after the workpaper is written.
                    var result = CurveFormula(r, timeRef, ref graph);
                    var liveRate = Number(result);
                    // A payment is linked only when the live curve arithmetic is within a relative
                    // tolerance of the captured rate, with an absolute floor of 1e-12. For a
                    // captured rate of 0 the tolerance is exactly 1e-12. A NaN or infinite
                    // captured rate is never linked.
                    if (!double.IsFinite(r.NativeRate) || Math.Abs(liveRate - r.NativeRate) > Math.Max(1e-12, Math.Abs(r.NativeRate) * LiveTolerance))
                        evidenceRows[key] = (null, null, $"Not linked: the curve arithmetic {liveRate:G17} does not match the captured point rate {r.NativeRate:G17}, which stays a fixed input.");
                    else
                        evidenceRows[key] = (result, timeRef, $"Reconciled: the payment rate is linked to the curve arithmetic above; the cashflow schedule stays fixed.");
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
                {
                    // Preserve the authored invalid value instead of regenerating
                    // a rate from a reordered or empty curve.
                    evidenceRows[key] = (null, null, $"Not linked: {ex.Message} The captured point rate stays a fixed input.");
                }
            }
            // Sheet names are the group key followed by "Curves", for example "ICSCurves", so each
            // regime has exactly one curve sheet.
            ItemReportSheet curveValues = Page($"{g.Key}Curves", Supporting(SupportedRegime(g.Key + "Curves") ?? g.Key, "curve nodes, interpolation and discount rates"));
            curveValues.Note("Source curve nodes and exact-tenor interpolations are written once and shared by every payment that uses them; each payment has a link below. Linear interpolation of annual rates, flat continuation beyond the end points, fixed pricing spreads and scenario displacements are shown separately. A payment is linked only when the derived rate matches the captured rate. Editing a curve node does not reproject cashflows or reselect interpolation brackets; inconsistent times or invalid inputs give n/a.");
            var refs = WriteWorkpaper(curveValues, "Ordered curve arithmetic (shared dependencies)", graph);
            curveValues.Section("Payment-to-curve lineage and reconciliation", "Payment location", "Scenario", "Currency", "Captured point rate", "Excel point rate", "Difference", "Calculation boundary");
            for (int i = 0; i < g.Count(); i++)
            {
                var r = g.ElementAt(i);
                var key = (Clean(r.Currency), r.Scenario.Split(" /", StringSplitOptions.None)[0], r.Time, r.NativeRate);
                var evidence = evidenceRows[key];
                if (evidence.Result is not null)
                {
                    // evidence.Time and evidence.Result are node ids from this group's graph.
                    // WriteWorkpaper maps every node id to its column B cell, so both ids resolve
                    // here.
                    var timeRef = refs[evidence.Time!];
                    var rateRef = refs[evidence.Result];
                    // The IF returns "n/a" when the payment's time in column B no longer equals
                    // the shared tenor input. An edited time therefore cannot silently pick up a
                    // rate derived for another tenor.
                    r.Page.Sheet.Cell(r.Row, 4).FormulaA1 = Numeric($"IF(B{r.Row}={timeRef},{rateRef},\"n/a\")", $"B{r.Row}", timeRef, rateRef); r.Page.MarkCalculation(r.Row, 4);
                    ItemReportSheet.Help(r.Page.Sheet.Cell(r.Row, 4), "Rate linked to " + curveValues.Sheet.Name + ". The payment time must match its exact-tenor lookup. Editing source curves does not regenerate cashflow schedules.");
                }
                int row = curveValues.Row(r.Page.Sheet.Name + "!D" + r.Row.ToString(CultureInfo.InvariantCulture), r.Scenario, r.Currency, r.NativeRate, null, null, ItemReportSheet.Plain(evidence.Evidence));
                curveValues.Sheet.Cell(row, 5).FormulaA1 = Ref(r.Page, r.Row, "D");
                // Column F shows the Excel rate minus the captured rate. When a payment is not
                // linked, column D on the payment sheet keeps its fixed value, so the difference
                // reflects that fixed input.
                curveValues.Sheet.Cell(row, 6).FormulaA1 = Numeric($"E{row}-D{row}", $"E{row}", $"D{row}"); curveValues.Sheet.Range(row, 4, row, 6).Style.NumberFormat.SetFormat("0.000000000000");
                curveValues.Sheet.Row(row).Height = 42; curveValues.Sheet.Cell(row, 7).Style.Alignment.WrapText = true;
            }
        }
    }

    private static Dictionary<string, string> WriteWorkpaper(ItemReportSheet p, string title, CalculationWorkpaper workpaper)
    {
        var refs = new Dictionary<string, string>(StringComparer.Ordinal);
        if (workpaper.Nodes.Count == 0) return refs;
        p.Section(title, "Step", "Excel value", "Application value", "Difference", "Unit", "Calculation", "Source");
        foreach (var n in workpaper.Nodes)
        {
            // Input nodes put their application value in column B as the live Excel value.
            // Calculated nodes leave B empty for the formula written below, and show the
            // expression with node ids in place of cell addresses until it is replaced.
            int row = p.Row(n.Label, n.Expression is null ? n.NativeValue : null, n.NativeValue, null, n.Unit, n.Expression is null ? "Input" : string.Format(CultureInfo.InvariantCulture, n.Expression, n.Inputs.Cast<object>().ToArray()), ItemReportSheet.Plain(n.Source));
            var cell = Ref(p, row, "B"); refs.Add(n.Id, cell);
            if (n.Expression is null) p.MarkInput(row, 2, n.Source);
            else
            {
                // refs[x] only resolves inputs written earlier. Nodes must list every input before
                // the nodes that use it, or this throws. refs.Add above also throws if two nodes
                // share an id.
                var inputRefs = n.Inputs.Select(x => refs[x]).ToArray();
                var formula = string.Format(CultureInfo.InvariantCulture, n.Expression, inputRefs.Cast<object>().ToArray());
                p.Sheet.Cell(row, 2).FormulaA1 = Numeric(formula, inputRefs); p.MarkCalculation(row, 2);
                // Column F is overwritten with the formula text using real cell addresses, so the
                // calculation column matches the live formula.
                p.Sheet.Cell(row, 6).Value = formula;
            }
            p.Sheet.Cell(row, 4).FormulaA1 = Numeric($"B{row}-C{row}", $"B{row}", $"C{row}");
            p.Sheet.Range(row, 2, row, 4).Style.NumberFormat.Format = n.Unit is "fraction" or "rate" or "decimal" or "percent" or "%" or "fraction per year" ? "0.0000%;[Red](0.0000%);0.0000%" : n.Unit is "years" or "multiplier" or "factor" or "1 + annual rate" ? "0.00000000;[Red](0.00000000);0.00000000" : n.Unit is "correlation" ? "0.00##;[Red]-0.00##;0.00" : "#,##0.00;[Red](#,##0.00);0.00";
            p.Sheet.Cell(row, 1).Style.Alignment.WrapText = true; p.Sheet.Cell(row, 6).Style.Alignment.WrapText = true; p.Sheet.Cell(row, 7).Style.Alignment.WrapText = true; p.Sheet.Row(row).Height = 48;
            ItemReportSheet.Help(p.Sheet.Cell(row, 3), "Application value, for comparison only. Not used in any formula.");
        }
        p.Gap(); return refs;
    }

    private void WriteBmaValuation(ItemReportSheet p)
    {
        var evidence = _snapshot.BermudaValuation;
        p.Note(evidence.Note);
        // Without reconciled evidence or any payment, only the note is written and no live Bermuda
        // formulas are produced.
        if (!evidence.Reconciled || evidence.Payments.Count == 0) return;
        p.Steps(("Keep each Base, Up and Down schedule from the model separately, including any stress-responsive coupons, prepayments or exercise.", evidence.Model),
            ("Resolve the annual spot rate at each payment tenor. The curve sheet shows the source nodes, interpolation, fixed pricing spread and any displacement.", "BMACurves; no effective whole-curve factor"),
            ("Compute DF = 1 / (1 + rate)^time using the model's numerical floor, then cashflow × DF × reporting FX.", "Payment-level live Excel formulas below"),
            ("Sum each exact scenario, apply its fixed scale and price adjustment, subtract Base with the correct NAV sign, then select the adverse maximum.", "BMAValues is downstream of these sums"));
        if (evidence.AssetConstruction.Count > 0)
        {
            p.Objects("Bermuda cashflow construction — base scenario", evidence.AssetConstruction, ["Period", "PaymentDate", "TimeYears", "CouponRate", "CouponCashflow", "PrincipalCashflow", "TotalCashflow"], _currency, "Note");
            foreach (var group in new (string Heading, string[] Fields)[]
            {
                ("Principal/prepayment", ["OpeningPrincipal", "ScheduledAmortisation", "Prepayment", "ClosingPrincipal"]),
                ("Default/recovery/fees", ["DefaultPrincipal", "RecoveryCashflow", "UnrecoveredLoss", "PikAccrual", "ServicingFee", "CommitmentFee", "PrepaymentPenalty"]),
                ("Option/contingent payoff", ["OptionExercise", "OptionRedemptionCashflow", "EmbeddedOptionCashflow", "ReferenceCreditLoss", "CatastropheTriggerLoss"]),
                ("Inflation", ["ReferenceIndex", "BaseReferenceIndex", "IndexRatio", "ProjectedInflationRate"])
            })
            {
                var fields = AssetCashflowFields(evidence.AssetConstruction, group.Fields);
                // A group table is written only when AssetCashflowFields returns more than two
                // columns.
                if (fields.Length > 2) p.Objects("Bermuda " + group.Heading, evidence.AssetConstruction, fields, _currency, "Note");
            }
        }
        p.Objects("Bermuda liability construction / Base calibration", evidence.LiabilityConstruction, ["Period", "TimeYears", "UnscaledCashflow", "CalibrationFactor", "CalibratedCashflow", "EscalationFactor", "RunoffFactor", "RampFactor"], _currency, "Note");
        if (evidence.DerivativeConstruction.Count > 0)
        {
            p.Objects("Bermuda contractual legs and scenario coupons", evidence.DerivativeConstruction, ["LegNumber", "Period", "Direction", "Currency", "Notional", "AccrualYears", "BaseProjectedRate", "UpProjectedRate", "DownProjectedRate", "PrincipalCashflow"], "leg currency", "Note");
            if (Derivative?.Input.IsCreditDerivative == true)
                p.Objects("Bermuda credit reference cashflow construction", evidence.DerivativeConstruction, ["ReferenceName", "TimeYears", "HazardRate", "RecoveryRate", "SurvivalStart", "SurvivalEnd", "DefaultProbability", "ExpectedScheduledPremium", "ExpectedAccruedPremiumOnDefault", "ExpectedProtectionPayment"], _currency, "Note");
            if (Derivative?.Input.IsBroaderDerivative == true)
                p.Objects("Bermuda contract model — option values held fixed", evidence.DerivativeConstruction, ["EventType", "TimeYears", "BaseUnderlyingPrice", "UpUnderlyingPrice", "DownUnderlyingPrice", "ContractPrice", "StrikePrice", "OptionValue", "OptionDelta", "OptionGamma", "OptionVega"], MoneyUnit, "ValuationNote");
        }
        p.Objects("Bermuda financing/collateral cashflow construction", evidence.FinancingConstruction, ["Period", "EventType", "PaymentDate", "BaseFinancingInterest", "UpFinancingInterest", "DownFinancingInterest", "BaseLendingFee", "BaseCashCollateralRebate", "CollateralTransfer", "BaseCashMarginCashflow", "PrincipalOrCollateralReturn"], _currency, "Note");
        p.Section("Bermuda discounting controls", "Parameter", "Value", "Unit");
        // The floor cell is stored per sheet name so the discount-factor formulas on this sheet
        // can refer to it.
        _discountFloors[p.Sheet.Name] = p.Input("Annual discount-base floor", evidence.DiscountBaseFloor, "1 + annual rate", "Numerical convention of the model; not an economic floor on negative spot rates.", "0.00000000;[Red](0.00000000);0.00000000");
        // Add any payment currency that has no ordinary item exposure.
        foreach (var payment in evidence.Payments) AddFx(p, payment.Currency, payment.ReportingFx);
        p.Gap();
        PaymentHeader(p, "Bermuda cashflows — all three scenarios");
        foreach (var row in evidence.Payments)
            Payment(p, row.Scenario + " / " + row.Component, row.TimeYears, row.Amount, row.DiscountRate, row.DiscountFactor, row.LocalPv, row.Currency, row.ReportingFx);
        p.Gap();
        p.Section("Bermuda exact-scenario reconciliation", "Measure", "Excel input / calculation", "Application reference", "Difference");
        foreach (var scenario in evidence.Scenarios)
        {
            var scale = p.Input(scenario.Scenario + " cashflow scale (fixed)", scenario.CashflowScale, "multiplier", "Scale from the model; not refitted to an edited curve or application value.", "0.00000000;[Red](0.00000000);0.00000000");
            var adjustment = p.Input(scenario.Scenario + " price adjustment (fixed)", scenario.FixedAdjustment, MoneyUnit, "Additive price adjustment from the model, shown separately; it is not a payment.", "#,##0.00;[Red](#,##0.00);0.00");
            var rawSum = PaymentSum(p, scenario.Scenario, true);
            var label = scenario.Scenario == "Base" ? "Base value" : scenario.Scenario == "Up" ? "Interest-up value" : "Interest-down value";
            // Example: live discounted sum 1,000, scale 1.02 and adjustment -5 give 1,000 × 1.02 -
            // 5 = 1,015. The adjustment is added after scaling, so it is never scaled.
            BmaFormulaRow(p, label, Numeric($"({rawSum})*{scale}+{adjustment}", rawSum, scale, adjustment), scenario.ApplicationValue, "Sum of live discounted Bermuda cashflows with the recorded scale and adjustment.");
        }
        p.Gap();
    }

    // Excel formulas accept a bounded number of arguments. Reduce a
    // labelled audit range in readable intermediate totals rather than creating
    // every individual cashflow as another component row.
    private static string SumEvidenceCells(ItemReportSheet page, string label, List<string> cells)
    {
        // An empty list returns the literal "0" and writes no rows, so callers can still build a
        // valid formula.
        if (cells.Count == 0) return "0";
        var reduced = new List<string>();
        // Each chunk of up to 32 cells becomes one labelled subtotal row.
        foreach (var chunk in cells.Chunk(32))
        {
            var row = page.Row(label, null);
            page.Sheet.Cell(row, 2).FormulaA1 = Numeric(string.Join("+", chunk), chunk);
            reduced.Add(Ref(page, row, "B"));
        }
        // Subtotals are reduced again until one cell remains. For example, 1,000 cells give 32
        // subtotal rows, then one row summing those 32, which is 33 rows in all.
        return reduced.Count == 1 ? reduced[0] : SumEvidenceCells(page, label, reduced);
    }

    // If the curve fragments are unavailable, label the whole charge as an
    // application fixed input rather than multiplying exposure by an implied
    // factor (which would look like a live reconstruction but would track the
    // application value rather than the currently selected curve).
    private void BmaFixedBoundary(ItemReportSheet p, string label, double? reference)
    {
        // Nothing is written when a live reconstruction for this label already exists, or when
        // there is no application result to show.
        if (_bmaLive.ContainsKey(label) || reference is null) return;
        var cell = p.Input(label + " — application result (fixed input)", reference, MoneyUnit, "The calculation fragments of this charge were not captured, so the application result is a fixed input here, not an exposure × implied-factor reconstruction. Reopen the investigation after recalculating for the detailed calculation.");
        // The row formula only references the fixed input cell, so its difference against the
        // reference is zero by construction.
        BmaFormulaRow(p, label, Numeric(cell, cell), reference, "Application result held fixed; the underlying calculation was not captured.");
    }

}
