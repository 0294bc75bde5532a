/*
 * Builds the stressed copy of a run for market scenarios. Fund holdings are revalued from their
 * look-through exposures, and FX-underlying derivatives have their spot rescaled by the
 * stressed-to-base FX ratio. Spread scenario names are mapped to a bucket and a signed shock, and
 * tailored interest stresses are turned into rebuilt curve points. The Apply methods read the
 * unstressed source model and write into the prepared model, matching records by Id without regard
 * to case. Because prepared is written in place, it must be a separate copy, such as one made by
 * DeepClone.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// The base value is read from the source asset's effective market value, so a fund's stressed
    /// value never builds on an earlier adjustment in prepared. A fund is left untouched if it has
    /// no FundId, no matching fund record or no look-through data.
    /// </summary>
    private static void ApplyFundCurrencyStress(RunModel source, RunModel prepared)
    {
        // Returns early when there are no fund assets, so the curve set and spread calculator are
        // never built for nothing.
        if (!source.Assets.Any(x => x.IsFund)) return;
        var curves = new CurveSet(source.Curves, false);
        var spread = new SpreadRiskCalculator(source.SpreadParameters);
        foreach (var fundAsset in prepared.Assets.Where(x => x.IsFund))
        {
            // Ids are matched without regard to case, and if Ids repeat, the first source asset
            // wins.
            var original = source.Assets.FirstOrDefault(x => x.Id.Equals(fundAsset.Id, StringComparison.OrdinalIgnoreCase));
            if (original is null || string.IsNullOrWhiteSpace(original.FundId)) continue;
            var fund = source.Funds.FirstOrDefault(x => x.FundId.Equals(original.FundId, StringComparison.OrdinalIgnoreCase));
            if (fund is null || !FundLookThroughValuation.HasLookThrough(source, fund)) continue;

            // Each fund gets a new, empty case-insensitive set, so nothing carries over from one
            // fund's profile to the next. The FX callback gives a per-currency ratio between
            // prepared and source through ScenarioFxRatio.
            var factor = FundCurrencyScenarioFactor(FundLookThroughValuation.Profile(source, original.FundId, curves, spread, new HashSet<string>(StringComparer.OrdinalIgnoreCase)), original.Currency, currency => ScenarioFxRatio(source, prepared, currency));
            fundAsset.MarketValue = Math.Max(0.0, EffectiveMarketValue(original) * factor);
        }
    }

    /// <summary>
    /// The bracketing means an FX-underlying instrument must be a broader derivative and a future,
    /// option or TRS. An "FX Future" type qualifies even when its underlying risk type is not "FX".
    /// </summary>
    internal static bool HasCurrencyUnderlying(DerivativeInput derivative) => derivative.IsBroaderDerivative && (MimeNo.Models.DerivativeCatalog.IsFuture(derivative.DerivativeType) || MimeNo.Models.DerivativeCatalog.IsOption(derivative.DerivativeType) || MimeNo.Models.DerivativeCatalog.IsTrs(derivative.DerivativeType)) && (derivative.BroaderTerms.UnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase) || derivative.DerivativeType.Equals("FX Future", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scales spot by stressedRate / baseRate. Example: base rate 1.10, stressed 1.21, spot 100
    /// gives 100 × 1.21 / 1.10 = 110. If either rate is missing or not positive, spot keeps its
    /// prepared value, and the 1e-8 floor keeps it positive.
    /// </summary>
    private static void ApplyCurrencyUnderlyingStress(RunModel source, RunModel prepared)
    {
        foreach (var derivative in prepared.Derivatives.Where(HasCurrencyUnderlying))
        {
            var original = source.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase));
            if (original is null) continue;
            // The terms come from the source derivative, so scaling starts from the unstressed
            // spot.
            var terms = original.BroaderTerms;
            if (FxConverter.TryRate(source, terms.UnderlyingCurrency, terms.SettlementCurrency, out var baseRate) && baseRate > 0
                && FxConverter.TryRate(prepared, terms.UnderlyingCurrency, terms.SettlementCurrency, out var stressedRate) && stressedRate > 0)
                derivative.BroaderTerms.UnderlyingSpot = Math.Max(1e-8, terms.UnderlyingSpot * stressedRate / baseRate);
        }
    }

    /// <summary>
    /// Turns a scenario name into a bucket and a shock in decimals. Math.Abs makes the sign follow
    /// the scenario, not the setting: a widening setting of -50 bp gives +0.005, and a narrowing
    /// setting of 25 gives -0.0025. For an unknown name it returns false, leaving the bucket at
    /// All, the shock at 0 and the generic label. A null settings object falls back to defaults.
    /// </summary>
    private static bool TryResolveSpreadStress(RunModel run, string scenario, out SpreadStressBucket bucket, out double signedShock, out string label)
    {
        var settings = run.MarketStressSettings ?? new MarketStressSettings();
        bucket = SpreadStressBucket.All;
        signedShock = 0.0;
        label = "Credit-spread stress";
        if (scenario.Equals("Credit spread widening", StringComparison.OrdinalIgnoreCase)) { signedShock = Math.Abs(settings.CreditSpreadWideningBp) / 10000.0; label = "All-fixed-income credit-spread widening"; return true; }
        if (scenario.Equals("Credit spread narrowing", StringComparison.OrdinalIgnoreCase)) { signedShock = -Math.Abs(settings.CreditSpreadNarrowingBp) / 10000.0; label = "All-fixed-income credit-spread narrowing"; return true; }
        if (scenario.Equals("Credit spread widening — AAA government", StringComparison.OrdinalIgnoreCase)) { bucket = SpreadStressBucket.GovernmentAaa; signedShock = Math.Abs(settings.GovernmentAaaSpreadWideningBp) / 10000.0; label = "AAA-government credit-spread widening"; return true; }
        if (scenario.Equals("Credit spread widening — AA and lower government", StringComparison.OrdinalIgnoreCase)) { bucket = SpreadStressBucket.GovernmentOther; signedShock = Math.Abs(settings.GovernmentOtherSpreadWideningBp) / 10000.0; label = "AA-and-lower-government credit-spread widening"; return true; }
        if (scenario.Equals("Credit spread widening — corporates", StringComparison.OrdinalIgnoreCase)) { bucket = SpreadStressBucket.Corporate; signedShock = Math.Abs(settings.CorporateSpreadWideningBp) / 10000.0; label = "Corporate credit-spread widening"; return true; }
        if (scenario.Equals("Credit spread widening — mortgages", StringComparison.OrdinalIgnoreCase)) { bucket = SpreadStressBucket.Mortgage; signedShock = Math.Abs(settings.MortgageSpreadWideningBp) / 10000.0; label = "Mortgage credit-spread widening"; return true; }
        return false;
    }

    /// <summary>
    /// Corporate is whatever remains: any asset that is neither government nor mortgage. An asset
    /// that passes both tests falls in a government bucket and in Mortgage, but never in Corporate.
    /// </summary>
    private static bool MatchesSpreadBucket(AssetInput asset, SpreadStressBucket bucket)
    {
        if (bucket == SpreadStressBucket.All) return true;
        var isGov = IsGovernmentSpreadAsset(asset);
        var isMtg = IsMortgageSpreadAsset(asset);
        return bucket switch
        {
            SpreadStressBucket.GovernmentAaa => isGov && IsAaa(asset.Cqs, asset.EffectiveCqsValue, asset.EffectiveAlvirioRating),
            SpreadStressBucket.GovernmentOther => isGov && !IsAaa(asset.Cqs, asset.EffectiveCqsValue, asset.EffectiveAlvirioRating),
            SpreadStressBucket.Mortgage => isMtg,
            SpreadStressBucket.Corporate => !isGov && !isMtg,
            _ => true
        };
    }

    /// <summary>
    /// Uses the same bucket rules for a look-through exposure. Its single Cqs is passed for both
    /// CQS arguments.
    /// </summary>
    private static bool MatchesSpreadBucket(FundLookThroughExposure exposure, SpreadStressBucket bucket)
    {
        if (bucket == SpreadStressBucket.All) return true;
        var isGov = IsGovernmentSpreadExposure(exposure.AssetClass, exposure.ReferenceName, exposure.Note);
        var isMtg = IsMortgageSpreadExposure(exposure.AssetClass, exposure.ReferenceName, exposure.Note);
        return bucket switch
        {
            SpreadStressBucket.GovernmentAaa => isGov && IsAaa(exposure.Cqs, exposure.Cqs, exposure.AlvirioRating),
            SpreadStressBucket.GovernmentOther => isGov && !IsAaa(exposure.Cqs, exposure.Cqs, exposure.AlvirioRating),
            SpreadStressBucket.Mortgage => isMtg,
            SpreadStressBucket.Corporate => !isGov && !isMtg,
            _ => true
        };
    }

    private static bool IsGovernmentSpreadAsset(AssetInput asset) => IsGovernmentSpreadExposure(asset.AssetClass, asset.Name, asset.SpreadTreatment);

    /// <summary>
    /// Runs a case-insensitive keyword test on the joined class, name and treatment text. For
    /// example, a "Corporate bond" whose note mentions "supranational" counts as government.
    /// </summary>
    private static bool IsGovernmentSpreadExposure(string assetClass, string name, string treatmentOrNote)
    {
        var s = $"{assetClass} {name} {treatmentOrNote}";
        return s.Contains("Sovereign", StringComparison.OrdinalIgnoreCase) || s.Contains("Government", StringComparison.OrdinalIgnoreCase) || s.Contains("public-sector", StringComparison.OrdinalIgnoreCase) || s.Contains("supranational", StringComparison.OrdinalIgnoreCase) || s.Contains("sub-sovereign", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A direct asset needs a mortgage flag or a class containing "Mortgage", and its text must
    /// also pass the keyword test. A mortgage-class asset without a residential, commercial or CRE
    /// keyword is therefore treated as corporate.
    /// </summary>
    private static bool IsMortgageSpreadAsset(AssetInput asset)
        => (asset.IsDirectLoanMortgage || asset.AssetClass.Contains("Mortgage", StringComparison.OrdinalIgnoreCase)) && IsMortgageSpreadExposure(asset.AssetClass, asset.Name, asset.LoanSubtype + " " + asset.LoanCollateralType);

    private static bool IsMortgageSpreadExposure(string assetClass, string name, string subtypeOrNote)
    {
        var s = $"{assetClass} {name} {subtypeOrNote}";
        // The catch-all name "Other loans and mortgages" is never a mortgage, even when the class
        // or subtype carries a mortgage keyword. Only the name is checked here.
        if ((name ?? string.Empty).Contains("Other loans and mortgages", StringComparison.OrdinalIgnoreCase)) return false;
        return s.Contains("Residential mortgage", StringComparison.OrdinalIgnoreCase) || s.Contains("Commercial mortgage", StringComparison.OrdinalIgnoreCase) || s.Contains("Mortgage loan", StringComparison.OrdinalIgnoreCase) || s.Contains("Commercial real estate", StringComparison.OrdinalIgnoreCase) || s.Contains("CRE loan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// AAA means either CQS value is 0, or the trimmed rating reads AAA in any case. A null rating
    /// counts as empty.
    /// </summary>
    private static bool IsAaa(int cqs, int effectiveCqs, string rating) => cqs == 0 || effectiveCqs == 0 || (rating ?? string.Empty).Trim().Equals("AAA", StringComparison.OrdinalIgnoreCase) || (rating ?? string.Empty).Trim().Equals("Aaa", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the share, from 0 to 1, of a derivative's spread sensitivity that a bucket shock
    /// reaches. For credit derivatives, it weights the hedged source assets. Example: hedged
    /// weights of 600 government and 400 corporate give 0.4 for Corporate. With no resolvable
    /// hedged assets, only Corporate gets 1. Bond or loan underlyings split by name into mortgage
    /// or corporate. Every other case, government buckets included, gets 0.
    /// </summary>
    private static double DerivativeSpreadShockScale(RunModel source, DerivativeInput derivative, SpreadStressBucket bucket)
    {
        if (bucket == SpreadStressBucket.All) return 1.0;
        if (MimeNo.Models.DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType)) {
            // Ids are trimmed and empty entries dropped. Ids not found among the source assets are
            // silently skipped.
            var hedged = (derivative.HedgedExposureIds ?? string.Empty).Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => source.Assets.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).Where(x => x is not null).Cast<AssetInput>().ToList();
            if (hedged.Count == 0) return bucket == SpreadStressBucket.Corporate ? 1.0 : 0.0;
            var total = hedged.Sum(ReferenceSpreadHedgeWeight);
            // When all weights are about zero, the method falls back to an all-or-nothing test on
            // bucket membership instead of dividing by zero.
            if (total <= 1e-12) return hedged.Any(x => MatchesSpreadBucket(x, bucket)) ? 1.0 : 0.0;
            return Math.Clamp(hedged.Where(x => MatchesSpreadBucket(x, bucket)).Sum(ReferenceSpreadHedgeWeight) / total, 0.0, 1.0);
        }
        if (derivative.IsBroaderDerivative && derivative.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase))
        {
            var name = derivative.BroaderTerms.UnderlyingName ?? string.Empty;
            if (bucket == SpreadStressBucket.Mortgage) return IsMortgageSpreadExposure("Bond / loan", name, derivative.Name) ? 1.0 : 0.0;
            if (bucket == SpreadStressBucket.Corporate) return IsMortgageSpreadExposure("Bond / loan", name, derivative.Name) ? 0.0 : 1.0;
        }
        return 0.0;
    }

    /// <summary>
    /// The weight is the market value floored at 0 times the duration floored at 0.25. Duration
    /// comes first from the effective override, then the modified override, then maturity. Example:
    /// value 1,000 with no overrides and maturity 0.1 gives 1,000 × 0.25 = 250.
    /// </summary>
    private static double ReferenceSpreadHedgeWeight(AssetInput asset)
    {
        var mv = EffectiveMarketValue(asset);
        var duration = asset.EffectiveDurationOverride ?? asset.ModifiedDurationOverride ?? Math.Max(0.25, asset.MaturityYears);
        return Math.Max(0.0, mv) * Math.Max(0.25, duration);
    }

    /// <summary>
    /// Counts any class containing "Equity" as equity-like, plus alternative or ILS assets of the
    /// direct private equity subtype.
    /// </summary>
    private static bool IsEquityLikeMarketAsset(AssetInput asset) => asset.AssetClass.Contains("Equity", StringComparison.OrdinalIgnoreCase) || (asset.IsAlternativeIls && asset.AlternativeSubtype.Equals("Direct private equity / co-investment", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Revalues each fund from its look-through profile on source curves. "Equity down" moves value
    /// by the shock times the total type 1 and type 2 equity exposure. Any other scenario applies
    /// the shock as a spread move on fixed-income exposures in the bucket. The stressed value is
    /// always floored at zero.
    /// </summary>
    private static void ApplyFundNavStress(RunModel source, RunModel prepared, string scenario, double signedShock, SpreadStressBucket spreadBucket = SpreadStressBucket.All)
    {
        if (!source.Assets.Any(x => x.IsFund)) return;
        var curves = new CurveSet(source.Curves, false);
        var spread = new SpreadRiskCalculator(source.SpreadParameters);
        foreach (var fundAsset in prepared.Assets.Where(x => x.IsFund))
        {
            var original = source.Assets.FirstOrDefault(x => x.Id.Equals(fundAsset.Id, StringComparison.OrdinalIgnoreCase));
            if (original is null || string.IsNullOrWhiteSpace(original.FundId)) continue;
            var exposures = FundLookThroughValuation.Profile(source, original.FundId, curves, spread, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            double dependentFactor;
            if (scenario.Equals("Equity down", StringComparison.OrdinalIgnoreCase))
            {
                // Example: shock -0.39 with equity exposure 0.6 gives factor 1 - 0.234 = 0.766. A
                // negative total exposure is floored to 0, which gives factor 1.
                var nominalEquityWeight = Math.Max(0.0, exposures.Sum(x => x.EquityType1Exposure + x.EquityType2Exposure));
                dependentFactor = Math.Max(0.0, 1.0 + signedShock * nominalEquityWeight);
            }
            else
            {
                double priceReturn = exposures.Sum(x =>
                {
                    // An exposure counts as fixed income by its class or by having any positive
                    // modified or effective duration.
                    bool fixedIncome = InputCatalog.IsFixedIncomeAsset(x.AssetClass) || x.ModifiedDuration > 0.0 || x.EffectiveDuration > 0.0;
                    // Duration is taken as spread duration first, then effective, then modified.
                    var duration = Math.Max(0.0, x.SpreadDuration > 0.0 ? x.SpreadDuration : (x.EffectiveDuration > 0.0 ? x.EffectiveDuration : x.ModifiedDuration));
                    bool useSpread = fixedIncome && MatchesSpreadBucket(x, spreadBucket);
                    // Example: weight 0.5, duration 5, shock 0.01 gives 0.5 × (e^-0.05 - 1) ≈
                    // -0.0244, so the factor is about 0.9756. Exposures outside the bucket
                    // contribute 0.
                    var childReturn = (useSpread ? Math.Exp(-duration * signedShock) : 1.0) - 1.0;
                    return x.Weight * childReturn;
                });
                dependentFactor = 1.0 + priceReturn;
            }
            fundAsset.MarketValue = Math.Max(0.0, EffectiveMarketValue(original) * dependentFactor);
        }
    }

    private static bool IsKeyRateScenario(string scenario) => CashflowScenarios.IsKeyRate(scenario);

    /// <summary>
    /// Example: ShockBp 10 gives -0.001 for "KeyRate-1bp" and +0.001 for any other key-rate
    /// scenario. The sign of ShockBp itself is ignored.
    /// </summary>
    private static double KeyRateShockDecimal(string scenario, KeyRateBucketInput bucket)
    {
        double magnitude = Math.Abs(bucket.ShockBp) / 10000.0;
        return scenario.Equals("KeyRate-1bp", StringComparison.OrdinalIgnoreCase) ? -magnitude : magnitude;
    }

    /// <summary>
    /// Standard names come back in their catalogue spelling, so "credit spread widening" maps to
    /// the stored form. A tailored name survives only if its stress exists and is enabled. Anything
    /// else, null included, becomes "Base".
    /// </summary>
    private static string NormalizeScenario(RunModel run, string scenario)
    {
        var standard = CashflowScenarios.Standard.FirstOrDefault(x => x.Equals(scenario ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        if (standard is not null) return standard;
        if (!CashflowScenarios.IsTailored(scenario)) return "Base";
        var id = CashflowScenarios.TailoredId(scenario);
        var tailored = run.TailoredMarketStresses.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && x.Enabled);
        return tailored is null ? "Base" : CashflowScenarios.Tailored(tailored.Id);
    }

    /// <summary>
    /// Returns the requested bucket unchanged when a bucket of that name exists. Otherwise it
    /// returns the bucket with the smallest FromYears, or an empty string when the run has none.
    /// </summary>
    private static string ResolveKeyRateBucket(RunModel run, string requested)
    {
        if (!string.IsNullOrWhiteSpace(requested) && run.KeyRateBuckets.Any(x => x.Name.Equals(requested, StringComparison.OrdinalIgnoreCase))) return requested;
        return run.KeyRateBuckets.OrderBy(x => x.FromYears).Select(x => x.Name).FirstOrDefault() ?? string.Empty;
    }

    private static RunModel DeepClone(RunModel run) => RunModelCloning.Clone(run, "Unable to clone calculation run.");

    /// <summary>
    /// Each point gets the base rate at its tenor plus the tailored shift. Up and Down points also
    /// keep their regulatory gap to base. Example: base 2.0%, parallel up 50 bp and a regulatory Up
    /// rate of 2.8% give an Up point of 2.5% + 0.8% = 3.3%.
    /// </summary>
    private static List<CurvePoint> BuildTailoredScenarioCurves(RunModel source, IReadOnlyList<TailoredMarketStressComponentInput> components)
    {
        var baseCurves = new CurveSet(source.Curves, false);
        var result = new List<CurvePoint>(source.Curves.Count);
        foreach (var point in source.Curves)
        {
            double timeYears = point.TenorYears;
            // The shift for MarketSwap points is measured on the RFR curve, so swap curves move
            // with RFR-based shocks. The base rate itself is still read from the point's own curve
            // type.
            var curveType = point.CurveType == CurveType.MarketSwap ? CurveType.RFR : point.CurveType;
            double shift = TailoredInterestShift(source, baseCurves, point.Regime, point.Currency, curveType, components, timeYears);
            double rate = baseCurves.Rate(point.Regime, point.Currency, point.CurveType, CurveScenario.Base, timeYears) + shift;
            double adjusted = point.Scenario switch
            {
                CurveScenario.Up => rate + baseCurves.Rate(point.Regime, point.Currency, point.CurveType, CurveScenario.Up, timeYears) - baseCurves.Rate(point.Regime, point.Currency, point.CurveType, CurveScenario.Base, timeYears),
                CurveScenario.Down => rate + baseCurves.Rate(point.Regime, point.Currency, point.CurveType, CurveScenario.Down, timeYears) - baseCurves.Rate(point.Regime, point.Currency, point.CurveType, CurveScenario.Base, timeYears),
                _ => rate
            };
            result.Add(new CurvePoint { Regime = point.Regime, Currency = point.Currency, CurveType = point.CurveType, Scenario = point.Scenario, TenorYears = point.TenorYears, Rate = adjusted });
        }
        return result;
    }

    /// <summary>
    /// Adds the component shifts at one tenor. Regulatory up or down adds the Up-minus-Base or
    /// Down-minus-Base gap and ignores magnitude. Parallel and key-rate components use
    /// ±|magnitude|/10000. Key-rate components count only when the named bucket exists and holds
    /// the tenor, and unknown types add nothing. Example: parallel up 25 plus key-rate down 10
    /// inside the bucket gives 0.0015.
    /// </summary>
    private static double TailoredInterestShift(RunModel source, CurveSet curves, Regime regime, string currency, CurveType curveType, IReadOnlyList<TailoredMarketStressComponentInput> components, double timeYears)
    {
        double total = 0.0;
        foreach (var component in components)
        {
            double magnitude = Math.Abs(component.Magnitude);
            if (TailoredMarketStressTypes.EqualsType(component.StressType, "Regulatory interest up"))
                total += curves.Rate(regime, currency, curveType, CurveScenario.Up, timeYears) - curves.Rate(regime, currency, curveType, CurveScenario.Base, timeYears);
            else if (TailoredMarketStressTypes.EqualsType(component.StressType, "Regulatory interest down"))
                total += curves.Rate(regime, currency, curveType, CurveScenario.Down, timeYears) - curves.Rate(regime, currency, curveType, CurveScenario.Base, timeYears);
            else if (TailoredMarketStressTypes.EqualsType(component.StressType, "Parallel interest rate up"))
                total += magnitude / 10000.0;
            else if (TailoredMarketStressTypes.EqualsType(component.StressType, "Parallel interest rate down"))
                total -= magnitude / 10000.0;
            else if ((TailoredMarketStressTypes.EqualsType(component.StressType, "Key-rate interest up") || TailoredMarketStressTypes.EqualsType(component.StressType, "Key-rate interest down")) && source.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(component.KeyRateBucket, StringComparison.OrdinalIgnoreCase)) is { } bucket && InBucket(timeYears, bucket))
                total += magnitude / 10000.0 * (TailoredMarketStressTypes.EqualsType(component.StressType, "Key-rate interest down") ? -1.0 : 1.0);
        }
        return total;
    }
}
