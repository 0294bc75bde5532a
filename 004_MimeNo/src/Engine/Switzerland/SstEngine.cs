using System.Text.Json;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;
namespace MimeNo.Engine.Switzerland;
/// <summary>
/// The Swiss Solvency Test engine.
/// </summary>
public sealed class SstEngine
{
	/// <summary>The regulatory zone thresholds, for tabulating a run's solvency ratio.</summary>
	public static string Zone(double? ratio) {return ratio switch {null => "Not available", >= 1.0 => "At or above 100%", >= 0.80 => "Below 100% (first intervention threshold)", >= 0.33 => "Below 80% (second intervention threshold)", _ => "Below 33% (third intervention threshold)"};}

	/// <summary>Run the SST on the shared valuation. A simulation count, when given, replaces the settings' count
	/// (scenario and projection runs); failures the shared engine classifies as regime failures become a failed
	/// package with one Error issue, as in the other regimes.</summary>
	public SstCalculationPackage Calculate(RunModel run, CalculationPackage shared, int? simulations = null)
	{
		ArgumentNullException.ThrowIfNull(run);
		ArgumentNullException.ThrowIfNull(shared);
		try { return new SstCalculation(run, shared, simulations, CancellationToken.None).Run(); }
		catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
		{
			return new SstCalculationPackage
			{
				Summary = { Calculated = false, Status = CanadaCalculationStatus.Failed,
							StatusText = "The Swiss Solvency Test could not be calculated: " + ex.Message },
				CoverageIssues = { new CanadaCoverageIssue { Severity = "Error", Area = "Calculation", Message = ex.Message } }
			};
		}
	}
}
