/*
 * Positional records for the matching adjustment view: a portfolio row of text columns kept
 * alongside its underlying result, and two request records that bundle a report with a basis, or
 * fundamental spread rows with a source string.
 */
using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.ViewModels;

/// <summary>
/// Every column except Result is a string, so the numeric values exist only in the Result object
/// that the row carries.
/// </summary>
public sealed record MatchingAdjustmentPortfolioRow(
    string Basis,
    string Portfolio,
    string Ma,
    string MaBeforeCap,
    string Spread,
    string FundamentalSpread,
    string HighlyPredictable,
    string BestEstimateAtRiskFree,
    string BestEstimateWithMa,
    string Benefit,
    string Cover,
    string Supplied,
    string SingleRate,
    string SpreadStressChange,
    string BestEstimateInSpreadStress,
    string SpreadStressOffset,
    string Assets,
    string Liabilities,
    string Notes,
    MatchingAdjustmentPortfolioResult Result);

public sealed record MatchingAdjustmentUseRequest(
    MatchingAdjustmentReport Report,
    string Basis);

public sealed record MatchingAdjustmentTableRequest(
    IReadOnlyList<FundamentalSpreadRow> Rows,
    string Source);
