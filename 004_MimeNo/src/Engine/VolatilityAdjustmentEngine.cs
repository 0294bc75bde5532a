/*
 * Computes a Volatility Adjustment in basis points from a reference portfolio's government and
 * corporate spreads net of risk corrections, and turns named stress scenarios into VA changes.
 * SpreadShock maps a scenario name to a two-leg shock. ScenarioVaBp adds the
 * shocked-minus-unshocked formula difference to a base anchor, which is either the supplied
 * BaseVaBp or the 1-year RFRVA−RFR gap. ApplyDynamicT0SpreadAdjustment shifts the prepared model's
 * RFRVA curve points in place by that difference. Validate guards every formula evaluation.
 */
using System.IO;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// A signed shock in basis points for each leg. SpreadShock uses positive values for widening and
/// negative values for narrowing.
/// </summary>
public readonly record struct SpreadShockVector(double GovernmentBp, double CorporateBp)
{
    public static SpreadShockVector Zero => new(0, 0);

    public static SpreadShockVector All(double signedBp) => new(signedBp, signedBp);

    /// <summary>
    /// Legs within 1e-12 of zero count as zero, which lets ApplyDynamicT0SpreadAdjustment skip the
    /// curves entirely.
    /// </summary>
    public bool IsZero => Math.Abs(GovernmentBp) <= 1e-12
        && Math.Abs(CorporateBp) <= 1e-12;
}

/// <summary>
/// Volatility Adjustment calculator.
///
/// Produces a scalar VA spread in basis points that can be attached to RFRVA
/// curves or consumed directly.
/// </summary>
public static class VolatilityAdjustmentEngine
{
    /// <summary>
    /// VA formula:
    ///
    ///   ratio × (weighted spreads net of risk correction) + macro VA
    ///
    /// where the ratio is 0.65, or 0.85 × CSSR in the reform mode.
    /// Scenario inputs are expressed as spread shocks. The portfolio remains
    /// fixed, but the spread-driven VA terms are recalculated from the shocked levels.
    /// </summary>
    public static double FormulaVaBp(
        VolatilityAdjustmentInput input,
        double signedSpreadShockBp = 0)
    {
        // The single signed shock is applied equally to the government and corporate legs.
        return FormulaVaBp(
            input,
            SpreadShockVector.All(signedSpreadShockBp));
    }

    public static double FormulaVaBp(
        VolatilityAdjustmentInput input,
        SpreadShockVector spreadShock)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Validate throws InvalidDataException before any arithmetic, so weights and ratios below
        // are already known to be finite and within range.
        Validate(input);

        // The shocked spread is the base spread plus the shock times its pass-through, floored at
        // zero. For example, 40 bp with a −60 bp shock and pass-through 1 gives max(0, −20) = 0.
        var governmentSpreadBp = Math.Max(
            0,
            input.GovernmentSpreadBp + spreadShock.GovernmentBp * input.GovernmentSpreadShockPassThrough);

        var corporateSpreadBp = Math.Max(
            0,
            input.CorporateSpreadBp + spreadShock.CorporateBp * input.CorporateSpreadShockPassThrough);

        // The risk correction moves with the same leg's shock through its own pass-through, and is
        // floored separately.
        var governmentCorrectionBp = Math.Max(
            0,
            input.GovernmentRiskCorrectionBp
            + spreadShock.GovernmentBp * input.GovernmentRiskCorrectionShockPassThrough);

        var corporateCorrectionBp = Math.Max(
            0,
            input.CorporateRiskCorrectionBp
            + spreadShock.CorporateBp * input.CorporateRiskCorrectionShockPassThrough);

        // If the correction exceeds the spread, the leg contributes zero rather than a negative
        // amount.
        var governmentDriverBp = Math.Max(
            0,
            governmentSpreadBp
            - governmentCorrectionBp);

        var corporateDriverBp = Math.Max(
            0,
            corporateSpreadBp
            - corporateCorrectionBp);

        // Validate forces the weights to sum to 1, so this is a weighted average of the two
        // drivers.
        var weightedDriverCoreBp =
            input.GovernmentWeight * governmentDriverBp +
            input.CorporateWeight * corporateDriverBp;

