/*
 * Holds one capital-model entry under an aggregation key, valued either by a calibration factor or
 * by an external capital amount. InputMethod selects the active one, and InputValue routes reads
 * and writes to it, so an editor can bind a single field. Choosing the calibration method clears
 * any external amount, and storing a non-null external amount switches the method to external.
 * Numbers are floored at zero, and derived properties are left out of JSON and re-notified when
 * their inputs change.
 */
using System;

using System.Text.Json.Serialization;

using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class CapitalModelInput : ObservableObject
{
    private string _key = "Market";
    private string _inputMethod = "Calibration factor";
    private double _calibrationFactor = 1d;
    private double? _externalCapital;
    private string _source = string.Empty;
    private string _note = string.Empty;

    public string Key
    {
        get => _key;
        set
        {
            var normalized = CapitalAggregationKeys.Normalize(value);
            // Empty or whitespace normalization results fall back to "Market".
            if (!SetProperty(ref _key, string.IsNullOrWhiteSpace(normalized) ? "Market" : normalized)) return;
            RaisePropertyChanged(nameof(KeyDisplayName));
        }
    }

    [JsonIgnore]
    public string KeyDisplayName => CapitalAggregationKeys.DisplayName(Key);

    public string InputMethod
    {
        get => _inputMethod;
        set
        {
            var normalized = CapitalModelInputMethods.Normalize(value);
            if (!SetProperty(ref _inputMethod, normalized)) return;
            // Dropping the leftover external amount keeps it from reappearing if the method is
            // switched back.
            if (UsesCalibrationFactor && _externalCapital.HasValue)
            {
                _externalCapital = null;
                RaisePropertyChanged(nameof(ExternalCapital));
            }
            RaisePropertyChanged(nameof(UsesCalibrationFactor));
            RaisePropertyChanged(nameof(UsesExternalCapital));
            RaisePropertyChanged(nameof(InputValue));
        }
    }

    [JsonIgnore]
    public bool UsesCalibrationFactor => InputMethod.Equals("Calibration factor", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool UsesExternalCapital => !UsesCalibrationFactor;

    [JsonIgnore]
    public double? InputValue
    {
        get => UsesExternalCapital ? ExternalCapital : CalibrationFactor;
        set
        {
            if (UsesExternalCapital)
            {
                ExternalCapital = value;
                return;
            }

            // A null written in calibration mode resets the factor to 1.
            CalibrationFactor = value ?? 1d;
        }
    }

    public double CalibrationFactor
    {
        get => _calibrationFactor;
        set
        {
            if (!SetProperty(ref _calibrationFactor, Math.Max(0d, value))) return;
            RaisePropertyChanged(nameof(InputValue));
        }
    }

    public double? ExternalCapital
    {
        get => _externalCapital;
        set
        {
            // For example, -5 is stored as 0 and still switches the method, while null leaves the
            // method as it is.
            var normalized = value.HasValue ? Math.Max(0d, value.Value) : (double?)null;
            if (!SetProperty(ref _externalCapital, normalized)) return;
            if (normalized.HasValue && !_inputMethod.Equals("External capital amount", StringComparison.OrdinalIgnoreCase))
            {
                // Writing the field directly skips the InputMethod setter's normalization and
                // clearing.
                _inputMethod = "External capital amount";
                RaisePropertyChanged(nameof(InputMethod));
                RaisePropertyChanged(nameof(UsesCalibrationFactor));
                RaisePropertyChanged(nameof(UsesExternalCapital));
            }
            RaisePropertyChanged(nameof(InputValue));
        }
    }

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, value is null ? string.Empty : value);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value is null ? string.Empty : value);
    }
}
