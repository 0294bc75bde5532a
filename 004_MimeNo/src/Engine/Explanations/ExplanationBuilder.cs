/*
 * Builds one regime's explanation section step by step. Each recording method (Input, Text, Calc,
 * Sum, Max, NotApplicable) creates an ExplanationStep and passes it through Add, which registers
 * it under a unique key and appends it to the current group. Steps are also kept in a key-to-step
 * map, so later Calc calls can turn earlier keys into operands carrying their label, value, format
 * and unit. Group opens a new group that receives all later steps and tables; if no group is open,
 * the first step opens one titled after the section. Build comes last: it drops empty groups and
 * rolls the group statuses up into the section status.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Fluent builder for one regime's explanation. Steps are referenced by key so
/// later steps can use earlier steps as operands.
/// </summary>
public sealed class ExplanationBuilder
{
    /// <summary>The reporting currency the section is denominated in; every amount is in this currency.</summary>
    public string Currency { get; }
    /// <summary>
    /// This is the same object that Build later prunes and stamps with a status, so reading it
    /// before Build shows empty groups and no final status.
    /// </summary>
    public ExplanationSection Section => _section;

    private readonly ExplanationSection _section;
    /// <summary>
    /// Ordinal comparison means keys that differ only in case are separate steps.
    /// </summary>
    private readonly Dictionary<string, ExplanationStep> _steps = new(StringComparer.Ordinal);
    /// <summary>
    /// The group most recently opened; it stays null until Group is called or CurrentGroup opens
    /// one on demand.
    /// </summary>
    private ExplanationGroup? _group;

    public ExplanationBuilder(string regimeKey, string title, string reportingCurrency)
    {
        // For example, " usd " becomes "USD". A blank or null currency becomes empty, and
        // DefaultUnit then hands that empty unit to every Amount step.
        Currency = string.IsNullOrWhiteSpace(reportingCurrency) ? string.Empty : reportingCurrency.Trim().ToUpperInvariant();
        _section = new ExplanationSection
        {
            RegimeKey = regimeKey,
            Title = title,
            ReportingCurrency = Currency,
        };
    }

    /// <summary>
    /// Each call appends a fresh group and makes it current, so earlier groups receive no further
    /// steps or tables.
    /// </summary>
    public ExplanationBuilder Group(string title, string summary = "")
    {
        _group = new ExplanationGroup { Title = title, Summary = summary };
        _section.Groups.Add(_group);
        return this;
    }

    /// <summary>
    /// The key is stored as given, without checking it. Add may rename duplicate keys, so pass the
    /// key returned by the recording call. If no group exists yet, this opens a default one.
    /// </summary>
    public ExplanationBuilder GroupResult(string key)
    {
        CurrentGroup.ResultKey = key;
        return this;
    }

    public bool Has(string key) => _steps.ContainsKey(key);

    public ExplanationStep? Get(string key)
        => _steps.GetValueOrDefault(key);

    /// <summary>A reported figure - a balance-sheet line, a factor from a table, a limit.</summary>
    public string Input(string key, string label, double? value, ExplanationFormat format = ExplanationFormat.Amount,
        string source = "", RegulationReference? reference = null, string? unit = null, string note = "",
        ExplanationStatus? status = null, IReadOnlyList<string>? cells = null)
        => Add(new ExplanationStep
        {
            Key = key,
            Label = label,
            Value = Clean(value),
            Format = format,
            Unit = unit ?? DefaultUnit(format),
            Source = source,
            Reference = reference,
            Note = note,
            CellKeys = cells ?? [],
            Status = status ?? (Clean(value) is null ? ExplanationStatus.Unavailable : ExplanationStatus.Complete),
        });

    /// <summary>
    /// A blank text is shown as "—". Text steps carry no value or unit and are always Complete.
    /// </summary>
    public string Text(string key, string label, string text, string source = "",
        RegulationReference? reference = null, string note = "", IReadOnlyList<string>? cells = null)
        => Add(new ExplanationStep
        {
            Key = key,
            Label = label,
            Text = string.IsNullOrWhiteSpace(text) ? "—" : text,
            Format = ExplanationFormat.Text,
            Source = source,
            Reference = reference,
            Note = note,
            CellKeys = cells ?? [],
            Status = ExplanationStatus.Complete,
        });

    /// <summary>
    /// A calculated step. The expression records exactly which operands were used,
    /// resolved from the steps recorded so far.
    /// </summary>
    public string Calc(string key, string label, double? value, string expression,
        IReadOnlyList<string> operands, ExplanationFormat format = ExplanationFormat.Amount,
        string? formula = null, RegulationReference? reference = null, string? unit = null,
        string note = "", ExplanationStatus? status = null, IReadOnlyList<string>? cells = null,
        string source = "")
    {
        // Operands are resolved now, against the steps recorded so far. An unknown key becomes an
        // operand labelled with the key itself and a null value, so operand steps must be recorded
        // before the Calc that uses them.
        var resolved = operands.Select(Operand).ToList();
        // Default status: Unavailable when the value is null or non-finite; Partial when any
        // non-Text operand has no value; otherwise Complete. A status passed in overrides this.
        var resolvedValue = Clean(value);
        return Add(new ExplanationStep
        {
            Key = key,
            Label = label,
            Value = resolvedValue,
            Format = format,
            Unit = unit ?? DefaultUnit(format),
            Formula = formula,
            Expression = expression,
            Operands = resolved,
            Reference = reference,
            Note = note,
            Source = source,
            CellKeys = cells ?? [],
            Status = status ?? (resolvedValue is null
                ? ExplanationStatus.Unavailable
                : resolved.Any(o => o.Value is null && o.Format != ExplanationFormat.Text) ? ExplanationStatus.Partial : ExplanationStatus.Complete),
        });
    }

    /// <summary>
    /// A calculated figure shown as a calculation only when the expression reproduces it from the
    /// recorded operands; otherwise as an input with the fallback source.
    /// </summary>
    public string Derive(string key, string label, double? value, string expression, IReadOnlyList<string> operands,
        string formula, string fallbackSource, ExplanationFormat format = ExplanationFormat.Amount,
        RegulationReference? reference = null, IReadOnlyList<string>? cells = null, string note = "", string? unit = null)
        => CanadaExplainerSupport.Derive(this, key, label, value, expression, operands, formula, fallbackSource, format, reference, cells, note, unit);

    /// <summary>
    /// The value comes from the caller and is not summed here. Three operands give the expression
    /// "{0}+{1}+{2}"; an empty list gives "0" with the formula "No contributions".
    /// </summary>
    public string Sum(string key, string label, double? value, IReadOnlyList<string> operands,
        ExplanationFormat format = ExplanationFormat.Amount, string? formula = null,
        RegulationReference? reference = null, string note = "", IReadOnlyList<string>? cells = null)
        => operands.Count == 0
            ? Calc(key, label, value, "0", [], format, formula ?? "No contributions", reference, note: note, cells: cells)
            : Calc(key, label, value, Join("+", operands.Count), operands, format, formula ?? "Sum", reference, note: note, cells: cells);

    /// <summary>
    /// Two operands give "MAX({0},{1})"; as with Sum, the caller supplies the value.
    /// </summary>
    public string Max(string key, string label, double? value, IReadOnlyList<string> operands,
        ExplanationFormat format = ExplanationFormat.Amount, string? formula = null,
        RegulationReference? reference = null, string note = "", IReadOnlyList<string>? cells = null)
        => Calc(key, label, value, $"MAX({Join(",", operands.Count)})", operands, format,
            formula ?? "Larger of", reference, note: note, cells: cells);

    /// <summary>A component that does not apply to this run - shown rather than hidden, with the reason.</summary>
    public string NotApplicable(string key, string label, string reason,
        ExplanationFormat format = ExplanationFormat.Amount, RegulationReference? reference = null,
        IReadOnlyList<string>? cells = null)
        => Add(new ExplanationStep
        {
            Key = key,
            Label = label,
            Value = null,
            Format = format,
            Unit = DefaultUnit(format),
            Note = reason,
            Reference = reference,
            Status = ExplanationStatus.NotApplicable,
            CellKeys = cells ?? [],
            Source = reason,
        });

    /// <summary>
    /// Every step reaches the key map and the current group through here. The return value is the
    /// key actually used.
    /// </summary>
    public string Add(ExplanationStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        var key = step.Key;
        // A blank key is rejected rather than stored, because later steps could not refer to it.
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("An explanation step needs a key.", nameof(step));
        if (_steps.ContainsKey(key))
        {
            // A duplicate key gets a numbered suffix starting at 2, so the earlier step is not
            // overwritten. A second "tax" becomes "tax#2" and a third becomes "tax#3"; invariant
            // formatting keeps the digits plain.
            var n = 2;
            while (_steps.ContainsKey(key + "#" + n.ToString(System.Globalization.CultureInfo.InvariantCulture))) n++;
            key = key + "#" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The step is copied so that its own Key matches the suffixed key it is stored under.
            step = Copy(step, key);
        }
        _steps[key] = step;
        // Within a group, steps appear in the order they were recorded.
        CurrentGroup.Steps.Add(step);
        return key;
    }

    /// <summary>
    /// A table alone is enough to keep a group from being removed in Build.
    /// </summary>
    public ExplanationBuilder Table(ExplanationTable table)
    {
        CurrentGroup.Tables.Add(table);
        return this;
    }

    public ExplanationBuilder Issue(string text)
    {
        // Blank text is ignored, and a text that has already been recorded is not added again.
        if (!string.IsNullOrWhiteSpace(text) && !_section.Issues.Contains(text)) _section.Issues.Add(text);
        return this;
    }

    public ExplanationBuilder Headline(string key)
    {
        _section.HeadlineKey = key;
        return this;
    }

    public ExplanationBuilder Summary(string text)
    {
        _section.Summary = text;
        return this;
    }

    public ExplanationSection Build(ExplanationStatus? status = null)
    {
        // Empty groups are removed first so they cannot affect the status below.
        _section.Groups.RemoveAll(g => g.Steps.Count == 0 && g.Tables.Count == 0);
        // Checked in order: no groups gives Unavailable; all NotApplicable gives NotApplicable;
        // all NotApplicable or AggregatedOnly gives AggregatedOnly; any Partial or Unavailable
        // gives Partial; otherwise Complete. For example, one Complete group and one Unavailable
        // group give Partial.
        _section.Status = status ?? (_section.Groups.Count == 0
            ? ExplanationStatus.Unavailable
            : _section.Groups.All(g => g.Status == ExplanationStatus.NotApplicable)
                ? ExplanationStatus.NotApplicable
                : _section.Groups.All(g => g.Status is ExplanationStatus.NotApplicable or ExplanationStatus.AggregatedOnly) ? ExplanationStatus.AggregatedOnly
                : _section.Groups.Any(g => g.Status is ExplanationStatus.Partial or ExplanationStatus.Unavailable)
                    ? ExplanationStatus.Partial
                    : ExplanationStatus.Complete);
        return _section;
    }

    /// <summary>
    /// The default group is opened through Group, so it is also added to the section's group list.
    /// </summary>
    private ExplanationGroup CurrentGroup => _group ?? Group(_section.Title)._group!;

    /// <summary>
    /// The operand captures the step's fields as they are at this moment.
    /// </summary>
    private ExplanationOperand Operand(string key)
        => _steps.TryGetValue(key, out var step)
            ? new ExplanationOperand(key, step.Label, step.Value, step.Format, step.Unit, step.Text)
            : new ExplanationOperand(key, key, null, ExplanationFormat.Number, string.Empty, null);

    /// <summary>
    /// Only Amount steps default to the reporting currency; every other format defaults to no unit.
    /// </summary>
    private string DefaultUnit(ExplanationFormat format) => format == ExplanationFormat.Amount ? Currency : string.Empty;

    /// <summary>NaN and infinity are rejected rather than shown - "nan" in a report is worse than a blank.</summary>
    private static double? Clean(double? value) => value is { } d && double.IsFinite(d) ? d : null;

    private static string Join(string separator, int count)
        => string.Join(separator, Enumerable.Range(0, count).Select(i => "{" + i + "}"));

    /// <summary>
    /// Every field except Key is carried over. Operands and CellKeys are assigned by reference, not
    /// cloned.
    /// </summary>
    private static ExplanationStep Copy(ExplanationStep s, string key)
        => new()
        {
            Key = key,
            Label = s.Label,
            Value = s.Value,
            Text = s.Text,
            Format = s.Format,
            Unit = s.Unit,
            Formula = s.Formula,
            Expression = s.Expression,
            Operands = s.Operands,
            Reference = s.Reference,
            Source = s.Source,
            Status = s.Status,
            Note = s.Note,
            CellKeys = s.CellKeys,
        };
}
