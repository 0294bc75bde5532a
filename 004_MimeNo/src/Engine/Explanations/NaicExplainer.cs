/*
 * Builds NAIC RBC explanations for a single line item, picked by kind and id, and for a single
 * result cell, picked by row object and key. Both entry points return nothing while the NAIC
 * regime is off. The cell entry point checks the row's type and key against Cells. It then builds
 * the section for that row and picks out the line for the key. Shared helpers build calculation
 * lines that carry an explicit rounding adjustment, and turn identifiers and enum values into
 * readable labels. The factor lookup table is built once per explanation context, from the
 * built-in pack in line-item mode or from the run's enabled factor rows otherwise.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using MimeNo.Models;
using MimeNo.Engine.Naic;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains one line item's calculation under the NAIC RBC regime, and one cell of the NAIC results.
/// The factor lookup table used for a run is included whenever that run used it, as a trace of its
/// own, so no reader has to search another tab for the input the calculation consumed.
/// </summary>
public sealed partial class NaicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The regime key names the builder's regime and its title, and ExplainItemSection uses it to
    /// route asset cells back to item explanations.
    /// </summary>
    private const string Regime = "NAIC";
    private const string IncompleteReason = "Not calculated because this row's NAIC inputs are incomplete; see NAIC coverage checks for the reason.";
    private const string UnpublishedReason = "Not published: the statutory result is withheld until every NAIC input and check is complete. See NAIC coverage checks.";

    public string RegimeKey => Regime;

    /// <summary>Explains one statutory cell — an amount, a ratio, a rule factor, or a regime input.</summary>
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Null or blank input returns null here rather than throwing, unlike the item overload,
        // which throws on a null context.
        if (row == null || string.IsNullOrWhiteSpace(key) || context == null) return null;
        // Cells lists the keys each row type can explain, matched case-insensitively. An unlisted
        // type or key returns null before any section is built.
        if (!Cells.TryGetValue(row.GetType(), out var keys) || !keys.Contains(key, StringComparer.OrdinalIgnoreCase)) return null;
        if (!context.NaicOn) return null;

        // Rows are dispatched on their runtime type. Asset result cells reuse the item explanation
        // of the same asset, so a cell and its item show one section. The three capital-line
        // result types share CapitalLineSection with the same five fields. Any other row type
        // yields no section.
        var section = row switch
        {
            NaicRbcSummary => SummarySection(context),
            NaicAssetChargeResult asset => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, asset.AssetId, context),
            NaicAssetRiskChargeResult risk => RiskRowSection(risk, context),
            NaicFormulaLineResult formula => FormulaLineSection(formula, context),
            NaicAssetTaxEffectResult tax => AssetTaxSection(tax, context),
            NaicComponentResult component => LifeComponentSection(component, context),
            NaicCapitalLineResult cap => CapitalLineSection(cap.LineId, cap.LineType.ToString(), cap.StatementReference,
                cap.Amount, cap.Status, context),
            NaicPcCapitalLineResult pcCap => CapitalLineSection(pcCap.LineId, pcCap.LineType.ToString(),
                pcCap.StatementReference, pcCap.Amount, pcCap.Status, context),
            NaicHealthCapitalLineResult healthCap => CapitalLineSection(healthCap.LineId, healthCap.LineType.ToString(),
                healthCap.StatementReference, healthCap.Amount, healthCap.Status, context),
            NaicStatutoryBalanceSheetLineResult line => StatutoryLineSection(line, context),
            NaicTacBridgeLineResult bridge => TacBridgeLineSection(bridge, context),
            NaicScheduleReconciliationResult recon => ScheduleSection(recon, context),
            NaicPcComponentResult pcc => PcComponentSection(pcc, context),
            NaicHealthComponentResult hc => HealthComponentSection(hc, context),
            NaicHealthComponentLineResult hl => HealthLineSection(hl, context),
            NaicPcComponentLineResult pcl => PcLineSection(pcl, context),
            NaicPcUnderwritingLineResult uw => PcUnderwritingSection(uw, context),
            ProjectionScenarioYearResult projection => ProjectionYearSection(projection, context),
            NaicProjectionComponentResult projComponent => ProjectionComponentSection(projComponent, context),
            NaicProjectionFormulaComponentResult projFormula => ProjectionFormulaComponentSection(projFormula, context),
            NaicProjectionStatutoryLineResult projLine => ProjectionStatutoryLineSection(projLine, context),
            NaicProjectionCapitalChangeResult projChange => CapitalChangeSection(projChange, context),
            _ => null
        };
        // The section may build many lines. Only the line bound to this cell key is returned,
        // paired with the whole section for context. A section with no line for the key gives
        // null.
        var found = section?.FindByCell(key);
        return found == null ? null : new CellExplanation(found, section!);
    }

    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.NaicOn) return null;
        // A null id becomes empty and surrounding spaces are dropped, so padded ids match the same
        // item.
        var item = (id ?? string.Empty).Trim();
        // Only these five kinds have NAIC item explanations. Any other kind returns null.
        return kind switch
        {
            LineItemKind.Asset => AssetSection(item, context),
            LineItemKind.Liability => LiabilitySection(item, context),
            LineItemKind.Derivative => DerivativeSection(item, context),
            LineItemKind.Sft => FinancingSection(item, context),
            LineItemKind.OtherLiability => OtherLiabilitySection(item, context),
            _ => null
        };
    }

    // ===== shared pieces =====

    private static NaicRbcCalculationPackage Package(ExplanationContext ctx) => ctx.Results.NaicRiskBasedCapital ?? new();
    private static ExplanationBuilder NewBuilder(ExplanationContext ctx)
        => new(Regime, ExplanationRegistry.RegimeTitle(Regime), ctx.ReportingCurrency);

    /// <summary>
    /// A missing or non-positive formula year falls back to a fixed default year.
    /// </summary>
    private static int Year(NaicRbcSummary summary) => summary.FormulaYear <= 0 ? 2025 : summary.FormulaYear;
    private static bool LineItems(ExplanationContext ctx) => Package(ctx).Summary.InputMode == NaicInputMode.LineItems;
    /// <summary>
    /// Comparison is trimmed and case-insensitive. Two nulls are equal, but null and an empty
    /// string are not, because only the non-null side is trimmed.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    private static bool Complete(NaicCalculationStatus status) => status == NaicCalculationStatus.Complete;
    private static string FormulaName(NaicRbcFormulaType formula) => NaicRbcFormulaTypes.Display(formula);

    /// <summary>
    /// Returns the key of the calculation line it adds. When the stored value differs from the
    /// re-evaluated expression by a small amount, it adds an adjustment operand.
    /// </summary>
    private static string CalcR(ExplanationBuilder b, string key, string label, double? value, string expression,
        List<string> operands, ExplanationFormat format = ExplanationFormat.Amount, string? formula = null,
        RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string note = "",
        ExplanationStatus? status = null, double maxAdjustment = 1.0,
        string adjustmentLabel = "Rounding to whole currency units", string adjustmentSource = "The RBC forms are completed in whole currency units")
    {
        // The calculation rounds to monetary cells of the reporting currency. When the unrounded
        // expression falls within that rounding step, an explicit adjustment line keeps the
        // drill-through self-consistent instead of silently differing by the rounding amount.
        if (value.HasValue && double.IsFinite(value.Value))
        {
            // Operand keys are read back from lines already added to the builder, so every operand
            // must be added before this call.
            var inputs = operands.Select(k => b.Get(k)?.Value).ToArray();
            if (ExplanationExpression.TryEvaluate(expression, inputs, out var unrounded, out _)
                && double.IsFinite(unrounded))
            {
                // For example, a value of 1,235 whose operands evaluate to 1,234.6 gives an
                // adjustment of 0.4. The tolerance is max(1e-6, 1e-7 × 1,235) ≈ 0.0001235, and 0.4
                // lies inside the window, so an adjustment line is added.
                var adjustment = value.Value - unrounded;
                // The tolerance is relative, with a small absolute floor, so floating-point noise
                // on large amounts is not reported as rounding.
                var tolerance = Math.Max(1e-6, 1e-7 * Math.Max(Math.Abs(value.Value), Math.Abs(unrounded)));
                // A gap larger than maxAdjustment (1 by default) is not absorbed. The line keeps
                // its plain expression, so the mismatch stays visible.
                if (Math.Abs(adjustment) > tolerance && Math.Abs(adjustment) <= maxAdjustment + tolerance)
                {
                    var adj = b.Input(key + ".rounding", adjustmentLabel, adjustment,
                        format, adjustmentSource);
                    var ops = operands.Append(adj).ToList();
                    // The adjustment is appended last, so its placeholder index equals the
                    // original operand count. With three operands the expression becomes
                    // "(…)+{3}".
                    return b.Calc(key, label, value, "(" + expression + ")+{" + operands.Count.ToString(CultureInfo.InvariantCulture) + "}", ops,
                        format, formula, reference, note: note, status: status, cells: cells);
                }
            }
        }
        // This is reached when the value is missing or not finite, the expression cannot be
        // evaluated, or the gap is outside the adjustment window.
        return b.Calc(key, label, value, expression, operands, format, formula, reference, note: note, status: status, cells: cells);
    }

    private static string SumR(ExplanationBuilder b, string key, string label, double? value, List<string> operands,
        string? formula = null, RegulationReference? reference = null, IReadOnlyList<string>? cells = null,
        string note = "", double maxAdjustment = 1.0)
    {
        // With no operands the line is the literal "0", labelled "No contributions", and no
        // rounding check runs.
        if (operands.Count == 0) return b.Calc(key, label, value, "0", [], formula: formula ?? "No contributions", reference: reference, note: note, cells: cells);
        // Three operands give the expression "{0}+{1}+{2}".
        var text = string.Join("+", Enumerable.Range(0, operands.Count).Select(i => "{" + i.ToString(CultureInfo.InvariantCulture) + "}"));
        // No format is passed, so sums always use the Amount format.
        return CalcR(b, key, label, value, text, operands, formula: formula ?? "Sum", reference: reference, cells: cells, note: note, maxAdjustment: maxAdjustment);
    }

    /// <summary>
    /// Null values count as zero, so a set of all-null rows totals 0 rather than null.
    /// </summary>
    private static double Total<T>(IEnumerable<T> rows, Func<T, double?> value) => rows.Sum(x => value(x) ?? 0);
    /// <summary>
    /// Rounds to whole units with invariant grouping, so 1234567.6 becomes "1,234,568". Null, NaN
    /// and infinity become "n/a".
    /// </summary>
    private static string Amount(double? value) => value.HasValue && double.IsFinite(value.Value) ? value.Value.ToString("#,##0", CultureInfo.InvariantCulture) : "n/a";
    private static string Percent(double? value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Percent);
    private static string FactorText(double? value) => ExplanationValueFormatter.Format(value, ExplanationFormat.Factor);
    private static string Clip(string? text, int length = 60)
    {
        var t = (text ?? string.Empty).Trim();
        // The cut keeps length − 1 characters plus the ellipsis, so the result never exceeds
        // length. With the default of 60, a longer text keeps its first 59 characters, trimmed.
        return t.Length <= length ? t : t[..(length - 1)].TrimEnd() + "…";
    }

    // Splits camelCase identifiers ("StatutoryValuationDate" → "Statutory valuation date"), converts
    // underscores/hyphens, and renders NAIC abbreviations as written ("AvrReserve" → "AVR reserve",
    // "PcAssetFactors" → "P/C asset factors").
    private static readonly HashSet<string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    { "RBC", "AVR", "IMR", "TAC", "LAE", "DTA", "DTL", "SAP", "BA", "ACL" };

    private static string Words(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;

        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A word break falls before an uppercase letter that follows a lowercase letter or
            // digit. It also falls before the last capital of an uppercase run when a lowercase
            // letter follows, so "RBCSummary" splits into "RBC" and "Summary".
            if (i > 0 && char.IsUpper(ch) && (char.IsLower(text[i - 1]) || char.IsDigit(text[i - 1])
                 || (char.IsUpper(text[i - 1]) && i + 1 < text.Length && char.IsLower(text[i + 1]))) && current.Length > 0)
            { parts.Add(current.ToString()); current.Clear(); }
            // Hyphens and underscores end the current word and are dropped. Repeated separators
            // never add empty words.
            if (ch is '-' or '_') { if (current.Length > 0) parts.Add(current.ToString()); current.Clear(); continue; }
            current.Append(ch);
        }
        if (current.Length > 0) parts.Add(current.ToString());
        for (var i = 0; i < parts.Count; i++)
        {
            var raw = parts[i];
            var upper = raw.ToUpperInvariant();
            // Listed abbreviations are always written in uppercase, whatever their input case.
            if (Acronyms.Contains(upper)) { parts[i] = upper; continue; }
            if (upper == "PC") { parts[i] = "P/C"; continue; }
            // Rcat is kept in its own spelling rather than lowercased mid-phrase.
            if (upper == "RCAT") { parts[i] = "Rcat"; continue; }
            // Words with no lowercase letter, such as "C1" or an unlisted all-caps run, are kept
            // as written.
            if (!raw.Any(char.IsLower)) { parts[i] = raw; continue; }
            // Only the first word keeps a leading capital; later words are lowercased.
            // "StatutoryValuationDate" gives "Statutory valuation date", and "PcAssetFactors"
            // gives "P/C asset factors".
            parts[i] = i == 0 ? char.ToUpperInvariant(raw[0]) + raw[1..] : raw.ToLowerInvariant();
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Any component outside the nine listed renders as "C-?".
    /// </summary>
    private static string ComponentCode(NaicRiskComponent component) => component switch
    {
        NaicRiskComponent.C0 => "C-0",
        NaicRiskComponent.C1o => "C-1o",
        NaicRiskComponent.C1cs => "C-1cs",
        NaicRiskComponent.C2 => "C-2",
        NaicRiskComponent.C3a => "C-3a",
        NaicRiskComponent.C3b => "C-3b",
        NaicRiskComponent.C3c => "C-3c",
        NaicRiskComponent.C4a => "C-4a",
        NaicRiskComponent.C4b => "C-4b",
        _ => "C-?"
    };

    private static string ComponentLabel(NaicRiskComponent component) => component switch
    {
        NaicRiskComponent.C0 => "C-0 affiliate asset risk",
        NaicRiskComponent.C1o => "C-1o other asset risk",
        NaicRiskComponent.C1cs => "C-1cs common stock risk",
        NaicRiskComponent.C2 => "C-2 insurance risk",
        NaicRiskComponent.C3a => "C-3a interest-rate risk",
        NaicRiskComponent.C3b => "C-3b health credit risk",
        NaicRiskComponent.C3c => "C-3c market risk",
        NaicRiskComponent.C4a => "C-4a business risk",
        NaicRiskComponent.C4b => "C-4b health administrative risk",
        _ => "Risk component"
    };

    private static string PcComponentLabel(NaicPcRiskComponent component) => component switch
    {
        NaicPcRiskComponent.R0 => "R0 insurance affiliates and off-balance items",
        NaicPcRiskComponent.R1 => "R1 fixed-income asset risk",
        NaicPcRiskComponent.R2 => "R2 equity asset risk",
        NaicPcRiskComponent.R3 => "R3 credit risk",
        NaicPcRiskComponent.R4 => "R4 reserve risk",
        NaicPcRiskComponent.R5 => "R5 premium risk",
        NaicPcRiskComponent.Rcat => "Rcat catastrophe risk",
        _ => "Risk component"
    };

    private static string HealthComponentLabel(NaicHealthRiskComponent component) => component switch
    {
        NaicHealthRiskComponent.H0 => "H0 affiliates and off-balance items",
        NaicHealthRiskComponent.H1 => "H1 asset risk",
        NaicHealthRiskComponent.H2 => "H2 underwriting risk",
        NaicHealthRiskComponent.H3 => "H3 credit risk",
        NaicHealthRiskComponent.H4 => "H4 business risk",
        _ => "Risk component"
    };

    /// <summary>
    /// These three components are the asset-risk ones. The other C components are insurance,
    /// interest, market, health credit or business risk.
    /// </summary>
    private static bool IsAssetComponent(NaicRiskComponent component)
        => component is NaicRiskComponent.C0 or NaicRiskComponent.C1o or NaicRiskComponent.C1cs;

    private static string ActionLevelText(string? level)
    {
        if (string.IsNullOrWhiteSpace(level)) return "Not calculated";
        // "NONE" in any case reads as "No action level". Any other level is shown trimmed, as
        // given.
        return string.Equals(level.Trim(), "NONE", StringComparison.OrdinalIgnoreCase) ? "No action level" : level.Trim();
    }

    private static string MethodText(NaicFormulaCalculationMethod method) => method switch
    {
        NaicFormulaCalculationMethod.SimpleFactor => "Exposure × factor",
        NaicFormulaCalculationMethod.ProgressiveTierFactor => "Exposure × factors of successive size bands",
        NaicFormulaCalculationMethod.ProRataTierFactor => "Exposure × size-band factors of the pooled exposure, pro rata",
        NaicFormulaCalculationMethod.DirectCharge => "Charge supplied directly",
        _ => "Formula line"
    };

    // ===== the factor lookup tables the run used =====

    /// <summary>
    /// The factor lookup tables the run consumed: the asset factors, the formula factors, and the P/C
    /// and health factors, cached per explanation context.
    /// </summary>
    private static NaicExplainer.FactorTable Factors(ExplanationContext ctx) => ctx.GetOrAdd("NAIC|factors", () => BuildFactors(ctx));

    /// <summary>
    /// The table's source depends on the input mode. Line-item mode uses the built-in pack for the
    /// formula and year, with overrides applied. Every other mode uses the enabled factor rows
    /// entered on the run.
    /// </summary>
    private static NaicExplainer.FactorTable BuildFactors(ExplanationContext ctx)
    {
        var summary = Package(ctx).Summary;
        var formula = summary.FormulaType;
        var year = Year(summary);
        if (summary.InputMode == NaicInputMode.LineItems)
        {
            // The table is created before the pack is built. If the build fails with one of the
            // caught exception types, an empty table still flagged as built-in is returned.
            var builtIn = new FactorTable(formula, year, builtIn: true);
            try
            {
                // The statutory valuation date wins over the run's valuation date, and the time of
                // day is dropped.
                var valuation = (summary.StatutoryValuationDate ?? ctx.Run.ValuationDate).Date;
                // An empty reporting currency is treated as USD.
                var currency = ctx.ReportingCurrency.Length == 0 ? "USD" : ctx.ReportingCurrency;
                // The USD-to-reporting-currency rate falls back to 1.0 when no rate is found or it
                // is non-finite or non-positive.
                var rate = FxConverter.TryRate(ctx.Run, "USD", currency, out var conversion) && double.IsFinite(conversion) && conversion > 0
                    ? conversion : 1.0;
                // Factor overrides from the run's line-item input go into the pack, so overridden
                // rows appear in the table.
                var pack = NaicBuiltInFactorPack.Build(formula, valuation, rate,
                    ctx.Run.NaicLineItems?.FactorOverrides ?? []);
                AddRows(builtIn, pack.AssetFactors, pack.FormulaFactors, pack.PcFactors, pack.HealthFactors);
            }
            catch (Exception exception) when (exception is InvalidOperationException
                                               or ArgumentException or KeyNotFoundException)
            {
                // No built-in table behind this year: the table stays empty.
            }
            return builtIn;
        }
        // Outside line-item mode the table is flagged as not built-in. That flag changes how
        // FactorSource words each row's source.
        var table = new FactorTable(formula, year, builtIn: false);
        // Grid mode: the enabled factor rows entered for the run.
        var packId = summary.FactorPackId?.Trim() ?? string.Empty;
        // Missing factor lists count as empty.
        AddRows(table,
            (ctx.Run.NaicAssetFactors ?? []).Where(x => x.Enabled),
            (ctx.Run.NaicFormulaFactors ?? []).Where(x => x.Enabled),
            (ctx.Run.NaicPcFactors ?? []).Where(x => x.Enabled),
            (ctx.Run.NaicHealthFactors ?? []).Where(x => x.Enabled));
        return table;
    }

    private static void AddRows(FactorTable table,
        IEnumerable<NaicAssetFactorInput> assets, IEnumerable<NaicFormulaFactorInput> formulas,
        IEnumerable<NaicPcFactorInput> propertyCasualty, IEnumerable<NaicHealthFactorInput> health)
    {

        // Rows are filtered on Enabled again here, so disabled rows from the built-in pack are
        // dropped as well. Null text fields become empty strings. Only asset rows carry category
        // and designation. Only formula rows carry a factor group and lower and upper size bounds.
        foreach (var x in assets.Where(x => x.Enabled))
            table.Add(new(x.FactorKey ?? string.Empty, x.Factor, x.ScheduleCode ?? string.Empty,
                x.StatementLine ?? string.Empty, x.AssetCategory ?? string.Empty,
                x.Designation ?? string.Empty, x.Source ?? string.Empty, x.Note ?? string.Empty,
                string.Empty, null, null));
        foreach (var x in formulas.Where(x => x.Enabled))
            table.Add(new(x.FactorKey ?? string.Empty, x.Factor, x.ScheduleCode ?? string.Empty,
                x.StatementLine ?? string.Empty, string.Empty, string.Empty,
                x.Source ?? string.Empty, x.Note ?? string.Empty, x.FactorGroup ?? string.Empty,
                x.LowerBound, x.UpperBound));
        foreach (var x in propertyCasualty.Where(x => x.Enabled))
            table.Add(new(x.FactorKey ?? string.Empty, x.Factor, x.ScheduleCode ?? string.Empty,
                x.StatementLine ?? string.Empty, string.Empty, string.Empty,
                x.Source ?? string.Empty, x.Note ?? string.Empty, string.Empty, null, null));
        foreach (var x in health.Where(x => x.Enabled))
            table.Add(new(x.FactorKey ?? string.Empty, x.Factor, x.ScheduleCode ?? string.Empty,
                x.StatementLine ?? string.Empty, string.Empty, string.Empty,
                x.Source ?? string.Empty, x.Note ?? string.Empty, string.Empty, null, null));
    }

    /// <summary>
    /// An override is recognised only by this case-insensitive prefix on the row's source text.
    /// </summary>
    private static bool IsOverride(FactorRow row)
        => row.Source.StartsWith("NAIC tab factor override", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The override wording is checked first, so an override row is described as such in either
    /// table mode. Grid rows name the workbook, and built-in rows name the formula year.
    /// </summary>
    private static string FactorSource(FactorTable table, FactorRow row)
    {
        if (IsOverride(row)) return $"NAIC tab factor override for {row.Key} (replaces the {table.Year} factor)";
        if (!table.BuiltIn) return "NAIC factor table rows of the workbook, key " + row.Key;
        return $"{table.Year} NAIC factor table built into the application, key {row.Key}";
    }
}
