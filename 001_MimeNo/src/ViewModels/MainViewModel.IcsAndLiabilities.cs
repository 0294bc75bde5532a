/*
 * Adds, removes and replaces the rows behind the ICS inputs, the capital model and underwriting
 * stress inputs, the liabilities and the explicit cashflows, keeping the view model's results in
 * step with those collections. Every public method that changes a collection then calls
 * Recalculate, and rows built by callers or tied to cashflows are also passed to Subscribe.
 * Cashflows belong to an owner only through an owner type string and an owner id, both compared
 * case-insensitively, so any change to a liability id has to move or drop the matching cashflows.
 * Two status properties summarise the capital and stress rows, and the methods that edit those
 * rows raise their change notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Microsoft.Win32;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
    {
        /// <summary>
        /// Picks a tenor for the new curve point that no other default point of the reporting
        /// currency already uses.
        /// </summary>
        public void AddIcsCurvePoint()
        {
            // Only points for the reporting currency's base risk-free curve, in the default General bucket and with no
            // curve set, count as taken; points of other curves never block a standard tenor here.
            var existingTenors = IcsCurves.Where(x => x.Currency.Equals(ReportingCurrency, StringComparison.OrdinalIgnoreCase)
                && x.CurveType == IcsCurveType.RFR
                && x.Bucket == IcsLiabilityBucket.General
                && string.IsNullOrWhiteSpace(x.CurveSetId)).Select(x => x.TenorYears).ToHashSet();
            // Standard tenors are tried in order. For example, with 1, 2 and 3 already taken, the
            // new point gets 5.
            var tenor = new[] { 1d, 2, 3, 5, 7, 10, 15, 20, 30, 40, 50 }.FirstOrDefault(x => !existingTenors.Contains(x));
            // FirstOrDefault returns 0 once all eleven standard tenors are taken. The point then
            // goes one year past the largest existing tenor, so with 1 through 50 present it gets
            // 51.
            if (tenor <= 0)
                tenor = existingTenors.Count == 0 ? 1 : existingTenors.Max() + 1;
            // The new point matches the filter above, so the next call treats its tenor as taken.
            IcsCurves.Add(new IcsCurvePoint { Currency = ReportingCurrency, CurveType = IcsCurveType.RFR, Bucket = IcsLiabilityBucket.General, TenorYears = tenor, Source = "UI" });
            Recalculate();
        }

        /// <summary>
        /// A null item is ignored without recalculating. Each Remove method below follows the same
        /// pattern.
        /// </summary>
        public void RemoveIcsCurvePoint(IcsCurvePoint? item)
        {
            if (item is null)
                return;
            IcsCurves.Remove(item);
            Recalculate();
        }

        public void AddIcsAssetClassification()
        {
            // Uses the first asset id, in asset order, that has no classification row yet,
            // matching ids case-insensitively. If there are no assets, or every asset already has
            // a row, the row is still added, with an empty asset id.
            var assetId = Assets.Select(x => x.Id).FirstOrDefault(id => !IcsAssetClassifications.Any(x => x.AssetId.Equals(id, StringComparison.OrdinalIgnoreCase)))
                ?? string.Empty;
            IcsAssetClassifications.Add(new IcsAssetClassificationInput
            {
                AssetId = assetId,
                CreditExposureClass = "Not applicable",
                EquityCategory = "None",
                EquitySegment = "None",
                Source = "UI"
            });
            Recalculate();
        }

        public void RemoveIcsAssetClassification(IcsAssetClassificationInput? item)
        {
            if (item is null)
                return;
            IcsAssetClassifications.Remove(item);
            Recalculate();
        }

        /// <summary>
        /// New rows start on the Life total. The user edits module and amounts afterwards.
        /// </summary>
        public void AddIcsRiskChargeInput()
        {
            IcsRiskChargeInputs.Add(new IcsRiskChargeInput { Module = "Life", SubModule = "Total", Source = "UI" });
            Recalculate();
        }

        public void RemoveIcsRiskChargeInput(IcsRiskChargeInput? item)
        {
            if (item is null)
                return;
            IcsRiskChargeInputs.Remove(item);
            Recalculate();
        }

        public void AddIcsOperationalRiskInput()
        {
            IcsOperationalRiskInputs.Add(new IcsOperationalRiskInput { Region = "Total", Source = "UI" });
            Recalculate();
        }

        public void RemoveIcsOperationalRiskInput(IcsOperationalRiskInput? item)
        {
            if (item is null)
                return;
            IcsOperationalRiskInputs.Remove(item);
            Recalculate();
        }

        public void AddIcsCapitalResource()
        {
            // New resources start in the Tier 1 Unlimited tier.
            IcsCapitalResources.Add(new IcsCapitalResourceInput { Name = "Capital resource", Tier = "Tier 1 Unlimited", Source = "UI" });
            Recalculate();
        }

        public void RemoveIcsCapitalResource(IcsCapitalResourceInput? item)
        {
            if (item is null)
                return;
            IcsCapitalResources.Remove(item);
            Recalculate();
        }

        public void AddIcsBalanceSheetInput()
        {
            // The first row is the consolidated scope and later rows are numbered from the current
            // row count. With one row present, the new row is named Entity 2. The number does not
            // come from the labels already in use.
            var scope = IcsBalanceSheetInputs.Count == 0 ? "Consolidated IAIG" : $"Entity {IcsBalanceSheetInputs.Count + 1}";
            IcsBalanceSheetInputs.Add(new IcsBalanceSheetInput { Scope = scope, IsComplete = true });
            Recalculate();
        }

        public void RemoveIcsBalanceSheetInput(IcsBalanceSheetInput? item)
        {
            if (item is null)
                return;
            IcsBalanceSheetInputs.Remove(item);
            Recalculate();
        }

        /// <summary>The currencies the input screens offer.</summary>
        public IReadOnlyList<string> Currencies => InputCatalog.Currencies;

        public void AddIcsCurrencyStress()
        {
            // Takes the first offered currency that differs from the reporting currency. If none
            // differs, for example when the list is empty, it falls back to USD.
            var foreign = Currencies.FirstOrDefault(x => !x.Equals(ReportingCurrency, StringComparison.OrdinalIgnoreCase)) ?? "USD";
            IcsCurrencyStresses.Add(new IcsCurrencyStressInput { ReportingCurrency = ReportingCurrency, ForeignCurrency = foreign, Source = "UI" });
            Recalculate();
        }

        public void RemoveIcsCurrencyStress(IcsCurrencyStressInput? item)
        {
            if (item is null)
                return;
            IcsCurrencyStresses.Remove(item);
            Recalculate();
        }

        public void AddIcsConcentrationExposure()
        {
            IcsConcentrationExposures.Add(new IcsConcentrationExposureInput
            {
                ExposureType = "Receivable / deposit / other",
                IsComplete = true,
                Source = "UI"
            });
            Recalculate();
        }

        public void RemoveIcsConcentrationExposure(IcsConcentrationExposureInput? item)
        {
            if (item is null)
                return;
            IcsConcentrationExposures.Remove(item);
            Recalculate();
        }

        /// <summary>
        /// At most one settings row is kept. A second add changes nothing and does not recalculate.
        /// </summary>
        public void AddIcsConcentrationSettings()
        {
            if (IcsConcentrationSettings.Count > 0)
                return;
            IcsConcentrationSettings.Add(new IcsConcentrationSettingsInput { IsComplete = true, Source = "UI" });
            Recalculate();
        }

        public void RemoveIcsConcentrationSettings(IcsConcentrationSettingsInput? item)
        {
            if (item is null)
                return;
            IcsConcentrationSettings.Remove(item);
            Recalculate();
        }

        /// <summary>
        /// The row is built by the caller. It is subscribed so the view model can track it like the
        /// other rows.
        /// </summary>
        public void AddOtherLiability(OtherLiabilityInput item)
        {
            OtherLiabilities.Add(item);
            Subscribe(item);
            Recalculate();
        }

        public void RemoveOtherLiability(OtherLiabilityInput? item)
        {
            if (item is null)
                return;
            OtherLiabilities.Remove(item);
            Recalculate();
        }

        /// <summary>
        /// UnderwritingStressInputStatus is computed from the collection, so a change notification
        /// is raised here. Otherwise bound views would keep the old text.
        /// </summary>
        public void AddUnderwritingStress(UnderwritingStressInput item)
        {
            UnderwritingStressInputs.Add(item);
            Subscribe(item);
            RaisePropertyChanged(nameof(UnderwritingStressInputStatus));
            Recalculate();
        }

        public void RemoveUnderwritingStress(UnderwritingStressInput? item)
        {
            if (item is null)
                return;
            UnderwritingStressInputs.Remove(item);
            RaisePropertyChanged(nameof(UnderwritingStressInputStatus));
            Recalculate();
        }

        /// <summary>
        /// Adds a row for the first supported capital component that has no row yet. If every
        /// component is covered, it only sets Status and adds nothing.
        /// </summary>
        public void AddCapitalModelInput()
        {
            var key = CapitalAggregationKeys.All.FirstOrDefault(candidate => !CapitalModelInputs.Any(x => x.Key.Equals(candidate, StringComparison.OrdinalIgnoreCase)));
            if (string.IsNullOrWhiteSpace(key))
            {
                Status = "All supported capital components already have an input row.";
                return;
            }
            // A calibration factor of 1 is the starting value for a new row.
            AddCapitalModelInput(new CapitalModelInput { Key = key, InputMethod = "Calibration factor", CalibrationFactor = 1 });
        }

        /// <summary>
        /// Raises CapitalModelInputStatus for the same reason AddUnderwritingStress raises its
        /// status.
        /// </summary>
        public void AddCapitalModelInput(CapitalModelInput item)
        {
            CapitalModelInputs.Add(item);
            Subscribe(item);
            RaisePropertyChanged(nameof(CapitalModelInputStatus));
            Recalculate();
        }

        public void RemoveCapitalModelInput(CapitalModelInput? item)
        {
            if (item is null)
                return;
            CapitalModelInputs.Remove(item);
            RaisePropertyChanged(nameof(CapitalModelInputStatus));
            Recalculate();
        }

        /// <summary>
        /// Reports on the capital rows. In Standard Formula mode it only counts them. Otherwise it
        /// collects warnings about unsupported, duplicate and incomplete rows, and falls back to a
        /// plain count when none apply.
        /// </summary>
        public string CapitalModelInputStatus
        {
            get
            {
                if (CapitalModelMode == CapitalModelMode.StandardFormula)
                    return CapitalModelInputs.Count == 0
                        ? "No capital override rows are needed in Standard Formula mode."
                        : $"{CapitalModelInputs.Count} capital row(s) are retained but ignored while Standard Formula mode is selected.";

                if (CapitalModelInputs.Count == 0)
                    return "No component rows are entered, so the transparent calculated capital remains in use.";

                var warnings = new List<string>();
                // Unsupported keys are listed once each, ignoring case.
                var unsupported = CapitalModelInputs.Where(x => !CapitalAggregationKeys.IsSupported(x.Key)).Select(x => x.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (unsupported.Count > 0)
                    warnings.Add("Unsupported component(s): " + string.Join(", ", unsupported) + ".");

                // Duplicates are found after Normalize, so two differently written keys that
                // normalise alike count as the same component. Unsupported keys are left out here
                // because they were already reported above.
                var duplicateKeys = CapitalModelInputs
                    .Where(x => CapitalAggregationKeys.IsSupported(x.Key))
                    .GroupBy(x => CapitalAggregationKeys.Normalize(x.Key), StringComparer.OrdinalIgnoreCase)
                    .Where(x => x.Count() > 1)
                    .Select(x => CapitalAggregationKeys.DisplayName(x.Key))
                    .ToList();
                if (duplicateKeys.Count > 0)
                    warnings.Add("Duplicate component(s): " + string.Join(", ", duplicateKeys) + "; only the last row is used.");

                // Counts rows set to use external capital that have no amount. For example, two
                // such rows give "2 external-capital row(s) do not yet have an amount."
                var missingExternalAmounts = CapitalModelInputs.Count(x => x.UsesExternalCapital && !x.ExternalCapital.HasValue);
                if (missingExternalAmounts > 0)
                    warnings.Add($"{missingExternalAmounts} external-capital row(s) do not yet have an amount.");

                return warnings.Count == 0
                    ? $"{CapitalModelInputs.Count} capital input row(s). Each capital component should appear at most once."
                    : string.Join(" ", warnings);
            }
        }

        /// <summary>
        /// When rows exist, every row is either supported or unsupported. At least one of the first
        /// two warnings is therefore always added, and the joined text is never empty.
        /// </summary>
        public string UnderwritingStressInputStatus
        {
            get
            {
                if (UnderwritingStressInputs.Count == 0)
                    return "No portfolio stress rows are active. The normal detailed underwriting calculation route remains in use.";
                var unsupported = UnderwritingStressInputs.Where(x => !UnderwritingStressModules.IsSupported(x.Module))
                    .Select(x => x.Module).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var missingPortfolio = UnderwritingStressInputs.Count(x => string.IsNullOrWhiteSpace(x.Portfolio));
                // Supported modules are named once each by display name, so several portfolios on
                // one module show it a single time.
                var overriddenModules = UnderwritingStressInputs.Where(x => UnderwritingStressModules.IsSupported(x.Module))
                    .Select(x => UnderwritingStressModules.DisplayName(x.Module)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var warnings = new List<string>();
                if (overriddenModules.Count > 0)
                    warnings.Add("Portfolio-level inputs replace the normal detailed route for: " + string.Join(", ", overriddenModules) + "; they are not added on top.");
                if (unsupported.Count > 0)
                    warnings.Add("Unsupported module(s): " + string.Join(", ", unsupported) + ".");
                if (missingPortfolio > 0)
                    warnings.Add($"{missingPortfolio} row(s) need a portfolio/segment name.");
                return string.Join(" ", warnings);
            }
        }

        public void AddLiability(LiabilityInput liability) { Liabilities.Add(liability); Subscribe(liability); Recalculate(); }

        /// <summary>
        /// The cashflows are stored under the new liability's id. ReplaceCashflowsCore first drops
        /// any rows already filed under that id.
        /// </summary>
        public void AddLiabilityWithCashflows(LiabilityInput liability, IEnumerable<ExplicitCashflowInput> cashflows)
        {
            Liabilities.Add(liability);
            Subscribe(liability);
            ReplaceCashflowsCore("Liability", liability.Id, cashflows);
            Recalculate();
        }

        /// <summary>
        /// If the existing liability is not in the list, nothing changes and nothing is
        /// recalculated. The replacement keeps the same position in the list.
        /// </summary>
        public void ReplaceLiability(LiabilityInput existing, LiabilityInput replacement)
        {
            var index = Liabilities.IndexOf(existing);
            if (index < 0)
                return;

            // When the id changes, the liability's cashflows are re-pointed rather than dropped,
            // so they follow the replacement. A change of case alone does not re-point them, but
            // every lookup ignores case, so they still match.
            if (!existing.Id.Equals(replacement.Id, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var cf in Cashflows.Where(x => x.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                    && x.OwnerId.Equals(existing.Id, StringComparison.OrdinalIgnoreCase)))
                    cf.OwnerId = replacement.Id;
            }

            Liabilities[index] = replacement;
            Subscribe(replacement);
            Recalculate();
        }

        /// <summary>
        /// Unlike ReplaceLiability, this discards the cashflows under the old id and stores the
        /// supplied set under the replacement's id. It also sets the valuation cashflow source
        /// before the replacement enters the list.
        /// </summary>
        public void ReplaceLiabilityWithCashflows(LiabilityInput existing, LiabilityInput replacement, string valuationCashflowSource, IEnumerable<ExplicitCashflowInput> cashflows)
        {
            var index = Liabilities.IndexOf(existing);
            if (index < 0)
                return;
            var oldId = existing.Id;
            replacement.ValuationCashflowSource = valuationCashflowSource;
            Liabilities[index] = replacement;
            Subscribe(replacement);
            // Clearing under the old id is needed only when the id changes. Otherwise the next
            // call replaces those rows anyway.
            if (!oldId.Equals(replacement.Id, StringComparison.OrdinalIgnoreCase))
                ReplaceCashflowsCore("Liability", oldId, Array.Empty<ExplicitCashflowInput>());
            ReplaceCashflowsCore("Liability", replacement.Id, cashflows);
            Recalculate();
        }

        /// <summary>
        /// Also deletes every cashflow filed under the removed liability's id.
        /// </summary>
        public void RemoveLiability(LiabilityInput? liability)
        {
            if (liability is null)
                return;

            Liabilities.Remove(liability);
            // ToList takes a snapshot first, so removing from Cashflows does not change the
            // sequence being enumerated.
            foreach (var cf in Cashflows.Where(x => x.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                && x.OwnerId.Equals(liability.Id, StringComparison.OrdinalIgnoreCase)).ToList())
                Cashflows.Remove(cf);
            Recalculate();
        }

        /// <summary>
        /// Returns a new list. Adding to or removing from it leaves Cashflows unchanged, but its
        /// items are the same objects held in Cashflows.
        /// </summary>
        public List<ExplicitCashflowInput> CashflowsFor(string ownerType, string ownerId)
            => Cashflows.Where(x => x.OwnerType.Equals(ownerType, StringComparison.OrdinalIgnoreCase)
                && x.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase)).ToList();

        public void ReplaceCashflowsFor(string ownerType, string ownerId, IEnumerable<ExplicitCashflowInput> replacements)
        {
            ReplaceCashflowsCore(ownerType, ownerId, replacements);
            Recalculate();
        }

        /// <summary>
        /// Only Asset and Liability owners are accepted. An unknown type, or an owner missing from
        /// the current run, throws ArgumentException before any cashflow is touched, so Cashflows
        /// stays as it was.
        /// </summary>
        public void ApplyCashflowSuite(string ownerType, string ownerId, string valuationCashflowSource, IEnumerable<ExplicitCashflowInput> replacements)
        {
            if (ownerType.Equals("Asset", StringComparison.OrdinalIgnoreCase))
            {
                var asset = Assets.FirstOrDefault(x => x.Id.Equals(ownerId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Asset '{ownerId}' is not in the current run.");
                asset.ValuationCashflowSource = valuationCashflowSource;
            }
            else if (ownerType.Equals("Liability", StringComparison.OrdinalIgnoreCase))
            {
                var liability = Liabilities.FirstOrDefault(x => x.Id.Equals(ownerId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"Liability '{ownerId}' is not in the current run.");
                liability.ValuationCashflowSource = valuationCashflowSource;
            }
            else
                throw new ArgumentException($"Unsupported cashflow owner type '{ownerType}'.", nameof(ownerType));
            ReplaceCashflowsCore(ownerType, ownerId, replacements);
            Recalculate();
        }

        /// <summary>
        /// Removes every cashflow of the owner, then adds the replacements. It does not
        /// recalculate, so each caller does that afterwards. With no replacements, the owner's
        /// cashflows are simply cleared.
        /// </summary>
        private void ReplaceCashflowsCore(string ownerType, string ownerId, IEnumerable<ExplicitCashflowInput> replacements)
        {
            foreach (var old in Cashflows.Where(x => x.OwnerType.Equals(ownerType, StringComparison.OrdinalIgnoreCase)
                && x.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase)).ToList())
                Cashflows.Remove(old);

            foreach (var replacement in replacements)
            {
                // The owner fields are overwritten with the arguments, so whatever the caller put
                // on each row is replaced.
                replacement.OwnerType = ownerType;
                replacement.OwnerId = ownerId;
                Cashflows.Add(replacement);
                Subscribe(replacement);
            }
        }
    }
}
