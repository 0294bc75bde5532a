/*
 * Holds a fund's user-entered attributes alongside a block of read-only calculated results. Input
 * setters trim, default or clamp values before SetProperty stores them. The calculated properties
 * have no setters and change only through SetCalculatedMetrics, which overwrites the whole set at
 * once and then notifies. Every calculated property carries JsonIgnore, so System.Text.Json
 * serialisation covers only the inputs, and a deserialised fund shows the calculated defaults
 * until the next calculation publishes.
 */
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

/// <summary>
/// A fund as the top row in "Nested asset look-through". The user enters what they
/// know per row; the fund-level results of the latest calculation are published
/// through SetCalculatedMetrics.
/// </summary>
public sealed class FundInput : ObservableObject
{
    private string _fundId = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// A new fund gets the first 8 hex digits of a fresh GUID; a blank assignment generates another
    /// rather than leaving the key empty.
    /// </summary>
    public string FundId { get => _fundId; set => SetProperty(ref _fundId, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N")[..8] : value.Trim()); }

    private string _name = "New fund";
    public string Name { get => _name; set => SetProperty(ref _name, value ?? string.Empty); }

    private string _fundType = "Mixed Fund";
    /// <summary>
    /// The initial value is "Mixed Fund", but a blank assignment yields "Other Fund", so clearing
    /// the field does not restore the initial value.
    /// </summary>
    public string FundType { get => _fundType; set => SetProperty(ref _fundType, string.IsNullOrWhiteSpace(value) ? "Other Fund" : value.Trim()); }

    private string _lookThroughMode = "Full Holdings";
    /// <summary>
    /// Matching ignores case and the known mode's own spelling is stored; anything not in
    /// FundLookThroughModes.All, including null, resets to "Full Holdings".
    /// </summary>
    public string LookThroughMode { get => _lookThroughMode; set => SetProperty(ref _lookThroughMode, FundLookThroughModes.All.FirstOrDefault(m => string.Equals(m, value, StringComparison.OrdinalIgnoreCase)) ?? "Full Holdings"); }

    /// <summary>
    /// The initial "IE" is stored directly without going through Countries.Find, so it stays in
    /// code form until the property is assigned.
    /// </summary>
    private string _domicile = "IE";
    /// <summary>
    /// Stored as the normalised full country name when recognised through Countries.cs,
    /// otherwise as the trimmed upper-case input.
    /// </summary>
    public string Domicile { get => _domicile; set => SetProperty(ref _domicile, Countries.Find(value)?.Name ?? (value ?? string.Empty).Trim().ToUpperInvariant()); }

    private string _isin = string.Empty;
    /// <summary>
    /// Only trimmed and upper-cased; no length or check-digit validation is done here, and null
    /// becomes an empty string.
    /// </summary>
    public string Isin { get => _isin; set => SetProperty(ref _isin, (value ?? string.Empty).Trim().ToUpperInvariant()); }

    private string _currency = "GBP";
    public string Currency { get => _currency; set => SetProperty(ref _currency, string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant()); }

    private double _units = 1;
    /// <summary>
    /// Negative units are clamped to 0, so -5 is stored as 0; the same clamp applies to NavPerUnit,
    /// NoticeDays and ManagementFee.
    /// </summary>
    public double Units { get => _units; set => SetProperty(ref _units, Math.Max(0, value)); }

    private double _navPerUnit = 100;
    public double NavPerUnit { get => _navPerUnit; set => SetProperty(ref _navPerUnit, Math.Max(0, value)); }

    private string _redemptionFrequency = "Daily";
    /// <summary>
    /// Free text with no trimming or default; null becomes empty.
    /// </summary>
    public string RedemptionFrequency { get => _redemptionFrequency; set => SetProperty(ref _redemptionFrequency, value ?? string.Empty); }

    private int _noticeDays;
    public int NoticeDays { get => _noticeDays; set => SetProperty(ref _noticeDays, Math.Max(0, value)); }

    private double _managementFee;
    public double ManagementFee { get => _managementFee; set => SetProperty(ref _managementFee, Math.Max(0, value)); }

    private string _notes = string.Empty;
    public string Notes { get => _notes; set => SetProperty(ref _notes, value ?? string.Empty); }

    /// <summary>
    /// Stays null until SetCalculatedMetrics runs; the getter presents that state as an empty
    /// string.
    /// </summary>
    private string? _calculatedAssetIds;
    [JsonIgnore]
    public string CalculatedAssetIds => _calculatedAssetIds ?? string.Empty;

    private double _calculatedBaseMarketValue;
    [JsonIgnore]
    public double CalculatedBaseMarketValue => _calculatedBaseMarketValue;

    private string _calculatedAlvirioRating = "NR";
    [JsonIgnore]
    public string CalculatedAlvirioRating => _calculatedAlvirioRating;

    /// <summary>
    /// Starts at 9.5 and is replaced only when metrics are published.
    /// </summary>
    private double _calculatedRatingScore = 9.5;
    [JsonIgnore]
    public double CalculatedRatingScore => _calculatedRatingScore;

    private string _calculatedRatingBand = "NR";
    [JsonIgnore]
    public string CalculatedRatingBand => _calculatedRatingBand;

    // Calculated market-risk component SCRs; output-only and not persisted.
    private double _scrInterestUpLoss;
    [JsonIgnore]
    public double ScrInterestUpLoss => _scrInterestUpLoss;

    private double _scrInterestDownLoss;
    [JsonIgnore]
    public double ScrInterestDownLoss => _scrInterestDownLoss;

    private double _scrInterest;
    [JsonIgnore]
    public double ScrInterest => _scrInterest;

    private double _scrSpread;
    [JsonIgnore]
    public double ScrSpread => _scrSpread;

    private double _scrEquity;
    [JsonIgnore]
    public double ScrEquity => _scrEquity;

    private double _scrProperty;
    [JsonIgnore]
    public double ScrProperty => _scrProperty;

    private double _scrFx;
    [JsonIgnore]
    public double ScrFx => _scrFx;

    private double _scrConcentration;
    [JsonIgnore]
    public double ScrConcentration => _scrConcentration;

    private double _scrStandaloneMarket;
    [JsonIgnore]
    public double ScrStandaloneMarket => _scrStandaloneMarket;

    /// <summary>
    /// Publish the fund-level values calculated during the per-asset SCR aggregation
    /// and raise change notifications for all calculated properties.
    /// </summary>
    public void SetCalculatedMetrics(
        string assetIds,
        double baseMarketValue,
        string alvirioRating,
        double ratingScore,
        string ratingBand,
        double irUpLoss,
        double irDownLoss,
        double irScr,
        double spreadScr,
        double equityScr,
        double propertyScr,
        double fxScr,
        double concentrationScr,
        double standaloneMarketScr)
    {
        // Every backing field is written before any notification is raised, so a handler reacting
        // to one changed property already sees the complete new set of results rather than a mix
        // of old and new values.
        _calculatedAssetIds = assetIds ?? string.Empty;
        _calculatedBaseMarketValue = baseMarketValue;
        // Blank rating text is stored as "NR", matching the initial value; the numeric results are
        // stored as given with no clamping, so negative or NaN figures pass straight through.
        _calculatedAlvirioRating = string.IsNullOrWhiteSpace(alvirioRating) ? "NR" : alvirioRating;
        _calculatedRatingScore = ratingScore;
        _calculatedRatingBand = string.IsNullOrWhiteSpace(ratingBand) ? "NR" : ratingBand;
        _scrInterestUpLoss = irUpLoss;
        _scrInterestDownLoss = irDownLoss;
        _scrInterest = irScr;
        _scrSpread = spreadScr;
        _scrEquity = equityScr;
        _scrProperty = propertyScr;
        _scrFx = fxScr;
        _scrConcentration = concentrationScr;
        _scrStandaloneMarket = standaloneMarketScr;

        // RaisePropertyChanged is called for each of the fourteen calculated properties whether or
        // not its value changed, because the fields are written directly rather than through
        // SetProperty.
        RaisePropertyChanged(nameof(CalculatedAssetIds));
        RaisePropertyChanged(nameof(CalculatedBaseMarketValue));
        RaisePropertyChanged(nameof(CalculatedAlvirioRating));
        RaisePropertyChanged(nameof(CalculatedRatingScore));
        RaisePropertyChanged(nameof(CalculatedRatingBand));
        RaisePropertyChanged(nameof(ScrInterestUpLoss));
        RaisePropertyChanged(nameof(ScrInterestDownLoss));
        RaisePropertyChanged(nameof(ScrInterest));
        RaisePropertyChanged(nameof(ScrSpread));
        RaisePropertyChanged(nameof(ScrEquity));
        RaisePropertyChanged(nameof(ScrProperty));
        RaisePropertyChanged(nameof(ScrFx));
        RaisePropertyChanged(nameof(ScrConcentration));
        RaisePropertyChanged(nameof(ScrStandaloneMarket));
    }
}
