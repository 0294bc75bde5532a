/*
 * Declares the input-error exception and the positional records for assets, return views and dated
 * cashflows used across the study.
 */
using System;

namespace MimeNo.Bratedor;

public sealed class InputException : Exception
{
    public InputException(string message) : base(message) { }
}

/// <summary>
/// Kind "cash" excludes an asset from the diversification solve, and Minimum and Maximum presumably
/// bound its weight.
/// </summary>
public sealed record Asset(
    string Id,
    string Label,
    string Kind,
    string Currency,
    double Yield,
    double SpreadDuration,
    double Convexity,
    double EquityBeta,
    double Prior,
    double Minimum,
    double Maximum,
    double Reference,
    double[] Krd,
    double ForecastError);

public sealed record View(string AssetId, int Month, double AnnualLogReturn, double Confidence);
public sealed record Cashflow(int Month, double Amount, bool Indexed);
