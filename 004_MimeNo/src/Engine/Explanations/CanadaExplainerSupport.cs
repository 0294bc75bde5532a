/*
 * Turns stored Canadian capital results into explanation steps recorded on an ExplanationBuilder:
 * inputs, calculations, text lines, groups, issues, tables and a headline. Each Input and Calc
 * call returns a string key that later Calc calls take as an operand, so a step must be recorded
 * before any calculation that refers to it. Derive and Reproduces re-evaluate an expression over
 * the values already recorded under those keys, and show the stored value as a calculation only
 * when the expression reproduces it. The step helpers write into a builder the caller owns, with
 * keys that start with the caller's prefix. The section helpers create their own builder, fill it
 * and return Build().
 */
using System.Globalization;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Small helpers shared by the Canada capital explanation builders.</summary>
internal static class CanadaExplainerSupport
{
    /// <summary>
    /// Formats numbers with the invariant culture, so grouping separators, decimal points and
    /// percent signs come out the same on every machine.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// A calculation whose expression reproduces the value from the recorded operands is shown
    /// as a calculation; otherwise the value is presented as an input with the fallback source
    /// stated beside it.
    /// </summary>
    public static string Derive(
        ExplanationBuilder b, string key, string label, double? value, string expression, IReadOnlyList<string> operands, string formula,
        string fallbackSource, ExplanationFormat format = ExplanationFormat.Amount, RegulationReference? reference = null,
        IReadOnlyList<string>? cells = null, string note = "", string? unit = null)
    {
        // A null, NaN or infinite value becomes a not-applicable step, using the caller's note or,
        // when that is blank, a default sentence. The expression is not evaluated in that case.
        if (value is not { } number || !double.IsFinite(number))
        {
            return b.NotApplicable(key, label, string.IsNullOrWhiteSpace(note) ? "Not calculated for this row." : note, format, reference, cells);
        }

        // For example, with a delta charge of 100, a relief of 30 and the expression {0}-2*{1},
        // the expression gives 40. A stored value of 40 is shown as a calculation. A stored value
        // of 45 is shown as an input with the fallback source instead.
        return Reproduces(b, expression, operands, number)
            ? b.Calc(key, label, number, expression, operands, format, formula, reference, unit, note, cells: cells)
            : b.Input(key, label, number, format, fallbackSource, reference, unit: unit, note: note, cells: cells);
    }

    /// <summary>True when every operand key was recorded and the expression reproduces the value.</summary>
    public static bool Reproduces(ExplanationBuilder b, string expression, IReadOnlyList<string> operands, double value)
    {
        // Slot i holds the value of operands[i], which the expression refers to as {i}.
        var values = new double?[operands.Count];
        for (var i = 0; i < operands.Count; i++)
        {
            // An operand key that was never recorded, or one recorded without a value, makes the
            // check fail. The caller then shows the value as an input rather than as a calculation
            // it cannot back up.
            if (b.Get(operands[i]) is not { Value: { } v })
            {
                return false;
            }

            values[i] = v;
        }

        // A failed evaluation or a non-finite result counts as not reproducing the value. The
        // evaluator's error message is discarded.
        if (!ExplanationExpression.TryEvaluate(expression, values, out var result, out _)
            || !double.IsFinite(result))
        {
            return false;
        }

        // The tolerance is the larger of an absolute 1e-6 and 1e-8 of the larger magnitude. A
        // result of 1,000,000,000 against a value of 1,000,000,005 has tolerance 10, so a
        // difference of 5 passes. A result of 0.0000005 against 0 passes on the absolute bound.
        return Math.Abs(result - value) <= Math.Max(1e-6, 1e-8 * Math.Max(Math.Abs(result), Math.Abs(value)));
    }

    /// <summary>An expression template summing <paramref name="count"/> operands by index.</summary>
    public static string Plus(int count)
        => count == 0
            ? "0"
            : string.Join("+", Enumerable.Range(0, count).Select(i => "{" + i.ToString(Inv) + "}"));

    /// <summary>
    /// Null and non-finite values print as "n/a". Other values are rounded to whole units with
    /// thousands separators, so 1234567.6 prints as "1,234,568".
    /// </summary>
    public static string Amount(double? value)
        => value is not { } v || !double.IsFinite(v) ? "n/a" : v.ToString("#,##0", Inv);

