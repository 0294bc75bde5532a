/*
 * Builds the interest rate and non-default spread (NDSR) parts of an ICS item explanation, and
 * converts stored codes and camelCase identifiers into business wording. Each builder writes
 * entries into a shared ExplanationBuilder under fixed "ics.ir.*" or "ics.ndsr.*" keys, and each
 * group ends with GroupResult on its charge key. Derived entries name earlier keys as formula
 * references, so inputs are added before the entries that cite them. Shown amounts are passed in
 * from audit or display rows already calculated, not recomputed here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    // -- interest rate charge ------------------------------------------------

    private static void AddScenarioLosses(ExplanationBuilder b, string baseKey, bool liability,
                                          (double? Mean, double? Up, double? Down) values,
                                          (double? Mean, double? Up, double? Down, double? Charge) losses,
                                          string valueSource, RegulationReference reference, double retained = 1d)
    {
        // The three scenario values are added first because every loss formula below cites them as
        // {1}, with baseKey as {0}.
        b.Input("ics.ir.mr.value", "Value in the mean-reversion scenario", values.Mean, ExplanationFormat.Amount, valueSource, reference);
        b.Input("ics.ir.up.value", "Value in the level-up scenario", values.Up, ExplanationFormat.Amount, valueSource, reference);
        b.Input("ics.ir.down.value", "Value in the level-down scenario", values.Down, ExplanationFormat.Amount, valueSource, reference);
        // Sign depends on direction. A liability loses when its value rises (scenario − base), and
        // an asset loses when its value falls (base − scenario).
        string formula = liability ? "MAX(0,{1}-{0})" : "MAX(0,{0}-{1})";
        string description = liability ? "Scenario value − base value, not below zero" : "Base value − scenario value, not below zero";
        // The near-one threshold treats a retained share that is 1 up to floating-point noise as
        // no reinsurance, so the simpler formula is kept. Only liabilities get the retained-share
        // form.
        bool retainedShare = liability && retained < 0.999999999999;
        // The reference order must match the formula placeholders: {0} = baseKey, {1} = scenario
        // key, {2} = retained share. "ics.ir.retained" is appended only when the formula uses {2}.
        string[] Refs(string key) => retainedShare ? new[] { baseKey, key, "ics.ir.retained" } : new[] { baseKey, key };
        if (retainedShare)
        {
            // This input must be added before the Derive calls, which cite it as {2}.
            b.Input("ics.ir.retained", "Share retained after reinsurance", retained, ExplanationFormat.Percent,
                    "1 − the reinsurers' share of the current estimate (a reinsurance asset revalued with it)", reference);
            // Worked example: base 100, level-up value 110, retained 0.8 gives (110 − 100) × 0.8 =
            // 8. A level-up value of 95 gives a negative product, floored to 0.
            formula = "MAX(0,({1}-{0})*{2})";
            description = "(Scenario value − base value) × retained share, not below zero";
        }

        // The loss values come from the caller's losses tuple. The formula and description only
        // explain how that value is read from the inputs.
        Derive(b, "ics.ir.mr", "Mean-reversion loss", losses.Mean, formula, Refs("ics.ir.mr.value"), ExplanationFormat.Amount,
               description, "Scenario loss from the ICS interest rate calculation", reference, cells: MeanCells);
        Derive(b, "ics.ir.up", "Level-up loss", losses.Up, formula, Refs("ics.ir.up.value"), ExplanationFormat.Amount,
               description, "Scenario loss from the ICS interest rate calculation", reference, cells: UpCells);
        Derive(b, "ics.ir.down", "Level-down loss", losses.Down, formula, Refs("ics.ir.down.value"), ExplanationFormat.Amount,
               description, "Scenario loss from the ICS interest rate calculation", reference, cells: DownCells);
        // The charge cites the three scenario loss keys, so it depends on their Derive entries
        // above. For example, losses of 3, 8 and 0 give a charge of 8.
        Derive(b, "ics.ir.charge", "Interest rate charge", losses.Charge, "MAX({0},{1},{2})",
               new[] { "ics.ir.mr", "ics.ir.up", "ics.ir.down" }, ExplanationFormat.Amount,
               "Largest of the three scenario losses", "Item interest rate charge", reference, cells: InterestChargeCells,
               note: "Item amount before the portfolio aggregation across currencies (L2-206 to L2-208).");
        // Marks the charge as the group's headline result.
        b.GroupResult("ics.ir.charge");
    }

    /// <summary>
    /// Used when no interest rate figures can be shown. All four rows get the same reason so the
    /// group keeps the same layout as when it is filled.
    /// </summary>
    private static void BlankInterest(ExplanationBuilder b, string reason, bool sft = false)
    {
        // When sft is set, each row points at a single named cell instead of the shared MeanCells,
        // UpCells, DownCells and InterestChargeCells lists.
        var mean = sft ? new[] { "InterestMeanReversionLoss" } : MeanCells;
        var up = sft ? new[] { "InterestUpLoss" } : UpCells;
        var down = sft ? new[] { "InterestDownLoss" } : DownCells;
        var charge = sft ? new[] { "InterestRateCharge" } : InterestChargeCells;
        Blank(b, "ics.ir.mr", "Mean-reversion loss", reason, mean, ExplanationFormat.Amount, Regulation.Ics.InterestRevaluation);
        Blank(b, "ics.ir.up", "Level-up loss", reason, up, ExplanationFormat.Amount, Regulation.Ics.InterestRevaluation);
        Blank(b, "ics.ir.down", "Level-down loss", reason, down, ExplanationFormat.Amount, Regulation.Ics.InterestRevaluation);
        Blank(b, "ics.ir.charge", "Interest rate charge", reason, charge, ExplanationFormat.Amount, Regulation.Ics.InterestRevaluation);
        // A result is still declared on the blank charge row, so the group has a headline entry in
        // both paths.
        b.GroupResult("ics.ir.charge");
    }

    /// <summary>
    /// Fills the NDSR group in one of two ways. If the audit row is incomplete, it blanks every
    /// field and returns. Otherwise it goes from the base value through scenario values, signed and
    /// recognised losses to the charge, then adds a payment trace.
    /// </summary>
    private static void AddNdsrGroup(ExplanationBuilder b, IcsNdsrAuditRow audit, NdsrItem item, object row, ExplanationContext context)
    {
        // Audit values are read through IcsDisplayMask, so a masked or missing field comes back as
        // null rather than a number.
        double? Audit(string name) => IcsDisplayMask.Value(audit, name);
        IReadOnlyList<string> Cells(string name) => new[] { NdsrCell(name) };

        // The group text states the loss direction for the item kind: an increase in value for
        // liabilities, a fall in value for other items.
        b.Group("Non-default spread risk (NDSR)", item == NdsrItem.Liability
            ? "The liability is revalued with the ICS spread-up and spread-down curves of its bucket; a loss is an increase in value."
            : "The item is repriced with every payment's spread increased and decreased; a loss is a fall in value.");

        // One reason text, built once, is reused on every blank row. It separates repricing that
        // ran but is incomplete (Available) from repricing that could not run, and adds audit.Note
        // through Reason.
        bool complete = IcsDisplayMask.NdsrComplete(audit);
        string noData = complete ? string.Empty : Reason(
                     audit.Available
                        ? "Not shown: the spread repricing for this item is incomplete."
                        : "Not available: the item could not be repriced under the spread scenarios.", audit.Note);

        // Scope and method are shown in both branches, so a reader can still see why the figures
        // are missing.
        b.Text("ics.ndsr.scope", "Scope", ScopeWords(audit), Plain(audit.ScopeBasis), Regulation.Ics.Ndsr);
        b.Text("ics.ndsr.method", "Repricing method", Plain(audit.PricingMethod), Plain(audit.Source), null);
        if (!complete)
        {
            // Blanks every listed audit field under a lowercased key (for example "ics.ndsr.a."
            // plus the field name), keeping the rows even when no figures exist.
            foreach (var (key, label, format) in NdsrAuditFields)
            {
                Blank(b, "ics.ndsr.a." + key.ToLowerInvariant(), label, noData, Cells(key), format,
                      Regulation.Ics.Ndsr);
            }

            Blank(b, "ics.ndsr.up", "NDSR up loss", noData, NdsrUpCells, ExplanationFormat.Amount, Regulation.Ics.Ndsr);
            Blank(b, "ics.ndsr.down", "NDSR down loss", noData, NdsrDownCells, ExplanationFormat.Amount, Regulation.Ics.Ndsr);
            Blank(b, "ics.ndsr.charge", "NDSR charge", noData, NdsrChargeCells, ExplanationFormat.Amount, Regulation.Ics.Ndsr);
            b.GroupResult("ics.ndsr.charge");
            // The early return also skips AddNdsrTrace, so an incomplete item gets no payment
            // table.
            return;
        }
        else
        {
            {
                bool isLiability = item == NdsrItem.Liability;
                // The base value is added first because the residual and both signed-loss formulas
                // cite "ics.ndsr.base" as {0}.
                b.Input("ics.ndsr.base", isLiability ? "Current estimate (base value)" : "Base value",
                        Audit("BaseValue"),
                        ExplanationFormat.Amount,
                        isLiability ? "Current estimate of this liability (ICS valuation curve)" : "Base value priced from the item's cashflows",
                        Regulation.Ics.Ndsr, cells: Cells("BaseValue"));
                // A null model base is shown as a blank row, not omitted. The residual formula
                // below always cites "ics.ndsr.model", so that key must exist.
                var modelBase = Audit("ModelBaseValue");
                if (modelBase is not null)
                {
                    b.Input("ics.ndsr.model", "Base value from the pricing model", modelBase,
                            ExplanationFormat.Amount,
                            "Item repriced from its cashflows or contract terms before any fixed adjustment",
                            cells: Cells("ModelBaseValue"));
                }
                else
                {
                    Blank(b, "ics.ndsr.model", "Base value from the pricing model",
                          "Not produced for this item.", Cells("ModelBaseValue"), ExplanationFormat.Amount);
                }
                // The residual is base minus model value. For example, base 102 and model 100 give
                // 2, and that 2 is added unchanged to both spread scenarios. A null residual keeps
                // the row and adds a "Not used" note.
                Derive(b, "ics.ndsr.residual", "Fixed base adjustment", Audit("CalibrationResidual"),
                       "{0}-{1}", new[] { "ics.ndsr.base", "ics.ndsr.model" }, ExplanationFormat.Amount,
                       "Base value − model value; held unchanged in both spread scenarios", "Fixed base adjustment from the NDSR calculation",
                       cells: Cells("CalibrationResidual"), note: Audit("CalibrationResidual") is null ? "Not used for this item." : string.Empty);
                // These inputs exist only for some pricing methods. OptionalInput shows a
                // not-applicable row when the audit value is null.
                OptionalInput(b, "ics.ndsr.spread", "Pricing spread held fixed", Audit("PricingSpread"),
                              ExplanationFormat.Rate, "Spread solved at base so the model reproduces the market value",
                              cells: Cells("PricingSpread"));
                OptionalInput(b, "ics.ndsr.tenor", "Reference tenor", Audit("ReferenceTenor"),
                              ExplanationFormat.Years, "Last payment date of the item; used only to show a representative spread shock",
                              cells: Cells("ReferenceTenor"));
                OptionalInput(b, "ics.ndsr.refspread", "Current spread at the reference tenor", Audit("ReferenceSpread"),
                              ExplanationFormat.Rate,
                              "Market swap rate + pricing spread − ICS risk-free rate at the reference tenor (or the supplied non-default spread)",
                              cells: Cells("ReferenceSpread"));
                // Worked example of the shock text: a reference spread of 1% gives 0.75%; 0.3%
                // gives 0.225%, raised to the 0.4% floor; 3% gives 2.25%, cut to the 1.5% cap.
                Derive(b, "ics.ndsr.upinc", "Spread increase at the reference tenor", Audit("ReferenceUpIncrement"),
                       "MAX(0.004,MIN(0.015,0.75*ABS({0})))", new[] { "ics.ndsr.refspread" },
                       ExplanationFormat.Rate, "75% of the spread, at least 0.4% and at most 1.5%",
                       "Spread increase from the NDSR calculation", Regulation.Ics.NdsrShock,
                       cells: Cells("ReferenceUpIncrement"), note: Audit("ReferenceUpIncrement") is null ? "Not used for this item." : "Each payment uses the shock for its own tenor; this value is for the reference tenor only.");
                // The decrease has no floor or cap in its formula. A 1% spread gives −0.75%, and a
                // 3% spread gives −2.25%.
                Derive(b, "ics.ndsr.downinc", "Spread decrease at the reference tenor",
                       Audit("ReferenceDownIncrement"), "-0.75*ABS({0})",
                       new[] { "ics.ndsr.refspread" }, ExplanationFormat.Rate, "Minus 75% of the spread",
                       "Spread decrease from the NDSR calculation", Regulation.Ics.NdsrShock,
                       cells: Cells("ReferenceDownIncrement"), note: Audit("ReferenceDownIncrement") is null ? "Not used for this item." : "Each payment uses the shock for its own tenor; this value is for the reference tenor only.");
                // Payment counts per scenario let a reader check that base, up and down valued the
                // same number of payments.
                b.Input("ics.ndsr.count.base", "Payments priced at base", Audit("BaseCashflowCount"),
                        ExplanationFormat.Count, "Number of payments valued", cells: Cells("BaseCashflowCount"));
                b.Input("ics.ndsr.count.up", "Payments priced after the spread increase",
                        Audit("UpCashflowCount"), ExplanationFormat.Count, "Number of payments valued",
                        cells: Cells("UpCashflowCount"));
                b.Input("ics.ndsr.count.down", "Payments priced after the spread decrease",
                        Audit("DownCashflowCount"), ExplanationFormat.Count, "Number of payments valued",
                        cells: Cells("DownCashflowCount"));
                // One description serves both scenario rows. The parenthesised wording covers the
                // down case.
                var scenarioDescription = item == NdsrItem.Liability
                    ? "Liability cashflows discounted with the ICS spread-up (spread-down) curve of its bucket and curve set"
                    : "Every payment re-discounted with its spread increased (decreased) by the L2-218 shock for its tenor";
                b.Input("ics.ndsr.up.value", "Value after the spread increase", Audit("UpValue"),
                        ExplanationFormat.Amount, scenarioDescription, Regulation.Ics.NdsrShock, cells: Cells("UpValue"));
                b.Input("ics.ndsr.down.value", "Value after the spread decrease", Audit("DownValue"),
                        ExplanationFormat.Amount, scenarioDescription, Regulation.Ics.NdsrShock, cells: Cells("DownValue"));
                // Same sign rule as the interest rate losses, but without a zero floor. A negative
                // result is a gain and is kept, because recognition and portfolio netting need the
                // sign.
                string signedFormula = item == NdsrItem.Liability ? "{1}-{0}" : "{0}-{1}";
                string signedDescription = item == NdsrItem.Liability
                    ? "Scenario value − base value (a negative amount is a gain)"
                    : "Base value − scenario value (a negative amount is a gain)";
                Derive(b, "ics.ndsr.up.signed", "Signed loss after the spread increase",
                       Audit("SignedUpLoss"), signedFormula, new[] { "ics.ndsr.base", "ics.ndsr.up.value" },
                       ExplanationFormat.Amount, signedDescription, "Signed loss from the NDSR calculation", Regulation.Ics.Ndsr,
                       cells: Cells("SignedUpLoss"));
                Derive(b, "ics.ndsr.down.signed", "Signed loss after the spread decrease",
                       Audit("SignedDownLoss"), signedFormula, new[] { "ics.ndsr.base", "ics.ndsr.down.value" },
                       ExplanationFormat.Amount, signedDescription, "Signed loss from the NDSR calculation", Regulation.Ics.Ndsr,
                       cells: Cells("SignedDownLoss"));
                // Only derivatives can count part of a gain. Other items pass the signed loss
                // through unchanged.
                if (item == NdsrItem.Derivative)
                {
                    b.Input("ics.ndsr.benefit", "Share of gains recognised", Audit("AppliedBenefitFactor"),
                            ExplanationFormat.Percent,
                            "Derivative NDSR settings: recognised mitigation share (zero unless the derivative is an eligible, sourced hedge)",
                            Regulation.Ics.NdsrMitigation, cells: Cells("AppliedBenefitFactor"));
                    // Worked example: signed loss −50 with benefit factor 0.4 gives −20. A signed
                    // loss of +30 stays 30 whatever the factor.
                    Derive(b, "ics.ndsr.up.rec", "Recognised loss after the spread increase", Audit("RecognisedUpLoss"),
                           "IF({0}>=0,{0},{1}*{0})", new[] { "ics.ndsr.up.signed", "ics.ndsr.benefit" },
                           ExplanationFormat.Amount,
                           "A loss counts in full; a gain counts only at the recognised share",
                           "Recognised loss after mitigation and any renewal cost (derivative NDSR settings)",
                           Regulation.Ics.NdsrMitigation, cells: Cells("RecognisedUpLoss"));
                    Derive(b, "ics.ndsr.down.rec", "Recognised loss after the spread decrease", Audit("RecognisedDownLoss"),
                           "IF({0}>=0,{0},{1}*{0})", new[] { "ics.ndsr.down.signed", "ics.ndsr.benefit" },
                           ExplanationFormat.Amount,
                           "A loss counts in full; a gain counts only at the recognised share",
                           "Recognised loss after mitigation and any renewal cost (derivative NDSR settings)",
                           Regulation.Ics.NdsrMitigation, cells: Cells("RecognisedDownLoss"));
                }
                else
                {
                    // The benefit row is blanked rather than omitted, so every item kind has the
                    // same set of keys.
                    Blank(b, "ics.ndsr.benefit", "Share of gains recognised", "Applies only to risk-mitigating derivatives.", Cells("AppliedBenefitFactor"), ExplanationFormat.Percent);
                    Derive(b, "ics.ndsr.up.rec", "Recognised loss after the spread increase", Audit("RecognisedUpLoss"), "{0}",
                           new[] { "ics.ndsr.up.signed" }, ExplanationFormat.Amount, "Same as the signed loss",
                           "Recognised loss from the NDSR calculation", Regulation.Ics.Ndsr, cells: Cells("RecognisedUpLoss"));
                    Derive(b, "ics.ndsr.down.rec", "Recognised loss after the spread decrease", Audit("RecognisedDownLoss"), "{0}", new[] { "ics.ndsr.down.signed" }, ExplanationFormat.Amount, "Same as the signed loss",
                           "Recognised loss from the NDSR calculation", Regulation.Ics.Ndsr, cells: Cells("RecognisedDownLoss"));
                }

                // The floored losses and the charge are read from the display row, not the audit
                // row. A null value here leaves the row with the "incomplete" note.
                var up = IcsDisplayMask.Value(row, "DisplayNdsrUpLoss");
                var down = IcsDisplayMask.Value(row, "DisplayNdsrDownLoss");
                var charge = IcsDisplayMask.Value(row, "DisplayNdsrCharge");
                const string incomplete = "Not shown: this item's current estimate or spread calculation is incomplete.";

                // Flooring at zero means a gain shows as 0 at item level. For example, a
                // recognised up loss of −20 shows 0, and 15 shows 15.
                Derive(b, "ics.ndsr.up", "NDSR up loss", up, "MAX(0,{0})", new[] { "ics.ndsr.up.rec" },
                       ExplanationFormat.Amount, "Recognised loss, not below zero",
                       "NDSR up loss from the NDSR calculation", Regulation.Ics.Ndsr, cells: NdsrUpCells, note: up is not null ? string.Empty : incomplete);
                Derive(b, "ics.ndsr.down", "NDSR down loss", down, "MAX(0,{0})",
                       new[] { "ics.ndsr.down.rec" }, ExplanationFormat.Amount, "Recognised loss, not below zero",
                       "NDSR down loss from the NDSR calculation", Regulation.Ics.Ndsr, cells: NdsrDownCells, note: down is not null ? string.Empty : incomplete);
                // For liabilities the charge cites the floored up and down losses. For other items
                // it cites the recognised losses with an explicit zero, which gives the same
                // number: for example −20 and 15 give 15, and −20 and −5 give 0.
                if (item == NdsrItem.Liability)
                {
                    Derive(b, "ics.ndsr.charge", "NDSR charge", charge, "MAX({0},{1})",
                           new[] { "ics.ndsr.up", "ics.ndsr.down" }, ExplanationFormat.Amount,
                           "Larger of the up and down losses", "Item NDSR charge", Regulation.Ics.Ndsr, cells: NdsrChargeCells,
                           note: charge is not null
                               ? "Item amount; the portfolio adds signed losses of all items before the zero floor."
                               : incomplete);
                }
                else
                {
                    Derive(b, "ics.ndsr.charge", "NDSR charge", charge, "MAX(0,{0},{1})",
                           new[] { "ics.ndsr.up.rec", "ics.ndsr.down.rec" }, ExplanationFormat.Amount,
                           "Largest of zero and the two recognised losses", "Item NDSR charge", Regulation.Ics.Ndsr, cells: NdsrChargeCells,
                           note: charge is not null
                               ? "Item amount; the portfolio adds signed losses of all items before the zero floor."
                               : incomplete);
                }
                b.GroupResult("ics.ndsr.charge");

                // Runs only on the complete branch, after the group result, so the table follows
                // the calculated figures.
                AddNdsrTrace(b, item, context);
            }
        }
    }

    /// <summary>Shows a calculation input only for items it applies to.</summary>
    private static string OptionalInput(ExplanationBuilder b, string key, string label, double? value,
                                        ExplanationFormat format, string source,
                                        IReadOnlyList<string> cells)
        => value is null
            ? b.NotApplicable(key, label, "Not used for this item.", format, Regulation.Ics.Ndsr, cells)
            : b.Input(key, label, value, format, source, Regulation.Ics.Ndsr, cells: cells);

    /// <summary>
    /// Maps the audit scope code to display text. "Excluded" is split by whether the basis is
    /// supplied evidence. A blank scope is read as spread-sensitive, and any other code goes
    /// through Plain.
    /// </summary>
    private static string ScopeWords(IcsNdsrAuditRow audit)
    {
        if (audit.Scope == "Excluded")
        {
            return audit.ScopeBasis == "Evidence supplied"
                ? "Not applied (supplied scope decision)"
                : "Not applied (outside the NDSR scope)";
        }

        if (audit.Scope == "No modelled spread sensitivity")
        {
            return "No spread sensitivity in the contract model";
        }

        return string.IsNullOrWhiteSpace(audit.Scope) ? "Spread-sensitive item" : Plain(audit.Scope);
    }

    /// <summary>
    /// Adds a payment table only for assets whose snapshot holds at least one NDSR cashflow.
    /// </summary>
    private static void AddNdsrTrace(ExplanationBuilder b, NdsrItem item, ExplanationContext context)
    {
        // The property pattern fails for a null snapshot, a null cashflow list or an empty one, so
        // all three return without a table.
        if (item != NdsrItem.Asset || context.Snapshot is not { IcsNdsrCashflows.Count: > 0 } snapshot)
        {
            return;
        }

        b.Table(PaymentTable("NDSR payments by scenario", snapshot.IcsNdsrCashflows,
                             Plain(snapshot.IcsNdsrEvidenceNote)));
    }

    /// <summary>
    /// Builds a payment-by-scenario table. Each row's object array must follow the column order
    /// declared below.
    /// </summary>
    private static ExplanationTable PaymentTable(
        string title, List<ItemDiscountedCashflow> payments, string note)
    {
        // The currency label comes from the first payment with a non-blank currency. If none has
        // one, the label is empty.
        string currency = payments.Select(x => x.Currency).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        // At most 200 rows are kept so the table stays small. For example, 350 payments give 200
        // rows.
        var rows = payments.Take(200)
                           .Select(x => (IReadOnlyList<object?>)new object?[]
                           {
                               ScenarioWords(x.Scenario), x.TimeYears, x.Amount,
                               x.DiscountRate, x.DiscountFactor, x.LocalPv
                           })
                           .ToList();
        // With 350 payments this adds " The first 200 of 350 payments are shown.". With 200 or
        // fewer it adds nothing.
        string capped = payments.Count > 200 ? $" The first 200 of {payments.Count} payments are shown." : string.Empty;
        // The currency label is attached only to the two amount columns.
        return new ExplanationTable
        {
            Title = title,
            Columns =
            [
                new("Scenario", ExplanationFormat.Text),
                new("Time", ExplanationFormat.Years),
                new("Payment", ExplanationFormat.Amount, currency),
                new("Discount rate", ExplanationFormat.Rate),
                new("Discount factor", ExplanationFormat.Factor),
                new("Present value", ExplanationFormat.Amount, currency),
            ],
            Rows = rows,
            Note = (note + capped).Trim(),
        };
    }

    // -- wording -------------------------------------------------------------

    /// <summary>
    /// Reads a product-data identifier — a camelCase enumeration value or a profile name —
    /// as business wording, preserving the note's own trailing detail.
    /// </summary>
    internal static string Plain(string? text)
    {
        // A null or blank note gives an empty string, so callers can concatenate the result
        // without a null check.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var value = text.Trim();
        // Replacements run in Wording order, each on the output of the previous one. MatchCase
        // keeps a capitalised match capitalised.
        foreach (var (pattern, replacement) in Wording)
        {
            value = pattern.Replace(value, m => MatchCase(m.Value, replacement));
        }

        // CamelCaseToken splitting runs after the word replacements, so replaced text is split as
        // well.
        value = CamelCaseToken.Replace(value, m => SplitIdentifier(m.Value));
        value = Spaces.Replace(value, " ").Trim();
        // Only the first character is upper-cased, and the rest keeps its case. The length check
        // avoids indexing an empty string left after trimming.
        return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Condenses a note, first read as business wording by <see cref="Plain"/>, for a small
    /// table cell.
    /// </summary>
    internal static string Brief(string? text)
    {
        // Plain runs first, so Compact always receives readable wording rather than a raw
        // identifier.
        return BusinessNoticePresentation.Compact(Plain(text));
    }

    /// <summary>
    /// Keeps the capitalisation of the matched token when writing its replacement.
    /// </summary>
    private static string MatchCase(string original, string replacement)
    {
        // The guard keeps the indexing below from failing on empty strings. An empty original
        // returns the replacement as written.
        if (replacement.Length == 0 || original.Length == 0)
        {
            return replacement;
        }

        // Only the first letter of the match is checked. "Abc" with replacement "foo" gives "Foo",
        // and "abc" gives "foo" unchanged.
        return char.IsUpper(original[0])
            ? char.ToUpperInvariant(replacement[0]) + replacement[1..]
            : replacement;
    }

    /// <summary>
    /// Reads a camelCase or PascalCase identifier word by word, keeping runs of capitals
    /// (such as ALVIRIO) together.
    /// </summary>
    private static string SplitIdentifier(string token)
    {
        // Empty pieces from the split are dropped. A piece of two or more letters that are all
        // upper case stays as it is. Any other piece is lowercased, including a single capital
        // letter, or a piece containing a digit, since digits are not upper case.
        var words = CamelCaseSplit.Split(token)
            .Where(x => x.Length > 0)
            .Select(x => x.Length > 1 && x.All(char.IsUpper) ? x : x.ToLowerInvariant());
        return string.Join(" ", words);
    }

    /// <summary>
    /// Any status other than Complete or Partial is reported as not calculated.
    /// </summary>
    private static string StatusWords(IcsCalculationStatus status) => status switch
    {
        IcsCalculationStatus.Complete => "complete",
        IcsCalculationStatus.Partial => "incomplete",
        _ => "not calculated",
    };

    /// <summary>
    /// Any bucket other than Middle or Top is reported as the general bucket.
    /// </summary>
    private static string BucketWords(IcsLiabilityBucket bucket) => bucket switch
    {
        IcsLiabilityBucket.Middle => "Middle bucket",
        IcsLiabilityBucket.Top => "Top bucket",
        _ => "General bucket",
    };

    private static string CurveSetWords(string? curveSetId)
        => string.IsNullOrWhiteSpace(curveSetId) ? "default curve set (no name)" : "curve set " + curveSetId.Trim();

    /// <summary>
    /// A "prefix:suffix" code keeps its prefix and words the suffix. "RFR:Up" gives "RFR level up".
    /// An unknown suffix is mapped through this method again and lowercased.
    /// </summary>
    private static string ScenarioWords(string? scenario)
    {
        var value = (scenario ?? string.Empty).Trim();
        int colon = value.IndexOf(':');
        // A colon at position 0 leaves no prefix, so such a value falls through to the whole-value
        // lookup below.
        if (colon > 0)
        {
            string prefix = value[..colon], suffix = value[(colon + 1)..];
            return prefix + " " + suffix switch
            {
                "MR" => "mean reversion",
                "Up" => "level up",
                "Down" => "level down",
                _ => ScenarioWords(suffix).ToLowerInvariant(),
            };
        }

        // Codes not listed here are passed to Plain.
        return value switch
        {
            "RFR" => "Base (risk-free curve)",
            "Valuation" => "Base (valuation curve)",
            "Base" or "NdsrBase" => "Base",
            "RfrInterestMeanReversion" or "InterestMeanReversion" => "Mean reversion",
            "RfrInterestUp" or "InterestUp" => "Level up",
            "RfrInterestDown" or "InterestDown" => "Level down",
            "NdsrUp" => "Spread increase",
            "NdsrDown" => "Spread decrease",
            "Relevant" => "Relevant curve",
            "RelevantPlus1Bp" => "Relevant curve plus 0.01%",
            _ => Plain(value),
        };
    }

    /// <summary>
    /// Maps maturity band labels to wording. An empty band shows a dash, and unmatched labels go to
    /// Plain.
    /// </summary>
    private static string BandWords(string? band)
    {
        string value = (band ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return "—";
        }

        if (value.StartsWith("14+", StringComparison.Ordinal))
        {
            return "14 years or more";
        }

        // Expects "lower-upper (" at the start. For example, "3-4 (…)" gives "Over 3 and up to 4
        // years". A number too large for int fails TryParse and falls through to the checks below.
        var match = Regex.Match(value, @"^(\d+)-(\d+)\s*\(");
        if (match.Success
            && int.TryParse(match.Groups[1].Value, NumberStyles.None, Invariant, out int lower)
            && int.TryParse(match.Groups[2].Value, NumberStyles.None, Invariant, out int upper))
        {
            // A lower bound of 0 gives "Up to 1 year" whatever the upper bound. A lower bound of
            // 13 gets its own wording.
            return lower == 0
                ? "Up to 1 year"
                : lower == 13 ? "Over 13 and under 14 years"
                : $"Over {lower.ToString(Invariant)} and up to {upper.ToString(Invariant)} years";
        }

        if (value.StartsWith("Fixed factor", StringComparison.OrdinalIgnoreCase))
        {
            return "Fixed factor (no maturity band)";
        }

        if (value.StartsWith("Exempt", StringComparison.OrdinalIgnoreCase))
        {
            return "Exempt (no maturity band)";
        }

        return Plain(value);
    }

    private static string SegmentWords(string? segment)
    {
        // A blank segment or "None", in any letter case, reads as no equity.
        return string.IsNullOrWhiteSpace(segment) || segment.Equals("None", StringComparison.OrdinalIgnoreCase) ? "No equity" : Plain(segment);
    }

    private static string TreatmentWords(string? treatment)
    {
        // A blank treatment or "Auto", in any letter case, reads as automatic. Other values go
        // through Plain.
        return string.IsNullOrWhiteSpace(treatment) || treatment.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            ? "Automatic (by asset type)" : Plain(treatment);
    }
}
