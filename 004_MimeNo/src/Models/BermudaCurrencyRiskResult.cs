/*
 * Holds the output of a currency-risk calculation: per-line contributions, per-currency
 * workpapers, a proxy result and nullable totals. It also carries text for an unavailable reason,
 * a net-stress note and a preset valuation-basis description.
 */
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Models;

public sealed class BermudaCurrencyRiskResult
{
    public List<BermudaFxLineContribution> Lines { get; set; } = new();
    public List<BermudaFxCurrencyWorkpaper> Currencies { get; set; } = new();
    public BermudaBscrProxyResult Proxy { get; set; } = new();
    public double? NetStressBeforeProxy { get; set; }
    public double? AllocatedCapitalStress { get; set; }
    public double? CapitalAllocationAdjustment { get; set; }
    public double? FinalCapital { get; set; }
    /// <summary>
    /// True only when the proxy used its fallback factor and at least one currency has allocated
    /// capital above zero. A null or zero allocation does not count.
    /// </summary>
    public bool FallbackFactorUsed =>
        Proxy.UsesFallbackFactor &&
        Currencies.Any(x => x.AllocatedCapital is > 0d);
    public string UnavailableReason { get; set; } = string.Empty;
    public string NetStressNote { get; set; } = string.Empty;
    public string ValuationBasis { get; set; } =
        "Currency exposures: assets and liabilities at their reporting-currency base values; derivatives as signed linear currency exposures, with gains recognised only for risk-mitigating derivatives. Not full nonlinear FX derivative revaluation; funds keep their wrapper-currency representation. No management-action revaluation is applied.";
}
