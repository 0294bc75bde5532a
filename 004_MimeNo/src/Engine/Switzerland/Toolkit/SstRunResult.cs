using System;
using System.Collections.Generic;

namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>
/// Named outputs from one low-level Swiss SST simulation run.
/// </summary>
public sealed record SstRunResult(
    Dictionary<string, double> Values,
    SstSimulationTable Table,
    SstSimulationTable Factors,
    IReadOnlyDictionary<string, int[]> RowMaps,
    IReadOnlyList<SstDiagnostic> Diagnostics,
    string Currency,
    SstRunOptions Options,
    SstMarketModel Market,
    IReadOnlyList<SstScenario> CombinedScenarios,
    IReadOnlyDictionary<string, double> MacroScenarios,
    SstLifeMvm LifeMvm,
    double MarketRiskForNhmr,
    SstMvm.CoCParts CoC,
    SstMvmFlow[] MvmFlows,
    SstModelInput Input,
    TimeSpan Duration)
{
    /// <summary>
    /// Declaring these properties explicitly replaces the ones the record would generate. Each
    /// still takes its positional parameter, so construction and deconstruction keep the same
    /// order.
    /// </summary>
    public SstSimulationTable Table { get; init; } = Table;
    public SstSimulationTable Factors { get; init; } = Factors;
    /// <summary>
    /// The interface is read-only, but the int[] row maps inside it can still be written, and
    /// `with` copies share them.
    /// </summary>
    public IReadOnlyDictionary<string, int[]> RowMaps { get; init; } = RowMaps;
    /// <summary>
    /// This is the only mutable collection here, so entries can still be added or changed after
    /// construction. A `with` copy shares the same dictionary, so a change through one record shows
    /// in the other.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, double> Values { get; init; } = Values;
    public IReadOnlyList<SstDiagnostic> Diagnostics { get; init; } = Diagnostics;
    public string Currency { get; init; } = Currency;
    public SstRunOptions Options { get; init; } = Options;
    public SstMarketModel Market { get; init; } = Market;
    /// <summary>
    /// Copies made with `with` share this list reference with the original.
    /// </summary>
    public IReadOnlyList<SstScenario> CombinedScenarios { get; init; } = CombinedScenarios;
    public IReadOnlyDictionary<string, double> MacroScenarios { get; init; } = MacroScenarios;
    /// <summary>Mixed 2026 LMvm decomposition used by the Article 74 flow adaptations.</summary>
    public SstLifeMvm LifeMvm { get; init; } = LifeMvm;
    /// <summary>Factor-adapted market-risk charge omega_N,m for non-hedgeable market risk, Annex 2 (71).</summary>
    public double MarketRiskForNhmr { get; init; } = MarketRiskForNhmr;
    /// <summary>Per-contributor CoC capital decomposition after the finalised allocations/self-reinsurance.</summary>
    public SstMvm.CoCParts CoC { get; init; } = CoC;
    /// <summary>Run-off/start-up status for each of Art 71/72 MvM(NP_t) / MvM(UP_t) / MvM(P_t).</summary>
    public SstMvmFlow[] MvmFlows { get; init; } = MvmFlows;
    /// <summary>Exact input snapshot used for the run; enables product-correct Chapter 5 disclosure.</summary>
    public SstModelInput Input { get; init; } = Input;
    /// <summary>Measured wall-clock duration of the low-level SST engine run.</summary>
    public TimeSpan Duration { get; init; } = Duration;
}
