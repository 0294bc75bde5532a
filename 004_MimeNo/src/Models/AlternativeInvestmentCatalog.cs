/*
 * Holds the fixed option lists for classifying alternative investments, plus three lookups built
 * on them. DefaultCicCode and DefaultWrapperType turn a subtype into a suggested reporting code
 * and wrapper. CicDescription turns a code into guidance text. The subtype lookups ignore case and
 * surrounding spaces. Null or unrecognised input gets a fallback value rather than an error.
 */
namespace MimeNo.Models;

public static class AlternativeInvestmentCatalog
{
    /// <summary>
    /// Upper-cased, these entries are the keys the two Default methods match on; "Other
    /// alternative" has no case of its own, so it gets the fallback "09" and "Direct security".
    /// </summary>
    public static readonly string[] SubTypes =
    {
        "Catastrophe bond / ILS", "Other insurance-linked security", "Direct private equity / co-investment",
        "Opaque hedge / alternative holding", "Direct commodity exposure", "Commodity-linked security / ETC", "Other alternative"
    };
    /// <summary>
    /// Each code DefaultCicCode can return is in this list, and every entry has its own text in
    /// CicDescription.
    /// </summary>
    public static readonly string[] CicCodes = { "09", "39", "46", "47", "56", "57", "58", "59", "66", "67", "68", "69" };
    public static readonly string[] WrapperTypes = { "Direct security", "Partnership / LP", "Physical / spot", "Exchange-traded certificate", "Opaque vehicle", "Other" };
    public static readonly string[] LiquidityTiers = { "Daily", "Weekly", "Monthly", "Quarterly", "Annual", "Locked / illiquid" };
    public static readonly string[] TriggerTypes = { "None", "Indemnity", "Industry loss index", "Modelled loss", "Parametric", "Parametric index", "Mortality", "Longevity", "Other" };
    public static readonly string[] Perils = { "None", "Windstorm", "Flood", "Earthquake", "Hail / subsidence", "Man-made motor liability", "Man-made fire / aviation / marine", "Pandemic / health", "Life catastrophe", "Other catastrophe" };
    public static readonly string[] CatastropheModules = { "None", "Non-life catastrophe", "Health catastrophe", "Life catastrophe", "Other / manual" };

    /// <summary>
    /// Input is trimmed and upper-cased before matching, so " catastrophe bond / ils " becomes
    /// "CATASTROPHE BOND / ILS" and gives "67". Null becomes an empty string and, like any unknown
    /// subtype, falls through to "09".
    /// </summary>
    public static string DefaultCicCode(string subtype) => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "CATASTROPHE BOND / ILS" => "67",
        "OTHER INSURANCE-LINKED SECURITY" => "69",
        "DIRECT PRIVATE EQUITY / CO-INVESTMENT" => "39",
        "OPAQUE HEDGE / ALTERNATIVE HOLDING" => "09",
        "DIRECT COMMODITY EXPOSURE" => "09",
        "COMMODITY-LINKED SECURITY / ETC" => "56",
        _ => "09"
    };

    /// <summary>
    /// Uses the same normalisation as DefaultCicCode, and results use the exact spelling from
    /// WrapperTypes. Both insurance-linked subtypes have no case here, so they get "Direct
    /// security", as do null and unknown input.
    /// </summary>
    public static string DefaultWrapperType(string subtype) => (subtype ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "DIRECT PRIVATE EQUITY / CO-INVESTMENT" => "Partnership / LP",
        "DIRECT COMMODITY EXPOSURE" => "Physical / spot",
        "COMMODITY-LINKED SECURITY / ETC" => "Exchange-traded certificate",
        "OPAQUE HEDGE / ALTERNATIVE HOLDING" => "Opaque vehicle",
        _ => "Direct security"
    };

    /// <summary>
    /// Only trims and does no case change, so a code given as "9" does not match "09". That input,
    /// and null, falls through to the general guidance text.
    /// </summary>
    public static string CicDescription(string cicCode) => (cicCode ?? string.Empty).Trim() switch
    {
        "09" => "CIC 09 — other investments. Use only where the position does not meet a more specific CIC category; document the legal form and reporting rationale.",
        "39" => "CIC 39 — other equity; appropriate for direct unlisted/private-equity holdings when no more specific equity CIC applies.",
        "46" => "CIC 46 — alternative fund, including hedge, relative-value, managed-futures or commodity strategies. Use Fund / CIU when a fund wrapper is recognised.",
        "47" => "CIC 47 — private-equity fund. Use Fund / CIU for the wrapper and look through where information is available.",
        "56" => "CIC 56 — structured note mainly exposed to commodity risk.",
        "57" => "CIC 57 — structured note mainly exposed to catastrophe/weather risk.",
        "58" => "CIC 58 — structured note mainly exposed to mortality risk.",
        "59" => "CIC 59 — other structured note.",
        "66" => "CIC 66 — collateralised security mainly exposed to commodity risk.",
        "67" => "CIC 67 — collateralised security mainly exposed to catastrophe/weather risk; commonly used for collateralised ILS/cat bonds.",
        "68" => "CIC 68 — collateralised security mainly exposed to mortality risk (a mortality or longevity bond).",
        "69" => "CIC 69 — other collateralised security.",
        _ => "Economic subtype and CIC reporting classification are separate. Select the reporting code supported by the legal form and underlying risk."
    };
}
