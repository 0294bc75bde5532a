using System.Globalization;

namespace MimeNo.Engine
{
    /// <summary>
    /// One before/after measure of a regime comparison: a value before and
    /// after the rebalance. A missing image leaves the change undefined.
    /// </summary>
    public sealed record RegimeComparisonRow(string Regime, string Measure,
                                             double? Before, double? After,
                                             bool IsRatio)
    {
        /// <summary>
        /// Signed change — percentage points for a ratio, amount otherwise —
        /// or <c>null</c> when either image is missing.
        /// </summary>
        public double? Change => Before is null || After is null ? null : After.Value - Before.Value;

        /// <summary>
        /// Shows "n/a" when the before image is missing or not finite.
        /// </summary>
        public string BeforeDisplay => Format(Before);

        /// <summary>
        /// Shows "n/a" when the after image is missing or not finite.
        /// </summary>
        public string AfterDisplay => Format(After);

        /// <summary>
        /// Empty when either image is missing; otherwise always signed, e.g. a ratio move from 1.50
        /// to 1.62 shows "+12.0 pts" and an amount change of 2500 shows "+2,500".
        /// </summary>
        public string ChangeDisplay
        {
            get
            {
                if (Change is not { } change)
                    return "";
                return IsRatio
                    ? (change * 100).ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " pts"
                    : change.ToString("+#,##0;-#,##0;0", CultureInfo.CurrentCulture);
            }
        }

        private string Format(double? value)
        {
            // NaN and infinities show as "n/a" rather than as formatted text.
            if (value is not { } v || !double.IsFinite(v))
                return "n/a";
            // Ratios print as percentages with one decimal, e.g. 1.5 shows as 150.0%; amounts
            // print with group separators and no decimals.
            return IsRatio ? v.ToString("P1", CultureInfo.CurrentCulture) : v.ToString("N0", CultureInfo.CurrentCulture);
        }
    }
}
