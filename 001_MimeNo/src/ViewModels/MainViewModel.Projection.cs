using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using MimeNo.Engine;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>The number of projection input rows when the grids last committed their edits.</summary>
    private int _projectionInputRowCount;

    /// <summary>
    /// True while a projection worker is still running: a run in progress, or one that was stopped
    /// and has not yet reached its next cancellation check.
    /// </summary>
    public bool ProjectionStillStopping => _projectionWorker is { IsCompleted: false };

    /// <summary>
    /// Runs the selected projection scenario and shows it. Throws when no scenario is chosen or
    /// the projection fails; <see cref="ProjectionEngineFailed"/> then says whether the engine had
    /// started, as opposed to rejecting the scenario's inputs.
    /// </summary>
    public async Task RefreshProjectionAsync()
    {
        _projectionEngineFailed = false;
        var scenario = SelectedProjectionScenario
            ?? throw new InvalidOperationException("Choose a projection scenario to run.");
        var (packages, _) = await RunProjectionsAsync([scenario.ScenarioId]);
        if (packages.Count > 0)
            Status = WithProjectionNotice($"Projection '{scenario.Name}' calculated at {DateTime.Now:T}.");
    }

    /// <summary>
    /// Runs every enabled projection scenario on one copy of the inputs, keeps each result and
    /// returns them in order; empty when the batch was stopped or replaced. The inputs the batch
    /// ran from are kept in <see cref="ProjectionBatchInputsJson"/>.
    /// </summary>
    public async Task<IReadOnlyList<ProjectionScenarioPackage>> RefreshAllProjectionsAsync()
    {
        _projectionEngineFailed = false;
        var ids = ProjectionScenarios.Where(x => x.Enabled).Select(x => x.ScenarioId).ToList();
        var (packages, inputsJson) = await RunProjectionsAsync(ids);
        if (packages.Count == 0) return packages;
        _projectionBatchInputsJson = inputsJson;
        Status = WithProjectionNotice($"{packages.Count} projection scenario(s) calculated at {DateTime.Now:T}.");
        return packages;
    }

    /// <summary>Asks the running projection to stop at its next cancellation check.</summary>
    public void CancelProjection()
    {
        if (!IsProjectionCalculationInProgress) return;
        _projectionCancellation?.Cancel();
        ProjectionProgressText = "Stopping the projection…";
    }

    /// <summary>
    /// The projection grids committed their edits. Rows added there get the projection-input
    /// hook, and a row added or removed clears the results of the earlier rows, as an edit does.
    /// </summary>
    public void ProjectionInputsCommitted()
    {
        var rows = ProjectionInputRows().ToList();
        foreach (var row in rows) SubscribeProjectionInput(row);
        if (rows.Count == _projectionInputRowCount) return;
        _projectionInputRowCount = rows.Count;
        OnProjectionInputChanged(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// Takes the projection scenarios and curve shocks from the run again after a window or
    /// preset changed them there; the selection is kept while its scenario still exists.
    /// </summary>
    public void RefreshProjectionScenarioDefinitionsFromRun()
    {
        ProjectionScenarios = new ObservableCollection<ProjectionScenarioInput>(_run.ProjectionScenarios ?? []);
        ProjectionCurveShocks = new ObservableCollection<ProjectionCurveShockInput>(_run.ProjectionCurveShocks ?? []);
        foreach (var row in ProjectionScenarios.Concat<INotifyPropertyChanged>(ProjectionCurveShocks)) SubscribeProjectionInput(row);
        RaisePropertyChanged(nameof(ProjectionScenarios));
        RaisePropertyChanged(nameof(ProjectionCurveShocks));
        if (SelectedProjectionScenario is null)
            SelectedProjectionScenarioId = ProjectionScenarios.FirstOrDefault(x => x.Enabled)?.ScenarioId
                ?? ProjectionScenarios.FirstOrDefault()?.ScenarioId ?? string.Empty;
        RaisePropertyChanged(nameof(SelectedProjectionScenario));
        InvalidateProjectionResults(false);
    }

    private void UpdateProjectionTimingText() =>
        ProjectionTimingText = $"Elapsed {DateTime.Now - _projectionStartedAt:hh\\:mm\\:ss}";

    private IEnumerable<INotifyPropertyChanged> ProjectionInputRows() =>
        ProjectionScenarios.Concat<INotifyPropertyChanged>(ProjectionCurveShocks).Concat(ProjectionYieldCurves).Concat(ProjectionBratedorTargets)
            .Concat(NaicProjectionComponents).Concat(NaicProjectionCapital).Concat(NaicProjectionStatutoryLines).Concat(NaicProjectionStatutoryControls)
            .Concat(NaicLifeProjectionCapitalLines).Concat(NaicPcProjectionComponents).Concat(NaicPcProjectionCapital).Concat(NaicPcProjectionCapitalLines)
            .Concat(NaicPcProjectionFormula).Concat(NaicHealthProjectionComponents).Concat(NaicHealthProjectionCapital)
            .Concat(NaicHealthProjectionCapitalLines).Concat(NaicHealthProjectionFormula);

    /// <summary>
    /// Projects the scenarios one after another with <see cref="ProjectionScenarioEngine"/> (which
    /// carries the NAIC projection too) on a detached copy of the inputs, off the UI thread, and
    /// caches each package. A run replaced by a newer one, stopped, or cleared by an input change
    /// returns no packages and touches nothing.
    /// </summary>
    private async Task<(IReadOnlyList<ProjectionScenarioPackage> Packages, string InputsJson)> RunProjectionsAsync(IReadOnlyList<string> scenarioIds)
    {
        if (ProjectionStillStopping)
            throw new InvalidOperationException("The previous projection is still running or stopping. Run the projection again when it has stopped.");
        var version = Interlocked.Increment(ref _projectionCalculationVersion);
        var cancellation = new CancellationTokenSource();
        _projectionCancellation = cancellation;
        IsProjectionCalculationInProgress = true;
        ProjectionProgressValue = 0;
        ProjectionProgressMaximum = 1;
        ProjectionWorkProgressIsIndeterminate = true;
        ProjectionProgressText = $"Projecting {scenarioIds.Count} scenario(s)…";
        _projectionStartedAt = DateTime.Now;
        UpdateProjectionTimingText();
        _projectionElapsedTimer.Start();
        // Set by the engine's first report: a failure after it is the engine's, one before it is
        // the scenario's inputs being refused.
        var engineStarted = false;
        var progress = new Progress<(int Index, ProjectionScenarioProgress Report)>(p =>
        {
            // Progress<T> posts to the UI thread, so a late report of a replaced run is dropped.
            if (version != _projectionCalculationVersion) return;
            ProjectionProgressMaximum = p.Report.TotalSteps;
            ProjectionProgressValue = p.Report.Step;
            ProjectionWorkProgressIsIndeterminate = p.Report.WorkTotal <= 0;
            ProjectionWorkProgressMaximum = p.Report.WorkTotal;
            ProjectionWorkProgressValue = p.Report.WorkCompleted;
            ProjectionProgressText = $"Scenario {p.Index + 1}/{scenarioIds.Count} {p.Report.ScenarioId}: {p.Report.Stage} (step {p.Report.Step} of {p.Report.TotalSteps})";
        });
        IProgress<(int, ProjectionScenarioProgress)> report = progress;
        try
        {
            // Lets the progress display render before the snapshot is taken on the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Background);
            var inputsJson = JsonSerializer.Serialize(Snapshot());
            var token = cancellation.Token;
            var worker = Task.Run(() =>
            {
                var engine = new ProjectionScenarioEngine();
                var packages = new List<ProjectionScenarioPackage>();
                for (var i = 0; i < scenarioIds.Count; i++)
                {
                    var index = i;
                    // Each scenario gets its own copy, so nothing one scenario changes reaches the next.
                    var run = JsonSerializer.Deserialize<RunModel>(inputsJson)
                        ?? throw new InvalidDataException("Could not create a detached projection snapshot.");
                    packages.Add(engine.Calculate(run, scenarioIds[i], r => { engineStarted = true; report.Report((index, r)); }, token));
                }
                return packages;
            }, token);
            _projectionWorker = worker;
            var results = await worker;
            if (version != _projectionCalculationVersion) return ([], inputsJson);
            foreach (var package in results) _projectionPackages[package.ScenarioId] = package;
            ShowCachedProjectionOrClear(SelectedProjectionScenarioId);
            ProjectionProgressText = $"Scenario computed {results.Count}/{scenarioIds.Count}.";
            return (results, inputsJson);
        }
        catch (OperationCanceledException)
        {
            if (version == _projectionCalculationVersion)
            {
                ProjectionProgressText = string.Empty;
                Status = "Projection stopped; no new projection results were kept.";
            }
            return ([], string.Empty);
        }
        catch (Exception ex)
        {
            if (version != _projectionCalculationVersion) return ([], string.Empty);
            _projectionEngineFailed = engineStarted;
            Status = "Projection error: " + ex.Message;
            throw;
        }
        finally
        {
            // Only the current run settles the display; a replaced run has been cleared already.
            if (version == _projectionCalculationVersion)
            {
                _projectionElapsedTimer.Stop();
                IsProjectionCalculationInProgress = false;
                ProjectionWorkProgressIsIndeterminate = false;
            }
            if (ReferenceEquals(_projectionCancellation, cancellation)) _projectionCancellation = null;
            cancellation.Dispose();
        }
    }
}
