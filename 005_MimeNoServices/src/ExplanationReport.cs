using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using Engines = MimeNo.Engine.SolvencyCalculationEngine;
using MimeNo.Engine.Explanations;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The explanation document a Results workbook carries alongside its working sheets: the
/// per-regime Explained sheets, the Checks sheet, the summary of charges by regime, and the live
/// register the Explained sheets resolve their cell references through.
///
/// It owns the sheets, their cell references and their order, so the writers share one layout.
/// </summary>
internal sealed class ExplanationReport
{
    internal const string ChargesTitle = "Capital charges by regime";

    /// <summary>
    /// The Valuation steps a regime's inputs may restate; an input that matches one of them is
    /// linked to it.
    /// </summary>
    internal static readonly string[] ValuationCells =
    {
        "val.a.value", "val.l.value", "val.d.value", "val.s.value", "val.o.value", "val.c.value",
        "val.a.local", "val.a.target", "val.l.local", "val.o.amount",
        "val.a.fx", "val.l.fx", "val.s.fx", "val.o.fx",
        "val.an.modified", "val.an.macaulay", "val.an.yield", "val.a.spread"
    };

    private readonly XLWorkbook _book;
    private readonly List<ExplanationSheet> _sheets = new();
    private readonly List<(ExplanationSection Section, int Row)> _summaryRows = new();
    private readonly LiveRegistry _registry = new();
    private readonly ExplanationScope _scope;

    private ItemReportSheet? _overview;
    private int _agreementRow;
    private bool _checksWritten;

    internal ExplanationReport(XLWorkbook book, ItemExplanation? explanation, ExplanationScope scope)
    {
        _book = book ?? throw new ArgumentNullException(nameof(book));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        Explanation = explanation;
    }

    internal ItemExplanation? Explanation { get; }

