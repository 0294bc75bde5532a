/*
 * Applies FX overlay hedge policies to a loosely typed model object located by reflection.
 * PrepareCalculationInput finds the object exposing FxOverlayPolicies and measures each enabled
 * policy's earmarked foreign-currency exposure against its target and linked trades. It then
 * inserts synthetic derivatives into the model's derivative list to close the gap, and
 * AttachResult copies the evaluation onto the result and takes those trades out again.
 * AttachProjectionResult steps each policy through the projection years, writing hedge results,
 * costs and translation into the projection points, and for scenario packages also translates
 * exposure no policy covers.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

// Runtime integration for the FX Overlays table.
namespace MimeNo.Core.Engine;

/// <summary>
/// All state is static and keyed by the model root object, so runs on different roots keep separate
/// entries, while a later call on the same root replaces the earlier one's stored evaluation.
/// </summary>
public static class FxOverlayRuntimeBridge
{
    /// <summary>
    /// Compares by object identity so the visited sets in the reflection walks detect cycles even
    /// when a model type overrides Equals or GetHashCode; RuntimeHelpers.GetHashCode gives the
    /// identity hash.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Evaluation from the last PrepareCalculationInput per root. ConditionalWeakTable holds the
    /// root weakly, so an entry goes away with its model and does not keep it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, MimeNo.Models.FxOverlayEvaluationResult> LastEvaluations = new();
    /// <summary>
    /// Projection rows from the last AttachProjectionResult per root, read back by
    /// GetLastProjectionResults.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<MimeNo.Models.FxOverlayProjectionStepResult>> LastProjectionResults = new();
    /// <summary>
    /// Years used when the projection result exposes no point with a year property, so each policy
    /// still gets a starting row and a one-year row.
    /// </summary>
    private static readonly double[] DefaultYears = [0, 1];
    /// <summary>
    /// Marks derivative IDs created here; RemovePreviouslyGeneratedSyntheticTrades deletes any
    /// derivative whose ID starts with it, ignoring case, including an entered one that happens to.
    /// </summary>
    private const string SyntheticPrefix = "FXOVL_SYNTH_";

    public static T PrepareCalculationInput<T>(T input) where T : class
    {
        // Falls back to the input itself when no object in its graph exposes FxOverlayPolicies;
        // the lookups below then find no policies.
        var root = FindModelRoot(input) ?? input;
        try
        {
            // Old synthetic trades are cleared first, because they carry the policy's FxOverlayId
            // and would otherwise be counted as linked actual hedges and gain a second copy.
            RemovePreviouslyGeneratedSyntheticTrades(root);
            var entered = Evaluate(root, true);
            // ConditionalWeakTable.Add throws on an existing key, so the earlier entry is removed
            // first.
            LastEvaluations.Remove(root);
            LastEvaluations.Add(root, entered);
        }
        catch (Exception exc)
        {
            // Evaluate may have added some synthetic trades before failing; they are removed so
            // the calculation runs on the entered book only, and the stored result carries the
            // exception message as its diagnostic.
            RemovePreviouslyGeneratedSyntheticTrades(root);
            var diagnostic = new MimeNo.Models.FxOverlayEvaluationResult();
            diagnostic.Diagnostics.Add($"FX overlay preparation was skipped: {exc.Message}");
            LastEvaluations.Remove(root);
            LastEvaluations.Add(root, diagnostic);
        }
        // The same reference is returned; every change is made in place on the root's derivative
        // list.
        return input;
    }

    /// <summary>
    /// Takes out the synthetic trades PrepareCalculationInput added, for callers that do not go
    /// through AttachResult; with nothing to remove it does nothing.
    /// </summary>
    public static void CleanupCalculationInput(object? host)
    {
        var root = FindModelRoot(host) ?? host;
        if (root is not null) RemovePreviouslyGeneratedSyntheticTrades(root);
    }

    /// <summary>
    /// Evaluates without adding synthetic trades and without storing the result, leaving the model
    /// and the stored evaluation unchanged; a null host yields an empty result.
    /// </summary>
    public static MimeNo.Models.FxOverlayEvaluationResult Preview(object? host)
    {
        var root = FindModelRoot(host) ?? host;
        return root is null ? new MimeNo.Models.FxOverlayEvaluationResult() : Evaluate(root, false);
    }

    /// <summary>
    /// Searches the object graph by reflection for the first object with a public FxOverlayPolicies
    /// property, returning null when none is found within the depth limit.
    /// </summary>
    public static object? FindModelRoot(object? host)
    {
        if (host is null) return null;
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        return FindModelRootCore(host, visited, 0);
    }

    private static object? FindModelRootCore(object value, HashSet<object> visited, int depth)
    {
        // Stops past depth 5, at strings and at objects already seen, which bounds the walk and
        // keeps reference cycles from recursing forever.
        if (depth > 5 || value is string || !visited.Add(value)) return null;
        var t = value.GetType();
        if (t.GetProperty("FxOverlayPolicies", BindingFlags.Instance | BindingFlags.Public) is not null) return value;

        // Likely container names are tried first, including non-public properties, so a model held
        // under one of them is found before the general scan below.
        string[] commonNames = ["Model", "Input", "Inputs", "CurrentInput", "Workbook", "LoadedModel", "ModelInput", "ScenarioInput"];
        foreach (var name in commonNames)
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p is null || p.GetIndexParameters().Length != 0) continue;
            object? child;
            // A getter that throws is treated as absent rather than failing the search.
            try { child = p.GetValue(value); } catch { continue; }
            if (child is null) continue;
            var found = FindModelRootCore(child, visited, depth + 1);
            if (found is not null) return found;
        }

        // General scan over public properties. Strings, primitives, enums and non-collection
        // System types are skipped, and collection values are not entered, so only single nested
        // objects are searched.
        foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p.GetIndexParameters().Length != 0
                || p.PropertyType == typeof(string)
                || p.PropertyType.IsPrimitive
                || p.PropertyType.IsEnum
                || (p.PropertyType.Namespace?.StartsWith("System", StringComparison.Ordinal) == true
                    && !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)))
                continue;
            object? child;
            try { child = p.GetValue(value); } catch { continue; }
            if (child is null || child is IEnumerable) continue;
            var found = FindModelRootCore(child, visited, depth + 1);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Copies the stored evaluation onto whichever of the two result properties exist, then removes
    /// the synthetic trades. With no stored evaluation for the root it returns early, leaving any
    /// synthetic trades in place.
    /// </summary>
    public static void AttachResult(object input, object result)
    {
        if (input is null || result is null) return;
        var root = FindModelRoot(input) ?? input;
        if (!LastEvaluations.TryGetValue(root, out var ev)) return;
        TrySet(result, "FxOverlay", ev);
        TrySet(result, "FxOverlayEvaluation", ev);
        RemovePreviouslyGeneratedSyntheticTrades(root);
    }

    /// <summary>
    /// Builds the overlay projection for one scenario and writes it to the result, reusing the
    /// evaluation stored by PrepareCalculationInput or else evaluating afresh without adding
    /// trades.
    /// </summary>
    public static void AttachProjectionResult(object input, object? scenario, object result)
    {
        if (input is null || result is null) return;
        var root = FindModelRoot(input) ?? input;
        if (!LastEvaluations.TryGetValue(root, out var initial))
            initial = Evaluate(root, false);
        // EvaluateProjection adjusts the projection points before ApplyUnhedgedTranslation runs;
        // the latter subtracts the policy-covered exposure from what it translates so that part is
        // not counted twice.
        var rows = EvaluateProjection(root, scenario, result, initial);
        ApplyUnhedgedTranslation(root, scenario, result, initial);
        LastProjectionResults.Remove(root);
        LastProjectionResults.Add(root, rows);
        TrySet(result, "FxOverlayProjection", rows);
        TrySet(result, "FxOverlayProjectionResults", rows);
        // Each point with a year gets the rows for that year, matched within 1e-6; a writable
        // property of a compatible type is replaced, otherwise an existing list is cleared and
        // refilled.
        foreach (var point in EnumerateProjectionPoints(result))
        {
            var year = GetNullableDouble(point, "ProjectionYear", "Year", "TimeYears");
            if (year is null) continue;
            var projectionRows = rows.Where(x => Math.Abs(x.ProjectionYear - year.Value) <= 0.000001).ToList();
            var p = point.GetType().GetProperty("FxOverlayProjection", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (p is not null && p.CanWrite && p.PropertyType.IsAssignableFrom(projectionRows.GetType())) p.SetValue(point, projectionRows);
            else if (p?.GetValue(point) is IList list) { list.Clear(); foreach (var r in projectionRows) list.Add(r); }
        }
    }

    /// <summary>
    /// Returns an empty list when the host is null or no projection has been attached for its root.
    /// </summary>
    public static IReadOnlyList<MimeNo.Models.FxOverlayProjectionStepResult> GetLastProjectionResults(object host)
    {
        var root = FindModelRoot(host) ?? host;
        return root is not null && LastProjectionResults.TryGetValue(root, out var rows) ? rows : [];
    }

    /// <summary>
    /// Replaces the three configuration collections on the model root; a collection held as an
    /// IList is refilled in place, so other holders of that list see the new rows.
    /// </summary>
    public static void ReplaceConfiguration(object? host, IEnumerable<MimeNo.Models.FxOverlayPolicyInput> policies, IEnumerable<MimeNo.Models.FxOverlayAllocationInput> allocations, IEnumerable<MimeNo.Models.ProjectionFxPathInput> fxPaths)
    {
        var root = FindModelRoot(host) ?? host;
        ReplaceCollection(root, "FxOverlayPolicies", policies);
        ReplaceCollection(root, "FxOverlayAllocations", allocations);
        ReplaceCollection(root, "ProjectionFxPaths", fxPaths);
    }

    /// <summary>
    /// Evaluates each kept policy and sums its figures into totals. When materialiseSyntheticTrades
    /// is true and the model has a mutable derivative list, a synthetic trade is added for each
    /// policy whose top-up exceeds 0.005 in absolute size.
    /// </summary>
    private static MimeNo.Models.FxOverlayEvaluationResult Evaluate(object root, bool materialiseSyntheticTrades)
    {
        var reporting = GetReportingCurrency(root);
        var result = new MimeNo.Models.FxOverlayEvaluationResult { ReportingCurrency = reporting };
        var enabledPolicies = GetCollection<MimeNo.Models.FxOverlayPolicyInput>(root, "FxOverlayPolicies")
                              .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.OverlayId)).ToList();
        // IDs are grouped trimmed and ignoring case, so ' fx1' and 'FX1' collide; each colliding
        // ID gets one diagnostic.
        foreach (var duplicate in enabledPolicies.GroupBy(x => x.OverlayId.Trim(), StringComparer.OrdinalIgnoreCase)
                                 .Where(g => g.Count() > 1))
            result.Diagnostics.Add($"Duplicate FX overlay policy ID '{duplicate.Key}': the last row is used.");
        // Group order follows the first appearance of each ID, while the row kept for it is the
        // last one.
        var policies = enabledPolicies.GroupBy(x => x.OverlayId.Trim(), StringComparer.OrdinalIgnoreCase)
                                      .Select(g => g.Last())
                                      .ToList();
        // With no policy, nothing is added and every total stays zero.
        if (policies.Count == 0)
        {
            result.Diagnostics.Add("No enabled FX overlay policies. Entered derivatives are handled by the currency-bucket calculation.");
            return result;
        }
        var allocations = GetCollection<MimeNo.Models.FxOverlayAllocationInput>(root, "FxOverlayAllocations")
                          .Where(x => x.Enabled).ToList();
        // Several property names are accepted for each collection; the first existing one is used.
        var assets = EnumerateProperty(root, "Assets", "AssetInputs", "PhysicalAssets").ToList();
        var liabilities = EnumerateProperty(root, "Liabilities", "LiabilityInputs").ToList();
        // Null when the derivatives are not held in an IList; linked trades then count as zero and
        // no synthetic trade is added.
        var derivatives = GetMutableList(root, "Derivatives", "DerivativeInputs");
        // Without a ValuationDate on the root or its settings, today's date is used, so synthetic
        // maturities then depend on the run date.
        var valuationDate = GetDate(root, "ValuationDate") ?? DateTime.Today;
        var knownPolicyIds = new HashSet<string>(policies.Select(x => x.OverlayId), StringComparer.OrdinalIgnoreCase);
        // Reported once per distinct allocation ID not found among the kept policies.
        foreach (var unknown in allocations.Where(x => !knownPolicyIds.Contains(x.OverlayId)).Select(x => x.OverlayId).Distinct(StringComparer.OrdinalIgnoreCase))
            result.Diagnostics.Add($"Allocation references unknown FX overlay policy '{unknown}' and is ignored.");

        foreach (var policy in policies)
        {
            var pr = EvaluatePolicy(root, policy, allocations, assets, liabilities, derivatives, reporting);
            result.Policies.Add(pr);
            result.TotalPhysicalExposureBase += pr.PhysicalExposureBase;
            result.TotalTargetHedgeBase += pr.TargetHedgeBase;
            result.TotalAllocatedActualHedgeBase += pr.AllocatedActualHedgeBase;
            result.TotalSyntheticTopUpBase += pr.SyntheticTopUpBase;
            result.TotalResidualExposureBase += pr.ResidualExposureBase;
            result.InitialTransactionCostBase += pr.InitialTransactionCostBase;
            // The synthetic trade is appended to the list later policies read, but it is tagged
            // with its own policy's ID, so only that policy's filter would select it.
            if (materialiseSyntheticTrades && derivatives is not null && Math.Abs(pr.SyntheticTopUpBase) > 0.005)
                MaterialiseSyntheticDerivative(derivatives, policy, pr, reporting, valuationDate, root);
        }
        return result;
    }

    /// <summary>
    /// Measures one policy in reporting currency: earmarked asset exposure less any liability
    /// offset, the target hedge, linked entered hedges, the synthetic top-up closing the gap, and
    /// costs. Example: 500,000 of exposure at 80% gives target -400,000; a linked trade paying
    /// 200,000 at rate 1 gives actual -200,000; the top-up is -200,000, residual 100,000 and
    /// achieved ratio 0.8.
    /// </summary>
    private static MimeNo.Models.FxOverlayPolicyResult EvaluatePolicy(
        object root,
        MimeNo.Models.FxOverlayPolicyInput policy,
        List<MimeNo.Models.FxOverlayAllocationInput> allAllocations,
        List<object> assets,
        List<object> liabilities,
        IList? derivatives,
        string reportingCurrency)
    {
        var source = NormalizeCurrency(policy.SourceCurrency);
        // A blank hedge currency means the reporting currency.
        var hedge = NormalizeCurrency(string.IsNullOrWhiteSpace(policy.HedgeCurrency) ? reportingCurrency : policy.HedgeCurrency);
        var pr = new MimeNo.Models.FxOverlayPolicyResult
        {
            OverlayId = policy.OverlayId,
            SourceCurrency = source,
            HedgeCurrency = hedge,
            ModellingMode = policy.ModellingMode
        };
        // A policy with no source, or a source equal to the hedge currency, keeps zero figures and
        // only this diagnostic.
        if (string.IsNullOrWhiteSpace(source) || source == hedge)
        {
            pr.Diagnostics.Add("Source currency must be different from hedge currency.");
            return pr;
        }
        // Higher Priority first, which decides which override wins below when several rows set
        // one.
        var allocations = allAllocations.Where(x => IdEquals(x.OverlayId, policy.OverlayId))
                                        .OrderByDescending(x => x.Priority)
                                        .ToList();
        // Once any allocation names assets, funds or asset types, the policy covers only matched
        // or directly tagged assets; otherwise it covers each source-currency asset not tagged to
        // another overlay.
        var hasAssetAllocations = allocations.Any(x => !string.IsNullOrWhiteSpace(x.AssetId) || !string.IsNullOrWhiteSpace(x.FundId) || !string.IsNullOrWhiteSpace(x.AssetType));
        var hasLiabilityAllocations = allocations.Any(x => !string.IsNullOrWhiteSpace(x.LiabilityId));
        double allocatedExposure = 0, weightedTarget = 0;

        foreach (var asset in assets)
        {
            // Assets without an IncludeInFxOverlay value are included; only a false value or text
            // parsing as false excludes them.
            if (!GetBool(asset, true, "IncludeInFxOverlay")) continue;
            var currency = NormalizeCurrency(GetString(asset, "Currency", "AssetCurrency"));
            if (currency != source) continue;
            var id = GetString(asset, "Id", "AssetId", "Identifier");
            var directTag = GetString(asset, "FxOverlayId");
            var matches = allocations.Where(a => MatchesAllocation(a, asset, id, currency, false)).ToList();
            if (hasAssetAllocations && matches.Count == 0 && !IdEquals(directTag, policy.OverlayId)) continue;
            if (!hasAssetAllocations && !string.IsNullOrWhiteSpace(directTag) && !IdEquals(directTag, policy.OverlayId)) continue;

            // Weights of all matching rows are summed and capped at 1, so rows of 0.6 and 0.7 give
            // 1 and rows of 0.3 and 0.2 give 0.5; an asset reached only through its tag counts in
            // full.
            var weight = matches.Count == 0 ? 1 : Clamp(matches.Sum(x => x.AllocationWeight), 0, 1);
            var exposure = ReadExposureBase(root, asset, currency, reportingCurrency, policy.ExposureBasis) * weight;
            if (Math.Abs(exposure) < 0.000000001) continue;
            // An asset's own TargetFxHedgeRatio beats allocation overrides, and the first override
            // in priority order beats the policy ratio; the result is kept within 0 to 2.
            var targetOverride = GetNullableDouble(asset, "TargetFxHedgeRatio") ?? matches.Select(x => x.TargetHedgeRatioOverride).FirstOrDefault(x => x.HasValue);
            var targetRatio = Clamp(targetOverride ?? policy.TargetHedgeRatio, 0, 2);
            allocatedExposure += exposure;
            weightedTarget += exposure * targetRatio;
            if (!string.IsNullOrWhiteSpace(id)) pr.AllocatedExposureIds.Add(id);
        }

        double liabilityOffset = 0;
        // Source-currency liabilities reduce the exposure by their absolute value and the target
        // by that value times their ratio, so a 100,000 liability at 80% lowers the target by
        // 80,000. Their IDs are recorded with a LIAB: prefix to keep them apart from asset IDs.
        if (policy.IncludeNaturalLiabilityOffset)
        {
            foreach (var liability in liabilities)
            {
                var currency = NormalizeCurrency(GetString(liability, "Currency", "LiabilityCurrency"));
                if (currency != source) continue;
                var id = GetString(liability, "Id", "LiabilityId", "Identifier");
                var matches = allocations.Where(a => MatchesAllocation(a, liability, id, currency, true)).ToList();
                if (hasLiabilityAllocations && matches.Count == 0) continue;
                var weight = matches.Count == 0 ? 1 : Clamp(matches.Sum(x => x.AllocationWeight), 0, 1);
                // The market-value basis is used for liabilities whatever the policy's
                // ExposureBasis.
                var offset = Math.Abs(ReadExposureBase(root, liability, currency, reportingCurrency, "Market value")) * weight;
                liabilityOffset += offset;
                var ratioOverride = matches.Select(x => x.TargetHedgeRatioOverride).FirstOrDefault(x => x.HasValue);
                var ratio = Clamp(ratioOverride ?? policy.TargetHedgeRatio, 0, 2);
                weightedTarget -= offset * ratio;
                if (!string.IsNullOrWhiteSpace(id)) pr.AllocatedExposureIds.Add("LIAB:" + id);
            }
        }
        pr.PhysicalExposureBase = allocatedExposure - liabilityOffset;
        pr.NaturalLiabilityOffsetBase = liabilityOffset;
        // The target is stored with the opposite sign to the exposure, since the hedge offsets it.
        pr.TargetHedgeBase = -weightedTarget;

        if (derivatives is not null)
        {
            // Entered derivatives join the policy through FxOverlayId or HedgeBookId; only
            // source-currency legs count, pay legs negative and others positive, converted at spot
            // and scaled by the trade's allocation weight clamped to 0..1.
            foreach (var d in derivatives.Cast<object>().Where(x => IdEquals(GetString(x, "FxOverlayId", "HedgeBookId"), policy.OverlayId)))
            {
                var weight = Clamp(GetNullableDouble(d, "FxOverlayAllocationWeight") ?? 1, 0, 1);
                foreach (var leg in EnumerateDerivativeLegs(d))
                {
                    if (NormalizeCurrency(GetString(leg, "Currency")) != source) continue;
                    var signed = GetString(leg, "Direction", "PayReceive").Contains("pay", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                    var principal = Math.Abs(GetDouble(leg, 0, "Notional", "Principal", "Nominal"));
                    pr.AllocatedActualHedgeBase += signed * principal * GetFxRate(root, source, reportingCurrency) * weight;
                }
                var id = GetString(d, "DerivativeId", "Id");
                if (!string.IsNullOrWhiteSpace(id) && !pr.LinkedDerivativeIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    pr.LinkedDerivativeIds.Add(id);
            }
        }

        var mode = policy.ModellingMode ?? string.Empty;
        // In 'Actual trades only' mode no synthetic hedge is sized; every other mode, including a
        // blank or unrecognised one, tops up to the target.
        pr.SyntheticTopUpBase = mode.Equals("Actual trades only", StringComparison.OrdinalIgnoreCase) ? 0 :
            pr.TargetHedgeBase - pr.AllocatedActualHedgeBase;
        if (mode.Equals("Synthetic target overlay", StringComparison.OrdinalIgnoreCase)
            && Math.Abs(pr.AllocatedActualHedgeBase) > 0.005)
            pr.Diagnostics.Add("Linked entered trades were netted from the synthetic target so the existing derivative book is not double-counted.");
        // With a top-up the actual hedges cancel out and the residual equals exposure plus target,
        // e.g. 500,000 − 400,000 = 100,000.
        pr.ResidualExposureBase = pr.PhysicalExposureBase + pr.AllocatedActualHedgeBase + pr.SyntheticTopUpBase;
        // A near-zero exposure reports 0 rather than dividing by it.
        pr.AchievedHedgeRatio = Math.Abs(pr.PhysicalExposureBase) < 1e-9 ? 0 :
            -(pr.AllocatedActualHedgeBase + pr.SyntheticTopUpBase) / pr.PhysicalExposureBase;
        // Costs are charged on the top-up size only: 200,000 at 5 bp gives 100 of initial cost.
        // Negative transaction and funding spreads are floored at 0, while the basis spread keeps
        // its sign, so a negative basis gives a negative cost.
        pr.InitialTransactionCostBase = Math.Abs(pr.SyntheticTopUpBase) * Math.Max(0, policy.TransactionCostBp) / 10000;
        pr.EstimatedAnnualBasisCostBase = Math.Abs(pr.SyntheticTopUpBase) * policy.CrossCurrencyBasisBp / 10000;
        pr.EstimatedAnnualCollateralFundingCostBase = Math.Abs(pr.SyntheticTopUpBase) * Clamp(policy.CollateralHaircut, 0, 1)
                                                      * Math.Max(0, policy.CollateralFundingSpreadBp) / 10000;
        if (Math.Abs(pr.PhysicalExposureBase) < 1e-9) pr.Diagnostics.Add("No allocated physical exposure was found for this policy.");
        // Only the policy-level ratio is checked here; asset and allocation overrides are clamped
        // without a diagnostic.
        if (policy.TargetHedgeRatio < 0 || policy.TargetHedgeRatio > 2)
            pr.Diagnostics.Add("Target hedge ratio was constrained to the supported 0%–200% range.");
        return pr;
    }

    /// <summary>
    /// Tests one allocation row against an asset or liability. A set Currency must match; then the
    /// first set field decides: LiabilityId for liabilities, AssetId or FundId for assets, then
    /// AssetType as a case-insensitive substring of the exposure's type. A row with none of these
    /// fields matches any exposure in the currency.
    /// </summary>
    private static bool MatchesAllocation(MimeNo.Models.FxOverlayAllocationInput a, object exposure, string id, string currency, bool isLiability)
    {
        if (!string.IsNullOrWhiteSpace(a.Currency) && NormalizeCurrency(a.Currency) != currency) return false;
        if (isLiability && !string.IsNullOrWhiteSpace(a.LiabilityId)) return IdEquals(a.LiabilityId, id);
        if (!isLiability && !string.IsNullOrWhiteSpace(a.AssetId)) return IdEquals(a.AssetId, id);
        // A FundId is compared with the exposure's fund, and with the row's own ID for a row that
        // is itself the fund.
        if (!isLiability && !string.IsNullOrWhiteSpace(a.FundId))
            return IdEquals(a.FundId, GetString(exposure, "FundId")) || IdEquals(a.FundId, id);
        if (!string.IsNullOrWhiteSpace(a.AssetType))
            return GetString(exposure, "AssetType", "AssetClass", "Type", "Category")
                .Contains(a.AssetType, StringComparison.OrdinalIgnoreCase);
        // Also reached for a liability tested against a row naming an asset or fund, which then
        // does not match.
        return string.IsNullOrWhiteSpace(a.AssetId) && string.IsNullOrWhiteSpace(a.LiabilityId) && string.IsNullOrWhiteSpace(a.FundId);
    }


    /// <summary>
    /// Appends one FX forward or cross-currency swap sized to the top-up; a negative top-up pays
    /// the source currency and receives the hedge currency. Example: top-up -200,000, source rate
    /// 1.25, a 12-month tenor and 20 bp basis give 160,000 paid and 200,000 × e^0.002 ≈ 200,400
    /// received when the hedge currency is the reporting one.
    /// </summary>
    private static void MaterialiseSyntheticDerivative(IList derivatives, MimeNo.Models.FxOverlayPolicyInput policy,
        MimeNo.Models.FxOverlayPolicyResult pr, string reportingCurrency, DateTime valuationDate, object root)
    {
        // A new element can only be created when the list's element type is concrete and has a
        // parameterless constructor.
        var type = GetListElementType(derivatives.GetType());
        if (type is null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) is null)
        {
            pr.Diagnostics.Add("Synthetic top-up was calculated but could not be materialised because the derivative collection is not mutable.");
            return;
        }
        // Rates are floored just above zero so the divisions below cannot divide by zero.
        var sourceRate = Math.Max(0.000000000001, GetFxRate(root, pr.SourceCurrency, reportingCurrency));
        var hedgeRate = Math.Max(0.000000000001, GetFxRate(root, pr.HedgeCurrency, reportingCurrency));
        var sourceNotional = Math.Abs(pr.SyntheticTopUpBase) / sourceRate;
        // A tenor below one month is raised to one month for both the growth factor and the
        // maturity date.
        var tenorYears = Math.Max(1, policy.HedgeTenorMonths) / 12.0;
        var hedgeNotional = Math.Abs(pr.SyntheticTopUpBase) / hedgeRate * Math.Exp(policy.CrossCurrencyBasisBp / 10000.0 * tenorYears);
        var maturity = valuationDate.AddMonths(Math.Max(1, policy.HedgeTenorMonths));
        // One trade per policy ID, found and removed again later by its prefix.
        var id = SyntheticPrefix + Sanitize(policy.OverlayId);
        var desiredSourceSign = pr.SyntheticTopUpBase < 0 ? "Pay" : "Receive";
        var desiredHedgeSign = pr.SyntheticTopUpBase < 0 ? "Receive" : "Pay";
        var obj = Activator.CreateInstance(type)!;
        // Any InstrumentType containing 'swap' gives a cross-currency swap, anything else an FX
        // forward.
        var isXccy = policy.InstrumentType.Contains("swap", StringComparison.OrdinalIgnoreCase);
        // Properties are set by name and skipped when the derivative type lacks them, which is why
        // both spellings of the ID and the type are written.
        TrySet(obj, "DerivativeId", id);
        TrySet(obj, "Id", id);
        TrySet(obj, "Name", ("Synthetic FX overlay — " + policy.Name).TrimEnd(' ', '—'));
        TrySet(obj, "DerivativeType", isXccy ? "Cross-Currency Swap" : "FX Forward");
        TrySet(obj, "Type", isXccy ? "Cross-Currency Swap" : "FX Forward");
        TrySet(obj, "Counterparty", "Synthetic FX overlay");
        // The opening value is minus the initial transaction cost; under case-insensitive lookup
        // both spellings reach the same property when the type has only one, which is then written
        // twice.
        TrySet(obj, "CurrentMtmBase", -pr.InitialTransactionCostBase);
        TrySet(obj, "CurrentMtMBase", -pr.InitialTransactionCostBase);
        TrySet(obj, "MaturityDate", maturity);
        // Year fraction on a 365.25-day year, floored at one day.
        TrySet(obj, "MaturityYears", Math.Max(1.0 / 365, (maturity - valuationDate).TotalDays / 365.25));
        TrySet(obj, "FxOverlayId", policy.OverlayId);
        TrySet(obj, "FxOverlayAllocationWeight", 1d);
        TrySet(obj, "Notes", "Generated from FX overlay policy; remove or change the policy rather than editing this trade.");
        // Legs are read from the new object, so the type's constructor must create them; otherwise
        // the trade is dropped and only a diagnostic is kept.
        var leg1 = GetObject(obj, "Leg1");
        var leg2 = GetObject(obj, "Leg2");
        if (leg1 is null || leg2 is null)
        {
            pr.Diagnostics.Add("Synthetic top-up was calculated but the derivative type does not expose Leg1/Leg2.");
            return;
        }
        ConfigureSyntheticLeg(leg1, policy, desiredSourceSign, pr.SourceCurrency, sourceNotional, isXccy, true);
        ConfigureSyntheticLeg(leg2, policy, desiredHedgeSign, pr.HedgeCurrency, hedgeNotional, isXccy, false);
        // Added only after both legs are filled, so the list does not receive a trade without
        // legs.
        derivatives.Add(obj);
    }

    /// <summary>
    /// Swaps use floating legs paid quarterly with the basis spread as margin on the source leg;
    /// forwards use principal legs paid once. Both exchange notional at maturity.
    /// </summary>
    private static void ConfigureSyntheticLeg(object leg, MimeNo.Models.FxOverlayPolicyInput policy, string direction, string currency, double notional, bool isXccy, bool sourceLeg)
    {
        TrySet(leg, "Direction", direction);
        TrySet(leg, "Currency", currency);
        TrySet(leg, "Notional", notional);
        TrySet(leg, "RateType", isXccy ? "Floating" : "Principal");
        TrySet(leg, "FloatingMargin", isXccy && sourceLeg ? policy.CrossCurrencyBasisBp / 10000.0 : 0);
        TrySet(leg, "PaymentFrequency", isXccy ? 4 : 1);
        TrySet(leg, "ExchangeNotionalAtMaturity", true);
    }

    /// <summary>
    /// Yields whichever of Leg1 and Leg2 exist; a derivative with neither is treated as one leg
    /// carrying its own Currency, Direction and Notional.
    /// </summary>
    private static IEnumerable<object> EnumerateDerivativeLegs(object derivative)
    {
        var leg1 = GetObject(derivative, "Leg1");
        var leg2 = GetObject(derivative, "Leg2");
        if (leg1 is not null || leg2 is not null)
        {
            if (leg1 is not null) yield return leg1;
            if (leg2 is not null) yield return leg2;
            yield break;
        }
        yield return derivative;
    }

    /// <summary>
    /// Public properties only, matched ignoring case; a missing property gives null.
    /// </summary>
    private static object? GetObject(object value, string propertyName)
        => value.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(value);


    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited.
    /// </summary>
    private static void RemovePreviouslyGeneratedSyntheticTrades(object root)
    {
        var derivatives = GetMutableList(root, "Derivatives", "DerivativeInputs");
        if (derivatives is null) return;
        for (var i = derivatives.Count - 1; i >= 0; i--)
        {
            if (GetString(derivatives[i], "DerivativeId", "Id").StartsWith(SyntheticPrefix, StringComparison.OrdinalIgnoreCase))
                derivatives.RemoveAt(i);
        }
    }

    /// <summary>
    /// Steps each policy through the projection years in order, carrying the synthetic hedge,
    /// actual hedge and FX multiplier from one year to the next. Each step values the previous
    /// hedges at the change in multiplier, subtracts costs for the elapsed time and adds the year's
    /// physical translation, writing one row per policy and year and pushing the figures into the
    /// projection points.
    /// </summary>
    private static List<MimeNo.Models.FxOverlayProjectionStepResult> EvaluateProjection(
        object root,
        object? scenario,
        object projectionResult,
        MimeNo.Models.FxOverlayEvaluationResult evaluation)
    {
        string scenarioId = GetString(scenario, "ScenarioId", "Id", "Name");
        // Years come from any projection point carrying a year property; without any, years 0 and
        // 1 are used.
        var years = ExtractProjectionYears(projectionResult); if (years.Count == 0) years.AddRange(DefaultYears);
        var policies = EnabledPolicies(root);
        var paths = GetCollection<MimeNo.Models.ProjectionFxPathInput>(root, "ProjectionFxPaths").Where(x => x.Enabled).ToList();
        var results = new List<MimeNo.Models.FxOverlayProjectionStepResult>();
        foreach (var policy in policies)
        {
            var initial = evaluation.Policies.FirstOrDefault(x => IdEquals(x.OverlayId, policy.OverlayId));
            // A policy with no initial evaluation gets no rows.
            if (initial is null) continue;
            // The earliest year is the baseline: its multiplier starts the P&L chain and the
            // initial top-up is the starting synthetic position.
            double previousYear = years.Min(), previousMultiplier = ResolveFxMultiplier(paths, scenarioId, policy.SourceCurrency, policy.HedgeCurrency, previousYear, root);
            double previousSynthetic = initial.SyntheticTopUpBase;
            double previousActual = ResolveProjectedActualHedgeBase(root, policy, previousYear, previousMultiplier);
            // The initial transaction cost is charged once, before the first step.
            double cumulativeOverlayResult = -initial.InitialTransactionCostBase;
            foreach (var year in years.OrderBy(x => x))
            {
                // Zero on the first step, so no carry, roll or funding cost accrues there.
                double elapsed = Math.Max(0, year - previousYear);
                double multiplier = ResolveFxMultiplier(paths, scenarioId, policy.SourceCurrency, policy.HedgeCurrency, year, root);
                var basePosition = ResolveProjectedPolicyState(root, projectionResult, policy, initial, year, multiplier);
                double assetExposure = basePosition.PhysicalStressedBase;
                // Translation applies the multiplier change to exposure measured at input FX:
                // 1,000,000 of assets at multiplier 1.1 gives +100,000, and liabilities are
                // subtracted the same way.
                double physicalTranslation = basePosition.AssetExposureBaseAtInputFx * (multiplier - 1);
                double liabilityTranslation = basePosition.LiabilityExposureBaseAtInputFx * (multiplier - 1);
                double physicalResult = physicalTranslation - liabilityTranslation;
                double stressedTarget = basePosition.TargetHedgeStressedBase;
                double actual = ResolveProjectedActualHedgeBase(root, policy, year, multiplier);
                double desiredSynthetic = policy.ModellingMode.Equals("Actual trades only", StringComparison.OrdinalIgnoreCase) ? 0 : stressedTarget - actual;
                // Drift of the desired synthetic from the one held, as a share of stressed
                // exposure; zero exposure gives 0, which passes only a threshold of 0 or less.
                double threshold = Math.Abs(assetExposure) < 1e-9 ? 0 : Math.Abs(desiredSynthetic - previousSynthetic) / Math.Abs(assetExposure);
                // Rebalancing is allowed at each step when the frequency is 0 or less, on the
                // first step, and when the year in months is a multiple of the frequency: with 6
                // months, year 0.5 gives 6 and qualifies, year 0.75 gives 9 and does not. Even
                // then it happens only if the drift reaches the threshold; otherwise the held
                // synthetic carries forward.
                double rebalance = policy.RebalanceFrequencyMonths <= 0 || year == previousYear || ((year * 12 + 1e-8) % policy.RebalanceFrequencyMonths) < 0.000001
                    ? (threshold >= Math.Max(0, policy.RebalanceThreshold) ? desiredSynthetic - previousSynthetic : 0)
                    : 0;
                double syntheticHedge = previousSynthetic + rebalance;
                // P&L is earned on the hedges held since the previous step: the multiplier moving
                // from 1.0 to 1.1 on -400,000 of hedges gives -40,000.
                double hedgePnl = previousMultiplier == 0 ? 0 : (multiplier / previousMultiplier - 1) * (previousActual + previousSynthetic);
                // Share of the hedge tenor elapsed, used to charge roll cost: half a year on a
                // 12-month tenor charges 0.5 of the synthetic notional.
                double tenorElapsed = policy.HedgeTenorMonths <= 0 ? 0 : elapsed * 12 / policy.HedgeTenorMonths;
                // Transaction cost covers the rebalance plus the rolled notional; basis and
                // funding costs are annual rates times elapsed years, funding applying to actual
                // plus synthetic times the clamped haircut.
                double transactionCost = (Math.Abs(rebalance) + Math.Abs(syntheticHedge) * tenorElapsed) * Math.Max(0, policy.TransactionCostBp) / 10000;
                double basisCost = Math.Abs(syntheticHedge) * policy.CrossCurrencyBasisBp / 10000 * elapsed;
                double fundingCost = Math.Abs(actual + syntheticHedge) * Clamp(policy.CollateralHaircut, 0, 1)
                                     * Math.Max(0, policy.CollateralFundingSpreadBp) / 10000 * elapsed;
                double net = hedgePnl - transactionCost - basisCost - fundingCost;
                // Hedge results and costs accumulate across years, while the physical translation
                // is recomputed against input FX each year, so the total is that year's position
                // relative to the start.
                cumulativeOverlayResult += net;
                double total = physicalResult + cumulativeOverlayResult;
                var row = new MimeNo.Models.FxOverlayProjectionStepResult
                {
                    ScenarioId = scenarioId, OverlayId = policy.OverlayId, ProjectionYear = year, FxMultiplier = multiplier,
                    TargetHedgeBase = stressedTarget, AllocatedActualHedgeBase = actual, SyntheticHedgeBase = syntheticHedge,
                    RebalanceAmountBase = rebalance, PhysicalFxTranslationBase = physicalResult, HedgePnlBase = hedgePnl,
                    TransactionAndRollCostBase = transactionCost, BasisCarryCostBase = basisCost,
                    CollateralFundingCostBase = fundingCost, NetOverlayResultBase = net, CumulativeOverlayResultBase = cumulativeOverlayResult,
                    TotalProjectionAdjustmentBase = total, ResidualExposureBase = assetExposure + actual + syntheticHedge,
                    Notes = "Projected earmarked physical exposure is remeasured from the projection asset/liability lines; linked actual trades expire contractually; residual synthetic hedges rebalance/roll subject to the policy threshold and frequency."
                };
                results.Add(row);
                // Called once per policy and year, so with several policies the same point is
                // adjusted once for each.
                TryApplyProjectionEconomics(projectionResult, year, physicalTranslation, liabilityTranslation, cumulativeOverlayResult);
                previousSynthetic = syntheticHedge; previousActual = actual; previousMultiplier = multiplier; previousYear = year;
            }
        }
        return results;
    }


    /// <summary>
    /// The enabled policies with an ID, one per ID compared trimmed and case-insensitively; with
    /// duplicates the last row wins.
    /// </summary>
    private static List<MimeNo.Models.FxOverlayPolicyInput> EnabledPolicies(object root) =>
        GetCollection<MimeNo.Models.FxOverlayPolicyInput>(root, "FxOverlayPolicies")
            .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.OverlayId))
            .GroupBy(x => x.OverlayId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .ToList();

    /// <summary>
    /// For ProjectionScenarioPackage results, translates the foreign-currency assets, liabilities
    /// and derivatives no overlay policy covers, then shifts each year row's balance sheet, own
    /// funds and the capital ratios present on it by the net amount.
    /// </summary>
    private static void ApplyUnhedgedTranslation(object root, object? scenario, object projectionResult,
        MimeNo.Models.FxOverlayEvaluationResult evaluation)
    {
        // Translation of what no policy translates applies only to ProjectionScenarioPackage
        // results. Other result shapes are left as the overlay projection set them.
        if (projectionResult is not MimeNo.Models.ProjectionScenarioPackage package) return;

        // Only enabled paths count; with none, no row is touched.
        var paths = GetCollection<MimeNo.Models.ProjectionFxPathInput>(root, "ProjectionFxPaths")
                    .Where(x => x.Enabled)
                    .ToList();
        if (paths.Count == 0) return;

        var reporting = GetReportingCurrency(root);
        var scenarioId = GetString(scenario, "ScenarioId", "Id", "Name");
        var policies = EnabledPolicies(root);
        // Currencies that have an overlay policy are kept here too. EvaluateProjection has
        // translated only the policies' allocated assets and natural liability offset, so that
        // part is taken off below and the rest of the currency is translated here.
        var foreignCurrencies = paths
            .Where(x => string.IsNullOrWhiteSpace(x.ScenarioId) || IdEquals(x.ScenarioId, scenarioId))
            .Where(x => string.IsNullOrWhiteSpace(x.QuoteCurrency) || NormalizeCurrency(x.QuoteCurrency) == reporting)
            .Select(x => NormalizeCurrency(x.Currency))
            .Where(x => x.Length > 0 && x != reporting)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Currencies with a path for this scenario or for all scenarios, quoted against the
        // reporting currency or unquoted; the reporting currency itself is excluded.
        var derivativeCurrencies = paths
            .Where(x => string.IsNullOrWhiteSpace(x.ScenarioId) || IdEquals(x.ScenarioId, scenarioId))
            .Where(x => string.IsNullOrWhiteSpace(x.QuoteCurrency) || NormalizeCurrency(x.QuoteCurrency) == reporting)
            .Select(x => NormalizeCurrency(x.Currency))
            .Where(x => x.Length > 0 && x != reporting)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivative lines tagged to an enabled policy are left out of the derivative translation,
        // since the overlay projection already values linked trades.
        var policyIds = GetCollection<MimeNo.Models.FxOverlayPolicyInput>(root, "FxOverlayPolicies")
                        .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.OverlayId))
                        .Select(x => x.OverlayId.Trim())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Nothing to translate: no foreign currency with a path, and no derivative line to
        // translate.
        if (foreignCurrencies.Count == 0
            && (derivativeCurrencies.Count == 0 || package.DerivativeLines.Count == 0)) return;

        foreach (var row in package.Years)
        {
            double derivativeAdjustment = 0;
            if (derivativeCurrencies.Count != 0)
                foreach (var line in package.DerivativeLines.Where(x =>
                             x.Step == row.Step && Same(x.ScenarioId, row.ScenarioId)
                             && derivativeCurrencies.Contains(NormalizeCurrency(x.Currency))
                             && !policyIds.Contains(x.FxOverlayId.Trim())))
                {
                    var multiplier = ResolveFxMultiplier(paths, scenarioId,
                        NormalizeCurrency(line.Currency), reporting, row.ProjectionYear, root);
                    if (double.IsFinite(multiplier))
                        derivativeAdjustment += line.Value * (multiplier - 1.0);
                }
            double assetAdjustment = 0, liabilityAdjustment = 0, linkedAssetAdjustment = 0;
            // Ratio of linked liabilities to linked assets before this row changes, e.g. 950 over
            // 1,000 gives 0.95; it scales the linked asset translation into the linked liability
            // change. Linked assets of zero or below give 0.
            double initialLinkedLiability = row.PolicyholderLinkedAssets <= 1e-12
                                            ? 0 : row.PolicyholderLinkedBel / row.PolicyholderLinkedAssets;
            foreach (var currency in foreignCurrencies)
            {
                var multiplier = ResolveFxMultiplier(paths, scenarioId, currency, reporting, row.ProjectionYear, root);
                // A currency with no effective move this year, or a non-finite multiplier, is
                // skipped entirely.
                if (!double.IsFinite(multiplier) || Math.Abs(multiplier - 1.0) <= 0.000000000001) continue;

                foreach (var asset in package.AssetLines.Where(x =>
                             x.Step == row.Step && Same(x.ScenarioId, row.ScenarioId)
                             && NormalizeCurrency(x.Currency) == currency))
                {
                    var translation = asset.MarketValue * (multiplier - 1.0);
                    assetAdjustment += translation;
                    if (asset.IsPolicyholderLinked) linkedAssetAdjustment += translation;
                }

                // Only non-linked liabilities are translated directly; linked ones follow their
                // assets through the ratio above.
                foreach (var liability in package.LiabilityLines.Where(x =>
                             x.Step == row.Step && Same(x.ScenarioId, row.ScenarioId)
                             && !x.IsPolicyholderLinked && NormalizeCurrency(x.Currency) == currency))
                    liabilityAdjustment += liability.BaseBel * (multiplier - 1.0);

                // The part each policy covers was already translated in EvaluateProjection, so it
                // is taken back out: 1,000,000 of the currency's assets with 600,000 covered at
                // multiplier 1.1 leaves +40,000.
                foreach (var policy in policies.Where(x => NormalizeCurrency(x.SourceCurrency) == currency))
                {
                    if (evaluation.Policies.FirstOrDefault(x => IdEquals(x.OverlayId, policy.OverlayId)) is not { } initial) continue;
                    var covered = ResolveProjectedPolicyState(root, package, policy, initial, row.ProjectionYear, multiplier);
                    assetAdjustment -= covered.AssetExposureBaseAtInputFx * (multiplier - 1.0);
                    liabilityAdjustment -= covered.LiabilityExposureBaseAtInputFx * (multiplier - 1.0);
                }
            }

            double linkedLiabilityAdjustment = linkedAssetAdjustment * initialLinkedLiability;
            liabilityAdjustment += linkedLiabilityAdjustment;
            row.UnhedgedFxAssetTranslation = assetAdjustment;
            row.UnhedgedFxLiabilityTranslation = liabilityAdjustment;
            row.UnhedgedFxDerivativeTranslation = derivativeAdjustment;
            row.UnhedgedFxTranslation = assetAdjustment - liabilityAdjustment + derivativeAdjustment;
            // The breakdown fields are written for every row, but the balance sheet changes only
            // when some adjustment is non-zero.
            if (Math.Abs(assetAdjustment) <= 0.000000000001
                && Math.Abs(liabilityAdjustment) <= 0.000000000001
                && Math.Abs(derivativeAdjustment) <= 0.000000000001) continue;

            // Net effect on own funds: asset change less liability change plus derivative change,
            // e.g. +40,000 − 10,000 + 5,000 = 35,000.
            double netAdjustment = assetAdjustment - liabilityAdjustment + derivativeAdjustment;
            row.PhysicalAssets += assetAdjustment;
            row.TotalAssets += assetAdjustment;
            // Derivatives are netted into one position and split back into sides: assets 50,
            // liabilities 20 and an adjustment of -40 give -10, so assets become 0 and liabilities
            // 10, with total assets moved by -50 and total liabilities by -10.
            if (Math.Abs(derivativeAdjustment) > 0.000000000001)
            {
                double positionAdjustment = row.DerivativeAssets - row.DerivativeLiabilities + derivativeAdjustment;
                row.TotalAssets += Math.Max(0, positionAdjustment) - row.DerivativeAssets;
                row.TotalLiabilities += Math.Max(0, -positionAdjustment) - row.DerivativeLiabilities;
                row.DerivativeAssets = Math.Max(0, positionAdjustment);
                row.DerivativeLiabilities = Math.Max(0, -positionAdjustment);
            }
            row.PolicyholderLinkedAssets += linkedAssetAdjustment;
            row.PolicyholderLinkedBel += linkedLiabilityAdjustment;
            row.BestEstimateLiabilities += liabilityAdjustment;
            row.TotalLiabilities += liabilityAdjustment;
            row.NetAssets += netAdjustment;
            // Each regime block below moves its capital figure by the net adjustment and
            // recomputes a ratio only when the requirement exceeds 1e-12, in most blocks also only
            // when that ratio was already set.
            if (row.SolvencyIiEligibleOwnFunds.HasValue)
            {
                double eligible = row.SolvencyIiEligibleOwnFunds.Value + netAdjustment;
                row.SolvencyIiEligibleOwnFunds = eligible;
                if (row.SolvencyIiSolvencyRatio.HasValue && row.SolvencyIiScr.HasValue
                    && row.SolvencyIiScr.Value > 1e-12)
                    row.SolvencyIiSolvencyRatio = eligible / row.SolvencyIiScr.Value;
            }
            // Derivative changes count toward these market-value assets, unlike PhysicalAssets
            // above.
            if (row.IcsMavAssets.HasValue) row.IcsMavAssets += assetAdjustment + derivativeAdjustment;
            if (row.IcsCurrentEstimate.HasValue) row.IcsCurrentEstimate += liabilityAdjustment;
            if (row.IcsMavLiabilities.HasValue) row.IcsMavLiabilities += liabilityAdjustment;
            if (row.IcsEligibleCapitalResources.HasValue)
            {
                row.IcsEligibleCapitalResources += netAdjustment;
                if (row.IcsCapitalRatio.HasValue && row.IcsPrescribedCapitalRequirement.HasValue
                    && row.IcsPrescribedCapitalRequirement.Value > 1e-12)
                    row.IcsCapitalRatio = row.IcsEligibleCapitalResources.Value / row.IcsPrescribedCapitalRequirement.Value;
            }
            if (row.BermudaProjectedEligibleCapital.HasValue)
            {
                row.BermudaProjectedEligibleCapital += netAdjustment;
                if (row.BermudaProjectedCapitalRequirement.HasValue && row.BermudaProjectedCapitalRequirement.Value > 1e-12)
                    row.BermudaProjectedSolvencyRatio = row.BermudaProjectedEligibleCapital.Value / row.BermudaProjectedCapitalRequirement.Value;
            }
            if (row.LicatProjectedCapitalResources.HasValue)
            {
                row.LicatProjectedCapitalResources += netAdjustment;
                if (row.LicatProjectedBaseSolvencyBuffer.HasValue && row.LicatProjectedBaseSolvencyBuffer.Value > 1e-12)
                {
                    if (row.LicatProjectedTotalRatio.HasValue)
                        row.LicatProjectedTotalRatio = row.LicatProjectedCapitalResources.Value / row.LicatProjectedBaseSolvencyBuffer.Value;
                    // The core ratio is shifted by the adjustment divided by the buffer rather
                    // than recomputed from a capital figure.
                    if (row.LicatProjectedCoreRatio.HasValue)
                        row.LicatProjectedCoreRatio += netAdjustment / row.LicatProjectedBaseSolvencyBuffer.Value;
                }
            }
            if (row.MctProjectedCapitalAvailable.HasValue)
            {
                row.MctProjectedCapitalAvailable += netAdjustment;
                if (row.MctProjectedRatio.HasValue && row.MctProjectedMinimumCapitalRequired.HasValue
                    && row.MctProjectedMinimumCapitalRequired.Value > 1e-12)
                    row.MctProjectedRatio = row.MctProjectedCapitalAvailable.Value / row.MctProjectedMinimumCapitalRequired.Value;
            }
            if (row.CrossProjectedActualCapital.HasValue)
            {
                row.CrossProjectedActualCapital += netAdjustment;
                if (row.CrossProjectedMinimumCapital.HasValue && row.CrossProjectedMinimumCapital.Value > 1e-12)
                {
                    if (row.CrossProjectedComprehensiveRatio.HasValue)
                        row.CrossProjectedComprehensiveRatio = row.CrossProjectedActualCapital.Value / row.CrossProjectedMinimumCapital.Value;
                    if (row.CrossProjectedCoreRatio.HasValue)
                        row.CrossProjectedCoreRatio += netAdjustment / row.CrossProjectedMinimumCapital.Value;
                }
            }
            if (row.LagicProjectedCapitalBase.HasValue)
            {
                row.LagicProjectedCapitalBase += netAdjustment;
                if (row.LagicProjectedCet1.HasValue) row.LagicProjectedCet1 += netAdjustment;
                if (row.LagicProjectedPca.HasValue && row.LagicProjectedPca.Value > 1e-12 && row.LagicProjectedCoverage.HasValue)
                    row.LagicProjectedCoverage = row.LagicProjectedCapitalBase.Value / row.LagicProjectedPca.Value;
            }
            if (row.HkRbcProjectedCapitalBase.HasValue)
            {
                row.HkRbcProjectedCapitalBase += netAdjustment;
                if (row.HkRbcProjectedPca.HasValue && row.HkRbcProjectedPca.Value > 1e-12
                    && row.HkRbcProjectedSolvencyRatio.HasValue)
                    row.HkRbcProjectedSolvencyRatio = row.HkRbcProjectedCapitalBase.Value / row.HkRbcProjectedPca.Value;
            }
            if (row.SgRbcProjectedFinancialResources.HasValue)
            {
                row.SgRbcProjectedFinancialResources += netAdjustment;
                if (row.SgRbcProjectedTrr.HasValue && row.SgRbcProjectedTrr.Value > 1e-12
                    && row.SgRbcProjectedCar.HasValue)
                    row.SgRbcProjectedCar = row.SgRbcProjectedFinancialResources.Value / row.SgRbcProjectedTrr.Value;
            }
            if (row.SamProjectedEligibleOwnFunds.HasValue)
            {
                row.SamProjectedEligibleOwnFunds += netAdjustment;
                if (row.SamProjectedScr.HasValue && row.SamProjectedScr.Value > 1e-12
                    && row.SamProjectedScrCover.HasValue)
                    row.SamProjectedScrCover = row.SamProjectedEligibleOwnFunds.Value / row.SamProjectedScr.Value;
            }
            if (row.SandPProjectedTotalAdjustedCapital.HasValue)
            {
                var total = row.SandPProjectedTotalAdjustedCapital.Value + netAdjustment;
                row.SandPProjectedTotalAdjustedCapital = total;
                if (row.SandPProjectedRequirement.HasValue && row.SandPProjectedRequirement.Value > 1e-12 && row.SandPProjectedRatio.HasValue)
                    row.SandPProjectedRatio = total / row.SandPProjectedRequirement.Value;
                if (row.SandPProjectedExtremeRequirement.HasValue && row.SandPProjectedExtremeRequirement.Value > 1e-12 && row.SandPProjectedExtremeRatio.HasValue)
                    row.SandPProjectedExtremeRatio = total / row.SandPProjectedExtremeRequirement.Value;
                // The capital category is recomputed from the adjusted total only when the basis
                // and all four requirement levels are present; otherwise the old category stays.
                if (row.SandPCategoryBasis is { } basis && row.SandPProjectedExtremeRequirement.HasValue
                    && row.SandPProjectedSevereRequirement.HasValue && row.SandPProjectedSubstantialRequirement.HasValue
                    && row.SandPProjectedRequirement.HasValue)
                    row.SandPProjectedCategory = MimeNo.Engine.SandP.SandPFactors.CapitalCategoryName(
                        MimeNo.Engine.SandP.SandPFactors.CapitalAndEarnings(total,
                            [row.SandPProjectedExtremeRequirement.Value, row.SandPProjectedSevereRequirement.Value,
                             row.SandPProjectedSubstantialRequirement.Value, row.SandPProjectedRequirement.Value],
                            basis.RegulatoryBreachRisk, basis.Fair, basis.Marginal));
            }
            if (row.SstProjectedRtk.HasValue)
            {
                var rtk = row.SstProjectedRtk.Value + netAdjustment;
                row.SstProjectedRtk = rtk;
                if (row.SstProjectedTargetCapital.HasValue && row.SstProjectedTargetCapital.Value > 1e-12
                    && row.SstProjectedRatio.HasValue)
                    row.SstProjectedRatio = rtk / row.SstProjectedTargetCapital.Value;
            }
            // The Naic figures are not adjusted; the amount is appended to the coverage note
            // instead.
            if (row.NaicTotalAdjustedCapital.HasValue)
                row.NaicProjectionCoverageNote = string.IsNullOrWhiteSpace(row.NaicProjectionCoverageNote)
                    ? $"The unhedged FX translation ({netAdjustment:N0}) is not in the NAIC figures."
                    : $"{row.NaicProjectionCoverageNote} The unhedged FX translation ({netAdjustment:N0}) is not in the NAIC figures.";
            // The amount is appended to any existing note rather than replacing it.
            row.Notes = string.IsNullOrWhiteSpace(row.Notes)
                ? $"Unhedged FX translation {netAdjustment:N0}"
                : $"{row.Notes}; unhedged FX translation {netAdjustment:N0}";
        }
    }

    /// <summary>
    /// A blank ID on either side matches anything; otherwise IDs are compared trimmed and ignoring
    /// case.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)
           || string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One policy at one projection year: assets and liability offset at input FX, and the net
    /// exposure and target after applying that year's multiplier.
    /// </summary>
    private readonly record struct ProjectedPolicyState(
        double AssetExposureBaseAtInputFx,
        double LiabilityExposureBaseAtInputFx,
        double PhysicalStressedBase,
        double TargetHedgeStressedBase);

    /// <summary>
    /// For a ProjectionScenarioPackage, remeasures a policy's covered exposure from that year's
    /// projected asset and liability lines with the allocation rules of EvaluatePolicy; other
    /// result shapes scale the initial figures by the multiplier. Assets are rebuilt as physical
    /// plus offset because the initial physical figure is net of liabilities.
    /// </summary>
    private static ProjectedPolicyState ResolveProjectedPolicyState(
        object root,
        object projectionResult,
        MimeNo.Models.FxOverlayPolicyInput policy,
        MimeNo.Models.FxOverlayPolicyResult initial,
        double year,
        double multiplier)
    {
        if (projectionResult is not MimeNo.Models.ProjectionScenarioPackage package)
            return new ProjectedPolicyState(initial.PhysicalExposureBase + initial.NaturalLiabilityOffsetBase,
                initial.NaturalLiabilityOffsetBase, initial.PhysicalExposureBase * multiplier,
                initial.TargetHedgeBase * multiplier);

        var source = NormalizeCurrency(policy.SourceCurrency);
        var allocations = GetCollection<MimeNo.Models.FxOverlayAllocationInput>(root, "FxOverlayAllocations")
                          .Where(x => x.Enabled && IdEquals(x.OverlayId, policy.OverlayId))
                          .OrderByDescending(x => x.Priority).ToList();
        bool hasAssetAllocations = allocations.Any(x => !string.IsNullOrWhiteSpace(x.AssetId)
            || !string.IsNullOrWhiteSpace(x.FundId) || !string.IsNullOrWhiteSpace(x.AssetType));
        bool hasLiabilityAllocations = allocations.Any(x => !string.IsNullOrWhiteSpace(x.LiabilityId));
        // Input rows keyed by ID ignoring case, to reach an asset's tags and overrides;
        // ToDictionary throws if two rows share an ID.
        var assetRows = EnumerateProperty(root, "Assets", "AssetInputs", "PhysicalAssets").ToDictionary(
            x => GetString(x, "Id", "AssetId", "Identifier"), StringComparer.OrdinalIgnoreCase);

        double weightedExposure = 0, liabilityOffset = 0, weightedTarget = 0;
        foreach (var asset in package.AssetLines.Where(x =>
                     Math.Abs(x.ProjectionYear - year) <= 0.000001
                     && NormalizeCurrency(x.Currency) == source))
        {
            // A projected line is matched to an input row by its own ID, then by its template ID;
            // with no row it is matched against allocations by its own fields and has no direct
            // tag.
            assetRows.TryGetValue(asset.AssetId, out var row);
            if (row is null && !string.IsNullOrWhiteSpace(asset.TemplateAssetId))
                assetRows.TryGetValue(asset.TemplateAssetId, out row);
            var matchObject = row ?? asset;
            var id = row is null ? asset.AssetId : GetString(row, "Id", "AssetId", "Identifier");
            var matches = allocations.Where(a => MatchesAllocation(a, matchObject, id, source, false)).ToList();
            var directTag = row is null ? string.Empty : GetString(row, "FxOverlayId");
            if (hasAssetAllocations && matches.Count == 0 && !IdEquals(directTag, policy.OverlayId)) continue;
            if (!hasAssetAllocations && !string.IsNullOrWhiteSpace(directTag) && !IdEquals(directTag, policy.OverlayId)) continue;
            double weight = matches.Count == 0 ? 1 : Clamp(matches.Sum(x => x.AllocationWeight), 0, 1);
            // Projected market values are used as they stand, without the exposure basis or FX
            // conversion EvaluatePolicy applies.
            double exposure = asset.MarketValue * weight;
            if (Math.Abs(exposure) <= 0.000000000001) continue;
            var targetOverride = (row is null ? (double?)null : GetNullableDouble(row, "TargetFxHedgeRatio"))
                                 ?? matches.Select(x => x.TargetHedgeRatioOverride).FirstOrDefault(x => x.HasValue);
            double ratio = Clamp(targetOverride ?? policy.TargetHedgeRatio, 0, 2);
            weightedExposure += exposure; weightedTarget += exposure * ratio;
        }

        if (policy.IncludeNaturalLiabilityOffset)
            foreach (var liability in package.LiabilityLines.Where(x =>
                         Math.Abs(x.ProjectionYear - year) <= 0.000001
                         && NormalizeCurrency(x.Currency) == source))
            {
                // Liabilities here match allocations by LiabilityId only; the row's currency and
                // other fields are not consulted.
                var allocations2 = allocations.Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId)
                    && IdEquals(x.LiabilityId, liability.LiabilityId)).ToList();
                if (hasLiabilityAllocations && allocations2.Count == 0) continue;
                double weight = allocations2.Count == 0 ? 1 : Clamp(allocations2.Sum(x => x.AllocationWeight), 0, 1);
                double offset = Math.Abs(liability.BaseBel) * weight;
                double ratio = Clamp(allocations2.Select(x => x.TargetHedgeRatioOverride).FirstOrDefault(x => x.HasValue) ?? policy.TargetHedgeRatio, 0, 2);
                liabilityOffset += offset; weightedTarget -= offset * ratio;
            }
        // Example: 1,000,000 of assets at 80% and a 200,000 liability at 80%, multiplier 1.1: net
        // 800,000 becomes 880,000, and the target is -(800,000 − 160,000) × 1.1 = -704,000.
        double assetExposure = weightedExposure - liabilityOffset;
        return new ProjectedPolicyState(weightedExposure, liabilityOffset,
            assetExposure * multiplier, -weightedTarget * multiplier);
    }

    /// <summary>
    /// Values the entered trades linked to a policy at a projection year: trades maturing by that
    /// date drop out, and the rest contribute their source-currency legs at spot times the year's
    /// multiplier.
    /// </summary>
    private static double ResolveProjectedActualHedgeBase(object root, MimeNo.Models.FxOverlayPolicyInput policy,
        double year, double multiplier)
    {
        var source = NormalizeCurrency(policy.SourceCurrency);
        var reporting = GetReportingCurrency(root);
        var valuationDate = GetDate(root, "ValuationDate") ?? DateTime.Today;
        // Originally entered actual trades are contractually fixed, not floating overlay hedges.
        // They therefore drop out after their contractual maturity date. Synthetic residual
        // hedges are handled separately and rebalance/roll by policy.
        var projectionDate = valuationDate.AddDays(Math.Max(0, year) * 365.25);
        double sumBase = 0;
        // Synthetic trades still in the list carry the policy's FxOverlayId and are counted here
        // too, so the result depends on whether AttachResult or CleanupCalculationInput ran first.
        foreach (var derivative in EnumerateProperty(root, "Derivatives", "DerivativeInputs")
                                   .Where(x => IdEquals(GetString(x, "FxOverlayId", "HedgeBookId"), policy.OverlayId)))
        {
            // A missing MaturityDate falls back to MaturityYears on 365.25-day years; with
            // neither, the trade stays in for every year.
            var maturity = GetDate(derivative, "MaturityDate");
            if (maturity is null)
            {
                var maturityYears = Math.Max(0, GetDouble(derivative, 0, "MaturityYears"));
                if (maturityYears > 0) maturity = valuationDate.AddDays(maturityYears * 365.25);
            }
            // Compared by date: year 2 lands 730.5 days after valuation, and a trade maturing on
            // that day is already excluded.
            if (maturity is not null && maturity.Value.Date <= projectionDate.Date) continue;
            double weight = Clamp(GetNullableDouble(derivative, "FxOverlayAllocationWeight") ?? 1, 0, 1);
            foreach (var leg in EnumerateDerivativeLegs(derivative))
            {
                if (NormalizeCurrency(GetString(leg, "Currency")) != source) continue;
                double sign = GetString(leg, "Direction", "PayReceive")
                              .Contains("pay", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
                double notional = Math.Abs(GetDouble(leg, 0, "Notional", "Principal", "Nominal"));
                sumBase += sign * notional * GetFxRate(root, source, reporting) * multiplier * weight;
            }
        }
        return sumBase;
    }

    /// <summary>
    /// Adds one policy's translation and cumulative hedge result to the points of the matching
    /// year: assets take the translation plus the hedge result, liabilities the liability
    /// translation, and net assets and Solvency II own funds the difference.
    /// </summary>
    private static void TryApplyProjectionEconomics(object projectionResult, double year, double assetTranslation,
        double liabilityTranslation, double cumulativeHedgeAndCostResult)
    {
        double netHedgeAffectingIncome = (assetTranslation - liabilityTranslation) + cumulativeHedgeAndCostResult;
        // Nothing to add when all three amounts are negligible.
        if (Math.Abs(netHedgeAffectingIncome) < 0.000000000001 && Math.Abs(assetTranslation) < 0.000000000001
            && Math.Abs(liabilityTranslation) < 0.000000000001) return;
        foreach (var point in EnumerateProjectionPoints(projectionResult))
        {
            if (GetNullableDouble(point, "ProjectionYear", "Year", "TimeYears") is not { } py
                || Math.Abs(py - year) > 0.000001) continue;

            if (GetNullableDouble(point, "PhysicalAssets") is { } physicalAssets)
                TrySet(point, "PhysicalAssets", physicalAssets + assetTranslation);
            if (GetNullableDouble(point, "BestEstimateLiabilities") is { } bel)
                TrySet(point, "BestEstimateLiabilities", bel + liabilityTranslation);
            if (GetNullableDouble(point, "TotalAssets") is { } totalAssets)
                TrySet(point, "TotalAssets", totalAssets + assetTranslation + cumulativeHedgeAndCostResult);
            if (GetNullableDouble(point, "TotalLiabilities") is { } totalLiabilities)
                TrySet(point, "TotalLiabilities", totalLiabilities + liabilityTranslation);
            if (GetNullableDouble(point, "NetAssets") is { } netAssets)
                TrySet(point, "NetAssets", netAssets + netHedgeAffectingIncome);

            if (GetNullableDouble(point, "SolvencyIiEligibleOwnFunds") is { } eligible)
            {
                TrySet(point, "SolvencyIiEligibleOwnFunds", eligible + netHedgeAffectingIncome);
                // Own funds are read back after the write, so the ratio uses the value actually
                // stored, and is recomputed only when a ratio exists and the SCR exceeds 1e-12.
                if (GetNullableDouble(point, "SolvencyIiSolvencyRatio") is not null
                    && GetNullableDouble(point, "SolvencyIiScr") is { } scr
                    && GetNullableDouble(point, "SolvencyIiEligibleOwnFunds") is { } updatedEligible
                    && scr > 1e-12)
                    TrySet(point, "SolvencyIiSolvencyRatio", updatedEligible / scr);
            }
        }
    }

    /// <summary>
    /// Gives the FX multiplier at a year for a currency pair, from enabled paths matching the pair
    /// or unquoted, and this scenario or blank. With no matching path the multiplier is 1.
    /// </summary>
    private static double ResolveFxMultiplier(
        List<MimeNo.Models.ProjectionFxPathInput> paths,
        string scenarioId,
        string currency,
        string quote,
        double year,
        object root)
    {
        var matching = paths
                       .Where(x => NormalizeCurrency(x.Currency) == NormalizeCurrency(currency)
                                   && (string.IsNullOrWhiteSpace(x.QuoteCurrency)
                                       || NormalizeCurrency(x.QuoteCurrency) == NormalizeCurrency(quote))
                                   && (string.IsNullOrWhiteSpace(x.ScenarioId) || IdEquals(x.ScenarioId, scenarioId)))
                       .OrderBy(x => x.ProjectionYear)
                       .ToList();
        if (matching.Count == 0) return 1;

        // 'Absolute FX rate' points become a multiplier against spot, e.g. 1.375 against spot 1.25
        // gives 1.1; other points use 1 plus ShockPercent, a missing shock meaning no move.
        double Convert(MimeNo.Models.ProjectionFxPathInput x)
        {
            if (x.ShockMode.Equals("Absolute FX rate", StringComparison.OrdinalIgnoreCase) && x.FxRate.HasValue)
            {
                var spot = GetFxRate(root, currency, quote);
                return spot == 0 ? 1 : x.FxRate.Value / spot;
            }
            return 1 + x.ShockPercent.GetValueOrDefault();
        }

        // Linear interpolation between neighbouring points, held flat outside them: points of +10%
        // at year 1 and +20% at year 3 give 1.15 at year 2 and 1.10 at year 0.5.
        var lower = matching.LastOrDefault(x => x.ProjectionYear <= year) ?? matching.First();
        var upper = matching.FirstOrDefault(x => x.ProjectionYear >= year) ?? matching.Last();
        if (Math.Abs(upper.ProjectionYear - lower.ProjectionYear) < 1e-12) return Convert(lower);
        double t = Clamp((year - lower.ProjectionYear) / (upper.ProjectionYear - lower.ProjectionYear), 0, 1);
        return Convert(lower) + (Convert(upper) - Convert(lower)) * t;
    }

    /// <summary>
    /// Distinct years of every projection point, ascending.
    /// </summary>
    private static List<double> ExtractProjectionYears(object result)
    {
        var years = EnumerateProjectionPoints(result)
            .Select(x => GetNullableDouble(x, "ProjectionYear", "Year", "TimeYears"))
            .Where(x => x.HasValue).Select(x => x!.Value).Distinct().OrderBy(x => x).ToList();
        return years;
    }

    /// <summary>
    /// Finds objects exposing a year property in the value and in the items of its public
    /// collection properties, up to depth 4; single nested objects are not entered, and each object
    /// is visited once.
    /// </summary>
    private static IEnumerable<object> EnumerateProjectionPoints(object value)
    {
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        return EnumerateProjectionPointsCore(value, visited, 0);
    }

    private static IEnumerable<object> EnumerateProjectionPointsCore(object? value, HashSet<object> visited, int depth)
    {
        if (value is null || depth > 4 || value is string) yield break;
        if (!visited.Add(value)) yield break;
        // A point is still searched for nested points after it is yielded.
        if (GetNullableDouble(value, "ProjectionYear", "Year", "TimeYears") is not null) yield return value;
        foreach (var p in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p.GetIndexParameters().Length != 0) continue;
            object? child;
            try { child = p.GetValue(value); } catch { continue; }
            if (child is null || child is string) continue;
            if (child is IEnumerable enumerable)
                foreach (var item in enumerable) foreach (var nested in EnumerateProjectionPointsCore(item, visited, depth + 1)) yield return nested;
        }
    }

    /// <summary>
    /// Reads an exposure in reporting currency. A basis containing 'principal' uses principal
    /// fields, anything else market-value fields; a base-currency field is returned as is,
    /// otherwise the first local field found is converted at spot, so MarketValue 100,000 at rate
    /// 1.25 gives 125,000. With no field found the exposure is 0.
    /// </summary>
    private static double ReadExposureBase(object root, object row, string currency, string reportingCurrency, string basis)
    {
        string[] baseNames = basis.Contains("principal", StringComparison.OrdinalIgnoreCase)
            ? ["PrincipalBase", "NotionalBase", "NominalBase"]
            : ["MarketValueBase", "BaseMarketValue", "MarketValueReportingCurrency", "ValuationBase", "AmountBase"];
        foreach (var name in baseNames)
        {
            var value = GetNullableDouble(row, name);
            if (value is not null) return value.Value;
        }
        string[] fxNames = basis.Contains("principal", StringComparison.OrdinalIgnoreCase)
            ? ["Principal", "Notional", "Nominal", "ProjectionPrincipal"]
            : ["MarketValue", "LocalMarketValue", "CurrentMarketValue", "Valuation", "Amount", "BestEstimateLiability", "PresentValue"];
        foreach (var name in fxNames)
        {
            var value = GetNullableDouble(row, name);
            if (value is not null) return value.Value * GetFxRate(root, currency, reportingCurrency);
        }
        return 0;
    }

    /// <summary>
    /// Spot rate using the first usable row of the root's FX table, direct or inverted: a row of
    /// 0.8 from USD to GBP gives 1.25 for GBP to USD. A blank target on a row matches any target;
    /// missing, zero or negative rates are skipped, and with no usable row the rate is 1.
    /// </summary>
    private static double GetFxRate(object root, string fromCurrency, string toCurrency)
    {
        fromCurrency = NormalizeCurrency(fromCurrency);
        toCurrency = NormalizeCurrency(toCurrency);
        // A blank source currency or an identical pair needs no conversion.
        if (string.IsNullOrWhiteSpace(fromCurrency) || fromCurrency == toCurrency) return 1;
        foreach (var rate in EnumerateProperty(root, "FXRates", "FxRates", "ForeignExchangeRates"))
        {
            var from = NormalizeCurrency(GetString(rate, "FromCurrency", "Currency", "SourceCurrency"));
            var to = NormalizeCurrency(GetString(rate, "ToCurrency", "ReportingCurrency", "TargetCurrency"));
            var value = GetNullableDouble(rate, "Rate", "FxRate", "RateToReportingCurrency", "Value");
            if (value is null || value.Value <= 0) continue;
            if (from == fromCurrency && (string.IsNullOrWhiteSpace(to) || to == toCurrency)) return value.Value;
            if (from == toCurrency && to == fromCurrency) return 1 / value.Value;
        }
        return 1;
    }

    /// <summary>
    /// Reads ReportingCurrency on the root, then on its Settings or RunSettings object, defaulting
    /// to GBP.
    /// </summary>
    private static string GetReportingCurrency(object root)
    {
        string value = NormalizeCurrency(GetString(root, "ReportingCurrency"));
        if (!string.IsNullOrWhiteSpace(value)) return value;
        value = NormalizeCurrency(GetString(GetValue(root, "Settings", "RunSettings"), "ReportingCurrency"));
        return string.IsNullOrWhiteSpace(value) ? "GBP" : value;
    }

    /// <summary>
    /// Returns the first DateTime or DateTimeOffset found under the names, then tries the same
    /// names on the Settings or RunSettings object; a DateTimeOffset gives its clock time without
    /// the offset, and text values are ignored.
    /// </summary>
    private static DateTime? GetDate(object? root, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetValue(root, name);
            if (value is DateTime dt) return dt;
            if (value is DateTimeOffset dto) return dto.DateTime;
        }
        var settings = GetValue(root, "Settings", "RunSettings");
        // The reference check stops recursion when the settings property returns the root itself.
        return settings is not null && !ReferenceEquals(settings, root) ? GetDate(settings, names) : null;
    }

    private static IEnumerable<T> GetCollection<T>(object root, string propertyName)
        => EnumerateProperty(root, propertyName).OfType<T>();

    /// <summary>
    /// Missing properties, strings and non-collections give an empty sequence, and null items are
    /// dropped.
    /// </summary>
    private static IEnumerable<object> EnumerateProperty(object? root, params string[] names)
    {
        var val = GetValue(root, names);
        if (val is null || val is string || val is not IEnumerable e) yield break;
        foreach (var x in e) if (x is not null) yield return x;
    }

    /// <summary>
    /// Null when the property is missing or not an IList, which makes callers skip materialising
    /// and removing.
    /// </summary>
    private static IList? GetMutableList(object root, params string[] names) => GetValue(root, names) as IList;

    /// <summary>
    /// Refills an existing list in place so the root keeps its own collection instance; a new List
    /// is assigned only when the property holds no IList and is writable. An unknown property name
    /// changes nothing.
    /// </summary>
    private static void ReplaceCollection<T>(object? root, string propertyName, IEnumerable<T> values)
    {
        var p = root!.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null) return;
        if (p.GetValue(root) is IList list) { list.Clear(); foreach (var v in values) list.Add(v!); return; }
        if (p.CanWrite) p.SetValue(root, values.ToList());
    }

    /// <summary>
    /// Tries the names in order, ignoring case and including non-public properties; a throwing
    /// getter moves on to the next name, while the first readable property returns its value even
    /// when that is null.
    /// </summary>
    private static object? GetValue(object? target, params string[] names)
    {
        if (target is null) return null;
        var t = target.GetType();
        foreach (var name in names)
        {
            var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (p is null || p.GetIndexParameters().Length != 0) continue;
            try { return p.GetValue(target); } catch { }
        }
        return null;
    }

    /// <summary>
    /// Missing values become empty strings; values are formatted with the invariant culture and
    /// trimmed.
    /// </summary>
    private static string GetString(object? target, params string[] names) => Convert.ToString(GetValue(target, names), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    private static double GetDouble(object? target, double fallback, params string[] names) => GetNullableDouble(target, names) ?? fallback;
    /// <summary>
    /// Numeric types convert directly; anything else is formatted and parsed with the invariant
    /// culture, so text such as '1,000.5' reads as 1000.5 and unparsable text gives null.
    /// </summary>
    private static double? GetNullableDouble(object? target, params string[] names)
    {
        var v = GetValue(target, names);
        if (v is null) return null;
        if (v is double d) return d; if (v is float f) return f; if (v is decimal dec) return (double)dec;
        if (v is int i) return i; if (v is long l) return l;
        return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
    /// <summary>
    /// Accepts a bool or text parsable as one; anything else returns the fallback.
    /// </summary>
    private static bool GetBool(object? target, bool fallback, params string[] names)
    {
        var v = GetValue(target, names);
        if (v is bool b) return b;
        return bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var parsed) ? parsed : fallback;
    }
    /// <summary>
    /// Writes a property converted to its type, parsing enums from text ignoring case. A conversion
    /// or setter failure returns false instead of throwing, so callers can try several property
    /// names.
    /// </summary>
    private static bool TrySet(object target, string name, object? value)
    {
        var p = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
        if (p is null || !p.CanWrite) return false;
        try
        {
            if (value is null) { p.SetValue(target, null); return true; }
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            object converted = type.IsEnum ? Enum.Parse(type, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, true)
                : type == typeof(DateTime) && value is DateTime dtValue ? dtValue
                : type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            p.SetValue(target, converted); return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// A generic type's first type argument is taken as the element type, which fits List&lt;T&gt;.
    /// </summary>
    private static Type? GetListElementType(Type type)
    {
        if (type.IsArray) return type.GetElementType();
        if (type.IsGenericType) return type.GetGenericArguments().FirstOrDefault();
        return type.GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IList<>))?.GetGenericArguments()[0];
    }
    /// <summary>
    /// Currency codes are compared trimmed and upper-cased, so ' usd' equals 'USD'; null becomes
    /// empty.
    /// </summary>
    private static string NormalizeCurrency(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Null equals only null, so a null ID and a blank one do not match.
    /// </summary>
    private static bool IdEquals(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    private static double Clamp(double x, double min, double max) => Math.Min(max, Math.Max(min, x));
    /// <summary>
    /// Keeps letters and digits only, cut to 30 characters, so 'FX-1 / EUR' becomes 'FX1EUR'.
    /// </summary>
    private static string Sanitize(string value) => new(value.Where(char.IsLetterOrDigit).Take(30).ToArray());
}
