using MimeNo.Engine;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation;
/// <summary>
/// Opens a workbook as a run and calculates its model.
/// </summary>
public static class WorkbookOpener
{
    /// <summary>
    /// Read <paramref name="path"/> as a <b>run</b>.
    /// </summary>
    /// <returns>
    /// The complete import result — the model, the input-coverage diagnostics, and the template identity.
    /// </returns>
    public static WorkbookImportResult Read(string path)
        => new ExcelWorkbookService().ImportWithDiagnostics(path);
    /// <summary>
    /// Apply the <see cref="RegimeDefaults"/> table (the built-in one when none is given) to the run, given the
    /// regimes the file's <paramref name="stated"/> set names.
    /// </summary>
    public static RegimeDefaultOutcome ApplyRegimeDefaults(RunModel run, IReadOnlySet<RegimeOverlay> stated, RegimeDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(run);

        // The default policy writes into these settings, so a run read without them gets an empty
        // set first.
        run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
        // A null table falls back to the built-in defaults, so the policy always has a table to
        // work from.
        return RegimeDefaultPolicy.Apply(run, stated, defaults ?? RegimeDefaults.BuiltIn());
    }
    /// <summary>
    /// The model calculation, with the defaults table as the backstop: on failure the regimes the defaults added are
    /// switched off and the calculation retried.
    /// </summary>
    /// <exception cref="CalculationRefusedException">Propagated unchanged — a refusal is the engine answering.</exception>
    public static OpenedCalculation Calculate(RunModel run, RegimeDefaultOutcome defaults, SolvencyCalculationEngine? engine = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        engine ??= new SolvencyCalculationEngine();
        try
        {
            // A first attempt that succeeds reports no regimes switched off and an empty reason.
            return new OpenedCalculation(engine.Calculate(run), Array.Empty<RegimeOverlay>(), string.Empty);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            && exception is not CalculationRefusedException)
        {
            // Switch off every regime the defaults added and calculate once more.
            IReadOnlyList<RegimeOverlay> removed = defaults is null
                ? Array.Empty<RegimeOverlay>()
                : RegimeDefaultPolicy.AddedByDefaults(run, defaults);
            // With nothing the defaults added, a retry would repeat the same model, so the failure
            // is reported at once.
            if (removed.Count == 0)
            {
                throw new InvalidDataException("The workbook was read successfully, but its model calculation failed.\n\n"
                    + exception.Message, exception);
            }
            foreach (RegimeOverlay overlay in removed)
            {
                // The regimes are switched off in the run itself, so the caller's run keeps this
                // change after the method returns.
                RegimeDefaultPolicy.Set(run.RegulatoryCalculations, overlay, false);
            }
            // The retry has no further fallback, and its failure becomes InvalidData; the first
            // message is kept as the reason.
            return new OpenedCalculation(CalculateOrExplain(run, engine), removed, exception.Message);
        }
    }

    /// <summary>
    /// <see cref="Calculate"/> without the defaults backstop: a failure surfaces as
    /// `InvalidData` with the engine's message.
    /// </summary>
    /// <exception cref="CalculationRefusedException">Propagated unchanged — a refusal is the engine answering.</exception>
    public static CalculationPackage CalculateOrExplain(RunModel run, SolvencyCalculationEngine? engine = null)
    {
        try
        {
            return (engine ?? new SolvencyCalculationEngine()).Calculate(run);
        }
        catch (Exception exception) when (exception is not CalculationRefusedException)
        {
            // The engine's own message follows a blank line, so it reads apart from the fixed lead
            // text.
            throw new InvalidDataException("The workbook was read successfully, but its model calculation failed.\n\n"
                + exception.Message, exception);
        }
    }
}

/// <summary>
/// The outcome of calculating an opened workbook's model: the <paramref name="Package"/>, the defaulted regimes
/// that were <b>switched off</b> after the first calculation threw (<paramref name="NotCalculated"/>), and the thrown
/// message (<paramref name="Reason"/>).
/// </summary>
/// <param name="Package">The calculated package.</param>
public sealed record OpenedCalculation(
    CalculationPackage Package,
    IReadOnlyList<RegimeOverlay> NotCalculated,
    string Reason);
