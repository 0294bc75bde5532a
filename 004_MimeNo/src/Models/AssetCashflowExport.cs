/*
 * Export frequency and amount-basis choices; Daily and LocalCurrency are the zero defaults.
 */
using System.Text.Json.Serialization;
namespace MimeNo.Models;

public enum AssetCashflowExportFrequency
{
    Daily,
    Weekly,
    Monthly,
    Quarterly,
    Yearly,
}

public enum AssetCashflowAmountBasis
{
    LocalCurrency,
    ReportingCurrency,
}
