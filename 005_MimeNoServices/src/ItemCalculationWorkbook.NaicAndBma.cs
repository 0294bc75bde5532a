/*
 * Writes the NAIC and Bermuda sections of a single item's calculation workbook with ClosedXML. The
 * NAIC methods show fixed application values, a live Excel recalculation of carrying value times
 * factor, and the scope and mapping parameters behind that factor. The Bermuda methods pick the
 * first non-null of BmaAsset, BmaLiability, BmaDerivative and BmaSft, in that order, and write
 * either its fixed values or its live workings. Input rows return cell references that are joined
 * into Excel formulas. Calculated cells are kept by label in _naicLive or _bmaLive. The Bermuda
 * subtotal is written only when every non-null component label already has an entry in _bmaLive.
 */
using System.Globalization;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook
{
    /// <summary>
    /// Precondition: NaicAsset must be set before this runs. The null-forgiving operator only
    /// silences the compiler, so a null result throws on the first member access.
    /// </summary>
    private void WriteNaicValues(ItemReportSheet page)
    {
        var result = NaicAsset!;
        page.Note("The 2025 NAIC formula uses the statutory carrying value and a factor selected from an approved, effective and verified factor pack. A shared asset may link to a detailed calculation so the exposure is charged only once. Application values are fixed copies of the calculated results; NAICWorkings recalculates the asset charge in Excel where an exposure and factor are available.");
        page.Section("NAIC asset result", "Measure", "Value", "Unit");
        page.Metric("Statutory carrying value", result.StatutoryCarryingValue, MoneyUnit, "Explicit statutory exposure; shared market value is not substituted.");
        // The factor is stored as a plain decimal but shown with the Percent format, so 0.015
        // appears as 1.5%.
        page.Metric("Asset charge factor", result.Factor, "decimal", result.FactorSource, ItemReportSheet.Percent);
        page.Metric("Supported asset charge", result.DisplayCharge, MoneyUnit, result.CoverageNote);
    }

    /// <summary>
    /// Builds the editable version of the NAIC charge. The exposure and factor are input cells, and
    /// the charge cell is an Excel formula over them, so edits recalculate in Excel without
    /// changing the application result kept beside them.
    /// </summary>
    private void WriteNaicWorkings(ItemReportSheet page)
    {
        var result = NaicAsset!;
        page.Note("Excel calculation: edit the blue statutory exposure and factor to see the 2025 asset charge recalculate. Detailed asset schedules and the complete RBC formula are in the main results workbook. The factor pack, classification and factor-key selection are fixed, and edits here do not change the application.");
        page.Section("Asset-charge arithmetic", "Measure", "Value", "Unit", "Application reference");
        // Input writes a row and returns the cell reference that the formula below multiplies.
        var exposure = page.Input("Statutory carrying value", result.StatutoryCarryingValue, MoneyUnit,
            "Explicit US statutory carrying value from the NAIC mapping row.");
        // The note records how the factor was chosen: an override flag takes precedence over the
        // table match described in the parameters sheet.
        var factor = page.Input("Selected asset factor", result.Factor, "decimal",
            result.UsesFactorOverride ? "Sourced factor override." : "Exact formula type / formula year / factor-key match.", ItemReportSheet.Percent);
        // The value column is left empty and filled by the formula below. DisplayCharge is passed
        // as the application reference, so Excel and application values sit on the same row for
        // comparison.
        var output = page.Row("Supported asset charge", null, MoneyUnit, result.DisplayCharge);
        // Column 2 is the value column. Numeric receives the formula text together with the two
        // references it depends on.
        page.Sheet.Cell(output, 2).FormulaA1 = Numeric(exposure + "*" + factor, exposure, factor);
        page.Sheet.Cell(output, 2).Style.NumberFormat.Format = ItemReportSheet.Money;
        // Column 4 holds the application reference. It gets the same money format so that both
        // figures display alike.
        page.Sheet.Cell(output, 4).Style.NumberFormat.Format = ItemReportSheet.Money;
        page.MarkCalculation(output, 2);
        // The reference uses column letter B to match column index 2 above. Other code can then
        // look up the live charge cell by its label.
        _naicLive["Supported asset charge"] = Ref(page, output, "B");
        page.Gap();
        // Each step pairs what the calculation resolves with the outcome on failure. Per the
        // notes, duplicate, missing, unapproved or unsourced inputs leave the result Partial
        // rather than failing the report.
        page.Steps(("Resolve one statutory mapping by shared AssetId.", "Duplicate or missing mappings remain Partial."),
            ("Resolve one approved factor pack by ID, formula type/year and valuation-date effectiveness; reconcile its SHA-256 fingerprint and change log.", "Draft, retired, expired, altered or unsourced packs remain Partial."),
            ("Resolve one enabled factor by exact FactorKey, unless a sourced override is supplied.", "Duplicate, invalid or unsourced factors remain Partial."),
            ("Multiply the statutory carrying value by the selected factor.", "This selected-item report does not reproduce run-level portfolio adjustments, TAC, ACL RBC or the capital ratio."));
    }

    private void WriteNaicParameters(ItemReportSheet page)
    {
        // Same precondition as the other NAIC writers: NaicAsset must be non-null. Naic and Run
        // are read alongside it for run-wide settings.
        var result = NaicAsset!;
        page.Section("Formula scope", "Parameter", "Value", "Source / note");
        page.Row("Formula type", NaicRbcFormulaTypes.Display(Naic.Summary.FormulaType), "Complete annual formula; this item page shows the linked asset charge");
        page.Row("Formula year", Naic.Summary.FormulaYear, Run.NaicRbcSettings.Source);
        page.Row("Factor pack", Naic.Summary.FactorPackId, "Version " + Naic.Summary.FactorPackVersion + "; " + Naic.Summary.FactorPackStatus);
        // The note column shows the SHA-256 actually computed over the factor table, next to the
        // integrity status, so a reader can compare the two.
        page.Row("Factor integrity", Naic.Summary.FactorPackIntegrityStatus, Naic.FactorPackAudit.ActualFactorTableSha256);
        page.Row("Statutory basis", Naic.Summary.StatutoryBasis, Run.NaicRbcSettings.Note);
        page.Gap();
        page.Section("Selected asset mapping", "Parameter", "Value", "Source / note");
        // Schedule, line, category and designation all cite the same ClassificationSource, because
        // they come from one statutory mapping row.
        page.Row("Statement schedule", result.StatementSchedule, result.ClassificationSource);
        page.Row("Statement line", result.StatementLine, result.ClassificationSource);
        page.Row("Asset category", result.AssetCategory, result.ClassificationSource);
        page.Row("Designation", result.Designation, result.ClassificationSource);
        page.Row("Factor key", result.FactorKey, result.FactorSource);
        page.Row("Factor selection", result.UsesFactorOverride ? "Sourced override" : "Versioned table match", result.FactorSource);
        // Status goes through ToString, so the enum member name appears as text in the sheet.
        page.Row("Calculation status", result.Status.ToString(), result.CoverageNote);
    }

    /// <summary>
    /// Writes fixed application figures for whichever Bermuda result exists. If all four are null,
    /// only the notes and the section header are written.
    /// </summary>
    private void WriteBmaValues(ItemReportSheet page)
    {
        page.Note("Application values are fixed copies of the calculated results. Excel values on BMAWorkings use the exported inputs and show any difference without forcing reconciliation.");
        page.Note("Portfolio currency risk (the net FX stress, the capital-allocation proxy and the final FX capital) is derived in the main results export on its BMA FX sheets. It is a portfolio figure and is not allocated to this item, so it is not repeated here.");
        page.Section("Bermuda item result", "Measure", "Value", "Unit");
        // Each `{ } x` pattern matches only a non-null value, so the nested defaults set the
        // priority: asset, then liability, then derivative, then BmaSft.
        switch (BmaAsset)
        {
            case { } asset:
                page.Metric("Base value", asset.BaseValue, MoneyUnit, "Shared balance-sheet value; the factor and currency charges use it.");
                page.Metric("Base value on the BMA curve", asset.InterestBaseValue, MoneyUnit, "Bermuda Base revaluation; the interest losses are measured from it.");
                page.Metric("Interest-up value", asset.InterestUpValue, MoneyUnit, "Bermuda Up revaluation; recalculated from the discounted schedule where available.");
                page.Metric("Interest-down value", asset.InterestDownValue, MoneyUnit, "Bermuda Down revaluation; recalculated from the discounted schedule where available.");
                page.Metric("BMA category", asset.BmaCategory);
                // A null rating becomes an empty string, and the invariant culture keeps the
                // number format the same regardless of machine locale.
                page.Metric("BSCR rating", asset.BscrRating?.ToString(CultureInfo.InvariantCulture) ?? "");
                page.Metric("Equity category", asset.EquityCategory);
                page.Metric("Fixed income charge", asset.FixedIncomeCharge, MoneyUnit, asset.FixedIncomeTooltip);
                page.Metric("Equity charge", asset.EquityCharge, MoneyUnit, asset.EquityTooltip);
                page.Metric("Interest down loss", asset.InterestDownLoss, MoneyUnit, asset.InterestTooltip);
                page.Metric("Interest up loss", asset.InterestUpLoss, MoneyUnit, asset.InterestTooltip);
                page.Metric("Interest / liquidity charge", asset.InterestRateCharge, MoneyUnit, asset.InterestTooltip);
                page.Metric("Gross currency sensitivity", asset.CurrencyCharge, MoneyUnit, asset.CurrencyTooltip);
                page.Metric("Concentration charge", asset.ConcentrationCharge, MoneyUnit, asset.ConcentrationTooltip);
                // The diagnostic is shown only for Complete results; any other status writes an
                // empty value instead of a partial total.
                page.Metric("Item risk diagnostic", asset.Status == BermudaCalculationStatus.Complete ? asset.DisplaySubtotal : null, MoneyUnit, ItemOnly); break;
            default:
                switch (BmaLiability)
                {
                    case { } liability:
                        page.Metric("Base value", liability.BaseValue, MoneyUnit, "Shared balance-sheet value; the factor and currency charges use it.");
                        page.Metric("Base value on the BMA curve", liability.InterestBaseValue, MoneyUnit, "Bermuda Base revaluation; the interest losses are measured from it.");
                        page.Metric("Interest-up value", liability.InterestUpValue, MoneyUnit, "Bermuda Up revaluation; recalculated from the discounted schedule where available.");
                        page.Metric("Interest-down value", liability.InterestDownValue, MoneyUnit, "Bermuda Down revaluation; recalculated from the discounted schedule where available.");
                        page.Metric("Equity charge", liability.EquityCharge, MoneyUnit, liability.EquityTooltip);
                        page.Metric("Interest down loss", liability.InterestDownLoss, MoneyUnit, liability.InterestTooltip);
                        page.Metric("Interest up loss", liability.InterestUpLoss, MoneyUnit, liability.InterestTooltip);
                        page.Metric("Interest / liquidity charge", liability.InterestRateCharge, MoneyUnit, liability.InterestTooltip);
                        page.Metric("Gross currency sensitivity", liability.CurrencyCharge, MoneyUnit, liability.CurrencyTooltip);
                        // Liabilities have no DisplaySubtotal used here, so the diagnostic is
                        // summed inline with nulls treated as zero. For example, equity null,
                        // interest 120 and currency 30 give 150.
                        page.Metric("Item risk diagnostic", liability.Status == BermudaCalculationStatus.Complete ? (liability.EquityCharge ?? 0) + (liability.InterestRateCharge ?? 0) + (liability.CurrencyCharge ?? 0) : null, MoneyUnit, ItemOnly); break;
                    default:
                        switch (BmaDerivative)
                        {
                            case { } derivative:
                                page.Metric("Base value", derivative.BaseValue, MoneyUnit, "Shared balance-sheet value; the factor and currency charges use it.");
                                page.Metric("Base value on the BMA curve", derivative.InterestBaseValue, MoneyUnit, "Bermuda Base revaluation; the interest losses are measured from it.");
                                page.Metric("Interest-up value", derivative.InterestUpValue, MoneyUnit, "Bermuda Up revaluation; recalculated from the discounted schedule where available.");
                                page.Metric("Interest-down value", derivative.InterestDownValue, MoneyUnit, "Bermuda Down revaluation; recalculated from the discounted schedule where available.");
                                page.Metric("BSCR rating", derivative.BscrRating?.ToString(CultureInfo.InvariantCulture) ?? "");
                                page.Metric("Equity category", derivative.EquityCategory);
                                page.Metric("Fixed income / credit spread", derivative.FixedIncomeCharge, MoneyUnit, derivative.FixedIncomeTooltip);
                                page.Metric("Equity charge", derivative.EquityCharge, MoneyUnit, derivative.EquityTooltip);
                                page.Metric("Interest down loss", derivative.InterestDownLoss, MoneyUnit, derivative.InterestTooltip);
                                page.Metric("Interest up loss", derivative.InterestUpLoss, MoneyUnit, derivative.InterestTooltip);
                                page.Metric("Interest / liquidity charge", derivative.InterestRateCharge, MoneyUnit, derivative.InterestTooltip);
                                page.Metric("Gross currency sensitivity", derivative.CurrencyCharge, MoneyUnit, derivative.CurrencyTooltip);
                                page.Metric("Concentration charge", derivative.ConcentrationCharge, MoneyUnit, derivative.ConcentrationTooltip);
                                // Derivatives use DisplaySubtotal like assets. Their row set also
                                // covers fixed income / credit spread and concentration, but not
                                // BMA category.
                                page.Metric("Item risk diagnostic", derivative.Status == BermudaCalculationStatus.Complete ? derivative.DisplaySubtotal : null, MoneyUnit, ItemOnly); break;
                            default:
                                switch (BmaSft)
                                {
                                    case { } sft:
                                        page.Metric("Base value", sft.BaseValue, MoneyUnit, "Shared balance-sheet value; the factor and currency charges use it.");
                                        page.Metric("Base value on the BMA curve", sft.InterestBaseValue, MoneyUnit, "Bermuda Base revaluation; the interest losses are measured from it.");
                                        page.Metric("Interest-up value", sft.InterestUpValue, MoneyUnit, "Bermuda Up revaluation; recalculated from the discounted schedule where available.");
                                        page.Metric("Interest-down value", sft.InterestDownValue, MoneyUnit, "Bermuda Down revaluation; recalculated from the discounted schedule where available.");
                                        page.Metric("Interest down loss", sft.InterestDownLoss, MoneyUnit, sft.InterestTooltip);
                                        page.Metric("Interest up loss", sft.InterestUpLoss, MoneyUnit, sft.InterestTooltip);
                                        page.Metric("Interest / liquidity charge", sft.InterestRateCharge, MoneyUnit, sft.InterestTooltip);
                                        page.Metric("Gross currency sensitivity", sft.CurrencyCharge, MoneyUnit, sft.CurrencyTooltip);
                                        // BmaSft results carry only interest and currency charges,
                                        // so the diagnostic adds those two, again counting null as
                                        // zero.
                                        page.Metric("Item risk diagnostic", sft.Status == BermudaCalculationStatus.Complete ? (sft.InterestRateCharge ?? 0) + (sft.CurrencyCharge ?? 0) : null, MoneyUnit, ItemOnly); break;
                                }
                                break;
                        }
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Writes the editable Bermuda workpapers. The valuation, factor and concentration sections
    /// come first, and the live arithmetic section follows, using the same type priority as
    /// WriteBmaValues.
    /// </summary>
    private void WriteBmaWorkings(ItemReportSheet page)
    {
        page.Note("Blue cells are inputs you can change. Regulatory classification, look-through selection, instrument cashflow generation and derivative scenario repricing are fixed unless shown below as a calculation.");
        WriteBmaValuation(page);
        WriteBmaFactorWorkpapers(page);
        WriteBmaConcentrationWorkpapers(page);
        page.Section("Live arithmetic", "Measure", "Excel input / calculation", "Application reference", "Difference");
        switch (BmaAsset)
        {
            case { } asset:
                BmaFixedBoundary(page, "Fixed income charge", asset.FixedIncomeCharge);
                BmaFixedBoundary(page, "Equity charge", asset.EquityCharge);
                // The interest formula falls back to BaseValue when no curve revaluation exists.
                // The last argument is false for assets, derivatives and BmaSft, and true only for
                // liabilities.
                BmaInterestFormula(page, asset.InterestBaseValue ?? asset.BaseValue, asset.InterestDownValue, asset.InterestUpValue, asset.InterestRateCharge, false);
                BmaExposureFactorFormula(page, "Gross currency sensitivity", asset.BaseValue, asset.CurrencyShock, asset.CurrencyCharge, "Exposure × applicable Bermuda currency shock.");
                BmaFixedBoundary(page, "Concentration charge", asset.ConcentrationCharge);
                // Labels passed to the subtotal must exactly match the labels used for the
                // component rows above. Otherwise the _bmaLive lookup fails and no subtotal is
                // written.
                BmaSubtotalFormula(page, asset.Status, ("Fixed income charge", asset.FixedIncomeCharge), ("Equity charge", asset.EquityCharge), ("Interest / liquidity charge", asset.InterestRateCharge), ("Gross currency sensitivity", asset.CurrencyCharge), ("Concentration charge", asset.ConcentrationCharge)); break;
            default:
                switch (BmaLiability)
                {
                    case { } liability:
                        // The equity row is skipped when the charge is null. An exactly zero
                        // charge gets a literal "0" formula; any other value is passed with no
                        // formula.
                        if (liability.EquityCharge != null) BmaFormulaRow(page, "Equity charge", liability.EquityCharge.Value == 0 ? "0" : null, liability.EquityCharge, "Liability equity effect.");
                        BmaInterestFormula(page, liability.InterestBaseValue ?? liability.BaseValue, liability.InterestDownValue, liability.InterestUpValue, liability.InterestRateCharge, true);
                        BmaExposureFactorFormula(page, "Gross currency sensitivity", liability.BaseValue, liability.CurrencyShock, liability.CurrencyCharge, "Exposure × applicable Bermuda currency shock.");
                        BmaSubtotalFormula(page, liability.Status, ("Equity charge", liability.EquityCharge), ("Interest / liquidity charge", liability.InterestRateCharge), ("Gross currency sensitivity", liability.CurrencyCharge)); break;
                    default:
                        switch (BmaDerivative)
                        {
                            case { } derivative:
                                // The live credit-spread formula needs both scenario contributions
                                // and the captured charge. If any is missing, the captured result
                                // is shown with no formula.
                                if (derivative.CreditSpreadUpContribution != null && derivative.CreditSpreadDownContribution != null && derivative.FixedIncomeCharge != null)
                                {
                                    var up = page.Input("Credit spread-up contribution", derivative.CreditSpreadUpContribution.Value, MoneyUnit, "Scenario contribution from the application (fixed input); edit it to test the maximum.");
                                    var down = page.Input("Credit spread-down contribution", derivative.CreditSpreadDownContribution.Value, MoneyUnit, "Scenario contribution from the application (fixed input); edit it to test the maximum.");
                                    // MAX with 0 floors the charge. For example, an up
                                    // contribution of -50 and a down of 80 give 80; if both are
                                    // negative the charge is 0.
                                    BmaFormulaRow(page, "Fixed income / credit spread", $"MAX(0,{up},{down})", derivative.FixedIncomeCharge, "Max of the two exported signed scenario contributions.");
                                }
                                else BmaFormulaRow(page, "Fixed income / credit spread", null, derivative.FixedIncomeCharge, "Captured Bermuda fixed-income result.");
                                // The first equity branch uses contract revaluation when a
                                // stressed value was captured. The second uses the factor path
                                // when the underlying exposure is non-zero beyond 1e-12. Otherwise
                                // the captured result is shown.
                                if (derivative.EquityCharge != null && derivative.EquityUsesContractRevaluation && derivative.EquityStressedValue != null)
                                {
                                    var baseValue = page.Input("Equity base value", derivative.BaseValue, MoneyUnit, "Captured Bermuda base value.");
                                    var stressedValue = page.Input("Equity stressed value", derivative.EquityStressedValue.Value, MoneyUnit, "Captured contract revaluation under the Bermuda equity shock.");
                                    // A risk-mitigating contract keeps a negative difference;
                                    // other contracts are floored at zero. For example, base 1000
                                    // and stressed 850 give 150. Base 1000 and stressed 1100 give
                                    // -100 when mitigating, or 0 when not.
                                    var equityValueFormula = derivative.RiskMitigating ? $"{baseValue}-{stressedValue}" : $"MAX(0,{baseValue}-{stressedValue})";
                                    BmaFormulaRow(page, "Equity charge", equityValueFormula, derivative.EquityCharge, "Base value less stressed value.");
                                }
                                else if (derivative.EquityCharge != null && derivative.EquityFactor != null && Math.Abs(derivative.UnderlyingExposure) > 1e-12)
                                    BmaSignedExposureFactorFormula(page, "Equity charge", derivative.UnderlyingExposure, derivative.EquityFactor.Value, derivative.EquityCharge, derivative.RiskMitigating, "Underlying exposure × Bermuda equity factor.");
                                else BmaFormulaRow(page, "Equity charge", null, derivative.EquityCharge, "Captured Bermuda equity result.");
                                BmaInterestFormula(page, derivative.InterestBaseValue ?? derivative.BaseValue, derivative.InterestDownValue, derivative.InterestUpValue, derivative.InterestRateCharge, false);
                                // Derivative currency risk is built from per-currency components
                                // rather than one exposure and shock.
                                BmaDerivativeCurrencyFormula(page, derivative);
                                BmaFixedBoundary(page, "Concentration charge", derivative.ConcentrationCharge);
                                BmaSubtotalFormula(page, derivative.Status, ("Fixed income / credit spread", derivative.FixedIncomeCharge), ("Equity charge", derivative.EquityCharge), ("Interest / liquidity charge", derivative.InterestRateCharge), ("Gross currency sensitivity", derivative.CurrencyCharge), ("Concentration charge", derivative.ConcentrationCharge)); break;
                            default:
                                switch (BmaSft)
                                {
                                    case { } sft:
                                        BmaInterestFormula(page, sft.InterestBaseValue ?? sft.BaseValue, sft.InterestDownValue, sft.InterestUpValue, sft.InterestRateCharge, false);
                                        BmaExposureFactorFormula(page, "Gross currency sensitivity", sft.BaseValue, sft.CurrencyShock, sft.CurrencyCharge, "Exposure × applicable Bermuda currency shock.");
                                        BmaSubtotalFormula(page, sft.Status, ("Interest / liquidity charge", sft.InterestRateCharge), ("Gross currency sensitivity", sft.CurrencyCharge)); break;
                                }
                                break;
                        }
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Adds a live total over the component cells already written. It writes nothing unless the
    /// status is Complete.
    /// </summary>
    private void BmaSubtotalFormula(ItemReportSheet page, BermudaCalculationStatus status, params (string Label, double? Value)[] components)
    {
        if (status != BermudaCalculationStatus.Complete)
        {
            return;
        }

        // Null components are dropped, so only captured charges enter both the Excel sum and the
        // reference total.
        var live = components.Where(x => x.Value != null).ToList();
        // With no captured components, or any component lacking a live cell, no row is written.
        // This also means the subtotal must follow its component rows.
        if (live.Count == 0 || live.Any(x => !_bmaLive.ContainsKey(x.Label)))
        {
            return;
        }

        var refs = live.Select(x => _bmaLive[x.Label]).ToArray();
        // The references are joined with "+". For example, interest 120 and currency 30 produce a
        // two-term formula whose reference total is 150.
        var sum = Numeric(string.Join("+", refs), refs);
        BmaFormulaRow(page, "Item risk diagnostic", sum, live.Sum(x => x.Value!.Value), "Sum of the supported item-level Bermuda market-risk components.");
    }

    /// <summary>
    /// Writes exposure and factor inputs and a floored product formula. A null reference writes
    /// nothing.
    /// </summary>
    private void BmaExposureFactorFormula(ItemReportSheet page, string label, double exposure, double? factor, double? reference, string note)
    {
        if (reference == null)
        {
            return;
        }

        // With no factor there is nothing to multiply. A zero row is written only when the
        // captured charge is within 1e-12 of zero; otherwise the row is left out.
        if (factor == null)
        {
            if (Math.Abs(reference.Value) <= 1e-12)
            {
                BmaFormulaRow(page, label, "0", reference, note);
            }
            return;
        }

        var exposureRef = page.Input(label + " — exposure", exposure, MoneyUnit, note);
        var factorRef = page.Input(label + " — factor", factor.Value, "decimal", note, ItemReportSheet.Percent);
        // ABS makes the charge independent of the exposure's sign, and MAX floors a negative
        // factor's result at 0. For example, exposure -2,000,000 with factor 0.05 gives 100,000.
        BmaFormulaRow(page, label, $"MAX(0,ABS({exposureRef})*{factorRef})", reference, note);
    }

    /// <summary>
    /// Like BmaExposureFactorFormula, but the exposure keeps its sign. The signed flag decides
    /// whether a negative product is kept or floored at zero.
    /// </summary>
    private void BmaSignedExposureFactorFormula(ItemReportSheet page, string label, double exposure, double factor, double? reference, bool signed, string note)
    {
        if (reference == null)
        {
            return;
        }

        var exposureRef = page.Input(label + " — exposure", exposure, MoneyUnit, note);
        var factorRef = page.Input(label + " — factor", factor, "decimal", note, ItemReportSheet.Percent);
        // The derivative equity caller passes RiskMitigating as the signed flag. For example,
        // exposure -500 and factor 0.3 give -150 when signed, or 0 otherwise.
        var value = signed ? exposureRef + "*" + factorRef : $"MAX(0,{exposureRef}*{factorRef})";
        BmaFormulaRow(page, label, value, reference, note);
    }

    /// <summary>
    /// Rebuilds the derivative's gross currency figure from its captured per-currency exposures and
    /// shocks. It writes nothing when the charge is null.
    /// </summary>
    private void BmaDerivativeCurrencyFormula(ItemReportSheet page, BermudaDerivativeChargeResult derivative)
    {
        if (derivative.CurrencyCharge == null)
        {
            return;
        }

        // An empty component list means no foreign-currency exposure, so a literal zero row stands
        // in for the sum.
        if (derivative.CurrencyComponents.Count == 0)
        {
            BmaFormulaRow(page, "Gross currency sensitivity", "0", derivative.CurrencyCharge, "No foreign-currency exposure.");
            return;
        }

        var terms = new List<string>();
        // Numbering starts at 1 and keeps labels distinct even if two components share a currency.
        var index = 1;
        foreach (var component in derivative.CurrencyComponents)
        {
            var exposure = page.Input($"Currency {index} {component.Currency} — exposure", component.Exposure, MoneyUnit, "Captured derivative currency exposure.");
            var shock = page.Input($"Currency {index} {component.Currency} — shock", component.Shock, "decimal", "Applicable Bermuda currency shock.", ItemReportSheet.Percent);
            // Each term uses the absolute exposure, so long and short positions both add. For
            // example, -400 and 200 with shock 0.25 give 100 + 50 = 150. No MAX floor is applied
            // to the sum.
            terms.Add("ABS(" + exposure + ")*" + shock);
            index++;
        }

        BmaFormulaRow(page, "Gross currency sensitivity", string.Join("+", terms), derivative.CurrencyCharge, "Sum of absolute currency exposures × applicable shocks.");
    }
}
