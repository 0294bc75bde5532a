/*
 * Builds stepwise explanations of HKRBC results, either for one cell of a result row or for one
 * input item looked up by kind and id in the run's calculation package. Cell requests are accepted
 * only for row types and keys registered in Cells, and only while HKRBC is on. They are then
 * routed by row type: item rows go back through ExplanationRegistry to the item overload below,
 * and the other rows get their own sections. Component and capital lines prefer a matching step in
 * the summary section over a section of their own. The factor helpers show the value this run
 * recorded as applied ahead of the book value, and they add a flag note where an unoverridden
 * value rests on a reading of the rule.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Cell and item explanations for Cap. 41R (HKRBC): the component and capital
/// lines, the per-item charges, and the part, market, life, line, catastrophe
/// and currency-position sections.
/// </summary>
public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    private const string Regime = "HKRBC";

    /// <inheritdoc />
    public string RegimeKey => Regime;

    /// <inheritdoc />
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Bad input returns null here, while the item overload throws on a null context.
        if (row == null || string.IsNullOrWhiteSpace(key) || context == null) { return null; }
        // Cells maps each row type to the keys it can explain, and the key test is
        // case-insensitive.
        if (!Cells.TryGetValue(row.GetType(), out var cells)
            || !cells.Contains(key, StringComparer.OrdinalIgnoreCase)) { return null; }
        if (!context.HkRbcOn) { return null; }
        // With no HKRBC results this is an empty package, so the Contains checks on component and
        // capital rows below simply fail.
        var package = Package(context);
        // The local function within may rewrite this key before the lookup at the end.
        var cellKey = key;

        // The guarded liability arm must stay above the unguarded one, or other liabilities would
        // be routed as ordinary liabilities. Component and capital rows are matched only when they
        // belong to this run's package.
        ExplanationSection? section = row switch
        {
            HkRbcSummary => SummarySection(context),
            HkRbcAssetChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, x.AssetId, context),
            HkRbcLiabilityChargeResult x when !IsOther(x) => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Liability, x.LiabilityId, context),
            HkRbcLiabilityChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.OtherLiability, x.LiabilityId, context),
            HkRbcDerivativeChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, x.DerivativeId, context),
            HkRbcSftChargeResult x => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, x.TransactionId, context),
            HkRbcPartResult x => PartSection(x, context),
            HkRbcMarketRiskResult x => MarketRiskSection(x, context),
            HkRbcLifeRiskResult x => ExplainLifeRisk(context, x),
            HkRbcLineResult x => LineSection(x, context),
            HkRbcCatastropheResult x => CatastropheSection(x, context),
            HkRbcCurrencyPositionResult x => CurrencyPositionSection(x, context),
            CanadaComponentResult x when package.Components.Contains(x) => within("Component:" + x.ComponentId, () => ComponentSection(x, context)),
            CanadaCapitalLineResult x when package.CapitalLines.Contains(x) => within("Capital:" + x.LineId, () => CanadaExplainerSupport.CapitalLineSection(Regime, Title, x, context.ReportingCurrency,
                    Regulation.HkRbc.CapitalBase)),
            _ => null
        };

        // If the summary already holds a step tagged summaryKey (for example "Component:" plus the
        // id), the summary section is returned and searched with that key. Otherwise the key falls
        // back to "Amount", which is the tag the row's own headline step carries.
        ExplanationSection within(string summaryKey, Func<ExplanationSection> own)
        {
            var summary = SummarySection(context);
            cellKey = summaryKey;
            if (summary.FindByCell(cellKey) != null) { return summary; }
            cellKey = "Amount";
            return own();
        }
        var step = section?.FindByCell(cellKey);
        // The section is non-null whenever a step was found, which is why the null-forgiving
        // operator holds here.
        return step == null ? null : new CellExplanation(step, section!);
    }

    /// <inheritdoc />
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.HkRbcOn) { return null; }
        // A null id becomes empty, and Same trims and ignores case, so " a1 " matches "A1".
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        // The first matching item wins when ids repeat. A kind with no matching item yields a
        // Missing section rather than null, and an unlisted kind yields null.
        return kind switch
        {
            LineItemKind.Asset => package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId)) is { } a ? AssetSection(a, context) : Missing("asset", itemId, context),
            LineItemKind.Liability => package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId)) is { } li ? LiabilitySection(li, context) : Missing("liability", itemId, context),
            LineItemKind.OtherLiability => package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId)) is { } li ? OtherLiabilitySection(li, context) : Missing("other liability", itemId, context),
            LineItemKind.Derivative => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId)) is { } d ? DerivativeSection(d, context) : Missing("derivative", itemId, context),
            LineItemKind.Sft => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId)) is { } f ? FinancingSection(f, context) : Missing("financing transaction", itemId, context),
            _ => null
        };
    }

    private static string Title => ExplanationRegistry.RegimeTitle(Regime);
    /// <summary>
    /// A new book is built on each call, from the override list or from an empty list when there
    /// are no HKRBC inputs.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) => new(Regime, ctx.Run.HkRbc?.FactorOverrides ?? new List<CanadaFactorOverrideInput>());
    private static HkRbcCalculationPackage Package(ExplanationContext ctx) => ctx.Results.HkRbc ?? new();
    private static HkRbcInputs Inputs(ExplanationContext ctx) => ctx.Run.HkRbc ?? new();
    /// <summary>
    /// Any RulesBasis other than exactly "2026", null included, reads as the "2024" basis.
    /// </summary>
    private static string Basis(ExplanationContext ctx) => Package(ctx).Summary.RulesBasis == "2026" ? "2026" : "2024";
    private static bool Amended(ExplanationContext ctx) => Basis(ctx) == "2026";
    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) => new(Regime, Title, ctx.ReportingCurrency);
    /// <summary>
    /// Two nulls count as the same, and so do two ids that differ only in outer spaces or case.
    /// </summary>
    private static bool Same(string left, string right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This is an exact, case-sensitive match on the kind text.
    /// </summary>
    private static bool IsOther(HkRbcLiabilityChargeResult x) =>
        x.LiabilityKind == "Other liability";

    // ------------------------------------------------------------------ text

    private static string Pc(double value) => (value * 100d).ToString("0.##", CanadaExplainerSupport.Inv) + "%";
    private static string RatioText(double? value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Ratio);
    /// <summary>
    /// A blank band shows as a dash instead of going through the catalog.
    /// </summary>
    private static string BandText(string? band) => string.IsNullOrWhiteSpace(band) ? "—" : HkRbcItemCatalog.BandDisplay(band!);
    private static string MetText(bool met) => met ? "Met" : "Not met";
    private static string YesNo(bool value) => value ? "Yes" : "No";
    /// <summary>
    /// Any type other than General or Composite, null included, reads as a long-term insurer.
    /// </summary>
    private static string Kind(string companyType) => companyType switch
    {
        "General" => "general insurer",
        "Composite" => "composite insurer",
        _ => "long-term insurer"
    };
    private static string PartText(string part) => HkRbcItemCatalog.IsRestricted(part) ? "the restricted capital component " + part : "the rest of the business";
    internal static string FlagKind(string citation) => HkRbcFactors.FlagKind(citation);
    /// <summary>
    /// Kinds that start with "value " get the plural on that first word ("value X" becomes "values
    /// X"); any other kind just gains an "s".
    /// </summary>
    private static string Plural(string kind) => kind.StartsWith("value ", StringComparison.Ordinal) ? "values " + kind[6..] : kind + "s";

    /// <summary>
    /// This is empty when the citation carries no flag kind.
    /// </summary>
    private static string FlagNote(string citation) =>
        FlagKind(citation) is { Length: > 0 } kind
            ? "Flagged as a " + kind + ": the value rests on a reading of Cap. 41R; replace it on the HKRBC tab (Factor Overrides) if the insurer reads the rule otherwise."
            : string.Empty;

    private static string FlagNote(HkRbcCalculationPackage package, CanadaFactor factor)
    {
        var used = Used(package, factor.Key);
        // The ?? binds before ?:, so the recorded entry's override state wins over the book's. An
        // overridden value gets no note.
        return used?.Overridden ?? factor.Overridden
            ? string.Empty
            : FlagNote(used?.Citation ?? factor.Citation);
    }

    private static string FactorsNote(HkRbcCalculationPackage package, IReadOnlyList<string> prefixes, string what)
    {
        // This collects the distinct flag kinds of unoverridden applied factors whose keys start
        // with any of the prefixes (ignoring case), then joins them with "and".
        var kinds = package.Factors
            .Where(x => !x.Overridden && prefixes.Any(p => x.FactorKey.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(x => FlagKind(x.Citation)).Where(x => x.Length > 0).Distinct().ToList();
        return kinds.Count == 0
            ? string.Empty
            : $"Flagged: {what} use {string.Join(" and ", kinds.Select(Plural))} (see Factors used): a reading of Cap. 41R; replace them on the HKRBC tab (Factor Overrides) where the insurer reads the rule otherwise.";
    }

    private static CanadaFactorUsed? Used(HkRbcCalculationPackage package, string key) => package.Factors.FirstOrDefault(x => string.Equals(x.FactorKey, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An overridden value names its source and also shows the built-in value for comparison.
    /// </summary>
    private static string UsedSource(CanadaFactorUsed used, ExplanationFormat format) => used.Overridden
        ? used.Source + "; built-in " + ExplanationValueFormatter.Format(used.BuiltIn, format)
        : $"Built-in {used.FactorKey} ({used.Citation})";

    /// <summary>
    /// The value this run applied takes precedence over the book's value.
    /// </summary>
    private static double FactorValue(HkRbcCalculationPackage package, CanadaFactor factor) => Used(package, factor.Key)?.Applied ?? factor.Value;

    private static string FactorText(HkRbcCalculationPackage package, CanadaFactor factor, ExplanationFormat format = ExplanationFormat.Percent)
    {
        var used = Used(package, factor.Key);
        // The wording matches UsedSource, but when the package has no record it falls back to the
        // book factor's own override state.
        return used != null ? UsedSource(used, format) : factor.Overridden ? factor.Source + "; built-in " + ExplanationValueFormatter.Format(factor.BuiltIn, format) : $"Built-in {factor.Key} ({factor.Citation})";
    }

    private static string Factor(ExplanationBuilder b, string key, string label, HkRbcCalculationPackage package, CanadaFactor factor, RegulationReference? reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null) =>
        b.Input(key, label, FactorValue(package, factor), format, FactorText(package, factor, format), reference, null, FlagNote(package, factor), null, cells);

    /// <summary>
    /// Unlike Factor, the caller supplies the shown value, and an optional prefix goes in front of
    /// the source text.
    /// </summary>
    private static string FactorRow(ExplanationBuilder b, string key, string label, double? value, HkRbcCalculationPackage package, CanadaFactor factor, RegulationReference? reference, IReadOnlyList<string> cells, string prefix = "", ExplanationFormat format = ExplanationFormat.Percent) =>
        b.Input(key, label, value, format, prefix + FactorText(package, factor, format), reference, null, FlagNote(package, factor), null, cells);

    /// <summary>
    /// The book is searched first, then the package's applied record. UsedFactor writes a
    /// not-applicable step when the factor is in neither.
    /// </summary>
    private static string FactorByKey(ExplanationBuilder b, string key, string label, HkRbcCalculationPackage package, CanadaFactorBook book, string factorKey,
        RegulationReference? reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
    {
        var factor = book.Used.FirstOrDefault(x => string.Equals(x.Key, factorKey, StringComparison.OrdinalIgnoreCase));
        return factor != null
            ? Factor(b, key, label, package, factor, reference, format, cells)
            : UsedFactor(b, key, label, package, factorKey, reference, format, cells);
    }

    private static string UsedFactor(ExplanationBuilder b, string key, string label, HkRbcCalculationPackage package, string factorKey,
        RegulationReference? reference, ExplanationFormat format = ExplanationFormat.Percent, IReadOnlyList<string>? cells = null)
    {
        var used = Used(package, factorKey);
        return used is null
            ? b.NotApplicable(key, label, "Factor " + factorKey + " is not used by this run.", format, reference, cells)
            : b.Input(key, label, used.Applied, format, UsedSource(used, format), reference, null, used.Overridden ? string.Empty : FlagNote(used.Citation), null, cells);
    }

    /// <summary>
    /// Unlike UsedFactor, this adds nothing at all when the run did not use the factor.
    /// </summary>
    private static void OptionalFactor(ExplanationBuilder b, string key, string label, HkRbcCalculationPackage package, string factorKey,
        RegulationReference? reference, ExplanationFormat format = ExplanationFormat.Percent)
    {
        if (Used(package, factorKey) is not null)
        {
            UsedFactor(b, key, label, package, factorKey, reference, format);
        }
    }

    /// <summary>
    /// One step is added for each pair i&lt;j, so 4 keys give 6 steps, keyed prefix+"01", "02" and
    /// so on, with factor key keyPrefix.a.b. The result order matches the correlation placeholders
    /// in QuadraticExpression, and names must be at least as long as keys.
    /// </summary>
    private static List<string> CorrelationSteps(ExplanationBuilder b, string prefix, HkRbcCalculationPackage package, CanadaFactorBook book, IReadOnlyList<string> keys, string[] names, string keyPrefix, RegulationReference? reference)
    {
        var result = new List<string>();
        for (var i = 0; i < keys.Count; i++)
        {
            for (var j = i + 1; j < keys.Count; j++)
            {
                result.Add(FactorByKey(b, $"{prefix}{i}{j}", "Correlation " + names[i] + " – " + names[j], package, book, $"{keyPrefix}.{keys[i]}.{keys[j]}", reference, ExplanationFormat.Factor));
            }
        }
        return result;
    }

    /// <summary>
    /// Placeholders {0} to {n-1} are the component values, and {n} onward are the pair correlations
    /// in i&lt;j order. For n=3 the result is
    /// SQRT({0}^2+{1}^2+{2}^2+2*{3}*{0}*{1}+2*{4}*{0}*{2}+2*{5}*{1}*{2}).
    /// </summary>
    private static string QuadraticExpression(int n)
    {
        if (n == 0) { return "0"; }
        var terms = new List<string>();
        for (var i = 0; i < n; i++) { terms.Add($"{{{i}}}^2"); }
        var next = n;
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                terms.Add($"2*{{{next++}}}*{{{i}}}*{{{j}}}");
            }
        }
        return "SQRT(" + string.Join("+", terms) + ")";
    }

    /// <summary>
    /// Every pair shares the single correlation placeholder {n}. For n=2 the result is
    /// SQRT({0}^2+{1}^2+2*{2}*{0}*{1}).
    /// </summary>
    private static string UniformQuadraticExpression(int n)
    {
        if (n == 0) { return "0"; }
        var terms = new List<string>();
        for (var i = 0; i < n; i++) { terms.Add($"{{{i}}}^2"); }
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                terms.Add($"2*{{{n}}}*{{{i}}}*{{{j}}}");
            }
        }
        return "SQRT(" + string.Join("+", terms) + ")";
    }

    private static void NotApplicable(ExplanationBuilder b, string prefix, string reason, params (string Key, string Label, ExplanationFormat Format)[] cells)
    {
        foreach (var (key, label, format) in cells)
        {
            // The step key carries the prefix, while the cell tag is the bare key that cell
            // lookups search for.
            b.NotApplicable(prefix + key, label, reason, format, null, new[] { key });
        }
    }

    /// <summary>
    /// This must run after a section's other steps. It adds a not-applicable step for each
    /// registered cell key that no step covers, so every cell of the row resolves to something.
    /// </summary>
    private static void Cover(ExplanationBuilder b, Type type)
    {
        if (!Cells.TryGetValue(type, out var keys))
        {
            return;
        }
        var missing = keys.Where(k => b.Section.FindByCell(k) is null).ToList();
        if (missing.Count == 0)
        {
            return;
        }
        b.Group("Other values");
        foreach (var key in missing)
        {
            b.NotApplicable("hk.other." + key, key, "Not calculated for this row.", ExplanationFormat.Amount, null, new[] { key });
        }
    }

    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // The reason separates a run that was calculated but has no row for the item from a run
        // that was not calculated at all.
        var reason = Package(ctx).Summary.Calculated
            ? "HK RBC has no row for this item (zero amount or outside the HK RBC scope)."
            : "HK RBC was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(reason);
        b.Group("HK RBC " + what + " " + id);
        b.NotApplicable("hk.missing", "HK RBC result", reason, ExplanationFormat.Amount);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    // ---------------------------------------------------------------- detail

    private static ExplanationSection ComponentSection(CanadaComponentResult row, ExplanationContext ctx)
    {
        // The headline step is tagged "Amount", which is the key within falls back to when the
        // summary has no step for the component.
        var b = NewBuilder(ctx);
        b.Summary($"HK RBC component: {row.Component} ({row.Group}).");
        b.Group(CanadaExplainerSupport.Clip(row.Group, 80), row.Note);
        // The group is clipped to 80 characters and the label to 60, and the group stands in as
        // the source text when the note is blank.
        var amount = b.Input("hk.component", CanadaExplainerSupport.Clip(row.Component, 60), row.Amount, ExplanationFormat.Amount, string.IsNullOrWhiteSpace(row.Note) ? row.Group : row.Note, Regulation.HkRbc.Pca, null, "", null, ["Amount"]);
        b.Headline(amount);
        return b.Build();
    }
}
