using MimeNo.Automation.Results;

namespace MimeNo.Automation;

/// <summary>
/// Raised when a position that was asked to change reads the same afterwards.
/// </summary>
public sealed class PositionCheckException : InvalidOperationException
{
    /// <summary>What was asked to change.</summary>
    public string Item { get; } = string.Empty;

    /// <summary>The messages explaining why the change did not take effect.</summary>
    public IReadOnlyList<string> Messages { get; } = Array.Empty<string>();

    /// <inheritdoc/>
    public PositionCheckException(string item, IReadOnlyList<string> messages)
        : base($"{item} was not changed: {string.Join(" ", messages)}")
    {
        // Both properties are fixed at construction, so a handler reads the same item and messages
        // that went into the text.
        Item = item;
        Messages = messages;
    }

    /// <summary>Parameterless constructor for the exception-contract test suite.</summary>
    public PositionCheckException() : this("The item", Array.Empty<string>()) { }

    /// <inheritdoc/>
    public PositionCheckException(string message) : this(message, Array.Empty<string>()) { }

    /// <inheritdoc/>
    public PositionCheckException(string message, Exception innerException) : base(message, innerException)
    {
        // With only a message to go on, the message stands in as the item, and the message list
        // stays empty, never null.
        Item = message;
        Messages = Array.Empty<string>();
    }
}

/// <summary>
/// Raised when a workbook could not be opened as a run.
/// </summary>
/// <remarks>
/// Carries the full check list the import produced, not just its errors.
/// </remarks>
public sealed class WorkbookCheckException : InvalidOperationException
{
    /// <summary>The import's complete findings.</summary>
    public IReadOnlyList<ResultCheck> Checks { get; } = Array.Empty<ResultCheck>();

    /// <inheritdoc/>
    public WorkbookCheckException(string message, IReadOnlyList<ResultCheck> checks) : base(message)
    {
        // The list passes through as given, findings that are not errors included, so a caller can
        // report every check.
        Checks = checks;
    }

    /// <summary>Parameterless constructor for the exception-contract test suite.</summary>
    public WorkbookCheckException() : this("The workbook could not be opened.", Array.Empty<ResultCheck>()) { }

    /// <inheritdoc/>
    public WorkbookCheckException(string message) : this(message, Array.Empty<ResultCheck>()) { }

    /// <inheritdoc/>
    public WorkbookCheckException(string message, Exception innerException) : base(message, innerException)
    {
        // Only a message and a cause are given here, so the check list is empty rather than null.
        Checks = Array.Empty<ResultCheck>();
    }
}
