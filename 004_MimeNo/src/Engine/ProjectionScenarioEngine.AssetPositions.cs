/*
 * Turns a base run's assets into projection positions for one scenario, and supplies the pool
 * classification, default return assumptions and policyholder-linked adjustments that work on
 * those positions. BuildAssetPositions first asks the valuation engine for contractual cashflows
 * of every non-look-through asset. It then builds one position per asset that the base package
 * valued: contractual cashflows with a calibration residual for fixed income, a carry value for
 * everything else, and a cached look-through profile for funds. The pool labels from
 * ClassifyProjectionAssetPool and ProjectionPoolFromAssetClass are the exact strings that
 * DefaultPoolReturnAssumption and the policyholder-linked helpers match on. Cancellation checks
 * and progress reports run through every asset loop.
 */
using System.Collections.Concurrent;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>
    /// Keeps the first message seen for a regime and only bumps the count afterwards: ("X","a")
    /// gives (1,"a"), then ("X","b") gives (2,"a").
    /// </summary>
    private static void CountRegimeFailure(Dictionary<string, (int Count, string Message)> failures, string regime, string message)
    {
        failures[regime] = failures.TryGetValue(regime, out var current)
            ? (current.Count + 1, current.Message)
            : (1, message);
    }

    /// <summary>
    /// Checks run in order and the first failure throws, so a scenario with both a bad mode and
    /// zero years reports only the mode.
    /// </summary>
    private static void ValidateScenario(RunModel run, ProjectionScenarioInput scenario)
    {
        if (!ProjectionCurveConstructionModes.IsSupported(scenario.CurveConstructionMode))
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' has unsupported CurveConstructionMode '{scenario.CurveConstructionMode}'.");
        if (!ProjectionSpreadModes.IsSupported(scenario.SpreadMode))
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' has unsupported SpreadMode '{scenario.SpreadMode}'.");
        if (!ProjectionNonFixedIncomeReturnModes.IsSupported(scenario.NonFixedIncomeReturnMode))
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' has unsupported NonFixedIncomeReturnMode '{scenario.NonFixedIncomeReturnMode}'.");
        if (!ProjectionCapitalManagementModes.IsSupported(scenario.CapitalManagementMode))
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' has unsupported CapitalManagementMode '{scenario.CapitalManagementMode}'.");
        if (scenario.ProjectionYears <= 0)
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' must have ProjectionYears > 0.");
        if (scenario.TimeStepMonths <= 0)
            throw new InvalidOperationException($"Projection scenario '{scenario.ScenarioId}' must have TimeStepMonths > 0.");
        // The duplicate check covers every scenario in the run, case-insensitively, so "S1" and
        // "s1" collide even when neither is the scenario being validated.
        var duplicate = run.ProjectionScenarios.GroupBy(x => x.ScenarioId, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
            throw new InvalidOperationException($"ProjectionScenarios contains duplicate ScenarioId '{duplicate.Key}'.");
    }
    /// <summary>
    /// Returns positions in baseRun.Assets order. Look-through-only assets are skipped, as are
    /// assets the base package did not value. All progress is reported at step 0 of totalSteps
    /// because this runs before any projection step.
    /// </summary>
    private List<ProjectedAssetPosition> BuildAssetPositions(RunModel baseRun, CalculationPackage basePackage, ProjectionScenarioInput scenario, int totalSteps, Action<ProjectionScenarioProgress> progress, CancellationToken cancellationToken = default)
    {
        // ToDictionary throws if the base package holds two assets whose ids differ only by case.
        var baseAssets = basePackage.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        ReportProgress(progress, scenario, 0d, 0, totalSteps, $"Building contractual asset cashflows — starting 0 / {baseRun.Assets.Count(x => !x.LookThroughOnly):N0} assets", 0, 0, "");
        // Both callbacks check cancellation so a cancel aborts inside the cashflow build. The
        // completion callback is throttled by ShouldReportWorkProgress, while the per-asset
        // callback reports every asset with its label.
        var assetCashflows = _valuationEngine.BuildPreparedBaseAssetCashflowProjection(
            baseRun,
            baseAssets,
            false,
            (completed, total) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (ShouldReportWorkProgress(completed, total))
                    ReportProgress(progress, scenario, 0d, 0, totalSteps, $"Building contractual asset cashflows — completed {completed:N0} / {total:N0} assets", completed, total, "assets");
            },
            (current, total, assetLabel) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, scenario, 0d, 0, totalSteps, $"Building contractual asset cashflows — asset {current:N0} / {total:N0} — {assetLabel}", current, total, "assets");
            }).Assets.ToDictionary(x => x.Asset.Id, StringComparer.OrdinalIgnoreCase);
        var positions = new List<ProjectedAssetPosition>();
        // A minimal one-year scenario without reinvestment; this surface is used only to value the
        // contractual cashflows at the valuation date for calibration.
        var surface = new ProjectionCurveSurface(baseRun, new ProjectionScenarioInput { ScenarioId = "__BASE__", ProjectionYears = 1, ReinvestmentEnabled = false });
        var assets = baseRun.Assets.Where(x => !x.LookThroughOnly).ToList();
        var assetTotal = assets.Count;
        var assetCompleted = 0;
        // Blank fund ids are dropped and the first fund wins per id, so ToDictionary cannot throw
        // on duplicates here.
        var fundById = baseRun.Funds
            .Where(x => !string.IsNullOrWhiteSpace(x.FundId))
            .GroupBy(x => x.FundId, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToDictionary(x => x.FundId, StringComparer.OrdinalIgnoreCase);
        // Keyed by FundId so several holdings of the same fund compute the look-through profile
        // once. A null profile is cached as well, so it is not recomputed.
        var fundProfileCache = new Dictionary<string, (IReadOnlyList<FundLookThroughExposure> Profile, IReadOnlyList<string> Pools)>(StringComparer.OrdinalIgnoreCase);
        // Same first-wins de-duplication as fundById; this is used to resolve look-through entries
        // that point at real assets in the run.
        var assetById = baseRun.Assets
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Created lazily on the first fund that needs a profile, so runs without funds never build
        // them.
        CurveSet? fundProfileCurveSet = null;
        SpreadRiskCalculator? fundProfileSpreadRisk = null;
        foreach (var asset in assets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A 1-based count used only for the progress message. assetCompleted is incremented on
            // both the skip path and the add path, so the final report counts skipped assets too.
            var nextAssetCount = assetCompleted + 1;
            if (ShouldReportWorkProgress(nextAssetCount, assetTotal))
                ReportProgress(progress, scenario, 0d, 0, totalSteps, $"Building projection positions — asset {nextAssetCount:N0} / {assetTotal:N0} — {asset.Id} ({asset.Name})", nextAssetCount, assetTotal, "assets");
            if (!baseAssets.TryGetValue(asset.Id, out var projectedBaseAsset))
            {
                // Legacy SolvencyCalculationEngine.Calculate can omit a template-built ASSET from
                // its AssetResults list (surplus/marginal paths use template valuation on ASSET rows).
                assetCompleted++;
                continue;
            }
            var fx = projectedBaseAsset.FxRateToBase;
            var isFixedIncome = SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset) && !asset.IsFund;
            // Duration falls back from modified to PV-weighted to maturity and is floored at 0.25:
            // with 0, 0 and a maturity of 0.1 it gives 0.25. Coupon frequency 0 becomes 1. Fixed
            // income starts with zero carry because its value comes from cashflows. Nominal uses
            // |notional × fx| unless that is at most 1e-9, and then falls back to |base value|.
            var position = new ProjectedAssetPosition
            {
                Id = asset.Id,
                Name = asset.Name,
                AssetClass = asset.AssetClass,
                ValuationAssetClass = asset.AssetClass,
                TemplateAssetId = asset.Id,
                ProjectionPool = ClassifyProjectionAssetPool(baseRun, asset, fundById),
                Currency = asset.Currency,
                Fx = fx,
                IsFixedIncome = isFixedIncome,
                IsFloating = FixedIncomeDurations.PaysFloatingCoupons(baseRun, asset),
                CashflowsNetOfDefaults = SecuritisationValuation.IsSecuritisation(asset) && !SolvencyCalculationEngine.UsesExplicitCashflows(asset.ValuationCashflowSource),
                Spread = projectedBaseAsset.SolvedValuationSpread,
                Cqs = projectedBaseAsset.Cqs,
                TemplateDurationYears = Math.Max(0.25, projectedBaseAsset.ModifiedDuration > 0 ? projectedBaseAsset.ModifiedDuration : projectedBaseAsset.PvWeightedDuration > 0 ? projectedBaseAsset.PvWeightedDuration : asset.MaturityYears),
                CouponFrequency = Math.Clamp(asset.CouponFrequency, 1, 12),
                CarryValueReporting = isFixedIncome ? 0d : projectedBaseAsset.BaseValue,
                InitialValueHint = projectedBaseAsset.BaseValue,
                NominalReporting = Math.Abs(asset.Notional * fx) > 1e-9 ? Math.Abs(asset.Notional * fx) : Math.Abs(projectedBaseAsset.BaseValue),
                EntryDate = baseRun.ValuationDate.Date
            };
            // Only non-fixed-income funds with a FundId get a profile. Fixed-income-model assets
            // flagged as funds have isFixedIncome false, so they land here.
            if (!isFixedIncome && asset.IsFund && !string.IsNullOrWhiteSpace(asset.FundId))
            {
                if (!fundProfileCache.TryGetValue(asset.FundId, out var cachedProfile))
                {
                    fundProfileCurveSet ??= new CurveSet(baseRun.Curves, false);
                    fundProfileSpreadRisk ??= new SpreadRiskCalculator(baseRun.SpreadParameters);
                    var profile = FundProfileOrNull(baseRun, asset.FundId, fundProfileCurveSet, fundProfileSpreadRisk);
                    // Pools line up one-to-one with profile entries. Actual assets found in the
                    // run get the full text-based classification, and other entries map by asset
                    // class alone. Pools stay null when the profile is null.
                    var pools = profile?
                        .Select(x => x.IsActualAsset && assetById.TryGetValue(x.ReferenceId, out var child)
                            ? ClassifyProjectionAssetPool(baseRun, child, fundById)
                            : ProjectionPoolFromAssetClass(x.AssetClass))
                        .ToList();
                    cachedProfile = (profile, pools);
                    fundProfileCache[asset.FundId] = cachedProfile;
                }
                position.FundProfile = cachedProfile.Profile;
                position.FundProfilePools = cachedProfile.Pools;
            }
            // Fixed income without any contractual cashflows skips this block and is handled by
            // the else-if below.
            if (isFixedIncome && assetCashflows.TryGetValue(asset.Id, out var cf) && cf.Cashflows.Count > 0)
            {
                if (position.IsFloating)
                {
                    // Rows without a payment date are dropped, so every floating cashflow has a
                    // date.
                    foreach (var row in _valuationEngine.FloatingCashflowRowsForProjection(baseRun, asset, projectedBaseAsset).Where(x => x.PaymentDate.HasValue))
                    {
                        var coupon = row.CouponCashflow;
                        // Together with the next assignment, FixedLocalCashflow ends up as total
                        // minus coupon. For total 105, coupon 5 and principal 100, this variable
                        // is 0 and the fixed part is 100. The coupon itself is re-projected from
                        // the floating margin.
                        var principal = row.TotalCashflow - row.CouponCashflow - row.PrincipalCashflow;
                        // The implied accrual fraction is coupon / (opening principal × rate). For
                        // coupon 2.5, principal 100 and rate 0.05 it is 0.5. When that product is
                        // near zero it falls back to one coupon period.
                        var coverage = Math.Abs(row.OpeningPrincipal * row.CouponRate) > 1e-12
                            ? Math.Abs(coupon / (row.OpeningPrincipal * row.CouponRate))
                            : 1d / position.CouponFrequency;
                        // Accrual is floored at one day. The margin is the contractual coupon rate
                        // minus the market swap rate at the base date, which the projection adds
                        // back to its own rates.
                        position.Cashflows.Add(new()
                        {
                            PaymentDate = row.PaymentDate!.Value.Date,
                            FixedLocalCashflow = principal + row.PrincipalCashflow,
                            OpeningPrincipal = row.OpeningPrincipal,
                            AccrualYears = Math.Max(1d / 365.25d, coverage),
                            FloatingMargin = row.CouponRate - row.MarketSwapRate,
                            IsFloatingCoupon = true
                        });
                    }
                }
                else
                {
                    // The indexed flag is applied to every cashflow of the bond; amounts are
                    // copied unchanged.
                    var indexed = InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset);
                    position.Cashflows.AddRange(cf.Cashflows.Select(x => new ProjectedAssetCashflow
                    {
                        PaymentDate = x.PaymentDate.Date,
                        FixedLocalCashflow = x.Amount,
                        InflationIndexed = indexed
                    }));
                }
                // Values the freshly built cashflows on the base surface at the valuation date so
                // they can be compared with the template value.
                var directModeledValue = position.ValueRaw(surface, baseRun.ValuationDate.Date);
                // Valuation/display anchor; keep the model result. A large residual means the contractual build differs from template pricing.
                position.CalibrationAdjustmentReporting = projectedBaseAsset.BaseValue - directModeledValue;
                // Uses the last payment date. It falls back to the valuation date when every
                // floating row was filtered out and no cashflows remain.
                position.CalibrationEndDate = position.Cashflows.Count == 0 ? baseRun.ValuationDate.Date : position.Cashflows.Max(x => x.PaymentDate);
            }
            else if (isFixedIncome)
            {
                // A fixed-income asset with no contractual cashflows is carried at its base value
                // like a non-fixed-income asset, so it still contributes value.
                position.IsFixedIncome = false;
                position.CarryValueReporting = projectedBaseAsset.BaseValue;
            }
            positions.Add(position);
            assetCompleted++;
        }
        // The final report always fires, even when throttling suppressed the last per-asset
        // message.
        ReportProgress(progress, scenario, 0d, 0, totalSteps, $"Building projection positions — completed {assetCompleted:N0} / {assetTotal:N0} assets", assetCompleted, assetTotal, "assets");
        return positions;
    }

    /// <summary>
    /// An ordered rule chain where the first match wins, searched over the lowercased name and
    /// asset class. Order matters: an asset called "Cash fund" hits the fund rule before the cash
    /// rule, finds no fund keyword, and lands in "CIU - mixed / real assets".
    /// </summary>
    private static string ClassifyProjectionAssetPool(RunModel run, AssetInput asset, Dictionary<string, FundInput>? fundById = null)
    {
        if (SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset) && !asset.IsFund)
            return "Fixed income";

        var text = $"{asset.Name} {asset.AssetClass}".ToLowerInvariant();
        // Unit-linked is tested before participations and operating assets, so a unit-linked
        // receivable is still classed as unit-linked.
        if (UnitLinkedClassification.IsUnitLinkedAsset(asset.Name, asset.AssetClass))
            return "Unit-linked / separate account";
        if (ContainsAny(text, "related undertaking", "related undertakings", "participation", "associate", "joint venture"))
            return "Participations / related undertakings";
        if (ContainsAny(text, "deferred tax", "receivable", "recoverable", "reinsurance recover", "property, plant", "property plant", "own use", "deposits to cedants", "deposit to cedant", "pension benefit surplus", "amounts due", "operating asset"))
            return "Operating assets / receivables / DTA";
        // A FundId alone, or the substring "fund" or "ciu" anywhere in the text, is enough to
        // enter the CIU branch.
        if (asset.AssetClass.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(asset.FundId) || text.Contains("ciu") || text.Contains("fund"))
        {
            FundInput? fund = null;
            if (!string.IsNullOrWhiteSpace(asset.FundId))
            {
                // Uses the prebuilt dictionary when given; otherwise it scans run.Funds on each
                // call.
                if (fundById != null)
                    fundById.TryGetValue(asset.FundId, out fund);
                else
                    fund = run.Funds.FirstOrDefault(x => x.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
            }
            // When no fund is found, the missing parts interpolate as empty and only the asset
            // name is searched.
            var fundText = $"{fund?.FundType} {fund?.Name} {asset.Name}".ToLowerInvariant();
            // Fixed-income keywords are checked before growth ones, so a fund described as "equity
            // and bond" is classed as CIU fixed income.
            if (ContainsAny(fundText, "bond", "fixed income", "debt", "money market", "emerging market debt", "credit"))
                return "CIU - fixed income";
            if (ContainsAny(fundText, "private equity", "equity", "hedge", "alternative"))
                return "CIU - growth";
            if (ContainsAny(fundText, "property", "real estate", "infrastructure", "mixed", "real asset", "fund of funds"))
                return "CIU - mixed / real assets";
            return "CIU - mixed / real assets";
        }
        if (asset.AssetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase) || text.Contains("cash"))
            return "Cash / deposits";
        if (asset.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("Property", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("Alternative / ILS", StringComparison.OrdinalIgnoreCase))
            return "Growth assets";
        if (text.Contains("other investment"))
            return "Other investments";
        if (asset.AssetClass.Equals("Other asset", StringComparison.OrdinalIgnoreCase))
            return "Operating assets / receivables / DTA";
        return "Other investments";
    }

    /// <summary>
    /// Matches ordinally and case-insensitively. With no values it returns false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values) => values.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A class-only mapping used for look-through entries. Null becomes empty, and unmatched
    /// classes fall to "Other investments". It never yields the unit-linked, participation, CIU
    /// fixed income or CIU growth pools.
    /// </summary>
    private static string ProjectionPoolFromAssetClass(string assetClass)
    {
        var normalized = (assetClass ?? string.Empty).Trim();
        if (InputCatalog.IsFixedIncomeAsset(normalized))
            return "Fixed income";
        if (normalized.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase) || normalized.Equals("Cash", StringComparison.OrdinalIgnoreCase))
            return "Cash / deposits";
        if (normalized.Equals("Equity", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Property", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Alternative / ILS", StringComparison.OrdinalIgnoreCase))
            return "Growth assets";
        if (normalized.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase))
            return "CIU - mixed / real assets";
        if (normalized.Equals("Other asset", StringComparison.OrdinalIgnoreCase))
            return "Operating assets / receivables / DTA";
        return "Other investments";
    }

    /// <summary>
    /// Precedence is: forced RFR-only, then the global mode when pool defaults are off, then
    /// per-pool rules. Premiums are given in basis points, so 150 becomes 0.015. Only the global
    /// assumption carries the fixed annual return.
    /// </summary>
    private static PoolReturnAssumption DefaultPoolReturnAssumption(ProjectionScenarioInput scenario, string projectionPool)
    {
        var global = new PoolReturnAssumption(
            scenario.NonFixedIncomeReturnMode,
            scenario.NonFixedIncomeReturnPremiumBp / 10000d,
            scenario.NonFixedIncomeFixedAnnualReturn);
        if (scenario.ForceRfrOnlyNonFixedIncomeReturns)
            return ProjectionAssetPools.IsOperating(projectionPool)
                ? new("Flat carry", 0d, 0d)
                : new("Projected RFR", 0d, 0d);
        if (!scenario.UseProjectionPoolReturnDefaults)
            return global;
        if (ProjectionAssetPools.IsOperating(projectionPool))
            return new("Flat carry", 0d, 0d);
        if (ProjectionAssetPools.IsPolicyholderLinked(projectionPool))
            return new("Projected RFR + premium", scenario.PolicyholderLinkedRiskPremiumBp / 10000d, 0d);
        if (string.Equals(projectionPool, "Growth assets", StringComparison.OrdinalIgnoreCase)
            || string.Equals(projectionPool, "CIU - growth", StringComparison.OrdinalIgnoreCase))
            return new("Projected RFR + premium", scenario.GrowthAssetRiskPremiumBp / 10000d, 0d);
        if (string.Equals(projectionPool, "CIU - fixed income", StringComparison.OrdinalIgnoreCase))
            return new("Projected RFR + premium", scenario.CiuFixedIncomeRiskPremiumBp / 10000d, 0d);
        if (string.Equals(projectionPool, "CIU - mixed / real assets", StringComparison.OrdinalIgnoreCase))
            return new("Projected RFR + premium", scenario.CiuMixedRealRiskPremiumBp / 10000d, 0d);
        if (string.Equals(projectionPool, "Participations / related undertakings", StringComparison.OrdinalIgnoreCase))
            return new("Projected RFR + premium", scenario.ParticipationRiskPremiumBp / 10000d, 0d);
        if (string.Equals(projectionPool, "Cash / deposits", StringComparison.OrdinalIgnoreCase))
            return new("Projected RFR", 0d, 0d);
        // Pools with no rule, such as "Fixed income" and "Other investments", use the
        // scenario-wide settings.
        return global;
    }

    private static bool IsPolicyholderLinkedLiability(LiabilityInput input) => UnitLinkedClassification.IsUnitLinkedLiability(input);

    /// <summary>
    /// Sells linked positions pro rata and returns the amount actually consumed, which can be less
    /// than requested. With linked values 60 and 40 and a request of 25, each is cut by a quarter
    /// and 25 is returned. A request of 150 consumes 100 at fraction 1.
    /// </summary>
    private static double ConsumePolicyholderLinkedAssets(List<ProjectedAssetPosition> positions, ProjectionCurveSurface surface, DateTime asOf, double requested)
    {
        if (requested <= 1e-12) return 0d;
        // Negative values are clamped to zero and tiny ones excluded, so they are neither counted
        // nor reduced.
        var linked = positions.Where(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool)).Select(x => (Position: x, Value: Math.Max(0d, x.Value(surface, asOf)))).Where(x => x.Value > 1e-12).ToList();
        var total = linked.Sum(x => x.Value);
        if (total <= 1e-12) return 0d;
        var consumed = Math.Min(requested, total);
        var fraction = consumed / total;
        foreach (var item in linked) item.Position.ReduceByFraction(fraction);
        return consumed;
    }

    /// <summary>
    /// Adds the amount to the first non-fixed-income linked position's carry value. If none exists,
    /// it creates a new linked cash position instead.
    /// </summary>
    private static void RetainPolicyholderLinkedSurplus(List<ProjectedAssetPosition> positions, ProjectionCurveSurface surface, DateTime asOf, double amount, MarketEntryContext? marketEntry = null)
    {
        if (amount <= 1e-12) return;
        var target = positions.FirstOrDefault(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool) && !x.IsFixedIncome);
        if (target != null)
        {
            target.CarryValueReporting += amount;
            return;
        }
        // Currency, FX and bucket are copied from the first linked position of any kind, which may
        // be fixed income. Without one they default to EUR and 1.
        var linkedLiability = positions.FirstOrDefault(x => ProjectionAssetPools.IsPolicyholderLinked(x.ProjectionPool));
        // The id is "LINKCASH-" plus a GUID in N format cut to 20 characters, which keeps 11 hex
        // digits.
        var retained = new ProjectedAssetPosition
        {
            Id = $"LINKCASH-{Guid.NewGuid():N}"[..20],
            Name = "Policyholder-linked projection cash",
            AssetClass = "Cash / deposit",
            ProjectionPool = "Unit-linked / separate account",
            Currency = linkedLiability?.Currency ?? "EUR",
            Fx = linkedLiability != null && linkedLiability.Fx > 0 ? linkedLiability.Fx : 1d,
            IsFixedIncome = false,
            CarryValueReporting = amount,
            Bucket = linkedLiability?.Bucket ?? string.Empty,
            InitialValueHint = amount,
            EntryDate = asOf.Date
        };
        positions.Add(retained);
        // The new position is registered with the market-entry context only when one is supplied.
        marketEntry?.Register(retained, asOf, null);
    }

}
