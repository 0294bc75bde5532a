/*
 * Declares a measure result and a builder option as records.
 */
namespace MimeNo.Optimiser;
using System.Text.Json;using ClosedXML.Excel;
public sealed record PortfolioMeasure(double? Value,string Explanation);
public sealed record BuilderChoice(string Code,string Label);
