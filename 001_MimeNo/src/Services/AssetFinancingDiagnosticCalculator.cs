/*
 * Computes a display-only net-funding picture for one asset from the securities financing
 * transactions that reference it. Calculate narrows those transactions to recognised repo or
 * sell-buy-back funding with a positive calculated liability and sums the liabilities. When every
 * such transaction has a finite result, it derives net funded value and gross leverage.
 * BuildTooltip turns the same figures into hover text, and AssetFinancingDiagnostic carries
 * everything out.
 */
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Disclosed net-funding diagnostics for workbook assets. Display only; SCR is unchanged.</summary>
public static class AssetFinancingDiagnosticCalculator
{
    private const double Tolerance = 1e-10;

    public static AssetFinancingDiagnostic Calculate(
        AssetInput asset,
        AssetResult? assetResult,
        IEnumerable<SecuritiesFinancingTransactionInput> transactions,
        IEnumerable<SecuritiesFinancingTransactionResult> transactionResults,
        string reportingCurrency)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(transactionResults);

        // Links are matched case-insensitively on asset Id, and a transaction with a blank
        // underlying never links.
        var linked = transactions
            .Where(x => !string.IsNullOrWhiteSpace(x.UnderlyingAssetId) && x.UnderlyingAssetId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Results with the same Id, ignoring case, collapse to the last one, so ToDictionary does
        // not throw on repeated Ids.
        var resultById = transactionResults
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        var funding = new List<(SecuritiesFinancingTransactionInput Transaction, SecuritiesFinancingTransactionResult Result)>();
        foreach (var tx in linked)
        {
            // A link counts as funding only if the asset stays recognised, it is a Repo or
            // Sell-buy back, it has a result, and that liability is finite and above Tolerance;
            // zero or negative liabilities are skipped.
            if (!tx.UnderlyingRemainsRecognised
                || !tx.TransactionType.Equals("Repo", StringComparison.OrdinalIgnoreCase) && !tx.TransactionType.Equals("Sell-buy back", StringComparison.OrdinalIgnoreCase)
                || !resultById.TryGetValue(tx.Id, out var result)
                || !double.IsFinite(result.LiabilityValue)
                || result.LiabilityValue <= Tolerance)
            {
                continue;
            }

            funding.Add((tx, result));
        }

        // The absolute value keeps gross positive for a negative base value. The input market
        // value is read only when there is no result, and then financingComplete is false, so the
        // figure reaches no output.
        var grossAssetValue = Math.Abs(assetResult?.BaseValue ?? asset.BaseCurrencyMarketValue);
        var fundingLiability = funding.Sum(x => x.Result.LiabilityValue);
        // Complete requires every recognised repo or sell-buy-back link to have a finite
        // liability, not just the included ones, so one NaN result nulls all derived figures
        // rather than understating borrowing; total borrowing must also exceed Tolerance.
        var financingComplete = assetResult is not null
            && double.IsFinite(assetResult.BaseValue)
            && double.IsFinite(fundingLiability)
            && linked
                .Where(t => t.UnderlyingRemainsRecognised && (t.TransactionType.Equals("Repo", StringComparison.OrdinalIgnoreCase) || t.TransactionType.Equals("Sell-buy back", StringComparison.OrdinalIgnoreCase)))
                .All(t => resultById.TryGetValue(t.Id, out var r) && double.IsFinite(r.LiabilityValue))
            && fundingLiability > Tolerance;
        var netFunded = financingComplete ? grossAssetValue - fundingLiability : (double?)null;
        // Example: gross 1,000 and liability 600 give net funded 400 and leverage 2.5. If the
        // liability reaches or exceeds gross, net funded is zero or negative and leverage stays
        // null.
        var leverage = financingComplete && grossAssetValue > Tolerance && netFunded is > Tolerance ? grossAssetValue / netFunded.Value : (double?)null;
        if (leverage is not null && !double.IsFinite(leverage.Value)) { leverage = null; }
        // Status reads "—" with no links, for example "2 funding / 3 SFT" when complete, and
        // otherwise "3 linked SFT".
        var status = linked.Count == 0 ? "—" : financingComplete ? $"{funding.Count} funding / {linked.Count} SFT" : $"{linked.Count} linked SFT";
        var diagnostic = new AssetFinancingDiagnostic
        {
            LinkedSftCount = linked.Count,
            FundingTransactionCount = funding.Count,
            FinancingLiabilityBase = financingComplete ? fundingLiability : null,
            NetFundedAmountBase = netFunded,
            GrossLeverage = leverage,
            Status = status,
            Tooltip = BuildTooltip(grossAssetValue, funding.Count, reportingCurrency, financingComplete ? fundingLiability : null, netFunded, leverage)
        };
        return diagnostic;
    }

    private static string BuildTooltip(double grossAssetValue, int fundingTransactionCount, string reportingCurrency, double? financingLiability, double? netFunded, double? grossLeverage)
    {
        // Both nulls arise only when financingComplete is false, so incomplete financing shows no
        // tooltip.
        if (financingLiability is null || netFunded is null)
        {
            return string.Empty;
        }
        // A blank currency becomes the words "reporting currency"; any other code is trimmed and
        // upper-cased.
        var currency = string.IsNullOrWhiteSpace(reportingCurrency) ? "reporting currency" : reportingCurrency.Trim().ToUpperInvariant();
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Linked borrowing: {financingLiability.Value:N2} {currency}");
        text.AppendLine($"Net funded value: {grossAssetValue:N2} − {financingLiability.Value:N2} = {netFunded.Value:N2} {currency}");
        if (grossLeverage is not null)
        {
            text.AppendLine($"Gross leverage: {grossAssetValue:N2} / {netFunded.Value:N2} = {grossLeverage.Value:N2}x");
        }
        // One transaction reads "transaction"; any other count, zero included, reads
        // "transactions".
        text.AppendLine($"{fundingTransactionCount} funding transaction{(fundingTransactionCount == 1 ? string.Empty : "s")}.");
        text.Append("Leverage does not multiply SCR.");
        return text.ToString();
    }
}

/// <summary>
/// Output of Calculate, where the nullable amounts are null whenever financing is incomplete.
/// </summary>
public sealed class AssetFinancingDiagnostic
{
    public int LinkedSftCount { get; init; }
    public int FundingTransactionCount { get; init; }
    public double? FinancingLiabilityBase { get; init; }
    public double? NetFundedAmountBase { get; init; }
    public double? GrossLeverage { get; init; }
    public string Status { get; init; } = "—";
    public string Tooltip { get; init; } = string.Empty;
}
