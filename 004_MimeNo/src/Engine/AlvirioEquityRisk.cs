using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// ALVIRIO standard formula equity dispatch and the symmetric equity adjustment reported on the
/// SCR lines. Article 106(2), (4) and (5) allow the competent authority to supply a symmetric
/// equity adjustment that scales both equity stresses with the current level of a relevant
/// index; Article 168 adjusts the general-equity stress for certain participations; Article
/// 169 covers alternative investments. The symmetric adjustment is a model input, like any
/// other supervisory scalar, because no index history is carried inside the engine.
/// </summary>
public static class AlvirioEquityRisk
{
    public const string SymmetricAdjustmentScalar = "EquitySymmetricAdjustment";
    public const string SymmetricAdjustmentCapScalar = "EquitySymmetricAdjustmentCap";
    public const string StrategicStressScalar = "StrategicParticipationEquityStress";
    public const string InfrastructureStressScalar = "QualifyingInfrastructureEquityStress";
    public const string InfrastructureWeightScalar = "QualifyingInfrastructureSymmetricAdjustmentWeight";
    public const string InfrastructureCorporateStressScalar = "InfrastructureCorporateEquityStress";
    public const string InfrastructureCorporateWeightScalar = "InfrastructureCorporateSymmetricAdjustmentWeight";

    /// <summary>Article 106(4) symmetric-adjustment cap magnitude (0.10 = ±10%).</summary>
    public static double SymmetricAdjustmentCap(RunModel run)
    {
        // Math.Abs keeps the clamp range ordered even if the cap is entered as a negative number;
        // a cap of -0.10 still gives the range -0.10 to 0.10.
        return Math.Abs(SolvencyCalculationEngine.Scalar(run, SymmetricAdjustmentCapScalar, 0.10));
    }

