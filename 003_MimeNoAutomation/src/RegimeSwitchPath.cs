namespace MimeNo.Automation;

/// <summary>
/// What a regime switch did to the session.
/// </summary>
public enum RegimeSwitchPath
{
    /// <summary>
    /// The switch left the session as it was.
    /// </summary>
    Unchanged,
    Cleared,
    RegimeOnly,
    Full,
}
