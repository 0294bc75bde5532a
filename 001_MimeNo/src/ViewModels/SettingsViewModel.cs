/*
 * Immutable value-equal records pairing an optimiser objective code or cap key with its label.
 */
namespace MimeNo.ViewModels;

public sealed record OptimiserObjectiveChoice(string Code, string Label);
public sealed record OptimiserCapChoice(string Key, string Label);
