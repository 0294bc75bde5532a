/*
 * Holds one currency's asset, liability and derivative hedge positions, from which the net
 * exposure, the residual exposure and the hedge ratio are derived on every read.
 */
using System;
using System.Globalization;

namespace MimeNo.Models;

public sealed class CurrencyHedgeProfileRow
{
    public string Currency { get; set; } = string.Empty;
    public double PhysicalAssets { get; set; }
    public double FinancingAssets { get; set; }
    public double PhysicalLiabilities { get; set; }
    public double FinancingLiabilities { get; set; }
    public double NetPhysicalExposure => PhysicalAssets + FinancingAssets - PhysicalLiabilities - FinancingLiabilities;
    public double DerivativeHedgeExposure { get; set; }

    public double PhysicalAssetWeight { get; set; }
    public bool IsBaseCurrency { get; set; }
    /// <summary>
    /// Example: assets of 100 and liabilities of 20 give a net of 80, and a hedge of -60 leaves a
    /// residual of 20 and a HedgeRatio of 60/80, shown as 75.0% in the current culture's format.
    /// For the base currency, or a net within 1e-12 of zero, the display is "N/A".
    /// </summary>
    public double ResidualExposure => NetPhysicalExposure + DerivativeHedgeExposure;
    /// <summary>
    /// Ratio of existing derivative hedge notional to the currency's net physical exposure.
    /// </summary>
    public double? HedgeRatio =>
        IsBaseCurrency || Math.Abs(NetPhysicalExposure) <= 1e-12
            ? null
            : (-DerivativeHedgeExposure) / NetPhysicalExposure;

    public string HedgeRatioDisplay => HedgeRatio.HasValue
        ? HedgeRatio.Value.ToString("P1", CultureInfo.CurrentCulture)
        : "N/A";
}
