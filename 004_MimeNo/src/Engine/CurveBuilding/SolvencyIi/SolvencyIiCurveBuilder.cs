/*
 * Scope, cashflow and bond types, each written to JSON by member name through
 * JsonStringEnumConverter, so renaming a member changes the serialized text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScopeType
{
    Currency,
    Country
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CashflowType
{
    FixedIncomeAsset,
    Liability
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BondType
{
    Government,
    Corporate
}
