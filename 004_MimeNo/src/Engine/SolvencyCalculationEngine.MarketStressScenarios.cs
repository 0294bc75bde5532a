/*
 * Applies market stress scenarios to a prepared copy of a run model. Base values are read from the
 * source model, matched to prepared items by case-insensitive id, and prepared items with no
 * source match are left unchanged. Tailored stresses are first validated into ordered component
 * rows, then their combined spread, equity-level and volatility effects are applied to assets and
 * derivatives in one pass. Standard scenarios are dispatched by name to a spread, FX, equity-down,
 * equity-volatility or interest-rate-volatility branch. Spread shocks added to asset valuation
 * spreads are also summed per asset in prepared.ScenarioSpreadShocks, and FX stress rewrites
 * prepared rates that the ratio helpers compare against source rates.
 */
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Collects the run's component rows whose StressId matches the definition case-insensitively
    /// and sorts them by Sequence. It then checks the set as a whole and each row in turn, and
    /// returns the sorted list for the caller to apply. Any rule that fails throws
    /// InvalidDataException naming the stress, so a bad definition stops the run rather than being
    /// partly applied.
    /// </summary>
    private static List<TailoredMarketStressComponentInput> ValidateTailoredStressComponents(RunModel run, TailoredMarketStressInput definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Id))
            throw new InvalidDataException("Tailored market stress has a blank StressId.");
        var components = run.TailoredMarketStressComponents
            .Where(x => x.StressId.Equals(definition.Id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Sequence)
            .ToList();
        if (components.Count == 0)
            throw new InvalidDataException($"Tailored market stress '{definition.Id}' has no component rows.");

        // At most one regulatory interest component is allowed, because
        // TailoredRegulatoryInterestScenario reduces the set to a single scenario name. Further
        // rate moves must come from parallel or key-rate components.
        var regulatoryInterestCount = components.Count(x => TailoredMarketStressTypes.IsRegulatoryInterest(x.StressType));
        if (regulatoryInterestCount > 1)
            throw new InvalidDataException($"Tailored market stress '{definition.Id}' cannot contain more than one regulatory interest up/down component. Use parallel/key-rate components for additional interest-rate shifts.");

        foreach (var component in components)
        {
            if (!TailoredMarketStressTypes.IsSupported(component.StressType))
                throw new InvalidDataException($"Tailored market stress '{definition.Id}' contains unsupported StressType '{component.StressType}'.");
            // Only types that require a magnitude are checked here. Rows of other types may carry
            // any Magnitude value without failing.
            if (TailoredMarketStressTypes.RequiresMagnitude(component.StressType) && (!double.IsFinite(component.Magnitude) || component.Magnitude < 0d))
                throw new InvalidDataException($"Tailored market stress '{definition.Id}' component '{component.StressType}' must have a finite non-negative magnitude.");
            if (TailoredMarketStressTypes.RequiresKeyRateBucket(component.StressType))
            {
                // The bucket name must match one of run.KeyRateBuckets, ignoring case. A blank
                // name fails the same way as a name that does not exist.
                if (string.IsNullOrWhiteSpace(component.KeyRateBucket)
                    || !run.KeyRateBuckets.Any(x => x.Name.Equals(component.KeyRateBucket, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"Tailored market stress '{definition.Id}' component '{component.StressType}' references unknown key-rate bucket '{component.KeyRateBucket}'.");
            }
        }

        // Magnitudes are summed as absolute values, so 60 and 50 give 110, which throws below.
        var aggregateEquityDown = components
            .Where(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Equity level down"))
            .Sum(x => Math.Abs(x.Magnitude));
        // The small margin above 100 lets sums that land at 100 only through floating-point
        // rounding pass the check.
        if (aggregateEquityDown > 100.000000000001)
            throw new InvalidDataException($"Tailored market stress '{definition.Id}' has aggregate equity-down stress {aggregateEquityDown:0.####}%, which exceeds 100%.");
        return components;
    }

    /// <summary>
    /// After validation at most one regulatory interest component exists. Up is checked before
    /// down, and with neither present the result is "Base".
    /// </summary>
    private static string TailoredRegulatoryInterestScenario(IReadOnlyList<TailoredMarketStressComponentInput> components)
    {
        if (components.Any(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Regulatory interest up"))) return "InterestUp";
        if (components.Any(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Regulatory interest down"))) return "InterestDown";
        return "Base";
    }

    private static void RecordScenarioSpreadShock(RunModel prepared, string assetId, double signedSpreadShock)
    {
        // Created on first use with case-insensitive keys, matching how asset ids are compared
        // elsewhere in this class.
        prepared.ScenarioSpreadShocks ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Adds to any shock already recorded for the asset, so shocks of 0.01 and then 0.005 leave
        // 0.015.
        prepared.ScenarioSpreadShocks[assetId] = prepared.ScenarioSpreadShocks.GetValueOrDefault(assetId, 0d) + signedSpreadShock;
    }

    /// <summary>
    /// Folds all tailored components into a handful of figures and applies them together to
    /// prepared assets and derivatives. The first value from TailoredFundShocks is added to
    /// spreads; the second lowers equity levels.
    /// </summary>
    private static void ApplyTailoredMarketStressScenario(RunModel source, RunModel prepared, TailoredMarketStressInput definition, IReadOnlyList<TailoredMarketStressComponentInput> components, CurveSet baseCurves)
    {
        var (fundEquityDownFraction, fundEquityBeta) = TailoredFundShocks(components);
        // Volatility magnitudes are summed as absolute percentage points and turned into decimals,
        // so components of 5 and 3 give 0.08.
        var equityVolatilityUpPoints = components
            .Where(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Equity volatility up"))
            .Sum(x => Math.Abs(x.Magnitude)) / 100d;
        var interestRateVolatilityUpPoints = components
            .Where(x => TailoredMarketStressTypes.EqualsType(x.StressType, "Interest-rate volatility up"))
            .Sum(x => Math.Abs(x.Magnitude)) / 100d;
        // A beta of 0.3 gives a level ratio of 0.7. A beta above 1 is clamped to a ratio of 0,
        // which wipes the equity value out entirely.
        var equityLevelRatio = Math.Max(0d, 1d - fundEquityBeta);

        foreach (var asset in prepared.Assets)
        {
            var original = source.Assets.FirstOrDefault(x => x.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase));
            if (original is null) continue;
            // Values within 1e-16 of zero count as no shock. The shock is added to the prepared
            // spread and also recorded for the asset.
            if (!asset.IsFund && Math.Abs(fundEquityDownFraction) > 1e-16 && IsFixedIncomeModelAsset(asset))
            {
                asset.ValuationSpread += fundEquityDownFraction;
                RecordScenarioSpreadShock(prepared, asset.Id, fundEquityDownFraction);
            }

            // Scaled from the source asset's effective market value rather than the prepared
            // value, then floored at zero.
            if (!asset.IsFund && fundEquityBeta > 0d && IsEquityLikeMarketAsset(asset))
                asset.MarketValue = Math.Max(0d, EffectiveMarketValue(original) * equityLevelRatio);

            if (asset.IsStructuredOptionalFixedIncome
                && asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase))
            {
                // The spot is floored at 1e-8 so it stays strictly positive after the stress.
                if (fundEquityBeta > 0d)
                    asset.StructuredUnderlyingSpot = Math.Max(1e-8, original.StructuredUnderlyingSpot * equityLevelRatio);
                // Raised by absolute points from the source volatility, not scaled in proportion
                // to it.
                if (equityVolatilityUpPoints > 0d)
                    asset.StructuredUnderlyingVolatility = Math.Max(0d, original.StructuredUnderlyingVolatility + equityVolatilityUpPoints);
            }
        }

        foreach (var derivative in prepared.Derivatives)
        {
            var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
            if (original is null) continue;

            // The base reference spread comes from the source derivative and base curves, and the
            // shock is added in basis points, so 0.01 adds 100 bps. The hazard rate is zeroed
            // alongside the new market spread.
            if (Math.Abs(fundEquityDownFraction) > 1e-16 && DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType))
            {
                var baseSpreadBps = CdsValuation.ReferenceSpreadBps(source, original, baseCurves, null);
                derivative.HazardRate = 0d;
                derivative.MarketSpreadBps = Math.Max(0d, baseSpreadBps + fundEquityDownFraction * 10000d);
                for (var i = 0; i < derivative.Constituents.Count; i++)
                {
                    var constituent = derivative.Constituents[i];
                    // Constituents are paired with the source by list position. Prepared
                    // constituents beyond the source count, and defaulted ones, are left
                    // unchanged.
                    var originalConstituent = i < original.Constituents.Count ? original.Constituents[i] : null;
                    if (originalConstituent is null || constituent.Defaulted) continue;
                    var constituentBaseSpreadBps = CdsValuation.ReferenceSpreadBps(source, original, baseCurves, originalConstituent);
                    constituent.HazardRate = 0d;
                    constituent.MarketSpreadBps = Math.Max(0d, constituentBaseSpreadBps + fundEquityDownFraction * 10000d);
                }
            }
            else if (Math.Abs(fundEquityDownFraction) > 1e-16 && derivative.IsBroaderDerivative && derivative.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase))
            {
                // Spread duration is used when it is positive; otherwise modified duration is
                // used, floored at zero.
                var fixedMetric = Math.Max(0d, derivative.BroaderTerms.UnderlyingSpreadDuration > 0 ? derivative.BroaderTerms.UnderlyingSpreadDuration : derivative.BroaderTerms.UnderlyingModifiedDuration);
                // The price moves by exp(-duration × shock). A duration of 5 and a shock of 0.01
                // give a factor of about 0.951.
                derivative.BroaderTerms.UnderlyingSpot = Math.Max(1e-8, original.BroaderTerms.UnderlyingSpot * Math.Exp(-fixedMetric * fundEquityDownFraction));
            }

            // Bond/loan and equity underlyings are separate risk types, so at most one of the two
            // price branches changes a given derivative's spot.
            if (derivative.IsBroaderDerivative
                && derivative.BroaderTerms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase))
            {
                if (fundEquityBeta > 0d)
                    derivative.BroaderTerms.UnderlyingSpot = Math.Max(1e-8, original.BroaderTerms.UnderlyingSpot * equityLevelRatio);
                // Only options have their equity volatility raised; other equity derivatives keep
                // their volatility.
                if (equityVolatilityUpPoints > 0d && DerivativeCatalog.IsOption(derivative.DerivativeType))
                    derivative.BroaderTerms.Volatility = Math.Max(0d, original.BroaderTerms.Volatility + equityVolatilityUpPoints);
            }

            if (interestRateVolatilityUpPoints > 0d)
            {
                if (DerivativeCatalog.IsSwaption(derivative.DerivativeType)
                    || (DerivativeCatalog.IsOption(derivative.DerivativeType) && derivative.BroaderTerms.UnderlyingRiskType.Equals("Interest rate", StringComparison.OrdinalIgnoreCase)))
                {
                    // The raised volatility is built from the source volatility, so the stress is
                    // not applied on top of an earlier change.
                    derivative.BroaderTerms.Volatility = BroaderDerivativeValuation.RaisedVolatility(source, original, original.BroaderTerms.Volatility, interestRateVolatilityUpPoints, baseCurves);
                }
            }
        }
    }

    /// <summary>
    /// Revalues each fund holding from its look-through profile under a combined spread, equity and
    /// risk-free change. It returns early when the source has no funds, or when all three shocks
    /// are nil.
    /// </summary>
    private static void ApplyCombinedFundNavStress(RunModel source, RunModel prepared, double signedSpreadShock, double equityDown, Func<string, double, double?>? riskFreeChange)
    {
        if (!source.Assets.Any(x => x.IsFund) || (Math.Abs(signedSpreadShock) <= 1e-16 && equityDown <= 0d && riskFreeChange is null)) return;
        // The curve set and spread calculator are built once from source data and shared by every
        // fund profile.
        var sourceCurves = new CurveSet(source.Curves, false);
        var cachedSpreads = new SpreadRiskCalculator(source.SpreadParameters);
        foreach (var fundAsset in prepared.Assets.Where(x => x.IsFund))
        {
            var originalAsset = source.Assets.FirstOrDefault(x => x.Id.Equals(fundAsset.Id, StringComparison.OrdinalIgnoreCase));
            // Funds missing from the source, or with a blank FundId, keep their prepared value.
            if (originalAsset is null || string.IsNullOrWhiteSpace(originalAsset.FundId)) continue;
            // Each profile call gets its own empty case-insensitive set.
            var profile = FundLookThroughValuation.Profile(source, originalAsset.FundId, sourceCurves, cachedSpreads, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            var factor = FundScenarioFactor(profile, signedSpreadShock, equityDown, riskFreeChange);
            // Fund value is the source effective value times the scenario factor, floored at zero.
            fundAsset.MarketValue = Math.Max(0d, EffectiveMarketValue(originalAsset) * factor);
        }
    }

    /// <summary>
    /// Returns without change for scenarios that are not market stresses. A scenario that resolves
    /// as a spread stress is handled fully there and returns; any other is matched by name against
    /// the FX, equity and volatility branches.
    /// </summary>
    private static void ApplyMarketStressScenario(RunModel source, RunModel prepared, string scenario, CurveSet baseCurves)
    {
        if (!CashflowScenarios.IsMarketStress(scenario)) return;
        // Validates a stress setting and returns it. A negative value throws rather than being
        // turned positive.
        double PositiveFinite(double value, string label)
        {
            if (!double.IsFinite(value) || value < 0) throw new InvalidDataException(label + " must be a finite non-negative number.");
            return Math.Abs(value);
        }
        // Default settings are used when the source has none.
        var settings = source.MarketStressSettings ?? new MarketStressSettings();
        if (TryResolveSpreadStress(source, scenario, out var spreadBucket, out var signedSpreadShockFraction, out var spreadLabel))
        {
            // The result is discarded. Because an absolute value is passed, only a non-finite
            // shock can fail this check.
            PositiveFinite(Math.Abs(signedSpreadShockFraction * 10000), spreadLabel);
            // Only non-fund fixed-income assets in the resolved bucket take the shock directly;
            // funds go through ApplyFundNavStress below.
            foreach (var asset in prepared.Assets.Where(x => !x.IsFund && IsFixedIncomeModelAsset(x) && MatchesSpreadBucket(x, spreadBucket)))
            {
                asset.ValuationSpread += signedSpreadShockFraction;
                RecordScenarioSpreadShock(prepared, asset.Id, signedSpreadShockFraction);
            }
            ApplyFundNavStress(source, prepared, scenario, signedSpreadShockFraction, spreadBucket);
            foreach (var derivative in prepared.Derivatives)
            {
                var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
                if (original is null) continue;
                // The scale comes from the source derivative and the bucket. A near-zero scale
                // skips the derivative, and otherwise the shock is scaled down, so 0.01 × 0.5 adds
                // 50 bps.
                var exposureScale = DerivativeSpreadShockScale(source, original, spreadBucket);
                if (exposureScale <= 1e-12) continue;
                var shock = signedSpreadShockFraction * exposureScale;
                if (DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType))
                {
                    var baseSpreadBps = CdsValuation.ReferenceSpreadBps(source, original, baseCurves, null);
                    derivative.HazardRate = 0d;
                    derivative.MarketSpreadBps = Math.Max(0d, baseSpreadBps + shock * 10000d);
                    for (var i = 0; i < derivative.Constituents.Count; i++)
                    {
                        var constituent = derivative.Constituents[i];
                        var originalConstituent = i < original.Constituents.Count ? original.Constituents[i] : null;
                        if (originalConstituent is null || constituent.Defaulted) continue;
                        var constituentBaseSpreadBps = CdsValuation.ReferenceSpreadBps(source, original, baseCurves, originalConstituent);
                        constituent.HazardRate = 0d;
                        constituent.MarketSpreadBps = Math.Max(0d, constituentBaseSpreadBps + shock * 10000d);
                    }
                }
                else if (derivative.IsBroaderDerivative && derivative.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase))
                {
                    var fixedMetric = Math.Max(0d, derivative.BroaderTerms.UnderlyingSpreadDuration > 0 ? derivative.BroaderTerms.UnderlyingSpreadDuration : derivative.BroaderTerms.UnderlyingModifiedDuration);
                    // Credit spread widening lowers the fixed credit-risky underlying price.
                    derivative.BroaderTerms.UnderlyingSpot = Math.Max(1e-8, original.BroaderTerms.UnderlyingSpot * Math.Exp(-fixedMetric * shock));
                }
            }

            return;
        }

        if (scenario.Equals("FX up", StringComparison.OrdinalIgnoreCase) || scenario.Equals("FX down", StringComparison.OrdinalIgnoreCase))
        {
            var isDown = scenario.Equals("FX down", StringComparison.OrdinalIgnoreCase);
            // Percent settings become fractions, so 25 becomes 0.25, and the sign marks a down
            // move.
            var magnitude = PositiveFinite(isDown ? settings.FxDownPercent : settings.FxUpPercent, isDown ? "FX-down stress" : "FX-up stress") / 100d;
            // A 100% fall would give a rate factor of zero, which ApplyReportingCurrencyFxStress
            // would silently skip, so it is rejected here.
            if (isDown && magnitude >= 1d) throw new InvalidDataException("FX-down stress must be less than 100%.");
            ApplyReportingCurrencyFxStress(prepared, isDown ? -magnitude : magnitude);
            // These run after the prepared FX rates have been rewritten.
            ApplyFundCurrencyStress(source, prepared);
            ApplyCurrencyUnderlyingStress(source, prepared);
        }
        else if (scenario.Equals("Equity down", StringComparison.OrdinalIgnoreCase))
        {
            // A 39% setting gives a value ratio of 0.61; anything above 100% is rejected.
            var fraction = PositiveFinite(settings.EquityDownPercent, "Equity-down stress") / 100d;
            if (fraction > 1d) throw new InvalidDataException("Equity-down stress cannot exceed 100%.");
            var ratio = 1d - fraction;
            foreach (var asset in prepared.Assets)
            {
                var original = source.Assets.FirstOrDefault(x => x.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase));
                // Funds are skipped here and revalued by ApplyFundNavStress with the negative
                // fraction across all spread buckets.
                if (original is null || asset.IsFund) continue;
                if (IsEquityLikeMarketAsset(asset)) asset.MarketValue = Math.Max(0d, EffectiveMarketValue(original) * ratio);
                if (asset.IsStructuredOptionalFixedIncome && asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase))
                    asset.StructuredUnderlyingSpot = Math.Max(1e-8, original.StructuredUnderlyingSpot * ratio);
            }
            ApplyFundNavStress(source, prepared, scenario, -fraction, SpreadStressBucket.All);
            foreach (var derivative in prepared.Derivatives)
            {
                var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
                if (original is not null && derivative.IsBroaderDerivative
                    && derivative.BroaderTerms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase))
                    derivative.BroaderTerms.UnderlyingSpot = Math.Max(1e-8, original.BroaderTerms.UnderlyingSpot * ratio);
            }
        }
        else if (scenario.Equals("Equity volatility up", StringComparison.OrdinalIgnoreCase))
        {
            // A setting of 10 adds 0.10 to each affected volatility, measured from the source
            // value.
            var points = PositiveFinite(settings.EquityVolatilityUpPoints, "Equity-volatility stress") / 100d;
            foreach (var asset in prepared.Assets.Where(x => x.IsStructuredOptionalFixedIncome && x.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase)))
            {
                var original = source.Assets.FirstOrDefault(x => x.Id.Equals(asset.Id, StringComparison.OrdinalIgnoreCase));
                if (original is not null) asset.StructuredUnderlyingVolatility = Math.Max(0d, original.StructuredUnderlyingVolatility + points);
            }
            foreach (var derivative in prepared.Derivatives.Where(x => DerivativeCatalog.IsOption(x.DerivativeType)
                && x.BroaderTerms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase)))
            {
                var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
                if (original is not null) derivative.BroaderTerms.Volatility = Math.Max(0d, original.BroaderTerms.Volatility + points);
            }
        }
        else if (scenario.Equals("Interest-rate volatility up", StringComparison.OrdinalIgnoreCase))
        {
            // Swaptions, and options on interest-rate underlyings, get a raised volatility
            // computed from their source volatility.
            var points = PositiveFinite(settings.InterestRateVolatilityUpPoints, "Interest-rate-volatility stress") / 100d;
            foreach (var derivative in prepared.Derivatives.Where(x => DerivativeCatalog.IsSwaption(x.DerivativeType)
                || (DerivativeCatalog.IsOption(x.DerivativeType) && x.BroaderTerms.UnderlyingRiskType.Equals("Interest rate", StringComparison.OrdinalIgnoreCase))))
            {
                var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
                if (original is not null) derivative.BroaderTerms.Volatility = BroaderDerivativeValuation.RaisedVolatility(source, original, original.BroaderTerms.Volatility, points, baseCurves);
            }
        }
    }

    /// <summary>
    /// Moves every FX row that touches the reporting currency by the same foreign-currency factor.
    /// Rows into the reporting currency are multiplied and rows out of it are divided. With EUR as
    /// reporting currency and +0.25, USD→EUR 0.9 becomes 1.125 and EUR→USD 1.1 becomes 0.88.
    /// </summary>
    private static void ApplyReportingCurrencyFxStress(RunModel prepared, double signedForeignCurrencyShock)
    {
        var reporting = (prepared.ReportingCurrency ?? string.Empty).Trim().ToUpperInvariant();
        var foreignFactor = 1d + signedForeignCurrencyShock;
        // A blank reporting currency or a non-positive factor leaves every rate unchanged.
        if (string.IsNullOrWhiteSpace(reporting) || foreignFactor <= 0) return;
        foreach (var row in prepared.FxRates)
        {
            var from = (row.FromCurrency ?? string.Empty).Trim().ToUpperInvariant();
            var to = (row.ToCurrency ?? string.Empty).Trim().ToUpperInvariant();
            // Non-positive rates and same-currency rows are skipped; rows where neither side is
            // the reporting currency fall through unchanged.
            if (row.Rate <= 0 || from == to) continue;
            if (!from.Equals(reporting, StringComparison.OrdinalIgnoreCase) && to.Equals(reporting, StringComparison.OrdinalIgnoreCase))
                row.Rate *= foreignFactor;
            else if (from.Equals(reporting, StringComparison.OrdinalIgnoreCase) && !to.Equals(reporting, StringComparison.OrdinalIgnoreCase))
                row.Rate /= foreignFactor;
        }
    }

    /// <summary>
    /// Gives the scenario rate into the reporting currency divided by the source rate, so 0.9
    /// moving to 1.125 gives 1.25. A blank currency, or a missing, non-positive or non-finite rate
    /// on either side, gives the neutral ratio 1.
    /// </summary>
    private static double ScenarioFxRatio(RunModel source, RunModel prepared, string currency)
    {
        if (string.IsNullOrWhiteSpace(currency)) return 1d;
        if (!FxConverter.TryRate(source, currency, source.ReportingCurrency, out var originalRate)
            || originalRate <= 0 || !double.IsFinite(originalRate)) return 1d;
        if (!FxConverter.TryRate(prepared, currency, prepared.ReportingCurrency, out var scenarioRate)
            || scenarioRate <= 0 || !double.IsFinite(scenarioRate)) return 1d;
        return scenarioRate / originalRate;
    }

    /// <summary>
    /// Starts at 1 and adds weight × (exposure ratio ÷ fund ratio − 1) for each exposure. With a
    /// fund ratio of 1, a 0.4 weight in a currency whose ratio is 1.25 gives 1.1. Exposures with a
    /// blank currency use the fund ratio and add nothing, and invalid ratios are skipped. The
    /// result is floored at zero, and falls back to 1 when it is not finite.
    /// </summary>
    internal static double FundCurrencyScenarioFactor(IEnumerable<FundLookThroughExposure> profile, string fundCurrency, Func<string, double> fxRatio)
    {
        var fundRatio = fxRatio(fundCurrency);
        if (fundRatio <= 0 || !double.IsFinite(fundRatio)) return 1d;
        var factor = 1d;
        foreach (var exposure in profile)
        {
            var exposureRatio = string.IsNullOrWhiteSpace(exposure.Currency) ? fundRatio : fxRatio(exposure.Currency);
            if (exposureRatio > 0 && double.IsFinite(exposureRatio))
                factor += exposure.Weight * (exposureRatio / fundRatio - 1d);
        }
        return double.IsFinite(factor) ? Math.Max(0d, factor) : 1d;
    }
}
