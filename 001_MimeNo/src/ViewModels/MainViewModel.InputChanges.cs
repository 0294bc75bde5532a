/*
 * Keeps the main view model's results in step with its inputs. It wipes every calculation output,
 * attaches change handlers to input objects, and rebuilds the asset and liability profile
 * breakdowns from the latest results. Input edits go through OnInputChanged or
 * OnProjectionInputChanged, which invalidate projection results and raise status notifications.
 * Adding or removing derivative constituents triggers a full Recalculate. BuildProfiles reads the
 * asset, derivative, liability and securities financing results and Summary.RiskMargin, so it only
 * reflects a run once those have been filled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Summary objects are replaced with fresh instances, while result collections are emptied with
    /// Clear, so anything bound to a collection instance stays bound to the same instance and just
    /// sees it emptied.
    /// </summary>
    private void ClearCalculationOutputs()
    {
        _lastCalculationPackage = null;
        InvalidateExplanations();
        RaiseResultsScenarioChanged();
        Summary = new();
        IcsSummary = new();
        ClearIcsFamilyOutputs();
        BermudaBscrSummary = new();
        NaicRbcSummary = new();
        ClearCanadaOutputs();
        ClearCrossOutputs();
        ClearLagicOutputs();
        ClearHkRbcOutputs();
        ClearSgRbcOutputs();
        ClearSstOutputs();
        ClearSamOutputs();
        ClearSandPOutputs();
        AssetMetrics = new();
        LiabilityMetrics = new();
        AssetResults.Clear();
        LiabilityResults.Clear();
        DerivativeResults.Clear();
        SecuritiesFinancingTransactionResults.Clear();
        IcsNdsrAuditRows.Clear();
        IcsAssetCharges.Clear();
        IcsRatingAuditRows.Clear();
        IcsInsuranceAuditRows.Clear();
        IcsMarketCoverageRows.Clear();
        IcsLookThroughAuditRows.Clear();
        IcsMortgageCharges.Clear();
        IcsLiabilityCharges.Clear();
        IcsDerivativeCharges.Clear();
        IcsSecuritiesFinancingTransactionCharges.Clear();
        IcsModules.Clear();
        IcsChargeComponents.Clear();
        IcsCoverageIssues.Clear();
        IcsCoverageNotes.Clear();
        NaicAssetCharges.Clear();
        NaicAssetRiskCharges.Clear();
        NaicScheduleReconciliations.Clear();
        NaicFormulaLineResults.Clear();
        NaicAssetTaxEffectResults.Clear();
        NaicComponentResults.Clear();
        NaicCapitalLineResults.Clear();
        NaicStatutoryBalanceSheetLineResults.Clear();
        NaicTacBridgeLineResults.Clear();
        NaicPcUnderwritingLineResults.Clear();
        NaicPcComponentResults.Clear();
        NaicPcCapitalLineResults.Clear();
        NaicHealthComponentLineResults.Clear();
        NaicHealthComponentResults.Clear();
        NaicHealthCapitalLineResults.Clear();
        NaicCoverageIssues.Clear();
        BermudaAssetCharges.Clear();
        BermudaLiabilityCharges.Clear();
        BermudaDerivativeCharges.Clear();
        BermudaSecuritiesFinancingTransactionCharges.Clear();
        IcsFundAssetCharges.Clear();
        BermudaFundAssetCharges.Clear();
        IcsSecuritisationAssetCharges.Clear();
        BermudaSecuritisationAssetCharges.Clear();
        FundConstituentScrRows.Clear();
        CurrencyHedgeProfile.Clear();
        AssetProfile.Clear();
        LiabilityProfile.Clear();
        BalanceSheetMetrics.Clear();
        OwnFundsBridgeMetrics.Clear();
        ScrComponents.Clear();
        ClearSensitivityResults();
        ProjectionScenarioYears.Clear();
        ProjectionAllocations.Clear();
        ProjectionCurveResults.Clear();
        ProjectionFxOverlayResults.Clear();
        ProjectionWarnings.Clear();
        ProjectionNotes.Clear();
    }

    /// <summary>
    /// Removing the handler before adding it means repeated calls for the same item leave exactly
    /// one handler, so one edit invalidates projections once.
    /// </summary>
    private void SubscribeProjectionInput(INotifyPropertyChanged item)
    {
        item.PropertyChanged -= OnProjectionInputChanged;
        item.PropertyChanged += OnProjectionInputChanged;
    }

    /// <summary>
    /// A change to a projection input refreshes bindings on SelectedProjectionScenario before the
    /// projection results are invalidated.
    /// </summary>
    private void OnProjectionInputChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(SelectedProjectionScenario));
        InvalidateProjectionResults(false);
    }

    /// <summary>
    /// Uses the same detach-then-attach pattern as SubscribeProjectionInput, so re-subscribing an
    /// item is harmless.
    /// </summary>
    private void Subscribe(INotifyPropertyChanged item)
    {
        item.PropertyChanged -= OnInputChanged;
        item.PropertyChanged += OnInputChanged;
    }

    /// <summary>
    /// Every nested input object of a derivative gets its own handler: the derivative itself, both
    /// legs, the broader terms and each constituent already present.
    /// </summary>
    private void SubscribeDerivative(DerivativeInput derivative)
    {
        Subscribe(derivative);
        Subscribe(derivative.Leg1);
        Subscribe(derivative.Leg2);
        Subscribe(derivative.BroaderTerms);
        foreach (var constituent in derivative.Constituents) Subscribe(constituent);
        // Handlers are attached only to added constituents, but Recalculate runs for every change
        // action, including removals and moves.
        derivative.Constituents.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (CdsConstituentInput constituent in e.NewItems)
                    Subscribe(constituent);
            Recalculate();
        };
    }

    /// <summary>The names of the run's key-rate buckets, in the order of the bucket table.</summary>
    public IReadOnlyList<string> KeyRateBucketNames => KeyRateBuckets.Select(x => x.Name).ToList();

    /// <summary>
    /// Keeps SensitivityKeyRateOptions matched one-to-one with the bucket instances in
    /// KeyRateBuckets.
    /// </summary>
    private void KeyRateBuckets_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no item lists to compare, so the whole sensitivity run selection is
        // rebuilt instead.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ResetSensitivityRunSelection();
            RaisePropertyChanged(nameof(KeyRateBucketNames));
            return;
        }

        if (e.OldItems is not null)
            foreach (KeyRateBucketInput bucket in e.OldItems)
            {
                // Options are matched to buckets by reference, not by name, so two buckets with
                // the same name keep separate options.
                KeyRateSensitivityOption? selection = SensitivityKeyRateOptions
                    .FirstOrDefault(x => x.Bucket == bucket);
                if (selection is not null) SensitivityKeyRateOptions.Remove(selection);
            }

        if (e.NewItems is not null)
            foreach (KeyRateBucketInput bucket in e.NewItems)
            {
                Subscribe(bucket);
                // New buckets default to running both up and down shocks of 1 bp. The existence
                // check prevents a duplicate option if the same bucket instance is added again.
                if (!SensitivityKeyRateOptions.Any(x => x.Bucket == bucket))
                    SensitivityKeyRateOptions.Add(new KeyRateSensitivityOption(bucket)
                    {
                        RunUp = true,
                        RunDown = true,
                        ShockMagnitudeBp = 1
                    });
            }
        // KeyRateBucketNames builds a new list on each read, so it must be announced after every
        // bucket change.
        RaisePropertyChanged(nameof(KeyRateBucketNames));
        RaisePropertyChanged(nameof(SensitivityKeyRateOptions));
    }

    /// <summary>
    /// Every input edit invalidates projection results. The two if-chains are independent, so one
    /// sender can both raise a status property and mark its securitisation structure as changed.
    /// </summary>
    private void OnInputChanged(object? sender, PropertyChangedEventArgs e)
    {
        InvalidateProjectionResults(false);
        if (sender is CapitalModelInput)
            RaisePropertyChanged(nameof(CapitalModelInputStatus));
        else if (sender is UnderwritingStressInput)
            RaisePropertyChanged(nameof(UnderwritingStressInputStatus));
        if (sender is SecuritisationPoolInput pool)
            MarkSecuritisationInputsChanged(pool.StructureId);
        else if (sender is SecuritisationTrancheInput tranche)
            MarkSecuritisationInputsChanged(tranche.StructureId);
        else if (sender is SecuritisationDealInput structure)
            MarkSecuritisationInputsChanged(structure.StructureId);
    }

    private void BuildProfiles()
    {
        // ToDictionary throws if two results share an Id when case is ignored, so result Ids must
        // be unique on that basis.
        var assetResultById = AssetResults.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Look-through-only assets are left out. An asset uses its computed BaseValue when a
        // result exists, and otherwise falls back to EffectiveMarketValue.
        var assets = Assets.Where(a => !a.LookThroughOnly).GroupBy(a => a.AssetClass).Select(g => new { Label = g.Key, Amount = g.Sum(a => assetResultById.TryGetValue(a.Id, out var r) ? r.BaseValue : EffectiveMarketValue(a)) });
        var derivativeResultById = DerivativeResults.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Derivatives with a positive value appear on the asset side under their asset class.
        // Derivatives with a zero value, or with no result, appear on neither side.
        var derivatives = Derivatives.Where(d => derivativeResultById.TryGetValue(d.Id, out var r) && r.BaseValue > 0).GroupBy(d => d.AssetClass).Select(g => new { Label = g.Key, Amount = g.Sum(d => derivativeResultById.TryGetValue(d.Id, out var r) ? Math.Max(0, r.BaseValue) : 0) });
        var sftAssets = SecuritiesFinancingTransactionResults.Where(x => x.AssetValue > 0).GroupBy(x => $"SFT — {x.TransactionType}").Select(g => new { Label = g.Key, Amount = g.Sum(x => x.AssetValue) });
        // Regrouping merges labels shared between sources. For example, Equity assets of 100 and
        // Equity derivatives of 20 become a single Equity row of 120, and rows are then sorted by
        // amount, largest first.
        var assetRows = assets.Concat(derivatives).Concat(sftAssets).GroupBy(x => x.Label).Select(g => new { Label = g.Key, Amount = g.Sum(x => x.Amount) }).OrderByDescending(x => x.Amount).ToList();
        var assetTotal = assetRows.Sum(x => x.Amount);
        // Each slice's percentage is its share of the total. Rows of 300 and 100 give 75 and 25,
        // and a zero total sets every percentage to 0 rather than dividing by zero.
        ReplaceCollection(AssetProfile, assetRows.Select(x => new BalanceSheetSlice { Label = x.Label, Amount = x.Amount, Percentage = assetTotal == 0 ? 0 : x.Amount / assetTotal * 100 }));

        var liabilityResultById = LiabilityResults.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // A liability falls back to its input BaseBel when no result with a matching Id exists.
        var liabilities = Liabilities.GroupBy(l => l.LiabilityClass).Select(g => new { Label = g.Key, Amount = g.Sum(l => liabilityResultById.TryGetValue(l.Id, out var r) ? r.BaseBel : l.BaseBel) });
        var other = OtherLiabilities.GroupBy(l => $"Other — {l.Category}").Select(g => new { Label = g.Key, Amount = g.Sum(l => l.BaseCurrencyAmount) });
        // Derivatives with a negative value are shown as positive amounts. For example, a
        // BaseValue of -40 gives 40 under the label "Derivative — " followed by the asset class.
        var negativeDerivatives = Derivatives.Where(d => derivativeResultById.TryGetValue(d.Id, out var r) && r.BaseValue < 0).GroupBy(d => $"Derivative — {d.AssetClass}").Select(g => new { Label = g.Key, Amount = g.Sum(d => derivativeResultById.TryGetValue(d.Id, out var r) ? Math.Max(0, -r.BaseValue) : 0) });
        var sftLiabilities = SecuritiesFinancingTransactionResults.Where(x => x.LiabilityValue > 0).GroupBy(x => $"SFT — {x.TransactionType}").Select(g => new { Label = g.Key, Amount = g.Sum(x => x.LiabilityValue) });
        // The risk margin row is added only when the risk margin is positive.
        var riskMargin = new[] { new { Label = "Risk margin", Amount = Summary.RiskMargin } }.Where(_ => Summary.RiskMargin > 0);
        // Unlike the asset side, liability rows are not regrouped by label, so each source
        // contributes its own rows.
        var liabilityRows = liabilities.Concat(other).Concat(riskMargin).Concat(negativeDerivatives).Concat(sftLiabilities).OrderByDescending(x => x.Amount).ToList();
        var liabilityTotal = liabilityRows.Sum(x => x.Amount);
        ReplaceCollection(LiabilityProfile, liabilityRows.Select(x => new BalanceSheetSlice { Label = x.Label, Amount = x.Amount, Percentage = liabilityTotal == 0 ? 0 : x.Amount / liabilityTotal * 100 }));
    }
}
