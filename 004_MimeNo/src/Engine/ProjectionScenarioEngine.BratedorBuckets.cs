/*
 * Builds a list of allocation buckets, one per pool, asset class and currency group of projected
 * positions, and then applies the run's enabled target rows for the scenario on top of them. Those
 * rows can rename, retarget or add buckets. The builder also writes each position's
 * InitialValueHint, which drives both the group values and the choice of reinvestment template.
 * After the rows, participating weights are rescaled to sum to one and all other weights are
 * zeroed. AssignBuckets then takes such a bucket list and stamps each position with the name of
 * its bucket, matched on the same three-part key.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    private static List<BratedorBucket> BuildBratedorBuckets(
        RunModel run,
        ProjectionScenarioInput scenario,
        List<ProjectedAssetPosition> positions,
        CalculationPackage basePackage)
    {
        // ToDictionary throws on two base assets whose Ids differ only in case, so asset Ids must
        // be unique ignoring case.
        var initialValues = basePackage.Assets.ToDictionary(x => x.Id, x => x, StringComparer.OrdinalIgnoreCase);
        foreach (var p in positions)
        {
            // A position that has no matching base asset falls back to its reporting carry value.
            // The hint is written onto the shared position objects, so later code sees it too.
            p.InitialValueHint = initialValues.TryGetValue(p.Id, out var asset)
                ? asset.BaseValue
                : p.CarryValueReporting;
        }

        // Negative hints count as zero in a group's value. For example, hints of 30, -5 and 20
        // give a value of 50.
        var derivedGroups = positions
            .GroupBy(x => (x.ProjectionPool, x.AssetClass, x.Currency), ProjectionPoolAssetClassCurrencyComparer.Instance)
            .Select(g => new { ProjectionPool = g.Key.Item1, g.Key.AssetClass, g.Key.Currency, Value = g.Sum(x => Math.Max(0.0, x.InitialValueHint)), Positions = g.ToList() })
            .ToList();
        // Only pools in the shareholder BRATEDOR feed the denominator. For example, BRATEDOR groups worth 60
        // and 40 get derived weights 0.6 and 0.4, and groups outside the BRATEDOR get 0.
        var derivedBratedorTotal = derivedGroups.Where(x => ProjectionAssetPools.ParticipatesInShareholderBratedor(x.ProjectionPool)).Sum(x => x.Value);

        var buckets = new List<BratedorBucket>();
        foreach (var g in derivedGroups)
        {
            var participatesInBratedor = ProjectionAssetPools.ParticipatesInShareholderBratedor(g.ProjectionPool);
            // Pool defaults set the return fields here; a target row or the RFR-only switch
            // further down may replace them.
            var nonFixedReturn = DefaultPoolReturnAssumption(scenario, g.ProjectionPool);
            buckets.Add(new BratedorBucket
            {
                Name = $"{g.ProjectionPool} | {g.AssetClass} | {g.Currency}",
                ProjectionPool = g.ProjectionPool,
                AssetClass = g.AssetClass,
                Currency = g.Currency,
                Fx = Weighted(g.Positions, x => x.Fx, FxConverter.Rate(run, g.Currency, run.ReportingCurrency)),
                ParticipatesInBratedor = participatesInBratedor,
                TargetWeight = participatesInBratedor && derivedBratedorTotal > 1e-12 ? g.Value / derivedBratedorTotal : 0.0,
                LowerTolerance = scenario.DefaultLowerTolerance,
                UpperTolerance = scenario.DefaultUpperTolerance,
                IsFixedIncome = g.Positions.Any(x => x.IsFixedIncome),
                TargetCqs = RepresentativeCqs(g.Positions),
                TargetDurationYears = Weighted(g.Positions, x => x.TemplateDurationYears, 5.0),
                TargetSpread = Weighted(g.Positions, x => x.Spread, 0.0),
                CouponFrequency = Math.Max(1, WeightedInt(g.Positions, x => x.CouponFrequency)),
                ReinvestmentTemplateAssetId = g.Positions
                    .Where(x => !string.IsNullOrWhiteSpace(x.TemplateAssetId))
                    .OrderByDescending(x => Math.Max(0.0, x.InitialValueHint))
                    .Select(x => x.TemplateAssetId)
                    .FirstOrDefault() ?? string.Empty,
                NonFixedIncomeReturnMode = nonFixedReturn.Mode,
                ReturnPremium = nonFixedReturn.Premium,
                FixedAnnualReturn = nonFixedReturn.FixedAnnualReturn
            });
        }

        // Only rows that are enabled and either have no scenario id or name this scenario,
        // ignoring case, are used. Rows are applied in list order, so a later row can overwrite
        // what an earlier row set on the same bucket.
        foreach (var row in run.ProjectionBratedorTargets.Where(x => x.Enabled && (string.IsNullOrWhiteSpace(x.ScenarioId) || x.ScenarioId.Equals(scenario.ScenarioId, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // A bucket with the exact row name wins; otherwise the first bucket that matches every
            // pool, class and currency the row fills in wins. A blank field matches anything, so a row
            // with all three blank and no name hits the first bucket.
            var bucket = (string.IsNullOrWhiteSpace(row.Bucket)
                    ? null
                    : buckets.FirstOrDefault(x => x.Name.Equals(row.Bucket, StringComparison.OrdinalIgnoreCase)))
                ?? buckets.FirstOrDefault(x =>
                ((string.IsNullOrWhiteSpace(row.ProjectionPool) || x.ProjectionPool.Equals(row.ProjectionPool, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrWhiteSpace(row.AssetClass) || x.AssetClass.Equals(row.AssetClass, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrWhiteSpace(row.Currency) || x.Currency.Equals(row.Currency, StringComparison.OrdinalIgnoreCase))));
            // A new bucket is made only when the row names both an asset class and a currency. Its
            // CQS comes from every fixed-income position in a participating pool, not just
            // positions of that class.
            if (bucket == null && !string.IsNullOrWhiteSpace(row.AssetClass) && !string.IsNullOrWhiteSpace(row.Currency))
            {
                // The row's pool is used when given; otherwise the pool is worked out from the
                // asset class.
                var pool = string.IsNullOrWhiteSpace(row.ProjectionPool) ? ProjectionPoolFromAssetClass(row.AssetClass) : row.ProjectionPool;
                var nonFixedReturn = DefaultPoolReturnAssumption(scenario, pool);
                var fixedIncome = InputCatalog.IsFixedIncomeAsset(row.AssetClass);
                bucket = new BratedorBucket
                {
                    Name = string.IsNullOrWhiteSpace(row.Bucket) ? $"{pool} | {row.AssetClass} | {row.Currency}" : row.Bucket,
                    ProjectionPool = pool,
                    AssetClass = row.AssetClass,
                    Currency = row.Currency,
                    Fx = FxConverter.Rate(run, row.Currency, run.ReportingCurrency),
                    ParticipatesInBratedor = ProjectionAssetPools.ParticipatesInShareholderBratedor(pool),
                    LowerTolerance = scenario.DefaultLowerTolerance,
                    UpperTolerance = scenario.DefaultUpperTolerance,
                    IsFixedIncome = fixedIncome,
                    TargetCqs = RepresentativeCqs(positions.Where(x => x.IsFixedIncome && ProjectionAssetPools.ParticipatesInShareholderBratedor(x.ProjectionPool)).ToList()),
                    ReinvestmentTemplateAssetId = fixedIncome
                        ? string.Empty
                        : positions
                            .Where(x => !x.IsFixedIncome
                                && !string.IsNullOrWhiteSpace(x.TemplateAssetId)
                                && x.AssetClass.Equals(row.AssetClass, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(x => Math.Max(0.0, x.InitialValueHint))
                            .Select(x => x.TemplateAssetId)
                            .FirstOrDefault() ?? string.Empty,
                    TargetDurationYears = 5.0,
                    CouponFrequency = 1,
                    NonFixedIncomeReturnMode = nonFixedReturn.Mode,
                    ReturnPremium = nonFixedReturn.Premium,
                    FixedAnnualReturn = nonFixedReturn.FixedAnnualReturn
                };
                buckets.Add(bucket);
            }
            // A row that matches no bucket and lacks the class or currency needed to create one is
            // skipped.
            if (bucket == null) continue;
            // A renamed bucket is then found by its new name by later rows, and AssignBuckets
            // hands that name on to its positions.
            if (!string.IsNullOrWhiteSpace(row.Bucket)) bucket.Name = row.Bucket;
            if (!string.IsNullOrWhiteSpace(row.ProjectionPool))
            {
                // Changing the pool also recomputes participation. AssignBuckets looks the bucket
                // up under the new pool, so positions still keyed by the old pool get a composed
                // name instead.
                bucket.ProjectionPool = row.ProjectionPool;
                bucket.ParticipatesInBratedor = ProjectionAssetPools.ParticipatesInShareholderBratedor(row.ProjectionPool);
            }
            // With auto-derive on, a row weight of zero or less keeps the derived weight. With it
            // off, the row weight always replaces it. For example, a weight of 0 on a row then
            // drops the bucket to zero before rescaling.
            if (row.TargetWeight > 0 || !scenario.AutoDeriveBratedor)
                bucket.TargetWeight = row.TargetWeight;
            if (row.LowerTolerance != null) bucket.LowerTolerance = row.LowerTolerance.Value;
            if (row.UpperTolerance != null) bucket.UpperTolerance = row.UpperTolerance.Value;
            if (row.TargetCqs != null) bucket.TargetCqs = row.TargetCqs.Value;
            if (row.TargetDurationYears != null) bucket.TargetDurationYears = row.TargetDurationYears.Value;
            // Spread is given in basis points; 150 bp becomes 0.015.
            if (row.TargetSpreadBp != null) bucket.TargetSpread = row.TargetSpreadBp.Value / 10000.0;
            if (row.CouponFrequency != null) bucket.CouponFrequency = row.CouponFrequency.Value;
            if (!string.IsNullOrWhiteSpace(row.NonFixedIncomeReturnMode))
            {
                // Modes are checked only when a row supplies one; a bad mode stops the whole
                // build, naming the bucket.
                if (!ProjectionNonFixedIncomeReturnModes.IsSupported(row.NonFixedIncomeReturnMode))
                    throw new InvalidOperationException($"ProjectionBRATEDOR bucket '{bucket.Name}' has unsupported NonFixedIncomeReturnMode '{row.NonFixedIncomeReturnMode}'.");
                bucket.NonFixedIncomeReturnMode = row.NonFixedIncomeReturnMode;
            }
            if (row.ReturnPremiumBp != null) bucket.ReturnPremium = row.ReturnPremiumBp.Value / 10000.0;
            if (row.FixedAnnualReturn != null) bucket.FixedAnnualReturn = row.FixedAnnualReturn.Value;
            // This runs after the row's own overrides, so a row cannot give a non-operating bucket
            // a premium or fixed return while the switch is on.
            if (scenario.ForceRfrOnlyNonFixedIncomeReturns && !ProjectionAssetPools.IsOperating(bucket.ProjectionPool))
            {
                bucket.NonFixedIncomeReturnMode = "Projected RFR";
                bucket.ReturnPremium = 0.0;
                bucket.FixedAnnualReturn = 0.0;
            }
        }

        if (scenario.ForceRfrOnlyNonFixedIncomeReturns)
        {
            // This second pass also reaches buckets that no row touched, including every derived
            // bucket.
            foreach (var bucket in buckets.Where(x => !ProjectionAssetPools.IsOperating(x.ProjectionPool)))
            {
                bucket.NonFixedIncomeReturnMode = "Projected RFR";
                bucket.ReturnPremium = 0.0;
                bucket.FixedAnnualReturn = 0.0;
            }
        }

        var bratedorBuckets = buckets.Where(x => x.ParticipatesInBratedor).ToList();
        // Negative weights count as zero both in the sum and after rescaling.
        var targetSum = bratedorBuckets.Sum(x => Math.Max(0.0, x.TargetWeight));
        // When no BRATEDOR bucket has a positive weight, they share equally: four buckets get 0.25
        // each.
        if (targetSum <= 1e-12 && bratedorBuckets.Count > 0)
        {
            var uniform = 1.0 / bratedorBuckets.Count;
            foreach (var bucket in bratedorBuckets)
                bucket.TargetWeight = uniform;
        }
        else if (targetSum > 1e-12)
        {
            // For example, raw weights 2, 6 and -1 give a sum of 8 and end as 0.25, 0.75 and 0.
            foreach (var bucket in bratedorBuckets)
                bucket.TargetWeight = Math.Max(0.0, bucket.TargetWeight) / targetSum;
        }
        // Buckets outside the BRATEDOR always end at zero weight, whatever a row set.
        foreach (var bucket in buckets.Where(x => !x.ParticipatesInBratedor))
            bucket.TargetWeight = 0.0;
        return buckets;
    }

    /// <summary>
    /// Positions are matched to buckets on pool, asset class and currency with the same comparer
    /// used for grouping. ToDictionary throws if two buckets share that key, which can happen once
    /// rows change a bucket's pool.
    /// </summary>
    private static void AssignBuckets(List<ProjectedAssetPosition> positions, List<BratedorBucket> buckets)
    {
        var lookup = buckets.ToDictionary(x => (x.ProjectionPool, x.AssetClass, x.Currency), x => x, ProjectionPoolAssetClassCurrencyComparer.Instance);
        foreach (var position in positions)
        {
            // A position with no matching bucket gets a name in the same "pool | class | currency"
            // form that derived buckets use.
            position.Bucket = lookup.TryGetValue((position.ProjectionPool, position.AssetClass, position.Currency), out var bucket)
                ? bucket.Name
                : $"{position.ProjectionPool} | {position.AssetClass} | {position.Currency}";
        }
    }
}
