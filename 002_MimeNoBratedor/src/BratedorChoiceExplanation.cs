/*
 * Record pairing an identifier and label with explanation text.
 */
namespace MimeNo.Bratedor;

public sealed record BratedorChoiceExplanation(string Id, string Label, string Explanation);
