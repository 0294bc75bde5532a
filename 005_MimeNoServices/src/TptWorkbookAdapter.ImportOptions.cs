using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Kinds of market-data calibration the adapter distinguishes; adding a member means handling
    /// it wherever these kinds are switched on.
    /// </summary>
    internal enum CalibrationKind { Volatility, AtmStrikeAndVolatility, FraRate }
}

/// <summary>
/// Options controlling how a TPT workbook is imported.
/// </summary>
public sealed record TptImportOptions(
    bool Strict = false,
    double NavTolerance = 0.01,
    bool AcceptVersion6 = true);

/// <summary>
/// Snapshot of one import; NavDifference compares ImportedMarketValue with ReportedNav, and counts
/// after OutputPath default to zero so older callers still compile.
/// </summary>
public sealed record TptImportSummary(
    string AdapterVersion, string SourceVersion,
    string PortfolioId, string PortfolioName,
    DateTime? ValuationDate, string ReportingCurrency,
    int SourceHoldingRows, int AssetRows,
    int DerivativeSourceRows, int DerivativeContracts,
    IReadOnlyDictionary<string, int> DerivativeFamilyCounts,
    double AssetMarketValue, double DerivativeMarketValue, double ImportedMarketValue,
    double ReportedNav, double NavDifference, int WarningCount, string OutputPath,
    int ScrContributionLines = 0, string SourcePath = "",
    // Look-through acquisition counts, defaulted to zero.
    int FundReports = 0, int FundsLookedThrough = 0,
    int LookThroughHoldings = 0, int FundsOnAllocation = 0)
{
    /// <summary>True when the source version string starts with <c>V7</c>.</summary>
    public bool IsVersion7 => SourceVersion.StartsWith("V7", StringComparison.OrdinalIgnoreCase);

    /// <summary>The spreadsheet layout generation the workbook followed.</summary>
    public TptSourceLayout Source { get; init; }

    /// <summary>The workbook's regulatory SCR.</summary>
    public double ScrNav { get; init; }

    /// <summary>
    /// Alias of AssetRows, so both always report the same number.
    /// </summary>
    public int AssetCount => AssetRows;
    /// <summary>
    /// Alias of DerivativeContracts, counted per contract rather than per source row.
    /// </summary>
    public int DerivativeContractCount => DerivativeContracts;
}
