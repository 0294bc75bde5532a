/*
 * Holds one chart bar: its value with optional comparison, bounds and policy index.
 */
using MimeNo;

namespace MimeNo.Bratedor;

public sealed record ChartBar(string Key, string Label, double Value, string Detail, int ColorIndex = 0, double? Comparison = null, double? Lower = null, double? Upper = null, int? PolicyIndex = null, bool Feasible = true, bool Selected = false);
