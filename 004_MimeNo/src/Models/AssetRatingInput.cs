/*
 * Holds one asset's agency rating plus optional ICS details, and resets the ICS confirmation flags
 * whenever an input they depend on changes. A change to Source or Rating resets all three flags. A
 * change to the CDR or the history years resets agency eligibility, and a change to the rating
 * kind or the short-term flag resets rating-use and investment-grade transfer. Most setters
 * normalise text before storing it, and the percent view of the CDR raises its own change notice.
 */
using System.Text.Json.Serialization;
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class AssetRatingInput : ObservableObject
{
    private string _source = "Moody's";
    private string _rating = "NR";
    private bool _icsUseCdrMapping;
    private double? _icsAverageThreeYearCdr;
    private double? _icsPublishedHistoryYears;
    private string _icsRatingKind = "Unspecified";
    private bool _icsShortTermRating;
    private bool _icsAgencyEligibilityConfirmed;
    private bool _icsRatingUseConfirmed;
    private bool _icsInvestmentGradeTransferConfirmed;
    private string _icsEvidenceSource = string.Empty;

    public string Source
    {
        get => _source;
        set
        {
            // Blank or whitespace input becomes "Other" and anything else is trimmed; the reset
            // runs only when SetProperty reports a change, so re-entering the same source keeps
            // the confirmations.
            if (SetProperty(ref _source, string.IsNullOrWhiteSpace(value) ? "Other" : value.Trim()))
            {
                InvalidateIcsConfirmation();
            }
        }
    }

    public string Rating
    {
        get => _rating;
        set
        {
            // Example: " aa- " is stored as "AA-", and a blank value falls back to "NR", so each
            // rating has one stored spelling.
            if (SetProperty(ref _rating, string.IsNullOrWhiteSpace(value) ? "NR" : value.Trim().ToUpperInvariant()))
            {
                InvalidateIcsConfirmation();
            }
        }
    }

    public bool IcsUseCdrMapping
    {
        get => _icsUseCdrMapping;
        set => SetProperty(ref _icsUseCdrMapping, value);
    }

    public double? IcsAverageThreeYearCdr
    {
        get => _icsAverageThreeYearCdr;
        set
        {
            if (SetProperty(ref _icsAverageThreeYearCdr, value))
            {
                // A new CDR invalidates only agency eligibility; IcsCdrPercent is derived from
                // this field, so its change notice is raised here too.
                IcsAgencyEligibilityConfirmed = false;
                RaisePropertyChanged(nameof(IcsCdrPercent));
            }
        }
    }

    /// <summary>
    /// Percent view of the stored fraction, left out of JSON so only the fraction is saved: 0.015
    /// reads as 1.5, writing 2.5 stores 0.025, and null stays null both ways.
    /// </summary>
    [JsonIgnore]
    public double? IcsCdrPercent
    {
        get => IcsAverageThreeYearCdr * 100;
        set => IcsAverageThreeYearCdr = value is null ? null : value.Value / 100;
    }

    public double? IcsPublishedHistoryYears
    {
        get => _icsPublishedHistoryYears;
        set
        {
            if (SetProperty(ref _icsPublishedHistoryYears, value))
            {
                IcsAgencyEligibilityConfirmed = false;
            }
        }
    }

    public string IcsRatingKind
    {
        get => _icsRatingKind;
        set
        {
            if (SetProperty(ref _icsRatingKind, string.IsNullOrWhiteSpace(value) ? "Unspecified" : value.Trim()))
            {
                IcsRatingUseConfirmed = false;
                IcsInvestmentGradeTransferConfirmed = false;
            }
        }
    }

    public bool IcsShortTermRating
    {
        get => _icsShortTermRating;
        set
        {
            if (SetProperty(ref _icsShortTermRating, value))
            {
                IcsRatingUseConfirmed = false;
                IcsInvestmentGradeTransferConfirmed = false;
            }
        }
    }

    public bool IcsAgencyEligibilityConfirmed
    {
        get => _icsAgencyEligibilityConfirmed;
        set => SetProperty(ref _icsAgencyEligibilityConfirmed, value);
    }

    public bool IcsRatingUseConfirmed
    {
        get => _icsRatingUseConfirmed;
        set => SetProperty(ref _icsRatingUseConfirmed, value);
    }

    public bool IcsInvestmentGradeTransferConfirmed
    {
        get => _icsInvestmentGradeTransferConfirmed;
        set => SetProperty(ref _icsInvestmentGradeTransferConfirmed, value);
    }

    public string IcsEvidenceSource
    {
        get => _icsEvidenceSource;
        set => SetProperty(ref _icsEvidenceSource, value ?? string.Empty);
    }

    /// <summary>
    /// True when any ICS field differs from its default; Source and Rating are not considered, and
    /// a whitespace-only evidence source counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool HasIcsRatingMetadata =>
        IcsUseCdrMapping ||
        IcsAverageThreeYearCdr is not null ||
        IcsPublishedHistoryYears is not null ||
        IcsRatingKind != "Unspecified" ||
        IcsShortTermRating ||
        IcsAgencyEligibilityConfirmed ||
        IcsRatingUseConfirmed ||
        IcsInvestmentGradeTransferConfirmed ||
        !string.IsNullOrWhiteSpace(IcsEvidenceSource);

    private void InvalidateIcsConfirmation()
    {
        IcsAgencyEligibilityConfirmed = false;
        IcsRatingUseConfirmed = false;
        IcsInvestmentGradeTransferConfirmed = false;
    }

    /// <summary>
    /// Returns every ICS field to its default; setters with resets fire along the way, which is
    /// harmless because the flags are cleared explicitly as well.
    /// </summary>
    public void ClearIcsDetails()
    {
        IcsUseCdrMapping = false;
        IcsAverageThreeYearCdr = null;
        IcsPublishedHistoryYears = null;
        IcsRatingKind = "Unspecified";
        IcsShortTermRating = false;
        IcsAgencyEligibilityConfirmed = false;
        IcsRatingUseConfirmed = false;
        IcsInvestmentGradeTransferConfirmed = false;
        IcsEvidenceSource = string.Empty;
    }

    /// <summary>
    /// Property order matters: the Source, Rating, CDR, history, kind and short-term setters reset
    /// confirmation flags, so the flags are assigned after them to keep the original values in the
    /// copy.
    /// </summary>
    public AssetRatingInput Copy()
        => new()
        {
            Source = Source,
            Rating = Rating,
            IcsUseCdrMapping = IcsUseCdrMapping,
            IcsAverageThreeYearCdr = IcsAverageThreeYearCdr,
            IcsPublishedHistoryYears = IcsPublishedHistoryYears,
            IcsRatingKind = IcsRatingKind,
            IcsShortTermRating = IcsShortTermRating,
            IcsAgencyEligibilityConfirmed = IcsAgencyEligibilityConfirmed,
            IcsRatingUseConfirmed = IcsRatingUseConfirmed,
            IcsInvestmentGradeTransferConfirmed = IcsInvestmentGradeTransferConfirmed,
            IcsEvidenceSource = IcsEvidenceSource
        };
}
