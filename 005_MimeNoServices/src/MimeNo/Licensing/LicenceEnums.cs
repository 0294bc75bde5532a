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
    MissingForCurrentHost,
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
    /// <summary>The server refused to grant a licence.</summary>
    RefusedLicence,
    /// <summary>The server, asked about a licence already held, refused it.</summary>
    RefusedProbe,
}

public enum LicenceSource
{
    /// <summary>Handed to the program from outside: the capture mode's SCRCALC_LICENCE.</summary>
    Injected,
    Saved,
    Website,
    SavedOffline,
    None,
}
