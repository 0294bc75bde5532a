/*
 * These nested helpers of SgRbcCalculation supply the tests, projections and running state that
 * the calculation's queries over fund, asset, liability and portfolio results rely on. Lambdas
 * exposes one shared instance and a large set of static delegate slots, each typed by what it
 * reads and returns. Its instance methods are one-line tests and formulas, such as a fund's
 * adjusted surplus or a capped PAD. Each scope class bundles the calculation with a few working
 * values so its methods can be handed out as delegates. No constructor sets any field, so callers
 * must fill each scope before invoking its methods.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    /// <summary>
    /// Stateless holder. None of the static delegate fields below has an initializer, so each is
    /// null until something assigns it, and invoking an unassigned one throws
    /// NullReferenceException.
    /// </summary>
    [Serializable]
    private sealed class Lambdas
    {
        /// <summary>
        /// Lambdas has no instance fields, so its instance methods depend only on their argument.
        /// One shared object can therefore back every delegate built from them.
        /// </summary>
        public static readonly Lambdas Instance = new Lambdas();
        
        public static Func<MimeNo.Models.AssetInput, string> AssetInputKey1;
        
        public static Func<MimeNo.Models.FundLookThroughExposure, double> LookThroughAmount1;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter1;
        
        public static Func<MimeNo.Models.AssetInput, string> AssetInputKey2;
        
        public static Func<MimeNo.Models.DerivativeInput, string> DerivativeInputKey;
        
        public static Func<MimeNo.Models.SecuritiesFinancingTransactionInput, string> SftInputKey;
        
        public static Func<MimeNo.Models.AssetResult, string> AssetResultKey;
        
        public static Func<MimeNo.Models.AssetInput, string> AssetInputKey3;
        
        public static Func<MimeNo.Models.FundLookThroughExposure, double> LookThroughAmount2;
        
        public static Func<MimeNo.Models.SgRbcDerivativeChargeResult, string> DerivativeChargeKey;
        
        public static Func<MimeNo.Models.SgRbcSftChargeResult, string> SftChargeKey;
        
        /// <summary>
        /// Entries pair a three-string key with three doubles. This is the same (double, double,
        /// double) shape that CurveScope.RatesAt returns as base, up and down rates.
        /// </summary>
        public static Func<System.Collections.Generic.KeyValuePair<System.ValueTuple<string, string, string>, System.ValueTuple<double, double, double>>, string> CurveEntryKey1;
        
        public static Func<System.Collections.Generic.KeyValuePair<System.ValueTuple<string, string, string>, System.ValueTuple<double, double, double>>, string> CurveEntryKey2;
        
        public static Func<System.Collections.Generic.KeyValuePair<System.ValueTuple<string, string, string>, System.ValueTuple<double, double, double>>, string> CurveEntryKey3;
        
        /// <summary>
        /// Returns a two-string value tuple. Value tuples compare element by element, so the pair
        /// works directly as a composite grouping or dictionary key.
        /// </summary>
        public static Func<MimeNo.Models.SgRbcCurrencyPositionResult, System.ValueTuple<string, string>> CurrencyPositionKey;
        
        public static Func<MimeNo.Models.SgRbcCurrencyPositionResult, bool> CurrencyPositionFilter1;
        
        public static Func<MimeNo.Models.SgRbcCurrencyPositionResult, double> CurrencyPositionAmount1;
        
        public static Func<MimeNo.Models.SgRbcCurrencyPositionResult, bool> CurrencyPositionFilter2;
        
        public static Func<MimeNo.Models.SgRbcCurrencyPositionResult, double> CurrencyPositionAmount2;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount1;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount2;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount1;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter1;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter2;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount3;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount2;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount3;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter2;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount4;
        
        public static Func<MimeNo.Models.DerivativeResult, string> DerivativeResultKey;
        
        public static Func<MimeNo.Models.SecuritiesFinancingTransactionResult, string> SftResultKey;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, string> AssetChargeKey1;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey1;
        
        /// <summary>
        /// A Comparison rather than a key selector: it returns a negative, zero or positive int and
        /// suits List.Sort, which sorts in place.
        /// </summary>
        public static System.Comparison<MimeNo.Models.SgRbcFundResult> FundResultOrder;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter3;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey2;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount5;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount6;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount7;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter4;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey3;
        
        /// <summary>
        /// Reads a group produced by grouping liability charge rows on a string key, so it runs
        /// after a GroupBy with a matching string selector.
        /// </summary>
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcLiabilityChargeResult>, string> LiabilityGroupKey;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount8;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcLiabilityChargeResult>, double> LiabilityGroupAmount;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter3;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter5;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter6;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, string> AssetChargeKey2;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, string> AssetGroupKey;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount4;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, double> AssetGroupAmount;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount5;
        
        public static Func<MimeNo.Models.SgRbcDerivativeChargeResult, double> DerivativeChargeAmount1;
        
        public static Func<MimeNo.Models.SgRbcSftChargeResult, double> SftChargeAmount1;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount9;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount10;
        
        public static Func<MimeNo.Models.SgRbcDerivativeChargeResult, double> DerivativeChargeAmount2;
        
        public static Func<MimeNo.Models.SgRbcSftChargeResult, double> SftChargeAmount2;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter1;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter2;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount1;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount2;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount3;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount4;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount5;
        
        public static Func<MimeNo.Models.AssetInput, string> AssetInputKey4;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, string> AssetChargeKey3;
        
        public static Func<string, int> TextRank1;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter4;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, bool> AssetGroupFilter1;
        
        public static Func<string, bool> TextFilter1;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter5;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, bool> AssetGroupFilter2;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, bool> AssetGroupFilter3;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter6;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcAssetChargeResult>, bool> AssetGroupFilter4;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter7;
        
        /// <summary>
        /// Reads entries of the same string-to-triple shape that
        /// UnitConcentrationScope.BelongsToUnit filters by its "unit|" key prefix.
        /// </summary>
        public static Func<System.Collections.Generic.KeyValuePair<string, System.ValueTuple<double, double, double>>, double> BucketAmount;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter8;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter9;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter7;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount11;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter10;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter11;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter12;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter13;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter14;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, string> AssetChargeKey4;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount6;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount7;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, int> AssetChargeRank;
        
        public static Func<MimeNo.Models.SgRbcAssetLineInput, string> AssetLineKey;
        
        public static Func<MimeNo.Models.SgRbcLiabilityLineInput, string> LiabilityLineKey;
        
        public static Func<MimeNo.Models.SgRbcOtherLiabilityLineInput, string> OtherLiabilityLineKey;
        
        public static Func<MimeNo.Models.SgRbcTradeLineInput, string> TradeLineKey;
        
        public static Func<SgRbcCalculation.PortfolioState, int> PortfolioCount1;
        
        public static Func<SgRbcCalculation.PortfolioState, int> PortfolioCount2;
        
        public static Func<SgRbcCalculation.PortfolioState, string> PortfolioKey1;
        
        public static Func<SgRbcLiabilityProfile, bool> ProfileFilter1;
        
        public static Func<SgRbcLiabilityProfile, bool> ProfileFilter2;
        
        public static Func<SgRbcLiabilityProfile, bool> ProfileFilter3;
        
        public static Func<SgRbcLiabilityProfile, string> ProfileKey;
        
        public static Func<SgRbcCalculation.PortfolioState, string> PortfolioKey2;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount1;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount2;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount3;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount4;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount5;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount6;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount7;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount8;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount9;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount10;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount11;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount12;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount13;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount14;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount15;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount8;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount12;
        
        public static Func<SgRbcCalculation.PortfolioState, string> PortfolioKey3;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey4;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, string> AssetChargeKey5;
        
        public static Func<string, int> TextRank2;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount13;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount14;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount15;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount16;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount17;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount18;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter3;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter4;
        
        public static Func<MimeNo.Models.SgRbcPortfolioResult, double> PortfolioResultAmount;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount6;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount7;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter5;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount8;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter6;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount9;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter7;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter8;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter9;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter10;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter11;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter12;
        
        public static Func<MimeNo.Models.SgRbcFundResult, double> FundResultAmount10;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter13;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter14;
        
        public static Func<MimeNo.Models.CanadaCoverageIssue, bool> CoverageIssueFilter;
        
        public static Func<MimeNo.Models.SgRbcFundResult, bool> FundResultFilter15;
        
        public static Func<MimeNo.Models.LiabilityResult, string> LiabilityResultKey;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter15;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter8;
        
        public static Func<SgRbcCalculation.PortfolioState, bool> PortfolioFilter1;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter9;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter10;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter11;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount19;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount20;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount21;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter12;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount22;
        
        public static Func<SgRbcCalculation.PortfolioState, bool> PortfolioFilter2;
        
        public static Func<double, double> ValueTransform;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter13;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter14;
        
        /// <summary>
        /// A three-string tuple key. It lets liability rows be grouped on three fields at once, and
        /// LiabilityTripleGroupCount below reads the resulting groups.
        /// </summary>
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, System.ValueTuple<string, string, string>> LiabilityChargeGroupKey;
        
        public static Func<System.Linq.IGrouping<System.ValueTuple<string, string, string>, MimeNo.Models.SgRbcLiabilityChargeResult>, int> LiabilityTripleGroupCount;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey5;
        
        public static Func<System.Linq.IGrouping<string, MimeNo.Models.SgRbcLiabilityChargeResult>, int> LiabilityGroupCount;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter15;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount16;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount17;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount18;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter16;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount19;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter17;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount20;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter18;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey6;
        
        public static Func<MimeNo.Models.SgRbcGeneralRiskResult, double> GeneralRiskAmount1;
        
        public static Func<MimeNo.Models.SgRbcGeneralRiskResult, double> GeneralRiskAmount2;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount23;
        
        public static Func<SgRbcCalculation.PortfolioState, double> PortfolioAmount24;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount9;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter16;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount10;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter19;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, string> LiabilityChargeKey7;
        
        /// <summary>
        /// Picks the input half out of a pair that joins a LiabilityInput with its charge result.
        /// </summary>
        public static Func<System.ValueTuple<MimeNo.Models.LiabilityInput, MimeNo.Models.SgRbcLiabilityChargeResult>, MimeNo.Models.LiabilityInput> PairedLiabilityInput;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter20;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter21;
        
        public static Func<string, bool> TextFilter2;
        
        public static Func<string, string> TextTransform;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter22;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, System.ValueTuple<string, string>> LiabilityChargePairKey;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter17;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount11;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter18;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount12;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, bool> AssetChargeFilter19;
        
        public static Func<MimeNo.Models.SgRbcAssetChargeResult, double> AssetChargeAmount13;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, bool> LiabilityChargeFilter23;
        
        public static Func<MimeNo.Models.SgRbcLiabilityChargeResult, double> LiabilityChargeAmount21;
        
        /// <summary>
        /// A public parameterless constructor, used by the Instance initializer above.
        /// </summary>
        public Lambdas() {
        }
        internal bool IsMeetingPcr(MimeNo.Models.SgRbcFundResult x) {
            return x.MeetsPcr;
        }
        internal bool IsMeetingMcr(MimeNo.Models.SgRbcFundResult x) {
            return x.MeetsMcr;
        }
        /// <summary>
        /// Exact, case-sensitive text match. Only the literal "Outside the insurance funds" is
        /// excluded, so any other spelling or casing counts as an insurance fund.
        /// </summary>
        internal bool IsInsuranceFund(MimeNo.Models.SgRbcFundResult x) {
            return x.Fund != "Outside the insurance funds";
        }
        /// <summary>
        /// Subtracts all three adjustments from surplus as signed values. For example, surplus 100
        /// with adjustments 10, 5 and 3 gives 82. A negative adjustment raises the result.
        /// </summary>
        internal double AdjustedSurplus(MimeNo.Models.SgRbcFundResult x) {
            return x.Surplus - x.ReinsuranceAdjustment - x.FinancialResourceAdjustment -
                x.AssetConcentrationAdjustment;
        }
        /// <summary>
        /// Differs from !IsMeetingPcr: funds with no solvency ratio are never reported as below
        /// PCR, even when MeetsPcr is false.
        /// </summary>
        internal bool IsBelowPcr(MimeNo.Models.SgRbcFundResult x) {
            return x.FundSolvencyRatio.HasValue && !x.MeetsPcr;
        }
        /// <summary>
        /// The 1e-9 tolerance keeps rounding residue such as -1e-12 from counting as a deficit,
        /// while -0.5 counts. The fund outside the insurance funds is never flagged.
        /// </summary>
        internal bool HasFundDeficit(MimeNo.Models.SgRbcFundResult x) {
            return x.Fund != "Outside the insurance funds" && x.Surplus < -0.000000001;
        }
        /// <summary>
        /// Case-sensitive: a severity of "warning" or "WARNING" does not match.
        /// </summary>
        internal bool IsWarning(MimeNo.Models.CanadaCoverageIssue x) {
            return x.Severity == "Warning";
        }
        internal string LiabilityId(MimeNo.Models.LiabilityResult x) {
            return x.Id;
        }
        /// <summary>
        /// The same category literal is excluded in UnitConcentrationScope.IsEligibleAsset. Both
        /// must change together if the category text changes.
        /// </summary>
        internal bool IsReinsurersShare(MimeNo.Models.SgRbcAssetChargeResult x) {
            return x.Category == "Reinsurers' share of policy liabilities";
        }
        /// <summary>
        /// Both conditions must hold. A row of kind "Other liability" is excluded even when its
        /// business is "Life".
        /// </summary>
        internal bool IsLifePolicyLiability(MimeNo.Models.SgRbcLiabilityChargeResult x) {
            return x.LiabilityKind != "Other liability" && x.Business == "Life";
        }
        /// <summary>
        /// Strictly positive: zero or a negative count yields false.
        /// </summary>
        internal bool HasLifeBlocks(SgRbcCalculation.PortfolioState x) {
            return x.LifeBlocks > 0;
        }
        /// <summary>
        /// The three lapse tests compare exact, case-sensitive strings. A row whose direction is
        /// null or any other text matches none of them.
        /// </summary>
        internal bool IsLapseUp(MimeNo.Models.SgRbcLiabilityChargeResult x) {
            return x.LapseDirection == "Up";
        }
        internal bool IsLapseDown(MimeNo.Models.SgRbcLiabilityChargeResult x) {
            return x.LapseDirection == "Down";
        }
        internal bool IsMassLapse(MimeNo.Models.SgRbcLiabilityChargeResult x) {
            return x.LapseDirection == "Mass lapse";
        }
        internal double LifeUndiversified(SgRbcCalculation.PortfolioState x) {
            return x.LifeUndiversified;
        }
        internal double LifeDiversified(SgRbcCalculation.PortfolioState x) {
            return x.LifeDiversified;
        }
        /// <summary>
        /// Takes the smaller of PAD and the diversified life amount. For example, PAD 12 with
        /// diversified 10 gives 10, and PAD 8 gives 8. A negative diversified amount also yields a
        /// negative result.
        /// </summary>
        internal double CappedPad(SgRbcCalculation.PortfolioState x) {
            return Math.Min(x.Pad, x.LifeDiversified);
        }
        internal double PolicyLiabilityRisk(SgRbcCalculation.PortfolioState x) {
            return x.PolicyLiabilityRisk;
        }
        /// <summary>
        /// Strictly positive, so a zero risk gives false just as a negative one does.
        /// </summary>
        internal bool HasPolicyLiabilityRisk(SgRbcCalculation.PortfolioState x) {
            return x.PolicyLiabilityRisk > 0.0;
        }
    }
    
    /// <summary>
    /// Holds the calculation, the name of the main adjusted fund and per-fund amount maps. Its
    /// methods can then be bound as delegates over SgRbcFundResult while capital lines are built.
    /// The order field is the running line number and starts at 0.
    /// </summary>
    private sealed class CapitalLineScope
    {
        public SgRbcCalculation calculation;
        
        /// <summary>
        /// Compared with exact, case-sensitive equality in IsMeetingMainAdjustedFund.
        /// </summary>
        public string mainAdjusted;
        
        /// <summary>
        /// Keyed by fund name. A fund absent from the map reads as 0.0 through GetValueOrDefault.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, double> ngbByFund;
        
        public System.Collections.Generic.Dictionary<string, double> negativeByFund;
        
        public int order;
        public CapitalLineScope() {
        }
        /// <summary>
        /// Clamps the catalogued item amount at zero. Item -20 gives 0 and item 15 gives 15.
        /// </summary>
        internal double PositiveItem(string key)
        {
            return Math.Max(0.0, calculation.Item(key));
        }
        internal bool IsMainAdjustedFund(MimeNo.Models.SgRbcFundResult x)
        {
            return x.Fund == mainAdjusted;
        }
        /// <summary>
        /// Missing funds yield 0.0 instead of throwing. The map must be assigned first, and a null
        /// Fund key throws ArgumentNullException from the dictionary.
        /// </summary>
        internal double NgbForFund(MimeNo.Models.SgRbcFundResult x)
        {
            return ngbByFund.GetValueOrDefault(x.Fund);
        }
        internal double NegativeForFund(MimeNo.Models.SgRbcFundResult x)
        {
            return negativeByFund.GetValueOrDefault(x.Fund);
        }
        /// <summary>
        /// Appends to the calculation's CapitalLines output. Numbering comes from this scope's own
        /// counter, not from the list's length, so each scope object keeps its own sequence.
        /// </summary>
        internal void AddStep(string id, string text, string tier, double amount, string source)
        {
            // The Order value increments before each line is added, so lines are numbered from 1
            // in the sequence AddStep is called.
            calculation._out.CapitalLines.Add(
                new MimeNo.Models.CanadaCapitalLineResult
                {
                    Order = ++order,
                    LineId = id,
                    Line = text,
                    Tier = tier,
                    Amount = amount,
                    Source = source
                });
        }
    }
    
    /// <summary>
    /// Shared state for concentration checks. It holds asset inputs by id, a floor amount, a
    /// running row counter for concentration results and the filters used to pick asset sets.
    /// UnitConcentrationScope instances point back to it.
    /// </summary>
    private sealed class ConcentrationScope
    {
        /// <summary>
        /// Floor for share-based limits. In ApplyLimit the limit is max(share × base, minimum)
        /// unless an absolute limit is given.
        /// </summary>
        public double minimum;
        
        public SgRbcCalculation calculation;
        
        public int order;
        
        /// <summary>
        /// Keyed by asset id and looked up with each charge row's AssetId. Rows with no matching
        /// entry fall back to the defaults each method returns.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, MimeNo.Models.AssetInput> inputs;
        
        public Func<MimeNo.Models.SgRbcAssetChargeResult, string> issuerOf;
        
        public Func<MimeNo.Models.SgRbcAssetChargeResult, bool> firstFilter;
        
        public Func<MimeNo.Models.SgRbcAssetChargeResult, bool> secondFilter;
        
        public Func<MimeNo.Models.SgRbcAssetChargeResult, bool> thirdFilter;
        public ConcentrationScope() {
        }
        /// <summary>
        /// Prefers the trimmed IssuerGroup, then the trimmed Issuer, then the empty string. For
        /// example, IssuerGroup " G1 " gives "G1", and a blank group with Issuer " X " gives "X".
        /// Unknown assets and assets with no issuer all return the empty string, so grouping on
        /// this value pools them under one key.
        /// </summary>
        internal string IssuerOf(MimeNo.Models.SgRbcAssetChargeResult r)
        {
            MimeNo.Models.AssetInput input;
            if (!inputs.TryGetValue(r.AssetId, out input))
            {
                return string.Empty;
            }
            return string.IsNullOrWhiteSpace(input.IssuerGroup)
                ? (input.Issuer ?? string.Empty).Trim()
                : input.IssuerGroup.Trim();
        }
        /// <summary>
        /// An asset counts as unlisted in any of three cases: its code is four characters starting
        /// with "XL" or "XT" after trimming and upper-casing, its name contains "unlisted" or
        /// "private", or its class is "Alternative / ILS". Because &amp;&amp; binds tighter than
        /// ||, the length check applies only to the code test. For example, "xl12" becomes "XL12"
        /// and matches. A null Name concatenates as empty, so it does not throw. Unknown assets
        /// return false.
        /// </summary>
        internal bool IsUnlisted(MimeNo.Models.SgRbcAssetChargeResult r)
        {
            MimeNo.Models.AssetInput input;
            if (!inputs.TryGetValue(r.AssetId, out input))
            {
                return false;
            }
            string ic = (input.EffectiveCicCode ?? string.Empty).Trim().ToUpperInvariant();
            string nm = (" " + input.Name + " ").ToLowerInvariant();
            return ic.Length == 4 && (ic.StartsWith("XL", StringComparison.Ordinal) ||
                ic.StartsWith("XT", StringComparison.Ordinal)) ||
                nm.Contains("unlisted", StringComparison.Ordinal) ||
                nm.Contains("private", StringComparison.Ordinal) ||
                string.Equals(input.AssetClass, "Alternative / ILS",
                StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads the calculation's asset line inputs rather than this scope's inputs map. The raw
        /// type is normalised through SgRbcItemCatalog, and a missing line gives the empty string.
        /// </summary>
        internal string CounterpartyTypeOf(MimeNo.Models.SgRbcAssetChargeResult x)
        {
            MimeNo.Models.SgRbcAssetLineInput line;
            return calculation._assetLines.TryGetValue(x.AssetId, out line)
                ? MimeNo.Models.SgRbcItemCatalog.NormalizeCounterpartyType(line.CounterpartyType)
                : string.Empty;
        }
        /// <summary>
        /// Pure negation, so an asset with no input entry counts as listed.
        /// </summary>
        internal bool IsListed(MimeNo.Models.SgRbcAssetChargeResult x)
        {
            return !IsUnlisted(x);
        }
        /// <summary>
        /// Requires category exactly "Loan", an input entry, and a collateral type containing
        /// "none" or "unsecured" in any case. For example, "Unsecured" and "None" match, while
        /// "Secured" and a null type do not. The substring test also matches longer words
        /// containing "none".
        /// </summary>
        internal bool IsUnsecuredLoan(MimeNo.Models.SgRbcAssetChargeResult x)
        {
            MimeNo.Models.AssetInput input;
            return x.Category == "Loan" && inputs.TryGetValue(x.AssetId, out input) &&
                ((input.LoanCollateralType ?? string.Empty).Contains("none", StringComparison.OrdinalIgnoreCase) ||
                (input.LoanCollateralType ?? string.Empty).Contains("unsecured", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Case-insensitive, so "sgd" equals "SGD" and is not foreign. A null currency against a
        /// non-null home currency counts as foreign.
        /// </summary>
        internal bool IsForeignCurrency(MimeNo.Models.SgRbcAssetChargeResult x)
        {
            return !string.Equals(x.Currency, calculation._home, StringComparison.OrdinalIgnoreCase);
        }
    }
    
    /// <summary>
    /// Applies limits for one fund, the unit. Rows are added through the shared ConcentrationScope,
    /// so their Order values continue one sequence across all units rather than restarting per
    /// fund.
    /// </summary>
    private sealed class UnitConcentrationScope
    {
        public string unit;
        
        public SgRbcCalculation.ConcentrationScope scope;
        public UnitConcentrationScope() {
        }
        /// <summary>
        /// Keeps assets of this fund only. It drops reinsurers' share rows, non-positive balance
        /// sheet values and rows whose unit reserve share is 1 or more.
        /// </summary>
        internal bool IsEligibleAsset(MimeNo.Models.SgRbcAssetChargeResult x)
        {
            return x.Fund == unit && x.Category != "Reinsurers' share of policy liabilities" &&
                x.BalanceSheetValue > 0.0 && x.UnitReserveShare < 1.0;
        }
        /// <summary>
        /// Compares the set's total currency exposure with a limit and records any excess. With
        /// base 200, share 0.1 and minimum 5, the limit is 20. An exposure of 30 then gives an
        /// excess of 10, and an asset exposed 12 is allocated 10 × 12 / 30 = 4. The allocation
        /// keeps the larger of the existing and new values, so overlapping limits on one asset do
        /// not add up. The tuple is passed by ref, so the caller sees allocation changes.
        /// </summary>
        internal void ApplyLimit(string label, string subject, System.Collections.Generic.List<MimeNo.Models.SgRbcAssetChargeResult> set, double share, string note, double? absolute, ref (double baseValue, System.Collections.Generic.Dictionary<string, double> allocation) a)
        {
            // An empty set returns before any division by the exposure total and records no row.
            if (set.Count == 0)
            {
                return;
            }
            double exposure = set.Sum(SgRbcCalculation.AssetCurrencyExposure);
            double limit = absolute ?? Math.Max(share * a.baseValue, scope.minimum);
            double excess = Math.Max(0.0, exposure - limit);
            // Excesses within 1e-9 of zero are treated as none, so no allocation or result row is
            // produced.
            if (excess <= 0.000000001)
            {
                return;
            }

            foreach (MimeNo.Models.SgRbcAssetChargeResult r in set)
            {
                a.allocation[r.AssetId] = Math.Max(
                    a.allocation.GetValueOrDefault(r.AssetId),
                    excess * SgRbcCalculation.AssetCurrencyExposure(r) / exposure);
            }

            // LimitShare is reported as 0 when an absolute limit was used. A non-empty note passes
            // through unchanged. Otherwise the floor text appears only when the floor set the
            // limit, for example base 40 × share 0.1 = 4, which is below a minimum of 5.
            scope.calculation._out.Concentrations.Add(
                new MimeNo.Models.SgRbcConcentrationResult
                {
                    Order = ++scope.order,
                    Fund = unit,
                    Limit = label,
                    Subject = subject,
                    Base = a.baseValue,
                    LimitShare = absolute.HasValue ? 0.0 : share,
                    LimitAmount = limit,
                    Exposure = exposure,
                    Excess = excess,
                    Note = note.Length > 0 ? note :
                        (!absolute.HasValue && limit <= scope.minimum + 0.000000001 &&
                        share * a.baseValue < scope.minimum
                            ? "The $5 million floor applies (paragraph 17B)."
                            : string.Empty)
                });
        }
        /// <summary>
        /// The "|" separator keeps prefixes exact. Key "A|x" belongs to unit "A", but "AB|x" does
        /// not.
        /// </summary>
        internal bool BelongsToUnit(System.Collections.Generic.KeyValuePair<string, System.ValueTuple<double, double, double>> x)
        {
            return x.Key.StartsWith(unit + "|", StringComparison.Ordinal);
        }
    }
    
    /// <summary>
    /// Holds one portfolio's state so a liability row filter can be bound to it.
    /// </summary>
    private sealed class PortfolioScope
    {
        public SgRbcCalculation.PortfolioState p;
        public PortfolioScope() {
        }
        /// <summary>
        /// Both fund and portfolio must match, so the same portfolio name in two funds stays
        /// separate.
        /// </summary>
        internal bool IsInPortfolio(MimeNo.Models.SgRbcLiabilityChargeResult x)
        {
            return x.Fund == p.Fund && x.Portfolio == p.Portfolio;
        }
    }
    
    /// <summary>
    /// Working values for stressing one liability: the input, model kind, discount rate, baseline
    /// projection, scaling factor k and first/later year adjustments. The calculation supplies the
    /// run and book used by the projection and factors.
    /// </summary>
    private sealed class LiabilityStressScope
    {
        public SgRbcCalculation calculation;
        
        public MimeNo.Models.LiabilityInput l;
        
        public MimeNo.Engine.Canada.LicatModelKind kind;
        
        public double rate;
        
        public MimeNo.Engine.Canada.LicatProjection baseline;
        
        public double k;
        
        public double first;
        
        public double later;
        public LiabilityStressScope() {
        }
        /// <summary>
        /// Projects the liability under the shock with the same kind and rate, subtracts the
        /// baseline present value and scales by k, floored at zero. For example, baseline 1000,
        /// shocked 1060 and k 0.5 give 30, while shocked 980 gives 0. The difference only reflects
        /// the shock if the baseline used the same l, kind and rate.
        /// </summary>
        internal double StressCharge(MimeNo.Engine.Canada.LicatShock shock)
        {
            return Math.Max(0.0,
                (MimeNo.Engine.Canada.LicatLiabilityModel.Project(calculation._run, l, kind, shock,
                rate, true).PresentValue - baseline.PresentValue) * k);
        }
        /// <summary>
        /// The result does not vary with a. Every age gets 1 plus the book's mortality factor, so a
        /// factor of 0.15 gives 1.15.
        /// </summary>
        internal double MortalityFactor(int a)
        {
            return (1.0 + SgRbcFactors.Mortality(calculation._book).Value);
        }
        /// <summary>
        /// One minus the book's longevity factor, floored at zero. A factor of 0.2 gives 0.8, and
        /// any factor above 1 gives 0.
        /// </summary>
        internal double LongevityFactor(int a)
        {
            return Math.Max(0.0, 1.0 - SgRbcFactors.Longevity(calculation._book).Value);
        }
        /// <summary>
        /// Year 0 and negative years use first, and every later year uses later. With first 0.5 and
        /// later 0.25, year 0 gives 1.5 and year 3 gives 1.25.
        /// </summary>
        internal double YearFactor(int y)
        {
            return y <= 0 ? 1.0 + first : 1.0 + later;
        }
    }
    
    private sealed partial class CurveScope
    {
        /// <summary>
        /// Curves are always looked up under the regime name "SGRBC" with the currency normalised
        /// through NormalizeCurrency.
        /// </summary>
        public MimeNo.Models.RegimeCurveSet curves;
        
        public SgRbcCalculation calculation;
        
        /// <summary>
        /// Keyed by liability Id, which HasRow checks.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, MimeNo.Models.SgRbcLiabilityChargeResult> rows;
        public CurveScope() {
        }
        /// <summary>
        /// Returns the curve found for the currency and type, or null when the set has none.
        /// </summary>
        internal Func<double, double> CurveFor(string ccy, string type)
        {
            return curves.Curve("SGRBC", SgRbcCalculation.NormalizeCurrency(ccy), type);
        }
        /// <summary>
        /// Base rate comes from the risk-free curve if present, otherwise from rf, which must then
        /// be non-null. Adverse curves are looked up only when a risk-free curve exists. If both
        /// are found, their values are used as-is. Otherwise each missing side falls back to
        /// SgRbcFactors.StressedRate on the base rate, with true for up and false for down. Without
        /// a risk-free curve, both sides always come from the factors.
        /// </summary>
        internal System.ValueTuple<double, double, double> RatesAt(string ccy, double t, Func<double, double> rf)
        {
            Func<double, double> riskFree = CurveFor(ccy, "RiskFree");
            double baseRate = (riskFree ?? rf)(t);
            Func<double, double> up = riskFree == null ? null : CurveFor(ccy, "AdverseUp");
            Func<double, double> down = riskFree == null ? null : CurveFor(ccy, "AdverseDown");
            return up != null && down != null
                ? new System.ValueTuple<double, double, double>(baseRate, up(t), down(t))
                : new System.ValueTuple<double, double, double>(baseRate, up?.Invoke(t) ?? SgRbcFactors.StressedRate(calculation._book, baseRate, t, true), down?.Invoke(t) ?? SgRbcFactors.StressedRate(calculation._book, baseRate, t, false));
        }
        /// <summary>
        /// Uses the same regime and currency normalisation as CurveFor, so it agrees with RatesAt
        /// on whether curve rates or the rf fallback apply.
        /// </summary>
        internal bool HasRiskFreeCurve(string ccy)
        {
            return curves.Curve("SGRBC", SgRbcCalculation.NormalizeCurrency(ccy), "RiskFree") != null;
        }
        /// <summary>
        /// Matches on the liability's Id only, so two inputs sharing an Id are treated as the same
        /// row.
        /// </summary>
        internal bool HasRow(MimeNo.Models.LiabilityInput l)
        {
            return rows.ContainsKey(l.Id);
        }
    }
}
