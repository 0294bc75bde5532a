/*
 * A mutable record of one period's projected asset cashflow: opening and closing principal, the
 * movements and losses between them, fees, option and trigger effects, and the coupon, index and
 * accrual figures behind the payment. It holds no logic; every property is a plain get/set with no
 * validation, so sums such as TotalCashflow agree with their parts only if the code that fills
 * them keeps them in step.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    /// <summary>Period-by-period valuation output for pooled alternative and structured asset facilities.</summary>
    public sealed class AssetCashflowDetail
    {
        public int Period { get; set; }
        /// <summary>
        /// Nullable, so a row can exist without a calendar date; TimeYears is a separate value and
        /// is not derived from it here.
        /// </summary>
        public DateTime? PaymentDate { get; set; }
        public double TimeYears { get; set; }
        public double OpeningPrincipal { get; set; }
        public double ScheduledAmortisation { get; set; }
        public double Prepayment { get; set; }
        public double DefaultPrincipal { get; set; }
        public double RecoveryCashflow { get; set; }
        public double UnrecoveredLoss { get; set; }
        public double PikAccrual { get; set; }
        public double ServicingFee { get; set; }
        public double CommitmentFee { get; set; }
        public double PrepaymentPenalty { get; set; }
        public bool StepUpApplied { get; set; }
        public double OptionRedemptionCashflow { get; set; }
        public double EmbeddedOptionCashflow { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, as do InflationIndexType and CouponNote, so
        /// a new row never holds a null string.
        /// </summary>
        public string OptionExercise { get; set; } = string.Empty;
        public double ReferenceCreditLoss { get; set; }
        public double CatastropheTriggerLoss { get; set; }
        public double ClosingPrincipal { get; set; }

        public double MarketSwapRate { get; set; }
        public double CouponRate { get; set; }
        public double CouponCashflow { get; set; }
        public double PrincipalCashflow { get; set; }
        public double TotalCashflow { get; set; }
        public double ReferenceIndex { get; set; }
        public double BaseReferenceIndex { get; set; }
        public double IndexRatio { get; set; }
        public string InflationIndexType { get; set; } = string.Empty;
        public double ProjectedInflationRate { get; set; }
        public double AccrualStartYears { get; set; }
        public double AccrualYears { get; set; }
        public double IndexRate { get; set; }
        public string CouponNote { get; set; } = string.Empty;
    }
}
