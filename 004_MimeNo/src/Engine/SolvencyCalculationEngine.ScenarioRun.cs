/*
 * Turns a run model into a prepared copy for one named or tailored scenario, and carries the
 * helpers that step needs. PrepareScenarioRun clones the run and pins asset valuation spreads and
 * derivative and SFT calibration anchors to base values. It then applies the market stress and may
 * attach scenario-linked unit data. Last, it chooses curves, inflation curves and cashflows, and
 * shifts fund NAVs, regime curves and liabilities by the risk-free move. The other members
 * generate missing regulatory up or down curves, sort tailored components into rate and non-rate
 * kinds, and turn exposures and shocks into fund factors.
 */
using System.IO;
using MimeNo.Models;
using MimeNo.Engine.CurveBuilding.Regulatory;

namespace MimeNo.Engine;


public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// solvedSpreads and basePackage let a caller reuse base results across many scenarios. When
    /// they are null, a full base calculation runs here, and that result also serves as
    /// basePackage.
    /// </summary>
    private RunModel PrepareScenarioRun(
        RunModel run,
        string scenario,
        string keyRateBucket,
        IReadOnlyDictionary<string, double>? solvedSpreads = null,
        double? keyRateShockBpOverride = null,
        CalculationPackage? basePackage = null)
    {
        // The bucket is resolved only for key-rate scenarios; every other scenario passes an empty
        // bucket to the curve and cashflow builders.
        string bucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, keyRateBucket) : string.Empty;
        var stressed = DeepClone(run);
        // The returned model always carries ActiveScenario "Base" and no bucket; the scenario
        // lives only in the curves, cashflows and asset data written below.
        stressed.ActiveScenario = "Base";
        stressed.ActiveKeyRateBucket = string.Empty;
        // "Base" (any case) returns the reset clone straight away, with no spread pinning, stress
        // or curve rebuilding.
        if (scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)) return stressed;
        // Fund values are taken from the unstressed run before any stress is applied.
        stressed.LinkedFundsAtBase = LiabilityProductModel.FundsAtBase(run);
        // Copying into a new case-insensitive dictionary lets entries be added below without
        // touching the caller's map.
        Dictionary<string, double>? spreads = solvedSpreads?.ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        // With no supplied spreads, a base calculation gives each asset's solved spread.
        // Look-through-only non-fund assets that the baseline lacks are valued one by one to fill
        // the gap.
        if (spreads is null)
        {
            var baseRun = DeepClone(run);
            baseRun.ActiveScenario = "Base";
            baseRun.ActiveKeyRateBucket = string.Empty;
            var baseline = CalculateCore(baseRun);
            basePackage ??= baseline;
            spreads = baseline.Assets.ToDictionary(x => x.Id, x => x.SolvedValuationSpread, StringComparer.OrdinalIgnoreCase);
            var scenarioCurves = new CurveSet(baseRun.Curves);
            var spreadRisk = new SpreadRiskCalculator(baseRun.SpreadParameters);
            foreach (var asset in baseRun.Assets.Where(x => x.LookThroughOnly && !x.IsFund))
                if (!spreads.ContainsKey(asset.Id))
                    spreads[asset.Id] = CalculateAsset(baseRun, asset, scenarioCurves, spreadRisk).SolvedValuationSpread;
        }
        // Quotes are reconciled first and the base spread is written after, so the pinned spread
        // is the value left on the asset. Turning off auto-calibration stops the scenario from
        // re-solving the spread to market.
        foreach (var asset in stressed.Assets)
        {
            FixedIncomeQuoteEngine.ReconcileInPlace(asset, stressed.ValuationDate, stressed);
            if (spreads.TryGetValue(asset.Id, out double solved)) asset.ValuationSpread = solved;
            asset.AutoCalibrateSpread = false;
        }
        // Anchors come from the unstressed run on its own curves and are matched to stressed items
        // by Id, case-insensitively; a duplicate Id makes ToDictionary throw.
        var baseCurvesForDerivatives = new CurveSet(run.Curves);
        var baseDerivativeAnchors = run.Derivatives.ToDictionary(
            x => x.Id,
            x => DerivativeValuation.Calculate(run, x, baseCurvesForDerivatives).CalibrationAdjustmentBase,
            StringComparer.OrdinalIgnoreCase);
        foreach (var derivative in stressed.Derivatives)
            if (baseDerivativeAnchors.TryGetValue(derivative.Id, out double baseAnchor))
            {
                derivative.CalibrationAdjustmentBase = baseAnchor;
                derivative.HasCalibrationAdjustment = true;
            }
        // SFTs get the same base anchoring as derivatives and reuse the base curve set built for
        // them.
        var baseSecFinAnchors = run.SecuritiesFinancingTransactions.ToDictionary(
            x => x.Id,
            x => SecuritiesFinancingTransactionEngine.Calculate(run, x, baseCurvesForDerivatives).CalibrationAdjustmentBase,
            StringComparer.OrdinalIgnoreCase);
        foreach (var sft in stressed.SecuritiesFinancingTransactions)
            if (baseSecFinAnchors.TryGetValue(sft.Id, out double sftAnchor))
            {
                sft.CalibrationAdjustmentBase = sftAnchor;
                sft.HasCalibrationAdjustment = true;
            }
        TailoredMarketStressInput? tailoredStress = null;
        IReadOnlyList<TailoredMarketStressComponentInput> resolvedTailoredComponents = Array.Empty<TailoredMarketStressComponentInput>();
        // Tailored scenarios are resolved and validated into components before any stress is
        // applied; named scenarios go straight to the market-stress routine.
        if (CashflowScenarios.IsTailored(scenario))
        {
            tailoredStress = ResolveTailoredStress(run, scenario);
            resolvedTailoredComponents = ValidateTailoredStressComponents(run, tailoredStress);
            ApplyTailoredMarketStressScenario(run, stressed, tailoredStress, resolvedTailoredComponents, baseCurvesForDerivatives);
        }
        else
            ApplyMarketStressScenario(run, stressed, scenario, baseCurvesForDerivatives);
        bool unitsPassThrough = PassesUnitsThrough(scenario, resolvedTailoredComponents);
        // && binds tighter than ||, so units attach when linked liabilities apply and either units
        // pass through, or rates move and the liabilities follow rates.
        if (ScenarioLinkedLiabilities.Applies(run) && (unitsPassThrough
            || MovesRiskFreeCurve(scenario, resolvedTailoredComponents) && ScenarioLinkedLiabilities.MovesWithRates(run)))
        {
            // basePackage may already have been set by the caller or by the spread step above;
            // only if both are absent is a fresh base calculation run.
            if (basePackage is null)
            {
                var baseRun = DeepClone(run);
                baseRun.ActiveScenario = "Base";
                baseRun.ActiveKeyRateBucket = string.Empty;
                basePackage = CalculateCore(baseRun);
            }
            var anchor = ScenarioLinkedLiabilities.Anchor(run, basePackage);
            // For rate-moving scenarios the anchor also gets units valued under the non-rate
            // shocks alone, kept apart from the rate effect.
            if (anchor is not null && MovesRiskFreeCurve(scenario, resolvedTailoredComponents))
            {
                anchor.NonRateScenarioUnits = NonRateScenarioUnits(run, stressed, resolvedTailoredComponents, anchor);
            }
            stressed.ScenarioLinkedUnits = anchor;
        }
        RunModel curveRun = run;
        // A key-rate override is applied to a clone, so the caller's bucket ShockBp stays as it
        // was; for example, an override of 10 sets that bucket to 10 bp only in curveRun.
        if (IsKeyRateScenario(scenario) && keyRateShockBpOverride is { } forcedMagnitude)
        {
            if (!double.IsFinite(forcedMagnitude) || forcedMagnitude <= 0)
                throw new InvalidDataException("Key-rate sensitivity shock magnitude must be a positive finite number of basis points.");
            var displayRun = DeepClone(run);
            var displayBucket = displayRun.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(bucket, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"Key-rate bucket '{bucket}' does not exist.");
            displayBucket.ShockBp = Math.Abs(forcedMagnitude);
            curveRun = displayRun;
        }
        // InterestUp and InterestDown need Up or Down curves; any that are missing are generated
        // on a copy before the curves are built.
        if (IsRegulatoryInterestScenario(scenario))
            curveRun = WithRegulatoryInterestCurves(curveRun, scenario);
        if (tailoredStress is not null)
        {
            // Tailored curves come from the components, while inflation curves and cashflows use
            // the regulatory interest scenario name derived from those components.
            stressed.Curves = BuildTailoredScenarioCurves(run, resolvedTailoredComponents);
            string curveScenario = TailoredRegulatoryInterestScenario(resolvedTailoredComponents);
            stressed.InflationCurves = BuildScenarioInflationCurves(run, curveScenario);
            stressed.Cashflows = BuildScenarioCashflowBaseline(run, curveScenario, string.Empty);
        }
        else
        {
            stressed.Curves = BuildScenarioCurves(curveRun, scenario, bucket);
            stressed.InflationCurves = BuildScenarioInflationCurves(run, scenario);
            // Magnitude is the override, else the bucket's ShockBp, else 1, taken as an absolute
            // value. Non-key-rate scenarios get 0, which the key-rate test below ignores.
            double keyRateMagnitude = IsKeyRateScenario(scenario)
                ? Math.Abs(keyRateShockBpOverride
                    ?? run.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(bucket, StringComparison.OrdinalIgnoreCase))?.ShockBp
                    ?? 1)
                : 0;
            // Only a 1 bp key-rate shock uses scenario cashflows. A bucket of 10 bp gives
            // magnitude 10, so cashflows fall back to "Base" with an empty bucket, while ShockBp 1
            // keeps the scenario and bucket.
            string cashflowScenario = IsKeyRateScenario(scenario) && Math.Abs(keyRateMagnitude - 1) > 1e-12
                ? "Base"
                : scenario;
            stressed.Cashflows = BuildScenarioCashflowBaseline(
                run,
                cashflowScenario,
                cashflowScenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : bucket);
        }
        // Under Solvency II, the dynamic T0 spread adjustment is driven by the scenario's spread
        // shock, including tailored components.
        if (IsSolvencyIiEnabled(run))
        {
            var spreadShock = VolatilityAdjustmentEngine.SpreadShock(run, scenario, resolvedTailoredComponents);
            VolatilityAdjustmentEngine.ApplyDynamicT0SpreadAdjustment(run, stressed, spreadShock);
        }
        // The closure captures the stressed curves as they stand at this point and compares them
        // with the base curve set at any currency and tenor.
        Func<string, double, double?>? riskFreeChange = null;
        if (MovesRiskFreeCurve(scenario, resolvedTailoredComponents))
        {
            var scenarioCurves = new CurveSet(stressed.Curves);
            riskFreeChange = (currency, tenor) => ScenarioRiskFreeChange(baseCurvesForDerivatives, scenarioCurves, run.Regime, currency, tenor);
        }
        // Tailored scenarios stress fund NAVs with spread, equity and rate shocks. Named scenarios
        // do so only when rates move, with zero spread and equity shock.
        if (tailoredStress is not null)
        {
            var (class1Shock, class2Shock) = TailoredFundShocks(resolvedTailoredComponents);
            ApplyCombinedFundNavStress(run, stressed, class1Shock, class2Shock, riskFreeChange);
        }
        else if (riskFreeChange is not null)
            ApplyCombinedFundNavStress(run, stressed, 0, 0, riskFreeChange);
        if (riskFreeChange is not null)
            AlignRegimeCurvesAndDynamicLapse(stressed, riskFreeChange);
        return stressed;
    }

    /// <summary>
    /// Only these two names count, compared case-insensitively; key-rate and parallel scenarios are
    /// not regulatory interest scenarios.
    /// </summary>
    private static bool IsRegulatoryInterestScenario(string scenario)
        => scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
        || scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the same instance when every Base RFR or MarketSwap series already has a
    /// target-scenario curve. Otherwise it generates only the missing series on a clone and throws
    /// if any still cannot be built.
    /// </summary>
    private static RunModel WithRegulatoryInterestCurves(RunModel run, string scenario)
    {
        bool up = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase);
        var target = up ? CurveScenario.Up : CurveScenario.Down;
        // Series are keyed by regime, normalized currency and curve type; base points with
        // non-finite rates do not count.
        var bases = run.Curves
            .Where(p => p.Scenario == CurveScenario.Base
                && (p.CurveType is CurveType.RFR or CurveType.MarketSwap)
                && double.IsFinite(p.Rate))
            .Select(p => (p.Regime, NormalizeCurrency(p.Currency), p.CurveType))
            .ToHashSet();
        if (bases.Count == 0)
            throw new InvalidDataException(scenario + " cannot be calculated: the run has no Base risk-free curve to shock. Enter the Base risk-free curves on the Interest curves page.");
        var missing = MissingRegulatoryInterestCurves(run, target, bases);
        if (missing.Count == 0) return run;
        var shocked = DeepClone(run);
        AlvirioInterestShockGenerator.Apply(
            shocked,
            (regime, currency, curveType, curveScenario) => GeneratesRegulatoryInterestCurve(regime, currency, curveType, curveScenario, target, missing));
        // The check runs again after generation, and the error lists the unbuilt currencies and
        // curve types in ordinal currency order.
        var unbuilt = MissingRegulatoryInterestCurves(shocked, target, bases);
        if (unbuilt.Count > 0)
            throw new InvalidDataException(
                scenario + " cannot be calculated: the regulatory " + (up ? "up" : "down")
                + " curve cannot be built from the Base curve of "
                + string.Join(", ", unbuilt.OrderBy(k => k.Item2, StringComparer.Ordinal).Select(k => $"{k.Item2} {k.Item3}"))
                + ".");
        return shocked;
    }

    /// <summary>The base (regime, currency, curve type) series that have no curve of their own in
    /// the target scenario.</summary>
    private static HashSet<(Regime, string, CurveType)> MissingRegulatoryInterestCurves(
        RunModel run, CurveScenario target, HashSet<(Regime, string, CurveType)> bases)
    {
        // A series counts as present if any finite-rate point of the target scenario has the same
        // key. For example, Base "eur " RFR is matched by Up "EUR" RFR of the same regime.
        var present = run.Curves
            .Where(p => p.Scenario == target && double.IsFinite(p.Rate))
            .Select(p => (p.Regime, NormalizeCurrency(p.Currency), p.CurveType))
            .ToHashSet();
        return bases.Where(k => !present.Contains(k)).ToHashSet();
    }

    /// <summary>The generator filter: only the missing series of the target scenario are generated.</summary>
    private static bool GeneratesRegulatoryInterestCurve(Regime regime, string currency, CurveType curveType,
        CurveScenario curveScenario, CurveScenario target, HashSet<(Regime, string, CurveType)> missing)
        => curveScenario == target && missing.Contains((regime, NormalizeCurrency(currency), curveType));

    /// <summary>
    /// Null becomes empty, then the value is trimmed and upper-cased invariantly.
    /// </summary>
    private static string NormalizeCurrency(string? currency) => (currency ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Six stress types count as rate components; all others, such as credit spread or equity
    /// components, are non-rate.
    /// </summary>
    private static bool IsRateComponent(TailoredMarketStressComponentInput x)
        => TailoredMarketStressTypes.EqualsType(x.StressType, "Regulatory interest up")
        || TailoredMarketStressTypes.EqualsType(x.StressType, "Regulatory interest down")
        || TailoredMarketStressTypes.EqualsType(x.StressType, "Parallel interest rate up")
        || TailoredMarketStressTypes.EqualsType(x.StressType, "Parallel interest rate down")
        || TailoredMarketStressTypes.EqualsType(x.StressType, "Key-rate interest up")
        || TailoredMarketStressTypes.EqualsType(x.StressType, "Key-rate interest down");

    /// <summary>
    /// A tailored scenario passes units through if it has any non-rate component; a named scenario
    /// does so if it is a market stress.
    /// </summary>
    private static bool PassesUnitsThrough(string scenario, IReadOnlyList<TailoredMarketStressComponentInput> tailoredComponents)
        => CashflowScenarios.IsTailored(scenario)
            ? tailoredComponents.Any(x => !IsRateComponent(x))
            : CashflowScenarios.IsMarketStress(scenario);

    /// <summary>
    /// The fund NAV stress here is applied with no rate change and written into prepared. Then
    /// non-look-through assets that have a unit share are valued, stored on the anchor and summed
    /// into units.
    /// </summary>
    private static double NonRateScenarioUnits(
        RunModel source,
        RunModel prepared,
        IReadOnlyList<TailoredMarketStressComponentInput> components,
        ScenarioLinkedUnitsAnchor anchor)
    {
        var (spreadShock, equityDown) = TailoredFundShocks(components);
        ApplyCombinedFundNavStress(source, prepared, spreadShock, equityDown, null);
        var curves = new CurveSet(prepared.Curves);
        var spreadRisk = new SpreadRiskCalculator(prepared.SpreadParameters);
        var assets = prepared.Assets
            .Where(a => !a.LookThroughOnly && anchor.UnitShares.ContainsKey(a.Id))
            .Select(a => CalculateAsset(prepared, a, curves, spreadRisk, true, false))
            .ToList();
        anchor.NonRateScenarioAssets = assets;
        return ScenarioLinkedLiabilities.Units(assets, anchor.UnitShares);
    }

    /// <summary>
    /// Tailored scenarios move rates if any component is a rate component. Named scenarios move
    /// rates if they are listed in CashflowScenarios.InterestRate, with Base always excluded.
    /// </summary>
    private static bool MovesRiskFreeCurve(string scenario, IReadOnlyList<TailoredMarketStressComponentInput> tailoredComponents)
    {
        if (CashflowScenarios.IsTailored(scenario))
            return tailoredComponents.Any(IsRateComponent);
        return !scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
            && CashflowScenarios.InterestRate.Contains(scenario, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Spread magnitudes are in basis points, and equity magnitudes in percent; signs come from the
    /// type, not the input. For example, widening 100 plus narrowing 30 gives 0.007, and equity 25
    /// plus 10 gives 0.35.
    /// </summary>
    private static (double SpreadShock, double EquityDown) TailoredFundShocks(IReadOnlyList<TailoredMarketStressComponentInput> components)
        => (components.Sum(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Credit spread widening")
                ? Math.Abs(x.Magnitude) / 10000d
                : TailoredMarketStressTypes.EqualsType(x.StressType, "Credit spread narrowing")
                    ? -Math.Abs(x.Magnitude) / 10000d
                    : 0d),
            components.Where(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Equity level down"))
                .Sum(x => Math.Abs(x.Magnitude)) / 100d);

    /// <summary>
    /// Both curve sets are read at CurveScenario.Base, so the change reflects the stressed set's
    /// contents. Tenor is floored at one day, and a blank currency, a non-finite result or a lookup
    /// exception gives null.
    /// </summary>
    internal static double? ScenarioRiskFreeChange(CurveSet baseCurves, CurveSet scenarioCurves, Regime regime, string currency, double tenorYears)
    {
        if (string.IsNullOrWhiteSpace(currency)) return null;
        double tenor = Math.Max(1d / 365.25, tenorYears);
        try
        {
            double change = scenarioCurves.Rate(regime, currency, CurveType.RFR, CurveScenario.Base, tenor)
                - baseCurves.Rate(regime, currency, CurveType.RFR, CurveScenario.Base, tenor);
            return double.IsFinite(change) ? change : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The factor starts at 1, and each exposure adds weight × (shocked value − 1); the result is
    /// floored at 0, and a non-finite result returns 1. Any equity share makes the whole exposure
    /// take the equity factor.
    /// </summary>
    internal static double FundScenarioFactor(
        IEnumerable<FundLookThroughExposure> profile,
        double signedSpreadShock,
        double equityDown,
        Func<string, double, double?>? riskFreeChange)
    {
        double equityFactor = Math.Max(0, 1 - equityDown);
        double factor = 1;
        foreach (var exposure in profile)
        {
            double equityShare = Math.Clamp(exposure.EquityType1Exposure + exposure.EquityType2Exposure, 0, 1);
            bool fixedIncome = InputCatalog.IsFixedIncomeAsset(exposure.AssetClass)
                || exposure.ModifiedDuration > 0
                || exposure.EffectiveDuration > 0;
            // Effective duration is preferred over modified, negatives become 0, and spread
            // duration falls back to rate duration.
            double rateDuration = Math.Max(0, exposure.EffectiveDuration > 0 ? exposure.EffectiveDuration : exposure.ModifiedDuration);
            double spreadDuration = exposure.SpreadDuration > 0 ? exposure.SpreadDuration : rateDuration;
            double shockedValue;
            if (equityShare > 0)
                shockedValue = equityFactor;
            else if (fixedIncome)
            {
                // The rate change is read at a tenor of at least 0.25 years; a null change counts
                // as 0.
                double rateChange = rateDuration > 0 && riskFreeChange is not null
                    ? riskFreeChange(exposure.Currency, Math.Max(0.25, rateDuration)) ?? 0
                    : 0;
                // Example: weight 0.6 equity with equityDown 0.35 adds −0.21, and weight 0.4 fixed
                // income with duration 5 and spread 0.007 gives exp(−0.035) ≈ 0.9656, adding
                // −0.0138. The factor is about 0.776.
                shockedValue = Math.Exp(-(spreadDuration * signedSpreadShock + rateDuration * rateChange));
            }
            else
                shockedValue = 1;
            factor += exposure.Weight * (shockedValue - 1);
        }
        return double.IsFinite(factor) ? Math.Max(0, factor) : 1;
    }

    /// <summary>
    /// The rate-only case passes zero spread and equity shock.
    /// </summary>
    internal static double FundRateScenarioFactor(IEnumerable<FundLookThroughExposure> profile, Func<string, double, double?>? riskFreeChange)
        => FundScenarioFactor(profile, 0, 0, riskFreeChange);

    /// <summary>
    /// The same risk-free move is added to ICS, Bermuda and non-spread regime curve points where a
    /// change is available. ICS points also add it to ScenarioRateShift.
    /// </summary>
    private static void AlignRegimeCurvesAndDynamicLapse(RunModel prepared, Func<string, double, double?> riskFreeChange)
    {
        if (prepared.IcsCurves is not null)
            foreach (var point in prepared.IcsCurves)
                if (riskFreeChange(point.Currency, point.TenorYears) is { } icsShock)
                {
                    point.Rate += icsShock;
                    point.ScenarioRateShift += icsShock;
                }
        if (prepared.BermudaCurves is not null)
            foreach (var point in prepared.BermudaCurves)
                if (riskFreeChange(point.Currency, point.TenorYears) is { } bermudaShock)
                    point.Rate += bermudaShock;
        if (prepared.RegimeCurves is not null)
        {
            var baseRegimeSet = new RegimeCurveSet(prepared.RegimeCurves);
            // Stressed HK RBC curves are gathered before the shift loop and left out of it. They
            // are moved afterwards from a set built before the loop and a set built after it.
            var stressedCurves = prepared.RegimeCurves.Where(RegimeCurveSet.IsHkRbcStressedCurve).ToList();
            foreach (var point in prepared.RegimeCurves.Where(p =>
                         !RegimeCurveTypes.IsSpread(RegimeCurveTypes.Normalize(p.Regime, p.CurveType))
                         && !RegimeCurveSet.IsHkRbcStressedCurve(p)))
            {
                // Currency candidates are tried in order, and the first one with a rate change is
                // used.
                if (RegimeCurveSet.CurrencyCandidates(point)
                        .Select(c => riskFreeChange(c, point.TenorYears))
                        .FirstOrDefault(x => x.HasValue) is { } regimeShock)
                    point.Rate += regimeShock;
            }
            if (stressedCurves.Count > 0)
                HkRbcRegulatoryCurveBuilder.MoveStressedCurves(
                    stressedCurves,
                    baseRegimeSet,
                    new RegimeCurveSet(prepared.RegimeCurves),
                    prepared.HkRbc?.FactorOverrides);
        }
        // Each liability takes the change at a 10-year tenor, or 0 when none is available.
        foreach (var liability in prepared.Liabilities)
            liability.ScenarioRiskFreeChange = riskFreeChange(liability.Currency, 10d) ?? 0;
    }

}
