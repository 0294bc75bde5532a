/*
 * Defines the delegate signature used to add a bounded constraint.
 */
namespace MimeNo.Optimiser;

public delegate void BoundAdder(BuiltModel b, ConstraintRule rule, string suffix,
    Dictionary<int, double> coefficients, double? lower, double? upper,
    Func<double[], double>? perUnit = null);
