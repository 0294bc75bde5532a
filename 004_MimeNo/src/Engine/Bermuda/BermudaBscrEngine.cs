/*
 * Turns an investment category name and a numeric rating into a market charge factor, either from
 * a rating-indexed table or as a fixed value, and returns null for categories it does not
 * recognise.
 */
namespace MimeNo.Engine.Bermuda;

public sealed partial class BermudaBscrEngine
{
    internal const string UnclassifiedCategory = "Unclassified — no BSCR market charge";
    internal const string DerivativeCounterpartyCategory = "Derivative counterparty";
    internal const string FinancingCounterpartyCategory = "Securities financing counterparty";

    /// <summary>Maps an investment category to a ratings-based SCR factor.</summary>
    public static double? FixedIncomeFactor(string? category, int rating)
    {
        // Out-of-range ratings are pinned to the ends of the tables, so 12 reads index 8 and -3
        // reads index 0.
        var r = Math.Clamp(rating, 0, 8);

        // A null category becomes empty, and whitespace is trimmed before matching, so " CMBS /
        // ABS " still matches.
        return (category ?? string.Empty).Trim() switch
        {
            "Cash and Cash Equivalents" => CashFactors[r],
            "Corporate & Sovereign Bonds" => CorporateFactors[r],
            "Residential Mortgage-Backed Securities" => RmbsFactors[Math.Max(1, r)],
            "CMBS / ABS" => AbsFactors[Math.Max(1, r)],
            "Insured / guaranteed mortgages" => 0.003,
            "Other residential mortgages" => 0.015,
            "Other commercial and farm mortgages" or "Collateral loans" or "Other loans" => 0.05,
            _ => null
        };
    }
}
