using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MimeNo.Engine
{
    public sealed partial class SolvencyCalculationEngine
    {
        /// <summary>
        /// Returns one of several result shapes depending on the run's Solvency II flag, rate
        /// sensitivity and interestRevaluationOnly, and changes the asset as it goes.
        /// interestRevaluationOnly skips credit-quality derivation and returns once the interest
        /// values are known, with no spread, equity or property charges. skipNonEssentialAnalytics
        /// replaces the bumped-spread fixed-income analytics with durations taken from overrides or
        /// the present-value-weighted duration.
        /// </summary>
        internal static AssetResult CalculateAsset(RunModel run, AssetInput asset, CurveSet curves, SpreadRiskCalculator spreadRisk, bool skipNonEssentialAnalytics = false, bool interestRevaluationOnly = false)
        {
            // When false, no up or down scenario is valued: stressed values equal the base value,
            // and InterestScr is zero or left unset.
            bool solvencyIi = IsSolvencyIiEnabled(run);

            // A fund returns here before any credit-quality or rate-sensitivity work, and the two
            // flag arguments are not passed on to the look-through valuation.
            if (FundLookThroughValuation.IsFund(asset))
                return FundLookThroughValuation.Calculate(run, asset, curves, spreadRisk);

            // The market value in the asset's own currency. It is both the flat value for
            // rate-insensitive assets and the target that spread calibration solves to.
            double targetLocal = EffectiveMarketValue(asset);
            // Every reporting-currency figure below is a local value times this rate; for example,
            // a local value of 100 at a rate of 0.9 reports as 90.
            double marketValueToReportingCurrencyRate = FxConverter.Rate(run, asset.Currency, run.ReportingCurrency);
            List<Cashflow> baseCashflows, upFlows, downFlows;

            bool isFixedIncomeModel = IsFixedIncomeModelAsset(asset);

            if (isFixedIncomeModel)
            {
                // A fixed-income model asset is always interest-rate sensitive.
                asset.InterestRateSensitive = true;
                // Credit quality is re-derived only on a full calculation; an interest-only
                // revaluation keeps whatever quality the asset already carries.
                if (!interestRevaluationOnly)
                {
                    // The derived rating, source, CQS, rule and band are stored on the asset, and
                    // the result fields later read them back through its effective properties.
                    RatingDerivation derivedRating = RatingCreditQualityEngine.Derive(run, asset);
                    asset.SetDerivedCreditQuality(derivedRating.Rating, derivedRating.Source, derivedRating.Cqs, derivedRating.Rule, derivedRating.MappedBand);
                }
            }
            else if (!interestRevaluationOnly)
                asset.UseEnteredCreditQuality();

            // A securitisation takes its spread treatment from its regulatory classification and is
            // interest-rate sensitive. A modelled pool profile sets the asset's sub-category.
            if (SecuritisationValuation.IsSecuritisation(asset))
            {
                // The regulatory classification is applied only under Solvency II on a full
                // calculation. Its first item becomes the spread treatment that the due-diligence
                // breach check tests further down.
                if (solvencyIi && !interestRevaluationOnly)
                {
                    var classification = SecuritisationValuation.RegulatoryClassification(run, asset);
                    asset.SpreadTreatment = classification.Item1;
                }
                // Marking a securitisation as rate-sensitive keeps it off the flat path below,
                // even when no classification was applied.
                asset.InterestRateSensitive = true;
                // The sub-category is replaced only when the pool has entries and the profile
                // exists and is marked Modelled; in every other case it stays as it was.
                if (SecuritisationValuation.Pool(run, asset).Count > 0)
                {
                    var profile = SecuritisationProfiles.Of(run, asset);
                    if (profile is { Modelled: true })
                        asset.SecuritisationSubCategory = profile.PoolType;
                }
            }

            // Not interest-rate sensitive: valued flat at market value, without a cashflow duration.
            if (!asset.InterestRateSensitive && !IsFixedIncomeModelAsset(asset))
            {
                // The flat value is the converted market value with no discounting, so the base
                // value and both interest values are the same number.
                double baseValueFlat = targetLocal * marketValueToReportingCurrencyRate;
                (double type1Flat, double type2Flat) = solvencyIi ? (0d, 0d) : EquityExposureClassification(run, asset, curves, baseValueFlat);

                // Outside Solvency II the flat result carries only the equity exposure split. No
                // capital charge is assigned, so those fields keep the AssetResult defaults.
                if (!solvencyIi)
                    return new AssetResult
                    {
                        Id = asset.Id,
                        Name = asset.Name,
                        AssetClass = asset.AssetClass,
                        Issuer = asset.Issuer,
                        IssuerGroup = asset.IssuerGroup,
                        CicCode = asset.EffectiveCicCode,
                        CicDescription = asset.CicDescription,
                        Cqs = asset.EffectiveCqsValue,
                        AlvirioRating = asset.EffectiveAlvirioRating,
                        AlvirioRatingSource = asset.AlvirioRatingSource,
                        AlvirioRatingScore = asset.AlvirioRatingScore,
                        RatingBand = asset.RatingBand,
                        RatingRule = asset.RatingDerivationRule,
                        Currency = asset.Currency,
                        BaseCurrency = run.ReportingCurrency,
                        FxRateToBase = marketValueToReportingCurrencyRate,
                        LocalBaseValue = targetLocal,
                        BaseValue = baseValueFlat,
                        SolvedValuationSpread = asset.ValuationSpread,
                        LocalInterestUpValue = targetLocal,
                        LocalInterestDownValue = targetLocal,
                        InterestUpValue = baseValueFlat,
                        InterestDownValue = baseValueFlat,
                        BindingDirection = "N/A",
                        PvWeightedDuration = 0,
                        SpreadRiskDuration = Math.Max(1, asset.MaturityYears),
                        EquityType1Exposure = type1Flat,
                        EquityType2Exposure = type2Flat,
                        YieldToMaturity = 0,
                        MacaulayDuration = 0,
                        ModifiedDuration = 0,
                        EffectiveDuration = 0,
                        Convexity = 0
                    };
                var flatSpreadCalculator = spreadRisk;
                // The calculator returns a stress factor and a rule text, and SpreadScr is value
                // times factor; for example, 1,000,000 at 0.03 gives 30,000.
                var (spreadStress, spreadRule) = flatSpreadCalculator.Calculate(asset, run.Regime);
                double boundedSpreadStress = spreadStress;
                // Exposure is the absolute value, so a negative flat value still gives a positive
                // equity exposure. It is zero unless the asset class contains "equity".
                double flatEquityExposure = Contains(asset.AssetClass, "equity") ? Math.Abs(baseValueFlat) : 0d;
                // The type 2 base is kept separate from the equity-class exposure, and both go to
                // EquityRiskCalculator to be split and charged.
                double type2FlatBase = AlternativeInvestmentEngine.IsType2Alternative(asset) ? Math.Abs(baseValueFlat) : 0d;
                var flatEquityCharges = EquityRiskCalculator.Calculate(run, asset, flatEquityExposure, type2FlatBase);
                // Property charge is the absolute value times the run's PropertyStress scalar,
                // with 0.25 passed as the default; for example, 400,000 × 0.25 gives 100,000.
                double flatPropertyScr = Contains(asset.AssetClass, "property") ? Math.Abs(baseValueFlat) * Scalar(run, "PropertyStress", 0.25) : 0d;
                var flatCatLoss = AlternativeInvestmentEngine.CatastropheStressLossBase(run, asset, baseValueFlat);
                // The Solvency II flat result has equal base and interest values, so InterestScr
                // is 0 and no direction binds.
                return new AssetResult
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    AssetClass = asset.AssetClass,
                    Issuer = asset.Issuer,
                    IssuerGroup = asset.IssuerGroup,
                    CicCode = asset.EffectiveCicCode,
                    CicDescription = asset.CicDescription,
                    Cqs = asset.EffectiveCqsValue,
                    Currency = asset.Currency,
                    BaseCurrency = run.ReportingCurrency,
                    FxRateToBase = marketValueToReportingCurrencyRate,
                    LocalBaseValue = targetLocal,
                    BaseValue = baseValueFlat,
                    SolvedValuationSpread = asset.ValuationSpread,
                    LocalInterestUpValue = targetLocal,
                    LocalInterestDownValue = targetLocal,
                    InterestUpValue = baseValueFlat,
                    InterestDownValue = baseValueFlat,
                    InterestScr = 0,
                    BindingDirection = "N/A",
                    SpreadStress = boundedSpreadStress,
                    SpreadScr = baseValueFlat * boundedSpreadStress,
                    SpreadRule = spreadRule,
                    EquityType1Exposure = flatEquityCharges.Type1Exposure,
                    EquityType2Exposure = flatEquityCharges.Type2Exposure,
                    LongTermEquityEligibleExposure = flatEquityCharges.LongTermEquityEligibleExposure,
                    StandardEquityScr = flatEquityCharges.StandardEquityScr,
                    LongTermEquityScr = flatEquityCharges.LongTermEquityScr,
                    EquityType1Scr = flatEquityCharges.Type1Scr,
                    EquityType2Scr = flatEquityCharges.Type2Scr,
                    EquityScr = flatEquityCharges.AggregateScr,
                    EquityRiskRule = flatEquityCharges.Rule,
                    PropertyScr = flatPropertyScr,
                    ScrCoverageStatus = AssetRegulatoryCatalog.ScrCoverageStatus(asset),
                    ScrCoverageNote = AssetRegulatoryCatalog.ScrCoverageNote(asset),
                    CatastropheStressLoss = flatCatLoss,
                    CatastropheModule = asset.IsAlternativeIls ? AlternativeInvestmentEngine.CatastropheModuleOf(asset) : string.Empty,
                    PvWeightedDuration = 0,
                    SpreadRiskDuration = Math.Max(1, asset.MaturityYears),
                    AlvirioRating = asset.EffectiveAlvirioRating,
                    AlvirioRatingSource = asset.AlvirioRatingSource,
                    AlvirioRatingScore = asset.AlvirioRatingScore,
                    RatingBand = asset.RatingBand,
                    RatingRule = asset.RatingDerivationRule,
                    YieldToMaturity = 0,
                    MacaulayDuration = 0,
                    ModifiedDuration = 0,
                    EffectiveDuration = 0,
                    Convexity = 0
                };
            }

            // Starts at the entered spread and is replaced only by a successful calibration; on
            // every other path the entered spread is used for discounting.
            double solvedSpread = asset.ValuationSpread;
            // An explicit cashflow source switches off each model path below, so such an asset
            // always falls through to ResolveAssetCashflows.
            bool usesExplicitAssetCashflows = UsesExplicitCashflows(asset.ValuationCashflowSource);
            // The checks run in a fixed order, securitisation first, then structured optional
            // fixed income, then catastrophe-linked, so an asset matching several takes the first
            // path.
            bool usesSecuritisationLookThrough = SecuritisationValuation.IsSecuritisation(asset) && !usesExplicitAssetCashflows;
            bool usesStructuredOptionalFixedIncome = StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset) && !usesExplicitAssetCashflows;
            bool usesAlternativeLookThrough = AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset) && !usesExplicitAssetCashflows;

            // Base, interest up and interest down cashflows by source; without the interest stresses
            // the stressed cashflows are the base cashflows.
            if (usesSecuritisationLookThrough)
            {
                // Each scenario's flows are generated separately from the same curve set, so the
                // stressed flows can differ from the base flows as well as being discounted
                // differently.
                baseCashflows = SecuritisationValuation.Cashflows(run, asset, curves, CurveScenario.Base);
                upFlows = solvencyIi ? SecuritisationValuation.Cashflows(run, asset, curves, CurveScenario.Up) : baseCashflows;
                downFlows = solvencyIi ? SecuritisationValuation.Cashflows(run, asset, curves, CurveScenario.Down) : baseCashflows;
            }
            else if (usesStructuredOptionalFixedIncome)
            {
                // Structured flows depend on the spread, so they are built here at the entered
                // spread and rebuilt after calibration.
                baseCashflows = StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Base, solvedSpread);
                upFlows = solvencyIi ? StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Up, solvedSpread) : baseCashflows;
                downFlows = solvencyIi ? StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Down, solvedSpread) : baseCashflows;
            }
            else if (usesAlternativeLookThrough)
            {
                baseCashflows = AlternativeInvestmentEngine.Cashflows(run, asset, curves, CurveScenario.Base);
                upFlows = solvencyIi ? AlternativeInvestmentEngine.Cashflows(run, asset, curves, CurveScenario.Up) : baseCashflows;
                downFlows = solvencyIi ? AlternativeInvestmentEngine.Cashflows(run, asset, curves, CurveScenario.Down) : baseCashflows;
            }
            else
            {
                // Generic flows are selected by scenario label: "Base", "InterestUp" or
                // "InterestDown".
                baseCashflows = ResolveAssetCashflows(run, asset, "Base", string.Empty, curves);
                upFlows = solvencyIi ? ResolveAssetCashflows(run, asset, "InterestUp", string.Empty, curves) : baseCashflows;
                downFlows = solvencyIi ? ResolveAssetCashflows(run, asset, "InterestDown", string.Empty, curves) : baseCashflows;
            }

            // Outside Solvency II both stressed lists are set to the base list whatever branch
            // built them.
            if (!solvencyIi)
            {
                upFlows = baseCashflows;
                downFlows = baseCashflows;
            }
            // The status is one of "Input spread", "Solved" or "Not solved"; it is reported on the
            // result and passed to the valuation note.
            string calibrationStatus = "Input spread";
            // Calibration runs only when it is asked for, there are base flows, and the market
            // value is not effectively zero (an absolute value above 1e-12).
            if (asset.AutoCalibrateSpread && baseCashflows.Count > 0 && Math.Abs(targetLocal) > 1e-12)
            {
                // Any exception from flow generation or discounting during the search falls back
                // to the entered spread with status "Not solved", so the asset is still valued.
                try
                {
                    // Bisection searches spreads from -0.95 to 5 for the one at which the
                    // discounted base flows equal the market value, with a tolerance of 1e-10 and
                    // at most 200 iterations. For a structured asset the flows are regenerated at
                    // each trial spread, because they depend on it.
                    if (RootSolver.TrySolveBisection(x => usesStructuredOptionalFixedIncome ? PresentValue.AssetPv(StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Base, x), curves, run.Regime, asset.Currency, x, CurveScenario.Base) - targetLocal : PresentValue.AssetPv(baseCashflows, curves, run.Regime, asset.Currency, x, CurveScenario.Base) - targetLocal, -0.95, 5d, out solvedSpread, 1e-10, 200))
                        calibrationStatus = "Solved";
                    else { solvedSpread = asset.ValuationSpread; calibrationStatus = "Not solved"; }
                }
                catch { solvedSpread = asset.ValuationSpread; calibrationStatus = "Not solved"; }
            }

            // Rebuilds the structured flows at the solved spread, so the values and durations
            // below match the calibrated spread and not the entered one.
            if (usesStructuredOptionalFixedIncome)
            {
                baseCashflows = StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Base, solvedSpread);
                if (solvencyIi)
                {
                    upFlows = StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Up, solvedSpread);
                    downFlows = StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Down, solvedSpread);
                }
                else { upFlows = baseCashflows; downFlows = baseCashflows; }
            }

            // The solved spread is written back to the asset, so later calls start from it as the
            // entered spread.
            asset.ValuationSpread = solvedSpread;
            // All three values use the same spread and differ only in the curve scenario and the
            // flows passed in.
            double baseValueLocal = PresentValue.AssetPv(baseCashflows, curves, run.Regime, asset.Currency, solvedSpread, CurveScenario.Base);
            double interestUpLocal = solvencyIi ? PresentValue.AssetPv(upFlows, curves, run.Regime, asset.Currency, solvedSpread, CurveScenario.Up) : baseValueLocal;
            double interestDownLocal = solvencyIi ? PresentValue.AssetPv(downFlows, curves, run.Regime, asset.Currency, solvedSpread, CurveScenario.Down) : baseValueLocal;
            double baseValue = baseValueLocal * marketValueToReportingCurrencyRate;
            double upValue = interestUpLocal * marketValueToReportingCurrencyRate;
            double downValue = interestDownLocal * marketValueToReportingCurrencyRate;
            // A loss is a fall in value, and a rise counts as zero. For example, base 100, up 94
            // and down 103 give an up loss of 6 and a down loss of 0, so InterestScr is 6 and the
            // binding direction is Up.
            double upLoss = Math.Max(0, baseValue - upValue);
            double downLoss = Math.Max(0, baseValue - downValue);
            // The residual is the valued price minus market value: near zero after a successful
            // calibration, and the full gap otherwise. For example, 101.5 against 100 gives 1.5.
            double unexplained = baseValueLocal - targetLocal;
            string valuationNote = SpreadCalibrationStatuses.ValuationNote(run, asset, calibrationStatus, unexplained, solvedSpread);

            if (interestRevaluationOnly)
            {
                // The interest-only result omits all spread, equity and property charges. Its
                // spread duration comes from the entered durations when FixedIncomeDurations finds
                // them, and from maturity otherwise, floored at 1 year for the risk duration.
                return new AssetResult
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    AssetClass = asset.AssetClass,
                    Issuer = asset.Issuer,
                    IssuerGroup = asset.IssuerGroup,
                    CicCode = asset.EffectiveCicCode,
                    CicDescription = asset.CicDescription,
                    Cqs = asset.EffectiveCqsValue,
                    Currency = asset.Currency,
                    BaseCurrency = run.ReportingCurrency,
                    FxRateToBase = marketValueToReportingCurrencyRate,
                    LocalBaseValue = baseValueLocal,
                    BaseValue = baseValue,
                    SolvedValuationSpread = solvedSpread,
                    SpreadCalibrationStatus = calibrationStatus,
                    SpreadCalibrationResidual = unexplained,
                    ValuationNote = valuationNote,
                    LocalInterestUpValue = interestUpLocal,
                    LocalInterestDownValue = interestDownLocal,
                    InterestUpValue = upValue,
                    InterestDownValue = downValue,
                    InterestScr = Math.Max(upLoss, downLoss),
                    BindingDirection = upLoss >= downLoss ? "Up" : "Down",
                    PvWeightedDuration = 0,
                    SpreadRiskDuration = Math.Max(1d, FixedIncomeDurations.Entered(run, asset) is { } interestDurationFields ? interestDurationFields.Item1 : asset.MaturityYears),
                    SpreadDuration = FixedIncomeDurations.Entered(run, asset)?.Item1 ?? asset.MaturityYears,
                    SpreadDurationSource = FixedIncomeDurations.Entered(run, asset)?.Item2 ?? "Maturity in place of the duration",
                    AlvirioRating = asset.EffectiveAlvirioRating,
                    AlvirioRatingSource = asset.AlvirioRatingSource,
                    AlvirioRatingScore = asset.AlvirioRatingScore,
                    RatingBand = asset.RatingBand,
                    RatingRule = asset.RatingDerivationRule,
                    YieldToMaturity = 0,
                    MacaulayDuration = 0,
                    ModifiedDuration = 0,
                    EffectiveDuration = 0,
                    Convexity = 0
                };
            }

            // Present-value-weighted time of the base cashflows over the base value.
            double pvWeightedTime = baseCashflows.Sum(flow => flow.TimeYears * flow.Amount * PresentValue.Discount(run.Regime, curves, asset.Currency, flow.TimeYears, solvedSpread, CurveScenario.Base));
            // A zero base value gives duration 0 instead of dividing by zero. For example, 50 at 1
            // year with factor 0.97 and 50 at 2 years with factor 0.94 give a weighted time of
            // 48.5 + 94 = 142.5 over a value of 95.5, which is about 1.49 years.
            double pvWeightedDuration = baseValueLocal == 0d ? 0d : pvWeightedTime / baseValueLocal;
            // Floored at zero, because a negative base value would otherwise give a negative
            // duration.
            double analyticalSpreadDuration = Math.Max(0, pvWeightedDuration);
            // Only fixed-income model assets get analytics; every other asset has all five
            // analytics reset to zero on the asset.
            if (IsFixedIncomeModelAsset(asset))
            {
                if (skipNonEssentialAnalytics)
                {
                    // The fast path takes durations from overrides, falling back to the
                    // present-value-weighted duration, with effective duration falling back to
                    // modified duration. Yield and convexity are set to 0.
                    double modifiedDuration = Math.Max(0d, asset.ModifiedDurationOverride ?? pvWeightedDuration);
                    double effectiveDuration = Math.Max(0d, asset.EffectiveDurationOverride ?? modifiedDuration);
                    asset.SetDerivedAnalytics(0d, Math.Max(0d, pvWeightedDuration), modifiedDuration, effectiveDuration, 0d);
                }
                else
                {
                    // A 25 basis-point spread bump: bumpedDiscount gives the present value of the
                    // base flows at the solved spread shifted by the bump, on the base curve.
                    double bumpSize = 0.0025;
                    Func<double, double> bumpedDiscount = bump => baseCashflows.Sum(flow => flow.Amount * PresentValue.Discount(run.Regime, curves, asset.Currency, flow.TimeYears, solvedSpread + bump, CurveScenario.Base));
                    // Receives the flows, market value, base value and the values at spread −25bp
                    // and +25bp, from which the analytics are derived.
                    FixedIncomeAnalyticsResult fixedAnalytics = FixedIncomeAnalytics.Calculate(baseCashflows, targetLocal, baseValueLocal, bumpedDiscount(-bumpSize), bumpedDiscount(bumpSize));
                    // The analytical modified duration replaces the spread duration only when it
                    // is finite and positive; otherwise the floored weighted duration stays.
                    if (double.IsFinite(fixedAnalytics.ModifiedDuration) && fixedAnalytics.ModifiedDuration > 0)
                        analyticalSpreadDuration = fixedAnalytics.ModifiedDuration;
                    // Results below read these figures back from the asset, treating a null as 0.
                    asset.SetDerivedAnalytics(fixedAnalytics.YieldToMaturity, fixedAnalytics.MacaulayDuration, fixedAnalytics.ModifiedDuration, fixedAnalytics.EffectiveDuration, fixedAnalytics.Convexity);
                }
            }
            else asset.SetDerivedAnalytics(0, 0, 0, 0, 0);
            (double spreadDurationFromRun, string spreadDurationSource) = SpreadDurationOf(run, asset, pvWeightedDuration, analyticalSpreadDuration);

            // The non-Solvency II result has no spread, equity, property or FX charge, and its
            // interest values equal the base value.
            if (!solvencyIi)
            {
                (double exposureType1, double exposureType2) = EquityExposureClassification(run, asset, curves, baseValue);

                return new AssetResult
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    AssetClass = asset.AssetClass,
                    Issuer = asset.Issuer,
                    IssuerGroup = asset.IssuerGroup,
                    CicCode = asset.EffectiveCicCode,
                    CicDescription = asset.CicDescription,
                    SpreadRiskDuration = Math.Max(1, spreadDurationFromRun),
                    SpreadDuration = spreadDurationFromRun,
                    SpreadDurationSource = spreadDurationSource,
                    EffectiveMaturity = EffectiveMaturityOf(baseCashflows),
                    EquityType1Exposure = exposureType1,
                    EquityType2Exposure = exposureType2,
                    Cqs = asset.EffectiveCqsValue,
                    AlvirioRating = asset.EffectiveAlvirioRating,
                    AlvirioRatingSource = asset.AlvirioRatingSource,
                    AlvirioRatingScore = asset.AlvirioRatingScore,
                    RatingBand = asset.RatingBand,
                    RatingRule = asset.RatingDerivationRule,
                    Currency = asset.Currency,
                    BaseCurrency = run.ReportingCurrency,
                    FxRateToBase = marketValueToReportingCurrencyRate,
                    LocalBaseValue = baseValueLocal,
                    BaseValue = baseValue,
                    SolvedValuationSpread = solvedSpread,
                    SpreadCalibrationStatus = calibrationStatus,
                    SpreadCalibrationResidual = unexplained,
                    ValuationNote = valuationNote,
                    LocalInterestUpValue = baseValueLocal,
                    LocalInterestDownValue = baseValueLocal,
                    InterestUpValue = baseValue,
                    InterestDownValue = baseValue,
                    BindingDirection = "N/A",
                    PvWeightedDuration = pvWeightedDuration,
                    YieldToMaturity = asset.YieldToMaturity ?? 0,
                    MacaulayDuration = asset.MacaulayDuration ?? 0,
                    ModifiedDuration = asset.ModifiedDuration ?? 0,
                    EffectiveDuration = asset.EffectiveDuration ?? 0,
                    Convexity = asset.Convexity ?? 0
                };
            }

            // Floored at 1 year, so a spread duration of 0.4 is used as 1.
            double spreadDurationYears = Math.Max(1, spreadDurationFromRun);
            var spreadCalculator = spreadRisk;

            // Only a fixed-income model asset passes its spread duration to the spread lookup.
            var (spreadScr, spreadStressRule) = spreadCalculator.Calculate(asset, run.Regime, IsFixedIncomeModelAsset(asset) ? spreadDurationYears : null);

            // A securitisation with a due-diligence breach has its spread stress increased by the run's
            // factor, capped at 100%.
            if (asset.SecuritisationDueDiligenceBreach && SecuritisationProfiles.IsSecuritisationTreatment(asset.SpreadTreatment) && spreadScr > 0d)
            {
                // The breach factor comes from the run, defaulting to 2.5, floored at 0. For
                // example, a stress of 0.125 becomes 0.125 × 3.5 = 0.4375, while 0.4 × 3.5 = 1.4
                // is capped at 1.0. The rule text formats 2.5 as a percentage.
                double breachIncrease = Math.Max(0d, Scalar(run, "SecuritisationDueDiligenceIncrease", 2.5));
                spreadScr = Math.Min(1.0, spreadScr * (1d + breachIncrease));
                spreadStressRule += $"; increased by {breachIncrease:P0} for the due-diligence breach (Art 257(3))";
            }

            // A structured asset with an equity underlying is charged on the underlying exposure
            // base instead of its own value.
            double structuredEquityExposure = asset.IsStructuredOptionalFixedIncome && asset.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase) ? StructuredUnderlyingExposureBase(run, asset, curves, "Equity") : 0;
            // A positive structured equity exposure takes precedence; otherwise the absolute value
            // is used for equity-class assets, and zero for all others.
            double exposure = structuredEquityExposure > 0 ? structuredEquityExposure : Contains(asset.AssetClass, "equity") ? Math.Abs(baseValue) : 0;
            double type2Exposure = AlternativeInvestmentEngine.IsType2Alternative(asset) ? Math.Abs(baseValue) : 0;
            var equityCharges = EquityRiskCalculator.Calculate(run, asset, exposure, type2Exposure);
            // Tries in order: a structured real-estate underlying times the stress; then an equity
            // release mortgage without explicit flows, using its property shock loss converted by
            // the FX rate; then a property-class asset, using absolute value times the stress;
            // otherwise 0.
            double property = asset.IsStructuredOptionalFixedIncome && asset.StructuredUnderlyingRiskType.Equals("Real estate", StringComparison.OrdinalIgnoreCase) ? StructuredUnderlyingExposureBase(run, asset, curves, "Real estate") * Scalar(run, "PropertyStress", 0.25) : EquityReleaseMortgageEngine.IsEquityRelease(asset) && !usesExplicitAssetCashflows ? EquityReleaseMortgageEngine.PropertyShockLoss(run, asset, curves, solvedSpread, baseValueLocal, Scalar(run, "PropertyStress", 0.25)) * marketValueToReportingCurrencyRate : Contains(asset.AssetClass, "property") ? Math.Abs(baseValue) * Scalar(run, "PropertyStress", 0.25) : 0;
            double catastropheStressLoss = AlternativeInvestmentEngine.CatastropheStressLossBase(run, asset, baseValue);

            // The full Solvency II result. FxScr is the structured FX underlying base times the
            // run's FxStress, with 0.25 passed as the default, and the coverage note has the
            // valuation note added to it.
            return new AssetResult
            {
                Id = asset.Id,
                Name = asset.Name,
                AssetClass = asset.AssetClass,
                Issuer = asset.Issuer,
                IssuerGroup = asset.IssuerGroup,
                CicCode = asset.EffectiveCicCode,
                CicDescription = asset.CicDescription,
                Cqs = asset.EffectiveCqsValue,
                Currency = asset.Currency,
                BaseCurrency = run.ReportingCurrency,
                FxRateToBase = marketValueToReportingCurrencyRate,
                LocalBaseValue = baseValueLocal,
                BaseValue = baseValue,
                SolvedValuationSpread = solvedSpread,
                SpreadCalibrationStatus = calibrationStatus,
                SpreadCalibrationResidual = unexplained,
                ValuationNote = valuationNote,
                LocalInterestUpValue = interestUpLocal,
                LocalInterestDownValue = interestDownLocal,
                InterestUpValue = upValue,
                InterestDownValue = downValue,
                InterestScr = solvencyIi ? Math.Max(upLoss, downLoss) : 0,
                BindingDirection = solvencyIi ? (upLoss >= downLoss ? "Up" : "Down") : "N/A",
                SpreadStress = spreadScr,
                SpreadScr = baseValue * spreadScr,
                EquityType1Exposure = equityCharges.Type1Exposure,
                EquityType2Exposure = equityCharges.Type2Exposure,
                LongTermEquityEligibleExposure = equityCharges.LongTermEquityEligibleExposure,
                StandardEquityScr = equityCharges.StandardEquityScr,
                LongTermEquityScr = equityCharges.LongTermEquityScr,
                EquityType1Scr = equityCharges.Type1Scr,
                EquityType2Scr = equityCharges.Type2Scr,
                EquityScr = equityCharges.AggregateScr,
                EquityRiskRule = equityCharges.Rule,
                PropertyScr = property,
                FxScr = StructuredUnderlyingExposureBase(run, asset, curves, "FX") * Scalar(run, "FxStress", 0.25),
                ScrCoverageStatus = AssetRegulatoryCatalog.ScrCoverageStatus(asset),
                ScrCoverageNote = SpreadCalibrationStatuses.WithValuationNote(AssetRegulatoryCatalog.ScrCoverageNote(asset), valuationNote),
                CatastropheStressLoss = catastropheStressLoss,
                CatastropheModule = asset.IsAlternativeIls ? AlternativeInvestmentEngine.CatastropheModuleOf(asset) : string.Empty,
                SpreadRule = spreadStressRule,
                PvWeightedDuration = pvWeightedDuration,
                SpreadRiskDuration = spreadDurationYears,
                SpreadDuration = spreadDurationFromRun,
                SpreadDurationSource = spreadDurationSource,
                EffectiveMaturity = EffectiveMaturityOf(baseCashflows),
                AlvirioRating = asset.EffectiveAlvirioRating,
                AlvirioRatingSource = asset.AlvirioRatingSource,
                AlvirioRatingScore = asset.AlvirioRatingScore,
                RatingBand = asset.RatingBand,
                RatingRule = asset.RatingDerivationRule,
                YieldToMaturity = asset.YieldToMaturity ?? 0,
                MacaulayDuration = asset.MacaulayDuration ?? 0,
                ModifiedDuration = asset.ModifiedDuration ?? 0,
                EffectiveDuration = asset.EffectiveDuration ?? 0,
                Convexity = asset.Convexity ?? 0
            };
        }

        /// <summary>
        /// Liabilities with an explicit cashflow source and a zero matching-adjustment rate are
        /// valued here from the run's cashflow rows in one pass; every other liability goes through
        /// CalculateLiability. Results follow the order of run.Liabilities, and progress is
        /// reported in two phases through the optional callback.
        /// </summary>
        private static List<LiabilityResult> CalculateProjectedLiabilitiesStreaming(RunModel run, CurveSet curves, Action<int, int, string>? progress = null)
        {
            // When false, no stressed discounting is done, and stressed BEL equals base BEL in the
            // results.
            bool solvencyIi = IsSolvencyIiEnabled(run);
            // Keyed by liability Id without regard to case; a later liability with the same Id
            // replaces the earlier accumulator, and both then read the same one.
            var accumulators = new Dictionary<string, ProjectedLiabilityAccumulator>(StringComparer.OrdinalIgnoreCase);
            // Caches one FX rate per normalised currency, so FxConverter is called once per
            // currency and not once per liability.
            var fxRates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var liability in run.Liabilities)
            {
                // Only liabilities with explicit cashflows are accumulated; the rest are valued
                // individually in the second loop.
                if (!UsesExplicitCashflows(liability.ValuationCashflowSource))
                    continue;
                // A liability with a non-zero matching-adjustment rate is left out here, so it is
                // valued by CalculateLiability.
                if (SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability) != 0)
                {
                    continue;
                }

                // The volatility adjustment applies only under Solvency II. A liability's own
                // setting overrides the run default when present.
                bool useVa = solvencyIi && (liability.UseVa ?? run.UseVa);
                // Normalised so that "eur" and " EUR " share one FX cache entry and one
                // discount-factor key; a null currency becomes the empty key.
                string currency = (liability.Currency ?? string.Empty).Trim().ToUpperInvariant();
                if (!fxRates.TryGetValue(currency, out double fxRate))
                {
                    fxRate = FxConverter.Rate(run, liability.Currency ?? string.Empty, run.ReportingCurrency);
                    fxRates[currency] = fxRate;
                }

                // Each accumulator fixes the curve and FX rate that every row of that liability is
                // discounted and converted with.
                accumulators[liability.Id] = new ProjectedLiabilityAccumulator
                {
                    Input = liability,
                    Currency = currency,
                    CurveType = useVa ? CurveType.RFRVA : CurveType.RFR,
                    FxRate = fxRate
                };
            }
            // Rows with the same currency, curve, scenario and exact time share one computed
            // factor, which avoids a power per row.
            var discountFactors = new Dictionary<LiabilityDiscountKey, double>();
            // The factor LiabilityPv applies, 1 / (1 + rate)^t on the liability's curve, computed
            // once per currency, curve, scenario and time.
            double DiscountFactor(ProjectedLiabilityAccumulator accumulator, CurveScenario scenario, double timeYears)
            {
                var key = new LiabilityDiscountKey(accumulator.Currency, accumulator.CurveType, scenario, timeYears);
                if (!discountFactors.TryGetValue(key, out var factor))
                {
                    // For example, a rate of 0.03 at t = 2 gives 1 / 1.0609, about 0.9426.
                    factor = 1d / Math.Pow(1d + curves.Rate(run.Regime, accumulator.Currency, accumulator.CurveType, scenario, timeYears), timeYears);
                    discountFactors[key] = factor;
                }
                return factor;
            }

            // Progress counts every row, including asset rows and rows that are skipped, so it
            // reaches the total.
            int totalCashflows = run.Cashflows.Count;
            int completedCashflows = 0;
            Action<int, int>? cashflowProgress = progress is null ? null : (completed, total) => progress(completed, total, "Valuing explicit cashflows");
            ReportAssetProgress(cashflowProgress, 0, totalCashflows);
            foreach (var cf in run.Cashflows)
            {
            completedCashflows++;
                // Explicit InterestUp and InterestDown rows are used only under Solvency II and
                // only for accumulated liabilities. Each is discounted on its own scenario curve
                // into separate totals.
                if (solvencyIi && cf.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(cf.OwnerId)
                    && (cf.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase)
                        || cf.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase))
                    && accumulators.TryGetValue(cf.OwnerId, out var upDownAccumulator))
                {
                    double t = ResolveTimeYears(run.ValuationDate, cf);
                    // Rows dated before the valuation date (negative time) are dropped.
                    if (t >= 0)
                    {
                        if (cf.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase))
                        {
                            upDownAccumulator.UpRowsBelLocal += cf.Amount * DiscountFactor(upDownAccumulator, CurveScenario.Up, t);
                            upDownAccumulator.HasUpRows = true;
                        }
                        else
                        {
                            upDownAccumulator.DownRowsBelLocal += cf.Amount * DiscountFactor(upDownAccumulator, CurveScenario.Down, t);
                            upDownAccumulator.HasDownRows = true;
                        }
                    }
                }
                else if (cf.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                    && cf.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(cf.OwnerId)
                    && accumulators.TryGetValue(cf.OwnerId, out var accumulator))
                {
                    // Base rows feed the base BEL and the duration numerator, and under Solvency
                    // II also stressed BELs built from the base flows.
                    double timeYears = ResolveTimeYears(run.ValuationDate, cf);
                    if (timeYears >= 0) // a cashflow before the valuation date is left out
                    {
                        double amount = cf.Amount;
                        double discountFactor = DiscountFactor(accumulator, CurveScenario.Base, timeYears);
                        accumulator.BaseBelLocal += amount * discountFactor;
                        // The numerator is time times discounted amount, divided by base BEL at
                        // the end to give the present-value-weighted duration.
                        accumulator.DurationNumerator += timeYears * amount * discountFactor;
                        if (solvencyIi)
                        {
                            // These stressed values discount the base flows on the stressed
                            // curves. They are used only when the liability has no explicit rows
                            // for that scenario.
                            accumulator.UpBelLocal += amount * DiscountFactor(accumulator, CurveScenario.Up, timeYears);
                            accumulator.DownBelLocal += amount * DiscountFactor(accumulator, CurveScenario.Down, timeYears);
                        }
                        accumulator.CashflowCount++;
                    }
                }

                ReportAssetProgress(cashflowProgress, completedCashflows, totalCashflows);
            }

            // Pre-sized to the liability count, because each liability adds exactly one result or
            // throws.
            var result = new List<LiabilityResult>(run.Liabilities.Count);
            int totalLiabilities = run.Liabilities.Count;
            int completedLiabilities = 0;
            Action<int, int>? liabilityProgress = progress is null ? null : (completed, total) => progress(completed, total, "Valuing liabilities");
            ReportAssetProgress(liabilityProgress, 0, totalLiabilities);
            foreach (var liability in run.Liabilities)
            {
                // Counted before the try, so the progress reported by either path includes this
                // liability.
                completedLiabilities++;
                try
                {
                // Liabilities without an accumulator (no explicit source, a matching-adjustment
                // rate, or an Id that never matched) are valued by CalculateLiability.
                if (!accumulators.TryGetValue(liability.Id, out var accumulator))
                {
                    result.Add(CalculateLiability(run, liability, curves));
                    ReportAssetProgress(liabilityProgress, completedLiabilities, totalLiabilities);
                    continue;
                }
                // Outside Solvency II the stressed BELs are set equal to base.
                if (!solvencyIi)
                {
                    accumulator.UpBelLocal = accumulator.BaseBelLocal;
                    accumulator.DownBelLocal = accumulator.BaseBelLocal;
                }
                else
                {
                    // Explicit stressed rows replace the base-derived value per direction, so a
                    // liability with up rows but no down rows mixes the two methods.
                    if (accumulator.HasUpRows) accumulator.UpBelLocal = accumulator.UpRowsBelLocal;
                    if (accumulator.HasDownRows) accumulator.DownBelLocal = accumulator.DownRowsBelLocal;
                }

                double baseBel = accumulator.BaseBelLocal * accumulator.FxRate;
                double upBel = accumulator.UpBelLocal * accumulator.FxRate;
                double downBel = accumulator.DownBelLocal * accumulator.FxRate;
                // For liabilities a loss is a rise in BEL. For example, base 1,000, up 950 and
                // down 1,060 give an up loss of 0 and a down loss of 60, so InterestScr is 60 and
                // the binding direction is Down.
                double upLoss = Math.Max(0, upBel - baseBel);
                double downLoss = Math.Max(0, downBel - baseBel);

                result.Add(new LiabilityResult
                {
                    Id = liability.Id,
                    Name = liability.Name,
                    LiabilityClass = liability.LiabilityClass,
                    Currency = liability.Currency,
                    BaseCurrency = run.ReportingCurrency,
                    FxRateToBase = accumulator.FxRate,
                    LocalBaseBel = accumulator.BaseBelLocal,
                    BaseBel = baseBel,
                    LocalInterestUpBel = accumulator.UpBelLocal,
                    LocalInterestDownBel = accumulator.DownBelLocal,
                    InterestUpBel = upBel,
                    InterestDownBel = downBel,
                    InterestScr = solvencyIi ? Math.Max(upLoss, downLoss) : 0,
                    BindingDirection = solvencyIi ? (upLoss >= downLoss ? "Up" : "Down") : "N/A",
                    PvWeightedDuration = Math.Abs(accumulator.BaseBelLocal) > 1e-18 ? accumulator.DurationNumerator / accumulator.BaseBelLocal : 0
                });

                ReportAssetProgress(liabilityProgress, completedLiabilities, totalLiabilities);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure is rethrown with the liability's Id and name, keeping the
                    // original as inner exception; cancellation passes through unwrapped.
                    throw new InvalidDataException($"Liability calculation failed for '{liability.Id}' ({liability.Name}): {ex.Message}", ex);
                }
            }

            return result;
        }
    }
}
