/*
 * Builds step-by-step explanations of an item's SAM credit step, spread risk shock and interest
 * rate changes, using the same factor tables as the calculation. The spread path clamps the
 * duration, finds where it sits in the table of durations, then either reads one factor or
 * interpolates between two. It applies the LGD adjustment and, for infrastructure debt, a reduced
 * share. Every figure is recorded in a shared ExplanationBuilder under a string key, and later
 * formulas name their operands by the keys that earlier calls returned. The interest rate part
 * records four revaluation changes, or a single note when the item has none.
 */
using System;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

// ---------------------------------------------------------------------------
//  The SAM explainer, which walks the FSI 4.1 calculation steps, the shocks and the
//  factor tables item by item, producing the same figures as the calculation.
// ---------------------------------------------------------------------------
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    // ---- Section 3: assigning the step -------------------------------------------

    // An unrated item (step below 1) is stepped one below the lowest-rated South African
    // bank, whose CQS comes from LowestSaBankCqs, and never beyond step 18; without that
    // input it is stepped at 18.
    private static (int Step, string Note) BankStep(int step, SamInputs inputs)
    {
        // A rated step is returned as it is, without the cap of 18, and with an empty note.
        if (step >= 1) return (step, string.Empty);
        var sa = inputs.Item("LowestSaBankCqs");
        // The pattern fails both for a missing value and for one below 1, so a CQS of 0 falls
        // through to step 18 just like a missing input.
        if (sa is >= 1)
        {
            // Math.Round rounds half to even by default, so a CQS of 4.4 or 4.5 gives 4 and step
            // 5. A CQS of 18 gives min(18, 19) = 18.
            var lowest = (int)Math.Round(sa.Value);
            return (Math.Min(18, lowest + 1),
                $" (unrated: one step below the lowest-rated South African bank, CQS {lowest})");
        }
        return (18, " (unrated and no LowestSaBankCqs: step 18)");
    }

    // ---- Section 6: the spread risk shock (Attachment 4 Part A)

    private static string SpreadFactorSteps(ExplanationBuilder b, SamAssetChargeResult row,
        double spreadShock, SamCalculationPackage package, CanadaFactorBook book)
    {
        // The modified duration: the reported duration, held between the shortest and the
        // longest durations of the table — A.2–A.3.
        var duration = Math.Clamp(row.Duration ?? SamFactors.SpreadDurations[0],
            SamFactors.SpreadDurations[0], SamFactors.SpreadDurations[^1]);
        SamFactors.SpreadFactor(book, row.Step, row.Duration ?? 0);

        // The factor: the Table 1 value at the duration, which Attachment 4 A.4 leaves to
        // the insurer to interpolate between the table's own durations.
        var durations = SamFactors.SpreadDurations;
        // The scan stops at the first table duration not below the clamped duration, and the 1e-12
        // margin absorbs floating-point noise. The index therefore marks the upper end of the
        // bracket, or the exact table entry. Because the duration was clamped to the last entry,
        // the index never runs past the table.
        int i = 0;
        while (i < durations.Length - 1 && durations[i] < duration - 1e-12) i++;
        {
            // An out-of-range step is set to 18 only as a placeholder, which the block below
            // replaces with the configured unrated step.
            var step = row.Step is >= 1 and <= 18 ? row.Step : 18;
            if (row.Step is < 1 or > 18)                                       // the unrated fallback
            {
                var key = FactorByKey(b, "sam.a.sp.unrated", "Step an unrated issuer is read at",
                    package, book, "Market.Spread.UnratedStep", Regulation.Sam.Spread, ExplanationFormat.Count);
                // The configured step is rounded and held to 1..18. A missing entry or a missing
                // value leaves step 18.
                step = Math.Clamp((int)Math.Round(b.Get(key)?.Value ?? 18d), 1, 18);
            }

            // The note is chosen from the raw duration, so it tells which clamp applied, but the
            // recorded value is the clamped duration that the interpolation uses.
            var d = b.Input("sam.a.sp.d", "Modified duration used", duration, ExplanationFormat.Count,
                row.Duration is null
                    ? "No duration: the one-year minimum (Attachment 4 A.3; enter SAM_Duration)"
                    : row.Duration < SamFactors.SpreadDurations[0]
                        ? "The modified duration above, raised to the one-year minimum (Attachment 4 A.3)"
                        : row.Duration > SamFactors.SpreadDurations[^1]
                            ? "The modified duration above, capped at 20 years (Attachment 4 A.3)"
                            : "The modified duration above (Attachment 4 A.2–A.3)",
                Regulation.Sam.Spread);

            string factor;
            // The index is 0 only when the clamped duration equals the shortest table duration. So
            // both conditions mean the duration lies on a table entry and a single factor can be
            // read without interpolation.
            if (i == 0 || Math.Abs(durations[i] - duration) < 1e-12)
            {
                factor = FactorByKey(b, "sam.a.sp.factor",
                    $"Spread factor ({SamItemCatalog.StepDisplay(step)}, {SamFactors.TermLabel(durations[i])} years)",
                    package, book, SamFactors.SpreadKey(step, durations[i]),
                    Regulation.Sam.Spread, ExplanationFormat.Percent);
            }
            else
            {
                var lower = FactorByKey(b, "sam.a.sp.lo",
                    $"Factor at {SamFactors.TermLabel(durations[i - 1])} years ({SamItemCatalog.StepDisplay(step)})",
                    package, book, SamFactors.SpreadKey(step, durations[i - 1]),
                    Regulation.Sam.Spread, ExplanationFormat.Percent);
                var upper = FactorByKey(b, "sam.a.sp.hi",
                    $"Factor at {SamFactors.TermLabel(durations[i])} years ({SamItemCatalog.StepDisplay(step)})",
                    package, book, SamFactors.SpreadKey(step, durations[i]),
                    Regulation.Sam.Spread, ExplanationFormat.Percent);
                var durationLow = b.Input("sam.a.sp.dlo", "Lower duration of the table", durations[i - 1],
                    ExplanationFormat.Years, "FSI 4.1 Attachment 4 Part A", Regulation.Sam.Spread);
                var durationHigh = b.Input("sam.a.sp.dhi", "Upper duration of the table", durations[i],
                    ExplanationFormat.Years, "FSI 4.1 Attachment 4 Part A", Regulation.Sam.Spread);
                // With a lower factor of 2%, an upper factor of 4% and the duration a quarter of
                // the way between the two table durations, the factor is 2% + 2% × 0.25 = 2.5%. A
                // missing factor entry counts as 0, and the result is held to 0..100%. The
                // placeholders {0} to {4} follow the order of the key list that comes after the
                // formula.
                factor = b.Calc("sam.a.sp.factor", "Spread factor",
                    Math.Clamp((b.Get(lower)?.Value ?? 0) + ((b.Get(upper)?.Value ?? 0) - (b.Get(lower)?.Value ?? 0))
                        * (duration - durations[i - 1]) / (durations[i] - durations[i - 1]), 0, 1),
                    "MIN(1,MAX(0,{0}+({1}-{0})*({2}-{3})/({4}-{3})))",
                    [lower, upper, d, durationLow, durationHigh],
                    ExplanationFormat.Percent,
                    "Linear between the durations of the table (Attachment 4 A.4 leaves the interpolation to the insurer)",
                    Regulation.Sam.Spread);
            }

            // The LGD adjustment is recorded for both branches below, so each shock formula can
            // name it as an operand.
            var lgdAdj = Factor(b, "sam.a.sp.lgd", "LGD_adj", package,
                SamFactors.LgdAdjustment(book),
                Regulation.Sam.Spread, ExplanationFormat.Factor);
            // Infrastructure debt: only 70% of the shock (Attachment 4).
            if (row.Category == "Infrastructure debt")
            {
                var share = Factor(b, "sam.a.sp.infra", "Share for qualifying infrastructure debt",
                    package, SamFactors.InfrastructureDebtShare(book), Regulation.Sam.Spread,
                    ExplanationFormat.Percent);
                // The value shown is the spreadShock passed in from the calculation, not a product
                // computed here. The formula text and operand keys describe how that value is
                // made, so they have to stay in step with the calculation.
                return CanadaExplainerSupport.Derive(b, "sam.a.sp.shock", "Spread shock", spreadShock,
                    "MIN(1,MAX(0,{0}*{1}*{2}))", [factor, lgdAdj, share], "Factor × LGD_adj × 70%, between 0 and 100%",
                    "Spread shock", ExplanationFormat.Percent, Regulation.Sam.Spread, ["SpreadShock"]);
            }
            // Every other category takes the plain product of the factor and LGD_adj, held to
            // 0..100%.
            return CanadaExplainerSupport.Derive(b, "sam.a.sp.shock", "Spread shock", spreadShock,
                "MIN(1,MAX(0,{0}*{1}))", [factor, lgdAdj], "Factor × LGD_adj, between 0 and 100%",
                "Spread shock", ExplanationFormat.Percent, Regulation.Sam.Spread, ["SpreadShock"]);
        }
    }

    // ---- Section 5: the interest rate risk shock (Attachment 3) ------------------

    // The four shocked changes in the base-case own funds — FSI 4.1 5.8, 5.10–5.11. One
    // note stands for them when the item produces none of them.

    private static void RateChanges(ExplanationBuilder b, string p, double? nominalUp, double? nominalDown,
        double? realUp, double? realDown, string what)
    {
        // When all four changes are missing, one group note and a not-applicable entry for each of
        // the four result columns are written with the same reason, and nothing else is recorded.
        if (nominalUp is null && nominalDown is null && realUp is null && realDown is null)
        {
            b.Group("Interest rate risk (FSI 4.1 section 5)",
                "Not revalued in the interest rate risk: not interest-rate sensitive, no contractual " +
                "cash flows, or no curve for its currency.");
            NotApplicable(b, p + "ir.", "Not revalued in the interest rate risk: not interest-rate sensitive, " +
                "no contractual cash flows, or no curve for its currency.",
                ("NominalUpChange", "Change with the nominal rates up", ExplanationFormat.Amount),
                ("NominalDownChange", "Change with the nominal rates down", ExplanationFormat.Amount),
                ("RealUpChange", "Change with the real rates up", ExplanationFormat.Amount),
                ("RealDownChange", "Change with the real rates down", ExplanationFormat.Amount));
            return;
        }
        // The wording stresses that these figures are per-item contributions only, since the
        // requirement itself comes from the net change across own funds.
        b.Group("Interest rate risk (FSI 4.1 section 5)",
            what + " on the shocked curves; the requirement is set on the net change of own funds, not by item.");

        // The local helper uses b and p from the enclosing method. It records a change under p
        // plus its key and links it to its result cell, or marks that row not applicable, so a
        // nominal-only item still shows all four rows.
        void Change(string key, string label, double? value, string source, string cell)
        {
            if (value is double v)
                b.Input(p + key, label, v, ExplanationFormat.Amount, source,
                    Regulation.Sam.InterestShocks, cells: [cell]);
            else b.NotApplicable(p + key, label,
                "Not revalued on this curve (an inflation-linked item moves with the real curve " +
                "only, a nominal one with the nominal curve).",
                ExplanationFormat.Amount, Regulation.Sam.InterestShocks, [cell]);
        }

        Change("ir.nu", "Change with the nominal rates up", nominalUp,
            "Revalued with the nominal spot rates × (1 + the upward shock of Attachment 3 Part A), at least +1 point, the real curve held (FSI 4.1 5.8, 5.11)",
            "NominalUpChange");
        Change("ir.nd", "Change with the nominal rates down", nominalDown,
            "Revalued with the nominal spot rates × (1 + the downward shock, negative), at least −1 point; 0% where the rate is below 1%, and no negative forward rate (FSI 4.1 5.11 and its footnote 2)",
            "NominalDownChange");
        Change("ir.ru", "Change with the real rates up", realUp,
            "Revalued with the real spot rates × (1 + the upward shock of Attachment 3 Part B), at least +1 point, the nominal curve held (FSI 4.1 5.10–5.11)",
            "RealUpChange");
        Change("ir.rd", "Change with the real rates down", realDown,
            "Revalued with the real spot rates × (1 + the downward shock), at least −1 point, with no floor (FSI 4.1 5.11)",
            "RealDownChange");
    }
}
