/*
 * Declares two immutable records, SwaptionTerms and FraTerms, each pairing timing fields and an
 * optional rate with a Proxy flag and Note.
 */
using MimeNo.Core;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    internal sealed record SwaptionTerms(double ExpiryYears, double TenorYears, double? Strike, int PaymentFrequency, bool Proxy, string Note);
    internal sealed partial record FraTerms(double StartYears, double PeriodYears, double? ContractRate, bool Proxy, string Note);
}
