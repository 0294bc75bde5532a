/*
 * Attaches payment-level evidence for single-item ICS results to an investigation's calculation
 * snapshot. The asset, liability, derivative-interest and asset-NDSR captures each find the item's
 * stored result by case-insensitive id and rerun its valuation while collecting payments. They
 * keep those payments only when the rerun reproduces the stored scenario values under Match;
 * otherwise they write a note saying why nothing is shown. Invalid-operation, argument and
 * arithmetic exceptions become notes. The credit capture does not rerun anything: it checks the
 * stored credit audit's arithmetic and, if it holds, builds a workpaper of inputs and steps. Every
 * capture returns early when there is no snapshot or the ICS is disabled.
 */
using MimeNo.Engine.Bermuda;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsItemCalculationEvidence
{
    /// <summary>
    /// Interest evidence for a direct asset. Funds, items that are not interest-rate sensitive, and
    /// items whose interest audit is unavailable get only an explanatory note.
    /// </summary>
    internal static void CaptureAsset(AssetInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run)) return;
        var charge = snapshot.Results.InsuranceCapitalStandard.Assets.FirstOrDefault(x =>
            x.AssetId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase));
        if (charge is null || !charge.InterestAudit.Available || detail.Input.IsFund || !detail.Input.InterestRateSensitive)
        {
            snapshot.CashflowEvidenceNote = "No payment-level ICS interest calculation for this item: see the item's risk result or the owned underlying look-through rows.";
            return;
        }
        try
        {
            var cashflows = new List<ItemDiscountedCashflow>();
            // The rerun fills the local cashflow list, which reaches the snapshot only after all
            // four scenario values match the stored audit.
            var audit = new IcsAssetInterestRevaluation(snapshot.Run).Asset(detail.Input, detail.Result, cashflows);
            if (!audit.Available || !Match(charge.InterestAudit.ModelBaseValue, audit.ModelBaseValue)
                || !Match(charge.InterestAudit.MeanReversionValue, audit.MeanReversionValue)
                || !Match(charge.InterestAudit.UpValue, audit.UpValue)
                || !Match(charge.InterestAudit.DownValue, audit.DownValue))
            {
                snapshot.CashflowEvidenceNote = "The payment-level interest calculation did not reproduce the calculated result, so its payments are not shown.";
                return;
            }
            // The rate is read before AddRange, so a failure here leaves no cashflows on the
            // snapshot. The cashflows are kept as produced, and the rate is stored alongside them.
            snapshot.EvidenceFxRate = FxConverter.Rate(snapshot.Run, detail.Input.Currency, snapshot.Run.ReportingCurrency);
            snapshot.IcsCashflows.AddRange(cashflows);
            snapshot.CashflowEvidenceNote = "Payments recalculated with the item's pricing model; all four scenario values agree with the calculated result. The local present values exclude the fixed Base adjustment, shown separately. No Solvency II stressed schedule is used.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            snapshot.CashflowEvidenceNote = $"Payment-level interest calculation unavailable: {ex.Message}";
        }
    }
    /// <summary>
    /// Unlike the asset capture, this returns without any note when there is no charge row or no
    /// current estimate.
    /// </summary>
    internal static void CaptureLiability(LiabilityInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run)) return;
        var charge = snapshot.Results.InsuranceCapitalStandard.Liabilities.FirstOrDefault(x =>
            x.LiabilityId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase));
        if (charge is null || !charge.CurrentEstimateAvailable) return;
        try
        {
            var cashflows = new List<ItemDiscountedCashflow>();
            var result = IcsLiabilityValuation.Calculate(snapshot.Run, detail.Input,
                IcsCurveSet.ForRun(snapshot.Run, true), charge.Bucket, 0d, charge.CurveSetId, cashflows);
            // The Base value must always match. Interest and NDSR scenario values are compared
            // only when the stored charge has them, and in that case the rerun must also produce
            // them.
            if (!result.BaseAvailable || !Match(charge.CurrentEstimate, result.BaseValue)
                || (charge.InterestAvailable &&
                    (!result.InterestAvailable || !Match(charge.MeanReversionValue, result.MeanReversionValue)
                     || !Match(charge.InterestUpValue, result.InterestUpValue)
                     || !Match(charge.InterestDownValue, result.InterestDownValue)))
                || (charge.NdsrAvailable &&
                    (!result.NdsrAvailable || !Match(charge.NdsrUpValue, result.NdsrUpValue)
                     || !Match(charge.NdsrDownValue, result.NdsrDownValue))))
            {
                snapshot.CashflowEvidenceNote = "The payment-level liability calculation did not reproduce the calculated values, so its cashflows are not shown.";
                return;
            }
            // Only the Valuation rows and the scenario families the charge reported are kept, so
            // every shown cashflow belongs to a checked value. For example, a charge with interest
            // but no NDSR keeps Valuation, InterestMeanReversion, InterestUp and InterestDown, and
            // drops the NdsrUp and NdsrDown rows.
            var allowed = new HashSet<string> { nameof(IcsCurveType.Valuation) };
            if (charge.InterestAvailable)
                foreach (var scenario in new[] { nameof(IcsCurveType.InterestMeanReversion),
                                                 nameof(IcsCurveType.InterestUp),
                                                 nameof(IcsCurveType.InterestDown) })
                    allowed.Add(scenario);
            if (charge.NdsrAvailable)
                foreach (var scenario in new[] { nameof(IcsCurveType.NdsrUp), nameof(IcsCurveType.NdsrDown) })
                    allowed.Add(scenario);
            snapshot.IcsCashflows.AddRange(cashflows.Where(x => allowed.Contains(x.Scenario)));
            // A rerun that reports no scale is recorded with scale 1.
            snapshot.EvidenceCashflowScale = result.CashflowScale ?? 1;
            snapshot.EvidenceFxRate = FxConverter.Rate(snapshot.Run, detail.Input.Currency, snapshot.Run.ReportingCurrency);
            snapshot.CashflowEvidenceNote = "Cashflows recalculated with the same liability projection and the assigned curve family; the available scenarios agree with the calculated result. Local cashflows and present values are converted with the fixed scale and FX rate shown; a projection not fitted to the best estimate has scale 1.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            snapshot.CashflowEvidenceNote = $"Payment-level liability calculation unavailable: {ex.Message}";
        }
    }
    /// <summary>
    /// Records the derivative's interest payments and per-scenario prices on the snapshot's
    /// derivative valuation. Broader derivatives, such as option or futures models, get a
    /// pricing-method note only.
    /// </summary>
    internal static void CaptureDerivative(DerivativeInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run)) return;
        var valuation = snapshot.IcsDerivativeValuation;
        var charge = snapshot.Results.InsuranceCapitalStandard.Derivatives.FirstOrDefault(x =>
            x.DerivativeId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase));
        var audit = charge?.InterestAudit;
        if (audit is null || !audit.Available) { valuation.Note = "No ICS derivative interest calculation is available for this item."; return; }
        if (detail.Input.IsBroaderDerivative)
        {
            valuation.Note = $"Contract/option pricing: {audit.PricingMethod}. Scenario prices are shown; no coupon schedule is generated for an option or futures model.";
            return;
        }
        try
        {
            var payments = new List<ItemValuationPayment>();
            var result = IcsDerivativeInterestValuation.Calculate(snapshot.Run, detail.Input,
                IcsCurveSet.ForRun(snapshot.Run, true), audit.BaseValue, snapshot.Results, payments);
            // At least one payment is required, and five stored values must match, including the
            // calibration residual. Throwing here routes a mismatch to the catch block, which
            // clears anything already added.
            if (!result.Available || payments.Count == 0 || !Match(audit.ModelBaseValue, result.ModelBaseValue)
                || !Match(audit.CalibrationResidual, result.CalibrationResidual)
                || !Match(audit.MeanReversionValue, result.MeanReversionValue)
                || !Match(audit.InterestUpValue, result.InterestUpValue)
                || !Match(audit.InterestDownValue, result.InterestDownValue))
                throw new InvalidOperationException("The derivative recalculation does not reproduce the calculated values.");
            if (audit.CalibrationResidual is not { } residual)
                throw new InvalidOperationException("The Base MtM residual is missing.");
            // Sums each scenario's present values in reporting currency (LocalPv × ReportingFx).
            // The keys are ordinal, so "Base" and "base" are different scenarios.
            var totals = payments
                .GroupBy(x => x.Scenario)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.LocalPv * x.ReportingFx), StringComparer.Ordinal);
            // Every payment must have a positive finite FX rate, and LocalPv must equal Amount ×
            // DiscountFactor. The factor must equal (1 + rate)^-t within the larger of 1e-12 and
            // 1e-10 relative. At a rate of 3% and t = 2, the factor is 0.942596, so an amount of
            // 100 has a PV of about 94.26.
            foreach (var payment in payments)
                if (!double.IsFinite(payment.ReportingFx) || payment.ReportingFx <= 0
                    || !BermudaItemCalculationEvidence.Match(payment.LocalPv, payment.Amount * payment.DiscountFactor)
                    || !double.IsFinite(payment.DiscountFactor)
                    || Math.Abs(payment.DiscountFactor - Math.Pow(1 + payment.DiscountRate, -payment.TimeYears)) > Math.Max(1e-12, Math.Abs(payment.DiscountFactor) * 1e-10))
                    throw new InvalidOperationException("A payment's present value does not equal amount × discount factor.");
            // The residual is added once per scenario total, not once per payment. For example,
            // payments summing to 98.5 plus a residual of 1.5 give 100 and match a stored price of
            // 100. Each passing scenario is added at once, so a later failure leaves earlier rows
            // for the catch block to clear.
            void Check(string name, double expected)
            {
                if (!totals.TryGetValue(name, out var payment) || !Match(expected, payment + residual))
                    throw new InvalidOperationException($"Cashflow reconciliation failed for {name}.");
                valuation.Scenarios.Add(new ItemValuationScenario(name, expected, 1, residual, payment + residual));
            }
            Check("Base", audit.BaseValue);
            // Scenario keys take the form "CCY:MR", "CCY:Up" and "CCY:Down" with the currency
            // upper-cased, so "usd" becomes "USD:MR". Each currency needs its own payment groups
            // under these keys.
            foreach (var currency in audit.CurrencyScenarios)
            {
                var prefix = $"{currency.Currency.ToUpperInvariant()}:";
                Check($"{prefix}MR", currency.MeanReversionValue);
                Check($"{prefix}Up", currency.InterestUpValue);
                Check($"{prefix}Down", currency.InterestDownValue);
            }
            // Payments are published only after the Base scenario and every currency scenario have
            // reconciled.
            valuation.Payments.AddRange(payments);
            valuation.Reconciled = true;
            valuation.Model = audit.PricingMethod;
            valuation.Note = "ICS derivative payments agree with every currency-specific whole-trade price. Each currency is stressed separately; other curves and spot FX remain at Base. The additive MtM residual is held fixed once per whole-trade valuation, not per leg. Cashflows are projected by the app and kept separately for each scenario; Excel does not regenerate floating coupons when curves are edited.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            // The scenario rows Check added before the failure are removed as well, so a partial
            // reconciliation is never shown.
            valuation.Reconciled = false;
            valuation.Payments.Clear();
            valuation.Scenarios.Clear();
            valuation.Note = $"ICS derivative payment-level calculation unavailable: {ex.Message} The calculated scenario prices are used as they are; no price residual is fitted.";
        }
    }
    /// <summary>
    /// NDSR evidence is recorded for direct assets only. It returns silently when the audit is
    /// missing or unavailable, or when it holds no Base cashflows.
    /// </summary>
    internal static void CaptureAssetNdsr(AssetInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run) || detail.Input.IsFund) return;
        var audit = snapshot.Results.InsuranceCapitalStandard.Assets.FirstOrDefault(x =>
            x.AssetId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase))?.NdsrAudit;
        if (audit is null || !audit.Available || audit.BaseCashflowCount == 0) return;
        try
        {
            var cashflows = new List<ItemDiscountedCashflow>();
            var revaluation = new IcsNdsrRevaluation(snapshot.Run, snapshot.Results).Asset(detail.Input, cashflows);
            // Match fails on null, so a missing Up or Down value throws here. This is why the
            // null-forgiving .Value reads below are reached only when both values exist.
            if (!revaluation.Available || !Match(audit.BaseValue, revaluation.BaseValue)
                || !Match(audit.UpValue, revaluation.UpValue) || !Match(audit.DownValue, revaluation.DownValue))
                throw new InvalidOperationException("The NDSR recalculation of the asset does not reproduce the calculated prices.");
            var fx = FxConverter.Rate(snapshot.Run, detail.Input.Currency, snapshot.Run.ReportingCurrency);
            // Each scenario must have rows, and the sum of their local PVs × FX plus the residual
            // (0 when absent) must match the stored price. For example, a local sum of 90 at FX
            // 1.1 plus a residual of 1 gives 100.
            foreach (var (scenario, expected) in new (string, double)[] { ("NdsrBase", audit.BaseValue),
                ("NdsrUp", audit.UpValue!.Value), ("NdsrDown", audit.DownValue!.Value) })
            {
                var rows = cashflows.Where(x => x.Scenario == scenario).ToList();
                if (rows.Count == 0 || !Match(expected, rows.Sum(x => x.LocalPv) * fx + (audit.CalibrationResidual ?? 0)))
                    throw new InvalidOperationException("NDSR payment sums do not reconcile to the calculated prices; no payments are shown.");
            }
            snapshot.IcsNdsrCashflows.AddRange(cashflows);
            snapshot.IcsNdsrEvidenceNote = "Direct asset: the NDSR Base, Up and Down payments agree with the calculated prices. Every payment keeps its own spread shock, rate and PV; the reference-tenor shock is not used as a whole-curve factor.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            snapshot.IcsNdsrEvidenceNote = $"NDSR payment calculation unavailable: {ex.Message}";
        }
    }
    /// <summary>
    /// Both values must be present and finite, and they must agree within the larger of 0.01 and
    /// 1e-9 relative. For example, 1e9 and 1e9 + 0.5 match because the tolerance is 1.
    /// </summary>
    static bool Match(double? a, double? b) => a is not null && b is not null
        && double.IsFinite(a.Value) && double.IsFinite(b.Value) && Math.Abs(a.Value - b.Value) <= Math.Max(0.01, Math.Max(Math.Abs(a.Value), Math.Abs(b.Value)) * 1e-9);
}

