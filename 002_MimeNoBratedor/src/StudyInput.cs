/*
 * Holds a study's validated inputs as init-only properties and derives two arrays from them: the
 * final row of the factor matrix as the starting state, and the assets' reference weights in asset
 * order.
 */
using System.Globalization; using System.Linq; using System.Text; using System.Text.Json;

namespace MimeNo.Bratedor;

/// <summary>Validated study inputs, with accessors for the latest factor state and the assets' reference weights.</summary>
public sealed class StudyInput
{
    public required Settings Settings { get; init; } public required Asset[] Assets { get; init; } public required DateTime[] Dates { get; init; }
    public required double[,] LogReturns { get; init; } public required double[,] Factors { get; init; } public required View[] Views { get; init; } public required Cashflow[] Cashflows { get; init; }
    public ScenarioView[] ScenarioViews { get; init; } = [];
    public required EconomicModel[] Models { get; init; } public required LinearLimit[] GroupLimits { get; init; } public AllocationGoal[] Goals { get; init; } = [];
    public GlideStage[] Glidepath { get; init; } = []; public AllocationRule[] AllocationRules { get; init; } = [];
    public required Dictionary<string, SheetData> SourceSheets { get; init; } public List<string> Warnings { get; } = []; public required string Hash { get; init; }
    public AssetCatalog Catalog { get; init; } = null!;
    /// <summary>
    /// InitialState reads columns 0 to 6 of the last row of Factors, so Factors needs at least one
    /// row and seven columns; each access builds new arrays.
    /// </summary>
    public double[] InitialState => [.. Enumerable.Range(0, 7).Select(k => Factors[Factors.GetLength(0) - 1, k])]; public double[] Reference => [.. Assets.Select(a => a.Reference)];
}
