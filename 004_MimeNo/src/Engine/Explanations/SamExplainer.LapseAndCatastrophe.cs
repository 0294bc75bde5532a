/*
 * Builds the explanation steps behind the SAM lapse, life catastrophe and catastrophe Method 2
 * figures, and looks up a one-year rate with a fallback chain. Each step method records inputs on
 * the shared ExplanationBuilder under ids that start with the prefix p, and gets back an id
 * string. It then passes those ids to CanadaExplainerSupport.Derive, where a formula refers to
 * them by position ({0}, {1}, …). Summary values come from SamSummary, so the formulas explain
 * those figures rather than replace them. Only the final step of each method receives the cells
 * list.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    // ----------------------------------------------------------------------
    // One-year rate — SAM's Government Bond Curve, with the run's fallback
    // ----------------------------------------------------------------------

    // When the freeze left no SAM curve the run's risk-free curve is the
    // fallback.
    private static (double Value, string Description) OneYearRate(ExplanationContext ctx, string home)
    {
        // Curve returns a function of term, or null when the frozen regime curves hold no RiskFree
        // curve for this home.
        var curves = new RegimeCurveSet(ctx.Run.RegimeCurves);
        var curve = curves.Curve(Regime, home, "RiskFree");
        if (curve is not null)
            return (curve(1), $"The SAM RiskFree curve of {home} (the PA Government Bond Curve) at one year");
        try
        {
            // Rate gives the base-scenario RFR rate at term 1.
            var shape = new CurveSet(ctx.Run.Curves, false);
            return (shape.Rate(ctx.Run.Regime, home, CurveType.RFR, CurveScenario.Base, 1),
                $"The run's risk-free curve of {home} at one year (no SAM curve)");
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException from the fallback is turned into a zero rate; any
            // other exception reaches the caller.
            return (0, $"No curve for {home}: 0");
        }
    }

    // ----------------------------------------------------------------------
    // Lapse risk (FSI 4.2 8.4–8.8)
    // ----------------------------------------------------------------------

    /// <summary>Mass lapse, damped level lapse and the combined lapse.</summary>
    private static string LapseSteps(ExplanationBuilder b, string p,
        SamSummary s, List<SamLiabilityChargeResult> life, SamCalculationPackage package,
        CanadaFactorBook book, bool summary, IReadOnlyList<string> cells)
    {
        // The summary flag decides whether the step is tied to the "LapseMass" summary field;
        // otherwise null is passed.
        var mass = b.Input($"{p}mass", "Mass lapse", s.LapseMass,
            ExplanationFormat.Amount, life.Count == 0 ? "No life business: 0"
                : "Σ of the blocks' mass lapse: an immediate lapse of 40% (70% group business) projected, or the rate × the surrender strain (Liabilities results)",
            Regulation.Sam.Lapse, null, "", null, summary ? new[] { "LapseMass" } : null);
        // The direction in the text is chosen by comparing Σ LapseUp with Σ LapseDown, and a tie
        // counts as up. For example, up 120 and down 80 gives "up".
        var level = b.Input($"{p}level", "Level lapse", s.LapseLevel,
            ExplanationFormat.Amount, life.Count == 0 ? "No life business: 0"
                : "The blocks' lapse " + (life.Sum(x => x.LapseUp) >= life.Sum(x => x.LapseDown) ? "up" : "down")
                  + " summed: the option exercise rates +50% for every block when Σ up ≥ Σ down, else −50% (FSI 4.2 8.6; Liabilities results)",
            Regulation.Sam.Lapse, null, "", null, summary ? new[] { "LapseLevel" } : null);
        string combined;
        if (life.Count > 0)
        {
            var damping = Factor(b, $"{p}damp", "Damping of the level stress after the mass lapse", package,
                SamFactors.LapseDampening(book), Regulation.Sam.Lapse);
            // If the builder has no value for the damping step, 0.5 is used.
            var dampingValue = b.Get(damping)?.Value ?? 0.5;
            // This repeats the level step's direction test, so the dampened sum follows the same
            // direction as the level figure.
            var levelUp = life.Sum(x => x.LapseUp) >= life.Sum(x => x.LapseDown);
            // Each block's chosen lapse is scaled by (1 − damping × MassLapseRate) only when its
            // MassLapse is positive. For example, LapseUp 100 with rate 0.4 and damping 0.5 gives
            // 100 × 0.8 = 80, while a block with no mass lapse keeps its full amount.
            var dampened = b.Input($"{p}dampened", "Level lapse after the mass lapse",
                life.Sum(x => (levelUp ? x.LapseUp : x.LapseDown)
                    * (x.MassLapse > 0 ? 1 - dampingValue * x.MassLapseRate : 1)),
                ExplanationFormat.Amount,
                "Σ of the blocks' lapse " + (levelUp ? "up" : "down")
                    + " × (1 − 0.5 × the block's mass lapse rate) for the blocks with a mass lapse requirement above zero, undamped for the others (FSI 4.2 8.7; Liabilities results)",
                Regulation.Sam.Lapse);
            // With mass 30 and dampened 40, the formula gives √(900 + 1600) = 50.
            combined = CanadaExplainerSupport.Derive(b, $"{p}combined", "Combined lapse", s.LapseCombined,
                "SQRT({0}^2+{1}^2)", [mass, dampened], "√(mass² + level after the mass lapse²) (FSI 4.2 8.7–8.8)",
                "Combined lapse", ExplanationFormat.Amount, Regulation.Sam.Lapse,
                summary ? new[] { "LapseCombined" } : null);
        }
        else
        {
            // Without life blocks no damping factor is recorded and the combined figure is a plain
            // input.
            combined = b.Input($"{p}combined", "Combined lapse", s.LapseCombined, ExplanationFormat.Amount,
                "No life business: 0", Regulation.Sam.Lapse, null, "", null, summary ? new[] { "LapseCombined" } : null);
        }

        // The result is the largest of the three. For example, mass 30, level 45 and combined 50
        // give 50.
        return CanadaExplainerSupport.Derive(b, $"{p}lapse", "Lapse risk", s.Lapse,
            "MAX({0},{1},{2})", [mass, level, combined], "max(mass, level, combined) (FSI 4.2 8.4)", "Lapse risk",
            ExplanationFormat.Amount, Regulation.Sam.Lapse, cells);
    }

    // ----------------------------------------------------------------------
    // Life catastrophe (FSI 4.2 10.4)
    // ----------------------------------------------------------------------

    private static string CatastropheSteps(ExplanationBuilder b, string p,
        SamSummary s, List<SamLiabilityChargeResult> life, SamCalculationPackage package,
        CanadaFactorBook book, bool summary, IReadOnlyList<string> cells)
    {
        var mort = b.Input($"{p}mort", "Mortality catastrophe", s.CatastropheMortality,
            ExplanationFormat.Amount, life.Count == 0 ? "No life business: 0"
                : "Σ of the blocks' rise in the net best estimate when the mortality shock rate is added for three months (Liabilities results)",
            Regulation.Sam.LifeCatastrophe, null, "", null, summary ? new[] { "CatastropheMortality" } : null);
        var morb = b.Input($"{p}morb", "Morbidity catastrophe", s.CatastropheMorbidity,
            ExplanationFormat.Amount, life.Count == 0 ? "No life business: 0"
                : "Σ of the blocks' rise when the morbidity shock rate is added for three months (Liabilities results)",
            Regulation.Sam.LifeCatastrophe, null, "", null, summary ? new[] { "CatastropheMorbidity" } : null);
        // The correlated formula is used only when the two stresses sum above zero, and each
        // stress is floored at zero inside it. With mortality 30, morbidity 40 and ρ 0.25: √(900 +
        // 1600 + 600) ≈ 55.7. Otherwise the result is the plain sum.
        return s.CatastropheMortality + s.CatastropheMorbidity > 0
            ? CanadaExplainerSupport.Derive(b, $"{p}cat", "Life catastrophe risk", s.LifeCatastrophe,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))",
                [mort, morb, Factor(b, $"{p}rho", "Correlation mortality – morbidity catastrophe", package,
                    SamFactors.CatastropheCorrelation(book), Regulation.Sam.LifeCatastrophe)],
                "√(mortality² + morbidity² + 2 × 0.25 × mortality × morbidity) (FSI 4.2 10.4)", "Life catastrophe risk",
                ExplanationFormat.Amount, Regulation.Sam.LifeCatastrophe, cells)
            : CanadaExplainerSupport.Derive(b, $"{p}cat", "Life catastrophe risk", s.LifeCatastrophe,
                "{0}+{1}", [mort, morb], "No catastrophe stress: 0", "Life catastrophe risk",
                ExplanationFormat.Amount, Regulation.Sam.LifeCatastrophe, cells);
    }

    // ----------------------------------------------------------------------
    // Catastrophe Method 2 (FSI 4.3 7.30)
    // ----------------------------------------------------------------------

    private static string Method2Steps(ExplanationBuilder b, string p,
        SamSummary s, SamCalculationPackage package, IReadOnlyList<string> cells)
    {
        // One input per event; events 17 and 18 are summed before squaring.
        var events = package.CatastropheEvents;
        // With no events, a single input is recorded under the bare prefix p, with no per-event
        // steps.
        if (events.Count == 0)
            return b.Input(p, "Catastrophe Method 2", s.CatastropheMethod2, ExplanationFormat.Amount,
                "No gross premium under Method 2 (SAM_CatMethod2Premium): 0", Regulation.Sam.CatastropheMethod2,
                null, "", null, cells);
        // Inputs keep the order of the events, so index i in the placeholders below points at
        // event i's step.
        var inputs = events.Select((x, i) => b.Input($"{p}.e{i}", CanadaExplainerSupport.Clip($"Event {x.Event}: {x.Name}", 70), x.Amount,
            ExplanationFormat.Amount, $"{Pc(x.Factor)} × gross premium {CanadaExplainerSupport.Amount(x.GrossPremium)} ({x.Lines}) (Catastrophe events table)",
            Regulation.Sam.CatastropheMethod2)).ToList();
        // Each event other than 17 and 18 contributes its own squared term.
        var squares = events.Select((x, i) => (x, i)).Where(t => t.x.Event is not (17 or 18)).Select(t => $"{{{t.i}}}^2").ToList();
        var events17And18 = events.Select((x, i) => (x, i)).Where(t => t.x.Event is 17 or 18).Select(t => $"{{{t.i}}}").ToList();
        var scope = new List<string>(squares);
        // Events 17 and 18 share one squared sum, added only when at least one is present. For
        // events 3, 17 and 18 at indices 0–2 the formula is SQRT({0}^2+({1}+{2})^2).
        if (events17And18.Count > 0) scope.Add("(" + string.Join("+", events17And18) + ")^2");
        return CanadaExplainerSupport.Derive(b, p, "Catastrophe Method 2", s.CatastropheMethod2,
            "SQRT(" + string.Join("+", scope) + ")", inputs,
            "√(Σ events 1–16 (c × P)² + (c17 × P17 + c18 × P18)²) (FSI 4.3 7.30)", "Catastrophe Method 2",
            ExplanationFormat.Amount, Regulation.Sam.CatastropheMethod2, cells);
    }
}
