/*
 * An immutable record pairing a time in years with an amount.
 */
namespace MimeNo.Models;

public sealed record Cashflow(double TimeYears, double Amount);
