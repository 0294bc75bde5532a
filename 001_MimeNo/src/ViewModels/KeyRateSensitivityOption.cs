using MimeNo.Infrastructure;

namespace MimeNo.ViewModels;

/// <summary>
/// A KRD bucket with its two-way (up/down) shock controls, as a selectable row for the run's Sensitivities panel.
/// </summary>
public sealed class KeyRateSensitivityOption : ObservableObject
{
    /// <summary>
    /// Both directions start switched on, so a new bucket runs a two-way shock unless it is turned
    /// off.
    /// </summary>
    private bool _runUp = true;
    private bool _runDown = true;
    /// <summary>
    /// The default shock is 1 basis point, applied in whichever directions are switched on.
    /// </summary>
    private double _shockMagnitudeBp = 1.0;
    public KeyRateSensitivityOption(MimeNo.Models.KeyRateBucketInput bucket)
    {
        Bucket = bucket;
    }
    public MimeNo.Models.KeyRateBucketInput Bucket { get; }
    public bool RunUp { get => _runUp; set => SetProperty(ref _runUp, value); }
    public bool RunDown { get => _runDown; set => SetProperty(ref _runDown, value); }
    public double ShockMagnitudeBp { get => _shockMagnitudeBp; set => SetProperty(ref _shockMagnitudeBp, value); }
}
