using MimeNo.Engine.Explanations;

namespace MimeNo.Services;

/// <summary>
/// Supplies the active explanation context.
/// </summary>
public interface IExplanationContextSource
{
    /// <summary>
    /// Null when no explanation context is active, so callers must handle its absence.
    /// </summary>
    ExplanationContext? ExplanationContext { get; }
}
