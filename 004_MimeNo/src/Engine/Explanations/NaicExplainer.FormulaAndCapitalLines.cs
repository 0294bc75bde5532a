/*
 * Builds explanation sections for three kinds of NAIC RBC rows: formula lines, LR030 tax effects
 * on asset charges, and Total Adjusted Capital input lines. Each builder reads the package, year
 * and factors from the context and records input, calculated and not-applicable cells on a
 * builder, using the cell keys it returns as formula operands. It then sets a headline cell and
 * calls Build. The asset-tax and capital-line sections are cached in the context under a key with
 * the trimmed, upper-cased id, so a repeated request reuses the first section built. Rows whose
 * status is not complete get not-applicable cells with the shared incomplete reason in place of
 * figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// Explains the NAIC RBC pages: formula-line RBC and C-0..C-4 asset charges, insurance and adjustment
/// lines, TAC bridge items and the component totals and net RBC / ACL ratio.
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    // ---------- formula lines ----------

    private static ExplanationSection BuildFormulaLineSection(NaicFormulaLineResult row, ExplanationContext ctx)
    {
        // Package, year, factors and builder all come from the context, and the year selects the
        // regulation references used on every cell below.
        var package = Package(ctx);
        var year = Year(package.Summary);
        var factors = Factors(ctx);
        var b = NewBuilder(ctx);
        // In line-item mode the source texts describe where the figure was derived. Otherwise they
        // point to the formula-line input itself.
        var lineItems = package.Summary.InputMode == NaicInputMode.LineItems;
        // A blank description falls back to the line id. The result is clipped to 90 characters
        // for the page reference.
        var category = string.IsNullOrWhiteSpace(row.Description) ? row.LineId : row.Description.Trim();
        var reference = Regulation.Naic.Page(NaicRbcFormulaType.LifeFraternal, year, row.ScheduleCode, Clip(category, 90));
        // Pairs each liability derivation with each of its contributions whose LineId matches this
        // row, so one derivation can appear more than once. The list drives the exposure source
        // text, the measure label and the liability table.
        var liabilityLines = package.LiabilityDerivations
            .SelectMany(x => x.Lines.Where(y => Same(y.LineId, row.LineId)).Select(y => (Derivation: x, Line: y)))
            .ToList();
        b.Summary($"{category} ({row.ScheduleCode}): {MethodText(row.CalculationMethod).ToLowerInvariant()}, less the LR030 tax effect. It feeds {ComponentCode(row.RiskComponent)}.");
        b.Group("Exposure and factor", MethodText(row.CalculationMethod));
        b.Text("naic.line.component", "Risk component", ComponentLabel(row.RiskComponent), "Formula line on page " + row.ScheduleCode);

        // These hold cell keys returned by the builder, not numbers. taxFactorCell first holds the
        // factor cell and is later reassigned to the tax factor cell.
        string pre, taxFactorCell, exposureCell, tax, post;
        // An incomplete row gets six not-applicable cells, with factor fields formatted as
        // percent. The headline is set on the pre-tax key, and the section returns before any
        // group or table for the tax effect.
        if (!Complete(row.Status))
        {
            foreach (var (key, label, field) in new[]
                     {
                         ("naic.line.exposure", "Exposure", "Exposure"),
                         ("naic.line.factor", "Factor", "AppliedFactor"),
                         ("naic.line.pretax", "Pre-tax charge", "PreTaxCharge"),
                         ("naic.line.taxfactor", "Tax factor", "TaxFactor"),
                         ("naic.line.tax", "Tax effect", "TaxEffect"),
                         ("naic.line.posttax", "Post-tax charge", "PostTaxCharge")
                     })
                b.NotApplicable(key, label, IncompleteReason,
                    field is "AppliedFactor" or "TaxFactor" ? ExplanationFormat.Percent : ExplanationFormat.Amount, null, [field]);
            b.Headline("naic.line.pretax");
            return b.Build();
        }

        // A direct charge has no exposure or factor to multiply, so the pre-tax charge is shown as
        // an input rather than a calculation.
        if (row.CalculationMethod == NaicFormulaCalculationMethod.DirectCharge)
        {
            exposureCell = b.NotApplicable("naic.line.exposure", "Exposure", "This line is a direct charge; it has no exposure.",
                ExplanationFormat.Amount, null, ["Exposure"]);
            taxFactorCell = b.NotApplicable("naic.line.factor", "Factor", "This line is a direct charge; no factor is applied.",
                ExplanationFormat.Percent, null, ["AppliedFactor"]);
            pre = b.Input("naic.line.pretax", "Pre-tax charge", row.PreTaxCharge, ExplanationFormat.Amount,
                DirectChargeSource(row, lineItems), reference, null, "", null, ["PreTaxCharge"]);
        }
        else
        {
            // The measure name comes from the first matching liability line and falls back to
            // "exposure" when there is none.
            var measure = liabilityLines.Count > 0 ? liabilityLines[0].Line.Measure.ToLowerInvariant() : "exposure";
            // The summed-liability wording is used only in line-item mode when liability rows
            // exist. Otherwise the exposure is described as the formula-line input.
            exposureCell = b.Input("naic.line.exposure", "Exposure", row.Exposure, ExplanationFormat.Amount,
                lineItems && liabilityLines.Count > 0
                    ? $"Sum of the {measure} of {liabilityLines.Count:N0} liability rows, in whole units (Liabilities tab NAIC_ columns; table below)"
                    : "Exposure of the formula line input", null, null, "", null, ["Exposure"]);
            // A simple factor is looked up by FactorKey and shown with that key.
            if (row.CalculationMethod == NaicFormulaCalculationMethod.SimpleFactor)
            {
                taxFactorCell = FactorValue(b, factors, "naic.line.factor", "Factor", row.AppliedFactor, row.FactorKey,
                    "Factor for key " + row.FactorKey, ExplanationFormat.Percent, ["AppliedFactor"], "");
            }
            else
            {
                // Every other method is banded, so AppliedFactor is an average. For example, a
                // banded charge of 12,500 on an exposure of 1,000,000 shows as 1.25%. Pro-rata
                // tiers add a note that bands apply to the pooled exposure.
                var prorata = row.CalculationMethod == NaicFormulaCalculationMethod.ProRataTierFactor;
                taxFactorCell = b.Input("naic.line.factor", "Average factor across size bands", row.AppliedFactor, ExplanationFormat.Percent,
                    "Charge before rounding ÷ exposure, using the size bands in the table below", reference, null,
                    prorata ? "The bands apply to the pooled exposure of all lines in the same pool; each line takes its pro-rata share." : "",
                    null, ["AppliedFactor"]);
                // The band table is added only when BandTable finds bands for the factor group.
                var bandTable = BandTable(factors, row.FactorGroup, "Size bands");
                if (bandTable is not null) b.Table(bandTable);
            }

            // The pre-tax charge is exposure × factor, passed with a step of 1 for whole-unit
            // rounding. For example, 2,000,000 × 0.4% gives 8,000.
            pre = CalcR(b, "naic.line.pretax", "Pre-tax charge", row.PreTaxCharge, "{0}*{1}", [exposureCell, taxFactorCell],
                ExplanationFormat.Amount, "Exposure × factor", reference, ["PreTaxCharge"], "", null, 1d,
                "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }

        b.Group("Tax effect (LR030)", "Pre-tax charge × tax factor; each LR030 subtotal is rounded once.");
        taxFactorCell = b.Input("naic.line.taxfactor", "Tax factor", row.TaxFactor, ExplanationFormat.Percent,
            lineItems ? "NAIC tab federal tax rate (0% for lines without a tax effect)" : "Tax factor of the formula line input",
            Regulation.Naic.LifeTaxEffect(year), null, "", null, ["TaxFactor"]);
        // The group size counts complete formula lines sharing this row's TaxGroupId and is 1 when
        // there is no group. It is passed as the rounding step, so with three lines in a group the
        // tax effect may differ from pre-tax × tax factor by up to 3. That allowance covers the
        // rounding difference taken by the largest line.
        var groupSize = string.IsNullOrWhiteSpace(row.TaxGroupId)
            ? 1
            : package.FormulaLines.Count(x => Complete(x.Status) && Same(x.TaxGroupId, row.TaxGroupId));
        tax = CalcR(b, "naic.line.tax", "Tax effect", row.TaxEffect, "{0}*{1}", [pre, taxFactorCell], ExplanationFormat.Amount, "Pre-tax charge × tax factor",
            Regulation.Naic.LifeTaxEffect(year), ["TaxEffect"], "", null, Math.Max(1, groupSize), "LR030 rounding",
            groupSize > 1 ? "The tax effect is rounded once for its LR030 subtotal; the largest line takes the rounding difference" : "The RBC forms are completed in whole currency units");
        // The post-tax charge uses Calc, not CalcR, so no rounding step is given. It is pre-tax
        // charge minus tax effect.
        post = b.Calc("naic.line.posttax", "Post-tax charge", row.PostTaxCharge, "{0}-{1}", [pre, tax], ExplanationFormat.Amount, "Pre-tax charge − tax effect",
            Regulation.Naic.LifeCovariance(year), null, "", null, ["PostTaxCharge"], "");
        // The table appears only when liability rows feed the line. It lists at most 200 rows,
        // with a note giving the full count, and its measure column is headed by the first line's
        // measure clipped to 40 characters.
        if (liabilityLines.Count > 0)
            b.Table(new ExplanationTable
            {
                Title = "Liability rows feeding this line",
                Columns = new[]
                {
                    new ExplanationTableColumn("Liability", ExplanationFormat.Text, ""), new ExplanationTableColumn("Product", ExplanationFormat.Text, ""),
                    new ExplanationTableColumn(Clip(liabilityLines[0].Line.Measure, 40), ExplanationFormat.Amount, ctx.ReportingCurrency),
                    new ExplanationTableColumn("Share of pre-tax charge", ExplanationFormat.Amount, ctx.ReportingCurrency)
                },
                Rows = liabilityLines.Take(200)
                    .Select<(NaicLiabilityDerivationRow Derivation, NaicLiabilityLineContribution Line), IReadOnlyList<object?>>(x =>
                        new object?[] { x.Derivation.LiabilityId, NaicLineItemCatalog.Display(x.Derivation.Product), x.Line.ExposureContribution, x.Line.ChargeShare })
                    .ToList(),
                Note = liabilityLines.Count > 200 ? $"First 200 of {liabilityLines.Count:N0} rows." : ""
            });
        // The headline is the pre-tax charge even though the post-tax charge is also calculated.
        b.Headline(pre);
        return b.Build();
    }

    /// <summary>
    /// The checks run in order: non-line-item input first, then the C3C-MARKET line id, then the
    /// health insurance category, then the generic text.
    /// </summary>
    private static string DirectChargeSource(NaicFormulaLineResult row, bool fromLineItems)
    {
        if (!fromLineItems) return "Direct charge of the formula line input";
        if (Same(row.LineId, "C3C-MARKET"))
            return "NAIC tab, C-3c market risk amount (modelled)";
        if (row.Category == NaicFormulaLineCategory.InsuranceHealth)
            return "Health underwriting factors (tiered) applied to the premium or reserve totals of the health products (table below)";
        return "Direct charge derived from the line items";
    }

    // ---------- LR030 tax effect on an asset charge ----------

    private static ExplanationSection AssetTaxSection(NaicAssetTaxEffectResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|assettax|{row.TaxLineId.Trim().ToUpperInvariant()}", () => BuildAssetTaxSection(row, ctx));

    /// <summary>
    /// The summary, group and every cell use the LR030 tax-effect reference for the package year.
    /// </summary>
    private static ExplanationSection BuildAssetTaxSection(NaicAssetTaxEffectResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var year = Year(package.Summary);
        var b = NewBuilder(ctx);
        var reference = Regulation.Naic.LifeTaxEffect(year);
        b.Summary($"LR030 tax effect on the {ComponentCode(row.RiskComponent)} asset charges of {TaxLineName(row)}: base × tax factor.");
        b.Group("Tax effect (LR030)");
        // An incomplete tax line shows base, factor and effect as not applicable, with the
        // headline on the effect key.
        if (!Complete(row.Status))
        {
            b.NotApplicable("naic.tax.base", "Tax base", IncompleteReason, ExplanationFormat.Amount, null, ["BaseAmount"]);
            b.NotApplicable("naic.tax.factor", "Tax factor", IncompleteReason, ExplanationFormat.Percent, null, ["TaxFactor"]);
            b.NotApplicable("naic.tax.effect", "Tax effect", IncompleteReason, ExplanationFormat.Amount, null, ["TaxEffect"]);
            b.Headline("naic.tax.effect");
            return b.Build();
        }

        string baseCell, factorCell, effectCell;
        // With a source schedule, the base is rebuilt from asset charges and adjustments matching
        // both that schedule and the row's risk component. For example, charges of 10,000 and
        // adjustments of −1,200 give a base of 8,800.
        if (!string.IsNullOrWhiteSpace(row.SourceScheduleCode))
        {
            // The charge total goes through Total on BaseCharge, while the adjustments below are
            // summed with LINQ Sum on Amount.
            var charges = package.AssetRiskCharges.Where(x => Same(x.StatementSchedule, row.SourceScheduleCode) && x.RiskComponent == row.RiskComponent).ToList();
            var adjustments = package.Adjustments.Where(x => Same(x.StatementSchedule, row.SourceScheduleCode) && x.RiskComponent == row.RiskComponent).ToList();
            var chargeCell = b.Input("naic.tax.charges",
                Clip("Asset charges, " + row.SourceScheduleCode + " " + ComponentCode(row.RiskComponent), 60),
                Total(charges, x => x.BaseCharge), ExplanationFormat.Amount,
                $"Sum of {charges.Count:N0} NAIC asset charges on schedule {row.SourceScheduleCode} in {ComponentCode(row.RiskComponent)}");
            var adjustmentCell = b.Input("naic.tax.adjustments", "Adjustments on the schedule",
                adjustments.Sum(x => x.Amount), ExplanationFormat.Amount,
                "Bond size, concentration and hedging adjustments on the schedule in this component");
            baseCell = CalcR(b, "naic.tax.base", "Tax base", row.BaseAmount, "{0}+{1}", [chargeCell, adjustmentCell],
                ExplanationFormat.Amount, "Charges + adjustments", reference, ["BaseAmount"], "", null, 1d,
                "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }
        else
        {
            // Without a source schedule, the base can only be shown as the input amount.
            baseCell = b.Input("naic.tax.base", "Tax base", row.BaseAmount, ExplanationFormat.Amount,
                "Base amount of the tax line input", reference, null, "", null, ["BaseAmount"]);
        }

        // The source text differs by input mode. The factor itself is always taken from the row.
        factorCell = b.Input("naic.tax.factor", "Tax factor", row.TaxFactor, ExplanationFormat.Percent,
            package.Summary.InputMode == NaicInputMode.LineItems
                ? "NAIC tab federal tax rate; 0% on affiliated insurers (LR043), whose RBC is already after tax"
                : "Tax factor of the tax line input",
            reference, null, "", null, ["TaxFactor"]);
        // The effect is base × factor with a whole-unit rounding step. For example, 8,800 × 21%
        // gives 1,848.
        effectCell = CalcR(b, "naic.tax.effect", "Tax effect", row.TaxEffect, "{0}*{1}", [baseCell, factorCell], ExplanationFormat.Amount, "Tax base × tax factor",
            reference, ["TaxEffect"], "", null, 1d, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");
        // The tax effect, not the base, is the headline of this section.
        b.Headline(effectCell);
        return b.Build();
    }

    // ---------- capital lines (Total Adjusted Capital) ----------

    private static ExplanationSection CapitalLineSection(string lineId, string lineType, string statementReference, double? amount,
        NaicCalculationStatus status, ExplanationContext ctx)
        => ctx.GetOrAdd($"NAIC|capline|{lineType}|{lineId.Trim().ToUpperInvariant()}", () => BuildCapitalLineSection(lineId, lineType, statementReference, amount, status, ctx));

    private static ExplanationSection BuildCapitalLineSection(string lineId, string lineType, string statementReference, double? amount,
        NaicCalculationStatus status, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var formType = package.Summary.FormulaType;
        var year = Year(package.Summary);
        var b = NewBuilder(ctx);
        var lineItems = package.Summary.InputMode == NaicInputMode.LineItems;
        var category = Words(lineType);
        // PR029 is used for property-casualty, XR026 for health, and LR033 for every other formula
        // type.
        var sourcePage = formType switch { NaicRbcFormulaType.PropertyCasualty => "PR029", NaicRbcFormulaType.Health => "XR026", _ => "LR033" };
        // A non-blank statement reference replaces the default page in the regulation reference.
        var referenceText = string.IsNullOrWhiteSpace(statementReference) ? sourcePage : statementReference.Trim();
        var reference = Regulation.Naic.Page(formType, year, referenceText, "Total Adjusted Capital: " + category.ToLowerInvariant());
        b.Summary($"{category}: an input line of Total Adjusted Capital ({sourcePage}).");
        b.Group(Clip(category, 90));

        string amountCell;
        // There are three cases: incomplete rows are not applicable, capital and surplus in
        // line-item mode is derived from the balance sheet, and everything else is an input.
        if (!Complete(status))
        {
            amountCell = b.NotApplicable("naic.capline.amount", Clip(category, 60), IncompleteReason, ExplanationFormat.Amount, null, ["Amount"]);
        }
        else if (lineItems && lineType == "CapitalAndSurplus")
        {
            // Both balance-sheet figures are plain inputs without a regulation reference.
            var admitted = b.Input("naic.capline.admitted", "Admitted assets", package.StatutoryBalanceSheet.AdmittedAssets, ExplanationFormat.Amount,
                "Statutory balance sheet (US NAIC RBC results)");
            var liabilities = b.Input("naic.capline.liabilities", "Statutory liabilities", package.StatutoryBalanceSheet.TotalLiabilities, ExplanationFormat.Amount,
                "Statutory balance sheet (US NAIC RBC results)");
            // Capital and surplus is admitted assets minus liabilities, rounded to whole units.
            // For example, 5,000,000 − 4,200,000 gives 800,000.
            amountCell = CalcR(b, "naic.capline.amount", "Capital and surplus", amount, "{0}-{1}", [admitted, liabilities], ExplanationFormat.Amount,
                "Admitted assets − statutory liabilities", reference, ["Amount"], "", null, 1d,
                "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }
        else
        {
            amountCell = b.Input("naic.capline.amount", Clip(category, 60), amount, ExplanationFormat.Amount,
                CapitalLineSource(lineType, lineId, lineItems), reference, null, "", null, ["Amount"]);
        }

        // The TAC bridge detail row gets a calculation showing amount × TAC factor.
        var bridge = package.TacBridgeLines.FirstOrDefault(x => Same(x.LineId, lineId));
        // The bridge row is matched by line id and is shown only for complete lines. Its
        // contribution is amount × TAC factor with a step of 0.01. For example, 300,000 × 0.5
        // gives 150,000.00.
        if (bridge is not null && Complete(status))
        {
            b.Group("How it enters Total Adjusted Capital");
            var factorCell = b.Input("naic.capline.factor", "TAC factor", bridge.PrimaryTacFactor, ExplanationFormat.Factor,
                TacFactorReason(bridge.PrimaryTacFactor, bridge.Label));
            // The returned cell key is not kept, because the contribution is only shown and does
            // not feed the headline.
            CalcR(b, "naic.capline.contribution", "TAC contribution", bridge.PrimaryTacContribution, "{0}*{1}", [amountCell, factorCell],
                ExplanationFormat.Amount, "Amount × TAC factor", reference, null, "", null, 0.01, "Rounding to cents",
                "TAC bridge contributions are rounded to cents");
        }
        // The headline is always the line amount, whichever branch produced it.
        b.Headline(amountCell);
        return b.Build();
    }

    /// <summary>
    /// Several line types share a source text. Any type not listed is described as absent from the
    /// line-item input and treated as zero.
    /// </summary>
    private static string CapitalLineSource(string lineType, string lineId, bool fromLineItems)
    {
        if (!fromLineItems) return "Capital line input " + lineId;
        return lineType switch
        {
            "AssetValuationReserve" => "NAIC tab asset valuation reserve, less the part used in asset adequacy testing",
            "DividendsApportioned" => "NAIC tab, policyholder dividend liability",
            "HedgingFairValueAdjustment" => "NAIC tab, hedging fair-value adjustment",
            "SubsidiaryAssetValuationReserve" or "LifeSubsidiaryAssetValuationReserve" => "NAIC tab, subsidiary asset valuation reserve",
            "LifeSubsidiaryDividendLiability" or "SubsidiaryDividendLiability" => "NAIC tab, subsidiary dividend liability",
            "NonAdmittedInsuranceAffiliateCarryingValue" => "Non-admitted part of insurance-affiliate assets (Assets tab, NAIC_NonAdmittedValue)",
            "NonTabularDiscountAndAlienInsuranceSubsidiary" or "PropertyCasualtySubsidiaryNonTabularDiscounts" or "NonTabularDiscountLosses" => "NAIC tab, non-tabular discount",
            "MedicalLossTabularDiscount" or "PropertyCasualtySubsidiaryTabularDiscounts" => "NAIC tab, medical tabular discount",
            "SurplusNotes" => "NAIC tab, surplus notes",
            "CapitalNotesBeforeLimitation" => "NAIC tab, capital notes",
            "ReinsuranceRbcShortfall" => "NAIC tab, reinsurance RBC shortfall",
            "DeferredTaxAssetCompany" => "Admitted deferred tax asset of the derived statutory balance sheet",
            "DeferredTaxLiabilityCompany" => "Deferred tax liability of the derived statutory balance sheet (NAIC tab)",
            "DeferredTaxAssetSubsidiary" => "NAIC tab, subsidiary deferred tax asset",
            "DeferredTaxLiabilitySubsidiary" => "NAIC tab, subsidiary deferred tax liability",
            _ => "Not supplied in the line-item input (zero)"
        };
    }
}
