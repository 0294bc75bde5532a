/*
 * Writes one fixed stress scenario into a RunModel as a scenario header plus curve, credit-spread
 * and equity/property shock nodes, each tagged with ScenarioId. AddOrReplace first strips every
 * entry carrying that id (compared through Same), so calling it again replaces the scenario
 * instead of duplicating it. Nodes sit at three projection times: zero, six months after the
 * valuation date and one year after it, expressed as year fractions. SpreadNode builds the three
 * nodes for each credit band and AddLevelPath the three for each equity or property segment.
 */
namespace MimeNo.Models;

using System;

/// <summary>
/// Source-cited calibration for the BoE PRA LIST 2025 Section A core.
/// Spread levels are in basis points over the exact reference rate/curve.
/// Stage 1 is 31 December 2024; Stage 3 is one year later. PRA runs Stage 2
/// at six months, so the projection preset places Stage 2 at 0.5Y.
/// </summary>
public static class PraList2025ProjectionPreset
{
    public const string ScenarioId = "PRA_LIST_2025_CORE";
    public const string Name = "PRA LIST 2025 – Section A core";
    public const string SourceUrl = "https://www.bankofengland.co.uk/prudential-regulation/publication/2024/july/list-2025";

    /// <summary>
    /// Tenor grid for the curve stress; each of the three milestones gets one node per tenor, so 27
    /// curve nodes in all.
    /// </summary>
    private static readonly double[] Tenors = { .25, 1, 2, 5, 10, 20, 30, 50, 100 };

    /// <summary>
    /// CqsFrom and CqsTo form an inclusive band; spreads are in basis points and DefaultRate is a
    /// fraction, so .005 means 0.5%.
    /// </summary>
    private sealed record CreditCalibration(string Label, int CqsFrom, int CqsTo,
        double Stage1Spread, double Stage2Spread, double Stage2DowngradedSpread,
        double DefaultRate, double Stage3Spread, double Stage3DowngradedSpread,
        double RebalancingDifferential);

    /// <summary>
    /// Seven rows whose bands cover CQS 0 to 9 once each; the last row spans 6 to 9.
    /// </summary>
    private static readonly CreditCalibration[] Credit =
    {
        new("AAA", 0, 0, 80, 70, 130, 0.0, 35, 75, 40),
        new("AA", 1, 1, 125, 110, 170, .005, 55, 100, 45),
        new("A", 2, 2, 165, 140, 260, .005, 70, 160, 90),
        new("BBB", 3, 3, 270, 200, 560, .01, 100, 360, 260),
        new("BB", 4, 4, 470, 400, 760, .025, 200, 460, 260),
        new("B", 5, 5, 630, 600, 760, .075, 300, 460, 160),
        new("CCC and lower", 6, 9, 630, 600, 760, .125, 300, 460, 0)
    };

