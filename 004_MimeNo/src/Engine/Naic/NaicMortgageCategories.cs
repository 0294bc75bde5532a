using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// The NAIC mortgage categories CM1–CM5, derived from debt service coverage and loan-to-value
/// using LR004 Figure 3 (standard commercial real estate) and Figure 4 (hotels and specialty
/// commercial).
/// </summary>
public static class NaicMortgageCategories
{
    // Mortgage type label for hotel and specialty commercial collateral.
    public const string HotelCollateral = "Commercial real estate — hotel / specialty";

    /// <summary>
    /// Returns the NAIC category CM1–CM5 for a direct loan mortgage, or null when the category
    /// cannot be derived from the loan's data.
    /// </summary>
    public static string? Derive(AssetInput asset, out string basis)
    {
        basis = string.Empty;
        // Without a positive collateral value or a finite LTV, no category is returned and basis
        // stays empty.
        if (!asset.IsDirectLoanMortgage || asset.LoanCollateralValue <= 0 || !double.IsFinite(asset.LoanLtv))
        {
            return null;
        }

        // A construction loan's DSC is taken as 1.00x (LR004 Note 4).
        var isConstruction = (asset.LoanSubtype ?? string.Empty).Contains("construction", StringComparison.OrdinalIgnoreCase);
        // The 1.00x is applied before the null check, so a construction loan is categorised even
        // when no coverage is recorded.
        var coverage = isConstruction ? 1.00 : asset.LoanDebtServiceCoverage;
        if (coverage is not { } actualDsc)
        {
            return null;
        }

        var isHotel = (asset.LoanCollateralType ?? string.Empty).Contains("hotel", StringComparison.OrdinalIgnoreCase);
        // Adding 1e-9 before flooring keeps a value stored just under a two-place figure from
        // dropping a cent, e.g. 1.15 * 100 = 114.99999999999999 would otherwise floor to 1.14.
        var dsc = Math.Floor(actualDsc * 100 + 1e-9) / 100;   // truncate DSC to two places
        // LTV is a fraction, so rounding is done in percent: 0.745 becomes 74.5, rounds away from
        // zero to 75, giving 0.75.
        var ltv = Math.Round(asset.LoanLtv * 100, MidpointRounding.AwayFromZero) / 100; // round LTV to nearest %

        var category = isHotel ? Hotel(dsc, ltv) : Standard(dsc, ltv);

        // Debt ranking ahead of the loan moves it to the next riskier category.
        var shifted = asset.LoanSeniorityResolved is "Second lien" or "Mezzanine / subordinated"
                      || (asset.LoanPriorRankingDebt is > 0);
        // Kept so the explanation can show the category before the shift.
        var unshifted = category;
        if (shifted)
        {
            // Capped at 5, so a CM5 loan behind other debt stays CM5.
            category = Math.Min(5, category + 1);
        }

        var culture = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point fixed whatever the host culture.
        basis = string.Create(culture, $"mortgage category CM{category} from debt service coverage {dsc:0.00}")
              + (isConstruction ? " (construction loan in balance, LR004 Note 4)" : string.Empty)
              + string.Create(culture, $" and loan-to-value {ltv * 100:0}%")
              + (asset.LoanPriorRankingDebt is > 0 ? " with the debt ranking ahead" : string.Empty)
              + (isHotel ? " (LR004 Figure 4, hotels and specialty commercial)" : " (LR004 Figure 3)")
              + (shifted
                 ? $"; behind other debt: CM{unshifted} moved to the next riskier category (Note 7)"
                 : string.Empty);

        // The returned text always matches the CM number in basis.
        return "CM" + category.ToString(culture);
    }

    // LR004 Figure 3, standard commercial real estate.
    internal static int Standard(double dsc, double ltv)
    {
        // The checks run in order and the first match wins; any pair not covered falls through to
        // 5.
        if (dsc >= 1.50 && ltv < 0.85) return 1;
        if (dsc is >= 0.95 and < 1.50 && ltv < 0.75) return 2;
        if (dsc is >= 1.15 and < 1.50 && ltv is >= 0.75 and < 1.00) return 2;
        if (dsc >= 1.50 && ltv is >= 0.85 and < 1.00) return 2;
        if (dsc >= 1.75 && ltv >= 1.00) return 2;
        if (dsc < 0.95 && ltv < 0.85) return 3;
        if (dsc is >= 0.95 and < 1.15 && ltv is >= 0.75 and < 1.00) return 3;
        if (dsc is >= 1.15 and < 1.75 && ltv >= 1.00) return 3;
        if (dsc < 0.95 && ltv is >= 0.85 and < 1.05) return 4;
        if (dsc is >= 0.95 and < 1.15 && ltv >= 1.00) return 4;
        return 5;
    }

    // LR004 Figure 4, hotels and specialty commercial.
    internal static int Hotel(double dsc, double ltv)
    {
        if (dsc >= 1.85 && ltv < 0.60) return 1;
        if (dsc is >= 1.45 and < 1.85 && ltv < 0.70) return 2;
        if (dsc >= 1.85 && ltv is >= 0.60 and < 1.15) return 2;
        if (dsc is >= 0.90 and < 1.45 && ltv < 0.80) return 3;
        if (dsc is >= 1.45 and < 1.85 && ltv >= 0.70) return 3;
        if (dsc >= 1.85 && ltv >= 1.15) return 3;
        if (dsc < 0.90 && ltv < 0.90) return 4;
        if (dsc is >= 0.90 and < 1.10 && ltv is >= 0.80 and < 0.90) return 4;
        if (dsc is >= 1.10 and < 1.45 && ltv >= 0.80) return 4;
        return 5;
    }
}
