/*
 * Holds one fund allocation row whose setters normalise each assigned value before handing it to
 * SetProperty, so bindings and saved data get the cleaned form rather than raw spreadsheet text.
 * Blank strings fall back to fixed defaults, and numbers are clamped or filtered. Country and
 * asset-class text goes through the Countries and RealEstateCatalog lookups. Field initialisers
 * bypass these setters, so defaults such as the "GB" country code stay as written until a value is
 * assigned.
 */
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class FundAllocationInput : ObservableObject
{
    private string _fundId = string.Empty;
    public string FundId { get => _fundId; set => SetProperty(ref _fundId, (value ?? string.Empty).Trim()); }

    /// <summary>
    /// Each new row gets the first 8 of the 32 hex digits of a fresh GUID, and assigning a blank
    /// value draws a new one instead of storing empty text.
    /// </summary>
    private string _allocationId = Guid.NewGuid().ToString("N")[..8];
    public string AllocationId { get => _allocationId; set => SetProperty(ref _allocationId, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim()); }

    private string _assetClass = "Corporate bond";
    /// <summary>Spreadsheet text is normalised through RealEstateCatalog; empty labels become "Other asset".</summary>
    public string AssetClass { get => _assetClass; set => SetProperty(ref _assetClass, string.IsNullOrWhiteSpace(value) ? "Other asset" : RealEstateCatalog.NormalizeAllocationClass(value!.Trim())); }

    private string _propertyType = string.Empty;
    /// <summary>
    /// The raw value, possibly null, is passed to NormalizePropertyType unchanged; no trimming or
    /// blank check happens here.
    /// </summary>
    public string PropertyType { get => _propertyType; set => SetProperty(ref _propertyType, RealEstateCatalog.NormalizePropertyType(value)); }

    private string _currency = "GBP";
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }

    private string _country = "GB";
    /// <summary>
    /// When Countries.Find gives no match, the trimmed upper-case input is stored, with null
    /// becoming an empty string.
    /// </summary>
    public string Country { get => _country; set => SetProperty(ref _country, Countries.Find(value)?.Name ?? (value ?? string.Empty).Trim().ToUpperInvariant()); }

    private double _weight = 1;
    public double Weight { get => _weight; set => SetProperty(ref _weight, double.IsFinite(value) ? value : 0); }

    private string _alvirioRating = "NR";
    public string AlvirioRating { get => _alvirioRating; set => SetProperty(ref _alvirioRating, string.IsNullOrWhiteSpace(value) ? "NR" : value.Trim()); }

    private int _cqs = 9;
    /// <summary>
    /// Only 0 to 6 are kept; anything else, such as 7 or -1, is stored as 9, which is also the
    /// starting value.
    /// </summary>
    public int Cqs { get => _cqs; set => SetProperty(ref _cqs, value is >= 0 and <= 6 ? value : 9); }

    private double _modifiedDuration;
    public double ModifiedDuration { get => _modifiedDuration; set => SetProperty(ref _modifiedDuration, Math.Max(0, value)); }

    private double _effectiveDuration;
    public double EffectiveDuration { get => _effectiveDuration; set => SetProperty(ref _effectiveDuration, Math.Max(0, value)); }

    private double _valuationSpread;
    public double ValuationSpread { get => _valuationSpread; set => SetProperty(ref _valuationSpread, value); }

    private string _spreadTreatment = "No spread treatment";
    public string SpreadTreatment { get => _spreadTreatment; set => SetProperty(ref _spreadTreatment, string.IsNullOrWhiteSpace(value) ? "No spread treatment" : value.Trim()); }

    private string _notes = string.Empty;
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }

    private double? _loanToValue;
    /// <summary>
    /// Only positive finite values survive: 0.6 stays 0.6, while 0, -0.2 or infinity become null.
    /// </summary>
    public double? LoanToValue { get => _loanToValue; set => SetProperty(ref _loanToValue, value is > 0 && double.IsFinite(value.Value) ? value : null); }
}
