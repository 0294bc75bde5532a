/*
 * Holds one calculation run's output: a summary plus result lists for assets, liabilities,
 * derivatives, securities financing, lines, currency positions, concentrations, components,
 * capital lines, coverage issues and factors used.
 */
using System.Text.Json;

namespace MimeNo.Models;

public sealed class CrossCalculationPackage
{
    /// <summary>
    /// Each property starts as a new summary or an empty list, so a fresh package can be appended
    /// to without null checks.
    /// </summary>
    public CrossSummary Summary { get; set; } = new();
    public List<CrossAssetChargeResult> Assets { get; set; } = [];
    public List<CrossLiabilityChargeResult> Liabilities { get; set; } = [];
    public List<CrossDerivativeChargeResult> Derivatives { get; set; } = [];
    public List<CrossSftChargeResult> SecuritiesFinancingTransactions { get; set; } = [];
    public List<CrossLineResult> Lines { get; set; } = [];
    public List<CrossCurrencyPositionResult> CurrencyPositions { get; set; } = [];
    public List<CrossConcentrationResult> Concentrations { get; set; } = [];
    public List<CanadaComponentResult> Components { get; set; } = [];
    public List<CanadaCapitalLineResult> CapitalLines { get; set; } = [];
    public List<CanadaCoverageIssue> CoverageIssues { get; set; } = [];
    public List<CanadaFactorUsed> Factors { get; set; } = [];
}
