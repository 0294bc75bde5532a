/*
 * Collects the per-asset valuation and capital results and the fund look-through positions behind
 * them. AssetResult is a flat, settable record of one asset's labels, valuations, durations and
 * capital figures, and it owns a list of FundLookThroughExposure entries. Each
 * FundLookThroughExposure holds one underlying position. Its interest losses and interest SCR are
 * computed on read from its stored values. Scale and ScaleWeight build resized copies of an
 * exposure through the shared CopyKind step. FundConstituentScrRow is a separate flat row whose
 * interest figures are stored rather than derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

/// <summary>
/// Every property is freely settable and the class runs no logic, so related figures such as
/// BaseValue, LocalBaseValue and FxRateToBase stay consistent only if whoever fills the object sets
/// them consistently. Strings start empty, except AlvirioRating and RatingBand, which start as
/// "NR".
/// </summary>
public sealed class AssetResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AssetClass { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string IssuerGroup { get; set; } = string.Empty;
    public string CicCode { get; set; } = string.Empty;
    public string CicDescription { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 rather than zero, so multiplying a local amount by a rate that was never set
    /// leaves the amount unchanged instead of zeroing it.
    /// </summary>
    public double FxRateToBase { get; set; } = 1.0;
    public string SpreadCalibrationStatus { get; set; } = string.Empty;
    public string ValuationNote { get; set; } = string.Empty;
    public string BindingDirection { get; set; } = string.Empty;
    public string EquityRiskRule { get; set; } = string.Empty;
    public string ScrCoverageStatus { get; set; } = string.Empty;
    public string ScrCoverageNote { get; set; } = string.Empty;
    public string CatastropheModule { get; set; } = string.Empty;
    public string SpreadRule { get; set; } = string.Empty;
    public string SpreadDurationSource { get; set; } = string.Empty;
    public string AlvirioRating { get; set; } = "NR";
    public string AlvirioRatingSource { get; set; } = string.Empty;
    public string RatingBand { get; set; } = "NR";
    public string RatingRule { get; set; } = string.Empty;
    public string LookThroughMode { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so readers can iterate it without a null check unless a caller
    /// assigns null through the setter.
    /// </summary>
    public List<FundLookThroughExposure> LookThroughExposures { get; set; } = new();
    /// <summary>
    /// Defaults to 0 here, while FundLookThroughExposure and FundConstituentScrRow default Cqs to
    /// 9, so code that moves values between these types has to set it explicitly or the defaults
    /// will differ.
    /// </summary>
    public int Cqs { get; set; }
    public double LocalBaseValue { get; set; }
    public double BaseValue { get; set; }
    public double SolvedValuationSpread { get; set; }
    public double SpreadCalibrationResidual { get; set; }
    public double LocalInterestUpValue { get; set; }
    public double LocalInterestDownValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    /// <summary>
    /// A plain settable value here, unlike FundLookThroughExposure.InterestScr, which is recomputed
    /// from its up and down values on every read.
    /// </summary>
    public double InterestScr { get; set; }
    public double SpreadStress { get; set; }
    public double SpreadScr { get; set; }
    public double EquityType1Exposure { get; set; }
    public double EquityType2Exposure { get; set; }
    public double LongTermEquityEligibleExposure { get; set; }
    public double StandardEquityScr { get; set; }
    public double LongTermEquityScr { get; set; }
    public double EquityType1Scr { get; set; }
    public double EquityType2Scr { get; set; }
    public double EquityScr { get; set; }
    public double PropertyScr { get; set; }
    /// <summary>
    /// Kept next to FxScr; the class itself never combines the two.
    /// </summary>
    public double FxScrGross { get; set; }
    /// <summary>The currency charge of a structured note's FX underlying, added to the FX SCR
    /// outside the currency aggregation.</summary>
    public double FxScr { get; set; }
    public double ConcentrationScr { get; set; }
    public double CatastropheStressLoss { get; set; }
    public double StandaloneMarketScr { get; set; }
    public double PvWeightedDuration { get; set; }
    public double SpreadRiskDuration { get; set; }
    public double SpreadDuration { get; set; }
    public double EffectiveMaturity { get; set; }
    public double AlvirioRatingScore { get; set; }
    public double YieldToMaturity { get; set; }
    public double MacaulayDuration { get; set; }
    public double ModifiedDuration { get; set; }
    public double EffectiveDuration { get; set; }
    public double Convexity { get; set; }
    public double LookThroughCoverage { get; set; }
}

/// <summary>
/// One position behind a fund asset, flagged by IsActualAsset as either an actual asset or a
/// synthetic exposure. Cqs starts at 9 and both rating strings start at "NR" until they are set.
/// </summary>
public sealed class FundLookThroughExposure
{
    public string ReferenceId { get; set; } = string.Empty;
    public string ReferenceName { get; set; } = string.Empty;
    public string SourceMode { get; set; } = string.Empty;
    public string AssetClass { get; set; } = string.Empty;
    public string PropertyType { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string IssuerGroup { get; set; } = string.Empty;
    public string CicCode { get; set; } = string.Empty;
    public string ConcentrationTreatment { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string CatastropheModule { get; set; } = string.Empty;
    public string AlvirioRating { get; set; } = "NR";
    public int Cqs { get; set; } = 9;
    public string RatingBand { get; set; } = "NR";
    public double Weight { get; set; }
    public double BaseValue { get; set; }
    public double InterestUpValue { get; set; }
    public double InterestDownValue { get; set; }
    public double SpreadScr { get; set; }
    public double EquityType1Exposure { get; set; }
    public double EquityType2Exposure { get; set; }
    public double LongTermEquityEligibleExposure { get; set; }
    public double LongTermEquityScr { get; set; }
    public double EquityType1Scr { get; set; }
    public double EquityType2Scr { get; set; }
    public double EquityScr { get; set; }
    public double PropertyScr { get; set; }
    public double FxScrGross { get; set; }
    public double CatastropheStressLoss { get; set; }
    public double StandaloneMarketScr { get; set; }
    public bool IsActualAsset { get; set; }
    /// <summary>
    /// The loss is floored at zero, so a stress that raises the value counts as no loss rather than
    /// a gain. Example: BaseValue 100 and InterestUpValue 96 give 4, while BaseValue 100 and
    /// InterestDownValue 103 give 0.
    /// </summary>
    public double InterestUpLoss => Math.Max(0.0, BaseValue - InterestUpValue);
    public double InterestDownLoss => Math.Max(0.0, BaseValue - InterestDownValue);
    /// <summary>
    /// Takes the larger of the two floored losses, so with the figures above InterestScr is 4.
    /// Because it is computed on each read, a copy made by Scale or ScaleWeight gets a matching
    /// value without storing one. A factor of 0.5 gives 2. A factor of -1 gives an up-loss of 0 and
    /// a down-loss of 3, so the binding side swaps.
    /// </summary>
    public double InterestScr => Math.Max(InterestUpLoss, InterestDownLoss);
    /// <summary>
    /// Chosen solely from IsActualAsset, so the label can never disagree with that flag.
    /// </summary>
    public string Representation => IsActualAsset ? "Actual asset" : "Synthetic exposure";
    public double AlvirioRatingScore { get; set; }
    public string Note { get; set; } = string.Empty;
    public double ModifiedDuration { get; set; }
    public double EffectiveDuration { get; set; }
    public double SpreadDuration { get; set; }
    public double ValuationSpread { get; set; }

    public string InvestmentKind { get; set; } = string.Empty;
    public string SpreadTreatment { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a missing value stays distinct from a ratio of 0, and CopyKind passes null
    /// through unchanged.
    /// </summary>
    public double? LoanToValue { get; set; }
    public string LoanSubtype { get; set; } = string.Empty;

    /// <summary>
    /// Copies the four properties that the object initializers in Scale and ScaleWeight leave out
    /// onto the new instance and returns that same instance, which lets each method stay a single
    /// expression. A property added to this class must be listed in both initializers or here;
    /// otherwise copies silently get its default.
    /// </summary>
    private FundLookThroughExposure CopyKind(FundLookThroughExposure x)
    {
        x.InvestmentKind = InvestmentKind;
        x.SpreadTreatment = SpreadTreatment;
        x.LoanToValue = LoanToValue;
        x.LoanSubtype = LoanSubtype;
        return x;
    }

    /// <summary>
    /// Returns a new instance with every size-like amount multiplied by amount, while Weight,
    /// ratings, durations, ValuationSpread and Note are copied as they are. Example: BaseValue 200,
    /// SpreadScr 6 and Weight 0.4 under Scale(0.25) become 50, 1.5 and 0.4. The source object is
    /// not modified.
    /// </summary>
    public FundLookThroughExposure Scale(double amount) => CopyKind(new FundLookThroughExposure
    {
        ReferenceId = ReferenceId,
        ReferenceName = ReferenceName,
        SourceMode = SourceMode,
        AssetClass = AssetClass,
        PropertyType = PropertyType,
        Issuer = Issuer,
        IssuerGroup = IssuerGroup,
        CicCode = CicCode,
        ConcentrationTreatment = ConcentrationTreatment,
        Currency = Currency,
        Weight = Weight,
        BaseValue = BaseValue * amount,
        InterestUpValue = InterestUpValue * amount,
        InterestDownValue = InterestDownValue * amount,
        SpreadScr = SpreadScr * amount,
        EquityType1Exposure = EquityType1Exposure * amount,
        EquityType2Exposure = EquityType2Exposure * amount,
        LongTermEquityEligibleExposure = LongTermEquityEligibleExposure * amount,
        LongTermEquityScr = LongTermEquityScr * amount,
        EquityType1Scr = EquityType1Scr * amount,
        EquityType2Scr = EquityType2Scr * amount,
        EquityScr = EquityScr * amount,
        PropertyScr = PropertyScr * amount,
        FxScrGross = FxScrGross * amount,
        CatastropheStressLoss = CatastropheStressLoss * amount,
        CatastropheModule = CatastropheModule,
        StandaloneMarketScr = StandaloneMarketScr * amount,
        IsActualAsset = IsActualAsset,
        AlvirioRating = AlvirioRating,
        Cqs = Cqs,
        AlvirioRatingScore = AlvirioRatingScore,
        RatingBand = RatingBand,
        ModifiedDuration = ModifiedDuration,
        EffectiveDuration = EffectiveDuration,
        SpreadDuration = SpreadDuration,
        ValuationSpread = ValuationSpread,
        Note = Note
    });

    /// <summary>
    /// Works like Scale, but Weight is multiplied too and Note gets the prefix and a "; " separator
    /// in front. Example: Weight 0.4, BaseValue 200 and Note "n" under ScaleWeight(0.5, "p") become
    /// 0.2, 100 and "p; n". An empty Note leaves "p; ", and repeated calls stack prefixes as "p2;
    /// p1; n".
    /// </summary>
    public FundLookThroughExposure ScaleWeight(double weight, string prefix) => CopyKind(new FundLookThroughExposure
    {
        ReferenceId = ReferenceId,
        ReferenceName = ReferenceName,
        SourceMode = SourceMode,
        AssetClass = AssetClass,
        PropertyType = PropertyType,
        Issuer = Issuer,
        IssuerGroup = IssuerGroup,
        CicCode = CicCode,
        ConcentrationTreatment = ConcentrationTreatment,
        Currency = Currency,
        Weight = Weight * weight,
        BaseValue = BaseValue * weight,
        InterestUpValue = InterestUpValue * weight,
        InterestDownValue = InterestDownValue * weight,
        SpreadScr = SpreadScr * weight,
        EquityType1Exposure = EquityType1Exposure * weight,
        EquityType2Exposure = EquityType2Exposure * weight,
        LongTermEquityEligibleExposure = LongTermEquityEligibleExposure * weight,
        LongTermEquityScr = LongTermEquityScr * weight,
        EquityType1Scr = EquityType1Scr * weight,
        EquityType2Scr = EquityType2Scr * weight,
        EquityScr = EquityScr * weight,
        PropertyScr = PropertyScr * weight,
        FxScrGross = FxScrGross * weight,
        CatastropheStressLoss = CatastropheStressLoss * weight,
        CatastropheModule = CatastropheModule,
        StandaloneMarketScr = StandaloneMarketScr * weight,
        IsActualAsset = IsActualAsset,
        AlvirioRating = AlvirioRating,
        Cqs = Cqs,
        AlvirioRatingScore = AlvirioRatingScore,
        RatingBand = RatingBand,
        ModifiedDuration = ModifiedDuration,
        EffectiveDuration = EffectiveDuration,
        SpreadDuration = SpreadDuration,
        ValuationSpread = ValuationSpread,
        Note = prefix + "; " + Note
    });
}

/// <summary>
/// A flat row of per-constituent figures with no logic. Unlike in FundLookThroughExposure, its
/// InterestUpLoss, InterestDownLoss and InterestScr are plain settable values, so they match
/// BaseValue only if the filler computes them that way. It also carries fund identifiers and a
/// ConcentrationScr that the exposure type lacks.
/// </summary>
public sealed class FundConstituentScrRow
{
    public string FundAssetId { get; set; } = string.Empty;
    public string FundId { get; set; } = string.Empty;
    public string FundName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string ReferenceId { get; set; } = string.Empty;
    public string ReferenceName { get; set; } = string.Empty;
    public string Representation { get; set; } = string.Empty;
    public string AssetClass { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string IssuerGroup { get; set; } = string.Empty;
    public string CicCode { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string CatastropheModule { get; set; } = string.Empty;
    public string AlvirioRating { get; set; } = "NR";
    public int Cqs { get; set; } = 9;
    public string RatingBand { get; set; } = "NR";
    public double Weight { get; set; }
    public double BaseValue { get; set; }
    public double InterestUpLoss { get; set; }
    public double InterestDownLoss { get; set; }
    public double InterestScr { get; set; }
    public double SpreadScr { get; set; }
    public double EquityType1Scr { get; set; }
    public double EquityType2Scr { get; set; }
    public double LongTermEquityEligibleExposure { get; set; }
    public double LongTermEquityScr { get; set; }
    public double EquityScr { get; set; }
    public double PropertyScr { get; set; }
    public double FxScrGross { get; set; }
    public double ConcentrationScr { get; set; }
    public double CatastropheStressLoss { get; set; }
    public double StandaloneMarketScr { get; set; }
    public string Note { get; set; } = string.Empty;
    public bool IsActualAsset { get; set; }
    public double AlvirioRatingScore { get; set; }
    public double ModifiedDuration { get; set; }
    public double EffectiveDuration { get; set; }
    public double ValuationSpread { get; set; }
}
