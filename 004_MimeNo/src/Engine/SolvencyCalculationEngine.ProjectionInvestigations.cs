/*
 * Builds per-item cashflow and valuation detail, both for projection and for interactive
 * investigation of a single asset, liability, derivative or securities financing transaction. For
 * assets, FloatingCashflowRowsForProjection tries a fixed sequence of asset-type checks, uses the
 * first cashflow producer that matches, and turns each cashflow into a numbered row discounted on
 * the base curve with the precomputed solved spread. The ForProjection methods stay on the Base
 * scenario and do not call CalculateCore. The public Investigate methods resolve the run's active
 * scenario and key-rate bucket, then work on the run returned by DeepClone or PrepareScenarioRun.
 * They run CalculateCore on it, prefer the package's result for the item, and add SCR breakdowns
 * and a snapshot before passing the investigation to evidence capture.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Returns one row per projected cashflow for the asset under the Base scenario, reusing the
    /// solved valuation spread from an earlier valuation rather than solving it again.
    /// </summary>
    internal IReadOnlyList<AssetValuationRow> FloatingCashflowRowsForProjection(
        RunModel run,
        AssetInput asset,
        AssetResult precomputedResult)
    {
        // Every input is required, and a null input throws before any curve work starts.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(precomputedResult);

        // One curve set serves both the discounting closure and every cashflow producer below, so
        // all rows for an asset are built from the same curves.
        var curves = new CurveSet(run.Curves);

        // For assets with explicit cashflows, the rows come straight from InvestigateAssetCore, so
        // the closure and AddRow below never run for them.
        if (UsesExplicitCashflows(asset.ValuationCashflowSource))
        {
            return InvestigateAssetCore(run, asset, precomputedResult).Rows;
        }

        var rows = new List<AssetValuationRow>();

        // The base curve's asset discount rate (market swap plus the solved spread), as in the
        // asset's valuation.
        double discountFactorForAsset(RunModel baseRun, double timeYears) => DiscountFactor(
            curves.AssetDiscountRate(baseRun.Regime, asset.Currency, CurveScenario.Base, timeYears,
                precomputedResult.SolvedValuationSpread), timeYears);

        // Every branch below funnels its cashflows through this helper, so numbering, discounting
        // and the reference-rate default are identical across asset types.
        void AddRow(
            DateTime? paymentDate,
            double timeYears,
            double openingPrincipal,
            double couponRate,
            double couponCashflow,
            double principalCashflow,
            double totalCashflow,
            double? referenceRate)
        {
            // Period is read before the row is added, so rows are numbered from zero in the order
            // they arrive: the first row gets 0, the third gets 2. A null reference rate is stored
            // as 0, which is what every non-floating path produces.
            rows.Add(new AssetValuationRow
            {
                Period = rows.Count,
                PaymentDate = paymentDate,
                TimeYears = timeYears,
                OpeningPrincipal = openingPrincipal,
                CouponRate = couponRate,
                CouponCashflow = couponCashflow,
                PrincipalCashflow = principalCashflow,
                TotalCashflow = totalCashflow,
                BaseDiscountFactor = discountFactorForAsset(run, timeYears),
                MarketSwapRate = referenceRate ?? 0d
            });
        }

        // The checks run in a fixed order and each returns, so an asset that matches more than one
        // check is handled only by the first branch it matches.
        if (SecuritisationValuation.IsSecuritisation(asset))
        {
            // The securitisation is projected on Base curves, and only the invested tranche's
            // waterfall rows are kept for lookup by period.
            var projection = SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base, null);
            var invested = SecuritisationValuation.InvestedTranche(run, asset);
            var holdingShare = SecuritisationValuation.HoldingShare(run, asset);
            // ToDictionary throws if the invested tranche has two waterfall rows with the same
            // period.
            var waterfallByPeriod = projection.WaterfallRows
                .Where(x => x.TrancheId.Equals(invested.TrancheId, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(x => x.Period);

            foreach (var cashflow in projection.InvestedCashflows)
            {
                // A period with no waterfall row leaves waterfall null, so opening principal and
                // coupon rate fall back to 0 while the cashflow amounts are still recorded.
                waterfallByPeriod.TryGetValue(cashflow.Period, out var waterfall);
                // Opening balance is scaled to the holding: a tranche balance of 1,000,000 with a
                // holding share of 0.25 gives 250,000. The reference rate is reported only when
                // the tranche's rate type is Floating, compared case-insensitively.
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    (waterfall?.OpeningBalance ?? 0d) * holdingShare,
                    waterfall?.CouponRate ?? 0d,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    invested.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase)
                        ? waterfall?.ReferenceRate
                        : null);
            }

            return rows;
        }

        // For catastrophe-linked fixed income, the index rate is shown only for floating assets
        // and is otherwise left for AddRow to default.
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            foreach (var cashflow in AlternativeInvestmentEngine.CashflowDetails(run, asset, curves, CurveScenario.Base, null))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    asset.IsFloating ? cashflow.IndexRate : null);
            }

            return rows;
        }

        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
        {
            // This is the only producer that receives the solved valuation spread, so its
            // cashflows as well as its discount factors depend on the precomputed result.
            foreach (var cashflow in StructuredOptionalFixedIncomeEngine.CashflowDetails(
                run,
                asset,
                curves,
                CurveScenario.Base,
                precomputedResult.SolvedValuationSpread,
                null))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    asset.IsFloating ? cashflow.IndexRate : null);
            }

            return rows;
        }


        // Direct loans and mortgages follow the same pattern, with the index rate reported only
        // when the asset floats.
        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
        {
            foreach (var cashflow in DirectLoanMortgageEngine.CashflowDetails(run, asset, curves, CurveScenario.Base, null))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    asset.IsFloating ? cashflow.IndexRate : null);
            }

            return rows;
        }

        if (NominalGiltEngine.IsNominalGovernmentBond(asset))
        {
            // A fresh gilt engine is created for each call, keyed on the valuation date. Nominal
            // gilt rows never carry a reference rate.
            var engine = new NominalGiltEngine(run.ValuationDate);
            foreach (var cashflow in engine.Generate(asset))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    null);
            }

            return rows;
        }

        if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            // Inflation-linked gilt cashflows are generated for the Base scenario by name,
            // matching the Base discounting used in AddRow.
            var engine = new InflationLinkedGiltEngine(run);
            foreach (var cashflow in engine.Generate(asset, "Base"))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    null);
            }

            return rows;
        }

        // Assets whose schedule can be generated from exact payment dates use that schedule, with
        // no reference rate.
        if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
        {
            foreach (var cashflow in ExactDateFixedIncomeScheduleEngine.GenerateAssetCashflowDetails(asset, run.ValuationDate))
            {
                AddRow(
                    cashflow.PaymentDate,
                    cashflow.TimeYears,
                    cashflow.OpeningPrincipal,
                    cashflow.CouponRate,
                    cashflow.CouponCashflow,
                    cashflow.PrincipalCashflow,
                    cashflow.TotalCashflow,
                    null);
            }

            return rows;
        }

        // Any asset that matched none of the checks falls through to the generic generator, which
        // reports an index rate only for floating assets.
        foreach (var cashflow in CashflowGenerator.AssetCashflowDetails(asset, curves, run.Regime, CurveScenario.Base, null, run.ValuationDate))
        {
            AddRow(
                cashflow.PaymentDate,
                cashflow.TimeYears,
                cashflow.OpeningPrincipal,
                cashflow.CouponRate,
                cashflow.CouponCashflow,
                cashflow.PrincipalCashflow,
                cashflow.TotalCashflow,
                asset.IsFloating ? cashflow.IndexRate : null);
        }

        return rows;
    }
    /// <summary>
    /// Liability projection delegates to the shared core with a null final argument, and passes
    /// through any precomputed result so it can be reused.
    /// </summary>
    internal LiabilityInvestigation InvestigateLiabilityForProjection(
        RunModel run,
        LiabilityInput liability,
        LiabilityResult? precomputedResult = null)
        => InvestigateLiabilityCore(run, liability, precomputedResult, null);

    /// <summary>
    /// Values and projects the derivative on the run's own curves under the Base labels. SCR
    /// components and the calculation snapshot are left unset, unlike InvestigateDerivative.
    /// </summary>
    internal DerivativeInvestigation InvestigateDerivativeForProjection(
        RunModel run,
        DerivativeInput derivative)
    {
        var cashflowCurves = new CurveSet(run.Curves);
        var result = DerivativeValuation.Calculate(run, derivative, cashflowCurves);
        var rows = DerivativeValuation.GenerateCashflows(run, derivative, cashflowCurves);

        return new DerivativeInvestigation
        {
            ActiveScenario = "Base",
            ActiveKeyRateBucket = string.Empty,
            Input = derivative,
            Result = result,
            Rows = rows
        };
    }

    internal SecuritiesFinancingTransactionInvestigation InvestigateSecuritiesFinancingTransactionForProjection(
        RunModel run,
        SecuritiesFinancingTransactionInput transaction)
    {
        // The labels are overwritten after Investigate returns, so projection output always reads
        // as Base with no key-rate bucket.
        var investigation = SecuritiesFinancingTransactionEngine.Investigate(run, transaction, new CurveSet(run.Curves));
        investigation.ActiveScenario = "Base";
        investigation.ActiveKeyRateBucket = string.Empty;
        return investigation;
    }

    /// <summary>
    /// Investigates one deterministic derivative valuation, preserving the active calculation basis, curve and key-rate context.
    /// </summary>
    public DerivativeInvestigation InvestigateDerivative(RunModel run, DerivativeInput derivative)
    {
        // A key-rate bucket is resolved only for key-rate scenarios; every other scenario gets an
        // empty bucket.
        var activeScenario = NormalizeScenario(run, run.ActiveScenario);
        var activeBucket = IsKeyRateScenario(activeScenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        // Base works on the DeepClone result, and any other scenario works on the prepared
        // scenario run, so the caller's run is not the one passed to CalculateCore.
        var scenarioRun = activeScenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
            ? DeepClone(run)
            : PrepareScenarioRun(run, activeScenario, activeBucket);
        // The derivative is looked up by Id, case-insensitively, in the scenario run, so scenario
        // preparation applies to it. An Id absent from the run throws ArgumentException.
        var preparedDerivative = scenarioRun.Derivatives.FirstOrDefault(x => x.Id.Equals(derivative.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Derivative '{derivative.Id}' is not in the run.");
        var curves = new CurveSet(scenarioRun.Curves);
        // The whole scenario run is calculated, not just this derivative, so the result and
        // snapshot match a full run.
        var package = CalculateCore(scenarioRun);
        // If the package has no entry for the derivative, it is valued directly on the scenario
        // curves.
        var result = package.Derivatives.FirstOrDefault(x => x.Id.Equals(preparedDerivative.Id, StringComparison.OrdinalIgnoreCase))
            ?? DerivativeValuation.Calculate(scenarioRun, preparedDerivative, curves);
        var rows = DerivativeValuation.GenerateCashflows(scenarioRun, preparedDerivative, curves);
        // The SCR breakdown is built from the chosen result, and its binding direction then drives
        // the standalone market SCR.
        var scrComponents = DerivativeScrBreakdown(scenarioRun, preparedDerivative, result);
        var standalone = StandaloneMarketScr(scenarioRun, scrComponents, result.BindingDirection);
        var packageSnapshot = new ItemCalculationSnapshot(scenarioRun, package);
        var derivativeInvestigation = new DerivativeInvestigation
        {
            ActiveScenario = activeScenario,
            ActiveKeyRateBucket = activeBucket,
            Input = preparedDerivative,
            Result = result,
            Rows = rows,
            ScrComponents = scrComponents,
            StandaloneMarketScr = standalone,
            CalculationSnapshot = packageSnapshot
        };
        // Evidence capture runs only after every field is filled in, so the captured investigation
        // includes the result, rows, SCR figures and snapshot.
        Engine.Ics.IcsItemCalculationEvidence.CaptureDerivative(derivativeInvestigation);
        Engine.Ics.IcsDerivativeCreditEvidence.Capture(derivativeInvestigation);
        Engine.Bermuda.BermudaItemCalculationEvidence.Capture(packageSnapshot, "Derivative", preparedDerivative.Id);
        return derivativeInvestigation;
    }

    /// <summary>
    /// Investigates one securities financing transaction under the active scenario and key-rate bucket of the run.
    /// </summary>
    public SecuritiesFinancingTransactionInvestigation InvestigateSecuritiesFinancingTransaction(
        RunModel run,
        SecuritiesFinancingTransactionInput transaction)
    {
        var activeScenario = NormalizeScenario(run, run.ActiveScenario);
        var activeBucket = IsKeyRateScenario(activeScenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        var scenarioRun = activeScenario.Equals("Base", StringComparison.OrdinalIgnoreCase)
            ? DeepClone(run)
            : PrepareScenarioRun(run, activeScenario, activeBucket);
        // The transaction is matched by Id, case-insensitively, in the scenario run, and throws
        // ArgumentException when absent.
        var preparedTransaction = scenarioRun.SecuritiesFinancingTransactions
            .FirstOrDefault(x => x.Id.Equals(transaction.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Securities-financing transaction '{transaction.Id}' is not in the run.");

        var package = CalculateCore(scenarioRun);
        var investigation = SecuritiesFinancingTransactionEngine.Investigate(
            scenarioRun,
            preparedTransaction,
            new CurveSet(scenarioRun.Curves));
        // When the full calculation has a result for this transaction, it replaces the one from
        // Investigate; otherwise the engine's own result stands.
        var packageResult = package.SecuritiesFinancingTransactions.FirstOrDefault(
            x => x.Id.Equals(preparedTransaction.Id, StringComparison.OrdinalIgnoreCase));
        if (packageResult is not null)
        {
            investigation.Result = packageResult;
        }

        investigation.ActiveScenario = activeScenario;
        investigation.ActiveKeyRateBucket = activeBucket;
        // The SCR breakdown must follow the override above so it uses the final Result and its
        // binding direction.
        investigation.ScrComponents = SecuritiesFinancingTransactionScrBreakdown(
            scenarioRun, preparedTransaction, investigation.Result);
        investigation.StandaloneMarketScr = StandaloneMarketScr(scenarioRun, investigation.ScrComponents, investigation.Result.BindingDirection);
        investigation.CalculationSnapshot = new ItemCalculationSnapshot(scenarioRun, package);
        // Evidence is recorded under the label SFT and the transaction Id.
        Engine.Bermuda.BermudaItemCalculationEvidence.Capture(investigation.CalculationSnapshot, "SFT", preparedTransaction.Id);
        return investigation;
    }
}