    /// <summary>One plan per regime, keyed by the regime the section steps from. The data-sheet
    /// builders add to them, so by the time the explanation sheets are written the data sheets
    /// already know the cell each step has to refer to.</summary>
    internal Dictionary<string, SectionPlan> Plans { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal IReadOnlyList<ExplanationSheet> Sheets => _sheets;

    internal LiveRegistry Registry => _registry;

    /// <summary>
    /// Relative tolerance of one part in a billion, but never tighter than 1e-9 absolute: values
    /// below 1 in magnitude are compared to within 1e-9, so 0.0 and 5e-10 agree, while 1,000,000
    /// and 1,000,000.001 agree and 1,000,000 and 1,000,000.01 do not.
    /// </summary>
    internal static bool Approximately(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Abs(b));

    /// <summary>
    /// A currency amount only matches an amount in the same currency; a step with no unit of its
    /// own is in the reporting currency.
    /// </summary>
    private bool Same(ExplanationStep v, ExplanationStep s) =>
        v.Format != ExplanationFormat.Amount || string.Equals(Unit(v), Unit(s), StringComparison.OrdinalIgnoreCase);

    private string Unit(ExplanationStep x) => string.IsNullOrWhiteSpace(x.Unit) ? _scope.ReportingCurrency : x.Unit.Trim();

    /// <summary>
    /// A currency amount recurs under several roles — the regime total, the local amount and the
    /// amount a VAL note refers to — so a value match alone is not enough: among steps carrying the
    /// same value, the one whose words name this step's measure wins.
    /// </summary>
    internal static bool Corroborated(string words, ExplanationStep v)
    {
        // Matching is case-sensitive and plain substring, so callers pass lower-cased words; "fx"
        // also matches any word containing those letters.
        return v.Key switch
        {
            "val.an.modified" or "val.an.macaulay" => words.Contains("duration", StringComparison.Ordinal),
            "val.an.yield"   => words.Contains("yield", StringComparison.Ordinal),
            "val.a.spread"   => words.Contains("spread", StringComparison.Ordinal),
            { } k when k.EndsWith(".fx", StringComparison.Ordinal) =>
                words.Contains("exchange", StringComparison.Ordinal) || words.Contains("fx", StringComparison.Ordinal),
            _ => words.Contains("value", StringComparison.Ordinal)
                || words.Contains("valuation", StringComparison.Ordinal)
                || words.Contains("balance sheet", StringComparison.Ordinal)
                || words.Contains("balance-sheet", StringComparison.Ordinal)
                || words.Contains("exposure", StringComparison.Ordinal)
                || words.Contains("market", StringComparison.Ordinal)
                || words.Contains("best estimate", StringComparison.Ordinal)
                || words.Contains("carrying", StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Points a regime's Inputs at the Valuation step it restates, by value, so the link exists
    /// whether or not a schedule writer built one. A link already in the plan is never overwritten.
    /// </summary>
    internal void LinkToValuation(ExplanationSection section, SectionPlan plan)
    {
        var val = Explanation?.Section("VAL");
        if (val == null || string.Equals(section.RegimeKey, "VAL", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Zero, near-zero and non-finite Valuation values are dropped, because a zero would match
        // every empty input and link it to an unrelated step.
        var scalars = ValuationCells
            .Select(val.Find)
            .OfType<ExplanationStep>()
            .Where(x => x.Value is double d && double.IsFinite(d) && Math.Abs(d) > 1e-9)
            .ToList();

        foreach (var step in section.Steps)
        {
            // Steps that already have a formula in the plan are skipped, which is what keeps
            // schedule-writer links from being overwritten.
            if (!step.IsInput || plan.Formulas.ContainsKey(step.Key) || step.Value is not double value ||
                !double.IsFinite(value) || Math.Abs(value) <= 1e-9)
            {
                continue;
            }

            // Lower-cased here because Corroborated compares case-sensitively.
            var words = (step.Label + " " + step.Source).ToLowerInvariant();
            // The first Valuation step in ValuationCells order that passes every test wins, so a
            // value shared by two corroborated steps links to the earlier one in the list.
            var hit = scalars.FirstOrDefault(v => v.Format == step.Format && Approximately(v.Value!.Value, value)
                && Same(v, step) && Corroborated(words, v));
            if (hit != null)
            {
                var valuationKey = hit.Key;
                // Copied into a local so the closure captures the key, not the step.
                plan.Formulas[step.Key] = cells => cells.Other("VAL", valuationKey);
                // TryAdd keeps any note a schedule writer already set, even when the formula is
                // replaced here.
                plan.Notes.TryAdd(step.Key, $"Valuation sheet: {hit.Label.ToLowerInvariant()}");
            }
        }
    }

    /// <summary>
    /// The explanation document an investigation carries, chosen by the instrument it came from.
    /// </summary>
    internal static ItemExplanation? Build(object detail)
    {
        var it = Describe(detail);
        if (it == null)
        {
            return null;
        }

        if (it.Value.Snapshot == null)
        {
            return null;
        }

        try
        {
            // An investigation without a snapshot has nothing to explain, so the null check above
            // must come before this dereference.
            var context = new ExplanationContext(it.Value.Snapshot.Run, it.Value.Snapshot.Results, null, null)
            {
                Snapshot = it.Value.Snapshot
            };
            ValuationExplainer.UseInvestigation(context, detail);
            return ExplanationRegistry.ExplainItem(it.Value.Kind, it.Value.Id, it.Value.Name, it.Value.Currency, context);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A report that cannot explain an item is better written without the explanation than not at all.
            System.Diagnostics.Trace.TraceWarning("Calculation report explanation for {0} {1}: {2}",
                it.Value.Kind, it.Value.Id, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A derivative with two leg currencies is described as "A/B"; with matching legs it carries
    /// the single currency.
    /// </summary>
    private static (LineItemKind Kind, string Id, string Name, string Currency, ItemCalculationSnapshot Snapshot)? Describe(object detail) => detail switch
    {
        AssetInvestigation a      => (LineItemKind.Asset, a.Input.Id, a.Input.Name, a.Input.Currency, a.CalculationSnapshot),
        LiabilityInvestigation l  => (LineItemKind.Liability, l.Input.Id, l.Input.Name, l.Input.Currency, l.CalculationSnapshot),
        DerivativeInvestigation d => (LineItemKind.Derivative, d.Input.Id, d.Input.Name,
            d.Input.Leg1.Currency == d.Input.Leg2.Currency ? d.Input.Leg1.Currency : $"{d.Input.Leg1.Currency}/{d.Input.Leg2.Currency}",
            d.CalculationSnapshot),
        SecuritiesFinancingTransactionInvestigation s => (LineItemKind.Sft, s.Input.Id, s.Input.Name, s.Input.Currency, s.CalculationSnapshot),
        OtherLiabilityInvestigation o => (LineItemKind.OtherLiability, o.Input.Id, o.Input.Name, o.Input.Currency, o.CalculationSnapshot),
        _ => null
    };

    /// <summary>Whether a regime has anything to put on an Explained sheet.</summary>
    internal static bool HasSheet(ExplanationSection section) =>
        !string.Equals(section.RegimeKey, "SBA", StringComparison.OrdinalIgnoreCase) || section.Groups.Count > 0;

    /// <summary>
    /// Writes the "Capital charges by regime" summary: one row per regime — the headline measure,
    /// its value, and its status. The agreement flag is part of the same block, so the regimes and
    /// the headline judgement read as one result. Regime names link to their sheets once those
    /// have been written.
    /// </summary>
    internal void WriteSummary(ItemReportSheet overview)
    {
        ArgumentNullException.ThrowIfNull(overview);
        _overview = overview;
        overview.Section(ChargesTitle, SummaryHeaders);

        if (Explanation == null)
        {
            var unavailable = overview.Row("Not available", "The step-by-step calculation could not be prepared for this item; the supporting sheets are unaffected.");
            overview.Sheet.Cell(unavailable, 2).Style.Alignment.WrapText = true;
            overview.Sheet.Row(unavailable).Height = 36;
        }
        else
        {
            foreach (var section in Explanation.Sections)
            {
                var headline = section.Headline;
                // Numeric headlines are left as "n/a" here; Finish later replaces the cell with a
                // formula to the Explained sheet, so the summary shows the sheet's own value.
                var value = headline?.Format == ExplanationFormat.Text ? headline.Text ?? headline.DisplayValue : null;
                var unit = headline == null || headline.Format == ExplanationFormat.Text
                    ? string.Empty
                    : headline.Format is ExplanationFormat.Percent or ExplanationFormat.Rate
                        ? "%"
                        : headline.Format == ExplanationFormat.Amount ? (string.IsNullOrWhiteSpace(headline.Unit) ? _scope.ReportingCurrency : headline.Unit.Trim()) : headline.Unit;

                var row = overview.Row(section.Title, headline?.Label ?? "—", value ?? "n/a", unit, section.StatusText, "—");
                if (headline != null && headline.Format != ExplanationFormat.Text)
                {
                    overview.Sheet.Cell(row, 3).Style.NumberFormat.Format = ExplanationSheetWriter.NumberFormat(headline.Format);
                }
                overview.Sheet.Cell(row, 3).Style.Font.Bold = true;
                overview.Sheet.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                overview.Sheet.Range(row, 1, row, 5).Style.Alignment.WrapText = true;
                overview.Sheet.Row(row).Height = Math.Max(23, ExplanationSheetWriter.Height(
                    (headline?.Label, 40), (section.StatusText, 30)));

                _summaryRows.Add((section, row));
            }
        }

        // Written even when there is no explanation, so Finish always has a row to fill; a zero
        // row means WriteSummary was never called.
        _agreementRow = overview.Row(AgreementLabel, "n/a");
        overview.Sheet.Cell(_agreementRow, 1).Style.Font.Bold = true;
        overview.Sheet.Cell(_agreementRow, 2).Style.Font.Bold = true;

        overview.Gap();
    }

    internal const string AgreementLabel = "All Excel checks agree with the application";
    private static readonly string[] SummaryHeaders =
        { "Regime (click to open)", "Headline measure", "Amount", "Unit", "Status", "Excel agrees with the app" };

    /// <summary>
    /// Writes the Explained sheet for one regime, and records it in the register so its data
    /// sheets resolve their links to it. Repeated calls write it once.
    /// </summary>
    internal ExplanationSheet? WriteSheet(string regimeKey)
    {
        var section = Explanation?.Section(regimeKey);
        // Returns null, not the earlier sheet, for a regime already written, and also for a regime
        // with no section or nothing to show.
        if (section == null || !HasSheet(section) || _sheets.Any(x => x.Section == section))
        {
            return null;
        }

        // A plan is created on demand so LinkToValuation has somewhere to record links when no
        // data-sheet builder made one.
        if (!Plans.TryGetValue(section.RegimeKey, out var plan))
        {
            Plans[section.RegimeKey] = plan = new SectionPlan();
        }
        LinkToValuation(section, plan);

        var written = ExplanationSheetWriter.Write(_book, section, _scope, sheetName: null, plan, _registry);
        _sheets.Add(written);
        return written;
    }

    internal bool Wrote(string regimeKey) =>
        _sheets.Any(x => string.Equals(x.Section.RegimeKey, regimeKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Writes every regime's Explained sheet not yet written, in report order.
    /// </summary>
    internal void WriteRemainingSheets()
    {
        foreach (var section in Explanation?.Sections ?? new List<ExplanationSection>())
        {
            WriteSheet(section.RegimeKey);
        }
    }

    /// <summary>
    /// Writes the Checks sheet. Every check is gathered first, in sheet order, so each regime's
    /// agreement flag resolves to a single cell in it.
    /// </summary>
    /// <param name="otherChecks">
    /// The checks of the sheets this report did not write, asked for sheet by sheet.
    /// </param>
    internal void WriteChecks(Func<IXLWorksheet, IEnumerable<ReportCheck>>? otherChecks = null)
    {
        var all = new List<ReportCheck>();
        // Checks are gathered in workbook tab order, so the Checks sheet reads in the same order
        // as the tabs.
        foreach (var sheet in _book.Worksheets.OrderBy(x => x.Position))
        {
            var written = _sheets.FirstOrDefault(x => string.Equals(x.Name, sheet.Name, StringComparison.OrdinalIgnoreCase));
            if (written != null)
            {
                all.AddRange(written.Checks);
            }
            else if (otherChecks != null)
            {
                all.AddRange(otherChecks(sheet));
            }
        }

        // The Checks sheet is skipped only when there are no checks and no Explained sheets; with
        // sheets but no checks it is still written, empty.
        if (all.Count == 0 && _sheets.Count == 0)
        {
            return;
        }

        ExplanationSheetWriter.WriteChecks(_book, _scope, all, out var rows);
        _checksWritten = true;

        foreach (var written in _sheets)
        {
            foreach (var (cell, source) in written.Agreements)
            {
                if (rows.TryGetValue((written.Name, source), out var row))
                {
                    // Each agreement cell points at column G of its check's row; an agreement
                    // whose check has no row keeps its earlier content.
                    cell.FormulaA1 = "Checks!G" + row.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }

    /// <summary>Writes the Options sheet from the accumulated dropdowns, returning it so the
    /// caller can hide it.</summary>
    internal IXLWorksheet WriteOptions() =>
        ReportOptions.Write(_book, _scope, _sheets.SelectMany(x => x.Dropdowns).ToList());

    /// <summary>
    /// Fills in what the overview can only know once the regimes are written: each regime's
    /// headline value, the per-regime agreement flag, and the all-agree judgement — which is why
    /// the overview is written first and completed here.
    /// </summary>
    internal void Finish()
    {
        // Finish does nothing unless WriteSummary ran first, because the summary rows and the
        // overview come from it.
        if (_overview == null)
        {
            return;
        }

        var sheet = _overview.Sheet;
        var checks = "Checks";

        foreach (var (section, row) in _summaryRows)
        {
            var written = _sheets.FirstOrDefault(x => x.Section == section);
            if (written != null)
            {
                if (written.HasHeadline)
                {
                    sheet.Cell(row, 3).FormulaA1 = written.HeadlineExcel;
                }

                // A section with no checks keeps its placeholder: there is nothing on the Checks
                // sheet for it to count.
                if (_checksWritten && written.Checks.Count > 0)
                {
                    // Double quotes are doubled so a sheet name containing one stays valid inside
                    // an Excel string literal.
                    var name = written.Name.Replace("\"", "\"\"", StringComparison.Ordinal);
                    sheet.Cell(row, 6).FormulaA1 = $"IF(COUNTIFS({checks}!A:A,\"{name}\",{checks}!G:G,\"CHECK\")=0,\"OK\",\"CHECK\")";
                    // The condition is relative to the cell itself, so the fill turns on when this
                    // row's flag reads CHECK.
                    sheet.Range(row, 6, row, 6).AddConditionalFormat().WhenIsTrue($"F{row:0}=\"CHECK\"")
                        .Fill.BackgroundColor = XLColor.FromHtml("#FFE699");
                }
                ExplanationSheetWriter.Hyperlink(sheet.Cell(row, 1), section.Title, written.SummaryAddress);
            }
        }

        if (_agreementRow <= 0)
        {
            return;
        }

        var agree = sheet.Cell(_agreementRow, 2);
        if (_checksWritten)
        {
            agree.FormulaA1 = $"IF(COUNTIF({checks}!G:G,\"CHECK\")=0,\"Yes\",\"No — see Checks\")";

            // The flag asks the question; the Checks tab is where the answer lives.
            sheet.Cell(_agreementRow, 1).SetHyperlink(new XLHyperlink($"'{checks}'!A1"));
        }
        else
        {
            // With no Checks sheet there is nothing to count, so a fixed text replaces the
            // formula.
            agree.Value = "No values to compare";
        }
    }
}
