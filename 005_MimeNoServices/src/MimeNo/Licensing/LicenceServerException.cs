namespace MimeNo.Licensing;

/// <summary>Thrown when the licence server cannot answer with what it manifestly has:
/// a refusal, a degraded feature set, or no proof at all.</summary>
public sealed class LicenceServerException : Exception
{
    /// <summary>
    /// Failure and StatusCode are fixed here; the shorter constructors below all report ServerError
    /// with no status code.
    /// </summary>
    public LicenceServerException(
        LicenceServerFailure failure,
        string message,
        int? statusCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
        StatusCode = statusCode;
    }

    /// <summary>
    /// A bare throw still says the server gave no licence, never a refusal, so IsRefusal is false.
    /// </summary>
    public LicenceServerException()
        : this(LicenceServerFailure.ServerError, "The licence server did not give a licence.") { }
    public LicenceServerException(string message)
        : this(LicenceServerFailure.ServerError, message) { }
    public LicenceServerException(string message, Exception innerException)
        : this(LicenceServerFailure.ServerError, message, innerException: innerException) { }

    /// <summary>
    /// Only RefusedLicence and RefusedProbe make IsRefusal true; every other failure leaves the
    /// licence in place.
    /// </summary>
    public LicenceServerFailure Failure { get; }
    /// <summary>
    /// Null when the failure came with no HTTP status to report.
    /// </summary>
    public int? StatusCode { get; }
    /// <summary>Refusals are final for the session: clear the licence, stop.</summary>
    public bool IsRefusal => Failure is LicenceServerFailure.RefusedLicence
                                     or LicenceServerFailure.RefusedProbe;
}
