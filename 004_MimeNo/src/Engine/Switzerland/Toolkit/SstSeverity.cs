namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>
/// Ordered by rising severity; Remark is the default value.
/// </summary>
public enum SstSeverity
{
    Remark,

    Warning,

    /// <summary>A projection that cannot run at all.</summary>
    Error,
}
