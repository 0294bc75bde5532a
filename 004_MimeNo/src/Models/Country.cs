/*
 * Immutable record of a country's Name, Iso2 and Iso3, with value-based equality.
 */
namespace MimeNo.Models;

public sealed record Country(string Name, string Iso2, string Iso3);
