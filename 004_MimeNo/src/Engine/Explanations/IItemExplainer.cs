using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Builds the regime-specific portion of a model item's explanation.
/// </summary>
public interface IItemExplainer
{
    /// <summary>
    /// The regime this explainer serves, as the run's display string.
    /// </summary>
    string RegimeKey { get; }

    /// <summary>
    /// The kind and id together pick the item; the regime key must equal the run's display string
    /// or the explainer is not matched.
    /// </summary>
    ExplanationSection Explain(LineItemKind kind, string id, ExplanationContext context);
}
