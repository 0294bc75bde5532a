/*
 * Values every asset, liability, derivative and securities-financing transaction of a run into one
 * CalculationPackage and fills its summary balance sheet. When Solvency II is off, it then runs
 * each enabled regime engine straight on that package and returns. Otherwise it builds gross and
 * loss-absorbency-net Solvency II market, counterparty, underwriting, basic, operational and total
 * capital, anchors them through EffectiveCapital outside Standard Formula mode, rolls the risk
 * margin and runs the enabled regimes on a separate other-regimes basis. Progress callbacks fire
 * at phase boundaries and per item, and per-item failures are rethrown as InvalidDataException
 * naming the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MimeNo.Models;
using MimeNo.Engine.MatchingAdjustment;
using MimeNo.Engine.Ics;
using System.Linq;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// baseCapitalReference is the summary whose pre-anchor figures are passed as anchors to
    /// EffectiveCapital and EffectiveAdjustment; when it is null every anchor argument is null.
    /// projectionOptimized switches liabilities to the streaming projection, skips the per-asset
    /// standalone market SCR and is passed on to the SST simulation choice. containRegimeFailures
    /// is only handed to CalculateRegime. assetProgress receives (done, total) pairs and
    /// liabilityProgress also receives a text label.
    /// </summary>
    private CalculationPackage CalculateCore(
        RunModel run,
        CalculationSummary? baseCapitalReference = null,
        Action<int, int>? assetProgress = null,
        bool projectionOptimized = false,
        Action<string>? phaseProgress = null,
        Action<int, int, string>? liabilityProgress = null,
        bool containRegimeFailures = false)
    {
        // Read once up front; it picks between the early-return regime branch and the full
        // Solvency II path, and is stored on the summary.
        bool solvencyIiCalculated = IsSolvencyIiEnabled(run);
        // One curve set is built from the run and shared by asset, liability, derivative,
        // financing and risk-margin valuation, so all of them see the same curves.
        var curves = new CurveSet(run.Curves);
        var spreadCalculator = new SpreadRiskCalculator(run.SpreadParameters);
        var package = new CalculationPackage();
        // Only assets for which NeedsReconciliation returns true are reconciled, and all of this
        // happens before any asset is valued, so CalculateAsset below works on the reconciled
        // inputs.
        foreach (var assetToReconcile in run.Assets.Where(FixedIncomeQuoteEngine.NeedsReconciliation))
            FixedIncomeQuoteEngine.ReconcileInPlace(assetToReconcile, run.ValuationDate, run);
        phaseProgress?.Invoke("valuing assets");
        int assetTotal = run.Assets.Count;
        int assetDone = 0;
        // A (0, total) report goes out before the loop, so a listener sees the start even when the
        // run has no assets (total 0).
        ReportAssetProgress(assetProgress, 0, assetTotal);
        foreach (var asset in run.Assets)
        {
            try
            {
                // Look-through-only assets are still passed through CalculateAsset, so an error in
                // one still stops the run, but their results are not added and so take no part in
                // any sum below.
                var result = CalculateAsset(run, asset, curves, spreadCalculator, projectionOptimized);
                if (!asset.LookThroughOnly)
                    package.Assets.Add(result);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is not caught and propagates unchanged. Any other error is wrapped
                // with the asset id and name, plus the structure and tranche ids for
                // securitisations, and the original exception is kept as the inner exception.
                string securitisationContext = asset.IsSecuritisation ? "; securitisation "
                    + asset.SecuritisationStructureId + "/" + asset.InvestedTrancheId : string.Empty;
                throw new InvalidDataException(
                    $"Asset calculation failed for '{asset.Id}' ({asset.Name}){securitisationContext}: {exception.Message}",
                    exception);
            }
            assetDone++;
            ReportAssetProgress(assetProgress, assetDone, assetTotal);
        }
        // Both calls work on the finished asset results, so they must come after the asset loop.
        // They also run before liabilities are valued.
        MatchingAdjustmentStress.ApplyScenarioMove(run, package.Assets);
        ScenarioLinkedLiabilities.Apply(run, package.Assets);
        phaseProgress?.Invoke("valuing liabilities");
        // In projection mode the whole liability portfolio is valued by one streaming call that
        // receives liabilityProgress directly, so no per-liability try/catch wrapping happens
        // here.
        if (projectionOptimized)
        {
            phaseProgress?.Invoke("valuing projected liability portfolio (" +
                run.Liabilities.Count.ToString("N0") + " liabilities)");
            package.Liabilities.AddRange(
                CalculateProjectedLiabilitiesStreaming(run, curves, liabilityProgress));
        }
        else
        {
            int liabilityTotal = run.Liabilities.Count;
            int liabilityDone = 0;
            foreach (var liability in run.Liabilities)
            {
                // The counter is raised first, so the report before valuation shows done-1 and the
                // one after shows done. With three liabilities, the second one reports (1, 3,
                // "liability 2 / 3 — …") and then (2, 3, the same label).
                liabilityDone++;
                try
                {
                    liabilityProgress?.Invoke(liabilityDone - 1, Math.Max(1, liabilityTotal),
                        "liability " + liabilityDone.ToString("N0") + " / " +
                        liabilityTotal.ToString("N0") + " — " + liability.Id + " (" +
                        liability.Name + ")");
                    package.Liabilities.Add(CalculateLiability(run, liability, curves));
                    liabilityProgress?.Invoke(liabilityDone, Math.Max(1, liabilityTotal),
                        "liability " + liabilityDone.ToString("N0") + " / " +
                        liabilityTotal.ToString("N0") + " — " + liability.Id + " (" +
                        liability.Name + ")");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The failing liability's id and name are added to the message, and the
                    // original exception is kept as the inner exception.
                    throw new InvalidDataException(
                        $"Liability calculation failed for '{liability.Id}' ({liability.Name}): {exception.Message}",
                        exception);
                }
            }
        }
        // Each derivative is valued on the shared curves, and a failure is rethrown with the
        // derivative id and name.
        phaseProgress?.Invoke("valuing derivatives");
        foreach (var derivative in run.Derivatives)
        {
            try
            {
                package.Derivatives.Add(
                    DerivativeValuation.Calculate(run, derivative, curves));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    $"Derivative calculation failed for '{derivative.Id}' ({derivative.Name}): {exception.Message}",
                    exception);
            }
        }
        // Each financing transaction is valued on the shared curves, and a failure is rethrown
        // with the transaction id and name.
        phaseProgress?.Invoke("valuing active securities financing");
        foreach (var transaction in run.SecuritiesFinancingTransactions)
        {
            try
            {
                package.SecuritiesFinancingTransactions.Add(
                    SecuritiesFinancingTransactionEngine.Calculate(run, transaction, curves));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    $"Securities-financing transaction calculation failed for '{transaction.Id}' ({transaction.Name}): {exception.Message}",
                    exception);
            }
        }
        var summary = package.Summary;
        summary.SolvencyIiCalculated = solvencyIiCalculated;
        // Only kept asset results are summed, so look-through-only assets add nothing to
        // PhysicalAssets.
        summary.PhysicalAssets = package.Assets.Sum(a => a.BaseValue);
        // Derivatives are split by the sign of their base value. Positives go to assets and
        // negatives are negated into liabilities, while zero values land on neither side. For
        // values 5, -3 and 0 the result is DerivativeAssets 5 and DerivativeLiabilities 3.
        summary.DerivativeAssets = package.Derivatives.Where(x => x.BaseValue > 0).Sum(x => x.BaseValue);
        summary.DerivativeLiabilities = -package.Derivatives.Where(x => x.BaseValue < 0).Sum(x => x.BaseValue);
        summary.FinancingAssets = package.SecuritiesFinancingTransactions.Sum(x => x.AssetValue);
        summary.FinancingLiabilities = package.SecuritiesFinancingTransactions.Sum(x => x.LiabilityValue);
        // Reinsurance has to be applied to the liability results before recoverables are summed on
        // the next line; swapping the two would sum whatever recoverable values the results held
        // before.
        ReinsuranceAsset.Apply(run, package.Liabilities);
        summary.ReinsuranceRecoverables = package.Liabilities.Sum(l => l.ReinsuranceRecoverable);
        // The matching adjustment spread stress just below is computed only after reinsurance is
        // applied and the asset totals are set, and it receives the whole package and the curves.
        summary.TotalAssets = summary.PhysicalAssets + summary.DerivativeAssets + summary.FinancingAssets
            + summary.ReinsuranceRecoverables;
        package.MatchingAdjustmentStress =
            MatchingAdjustmentStress.ApplySpreadStress(run, package, curves);
        // Best estimate liabilities are summed gross of reinsurance. Each other liability is
        // converted from its own currency into the reporting currency with FxConverter.Rate before
        // summing.
        summary.BestEstimateLiabilities = package.Liabilities.Sum(l => l.BaseBel);
        summary.OtherLiabilities = run.OtherLiabilities.Sum(x => x.Amount * FxConverter.Rate(run, x.Currency, run.ReportingCurrency));
        // The left side counts as present if there is any kept asset, or any derivative or
        // financing asset value above 1e-12. The tolerance treats tiny values as zero.
        bool hasSolvencyRatioLeft = package.Assets.Count > 0
            || package.Derivatives.Any(x => x.BaseValue > 1e-12)
            || package.SecuritiesFinancingTransactions.Any(x => x.AssetValue > 1e-12);
        bool hasSolvencyRatioRight = package.Liabilities.Count > 0
            || run.OtherLiabilities.Count > 0
            || package.Derivatives.Any(x => x.BaseValue < -1e-12)
            || package.SecuritiesFinancingTransactions.Any(x => x.LiabilityValue > 1e-12);
        // The flag needs both sides at once; a run with assets but no liabilities, other
        // liabilities, negative derivatives or financing liabilities gives false.
        summary.HasSolvencyRatioBalanceSheet = hasSolvencyRatioLeft && hasSolvencyRatioRight;
        // Without Solvency II the regimes run directly on the original run and this package, and
        // the method returns before concentration, SCR, risk margin or SolvencyIiCapitalRules are
        // computed.
        if (!solvencyIiCalculated)
        {
            if (IsInsuranceCapitalStandardEnabled(run))
            {
                // CalculateRegime receives a display label, the containment flag and an action
                // that stores the engine's result on the package.
                CalculateRegime(package, "ICS", containRegimeFailures,
                    () => package.InsuranceCapitalStandard = _ics.Calculate(run, package));
            }
            // Japan ESR, Korea K-ICS and Taiwan TW-ICS all reuse the _ics engine and differ only
            // in the IcsBasis argument.
            if (IsJapanEsrEnabled(run))
            {
                CalculateRegime(package, "Japan ESR", containRegimeFailures,
                    () => package.JapanEsr = _ics.Calculate(run, package, IcsBasis.JapanEsr));
            }
            if (IsKoreaKicsEnabled(run))
            {
                CalculateRegime(package, "Korea K-ICS", containRegimeFailures,
                    () => package.KoreaKics = _ics.Calculate(run, package, IcsBasis.KoreaKics));
            }
            if (IsTaiwanIcsEnabled(run))
            {
                CalculateRegime(package, "Taiwan TW-ICS", containRegimeFailures,
                    () => package.TaiwanIcs = _ics.Calculate(run, package, IcsBasis.TaiwanIcs));
            }
            if (IsBermudaBscrEnabled(run))
            {
                CalculateRegime(package, "Bermuda", containRegimeFailures,
                    () => package.BermudaBscr = _bermuda.Calculate(run, package));
            }
            if (IsNaicRbcEnabled(run))
            {
                CalculateRegime(package, "NAIC", containRegimeFailures,
                    () => package.NaicRiskBasedCapital = _naic.Calculate(run, package));
            }
            if (IsLicatEnabled(run))
            {
                CalculateRegime(package, "LICAT", containRegimeFailures,
                    () => package.Licat = _licat.Calculate(run, package));
            }
            if (IsMctEnabled(run))
            {
                CalculateRegime(package, "MCT", containRegimeFailures,
                    () => package.Mct = _mct.Calculate(run, package));
            }
            if (IsCrossEnabled(run))
            {
                CalculateRegime(package, "CROSS", containRegimeFailures,
                    () => package.Cross = _cross.Calculate(run, package));
            }
            if (IsLagicEnabled(run))
            {
                CalculateRegime(package, "LAGIC", containRegimeFailures,
                    () => package.Lagic = _lagic.Calculate(run, package));
            }
            if (IsHkRbcEnabled(run))
            {
                CalculateRegime(package, "HKRBC", containRegimeFailures,
                    () => package.HkRbc = _hkRbc.Calculate(run, package));
            }
            if (IsSgRbcEnabled(run))
            {
                CalculateRegime(package, "SGRBC", containRegimeFailures,
                    () => package.SgRbc = _sgRbc.Calculate(run, package));
            }
            if (IsSstEnabled(run))
            {
                // SST goes through the cached path, with a simulation count that SstSimulations
                // derives from the run and the projection flag.
                CalculateRegime(package, "SST", containRegimeFailures,
                    () => package.Sst = CalculateSstCached(run, package, SstSimulations(run, projectionOptimized), projectionOptimized));
            }
            if (IsSamEnabled(run))
            {
                CalculateRegime(package, "SAM", containRegimeFailures,
                    () => package.Sam = _sam.Calculate(run, package));
            }
            if (IsSandPEnabled(run))
            {
                // This engine also receives a callback that returns DomicileRegulatoryRatio for a
                // domicile, bound to this run and package.
                CalculateRegime(package, "S&P", containRegimeFailures,
                    () => package.SandP = _sandP.Calculate(run, package, domicile => DomicileRegulatoryRatio(run, package, domicile)));
            }
            return package;
        }
        // Concentration risk is computed from kept asset results only; its Scr later becomes the
        // sixth market module.
        phaseProgress?.Invoke("calculating concentration risk");
        package.Concentration = ConcentrationRiskCalculator.Calculate(run, package.Assets);
        // The per-asset standalone market SCR is skipped in projection mode. Asset ids must be
        // unique ignoring case, or ToDictionary throws, and results whose id has no input are left
        // unchanged.
        if (!projectionOptimized)
        {
            var assetsById = run.Assets.ToDictionary(
                x => x.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var assetResult in package.Assets)
            {
                if (assetsById.TryGetValue(assetResult.Id, out var assetInput))
                {
                    var components = AssetScrBreakdown(run, assetInput, assetResult);
                    assetResult.StandaloneMarketScr = StandaloneMarketScr(
                        run, components, assetResult.BindingDirection);
                }
            }
        }
        // The four bridge items default to 0 and are floored at 0, so a negative scalar counts as
        // zero. Only the residual on the next line may be negative.
        summary.QualifyingSubordinatedOwnFunds = Math.Max(0,
            Scalar(run, "QualifyingSubordinatedOwnFunds", 0));
        summary.ForeseeableDistributionsDeduction = Math.Max(0,
            Scalar(run, "ForeseeableDistributionsDeduction", 0));
        summary.GroupOwnFundsDeductions = Math.Max(0,
            Scalar(run, "GroupOwnFundsDeductions", 0));
        summary.NonSolvencyIiRegulatedEntityOwnFunds = Math.Max(0,
            Scalar(run, "NonSolvencyIiRegulatedEntityOwnFunds", 0));
        summary.OtherOwnFundsBridgeResidual = Scalar(run, "OtherOwnFundsBridgeResidual", 0);
        // The explicit bridge is used when any of the five items differs from zero by more than
        // 1e-12.
        summary.UsesExplicitOwnFundsBridge = Math.Abs(summary.QualifyingSubordinatedOwnFunds) > 1e-12 ||
            Math.Abs(summary.ForeseeableDistributionsDeduction) > 1e-12 ||
            Math.Abs(summary.GroupOwnFundsDeductions) > 1e-12 ||
            Math.Abs(summary.NonSolvencyIiRegulatedEntityOwnFunds) > 1e-12 ||
            Math.Abs(summary.OtherOwnFundsBridgeResidual) > 1e-12;
        // With subordinated funds 100, distributions 20, group deductions 10, non-Solvency II
        // funds 5 and residual -2, the adjustment is 100-20-10+5-2 = 73. When the bridge is not
        // used, the single OtherOwnFundsAdjustment scalar is read instead.
        summary.OtherOwnFundsAdjustment = summary.UsesExplicitOwnFundsBridge
            ? summary.QualifyingSubordinatedOwnFunds
              - summary.ForeseeableDistributionsDeduction
              - summary.GroupOwnFundsDeductions
              + summary.NonSolvencyIiRegulatedEntityOwnFunds
              + summary.OtherOwnFundsBridgeResidual
            : Scalar(run, "OtherOwnFundsAdjustment", 0);
        // These per-category interest figures are totals for reporting only. The interest SCR
        // itself comes from the own-funds difference computed below.
        summary.AssetInterestScr = package.Assets.Sum(a => a.InterestScr);
        summary.LiabilityInterestScr = package.Liabilities.Sum(l => l.InterestScr);
        summary.DerivativeInterestScr = package.Derivatives.Sum(x => x.InterestScr);
        summary.FinancingInterestScr = package.SecuritiesFinancingTransactions.Sum(x => x.InterestScr);
        // Own funds are assets minus liabilities net of reinsurance, plus signed derivative and
        // financing values. Unlike the sign split above, derivatives are netted here.
        double ownFundsBase = package.Assets.Sum(a => a.BaseValue)
            - package.Liabilities.Sum(l => l.BaseBel - l.ReinsuranceRecoverable)
            + package.Derivatives.Sum(x => x.BaseValue)
            + package.SecuritiesFinancingTransactions.Sum(x => x.BaseValue);
        // The same own-funds sum, taken on the up-shocked and down-shocked interest values and
        // recoverables of each item.
        double ownFundsUp = package.Assets.Sum(a => a.InterestUpValue)
            - package.Liabilities.Sum(l => l.InterestUpBel - l.ReinsuranceRecoverableUp)
            + package.Derivatives.Sum(x => x.InterestUpValue)
            + package.SecuritiesFinancingTransactions.Sum(x => x.InterestUpValue);
        double ownFundsDown = package.Assets.Sum(a => a.InterestDownValue)
            - package.Liabilities.Sum(l => l.InterestDownBel - l.ReinsuranceRecoverableDown)
            + package.Derivatives.Sum(x => x.InterestDownValue)
            + package.SecuritiesFinancingTransactions.Sum(x => x.InterestDownValue);
        // The linked-liability profile and the loss-absorbency state prepared here supply the
        // offsets and the net-of-absorbency adjustments for every market sub-module below.
        var interestLinkedProfile = AlvirioLinkedLiabilities.Profile(run, package);
        var lossAbsorbency = AlvirioLossAbsorbency.Prepare(run, package,
            interestLinkedProfile);
        var upInterestStress = lossAbsorbency.InterestStress(CurveScenario.Up,
            package.Assets);
        var downInterestStress = lossAbsorbency.InterestStress(CurveScenario.Down,
            package.Assets);
        // The net interest charge for each direction is the own-funds fall after the stressed own
        // funds are reduced by the deferred-tax guarantee cash-flow loss, floored at 0. With base
        // 1000, up 950 and a loss of 10, the offset is 1000-(950-10) = 60. It uses ownFundsUp and
        // ownFundsDown before the linked adjustment on the next lines, so this order matters.
        double upParticipatingOffset = Math.Max(0,
            ownFundsBase - (ownFundsUp - upInterestStress.NetDeferredTaxGuaranteeCashflowLoss));
        double downParticipatingOffset = Math.Max(0,
            ownFundsBase - (ownFundsDown - downInterestStress.NetDeferredTaxGuaranteeCashflowLoss));
        // From here on the stressed own funds include the linked technical-provision loss;
        // MarketScrWithout below captures these adjusted values.
        ownFundsUp -= upInterestStress.NetLinkedTechnicalProvisionLoss;
        ownFundsDown -= downInterestStress.NetLinkedTechnicalProvisionLoss;
        // Each loss is floored at 0. With base 1000, up 940 and down 1010, the losses are 60 and
        // 0, so InterestScr is 60 and the binding direction is Up. A tie also binds Up.
        double interestUpLoss = Math.Max(0, ownFundsBase - ownFundsUp);
        double interestDownLoss = Math.Max(0, ownFundsBase - ownFundsDown);
        summary.InterestUpLoss = interestUpLoss;
        summary.InterestDownLoss = interestDownLoss;
        summary.InterestScr = Math.Max(interestUpLoss, interestDownLoss);
        summary.InterestBindingDirection = interestUpLoss >= interestDownLoss ? "Up" : "Down";
        summary.CreditDerivativeSpreadScr = package.Derivatives.Sum(d => d.CreditDerivativeSpreadScr);
        // Only non-credit derivatives add their underlying spread-widening loss, while credit
        // derivatives add their own spread SCR; this keeps a derivative from being counted under
        // both terms.
        double nonCreditDerivativeSpreadLoss = package.Derivatives
            .Where(d => !DerivativeCatalog.IsCreditDerivative(d.DerivativeType))
            .Sum(d => d.UnderlyingSpreadWideningLoss);
        double assetSpreadLoss = package.Assets.Sum(a => a.SpreadScr);
        double linkedSpreadOffset = interestLinkedProfile.OtherOffset(
            package.Assets, a => a.SpreadScr);
        var spreadChange = lossAbsorbency.AssetStress(
            package.Assets, a => a.SpreadScr, false);
        // The gross spread SCR takes asset spread losses, removes the linked and matching
        // adjustment offsets, adds the derivative terms and the linked technical-provision loss,
        // and is floored at 0.
        summary.SpreadScr = Math.Max(0, assetSpreadLoss - linkedSpreadOffset
            - summary.MatchingAdjustmentSpreadOffset + summary.CreditDerivativeSpreadScr
            + nonCreditDerivativeSpreadLoss + spreadChange.NetLinkedTechnicalProvisionLoss);
        // The net charge swaps the linked technical-provision loss for the deferred-tax guarantee
        // cash-flow loss. Because it starts from the floored SpreadScr, it equals the unfloored
        // difference only when SpreadScr was not clipped.
        double ownFundsCharge = Math.Max(0,
            summary.SpreadScr - spreadChange.NetLinkedTechnicalProvisionLoss
                 + spreadChange.NetDeferredTaxGuaranteeCashflowLoss);
        var assetInputById = run.Assets.ToDictionary(
            x => x.Id, StringComparer.OrdinalIgnoreCase);
        double propertyStress = Scalar(run, "PropertyStress", 0.25);
        // The FX shock defaults to 0.25 when the run supplies no FxStress scalar, and it is used
        // by every FxScrOf call below.
        double fxStress = Scalar(run, "FxStress", 0.25);
        double physicalType1EquityLoss = package.Assets.Sum(r => r.EquityType1Scr);
        double physicalType2EquityLoss = package.Assets.Sum(r => r.EquityType2Scr);
        // Derivative equity losses go to type 1 or type 2 by their EquityStressIsType2 flag, so
        // each derivative adds to exactly one of the two sums.
        double otherDerivativeType1Loss = package.Derivatives.Where(d => !d.EquityStressIsType2)
            .Sum(d => d.EquityStressLoss);
        double otherDerivativeType2Loss = package.Derivatives.Where(d => d.EquityStressIsType2)
            .Sum(d => d.EquityStressLoss);
        double linkedType1Offset = interestLinkedProfile.EquityOffset(
            package.Assets, r => r.EquityType1Scr);
        double linkedType2Offset = interestLinkedProfile.EquityOffset(
            package.Assets, r => r.EquityType2Scr);
        var type1Change = lossAbsorbency.AssetStress(package.Assets, r => r.EquityType1Scr, true);
        var type2Change = lossAbsorbency.AssetStress(package.Assets, r => r.EquityType2Scr, true);
        // Each gross equity type is its physical loss, less the linked offset, plus derivative
        // losses and the linked technical-provision loss, floored at 0.
        summary.EquityType1Scr = Math.Max(0, physicalType1EquityLoss - linkedType1Offset
            + otherDerivativeType1Loss + type1Change.NetLinkedTechnicalProvisionLoss);
        summary.EquityType2Scr = Math.Max(0, physicalType2EquityLoss - linkedType2Offset
            + otherDerivativeType2Loss + type2Change.NetLinkedTechnicalProvisionLoss);
        // The two equity types are combined by AggregateEquity with the run's type 1/type 2
        // correlation.
        summary.EquityScr = AlternativeInvestmentEngine.AggregateEquity(
            summary.EquityType1Scr, summary.EquityType2Scr,
            AlternativeInvestmentEngine.Type1Type2Correlation(run));
        // The net equity charge repeats the gross build but uses the deferred-tax guarantee
        // cash-flow loss of each type, combined with the same correlation.
        double equityCharge = AlternativeInvestmentEngine.AggregateEquity(
            Math.Max(0, physicalType1EquityLoss - linkedType1Offset + otherDerivativeType1Loss
                + type1Change.NetDeferredTaxGuaranteeCashflowLoss),
            Math.Max(0, physicalType2EquityLoss - linkedType2Offset + otherDerivativeType2Loss
                + type2Change.NetDeferredTaxGuaranteeCashflowLoss),
            AlternativeInvestmentEngine.Type1Type2Correlation(run));
        // Property follows the equity pattern: the gross figure adds the linked
        // technical-provision loss and the net charge adds the deferred-tax guarantee loss
        // instead.
        double physicalPropertyLoss = package.Assets.Sum(r => r.PropertyScr);
        double linkedPropertyOffset = interestLinkedProfile.OtherOffset(package.Assets, r => r.PropertyScr);
        double otherDerivativePropertyLoss = package.Derivatives.Sum(d => d.PropertyStressLoss);
        var propertyChange = lossAbsorbency.AssetStress(package.Assets, r => r.PropertyScr, false);
        summary.PropertyScr = Math.Max(0, physicalPropertyLoss - linkedPropertyOffset
            + otherDerivativePropertyLoss + propertyChange.NetLinkedTechnicalProvisionLoss);
        double propertyCharge = Math.Max(0, physicalPropertyLoss - linkedPropertyOffset
            + otherDerivativePropertyLoss + propertyChange.NetDeferredTaxGuaranteeCashflowLoss);
        // Asset-level FX losses are added after FxScrOf, so they are not netted against currency
        // exposures.
        double structuredFxLoss = package.Assets.Sum(r => r.FxScr);
        // The net exposures are keyed by currency. fxNet is reused, unchanged, by the net charge
        // and by MarketScrWithout.
        var fxNet = FxNetExposures(run, package);
        summary.FxScr = FxScrOf(run, fxNet, fxStress) + structuredFxLoss;
        // The net FX charge runs FxScrOf on exposures that the loss-absorbency state has adjusted
        // from fxNet.
        double fxCharge = FxScrOf(run, lossAbsorbency.NetCurrencyExposures(
            fxNet, package.Assets, fxStress), fxStress) + structuredFxLoss;
        summary.ConcentrationScr = package.Concentration.Scr;
        phaseProgress?.Invoke("aggregating market SCR");
        // The module order (interest, equity, property, spread, FX, concentration) has to match
        // the row order of MarketCorrelationMatrix, which is also chosen by the interest binding
        // direction.
        var moduleCapitals = new double[]
        {
            summary.InterestScr, summary.EquityScr, summary.PropertyScr, summary.SpreadScr,
            summary.FxScr, summary.ConcentrationScr
        };
        summary.MarketScr = Aggregate(moduleCapitals, MarketCorrelationMatrix(run, summary.InterestBindingDirection));
        // The net interest term is the larger of the two participating offsets. Its own direction
        // picks the correlation matrix for the net market aggregation, independently of the gross
        // binding direction.
        double ownFundsMarketUp = Math.Max(upParticipatingOffset, downParticipatingOffset);
        double ownFundsMarket = Aggregate(new double[]
        {
            ownFundsMarketUp, equityCharge, propertyCharge, ownFundsCharge, fxCharge,
            summary.ConcentrationScr
        }, MarketCorrelationMatrix(run,
            upParticipatingOffset >= downParticipatingOffset ? "Up" : "Down"));
        phaseProgress?.Invoke("calculating underwriting / counterparty SCR");
        // Art 192 RM_fin needs the gross market SCR as if the given derivatives were not held:
        // each derivative term above is rebuilt without them and aggregated the same way.
        double MarketScrWithout(IReadOnlySet<string> derivativeIds)
        {
            // Derivatives are split by id into removed and held. Removed values come out of base
            // and stressed own funds, while held derivatives rebuild the spread, equity and
            // property terms. The physical, linked and loss-absorbency parts are reused unchanged.
            var removed = package.Derivatives.Where(d => derivativeIds.Contains(d.Id)).ToList();
            var held = package.Derivatives.Where(d => !derivativeIds.Contains(d.Id)).ToList();
            double baseWithout = ownFundsBase - removed.Sum(d => d.BaseValue);
            // ownFundsUp and ownFundsDown already include the linked technical-provision loss at
            // this point, so the interest loss here matches the gross InterestScr when the set is
            // empty.
            double upLoss = Math.Max(0, baseWithout - (ownFundsUp - removed.Sum(d => d.InterestUpValue)));
            double downLoss = Math.Max(0, baseWithout - (ownFundsDown - removed.Sum(d => d.InterestDownValue)));
            double spread = Math.Max(0, assetSpreadLoss - linkedSpreadOffset
                - summary.MatchingAdjustmentSpreadOffset + held.Sum(d => d.CreditDerivativeSpreadScr)
                + held.Where(d => !DerivativeCatalog.IsCreditDerivative(d.DerivativeType)).Sum(d => d.UnderlyingSpreadWideningLoss)
                + spreadChange.NetLinkedTechnicalProvisionLoss);
            double equity = AlternativeInvestmentEngine.AggregateEquity(
                Math.Max(0, physicalType1EquityLoss - linkedType1Offset
                    + held.Where(d => !d.EquityStressIsType2).Sum(d => d.EquityStressLoss) + type1Change.NetLinkedTechnicalProvisionLoss),
                Math.Max(0, physicalType2EquityLoss - linkedType2Offset
                    + held.Where(d => d.EquityStressIsType2).Sum(d => d.EquityStressLoss) + type2Change.NetLinkedTechnicalProvisionLoss),
                AlternativeInvestmentEngine.Type1Type2Correlation(run));
            double property = Math.Max(0, physicalPropertyLoss - linkedPropertyOffset
                + held.Sum(d => d.PropertyStressLoss) + propertyChange.NetLinkedTechnicalProvisionLoss);
            // A copy is made so fxNet stays unchanged. Each removed exposure is subtracted per
            // currency, and a currency missing from the copy starts at 0: a USD net of 50 with a
            // removed 20 gives 30.
            var fxWithout = new Dictionary<string, double>(fxNet, StringComparer.OrdinalIgnoreCase);
            foreach (var exposure in removed.SelectMany(d => d.CurrencyExposures))
                fxWithout[exposure.Currency] = fxWithout.GetValueOrDefault(exposure.Currency) - exposure.BaseCurrencyExposure;
            double fx = FxScrOf(run, fxWithout, fxStress) + structuredFxLoss;
            // Concentration is not recomputed, and the binding direction is chosen again from the
            // rebuilt interest losses.
            return Aggregate(new[]
            {
                Math.Max(upLoss, downLoss), equity, property, spread, fx, summary.ConcentrationScr
            }, MarketCorrelationMatrix(run, upLoss >= downLoss ? "Up" : "Down"));
        }
        package.AlvirioDerivativeCounterparty = AlvirioDerivativeCounterpartyRisk.Applies(run)
            ? AlvirioDerivativeCounterpartyRisk.Exposures(run, package.Derivatives,
                summary.MarketScr, MarketScrWithout, cqs => OtherScrModuleEngine.ProbabilityOfDefault(run, cqs))
            : null;
        // Derivative counterparty exposures are built just above only when
        // AlvirioDerivativeCounterpartyRisk.Applies, and they receive the gross MarketScr and
        // MarketScrWithout; otherwise null is passed here.
        summary.CounterpartyScr = _otherScr.Counterparty(run, package.Assets,
            package.AlvirioDerivativeCounterparty).Amount;
        summary.LifeUwScr = _otherScr.Life(run, lossAbsorbency.LifeGross).Amount;
        // The net life figure is recomputed from LifeNet only when participating business is
        // present; otherwise it equals the gross life SCR.
        double ownFundsLife = lossAbsorbency.HasParticipating
            ? _otherScr.Life(run, lossAbsorbency.LifeNet).Amount : summary.LifeUwScr;
        summary.HealthUwScr = _otherScr.Health(run).Amount;
        summary.NonLifeUwScr = _otherScr.NonLife(run).Amount;
        summary.CapitalModelMode = run.CapitalModelMode;
        // The Standard Formula copies are taken before any anchoring, so they keep the formula
        // values after the module fields are replaced below.
        summary.StandardFormulaMarketScr = summary.MarketScr;
        summary.StandardFormulaCounterpartyScr = summary.CounterpartyScr;
        summary.StandardFormulaLifeUwScr = summary.LifeUwScr;
        summary.StandardFormulaHealthUwScr = summary.HealthUwScr;
        summary.StandardFormulaNonLifeUwScr = summary.NonLifeUwScr;
        var basicModuleCapitals = new double[]
        {
            summary.MarketScr, summary.CounterpartyScr, summary.LifeUwScr,
            summary.HealthUwScr, summary.NonLifeUwScr
        };
        // The module order (market, counterparty, life, health, non-life) has to match
        // BasicCorrelationMatrix. The net basic SCR below uses the same matrix with the net market
        // and net life terms.
        summary.StandardFormulaBasicScr = Aggregate(basicModuleCapitals,
            BasicCorrelationMatrix(run));
        double ownFundsBasic = Aggregate(new double[]
        {
            ownFundsMarket, summary.CounterpartyScr, ownFundsLife,
            summary.HealthUwScr, summary.NonLifeUwScr
        }, BasicCorrelationMatrix(run));
        double futureDiscretionaryBenefits = lossAbsorbency.FutureDiscretionaryBenefits;
        // The calculated absorption is the gross-minus-net basic SCR clipped to between 0 and
        // future discretionary benefits. With gross 500, net 420 and benefits 50, it is min(80,
        // 50) = 50.
        double interestDerivativeAbsorption = Math.Max(0, Math.Min(
            summary.StandardFormulaBasicScr - ownFundsBasic,
            futureDiscretionaryBenefits));
        // A supplied LacTp is recorded alongside the calculated one; Supplied shows whether one
        // was given, and SuppliedAmount floors it at 0.
        double? requestedLacTp = SuppliedScalar(run, "LacTp");
        package.LossAbsorbency = new AlvirioLossAbsorbencyResult
        {
            FutureDiscretionaryBenefits = futureDiscretionaryBenefits,
            BasicScr = summary.StandardFormulaBasicScr,
            NetBasicScr = ownFundsBasic,
            NetMarketScr = ownFundsMarket,
            NetLifeUwScr = ownFundsLife,
            Calculated = interestDerivativeAbsorption,
            Supplied = requestedLacTp.HasValue,
            SuppliedAmount = Math.Max(0, requestedLacTp ?? 0.0),
            Blocks = lossAbsorbency.Blocks(),
            SubModules =
            [
                new AlvirioLossAbsorbencyRow
                {
                    // Each row pairs a gross figure with its net counterpart. The interest row's
                    // net is the larger participating offset, and counterparty, health, non-life
                    // and concentration are the same gross and net.
                    Module = "Market", Item = "Interest rate",
                    Gross = summary.InterestScr, Net = ownFundsMarketUp
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Equity",
                    Gross = summary.EquityScr, Net = equityCharge
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Property",
                    Gross = summary.PropertyScr, Net = propertyCharge
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Spread",
                    Gross = summary.SpreadScr, Net = ownFundsCharge
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Currency",
                    Gross = summary.FxScr, Net = fxCharge
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Concentration",
                    Gross = summary.ConcentrationScr, Net = summary.ConcentrationScr
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Market", Item = "Market SCR",
                    Gross = summary.MarketScr, Net = ownFundsMarket
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Counterparty", Item = "Counterparty default SCR",
                    Gross = summary.CounterpartyScr, Net = summary.CounterpartyScr
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Life", Item = "Life underwriting SCR",
                    Gross = summary.LifeUwScr, Net = ownFundsLife
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Health", Item = "Health underwriting SCR",
                    Gross = summary.HealthUwScr, Net = summary.HealthUwScr
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Non-life", Item = "Non-life underwriting SCR",
                    Gross = summary.NonLifeUwScr, Net = summary.NonLifeUwScr
                },
                new AlvirioLossAbsorbencyRow
                {
                    Module = "Basic SCR", Item = "Basic SCR",
                    Gross = summary.StandardFormulaBasicScr, Net = ownFundsBasic
                }
            ]
        };
        package.OperationalRisk = CalculateOperationalRisk(run,
            summary.StandardFormulaBasicScr, interestDerivativeAbsorption);
        // Operational risk gets the Standard Formula basic SCR and the calculated absorption. The
        // formula total is basic plus operational minus its total adjustment, floored at 0.
        summary.StandardFormulaOperationalRisk = package.OperationalRisk.OperationalScr;
        summary.StandardFormulaTotalScr = Math.Max(0,
            summary.StandardFormulaBasicScr + package.OperationalRisk.OperationalScr
            - package.OperationalRisk.TotalAdjustment);
        // Outside Standard Formula mode each module is replaced by EffectiveCapital, keyed by the
        // module name, from its formula value and the base run's formula value (null on a base
        // run).
        if (run.CapitalModelMode != CapitalModelMode.StandardFormula)
        {
            summary.MarketScr = EffectiveCapital(run, "Market",
                summary.StandardFormulaMarketScr,
                baseCapitalReference?.StandardFormulaMarketScr);
            summary.CounterpartyScr = EffectiveCapital(run, "Counterparty",
                summary.StandardFormulaCounterpartyScr,
                baseCapitalReference?.StandardFormulaCounterpartyScr);
            summary.LifeUwScr = EffectiveCapital(run, "Life",
                summary.StandardFormulaLifeUwScr,
                baseCapitalReference?.StandardFormulaLifeUwScr);
            summary.HealthUwScr = EffectiveCapital(run, "Health",
                summary.StandardFormulaHealthUwScr,
                baseCapitalReference?.StandardFormulaHealthUwScr);
            summary.NonLifeUwScr = EffectiveCapital(run, "NonLife",
                summary.StandardFormulaNonLifeUwScr,
                baseCapitalReference?.StandardFormulaNonLifeUwScr);
        }
        // In Standard Formula mode nothing was replaced, so this equals StandardFormulaBasicScr.
        // The pre-anchor value is stored so that later scenario runs can use it as an anchor.
        double preAnchorBasic = Aggregate(new double[]
        {
            summary.MarketScr, summary.CounterpartyScr, summary.LifeUwScr,
            summary.HealthUwScr, summary.NonLifeUwScr
        }, BasicCorrelationMatrix(run));
        summary.PreAnchorBasicScr = preAnchorBasic;
        summary.BasicScr = run.CapitalModelMode == CapitalModelMode.StandardFormula
            ? preAnchorBasic
            : EffectiveCapital(run, "Basic", preAnchorBasic,
                baseCapitalReference?.PreAnchorBasicScr);
        // Standard Formula mode takes operational risk, LacTp and LacDt straight from the first
        // operational calculation.
        if (run.CapitalModelMode == CapitalModelMode.StandardFormula)
        {
            summary.OperationalRisk = package.OperationalRisk.OperationalScr;
            summary.LacTp = package.OperationalRisk.AppliedLacTp;
            summary.LacDt = package.OperationalRisk.AppliedLacDt;
            summary.TotalScr = summary.StandardFormulaTotalScr;
        }
        else
        {
            // Otherwise operational risk is recalculated on the effective basic SCR, and its
            // operational figure, LacTp and LacDt are then anchored one by one.
            var investigation = CalculateOperationalRisk(run, summary.BasicScr,
                interestDerivativeAbsorption);
            summary.PreAnchorOperationalRisk = investigation.OperationalScr;
            summary.OperationalRisk = EffectiveCapital(run, "Operational",
                investigation.OperationalScr,
                baseCapitalReference?.PreAnchorOperationalRisk);
            double preAnchorLacTp = investigation.AppliedLacTp;
            summary.PreAnchorLacTp = preAnchorLacTp;
            summary.LacTp = EffectiveAdjustment(run, "LacTp", preAnchorLacTp,
                baseCapitalReference?.PreAnchorLacTp);
            double preAnchorLacDt = investigation.AppliedLacDt;
            summary.PreAnchorLacDt = preAnchorLacDt;
            // For a PIM proxy scenario, LacDt scales the base LacDt by the ratio of capital loads
            // net of LacTp. With base BSCR 800, operational 50 and LacTp 100, the load is 750;
            // with base LacDt 75 and scenario load 600, LacDt is 600×75/750 = 60. Without a
            // positive base load and LacDt, it falls back to EffectiveAdjustment.
            if (run.CapitalModelMode == CapitalModelMode.PimProxy && baseCapitalReference != null)
            {
                double preAnchorLacTpLoad = Math.Max(0,
                    baseCapitalReference.BasicScr + baseCapitalReference.OperationalRisk
                    - baseCapitalReference.LacTp);
                double postAnchorLacTpLoad = Math.Max(0,
                    summary.BasicScr + summary.OperationalRisk - summary.LacTp);
                if (preAnchorLacTpLoad > 1e-12 && baseCapitalReference.LacDt > 0)
                    summary.LacDt = postAnchorLacTpLoad * baseCapitalReference.LacDt / preAnchorLacTpLoad;
                else
                    summary.LacDt = EffectiveAdjustment(run, "LacDt", preAnchorLacDt,
                        baseCapitalReference.PreAnchorLacDt);
            }
            else
            {
                // With no base reference or in another mode, LacDt is adjusted without an anchor.
                summary.LacDt = EffectiveAdjustment(run, "LacDt", preAnchorLacDt, null);
            }
            // The recoverability cap is applied after anchoring and scaling, so it limits the
            // final LacDt.
            if (investigation.LacDtRecoverabilityCap.HasValue)
                summary.LacDt = Math.Min(summary.LacDt,
                    investigation.LacDtRecoverabilityCap.Value);
            // The recalculated result is overwritten with the effective figures, so
            // package.OperationalRisk shows what was applied when the risk margin is rolled below.
            investigation.OperationalScr = summary.OperationalRisk;
            investigation.AppliedLacTp = summary.LacTp;
            investigation.LacDt = summary.LacDt;
            investigation.AppliedLacDt = summary.LacDt;
            investigation.TotalAdjustment = summary.LacTp + summary.LacDt;
            package.OperationalRisk = investigation;
            // The total is floored at 0 before anchoring, and the pre-anchor value is stored as
            // the next anchor.
            double preAnchorTotal = Math.Max(0,
                summary.BasicScr + summary.OperationalRisk
                - summary.LacTp - summary.LacDt);
            summary.PreAnchorTotalScr = preAnchorTotal;
            summary.TotalScr = EffectiveCapital(run, "Total", preAnchorTotal,
                baseCapitalReference?.PreAnchorTotalScr);
        }
        phaseProgress?.Invoke("finalising capital aggregation");
        // The label depends only on the mode and on whether a base reference was given; any other
        // mode falls back to the enum name.
        summary.ScenarioScrMethod = run.CapitalModelMode switch
        {
            CapitalModelMode.StandardFormula => baseCapitalReference == null
                ? "Standard Formula"
                : "Scenario-recalculated Standard Formula",
            CapitalModelMode.PimProxy => baseCapitalReference == null
                ? "PIM proxy — Base external-capital anchors"
                : "PIM proxy — scenario-recalculated from Base anchors",
            CapitalModelMode.ExternalCapital => "External capital — supplied amount",
            _ => run.CapitalModelMode.ToString()
        };
        // The risk margin is rolled only after total SCR and operational risk are final, since it
        // reads both the summary and package.OperationalRisk.
        phaseProgress?.Invoke("rolling risk margin");
        package.RiskMargin = CalculateRiskMargin(run, curves, summary,
            package.OperationalRisk);
        summary.RiskMargin = package.RiskMargin.RiskMargin;
        SolvencyIiCapitalRules.ApplyToPackage(run, package);
        // Every regime engine values on the other-regimes basis of this package (the view of the
        // run without Solvency II, its best estimates rebuilt without the Solvency II matching and
        // volatility adjustments), the basis the public Calculate<Regime> methods use. It is built
        // once, on the first regime that needs it.
        var shared = new Lazy<(RunModel Run, CalculationPackage Shared)>(() =>
            OtherRegimesBasis(run, package, projectionOptimized));
        // The regimes run in the same order as in the early branch, but on the shared basis; an
        // engine that never runs leaves OtherRegimesBasis uncalled.
        if (IsInsuranceCapitalStandardEnabled(run))
        {
            CalculateRegime(package, "ICS", containRegimeFailures,
                () => package.InsuranceCapitalStandard = _ics.Calculate(
                    shared.Value.Run, shared.Value.Shared));
        }
        if (IsJapanEsrEnabled(run))
        {
            CalculateRegime(package, "Japan ESR", containRegimeFailures,
                () => package.JapanEsr = _ics.Calculate(
                    shared.Value.Run, shared.Value.Shared, IcsBasis.JapanEsr));
        }
        if (IsKoreaKicsEnabled(run))
        {
            CalculateRegime(package, "Korea K-ICS", containRegimeFailures,
                () => package.KoreaKics = _ics.Calculate(
                    shared.Value.Run, shared.Value.Shared, IcsBasis.KoreaKics));
        }
        if (IsTaiwanIcsEnabled(run))
        {
            CalculateRegime(package, "Taiwan TW-ICS", containRegimeFailures,
                () => package.TaiwanIcs = _ics.Calculate(
                    shared.Value.Run, shared.Value.Shared, IcsBasis.TaiwanIcs));
        }
        if (IsBermudaBscrEnabled(run))
        {
            CalculateRegime(package, "Bermuda", containRegimeFailures,
                () => package.BermudaBscr = _bermuda.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsNaicRbcEnabled(run))
        {
            CalculateRegime(package, "NAIC", containRegimeFailures,
                () => package.NaicRiskBasedCapital = _naic.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsLicatEnabled(run))
        {
            CalculateRegime(package, "LICAT", containRegimeFailures,
                () => package.Licat = _licat.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsMctEnabled(run))
        {
            CalculateRegime(package, "MCT", containRegimeFailures,
                () => package.Mct = _mct.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsCrossEnabled(run))
        {
            CalculateRegime(package, "CROSS", containRegimeFailures,
                () => package.Cross = _cross.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsLagicEnabled(run))
        {
            CalculateRegime(package, "LAGIC", containRegimeFailures,
                () => package.Lagic = _lagic.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsHkRbcEnabled(run))
        {
            CalculateRegime(package, "HKRBC", containRegimeFailures,
                () => package.HkRbc = _hkRbc.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsSgRbcEnabled(run))
        {
            CalculateRegime(package, "SGRBC", containRegimeFailures,
                () => package.SgRbc = _sgRbc.Calculate(shared.Value.Run, shared.Value.Shared));
        }
        if (IsSstEnabled(run))
        {
            // The SST simulation count is still taken from the original run, not the shared basis.
            CalculateRegime(package, "SST", containRegimeFailures,
                () => package.Sst = CalculateSstCached(
                    shared.Value.Run, shared.Value.Shared, SstSimulations(run, projectionOptimized), projectionOptimized));
        }
        if (IsSamEnabled(run))
        {
            CalculateRegime(package, "SAM", containRegimeFailures,
                () => package.Sam = _sam.Calculate(
                    shared.Value.Run, shared.Value.Shared));
        }
        if (IsSandPEnabled(run))
        {
            // The domicile callback is bound to the original run and package, while the engine
            // itself values on the shared basis.
            CalculateRegime(package, "S&P", containRegimeFailures,
                () => package.SandP = _sandP.Calculate(shared.Value.Run, shared.Value.Shared,
                    domicile => DomicileRegulatoryRatio(run, package, domicile)));
        }
        // The returned package holds the Solvency II results together with every regime result
        // that was computed.
        return package;
    }
}