    /// <summary>The percent formatting of <see cref="ExplanationValueFormatter"/>.</summary>
    public static string Percent(double? value)
        => ExplanationValueFormatter.Format(value, ExplanationFormat.Percent);

    /// <summary>
    /// Null text becomes empty and is then trimmed. Text longer than the limit keeps its first
    /// length − 1 characters, with any trailing spaces removed, and ends in an ellipsis, so the
    /// result never exceeds the limit. For example, "abcdefg" with a limit of 5 becomes "abcd…".
    /// </summary>
    public static string Clip(string? text, int length = 60)
    {
        var t = (text ?? string.Empty).Trim();
        return t.Length <= length ? t : t[..(length - 1)].TrimEnd() + "…";
    }

    /// <summary>Records a calculation factor, stating its built-in value when it is overridden.</summary>
    public static string FactorInput(
        ExplanationBuilder b, string key, string label, CanadaFactor factor, RegulationReference reference,
        IReadOnlyList<string>? cells = null, ExplanationFormat format = ExplanationFormat.Percent)
        => b.Input(
            key, label, factor.Value, format,
            factor.Overridden
                ? $"{factor.Source}; built-in {ExplanationValueFormatter.Format(factor.BuiltIn, format)}"
                : $"{factor.Source} ({factor.Key})",
            reference, note: "", cells: cells);

