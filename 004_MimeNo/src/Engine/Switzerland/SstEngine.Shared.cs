using MimeNo.Models;
namespace MimeNo.Engine.Switzerland;
public sealed partial class SstEngine
{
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