    /// <summary>The supplied symmetric adjustment (SA), even where an equity type below carries
    /// its own stress and ignores it.</summary>
    public static double SuppliedSymmetricAdjustment(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, SymmetricAdjustmentScalar, 0);
    }

    /// <summary>
    /// The symmetric adjustment that scales both equity stresses, clamped to the Article 106(4)
    /// cap of ±<see cref="SymmetricAdjustmentCap(RunModel)"/>. Zero disables the adjustment.
    /// </summary>
    public static double SymmetricAdjustment(RunModel run)
    {
        var supplied = SuppliedSymmetricAdjustment(run);
        // A NaN or infinite input would carry into every adjusted stress, so a non-finite supplied
        // value turns the adjustment off instead.
        if (!double.IsFinite(supplied))
        {
            return 0;
        }

        var cap = SymmetricAdjustmentCap(run);
        // Clamped to the symmetric cap; a supplied 0.15 with the default cap 0.10 gives 0.10, and
        // -0.25 gives -0.10.
        return Math.Clamp(supplied, -cap, cap);
    }

    /// <summary>The standard type 1 equity stress base before the symmetric adjustment.</summary>
    public static double Type1BaseStress(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, "EquityStress", 0.39);
    }

    /// <summary>The standard type 2 equity stress base before the symmetric adjustment.</summary>
    public static double Type2BaseStress(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, "Type2EquityStress", 0.49);
    }

    /// <summary>
    /// The type 1 effective stress: the type 1 stress plus the symmetric adjustment,
    /// floored at zero.
    /// </summary>
    public static double Type1Stress(RunModel run)
    {
        // The floor stops a large negative adjustment from giving a negative charge. With the
        // defaults, 0.39 + (-0.10) = 0.29, so the floor only takes effect when the base or the cap
        // scalar is changed.
        return Math.Max(0, Type1BaseStress(run) + SymmetricAdjustment(run));
    }

    /// <summary>
    /// The type 2 effective stress: the type 2 stress plus the symmetric adjustment,
    /// floored at zero.
    /// </summary>
    public static double Type2Stress(RunModel run)
    {
        return Math.Max(0, Type2BaseStress(run) + SymmetricAdjustment(run));
    }

    /// <summary>
    /// The strategic participation stress. Article 168(2) gives a fixed 22% charge for
    /// strategic participations, without the symmetric adjustment.
    /// </summary>
    public static double StrategicStress(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, StrategicStressScalar, 0.22);
    }

    /// <summary>
    /// The long-term equity stress: 22% under the standard formula for equities meeting the
    /// Article 171 long-term investment conditions.
    /// </summary>
    public static double LongTermStress(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, "LongTermEquityStress", 0.22);
    }

    /// <summary>
    /// The Article 168(4) weight applied to the symmetric adjustment for qualifying
    /// infrastructure equity (77%).
    /// </summary>
    public static double InfrastructureWeight(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, InfrastructureWeightScalar, 0.77);
    }

    /// <summary>
    /// The Article 168(4) weight applied to the symmetric adjustment for qualifying
    /// infrastructure corporate equity (92%).
    /// </summary>
    public static double InfrastructureCorporateWeight(RunModel run)
    {
        return SolvencyCalculationEngine.Scalar(run, InfrastructureCorporateWeightScalar, 0.92);
    }

    /// <summary>The Article 168(4) qualifying infrastructure equity stress.</summary>
    public static double InfrastructureStress(RunModel run)
    {
        // Only the weighted share of the adjustment is added. With the defaults and a +0.10
        // adjustment, 0.30 + 0.77 × 0.10 = 0.377.
        return Math.Max(0,
            SolvencyCalculationEngine.Scalar(run, InfrastructureStressScalar, 0.30)
            + InfrastructureWeight(run) * SymmetricAdjustment(run));
    }

    /// <summary>The Article 168(4) qualifying infrastructure corporate equity stress.</summary>
    public static double InfrastructureCorporateStress(RunModel run)
    {
        // With the defaults and a -0.10 adjustment, 0.36 + 0.92 × (-0.10) = 0.268.
        return Math.Max(0,
            SolvencyCalculationEngine.Scalar(run, InfrastructureCorporateStressScalar, 0.36)
            + InfrastructureCorporateWeight(run) * SymmetricAdjustment(run));
    }

    /// <summary>
    /// The effective equity stress for an accepted equity type, mirroring the standard formula
    /// dispatch: type 1 equity, alternative (type 2) equity, strategic participation, and
    /// Article 168(4) qualifying infrastructure and corporate-infrastructure equity. Anything
    /// else falls back to the stress of the listing default chosen by the caller.
    /// </summary>
    public static double StressFor(RunModel run, AssetInput asset, string equityType, string listingType)
    {
        // Type 2 goes to AlternativeInvestmentEngine, not Type2Stress here, so a per-asset
        // override can take part. Long-term equity and any unrecognised type fall to the listing
        // default's stress.
        return equityType switch
        {
            "Type 1" => Type1Stress(run),
            "Type 2" => AlternativeInvestmentEngine.Type2Stress(run, asset),
            "Strategic participation" => StrategicStress(run),
            "Qualifying infrastructure" => InfrastructureStress(run),
            "Infrastructure corporate" => InfrastructureCorporateStress(run),
            _ => listingType == "Type 1"
                ? Type1Stress(run)
                : AlternativeInvestmentEngine.Type2Stress(run, asset)
        };
    }

    /// <summary>
    /// Classify an equity for display: the accepted equity type in force (normalised from
    /// <see cref="AssetInput.AlvirioEquityType"/>, falling back to the listing default),
    /// its stress, whether the symmetric adjustment applies, whether it sits in the type 1
    /// or type 2 leg, and a one-line derivation for the reporting tables.
    /// </summary>
    public static AlvirioEquityClassification Classify(RunModel run, AssetInput asset)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(asset);

        var listingDefault = AlvirioEquityTypes.ListingDefault(asset);
        var chosen = AlvirioEquityTypes.Normalize(asset.AlvirioEquityType);
        // An empty normalised choice counts as no choice, and the listing default is used instead.
        var explicitChoice = chosen.Length > 0;
        var equityType = explicitChoice ? chosen : listingDefault;
        var typeOneLeg = AlvirioEquityTypes.InTypeOneLeg(equityType, listingDefault);
        var effectiveStress = StressFor(run, asset, equityType, listingDefault);
        // Long-term equity is flagged as symmetric because its non-eligible remainder takes the
        // listing-default stress, which carries the adjustment.
        var symmetric = equityType is "Type 1" or "Type 2" or "Long-term equity";
        // This is the clamped value, so the derivation shows the adjustment actually applied, not
        // the supplied one.
        var adjustment = SymmetricAdjustment(run);
        var source = explicitChoice
            ? "chosen on the Assets tab"
            : DefaultSource(asset, listingDefault);

        string derivation;
        switch (equityType)
        {
            case "Type 1":
                derivation = $"Type 1 equity ({source}): {Percent(Type1BaseStress(run))} + symmetric adjustment {Percent(adjustment)} = {Percent(effectiveStress)}; type 1 leg.";
                break;
            case "Type 2":
                // A per-asset override replaces the scalar 49% base and the symmetric
                // adjustment outright, so its derivation shows only the override.
                derivation = asset.AlternativeType2EquityStressOverride is null
                    ? $"Type 2 equity ({source}): {Percent(Type2BaseStress(run))} + symmetric adjustment {Percent(adjustment)} = {Percent(effectiveStress)}; type 2 leg."
                    : $"Type 2 equity ({source}): asset override {Percent(effectiveStress)} replaces 49% + symmetric adjustment; type 2 leg.";
                break;
            case "Strategic participation":
                // Strategic participations stay in the leg of their listing, unlike the
                // infrastructure types, which the text always places in the type 2 leg.
                derivation = $"Strategic participation ({source}): {Percent(effectiveStress)}, no symmetric adjustment; {(typeOneLeg ? "type 1" : "type 2")} leg of its listing.";
                break;
            case "Qualifying infrastructure":
                // The base is read again with the same scalar name and default as
                // InfrastructureStress, so the displayed sum matches the computed stress. Both
                // must change together.
                derivation = $"Qualifying infrastructure equity ({source}): {Percent(SolvencyCalculationEngine.Scalar(run, InfrastructureStressScalar, 0.30))} + {Percent(InfrastructureWeight(run))} of the symmetric adjustment {Percent(adjustment)} = {Percent(effectiveStress)}; type 2 leg (Art 168(4)).";
                break;
            case "Infrastructure corporate":
                // This must use the same scalar and default as InfrastructureCorporateStress, or
                // the shown derivation will not add up.
                derivation = $"Qualifying infrastructure corporate equity ({source}): {Percent(SolvencyCalculationEngine.Scalar(run, InfrastructureCorporateStressScalar, 0.36))} + {Percent(InfrastructureCorporateWeight(run))} of the symmetric adjustment {Percent(adjustment)} = {Percent(effectiveStress)}; type 2 leg (Art 168(4)).";
                break;
            // Only "Long-term equity" is expected to reach this branch, because equityType is
            // either a normalised choice or a listing default.
            default:
                // The remainder figure is effectiveStress, which StressFor took from the listing
                // default for this type.
                derivation = $"Long-term equity ({source}): eligible share at {Percent(LongTermStress(run))}, remainder at {Percent(effectiveStress)}; {(typeOneLeg ? "type 1" : "type 2")} leg of its listing.";
                break;
        }

        return new AlvirioEquityClassification(
            equityType,
            listingDefault,
            typeOneLeg,
            effectiveStress,
            symmetric,
            explicitChoice,
            derivation);
    }

    private static string DefaultSource(AssetInput asset, string listing)
    {
        // Alternative investments are reported as an automatic alternative classification, ahead
        // of any CIC code.
        if (asset.IsAlternativeIls)
        {
            return "automatic: alternative investment";
        }

        // A null CIC is read as empty, so the text never shows "null".
        var cic = (asset.EffectiveCicCode ?? string.Empty).Trim();
        return listing == "Type 2"
            ? $"automatic: CIC {cic}"
            : string.IsNullOrEmpty(cic) ? "automatic" : $"automatic: CIC {cic}";
    }

    /// <summary>
    /// Invariant culture keeps the reporting text the same on every machine; 0.377 formats as
    /// "37.7%".
    /// </summary>
    private static string Percent(double value) => value.ToString("0.##%", CultureInfo.InvariantCulture);
}