    /// <summary>The steps shared by the derivative and the securities-financing charge.</summary>
    public static void DerivativeSteps(
        ExplanationBuilder b, string p, CanadaDerivativeChargeResult row,
        RegulationReference counterparty, RegulationReference equity, bool licatScenarios)
    {
        // Every key in this method is the caller's prefix p plus a fixed suffix. FinancingSteps
        // and InterestChanges use the same kind of suffixes.
        b.Group("Counterparty credit risk", "Credit equivalent amount = replacement cost + notional × add-on, netted by counterparty, less collateral, × the counterparty's credit factor.");
        // A blank counterparty name falls back to the netting set, so the line is never empty.
        b.Text(p + "cpty", "Counterparty", string.IsNullOrWhiteSpace(row.Counterparty) ? row.NettingSet : row.Counterparty, "Derivative / financing details on Assets, Counterparty (the netting set)");
        b.Text(p + "rating", "Counterparty rating", row.CounterpartyRating, row.RatingSource);

        // The key returned here is the operand of the replacement cost step. The cells entries
        // name result columns through nameof, so renaming a property updates the link as well.
        var mtm = b.Input(p + "mtm", "Market value", row.MarketValue, source: "Shared valuation of the derivative", cells: new[] { nameof(CanadaDerivativeChargeResult.MarketValue) });
        // Replacement cost is the market value floored at zero: a market value of −200 gives 0,
        // and 300 gives 300.
        var rc = b.Calc(p + "rc", "Replacement cost", row.ReplacementCost, "MAX(0,{0})", new[] { mtm }, source: "Positive market value", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.ReplacementCost) });
        var notional = b.Input(p + "notional", "Notional", row.Notional, source: "Notional of the trade in the reporting currency", cells: new[] { nameof(CanadaDerivativeChargeResult.Notional) });
        var addOn = b.Input(p + "addon", "Add-on factor", row.AddOnFactor, ExplanationFormat.Percent, source: $"Add-on table, {row.AddOnCategory} contracts, residual term {row.MaturityYears.ToString("0.##", Inv)} years", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.AddOnFactor) });
        // Credit derivatives take the potential future exposure as a stored input. All other
        // categories show it as notional × add-on.
        var pfe = row.AddOnCategory == "Credit"
            ? b.Input(p + "pfe", "Potential future exposure", row.PotentialFutureExposure, source: "Credit derivatives: no add-on on the protection bought (the reference asset is charged instead)", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.PotentialFutureExposure) })
            : b.Calc(p + "pfe", "Potential future exposure", row.PotentialFutureExposure, "{0}*{1}", new[] { notional, addOn }, source: "Notional × add-on", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.PotentialFutureExposure) });
        // For example, a replacement cost of 300 plus 1,000,000 × 0.5% = 5,000 gives a credit
        // equivalent amount of 5,300.
        var cea = b.Calc(p + "cea", "Credit equivalent amount", row.CreditEquivalentAmount, "{0}+{1}", new[] { rc, pfe }, source: "Replacement cost + potential future exposure", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.CreditEquivalentAmount) });
        // A factor within 1e-12 of 1 is described as no netting. Any other factor is described by
        // the netting-set formula.
        var netting = b.Input(p + "netting", "Netting factor", row.NettingFactor, ExplanationFormat.Factor, source: Math.Abs(row.NettingFactor - 1) < 1e-12 ? "No netting with other contracts of this counterparty (1.0)" : $"Netting set {row.NettingSet}: (net replacement cost + 40% × gross add-ons + 60% × net-to-gross ratio × gross add-ons) ÷ gross credit equivalent amount", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.NettingFactor) });
        var collateral = b.Input(p + "collateral", "Eligible collateral", row.Collateral, source: "Collateral column of the derivative details, or the ICS collateral after haircut", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.Collateral) });
        // The result is floored at zero: 5,300 × 0.8 = 4,240 less 5,000 of collateral gives 0, not
        // −760.
        var net = b.Calc(p + "net", "Net exposure", row.NetExposure, "MAX(0,{0}*{1}-{2})", new[] { cea, netting, collateral }, source: "Credit equivalent × netting factor − collateral", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.NetExposure) });
        // The central-counterparty wording is chosen only when the factor is zero and the row's
        // note mentions a central counterparty. Otherwise the rating and term are described.
        var factor = b.Input(p + "factor", "Credit factor", row.CreditFactor, ExplanationFormat.Percent, source: row.CreditFactor is 0 && row.Note.Contains("central counterparty", StringComparison.OrdinalIgnoreCase) ? "Exchange-traded or centrally cleared: qualifying central counterparty, 0%" : $"Credit factor of a {row.CounterpartyRating} counterparty at a {row.MaturityYears.ToString("0.##", Inv)}-year term", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.CreditFactor) });
        // For example, a net exposure of 4,240 at a 2% factor gives a credit charge of 84.8.
        // GroupResult marks this step as the group's result.
        var credit = b.Calc(p + "credit", "Credit charge", row.CreditCharge, "{0}*{1}", new[] { net, factor }, source: "Net exposure × credit factor", reference: counterparty, cells: new[] { nameof(CanadaDerivativeChargeResult.CreditCharge) });
        b.GroupResult(credit);

        // Holds the key of whichever step carries the equity charge, so the total below can refer
        // to it in every branch.
        string equityCharge;
        // A row counts as an equity derivative when either its delta exposure or its equity charge
        // is larger than 1e-9 in magnitude.
        if (Math.Abs(row.EquityExposure) > 1e-9 || Math.Abs(row.EquityCharge) > 1e-9)
        {
            b.Group("Equity risk of the delta position", "Equity derivatives are charged on their delta-equivalent position; a hedge of held equities offsets their charge.");
            var deltaExposure = b.Input(p + "eq.exposure", "Delta-equivalent equity position", row.EquityExposure, source: "Underlying delta exposure from the shared valuation", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.EquityExposure) });
            var deltaFactor = b.Input(p + "eq.factor", "Equity factor", row.EquityFactor, ExplanationFormat.Percent, source: "Equity shock of listed equities", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.EquityFactor) });
            // The charge on the delta position: a hedge of held equities offsets twice
            // the relief (the matching proxy, and the relief of the holdings the hedge
            // is applied against).
            var deltaCharge = b.Calc(p + "eq.own", "Charge on the delta position", row.EquityFactor * Math.Abs(row.EquityExposure), "{0}*ABS({1})", new[] { deltaFactor, deltaExposure }, source: "Equity factor × |delta position|", reference: equity);
            // Any relief above 1e-9 switches the equity charge to the two-operand form below.
            if (row.HedgedHoldingsRelief > 1e-9)
            {
                var relief = b.Input(p + "eq.relief", "Offset against the hedged holdings", row.HedgedHoldingsRelief, source: "Smaller of the charge on the delta position and the charge still unhedged on the held equities named in the HedgedAssets column", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.HedgedHoldingsRelief) });
                // For example, a 25% factor on a delta position of −400 gives a delta charge of
                // 100. A relief of 30 then gives 100 − 2 × 30 = 40.
                equityCharge = Derive(b, p + "eq.charge", "Equity charge", row.EquityCharge, "{0}-2*{1}", new[] { deltaCharge, relief }, "Charge on the delta position − 2 × offset (the matched hedge and the relief of the hedged holdings)", "Equity charge of the delta position", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.EquityCharge) });
            }
            else
            {
                // The relief step is recorded as zero under the same key, so the explanation has
                // the same steps whether or not there is a hedge. The source text depends on
                // whether the position is short or long.
                b.Input(p + "eq.relief", "Offset against the hedged holdings", 0, source: row.EquityExposure < 0 ? "Not designated as a hedge of held equities (HedgedAssets column): a short position is charged like a long one" : "Long position: no offset", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.HedgedHoldingsRelief) });
                equityCharge = Derive(b, p + "eq.charge", "Equity charge", row.EquityCharge, "{0}", new[] { deltaCharge }, "Equity factor × |delta position|", "Equity charge of the delta position", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.EquityCharge) });
            }
        }
        else
        {
            // Rows that are not equity derivatives still record all four equity steps as inputs
            // under the usual keys, so the total can refer to the charge. Only the charge carries
            // the equity reference.
            equityCharge = b.Input(p + "eq.charge", "Equity charge", row.EquityCharge, source: "Not an equity derivative", reference: equity, cells: new[] { nameof(CanadaDerivativeChargeResult.EquityCharge) });
            b.Input(p + "eq.exposure", "Delta-equivalent equity position", row.EquityExposure, source: "Not an equity derivative", cells: new[] { nameof(CanadaDerivativeChargeResult.EquityExposure) });
            b.Input(p + "eq.factor", "Equity factor", row.EquityFactor, ExplanationFormat.Percent, source: "Not an equity derivative", cells: new[] { nameof(CanadaDerivativeChargeResult.EquityFactor) });
            b.Input(p + "eq.relief", "Offset against the hedged holdings", row.HedgedHoldingsRelief, source: "Not an equity derivative", cells: new[] { nameof(CanadaDerivativeChargeResult.HedgedHoldingsRelief) });
        }

        b.Group("Total", "");
        // The total adds only the credit charge and the equity charge. The interest-rate changes
        // recorded afterwards are shown but never added in.
        var total = b.Calc(p + "total", "Total charge", row.TotalCharge, "{0}+{1}", new[] { credit, equityCharge }, source: "Credit charge + equity charge", cells: new[] { nameof(CanadaDerivativeChargeResult.TotalCharge) });
        b.GroupResult(total);

        // The wording passed in describes a change in the contract's value. Whether the rate steps
        // are LICAT scenarios or the MCT shock is decided by licatScenarios.
        InterestChanges(b, p, row.InterestDownChange, row.InterestFlattenerChange, row.InterestUpChange, row.InterestSteepenerChange, licatScenarios, "Change in the contract's value");
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            // The row's free-text note, when it is not blank, is raised as an issue on the
            // explanation.
            b.Issue(row.Note);
        }

        // The headline is the key of the total charge step.
        b.Headline(total);
    }

    /// <summary>
    /// Explains a securities financing charge in the same way as the credit part of
    /// DerivativeSteps. It has no add-on or netting factor and no equity part, and its headline is
    /// the credit charge itself.
    /// </summary>
    public static void FinancingSteps(
        ExplanationBuilder b, string p, CanadaSftChargeResult row, RegulationReference reference, bool licatScenarios)
    {
        b.Group("Counterparty credit risk", "Exposure to the counterparty after eligible collateral × the counterparty's credit factor.");
        b.Text(p + "cpty", "Counterparty", row.Counterparty, "Securities financing details on Assets, Counterparty");
        b.Text(p + "rating", "Counterparty rating", row.CounterpartyRating, row.RatingSource);
        var gross = b.Input(p + "gross", "Gross counterparty exposure", row.GrossExposure, source: "Shared valuation: cash or securities due from the counterparty", reference: reference, cells: new[] { nameof(CanadaSftChargeResult.GrossExposure) });
        var collateral = b.Input(p + "collateral", "Eligible collateral", row.Collateral, source: "Collateral column of the securities financing details, or the collateral held after haircut plus what the insurer owes the counterparty under the transaction (the cash to repay under a repo)", reference: reference, cells: new[] { nameof(CanadaSftChargeResult.Collateral) });
        // The result is floored at zero: a gross exposure of 1,000 against 1,200 of collateral
        // gives 0.
        var net = b.Calc(p + "net", "Net exposure", row.NetExposure, "MAX(0,{0}-{1})", new[] { gross, collateral }, source: "Gross exposure − collateral", reference: reference, cells: new[] { nameof(CanadaSftChargeResult.NetExposure) });
        var factor = b.Input(p + "factor", "Credit factor", row.CreditFactor, ExplanationFormat.Percent, source: $"Credit factor of a {row.CounterpartyRating} counterparty at a {row.MaturityYears.ToString("0.##", Inv)}-year term", reference: reference, cells: new[] { nameof(CanadaSftChargeResult.CreditFactor) });
        // The key suffix here is "charge", where DerivativeSteps uses "credit" for the same step.
        var credit = b.Calc(p + "charge", "Credit charge", row.CreditCharge, "{0}*{1}", new[] { net, factor }, source: "Net exposure × credit factor", reference: reference, cells: new[] { nameof(CanadaSftChargeResult.CreditCharge) });
        b.GroupResult(credit);
        // Interest changes follow the credit group and are not part of the headline charge.
        InterestChanges(b, p, row.InterestDownChange, row.InterestFlattenerChange, row.InterestUpChange, row.InterestSteepenerChange, licatScenarios, "Change in the trade's value");
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            b.Issue(row.Note);
        }

        b.Headline(credit);
    }

    /// <summary>The interest rate changes shared by the derivative and the securities financing sections.</summary>
    public static void InterestChanges(
        ExplanationBuilder b, string p, double? down, double? flattener, double? up, double? steepener,
        bool licat, string what)
    {
        // Only down and up decide this branch. When both are null, every scenario is shown as not
        // applicable, whatever flattener and steepener hold.
        if (down is null && up is null)
        {
            b.Group(licat ? "Interest rate scenarios (LICAT 5.1)" : "Interest rate shock (MCT 5.1)", "Not revalued in the interest rate scenarios: not interest-rate sensitive, or no contractual cash flows.");
            // The regulation reference follows the regime: the LICAT scenarios or the MCT
            // interest-rate shock.
            var noted = licat ? Regulation.Licat.InterestScenarios : Regulation.Mct.InterestRate;
            b.NotApplicable(p + "ir.down", licat ? "Scenario 1 (Down)" : "Rates down", "Not revalued in the interest rate scenarios: not interest-rate sensitive, or no contractual cash flows.", ExplanationFormat.Amount, noted, new[] { nameof(CanadaDerivativeChargeResult.InterestDownChange) });
            b.NotApplicable(p + "ir.up", licat ? "Scenario 3 (Up)" : "Rates up", "Not revalued in the interest rate scenarios: not interest-rate sensitive, or no contractual cash flows.", ExplanationFormat.Amount, noted, new[] { nameof(CanadaDerivativeChargeResult.InterestUpChange) });
            // LICAT has four scenarios, while MCT has only the up and down steps, so the two
            // curve-shape scenarios are added only here.
            if (licat)
            {
                b.NotApplicable(p + "ir.flat", "Scenario 2 (Flattener)", "Not revalued in the interest rate scenarios: not interest-rate sensitive, or no contractual cash flows.", ExplanationFormat.Amount, noted, new[] { nameof(CanadaDerivativeChargeResult.InterestFlattenerChange) });
                b.NotApplicable(p + "ir.steep", "Scenario 4 (Steepener)", "Not revalued in the interest rate scenarios: not interest-rate sensitive, or no contractual cash flows.", ExplanationFormat.Amount, noted, new[] { nameof(CanadaDerivativeChargeResult.InterestSteepenerChange) });
            }

            // Returning here keeps the revalued branches below from also recording steps under the
            // same keys.
            return;
        }

        if (licat)
        {
            // All four LICAT scenario changes are recorded as plain inputs. Nothing is combined
            // into a charge here.
            b.Group("Interest rate scenarios (LICAT 5.1)", $"{what} in each prescribed scenario; the requirement is set on the whole region, not by item.");
            b.Input(p + "ir.down", "Scenario 1 (Down)", down, source: "Revalued on the Down scenario curve", reference: Regulation.Licat.InterestScenarios, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestDownChange) });
            b.Input(p + "ir.flat", "Scenario 2 (Flattener)", flattener, source: "Revalued on the Flattener scenario curve", reference: Regulation.Licat.InterestScenarios, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestFlattenerChange) });
            b.Input(p + "ir.up", "Scenario 3 (Up)", up, source: "Revalued on the Up scenario curve", reference: Regulation.Licat.InterestScenarios, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestUpChange) });
            b.Input(p + "ir.steep", "Scenario 4 (Steepener)", steepener, source: "Revalued on the Steepener scenario curve", reference: Regulation.Licat.InterestScenarios, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestSteepenerChange) });
            return;
        }

        // The MCT shock records only the up and down changes. The flattener and steepener values
        // are ignored for this regime.
        b.Group("Interest rate shock (MCT 5.1)", $"{what} when all rates rise or fall by the shock; the margin is set on the whole balance sheet.");
        b.Input(p + "ir.up", "Rates up", up, source: "Revalued with every rate raised by the shock", reference: Regulation.Mct.InterestRate, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestUpChange) });
        b.Input(p + "ir.down", "Rates down", down, source: "Revalued with every rate lowered by the shock", reference: Regulation.Mct.InterestRate, cells: new[] { nameof(CanadaDerivativeChargeResult.InterestDownChange) });
    }

    /// <summary>Table of the look-through holdings, shared by the two fund components that use them.</summary>
    public static void LookThroughTable(
        ExplanationBuilder b, IReadOnlyList<LicatLookThroughLine> lines, string currency)
    {
        // An empty list adds no table at all, rather than a table with no rows.
        if (lines.Count == 0)
        {
            return;
        }

        // Each row's cells follow the column order. The holding column shows the id alone when the
        // name is blank, and "id name" otherwise.
        b.Table(new ExplanationTable
        {
            Title = "Look-through holdings",
            Columns = new[]
            {
                new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                new ExplanationTableColumn("Category", ExplanationFormat.Text),
                new ExplanationTableColumn("Rating", ExplanationFormat.Text),
                new ExplanationTableColumn("Value", ExplanationFormat.Amount, currency),
                new ExplanationTableColumn("Credit factor", ExplanationFormat.Percent),
                new ExplanationTableColumn("Credit charge", ExplanationFormat.Amount, currency),
                new ExplanationTableColumn("Market factor", ExplanationFormat.Percent),
                new ExplanationTableColumn("Market charge", ExplanationFormat.Amount, currency),
            },
            Rows = lines.Select(x => (IReadOnlyList<object?>)new object?[]
            {
                string.IsNullOrWhiteSpace(x.ReferenceName) ? x.ReferenceId : $"{x.ReferenceId} {x.ReferenceName}",
                x.Category,
                x.Rating,
                x.Value,
                x.CreditFactor,
                x.CreditCharge,
                x.MarketFactor,
                x.MarketCharge,
            }).ToList(),
            Note = "Each holding is charged at its own factor; the fund's charges are the sums of these lines.",
        });
    }

    /// <summary>
    /// The same FX detail lines MCT and LICAT show for one currency: the assets,
    /// liabilities and derivatives in it from the shared valuation, the net open position,
    /// and its long and short parts.
    /// </summary>
    public static ExplanationSection CurrencySection(
        string regime, string title, CanadaCurrencyPositionResult row, string currency,
        RegulationReference reference, double factor)
    {
        // Unlike the step helpers, this method owns its builder and returns the finished section.
        var b = new ExplanationBuilder(regime, title, currency);
        b.Summary($"Net open position in {row.Currency} against the reporting currency.");
        b.Group($"{row.Currency} position", "");
        // Assets, liabilities and derivatives are shown for context only. No later step takes them
        // as operands.
        b.Input("fx.assets", "Assets", row.Assets, source: "Assets and financing assets in the currency (shared valuation)", cells: new[] { nameof(CanadaCurrencyPositionResult.Assets) });
        b.Input("fx.liabilities", "Liabilities", row.Liabilities, source: "Liabilities and financing liabilities in the currency", cells: new[] { nameof(CanadaCurrencyPositionResult.Liabilities) });
        b.Input("fx.derivatives", "Derivative hedges", row.Derivatives, source: "Currency exposure of the derivatives", cells: new[] { nameof(CanadaCurrencyPositionResult.Derivatives) });
        // The net open position is taken as an input. It is not recomputed from the three lines
        // above it.
        var net = b.Input("fx.net", "Net open position", row.NetOpenPosition, source: "Residual currency exposure after hedges (currency hedge profile)", reference: reference, cells: new[] { nameof(CanadaCurrencyPositionResult.NetOpenPosition) });
        // The long and short parts split the net position by sign: a net position of −250 gives
        // long 0 and short 250.
        b.Calc("fx.long", "Long position", row.LongPosition, "MAX(0,{0})", new[] { net }, source: "Positive net position", reference: reference, cells: new[] { nameof(CanadaCurrencyPositionResult.LongPosition) });
        b.Calc("fx.short", "Short position", row.ShortPosition, "MAX(0,-{0})", new[] { net }, source: "Negative net position", reference: reference, cells: new[] { nameof(CanadaCurrencyPositionResult.ShortPosition) });
        // The factor is printed as a percent with at most one decimal, so 0.1 shows as "10%" and
        // 0.125 as "12.5%". No charge is computed in this section.
        b.Issue($"The currency charge is {factor.ToString("0.#%", Inv)} of the larger of the total long and total short positions, not per currency.");
        // The headline is the net open position, not a charge.
        b.Headline(net);
        return b.Build();
    }

    /// <summary>
    /// One placed operational risk line, mirroring the table row's own columns.
    /// MCT and LICAT use the same structure and differ only in the factor and the charge.
    /// </summary>
    public static ExplanationSection OperationalLineSection(
        string regime, string title, CanadaOperationalRiskLineResult row, string currency,
        RegulationReference? reference)
    {
        // Builds a self-contained section for one operational risk line: a volume input, a factor
        // input and their product.
        var b = new ExplanationBuilder(regime, title, currency);
        b.Summary($"Operational risk line: {row.Line}.");
        // The group title is cut to 80 characters with Clip. The summary above keeps the full line
        // name.
        b.Group(Clip(row.Line, 80), "");
        var volume = b.Input("or.volume", "Volume", row.Volume, source: row.Source, reference: reference, cells: new[] { nameof(CanadaOperationalRiskLineResult.Volume) });
        var factor = b.Input("or.factor", "Factor", row.Factor, ExplanationFormat.Percent, "Operational risk factor of the line", reference, cells: new[] { nameof(CanadaOperationalRiskLineResult.Factor) });
        // For example, a volume of 2,000,000 at a 1.5% factor gives a charge of 30,000.
        var charge = b.Calc("or.charge", "Charge", row.Charge, "{0}*{1}", new[] { volume, factor }, reference: reference, source: "Volume × factor", cells: new[] { nameof(CanadaOperationalRiskLineResult.Charge) });
        b.Headline(charge);
        return b.Build();
    }

    /// <summary>
    /// One capital composition line. The only input is the line's amount, which is also
    /// its headline.
    /// </summary>
    public static ExplanationSection CapitalLineSection(
        string regime, string title, CanadaCapitalLineResult row, string currency,
        RegulationReference? reference)
    {
        // Builds a self-contained section whose only step is the capital line's stored amount.
        var b = new ExplanationBuilder(regime, title, currency);
        b.Summary($"Capital line: {row.Line}.");
        b.Group(Clip(row.Line, 80), "");
        // The step label is clipped to 60 characters, shorter than the 80 used for the group
        // title.
        var line = b.Input("cap.line", Clip(row.Line, 60), row.Amount, source: row.Source, reference: reference, cells: new[] { nameof(CanadaCapitalLineResult.Amount) });
        // The amount itself is the headline, because nothing is calculated in this section.
        b.Headline(line);
        return b.Build();
    }

    /// <summary>Rows projected out of a class-specific result list for the generic table shape.</summary>
    public static IReadOnlyList<IReadOnlyList<object?>> Rows<T>(
        IEnumerable<T> rows, Func<T, object?[]> select)
        => rows.Select(x => (IReadOnlyList<object?>)select(x)).ToList();
}