    public static ProjectionScenarioInput AddOrReplace(RunModel run)
    {
        // The lists are created when null so the RemoveAll and Add calls below cannot fail on a
        // RunModel whose lists were never set.
        ArgumentNullException.ThrowIfNull(run);
        run.ProjectionScenarios ??= new();
        run.ProjectionCurveShocks ??= new();
        run.ProjectionSpreadShocks ??= new();
        run.ProjectionEquityShocks ??= new();

        // Same trims and ignores case, so an entry with id " pra_list_2025_core " is also removed
        // before the new nodes are added.
        run.ProjectionScenarios.RemoveAll(x => Same(x.ScenarioId, ScenarioId));
        run.ProjectionCurveShocks.RemoveAll(x => Same(x.ScenarioId, ScenarioId));
        run.ProjectionSpreadShocks.RemoveAll(x => Same(x.ScenarioId, ScenarioId));
        run.ProjectionEquityShocks.RemoveAll(x => Same(x.ScenarioId, ScenarioId));

        // Three instantaneous point-in-time stresses mapped to the 1-year projection
        // grid.  PRA runs Stage 2 at six months, so
        // the representation deliberately uses Stage 2 = 0.5Y and Stage 3 = 1.0Y.
        double stage2 = Math.Max(0.01, (run.ValuationDate.Date.AddMonths(6) - run.ValuationDate.Date).TotalDays / 365.25);
        // Calendar months vary, so the fractions are near, not exactly, 0.5 and 1.0; e.g. 365 days
        // gives 365/365.25 ≈ 0.9993. The floor keeps Stage 3 at least 0.01 years after Stage 2.
        double stage3 = Math.Max(stage2 + .01, (run.ValuationDate.Date.AddYears(1) - run.ValuationDate.Date).TotalDays / 365.25);

        // ProjectionYears 1 with a 6-month step gives grid points at 0, 0.5 and 1.0, matching the
        // three milestones.
        var scenario = new ProjectionScenarioInput
        {
            ScenarioId = ScenarioId, Name = Name, Enabled = true,
            ProjectionYears = 1, TimeStepMonths = 6,
            CurveConstructionMode = "Forward roll + shock",
            SpreadMode = "Hold base spreads",
            NonFixedIncomeReturnMode = "Projected RFR",
            ReinvestmentEnabled = false, CapitalManagementMode = "None",
            IncludeDerivatives = true, IncludeSft = true, Source = SourceUrl,
            Notes = "Projection-path representation of PRA LIST 2025 Section A: Stage 1 at 0.0Y, " +
                    "Stage 2 at 0.5Y and Stage 3 at 1.0Y. PRA calibrations are instantaneous " +
                    "stresses as of 31-Dec-2024; milestone timing here is for scenario visualisation. " +
                    "Includes nominal RFR, equity/property, rating-banded spread, default/recovery, " +
                    "downgrade and prescribed Stage-3 rebalancing mechanics. Equity volatility, real-rate/implied-inflation split, VA technical curves/SAECC, ERM restructuring, liquidity/collateral constraints and discretionary management actions are not fully represented."
        };
        run.ProjectionScenarios.Add(scenario);

        // The same -150bp is written at every time and tenor, so the curve shock is flat across
        // both.
        foreach (var time in new[] { 0.0, stage2, stage3 })
        foreach (var tenor in Tenors)
            run.ProjectionCurveShocks.Add(new()
            {
                ScenarioId = ScenarioId, ProjectionYear = time, TenorYears = tenor,
                ShockBp = -150, Source = SourceUrl,
                Notes = "PRA LIST 2025 nominal risk-free rate stress: -150bp across currencies."
            });

        foreach (var c in Credit)
        {
            // Builds the component id from the label, e.g. "CCC and lower" becomes
            // "LIST25-CCC-AND-LOWER".
            string comp = "LIST25-" + c.Label.Replace(" ", "-").ToUpperInvariant();
            run.ProjectionSpreadShocks.Add(SpreadNode(c, comp, 0, c.Stage1Spread, 0, 0, 0, 0, 0));
            // Stage 2 moves 20% of holdings down one CQS notch; a zero rebalanced share makes
            // SpreadNode choose the Stage 2 note.
            run.ProjectionSpreadShocks.Add(SpreadNode(c, comp, stage2, c.Stage2Spread, .20, c.Stage2DowngradedSpread, c.DefaultRate, 0, 0));
            // Stage 3 keeps 15% downgraded and rebalances 5%, which is a quarter of the 20%
            // downgraded at Stage 2.
            run.ProjectionSpreadShocks.Add(SpreadNode(c, comp, stage3, c.Stage3Spread, .15, c.Stage3DowngradedSpread, c.DefaultRate, .05, c.RebalancingDifferential));
        }

        // Level equity/property paths.
        AddLevelPath(run, "LIST25-EQUITY", "All equity", stage2, stage3, -.30, -.30, -.30,
            "PRA LIST 2025: equities -30% throughout all three stages.");
        AddLevelPath(run, "LIST25-COMM-PROPERTY", "Commercial property", stage2, stage3, 0, -.30, -.30,
            "PRA LIST 2025: commercial property unchanged in Stage 1, -30% in Stages 2 and 3.");
        AddLevelPath(run, "LIST25-RES-PROPERTY", "Residential property", stage2, stage3, 0, -.28, -.28,
            "PRA LIST 2025: residential property unchanged in Stage 1, -28% in Stages 2 and 3.");
        // Returns the same instance that was added to run.ProjectionScenarios, so edits through it
        // change the run.
        return scenario;
    }

    /// <summary>
    /// The note is picked by the shares, not the year: a downgrade share of at most 1e-12 gives the
    /// Stage 1 text, otherwise a rebalanced share of at most 1e-12 gives Stage 2, else Stage 3.
    /// Recovery is fixed at 40% and migration at one notch.
    /// </summary>
    private static ProjectionSpreadShockInput SpreadNode(CreditCalibration c, string component,
        double year, double spreadBp, double downgradeShare, double downgradedSpreadBp,
        double defaultRate, double rebalancedShare, double rebalanceDifferentialBp) => new()
        {
            ScenarioId = ScenarioId, ComponentId = component, Enabled = true,
            ProjectionYear = year, Target = "Corporate / other non-sovereign",
            ShockMode = "Additive shock", SpreadBp = spreadBp,
            CqsFrom = c.CqsFrom, CqsTo = c.CqsTo,
            DowngradeShare = downgradeShare, DowngradeCqsSteps = 1,
            DowngradedSpreadBp = downgradedSpreadBp, DefaultRate = defaultRate,
            RecoveryRate = 0.40, RebalancedShare = rebalancedShare,
            RebalancingSpreadDifferentialBp = rebalanceDifferentialBp,
            Interpolation = "Linear", Source = SourceUrl,
            Notes = downgradeShare <= 1.0e-12
                  ? $"LIST 2025 Stage 1 {c.Label}: no downgrade/default."
                  : rebalancedShare <= 1.0e-12
                  ? $"LIST 2025 Stage 2 {c.Label}: 20% downgraded 1 CQS; cumulative default rate {defaultRate:P1}; 40% recovery."
                  : $"LIST 2025 Stage 3 {c.Label}: 15% remains downgraded, 5% rebalanced (25% of Stage-2 downgraded share); no further defaults."
        };

    /// <summary>
    /// Adds one level node at each of 0, stage2Year and stage3Year; levels are fractions, so -.30
    /// is -30%.
    /// </summary>
    private static void AddLevelPath(RunModel run, string component, string target,
        double stage2Year, double stage3Year, double stage1, double stage2, double stage3, string notes)
    {
        // Linear interpolation transitions Stage 1 -> Stage 2 -> Stage 3.
        foreach (var (year, level) in new[] { (0.0, stage1), (stage2Year, stage2), (stage3Year, stage3) })
            run.ProjectionEquityShocks.Add(new()
            {
                ScenarioId = ScenarioId, ComponentId = component, Enabled = true,
                ProjectionYear = year, Target = target, ShockMode = "Level shock",
                ShockPercent = level, Interpolation = "Linear", Source = SourceUrl, Notes = notes
            });
    }

    /// <summary>
    /// Null-safe comparison: two nulls are equal, and padding or case differences do not prevent a
    /// match.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
