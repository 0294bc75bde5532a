namespace MimeNo.Licensing;

/// <summary>
/// What a licence allows, one flag per <see cref="LicenceFeature"/>, as read from the licence's
/// "features" object.
/// </summary>
public sealed record LicenceFeatures(bool Automation, bool Tpt, bool Batch)
{
    /// <summary>Nothing allowed: the Learning licence, and a licence that names no features.</summary>
    public static LicenceFeatures None { get; } = new(false, false, false);

    /// <summary>Whether the feature's flag is set.</summary>
    public bool Allows(LicenceFeature feature) => feature switch
    {
        LicenceFeature.Automation => Automation,
        LicenceFeature.Tpt => Tpt,
        LicenceFeature.Batch => Batch,
        _ => false,
    };
}
