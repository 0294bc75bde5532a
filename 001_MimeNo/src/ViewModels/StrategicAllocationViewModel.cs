/*
 * Backs a strategic asset allocation window. It holds an editable input workbook draft, validates
 * it and runs studies on background tasks, then turns the study result into table pages, summary
 * text, allocation rows and chart specifications for binding. Control runs from OpenAsync, which
 * ends by calling ValidateAsync. Cell and sheet edits go through CommitCell or Mutate, and both
 * call InputsChanged to drop the stale result and validated input. RunAsync validates a snapshot,
 * runs, saves, and then LoadResult fills every view. All long actions share the _busy flag and the
 * current CancellationTokenSource, so only one runs at a time and Cancel reaches it; NotifyState
 * re-raises every derived capability flag after a change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MimeNo.Licensing;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels {
    /// <summary>
    /// Awaits use ConfigureAwait(true), so code after each await resumes on the captured context,
    /// normally the UI thread, before it touches fields or raises PropertyChanged.
    /// </summary>
    public sealed class StrategicAllocationViewModel : INotifyPropertyChanged,IDisposable {
        public const string ChartInstructions =
            "Hover for exact values. Click a comparison point or bar to select its policy. "
            + "On line and scatter charts: wheel to zoom, drag to pan, double-click or Home to reset. "
            + "Arrow keys inspect items; Enter selects; Ctrl+C copies the chart.";
        /// <summary>
        /// Read once when the type initialises, so a later change to CultureInfo.CurrentCulture
        /// does not change number formatting or risk preference parsing here.
        /// </summary>
        static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
        /// <summary>
        /// The open, editable workbook, null until OpenAsync succeeds. ValidateAsync,
        /// SaveInputsAsync and RunAsync read it through SnapshotBytes, so a background task works
        /// on fixed bytes while the grid stays live.
        /// </summary>
        InputWorkbookDraft? _draft;
        /// <summary>
        /// Validated input behind the last result or validation. InputsChanged and a failed
        /// validation set it to null, so values from before an edit are never reported as
        /// validated.
        /// </summary>
        StudyInput? _input;
        /// <summary>
        /// Last completed study, null while none exists. Every result view checks it before
        /// indexing Policies or Models.
        /// </summary>
        StudyResult? _result;
        /// <summary>
        /// Token source of the one action in progress, or null. Cancel signals it, and EndAction
        /// clears it only while it is still the same instance.
        /// </summary>
        CancellationTokenSource? _cts;
        /// <summary>
        /// Chosen run mode and method. When the workbook holds an id missing from RunModes or
        /// Methods, LoadRunSetup builds an "Unknown: id" option so the value is still shown and
        /// written back.
        /// </summary>
        BratedorOption _runMode;
        BratedorOption _method;
        /// <summary>
        /// Risk preference as the user typed it. ParseRisk accepts it only between 0.01 and 1000.
        /// </summary>
        string _riskPreference = "2";
        bool _stability;
        bool _lifecycle;
        string _inputPath = "";
        string _outputPath = "";
        string _status = "Open a strategic asset allocation input workbook, or create the example, to begin.";
        string _error = "";
        string _workbookChoices = "";
        /// <summary>
        /// Null until a workbook is open or a result is loaded. The null-forgiving initialiser
        /// keeps the non-nullable type, so readers compare with null explicitly.
        /// </summary>
        string _selectedSheet = null!;
        string _grouping = null!;
        /// <summary>
        /// Text of the validation panel. Validation, save, run and InputsChanged all overwrite it.
        /// </summary>
        string _validationText = "Validation results and the run's warnings appear here.";
        string _cellHelp = "Select a cell to see what its column (or, on Settings, its setting) means.";
        /// <summary>
        /// _busy covers every long action. _running marks only a study run, which has determinate
        /// progress.
        /// </summary>
        bool _busy;
        bool _running;
        double _progress;
        bool _disposed;
        BratedorInputSheet? _sheet;
        BratedorBasis? _basis;
        /// <summary>
        /// Risk horizons in months and confidence levels of the loaded study. HorizonIndex and
        /// ConfidenceIndex index into them, and an index of -1 or out of range makes
        /// RefreshExplorer pass null.
        /// </summary>
        int[] _months = Array.Empty<int>();
        double[] _levels = Array.Empty<double>();
        /// <summary>
        /// Index into ChartViewCatalogue. ChartView keeps it inside the catalogue, because View
        /// reads it directly.
        /// </summary>
        int _chartView;
        int _pathMeasure;
        /// <summary>
        /// Selected asset for asset-specific charts. -1 means none, and LoadExplorer sets the first
        /// non-cash asset.
        /// </summary>
        int _assetIndex = -1;
        int _perspective;
        int _riskMeasure;
        int _tailSurface;
        int _horizonIndex = -1;
        int _confidenceIndex = -1;
        int _sample;
        int _chartGrouping;
        bool _feasibleOnly;
        /// <summary>
        /// Selected policy and economic model in the result. Both stay -1 without a result, which
        /// makes every refresh method return early.
        /// </summary>
        int _policyIndex = -1;
        int _modelIndex = -1;
        /// <summary>
        /// Set while LoadRunSetup copies workbook values into the run-setup properties, so their
        /// setters do not write those same values back into the draft.
        /// </summary>
        bool _loadingSetup;
        /// <summary>
        /// Set during LoadResult. While it is set, RefreshWeights, RefreshExplorer and
        /// RefreshResult return at once, so the lists and indices are filled first and the views
        /// are built once at the end.
        /// </summary>
        bool _refreshingResult;
        /// <summary>
        /// Replaced by RefreshResult after a run and restored by ClearResults.
        /// </summary>
        string _summary = "Results appear after a completed run.";
        bool _policyFailed;
        /// <summary>
        /// Guide topics cached for the whole process together with the language they were loaded
        /// in.
        /// </summary>
        static IReadOnlyList<BratedorGuideTopic>? _guide;
        static string? _guideLanguage;

        // The Guide worksheet (the complete user guide) with its section headings,
        // for the Help window, in the language of the window.
        public static IReadOnlyList<BratedorGuideTopic> GuideTopics {
            // A change of language reloads the guide. The language is recorded before the load, so
            // a malformed guide resource caches an empty list for that language and is not retried
            // until the language changes.
            get {
                var language = Localization.Localizer.Current;
                if (_guide is not null && _guideLanguage == language) return _guide;
                _guideLanguage = language;
                try {
                    _guide = BratedorResources.GuideTopics(language);
                } catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException) {
                    _guide = Array.Empty<BratedorGuideTopic>();
                }
                return _guide;
            }
        }

        /// <summary>
        /// The ids "single" and "compare" are the run_mode values that IsSingleRun tests and that
        /// RunSetupValues writes to the workbook.
        /// </summary>
        public static IReadOnlyList<BratedorOption> RunModes { get; } = new[] {
            new BratedorOption("single", "Single selected method"),
            new BratedorOption("compare", "Workbook method comparison")
        };

        /// <summary>
        /// Built from RunOptions.Methods with id and label only. The first entry is the
        /// constructor's default before a workbook is read.
        /// </summary>
        public static IReadOnlyList<BratedorOption> Methods { get; } = RunOptions.Methods
            .Select(m => new BratedorOption(m.Id, m.Label)).ToArray();

        public static IReadOnlyList<string> OptionalSheets { get; } = new[] {
            "Views", "LTCMA", "ScenarioViews", "Goals", "Glidepath", "Constraints", "AdvancedConstraints"
        };

        /// <summary>
        /// Prefix of every cell choice list, so a cell offering choices can also be set to blank.
        /// </summary>
        static readonly string[] BlankChoice = new[] { "" };

        /// <summary>
        /// Each table page gets a title and pairs of output sheet name and caption. LoadResult
        /// passes every output sheet of a study to all four pages.
        /// </summary>
        public StrategicAllocationViewModel() {
            RiskPage = new BratedorTablePage("Risk and liabilities", new[] {
                ("RiskMetrics", "Risk · asset and surplus metrics"),
                ("TailRisk", "Tail · VaR / CVaR"),
                ("RiskBudgetChecks", "Risk · budget checks"),
                ("Financing", "Financing · costs and margin"),
                ("Frontier", "Frontier · candidates"),
                ("BenchmarkComparison", "Comparison · versus reference"),
                ("FanPercentiles", "Paths · fan percentiles"),
                ("GlidepathPlan", "Lifecycle · target allocations"),
                ("LifecycleMetrics", "Lifecycle · dated objectives"),
                ("LTCMATermStructure", "Forecasts · LTCMA term structure"),
                ("AssetClassRisk", "Assets · standalone diagnostics"),
                ("AllocationFrontier", "Frontier · allocation / return / risk"),
                ("AssetGroups", "Assets · groups"),
                ("GroupAllocations", "Assets · grouped allocations"),
                ("ConstraintRules", "Mandate · rules"),
                ("RuleChecks", "Mandate · target checks"),
                ("KRDGaps", "Liabilities · key-rate duration gaps"),
                ("Stress", "Stress · deterministic paths"),
                ("RiskDefinitions", "Definitions · risk metrics"),
                ("RunSummary", "Audit · run setup"),
                ("RunTimings", "Audit · runtime")
            });
            ModelPage = new BratedorTablePage("Model results", new[] {
                ("Metrics", "Portfolio and model metrics"),
                ("Diagnostics", "Search and validation diagnostics")
            });
            ReviewPage = new BratedorTablePage("Allocation review", new[] {
                ("Stability", "Allocation ranges"),
                ("NearbyPortfolios", "Nearby portfolios"),
                ("ConstraintSlacks", "Constraint slacks"),
                ("SearchRuns", "Search starts"),
                ("SearchTrace", "Search trace")
            });
            // Besides run results, this page also receives the method catalogue from ValidateAsync
            // while no result exists.
            MethodsPage = new BratedorTablePage("Forecasts and methods", new[] {
                ("Forecasts", "Return forecasts"),
                ("Methods", "Active capabilities"),
                ("MethodMetrics", "Method metrics"),
                ("MethodDiagnostics", "Method diagnostics"),
                ("GoalResults", "Goal results"),
                ("DecisionWeights", "Adaptive decisions"),
                ("RiskContributions", "Risk contributions"),
                ("DRODiagnostics", "KL robustness"),
                ("PolicyMethods", "Policy methods"),
                ("Calibration", "Drift calibration")
            });
            // Defaults used until a workbook is opened. LoadRunSetup replaces them from the
            // Settings sheet.
            _runMode = RunModes[0];
            _method = Methods[0];
        }

        public BratedorTablePage RiskPage { get; }
        public BratedorTablePage ModelPage { get; }
        public BratedorTablePage ReviewPage { get; }
        public BratedorTablePage MethodsPage { get; }
        /// <summary>
        /// Policy and model names parallel to the result's Policies and Input.Models arrays, so a
        /// list position is the index SelectedPolicy and SelectedModel take.
        /// </summary>
        public StudyResult? Result => _result;
        public IReadOnlyList<string> Policies { get => _policies; private set => Set(ref _policies, value); }
        public IReadOnlyList<string> Models { get => _models; private set => Set(ref _models, value); }
        /// <summary>
        /// Ignores sets with no result, out-of-range indices and unchanged values. A new policy
        /// first rebuilds the weight bases, because those depend on the policy's controller, and
        /// then refreshes every result view.
        /// </summary>
        public int SelectedPolicy {
            get => _policyIndex;
            set { if (_result is null || value < 0 || value >= _result.Policies.Length || value == _policyIndex) return; _policyIndex = value; Raise(); LoadBases(); RefreshResult(); }
        }
        /// <summary>
        /// The weight bases do not depend on the model, so only RefreshResult runs here.
        /// </summary>
        public int SelectedModel {
            get => _modelIndex;
            set { if (_result is null || value < 0 || value >= _result.Input.Models.Length || value == _modelIndex) return; _modelIndex = value; Raise(); RefreshResult(); }
        }
        public string Summary { get => _summary; private set => Set(ref _summary, value); }
        /// <summary>
        /// Funding or wealth path chart shown with the summary. RefreshResult always builds it for
        /// the default path measure.
        /// </summary>
        ChartSpec _fundingChart = BratedorChartLayout.Empty;
        public ChartSpec FundingChart { get => _fundingChart; private set => Set(ref _fundingChart, value); }
        IReadOnlyList<string> _groupings = Array.Empty<string>();
        IReadOnlyList<BratedorBasis> _bases = Array.Empty<BratedorBasis>();
        IReadOnlyList<BratedorAssetWeightRow> _assetWeights = Array.Empty<BratedorAssetWeightRow>();
        IReadOnlyList<BratedorGroupWeightRow> _groupWeights = Array.Empty<BratedorGroupWeightRow>();
        /// <summary>
        /// Texts shown above the allocation tables. ClearAllocation restores these two defaults,
        /// and RefreshWeights replaces them or puts an error message in the totals.
        /// </summary>
        string _allocationTotals = "Run a study to see the optimised asset weights and grouped allocations.";
        string _allocationScope = "Target NAV weights and reference differences appear below. Bounds apply to asset targets; group rows are sums, not independent bounds.";
        ChartSpec _allocationChart = BratedorChartLayout.Empty;

        public IReadOnlyList<string> Groupings { get => _groupings; private set => Set(ref _groupings, value); }
        /// <summary>
        /// A null value is ignored. A real change recomputes the allocation rows and chart.
        /// </summary>
        public string Grouping { get => _grouping; set { if (value is not null && Set(ref _grouping, value)) RefreshWeights(); } }
        public IReadOnlyList<BratedorBasis> Bases { get => _bases; private set => Set(ref _bases, value); }
        /// <summary>
        /// A null value is ignored. Choosing another basis recomputes the weights behind the
        /// allocation tables.
        /// </summary>
        public BratedorBasis? Basis { get => _basis; set { if (value is not null && Set(ref _basis, value)) RefreshWeights(); } }
        public IReadOnlyList<BratedorAssetWeightRow> AssetWeights { get => _assetWeights; private set => Set(ref _assetWeights, value); }
        public IReadOnlyList<BratedorGroupWeightRow> GroupWeights { get => _groupWeights; private set => Set(ref _groupWeights, value); }
        public string AllocationTotals { get => _allocationTotals; private set => Set(ref _allocationTotals, value); }
        public string AllocationScope { get => _allocationScope; private set => Set(ref _allocationScope, value); }
        public ChartSpec AllocationChart { get => _allocationChart; private set => Set(ref _allocationChart, value); }
        /// <summary>
        /// Choice lists for the chart explorer, filled by LoadExplorer. Index 0 of the chart
        /// groupings always means individual assets, which RefreshExplorer passes as a null
        /// grouping.
        /// </summary>
        IReadOnlyList<string> _assetLabels = Array.Empty<string>();
        IReadOnlyList<string> _horizons = Array.Empty<string>();
        IReadOnlyList<string> _confidences = Array.Empty<string>();
        IReadOnlyList<string> _chartGroupings = new[] { "Individual assets" };
        static readonly string[] IndividualAssetsGrouping = new[] { "Individual assets" };
        /// <summary>
        /// Main explorer chart and the allocation-frontier companion beside it. RefreshExplorer
        /// rebuilds both on every selection change.
        /// </summary>
        ChartSpec _mainChart = BratedorChartLayout.Empty;
        ChartSpec _companionChart = BratedorChartLayout.Empty;
        string _policyStatus = "Charts become available after a completed study.";

        /// <summary>
        /// Writes the Grouping and Basis backing fields directly and raises them itself, so their
        /// setters do not call RefreshWeights while no result exists.
        /// </summary>
        void ClearAllocation() {
            Groupings = Array.Empty<string>();
            _grouping = null!;
            Raise(nameof(Grouping));
            Bases = Array.Empty<BratedorBasis>();
            _basis = null;
            Raise(nameof(Basis));
            AssetWeights = Array.Empty<BratedorAssetWeightRow>();
            GroupWeights = Array.Empty<BratedorGroupWeightRow>();
            AllocationTotals = "Run a study to see the optimised asset weights and grouped allocations.";
            AllocationScope = "Target NAV weights and reference differences appear below. Bounds apply to asset targets; group rows are sums, not independent bounds.";
            AllocationChart = BratedorChartLayout.Empty;
        }

        /// <summary>
        /// Picks the default grouping column in this order: asset_group, then kind, then the first
        /// column, else null. For columns region and kind it picks kind.
        /// </summary>
        void LoadAllocation(StudyResult study) {
            Groupings = AssetCatalog.For(study.Input).GroupingColumns;
            _grouping = Groupings.Contains("asset_group") ? "asset_group"
                : Groupings.Contains("kind") ? "kind" : Groupings.Count > 0 ? Groupings[0] : null!;
            // Only raised, not refreshed. LoadResult runs this under _refreshingResult and
            // refreshes once at the end.
            Raise(nameof(Grouping));
        }

        /// <summary>
        /// Lists the weight bases of the selected policy. The first entry is the policy's own
        /// weights, named Static target or Base action. A lifecycle controller adds one entry per
        /// glidepath stage, and any controller adds a mean-decisions entry. A lifecycle policy with
        /// three stages therefore offers five bases. The first entry is set on the field without
        /// calling RefreshWeights, so callers refresh afterwards.
        /// </summary>
        void LoadBases() {
            if (_result is null || _policyIndex < 0) return;
            var policy = _result.Policies[_policyIndex].Policy;
            var choices = new List<BratedorBasis> {
                new(policy.Controller is null ? "Static target" : "Base action", null, false)
            };
            if (policy.Controller is LifecycleController)
                for (var i = 0; i < _result.Input.Glidepath.Length; i++)
                    choices.Add(new BratedorBasis("Stage starting month " + _result.Input.Glidepath[i].StartMonth, i, false));
            if (policy.Controller is not null) choices.Add(new BratedorBasis("Validation mean target decisions", null, true));
            Bases = choices;
            _basis = choices[0];
            Raise(nameof(Basis));
        }

        /// <summary>
        /// Needs a result, both selections, a grouping and a basis. It returns while LoadResult is
        /// still filling them in.
        /// </summary>
        void RefreshWeights() {
            if (_result is null || _refreshingResult || _policyIndex < 0 || _modelIndex < 0 || Grouping is null || Basis is null) return;
            var policy = _result.Policies[_policyIndex];
            var modelName = _result.Input.Models[_modelIndex].Name;
            var horizon = _result.Input.Settings.Horizon;
            // The mean basis is usable only when validation stored mean allocations for this model
            // at the settings horizon. Otherwise the tables are emptied with an explanation and
            // nothing is computed.
            if (Basis.Mean && !(policy.Validation.MeanAllocations ?? Array.Empty<AllocationMean>()).Any(a => a.Model == modelName && a.Month == horizon)) {
                AssetWeights = Array.Empty<BratedorAssetWeightRow>();
                GroupWeights = Array.Empty<BratedorGroupWeightRow>();
                AllocationChart = BratedorChartLayout.Empty;
                AllocationTotals = "Mean target decisions are unavailable for this policy and model.";
                AllocationScope = "Choose the base action or an available lifecycle stage.";
                return;
            }
            double[] weights;
            // Weights come from the chosen stage's lifecycle target, from the validation mean
            // decisions, or from the policy's own weights. A failure is shown in the totals text
            // instead of being thrown to the binding.
            try {
                weights = Basis.Stage is int stage && policy.Policy.Controller is LifecycleController lifecycle
                    ? lifecycle.Target(stage)
                    : Basis.Mean ? LifecycleReporting.DisplayWeights(policy, false, modelName, horizon)
                    : policy.Policy.Weights;
            } catch (Exception exception) when (exception is InputException or ArgumentException or InvalidOperationException) {
                AssetWeights = Array.Empty<BratedorAssetWeightRow>();
                GroupWeights = Array.Empty<BratedorGroupWeightRow>();
                AllocationChart = BratedorChartLayout.Empty;
                AllocationTotals = exception.Message;
                AllocationScope = "";
                return;
            }
            // Sums the weights per group of the chosen grouping column and measures them against
            // the reference and the bounds. All the table rows, totals and bars below come from
            // this one presentation.
            var presentation = AllocationPresentation.Build(_result.Input, weights, Grouping);
            // P2 formats fractions as percentages in the current culture. For example, a net
            // weight of 1 shows as 100.00% in an English culture.
            AllocationTotals = "NAV total " + presentation.NetWeight.ToString("P2", Culture)
                + "   ·   Positive funded exposure " + presentation.GrossFundedWeight.ToString("P2", Culture)
                + "   ·   Borrowing " + presentation.BorrowingWeight.ToString("P2", Culture)
                + "   ·   Training " + (policy.Policy.TrainingFeasible ? "PASS" : "FAIL")
                + " / validation " + (policy.ValidationFeasible ? "PASS" : "FAIL");
            // Explains the weights shown, in this order: mean basis, lifecycle stage, static
            // policy, else the base action of an adaptive policy.
            AllocationScope = Basis.Mean
                ? "Time- and probability-weighted mean target decisions across the validation horizon; not drifted holdings or a fixed allocation."
                : Basis.Stage.HasValue
                ? "Precommitted target for the selected lifecycle stage. Each class keeps its [lb, ub] mandate bounds."
                : policy.Policy.Controller is null
                ? "Optimised static target weights. Active weight = target minus reference. Group rows sum all member classes."
                : "Base action only for this adaptive policy. Choose a dated stage or the mean decisions above; realised ranges are in Forecasts and methods, Adaptive decisions.";
            // Active weight is the target NAV weight minus the reference. A 0.30 target against a
            // 0.25 reference shows 5.00%.
            AssetWeights = presentation.Assets.Select(a => new BratedorAssetWeightRow(
                a.Label, a.NavWeight, a.Reference, a.NavWeight - a.Reference, a.Lower, a.Upper, a.Group,
                a.FundedShare, a.BoundsPass ? "PASS" : "FAIL", a.Id)).ToArray();
            GroupWeights = presentation.Groups.Select(g => new BratedorGroupWeightRow(
                g.Group, g.NavWeight, g.Reference, g.NavWeight - g.Reference, g.FundedShare, g.AssetCount)).ToArray();
            // Sorting group names ordinally gives each group a colour index that does not depend
            // on row order. The groups Equity, Bonds and Cash get indices Bonds 0, Cash 1, Equity
            // 2.
            var colors = presentation.Groups.Select(g => g.Group).Order(StringComparer.Ordinal)
                .Select((name, index) => (name, index)).ToDictionary(x => x.name, x => x.index, StringComparer.Ordinal);
            var basis = Basis;
            // Bar length is the positive funded share on a percent scale. Each tooltip repeats the
            // NAV, reference and active weights and the basis label.
            AllocationChart = new ChartSpec(
                "Optimised allocation", policy.Policy.Name + " · " + Grouping + " · " + basis.Label,
                "Positive funded share", "Groups", ChartScale.Percent, ChartScale.Number) {
                Bars = presentation.Groups.Select(g => new ChartBar(
                    g.Group, g.Group, g.FundedShare,
                    g.Group + "\nTarget NAV: " + g.NavWeight.ToString("P2", Culture)
                    + "\nReference: " + g.Reference.ToString("P2", Culture)
                    + "\nActive weight: " + (g.NavWeight - g.Reference).ToString("P2", Culture)
                    + "\nPositive funded share: " + g.FundedShare.ToString("P2", Culture)
                    + "\nMember asset classes: " + g.AssetCount + "\nWeight basis: " + basis.Label,
                    colors[g.Group])).ToArray()
            };
        }
        // Chart options.
        public static IReadOnlyList<(MimeNo.Bratedor.ChartView View, string Label)> ChartViewCatalogue { get; } = new[] {
            (MimeNo.Bratedor.ChartView.EfficientFrontier, "Efficient frontier"),
            (MimeNo.Bratedor.ChartView.Objective, "Objective-aware plot"),
            (MimeNo.Bratedor.ChartView.AllocationFrontier, "Allocation / return / risk"),
            (MimeNo.Bratedor.ChartView.LifecycleAllocation, "Lifecycle allocation"),
            (MimeNo.Bratedor.ChartView.TailProfile, "VaR / CVaR profile"),
            (MimeNo.Bratedor.ChartView.PortfolioComparison, "Compare portfolios"),
            (MimeNo.Bratedor.ChartView.FundingPaths, "Funding / wealth paths"),
            (MimeNo.Bratedor.ChartView.Allocation, "Allocation versus reference"),
            (MimeNo.Bratedor.ChartView.TailRisk, "Tail risk and budgets"),
            (MimeNo.Bratedor.ChartView.Goals, "Goal achievement"),
            (MimeNo.Bratedor.ChartView.AdaptiveTargets, "Adaptive targets"),
            (MimeNo.Bratedor.ChartView.RiskContributions, "Risk contributions"),
            (MimeNo.Bratedor.ChartView.Stress, "Stress diagnostics"),
            (MimeNo.Bratedor.ChartView.Forecasts, "Return views")
        };
        /// <summary>
        /// Labels in catalogue order. The ChartView index refers to this order.
        /// </summary>
        public static IReadOnlyList<string> ChartViews { get; } = ChartViewCatalogue.Select(v => v.Label).ToArray();
        public static IReadOnlyList<string> PathMeasures { get; } = new[] { "Funding ratio", "Nominal assets", "Real surplus" };
        public static IReadOnlyList<string> Perspectives { get; } = new[] { "Asset only", "Surplus / ALM" };
        public static IReadOnlyList<string> RiskMeasures { get; } = new[] {
            "Gain volatility", "Loss CVaR", "Path-max drawdown CVaR", "Peak deficit CVaR"
        };
        /// <summary>
        /// Ids parallel to RiskMeasures by position. Index 1, Loss CVaR, is sent to the chart
        /// builders as "cvar".
        /// </summary>
        static readonly string[] RiskMeasureIds = { "volatility", "cvar", "drawdown_cvar", "peak_deficit" };
        public static IReadOnlyList<string> TailSurfaces { get; } = new[] {
            "Investment/surplus loss", "Maximum drawdown", "Peak checkpoint deficit"
        };
        /// <summary>
        /// Ids parallel to TailSurfaces by position. Index 2, Peak checkpoint deficit, is sent as
        /// "peak_deficit".
        /// </summary>
        static readonly string[] TailSurfaceIds = { "cvar", "drawdown_cvar", "peak_deficit" };
        public static IReadOnlyList<string> Samples { get; } = new[] { "Training", "Independent validation" };

        public IReadOnlyList<string> AssetLabels { get => _assetLabels; private set => Set(ref _assetLabels, value); }
        /// <summary>
        /// Negative values are ignored, so a cleared list selection keeps the last index. Any real
        /// change redraws both explorer charts.
        /// </summary>
        public int AssetIndex { get => _assetIndex; set { if (value >= 0 && Set(ref _assetIndex, value)) RefreshExplorer(); } }
        /// <summary>
        /// The only selector checked against its upper bound, because View indexes the catalogue
        /// directly. It raises the visibility flags before redrawing, since they depend on the
        /// view.
        /// </summary>
        public int ChartView { get => _chartView; set { if (value >= 0 && value < ChartViews.Count && Set(ref _chartView, value)) { RaiseExplorerOptions(); RefreshExplorer(); } } }
        public int PathMeasure { get => _pathMeasure; set { if (value >= 0 && Set(ref _pathMeasure, value)) RefreshExplorer(); } }
        public int Perspective { get => _perspective; set { if (value >= 0 && Set(ref _perspective, value)) RefreshExplorer(); } }
        public int RiskMeasure { get => _riskMeasure; set { if (value >= 0 && Set(ref _riskMeasure, value)) RefreshExplorer(); } }
        public int TailSurface { get => _tailSurface; set { if (value >= 0 && Set(ref _tailSurface, value)) RefreshExplorer(); } }
        public IReadOnlyList<string> Horizons { get => _horizons; private set => Set(ref _horizons, value); }
        public int HorizonIndex { get => _horizonIndex; set { if (value >= 0 && Set(ref _horizonIndex, value)) RefreshExplorer(); } }
        public IReadOnlyList<string> Confidences { get => _confidences; private set => Set(ref _confidences, value); }
        public int ConfidenceIndex { get => _confidenceIndex; set { if (value >= 0 && Set(ref _confidenceIndex, value)) RefreshExplorer(); } }
        public int Sample { get => _sample; set { if (value >= 0 && Set(ref _sample, value)) RefreshExplorer(); } }
        public IReadOnlyList<string> ChartGroupings { get => _chartGroupings; private set => Set(ref _chartGroupings, value); }
        public int ChartGrouping { get => _chartGrouping; set { if (value >= 0 && Set(ref _chartGrouping, value)) RefreshExplorer(); } }
        public bool FeasibleOnly { get => _feasibleOnly; set { if (Set(ref _feasibleOnly, value)) RefreshExplorer(); } }

        /// <summary>
        /// Visibility flags for the explorer's option controls. RaiseExplorerOptions re-raises all
        /// of them whenever ChartView changes.
        /// </summary>
        MimeNo.Bratedor.ChartView View => ChartViewCatalogue[_chartView].View;
        public bool ShowPathMeasure => View == MimeNo.Bratedor.ChartView.FundingPaths;
        public bool ShowAsset => View is MimeNo.Bratedor.ChartView.AdaptiveTargets or MimeNo.Bratedor.ChartView.Forecasts;
        public bool ShowFeasibleOnly => View is MimeNo.Bratedor.ChartView.PortfolioComparison or MimeNo.Bratedor.ChartView.TailRisk or MimeNo.Bratedor.ChartView.EfficientFrontier;
        public bool ShowRiskMeasure => View != MimeNo.Bratedor.ChartView.TailProfile;
        public bool ShowTailSurface => View == MimeNo.Bratedor.ChartView.TailProfile;
        public string ChartExplanation => BratedorExplanations.Chart(View);

        public ChartSpec MainChart { get => _mainChart; private set => Set(ref _mainChart, value); }
        public ChartSpec CompanionChart { get => _companionChart; private set => Set(ref _companionChart, value); }
        public string PolicyStatus { get => _policyStatus; private set => Set(ref _policyStatus, value); }
        public bool PolicyFailed { get => _policyFailed; private set => Set(ref _policyFailed, value); }

        void RaiseExplorerOptions() {
            foreach (var name in new[] { nameof(ShowPathMeasure), nameof(ShowAsset), nameof(ShowFeasibleOnly), nameof(ShowRiskMeasure), nameof(ShowTailSurface), nameof(ChartExplanation) }) Raise(name);
        }

        /// <summary>
        /// Writes the backing fields directly and raises them, so no setter triggers
        /// RefreshExplorer while there is no result. The chart grouping list keeps its
        /// individual-assets entry.
        /// </summary>
        void ClearExplorer() { AssetLabels = Array.Empty<string>(); Horizons = Array.Empty<string>(); Confidences = Array.Empty<string>(); ChartGroupings = new[] { "Individual assets" }; _months = Array.Empty<int>(); _levels = Array.Empty<double>(); _assetIndex = _horizonIndex = _confidenceIndex = -1; _chartGrouping = 0; _feasibleOnly = false; foreach (var name in new[] { nameof(AssetIndex), nameof(HorizonIndex), nameof(ConfidenceIndex), nameof(ChartGrouping), nameof(FeasibleOnly) }) Raise(name); MainChart = BratedorChartLayout.Empty; CompanionChart = BratedorChartLayout.Empty; PolicyStatus = "Charts become available after a completed study."; PolicyFailed = false; }

        /// <summary>
        /// Sets the explorer defaults for a new study without redrawing. RefreshResult draws later,
        /// once LoadResult ends.
        /// </summary>
        void LoadExplorer(StudyResult study) {
            var input = study.Input;
            AssetLabels = input.Assets.Select(a => a.Label).ToArray();
            // The first non-cash asset, or 0 when every asset is cash, because FindIndex returns
            // -1 then.
            _assetIndex = Math.Max(0, Array.FindIndex(input.Assets, a => a.Kind != "cash"));
            // Index 1 is Nominal assets, used in asset_only mode because no liabilities exist.
            // Every other mode starts on Funding ratio.
            _pathMeasure = input.Settings.Mode == "asset_only" ? 1 : 0;
            _chartView = 0; _perspective = _riskMeasure = _tailSurface = _sample = 0; _feasibleOnly = false;
            _months = InstitutionalOptions.RiskMonths(input); _levels = InstitutionalOptions.Levels(input.Settings);
            Horizons = _months.Select(m => m + " months").ToArray();
            Confidences = _levels.Select(p => p.ToString("P1", Culture)).ToArray();
            // Picks the horizon from frontier_horizon_months (default 12). With risk months 1, 12
            // and 60 that is index 1. A setting of 24, not in the list, falls back to index 0.
            _horizonIndex = Math.Max(0, Array.IndexOf(_months, input.Settings.Integer("frontier_horizon_months", 12)));
            // Confidence levels match frontier_confidence (default 0.95) within 1e-12, so a parsed
            // value that differs only in its last binary digits still matches.
            _confidenceIndex = Math.Max(0, Array.FindIndex(_levels, p => Math.Abs(p - input.Settings.Number("frontier_confidence", .95)) < 1e-12));
            // Individual assets comes first, so the catalogue's grouping columns start at index 1.
            // The default is asset_group when present, else index 0.
            ChartGroupings = IndividualAssetsGrouping.Concat(AssetCatalog.For(input).GroupingColumns).ToArray();
            _chartGrouping = Math.Max(0, ChartGroupings.ToList().IndexOf("asset_group"));
            // Raised after all fields are set, so bound controls read a consistent set of
            // selections.
            foreach (var name in new[] { nameof(ChartView), nameof(PathMeasure), nameof(AssetIndex), nameof(Perspective), nameof(RiskMeasure), nameof(TailSurface), nameof(HorizonIndex), nameof(ConfidenceIndex), nameof(Sample), nameof(ChartGrouping), nameof(FeasibleOnly) }) Raise(name);
            RaiseExplorerOptions();
        }

        /// <summary>
        /// Rebuilds the main and companion charts from the current selections. An index that is -1
        /// or out of range becomes a null argument, and the builder then uses its own default.
        /// </summary>
        void RefreshExplorer() {
            if (_result is null || _refreshingResult || _policyIndex < 0 || _modelIndex < 0) return;
            var study = _result; var kind = View;
            var grouping = _chartGrouping > 0 && _chartGrouping < _chartGroupings.Count ? _chartGroupings[_chartGrouping] : null;
            int? horizon = _horizonIndex >= 0 && _horizonIndex < _months.Length ? _months[_horizonIndex] : null;
            double? level = _confidenceIndex >= 0 && _confidenceIndex < _levels.Length ? _levels[_confidenceIndex] : null;
            // Perspective 0 means asset and 1 means surplus. The tail profile takes its measure
            // from the tail surface and every other view from the risk measure. Math.Max guards
            // the -1 that a cleared selection leaves. Sample 0 means training data.
            MainChart = Chart(() => ChartData.Build(study, _policyIndex, _modelIndex, kind, _feasibleOnly,
                _assetIndex >= 0 && _assetIndex < study.Input.Assets.Length ? study.Input.Assets[_assetIndex].Id : null,
                (MimeNo.Bratedor.PathMeasure)Math.Max(0, _pathMeasure), _perspective == 0 ? "asset" : "surplus",
                kind == MimeNo.Bratedor.ChartView.TailProfile ? TailSurfaceIds[Math.Max(0, _tailSurface)] : RiskMeasureIds[Math.Max(0, _riskMeasure)],
                horizon, level, _sample == 0, grouping));
            var policy = study.Policies[_policyIndex]; var modelName = study.Input.Models[_modelIndex].Name;
            // Uses the selected model's validation metrics, falling back to the first model's
            // metrics when no entry has that name.
            var metric = policy.Validation.Metrics.FirstOrDefault(x => x.Model == modelName) ?? policy.Validation.Metrics[0];
            // Both the training and the validation mandate must pass for the status to read PASS.
            // PolicyFailed is its inverse and drives the warning style.
            var feasible = policy.Policy.TrainingFeasible && policy.ValidationFeasible;
            var currency = study.Input.Settings.Currency;
            PolicyStatus = policy.Policy.Name + "  |  Both mandates: " + (feasible ? "PASS" : "FAIL")
                + "  |  Expected real surplus: "
                + metric.MeanRealSurplus.ToString("N0", Culture) + " " + currency
                + "  |  Peak deficit CVaR: " + metric.PeakDeficitCvar.ToString("P2", Culture)
                + Environment.NewLine + (policy.Policy.Controller is null
                    ? "Static target allocation"
                    : "Adaptive policy: allocation bars show its base action; Adaptive targets shows realised target ranges.")
                + "  ·  Borrowing costs: " + metric.MeanBorrowingCosts.ToString("N0", Culture) + " " + currency
                + "; margin call: " + metric.MarginCallProbability.ToString("P1", Culture)
                + "; financing default: " + metric.FinancingDefaultProbability.ToString("P1", Culture)
                + "  ·  Funding success: " + (metric.FundingProbability?.ToString("P1", Culture) ?? "Unavailable");
            PolicyFailed = !feasible;
            // The companion chart normally follows the user's perspective and risk measure. On the
            // Objective view, the policy's objective overrides them, except for the goals and
            // lifecycle_schedule objectives.
            var areaPerspective = _perspective == 0 ? "asset" : "surplus";
            var areaRisk = RiskMeasureIds[Math.Max(0, _riskMeasure)];
            // The policy's own objective takes priority. Otherwise the workbook's objective_mode
            // is used, defaulting to surplus_cvar.
            var policyObjective = policy.Policy.ObjectiveMode ?? study.Input.Settings.Text("objective_mode", "surplus_cvar");
            if (kind == MimeNo.Bratedor.ChartView.Objective && policyObjective is not ("goals" or "lifecycle_schedule")) {
                // Objectives starting with asset_, and expected_utility, use the asset
                // perspective. Others use surplus. Variance objectives map to volatility and
                // max-drawdown CVaR objectives map to drawdown_cvar. surplus_cvar and
                // expected_utility map to peak_deficit, and the rest map to cvar.
                areaPerspective = policyObjective.StartsWith("asset_", StringComparison.Ordinal) || policyObjective == "expected_utility" ? "asset" : "surplus";
                areaRisk = policyObjective.EndsWith("variance", StringComparison.Ordinal) ? "volatility"
                    : policyObjective.EndsWith("max_drawdown_cvar", StringComparison.Ordinal) ? "drawdown_cvar"
                    : policyObjective is "surplus_cvar" or "expected_utility" ? "peak_deficit" : "cvar";
            }
            // The horizon defaults to the settings horizon. The Objective view uses the workbook's
            // cvar_confidence, and the other views use the chosen level or 0.95.
            CompanionChart = Chart(() => ChartData.AllocationFrontier(study, _modelIndex, areaPerspective, areaRisk,
                horizon ?? study.Input.Settings.Horizon,
                kind == MimeNo.Bratedor.ChartView.Objective ? study.Input.Settings.Number("cvar_confidence", null) : level ?? .95,
                _sample == 0, _feasibleOnly, grouping));
        }

        /// <summary>
        /// Turns the listed build failures into a placeholder chart that carries the message. Any
        /// other exception still propagates to the caller.
        /// </summary>
        static ChartSpec Chart(Func<ChartSpec> build) {
            try { return build(); }
            catch (Exception exception) when (exception is InputException or ArgumentException or InvalidOperationException or IndexOutOfRangeException) {
                return new ChartSpec("Chart unavailable", exception.Message, "", "", ChartScale.Number, ChartScale.Number) { EmptyMessage = exception.Message };
            }
        }

        /// <summary>
        /// Drops the result and every view built from it. The method catalogue page that
        /// ValidateAsync fills is kept while validated input exists.
        /// </summary>
        void ClearResults() {
            _result = null; _policyIndex = _modelIndex = -1;
            Policies = Array.Empty<string>(); Models = Array.Empty<string>();
            Raise(nameof(SelectedPolicy)); Raise(nameof(SelectedModel)); Raise(nameof(Result));
            RiskPage.Clear(); ModelPage.Clear(); ReviewPage.Clear();
            if (_input is null) MethodsPage.Clear();
            Summary = "Results appear after a completed run.";
            FundingChart = BratedorChartLayout.Empty;
            ClearAllocation(); ClearExplorer(); NotifyState();
        }

        /// <summary>
        /// Fills every list and index under _refreshingResult, so setters and refresh methods
        /// reached on the way do nothing. The selections are raised and the views built once, after
        /// the flag is cleared.
        /// </summary>
        void LoadResult(StudyResult study) {
            _result = study; _input = study.Input;
            _refreshingResult = true;
            try {
                Policies = study.Policies.Select(p => p.Policy.Name).ToArray();
                Models = study.Input.Models.Select(m => m.Name).ToArray();
                // Starts on the study's default policy and the first economic model.
                _policyIndex = study.DefaultPolicy; _modelIndex = 0;
                var outputSheets = StudyService.OutputSheets(study);
                RiskPage.Load(outputSheets); ModelPage.Load(outputSheets);
                ReviewPage.Load(outputSheets); MethodsPage.Load(outputSheets);
                LoadAllocation(study); LoadExplorer(study);
                LoadBases();
            } finally { _refreshingResult = false; }
            Raise(nameof(SelectedPolicy)); Raise(nameof(SelectedModel)); Raise(nameof(Result));
            RefreshResult(); NotifyState();
        }

        /// <summary>
        /// Builds the summary text and the funding chart, then refreshes the allocation tables and
        /// explorer charts. Finally it filters the risk page to the selected policy and model
        /// names.
        /// </summary>
        void RefreshResult() {
            if (_result is null || _refreshingResult || _policyIndex < 0 || _modelIndex < 0) return;
            var policy = _result.Policies[_policyIndex]; var modelName = _result.Input.Models[_modelIndex].Name;
            // Falls back to the metric at the model's index when no entry matches the model name.
            var metric = policy.Validation.Metrics.FirstOrDefault(x => x.Model == modelName) ?? policy.Validation.Metrics[_modelIndex];
            var settings = _result.Input.Settings;
            // Shown only when both bounds exist. Bounds of 0.081 and 0.094 give " (sampling
            // interval 8.10% to 9.40%)".
            var interval = metric.CvarLower is { } lower && metric.CvarUpper is { } upper
                ? " (sampling interval " + lower.ToString("P2", Culture) + " to " + upper.ToString("P2", Culture) + ")" : "";
            var adaptive = policy.Policy.Controller is null
                ? "Static target allocation."
                : "Adaptive policy: choose the weight basis in Optimised allocations; realised ranges are in Forecasts and methods, Adaptive decisions.";
            Summary = policy.Policy.Status + Environment.NewLine
                + "Training constraints: " + (policy.Policy.TrainingFeasible ? "PASS" : "FAIL")
                + "    Independent validation: " + (policy.ValidationFeasible ? "PASS" : "FAIL")
                + "    Peak deficit CVaR: " + metric.PeakDeficitCvar.ToString("P2", Culture) + interval + Environment.NewLine
                + "Expected terminal real surplus: " + metric.MeanRealSurplus.ToString("N0", Culture) + " " + settings.Currency
                + "    Funding success: " + (metric.FundingProbability?.ToString("P1", Culture) ?? "n.a.")
                + Environment.NewLine + adaptive;
            // The funding chart uses nominal assets in asset_only mode, where no funding ratio
            // exists, and the funding ratio otherwise.
            FundingChart = Chart(() => ChartData.Build(_result, _policyIndex, _modelIndex, MimeNo.Bratedor.ChartView.FundingPaths, false, null,
                settings.Mode == "asset_only" ? MimeNo.Bratedor.PathMeasure.NominalAssets : MimeNo.Bratedor.PathMeasure.FundingRatio,
                "surplus", "volatility"));
            RefreshWeights(); RefreshExplorer();
            RiskPage.Filter(policy.Policy.Name, modelName);
        }

        IReadOnlyList<string> _policies = Array.Empty<string>();
        IReadOnlyList<string> _models = Array.Empty<string>();
        // Live line for the Run tab, reflecting the current choices.
        public string MethodExplanation => IsSingleRun
            ? BratedorExplanations.MethodExplanation(_method.Id)
            : "A comparison runs the main simulation search for every risk preference in risk_aversion_grid, plus the methods listed in enabled_methods (Inputs, Settings). Objective values are comparable only between policies with the same objective.";
        public string MethodTitle => IsSingleRun ? _method.Label : "Workbook method comparison";
        /// <summary>
        /// Falls back to an empty explanation when the selected method id is not in
        /// RunOptions.Methods.
        /// </summary>
        public string RunDetail => (IsSingleRun
            ? RunOptions.Methods.FirstOrDefault(m => m.Id == _method.Id).Explanation ?? ""
            : "Runs the static risk grid plus enabled_methods from Settings.") + " The efficient frontier and the standalone asset-class points are included in every study; independent validation, stress tests and tail metrics always run. Adjust frontier_points, frontier_iterations and frontier_horizon_months in Inputs, Settings.";
        bool _legacyDraft;
        /// <summary>
        /// True after opening a workbook whose Settings sheet has no run_mode. The setter raises no
        /// change notification.
        /// </summary>
        public bool LegacyDraft { get => _legacyDraft; private set => _legacyDraft = value; }
        public BratedorOption RunMode {
            get => _runMode;
            // Null or unchanged values are ignored. A change updates the dependent choosers and
            // writes the run setup into the draft through RunSetupChanged.
            set { if (value is null || !Set(ref _runMode, value)) return; RunSetupChanged(); }
        }
        public BratedorOption Method {
            get => _method;
            set { if (value is null || !Set(ref _method, value)) return; RunSetupChanged(); }
        }
        public string RiskPreference {
            get => _riskPreference;
            // The error text is raised on every change. Only a value that parses in range reaches
            // the workbook, so an invalid entry stays in the box without changing the draft.
            set { if (!Set(ref _riskPreference, value ?? "")) return; Raise(nameof(RiskPreferenceError)); if (RiskPreferenceError.Length == 0) RunSetupChanged(); }
        }
        public string RiskPreferenceError => ParseRisk(_riskPreference) is not null ? ""
            : "Enter a risk preference from 0.01 to 1000.";
        public bool StabilityReview {
            get => _stability;
            set { if (Set(ref _stability, value)) RunSetupChanged(); }
        }
        public bool LifecycleComparator {
            get => _lifecycle;
            set { if (Set(ref _lifecycle, value)) RunSetupChanged(); }
        }
        // Choosers mirror workbook settings and work only with an open draft.
        public bool IsSingleRun => _runMode.Id == "single";
        public bool CanChooseMethod => CanEditInputs && IsSingleRun;
        /// <summary>
        /// These four diversification methods take no risk preference, so the chooser is disabled
        /// for them.
        /// </summary>
        public bool CanChooseRisk => CanEditInputs && IsSingleRun
            && _method.Id is not ("risk_parity" or "hrp" or "minimum_variance" or "maximum_diversification");
        /// <summary>
        /// The lifecycle comparison applies only to a comparison run.
        /// </summary>
        public bool CanChooseLifecycle => CanEditInputs && !IsSingleRun;
        public string WorkbookChoices { get => _workbookChoices; private set => Set(ref _workbookChoices, value); }
        /// <summary>
        /// Tries the current culture first and then the invariant culture. In a comma-decimal
        /// culture, "2.5" therefore still parses as 2.5 through the fallback. Values outside 0.01
        /// to 1000, such as 0.005, give null.
        /// </summary>
        static double? ParseRisk(string text)
            => double.TryParse(text, NumberStyles.Float, Culture, out var v) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
               ? (v >= .01 && v <= 1000 ? v : null) : null;
        /// <summary>
        /// Writes the risk preference with round-trip invariant formatting and falls back to 2 when
        /// the text is invalid. frontier_enabled is always 1.
        /// </summary>
        public Dictionary<string, string> RunSetupValues() => new(StringComparer.Ordinal) {
            ["run_mode"] = _runMode.Id,
            ["selected_method"] = _method.Id,
            ["selected_risk_aversion"] = (ParseRisk(_riskPreference) ?? 2).ToString("R", CultureInfo.InvariantCulture),
            // The study always runs the frontier and stand-alone reports.
            ["frontier_enabled"] = "1",
            ["run_stability_enabled"] = _stability ? "1" : "0",
            ["run_lifecycle_comparison_enabled"] = _lifecycle ? "1" : "0"
        };
        // A Settings sheet's literal value for a key, or the fallback when the key
        // or its value is missing.
        static string SettingText(SheetData sheet, string key, string fallback) {
            // Row 0 is the header. Without a key or value column every lookup returns the
            // fallback.
            if (sheet.Rows.Count == 0) return fallback;
            var header = Array.ConvertAll(sheet.Rows[0], v => v?.ToString() ?? "");
            int keyColumn = Array.IndexOf(header, "key"); int value = Array.IndexOf(header, "value");
            if (keyColumn < 0 || value < 0) return fallback;
            // Skips rows too short to hold the key column. With duplicate keys the first matching
            // row wins.
            var row = sheet.Rows.Skip(1).FirstOrDefault(r => keyColumn < r.Length && r[keyColumn]?.ToString() == key);
            // A header of key, value and a row ("horizon", "120") gives "120". A blank or missing
            // value cell gives the fallback.
            return row is not null && value < row.Length
                ? Convert.ToString(row[value], CultureInfo.InvariantCulture) is { Length: > 0 } text ? text : fallback
                : fallback;
        }
        /// <summary>
        /// Copies the Settings sheet into the run-setup properties and builds the workbook-choices
        /// text. Without a draft or a Settings sheet nothing changes.
        /// </summary>
        void LoadRunSetup(bool recommendSingle = false) {
            if (ReferenceEquals(_draft, null) || !_draft.SheetNames.Contains("Settings")) return;
            var settings = _draft.Sheet("Settings");
            string Read(string key, string fallback) => SettingText(settings, key, fallback);

            // Every study includes the frontier; a draft that switches it off is switched back on.
            if (Read("frontier_enabled", "1") != "1")
                _draft.SetSettings(new Dictionary<string, string> { ["frontier_enabled"] = "1" });
            // An absent run_mode marks a draft that predates the setting; on opening it
            // becomes a single run with the optional reviews off. An explicit compare is kept.
            bool upgrade = Read("run_mode", "") is "" && recommendSingle;
            // Updated only when opening, so later reloads of the run setup keep the flag from that
            // opening.
            if (recommendSingle) LegacyDraft = Read("run_mode", "") == "";
            // Blocks RunSetupChanged from writing each property back while they are filled from
            // the workbook.
            _loadingSetup = true;
            try {
                // A missing run_mode means single when opening and compare otherwise. An id that
                // is not in RunModes is kept as an Unknown option.
                var mode = Read("run_mode", recommendSingle ? "single" : "compare");
                RunMode = RunModes.FirstOrDefault(m => m.Id == mode) ?? new BratedorOption(mode, "Unknown: " + mode);
                var method = Read("selected_method", "static_policy_search");
                Method = Methods.FirstOrDefault(m => m.Id == method) ?? new BratedorOption(method, "Unknown: " + method);
                // Only an invariant number in range replaces the current text. Any other workbook
                // value leaves the risk preference as it was.
                if (double.TryParse(Read("selected_risk_aversion", "2"), NumberStyles.Float, CultureInfo.InvariantCulture, out var risk) && risk >= .01 && risk <= 1000)
                    RiskPreference = risk.ToString(Culture);
                // Reviews default to on when their settings are missing. The upgrade of a draft
                // without run_mode turns both off.
                StabilityReview = !upgrade && Read("run_stability_enabled", "1") == "1";
                LifecycleComparator = !upgrade && Read("run_lifecycle_comparison_enabled", "1") == "1";
                // The workbook choices that shape the run, read from the Settings rows.
                var choiceLines = new List<string>();
                // Each entry gives the settings key, the value assumed when it is missing, and the
                // label shown. The explanation is appended only when BratedorExplanations knows
                // the value.
                foreach (var (key, fallback, label) in new[] {
                    ("objective_mode", "surplus_cvar", "Objective"),
                    ("uncertainty_mode", "model_set", "Robustness"),
                    ("forecast_mode", "prior_blend", "Forecasts"),
                    ("scenario_generator", "block_bootstrap", "Scenarios")
                }) {
                    var value = Read(key, fallback);
                    var meaning = BratedorExplanations.Choice(key, value);
                    choiceLines.Add(label + ": " + value + (meaning.Length > 0 ? " — " + meaning : ""));
                }
                // A comparison lists its challengers and risk grid. A single run of another method
                // notes that the objective settings apply only to the simulation search.
                if (!IsSingleRun)
                    choiceLines.Add("Challengers (enabled_methods): " + Read("enabled_methods", "mean_variance,mean_cvar")
                                + ". Risk preferences (risk_aversion_grid): " + Read("risk_aversion_grid", "2") + ".");
                else if (_method.Id != "static_policy_search")
                    choiceLines.Add("The objective and robustness settings apply to the simulation search; the selected method uses its own objective, as explained above.");
                WorkbookChoices = string.Join(Environment.NewLine + Environment.NewLine, choiceLines);
            } finally { _loadingSetup = false; }
            RaiseRunSetup();
        }

        // Draft only: validated inputs belong to the calculation that made them.
        void RunSetupChanged() {
            // Always refreshes the dependent flags. Nothing is written while loading, without a
            // draft or while busy.
            RaiseRunSetup();
            if (_loadingSetup || ReferenceEquals(_draft, null) || _busy) return;
            // If a pending grid edit cannot be committed, the choosers are reloaded from the
            // workbook, so the UI does not show a setup that was never stored.
            if (!CommitEditsOk()) { LoadRunSetup(); return; }
            try {
                // SetSettings returns true only when a value changed. Only then are the sheets
                // rebuilt and the result and validation dropped.
                if (_draft.SetSettings(RunSetupValues())) { RefreshSheets(); InputsChanged(); }
            } catch (InputException exception) { ReportError(exception.Message); }
        }

        /// <summary>
        /// Every property that depends on the run mode or method, raised together after any
        /// run-setup change.
        /// </summary>
        void RaiseRunSetup() { foreach (var name in new[] { nameof(IsSingleRun), nameof(CanChooseMethod), nameof(CanChooseRisk), nameof(CanChooseLifecycle), nameof(MethodExplanation), nameof(MethodTitle), nameof(RunDetail) }) Raise(name); }

        // The user guide topic that explains a method.
        public static string MethodGuideTopic(string methodId) => methodId switch {
            "static_policy_search" => "method-simulation",
            "mean_variance" => "method-mean-variance",
            "mean_cvar" => "method-mean-cvar",
            "utility" or "goals" => "method-utility-goals",
            "parameter_robust" or "kl_dro" => "method-robust",
            "minimum_variance" or "risk_parity" or "hrp" or "maximum_diversification" => "method-diversification",
            "lifecycle" => "method-lifecycle",
            "mpc" or "multistage" => "method-adaptive",
            "rl" => "method-rl",
            _ => "methods"
        };
        // The user guide's section for the selected method, for the Run tab's Help link.
        public string MethodGuide => IsSingleRun ? MethodGuideTopic(_method.Id) : "methods";

        // Worksheets.
        IReadOnlyList<string> _sheetNames = Array.Empty<string>();
        /// <summary>
        /// Names of the draft's worksheets. RefreshSheets reloads them after each edit or open.
        /// </summary>
        public IReadOnlyList<string> SheetNames { get => _sheetNames; private set => Set(ref _sheetNames, value); }

        public string InputPath { get => _inputPath; private set => Set(ref _inputPath, value); }
        /// <summary>
        /// Changing the path re-raises the state flags, because CanOpenOutput depends on it.
        /// </summary>
        public string OutputPath { get => _outputPath; private set { if (Set(ref _outputPath, value)) NotifyState(); } }
        public string Status { get => _status; private set => Set(ref _status, value); }
        /// <summary>
        /// Also raises HasError, which depends on whether the message is empty.
        /// </summary>
        public string Error {
            get => _error;
            private set {
                if (!Set(ref _error, value)) return;
                Raise(nameof(HasError));
            }
        }
        public bool HasError => _error.Length > 0;
        public double ProgressValue { get => _progress; private set => Set(ref _progress, value); }
        /// <summary>
        /// Opening, validating and saving show an indeterminate bar. A run reports real progress.
        /// </summary>
        public bool IsProgressIndeterminate => _busy && !_running;

        public string ValidationText { get => _validationText; private set => Set(ref _validationText, value); }

        public bool IsBusy => _busy;
        public bool IsRunning => _running;
        public bool HasDraft => !ReferenceEquals(_draft, null);
        public bool IsDirty => _draft?.Dirty == true;
        public bool HasResult => !ReferenceEquals(_result, null);
        // Validated inputs behind the last result; undefined while an edited draft is unvalidated.
        public bool IsValidated => !ReferenceEquals(_input, null);
        public bool CanOpen => !_busy;
        public bool CanEditInputs => !_busy && !ReferenceEquals(_draft, null);
        // Draft inputs are validated at the start of a run.
        public bool CanRun => CanEditInputs;
        /// <summary>
        /// Cancel is possible only while an action owns a token source. RunAsync clears it before
        /// loading results, so cancelling stops once the calculation is done.
        /// </summary>
        public bool CanCancel => _busy && !ReferenceEquals(_cts, null);
        public bool CanUndo => CanEditInputs && _draft!.CanUndo;
        /// <summary>
        /// Checks that the file exists on each read. The flag can change without a notification
        /// until the next NotifyState.
        /// </summary>
        public bool CanOpenOutput => !_busy && !ReferenceEquals(_result, null) && File.Exists(_outputPath);
        public bool CanEditRunSetup => CanEditInputs;
        /// <summary>
        /// Text describing whether the draft matches the workbook on disk.
        /// </summary>
        public string InputState => !ReferenceEquals(_draft, null)
            ? (_draft.Dirty
                ? "Unsaved input edits. Validate or run the current draft; save when ready."
                : "Inputs match the opened or saved workbook. Reload to include later Excel edits.")
            : "No workbook opened.";

        public event PropertyChangedEventHandler? PropertyChanged;

        // Asks the window to show a section after an open, a validation or a run.
        public event EventHandler<BratedorSection>? SectionRequested;
        // Commits the grid's pending edit; false when the edit cannot be committed.
        public Func<bool>? CommitEdits { get; set; }

        // A yes/no confirmation the window provides (message box and caption).
        public Func<string, string, bool>? Confirm { get; set; }

        /// <summary>
        /// Places the results next to the input with _Results added, so Study.xlsx gives
        /// Study_Results.xlsx in the same folder. A path with no directory gives a bare file name.
        /// </summary>
        public static string DefaultOutput(string inputPath) {
            var directory = Path.GetDirectoryName(inputPath) ?? "";
            return Path.Combine(directory, Path.GetFileNameWithoutExtension(inputPath) + "_Results.xlsx");
        }

        /// <summary>
        /// Returns false without a change while busy or while a grid edit is pending. On
        /// cancellation or failure the previous draft, paths and results stay in place.
        /// </summary>
        public async Task<bool> OpenAsync(string path) {
            if (_busy || !CommitEditsOk()) return false;
            bool imported = false;
            var cts = new CancellationTokenSource();
            _cts = cts;
            StartAction("Opening the workbook…");
            try {
                // The token only stops a load that has not started yet. The check on the next line
                // discards a workbook whose loading finished after cancellation.
                var draft = await Task.Run(() => InputWorkbookDraft.Load(path), cts.Token).ConfigureAwait(true);
                cts.Token.ThrowIfCancellationRequested();
                _draft = draft;
                InputPath = draft.SourcePath;
                OutputPath = DefaultOutput(draft.SourcePath);
                // Drops the results and validated input of the previous workbook before reading
                // the new one.
                ClearResults(); _input = null;
                LoadRunSetup(recommendSingle: true);
                // LoadRunSetup blocks write-backs, so the recommended setup is written here
                // explicitly to give a draft without run_mode its run_mode setting.
                if (LegacyDraft) draft.SetSettings(RunSetupValues());
                // Clearing the selection makes RefreshSheets choose the first non-Guide sheet of
                // the new workbook.
                _selectedSheet = null!;
                RefreshSheets();
                Status = "Opened " + draft.SheetNames.Length + " input worksheets. Inspect or edit them in Inputs.";
                SectionRequested?.Invoke(this, BratedorSection.Inputs);
                imported = true;
            } catch (OperationCanceledException) {
                Status = "Opening cancelled. The previous input draft is kept.";
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                ReportError(exception.Message);
            } finally {
                EndAction(cts);
            }
            // ValidateAsync refuses while _busy is set, so it runs only after the finally block
            // has ended the open action.
            if (imported) await ValidateAsync().ConfigureAwait(true);
            return imported;
        }

        /// <summary>
        /// Reopens the draft's source file, which replaces the draft and discards edits not yet
        /// saved.
        /// </summary>
        public Task<bool> ReloadAsync()
            => ReferenceEquals(_draft, null) ? Task.FromResult(false) : OpenAsync(_draft.SourcePath);

        // Save a workbook and set InputPath to target, or update InputPath in place.
        public async Task<bool> SaveInputsAsync(string? target = null) {
            // Does nothing without a draft, while busy or while a grid edit cannot be committed.
            if (ReferenceEquals(_draft, null) || _busy || !CommitEditsOk()) return false;
            var current = _draft;
            target = Path.GetFullPath(target ?? current.SourcePath);
            // Full paths are compared case-insensitively, so the inputs cannot overwrite the
            // results workbook.
            if (_outputPath.Length > 0 && target.Equals(Path.GetFullPath(_outputPath), StringComparison.OrdinalIgnoreCase)) {
                ReportError("Choose an input filename different from the results workbook.");
                return false;
            }
            var cts = new CancellationTokenSource();
            _cts = cts;
            StartAction("Saving the inputs…");
            try {
                // One snapshot is both validated and saved, so the bytes written are exactly the
                // bytes checked.
                byte[] snapshot = await Task.Run(current.SnapshotBytes, cts.Token).ConfigureAwait(true);
                StudyInput? checkedInput = null;
                try {
                    checkedInput = await Task.Run(() => StudyService.ValidateSnapshot(snapshot, cts.Token), cts.Token).ConfigureAwait(true);
                } catch (InputException exception) {
                    // Validation failure does not stop the save on its own. The user is asked, and
                    // without a Confirm handler the answer counts as no.
                    ValidationText = exception.Message;
                    if (Confirm?.Invoke(
                        "Validation did not pass:" + Environment.NewLine + Environment.NewLine + exception.Message + Environment.NewLine + Environment.NewLine
                        + "Save this draft anyway? Correct it before running.",
                        "Save draft inputs") != true) {
                        Status = "Not saved. Correct the reported input, or save the draft anyway.";
                        return false;
                    }
                }
                cts.Token.ThrowIfCancellationRequested();
                // Taken from InputPath before saving. If no result exists and the output path
                // still equals this old default, it follows the input to its new default, while a
                // chosen output path is kept.
                var previousDefault = DefaultOutput(InputPath);
                await Task.Run(() => current.SaveSnapshot(target, snapshot), cts.Token).ConfigureAwait(true);
                if (ReferenceEquals(_result, null) && _outputPath.Equals(previousDefault, StringComparison.OrdinalIgnoreCase))
                    OutputPath = DefaultOutput(current.SourcePath);
                InputPath = current.SourcePath;
                // Null when the draft was saved despite failing validation, so IsValidated stays
                // false.
                _input = checkedInput;
                RefreshSheets();
                Status = checkedInput is null
                    ? "Draft inputs saved. Validation errors still need correction."
                    : "Edited inputs saved and validated.";
                return true;
            } catch (OperationCanceledException) {
                Status = "Saving cancelled."; return false;
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                ReportError(exception.Message); return false;
            } finally {
                EndAction(cts);
            }
        }

        /// <summary>
        /// Rejects blank paths and any path equal to the input workbook, compared as full paths
        /// ignoring case.
        /// </summary>
        public bool ChooseOutput(string path) {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var full = Path.GetFullPath(path);
            if (_inputPath.Length > 0 && full.Equals(Path.GetFullPath(_inputPath), StringComparison.OrdinalIgnoreCase)) {
                ReportError("Choose a different results file; the input workbook is preserved.");
                return false;
            }
            OutputPath = full;
            return true;
        }

        /// <summary>
        /// An existing file at the path is deleted before the example is written. OpenAsync then
        /// loads it and validates it as for any workbook.
        /// </summary>
        public async Task<bool> CreateExampleAsync(string path) {
            if (_busy) return false;
            try {
                if (File.Exists(path)) File.Delete(path);
                BratedorResources.WriteExample(path);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                ReportError("The example workbook could not be written: " + exception.Message);
                return false;
            }
            return await OpenAsync(path).ConfigureAwait(true);
        }

        /// <summary>
        /// Does nothing without a draft, while busy or while a grid edit cannot be committed.
        /// </summary>
        public async Task<bool> ValidateAsync() {
            // Validates a snapshot of the edited draft.
            if (_draft is null || _busy || !CommitEditsOk()) return false;
            var current = _draft;
            var cts = new CancellationTokenSource();
            _cts = cts;
            StartAction("Validating the inputs…");
            try {
                var input = await Task.Run(() => StudyService.ValidateSnapshot(current.SnapshotBytes(), cts.Token),
                    cts.Token).ConfigureAwait(true);
                _input = input;
                // Shows the method catalogue only when no result exists, so a result's method
                // pages are not replaced by the catalogue.
                if (_result is null) MethodsPage.Load(new[] {
                    MethodReporting.Catalog(input.Settings) });
                var settings = input.Settings;
                // Lists the input's counts and the key run settings, then the validation warnings
                // separated by blank lines.
                ValidationText = "Input validation passed" + Environment.NewLine + Environment.NewLine
                    + input.Assets.Length + " assets; " + input.Dates.Length + " monthly return observations; "
                    + input.Models.Length + " economic models." + Environment.NewLine
                    + "Liability mode: " + settings.Mode + "." + Environment.NewLine
                    + "Run mode: " + settings.Text("run_mode", RunOptions.Defaults["run_mode"]) + "." + Environment.NewLine
                    + "Selected method: " + RunOptions.Selected(settings) + "." + Environment.NewLine
                    + "Active challengers: " + string.Join(", ", MethodOptions.Enabled(settings).Order(StringComparer.Ordinal)) + "."
                    + Environment.NewLine + "Frontiers: " + (settings.Integer("frontier_enabled", 1) == 1 ? "ON" : "OFF")
                    + "; nearby review: " + (RunOptions.Stability(settings) ? "ON" : "OFF")
                    + "; standalone assets: " + (RunOptions.AssetDiagnostics(settings) ? "ON" : "OFF") + "."
                    + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, input.Warnings);
                Status = current.Dirty ? "Edited inputs validated. Ready to run; edits are unsaved." : "Input validated. Ready to run.";
                ProgressValue = 0;
                return true;
            } catch (OperationCanceledException) {
                Status = "Validation cancelled."; return false;
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                // Failure clears the validated input and sends the user to the Inputs section
                // where the error can be fixed.
                _input = null; ValidationText = exception.Message; ReportError(exception.Message);
                SectionRequested?.Invoke(this, BratedorSection.Inputs);
                return false;
            } finally {
                EndAction(cts);
            }
        }

        /// <summary>
        /// Validates the current draft inside the run, so no earlier ValidateAsync is needed.
        /// </summary>
        public async Task<bool> RunAsync(string? outputPath = null) {
            if (_draft is null || _busy || !CommitEditsOk()) return false;
            if (outputPath is not null && !ChooseOutput(outputPath)) return false;
            // Runs without a chosen output path write to the default results file next to the
            // source.
            if (_outputPath.Length == 0) OutputPath = DefaultOutput(_draft.SourcePath);
            var current = _draft;
            var source = current.SourcePath;
            // Copied before the run, so later path changes cannot redirect this run's save.
            var output = _outputPath;
            // Old results are dropped before the run starts, so they are not shown beside a study
            // in progress.
            ClearResults();
            var cts = new CancellationTokenSource();
            _cts = cts;
            StartAction("Starting the study…", true);
            var token = cts.Token;
            // Progress<T> posts to the context captured here. Reports from a run that no longer
            // owns _cts are dropped, and percentages are clamped, so 150 gives 1.0 and 42 gives
            // 0.42.
            var progress = new Progress<RunProgress>(p => {
                if (!ReferenceEquals(_cts, cts)) return;
                ProgressValue = Math.Clamp(p.Percent, 0, 100) / 100.0;
                Status = p.Message;
            });
            try {
                var stamp = LicenceContext.Stamp;
                // Validation, the study and the save all run on the worker. Cancellation is
                // checked before saving, so a cancelled run writes no workbook.
                var study = await Task.Run(() => {
                    var result = StudyService.Run(
                        StudyService.ValidateSnapshot(current.SnapshotBytes(), token), progress, token);
                    token.ThrowIfCancellationRequested();
                    StudyService.Save(result, output, source, stamp);
                    return result;
                }, token).ConfigureAwait(true);
                // Releasing the token source first makes late progress reports ignored and leaves
                // CanCancel false when LoadResult raises the state.
                if (ReferenceEquals(_cts, cts)) _cts = null;
                LoadResult(study);
                ValidationText = "Run completed. Results were saved in one workbook:" + Environment.NewLine
                    + output + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine + Environment.NewLine, study.Warnings);
                ProgressValue = 1;
                var settings = study.Input.Settings;
                // Success needs at least one requested candidate that passes both the training and
                // validation budgets.
                var success = study.Policies.Any(p => RunOptions.RequestedCandidate(settings, p.Policy)
                    && p.Policy.TrainingFeasible && p.ValidationFeasible);
                Status = success
                    ? "Results saved in " + study.ElapsedSeconds.ToString("N1", Culture) + " s. Review the selected policy and the runtime audit."
                    : "Results saved. No requested candidate passed both training and validation budgets.";
                SectionRequested?.Invoke(this, BratedorSection.Frontier);
                return true;
            } catch (OperationCanceledException) {
                Status = "Run cancelled. No new results workbook was written."; ProgressValue = 0; return false;
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                // Input errors show their message. Any other exception shows its full text in the
                // validation panel.
                ValidationText = exception is InputException ? exception.Message : exception.ToString();
                ReportError(exception.Message);
                SectionRequested?.Invoke(this, BratedorSection.Validation);
                ProgressValue = 0;
                return false;
            } finally {
                EndAction(cts);
            }
        }

        /// <summary>
        /// Only signals the current action. The action itself reports the cancellation once its
        /// task stops, and an already disposed source is ignored.
        /// </summary>
        public void Cancel() {
            if (_cts is null) return;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            Status = "Cancellation requested; waiting for the current calculation to stop.";
        }

        /// <summary>
        /// Clears the previous error and marks the action busy. Only runs reset the progress bar,
        /// because they fill it.
        /// </summary>
        void StartAction(string status, bool running = false) {
            Error = "";
            Status = status;
            _busy = true; _running = running;
            if (running) ProgressValue = 0;
            NotifyState();
        }

        /// <summary>
        /// Clears _cts only if this action still owns it, then disposes the source and releases the
        /// busy state.
        /// </summary>
        void EndAction(CancellationTokenSource cts) {
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose(); _busy = false; _running = false; NotifyState();
        }

        /// <summary>
        /// Keeps the detailed message in Error and puts a generic line in the status bar.
        /// </summary>
        void ReportError(string message) {
            Error = message;
            Status = "The action could not be completed.";
        }

        // Shows a status message supplied by the window.
        public void ReportStatus(string message) => Status = message;

        // Continue only when every edit has committed.
        bool CommitEditsOk() {
            // A missing CommitEdits handler counts as committed.
            if (!(CommitEdits?.Invoke() ?? true)) {
                Status = "Correct the highlighted cell, or press Esc to cancel the edit, before continuing.";
                return false;
            }
            // Any cell error left on the current sheet blocks the action. Row indices count from
            // 0, so index 4 is shown as row 5.
            if (_sheet?.Errors.FirstOrDefault() is { } error) {
                Status = "Correct the highlighted cell ("
                    + _sheet!.Name + "!" + BratedorInputSheet.ColumnLetters(error.Column) + (error.Row + 1)
                    + ": " + error.Error + ") or undo it before continuing.";
                return false;
            }
            return true;
        }

        public string SelectedSheet {
            get => _selectedSheet;
            set {
                // Null and unchanged values are ignored.
                if (value == _selectedSheet || value is null) return;
                // When the pending edit cannot be committed, the property is raised unchanged so
                // the bound list returns to the current sheet.
                if (!CommitEditsOk()) { Raise(nameof(SelectedSheet)); return; }
                _selectedSheet = value;
                Raise(nameof(SelectedSheet));
                BuildSheet();
            }
        }

        /// <summary>
        /// Also raises SheetDetail and SheetHelp, which depend on the sheet.
        /// </summary>
        public BratedorInputSheet? Sheet { get => _sheet; private set { _sheet = value; Raise(nameof(Sheet)); Raise(nameof(SheetDetail)); Raise(nameof(SheetHelp)); } }

        /// <summary>
        /// Without a draft the sheet list, selection and grid are emptied.
        /// </summary>
        void RefreshSheets() {
            if (ReferenceEquals(_draft, null)) { SheetNames = Array.Empty<string>(); _selectedSheet = null!; Sheet = null; return; }
            SheetNames = _draft.SheetNames;
            // Keeps the selected sheet when it still exists. Otherwise it picks the first sheet
            // other than Guide, so sheets Guide, Settings and Assets select Settings.
            if (_selectedSheet is null || !SheetNames.Contains(_selectedSheet))
                _selectedSheet = SheetNames.FirstOrDefault(n => n != "Guide") ?? (SheetNames.Count > 0 ? SheetNames[0] : null!);
            Raise(nameof(SelectedSheet));
            BuildSheet();
        }

        /// <summary>
        /// Builds the grid model for the selected sheet, or none when that sheet is gone from the
        /// draft.
        /// </summary>
        void BuildSheet() {
            if (ReferenceEquals(_draft, null) || _selectedSheet is null || !_draft.SheetNames.Contains(_selectedSheet)) { Sheet = null; return; }
            var draft = _draft;
            var name = _selectedSheet;
            var data = draft.Sheet(name);
            // The grid is as wide as the longest row, so short rows get empty trailing cells.
            int width = data.Rows.Select(r => r.Length).DefaultIfEmpty(0).Max();
            var columns = new List<BratedorSheetColumn>();
            for (int column = 0; column < width; column++) {
                string key = data.Rows.Count > 0 && column < data.Rows[0].Length ? Convert.ToString(data.Rows[0][column], CultureInfo.InvariantCulture) ?? "" : "";
                // Free-text columns such as description and the selectors get the widest columns,
                // label and value medium ones, and every other column 155.
                double width_ = key is "description" or "lhs_selector" or "rhs_selector" ? 330 : key is "label" or "value" ? 220 : 155;
                columns.Add(new BratedorSheetColumn(column, key, key.Length == 0 ? BratedorInputSheet.ColumnLetters(column) : key, width_, BratedorExplanations.Column(key)));
            }
            // The Guide sheet is read-only text, not data to check or edit.
            var guideSheet = name == "Guide";
            // The row builder receives the new sheet itself, so each cell can refer back to it.
            // Data rows start at index 1 because row 0 is the header.
            Sheet = new BratedorInputSheet(name, columns, self => {
                var rows = new List<BratedorSheetRow>();
                for (int row = 1; row < data.Rows.Count; row++) {
                    var cells = new List<BratedorSheetCell>(width);
                    for (int column = 0; column < width; column++) {
                        var text = draft.CellText(name, row, column);
                        var choices = guideSheet ? Array.Empty<string>() : draft.Choices(name, row, column);
                        IReadOnlyList<string> combo = choices.Length == 0 ? Array.Empty<string>()
                            : BlankChoice.Concat(choices).Append(text).Distinct(StringComparer.Ordinal).ToArray();
                        cells.Add(new BratedorSheetCell(self, row, column, text, combo));
                    }
                    rows.Add(new BratedorSheetRow(row, cells));
                }
                return rows;
            }, guideSheet, draft.Revision,
                (row, column, text) => CommitCell(name, row, column, text));
            // The new sheet may come from an edit, so the undo state and input-state text are
            // raised again.
            Raise(nameof(CanUndo)); Raise(nameof(InputState));
        }

        // Validate the typed text. A valid one is kept; an invalid one is not applied
        // and reported, so the grid's error is final and unambiguous.
        BratedorCellCommit CommitCell(string sheet, int row, int column, string text) {
            // Edits are refused while busy, and the typed text is returned with an error.
            if (ReferenceEquals(_draft, null) || _busy) return new BratedorCellCommit(text, "The inputs cannot be edited while the study is busy.");
            try {
                // Parse first so that an invalid text leaves the draft unchanged.
                _draft.ParseText(sheet, row, column, text);
                var changed = _draft.SetText(sheet, row, column, text);
                // Returns the text as the draft stores it, which may differ from what was typed.
                var committed = _draft.CellText(sheet, row, column);
                // Only a real change drops the results.
                if (changed) InputsChanged();
                return new BratedorCellCommit(committed, null);
            } catch (InputException exception) {
                Status = exception.Message;
                return new BratedorCellCommit(text, exception.Message);
            }
        }

        /// <summary>
        /// Re-reads the run setup, which may itself write to the draft. A revision change from that
        /// write rebuilds the sheets so the grid shows it.
        /// </summary>
        void InputsChanged() {
            if (_draft is not null) {
                long revision = _draft.Revision;
                LoadRunSetup();
                if (_draft.Revision != revision) RefreshSheets();
            }
            ClearResults(); _input = null;
            // ClearResults keeps the method catalogue while the old validated input exists, so it
            // is cleared here explicitly after an edit.
            if (_result is null && !ReferenceEquals(_draft, null)) MethodsPage.Clear();
            ValidationText = "Inputs have changed. Validate the edits, or run to check the current draft.";
            Status = "Input edits are pending validation. Runs use the current draft.";
            NotifyState();
        }

        // Apply the change with its message: null on success, otherwise its error.
        string? Mutate(Action<InputWorkbookDraft, string> action) {
            // Returns null on success, otherwise the message that was also shown in the status
            // bar.
            if (_busy || ReferenceEquals(_draft, null) || _selectedSheet is null) return "Open a workbook first.";
            if (!CommitEditsOk()) return Status;
            try {
                action(_draft, _selectedSheet);
                // The sheets are rebuilt before InputsChanged so the grid reflects the change at
                // once.
                RefreshSheets();
                InputsChanged();
                return null;
            } catch (Exception exception) when (exception is InputException or ArgumentException or InvalidOperationException or KeyNotFoundException) {
                Status = exception.Message;
                return exception.Message;
            }
        }

        /// <summary>
        /// Each edit command runs on the selected sheet through Mutate, which commits pending
        /// edits, refreshes the grid and drops the results.
        /// </summary>
        public string? AddRow() => Mutate((d, sheet) => d.AddRow(sheet));
        public string? DeleteRows(IEnumerable<int> rows) => Mutate((d, sheet) => d.DeleteRows(sheet, rows.ToArray()));
        public string? AddColumn(string header) => Mutate((d, sheet) => d.AddColumn(sheet, header));
        public string? RenameColumn(int column, string header) => Mutate((d, sheet) => d.RenameColumn(sheet, column, header));
        public string? DeleteColumn(int column) => Mutate((d, sheet) => d.DeleteColumn(sheet, column));
        public string? Paste(int row, int column, string text) => Mutate((d, sheet) => d.Paste(sheet, row, column, text));
        public string? Undo() => Mutate((d, _) => d.Undo());

        /// <summary>
        /// Selecting the new sheet inside the action lets RefreshSheets show it right away.
        /// </summary>
        public string? AddOptionalSheet(string name) => Mutate((d, _) => {
            d.AddOptionalSheet(name);
            _selectedSheet = name;
        });

        // Replace whole worksheets at once, for example those from the constraint editor.
        public string? ApplyConstraints(Dictionary<string, SheetData> sheets) => Mutate((d, _) => d.ReplaceSheets(sheets));

        // Opens the constraint editor on a snapshot of the current draft.
        public BratedorConstraintEditorModel? OpenConstraintEditor(out string? error) {
            // The editor works on a byte snapshot. Its changes reach the draft only through
            // ApplyConstraints.
            error = null;
            if (_draft is null || _busy) { error = "Open a workbook first."; return null; }
            if (!CommitEditsOk()) { error = Status; return null; }
            try { return new BratedorConstraintEditorModel(_draft.SnapshotBytes()); }
            catch (Exception exception) when (exception is InputException or InvalidDataException or IOException) {
                error = exception.Message;
                return null;
            }
        }

        // Explain a cell from its column or setting key.
        public void DescribeCell(int row, int column) {
            // Grid row indices count the header as row 0, so the data row for index row is
            // Rows[row - 1].
            if (_sheet?.Cell(row, column) is not { } cell) return;
            var header = _sheet.Columns[column].Header;
            var sheetName = _sheet.Name;
            var text = new List<string> { _sheet.Name + "!" + BratedorInputSheet.ColumnLetters(column) + (row + 1) + (header.Length > 0 ? " · " + header : "") };
            // On Settings, the row's key, value and description columns describe one setting. When
            // the key is blank, only the cell reference and any choices are shown.
            if (sheetName == "Settings") {
                // A settings sheet row describes one entry; its key names the rule.
                string key = _sheet.Columns.FirstOrDefault(c => c.Header == "key") is { } keyColumn ? _sheet.Rows[row - 1].Cells[keyColumn.Index].Text : "";
                string value = _sheet.Columns.FirstOrDefault(c => c.Header == "value") is { } valueColumn ? _sheet.Rows[row - 1].Cells[valueColumn.Index].Text : "";
                string labelText = _sheet.Columns.FirstOrDefault(c => c.Header == "description") is { } labelColumn ? _sheet.Rows[row - 1].Cells[labelColumn.Index].Text : "";
                if (key.Length > 0) {
                    text[0] = "Setting " + key + " = " + (value.Length > 0 ? value : "(blank)");
                    if (labelText.Length > 0 && labelText != key) text.Add("Workbook: " + labelText);
                    string meaning = BratedorExplanations.Setting(key);
                    if (meaning.Length > 0) text.Add(meaning);
                    string choiceMeaning = BratedorExplanations.Choice(key, value);
                    if (choiceMeaning.Length > 0) text.Add(value + ": " + choiceMeaning);
                }
            } else {
                // On other sheets, the column meaning is shown. An objective_mode column also
                // explains the chosen objective.
                string columnMeaning = BratedorExplanations.Column(header);
                if (columnMeaning.Length > 0) text.Add(columnMeaning);
                if (header == "objective_mode") {
                    string objectiveMeaning = BratedorExplanations.Choice("objective_mode", cell.Text);
                    if (objectiveMeaning is not null && objectiveMeaning.Length > 0) text.Add(cell.Text + ": " + objectiveMeaning);
                }
            }
            // Lists the choices without the blank entry.
            if (cell.HasChoices) text.Add("Choices: " + string.Join(", ", cell.Choices.Where(c => c.Length > 0)) + ".");
            if (cell.HasError) text.Add("Not applied: " + cell.Error);
            // When nothing beyond the cell reference was found, the worksheet's explanation or a
            // pointer to the user guide is added.
            if (text.Count == 1) text.Add(BratedorExplanations.Worksheet(_sheet.Name) is { Length: > 0 } sheetText ? sheetText : "See the user guide, The input workbook.");
            CellHelp = string.Join(Environment.NewLine, text);
        }

        // Find the next cell on the sheet whose text contains the query, case-insensitively,
        // starting after the given position and wrapping around; null with no match.
        public (int Row, int Column)? FindNext(string query, int fromRow, int fromColumn, bool advance) {
            query = (query ?? "").Trim();
            if (_sheet is not { } sheet || query.Length == 0 || sheet.Rows.Count == 0 || sheet.Columns.Count == 0) return null;
            // Walks the cells in row-major order using linear index = list row × columns + column,
            // and wraps with the modulo.
            int columns = sheet.Columns.Count, total = sheet.Rows.Count * columns;
            // Advancing from row 2, column 1 of a three-column sheet starts at linear index 5, the
            // cell right after it. The starting cell is checked last. Without advance the search
            // starts at the first cell.
            int start = advance && fromRow >= 1 ? (fromRow - 1) * columns + Math.Max(0, fromColumn) + 1 : 0;
            for (int step = 0; step < total; step++) {
                int linear = (start + step) % total;
                var cell = sheet.Rows[linear / columns].Cells[linear % columns];
                if (cell.Text.Contains(query, StringComparison.OrdinalIgnoreCase)) {
                    Status = "Found at " + _sheet.Name + "!" + BratedorInputSheet.ColumnLetters(cell.Column) + (cell.Row + 1) + ". Press Enter for the next match.";
                    return (cell.Row, cell.Column);
                }
            }
            Status = "No matching value in this worksheet.";
            return null;
        }

        // Worksheet guide text for the selected sheet.
        public string SheetDetail => _sheet?.Detail ?? "Open a workbook to inspect its inputs.";
        /// <summary>
        /// Empty when no sheet is open.
        /// </summary>
        public string SheetHelp => _sheet is null ? "" : BratedorExplanations.Worksheet(_sheet.Name);
        // Explanation of the selected cell.
        public string CellHelp { get => _cellHelp; private set => Set(ref _cellHelp, value); }

        /// <summary>
        /// Raises every state-derived flag at once. Call it after any change to _busy, _draft,
        /// _result, _input or _cts.
        /// </summary>
        void NotifyState() {
            foreach (var name in new[] { nameof(IsBusy), nameof(IsRunning), nameof(IsProgressIndeterminate), nameof(HasDraft), nameof(IsDirty),
                nameof(HasResult), nameof(IsValidated), nameof(CanOpen), nameof(CanEditInputs), nameof(CanRun), nameof(CanCancel), nameof(CanUndo),
                nameof(CanOpenOutput), nameof(CanEditRunSetup), nameof(InputState),
                nameof(CanChooseMethod), nameof(CanChooseRisk), nameof(CanChooseLifecycle)}) Raise(name);
        }

        /// <summary>
        /// Compares with the default equality comparer and raises under the caller's name. It
        /// returns whether the value changed, so setters run their refresh only after a real
        /// change.
        /// </summary>
        bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null) {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; Raise(name); return true;
        }
        void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

        /// <summary>
        /// Only cancels a running action. Repeated calls do nothing.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true; Cancel();
        }
    }
}
