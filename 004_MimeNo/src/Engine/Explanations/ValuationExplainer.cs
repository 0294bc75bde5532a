/*
 * Builds the step-by-step explanations behind the shared valuation's numbers: per-item sections
 * for assets, liabilities, derivatives, financing transactions and other liabilities, and per-cell
 * sections for grid rows, the Overview summary, portfolio metrics, currency-hedge rows and
 * balance-sheet slices. Both public Explain methods pick the matching input and result, then hand
 * them to a section builder that restates the model's figures as inputs or as formulas checked by
 * Derive. Per-period cashflow schedules are stored in the context under
 * "VAL|investigation|<kind>|<ID>" keys. UseInvestigation and the *InvestigationFor methods share
 * these keys. Cell explanations are built without cashflow schedules and stored in the context;
 * the step tagged with the requested cell is then returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explanations of the shared valuation (regime "VAL"): one explanation per
/// asset, liability, derivative, securities financing transaction or other
/// liability, and one for each result cell of the Overview summary, the asset
/// portfolio metrics, the currency-hedge profile and the balance-sheet slices.
///
/// The already-solved valuation quantities of <see cref="AssetResult"/>,
/// <see cref="LiabilityResult"/>, <see cref="DerivativeResult"/>,
/// <see cref="SecuritiesFinancingTransactionResult"/>,
/// <see cref="AssetPortfolioMetrics"/> and <see cref="CalculationSummary"/> are
/// passed to <see cref="ExplanationBuilder"/>, which shows a stated formula as a
/// computed step where its operands reproduce the model's number. Per-period
/// cashflow schedules come from investigations handed in through
/// <see cref="UseInvestigation"/> or are prepared from the engine; when no
/// schedule can be prepared the explanation states the calculated figure.
/// </summary>
public sealed class ValuationExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Regime key reported to callers and passed to every builder; the same text also begins the
    /// context cache keys, most of which spell "VAL|" out literally, so changing one without the
    /// other splits the cache.
    /// </summary>
    private const string RegimeCode = "VAL";
    /// <summary>
    /// Above this many items SumItems stops listing one step per item and shows a table instead.
    /// The same number is used as the clip length for item labels.
    /// </summary>
    private const int MaxSumItems = 60;
    /// <summary>
    /// Upper bound on rows copied into any explanation table; longer lists are cut and the table
    /// note states how many were shown.
    /// </summary>
    private const int MaxTableRows = 200;

    public string RegimeKey => RegimeCode;

    /// <summary>Why each balance-sheet value of an asset, liability, derivative, financing transaction or other liability arises.</summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // Only the context is required. A null ID becomes an empty key, which Same then compares
        // against each item's trimmed ID.
        ArgumentNullException.ThrowIfNull(context);
        var key = (id ?? string.Empty).Trim();
        // Item explanations always request cashflows (withCashflows: true) and are not cached
        // here, unlike the cell path below.
        switch (kind)
        {
            case LineItemKind.Asset:
            {
                var input = context.Run.Assets.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.Assets.FirstOrDefault(x => Same(x.Id, key));
                // An asset needs its input row. A missing result does not mean it is missing:
                // assets held only through funds have inputs but no balance-sheet result, so they
                // get the look-through-only section.
                if (input is null)
                {
                    return Missing(context, "asset", key);
                }

                return result is null ? LookThroughOnlySection(input, context, withFunds: true) : AssetSection(input, result, context, withCashflows: true);
            }
            case LineItemKind.Liability:
            {
                var input = context.Run.Liabilities.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.Liabilities.FirstOrDefault(x => Same(x.Id, key));
                // Liabilities, derivatives and financing transactions need both an input and a
                // result; either one absent gives the "missing" section.
                return input is null || result is null ? Missing(context, "liability", key) : LiabilitySection(input, result, context, withCashflows: true);
            }
            case LineItemKind.Derivative:
            {
                var input = context.Run.Derivatives.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.Derivatives.FirstOrDefault(x => Same(x.Id, key));
                return input is null || result is null ? Missing(context, "derivative", key) : DerivativeSection(input, result, context, withCashflows: true);
            }
            case LineItemKind.Sft:
            {
                var input = context.Run.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, key));
                return input is null || result is null ? Missing(context, "securities financing transaction", key) : SftSection(input, result, context, withCashflows: true);
            }
            case LineItemKind.OtherLiability:
            {
                var input = context.Run.OtherLiabilities.FirstOrDefault(x => Same(x.Id, key));
                // Other liabilities have no result object; their section converts the input amount
                // with the run's exchange rate directly.
                return input is null ? Missing(context, "other liability", key) : OtherLiabilitySection(input, context);
            }
            default:
                // Kinds this regime does not explain give null so another explainer can take them.
                return null;
        }
    }

    /// <summary>One result cell of a supported grid row, the Overview summary or the dashboard.</summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Unlike the item overload, a null context returns null rather than throwing.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null)
        {
            return null;
        }

        // Gate on the cell map first: a row type or key not listed in Cells gives null before any
        // section is built. Keys are trimmed and matched ignoring case.
        if (!CellLookup.TryGetValue(row.GetType(), out var allowed) || !allowed.Contains(key.Trim()))
        {
            return null;
        }

        var cell = key.Trim();
        ExplanationSection? section;
        switch (row)
        {
            case AssetInput asset:
            {
                var result = context.Results.Assets.FirstOrDefault(x => Same(x.Id, asset.Id));
                // Cell sections are built without cashflow schedules and stored under
                // "VAL|cells|..." keys. Look-through-only assets use an "lto" key, so an asset
                // that later gains a result does not share an entry with its look-through form.
                section = result is null ? context.GetOrAdd(
                    "VAL|cells|lto|" + Upper(asset.Id),
                    () => LookThroughOnlySection(asset, context, withFunds: false)) : context.GetOrAdd(
                    "VAL|cells|asset|" + Upper(asset.Id),
                    () => AssetSection(asset, result, context, withCashflows: false));
                break;
            }
            case LiabilityInput liability:
            {
                var result = context.Results.Liabilities.FirstOrDefault(x => Same(x.Id, liability.Id));
                // Without a result there is nothing to restate, so the cell has no explanation.
                if (result is null)
                {
                    return null;
                }

                section = context.GetOrAdd("VAL|cells|liability|" + Upper(liability.Id), () => LiabilitySection(liability, result, context, withCashflows: false));
                break;
            }
            case DerivativeInput derivative:
            {
                var result = context.Results.Derivatives.FirstOrDefault(x => Same(x.Id, derivative.Id));
                if (result is null)
                {
                    return null;
                }

                section = context.GetOrAdd("VAL|cells|derivative|" + Upper(derivative.Id), () => DerivativeSection(derivative, result, context, withCashflows: false));
                break;
            }
            case SecuritiesFinancingTransactionInput sft:
            {
                var result = context.Results.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, sft.Id));
                if (result is null)
                {
                    return null;
                }

                section = context.GetOrAdd("VAL|cells|sft|" + Upper(sft.Id), () => SftSection(sft, result, context, withCashflows: false));
                break;
            }
            case OtherLiabilityInput other:
                // Other liabilities need no result, so their cell section is always built (or
                // taken from the cache).
                section = context.GetOrAdd("VAL|cells|other|" + Upper(other.Id), () => OtherLiabilitySection(other, context));
                break;
            case FundInput fund:
                // FundSection and ConstituentSection may return null (no holdings, no matching
                // exposure); they cache internally after those checks.
                section = FundSection(fund, context);
                break;
            case FundConstituentScrRow constituent:
                section = ConstituentSection(constituent, context);
                break;
            case CalculationSummary:
                section = SummarySection(context);
                // Summary steps are tagged "Summary.X", while the gate accepts both "X" and
                // "Summary.X". Example: key "TotalAssets" becomes "Summary.TotalAssets" before the
                // lookup.
                cell = cell.StartsWith("Summary.", StringComparison.OrdinalIgnoreCase) ? cell : "Summary." + cell;
                break;
            case AssetPortfolioMetrics metrics:
                section = MetricsSection(metrics, context);
                // Same normalisation for metrics: "FixedIncomeMarketValue" is looked up as
                // "AssetMetrics.FixedIncomeMarketValue".
                cell = cell.StartsWith("AssetMetrics.", StringComparison.OrdinalIgnoreCase) ? cell : "AssetMetrics." + cell;
                break;
            case DashboardMetric metric:
                section = SummarySection(context);
                // Dashboard cards are found by their label, not by the gated key. Example: a
                // metric labelled "Total assets valuation" resolves to the summary step tagged
                // "Metric:Total assets valuation".
                cell = "Metric:" + (metric.Label ?? string.Empty).Trim();
                break;
            case CurrencyHedgeProfileRow hedge:
                section = HedgeSection(hedge, context);
                break;
            case BalanceSheetSlice slice:
                section = SliceSection(slice, context);
                break;
            default:
                return null;
        }

        // A section built without a step for this cell (for example a not-applicable branch with
        // different tags) gives null rather than an empty explanation.
        var step = section?.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section!);
    }

    // ---------------------------------------------------------------------
    // Cell map. Each row type lists the keys a step may be addressed by;
    // the key normally is the property name.

    private static readonly string[] AssetKeys =
    [
        "FxRateToBase", "BaseCurrencyMarketValue", "ValuationSpread",
        "YieldToMaturity", "MacaulayDuration", "ModifiedDuration", "EffectiveDuration", "Convexity"
    ];

    private static readonly string[] FundKeys = ["CalculatedBaseMarketValue"];

    private static readonly string[] ConstituentKeys =
    [
        "Weight", "BaseValue", "ModifiedDuration", "EffectiveDuration", "ValuationSpread"
    ];

    /// <summary>
    /// Each array lists the cell names the matching section tags. A key added here without a step
    /// carrying the same tag passes the gate but still resolves to null.
    /// </summary>
    private static readonly string[] LiabilityKeys = ["FxRateToBase", "BaseCurrencyBel"];

    private static readonly string[] OtherLiabilityKeys = ["FxRateToBase", "BaseCurrencyAmount"];

    private static readonly string[] DerivativeKeys = ["BaseCurrencyMtm"];

    private static readonly string[] SftKeys = ["BaseCurrencyValue"];

    /// <summary>
    /// Summary and metrics cells are registered twice in Cells, bare and with their prefix, so
    /// grids and dashboard cards can address them either way.
    /// </summary>
    private static readonly string[] SummaryProperties =
    [
        "TotalAssets", "PhysicalAssets", "DerivativeAssets", "FinancingAssets",
        "BestEstimateLiabilities", "OtherLiabilities",
        "DerivativeLiabilities", "FinancingLiabilities", "ValuationLiabilities",
        "ValuationNetAssets"
    ];

    private static readonly string[] MetricsProperties =
    [
        "FixedIncomeMarketValue", "FixedIncomeModifiedDuration", "FundLookThroughMarketValue",
        "GroupedOrTargetFundShare", "TotalMarketValue", "WeightedAverageDuration"
    ];

    private static readonly string[] HedgeKeys =
    [
        "PhysicalAssets", "FinancingAssets", "PhysicalAssetWeight",
        "PhysicalLiabilities", "FinancingLiabilities", "NetPhysicalExposure",
        "DerivativeHedgeExposure", "ResidualExposure", "HedgeRatio", "HedgeRatioDisplay"
    ];

    /// <summary>Cell keys of the cards shown on the dashboard's valuation page.</summary>
    public static IReadOnlyList<string> DashboardKeys { get; } =
    [
        "Summary.TotalAssets", "Summary.ValuationLiabilities", "Summary.ValuationNetAssets",
        "Summary.PhysicalAssets", "AssetMetrics.FixedIncomeMarketValue",
        "AssetMetrics.FixedIncomeModifiedDuration", "AssetMetrics.FundLookThroughMarketValue",
        "AssetMetrics.GroupedOrTargetFundShare"
    ];

    /// <summary>The row types this explainer covers and the cell keys each accepts.</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(AssetInput)] = AssetKeys,
        [typeof(FundInput)] = FundKeys,
        [typeof(FundConstituentScrRow)] = ConstituentKeys,
        [typeof(LiabilityInput)] = LiabilityKeys,
        [typeof(OtherLiabilityInput)] = OtherLiabilityKeys,
        [typeof(DerivativeInput)] = DerivativeKeys,
        [typeof(SecuritiesFinancingTransactionInput)] = SftKeys,
        [typeof(CalculationSummary)] = [.. SummaryProperties.Select(x => "Summary." + x), .. SummaryProperties],
        [typeof(AssetPortfolioMetrics)] = [.. MetricsProperties.Select(x => "AssetMetrics." + x), .. MetricsProperties],
        [typeof(CurrencyHedgeProfileRow)] = HedgeKeys,
        [typeof(BalanceSheetSlice)] = ["Amount", "Percentage"],
        [typeof(DashboardMetric)] = ["DisplayValue", "Amount"]
    };

    /// <summary>
    /// Lookup form of Cells: one case-insensitive set per row type, so the gate in Explain accepts
    /// "basecurrencybel" as well as "BaseCurrencyBel".
    /// </summary>
    private static readonly Dictionary<Type, HashSet<string>> CellLookup =
        Cells.ToDictionary(x => x.Key, x => new HashSet<string>(x.Value, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Invariant culture for every number printed into labels and summaries, so output does not
    /// depend on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------------
    // Item explanations

    private static string Upper(string id) => (id ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Fallback section when no result exists for the requested ID. The single step is marked
    /// Unavailable and the whole section is built with that status.
    /// </summary>
    private static ExplanationSection Missing(ExplanationContext context, string what, string id)
    {
        var b = NewBuilder(context);
        b.Group("Valuation result", string.Empty);
        b.Add(new ExplanationStep
        {
            Key = "val.missing",
            Label = "Valuation result for this item",
            Status = ExplanationStatus.Unavailable,
            Note = $"The latest calculation has no {what} with ID {id}. Recalculate after checking the item's inputs.",
            Source = "Latest calculation"
        });
        b.Headline("val.missing");
        b.Summary($"No valuation is available for this {what}. Recalculate after checking the item's inputs.");
        return b.Build(ExplanationStatus.Unavailable);
    }

    /// <summary>
    /// Every section shares the regime code, its registry title and the reporting currency, so
    /// amounts without an explicit unit are in the reporting currency.
    /// </summary>
    private static ExplanationBuilder NewBuilder(ExplanationContext context) =>
        new(RegimeCode, ExplanationRegistry.RegimeTitle(RegimeCode), context.ReportingCurrency);

    /// <summary>
    /// Trimmed, case-insensitive ID comparison. Two nulls compare equal, but null against an empty
    /// or blank string does not, because null?.Trim() stays null.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The trimmed upper-case currency code, or empty when none is given.</summary>
    private static string Code(string? currency) => string.IsNullOrWhiteSpace(currency) ? string.Empty : currency.Trim().ToUpperInvariant();

    /// <summary>A number the way the application's grids print amounts.</summary>
    private static string Money(double value) => value.ToString("#,##0.00", Inv);

    /// <summary>Clips a free-text label so that it fits a step label.</summary>
    private static string Clip(string? text, int length = 60)
    {
        var value = (text ?? string.Empty).Trim();
        // Example: a 70-character label with length 60 keeps its first 59 characters, trims
        // trailing spaces and appends "…", so the result is at most 60 characters.
        return value.Length <= length ? value : value[..(length - 1)].TrimEnd() + "…";
    }

    /// <summary>Report text in plain form.</summary>
    private static string Plain(string? text) => IcsExplainer.Plain(text);

    /// <summary>One row of an <see cref="ExplanationTable"/>.</summary>
    private static object?[] TableRow(params object?[] cells) => cells;

    /// <summary>
    /// Builds the formula text for n operands. Example: count 3 with "+" gives "{0}+{1}+{2}"; count
    /// 0 gives an empty string, which SumItems replaces with "0".
    /// </summary>
    private static string Placeholders(int count, string separator) =>
        string.Join(separator, Enumerable.Range(0, count).Select(i => "{" + i.ToString(Inv) + "}"));

    /// <summary>
    /// Reads back the number already recorded under a step key; null when the key was never added
    /// or the step has no value.
    /// </summary>
    private static double? ValueOf(ExplanationBuilder b, string key) => b.Get(key)?.Value;

    /// <summary>
    /// A computed step validated against the model's own number: when the
    /// formula, re-read from the step's own operands, reproduces the reported
    /// value, the step is a computation; otherwise the number is the model's,
    /// shown as a labelled input with the original formula as its source.
    /// </summary>
    private static string Derive(ExplanationBuilder b, string key, string label, double? value,
        string expression, IReadOnlyList<string> operands, ExplanationFormat format, string formula,
        string fallbackSource, RegulationReference? reference = null, IReadOnlyList<string>? cells = null,
        string note = "", string? unit = null)
    {
        // A missing or non-finite model number becomes a not-applicable step carrying the caller's
        // note, or a default note when none is given, instead of being shown as a value.
        if (!value.HasValue || !double.IsFinite(value.Value))
        {
            return b.NotApplicable(key, label, string.IsNullOrWhiteSpace(note) ? "Not calculated for this item." : note,
                format, reference, cells);
        }

        // Calc is used only when the operands really give the reported number. Otherwise the
        // model's value is shown as an input with fallbackSource, so a formula is never displayed
        // next to a number it does not produce.
        return Reproduces(b, expression, operands, value.Value)
            ? b.Calc(key, label, value, expression, operands, format, formula, reference, unit, note, cells: cells)
            : b.Input(key, label, value, format, fallbackSource, reference, unit, note, cells: cells);
    }

    /// <summary>True when substituting the operands' values into the expression gives the reported value.</summary>
    private static bool Reproduces(ExplanationBuilder b, string expression, IReadOnlyList<string> operands, double value)
    {
        // Operands are step keys, not numbers. Each one is read back from the builder, and a
        // missing or non-finite operand stops the check, so Derive falls back to an input.
        var values = new double?[operands.Count];
        for (var i = 0; i < operands.Count; i++)
        {
            var operand = b.Get(operands[i])?.Value;
            if (operand is null || !double.IsFinite(operand.Value))
            {
                return false;
            }

            values[i] = operand.Value;
        }

        // An expression that cannot be evaluated or gives a non-finite result (for example a
        // quotient with a zero divisor) also counts as not reproducing.
        if (!ExplanationExpression.TryEvaluate(expression, values, out var evaluated, out _) || !double.IsFinite(evaluated))
        {
            return false;
        }

        // Mixed tolerance: absolute 1e-6 for small numbers, relative 1e-7 for large ones. Example:
        // value 1,000,000 gives a tolerance of 0.1; value 5 gives 0.000001.
        var tolerance = Math.Max(1e-6, 1e-7 * Math.Max(Math.Abs(value), Math.Abs(evaluated)));
        return Math.Abs(value - evaluated) <= tolerance;
    }

    /// <summary>
    /// A total computed as a visible sum of the items it contains. Long item
    /// lists are shown as a table and the total stated with its source; the
    /// model's own total is always the result.
    /// </summary>
    private static string SumItems(ExplanationBuilder b, string key, string label, double? total,
        IReadOnlyList<(string Label, double Value)> items, string itemSource, string totalSource,
        RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string note = "",
        string? unit = null, string tableTitle = "Items included")
    {
        // The table column needs a unit, so it defaults to the builder's reporting currency; the
        // steps themselves get the caller's unit unchanged.
        var unitName = unit ?? b.Currency;
        // Example: 75 items exceed 60, so they go into a table and the total is shown as a stated
        // input. With 250 items only 200 rows appear and the note says "The first 200 of 250 items
        // are shown."
        if (items.Count > MaxSumItems)
        {
            b.Table(new ExplanationTable
            {
                Title = tableTitle,
                Columns =
                [
                    new ExplanationTableColumn("Item", ExplanationFormat.Text),
                    new ExplanationTableColumn("Amount", ExplanationFormat.Amount, unitName)
                ],
                Rows = items.Take(MaxTableRows).Select(x => TableRow(x.Label, x.Value)).ToList(),
                Note = items.Count > MaxTableRows ? $"The first {MaxTableRows} of {items.Count} items are shown." : string.Empty
            });
            // In the table form, no step is derived; the model's total is stated with totalSource
            // as its source.
            return b.Input(key, label, total, ExplanationFormat.Amount, totalSource, reference, unit, note, cells: cells);
        }

        var keys = new List<string>();
        for (var i = 0; i < items.Count; i++)
        {
            // Item steps are keyed "<key>.item0", "<key>.item1", … so several sums in one section
            // do not collide, provided their base keys differ.
            keys.Add(b.Input(key + ".item" + i.ToString(Inv), Clip(items[i].Label, MaxSumItems), items[i].Value,
                ExplanationFormat.Amount, itemSource, reference, unit));
        }

        // With no items the formula is "0": a model total of 0 reproduces and is shown as
        // computed, and any other total falls back to an input labelled with totalSource.
        return Derive(b, key, label, total,
            expression: keys.Count == 0 ? "0" : Placeholders(keys.Count, "+"),
            keys, ExplanationFormat.Amount,
            formula: keys.Count == 0 ? "No items" : "Sum of the items",
            fallbackSource: totalSource, reference, cells, note, unit);
    }

    /// <summary>Multiplier to the reporting currency, or null when no rate exists.</summary>
    private static double? Rate(ExplanationContext context, string? currency)
    {
        // A failed rate lookup of the listed exception types is treated as "no rate", so callers
        // show a not-applicable step instead of failing the whole explanation.
        try
        {
            // Converts from the item's currency to the run's reporting currency; a null currency
            // is passed as an empty code.
            return FxConverter.TryRate(context.Run, currency ?? string.Empty, context.Run.ReportingCurrency, out var rate)
                ? rate
                : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.IO.InvalidDataException)
        {
            return null;
        }
    }

    // ---- Assets ---------------------------------------------------------

    private static ExplanationSection AssetSection(AssetInput input, AssetResult result, ExplanationContext context, bool withCashflows)
    {
        // Builds an asset section. The local value is either stated (cashflow model) or derived
        // from the target market value; it is converted by the result's exchange rate, then fund
        // look-through or spread calibration and analytics are added.
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var local = Code(result.Currency);
        var isFund = input.IsFund;
        // Fixed income here means the engine's fixed-income model assets plus securitisations; the
        // same flag decides below whether analytics are labelled as calculated.
        var fixedIncome = SolvencyCalculationEngine.IsFixedIncomeModelAsset(input) || SecuritisationValuation.IsSecuritisation(input);
        // Funds are never model-valued, even when flagged interest-rate sensitive; they are valued
        // at units × price.
        var modelValued = !isFund && (input.InterestRateSensitive || fixedIncome);

        // Group text follows the same three-way split as the valuation: fund, cashflow model, or
        // plain market value.
        b.Group("Market value and currency", isFund
            ? "The fund holding is valued at its market value (units × price) and converted to the reporting currency" + ValuationReferences.InBrackets(v.AssetsNote) + "."
            : modelValued
                ? "The asset is valued by discounting its cashflows at the market curve plus a spread, then converted to the reporting currency" + ValuationReferences.InBrackets(v.AssetsNote) + "."
                : "The asset is valued at its market value and converted to the reporting currency" + ValuationReferences.InBrackets(v.AssetsNote) + ".");
        b.Text("val.a.class", "Asset class", result.AssetClass, "Assets tab: asset class");
        // Target is the local market value the spread solver aims at; it is also the operand for a
        // market-valued asset's local value and for the calibration difference.
        var target = AddTargetValue(b, input, local, v);

        string localValue;
        if (modelValued)
        {
            // The local value of a rate-sensitive asset is the present value of
            // its discounted schedule; it is stated, not re-derived.
            localValue = b.Input("val.a.local", "Value from discounted cashflows (local)", result.LocalBaseValue,
                ExplanationFormat.Amount,
                "Projected cashflows discounted at the market curve plus the valuation spread (see the cashflow table in Investigate)",
                v.Hierarchy, unit: local);
        }
        else
        {
            // For market-valued assets the local value is checked as equal to the target ("{0}");
            // if the result differs beyond tolerance, it is stated as an input instead.
            localValue = Derive(b, "val.a.local", "Value (local)", result.LocalBaseValue, "{0}", new[] { target },
                ExplanationFormat.Amount, "Market value", "Value in local currency", v.MarketValue,
                unit: local);
        }

        // The exchange rate is taken from the result, not recalculated; the source text only
        // describes where it came from.
        var fx = b.Input("val.a.fx", "Exchange rate to reporting currency", result.FxRateToBase, ExplanationFormat.Factor,
            Same(local, b.Currency) ? "Same currency as the reporting currency" : $"FX rates tab: {local} to {b.Currency} (via a common currency when needed)",
            cells: ["FxRateToBase"]);
        // Example: local value 985,000 at rate 1.1 gives 1,083,500 in reporting currency; if the
        // result's base value differs beyond tolerance, the step shows the model's number as an
        // input.
        var baseValue = Derive(b, "val.a.value", "Value in reporting currency", result.BaseValue, "{0}*{1}",
            new[] { localValue, fx }, ExplanationFormat.Amount, "Local value × exchange rate",
            "Value in reporting currency", v.MarketValue, cells: ["BaseCurrencyMarketValue"]);
        b.GroupResult(baseValue);

        // Funds get the look-through table; every other asset gets the spread section, which
        // itself explains non-model assets briefly.
        if (isFund)
        {
            AddFundLookThrough(b, input, result, v);
        }
        else
        {
            AddSpreadCalibration(b, input, result, context, withCashflows, target, modelValued);
        }

        // Cash-flow analytics are shown for every asset; the fixed-income flag only changes the
        // source text of non-override figures.
        AddAnalytics(b, input, result.PvWeightedDuration, fixedIncome);
        b.Headline(baseValue);
        // Same-currency assets end with a full stop. Otherwise the conversion is spelled out, for
        // example "(985,000.00 EUR × 1.1)", with the rate printed to at most six decimals.
        b.Summary("Value in the reporting currency: " + Money(result.BaseValue) + " " + b.Currency +
            (Same(local, b.Currency) ? "." : $" ({Money(result.LocalBaseValue)} {local} × {result.FxRateToBase.ToString("0.######", Inv)})."));
        return b.Build();
    }

    /// <summary>The value the spread solver targets: the market value, else the notional/dirty-price figure.</summary>
    private static string AddTargetValue(ExplanationBuilder b, AssetInput input, string local, ValuationReferences v)
    {
        // Only a positive market value is used. Zero or negative values fall through to notional ×
        // dirty price.
        if (input.MarketValue > 0)
        {
            return b.Input("val.a.target", "Market value (local)", input.MarketValue, ExplanationFormat.Amount,
                "Assets tab: market value (local currency)", v.MarketValue, local);
        }

        var notional = b.Input("val.a.notional", "Notional (local)", input.Notional, ExplanationFormat.Amount, "Assets tab: notional", unit: local);
        var price = b.Input("val.a.price", "Dirty price per 100", input.DirtyPricePer100, ExplanationFormat.Number, "Assets tab: dirty price per 100");
        // Calc, not Derive, because the value is computed right here from the same inputs.
        // Example: notional 1,000,000 at a dirty price of 98.5 gives 985,000.
        return b.Calc("val.a.target", "Market value (local)", input.Notional * input.DirtyPricePer100 / 100d,
            "{0}*{1}/100", new[] { notional, price }, ExplanationFormat.Amount,
            "Notional × dirty price ÷ 100 (no market value supplied)", v.MarketValue, unit: local);
    }

    /// <summary>
    /// The valuation spread and its calibration: the spread is solved by
    /// bisection so the discounted cashflows equal the market value, and the
    /// first payments of the calibrated schedule show how the value is built.
    /// </summary>
    private static void AddSpreadCalibration(ExplanationBuilder b, AssetInput input, AssetResult result,
        ExplanationContext context, bool withCashflows, string target, bool rateSensitive)
    {
        var v = context.ValuationReferences;
        b.Group("Valuation spread", rateSensitive
            ? "The spread over the market curve at which the discounted cashflows reproduce the market value."
            : "No cashflow model: the market value is used directly.");
        // The status is compared as exact text, so a differently spelled status is not treated as
        // unsolved.
        var notSolved = rateSensitive && result.SpreadCalibrationStatus == "Not solved";
        // The source text is chosen in order: not used (no cashflow model), not solved, solved or
        // auto-calibrated, or taken as entered. An unsolved spread also marks the step as partial
        // and carries the result's valuation note.
        var spread = b.Input("val.a.spread", "Valuation spread", input.ValuationSpread, ExplanationFormat.Rate,
            !rateSensitive ? "Assets tab: valuation spread (not used for this asset)"
            : notSolved ? "Not solved: no spread reproduces the market value, so the Assets tab spread is used"
            : result.SpreadCalibrationStatus == "Solved" || input.AutoCalibrateSpread ? "Solved so the discounted cashflows equal the market value (bisection)"
            : "Assets tab: valuation spread (not solved)", v.Hierarchy,
            note: notSolved ? result.ValuationNote : string.Empty,
            status: notSolved ? ExplanationStatus.Partial : null, cells: ["ValuationSpread"]);

        if (notSolved)
        {
            // When unsolved, the residual shows how far the model value at the entered spread is
            // from the market value, in the asset's currency.
            b.Input("val.a.residual", "Model value − market value (spread not solved)", result.SpreadCalibrationResidual, ExplanationFormat.Amount,
                "Model value at the Assets tab spread less the market value", unit: Code(result.Currency));
            b.Issue("The valuation spread could not be solved for this asset: the value shown is the model value at the Assets tab spread, not the market value.");
        }

        // Any note about a large government spread is added as an issue, and only for
        // rate-sensitive assets.
        var note = rateSensitive ? SpreadCalibrationStatuses.LargeGovernmentSpreadNote(input, result.SpreadCalibrationStatus, result.SolvedValuationSpread) : string.Empty;
        if (note.Length > 0)
        {
            b.Issue(note);
        }

        // Named in the notes whenever the model substitutes a value the user did not supply.
        if (rateSensitive && InflationLinkedGiltEngine.UsesAssumedFirstIssueDate(input))
        {
            // Raised whenever the engine reports an assumed first issue date, so the substitution
            // is visible in the explanation.
            b.Issue("The first issue date is missing: the base reference index is taken 12 months before the valuation date. Supply the first issue date or the base reference index.");
        }

        // For inflation-linked government bonds whose index sources use another currency, the
        // sources' own note is raised as an issue.
        if (rateSensitive && InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(input))
        {
            var sources = InflationIndexSources.For(context.Run, input.Currency, input.InflationIndexType);
            if (sources is not null && sources.UsesOtherCurrency)
            {
                b.Issue(sources.BondNote());
            }
        }

        // Issues above are raised before these early exits, so they appear both in cell
        // explanations and in full item explanations.
        if (!rateSensitive)
        {
            b.GroupResult(spread);
            return;
        }

        // Cell explanations stop here: the schedule is only prepared for item explanations, which
        // request cashflows.
        if (!withCashflows)
        {
            b.GroupResult(spread);
            return;
        }

        // A failed or empty schedule ends the section on the spread; the lookup itself raises an
        // issue when the schedule could not be prepared.
        var investigation = AssetInvestigationFor(input, context, b);
        if (investigation is null || investigation.Rows.Count == 0)
        {
            b.GroupResult(spread);
            return;
        }

        // The present value of every projected payment, the sum of which is the
        // model value the spread solver compares with the market value.
        var local = Code(result.Currency);
        // From here rows has at least one entry, which the first-payment steps below rely on.
        var rows = investigation.Rows;
        b.Group("Cashflows and discounting", "Each payment × discount factor at (market swap rate + spread); the sum is the model value.");
        b.Table(new ExplanationTable
        {
            Title = "Projected cashflows",
            Columns =
            [
                new ExplanationTableColumn("Period", ExplanationFormat.Count),
                new ExplanationTableColumn("Time", ExplanationFormat.Years),
                new ExplanationTableColumn("Payment", ExplanationFormat.Amount, local),
                new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                new ExplanationTableColumn("Present value", ExplanationFormat.Amount, local),
                new ExplanationTableColumn("Present value (upward shock)", ExplanationFormat.Amount, local),
                new ExplanationTableColumn("Present value (downward shock)", ExplanationFormat.Amount, local)
            ],
            Rows = rows.Take(MaxTableRows).Select(r => TableRow(
                (double)r.Period, r.TimeYears, r.TotalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor,
                r.BasePv, r.UpPv, r.DownPv)).ToList(),
            Note = rows.Count > MaxTableRows ? $"The first {MaxTableRows} of {rows.Count} payments are shown." : "Local currency; the shocked values feed the Solvency II interest charge."
        });
        // Coupon detail appears only when some rows carry a coupon note.
        AddCouponDetail(b, input, rows);
        var first = rows[0];
        var firstTime = b.Input("val.cf.t", "First payment: time", first.TimeYears, ExplanationFormat.Years, "Cashflow table, first row");
        var firstAmount = b.Input("val.cf.amount", "First payment: amount", first.TotalCashflow, ExplanationFormat.Amount, "Cashflow table, first row", unit: local);
        var firstSwap = b.Input("val.cf.swap", "First payment: market swap rate", first.MarketSwapRate, ExplanationFormat.Rate,
            "Interest curves tab: market swap curve at the payment time", v.RiskFreeRates);
        // The discount rate is checked as swap rate plus the spread step's value, which is the
        // Assets tab spread. If the schedule used a different spread, the model's rate is shown as
        // an input instead.
        var firstRate = Derive(b, "val.cf.rate", "First payment: discount rate", first.BaseDiscountRate, "{0}+{1}",
            new[] { firstSwap, spread }, ExplanationFormat.Rate, "Market swap rate + valuation spread",
            "Cashflow table: discount rate");
        // Example: rate 3% at 2 years gives 1 ÷ 1.03² ≈ 0.9426. The MAX keeps the base positive
        // when the rate is at or below −100%.
        var firstDf = Derive(b, "val.cf.df", "First payment: discount factor", first.BaseDiscountFactor,
            "1/POWER(MAX(0.000001,1+{0}),{1})", new[] { firstRate, firstTime }, ExplanationFormat.Factor,
            "1 ÷ (1 + rate)^time", "Cashflow table: discount factor");
        Derive(b, "val.cf.pv", "First payment: present value", first.BasePv, "{0}*{1}", new[] { firstAmount, firstDf },
            ExplanationFormat.Amount, "Payment × discount factor", "Cashflow table: present value", unit: local);

        // One item per payment, labelled by period, so the model value is shown as a visible sum
        // up to 60 payments.
        var items = rows.Select(r => (Clip("Present value of payment " + r.Period.ToString(Inv), MaxSumItems), r.BasePv)).ToList();
        // The investigation's model value is the checked total; with more than 60 payments it is
        // stated with the table as support.
        var modelValue = SumItems(b, "val.cf.total", "Model value (sum of present values)", investigation.ModelBaseValue, items,
            "Payment × discount factor (cashflow table)", "Sum of the present values in the cashflow table",
            v.Hierarchy, unit: local);
        // Example: model value 985,000.40 against target 985,000 gives 0.40, which is expected to
        // be near zero when the spread was solved.
        Derive(b, "val.cf.difference", "Model value − market value", investigation.CalibrationDifference, "{0}-{1}",
            new[] { modelValue, target }, ExplanationFormat.Amount, "Model value − market value",
            "Calibration difference", note: "Close to zero when the spread is solved.", unit: local);
        b.GroupResult(modelValue);
    }

    /// <summary>The coupon periods that changed the schedule, when the detail is present.</summary>
    private static void AddCouponDetail(ExplanationBuilder b, AssetInput input, IReadOnlyList<AssetValuationRow> rows)
    {
        // Only rows with a coupon note are listed, capped at 200.
        var detail = rows.Where(r => !string.IsNullOrWhiteSpace(r.CouponNote)).Take(MaxTableRows).ToList();
        if (detail.Count == 0)
        {
            return;
        }

        // The index column is blank for fixed coupons; the note explains either how floating
        // indices are formed or how a negative accrual start is read.
        b.Table(new ExplanationTable
        {
            Title = "Coupon detail",
            Columns =
            [
                new ExplanationTableColumn("Period", ExplanationFormat.Count),
                new ExplanationTableColumn("Accrual from", ExplanationFormat.Years),
                new ExplanationTableColumn("Accrual length", ExplanationFormat.Years),
                new ExplanationTableColumn("Index rate", ExplanationFormat.Rate),
                new ExplanationTableColumn("Coupon rate", ExplanationFormat.Rate),
                new ExplanationTableColumn("Coupon", ExplanationFormat.Amount, Code(input.Currency)),
                new ExplanationTableColumn("Note", ExplanationFormat.Text)
            ],
            Rows = detail.Select(r => TableRow(
                (double)r.Period, r.AccrualStartYears, r.AccrualYears,
                input.IsFloating ? r.IndexRate : null,
                r.CouponRate, r.CouponCashflow, Plain(r.CouponNote))).ToList(),
            Note = input.IsFloating
                ? "Floating coupons: index = forward rate (DF(start) ÷ DF(end) − 1) ÷ accrual length on the projection curve, or the fixing already known for the period in progress; coupon rate = index + margin. Times in years from the valuation date."
                : "Times in years from the valuation date; a negative accrual start is the period in progress (its full coupon is paid, the accrued part is in the dirty price)."
        });

        // The first period is where a floating coupon is set from the curve or from a known fixing.
        var first = detail[0];
        if (input.IsFloating && first.AccrualYears > 0d)
        {
            // Only a floating first period with a positive accrual gets its own step from the
            // coupon note.
            b.Text("val.cf.coupon", "First coupon: index and accrual", Plain(first.CouponNote), "Coupon detail table, first row");
        }
    }

    /// <summary>The asset's projected cashflow schedule, cached in the context or prepared from the engine.</summary>
    private static AssetInvestigation? AssetInvestigationFor(AssetInput input, ExplanationContext context, ExplanationBuilder b)
    {
        // The schedule is cached in the context, so it is prepared once per item.
        var holder = context.GetOrAdd("VAL|investigation|asset|" + Upper(input.Id), () => Investigate(() => context.Engine.InvestigateAsset(context.Run, input)));
        // An empty holder means the engine call failed; the issue tells the reader that the values
        // above come from the calculation.
        if (holder?.Value is null)
        {
            b.Issue("The cashflow schedule could not be prepared for this asset; the values above come from the calculation.");
        }

        return holder?.Value;
    }

    /// <summary>
    /// Hands already-prepared per-period cashflow investigations to the
    /// explanations of the matching run objects, so an asset or liability whose
    /// schedule the user has opened with "Investigate" is explained row by row
    /// without preparing the schedule again.
    /// </summary>
    public static void UseInvestigation(ExplanationContext context, object investigation)
    {
        // Only the context is checked. An investigation of another type, or null, matches no case
        // and is ignored.
        ArgumentNullException.ThrowIfNull(context);
        // Keys must match those used by the *InvestigationFor methods, which is how a schedule
        // opened elsewhere is found when the item is explained.
        switch (investigation)
        {
            case AssetInvestigation asset:
                context.GetOrAdd("VAL|investigation|asset|" + Upper(asset.Input.Id), () => new InvestigationHolder<AssetInvestigation>(asset));
                break;
            case LiabilityInvestigation liability:
                context.GetOrAdd("VAL|investigation|liability|" + Upper(liability.Input.Id), () => new InvestigationHolder<LiabilityInvestigation>(liability));
                break;
            case DerivativeInvestigation derivative:
                context.GetOrAdd("VAL|investigation|derivative|" + Upper(derivative.Input.Id), () => new InvestigationHolder<DerivativeInvestigation>(derivative));
                break;
            case SecuritiesFinancingTransactionInvestigation sft:
                context.GetOrAdd("VAL|investigation|sft|" + Upper(sft.Input.Id), () => new InvestigationHolder<SecuritiesFinancingTransactionInvestigation>(sft));
                break;
        }
    }

    /// <summary>
    /// Wraps a possibly-null investigation so a failed preparation still gives a non-null object to
    /// store under its key.
    /// </summary>
    private sealed class InvestigationHolder<T>(T? value) where T : class
    {
        public T? Value { get; } = value;
    }

    /// <summary>An investigation that cannot be prepared gives an empty holder, leaving the calculated figure on the page.</summary>
    private static InvestigationHolder<T>? Investigate<T>(Func<T> investigate) where T : class
    {
        // Any failure except running out of memory is logged as a warning and turned into an empty
        // holder, so the explanation continues without the schedule.
        try
        {
            return new InvestigationHolder<T>(investigate());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.TraceWarning("Valuation cashflow schedule: {0}", ex.Message);
            return new InvestigationHolder<T>(null);
        }
    }

    /// <summary>A fund holding: its value is split over its look-through holdings by weight.</summary>
    private static void AddFundLookThrough(ExplanationBuilder b, AssetInput input, AssetResult result, ValuationReferences v)
    {
        // Look-through values are reported by the result; this group only displays them.
        b.Group("Fund look-through", "The fund value is split over its holdings by weight" + ValuationReferences.InBrackets(v.LookThroughNote) + ".");
        b.Text("val.a.mode", "Look-through basis", Plain(result.LookThroughMode), "Funds tab: look-through mode", v.LookThrough);
        // The spread is shown for completeness and tagged to its cell even though a fund is not
        // valued by it.
        b.Input("val.a.spread", "Valuation spread", input.ValuationSpread, ExplanationFormat.Rate,
            "Assets tab: valuation spread (not used: the fund is valued at its market value)", cells: ["ValuationSpread"]);
        // Coverage is the sum of the holding weights, shown as a percentage. Example: weights 0.6
        // and 0.3 give 90% looked through.
        b.Input("val.a.coverage", "Share of the fund looked through", result.LookThroughCoverage, ExplanationFormat.Percent,
            "Sum of the holding weights", v.LookThrough);
        // The holdings table appears only when the result has exposures; it is capped at 200 rows.
        if (result.LookThroughExposures.Count > 0)
        {
            b.Table(new ExplanationTable
            {
                Title = "Look-through holdings",
                Columns =
                [
                    new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                    new ExplanationTableColumn("Class", ExplanationFormat.Text),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Weight", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Value", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Modified duration", ExplanationFormat.Years),
                    new ExplanationTableColumn("Effective duration", ExplanationFormat.Years),
                    new ExplanationTableColumn("Spread", ExplanationFormat.Rate)
                ],
                Rows = result.LookThroughExposures.Take(MaxTableRows).Select(e => TableRow(
                    string.IsNullOrWhiteSpace(e.ReferenceName) ? e.ReferenceId.Trim() : e.ReferenceId.Trim() + " " + e.ReferenceName.Trim(),
                    e.AssetClass, Code(e.Currency), e.Weight, e.BaseValue, e.ModifiedDuration, e.EffectiveDuration, e.ValuationSpread)).ToList(),
                Note = "Each holding's value is the fund value × its weight."
            });
        }
    }

    /// <summary>The fixed-income analytics of the asset, with the source of each figure.</summary>
    private static void AddAnalytics(ExplanationBuilder b, AssetInput input, double? pvWeightedDuration, bool fixedIncome)
    {
        // Local helper: a blank figure gives a not-applicable step, and a value gets a source in
        // order of precedence: override, calculated description, or "not fixed income".
        void Metric(string key, string label, double? shown, double? overrideValue, ExplanationFormat format, string cell, string calculated)
        {
            if (!shown.HasValue)
            {
                b.NotApplicable(key, label, "Blank: not calculated for this asset.", format, cells: [cell]);
            }
            else
            {
                // An override always wins as the source, even for a non-fixed-income asset.
                var source = overrideValue.HasValue ? "Assets tab: override supplied" :
                    fixedIncome ? calculated : "Not a fixed-income asset: no analytics (shown as zero)";
                b.Input(key, label, shown, format, source, cells: [cell]);
            }
        }

        // Each metric is stated from the input row; nothing here is re-derived.
        b.Group("Fixed-income analytics", "Yield solved from the projected cashflows and price; effective duration and convexity from a ±0.25% parallel curve move.");
        Metric("val.an.yield", "Yield to maturity", input.YieldToMaturity, input.YieldToMaturityOverride, ExplanationFormat.Rate,
            "YieldToMaturity", "Rate at which the projected cashflows discount to the market price");
        Metric("val.an.macaulay", "Macaulay duration", input.MacaulayDuration, input.MacaulayDurationOverride, ExplanationFormat.Years,
            "MacaulayDuration", "Present-value-weighted average time of the cashflows at the yield");
        Metric("val.an.modified", "Modified duration", input.ModifiedDuration, input.ModifiedDurationOverride, ExplanationFormat.Years,
            "ModifiedDuration", "Macaulay duration ÷ (1 + yield per period)");
        Metric("val.an.effective", "Effective duration", input.EffectiveDuration, input.EffectiveDurationOverride, ExplanationFormat.Years,
            "EffectiveDuration", "(value after −0.25% − value after +0.25%) ÷ (2 × value × 0.25%)");
        Metric("val.an.convexity", "Convexity", input.Convexity, input.ConvexityOverride, ExplanationFormat.Number,
            "Convexity", "Second-order change in value for a ±0.25% parallel move");
        // The PV-weighted time is only available from a result; look-through-only assets pass null
        // and skip it.
        if (pvWeightedDuration.HasValue)
        {
            b.Input("val.an.pvduration", "Present-value-weighted time", pvWeightedDuration, ExplanationFormat.Years,
                "Σ time × present value ÷ value, at the valuation curve");
        }
    }

    /// <summary>
    /// An asset held only through funds is valued for the look-through but has
    /// no value of its own on the balance sheet; the owning funds carry its value.
    /// </summary>
    private static ExplanationSection LookThroughOnlySection(AssetInput input, ExplanationContext context, bool withFunds)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var local = Code(input.Currency);
        // Builds a section for a holding with no balance-sheet result, valued from its own inputs
        // for the look-through.
        b.Group("Market value and currency", "Held only through funds: its value enters the balance sheet through the owning funds.");
        var target = AddTargetValue(b, input, local, v);
        // No result exists, so the exchange rate is looked up from the run's FX data rather than
        // taken from a result.
        var rate = Rate(context, input.Currency);
        string result;
        if (rate.HasValue)
        {
            var fx = b.Input("val.a.fx", "Exchange rate to reporting currency", rate.Value, ExplanationFormat.Factor,
                Same(local, b.Currency) ? "Same currency as the reporting currency" : "FX rates tab: " + local + " to " + b.Currency, cells: ["FxRateToBase"]);
            var value = ValueOf(b, target);
            // Example: target 500,000 at rate 0.9 gives 450,000. A missing target value counts as
            // 0.
            result = b.Calc("val.a.value", "Value in reporting currency", value.GetValueOrDefault() * rate.Value, "{0}*{1}", new[] { target, fx },
                ExplanationFormat.Amount, "Market value × exchange rate", v.MarketValue,
                note: "Not on the balance sheet directly: counted inside the owning funds.", cells: ["BaseCurrencyMarketValue"]);
        }
        else
        {
            // Without a rate, both the rate and value steps are not applicable but keep their cell
            // tags, so the cells still resolve.
            b.NotApplicable("val.a.fx", "Exchange rate to reporting currency", $"No exchange rate from {local} to {b.Currency}.", ExplanationFormat.Factor, cells: ["FxRateToBase"]);
            result = b.NotApplicable("val.a.value", "Value in reporting currency", $"No exchange rate from {local} to {b.Currency}.", ExplanationFormat.Amount, cells: ["BaseCurrencyMarketValue"]);
        }

        if (withFunds)
        {
            // Owners are the result assets whose look-through includes this holding as an actual
            // asset. Only item explanations (withFunds) list them, capped at 200.
            var owners = context.Results.Assets
                .SelectMany(a => a.LookThroughExposures.Where(e => e.IsActualAsset && Same(e.ReferenceId, input.Id)).Select(e => (Fund: a, e)))
                .Take(MaxTableRows).ToList();
            if (owners.Count > 0)
            {
                b.Table(new ExplanationTable
                {
                    Title = "Owning fund holdings",
                    Columns =
                    [
                        new ExplanationTableColumn("Fund holding", ExplanationFormat.Text),
                        new ExplanationTableColumn("Weight", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Owned value", ExplanationFormat.Amount, b.Currency)
                    ],
                    Rows = owners.Select(x => TableRow(x.Fund.Id.Trim(), x.e.Weight, x.e.BaseValue)).ToList()
                });
            }
        }

        // Uses the same fixed-income test as AssetSection; here it also decides whether the spread
        // source says "solved".
        var rateSensitive = SolvencyCalculationEngine.IsFixedIncomeModelAsset(input) || SecuritisationValuation.IsSecuritisation(input);
        b.Group("Valuation spread and analytics", "The holding is valued with its own cashflows for the fund look-through.");
        b.Input("val.a.spread", "Valuation spread", input.ValuationSpread, ExplanationFormat.Rate,
            rateSensitive && input.AutoCalibrateSpread ? "Solved so the discounted cashflows equal the market value (bisection)" : "Assets tab: valuation spread",
            v.Hierarchy, cells: ["ValuationSpread"]);
        // No PV-weighted time is passed, so that step is omitted.
        AddAnalytics(b, input, null, rateSensitive);
        b.Headline(result);
        b.Summary("Held only through funds: the holding is valued for the look-through; its value enters the balance sheet through the owning funds.");
        // Marked aggregated-only because the value enters the balance sheet only through the
        // owning funds.
        return b.Build(ExplanationStatus.AggregatedOnly);
    }

    // ---- Funds and look-through constituents ----------------------------

    /// <summary>A fund: its value is the sum of its holdings on the balance sheet.</summary>
    private static ExplanationSection? FundSection(FundInput fund, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        // Holdings are fund assets with this fund ID that are not look-through-only, matched to
        // their results. OfType drops holdings with no result.
        var holdings = context.Run.Assets.Where(x => x.IsFund && !x.LookThroughOnly && Same(x.FundId, fund.FundId))
            .Select(x => context.Results.Assets.FirstOrDefault(r => Same(r.Id, x.Id))!).OfType<AssetResult>().ToList();
        // A fund with no valued balance-sheet holding has no explanation.
        if (holdings.Count == 0)
        {
            return null;
        }

        // Cached per fund ID, so each fund's section is built once per context.
        return context.GetOrAdd("VAL|fund|" + Upper(fund.FundId), () =>
        {
            var b = NewBuilder(context);
            b.Group("Fund value", "Sum of the fund's balance-sheet holdings in the reporting currency.");
            var items = holdings.Select(h => (Clip("Value of holding " + h.Id.Trim(), MaxSumItems), h.BaseValue)).ToList();
            // The total passed in is the sum of the same values listed, so up to 60 holdings it is
            // shown as a computed sum.
            var total = SumItems(b, "val.f.value", "Fund value in reporting currency", holdings.Sum(h => h.BaseValue), items,
                "Units × price × exchange rate (Assets tab)", "Sum of the holdings' values", v.MarketValue,
                cells: ["CalculatedBaseMarketValue"]);
            b.Headline(total);
            b.Summary($"Fund {fund.FundId.Trim()}: value {Money(ValueOf(b, total).GetValueOrDefault())} {b.Currency} from {holdings.Count.ToString(Inv)} balance-sheet holding(s).");
            return b.Build();
        });
    }

    /// <summary>One look-through holding of a balance-sheet fund.</summary>
    private static ExplanationSection? ConstituentSection(FundConstituentScrRow row, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        // The constituent's owning fund must have a result; otherwise there is nothing to split.
        var fund = context.Results.Assets.FirstOrDefault(x => Same(x.Id, row.FundAssetId));
        if (fund is null)
        {
            return null;
        }

        // The row is matched to an exposure by reference ID, actual-asset flag and value, because
        // several exposures of one fund may share a reference ID.
        var index = -1;
        for (var i = 0; i < fund.LookThroughExposures.Count; i++)
        {
            var e = fund.LookThroughExposures[i];
            // Example: a base value of 1,000,000 allows a difference of 0.001; values below 1
            // allow 1e-9.
            if (Same(e.ReferenceId, row.ReferenceId) && e.IsActualAsset == row.IsActualAsset
                && Math.Abs(e.BaseValue - row.BaseValue) <= 1e-9 * Math.Max(1d, Math.Abs(row.BaseValue)))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return null;
        }

        // Cached by fund ID and exposure position, so two exposures with the same reference get
        // separate entries.
        return context.GetOrAdd($"{RegimeCode}|constituent|{Upper(fund.Id)}|{index.ToString(Inv)}", () =>
        {
            var b = NewBuilder(context);
            b.Group("Look-through holding", "The fund's value is split over its holdings by weight" + ValuationReferences.InBrackets(v.LookThroughNote) + ".");
            var fundValue = b.Input("val.c.fund", "Fund value in reporting currency", fund.BaseValue, ExplanationFormat.Amount,
                "Assets tab: fund holding " + fund.Id.Trim() + " (units × price × exchange rate)", v.LookThrough);
            var weight = b.Input("val.c.weight", "Holding weight", row.Weight, ExplanationFormat.Percent,
                row.IsActualAsset ? "Fund holdings tab: weight (multiplied through any nested funds)" : "Fund allocations tab: weight", v.LookThrough, cells: ["Weight"]);
            // Example: a fund value of 2,000,000 and weight 0.25 give 500,000; a row value outside
            // tolerance is shown as an input.
            var owned = Derive(b, "val.c.value", "Owned value", row.BaseValue, "{0}*{1}", new[] { fundValue, weight },
                ExplanationFormat.Amount, "Fund value × weight", "Owned value of the holding", v.LookThrough,
                cells: ["BaseValue"]);
            b.Input("val.c.modified", "Modified duration", row.ModifiedDuration, ExplanationFormat.Years,
                row.IsActualAsset ? "The holding's own valuation analytics" : "Fund allocations tab: modified duration", cells: ["ModifiedDuration"]);
            b.Input("val.c.effective", "Effective duration", row.EffectiveDuration, ExplanationFormat.Years,
                row.IsActualAsset ? "The holding's own valuation analytics" : "Fund allocations tab: effective duration (modified duration when blank)", cells: ["EffectiveDuration"]);
            b.Input("val.c.spread", "Valuation spread", row.ValuationSpread, ExplanationFormat.Rate,
                row.IsActualAsset ? "The holding's solved valuation spread" : "Fund allocations tab: valuation spread", cells: ["ValuationSpread"]);
            b.Headline(owned);
            b.Summary($"Look-through holding of fund holding {fund.Id.Trim()}: owned value {Money(row.BaseValue)} {b.Currency}.");
            return b.Build();
        });
    }

    // ---- Liabilities -----------------------------------------------------

    private static ExplanationSection LiabilitySection(LiabilityInput input, LiabilityResult result, ExplanationContext context, bool withCashflows)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var local = Code(result.Currency);
        // A non-zero matching adjustment takes precedence: the volatility adjustment is shown only
        // when there is none, Solvency II is on, and the liability's setting (or the run default
        // when unset) asks for it.
        var matchingAdjustment = SolvencyIiCapitalRules.MatchingAdjustmentRate(context.Run, input);
        var volatilityAdjustment = matchingAdjustment == 0d && context.SolvencyIiOn && (input.UseVa ?? context.Run.UseVa);
        b.Group("Best estimate and currency", "Liability cashflows discounted at the risk-free rate, converted to the reporting currency" + ValuationReferences.InBrackets(v.BestEstimateNote) + ".");
        b.Text("val.l.class", "Liability class", result.LiabilityClass, "Liabilities tab: class");
        if (matchingAdjustment != 0d)
        {
            // The rate is printed in basis points. Example: 0.0035 × 10,000 gives "35 bp".
            b.Text("val.l.curve", "Discount curve", "Risk-free curve plus a matching adjustment of " + (matchingAdjustment * 10000d).ToString("0.##", Inv) + " bp",
                "Liabilities tab: \"ALVIRIO_MatchingAdjustmentBp\" (supplied spread; no volatility adjustment on this liability)", v.MatchingAdjustment,
                input.MaPortfolio.Length > 0
                    ? "The spread is used as entered (the Matching adjustment page works it out for MA portfolio " + input.MaPortfolio + ") and kept under the interest-rate shocks; it moves with the portfolio's asset spreads in the spread risk scenario and the credit-spread scenarios."
                    : "The spread is used as entered and kept under the interest-rate shocks; without an MA portfolio it does not move in the spread risk scenario.");
        }
        else
        {
            b.Text("val.l.curve", "Discount curve", volatilityAdjustment ? "Risk-free curve with volatility adjustment" : "Risk-free curve",
                "Liabilities tab: volatility adjustment setting (or the run default)", volatilityAdjustment ? v.VolatilityAdjustment : v.RiskFreeRates);
        }
        if (!string.IsNullOrWhiteSpace(result.CashflowBasis))
        {
            // The source text is chosen from two exact basis strings; any other basis is described
            // as run-off inputs.
            b.Text("val.l.basis", "Cashflows valued", result.CashflowBasis,
                result.CashflowBasis == "Insurance component projection" ? "Liabilities tab: insurance component terms (projection mode)"
                : result.CashflowBasis == "Supplied cashflows" ? "Cashflows tab: supplied cashflows" : "Liabilities tab: run-off inputs (annual cashflow, escalation, run-off)",
                note: result.CashflowBasisNote);
        }
        // Shown only when either shock multiplier differs from 1 by more than 1e-12.
        if (Math.Abs(result.DynamicLapseUpMultiplier - 1d) > 1e-12 || Math.Abs(result.DynamicLapseDownMultiplier - 1d) > 1e-12)
        {
            b.Text("val.l.lapse", "Dynamic lapse under the interest shocks",
                $"Lapse rate × {result.DynamicLapseUpMultiplier.ToString("0.####", Inv)} (upward shock), × {result.DynamicLapseDownMultiplier.ToString("0.####", Inv)} (downward shock)",
                "Liabilities tab: \"DynamicLapseSensitivity\" × change in the 10-year risk-free rate",
                note: "The multiplier is max(0, 1 + sensitivity × rate change); it applies to the component lapse rate or to the run-off rate.");
        }
        // Needs a non-zero scenario rate change, a non-zero lapse sensitivity and Solvency II on.
        if (Math.Abs(input.ScenarioRiskFreeChange) > 1e-15 && Math.Abs(input.DynamicLapseSensitivity) > 1e-12 && context.SolvencyIiOn)
        {
            b.Text("val.l.lapse.scenario", "Dynamic lapse in the scenario best estimate",
                "Lapse rate × " + LiabilityCashflowBasis.DynamicLapseMultiplier(context.Run, input, CurveScenario.Base).ToString("0.####", Inv) +
                    ": the 10-year risk-free rate is " + (input.ScenarioRiskFreeChange * 10000d).ToString("+0.##;-0.##", Inv) + " bp from Base in this scenario",
                "Liabilities tab: \"DynamicLapseSensitivity\" × change in the 10-year risk-free rate from Base",
                note: "The scenario best estimate is valued on the scenario curves with dynamic lapse measured from the Base curve, so it matches the Solvency II shock of the same size.");
        }
        // Shown only when the scenario moves the linked units; the amount is in the liability's
        // currency.
        if (Math.Abs(result.ScenarioUnitsChange) > 1e-12)
        {
            b.Input("val.l.units.scenario", "Change with the backing units in this scenario", result.ScenarioUnitsChange, ExplanationFormat.Amount,
                "Liabilities tab: \"ALVIRIO_MarketSensitivity\" × the change in the units that back the block from Base",
                unit: local, note: "The linked share of the best estimate follows the units, as in the Solvency II charges: the holdings the workbook identifies as backing unit-linked business, otherwise the whole portfolio pro rata. Shown as a payment at time 0 in the cashflow table.");
        }
        if (Math.Abs(result.TvogAddOn) > 1e-12)
        {
            b.Input("val.l.tvog", "Time value of options and guarantees", result.TvogAddOn, ExplanationFormat.Amount,
                "Liabilities tab: \"TvogAddOn\" (supplied amount, no stochastic model)", v.BestEstimate, unit: local, note: "Included in the best estimate in the base and shocked valuations (shown as a payment at time 0 in the cashflow table).");
        }

        // The reference BEL is comparison only; it feeds the difference step, not the value.
        var reference = b.Input("val.l.reference", "Reference best estimate (local)", input.BaseBel, ExplanationFormat.Amount,
            "Liabilities tab: reference BEL (for comparison only; cashflows are not scaled to it)", unit: local);

        // The schedule is prepared only for item explanations; cell sections state the best
        // estimate directly.
        var investigation = withCashflows ? LiabilityInvestigationFor(input, context, b) : null;
        string localBel;
        if (investigation is not null && investigation.Rows.Count > 0)
        {
            var rows = investigation.Rows;
            b.Table(new ExplanationTable
            {
                Title = "Projected liability cashflows",
                Columns =
                [
                    new ExplanationTableColumn("Period", ExplanationFormat.Count),
                    new ExplanationTableColumn("Time", ExplanationFormat.Years),
                    new ExplanationTableColumn("Payment", ExplanationFormat.Amount, local),
                    new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Present value", ExplanationFormat.Amount, local),
                    new ExplanationTableColumn("Present value (upward shock)", ExplanationFormat.Amount, local),
                    new ExplanationTableColumn("Present value (downward shock)", ExplanationFormat.Amount, local)
                ],
                Rows = rows.Take(MaxTableRows).Select(r => TableRow(
                    (double)r.Period, r.TimeYears, r.CalibratedCashflow, r.BaseDiscountRate, r.BaseDiscountFactor,
                    r.BasePv, r.UpPv, r.DownPv)).ToList(),
                Note = rows.Count > MaxTableRows ? $"The first {MaxTableRows} of {rows.Count} payments are shown." : "Local currency."
            });
            var first = rows[0];
            var firstTime = b.Input("val.cf.t", "First payment: time", first.TimeYears, ExplanationFormat.Years, "Cashflow table, first row");
            var firstAmount = b.Input("val.cf.amount", "First payment: amount", first.CalibratedCashflow, ExplanationFormat.Amount, "Cashflow table, first row", unit: local);
            // Unlike assets, the liability discount rate is stated from the table, not derived
            // from a curve plus spread.
            var firstRate = b.Input("val.cf.rate", "First payment: discount rate", first.BaseDiscountRate, ExplanationFormat.Rate,
                "Risk-free curve at the payment time", v.RiskFreeRates);
            var firstDf = Derive(b, "val.cf.df", "First payment: discount factor", first.BaseDiscountFactor,
                "1/POWER(MAX(0.000001,1+{0}),{1})", new[] { firstRate, firstTime }, ExplanationFormat.Factor,
                "1 ÷ (1 + rate)^time", "Cashflow table: discount factor");
            Derive(b, "val.cf.pv", "First payment: present value", first.BasePv, "{0}*{1}", new[] { firstAmount, firstDf },
                ExplanationFormat.Amount, "Payment × discount factor", "Cashflow table: present value", unit: local);

            var items = rows.Select(r => (Clip("Present value of payment " + r.Period.ToString(Inv), MaxSumItems), r.BasePv)).ToList();
            var bel = SumItems(b, "val.cf.total", "Sum of present values", investigation.ModelBaseBel, items,
                "Payment × discount factor (cashflow table)", "Sum of the present values in the cashflow table",
                v.BestEstimate, unit: local);
            // The best estimate is checked as equal to the sum of present values; a mismatch
            // beyond tolerance shows the model's figure as an input.
            localBel = Derive(b, "val.l.local", "Best estimate (local)", result.LocalBaseBel, "{0}", new[] { bel },
                ExplanationFormat.Amount, "Sum of the present values", "Liability cashflows discounted at the risk-free rate",
                v.BestEstimate, unit: local);
        }
        else
        {
            localBel = b.Input("val.l.local", "Best estimate (local)", result.LocalBaseBel, ExplanationFormat.Amount,
                "Liability cashflows discounted at the risk-free rate (see the cashflow table in Investigate)", v.BestEstimate, unit: local);
        }

        // The value passed in is computed here from the result and the input. Example: BEL
        // 1,050,000 against reference 1,000,000 gives 50,000.
        Derive(b, "val.l.difference", "Difference to the reference best estimate", result.LocalBaseBel - input.BaseBel, "{0}-{1}",
            new[] { localBel, reference }, ExplanationFormat.Amount, "Best estimate − reference", "Best estimate less reference BEL", unit: local);
        var fx = b.Input("val.l.fx", "Exchange rate to reporting currency", result.FxRateToBase, ExplanationFormat.Factor,
            Same(local, b.Currency) ? "Same currency as the reporting currency" : "FX rates tab: " + local + " to " + b.Currency, cells: ["FxRateToBase"]);
        // Example: local BEL 1,050,000 at rate 1.2 gives 1,260,000 in reporting currency.
        var value = Derive(b, "val.l.value", "Best estimate in reporting currency", result.BaseBel, "{0}*{1}",
            new[] { localBel, fx }, ExplanationFormat.Amount, "Local best estimate × exchange rate",
            "Best estimate in reporting currency", v.BestEstimate, cells: ["BaseCurrencyBel"]);
        b.Input("val.l.duration", "Present-value-weighted time", result.PvWeightedDuration, ExplanationFormat.Years,
            "Σ time × present value ÷ best estimate");
        b.GroupResult(value);
        b.Headline(value);
        b.Summary($"Best estimate in the reporting currency: {Money(result.BaseBel)} {b.Currency}.");
        return b.Build();
    }

    private static LiabilityInvestigation? LiabilityInvestigationFor(LiabilityInput input, ExplanationContext context, ExplanationBuilder b)
    {
        var holder = context.GetOrAdd("VAL|investigation|liability|" + Upper(input.Id), () => Investigate(() => context.Engine.InvestigateLiability(context.Run, input)));
        if (holder?.Value is null)
        {
            b.Issue("The cashflow schedule could not be prepared for this liability; the values above come from the calculation.");
        }

        return holder?.Value;
    }

    // ---- Derivatives -----------------------------------------------------

    private static ExplanationSection DerivativeSection(DerivativeInput input, DerivativeResult result, ExplanationContext context, bool withCashflows)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        // Builds a derivative section: the model value (sum of present values) plus a calibration
        // adjustment gives the market value.
        b.Group("Contract value", "Discounted contract cashflows in the reporting currency, adjusted to the current market value when one is supplied.");
        b.Text("val.d.type", "Derivative type", input.DerivativeType, "Derivatives tab: type");
        b.Text("val.d.method", "Valuation method", Plain(result.ValuationMethod), "Chosen by the derivative type");

        var investigation = withCashflows ? DerivativeInvestigationFor(input, context, b) : null;
        string modelValue;
        if (investigation is not null && investigation.Rows.Count > 0)
        {
            var rows = investigation.Rows;
            b.Table(new ExplanationTable
            {
                Title = "Contract cashflows",
                Columns =
                [
                    new ExplanationTableColumn("Leg", ExplanationFormat.Text),
                    new ExplanationTableColumn("Time", ExplanationFormat.Years),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Payment (local)", ExplanationFormat.Number),
                    new ExplanationTableColumn("Exchange rate", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Present value", ExplanationFormat.Amount, b.Currency)
                ],
                Rows = rows.Take(MaxTableRows).Select(r => TableRow(
                    Plain(r.LegLabel), r.TimeYears, Code(r.Currency), r.BaseLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.BaseDiscountFactor, r.BasePv)).ToList(),
                Note = rows.Count > MaxTableRows ? $"The first {MaxTableRows} of {rows.Count} payments are shown." : "Present value = payment × discount factor × exchange rate."
            });
            var first = rows[0];
            // The first payment's amount is in its own leg currency, which may differ per row.
            var firstAmount = b.Input("val.cf.amount", "First payment: amount (local)", first.BaseLocalCashflow, ExplanationFormat.Amount,
                "Cashflow table, first row", unit: Code(first.Currency));
            var firstDf = b.Input("val.cf.df", "First payment: discount factor", first.BaseDiscountFactor, ExplanationFormat.Factor, "Cashflow table, first row");
            var firstFx = b.Input("val.cf.fx", "First payment: exchange rate", first.FxRateToBase, ExplanationFormat.Factor, "FX rates tab");
            // The present value here includes the exchange rate, so it is already in reporting
            // currency, unlike asset and liability rows.
            Derive(b, "val.cf.pv", "First payment: present value", first.BasePv, "{0}*{1}*{2}", new[] { firstAmount, firstDf, firstFx },
                ExplanationFormat.Amount, "Payment × discount factor × exchange rate", "Cashflow table: present value");

            var items = rows.Select(r => (Clip("Present value: " + Plain(r.LegLabel) + ", period " + r.Period.ToString(Inv), MaxSumItems), r.BasePv)).ToList();
            // Uses the value before calibration, so the adjustment below can be shown separately.
            modelValue = SumItems(b, "val.d.model", "Model value (sum of present values)", result.ModelBaseValueBeforeCalibration, items,
                "Payment × discount factor × exchange rate (cashflow table)", "Sum of the present values in the cashflow table",
                v.Hierarchy);
        }
        else
        {
            modelValue = b.Input("val.d.model", "Model value (sum of present values)", result.ModelBaseValueBeforeCalibration, ExplanationFormat.Amount,
                "Contract cashflows discounted on the risk-free curves (see the cashflow table in Investigate)", v.Hierarchy);
        }

        string adjustment;
        // A supplied adjustment is stated. Otherwise it is checked as current market value minus
        // model value, for example 50 − 45 = 5.
        if (input.HasCalibrationAdjustment)
        {
            adjustment = b.Input("val.d.adjustment", "Calibration adjustment", result.CalibrationAdjustmentBase, ExplanationFormat.Amount,
                "Supplied calibration adjustment", v.Hierarchy);
        }
        else
        {
            var current = b.Input("val.d.current", "Current market value (reporting currency)", input.CurrentMtmBase, ExplanationFormat.Amount,
                "Derivatives tab: current market value", v.MarketValue);
            adjustment = Derive(b, "val.d.adjustment", "Calibration adjustment", result.CalibrationAdjustmentBase, "{0}-{1}",
                new[] { current, modelValue }, ExplanationFormat.Amount, "Current market value − model value",
                "Calibration adjustment", v.Hierarchy, note: "Held fixed in every stress scenario.");
        }

        // Example: model value 45 plus adjustment 5 gives 50, the contract value shown in the
        // grid's market-value cell.
        var value = Derive(b, "val.d.value", "Market value in reporting currency", result.BaseValue, "{0}+{1}",
            new[] { modelValue, adjustment }, ExplanationFormat.Amount, "Model value + calibration adjustment",
            "Contract market value", v.MarketValue, cells: ["BaseCurrencyMtm"]);
        if (!string.IsNullOrWhiteSpace(result.ValuationNote))
        {
            b.Text("val.d.note", "Valuation terms", result.ValuationNote, "Derivatives tab: swap structure, collateral and counterparty inputs");
        }
        // The property pattern excludes a null or zero probability; only a positive one adds the
        // informational CVA step.
        if (input.CvaCounterpartyAnnualPd is > 0d)
        {
            // For information only: not deducted from the value.
            b.Input("val.d.cva", "Credit valuation adjustment (for information)", result.CreditValuationAdjustment, ExplanationFormat.Amount,
                "Loss given default × Σ positive exposure × default probability of each period (counterparty default probability from the Derivatives tab)",
                note: "Simplified: the exposure is the present value of the remaining cashflows, without exposure volatility. Not deducted from the value.");
        }

        b.GroupResult(value);
        b.Headline(value);
        // The sign decides the side: zero or above is described as an asset, below zero as a
        // liability.
        b.Summary($"Market value of the contract: {Money(result.BaseValue)} {b.Currency} " +
            (result.BaseValue >= 0d ? "(shown as an asset)." : "(shown as a liability)."));
        return b.Build();
    }

    private static DerivativeInvestigation? DerivativeInvestigationFor(DerivativeInput input, ExplanationContext context, ExplanationBuilder b)
    {
        var holder = context.GetOrAdd("VAL|investigation|derivative|" + Upper(input.Id), () => Investigate(() => context.Engine.InvestigateDerivative(context.Run, input)));
        if (holder?.Value is null)
        {
            b.Issue("The cashflow schedule could not be prepared for this derivative; the values above come from the calculation.");
        }

        return holder?.Value;
    }

    // ---- Securities financing transactions ------------------------------

    private static ExplanationSection SftSection(SecuritiesFinancingTransactionInput input,
        SecuritiesFinancingTransactionResult result, ExplanationContext context, bool withCashflows)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var local = Code(result.Currency);
        b.Group("Financing value", "Financing cashflows discounted, adjusted to the carrying value when one is used; positive values are assets, negative values liabilities.");
        b.Text("val.s.type", "Transaction type", input.TransactionType, "Securities financing tab: type");
        // The side is read from the sign of the result's value, with zero counted as an asset.
        b.Text("val.s.side", "Balance-sheet side", result.BaseValue >= 0d ? "Asset" : "Liability", "Sign of the value");

        var investigation = withCashflows ? SftInvestigationFor(input, context, b) : null;
        string modelValue;
        if (investigation is not null && investigation.Rows.Count > 0)
        {
            var rows = investigation.Rows;
            b.Table(new ExplanationTable
            {
                Title = "Financing cashflows",
                Columns =
                [
                    new ExplanationTableColumn("Event", ExplanationFormat.Text),
                    new ExplanationTableColumn("Time", ExplanationFormat.Years),
                    new ExplanationTableColumn("Payment (local)", ExplanationFormat.Amount, local),
                    new ExplanationTableColumn("Exchange rate", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Discount rate", ExplanationFormat.Rate),
                    new ExplanationTableColumn("Discount factor", ExplanationFormat.Factor),
                    new ExplanationTableColumn("Present value", ExplanationFormat.Amount, b.Currency)
                ],
                Rows = rows.Take(MaxTableRows).Select(r => TableRow(
                    Plain(r.EventType), r.TimeYears, r.BaseLocalCashflow, r.FxRateToBase,
                    r.BaseDiscountRate, r.BaseDiscountFactor, r.BasePv)).ToList(),
                Note = rows.Count > MaxTableRows ? $"The first {MaxTableRows} of {rows.Count} events are shown." : "Present value = payment × exchange rate × discount factor."
            });
            var items = rows.Select(r => (Clip("Present value of event " + r.Period.ToString(Inv), MaxSumItems), r.BasePv)).ToList();
            modelValue = SumItems(b, "val.s.model", "Model value (sum of present values)", result.ModelBaseValueBeforeCalibration, items,
                "Payment × exchange rate × discount factor (cashflow table)", "Sum of the present values in the cashflow table",
                v.Hierarchy);
        }
        else
        {
            modelValue = b.Input("val.s.model", "Model value (sum of present values)", result.ModelBaseValueBeforeCalibration,
                ExplanationFormat.Amount, "Financing cashflows discounted (see the cashflow table in Investigate)", v.Hierarchy);
        }

        string adjustment;
        // Three adjustment cases in order: supplied, derived from the carrying value, or none used
        // (stated as given).
        if (input.HasCalibrationAdjustment)
        {
            adjustment = b.Input("val.s.adjustment", "Calibration adjustment", result.CalibrationAdjustmentBase, ExplanationFormat.Amount,
                "Supplied calibration adjustment");
        }
        else if (input.UseCurrentCarryingValue)
        {
            var carrying = b.Input("val.s.carrying", "Carrying value (local)", input.CurrentCarryingValueLocal, ExplanationFormat.Amount,
                "Securities financing tab: carrying value (local)", unit: local);
            var fx = b.Input("val.s.fx", "Exchange rate to reporting currency", result.FxRateToBase, ExplanationFormat.Factor,
                Same(local, b.Currency) ? "Same currency as the reporting currency" : "FX rates tab: " + local + " to " + b.Currency);
            // Example: carrying value 100 at rate 1.2 less model value 118 gives an adjustment of
            // 2.
            adjustment = Derive(b, "val.s.adjustment", "Calibration adjustment", result.CalibrationAdjustmentBase,
                "{0}*{1}-{2}", new[] { carrying, fx, modelValue }, ExplanationFormat.Amount,
                "Carrying value × exchange rate − model value", "Calibration adjustment", v.Hierarchy);
        }
        else
        {
            adjustment = b.Input("val.s.adjustment", "Calibration adjustment", result.CalibrationAdjustmentBase, ExplanationFormat.Amount,
                "No carrying value used: no adjustment");
        }

        var value = Derive(b, "val.s.value", "Value in reporting currency", result.BaseValue, "{0}+{1}",
            new[] { modelValue, adjustment }, ExplanationFormat.Amount, "Model value + calibration adjustment",
            "Transaction value", v.MarketValue, cells: ["BaseCurrencyValue"]);
        b.GroupResult(value);
        b.Headline(value);
        b.Summary($"Signed value of the transaction: {Money(result.BaseValue)} {b.Currency}.");
        return b.Build();
    }

    private static SecuritiesFinancingTransactionInvestigation? SftInvestigationFor(SecuritiesFinancingTransactionInput input,
        ExplanationContext context, ExplanationBuilder b)
    {
        var holder = context.GetOrAdd("VAL|investigation|sft|" + Upper(input.Id),
            () => Investigate(() => context.Engine.InvestigateSecuritiesFinancingTransaction(context.Run, input)));
        if (holder?.Value is null)
        {
            b.Issue("The cashflow schedule could not be prepared for this transaction; the values above come from the calculation.");
        }

        return holder?.Value;
    }

    // ---- Other liabilities ----------------------------------------------

    private static ExplanationSection OtherLiabilitySection(OtherLiabilityInput input, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var local = Code(input.Currency);
        b.Group("Amount and currency", "Other liabilities are carried at their amount, converted to the reporting currency.");
        var amount = b.Input("val.o.amount", "Amount (local)", input.Amount, ExplanationFormat.Amount, "Other liabilities tab: amount", unit: local);
        string value;
        // Other liabilities have no result, so the rate comes from the run's FX data.
        var rate = Rate(context, input.Currency);
        if (rate.HasValue)
        {
            var fx = b.Input("val.o.fx", "Exchange rate to reporting currency", rate.Value, ExplanationFormat.Factor,
                Same(local, b.Currency) ? "Same currency as the reporting currency" : "FX rates tab: " + local + " to " + b.Currency, cells: ["FxRateToBase"]);
            // Computed directly; for example 10,000 × 0.85 gives 8,500.
            value = b.Calc("val.o.value", "Amount in reporting currency", input.Amount * rate.Value, "{0}*{1}", new[] { amount, fx },
                ExplanationFormat.Amount, "Amount × exchange rate", v.MarketValue, cells: ["BaseCurrencyAmount"]);
        }
        else
        {
            b.NotApplicable("val.o.fx", "Exchange rate to reporting currency", $"No exchange rate from {local} to {b.Currency}.", ExplanationFormat.Factor, cells: ["FxRateToBase"]);
            value = b.NotApplicable("val.o.value", "Amount in reporting currency", $"No exchange rate from {local} to {b.Currency}.", ExplanationFormat.Amount, cells: ["BaseCurrencyAmount"]);
        }

        b.Headline(value);
        // The summary prints the local amount and currency, not the converted figure.
        b.Summary($"Other liability of {Money(input.Amount)} {local} in the reporting currency; counted in valuation liabilities.");
        return b.Build();
    }

    // ---- Overview summary and dashboard ----------------------------------

    private static ExplanationSection SummarySection(ExplanationContext context) =>
        context.GetOrAdd("VAL|summary", () => BuildSummary(context));

    /// <summary>
    /// Every summary total restated from the valuation results it is built from.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext context)
    {
        var v = context.ValuationReferences;
        var s = context.Results.Summary;
        var r = context.Results;
        var b = NewBuilder(context);
        b.Group("Assets", "Physical assets, derivatives with a positive value, financing assets and the reinsurers' share of the best estimates, in the reporting currency" + ValuationReferences.InBrackets(v.BalanceSheetNote) + ".");
        // Each total in this group is shown as a sum of the items it covers, checked against the
        // summary figure; each step also carries its "Metric:" tags for dashboard cards.
        var physical = SumItems(b, "val.p.physical", "Physical assets", s.PhysicalAssets,
            r.Assets.Select(a => (Clip((a.Id.Trim() + " " + a.Name).Trim()), a.BaseValue)).ToList(),
            "Assets grid: value in reporting currency", "Sum of the assets' values (fund holdings at fund value)", v.MarketValue,
            cells: ["Summary.PhysicalAssets", "Metric:Physical assets valuation"], tableTitle: "Assets");
        var derivatives = SumItems(b, "val.p.derivassets", "Derivatives with a positive value", s.DerivativeAssets,
            r.Derivatives.Where(x => x.BaseValue > 0d).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.BaseValue)).ToList(),
            "Derivatives grid: model market value", "Sum of the positive derivative values", v.MarketValue,
            cells: ["Summary.DerivativeAssets", "Metric:Positive derivative MtM"], tableTitle: "Derivatives with a positive value");
        var financing = SumItems(b, "val.p.finassets", "Financing assets", s.FinancingAssets,
            r.SecuritiesFinancingTransactions.Where(x => x.AssetValue > 0d).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.AssetValue)).ToList(),
            "Securities financing grid: positive value", "Sum of the positive financing values (reverse repo, borrowing)",
            v.MarketValue, cells: ["Summary.FinancingAssets", "Metric:SFT financing assets"], tableTitle: "Financing assets");
        // Items are filtered by a positive ceded share, but the amount listed is the recoverable.
        var recoverables = SumItems(b, "val.p.reinsurance", "Reinsurers' share of the best estimates", s.ReinsuranceRecoverables,
            r.Liabilities.Where(x => x.ReinsuranceShare > 0d).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.ReinsuranceRecoverable)).ToList(),
            "Liabilities grid: best estimate × ceded share (quota share, surplus, facultative)", "Sum of the reinsurers' shares of the best estimates",
            v.BestEstimate, cells: ["Summary.ReinsuranceRecoverables", "Metric:Reinsurers' share of the best estimates"],
            tableTitle: "Reinsurers' share");
        // Example: 900 + 40 + 30 + 30 gives total assets of 1,000; a summary total that differs is
        // stated as an input.
        var assets = Derive(b, "val.p.assets", "Total assets", s.TotalAssets, "{0}+{1}+{2}+{3}",
            new[] { physical, derivatives, financing, recoverables }, ExplanationFormat.Amount,
            "Physical assets + positive derivatives + financing assets + reinsurers' share",
            "Total assets", v.MarketValue, cells: ["Summary.TotalAssets", "Metric:Total assets valuation"]);
        b.GroupResult(assets);

        b.Group("Liabilities", "Best estimate of the liability cashflows, other liabilities, derivatives with a negative value and financing liabilities; no risk margin.");
        var bel = SumItems(b, "val.p.bel", "Liability cashflow valuation", s.BestEstimateLiabilities,
            r.Liabilities.Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.BaseBel)).ToList(),
            "Liabilities grid: best estimate in reporting currency", "Sum of the liabilities' best estimates",
            v.BestEstimate, cells: ["Summary.BestEstimateLiabilities", "Metric:Best estimate liabilities", "Metric:Liability cashflow valuation"], tableTitle: "Liabilities");
        // A missing rate makes the converted amount NaN rather than 0, so the check below can tell
        // it apart.
        var others = context.Run.OtherLiabilities.Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.Amount * Rate(context, x.Currency).GetValueOrDefault(double.NaN))).ToList();
        // If any other liability cannot be converted, the summary figure is stated as an input
        // rather than shown as a sum that would not add up.
        var othersX = others.Any(x => !double.IsFinite(x.Item2))
            ? b.Input("val.p.other", "Other liabilities", s.OtherLiabilities, ExplanationFormat.Amount,
                "Other liabilities tab: amount × exchange rate, summed", cells: ["Summary.OtherLiabilities", "Metric:Other liabilities"])
            : SumItems(b, "val.p.other", "Other liabilities", s.OtherLiabilities, others,
                "Other liabilities tab: amount × exchange rate", "Sum of the other liabilities", v.MarketValue,
                cells: ["Summary.OtherLiabilities", "Metric:Other liabilities"], tableTitle: "Other liabilities");
        // Negative derivative values are negated, so they enter the liability total as positive
        // amounts.
        var derivativeLiabilities = SumItems(b, "val.p.derivliabs", "Derivatives with a negative value", s.DerivativeLiabilities,
            r.Derivatives.Where(x => x.BaseValue < 0d).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), -x.BaseValue)).ToList(),
            "Derivatives grid: |negative model market value|", "Sum of the negative derivative values (absolute)",
            v.MarketValue, cells: ["Summary.DerivativeLiabilities", "Metric:Negative derivative MtM"],
            tableTitle: "Derivatives with a negative value");
        var financingLiabilities = SumItems(b, "val.p.finliabs", "Financing liabilities", s.FinancingLiabilities,
            r.SecuritiesFinancingTransactions.Where(x => x.LiabilityValue > 0d).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.LiabilityValue)).ToList(),
            "Securities financing grid: |negative value|", "Sum of the negative financing values (repo, lending), absolute",
            v.MarketValue, cells: ["Summary.FinancingLiabilities", "Metric:SFT financing liabilities"],
            tableTitle: "Financing liabilities");
        // The four liability groups are summed. The note records that no risk margin is included
        // in this total.
        var liabilities = Derive(b, "val.p.liabilities", "Valuation liabilities", s.ValuationLiabilities, "{0}+{1}+{2}+{3}",
            new[] { bel, othersX, derivativeLiabilities, financingLiabilities }, ExplanationFormat.Amount,
            "Liability cashflows + other + negative derivatives + financing liabilities",
            "Valuation liabilities", v.BestEstimate, cells: ["Summary.ValuationLiabilities", "Metric:Valuation liabilities"],
            note: "Excludes any regime's risk margin.");
        b.GroupResult(liabilities);

        b.Group("Net assets", string.Empty);
        // Example: assets 1,000 less liabilities 800 gives net assets of 200.
        var net = Derive(b, "val.p.net", "Valuation net assets", s.ValuationNetAssets, "{0}-{1}",
            new[] { assets, liabilities }, ExplanationFormat.Amount, "Total assets − valuation liabilities",
            "Valuation net assets", v.MarketValue, cells: ["Summary.ValuationNetAssets", "Metric:Valuation net assets"],
            note: "Before any regulatory risk margin or own-funds adjustment.");
        b.GroupResult(net);
        b.Headline(net);
        b.Summary($"Shared valuation: assets {Money(s.TotalAssets)} {b.Currency}, liabilities {Money(s.ValuationLiabilities)} {b.Currency}, " +
            $"net assets {Money(s.ValuationNetAssets)} {b.Currency}, under the {Plain(s.ActiveScenarioLabel)} scenario.");
        return b.Build();
    }

    /// <summary>
    /// Fixed-income and fund portfolio analytics and the value-weighted average time.
    /// </summary>
    private static ExplanationSection MetricsSection(AssetPortfolioMetrics metrics, ExplanationContext context) =>
        context.GetOrAdd("VAL|metrics", () => BuildMetrics(metrics, context));

    private static ExplanationSection BuildMetrics(AssetPortfolioMetrics metrics, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var r = context.Results;

        // Fixed-income holdings and their modified durations, looking through funds.
        var assetsById = new Dictionary<string, AssetInput>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in context.Run.Assets)
        {
            assetsById.TryAdd(input.Id, input);
        }

        var fixedIncome = new List<(string Label, double Value, double Duration)>();
        foreach (var asset in r.Assets)
        {
            // Assets without exposures count themselves if their input class is fixed income;
            // funds count their fixed-income exposures instead of themselves.
            if (asset.LookThroughExposures.Count == 0)
            {
                if (assetsById.TryGetValue(asset.Id, out var input) && InputCatalog.IsFixedIncomeAsset(input.AssetClass))
                {
                    fixedIncome.Add((asset.Id.Trim(), asset.BaseValue, asset.ModifiedDuration));
                }
            }
            else
            {
                foreach (var e in asset.LookThroughExposures.Where(x => InputCatalog.IsFixedIncomeAsset(x.AssetClass)))
                {
                    fixedIncome.Add((asset.Id.Trim() + " → " + e.ReferenceId.Trim(), e.BaseValue, e.ModifiedDuration));
                }
            }
        }

        b.Group("Fixed-income portfolio", "Fixed-income holdings, looking through funds, in the reporting currency.");
        var fiMarketValue = SumItems(b, "val.m.fimv", "Fixed-income value", metrics.FixedIncomeMarketValue,
            fixedIncome.Select(x => (Clip("Value: " + x.Label), x.Value)).ToList(),
            "Value in reporting currency (fund holdings looked through)", "Sum of the fixed-income values", v.MarketValue,
            cells: ["AssetMetrics.FixedIncomeMarketValue"], tableTitle: "Fixed-income holdings");
        // Duration is weighted by absolute value. Example: values 100 (duration 5) and −50
        // (duration 2) give 150 and 600, so 600 ÷ 150 = 4.
        var absoluteValue = fixedIncome.Sum(x => Math.Abs(x.Value));
        var weighted = fixedIncome.Sum(x => Math.Abs(x.Value) * x.Duration);
        var absolute = b.Input("val.m.absmv", "|Value| of fixed-income holdings", absoluteValue, ExplanationFormat.Amount, "Σ |value| (table)");
        var weightedInput = b.Input("val.m.weighted", "|Value| × modified duration, summed", weighted, ExplanationFormat.Number, "Σ |value| × modified duration (table)");
        // With no fixed-income value the quotient is not attempted and the metric is stated.
        var fiDuration = absoluteValue > 1e-12
            ? Derive(b, "val.m.duration", "Fixed-income modified duration", metrics.FixedIncomeModifiedDuration, "{0}/{1}",
                new[] { weightedInput, absolute }, ExplanationFormat.Years,
                "Σ |value| × modified duration ÷ Σ |value|", "Overview: fixed-income modified duration",
                cells: ["AssetMetrics.FixedIncomeModifiedDuration"])
            : b.Input("val.m.duration", "Fixed-income modified duration", metrics.FixedIncomeModifiedDuration, ExplanationFormat.Years,
                "No fixed-income holdings", cells: ["AssetMetrics.FixedIncomeModifiedDuration"]);
        // The holdings and durations table is added even when it is empty.
        b.Table(new ExplanationTable
        {
            Title = "Fixed-income holdings and durations",
            Columns =
            [
                new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                new ExplanationTableColumn("Value", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Modified duration", ExplanationFormat.Years)
            ],
            Rows = fixedIncome.Take(MaxTableRows).Select(x => TableRow(x.Label, x.Value, x.Duration)).ToList(),
            Note = fixedIncome.Count > MaxTableRows ? $"The first {MaxTableRows} of {fixedIncome.Count} holdings are shown." : string.Empty
        });
        b.GroupResult(fiDuration);
        b.Group("All assets", "Value and value-weighted time of all balance-sheet assets.");
        var totalMarketValue = SumItems(b, "val.m.total", "Total asset value", metrics.TotalMarketValue,
            r.Assets.Select(a => (Clip((a.Id.Trim() + " " + a.Name).Trim()), a.BaseValue)).ToList(),
            "Assets grid: value in reporting currency", "Sum of the assets' values", v.MarketValue, cells: ["AssetMetrics.TotalMarketValue"],
            tableTitle: "Assets");
        // Built here from each result's value × PV-weighted time; the average is checked as this
        // sum ÷ total value.
        var weightedTime = b.Input("val.m.weightedtime", "Value × present-value-weighted time, summed",
            r.Assets.Sum(a => a.BaseValue * a.PvWeightedDuration), ExplanationFormat.Number,
            "Σ value × present-value-weighted time of each asset");
        // If the quotient cannot be evaluated or misses tolerance, the model's average is shown as
        // an input.
        Derive(b, "val.m.time", "Value-weighted average time", metrics.WeightedAverageDuration, "{0}/{1}",
            new[] { weightedTime, totalMarketValue }, ExplanationFormat.Years, "Σ value × time ÷ Σ value",
            "Overview: weighted average time", cells: ["AssetMetrics.WeightedAverageDuration"]);

        // Fund look-through measures.
        b.Group("Fund look-through", "Funds are valued at their market value and looked through for risk" + (v.SolvencyII ? " (Art 84)" : ValuationReferences.InBrackets(v.LookThroughNote)) + ".");
        // A fund is any result asset with look-through exposures.
        var funds = r.Assets.Where(a => a.LookThroughExposures.Count > 0).ToList();
        var fundValue = SumItems(b, "val.m.funds", "Fund value under look-through", metrics.FundLookThroughMarketValue,
            funds.Select(a => (Clip((a.Id.Trim() + " " + a.Name).Trim()), a.BaseValue)).ToList(),
            "Fund holding value in reporting currency", "Sum of the fund holdings looked through", v.LookThrough,
            cells: ["AssetMetrics.FundLookThroughMarketValue"], tableTitle: "Fund holdings");
        // Funds whose look-through mode is not "Full Holdings" (ignoring case) count as grouped or
        // target.
        var grouped = SumItems(b, "val.m.grouped", "Funds on grouped or target allocations", metrics.GroupedOrTargetFundMarketValue,
            funds.Where(a => !Same(a.LookThroughMode, "Full Holdings")).Select(a => (Clip((a.Id.Trim() + " " + a.Name).Trim()), a.BaseValue)).ToList(),
            "Fund holding value (grouped or target allocation look-through)", "Sum of the fund holdings not looked through to individual securities",
            v.LookThrough);
        var totalAssets = b.Input("val.m.totalassets", "Total assets", metrics.TotalAssetsForArticle84, ExplanationFormat.Amount, "Overview: total assets valuation");
        // A zero (or negative) total gives a stated share instead of a division.
        if (metrics.TotalAssetsForArticle84 <= 1e-12)
        {
            b.Input("val.m.groupedshare", "Grouped or target share of assets", metrics.GroupedOrTargetFundShare, ExplanationFormat.Percent,
                "No assets", cells: ["AssetMetrics.GroupedOrTargetFundShare"]);
        }
        else
        {
            Derive(b, "val.m.groupedshare", "Grouped or target share of assets", metrics.GroupedOrTargetFundShare, "{0}/{1}",
                new[] { grouped, totalAssets }, ExplanationFormat.Percent, "Grouped or target fund value ÷ total assets",
                "Overview: grouped or target share", v.LookThrough, cells: ["AssetMetrics.GroupedOrTargetFundShare"],
                note: "Monitor the share of funds not looked through to individual holdings.");
        }
        b.GroupResult(fundValue);
        // The headline is the fixed-income value, while the last group ends on the fund value.
        b.Headline(fiMarketValue);
        b.Summary("Fixed-income and fund figures of the shared valuation (Overview).");
        return b.Build();
    }

    private static ExplanationSection HedgeSection(CurrencyHedgeProfileRow row, ExplanationContext context)
    {
        var currency = Code(row.Currency);
        // Cached per trimmed, upper-case currency code, so rows for "eur" and "EUR" share one
        // section.
        return context.GetOrAdd("VAL|hedge|" + currency, () => BuildHedge(row, currency, context));
    }

    /// <summary>One currency row of the currency-hedge profile, with its exposures listed.</summary>
    private static ExplanationSection BuildHedge(CurrencyHedgeProfileRow row, string currency, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        var b = NewBuilder(context);
        var r = context.Results;
        var run = context.Run;
        b.Group("Positions in " + currency, "Balance-sheet values in the reporting currency grouped by the currency of the item (funds looked through).");
        // Direct assets count in their own currency; funds count only their exposures in this
        // currency, labelled "fund → holding".
        var assets = r.Assets.SelectMany<AssetResult, (string, double)>(a =>
        {
            if (a.LookThroughExposures.Count <= 0)
            {
                return Same(a.Currency, currency) ? [(Clip((a.Id.Trim() + " " + a.Name).Trim()), a.BaseValue)] : [];
            }

            return a.LookThroughExposures.Where(e => Same(e.Currency, currency))
                .Select(e => (Clip(a.Id.Trim() + " → " + e.ReferenceId.Trim(), MaxSumItems), e.BaseValue));
        }).ToList();
        var physicalAssets = SumItems(b, "val.h.assets", "Physical assets", row.PhysicalAssets, assets,
            "Asset value in reporting currency", "Sum of the assets in this currency", v.MarketValue,
            cells: ["PhysicalAssets"], tableTitle: "Assets in this currency");
        var financingAssets = SumItems(b, "val.h.finassets", "Financing assets", row.FinancingAssets,
            r.SecuritiesFinancingTransactions.Where(x => x.BaseValue > 0d && Same(x.Currency, currency)).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.BaseValue)).ToList(),
            "Positive financing value", "Sum of the positive financing values in this currency", v.MarketValue,
            cells: ["FinancingAssets"], tableTitle: "Items included");
        // Other liabilities are converted with the run's rate; a missing rate gives NaN, handled
        // below.
        var liabilityRows = r.Liabilities.Where(x => Same(x.Currency, currency)).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), x.BaseBel)).ToList();
        foreach (var other in run.OtherLiabilities.Where(x => Same(x.Currency, currency)))
        {
            liabilityRows.Add((Clip((other.Id.Trim() + " " + other.Name).Trim()), other.Amount * Rate(context, other.Currency).GetValueOrDefault(double.NaN)));
        }

        string physicalLiabilities;
        // Any unconvertible amount makes the liability total a stated input rather than a sum.
        if (liabilityRows.Any(x => !double.IsFinite(x.Item2)))
        {
            physicalLiabilities = b.Input("val.h.liabilities", "Liability cashflow value", row.PhysicalLiabilities, ExplanationFormat.Amount,
                "Best estimates and other liabilities in this currency", cells: ["PhysicalLiabilities"]);
        }
        else
        {
            physicalLiabilities = SumItems(b, "val.h.liabilities", "Liability cashflow value", row.PhysicalLiabilities, liabilityRows,
                "Best estimate (or other liability amount) in reporting currency", "Sum of the liabilities in this currency", v.BestEstimate,
                cells: ["PhysicalLiabilities"], tableTitle: "Liabilities in this currency");
        }
        var financingLiabilities = SumItems(b, "val.h.finliabs", "Financing liabilities", row.FinancingLiabilities,
            r.SecuritiesFinancingTransactions.Where(x => x.BaseValue < 0d && Same(x.Currency, currency)).Select(x => (Clip((x.Id.Trim() + " " + x.Name).Trim()), -x.BaseValue)).ToList(),
            "|Negative financing value|", "Sum of the negative financing values in this currency (absolute)", v.MarketValue,
            cells: ["FinancingLiabilities"], tableTitle: "Items included");
        // Example: assets 1,000 plus financing 100, less liabilities 600 and financing liabilities
        // 0, gives a net position of 500.
        var net = Derive(b, "val.h.net", "Net physical position", row.NetPhysicalExposure, "{0}+{1}-{2}-{3}",
            new[] { physicalAssets, financingAssets, physicalLiabilities, financingLiabilities }, ExplanationFormat.Amount,
            "Assets + financing assets − liabilities − financing liabilities", "Net physical position", cells: ["NetPhysicalExposure"]);
        // Hedge legs are listed per derivative exposure in this currency, so one derivative can
        // appear more than once.
        var hedge = SumItems(b, "val.h.hedge", "Derivative hedge", row.DerivativeHedgeExposure,
            r.Derivatives.SelectMany<DerivativeResult, (string, double)>(d => d.CurrencyExposures.Where(e => Same(e.Currency, currency))
                .Select(e => (Clip((d.Id.Trim() + " " + d.Name).Trim()), e.BaseCurrencyExposure))).ToList(),
            "Discounted value of the derivative legs in this currency (reporting currency)",
            "Sum of the derivative leg values in this currency", cells: ["DerivativeHedgeExposure"],
            tableTitle: "Derivative legs in this currency");
        // Residual adds the hedge because hedging legs carry the opposite sign. Example: net 500
        // with hedge −400 leaves 100.
        var residual = Derive(b, "val.h.residual", "Residual exposure", row.ResidualExposure, "{0}+{1}",
            new[] { net, hedge }, ExplanationFormat.Amount, "Net physical position + derivative hedge",
            "Residual exposure", cells: ["ResidualExposure"]);
        // Example: hedge −400 against net 500 gives −(−400) ÷ 500 = 80%.
        if (row.HedgeRatio is { } hedgeRatio)
        {
            Derive(b, "val.h.ratio", "Hedge ratio", hedgeRatio, "-{0}/{1}", new[] { hedge, net }, ExplanationFormat.Percent,
                "−derivative hedge ÷ net physical position", "Hedge ratio", cells: ["HedgeRatio", "HedgeRatioDisplay"]);
        }
        else
        {
            // Without a ratio, the reason depends on whether this row is the reporting currency.
            b.NotApplicable("val.h.ratio", "Hedge ratio", row.IsBaseCurrency ? "Not applicable: the reporting currency is not hedged." : "Not applicable: no net physical position.",
                ExplanationFormat.Percent, cells: ["HedgeRatio", "HedgeRatioDisplay"]);
        }

        b.GroupResult(residual);
        b.Group("Share of physical assets", string.Empty);
        // All-currency assets count funds by their exposures, matching how this currency's assets
        // were counted above.
        var allAssets = b.Input("val.h.allassets", "Physical assets in all currencies",
            r.Assets.Sum(a => a.LookThroughExposures.Count > 0 ? a.LookThroughExposures.Sum(e => e.BaseValue) : a.BaseValue),
            ExplanationFormat.Amount, "Sum of the assets (funds looked through) in the reporting currency", v.MarketValue);
        // The IF guards against a zero total: the share is then 0 rather than a division by zero.
        Derive(b, "val.h.weight", "Share of physical assets", row.PhysicalAssetWeight, "IF({1}=0,0,{0}/{1})",
            new[] { physicalAssets, allAssets }, ExplanationFormat.Percent, "Assets in this currency ÷ all physical assets",
            "Asset currency split", cells: ["PhysicalAssetWeight"]);
        b.Headline(residual);
        b.Summary($"{currency}: net physical position {Money(row.NetPhysicalExposure)} {b.Currency}, derivative hedge {Money(row.DerivativeHedgeExposure)} {b.Currency}, " +
            $"residual {Money(row.ResidualExposure)} {b.Currency}.");
        return b.Build();
    }

    // ---- Balance-sheet slices --------------------------------------------

    /// <summary>One row of the Overview's balance-sheet slice table, with its composition.</summary>
    private static ExplanationSection? SliceSection(BalanceSheetSlice slice, ExplanationContext context)
    {
        var v = context.ValuationReferences;
        // Both sides are built because the slice's label alone does not say which side it belongs
        // to.
        var groups = ProfileGroups(context, isAsset: true);
        var liability = ProfileGroups(context, isAsset: false);
        var label = (slice.Label ?? string.Empty).Trim();
        // A slice is asset-side when a group has the same label (case-sensitive) and its items add
        // up to the slice amount within a 1e-6 relative tolerance.
        var isAsset = groups.Any(g => string.Equals(g.Group, label, StringComparison.Ordinal)
            && Math.Abs(g.Items.Sum(x => x.Value) - slice.Amount) <= 1e-6 * Math.Max(1d, Math.Abs(slice.Amount)));
        // A slice matching neither side has no explanation.
        if (!isAsset && !liability.Any(g => string.Equals(g.Group, label, StringComparison.Ordinal)
            && Math.Abs(g.Items.Sum(x => x.Value) - slice.Amount) <= 1e-6 * Math.Max(1d, Math.Abs(slice.Amount))))
        {
            return null;
        }

        var side = isAsset ? groups : liability;
        // Cached by side and upper-case label, so the same label on both sides keeps separate
        // entries.
        return context.GetOrAdd($"{RegimeCode}|profile|{(isAsset ? "A" : "L")}|{label.ToUpperInvariant()}", () =>
        {
            var b = NewBuilder(context);
            var group = side.First(g => string.Equals(g.Group, label, StringComparison.Ordinal));
            b.Group(isAsset ? "Asset profile" : "Liability profile", isAsset
                ? "Asset-side values by asset class (positive derivatives and financing assets included)."
                : "Liability-side values by class (other liabilities, risk margin, negative derivatives and financing liabilities included).");
            var amount = SumItems(b, "val.pr.amount", Clip(label), slice.Amount,
                group.Items.Select(x => (Clip(x.Label), x.Value)).ToList(),
                "Value in reporting currency", "Sum of the items in this group", v.MarketValue,
                cells: ["Amount"], tableTitle: "Items included");
            var sideTotal = side.Select(g => (Clip(g.Group), g.Items.Sum(x => x.Value))).ToList();
            // The side total is shown as a sum of group totals, so the share below has a visible
            // denominator.
            var sideSum = SumItems(b, "val.pr.total", isAsset ? "Asset side total" : "Liability side total",
                sideTotal.Sum(x => x.Item2), sideTotal, "Group total", "Sum of all groups", v.MarketValue, tableTitle: "Groups");
            // The constant 100 is a step so the percentage formula can reference it as an operand.
            var hundred = b.Input("val.pr.hundred", "Per cent", 100d, ExplanationFormat.Number,
                "Shown as a percentage of the side total");
            var sideValue = ValueOf(b, sideSum);
            // A zero side total gives the stated percentage instead of a division.
            if (Math.Abs(sideValue.GetValueOrDefault()) <= 1e-12)
            {
                b.Input("val.pr.share", "Share of the side total", slice.Percentage, ExplanationFormat.Number,
                    "Side total is zero", unit: "%", cells: ["Percentage"]);
            }
            else
            {
                // Example: a group value of 250 on a side totalling 1,000 gives 250 ÷ 1,000 × 100
                // = 25.
                Derive(b, "val.pr.share", "Share of the side total", slice.Percentage, "{0}/{1}*{2}",
                    new[] { amount, sideSum, hundred }, ExplanationFormat.Number, "Group value ÷ side total × 100",
                    "Share of the side total", cells: ["Percentage"], unit: "%");
            }

            b.Headline(amount);
            b.Summary($"{Clip(label, 50)}: {Money(slice.Amount)} {b.Currency} ({slice.Percentage.ToString("0.0", Inv)}% of the {(isAsset ? "asset" : "liability")} side).");
            return b.Build();
        });
    }

    /// <summary>The balance-sheet groups of one side, each with the items it contains, in the reporting currency.</summary>
    private static List<(string Group, List<(string Label, double Value)> Items)> ProfileGroups(ExplanationContext context, bool isAsset)
    {
        // Builds the grouped items of one side from inputs, with results where they exist; groups
        // keep the order their first item was added in.
        var r = context.Results;
        var run = context.Run;
        var entries = new List<(string Group, string Label, double Value)>();
        var assetsById = new Dictionary<string, AssetResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in r.Assets)
        {
            assetsById.TryAdd(asset.Id, asset);
        }

        var derivativesById = new Dictionary<string, DerivativeResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var derivative in r.Derivatives)
        {
            derivativesById.TryAdd(derivative.Id, derivative);
        }

        if (isAsset)
        {
            foreach (var input in run.Assets.Where(a => !a.LookThroughOnly))
            {
                // Without a result, the asset falls back to its market value or to notional ×
                // dirty price ÷ 100, as in AddTargetValue.
                var value = assetsById.TryGetValue(input.Id, out var result)
                    ? result.BaseValue
                    : input.MarketValue > 0d ? input.MarketValue : input.Notional * input.DirtyPricePer100 / 100d;
                entries.Add((input.AssetClass, (input.Id.Trim() + " " + input.Name).Trim(), value));
            }

            foreach (var input in run.Derivatives)
            {
                // Only derivatives with a result and a positive value join the asset side, grouped
                // under their asset class.
                if (derivativesById.TryGetValue(input.Id, out var result) && result.BaseValue > 0d)
                {
                    entries.Add((input.AssetClass, (input.Id.Trim() + " " + input.Name).Trim(), Math.Max(0d, result.BaseValue)));
                }
            }

            foreach (var sft in r.SecuritiesFinancingTransactions.Where(x => x.AssetValue > 0d))
            {
                // Financing transactions are grouped by transaction type with an "SFT — " prefix
                // on both sides.
                entries.Add(("SFT — " + sft.TransactionType, (sft.Id.Trim() + " " + sft.Name).Trim(), sft.AssetValue));
            }
        }
        else
        {
            var liabilitiesById = new Dictionary<string, LiabilityResult>(StringComparer.OrdinalIgnoreCase);
            foreach (var liability in r.Liabilities)
            {
                liabilitiesById.TryAdd(liability.Id, liability);
            }

            foreach (var input in run.Liabilities)
            {
                // A liability without a result uses its reference BEL from the input.
                entries.Add((input.LiabilityClass, (input.Id.Trim() + " " + input.Name).Trim(),
                    liabilitiesById.TryGetValue(input.Id, out var result) ? result.BaseBel : input.BaseBel));
            }

            foreach (var other in run.OtherLiabilities)
            {
                // Unlike the summary, a missing rate here counts the other liability as 0.
                entries.Add(("Other — " + other.Category, (other.Id.Trim() + " " + other.Name).Trim(),
                    other.Amount * Rate(context, other.Currency).GetValueOrDefault()));
            }

            // The risk margin is a liability-side group of its own, added only when positive.
            if (r.Summary.RiskMargin > 0d)
            {
                entries.Add(("Risk margin", "Solvency II risk margin", r.Summary.RiskMargin));
            }

            foreach (var input in run.Derivatives)
            {
                if (derivativesById.TryGetValue(input.Id, out var result) && result.BaseValue < 0d)
                {
                    // Negative derivatives are negated so liability-side amounts are positive.
                    entries.Add(("Derivative — " + input.AssetClass, (input.Id.Trim() + " " + input.Name).Trim(), Math.Max(0d, -result.BaseValue)));
                }
            }

            foreach (var sft in r.SecuritiesFinancingTransactions.Where(x => x.LiabilityValue > 0d))
            {
                entries.Add(("SFT — " + sft.TransactionType, (sft.Id.Trim() + " " + sft.Name).Trim(), sft.LiabilityValue));
            }
        }

        // Groups are formed by exact, case-sensitive class text, matching how SliceSection
        // compares labels.
        return entries
            .GroupBy(x => x.Group, StringComparer.Ordinal)
            .Select(g => (Group: g.Key, Items: g.Select(x => (Label: x.Label, Value: x.Value)).ToList()))
            .ToList();
    }
}
