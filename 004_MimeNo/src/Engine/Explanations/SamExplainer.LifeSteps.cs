/*
 * Builds the life underwriting part of a SAM liability explanation for one block's charge row. It
 * adds a group of explanation steps to the builder, one per life risk, and closes the group with
 * an undiversified total whose step id it returns. The row's LifeMethod picks one of three paths:
 * projection results shown as plain inputs next to the factors behind them, simplified formulas
 * derived step by step from the liability line's capital at risk, decrement rate and term, or a
 * not-modelled path that only shows the row's values. Steps are referenced by the string ids the
 * builder returns, so a step must exist before any derivation that names it. The capital-at-risk
 * step id also leaves through an out parameter.
 */
using System;
using System.Linq;

using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns the step id of the block's undiversified life total, which is also set as the
    /// group's result. net is a step id that the annuity longevity formula uses as BE and that is
    /// handed to MassLapseSteps. durationStep may be null, and then the term n is shown as a plain
    /// input. The numbers come from row, which is already computed; this method only lays out how
    /// each number arises and links it to its cell.
    /// </summary>
    private static string LifeSteps(
        ExplanationBuilder b, SamLiabilityChargeResult row, SamLiabilityLineInput? line,
        string net, string durationStep,
        SamCalculationPackage package,
        CanadaFactorBook book, SamInputs inputs, ExplanationContext ctx,
        out string car)
    {
        // car is only assigned in the Simplified branch; on the Projection and Not modelled paths
        // the caller receives null despite the non-nullable type, so callers must not read it
        // unless LifeMethod is "Simplified" and a line was given.
        car = null!;
        
        // Shared wording for a stress that the simplified formulas leave out for this product. The
        // step still shows row's value and links to its cell, so the audit trail has one step per
        // risk whatever the product.
        string NotStressed(string u, string label, double value, string cell, RegulationReference reference) =>
            b.Input(u, label, value, ExplanationFormat.Amount,
                "Not stressed by the simplified calculation of a " + row.Product.ToLowerInvariant()
                + " product: 0", reference, cells: [cell]);

        // Every one of these step ids must be set on each path below, because the total at the end
        // references all eleven; a new branch that skips one will not compile.
        string mortalityStep, longevityStep, medicalStep, incomeStep, lapseUpStep, lapseDownStep, massLapseStep,
            expenseStep, catastropheMortalityStep, catastropheMorbidityStep, retrenchmentStep;
        // With no line, the block counts as individual business for the mass lapse steps.
        bool groupBusiness = line?.GroupBusiness ?? false;
        // The heading text depends on LifeMethod alone. The branches below also need a line for
        // the simplified path, so a Simplified row without a line gets this simplified heading but
        // the not-modelled steps.
        b.Group("Life underwriting risk (FSI 4.2)",
            row.LifeMethod switch
            {
                "Projection" => "The block's insurance component projection re-run under each stress at a flat rate; "
                                + "each stress is the rise in the present value × the scale × FX, not below zero.",
                "Simplified" => "The simplified calculations of FSI 4.2 Attachments 1–7 from the capital at risk (CAR), "
                                + "the annual decrement rate q and the term n.",
                _ => "No insurance component terms and no simplified inputs: the life underwriting risks are not "
                     + "measured for this block."
            });
        b.Text("sam.l.life.method", "Method", row.LifeMethod, "Projection (insurance component terms), "
            + "Simplified (SAM_CapitalAtRisk with SAM_AnnualDecrementRate) or Not modelled", Regulation.Sam.SimplifiedLife, "", ["LifeMethod"]);
        // Each branch adds the same set of step ids (mortality, longevity, medical, income,
        // lapses, mass lapse, expense, catastrophes, retrenchment), so the final formula's
        // placeholders {0}..{10} always resolve whatever method the row used.
        if (row.LifeMethod == "Projection")
        {
            // The discount rate, scale and modelled present value give context only. Their
            // returned ids are dropped, so they are not referenced by any stress step or by the
            // total.
            b.Input("sam.l.life.rate", "Discount rate of the projection", row.DiscountRate, ExplanationFormat.Percent,
                "The SAM RiskFree curve (else the run's risk-free curve) at the block's duration, plus the "
                + "illiquidity premium of an eligible block", Regulation.Sam.RiskFreeCurve, cells: ["DiscountRate"]);
            b.Input("sam.l.life.scale", "Model scale", row.ModelScale, ExplanationFormat.Count, row.ModelScaleNote,
                Regulation.Sam.LifeRisk, cells: ["ModelScale"]);
            b.Input("sam.l.life.pv", "Modelled present value", row.ModelPresentValue, ExplanationFormat.Amount,
                "The projection's present value × scale × FX", Regulation.Sam.LifeRisk, cells: ["ModelPresentValue"]);
            // On the projection path the ids returned by Factor are discarded. The factors appear
            // beside the stresses but are not formula inputs, because each stress value is read
            // straight from row.
            Factor(b, "sam.l.life.f.mort", "Rise in the mortality rates", package,
                SamFactors.Mortality(book), Regulation.Sam.Mortality, ExplanationFormat.Percent);
            // Each projection stress is a plain input rather than a derivation, since the stressed
            // re-run happens before this method is called. The step can only show the value, how
            // it was measured and its cell.
            mortalityStep = b.Input("sam.l.life.mort", "Mortality", row.Mortality, ExplanationFormat.Amount,
                "The rise in the projected present value under the stress, × scale × FX, not below zero", Regulation.Sam.Mortality,
                cells: ["Mortality"]);
            Factor(b, "sam.l.life.f.long", "Fall in the mortality rates", package,
                SamFactors.Longevity(book), Regulation.Sam.Longevity, ExplanationFormat.Percent);
            Factor(b, "sam.l.life.f.impr", "Addition to the mortality improvements", package,
                SamFactors.LongevityImprovement(book), Regulation.Sam.Longevity, ExplanationFormat.Percent);
            longevityStep = b.Input("sam.l.life.long", "Longevity", row.Longevity, ExplanationFormat.Amount,
                "The rise in the projected present value under the stress, × scale × FX, not below zero", Regulation.Sam.Longevity,
                cells: ["Longevity"]);
            // Factor steps are shown only when the stress produced a positive result, so a block
            // without that risk does not list factors that had no effect.
            if (row.DisabilityMedical > 0)
            {
                Factor(b, "sam.l.life.f.med", "Rise in the medical expense claims", package,
                    SamFactors.MedicalClaims(book), Regulation.Sam.Disability, ExplanationFormat.Percent);
                Factor(b, "sam.l.life.f.medinf", "Rise in the medical inflation", package,
                    SamFactors.MedicalInflation(book), Regulation.Sam.Disability, ExplanationFormat.Percent);
            }

            // This note depends on the product, not on the value, so a medical expense block whose
            // stress came out as 0 still gets the projection wording. The income note below
            // instead depends on the value being positive.
            medicalStep = b.Input("sam.l.life.med", "Disability-morbidity: medical expense", row.DisabilityMedical, ExplanationFormat.Amount,
                row.Product == "Medical expense"
                    ? "The rise in the projected present value under the stress, × scale × FX, not below zero"
                    : "Not a medical expense product: 0", Regulation.Sam.Disability, cells: ["DisabilityMedical"]);
            if (row.DisabilityIncome > 0)
            {
                Factor(b, "sam.l.life.f.inc", "Rise in the disability incidence", package,
                    SamFactors.DisabilityIncidence(book), Regulation.Sam.Disability, ExplanationFormat.Percent);
                Factor(b, "sam.l.life.f.rec", "Fall in the recovery rates", package,
                    SamFactors.DisabilityRecovery(book), Regulation.Sam.Disability, ExplanationFormat.Percent);
            }

            incomeStep = b.Input("sam.l.life.inc", "Disability-morbidity: income protection and lump sum", row.DisabilityIncome, ExplanationFormat.Amount,
                row.DisabilityIncome > 0
                    ? "The rise in the projected present value under the stress, × scale × FX, not below zero"
                    : "No disability incidence modelled: 0", Regulation.Sam.Disability, cells: ["DisabilityIncome"]);
            // One shared level factor drives both directions, so it is shown once if either lapse
            // result is positive.
            if (row.LapseUp + row.LapseDown > 0)
            {
                Factor(b, "sam.l.life.f.lapse", "Rise and fall in the lapse rates", package,
                    SamFactors.LapseLevel(book), Regulation.Sam.Lapse, ExplanationFormat.Percent);
            }

            lapseUpStep = b.Input("sam.l.life.lup", "Lapse up", row.LapseUp, ExplanationFormat.Amount,
                "The rise in the projected present value under the stress, × scale × FX, not below zero", Regulation.Sam.Lapse,
                cells: ["LapseUp"]);
            lapseDownStep = b.Input("sam.l.life.ldown", "Lapse down", row.LapseDown, ExplanationFormat.Amount,
                "The rise in the projected present value under the stress, × scale × FX, not below zero", Regulation.Sam.Lapse,
                cells: ["LapseDown"]);
            // Each branch passes its own wording as the last argument of MassLapseSteps, and the
            // returned id becomes one of the three alternatives in the lapse maximum of the total.
            massLapseStep = MassLapseSteps(b, row, line, net, package, book, ctx, groupBusiness,
                "The rise in the projected present value under the stress, × scale × FX, not below zero");
            // Unlike the disability, lapse and retrenchment factors, the expense factor is shown
            // whatever the expense result, even when it is 0.
            Factor(b, "sam.l.life.f.exp", "Rise in the expenses", package,
                SamFactors.Expense(book), Regulation.Sam.Expense, ExplanationFormat.Percent);
            expenseStep = b.Input("sam.l.life.exp", "Expense", row.Expense, ExplanationFormat.Amount,
                "The rise in the projected present value under the stress, × scale × FX, not below zero (expense inflation "
                + "+ max(2 points, 20%))", Regulation.Sam.Expense, cells: ["Expense"]);
            // The catastrophe stresses get no factor steps on this path. Their notes spell out the
            // shock formula instead, so a change to that formula elsewhere must be mirrored in
            // this text.
            catastropheMortalityStep = b.Input("sam.l.life.catm", "Mortality catastrophe", row.CatastropheMortality, ExplanationFormat.Amount,
                "The rise when the monthly shock rate 4 × min(max(0.2q + 0.105, 0.125), 0.3) ÷ 1000 is added for three "
                + "months (annuities: none)", Regulation.Sam.LifeCatastrophe, cells: ["CatastropheMortality"]);
            catastropheMorbidityStep = b.Input("sam.l.life.catb", "Morbidity catastrophe", row.CatastropheMorbidity, ExplanationFormat.Amount,
                "The rise when 4 × 70% × the monthly morbidity rate ÷ 1000 is added for three months",
                Regulation.Sam.LifeCatastrophe, cells: ["CatastropheMorbidity"]);
            if (row.Retrenchment > 0)
            {
                Factor(b, "sam.l.life.f.retr", "Rise in the retrenchment inception rates", package,
                    SamFactors.Retrenchment(book), Regulation.Sam.Retrenchment, ExplanationFormat.Percent);
            }

            // The second half of the note is lower-cased so it reads as one sentence after the
            // comma.
            retrenchmentStep = b.Input("sam.l.life.retr", "Retrenchment", row.Retrenchment, ExplanationFormat.Amount,
                row.Product == "Credit life"
                    ? "Credit life: the incidence rates read as retrenchment inception, " +
                      "The rise in the projected present value under the stress, × scale × FX, not below zero".ToLowerInvariant()
                    : "Not credit life: 0", Regulation.Sam.Retrenchment, cells: ["Retrenchment"]);
            // Future discretionary benefits are shown only on the projection path. The returned id
            // is dropped, so this step is not part of the undiversified total.
            b.Input("sam.l.life.fdb", "Future discretionary benefits", row.FutureDiscretionaryBenefits,
                ExplanationFormat.Amount,
                "The participating block's modelled discretionary benefits × scale × FX",
                Regulation.Sam.AdjustmentTechnicalProvisions, cells: ["FutureDiscretionaryBenefits"]);
        }
        else if (row.LifeMethod == "Simplified" && line is not null)
        {
            // Missing or negative rates are taken as 0, so every simplified stress that multiplies
            // by q becomes 0 rather than negative.
            var decrement = Math.Max(0, line.AnnualDecrementRate ?? 0);
            // The step shows the floored value, so a negative or missing SAM_AnnualDecrementRate
            // appears as 0%. Every simplified formula below references this q step.
            var q = b.Input("sam.l.sim.q", "Annual decrement rate q", decrement,
                ExplanationFormat.Percent, "Liabilities tab, SAM_AnnualDecrementRate", Regulation.Sam.SimplifiedLife);
            // The term is at least one year. A missing duration gives n = 1, so the growth term
            // 1.1^((n − 1) ÷ 2) is 1 and the catastrophe months min(12n, 3) are 3.
            var term = Math.Max(1, row.Duration ?? 1);
            // Both branches below assign n, and every simplified formula that uses the term
            // references this id.
            string n;
            // The term is shown as a derived step only when there is a duration step to reference
            // and the duration is already at least 1; otherwise it is a plain input whose note
            // gives the reason.
            if (durationStep is not null && row.Duration >= 1)
            {
                // A duration of 0.5 fails the second test, so it takes the plain-input route with
                // value 1 and the note "The duration, at least one year". A duration of 2.5 is
                // derived as MAX(1, 2.5) = 2.5 from the duration step.
                n = CanadaExplainerSupport.Derive(b, "sam.l.sim.n", "Term n", term, "MAX(1,{0})",
                    [durationStep], "The duration, at least one year", "Term n", ExplanationFormat.Years,
                    Regulation.Sam.SimplifiedLife);
            }
            else
            {
                // For example, no duration gives term 1 with the note "No duration: 1 year". A
                // duration below one year is also shown here at its floored value of 1.
                n = b.Input("sam.l.sim.n", "Term n", term,
                    ExplanationFormat.Years, row.Duration is null ? "No duration: 1 year" : "The duration, at least one year",
                    Regulation.Sam.SimplifiedLife);
            }

            // The value comes from row, already converted by FX. line.CapitalAtRisk only chooses
            // the note. This id is the out result and is referenced by the disability, morbidity
            // catastrophe, credit life and mortality formulas.
            car = b.Input("sam.l.car", "Capital at risk (CAR)", row.CapitalAtRisk, ExplanationFormat.Amount,
                line.CapitalAtRisk is not null ? "Liabilities tab, SAM_CapitalAtRisk × FX" : "No SAM_CapitalAtRisk: 0",
                Regulation.Sam.SimplifiedLife, cells: ["CapitalAtRisk"]);
            // The growth and catastrophe-month factors are added before the product switch, so
            // every simplified product lists them whichever formulas it goes on to use.
            var g = Factor(b, "sam.l.sim.g", "Growth of the simplified formula", package,
                SamFactors.SimplifiedGrowth(book), Regulation.Sam.SimplifiedLife);
            var months = Factor(b, "sam.l.sim.months", "Months of the catastrophe shock", package,
                SamFactors.CatastropheMonths(book), Regulation.Sam.LifeCatastrophe, ExplanationFormat.Count);
            // Per mille monthly rate; e.g. q = 0.024 gives 0.024 ÷ 12 × 1000 = 2.
            var monthlyRate = CanadaExplainerSupport.Derive(b, "sam.l.sim.m", "Monthly rate per mille", decrement / 12.0 * 1_000.0, "{0}/12*1000",
                [q], "q ÷ 12 × 1000", "Monthly rate per mille", ExplanationFormat.Number,
                Regulation.Sam.LifeCatastrophe);
            // Each product sets only the stresses its simplified formula covers; those left null
            // are filled below with a 0 step.
            string? mortality = null;
            string? longevity = null;
            string? income = null;
            string? catastropheMortality = null;
            string? catastropheMorbidity = null;
            string? retrenchment = null;
            // Only one case runs, so the cases can reuse the ids "sam.l.sim.f" and
            // "sam.l.sim.cat.rate" without clashing. Any product not named here, including an
            // unexpected string, takes the default mortality case.
            switch (row.Product)
            {
                case "Annuity":
                {
                    // Example with the note's factors: 0.25 × BE 400,000 × q 0.02 × n 3 × 1.1^((3
                    // − 1) ÷ 2) = 0.25 × 400,000 × 0.02 × 3 × 1.1 = 6,600. A negative BE
                    // contributes 0 through the floor.
                    var factor = Factor(b, "sam.l.sim.f", "Simplified longevity factor", package,
                        SamFactors.SimplifiedLongevity(book), Regulation.Sam.SimplifiedLife);
                    // Longevity uses the net best estimate, floored at 0, not CAR, since an
                    // annuity has no capital at risk.
                    longevity = CanadaExplainerSupport.Derive(b, "sam.l.sim.long", "Longevity", row.Longevity,
                        "{0}*MAX(0,{1})*{2}*{3}*{4}^(({3}-1)/2)", [factor, net, q, n, g],
                        "0.25 × BE × q × n × 1.1^((n − 1) ÷ 2) (FSI 4.2 Attachment 2)", "Longevity",
                        ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["Longevity"]);
                    break;
                }
                // Both disability products share one formula and a morbidity catastrophe. They set
                // income and catastropheMorbidity only, and the other stresses become 0 steps
                // after the switch.
                case "Income protection" or "Lump-sum disability or dread disease":
                {
                    var factor = Factor(b, "sam.l.sim.f", "Simplified disability factor", package,
                        SamFactors.SimplifiedDisability(book), Regulation.Sam.SimplifiedLife);
                    // Example with the note's factors: CAR 1,000,000, q 0.02 and n 3 give 0.25 ×
                    // 1,000,000 × 0.02 × 3 × 1.1^1 = 16,500.
                    income = CanadaExplainerSupport.Derive(b, "sam.l.sim.inc", "Disability-morbidity: income protection and lump sum", row.DisabilityIncome, "{0}*{1}*{2}*{3}*{4}^(({3}-1)/2)",
                        [factor, car, q, n, g], "0.25 × CAR × q × n × 1.1^((n − 1) ÷ 2) (FSI 4.2 Attachment 3, without the "
                        + "recovery term)", "Disability",
                        ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["DisabilityIncome"]);
                    // The multiplier is named by its package key rather than read from the book
                    // here. Its step only supplies placeholder {0}, while the shock's value comes
                    // from SamFactors.MorbidityCatastropheRate.
                    var multiplier = UsedFactor(b, "sam.l.sim.cat.mult", "Morbidity catastrophe multiplier",
                        package, "Life.Catastrophe.Morbidity.Multiplier", Regulation.Sam.LifeCatastrophe);
                    // The MAX(0, …) in the shock formula has no effect in practice, because
                    // decrement is already floored at 0 and so the monthly rate it feeds in is
                    // never negative.
                    var share = Factor(b, "sam.l.sim.cat.share", "Morbidity catastrophe share", package,
                        SamFactors.CatastropheMorbidityShare(book), Regulation.Sam.LifeCatastrophe, ExplanationFormat.Percent);
                    // Example: a monthly rate of 2 per mille gives 4 × 0.7 × 2 ÷ 1000 = 0.0056.
                    var shock = CanadaExplainerSupport.Derive(b, "sam.l.sim.cat.rate", "Monthly morbidity shock rate",
                        SamFactors.MorbidityCatastropheRate(book, decrement / 12.0 * 1_000.0), "{0}*{1}*MAX(0,{2})/1000", [multiplier, share, monthlyRate],
                        "4 × 70% × the monthly rate per mille ÷ 1000 (FSI 4.2 10.6)", "Monthly morbidity shock rate",
                        ExplanationFormat.Factor, Regulation.Sam.LifeCatastrophe);
                    // The shock applies for three months, or fewer when the whole term is shorter:
                    // n = 0.1 would cap it at 1.2 months. With n floored at 1 above, the cap is
                    // always 3 here.
                    catastropheMorbidity = CanadaExplainerSupport.Derive(b, "sam.l.sim.catb", "Morbidity catastrophe", row.CatastropheMorbidity,
                        "{0}*{1}*MIN({2}*12,{3})", [shock, car, n, months],
                        "Shock rate × CAR × min(12n, 3 months) (FSI 4.2 Attachment 6)", "Morbidity catastrophe",
                        ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["CatastropheMorbidity"]);
                    break;
                }
                // Credit life sets only retrenchment, and its formula has no growth term. Example:
                // 0.5 × CAR 1,000,000 × q 0.02 × n 3 = 30,000.
                case "Credit life":
                {
                    var factor = Factor(b, "sam.l.sim.f", "Simplified retrenchment factor", package,
                        SamFactors.SimplifiedRetrenchment(book), Regulation.Sam.SimplifiedLife);
                    retrenchment = CanadaExplainerSupport.Derive(b, "sam.l.sim.retr", "Retrenchment", row.Retrenchment, "{0}*{1}*{2}*{3}",
                        [factor, car, q, n], "0.5 × CAR × q × n (FSI 4.2 Attachment 7)", "Retrenchment",
                        ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["Retrenchment"]);
                    break;
                }
                // Medical expense has no simplified formula, so every stress falls to the 0 steps
                // below.
                case "Medical expense":
                {
                    break;
                }
                default:
                {
                    // The default case covers every product without its own case and sets
                    // mortality and the mortality catastrophe.
                    var factor = Factor(b, "sam.l.sim.f", "Simplified mortality factor", package,
                        SamFactors.SimplifiedMortality(book), Regulation.Sam.SimplifiedLife);
                    // Example with the note's factors: 0.15 × CAR 1,000,000 × q 0.02 × n 3 × 1.1^1
                    // = 9,900.
                    mortality = CanadaExplainerSupport.Derive(b, "sam.l.sim.mort", "Mortality", row.Mortality, "{0}*{1}*{2}*{3}*{4}^(({3}-1)/2)",
                        [factor, car, q, n, g], "0.15 × CAR × q × n × 1.1^((n − 1) ÷ 2) (FSI 4.2 Attachment 1)", "Mortality",
                        ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["Mortality"]);
                    // The five catastrophe parameters become separate steps so that the shock
                    // formula can reference them as {0} to {4}, with the monthly per mille rate as
                    // {5}.
                    var multiplier = UsedFactor(b, "sam.l.sim.cat.mult", "Mortality catastrophe multiplier", package,
                        "Life.Catastrophe.Mortality.Multiplier", Regulation.Sam.LifeCatastrophe);
                    var slope = UsedFactor(b, "sam.l.sim.cat.slope", "Slope on the monthly rate", package,
                        "Life.Catastrophe.Mortality.Slope", Regulation.Sam.LifeCatastrophe);
                    var intercept = UsedFactor(b, "sam.l.sim.cat.int", "Intercept", package,
                        "Life.Catastrophe.Mortality.Intercept", Regulation.Sam.LifeCatastrophe);
                    var floor = UsedFactor(b, "sam.l.sim.cat.floor", "Floor", package,
                        "Life.Catastrophe.Mortality.Floor", Regulation.Sam.LifeCatastrophe);
                    var cap = UsedFactor(b, "sam.l.sim.cat.cap", "Cap", package,
                        "Life.Catastrophe.Mortality.Cap", Regulation.Sam.LifeCatastrophe);
                    // Example: a monthly rate of 2 per mille gives max(0.2 × 2 + 0.105, 0.125) =
                    // 0.505, capped at 0.3, so the shock is 4 × 0.3 ÷ 1000 = 0.0012.
                    var shock = CanadaExplainerSupport.Derive(b, "sam.l.sim.cat.rate", "Monthly mortality shock rate",
                        SamFactors.MortalityCatastropheRate(book, decrement / 12.0 * 1_000.0),
                        "{0}*MIN(MAX({1}*MAX(0,{5})+{2},{3}),{4})/1000",
                        [multiplier, slope, intercept, floor, cap, monthlyRate],
                        "4 × min(max(0.2 × q + 0.105, 0.125), 0.3) ÷ 1000, q the monthly rate per mille (FSI 4.2 10.5)", "Monthly mortality shock rate", ExplanationFormat.Factor,
                        Regulation.Sam.LifeCatastrophe);
                    // Continuing the example, a shock of 0.0012 × CAR 1,000,000 × min(3 × 12, 3) =
                    // 0.0012 × 1,000,000 × 3 = 3,600.
                    catastropheMortality = CanadaExplainerSupport.Derive(b, "sam.l.sim.catm", "Mortality catastrophe", row.CatastropheMortality, "{0}*{1}*MIN({2}*12,{3})", [shock, car, n, months],
                        "Shock rate × CAR × min(12n, 3 months) (FSI 4.2 Attachment 6)", "Mortality catastrophe", ExplanationFormat.Amount,
                        Regulation.Sam.SimplifiedLife, ["CatastropheMortality"]);
                    break;
                }
            }
            // Each stress the product's case left null becomes a 0-wording input that still
            // carries the row's value and cell, so the total always has eleven ids to reference.
            mortalityStep = mortality ?? NotStressed("sam.l.life.mort", "Mortality", row.Mortality, "Mortality",
                Regulation.Sam.Mortality);
            longevityStep = longevity ?? NotStressed("sam.l.life.long", "Longevity", row.Longevity, "Longevity",
                Regulation.Sam.Longevity);
            incomeStep = income ?? NotStressed("sam.l.life.inc", "Disability-morbidity: income protection and lump sum", row.DisabilityIncome,
                "DisabilityIncome", Regulation.Sam.Disability);
            catastropheMortalityStep = catastropheMortality ?? NotStressed("sam.l.life.catm", "Mortality catastrophe", row.CatastropheMortality,
                "CatastropheMortality", Regulation.Sam.LifeCatastrophe);
            catastropheMorbidityStep = catastropheMorbidity ?? NotStressed("sam.l.life.catb", "Morbidity catastrophe", row.CatastropheMorbidity,
                "CatastropheMorbidity", Regulation.Sam.LifeCatastrophe);
            retrenchmentStep = retrenchment ?? NotStressed("sam.l.life.retr", "Retrenchment", row.Retrenchment, "Retrenchment",
                Regulation.Sam.Retrenchment);
            // Medical expense is never stressed on the simplified path, whatever the product.
            medicalStep = NotStressed("sam.l.life.med", "Disability-morbidity: medical expense", row.DisabilityMedical, "DisabilityMedical",
                Regulation.Sam.Disability);
            // The expense stress runs when either a positive expense result exists or the line
            // gave 12-month expenses (even 0), so a supplied zero still shows its workings.
            if (row.InvestmentExpenses > 0 || line.Expenses12m is not null)
            {
                // E is filled from row.InvestmentExpenses, and the note traces it to
                // SAM_Expenses12m × FX.
                var e = b.Input("sam.l.sim.e", "Expenses of the last 12 months (E)", row.InvestmentExpenses,
                    ExplanationFormat.Amount, "Liabilities tab, SAM_Expenses12m × FX", Regulation.Sam.SimplifiedLife);
                // An ExpectedInflation item on the SAM tab overrides the factor book's default.
                var i = inputs.Item("ExpectedInflation") is { } assumed
                    ? b.Input("sam.l.sim.i", "Expected inflation i", assumed, ExplanationFormat.Percent,
                        "SAM tab, Items, ExpectedInflation", Regulation.Sam.SimplifiedLife)
                    : Factor(b, "sam.l.sim.i", "Expected inflation i", package,
                        SamFactors.ExpectedInflation(book), Regulation.Sam.SimplifiedLife, ExplanationFormat.Percent);
                // p is the absolute rise and v the relative rise. Both are inputs to k, and their
                // values are read back from the builder below.
                var p = Factor(b, "sam.l.sim.k.abs", "Expense inflation rise (absolute)", package,
                    SamFactors.ExpenseInflationAbsolute(book), Regulation.Sam.Expense, ExplanationFormat.Percent);
                var v = Factor(b, "sam.l.sim.k.rel", "Expense inflation rise (relative)", package,
                    SamFactors.ExpenseInflationRelative(book), Regulation.Sam.Expense, ExplanationFormat.Percent);
                // The inflation value is read back from the step just added, so the book default
                // and the item override go through the same path. A missing value counts as 0.
                var values = b.Get(i)?.Value ?? 0;
                // Example: i = 5% gives 5% + max(2 points, 1 point) = 7%; i = 15% gives 15% +
                // max(2, 3) = 18%.
                var k = CanadaExplainerSupport.Derive(b, "sam.l.sim.k", "Stressed inflation k", values + Math.Max(b.Get(p)?.Value ?? 0, (b.Get(v)?.Value ?? 0) * values),
                    "{0}+MAX({1},{2}*{0})", [i, p, v], "i + max(2 points, 20% × i)", "Stressed inflation k",
                    ExplanationFormat.Percent, Regulation.Sam.Expense);
                // Example with factor 0.1, n 3, E 100,000, i 5% and k 7%: ä(k) = (1.07³ − 1) ÷
                // 0.07 ≈ 3.2149 and ä(i) = (1.05³ − 1) ÷ 0.05 = 3.1525. So the stress is 0.1 × 3 ×
                // 100,000 + 0.0624 × 100,000 ≈ 36,240.
                var expenseFactor = Factor(b, "sam.l.sim.exp.f", "Rise in the expenses", package,
                    SamFactors.Expense(book), Regulation.Sam.Expense, ExplanationFormat.Percent);
                // ä(r) falls back to n when r is near zero, the limit of ((1 + r)^n − 1) ÷ r,
                // avoiding a division by zero. The result is floored at 0.
                expenseStep = CanadaExplainerSupport.Derive(b, "sam.l.sim.exp", "Expense", row.Expense,
                    "MAX(0,{0}*{1}*{2}+(IF(ABS({3})<0.000000000001,{1},((1+{3})^{1}-1)/{3})-IF(ABS({4})<0.000000000001,{1},((1+{4})^{1}-1)/{4}))*{2})",
                    [expenseFactor, n, e, k, i],
                    "0.1 × n × E + (ä(k) − ä(i)) × E, ä(r) = ((1 + r)^n − 1) ÷ r (FSI 4.2 Attachment 5)", "Expense",
                ExplanationFormat.Amount, Regulation.Sam.SimplifiedLife, ["Expense"]);
            }
            else
            {
                // Without expense data the step is a plain input of the row's value rather than a
                // derivation, and it keeps the same id the projection path uses.
                expenseStep = b.Input("sam.l.life.exp", "Expense", row.Expense, ExplanationFormat.Amount,
                    "No SAM_Expenses12m: no expense stress", Regulation.Sam.Expense, cells: ["Expense"]);
            }

            // Lapse up and down have no simplified formula. The steps still carry the row's
            // values, so the maximum in the total then rests on mass lapse.
            lapseUpStep = b.Input("sam.l.life.lup", "Lapse up", row.LapseUp, ExplanationFormat.Amount,
                "Not stressed by the simplified calculations: 0", Regulation.Sam.Lapse, cells: ["LapseUp"]);
            lapseDownStep = b.Input("sam.l.life.ldown", "Lapse down", row.LapseDown, ExplanationFormat.Amount,
                "Not stressed by the simplified calculations: 0", Regulation.Sam.Lapse, cells: ["LapseDown"]);
            // Mass lapse is computed whatever the method; only the note for the no-data case
            // differs.
            massLapseStep = MassLapseSteps(b, row, line, net, package, book, ctx, groupBusiness,
                "No SAM_SurrenderValue: no mass lapse");
        }
        else
        {
            // This branch catches every other LifeMethod value, and also a Simplified row without
            // a line. Each risk is a plain input of the row's value with the same not-modelled
            // note, and no factors are shown.
            mortalityStep = b.Input("sam.l.life.mort", "Mortality", row.Mortality, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Mortality,
                cells: ["Mortality"]);
            longevityStep = b.Input("sam.l.life.long", "Longevity", row.Longevity, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Longevity,
                cells: ["Longevity"]);
            medicalStep = b.Input("sam.l.life.med", "Disability-morbidity: medical expense", row.DisabilityMedical, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Disability,
                cells: ["DisabilityMedical"]);
            incomeStep = b.Input("sam.l.life.inc", "Disability-morbidity: income protection and lump sum", row.DisabilityIncome, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Disability,
                cells: ["DisabilityIncome"]);
            lapseUpStep = b.Input("sam.l.life.lup", "Lapse up", row.LapseUp, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Lapse,
                cells: ["LapseUp"]);
            lapseDownStep = b.Input("sam.l.life.ldown", "Lapse down", row.LapseDown, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Lapse,
                cells: ["LapseDown"]);
            // Mass lapse is still built here, with the not-modelled wording as its note, so its id
            // is available to the total like on the other paths.
            massLapseStep = MassLapseSteps(b, row, line, net, package, book, ctx, groupBusiness,
                "Not modelled: no insurance component terms and no simplified inputs.");
            expenseStep = b.Input("sam.l.life.exp", "Expense", row.Expense, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Expense,
                cells: ["Expense"]);
            catastropheMortalityStep = b.Input("sam.l.life.catm", "Mortality catastrophe", row.CatastropheMortality, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.LifeCatastrophe,
                cells: ["CatastropheMortality"]);
            catastropheMorbidityStep = b.Input("sam.l.life.catb", "Morbidity catastrophe", row.CatastropheMorbidity, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.LifeCatastrophe,
                cells: ["CatastropheMorbidity"]);
            retrenchmentStep = b.Input("sam.l.life.retr", "Retrenchment", row.Retrenchment, ExplanationFormat.Amount,
                "Not modelled: no insurance component terms and no simplified inputs.", Regulation.Sam.Retrenchment,
                cells: ["Retrenchment"]);
        }

        // The total takes only the largest of mass lapse, lapse up and lapse down, since the lapse
        // stresses are alternatives; every other risk is added in full, so this is the
        // undiversified sum before any correlation.
        string life = CanadaExplainerSupport.Derive(b, "sam.l.life.total", "Life risks of the block, undiversified", row.LifeUndiversified,
            "{0}+{1}+{2}+{3}+MAX({4},MAX({5},{6}))+{7}+{8}+{9}+{10}",
            [mortalityStep, longevityStep, medicalStep, incomeStep, massLapseStep, lapseUpStep, lapseDownStep, expenseStep,
                catastropheMortalityStep, catastropheMorbidityStep, retrenchmentStep],
            "Mortality + longevity + disability + max(mass, lapse up, lapse down) + expense + catastrophe + retrenchment",
            "Life risks of the block", ExplanationFormat.Amount, Regulation.Sam.LifeRisk, ["LifeUndiversified"]);
        // Example of the lapse maximum in the total: lapse up 2,000, lapse down 500 and mass lapse
        // 5,000 add only 5,000. The group result and the return value are the same total id, which
        // the caller can reference in later steps.
        b.GroupResult(life);
        return life;
    }
}
