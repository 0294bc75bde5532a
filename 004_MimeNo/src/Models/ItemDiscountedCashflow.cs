/*
 * One scenario cash flow with its discounting and local PV.
 */
namespace MimeNo.Models;

public sealed record ItemDiscountedCashflow(
    string Scenario,
    string Currency,
    double TimeYears,
    double Amount,
    double DiscountRate,
    double DiscountFactor,
    double LocalPv);
