/*
 * One scenario payment component, discounted, with its reporting FX rate.
 */
namespace MimeNo.Models;

public sealed record ItemValuationPayment(
    string Scenario,
    string Component,
    string Currency,
    double TimeYears,
    double Amount,
    double DiscountRate,
    double DiscountFactor,
    double LocalPv,
    double ReportingFx);
