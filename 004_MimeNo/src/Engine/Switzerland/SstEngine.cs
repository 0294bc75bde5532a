using System.Text.Json;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;
namespace MimeNo.Engine.Switzerland;
/// <summary>
/// The Swiss Solvency Test engine.
/// </summary>
public sealed partial class SstEngine
{
	/// <summary>The regulatory zone thresholds, for tabulating a run's solvency ratio.</summary>
	public static string Zone(double? ratio) {return ratio switch {null => "Not available", >= 1.0 => "At or above 100%", >= 0.80 => "Below 100% (first intervention threshold)", >= 0.33 => "Below 80% (second intervention threshold)", _ => "Below 33% (third intervention threshold)"};}
}
