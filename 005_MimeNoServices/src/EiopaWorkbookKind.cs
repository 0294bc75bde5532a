namespace MimeNo.Services;

/// <summary>
/// What a stamp table is about.
/// </summary>
public enum EiopaWorkbookKind
{
    /// <summary>
    /// The first member is the default value, so an uninitialised kind reads as Unknown.
    /// </summary>
    Unknown,
    Parameters,
    Portfolios,
}
