/*
 * Immutable records carrying TPT SCR reconciliation output: per-sub-module rows, per-line
 * differences, and a result holding both lists with NAV, currency, counts and a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Services;

public sealed record TptScrReconciliationRow(string SubModule, int ReportedLines, double TptAmount, double ModelAmount, double Difference, double DifferenceShareOfNav, string Status, string ModelBasis);
public sealed record TptScrLineDifference(string ModelId, string Name, string Cic, string SourceRows, string SubModule, double TptAmount, double ModelAmount, double Difference, string Status);
/// <summary>
/// ReviewCount recounts Portfolio on every access, matching Status "Review" case-sensitively; Lines
/// entries are ignored.
/// </summary>
public sealed record TptScrReconciliationResult(bool Reported, bool Calculated, double Nav, string Currency, int LinesWithContributions, int SourceLines, IReadOnlyList<TptScrReconciliationRow> Portfolio, IReadOnlyList<TptScrLineDifference> Lines, string Summary) { public int ReviewCount => Portfolio.Count(x => x.Status == "Review"); }
