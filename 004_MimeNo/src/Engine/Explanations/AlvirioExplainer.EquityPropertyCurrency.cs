/*
 * Builds the step-by-step explanation of one asset's equity, property and currency charges as
 * named groups on an ExplanationBuilder. Each Add method opens a group and records inputs such as
 * stresses, exposures and scalars. The keys those inputs return become the {0}, {1}… placeholders
 * of later Derive expressions. Each method then adds a percent-of-value step and closes the group
 * with GroupResult on the charge key it returns. A fund shows sums of its look-through holdings,
 * while any other asset shows per-asset formulas; AddEquityClassStress and AutomaticClassWords
 * supply the class-specific equity shock and its wording.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns the key of the equity charge step. The amounts come from result and from the
    /// "Equity" row of rows. The fund flag decides whether the leg charges are look-through sums or
    /// are derived here from exposure, long-term share and shock.
    /// </summary>
    private static string AddAssetEquity(ExplanationBuilder b, AssetInput input, AssetResult result, IReadOnlyList<ItemScrComponentRow> rows, bool fund,
        ExplanationContext context)
    {
        b.Group("Equity risk",
            "The equity class sets the shock: type 1 39% and type 2 49% plus the symmetric adjustment, strategic participations 22%, "
            + "qualifying infrastructure 30% and infrastructure corporates 36% plus 77% / 92% of the adjustment, long-term equity 22%; "
            + "the type 1 and type 2 legs are combined at 75% correlation (Art 168–172).");

        var run = context.Run;
        // The symmetric adjustment is recorded first because AddEquityClassStress needs its key
        // for the Type 1, Type 2 and infrastructure shock formulas.
        var sa = b.Input("alvirio.eq.sa", "Symmetric adjustment", AlvirioEquityRisk.SymmetricAdjustment(run), ExplanationFormat.Percent,
            source: SymmetricAdjustmentSource, reference: Regulation.Alvirio.SymmetricAdjustment);
        var leg1 = b.Input("alvirio.eq.e1", "Type 1 leg equity exposure", result.EquityType1Exposure, ExplanationFormat.Amount,
            fund
                ? "Sum of the look-through type 1 leg exposures"
                : "Absolute value of the equity exposure when its class is in the type 1 leg (reporting currency)",
            reference: Regulation.Alvirio.EquityStandard);
        var leg2 = b.Input("alvirio.eq.e2", "Type 2 leg equity exposure", result.EquityType2Exposure, ExplanationFormat.Amount,
            fund
                ? "Sum of the look-through type 2 leg exposures"
                : "Absolute value of the equity exposure when its class is in the type 2 leg (reporting currency)",
            reference: Regulation.Alvirio.EquityStandard);

        string s1, s2;
        // A non-fund asset takes the class path when it has any equity exposure or an explicit
        // ALVIRIO_EquityType. Otherwise the generic type 1 and type 2 stresses are shown, so even a
        // zero-exposure asset has named stress inputs for the formulas below.
        if (!fund && (result.EquityType1Exposure + result.EquityType2Exposure > 0 || AlvirioEquityTypes.Normalize(input.AlvirioEquityType).Length > 0))
        {
            // A non-fund asset has one class, so both legs point at the same class shock key; the
            // leg formulas below apply it to each leg's own exposure.
            s1 = s2 = AddEquityClassStress(b, input, run, sa);
        }
        else
        {
            s1 = b.Input("alvirio.eq.s1", "Type 1 equity stress", AlvirioEquityRisk.Type1Stress(run), ExplanationFormat.Percent,
                source: EquityStressSource, reference: Regulation.Alvirio.SymmetricAdjustment);
            // For a fund the run-wide type 2 stress is shown; for a non-fund asset without class
            // exposure the stress is read with the asset's input as well.
            s2 = b.Input("alvirio.eq.s2", "Type 2 equity stress", fund
                ? AlvirioEquityRisk.Type2Stress(run)
                : AlternativeInvestmentEngine.Type2Stress(run, input), ExplanationFormat.Percent, source: Type2StressSource,
                reference: Regulation.Alvirio.EquityStandard);
        }

        var slte = b.Input("alvirio.eq.slte", "Long-term equity stress", AlvirioEquityRisk.LongTermStress(run), ExplanationFormat.Percent,
            source: LteStressSource, reference: Regulation.Alvirio.LongTermEquity);
        // The source wording switches on the eligible exposure, so an asset with no long-term
        // treatment still gets this input at zero.
        var lteExposure = b.Input("alvirio.eq.lte.exposure", "Long-term equity exposure", result.LongTermEquityEligibleExposure, ExplanationFormat.Amount,
            result.LongTermEquityEligibleExposure > 0
                ? "Equity exposure × eligible share asserted on the Assets tab (long-term equity treatment)"
                : "No long-term equity treatment asserted for this asset",
            reference: Regulation.Alvirio.LongTermEquity);

        string t1, t2;
        if (fund)
        {
            t1 = b.Input("alvirio.eq.t1", "Type 1 equity charge", result.EquityType1Scr, ExplanationFormat.Amount, "Sum of the look-through type 1 charges",
                reference: Regulation.Alvirio.EquityStandard);
            t2 = b.Input("alvirio.eq.t2", "Type 2 equity charge", result.EquityType2Scr, ExplanationFormat.Amount, "Sum of the look-through type 2 charges",
                reference: Regulation.Alvirio.EquityStandard);
        }
        else
        {
            // The classification is recomputed here only to obtain the long-term eligible share
            // for the leg formulas.
            var classification = AlvirioEquityRisk.Classify(run, input);
            var share = EquityRiskCalculator.LongTermEquityFraction(input, classification);
            var lter = b.Input("alvirio.eq.share", "Long-term equity share", share, ExplanationFormat.Percent,
                share > 0
                    ? "Assets tab: long-term equity eligible share"
                    : "No long-term equity treatment applies to this class",
                reference: Regulation.Alvirio.LongTermEquity);
            // Splits the leg exposure into a normal part at the class shock and a long-term part
            // at the long-term stress. For example, exposure 1000, share 0.4, shock 0.39 and
            // long-term stress 0.22 give 1000×0.6×0.39 + 1000×0.4×0.22 = 234 + 88 = 322; with
            // share 0 it is simply 390.
            t1 = Derive(b, "alvirio.eq.t1", "Type 1 leg equity charge", result.EquityType1Scr, "{0}*(1-{1})*{2}+{0}*{1}*{3}", new[] { leg1, lter, s1, slte },
                ExplanationFormat.Amount, "Exposure × class shock (long-term share × 22%)", "Type 1 leg equity charge of this asset",
                Regulation.Alvirio.EquityStandard);
            t2 = Derive(b, "alvirio.eq.t2", "Type 2 leg equity charge", result.EquityType2Scr, "{0}*(1-{1})*{2}+{0}*{1}*{3}", new[] { leg2, lter, s2, slte },
                ExplanationFormat.Amount, "Exposure × class shock (long-term share × 22%)", "Type 2 leg equity charge of this asset",
                Regulation.Alvirio.EquityStandard);
        }

        var rho = b.Input("alvirio.eq.rho", "Correlation between type 1 and type 2", AlternativeInvestmentEngine.Type1Type2Correlation(context.Run),
            ExplanationFormat.Factor, source: CorrelationSource, reference: Regulation.Alvirio.Equity);
        // The final equity charge is checked against the "Equity" capital row. The two leg charges
        // and the correlation are combined by EquityExpression.
        var eq = Derive(b, "alvirio.eq", "Equity charge", Capital(rows, "Equity"), EquityExpression, new[] { t1, t2, rho }, ExplanationFormat.Amount,
            formula: EquityFormula, fallbackSource: "Equity charge of this asset", reference: Regulation.Alvirio.Equity, cells: AssetEquityCells);
        PercentStep(b, "alvirio.eq.pct", "Equity charge as % of |value|", eq, ValueKey, denominatorWords: "value",
            cells: new[] { "ScrEquityPercent", "EquityPercent" });
        // This step is shown for information only: it is the {0}*{1}*{3} part of the leg formulas,
        // 400 × 0.22 = 88 in the example above. Adding it to the group result would count it
        // twice.
        var lte = Derive(b, "alvirio.eq.lte", "Long-term equity charge (included)", result.LongTermEquityScr, "{0}*{1}", new[] { lteExposure, slte },
            ExplanationFormat.Amount, "Long-term equity exposure × 22%", "Long-term equity charge of this asset", Regulation.Alvirio.LongTermEquity,
            AssetLteCells, note: "Already included in the equity charge; not added again.");
        PercentStep(b, "alvirio.eq.lte.pct", "Long-term equity charge as % of |value|", lte, ValueKey, denominatorWords: "value",
            cells: new[] { "ScrLongTermEquityPercent", "LongTermEquityPercent" });
        // The equity charge, not the long-term charge, is the group's result and the value
        // returned to the caller.
        b.GroupResult(eq);
        return eq;
    }

    /// <summary>
    /// Name and shock of the asset's equity class — from the <c>ALVIRIO_EquityType</c> assertion, or automatically from its CIC code and classifier.
    /// </summary>
    private static string AddEquityClassStress(ExplanationBuilder b, AssetInput input, RunModel run, string sa)
    {
        // The class text records whether the class came from the explicit assertion or from the
        // automatic rule, and it cites the reference that matches the class name.
        var classification = AlvirioEquityRisk.Classify(run, input);
        b.Text("alvirio.eq.class", "Solvency II equity class", classification.EquityType,
            classification.Explicit
                ? "Assets tab: \"ALVIRIO_EquityType\""
                : $"Automatic: {AutomaticClassWords(input, classification)}", EquityClassReference(classification.EquityType),
            Plain(classification.Basis));

        // A long-term equity asset falls back to its listing type, so it still shows the Type 1 or
        // Type 2 shock derivation.
        var equityClass = classification.EquityType == "Long-term equity" ? classification.ListingType : classification.EquityType;
        switch (equityClass)
        {
            case "Type 1":
            {
                var baseStress = b.Input("alvirio.eq.base", "Type 1 shock before the adjustment", AlvirioEquityRisk.Type1BaseStress(run), ExplanationFormat.Percent,
                    source: EquityStressSource, reference: Regulation.Alvirio.EquityStandard);
                // MAX floors the shock at zero. For example, 0.39 + (−0.10) = 0.29, and an
                // adjustment below −0.39 would give 0.
                return Derive(b, "alvirio.eq.s1", "Shock for the equity class", classification.Stress, "MAX(0,{0}+{1})", new[] { baseStress, sa },
                    ExplanationFormat.Percent, "Type 1 shock + symmetric adjustment", "Type 1 equity shock", Regulation.Alvirio.SymmetricAdjustment);
            }

            // This guarded case must stay before the plain "Type 2" case, because the switch takes
            // the first matching case and the override replaces the derived shock.
            case "Type 2" when input.AlternativeType2EquityStressOverride is not null:
                return b.Input("alvirio.eq.s1", "Shock for the equity class", classification.Stress, ExplanationFormat.Percent,
                    "Assets tab: type 2 stress override of the alternative investment (replaces 49% + symmetric adjustment)",
                    reference: Regulation.Alvirio.EquityStandard);
            case "Type 2":
            {
                var baseStress = b.Input("alvirio.eq.base", "Type 2 shock before the adjustment", AlvirioEquityRisk.Type2BaseStress(run), ExplanationFormat.Percent,
                    source: Type2StressSource, reference: Regulation.Alvirio.EquityStandard);
                // The type 2 shock is clamped between 0 and 1.5. For example, 0.49 + 0.05 gives
                // 0.54.
                return Derive(b, "alvirio.eq.s1", "Shock for the equity class", classification.Stress, "MIN(1.5,MAX(0,{0}+{1}))", new[] { baseStress, sa },
                    ExplanationFormat.Percent, "Type 2 shock + symmetric adjustment", "Type 2 equity shock", Regulation.Alvirio.SymmetricAdjustment);
            }

            case "Strategic participation":
                // A strategic participation takes its shock straight from the classification, with
                // no symmetric adjustment step.
                return b.Input("alvirio.eq.s1", "Shock for the equity class", classification.Stress, ExplanationFormat.Percent,
                    "Scalar parameters: \"StrategicParticipationEquityStress\" (default 22%, no symmetric adjustment)",
                    reference: Regulation.Alvirio.StrategicEquity);
            case "Qualifying infrastructure":
            case "Infrastructure corporate":
            {
                // Both infrastructure classes share this block, and the corporate flag picks the
                // scalar names and their defaults.
                var corporate = equityClass == "Infrastructure corporate";
                var baseStress = b.Input("alvirio.eq.base", corporate ? "Infrastructure corporate shock before adjustment" : "Infrastructure shock before the adjustment",
                    corporate ? SolvencyCalculationEngine.Scalar(run, "InfrastructureCorporateEquityStress", 0.36) :
                    SolvencyCalculationEngine.Scalar(run, "QualifyingInfrastructureEquityStress", 0.30),
                    ExplanationFormat.Percent,
                    source: corporate
                        ? "Scalar parameters: \"InfrastructureCorporateEquityStress\" (default 36%)"
                        : "Scalar parameters: \"QualifyingInfrastructureEquityStress\" (default 30%)", reference: Regulation.Alvirio.EquityStandard);
                var weight = b.Input("alvirio.eq.saweight", "Share of the symmetric adjustment",
                    corporate ? AlvirioEquityRisk.InfrastructureCorporateWeight(run) : AlvirioEquityRisk.InfrastructureWeight(run), ExplanationFormat.Percent,
                    source: corporate
                        ? "Scalar parameters: \"InfrastructureCorporateSymmetricAdjustmentWeight\" (default 92%)"
                        : "Scalar parameters: \"QualifyingInfrastructureSymmetricAdjustmentWeight\" (default 77%)",
                    reference: Regulation.Alvirio.EquityStandard);
                // Only a weighted share of the adjustment is added. For example, 0.30 + 0.77 ×
                // 0.10 = 0.377, and for a corporate 0.36 + 0.92 × 0.10 = 0.452.
                return Derive(b, "alvirio.eq.s1", "Shock for the equity class", classification.Stress, "MAX(0,{0}+{1}*{2})", new[] { baseStress, weight, sa },
                    ExplanationFormat.Percent, "Infrastructure shock + share × symmetric adjustment", "Infrastructure equity shock",
                    Regulation.Alvirio.EquityStandard);
            }

            default:
                // Any class not named above shows the classification's shock, with its basis as
                // the source text.
                return b.Input("alvirio.eq.s1", "Shock for the equity class", classification.Stress, ExplanationFormat.Percent, Plain(classification.Basis),
                    reference: Regulation.Alvirio.EquityStandard);
        }
    }

    /// <summary>
    /// Explains an automatic class in words. An alternative ILS is checked first, so its CIC code
    /// is never mentioned.
    /// </summary>
    private static string AutomaticClassWords(AssetInput input, AlvirioEquityClassification classification)
    {
        if (input.IsAlternativeIls)
        {
            return "an alternative investment is type 2 equity (Art 168(3))";
        }

        // A null CIC becomes empty, and the type 1 sentence shows an empty code as a dash.
        var cic = (input.EffectiveCicCode ?? string.Empty).Trim();
        return classification.ListingType == "Type 2"
            ? $"CIC {cic} is unlisted, other equity or a fund without look-through, type 2 (Art 168(3))"
            : $"CIC {(cic.Length == 0 ? "—" : cic)} is treated as equity listed in the EEA or OECD, type 1 (Art 168(2)); mark other listings as type 2";
    }

    /// <summary>
    /// Only strategic participation and long-term equity get their own references; every other
    /// class name cites the general equity reference.
    /// </summary>
    private static RegulationReference EquityClassReference(string equityType)
        => equityType switch
            {
                "Strategic participation" => Regulation.Alvirio.StrategicEquity,
                "Long-term equity" => Regulation.Alvirio.LongTermEquity,
                _ => Regulation.Alvirio.Equity
            };

    private static string AddAssetProperty(ExplanationBuilder b, AssetInput input, AssetResult result, IReadOnlyList<ItemScrComponentRow> rows,
        bool fund, ExplanationContext context)
    {
        b.Group("Property risk", "Loss under a 25% fall in property values (Art 174).");
        // The "Property" capital row is the checked amount for every branch below.
        var value = Capital(rows, "Property");
        string charge;
        if (fund)
        {
            // Only look-through holdings with a non-zero property charge are listed, each labelled
            // through Clip with MaxSumItems.
            var exposures = result.LookThroughExposures.Where(x => Math.Abs(x.PropertyScr) > 0)
                .Select(x => (Clip("Property charge: " + ExposureName(x), MaxSumItems), x.PropertyScr)).ToList();
            charge = SumItems(b, "alvirio.pr", "Property charge", value, exposures, "Look-through property holding: value × property stress",
                "Sum of the look-through property charges", Regulation.Alvirio.Property, AssetPropertyCells);
        }
        else
        {
            var stress = b.Input("alvirio.pr.stress", "Property stress", Scalar(context, "PropertyStress", 0.25), ExplanationFormat.Percent,
                source: PropertyStressSource, reference: Regulation.Alvirio.Property);
            // An asset whose class name contains "property" in any case gets the direct |value| ×
            // stress formula. For example, a value of −400 at 0.25 gives 100.
            if (result.AssetClass.Contains("property", StringComparison.OrdinalIgnoreCase))
            {
                charge = Derive(b, "alvirio.pr", "Property charge", value, "ABS({0})*{1}", new[] { ValueKey, stress }, ExplanationFormat.Amount,
                    "|Value| × property stress", "Property charge of this asset", Regulation.Alvirio.Property, AssetPropertyCells);
            }
            else if (Math.Abs(value) > 0)
            {
                // A non-property asset can still carry property capital, such as a structured
                // asset's embedded exposure, so the amount is shown as an input rather than
                // derived.
                charge = b.Input("alvirio.pr", "Property charge", value, ExplanationFormat.Amount,
                    "Embedded real-estate exposure of the structured asset (delta equivalent) × property stress", Regulation.Alvirio.Property,
                    cells: AssetPropertyCells);
            }
            else
            {
                // With no property class and zero capital, an explicit zero step keeps the percent
                // step and group result defined.
                charge = b.Input("alvirio.pr", "Property charge", 0, ExplanationFormat.Amount, "No property exposure: the asset class is not property",
                    Regulation.Alvirio.Property, cells: AssetPropertyCells);
            }
        }

        PercentStep(b, "alvirio.pr.pct", "Property charge as % of |value|", charge, ValueKey, denominatorWords: "value",
            cells: new[] { "ScrPropertyPercent", "PropertyPercent" });
        b.GroupResult(charge);
        return charge;
    }

    private static string AddAssetCurrency(ExplanationBuilder b, AssetInput input, AssetResult result, IReadOnlyList<ItemScrComponentRow> rows,
        bool fund, ExplanationContext context)
    {
        b.Group("Currency risk",
            "Gross loss under a 25% move of the foreign currency, before the portfolio nets positions by currency (Art 188).");
        // If there is no "FX" row, the checked charge becomes 0 and the base exposure is null.
        var row = rows.FirstOrDefault(x => x.Key == "FX");
        var value = row?.Capital ?? 0;
        var stress = b.Input("alvirio.fx.stress", "Currency stress", Scalar(context, "FxStress", 0.25), ExplanationFormat.Percent, FxStressSource,
            reference: Regulation.Alvirio.Currency);
        string exposure;
        if (fund)
        {
            // Only look-through holdings in a currency other than the reporting currency count.
            // Absolute values are summed, so long and short holdings both add to the gross
            // exposure.
            var exposures = result.LookThroughExposures.Where(x => !Same(x.Currency, context.Run.ReportingCurrency))
                .Select(x => (Clip($"|Value| of {ExposureName(x)} ({Code(x.Currency)})", MaxSumItems), Math.Abs(x.BaseValue))).ToList();
            exposure = SumItems(b, "alvirio.fx.exposure", "Gross foreign-currency exposure", row?.BaseExposure, exposures,
                "Look-through holding in a foreign currency: absolute value", "Sum of the absolute values of foreign-currency holdings",
                Regulation.Alvirio.Currency);
        }
        else if (!Same(input.Currency, context.Run.ReportingCurrency) || (row?.BaseExposure ?? 0) != 0)
        {
            // This branch is also taken for a reporting-currency asset when the FX row carries a
            // non-zero base exposure, which covers embedded currency exposure of a structured
            // asset.
            exposure = Derive(b, "alvirio.fx.exposure", "Gross foreign-currency exposure", row?.BaseExposure, "ABS({0})", new[] { ValueKey },
                ExplanationFormat.Amount, "|Value in reporting currency|",
                "Absolute value plus any embedded currency exposure of a structured asset", Regulation.Alvirio.Currency);
        }
        else
        {
            exposure = b.Input("alvirio.fx.exposure", "Gross foreign-currency exposure", 0, ExplanationFormat.Amount,
                "Held in the reporting currency " + b.Currency + ": no currency risk", Regulation.Alvirio.Currency);
        }

        // Gross charge is exposure × stress. For example, 1000 × 0.25 = 250, before the
        // portfolio-level netting by currency described in the note.
        var charge = Derive(b, "alvirio.fx", "Currency charge (gross)", value, "{0}*{1}", new[] { exposure, stress }, ExplanationFormat.Amount,
            formula: "Exposure × currency stress",
            fallbackSource: "Gross currency charge of this asset", reference: Regulation.Alvirio.Currency, cells: AssetFxCells,
            note: "Gross item amount: the portfolio charge nets assets, liabilities, derivatives and financing by currency.");
        PercentStep(b, "alvirio.fx.pct", "Currency charge as % of |value|", charge, ValueKey, denominatorWords: "value",
            cells: new[] { "ScrFxPercent", "FXPercent" });
        b.GroupResult(charge);
        return charge;
    }
}
