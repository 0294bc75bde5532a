/*
 * Performs the per-step asset rebalancing of a scenario projection and writes its audit and
 * snapshot rows into the scenario package. Rebalance takes a step's net cash and moves it into or
 * out of BRATEDOR-participating buckets by calling Purchase and Sell on the shared position list.
 * It then tops up any bucket that has fallen below its lower band, and records one allocation row
 * per bucket through AddAllocationAudit. AddCurveAuditRows writes projected curve rows for each
 * date, currency and tenor. AddProjectionAssetLineSnapshot writes one row per position, plus an
 * optional cash row, and merges any Solvency II results it is given.
 */
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Redistributes one step's net cash across BRATEDOR-participating buckets and returns the cash left
    /// unallocated: zero after a surplus, minus the unfunded shortfall after a deficit. Positions
    /// are mutated in place, and purchases and sales accumulate across all three phases.
    /// </summary>
    private static double Rebalance(List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, ProjectionCurveSurface surface, DateTime asOf, ProjectionScenarioInput scenario, double netCash, out double purchases, out double sales, ProjectionScenarioPackage package, int step, MarketEntryContext? marketEntry = null, StatutoryReserveLedger? statutoryLedger = null)
    {
        // The out totals are reset here and then added to by the surplus or deficit phase and by
        // the band phase.
        purchases = 0d; sales = 0d;
        var targeted = buckets.Where(x => x.ParticipatesInBratedor).ToList();
        // With no participating bucket, no trade happens and the whole net cash is returned
        // unallocated, but zero-trade allocation rows are still recorded.
        if (targeted.Count == 0) { AddAllocationAudit(package, surface, scenario, positions, buckets, asOf, step, 0d, 0d); return netCash; }
        var allPreValues = BucketValues(positions, buckets, surface, asOf);
        // A participating bucket that BucketValues does not return counts as 0. Name lookups
        // ignore case here and in the buy and sell maps.
        var preValues = targeted.ToDictionary(x => x.Name, x => allPreValues.TryGetValue(x.Name, out var value) ? value : 0d, StringComparer.OrdinalIgnoreCase);
        var preTotal = preValues.Values.Sum();
        // Targets are clamped at zero. A deficit larger than all holdings therefore gives every
        // bucket a target of 0, so its whole value counts as excess.
        var targetTotal = Math.Max(0d, preTotal + netCash);
        // The buy and sell maps cover every bucket, not only participating ones, so
        // non-participating buckets are audited with zero trades.
        var buys = buckets.ToDictionary(x => x.Name, _ => 0d, StringComparer.OrdinalIgnoreCase);
        var sells = buckets.ToDictionary(x => x.Name, _ => 0d, StringComparer.OrdinalIgnoreCase);
        if (netCash > 1e-8)
        {
            var remaining = netCash;
            // Need is how far a bucket sits below its post-cash target. Example: A has weight 0.6
            // and value 50, B has weight 0.4 and value 50, and netCash is 20. Then targetTotal is
            // 120, A needs 72 − 50 = 22, and B has need max(0, 48 − 50) = 0.
            var deficits = targeted.Select(x => new { Bucket = x, Need = Math.Max(0d, targetTotal * x.TargetWeight - preValues[x.Name]) }).ToList();
            var needTotal = deficits.Sum(x => x.Need);
            foreach (var d in deficits.Where(x => x.Need > 1e-12))
            {
                // The surplus is split in proportion to need and capped by what remains. In the
                // example, A gets min(20, 20 × 22 / 22) = 20 and B gets nothing.
                var amount = needTotal > 1e-12 ? Math.Min(remaining, netCash * d.Need / needTotal) : 0d;
                if (amount <= 1e-10) continue;
                Purchase(positions, d.Bucket, surface, asOf, amount, marketEntry);
                buys[d.Bucket.Name] += amount; purchases += amount; remaining -= amount;
            }
            // Any surplus left after the needs are covered is bought by target weight. Remaining
            // is then forced to zero, so a surplus step returns no more than the 1e-8 threshold.
            if (remaining > 1e-8) { foreach (var b in targeted) { var amount = remaining * b.TargetWeight; if (amount <= 1e-10) continue; Purchase(positions, b, surface, asOf, amount, marketEntry); buys[b.Name] += amount; purchases += amount; } remaining = 0d; }
            netCash = remaining;
        }
        else if (netCash < -1e-8)
        {
            var remaining = -netCash;
            // Overweight buckets are sold largest excess first. Example: A has weight 0.6 and
            // value 80, B has weight 0.4 and value 20, and netCash is −30. Then targetTotal is 70,
            // A's excess is 80 − 42 = 38, and B has none, so A is asked to sell min(30, 38) = 30.
            foreach (var x in targeted.Select(b => new { Bucket = b, Excess = Math.Max(0d, preValues[b.Name] - targetTotal * b.TargetWeight) }).Where(x => x.Excess > 1e-12).OrderByDescending(x => x.Excess))
            {
                // Remaining is reduced by what Sell reports as realized, not by the amount
                // requested, so a partial sale leaves the gap for the next bucket.
                var amount = Math.Min(remaining, x.Excess); var realized = Sell(positions, x.Bucket.Name, surface, asOf, amount, statutoryLedger); sells[x.Bucket.Name] += realized; sales += realized; remaining -= realized; if (remaining <= 1e-8) break;
            }
            // If the excess sales did not cover the shortfall, the rest is raised pro rata from
            // current bucket values. Each bucket is asked for no more than its own value.
            if (remaining > 1e-8)
            {
                // Values are recomputed because the excess sales above have already changed the
                // positions.
                var current = BucketValues(positions, targeted, surface, asOf); var total = current.Values.Sum(); var raised = 0d;
                foreach (var b in targeted) { if (remaining - raised <= 1e-8 || total <= 1e-8) break; var proportional = current.GetValueOrDefault(b.Name) / total; var amount = Math.Min(remaining * proportional, current.GetValueOrDefault(b.Name)); var realized = Sell(positions, b.Name, surface, asOf, amount, statutoryLedger); sells[b.Name] += realized; sales += realized; raised += realized; }
                remaining = Math.Max(0d, remaining - raised);
            }
            // Any shortfall that could not be raised comes back as a negative number.
            netCash = -remaining;
        }
        // Invalid user caps or residual cash can leave one target bucket below the
        // lower band before the next BRATEDOR-corner test. Complete the band-floor
        // release; do not realize target-weight rotation.
        var postCashValues = BucketValues(positions, targeted, surface, asOf);
        var postCashTotal = postCashValues.Values.Sum();
        if (postCashTotal > 1e-8)
        {
            // Excess here is value above the bucket's lower band, which is target minus lower
            // tolerance floored at 0, not value above its target. Example: the total is 100, A has
            // a 0.6 target, a 0.1 tolerance and value 75, so its excess is 25. B has a 0.4 target,
            // a 0.1 tolerance and value 25, so its deficit is 5.
            var bandExcess = targeted.Select(b => new { Bucket = b, Excess = Math.Max(0d, postCashValues.GetValueOrDefault(b.Name) - postCashTotal * Math.Max(0d, b.TargetWeight - b.LowerTolerance)) }).Where(x => x.Excess > 1e-12).ToList();
            var bandDeficit = targeted.Select(b => new { Bucket = b, Deficit = Math.Max(0d, postCashTotal * Math.Max(0d, b.TargetWeight - b.LowerTolerance) - postCashValues.GetValueOrDefault(b.Name)) }).Where(x => x.Deficit > 1e-12).ToList();
            // The release is the smaller of total excess and total deficit. In the example it is
            // 5, so A sells 5 and B buys 5.
            var bandRelease = Math.Min(bandExcess.Sum(x => x.Excess), bandDeficit.Sum(x => x.Deficit));
            if (bandRelease > 1e-8)
            {
                var excessTotal = bandExcess.Sum(x => x.Excess);
                foreach (var x in bandExcess)
                {
                    // Sales are spread over the buckets above their bands in proportion to excess.
                    var amount = excessTotal > 1e-12 ? bandRelease * x.Excess / excessTotal : 0d;
                    var realized = Sell(positions, x.Bucket.Name, surface, asOf, amount, statutoryLedger);
                    sells[x.Bucket.Name] += realized; sales += realized;
                }
                var deficitTotal = bandDeficit.Sum(x => x.Deficit);
                foreach (var x in bandDeficit)
                {
                    // Purchases are spread by deficit share of the planned release, not of the
                    // realized sales.
                    var amount = deficitTotal > 1e-12 ? bandRelease * x.Deficit / deficitTotal : 0d;
                    Purchase(positions, x.Bucket, surface, asOf, amount, marketEntry);
                    buys[x.Bucket.Name] += amount; purchases += amount;
                }
            }
        }
        // The pre-trade values captured before any trade are passed in, so the audit rows show
        // pre-trade and end weights around this step's trades.
        AddAllocationAudit(package, surface, scenario, positions, buckets, asOf, step, buys, sells, allPreValues);
        return netCash;
    }

    private static void AddAllocationAudit(ProjectionScenarioPackage package, ProjectionCurveSurface surface, ProjectionScenarioInput scenario, List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, DateTime asOf, int step, double purchases, double sales)
    {
        // Every bucket receives the same given purchase and sale value. The only caller shown
        // passes zeros.
        var dummyBuys = buckets.ToDictionary(x => x.Name, _ => purchases, StringComparer.OrdinalIgnoreCase);
        var dummySells = buckets.ToDictionary(x => x.Name, _ => sales, StringComparer.OrdinalIgnoreCase);
        // A null pre-value map makes the detailed overload measure pre-trade values from the
        // current positions, so pre and end values match.
        AddAllocationAudit(package, surface, scenario, positions, buckets, asOf, step, dummyBuys, dummySells, null);
    }

    private static void AddAllocationAudit(ProjectionScenarioPackage package, ProjectionCurveSurface surface, ProjectionScenarioInput scenario, List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets, DateTime asOf, int step, Dictionary<string, double> buys, Dictionary<string, double> sells, Dictionary<string, double>? preValues)
    {
        // Null pre-values fall back to the current positions. End values are always measured after
        // the trades already applied.
        preValues ??= BucketValues(positions, buckets, surface, asOf);
        var end = BucketValues(positions, buckets, surface, asOf);
        var preTotal = preValues.Values.Sum(); var endTotal = end.Values.Sum();
        // One row is added per bucket. Bands are clamped to [0, 1] and the spread is scaled to
        // basis points. The rule text is picked in order: policyholder-linked pool, then operating
        // pool, then reinvestment off, then fixed income, then the generic shareholder text.
        foreach (var b in buckets)
        {
            // OutsideToleranceBeforeTrade is only ever true for BRATEDOR-participating buckets, with a
            // 1e-9 tolerance on the clamped bands.
            var pre = PreWeight(preValues, b.Name, preTotal);
            package.Allocations.Add(new ProjectionAllocationResult { ScenarioId = scenario.ScenarioId, Step = step, ProjectionYear = ProjectionYear(package.ValuationDate, asOf), ProjectionDate = asOf, Bucket = b.Name, ProjectionPool = b.ProjectionPool, AssetClass = b.AssetClass, Currency = b.Currency, TargetWeight = b.TargetWeight, LowerBand = Math.Max(0,b.TargetWeight-b.LowerTolerance), UpperBand = Math.Min(1,b.TargetWeight+b.UpperTolerance), PreTradeValue = preValues.GetValueOrDefault(b.Name), PreTradeWeight = pre, Purchases = buys.GetValueOrDefault(b.Name), Sales = sells.GetValueOrDefault(b.Name), EndValue = end.GetValueOrDefault(b.Name), EndWeight = PreWeight(end, b.Name, endTotal), OutsideToleranceBeforeTrade = b.ParticipatesInBratedor && (pre < Math.Max(0,b.TargetWeight-b.LowerTolerance)-1e-9 || pre > Math.Min(1,b.TargetWeight+b.UpperTolerance)+1e-9), TargetCqs=b.TargetCqs, TargetDurationYears=b.TargetDurationYears, TargetSpreadBp=b.TargetSpread*10000, ReinvestmentRule=ProjectionAssetPools.IsPolicyholderLinked(b.ProjectionPool) ? $"Separate-account pool excluded from shareholder BRATEDOR. Expected return uses '{b.NonFixedIncomeReturnMode}' (premium {b.ReturnPremium*10000:0.##} bp) and is passed through to linked BEL; linked policy outgo is funded directly from this pool." : ProjectionAssetPools.IsOperating(b.ProjectionPool) ? "Operating pool excluded from shareholder BRATEDOR and investment-return accrual; when enabled it scales with non-linked BEL runoff and reductions are realized into cash." : !scenario.ReinvestmentEnabled ? "Reinvestment OFF: no shareholder BRATEDOR purchases/sales; cash surplus/(deficit) remains in the reporting-currency bank account at projected money-market RFR." : b.IsFixedIncome?"Maturing/cashflow proceeds reinvested into a new par fixed-income asset at projected market-swap curve + held-constant spread; target rating/duration inherited from BRATEDOR template.":$"Shareholder investment pool: total return accrues using '{b.NonFixedIncomeReturnMode}' (premium {b.ReturnPremium*10000:0.##} bp; fixed return {b.FixedAnnualReturn:P2}); purchases/sales maintain BRATEDOR." });
        }
    }

    private static void AddCurveAuditRows(ProjectionScenarioPackage package, ProjectionCurveSurface surface, RunModel run, ProjectionScenarioInput scenario, IReadOnlyList<DateTime> dates)
    {
        // Currencies come from the run regime's base RFR curves and from every asset and liability
        // currency. They are deduplicated ignoring case and sorted, so rows come out in a stable
        // order.
        var currencies = run.Curves.Where(x => x.Regime == run.Regime && x.CurveType == CurveType.RFR && x.Scenario == CurveScenario.Base).Select(x => x.Currency).Concat(run.Assets.Select(x => x.Currency)).Concat(run.Liabilities.Select(x => x.Currency)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        foreach (var asOf in dates)
        {
            // t is the year fraction from the run valuation date that is passed to each curve
            // lookup.
            var t = ProjectionYear(run.ValuationDate, asOf);
            foreach (var ccy in currencies)
                for (var n=1;n<=100;n++)
                {
                    // Tenors 1 to 100 are written for each currency and date, so the rows added
                    // equal dates × currencies × 100. The out flag records whether a direct curve
                    // override supplied the rate.
                    var rfr = surface.ProjectedRfr(ccy,t,n,out var direct);
                    package.Curves.Add(new ProjectionCurveResult { ScenarioId=scenario.ScenarioId, Currency=ccy, ProjectionYear=t, TenorYears=n, RolledBaseRfr=surface.RolledBaseRfr(ccy,t,n), ShockBp=surface.ShockBp(t,n), ProjectedRfr=rfr, ProjectedMarketSwap=surface.ProjectedMarketSwap(ccy,t,n), DirectCurveOverride=direct });
                }
        }
    }
    /// <summary>
    /// The returned map holds only position lines, keyed by position id and ignoring case. The
    /// synthetic cash line is added to the package but not to this map.
    /// </summary>
    private static Dictionary<string, ProjectionAssetLineResult> AddProjectionAssetLineSnapshot(ProjectionScenarioPackage package, ProjectionScenarioInput scenario, List<ProjectedAssetPosition> positions, ProjectionCurveSurface surface, DateTime asOf, double cashBalance, CalculationPackage? alvirioPackage)
    {
        // Without a calculation package the lookup is empty. Every SCR field is then 0,
        // SolvencyIiCalculated is false, and duration uses the fallback below.
        var assets = alvirioPackage?.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, AssetResult>(StringComparer.OrdinalIgnoreCase);
        var lines = new Dictionary<string, ProjectionAssetLineResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var pos in positions)
        {
            assets.TryGetValue(pos.Id, out var s);
            // A companion result stored under the id with this suffix is added to the main result
            // field by field.
            assets.TryGetValue(pos.Id + "__LIST_DG", out var listed);
            // Negative position values are reported as 0, and such positions are labelled as
            // retained templates.
            var mv = Math.Max(0d, pos.Value(surface, asOf));
            var maturity = pos.RemainingMaturityYears(asOf);
            // Reinvestment status is inferred only from the id prefix.
            var reinv = pos.Id.StartsWith("REINV-", StringComparison.OrdinalIgnoreCase) || pos.Id.StartsWith("PROJ-", StringComparison.OrdinalIgnoreCase);
            // Step is the index of the last row already in package.Years, so the year row for this
            // date must be added before this call. Duration falls back to the smaller of template
            // duration and remaining maturity.
            var line = new ProjectionAssetLineResult
            {
                ScenarioId=scenario.ScenarioId, ScenarioName=scenario.Name, Step=package.Years.Count-1, ProjectionYear=ProjectionYear(surface.ValuationDate,asOf), ProjectionDate=asOf, AssetId=pos.Id, Name=pos.Name, TemplateAssetId=pos.TemplateAssetId, AssetClass=pos.AssetClass, ValuationAssetClass=pos.ValuationAssetClass, ProjectionPool=pos.ProjectionPool, Bucket=pos.Bucket, Currency=pos.Currency,
                PositionStatus=mv>1e-8?"Active":"Zero-valued retained template", IsFixedIncome=pos.IsFixedIncome, IsFloating=pos.IsFloating, IsPolicyholderLinked=ProjectionAssetPools.IsPolicyholderLinked(pos.ProjectionPool), IsReinvestment=reinv, MarketValue=mv, PositionScale=pos.Scale, RemainingMaturityYears=maturity, SpreadBp=pos.Spread*10000, Cqs=pos.Cqs, ProjectedModifiedDuration=s?.ModifiedDuration ?? listed?.ModifiedDuration ?? Math.Min(pos.TemplateDurationYears,maturity),
                SolvencyIiCalculated=s!=null||listed!=null, InterestUpValue=(s?.InterestUpValue??0)+(listed?.InterestUpValue??0), InterestDownValue=(s?.InterestDownValue??0)+(listed?.InterestDownValue??0), InterestScr=(s?.InterestScr??0)+(listed?.InterestScr??0), SpreadScr=(s?.SpreadScr??0)+(listed?.SpreadScr??0), EquityScr=(s?.EquityScr??0)+(listed?.EquityScr??0), PropertyScr=(s?.PropertyScr??0)+(listed?.PropertyScr??0), FxScrGross=(s?.FxScrGross??0)+(listed?.FxScrGross??0), ConcentrationScr=(s?.ConcentrationScr??0)+(listed?.ConcentrationScr??0), StandaloneMarketScr=(s?.StandaloneMarketScr??0)+(listed?.StandaloneMarketScr??0)
            };
            package.AssetLines.Add(line); lines[pos.Id]=line;
        }
        // A cash line is written only for a positive balance. Its names and labels depend on
        // whether reinvestment is enabled, and it counts as calculated only if the results contain
        // a PROJ-CASH entry.
        if (cashBalance>1e-8) package.AssetLines.Add(new ProjectionAssetLineResult{ScenarioId=scenario.ScenarioId,ScenarioName=scenario.Name,Step=package.Years.Count-1,ProjectionYear=ProjectionYear(surface.ValuationDate,asOf),ProjectionDate=asOf,AssetId="PROJ-CASH",Name=scenario.ReinvestmentEnabled?"Projection cash":"Bank surplus / money-market cash",AssetClass="Cash",ValuationAssetClass="Cash",ProjectionPool="Cash / deposits",Bucket=scenario.ReinvestmentEnabled?"Projection cash":"Bank surplus / deficit",Currency=package.ReportingCurrency,PositionStatus=scenario.ReinvestmentEnabled?"Active synthetic cash":"Reinvestment OFF — accumulated bank surplus",MarketValue=cashBalance,PositionScale=1,IsReinvestment=false,SolvencyIiCalculated=assets.ContainsKey("PROJ-CASH")});
        return lines;
    }

}
