/*
 * Builds the cached summary section of the NAIC risk-based capital explanation, one step per
 * summary figure. The statutory balance sheet comes first, then asset risk, then capital steps
 * chosen by formula type, whose returned keys feed the TAC and ratio steps. After that, every
 * summary key still without a step gets a not-applicable entry, and the step carrying the ACL cell
 * becomes the headline. The Names constants are the cell ids that tie each step to a
 * NaicRbcSummary property.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explainer for the United States NAIC risk-based capital calculation, for the Life,
/// Property &amp; Casualty and Health formulas.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    // ---------------------------------------------------------------------------------------
    // The summary itself
    // ---------------------------------------------------------------------------------------

    /// <summary>The summary cells the steps of the summary section are tied to.</summary>
    private static class Names
    {
        /// <summary>
        /// nameof takes each id from the NaicRbcSummary property name, so renaming a property
        /// changes its cell id too and the two cannot drift apart.
        /// </summary>
        public const string AssetConcentrationCharge = nameof(NaicRbcSummary.AssetConcentrationCharge);
        public const string AuthorizedControlLevelRbc = nameof(NaicRbcSummary.AuthorizedControlLevelRbc);
        public const string BaseAssetRiskCharge = nameof(NaicRbcSummary.BaseAssetRiskCharge);
        public const string BondPortfolioAdjustment = nameof(NaicRbcSummary.BondPortfolioAdjustment);
        public const string BondPortfolioSizeFactor = nameof(NaicRbcSummary.BondPortfolioSizeFactor);
        public const string C0AssetRiskCharge = nameof(NaicRbcSummary.C0AssetRiskCharge);
        public const string C1csAssetRiskCharge = nameof(NaicRbcSummary.C1csAssetRiskCharge);
        public const string C1oAssetRiskCharge = nameof(NaicRbcSummary.C1oAssetRiskCharge);
        public const string CommonStockConcentrationCharge = nameof(NaicRbcSummary.CommonStockConcentrationCharge);
        public const string HedgeCredit = nameof(NaicRbcSummary.HedgeCredit);
        public const string StatutoryAdmittedAssets = nameof(NaicRbcSummary.StatutoryAdmittedAssets);
        public const string StatutoryAssetValuationReserve = nameof(NaicRbcSummary.StatutoryAssetValuationReserve);
        public const string StatutoryCapitalAndSurplus = nameof(NaicRbcSummary.StatutoryCapitalAndSurplus);
        public const string StatutoryGrossAssets = nameof(NaicRbcSummary.StatutoryGrossAssets);
        public const string StatutoryInterestMaintenanceReserve = nameof(NaicRbcSummary.StatutoryInterestMaintenanceReserve);
        public const string StatutoryNonAdmittedAssets = nameof(NaicRbcSummary.StatutoryNonAdmittedAssets);
        public const string StatutoryTotalLiabilities = nameof(NaicRbcSummary.StatutoryTotalLiabilities);
        public const string SupportedAssetCharge = nameof(NaicRbcSummary.SupportedAssetCharge);
        public const string SupportedStatutoryExposure = nameof(NaicRbcSummary.SupportedStatutoryExposure);
    }

    /// <summary>
    /// The fixed key "NAIC|summary" lets GetOrAdd hand back a section already stored in the
    /// context, so BuildSummarySection is not rerun for a second request on the same context.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) => ctx.GetOrAdd("NAIC|summary", () => BuildSummarySection(ctx));

    private static ExplanationSection BuildSummarySection(ExplanationContext ctx)
    {
        NaicRbcCalculationPackage package = Package(ctx);
        NaicRbcSummary r = package.Summary;
        NaicRbcFormulaType formula = r.FormulaType;
        // The year is passed to every step group below and picks the year-specific regulation
        // references and factors.
        int year = Year(r);
        FactorTable f = Factors(ctx);
        var b = NewBuilder(ctx);
        b.Summary($"US NAIC {FormulaName(formula)} risk-based capital, {year} formula: statutory balance " +
                  "sheet, risk components, covariance, Authorized Control Level (ACL) RBC, Total Adjusted " +
                  "Capital (TAC), their ratio and the action level.");

        AddBalanceSheetSteps(b, package, ctx);
        // Only the Life/Fraternal formula shows per-row charges with bond-size, concentration and
        // hedging adjustments; the other formulas show shared asset rows without portfolio
        // adjustments.
        if (formula == NaicRbcFormulaType.LifeFraternal)
        {
            AddLifeAssetRiskSteps(b, package, year);
        }
        else
        {
            AddAdditionalAssetRiskSteps(b, package);
        }

        // The default arm covers every formula other than Property & Casualty and Health, so
        // Life/Fraternal and any other value get the life capital steps.
        CapitalKeys capital = formula switch
        {
            NaicRbcFormulaType.PropertyCasualty => AddPcCapitalSteps(b, package, f, year),
            NaicRbcFormulaType.Health => AddHealthCapitalSteps(b, package, f, year),
            _ => AddLifeCapitalSteps(b, package, f, year)
        };

        // This runs after the capital steps because it needs the keys those steps returned.
        AddTacAndRatioSteps(b, package, f, year, capital);

        b.Group("Not used by this formula", "");
        // This loop must stay after every step group: FindByCell only sees steps already added, so
        // moving it earlier would mark cells as not applicable even though a later step covers
        // them.
        foreach (string key in SummaryKeys)
        {
            if (b.Section.FindByCell(key) is null)
            {
                // The step key is the lowercased cell name, for example "naic.na.hedgecredit", and
                // the label is the name split into words and clipped to 60 characters.
                b.NotApplicable($"naic.na.{key.ToLowerInvariant()}", Clip(Words(key), 60),
                    $"Not used by the {FormulaName(formula)} formula, or not produced for this run.",
                    ExplanationFormat.Amount, cells: [key]);
            }
        }

        // The lookup runs after the not-applicable loop, so it finds the step tied to the ACL cell
        // whether a capital step or that loop added it; the null-forgiving operator expects such a
        // step to exist.
        b.Headline(b.Section.FindByCell(Names.AuthorizedControlLevelRbc)!.Key);
        return b.Build();
    }

    // ---------------------------------------------------------------------------------------
    // Shared steps
    // ---------------------------------------------------------------------------------------

    // The statutory balance sheet. The input mode decides the provenance text and whether capital
    // and surplus is shown as a calculation or as an input; the totals are the package's.
    private static void AddBalanceSheetSteps(ExplanationBuilder b, NaicRbcCalculationPackage pkg,
        ExplanationContext ctx)
    {
        NaicRbcSummary r = pkg.Summary;
        NaicStatutoryBalanceSheetResult ss = pkg.StatutoryBalanceSheet;
        // In line-items mode, capital and surplus is shown as admitted assets less liabilities,
        // and the reserve sources name the NAIC tab. In the other mode, it is an input taken from
        // the table, with a check note.
        bool fromTab = r.InputMode == NaicInputMode.LineItems;
        // Only lines whose status is complete are kept. They are used just for the asset-line
        // count in the source text; the amounts themselves come from the summary.
        IReadOnlyList<NaicStatutoryBalanceSheetLineResult> lines = [
            .. pkg.StatutoryBalanceSheetLines.Where(x => Complete(x.Status))];
        // Ordinary, deferred-tax and insurance-affiliate asset lines all count as asset lines.
        int assetLines = lines.Count(x => x.LineType is NaicStatutoryBalanceSheetLineType.Asset
            or NaicStatutoryBalanceSheetLineType.DeferredTaxAsset or NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset);
        RegulationReference reference = Regulation.Naic.StatutoryAccounting(null);

        b.Group("Statutory balance sheet", "US statutory (SAP) balance sheet: admitted assets " +
            "less liabilities gives capital and surplus.");

        string gross = b.Input("naic.bs.gross", "Gross statutory assets", r.StatutoryGrossAssets,
            cells: [Names.StatutoryGrossAssets],
            source: $"Sum of the statement amounts of the {assetLines:N0} asset lines (statutory balance-sheet table)",
            reference: reference);

        string nonAdmitted = b.Input("naic.bs.nonadmitted", "Non-admitted assets", r.StatutoryNonAdmittedAssets,
            cells: [Names.StatutoryNonAdmittedAssets],
            source: "Sum of the non-admitted amounts of the asset lines (statutory balance-sheet table)",
            reference: reference);

        // The 1 goes with the rounding note: the summary figure is in whole currency units, so it
        // can differ from the exact difference of the two inputs by rounding.
        string admitted = CalcR(b, "naic.bs.admitted", "Admitted assets", r.StatutoryAdmittedAssets,
            "{0}-{1}", [gross, nonAdmitted], ExplanationFormat.Amount,
            "Gross statutory assets − non-admitted assets", reference,
            [Names.StatutoryAdmittedAssets], "", null,
            1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");

        // These two inputs come from the balance-sheet result rather than the summary and carry no
        // cells, so they only feed the liabilities calculation.
        string reserves = b.Input("naic.bs.reserves", "Reserve liabilities", ss.ReserveLiabilities,
            source: "Sum of the reserve lines (statutory balance-sheet table)");
        string other = b.Input("naic.bs.other", "Other liabilities, AVR, IMR and DTL", ss.OtherLiabilities,
            source: "Sum of the other liability, asset valuation reserve, interest maintenance reserve and deferred tax liability lines");

        string liabilities = CalcR(b, "naic.bs.liabilities", "Statutory liabilities", r.StatutoryTotalLiabilities,
            "{0}+{1}", [reserves, other], ExplanationFormat.Amount,
            "Reserve liabilities + other liabilities", null,
            [Names.StatutoryTotalLiabilities], "", null,
            1, "Rounding to whole currency units",
            "The RBC forms are completed in whole currency units");

        if (fromTab)
        {
            // Both branches use the key "naic.bs.cs", so the step id stays the same whichever
            // input mode is used.
            CalcR(b, "naic.bs.cs", "Capital and surplus", r.StatutoryCapitalAndSurplus, "{0}-{1}",
                [admitted, liabilities], ExplanationFormat.Amount, "Admitted assets − statutory liabilities", reference,
                [Names.StatutoryCapitalAndSurplus], "", null,
                1, "Rounding to whole currency units",
                "The RBC forms are completed in whole currency units");
        }
        else
        {
            // The check amount appears only as a note; the shown capital and surplus is the table
            // line, even when it differs from admitted assets less liabilities.
            b.Input("naic.bs.cs", "Capital and surplus", r.StatutoryCapitalAndSurplus,
                cells: [Names.StatutoryCapitalAndSurplus],
                source: "Capital and surplus line of the statutory balance-sheet table",
                reference: reference,
                note: $"Check: admitted assets less liabilities = {Amount(ss.CalculatedCapitalAndSurplus)}.");
        }

        b.Input("naic.bs.avr", "Asset valuation reserve", r.StatutoryAssetValuationReserve,
            cells: [Names.StatutoryAssetValuationReserve],
            source: fromTab ? "NAIC tab, asset valuation reserve" : "Asset valuation reserve line of the statutory balance-sheet table");
        b.Input("naic.bs.imr", "Interest maintenance reserve", r.StatutoryInterestMaintenanceReserve,
            cells: [Names.StatutoryInterestMaintenanceReserve],
            source: fromTab ? "NAIC tab, interest maintenance reserve" : "Interest maintenance reserve line of the statutory balance-sheet table");
    }

    // Asset charges of every completed row, plus the bond size, concentration and hedging adjustments.
    private static void AddLifeAssetRiskSteps(ExplanationBuilder b, NaicRbcCalculationPackage pkg, int year)
    {
        NaicRbcSummary r = pkg.Summary;
        // Only completed charge rows are kept; they supply the row counts in the source texts,
        // while the amounts come from the summary.
        List<NaicAssetRiskChargeResult> supported = [
            .. pkg.AssetRiskCharges.Where(x => Complete(x.Status))];

        b.Group("Asset risk", "Asset charges of every completed NAIC asset row, plus the portfolio adjustments.");

        b.Input("naic.assets.exposure", "Statutory exposure charged", r.SupportedStatutoryExposure,
            cells: [Names.SupportedStatutoryExposure],
            source: $"Sum of the statutory exposure of {supported.Count:N0} completed NAIC asset rows (charge-only rows excluded)");

        string baseCharge = b.Input("naic.assets.base", "Asset charges before adjustments", r.BaseAssetRiskCharge,
            cells: [Names.BaseAssetRiskCharge],
            source: $"Sum of the charges of {supported.Count:N0} completed NAIC asset rows (NAIC asset charges table)");

        // The size-factor formula divides by the issuer count, so it is shown as a calculation
        // only when there is at least one issuer; otherwise the factor is shown as an input of 1.
        if (r.BondIssuerCount > 0)
        {
            string issuers = b.Input("naic.assets.issuers", "Eligible bond issuers", r.BondIssuerCount,
                format: ExplanationFormat.Count, source: "Distinct issuers of bonds eligible for the size factor",
                reference: Regulation.Naic.LifeBondSize(year));
            // Worked example with 120 issuers: 50 × 2.40 = 120, 50 × 1.53 = 76.5, 20 × 0.85 = 17
            // and nothing above 500, so 213.5 / 120 ≈ 1.779. A tolerance of 0.0005 is half a unit
            // in the third decimal.
            CalcR(b, "naic.assets.sizefactor", "Bond portfolio size factor", r.BondPortfolioSizeFactor,
                "(MIN({0},50)*2.4+MIN(MAX({0}-50,0),50)*1.53+MIN(MAX({0}-100,0),400)*0.85+MAX({0}-500,0)*0.82)/{0}",
                [issuers], ExplanationFormat.Factor,
                "Issuer-weighted factor: first 50 × 2.40, next 50 × 1.53, next 400 × 0.85, above 500 × 0.82, ÷ issuers",
                Regulation.Naic.LifeBondSize(year), [Names.BondPortfolioSizeFactor], "", null,
                0.0005, "Rounding to three decimals",
                "The size factor is rounded to three decimals");
        }
        else
        {
            b.Input("naic.assets.sizefactor", "Bond portfolio size factor", r.BondPortfolioSizeFactor,
                format: ExplanationFormat.Factor, source: "No eligible bond issuers, so the factor is 1",
                reference: Regulation.Naic.LifeBondSize(year), cells: [Names.BondPortfolioSizeFactor]);
        }

        // Each eligible bond adds its charge times (factor − 1); with a factor of 1.779, a bond
        // charged 1,000 adds 779.
        string adjustment = b.Input("naic.assets.bondsize", "Bond portfolio size adjustment",
            r.BondPortfolioAdjustment, cells: [Names.BondPortfolioAdjustment],
            source: "Sum over eligible bonds of charge × (size factor − 1)",
            reference: Regulation.Naic.LifeBondSize(year));

        string lr010 = b.Input("naic.assets.lr010", "Asset concentration (LR010)", r.AssetConcentrationCharge,
            cells: [Names.AssetConcentrationCharge],
            source: "Sum of the LR010 concentration charges of the ten largest eligible issuers",
            reference: Regulation.Naic.LifeAssetConcentration(year));

        string lr011 = b.Input("naic.assets.lr011", "Common-stock concentration (LR011)",
            r.CommonStockConcentrationCharge, cells: [Names.CommonStockConcentrationCharge],
            source: "Sum of the LR011 charges of the five largest eligible common-stock issuers",
            reference: Regulation.Naic.LifeCommonStockConcentration(year));

        // Hedging credits are negative amounts, so adding them in the total lowers the charge.
        string hedge = b.Input("naic.assets.hedge", "Hedging credits (LR014)", r.HedgeCredit,
            cells: [Names.HedgeCredit], source: "Sum of the hedging credits (negative amounts)",
            reference: Regulation.Naic.LifeHedgeCredit(year));

        // Worked example: 10,000 base + 779 size adjustment + 500 LR010 + 200 LR011 − 300 hedging
        // = 11,179. No rounding tolerance is given for this step.
        b.Calc("naic.assets.total", "Asset risk charge after adjustments", r.SupportedAssetCharge,
            "{0}+{1}+{2}+{3}+{4}", [baseCharge, adjustment, lr010, lr011, hedge], ExplanationFormat.Amount,
            "Charges + size adjustment + concentration + hedging credits",
            cells: [Names.SupportedAssetCharge],
            source: "");

        // Each of the three components gets its own input step, keyed by its lowercased enum name,
        // for example "naic.assets.c1o".
        foreach ((NaicRiskComponent component, string codeKey) in new[]
        {
            (NaicRiskComponent.C0, Names.C0AssetRiskCharge),
            (NaicRiskComponent.C1o, Names.C1oAssetRiskCharge),
            (NaicRiskComponent.C1cs, Names.C1csAssetRiskCharge)
        })
        {
            // The row count is used only in the source text; the amount comes from the summary and
            // already includes the component's adjustments.
            int rows = supported.Count(x => x.RiskComponent == component);
            // Any component other than C0 and C1o falls to the C1cs amount, which is right for the
            // three pairs listed above.
            double amount = component switch
            {
                NaicRiskComponent.C0 => r.C0AssetRiskCharge,
                NaicRiskComponent.C1o => r.C1oAssetRiskCharge,
                _ => r.C1csAssetRiskCharge
            };

            b.Input($"naic.assets.{component.ToString().ToLowerInvariant()}",
                $"{ComponentCode(component)} asset charges", amount,
                source: $"Charges of {rows:N0} completed rows in {ComponentCode(component)} plus their adjustments",
                cells: [codeKey]);
        }
    }

    /// <summary>
    /// Asset risk for the Property &amp; Casualty and Health formulas: one charge total from the
    /// shared asset rows, with issuer concentration already inside the row charges.
    /// </summary>
    private static void AddAdditionalAssetRiskSteps(ExplanationBuilder b, NaicRbcCalculationPackage pkg)
    {
        NaicRbcSummary r = pkg.Summary;
        // This counts completed rows of the shared asset table, not the life charge rows; the
        // count is used only in the source texts.
        int rows = pkg.Assets.Count(x => Complete(x.Status));
        b.Group("Asset risk", "Asset charges of every shared asset row (statutory value × factor, plus issuer concentration).");

        b.Input("naic.assets.exposure", "Statutory exposure charged", r.SupportedStatutoryExposure,
            cells: [Names.SupportedStatutoryExposure],
            source: $"Sum of the statutory values of {rows:N0} NAIC asset rows (NAIC asset charges table)");

        string baseCharge = b.Input("naic.assets.base", "Asset charges", r.BaseAssetRiskCharge,
            cells: [Names.BaseAssetRiskCharge],
            source: $"Sum of the charges of {rows:N0} NAIC asset rows, including issuer concentration");

        // The "{0}" formula makes the total a copy of the base charge, so the total step still has
        // an explanation that links back to its input.
        b.Calc("naic.assets.total", "Asset risk charge", r.SupportedAssetCharge, "{0}", [baseCharge],
            ExplanationFormat.Amount,
            "Same as the asset charges (no portfolio adjustments in this formula)", cells: [Names.SupportedAssetCharge]);
    }
}
