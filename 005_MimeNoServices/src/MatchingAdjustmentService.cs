using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Engine.MatchingAdjustment;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The workflow that turns a completed calculation into the Matching Adjustment results: the analysis of existing portfolios and the mapping of the
/// run's liabilities onto the provisions they qualify for.
/// </summary>
public static class MatchingAdjustmentService
{
    /// <summary>
    /// Runs the calculation the Matching Adjustment depends on and then carries out the Matching Adjustment analysis — the route from a run the user has only
    /// <i>loaded</i> from a workbook (which carries bonds and liabilities but no calculated results). It is done on a copy of the run, so nothing on the screen
    /// changes underneath the user.
    /// <para>
    /// The copy is calculated on the Base scenario, so a key-rate bucket the user is editing for the liabilities table does not bleed into it.
    /// </para>
    /// </summary>
    public static MatchingAdjustmentReport Analyse(RunModel run, System.Action<string>? progress = null, System.Threading.CancellationToken token = default)
    {
        System.ArgumentNullException.ThrowIfNull(run);
        // STEP 1: copy the run, so nothing the analysis does reaches the user's liabilities.
        progress?.Invoke("Copying the run");
        var copy = RunModelCloning.Clone(run, "The run could not be copied for the matching adjustment.");
        // The copy always runs on Base, whatever scenario the user has open, so the assets' cash
        // flows do not depend on the screen state.
        copy.ActiveScenario = "Base";
        // Clearing the bucket stops a key-rate shift the user is editing from reaching the copy's
        // calculation.
        copy.ActiveKeyRateBucket = string.Empty;
        // The analysis needs settings, so a run loaded without any gets defaults on the copy only.
        copy.MatchingAdjustment ??= new MatchingAdjustmentSettings();
        token.ThrowIfCancellationRequested();

        // STEP 2: calculate it on the Base scenario, for the assets' cash flows.
        progress?.Invoke("Calculating the run (Base scenario)");
        var engine = new SolvencyCalculationEngine();
        var package = engine.Calculate(copy, null);
        token.ThrowIfCancellationRequested();
        // Cancellation is not passed on, so the analysis itself cannot be stopped once it starts.
        return Analyse(copy, package, progress);
    }

    /// <summary>
    /// Carries out the Matching Adjustment analysis on a run that has already been calculated.
    /// </summary>
    public static MatchingAdjustmentReport Analyse(RunModel run, CalculationPackage package, System.Action<string>? progress = null)
    {
        // STEP 1: the assets' cash flows, projected again from the calculation as it stands.
        progress?.Invoke("Projecting the bonds' cash flows");
        // Asset ids are matched without regard to case, and the first asset of each id wins.
        // Without the grouping, ToDictionary would throw on two assets whose ids differ only by
        // case.
        var assets = package.Assets.GroupBy(a => a.Id, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        // Passing throwOnError as false lets the analysis go ahead when some bonds fail to
        // project, rather than stopping the whole report.
        var projection = new SolvencyCalculationEngine().BuildAssetCashflowProjection(run, assets, throwOnError: false);

        // STEP 2: the analysis itself.
        progress?.Invoke("Working out the fundamental spreads and the matching adjustments");
        return MatchingAdjustmentAnalysis.Build(run, package, projection);
    }

    /// <summary>
    /// The fundamental spreads the run works with — its own table when it has one, the illustrative fallback otherwise.
    /// </summary>
    public static IReadOnlyList<FundamentalSpreadRow> TableRows(RunModel run)
    {
        var settings = run.MatchingAdjustment;
        // A run with settings but no own table of its own still falls back to the illustrative
        // rows.
        return settings is { HasOwnTable: true } ? settings.FundamentalSpreads : IllustrativeFundamentalSpreads.Rows();
    }

    /// <summary>
    /// Writes the Matching Adjustments back onto the liabilities the user entered: each liability with a named portfolio gets the adjustment the analysis found
    /// for that portfolio under <paramref name="basis"/>; a liability is left as it is where there is no adjustment — no portfolio of that name, or the run's
    /// portfolios are illustrations and must not deduct anything. Returns what changed, so the change can be recorded on the run that is to be saved.
    /// </summary>
    /// <returns>
    /// The liability, the value it had before, the value it has now — only the liabilities whose value is actually changed.
    /// </returns>
    public static IReadOnlyList<(LiabilityInput Liability, double? Before, double After)> ApplyToLiabilities(
        IEnumerable<LiabilityInput> liabilities, MatchingAdjustmentReport report, string basis)
    {
        System.ArgumentNullException.ThrowIfNull(liabilities);
        System.ArgumentNullException.ThrowIfNull(report);
        var changed = new List<(LiabilityInput Liability, double? Before, double After)>();
        foreach (var liability in liabilities)
        {
            if (string.IsNullOrWhiteSpace(liability.MaPortfolio))
            {
                continue;
            }
            var portfolio = report.Portfolio(basis, liability.MaPortfolio);
            // Illustrative portfolios must not deduct anything, and a portfolio without an
            // adjustment has nothing to write, so both leave the liability untouched.
            if (portfolio is null || portfolio.IsIllustration || portfolio.MaBp is not { } bp)
            {
                continue;
            }
            // The adjustment is stored in basis points to two decimals.
            var after = System.Math.Round(bp, 2);
            var before = liability.MatchingAdjustmentBp;
            // Rounding happens before the comparison, so a stored value that already equals the
            // rounded figure counts as unchanged and is not reported. For example, a stored 12.34
            // against an adjustment of 12.3449 rounds to 12.34 and is skipped. A null prior value
            // is always written and reported.
            if (before is { } prior && System.Math.Abs(prior - after) < 1e-9)
            {
                continue;
            }
            liability.MatchingAdjustmentBp = after;
            changed.Add((liability, before, after));
        }
        return changed;
    }
}