        // Mode matching ignores case. "Reform85Cssr" gives 0.85 × CSSR clamped to [0, 1], and any
        // other supported mode gives 0.65. For example, CSSR 0.6 yields a ratio of 0.51.
        var spreadTransmissionRatio = input.FormulaMode.Equals(
            "Reform85Cssr",
            StringComparison.OrdinalIgnoreCase)
            ? 0.85 * Math.Clamp(
                input.CreditSpreadSensitivityRatio,
                0,
                1)
            : 0.65;

        // Both the macro VA and the total are floored at zero. For example, 0.65 × 40 bp + 5 bp
        // macro = 31 bp.
        return Math.Max(
            0,
            spreadTransmissionRatio * weightedDriverCoreBp
            + Math.Max(0, input.MacroVaBp));
    }

    public static double BaseAnchorVaBp(
        RunModel run,
        VolatilityAdjustmentInput input)
    {
        // A positive supplied base VA takes precedence. Zero falls through to reading it from the
        // curves.
        if (input.BaseVaBp > 0)
        {
            return input.BaseVaBp;
        }

        var curves = new CurveSet(run.Curves, false);

        var rfr = curves.Rate(
            run.Regime,
            input.Currency,
            CurveType.RFR,
            CurveScenario.Base,
            1);

        var rfrVa = curves.Rate(
            run.Regime,
            input.Currency,
            CurveType.RFRVA,
            CurveScenario.Base,
            1);

        // The 1-year rate difference is a decimal rate, so ×10000 converts it to bp. For example,
        // 0.0312 − 0.0300 gives 12 bp, and an RFRVA below RFR gives 0.
        return Math.Max(0, (rfrVa - rfr) * 10000.0);
    }

    /// <summary>
    /// Scenario VA = base anchor VA + incremental VA recomputed from the scenario spread shock.
    /// The anchor is preserved and only the formula delta is applied.
    /// </summary>
    public static double ScenarioVaBp(
        RunModel run,
        VolatilityAdjustmentInput input,
        double signedSpreadShockBp)
    {
        return ScenarioVaBp(
            run,
            input,
            SpreadShockVector.All(signedSpreadShockBp));
    }

    public static double ScenarioVaBp(
        RunModel run,
        VolatilityAdjustmentInput input,
        SpreadShockVector spreadShock)
    {
        // The anchor is read even when the entry is disabled, because disabled or static entries
        // return it unchanged.
        var anchor = BaseAnchorVaBp(run, input);

        if (!input.Enabled
            || !input.ScenarioMode.Equals(
                "DynamicT0Market",
                StringComparison.OrdinalIgnoreCase))
        {
            return anchor;
        }

        // Subtracting the unshocked formula value leaves only the shock-driven increment. For
        // example, anchor 20, base formula 26 and shocked formula 39 give 33 bp.
        var baseFormula = FormulaVaBp(input, SpreadShockVector.Zero);
        var shockedFormula = FormulaVaBp(input, spreadShock);

        // The floor means a narrowing shock can reduce the VA at most to zero.
        return Math.Max(0, anchor + shockedFormula - baseFormula);
    }

    public static double ScenarioDeltaVaBp(
        RunModel run,
        VolatilityAdjustmentInput input,
        double signedSpreadShockBp)
    {
        return ScenarioDeltaVaBp(
            run,
            input,
            SpreadShockVector.All(signedSpreadShockBp));
    }

    public static double ScenarioDeltaVaBp(
        RunModel run,
        VolatilityAdjustmentInput input,
        SpreadShockVector spreadShock)
    {
        // Because of the floor in ScenarioVaBp, this delta never falls below minus the anchor. The
        // anchor is evaluated a second time here, so the curves are read twice.
        return ScenarioVaBp(run, input, spreadShock)
            - BaseAnchorVaBp(run, input);
    }

    /// <summary>
    /// Adds only the spread-driven VA delta to the prepared RFRVA curves.
    /// Base VA is already inside the RFRVA curve, so it is deliberately not added again.
    /// </summary>
    public static void ApplyDynamicT0SpreadAdjustment(
        RunModel source,
        RunModel prepared,
        double signedSpreadShockBp)
    {
        ApplyDynamicT0SpreadAdjustment(
            source,
            prepared,
            SpreadShockVector.All(signedSpreadShockBp));
    }

    public static void ApplyDynamicT0SpreadAdjustment(
        RunModel source,
        RunModel prepared,
        SpreadShockVector spreadShock)
    {
        // With no shock or no VA entries the prepared model is left untouched.
        if (spreadShock.IsZero || source.VolatilityAdjustments.Count == 0)
        {
            return;
        }

        // Only enabled entries in DynamicT0Market mode (case-insensitive) move the curves. Other
        // entries keep their base VA as already embedded in the RFRVA curve.
        foreach (var entry in source.VolatilityAdjustments.Where(x =>
            x.Enabled
            && x.ScenarioMode.Equals(
                "DynamicT0Market",
                StringComparison.OrdinalIgnoreCase)))
        {
            // BaseAnchorVaBp does not validate, so checking here makes an invalid entry throw
            // before its anchor is read.
            Validate(entry);

            // The anchor comes from source rather than prepared, and the delta in bp is divided by
            // 10000 to become a decimal-rate shift.
            var deltaFraction = ScenarioDeltaVaBp(
                source,
                entry,
                spreadShock) / 10000.0;

            if (Math.Abs(deltaFraction) <= 1e-16)
            {
                continue;
            }

            // Every RFRVA point of the source regime and the entry's currency gets the same
            // parallel shift. Because prepared is modified in place, calling this twice on one
            // prepared model applies the shift twice.
            foreach (var point in prepared.Curves.Where(x =>
                x.Regime == source.Regime
                && x.CurveType == CurveType.RFRVA
                && x.Currency.Equals(entry.Currency, StringComparison.OrdinalIgnoreCase)))
            {
                point.Rate += deltaFraction;
            }
        }
    }

    public static SpreadShockVector SpreadShock(
        RunModel run,
        string scenario,
        IReadOnlyList<TailoredMarketStressComponentInput>? tailoredComponents = null)
    {
        // Default settings are used when the run supplies none.
        var settings = run.MarketStressSettings ?? new MarketStressSettings();

        // Names are compared ignoring case. The absolute value is taken, so the sign stored in the
        // settings never changes the direction, and narrowing below is always negative.
        if (scenario.Equals(
            "Credit spread widening",
            StringComparison.OrdinalIgnoreCase))
        {
            var shock = Math.Abs(settings.CreditSpreadWideningBp);
            return SpreadShockVector.All(shock);
        }

        if (scenario.Equals(
            "Credit spread narrowing",
            StringComparison.OrdinalIgnoreCase))
        {
            var shock = Math.Abs(settings.CreditSpreadNarrowingBp);
            return SpreadShockVector.All(-shock);
        }

        if (scenario.Equals(
            "Credit spread widening — AAA government",
            StringComparison.OrdinalIgnoreCase))
        {
            // The AAA widening is scaled by the AAA share of government holdings, and the
            // corporate leg stays zero. For example, 100 bp × 0.7 gives 70 bp.
            var aaaShare = GovernmentAaaReferenceShare(run, settings);
            return new SpreadShockVector(
                Math.Abs(settings.GovernmentAaaSpreadWideningBp) * aaaShare,
                0);
        }

        if (scenario.Equals(
            "Credit spread widening — AA and lower government",
            StringComparison.OrdinalIgnoreCase))
        {
            // The AA-and-lower scenario uses the complement of the same share. With shares 0.7 and
            // 0.3, the two government scenarios split one widening amount.
            var nonAaaShare = 1 - GovernmentAaaReferenceShare(run, settings);
            return new SpreadShockVector(
                Math.Abs(settings.GovernmentOtherSpreadWideningBp) * nonAaaShare,
                0);
        }

        if (scenario.Equals(
            "Credit spread widening — corporates",
            StringComparison.OrdinalIgnoreCase))
        {
            return new SpreadShockVector(
                0,
                Math.Abs(settings.CorporateSpreadWideningBp));
        }

        // Mortgage widening produces no VA shock.
        if (scenario.Equals(
            "Credit spread widening — mortgages",
            StringComparison.OrdinalIgnoreCase))
        {
            return SpreadShockVector.Zero;
        }

        // An unrecognised scenario name with no tailored components gives no shock.
        if (tailoredComponents == null)
        {
            return SpreadShockVector.Zero;
        }

        // Tailored widening magnitudes add and narrowing magnitudes subtract, while other stress
        // types count zero. For example, widening 50 with narrowing 20 gives +30 bp on both legs.
        var overlay = tailoredComponents.Sum(x =>
        {
            if (TailoredMarketStressTypes.EqualsType(
                x.StressType,
                "Credit spread widening"))
            {
                return Math.Abs(x.Magnitude);
            }

            return TailoredMarketStressTypes.EqualsType(
                x.StressType,
                "Credit spread narrowing")
                ? -Math.Abs(x.Magnitude)
                : 0;
        });

        return SpreadShockVector.All(overlay);
    }

    public static double SignedSpreadShockBp(
        RunModel run,
        string scenario,
        IReadOnlyList<TailoredMarketStressComponentInput>? tailoredComponents = null)
    {
        var shock = SpreadShock(
            run,
            scenario,
            tailoredComponents);

        // The vector is collapsed to one number. If only one leg is non-zero, that leg is
        // returned.
        if (Math.Abs(shock.GovernmentBp) > 1e-12
            && Math.Abs(shock.CorporateBp) <= 1e-12)
        {
            return shock.GovernmentBp;
        }

        if (Math.Abs(shock.CorporateBp) > 1e-12
            && Math.Abs(shock.GovernmentBp) <= 1e-12)
        {
            return shock.CorporateBp;
        }

        // Equal legs return their common value. Legs that differ and are both non-zero return 0.
        return Math.Abs(shock.GovernmentBp - shock.CorporateBp) <= 1e-12
            ? shock.GovernmentBp
            : 0;
    }

    private static double GovernmentAaaReferenceShare(
        RunModel run,
        MarketStressSettings settings)
    {
        // A supplied share overrides the portfolio. It must be finite and within [0, 1], otherwise
        // the method throws.
        if (settings.GovernmentAaaVaReferenceShare.HasValue)
        {
            var supplied = settings.GovernmentAaaVaReferenceShare.Value;

            if (!double.IsFinite(supplied)
                || supplied < 0
                || supplied > 1)
            {
                throw new InvalidDataException(
                    "GovernmentAaaVaReferenceShare must be between 0 and 1 when supplied.");
            }

            return supplied;
        }

        // Government holdings are found by substring matches on the asset class or the spread
        // treatment, ignoring case.
        var governmentAssets = run.Assets
            .Where(x =>
                x.AssetClass.Contains(
                    "Sovereign",
                    StringComparison.OrdinalIgnoreCase)
                || x.AssetClass.Contains(
                    "Government",
                    StringComparison.OrdinalIgnoreCase)
                || x.SpreadTreatment.Contains(
                    "sovereign/public-sector",
                    StringComparison.OrdinalIgnoreCase))
            .ToList();

        var totalGovernmentValue = governmentAssets.Sum(
            x => ReferenceMarketValue(run, x));

        // The 0.5 split gives each of the two government widening scenarios half its configured
        // amount.
        if (totalGovernmentValue <= 1e-12)
        {
            // Use an explicit neutral split when no government assets are present.
            return 0.5;
        }

        // An asset counts as AAA if either credit quality step is 0 or its effective rating is
        // "AAA". The comparison ignores case, so the second rating test matches the same values.
        var aaaValue = governmentAssets
            .Where(x =>
                x.Cqs == 0
                || x.EffectiveCqsValue == 0
                || x.EffectiveAlvirioRating.Equals(
                    "AAA",
                    StringComparison.OrdinalIgnoreCase)
                || x.EffectiveAlvirioRating.Equals(
                    "Aaa",
                    StringComparison.OrdinalIgnoreCase))
            .Sum(x => ReferenceMarketValue(run, x));

        // The clamp keeps the share in [0, 1], since the AAA holdings are a subset of the
        // government holdings.
        return Math.Clamp(
            aaaValue / totalGovernmentValue,
            0,
            1);
    }

    private static double ReferenceMarketValue(
        RunModel run,
        AssetInput asset)
    {
        // The value falls back in order: a positive MarketValue, then notional × dirty price / 100
        // (1,000,000 at 98.5 gives 985,000), then the notional floored at zero.
        var marketValue = asset.MarketValue > 0
            ? asset.MarketValue
            : asset.Notional > 0 && asset.DirtyPricePer100 > 0
                ? asset.Notional * asset.DirtyPricePer100 / 100.0
                : Math.Max(0, asset.Notional);

        // The value is converted into the reporting currency so holdings in different currencies
        // can be summed.
        return Math.Max(0, marketValue)
            * FxConverter.Rate(
                run,
                asset.Currency,
                run.ReportingCurrency);
    }

    /// <summary>
    /// Returns the first enabled entry whose currency matches ignoring case, or null if none
    /// matches.
    /// </summary>
    public static VolatilityAdjustmentInput? ForCurrency(
        RunModel run,
        string currency)
        => run.VolatilityAdjustments.FirstOrDefault(
            x => x.Enabled && x.Currency.Equals(
                currency,
                StringComparison.OrdinalIgnoreCase));

    public static void Validate(VolatilityAdjustmentInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Currency))
        {
            throw new InvalidDataException(
                "Volatility Adjustment Currency is required.");
        }

        if (!VolatilityAdjustmentFormulaModes.IsSupported(input.FormulaMode))
        {
            throw new InvalidDataException(
                $"Unsupported Volatility Adjustment FormulaMode '{input.FormulaMode}'.");
        }

        if (!VolatilityAdjustmentScenarioModes.IsSupported(input.ScenarioMode))
        {
            throw new InvalidDataException(
                $"Unsupported Volatility Adjustment ScenarioMode '{input.ScenarioMode}'.");
        }

        if (!double.IsFinite(input.GovernmentWeight)
            || !double.IsFinite(input.CorporateWeight)
            || input.GovernmentWeight < 0
            || input.CorporateWeight < 0)
        {
            throw new InvalidDataException(
                "Volatility Adjustment reference-portfolio weights must be finite and non-negative.");
        }

        var totalWeight = input.GovernmentWeight + input.CorporateWeight;

        // The weights must sum to 1 within 1e-8. For example, 0.6 + 0.39 fails with a reported
        // total of 99.0000%.
        if (Math.Abs(totalWeight - 1.0) > 1e-8)
        {
            throw new InvalidDataException(
                $"Volatility Adjustment weights for {input.Currency} must sum to 100%; current total is {totalWeight:P4}.");
        }

        // Every amount and pass-through must be finite and non-negative. Zero is allowed, and a
        // zero BaseVaBp makes BaseAnchorVaBp read the curves.
        foreach (var pair in new (string Name, double Value)[]
        {
            ("BaseVaBp", input.BaseVaBp),
            ("GovernmentSpreadBp", input.GovernmentSpreadBp),
            ("CorporateSpreadBp", input.CorporateSpreadBp),
            ("GovernmentRiskCorrectionBp", input.GovernmentRiskCorrectionBp),
            ("CorporateRiskCorrectionBp", input.CorporateRiskCorrectionBp),
            ("MacroVaBp", input.MacroVaBp),
            ("GovernmentSpreadShockPassThrough", input.GovernmentSpreadShockPassThrough),
            ("CorporateSpreadShockPassThrough", input.CorporateSpreadShockPassThrough),
            ("GovernmentRiskCorrectionShockPassThrough", input.GovernmentRiskCorrectionShockPassThrough),
            ("CorporateRiskCorrectionShockPassThrough", input.CorporateRiskCorrectionShockPassThrough),
            ("CreditSpreadSensitivityRatio", input.CreditSpreadSensitivityRatio)
        })
        {
            if (!double.IsFinite(pair.Value) || pair.Value < 0)
            {
                throw new InvalidDataException(
                    $"Volatility Adjustment {pair.Name} for {input.Currency} must be finite and non-negative.");
            }
        }

        // CSSR is capped at 1, so the clamp in FormulaVaBp leaves any validated value unchanged.
        if (input.CreditSpreadSensitivityRatio > 1)
        {
            throw new InvalidDataException(
                $"Volatility Adjustment CSSR for {input.Currency} must be between 0 and 1.");
        }
    }
}
