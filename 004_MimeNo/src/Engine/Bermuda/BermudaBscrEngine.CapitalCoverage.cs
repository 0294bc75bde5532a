using System;
using System.Linq;
using System.Collections.Generic;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda
{
    public sealed partial class BermudaBscrEngine
    {
        private static void PopulateRequirementAndCapital(
            RunModel run,
            CalculationPackage shared,
            BermudaCalculationSummary summary)
        {
            BermudaBscrSettingsInput settings = run.BermudaBscrSettings ?? new BermudaBscrSettingsInput();
            // A NaN or infinite entry counts as not supplied, so valuation net assets are used as
            // the capital proxy.
            double? userCapital = settings.EligibleCapital is double c && double.IsFinite(c) ? c : null;
            summary.EligibleCapitalIsUserSupplied = userCapital is not null;
            summary.EligibleCapital = summary.EligibleCapitalIsUserSupplied
                ? userCapital!.Value
                : shared.Summary.ValuationNetAssets;
            summary.EligibleCapitalBasis = summary.EligibleCapitalIsUserSupplied
                ? (string.IsNullOrWhiteSpace(settings.CapitalRatioSource)
                    ? "User-supplied eligible capital"
                    : settings.CapitalRatioSource)
                : "Shared valuation net assets proxy; enter eligible Bermuda capital resources to replace it.";

            // BMA's capital-RATIO workbook returns pieces, not a ready denominator (source
            // inspected by an indexed-formula read, v0.2.22): its "FullECR" cell is the
            // first-submission ECR EXCLUDING the currency capital requirement (BMA's own
            // FullECR sum omits exactly one bracket), its Maximum Transitional ECR
            // (FullECRTransition) and total transitional reduction (TransDB) are separate,
            // and the returned CurrencyRisk is a per-currency charge on balance-sheet
            // currency liabilities that is already inside the module charges the engine
            // computes — so CR must be read as COMPONENTS (first-submission ECR + MCT +
            // currency capital), never parsed back out of the total.
            summary.FullEcr = null;
            // Reset on every call, because coverage is recomputed after the catastrophe-risk
            // result arrives and stale values from an earlier pass must not survive.
            summary.FullEcrBasis = string.Empty;
            summary.FullEcrIsConstructed = false;
            summary.UsesAssetProxyDenominator = false;
            summary.UsesMarketOnlyDenominator = false;
            // Resolution, shared by the denominator AND the transitional disclosure so there is no
            // second ECR source (v0.2.22): complete FullEcr, else the first-submission ECR
            // (excluding FX) plus the CALCULATED currency capital, else the local indicative path.
            if (settings.FullEcr is double fullEcr && double.IsFinite(fullEcr) && fullEcr > 0d)
            {
                // Only a strictly positive, finite complete ECR is taken; zero or a negative value
                // falls through to the constructed path.
                summary.FullEcr = fullEcr;
                summary.FullEcrBasis = string.IsNullOrWhiteSpace(settings.CapitalRatioSource)
                    ? "User-supplied complete ECR"
                    : settings.CapitalRatioSource;
            }
            else if (settings.FirstSubmissionEcrExcludingCurrencyRisk is double firstEcr
                && double.IsFinite(firstEcr) && firstEcr >= 0d && summary.CurrencyRiskAvailable)
            {
                // CurrencyRisk here is this engine's own calculation (BermudaCurrencyRisk), not a
                // BMA value. ADDING it to a non-BSCR ECR component understates BMA's published ECR,
                // because BMA's market risk uses aggregated foreign liabilities with covariances:
                // §C.3.1 assesses net liability exposure in a currency only where liabilities exceed
                // assets INCLUDING "relevant equity securities", paragraph 3 caps the capital at
                // such liabilities, and §B.3 aggregates the currency exposures (and the BSCR
                // currency-equity correlations) into the module output. The value is therefore
                // labelled as constructed, the basis states the addition and its effect, and a
                // caller-supplied FullEcr is always preferred above. This is the honest indicative
                // denominator, not a substitute for the workbook or a full BSCR-covariance ECR.
                summary.FullEcr = firstEcr + summary.CurrencyRisk;
                // firstEcr may be zero, but this path runs only when the engine's currency risk is
                // available, so FX capital is always part of the sum.
                summary.FullEcrIsConstructed = true;
                summary.FullEcrBasis = (string.IsNullOrWhiteSpace(settings.FirstSubmissionSource)
                    ? "Constructed ECR: first-submission ECR excluding FX plus calculated currency capital"
                    : "Constructed ECR: " + settings.FirstSubmissionSource
                        + "; calculated currency capital added")
                    + " (added linearly, without the BSCR covariance — indicative).";
            }

            // The supported-scope charge sum (market risk + LT + P&C) is retained as
            // SupportedScopeCapitalRequirement, but the denominator preference is now: FullEcr ->
            // supported-scope sum ONLY when the available modules are COMPLETE (v0.2.22) -> 10%
            // asset proxy. BMA's capital measure is the ECR, not a sum of charges; an
            // incomplete-component sum is not a valid denominator (measured: it passed the 100%
            // threshold and the value equalled the already-subtracted market risk). The sum is
            // complete when market risk is available and, for enabled insurance, every
            // LT/other-P&C row carries a Net Charge.
            summary.SupportedScopeCapitalRequirement = null;
            BermudaInsuranceChargeResult? lt = summary.Insurance.Charges
                .FirstOrDefault(x => x.Module.Equals("LT insurance — transitioned", StringComparison.Ordinal));
            BermudaInsuranceChargeResult? pc = summary.Insurance.Charges
                .FirstOrDefault(x => x.Module.Equals("P&C insurance", StringComparison.Ordinal));
            IEnumerable<BermudaInsuranceChargeResult?> insuranceCharges = new[] { lt, pc };
            // A missing row gives null, which fails this test, so both LT and P&C rows must exist
            // with finite charges. For example, LT 120 with no P&C row counts as incomplete.
            bool insuranceTotalIsComplete = insuranceCharges.All(
                x => x?.NetCharge is double netCharge && double.IsFinite(netCharge));
            // Enabled settings still need both charges. With insurance off, present rows still
            // bring the charges into the sum.
            bool insuranceIncludedInSum =
                (run.BermudaInsuranceSettings?.Enabled ?? false)
                || insuranceCharges.Any(x => x is not null);
            var missingCompleteEcrComponents = new List<string>();
            if (!summary.MarketRiskAvailable)
            {
                missingCompleteEcrComponents.Add(
                    "complete market risk, including final currency capital");
            }
            // Insurance counts as off only when the settings are not enabled and neither the LT
            // nor the P&C row exists; any present row puts insurance into the sum.
            if (!insuranceIncludedInSum && summary.MarketRiskAvailable)
            {
                // BMA PRICING "start_BSCR" rule (source inspected v0.2.22): when the
                // insurance-settings sheet has a blank VALUE cell the whole non-market group
                // drops out and "BSCR = B.1 (Market Risk Capital Requirement)" — market risk
                // ALONE. Charges stay reported but do NOT enter the ECR when the insurance
                // module is off. Reinsurers/captives all carry stale insurance inputs, so this
                // is the common shape; blank-all inputs are treated as this off case.
                summary.SupportedScopeCapitalRequirement = summary.MarketRisk > 0d
                    && double.IsFinite(summary.MarketRisk) ? summary.MarketRisk : null;
                // Null here means market risk alone could not act as the denominator. The method
                // then falls through and records that gap.
                if (summary.SupportedScopeCapitalRequirement is not null)
                {
                    summary.UsesMarketOnlyDenominator = true;
                    summary.CoverageNote = "Market risk only: Bermuda insurance inputs are "
                        + "switched off (BMA sheet, insurance settings, Enabled = FALSE), so the "
                        + "denominator is the calculated BSCR market risk alone. It is not a "
                        + "BSCR or ECR.";
                    // Returns early so the closing note below cannot overwrite the market-only
                    // note, and the asset proxy is never tried once market risk alone gives a
                    // denominator.
                    return;
                }
                // Reached only when market risk is flagged available but is zero, negative or
                // non-finite, so the asset proxy takes over.
                missingCompleteEcrComponents.Add("a positive finite market-risk charge");
            }
            if (insuranceIncludedInSum && !insuranceTotalIsComplete)
            {
                missingCompleteEcrComponents.Add(
                    "final LT and P&C aggregate insurance charges");
            }
            if (missingCompleteEcrComponents.Count == 0)
            {
                // Safe to dereference only because completeness was checked: an empty list means
                // both LT and P&C rows exist with finite Net Charges.
                double insuranceSum = insuranceCharges.Sum(x => x!.NetCharge!.Value);
                double supported = summary.MarketRisk + insuranceSum;
                summary.SupportedScopeCapitalRequirement
                    = double.IsFinite(supported) && supported > 0d ? supported : null;
                // For example, market risk 0 plus charges 0 gives 0, which is rejected, so the
                // asset proxy is used instead of a zero denominator.
                if (summary.SupportedScopeCapitalRequirement is null)
                {
                    // Complete non-negative charges are a valid zero-risk state; report the
                    // missing input/state rather than fabricating an ECR denominator.
                    missingCompleteEcrComponents.Add(
                        "a positive finite supported-scope capital requirement");
                }
            }

            if (summary.SupportedScopeCapitalRequirement is null)
            {
                // Proxy: charges are incomplete, so a marked-balance-sheet proxy stands in. It
                // is NOT a BSCR — the ECR should be entered on the dashboard capital-ratio
                // card (worked pieces) or as FullEcr on the "BMA indicative" sheet.
                double assetProxy = Math.Abs(shared.Summary.TotalAssets) * 0.10d;
                if (double.IsFinite(assetProxy) && assetProxy > 0d)
                {
                    summary.SupportedScopeCapitalRequirement = assetProxy;
                    summary.UsesAssetProxyDenominator = true;
                    summary.CoverageNote = "Proxy denominator: 10% of total valuation assets, "
                        + "because calculated BSCR modules are incomplete (missing: "
                        + string.Join("; ", missingCompleteEcrComponents)
                        + "). It is not a BSCR; enter the complete ECR"
                        + " (capital-ratio inputs on the dashboard, or FullEcr on the BMA sheet) or complete the missing modules.";
                    // Returns early so the proxy note stays in place; otherwise the closing
                    // assignment would replace it.
                    return;
                }
            }

            // Reached with a denominator only on the complete market-plus-insurance path, and with
            // none when even the asset proxy was zero or non-finite.
            summary.CoverageNote = summary.SupportedScopeCapitalRequirement is null
                ? "No positive valuation asset base is available for the indicative denominator. "
                  + "Missing calculation components: "
                  + string.Join("; ", missingCompleteEcrComponents) + "."
                : "Supported-scope coverage: the denominator is the calculated market risk plus "
                  + "the final LT and P&C charges, not the ECR.";
        }

        public static void RefreshCapitalCoverage(RunModel run, CalculationPackage package)
        {
            ArgumentNullException.ThrowIfNull(run);
            ArgumentNullException.ThrowIfNull(package);
            // The scheme follows BermudaBasis — the ATTACHED basis, never FieldMap.Discount
            // (v0.2.23). Reads the basis from `package`; FieldMap is legacy/transient.
            var (basisRun, basisShared) = SolvencyCalculationEngine.OtherRegimesBasis(run, package);
            PopulateCapitalCoverage(basisRun, basisShared, package.BermudaBscr.Summary, package.BermudaBscr);
        }

        public static void ApplySbaResult(
            RunModel run,
            CalculationPackage package,
            SbaV1.BermudaSbaResultPackage sba)
        {
            ArgumentNullException.ThrowIfNull(run);
            ArgumentNullException.ThrowIfNull(package);
            // The SBA result is attached first, so the later recalculation reads the updated
            // cat-risk figures.
            BermudaSbaLink.Apply(run, package.BermudaBscr.Summary, sba);
            // The SBA's cat-risk charge changes the MR support the coverage denominator and the
            // FX-supportability test are built from. Re-derive them against the ATTACHED basis
            // (BermudaBasis — not FieldMap.Discount): a second basis source here could score
            // coverage on a stale dealing while the rest reports the new one (v0.2.23).
            if (package.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated)
            {
                var (basisRun, basisShared) = SolvencyCalculationEngine.OtherRegimesBasis(run, package);
                PopulateCapitalCoverage(basisRun, basisShared, package.BermudaBscr.Summary, package.BermudaBscr);
            }
        }
    }
}
