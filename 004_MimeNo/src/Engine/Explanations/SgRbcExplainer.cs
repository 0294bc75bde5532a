/*
 * Turns Singapore RBC 2 calculation results into explanation sections for the panel, with two
 * entry points. The cell entry point matches a row object by its type and checks the key against
 * that type's cell list. It then builds or fetches a section and returns the step that covers the
 * cell. The item entry point finds an engine row in the calculation package by kind and trimmed
 * id, and builds that row's section or a "missing" section. Factor helpers prefer the run's
 * used-factor record over the book's own factor. Other helpers build labels, flag notes,
 * correlation rows, quadratic expressions and per-portfolio totals.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Builds the "How this number is calculated" explanation for a row of the Singapore RBC 2 panel.
/// </summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key shared by the builders, the factor book, the registry lookups and the
    /// capital-line fallback.
    /// </summary>
    private const string Regime = "SGRBC";

    public string RegimeKey => Regime;

    /// A cell of the panel: the step behind it, or null when the row or cell has no explanation.
    public CellExplanation Explain(object row, string key, ExplanationContext context)
    {
        // Null or blank input yields no explanation instead of throwing, unlike the item overload.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null) return null;
        // Cells maps a row type to the cell keys it can explain, and the key test ignores case, so
        // "amount" matches "Amount". An unlisted type or key returns null before any section is
        // built.
        if (!Cells.TryGetValue(row.GetType(), out var rowCells) ||
            !rowCells.Contains(key, StringComparer.OrdinalIgnoreCase)) return null;
        // When SG RBC is off for this context, no cell of any row has an explanation.
        if (!context.SgRbcOn) return null;
        // Package falls back to an empty package when the results hold no SG RBC data, so the
        // Contains guards on the Canada rows below simply fail.
        var package = Package(context);

        ExplanationSection section;
        switch (row)
        {
            // The summary row is looked up in the summary section with the cell key unchanged.
            case SgRbcSummary:
                section = SummarySection(context);
                break;
            case SgRbcAssetChargeResult asset:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, asset.AssetId, context);
                break;
            case SgRbcLiabilityChargeResult liability:
                // The liabilities list holds both kinds, so a row whose kind is "Other liability"
                // is routed as OtherLiability. This matches the IsOther split in the item
                // overload, which would otherwise report it as missing.
                section = ExplanationRegistry.ExplainItemSection(Regime,
                    IsOther(liability) ? LineItemKind.OtherLiability : LineItemKind.Liability,
                    liability.LiabilityId, context);
                break;
            case SgRbcDerivativeChargeResult derivative:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative,
                                                                 derivative.DerivativeId, context);
                break;
            case SgRbcSftChargeResult sft:
                section = ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft,
                                                                 sft.TransactionId, context);
                break;
            case SgRbcFundResult fund:
                section = FundSection(fund, context);
                break;
            case SgRbcPortfolioResult portfolio:
                section = PortfolioSection(portfolio, context);
                break;
            case SgRbcMarketRiskResult market:
                section = MarketRiskSection(market, context);
                break;
            case SgRbcLifeRiskResult life:
                section = LifeRiskSection(life, context);
                break;
            case SgRbcGeneralRiskResult general:
                section = GeneralRiskSection(general, context);
                break;
            case SgRbcCurrencyPositionResult currency:
                section = CurrencyPositionSection(currency, context);
                break;
            case SgRbcConcentrationResult concentration:
                section = ConcentrationSection(concentration, context);
                break;
            // A component row is handled only when the package's Components list contains it;
            // otherwise matching falls through to the later cases and ends at default. The cell
            // first points at the summary step "Component:" plus the id, for example
            // "Component:X". If the summary has no such step, the cell falls back to a one-step
            // component section keyed "Amount".
            case CanadaComponentResult component when package.Components.Contains(component):
                section = SummarySection(context);
                key = "Component:" + component.ComponentId;
                if (section.FindByCell(key) is null)
                {
                    key = "Amount";
                    section = ComponentSection(component, context);
                }
                break;
            // Same two-stage lookup as for components, with the summary key "Capital:" plus the
            // line id. The fallback is the shared capital-line section, cited to the
            // financial-resources reference.
            case CanadaCapitalLineResult line when package.CapitalLines.Contains(line):
                section = SummarySection(context);
                key = "Capital:" + line.LineId;
                if (section.FindByCell(key) is null)
                {
                    key = "Amount";
                    section = CanadaExplainerSupport.CapitalLineSection(Regime, Title, line,
                        context.ReportingCurrency, Regulation.SgRbc.FinancialResources);
                }
                break;
            default:
                return null;
        }

        // The section can be null, for example when the registry returns none; the
        // null-conditional then gives a null explanation rather than an exception.
        var step = section?.FindByCell(key);
        return step is null ? null : new CellExplanation(step, section);
    }

    /// The whole section of an engine row, by item id; the drill-down detail of a click.
    public ExplanationSection Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // Unlike the cell overload, a null context throws here instead of returning null.
        ArgumentNullException.ThrowIfNull(context);
        if (!context.SgRbcOn) return null;
        // A null id becomes empty, and Same also trims and ignores case, so " a1 " finds the row
        // "A1".
        var itemId = (id ?? string.Empty).Trim();
        var package = Package(context);
        switch (kind)
        {
            case LineItemKind.Asset:
                // If ids repeat, the first row in package order wins; the same holds for every
                // kind below.
                var asset = package.Assets.FirstOrDefault(x => Same(x.AssetId, itemId));
                return asset is null ? Missing("asset", itemId, context) : AssetSection(asset, context);
            case LineItemKind.Liability:
                // IsOther keeps the two liability kinds apart, so a Liability lookup never returns
                // an other liability with the same id, and the reverse.
                var liability = package.Liabilities.FirstOrDefault(x => !IsOther(x) && Same(x.LiabilityId, itemId));
                return liability is null ? Missing("liability", itemId, context) : LiabilitySection(liability, context);
            case LineItemKind.OtherLiability:
                var other = package.Liabilities.FirstOrDefault(x => IsOther(x) && Same(x.LiabilityId, itemId));
                return other is null ? Missing("other liability", itemId, context) : OtherLiabilitySection(other, context);
            case LineItemKind.Derivative:
                var derivative = package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, itemId));
                return derivative is null ? Missing("derivative", itemId, context)
                    : DerivativeSection(derivative, context);
            case LineItemKind.Sft:
                var sft = package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, itemId));
                return sft is null ? Missing("financing transaction", itemId, context)
                    : FinancingSection(sft, context);
            default:
                return null;
        }
    }

    // ---------------------------------------------------------------- helpers

    private static string Title => ExplanationRegistry.RegimeTitle(Regime);

    /// <summary>
    /// With no SG RBC results, lookups run against an empty package and end in Missing sections.
    /// </summary>
    private static SgRbcCalculationPackage Package(ExplanationContext ctx) =>
        ctx.Results.SgRbc ?? new SgRbcCalculationPackage();

    /// <summary>
    /// The book is built from the run's factor overrides, or from an empty list when the run has no
    /// SG RBC inputs.
    /// </summary>
    private static CanadaFactorBook Book(ExplanationContext ctx) =>
        new(Regime, ctx.Run.SgRbc?.FactorOverrides ?? new List<CanadaFactorOverrideInput>());

    private static SgRbcInputs Inputs(ExplanationContext ctx) => ctx.Run.SgRbc ?? new SgRbcInputs();

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx) =>
        new(Regime, Title, ctx.ReportingCurrency);

    /// <summary>
    /// Trims and ignores case on both sides; two nulls compare equal, while null and "" do not.
    /// </summary>
    private static bool Same(string left, string right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact ordinal match on the kind text; any other spelling or casing counts as an ordinary
    /// liability.
    /// </summary>
    private static bool IsOther(SgRbcLiabilityChargeResult x) => x.LiabilityKind == "Other liability";

    /// <summary>
    /// Scales a fraction to a percentage with at most two decimals: 0.125 gives "12.5%" and 0.1
    /// gives "10%".
    /// </summary>
    private static string Pc(double value) =>
        (value * 100).ToString("0.##", CanadaExplainerSupport.Inv) + "%";

    private static string MetText(bool met) => met ? "Met" : "Not met";

    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// The class the figure uses: the given class name, "—" when none is given.
    private static string ClassText(string cls) =>
        string.IsNullOrWhiteSpace(cls) ? "—" : SgRbcItemCatalog.ClassDisplay(cls);

    /// <summary>
    /// Any company type other than "General" or "Composite", including null, reads as a life
    /// insurer.
    /// </summary>
    private static string Kind(string companyType) => companyType switch
    {
        "General" => "general insurer",
        "Composite" => "composite insurer",
        _ => "life insurer",
    };

    private static string PortfolioText(string fund, string portfolio)
    {
        // "Outside the insurance funds" is a fund name that stands for the non-fund remainder; it
        // takes precedence over any portfolio value.
        if (fund == "Outside the insurance funds")
        {
            return "the assets and liabilities outside the insurance funds";
        }
        // The catalog decides whether the portfolio is an MA portfolio; any other portfolio reads
        // as the rest of the fund.
        return SgRbcItemCatalog.IsMaPortfolio(portfolio)
            ? "MA portfolio " + portfolio + " of " + fund
            : "the rest of " + fund;
    }

    private static string PortfolioLabel(string fund, string portfolio)
    {
        if (fund == "Outside the insurance funds")
        {
            return "Outside the insurance funds";
        }
        // MA labels are clipped to 60 characters, while the rest-of-fund label is not clipped.
        return SgRbcItemCatalog.IsMaPortfolio(portfolio)
            ? CanadaExplainerSupport.Clip(fund + ", MA portfolio " + portfolio, 60)
            : fund + ", rest of the fund";
    }

    private static string FundText(string fund) =>
        fund == "Outside the insurance funds"
            ? "the assets and liabilities outside the insurance funds"
            : "adjusted fund " + fund;

    /// <summary>
    /// Ordinal and case-sensitive, unlike Same, so fund and portfolio names must match exactly.
    /// </summary>
    private static bool InPortfolio(string fund, string portfolio, string rowFund, string rowPortfolio) =>
        string.Equals(fund, rowFund, StringComparison.Ordinal) &&
        string.Equals(portfolio, rowPortfolio, StringComparison.Ordinal);

    /// The regulation reference of one life-risk cell.
    private static RegulationReference LifeReference(int index) => index switch
    {
        0 => Regulation.SgRbc.Mortality,
        1 => Regulation.SgRbc.Longevity,
        2 or 3 or 4 => Regulation.SgRbc.Morbidity,
        5 => Regulation.SgRbc.LifeCatastrophe,
        6 => Regulation.SgRbc.Expense,
        7 => Regulation.SgRbc.Lapse,
        _ => Regulation.SgRbc.Conversion,
    };

    /// The per-liability life-risk amounts, by index.
    private static double LifeStress(SgRbcLiabilityChargeResult x, int index) => index switch
    {
        0 => x.Mortality,
        1 => x.Longevity,
        2 => x.Disability,
        3 => x.DreadDisease,
        4 => x.OtherInsuredEvents,
        5 => x.Catastrophe,
        6 => x.Expense,
        7 => x.Lapse,
        _ => x.ConversionOfOptions,
    };

    /// <summary>
    /// Uses the same index order as LifeStress and LifeReference: 0 mortality through 8 conversion.
    /// Any index outside 0–7 falls to conversion of options.
    /// </summary>
    private static double LifeAmount(SgRbcSummary s, int index) => index switch
    {
        0 => s.Mortality,
        1 => s.Longevity,
        2 => s.Disability,
        3 => s.DreadDisease,
        4 => s.OtherInsuredEvents,
        5 => s.LifeCatastrophe,
        6 => s.Expense,
        7 => s.Lapse,
        _ => s.ConversionOfOptions,
    };

    /// The flagged reading a citation carries, or "".
    internal static string FlagKind(string citation) => SgRbcFactors.FlagKind(citation);

    /// <summary>
    /// Adds "s" to the flag kind for the plural wording in FactorsNote.
    /// </summary>
    private static string Plural(string kind) => kind + "s";

    private static string FlagNote(string citation)
    {
        // An unflagged citation gives an empty kind and so no note.
        var kind = FlagKind(citation);
        return kind.Length == 0 ? string.Empty
            : "Flagged as a " + kind + ": the value rests on a reading of Notice 133; replace it on the SGRBC tab (Factor Overrides) if the insurer reads the Notice otherwise.";
    }

    private static string FlagNote(SgRbcCalculationPackage package, CanadaFactor factor)
    {
        // The run's used record decides whether the factor was overridden, with the factor's own
        // flag as a fallback. An overridden value carries no flag note, because the user supplied
        // it.
        var used = Used(package, factor.Key);
        return (used?.Overridden ?? factor.Overridden) ? string.Empty : FlagNote(used?.Citation ?? factor.Citation);
    }

    private static string FactorsNote(SgRbcCalculationPackage package, IReadOnlyList<string> prefixes, string what)
    {
        // Collects the distinct flag kinds of non-overridden used factors whose key starts with
        // any of the prefixes, ignoring case. Three such factors with kinds K1, K1 and K2 give two
        // kinds, joined with " and ".
        var kinds = package.Factors
            .Where(x => !x.Overridden &&
                        prefixes.Any(p => x.FactorKey.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(x => FlagKind(x.Citation)).Where(x => x.Length > 0).Distinct().ToList();
        return kinds.Count == 0 ? string.Empty
            : $"Flagged: {what} use {string.Join(" and ", kinds.Select(Plural))} (see Factors used): a reading of Notice 133; replace them on the SGRBC tab (Factor Overrides) where the insurer reads the Notice otherwise.";
    }

    /// <summary>
    /// First used record with a case-insensitive key match; null when the run did not use the
    /// factor.
    /// </summary>
    private static CanadaFactorUsed Used(SgRbcCalculationPackage package, string key) =>
        package.Factors.FirstOrDefault(x => string.Equals(x.FactorKey, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An overridden factor shows its source plus the built-in value in the row's format; otherwise
    /// it shows the key and its citation.
    /// </summary>
    private static string UsedSource(CanadaFactorUsed used, ExplanationFormat format) => used.Overridden
        ? used.Source + "; built-in " + ExplanationValueFormatter.Format(used.BuiltIn, format)
        : $"Built-in {used.FactorKey} ({used.Citation})";

    /// <summary>
    /// The value the run applied takes precedence over the book's value, so the row shows what the
    /// calculation really used.
    /// </summary>
    private static double FactorValue(SgRbcCalculationPackage package, CanadaFactor factor) =>
        Used(package, factor.Key)?.Applied ?? factor.Value;

    private static string FactorText(SgRbcCalculationPackage package, CanadaFactor factor,
                                     ExplanationFormat format = ExplanationFormat.Percent)
    {
        // The same precedence as FactorValue, so a row's value and its source text come from the
        // same record.
        var used = Used(package, factor.Key);
        if (used is not null)
        {
            return UsedSource(used, format);
        }
        return factor.Overridden
            ? factor.Source + "; built-in " + ExplanationValueFormatter.Format(factor.BuiltIn, format)
            : $"Built-in {factor.Key} ({factor.Citation})";
    }

    /// An input row read from a calculation-factor property.
    private static string Factor(ExplanationBuilder b, string key, string label, SgRbcCalculationPackage package,
                                 CanadaFactor factor, RegulationReference reference,
                                 ExplanationFormat format = ExplanationFormat.Percent,
                                 IReadOnlyList<string> cells = null) =>
        b.Input(key, label, FactorValue(package, factor), format, FactorText(package, factor, format), reference,
                note: FlagNote(package, factor), cells: cells);

    /// An input row with a given value whose source is a calculation factor, with an optional
    /// prefix to the source text.
    private static string FactorRow(ExplanationBuilder b, string key, string label, double? value,
                                    SgRbcCalculationPackage package, CanadaFactor factor, RegulationReference reference,
                                    IReadOnlyList<string> cells, string prefix = "",
                                    ExplanationFormat format = ExplanationFormat.Percent) =>
        b.Input(key, label, value, format, prefix + FactorText(package, factor, format), reference,
                note: FlagNote(package, factor), cells: cells);

    /// A per-row published factor resolved by key: the override (flagged) or the built-in (Notice 133).
    private static string FactorByKey(ExplanationBuilder b, string key, string label,
                                      SgRbcCalculationPackage package, CanadaFactorBook book, string factorKey,
                                      RegulationReference reference,
                                      ExplanationFormat format = ExplanationFormat.Percent,
                                      IReadOnlyList<string> cells = null)
    {
        // Resolution order: the book's Used list first, then the package's used records through
        // UsedFactor. If neither has the key, the result is a not-applicable row.
        var factor = book.Used.FirstOrDefault(x => string.Equals(x.Key, factorKey, StringComparison.OrdinalIgnoreCase));
        return factor is not null
            ? Factor(b, key, label, package, factor, reference, format, cells)
            : UsedFactor(b, key, label, package, factorKey, reference, format, cells);
    }

    private static string UsedFactor(ExplanationBuilder b, string key, string label, SgRbcCalculationPackage package,
                                     string factorKey, RegulationReference reference,
                                     ExplanationFormat format = ExplanationFormat.Percent,
                                     IReadOnlyList<string> cells = null)
    {
        var used = Used(package, factorKey);
        // A factor the run never used still produces a row, stated as not applicable, so the
        // caller always gets a step key back.
        return used is null
            ? b.NotApplicable(key, label, "Factor " + factorKey + " is not used by this run.", format, reference, cells)
            : b.Input(key, label, used.Applied, format, UsedSource(used, format), reference,
                      note: used.Overridden ? string.Empty : FlagNote(used.Citation), cells: cells);
    }

    /// A factor row, added only when the run used the factor.
    private static void OptionalFactor(ExplanationBuilder b, string key, string label,
                                       SgRbcCalculationPackage package, string factorKey,
                                       RegulationReference reference,
                                       ExplanationFormat format = ExplanationFormat.Percent)
    {
        // Unlike UsedFactor, nothing is added at all when the run did not use the factor.
        if (Used(package, factorKey) is not null)
        {
            UsedFactor(b, key, label, package, factorKey, reference, format);
        }
    }

    /// The upper-triangle correlation factors of the module matrices, as input rows.
    private static List<string> CorrelationSteps(ExplanationBuilder b, string prefix,
                                                 SgRbcCalculationPackage package, CanadaFactorBook book,
                                                 IReadOnlyList<string> keys, string[] names, string keyPrefix,
                                                 RegulationReference reference)
    {
        // Emits one row per pair i < j in (i, j) order; for three keys that is (0,1), (0,2),
        // (1,2), with step keys prefix+"01", "02" and "12". This order matches the cross-term
        // slots of QuadraticExpression.
        var rows = new List<string>();
        for (var i = 0; i < keys.Count; i++)
        {
            for (var j = i + 1; j < keys.Count; j++)
            {
                rows.Add(FactorByKey(b, prefix + i + j, "Correlation " + names[i] + " – " + names[j], package, book,
                                     keyPrefix + "." + keys[i] + "." + keys[j], reference,
                                     ExplanationFormat.Factor));
            }
        }
        return rows;
    }

    /// The square-root-of-sum-of-squares expression over n inputs, with the cross terms after the
    /// squares.
    private static string QuadraticExpression(int n)
    {
        // No inputs give the constant "0" instead of an empty SQRT.
        if (n == 0) return "0";
        var terms = new List<string>();
        // Slots 0 to n−1 are the inputs; cross-term slots continue from n in the same (i, j) order
        // as CorrelationSteps. So the step list must hold the inputs first and the correlation
        // rows after them.
        for (var i = 0; i < n; i++) terms.Add("{" + i + "}^2");
        var slot = n;
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                // For n = 3 the result is
                // SQRT({0}^2+{1}^2+{2}^2+2*{3}*{0}*{1}+2*{4}*{0}*{2}+2*{5}*{1}*{2}).
                terms.Add("2*{" + slot++ + "}*{" + i + "}*{" + j + "}");
            }
        }
        return "SQRT(" + string.Join("+", terms) + ")";
    }

    /// A block of cells that cannot be reproduced: each row says so with the given reason.
    private static void NotApplicable(ExplanationBuilder b, string prefix, string reason,
                                      params (string Key, string Label, ExplanationFormat Format)[] cells)
    {
        foreach (var (key, label, format) in cells)
        {
            // The step key is the prefix plus the cell key, and each row covers exactly its own
            // cell.
            b.NotApplicable(prefix + key, label, reason, format, cells: new[] { key });
        }
    }

    /// Every grid cell of the row type that no section step covers, stated as not calculated.
    private static void Cover(ExplanationBuilder b, Type type)
    {
        // Must run after all other steps are added, since it checks which of the type's cells are
        // still uncovered; a type absent from Cells adds nothing.
        if (!Cells.TryGetValue(type, out var keys)) return;
        var missing = keys.Where(k => b.Section.FindByCell(k) is null).ToList();
        if (missing.Count == 0) return;
        // The "Other values" group is opened only when at least one cell is uncovered.
        b.Group("Other values");
        foreach (var key in missing)
        {
            b.NotApplicable("sg.other." + key, key, "Not calculated for this row.",
                            ExplanationFormat.Amount, cells: new[] { key });
        }
    }

    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // The reason separates a calculated run that has no row for the item from a run that was
        // not calculated, quoting the summary's status text.
        var reason = Package(ctx).Summary.Calculated
            ? "SG RBC 2 has no row for this item (zero amount or outside the SG RBC 2 scope)."
            : "SG RBC 2 was not calculated: " + Package(ctx).Summary.StatusText;
        b.Summary(reason);
        b.Group("SG RBC 2 " + what + " " + id);
        b.NotApplicable("sg.missing", "SG RBC 2 result", reason, ExplanationFormat.Amount);
        // The section is marked not applicable, with one step that carries the same reason as the
        // summary.
        return b.Build(ExplanationStatus.NotApplicable);
    }

    /// A component of the total risk requirement, as the package reports it.
    private static ExplanationSection ComponentSection(CanadaComponentResult row, ExplanationContext ctx)
    {
        // A standalone section for one component; its single step covers "Amount", which the cell
        // overload's fallback looks up.
        var b = NewBuilder(ctx);
        b.Summary($"SG RBC 2 component: {row.Component} ({row.Group}).");
        b.Group(CanadaExplainerSupport.Clip(row.Group, 80), row.Note);
        // The source text is the row's note, or its group when the note is blank.
        var amount = b.Input("sg.component", CanadaExplainerSupport.Clip(row.Component, 60), row.Amount,
                             ExplanationFormat.Amount,
                             string.IsNullOrWhiteSpace(row.Note) ? row.Group : row.Note,
                             Regulation.SgRbc.Trr, cells: new[] { "Amount" });
        b.Headline(amount);
        return b.Build();
    }

    /// A Portfolios-table stream carries one amount per portfolio and is totalled over the
    /// portfolios. A stream that carries no amount is stated rather than derived from an empty list.
    private static string ByPortfolio(ExplanationBuilder b, string key, string label,
                                      double total, IEnumerable<SgRbcPortfolioResult> portfolios,
                                      Func<SgRbcPortfolioResult, double> value, string what,
                                      RegulationReference reference,
                                      IReadOnlyList<string> cells = null, string note = "",
                                      ExplanationFormat format = ExplanationFormat.Amount)
    {
        // Each portfolio with a non-zero amount becomes one input substep, and the total is then
        // derived as their sum.
        var substeps = new List<string>();
        var index = 0;
        foreach (var portfolio in portfolios)
        {
            var amount = value(portfolio);
            // Amounts below 1e-12 in size are skipped. The index rises only for kept portfolios,
            // so substep keys stay contiguous: amounts 5, 0, 3 give key.p0 = 5 and key.p1 = 3.
            if (Math.Abs(amount) < 1e-12) continue;
            substeps.Add(b.Input(key + ".p" + index++,
                                 CanadaExplainerSupport.Clip(
                                     label + " — " + PortfolioLabel(portfolio.Fund, portfolio.Portfolio), 90),
                                 amount, format,
                                 what + " of " + PortfolioText(portfolio.Fund, portfolio.Portfolio) +
                                 " (Portfolios table)", reference));
        }
        // With no kept portfolio, one input states the passed total. Otherwise the passed total is
        // shown as derived from the kept substeps with Plus(count), here Plus(2) for the example
        // above.
        return substeps.Count == 0
            ? b.Input(key, label, total, format, "No portfolio carries an amount: 0 (" + what + ")",
                      reference, note: note, cells: cells)
            : CanadaExplainerSupport.Derive(b, key, label, total, CanadaExplainerSupport.Plus(substeps.Count),
                                            substeps,
                                            "Σ over the portfolios: " + what,
                                            "Σ over the portfolios (Portfolios table): " + what,
                                            format, reference, cells, note);
    }
}
