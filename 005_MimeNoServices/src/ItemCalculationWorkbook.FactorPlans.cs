/*
 * Builds spreadsheet "live table" plans that let an explanation section's factor lookups be
 * recalculated from a visible table: the Solvency II spread factor table, the ICS credit factor
 * table and the BSCR fixed income factor table, plus the entry point for the asset-specific ICS
 * plans. Each plan method first reads the section's steps by key or label and re-runs or matches
 * the engine lookup. It returns without adding anything unless the shown values agree. After that
 * it adds a LiveTable with footers that compute the row and column, points the step cells at INDEX
 * formulas over the table, and registers choices that drive the lookup. The Join helpers build a
 * formula only when every referenced cell address is available.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// <c>alvirio.sp.table</c>: the spread factor table of the selected treatment from the
    /// regulatory parameters, with the row of the lookup as a footer. When the credit
    /// quality steps of a rated treatment drive the run, every step is presented and the
    /// shown step is offered as a choice; otherwise only the rows of the applied step are.
    /// </summary>
    private void SpreadTablePlan(ExplanationSection section, SectionPlan plan)
    {
        // Without the "Spread risk" group there is nothing to tie, and the plan is left untouched.
        var group = section.Groups.FirstOrDefault(g => g.Title == "Spread risk");
        if (group is null) return;
        // An input step of the spread group by the end of its label.
        ExplanationStep? Step(string suffix) => group.Steps.FirstOrDefault(s => s.Label.EndsWith(suffix, StringComparison.Ordinal) && s.IsInput);
        // Each lookup may yield null; the guard further down requires all seven of these inputs
        // before any table is built.
        var cqsStep = Step(": table row credit quality step");
        var durFrom = Step(": duration band from");
        var durTo = Step(": duration band to");
        var factorA = Step(": table factor A");
        var factorB = Step(": table factor B per year");
        var anchor = Step(": table duration anchor");
        var cap = Step(": table cap");
        var durationSupplied = group.Steps.FirstOrDefault(s => s.Label == "Spread duration supplied to the table lookup");
        var regulatoryDuration = group.Steps.FirstOrDefault(s => s.Label == "Regulatory duration" && !s.IsInput);
        var itemCqs = section.Find("alvirio.item.cqs");
        var showCqsStep = section.Find("alvirio.sp.cqs");
        // When the spread step shows the same CQS text as the item block, its cell is linked to
        // the item step. This runs before the value guard, so the link stays even when no table is
        // placed.
        if (itemCqs is not null && itemCqs.Format == ExplanationFormat.Text
            && showCqsStep is not null && showCqsStep.Format == ExplanationFormat.Text
            && showCqsStep.Text == itemCqs.Text)
        {
            plan.Formulas[showCqsStep.Key] = x => x.Step(itemCqs.Key);
            plan.Notes[showCqsStep.Key] = "The credit quality step of block 1 (Item and classification)";
        }
        // Any missing table input or regulatory duration stops here, leaving at most the CQS link
        // from above.
        if (cqsStep?.Value is not { } cqsValue || durFrom?.Value is not { } from
            || durTo?.Value is not { } to || factorA?.Value is not { } a
            || factorB?.Value is not { } b || anchor?.Value is not { } an
            || cap?.Value is not { } cp || regulatoryDuration is null) return;
        // The step arrives as a double, so it is rounded to an integer, for example 2.0000001 → 2.
        var cqs = (int)Math.Round(cqsValue);
        // The row is identified by exact equality on every field; its Treatment and Regime then
        // select the whole table, and no match means no table.
        var selected = Run.SpreadParameters.FirstOrDefault(p => p.Cqs == cqs && p.DurationFrom == from && p.DurationTo == to
            && p.A == a && p.B == b && p.Anchor == an && p.Cap == cp);
        if (selected is null) return;
        var entries = Run.SpreadParameters.Where(p => p.Treatment == selected.Treatment && p.Regime == selected.Regime).ToList();
        var steps = entries.Select(p => p.Cqs).Distinct().OrderBy(x => x).ToList();
        // The highest step present, or -1 when there is none; for example, steps 0, 1, 2, 3 give
        // top = 3.
        var top = steps.Count == 0 ? -1 : steps[^1];
        // The step column is shown only for a rated treatment whose name matches the section's
        // treatment text. The table's steps must run without gaps from 0 to top, with top at least
        // 1. The shown text must parse as "CQS" plus digits, and its step capped at top must equal
        // the table's step. Example: "CQS5" with top 3 gives min(5, 3) = 3, which must equal cqs.
        var drives = RatedTreatments.Contains(selected.Treatment?.Trim() ?? string.Empty)
            && string.Equals(section.Find("alvirio.sp.treatment")?.Text?.Trim(), selected.Treatment?.Trim(), StringComparison.OrdinalIgnoreCase)
            && top >= 1
            && steps.SequenceEqual(Enumerable.Range(0, top + 1))
            && showCqsStep is { Format: ExplanationFormat.Text, Text: { } shownText }
            && shownText.StartsWith("CQS", StringComparison.Ordinal)
            && int.TryParse(shownText.AsSpan(3), NumberStyles.None, CultureInfo.InvariantCulture, out var shownStep)
            && Math.Min(shownStep, top) == cqs;
        // Rows whose duration-to is not above LiveTolerance are dropped. The rows are sorted by
        // step, then by duration-from, which is the order the MATCH footers depend on.
        var table = entries.Where(p => (drives || p.Cqs == cqs) && p.DurationTo > LiveTolerance).OrderBy(p => p.Cqs).ThenBy(p => p.DurationFrom).ToList();
        // A single row with an infinite or NaN duration-to stops the plan.
        if (table.Count == 0 || table.Any(p => !double.IsFinite(p.DurationTo))) return;
        // When the step column sits first, every data column shifts right by one; the cell lambda
        // below subtracts this offset, so column -1 is the step.
        var offset = drives ? 1 : 0;
        var open = table.GroupBy(p => p.Cqs).All(g => g.Max(p => p.DurationTo) >= 100);
        var columns = new List<LiveColumn>();
        if (drives) columns.Add(new LiveColumn("Credit quality step", ExplanationFormat.Count));
        columns.AddRange(new[]
        {
            new LiveColumn("Duration from (years)", ExplanationFormat.Factor),
            new LiveColumn("Duration to (years)", ExplanationFormat.Factor),
            new LiveColumn("A", ExplanationFormat.Number),
            new LiveColumn("B per year", ExplanationFormat.Number),
            new LiveColumn("Anchor (years)", ExplanationFormat.Factor),
            new LiveColumn("Cap", ExplanationFormat.Number)
        });
        // The cell lambda maps a displayed column to a row field. With the step column, column 0
        // becomes -1 (Cqs) and column 1 becomes 0 (DurationFrom); without it, column 0 is
        // DurationFrom directly.
        var live = new LiveTable(AlvirioSpreadTable, durFrom.Key,
            drives
                ? $"Spread factor table — {selected.Treatment}, every credit quality step (Regulatory parameters → Solvency II → Spread tables)"
                : $"Spread factor table — {selected.Treatment}, credit quality step {cqs} (Regulatory parameters → Solvency II → Spread tables)",
            columns, table.Count, (i, c) => (c - offset) switch
            {
                -1 => LiveCell.Of(table[i].Cqs),
                0 => LiveCell.Of(table[i].DurationFrom),
                1 => LiveCell.Of(table[i].DurationTo),
                2 => LiveCell.Of(table[i].A),
                3 => LiveCell.Of(table[i].B),
                4 => LiveCell.Of(table[i].Anchor),
                _ => LiveCell.Of(table[i].Cap)
            })
        {
            Note = drives
                ? $"Input: the factor table. The rows of the selected credit quality step apply (a step above {top.ToString(CultureInfo.InvariantCulture)} uses the rows of {top.ToString(CultureInfo.InvariantCulture)}); "
                    + "of those, the first whose duration-to is not below the spread duration; the factor is min(cap, A + B × (duration − anchor))."
                : "Input: the factor table. The row that applies is the first whose duration-to is not below the spread duration; the factor is min(cap, A + B × (duration − anchor))."
        };
        // The lookup formulas refer to the shown spread duration only when it agrees, within
        // LiveTolerance, with both the supplied input duration and the regulatory duration.
        // Otherwise they refer to the regulatory duration step.
        var duration = section.Find("alvirio.sp.duration") is { Value: { } shownDuration }
            && durationSupplied is { IsInput: true, Value: { } supplied } && Close(supplied, shownDuration, LiveTolerance)
            && regulatoryDuration.Value is { } reg && Close(reg, shownDuration, LiveTolerance)
            ? "alvirio.sp.duration" : regulatoryDuration.Key;
        if (drives)
        {
            // The null-forgiving operator holds because drives can only be true when showCqsStep
            // matched the pattern test.
            var shownKey = showCqsStep!.Key;
            // The formula strips "CQS" from the shown text and caps the result at top; for
            // example, "CQS5" with top 3 gives 3. The expected value is the table's step.
            live.Footers.Add(new LiveFooter("cqs", "Credit quality step of the table for the selection",
                ExplanationFormat.Count, x => x.Step(shownKey) is { } s
                    ? $"MIN(VALUE(SUBSTITUTE({s},\"CQS\",\"\")),{top.ToString(CultureInfo.InvariantCulture)})" : null, (double)cqs));
            // The formula finds the first sorted row whose step column equals the capped step and
            // whose duration-to is at least the duration, and yields blank when there is none. The
            // expected value is the selected row's 1-based position. Join returns null if any of
            // the four addresses is unavailable.
            live.Footers.Add(new LiveFooter("row", "Row of the table for the step and the spread duration",
                ExplanationFormat.Count, x => Join(x.Column(AlvirioSpreadTable, 0), x.Column(AlvirioSpreadTable, 2),
                    x.Footer(AlvirioSpreadTable, "cqs"), x.Step(duration),
                    (stepColumn, toColumn, step, d) => $"IFERROR(MATCH(1,INDEX(({stepColumn}={step})*({toColumn}>={d}),0),0),\"\")")!,
                table.FindIndex(p => ReferenceEquals(p, selected)) + 1d));
            // The choice goes on the item's CQS step when the shown step was linked to it earlier,
            // so picking a value there flows through the link. Otherwise it goes on the shown
            // step. The offered values are "CQS0" to "CQS6".
            plan.Choices[itemCqs is not null && itemCqs.Format == ExplanationFormat.Text && plan.Formulas.ContainsKey(shownKey) ? itemCqs.Key : shownKey] = new ReportChoice("CQS (rated)",
                Enumerable.Range(0, 7).Select(x => "CQS" + x).ToList(),
                $"Credit quality steps 0 to 6 of a rated exposure. The spread factor lookup of S2Calculation follows the selection (a step above {top.ToString(CultureInfo.InvariantCulture)} uses the table's rows for {top.ToString(CultureInfo.InvariantCulture)}).",
                Drives: true);
        }
        else
        {
            // Only one step's rows are present here, so the match runs on the duration-to column
            // alone, which is displayed column 1. The expected row is the first of the step whose
            // duration-to reaches the applied band's upper edge, within tolerance, counted from 1.
            live.Footers.Add(new LiveFooter("row", "Row of the table for the spread duration",
                ExplanationFormat.Count, x => Join(x.Column(AlvirioSpreadTable, 1), x.Step(duration),
                    (toColumn, d) => $"IFERROR(MATCH(1,INDEX(--({toColumn}>={d}),0),0),\"\")")!,
                table.FindIndex(p => p.Cqs == cqs && p.DurationTo >= to - LiveTolerance) + 1d));
        }
        plan.Tables.Add(live);
        // Each step value is tied to its column of the table, counted without the step column, at
        // the row worked out in the footer.
        void FromTable(ExplanationStep step, int column)
        {
            // Adding the offset skips the step column, so a column counted without it lands on the
            // right displayed column.
            plan.Formulas[step.Key] = x => Join(x.Column(AlvirioSpreadTable, column + offset), x.Footer(AlvirioSpreadTable, "row"), (range, row) => $"INDEX({range},{row})")!;
            plan.Notes[step.Key] = "Factor table above, on the row that applies";
        }
        // All six steps are non-null here because the earlier guard returned otherwise.
        FromTable(durFrom, 0);
        FromTable(durTo, 1);
        FromTable(factorA, 2);
        FromTable(factorB, 3);
        FromTable(anchor, 4);
        FromTable(cap, 5);
        // Both duration steps are aliased to the shown duration, so all three resolve to one cell
        // that the row footer already reads.
        if (duration == "alvirio.sp.duration")
        {
            plan.Aliases[durationSupplied!.Key] = "alvirio.sp.duration";
            plan.Aliases[regulatoryDuration.Key] = "alvirio.sp.duration";
        }
        if (drives)
        {
            // Labels such as "CQS 2: table factor A" are rewritten to "Row that applies: table
            // factor A", because with the step column the row shown follows the selection.
            foreach (var row in group.Steps.Where(st => Regex.IsMatch(st.Label, @"^CQS \d+: ")))
            {
                plan.Labels[row.Key] = "Row that applies: " + row.Label[(row.Label.IndexOf(": ", StringComparison.Ordinal) + 2)..];
            }
        }
        // If no count-type input in the section lies above top, the capped step equals the input
        // step, so the separate table-step row is omitted. This check runs whether or not the step
        // column is shown.
        if (!section.Steps.Any(st => st.Format == ExplanationFormat.Count && st.IsInput && st.Value is { } cr && cr > top))
        {
            plan.Omit.Add(cqsStep.Key);
            return;
        }
        // A count input above top means capping can happen, so the step cell shows the capped
        // value from the "cqs" footer.
        if (drives)
        {
            plan.Formulas[cqsStep.Key] = x => x.Footer(AlvirioSpreadTable, "cqs");
            plan.Notes[cqsStep.Key] = "The table's credit quality step for the selection (above)";
        }
    }

    /// <summary>The non-blank parts joined; <c>null</c> when any part is unavailable.</summary>
    private static string? Join(string? a, string? b, Func<string, string, string> f)
        => a is not null && b is not null ? f(a, b) : null;

    /// <summary>
    /// Same rule for three parts; used for the ICS factor INDEX over block, band and rating.
    /// </summary>
    private static string? Join(string? a, string? b, string? c, Func<string, string, string, string> f)
        => a is not null && b is not null && c is not null ? f(a, b, c) : null;

    /// <summary>
    /// Same rule for four parts; used for the spread row MATCH.
    /// </summary>
    private static string? Join(string? a, string? b, string? c, string? d, Func<string, string, string, string, string> f)
        => a is not null && b is not null && c is not null && d is not null ? f(a, b, c, d) : null;

    /// <summary>
    /// The label of a maturity band of the ICS factor tables: band 0 is up to one year, band 13
    /// is over 13 and under 14, band 14 is 14 years or more and band <c>n</c> (1 through 12) is
    /// over <c>n</c> and up to <c>n+1</c> years, as
    /// <see cref="MimeNo.Engine.Ics.IcsCalibration2024.MaturityBand"/> classifies it.
    /// </summary>
    private static string IcsBandLabel(int band) => band switch
    {
        0 => "Up to 1 year",
        13 => "Over 13 and under 14 years",
        14 => "14 years or more",
        _ => $"Over {band.ToString(CultureInfo.InvariantCulture)} and up to {(band + 1).ToString(CultureInfo.InvariantCulture)} years"
    };

    /// <summary>
    /// A choice marked as driving, so selecting a value changes the calculation that follows.
    /// </summary>
    private static ReportChoice DrivingChoice(string group, IReadOnlyList<string> values, string note) =>
        new(group, values, note, Drives: true);

    /// <summary>
    /// <c>ics.cr.table</c>: a credit exposure's ICS credit factor by maturity band (rows) and
    /// rating category (columns), with the resolved factor as its input cell. The item
    /// sheets' rating and effective maturity are the intended way to reach these rows; the
    /// factor lookup that the engine runs (<c>MimeNo.Engine.Ics.IcsCreditFactors.TrySelect</c>)
    /// is presented as the table's footers.
    /// </summary>
    private static void IcsCreditFactorPlan(ExplanationSection section, SectionPlan plan)
    {
        // The plan needs text for class, rating and band, an input value for both maturity and
        // factor, and a class that the engine tabulates; otherwise nothing is added.
        if (section.Find("ics.cr.class") is not
                { Format: ExplanationFormat.Text } classStep
            || classStep.Text is not { } creditClass
            || section.Find("ics.cr.rating") is not
                { Format: ExplanationFormat.Text } ratingStep
            || ratingStep.Text is not { } rating
            || section.Find("ics.cr.maturity") is not
                { IsInput: true, Value: { } maturity } maturityStep
            || section.Find("ics.cr.band") is not
                { Format: ExplanationFormat.Text } bandStep
            || bandStep.Text is not { } bandLabel
            || section.Find("ics.cr.factor") is not
                { IsInput: true, Value: { } factor } factorStep
            || !MimeNo.Engine.Ics.IcsCreditFactors.IsTabulated(creditClass))
        {
            return;
        }
        // "Unrated" maps to null, and "RC1" to "RC7" map to 1 to 7. Anything else, such as "RC9"
        // or "A", becomes -1 and stops the plan.
        int? column = rating == "Unrated" ? null
            : rating.StartsWith("RC", StringComparison.Ordinal)
                && int.TryParse(rating.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var rc)
                && rc is >= 1 and <= 7 ? rc : -1;
        // The engine lookup is re-run on the shown maturity. Its factor must match the shown
        // factor within 1e-12, and the shown band label must match the engine's band; otherwise
        // the table is not placed.
        if (column == -1 || !MimeNo.Engine.Ics.IcsCreditFactors.TrySelect(
                creditClass, column, maturity, false, out var resolved)
            || !Close(resolved.Factor, factor, 1e-12)
            || bandLabel != IcsBandLabel(MimeNo.Engine.Ics.IcsCalibration2024.MaturityBand(maturity)))
        {
            return;
        }
        // Each cell comes from the engine at the band's midpoint, band + 0.5 years, which falls
        // inside every band as labelled; for example, band 3 is looked up at 3.5 years.
        var table = new double[15, IcsRatingColumns.Length];
        for (var band = 0; band < 15; band++)
        {
            for (var c = 0; c < IcsRatingColumns.Length; c++)
            {
                // Columns 0 to 6 stand for ratings RC1 to RC7, and any later column asks for the
                // unrated factor.
                int? selection = c < 7 ? c + 1 : null;
                // One failed cell abandons the whole table, so no partial grid is placed.
                if (!MimeNo.Engine.Ics.IcsCreditFactors.TrySelect(
                        creditClass, selection, band + 0.5, false, out var cell))
                {
                    return;
                }
                table[band, c] = cell.Factor;
            }
        }
        var columns = new List<LiveColumn>
        {
            new("Maturity band", ExplanationFormat.Text, "", false, false, false)
        };
        columns.AddRange(IcsRatingColumns.Select(x => new LiveColumn(x, ExplanationFormat.Number)));
        // Column 0 holds the band labels, and column c holds grid column c - 1.
        var live = new LiveTable(IcsCreditTable, factorStep.Key,
            $"ICS credit factors — {creditClass} ({resolved.Reference})", columns, 15,
            (i, c) => LiveCell.Of(c == 0 ? IcsBandLabel(i) : table[i, c - 1]))
        {
            Note = "Input: the factor table of the credit exposure class. The row is the maturity band of the effective maturity, the column the ICS rating category (block 1)."
        };
        var maturityKey = section.Find("ics.cr.maturity")!.Key;
        var ratingKey = ratingStep.Key;
        // The formula reproduces the band rule: up to 1 gives 0, 14 and above give 14, and
        // anything else is rounded up minus one, then plus one for a 1-based row. For example, 3.2
        // gives 4 - 1 = 3, which is row 4.
        live.Footers.Add(new LiveFooter("band", "Row of the maturity band (1 = up to one year)",
            ExplanationFormat.Count, x =>
                x.Step(maturityKey) is { } m
                    ? $"IF({m}<=1,0,IF({m}>=14,14,ROUNDUP({m},0)-1))+1" : null,
            MimeNo.Engine.Ics.IcsCalibration2024.MaturityBand(maturity) + 1.0));
        // "Unrated" gives column 8 and "RC3" gives 3; the expected value uses the parsed rating,
        // or 8 for null.
        live.Footers.Add(new LiveFooter("rating", "Column of the ICS rating category",
            ExplanationFormat.Count, x =>
                x.Step(ratingKey) is { } r ? $"IF({r}=\"Unrated\",8,VALUE(SUBSTITUTE({r},\"RC\",\"\")))" : null, column ?? 8d));
        plan.Tables.Add(live);
        // The band cell becomes the label at the footer row, so it follows a changed maturity.
        plan.Formulas[bandStep.Key] = x => Join(x.Column(IcsCreditTable, 0), x.Footer(IcsCreditTable, "band"),
            (range, row) => $"INDEX({range},{row})")!;
        plan.Notes[bandStep.Key] = "The band of the effective maturity (factor table below)";
        // The block spans the rating columns only, so the rating footer indexes it directly.
        plan.Formulas[factorStep.Key] = x => Join(x.Block(IcsCreditTable, 1, IcsRatingColumns.Length),
            x.Footer(IcsCreditTable, "band"), x.Footer(IcsCreditTable, "rating"),
            (block, row, column) => $"INDEX({block},{row},{column})")!;
        plan.Notes[factorStep.Key] = "Factor table above, at the maturity band and the ICS rating category";
        // If the rating step already carries a formula, the choice is placed on the asset-level
        // rating step when one exists, so the selection is made at its source.
        var driver = plan.Formulas.ContainsKey(ratingKey) && section.Find("ics.asset.rating") is { Format: ExplanationFormat.Text } assetRating
            ? assetRating.Key : ratingKey;
        plan.Choices[driver] = DrivingChoice("IcsRatingCategory (credit factor)", IcsRatingColumns,
            "ICS rating categories RC1 … RC7 and Unrated: the credit factor of ICSCalculation follows the selection.");
    }

    /// <summary>
    /// <c>bscr.fi.table</c>: the prescribed fixed income factors of <c>BSCRCalculation</c>'s
    /// factor-based method by BMA category (rows) and BSCR rating (columns), with the resolved
    /// factor as its input cell; an item with a factor multiplier is excluded. The item
    /// sheets' category and rating are the intended way to reach these rows; a category without a
    /// fixed income charge (advances to affiliates, policy loans) has no factor.
    /// </summary>
    private static void BermudaFactorPlan(ExplanationSection section, SectionPlan plan)
    {
        // The BSCR rating must be plain digits from 0 to 8.
        if (section.Find("bscr.class.category") is not { Format: ExplanationFormat.Text } categoryStep
            || categoryStep.Text is not { } category
            || section.Find("bscr.class.rating") is not { Format: ExplanationFormat.Text } ratingStep
            || ratingStep.Text is not { } rating
            || !int.TryParse(rating, NumberStyles.None, CultureInfo.InvariantCulture, out var ratingNumber)
            || ratingNumber is < 0 or > 8)
        {
            return;
        }
        // The plan needs an input factor, no multiplier step, and an engine factor for the
        // category and rating that matches the shown factor within 1e-12.
        if (section.Find("bscr.fi.factor") is not { IsInput: true, Value: { } factor } factorStep
            || section.Find("bscr.fi.multiplier") is not null
            || MimeNo.Engine.Bermuda.BermudaBscrEngine.FixedIncomeFactor(category, ratingNumber) is not { } resolved
            || !Close(resolved, factor, 1e-12))
        {
            return;
        }
        var categories = MimeNo.Engine.Bermuda.BermudaBscrEngine.AssetCategories;
        var columns = new List<LiveColumn> { new("BMA category", ExplanationFormat.Text, "", false, false, false) };
        // Nine rating columns, "Rating 0" to "Rating 8", which are displayed columns 1 to 9.
        columns.AddRange(Enumerable.Range(0, 9).Select(r => new LiveColumn(
            "Rating " + r.ToString(CultureInfo.InvariantCulture), ExplanationFormat.Number)));
        // A category with no factor for a rating shows 0 in that cell.
        var live = new LiveTable(BmaFactorTable, factorStep.Key,
            "BSCR fixed income factors — BMA category and BSCR rating", columns, categories.Count,
            (i, c) => LiveCell.Of(c == 0 ? categories[i]
                : MimeNo.Engine.Bermuda.BermudaBscrEngine.FixedIncomeFactor(categories[i], c - 1).GetValueOrDefault()))
        {
            Note = "Input: the prescribed factors. The row of the BMA category and the column of the BSCR rating (block 1) apply; a category without a fixed income charge (policy loans, advances to affiliates, equity) has none."
        };
        plan.Tables.Add(live);
        var categoryKey = categoryStep.Key;
        var ratingKey = ratingStep.Key;
        // The formula matches the category in column 0. The rating text plus one indexes the
        // nine-column block, so rating "3" picks block column 4, headed "Rating 3". Any
        // unavailable address yields null.
        plan.Formulas[factorStep.Key] = x =>
        {
            string? t;
            string? c;
            string? row;
            return (t = x.Block(BmaFactorTable, 1, 9)) is null
                || (c = x.Column(BmaFactorTable, 0)) is null
                || (row = x.Step(categoryKey)) is null
                || x.Step(ratingKey) is not { } column
                    ? null : $"INDEX({t},MATCH({row},{c},0),VALUE({column})+1)";
        };
        plan.Notes[factorStep.Key] = "Factor table above, at the BMA category and the BSCR rating";
        // Category and rating both drive the lookup, so each gets its own choice list.
        plan.Choices[categoryKey] = DrivingChoice("BmaCategory (fixed income factor)", categories,
            "The BMA categories: the fixed income factor of BSCRCalculation follows the selection (a category without a fixed income charge has none).");
        plan.Choices[ratingKey] = DrivingChoice("BscrRating (fixed income factor)",
            Enumerable.Range(0, 9).Select(r => r.ToString(CultureInfo.InvariantCulture)).ToList(),
            "BSCR ratings 0 (top-rated government) to 8 (unrated): the fixed income factor of BSCRCalculation follows the selection.");
    }


    /// <summary>
    /// The piecewise-linear nodes of an ICS risk-free curve, as the tool's own model sees
    /// them.
    /// </summary>
    private static (double Tenor, double Rate)[] IcsNodes(MimeNo.Engine.Ics.IcsCurveSet curves,
        string currency, IcsCurveType type) =>
        curves.Points(currency, type, IcsLiabilityBucket.General, "")
            .OrderBy(p => p.TenorYears).Select(p => (p.TenorYears, p.Rate)).ToArray();

    /// <summary>
    /// The live tables of the asset-specific ICS charges: the ND+SR discount and the
    /// asset-adjusted net interest rate charge, each placed when its inputs are present.
    /// Nothing is placed for a fund, an asset without payments, without an ICS asset charge
    /// result, or when the valuation's exchange rate does not match the asset's.
    /// </summary>
    private SectionPlan? IcsAssetPlan(AssetInvestigation asset, ExplanationSection section)
    {
        // A fund, an asset without payments, or a run without an ICS asset result gets no plan.
        if (Payments(asset.Rows).Count == 0 || asset.IsFund || IcsAsset is null) return null;
        // The valuation section's exchange rate must match the asset's within LiveTolerance;
        // otherwise no plan is built.
        if (_explanation?.Section("VAL")?.Find("val.a.fx") is not { Value: { } fx }
            || !Close(fx, asset.Result.FxRateToBase, LiveTolerance)) return null;
        var plan = new SectionPlan();
        var curves = MimeNo.Engine.Ics.IcsCurveSet.ForRun(Run, true);
        // Each sub-plan is attempted only when its up-shock value is present as an input.
        var ndsrInputs = section.Find("ics.ndsr.up.value") is { IsInput: true, Value: not null };
        var irInputs = section.Find("ics.ir.up.value") is { IsInput: true, Value: not null };
        var ndsr = ndsrInputs && IcsNdsrPlan(asset, section, IcsAsset.NdsrAudit, curves, fx, plan);
        var interest = irInputs && IcsInterestPlan(asset, section, IcsAsset.InterestAudit, curves, fx, plan);
        // "ICS" counts as self-contained only when at least one sub-plan placed its tables and
        // every sub-plan whose inputs were present succeeded.
        if ((ndsr || interest) && ndsr == ndsrInputs && interest == irInputs)
        {
            _selfContained.Add("ICS");
        }
        // An empty plan is reported as null, so callers skip it.
        return plan.IsEmpty ? null : plan;
    }
}
