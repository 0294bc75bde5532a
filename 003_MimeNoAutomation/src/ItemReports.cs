using System.Text.Json;
using MimeNo.Engine;
using MimeNo.Engine.Explanations;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Automation;

/// <summary>
/// The single-item calculation reports behind the console's item commands — the same
/// investigate / explain / export workflow the Explorer's item tabs run, for every
/// line-item kind.
/// </summary>
public static class ItemReports
{
    /// <summary>The item kinds an investigation can be run for, in command order.</summary>
    public static IReadOnlyList<LineItemKind> Kinds { get; } =
    [
        LineItemKind.Asset, LineItemKind.Liability, LineItemKind.Derivative,
        LineItemKind.Sft, LineItemKind.OtherLiability,
    ];

    /// <summary>Parses a user-typed kind — "asset", "derivative", "sft", "other-liability", … .</summary>
    public static LineItemKind ParseKind(string text)
    {
        // Keeping only letters and digits, lower-cased, lets "Other-Liability", "other liability"
        // and "SFTs" all reach the same key; null text becomes an empty key and falls through to
        // the error.
        var key = new string((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // Singular and plural spellings are both accepted for every kind, so a new kind needs both
        // added here as well as in Kinds.
        return key switch
        {
            "asset" or "assets" => LineItemKind.Asset,
            "liability" or "liabilities" => LineItemKind.Liability,
            "derivatives" or "derivative" => LineItemKind.Derivative,
            "sft" or "sfts" or "securitiesfinancingtransaction" or "securitiesfinancingtransactions"
                => LineItemKind.Sft,
            "otherliability" or "otherliabilities" => LineItemKind.OtherLiability,
            _ => throw new ArgumentException(
                $"Unknown item kind '{text}'. Use asset, liability, derivative, sft or other-liability.", nameof(text)),
        };
    }

    /// <summary>
    /// Runs the item's investigation over a detached copy of <paramref name="run"/>, so
    /// anything the calculation does to the investigated input can never reach the
    /// calculated run the report is paired with.
    /// </summary>
    public static object Investigate(RunModel run, LineItemKind kind, string id,
        SolvencyCalculationEngine? engine = null)
    {
        // The run is checked before the engine is built, so a null run never costs an engine
        // construction.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        engine ??= new SolvencyCalculationEngine();

        // A JSON round trip gives a deep copy with no shared references, so whatever the
        // investigation changes stays on the copy. Anything RunModel does not serialize is absent
        // from the copy.
        var detached = JsonSerializer.Deserialize<RunModel>(JsonSerializer.Serialize(run))
                       ?? throw new InvalidOperationException("Could not create a detached copy of the inputs for the investigation.");

        // The id is trimmed and matched ignoring case against the copy's items; the first match
        // wins if ids repeat, and no match throws KeyNotFoundException rather than returning null.
        return kind switch
        {
            LineItemKind.Asset => engine.InvestigateAsset(detached,
                detached.Assets.FirstOrDefault(x => x.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("asset", id)),
            LineItemKind.Liability => engine.InvestigateLiability(detached,
                detached.Liabilities.FirstOrDefault(x => x.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("liability", id)),
            LineItemKind.Derivative => engine.InvestigateDerivative(detached,
                detached.Derivatives.FirstOrDefault(x => x.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("derivative", id)),
            LineItemKind.Sft => engine.InvestigateSecuritiesFinancingTransaction(detached,
                detached.SecuritiesFinancingTransactions.FirstOrDefault(x => x.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("securities financing transaction", id)),
            LineItemKind.OtherLiability => engine.InvestigateOtherLiability(detached,
                detached.OtherLiabilities.FirstOrDefault(x => x.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw NotFound("other liability", id)),
            _ => throw new ArgumentException($"{kind} items cannot be investigated.", nameof(kind)),
        };
    }

    /// <summary>
    /// The message carries the id as typed, before trimming, so the user sees exactly what they
    /// entered.
    /// </summary>
    private static KeyNotFoundException NotFound(string kind, string id)
        => new($"There is no {kind} with id '{id}' in the run.");

    /// <summary>Identification of the investigated item, for the report caption and the narrative.</summary>
    public static InvestigatedItem? Describe(object investigation) => investigation switch
    {
        AssetInvestigation a => new InvestigatedItem(LineItemKind.Asset, a.Input.Id, a.Input.Name, a.Input.Currency, a.CalculationSnapshot),
        LiabilityInvestigation l => new InvestigatedItem(LineItemKind.Liability, l.Input.Id, l.Input.Name, l.Input.Currency, l.CalculationSnapshot),
        DerivativeInvestigation d => new InvestigatedItem(LineItemKind.Derivative, d.Input.Id, d.Input.Name,
            d.Input.Leg1.Currency == d.Input.Leg2.Currency ? d.Input.Leg1.Currency : $"{d.Input.Leg1.Currency}/{d.Input.Leg2.Currency}", d.CalculationSnapshot),
        SecuritiesFinancingTransactionInvestigation s => new InvestigatedItem(LineItemKind.Sft, s.Input.Id, s.Input.Name, s.Input.Currency, s.CalculationSnapshot),
        OtherLiabilityInvestigation o => new InvestigatedItem(LineItemKind.OtherLiability, o.Input.Id, o.Input.Name, o.Input.Currency, o.CalculationSnapshot),
        _ => null,
    };

    /// <summary>
    /// The snapshot's own package, with its ICS figures moved to the requested basis when
    /// that basis was calculated; otherwise the package unchanged.
    /// </summary>
    public static CalculationPackage OnIcsBasis(CalculationPackage results, string? basisId)
    {
        // Only the three named bases are moved, and only when that basis was calculated; an
        // unknown, null or uncalculated basis returns the same package instance.
        ArgumentNullException.ThrowIfNull(results);
        return basisId switch
        {
            "ESR" when results.JapanEsr.Summary.Calculated => results.WithIcsResults(results.JapanEsr),
            "KICS" when results.KoreaKics.Summary.Calculated => results.WithIcsResults(results.KoreaKics),
            "TWICS" when results.TaiwanIcs.Summary.Calculated => results.WithIcsResults(results.TaiwanIcs),
            _ => results,
        };
    }

    /// <summary>
    /// The investigation's calculation explanation, in the same context the Explorer builds:
    /// the run as entered plus its own calculated package (on the displayed ICS basis) and
    /// snapshot, any shown SBA result, and the shown engine. <c>null</c> for anything that is
    /// not an item investigation.
    /// </summary>
    public static ItemExplanation? Explain(object investigation, ExplanationContext? shown,
        SolvencyCalculationEngine? engine = null)
    {
        // Describe returns null for anything that is not one of the five investigation types, and
        // that null passes straight through as the result.
        ArgumentNullException.ThrowIfNull(investigation);
        if (Describe(investigation) is not { } item) return null;

        // With no snapshot or no results, the shown context is used as it is, so the explanation
        // falls back to the displayed run rather than the item's own calculation.
        var snapshot = item.Snapshot;
        var results = snapshot?.Results;
        if (results is not null)
            results = OnIcsBasis(results, shown?.Results.InsuranceCapitalStandard.Summary.Basis);

        // The item's own snapshot and package replace the shown ones, but the shown SBA result and
        // the displayed ICS basis are carried over; a passed engine takes precedence over the
        // shown engine.
        ExplanationContext? context = snapshot is null || results is null
            ? shown
            : new ExplanationContext(snapshot.Run, results, shown?.Sba, engine ?? shown?.Engine)
            {
                Snapshot = snapshot,
            };
        // This is null only when the item has no usable snapshot and nothing is shown either.
        if (context is null) return null;

        // The investigation is attached to the context before the registry runs, so the explainers
        // can read it.
        ValuationExplainer.UseInvestigation(context, investigation);
        return ExplanationRegistry.ExplainItem(item.Kind, item.Id, item.Name, item.Currency, context);
    }

    /// <summary>An explanation as a single text body — every section's heading and narrative.</summary>
    public static string Text(ItemExplanation? explanation)
        => explanation is null ? string.Empty
           : explanation.Name + " (" + explanation.Id + ")\n\n"
             + string.Join("\n\n", explanation.Sections.Select(ExplanationText.Section));

    /// <summary>Writes the item's calculation report (xlsx).</summary>
    public static void ExportReport(string path, object investigation, ItemExplanation? explanation,
        ExcelWorkbookService? excel = null)
    {
        // Both arguments are checked before any service is created or any file is written.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(investigation);
        excel ??= new ExcelWorkbookService();

        switch (investigation)
        {
            case AssetInvestigation a:
                excel.ExportAssetInvestigation(path, Snapshot(a.CalculationSnapshot), a.Input, a, explanation);
                break;
            case LiabilityInvestigation l:
                excel.ExportLiabilityInvestigation(path, Snapshot(l.CalculationSnapshot), l.Input, l, explanation);
                break;
            case DerivativeInvestigation d:
                excel.ExportDerivativeInvestigation(path, Snapshot(d.CalculationSnapshot), d.Input, d, explanation);
                break;
            case SecuritiesFinancingTransactionInvestigation s:
                excel.ExportSecuritiesFinancingTransactionInvestigation(path, Snapshot(s.CalculationSnapshot), s.Input, s, explanation);
                break;
            // Other liabilities are the only kind written without ExcelWorkbookService, and the
            // only kind that does not need a retained snapshot.
            case OtherLiabilityInvestigation o:
                OtherLiabilityCalculationReport.Export(path, o, explanation);
                break;
            default:
                throw new ArgumentException("Not an item investigation.", nameof(investigation));
        }
    }

    /// <summary>
    /// The four workbook exports need the snapshot's run, so a missing snapshot throws here before
    /// anything is written.
    /// </summary>
    internal static RunModel Snapshot(ItemCalculationSnapshot? snapshot)
        => snapshot?.Run ?? throw new InvalidOperationException("The investigation did not retain a calculation snapshot.");
}
