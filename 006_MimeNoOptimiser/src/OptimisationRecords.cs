namespace MimeNo.Optimiser;

/// <summary>
/// One dated cash-flow node: the tree layer, growth and liability values, and the coupon and
/// principal flows per instrument.
/// </summary>
public sealed record CashNode(DateTime Date, int Variable, double Growth, double Liability, double[] Coupon, double[] Principal);

/// <summary>
/// One risk component: its coefficients per variable and the benchmark's exposure to it.
/// </summary>
public sealed record RiskComponent(string Id, double[] Coefficients, double BenchmarkExposure);

/// <summary>
/// Links a report row to the constraint it shows, its group and side, and the per-unit
/// quantity computed from the solution.
/// </summary>
public sealed record RowLink(int Row, ConstraintRule Rule, string Group, string Side, Func<double[], double> PerUnit);
