/*
 * Values single-name CDS and CDS index positions by projecting, for each reference name and
 * payment period, a premium-leg row and a protection-leg row. Each row carries survival-weighted
 * amounts discounted on the risk-free curve of the CDS currency and converted to the reporting
 * currency. Calculate sums these rows into base, interest-rate and credit-spread scenario values,
 * shifts them all by one calibration adjustment, and derives the Solvency II spread charge
 * together with any exemption. Hazard rates and par spreads are converted into each other over the
 * same payment schedule, by bisection in one direction and as a ratio of leg values in the other.
 * Regulatory widening and tightening amounts come from run scalar parameters, with built-in
 * fallbacks.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Generates premium- and protection-leg survival/default cashflows for Article 179 single-name CDS and CDS index contracts.
/// </summary>
public static class CdsValuation
{
    /// <summary>
    /// Separators accepted between hedged exposure ids, so ids may be given comma-, semicolon- or
    /// newline-separated.
    /// </summary>
    private static readonly char[] SplitCharacters = [',', ';', '\n', '\r'];

    /// <summary>
    /// Builds the position result from the generated rows, so every value here is a sum of row PVs
    /// plus one calibration shift.
    /// </summary>
    public static DerivativeResult Calculate(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        // When Solvency II is off, every scenario total below falls back to the base total, which
        // makes every loss and every SCR zero.
        var solvencyIiEnabled = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var rows = GenerateCashflows(run, derivative, curves);
        var positionBasePv = rows.Sum(x => x.BasePv);
        var positionUpPv = solvencyIiEnabled ? rows.Sum(x => x.UpPv) : positionBasePv;
        var positionDownPv = solvencyIiEnabled ? rows.Sum(x => x.DownPv) : positionBasePv;
        var positionCreditSpreadWideningPv = solvencyIiEnabled ? rows.Sum(x => x.CreditSpreadWideningPv) : positionBasePv;
        var positionCreditSpreadTighteningPv = solvencyIiEnabled ? rows.Sum(x => x.CreditSpreadTighteningPv) : positionBasePv;
        // Without a supplied adjustment, the shift is current MTM minus model PV, so baseValue
        // reproduces the MTM: model PV −12,000 and MTM −10,000 give a +2,000 shift on every
        // scenario.
        var calibrationAdjustment = derivative.HasCalibrationAdjustment ? derivative.CalibrationAdjustmentBase : derivative.CurrentMtmBase - positionBasePv;
        var baseValue = positionBasePv + calibrationAdjustment;
        var upValue = positionUpPv + calibrationAdjustment;
        var downValue = positionDownPv + calibrationAdjustment;
        var creditSpreadWideningValue = positionCreditSpreadWideningPv + calibrationAdjustment;
        var creditSpreadTighteningValue = positionCreditSpreadTighteningPv + calibrationAdjustment;
        // Losses are floored at zero, so a scenario that raises the value never reduces the
        // charge.
        var upLoss = Math.Max(0, baseValue - upValue);
        var downLoss = Math.Max(0, baseValue - downValue);
        var wideningLoss = Math.Max(0, baseValue - creditSpreadWideningValue);
        var tighteningLoss = Math.Max(0, baseValue - creditSpreadTighteningValue);
        var premiumLeg = rows.Where(x => x.CdsLegType == "Premium").Sum(x => x.BasePv);
        var protectionLeg = rows.Where(x => x.CdsLegType == "Protection").Sum(x => x.BasePv);
        // Premium annuity is the unsigned PV of one unit of spread paid on the premium leg, which
        // makes it the denominator of the fair spread.
        var premiumAnnuity = rows.Where(x => x.CdsLegType == "Premium").Sum(x => x.PremiumAnnuityPv);
        var protectionNotional = rows.Where(x => x.CdsLegType == "Protection").Sum(x => Math.Abs(x.BasePv));
        // Fair spread is protection PV over annuity: protection PV 40,000 over an annuity of
        // 4,000,000 gives 0.01, or 100 bps; a near-zero annuity yields 0.
        var fairSpreadBps = premiumAnnuity > 1e-12 ? protectionNotional / premiumAnnuity * 10000 : 0.0;
        // Both exemptions are only tested when Solvency II is on, so with it off they stay false.
        var exempt = solvencyIiEnabled && Article179RiskMitigationExempt(run, derivative);
        var allUnderlyingsArticle180Exempt = solvencyIiEnabled && UnderlyingsAllArticle180Exempt(derivative);
        // The spread charge is the larger of the widening and tightening losses unless an
        // exemption applies.
        var rawLoss = Math.Max(wideningLoss, tighteningLoss);
        var creditSpreadScr = !solvencyIiEnabled || exempt || allUnderlyingsArticle180Exempt ? 0.0 : rawLoss;
        // A tie between the two losses reports widening as the binding scenario.
        var direction = wideningLoss >= tighteningLoss ? "Spread widening" : "75% spread tightening";
        var detail = !solvencyIiEnabled
            ? string.Empty
            : exempt
                ? $"Article 179(3): nil — risk-mitigation policy, held hedged exposure(s) [{derivative.HedgedExposureIds}], and basis risk marked immaterial."
                : allUnderlyingsArticle180Exempt
                    ? "Article 180(9): nil — underlying reference exposure(s) are Article 180(2) bonds/loans."
                    : $"Article 179(1): higher of absolute spread widening and 75% relative spread tightening; binding scenario: {direction}. Article 175 adds SCRcd to spread SCR.";
        // Equity, property and underlying-spread stressed values equal the base value, so under
        // those stresses a CDS position keeps its base value.
        return new DerivativeResult
        {
            Id = derivative.Id,
            Name = derivative.Name,
            DerivativeType = derivative.DerivativeType,
            BaseValue = baseValue,
            InterestUpValue = upValue,
            InterestDownValue = downValue,
            InterestScr = solvencyIiEnabled ? Math.Max(upLoss, downLoss) : 0.0,
            BindingDirection = solvencyIiEnabled ? upLoss >= downLoss ? "Up" : "Down" : "N/A",
            ModelBaseValueBeforeCalibration = positionBasePv,
            CalibrationAdjustmentBase = calibrationAdjustment,
            PremiumLegBasePv = premiumLeg,
            ProtectionLegBasePv = protectionLeg,
            FairSpreadBps = fairSpreadBps,
            CreditSpreadWideningValue = creditSpreadWideningValue,
            CreditSpreadTighteningValue = creditSpreadTighteningValue,
            CreditSpreadWideningLoss = wideningLoss,
            CreditSpreadTighteningLoss = tighteningLoss,
            CreditDerivativeSpreadScr = creditSpreadScr,
            CreditSpreadBindingDirection = !solvencyIiEnabled ? "N/A" : creditSpreadScr <= 1e-12 && (exempt || allUnderlyingsArticle180Exempt) ? "Exempt" : direction,
            CreditSpreadRiskMitigationExempt = exempt,
            CreditSpreadRule = detail,
            RegulatoryCicCategory = derivative.RegulatoryCicCategory,
            RegulatoryCicLabel = derivative.RegulatoryCicLabel,
            UnderlyingRiskType = "Credit",
            UnderlyingName = derivative.ReferenceLabel,
            ValuationMethod = "Premium/protection survival-default cashflows",
            EquityStressValue = baseValue,
            PropertyStressValue = baseValue,
            UnderlyingSpreadWideningValue = baseValue,
            CurrencyExposures =
            [
                new DerivativeCurrencyExposure { Currency = derivative.CdsCurrency, BaseCurrencyExposure = positionBasePv }
            ]
        };
    }

    /// <summary>
    /// Full generation: Solvency II scenarios are included when the run enables them.
    /// </summary>
    public static List<DerivativeValuationRow> GenerateCashflows(RunModel run, DerivativeInput derivative, CurveSet curves) =>
        GenerateCashflowsCore(run, derivative, curves, false, null);

    /// <summary>
    /// Base-only generation: interest-rate and spread scenarios collapse to base, and
    /// spreadTransform, if given, maps a name and its current decimal par spread to a stressed par
    /// spread.
    /// </summary>
    internal static List<DerivativeValuationRow> NdsrCashflows(RunModel run, DerivativeInput derivative, CurveSet curves, Func<string, double, double>? spreadTransform = null) =>
        GenerateCashflowsCore(run, derivative, curves, true, spreadTransform);

    private static List<DerivativeValuationRow> GenerateCashflowsCore(
        RunModel run,
        DerivativeInput derivative,
        CurveSet curves,
        bool baseOnly,
        Func<string, double, double>? spreadTransform)
    {
        // baseOnly forces the scenario switch off, so Up, Down, widening and tightening rows all
        // equal base.
        var solvencyIiEnabled = !baseOnly && SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        // A non-credit derivative yields no rows, which makes every sum in Calculate zero.
        if (!DerivativeCatalog.IsCreditDerivative(derivative.DerivativeType)) return new();
        var maturity = DerivativeValuation.MaturityYears(run, derivative);
        var paymentsPerYear = Math.Max(1, derivative.CdsPaymentFrequency);
        var interval = 1.0 / paymentsPerYear;
        // The 1e-10 tolerance stops floating error from adding a period: maturity 5 at 4 payments
        // a year gives 20 periods, not 21; maturity 4.9 gives ceil(19.6) = 20.
        var periods = Math.Max(1, (int)Math.Ceiling(maturity * paymentsPerYear - 1e-10));
        // One FX factor from the CDS currency to the reporting currency scales every cashflow and
        // PV of this position.
        var positionCurrencyToBase = FxConverter.Rate(run, derivative.CdsCurrency, run.ReportingCurrency);
        var states = BuildNameStates(run, derivative, curves, maturity);
        if (spreadTransform is not null)
        {
            // Each live name is re-calibrated so that its hazard reproduces the transformed par
            // spread; defaulted names keep their state.
            states = states.Select(state =>
            {
                if (state.Defaulted) return state;
                // The starting point is the par spread implied by the name's hazard over this
                // contract's schedule, not the input market spread.
                var currentHazard = FairSpreadFromHazard(run, derivative, curves, state.HazardRate, state.RecoveryRate);
                var stressedSpread = spreadTransform(state.Name, currentHazard);
                if (!double.IsFinite(stressedSpread) || stressedSpread < 0) throw new InvalidOperationException("The CDS survival model cannot represent a negative/non-finite par spread.");
                // An unchanged spread keeps the original state and avoids a bisection that could
                // drift slightly.
                if (Math.Abs(stressedSpread - currentHazard) <= 1e-15) return state;
                var stressedHazard = CalibrateFlatHazard(run, derivative, curves, stressedSpread, state.RecoveryRate);
                var reconciledSpread = FairSpreadFromHazard(run, derivative, curves, stressedHazard, state.RecoveryRate);
                // Calibration is accepted only if repricing the new hazard returns the requested
                // spread within 1e-8; otherwise the run fails rather than producing mispriced
                // rows.
                if (!double.IsFinite(stressedHazard) || Math.Abs(reconciledSpread - stressedSpread) > 1e-8) throw new InvalidOperationException("CDS stressed par-spread calibration failed reconciliation.");
                return state with { HazardRate = stressedHazard, MarketSpreadBps = stressedSpread * 10000 };
            }).ToList();
        }
        var totalWeight = states.Sum(x => x.Weight);
        // A zero total weight, such as an index with no constituents, produces no rows instead of
        // dividing by zero.
        if (totalWeight <= 1e-12) return new();
        // A protection buyer pays premium (−1) and receives protection (+1); any other direction
        // text is treated as a protection seller.
        var premiumDirection = derivative.ProtectionDirection.Equals("Buy Protection", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        var protectionDirection = -premiumDirection;
        // Contract coupon is quoted in basis points: 100 bps becomes 0.01.
        var coupon = derivative.ContractCouponBps / 10000.0;
        var premiumPosition = new List<DerivativeValuationRow>();
        foreach (var state in states)
        {
            // Weights are normalised so the names' notionals add up to the contract notional:
            // weights 2 and 3 on 10m give 4m and 6m.
            var normalizedWeight = state.Weight / totalWeight;
            var referenceNotional = derivative.CdsNotional * normalizedWeight;
            // The shocked hazards are computed once per name and reused for every period.
            var creditShock = BuildCreditShockState(run, derivative, curves, state, solvencyIiEnabled);
            double previousTime = 0;
            for (var period = 1; period <= periods; period++)
            {
                var time = Math.Min(maturity, period * interval);
                // Accrual is floored at one day, so a final stub shorter than a day still accrues
                // a day of premium.
                var accrual = Math.Max(1.0 / 365.0, time - previousTime);
                // The same interval is evaluated under the base, widened and tightened hazards;
                // survival start and end feed the scheduled premium, and the default probability
                // feeds both protection and accrued premium.
                var (surv0, surv1, prob0, avgTime0) = IntervalStats(run, state, previousTime, time, state.HazardRate);
                var (_, survWide1, survWideProb, survWideTime) = IntervalStats(run, state, previousTime, time, creditShock.WidenedHazard);
                var (_, survTight1, survTightProb, survTightTime) = IntervalStats(run, state, previousTime, time, creditShock.TightenedHazard);
                // A name that has already defaulted uses its realised recovery instead of the
                // assumed rate.
                var recovery = state.Defaulted ? state.RealizedRecovery : state.RecoveryRate;
                // Scheduled premium is paid only on survival to period end: 1m × 0.01 × 0.25 ×
                // 0.99 = 2,475.
                var basePremium = referenceNotional * coupon * accrual * surv1;
                // Accrued premium on default is paid on the interval's default probability for the
                // average time to default within the interval.
                var baseAccrued = derivative.AccrualOnDefault ? referenceNotional * coupon * prob0 * avgTime0 : 0.0;
                // Protection pays loss given default on the interval's default probability: 1m ×
                // (1 − 0.4) × 0.005 = 3,000; recovery above 1 pays nothing.
                var baseProtection = referenceNotional * Math.Max(0.0, 1.0 - recovery) * prob0;
                var widenedPremium = referenceNotional * coupon * accrual * survWide1;
                var widenedAccrued = derivative.AccrualOnDefault ? referenceNotional * coupon * survWideProb * survWideTime : 0.0;
                var widenedProtection = referenceNotional * Math.Max(0.0, 1.0 - recovery) * survWideProb;
                var tightenedPremium = referenceNotional * coupon * accrual * survTight1;
                var tightenedAccrued = derivative.AccrualOnDefault ? referenceNotional * coupon * survTightProb * survTightTime : 0.0;
                var tightenedProtection = referenceNotional * Math.Max(0.0, 1.0 - recovery) * survTightProb;
                // Signs are applied after the unsigned amounts are built, so the two legs always
                // carry opposite signs.
                var basePremiumById = premiumDirection * (basePremium + baseAccrued);
                var protectionById = protectionDirection * baseProtection;
                var premiumWideningById = premiumDirection * (widenedPremium + widenedAccrued);
                var premiumTighteningById = premiumDirection * (tightenedPremium + tightenedAccrued);
                var protectionWideningById = protectionDirection * widenedProtection;
                var protectionTighteningById = protectionDirection * tightenedProtection;
                // Discount rates come from the risk-free curve of the CDS currency at this payment
                // time; Up and Down curves are read only when scenarios are enabled.
                double znRate(CurveScenario sc) => curves.Rate(run.Regime, derivative.CdsCurrency, CurveType.RFR, sc, time);
                var baseRate = znRate(CurveScenario.Base);
                var upRate = solvencyIiEnabled ? znRate(CurveScenario.Up) : baseRate;
                var downRate = solvencyIiEnabled ? znRate(CurveScenario.Down) : baseRate;
                var baseDiscount = DiscountFactor(baseRate, time);
                var upDiscount = DiscountFactor(upRate, time);
                var downDiscount = DiscountFactor(downRate, time);
                // Cashflows are the same in every interest scenario, and only the discount factors
                // differ; the spread-scenario PVs change cashflows but keep base discounting.
                var premiumRow = new DerivativeValuationRow
                {
                    LegNumber = 1,
                    LegLabel = "Premium leg",
                    CdsLegType = "Premium",
                    ReferenceName = state.Name,
                    ReferenceWeight = normalizedWeight,
                    Period = period,
                    PaymentDate = run.ValuationDate.Date.AddDays(Math.Round(time * 365.25)),
                    TimeYears = time,
                    Direction = premiumDirection < 0 ? "Pay" : "Receive",
                    Currency = derivative.CdsCurrency,
                    RateType = "CDS Premium",
                    Notional = referenceNotional,
                    AccrualYears = accrual,
                    BaseProjectedRate = coupon,
                    UpProjectedRate = coupon,
                    DownProjectedRate = coupon,
                    HazardRate = state.HazardRate,
                    RecoveryRate = recovery,
                    SurvivalStart = surv0,
                    SurvivalEnd = surv1,
                    DefaultProbability = prob0,
                    ExpectedScheduledPremium = premiumDirection * (referenceNotional * coupon * accrual * surv1),
                    ExpectedAccruedPremiumOnDefault = premiumDirection * (derivative.AccrualOnDefault ? referenceNotional * coupon * (prob0) * avgTime0 : 0.0),
                    ExpectedProtectionPayment = 0.0,
                    ReferenceMarketSpreadBps = creditShock.CurrentSpread * 10000,
                    CreditQualityStep = state.CreditQualityStep,
                    RegulatorySpreadWideningBps = creditShock.WideningAbsolute * 10000,
                    BaseCouponCashflow = basePremiumById,
                    UpCouponCashflow = basePremiumById,
                    DownCouponCashflow = basePremiumById,
                    PrincipalCashflow = 0,
                    BaseLocalCashflow = basePremiumById,
                    UpLocalCashflow = basePremiumById,
                    DownLocalCashflow = basePremiumById,
                    FxRateToBase = positionCurrencyToBase,
                    BaseCashflow = basePremiumById * positionCurrencyToBase,
                    UpCashflow = basePremiumById * positionCurrencyToBase,
                    DownCashflow = basePremiumById * positionCurrencyToBase,
                    BaseDiscountRate = baseRate,
                    UpDiscountRate = upRate,
                    DownDiscountRate = downRate,
                    BaseDiscountFactor = baseDiscount,
                    UpDiscountFactor = upDiscount,
                    DownDiscountFactor = downDiscount,
                    PremiumAnnuityPv = (referenceNotional * accrual * surv1 + (derivative.AccrualOnDefault ? referenceNotional * prob0 * avgTime0 : 0.0)) * baseDiscount * positionCurrencyToBase,
                    BasePv = basePremiumById * baseDiscount * positionCurrencyToBase,
                    UpPv = basePremiumById * upDiscount * positionCurrencyToBase,
                    DownPv = basePremiumById * downDiscount * positionCurrencyToBase,
                    CreditSpreadWideningPv = premiumWideningById * baseDiscount * positionCurrencyToBase,
                    CreditSpreadTighteningPv = premiumTighteningById * baseDiscount * positionCurrencyToBase
                };
                premiumPosition.Add(premiumRow);
                // The protection amount is reported as the principal cashflow, and its coupon and
                // premium fields are zero.
                var protectionRow = new DerivativeValuationRow
                {
                    LegNumber = 2,
                    LegLabel = "Protection leg",
                    CdsLegType = "Protection",
                    ReferenceName = state.Name,
                    ReferenceWeight = normalizedWeight,
                    Period = period,
                    PaymentDate = run.ValuationDate.Date.AddDays(Math.Round(time * 365.25)),
                    TimeYears = time,
                    Direction = protectionDirection < 0 ? "Pay" : "Receive",
                    Currency = derivative.CdsCurrency,
                    RateType = "CDS Protection",
                    Notional = referenceNotional,
                    AccrualYears = accrual,
                    BaseProjectedRate = 0,
                    UpProjectedRate = 0,
                    DownProjectedRate = 0,
                    HazardRate = state.HazardRate,
                    RecoveryRate = recovery,
                    SurvivalStart = surv0,
                    SurvivalEnd = surv1,
                    DefaultProbability = prob0,
                    ExpectedScheduledPremium = 0,
                    ExpectedAccruedPremiumOnDefault = 0,
                    ExpectedProtectionPayment = protectionById,
                    ReferenceMarketSpreadBps = creditShock.CurrentSpread * 10000,
                    CreditQualityStep = state.CreditQualityStep,
                    RegulatorySpreadWideningBps = creditShock.WideningAbsolute * 10000,
                    BaseCouponCashflow = 0,
                    UpCouponCashflow = 0,
                    DownCouponCashflow = 0,
                    PrincipalCashflow = protectionById,
                    BaseLocalCashflow = protectionById,
                    UpLocalCashflow = protectionById,
                    DownLocalCashflow = protectionById,
                    FxRateToBase = positionCurrencyToBase,
                    BaseCashflow = protectionById * positionCurrencyToBase,
                    UpCashflow = protectionById * positionCurrencyToBase,
                    DownCashflow = protectionById * positionCurrencyToBase,
                    BaseDiscountRate = baseRate,
                    UpDiscountRate = upRate,
                    DownDiscountRate = downRate,
                    BaseDiscountFactor = baseDiscount,
                    UpDiscountFactor = upDiscount,
                    DownDiscountFactor = downDiscount,
                    BasePv = protectionById * baseDiscount * positionCurrencyToBase,
                    UpPv = protectionById * upDiscount * positionCurrencyToBase,
                    DownPv = protectionById * downDiscount * positionCurrencyToBase,
                    CreditSpreadWideningPv = protectionWideningById * baseDiscount * positionCurrencyToBase,
                    CreditSpreadTighteningPv = protectionTighteningById * baseDiscount * positionCurrencyToBase
                };
                // Both legs share one list, so Calculate tells them apart by CdsLegType.
                premiumPosition.Add(protectionRow);
                // The next period's interval starts where this one ended, which keeps survival
                // continuous across periods.
                previousTime = time;
            }
        }
        // Rows are grouped by name, then time, with the premium row before the protection row at
        // each date.
        return premiumPosition
            .OrderBy(x => x.ReferenceName)
            .ThenBy(x => x.TimeYears)
            .ThenBy(x => x.LegNumber)
            .ToList();
    }

    /// <summary>
    /// Resolves a flat hazard: a positive input hazard is used directly, otherwise one is
    /// calibrated from a positive market spread, otherwise 0; constituent fields take precedence
    /// over the derivative's.
    /// </summary>
    public static double EffectiveHazardRate(RunModel run, DerivativeInput derivative, CurveSet curves, CdsConstituentInput? constituent = null)
    {
        var hazard = constituent?.HazardRate ?? derivative.HazardRate;
        if (hazard > 0) return hazard;
        var spreadBps = constituent?.MarketSpreadBps ?? derivative.MarketSpreadBps;
        var recovery = constituent?.RecoveryRate ?? derivative.RecoveryRate;
        return spreadBps > 0 ? CalibrateFlatHazard(run, derivative, curves, spreadBps / 10000.0, recovery) : 0;
    }


    /// <summary>
    /// Returns the market spread in bps when positive, otherwise the par spread implied by the
    /// effective hazard over this contract's schedule.
    /// </summary>
    public static double ReferenceSpreadBps(RunModel run, DerivativeInput derivative, CurveSet curves, CdsConstituentInput? constituent = null)
    {
        var spreadBps = constituent?.MarketSpreadBps ?? derivative.MarketSpreadBps;
        if (spreadBps > 0) return spreadBps;
        var hazard = EffectiveHazardRate(run, derivative, curves, constituent);
        var recovery = constituent?.RecoveryRate ?? derivative.RecoveryRate;
        return FairSpreadFromHazard(run, derivative, curves, hazard, recovery) * 10000.0;
    }

    /// <summary>
    /// Reports the regulatory spread shock for one name in bps, with the hazards calibrated to the
    /// shocked spreads: 100 bps with a 450 bps widening gives 550 bps, and 75% tightening gives 25
    /// bps.
    /// </summary>
    public static (double Current, double Widening, double Widened, double WidenedHazard, double TighteningRelative, double Tightened, double TightenedHazard) RegulatoryShockParameters(
        RunModel run,
        DerivativeInput derivative,
        CurveSet curves,
        CdsConstituentInput? constituent = null)
    {
        var recovery = constituent?.RecoveryRate ?? derivative.RecoveryRate;
        var step = constituent?.CreditQualityStep ?? derivative.UnderlyingCreditQualityStep;
        var article180 = constituent?.Article180ExemptUnderlying ?? derivative.Article180ExemptUnderlying;
        var defaulted = constituent?.Defaulted ?? derivative.Defaulted;
        var hazard = EffectiveHazardRate(run, derivative, curves, constituent);
        var spreadBps = ReferenceSpreadBps(run, derivative, curves, constituent);
        var tighteningRelative = Article179SpreadTighteningRelative(run);
        // Article 180 underlyings and defaulted names get no widening, and their shocked spreads
        // and hazards equal current values.
        if (article180 || defaulted) return (spreadBps, 0, spreadBps, hazard, tighteningRelative, spreadBps, hazard);
        var wideningBps = Article179SpreadWidening(run, step) * 10000;
        var widened = Math.Max(0.0, spreadBps + wideningBps);
        var tightened = Math.Max(0.0, spreadBps * (1.0 - tighteningRelative));
        var widenedHazard = CalibrateFlatHazard(run, derivative, curves, widened / 10000, recovery);
        var tightenedHazard = CalibrateFlatHazard(run, derivative, curves, tightened / 10000, recovery);
        return (spreadBps, wideningBps, widened, widenedHazard, tighteningRelative, tightened, tightenedHazard);
    }

    /// <summary>
    /// Exemption needs all three flags set, at least one hedged id, and every id matching a run
    /// asset id, ignoring case.
    /// </summary>
    public static bool Article179RiskMitigationExempt(RunModel run, DerivativeInput derivative)
    {
        if (!derivative.IsCreditDerivative || !derivative.IsRiskMitigationPolicy || !derivative.BasisRiskImmaterial) return false;
        var exposureIds = SplitExposureIds(derivative.HedgedExposureIds);
        if (exposureIds.Count == 0) return false;
        return exposureIds.All(id => run.Assets.Any(asset => asset.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Absolute widening as a decimal spread, looked up by normalised credit quality step; the
    /// built-in table applies only when no matching scalar parameter exists for the regime.
    /// </summary>
    public static double Article179SpreadWidening(RunModel run, string? creditQualityStep)
    {
        var step = DerivativeCatalog.NormalizeCreditQualityStep(creditQualityStep);
        // Parameter names are built from the step, e.g. step 2 reads CdsArticle179WidenCqs2.
        var parameterName = step == "Unrated" ? "CdsArticle179WidenUnrated" : $"CdsArticle179WidenCqs{step}";
        var fallback = step switch
        {
            "0" => 0.0130,
            "1" => 0.0150,
            "2" => 0.0260,
            "3" => 0.0450,
            "4" => 0.0840,
            "5" => 0.1620,
            "6" => 0.1620,
            _ => 0.0500
        };
        return Scalar(run, parameterName, fallback);
    }

    /// <summary>
    /// Relative tightening defaults to 0.75 and is clamped to [0, 1], so the tightened spread can
    /// never turn negative.
    /// </summary>
    public static double Article179SpreadTighteningRelative(RunModel run) =>
        Math.Clamp(Scalar(run, "CdsArticle179TightenRelative", 0.75), 0.0, 1.0);

    /// <summary>
    /// Per-name shock inputs: spreads and widening are decimals, and the hazards are calibrated to
    /// the widened and tightened spreads.
    /// </summary>
    private sealed record CreditShockState(
        double CurrentSpread,
        double WideningAbsolute,
        double TighteningRelative,
        double WidenedSpread,
        double TightenedSpread,
        double WidenedHazard,
        double TightenedHazard);

    /// <summary>
    /// Builds the shocked hazards used by the widening and tightening rows of one name.
    /// </summary>
    private static CreditShockState BuildCreditShockState(RunModel run, DerivativeInput derivative, CurveSet curves, NameState state, bool calculateSolvencyIi)
    {
        // An input market spread takes precedence; otherwise the current spread is implied from
        // the hazard.
        var currentSpread = state.MarketSpreadBps > 0
            ? state.MarketSpreadBps / 10000.0
            : FairSpreadFromHazard(run, derivative, curves, state.HazardRate, state.RecoveryRate);
        // With scenarios off, both shocks equal the current state, so spread PVs equal base PVs.
        if (!calculateSolvencyIi)
            return new CreditShockState(currentSpread, 0, 0, currentSpread, currentSpread, state.HazardRate, state.HazardRate);
        // Article 180 underlyings keep their hazard in both shocks; the tightening factor is still
        // recorded for reporting.
        if (state.Article180ExemptUnderlying)
            return new CreditShockState(currentSpread, 0, Article179SpreadTighteningRelative(run), currentSpread, currentSpread, state.HazardRate, state.HazardRate);

        var widening = Article179SpreadWidening(run, state.CreditQualityStep);
        var tighteningRelative = Article179SpreadTighteningRelative(run);
        var widened = Math.Max(0, currentSpread + widening);
        var tightened = Math.Max(0, currentSpread * (1 - tighteningRelative));
        // Defaulted names keep their hazard, and their interval statistics ignore the hazard
        // anyway.
        var widenedHazard = state.Defaulted ? state.HazardRate : CalibrateFlatHazard(run, derivative, curves, widened, state.RecoveryRate);
        var tightenedHazard = state.Defaulted ? state.HazardRate : CalibrateFlatHazard(run, derivative, curves, tightened, state.RecoveryRate);
        return new CreditShockState(currentSpread, widening, tighteningRelative, widened, tightened, widenedHazard, tightenedHazard);
    }

    /// <summary>
    /// One reference name as the cashflow loop sees it: weight is not yet normalised, and the
    /// spread is in bps.
    /// </summary>
    private sealed record NameState(
        string Name,
        double Weight,
        double HazardRate,
        double RecoveryRate,
        bool Defaulted,
        DateTime? DefaultDate,
        double RealizedRecovery,
        double MarketSpreadBps,
        string CreditQualityStep,
        bool Article180ExemptUnderlying);

    private static List<NameState> BuildNameStates(RunModel run, DerivativeInput derivative, CurveSet curves, double maturity)
    {
        // A single-name CDS becomes one name of weight 1, labelled with the reference entity or,
        // when that is blank, the derivative name.
        if (!derivative.DerivativeType.Equals("CDS Index", StringComparison.OrdinalIgnoreCase)) return new List<NameState>{ new(string.IsNullOrWhiteSpace(derivative.ReferenceEntity) ? derivative.Name : derivative.ReferenceEntity, 1, EffectiveHazardRate(run, derivative, curves), derivative.RecoveryRate, derivative.Defaulted, derivative.DefaultDate, derivative.RealizedRecovery, derivative.MarketSpreadBps, derivative.UnderlyingCreditQualityStep, derivative.Article180ExemptUnderlying) };
        // An index yields one state per constituent, each with its own hazard, recovery, default
        // data and rating.
        return derivative.Constituents.Select(c => new NameState(c.Name, c.Weight, EffectiveHazardRate(run, derivative, curves, c), c.RecoveryRate, c.Defaulted, c.DefaultDate, c.RealizedRecovery, c.MarketSpreadBps, c.CreditQualityStep, c.Article180ExemptUnderlying)).ToList();
    }


    private static bool UnderlyingsAllArticle180Exempt(DerivativeInput derivative)
    {
        // For a single name, the derivative's own flag decides.
        if (!derivative.IsCdsIndex) return derivative.Article180ExemptUnderlying;
        // An index qualifies only when it has constituents and every one of them is flagged.
        return derivative.Constituents.Count > 0 && derivative.Constituents.All(c => c.Article180ExemptUnderlying);
    }

    /// <summary>
    /// Example: "A1; a1,B2" yields A1 and B2, since entries are trimmed, empties dropped and
    /// duplicates removed ignoring case.
    /// </summary>
    private static List<string> SplitExposureIds(string? text) => (text ?? string.Empty)
        .Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Returns survival at interval start and end, default probability within the interval, and
    /// average default time measured from interval start.
    /// </summary>
    private static (double Start, double End, double Probability, double AverageDefaultTime) IntervalStats(RunModel run, NameState state, double start, double end, double hazardRate)
    {
        var accrual = Math.Max(1.0 / 365.0, end - start);
        // A dated default replaces the hazard with a step survival curve, so all three scenarios
        // give identical results.
        if (state.Defaulted && state.DefaultDate.HasValue)
        {
            var td = (state.DefaultDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25;
            // A default on or before the valuation date leaves no survival and no default
            // probability, so the name produces zero premium and protection.
            if (td <= 0) return (0, 0, 0, 0);
            var s0 = td > start ? 1.0 : 0.0; var s1 = td > end ? 1.0 : 0.0;
            var p = Math.Max(0, s0 - s1);
            // Example: default at 0.6 years in (0.5, 0.75] gives survival 1 then 0, probability 1,
            // and 0.1 years of accrued time.
            return (s0, s1, p, p > 0 ? Math.Clamp(td - start, 0, accrual) : 0.0);
        }
        // Without a dated default, survival is exponential in a flat hazard floored at zero, and
        // defaults are assumed at mid-interval.
        var lambda = Math.Max(0, hazardRate);
        var surv0 = Math.Exp(-lambda * start);
        var surv1 = Math.Exp(-lambda * end);
        var prob = Math.Max(0, surv0 - surv1);
        return (surv0, surv1, prob, 0.5 * accrual);
    }

    /// <summary>
    /// Exposes the par-spread conversion for base-only callers.
    /// </summary>
    internal static double NdsrParSpread(RunModel run, DerivativeInput derivative, CurveSet curves, double hazard, double recovery) => FairSpreadFromHazard(run, derivative, curves, hazard, recovery);

    /// <summary>
    /// Par spread is discounted protection over the risky annuity per unit notional on this
    /// contract's schedule; for a flat hazard it lies close to hazard × (1 − recovery), e.g. 0.02 ×
    /// 0.6 ≈ 0.012.
    /// </summary>
    private static double FairSpreadFromHazard(RunModel run, DerivativeInput derivative, CurveSet curves, double hazard, double recovery)
    {
        var maturity = DerivativeValuation.MaturityYears(run, derivative); var paymentsPerYear = Math.Max(1, derivative.CdsPaymentFrequency); var interval = 1.0 / paymentsPerYear; var periods = Math.Max(1, (int)Math.Ceiling(maturity * paymentsPerYear - 1e-10));
        double premium = 0, def = 0, previous = 0;
        for (var period = 1; period <= periods; period++)
        {
            var time = Math.Min(maturity, period * interval); var accrual = Math.Max(1.0 / 365.0, time - previous);
            var surv0 = Math.Exp(-Math.Max(0, hazard) * previous); var surv1 = Math.Exp(-Math.Max(0, hazard) * time); var probability = Math.Max(0, surv0 - surv1);
            var df = DiscountFactor(curves.Rate(run.Regime, derivative.CdsCurrency, CurveType.RFR, CurveScenario.Base, time), time);
            // The annuity includes half an accrual period on default when accrual on default
            // applies, matching the mid-interval assumption of IntervalStats.
            premium += (accrual * surv1 + (derivative.AccrualOnDefault ? 0.5 * accrual * probability : 0)) * df;
            def += Math.Max(0, 1 - recovery) * probability * df;
            previous = time;
        }
        // A vanishing annuity returns 0 rather than an unbounded spread.
        return premium > 1e-14 ? def / premium : 0;
    }

    /// <summary>
    /// Finds the flat hazard whose par spread over this contract's schedule equals parSpread, which
    /// makes it the inverse of FairSpreadFromHazard.
    /// </summary>
    private static double CalibrateFlatHazard(RunModel run, DerivativeInput derivative, CurveSet curves, double parSpread, double recovery)
    {
        // A zero or negative spread maps to zero hazard.
        if (parSpread <= 0) return 0;
        var maturity = DerivativeValuation.MaturityYears(run, derivative); var paymentsPerYear = Math.Max(1, derivative.CdsPaymentFrequency); var interval = 1.0 / paymentsPerYear; var periods = Math.Max(1, (int)Math.Ceiling(maturity * paymentsPerYear - 1e-10));
        // Net value of protection minus spread × annuity; it is negative at zero hazard for a
        // positive spread and grows as the hazard rises.
        double Balance(double hazard)
        {
            double premium = 0, def = 0, previous = 0;
            for (var period = 1; period <= periods; period++)
            {
                var time = Math.Min(maturity, period * interval); var accrual = Math.Max(1.0 / 365.0, time - previous);
                var surv0 = Math.Exp(-hazard * previous); var surv1 = Math.Exp(-hazard * time); var probability = Math.Max(0, surv0 - surv1);
                var df = DiscountFactor(curves.Rate(run.Regime, derivative.CdsCurrency, CurveType.RFR, CurveScenario.Base, time), time);
                premium += (accrual * surv1 + (derivative.AccrualOnDefault ? 0.5 * accrual * probability : 0)) * df;
                def += Math.Max(0, 1 - recovery) * probability * df; previous = time;
            }
            return def - parSpread * premium;
        }
        // The search bracket is hazard 0 to 5 per year.
        var low = 0.0; var high = 5.0; var lowValue = Balance(low); var highValue = Balance(high);
        // If the bracket holds no sign change, such as a spread too large for hazard 5 or recovery
        // of 1 or more, the spread-over-loss-given-default approximation is used instead.
        if (Math.Sign(lowValue) == Math.Sign(highValue)) return Math.Max(0, parSpread / Math.Max(1e-8, 1 - recovery));
        // Bisection keeps the root between low and high, halving the gap each step; 100 steps
        // shrink the width of 5 far below double precision.
        for (var i = 0; i < 100; i++)
        {
            var mid = 0.5 * (low + high); var value = Balance(mid);
            if (Math.Abs(value) < 1e-12) return mid;
            // Only low's value is tracked, because the sign test compares against the low end.
            if (Math.Sign(value) == Math.Sign(lowValue)) { low = mid; lowValue = value; } else high = mid;
        }
        return 0.5 * (low + high);
    }

    /// <summary>
    /// The first scalar parameter matching the run's regime and the name, ignoring case, wins;
    /// otherwise the fallback is used.
    /// </summary>
    private static double Scalar(RunModel run, string name, double fallback) => run.ScalarParameters.FirstOrDefault(p => p.Regime == run.Regime && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? fallback;
    /// <summary>
    /// Annual compounding with the base floored at 1e-8: rate 0.03 over 2 years gives 1/1.0609 ≈
    /// 0.9426.
    /// </summary>
    private static double DiscountFactor(double rate, double t) => Math.Pow(Math.Max(1e-8, 1 + rate), -t);
}
