namespace MimeNo.ViewModels;

/// <summary>A bounded filled annular sector described in terms of chart angles.</summary>
public sealed record BratedorWedge(BratedorPoint Centre,double Outer,double Inner,double Start,double Sweep,BratedorPaint Fill,BratedorPaint Separator):BratedorShape;

/// <summary>Styled, optionally wrapped text with horizontal/vertical placement.</summary>
public sealed record BratedorText(string Text,BratedorRect Bounds,double Size,BratedorPaint Paint,bool Bold=false,BratedorTextAlign Align=BratedorTextAlign.Left,bool Middle=false,bool Wrap=false):BratedorShape;

/// <summary>Starts a clipped scope; <see langword="null"/> resets to the full frame.</summary>
public sealed record BratedorClip(BratedorRect? Bounds):BratedorShape;

/// <summary>One interactive chart region with its key, detail text and optional precise hit test.</summary>
public sealed record BratedorChartHit(BratedorRect Bounds,string Key,string Detail,int? Policy=null,Func<BratedorPoint,bool>? Contains=null);

/// <summary>Positioned chart shapes and non-visual hit metadata.</summary>
public sealed class BratedorChartScene
{
    public List<BratedorShape> Shapes{get;}=new();
    public List<BratedorChartHit> Hits{get;}=new();
    /// <summary>
    /// Set only within this assembly, so renderers fill it while callers only read it.
    /// </summary>
    public BratedorRect? Plot{get;internal set;}
    public BratedorPlotRange? Range{get;internal set;}
    /// <summary>
    /// Only hits whose bounds contain the point and whose optional precise test also accepts it are
    /// candidates; a null test means the bounds alone decide. The nearest bounds centre wins, and
    /// on equal distance the later hit wins, so a region added after another takes precedence. For
    /// example, a point at (5,5) inside bounds centred at (5,5) and (8,5) picks the first. Returns
    /// null when nothing matches.
    /// </summary>
    public BratedorChartHit? At(BratedorPoint point)=>Hits
        .Select((hit,index)=>(hit,index))
        .Where(x=>x.hit.Bounds.Contains(point)&&(x.hit.Contains?.Invoke(point)??true))
        .OrderBy(x=>Math.Pow(x.hit.Bounds.X+x.hit.Bounds.Width/2-point.X,2)+Math.Pow(x.hit.Bounds.Y+x.hit.Bounds.Height/2-point.Y,2))
        .ThenByDescending(x=>x.index).Select(x=>x.hit).FirstOrDefault();
}

/// <summary>FrameworkElement-free chart renderer and geometry semantics.</summary>
public interface IBratedorChartRenderer
{
    BratedorChartScene Cartesian(IEnumerable<BratedorChartSeries> series,BratedorRect plot,string target);
    BratedorChartScene Pie(IEnumerable<BratedorPieSlice> slices,BratedorRect plot,string target);
}
