/*
 * Builds the explanation sections for three kinds of SAM result rows: a life underwriting risk,
 * the premium and reserve risk of one non-life line, and one non-life catastrophe Method 2 event.
 * Each method passes its work to ctx.GetOrAdd under a key made of the kind, the row's order and
 * its risk, line or event. Inside, it fetches the stored package and factor book, starts a
 * builder, and records inputs and factors. It then derives the row's figures with formulas whose
 * {n} placeholders point to the references earlier steps returned. It finishes by calling Cover
 * with the row type, setting the headline to the last derived step, and building.
 */
using System;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// The explanation of SAM, the assumed business module.
///
/// This explainer recomputes the module's figures from the SAM package the run stored;
/// the calibration and correlation constants the table does not store are named from
/// FSI VA 4.3 (SamFactors).
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    // ------------------------------------------------------------------
    // Life underwriting risk (FSI VA 4.3 8.4 Attachment 3: CorrLife order)
    // ------------------------------------------------------------------

    private static ExplanationSection LifeRiskSection(
        SamLifeRiskResult row,
        ExplanationContext ctx) =>
        ctx.GetOrAdd($"SAM|life|{row.Order}|{row.Risk}", () =>
        {
            // Package, Book, NewBuilder and Blocks are shared by every section below; blocks holds
            // what Blocks returns for "Life" and feeds the factor conditions, the block table and
            // the totals of this section.
            var pkg = Package(ctx);
            var summary = pkg.Summary;
            var book = Book(ctx);
            var builder = NewBuilder(ctx);
            var blocks = Blocks(pkg, "Life");

            // Any risk name other than the six listed, "Retrenchment" included, falls to the
            // retrenchment regulation.
            var regulation = row.Risk switch
            {
                "Mortality" => Regulation.Sam.Mortality,
                "Longevity" => Regulation.Sam.Longevity,
                "Disability-morbidity" => Regulation.Sam.Disability,
                "Lapse" => Regulation.Sam.Lapse,
                "Expense" => Regulation.Sam.Expense,
                "Catastrophe" => Regulation.Sam.LifeCatastrophe,
                _ => Regulation.Sam.Retrenchment,
            };
            // Maps a block to its figure for this risk, with the same fall-through to retrenchment
            // as above. Disability adds the medical and income stresses, and catastrophe adds
            // mortality and morbidity. Lapse takes the largest of the three lapse stresses; for
            // example mass 5, up 8 and down 3 give 8. The cast on the first arm gives the switch
            // expression its delegate type, so the later bare lambdas convert to it.
            var selected = row.Risk switch
            {
                "Mortality" => (Func<SamLiabilityChargeResult, double>)(x => x.Mortality),
                "Longevity" => x => x.Longevity,
                "Disability-morbidity" => x => x.DisabilityMedical + x.DisabilityIncome,
                "Lapse" => x => Math.Max(x.MassLapse, Math.Max(x.LapseUp, x.LapseDown)),
                "Expense" => x => x.Expense,
                "Catastrophe" => x => x.CatastropheMortality + x.CatastropheMorbidity,
                _ => x => x.Retrenchment,
            };

            // The amount in the summary is the stored row amount, not a recomputed one.
            builder.Summary(
                $"SAM life underwriting risk, {row.Risk.ToLowerInvariant()}: " +
                $"{CanadaExplainerSupport.Amount(row.Amount)}.");
            builder.Group(
                CanadaExplainerSupport.Clip(row.Risk, 80),
                row.Note);

            // The cells argument names the column of the result row that this step explains.
            builder.Input("sam.lr.order", "Row", row.Order, ExplanationFormat.Count,
                "Order of the life risk rows (CorrLife order)", Regulation.Sam.LifeRisk,
                cells: new[] { "Order" });
            builder.Input("sam.lr.blocks", "Blocks", row.Blocks, ExplanationFormat.Count,
                "Life blocks with an amount in this sub-module", regulation,
                cells: new[] { "Blocks" });

            // Only these four risks show calibration factors here; lapse and catastrophe get
            // theirs inside LapseSteps and CatastropheSteps, and disability shows none.
            switch (row.Risk)
            {
                case "Mortality":
                    // A book can hold both projection and simplified blocks, so both factors may
                    // appear, kept apart by the ids f and f2.
                    if (blocks.Any(x => x.LifeMethod == "Projection"))
                    {
                        Factor(builder, "sam.lr.f", "Rise in the mortality rates", pkg,
                            SamFactors.Mortality(book), regulation, ExplanationFormat.Percent);
                    }

                    if (blocks.Any(x => x.LifeMethod == "Simplified"))
                    {
                        Factor(builder, "sam.lr.f2", "Simplified mortality factor", pkg,
                            SamFactors.SimplifiedMortality(book),
                            Regulation.Sam.SimplifiedLife, ExplanationFormat.Factor);
                    }
                    break;
                case "Longevity":
                    // Longevity shows its two factors only when a projection block exists;
                    // simplified blocks add no longevity factor.
                    if (blocks.Any(x => x.LifeMethod == "Projection"))
                    {
                        Factor(builder, "sam.lr.f", "Fall in the mortality rates", pkg,
                            SamFactors.Longevity(book), regulation, ExplanationFormat.Percent);
                        Factor(builder, "sam.lr.f2", "Addition to the mortality improvements", pkg,
                            SamFactors.LongevityImprovement(book), regulation,
                            ExplanationFormat.Percent);
                    }
                    break;
                case "Expense":
                    Factor(builder, "sam.lr.f", "Rise in the expenses", pkg,
                        SamFactors.Expense(book), regulation, ExplanationFormat.Percent);
                    break;
                case "Retrenchment":
                    // The retrenchment factor appears only when some projection block has a
                    // positive retrenchment stress.
                    if (blocks.Any(x => x.LifeMethod == "Projection" && x.Retrenchment > 0))
                    {
                        Factor(builder, "sam.lr.f", "Rise in the retrenchment inception rates", pkg,
                            SamFactors.Retrenchment(book), regulation, ExplanationFormat.Percent);
                    }
                    break;
            }

            // Keeps only blocks whose figure for this risk is not effectively zero (|value| >
            // 1e-12), so the table lists contributing blocks. Take(30) below caps the table at 30
            // rows.
            var ownBlocks = blocks.Where(x => Math.Abs(selected(x)) > 1e-12).ToList();
            if (ownBlocks.Count > 0)
            {
                builder.Table(new ExplanationTable
                {
                    Title = "Blocks",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Block", ExplanationFormat.Text),
                        new ExplanationTableColumn("Method", ExplanationFormat.Text),
                        new ExplanationTableColumn("Amount", ExplanationFormat.Amount, builder.Currency),
                    },
                    Rows = CanadaExplainerSupport.Rows(ownBlocks.Take(30), x => new object?[]
                    {
                        (x.LiabilityId + " " + x.Name).Trim(),
                        x.LifeMethod,
                        selected(x),
                    }),
                    Note = row.Risk == "Lapse"
                        ? "Each block's max(mass, lapse up, lapse down); the module's lapse risk " +
                          "combines the totals (FSI 4.2 8.4)."
                        : "Each block's amount, not below zero.",
                });
            }

            // Holds the reference of the step that becomes the section's headline.
            string result;
            switch (row.Risk)
            {
                case "Lapse":
                    // Lapse and catastrophe build their own chains of steps; the prefixes keep
                    // those step ids apart from the ids used elsewhere in this section.
                    result = LapseSteps(builder, "sam.lr.lapse.", summary, blocks, pkg, book, false,
                        new[] { "Amount" });
                    break;
                case "Catastrophe":
                    result = CatastropheSteps(builder, "sam.lr.cat.", summary, blocks, pkg, book, false,
                        new[] { "Amount" });
                    break;
                case "Disability-morbidity":
                    // The two disability parts are totalled separately from the summary figure and
                    // from each block's part. The Derive below then adds them through {0}+{1},
                    // where {0} is medical and {1} is income.
                    var medical = Total(builder, "sam.lr.med", "Medical expense", summary.DisabilityMedical,
                        blocks, x => x.DisabilityMedical, x => x.LiabilityId + " " + x.Name,
                        "the block's medical expense stress (Liabilities results)",
                        Regulation.Sam.Disability);
                    var income = Total(builder, "sam.lr.inc", "Income protection and lump sum",
                        summary.DisabilityIncome,
                        blocks, x => x.DisabilityIncome, x => x.LiabilityId + " " + x.Name,
                        "the block's income protection and lump sum stress (Liabilities results)",
                        Regulation.Sam.Disability);
                    result = builder.Derive("sam.lr.amount", "Disability-morbidity risk",
                        row.Amount, "{0}+{1}", new[] { medical, income },
                        "Medical expense + income protection and lump sum",
                        "Disability-morbidity risk", ExplanationFormat.Amount,
                        Regulation.Sam.Disability, cells: new[] { "Amount" });
                    break;
                default:
                    // Covers mortality, longevity, expense, retrenchment and any other name,
                    // totalling each block's selected figure against the stored row amount.
                    result = Total(builder, "sam.lr.amount", row.Risk + " risk", row.Amount, blocks,
                        selected, x => x.LiabilityId + " " + x.Name,
                        "the block's stress (Liabilities results)", regulation, cells: new[] { "Amount" });
                    break;
            }
            // Cover is called after every step is recorded and before the headline and Build.
            Cover(builder, typeof(SamLifeRiskResult));
            builder.Headline(result);
            return builder.Build();
        });

    // ------------------------------------------------------------------
    // Non-life underwriting risk, by line (FSI VA 4.3 5.20)
    // ------------------------------------------------------------------

    private static ExplanationSection NonLifeLineSection(
        SamNonLifeLineResult row,
        ExplanationContext ctx) =>
        ctx.GetOrAdd($"SAM|nonlife|{row.Order}|{row.Line}", () =>
        {
            var pkg = Package(ctx);
            var book = Book(ctx);
            var builder = NewBuilder(ctx);
            // Narrows the non-life blocks to those whose Line equals this row's line; they are
            // used only for the table.
            var blocks = Blocks(pkg, "Non-life").Where(x => x.Line == row.Line).ToList();

            // The figure in the summary is the stored standalone amount.
            builder.Summary(
                $"SAM premium and reserve risk of the non-life line {row.Line}: " +
                $"3σV {CanadaExplainerSupport.Amount(row.StandAlone)} on its own.");
            builder.Group(CanadaExplainerSupport.Clip(row.Line, 80), row.Note);

            builder.Input("sam.nll.order", "Row", row.Order, ExplanationFormat.Count,
                "Order of the lines (FSI 4.3 Attachment 3)", Regulation.Sam.PremiumReserve,
                cells: new[] { "Order" });
            builder.Input("sam.nll.blocks", "Blocks", row.Blocks, ExplanationFormat.Count,
                "Non-life blocks of the line", Regulation.Sam.PremiumReserve,
                cells: new[] { "Blocks" });
            // With no blocks for the line the table is left out, and the steps below still run
            // from the row's stored figures.
            if (blocks.Count > 0)
            {
                builder.Table(new ExplanationTable
                {
                    Title = "Blocks of the line",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Block", ExplanationFormat.Text),
                        new ExplanationTableColumn("Component", ExplanationFormat.Text),
                        new ExplanationTableColumn("P", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("P_last", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("V_res", ExplanationFormat.Amount, builder.Currency),
                    },
                    Rows = CanadaExplainerSupport.Rows(blocks.Take(30), x => new object?[]
                    {
                        (x.LiabilityId + " " + x.Name).Trim(), x.Component,
                        x.PremiumNext12m, x.PremiumLast12m, x.ReserveVolume,
                    }),
                    Note = "P and P_last from SAM_NetPremiumNext12m and SAM_NetPremiumLast12m; " +
                           "V_res the net best estimate of a claims provision.",
                });
            }

            // V_prem = MAX(P, P_last) + FP_existing + FP_future (FSI 4.3 5.10).
            var p = builder.Input("sam.nll.p", "Net premium of the next 12 months (P)",
                row.PremiumNext12m, ExplanationFormat.Amount,
                "Σ of the blocks' SAM_NetPremiumNext12m", Regulation.Sam.PremiumReserve,
                cells: new[] { "PremiumNext12m" });
            // P, P_last, FP_existing and FP_future are taken as stored inputs; their references
            // become {0} to {3} of V_prem. For example P 100, P_last 120, FP_existing 30 and
            // FP_future 10 give 120 + 30 + 10 = 160.
            var pLast = builder.Input("sam.nll.plast", "Net premium of the last 12 months (P_last)",
                row.PremiumLast12m, ExplanationFormat.Amount,
                "Σ of the blocks' SAM_NetPremiumLast12m", Regulation.Sam.PremiumReserve,
                cells: new[] { "PremiumLast12m" });
            var fpExisting = builder.Input("sam.nll.fpe", "Future premiums of existing policies (FP_existing)",
                row.FuturePremiumExisting, ExplanationFormat.Amount,
                "Σ of the blocks' SAM_FuturePremiumExisting", Regulation.Sam.PremiumReserve,
                cells: new[] { "FuturePremiumExisting" });
            var fpFuture = builder.Input("sam.nll.fpf", "Future premiums of future policies (FP_future)",
                row.FuturePremiumFuture, ExplanationFormat.Amount,
                "Σ of the blocks' SAM_FuturePremiumFuture", Regulation.Sam.PremiumReserve,
                cells: new[] { "FuturePremiumFuture" });
            var premVol = builder.Derive("sam.nll.vprem", "Premium volume V_prem",
                row.PremiumVolume, "MAX({0},{1})+{2}+{3}", new[] { p, pLast, fpExisting, fpFuture },
                "max(P, P_last) + FP_existing + FP_future (FSI 4.3 5.10)",
                "Premium volume", ExplanationFormat.Amount, Regulation.Sam.PremiumReserve,
                cells: new[] { "PremiumVolume" });
            // V_res is an input rather than a derived value; it joins V_prem in both the volume
            // and the σ formulas.
            var resVol = builder.Input("sam.nll.vres", "Reserve volume V_res", row.ReserveVolume,
                ExplanationFormat.Amount, "Σ of the claims provisions' net best estimate (PCO)",
                Regulation.Sam.PremiumReserve, cells: new[] { "ReserveVolume" });

            // V = (V_prem + V_res) × (0.75 + 0.25 × DIV) (FSI 4.3 5.19).
            var div = builder.Input("sam.nll.div", "Geographical diversification DIV", row.Diversification,
                ExplanationFormat.Number, "1: all business in one region (FSI 4.3 5.20)",
                Regulation.Sam.PremiumReserve, cells: new[] { "Diversification" });
            // Example: V_prem 160, V_res 240 and DIV 1 give 400 × 1 = 400. With DIV 0.5 the same
            // volumes give 400 × 0.875 = 350.
            var volume = builder.Derive("sam.nll.v", "Volume V", row.Volume,
                "({0}+{1})*(0.75+0.25*{2})", new[] { premVol, resVol, div },
                "(V_prem + V_res) × (0.75 + 0.25 × DIV) (FSI 4.3 5.19)",
                "Volume", ExplanationFormat.Amount, Regulation.Sam.PremiumReserve,
                cells: new[] { "Volume" });

            SamFactors.LineSigma(book, row.Line);
            // The sigma keys are "NonLife.Sigma.Premium." or "NonLife.Sigma.Reserve." followed by
            // the line's SigmaKey; the FactorsNote on the standalone step refers to them through
            // the shared "NonLife.Sigma." prefix.
            var premSigma = FactorByKey(builder, "sam.nll.sp", "Premium risk standard deviation",
                pkg, book, "NonLife.Sigma.Premium." + SamFactors.SigmaKey(row.Line),
                Regulation.Sam.NonLifeSigma, ExplanationFormat.Percent, cells: new[] { "PremiumSigma" });
            var resSigma = FactorByKey(builder, "sam.nll.sr", "Reserve risk standard deviation",
                pkg, book, "NonLife.Sigma.Reserve." + SamFactors.SigmaKey(row.Line),
                Regulation.Sam.NonLifeSigma, ExplanationFormat.Percent, cells: new[] { "ReserveSigma" });
            // α is {4} in the σ formula, where σp, σr, Vp and Vr are {0} to {3}. IF returns 0 when
            // Vp + Vr is not positive, and MAX(0, …) keeps the root's argument from going
            // negative. Example: σp 10%, σr 20%, Vp 160, Vr 240 and α 0.5 give 256 + 768 + 2304 =
            // 3328; √3328 ≈ 57.69, and ÷ 400 gives σ ≈ 14.42%.
            var alpha = Factor(builder, "sam.nll.alpha", "Correlation premium – reserve (α)", pkg,
                SamFactors.PremiumReserveCorrelation(book), Regulation.Sam.PremiumReserve,
                ExplanationFormat.Factor);

            // σ = √(σp² Vp² + 2α σp σr Vp Vr + σr² Vr²) ÷ (Vp + Vr) (FSI 4.3 5.22).
            var sigma = builder.Derive("sam.nll.sigma", "Standard deviation σ of the line",
                row.Sigma, "IF(({2}+{3})>0,SQRT(MAX(0,{0}^2*{2}^2+2*{4}*{0}*{1}*{2}*{3}+{1}^2*{3}^2))/({2}+{3}),0)",
                new[] { premSigma, resSigma, premVol, resVol, alpha },
                "√(σp² Vp² + 2α σp σr Vp Vr + σr² Vr²) ÷ (Vp + Vr) (FSI 4.3 5.22)",
                "Standard deviation of the line", ExplanationFormat.Percent,
                Regulation.Sam.PremiumReserve, cells: new[] { "Sigma" });
            // The multiplier is read from the book; the standalone step multiplies it by σ and V.
            // With a multiplier of 3 and the figures above, 3 × 0.1442 × 400 ≈ 173.
            var multiplier = Factor(builder, "sam.nll.mult", "Multiple of σV", pkg,
                SamFactors.NonLifeMultiplier(book), Regulation.Sam.PremiumReserve,
                ExplanationFormat.Factor);

            // Standalone = 3σV of the line.
            var standalone = builder.Derive("sam.nll.sa", "Premium and reserve risk of the line on its own",
                row.StandAlone, "{0}*{1}*{2}", new[] { multiplier, sigma, volume },
                "3 × σ × V of the line", "Premium and reserve risk of the line",
                ExplanationFormat.Amount, Regulation.Sam.PremiumReserve,
                cells: new[] { "StandAlone" },
                note: FactorsNote(pkg, new[] { "NonLife.Sigma." }, "the standard deviations"));

            // As in the life section, Cover comes after every derivation and before the headline
            // and Build.
            Cover(builder, typeof(SamNonLifeLineResult));
            builder.Headline(standalone);
            return builder.Build();
        });

    // ------------------------------------------------------------------
    // Catastrophe — the added non-life catastrophe, Method 2 (FSI VA 4.3 7.30)
    // ------------------------------------------------------------------

    private static ExplanationSection CatastropheEventSection(
        SamCatastropheEventResult row,
        ExplanationContext ctx) =>
        ctx.GetOrAdd($"SAM|cat|{row.Order}|{row.Event}", () =>
        {
            // Unlike the other two sections, this one does not use any blocks.
            var pkg = Package(ctx);
            var book = Book(ctx);
            var builder = NewBuilder(ctx);
            // Looks up the event by number in SamFactors.CatEvents; cat is null when the number is
            // not in that list.
            var cat = SamFactors.CatEvents.FirstOrDefault(x => x.Number == row.Event);
            builder.Summary(
                $"SAM catastrophe Method 2, event {row.Event} ({row.Name}): " +
                $"{CanadaExplainerSupport.Amount(row.Amount)}.");

            // The group note depends only on the event number: events 17 and 18 get the note about
            // being added before squaring, and every other number gets the independence note.
            builder.Group(
                CanadaExplainerSupport.Clip($"Event {row.Event}: {row.Name}", 80),
                row.Event is 17 or 18
                    ? "Events 17 and 18 (accident and health) are added before squaring; " +
                      "the other events are independent (FSI 4.3 7.30)."
                    : "The events 1–16 are independent: " +
                      "CAT2 = √(Σ (c × P)² + (c17 P17 + c18 P18)²).");
            // The order counts only the events that have a premium.
            builder.Input("sam.ce.order", "Row", row.Order, ExplanationFormat.Count,
                "Order of the events with a premium", Regulation.Sam.CatastropheMethod2,
                cells: new[] { "Order" });
            // The event number links this row to the CatEvents entry looked up above.
            builder.Input("sam.ce.event", "Event", row.Event, ExplanationFormat.Count,
                "FSI 4.3 7.30 event number", Regulation.Sam.CatastropheMethod2,
                cells: new[] { "Event" });

            // Method 2 prices an event from the event's premium — a line only Method 2
            // covers included, so the gross premium (FSI 4.3 7.30), not the volume V.
            var premium = builder.Input("sam.ce.premium", "Gross premium of the next 12 months",
                row.GrossPremium, ExplanationFormat.Amount,
                "Σ of SAM_CatMethod2Premium of the blocks in " + row.Lines +
                " (a line only Method 2 covers: its gross premium)",
                Regulation.Sam.CatastropheMethod2, cells: new[] { "GrossPremium" });
            // Without a matching event, the factor is shown as a plain input of the row's stored
            // factor. With one, FactorRow shows the stored factor together with the book's factor
            // for that event.
            var factor = cat is null
                ? builder.Input("sam.ce.factor", "Factor", row.Factor, ExplanationFormat.Factor,
                    "FSI 4.3 7.30", Regulation.Sam.CatastropheMethod2, cells: new[] { "Factor" })
                : FactorRow(builder, "sam.ce.factor", "Factor", row.Factor, pkg,
                    SamFactors.CatFactor(book, cat), Regulation.Sam.CatastropheMethod2,
                    cells: new[] { "Factor" });
            // Example: factor 0.4 and gross premium 1,000 give a loss of 400 for the event. The
            // square-root combination across events named in the group note is not part of this
            // section.
            var amount = builder.Derive("sam.ce.amount", "Catastrophe loss of the event",
                row.Amount, "{0}*{1}", new[] { factor, premium },
                "Factor × gross premium", "Catastrophe loss of the event",
                ExplanationFormat.Amount, Regulation.Sam.CatastropheMethod2,
                cells: new[] { "Amount" });

            // The section's headline is the event's loss, set after Cover and before Build.
            Cover(builder, typeof(SamCatastropheEventResult));
            builder.Headline(amount);
            return builder.Build();
        });
}
