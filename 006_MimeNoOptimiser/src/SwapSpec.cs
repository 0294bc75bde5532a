using System;
using System.Linq;

namespace MimeNo.Optimiser {
    /// <summary>
    /// Defines a candidate swap: its notional currency and limits, cashflow source, upfront payment and fee,
    /// together with the row of the source Excel sheet it was read from.
    /// </summary>
    public sealed record SwapSpec(
        string Id,
        bool Enabled,
        string Type,
        string NotionalCurrency,
        double MinimumNotional,
        double MaximumNotional,
        string CashflowSource,
        string UpfrontMode,
        double UpfrontPer100,
        double FeeBp,
        string Description,
        int ExcelRow
    );
}
