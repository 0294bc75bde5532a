/*
 * Explains LAGIC results: a cell request on a result row, or an item request by kind and id,
 * becomes an explanation section. Cell requests pass only when the row type's catalog in Cells
 * lists the key and LAGIC is on. Item rows are routed back through ExplanationRegistry to the item
 * overload, which finds the item by trimmed, case-insensitive id, or builds a not-applicable
 * section through Missing. Components and capital lines first look for their trace in the summary
 * section, which is built once per context and cached. The helpers record factors with their
 * sources and lay out the equity-fall and correlated-aggregation arithmetic as derivations built
 * from referenced cells.
 */
using MimeNo.Models;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Australia;
using ExplanationStatus = MimeNo.Models.ExplanationStatus;
using ExplanationFormat = MimeNo.Models.ExplanationFormat;
using ExplanationValueFormatter = MimeNo.Models.ExplanationValueFormatter;

namespace MimeNo.Engine.Explanations;

/// <summary>LAGIC explanations, cell by cell and item by item: the per-item
/// charges, the stress factors and their correlated aggregation, and the
/// summary's components and capital lines.</summary>
public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    private const string Regime = "LAGIC";

    public string RegimeKey => Regime;

    /// <summary>Single authority for this regime's aggregation cells.</summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Bad arguments give null here rather than an exception, unlike the item overload, which
        // throws on a null context.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null) return null;
        // The row's runtime type must have a catalog entry, and the key must appear in it ignoring
        // case; otherwise the cell is not explained here.
        if (!Cells.TryGetValue(row.GetType(), out var keys)
            || !keys.Contains(key, StringComparer.OrdinalIgnoreCase)
            || !context.LagicOn) return null;
        var package = Package(context);
        // A local copy, because WithCellTrace may redirect it to a summary cell key or to
        // "Amount".
        var cellKey = key;

        // Each item charge row is explained as its line item, so a cell on it resolves inside the
        // same section the item overload builds; liability rows split by IsOther into ordinary and
        // other liabilities.
        ExplanationSection? section = row switch
        {
            LagicSummary => SummarySection(context),
            LagicAssetChargeResult a => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, a.AssetId, context),
            LagicLiabilityChargeResult l => ExplanationRegistry.ExplainItemSection(
                Regime, IsOther(l) ? LineItemKind.OtherLiability : LineItemKind.Liability, l.LiabilityId, context),
            LagicDerivativeChargeResult d => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, d.DerivativeId, context),
            LagicSftChargeResult s => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, s.TransactionId, context),
            LagicFundResult f => FundSection(f, context),
            LagicStressResult st => StressSection(st, context),
            LagicClassResult c => ClassSection(c, context),
            LagicCurrencyPositionResult cp => CurrencyPositionSection(cp, context),
            LagicConcentrationResult ct => ConcentrationSection(ct, context),

            // Components and capital lines: the summary's trace when it has one,
            // otherwise the line's own amount.
            CanadaComponentResult comp when package.Components.Contains(comp)
                => WithCellTrace($"Component:{comp.ComponentId}", () => ComponentSection(comp, context), context, ref cellKey),
            CanadaCapitalLineResult line when package.CapitalLines.Contains(line)
                => WithCellTrace($"Capital:{line.LineId}",
                    () => CanadaExplainerSupport.CapitalLineSection(Regime, Title, line, context.ReportingCurrency, Refs(context).CapitalBase),
                    context, ref cellKey),
            _ => null
        };
        // Null when no section was chosen or the section has no entry for the (possibly
        // redirected) cell key.
        var hit = section?.FindByCell(cellKey);
        return hit is null ? null : new CellExplanation(hit, section!);
    }

    /// <summary>
    /// Prefers the summary's trace for summaryKey: if the summary has that cell, cellKey becomes
    /// summaryKey and the summary is returned; otherwise cellKey becomes "Amount" and the detail
    /// section is built, so the caller's FindByCell looks for the right key in either case.
    /// </summary>
    private static ExplanationSection WithCellTrace(string summaryKey, Func<ExplanationSection> detail, ExplanationContext context, ref string cellKey)
    {
        var summary = SummarySection(context);
        cellKey = summaryKey;
        if (summary.FindByCell(summaryKey) is not null) return summary;
        cellKey = "Amount";
        return detail();
    }

    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.LagicOn) return null;
        // A null id becomes empty and surrounding spaces are dropped, so " A1 " finds an item
        // stored as "a1" via Same.
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        // The first matching row wins; for liabilities the IsOther test keeps ordinary and other
        // liabilities apart even when their ids match.
        return kind switch
        {
            LineItemKind.Asset => package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId)) is { } a ? AssetSection(a, context) : Missing("asset", itemId, context),
            LineItemKind.Liability => package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId)) is { } l ? LiabilitySection(l, context) : Missing("liability", itemId, context),
            LineItemKind.OtherLiability => package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId)) is { } o ? OtherLiabilitySection(o, context) : Missing("other liability", itemId, context),
            LineItemKind.Derivative => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId)) is { } d ? DerivativeSection(d, context) : Missing("derivative", itemId, context),
            LineItemKind.Sft => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId)) is { } s ? FinancingSection(s, context) : Missing("financing transaction", itemId, context),
            _ => null
        };
    }

    private static string Title => ExplanationRegistry.RegimeTitle(Regime);
    /// <summary>
    /// With no LAGIC results an empty package stands in, so every lookup finds nothing and items
    /// fall through to Missing.
    /// </summary>
    private static LagicCalculationPackage Package(ExplanationContext ctx) => ctx.Results.Lagic ?? new LagicCalculationPackage();
    /// <summary>
    /// Built afresh on each call from the run's overrides, or from an empty list when the run has
    /// no LAGIC inputs.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) => new(Regime, ctx.Run.Lagic?.FactorOverrides ?? []);
    private static LagicInputs Inputs(ExplanationContext ctx) => ctx.Run.Lagic ?? new LagicInputs();
    /// <summary>
    /// Exact, case-sensitive comparison with "Life"; any other company type selects the non-life
    /// citations.
    /// </summary>
    private static bool IsLife(ExplanationContext ctx) => Package(ctx).Summary.CompanyType == "Life";
    private static Regulation.Lagic.Citations Refs(ExplanationContext ctx) => Regulation.Lagic.For(IsLife(ctx));

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) =>
        new(Regime, Title, ctx.ReportingCurrency);

    /// <summary>
    /// Trims both sides and ignores case; two nulls compare equal, but null and "" do not.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool IsOther(LagicLiabilityChargeResult x) => x.LiabilityKind == "Other liability";

    private static string Standard(bool life) => life ? "LPS" : "GPS";

    /// <summary>
    /// Scales a fraction to percent with at most two decimals, in the invariant culture: 0.0525
    /// gives "5.25%".
    /// </summary>
    private static string Pc(double value) => (value * 100d).ToString("0.##", CanadaExplainerSupport.Inv) + "%";
    private static string RatioText(double? value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Ratio);
    /// <summary>
    /// A blank grade shows as an em dash instead of going to the catalog.
    /// </summary>
    private static string GradeText(string? grade) => string.IsNullOrWhiteSpace(grade) ? "—" : LagicItemCatalog.GradeDisplay(grade);
    private static string MetText(bool? met, string notAssessed = "Not assessed") =>
        met is null ? notAssessed : met.Value ? "Met" : "Not met";

    private static CanadaFactorUsed? Used(LagicCalculationPackage package, string key) =>
        package.Factors.FirstOrDefault(x => string.Equals(x.FactorKey, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An overridden factor names the override source and the built-in value; a factor cited from
    /// the LAGIC tab keeps that citation plus its key; otherwise it is labelled built-in with its
    /// citation.
    /// </summary>
    private static string UsedSource(CanadaFactorUsed used, ExplanationFormat format) => used.Overridden
        ? $"{used.Source}; built-in {ExplanationValueFormatter.Format(used.BuiltIn, format)}"
        : used.Citation.StartsWith("LAGIC tab", StringComparison.Ordinal) ? $"{used.Citation} ({used.FactorKey})" : $"Built-in {used.FactorKey} ({used.Citation})";

    /// <summary>
    /// The value applied in the run, when the package recorded one for this key, takes precedence
    /// over the book's value.
    /// </summary>
    private static double FactorValue(LagicCalculationPackage package, CanadaFactor factor) => Used(package, factor.Key)?.Applied ?? factor.Value;

    /// <summary>
    /// Prefers the package's record of the factor; only without one does it fall back on the book
    /// factor's own override flag and source.
    /// </summary>
    private static string FactorText(LagicCalculationPackage package, CanadaFactor factor, ExplanationFormat format = ExplanationFormat.Percent) =>
        Used(package, factor.Key) is { } used ? UsedSource(used, format)
        : factor.Overridden ? $"{factor.Source}; built-in {ExplanationValueFormatter.Format(factor.BuiltIn, format)}"
        : $"Built-in {factor.Key} ({factor.Citation})";

    /// <summary>
    /// Records the factor as an input cell whose value and source text agree with FactorValue and
    /// FactorText.
    /// </summary>
    private static string Factor(ExplanationBuilder b, string key, string label, LagicCalculationPackage package,
        CanadaFactor factor, RegulationReference reference,
        ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null) =>
        b.Input(key, label, FactorValue(package, factor), format, FactorText(package, factor, format), reference, cells: cells);

    /// <summary>Resolves by factor key (used by derived factors that are not a
    /// CanadaFactorBook property, e.g. the gross-up scenario factors).</summary>
    private static string FactorByKey(ExplanationBuilder b, string key, string label, LagicCalculationPackage package,
        CanadaFactorBook book, string factorKey, RegulationReference reference,
        ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null) =>
        book.Used.FirstOrDefault(x => string.Equals(x.Key, factorKey, StringComparison.OrdinalIgnoreCase)) is { } factor
            ? Factor(b, key, label, package, factor, reference, format, cells)
            : Used(package, factorKey) is { } used
                ? b.Input(key, label, used.Applied, format, UsedSource(used, format), reference, cells: cells)
                : b.NotApplicable(key, label, $"Factor {factorKey} is not used by this run.", format, reference, cells);

    /// <summary>The dividend yield of the S&amp;P/ASX 200: the entered item when
    /// no factor was applied for it, otherwise the factor.</summary>
    private static string DividendYield(ExplanationBuilder b, string key, LagicCalculationPackage package, CanadaFactorBook book,
        LagicInputs inputs, bool life, RegulationReference reference) =>
        Used(package, "Asset.Equity.Asx200DividendYield") is not { }
            && inputs.Item("Asx200DividendYield") is { } tab
            ? b.Input(key, "Dividend yield of the S&P/ASX 200",
                tab, ExplanationFormat.Percent, "LAGIC tab, Items, Asx200DividendYield", reference)
            : Factor(b, key, "Dividend yield of the S&P/ASX 200", package,
                LagicFactors.Asx200DividendYield(book, life), reference);

    /// <summary>
    /// Recomputes the fall: d is the applied yield factor, else the entered item, else the book
    /// value, floored at zero. Only the out parameter of EquityFall is used here, and an applied
    /// increase replaces it. With d = 0.04 and Δ = 0.02 the fall is 0.02 ÷ 0.06 ≈ 0.333.
    /// </summary>
    private static double EquityFallValue(LagicCalculationPackage package, CanadaFactorBook book, LagicInputs inputs, bool life, bool listed)
    {
        var d = Math.Max(0d, Used(package, "Asset.Equity.Asx200DividendYield")?.Applied
            ?? inputs.Item("Asx200DividendYield")
            ?? LagicFactors.Asx200DividendYield(book, life).Value);
        LagicFactors.EquityFall(book, life, 0.035, listed, out var builtInDelta);
        var delta = Used(package, listed ? "Asset.Equity.ListedYieldIncrease" : "Asset.Equity.OtherYieldIncrease")?.Applied ?? builtInDelta;
        // A zero or negative denominator would divide by zero or flip the sign, so anything at or
        // below 1e-12 yields 0.
        return d + delta > 1e-12 ? delta / (d + delta) : 0d;
    }

    /// <summary>The equity fall: d → the dividend-yield increase Δ → fall =
    /// Δ ÷ (d + Δ).</summary>
    private static string EquityFallStep(ExplanationBuilder b, string prefix, double? fall, bool listed, LagicCalculationPackage package,
        CanadaFactorBook book, LagicInputs inputs, bool life, RegulationReference reference, IReadOnlyList<string> cells)
    {
        // The d cell follows the same precedence as DividendYield: the entered item only when no
        // yield factor was applied.
        var dCell = DividendYield(b, prefix + "d", package, book, inputs, life, reference);
        LagicFactors.EquityFall(book, life, 0.035, listed, out _);
        var deltaCell = FactorByKey(b, prefix + "delta", listed ? "Dividend yield increase (listed)" : "Dividend yield increase (unlisted and other)",
            package, book, listed ? "Asset.Equity.ListedYieldIncrease" : "Asset.Equity.OtherYieldIncrease", reference);
        // The formula takes MAX(0, d) the same way EquityFallValue does, so the shown arithmetic
        // matches the computed fall.
        return CanadaExplainerSupport.Derive(b, prefix + "fall",
            listed ? "Listed equity fall" : "Equity fall (unlisted and other)", fall,
            "{1}/(MAX(0,{0})+{1})", new[] { dCell, deltaCell }, "Δ ÷ (d + Δ) = 1 − d ÷ (d + Δ)",
            "Fall in the equity value", ExplanationFormat.Percent, reference, cells);
    }

    // One correlation factor cell per pair of asset stresses.
    private static List<string> CorrelationSteps(ExplanationBuilder b, string prefix, LagicCalculationPackage package,
        CanadaFactorBook book, bool life, RegulationReference reference)
    {
        LagicFactors.AssetCorrelation(book, life); // builds and registers the used set
        var names = LagicFactors.StressNames;
        // One cell for each position k in AssetPairs, keyed prefix plus the two stress indices;
        // the factor key joins the two CorrelationKeys entries.
        return [.. AssetPairs.Select(p => FactorByKey(b, $"{prefix}{p.Item1}{p.Item2}",
            $"Correlation {names[p.Item1].ToLowerInvariant()} – {names[p.Item2].ToLowerInvariant()}", package, book,
            $"Asset.Correlation.{CorrelationKeys[p.Item1]}.{CorrelationKeys[p.Item2]}", reference,
            ExplanationFormat.Factor))];
    }

    /// <summary>
    /// One sign per name in StressNames: the sign of the first aggregation-used result with that
    /// name, or +1 when there is none.
    /// </summary>
    private static int[] Signs(IReadOnlyList<LagicStressResult> stresses) =>
        [.. LagicFactors.StressNames.Select(n =>
            stresses.FirstOrDefault(x => x.Stress == n && x.UsedInAggregation)?.Sign ?? 1)];

    /// <summary>The charge of one named stress as the aggregation uses it,
    /// with the direction it takes.</summary>
    private static string UsedStress(ExplanationBuilder b, string key, string label, IReadOnlyList<LagicStressResult> stresses,
        string name, RegulationReference reference, IReadOnlyList<string>? cells = null)
    {
        // Every aggregation-used row with this name counts, so the input is the sum of their
        // charges, and 0 with "No stress result" when there are none.
        var used = stresses.Where(x => x.Stress == name && x.UsedInAggregation).ToList();
        // Blank directions are dropped and duplicates collapse before being joined with " / ".
        var directions = used.Select(x => x.Direction).Where(x => x.Length > 0).Distinct().ToList();
        var source = used.Count == 0
            ? "No stress result"
            : directions.Count > 0
                ? $"The direction the aggregation uses: {string.Join(" / ", directions)} (Stresses table)"
                : "Stresses table";
        return b.Input(key, label, used.Sum(x => x.Charge), ExplanationFormat.Amount, source, reference, cells: cells);
    }

    /// <summary>The additive/liquidity combination, shown as its arithmetic with
    /// every value as a chase-able cell.</summary>
    private static string Aggregate(ExplanationBuilder b, string key, string label, double value,
        IReadOnlyList<string> used, int[] signs, IReadOnlyList<string> rho, string fallbackSource,
        RegulationReference reference, IReadOnlyList<string> cells, string note)
    {
        // Order fixes the placeholders: used must hold the six stresses at 0–5 and the default at
        // 6, and the pair factor at position k in rho becomes {7 + k}.
        var refs = new List<string>(used);
        refs.AddRange(rho);
        // Doubled braces escape in the interpolation, producing "{0}^2+…+{5}^2" as placeholders
        // for Derive.
        var squares = string.Join("+", Enumerable.Range(0, 6).Select(i => $"{{{i}}}^2"));
        // When a pair's two signs differ the product gets a leading minus inside MAX(0, …): with
        // signs −1 and +1 the term becomes MAX(0,-{7}*{0}*{1}), so that pair adds nothing unless
        // the product turns positive.
        var crosses = string.Join("+", AssetPairs.Select((p, k) =>
            $"MAX(0,{(signs[p.Item1] * signs[p.Item2] < 0 ? "-" : string.Empty)}{{{7 + k}}}*{{{p.Item1}}}*{{{p.Item2}}})"));
        return CanadaExplainerSupport.Derive(b, key, label, value, $"{{6}}+SQRT({squares}+2*({crosses}))",
            refs, "Default + √(ΣΣ max(0, ρ × A × A × s × s)) over the other six stresses; s = −1 for rate rises and AUD appreciation, +1 otherwise",
            fallbackSource, ExplanationFormat.Amount, reference, cells, note);
    }

    /// <summary>
    /// Keeps letters only, so a stress named "Equity (listed)" maps to
    /// "Component:StressEquitylisted".
    /// </summary>
    private static string StressComponent(string name) => "Component:Stress" + new string(name.Where(char.IsLetter).ToArray());

    /// <summary>
    /// Each entry gets the key prefix + name and references the bare name as its cell, so lookups
    /// by cell key find it.
    /// </summary>
    private static void NotApplicable(ExplanationBuilder b, string prefix, string reason, params (string Key, string Label, ExplanationFormat Format)[] cells)
    {
        foreach (var (keyName, label, format) in cells)
        {
            b.NotApplicable(prefix + keyName, label, reason, format, cells: [keyName]);
        }
    }

    /// <summary>Catalog cells the body does not cover explicitly still get
    /// an honest trace so every value of the row is chase-able.</summary>
    private static void Cover(ExplanationBuilder b, Type type)
    {
        // Row types without a catalog entry get nothing added.
        if (!Cells.TryGetValue(type, out var catalog)) return;
        var missed = catalog.Where(k => b.Section.FindByCell(k) is null).ToList();
        // Returns before adding a group so that no empty "Other values" heading appears.
        if (missed.Count == 0) return;
        b.Group("Other values", "");
        foreach (var k in missed)
        {
            b.NotApplicable("lagic.other." + k, k, "Not calculated for this row.", ExplanationFormat.Amount, cells: [k]);
        }
    }

    /// <summary>When LAGIC is not calculated or an item is outside LAGIC's scope,
    /// the item still gets a readable not-applicable section.</summary>
    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // A calculated run means the item simply has no row; otherwise the summary's status text
        // explains why nothing ran.
        var why = Package(ctx).Summary.Calculated
            ? "LAGIC has no row for this item (zero amount or outside the LAGIC scope)."
            : "LAGIC was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(why);
        b.Group($"LAGIC {what} {id}", "");
        b.NotApplicable("lagic.missing", "LAGIC result", why, ExplanationFormat.Amount);
        // Built with NotApplicable status, so callers see this as a section rather than null.
        return b.Build(ExplanationStatus.NotApplicable);
    }

    private static ExplanationSection ComponentSection(CanadaComponentResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        b.Summary($"LAGIC component: {row.Component} ({row.Group}).");
        // The group label is clipped to 80 characters and the component label to 60; the note
        // doubles as the group description.
        b.Group(CanadaExplainerSupport.Clip(row.Group, 80), row.Note);
        // The source is the note when there is one, otherwise the group name; the entry answers
        // the "Amount" cell that WithCellTrace falls back to.
        var amount = b.Input("lagic.component", CanadaExplainerSupport.Clip(row.Component, 60), row.Amount, ExplanationFormat.Amount,
            string.IsNullOrWhiteSpace(row.Note) ? row.Group : row.Note, Refs(ctx).Pca, cells: ["Amount"]);
        b.Headline(amount);
        return b.Build(null);
    }

    /// <summary>
    /// Cached in the context under "LAGIC|summary", so repeated cell requests and every
    /// WithCellTrace call reuse one summary build.
    /// </summary>
    private static ExplanationSection SummarySection(ExplanationContext ctx) =>
        ctx.GetOrAdd<ExplanationSection>("LAGIC|summary", () => BuildSummary(ctx));
}
