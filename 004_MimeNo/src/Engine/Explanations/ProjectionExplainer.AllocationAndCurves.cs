/*
 * Builds explanation sections for two kinds of projection result rows: a strategic asset
 * allocation bucket row and a projected curve row. Each builder method looks up the row's scenario
 * and opens a projection builder. It then records the row's stored values either as plain inputs
 * or as derived values whose Excel-style formulas refer to earlier input keys by position ({0},
 * {1}, ...), groups them, marks a headline and builds the section. Tolerances come from Tolerance,
 * which lays BRATEDOR target rows over the scenario defaults, and opening rates come from
 * BaseRate, which builds one curve set per explanation context and caches it. Where the side data
 * a formula needs is missing, the stored value is shown as a plain input instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains a projection output row: the Projection allocation
/// (target weights, tolerance bands, before/after-trading weights,
/// purchases, sales, reinvestment template) and the Projection curve
/// (rolled-forward opening curve plus the scenario shock).
/// </summary>
public sealed partial class ProjectionExplainer : ICellExplainer
{
    // ------------------------------------------------ Projection allocation

    private static ExplanationSection BuildAllocationSection(ProjectionAllocationResult row, ProjectionScenarioPackage? package,
        ExplanationContext ctx)
    {
        // The scenario may be null. Every later use checks for that, and a missing scenario counts
        // as reinvestment being on.
        var scenario = FindScenario(ctx, row.ScenarioId);
        var builder = NewProjectionBuilder(package, ctx);
        // Collects every bucket of the same scenario and projection step so that weights can be
        // recomputed against the book total; this stays null without a package.
        var bookRows = package is null ? null
            : package.Allocations.Where(x => Same(x.ScenarioId, row.ScenarioId) && x.Step == row.Step).ToList();
        // Only an explicitly found scenario with reinvestment disabled switches the purchase and
        // sale notes to 'no trades'.
        var reinvestmentOff = scenario is not null && !scenario.ReinvestmentEnabled;

        builder.Summary($"Strategic asset allocation bucket '{row.Bucket}' at {Day(row.ProjectionDate)} " +
            $"(year {Years(row.ProjectionYear)}): target band, weights before and after trading, and the " +
            "reinvestment template.");

        builder.Group("Target and tolerance band");
        var target = builder.Input("bratedor.target", "Target weight", row.TargetWeight, ExplanationFormat.Percent,
            "Projection BRATEDOR table 'Target' for this bucket; with 'Auto BRATEDOR' and no target entered, the bucket's " +
            "share of the opening shareholder investments (zero for unit-linked and operating pools)", cells: new[] { "TargetWeight" });
        // When a tolerance is known, the band is shown as a derivation from target and tolerance;
        // otherwise only the stored band value is shown.
        var (lower, lowerNote) = Tolerance(ctx, scenario, row, lower: true);
        if (lower.HasValue)
        {
            var tol = builder.Input("bratedor.tolerance.lower", "Lower tolerance", lower.Value, ExplanationFormat.Percent, lowerNote);
            // Example: target 30% and lower tolerance 5% give MAX(0, 25%) = 25%, while target 2%
            // with the same tolerance clamps to 0%.
            Derive(builder, "bratedor.band.lower", "Band low", row.LowerBand, "MAX(0,{0}-{1})", new[] { target, tol },
                "Target − lower tolerance, not below 0%",
                "Target − lower tolerance, not below 0% (Projection BRATEDOR 'Lower tol.' or the scenario default)",
                ExplanationFormat.Percent, cells: new[] { "LowerBand" });
        }
        else
        {
            builder.Input("bratedor.band.lower", "Band low", row.LowerBand, ExplanationFormat.Percent,
                "Target − lower tolerance, not below 0% (Projection BRATEDOR 'Lower tol.' or the scenario default)", cells: new[] { "LowerBand" });
        }
        var (upper, upperNote) = Tolerance(ctx, scenario, row, lower: false);
        if (upper.HasValue)
        {
            var tol = builder.Input("bratedor.tolerance.upper", "Upper tolerance", upper.Value, ExplanationFormat.Percent, upperNote);
            // Example: target 98% and upper tolerance 5% give MIN(1, 103%) = 100%.
            Derive(builder, "bratedor.band.upper", "Band high", row.UpperBand, "MIN(1,{0}+{1})", new[] { target, tol },
                "Target + upper tolerance, not above 100%",
                "Target + upper tolerance, not above 100% (Projection BRATEDOR 'Upper tol.' or the scenario default)",
                ExplanationFormat.Percent, cells: new[] { "UpperBand" });
        }
        else
        {
            builder.Input("bratedor.band.upper", "Band high", row.UpperBand, ExplanationFormat.Percent,
                "Target + upper tolerance, not above 100% (Projection BRATEDOR 'Upper tol.' or the scenario default)", cells: new[] { "UpperBand" });
        }

        // The group note is picked from the row's stored flag and is not recomputed from the band.
        builder.Group("Weights before and after trading",
            row.OutsideToleranceBeforeTrade
                ? "Before trading this bucket was outside its tolerance band."
                : "Before trading this bucket was inside its tolerance band (or does not take part in the allocation).");
        var pre = builder.Input("bratedor.pre.value", "Value before trading", row.PreTradeValue, ExplanationFormat.Amount,
            "Value of the bucket's positions at this date before purchases and sales", cells: new[] { "PreTradeValue" });
        if (bookRows is not null && bookRows.Count > 0)
        {
            // The total is the sum over the collected book rows, so it includes this bucket
            // itself.
            var total = builder.Input("bratedor.pre.total", "Value of all buckets before trading",
                bookRows.Sum(x => x.PreTradeValue), ExplanationFormat.Amount,
                "Sum of 'value before trading' of every bucket at this date (allocation table)");
            // The IF guard returns 0 when the book total is zero or negative. Example: bucket
            // value 40 out of a total of 200 gives 20%.
            Derive(builder, "bratedor.pre.weight", "Weight before trading", row.PreTradeWeight, "IF({1}<=0,0,{0}/{1})",
                new[] { pre, total }, "Bucket value ÷ value of all buckets", "Bucket share of all buckets before trading",
                ExplanationFormat.Percent, cells: new[] { "PreTradeWeight" });
        }
        else
        {
            builder.Input("bratedor.pre.weight", "Weight before trading", row.PreTradeWeight, ExplanationFormat.Percent,
                "Bucket value before trading ÷ value of all buckets before trading", cells: new[] { "PreTradeWeight" });
        }
        builder.Input("bratedor.purchases", "Purchases", row.Purchases, ExplanationFormat.Amount,
            reinvestmentOff ? "Reinvestment is off: no purchases"
                : "Surplus cash invested towards the target weights (split by each bucket's shortfall), plus trades that " +
                  "bring buckets outside their band back to target", cells: new[] { "Purchases" });
        builder.Input("bratedor.sales", "Sales", row.Sales, ExplanationFormat.Amount,
            reinvestmentOff ? "Reinvestment is off: no sales"
                : "Sales from buckets above target to fund a cash deficit, plus trades that bring buckets outside their " +
                  "band back to target", cells: new[] { "Sales" });
        var end = builder.Input("bratedor.end.value", "Value after trading", row.EndValue, ExplanationFormat.Amount,
            "Value of the bucket's positions at this date after purchases and sales", cells: new[] { "EndValue" });
        // Uses the same book rows as the pre-trade weight, but sums EndValue, so trades that move
        // value between buckets show up in the after-trading share.
        if (bookRows is not null && bookRows.Count > 0)
        {
            var total = builder.Input("bratedor.end.total", "Value of all buckets after trading",
                bookRows.Sum(x => x.EndValue), ExplanationFormat.Amount,
                "Sum of 'value after trading' of every bucket at this date (allocation table)");
            Derive(builder, "bratedor.end.weight", "Weight after trading", row.EndWeight, "IF({1}<=0,0,{0}/{1})",
                new[] { end, total }, "Bucket value after trading ÷ value of all buckets after trading",
                "Bucket share of all buckets after trading", ExplanationFormat.Percent, cells: new[] { "EndWeight" });
        }
        else
        {
            builder.Input("bratedor.end.weight", "Weight after trading", row.EndWeight, ExplanationFormat.Percent,
                "Bucket value after trading ÷ value of all buckets after trading", cells: new[] { "EndWeight" });
        }

        builder.Group("Reinvestment template", "New fixed-income purchases in this bucket are par bonds with this rating, duration and spread.");
        builder.Input("bratedor.cqs", "Target credit quality step", row.TargetCqs, ExplanationFormat.Count,
            "Projection BRATEDOR 'Target CQS', otherwise the value-weighted credit quality step of the opening holdings in the bucket", cells: new[] { "TargetCqs" });
        builder.Input("bratedor.duration", "Target duration", row.TargetDurationYears, ExplanationFormat.Years,
            "Projection BRATEDOR 'Duration (y)', otherwise the value-weighted duration of the opening holdings in the bucket (5 years when none)", cells: new[] { "TargetDurationYears" });
        builder.Input("bratedor.spread", "Target spread", row.TargetSpreadBp, ExplanationFormat.Number,
            "Projection BRATEDOR 'Spread (bp)', otherwise the value-weighted spread of the opening holdings in the bucket", unit: "bp", cells: new[] { "TargetSpreadBp" });

        // Both branches above add an input bound to the EndWeight cell, so this lookup finds an
        // entry and the after-trading weight becomes the headline.
        builder.Headline(builder.Section.FindByCell(nameof(ProjectionAllocationResult.EndWeight))!.Key);
        return builder.Build();
    }

    /// <summary>
    /// Returns the tolerance that applies to this bucket together with a note naming its source.
    /// The value is null when there is no scenario and no matching table row carries a value.
    /// </summary>
    private static (double? Value, string Note) Tolerance(ExplanationContext ctx, ProjectionScenarioInput? scenario,
        ProjectionAllocationResult row, bool lower)
    {
        // The scenario default is the starting value. Matching table rows that carry a value
        // overwrite it.
        double? value = scenario is null ? null : (lower ? scenario.DefaultLowerTolerance : scenario.DefaultUpperTolerance);
        var note = lower ? "Scenario setting 'Lower tol.'" : "Scenario setting 'Upper tol.'";
        // A null target list is treated as empty, which leaves the scenario default in place.
        foreach (var target in ctx.Run.ProjectionBratedorTargets ?? Enumerable.Empty<ProjectionBratedorTargetInput>())
        {
            if (!target.Enabled)
                continue;
            // A row with a blank scenario applies to every scenario; a row that names one applies
            // only to that scenario.
            if (!string.IsNullOrWhiteSpace(target.ScenarioId) && !Same(target.ScenarioId, row.ScenarioId))
                continue;
            // A row that names a bucket matches by bucket name only; otherwise it matches by pool,
            // asset class and currency together, where a blank field matches anything. A row with
            // every field blank therefore matches all buckets.
            var matches = !string.IsNullOrWhiteSpace(target.Bucket)
                ? Same(target.Bucket, row.Bucket)
                : ((string.IsNullOrWhiteSpace(target.ProjectionPool) || Same(target.ProjectionPool, row.ProjectionPool))
                    && (string.IsNullOrWhiteSpace(target.AssetClass) || Same(target.AssetClass, row.AssetClass))
                    && (string.IsNullOrWhiteSpace(target.Currency) || Same(target.Currency, row.Currency)));
            if (!matches)
                continue;
            // A matching row with no entered value for this side keeps whatever value came before,
            // whether the scenario default or an earlier row's value.
            var enteredValue = lower ? target.LowerTolerance : target.UpperTolerance;
            if (enteredValue is { } v)
            {
                // Later matching rows win. Example: default 5%, then a pool-wide row with 3%, then
                // a bucket row with 2% gives 2%, with the table note.
                value = v;
                note = lower ? "Projection BRATEDOR table 'Lower tol.' for this bucket" : "Projection BRATEDOR table 'Upper tol.' for this bucket";
            }
        }
        return (value, note);
    }

    // ------------------------------------------------------- Projection curve

    private static ExplanationSection BuildCurveSection(ProjectionCurveResult row, ProjectionScenarioPackage? package,
        ExplanationContext ctx)
    {
        var scenario = FindScenario(ctx, row.ScenarioId);
        var builder = NewProjectionBuilder(package, ctx);
        // A negative projection year is clamped to 0 and is then treated as the opening curve.
        var year = Math.Max(0d, row.ProjectionYear);
        // Keeps the tenor strictly positive, so the 1/tenor exponent in the forward-rate formula
        // stays defined for a zero or negative stored tenor.
        var tenor = Math.Max(0.0027378507871321013, row.TenorYears);

        builder.Summary($"Projected {row.Currency} spot rate for a {Years(row.TenorYears)}-year term at projection " +
            $"year {Years(row.ProjectionYear)}: the opening risk-free curve rolled forward, plus the scenario shock.");

        builder.Group("Rolled-forward opening curve", "Without a shock the curve follows the forward rates implied by the opening risk-free curve.");
        var yearInput = builder.Input("curve.year", "Projection year", year, ExplanationFormat.Years, "Projection year of this row");
        var tenorInput = builder.Input("curve.tenor", "Tenor", tenor, ExplanationFormat.Years, "Tenor of this row");
        string rolled;
        // The tolerance on year 0 takes in clamped and near-zero years, where the forward formula
        // would reduce to the spot rate anyway.
        if (year <= 0.0000000001)
        {
            var baseSpot = builder.Input("curve.base.spot", "Opening " + row.Currency + " risk-free rate at this tenor",
                BaseRate(ctx, row.Currency, CurveType.RFR, tenor), ExplanationFormat.Rate,
                "Opening risk-free curve (curve table, base scenario)", ctx.ValuationReferences.RiskFreeRates);
            // The returned key is kept so the projected rate can refer to the rolled rate as an
            // input.
            rolled = Derive(builder, "curve.rolled", "Rolled-forward opening rate", row.RolledBaseRfr, "{0}",
                new[] { baseSpot }, "At year 0 the opening curve itself", "Opening risk-free curve at this tenor",
                ExplanationFormat.Rate, reference: ctx.ValuationReferences.RiskFreeRates, cells: new[] { nameof(ProjectionCurveResult.RolledBaseRfr) });
        }
        else
        {
            // Labels are clipped to 60 characters because they embed the currency and formatted
            // year values.
            var start = builder.Input("curve.base.start", Clip($"Opening {row.Currency} risk-free rate at {Years(year)} years", 60),
                BaseRate(ctx, row.Currency, CurveType.RFR, year), ExplanationFormat.Rate, "Opening risk-free curve (curve table, base scenario)",
                ctx.ValuationReferences.RiskFreeRates);
            var end = builder.Input("curve.base.end", Clip($"Opening {row.Currency} risk-free rate at {Years(year + tenor)} years", 60),
                BaseRate(ctx, row.Currency, CurveType.RFR, year + tenor), ExplanationFormat.Rate,
                "Opening risk-free curve (curve table, base scenario)", ctx.ValuationReferences.RiskFreeRates);
            // Example: year 1, tenor 1, rate 2% at year 1 and 3% at year 2 give (1.03^2 ÷
            // 1.02^1)^(1/1) − 1 = 1.0609 ÷ 1.02 − 1 ≈ 4.01%.
            rolled = Derive(builder, "curve.rolled", "Rolled-forward opening rate", row.RolledBaseRfr,
                "((1+{1})^({2}+{3})/(1+{0})^{2})^(1/{3})-1", new[] { start, end, yearInput, tenorInput },
                "Forward rate from the opening curve: ((1 + rate at year + tenor)^(year + tenor) ÷ " +
                "(1 + rate at year)^year)^(1 ÷ tenor) − 1",
                "Opening risk-free curve rolled forward to this projection year", ExplanationFormat.Rate,
                reference: ctx.ValuationReferences.RiskFreeRates, cells: new[] { nameof(ProjectionCurveResult.RolledBaseRfr) });
        }

        builder.Group("Scenario shock and projected curves");
        // The shock is shown even when a direct curve overrides the projected rate, although the
        // direct branch below does not use it.
        var shock = builder.Input("curve.shock", "Scenario shock", row.ShockBp, ExplanationFormat.Number,
            "Projection curve shocks table of this scenario, interpolated by projection year and tenor (rising " +
            "from zero at year 0 to the first entered year)", unit: "bp", cells: new[] { nameof(ProjectionCurveResult.ShockBp) });
        string projected;
        // With a direct override the projected rate has no formula and is shown as a table input.
        if (row.DirectCurveOverride)
        {
            projected = builder.Input("curve.projected", "Projected risk-free rate", row.ProjectedRfr, ExplanationFormat.Rate,
                "Projection yield curves table of this scenario (direct projected curve), interpolated by projection year and tenor",
                ctx.ValuationReferences.RiskFreeRates, cells: new[] { nameof(ProjectionCurveResult.ProjectedRfr) });
        }
        else
        {
            // The shock is in basis points, hence the division by 10000. Example: rolled 3% plus a
            // 50 bp shock gives 3.5%.
            projected = Derive(builder, "curve.projected", "Projected risk-free rate", row.ProjectedRfr, "{0}+{1}/10000",
                new[] { rolled, shock }, "Rolled-forward opening rate + scenario shock",
                scenario is not null && Same(scenario.CurveConstructionMode, "Direct projected curve")
                    ? "Projection yield curves table of this scenario, or the rolled-forward curve plus the shock where no direct curve is entered"
                    : "Rolled-forward opening rate plus the scenario shock",
                ExplanationFormat.Rate, reference: ctx.ValuationReferences.RiskFreeRates, cells: new[] { nameof(ProjectionCurveResult.ProjectedRfr) });
        }
        // Both opening rates are read at the tenor alone, not at year plus tenor, so the swap
        // spread over the risk-free rate is carried at the opening level.
        var swapBase = builder.Input("curve.swap.base", "Opening market swap rate at this tenor",
            BaseRate(ctx, row.Currency, CurveType.MarketSwap, tenor), ExplanationFormat.Rate,
            "Opening market swap curve (curve table, base scenario)");
        var rfrBase = builder.Input("curve.rfr.base", "Opening risk-free rate at this tenor",
            BaseRate(ctx, row.Currency, CurveType.RFR, tenor), ExplanationFormat.Rate,
            "Opening risk-free curve (curve table, base scenario)", ctx.ValuationReferences.RiskFreeRates);
        // Example: opening swap 3.2%, projected risk-free 3.5% and opening risk-free 3.0% give
        // 3.2% + 0.5% = 3.7%.
        Derive(builder, "curve.swap", "Projected market swap rate", row.ProjectedMarketSwap, "{0}+{1}-{2}",
            new[] { swapBase, projected, rfrBase }, "Opening swap rate + (projected risk-free rate − opening risk-free rate) at this tenor",
            "Opening market swap curve moved by the change in the risk-free rate", ExplanationFormat.Rate,
            cells: new[] { nameof(ProjectionCurveResult.ProjectedMarketSwap) }, note: "Used to re-fix floating coupons and to price reinvestment bonds.");

        // The projected risk-free rate is the headline whether it was derived or taken directly
        // from the table.
        builder.Headline(projected);
        return builder.Build();
    }

    /// <summary>
    /// Returns the opening rate of the given curve type and currency at a tenor for the base
    /// scenario, or null when curves cannot be built, the lookup throws InvalidOperationException,
    /// or the rate is not finite.
    /// </summary>
    private static double? BaseRate(ExplanationContext ctx, string currency, CurveType type, double tenor)
    {
        // The curve set is built once per explanation context under this key and reused by every
        // BaseRate call, including the several made for each curve row.
        var holder = ctx.GetOrAdd("PROJ|curves", () =>
        {
            // A failed build is cached as a holder with null curves, so later calls return null at
            // once instead of trying again. OutOfMemoryException is left to propagate.
            try { return new CurveHolder(new CurveSet(ctx.Run.Curves ?? new List<CurvePoint>(), false)); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return new CurveHolder(null); }
        });
        // The null check on the holder covers a cache that hands back null.
        if (holder?.Curves is null)
            return null;
        try
        {
            var rate = holder.Curves.Rate(ctx.Run.Regime, currency, type, CurveScenario.Base, tenor);
            // NaN and infinite rates become null, so the builder receives a missing input rather
            // than a number that cannot be shown.
            return double.IsFinite(rate) ? rate : null;
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException is mapped to null here; other exceptions from the
            // lookup propagate to the caller.
            return null;
        }
    }
}
