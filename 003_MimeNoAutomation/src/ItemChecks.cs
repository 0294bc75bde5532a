using MimeNo.Models;

namespace MimeNo.Automation;

/// <summary>
/// What a pending <b>asset</b> check needs from the run it is being made against — the
/// rest of the assets, the run currency and its <b>own</b> FX rates, the valuation date
/// and the fund and securitisation sets.
/// </summary>
public sealed record AssetCheckContext(
    IReadOnlyList<AssetInput> Existing,
    string? OriginalId,
    string BaseCurrency,
    RunModel FxRun,
    DateTime ValuationDate,
    IReadOnlyList<FundInput> Funds,
    IReadOnlyList<SecuritisationPoolInput> SecuritisationPools,
    IReadOnlyList<SecuritisationTrancheInput> SecuritisationTranches)
{
    /// <summary>Derives the context once from the whole working run.</summary>
    public static AssetCheckContext For(RunModel run, string? originalId)
    {
        // Both contexts take the same base currency and FX set, so an asset check and a liability
        // check against one run convert amounts alike.
        ArgumentNullException.ThrowIfNull(run);
        // The reporting currency is resolved once, so the checks and FxRun both use the same
        // value.
        var baseCurrency = PositionChecks.BaseCurrency(run.ReportingCurrency);
        // FxRun is a minimal run carrying only the currency and a copied list of rates, so
        // conversions made against it cannot change the run's own FX list. The other collections
        // are passed by reference, not copied.
        return new AssetCheckContext(
            run.Assets,
            originalId,
            baseCurrency,
            new RunModel
            {
                ReportingCurrency = baseCurrency,
                FxRates = run.FxRates.ToList(),
            },

            // A date carries no time: normalize once so every check compares like with like.
            run.ValuationDate.Date,
            run.Funds,
            run.SecuritisationPools,
            run.SecuritisationTranches);
    }
}

/// <summary>
/// What a pending <b>liability / policy</b> check needs — the rest of the liabilities and
/// the run's <b>own</b> currency and FX rates.
/// </summary>
public sealed record LiabilityCheckContext(
    IReadOnlyList<LiabilityInput> Existing,
    string? OriginalId,
    string BaseCurrency,
    RunModel FxRun)
{
    /// <summary>
    /// OriginalId names the item being edited, presumably so it is not compared against itself;
    /// null stands for a new item.
    /// </summary>
    public static LiabilityCheckContext For(RunModel run, string? originalId)
    {
        // This mirrors AssetCheckContext.For without the date and the fund and securitisation
        // sets, which liability checks do not take.
        ArgumentNullException.ThrowIfNull(run);
        var baseCurrency = PositionChecks.BaseCurrency(run.ReportingCurrency);
        return new LiabilityCheckContext(
            run.Liabilities,
            originalId,
            baseCurrency,
            new RunModel
            {
                ReportingCurrency = baseCurrency,
                FxRates = run.FxRates.ToList(),
            });
    }
}
