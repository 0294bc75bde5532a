/*
 * Builds the ICS explanation section for one derivative charge row. DerivativeSection looks up the
 * contract's input and valuation records by id. It then fills one ExplanationBuilder in a fixed
 * order (contract, interest rate, NDSR, equity, currency, credit, concentration, item total) and
 * closes with issues, headline and summary. Each risk helper reads its figure through
 * IcsDisplayMask; when that figure is null, it writes blank rows with a reason instead of inputs
 * and derivations. Derive formulas cite rows by string id, such as ics.eq.level, so the cited rows
 * are added first in the same builder.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    static ExplanationSection DerivativeSection(IcsDerivativeChargeResult row, ExplanationContext context)
    {
        // One builder collects every group for this contract; the helpers below append to it in
        // call order, and that order is the order of the section.
        var b = NewBuilder(context);
        var package = context.Results.InsuranceCapitalStandard;
        // Takes the first run record whose Id matches according to Same, or null when none does;
        // the contract-type row and the credit helper depend on this lookup.
        var item = context.Run.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        // The valuation result supplies the currency exposures used by the currency helper; a null
        // here leaves that helper with no exposures.
        var valued = context.Results.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        b.Group("Contract", "The derivative's base value is its market value in the reporting currency.");
        b.Input("ics.base", "Base value", IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.BaseValue)), ExplanationFormat.Amount,
            "Valuation of the contract in " + b.Currency + " (Derivatives tab terms)", Regulation.Ics.Mav, cells: new[] { nameof(IcsDerivativeChargeResult.BaseValue) });
        // The contract-type row is skipped when the derivative is missing from the run; the note
        // names the counterparty only when it is not blank, trimmed.
        if (item is not null)
            b.Text("ics.der.type", "Contract type", item.DerivativeType,
                string.IsNullOrWhiteSpace(item.Counterparty) ? "Derivatives tab" : "Derivatives tab; counterparty " + item.Counterparty.Trim());
        AddDerivativeInterest(b, row, context);
        AddNdsrGroup(b, row.NdsrAudit, NdsrItem.Derivative, row, context);
        AddDerivativeEquity(b, row);
        AddDerivativeCurrency(b, row, valued, context);
        AddDerivativeCredit(b, row, item, context);
        AddDerivativeConcentration(b, row, package, context);
        b.Group("Item total", "Sum of this contract's ICS charges before portfolio diversification.");
        // A null total means the mask hides the figure, and the item total is then blanked instead
        // of derived.
        double? total = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayTotal));
        // The coverage note is added to the reason only when coverage is incomplete; for a
        // Complete row only the fixed sentence is shown.
        if (total is null)
            Blank(b, "ics.total", "Item total before diversification", Reason("Shown only when every risk for this contract is calculated.", row.CoverageStatus == IcsCalculationStatus.Complete ? null : FirstSentences(row.CoverageNote)), TotalCells, ExplanationFormat.Amount, Regulation.Ics.Pcr);
        else
            Derive(b, "ics.total", "Item total before diversification", total, "{0}+{1}+{2}+{3}+{4}", new[] { "ics.ir.charge", "ics.ndsr.charge", "ics.fx.charge", "ics.cr.charge", "ics.conc.charge" },
                ExplanationFormat.Amount, "Interest + NDSR + currency + credit + concentration", "Item total from the ICS calculation", Regulation.Ics.Pcr, TotalCells,
                "Not an allocation of the requirement: the portfolio combines each risk with the ICS correlations.", null);
        b.GroupResult("ics.total");
        AddIssues(b, package, row.DerivativeId);
        b.Headline("ics.total");
        // DerivativeId is the fallback label when the name is null or whitespace.
        string name = string.IsNullOrWhiteSpace(row.DerivativeName) ? row.DerivativeId : row.DerivativeName;
        b.Summary(total is { } t
            ? $"ICS charges for {name}, calculated contract by contract before portfolio diversification: {Money(t)} {b.Currency} in total."
            : $"ICS charges for {name}, calculated contract by contract before portfolio diversification. The total is blank until every risk is calculated.");
        // Passing null keeps the builder's default status; any coverage other than Complete marks
        // the whole section Partial.
        return b.Build(row.CoverageStatus == IcsCalculationStatus.Complete ? null : ExplanationStatus.Partial);
    }

    /// <summary>
    /// Delegates to Brief, so both names give the same shortened text of a coverage note.
    /// </summary>
    static string FirstSentences(string text) => Brief(text);

    /// <summary>
    /// Adds the interest-rate group: repricing method, any base value that differs, model and
    /// residual inputs, per-currency losses, scenario losses, and snapshot payments when present.
    /// </summary>
    static void AddDerivativeInterest(ExplanationBuilder b, IcsDerivativeChargeResult row, ExplanationContext context)
    {
        var interest = row.InterestAudit;
        b.Group("Interest rate risk", "The contract is repriced with each currency's ICS interest rate curves stressed in turn; the charge is the largest loss.");
        b.Text("ics.ir.method", "Repricing method", Plain(interest.PricingMethod), "", Regulation.Ics.InterestRevaluation);
        double? charge = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayInterestCharge));
        // When the charge is masked, only the blank interest rows are written and the method
        // returns. No tables or scenario rows follow.
        if (charge is null)
        {
            // Available chooses between "incomplete" wording and "could not be repriced"; the
            // audit note is passed as extra detail either way.
            BlankInterest(b, Reason(interest.Available
                ? "Not shown: the interest rate repricing of this contract is incomplete (curve source, approximation or older curves)."
                : "Not available: the contract could not be repriced under the ICS interest rate scenarios.",
                interest.Note), false);
            return;
        }
        // Scenario losses are shown against this row id; it switches to a separate input only when
        // the repricing used a different base value.
        string baseValueRow = "ics.base";
        // The 1e-9 tolerance ignores floating-point noise. For example, a base of 100.0 against
        // 100.0000000001 still uses ics.base.
        if (Math.Abs(interest.BaseValue - row.BaseValue) > 1e-9)
            baseValueRow = b.Input("ics.ir.base", "Base value used for repricing", interest.BaseValue, ExplanationFormat.Amount, "Contract valuation in the reporting currency");
        // The model value and fixed adjustment appear only when the audit carries them. The
        // adjustment label reads base minus model, held constant across scenarios.
        if (interest.ModelBaseValue is { } modelValue)
            b.Input("ics.ir.model", "Model value before the fixed adjustment", modelValue, ExplanationFormat.Amount, "Contract repriced from its terms on the base curves");
        if (interest.CalibrationResidual is { } residual)
            b.Input("ics.ir.residual", "Fixed adjustment to the market value", residual, ExplanationFormat.Amount, "Base value − model value; held unchanged in every scenario");
        if (interest.CurrencyScenarios.Count > 0)
        {
            // The table shows at most the first 200 currencies. Unlike the payments table, its
            // note does not say when rows are cut.
            b.Table(new ExplanationTable
            {
                Title = "Losses by currency (each currency stressed on its own)",
                Columns = new[]
                {
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Base value", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Mean reversion value", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Level-up value", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Level-down value", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Signed mean-reversion loss", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Signed level-up loss", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Signed level-down loss", ExplanationFormat.Amount, b.Currency),
                },
                Rows = interest.CurrencyScenarios
                    .Take(200)
                    .Select(x => (IReadOnlyList<object?>)new object?[] { x.Currency, x.BaseValue, x.MeanReversionValue, x.InterestUpValue, x.InterestDownValue, x.SignedMeanLoss, x.SignedUpLoss, x.SignedDownLoss })
                    .ToList(),
                Note = "Each currency's signed losses enter that currency's portfolio interest rate vector; the scenario values below subtract the sum of the currency movements from the base value.",
            });
        }
        // Passes the audit's scenario values together with the masked mean, up and down losses and
        // the charge, tied to the chosen base row.
        AddScenarioLosses(b, baseValueRow, false,
            (interest.MeanReversionValue, interest.InterestUpValue, interest.InterestDownValue),
            (IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayInterestMeanLoss)),
                IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayInterestUpLoss)),
                IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.DisplayInterestDownLoss)), charge),
            "Base value less the sum of the currency-by-currency value changes (table)",
            Regulation.Ics.InterestRevaluation, 1d);
        var snapshot = context.Snapshot;
        // Payments are shown only when a snapshot exists, its derivative valuation is reconciled,
        // and it holds at least one payment.
        if (snapshot is not null && snapshot.IcsDerivativeValuation.Reconciled && snapshot.IcsDerivativeValuation.Payments.Count > 0)
        {
            var payments = snapshot.IcsDerivativeValuation.Payments;
            b.Table(new ExplanationTable
            {
                Title = "Contract payments by scenario",
                Columns = new[]
                {
                    new ExplanationTableColumn("Scenario", ExplanationFormat.Text),
                    new ExplanationTableColumn("Leg", ExplanationFormat.Text),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Time", ExplanationFormat.Years),
                    new ExplanationTableColumn("Payment", ExplanationFormat.Number),
                    new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Present value", ExplanationFormat.Number),
                    new ExplanationTableColumn("FX rate", ExplanationFormat.Factor),
                },
                Rows = payments.Take(200)
                    .Select(x => (IReadOnlyList<object?>)new object?[] { ScenarioWords(x.Scenario), Plain(x.Component), x.Currency, x.TimeYears, x.Amount, x.DiscountRate, x.DiscountFactor, x.LocalPv, x.ReportingFx })
                    .ToList(),
                Note = Plain(snapshot.IcsDerivativeValuation.Note) +
                       (payments.Count > 200 ? $" The first 200 of {payments.Count} payments are shown." : string.Empty),
            });
        }
    }

    /// <summary>
    /// Adds the equity group. Its level and volatility rows come straight from the masked result,
    /// and the charge is derived from them.
    /// </summary>
    static void AddDerivativeEquity(ExplanationBuilder b, IcsDerivativeChargeResult row)
    {
        b.Group("Equity risk", "Equity level and volatility losses of the contract.");
        double? total = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.EquityCharge));
        double? level = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.EquityLevelCharge));
        double? volatility = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.EquityVolatilityCharge));
        // Only the masked total decides the path; when it is null, all three rows are blanked with
        // one shared note.
        if (total is null)
        {
            const string note = "Not shown: the contract's ICS calculation is incomplete.";
            Blank(b, "ics.eq.level", "Equity level loss", note, EquityLevelCells, ExplanationFormat.Amount, Regulation.Ics.EquityLevel);
            Blank(b, "ics.eq.vol", "Equity volatility loss", note, EquityVolatilityCells, ExplanationFormat.Amount, Regulation.Ics.EquityVolatility);
            Blank(b, "ics.eq.charge", "Equity charge", note, EquityChargeCells, ExplanationFormat.Amount, Regulation.Ics.EquityAggregation);
            b.GroupResult("ics.eq.charge");
            return;
        }
        // The level and volatility inputs may themselves be null from the mask even when the total
        // is shown.
        b.Input("ics.eq.level", "Equity level loss", level, ExplanationFormat.Amount,
            "No item-level equity repricing for derivatives; equity-sensitive contracts need a supplied market equity total", Regulation.Ics.EquityLevel, cells: EquityLevelCells);
        b.Input("ics.eq.vol", "Equity volatility loss", volatility, ExplanationFormat.Amount,
            "No item-level equity repricing for derivatives; equity-sensitive contracts need a supplied market equity total", Regulation.Ics.EquityVolatility, cells: EquityVolatilityCells);
        Derive(b, "ics.eq.charge", "Equity charge", total, "{0}+{1}", new[] { "ics.eq.level", "ics.eq.vol" },
            ExplanationFormat.Amount, "Level loss + volatility loss", "Equity charge from the ICS calculation", Regulation.Ics.EquityAggregation, EquityChargeCells,
            "", null);
        b.GroupResult("ics.eq.charge");
    }

    /// <summary>
    /// Adds the currency group, listing foreign positions and stresses when there are one to ten of
    /// them.
    /// </summary>
    static void AddDerivativeCurrency(ExplanationBuilder b, IcsDerivativeChargeResult row, DerivativeResult? valued, ExplanationContext context)
    {
        b.Group("Currency risk", "Loss when each foreign-currency position of the contract falls by the ICS currency stress.");
        double? charge = IcsDisplayMask.Value(row, nameof(IcsDerivativeChargeResult.CurrencyCharge));
        if (charge is null)
        {
            Blank(b, "ics.fx.charge", "Currency charge", Reason("Not shown: the contract's ICS calculation is incomplete.", FirstSentences(row.CoverageNote)), CurrencyCells, ExplanationFormat.Amount, Regulation.Ics.Currency);
            b.GroupResult("ics.fx.charge");
            return;
        }
        // A null valuation gives an empty list. Positions in the reporting currency are dropped
        // using the same Same comparison as the id lookups.
        var exposures = (valued?.CurrencyExposures ?? new List<DerivativeCurrencyExposure>())
            .Where(x => !Same(x.Currency, context.Run.ReportingCurrency)).ToList();
        // With no foreign positions, or more than ten, the charge is a plain input with a one-line
        // note instead of a per-currency formula.
        if (exposures.Count == 0 || exposures.Count > 10)
        {
            b.Input("ics.fx.charge", "Currency charge", charge, ExplanationFormat.Amount,
                exposures.Count == 0 ? "No foreign-currency position against " + b.Currency
                    : "Sum over the contract's foreign-currency positions: absolute position × currency stress", Regulation.Ics.Currency,
                cells: CurrencyCells);
            b.GroupResult("ics.fx.charge");
            return;
        }
        var inputs = new List<string>();
        for (int i = 0; i < exposures.Count; i++)
        {
            var exposure = exposures[i];
            // The code is trimmed and upper-cased only for labels; CurrencyStress receives the
            // currency exactly as stored.
            string code = exposure.Currency.Trim().ToUpperInvariant();
            // Inputs alternate position then stress, so currency i holds indexes 2i and 2i+1 in
            // the list the formula refers to.
            inputs.Add(b.Input($"ics.fx.pos.{i}", code + " position", exposure.BaseCurrencyExposure, ExplanationFormat.Amount,
                $"Contract's {code} currency position in {b.Currency} (valuation of the legs)", Regulation.Ics.Currency));
            var (stress, noteWords) = CurrencyStress(context.Run, exposure.Currency);
            inputs.Add(b.Input($"ics.fx.stress.{i}", "Currency stress for " + code, stress, ExplanationFormat.Percent, noteWords, Regulation.Ics.Currency));
        }
        // The doubled braces print literal braces around each index. Two currencies give
        // "ABS({0})*{1}+ABS({2})*{3}".
        string formula = string.Join("+", Enumerable.Range(0, exposures.Count).Select(i => $"ABS({{{2 * i}}})*{{{2 * i + 1}}}"));
        Derive(b, "ics.fx.charge", "Currency charge", charge, formula, inputs,
            ExplanationFormat.Amount, "Sum of absolute position × currency stress", "Currency charge from the ICS calculation", Regulation.Ics.Currency, CurrencyCells,
            "Gross item loss; the portfolio nets positions per currency first.", null);
        b.GroupResult("ics.fx.charge");
    }
}
