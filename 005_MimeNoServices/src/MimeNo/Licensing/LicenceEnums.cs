namespace MimeNo.Licensing;

/// <summary>
/// Each member matches one flag read from the licence's "features" object.
/// </summary>
public enum LicenceFeature
{
    Automation,
    Tpt,
    Batch,
}

public enum LicenceProblem
{
    Unreadable,
    Signature,
    Issuer,
    Audience,
    Version,
    NotYetValid,
    Expired,
    OtherDevice,
    /// <summary>
    /// Verify never raises this value; it is the only member the verifier has no check for.
    /// </summary>
    Missing,
}

public enum LicenceServerFailure
{
    Unreachable,
    BadRequest,
    InvalidToken,
    Blocked,
    DeviceLimit,
    RateLimited,
    ServerError,
}

public enum LicenceSource
{
    Environment,
    Saved,
    Website,
    SavedOffline,
    None,
}
