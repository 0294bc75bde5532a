/*
 * Builds Excel evidence sheets with ClosedXML that let a reader recompute model results for one
 * selected item and compare them with the application's figures. It covers Bermuda factor and
 * concentration charges, ICS NDSR and derivative revaluations, and payment-level discounting.
 * Every calculated cell goes through Numeric, so missing or non-numeric inputs show "n/a" instead
 * of a wrong number. DiscountControls (or the ICS valuation writers) must run first on a sheet,
 * because they store the discount floor input and call AddFx. LivePayment then looks up both
 * values by sheet name, currency and rate. Reconciled results are stored in shared dictionaries
 * keyed by sheet name or scenario.
 */
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Writes one row per owned factor fragment, recomputes each charge from exposure, factor and
    /// multiplier, and then reconciles per-module subtotals with the asset's fixed income or equity
    /// charge. Returns without writing anything when the asset has no factor workpapers.
    /// </summary>
    private void WriteBmaFactorWorkpapers(ItemReportSheet p)
    {
        if (BmaAsset?.FactorWorkpapers is not { Count: > 0 }) return;
        string? cashDivRef = null;
        // The cash diversification workpaper is built only when some fragment's category contains
        // "Cash", ignoring case. Its multiplier cell is then linked into those cash rows.
        if (BmaAsset.FactorWorkpapers.Any(x => x.Category.Contains("Cash", StringComparison.OrdinalIgnoreCase)))
        {
            var w = new CalculationWorkpaper();
            string[] refs = [.. Bma!.CashDiversificationGroups.Select(x => w.Input("Cash counterparty: " + x.Group, x.Exposure, MoneyUnit,
                "Portfolio context: total owned cash exposure in this group, as grouped by the model; not a selected-item cash balance."))];
            // An empty group list gives a total and a largest exposure of 0. The zero-total branch
            // then sets the multiplier to 1.
            var total = Bma.CashDiversificationGroups.Sum(x => x.Exposure); var biggest = Bma.CashDiversificationGroups.Select(x => x.Exposure).DefaultIfEmpty(0).Max();
            var totalRef = w.Sum("Total eligible cash", refs, MoneyUnit); var bigRef = w.Maximum("Largest cash counterparty", refs, MoneyUnit);
            var cap = w.Input("Maximum diversification credit", .4, "fraction", "Bermuda calibration: 40% maximum cash diversification credit.");
            // The application-side multiplier uses the fixed 0.4, so editing the cap input changes
            // only the Excel result. Example: total 100 and largest 40 give 1 − 0.4 × (1 − 0.4) =
            // 0.76, which lies inside the [0.6, 1] clamp.
            var mult = total <= 1e-12 ? 1 : Math.Clamp(1 - .4 * Math.Max(0, 1 - biggest / total), .6, 1);
            // Placeholders {0}, {1} and {2} take totalRef, bigRef and cap in that order, so the
            // sheet formula mirrors the C# calculation above.
            var multRef = w.Step("Cash diversification multiplier", mult, "IF({0}<=0.000000000001,1,MIN(1,MAX(0.6,1-{2}*MAX(0,1-{1}/{0}))))",
                [totalRef, bigRef, cap], "multiplier");
            // The map returned by WriteWorkpaper is indexed with the step handle to get the cell
            // reference of the multiplier, which cash rows below link to.
            cashDivRef = WriteWorkpaper(p, "Bermuda cash diversification — portfolio context", w)[multRef];
        }
        p.Section("Bermuda classification fragments — no effective factor", "Module / reference", "Category / rating", "Owned exposure", "Prescribed factor", "Diversification multiplier", "Excel charge", "Application charge", "Difference");
        var totals = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var row in BmaAsset.FactorWorkpapers)
        {
            // Column 6 (Excel charge) and column 8 (difference) are left empty here and filled
            // with formulas below. Column 7 holds the application's charge.
            var r = p.Row(row.Module + " / " + row.ReferenceId, row.Category + " / " + row.BscrRating, row.Exposure, row.PrescribedFactor, row.DiversificationMultiplier, null, row.Charge, null);
            p.MarkInput(r, 3, "Owned exposure. Ownership scaling is already applied; do not multiply by ownership again."); p.MarkInput(r, 4, row.Source);
            if (row.Category.Contains("Cash", StringComparison.OrdinalIgnoreCase) && cashDivRef is not null)
                p.Sheet.Cell(r, 5).FormulaA1 = Numeric(cashDivRef, cashDivRef);
            else p.MarkInput(r, 5, "Diversification multiplier; 1 for non-cash assets.");
            // A negative exposure or factor is floored to zero before multiplying. Numeric turns
            // any non-numeric input into "n/a".
            p.Sheet.Cell(r, 6).FormulaA1 = Numeric($"MAX(0,C{r})*MAX(0,D{r})*E{r}", $"C{r}", $"D{r}", $"E{r}");
            p.Sheet.Cell(r, 8).FormulaA1 = Numeric($"F{r}-G{r}", $"F{r}", $"G{r}");
            p.Sheet.Cell(r, 4).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%"; p.Sheet.Cell(r, 5).Style.NumberFormat.Format = "0.00000000;[Red](0.00000000);0.00000000";
            // Excel charge cells are collected per module, using case-sensitive keys, to build the
            // subtotals that follow.
            if (!totals.TryGetValue(row.Module, out var refs)) totals[row.Module] = refs = [];
            refs.Add(Ref(p, r, "F"));
        }
        p.Gap();
        p.Section("Bermuda factor charge totals", "Measure", "Excel calculation", "Application value", "Difference");
        foreach (var (module, refs) in totals)
        {
            var sum = SumEvidenceCells(p, module + " calculation subtotal", refs);
            // Only a module named exactly "Fixed income charge" is compared with
            // FixedIncomeCharge. Every other module name is checked against EquityCharge.
            BmaFormulaRow(p, module, Numeric(sum, sum), module == "Fixed income charge" ? BmaAsset.FixedIncomeCharge : BmaAsset.EquityCharge, "Sum of actual owned exposure × prescribed table factor × explicit diversification multiplier.");
        }
        p.Gap();
    }

    private void WriteBmaConcentrationWorkpapers(ItemReportSheet workings)
    {
        // Only rows owned by the current item (matched on both owner ID and kind) feed the charge.
        // The full list is still written so ranks can be computed across the whole portfolio. No
        // sheet is created when the item owns no rows.
        var complete = Bma!.ConcentrationWorkpapers; var selected = complete.Where(x => Same(x.OwnerId, _id) && Same(x.OwnerKind, _kind)).ToList(); if (selected.Count == 0) return;
        var p = Page("BMAConcentration", Supporting("BSCR", "concentration membership and top-ten selection"));
        p.Note("Portfolio context is necessary to rank the selected item's connected counterparties. All eligible member exposures are retained; only the selected item's fragments feed its charge. Positive exposure flooring, group sums, stable tie-breaking and top-ten selection are explicit. Group membership, category and rating are fixed as the model selected them.");
        // memberRef uses reference equality, so the selected rows, which are the same instances
        // taken from the complete list, can find their member cells.
        var groups = new List<(string Name, string TotalFormula, int Rank, double ApplicationTotal)>(); var memberRef = new Dictionary<BermudaConcentrationWorkpaperRow, string>(ReferenceEqualityComparer.Instance);
        // Groups are matched ignoring case. Their order comes from the first row's
        // EnumerationOrder when it is positive, and from its Rank otherwise.
        foreach (var g in complete.GroupBy(x => x.Group, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.First().EnumerationOrder > 0 ? g.First().EnumerationOrder : g.First().Rank))
        {
            // The first data row sits two rows below the value that Section returns.
            var first = p.Section("Members — " + g.Key, "Owner kind / ID", "Category / rating", "Member exposure (input)", "Positive eligible exposure") + 2; var count = 0;
            foreach (var row in g)
            {
                var r = p.Row([row.OwnerKind + " / " + row.OwnerId, row.Category + " / " + row.BscrRating, row.Exposure, null]);
                p.MarkInput(r, 3, "Reporting-currency member exposure; includes look-through ownership once."); p.Sheet.Cell(r, 4).FormulaA1 = Numeric($"MAX(0,C{r})", $"C{r}"); memberRef[row] = Ref(p, r, "D"); count++;
            }
            // Example: first = 10 and count = 3 give D10:D12. The group total stays "n/a" unless
            // all three member cells are numeric.
            var range = $"'{p.Sheet.Name}'!D{first}:D{first + count - 1}"; groups.Add((g.Key, $"IF(COUNT({range})={count},SUM({range}),\"n/a\")", g.First().Rank, g.First().GroupExposure));
        }
        p.Gap(); var tableFirst = p.Section("Counterparty group totals and selected-item ranks", "Group", "Excel total exposure", "Application total", "Application rank", "Excel rank if relevant", "Selected top ten") + 2;
        // The ranking range assumes one consecutive table row per group, running from tableFirst
        // to tableLast.
        var tableLast = tableFirst + groups.Count - 1; var totalRange = $"B{tableFirst}:B{tableLast}"; var selectedRank = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var selectedGroups = selected.Select(x => x.Group).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, formula, rank, total) in groups)
        {
            var r = p.Row(name, null, total, rank, null, null);
            p.Sheet.Cell(r, 2).FormulaA1 = formula;
            if (selectedGroups.Contains(name))
            {
                // Rank = 1 + number of strictly larger totals + number of equal totals at or above
                // this row − 1, so ties are broken by table order. Example: with B5 = 50, B6 = 80
                // and B7 = 50, row 5 ranks 2 and row 7 ranks 3.
                p.Sheet.Cell(r, 5).FormulaA1 = $"IF(COUNT({totalRange})={groups.Count},1+COUNTIF({totalRange},\">\"&B{r})+COUNTIF(B{tableFirst}:B{r},B{r})-1,\"n/a\")";
                // The top-ten flag is 1 or 0, so it can act directly as a multiplier in the
                // contribution formula.
                p.Sheet.Cell(r, 6).FormulaA1 = Numeric($"IF(E{r}<=10,1,0)", $"E{r}");
                selectedRank[name] = Ref(p, r, "F");
            }
        }
        p.Gap(); p.Section("Selected item — concentration contributions", "Group / category", "Selected top ten", "Eligible member exposure", "Prescribed factor", "Excel contribution", "Application contribution", "Difference"); var refs = new List<string>();
        foreach (var row in selected)
        {
            var r = p.Row(row.Group + " / " + row.Category, null, null, row.Factor, null, row.Charge, null);
            // Both lookups succeed for every selected row: its group was added to selectedGroups,
            // and the row object itself was registered in memberRef.
            p.Sheet.Cell(r, 2).FormulaA1 = selectedRank[row.Group]; p.Sheet.Cell(r, 3).FormulaA1 = memberRef[row];
            p.MarkInput(r, 4, "Prescribed factor for this fragment's category/rating, not a weighted effective factor.");
            // The contribution is the top-ten flag × floored member exposure × floored factor, so
            // groups outside the top ten contribute zero.
            p.Sheet.Cell(r, 5).FormulaA1 = Numeric($"B{r}*C{r}*MAX(0,D{r})", $"B{r}", $"C{r}", $"D{r}");
            p.Sheet.Cell(r, 7).FormulaA1 = Numeric($"E{r}-F{r}", $"E{r}", $"F{r}");
            p.Sheet.Cell(r, 4).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%"; refs.Add($"'{p.Sheet.Name}'!E{r}");
        }
        // The subtotal row is written to the workings sheet passed in, not to the BMAConcentration
        // page. The application value comes from the asset when there is one, and from the
        // derivative otherwise.
        var sum = SumEvidenceCells(p, "Selected-item concentration subtotal", refs); BmaFormulaRow(workings, "Concentration charge", Numeric(sum, sum), BmaAsset?.ConcentrationCharge ?? BmaDerivative?.ConcentrationCharge, "Sum of selected-item eligible fragments after explicit connected-group aggregation and top-ten ranking in BMAConcentration.");
    }

    private void WriteIcsNdsrValuation(ItemReportSheet p)
    {
        // Nothing is written without an NDSR audit or without snapshot cashflows.
        var a = IcsAsset?.NdsrAudit; if (a is null || _snapshot.IcsNdsrCashflows.Count == 0) return;
        p.Note(_snapshot.IcsNdsrEvidenceNote); p.Note("At each payment tenor, the spread stress is applied to the fixed Base discount curve. Scenario-specific payments stay separate: they may change with optional exercise. The shock is applied tenor by tenor, not as a single reference-tenor shock.");
        // Storing the floor input under the sheet name lets LivePayment rows on this sheet
        // reference it.
        p.Section("Discounting and translation", "Parameter", "Value", "Unit"); _discountFloors[p.Sheet.Name] = p.Input("Annual discount-base floor", 0, "1 + annual rate", "The ICS requires rate > -100%.", "0.00000000;[Red](0.00000000);0.00000000");
        // A missing calibration residual is entered as 0.
        var reportFx = Asset!.Result.FxRateToBase; AddFx(p, _currency, reportFx); var adjustmentInput = p.Input("NDSR price adjustment (fixed)", a.CalibrationResidual ?? 0, MoneyUnit, "Calibration adjustment from the model, held fixed; the report does not calculate it.", "#,##0.00;[Red](#,##0.00);0.00");
        p.Gap(); PaymentHeader(p, "ICS NDSR — every payment in all three scenarios");
        foreach (var f in _snapshot.IcsNdsrCashflows) Payment(p, f.Scenario, f.TimeYears, f.Amount, f.DiscountRate, f.DiscountFactor, f.LocalPv, f.Currency, reportFx);
        p.Gap(); p.Section("Exact scenario totals", "Scenario", "Application value", "Excel value", "Difference");
        // The three NDSR scenarios are reconciled separately, each against its own application
        // value.
        foreach (var (scenario, app) in new (string, double?)[] { ("NdsrBase", a.BaseValue), ("NdsrUp", a.UpValue), ("NdsrDown", a.DownValue) })
        {
            var sum = PaymentSum(p, scenario, true);
            // When PaymentSum yields no formula, the scenario is skipped and gets no stored
            // result. Otherwise, the payment sum plus the single fixed adjustment is recorded
            // under the scenario name.
            if (sum is not null) _icsLive[scenario] = p.Check(scenario, app, null, MoneyUnit, "Model schedule; live tenor shocks and discounting; fixed adjustment.", Numeric("(" + sum + ")+" + adjustmentInput, sum, adjustmentInput));
        }
    }

    private void WriteIcsDerivativeValuation(ItemReportSheet p)
    {
        // The note is always written. Payments and checks follow only when the valuation is
        // reconciled and has payments.
        var d = _snapshot.IcsDerivativeValuation; p.Note(d.Note); if (!d.Reconciled || d.Payments.Count == 0) return;
        p.Steps(
            ("Keep all projected payments from the model for each whole-trade valuation.", d.Model),
            ("Stress one currency at a time; leave the other leg's curves and FX at Base.", "The ICS curve sheet keeps each exact currency/scenario family separate."),
            ("Discount signed local payments, convert each leg once using its reporting FX, and sum the whole trade.", "Cashflows contain the model's floating-coupon projections and signed principal exchanges; Excel keeps these projected schedules fixed."),
            ("Add the single fixed MtM residual to each whole-trade price, not to every leg.", "Signed currency-specific losses are aggregated on ICSWorkings; this is not a simultaneous multi-currency stress."));
        p.Section("Currency conversion and price adjustment", "Parameter", "Value", "Unit"); _discountFloors[p.Sheet.Name] = p.Input("Annual discount-base lower boundary", 0, "1 + annual rate", "The ICS rate must exceed -100%; no positive numerical or economic rate floor.", "0.00000000;[Red](0.00000000);0.00000000");
        // AddFx ignores repeated sheet/currency/rate combinations, so calling it once per payment
        // creates one input per distinct rate.
        foreach (var payment in d.Payments) AddFx(p, payment.Currency, payment.ReportingFx);
        // The adjustment is read from the first scenario and added once to every scenario's
        // whole-trade total.
        var adjustmentInput = p.Input("Whole-trade value adjustment (fixed)", d.Scenarios[0].FixedAdjustment, MoneyUnit, "Base MtM minus the model's Base price; carried unchanged once per trade and scenario.", "#,##0.00;[Red](#,##0.00);0.00");
        p.Gap(); PaymentHeader(p, "Payment-level revaluation — base and each currency stress");
        foreach (var payment in d.Payments) Payment(p, payment.Scenario + " / " + payment.Component, payment.TimeYears, payment.Amount, payment.DiscountRate, payment.DiscountFactor, payment.LocalPv, payment.Currency, payment.ReportingFx);
        p.Gap(); p.Section("Whole-trade reconciliation", "Scenario", "Application value", "Excel value", "Difference");
        foreach (var s in d.Scenarios) if (PaymentSum(p, s.Scenario, true) is { } sum)
            {
                var result = p.Check(s.Scenario, s.ApplicationValue, null, MoneyUnit, "Scenario-specific projection from the model; live source-curve discounting plus one fixed residual.", Numeric("(" + sum + ")+" + adjustmentInput, sum, adjustmentInput));
                // The Base result is stored under both "DerivativeBase" and "Base". Every other
                // scenario is stored under "Derivative:" plus its name.
                _icsLive[s.Scenario == "Base" ? "DerivativeBase" : "Derivative:" + s.Scenario] = result; if (s.Scenario == "Base") _icsLive["Base"] = result;
            }
    }

    /// <summary>
    /// Example: Numeric("F5-G5","F5","G5") gives IF(COUNT(F5,G5)=2,IFERROR(F5-G5,"n/a"),"n/a").
    /// With no inputs, the expression is returned unwrapped.
    /// </summary>
    private static string Numeric(string expression, params string[] inputs) => inputs.Length == 0 ? expression : $"IF(COUNT({string.Join(",", inputs)})={inputs.Length},IFERROR({expression},\"n/a\"),\"n/a\")";
    /// <summary>
    /// The sheet name is quoted so the reference works even when the name contains spaces.
    /// </summary>
    private static string Ref(ItemReportSheet p, int row, string column) => $"'{p.Sheet.Name}'!{column}{row}";
    private ItemReportSheet? ExistingPage(string name) => _pages.FirstOrDefault(p => p.Sheet.Name == name);

    private void DiscountControls(ItemReportSheet p, bool ics)
    {
        p.Note("Excel calculation: edit the blue payment amounts, payment times, discount rates and FX below. The cashflows generated by the model are fixed inputs, separately for each scenario. Where the curve arithmetic reproduces the captured rates, the rates are linked to the regime Curves sheet. Contract terms, exercise, prepayment, waterfall and behavioural logic are not regenerated by Excel. Application values never feed these calculations.");
        p.Section("Active discounting controls", "Parameter", "Value", "Unit");
        // ICS uses 0, meaning no numerical floor beyond requiring 1 + rate > 0. Derivatives and
        // SFTs use ContractFloor. All other items use 1e-6.
        var floor = ics ? 0 : Derivative is not null || Sft is not null ? ContractFloor : 1e-6;
        _discountFloors[p.Sheet.Name] = p.Input("Annual discount-base floor", floor, "1 + annual rate", ics ? "Zero applies the ICS rule: 1 + rate must be strictly positive. Invalid rates produce n/a, not zero." : "Numerical floor the model uses for annual compounding. This is not an additional spread.", "0.00000000;[Red](0.00000000);0.00000000");
        if (ics)
        {
            // ICS sheets create one FX input per distinct currency, ignoring case, and all of them
            // take the snapshot's evidence rate.
            foreach (var currency in _snapshot.IcsCashflows.Select(x => x.Currency).Distinct(StringComparer.OrdinalIgnoreCase))
                AddFx(p, currency, _snapshot.EvidenceFxRate);
        }
        else
        {
            if (Asset is not null) AddFx(p, _currency, Asset.Result.FxRateToBase);
            else if (Liability is not null) AddFx(p, _currency, Liability.Result.FxRateToBase);
            else if (Derivative is not null)
            {
                // Derivative rows with a non-finite or non-positive rate, or a blank currency,
                // fall back to an input for MoneyUnit at rate 1.
                foreach (var row in Derivative.Rows)
                    if (double.IsFinite(row.FxRateToBase) && row.FxRateToBase > 0 && !string.IsNullOrWhiteSpace(row.Currency))
                        AddFx(p, row.Currency, row.FxRateToBase);
                    else AddFx(p, MoneyUnit, 1);
            }
            else if (Sft is not null)
                foreach (var row in Sft.Rows) AddFx(p, _currency, row.FxRateToBase);
        }
        p.Gap();
    }

    private void AddFx(ItemReportSheet p, string currency, double rate)
    {
        // The key includes the rate, so one currency carrying two different rates on the same
        // sheet gets two separate inputs.
        var key = (p.Sheet.Name, currency, rate); if (_fxInputs.ContainsKey(key)) return;
        // A non-finite or non-positive rate leaves the input blank. Dependent cells then show
        // "n/a" because of the COUNT check.
        _fxInputs[key] = p.Input("Reporting FX — " + currency, double.IsFinite(rate) && rate > 0 ? rate : null, MoneyUnit + " per " + currency,
            "FX rate the model used for this schedule. A positive rate is required. Changing source FX quotes on Parameters does not change this input.", "0.00000000;[Red](0.00000000);0.00000000");
    }
    /// <summary>
    /// Throws if AddFx was not called earlier for the exact same sheet, currency and rate.
    /// </summary>
    private string FxInput(ItemReportSheet p, string currency, double rate) => _fxInputs[(p.Sheet.Name, currency, rate)];

    /// <summary>
    /// Writes one payment row. Excel recomputes the discount factor, local PV, FX and reporting PV
    /// from the row's editable inputs, and the application's PV and discount factor sit beside them
    /// for comparison. The sheet's discount floor must already be registered.
    /// </summary>
    private void LivePayment(ItemReportSheet p, string scenario, double t, double cf, double rate, double df, double pv, string currency, double fx)
    {
        var r = p.Row(scenario, t, cf, rate, null, null, currency, null, pv, null, null, df);
        // The row is queued with its captured rate so it can be linked to the curve sheet. ICS
        // handling is detected from the "ICS" sheet-name prefix.
        _curveRequests.Add(new(p, r, scenario, currency, t, rate)); var floor = _discountFloors[p.Sheet.Name]; var ics = p.Sheet.Name.StartsWith("ICS", StringComparison.Ordinal);
        // On ICS sheets and broader derivatives, a negative payment time is floored to 0 in the
        // exponent, giving a discount factor of 1.
        var toThePower = ics || Derivative is { Input.IsBroaderDerivative: true } ? $"MAX(0,B{r})" : $"B{r}";
        // ICS sheets also turn a negative payment time into "n/a".
        var extraDiscountRule = ics ? $",B{r}>=0" : "";
        // The floor must be numeric and non-negative, and a zero floor additionally requires 1 +
        // rate > 0. Example: rate 3%, t = 2 and floor 1e-6 give 1/1.03² ≈ 0.942596. Under the ICS
        // zero floor, a rate of −100% gives "n/a".
        p.Sheet.Cell(r, 5).FormulaA1 = $"IF(COUNT(B{r},D{r},{floor})=3,IF(AND({floor}>=0,OR({floor}>0,1+D{r}>0){extraDiscountRule}),IFERROR(1/POWER(MAX({floor},1+D{r}),{toThePower}),\"n/a\"),\"n/a\"),\"n/a\")";
        p.Sheet.Cell(r, 6).FormulaA1 = Numeric($"C{r}*E{r}", $"C{r}", $"E{r}");
        p.Sheet.Cell(r, 8).FormulaA1 = Numeric($"F{r}-I{r}", $"F{r}", $"I{r}"); var fxInput = FxInput(p, currency, fx);
        // A blank or non-positive FX input makes this cell "n/a" rather than zero.
        p.Sheet.Cell(r, 10).FormulaA1 = Numeric($"IF({fxInput}>0,{fxInput},\"n/a\")", fxInput);
        // Reporting PV = Excel local PV × reporting FX. Any scale or residual is applied at the
        // scenario total, not per row.
        p.Sheet.Cell(r, ScDownPv).FormulaA1 = Numeric($"F{r}*J{r}", $"F{r}", $"J{r}");
        foreach (var c in new[] { 2, 3, 4 }) p.MarkInput(r, c, c == 4 ? "Annual point rate used by the model. It is linked to the source curve where the curve reproduces it; otherwise it is a fixed input." : c == 3 ? "Local cashflow generated by the model, editable in this scenario. Changing it does not regenerate any other payment." : "Payment time in years, from the model's calendar and day-count convention.");
        p.Sheet.Cell(r, 2).Style.NumberFormat.Format = "0.000000";
        p.Sheet.Cell(r, 4).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%";
        foreach (var c in new[] { 5, 10, MaxNewtonIterations }) p.Sheet.Cell(r, c).Style.NumberFormat.Format = "0.00000000;[Red](0.00000000);0.00000000";
        foreach (var c in new[] { 6, 8, 9, ScDownPv }) p.Sheet.Cell(r, c).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);0.00";
        ItemReportSheet.Help(p.Sheet.Cell(r, 9), "Local payment PV calculated by the application, for comparison with the Excel calculation.");
        ItemReportSheet.Help(p.Sheet.Cell(r, MaxNewtonIterations), "Discount factor calculated by the application, for comparison. The Excel factor is in column E.");
        ItemReportSheet.Help(p.Sheet.Cell(r, ScDownPv), "Live reporting-currency PV = live local PV × active reporting FX. Any fixed scale/residual is applied at the scenario total.");
        // Rows are recorded per sheet together with their scenario label, so the payments of a
        // scenario can be found on that sheet.
        if (!_paymentRows.TryGetValue(p.Sheet.Name, out var rows)) _paymentRows[p.Sheet.Name] = rows = [];
        rows.Add((scenario, r));
    }

    /// <summary>
    /// The twelve headings follow the column order used by LivePayment's Row call, from scenario in
    /// column 1 to the application discount factor in column 12.
    /// </summary>
    private static void PaymentHeader(ItemReportSheet p, string title) => p.Section(title, "Scenario", "Year", "Local cashflow", "Point rate", "Excel discount factor", "Excel local PV", "Currency", "Local PV difference", "Application local PV", "Reporting FX", "Excel reporting PV", "Application discount factor");
}
