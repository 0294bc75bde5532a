/*
 * Groups one summary object with lists of asset, liability, derivative and securities-financing
 * result rows and two workpaper row lists. Every collection starts empty and non-null.
 */
using System.Collections.Generic;

namespace MimeNo.Models;

public sealed class BermudaBscrCalculationPackage
{
    /// <summary>
    /// The two workpaper lists have getters only, so callers add rows to them but cannot replace
    /// them, while the other lists can be swapped whole.
    /// </summary>
    public List<BermudaConcentrationWorkpaperRow> ConcentrationWorkpapers { get; } =
        new();

    public List<BermudaCashGroupWorkpaperRow> CashDiversificationGroups { get; } =
        new();

    public BermudaCalculationSummary Summary { get; set; } = new();

    public List<BermudaAssetChargeResult> Assets { get; set; } = new();

    public List<BermudaLiabilityChargeResult> Liabilities { get; set; } = new();

    public List<BermudaDerivativeChargeResult> Derivatives { get; set; } = new();

    public List<BermudaSftChargeResult> SecuritiesFinancingTransactions { get; set; } = new();
}
