using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Plain-language trace of one SAM cell or line item: the results the calculation froze, the factors it used
/// and where each factor's value came from.
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    private const string Regime = "SAM";
    public string RegimeKey => Regime;

    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null)
        {
            return null;
        }
        // Only cells declared for the row's type are explained; an unknown type or key gives null
        // before any section is built, and the key match ignores case.
        if (!Cells.TryGetValue(row.GetType(), out var cells) || !cells.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }
        // Nothing was calculated (SAM switched off, no inputs, or it failed) — same gate Explain(kind,id) uses
        if (!context.SamOn)
        {
            return null;
        }
        var package = Package(context);

        var cell = key;
        ExplanationSection? section;
        switch (row)
        {
            case SamSummary:
                section = SummarySection(context);
                break;
            case SamAssetChargeResult asset:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, asset.AssetId, context);
                break;
            case SamLiabilityChargeResult liability:
                section = ExplanationRegistry.ExplainItemSection(Regime, IsOther(liability) ? LineItemKind.OtherLiability : LineItemKind.Liability, liability.LiabilityId, context);
                break;
            case SamDerivativeChargeResult derivative:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, derivative.DerivativeId, context);
                break;
            case SamSftChargeResult financing:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, financing.TransactionId, context);
                break;
            // Result rows are matched by membership in this run's package, so a row from another
            // run or a stale copy falls to the default and gives null.
            case SamMarketRiskResult market when package.MarketRisks.Contains(market):
                section = MarketRiskSection(market, context);
                break;
            case SamLifeRiskResult life when package.LifeRisks.Contains(life):
                section = LifeRiskSection(life, context);
                break;
            case SamNonLifeLineResult line when package.NonLifeLines.Contains(line):
                section = NonLifeLineSection(line, context);
                break;
            case SamCatastropheEventResult cat when package.CatastropheEvents.Contains(cat):
                section = CatastropheEventSection(cat, context);
                break;
            case SamCurrencyPositionResult currency when package.CurrencyPositions.Contains(currency):
                section = CurrencyPositionSection(currency, context);
                break;
            case SamConcentrationResult concentration when package.Concentrations.Contains(concentration):
                section = ConcentrationSection(concentration, context);
                break;
            // A Canada component: its cell in the summary where the summary has one, otherwise its own section
            case CanadaComponentResult component when package.Components.Contains(component):
                section = SummarySection(context);
                cell = "Component:" + component.ComponentId;
                if (section.FindByCell(cell) is null)
                {
                    section = ComponentSection(component, context);
                    cell = "Amount";
                }
                break;
            // A Canada capital line: its cell in the summary where the summary has one, otherwise its own section
            case CanadaCapitalLineResult line when package.CapitalLines.Contains(line):
                section = SummarySection(context);
                cell = "Capital:" + line.LineId;
                if (section.FindByCell(cell) is null)
                {
                    // Same fallback as for components: its own section, read through its Amount
                    // cell.
                    section = CanadaExplainerSupport.CapitalLineSection(Regime, Title, line, context.ReportingCurrency, Regulation.Sam.OwnFunds);
                    cell = "Amount";
                }
                break;
            default:
                return null;
        }
        // A section that does not hold the requested cell gives null rather than an explanation of
        // a different cell.
        var step = section?.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section!);
    }

    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nothing was calculated (SAM switched off, no inputs, or it failed) — no trace to give
        if (!context.SamOn)
        {
            return null;
        }
        // The id is trimmed and a null id becomes empty, so it compares the same way Same trims
        // and ignores case on both sides; an empty id matches only a row whose id is blank.
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        switch (kind)
        {
            case LineItemKind.Asset:
            {
                var row = package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId));
                return row == null ? Missing("asset", itemId, context) : AssetSection(row, context);
            }
            case LineItemKind.Liability:
            {
                // Ordinary and other liabilities share one list and are split by IsOther, so the
                // same id can resolve to different rows under Liability and OtherLiability.
                var row = package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId));
                return row == null ? Missing("liability", itemId, context) : LiabilitySection(row, context);
            }
            case LineItemKind.OtherLiability:
            {
                var row = package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId));
                return row == null ? Missing("other liability", itemId, context) : OtherLiabilitySection(row, context);
            }
            case LineItemKind.Derivative:
            {
                var row = package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId));
                return row == null ? Missing("derivative", itemId, context) : DerivativeSection(row, context);
            }
            case LineItemKind.Sft:
            {
                var row = package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId));
                return row == null ? Missing("financing transaction", itemId, context) : FinancingSection(row, context);
            }
            default:
                return null;
        }
    }

    private static string Title => ExplanationRegistry.RegimeTitle(Regime);
    /// <summary>
    /// A run without SAM results reads as an empty package, so lookups find no rows instead of
    /// failing on null.
    /// </summary>
    private static SamCalculationPackage Package(ExplanationContext ctx) => ctx.Results.Sam ?? new SamCalculationPackage();
    private static MimeNo.Engine.Canada.CanadaFactorBook Book(ExplanationContext ctx)
        => new(Regime, ctx.Run.Sam?.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
    private static SamInputs Inputs(ExplanationContext ctx) => ctx.Run.Sam ?? new SamInputs();
    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) => new(Regime, Title, ctx.ReportingCurrency);
    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The test is an exact, case-sensitive match on the kind text.
    /// </summary>
    private static bool IsOther(SamLiabilityChargeResult x) => x.LiabilityKind == "Other liability";
    /// <summary>
    /// The value is a fraction: 0.125 reads as "12.5%" and 0.1 as "10%"; at most two decimals are
    /// kept.
    /// </summary>
    private static string Pc(double value) => (value * 100.0).ToString("0.##", CanadaExplainerSupport.Inv) + "%";
    private static string MetText(bool met) => met ? "Met" : "Not met";
    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// A step below 1 means no rating was given, so it is never passed to the catalogue.
    /// </summary>
    private static string StepText(int step) => step < 1 ? "Unrated" : SamItemCatalog.StepDisplay(step);

    /// <summary>
    /// Any type not listed, including an empty or unknown one, reads as a life insurer.
    /// </summary>
    private static string Kind(string insurerType) => insurerType switch
    {
        "Non-life" => "non-life insurer",
        "Life reinsurer" => "life reinsurer",
        "Non-life reinsurer" => "non-life reinsurer",
        "Composite reinsurer" => "composite reinsurer",
        _ => "life insurer",
    };

    private static List<SamLiabilityChargeResult> Blocks(SamCalculationPackage package, string business)
        => package.Liabilities.Where(x => !IsOther(x) && x.Business == business).ToList();

    /// <summary>The equity category of a currency: SA for the rand, Global for an OECD/EEA currency, otherwise Other.</summary>
    private static string EquityCategoryOfCurrency(string currency)
    {
        var cur = (currency ?? string.Empty).Trim().ToUpperInvariant();
        const string sa = "ZAR";
        // The comparison is on the trimmed upper-cased code, so " zar" also counts as SA; a null
        // currency becomes empty and falls to Other.
        if (cur == sa) return "SA";
        return SamItemCatalog.OecdEeaCurrencies.Contains(cur) ? "Global" : "Other";
    }

    /// <summary>The adjustment a summary carries for one equity category.</summary>
    private static double SymmetricAdjustmentOf(SamSummary s, string category) => category switch
    {
        "Global" => s.SymmetricAdjustmentGlobal,
        "Infrastructure" => s.SymmetricAdjustmentInfrastructure,
        _ => s.SymmetricAdjustmentSa,
    };

    private static string DerivativeEquityCategory(ExplanationContext ctx, SamDerivativeChargeResult row)
    {
        var input = ctx.Run.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        // A derivative with no matching input is Other; otherwise only its first currency decides,
        // and with no currencies the null first value falls through to Other.
        return input is null ? "Other" : EquityCategoryOfCurrency(MimeNo.Engine.Canada.CanadaInterestRevaluation.DerivativeCurrencies(input).FirstOrDefault());
    }

    // ------------------------------------------------------------------ provenance notes
    /// <summary>
    /// The flag that marks a factor's provenance. <paramref name="citation"/> is the built-in's Citation (or one
    /// the frozen record carries); <c>SamFactors.FlagKind</c> alone decides.
    /// </summary>
    internal static string FlagKind(string citation) => MimeNo.Engine.SouthAfrica.SamFactors.FlagKind(citation);

    private static string Plural(string kind) => kind + "s";

    /// <summary>A note for a factor flagged as a model assumption, otherwise nothing: a citable factor needs no note.</summary>
    private static string FlagNote(string citation)
    {
        return FlagKind(citation) == "model assumption" ? "Flagged as a model assumption: the value rests on a reading of the Prudential Standards or a choice they leave to the insurer; replace it on the SAM tab (Factor Overrides) if the insurer reads them otherwise." : string.Empty;
    }

    /// <summary>The flag for one factor, against the record the methods froze (an overridden factor needs no note).</summary>
    private static string FlagNote(SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactor factor)
    {
        var used = Used(package, factor.Key);
        // The frozen record's override flag and citation win over the factor's own, since the
        // record holds what the run actually applied; an overridden factor never carries a note.
        return (used?.Overridden ?? factor.Overridden) ? string.Empty : FlagNote(used?.Citation ?? factor.Citation);
    }

    /// <summary>A cell note listing the assumption-flagged factors among a run's "factors used" that belong to a
    /// method's prefix set. <paramref name="what"/> reads best as a noun phrase about what the cell turns on
    /// ("the adjusted capital total", "a flagged input").</summary>
    private static string FactorsNote(SamCalculationPackage package, IReadOnlyList<string> prefixes, string what)
    {
        // Overridden factors are left out because the insurer chose their value; the flag kinds
        // are deduplicated so each kind is named once however many factors carry it.
        var flagged = package.Factors
            .Where(x => !x.Overridden && prefixes.Any(p => x.FactorKey.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(x => FlagKind(x.Citation))
            .Where(k => k.Length > 0)
            .Distinct()
            .ToList();
        // With two kinds the note reads "… use Xs and Ys …"; Plural only appends "s".
        return flagged.Count == 0 ? string.Empty
            : $"Flagged: {what} use {string.Join(" and ", flagged.Select(Plural))} (see Factors used); replace them on the SAM tab (Factor Overrides) where the insurer reads the standards otherwise.";
    }

    /// <summary>The record of one factor by key — what the methods consumed for it, from CanadaFactorUsed.</summary>
    private static CanadaFactorUsed? Used(SamCalculationPackage package, string key)
        => package.Factors.FirstOrDefault(x => string.Equals(x.FactorKey, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Where a used factor's value came from: its record's own words (override vs built-in).</summary>
    private static string UsedSource(CanadaFactorUsed used, ExplanationFormat format)
        => used.Overridden ? $"{used.Source}; built-in {ExplanationValueFormatter.Format(used.BuiltIn, format)}" : $"Built-in {used.FactorKey} ({used.Citation})";

    /// <summary>The value a factor entered the run with: its frozen record's applied value, otherwise the factor's own.</summary>
    private static double FactorValue(SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactor factor)
        => Used(package, factor.Key)?.Applied ?? factor.Value;

    /// <summary>The source text of a factor: its frozen record's where there is one, otherwise the factor's own.
    /// An override shows the built-in it replaced.</summary>
    private static string FactorText(SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactor factor, ExplanationFormat format = ExplanationFormat.Percent)
    {
        var used = Used(package, factor.Key);
        return used is null
            ? factor.Overridden
                ? $"{factor.Source}; built-in {ExplanationValueFormatter.Format(factor.BuiltIn, format)}"
                : $"Built-in {factor.Key} ({factor.Citation})"
            : UsedSource(used, format);
    }

    private static string Factor(ExplanationBuilder b, string key, string label, SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactor factor, RegulationReference reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
        => b.Input(key, label, FactorValue(package, factor), format, FactorText(package, factor, format), reference, note: FlagNote(package, factor), cells: cells);

    private static string FactorRow(ExplanationBuilder b, string key, string label, double? value, SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactor factor, RegulationReference reference, IReadOnlyList<string> cells, string prefix = "", ExplanationFormat format = ExplanationFormat.Percent)
        => b.Input(key, label, value, format, prefix + FactorText(package, factor, format), reference, note: FlagNote(package, factor), cells: cells);

    private static string FactorByKey(ExplanationBuilder b, string key, string label, SamCalculationPackage package, MimeNo.Engine.Canada.CanadaFactorBook book, string factorKey, RegulationReference reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
    {
        // A factor the book holds is shown through its factor object, with the frozen record still
        // taking precedence for value and source; a key the book lacks is read from the frozen
        // record alone, and a key in neither shows as not used.
        var overlay = book.Used.FirstOrDefault(x => string.Equals(x.Key, factorKey, StringComparison.OrdinalIgnoreCase));
        return overlay != null
            ? Factor(b, key, label, package, overlay, reference, format, cells)
            : UsedFactor(b, key, label, package, factorKey, reference, format, cells);
    }

    /// <summary>A factor the run applied, by its key, from the frozen record alone: same applied value and
    /// source text as <see cref="Factor(ExplanationBuilder,string,string,SamCalculationPackage,MimeNo.Engine.Canada.CanadaFactor,RegulationReference,ExplanationFormat,IReadOnlyList{string}?)"/>, for a key the factor book holds no factor object for.</summary>
    private static string UsedFactor(ExplanationBuilder b, string key, string label, SamCalculationPackage package, string factorKey, RegulationReference reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
    {
        var used = Used(package, factorKey);
        return used is null
            ? b.NotApplicable(key, label, $"Factor {factorKey} is not used by this run.", format, reference, cells)
            : b.Input(key, label, used.Applied, format, UsedSource(used, format), reference, note: used.Overridden ? string.Empty : FlagNote(used.Citation), cells: cells);
    }

    /// <summary>
    /// A square root of summed squares: each part floored at zero and squared, plus twice each pair's
    /// correlation input times the two floored parts.
    /// </summary>
    private static string Correlated(ExplanationBuilder b, string key, string label, double value, IReadOnlyList<string> parts, IReadOnlyList<(int, int, string)> pairs, string formula, string fallback, RegulationReference reference, IReadOnlyList<string>? cells = null, string note = "")
    {
        var all = new List<string>(parts);
        var squares = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            squares.Add($"MAX(0,{{{i}}})^2");
        }
        // Pair correlations are numbered after the parts, so the placeholder index keeps counting
        // from the number of parts and rises by one per pair, in the order the pairs are given.
        var at = parts.Count;
        foreach (var (i, j, pair) in pairs)
        {
            all.Add(pair);
            squares.Add($"2*{{{at++}}}*MAX(0,{{{i}}})*MAX(0,{{{j}}})");
        }
        // The outer MAX(0, …) keeps the square root defined when a negative correlation makes the
        // sum below zero.
        var overline = squares.Count == 0 ? "0" : "SQRT(MAX(0," + string.Join("+", squares) + "))";
        // The overline names each part by its index and each pair's correlation by an index after
        // all the parts, so with parts A, B and one pair (0,1,ρ) it reads
        // SQRT(MAX(0,MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))); with no parts and no
        // pairs it is the literal 0.
        return CanadaExplainerSupport.Derive(b, key, label, value, overline, all, formula, fallback, format: ExplanationFormat.Amount, reference: reference, cells: cells, note: note);
    }

    private static string PlusFloored(int count) => count == 0 ? "0" : string.Join("+", Enumerable.Range(0, count).Select(i => "MAX(0,{" + i.ToString(CanadaExplainerSupport.Inv) + "})"));

    /// <summary>
    /// A number as the rows that sum to it: one input saying no row carries an amount when none does, one
    /// input naming the count when there are more rows than <paramref name="limit"/>, otherwise one input per
    /// non-zero row and their sum.
    /// </summary>
    private static string Total<T>(ExplanationBuilder b, string key, string label, double total, IEnumerable<T> rows, Func<T, double> value, Func<T, string> rowLabel, string what, RegulationReference reference, IReadOnlyList<string>? cells = null, string note = "", int limit = 30, ExplanationFormat format = ExplanationFormat.Amount)
    {
        // Rows within 1e-12 of zero count as carrying nothing, so rounding noise neither adds an
        // input row nor lifts the count towards the limit.
        var active = rows.Where(x => Math.Abs(value(x)) > 1e-12).ToList();
        if (active.Count == 0)
        {
            return b.Input(key, label, total, format, "No row carries an amount: 0 (" + what + ")", reference, note: note, cells: cells);
        }
        // Past the limit the total is shown as one input naming the row count, so a long list does
        // not flood the section; at or below it each non-zero row gets its own input and the total
        // is derived as their sum.
        if (active.Count > limit)
        {
            return b.Input(key, label, total, format, $"Σ over {active.Count} rows: {what}", reference, note: note, cells: cells);
        }
        var contributions = new List<string>();
        for (var i = 0; i < active.Count; i++)
        {
            // Row keys are numbered by position among the non-zero rows only, so a zero row leaves
            // no gap in the r0, r1, … sequence.
            contributions.Add(b.Input($"{key}.r{i}", CanadaExplainerSupport.Clip(label + " — " + rowLabel(active[i]), 90), value(active[i]), format, what, reference));
        }
        return CanadaExplainerSupport.Derive(b, key, label, total, CanadaExplainerSupport.Plus(contributions.Count), contributions, "Σ over the rows: " + what, "Σ over the rows: " + what, format, reference, cells, note);
    }

    /// <summary>One note per cell that belongs to a part of the model this entity does not calculate.</summary>
    private static void NotApplicable(ExplanationBuilder b, string prefix, string reason, params (string Key, string Label, ExplanationFormat Format)[] cells)
    {
        foreach (var (key, label, format) in cells)
        {
            b.NotApplicable(prefix + key, label, reason, format, cells: new[] { key });
        }
    }

    /// <summary>Covers the type's remaining cells with "Not calculated" rows.</summary>
    private static void Cover(ExplanationBuilder b, Type type)
    {
        if (!Cells.TryGetValue(type, out var all))
        {
            return;
        }
        // Only cells not already placed by the section get a "Not calculated" row, so every
        // declared cell of the type resolves to some row; nothing is added when all are covered.
        var extra = all.Where(k => b.Section.FindByCell(k) is null).ToList();
        if (extra.Count == 0)
        {
            return;
        }
        b.Group("Other values");
        foreach (var key in extra)
        {
            b.NotApplicable("sam.other." + key, key, "Not calculated for this row.", ExplanationFormat.Amount, cells: new[] { key });
        }
    }

    /// <summary>An item SAM has no row for (dropped from the run, or outside the SAM scope) — the section says
    /// so rather than showing calculated values.</summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // A run that did calculate but has no row for the item is told apart from a run that never
        // calculated, whose status text gives the reason.
        var reason = Package(ctx).Summary.Calculated
            ? "SAM has no row for this item (zero amount or outside the SAM scope)."
            : "SAM was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(reason);
        b.Group("SAM " + what + " " + id);
        b.NotApplicable("sam.missing", "SAM result", reason, ExplanationFormat.Amount);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    /// <summary>
    /// A Canada component the summary has no cell for: its group, its amount and the note it carries.
    /// </summary>
    private static ExplanationSection ComponentSection(CanadaComponentResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"SAM component: {row.Component} ({row.Group}).");
        b.Group(CanadaExplainerSupport.Clip(row.Group, 80), row.Note);
        // The group stands in as the source text when the component carries no note.
        var amount = b.Input("sam.component", CanadaExplainerSupport.Clip(row.Component, 60), row.Amount, ExplanationFormat.Amount, string.IsNullOrWhiteSpace(row.Note) ? row.Group : row.Note, Regulation.Sam.Scr, cells: new[] { "Amount" });
        b.Headline(amount);
        return b.Build();
    }

    private static string IssueText(CanadaCoverageIssue issue)
        => $"{issue.Severity} — {issue.Area}{(string.IsNullOrWhiteSpace(issue.ItemId) ? string.Empty : " " + issue.ItemId)}: {issue.Message}";

    private static SamMarketRiskResult? MarketRow(SamCalculationPackage package, string risk, string sub, string scenario = "")
        => package.MarketRisks.FirstOrDefault(x => x.Risk == risk && x.SubRisk == sub && (scenario.Length == 0 || x.Scenario == scenario));
}
