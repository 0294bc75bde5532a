/*
 * Writes one item's calculation sheets into a ClosedXML workbook, covering three sets of results:
 * Bermuda (BMA) interest rows, ALVIRIO/Solvency II values and ICS values. The BMA helpers write
 * live Excel formulas beside fixed copies of the application's results. `_bmaLive` maps each row
 * label to its sheet-qualified cell address, so a row can only reference rows written before it,
 * and the call order matters. The ALVIRIO and ICS writers list the application's captured values
 * as metrics and pick their sections by item type. They pass null rather than a fallback zero when
 * a result does not apply or is not calculated.
 */
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Builds the BMA interest rows for one item: base, down and up values feed two signed loss
    /// formulas, and the charge formula takes the larger loss. `reference` is the application's
    /// charge and is written as the fixed comparison value. `liability` flips the sign of both
    /// losses.
    /// </summary>
    private void BmaInterestFormula(ItemReportSheet page, double baseValue, double? downValue, double? upValue, double? reference, bool liability)
    {
        // With no application charge there is nothing to compare against, so no row is written at
        // all.
        if (!reference.HasValue) return;
        if (!downValue.HasValue || !upValue.HasValue)
        {
            // When a stressed value is missing, only the charge row is written. A reference within
            // 1e-12 of zero (say 3e-13) gets the literal formula "0". Any other reference gets a
            // null formula, so BmaFormulaRow writes only the fixed copy and registers no live
            // address.
            BmaFormulaRow(page, "Interest / liquidity charge", Math.Abs(reference.Value) <= 1e-12 ? "0" : null, reference, "Interest-rate effect.");
            return;
        }
        // GetValueOrDefault returns null when an earlier row has not registered this label. In
        // that case a fixed input row is written and whatever page.Input returns is used as the
        // reference in the formulas below.
        var baseRef = _bmaLive.GetValueOrDefault("Base value")
            ?? page.Input("Interest base value — fixed input", baseValue, MoneyUnit, _snapshot.BermudaValuation.Note);
        var downRef = _bmaLive.GetValueOrDefault("Interest-down value")
            ?? page.Input("Interest-down value — fixed input", downValue.Value, MoneyUnit, _snapshot.BermudaValuation.Note);
        var upRef = _bmaLive.GetValueOrDefault("Interest-up value")
            ?? page.Input("Interest-up value — fixed input", upValue.Value, MoneyUnit, _snapshot.BermudaValuation.Note);
        // Liabilities lose when the stressed value rises; assets lose when it falls. For an asset
        // with base 100 and down 110, the loss is 100-110 = -10, a gain. The C# reference repeats
        // the same arithmetic, so the difference column should show zero.
        BmaFormulaRow(page, "Interest down loss", Numeric(liability ? $"{downRef}-{baseRef}" : $"{baseRef}-{downRef}", baseRef, downRef), liability ? downValue.Value - baseValue : baseValue - downValue.Value,
            "Signed NAV loss: liabilities stressed minus base; assets base minus stressed. Gains are retained before the item-level adverse maximum.");
        BmaFormulaRow(page, "Interest up loss", Numeric(liability ? $"{upRef}-{baseRef}" : $"{baseRef}-{upRef}", baseRef, upRef), liability ? upValue.Value - baseValue : baseValue - upValue.Value,
            "Signed NAV loss; this is not a duration approximation or an effective factor.");
        // These lookups need the two rows above to have stored their addresses. BmaFormulaRow
        // stores an address only when Numeric returned a non-blank formula.
        var down = _bmaLive["Interest down loss"];
        var up = _bmaLive["Interest up loss"];
        // Worked case for an asset with base 100, down 110 and up 92: the losses are -10 and 8, so
        // MAX(0,-10,8) = 8. For a liability with the same values they are 10 and -8, giving a
        // charge of 10. The 0 inside MAX keeps two gains from producing a negative charge.
        BmaFormulaRow(page, "Interest / liquidity charge", Numeric($"MAX(0,{down},{up})", down, up), reference,
            "Max adverse change from the two direct Bermuda curve revaluations. Portfolio netting and hedge recognition are separate.");
    }

    /// <summary>
    /// Writes one BMA comparison row with the Excel formula in column B, the fixed application
    /// value in column C and their difference in column D. The row is skipped entirely when
    /// `reference` is null. A blank or null formula leaves column B without a formula and D empty,
    /// and no address is registered for the label.
    /// </summary>
    private void BmaFormulaRow(ItemReportSheet page, string label, string formula, double? reference, string note)
    {
        if (!reference.HasValue) return;
        // page.Row supplies the sheet row number. Every later cell write on this row is addressed
        // by it.
        var r = page.Row(label, null, reference, null);
        if (!string.IsNullOrWhiteSpace(formula))
        {
            page.Sheet.Cell(r, 2).FormulaA1 = formula;
            // The address is stored under the label with the sheet name in quotes. Later formulas
            // can then point at this cell, for example the charge formula referencing the two loss
            // rows.
            _bmaLive[label] = $"'{page.Sheet.Name}'!B{r}";
        }
        // Column C is set explicitly so that it holds the application value whatever page.Row
        // wrote there.
        page.Sheet.Cell(r, 3).Value = reference.Value;
        // IFERROR shows "n/a" instead of an Excel error when the live formula in B cannot
        // evaluate.
        if (!string.IsNullOrWhiteSpace(formula)) page.Sheet.Cell(r, 4).FormulaA1 = $"IFERROR(B{r}-C{r},\"n/a\")";
        // The format shows positives with separators, negatives in red parentheses and zero as
        // 0.00. It is applied to all three columns, even ones left empty.
        foreach (var column in new[] { 2, 3, 4 }) page.Sheet.Cell(r, column).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);0.00";
        if (!string.IsNullOrWhiteSpace(formula)) ItemReportSheet.Help(page.Sheet.Cell(r, 2), note);
        ItemReportSheet.Help(page.Sheet.Cell(r, 3), "Application value (fixed copy of the calculated result).");
    }

    /// <summary>
    /// Writes the Bermuda settings and portfolio FX figures as metrics, then lists every direct
    /// Bermuda curve point as a row.
    /// </summary>
    private void WriteBmaParameters(ItemReportSheet page)
    {
        page.Section("Bermuda settings", "Parameter", "Value", "Unit");
        page.Metric("Standard version", Bma.Summary.StandardVersion);
        page.Metric("Reporting currency", Run.ReportingCurrency);
        page.Metric(
            "Applied BSCR proxy factor",
            Bma.Summary.CurrencyRiskDetails.Proxy.AppliedFactor,
            "ratio",
            "Capital allocation factor, not an FX shock. The historical ratios, selection and any override are on the BMA FX Proxy sheet of the main results export.",
            "0.0000%;[Red](0.0000%);0.0000%");
        page.Metric("Proxy source", Bma.Summary.CurrencyRiskDetails.Proxy.Source);
        page.Metric("Portfolio net FX stress before proxy", Bma.Summary.NetFxStressBeforeProxy, MoneyUnit, "Full portfolio diagnostic, not item capital.");
        page.Metric("Portfolio effective capital-allocation adjustment", Bma.Summary.FxCapitalAllocationAdjustment, MoneyUnit,
            "Difference AFTER each currency's floor, not raw shock on allocated capital.");
        page.Metric("Portfolio final FX capital", Bma.Summary.DisplayCurrencyRisk, MoneyUnit,
            "Portfolio figure; the signed movements, allocated capital and floors are on the BMA FX Currency sheet of the main results export. Not an item allocation.");
        page.Gap();
        page.Section("Direct Bermuda curves", "Currency", "Scenario", "Tenor", "Rate", "Source");
        // Curve points are sorted by currency, then scenario, then tenor, so each currency's
        // scenarios appear together in tenor order.
        foreach (var point in Run.BermudaCurves.OrderBy(x => x.Currency).ThenBy(x => x.Scenario).ThenBy(x => x.TenorYears))
            page.Row(point.Currency, point.Scenario, point.TenorYears, point.Rate, point.Source);
    }

    /// <summary>
    /// Builds a short product description from the item's input type. A fund asset appends its fund
    /// id; a structured optional fixed-income asset that is not a fund appends its subtype; any
    /// other asset shows only its class. Input types not listed fall back to `_kind`.
    /// </summary>
    private string ProductLabel() => _input switch
    {
        AssetInput asset => asset.AssetClass + (asset.IsFund ? " / " + asset.FundId : asset.IsStructuredOptionalFixedIncome ? " / " + asset.StructuredSubtype : ""),
        LiabilityInput liabilityInput => liabilityInput.LiabilityClass + " / " + liabilityInput.InsuranceTerms.ProductArchetype,
        DerivativeInput derivative => derivative.DerivativeType,
        SecuritiesFinancingTransactionInput transaction => transaction.TransactionType,
        _ => _kind
    };

    /// <summary>
    /// Lists the captured ALVIRIO/Solvency II results for the item: valuation and rate stresses,
    /// then risk components, then analytics specific to the item type. These are fixed values, not
    /// formulas.
    /// </summary>
    private void WriteAlvirioValues(ItemReportSheet page)
    {
        page.Note("Excel values use the blue inputs on S2Workings. Application values are fixed copies of the calculated results. " +
            "An application value with n/a in Excel means that calculation is not exported; it does not mean zero risk. S2Calculation shows the full step-by-step Solvency II calculation.");
        page.Section("Valuation and rate stresses", "Measure", "Value", "Unit");
        // For liabilities the loss is the stressed BEL minus the base. For example, base BEL 100
        // and Up 104 gives -1*(100-104) = 4, a loss. For an asset with base 100 and Up 97,
        // 1*(100-97) = 3.
        var sign = Liability is null ? 1 : -1;
        page.Metric(Liability is null ? "Base value" : "Base BEL", AlvirioBase, MoneyUnit, "Captured calculation result. Not a portfolio total.");
        page.Metric("Interest-up value", AlvirioUp, MoneyUnit, "Captured ALVIRIO Up valuation, using the selected ALVIRIO curve scenario.");
        page.Metric("Interest-down value", AlvirioDown, MoneyUnit, "Captured ALVIRIO Down valuation, using the selected ALVIRIO curve scenario.");
        page.Metric("Signed interest-up NAV loss", sign * (AlvirioBase - AlvirioUp), MoneyUnit,
            Liability is null ? "Base minus Up; a negative loss is a gain." : "Up BEL minus Base BEL; a negative loss is a gain.");
        page.Metric("Signed interest-down NAV loss", sign * (AlvirioBase - AlvirioDown), MoneyUnit,
            Liability is null ? "Base minus Down; a negative loss is a gain." : "Down BEL minus Base BEL; a negative loss is a gain.");
        page.Metric("Standalone market SCR", Standalone, MoneyUnit, ItemOnly);
        page.Gap();
        page.Note("Risk components below keep the application's item-level treatment. Currency is a gross item diagnostic; concentration may be an allocation. Decompositions are not additional charges. Underwriting and counterparty-default risk are not allocated to items.");
        page.Section("Calculated risk components", "Component", "Value", "Unit");
        // The component with key "Coverage" is skipped. Each remaining component's note combines
        // its regulatory status and the item-only caveat through Coverage.
        foreach (var c in Components.Where(x => x.Key != "Coverage"))
            page.Metric(c.Component, c.Capital, MoneyUnit, Coverage(c.RegulatoryStatus, c.Key, "SolvencyCalculationEngine item breakdown", c.Note + " " + ItemOnly));
        // The Asset, Derivative and Sft sections appear only when that item view is non-null. Each
        // string list names the result values passed to Parameters for that section.
        if (Asset is { } a) { page.Gap(); page.Parameters("Calculated asset analytics", a.Result,
            ["SolvedValuationSpread", "AlvirioRating", "Cqs", "YieldToMaturity", "MacaulayDuration", "ModifiedDuration", "EffectiveDuration", "Convexity", "SpreadRiskDuration"], MoneyUnit); }
        if (Derivative is { } d)
        {
            page.Gap(); page.Parameters("Model price and reconciliation", d.Result, ["ModelBaseValueBeforeCalibration", "CalibrationAdjustmentBase"], MoneyUnit);
            // The credit-derivative and broader-derivative sections are checked separately, so a
            // derivative with both flags gets both sections.
            if (d.Input.IsCreditDerivative) page.Parameters("Credit-derivative spread results — not OTC counterparty capital", d.Result,
                ["PremiumLegBasePv", "ProtectionLegBasePv", "FairSpreadBps", "CreditSpreadWideningValue", "CreditSpreadTighteningValue", "CreditDerivativeSpreadScr", "CreditSpreadRiskMitigationExempt"], MoneyUnit);
            if (d.Input.IsBroaderDerivative) page.Parameters("Underlying and option results", d.Result,
                ["UnderlyingDeltaExposureBase", "ContractUnitExposureBase", "OptionDelta", "OptionGamma", "OptionVega", "EquityStressValue", "PropertyStressValue", "UnderlyingSpreadWideningValue"], MoneyUnit);
        }
        if (Sft is { } transaction)
        {
            page.Gap();
            page.Parameters("Financing and counterparty calculations", transaction.Result,
                ["AssetValue", "LiabilityValue", "ModelBaseValueBeforeCalibration", "CalibrationAdjustmentBase", "GrossCounterpartyExposure", "RiskAdjustedCollateral", "EligibleNettingLiability", "CounterpartyLgd", "CounterpartyPd", "IndicativeCounterpartyCapital", "PeakCollateralPosted", "PeakCollateralReceived"], MoneyUnit);
        }
    }

    /// <summary>
    /// Lists ICS results for the item using the first branch whose item and ICS result are both
    /// present. Whatever branch runs, it then writes the portfolio context section and the capital
    /// ratio, which are labelled as not being item charges.
    /// </summary>
    private void WriteIcsValues(ItemReportSheet page)
    {
        page.Note(
            "Excel results are shown next to the application's item values, never replaced by portfolio totals. " +
            "Partial but available values stay numeric; values that are not calculated stay n/a. ReportGuide gives the basis of each value and ICSCalculation the full step-by-step ICS calculation.");
        // Each branch needs both the item view and its ICS result. An asset without an ICS asset
        // row falls through to the later checks and, failing those, to the note in the final
        // branch.
        if (Asset is not null && IcsAsset is not null)
        {
            var aa = IcsAsset;
            var i = Coverage(aa.InterestAudit.Status, aa.InterestAudit.PricingMethod, aa.InterestAudit.Source, aa.InterestAudit.Note);
            var cr = Coverage(aa.CreditCalculationStatus, aa.CreditExposureClass, aa.CreditFactorReference, aa.CreditCalculationNote);
            page.Section("Valuation", "Measure", "Value", "Unit");
            page.Metric("Base value", aa.BaseValue, MoneyUnit, aa.CoverageNote);
            page.Gap();
            InterestValues(page, aa.BaseValue, aa.InterestAudit.MeanReversionValue, aa.InterestAudit.UpValue, aa.InterestAudit.DownValue, aa.DisplayInterestMeanLoss, aa.DisplayInterestUpLoss, aa.DisplayInterestDownLoss, aa.DisplayInterestCharge, i, false);
            NdsrValues(page, aa.NdsrAudit);
            page.Section("Factor risks and allocations", "Measure", "Value", "Unit");
            // A NotApplicable status turns the amount into null, so the row shows no value rather
            // than a zero charge.
            page.Metric("Equity level", aa.EquityCalculationStatus == IcsCalculationStatus.NotApplicable ? null : aa.EquityLevelCharge, MoneyUnit, aa.EquitySegment + ". " + aa.CoverageNote);
            page.Metric("Equity volatility", aa.EquityCalculationStatus == IcsCalculationStatus.NotApplicable ? null : aa.EquityVolatilityCharge, MoneyUnit, aa.EquitySegment + ". " + aa.CoverageNote);
            page.Metric("Real estate", aa.RealEstateCalculationStatus == IcsCalculationStatus.NotApplicable ? null : aa.RealEstateCharge, MoneyUnit, "Property price / look-through treatment. " + aa.CoverageNote);
            page.Metric("Currency — gross item diagnostic", aa.CurrencyCalculationStatus == IcsCalculationStatus.NotApplicable ? null : aa.CurrencyCharge, MoneyUnit, ItemOnly + " " + aa.CoverageNote);
            page.Metric("Credit", aa.DisplayCreditCharge, MoneyUnit, cr);
            page.Metric("Concentration — allocated amount", aa.ConcentrationCalculationStatus == IcsCalculationStatus.NotApplicable ? null : aa.ConcentrationCharge, MoneyUnit, aa.ConcentrationConnectedGroup + " " + aa.ConcentrationPropertyGroup + ". " + ItemOnly);
            page.Metric("Calculated component subtotal", aa.DisplayTotal, MoneyUnit, ItemOnly + " " + aa.CoverageNote);
        }
        else if (Liability is not null && IcsLiability is not null)
        {
            var li = IcsLiability;
            var ce = Coverage(li.CurrentEstimateStatus, li.ValuationMethod, li.AssignmentSource, li.ProjectionAssumptions + " " + li.CoverageNote);
            page.Section("Current estimate and reference BEL", "Measure", "Value", "Unit");
            page.Metric("Input BEL — reconciliation only", li.InputBaseBel, MoneyUnit, "This is not a target for an independent component projection.");
            page.Metric("Gross current estimate", li.DisplayCurrentEstimate, MoneyUnit, ce);
            page.Metric("CE minus input BEL", li.CurrentEstimateDifference, MoneyUnit, "Diagnostic difference only. Not automatically posted to capital or the aggregate balance sheet.");
            page.Gap();
            InterestValues(page, li.DisplayCurrentEstimate, li.MeanReversionValue, li.InterestUpValue, li.InterestDownValue, li.DisplayInterestMeanLoss, li.DisplayInterestUpLoss, li.DisplayInterestDownLoss, li.DisplayInterestCharge,
                Coverage(li.InterestCalculationStatus, li.ValuationMethod, li.AssignmentSource, li.CoverageNote), true);
            NdsrValues(page, li.NdsrAudit);
            page.Section("Other item results", "Measure", "Value", "Unit");
            page.Metric("Currency — gross item diagnostic", li.DisplayCurrencyCharge, MoneyUnit, ItemOnly);
            page.Metric("Insurance risk — explicitly allocated only", li.DisplayInsuranceRiskCharge, MoneyUnit,
                "No automatic allocation from portfolio/HRG insurance results. An absent allocation is n/a, not a missing portfolio module. " + li.CoverageNote);
        }
        else if (Derivative is not null && IcsDerivative is not null)
        {
            var dv = IcsDerivative;
            var i = Coverage(dv.InterestAudit.Status, dv.InterestAudit.PricingMethod, "Derivative revaluation audit", dv.InterestAudit.Note);
            page.Section("Valuation", "Measure", "Value", "Unit");
            page.Metric("Base MtM", dv.BaseValue, MoneyUnit, "Current reporting-currency MtM; zero MtM is not proof of zero risk.");
            page.Gap();
            // When the derivative's interest audit is unavailable, all three scenario values are
            // passed as null. The signed losses in InterestValues then come out null, while the
            // floored display losses are still shown.
            InterestValues(page, dv.BaseValue, dv.InterestAudit.Available ? dv.InterestAudit.MeanReversionValue : null,
                dv.InterestAudit.Available ? dv.InterestAudit.InterestUpValue : null,
                dv.InterestAudit.Available ? dv.InterestAudit.InterestDownValue : null,
                dv.DisplayInterestMeanLoss, dv.DisplayInterestUpLoss, dv.DisplayInterestDownLoss, dv.DisplayInterestCharge,
                i + " Multi-currency display values subtract summed single-currency movements; they are not simultaneous-stress prices. See ICSWorkings for each currency.", false);
            NdsrValues(page, dv.NdsrAudit);
            page.Section("Credit and other item results", "Measure", "Value", "Unit");
            page.Metric("Credit equivalent", dv.CreditAudit.CreditEquivalentAmount, MoneyUnit, Coverage(dv.CreditAudit.Status, dv.CreditAudit.Method, dv.CreditAudit.Source, dv.CreditAudit.Note));
            page.Metric("Credit charge", dv.DisplayCreditCharge, MoneyUnit, Coverage(dv.CreditAudit.Status, dv.CreditAudit.Method, dv.CreditAudit.FactorReference, dv.CreditAudit.Note));
            page.Metric("Currency — gross item diagnostic", dv.CurrencyCharge, MoneyUnit, ItemOnly + " " + dv.CoverageNote);
            // The equity row is added only when the underlying risk type matches "Equity / equity
            // index". It always carries a null amount, with a note explaining that no item-level
            // value exists.
            if (Same(Derivative.Input.BroaderTerms.UnderlyingRiskType, "Equity / equity index"))
                page.Metric("Equity — item revaluation unavailable", null, MoneyUnit, "The ICS equity revaluation of equity-sensitive derivatives is not available item by item. A supplied portfolio Equity total is not an item allocation. " + dv.CoverageNote);
            page.Metric("Calculated component subtotal", dv.DisplayTotal, MoneyUnit, ItemOnly + " " + dv.CoverageNote);
        }
        else if (Sft is not null && IcsSft is not null)
        {
            var sf = IcsSft;
            page.Section("Financing item values", "Measure", "Value", "Unit");
            page.Metric("Base value", sf.BaseValue, MoneyUnit, sf.CoverageNote);
            // If interest is unavailable, all four interest diagnostics are written as null rather
            // than as the stored losses.
            var interestAvailable = sf.InterestAvailable;
            page.Metric("Interest mean-reversion diagnostic", interestAvailable ? sf.InterestMeanReversionLoss : null, MoneyUnit, "Existing duration path, not full ICS repricing. " + sf.CoverageNote);
            page.Metric("Interest-up diagnostic", interestAvailable ? sf.InterestUpLoss : null, MoneyUnit, "Existing duration path. " + sf.CoverageNote);
            page.Metric("Interest-down diagnostic", interestAvailable ? sf.InterestDownLoss : null, MoneyUnit, "Existing duration path. " + sf.CoverageNote);
            page.Metric("Interest diagnostic", interestAvailable ? sf.InterestRateCharge : null, MoneyUnit, sf.CoverageNote);
            page.Metric("Currency — gross item diagnostic", sf.CurrencyCharge, MoneyUnit, ItemOnly + " " + sf.CoverageNote);
            page.Metric("Credit", sf.DisplayCreditCharge, MoneyUnit, "ICS Credit for securities financing is not available; Solvency II counterparty diagnostics are not an ICS substitute.");
        }
        else
        {
            // No figures are written here, so a missing ICS result never looks like a zero charge.
            page.Note("No ICS result row for the selected item was returned. Recalculate and check the classification/coverage inputs. No fallback zero has been exported.");
        }
        page.Gap();
        page.Section("Portfolio context — not item charges", "Measure", "Value", "Unit");
        // Market and Credit are always listed. Life, NonLife and Catastrophe appear only for
        // liability items. A module amount is shown only when its status is Complete.
        foreach (var m in Ics.Modules.Where(x => Same(x.Key, "Market") || Same(x.Key, "Credit") || (Liability is not null && (Same(x.Key, "Life") || Same(x.Key, "NonLife") || Same(x.Key, "Catastrophe")))))
            page.Metric("Portfolio " + m.Label, m.Status == IcsCalculationStatus.Complete ? m.Amount : null, MoneyUnit,
                Coverage(m.Status, m.Method, m.Source, (m.UsesSuppliedTotal ? "Supplied total replaces the calculated module result; item changes do not update it. " : "Calculated module result. ") + m.Note));
        // The label reads "indicative" only when no effective ratio exists but an indicative one
        // does. In every case the value is DisplayCapitalRatio, shown in percentage format.
        page.Metric(
            !Ics.Summary.HasEffectiveCapitalRatio && Ics.Summary.HasIndicativeCapitalRatio ? "Portfolio capital ratio (indicative)" : "Portfolio capital ratio",
            Ics.Summary.DisplayCapitalRatio,
            "ratio",
            Ics.Summary.CapitalRatioBasis + " " + Ics.Summary.CapitalRatioStatus,
            "0.0000%;[Red](0.0000%);0.0000%");
        page.Gap();
    }

    /// <summary>
    /// Writes the three ICS interest scenario values, their signed NAV losses against base `b`,
    /// then the floored losses and charge exactly as supplied. The same `help` text is attached to
    /// every row. Callers pass the scenario values in the order mean-reversion, up, down.
    /// </summary>
    private void InterestValues(ItemReportSheet p, double? b, double? mr, double? up, double? down, double? mrLoss, double? upLoss, double? downLoss, double? charge, string help, bool liability)
    {
        p.Section("Interest scenarios", "Measure", "Value", "Unit");
        p.Metric("MR value", mr, MoneyUnit, help);
        p.Metric("Level-up value", up, MoneyUnit, help);
        p.Metric("Level-down value", down, MoneyUnit, help);
        // As in the ALVIRIO section, a liability loss is the stressed value minus base. For base
        // 100 and up 104, sign -1 times (100-104) gives 4.
        var sign = liability ? -1d : 1d;
        // Lifted subtraction on nullable doubles gives null if either `b` or the scenario value is
        // null. The pattern then fails and the metric receives null instead of a computed loss.
        p.Metric("Signed MR NAV loss", b - mr is { } ml ? sign * ml : null, MoneyUnit, help + " Negative is a gain.");
        p.Metric("Signed level-up NAV loss", b - up is { } ul ? sign * ul : null, MoneyUnit, help + " Negative is a gain.");
        p.Metric("Signed level-down NAV loss", b - down is { } dl ? sign * dl : null, MoneyUnit, help + " Negative is a gain.");
        p.Metric("Floored MR loss diagnostic", mrLoss, MoneyUnit, help + " " + ItemOnly);
        p.Metric("Floored level-up loss diagnostic", upLoss, MoneyUnit, help + " " + ItemOnly);
        p.Metric("Floored level-down loss diagnostic", downLoss, MoneyUnit, help + " " + ItemOnly);
        p.Metric("Interest item diagnostic", charge, MoneyUnit, help + " " + ItemOnly);
        p.Gap();
    }
}
