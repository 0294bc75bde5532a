/*
 * Two fixed valuation constants: a loss given default and a tenor in years.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public static class ProductValuationDefaults
{
    public const double CvaLossGivenDefault = 0.6;
    public const double DynamicLapseReferenceTenorYears = 10.0;
}
