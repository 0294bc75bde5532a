/*
 * Values FRAs, futures, European options, swaptions and total return swaps from their contract
 * terms, producing both discounted cashflow rows and a regulatory result. Calculate is the entry
 * point. It sums the rows built by GenerateCashflows under the base, up and down rate curves and
 * anchors them to the entered mark-to-market with a calibration adjustment. It then reprices the
 * contract through ModelValue under equity, property or spread stresses carried in a ScenarioSpec.
 * Every price path that needs an underlying level goes through UnderlyingPrice, which can draw
 * stressed ratios from a linked bond or loan asset; those ratios are computed once per curve set,
 * run and link and kept in a weak cache. Up and down curves apply only when Solvency II is enabled
 * for the run; otherwise every stressed curve request falls back to the base curve.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Broader regulated-derivative contracts priced directly from their contractual
/// economic terms rather than from bond-equivalent cashflows.
///
/// Simplifications are deliberate and are copied into each output row: discrete FRA/future
/// settlement, European Black/Bachelier option approximations, and explicit total-return
/// rather than physical-delivery TRS cashflows.
/// </summary>
public static class BroaderDerivativeValuation
{
    /// <summary>
    /// Per-contract option value and Greeks in settlement currency. For futures and TRS only Delta
    /// is filled and Value stays zero.
    /// </summary>
    private readonly record struct OptionMetrics(double Value, double Delta, double Gamma, double Vega);
    /// <summary>
    /// Describes one repricing. SpotMultiplier scales the entered spot, SpreadShock widens a
    /// bond/loan underlying, ExactUnderlyingPrice replaces the spot altogether, and
    /// LinkedSpreadStress applies the linked asset's spread-stressed ratio. The defaults leave the
    /// base contract unchanged.
    /// </summary>
    private readonly record struct ScenarioSpec(CurveScenario CurveScenario,
        double SpotMultiplier = 1.0,
        double SpreadShock = 0.0,
        double? ExactUnderlyingPrice = null,
        bool LinkedSpreadStress = false);
    /// <summary>
    /// Ratios of the linked asset's interest-up, interest-down and spread-stressed values to its
    /// base value. UnderlyingPrice multiplies the contract's spot by them.
    /// </summary>
    internal readonly record struct LinkedUnderlyingRatios(string AssetId, double Up, double Down, double SpreadStressed);
    /// <summary>
    /// Swaption metrics together with the forward swap rate and annuity used to produce them.
    /// Intrinsic marks a lognormal fallback to expiry payoff, which SwaptionNote reports.
    /// </summary>
    private readonly record struct SwaptionValue(OptionMetrics Metrics, double Forward, double Annuity, bool Intrinsic);
    /// <summary>
    /// Weakly keyed by the CurveSet, so cached ratios live only as long as that curve set. The
    /// inner key pairs the run with "derivativeId|assetId", so different runs or links on the same
    /// curves never share an entry.
    /// </summary>
    private static readonly ConditionalWeakTable<CurveSet, ConcurrentDictionary<(RunModel Run, string Key), LinkedUnderlyingRatios>> LinkedCache = new();

    /// <summary>
    /// Revalues a bond/loan-linked contract from the straight asset's own Solvency II
    /// valuation rebuilt with the run's real cashflows and the asset's own spread stress.
    /// Returns null for any other contract so those contracts keep the generic model.
    /// </summary>
    internal static LinkedUnderlyingRatios? LinkedUnderlying(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        if (!derivative.IsBroaderDerivative ||
            !derivative.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase))
            return null;
        // The asset id is trimmed before use. A null or blank id means no link and returns null
        // rather than failing.
        var id = derivative.IcsNdsr?.UnderlyingAssetId?.Trim();
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // The first caller for a given curve set, run and link computes the ratios; later calls
        // reuse them. UnderlyingPrice calls this for every stressed scenario, so the nested asset
        // valuation below is not repeated.
        return LinkedCache.GetValue(curves, _ => new ConcurrentDictionary<(RunModel Run, string Key), LinkedUnderlyingRatios>())
            .GetOrAdd((run, derivative.Id + "|" + id), _ =>
        {
            // Matches asset ids case-insensitively and takes the first match. An id that is named
            // but absent throws instead of returning null, so a broken link stops the valuation.
            var asset = run.Assets.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Derivative {derivative.Id}: the underlying asset '{id}' (NdsrUnderlyingAssetId) does not exist in Assets.");
            if (asset.IsFund)
                throw new InvalidOperationException($"Derivative {derivative.Id}: the underlying asset '{id}' is a fund; link a bond or loan.");

            // The five calculated analytics are read before the nested valuation and handed back
            // to SetDerivedAnalytics afterwards, so valuing the asset here leaves those figures as
            // they were before this call.
            var savedYtm = asset.CalculatedYieldToMaturity;
            var savedMacaulay = asset.CalculatedMacaulayDuration;
            var savedModified = asset.CalculatedModifiedDuration;
            var savedEffective = asset.CalculatedEffectiveDuration;
            var savedConvexity = asset.CalculatedConvexity;
            // Runs the full asset valuation with a new SpreadRiskCalculator built from a list copy
            // of the run's spread parameters, under the same curve set as the derivative.
            var asset20 = SolvencyCalculationEngine.CalculateAsset(
                run, asset, curves, new SpreadRiskCalculator(run.SpreadParameters.ToList()), true, false);
            asset.SetDerivedAnalytics(
                savedYtm, savedMacaulay, savedModified, savedEffective, savedConvexity);
            // Each ratio divides by BaseValue, so a zero, negative, NaN or infinite base value is
            // rejected here instead of producing meaningless ratios.
            if (!double.IsFinite(asset20.BaseValue) || asset20.BaseValue <= 0.0)
                throw new InvalidOperationException($"Derivative {derivative.Id}: the underlying asset '{id}' has no positive value to revalue the contract from.");
            // Example: base 100, up 95, down 104, spread SCR 8 gives ratios 0.95, 1.04 and 0.92. A
            // spread SCR above the base value, such as 120, floors the spread ratio at 0, and a
            // negative SCR is treated as 0, which gives a ratio of 1.
            return new LinkedUnderlyingRatios(asset.Id,
                asset20.InterestUpValue / asset20.BaseValue,
                asset20.InterestDownValue / asset20.BaseValue,
                Math.Max(0.0, 1.0 - Math.Max(0.0, asset20.SpreadScr) / asset20.BaseValue));
        });
    }

    /// <summary>
    /// Revalues on the base curve with the underlying fixed at the given price, which must be
    /// finite and positive. The price has effect only for contracts whose valuation reads
    /// UnderlyingPrice: options, TRS and non-rate futures.
    /// </summary>
    internal static double RevalueWithUnderlyingPrice(RunModel run, DerivativeInput derivative,
        CurveSet curves, double underlyingPrice)
        => ModelValue(run, derivative, curves,
            new ScenarioSpec(CurveScenario.Base, 1, 0, underlyingPrice));

    /// <summary>
    /// Same as the method above, but a null price keeps the contract's own spot and gives the plain
    /// base model value.
    /// </summary>
    internal static double RevalueBase(RunModel run, DerivativeInput derivative, CurveSet curves,
        double? underlyingPrice = null)
        => ModelValue(run, derivative, curves, new ScenarioSpec(CurveScenario.Base, 1, 0, underlyingPrice));

    public static DerivativeResult Calculate(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        // With Solvency II off, the up and down values below equal the base value, so both
        // interest losses and InterestScr come out zero.
        bool solvencyIi = SolvencyCalculationEngine.IsSolvencyIiEnabled(run);
        var baseRows = GenerateCashflows(run, derivative, curves);
        var baseValue = baseRows.Sum(x => x.BasePv);
        // Each sum is taken over the PVs of the rows, which Settlement has already converted to
        // the reporting currency.
        var upValue = solvencyIi ? baseRows.Sum(x => x.UpPv) : baseValue;  // interest-rate up  = Base/Up model value
        var downValue = solvencyIi ? baseRows.Sum(x => x.DownPv) : baseValue; // interest-rate down = Base/Down model value
        // A stored adjustment is used as given. Otherwise the adjustment is the gap to the entered
        // MtM, so the adjusted base equals the MtM exactly. Example: MtM 10 and model 7 give an
        // adjustment of 3.
        var calibrationAdjustment = derivative.HasCalibrationAdjustment
            ? derivative.CalibrationAdjustmentBase
            : derivative.CurrentMtmBase - baseValue;
        // The same constant shift is applied to base, up and down, so the interest losses depend
        // only on model differences.
        var adjustedBase = baseValue + calibrationAdjustment;
        var adjustedUp = upValue + calibrationAdjustment;
        var adjustedDown = downValue + calibrationAdjustment;
        // Losses are floored at zero. Example: adjusted base 10 and adjusted up 8 give upLoss 2;
        // adjusted up 12 gives upLoss 0.
        var upLoss = Math.Max(0, adjustedBase - adjustedUp);
        var downLoss = Math.Max(0, adjustedBase - adjustedDown);
        var terms = derivative.BroaderTerms;
        // Converts settlement currency to reporting currency. It scales vega and the exposure
        // figures, which are computed in settlement currency.
        var fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);

        // Non-rate stress: the same contract repriced with the instrument-specific stressed underlying level.
        OptionMetrics baseSpot = Metrics(run, derivative, curves, new ScenarioSpec(CurveScenario.Base));
        // Kept as the raw model PV before calibration for reporting.
        double contractModelPv = baseValue;
        bool equityStressIsType2 = false;
        // Each stressed value defaults to the adjusted base, so the matching loss is zero when
        // that stress does not apply.
        double equityStressValue = adjustedBase;
        if (solvencyIi && terms.UnderlyingRiskType.Equals("Equity / equity index", StringComparison.OrdinalIgnoreCase))
        {
            // The stress is clamped to [0, 0.99], so the spot multiplier stays at 0.01 or above.
            // Example: a stress of 0.39 reprices at 0.61 times spot.
            double stress = Math.Clamp(AlvirioEquityRisk.Type1Stress(run), 0.0, 0.99);
            equityStressValue = ModelValue(run, derivative, curves,
                new ScenarioSpec(CurveScenario.Base, 1.0 - stress)) + calibrationAdjustment;
        }
        else if (solvencyIi && terms.UnderlyingRiskType.Equals("Commodity / alternative", StringComparison.OrdinalIgnoreCase))
        {
            // Commodity and alternative underlyings use the type 2 stress and set the flag, but
            // write into the same equity stress fields.
            double stress = Math.Clamp(AlvirioEquityRisk.Type2Stress(run), 0.0, 0.99);
            equityStressValue = ModelValue(run, derivative, curves,
                new ScenarioSpec(CurveScenario.Base, 1.0 - stress)) + calibrationAdjustment;
            equityStressIsType2 = true;
        }
        double propertyStressValue = adjustedBase;
        if (solvencyIi && terms.UnderlyingRiskType.Equals("Property", StringComparison.OrdinalIgnoreCase))
        {
            // Reads the property stress from the run's scalars, defaulting to 0.25, and clamps it
            // in the same way as the equity stress.
            double stress = Math.Clamp(SolvencyCalculationEngine.Scalar(run, "PropertyStress", 0.25), 0.0, 0.99);
            propertyStressValue = ModelValue(run, derivative, curves,
                new ScenarioSpec(CurveScenario.Base, 1.0 - stress)) + calibrationAdjustment;
        }
        double spreadValue = adjustedBase;
        // Called before the Solvency II check, so a missing or fund-type linked asset throws even
        // when stresses are off.
        var linked = LinkedUnderlying(run, derivative, curves);
        // A linked asset takes precedence over the user-entered spread stress. The user stress is
        // used only for unlinked bond/loan contracts with a positive stress.
        if (solvencyIi && linked is not null)
            spreadValue = ModelValue(run, derivative, curves,
                new ScenarioSpec(CurveScenario.Base, LinkedSpreadStress: true)) + calibrationAdjustment;
        else if (solvencyIi && terms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase)
            && terms.UnderlyingSpreadStress > 0.0)
        {
            spreadValue = ModelValue(run, derivative, curves,
                new ScenarioSpec(CurveScenario.Base, 1.0, terms.UnderlyingSpreadStress)) + calibrationAdjustment;
        }
        // Rate-only contracts report zero delta exposure; see UnderlyingDeltaExposureBase.
        double deltaExposure = UnderlyingDeltaExposureBase(run, derivative, curves, baseSpot, fx);
        var exposures = CurrencyExposures(run, derivative, adjustedBase, deltaExposure);
        double unitExposure = ContractUnitExposureBase(run, derivative, fx);

        // BindingDirection reports "Up" when both losses are equal, including when both are zero.
        return new DerivativeResult
        {
            Id = derivative.Id, Name = derivative.Name, DerivativeType = derivative.DerivativeType,
            BaseValue = adjustedBase, InterestUpValue = adjustedUp, InterestDownValue = adjustedDown,
            InterestScr = solvencyIi ? Math.Max(upLoss, downLoss) : 0.0,
            BindingDirection = solvencyIi ? (upLoss >= downLoss ? "Up" : "Down") : "N/A",
            ModelBaseValueBeforeCalibration = contractModelPv,
            CalibrationAdjustmentBase = calibrationAdjustment,
            RegulatoryCicCategory = derivative.RegulatoryCicCategory,
            RegulatoryCicLabel = derivative.RegulatoryCicLabel,
            UnderlyingRiskType = terms.UnderlyingRiskType,
            UnderlyingName = terms.UnderlyingName,
            ValuationMethod = ValuationMethod(derivative),
            ValuationNote = DerivativeCatalog.IsSwaption(derivative.DerivativeType)
                ? SwaptionNote(derivative, Swaption(run, derivative, curves, CurveScenario.Base))
                : string.Empty,
            UnderlyingDeltaExposureBase = deltaExposure,
            ContractUnitExposureBase = unitExposure,
            OptionDelta = baseSpot.Delta,
            OptionGamma = baseSpot.Gamma,
            OptionVega = baseSpot.Vega * fx,
            EquityStressValue = equityStressValue,
            EquityStressLoss = adjustedBase - equityStressValue,
            EquityStressIsType2 = equityStressIsType2,
            PropertyStressValue = propertyStressValue,
            PropertyStressLoss = adjustedBase - propertyStressValue,
            UnderlyingSpreadWideningValue = spreadValue,
            UnderlyingSpreadWideningLoss = adjustedBase - spreadValue,
            UnderlyingSpreadRule = linked is not null
                ? $"Contract revalued on its linked underlying {linked.Value.AssetId}: the asset's own cash flows under each interest rate curve and its own Solvency II spread stress ({1.0 - linked.Value.SpreadStressed:P2} of its value)."
                : terms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase)
                    ? $"Contract-form revaluation after a user-specified {terms.UnderlyingSpreadStress:P2} underlying spread widening with spread duration {terms.UnderlyingSpreadDuration:N2}y."
                    : string.Empty,
            CurrencyExposures = exposures,
        };
    }

    public static List<DerivativeValuationRow> GenerateCashflows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        // Non-broader types are rejected with ArgumentException. A broader type that matches none
        // of the five families falls through to InvalidOperationException.
        if (!DerivativeCatalog.IsBroaderDerivative(derivative.DerivativeType))
            throw new ArgumentException($"'{derivative.DerivativeType}' is not a broader contract-form derivative.", nameof(derivative));
        if (DerivativeCatalog.IsFra(derivative.DerivativeType)) return GenerateFraRows(run, derivative, curves);
        if (DerivativeCatalog.IsFuture(derivative.DerivativeType)) return GenerateFutureRows(run, derivative, curves);
        if (DerivativeCatalog.IsOption(derivative.DerivativeType)) return GenerateOptionRows(run, derivative, curves);
        if (DerivativeCatalog.IsSwaption(derivative.DerivativeType)) return GenerateSwaptionRows(run, derivative, curves);
        if (DerivativeCatalog.IsTrs(derivative.DerivativeType)) return GenerateTrsRows(run, derivative, curves);
        throw new InvalidOperationException($"Unsupported broader derivative type '{derivative.DerivativeType}'.");
    }

    /// <summary>
    /// Produces one cash-settlement row at the FRA start date, carrying the settlement amount under
    /// the base, up and down forward rates.
    /// </summary>
    private static List<DerivativeValuationRow> GenerateFraRows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        var terms = derivative.BroaderTerms;
        // Start and reference period are floored at one day, so a zero or negative entry still
        // gives a valid forward and accrual.
        const double epsilon = 1.0 / 365.0;
        double start = Math.Max(epsilon, terms.ForwardStartYears);
        double tau = Math.Max(epsilon, terms.ReferencePeriodYears);
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        double f = ForwardRate(run, terms.SettlementCurrency, start, start + tau, curves, CurveScenario.Base);
        double fUp = ForwardRate(run, terms.SettlementCurrency, start, start + tau, curves,
            AlvirioStressScenario(run, CurveScenario.Up));
        double fDown = ForwardRate(run, terms.SettlementCurrency, start, start + tau, curves,
            AlvirioStressScenario(run, CurveScenario.Down));
        double sign = BroaderDerivativeCatalog.FraDirectionSign(terms.FraDirection);
        // The payoff is discounted across the reference period at the forward rate itself, because
        // settlement happens at the start date. Example: notional 1,000,000, forward 4%, contract
        // 3.5%, tau 0.5, sign +1 gives 2,500 / 1.02 = 2,450.98.
        double Cash(double rate) => sign * terms.Notional * (rate - terms.ContractRate) * tau
            / Math.Max(1e-8, 1.0 + rate * tau);
        // Settlement then discounts this amount from the start date on the RFR curve for each
        // scenario.
        return [Settlement(run, derivative, curves, start, fx, "FRA cash settlement", terms.SettlementCurrency,
            Cash(f), Cash(fUp), Cash(fDown), f, fUp, fDown, terms.ContractRate, 0,
            $"Cash-settled at the FRA start date for the {tau:N3}-year reference period.")];
    }

    /// <summary>
    /// Produces one settlement row at maturity for the difference between the model futures price
    /// and the contract price, scaled by quantity and multiplier.
    /// </summary>
    private static List<DerivativeValuationRow> GenerateFutureRows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        double t = DerivativeValuation.MaturityYears(run, derivative);
        var terms = derivative.BroaderTerms;
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        double direction = BroaderDerivativeCatalog.PositionSign(terms.Position);
        double multiplier = terms.Quantity * terms.ContractMultiplier;
        double futureBase = FuturePrice(run, derivative, curves, new ScenarioSpec(CurveScenario.Base));
        double futureUp = FuturePrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Up)));
        double futureDown = FuturePrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Down)));
        // Example: long (+1), 10 contracts, multiplier 50, model 102 against contract 100 gives
        // 1,000 in settlement currency.
        double baseCash = direction * multiplier * (futureBase - terms.ContractPrice);
        double upCash = direction * multiplier * (futureUp - terms.ContractPrice);
        double downCash = direction * multiplier * (futureDown - terms.ContractPrice);
        // Only the label and note change for daily-margined futures; the amounts are computed the
        // same way.
        string label = terms.DailyMargined ? "Futures variation-margin value" : "Futures settlement";
        string note = terms.DailyMargined
            ? "The quoted model/contract-price difference represents cumulative variation-margin economics; entered current MtM normally anchors the post-margin balance at or near zero."
            : "Single settlement against the contractual futures price.";
        return [Settlement(run, derivative, curves, t, fx, label, terms.SettlementCurrency,
            baseCash, upCash, downCash, futureBase, futureUp, futureDown, terms.ContractPrice, 0, note)];
    }

    /// <summary>
    /// Prices the option per scenario and turns each value into the equivalent cashflow at
    /// maturity.
    /// </summary>
    private static List<DerivativeValuationRow> GenerateOptionRows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        double t = DerivativeValuation.MaturityYears(run, derivative);
        var terms = derivative.BroaderTerms;
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        var baseMetrics = OptionMetricsForScenario(run, derivative, curves, new ScenarioSpec(CurveScenario.Base));
        var upMetrics = OptionMetricsForScenario(run, derivative, curves,
            new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Up)));
        var downMetrics = OptionMetricsForScenario(run, derivative, curves,
            new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Down)));
        // Uses the same RFR rate and maturity as Settlement, so dividing by this factor and
        // letting Settlement discount again gives back the option value.
        double BaseDiscount(CurveScenario scenario)
        {
            double annual = curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, scenario, t);
            return DiscountFactor(annual, t);
        }
        double baseDf = BaseDiscount(CurveScenario.Base);
        double upDf = BaseDiscount(AlvirioStressScenario(run, CurveScenario.Up));
        double downDf = BaseDiscount(AlvirioStressScenario(run, CurveScenario.Down));
        // Example: option value 5 with a discount factor of 0.95 gives a terminal cashflow of
        // 5.263, whose PV returns to 5. The 1e-12 floor guards against a zero factor.
        var row = Settlement(run, derivative, curves, t, fx, "European option value", terms.SettlementCurrency,
            baseMetrics.Value / Math.Max(1e-12, baseDf), upMetrics.Value / Math.Max(1e-12, upDf),
            downMetrics.Value / Math.Max(1e-12, downDf),
            UnderlyingPrice(run, derivative, curves, new ScenarioSpec(CurveScenario.Base)),
            UnderlyingPrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Up))),
            UnderlyingPrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Down))),
            terms.ContractPrice, terms.StrikePrice,
            "European Black-Scholes/Garman-Kohlhagen approximation; the row shows an equivalent terminal cashflow whose PV equals the option value.");
        // Value and vega are converted to the reporting currency; delta and gamma are per unit of
        // the underlying and stay unscaled.
        row.OptionValue = baseMetrics.Value * fx;
        row.OptionDelta = baseMetrics.Delta;
        row.OptionGamma = baseMetrics.Gamma;
        row.OptionVega = baseMetrics.Vega * fx;
        return [row];
    }

    /// <summary>
    /// Same construction as the option rows: each scenario's swaption value is turned into an
    /// equivalent cashflow at expiry.
    /// </summary>
    private static List<DerivativeValuationRow> GenerateSwaptionRows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        var terms = derivative.BroaderTerms;
        var expiryStart = DerivativeTerms.SwaptionExpiryYears(derivative);
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        var baseOption = Swaption(run, derivative, curves, CurveScenario.Base);
        var upOption = Swaption(run, derivative, curves, AlvirioStressScenario(run, CurveScenario.Up));
        var downOption = Swaption(run, derivative, curves, AlvirioStressScenario(run, CurveScenario.Down));
        // Discounts to the expiry date, matching the time passed to Settlement below, so the row
        // PV equals the swaption value.
        double Discount(CurveScenario scenario)
        {
            double annual = curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, scenario, expiryStart);
            return DiscountFactor(annual, expiryStart);
        }
        double baseDf = Discount(CurveScenario.Base);
        double upDf = Discount(AlvirioStressScenario(run, CurveScenario.Up));
        double downDf = Discount(AlvirioStressScenario(run, CurveScenario.Down));
            // The price columns carry the forward swap rate per scenario, and both the contract
            // and strike columns carry the strike rate.
            var row = Settlement(run, derivative, curves, expiryStart, fx, "European swaption value", terms.SettlementCurrency,
            baseOption.Metrics.Value / Math.Max(1e-12, baseDf), upOption.Metrics.Value / Math.Max(1e-12, upDf),
            downOption.Metrics.Value / Math.Max(1e-12, downDf), baseOption.Forward, upOption.Forward,
            downOption.Forward, terms.ContractRate, terms.ContractRate, SwaptionNote(derivative, baseOption));
        // Same unit rules as for options: value and vega in reporting currency, delta and gamma
        // unscaled.
        row.OptionValue = baseOption.Metrics.Value * fx;
        row.OptionDelta = baseOption.Metrics.Delta;
        row.OptionGamma = baseOption.Metrics.Gamma;
        row.OptionVega = baseOption.Metrics.Vega * fx;
        return [row];
    }

    private static string SwaptionNote(DerivativeInput derivative, SwaptionValue value)
    {
        var terms = derivative.BroaderTerms;
        var inv = CultureInfo.InvariantCulture;
        // Formats numbers with the invariant culture. Example: 0.0325 gives "3.25%"; a normal
        // volatility of 0.0085 is shown as "85 bp a year".
        string Pct(double x) => (x * 100.0).ToString("0.###", inv) + "%";
        // Any volatility type other than "Normal" or "Shifted lognormal" is described as plain
        // Black-76, matching the default branch in SwaptionUnitPrice.
        string volModel = terms.VolatilityType switch
        {
            "Normal" => "Bachelier (normal volatility " + (terms.Volatility * 10000.0).ToString("0.#", inv) + " bp a year)",
            "Shifted lognormal" => $"shifted Black-76 (volatility {Pct(terms.Volatility)}, shift {Pct(terms.VolatilityShift)})",
            _ => "Black-76 (lognormal volatility " + Pct(terms.Volatility) + ")",
        };
        // The CSA wording appears only when the derivative's CSA discount spread is non-zero,
        // matching the spread that ForwardSwap adds to discounting.
        string note = "European " + (DerivativeTerms.IsPayerSwaption(derivative) ? "payer" : "receiver")
            + " swaption, " + volModel + ", on a " + terms.UnderlyingTenorYears.ToString("0.##", inv)
            + "-year swap starting at expiry: forward swap rate " + Pct(value.Forward)
            + " (market swap curve forwards discounted on the risk-free curve"
            + (DerivativeValuation.CsaDiscountSpread(derivative) != 0.0 ? " plus the CSA spread" : string.Empty)
            + "), strike " + Pct(terms.ContractRate) + ", annuity " + value.Annuity.ToString("0.####", inv) + "; "
            + (DerivativeTerms.IsPhysicalSwaption(derivative) ? "exercised into the swap" : "settled in cash")
            + " at expiry. The row is the equivalent expiry cashflow.";
        // Set when SwaptionUnitPrice fell back to the expiry payoff because the lognormal forward
        // or strike was not positive.
        if (value.Intrinsic)
            note += " The lognormal model needs a positive forward swap rate and strike: the swaption is valued at its intrinsic value; give a normal or shifted lognormal volatility (VolatilityType).";
        return note;
    }

    /// <summary>
    /// Builds a schedule of financing payments, adding the total-return settlement to the last one,
    /// under the base, up and down curves.
    /// </summary>
    private static List<DerivativeValuationRow> GenerateTrsRows(RunModel run, DerivativeInput derivative, CurveSet curves)
    {
        var terms = derivative.BroaderTerms;
        double maturity = DerivativeValuation.MaturityYears(run, derivative);
        int frequency = Math.Max(1, terms.FinancingPaymentFrequency);
        // The tiny tolerance stops a floating-point excess from adding an extra period. Example:
        // maturity 2.3 with quarterly payments gives ceil(9.2) = 10 periods; maturity 2.0 gives
        // exactly 8.
        int periods = Math.Max(1, (int)Math.Ceiling(maturity * frequency - 1e-10));
        double period = 1.0 / frequency;
        double previous = 0;
        var rows = new List<DerivativeValuationRow>();
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        // The financing leg runs opposite to the total-return leg: whoever receives the total
        // return pays financing.
        double totalReturnSign = -BroaderDerivativeCatalog.TotalReturnSign(terms.TotalReturnDirection);

        for (int i = 1; i <= periods; i++)
        {
            // The last period is cut at maturity. In the 2.3-year example, period 10 runs from
            // 2.25 to 2.3 with an accrual of 0.05.
            double current = Math.Min(maturity, i * period);
            // Accrual is floored at one day, so a period with no length still accrues a minimal
            // amount.
            double accrual = Math.Max(1.0 / 365.0, current - previous);
            double RateFor(CurveScenario scenario) => TrsFinancingRate(run, derivative, curves, scenario, previous, current);
            double baseRate = RateFor(CurveScenario.Base);
            double upRate = RateFor(AlvirioStressScenario(run, CurveScenario.Up));
            double downRate = RateFor(AlvirioStressScenario(run, CurveScenario.Down));
            double baseRateCf = totalReturnSign * terms.Notional * baseRate * accrual;
            double upRateCf = totalReturnSign * terms.Notional * upRate * accrual;
            double downRateCf = totalReturnSign * terms.Notional * downRate * accrual;
            // The total return is paid only in the final period; earlier rows carry financing
            // alone.
            double baseTr = i == periods || Math.Abs(current - maturity) < 1e-10
                ? TrsTotalReturnCashflow(run, derivative, curves, new ScenarioSpec(CurveScenario.Base)) : 0;
            double upTr = i == periods || Math.Abs(current - maturity) < 1e-10
                ? TrsTotalReturnCashflow(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Up))) : 0;
            double downTr = i == periods || Math.Abs(current - maturity) < 1e-10
                ? TrsTotalReturnCashflow(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Down))) : 0;
            // The underlying price columns are the same scenario prices on every row, not a path
            // over time.
            var row = Settlement(run, derivative, curves, current, fx,
                i == periods || Math.Abs(current - maturity) < 1e-10
                    ? "TRS financing + total-return settlement" : "TRS financing payment",
                terms.SettlementCurrency, baseRateCf + baseTr, upRateCf + upTr, downRateCf + downTr,
                UnderlyingPrice(run, derivative, curves, new ScenarioSpec(CurveScenario.Base)),
                UnderlyingPrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Up))),
                UnderlyingPrice(run, derivative, curves, new ScenarioSpec(AlvirioStressScenario(run, CurveScenario.Down))),
                terms.UnderlyingInitialPrice, 0,
                i == periods || Math.Abs(current - maturity) < 1e-10
                    ? "Total return is exchanged against the opposite financing leg; no physical security is recognised by this derivative record." : "Periodic fixed/floating financing leg.");
            // Settlement fixes Period at 1, so each TRS row overwrites it with its own index and
            // records the rate detail.
            row.Period = i;
            row.AccrualYears = accrual;
            row.BaseProjectedRate = baseRate;
            row.UpProjectedRate = upRate;
            row.DownProjectedRate = downRate;
            row.BaseCouponCashflow = baseRateCf;
            row.UpCouponCashflow = upRateCf;
            row.DownCouponCashflow = downRateCf;
            // The split cashflows are converted to the reporting currency, while the coupon
            // columns above stay in the local currency.
            row.TotalReturnCashflow = baseTr * fx;
            row.FinancingCashflow = baseRateCf * fx;
            rows.Add(row);
            previous = current;
        }
        return rows;
    }

    /// <summary>
    /// Builds one valuation row: each local cashflow is discounted on the RFR curve at its own
    /// scenario and converted to the reporting currency.
    /// </summary>
    private static DerivativeValuationRow Settlement(RunModel run, DerivativeInput derivative, CurveSet curves,
        double t, double fx, string eventType, string currency, double baseLocal, double upLocal, double downLocal,
        double baseUnderlying, double upUnderlying, double downUnderlying, double contractPrice, double strikePrice, string note)
    {
        // The up and down rates fall back to the base curve when Solvency II is off, so all three
        // PVs then share one discount factor.
        double baseRate = curves.Rate(run.Regime, currency, CurveType.RFR, CurveScenario.Base, t);
        double upRate = curves.Rate(run.Regime, currency, CurveType.RFR, AlvirioStressScenario(run, CurveScenario.Up), t);
        double downRate = curves.Rate(run.Regime, currency, CurveType.RFR, AlvirioStressScenario(run, CurveScenario.Down), t);
        double baseDf = DiscountFactor(baseRate, t);
        double upDf = DiscountFactor(upRate, t);
        double downDf = DiscountFactor(downRate, t);
        // The payment date is the valuation date plus round(t × 365.25) days. Example: t = 0.5
        // gives 182.625, which rounds to 183 days.
        return new DerivativeValuationRow
        {
            LegNumber = 1, LegLabel = derivative.DerivativeType, Period = 1,
            PaymentDate = run.ValuationDate.AddDays(Math.Round(t * 365.25)).Date,
            TimeYears = t, Direction = derivative.BroaderTerms.Position,
            Currency = currency, RateType = derivative.DerivativeType, Notional = derivative.BroaderTerms.Notional,
            BaseLocalCashflow = baseLocal, UpLocalCashflow = upLocal, DownLocalCashflow = downLocal,
            FxRateToBase = fx, BaseCashflow = baseLocal * fx, UpCashflow = upLocal * fx, DownCashflow = downLocal * fx,
            BaseDiscountRate = baseRate, UpDiscountRate = upRate, DownDiscountRate = downRate,
            BaseDiscountFactor = baseDf, UpDiscountFactor = upDf, DownDiscountFactor = downDf,
            BasePv = baseLocal * baseDf * fx, UpPv = upLocal * upDf * fx, DownPv = downLocal * downDf * fx,
            EventType = eventType, UnderlyingName = derivative.BroaderTerms.UnderlyingName,
            UnderlyingRiskType = derivative.BroaderTerms.UnderlyingRiskType,
            BaseUnderlyingPrice = baseUnderlying, UpUnderlyingPrice = upUnderlying, DownUnderlyingPrice = downUnderlying,
            ContractPrice = contractPrice, StrikePrice = strikePrice, ValuationNote = note
        };
    }

    /// <summary>
    /// Returns a single contract PV in reporting currency for one ScenarioSpec. Each branch mirrors
    /// the matching row generator, but accepts spot multipliers, spread shocks and exact prices.
    /// Callers in this file pass only the base curve here.
    /// </summary>
    private static double ModelValue(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        var terms = derivative.BroaderTerms;
        double fx = FxConverter.Rate(run, terms.SettlementCurrency, run.ReportingCurrency);
        // FRA: the same settlement formula as GenerateFraRows, discounted from the start date.
        if (DerivativeCatalog.IsFra(derivative.DerivativeType))
        {
            double start = Math.Max(1.0 / 365.0, terms.ForwardStartYears);
            double tau = Math.Max(1.0 / 365.0, terms.ReferencePeriodYears);
            double forward = ForwardRate(run, terms.SettlementCurrency, start, start + tau, curves, spec.CurveScenario);
            double cash = BroaderDerivativeCatalog.FraDirectionSign(terms.FraDirection) * terms.Notional
                * (forward - terms.ContractRate) * tau / Math.Max(1e-8, 1.0 + forward * tau);
            // Unlike the rows, the FRA discount uses spec.CurveScenario directly rather than
            // collapsing it through the Solvency II check.
            double df = DiscountFactor(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, spec.CurveScenario, start), start);
            return cash * df * fx;
        }
        // Future: the price difference at maturity, discounted to today. FuturePrice applies the
        // spec's spot and spread settings.
        if (DerivativeCatalog.IsFuture(derivative.DerivativeType))
        {
            double t = DerivativeValuation.MaturityYears(run, derivative);
            double future = FuturePrice(run, derivative, curves, spec);
            double direction = BroaderDerivativeCatalog.PositionSign(terms.Position);
            double cash = direction * terms.Quantity * terms.ContractMultiplier * (future - terms.ContractPrice);
            double df = DiscountFactor(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, spec.CurveScenario, t), t);
            return cash * df * fx;
        }
        // Option and swaption metric values are already present values, so only the currency
        // conversion is applied.
        if (DerivativeCatalog.IsOption(derivative.DerivativeType))
            return OptionMetricsForScenario(run, derivative, curves, spec).Value * fx;
        if (DerivativeCatalog.IsSwaption(derivative.DerivativeType))
            return Swaption(run, derivative, curves, spec.CurveScenario).Metrics.Value * fx;
        if (DerivativeCatalog.IsTrs(derivative.DerivativeType))
            return TrsModelPv(run, derivative, curves, spec) * fx;
        // Types outside the five families contribute zero.
        return 0.0;
    }

    /// <summary>
    /// Greeks used for reporting. Options and swaptions return their model Greeks; futures and TRS
    /// return a linear delta only; everything else returns zeros.
    /// </summary>
    private static OptionMetrics Metrics(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        if (DerivativeCatalog.IsOption(derivative.DerivativeType))
            return OptionMetricsForScenario(run, derivative, curves, spec);
        if (DerivativeCatalog.IsSwaption(derivative.DerivativeType))
            return Swaption(run, derivative, curves, spec.CurveScenario).Metrics;
        if (DerivativeCatalog.IsFuture(derivative.DerivativeType))
        {
            var terms = derivative.BroaderTerms;
            double direction = BroaderDerivativeCatalog.PositionSign(terms.Position);
            double multiplier = terms.Quantity * terms.ContractMultiplier;
            double maturity = DerivativeValuation.MaturityYears(run, derivative);
            // The futures delta is the sensitivity of the futures price to spot, exp((r − q)T), or
            // exp((rd − rf)T) for FX; it is zero for interest rate futures.
            double spotDelta = FutureDeltaCarry(run, derivative, curves, spec.CurveScenario, maturity);
            return new OptionMetrics(0, direction * multiplier * spotDelta, 0, 0);
        }
        if (DerivativeCatalog.IsTrs(derivative.DerivativeType))
        {
            var terms = derivative.BroaderTerms;
            double direction = BroaderDerivativeCatalog.TotalReturnSign(terms.TotalReturnDirection);
            double maturity = DerivativeValuation.MaturityYears(run, derivative);
            // The TRS delta is notional divided by the initial price, reduced by the income yield
            // over the term. Example: notional 1,000,000, initial price 100, yield 0 gives 10,000
            // units.
            double delta = direction * terms.Notional * Math.Exp(-terms.IncomeYield * maturity)
                / Math.Max(1e-8, terms.UnderlyingInitialPrice);
            return new OptionMetrics(0, delta, 0, 0);
        }
        return new OptionMetrics(0, 0, 0, 0);
    }

    /// <summary>
    /// Theoretical futures price for a scenario, using continuously compounded rates at maturity.
    /// </summary>
    private static double FuturePrice(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        var terms = derivative.BroaderTerms;
        double maturity = DerivativeValuation.MaturityYears(run, derivative);
        // Type names are compared case-insensitively against these exact strings.
        if (derivative.DerivativeType.Equals("Interest Rate Future", StringComparison.OrdinalIgnoreCase))
        {
            double tau = Math.Max(1.0 / 365.0, terms.ReferencePeriodYears);
            double start = Math.Max(1.0 / 365.0, terms.ForwardStartYears);
            // The price is quoted as 100 minus the forward rate in percent. Example: a 3.5%
            // forward gives 96.5.
            return 100.0 - 100.0 * ForwardRate(run, terms.SettlementCurrency, start, start + tau, curves, spec.CurveScenario);
        }
        // Converts the annual-effective RFR rate at maturity for the given currency into a
        // continuous rate.
        double ContinuousFor(string currency)
        {
            double annual = curves.Rate(run.Regime, currency, CurveType.RFR, spec.CurveScenario, maturity);
            return ContinuousRate(annual);
        }
        double underlying = UnderlyingPrice(run, derivative, curves, spec);
        // FX futures use covered interest parity: spot grown at the domestic minus foreign
        // continuous rate.
        if (derivative.DerivativeType.Equals("FX Future", StringComparison.OrdinalIgnoreCase))
        {
            double domestic = ContinuousFor(terms.SettlementCurrency), foreign = ContinuousFor(terms.UnderlyingCurrency);
            return underlying * Math.Exp((domestic - foreign) * maturity);
        }
        // Other futures use cost of carry: the settlement-currency rate minus the contract's
        // income yield.
        double cost = ContinuousFor(terms.SettlementCurrency);
        return underlying * Math.Exp((cost - terms.IncomeYield) * maturity);
    }

    /// <summary>
    /// Returns the factor that turns spot into the futures price, with the curves read at time t.
    /// Metrics multiplies it by position and size to get delta.
    /// </summary>
    private static double FutureDeltaCarry(RunModel run, DerivativeInput derivative, CurveSet curves, CurveScenario scenario, double t)
    {
        var terms = derivative.BroaderTerms;
        if (derivative.DerivativeType.Equals("Interest Rate Future", StringComparison.OrdinalIgnoreCase)) return 0.0;
        if (derivative.DerivativeType.Equals("FX Future", StringComparison.OrdinalIgnoreCase))
        {
            double domestic = ContinuousRate(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, scenario, t));
            double foreign = ContinuousRate(curves.Rate(run.Regime, terms.UnderlyingCurrency, CurveType.RFR, scenario, t));
            return Math.Exp((domestic - foreign) * t);
        }
        double cost = ContinuousRate(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, scenario, t));
        return Math.Exp((cost - terms.IncomeYield) * t);
    }

    /// <summary>
    /// Prices the option with Black-Scholes, using the spec's underlying level and continuous rates
    /// at maturity, then scales by the signed contract size.
    /// </summary>
    private static OptionMetrics OptionMetricsForScenario(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        var terms = derivative.BroaderTerms;
        double maturity = DerivativeValuation.MaturityYears(run, derivative);
        double spot = UnderlyingPrice(run, derivative, curves, spec);
        double domestic = ContinuousRate(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR,
            spec.CurveScenario, maturity));
        double carry = terms.IncomeYield;
        // For FX underlyings the foreign risk-free rate replaces the income yield as the carry,
        // which gives the Garman-Kohlhagen form.
        if (terms.UnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase))
            carry = ContinuousRate(curves.Rate(run.Regime, terms.UnderlyingCurrency, CurveType.RFR,
                spec.CurveScenario, maturity));
        // Only the exact type "Call Option" (ignoring case) is priced as a call; any other option
        // type is priced as a put.
        bool call = derivative.DerivativeType.Equals("Call Option", StringComparison.OrdinalIgnoreCase);
        // Spot and strike are floored at 1e-8 to keep the logarithm finite, and a negative
        // volatility is treated as zero, which gives intrinsic pricing.
        var unit = BlackScholes(Math.Max(1e-8, spot), Math.Max(1e-8, terms.StrikePrice), maturity, domestic, carry,
            Math.Max(0.0, terms.Volatility), call);
        // Position sign × quantity × multiplier turns the per-unit price and Greeks into contract
        // totals.
        double quantityContract = BroaderDerivativeCatalog.PositionSign(terms.Position) * terms.Quantity * terms.ContractMultiplier;
        return new OptionMetrics(unit.Value * quantityContract, unit.Delta * quantityContract,
            unit.Gamma * quantityContract, unit.Vega * quantityContract);
    }

    /// <summary>
    /// Values the swaption at the contract's own expiry.
    /// </summary>
    private static SwaptionValue Swaption(RunModel run, DerivativeInput derivative, CurveSet curves, CurveScenario scenario)
        => Swaption(run, derivative, curves, scenario, DerivativeTerms.SwaptionExpiryYears(derivative));

    private static SwaptionValue Swaption(RunModel run, DerivativeInput derivative, CurveSet curves,
        CurveScenario scenario, double expiry)
    {
        var terms = derivative.BroaderTerms;
        // The swap starts at expiry. The forward rate and annuity are read from the requested
        // scenario curves.
        var (forward, annuity) = ForwardSwap(run, derivative, expiry, curves, scenario);
        var (unit, isIntrinsic) = SwaptionUnitPrice(forward, terms.ContractRate,
            expiry, terms, DerivativeTerms.IsPayerSwaption(derivative));
        // The unit price is per unit of annuity, so signed notional × annuity gives the contract
        // value and Greeks in settlement currency.
        double quantityNotional = BroaderDerivativeCatalog.PositionSign(terms.Position) * terms.Notional * annuity;
        return new SwaptionValue(new OptionMetrics(unit.Value * quantityNotional, unit.Delta * quantityNotional,
            unit.Gamma * quantityNotional, unit.Vega * quantityNotional), forward, annuity, isIntrinsic);
    }

    /// <summary>
    /// Base-curve swaption value for a chosen expiry, in reporting currency. The expiry is floored
    /// at one day so the option still has time value.
    /// </summary>
    internal static double SwaptionValueAt(RunModel run, DerivativeInput derivative, CurveSet curves,
        double expiryYears)
    {
        double fx = FxConverter.Rate(run, derivative.BroaderTerms.SettlementCurrency, run.ReportingCurrency);
        return Swaption(run, derivative, curves, CurveScenario.Base, Math.Max(1.0 / 365.0, expiryYears))
            .Metrics.Value * fx;
    }

    /// <summary>
    /// Payoff if the swaption were exercised now. Positive is true only when the contract is in the
    /// money.
    /// </summary>
    internal static (bool Positive, double Value) SwaptionAtExpiry(RunModel run,
        DerivativeInput derivative, CurveSet curves)
    {
        var terms = derivative.BroaderTerms;
        // A start of 0 values the underlying swap as starting today.
        var (forward, annuity) = ForwardSwap(run, derivative, 0.0, curves, CurveScenario.Base);
        // A payer gains when the forward rate exceeds the strike and a receiver when it falls
        // below. The payoff is floored at zero before sizing by signed notional and annuity.
        double expiryPayoff = DerivativeTerms.IsPayerSwaption(derivative) ? 1.0 : -1.0;
        double value = Math.Max(0.0, expiryPayoff * (forward - terms.ContractRate));
        return (value > 0.0,
            BroaderDerivativeCatalog.PositionSign(terms.Position) * terms.Notional * annuity * value);
    }

    /// <summary>
    /// Black-76/shifted-Black/Bachelier per unit notional and unit annuity for the terms' VolatilityType. Returns a
    /// zero-time approximation when a lognormal model has no positive forward/strike to apply to (the caller flags that note).
    /// </summary>
    private static (OptionMetrics Metrics, bool Intrinsic) SwaptionUnitPrice(double forward, double strike, double expiry,
        BroaderDerivativeTermsInput terms, bool isPayer)
    {
        // A negative volatility is treated as zero, which leads every model to its expiry-payoff
        // branch.
        double vol = Math.Max(0.0, terms.Volatility);
        switch (terms.VolatilityType)
        {
            case "Normal":
                return (Bachelier(forward, strike, expiry, vol, isPayer), false);
            case "Shifted lognormal":
                // The shift moves both forward and strike. Example: forward −0.2% with a 1% shift
                // is priced at 0.8%.
                double shift = terms.VolatilityShift;
                // A shifted or plain lognormal value needs both positive; otherwise the time and
                // volatility are set to zero, so Black76 returns the undiscounted payoff and the
                // flag is raised.
                return forward + shift > 1e-12 && strike + shift > 1e-12
                    ? (Black76(forward + shift, strike + shift, expiry, vol, isPayer), false)
                    : (Black76(forward, strike, 0.0, 0.0, isPayer), true);
            default: // Lognormal
                return forward > 1e-12 && strike > 1e-12
                    ? (Black76(forward, strike, expiry, vol, isPayer), false)
                    : (Black76(forward, strike, 0.0, 0.0, isPayer), true);
        }
    }

    /// <summary>
    /// Forward par swap rate at expiry and the PV01 annuity in the settlement currency: floating-leg forwards are
    /// projected from the market swap-rate curve and discounted on the risk-free curve plus any CSA spread. The
    /// annuity is sum((T_i - T_{i-1}) D(T_i)).
    /// </summary>
    internal static (double Forward, double Annuity) ForwardSwap(RunModel run, DerivativeInput derivative,
        double start, CurveSet curves, CurveScenario scenario)
    {
        // The tenor is floored at one day before the schedule is built.
        var terms = derivative.BroaderTerms;
        return ForwardSwap(run, terms.SettlementCurrency, start, Math.Max(1.0 / 365.0, terms.UnderlyingTenorYears),
            terms.UnderlyingPaymentFrequency, curves, scenario, DerivativeValuation.CsaDiscountSpread(derivative));
    }

    internal static (double Forward, double Annuity) ForwardSwap(RunModel run, string currency,
        double start, double tenor, int frequency, CurveSet curves, CurveScenario scenario,
        double discountSpread = 0.0)
    {
        // Projection factors come from the market swap-rate curve; at time zero the factor is
        // taken as 1 without reading the curve.
        double Projection(double t) => t <= 1e-10
            ? 1.0
            : DiscountFactor(curves.MarketSwapRate(run.Regime, currency, scenario, t), t);
        // A negative start is treated as starting today.
        start = Math.Max(0.0, start);
        double maturity = start + Math.Max(1.0 / 365.0, tenor);
        double period = 1.0 / Math.Max(1, frequency);
        // Example: start 1, tenor 5, semi-annual payments gives 10 periods of 0.5 ending at year
        // 6; the tolerance prevents an extra period from rounding noise.
        int periods = Math.Max(1, (int)Math.Ceiling((maturity - start) / period - 1e-10));
        double annuity = 0, floating = 0, previous = start;
        for (int i = 1; i <= periods; i++)
        {
            // The final period always ends exactly at maturity, even when the tenor is not a whole
            // number of periods.
            double end = i == periods ? maturity : Math.Min(maturity, start + i * period);
            double accrual = Math.Max(1e-12, end - previous);
            // The simple forward rate for the period comes from the ratio of the projection
            // factors at its start and end.
            double yearFraction = (Projection(previous) / Math.Max(1e-12, Projection(end)) - 1.0) / accrual;
            // The discount spread is added to the annual RFR rate before the discount factor is
            // taken, so it affects both the annuity and the floating leg.
            double df = DiscountFactor(curves.Rate(run.Regime, currency, CurveType.RFR, scenario, end) + discountSpread, end);
            annuity += accrual * df;
            floating += accrual * yearFraction * df;
            previous = end;
        }
        // The par rate is the discounted floating leg divided by the annuity, with the annuity
        // floored to avoid dividing by zero.
        return (floating / Math.Max(1e-12, annuity), annuity);
    }

    /// <summary>
    /// Forward par rate of the swap that starts at the contract's expiry.
    /// </summary>
    internal static double ForwardSwapRate(RunModel run, DerivativeInput derivative, CurveSet curves,
        CurveScenario scenario)
        => ForwardSwap(run, derivative, DerivativeTerms.SwaptionExpiryYears(derivative),
            curves, scenario).Forward;

    /// <summary>
    /// The underlying implied volatility after a signed point shock. For a normal-volatility swaption
    /// the shock is scaled by the absolute forward swap rate, with a floor of 1%.
    /// </summary>
    internal static double RaisedVolatility(RunModel run, DerivativeInput derivative,
        double baseVolatility, double points, CurveSet curves)
    {
        // For anything other than a normal-volatility swaption, the shock is added as it stands;
        // the result is floored at zero.
        if (!DerivativeCatalog.IsSwaption(derivative.DerivativeType) ||
            derivative.BroaderTerms.VolatilityType != "Normal")
            return Math.Max(0, baseVolatility + points);
        // Uses the base-curve forward swap rate at expiry as the level.
        double level = ForwardSwapRate(run, derivative, curves, CurveScenario.Base);
        // Example: a shock of 0.01 with a 3% forward adds 0.0003, which is 3 bp. With a 0.4%
        // forward the 1% floor applies, so the shock adds 0.0001.
        return Math.Max(0, baseVolatility + points * Math.Max(0.01, Math.Abs(level)));
    }

    /// <summary>
    /// Underlying level for a scenario in this order: an exact price if given, then linked-asset
    /// ratios, then the duration and convexity approximation for bond/loan, and otherwise the plain
    /// scaled spot.
    /// </summary>
    private static double UnderlyingPrice(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        // An exact price short-circuits every other adjustment, including curve scenarios and
        // multipliers.
        if (spec.ExactUnderlyingPrice is not null)
        {
            if (!double.IsFinite(spec.ExactUnderlyingPrice.Value) || spec.ExactUnderlyingPrice.Value <= 0)
                throw new InvalidOperationException("The revalued bond/loan underlying price must be finite and positive.");
            return spec.ExactUnderlyingPrice.Value;
        }

        var terms = derivative.BroaderTerms;
        // A negative multiplier is treated as zero, and the result is floored at 1e-8.
        double spot = Math.Max(1e-8, terms.UnderlyingSpot * Math.Max(0, spec.SpotMultiplier));
        // Linked ratios apply only under a non-base curve or the linked spread stress, so the base
        // scenario keeps the entered spot.
        if (spec.CurveScenario != CurveScenario.Base || spec.LinkedSpreadStress)
        {
            var linked = LinkedUnderlying(run, derivative, curves);
            if (linked is not null)
            {
                // Any scenario other than Up or Down uses a ratio of 1. With the spread stress the
                // ratios multiply, for example 0.95 × 0.92 = 0.874.
                double ratio = spec.CurveScenario switch
                {
                    CurveScenario.Up => linked.Value.Up,
                    CurveScenario.Down => linked.Value.Down,
                    _ => 1.0,
                };
                if (spec.LinkedSpreadStress) ratio *= linked.Value.SpreadStressed;
                return Math.Max(1e-8, spot * ratio);
            }
        }
        // Reached for unlinked bond/loan underlyings, and for linked ones in the base scenario
        // without the spread stress.
        if (terms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase))
        {
            // Rates are read at the modified duration as a tenor, floored at one day, so the shock
            // is the curve move at that point.
            double d = Math.Max(1.0 / 365.0, terms.UnderlyingModifiedDuration);
            var baseRate = curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, CurveScenario.Base, d);
            var rate = curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, spec.CurveScenario, d);
            // The shock combines the rate move from the base curve with any positive spread shock;
            // a negative spread shock is ignored.
            double spreadShock = rate - baseRate + Math.Max(0, spec.SpreadShock);
            // Example: duration 5, convexity 30, shock 0.01 gives −0.05 + 0.0015 = −0.0485, so the
            // price factor is 0.9515. The factor never falls below 0.01.
            double durationReturn = -Math.Max(0, terms.UnderlyingModifiedDuration) * spreadShock
                + 0.5 * Math.Max(0, terms.UnderlyingConvexity) * spreadShock * spreadShock;
            spot *= Math.Max(0.01, 1.0 + durationReturn);
            // When a distinct spread duration is given, the price is rebuilt from the original
            // spot instead of the price above.
            if (spec.SpreadShock > 0.0 && terms.UnderlyingSpreadDuration > 0.0
                && Math.Abs(terms.UnderlyingSpreadDuration - terms.UnderlyingModifiedDuration) > 1e-10)
            {
                // The rate move keeps modified duration and convexity, while the spread move uses
                // only the spread duration, with no convexity term.
                double marketReturn = -Math.Max(0, terms.UnderlyingModifiedDuration) * (rate - baseRate)
                    + 0.5 * Math.Max(0, terms.UnderlyingConvexity) * Math.Pow(rate - baseRate, 2);
                double spreadReplacement = -Math.Max(0, terms.UnderlyingSpreadDuration) * spec.SpreadShock;
                spot = Math.Max(1e-8, terms.UnderlyingSpot * Math.Max(0, spec.SpotMultiplier)
                    * Math.Max(0.01, 1.0 + marketReturn + spreadReplacement));
            }
        }
        return spot;
    }

    /// <summary>
    /// Total-return amount paid at maturity for a scenario, signed by the contract direction.
    /// </summary>
    private static double TrsTotalReturnCashflow(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        var terms = derivative.BroaderTerms;
        double maturity = DerivativeValuation.MaturityYears(run, derivative);
        double endPrice = UnderlyingPrice(run, derivative, curves, spec);
        double domestic = ContinuousRate(curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR,
            spec.CurveScenario, Math.Max(1.0 / 365.0, maturity)));
        // The scenario price is grown to maturity at the domestic continuous rate minus the income
        // yield.
        double forwardPrice = endPrice * Math.Exp((domestic - terms.IncomeYield) * maturity);
        double initial = Math.Max(1e-8, terms.UnderlyingInitialPrice);
        // Example: scenario price 100, initial 95, r 3%, yield 2%, one year gives a forward of
        // 101.005 and a return of 0.0632 + 0.02 = 0.0832. On a notional of 1,000,000 that pays
        // 83,213.
        double returnRate = forwardPrice / initial - 1.0 + terms.IncomeYield * maturity;
        return BroaderDerivativeCatalog.TotalReturnSign(terms.TotalReturnDirection) * terms.Notional * returnRate;
    }

    /// <summary>
    /// Financing rate for one period between two times.
    /// </summary>
    private static double TrsFinancingRate(RunModel run, DerivativeInput derivative, CurveSet curves,
        CurveScenario scenario, double start, double end)
    {
        var terms = derivative.BroaderTerms;
        // "Fixed" (ignoring case) uses the contract rate; any other type takes the forward from
        // the market swap curve plus the margin.
        if (terms.FinancingRateType.Equals("Fixed", StringComparison.OrdinalIgnoreCase)) return terms.FinancingRate;
        double forward = ForwardRate(run, terms.SettlementCurrency, start, end, curves, scenario);
        return forward + terms.FinancingMargin;
    }

    /// <summary>
    /// The same schedule as GenerateTrsRows, discounted and summed directly for one spec. The
    /// result is in settlement currency; ModelValue applies the FX rate.
    /// </summary>
    private static double TrsModelPv(RunModel run, DerivativeInput derivative, CurveSet curves, ScenarioSpec spec)
    {
        var terms = derivative.BroaderTerms;
        double maturity = DerivativeValuation.MaturityYears(run, derivative);
        int frequency = Math.Max(1, terms.FinancingPaymentFrequency);
        int periods = Math.Max(1, (int)Math.Ceiling(maturity * frequency - 1e-10));
        double period = 1.0 / frequency, previous = 0, pv = 0;
        // The financing leg is signed opposite to the total return, as in the row generator.
        double direction = -BroaderDerivativeCatalog.TotalReturnSign(terms.TotalReturnDirection);
        for (int i = 1; i <= periods; i++)
        {
            double current = Math.Min(maturity, i * period);
            double accrual = Math.Max(1.0 / 365.0, current - previous);
            double rate = TrsFinancingRate(run, derivative, curves, spec.CurveScenario, previous, current);
            double cash = direction * terms.Notional * rate * accrual;
            // The final period also settles the total return.
            if (i == periods || Math.Abs(current - maturity) < 1e-10)
                cash += TrsTotalReturnCashflow(run, derivative, curves, spec);
            // Each payment is discounted on the RFR curve at its own payment time.
            double annual = curves.Rate(run.Regime, terms.SettlementCurrency, CurveType.RFR, spec.CurveScenario, current);
            pv += cash * DiscountFactor(annual, current);
            previous = current;
        }
        return pv;
    }


    /// <summary>
    /// Delta in units multiplied by the entered spot and converted to the reporting currency. The
    /// unstressed UnderlyingSpot is used, not the scenario price.
    /// </summary>
    private static double UnderlyingDeltaExposureBase(RunModel run, DerivativeInput derivative, CurveSet curves,
        OptionMetrics metrics, double settlementFx)
    {
        var terms = derivative.BroaderTerms;
        // Rate contracts have no underlying asset level, so their exposure is zero.
        if (DerivativeCatalog.IsFra(derivative.DerivativeType) || DerivativeCatalog.IsSwaption(derivative.DerivativeType)
            || derivative.DerivativeType.Equals("Interest Rate Future", StringComparison.OrdinalIgnoreCase))
            return 0.0;
        // A negative spot is treated as zero.
        double spot = Math.Max(0, terms.UnderlyingSpot);
        double localUnderlyingDelta = metrics.Delta * spot;
        return localUnderlyingDelta * settlementFx;
    }
    private static double ContractUnitExposureBase(RunModel run, DerivativeInput derivative, double settlementFx)
    {
        var terms = derivative.BroaderTerms;
        // Futures and options are sized by quantity × multiplier × spot; every other type is sized
        // by notional. Both are taken as absolute values.
        if (DerivativeCatalog.IsFuture(derivative.DerivativeType) || DerivativeCatalog.IsOption(derivative.DerivativeType))
            return Math.Abs(terms.Quantity * terms.ContractMultiplier * terms.UnderlyingSpot * settlementFx);
        return Math.Abs(terms.Notional * settlementFx);
    }

    /// <summary>
    /// Splits the value by currency so the parts always add up to the given base value.
    /// </summary>
    private static List<DerivativeCurrencyExposure> CurrencyExposures(RunModel run, DerivativeInput derivative,
        double baseValue, double deltaExposureBase)
    {
        var terms = derivative.BroaderTerms;
        // Only FX futures, options and TRS whose underlying currency differs from the settlement
        // currency are split.
        if (terms.UnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase) &&
            !terms.UnderlyingCurrency.Equals(terms.SettlementCurrency, StringComparison.OrdinalIgnoreCase) &&
            (DerivativeCatalog.IsFuture(derivative.DerivativeType) || DerivativeCatalog.IsOption(derivative.DerivativeType) || DerivativeCatalog.IsTrs(derivative.DerivativeType)))
        {
            // The underlying currency takes the delta exposure and the settlement currency takes
            // the rest. Example: value 100 and delta exposure 800 give 800 and −700.
            return
            [
                new DerivativeCurrencyExposure { Currency = terms.UnderlyingCurrency, BaseCurrencyExposure = deltaExposureBase },
                new DerivativeCurrencyExposure { Currency = terms.SettlementCurrency, BaseCurrencyExposure = baseValue - deltaExposureBase }
            ];
        }
        return [new DerivativeCurrencyExposure { Currency = terms.SettlementCurrency, BaseCurrencyExposure = baseValue }];
    }

    /// <summary>
    /// Simple forward rate between two times from market swap-curve discount factors. Accrual is
    /// floored at one day.
    /// </summary>
    private static double ForwardRate(RunModel run, string currency, double start, double end, CurveSet curves, CurveScenario scenario)
    {
        double accrual = Math.Max(1.0 / 365.0, end - start);
        // At time zero the start factor is taken as 1 rather than read from the curve.
        double startFactor = start <= 1e-10 ? 1.0 : DiscountFactor(curves.MarketSwapRate(run.Regime, currency, scenario, start), start);
        double endFactor = DiscountFactor(curves.MarketSwapRate(run.Regime, currency, scenario, end), end);
        // The result is floored at −99%.
        return Math.Max(-0.99, (startFactor / Math.Max(1e-12, endFactor) - 1.0) / accrual);
    }

    /// <summary>
    /// Black-Scholes price and spot Greeks per unit, with continuous rate r and carry q.
    /// </summary>
    private static OptionMetrics BlackScholes(double spot, double strike, double t, double r, double q, double vol, bool isCall)
    {
        // With no time or volatility left, returns the discounted payoff on the forward and a step
        // delta of e^(−qt), or −e^(−qt) for an in-the-money put, with zero gamma and vega.
        if (t <= 1e-10 || vol <= 1e-10)
        {
            double forward = spot * Math.Exp((r - q) * Math.Max(0, t));
            double value = Math.Exp(-r * Math.Max(0, t)) * Math.Max(isCall ? forward - strike : strike - forward, 0);
            double delta = isCall ? (forward > strike ? Math.Exp(-q * t) : 0) : (forward < strike ? -Math.Exp(-q * t) : 0);
            return new OptionMetrics(value, delta, 0, 0);
        }
        // The standard d1 and d2 terms; the callers' floors keep spot and strike positive for the
        // logarithm.
        double sqrt = Math.Sqrt(t), d1 = (Math.Log(spot / strike) + (r - q + 0.5 * vol * vol) * t) / (vol * sqrt), d2 = d1 - vol * sqrt;
        double discQ = Math.Exp(-q * t), discR = Math.Exp(-r * t);
        double price = isCall ? spot * discQ * NormalCdf(d1) - strike * discR * NormalCdf(d2)
            : strike * discR * NormalCdf(-d2) - spot * discQ * NormalCdf(-d1);
        // Delta is with respect to spot and includes the carry discount; vega is per unit of
        // volatility.
        double spotDelta = isCall ? discQ * NormalCdf(d1) : -discQ * NormalCdf(-d1);
        double gamma = discQ * NormalPdf(d1) / (spot * vol * sqrt);
        double vega = spot * discQ * NormalPdf(d1) * sqrt;
        return new OptionMetrics(price, spotDelta, gamma, vega);
    }

    /// <summary>
    /// Undiscounted Black-76 per unit on the forward. The swaption caller multiplies by the
    /// annuity, which carries the discounting.
    /// </summary>
    private static OptionMetrics Black76(double forward, double strike, double t, double vol, bool isCall)
    {
        // With no time or volatility the method returns the plain payoff and a delta of 0, 1 or
        // −1. SwaptionUnitPrice relies on this for its fallback.
        if (t <= 1e-10 || vol <= 1e-10)
        {
            double value = Math.Max(isCall ? forward - strike : strike - forward, 0);
            int delta = isCall ? (forward > strike ? 1 : 0) : (forward < strike ? -1 : 0);
            return new OptionMetrics(value, delta, 0, 0);
        }
        // Assumes positive forward and strike; SwaptionUnitPrice checks this before calling.
        double sqrt = Math.Sqrt(t), d1 = (Math.Log(forward / strike) + 0.5 * vol * vol * t) / (vol * sqrt), d2 = d1 - vol * sqrt;
        double price = isCall ? forward * NormalCdf(d1) - strike * NormalCdf(d2) : strike * NormalCdf(-d2) - forward * NormalCdf(-d1);
        double forwardDelta = isCall ? NormalCdf(d1) : -NormalCdf(-d1);
        double gamma = NormalPdf(d1) / (forward * vol * sqrt);
        double vega = forward * NormalPdf(d1) * sqrt;
        return new OptionMetrics(price, forwardDelta, gamma, vega);
    }

    /// <summary>
    /// Undiscounted normal-model price per unit, which allows a negative forward and strike. w is
    /// +1 for calls and −1 for puts.
    /// </summary>
    private static OptionMetrics Bachelier(double forward, double strike, double t, double vol, bool isCall)
    {
        double w = isCall ? 1.0 : -1.0;
        // With no time or volatility the method returns the payoff and a delta of w when in the
        // money.
        if (t <= 1e-10 || vol <= 1e-12)
        {
            double intrinsic = Math.Max(w * (forward - strike), 0);
            return new OptionMetrics(intrinsic, intrinsic > 0 ? w : 0, 0, 0);
        }
        // d is the moneyness measured in standard deviations; vega is per unit of absolute
        // volatility.
        double sigmaRootT = vol * Math.Sqrt(t), d = (forward - strike) / sigmaRootT;
        return new OptionMetrics(w * (forward - strike) * NormalCdf(w * d) + sigmaRootT * NormalPdf(d),
            w * NormalCdf(w * d), NormalPdf(d) / sigmaRootT, Math.Sqrt(t) * NormalPdf(d));
    }

    /// <summary>
    /// Standard normal density.
    /// </summary>
    private static double NormalPdf(double x) => Math.Exp(-0.5 * x * x) / Math.Sqrt(2.0 * Math.PI);
    private static double NormalCdf(double x)
    {
        // Standard normal CDF from a five-term polynomial approximation, evaluated on |x| and
        // reflected for negative x, so NormalCdf(−x) = 1 − NormalCdf(x).
        double ax = Math.Abs(x), k = 1.0 / (1.0 + 0.2316419 * ax);
        double poly = k * (0.31938153 + k * (-0.356563782 + k * (1.781477937 + k * (-1.821255978 + k * 1.330274429))));
        double v = 1.0 - NormalPdf(ax) * poly;
        return x >= 0 ? v : 1.0 - v;
    }

    /// <summary>
    /// Up and down requests fall back to the base curve unless the run has Solvency II enabled.
    /// </summary>
    private static CurveScenario AlvirioStressScenario(RunModel run, CurveScenario requested)
        => SolvencyCalculationEngine.IsSolvencyIiEnabled(run) ? requested : CurveScenario.Base;
    /// <summary>
    /// Converts an annual effective rate to a continuous rate: 3% gives ln(1.03) ≈ 2.956%. The 1e-8
    /// floor keeps rates at or below −100% finite.
    /// </summary>
    private static double ContinuousRate(double annualEffective) => Math.Log(Math.Max(1e-8, 1.0 + annualEffective));
    /// <summary>
    /// Annual-compounding discount factor. Example: 3% over 2 years gives 1.03^−2 ≈ 0.9426. A
    /// negative time is treated as zero and gives 1.
    /// </summary>
    private static double DiscountFactor(double rate, double t) => Math.Pow(Math.Max(1e-8, 1.0 + rate), -Math.Max(0, t));

    /// <summary>
    /// Method label shown on the result; the checks follow the same family order as
    /// GenerateCashflows.
    /// </summary>
    private static string ValuationMethod(DerivativeInput derivative)
    {
        if (DerivativeCatalog.IsFra(derivative.DerivativeType)) return "Discounted cash-settled FRA";
        if (DerivativeCatalog.IsFuture(derivative.DerivativeType)) return "Scenario futures-price difference";
        if (DerivativeCatalog.IsOption(derivative.DerivativeType))
            return derivative.BroaderTerms.UnderlyingRiskType.Equals("FX", StringComparison.OrdinalIgnoreCase)
                ? "European Garman-Kohlhagen" : "European Black-Scholes approximation";
        if (DerivativeCatalog.IsSwaption(derivative.DerivativeType)) return derivative.BroaderTerms.VolatilityType switch
        {
            "Normal" => "European swaption, Bachelier (normal volatility)",
            "Shifted lognormal" => "European swaption, shifted Black-76",
            _ => "European swaption, Black-76 (lognormal volatility)",
        };
        if (DerivativeCatalog.IsTrs(derivative.DerivativeType))
            return "Explicit total-return (risk-neutral forward) and financing legs";
        return "Contract-form valuation";
    }
}
