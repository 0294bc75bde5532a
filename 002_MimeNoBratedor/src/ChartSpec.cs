/*
 * Carries everything needed to describe one chart as a single immutable value: title, subtitle,
 * axis labels and scales from the constructor, plus optional init-only data collections, a
 * right-hand axis, a reference value, fixed bounds and a message for when it is empty.
 */
namespace MimeNo.Bratedor;

public sealed record ChartSpec(string Title, string Subtitle, string XLabel, string YLabel, ChartScale XScale, ChartScale YScale)
{
  public string Title { get; init; } = Title;
  public string Subtitle { get; init; } = Subtitle;
  public string XLabel { get; init; } = XLabel;
  public string YLabel { get; init; } = YLabel;
  public ChartScale XScale { get; init; } = XScale;
  public ChartScale YScale { get; init; } = YScale;
  /// <summary>
  /// Each collection defaults to a zero-length array rather than null, so unset data can be
  /// enumerated directly.
  /// </summary>
  public ChartBar[] Bars { get; init; } = Array.Empty<ChartBar>();
  public ChartPoint[] Points { get; init; } = Array.Empty<ChartPoint>();
  public ChartSeries[] Series { get; init; } = Array.Empty<ChartSeries>();
  public bool SharedHover { get; init; }
  public ChartStack[] Stacks { get; init; } = Array.Empty<ChartStack>();
  public ChartSeries[] RightSeries { get; init; } = Array.Empty<ChartSeries>();
  public string RightLabel { get; init; } = "";
  /// <summary>
  /// Unless set, the right-hand scale is Percent.
  /// </summary>
  public ChartScale RightScale { get; init; } = ChartScale.Percent;
  public double? Reference { get; init; }
  public string ReferenceLabel { get; init; } = "";
  /// <summary>
  /// Both bounds are independently nullable, so either can be fixed alone.
  /// </summary>
  public double? FixedMinimum { get; init; }
  public double? FixedMaximum { get; init; }
  public double? Horizon { get; init; }
  public string EmptyMessage { get; init; } = "No results to display.";
}
