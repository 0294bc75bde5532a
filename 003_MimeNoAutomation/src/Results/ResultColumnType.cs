namespace MimeNo.Automation.Results;

/// <summary>The value kind of a result table column.</summary>
public enum ResultColumnType
{
    /// <summary>
    /// Every non-bool numeric type, including decimal, maps here and is exported as a double.
    /// </summary>
    Number,
    Text,
    Boolean,
    /// <summary>
    /// Values are exported as invariant ISO-style strings, not date objects.
    /// </summary>
    Date,
}
