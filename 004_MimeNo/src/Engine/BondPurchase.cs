namespace MimeNo.Engine
{
    /// <summary>
    /// One proposed bond purchase for the deficit-funding pass.
    /// </summary>
    public sealed class BondPurchase
    {
        /// <summary>Asset identifier.</summary>
        public required string Id { get; init; }

        /// <summary>Descriptive name.</summary>
        public required string Name { get; init; }

        /// <summary>
        /// Required, so a purchase cannot be created without naming the currency its notional is
        /// held in.
        /// </summary>
        public required string Currency { get; init; }

        /// <summary>
        /// Defaults to empty rather than null, so callers can read it without a null check.
        /// </summary>
        public string Issuer { get; init; } = "";

        /// <summary>
        /// Empty by default, like Issuer, when no group is given.
        /// </summary>
        public string IssuerGroup { get; init; } = "";

        /// <summary>The instrument class.</summary>
        public string AssetClass { get; init; } = "Corporate bond";

        /// <summary>
        /// Left empty unless the caller supplies a code.
        /// </summary>
        public string CicCode { get; init; } = "";

        /// <summary>Notional.</summary>
        public double Notional { get; init; }

        /// <summary>Price per 100 nominal (default: par, 100).</summary>
        public double DirtyPricePer100 { get; init; } = 100;

        /// <summary>Date of issue, when known.</summary>
        public DateTime? IssueDate { get; init; }

        /// <summary>Maturity date.</summary>
        public DateTime MaturityDate { get; init; }

        /// <summary>
        /// Coupon rate as a fraction (0.035 = 3.5%).
        /// </summary>
        public double CouponRate { get; init; }

        /// <summary>Coupon payments per year.</summary>
        public int CouponFrequency { get; init; } = 1;

        /// <summary>The instrument's credit rating.</summary>
        public string Rating { get; init; } = "NR";
    }
}