// The capture reads the investigation and the package snapshot, so it stands with the other
// item-evidence captures; the matching rule stays in IcsDerivativeCreditEvidence.cs.
internal static partial class IcsDerivativeCreditEvidence
{
    /// <summary>
    /// Records the derivative's ICS credit calculation as a workpaper on the investigation's snapshot:
    /// replacement cost and potential future exposure (or the sold-protection notional), the
    /// collateral recognised after its haircut, the credit-equivalent exposure, the factor and the
    /// charge. The steps are recorded only when they reproduce the calculated audit row.
    /// </summary>
    internal static void Capture(DerivativeInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run)) return;
        var charge = snapshot.Results.InsuranceCapitalStandard.Derivatives.FirstOrDefault(x =>
            x.DerivativeId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase));
        var a = charge?.CreditAudit;
        // Both the credit-equivalent amount and the factor are needed, because every path below
        // ends in exposure × factor.
        if (charge is null || a is null || !a.Available || a.CreditEquivalentAmount is not { } cea || a.Factor is not { } factor)
        {
            snapshot.IcsCreditEvidenceNote = "No ICS derivative credit calculation is available for this item.";
            return;
        }
        // The exposure model needs all four exposure fields, and the collateral path needs that
        // model plus the three collateral fields. Without the exposure model, a present notional
        // is treated as sold protection.
        bool exposureModel = a.ReplacementCost is not null && a.PotentialFutureExposure is not null && a.AddOnFactor is not null && a.EffectiveNotionalBase is not null;
        bool collateralised = exposureModel && a.RecognisedCollateral is not null && a.CollateralValue is not null && a.CollateralHaircut is not null;
        // The steps must reproduce the audit row before they are recorded.
        bool reproduces = Same(a.Charge, cea * factor) && (!exposureModel
            ? a.EffectiveNotionalBase is null || Same(cea, a.EffectiveNotionalBase)
            : Same(a.ReplacementCost, Math.Max(0, charge.BaseValue))
              && Same(a.PotentialFutureExposure, a.EffectiveNotionalBase * a.AddOnFactor)
              && (collateralised
                  ? Same(a.RecognisedCollateral, a.CollateralValue * (1 - a.CollateralHaircut)) && Same(cea, Math.Max(0, a.ReplacementCost!.Value + a.PotentialFutureExposure!.Value - a.RecognisedCollateral!.Value))
                  : Same(cea, a.ReplacementCost + a.PotentialFutureExposure)));
        // Reproduction requires charge = exposure × factor. Under the exposure model it also
        // requires replacement cost = max(0, base value) and PFE = notional × add-on. With
        // collateral, recognised collateral = value × (1 - haircut) and exposure = max(0, RC + PFE
        // - recognised). For example, a base of -50 gives RC 0; a notional of 1000 at 0.05 gives
        // PFE 50; collateral of 40 at a 0.25 haircut gives 30; so the exposure is 20, and at
        // factor 0.1 the charge is 2.
        if (!reproduces)
        {
            snapshot.IcsCreditEvidenceNote = "The credit steps do not reproduce the calculated credit charge, so no calculation record is shown; the charge row holds the calculated figures.";
            return;
        }
        // Input and Step return node references that later steps cite through the {0} and {1}
        // placeholders, so each node is created before the step that uses it.
        var w = snapshot.IcsCreditWorkpaper;
        const string unit = "reporting currency";
        string exposure;
        if (exposureModel)
        {
            var value = w.Input("Base market value", charge.BaseValue, unit, "ICS valuation of the contract");
            var replacement = w.Step("Replacement cost", a.ReplacementCost, "MAX(0,{0})", [value], unit);
            var notionalNode = w.Input("Effective notional", a.EffectiveNotionalBase, unit, "Derivative ICS credit settings or the contract notional");
            var addOnNode = w.Input("Add-on factor", a.AddOnFactor, "fraction", $"Current exposure method add-on ({a.AddOnCategory})");
            var potential = w.Step("Potential future exposure", a.PotentialFutureExposure, "{0}*{1}", [notionalNode, addOnNode], unit);
            if (collateralised)
            {
                var gross = w.Step("Gross credit-equivalent exposure", a.GrossCreditEquivalentAmount, "{0}+{1}", [replacement, potential], unit);
                var collateral = w.Input("Collateral value", a.CollateralValue, unit, "Derivative ICS credit settings (eligibility confirmed)");
                var haircut = w.Input("Collateral haircut", a.CollateralHaircut, "fraction", "Derivative ICS credit settings");
                var recognised = w.Step("Recognised collateral", a.RecognisedCollateral, "{0}*(1-{1})", [collateral, haircut], unit);
                exposure = w.Step("Credit-equivalent exposure", cea, "MAX(0,{0}-{1})", [gross, recognised], unit);
            }
            else
                exposure = w.Step("Credit-equivalent exposure", cea, "{0}+{1}", [replacement, potential], unit);
        }
        else if (a.EffectiveNotionalBase is not null)
            exposure = w.Step("Credit-equivalent exposure", cea, "{0}", [w.Input("Reference notional", a.EffectiveNotionalBase, unit, "Sold credit protection: the full reference notional")], unit);
        else
            exposure = w.Input("Credit-equivalent exposure", cea, unit, "ICS credit calculation");
        // The final exposure node and the charge node are published as the workpaper's Equivalent
        // and Charge outputs.
        var factorNode = w.Input("Credit factor", factor, "fraction", a.FactorReference);
        var chargeNode = w.Step("Credit charge", a.Charge, "{0}*{1}", [exposure, factorNode], unit);
        w.Outputs["Equivalent"] = exposure;
        w.Outputs["Charge"] = chargeNode;
        snapshot.IcsCreditEvidenceNote = $"{a.Method}. Each step reproduces the calculated credit audit of the contract; gross of portfolio diversification.";
    }
}
