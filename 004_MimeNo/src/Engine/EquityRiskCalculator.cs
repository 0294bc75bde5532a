using MimeNo.Models;

namespace MimeNo.Engine;

public sealed record EquityRiskBreakdown(
    double Type1Exposure,
    double Type2Exposure,
    double LongTermEquityEligibleExposure,
    double StandardEquityScr,
    double LongTermEquityScr,
    double Type1Scr,
    double Type2Scr,
    double AggregateScr,
    string Rule);

public static class EquityRiskCalculator
{
    /// <summary>
    /// Applies ALVIRIO type 1/type 2 equity shocks and the Long-Term Equity
    /// portfolio-share treatment when the asset asserts it.
    ///
    /// Precedence is a single ordered sequence:
    /// 1. zero exposure: no SCR;
    /// 2. otherwise classify the Standard Formula leg
    ///    (<see cref="AlvirioEquityRisk"/>);
    /// 3. resolve whether a Long-Term Equity assertion is present (typed
    ///    taxonomy or compatibility boolean) and the nominated share
    ///    (<see cref="MimeNo.Models.AssetInput.LongTermEquityEligibleFraction"/>);
    /// 4. split exposure into the share that gets the Long-Term stress and
    ///    the residual that keeps the standard stress;
    /// 5. report per-leg SCRs, correlate type 1/2, and state the rule in
    ///    plain language.
    /// </summary>
    public static EquityRiskBreakdown Calculate(RunModel run, AssetInput asset, double type1Exposure, double type2Exposure)
    {
        // Negative legs are floored at zero before summing, so a short position on one leg cannot
        // offset a long one on the other.
        double total = Math.Max(0, type1Exposure) + Math.Max(0, type2Exposure);
        // A zero or fully negative input leaves nothing to shock, so every field of the breakdown
        // is zero and no classification is looked up.
        if (total <= 0)
        {
            return new EquityRiskBreakdown(0, 0, 0, 0, 0, 0, 0, 0, "No equity exposure.");
        }

        var classification = AlvirioEquityRisk.Classify(run, asset);
        bool longTermAsserted = IsLongTermEquityAsserted(asset);
        double ltFraction = LongTermEquityFraction(asset, classification);
        // useLt can be true while ltFraction is zero: an asserted, allowed candidate with a
        // nominated share of 0 still gets the Long-Term wording in the rule, but every amount
        // stays at the standard stress.
        bool useLt = ltFraction > 0
                     || (longTermAsserted
                         && classification.AllowsLongTermEquity
                         && AssetRegulatoryCatalog.IsLongTermEquityCandidate(asset));

        double ltStress = AlvirioEquityRisk.LongTermStress(run);

        // Worked example: total 100, share 0.4, standard stress 0.39, Long-Term stress 0.22 gives
        // eligible 40, excluded 60 and SCR 60 × 0.39 + 40 × 0.22 = 32.2.
        double eligible = total * ltFraction;
        double excluded = total - eligible;
        double standardScr = excluded * classification.Stress + eligible * ltStress;

        // The whole exposure, including any type 2 input, is reported on the single leg chosen by
        // the classification, so at most one of the two SCRs is non-zero.
        bool type1 = classification.TypeOneLeg;
        double reportedType1Exposure = type1 ? total : 0;
        double reportedType2Exposure = type1 ? 0 : total;
        double type1Scr = type1 ? standardScr : 0;
        double type2Scr = type1 ? 0 : standardScr;

        // These two parts add up to standardScr; the breakdown reports them separately as the
        // standard and Long-Term components.
        double standardComponent = excluded * classification.Stress;
        double longTermComponent = eligible * ltStress;
        double aggregate = AlternativeInvestmentEngine.AggregateEquity(
            type1Scr, type2Scr, AlternativeInvestmentEngine.Type1Type2Correlation(run));

        string rule = useLt
            ? $"{classification.Basis} Long-Term Equity treatment applies to {ltFraction:P1} of the exposure at {ltStress:P1}; portfolio {asset.LongTermEquityPortfolioId}; evidence: {asset.LongTermEquityEvidence}."
            : (longTermAsserted && !classification.AllowsLongTermEquity)
                ? classification.Basis + " The Long-Term Equity assertion is not applied: the " + classification.EquityType.ToLowerInvariant() + " shock already applies."
                : classification.Basis;
        return new EquityRiskBreakdown(
            reportedType1Exposure, reportedType2Exposure, eligible, standardComponent, longTermComponent,
            type1Scr, type2Scr, aggregate, rule);
    }

    /// <summary>Whether the inputs assert a Long-Term Equity portfolio share
    /// (the typed taxonomy or the compatibility boolean).</summary>
    public static bool IsLongTermEquityAsserted(AssetInput asset) =>
        asset.UseLongTermEquityTreatment || AlvirioEquityTypes.Normalize(asset.AlvirioEquityType) == "Long-term equity";

    /// <summary>The nominated Long-Term Equity share, clamped to [0, 1], when
    /// the share is asserted, the classification allows Long-Term Equity
    /// treatment and the asset is a Long-Term Equity candidate; zero
    /// otherwise.</summary>
    public static double LongTermEquityFraction(AssetInput asset, AlvirioEquityClassification classification)
    {
        if (!IsLongTermEquityAsserted(asset)
            || !classification.AllowsLongTermEquity
            || !AssetRegulatoryCatalog.IsLongTermEquityCandidate(asset))
        {
            return 0;
        }
        // The share is clamped so that a value outside [0, 1] can never produce a negative
        // excluded remainder or an eligible amount above the total.
        return Math.Clamp(asset.LongTermEquityEligibleFraction, 0, 1);
    }

    /// <summary>
    /// Applies the fund's asserted Long-Term Equity portfolio share to each
    /// look-through exposure of that fund: the eligible part of each leg is
    /// re-priced at the Long-Term stress and the equity SCR is re-aggregated.
    /// </summary>
    public static void ApplyFundLevelLongTermEquity(
        RunModel run,
        AssetInput fundAsset,
        IList<FundLookThroughExposure> exposures)
    {
        // Unlike the single-asset path, this check does not consult a classification, so a fund's
        // assertion applies to both legs of every look-through exposure.
        if (!(fundAsset.UseLongTermEquityTreatment || AlvirioEquityTypes.Normalize(fundAsset.AlvirioEquityType) == "Long-term equity")
            || !AssetRegulatoryCatalog.IsLongTermEquityCandidate(fundAsset))
        {
            return;
        }

        double ltFraction = Math.Clamp(fundAsset.LongTermEquityEligibleFraction, 0, 1);
        double ltStress = AlvirioEquityRisk.LongTermStress(run);
        double correlation = AlternativeInvestmentEngine.Type1Type2Correlation(run);

        foreach (var e in exposures)
        {
            double eligibleType1 = e.EquityType1Exposure * ltFraction;
            double eligibleType2 = e.EquityType2Exposure * ltFraction;
            e.LongTermEquityEligibleExposure = eligibleType1 + eligibleType2;
            e.LongTermEquityScr = e.LongTermEquityEligibleExposure * ltStress;

            // Keep the excluded remainder at the standard stress and re-price
            // the eligible part of each leg at the Long-Term stress.
            e.EquityType1Scr = e.EquityType1Scr * (1 - ltFraction) + eligibleType1 * ltStress;
            e.EquityType2Scr = e.EquityType2Scr * (1 - ltFraction) + eligibleType2 * ltStress;
            e.EquityScr = AlternativeInvestmentEngine.AggregateEquity(e.EquityType1Scr, e.EquityType2Scr, correlation);
        }
    }
}
