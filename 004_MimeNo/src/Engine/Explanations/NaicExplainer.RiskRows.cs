/*
 * Builds the explanation section for one NAIC asset risk charge row, plus a helper that describes
 * where the row's exposure figure comes from. BuildRiskRowSection first records the row's
 * classification and its statutory exposure. It then picks one charge formula: a mortgage distress
 * formula, a real-estate formula, an affiliate formula, or plain exposure times factor. Each path
 * registers its inputs on the builder, then a Calc whose formula cites those inputs by position,
 * and makes the charge the headline. Rows that are incomplete or have no base charge stop early
 * with not-applicable entries. FormulaLineSection caches one section per formula line id in the
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>The asset risk charge of one NAIC exposure row: statutory
    /// exposure times the factor for its key. Mortgages with a distress factor,
    /// real estate and affiliates are charged by their own formulas, and an
    /// affiliate's charge may be capped at its carrying value.</summary>
    private static Models.ExplanationSection BuildRiskRowSection(
        Models.NaicAssetRiskChargeResult row,
        ExplanationContext ctx)
    {
        var package = Package(ctx);
        Models.NaicRbcFormulaType form = package.Summary.FormulaType;
        var year = Year(package.Summary);
        var factors = Factors(ctx);
        var builder = NewBuilder(ctx);
        var schedule = row.StatementSchedule.Trim();
        // One NAIC page reference is reused as the charge reference on every path except a matched
        // factor row. It is keyed on the formula type, year, trimmed schedule and a label: the
        // asset category, or the module when the category is blank, clipped to 80 characters.
        Models.RegulationReference naicReference = Regulation.Naic.Page(
            form,
            year,
            schedule,
            Clip(string.IsNullOrWhiteSpace(row.AssetCategory) ? row.Module : row.AssetCategory, 80));

        // The label falls back to the exposure id when the asset category is blank.
        builder.Summary(
            $"{Clip(string.IsNullOrWhiteSpace(row.AssetCategory) ? row.ExposureId : row.AssetCategory, 80)} ({schedule}): statutory exposure × factor, entering {ComponentCode(row.RiskComponent)}.");
        builder.Group("Classification");
        // The statement line is appended only when present, so schedule "BA" with line " 2 " shows
        // as "BA 2".
        builder.Text(
            "naic.risk.schedule",
            "RBC schedule and line",
            string.IsNullOrWhiteSpace(row.StatementLine) ? schedule : schedule + " " + row.StatementLine.Trim(),
            "NAIC exposure row",
            naicReference);
        builder.Text("naic.risk.component", "Risk component", ComponentLabel(row.RiskComponent));
        builder.Group("Charge");

        // The returned handle is placed first in every formula argument list below, so {0} is the
        // statutory exposure in all four charge formulas.
        string exposure = builder.Input(
            "naic.risk.exposure",
            "Statutory exposure",
            row.StatutoryExposure,
            ExplanationFormat.Amount,
            RiskExposureSource(row),
            Regulation.Naic.StatutoryAccounting(),
            null,
            string.Empty,
            null,
            ["StatutoryExposure"]);

        // An incomplete row, or one with no base charge, still gets factor and charge entries,
        // marked not applicable. The charge is made the headline and the method returns before any
        // formula path runs.
        if (!Complete(row.Status) || row.BaseCharge is null)
        {
            builder.NotApplicable("naic.risk.factor", "Factor", IncompleteReason, ExplanationFormat.Percent, null, ["BaseFactor"]);
            builder.NotApplicable("naic.risk.charge", "Charge", IncompleteReason, ExplanationFormat.Amount, null, RiskChargeCells);
            builder.Headline("naic.risk.charge");
            return builder.Build();
        }

        RunModel run = ctx.Run;
        string charge;
        // This path is taken only when a matching mortgage input row carries a distress factor
        // key. Otherwise control falls past the real-estate and affiliate checks to the plain
        // exposure × factor path at the end.
        if (row.CalculationMethod == Models.NaicAssetCalculationMethod.Mortgage)
        {
            // A null exposure list is treated as empty, and only the first row whose id matches is
            // used.
            var mortgage = (run.NaicMortgageExposures ?? []).FirstOrDefault(x => Same(x.ExposureId, row.ExposureId));
            if (mortgage is not null && !string.IsNullOrWhiteSpace(mortgage.DistressFactorKey))
            {
                string writeDowns = builder.Input(
                    "naic.risk.writedowns",
                    "Cumulative write-downs",
                    mortgage.CumulativeWriteDowns,
                    ExplanationFormat.Amount,
                    "Mortgage exposure input row");
                string distress = FactorInput(builder, factors, "naic.risk.distress", "Distress factor", mortgage.DistressFactorKey, ExplanationFormat.Percent, null);
                string floor = FactorInput(builder, factors, "naic.risk.floor", "In-good-standing floor factor", mortgage.InGoodStandingFactorKey, ExplanationFormat.Percent, null);
                // Worked example: exposure 1,000, write-downs 200, distress 20% and floor 5% give
                // (1,200 × 0.20) − 200 = 40 against 1,000 × 0.05 = 50. The larger value, 50, is
                // kept, and the outer MAX stops it going below zero.
                charge = builder.Calc(
                    "naic.risk.charge",
                    "Charge",
                    row.BaseCharge,
                    "MAX(0,MAX(({0}+{1})*{2}-{1},{0}*{3}))",
                    [exposure, writeDowns, distress, floor],
                    ExplanationFormat.Amount,
                    "Larger of (value + write-downs) × distress factor − write-downs and value × floor factor, not below zero",
                    naicReference,
                    null,
                    string.Empty,
                    null,
                    RiskChargeCells);
                // The factor is derived back from the charge, so it must come after the charge
                // handle exists. The IF returns 0 for zero exposure instead of dividing by zero,
                // and 50 ÷ 1,000 gives 5%.
                builder.Calc(
                    "naic.risk.factor",
                    "Combined factor",
                    row.BaseFactor,
                    "IF({0}=0,0,{1}/{0})",
                    [exposure, charge],
                    ExplanationFormat.Percent,
                    "Charge ÷ statutory exposure",
                    null,
                    null,
                    string.Empty,
                    null,
                    ["BaseFactor"]);
                // Returning here keeps the default exposure × factor entries from being added a
                // second time under the same ids.
                builder.Headline(charge);
                return builder.Build();
            }
        }

        // A real-estate row with no matching input row falls through to the default path.
        if (row.CalculationMethod == Models.NaicAssetCalculationMethod.RealEstate)
        {
            var estate = (run.NaicRealEstateExposures ?? []).FirstOrDefault(x => Same(x.ExposureId, row.ExposureId));
            if (estate is not null)
            {
                string encumbrance = builder.Input("naic.risk.encumbrance", "Encumbrance", estate.Encumbrance, ExplanationFormat.Amount, "Real-estate exposure input row");
                string grossFactor = FactorInput(builder, factors, "naic.risk.base", "Gross property factor", estate.BaseFactorKey, ExplanationFormat.Percent, null);
                string encumbranceFactor = FactorInput(builder, factors, "naic.risk.credit", "Encumbrance credit factor", estate.EncumbranceFactorKey, ExplanationFormat.Percent, null);
                string minimum = FactorInput(builder, factors, "naic.risk.minimum", "Minimum factor", estate.MinimumFactorKey, ExplanationFormat.Percent, null);
                string maximum = FactorInput(builder, factors, "naic.risk.maximum", "Maximum factor", estate.MaximumFactorKey, ExplanationFormat.Percent, null);
                // Worked example: value 1,000, encumbrance 2,000, gross 15%, credit 10%, minimum
                // 5%, maximum 20%. This gives 3,000 × 0.15 − 2,000 × 0.10 = 250, which is above
                // the minimum of 50. The maximum of 1,000 × 0.20 = 200 then caps it, so the charge
                // is 200.
                charge = builder.Calc(
                    "naic.risk.charge",
                    "Charge",
                    row.BaseCharge,
                    "MAX(0,MIN(MAX(({0}+{1})*{2}-{1}*{3},{0}*{4}),{0}*{5}))",
                    [exposure, encumbrance, grossFactor, encumbranceFactor, minimum, maximum],
                    ExplanationFormat.Amount,
                    "(Value + encumbrance) × gross factor − encumbrance × credit factor, kept between value × minimum and value × maximum",
                    naicReference,
                    null,
                    string.Empty,
                    null,
                    RiskChargeCells);
                builder.Calc(
                    "naic.risk.factor",
                    "Combined factor",
                    row.BaseFactor,
                    "IF({0}=0,0,{1}/{0})",
                    [exposure, charge],
                    ExplanationFormat.Percent,
                    "Charge ÷ statutory exposure",
                    null,
                    null,
                    string.Empty,
                    null,
                    ["BaseFactor"]);
                builder.Headline(charge);
                return builder.Build();
            }
        }

        if (row.CalculationMethod == Models.NaicAssetCalculationMethod.Affiliate)
        {
            var affiliate = (run.NaicAffiliateExposures ?? []).FirstOrDefault(x => Same(x.ExposureId, row.ExposureId));
            if (affiliate is not null)
            {
                string ownership = builder.Input("naic.risk.ownership", "Ownership share", affiliate.OwnershipPercent, ExplanationFormat.Percent, "Affiliate exposure input row");
                // Formula placeholders follow insertion order: {0} is exposure, {1} is ownership,
                // and each case's Add calls supply {2} onward. Reordering any Add changes what the
                // product string refers to.
                var auditParts = new List<string> { exposure, ownership };
                string product;
                string basis;
                switch (affiliate.CalculationType)
                {
                    case Models.NaicAffiliateCalculationType.RbcFiler:
                        auditParts.Add(builder.Input("naic.risk.affiliaterbc", "Affiliate RBC after covariance", affiliate.AffiliateRbcAfterCovariance, ExplanationFormat.Amount, "Affiliate exposure input row (the affiliate's own RBC filing)"));
                        product = "{1}*{2}";
                        basis = "Ownership share × affiliate RBC";
                        break;
                    // Here {2} is the affiliate RBC, {3} the market factor and {4} the market
                    // excess over book. Ownership 60%, RBC 500, factor 30% and excess 100 give 0.6
                    // × 500 + 0.3 × 100 = 330.
                    case Models.NaicAffiliateCalculationType.PubliclyTradedRbcFiler:
                        auditParts.Add(builder.Input("naic.risk.affiliaterbc", "Affiliate RBC after covariance", affiliate.AffiliateRbcAfterCovariance, ExplanationFormat.Amount, "Affiliate exposure input row (the affiliate's own RBC filing)"));
                        auditParts.Add(FactorInput(builder, factors, "naic.risk.marketfactor", "Factor on market value above book", affiliate.FactorKey, ExplanationFormat.Percent, null));
                        auditParts.Add(builder.Input("naic.risk.excess", "Market value above book value", affiliate.ExcessMarketOverBook, ExplanationFormat.Amount, "Affiliate exposure input row"));
                        product = "{1}*{2}+{3}*{4}";
                        basis = "Ownership share × affiliate RBC + factor × market value above book";
                        break;
                    case Models.NaicAffiliateCalculationType.InvestmentSubsidiaryLookThrough:
                        auditParts.Add(builder.Input("naic.risk.lookthrough", "Look-through RBC", affiliate.LookThroughRbc, ExplanationFormat.Amount, "Affiliate exposure input row (RBC of the subsidiary's investments)"));
                        product = "{1}*{2}";
                        basis = "Ownership share × look-through RBC";
                        break;
                    // FactorBased and any type not listed above land here. The product uses
                    // carrying value × factor ({0}*{2}), so ownership is listed as an input but
                    // does not enter the formula.
                    default:
                        // This registers the factor entry under naic.risk.factor itself, from the
                        // row's base factor.
                        auditParts.Add(FactorValue(builder, factors, "naic.risk.factor", "Factor", row.BaseFactor, affiliate.FactorKey, "Affiliate factor", ExplanationFormat.Percent, ["BaseFactor"]));
                        product = "{0}*{2}";
                        basis = "Carrying value × factor";
                        break;
                }

                // The cap compares the product with {0}, the carrying value, and both forms are
                // floored at zero. For example, a product of 1,200 on a carrying value of 1,000
                // gives 1,000 when capped and 1,200 when not.
                string capped = affiliate.CapAtStatutoryCarryingValue ? "MAX(0,MIN(" + product + ",{0}))" : "MAX(0," + product + ")";
                charge = builder.Calc(
                    "naic.risk.charge",
                    "Charge",
                    row.BaseCharge,
                    capped,
                    auditParts,
                    ExplanationFormat.Amount,
                    basis + (affiliate.CapAtStatutoryCarryingValue ? ", capped at the carrying value" : string.Empty),
                    naicReference,
                    null,
                    string.Empty,
                    null,
                    RiskChargeCells);
                // FactorBased already got its naic.risk.factor entry in the default case, so only
                // the other types get an implied factor derived from the charge.
                if (affiliate.CalculationType != Models.NaicAffiliateCalculationType.FactorBased)
                {
                    builder.Calc(
                        "naic.risk.factor",
                        "Implied factor",
                        row.BaseFactor,
                        "IF({0}=0,0,{1}/{0})",
                        [exposure, charge],
                        ExplanationFormat.Percent,
                        "Charge ÷ carrying value",
                        null,
                        null,
                        string.Empty,
                        null,
                        ["BaseFactor"]);
                }

                builder.Headline(charge);
                return builder.Build();
            }
        }

        // This path serves rows of any other method, and mortgage, real-estate or affiliate rows
        // whose input row was not found or lacked a distress key. The factor description names the
        // key when one is set.
        string factor = FactorValue(
            builder,
            factors,
            "naic.risk.factor",
            "Factor",
            row.BaseFactor,
            row.FactorKey,
            string.IsNullOrWhiteSpace(row.FactorKey) ? "Factor of the NAIC exposure row" : "Factor for key " + row.FactorKey,
            ExplanationFormat.Percent,
            ["BaseFactor"]);
        // When the lookup returns a factor row, the charge cites that factor's reference;
        // otherwise it keeps the NAIC page reference.
        FactorRow? factorRow = factors.Row(row.FactorKey);
        charge = builder.Calc(
            "naic.risk.charge",
            "Charge",
            row.BaseCharge,
            "{0}*{1}",
            [exposure, factor],
            ExplanationFormat.Amount,
            "Statutory exposure × factor",
            factorRow is null ? naicReference : FactorReference(factors, factorRow),
            null,
            string.Empty,
            null,
            RiskChargeCells);

        builder.Headline(charge);
        return builder.Build();
    }

    /// <summary>A short description of what the exposure figure is: the NAIC
    /// exposure row means its statutory accounting value; the synthetic netting
    /// exposures mean the netting rule's counterparty-level exposure.</summary>
    private static string RiskExposureSource(Models.NaicAssetRiskChargeResult row)
    {
        // Matching uses the trimmed, upper-cased id, so the case and padding of the stored id do
        // not affect which text is chosen.
        var key = row.ExposureId.Trim().ToUpperInvariant();
        switch (key)
        {
            case "NAIC-ENTITY-REINSURANCE":
                return "NAIC tab, reinsurance recoverables";
            case "NAIC-ENTITY-DTA":
                return "NAIC tab, admitted deferred tax asset";
        }
        if (key.StartsWith("NAIC-SFT-", StringComparison.Ordinal))
        {
            // Substring(9) drops the nine-character "NAIC-SFT-" prefix from the id as stored, so
            // "NAIC-SFT-REPO1" shows "REPO1".
            return "Securities transferred under " + row.ExposureId.Substring(9) + " (shared valuation), in whole units";
        }
        // Derivative ids are told apart only by their "-ON" or "-OFF" suffix after the shared
        // prefix.
        if (key.StartsWith("NAIC-DERIV-", StringComparison.Ordinal) && key.EndsWith("-ON", StringComparison.Ordinal))
        {
            return "Positive net fair value of the derivatives with this counterparty less the collateral held (shared valuation), in whole units";
        }
        if (key.StartsWith("NAIC-DERIV-", StringComparison.Ordinal) && key.EndsWith("-OFF", StringComparison.Ordinal))
        {
            return "Notional × the potential exposure add-on of the derivatives with this counterparty, in whole units";
        }
        // Any other id gets the generic description, showing the id as stored.
        return "NAIC exposure input row " + row.ExposureId + ", statutory exposure";
    }

    /// <summary>The formula line's section, built once per line and shared.</summary>
    private static Models.ExplanationSection FormulaLineSection(
        Models.NaicFormulaLineResult row,
        ExplanationContext ctx)
        => ctx.GetOrAdd("NAIC|formulaline|" + row.LineId.Trim().ToUpperInvariant(), () => BuildFormulaLineSection(row, ctx));
}
