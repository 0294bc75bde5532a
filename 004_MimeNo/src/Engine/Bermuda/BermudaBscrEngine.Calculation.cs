/*
 * Builds the Bermuda BSCR charge package for a run by turning each included asset, insurance
 * liability, other liability, derivative and securities financing transaction into a row with
 * fixed-income, equity, interest-rate and currency charges. Base values come from the shared
 * calculation package. Interest charges come from a separate full-curve revaluation that runs only
 * when at least one required currency has Bermuda curve coverage. Items with neither a shared nor
 * a Bermuda result are skipped. Items with unresolved classification or missing curve coverage are
 * kept but marked Partial. Once all rows exist, concentration, aggregation, the insurance
 * sub-module and capital coverage run in that order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.Json;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

/// <summary>
/// Bermuda BSCR v2.0 — 2025 long-term new-business sub-module calculation.
///
/// The engine recalculates the existing asset, liability, derivative and SFT revaluation
/// models under each Bermuda risk-factor basis.
/// </summary>
public sealed partial class BermudaBscrEngine
{
    /// <summary>
    /// Returns a package even when the Bermuda module is disabled. In that case only the standard
    /// version and reporting currency in the summary are filled.
    /// </summary>
    public BermudaBscrCalculationPackage Calculate(
        RunModel run,
        CalculationPackage shared)
    {
        var package = new BermudaBscrCalculationPackage();
        package.Summary.StandardVersion = run.BermudaBscrSettings?.StandardVersion ?? "BMA BSCR 2025 — long-term new basis";
        package.Summary.ReportingCurrency = run.ReportingCurrency;

        if (!SolvencyCalculationEngine.IsBermudaBscrEnabled(run))
            return package;

        // Overrides with a blank ItemId are dropped. The rest are keyed by normalised type and id
        // joined with a pipe, compared case-insensitively. When several overrides share a key, the
        // last one in collection order wins, so two entries for Asset A1 resolve to the later one.
        var overrides = (run.BermudaItemOverrides ?? new ObservableCollection<BermudaItemOverrideInput>())
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemId))
            .GroupBy(x => Norm(x.ItemType) + "|" + Norm(x.ItemId))
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

        // The curve context is built from the run's Bermuda curves, or from an empty set when none
        // are given. It is reused later for other-liability interest and for the insurance
        // sub-module.
        var curveContext = new BermudaCurveContext(run.BermudaCurves ?? new ObservableCollection<BermudaCurvePoint>(), 100000);
        var requiredInterestCurrencies = RequiredInterestCurrencies(run);
        // Coverage maps currency to a flag and is always read through GetValueOrDefault, so a
        // currency that is absent from the map counts as uncovered.
        var curveCoverage = BuildCurveCoverage(run, requiredInterestCurrencies);
        package.Summary.LiabilityDiscountCurve = DescribeLiabilityDiscount(run, curveCoverage);

        CalculationPackage? bermudaRevalued = null;
        var bermudaRevaluationError = string.Empty;
        // The revaluation runs only if some currency is covered. Any exception is kept as a
        // message for Aggregate and leaves bermudaRevalued null, which turns every
        // interest-dependent row below into Partial instead of failing the whole run.
        if (curveCoverage.Values.Any(x => x))
        {
            try { bermudaRevalued = CalculateBermudaFullCurveRevaluation(run, shared, curveCoverage); }
            catch (Exception ex) { bermudaRevaluationError = ex.Message; }
        }

        // ToDictionary requires result ids to be unique ignoring case; a duplicate id throws here.
        var sharedAssets = shared.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // With no revaluation these lookups are empty dictionaries, so TryGetValue simply misses
        // and bermudaAsset stays null.
        var bermudaAssets = bermudaRevalued?.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? new();
        var sharedLiabilities = shared.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var bermudaLiabilities = bermudaRevalued?.Liabilities.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? new();
        var sharedDerivatives = shared.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var bermudaDerivatives = bermudaRevalued?.Derivatives.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? new();
        var sharedSfts = shared.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var bermudaSfts = bermudaRevalued?.SecuritiesFinancingTransactions.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase) ?? new();
        var curveSet = new CurveSet(run.Curves ?? new());
        // The cash diversification factor is computed once and then passed into every
        // AddClassificationCharge call below.
        var cashDiversificationFactor = CashDiversificationFactor(run, shared, overrides, package);

        // Assets flagged look-through-only get no row of their own here.
        foreach (var asset in run.Assets.Where(x => !x.LookThroughOnly))
        {
            // Only an explicit Include of false excludes an item; a null Include keeps it.
            if (TryOverride(overrides, "Asset", asset.Id, out var ov) && ov.Include == false) continue;

            sharedAssets.TryGetValue(asset.Id, out var sharedAsset);
            bermudaAssets.TryGetValue(asset.Id, out var bermudaAsset);
            // The shared result supplies the base value. The Bermuda result is used only when no
            // shared result exists, but it is still the only source for interest stresses.
            var result = sharedAsset ?? bermudaAsset;
            if (result == null) continue;
            var row = new BermudaAssetChargeResult
            {
                AssetId = asset.Id,
                AssetName = asset.Name,
                Currency = asset.Currency,
                BaseValue = result.BaseValue
            };
            // Each row starts resolved and Complete, and the checks below can only downgrade it.
            row.ClassificationResolved = true;
            row.Status = BermudaCalculationStatus.Complete;

            // A fund is charged per underlying exposure unless it has no exposures, an override
            // classifies it whole, or it qualifies as a rated money market fund.
            if (asset.IsFund && result.LookThroughExposures.Count > 0 &&
                !ClassifiesWhole(ov) && !RatedMoneyMarketFund(run, asset, result))
            {
                row.BmaCategory = "Look-through";
                row.EquityCategory = "Look-through";
                // Only exposures with a positive value are charged. The row stays resolved only if
                // every exposure resolves (&=), while an applicability flag is set if any exposure
                // sets it (|=). Charges accumulate on the row, tagged with each exposure's
                // reference id.
                foreach (var exp in result.LookThroughExposures.Where(x => x.BaseValue > 0d))
                {
                    var ec = ClassifyFundExposure(exp);
                    var resolved = ClassificationResolved(ec);
                    row.ClassificationResolved &= resolved;
                    row.FixedIncomeApplicable |= ec.FixedIncome;
                    row.EquityApplicable |= ec.Equity;
                    row.ConcentrationApplicable |= ec.ConcentrationEligible;
                    if (!resolved) row.Status = BermudaCalculationStatus.Partial;
                    AddClassificationCharge(row, ec, exp.BaseValue, cashDiversificationFactor, exp.ReferenceId);
                }
                if (row.FixedIncomeCharge.HasValue) row.FixedIncomeTooltip = LookThroughTooltip(row.FactorWorkpapers, "Fixed income charge", row.FixedIncomeCharge.Value);
                if (row.EquityCharge.HasValue) row.EquityTooltip = LookThroughTooltip(row.FactorWorkpapers, "Equity charge", row.EquityCharge.Value);
            }
            else
            {
                // A whole-asset classification is used for non-funds and for funds that did not
                // qualify for look-through.
                var cls = ClassifyAsset(run, asset, result, ov);
                row.ClassificationResolved = ClassificationResolved(cls);
                row.FixedIncomeApplicable = cls.FixedIncome;
                row.EquityApplicable = cls.Equity;
                row.ConcentrationApplicable = cls.ConcentrationEligible;
                if (!row.ClassificationResolved) row.Status = BermudaCalculationStatus.Partial;
                row.BmaCategory = cls.AssetCategory;
                row.BscrRating = cls.BscrRating;
                row.EquityCategory = cls.EquityCategory;
                // Unclassified assets are counted by absolute value, so a negative base value
                // still adds to the summary total.
                if (string.IsNullOrWhiteSpace(cls.AssetCategory) && !cls.FixedIncome && !cls.Equity)
                {
                    row.BmaCategory = UnclassifiedCategory;
                    package.Summary.UnclassifiedAssetCount++;
                    package.Summary.UnclassifiedAssetValue += Math.Abs(result.BaseValue);
                }
                AddClassificationCharge(row, cls, result.BaseValue, cashDiversificationFactor, "");
                // One tooltip describes the combined fixed-income and equity charge. It is
                // attached to whichever charge applies.
                var fitTooltip = FactorTooltip(cls, result.BaseValue, (row.FixedIncomeCharge ?? 0d) + (row.EquityCharge ?? 0d), run.ReportingCurrency);
                if (cls.FixedIncome && row.FixedIncomeCharge.HasValue) row.FixedIncomeTooltip = fitTooltip;
                if (cls.Equity && row.EquityCharge.HasValue) row.EquityTooltip = fitTooltip;
            }

            var interest = AssetRequiresInterest(asset);
            row.InterestApplicable = interest;
            if (interest)
            {
                // An interest charge needs both a Bermuda revaluation result and curve coverage
                // for the asset's currency. Otherwise the row becomes Partial with an empty
                // tooltip.
                if (bermudaAsset == null || !curveCoverage.GetValueOrDefault(asset.Currency))
                {
                    row.Status = BermudaCalculationStatus.Partial;
                    row.InterestTooltip = string.Empty;
                }
                else ApplyAssetInterest(row, bermudaAsset);
            }
            // The effective factor is the charge divided by the absolute base value, so a charge
            // of 3,000 on a base of -100,000 gives 3%. The threshold avoids dividing by a
            // near-zero base. For non-funds with a positive factor, a formula tooltip replaces the
            // earlier one; fund rows keep their look-through tooltips.
            if (Math.Abs(row.BaseValue) > 1e-12)
            {
                if (row.FixedIncomeCharge.HasValue) row.FixedIncomeEffectiveFactor = row.FixedIncomeCharge.Value / Math.Abs(row.BaseValue);
                if (row.EquityCharge.HasValue) row.EquityEffectiveFactor = row.EquityCharge.Value / Math.Abs(row.BaseValue);
                if (!asset.IsFund && row.FixedIncomeEffectiveFactor.HasValue && row.FixedIncomeEffectiveFactor.GetValueOrDefault() > 0d)
                    row.FixedIncomeTooltip = $"{row.BmaCategory}{(row.BscrRating.HasValue ? $"; rating {row.BscrRating}" : string.Empty)}: {row.BaseValue:N0} × {row.FixedIncomeEffectiveFactor:P2}.";
                if (!asset.IsFund && row.EquityEffectiveFactor.HasValue && row.EquityEffectiveFactor.GetValueOrDefault() > 0d)
                    row.EquityTooltip = $"{row.EquityCategory}: {row.BaseValue:N0} × {row.EquityEffectiveFactor:P2}.";
            }
            row.CurrencyShock = CurrencyShock(run.ReportingCurrency, asset.Currency);
            row.CurrencyApplicable = row.CurrencyShock > 0d;
            // The currency charge is the absolute base value times the shock. For example, a base
            // of 200,000 with a shock of 0.25 gives 50,000.
            row.CurrencyCharge = Math.Abs(result.BaseValue) * row.CurrencyShock;
            row.CurrencyTooltip = row.CurrencyCharge > 0d && row.CurrencyCharge.HasValue
                ? $"{asset.Currency} exposure × {row.CurrencyShock:P2}."
                : string.Empty;
            package.Assets.Add(row);
        }

        foreach (var liability in run.Liabilities)
        {
            if (TryOverride(overrides, "Liability", liability.Id, out var ov) && ov.Include == false) continue;
            sharedLiabilities.TryGetValue(liability.Id, out var sharedResult);
            bermudaLiabilities.TryGetValue(liability.Id, out var bermudaResult);
            var result = sharedResult ?? bermudaResult;
            if (result == null) continue;
            // The base value is the best-estimate liability net of the reinsured share. A BEL of
            // 1,000 with a share of 0.3 gives 700, and the same 1 − share factor later scales the
            // interest stresses.
            var share = ReinsuranceAsset.Share(liability.InsuranceTerms);
            var row = new BermudaLiabilityChargeResult
            {
                LiabilityId = liability.Id,
                LiabilityName = liability.Name,
                Currency = liability.Currency,
                BaseValue = result.BaseBel * (1d - share),
                LiabilityKind = "Insurance liability",
                InterestApplicable = true,
                Status = BermudaCalculationStatus.Complete
            };
            // The equity charge is zero in both branches. The equity-sensitive flag only changes
            // the category label.
            row.EquityApplicable = LiabilityRequiresEquityStress(liability);
            if (row.EquityApplicable)
            {
                // No BMA single-name market factor applies to insurance liabilities. The
                // equity-sensitive liability scenario is priced by the interest stress below.
                row.EquityCategory = "Equity-sensitive liability";
                row.EquityCharge = 0d;
            }
            else
            {
                row.EquityCharge = 0d;
            }
            if (bermudaResult == null || !curveCoverage.GetValueOrDefault(liability.Currency))
            {
                row.Status = BermudaCalculationStatus.Partial;
            }
            else
            {
                ApplyLiabilityInterest(row, bermudaResult, 1d - share);
            }
            row.CurrencyShock = CurrencyShock(run.ReportingCurrency, liability.Currency);
            row.CurrencyApplicable = row.CurrencyShock > 0d;
            row.CurrencyCharge = Math.Abs(row.BaseValue) * row.CurrencyShock;
            row.CurrencyTooltip = row.CurrencyCharge > 0d
                ? $"{liability.Currency} exposure × {row.CurrencyShock:P2}."
                : string.Empty;
            package.Liabilities.Add(row);
        }

        // Other liabilities with a non-positive amount are ignored. The rest have no revalued
        // result, so their amount is converted to the reporting currency and any interest stress
        // is priced from the curve context.
        foreach (var liability in run.OtherLiabilities.Where(x => x.Amount > 0d))
        {
            if (TryOverride(overrides, "Liability", liability.Id, out var ov) && ov.Include == false) continue;
            var converted = liability.Amount * FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
            var row = new BermudaLiabilityChargeResult
            {
                LiabilityId = liability.Id,
                LiabilityName = liability.Name,
                Currency = liability.Currency,
                BaseValue = converted,
                LiabilityKind = "Other liability",
                EquityCharge = 0d,
                EquityApplicable = false,
                InterestApplicable = OtherLiabilityLikelyInterestSensitive(liability),
                Status = BermudaCalculationStatus.Complete
            };
            if (row.InterestApplicable)
            {
                // Coverage is checked first, so ApplyOtherLiabilityInterest is not called for
                // uncovered currencies. A false return from it also marks the row Partial.
                if (!curveCoverage.GetValueOrDefault(liability.Currency) ||
                    !ApplyOtherLiabilityInterest(run, liability, row, curveContext))
                {
                    row.Status = BermudaCalculationStatus.Partial;
                }
            }
            else
            {
                // Liabilities that are not interest-sensitive get an explicit zero, while
                // sensitive but uncovered ones leave the charge unset.
                row.InterestRateCharge = 0d;
            }
            row.CurrencyShock = CurrencyShock(run.ReportingCurrency, liability.Currency);
            row.CurrencyApplicable = row.CurrencyShock > 0d;
            row.CurrencyCharge = Math.Abs(row.BaseValue) * row.CurrencyShock;
            row.CurrencyTooltip = row.CurrencyCharge > 0d
                ? $"{liability.Currency} exposure × {row.CurrencyShock:P2}."
                : string.Empty;
            package.Liabilities.Add(row);
        }

        // The Bermuda base curve set is built once and shared by the equity and credit-spread
        // steps of every derivative.
        var bermudaBaseCurveSetNext = BuildBermudaBaseCurveSet(run);
        foreach (var derivative in run.Derivatives)
        {
            if (TryOverride(overrides, "Derivative", derivative.Id, out var ov) && ov.Include == false) continue;
            sharedDerivatives.TryGetValue(derivative.Id, out var sharedResult);
            bermudaDerivatives.TryGetValue(derivative.Id, out var bermudaResult);
            var result = sharedResult ?? bermudaResult;
            if (result == null) continue;
            // RiskMitigating defaults to false without an override. Concentration applies only
            // when the positive counterparty exposure exceeds 1e-12.
            var row = new BermudaDerivativeChargeResult
            {
                DerivativeId = derivative.Id,
                DerivativeName = derivative.Name,
                DerivativeType = derivative.DerivativeType,
                BaseValue = result.BaseValue,
                RiskMitigating = ov?.RiskMitigating ?? false,
                FixedIncomeApplicable = derivative.IsCreditDerivative,
                EquityApplicable = IsEquityLike(derivative),
                InterestApplicable = DerivativeRequiresInterest(derivative),
                ConcentrationApplicable = DerivativeCounterpartyExposure(run, derivative, result.BaseValue).PositiveExposure > 1e-12,
                Status = BermudaCalculationStatus.Complete,
                CurrencyExposures = result.CurrencyExposures.Select(x => new DerivativeCurrencyExposure { Currency = x.Currency, BaseCurrencyExposure = x.BaseCurrencyExposure }).ToList()
            };
            if (row.InterestApplicable)
            {
                var currencies = DerivativeCurrencies(derivative);
                // Every currency the derivative references must be covered. A single uncovered leg
                // makes the whole row Partial.
                if (bermudaResult == null || currencies.Any(c => !curveCoverage.GetValueOrDefault(c)))
                {
                    row.Status = BermudaCalculationStatus.Partial;
                }
                else ApplyDerivativeInterest(row, bermudaResult);
            }
            // Equity and credit-spread charges are applied whether or not the interest step
            // succeeded.
            ApplyDerivativeEquity(run, derivative, result, row, ov, curveSet, bermudaBaseCurveSetNext);
            ApplyDerivativeCreditSpread(run, derivative, row, ov, bermudaBaseCurveSetNext);
            row.CurrencyComponents = row.CurrencyExposures
                .Where(x => Math.Abs(x.BaseCurrencyExposure) > 1e-12)
                .Select(x => new BermudaCurrencyChargeComponent
                {
                    Currency = x.Currency,
                    Exposure = x.BaseCurrencyExposure,
                    Shock = CurrencyShock(run.ReportingCurrency, x.Currency),
                    GrossSensitivity = Math.Abs(x.BaseCurrencyExposure) * CurrencyShock(run.ReportingCurrency, x.Currency)
                }).ToList();
            // Derivative currency legs can have opposite signs (for example FX receive /
            // fund pay). The BMA charge is the absolute sensitivity of the applicable
            // currency-classed cash payments; it must not be netted across currencies.
            row.CurrencyCharge = row.CurrencyComponents.Sum(x => x.GrossSensitivity);
            // A derivative's currency charge sums each leg's absolute exposure times its shock.
            // Legs of +1,000 and -1,000 with a shock of 0.1 each give 200, not 0.
            row.CurrencyApplicable = row.CurrencyComponents.Any(x => x.Shock > 0d && Math.Abs(x.Exposure) > 1e-12);
            row.CurrencyTooltip = row.CurrencyCharge > 0d
                ? "Currency exposures × applicable Bermuda shocks."
                : string.Empty;
            package.Derivatives.Add(row);
        }

        // SFT rows are not filtered by item overrides.
        foreach (var tx in run.SecuritiesFinancingTransactions)
        {
            sharedSfts.TryGetValue(tx.Id, out var sharedResult);
            bermudaSfts.TryGetValue(tx.Id, out var bermudaResult);
            var result = sharedResult ?? bermudaResult;
            if (result == null) continue;
            var row = new BermudaSftChargeResult
            {
                TransactionId = tx.Id,
                TransactionName = tx.Name,
                Currency = tx.Currency,
                BaseValue = result.BaseValue,
                InterestApplicable = true,
                CurrencyShock = CurrencyShock(run.ReportingCurrency, tx.Currency),
                Status = BermudaCalculationStatus.Complete
            };
            row.CurrencyApplicable = row.CurrencyShock > 0d;
            row.CurrencyCharge = Math.Abs(row.BaseValue) * row.CurrencyShock;
            row.CurrencyTooltip = row.CurrencyCharge > 0d && row.CurrencyCharge.HasValue
                ? $"{tx.Currency} exposure × {row.CurrencyShock:P2}."
                : string.Empty;

            if (bermudaResult == null || !curveCoverage.GetValueOrDefault(tx.Currency))
            {
                row.Status = BermudaCalculationStatus.Partial;
            }
            else
            {
                row.InterestBaseValue = bermudaResult.BaseValue;
                row.InterestDownValue = bermudaResult.InterestDownValue;
                row.InterestUpValue = bermudaResult.InterestUpValue;
                // Each loss is the base value minus the stressed value. With base 100, down 96 and
                // up 103, the losses are 4 and -3, so the charge is 4; if both losses are negative
                // the charge is 0.
                row.InterestDownLoss = bermudaResult.BaseValue - bermudaResult.InterestDownValue;
                row.InterestUpLoss = bermudaResult.BaseValue - bermudaResult.InterestUpValue;
                row.InterestRateCharge = Math.Max(0d, Math.Max(row.InterestDownLoss.Value, row.InterestUpLoss.Value));
                row.InterestTooltip = $"Interest rate stress: loss {row.InterestDownLoss:N0} under the downward shock, {row.InterestUpLoss:N0} under the upward shock; the larger loss applies.";
            }
            package.SecuritiesFinancingTransactions.Add(row);
        }

        // Concentration runs only after every asset, liability, derivative and SFT row exists.
        // Aggregate then receives any revaluation error message.
        ApplyConcentration(run, shared, shared, package, overrides);
        Aggregate(run, package, bermudaRevaluationError);
        package.Summary.Insurance = new BermudaInsuranceEngine().Calculate(run, curveContext);
        // Capital coverage runs last, after the summary has been aggregated and the insurance
        // result set.
        PopulateCapitalCoverage(run, shared, package.Summary, package);
        return package;
    }


    /// <summary>
    /// Fills the regulatory requirement and available capital from the shared package first, then
    /// lets the Bermuda capital calculator complete the summary using the Bermuda package.
    /// </summary>
    private static void PopulateCapitalCoverage(
        RunModel run,
        CalculationPackage shared,
        BermudaCalculationSummary summary,
        BermudaBscrCalculationPackage bermuda)
    {
        PopulateRequirementAndCapital(run, shared, summary);
        BermudaCapitalCalculator.Apply(run, shared, summary, bermuda);
    }
}
