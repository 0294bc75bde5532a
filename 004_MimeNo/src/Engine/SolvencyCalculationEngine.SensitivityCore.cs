/*
 * Builds a sensitivity suite by valuing a Base copy of the run once, then producing, for each
 * requested scenario, per-item base-versus-scenario lines and one summary row.
 * CalculateSensitivity only sets up scope: when SST is enabled it overrides the SST simulation
 * count for the whole suite and restores the previous value afterwards. CalculateSensitivityCore
 * does the work. The Base package, its id-keyed result lookups and its solved spreads are computed
 * once and shared by every scenario iteration. A non-Base scenario whose calculation fails is
 * recorded in the package's Errors and skipped, while cancellation and out-of-memory exceptions
 * propagate.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Calculates the standard routine-calc sensitivity suite using existing engine logic only.
    /// </summary>
    public SensitivityPackage CalculateSensitivity(RunModel run, SensitivityRunOptions options, IProgress<SensitivityProgress> progress, CancellationToken cancellationToken)
    {
        // Only run and options are checked here; progress may be null because every report goes
        // through the null-conditional operator.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(options);
        // Without SST the core runs under whatever SstSimulationOverride value is already in
        // place.
        if (!IsSstEnabled(run))
        {
            return CalculateSensitivityCore(run, options, progress, cancellationToken);
        }

        // The previous override is saved so the finally block restores it even when the core
        // throws or is cancelled; later callers then never see the SST scenario count left behind.
        int? previous = SstSimulationOverride.Value;
        SstSimulationOverride.Value = SstScenarioSimulations(run);
        try
        {
            return CalculateSensitivityCore(run, options, progress, cancellationToken);
        }
        finally
        {
            SstSimulationOverride.Value = previous;
        }
    }

    /// <summary>
    /// Shared body of <see cref="CalculateSensitivity"/>; runs inside the SST scenario-trial scope when
    /// appropriate.
    /// </summary>
    private SensitivityPackage CalculateSensitivityCore(RunModel run, SensitivityRunOptions options, IProgress<SensitivityProgress> progress, CancellationToken cancellationToken)
    {
        // An empty scenario list is rejected before any calculation is done.
        if (options.Scenarios.Count == 0)
        {
            throw new InvalidDataException("Select at least one sensitivity scenario before recalculating the suite.");
        }

        var package = new SensitivityPackage();
        int total = options.Scenarios.Count;
        // Progress starts at 0 of total labelled Base. Each loop pass reports its own index, so
        // the first scenario also reports 0, and the final report is total of total.
        progress?.Report(new SensitivityProgress(0, total, "Base"));
        cancellationToken.ThrowIfCancellationRequested();

        // Work on copies so calculated outputs and selected base scenario cannot be mutated by the calculation.
        RunModel baseRun = DeepClone(run);
        // The Base valuation forces the Base scenario and clears any key-rate bucket on the clone,
        // whatever the caller's run had selected.
        baseRun.ActiveScenario = "Base";
        baseRun.ActiveKeyRateBucket = string.Empty;
        // The Base package is calculated once. It is the reference for every row and is reused
        // directly when Base itself is requested.
        CalculationPackage basePackage = Calculate(baseRun, null);
        cancellationToken.ThrowIfCancellationRequested();
        bool solvencyIi = IsSolvencyIiEnabled(baseRun);

        // ToDictionary throws on a repeated id for assets, liabilities and SFTs. Derivatives are
        // grouped first and the first result per id is kept, so repeated derivative ids are
        // tolerated. All keys compare case-insensitively, so "Abc" and "ABC" are one id.
        Dictionary<string, AssetResult> baseAssets = basePackage.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, LiabilityResult> baseLiabilities = basePackage.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, DerivativeResult> baseDerivatives = basePackage.Derivatives.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, SecuritiesFinancingTransactionResult> baseSft = basePackage.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // These Base totals anchor the change columns: ValuationNetAssetsChange and OwnFundsChange
        // are the scenario value minus these.
        double baseOwnFundsProxy = basePackage.Summary.OwnFundsProxy;
        double baseValuationNetAssets = basePackage.Summary.ValuationNetAssets;
        // The Base scenario's solved spreads are reused by every shocked scenario.
        Dictionary<string, double> originalSolvedSpreads = BuildBaseScenarioSolvedSpreads(baseRun, basePackage);

        for (int i = 0; i < options.Scenarios.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SensitivityScenarioRequest request = options.Scenarios[i];
            string scenario = NormalizeScenario(baseRun, request.Scenario);
            bool keyRateScenario = IsKeyRateScenario(scenario);
            string bucket = string.Empty;
            // A key-rate scenario needs a non-blank bucket that matches one of the run's bucket
            // names, ignoring case. The request's own spelling becomes the label. Other scenarios
            // keep an empty bucket.
            if (keyRateScenario)
            {
                if (string.IsNullOrWhiteSpace(request.KeyRateBucket) || !baseRun.KeyRateBuckets.Any(x => x.Name.Equals(request.KeyRateBucket, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException($"Selected key-rate bucket '{request.KeyRateBucket}' does not exist in the current run.");
                }
                bucket = request.KeyRateBucket;
            }
            // The key-rate shock is given in basis points and must be a positive finite number.
            double? generatedBasisPointShock = keyRateScenario ? Math.Abs(request.KeyRateShockBp ?? 1d) : null;
            // A missing shock defaults to 1 bp, and Math.Abs turns -25 into 25, so only zero, NaN
            // or infinity reach the throw. Non-key-rate scenarios leave the shock null and skip
            // the check.
            if (keyRateScenario && (!generatedBasisPointShock.HasValue || !double.IsFinite(generatedBasisPointShock.Value) || generatedBasisPointShock.Value <= 0d))
            {
                throw new InvalidDataException($"Key-rate sensitivity shock for bucket '{bucket}' must be a positive finite number of basis points.");
            }
            string name = SensitivityScenarioDisplay(baseRun, scenario, generatedBasisPointShock);
            // Key-rate labels append the bucket, for example "name / 10Y", and the same label
            // prefixes any error recorded for this scenario.
            progress?.Report(new SensitivityProgress(i, total, keyRateScenario ? $"{name} / {bucket}" : name));

            CalculationPackage package2;
            RunModel scenarioRun;
            // A requested Base scenario reuses the base package and run instead of recalculating,
            // so every line shows a zero change.
            if (scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
            {
                package2 = basePackage;
                scenarioRun = baseRun;
            }
            else
            {
                // Any exception except cancellation and out-of-memory is logged under the
                // scenario's label. The scenario then produces no lines and no summary row, but
                // later scenarios still run.
                try
                {
                    package2 = CalculateScenarioPackage(baseRun, scenario, bucket, originalSolvedSpreads, generatedBasisPointShock, basePackage.Summary, true, basePackage);
                }
                catch (Exception ex) when (ex is not OperationCanceledException && ex is not OutOfMemoryException)
                {
                    package.Errors.Add($"{(keyRateScenario ? $"{name} / {bucket}" : name)}: {ex.Message}");
                    continue;
                }
                // The scenario package may carry its own run, which is used below for FX
                // conversion of other liabilities; baseRun is the fallback, and the reference on
                // the package is cleared once it has been taken.
                scenarioRun = package2.ScenarioRun ?? baseRun;
                package2.ScenarioRun = null;
            }

            // The scenario lookups follow the same keying and duplicate rules as the Base ones.
            Dictionary<string, AssetResult> scenarioAssets = package2.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, LiabilityResult> scenarioLiabilities = package2.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DerivativeResult> scenarioDerivatives = package2.Derivatives.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SecuritiesFinancingTransactionResult> scenarioSft = package2.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);

            // Look-through-only assets get no line. The base value is the base result, or else the
            // effective market value converted at base FX. The scenario value falls back to the
            // base value when the scenario has no result for that id, which yields a zero change.
            foreach (AssetInput asset in baseRun.Assets.Where(x => !x.LookThroughOnly))
            {
                double baseValue = baseAssets.TryGetValue(asset.Id, out AssetResult? br) ? br.BaseValue : EffectiveMarketValue(asset) * FxConverter.Rate(baseRun, asset.Currency, baseRun.ReportingCurrency);
                double scenarioValue = scenarioAssets.TryGetValue(asset.Id, out AssetResult? sr) ? sr.BaseValue : baseValue;
                package.Lines.Add(new SensitivityLineResult { OwnerType = "Asset", OwnerId = asset.Id, Name = asset.Name, Category = asset.AssetClass, Scenario = name, KeyRateBucket = bucket, BaseValue = baseValue, ScenarioValue = scenarioValue });
            }

            // Liabilities follow the same fallback chain, using the input's BaseBel when the base
            // package has no result for the id.
            foreach (LiabilityInput liability in baseRun.Liabilities)
            {
                double baseValue = baseLiabilities.TryGetValue(liability.Id, out LiabilityResult? br) ? br.BaseBel : liability.BaseBel;
                double scenarioValue = scenarioLiabilities.TryGetValue(liability.Id, out LiabilityResult? sr) ? sr.BaseBel : baseValue;
                package.Lines.Add(new SensitivityLineResult { OwnerType = "Liability", OwnerId = liability.Id, Name = liability.Name, Category = liability.LiabilityClass, Scenario = name, KeyRateBucket = bucket, BaseValue = baseValue, ScenarioValue = scenarioValue });
            }

            // Other liabilities have no result objects; both sides convert the same input amount,
            // so they differ only through the rate. For example, amount 100 at a base rate of 1.10
            // and a scenario rate of 1.21 gives 110 and 121.
            foreach (OtherLiabilityInput other in baseRun.OtherLiabilities)
            {
                package.Lines.Add(new SensitivityLineResult { OwnerType = "Other liability", OwnerId = other.Id, Name = other.Name, Category = other.Category, Scenario = name, KeyRateBucket = bucket, BaseValue = other.Amount * FxConverter.Rate(baseRun, other.Currency, baseRun.ReportingCurrency), ScenarioValue = other.Amount * FxConverter.Rate(scenarioRun, other.Currency, scenarioRun.ReportingCurrency) });
            }

            // This case-insensitive id set guarantees one line per derivative id across both
            // loops; a repeated register id after the first is dropped.
            HashSet<string> addedDerivativeIds = new(StringComparer.OrdinalIgnoreCase);
            foreach (DerivativeInput derivative in baseRun.Derivatives)
            {
                if (!addedDerivativeIds.Add(derivative.Id))
                {
                    continue;
                }
                double baseValue = baseDerivatives.TryGetValue(derivative.Id, out DerivativeResult? br) ? br.BaseValue : derivative.CurrentMtmBase;
                double scenarioValue = scenarioDerivatives.TryGetValue(derivative.Id, out DerivativeResult? sr) ? sr.BaseValue : baseValue;
                package.Lines.Add(new SensitivityLineResult { OwnerType = "Derivative", OwnerId = derivative.Id, Name = derivative.Name, Category = derivative.DerivativeType, Scenario = name, KeyRateBucket = bucket, BaseValue = baseValue, ScenarioValue = scenarioValue });
            }
            // This second pass adds result ids that are not register inputs, walking base results
            // before scenario results. An id found on only one side gets 0 on the other: a hedge
            // valued 5 only in the scenario yields base 0 and scenario 5.
            foreach (DerivativeResult hedge in baseDerivatives.Values.Concat(scenarioDerivatives.Values))
            {
                // Internal FX-overlay hedge rows are engine-owned outputs, not register inputs, yet their present
                // value must appear in the Base and shocked sensitivity lines.
                if (!addedDerivativeIds.Add(hedge.Id))
                {
                    continue;
                }
                double baseValue = baseDerivatives.TryGetValue(hedge.Id, out DerivativeResult? br) ? br.BaseValue : 0d;
                double scenarioValue = scenarioDerivatives.TryGetValue(hedge.Id, out DerivativeResult? sr) ? sr.BaseValue : 0d;
                package.Lines.Add(new SensitivityLineResult
                {
                    OwnerType = "Derivative",
                    OwnerId = hedge.Id,
                    Name = hedge.Name,
                    Category = string.IsNullOrWhiteSpace(hedge.DerivativeType) ? "FX overlay hedge" : hedge.DerivativeType + " (FX overlay hedge)",
                    Scenario = name,
                    KeyRateBucket = bucket,
                    BaseValue = baseValue,
                    ScenarioValue = scenarioValue
                });
            }

            // The SFT base fallback is the carrying value at base FX only when
            // UseCurrentCarryingValue is set, otherwise zero. The scenario value falls back to the
            // base value.
            foreach (SecuritiesFinancingTransactionInput sft in baseRun.SecuritiesFinancingTransactions)
            {
                double baseFallback = sft.UseCurrentCarryingValue ? sft.CurrentCarryingValueLocal * FxConverter.Rate(baseRun, sft.Currency, baseRun.ReportingCurrency) : 0d;
                double baseValue = baseSft.TryGetValue(sft.Id, out SecuritiesFinancingTransactionResult? br) ? br.BaseValue : baseFallback;
                double scenarioValue = scenarioSft.TryGetValue(sft.Id, out SecuritiesFinancingTransactionResult? sr) ? sr.BaseValue : baseValue;
                package.Lines.Add(new SensitivityLineResult { OwnerType = "Securities financing", OwnerId = sft.Id, Name = sft.Name, Category = sft.TransactionType, Scenario = name, KeyRateBucket = bucket, BaseValue = baseValue, ScenarioValue = scenarioValue });
            }

            // Both VA figures stay zero when Solvency II is off or when no VA input exists for the
            // reporting currency, which makes the change column zero too.
            double baseVaBp = 0d;
            double scenarioVaBp = 0d;
            if (solvencyIi)
            {
                // Volatility Adjustment change is measured for the reporting currency against the Base anchor,
                // using the scenario's spread shock.
                VolatilityAdjustmentInput? va = VolatilityAdjustmentEngine.ForCurrency(baseRun, baseRun.ReportingCurrency);
                baseVaBp = va == null
                    ? 0d
                    : VolatilityAdjustmentEngine.BaseAnchorVaBp(baseRun, va);
                List<TailoredMarketStressComponentInput>? vaTailoredComponents = null;
                // For tailored scenarios, only tailored market stress components whose StressId
                // matches the scenario's tailored id, ignoring case, feed the spread shock. Other
                // scenarios pass null.
                if (CashflowScenarios.IsTailored(scenario))
                {
                    string vaTailoredId = CashflowScenarios.TailoredId(scenario);
                    vaTailoredComponents = baseRun.TailoredMarketStressComponents.Where(x => x.StressId.Equals(vaTailoredId, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                SpreadShockVector gateShock = VolatilityAdjustmentEngine.SpreadShock(baseRun, scenario, vaTailoredComponents);
                scenarioVaBp = va == null
                    ? 0d
                    : VolatilityAdjustmentEngine.ScenarioVaBp(baseRun, va, gateShock);
            }

            // Solvency II-only fields are zeroed, and ScenarioScrMethod is left empty, when
            // Solvency II is off. Asset, liability and valuation net asset totals always come from
            // the scenario package. BaseScr comes from the base package, so each row carries its
            // own reference SCR.
            var line = new SensitivityScenarioResult
            {
                Scenario = name,
                KeyRateBucket = bucket,
                PhysicalAssets = package2.Summary.PhysicalAssets,
                DerivativeAssets = package2.Summary.DerivativeAssets,
                FinancingAssets = package2.Summary.FinancingAssets,
                ReinsuranceRecoverables = package2.Summary.ReinsuranceRecoverables,
                TotalAssets = package2.Summary.TotalAssets,
                BestEstimateLiabilities = package2.Summary.BestEstimateLiabilities,
                RiskMargin = solvencyIi ? package2.Summary.RiskMargin : 0d,
                MatchingAdjustmentChangeBp = solvencyIi ? package2.Summary.MatchingAdjustmentScenarioChangeBp : 0d,
                MatchingAdjustmentSpreadOffset = solvencyIi ? package2.Summary.MatchingAdjustmentSpreadOffset : 0d,
                OtherLiabilities = package2.Summary.OtherLiabilities,
                SolvencyIiCalculated = solvencyIi,
                HasEffectiveSolvencyRatio = package2.Summary.HasEffectiveSolvencyRatio,
                DerivativeLiabilities = package2.Summary.DerivativeLiabilities,
                FinancingLiabilities = package2.Summary.FinancingLiabilities,
                TransitionalTechnicalProvisionsDeduction = solvencyIi ? package2.Summary.TransitionalTechnicalProvisionsDeduction : 0d,
                OtherOwnFundsAdjustment = solvencyIi ? package2.Summary.OtherOwnFundsAdjustment : 0d,
                ValuationNetAssetsChange = package2.Summary.ValuationNetAssets - baseValuationNetAssets,
                OwnFundsChange = solvencyIi ? package2.Summary.OwnFundsProxy - baseOwnFundsProxy : 0d,
                BaseScr = solvencyIi ? basePackage.Summary.TotalScr : 0d,
                ScenarioTotalScr = solvencyIi ? package2.Summary.TotalScr : 0d,
                ScenarioBasicScr = solvencyIi ? package2.Summary.BasicScr : 0d,
                ScenarioMarketScr = solvencyIi ? package2.Summary.MarketScr : 0d,
                ScenarioOperationalRisk = solvencyIi ? package2.Summary.OperationalRisk : 0d,
                ScenarioLacTp = solvencyIi ? package2.Summary.LacTp : 0d,
                ScenarioLacDt = solvencyIi ? package2.Summary.LacDt : 0d,
                ScenarioScrMethod = solvencyIi ? package2.Summary.ScenarioScrMethod : string.Empty,
                VolatilityAdjustmentBp = scenarioVaBp,
                VolatilityAdjustmentChangeBp = scenarioVaBp - baseVaBp,
                // Scenarios without an FX overlay report zeros.
                FxOverlayTargetHedgeBase = package2.FxOverlay?.TotalTargetHedgeBase ?? 0d,
                FxOverlayActualHedgeBase = package2.FxOverlay?.TotalAllocatedActualHedgeBase ?? 0d,
                FxOverlaySyntheticTopUpBase = package2.FxOverlay?.TotalSyntheticTopUpBase ?? 0d,
                FxOverlayResidualExposureBase = package2.FxOverlay?.TotalResidualExposureBase ?? 0d,
                FxOverlayInitialTransactionCostBase = package2.FxOverlay?.InitialTransactionCostBase ?? 0d
            };
            // The parallel shock is scaled by 10,000 into basis points, so 0.01 becomes 100. Zero
            // or negative shocks pass null as the rate rise.
            double parallelShock = ParallelShockDecimal(scenario);
            double? rateRiseBp = parallelShock > 0d ? parallelShock * 10000d : null;
            // The collateral stress compares the base and scenario packages, and its outputs are
            // copied onto the row after it is built.
            CollateralCallStress.Result collateral = CollateralCallStress.Calculate(baseRun, basePackage, package2, rateRiseBp);
            line.CollateralStressApplies = collateral.Applies;
            line.CollateralCallDerivatives = collateral.DerivativeCalls;
            line.CollateralCallFinancing = collateral.FinancingCalls;
            line.CollateralCallFunds = collateral.FundCalls;
            line.LiquidAssets = collateral.LiquidAssets;
            line.RateRiseCoveredBp = collateral.RateRiseCoveredBp;
            // Valuation-regime sensitivity rides on every routine sensitivity row.
            ApplyRegimeSensitivity(line, baseRun, basePackage, package2);
            package.Scenarios.Add(line);
        }

        // Skipped scenarios still count toward total, so this closing report can read total of
        // total even when fewer rows were added.
        progress?.Report(new SensitivityProgress(total, total, string.Empty));
        return package;
    }
}
