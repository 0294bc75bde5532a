/*
 * Builds the NAIC explanation sections for derivatives, securities-financing transactions, other
 * liabilities and asset-risk rows. Each section method finds the item by id in the results or the
 * run and creates a builder. It adds a summary, inputs and calculations that refer to earlier
 * entries by the ids the builder returns. It then sets the item's own value as the headline before
 * calling Build. Derivatives take one of three paths: sourced input, Life/Fraternal line items, or
 * a single factor on the balance-sheet total. Risk rows that come from the shared asset mapping
 * are handed to the asset explanation; the others are cached in the context.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

using MimeNo.Engine.Naic;

namespace MimeNo.Engine.Explanations;

public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Which path runs depends on the input mode and the formula. Non-line-item input only points
    /// to the supplied exposure rows. Life/Fraternal line items rebuild this counterparty's LR012
    /// and LR017 charges. Every other formula applies one factor to the derivative balance-sheet
    /// total and shows this contract's pro-rata share. Every path builds with AggregatedOnly.
    /// </summary>
    static ExplanationSection DerivativeSection(string id, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var summary = package.Summary;
        var formula = summary.FormulaType;
        var year = Year(summary);
        var factors = Factors(ctx);
        var builder = NewBuilder(ctx);
        // derivative is null when the id is not in the results, and the inputs built from it then
        // receive null values.
        var derivative = ctx.Results.Derivatives.FirstOrDefault(x => Same(x.Id, id));
        // holder is true only for Life/Fraternal line items, the one case whose charges are built
        // counterparty by counterparty, so the summary text follows the same split.
        var holder = formula == NaicRbcFormulaType.LifeFraternal && summary.InputMode == NaicInputMode.LineItems;
        builder.Summary(holder
            ? "Derivatives are carried at fair value on the statutory balance sheet. The NAIC counterparty charges are calculated by counterparty: LR012 on the positive net fair value less the collateral held, LR017 on the potential exposure, at the counterparty's designation."
            : "Derivatives are carried at fair value on the statutory balance sheet. The NAIC counterparty charge is calculated on the total of positive fair values, not contract by contract.");
        builder.Group("NAIC treatment", "");
        var fairValue = builder.Input(
            "naic.deriv.value",
            "Fair value of this derivative",
            derivative?.BaseValue,
            ExplanationFormat.Amount,
            "Shared valuation, fair value in the reporting currency");
        // With sourced input no charge is computed here; the section points to the LR012 page and
        // returns after the headline.
        if (summary.InputMode != NaicInputMode.LineItems)
        {
            builder.Text("naic.deriv.treatment", "Where it is charged",
                "Other-asset exposure rows",
                "With the sourced NAIC input, derivatives are charged through the exposure rows you supply (LR012 on-balance sheet, LR017 off-balance sheet).",
                Regulation.Naic.Page(formula, year, "LR012", "miscellaneous assets, including derivatives"));
            builder.Headline(fairValue);
            return builder.Build(ExplanationStatus.AggregatedOnly);
        }
        string charge = null;
        double? counterpartyTotal = null;
        if (formula == NaicRbcFormulaType.LifeFraternal)
        {
            // The run's line item supplies the counterparty and the cleared flag. Without it, the
            // id itself stands in as the counterparty and the contract counts as not centrally
            // cleared.
            var line = ctx.Run.Derivatives.FirstOrDefault(x => Same(x.Id, id));
            var counterparty = line is null ? id : NaicLineItemSnapshots.DerivativeCounterparty(line);
            var centrallyCleared = line is not null && Canada.CanadaCommon.CentrallyCleared(line);
            // The exposure id identifies both rows of this counterparty; the -ON and -OFF suffixes
            // below select the LR012 and LR017 rows.
            var exposureId = NaicLineItemSnapshots.DerivativeExposureId(counterparty, centrallyCleared);
            builder.Text("naic.deriv.counterparty", "Counterparty",
                centrallyCleared ? counterparty + " (exchange traded or cleared)" : counterparty,
                "Derivative details, Counterparty: the contracts with one counterparty are charged together");
            var designations = new List<string>();
            double? nonexchangeTotal = null;
            // There are two fixed passes, on-balance then off-balance, so the ids, labels and
            // regulation pages for each row come from one tuple.
            foreach (var (suffix, rowId, rowName, componentName) in new[]
            {
                ("-ON", "LR012", "On-balance exposure", "fair value net of collateral"),
                ("-OFF", "LR017", "Potential exposure", "notional × add-on")
            })
            {
                var row = package.AssetRiskCharges.FirstOrDefault(x => Same(x.ExposureId, exposureId + suffix));
                // A missing row, or one without a base charge, is skipped. designations therefore
                // ends with zero, one or two calculation ids.
                if (row?.BaseCharge is not double rowCharge)
                {
                    continue;
                }

                var ons = suffix == "-ON";
                var exposure = builder.Input(
                    $"naic.deriv.{(ons ? "on" : "off")}.exposure",
                    $"{rowName}, this counterparty",
                    row.StatutoryExposure,
                    ExplanationFormat.Amount,
                    RiskExposureSource(row));
                var factor = FactorValue(builder, factors, $"naic.deriv.{(ons ? "on" : "off")}.factor",
                    $"{rowId} factor", row.BaseFactor, row.FactorKey, $"{rowId} derivative factor by counterparty designation",
                    ExplanationFormat.Percent);
                designations.Add(builder.Calc(
                    $"naic.deriv.{(ons ? "on" : "off")}.charge",
                    $"{rowId} charge, this counterparty",
                    rowCharge,
                    "{0}*{1}",
                    [exposure, factor],
                    ExplanationFormat.Amount,
                    $"{rowName} ({componentName}) × factor",
                    Regulation.Naic.Page(formula, year, rowId, "derivatives by counterparty designation")));
                // Only the rows that were found are added to the total. For example, an LR012
                // charge of 1,200 and an LR017 charge of 300 give 1,500.
                nonexchangeTotal = (nonexchangeTotal ?? 0) + rowCharge;
            }

            if (designations.Count > 0)
            {
                // LR012 and LR017 both enter C-1o, so the counterparty total is their sum.
                counterpartyTotal = nonexchangeTotal;
                // With one row, its calculation id becomes the charge directly. With two, a
                // summing calculation over both ids is added, matching the two-term formula.
                charge = designations.Count == 1 ? designations[0] : builder.Calc(
                    "naic.deriv.charge", "Derivative charge, this counterparty", nonexchangeTotal,
                    "{0}+{1}", designations,
                    ExplanationFormat.Amount, "LR012 charge + LR017 charge", null,
                    null, "The charges enter C-1o.");
            }
            else
            {
                // When no row carries a charge, an explicit "None" is shown so the section still
                // explains the counterparty.
                builder.Text("naic.deriv.none", "Counterparty charge", "None",
                    "No positive net fair value after collateral and no potential exposure with this counterparty.");
            }

            builder.Headline(fairValue);
            return builder.Build(ExplanationStatus.AggregatedOnly);
        }
        // For Health and the remaining formulas, the charge applies to the balance-sheet line
        // "A-Derivatives" as a whole rather than to each contract.
        var assets = package.StatutoryBalanceSheetLines.FirstOrDefault(x => Same(x.LineId, "A-Derivatives"));
        // A missing balance-sheet line is shown as 0. counterpartyTotal below stays null in that
        // case, so the charge calculation has no value.
        var total = builder.Input(
            "naic.deriv.total",
            "Derivative assets, all contracts",
            assets?.StatementAmount ?? 0,
            ExplanationFormat.Amount,
            "Positive fair values of all derivatives, in whole units (statutory balance-sheet line)");
        // Health uses the H1 derivative factor row; every other formula reaching this point uses
        // the R1 row.
        var derivativeRowId = formula == NaicRbcFormulaType.Health ? "H-H1-DERIVATIVE" : "P-R1-DERIVATIVE";
        var derivativeFactor = FactorInput(builder, factors, "naic.deriv.factor", "Derivative factor",
            derivativeRowId, ExplanationFormat.Percent);
        var factorValue = factors.Row(derivativeRowId)?.Factor;
        // The total charge exists only when both the statement amount and the factor exist. For
        // example, 50,000 × 0.5% = 250.
        counterpartyTotal = assets?.StatementAmount is { } statementTotal && factorValue is { } factorNumber
            ? statementTotal * factorNumber
            : null;
        charge = builder.Calc(
            "naic.deriv.charge", "Derivative charge, all contracts", counterpartyTotal,
            "{0}*{1}", [total, derivativeFactor], ExplanationFormat.Amount, "Derivative assets × factor",
            null, null, formula == NaicRbcFormulaType.Health
                ? "Included in the H1 fixed-income line."
                : "Included in the R1 component line.", ExplanationStatus.AggregatedOnly);
        // The share is shown only for a positive fair value and a positive total, which keeps the
        // division defined. For example, 10,000 / 50,000 × 250 = 50.
        if (charge is not null && derivative?.BaseValue is { } thisFairValue
            && thisFairValue > 0 && assets?.StatementAmount is { } totalFair && totalFair > 0)
        {
            builder.Calc("naic.deriv.share", "This derivative's pro-rata share",
                thisFairValue / totalFair * (counterpartyTotal ?? 0), "{0}/{1}*{2}",
                [fairValue, total, charge], ExplanationFormat.Amount,
                "Fair value ÷ derivative assets × charge", null, null,
                "The factor applies to the total, so only a pro-rata share is meaningful.", ExplanationStatus.AggregatedOnly);
        }
        else if (derivative?.BaseValue is { } value && value <= 0)
        {
            builder.Text("naic.deriv.liability", "Counterparty charge for this contract", "None",
                "A zero or negative fair value is a statutory liability and has no counterparty charge.");
        }

        builder.Headline(fairValue);
        return builder.Build(ExplanationStatus.AggregatedOnly);
    }

    /// <summary>
    /// The exposure row is keyed "NAIC-SFT-" plus the transaction id, and whether it exists decides
    /// which summary text is used. A row with a base charge gives a restricted-asset calculation;
    /// otherwise the charge is marked not applicable.
    /// </summary>
    static ExplanationSection FinancingSection(string id, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var builder = NewBuilder(ctx);
        var transaction = ctx.Results.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, id));
        var exposure = package.AssetRiskCharges.FirstOrDefault(x => Same(x.ExposureId, "NAIC-SFT-" + id));
        var summary = exposure is null
            ? "Securities-financing balances are carried at their shared valuation on the statutory balance sheet. From line items, only the securities transferred under a repurchase agreement or a securities loan carry a charge (LR017, Life formula); with sourced input, the LR017 rows you supply carry it."
            : "Securities-financing balances are carried at their shared valuation on the statutory balance sheet. The securities the insurer transferred under this transaction are restricted assets: LR017 charges their value at the off-balance-sheet factor, in addition to the charge on the security itself.";
        builder.Summary(summary);
        builder.Group("NAIC treatment", "");
        var value = builder.Input("naic.sft.value", "Value of this transaction", transaction?.BaseValue, ExplanationFormat.Amount,
            "Shared valuation, net value in the reporting currency");
        var assets = package.StatutoryBalanceSheetLines.FirstOrDefault(x => Same(x.LineId, "A-SecuritiesFinancing"));
        var liabilities = package.StatutoryBalanceSheetLines.FirstOrDefault(x => Same(x.LineId, "L-SecuritiesFinancing"));
        // The balance-sheet totals for assets and liabilities are added only when those lines
        // exist.
        if (assets is not null)
        {
            builder.Input("naic.sft.assets", "Securities-financing assets, all transactions",
                assets.StatementAmount, ExplanationFormat.Amount,
                "Statutory balance-sheet line for securities lending and repurchase assets");
        }
        if (liabilities is not null)
        {
            builder.Input("naic.sft.liabilities", "Securities-financing liabilities, all transactions",
                liabilities.StatementAmount, ExplanationFormat.Amount,
                "Statutory balance-sheet line for securities-financing liabilities");
        }
        // A row that is found but has no base charge falls through to the not-applicable path
        // below.
        if (exposure?.BaseCharge is { } charge)
        {
            var exposureAmount = builder.Input("naic.sft.restricted", "Securities transferred (restricted assets)",
                exposure.StatutoryExposure, ExplanationFormat.Amount,
                "Value of the securities sold under the repurchase agreement or lent, in whole units of the reporting currency");
            var factor = builder.Input("naic.sft.factor", "Off-balance-sheet factor",
                exposure.BaseFactor, ExplanationFormat.Amount, "Built-in factor " + exposure.FactorKey);
            builder.Calc("naic.sft.charge", "Restricted-asset charge", charge,
                "{0}*{1}", [exposureAmount, factor], ExplanationFormat.Amount,
                "Securities transferred × factor",
                Regulation.Naic.Page(package.Summary.FormulaType, Year(package.Summary), "LR017", "off-balance sheet and other items"), null,
                "The charge enters C-1o.");
            builder.Headline(value);
            // This is the only path here that builds without the AggregatedOnly status.
            return builder.Build();
        }
        // The not-applicable note reuses the summary text chosen above.
        builder.NotApplicable("naic.sft.charge", "NAIC charge", summary);
        builder.Headline(value);
        return builder.Build(ExplanationStatus.AggregatedOnly);
    }

    /// <summary>
    /// Shows the liability amount and the shared balance-sheet total, and marks the charge not
    /// applicable. A null OtherLiabilities list is treated as empty, so a missing liability yields
    /// a null amount rather than an exception.
    /// </summary>
    static ExplanationSection OtherLiabilitySection(string id, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var builder = NewBuilder(ctx);
        var liability = (ctx.Run.OtherLiabilities ?? new()).FirstOrDefault(x => Same(x.Id, id));
        builder.Summary("Other liabilities reduce statutory capital and surplus through the statutory balance sheet; they carry no RBC charge of their own.");
        builder.Group("NAIC treatment", "");
        // The currency is passed only when it is non-blank; otherwise null is passed.
        var value = builder.Input("naic.other.value", "Amount of this liability", liability?.Amount, ExplanationFormat.Amount,
            "Other liabilities tab, amount in the liability currency", null,
            string.IsNullOrWhiteSpace(liability?.Currency) ? null : liability!.Currency);
        var total = package.StatutoryBalanceSheetLines.FirstOrDefault(x => Same(x.LineId, "L-OtherShared"));
        if (total is not null)
        {
            builder.Input("naic.other.total", "Other liabilities on the statutory balance sheet",
                total.StatementAmount, ExplanationFormat.Amount,
                "Statutory balance-sheet line for other liabilities of the shared valuation");
        }
        builder.NotApplicable("naic.other.charge", "NAIC charge",
            "Other liabilities reduce statutory capital and surplus through the statutory balance sheet; they carry no RBC charge of their own.");
        builder.Headline(value);
        return builder.Build(ExplanationStatus.AggregatedOnly);
    }

    /// <summary>
    /// Rows from the shared asset mapping whose exposure id matches an asset are explained as that
    /// asset, through the registry. All other rows are built once per module and exposure id, and
    /// the result is stored in the context.
    /// </summary>
    static ExplanationSection RiskRowSection(NaicAssetRiskChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        if (Same(row.Module, "Shared asset mapping")
            && package.Assets.Any(x => Same(x.AssetId, row.ExposureId)))
        {
            return ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, row.ExposureId, ctx);
        }
        // The exposure id is trimmed and upper-cased for the key, so " ab1 " and "AB1" in the same
        // module share one cached section.
        return ctx.GetOrAdd("NAIC|riskrow|" + row.Module + "|" + row.ExposureId.Trim().ToUpperInvariant(),
            () => BuildRiskRowSection(row, ctx));
    }
}
