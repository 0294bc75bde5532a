/*
 * Defines small choice and report records for the main view model, plus its recalculation entry
 * point. Recalculation serializes a snapshot of the current state, runs the calculator off the UI
 * thread, then merges derived asset state, curve notes and the result package back in. A version
 * counter shared across calls lets a newer recalculation supersede an older one: a stale run
 * returns false and leaves the status text and progress flag to the newest run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using MimeNo.Automation;
using System.Windows.Threading;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed record CapitalModelModeChoice(CapitalModelMode Value, string Label);

public sealed record SelectionChoice(string Value, string Label);

public sealed record BermudaProxyMethodChoice(BermudaBscrProxyMethod Value, string Label);

public sealed record CurveDataLoadReport(bool AnyLoaded, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Joins the lines with the platform newline; an empty list gives an empty string.
    /// </summary>
    public string Text => string.Join(System.Environment.NewLine, Lines);
}

public sealed record IcsFamilyComparisonRow(string Regime,
                                            string Item,
                                            string Ics,
                                            string Local,
                                            string Difference);

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    public async Task<bool> RecalculateAsync()
    {
        InvalidateRegimeActivation();
        InvalidateProjectionResults(true);
        // Each call bumps the shared version, so a run whose captured number no longer matches has
        // been overtaken by a later call.
        int recalculationVersion = Interlocked.Increment(ref _recalculationVersion);
        IsRecalculationInProgress = true;
        Status = "Recalculating the balance sheet and the enabled regimes…";
        using BusyScope busy = BeginBusy("recalculate", "Recalculating the balance sheet and the enabled regimes…");
        try
        {
            // Yielding at background priority lets the busy state render, and lets a quick second
            // call take over before any work starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (recalculationVersion != _recalculationVersion)
            {
                return false;
            }

            // The background task receives only this JSON string, not the view-model objects
            // themselves.
            string snapshotJson = JsonSerializer.Serialize(Snapshot());
            // Captured before the await so derived state is copied onto the assets as they were
            // when the snapshot was taken.
            var assetsBeforeRecalculation = Assets.ToList();
            var (package, recalculatedAssets, derivedSnapshots, buildNotes) = await Task.Run(() => RunCalculator.CalculateDetached(snapshotJson));
            if (recalculationVersion != _recalculationVersion)
            {
                return false;
            }

            CopyDerivedAssetState(assetsBeforeRecalculation, recalculatedAssets, derivedSnapshots);
            MergeCurveBuildNotes(buildNotes);
            ApplyCalculationPackage(package);
            Status = WithProjectionNotice(CalculatedStatusText());
            // Reached only on success; failed and superseded runs dispose the scope without
            // completing it.
            busy.Complete();
            return true;
        }
        catch (Exception exception)
        {
            if (recalculationVersion == _recalculationVersion)
            {
                Status = WithProjectionNotice("Calculation failed — the results pages still show the last successful results. " + exception.Message);
            }

            return false;
        }
        finally
        {
            // A superseded run must not clear the flag while the newer run is still working.
            if (recalculationVersion == _recalculationVersion)
            {
                IsRecalculationInProgress = false;
            }
        }
    }
}
