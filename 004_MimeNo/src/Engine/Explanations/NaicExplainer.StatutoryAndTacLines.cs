/*
 * Builds explanation sections for NAIC statutory balance-sheet lines, TAC bridge lines and
 * schedule reconciliation rows. Each section is fetched from the explanation context by a
 * normalised key, and its builder runs only when that key has no section yet. A builder records
 * input steps, calculated steps and not-applicable steps. Calculated steps take the references
 * returned by earlier steps, so a section's steps form a chain from raw amounts to the result. The
 * package's input mode and the projected flag pick between deriving an amount and quoting it as an
 * input. The mode and flag also pick the source text shown for each amount.
 */
using System;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Picks the text that explains a TAC factor, checked in this order: zero, then negative, then
    /// one, then anything else. Zero is checked before the sign test, so a zero factor never reads
    /// as deducted. For example, 0 with a "deferred tax" label gives the tax-sensitivity text, −1
    /// gives "Deducted", and 0.5 gives the dividend-liability text.
    /// </summary>
    private static string TacFactorReason(double factor, string label)
    {
        if (factor == 0.0)
            return label.Contains("deferred tax", StringComparison.OrdinalIgnoreCase)
                ? "Used only in the tax-sensitivity and ex-DTA measures, so 0 in TAC"
                : "Used only in the capital-note limitation, so 0 in TAC";
        if (factor < 0.0)
            return "Deducted from TAC";
        // A tolerance of 1e-12 is used so that a factor such as 0.9999999999999, left over from
        // floating-point arithmetic, still reads as added in full.
        if (Math.Abs(factor - 1.0) < 1e-12)
            return "Added to TAC in full";
        return "Dividend-liability credit factor (share added to TAC)";
    }
    #region Statutory balance-sheet lines

    /// <summary>
    /// Asset valuation reserve and deferred tax asset lines count as asset lines here, so they also
    /// get the non-admitted and admitted steps.
    /// </summary>
    private static bool IsAssetLine(Models.NaicStatutoryBalanceSheetLineType type) =>
        type is Models.NaicStatutoryBalanceSheetLineType.Asset
            or Models.NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
            or Models.NaicStatutoryBalanceSheetLineType.AssetValuationReserve;

    /// <summary>
    /// The key is trimmed and upper-cased, so " a-bonds" and "A-BONDS" share one section.
    /// Current-period rows always pass projected: false.
    /// </summary>
    private static ExplanationSection StatutoryLineSection(Models.NaicStatutoryBalanceSheetLineResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|bsline|{row.LineId.Trim().ToUpperInvariant()}", () =>
            BuildStatutoryLineSection(row.LineId, row.LineType, row.Description, row.AdmissionAuthority,
                row.StatementAmount, row.NonAdmittedAmount, row.CalculatedAdmittedAmount, row.ReportedAdmittedAmount,
                row.TacEligibleAmount, row.AdmittedDifference, row.Status, ctx, projected: false));

    /// <summary>
    /// Takes the amounts as separate nullable values rather than a row. The projected flag switches
    /// the source texts and stops the statement and AVR amounts from being derived.
    /// </summary>
    private static ExplanationSection BuildStatutoryLineSection(string lineId, Models.NaicStatutoryBalanceSheetLineType lineType,
        string description, string authority, double? statement, double? nonAdmitted, double? calculatedAdmitted,
        double? reportedAdmitted, double? tacEligible, double? admittedDifference, Models.NaicCalculationStatus status,
        ExplanationContext ctx, bool projected)
    {
        var package = Package(ctx);
        var fromLineItems = package.Summary.InputMode == Models.NaicInputMode.LineItems;
        var b = NewBuilder(ctx);
        var reference = Regulation.Naic.StatutoryAccounting(authority);
        var isAsset = IsAssetLine(lineType);
        b.Summary(isAsset
            ? $"{Clip(description, 80)}: statement amount less the non-admitted part gives the admitted amount."
            : $"{Clip(description, 80)}: a statutory " + Words(lineType.ToString()).ToLowerInvariant() + " line.");
        b.Group(Clip(string.IsNullOrWhiteSpace(description) ? lineId : description, 90), "");
        // The statement amount is derived through StatementStep only for unprojected line-item
        // input; otherwise it is quoted as an input. Either way, statementRef feeds the admitted
        // and AVR calculations below.
        var statementRef = !fromLineItems || projected
            ? b.Input("naic.bsl.statement", "Statement amount", statement, Models.ExplanationFormat.Amount,
                projected ? ProjectedLineSource(fromLineItems) : "Statutory balance-sheet input, statement amount",
                cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.StatementAmount) }, reference: reference)
            : StatementStep(b, package, lineId, lineType, statement, reference, ctx);
        // These references stay null for non-asset lines, which use not-applicable steps instead.
        string? nonAdmittedRef = null, calculatedRef = null, reportedRef = null, diffRef = null;
        if (isAsset)
        {
            nonAdmittedRef = b.Input("naic.bsl.nonadmitted", "Non-admitted amount", nonAdmitted, Models.ExplanationFormat.Amount,
                fromLineItems ? "Sum of NAIC_NonAdmittedValue of the asset rows (non-admitted asset types in full)"
                              : "Statutory balance-sheet input, non-admitted amount",
                cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.NonAdmittedAmount) }, reference: reference);
            // Calculated admitted amount is statement minus non-admitted, with a 0.01
            // cents-rounding allowance; for example, 1,000.00 − 150.00 = 850.00.
            calculatedRef = CalcR(b, "naic.bsl.admitted", "Calculated admitted amount", calculatedAdmitted,
                "{0}-{1}", [statementRef, nonAdmittedRef], Models.ExplanationFormat.Amount, "Statement amount − non-admitted amount",
                reference, new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.CalculatedAdmittedAmount) },
                "", null, 0.01, "Rounding to cents", "Balance-sheet amounts are rounded to cents");
            reportedRef = b.Input("naic.bsl.reported", "Reported admitted amount", reportedAdmitted, Models.ExplanationFormat.Amount,
                fromLineItems ? "Statement amount less non-admitted amount of the derived balance sheet" : "Statutory balance-sheet input, reported admitted amount",
                cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.ReportedAdmittedAmount) }, reference: reference);
            // Checks calculated against reported admitted amount, so a reported figure of 848.00
            // against 850.00 shows 2.00. This step carries no regulation reference.
            diffRef = CalcR(b, "naic.bsl.difference", "Calculated less reported", admittedDifference,
                "{0}-{1}", [calculatedRef, reportedRef], Models.ExplanationFormat.Amount, "Check: calculated − reported admitted amount",
                null, new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.AdmittedDifference) },
                "", null, 0.01, "Rounding to cents", "Balance-sheet amounts are rounded to cents");
        }
        else
        {
            // Non-asset lines still register all four step ids, as not applicable, so every
            // balance-sheet section exposes the same step set.
            b.NotApplicable("naic.bsl.nonadmitted", "Non-admitted amount", "Not an asset line, so no admission applies.", Models.ExplanationFormat.Amount, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.NonAdmittedAmount) });
            b.NotApplicable("naic.bsl.admitted", "Calculated admitted amount", "Not an asset line, so no admission applies.", Models.ExplanationFormat.Amount, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.CalculatedAdmittedAmount) });
            b.NotApplicable("naic.bsl.reported", "Reported admitted amount", "Not an asset line, so no admission applies.", Models.ExplanationFormat.Amount, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.ReportedAdmittedAmount) });
            b.NotApplicable("naic.bsl.difference", "Calculated less reported", "Not an asset line, so no admission applies.", Models.ExplanationFormat.Amount, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.AdmittedDifference) });
        }
        // Only the AVR line gets a TAC-eligible amount. It is derived only for unprojected
        // line-item input that has an entity record; otherwise it is quoted as an input.
        if (lineType == Models.NaicStatutoryBalanceSheetLineType.AssetValuationReserve)
        {
            var entity = ctx.Run.NaicLineItems?.Entity;
            if (fromLineItems && !projected && entity is not null)
            {
                // Math.Max clamps a negative amount used in asset adequacy testing to zero before
                // it is subtracted.
                var used = b.Input("naic.bsl.avrused", "AVR used in asset adequacy testing", Math.Max(0.0, entity.AvrUsedInAssetAdequacy), Models.ExplanationFormat.Amount, "NAIC tab, asset valuation reserve used in asset adequacy testing");
                // TAC-eligible AVR is the AVR less the part used, floored at zero and capped at
                // the AVR, in whole units. For example, an AVR of 500 with 200 used gives 300, and
                // with 700 used gives MAX(−200,0) = 0.
                CalcR(b, "naic.bsl.taceligible", "TAC-eligible AVR", tacEligible, "MIN(MAX({0}-{1},0),{0})", [statementRef, used], Models.ExplanationFormat.Amount,
                    "AVR − part used in asset adequacy testing, between zero and the AVR", Regulation.Naic.LifeTotalAdjustedCapital(Year(package.Summary)),
                    new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.TacEligibleAmount) },
                    "", null, 1.0, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
            }
            else
            {
                b.Input("naic.bsl.taceligible", "TAC-eligible AVR", tacEligible, Models.ExplanationFormat.Amount,
                    projected ? ProjectedLineSource(fromLineItems) : "Statutory balance-sheet input, TAC-eligible part of the AVR",
                    Regulation.Naic.LifeTotalAdjustedCapital(Year(package.Summary)), cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.TacEligibleAmount) });
            }
        }
        else
        {
            b.NotApplicable("naic.bsl.taceligible", "TAC-eligible AVR", "Applies to the asset valuation reserve line only.", Models.ExplanationFormat.Amount, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.TacEligibleAmount) });
        }
        // An incomplete status adds an issue but still returns the full section.
        if (!Complete(status))
            b.Issue("This line is incomplete; see NAIC coverage checks.");
        // The headline is the statement amount even for asset lines, not the admitted amount.
        b.Headline(statementRef);
        return b.Build();
    }

    /// <summary>
    /// Source text for projected amounts, which differs by input mode.
    /// </summary>
    private static string ProjectedLineSource(bool fromLineItems) => fromLineItems
        ? "Recalculated from the projected assets and liabilities (line-item input)"
        : "NAIC projection statutory input for this scenario and year (scaled opening amount or direct amount)";

    /// <summary>
    /// Derives or describes the statement amount for unprojected line-item input. It tries three
    /// cases in order: an asset-type line, capital and surplus, then a fixed source text.
    /// </summary>
    private static string StatementStep(ExplanationBuilder b, Models.NaicRbcCalculationPackage pkg, string lineId, Models.NaicStatutoryBalanceSheetLineType lineType, double? statement, Models.RegulationReference reference, ExplanationContext ctx)
    {
        var id = lineId.Trim();
        // The "A-" prefix check ignores case, but the type name passed to Enum.TryParse must match
        // case exactly. Enum.IsDefined rejects numeric suffixes such as "A-7", which TryParse
        // would otherwise accept.
        if (id.StartsWith("A-", StringComparison.OrdinalIgnoreCase) && Enum.TryParse<Models.NaicAssetType>(id[2..], out var type) && Enum.IsDefined(type))
        {
            // Only the row count is used, to say how many asset rows of this type were summed.
            var rows = pkg.AssetDerivations.Where(x => x.AssetType == type).ToList();
            return b.Input("naic.bsl.statement", "Statement amount", statement, Models.ExplanationFormat.Amount,
                $"Sum of the statutory values of {rows.Count:N0} asset rows of type {Models.NaicLineItemCatalog.Display(type)} (NAIC_StatutoryValue, or market value where blank), in whole units",
                reference, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.StatementAmount) });
        }

        // Capital and surplus comes from the balance-sheet totals in whole units rather than from
        // a single input. For example, admitted assets of 12,000 less liabilities of 9,500 gives
        // 2,500.
        if (lineType == Models.NaicStatutoryBalanceSheetLineType.CapitalAndSurplus)
        {
            var assetsTotal = b.Input("naic.bsl.admittedtotal", "Admitted assets", pkg.StatutoryBalanceSheet.AdmittedAssets, Models.ExplanationFormat.Amount, "Sum of the admitted amounts of the asset lines");
            var liabilitiesTotal = b.Input("naic.bsl.liabilitytotal", "Statutory liabilities", pkg.StatutoryBalanceSheet.TotalLiabilities, Models.ExplanationFormat.Amount, "Sum of the liability lines");
            return CalcR(b, "naic.bsl.statement", "Statement amount", statement, "{0}-{1}", [assetsTotal, liabilitiesTotal], Models.ExplanationFormat.Amount,
                "Admitted assets − statutory liabilities", reference, new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.StatementAmount) },
                "", null, 1.0, "Rounding to whole currency units", "The RBC forms are completed in whole currency units");
        }
        // Ids not caught by the two cases above are matched upper-cased against the
        // shared-valuation lines. Any other id falls back to the reserve-group text for reserve
        // liabilities, or to the entity-amount text.
        string source = id.ToUpperInvariant() switch
        {
            "A-DERIVATIVES" => "Positive fair values of the derivatives (shared valuation), in whole units",
            "A-SECURITIESFINANCING" => "Securities-financing assets (shared valuation), in whole units",
            "L-OTHERSHARED" => "Other liabilities of the shared valuation, and negative asset balances",
            "L-DERIVATIVES" => "Negative fair values of the derivatives (shared valuation), in whole units",
            "L-SECURITIESFINANCING" => "Securities-financing liabilities (shared valuation), in whole units",
            _ => lineType == Models.NaicStatutoryBalanceSheetLineType.ReserveLiability
                ? "Sum of the statutory reserves of the liability rows in this reserve group (NAIC_StatutoryReserve, or BEL plus the reserve margin where blank)"
                : "NAIC tab entity amount",
        };
        return b.Input("naic.bsl.statement", "Statement amount", statement, Models.ExplanationFormat.Amount, source,
            reference, cells: new[] { nameof(Models.NaicStatutoryBalanceSheetLineResult.StatementAmount) });
    }
    #endregion

    #region TAC bridge lines

    /// <summary>
    /// The key uses the sequence number in invariant culture, so the key text does not vary with
    /// the thread's culture.
    /// </summary>
    private static ExplanationSection TacBridgeLineSection(Models.NaicTacBridgeLineResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|tacline|{row.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}", () => BuildTacBridgeLineSection(row, ctx));

    private static ExplanationSection BuildTacBridgeLineSection(Models.NaicTacBridgeLineResult row, ExplanationContext ctx)
    {
        var pkg = Package(ctx);
        var formula = pkg.Summary.FormulaType;
        var year = Year(pkg.Summary);
        var b = NewBuilder(ctx);
        // Property-casualty and health formulas get their own TAC reference; every other formula
        // type falls back to the life reference.
        var reference = formula switch
        {
            Models.NaicRbcFormulaType.PropertyCasualty => Regulation.Naic.PcTotalAdjustedCapital(year),
            Models.NaicRbcFormulaType.Health => Regulation.Naic.HealthTotalAdjustedCapital(year),
            _ => Regulation.Naic.LifeTotalAdjustedCapital(year),
        };
        b.Summary($"TAC bridge line {row.Sequence}: {Clip(row.Label, 80)}. Amount × factor gives its TAC contribution; the running total builds up TAC line by line.");
        b.Group(Clip(row.Label, 90), "");
        // The amount cell is named by the literal "Amount" rather than through nameof, unlike the
        // other steps.
        var amount = b.Input("naic.tacl.amount", Clip(row.Label, 60), row.Amount, Models.ExplanationFormat.Amount, string.IsNullOrWhiteSpace(row.StatementReference) ? "TAC capital line" : "Capital line " + row.StatementReference,
            reference, cells: new[] { "Amount" });
        var factor = b.Input("naic.tacl.factor", "TAC factor", row.PrimaryTacFactor, Models.ExplanationFormat.Factor, TacFactorReason(row.PrimaryTacFactor, row.Label),
            reference, cells: new[] { nameof(Models.NaicTacBridgeLineResult.PrimaryTacFactor) });
        // The contribution is amount times factor, rounded to cents; for example, 1,000 × 0.5 =
        // 500.
        var contribution = CalcR(b, "naic.tacl.contribution", "TAC contribution", row.PrimaryTacContribution, "{0}*{1}", [amount, factor],
            Models.ExplanationFormat.Amount, "Amount × TAC factor", reference, new[] { nameof(Models.NaicTacBridgeLineResult.PrimaryTacContribution) },
            "", null, 0.01, "Rounding to cents", "TAC bridge amounts are rounded to cents");
        // The tax-sensitivity factor overrides the TAC factor only for deferred tax labels, and
        // the asset text is checked first. For example, a deferred tax asset of 2,000 with TAC
        // factor 0 contributes 0 to TAC but −2,000 to tax-sensitivity TAC.
        var deferred = row.Label.Contains("deferred tax asset", StringComparison.OrdinalIgnoreCase) ? -1.0
            : row.Label.Contains("deferred tax liability", StringComparison.OrdinalIgnoreCase) ? 1.0 : row.PrimaryTacFactor;
        var sensitivity = b.Input("naic.tacl.sensfactor", "Tax-sensitivity factor", deferred, Models.ExplanationFormat.Factor, "Deferred tax assets are deducted and deferred tax liabilities added in the tax-sensitivity TAC; other lines as in TAC");
        CalcR(b, "naic.tacl.sensitivity", "Tax-sensitivity contribution", row.SensitivityContribution, "{0}*{1}", [amount, sensitivity],
            Models.ExplanationFormat.Amount, "Amount × tax-sensitivity factor", null, new[] { nameof(Models.NaicTacBridgeLineResult.SensitivityContribution) },
            "", null, 0.01, "Rounding to cents", "TAC bridge amounts are rounded to cents");
        // The previous line is found by Sequence − 1. If none exists, the running total starts
        // from 0 and the step reads "Start of the bridge", so a gap in the numbering restarts the
        // shown chain at zero.
        var previous = pkg.TacBridgeLines.FirstOrDefault(x => x.Sequence == row.Sequence - 1);
        var previousRef = b.Input("naic.tacl.previous", "Running TAC before this line", previous?.RunningPrimaryTac ?? 0.0, Models.ExplanationFormat.Amount, previous == null ? "Start of the bridge" : $"Running TAC after bridge line {previous.Sequence}");
        // The running total is the previous running total plus this line's contribution; for
        // example, 10,000 + 500 = 10,500.
        CalcR(b, "naic.tacl.running", "Running TAC", row.RunningPrimaryTac, "{0}+{1}", [previousRef, contribution],
            Models.ExplanationFormat.Amount, "Running TAC before + contribution", reference, new[] { nameof(Models.NaicTacBridgeLineResult.RunningPrimaryTac) },
            "", null, 0.01, "Rounding to cents", "TAC bridge amounts are rounded to cents");
        // The headline is this line's contribution, not the running total.
        b.Headline(contribution);
        return b.Build();
    }
    #endregion

    #region Schedule reconciliation

    /// <summary>
    /// Schedule sections are keyed by the trimmed, upper-cased schedule code, so codes that differ
    /// only in case or padding share one section.
    /// </summary>
    private static ExplanationSection ScheduleSection(Models.NaicScheduleReconciliationResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"NAIC|schedule|{row.ScheduleCode.Trim().ToUpperInvariant()}", () => BuildScheduleSection(row, ctx));
    #endregion
}
