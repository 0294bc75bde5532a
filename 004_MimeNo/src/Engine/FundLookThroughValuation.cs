/*
 * Values a fund (CIU) asset by replacing the wrapper with its underlying exposures and then
 * summing Solvency II module charges over those exposures. Calculate works out the fund's local
 * and reporting-currency value. If the fund has no usable look-through, it is charged as type 2
 * equity in full. Otherwise Profile builds per-unit rows: FullHoldingProfile values real asset
 * rows and recurses into nested funds, and AllocationProfile builds synthetic buckets. Those rows
 * are scaled to the fund value, adjusted in place for fund-level infrastructure and long-term
 * equity, and then summed. When Solvency II is switched off, only value-weighted display analytics
 * are produced.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Fund CIUs mapped to underlying exposures. Valuation uses priced asset rows; where a look-through
/// exists, regulatory SCR is computed on those underlying exposures rather than on the fund wrapper.
/// </summary>
public static class FundLookThroughValuation
{
    /// <summary>
    /// Label written to SpreadDurationSource on both result paths of Calculate; the figure it
    /// describes comes from SpreadDurationOf, weighted by each row's BaseValue.
    /// </summary>
    private const string SpreadDurationSource = "Value-weighted spread duration of the look-through fixed-income holdings";

    /// <summary>
    /// Share of a fund's look-through gross assets at or above which it is classed as a property fund
    /// (property alone) or an equity fund (equity and property together).
    /// </summary>
    public const double PropertyFundShare = 0.8;

    /// <summary>
    /// Display name of a fund carrying no look-through information at all. Such a fund falls back to
    /// Article 168(3) and is treated as type 2 equity in full.
    /// </summary>
    public const string NoLookThrough = "No look-through";

    /// <summary>Why a fund with no look-through is treated as type 2 equity. Carried on every result and exposure built by <see cref="NotLookedThrough"/>.</summary>
    private const string NoLookThroughRule = "No look-through: the fund's holdings and allocations are not known, so the fund is type 2 equity (Delegated Regulation (EU) 2015/35 Art 168(3)).";

    /// <summary>
    /// Simply forwards the asset's own IsFund flag; fund membership is not derived from class, CIC
    /// code or FundId.
    /// </summary>
    public static bool IsFund(AssetInput asset) => asset.IsFund;

    /// <summary>
    /// Resolves the fund, values the wrapper, and either returns the no-look-through treatment or
    /// builds and scales the look-through profile. It throws InvalidDataException when FundId is
    /// blank or matches no fund. Solvency II off gives analytics only; on, it gives module SCRs
    /// summed from the scaled rows.
    /// </summary>
    public static AssetResult Calculate(RunModel run, AssetInput fundAsset, CurveSet curves, SpreadRiskCalculator spreadRisk)
    {
        // FundId must be present before any lookup, because a blank id cannot be matched against
        // run.Funds.
        if (string.IsNullOrWhiteSpace(fundAsset.FundId)) throw new InvalidDataException($"Fund asset '{fundAsset.Id}' does not specify FundId.");
        // The match ignores case and takes the first fund with that id, so with duplicate FundIds
        // the later ones are ignored.
        var fund = run.Funds.FirstOrDefault(x => x.FundId.Equals(fundAsset.FundId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException($"Fund asset '{fundAsset.Id}' references unknown FundId '{fundAsset.FundId}'.");
        // A positive market value wins; zero or negative falls back to notional times dirty price
        // per 100. For example, notional 2,000,000 at 98.5 gives 1,970,000.
        var targetLocal = fundAsset.MarketValue > 0 ? fundAsset.MarketValue : fundAsset.Notional * fundAsset.DirtyPricePer100 / 100.0;
        // Fund currency to reporting currency; every reporting-currency figure in the result is
        // local value times this rate.
        var fundFx = FxConverter.Rate(run, fundAsset.Currency, run.ReportingCurrency);
        // targetBase is the amount the per-unit profile rows are scaled to, so the sum of scaled
        // BaseValues matches the fund's reported value when weights total 1.
        var targetBase = targetLocal * fundFx;
        // No look-through: valued on the very same code path as everything else
        // (targetLocal × market fx over base-case prices), then treated as type 2 equity in full.
        if (!HasLookThrough(run, fund))
            return NotLookedThrough(run, fundAsset, fund, targetLocal, fundFx);
        // A fresh case-insensitive stack starts cycle detection for this fund's tree. Profile rows
        // carry BaseValue equal to their weight, so each is rescaled with targetBase before any
        // sums are taken.
        var scale = Profile(run, fund.FundId, curves, spreadRisk, new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Select(x => x.Scale(targetBase)).ToList();
        // Either way the underlying exposures are shown. What differs is whether Solvency II is then
        // calculated on those exposures or the fund is valued alone.
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run))
        {
            // Only positive-value rows that are fixed income or have a positive modified duration
            // count here, so borrowing rows and pure equity rows never dilute the duration and
            // rating averages.
            var spreadExposures = scale.Where(x => x.BaseValue > 0 && (InputCatalog.IsFixedIncomeAsset(x.AssetClass) || x.ModifiedDuration > 0)).ToList();
            var spreadBase = spreadExposures.Sum(x => x.BaseValue);
            // Value-weighted rating score; with no qualifying rows it falls back to 9.5. For
            // example, rows of 60 at score 3 and 40 at score 6 give (180 + 240) / 100 = 4.2.
            var ratingScore = spreadBase <= 1e-12 ? 9.5 : spreadExposures.Sum(x => x.BaseValue * x.AlvirioRatingScore) / spreadBase;
            // The fund's spread duration is the value-weighted mean of its fixed-income holdings' own
            // spread durations.
            var modifiedDuration = spreadBase <= 1e-12 ? 0 : spreadExposures.Sum(x => x.BaseValue * x.ModifiedDuration) / spreadBase;
            // Same value weighting as the modified duration above, applied to effective duration.
            var effectiveDuration = spreadBase <= 1e-12 ? 0 : spreadExposures.Sum(x => x.BaseValue * x.EffectiveDuration) / spreadBase;
            // Each row contributes its spread duration, or its modified duration where none was
            // determined (see SpreadDurationOf).
            var spreadRiskDuration = spreadBase <= 1e-12 ? 0 : spreadExposures.Sum(x => x.BaseValue * SpreadDurationOf(x)) / spreadBase;
            // Weighted by value times modified duration rather than value alone. For example, 100
            // at D=5 with spread 1% and 100 at D=1 with spread 3% give (0.05 + 0.03) / 6 ≈ 1.33%.
            // The guard tests the absolute denominator so offsetting durations cannot divide by
            // near zero.
            var solvedSpread = Math.Abs(spreadExposures.Sum(x => x.BaseValue * x.ModifiedDuration)) <= 1e-12
                ? 0
                : spreadExposures.Sum(x => x.BaseValue * x.ModifiedDuration * x.ValuationSpread)
                  / spreadExposures.Sum(x => x.BaseValue * x.ModifiedDuration);
            // Analytics-only result: the interest up and down values equal the unstressed value,
            // and no SCR fields are filled. Macaulay duration is reported as the modified
            // duration, and SpreadRiskDuration is floored at 1. Coverage is the sum of the scaled
            // rows' weights.
            return new AssetResult
            {
                Id = fundAsset.Id, Name = fundAsset.Name, AssetClass = fundAsset.AssetClass, Issuer = fundAsset.Issuer,
                IssuerGroup = fundAsset.IssuerGroup, CicCode = fundAsset.EffectiveCicCode, CicDescription = fundAsset.CicDescription,
                Currency = fundAsset.Currency, BaseCurrency = run.ReportingCurrency, FxRateToBase = fundFx,
                LocalBaseValue = targetLocal, BaseValue = targetBase,
                SolvedValuationSpread = solvedSpread, Cqs = 9, AlvirioRating = RatingScale.RatingFromScore(ratingScore),
                AlvirioRatingSource = "Look-through weighted underlying ratings", AlvirioRatingScore = ratingScore,
                RatingBand = RatingScale.BandFromScore(ratingScore),
                LocalInterestUpValue = targetLocal, LocalInterestDownValue = targetLocal,
                InterestUpValue = targetBase, InterestDownValue = targetBase, BindingDirection = "N/A",
                PvWeightedDuration = effectiveDuration, SpreadRiskDuration = Math.Max(1, spreadRiskDuration),
                SpreadDuration = spreadRiskDuration, SpreadDurationSource = SpreadDurationSource,
                ModifiedDuration = modifiedDuration, EffectiveDuration = effectiveDuration, MacaulayDuration = modifiedDuration,
                LookThroughExposures = scale, LookThroughMode = fund.LookThroughMode,
                LookThroughCoverage = scale.Sum(x => x.Weight)
            };
        }
        // Must run before any sums, because it rewrites synthetic infrastructure equity buckets in
        // place when the fund asset itself carries an infrastructure equity type.
        ApplyFundLevelInfrastructure(run, fundAsset, scale);
        // Captured after the infrastructure re-stress but before the fund-level long-term equity
        // step runs on the same rows, so StandardEquityScr reflects equity charges before that
        // step.
        var equityType2 = scale.Sum(x => x.EquityType1Scr + x.EquityType2Scr);
        // Operates on the same scaled list; the type 1, type 2 and long-term equity sums below are
        // read after it.
        EquityRiskCalculator.ApplyFundLevelLongTermEquity(run, fundAsset, scale);
        var interestUp = scale.Sum(x => x.InterestUpValue);
        var interestDown = scale.Sum(x => x.InterestDownValue);
        // Losses are floored at zero per direction. For example, targetBase 100 with up value 97
        // and down value 101 gives an up loss of 3 and a down loss of 0.
        var interestUpLoss = Math.Max(0, targetBase - interestUp);
        var interestDownLoss = Math.Max(0, targetBase - interestDown);
        // Each module below is a plain sum of the rows' already-scaled charges; no diversification
        // happens within a module here.
        var spread = scale.Sum(x => x.SpreadScr);
        var type1 = scale.Sum(x => x.EquityType1Exposure);
        var type2 = scale.Sum(x => x.EquityType2Exposure);
        var lteEligible = scale.Sum(x => x.LongTermEquityEligibleExposure);
        var lteScr = scale.Sum(x => x.LongTermEquityScr);
        var type1Scr = scale.Sum(x => x.EquityType1Scr);
        var type2Scr = scale.Sum(x => x.EquityType2Scr);
        // Type 1 and type 2 are aggregated with the run's correlation instead of being added, so
        // equityScr can be less than type1Scr + type2Scr.
        var equityScr = AlternativeInvestmentEngine.AggregateEquity(type1Scr, type2Scr, AlternativeInvestmentEngine.Type1Type2Correlation(run));
        var property = scale.Sum(x => x.PropertyScr);
        var fx = scale.Sum(x => x.FxScrGross);
        var catastrophe = scale.Sum(x => x.CatastropheStressLoss);
        // Stand-alone figure for the fund as a whole, built from the summed module charges rather
        // than from the rows' own stand-alone figures, so diversification across rows is included.
        // The concentration input is zero.
        var standalone = StandaloneMarketScr(run, targetBase, interestUp, interestDown, spread, equityScr, property, fx, 0);
        // Unlike the Solvency-off filter, a row also qualifies when it carries a positive spread
        // charge, so credit-bearing buckets without a duration still shape the rating and duration
        // averages.
        var spreadExposure = scale.Where(x => x.BaseValue > 0 && (InputCatalog.IsFixedIncomeAsset(x.AssetClass) || x.ModifiedDuration > 0 || x.SpreadScr > 0)).ToList();
        var assets = spreadExposure.Sum(x => x.BaseValue);
        // Value-weighted credit score with the same 9.5 fallback when no spread exposure exists.
        var creditScore = assets <= 1e-12 ? 9.5 : spreadExposure.Sum(x => x.BaseValue * x.AlvirioRatingScore) / assets;
        var weightedModifiedDuration = assets <= 1e-12 ? 0 : spreadExposure.Sum(x => x.BaseValue * x.ModifiedDuration) / assets;
        // Value-weighted mean effective duration of the fixed-income look-through holdings.
        var weightedEffectiveDuration = assets <= 1e-12 ? 0 : spreadExposure.Sum(x => x.BaseValue * x.EffectiveDuration) / assets;
        // PvWeightedDuration is filled from the weighted effective duration, while this
        // spread-duration average feeds SpreadDuration and, floored at 1, SpreadRiskDuration.
        var pvWeightedDuration = assets <= 1e-12 ? 0 : spreadExposure.Sum(x => x.BaseValue * SpreadDurationOf(x)) / assets;
        // Weighting base for the solved spread; the absolute value guards against offsetting long
        // and short durations.
        var absoluteDuration = Math.Abs(spreadExposure.Sum(x => x.BaseValue * x.ModifiedDuration));
        // The solved spread is weighted by value times duration, exactly as in the Solvency-off
        // branch.
        var solvedSpreadResult = absoluteDuration <= 1e-12 ? 0 : spreadExposure.Sum(x => x.BaseValue * x.ModifiedDuration * x.ValuationSpread) / spreadExposure.Sum(x => x.BaseValue * x.ModifiedDuration);
        // The local stressed values divide the reporting-currency figures back by the fund rate,
        // giving zero when that rate is zero. The interest charge is the larger loss, and a tie
        // binds Up. SpreadStress expresses the spread charge as a share of fund value.
        return new AssetResult
        {
            Id = fundAsset.Id, Name = fundAsset.Name, AssetClass = fundAsset.AssetClass, Issuer = fundAsset.Issuer,
            IssuerGroup = fundAsset.IssuerGroup, CicCode = fundAsset.EffectiveCicCode, CicDescription = fundAsset.CicDescription,
            Currency = fundAsset.Currency, BaseCurrency = run.ReportingCurrency, FxRateToBase = fundFx,
            LocalBaseValue = targetLocal, BaseValue = targetBase, SolvedValuationSpread = solvedSpreadResult,
            // Interest-rate values under the two supervisory curve stresses.
            LocalInterestUpValue = fundFx == 0 ? 0 : interestUp / fundFx, LocalInterestDownValue = fundFx == 0 ? 0 : interestDown / fundFx,
            InterestUpValue = interestUp, InterestDownValue = interestDown,
            InterestScr = Math.Max(interestUpLoss, interestDownLoss), BindingDirection = interestUpLoss >= interestDownLoss ? "Up" : "Down",
            SpreadStress = targetBase <= 1e-12 ? 0 : spread / targetBase, SpreadScr = spread,
            EquityType1Exposure = type1, EquityType2Exposure = type2, LongTermEquityEligibleExposure = lteEligible,
            StandardEquityScr = equityType2, LongTermEquityScr = lteScr, EquityType1Scr = type1Scr, EquityType2Scr = type2Scr,
            EquityScr = equityScr,
            EquityRiskRule = fundAsset.UseLongTermEquityTreatment
                ? $"Explicit fund-level Long-Term Equity assertion; portfolio {fundAsset.LongTermEquityPortfolioId}; eligible fraction {fundAsset.LongTermEquityEligibleFraction:P1}; evidence {fundAsset.LongTermEquityEvidence}."
                : "Underlying Type 1 / Type 2 equity treatment; no fund-level Long-Term Equity assertion.",
            PropertyScr = property, FxScrGross = fx,
            ScrCoverageStatus = AssetRegulatoryCatalog.ScrCoverageStatus(fundAsset),
            ScrCoverageNote = AssetRegulatoryCatalog.ScrCoverageNote(fundAsset),
            CatastropheStressLoss = catastrophe,
            CatastropheModule = string.Join("; ", scale.Where(x => x.CatastropheStressLoss > 0).Select(x => x.CatastropheModule).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)),
            StandaloneMarketScr = standalone,
            SpreadRule = "Article 84 look-through — " + fund.LookThroughMode,
            PvWeightedDuration = weightedEffectiveDuration, SpreadRiskDuration = Math.Max(1, pvWeightedDuration),
            SpreadDuration = pvWeightedDuration, SpreadDurationSource = SpreadDurationSource,
            Cqs = 9, AlvirioRating = RatingScale.RatingFromScore(creditScore), AlvirioRatingSource = "Look-through weighted underlying ratings",
            AlvirioRatingScore = creditScore, RatingBand = RatingScale.BandFromScore(creditScore),
            RatingRule = "Fund-level display metric only; regulatory SCR is calculated on underlying exposures.",
            ModifiedDuration = weightedModifiedDuration, EffectiveDuration = weightedEffectiveDuration, MacaulayDuration = weightedModifiedDuration, YieldToMaturity = 0, Convexity = 0,
            LookThroughExposures = scale, LookThroughMode = fund.LookThroughMode,
            LookThroughCoverage = scale.Sum(x => x.Weight)
        };
    }

    /// <summary>
    /// Builds the per-unit exposure rows of one fund, recursing through nested funds. The stack
    /// holds the fund ids on the current path: re-entering an id already on it throws, for example
    /// A → B → A. The finally block pops the id, so the same fund may still appear in separate
    /// branches.
    /// </summary>
    public static List<FundLookThroughExposure> Profile(RunModel run, string fundId, CurveSet curves, SpreadRiskCalculator spreadRisk, HashSet<string> stack)
    {
        // HashSet.Add returns false when the id is already on the path, which is what detects the
        // cycle.
        if (!stack.Add(fundId)) throw new InvalidDataException($"Fund look-through cycle detected at FundId '{fundId}'.");
        try
        {
            // Looked up again by id, so nested funds reached through holdings resolve the same
            // case-insensitive way as the top-level fund.
            var fund = run.Funds.FirstOrDefault(x => x.FundId.Equals(fundId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException($"Unknown FundId '{fundId}'.");
            // No look-through: a single wrapper exposure, carrying no details of any kind.
            if (!HasLookThrough(run, fund))
                return [NotLookedThroughLine(run, fund)];
            // Mode strings are matched exactly and case-sensitively. HasLookThrough treats every
            // non-"Full Holdings" mode as allocation-based, so an unsupported mode that has
            // allocation rows reaches the throwing arm.
            return fund.LookThroughMode switch
            {
                "Full Holdings" => FullHoldingProfile(run, fund, curves, spreadRisk, stack),
                "Aggregated Look-through" => AllocationProfile(run, fund, curves, spreadRisk, "Aggregated look-through"),
                "Target / last reported allocation" => AllocationProfile(run, fund, curves, spreadRisk, "Target / last reported allocation"),
                _ => throw new InvalidDataException($"Fund '{fund.FundId}' has unsupported LookThroughMode '{fund.LookThroughMode}'.")
            };
        }
        finally { stack.Remove(fundId); }
    }

    /// <summary>
    /// Turns Fund Holdings rows into exposure rows in holding order. Fund references recurse
    /// through Profile, and asset references are valued in full through the solvency engine and
    /// then converted per unit of weight.
    /// </summary>
    private static List<FundLookThroughExposure> FullHoldingProfile(RunModel run, FundInput fund, CurveSet curves, SpreadRiskCalculator spreadRisk, HashSet<string> stack)
    {
        // Zero, NaN and infinite weights are dropped before validation; negative weights
        // (borrowing) are kept.
        var holdings = run.FundHoldings.Where(x => x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && x.Weight != 0 && double.IsFinite(x.Weight)).ToList();
        // Throws unless some weight is positive and the net total is within 0.5% of 100%.
        ValidateWeights(fund.FundId, holdings.Select(x => x.Weight), "Fund Holdings");
        var rows = new List<FundLookThroughExposure>();
        foreach (var h in holdings)
        {
            // A nested fund contributes its own rows, each rescaled by this holding's weight. Each
            // row is relabelled with the parent/holding → child path, so the origin of every line
            // stays traceable.
            if (h.ReferenceType.Equals("Fund", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var child in Profile(run, h.ReferenceId, curves, spreadRisk, stack))
                    rows.Add(child.ScaleWeight(h.Weight, $"{fund.FundId}/{h.HoldingId} → {h.ReferenceId}"));
                // Skips the asset lookup below, since a fund reference has no asset row.
                continue;
            }
            // Asset ids match case-insensitively, and the first match wins.
            var asset = run.Assets.FirstOrDefault(x => x.Id.Equals(h.ReferenceId, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException($"Fund '{fund.FundId}' holding '{h.HoldingId}' references unknown Asset '{h.ReferenceId}'.");
            // Fund assets must be reached through ReferenceType 'Fund', so that their own
            // look-through, not their wrapper value, is used.
            if (asset.IsFund) throw new InvalidDataException($"Fund '{fund.FundId}' holding '{h.HoldingId}' references fund asset '{asset.Id}' as Asset. Use ReferenceType='Fund' and its FundId instead.");
            // Only assets flagged LookThroughOnly may be held inside a fund, which keeps them from
            // also counting as direct balance-sheet holdings.
            if (!asset.LookThroughOnly) throw new InvalidDataException($"Fund '{fund.FundId}' holding '{h.HoldingId}' references asset '{asset.Id}' which is not marked LookThroughOnly. Mark it LookThroughOnly to prevent balance-sheet double counting.");
            // Valued in full like any other asset.
            var calculated = SolvencyCalculationEngine.CalculateAsset(run, asset, curves, spreadRisk, false, false);
            // FromAsset re-expresses the computed result per unit of the holding weight.
            rows.Add(FromAsset(run, asset, calculated, h.Weight, $"Full holding {h.HoldingId}: {asset.Id} {asset.Name}"));
        }
        // Rows come back per unit of fund value; Calculate scales them afterwards.
        return rows;
    }

    /// <summary>
    /// Values each allocation bucket with its declared duration and spread. The bucket is synthetic;
    /// its investment kind decides the market treatment, so interest-rate, spread, equity, property
    /// and FX stresses remain calculable from the stated bucket alone.
    /// </summary>
    private static List<FundLookThroughExposure> AllocationProfile(RunModel run, FundInput fund, CurveSet curves, SpreadRiskCalculator spreadRisk, string sourceMode)
    {
        // Same filtering as Fund Holdings: zero and non-finite weights are dropped, and negatives
        // are kept as borrowing.
        var allocations = run.FundAllocations.Where(x => x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && x.Weight != 0 && double.IsFinite(x.Weight)).ToList();
        ValidateWeights(fund.FundId, allocations.Select(x => x.Weight), "Fund Allocations");
        // Every stress below is zero when Solvency II is off, so every SCR field of the rows stays
        // zero in that case.
        var solvencyApplies = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var type1Stress = solvencyApplies ? AlvirioEquityRisk.Type1Stress(run) : 0;
        var type2Stress = solvencyApplies ? AlvirioEquityRisk.Type2Stress(run) : 0;
        var correlation = solvencyApplies ? AlternativeInvestmentEngine.Type1Type2Correlation(run) : 0;
        // 0.25 is passed to Scalar as the fallback for the property stress, and likewise for the
        // FX stress on the next line.
        var propertyStress = solvencyApplies ? SolvencyCalculationEngine.Scalar(run, "PropertyStress", 0.25) : 0;
        var fxStress = solvencyApplies ? SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25) : 0;
        var rows = new List<FundLookThroughExposure>();
        foreach (var a in allocations)
        {
            // The bucket's rates move by its stated duration against the supervisory up and down
            // risk-free curves, mapped through exp(-D Δy). Without a duration it does not move.
            var up = 1.0; var down = 1.0;
            // Effective duration falls back to modified duration; with neither positive, the
            // bucket keeps factors of 1.
            var effectiveDuration = a.EffectiveDuration > 0 ? a.EffectiveDuration : a.ModifiedDuration;
            // Only used in the row's note text; the FX charge below depends on currency alone.
            var fxRate = FxConverter.Rate(run, a.Currency, run.ReportingCurrency);
            if (solvencyApplies && effectiveDuration > 0)
            {
                // The curve is read at no less than a quarter-year, but the exponent uses the
                // unfloored duration. For example, D=5 with the up rate 0.5% above base gives
                // exp(-0.025) ≈ 0.9753 per unit.
                var bucketDuration = Math.Max(0.25, effectiveDuration);
                var rateBase = curves.Rate(run.Regime, a.Currency, CurveType.RFR, CurveScenario.Base, bucketDuration);
                var rateU = curves.Rate(run.Regime, a.Currency, CurveType.RFR, CurveScenario.Up, bucketDuration);
                var rateD = curves.Rate(run.Regime, a.Currency, CurveType.RFR, CurveScenario.Down, bucketDuration);
                up = Math.Exp(-effectiveDuration * (rateU - rateBase));
                down = Math.Exp(-effectiveDuration * (rateD - rateBase));
            }
            // The investment kind comes from the asset class and the fund type, and drives the
            // synthetic class, the equity typing and the property charge.
            var kind = InvestmentKinds.OfAllocation(a.AssetClass, fund.FundType);
            // A one-unit synthetic asset lets the shared spread treatment handle the bucket as if
            // it were a security.
            var syntheticAsset = SyntheticAsset(a, kind);
            var spread = 0.0;
            var spreadNote = "Shared look-through exposure; regulatory spread treatment not calculated.";
            var type1 = 0.0;
            var type2 = 0.0;
            var eq1 = 0.0;
            var eq2 = 0.0;
            var equity = 0.0;
            var propertyValue = 0.0;
            var fxValue = 0.0;
            var standalone = 0.0;
            // The CIC code is set from the synthetic asset's class before credit quality is
            // attached, and is read back as EffectiveCicCode on the row.
            syntheticAsset.CicCode = AssetRegulatoryCatalog.DefaultCicCode(syntheticAsset);
            syntheticAsset.SetDerivedCreditQuality(a.AlvirioRating, sourceMode, a.Cqs, sourceMode, null);
            // The whole Type 1/2 basis comes from the one shared taxonomy, so a fund
            // allocation cannot be rated Type 1/2 away from any other input surface.
            var (isType1, isType2, t1, t2) = AllocationEquity(run, a.AssetClass, kind, type1Stress, type2Stress);
            // A negative weight is treated as borrowing whatever its asset class.
            var borrowing = a.Weight < 0;
            // Borrowing rows carry no type 1 or type 2 exposure; otherwise the full weight goes to
            // whichever type applies.
            type1 = !borrowing && isType1 ? a.Weight : 0; type2 = !borrowing && isType2 ? a.Weight : 0;
            // A negative weight is borrowing of the fund, not an allocation to a market: it can only
            // change the fund's rates exposure, so it earns no stand-alone SCR in any module but
            // Interest rate risk.
            if (solvencyApplies && borrowing)
            {
                spreadNote = "Borrowing of the fund: interest rate risk only.";
                // Only the interest inputs are non-zero, so the stand-alone figure reduces to the
                // interest loss on the borrowed amount.
                standalone = StandaloneMarketScr(run, a.Weight, a.Weight * up, a.Weight * down, 0, 0, 0, 0, 0);
            }
            else if (solvencyApplies)
            {
                // The spread sub-module runs the synthetic bucket through the full treatment ladder.
                (spread, spreadNote) = spreadRisk.Calculate(
                    syntheticAsset, run.Regime,
                    // Only a fixed-income or debt bucket takes the duration-based treatment.
                    InputCatalog.IsFixedIncomeAsset(syntheticAsset.AssetClass) || InvestmentKinds.IsDebt(kind)
                        ? Math.Max(1, a.ModifiedDuration > 0 ? a.ModifiedDuration : effectiveDuration) : null,
                    null);
                // The synthetic asset has a market value of 1, so the spread result is taken per
                // unit and scaled by the bucket weight.
                spread = a.Weight * spread;
                // Each equity charge is exposure times the stress chosen by AllocationEquity.
                eq1 = type1 * t1; eq2 = type2 * t2;
                equity = AlternativeInvestmentEngine.AggregateEquity(eq1, eq2, correlation);
                // Only buckets of kind "Property" take the property stress, on their full weight.
                propertyValue = kind == "Property" ? a.Weight * propertyStress : 0;
                // Any bucket not in the reporting currency takes the FX stress on its full weight.
                fxValue = a.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 0 : a.Weight * fxStress;
                // The row's own stand-alone figure; it uses the same aggregation as the fund-level
                // one but covers this bucket alone.
                standalone = StandaloneMarketScr(run, a.Weight, a.Weight * up, a.Weight * down, spread, equity, propertyValue, fxValue, 0);
            }
            // ReferenceName holds the allocation's country, issuer fields are left empty, and
            // BaseValue equals the weight. The rating score and band are derived from the stated
            // rating text.
            rows.Add(new FundLookThroughExposure
            {
                InvestmentKind = kind, SpreadTreatment = syntheticAsset.SpreadTreatment,
                LoanToValue = a.LoanToValue,
                ReferenceId = a.AllocationId, ReferenceName = a.Country, SourceMode = sourceMode, AssetClass = a.AssetClass,
                PropertyType = a.PropertyType,
                Issuer = string.Empty, IssuerGroup = string.Empty, CicCode = syntheticAsset.EffectiveCicCode,
                ConcentrationTreatment = syntheticAsset.ConcentrationTreatment,
                Currency = a.Currency, Weight = a.Weight, BaseValue = a.Weight,
                InterestUpValue = a.Weight * up, InterestDownValue = a.Weight * down,
                SpreadScr = spread, EquityType1Exposure = type1, EquityType2Exposure = type2,
                EquityType1Scr = eq1, EquityType2Scr = eq2, EquityScr = equity, PropertyScr = propertyValue, FxScrGross = fxValue,
                StandaloneMarketScr = standalone, IsActualAsset = false,
                AlvirioRating = a.AlvirioRating, Cqs = a.Cqs, AlvirioRatingScore = RatingScale.Score(a.AlvirioRating), RatingBand = RatingScale.Band(a.AlvirioRating),
                ModifiedDuration = a.ModifiedDuration, EffectiveDuration = effectiveDuration, SpreadDuration = a.ModifiedDuration > 0 ? a.ModifiedDuration : effectiveDuration, ValuationSpread = a.ValuationSpread,
                Note = $"{sourceMode}; {spreadNote}; reporting FX {fxRate:N6}. Synthetic exposure bucket: no individual security cashflow model exists."
            });
        }
        // Rows follow allocation order and are per unit of fund value.
        return rows;
    }

    /// <summary>
    /// Spread duration of one look-through holding, falling back to modified duration where no spread
    /// duration was determined.
    /// </summary>
    private static double SpreadDurationOf(FundLookThroughExposure x)
        => x.SpreadDuration > 0 ? x.SpreadDuration : x.ModifiedDuration;

    /// <summary>
    /// Converts a valued asset into a per-weight row in one of three ways. With Solvency II off, it
    /// builds an analytics-only row with unstressed interest values. With a negative weight, it
    /// builds an interest-only row using the asset's own up and down ratios. Otherwise every module
    /// charge is taken per unit of the asset's absolute value and multiplied by the weight.
    /// </summary>
    private static FundLookThroughExposure FromAsset(RunModel run, AssetInput asset, AssetResult r, double weight, string note)
    {
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run))
        {
            // Absolute value, so a negatively valued asset still yields positive exposure shares.
            var postAssetValue = Math.Abs(r.BaseValue);
            // For a near-zero-valued asset the share falls back to the class name: a class
            // containing "Equity" counts as fully type 1.
            var valueT1 = weight * (postAssetValue <= 1e-12
                ? (asset.AssetClass.Contains("Equity", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                : r.EquityType1Exposure / postAssetValue);
            // The same zero-value fallback for type 2 uses the type 2 alternative test instead of
            // the class name.
            var valueT2 = weight * (postAssetValue <= 1e-12
                ? (AlternativeInvestmentEngine.IsType2Alternative(asset) ? 1 : 0)
                : r.EquityType2Exposure / postAssetValue);
            // No SCR fields are set; interest up and down values equal the weight, so nothing
            // moves.
            return new FundLookThroughExposure
            {
                InvestmentKind = InvestmentKinds.Of(asset), SpreadTreatment = asset.SpreadTreatment,
                LoanToValue = LoanToValueOf(asset), LoanSubtype = asset.LoanSubtypeDisplay,
                ReferenceId = asset.Id, ReferenceName = asset.Name, SourceMode = "Full Holdings",
                AssetClass = asset.AssetClass, PropertyType = RealEstateCatalog.PropertyTypeOf(asset).Item1,
                Issuer = asset.Issuer, IssuerGroup = asset.IssuerGroup, CicCode = asset.EffectiveCicCode,
                ConcentrationTreatment = asset.ConcentrationTreatment, Currency = asset.Currency,
                Weight = weight, EquityType1Exposure = valueT1, EquityType2Exposure = valueT2,
                BaseValue = weight, InterestUpValue = weight, InterestDownValue = weight,
                IsActualAsset = true, AlvirioRating = r.AlvirioRating, Cqs = r.Cqs,
                AlvirioRatingScore = r.AlvirioRatingScore, RatingBand = r.RatingBand,
                ModifiedDuration = r.ModifiedDuration, EffectiveDuration = r.EffectiveDuration, SpreadDuration = r.SpreadDuration,
                ValuationSpread = r.SolvedValuationSpread,
                Note = note + "; an asset row (LookThroughOnly): valuation and analytics only, as Solvency II is switched off."
            };
        }
        // Borrowing inside a full-holdings fund carries interest-rate risk only, mirroring the
        // allocation path.
        if (weight < 0)
        {
            // Ratio of stressed to base value. For example, base 200 and up 190 give 0.95; at
            // weight -0.1 the up value is -0.095, so the up loss max(0, -0.1 + 0.095) is zero and
            // only the down side can bind.
            var assetUpFactor = Math.Abs(r.BaseValue) <= 1e-12 ? 1 : r.InterestUpValue / r.BaseValue;
            var assetDownFactor = Math.Abs(r.BaseValue) <= 1e-12 ? 1 : r.InterestDownValue / r.BaseValue;
            // Equity, spread, property and FX charges are left unset, so only the interest inputs
            // feed the stand-alone figure.
            return new FundLookThroughExposure
            {
                InvestmentKind = InvestmentKinds.Of(asset), SpreadTreatment = asset.SpreadTreatment,
                LoanToValue = LoanToValueOf(asset), LoanSubtype = asset.LoanSubtypeDisplay,
                ReferenceId = asset.Id, ReferenceName = asset.Name, SourceMode = "Full Holdings",
                AssetClass = asset.AssetClass, PropertyType = RealEstateCatalog.PropertyTypeOf(asset).Item1,
                Issuer = asset.Issuer, IssuerGroup = asset.IssuerGroup, CicCode = asset.EffectiveCicCode,
                ConcentrationTreatment = asset.ConcentrationTreatment, Currency = asset.Currency,
                Weight = weight, BaseValue = weight, InterestUpValue = weight * assetUpFactor, InterestDownValue = weight * assetDownFactor,
                StandaloneMarketScr = StandaloneMarketScr(run, weight, weight * assetUpFactor, weight * assetDownFactor, 0, 0, 0, 0, 0),
                IsActualAsset = true, AlvirioRating = r.AlvirioRating, Cqs = r.Cqs, AlvirioRatingScore = r.AlvirioRatingScore,
                RatingBand = r.RatingBand, ModifiedDuration = r.ModifiedDuration, EffectiveDuration = r.EffectiveDuration, SpreadDuration = r.SpreadDuration,
                ValuationSpread = r.SolvedValuationSpread,
                Note = note + "; borrowing of the fund (negative weight): interest rate risk only."
            };
        }
        // Fund scaling preserves the component result's own market allocation.
        var type1Stress = AlvirioEquityRisk.Type1Stress(run);
        // 0.25 is again the fallback passed to Scalar for the property stress, and for the FX
        // stress on the next line.
        var propertyStress = SolvencyCalculationEngine.Scalar(run, "PropertyStress", 0.25);
        var fxStress = SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25);
        // Near-zero base value means ratios of 1, so the row does not move under either curve.
        var assetUp = Math.Abs(r.BaseValue) <= 1e-12 ? 1 : r.InterestUpValue / r.BaseValue;
        var assetDown = Math.Abs(r.BaseValue) <= 1e-12 ? 1 : r.InterestDownValue / r.BaseValue;
        // The spread ratio divides by the signed base value, whereas the equity and other ratios
        // below divide by its absolute value.
        var assetSpread = weight * (Math.Abs(r.BaseValue) <= 1e-12 ? 0 : r.SpreadScr / r.BaseValue);
        // Shared denominator for the equity, long-term equity, catastrophe and equity-release
        // property ratios.
        var assetValue = Math.Abs(r.BaseValue);
        // A zero-valued equity-class asset is treated as fully type 1.
        var assetT1 = weight * (assetValue <= 1e-12
            ? (asset.AssetClass.Contains("Equity", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            : r.EquityType1Exposure / assetValue);
        var assetT2 = weight * (assetValue <= 1e-12
            ? (AlternativeInvestmentEngine.IsType2Alternative(asset) ? 1 : 0)
            : r.EquityType2Exposure / assetValue);
        // In the zero-value fallback the charge is weight times the type 1 stress itself,
        // consistent with a fully type 1 exposure.
        var assetEq1 = weight * (assetValue <= 1e-12
            ? (asset.AssetClass.Contains("Equity", StringComparison.OrdinalIgnoreCase) ? type1Stress : 0)
            : r.EquityType1Scr / assetValue);
        // The fallback uses the asset-specific type 2 stress for type 2 alternatives.
        var assetEq2 = weight * (assetValue <= 1e-12
            ? (AlternativeInvestmentEngine.IsType2Alternative(asset) ? AlternativeInvestmentEngine.Type2Stress(run, asset) : 0)
            : r.EquityType2Scr / assetValue);
        // Type 1 and type 2 are re-aggregated with the run correlation at row level.
        var assetEquity = AlternativeInvestmentEngine.AggregateEquity(assetEq1, assetEq2, AlternativeInvestmentEngine.Type1Type2Correlation(run));
        // A class containing "Property" is charged the flat property stress on its full weight,
        // ignoring the asset's own property figure. Only equity release mortgages carry their own
        // PropertyScr ratio, and everything else gets zero.
        var assetProperty = asset.AssetClass.Contains("Property", StringComparison.OrdinalIgnoreCase)
            ? weight * propertyStress
            : EquityReleaseMortgageEngine.IsEquityRelease(asset) && assetValue > 1e-12 ? weight * r.PropertyScr / assetValue : 0;
        // FX is charged on the full weight whenever the asset's currency differs from the
        // reporting currency.
        var assetFx = asset.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 0 : weight * fxStress;
        // The holding's own stand-alone market SCR at its weight.
        var assetStandalone = StandaloneMarketScr(run, weight, weight * assetUp, weight * assetDown, assetSpread, assetEquity, assetProperty, assetFx, 0);
        // Long-term equity and catastrophe figures are scaled per unit of absolute value in the
        // same way as the other modules.
        return new FundLookThroughExposure
        {
            InvestmentKind = InvestmentKinds.Of(asset), SpreadTreatment = asset.SpreadTreatment,
            LoanToValue = LoanToValueOf(asset), LoanSubtype = asset.LoanSubtypeDisplay,
            ReferenceId = asset.Id, ReferenceName = asset.Name, SourceMode = "Full Holdings", AssetClass = asset.AssetClass,
            PropertyType = RealEstateCatalog.PropertyTypeOf(asset).Item1, Issuer = asset.Issuer, IssuerGroup = asset.IssuerGroup,
            CicCode = asset.EffectiveCicCode, ConcentrationTreatment = asset.ConcentrationTreatment, Currency = asset.Currency,
            Weight = weight, BaseValue = weight, InterestUpValue = weight * assetUp, InterestDownValue = weight * assetDown,
            SpreadScr = assetSpread, EquityType1Exposure = assetT1, EquityType2Exposure = assetT2,
            LongTermEquityEligibleExposure = weight * (assetValue <= 1e-12 ? 0 : r.LongTermEquityEligibleExposure / assetValue),
            LongTermEquityScr = weight * (assetValue <= 1e-12 ? 0 : r.LongTermEquityScr / assetValue),
            EquityType1Scr = assetEq1, EquityType2Scr = assetEq2, EquityScr = assetEquity, PropertyScr = assetProperty,
            FxScrGross = assetFx, CatastropheStressLoss = weight * (assetValue <= 1e-12 ? 0 : r.CatastropheStressLoss / assetValue),
            CatastropheModule = r.CatastropheModule, StandaloneMarketScr = assetStandalone, IsActualAsset = true, AlvirioRating = r.AlvirioRating,
            Cqs = r.Cqs, AlvirioRatingScore = r.AlvirioRatingScore, RatingBand = r.RatingBand,
            ModifiedDuration = r.ModifiedDuration, EffectiveDuration = r.EffectiveDuration, SpreadDuration = r.SpreadDuration,
            ValuationSpread = r.SolvedValuationSpread,
            Note = note + "; an asset row (LookThroughOnly): valued and charged in full like any other asset."
        };
    }

    /// <summary>
    /// Square root of vᵀMv over the six module charges, using the correlation matrix for the
    /// binding interest direction. For example, interest 3 and equity 4 with zero correlation
    /// between them give √(9 + 16) = 5.
    /// </summary>
    private static double StandaloneMarketScr(RunModel run, double baseValue, double upValue, double downValue, double spread, double equity, double property, double fx, double concentration)
    {
        // Each direction's loss is floored at zero, so gains never offset other modules.
        var interest = Math.Max(0, baseValue - upValue);
        var down = Math.Max(0, baseValue - downValue);
        var max = Math.Max(interest, down);
        // Ties bind Up, which selects the Up correlation matrix.
        var direction = interest >= down ? "Up" : "Down";
        // The order of this array must match the row and column order of the market correlation
        // matrix.
        var values = new[] { max, equity, property, spread, fx, concentration };
        var matrix = SolvencyCalculationEngine.MarketCorrelationMatrix(run, direction);
        double sum = 0;
        for (var i = 0; i < values.Length; i++)
            for (var j = 0; j < values.Length; j++)
                sum += values[i] * values[j] * matrix[i, j];
        // The sum is clamped at zero before the square root so that a negative quadratic form
        // cannot produce NaN.
        return Math.Sqrt(Math.Max(0, sum));
    }

    /// <summary>
    /// Only positive rows count, so borrowing never reduces gross assets.
    /// </summary>
    public static double GrossAssets(IEnumerable<FundLookThroughExposure> exposures) => exposures.Sum(e => Math.Max(0, e.BaseValue));
    /// <summary>
    /// Property is identified by the asset class text alone, and only from positive rows.
    /// </summary>
    public static double PropertyAssets(IEnumerable<FundLookThroughExposure> exposures) => exposures.Where(e => e.BaseValue > 0 && e.AssetClass.Contains("Property", StringComparison.OrdinalIgnoreCase)).Sum(e => e.BaseValue);

    /// <summary>
    /// True when a fund asset is declared a property fund: by its property type, by a CIC code
    /// ending in 45, or by its fund's Fund Type.
    /// </summary>
    public static bool IsDeclaredPropertyFund(RunModel? run, AssetInput asset)
    {
        // Non-fund assets are never property funds, whatever their other fields say.
        if (!asset.IsFund) return false;
        if (RealEstateCatalog.PropertyTypes.Contains(asset.PropertyType)) return true;
        var code = (asset.EffectiveCicCode ?? string.Empty).Trim();
        // Tests the last two characters of the trimmed effective CIC code.
        if (code.Length >= 2 && code[^2..] == "45") return true;
        // A null run, or a fund that cannot be found, gives false here.
        return (run?.Funds.FirstOrDefault(f => f.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase))?.FundType ?? string.Empty).Equals("Property Fund", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the fund is, from its disclosed look-through alone, as shares of gross assets: 80% or more
    /// property is a property fund; 80% or more equity and property together an equity fund; 20% or
    /// less a fixed income fund; anything in between a mixed fund.
    /// </summary>
    public enum WholeFundKind { Equity, Mixed, FixedIncome, Property }

    /// <summary>
    /// Classifies the fund by shares of gross assets, and returns null when gross assets are not
    /// positive. For example, with gross 100, property 30 and equity 55: the property share 30% is
    /// below 80%, and (55 + 30)/100 = 85% makes it an equity fund.
    /// </summary>
    public static (WholeFundKind Kind, string Basis)? KindFromLookThrough(IReadOnlyCollection<FundLookThroughExposure> exposures)
    {
        var gross = GrossAssets(exposures);
        if (gross <= 0) return null;
        // Absolute values are used so that sign cannot cancel exposures; this equity sum is added
        // to property in the equity share.
        var equity = exposures.Sum(e => Math.Abs(e.EquityType1Exposure) + Math.Abs(e.EquityType2Exposure));
        var property = PropertyAssets(exposures);
        var propertyShare = property / gross;
        if (propertyShare >= PropertyFundShare)
            return (WholeFundKind.Property, $"property fund ({propertyShare:P0} property in its look-through)");
        var equityShare = (equity + property) / gross;
        var what = property > 0 ? "equity and property" : "equity";
        var basis = $"({equityShare:P0} {what} in its look-through)";
        // The boundaries are inclusive: exactly 80% is an equity fund, and exactly 20% is a fixed
        // income fund.
        return equityShare >= PropertyFundShare ? (WholeFundKind.Equity, $"equity fund {basis}")
            : equityShare <= 0.2 ? (WholeFundKind.FixedIncome, $"fixed income fund {basis}")
            : (WholeFundKind.Mixed, $"mixed fund {basis}");
    }

    /// <summary>
    /// An amount's share of the look-through's value, measured against net assets where they are
    /// positive and below gross assets, else against gross assets.
    /// </summary>
    public static double ShareOfValue(IReadOnlyCollection<FundLookThroughExposure> exposures, double amount)
    {
        // A look-through with no positive rows gives a share of zero rather than dividing by zero.
        var gross = GrossAssets(exposures);
        if (gross <= 1e-12) return 0;
        var net = exposures.Sum(e => e.BaseValue);
        // Net assets are the basis only when borrowing makes them smaller than gross. For example,
        // gross 110 and net 100 give basis 100, so an amount of 105 has a share of 1.05, clamped
        // to the range 0 to 1.1.
        var basis = net > 1e-12 && net < gross ? net : gross;
        return Math.Clamp(amount / basis, 0.0, gross / basis);
    }

    /// <summary>
    /// An allocation row's standard-formula equity treatment, from the one shared taxonomy,
    /// following the row's asset class words and investment kind.
    /// </summary>
    private static (bool IsType1, bool IsType2, double Type1, double Type2) AllocationEquity(RunModel run, string assetClass, string kind, double type1Stress, double type2Stress)
    {
        // Returns the type flags and the stresses to apply; the type 1 slot always holds the type
        // 1 stress passed in.
        var words = InvestmentKinds.Words(assetClass);
        // "non" and "listed" both present counts as unlisted, so "non-listed" is caught once Words
        // splits it.
        bool looksUnlisted = words.Contains("unlisted") || words.Contains("private") || (words.Contains("non") && words.Contains("listed"));
        // Infrastructure equity defaults to type 2; it is type 1 only when "listed" appears
        // without any unlisted marker.
        if (kind == "Infrastructure equity")
        {
            // Qualifying and corporate infrastructure equity each take their own type 2 stress;
            // otherwise listed infrastructure is type 1 and unlisted type 2.
            if (words.Contains("qualifying"))
                return (false, true, type1Stress, words.Contains("corporate") || words.Contains("corporates") ? AlvirioEquityRisk.InfrastructureCorporateStress(run) : AlvirioEquityRisk.InfrastructureStress(run));
            // Corporate infrastructure without "qualifying" still takes the corporate
            // infrastructure stress.
            if (words.Contains("corporate") || words.Contains("corporates"))
                return (false, true, type1Stress, AlvirioEquityRisk.InfrastructureCorporateStress(run));
            // For example, "Infrastructure equity" has no "listed", so it is type 2, while "Listed
            // infrastructure equity" is type 1.
            if (!words.Contains("listed") || looksUnlisted)
                return (false, true, type1Stress, type2Stress);
            return (true, false, type1Stress, type2Stress);
        }
        // Other equity-like kinds are always type 2.
        if (InvestmentKinds.IsOtherEquityLike(kind))
            return (false, true, type1Stress, type2Stress);
        if (kind == "Equity")
        {
            // Plain equity is type 1 unless the class words mark it unlisted or private.
            if (!looksUnlisted) return (true, false, type1Stress, type2Stress);
            return (false, true, type1Stress, type2Stress);
        }
        // Any other kind has no equity exposure.
        return (false, false, type1Stress, type2Stress);
    }

    /// <summary>
    /// Thin synthetic AssetInput used to route an allocation row through the
    /// full spread-treatment ladder. Only exists for the lifetime of one
    /// Calculate() call inside this projection; never persisted.
    /// </summary>
    private static AssetInput SyntheticAsset(FundAllocationInput a, string kind)
    {
        // The bucket's own investment kind names the class its security would
        // carry, so the shared spread-class mapping classifies it from there.
        var (assetClass, loanSubtype) = kind switch
        {
            "Residential mortgage" => ("Direct loan / mortgage", "Residential mortgage"),
            "Commercial mortgage" => ("Direct loan / mortgage", "Commercial mortgage / CRE loan"),
            "Equity release mortgage" => ("Direct loan / mortgage", "Equity release mortgage"),
            "Private credit" => ("Direct loan / mortgage", "Direct lending"),
            "Policy loan" => ("Direct loan / mortgage", "Policy loan"),
            "Infrastructure debt" => ("Infrastructure debt", string.Empty),
            "Securitisation" => ("Securitisation tranche", string.Empty),
            _ => (a.AssetClass, string.Empty)
        };
        // A missing spread treatment defaults by kind: loans, insurance-linked and infrastructure
        // debt to a regular rated bond/loan, a securitisation to non-senior non-STS.
        var spreadTreatment = a.SpreadTreatment;
        // Blank or "No spread treatment" both count as missing; kinds not listed below keep the
        // value as given.
        var treatmentMissing = string.IsNullOrWhiteSpace(spreadTreatment)
            || spreadTreatment.Equals("No spread treatment", StringComparison.OrdinalIgnoreCase);
        if (treatmentMissing)
        {
            if (InvestmentKinds.IsLoan(kind) || InvestmentKinds.IsInsuranceLinked(kind) || kind == "Infrastructure debt")
                spreadTreatment = "Regular rated bond/loan";
            else if (treatmentMissing && kind == "Securitisation")
                spreadTreatment = "Non-senior non-STS securitisation";
        }
        // A market value of 1 makes the spread result a per-unit rate, which AllocationProfile
        // multiplies by the weight.
        var synthetic = new AssetInput
        {
            AssetClass = assetClass, Currency = a.Currency, MarketValue = 1,
            Cqs = a.Cqs, SpreadTreatment = spreadTreatment
        };
        // The loan subtype is only set for the loan kinds mapped above.
        if (loanSubtype.Length > 0) synthetic.LoanSubtype = loanSubtype;
        return synthetic;
    }

    /// <summary>
    /// Initial loan-to-value of a look-through exposure, for the concentration screen:
    /// collateral-tied loans and mortgages only.
    /// </summary>
    private static double? LoanToValueOf(AssetInput asset)
    {
        // Only direct-loan assets whose kind is a mortgage report a loan-to-value.
        if (!asset.IsDirectLoanMortgage || !InvestmentKinds.IsMortgage(InvestmentKinds.Of(asset)))
            return null;
        // Written as a negated comparison, so a missing, zero or NaN collateral value all return
        // null.
        if (!(asset.LoanCollateralValue > 1e-12)) return null;
        return asset.LoanLtv;
    }

    /// <summary>
    /// Full Holdings checks Fund Holdings, and every other mode checks Fund Allocations. Rows with
    /// only negative weights do not count, so a fund with only borrowing rows has no look-through.
    /// </summary>
    public static bool HasLookThrough(RunModel run, FundInput fund)
    {
        // A fund has a look-through when its mode's sheet holds at least one positive, finite row for it.
        if (fund.LookThroughMode != "Full Holdings")
            return run.FundAllocations.Any(x => x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && x.Weight > 0 && double.IsFinite(x.Weight));
        return run.FundHoldings.Any(x => x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase) && x.Weight > 0 && double.IsFinite(x.Weight));
    }

    /// <summary>
    /// A fund with no look-through: one exposure and no details, which is then treated in full as
    /// type 2 equity plus one full-weight FX line.
    /// </summary>
    private static AssetResult NotLookedThrough(RunModel run, AssetInput fundAsset, FundInput fund, double targetLocal, double fundFx)
    {
        // Recomputed from the same inputs, so it matches the caller's targetBase.
        var targetBase = targetLocal * fundFx;
        // The base result holds no SCR and an empty look-through with zero coverage; with Solvency
        // II off it is returned as is.
        var result = new AssetResult
        {
            Id = fundAsset.Id, Name = fundAsset.Name, AssetClass = fundAsset.AssetClass, Issuer = fundAsset.Issuer,
            IssuerGroup = fundAsset.IssuerGroup, CicCode = fundAsset.EffectiveCicCode, CicDescription = fundAsset.CicDescription,
            Currency = fundAsset.Currency, BaseCurrency = run.ReportingCurrency, FxRateToBase = fundFx,
            LocalBaseValue = targetLocal, BaseValue = targetBase,
            LocalInterestUpValue = targetLocal, LocalInterestDownValue = targetLocal,
            InterestUpValue = targetBase, InterestDownValue = targetBase, BindingDirection = "N/A",
            Cqs = 9, AlvirioRating = "NR", AlvirioRatingSource = NoLookThrough, RatingBand = "NR",
            SpreadRule = NoLookThroughRule, EquityRiskRule = NoLookThroughRule,
            ScrCoverageStatus = AssetRegulatoryCatalog.ScrCoverageStatus(fundAsset),
            ScrCoverageNote = AssetRegulatoryCatalog.ScrCoverageNote(fundAsset),
            LookThroughExposures = [], LookThroughMode = NoLookThrough, LookThroughCoverage = 0
        };
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run)) return result;
        // A negative fund value is floored to zero exposure. For example, with a value of
        // 1,000,000 and a type 2 stress of 0.49, the equity charge would be 490,000.
        var exposureGross = Math.Max(0, targetBase);
        var equity = exposureGross * AlvirioEquityRisk.Type2Stress(run);
        // FX applies only when the fund asset's currency differs from the reporting currency, at
        // the full exposure.
        var fxScr = fundAsset.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            ? 0 : exposureGross * SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25);
        result.EquityType2Exposure = exposureGross; result.EquityType2Scr = equity; result.EquityScr = equity; result.StandardEquityScr = equity; result.FxScrGross = fxScr;
        // Base, up and down values are equal, so the interest input is zero and only equity and FX
        // aggregate.
        result.StandaloneMarketScr = StandaloneMarketScr(run, targetBase, targetBase, targetBase, 0, equity, 0, fxScr, 0);
        return result;
    }

    /// <summary>
    /// The single wrapper exposure of a fund with no look-through: type 2 equity in full, its
    /// investment kind named from the stated fund type.
    /// </summary>
    private static FundLookThroughExposure NotLookedThroughLine(RunModel run, FundInput fund)
    {
        // Every charge on this line is per unit, since the row's weight is 1; Calculate scales it
        // to the fund value.
        var solvencyApplies = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var equity = solvencyApplies ? AlvirioEquityRisk.Type2Stress(run) : 0;
        var fxScr = solvencyApplies && !fund.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
            ? SolvencyCalculationEngine.Scalar(run, "FxStress", 0.25) : 0;
        var kind = InvestmentKinds.OfFundType(fund.FundType);
        // When the fund type names no kind, "Other alternative" is used.
        return new FundLookThroughExposure
        {
            InvestmentKind = kind.Length > 0 ? kind : "Other alternative", SpreadTreatment = "No spread treatment",
            ReferenceId = fund.FundId, ReferenceName = fund.Name, SourceMode = NoLookThrough,
            AssetClass = "Fund / CIU", Currency = fund.Currency,
            Weight = 1, BaseValue = 1, InterestUpValue = 1, InterestDownValue = 1,
            EquityType2Exposure = 1, EquityType2Scr = equity, EquityScr = equity,
            FxScrGross = fxScr,
            // The wrapper still carries a stand-alone market figure like any other exposure.
            StandaloneMarketScr = solvencyApplies ? StandaloneMarketScr(run, 1, 1, 1, 0, equity, 0, fxScr, 0) : 0,
            IsActualAsset = false, Note = NoLookThroughRule
        };
    }

    /// <summary>
    /// A fund held as qualifying infrastructure or infrastructure corporate equity re-stresses its
    /// synthetic infrastructure equity buckets as type 2 at that infrastructure stress.
    /// </summary>
    internal static void ApplyFundLevelInfrastructure(RunModel run, AssetInput fundAsset, IList<FundLookThroughExposure> exposures)
    {
        // The re-stress applies only under Solvency II and only when the fund asset's normalised
        // equity type is one of the two infrastructure types.
        if (!SolvencyCalculationEngine.IsSolvencyIiEnabled(run)) return;
        var type = Models.AlvirioEquityTypes.Normalize(fundAsset.AlvirioEquityType);
        if (type != "Qualifying infrastructure" && type != "Infrastructure corporate") return;
        // Infrastructure-flagged buckets take the stress of the fund's own infrastructure type.
        var stress = type == "Qualifying infrastructure" ? AlvirioEquityRisk.InfrastructureStress(run) : AlvirioEquityRisk.InfrastructureCorporateStress(run);
        // Correlation is still passed even with no type 1 charge, so EquityScr stays on the same
        // aggregation as the other rows.
        var correlation = AlternativeInvestmentEngine.Type1Type2Correlation(run);
        // Only synthetic, positive infrastructure equity buckets change; real asset rows keep the
        // charges from their own valuation.
        foreach (var exposure in exposures.Where(e => !e.IsActualAsset && e.BaseValue > 0 && e.InvestmentKind == "Infrastructure equity"))
        {
            // The whole bucket moves to type 2, overriding any type 1 classification made by
            // AllocationEquity.
            exposure.EquityType1Exposure = 0; exposure.EquityType2Exposure = exposure.BaseValue;
            exposure.EquityType1Scr = 0; exposure.EquityType2Scr = exposure.BaseValue * stress;
            exposure.EquityScr = AlternativeInvestmentEngine.AggregateEquity(0, exposure.EquityType2Scr, correlation);
            exposure.Note += $"; the fund is held as {type.ToLowerInvariant()} equity: {stress:P1}";
        }
    }

    /// <summary>
    /// Validates the weights of one fund's rows in one sheet. For example, 0.6, 0.5 and -0.1 net to
    /// 100% and pass, while 0.6 and 0.3 give 90% and throw.
    /// </summary>
    private static void ValidateWeights(string fundId, IEnumerable<double> weights, string sheet)
    {
        var scoped = weights.ToList();
        // At least one positive weight is required, so a fund made only of borrowing rows is
        // rejected.
        if (scoped.Where(x => x > 0).Sum() <= 1e-12) throw new InvalidDataException($"Fund '{fundId}' has no positive rows in {sheet}.");
        var total = scoped.Sum();
        // The tolerance is 0.5 percentage points either way on the net total, borrowing rows
        // included.
        if (Math.Abs(total - 1) > 0.005)
            // A short fund is routine — a buffer of cash, receivables or payables — and it is the
            // negative rows that make it short, so the error says that instead of just ~90%.
            throw new InvalidDataException(scoped.Any(x => x < 0) ? $"Fund '{fundId}' weights in {sheet} sum to {total:P2} net of its borrowing rows; expected 100% (tolerance 0.5%)." : $"Fund '{fundId}' weights in {sheet} sum to {total:P2}; expected 100% (tolerance 0.5%).");
    }
}
