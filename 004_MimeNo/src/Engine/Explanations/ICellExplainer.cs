using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Explains a single cell of a result row.</summary>
public interface ICellExplainer
{
    /// <summary>
    /// The key names the column to explain; the row is untyped, so each explainer checks its own
    /// row type.
    /// </summary>
    CellExplanation Explain(object row, string key, ExplanationContext context);
}
