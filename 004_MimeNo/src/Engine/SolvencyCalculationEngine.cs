/*
 * Runs a solvency calculation for a run model and hands the result to the other regulatory regimes
 * and the asset cashflow projection. A base-scenario request is one calculation. Any other
 * scenario first calculates a deep-cloned base copy, whose summary and solved asset spreads then
 * drive the scenario calculation. Each other regime check, then build a basis through
 * OtherRegimesBasis and delegate to that regime's calculator field. Every full calculation runs
 * inside the FX overlay bridge: prepare the input, calculate, attach the result, and clean up in a
 * finally block. The cashflow projection writes solved spreads back onto the assets of the run it
 * is given.
 */
using MimeNo.Engine.Bermuda;
using MimeNo.Engine.SandP;
using MimeNo.Engine.Switzerland;
using MimeNo.Core.Engine;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    public CalculationPackage Calculate(RunModel run, Action<int, int>? assetProgress = null)
    {
        // The gate check runs before any cloning, scenario resolution or FX overlay preparation.
        CalculationGate.Enforce(run);
        // The key-rate bucket is resolved only for key-rate scenarios; every other scenario
        // carries an empty bucket, so summaries never show a stale bucket.
        var scenario = NormalizeScenario(run, run.ActiveScenario); var bucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        // The base scenario needs no reference run: one overlay-wrapped core calculation with a
        // null capital reference, after which the summary labels are forced to "Base" with an
        // empty bucket whatever casing the scenario came in.
        if (scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)) { var basePkg = CalculateWithFxOverlay(run, () => CalculateCore(run, null, assetProgress)); basePkg.Summary.ActiveScenario = "Base"; basePkg.Summary.ActiveKeyRateBucket = string.Empty; return basePkg; }
        // The base pass works on a deep clone so that resetting the scenario fields to Base does
        // not overwrite the caller's active scenario and bucket.
        var baseReferenceRun = DeepClone(run); baseReferenceRun.ActiveScenario = "Base"; baseReferenceRun.ActiveKeyRateBucket = string.Empty;
        var basePackage = CalculateWithFxOverlay(baseReferenceRun, () => CalculateCore(baseReferenceRun, null, assetProgress));
        // The base summary becomes the scenario's capital reference. The solved spreads combine
        // the base package's assets with any look-through-only assets it lacks.
        var baseReference = basePackage.Summary; var baseSolvedSpreads = BuildBaseScenarioSolvedSpreads(baseReferenceRun, basePackage);
        // Asset progress is reported only during the base pass. keepScenarioRun attaches the
        // prepared scenario run to the returned package.
        return CalculateScenarioPackage(run, scenario, bucket, baseSolvedSpreads, baseCapitalReference: baseReference, keepScenarioRun: true, basePackage: basePackage);
    }

    /// <summary>
    /// Every per-regime entry point follows this shape: both arguments must be non-null, the basis
    /// is built with projectionOptimized false, and the result is whatever the regime calculator
    /// returns for that basis.
    /// </summary>
    public BermudaBscrCalculationPackage CalculateBermudaBscr(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _bermuda.Calculate(basisRun, basisShared);
    }

    public MimeNo.Models.LicatCalculationPackage CalculateLicat(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _licat.Calculate(basisRun, basisShared);
    }

    public MctCalculationPackage CalculateMct(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _mct.Calculate(basisRun, basisShared);
    }

    public CrossCalculationPackage CalculateCross(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _cross.Calculate(basisRun, basisShared);
    }

    public LagicCalculationPackage CalculateLagic(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _lagic.Calculate(basisRun, basisShared);
    }

    public HkRbcCalculationPackage CalculateHkRbc(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _hkRbc.Calculate(basisRun, basisShared);
    }

    public SgRbcCalculationPackage CalculateSgRbc(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _sgRbc.Calculate(basisRun, basisShared);
    }

    public SamCalculationPackage CalculateSam(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _sam.Calculate(basisRun, basisShared);
    }

    public SandPCalculationPackage CalculateSandP(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        // The callback captures the caller's run and shared package, not the basis pair, so enable
        // flags and ratios come from the original inputs while the S&P figures use the basis.
        return _sandP.Calculate(basisRun, basisShared,
            domicile => DomicileRegulatoryRatio(run, shared, domicile));
    }

    /// <summary>
    /// Scenario-fan variant: S&P capital quality follows the regulatory ratio of
    /// the supplied regulatory package (the scenario's own package) rather than
    /// of the shared package.
    /// </summary>
    public SandPCalculationPackage CalculateSandP(RunModel run, CalculationPackage shared,
        CalculationPackage regulatory)
    {
        // The three null checks fail fast before any basis is built, so a missing regulatory
        // package never reaches the S&P calculator.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(regulatory);
        // The basis still comes from the shared package. Only the regulatory ratio callback
        // switches to the supplied scenario package.
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _sandP.Calculate(basisRun, basisShared,
            domicile => DomicileRegulatoryRatio(run, regulatory, domicile));
    }

    /// <summary>
    /// Regulatory ratio lookup by domicile for the S&P prescribed-regulation
    /// supplement: the domicile regime's own calculated ratio. European Union,
    /// EEA, United Kingdom and Gibraltar measure Solvency II; the other listed
    /// domiciles their own regimes. An unlisted domicile yields null. Shared by
    /// both CalculateSandP overloads.
    /// </summary>
    public static SandPRegulatoryRatio? DomicileRegulatoryRatio(
        RunModel run, CalculationPackage package, string domicile)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        // The domicile is normalised before matching, so a null domicile becomes an empty string,
        // and " gb " becomes "GB" and selects Solvency II.
        var iso = (domicile ?? string.Empty).Trim().ToUpperInvariant();
        // For these domiciles the ratio comes from the main summary's effective solvency ratio,
        // gated by the Solvency II switch and HasEffectiveSolvencyRatio.
        if (SandPCountries.EuropeanUnion.Contains(iso) || iso is "IS" or "LI" or "NO" or "GB" or "GI")
            return Ratio("Solvency II", IsSolvencyIiEnabled(run),
                package.Summary.HasEffectiveSolvencyRatio,
                package.Summary.EffectiveSolvencyRatio);
        // Each remaining domicile reads its own regime's summary. For Bermuda, "calculated" means
        // any status other than NotCalculated. For Canada, the ?? falls back to MCT whenever the
        // LICAT Ratio call returns null, whether LICAT is switched off, not calculated or not
        // finite.
        return iso switch
        {
            "JP" => Ratio("Japan ESR", IsJapanEsrEnabled(run), package.JapanEsr.Summary.Calculated, package.JapanEsr.Summary.DisplayCapitalRatio),
            "KR" => Ratio("Korea K-ICS", IsKoreaKicsEnabled(run), package.KoreaKics.Summary.Calculated, package.KoreaKics.Summary.DisplayCapitalRatio),
            "TW" => Ratio("Taiwan TW-ICS", IsTaiwanIcsEnabled(run), package.TaiwanIcs.Summary.Calculated, package.TaiwanIcs.Summary.DisplayCapitalRatio),
            "BM" => Ratio("Bermuda BSCR", IsBermudaBscrEnabled(run), package.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated, package.BermudaBscr.Summary.SolvencyRatio),
            "US" => Ratio("US NAIC RBC", IsNaicRbcEnabled(run), package.NaicRiskBasedCapital.Summary.Calculated, package.NaicRiskBasedCapital.Summary.TotalAdjustedCapitalRatio),
            // Canada: LICAT takes precedence; MCT is the fallback.
            "CA" => Ratio("Canada LICAT", IsLicatEnabled(run), package.Licat.Summary.Calculated, package.Licat.Summary.TotalRatio)
                ?? Ratio("Canada MCT", IsMctEnabled(run), package.Mct.Summary.Calculated, package.Mct.Summary.MctRatio),
            "CN" => Ratio("China C-ROSS", IsCrossEnabled(run), package.Cross.Summary.Calculated, package.Cross.Summary.ComprehensiveRatio),
            "AU" => Ratio("Australia LAGIC", IsLagicEnabled(run), package.Lagic.Summary.Calculated, package.Lagic.Summary.PcaCoverage),
            "HK" => Ratio("Hong Kong RBC", IsHkRbcEnabled(run), package.HkRbc.Summary.Calculated, package.HkRbc.Summary.SolvencyRatio),
            "SG" => Ratio("Singapore RBC 2", IsSgRbcEnabled(run), package.SgRbc.Summary.Calculated, package.SgRbc.Summary.CapitalAdequacyRatio),
            // Switzerland: the Swiss Solvency Test ratio.
            "CH" => Ratio("Swiss SST", IsSstEnabled(run), package.Sst.Summary.Calculated, package.Sst.Summary.SstRatio),
            "ZA" => Ratio("South Africa SAM", IsSamEnabled(run), package.Sam.Summary.Calculated, package.Sam.Summary.ScrCoverRatio),
            _ => null,
        };
    }

    /// <summary>
    /// A regime's ratio for the S&P supplement: null unless the regime is switched on, its result
    /// was calculated and the ratio is a finite number.
    /// </summary>
    private static SandPRegulatoryRatio? Ratio(string regime, bool enabled, bool calculated, double? ratio)
        => enabled && calculated && ratio is { } value && double.IsFinite(value) ? new SandPRegulatoryRatio(regime, value) : null;

    /// <summary>
    /// Unlike CalculateSstCached, this path always calculates afresh and never consults the result
    /// memo. A null simulation count is passed through unchanged.
    /// </summary>
    public SstCalculationPackage CalculateSst(RunModel run, CalculationPackage shared, int? simulations = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        var (basisRun, basisShared) = OtherRegimesBasis(run, shared, projectionOptimized: false);
        return _sst.Calculate(basisRun, basisShared, simulations);
    }

    /// <summary>
    /// SST through the in-process result memo: a calculation over an input and
    /// simulation budget already seen (keyed by
    /// <see cref="Switzerland.SstResultCache.Key"/>) returns the cached package
    /// instead of recalculating; otherwise the result is calculated and stored.
    /// </summary>
    private SstCalculationPackage CalculateSstCached(RunModel run, CalculationPackage shared, int? simulations, bool projectionOptimized)
    {
        // The key includes the mode label, so a projection result and a full result for the same
        // run and budget are stored under different keys.
        var key = Switzerland.SstResultCache.Key(run, simulations, projectionOptimized ? "projection" : "full");
        var cached = Switzerland.SstResultCache.Get(key);
        if (cached is not null)
            return cached;
        // On a miss the calculation runs on the arguments as given, with no OtherRegimesBasis
        // step, and the result is stored under the key built above.
        var package = _sst.Calculate(run, shared, simulations);
        Switzerland.SstResultCache.Add(key, package);
        return package;
    }

    // A scenario-fan simulation override, when set, takes precedence; otherwise
    // a full calculation uses the engine's own default and a projection the
    // scenario simulation budget.
    private static int? SstSimulations(RunModel run, bool projectionOptimized)
    {
        // An override wins in both modes: an override of 5000 returns 5000 even for a full
        // calculation.
        if (SstSimulationOverride.Value is { } overridden)
            return overridden;
        // A full calculation without an override returns null and leaves the simulation count to
        // the SST calculator.
        if (!projectionOptimized)
            return null;
        return SstScenarioSimulations(run);
    }

    /// <summary>
    /// The projection's Swiss SST simulation budget: the configured scenario
    /// simulation count when positive, otherwise 20 000.
    /// </summary>
    public static int SstScenarioSimulations(RunModel run)
    {
        // A missing Sst section or missing Settings yields null through the null-conditional
        // chain.
        var configured = run.Sst?.Settings?.ScenarioSimulations;
        // Only a positive count is used: 50000 stays 50000, while null, 0 or -1 all give 20000.
        return configured is > 0 ? configured.Value : 20000;
    }

    /// <summary>
    /// Full package calculate under the FX presentation overlay: the overlay input
    /// is prepared around the calculation, its result attached to the package,
    /// and the input always cleaned up.
    /// </summary>
    private static CalculationPackage CalculateWithFxOverlay(RunModel run, Func<CalculationPackage> calculation)
    {
        // The input is prepared before the delegate runs because the calculation inside it reads
        // the prepared overlay input from the same run.
        FxOverlayRuntimeBridge.PrepareCalculationInput(run);
        try
        {
            var package = calculation();
            // The result is attached only when the calculation returns. An exception skips
            // attachment but still reaches the cleanup.
            FxOverlayRuntimeBridge.AttachResult(run, package);
            return package;
        }
        finally
        {
            // Cleanup runs on success and failure alike, so a failed calculation does not leave
            // prepared overlay input on the run.
            FxOverlayRuntimeBridge.CleanupCalculationInput(run);
        }
    }

    /// <summary>
    /// A non-null base capital reference is required here. The calculation uses projectionOptimized
    /// true and runs on a clone, so the caller's projected run keeps its scenario fields.
    /// </summary>
    public CalculationPackage CalculateProjectedBaseState(RunModel projectedRun, CalculationSummary baseCapitalReference, Action<int, int>? assetProgress = null)
    {
        ArgumentNullException.ThrowIfNull(projectedRun);
        ArgumentNullException.ThrowIfNull(baseCapitalReference);
        var baseRun = DeepClone(projectedRun);
        baseRun.ActiveScenario = "Base";
        baseRun.ActiveKeyRateBucket = string.Empty;
        FxOverlayRuntimeBridge.PrepareCalculationInput(baseRun);
        try
        {
            // Unlike the in-place variant, no phase or liability progress is reported, and
            // regime-failure containment is left at CalculateCore's default.
            var package = CalculateCore(baseRun, baseCapitalReference, assetProgress, projectionOptimized: true);
            // The result is attached before the labels are set, and the labels are forced to Base
            // with an empty bucket.
            FxOverlayRuntimeBridge.AttachResult(baseRun, package);
            package.Summary.ActiveScenario = "Base";
            package.Summary.ActiveKeyRateBucket = string.Empty;
            return package;
        }
        finally
        {
            FxOverlayRuntimeBridge.CleanupCalculationInput(baseRun);
        }
    }

    /// <summary>
    /// Same calculation as <see cref="CalculateProjectedBaseState"/> but mutates the
    /// supplied run in place instead of deep-cloning it. Saves the per-period clone
    /// on the parallel-period hot loop; caller must not pass a run shared with
    /// another thread.
    /// </summary>
    internal CalculationPackage CalculateProjectedBaseStateInPlace(RunModel projectedRun, CalculationSummary baseCapitalReference, Action<int, int>? assetProgress = null, Action<string>? phaseProgress = null, Action<int, int, string>? liabilityProgress = null)
    {
        ArgumentNullException.ThrowIfNull(projectedRun);
        ArgumentNullException.ThrowIfNull(baseCapitalReference);
        // The caller's run is overwritten, and it stays set to Base with an empty bucket after
        // return.
        projectedRun.ActiveScenario = "Base";
        projectedRun.ActiveKeyRateBucket = string.Empty;
        FxOverlayRuntimeBridge.PrepareCalculationInput(projectedRun);
        try
        {
            // containRegimeFailures is passed as true on this path, together with the phase and
            // liability progress callbacks.
            var package = CalculateCore(projectedRun, baseCapitalReference, assetProgress, projectionOptimized: true, phaseProgress, liabilityProgress, containRegimeFailures: true);
            // The result is attached to the same run that was prepared, which is the one later
            // cleaned up in the finally block.
            FxOverlayRuntimeBridge.AttachResult(projectedRun, package);
            package.Summary.ActiveScenario = "Base";
            package.Summary.ActiveKeyRateBucket = string.Empty;
            return package;
        }
        finally
        {
            FxOverlayRuntimeBridge.CleanupCalculationInput(projectedRun);
        }
    }

    private CalculationPackage CalculateScenarioPackage(RunModel run, string scenario, string bucket, IReadOnlyDictionary<string, double> solvedSpreads, double? keyRateShockBpOverride = null, CalculationSummary? baseCapitalReference = null, bool keepScenarioRun = false, CalculationPackage? basePackage = null)
    {
        // The overlay input is prepared, attached and cleaned up on the original run, not on the
        // prepared scenario run.
        FxOverlayRuntimeBridge.PrepareCalculationInput(run);
        CalculationPackage package;
        try
        {
            // Scenario preparation sits inside the try, so the overlay cleanup still runs if
            // preparation throws.
            var scenarioRun = PrepareScenarioRun(run, scenario, bucket, solvedSpreads, keyRateShockBpOverride, basePackage);
            package = CalculateCore(scenarioRun, baseCapitalReference);
            FxOverlayRuntimeBridge.AttachResult(run, package);
            // The scenario run is kept only on request. Otherwise the package does not reference
            // it.
            if (keepScenarioRun)
                package.ScenarioRun = scenarioRun;
        }
        finally
        {
            // After cleanup the labels are set only when the calculation succeeded, because an
            // exception leaves the method before them.
            FxOverlayRuntimeBridge.CleanupCalculationInput(run);
        }
        package.Summary.ActiveScenario = scenario;
        package.Summary.ActiveKeyRateBucket = bucket;
        return package;
    }

    public RunModel PrepareBaseValuationRun(RunModel run)
    {
        // The clone keeps the caller's run unchanged. The returned copy is the input
        // BuildPreparedBaseAssetCashflowProjection expects.
        var baseRun = DeepClone(run);
        baseRun.ActiveScenario = "Base";
        baseRun.ActiveKeyRateBucket = string.Empty;
        return baseRun;
    }

    public AssetCashflowProjectionPackage BuildAssetCashflowProjection(RunModel run,
        IReadOnlyDictionary<string, AssetResult>? precomputedResults = null,
        bool includeLookThroughOnly = true,
        Action<int, int>? assetProgress = null,
        bool throwOnError = true)
    {
        ArgumentNullException.ThrowIfNull(run);
        var scenario = NormalizeScenario(run, run.ActiveScenario);
        // The scenario and bucket are resolved the same way as in Calculate, so a non-key-rate
        // scenario projects with an empty bucket.
        var bucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        return BuildAssetCashflowProjectionCore(
            PrepareScenarioRun(run, scenario, bucket), scenario, bucket,
            precomputedResults, includeLookThroughOnly, assetProgress, assetStageProgress: null, throwOnError);
    }

    /// <summary>
    /// Base-scenario asset cashflows built directly from a run already prepared by
    /// <see cref="PrepareBaseValuationRun"/>, skipping the scenario preparation that
    /// <see cref="BuildAssetCashflowProjection"/> performs. The prepared run's
    /// assets are reconciled and their solved spreads written back during the build.
    /// </summary>
    internal AssetCashflowProjectionPackage BuildPreparedBaseAssetCashflowProjection(RunModel preparedBaseRun,
        IReadOnlyDictionary<string, AssetResult>? precomputedResults = null,
        bool includeLookThroughOnly = true,
        Action<int, int>? assetProgress = null,
        Action<int, int, string>? assetStageProgress = null)
    {
        // The scenario is fixed to Base with an empty bucket and is not re-resolved. The run must
        // already be prepared, because its assets are changed during the build.
        ArgumentNullException.ThrowIfNull(preparedBaseRun);
        return BuildAssetCashflowProjectionCore(
            preparedBaseRun, "Base", string.Empty,
            precomputedResults, includeLookThroughOnly, assetProgress, assetStageProgress);
    }

    private static AssetCashflowProjectionPackage BuildAssetCashflowProjectionCore(RunModel prepared, string scenario, string bucket,
        IReadOnlyDictionary<string, AssetResult>? precomputedResults, bool includeLookThroughOnly,
        Action<int, int>? assetProgress, Action<int, int, string>? assetStageProgress, bool throwOnError = true)
    {
        // The curve set and spread calculator are built once and shared by every asset in the
        // loop.
        var curves = new CurveSet(prepared.Curves);
        var spreadRiskCalculator = new SpreadRiskCalculator(prepared.SpreadParameters);
        var package = new AssetCashflowProjectionPackage { ValuationDate = prepared.ValuationDate.Date, ReportingCurrency = prepared.ReportingCurrency, Scenario = scenario, KeyRateBucket = bucket };
        // With includeLookThroughOnly false, look-through-only assets are dropped before counting,
        // so progress totals count only the projected set.
        var assets = prepared.Assets.Where(x => includeLookThroughOnly || !x.LookThroughOnly).ToList();
        var totalAssets = assets.Count;
        ReportAssetProgress(assetProgress, 0, totalAssets);
        // Stage progress is throttled to the first, last, and every interval-th
        // asset; the numeric progress reported below remains per-asset.
        var progressInterval = Math.Max(1, totalAssets / 200);
        var progressIndex = 0;
        foreach (var asset in assets)
        {
            var assetProgressNumber = progressIndex + 1;
            if (assetStageProgress is not null &&
                (assetProgressNumber == 1 || assetProgressNumber == totalAssets || assetProgressNumber % progressInterval == 0))
                assetStageProgress(assetProgressNumber, totalAssets, asset.Id + " (" + asset.Name + ")");
            try
            {
                // Reconciliation runs on each asset against the prepared run before its spread is
                // read.
                FixedIncomeQuoteEngine.ReconcileInPlace(asset, prepared.ValuationDate, prepared);
                // Funds, and assets that are neither rate-sensitive nor fixed-income model assets,
                // keep their current valuation spread unchanged.
                var solvedSpread = asset.ValuationSpread;
                if (!asset.IsFund && (asset.InterestRateSensitive || IsFixedIncomeModelAsset(asset)))
                {
                    // A precomputed result for the asset id is used in preference to solving the
                    // spread again.
                    if (precomputedResults is not null && precomputedResults.TryGetValue(asset.Id, out var precomputed))
                        solvedSpread = precomputed.SolvedValuationSpread;
                    else
                        solvedSpread = CalculateAsset(prepared, asset, curves, spreadRiskCalculator, skipNonEssentialAnalytics: true).SolvedValuationSpread;
                    // The solved spread is written back with auto-calibration switched off, so the
                    // prepared run's asset carries the spread used for its cashflows.
                    asset.ValuationSpread = solvedSpread;
                    asset.AutoCalibrateSpread = false;
                }
                // The spread passed here is the solved one for eligible assets and the existing
                // one for all others. The source label reports an explicit schedule, the
                // generating engine, or no contractual cashflows when the list is empty.
                var datedCashflows = ResolveDatedBaseAssetCashflows(prepared, asset, curves, solvedSpread);
                package.Assets.Add(new AssetCashflowSeries
                {
                    Asset = asset,
                    FxRateToReportingCurrency = FxConverter.Rate(prepared, asset.Currency, prepared.ReportingCurrency),
                    CashflowSource = UsesExplicitCashflows(asset.ValuationCashflowSource) ? "Explicit schedule" : datedCashflows.Count > 0 ? GeneratedAssetEngineLabel(asset) : "No projected contractual cashflows",
                    Cashflows    = datedCashflows,
                });
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && throwOnError)
            {
                // With throwOnError set, any failure except OutOfMemoryException is rethrown with
                // the asset id and name, keeping the original as the inner exception.
                // OutOfMemoryException is never caught by either clause.
                throw new InvalidDataException($"Cashflow projection failed for asset '{asset.Id}' ({asset.Name}). {ex.Message}", ex);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Without throwOnError an asset that fails to project is left out of the package.
            }
            // Numeric progress advances after an asset succeeds, or is left out; with throwOnError
            // a failure throws out of the loop.
            progressIndex++;
            // Progress counts assets that were handled, including those left out, so the last
            // report equals totalAssets when the loop completes.
            ReportAssetProgress(assetProgress, progressIndex, totalAssets);
        }
        return package;
    }

    public RunModel PrepareScenarioRun(RunModel run)
    {
        // Unlike BuildAssetCashflowProjection, this overload passes the active bucket through as
        // it stands, without key-rate resolution.
        return PrepareScenarioRun(run, NormalizeScenario(run, run.ActiveScenario), run.ActiveKeyRateBucket);
    }

    private static Dictionary<string, double> BuildBaseScenarioSolvedSpreads(RunModel baseRun, CalculationPackage basePackage)
    {
        // Ids are matched case-insensitively. Two base assets whose ids differ only by case make
        // ToDictionary throw ArgumentException.
        var solvedSpreads = basePackage.Assets.ToDictionary(x => x.Id, x => x.SolvedValuationSpread, StringComparer.OrdinalIgnoreCase);
        // Look-through-only non-fund assets may be missing from the base package's assets, so
        // their spreads are solved here against the base run.
        var lookThroughAssets = baseRun.Assets.Where(x => x.LookThroughOnly && !x.IsFund);
        var curves = new CurveSet(baseRun.Curves);
        var spreadRiskCalculator = new SpreadRiskCalculator(baseRun.SpreadParameters);

        foreach (var asset in lookThroughAssets)
        {
            // A spread already taken from the base package is kept; only missing ids are solved.
            if (!solvedSpreads.ContainsKey(asset.Id))
                solvedSpreads[asset.Id] = CalculateAsset(baseRun, asset, curves, spreadRiskCalculator, skipNonEssentialAnalytics: true).SolvedValuationSpread;
        }

        return solvedSpreads;
    }
}
