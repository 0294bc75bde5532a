/*
 * Editable mapping row tying a source and rating to a Cqs value and a note; setters normalise
 * input and raise notices for RatingScore and RatingBand when their inputs change.
 */
using MimeNo.Infrastructure;

namespace MimeNo.Models;

public sealed class RatingMappingInput : ObservableObject
{
    private string _source = "*";
    private string _rating = "NR";
    private int _cqs = 9;
    private string _note = string.Empty;
    private string _suppliedRatingBand = string.Empty;

    public string Source
    {
        get => _source;
        set => SetProperty(ref _source, string.IsNullOrWhiteSpace(value) ? "*" : value.Trim());
    }

    public string Rating
    {
        get => _rating;
        set
        {
            if (SetProperty(ref _rating, string.IsNullOrWhiteSpace(value) ? "NR" : value.Trim().ToUpperInvariant()))
            {
                RaisePropertyChanged(nameof(RatingScore));
                RaisePropertyChanged(nameof(RatingBand));
            }
        }
    }

    public double RatingScore => RatingScale.Score(Rating);

    /// <summary>
    /// A non-blank supplied band wins; otherwise the band comes from the rating, so both Rating and
    /// SuppliedRatingBand raise notices for it.
    /// </summary>
    public string RatingBand =>
        !string.IsNullOrWhiteSpace(_suppliedRatingBand)
            ? _suppliedRatingBand
            : RatingScale.Band(Rating);

    public string SuppliedRatingBand
    {
        get => _suppliedRatingBand;
        set
        {
            if (SetProperty(ref _suppliedRatingBand, (value ?? string.Empty).Trim().ToUpperInvariant()))
            {
                RaisePropertyChanged(nameof(RatingBand));
            }
        }
    }

    public int Cqs
    {
        get => _cqs;
        // Only 0 to 6 are kept; anything else, such as 7 or -1, is stored as 9, which is also the
        // default.
        set => SetProperty(ref _cqs, value is >= 0 and <= 6 ? value : 9);
    }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value ?? string.Empty);
    }
}
