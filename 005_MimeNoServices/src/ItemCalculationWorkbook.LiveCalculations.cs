/*
 * Writes live Excel formulas onto each standard's workings page and binds the resulting cells as
 * results on the matching values page, with the ALVIRIO, ICS, BMA and NAIC standards each wired
 * only when their pages exist. WriteLiveCalculations is the entry point: BMA and NAIC entries are
 * bound directly from their live-cell dictionaries, while WireAlvirio and WireIcs build scenario
 * values, signed losses and component capital step by step. Results bound earlier are read back
 * through HasLiveResult and ResultCell by later steps, so the order of the binding calls matters.
 * The live-cell dictionaries and the payment-row table are state shared across these methods, and
 * the workings page grows downwards as each Section, Row and Gap call appends to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// The page's scenario payment sum formula, or null where the page has no
    /// payment row for the scenario.
    /// </summary>
    private string PaymentSum(ItemReportSheet p, string scenario, bool reporting = true)
    {
        // Gives up unless the page has payment rows and at least one row is labelled either with
        // the scenario exactly or with the scenario followed by " /".
        if (!_paymentRows.TryGetValue(p.Sheet.Name, out var rows)
            || !rows.Any(x => x.Item1 == scenario || x.Item1.StartsWith(scenario + " /", StringComparison.Ordinal)))
        {
            return null;
        }

        // The range runs from the row number of the first listed entry to that of the last. For
        // example, entries at rows 10 to 14 give K10:K14 when reporting and F10:F14 otherwise.
        var first = rows[0].Item2;
        var last = rows[^1].Item2;
        var column = reporting ? "K" : "F";
        var range = $"{column}{first}:{column}{last}";
        // Tilde-escapes the SUMIF wildcards so the scenario matches literally, and doubles quotes
        // for the formula string literal; a scenario of "A*B" becomes the criterion A~*B.
        string Quote(string text) => text.Replace("~", "~~").Replace("*", "~*").Replace("?", "~?").Replace("\"", "\"\"");
        var scenarioName = Quote(scenario);
        // The first SUMIF takes the exact label and the second takes labels beginning "scenario
        // /". Scenario "Up" therefore sums rows labelled "Up" and "Up / EUR", but not "Upper".
        var sum = $"SUMIF(A{first}:A{last},\"{scenarioName}\",{range})+SUMIF(A{first}:A{last},\"{scenarioName} /*\",{range})";

        // The sum only stands while every payment row holds a number.
        return $"IF(COUNT({range})={rows.Count},{sum},\"n/a\")";
    }

    /// <summary>
    /// Binds the live Excel arithmetic of each exported standard to its
    /// values page.
    /// </summary>
    private void WriteLiveCalculations()
    {
        // Each standard needs both its values page and its workings page; if either is absent,
        // that standard is skipped without error.
        var alvirio = ExistingPage("S2Values");
        var alvirioWorking = ExistingPage("S2Workings");
        if (alvirio != null && alvirioWorking != null)
        {
            WireAlvirio(alvirio, alvirioWorking);
        }

        var ics = ExistingPage("ICSValues");
        var icsWorking = ExistingPage("ICSWorkings");
        if (ics != null && icsWorking != null)
        {
            WireIcs(ics, icsWorking);
        }

        var bma = ExistingPage("BMAValues");
        var bmaWorking = ExistingPage("BMAWorkings");
        if (bma != null && bmaWorking != null)
        {
            // Each exported BMA live cell is bound to the values-page row carrying its label.
            foreach (var kvp in _bmaLive)
            {
                // "Base value" is redirected to the curve row whenever the values page has one.
                var target = kvp.Key == "Base value" && bma.ResultCell("Base value on the BMA curve", rawValue: false) != null
                    ? "Base value on the BMA curve"
                    : kvp.Key;
                // A redirected entry whose target has no application number is dropped entirely
                // rather than falling back to the plain "Base value" row.
                if (target != kvp.Key && !bma.HasApplicationNumber(target))
                {
                    continue;
                }
                // Binds only where the values page already has a result cell for the label.
                if (bma.ResultCell(target, rawValue: false) != null)
                {
                    bma.BindResult(target, kvp.Value, "Excel calculation on BMAWorkings");
                }
            }
        }

        var naic = ExistingPage("NAICValues");
        // NAIC needs only the values page and binds a single entry.
        if (naic != null && _naicLive.TryGetValue("Supported asset charge", out var monotask))
        {
            naic.BindResult("Supported asset charge", monotask, "Exposure × factor on NAICWorkings");
        }
    }

    private void WireAlvirio(ItemReportSheet values, ItemReportSheet p)
    {
        // The liability reports its BEL, never a value column.
        var baseLabel = Liability == null ? "Base value" : "Base BEL";
        // Pairs each _alvirioLive key with its values-page label; a key that was not exported is
        // skipped.
        foreach (var pair in new[] { ("Base", baseLabel), ("Up", "Interest-up value"), ("Down", "Interest-down value") })
        {
            var heading = pair.Item1;
            var label = pair.Item2;
            if (!_alvirioLive.TryGetValue(heading, out var cell))
            {
                continue;
            }

            // Flags an asset that has no rows of its own but does have fund look-through rows,
            // which takes a different boundary text.
            var lookThrough = Asset is { Rows.Count: 0, FundLookThroughRows.Count: > 0 };
            values.BindResult(label, cell, lookThrough ? "Sum of the owned prices; underlying models fixed" : FixedSchedule);
        }

        // This fallback runs only when no live Base cell was exported.
        if (!_alvirioLive.ContainsKey("Base")
            && Asset is { Input.InterestRateSensitive: false, Input.IsFund: false })
        {
            // An asset that is neither rate sensitive nor a fund has one
            // current value and no cashflow schedule to discount.
            p.Section("Active current-value inputs — no cashflow model", new[] { "Parameter", "Value", "Unit" });
            var fxCell = FxInput(p, _currency, Asset.Result.FxRateToBase);
            // The local value is AlvirioBase divided by FX. A zero, negative or NaN rate fails the
            // > 0 test and gives null. For example, a base of 1,100 at a rate of 1.1 gives 1,000.
            var baseValueCell = p.Input(
                "Current local value",
                !(Asset.Result.FxRateToBase > 0) ? null : AlvirioBase / Asset.Result.FxRateToBase,
                _currency,
                "Current value from the model. This is a valuation input, not a recalculated market quote.",
                "#,##0.00;[Red](#,##0.00);0.00");
            // Multiplies back by the FX cell, so 1,000 × 1.1 reproduces 1,100; the formula shows
            // "n/a" when the FX cell is not positive.
            var baseCell = Numeric($"IF({fxCell}>0,{baseValueCell}*{fxCell},\"n/a\")", baseValueCell, fxCell);
            // Binding the same cell to all three labels makes both signed losses below evaluate to
            // zero.
            foreach (var label in new[] { baseLabel, "Interest-up value", "Interest-down value" })
            {
                // No rate sensitivity, so both shocks revalue at the current
                // base.
                values.BindResult(label, baseCell, "Current value × FX; no rate sensitivity");
            }

            p.Gap();
        }

        // Signed NAV loss per direction: base minus stressed for an asset,
        // stressed minus base for the liability.
        static void Loss(ItemReportSheet values, string label, string baseLabel, string stressLabel, bool liability)
        {
            // Nothing is bound unless both the base and the stressed value are live results.
            if (!values.HasLiveResult(baseLabel) || !values.HasLiveResult(stressLabel))
            {
                return;
            }
            var baseCell = values.ResultCell(baseLabel, rawValue: false);
            var stressCell = values.ResultCell(stressLabel, rawValue: false);
            values.BindResult(
                label,
                Numeric(liability ? stressCell + "-" + baseCell : baseCell + "-" + stressCell, baseCell, stressCell),
                "Signed NAV movement; no gain flooring");
        }

        // The losses must be bound before AlvirioRiskFormulas runs, because its Interest row and
        // the market aggregation read them back.
        Loss(values, "Signed interest-up NAV loss", baseLabel, "Interest-up value", Liability != null);
        Loss(values, "Signed interest-down NAV loss", baseLabel, "Interest-down value", Liability != null);
        AlvirioRiskFormulas(values, p);
    }

    private void AlvirioRiskFormulas(ItemReportSheet values, ItemReportSheet p)
    {
        // Columns B and C hold exposure and factor, D holds the Excel capital, E the captured
        // capital, F their difference and G the boundary text.
        p.Section("Active item risk calculations", [
            "Component",
            "Exposure / fixed input",
            "Selected factor",
            "Excel capital",
            "Application reference",
            "Difference",
            "Calculation boundary"]);

        // Maps each component key to the cell that feeds the correlation aggregation; keys are
        // matched ignoring case.
        var references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Becomes false as soon as the first regulatory row of any key has no live formula.
        var complete = true;

        // Coverage is not a capital component.
        var regulatory = Components.Where(x => x.Key != "Coverage");
        foreach (var row in regulatory)
        {
            // Writes the captured exposure, stress and capital; D and F are filled below only
            // where a formula applies.
            var r = p.Row(row.Component, row.BaseExposure, row.Stress, null, row.Capital, null,
                "Application component (fixed)");
            p.MarkInput(r, 2, "Captured component exposure. Classification and exposure construction are fixed unless this cell contains a formula.");
            p.MarkInput(r, 3, "Actual selected stress/factor, not a fitted capital/exposure ratio. Selection logic is not re-run.");
            var exposure = $"B{r}";
            var selected = $"C{r}";
            string calc = null;

            // Interest capital is the larger signed loss, floored at zero: an up loss of 120 and a
            // down loss of −40 give 120.
            if (row.Key == "Interest" && values.HasLiveResult("Signed interest-up NAV loss")
                && values.HasLiveResult("Signed interest-down NAV loss"))
            {
                var up = values.ResultCell("Signed interest-up NAV loss", rawValue: false);
                var down = values.ResultCell("Signed interest-down NAV loss", rawValue: false);
                calc = Numeric($"MAX(0,{up},{down})", up, down);
            }
            else if (row.Key == "FX")
            {
                // Reads the base BEL for the liability and the base value otherwise.
                var baseCell = values.ResultCell(Liability == null ? "Base value" : "Base BEL", rawValue: false);
                // A fund or a structured note keeps its captured exposure;
                // other items carry their live base value here.
                if ((Liability != null || Sft != null || Asset is { Input.IsFund: false, Input.IsStructuredOptionalFixedIncome: false })
                    && baseCell != null && values.HasLiveResult(Liability == null ? "Base value" : "Base BEL"))
                {
                    // An item already in the reporting currency carries no FX
                    // exposure.
                    p.Sheet.Cell(r, 2).FormulaA1 = Same(_currency, MoneyUnit)
                        ? "0"
                        : Numeric("ABS(" + baseCell + ")", baseCell);
                }

                // FX capital is |exposure| × factor: an exposure of −500 at 25% gives 125.
                calc = Numeric("ABS(" + exposure + ")*" + selected, exposure, selected);
            }
            else if (row.Key == "LongTermEquity")
            {
                // The zero floor means a negative exposure produces no equity capital.
                calc = Numeric($"MAX(0,{exposure}*{selected})", exposure, selected);
            }
            else if (row.Key == "Property" && Asset is { Input.IsFund: false, Input.IsStructuredOptionalFixedIncome: false, Input.InterestRateSensitive: false } propertyAsset
                && propertyAsset.Input.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase))
            {
                // The property factor is the run's PropertyStress scalar, 25%
                // by default.
                var baseCell = values.ResultCell("Base value", rawValue: false);
                // Uses the live absolute base value where it exists, otherwise the fixed absolute
                // AlvirioBase.
                if (values.HasLiveResult("Base value"))
                {
                    p.Sheet.Cell(r, 2).FormulaA1 = Numeric("ABS(" + baseCell + ")", baseCell);
                }
                else
                {
                    ItemReportSheet.Put(p.Sheet.Cell(r, 2), Math.Abs(AlvirioBase));
                }

                // Replaces the captured stress with the run scalar: a base of 2,000 at the default
                // factor gives 500.
                ItemReportSheet.Put(p.Sheet.Cell(r, 3), Engine.SolvencyCalculationEngine.Scalar(Run, "PropertyStress", 0.25));
                calc = Numeric(exposure + "*" + selected, exposure, selected);
            }
            else if (row.Key == "Spread" && Asset is { Input.IsFund: false, Input.IsStructuredOptionalFixedIncome: false, Input.IsAlternativeIls: false })
            {
                // Spread is not interest-gated: base value times the engine's
                // spread factor, where one was exported.
                var baseCell = values.ResultCell("Base value", rawValue: false);
                // Exposure links the signed base value, with no ABS. The captured stress stays in
                // C unless a SpreadFactor cell was exported.
                if (values.HasLiveResult("Base value"))
                {
                    p.Sheet.Cell(r, 2).FormulaA1 = baseCell;
                }
                if (_alvirioLive.TryGetValue("SpreadFactor", out var factor))
                {
                    p.Sheet.Cell(r, 3).FormulaA1 = Numeric(factor, factor);
                }
                calc = Numeric(exposure + "*" + selected, exposure, selected);
            }

            // Rows without a live formula leave D blank and bind nothing to the values page.
            if (calc != null)
            {
                p.Sheet.Cell(r, 4).FormulaA1 = calc;
                p.Sheet.Cell(r, 7).Value = row.Key == "Interest" ? "Live scenario maximum" : FixedSelection;
                values.BindResult(row.Component, Ref(p, r, "D"), row.Key == "Interest" ? "Live scenario maximum" : FixedSelection);
            }

            // The difference is written for every row, including those whose D is blank.
            p.Sheet.Cell(r, 6).FormulaA1 = Numeric($"D{r}-E{r}", $"D{r}", $"E{r}");
            p.Sheet.Cell(r, 3).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%";
            p.Sheet.Range(r, 4, r, 6).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);0.00";
            p.Sheet.Cell(r, 7).Style.Alignment.WrapText = true;
            p.Sheet.Row(r).Height = 40;

            // Only the first regulatory row of each key enters the market
            // aggregation.
            if (row.RegulatoryStatus.StartsWith("Regulatory", StringComparison.OrdinalIgnoreCase)
                && !references.ContainsKey(row.Key))
            {
                // Only the first regulatory row of each key can clear the completeness flag.
                if (calc == null)
                {
                    complete = false;
                }
                // Without a live formula, the reference points at B, whose content is replaced by
                // the captured capital just below.
                references[row.Key] = Ref(p, r, calc == null ? "B" : "D");

                if (calc == null)
                {
                    // B now carries the capital amount and C is cleared, so the aggregation uses a
                    // fixed capital rather than exposure × factor.
                    ItemReportSheet.Put(p.Sheet.Cell(r, 2), row.Capital);
                    ItemReportSheet.Put(p.Sheet.Cell(r, 3), null);
                    ItemReportSheet.Help(
                        p.Sheet.Cell(r, 2),
                        "FIXED COMPONENT AMOUNT used only in the mixed-scope aggregation below, not an exposure × factor calculation.");
                    p.Sheet.Cell(r, 7).Value = "Fixed component input for aggregation only";
                }
            }
        }

        p.Gap();
        MarketAggregation(values, p, references, complete);
    }

    private void MarketAggregation(ItemReportSheet values, ItemReportSheet p, Dictionary<string, string> components, bool allLive)
    {
        // The array order fixes the matrix indices: index 0 is Interest and index 5 is
        // Concentration, in both the engine matrix and the sheet columns B to G.
        string[] keys = ["Interest", "Equity", "Property", "Spread", "FX", "Concentration"];

        var matrixRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var direction in new[] { "Up", "Down" })
        {
            var matrix = Engine.SolvencyCalculationEngine.MarketCorrelationMatrix(Run, direction);
            // Stores the first data row of each matrix. Later cell references assume that the six
            // rows written next occupy this row and the five rows after it.
            var r = p.Section("Active " + direction + "-binding correlation coefficients", ["Component", .. keys]) + 2;
            matrixRows[direction] = r;
            for (var i = 0; i < keys.Length; i++)
            {
                var rr = p.Row(keys[i], matrix[i, 0], matrix[i, 1], matrix[i, 2], matrix[i, 3], matrix[i, 4], matrix[i, 5]);
                // Columns 2 to 7 are B to G, one for each key.
                for (var c = 2; c <= 7; c++)
                {
                    p.MarkInput(rr, c, "Selected ALVIRIO correlation coefficient. Keep the matrix symmetric and valid when editing.");
                    p.Sheet.Cell(rr, c).Style.NumberFormat.Format = "0.00##;[Red]-0.00##;0.00";
                }
            }

            p.Gap();
        }

        // The larger floored interest loss selects the Up or Down matrix;
        // without both live losses the engine's binding direction does.
        var up = values.ResultCell("Signed interest-up NAV loss", rawValue: false);
        var down = values.ResultCell("Signed interest-down NAV loss", rawValue: false);
        var liveIndicator = values.HasLiveResult("Signed interest-up NAV loss")
            && values.HasLiveResult("Signed interest-down NAV loss");
        // Takes the binding direction from the first item kind present; Sft is reached only when
        // the other three are null.
        var binding = Asset?.Result.BindingDirection ?? Liability?.Result.BindingDirection
            ?? Derivative?.Result.BindingDirection ?? Sft.Result.BindingDirection;

        // The matrix is chosen cell by cell. It takes Down when the floored down loss is strictly
        // larger, so up 80 and down 120 select Down, and a tie selects Up.
        var active = p.Section("Excel-selected correlation matrix", ["Component", .. keys]) + 2;
        for (var row = 0; row < keys.Length; row++)
        {
            var r = p.Row(keys[row], null, null, null, null, null, null);
            for (var column = 0; column < keys.Length; column++)
            {
                // Column 0 maps to B and column 5 to G.
                var letter = ((char)('B' + column)).ToString();
                var upCell = Ref(p, matrixRows["Up"] + row, letter);
                var downCell = Ref(p, matrixRows["Down"] + row, letter);
                p.Sheet.Cell(r, column + 2).FormulaA1 = liveIndicator
                    ? Numeric($"IF(MAX(0,{down})>MAX(0,{up}),{downCell},{upCell})", up, down, upCell, downCell)
                    : Numeric(Same(binding, "Down") ? downCell : upCell, upCell, downCell);
                p.Sheet.Cell(r, column + 2).Style.NumberFormat.Format = "0.00##;[Red]-0.00##;0.00";
            }
        }

        p.Gap();
        var terms = new List<string>();
        // Runs over all ordered pairs, including the diagonal, and skips any pair with a missing
        // component. Components of 30 and 40 with coefficient 0.5 give 900 + 1,600 + 2 × 0.5 ×
        // 1,200 = 3,700, whose square root is about 60.83.
        for (var i = 0; i < 6; i++)
        {
            for (var j = 0; j < 6; j++)
            {
                if (!components.TryGetValue(keys[i], out var left) || !components.TryGetValue(keys[j], out var right))
                {
                    continue;
                }

                var coefficient = Ref(p, active + i, ((char)('B' + j)).ToString());
                terms.Add($"{left}*{right}*{coefficient}");
            }
        }

        // Collects the component cells in the six keys, plus both loss cells when they choose the
        // matrix, as the cell list passed to Numeric.
        var references = components
            .Where(x => keys.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
            .Select(x => x.Value)
            .ToList();
        if (liveIndicator)
        {
            references.Add(up);
            references.Add(down);
        }

        // The MAX(0, …) keeps SQRT from receiving a negative sum after the matrix has been edited;
        // with no components the result is 0.
        var formula = terms.Count == 0 ? "0" : "SQRT(MAX(0," + string.Join("+", terms) + "))";
        var coefficients = $"'{p.Sheet.Name}'!B{active}:G{active + 5}";
        // Shows "n/a" unless all 36 active coefficients are numbers.
        formula = $"IF(COUNT({coefficients})=36,{formula},\"n/a\")";
        values.BindResult(
            "Standalone market SCR",
            Numeric(formula, references.ToArray()),
            allLive ? "Item correlation aggregation; not portfolio SCR" : "Mixed aggregation; unsupported components fixed");
        p.Note("Standalone market SCR uses only the Interest, Equity, Property, Spread, FX and Concentration rows with a regulatory status. Decomposition, catastrophe and counterparty rows are excluded. Components that Excel does not calculate are fixed inputs. This is not the portfolio SCR or PCR.");
    }

    private void WireIcs(ItemReportSheet values, ItemReportSheet p)
    {
        // The base label depends on the item kind: the current estimate for the liability, MtM for
        // a derivative and the base value otherwise.
        var baseLabel = Liability != null
            ? "Gross current estimate"
            : Derivative != null ? "Base MtM" : "Base value";
        // Without an ICS base price, nothing is written to either page.
        if (IcsBase is not { } icsBase)
        {
            return;
        }

        p.Section("Scenario prices used as fixed inputs", new[] { "Parameter", "Value", "Unit" });
        var basePrice = p.Input("Base price (fixed input)", icsBase, MoneyUnit,
            "Current value or model price. Used only where no cashflow calculation is exported. Editing it changes the price assumption; the model is not re-run.",
            "#,##0.00;[Red](#,##0.00);0.00");

        // A live base takes precedence; otherwise a non-rate-sensitive non-fund asset translates
        // its local value. Any other item binds no base.
        if (_icsLive.TryGetValue("Base", out var liveBase))
        {
            values.BindResult(baseLabel, liveBase, FixedSchedule);
        }
        else if (Asset is { Input.InterestRateSensitive: false, Input.IsFund: false })
        {
            p.Section("Active current-value translation — no cashflow model", new[] { "Parameter", "Value", "Unit" });
            var rate = Asset.Result.FxRateToBase;
            AddFx(p, _currency, rate);
            var fx = FxInput(p, _currency, rate);
            // As in the ALVIRIO fallback, a rate that is not positive gives a null local value,
            // and the formula then shows "n/a".
            var local = p.Input("Current local value",
                !(rate > 0) ? null : icsBase / rate,
                _currency, "Current value from the model, translated as local value × reporting FX; the contract is not repriced.",
                "#,##0.00;[Red](#,##0.00);0.00");
            values.BindResult(baseLabel,
                Numeric($"IF({fx}>0,{local}*{fx},\"n/a\")", local, fx),
                "Current local value × FX; price input fixed");
        }
        // Later formulas use the live base where one is bound and fall back to the fixed base
        // price otherwise.
        var baseRef = values.HasLiveResult(baseLabel)
            ? values.ResultCell(baseLabel, rawValue: false)
            : basePrice;
        if (Liability != null && IcsLiability is { } liabilityAudit)
        {
            var input = p.Input("Input BEL reference assumption", liabilityAudit.InputBaseBel, MoneyUnit,
                "For reconciliation only; it is not used to calibrate the projection.",
                "#,##0.00;[Red](#,##0.00);0.00");
            // Live cash-estimate base less the input BEL; for example, 1,050 against 1,000 gives
            // 50.
            values.BindResult("CE minus input BEL", Numeric(baseRef + "-" + input, baseRef, input), "Reconciliation arithmetic; CE generation may be fixed");
        }

        // A securities financing transaction gets its own formulas and the
        // currency charge only.
        if (Sft != null && IcsSft is { } sftAudit)
        {
            // This path returns early, so interest scenarios, NDSR and the subtotal are not
            // written for the transaction.
            p.Gap();
            IcsSftFormulas(values, p, baseRef, sftAudit);
            IcsCurrencyFormula(values, p, baseRef);
            return;
        }

        // The asset and liability read their own audits. A derivative's price is taken only when
        // its interest audit is available; otherwise the value is null.
        double? mrCell = (Asset == null ? Liability == null ? IcsDerivative?.InterestAudit.Available == true ? IcsDerivative.InterestAudit.MeanReversionValue : null : IcsLiability?.MeanReversionValue : IcsAsset?.InterestAudit.MeanReversionValue);
        double? upCell = (Asset == null ? Liability == null ? IcsDerivative?.InterestAudit.Available == true ? IcsDerivative.InterestAudit.InterestUpValue : null : IcsLiability?.InterestUpValue : IcsAsset?.InterestAudit.UpValue);
        double? downCell = (Asset == null ? Liability == null ? IcsDerivative?.InterestAudit.Available == true ? IcsDerivative.InterestAudit.InterestDownValue : null : IcsLiability?.InterestDownValue : IcsAsset?.InterestAudit.DownValue);
        var inputs = new Dictionary<string, string>();
        // The label "MR value" produces the input "MR price (fixed input)", and likewise for Up
        // and Down.
        foreach (var pair in new[] { ("MR", "MR value", mrCell), ("Up", "Level-up value", upCell), ("Down", "Level-down value", downCell) })
        {
            // Each scenario price is a fixed input unless a live calculation
            // was exported for it.
            var input = p.Input(pair.Item2.Replace(" value", " price", StringComparison.Ordinal) + " (fixed input)", pair.Item3, MoneyUnit,
                "Scenario price from the model, held fixed. Excel does not run the exercise, cashflow generation or multi-currency model.",
                "#,##0.00;[Red](#,##0.00);0.00");
            // Holds the fixed input cell until a live result replaces it.
            inputs[pair.Item1] = input;
            if (_icsLive.TryGetValue(pair.Item1, out var live))
            {
                values.BindResult(pair.Item2, live, FixedSchedule);
                inputs[pair.Item1] = values.ResultCell(pair.Item2, rawValue: false);
            }
        }

        p.Gap();

        // A derivative with per-currency scenarios replaces its MR, Up and
        // Down prices with the base less the sum of its one-currency losses.
        if (Derivative != null && IcsDerivative is { InterestAudit.Available: true, InterestAudit.CurrencyScenarios.Count: > 0 } derivativeAudit)
        {
            // This must run before the loss loop because it overwrites the MR, Up and Down entries
            // in inputs.
            DerivativeScenarioFormulas(values, p, baseRef, derivativeAudit, inputs);
        }

        // For an asset with a base of 1,000, an Up price of 940 gives a signed loss of 60 and a
        // floored loss of 60, while a Down price of 1,030 gives −30 and 0. The liability reverses
        // the sign.
        foreach (var pair in new[] { ("MR", "Signed MR NAV loss", "Floored MR loss diagnostic"), ("Up", "Signed level-up NAV loss", "Floored level-up loss diagnostic"), ("Down", "Signed level-down NAV loss", "Floored level-down loss diagnostic") })
        {
            var input = inputs[pair.Item1];
            // The sign follows the same rule as the ALVIRIO losses: base minus scenario for assets and
            // derivatives, scenario minus base for the liability.
            values.BindResult(pair.Item2, Numeric(Liability != null ? input + "-" + baseRef : baseRef + "-" + input, baseRef, input),
                _icsLive.ContainsKey(pair.Item1) ? FixedSchedule : FixedPrices);
            var signed = values.ResultCell(pair.Item2, rawValue: false);
            values.BindResult(pair.Item3, Numeric("MAX(0," + signed + ")", signed), "Floored item diagnostic; not a portfolio allocation");
        }

        // The interest diagnostic is bound only when all three floored losses are live.
        MaxResults(values, "Interest item diagnostic", "Floored MR loss diagnostic", "Floored level-up loss diagnostic", "Floored level-down loss diagnostic");
        // The NDSR audit is chosen by item kind in the same precedence as the base label.
        var audit = Asset != null ? IcsAsset?.NdsrAudit : Liability != null ? IcsLiability?.NdsrAudit : IcsDerivative?.NdsrAudit;
        if (audit != null)
        {
            NdsrFormulas(values, p, baseRef, audit);
        }
        if (Asset is { } asset && IcsAsset is { } assetResult)
        {
            IcsAssetFactors(values, p, assetResult, baseRef);
        }
        if (Derivative is { } derivative && IcsDerivative is { } derivativeResult)
        {
            IcsDerivativeFactors(values, p, derivativeResult);
        }
        // The currency formula comes before the subtotal, which follows every other ICS component.
        IcsCurrencyFormula(values, p, baseRef);
        IcsSubtotal(values, p);
    }

    private static void MaxResults(ItemReportSheet p, string label, params string[] components)
    {
        // If any component is not a live result, nothing is bound.
        if (!components.All(p.HasLiveResult))
        {
            return;
        }
        var cells = components.Select(x => p.ResultCell(x, rawValue: false)).ToArray();
        // For example, floored losses of 60, 0 and 25 give 60.
        p.BindResult(label, Numeric("MAX(0," + string.Join(",", cells) + ")", cells), "Item scenario maximum; not portfolio aggregation");
    }

    private void DerivativeScenarioFormulas(
        ItemReportSheet values, ItemReportSheet p, string baseCell,
        IcsDerivativeChargeResult d, Dictionary<string, string> inputs)
    {
        // Adds 2 to the returned row to get the first currency row; the later range arithmetic
        // assumes the currency rows are contiguous from there.
        var r = p.Section("Currency scenario prices — one currency stressed at a time", new[]
        {
            "Currency", "Base input", "MR input", "Up input", "Down input",
            "Signed MR loss", "Signed Up loss", "Signed Down loss"
        }) + 2;
        foreach (var c in d.InterestAudit.CurrencyScenarios)
        {
            // Writes one row per currency: prices in B to E and signed losses in F to H.
            var rr = p.Row(c.Currency, c.BaseValue, c.MeanReversionValue, c.InterestUpValue, c.InterestDownValue,
                null, null, null);
            for (var col = 2; col <= 5; col++)
            {
                // The base column looks up the single key "DerivativeBase" for every currency. The
                // scenario columns look up keys such as "Derivative:EUR:Up", with the currency
                // upper-cased.
                var key = col == 2 ? "DerivativeBase" : "Derivative:" + c.Currency.ToUpperInvariant() + ":" + (col == 3 ? "MR" : col == 4 ? "Up" : "Down");
                if (_icsLive.TryGetValue(key, out var live))
                {
                    // A live price replaces the fixed one; otherwise the captured price stays and
                    // is marked as an input.
                    p.Sheet.Cell(rr, col).FormulaA1 = Numeric(live, live);
                }
                else
                {
                    p.MarkInput(rr, col, "Whole-trade price from the model with one currency stressed, held fixed: the contract or option model is not run in Excel.");
                }
            }

            for (var col = 0; col < 3; col++)
            {
                // Fills F, G and H with B−C, B−D and B−E.
                p.Sheet.Cell(rr, 6 + col).FormulaA1 = Numeric($"B{rr}-{(char)('C' + col)}{rr}", $"B{rr}", $"{(char)('C' + col)}{rr}");
            }
        }

        var last = r + d.InterestAudit.CurrencyScenarios.Count - 1;
        foreach (var item in new[] { ("MR", "MR value", "F"), ("Up", "Level-up value", "G"), ("Down", "Level-down value", "H") })
        {
            var range = $"'{p.Sheet.Name}'!{item.Item3}{r}:{item.Item3}{last}";
            // The scenario value is the base less the sum of the one-currency losses: a base of
            // 1,000 with Up losses of 30 for EUR and 20 for USD gives 950. It shows "n/a" unless
            // the base and every loss are numbers.
            values.BindResult(item.Item2,
                $"IF(AND(ISNUMBER({baseCell}),COUNT({range})={last - r + 1}),{baseCell}-SUM({range}),\"n/a\")",
                "Currency-loss aggregation; payment sums linked where they reconcile, otherwise fixed model prices");
            // Later signed-loss formulas then read these aggregated values instead of the fixed
            // prices.
            inputs[item.Item1] = values.ResultCell(item.Item2, rawValue: false);
        }

        p.Gap();
    }
}
