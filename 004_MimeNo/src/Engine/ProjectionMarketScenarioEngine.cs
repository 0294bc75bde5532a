/*
 * Applies scenario market shocks to projected position objects in place: credit spread moves,
 * credit defaults with recovery, downgrade and rebalancing shares, and equity level and return
 * adjustments. Positions and runs are read and written by reflection through property names. Each
 * ApplyToProjectionPositions call picks the enabled rules for the scenario id, turns the
 * projection date into years since valuation, classifies every position from its text and codes,
 * and evaluates the cumulative target shock at that year. That target is compared with the last
 * shock recorded for the same object in a weak table, so only the change since the previous call
 * moves values. Fund positions with a look-through profile are shocked per constituent and blended
 * by weight, and RegisterEntry seeds the recorded state for positions that enter mid-projection.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine;

public static class ProjectionMarketScenarioEngine
{
    /// <summary>
    /// Last shock already baked into each position, keyed by object identity; an entry lives only
    /// as long as its position object does.
    /// </summary>
    private static readonly ConditionalWeakTable<object, AppliedState> AppliedStates = new();
    /// <summary>
    /// Per-fund state holding one recorded shock per look-through constituent, indexed like the
    /// fund's profile.
    /// </summary>
    private static readonly ConditionalWeakTable<object, LookThroughState> LookThroughStates = new();
    /// <summary>
    /// Copies of the spread rules used by the latest ApplyToProjectionPositions call for each
    /// scenario id, matched case-insensitively and overwritten on every call; read by
    /// GetCachedSpreadRules and EvaluateForExport.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProjectionSpreadShockInput[]> CachedSpread = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Equity counterpart of CachedSpread, filled and read the same way.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProjectionEquityShockInput[]> CachedEquity = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Id-to-asset lookups keyed by the run's asset collection instance, so repeated calls for the
    /// same run can skip rebuilding.
    /// </summary>
    private static readonly ConditionalWeakTable<object, AssetIndexCache> AssetIndexes = new();

    /// <summary>Credit-default cash event raised when part of a position defaults.</summary>
    public readonly record struct DefaultEvent(
        object Position,
        double DefaultedFraction,
        double DefaultedExposure,
        double RecoveryCash,
        bool IsFixedIncome);

    /// <summary>
    /// Summary of one application: averages are weighted by each position's absolute size, the two
    /// impacts are signed sums of the market-value changes written, and the counts are positions
    /// matched by at least one rule.
    /// </summary>
    public sealed class Impact
    {
        public double WeightedSpreadShockBp { get; init; }
        public double WeightedEquityLevelShock { get; init; }
        public double WeightedEquityReturnAdjustmentBp { get; init; }
        public double WeightedCreditDefaultLossFraction { get; init; }
        public double CreditRecoveryCash { get; init; }
        public double WeightedCreditDowngradeShare { get; init; }
        public double WeightedCreditRebalancedShare { get; init; }
        public double AssetMarketValueImpact { get; init; }
        public double LinkedAssetMarketValueImpact { get; init; }
        public int SpreadAssetCount { get; init; }
        public int EquityAssetCount { get; init; }
    }

    /// <summary>
    /// Target shock levels for one asset at one year, measured from the projection start rather
    /// than as increments since an earlier year.
    /// </summary>
    public sealed class EvaluatedPath
    {
        public double SpreadShockBp { get; init; }
        public double EquityLevelShock { get; init; }
        public double EquityReturnAdjustmentBp { get; init; }
        public double CreditDefaultLossFraction { get; init; }
        public double CreditDefaultRate { get; init; }
        public double CreditRecoveryRate { get; init; }
        public double CreditDowngradeShare { get; init; }
        public double CreditRebalancedShare { get; init; }
        public int CreditDowngradeCqsSteps { get; init; }
    }

    /// <summary>
    /// Shock levels already applied to a position, so the next call applies only the difference to
    /// the new target.
    /// </summary>
    private sealed class AppliedState
    {
        public string ScenarioId { get; set; } = string.Empty;
        public double SpreadShockBp { get; set; }
        public double EquityLevelShock { get; set; }
        public double CreditDefaultLossFraction { get; set; }
        public double CreditDefaultRate { get; set; }
        /// <summary>
        /// Negative infinity marks that nothing has been applied yet; the equity return step then
        /// uses one scenario time step as its elapsed time.
        /// </summary>
        public double ProjectionYear { get; set; } = double.NegativeInfinity;
    }

    /// <summary>
    /// Classification of a position or constituent; the flags come from keyword and code tests in
    /// DescriptorOf and drive rule matching.
    /// </summary>
    private sealed class AssetDescriptor
    {
        public string AssetId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string AssetClass { get; init; } = string.Empty;
        public string ProjectionPool { get; init; } = string.Empty;
        public string Currency { get; init; } = string.Empty;
        public int? Cqs { get; init; }
        public int? Cic { get; init; }
        public bool IsCredit { get; init; }
        public bool IsEquity { get; init; }
        public bool IsProperty { get; init; }
        public bool IsResidentialProperty { get; init; }
        public bool IsCommercialProperty { get; init; }
        public bool IsLinked { get; init; }
        /// <summary>
        /// Existing spread in basis points, subtracted from the rule spread when a spread rule uses
        /// an absolute shock mode.
        /// </summary>
        public double BaseSpreadBp { get; init; }
        public object? Source { get; init; }
        /// <summary>
        /// Extra text tested only by the "ciu" or "fund" rule targets; for constituents it holds
        /// the owning fund's name, class and pool.
        /// </summary>
        public string Wrapper { get; init; } = string.Empty;
    }

    /// <summary>
    /// Look-through state for one fund; Constituents, Descriptors and both match arrays are
    /// parallel to the profile rows by index.
    /// </summary>
    private sealed class LookThroughState
    {
        public string ScenarioId { get; set; } = string.Empty;
        public double ProjectionYear { get; set; } = double.NegativeInfinity;
        public AppliedState[] Constituents { get; set; } = Array.Empty<AppliedState>();
        public AssetDescriptor[] Descriptors { get; set; } = Array.Empty<AssetDescriptor>();
        /// <summary>
        /// Whether each constituent is credit and matched by some spread rule, computed once when
        /// the state is started.
        /// </summary>
        public bool[] SpreadMatched { get; set; } = Array.Empty<bool>();
        public bool[] EquityMatched { get; set; } = Array.Empty<bool>();
    }

    /// <summary>
    /// Constituent sums weighted by look-through weight and not yet divided by any total; the
    /// caller scales them by the fund's size.
    /// </summary>
    private sealed class LookThroughResult
    {
        public double RecoveryCash { get; set; }
        public double SpreadWeight { get; set; }
        public double SpreadWeighted { get; set; }
        public double DefaultLossWeighted { get; set; }
        public double DowngradeWeighted { get; set; }
        public double RebalancedWeighted { get; set; }
        public double EquityWeight { get; set; }
        public double EquityLevelWeighted { get; set; }
        public double EquityReturnWeighted { get; set; }
        /// <summary>
        /// Multiplier for the fund's market value; 1.0 leaves it unchanged.
        /// </summary>
        public double Factor { get; set; } = 1.0;
    }

    /// <summary>
    /// Applies preset-windowed scenario shocks to the actual projected position rows.
    /// The returned impact is a signed market-value delta already applied to the rows.
    /// </summary>
    public static Impact ApplyToProjectionPositions(
        RunModel run,
        object scenario,
        IEnumerable positions,
        DateTime projectionDate) =>
        ApplyToProjectionPositions(run, scenario, positions, projectionDate, null);

    /// <summary>
    /// Accumulates exposure-weighted totals while it walks the positions, writing shocked values
    /// back into each row as it goes, and returns the totals as weighted averages.
    /// </summary>
    public static Impact ApplyToProjectionPositions(
        RunModel run,
        object scenario,
        IEnumerable positions,
        DateTime projectionDate,
        Action<DefaultEvent>? onDefault)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(positions);

        // The id is read from a ScenarioId or Id member; a blank id returns an empty Impact and no
        // position is touched.
        var scenarioId = Text(scenario, "ScenarioId", "Id");
        if (string.IsNullOrWhiteSpace(scenarioId))
            return new Impact();

        // The cache is written before the empty-rules check, so a scenario with no enabled rules
        // still replaces its cached arrays with empty ones.
        var (spreadRules, equityRules) = Rules(run, scenarioId);
        CachedSpread[scenarioId] = spreadRules.Select(Clone).ToArray();
        CachedEquity[scenarioId] = equityRules.Select(Clone).ToArray();
        if (spreadRules.Length == 0 && equityRules.Length == 0)
            return new Impact();

        // Years since valuation, for example 730.5 days after the valuation date gives 2.0.
        var year = PathYear(run, projectionDate);
        var assets = BuildAssetIndex(run);
        double spreadWeight = 0.0, spreadWeighted = 0.0, defaultLossWeighted = 0.0,
            downgradeWeighted = 0.0, rebalancedWeighted = 0.0;
        double equityWeight = 0.0, equityLevelWeighted = 0.0, equityReturnWeighted = 0.0;
        double recoveryCash = 0.0;
        double assetDelta = 0.0, linkedDelta = 0.0;
        int spreadCount = 0, equityCount = 0;

        foreach (var item in positions.Cast<object?>())
        {
            if (item is null) continue;
            var asset = Describe(item, assets);
            // The first writable numeric member in this order is both the value read and the one
            // later written back.
            var mvProperty = FindNumericProperty(item, "MarketValue", "CurrentMarketValue", "Value", "BaseValue", "ProjectedMarketValue", "BookValue", "CarryValueReporting", "InitialValueHint");
            // A row without any such member is read as zero, so its factor changes nothing, but
            // its shock state still advances below.
            var marketValue = mvProperty is null ? 0.0 : ReadDouble(item, mvProperty) ?? 0.0;
            // Non-finite values skip the row entirely, including its state update.
            if (!double.IsFinite(marketValue)) continue;
            // Off-balance-sheet credit-fund commitments can legitimately carry zero market value while still generating future cash flows.
            double factorBase = Math.Abs(marketValue) > 1e-12
                ? Math.Abs(marketValue)
                : Math.Abs(Number(item, "InitialValueHint", "CarryValueReporting") ?? 0.0);
            if (!double.IsFinite(factorBase))
                factorBase = 0.0;
            // Funds with a non-empty FundProfile take the look-through route and skip the direct
            // route, so their AppliedStates entry is not advanced here.
            var lookThrough = LookThroughProfile(item);
            if (lookThrough is not null)
            {
                var their = ApplyThroughLookThrough(item, lookThrough, asset, scenarioId, year, spreadRules, equityRules,
                    scenario, marketValue, onDefault);
                // Each fund counts once toward the spread or equity count, however many
                // constituents matched.
                recoveryCash += their.RecoveryCash;
                if (their.SpreadWeight > 0.0)
                {
                    spreadCount++;
                    // The fund's constituent weight sums are scaled by its size, so a fund that is
                    // 60% matched credit adds 0.6 of its size to the spread weight.
                    spreadWeight += factorBase * their.SpreadWeight;
                    spreadWeighted += factorBase * their.SpreadWeighted;
                    defaultLossWeighted += factorBase * their.DefaultLossWeighted;
                    downgradeWeighted += factorBase * their.DowngradeWeighted;
                    rebalancedWeighted += factorBase * their.RebalancedWeighted;
                }
                if (their.EquityWeight > 0.0)
                {
                    equityCount++;
                    equityWeight += factorBase * their.EquityWeight;
                    equityLevelWeighted += factorBase * their.EquityLevelWeighted;
                    equityReturnWeighted += factorBase * their.EquityReturnWeighted;
                }
                double adjustedLookThrough = marketValue * their.Factor;
                // Changes of 1e-9 or less are not written, so tiny rounding moves do not alter
                // rows or impacts.
                if (mvProperty is not null && double.IsFinite(adjustedLookThrough) && Math.Abs(adjustedLookThrough - marketValue) > 1e-9)
                {
                    WriteDouble(item, mvProperty, adjustedLookThrough);
                    assetDelta += adjustedLookThrough - marketValue;
                    if (asset.IsLinked) linkedDelta += adjustedLookThrough - marketValue;
                }
                continue;
            }
            // A cumulative target for this year; the code below applies its difference from the
            // recorded state.
            var target = Evaluate(scenarioId, year, asset, spreadRules, equityRules);
            // A new entry starts with an empty scenario id and negative-infinity year, so the
            // reset below fires for it.
            var applied = AppliedStates.GetOrCreateValue(item);
            // State is authoritative for projection instances. A delayed
            // investment whose entry date is later in the sequence must not
            // inherit a prior instance's locked shock.
            if (!Same(applied.ScenarioId, scenarioId) || year + 1e-9 < applied.ProjectionYear)
            {
                // Zeroing the recorded shocks makes the whole target count as this call's change.
                applied.ScenarioId = scenarioId;
                applied.SpreadShockBp = 0.0;
                applied.EquityLevelShock = 0.0;
                applied.CreditDefaultLossFraction = 0.0;
                applied.CreditDefaultRate = 0.0;
                applied.ProjectionYear = double.NegativeInfinity;
            }
            double factor = 1.0;
            // Spreads move only for credit assets and only when the target differs from what was
            // already applied.
            if (asset.IsCredit && Math.Abs(target.SpreadShockBp - applied.SpreadShockBp) > 1e-12)
            {
                var delta = target.SpreadShockBp - applied.SpreadShockBp;
                // Duration comes from the row first, then the source asset; negatives and absence
                // give zero, so the spread is still recorded but the value is not repriced.
                double duration = Math.Max(0.0,
                    Number(item, "ProjectedDurationYears", "DurationYears", "ModifiedDuration", "TemplateDurationYears", "RemainingMaturityYears") ??
                    Number(asset.Source, "ProjectedDurationYears", "DurationYears", "ModifiedDuration", "MaturityYears") ?? 0.0);
                var spreadProperty = FindNumericProperty(item, "Spread");
                var notFixedIncome = Value(item, "IsFixedIncome") is bool fi && !fi;
                if (spreadProperty is not null)
                {
                    var old = ReadDouble(item, spreadProperty) ?? 0.0;
                    // This Spread member holds a decimal, so a 50 bp change adds 0.005.
                    WriteDouble(item, spreadProperty, old + delta / 10000.0);
                }
                else
                {
                    // Without a decimal Spread member, the change in basis points goes to the
                    // first writable basis-point member; if none exists, nothing records the new
                    // spread.
                    AddToFirstNumericProperty(item, delta, "SpreadBp", "ValuationSpreadBp", "SolvedSpreadBp", "CreditSpreadBp", "ZSpreadBp", "OasBp", "TargetSpreadBp");
                }
                // The row is repriced by duration only when it has no decimal Spread or flags
                // itself as not fixed income; for example a 100 bp widening with duration 5 gives
                // exp(-0.05), about a 4.9% fall.
                if (spreadProperty is null || notFixedIncome)
                    factor *= Math.Exp(-delta / 10000.0 * duration);
            }
            // Count this as a spread-shocked credit asset when a credit-default event
            // is active, even if any shocked credit quality step has zero spread.
            if (asset.IsCredit && spreadRules.Any(x => Matches(x, asset)))
            {
                spreadCount++;
                // Weights are absolute sizes, so the returned averages are exposure weighted.
                spreadWeight += factorBase;
                spreadWeighted += factorBase * target.SpreadShockBp;
                defaultLossWeighted += factorBase * target.CreditDefaultLossFraction;
                downgradeWeighted += factorBase * target.CreditDowngradeShare;
                rebalancedWeighted += factorBase * target.CreditRebalancedShare;
            }
            // Cumulative default rate keeps ongoing defaults monotone and therefore path independent of report granularity.
            var priorDefault = Math.Max(applied.CreditDefaultRate, target.CreditDefaultRate);
            if (asset.IsCredit)
            {
                // The 1e-9 floor keeps the division below finite if the recorded default rate has
                // reached 1.
                var oldSurvival = Math.Max(1e-9, 1.0 - applied.CreditDefaultRate);
                var newSurvival = Math.Max(0.0, 1.0 - priorDefault);
                if (applied.CreditDefaultRate < 1.0 && oldSurvival - newSurvival > 1e-12)
                {
                    // Only the newly defaulted share of survivors is removed; for example recorded
                    // 0.02 and target 0.05 give 0.95/0.98, about 0.9694, so about 3.06% of the
                    // remaining holding defaults.
                    var incremental = newSurvival / oldSurvival;
                    var defaultedFraction = 1.0 - incremental;
                    var scale = FindNumericProperty(item, "Scale");
                    // Without an IsFixedIncome flag, a row with a writable Scale member is treated
                    // as fixed income.
                    var fixedIncome = Value(item, "IsFixedIncome") is bool fi ? fi : scale is not null;
                    double defaultedExposure;
                    // For fixed income with Scale, default shrinks Scale rather than market value,
                    // and exposure is nominal (or size when NominalReporting is absent) times the
                    // old scale times the defaulted share.
                    if (fixedIncome && scale is not null)
                    {
                        var old = ReadDouble(item, scale) ?? 1.0;
                        WriteDouble(item, scale, old * incremental);
                        defaultedExposure = Math.Abs(Number(item, "NominalReporting") ?? factorBase) * Math.Max(0.0, old) * defaultedFraction;
                    }
                    else
                    {
                        // Otherwise the default reduces market value through the factor, and
                        // exposure is the positive market value times the defaulted share.
                        factor *= incremental;
                        defaultedExposure = Math.Max(0.0, marketValue) * defaultedFraction;
                    }
                    // Recovery cash is exposure times the interpolated recovery rate, added to the
                    // total and sent to the callback.
                    var recovered = defaultedExposure * target.CreditRecoveryRate;
                    recoveryCash += recovered;
                    onDefault?.Invoke(new DefaultEvent(item, defaultedFraction, defaultedExposure, recovered, fixedIncome && scale is not null));
                }
                // These outputs are written only if the row has writable numeric members with
                // these names; Set ignores rows without them.
                Set(item, "CreditDowngradeShare", target.CreditDowngradeShare);
                Set(item, "CreditRebalancedShare", target.CreditRebalancedShare);
                Set(item, "CreditDefaultLossFraction", target.CreditDefaultLossFraction);
                // The stored default rate is the running maximum, so it never decreases across
                // calls.
                Set(item, "CreditDefaultRate", priorDefault);
                Set(item, "CreditDowngradeCqsSteps", target.CreditDowngradeCqsSteps);
            }
            // Equity rules apply to whatever the target text matches, property included,
            // independently of the credit steps above.
            if (equityRules.Any(x => Matches(x, asset)))
            {
                // The floor stops a -100% level from making the ratio below divide by zero.
                var oldLevel = Math.Max(-0.999999, applied.EquityLevelShock);
                var newLevel = Math.Max(-0.999999, target.EquityLevelShock);
                // Only the change in level is applied; a recorded 0 and target -0.3 give 0.7, and
                // a later target of -0.2 gives 0.8/0.7, about 1.143.
                factor *= (1.0 + newLevel) / (1.0 + oldLevel);
                // Apply the growth adjustment only for report time elapsed since
                // the previous application. Rebuilding the level factor outside
                // this interval must not replay the return premium from start.
                double elapsed = double.IsFinite(applied.ProjectionYear)
                    ? Math.Max(0.0, year - applied.ProjectionYear)
                    : Math.Max(0.0, year - Math.Max(0.0, year - StepYears(scenario)));
                // With no recorded year, elapsed is the smaller of the year and one time step; for
                // year 0.5 with a 12-month step it is 0.5, and for year 3 it is 1.
                if (Math.Abs(target.EquityReturnAdjustmentBp) > 1e-12 && elapsed > 1e-9)
                {
                    // The basis points become an annual rate compounded over elapsed years; 200 bp
                    // over 0.5 years gives 1.02^0.5, about 1.00995.
                    var returnRate = Math.Max(-0.999999, target.EquityReturnAdjustmentBp / 10000.0);
                    factor *= Math.Pow(1.0 + returnRate, elapsed);
                }
                // A matched asset is counted even when its shocks are zero.
                equityCount++;
                equityWeight += factorBase;
                equityLevelWeighted += factorBase * target.EquityLevelShock;
                equityReturnWeighted += factorBase * target.EquityReturnAdjustmentBp;
            }
            double adjusted = marketValue * factor;
            // Rows without a market-value member are left as they are, while their state still
            // moves to the target below.
            if (mvProperty is not null && double.IsFinite(adjusted) && Math.Abs(adjusted - marketValue) > 1e-9)
            {
                WriteDouble(item, mvProperty, adjusted);
                var delta = adjusted - marketValue;
                assetDelta += delta;
                if (asset.IsLinked) linkedDelta += delta;
            }
            // Recording the target makes the next call apply only the further change from this
            // point.
            applied.SpreadShockBp = target.SpreadShockBp;
            applied.EquityLevelShock = target.EquityLevelShock;
            applied.CreditDefaultLossFraction = target.CreditDefaultLossFraction;
            applied.CreditDefaultRate = priorDefault;
            applied.ProjectionYear = year;
        }

        // Each average divides by the total weight of matched assets and is zero when nothing
        // matched.
        return new Impact
        {
            WeightedSpreadShockBp = spreadWeight > 0.0 ? spreadWeighted / spreadWeight : 0.0,
            WeightedEquityLevelShock = equityWeight > 0.0 ? equityLevelWeighted / equityWeight : 0.0,
            WeightedEquityReturnAdjustmentBp = equityWeight > 0.0 ? equityReturnWeighted / equityWeight : 0.0,
            WeightedCreditDefaultLossFraction = spreadWeight > 0.0 ? defaultLossWeighted / spreadWeight : 0.0,
            CreditRecoveryCash = recoveryCash,
            WeightedCreditDowngradeShare = spreadWeight > 0.0 ? downgradeWeighted / spreadWeight : 0.0,
            WeightedCreditRebalancedShare = spreadWeight > 0.0 ? rebalancedWeighted / spreadWeight : 0.0,
            AssetMarketValueImpact = assetDelta,
            LinkedAssetMarketValueImpact = linkedDelta,
            SpreadAssetCount = spreadCount,
            EquityAssetCount = equityCount
        };
    }

    /// <summary>
    /// Evaluates the selected scenario directly at a fresh investment's entry date.
    /// The first asset-month monetary event must use this value as its starting
    /// point; otherwise a newcomer enters at the scenario baseline and then
    /// receives a discontinuous shock indexed by the projection report date.
    /// </summary>
    public static EvaluatedPath EvaluateAtEntry(RunModel run, object scenario, object position, DateTime entryDate)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(position);
        var scenarioId = Text(scenario, "ScenarioId", "Id");
        if (string.IsNullOrWhiteSpace(scenarioId)) return new EvaluatedPath();
        var (spreadRules, equityRules) = Rules(run, scenarioId);
        if (spreadRules.Length == 0 && equityRules.Length == 0) return new EvaluatedPath();
        var asset = Describe(position, BuildAssetIndex(run));
        return Evaluate(scenarioId, PathYear(run, entryDate), asset, spreadRules, equityRules);
    }

    /// <summary>
    /// Marks a new position as already carrying the entry-date shock, so a later
    /// ApplyToProjectionPositions call applies only the change after entry. It must run before that
    /// call, and a later call at an earlier year than entry resets the state.
    /// </summary>
    public static void RegisterEntry(RunModel run, object scenario, object position, DateTime entryDate,
        EvaluatedPath? pathAtEntry = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(position);
        var scenarioId = Text(scenario, "ScenarioId", "Id");
        if (string.IsNullOrWhiteSpace(scenarioId)) return;
        // A caller that already has the EvaluateAtEntry result can pass it in to avoid evaluating
        // twice.
        var path = pathAtEntry ?? EvaluateAtEntry(run, scenario, position, entryDate);
        var profile = LookThroughProfile(position);
        // Funds also get constituent states set to each constituent's own target at the entry
        // year, so the look-through route starts from there.
        if (profile is not null)
        {
            var (spreadRules, equityRules) = Rules(run, scenarioId);
            var fund = Describe(position, BuildAssetIndex(run));
            double year = PathYear(run, entryDate);
            var state = LookThroughStates.GetOrCreateValue(position);
            StartLookThroughState(state, position, profile, fund, scenarioId, spreadRules, equityRules);
            // Setting the year makes later equity return steps count elapsed time from entry.
            state.ProjectionYear = year;
            state.Constituents = state.Descriptors.Select(descriptor =>
            {
                var evaluated = Evaluate(scenarioId, year, descriptor, spreadRules, equityRules);
                return new AppliedState
                {
                    ScenarioId = scenarioId,
                    SpreadShockBp = evaluated.SpreadShockBp,
                    EquityLevelShock = evaluated.EquityLevelShock,
                    CreditDefaultLossFraction = evaluated.CreditDefaultLossFraction,
                    CreditDefaultRate = evaluated.CreditDefaultRate,
                    ProjectionYear = year
                };
            }).ToArray();
        }
        // The fund-level record is also seeded for funds, though the apply loop reads only the
        // look-through state for them.
        var applied = AppliedStates.GetOrCreateValue(position);
        applied.ScenarioId = scenarioId;
        applied.SpreadShockBp = path.SpreadShockBp;
        applied.EquityLevelShock = path.EquityLevelShock;
        applied.CreditDefaultLossFraction = path.CreditDefaultLossFraction;
        applied.CreditDefaultRate = path.CreditDefaultRate;
        applied.ProjectionYear = PathYear(run, entryDate);
    }

    /// <summary>
    /// Rebuilds descriptors and rule-match flags from the profile; Constituents and ProjectionYear
    /// are left for the caller to set.
    /// </summary>
    private static void StartLookThroughState(
        LookThroughState state,
        object position,
        IReadOnlyList<FundLookThroughExposure> profile,
        AssetDescriptor fund,
        string scenarioId,
        ProjectionSpreadShockInput[] spreadRules,
        ProjectionEquityShockInput[] equityRules)
    {
        // Pools are taken by index from a parallel FundProfilePools list; a missing list or entry
        // gives an empty pool.
        var pools = Value(position, "FundProfilePools") as IReadOnlyList<string>;
        state.ScenarioId = scenarioId;
        state.Descriptors = profile.Select((x, i) =>
            DescribeConstituent(x, pools is not null && i < pools.Count ? pools[i] ?? string.Empty : string.Empty, fund)).ToArray();
        state.SpreadMatched = state.Descriptors.Select(d => d.IsCredit && spreadRules.Any(r => Matches(r, d))).ToArray();
        state.EquityMatched = state.Descriptors.Select(d => equityRules.Any(r => Matches(r, d))).ToArray();
    }

    private static IReadOnlyList<FundLookThroughExposure>? LookThroughProfile(object position)
    {
        var profile = Value(position, "FundProfile") as IReadOnlyList<FundLookThroughExposure>;
        // An empty profile is treated like none, so such a fund is shocked as a single asset.
        return profile is { Count: > 0 } ? profile : null;
    }

    /// <summary>
    /// Named after the referenced asset when the row is an actual asset with a name, otherwise
    /// after its asset class.
    /// </summary>
    private static AssetDescriptor DescribeConstituent(FundLookThroughExposure x, string pool, AssetDescriptor fund)
    {
        var name = x.IsActualAsset && !string.IsNullOrWhiteSpace(x.ReferenceName) ? x.ReferenceName : x.AssetClass;
        // The CIC is the integer in the code's last two characters, so a code ending in "31" gives
        // 31; shorter or non-numeric codes give none.
        int? cic = x.CicCode is { Length: >= 2 } s && int.TryParse(s[^2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        // A CQS outside 0 to 9 is dropped, the decimal valuation spread becomes basis points, and
        // linkage follows the owning fund.
        return DescriptorOf(name, x.AssetClass, pool, x.Currency, x.Cqs is >= 0 and <= 9 ? x.Cqs : null,
            cic, null, x.ReferenceId, x.ValuationSpread * 10000.0, fund.IsLinked,
            string.Join(" ", fund.Name, fund.AssetClass, fund.ProjectionPool), x.PropertyType);
    }

    /// <summary>
    /// Shocks each constituent against its own recorded state and blends the results by weight into
    /// one factor for the fund's market value.
    /// </summary>
    private static LookThroughResult ApplyThroughLookThrough(
        object position,
        IReadOnlyList<FundLookThroughExposure> profile,
        AssetDescriptor fund,
        string scenarioId,
        double projectionYear,
        ProjectionSpreadShockInput[] spreadRules,
        ProjectionEquityShockInput[] equityRules,
        object scenario,
        double before,
        Action<DefaultEvent>? onDefault)
    {
        var state = LookThroughStates.GetOrCreateValue(position);
        // The state is rebuilt when the scenario changes, the year goes back, or the profile
        // length no longer matches the stored arrays.
        if (!Same(state.ScenarioId, scenarioId) || projectionYear + 1e-9 < state.ProjectionYear || state.Constituents.Length != profile.Count || state.Descriptors.Length != profile.Count)
        {
            StartLookThroughState(state, position, profile, fund, scenarioId, spreadRules, equityRules);
            state.ProjectionYear = double.NegativeInfinity;
            // Fresh constituent states start at zero, so the full targets apply on this call.
            state.Constituents = profile.Select(_ => new AppliedState { ScenarioId = scenarioId }).ToArray();
        }
        // One elapsed time for all constituents, worked out the same way as on the direct route.
        double elapsed = double.IsFinite(state.ProjectionYear) ? Math.Max(0.0, projectionYear - state.ProjectionYear) : Math.Max(0.0, projectionYear - Math.Max(0.0, projectionYear - StepYears(scenario)));
        var result = new LookThroughResult();
        double factor = 1.0, defaultedExposure = 0.0, defaultedWeight = 0.0;
        for (int i = 0; i < profile.Count; i++)
        {
            var row = profile[i];
            double weight = row.Weight;
            // Rows with zero, negative or non-finite weight are skipped and their recorded state
            // does not move.
            if (weight <= 0.0 || !double.IsFinite(weight)) continue;
            var d = state.Descriptors[i];
            var target = Evaluate(scenarioId, projectionYear, d, spreadRules, equityRules);
            var applied = state.Constituents[i];
            double exact = 1.0;
            if (d.IsCredit)
            {
                double delta = target.SpreadShockBp - applied.SpreadShockBp;
                // Spread duration is preferred, then effective, then modified duration.
                double duration = Math.Max(0.0, row.SpreadDuration > 0.0 ? row.SpreadDuration : row.EffectiveDuration > 0.0 ? row.EffectiveDuration : row.ModifiedDuration);
                if (Math.Abs(delta) > 1e-12) exact *= Math.Exp(-delta / 10000.0 * duration);
                double prior = Math.Max(applied.CreditDefaultRate, target.CreditDefaultRate);
                double oldSurvival = Math.Max(1e-9, 1.0 - applied.CreditDefaultRate);
                double newSurvival = Math.Max(0.0, 1.0 - prior);
                if (applied.CreditDefaultRate < 1.0 && oldSurvival - newSurvival > 1e-12)
                {
                    double incremental = newSurvival / oldSurvival;
                    exact *= incremental;
                    // Defaulted exposure is the fund's positive value before shocking times the
                    // row weight times the newly defaulted share.
                    double exposure = Math.Max(0.0, before) * weight * (1.0 - incremental);
                    defaultedExposure += exposure;
                    defaultedWeight += weight * (1.0 - incremental);
                    result.RecoveryCash += exposure * target.CreditRecoveryRate;
                }
                // The running maximum keeps the cumulative default rate from decreasing.
                applied.CreditDefaultRate = prior;
                if (state.SpreadMatched[i])
                {
                    result.SpreadWeight += weight; result.SpreadWeighted += weight * target.SpreadShockBp;
                    result.DefaultLossWeighted += weight * target.CreditDefaultLossFraction;
                    result.DowngradeWeighted += weight * target.CreditDowngradeShare;
                    result.RebalancedWeighted += weight * target.CreditRebalancedShare;
                }
            }
            if (state.EquityMatched[i])
            {
                double oldLevel = Math.Max(-0.999999, applied.EquityLevelShock), newLevel = Math.Max(-0.999999, target.EquityLevelShock);
                exact *= (1.0 + newLevel) / (1.0 + oldLevel);
                if (Math.Abs(target.EquityReturnAdjustmentBp) > 1e-12 && elapsed > 1e-9)
                    exact *= Math.Pow(1.0 + Math.Max(-0.999999, target.EquityReturnAdjustmentBp / 10000.0), elapsed);
                result.EquityWeight += weight; result.EquityLevelWeighted += weight * target.EquityLevelShock; result.EquityReturnWeighted += weight * target.EquityReturnAdjustmentBp;
            }
            applied.SpreadShockBp = target.SpreadShockBp;
            applied.EquityLevelShock = target.EquityLevelShock;
            applied.CreditDefaultLossFraction = target.CreditDefaultLossFraction;
            applied.ProjectionYear = projectionYear;
            // Unmatched or unshocked weight keeps its value; for example weight 0.6 at 0.95 and
            // 0.4 at 0.8 give 1 - 0.03 - 0.08 = 0.89.
            factor += weight * (exact - 1.0);
        }
        state.ProjectionYear = projectionYear;
        // A negative blend is clamped to zero and a non-finite one leaves the value unchanged.
        result.Factor = double.IsFinite(factor) ? Math.Max(0.0, factor) : 1.0;
        // One combined event per fund, never flagged fixed income, with the defaulted weight sum
        // clamped to between 0 and 1 as its fraction.
        if (defaultedExposure > 1e-12)
            onDefault?.Invoke(new DefaultEvent(position, Math.Clamp(defaultedWeight, 0.0, 1.0), defaultedExposure, result.RecoveryCash, false));
        return result;
    }

    /// <summary>
    /// With no valuation date on the run the date is measured against itself and gives 0; dates
    /// before valuation also give 0.
    /// </summary>
    internal static double PathYear(RunModel run, DateTime date)
    {
        var valuationDate = Date(run, "ValuationDate", "AsOfDate", "ReportingDate") ?? date;
        return Math.Max(0.0, (date.Date - valuationDate.Date).TotalDays / 365.25);
    }

    /// <summary>
    /// Missing rule lists act as empty; a rule is kept only if enabled and its scenario id matches
    /// after trimming, ignoring case.
    /// </summary>
    private static (ProjectionSpreadShockInput[] Spread, ProjectionEquityShockInput[] Equity) Rules(RunModel run, string scenarioId) =>
    (
        (run.ProjectionSpreadShocks ?? new List<ProjectionSpreadShockInput>()).Where(x => x.Enabled && Same(x.ScenarioId, scenarioId)).ToArray(),
        (run.ProjectionEquityShocks ?? new List<ProjectionEquityShockInput>()).Where(x => x.Enabled && Same(x.ScenarioId, scenarioId)).ToArray()
    );

    /// <summary>
    /// Copies the averages, recovery cash and impacts onto a result row wherever it has writable
    /// numeric members with these names; the counts are not copied.
    /// </summary>
    public static void ApplyImpactToYearResult(object row, Impact impact)
    {
        Set(row, "AppliedSpreadShockBp", impact.WeightedSpreadShockBp);
        Set(row, "AppliedEquityLevelShock", impact.WeightedEquityLevelShock);
        Set(row, "AppliedEquityReturnAdjustmentBp", impact.WeightedEquityReturnAdjustmentBp);
        Set(row, "AppliedCreditDefaultLossFraction", impact.WeightedCreditDefaultLossFraction);
        Set(row, "ProjectedCreditRecoveryCash", impact.CreditRecoveryCash);
        Set(row, "AppliedCreditDowngradeShare", impact.WeightedCreditDowngradeShare);
        Set(row, "AppliedCreditRebalancedShare", impact.WeightedCreditRebalancedShare);
        Set(row, "ProjectedMarketScenarioAssetImpact", impact.AssetMarketValueImpact);
        Set(row, "ProjectedMarketScenarioLinkedAssetImpact", impact.LinkedAssetMarketValueImpact);
    }

    /// <summary>
    /// All cached scenarios are flattened and copied again, so callers cannot change the cached
    /// rules.
    /// </summary>
    public static IReadOnlyList<ProjectionSpreadShockInput> GetCachedSpreadRules() =>
        CachedSpread.Values.SelectMany(x => x).Select(Clone).ToArray();

    public static IReadOnlyList<ProjectionEquityShockInput> GetCachedEquityRules() =>
        CachedEquity.Values.SelectMany(x => x).Select(Clone).ToArray();

    /// <summary>
    /// Uses only the rules cached by the last ApplyToProjectionPositions call for this scenario;
    /// without them the path is all zeros. The descriptor has no source and a zero base spread.
    /// </summary>
    public static EvaluatedPath EvaluateForExport(
        string scenarioId,
        double projectionYear,
        string assetClass,
        string projectionPool,
        string currency,
        int? cqs,
        int? cic,
        string assetName = "")
    {
        var asset = BuildDescriptor(assetName, assetClass, projectionPool, currency, cqs, cic, null);
        CachedSpread.TryGetValue(scenarioId ?? string.Empty, out var spread);
        CachedEquity.TryGetValue(scenarioId ?? string.Empty, out var equity);
        return Evaluate(scenarioId ?? string.Empty, projectionYear, asset, spread ?? Array.Empty<ProjectionSpreadShockInput>(), equity ?? Array.Empty<ProjectionEquityShockInput>());
    }

    /// <summary>
    /// Sums shocks over rule groups, each group being one time series of nodes interpolated at the
    /// given year.
    /// </summary>
    private static EvaluatedPath Evaluate(
        string scenarioId,
        double year,
        AssetDescriptor asset,
        IReadOnlyList<ProjectionSpreadShockInput> spreads,
        IReadOnlyList<ProjectionEquityShockInput> equities)
    {
        double spreadShock = 0.0, equityShock = 0.0, equityReturn = 0.0;
        double defaultFraction = 0.0, defaultRate = 0.0, recoveryRate = 0.0, downgradeShare = 0.0, rebalancedShare = 0.0;
        int downgradeSteps = 0;
        if (asset.IsCredit)
        {
            // Spread rules apply only to credit assets; nodes are grouped by component key.
            foreach (var group in spreads.Where(x => Matches(x, asset)).GroupBy(SpreadKey, StringComparer.OrdinalIgnoreCase))
            {
                // The first node by year sets the interpolation style and shock mode for its whole
                // group.
                var rules = group.OrderBy(x => x.ProjectionYear).ToArray();
                var first = rules[0];
                var directSpread = Interpolate(rules.Select(x => (x.ProjectionYear, x.SpreadBp)).ToArray(), year, first.Interpolation);
                var downgradedMarketSpread = Interpolate(rules.Select(x => (x.ProjectionYear, x.DowngradedSpreadBp)).ToArray(), year, first.Interpolation);
                var groupDowngradeShare = Math.Clamp(Interpolate(rules.Select(x => (x.ProjectionYear, x.DowngradeShare)).ToArray(), year, first.Interpolation), 0.0, 1.0);
                var groupDefaultRate = Math.Clamp(Interpolate(rules.Select(x => (x.ProjectionYear, x.DefaultRate)).ToArray(), year, first.Interpolation), 0.0, 1.0);
                var groupRecoveryRate = Math.Clamp(Interpolate(rules.Select(x => (x.ProjectionYear, x.RecoveryRate)).ToArray(), year, first.Interpolation), 0.0, 1.0);
                var groupRebalancedShare = Math.Clamp(Interpolate(rules.Select(x => (x.ProjectionYear, x.RebalancedShare)).ToArray(), year, first.Interpolation), 0.0, 1.0);
                var rebalancingSpread = Interpolate(rules.Select(x => (x.ProjectionYear, x.RebalancingSpreadDifferentialBp)).ToArray(), year, first.Interpolation);
                // Negative step counts are treated as zero before interpolation, and the result is
                // rounded to whole steps.
                var steps = (int)Math.Round(Interpolate(rules.Select(x => (x.ProjectionYear, (double)Math.Max(0, x.DowngradeCqsSteps))).ToArray(), year, first.Interpolation));
                // Survivors are split into downgraded, rebalanced and direct shares in that
                // priority; default 0.1, downgrade 0.3 and rebalanced 0.7 give downgrade 0.3,
                // rebalanced min(0.7, 0.6) = 0.6 and direct 0.
                var survival = Math.Max(0.0, 1.0 - groupDefaultRate);
                var effectiveDowngrade = Math.Min(groupDowngradeShare, survival);
                var effectiveRebalanced = Math.Min(groupRebalancedShare, Math.Max(0.0, survival - effectiveDowngrade));
                var directShare = Math.Max(0.0, survival - effectiveDowngrade - effectiveRebalanced);
                // Rebalanced holdings sit below the downgraded spread by the rebalancing
                // differential.
                var rebalancedMarketSpread = downgradedMarketSpread - rebalancingSpread;
                // The spread is the survivor-weighted mix of the three spreads; with no survivors
                // the direct spread is used.
                var mappedSpread = survival > 1e-12
                    ? (directShare * directSpread + effectiveDowngrade * downgradedMarketSpread + effectiveRebalanced * rebalancedMarketSpread) / survival
                    : directSpread;
                // In an absolute mode the rule spread is a level, so the asset's existing spread
                // is subtracted to get the shock.
                spreadShock += (first.ShockMode ?? string.Empty).Contains("absolute", StringComparison.OrdinalIgnoreCase)
                    ? mappedSpread - asset.BaseSpreadBp : mappedSpread;
                // Losses combine across groups as independent survivals; a 0.1 rate with 40%
                // recovery loses 0.06, and adding a 0.05 rate with no recovery gives 1 - 0.94 x
                // 0.95 = 0.107.
                defaultFraction = 1.0 - (1.0 - defaultFraction) * (1.0 - groupDefaultRate * (1.0 - groupRecoveryRate));
                defaultRate = 1.0 - (1.0 - defaultRate) * (1.0 - groupDefaultRate);
                // Recovery comes from the last group with a non-zero default rate.
                if (groupDefaultRate > 1e-12) recoveryRate = groupRecoveryRate;
                downgradeShare = Math.Clamp(downgradeShare + effectiveDowngrade, 0.0, 1.0);
                rebalancedShare = Math.Clamp(rebalancedShare + effectiveRebalanced, 0.0, 1.0);
                downgradeSteps = Math.Max(downgradeSteps, steps);
            }
        }
        // Equity rules are tried against every asset, whether or not it is credit.
        foreach (var group in equities.Where(x => Matches(x, asset)).GroupBy(EquityKey, StringComparer.OrdinalIgnoreCase))
        {
            var rules = group.OrderBy(x => x.ProjectionYear).ToArray();
            var mode = rules[0].ShockMode ?? string.Empty;
            // A level shock applies unless the mode mentions return without also mentioning level.
            if (!mode.Contains("return", StringComparison.OrdinalIgnoreCase) || mode.Contains("level", StringComparison.OrdinalIgnoreCase))
                equityShock += Interpolate(rules.Select(x => (x.ProjectionYear, x.ShockPercent)).ToArray(), year, rules[0].Interpolation);
            // The return adjustment applies in a return mode or whenever any node carries a
            // non-zero adjustment.
            if (mode.Contains("return", StringComparison.OrdinalIgnoreCase) || rules.Any(x => Math.Abs(x.ReturnAdjustmentBp) > 1e-12))
                equityReturn += Interpolate(rules.Select(x => (x.ProjectionYear, x.ReturnAdjustmentBp)).ToArray(), year, rules[0].Interpolation);
        }
        return new EvaluatedPath
        {
            SpreadShockBp = spreadShock,
            EquityLevelShock = equityShock,
            EquityReturnAdjustmentBp = equityReturn,
            CreditDefaultLossFraction = defaultFraction,
            CreditDefaultRate = defaultRate,
            CreditRecoveryRate = recoveryRate,
            CreditDowngradeShare = downgradeShare,
            CreditRebalancedShare = rebalancedShare,
            CreditDowngradeCqsSteps = downgradeSteps
        };
    }

    /// <summary>
    /// Values outside the node range are held flat at the nearest end node.
    /// </summary>
    public static double Interpolate(IReadOnlyList<(double Year, double Value)> nodes, double year, string? interpolation = "Linear")
    {
        if (nodes.Count == 0) return 0.0;
        var ordered = nodes.OrderBy(x => x.Year).ToArray();
        if (year <= ordered[0].Year) return ordered[0].Value;
        if (year >= ordered[^1].Year) return ordered[^1].Value;
        for (int i = 1; i < ordered.Length; i++)
        {
            if (year > ordered[i].Year) continue;
            // Step mode holds the earlier node; nodes (1, 10) and (3, 30) at year 2 give 10 in
            // step mode and 20 when linear.
            if ((interpolation ?? string.Empty).Contains("step", StringComparison.OrdinalIgnoreCase))
                return ordered[i - 1].Value;
            var span = ordered[i].Year - ordered[i - 1].Year;
            // Nodes sharing a year give the later one's value instead of dividing by zero.
            if (span <= 1e-12) return ordered[i].Value;
            var weight = (year - ordered[i - 1].Year) / span;
            return ordered[i - 1].Value + weight * (ordered[i].Value - ordered[i - 1].Value);
        }
        return ordered[^1].Value;
    }

    /// <summary>
    /// Without a ComponentId, nodes with identical targeting, mode, currency and code ranges form
    /// one series.
    /// </summary>
    private static string SpreadKey(ProjectionSpreadShockInput x) =>
        string.IsNullOrWhiteSpace(x.ComponentId) ? string.Join("|", x.Target, x.ShockMode, x.Currency, x.CqsFrom, x.CqsTo, x.CicFrom, x.CicTo) : x.ComponentId;

    private static string EquityKey(ProjectionEquityShockInput x) =>
        string.IsNullOrWhiteSpace(x.ComponentId) ? string.Join("|", x.Target, x.ShockMode, x.Currency, x.CicFrom, x.CicTo) : x.ComponentId;

    private static bool Matches(ProjectionSpreadShockInput x, AssetDescriptor a) =>
        CurrencyMatches(x.Currency, a.Currency) && Range(a.Cqs, x.CqsFrom, x.CqsTo) &&
        Range(a.Cic, x.CicFrom, x.CicTo) && TargetMatches(x.Target, a, false);

    private static bool Matches(ProjectionEquityShockInput x, AssetDescriptor a) =>
        CurrencyMatches(x.Currency, a.Currency) && Range(a.Cic, x.CicFrom, x.CicTo) &&
        TargetMatches(x.Target, a, true);

    /// <summary>
    /// No bounds matches anything, even a missing value; any bound requires a value within it.
    /// </summary>
    private static bool Range(int? value, int? from, int? to) =>
        (!from.HasValue && !to.HasValue) || (value.HasValue && (!from.HasValue || value.Value >= from.Value) && (!to.HasValue || value.Value <= to.Value));

    /// <summary>
    /// A blank rule currency matches every asset.
    /// </summary>
    private static bool CurrencyMatches(string? rule, string actual) =>
        string.IsNullOrWhiteSpace(rule) || Same(rule, actual);

    /// <summary>
    /// Tests run in order and the first match decides, so "residential property" is caught before
    /// "property" and "non-sovereign" before "sovereign". A blank or "all" target means credit for
    /// spread rules and equity or property for equity rules.
    /// </summary>
    private static bool TargetMatches(string? target, AssetDescriptor a, bool marketLevel)
    {
        var value = (target ?? string.Empty).Trim().ToLowerInvariant();
        var overall = string.Join(" ", a.AssetClass, a.ProjectionPool, a.Name).ToLowerInvariant();
        var sovereign = overall.Contains("government") || overall.Contains("sovereign") || overall.Contains("gilt") || overall.Contains("treasury");
        var reinsurance = overall.Contains("reinsurance") || overall.Contains("reinsurer");
        var mortgageSec = overall.Contains("equity release mortgage") || overall.Contains("erm mortgage") || overall.Contains("erm securit");
        if (string.IsNullOrWhiteSpace(value) || value == "all")
            return marketLevel ? a.IsEquity || a.IsProperty : a.IsCredit;
        if (value == "all credit") return a.IsCredit;
        if (value == "all equity") return a.IsEquity;
        if (value == "all property") return a.IsProperty;
        if (value.Contains("residential property")) return a.IsResidentialProperty;
        if (value.Contains("commercial property")) return a.IsCommercialProperty;
        if (value.Contains("property")) return a.IsProperty;
        // Any target containing "unit" or "linked" selects linked assets.
        if (value.Contains("unit") || value.Contains("linked")) return a.IsLinked;
        if (value.Contains("securit"))
            return overall.Contains("securit") || overall.Contains("structured");
        if (value.Contains("mortgage")) return overall.Contains("mortgage");
        if (value.Contains("non-sovereign") || value.Contains("non sovereign"))
            return a.IsCredit && !sovereign && !reinsurance && !mortgageSec;
        if (value.Contains("government") || value.Contains("sovereign")) return sovereign;
        if (value.Contains("corporate")) return (overall.Contains("corporate") || overall.Contains("bond") || overall.Contains("loan")) && !sovereign;
        if (value.Contains("type 1")) return a.IsEquity && (overall.Contains("type 1") || (a.Cic is >= 31 and <= 33));
        if (value.Contains("type 2")) return a.IsEquity && (overall.Contains("type 2") || (a.Cic is >= 34 and <= 39));
        if (value.Contains("particip")) return overall.Contains("particip") || overall.Contains("related undertaking");
        if (value.Contains("ciu") || value.Contains("fund"))
        {
            var w = (a.Wrapper ?? string.Empty).ToLowerInvariant();
            return overall.Contains("ciu") || overall.Contains("fund") || w.Contains("ciu") || w.Contains("fund");
        }
        if (value.Contains("listed")) return a.IsEquity && (overall.Contains("listed") || overall.Contains("equity"));
        // Any other target matches when its text appears in the asset's class, pool or name.
        return overall.Contains(value);
    }

    /// <summary>
    /// The index is reused while the same collection instance reports the same count; collections
    /// without a count are indexed afresh each call. Duplicate ids keep the last asset.
    /// </summary>
    private static Dictionary<string, object?> BuildAssetIndex(RunModel run)
    {
        if (Value(run, "Assets") is not System.Collections.IEnumerable assets)
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        int count = assets is System.Collections.ICollection c ? c.Count : -1;
        if (count >= 0 && AssetIndexes.TryGetValue(assets, out var cached) && cached.Count == count) return cached.Index;
        var index = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets.Cast<object?>()!)
        {
            var id = Text(asset, "Id", "AssetId");
            if (!string.IsNullOrWhiteSpace(id)) index[id] = asset;
        }
        if (count >= 0) AssetIndexes.AddOrUpdate(assets, new AssetIndexCache { Count = count, Index = index });
        return index;
    }

    private sealed class AssetIndexCache
    {
        public int Count { get; init; }
        public Dictionary<string, object?> Index { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The source asset comes from a member on the position or from the run index by id; the name
    /// prefers the source, while class, pool, currency and codes prefer the position.
    /// </summary>
    private static AssetDescriptor Describe(object position, Dictionary<string, object?> assets)
    {
        var source = Value(position, "SourceAsset", "TemplateAsset", "Asset", "Input");
        var id = Text(position, "SourceAssetId", "TemplateAssetId", "AssetId", "Id", "OriginalAssetId");
        if (source is null && !string.IsNullOrWhiteSpace(id)) assets.TryGetValue(id, out source);
        var name = Text(source, "Name") is { Length: > 0 } sourceName ? sourceName : Text(position, "Name");
        var assetClass = Text(position, "AssetClass", "Class") is { Length: > 0 } rowClass ? rowClass : Text(source, "AssetClass", "Class");
        var pool = Text(position, "ProjectionPool", "Pool") is { Length: > 0 } rowPool ? rowPool : Text(source, "ProjectionPool", "Pool");
        var currency = Text(position, "Currency") is { Length: > 0 } rowCurrency ? rowCurrency : Text(source, "Currency");
        int? cqs = Int(position, "Cqs", "CQS", "CreditQualityStep") ?? Int(source, "Cqs", "CQS", "CreditQualityStep");
        int? cic = Int(position, "Cic", "CIC", "CicCode") ?? Int(source, "Cic", "CIC", "CicCode");
        // The base spread prefers basis-point members, then decimal spreads times 10000; a missing
        // decimal stays null through the multiplication so the next fallback is tried.
        return BuildDescriptor(name, assetClass, pool, currency, cqs, cic, source, id,
            Number(position, "SpreadBp", "ValuationSpreadBp", "SolvedSpreadBp", "CreditSpreadBp", "ZSpreadBp", "OasBp", "TargetSpreadBp") ??
            Number(source, "SpreadBp", "ValuationSpreadBp", "SolvedSpreadBp", "CreditSpreadBp", "ZSpreadBp", "OasBp", "TargetSpreadBp") ??
            Number(source, "ValuationSpread") * 10000.0 ?? Number(position, "Spread") * 10000.0 ?? 0.0,
            linked: null,
            wrapper: string.Empty);
    }

    private static AssetDescriptor BuildDescriptor(string name, string assetClass, string pool, string currency, int? cqs, int? cic, object? source, string id = "", double baseSpreadBp = 0.0, bool? linked = null, string wrapper = "")
        => DescriptorOf(name, assetClass, pool, currency, cqs, cic, source, id, baseSpreadBp, linked, wrapper, string.Empty);

    /// <summary>
    /// Credit is found by keywords or a CIC of 1 to 29, property by keywords when not credit, and
    /// equity by keywords or a CIC of 31 to 39 when not property or equity release. An asset both
    /// credit and equity is kept as equity only.
    /// </summary>
    private static AssetDescriptor DescriptorOf(string name, string assetClass, string pool, string currency, int? cqs, int? cic, object? source, string id, double baseSpreadBp, bool? linked, string wrapper, string propertyType)
    {
        var text = string.Join(" ", name, assetClass, pool, Text(source, "ProductType", "FundType", "RiskType")).ToLowerInvariant();
        var credit = text.Contains("bond") || text.Contains("fixed income") || text.Contains("loan") ||
                     text.Contains("mortgage") || text.Contains("securit") || text.Contains("credit") ||
                     text.Contains("government") || text.Contains("gilt") || text.Contains("treasury") || (cic is >= 1 and <= 29);
        var property = (text.Contains("property") || text.Contains("real estate")) && !credit;
        var equity = !property && !text.Contains("equity release") &&
                     (text.Contains("equity") || text.Contains("share") || text.Contains("particip") ||
                      text.Contains("growth asset") || (cic is >= 31 and <= 39));
        if (credit && equity) credit = false;
        // Residential status comes from the real estate catalog for input assets, from a known
        // property type for constituents, and otherwise from keywords.
        bool? residentialHint = source is AssetInput inputAsset
            ? RealEstateCatalog.IsResidential(inputAsset)
            : RealEstateCatalog.PropertyTypes.Contains(propertyType) ? propertyType == "Residential" : null;
        var residential = property && (residentialHint ?? (text.Contains("residential") || text.Contains("housing") || text.Contains("house")));
        // An explicit linked flag wins; otherwise a policyholder-linked pool, or an empty pool
        // with a unit-linked name and class, marks the asset linked.
        return new AssetDescriptor
        {
            AssetId = id,
            Name = name,
            AssetClass = assetClass,
            ProjectionPool = pool,
            Currency = currency,
            Cqs = cqs,
            Cic = cic,
            IsCredit = credit,
            IsEquity = equity,
            IsProperty = property,
            IsResidentialProperty = residential,
            IsCommercialProperty = property && !residential,
            IsLinked = linked ?? ProjectionAssetPools.IsPolicyholderLinked(pool) || string.IsNullOrWhiteSpace(pool) && UnitLinkedClassification.IsUnitLinkedAsset(name, assetClass),
            BaseSpreadBp = baseSpreadBp,
            Source = source,
            Wrapper = wrapper
        };
    }

    /// <summary>
    /// Defaults to 12 months and never falls below one month, so the result is at least 1/12 of a
    /// year.
    /// </summary>
    private static double StepYears(object scenario)
    {
        var months = Number(scenario, "TimeStepMonths", "StepMonths") ?? 12.0;
        return Math.Max(1.0 / 12.0, months / 12.0);
    }

    /// <summary>
    /// Trims and ignores case; two nulls are equal.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For each name a property is tried before a field, ignoring case and including non-public
    /// members; the first member found decides, even if its value is null, and a failed read moves
    /// on.
    /// </summary>
    private static object? Value(object? o, params string[] names)
    {
        if (o is null) return null;
        foreach (var name in names)
        {
            var property = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (property is not null && property.GetIndexParameters().Length == 0)
            {
                try { return property.GetValue(o); } catch { }
            }
            var field = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (field is not null)
            {
                try { return field.GetValue(o); } catch { }
            }
        }
        return null;
    }

    /// <summary>
    /// Missing members give an empty string, never null.
    /// </summary>
    private static string Text(object? o, params string[] names) =>
        Convert.ToString(Value(o, names), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// Values that cannot be converted, such as non-numeric text, give null instead of throwing.
    /// </summary>
    private static double? Number(object? o, params string[] names)
    {
        var value = Value(o, names);
        if (value is null) return null;
        try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>
    /// Fractional values are rounded by Convert.ToInt32, and failed conversions give null.
    /// </summary>
    private static int? Int(object? o, params string[] names)
    {
        var value = Value(o, names);
        if (value is null) return null;
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>
    /// A DateTimeOffset keeps only its clock time; other values are parsed as invariant text, and
    /// missing values fail to parse and give null.
    /// </summary>
    private static DateTime? Date(object? o, params string[] names)
    {
        var value = Value(o, names);
        if (value is DateTime d) return d;
        if (value is DateTimeOffset dto) return dto.DateTime;
        return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Only readable and writable numeric properties qualify; fields are never returned, so they
    /// are never written.
    /// </summary>
    private static PropertyInfo? FindNumericProperty(object o, params string[] names)
    {
        foreach (var name in names)
        {
            var p = o.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (p is not null && p.CanRead && p.CanWrite && IsNumeric(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
                return p;
        }
        return null;
    }

    private static bool IsNumeric(Type t) =>
        t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(int) || t == typeof(long) || t == typeof(short);

    private static double? ReadDouble(object o, PropertyInfo p)
    {
        try { return p.GetValue(o) is null ? null : Convert.ToDouble(p.GetValue(o), CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>
    /// The value is converted to the property's own type, so integer properties receive rounded
    /// values; conversion or set failures leave the property unchanged.
    /// </summary>
    private static void WriteDouble(object o, PropertyInfo p, double value)
    {
        try
        {
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            p.SetValue(o, Convert.ChangeType(value, t, CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// A property reading null is left unset.
    /// </summary>
    private static void AddToFirstNumericProperty(object o, double delta, params string[] names)
    {
        var p = FindNumericProperty(o, names);
        if (p is null) return;
        var old = ReadDouble(o, p);
        if (old.HasValue) WriteDouble(o, p, old.Value + delta);
    }

    private static void Set(object o, string name, double value)
    {
        var p = FindNumericProperty(o, name);
        if (p is not null) WriteDouble(o, p, value);
    }

    /// <summary>
    /// Copies each rule member by member; a member added to the rule type is dropped from cached
    /// copies unless added here.
    /// </summary>
    private static ProjectionSpreadShockInput Clone(ProjectionSpreadShockInput x) => new()
    {
        ScenarioId = x.ScenarioId, ComponentId = x.ComponentId, Enabled = x.Enabled, ProjectionYear = x.ProjectionYear,
        Target = x.Target, ShockMode = x.ShockMode, SpreadBp = x.SpreadBp, DowngradeShare = x.DowngradeShare,
        DowngradeCqsSteps = x.DowngradeCqsSteps, DowngradedSpreadBp = x.DowngradedSpreadBp, DefaultRate = x.DefaultRate,
        RecoveryRate = x.RecoveryRate, RebalancedShare = x.RebalancedShare,
        RebalancingSpreadDifferentialBp = x.RebalancingSpreadDifferentialBp, Currency = x.Currency,
        CqsFrom = x.CqsFrom, CqsTo = x.CqsTo, CicFrom = x.CicFrom, CicTo = x.CicTo,
        Interpolation = x.Interpolation, Source = x.Source, Notes = x.Notes
    };

    private static ProjectionEquityShockInput Clone(ProjectionEquityShockInput x) => new()
    {
        ScenarioId = x.ScenarioId, ComponentId = x.ComponentId, Enabled = x.Enabled, ProjectionYear = x.ProjectionYear,
        Target = x.Target, ShockMode = x.ShockMode, ShockPercent = x.ShockPercent,
        ReturnAdjustmentBp = x.ReturnAdjustmentBp, Currency = x.Currency, CicFrom = x.CicFrom,
        CicTo = x.CicTo, Interpolation = x.Interpolation, Source = x.Source, Notes = x.Notes
    };
}
