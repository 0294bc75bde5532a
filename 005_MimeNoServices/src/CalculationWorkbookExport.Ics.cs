/*
 * Lays out the ICS parts of an item calculation workbook. Each method writes a section of model
 * inputs onto the parameter sheet p, builds Excel formulas over those input cells with Numeric,
 * and binds them as named results on the values sheet. _icsLive maps keys to cells already
 * computed by linked workings; where a key is present, that live cell replaces the fixed input.
 * IcsSubtotal reads back the results the other methods bound, through HasLiveResult and
 * ResultCell, so it must run after them; any label not yet bound becomes a fixed application
 * amount instead.
 */
using ClosedXML.Excel;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook
{
    // Long ICS decompositions live here so the core item exporter stays focused.
    private void NdsrFormulas(ItemReportSheet values, ItemReportSheet p, string baseCell,
        IcsNdsrAuditRow audit)
    {
        p.Section("Active NDSR price and recognition inputs",
            "Parameter", "Value", "Unit");
        if (Asset is not null)
        {
            // Only for assets is the caller's base cell replaced, by a live linked NDSR base if
            // one exists or else by a fixed input of the audit base value; for other items the
            // passed baseCell is kept.
            baseCell = _icsLive.GetValueOrDefault("NdsrBase")
                ?? p.Input("NDSR model base value (fixed input)", audit.BaseValue, MoneyUnit,
                    "NDSR Base used by the spread revaluation, not the shared market value.",
                    "#,##0.00;[Red](#,##0.00);0.00");
        }
        // Defensively preserve the engine model on a non-standard construction: no applied
        // factor (e.g. an unexpected liability path) still defaults to a full benefit.
        string factor = p.Input("Applied NDSR benefit factor", audit.AppliedBenefitFactor ?? (Derivative is null ? 1 : null),
            "fraction", "Recognition factor selected by the model. Eligibility and maturity decisions are fixed; editing does not reassess them.",
            "0.0000%;[Red](0.0000%);0.0000%");
        // Returns the renewal cost only when all three hold: the derivative has renewal
        // recognised, its maturity is at least 0.25 years (1E-10 tolerance so exactly 0.25
        // qualifies), and the applied factor is positive and not NaN; otherwise 0. For example,
        // maturity 0.2 years gives 0, and a null factor also gives 0 because the pattern does not
        // match.
        double RenewalBasis()
        {
            // The `!= true` test also covers a null Derivative, which makes this return 0 without
            // reading Derivative.Input.
            if (Derivative?.Input.IcsNdsr.RenewalRecognised != true
                || DerivativeValuation.MaturityYears(Run, Derivative.Input) < 0.25 - 1E-10
                || audit.AppliedBenefitFactor is not (> 0 and not double.NaN)) return 0;
            return Derivative.Input.IcsNdsr.RenewalCostBase;
        }
        string cost = p.Input("Applied NDSR renewal cost", RenewalBasis(), MoneyUnit,
            "Renewal decision held fixed. On a gain, recognised loss = raw loss × factor + cost; the cost is not capped.",
            "#,##0.00;[Red](#,##0.00);0.00");
        // Runs the same price-to-loss chain once for the up stress and once for the down stress.
        foreach (var (key, label, stressed, rawOutput, outputLabel) in new[]
        {
            ("NdsrUp", "NDSR up value", audit.UpValue, "Raw signed NDSR up loss",
                "Recognised signed NDSR up loss"),
            ("NdsrDown", "NDSR down value", audit.DownValue, "Raw signed NDSR down loss",
                "Recognised signed NDSR down loss")
        })
        {
            string price = p.Input($"{(key == "NdsrUp" ? "NDSR up" : "NDSR down")} price (fixed input)", stressed,
                MoneyUnit,
                "Spread-stressed price from the model, held fixed unless a matching cashflow calculation is linked on Values.",
                "#,##0.00;[Red](#,##0.00);0.00");
            // When a matching cashflow calculation is linked, its live cell is bound on Values and
            // price is repointed to that result, so the loss formulas below follow the linked
            // calculation rather than the fixed input.
            if (_icsLive.TryGetValue(key, out string? linked))
            {
                values.BindResult(label, linked, FixedSchedule);
                price = values.ResultCell(label);
            }
            // Assets with look-through charges get only the price inputs; no raw or recognised
            // loss is bound for them here.
            if (Asset is not null && IcsAsset?.LookThroughCharges.Count > 0) continue;
            // Sign convention: loss is positive when value falls for assets and derivatives (base
            // − price) and when it rises for liabilities (price − base). Asset base 100 with up
            // price 96 gives 4; liability base 100 with price 104 also gives 4.
            values.BindResult(rawOutput, Numeric(Liability is not null ? $"{price}-{baseCell}" : $"{baseCell}-{price}", price, baseCell),
                _icsLive.ContainsKey(key) ? FixedSchedule : FixedPrices);
            string raw = values.ResultCell(rawOutput);
            // Non-derivatives use the raw loss unchanged. For derivatives a loss (raw ≥ 0) passes
            // through and a gain is scaled by the factor, plus the cost when the factor is
            // positive: raw −10, factor 0.5, cost 2 gives −3. A factor outside 0–1 or a negative
            // cost yields "n/a".
            string output = Derivative is null ? raw : Numeric(
                $"IF(AND({factor}>=0,{factor}<=1,{cost}>=0),IF({raw}>=0,{raw},{raw}*{factor}+IF({factor}>0,{cost},0)),\"n/a\")",
                raw, factor, cost);
            values.BindResult(outputLabel, output, "Recognition arithmetic; eligibility fixed");
        }
        // Combines the two recognised losses into the "NDSR item diagnostic" result, which
        // IcsSubtotal picks up as a live component.
        MaxResults(values, "NDSR item diagnostic", "Recognised signed NDSR up loss",
            "Recognised signed NDSR down loss");
        p.Gap();
    }

    private void IcsAssetFactors(ItemReportSheet values, ItemReportSheet p, IcsAssetChargeResult a,
        string baseCell)
    {
        p.Section("Active ICS factor inputs", "Parameter", "Value", "Unit");
        // The direct factor path runs only for items without look-through charges; funds go to
        // IcsFundCredit instead.
        if (a.LookThroughCharges.Count == 0)
        {
            string exposure = p.Input("Credit exposure input", a.CreditExposure, MoneyUnit,
                a.CreditCalculationNote, "#,##0.00;[Red](#,##0.00);0.00");
            string factor = p.Input("Selected Credit factor", a.CreditFactor, "fraction",
                $"{a.CreditFactorReference}. Rating, maturity, mortgage and mitigation selection are fixed.", "0.0000%;[Red](0.0000%);0.0000%");
            // MAX(0, …) floors the charge at zero, so a negative exposure contributes nothing.
            values.BindResult("Credit", Numeric($"MAX(0,{exposure}*{factor})", exposure, factor), FixedSelection);
            string eq = p.Input("Equity exposure input", a.EquityExposure, MoneyUnit,
                "Equity exposure from the model. No volatility pricing is implied.", "#,##0.00;[Red](#,##0.00);0.00");
            string factorEq = p.Input("Selected Equity level factor", a.EquityLevelStress, "fraction",
                $"{a.EquitySegment}; segment, rating and dampener selection are fixed.", "0.0000%;[Red](0.0000%);0.0000%");
            values.BindResult("Equity level", Numeric($"MAX(0,{eq}*{factorEq})", eq, factorEq), FixedSelection);
            var classification = Run.IcsAssetClassifications.FirstOrDefault(x => Same(x.AssetId, _id));
            // && binds tighter than ||, so both alternatives require that no-look-through equity
            // was not applied: either the classification gives a positive real-estate exposure or
            // the asset class contains "property" in any case.
            if (!a.NoLookThroughEquityApplied && classification?.RealEstateExposure is > 0
                || !a.NoLookThroughEquityApplied && Asset.Input.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase))
            {
                // The override exposure is used where supplied; otherwise the input starts as the
                // absolute current value.
                string re = p.Input("Real-estate exposure input", classification?.RealEstateExposure ?? Math.Abs(a.BaseValue),
                    MoneyUnit, "Real-estate exposure: the classification override where supplied, otherwise the absolute current value.",
                    "#,##0.00;[Red](#,##0.00);0.00");
                // Without an override the input cell is rewritten as ABS(baseCell) so it tracks
                // the base; the text after '!' is the bare address, e.g. "'Sheet'!B7" becomes
                // "B7".
                if (classification?.RealEstateExposure is null) p.Sheet.Cell(re[(re.IndexOf('!') + 1)..]).FormulaA1 = Numeric($"ABS({baseCell})", baseCell);
                string factorRe = p.Input("Selected real-estate factor", 0.25, "fraction", "ICS real-estate factor.",
                    "0.0000%;[Red](0.0000%);0.0000%");
                // A negative real-estate exposure shows "n/a" instead of a charge.
                values.BindResult("Real estate", Numeric($"IF({re}>=0,{re}*{factorRe},\"n/a\")", re, factorRe), FixedSelection);
            }
        }
        p.Gap();
        if (a.LookThroughCharges.Count > 0) IcsFundCredit(values, p, a);
    }

    private static void IcsFundCredit(ItemReportSheet values, ItemReportSheet p, IcsAssetChargeResult a)
    {
        // Data rows start two below the row Section returns. Columns are A underlying id, B
        // exposure, C factor, D Excel credit, E application amount, F difference.
        int first = p.Section("Active owned-underlying Credit calculation", "Underlying", "Owned Credit exposure",
            "Selected factor", "Excel Credit", "Application reference", "Difference") + 2;
        foreach (var row in a.LookThroughCharges)
        {
            // A row counts as selected when Credit is not applicable or both exposure and factor
            // are present; a missing factor is left unavailable rather than read as zero.
            bool selected = row.CreditStatus == IcsCalculationStatus.NotApplicable
                || row.CreditExposure.HasValue && row.CreditFactor.HasValue;
            int r = p.Row(row.UnderlyingAssetId, row.CreditExposure, row.CreditFactor, null,
                selected ? row.CreditCharge : null, null);
            p.MarkInput(r, 2, "Already owned/scaled Credit exposure. Do not multiply ownership twice.");
            p.MarkInput(r, 3, "Factor selected for the underlying. Missing means unavailable, not zero.");
            // Only selected rows get a formula in D; other rows keep D blank so the COUNT check
            // below can detect them.
            if (selected) p.Sheet.Cell(r, 4).FormulaA1 = Numeric($"MAX(0,B{r}*C{r})", $"B{r}", $"C{r}");
            // F shows the Excel credit minus the application amount for each underlying, so a
            // mismatch is visible row by row.
            p.Sheet.Cell(r, 6).FormulaA1 = Numeric($"D{r}-E{r}", $"D{r}", $"E{r}");
            p.Sheet.Cell(r, 3).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%";
        }
        int last = first + a.LookThroughCharges.Count - 1;
        string range = $"'{p.Sheet.Name}'!D{first}:D{last}";
        // The sum is published only if every D cell is numeric; with 3 underlyings and 2 numbers
        // COUNT is 2, not 3, so the result is "n/a".
        values.BindResult("Credit", $"IF(COUNT({range})={last - first + 1},SUM({range}),\"n/a\")",
            "Sum of owned underlying exposure × factor");
        p.Gap();
    }

    private void IcsDerivativeFactors(ItemReportSheet values, ItemReportSheet p, IcsDerivativeChargeResult d)
    {
        var a = d.CreditAudit;
        // When both the live equivalent and the live charge exist, they are bound directly and
        // every fixed input below is skipped.
        if (_icsLive.TryGetValue("Credit:Equivalent", out string? equivalent)
            && _icsLive.TryGetValue("Credit:Charge", out string? charge))
        {
            values.BindResult("Credit equivalent", equivalent, "CEM / full-notional derivation on ICSWorkings");
            values.BindResult("Credit charge", charge,
                "Notional → add-on/PFE → replacement cost → credit equivalent → selected Credit factor");
            return;
        }
        p.Section("Active derivative Credit inputs", "Parameter", "Value", "Unit");
        string replacement = p.Input("Replacement cost input", a.ReplacementCost, MoneyUnit,
            "Replacement cost from the model; enforceability, netting and MtM are not recalculated.", "#,##0.00;[Red](#,##0.00);0.00");
        string pfe = p.Input("Potential future exposure input", a.PotentialFutureExposure, MoneyUnit,
            "PFE from the model, held fixed. It allows for reset dates, multiple exchanges and adjusted add-ons, so it is not notional × the table factor.",
            "#,##0.00;[Red](#,##0.00);0.00");
        // This fixed equivalent is the fallback used by the charge formula when the
        // replacement-cost route below does not apply.
        string ce = p.Input("Credit equivalent input — specialised route", a.CreditEquivalentAmount, MoneyUnit,
            "Used only for credit-protection or specialised routes without replacement-cost + PFE inputs.", "#,##0.00;[Red](#,##0.00);0.00");
        string factor = p.Input("Selected derivative Credit factor", a.Factor, "fraction",
            $"{a.FactorReference}; counterparty and maturity selection are fixed.",
            "0.0000%;[Red](0.0000%);0.0000%");
        // Non-credit derivatives with both replacement cost and PFE derive the equivalent as their
        // sum and repoint ce to it. RC 50 plus PFE 30 gives 80; a 2% factor then gives a 1.6
        // charge.
        if (!Derivative!.Input.IsCreditDerivative
            && a.ReplacementCost.HasValue && a.PotentialFutureExposure.HasValue)
        {
            values.BindResult("Credit equivalent", Numeric($"{replacement}+{pfe}", replacement, pfe),
                "Replacement cost + fixed PFE");
            ce = values.ResultCell("Credit equivalent");
        }
        // The charge is floored at zero, like the asset Credit charge.
        values.BindResult("Credit charge", Numeric($"MAX(0,{ce}*{factor})", ce, factor), FixedSelection);
        p.Gap();
    }

    private static void IcsSftFormulas(ItemReportSheet values, ItemReportSheet p, string baseCell,
        IcsSftChargeResult s)
    {
        p.Section("Active SFT duration approximation", "Parameter", "Value", "Unit");
        string duration = p.Input("Interest duration input", s.InterestDurationYears, "years",
            "Fixed duration approximation; the financing cashflows are not regenerated.",
            "0.00000000;[Red](0.00000000);0.00000000");
        foreach (var (label, delta) in new[]
        {
            ("Interest mean-reversion diagnostic", s.MeanRateDelta),
            ("Interest-up diagnostic", s.UpRateDelta),
            ("Interest-down diagnostic", s.DownRateDelta)
        })
        {
            string rate = p.Input(label + " — rate delta", delta, "fraction",
                "Scenario rate change. Curve construction is fixed.", "0.0000%;[Red](0.0000%);0.0000%");
            // Each scenario charge is base × duration × rate delta, floored at zero: 1,000,000 ×
            // 2.5 × 1% gives 25,000, and a negative delta gives 0.
            values.BindResult(label, Numeric($"MAX(0,{baseCell}*{duration}*{rate})", baseCell, duration, rate),
                "Duration approximation; not full cashflow repricing");
        }
        // The three scenario results are combined through MaxResults under "Interest diagnostic".
        MaxResults(values, "Interest diagnostic", "Interest mean-reversion diagnostic",
            "Interest-up diagnostic",
            "Interest-down diagnostic");
        p.Gap();
    }

    private void IcsCurrencyFormula(ItemReportSheet values, ItemReportSheet p, string baseCell)
    {
        // A reporting-currency item gets 0. Otherwise the stress is read from the one entry whose
        // foreign currency matches and whose reporting currency is blank or matches; no match,
        // duplicates, a non-finite value or a negative value all fall back to .6.
        double Stress(string currency)
        {
            if (Same(currency, MoneyUnit)) return 0;
            var matches = Run.IcsCurrencyStresses.Where(x =>
                (string.IsNullOrWhiteSpace(x.ReportingCurrency) || Same(x.ReportingCurrency, MoneyUnit))
                && Same(x.ForeignCurrency, currency)).ToList();
            if (matches.Count != 1 || !double.IsFinite(matches[0].Stress) || matches[0].Stress < 0) return .6;
            return matches[0].Stress;
        }
        // Derivatives get no currency section here; IcsSubtotal takes their currency charge from
        // the application amount instead.
        if (Derivative is not null) return;
        if (Asset is not null && IcsAsset?.LookThroughCharges is { Count: > 0 } aggregatedCurrency)
        {
            int currencyFirst = p.Section("Active owned-underlying currency factors",
                "Underlying", "Owned exposure", "Selected FX stress", "Excel currency charge") + 2;
            foreach (var row in IcsAsset.LookThroughCharges)
            {
                int currencyRow = p.Row(row.UnderlyingAssetId, row.Exposure, Stress(row.Currency), null);
                p.MarkInput(currencyRow, 2, "Owned reporting-currency exposure (ownership already applied), held fixed.");
                p.MarkInput(currencyRow, 3, "Stress for the currency, including the unknown-currency fallback where applicable.");
                // ABS makes short and long exposures contribute alike: owned exposure −200 with a
                // 0.6 stress gives 120.
                p.Sheet.Cell(currencyRow, 4).FormulaA1 = Numeric($"ABS(B{currencyRow})*C{currencyRow}", $"B{currencyRow}", $"C{currencyRow}");
                p.Sheet.Cell(currencyRow, 3).Style.NumberFormat.Format = "0.0000%;[Red](0.0000%);0.0000%";
            }
            int currencyLast = currencyFirst + IcsAsset.LookThroughCharges.Count - 1;
            string currencyRange = $"'{p.Sheet.Name}'!D{currencyFirst}:D{currencyLast}";
            // Every row has a formula here, so "n/a" appears only if some row evaluates to a
            // non-number.
            values.BindResult("Currency — gross item diagnostic", $"IF(COUNT({currencyRange})={currencyLast - currencyFirst + 1},SUM({currencyRange}),\"n/a\")",
                "Sum of owned currency exposure × selected stress");
            p.Gap();
            return;
        }
        p.Section("Active currency factor", "Parameter", "Value", "Unit");
        string stress = p.Input("Selected currency stress", Stress(_currency), "fraction",
            "Same currency lookup and fallback as the ICS calculation; no portfolio netting.",
            "0.0000%;[Red](0.0000%);0.0000%");
        // Uses the item's own currency and the absolute base, matching the per-underlying formula
        // without netting.
        values.BindResult("Currency — gross item diagnostic", Numeric("ABS(" + baseCell + ")*" + stress, baseCell, stress),
            "Gross item exposure × factor; no portfolio netting");
        p.Gap();
    }

    private void IcsSubtotal(ItemReportSheet values, ItemReportSheet p)
    {
        // Items with neither an asset nor a derivative ICS result get no subtotal section.
        if (IcsAsset is null && IcsDerivative is null) return;
        // The component list and its order depend on item type; derivatives use "Credit charge",
        // assets use "Credit".
        string[] order = Asset is not null
            ? ["Interest item diagnostic", "NDSR item diagnostic", "Equity level", "Equity volatility",
               "Real estate", "Currency — gross item diagnostic", "Credit", "Concentration — allocated amount"]
            : ["Interest item diagnostic", "NDSR item diagnostic", "Currency — gross item diagnostic", "Credit charge"];
        p.Section("Component subtotal — explicit fixed inputs where needed",
            "Parameter", "Value", "Unit");
        var refs = new List<string>();
        bool fixedInput = false;
        foreach (string label in order)
        {
            // A component bound earlier as a live result is referenced directly; otherwise a fixed
            // input cell is written with the application amount.
            if (values.HasLiveResult(label)) refs.Add(values.ResultCell(label));
            else
            {
                // Component amounts are used only when their status is Complete. A null stays
                // blank and is never treated as zero.
                double? value = label switch
                {
                    "Interest item diagnostic" => Asset is not null ? IcsAsset?.DisplayInterestCharge : IcsDerivative?.DisplayInterestCharge,
                    "NDSR item diagnostic" => Asset is not null ? IcsAsset?.DisplayNdsrCharge : IcsDerivative?.DisplayNdsrCharge,
                    "Equity level" => IcsAsset is { EquityCalculationStatus: IcsCalculationStatus.Complete } ? IcsAsset?.EquityLevelCharge : null,
                    "Equity volatility" => IcsAsset is { EquityCalculationStatus: IcsCalculationStatus.Complete } ? IcsAsset?.EquityVolatilityCharge : null,
                    "Real estate" => IcsAsset is { RealEstateCalculationStatus: IcsCalculationStatus.Complete } ? IcsAsset?.RealEstateCharge : null,
                    "Currency — gross item diagnostic" => Asset is not null
                        ? IcsAsset is { CurrencyCalculationStatus: IcsCalculationStatus.Complete } ? IcsAsset?.CurrencyCharge : null
                        : IcsDerivative?.CurrencyCharge,
                    "Credit" => IcsAsset?.DisplayCreditCharge,
                    "Credit charge" => IcsDerivative?.DisplayCreditCharge,
                    "Concentration — allocated amount" => IcsAsset is { ConcentrationCalculationStatus: IcsCalculationStatus.Complete } ? IcsAsset?.ConcentrationCharge : null,
                    _ => null
                };
                refs.Add(p.Input("Fixed subtotal component — " + label,
                    value, MoneyUnit,
                    "Application amount, held fixed for the subtotal only. Its calculation is not exported; missing is not zero.",
                    "#,##0.00;[Red](#,##0.00);0.00"));
                fixedInput = true;
            }
        }
        // The derivative concentration allocation has no Excel derivation, so it is always
        // appended as a fixed input.
        if (Derivative is not null && IcsDerivative is not null)
        {
            refs.Add(p.Input("Fixed derivative concentration allocation",
                IcsDerivative.ConcentrationCharge, MoneyUnit,
                "Allocation held fixed for the subtotal; the group-level allocation is not re-run.",
                "#,##0.00;[Red](#,##0.00);0.00"));
            fixedInput = true;
        }
        // The subtotal is the components joined with "+", e.g. two refs X and Y give "X+Y"; the
        // note records whether any fixed input was mixed in.
        values.BindResult("Calculated component subtotal", Numeric(string.Join("+", refs), refs.ToArray()),
            fixedInput ? "Mixed subtotal; named components fixed" : "Supported item component sum; not PCR");
        p.Gap();
    }
}
