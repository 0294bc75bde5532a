/*
 * Turns NAIC factor-table rows into cited inputs and builds the per-asset breakdown of an ACL-RBC
 * charge. The factor helpers look up a row by key and attach its value, a source text and a
 * regulation reference built from the row's category, designation or note. AssetSection finds the
 * asset's charge and derivation rows in the package and adds groups to one ExplanationBuilder in a
 * fixed order: classification, statutory value, factor, charge, then life/fraternal-only portfolio
 * adjustments and LR030 tax effect, and finally the share of the component. Each builder call
 * returns a step key, which later Calc and Sum steps take as their inputs, so a step must be added
 * before any step that uses it.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Breakdowns of ACL-RBC values. One explainer serves the two <see cref="ExplanationSourceKind.Naic"/>
/// nodes, so the life, property/casualty and health explanations can never disagree about the main
/// drivers. Line items come from the <see cref="NaicLineItemCatalog"/> (the calculation's own
/// future-proofing list) and factors from the live, year-shifted <see cref="NaicFactorTable"/>.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Builds the cite detail from the row's category, then its designation or an "exempt" marker,
    /// and uses the note (trimmed, trailing period dropped, clipped to 90 characters) only when
    /// neither gave any text.
    /// </summary>
    private static RegulationReference FactorReference(FactorTable table, FactorRow row)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(row.Category)) parts.Add(row.Category.Trim());
        // The designation is added only when it normalizes and the category text does not already
        // contain it, so the same designation is not named twice; a row whose designation does not
        // normalize but reads EXEMPT gets "exempt" instead.
        if (NaicLineItemCatalog.TryNormalizeDesignation(row.Designation, out var designation)
            && !row.Category.Contains(designation, StringComparison.OrdinalIgnoreCase))
            parts.Add($"designation {designation}");
        else if (string.Equals(row.Designation?.Trim(), "EXEMPT", StringComparison.OrdinalIgnoreCase))
            parts.Add("exempt");
        if (parts.Count == 0 && !string.IsNullOrWhiteSpace(row.Note))
            parts.Add(Clip(row.Note.Trim().TrimEnd('.'), 90));
        // With no category, designation or note, the bare word "factor" labels the percentage, so
        // the detail is never empty.
        var detail = (parts.Count == 0 ? "factor" : string.Join(", ", parts)) + ": " + Percent(row.Factor);
        return Regulation.Naic.Line(table.Formula, table.Year, row.Schedule, row.Line, detail);
    }

    /// <summary>
    /// A factor input that names the source row: the factor key is the NAIC table's own row label
    /// (e.g. BasicBondFactor-NAIC1), and the cite names its statement schedule when known (the
    /// workpaper rows carry one; the Assets-tab keys do not).
    /// </summary>
    private static string FactorInput(ExplanationBuilder b, FactorTable table, string key, string label, string factorKey,
        ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
    {
        // A key missing from the table gives an input with no value and a source saying so, with
        // no reference, rather than an error.
        var row = table.Row(factorKey);
        return row is null
            ? b.Input(key, label, null, format, $"Factor {factorKey} is not in the NAIC factor table", cells: cells)
            : b.Input(key, label, row.Factor, format, FactorSource(table, row), FactorReference(table, row), cells: cells);
    }

    /// <summary>
    /// A factor input whose NAIC row is cited when the stored factor is one of the table's rows,
    /// and otherwise described by the reduction the workbook applied (an issuer cap, a combined
    /// factor), or by <paramref name="fallbackSource"/> when neither applies.
    /// </summary>
    private static string FactorValue(ExplanationBuilder b, FactorTable table, string key, string label, double? value, string factorKey,
        string fallbackSource, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null, string note = "")
    {
        var row = table.Row(factorKey);
        // The stored factor counts as the table's row only when it matches to within 1e-12, which
        // absorbs floating-point noise; a capped or combined factor differs and falls to
        // fallbackSource with no citation.
        return row is not null && value.HasValue && Math.Abs(row.Factor - value.Value) <= 1e-12
            ? b.Input(key, label, value, format, FactorSource(table, row), FactorReference(table, row), note: note, cells: cells)
            : b.Input(key, label, value, format, fallbackSource, note: note, cells: cells);
    }

    /// <summary>
    /// The band layout of a coinsurance or surplus-factor schedule (rows keyed Bucket1..Bucket6,
    /// ordered by their instruction-page key): one row per band with its size range and factor.
    /// Bands beyond the six the calculation currently keeps stay visible here.
    /// </summary>
    private static ExplanationTable? BandTable(FactorTable table, string group, string title)
    {
        // An empty group returns null so the caller can leave the table out.
        var rows = table.Group(group);
        if (rows.Count == 0) return null;
        return new ExplanationTable
        {
            Title = title,
            Columns =
            [
                new("From", ExplanationFormat.Amount),
                new("To", ExplanationFormat.Amount),
                new("Factor", ExplanationFormat.Percent),
                new("Instruction page", ExplanationFormat.Text),
            ],
            Rows = rows.Select(x => (IReadOnlyList<object?>)[x.Lower ?? 0, x.Upper, x.Factor, string.IsNullOrWhiteSpace(x.Schedule) ? null : x.Schedule]).ToList(),
            Note = "Band limits are in the reporting currency (US-dollar limits converted). "
                + "A blank upper limit means no limit.",
        };
    }

    /// <summary>
    /// Invariant culture keeps the year free of locale group separators, for example 2024 rather
    /// than 2,024.
    /// </summary>
    private static string YearText(int year) => year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// How one asset enters the capital requirement: its statutory value, its NAIC classification
    /// (type, designation, schedule and risk component), the factor that applies, the resulting
    /// charge, and — for life asset rows — the portfolio adjustments (LR002/LR010/LR011/LR014)
    /// and the LR030 tax effect when the engine carried them.
    /// </summary>
    private static ExplanationSection AssetSection(string id, ExplanationContext ctx)
    {
        // The package, summary, year and factor table all come from the context, so every step
        // here uses the same run and year.
        var package = Package(ctx);
        var summary = package.Summary;
        var formula = summary.FormulaType;
        var year = Year(summary);
        var table = Factors(ctx);
        // Only the life/fraternal formula counts as direct; this flag chooses value × factor over
        // base plus concentration and enables the portfolio adjustment and tax effect groups.
        var direct = formula == NaicRbcFormulaType.LifeFraternal;
        var b = NewBuilder(ctx);

        // Rows are matched by asset id through Same; only the first matching charge and derivation
        // row is used.
        var charge = package.Assets.FirstOrDefault(x => Same(x.AssetId, id));
        var derivation = package.AssetDerivations.FirstOrDefault(x => Same(x.AssetId, id));
        // With no charge row the section holds a single not-applicable charge, whose message
        // depends on whether the calculation ran at all, and returns early with NotApplicable
        // status.
        if (charge is null)
        {
            var missing = summary.Calculated
                ? "This asset has no NAIC charge row. Fund look-through constituents are charged through "
                  + "the fund holding; other missing rows are listed under NAIC coverage checks."
                : "The NAIC calculation has not produced asset results for this run.";
            b.Group("NAIC asset charge");
            b.NotApplicable("naic.asset.charge", "NAIC asset charge", missing,
                ExplanationFormat.Amount, cells: AssetChargeCells);
            b.Headline("naic.asset.charge");
            b.Summary(missing);
            return b.Build(ExplanationStatus.NotApplicable);
        }

        // Only the life/fraternal formula shows its charge as value × factor. The other formulas
        // show a base charge plus a concentration charge. An incomplete charge shows the
        // incomplete reason in its charge and factor rows instead.
        var calculable = Complete(charge.Status) && charge.Charge.HasValue;
        // A factor key missing from the table leaves factorRow and citation null, so later steps
        // cite nothing.
        var factorRow = table.Row(charge.FactorKey);
        var citation = factorRow is null ? null : FactorReference(table, factorRow);

        b.Summary(direct
            ? $"NAIC {FormulaName(formula)} asset charge: admitted statutory value × the {year} factor for its schedule, "
              + "line and designation. The charge enters "
              + $"{ComponentCode(charge.RiskComponent)}, which is combined with the other components in the LR031 "
              + "covariance."
            : $"NAIC {FormulaName(formula)} asset charge: admitted statutory value × the {year} factor, plus any "
              + "issuer concentration charge. The charge enters "
              + $"{charge.StatementSchedule}, which is combined in the covariance.");

        b.Group("Classification", "How the asset is placed in the NAIC formula.");
        // With a derivation the asset type comes from it and its source says whether it was
        // inferred; without one the charge row's category is shown instead.
        b.Text("naic.asset.type", "NAIC asset type",
            derivation is not null ? NaicLineItemCatalog.Display(derivation.AssetType) : charge.AssetCategory,
            derivation is null ? "NAIC asset classification table" : derivation.AssetTypeDefaulted
                ? "Inferred from the Assets tab asset class and name, because NAIC_AssetType is blank"
                : "Assets tab, NAIC_AssetType");
        b.Text("naic.asset.designation", "NAIC designation", DesignationText(charge.Designation),
            DesignationSource(derivation, charge));
        b.Text("naic.asset.schedule", "RBC schedule and line", ScheduleText(charge, factorRow),
            factorRow is null ? "NAIC asset classification" : FactorSource(table, factorRow), citation);
        b.Text("naic.asset.component", "Risk component", AssetComponentText(charge, formula),
            direct ? "Set by the schedule of the asset (C-0 affiliates, C-1cs common stock, C-1o other assets)"
                : "Set by the asset type");

        b.Group("Statutory value", "The charge uses the admitted statutory carrying value, not the market value.");
        string statutory;
        // Without a derivation the statutory value is a single input from the charge row; with one
        // it is built as a chain: market, statutory before admission, non-admitted part, admitted
        // value, then rounding.
        if (derivation is null)
            statutory = b.Input("naic.asset.value", "Statutory value charged", charge.StatutoryCarryingValue,
                source: string.IsNullOrWhiteSpace(charge.WorkpaperExposureId)
                    ? "NAIC asset classification table, statutory carrying value"
                    : $"Detailed NAIC exposure row {charge.WorkpaperExposureId}, statutory exposure",
                reference: Regulation.Naic.StatutoryAccounting(), cells: AssetValueCells);
        else
        {
            var market = b.Input("naic.asset.market", "Market value", derivation.MarketValue,
                source: "Shared valuation, market value in the reporting currency");
            // A blank NAIC_StatutoryValue is shown as a calculation from market value floored at
            // zero rather than as a direct input.
            var gross = derivation.StatutoryValueDefaulted
                ? b.Calc("naic.asset.statutory", "Statutory value before admission", derivation.StatutoryValue,
                    "MAX(0,{0})", [market], source: "Market value (not below zero), because NAIC_StatutoryValue "
                    + "is blank", reference: Regulation.Naic.StatutoryAccounting())
                : b.Input("naic.asset.statutory", "Statutory value before admission", derivation.StatutoryValue,
                    source: "Assets tab, NAIC_StatutoryValue, in the reporting currency (a negative balance is held "
                    + "as a liability)", reference: Regulation.Naic.StatutoryAccounting());
            var gate = b.Input("naic.asset.nonadmitted", "Non-admitted part", derivation.NonAdmittedValue,
                source: derivation.AssetType == NaicAssetType.NonAdmittedAsset
                    ? "Non-admitted asset type: the whole value is non-admitted"
                    : "Assets tab, NAIC_NonAdmittedValue (blank means fully admitted)");
            // Example: statutory 1,000.40 and non-admitted 200 give 800.40; a non-admitted part of
            // 1,200 floors the admitted value at 0.
            var admitted = b.Calc("naic.asset.admitted", "Admitted value", derivation.AdmittedValue, "MAX(0,{0}-{1})",
                [gross, gate], source: "Statutory value − non-admitted part, not below zero",
                reference: Regulation.Naic.StatutoryAccounting());
            // LR002 has the user round the statutory value to whole currency units first, and the
            // risk charge is read from the rounded value.
            statutory = CalcR(b, "naic.asset.value", "Statutory value charged", charge.StatutoryCarryingValue,
                "{0}", [admitted], ExplanationFormat.Amount, "Admitted value in whole currency units",
                cells: AssetValueCells, maxAdjustment: 1, adjustmentLabel: "Rounding to whole currency units",
                adjustmentSource: "The RBC forms are completed in whole currency units");
        }

        b.Group("Factor", "The factor for the asset's schedule, line and designation.");
        string factor;
        // Four factor cases: no factor (the reason depends on calculable), the beta-adjusted
        // public common stock factor cited to LR005, an override cited to the table row, and
        // otherwise FactorValue, which cites the row only when the value matches it.
        if (charge.Factor is null)
            factor = b.NotApplicable("naic.asset.factor", "NAIC factor",
                calculable ? "No factor applies to this asset." : IncompleteReason,
                ExplanationFormat.Percent, cells: AssetFactorCells);
        else if (Same(charge.FactorKey, "PublicCommonStockFactor"))
            factor = b.Input("naic.asset.factor", "NAIC factor", charge.Factor, ExplanationFormat.Percent,
                "NAIC tab, public common stock factor (beta-adjusted), kept between 22.5% and 45%",
                Regulation.Naic.Page(formula, year, "LR005", "unaffiliated public common stock: beta-adjusted factor"),
                cells: AssetFactorCells);
        else if (charge.UsesFactorOverride)
            factor = b.Input("naic.asset.factor", "NAIC factor", charge.Factor, ExplanationFormat.Percent,
                "Factor override on the NAIC asset classification row, with its override source",
                citation, cells: AssetFactorCells);
        else
            factor = FactorValue(b, table, "naic.asset.factor", "NAIC factor", charge.Factor, charge.FactorKey,
                string.IsNullOrWhiteSpace(charge.FactorKey)
                    ? "Factor of the detailed NAIC exposure row"
                    : "Charge ÷ statutory value of the detailed NAIC exposure row (combined factor)",
                cells: AssetFactorCells);

        // The group text follows the direct flag, matching the charge branches below.
        b.Group("Charge", direct
            ? "Statutory value × factor."
            : "Statutory value × factor in whole units, plus any concentration charge.");
        string basis;
        // An incomplete charge gets a not-applicable step, so no value × factor calculation is
        // shown with missing inputs.
        if (!calculable)
            basis = b.NotApplicable("naic.asset.charge", "NAIC asset charge", IncompleteReason,
                ExplanationFormat.Amount, cells: AssetChargeCells);
        else if (direct)
            basis = b.Calc("naic.asset.charge", "NAIC asset charge", charge.Charge, "{0}*{1}", [statutory, factor],
                source: "Statutory value × factor", reference: citation, cells: AssetChargeCells);
        else
        {
            // Non-direct formulas round the base risk charge to whole currency units before adding
            // any issuer concentration charge.
            var baseStep = CalcR(b, "naic.asset.base", "Base charge", derivation?.BaseCharge ?? charge.Charge,
                "{0}*{1}", [statutory, factor], ExplanationFormat.Amount, "Statutory value × factor, in whole "
                + "currency units", citation, maxAdjustment: 1, adjustmentLabel: "Rounding to whole currency units",
                adjustmentSource: "The RBC forms are completed in whole currency units");
            // Without a derivation the concentration charge shows as 0 and the base charge falls
            // back to the whole charge. Example: base 1,000,000 × 0.3% = 3,000, plus concentration
            // 500, gives 3,500.
            var concentration = b.Input("naic.asset.concentration", "Issuer concentration charge",
                derivation?.ConcentrationCharge ?? 0,
                source: ConcentrationSource(table, formula, charge, derivation));
            basis = b.Calc("naic.asset.charge", "NAIC asset charge", charge.Charge, "{0}+{1}",
                [baseStep, concentration], source: "Base charge + concentration charge", cells: AssetChargeCells);
        }

        // These start at the unadjusted charge so the share calculation still has inputs when no
        // adjustments apply or the formula is not direct.
        var afterAdjustments = basis;
        var afterAdjustmentsTotal = charge.Charge;
        if (direct && calculable)
        {
            // Adjustments and risk rows are keyed by the workpaper exposure id when one is set,
            // otherwise by the asset id.
            var exposureId = string.IsNullOrWhiteSpace(charge.WorkpaperExposureId) ? charge.AssetId : charge.WorkpaperExposureId.Trim();
            var adjustments = package.Adjustments.Where(x => Same(x.ExposureId, exposureId)).ToList();
            var risk = package.AssetRiskCharges.FirstOrDefault(x => Same(x.ExposureId, exposureId));
            b.Group("Portfolio adjustments", "LR002 bond size factor, LR010 and LR011 concentration and LR014 "
                + "hedging credits applied to this asset.");
            b.Text("naic.asset.eligibility", "Adjustments the asset is eligible for", EligibilityText(charge),
                derivation is null ? "NAIC asset classification table" : "Set by the asset type and designation");
            var inputs = new List<string> { basis };
            // The counter gives step keys adj1, adj2 and so on, in the order of
            // package.Adjustments.
            var number = 0;
            foreach (var adjustment in adjustments)
            {
                number += 1;
                var key = "naic.asset.adj" + number.ToString(CultureInfo.InvariantCulture);
                // Adjustments are classified in order: the portfolio-adjustment method, then the
                // LR010: and LR011: id prefixes, and anything else is shown as an LR014 hedging
                // credit. LR011 example: value 10,000 with factor 30% gives 15%, which is 1,500; a
                // factor of 15% gives 7.5%, raised to 11.25%, which is 1,125.
                if (adjustment.CalculationMethod == NaicAssetCalculationMethod.PortfolioAdjustment)
                {
                    var size = b.Input(key + ".factor", "Bond portfolio size factor",
                        summary.BondPortfolioSizeFactor, ExplanationFormat.Factor,
                        $"LR002 size factor for {summary.BondIssuerCount:N0} eligible bond issuers "
                        + "(dashboard asset risk)", Regulation.Naic.LifeBondSize(year));
                    // Example: charge 3,000 and size factor 1.1 give 300; a factor of 0.9 gives
                    // −300.
                    inputs.Add(b.Calc(key, "Bond portfolio size adjustment", adjustment.Amount, "{0}*({1}-1)",
                        [basis, size], source: "Charge × (size factor − 1)", reference: Regulation.Naic.LifeBondSize(year)));
                }
                else if (adjustment.AdjustmentId.StartsWith("LR010:", StringComparison.OrdinalIgnoreCase))
                {
                    // The cap is 100% when the asset's risk row uses the real estate method and
                    // 45% otherwise, including when no risk row was found.
                    var cap = risk?.CalculationMethod == NaicAssetCalculationMethod.RealEstate ? 1d : 0.45;
                    var capInput = b.Input(key + ".cap", "Combined concentration factor cap", cap, ExplanationFormat.Percent,
                        "LR010: 45% of the statutory value (100% for real estate)", Regulation.Naic.LifeAssetConcentration(year));
                    // Example: charge 3,000, value 10,000 and cap 45% give MIN(3,000, 4,500 −
                    // 3,000) = 1,500; if the charge already exceeds the cap amount, the result
                    // floors at 0.
                    inputs.Add(b.Calc(key, "Asset concentration charge (LR010)", adjustment.Amount, "MAX(0,MIN({0},{1}*{2}-{0}))",
                        [basis, capInput, statutory], source: "Charge repeated, up to cap × value − charge",
                        reference: Regulation.Naic.LifeAssetConcentration(year),
                        note: $"Issuer {charge.IssuerId} is one of the ten largest eligible issuers."));
                }
                else if (adjustment.AdjustmentId.StartsWith("LR011:", StringComparison.OrdinalIgnoreCase))
                    inputs.Add(b.Calc(key, "Common-stock concentration (LR011)", adjustment.Amount,
                        "{0}*MIN(MAX({1}*0.5,0.1125),0.225)", [statutory, factor],
                        source: "Value × (50% of the factor, kept between 11.25% and 22.5%)",
                        reference: Regulation.Naic.LifeCommonStockConcentration(year),
                        note: $"Issuer {charge.IssuerId} is one of the five largest eligible common-stock issuers."));
                else
                    inputs.Add(b.Input(key, "Hedging credit (LR014)", adjustment.Amount,
                        source: "Hedging credit input linked to this exposure; credits are capped at 94% of "
                        + "the charge", reference: Regulation.Naic.LifeHedgeCredit(year)));
            }
            // The total adds each adjustment amount as stored, signed, to the charge; it is
            // computed separately from the Sum step so the tax and share steps can use it as a
            // number.
            afterAdjustmentsTotal = charge.Charge + adjustments.Sum(x => x.Amount);
            // With no adjustments the basis step is reused instead of adding a one-term sum.
            afterAdjustments = inputs.Count == 1
                ? basis
                : b.Sum("naic.asset.total", "Charge after adjustments", afterAdjustmentsTotal, inputs,
                    formula: "Charge + adjustments");

            // The tax row must be complete and match both the statement schedule and the risk
            // component; the first match is used.
            var taxEffect = package.AssetTaxEffects.FirstOrDefault(x => Complete(x.Status)
                && Same(x.SourceScheduleCode, charge.StatementSchedule) && x.RiskComponent == charge.RiskComponent);
            // The group is shown only when a matching row exists and carries a tax factor.
            if (taxEffect?.TaxFactor is { } tax)
            {
                b.Group("Tax effect (LR030)",
                    "The component is taken after tax: the LR030 tax factor applies to the schedule total.");
                var factorInput = b.Input("naic.asset.taxfactor", "LR030 tax factor", tax, ExplanationFormat.Percent,
                    $"LR030 tax factor for schedule {taxEffect.SourceScheduleCode}, "
                    + ComponentCode(taxEffect.RiskComponent), Regulation.Naic.LifeTaxEffect(year));
                // Marked AggregatedOnly because LR030 rounds the schedule total once, so this
                // per-asset product is not a value the forms hold.
                b.Calc("naic.asset.tax", "Tax effect, this asset's share", afterAdjustmentsTotal * tax,
                    "{0}*{1}", [afterAdjustments, factorInput], source: "Charge after adjustments × tax factor",
                    reference: Regulation.Naic.LifeTaxEffect(year),
                    note: "LR030 applies the tax factor to the schedule total and rounds once; this is the asset's "
                    + "share before rounding.", status: ExplanationStatus.AggregatedOnly);
            }
        }

        // The share of the schedule component the asset drives: the covariance, not a sum of the
        // components, decides the capital requirement.
        if (calculable)
        {
            // The component total is looked up per formula: the life pre-tax component by risk
            // component, and the P&C or health component by parsing the statement schedule as that
            // formula's component enum.
            b.Group("How it enters the capital requirement");
            double? componentTotal = null;
            string componentLabel;
            RegulationReference? componentReference;
            if (direct)
            {
                componentTotal = package.Components.FirstOrDefault(x => x.RiskComponent == charge.RiskComponent)?.PreTaxAmount;
                componentLabel = ComponentCode(charge.RiskComponent) + " pre-tax total";
                componentReference = Regulation.Naic.LifeCovariance(year);
            }
            else if (formula == NaicRbcFormulaType.PropertyCasualty)
            {
                // A schedule that does not parse as a P&C component leaves the total null, so the
                // share below is null.
                componentTotal = Enum.TryParse<NaicPcRiskComponent>(charge.StatementSchedule, out var component)
                    ? package.PropertyCasualtyComponents.FirstOrDefault(x => x.RiskComponent == component)?.Amount
                    : null;
                componentLabel = charge.StatementSchedule + " component total";
                componentReference = Regulation.Naic.PcCovariance(year);
            }
            else
            {
                // The health branch follows the same rule; any formula other than life/fraternal
                // and P&C lands here.
                componentTotal = Enum.TryParse<NaicHealthRiskComponent>(charge.StatementSchedule, out var component)
                    ? package.HealthComponents.FirstOrDefault(x => x.RiskComponent == component)?.Amount
                    : null;
                componentLabel = charge.StatementSchedule + " component total";
                componentReference = Regulation.Naic.HealthCovariance(year);
            }

            var componentInput = b.Input("naic.asset.componenttotal", componentLabel, componentTotal,
                source: "NAIC component table (US NAIC RBC results)", reference: componentReference);
            // The share is null when the total is missing or zero, which avoids dividing by zero.
            // Example: 3,500 ÷ 70,000 = 5%.
            b.Calc("naic.asset.share", "Share of the component", componentTotal is null or 0 ? null
                    : afterAdjustmentsTotal / componentTotal.Value, "{0}/{1}", [afterAdjustments, componentInput],
                ExplanationFormat.Percent,
                source: "Charge ÷ component total", reference: null,
                note: "The component enters ACL RBC through the covariance square root, so the asset's effect on ACL "
                + "is smaller than its charge.", status: ExplanationStatus.AggregatedOnly);
        }

        // The headline is the charge before portfolio adjustments, not the adjusted total.
        b.Headline(basis);
        // Unlike the missing-row case, no status is passed here, so the builder's default applies.
        return b.Build();
    }
}
