/*
 * Copies results from a CalculationPackage onto the view model's input collections and display
 * lists, so grids can show reporting-currency values, fund-level and look-through SCR figures, ICS
 * and Bermuda charges for funds and securitisations, derivative MTMs and financing diagnostics.
 * Most methods index the package results by Id, ignoring case, and match each input row to its
 * result. When a result or FX rate is missing, they fall back to values computed from the input or
 * to zero. Solvency II figures are zeroed, blanked or cleared when SolvencyIiEnabled is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;
using MimeNo.Optimiser;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// The package is optional. With no package, base values come from the inputs alone, so a
    /// market value of 100 at rate 1.1 shows as 110.
    /// </summary>
    private void RefreshFxDisplayFields(CalculationPackage? package = null)
    {
        // ToDictionary throws if two results share an Id that differs only in case, so the package
        // must hold unique Ids.
        var resultsById = package?.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var a in Assets)
        {
            a.DisplayBaseCurrency = ReportingCurrency;
            // SnapshotForFx is called again for each row. A currency pair with no rate is handled
            // in the else branch instead of throwing.
            if (FxConverter.TryRate(SnapshotForFx(), a.Currency, ReportingCurrency, out var rate))
            {
                a.FxRateToBase = rate;
                a.BaseCurrencyMarketValue = resultsById is not null && resultsById.TryGetValue(a.Id, out var result)
                    ? result.BaseValue
                    : EffectiveMarketValue(a) * rate;
            }
            else
            {
                // A zero rate and a zero base value mark a row whose currency could not be
                // converted, rather than keeping stale figures.
                a.FxRateToBase = 0.0;
                a.BaseCurrencyMarketValue = 0.0;
            }
        }
        var liabilityResultsById = package?.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var l in Liabilities)
        {
            l.DisplayBaseCurrency = ReportingCurrency;
            if (FxConverter.TryRate(SnapshotForFx(), l.Currency, ReportingCurrency, out var rate))
            {
                l.FxRateToBase = rate;
                // The engine's BaseBel is preferred; otherwise the input BaseBel is scaled by the
                // rate.
                l.BaseCurrencyBel = liabilityResultsById is not null && liabilityResultsById.TryGetValue(l.Id, out var result)
                    ? result.BaseBel
                    : l.BaseBel * rate;
            }
            else
            {
                l.FxRateToBase = 0.0;
                l.BaseCurrencyBel = 0.0;
            }
        }
        // Other liabilities have no result in the package, so they are always converted from
        // Amount.
        foreach (var liability in OtherLiabilities)
        {
            liability.DisplayBaseCurrency = ReportingCurrency;
            if (FxConverter.TryRate(SnapshotForFx(), liability.Currency, ReportingCurrency, out var rate))
            {
                liability.FxRateToBase = rate;
                liability.BaseCurrencyAmount = liability.Amount * rate;
            }
            else
            {
                liability.FxRateToBase = 0.0;
                liability.BaseCurrencyAmount = 0.0;
            }
        }
    }

    /// <summary>
    /// Aggregates, for each fund, the results of its directly held fund assets into the metrics
    /// passed to SetCalculatedMetrics.
    /// </summary>
    private void RefreshFundScrDisplayFields(CalculationPackage package)
    {
        var snapshot = Snapshot();
        var resultById = package.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var fund in Funds)
        {
            // Look-through-only rows are excluded so that each holding is counted once.
            var linked = Assets
                .Where(x => x.IsFund && !x.LookThroughOnly && x.FundId.Equals(fund.FundId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Assets without a result become a default tuple with null members, which the next
            // filter drops.
            var linkedResults = linked.Select(x => resultById.TryGetValue(x.Id, out var result) ? (Input: x, Result: result) : default)
                .Where(x => x.Input is not null && x.Result is not null)
                .ToList();
            if (linkedResults.Count == 0)
            {
                // A fund with no matched results is reset to empty Ids, zero value, "NR" and a
                // score of 9.5.
                fund.SetCalculatedMetrics(string.Empty, 0.0, "NR", 9.5, "NR", 0, 0, 0, 0, 0, 0, 0, 0, 0);
                continue;
            }
            var value = linkedResults.Sum(x => x.Result!.BaseValue);
            if (!SolvencyIiEnabled)
            {
                // Without Solvency II, only the linked Ids and the total value are kept. Every SCR
                // figure is zero.
                fund.SetCalculatedMetrics(string.Join(", ", linked.Select(x => x.Id)), value, "NR", 9.5, "NR", 0, 0, 0, 0, 0, 0, 0, 0, 0);
                continue;
            }
            // Only results with look-through exposures count in the denominator and the numerator.
            // A holding without look-through adds neither score nor weight.
            var ratedValue = linkedResults.Where(x => x.Result!.LookThroughExposures.Count > 0).Sum(x => Math.Max(0.0, x.Result!.BaseValue));
            // The score is a value-weighted mean over holdings that have look-through exposures,
            // with negative values clamped to zero. Holdings of 60 at score 3 and 40 at score 5
            // give (180 + 200) / 100 = 3.8. A near-zero weight falls back to 9.5.
            var score = ratedValue <= 1.0e-12 ? 9.5 : linkedResults.Where(x => x.Result!.LookThroughExposures.Count > 0).Sum(x => Math.Max(0.0, x.Result!.BaseValue) * x.Result!.AlvirioRatingScore) / ratedValue;
            var rows = linkedResults.Select(x => _engine.AssetScrBreakdown(snapshot, x.Input!, x.Result!)).ToList();
            // Up and down interest losses are summed across holdings separately, and the larger
            // total is taken afterwards. Holdings with up/down losses of 5/2 and 1/6 give totals
            // of 6 and 8, so the interest charge is 8.
            var interestUp = rows.Sum(r => r.FirstOrDefault(x => x.Key.Equals("Interest", StringComparison.OrdinalIgnoreCase))?.UpLoss ?? 0.0);
            var interestDown = rows.Sum(r => r.FirstOrDefault(x => x.Key.Equals("Interest", StringComparison.OrdinalIgnoreCase))?.DownLoss ?? 0.0);
            var interest = Math.Max(interestUp, interestDown);
            var spread = Component("Spread", rows);
            var equity = Component("Equity", rows);
            var property = Component("Property", rows);
            var fx = Component("FX", rows);
            var concentration = Component("Concentration", rows);
            var components = new List<ItemScrComponentRow>
            {
                new() { Key = "Interest", Component = "Interest-rate SCR", Capital = interest, UpLoss = interestUp, DownLoss = interestDown },
                new() { Key = "Equity", Component = "Equity SCR", Capital = equity },
                new() { Key = "Property", Component = "Property SCR", Capital = property },
                new() { Key = "Spread", Component = "Spread SCR", Capital = spread },
                new() { Key = "FX", Component = "FX SCR (gross standalone)", Capital = fx },
                new() { Key = "Concentration", Component = "Concentration SCR allocation", Capital = concentration }
            };
            // The worse interest direction is passed on, and a tie counts as "Up".
            var standalone = _engine.StandaloneMarketScr(snapshot, components, interestUp >= interestDown ? "Up" : "Down");
            fund.SetCalculatedMetrics(
                string.Join(", ", linked.Select(x => x.Id)),
                value,
                RatingScale.RatingFromScore(score),
                score,
                RatingScale.BandFromScore(score),
                interestUp,
                interestDown,
                interest,
                spread,
                equity,
                property,
                fx,
                concentration,
                standalone);
        }
    }

    /// <summary>
    /// Produces one row for each look-through exposure of each fund result. The list is emptied
    /// when Solvency II is off.
    /// </summary>
    private void BuildFundConstituentScrRows(CalculationPackage package)
    {
        if (!SolvencyIiEnabled)
        {
            FundConstituentScrRows.Clear();
            return;
        }
        var rows = new List<FundConstituentScrRow>();
        // Allocated concentration capital is summed for each "asset|reference" pair. Two
        // allocations of 3 and 2 for the same fund asset and constituent appear as 5.
        var concentrationByConstituent = package.Concentration.Exposures
            .SelectMany(x => x.AssetAllocations)
            .GroupBy(x => x.AssetId + "|" + x.ReferenceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.AllocatedCapital), StringComparer.OrdinalIgnoreCase);
        foreach (var fundResult in package.Assets.Where(x => x.LookThroughExposures.Count > 0))
        {
            // A result with no matching input asset produces no rows.
            var asset = Assets.FirstOrDefault(x => x.Id.Equals(fundResult.Id, StringComparison.OrdinalIgnoreCase));
            if (asset is null)
                continue;
            var fund = Funds.FirstOrDefault(x => x.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
            foreach (var exposure in fundResult.LookThroughExposures)
            {
                rows.Add(new FundConstituentScrRow
                {
                    FundAssetId = fundResult.Id,
                    FundId = asset.FundId,
                    FundName = fund?.Name ?? fundResult.Name,
                    Mode = fundResult.LookThroughMode,
                    ReferenceId = exposure.ReferenceId,
                    ReferenceName = exposure.ReferenceName,
                    Representation = exposure.Representation,
                    IsActualAsset = exposure.IsActualAsset,
                    AssetClass = exposure.AssetClass,
                    Issuer = exposure.Issuer,
                    IssuerGroup = exposure.IssuerGroup,
                    CicCode = exposure.CicCode,
                    Currency = exposure.Currency,
                    Weight = exposure.Weight,
                    BaseValue = exposure.BaseValue,
                    InterestUpLoss = exposure.InterestUpLoss,
                    InterestDownLoss = exposure.InterestDownLoss,
                    InterestScr = exposure.InterestScr,
                    SpreadScr = exposure.SpreadScr,
                    EquityType1Scr = exposure.EquityType1Scr,
                    EquityType2Scr = exposure.EquityType2Scr,
                    LongTermEquityEligibleExposure = exposure.LongTermEquityEligibleExposure,
                    LongTermEquityScr = exposure.LongTermEquityScr,
                    EquityScr = exposure.EquityScr,
                    PropertyScr = exposure.PropertyScr,
                    FxScrGross = exposure.FxScrGross,
                    ConcentrationScr = concentrationByConstituent.TryGetValue(fundResult.Id + "|" + exposure.ReferenceId, out var concentrationScr) ? concentrationScr : 0.0,
                    StandaloneMarketScr = exposure.StandaloneMarketScr,
                    AlvirioRating = exposure.AlvirioRating,
                    Cqs = exposure.Cqs,
                    AlvirioRatingScore = exposure.AlvirioRatingScore,
                    RatingBand = exposure.RatingBand,
                    ModifiedDuration = exposure.ModifiedDuration,
                    EffectiveDuration = exposure.EffectiveDuration,
                    ValuationSpread = exposure.ValuationSpread,
                    Note = exposure.Note
                });
            }
        }
        // The whole list is swapped in at once, so constituent rows from earlier runs never
        // persist.
        ReplaceCollection(FundConstituentScrRows, rows);
    }

    /// <summary>
    /// Filters the ICS and Bermuda BSCR asset charges down to fund assets and securitisation assets
    /// for their dedicated views.
    /// </summary>
    private void RefreshSpecialisedAssetRegimeViews(CalculationPackage package)
    {
        var fundAssetIds = Assets
            .Where(x => !x.LookThroughOnly && x.IsFund)
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An asset may pass both this test and the fund test, and would then appear in both views.
        var securitisationAssetIds = Assets
            .Where(x => !x.LookThroughOnly && SecuritisationValuation.IsSecuritisation(x))
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The ICS charges depend on the basis currently selected, so changing SelectedIcsBasis
        // requires calling this again.
        var ics = IcsFamilyPackage(package, SelectedIcsBasis);
        ReplaceCollection(IcsFundAssetCharges, ics.Assets.Where(x => fundAssetIds.Contains(x.AssetId)));
        ReplaceCollection(BermudaFundAssetCharges, package.BermudaBscr.Assets.Where(x => fundAssetIds.Contains(x.AssetId)));
        ReplaceCollection(IcsSecuritisationAssetCharges, ics.Assets.Where(x => securitisationAssetIds.Contains(x.AssetId)));
        ReplaceCollection(BermudaSecuritisationAssetCharges, package.BermudaBscr.Assets.Where(x => securitisationAssetIds.Contains(x.AssetId)));
    }

    /// <summary>
    /// Uses the engine's base value when present; otherwise it keeps the derivative's own
    /// CurrentMtmBase.
    /// </summary>
    private void RefreshDerivativeDisplayFields(CalculationPackage package)
    {
        var resultsById = package.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var derivative in Derivatives)
            derivative.BaseCurrencyMtm = resultsById.TryGetValue(derivative.Id, out var result) ? result.BaseValue : derivative.CurrentMtmBase;
    }


    /// <summary>
    /// Recomputes the SFT linkage and leverage figures of each asset from the input transactions
    /// and their results.
    /// </summary>
    private void RefreshAssetFinancingDiagnostics(CalculationPackage package)
    {
        var resultsById = package.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var asset in Assets)
        {
            // An asset without a result passes null, so the calculator must handle a missing
            // result.
            resultsById.TryGetValue(asset.Id, out var result);
            var diagnostic = AssetFinancingDiagnosticCalculator.Calculate(asset, result, SecuritiesFinancingTransactions, package.SecuritiesFinancingTransactions, ReportingCurrency);
            asset.LinkedSftCount = diagnostic.LinkedSftCount;
            asset.LinkedFinancingStatus = diagnostic.Status;
            asset.LinkedFinancingLiabilityBase = diagnostic.FinancingLiabilityBase;
            asset.NetFundedAmountBase = diagnostic.NetFundedAmountBase;
            asset.GrossLeverage = diagnostic.GrossLeverage;
            asset.LinkedFinancingTooltip = diagnostic.Tooltip;
        }
    }

    /// <summary>
    /// Transfers each transaction's base value, FX rate, interest and counterparty figures from its
    /// result.
    /// </summary>
    private void RefreshSecuritiesFinancingDisplayFields(CalculationPackage package)
    {
        var resultsById = package.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var t in SecuritiesFinancingTransactions)
        {
            t.BaseCurrency = ReportingCurrency;
            // A transaction without a result keeps its previous figures and only gets the new base
            // currency.
            if (resultsById.TryGetValue(t.Id, out var r))
            {
                t.FxRateToBase = r.FxRateToBase;
                t.BaseCurrencyValue = r.BaseValue;
                t.ScrInterestUpLoss = SolvencyIiEnabled ? r.InterestUpLoss : 0.0;
                t.ScrInterestDownLoss = SolvencyIiEnabled ? r.InterestDownLoss : 0.0;
                t.ScrInterest = SolvencyIiEnabled ? r.InterestScr : 0.0;
                // FX SCR applies only to foreign-currency transactions. It is |BaseValue| times
                // the snapshot's FxStress scalar, which defaults to 0.25, so a base value of -200
                // gives 50.
                t.ScrFx = SolvencyIiEnabled && !t.Currency.Equals(ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? Math.Abs(r.BaseValue) * SolvencyCalculationEngine.Scalar(Snapshot(), "FxStress", 0.25) : 0.0;
                t.ResolvedCounterpartyTreatment = SolvencyIiEnabled ? r.ResolvedCounterpartyTreatment : string.Empty;
                t.CounterpartyLgd = SolvencyIiEnabled ? r.CounterpartyLgd : 0.0;
                t.CounterpartyIndicativeCharge = SolvencyIiEnabled ? r.IndicativeCounterpartyCapital : 0.0;
                // The collateralisation ratio is shown whether or not Solvency II is enabled.
                t.CollateralisationRatio = r.CollateralisationRatio;
            }
        }
    }
}
