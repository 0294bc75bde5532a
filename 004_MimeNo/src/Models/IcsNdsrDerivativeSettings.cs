/*
 * Holds a derivative's NDSR scope and benefit-attribution inputs as an observable object whose
 * setters normalise values before raising change notifications through SetProperty. Text inputs
 * are stored non-null, the scope is matched to a fixed list, and Copy builds an independent
 * instance with the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Infrastructure;

namespace MimeNo.Models
{
    /// <summary>Optional, explicit NDSR scope and benefit-attribution inputs for an ICS derivative.</summary>
    public sealed class IcsNdsrDerivativeSettings : ObservableObject
    {
        /// <summary>
        /// "Auto" is both the first entry and the value the Scope setter falls back to for empty
        /// input.
        /// </summary>
        public static IReadOnlyList<string> Scopes { get; } =
        [
            "Auto",
            "Spread sensitive",
            "No spread sensitivity",
            "Sovereign reference",
        ];

        private string _scope = "Auto";
        private string _underlyingAssetId = string.Empty;
        private string _excludedIndexReferenceNames = string.Empty;
        private bool _mitigationEligible;
        /// <summary>
        /// Defaults to 1 rather than 0, so a new settings object starts with the full benefit
        /// factor.
        /// </summary>
        private double _benefitRecognitionFactor = 1d;
        private bool _renewalRecognised;
        private bool _renewalAvailabilityDemonstrated;
        private double _renewalCostBase;
        private string _source = string.Empty;

        public string Scope
        {
            get => _scope;
            set
            {
                string scope = string.IsNullOrWhiteSpace(value) ? "Auto" : value.Trim();
                // Null or whitespace becomes "Auto"; other input is trimmed and matched
                // case-insensitively, so " spread SENSITIVE " is stored as "Spread sensitive". An
                // unmatched value such as "Custom" is kept as its trimmed text, so Scope is not
                // limited to the list.
                SetProperty(ref _scope, Scopes.FirstOrDefault(x => x.Equals(scope, StringComparison.OrdinalIgnoreCase)) ?? scope);
            }
        }

        public string UnderlyingAssetId
        {
            get => _underlyingAssetId;
            // Trimmed, with null stored as empty, so an untrimmed identifier entered here still
            // matches its trimmed form.
            set => SetProperty(ref _underlyingAssetId, value?.Trim() ?? string.Empty);
        }

        public string ExcludedIndexReferenceNames
        {
            get => _excludedIndexReferenceNames;
            // Unlike the identifier above, this text is not trimmed; only null is replaced with
            // empty.
            set => SetProperty(ref _excludedIndexReferenceNames, value ?? string.Empty);
        }

        public bool MitigationEligible
        {
            get => _mitigationEligible;
            set => SetProperty(ref _mitigationEligible, value);
        }

        public double BenefitRecognitionFactor
        {
            get => _benefitRecognitionFactor;
            // No range check is made here; any double, including a negative value, is stored and
            // notified as given.
            set => SetProperty(ref _benefitRecognitionFactor, value);
        }

        public bool RenewalRecognised
        {
            get => _renewalRecognised;
            set => SetProperty(ref _renewalRecognised, value);
        }

        public bool RenewalAvailabilityDemonstrated
        {
            get => _renewalAvailabilityDemonstrated;
            set => SetProperty(ref _renewalAvailabilityDemonstrated, value);
        }

        public double RenewalCostBase
        {
            get => _renewalCostBase;
            set => SetProperty(ref _renewalCostBase, value);
        }

        public string Source
        {
            get => _source;
            set => SetProperty(ref _source, value ?? string.Empty);
        }

        /// <summary>
        /// Values pass through the setters again, which leaves already-normalised values unchanged;
        /// the result is a new object, so edits to it do not reach the source and handlers attached
        /// to the source are not attached to it.
        /// </summary>
        public IcsNdsrDerivativeSettings Copy() => new()
        {
            Scope = Scope,
            UnderlyingAssetId = UnderlyingAssetId,
            ExcludedIndexReferenceNames = ExcludedIndexReferenceNames,
            MitigationEligible = MitigationEligible,
            BenefitRecognitionFactor = BenefitRecognitionFactor,
            RenewalRecognised = RenewalRecognised,
            RenewalAvailabilityDemonstrated = RenewalAvailabilityDemonstrated,
            RenewalCostBase = RenewalCostBase,
            Source = Source,
        };
    }
}
