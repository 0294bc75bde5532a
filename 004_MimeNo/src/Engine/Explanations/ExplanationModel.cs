/*
 * Holds what explanations are built from, plus the registry that hands requests to the regime
 * explainers. ExplanationContext wraps a run and its calculated results, exposes on/off flags per
 * regime taken from the run's regulatory settings, and caches values by string key so that
 * explainers compute shared data once. ExplainCell asks the cell explainers in a fixed order,
 * returns the first answer, and logs and skips any explainer that throws. ExplainItem asks every
 * item explainer for a section, caches each section by regime, kind and id, and substitutes an
 * Unavailable placeholder when an explainer fails.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// The explanation attached to a single result cell - "how was this number built?".
/// It carries the step that produced the value and the regime's section.
/// </summary>
public sealed record CellExplanation(ExplanationStep Step, ExplanationSection Section)
{
    /// <summary>The plain-text tooltip for this cell.</summary>
    public string ToTooltip() => ExplanationText.Tooltip(this);
}

/// <summary>Everything an explanation needs to see.</summary>
public sealed class ExplanationContext
{
    /// <summary>
    /// The run and the results are required. The SBA package is optional, and a fresh engine is
    /// created when none is passed.
    /// </summary>
    public ExplanationContext(RunModel run, CalculationPackage results, MimeNo.Engine.Bermuda.SbaV1.BermudaSbaResultPackage? sba = null, SolvencyCalculationEngine? engine = null)
    {
        Run = run ?? throw new ArgumentNullException(nameof(run));
        Results = results ?? throw new ArgumentNullException(nameof(results));
        Sba = sba;
        Engine = engine ?? new SolvencyCalculationEngine();
    }

    /// <summary>
    /// Normalised the same way as the builder's currency, so sections and items agree on the code.
    /// </summary>
    public string ReportingCurrency => string.IsNullOrWhiteSpace(Run.ReportingCurrency) ? string.Empty : Run.ReportingCurrency.Trim().ToUpperInvariant();
    /// <summary>
    /// The results' own active scenario takes precedence; the run's scenario is used only when that
    /// is blank.
    /// </summary>
    public string Scenario => !string.IsNullOrWhiteSpace(Results.Summary.ActiveScenario) ? Results.Summary.ActiveScenario : Run.ActiveScenario;

    public RunModel Run { get; }
    public CalculationPackage Results { get; }
    public MimeNo.Engine.Bermuda.SbaV1.BermudaSbaResultPackage? Sba { get; }
    public SolvencyCalculationEngine Engine { get; }

    /// <summary>A pre-built snapshot of one item's calculation.</summary>
    public ItemCalculationSnapshot? Snapshot { get; init; }
    public bool SolvencyIiOn => Run.RegulatoryCalculations.SolvencyII;

    private ValuationReferences? _valuationReferences;
    /// <summary>
    /// Computed on first access and then reused. This field is not guarded by the cache lock.
    /// </summary>
    public ValuationReferences ValuationReferences => _valuationReferences ??= Regulation.Valuation.For(Run.RegulatoryCalculations);
    /// <summary>
    /// ICS is on when selected directly, or when JapanEsr, KoreaKics or TaiwanIcs is selected and
    /// the ICS summary reports that it was calculated.
    /// </summary>
    public bool IcsOn => Run.RegulatoryCalculations.InsuranceCapitalStandard || ((Run.RegulatoryCalculations.JapanEsr || Run.RegulatoryCalculations.KoreaKics || Run.RegulatoryCalculations.TaiwanIcs) && Results.InsuranceCapitalStandard.Summary.Calculated);
    public bool BermudaOn => Run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement;
    public bool NaicOn => Run.RegulatoryCalculations.NaicRiskBasedCapital;
    public bool LicatOn => Run.RegulatoryCalculations.CanadaLicat;
    public bool MctOn => Run.RegulatoryCalculations.CanadaMct;
    public bool CrossOn => Run.RegulatoryCalculations.ChinaCross;
    public bool LagicOn => Run.RegulatoryCalculations.AustraliaLagic;
    public bool HkRbcOn => Run.RegulatoryCalculations.HongKongRbc;
    public bool SgRbcOn => Run.RegulatoryCalculations.SingaporeRbc;
    public bool SstOn => Run.RegulatoryCalculations.SwissSst;
    public bool SamOn => Run.RegulatoryCalculations.SouthAfricaSam;
    public bool SandPOn => Run.RegulatoryCalculations.SandPCapital;

    /// <summary>Values are computed once per key and shared by every explainer that needs them.</summary>
    public T GetOrAdd<T>(string key, Func<T> factory) where T : class
    {
        // The factory runs outside the lock, so two threads can both build a value for the same
        // key. The second one to finish discards its value and returns the stored one, so every
        // caller sees one instance, but the factory must tolerate running more than once.
        lock (_gate)
        {
            // If the key was stored with a different type, the cast yields null.
            if (_cache.TryGetValue(key, out var cached)) return (cached as T)!;
        }
        var value = factory();
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out var raced)) return (raced as T)!;
            _cache[key] = value;
            return value;
        }
    }

    /// <summary>
    /// Entries are never removed and last as long as the context.
    /// </summary>
    private readonly Dictionary<string, object> _cache = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// For example, ("NAIC", kind, " ab12 ") gives "NAIC|&lt;kind&gt;|AB12". Ids differing only in
    /// case or surrounding spaces share an entry; the regime is not normalised.
    /// </summary>
    public static string ItemKey(string regime, LineItemKind kind, string id)
        => $"{regime}|{kind}|{id.Trim().ToUpperInvariant()}";
}

/// <summary>Assembles explanations on demand.</summary>
public static class ExplanationRegistry
{
    /// <summary>
    /// The explanation of one result cell, taken from the first cell explainer
    /// that recognises the key.
    /// </summary>
    public static CellExplanation? ExplainCell(object row, string key, ExplanationContext context)
    {
        // Missing input returns null without consulting any explainer.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null) return null;
        foreach (var explainer in CellExplainers)
        {
            try
            {
                // The first non-null answer wins, so the order of CellExplainers decides which
                // explainer handles a key that several recognise.
                if (explainer.Explain(row, key, context) is { } explanation) return explanation;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failing explainer is logged and the next one is tried; the result is null only
                // if none answers.
                System.Diagnostics.Trace.TraceWarning("Explanation of {0}.{1} failed in {2}: {3}", row.GetType().Name, key, explainer.GetType().Name, ex.Message);
            }
        }
        return null;
    }

    /// <summary>Detailed breakdown for one asset / policy-set / exposure - one section per regime explainer.</summary>
    public static ItemExplanation ExplainItem(LineItemKind kind, string id, string name, string? localCurrency, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // When a regime's own explainer fails the section is shown as unavailable rather than missing
        var item = new ItemExplanation
        {
            Kind = kind,
            Id = id,
            Name = name,
            LocalCurrency = localCurrency,
            ReportingCurrency = context.ReportingCurrency,
            ValuationDate = context.Run.ValuationDate,
            Scenario = context.Scenario,
        };
        // Sections are added in the order of ItemExplainers.
        foreach (var explainer in ItemExplainers)
        {
            ExplanationSection? section;
            try
            {
                // When the factory throws, nothing is cached, so a later call tries again.
                section = context.GetOrAdd(ExplanationContext.ItemKey(explainer.RegimeKey, kind, id),
                    () => explainer.Explain(kind, id, context));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.TraceWarning("Item explanation {0} {1} failed in {2}: {3}", kind, id, explainer.GetType().Name, ex.Message);
                // This placeholder is not cached, which keeps the section visible while allowing a
                // retry.
                section = new ExplanationSection
                {
                    RegimeKey = explainer.RegimeKey,
                    Title = RegimeTitle(explainer.RegimeKey),
                    ReportingCurrency = context.ReportingCurrency,
                    Status = ExplanationStatus.Unavailable,
                    Summary = "The detailed explanation could not be prepared for this item. The results in the main tables are unaffected; recalculate and try again.",
                };
            }
            // An explainer that returns null adds no section at all.
            if (section is not null) item.Sections.Add(section);
        }
        return item;
    }

    public static ExplanationSection? ExplainItemSection(string regimeKey, LineItemKind kind, string id, ExplanationContext context)
    {
        // The regime match ignores case. Unlike ExplainItem, exceptions from the explainer
        // propagate to the caller.
        var explainer = ItemExplainers.FirstOrDefault(x => string.Equals(x.RegimeKey, regimeKey, StringComparison.OrdinalIgnoreCase));
        if (explainer is null) return null;
        return context.GetOrAdd(ExplanationContext.ItemKey(explainer.RegimeKey, kind, id),
            () => explainer.Explain(kind, id, context));
    }

    /// <summary>
    /// Unknown keys are returned unchanged as their own title.
    /// </summary>
    public static string RegimeTitle(string regimeKey) => regimeKey.ToUpperInvariant() switch
    {
        "VAL" => "Valuation",
        "ALVIRIO" => "Solvency II",
        "ICS" => "Insurance Capital Standard (ICS)",
        "BSCR" => "Bermuda BSCR",
        "SBA" => "Bermuda SBA",
        "NAIC" => "US NAIC RBC",
        "LICAT" => "Canada LICAT",
        "MCT" => "Canada MCT",
        "CROSS" => "China C-ROSS",
        "LAGIC" => "Australia LAGIC",
        "HKRBC" => "Hong Kong RBC",
        "SGRBC" => "Singapore RBC 2",
        "SST" => "Swiss SST",
        "SAM" => "South Africa SAM",
        "SANDP" => "S&P capital model",
        _ => regimeKey,
    };

    /// <summary>
    /// This order sets the order of sections in ExplainItem. These instances are separate from the
    /// ones in CellExplainers.
    /// </summary>
    private static readonly IItemExplainer[] ItemExplainers =
    [
        new ValuationExplainer(),
        new AlvirioExplainer(),
        new IcsExplainer(),
        new BermudaExplainer(),
        new SbaExplainer(),
        new NaicExplainer(),
        new LicatExplainer(),
        new MctExplainer(),
        new CrossExplainer(),
        new LagicExplainer(),
        new HkRbcExplainer(),
        new SgRbcExplainer(),
        new SstExplainer(),
        new SamExplainer(),
        new SandPExplainer(),
    ];

    /// <summary>
    /// This order sets precedence in ExplainCell. ProjectionExplainer appears only here, and
    /// ValuationExplainer is asked last.
    /// </summary>
    private static readonly ICellExplainer[] CellExplainers =
    [
        new NaicExplainer(),
        new LicatExplainer(),
        new MctExplainer(),
        new CrossExplainer(),
        new LagicExplainer(),
        new HkRbcExplainer(),
        new SgRbcExplainer(),
        new SstExplainer(),
        new SamExplainer(),
        new SandPExplainer(),
        new BermudaExplainer(),
        new SbaExplainer(),
        new IcsExplainer(),
        new AlvirioExplainer(),
        new ProjectionExplainer(),
        new ValuationExplainer(),
    ];

    /// <summary>
    /// These are the same fifteen keys that RegimeTitle maps to display names.
    /// </summary>
    public static IReadOnlyList<string> RegimeOrder { get; } =
        ["VAL", "ALVIRIO", "ICS", "BSCR", "SBA", "NAIC", "LICAT", "MCT", "CROSS", "LAGIC", "HKRBC", "SGRBC", "SST", "SAM", "SANDP"];
}
