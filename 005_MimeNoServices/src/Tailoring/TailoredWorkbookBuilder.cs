using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// Changes a master model's sample business to whatever the reader asked for.
///
/// The master keeps a sample built up from several kinds of company. Someone
/// reporting only general insurance wants only the rows for general insurance,
/// with the profile columns and switches that apply to that market. A profile
/// column or switch left opposite to its rows produces a blank in an output
/// that is meant to run.
///
/// The description of the master lives in <see cref="TailoredWorkbookManifest"/>,
/// not here, so the workbook can change without this file.
/// </summary>
internal static class TailoredWorkbookBuilder
{
    /// <summary>
    /// What replaces the sample name in the master's run-name cell.
    /// </summary>
    public const string RunName = "Tailored example";

    /// <summary>
    /// The business each regime tests. A choice that leaves none of a regime's
    /// business switches that regime off.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> RegimeBusiness =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["MCT"] = new[] { "GeneralInsurance", "Health" },
        };

    /// <summary>
    /// The regimes whose business the choice leaves unticked: the keys of
    /// <see cref="RegimeBusiness"/> entries none of whose areas the reader
    /// picked. A regime not listed there is never switched off on this account.
    /// </summary>
    internal static IReadOnlyList<string> SwitchedOff(TailoredWorkbookChoice choice) => RegimeBusiness
        .Where(kind => !kind.Value.Any(area => choice.AssetGroups.Contains(area) || choice.LiabilityKinds.Contains(area)))
        .Select(kind => kind.Key)
        .OrderBy(x => x, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// What a regime carries when it is switched off, for both the guide and
    /// the build log.
    /// </summary>
    internal static string SwitchedOffNote(string regime, string title)
    {
        return regime == "MCT"
            ? $"{title}: the Minimum Capital Test is for property and casualty insurers, and no general insurance or health business is ticked, so no liability is in an MCT class of insurance and the MCT would have no insurance risk to test. The MCT tab and the MCT_ columns are kept with CalculateMCT FALSE: to include it, add property and casualty blocks (with their MCT_Class on Liabilities) and set CalculateMCT on the MCT tab to TRUE."
            : $"{title}: the business it tests is not ticked, so it is switched off; its tab and columns are kept.";
    }

    /// <summary>
    /// The line each switched-off business contributes to the ticked-options
    /// summary.
    /// </summary>
    internal static string SwitchedOffSummary(string regime, string title)
    {
        return regime == "MCT"
            ? $"{title} will be switched off: it tests property and casualty business, and no general insurance or health business is ticked."
            : $"{title} will be switched off: the business it tests is not ticked.";
    }

    /// <summary>
    /// Writes an instance of the master for <paramref name="choice"/> and returns
    /// it. Deterministic after the stamp on the guide: the only thing not derived
    /// from the master and the choice is the date the guide records, which
    /// <paramref name="builtOn"/> supplies.
    /// </summary>
    /// <param name="writeGuide">Without it the guide keeps the master's wording,
    /// for an output that is tailored inside an engine rather than handed to a user.</param>
    public static (byte[] Content, TailoredBuildFacts Facts) Build(
        TailoredWorkbookManifest manifest, Func<string, Stream> openMaster,
        TailoredWorkbookChoice choice, string version, DateTime builtOn,
        bool writeGuide = true, bool evaluateFormulas = true)
    {
        var problems = Problems(manifest, choice);
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", problems), nameof(choice));
        }

        // Ticking ALVIRIO selects the alvirio master; every other choice is built from the plain master.
        var basis = choice.Regimes.Contains("ALVIRIO") ? "alvirio" : "plain";
        if (!manifest.Masters.TryGetValue(basis, out var master))
        {
            throw new InvalidDataException($"The manifest has no {basis} master.");
        }

        XlsxPackage package;
        using (var masterStream = openMaster(master.File))
        {
            package = XlsxPackage.Load(masterStream);
        }

        var book = new XlsxWorkbook(package);
        // The tab list must match the manifest exactly and in order, since every cell address the
        // manifest gives is relative to these tabs.
        if (!book.SheetNames.SequenceEqual(master.Sheets))
        {
            throw new InvalidDataException($"{master.File} does not have the tabs the manifest describes.");
        }

        var selected = new HashSet<string>(choice.AssetGroups.Concat(choice.LiabilityKinds), StringComparer.Ordinal);
        var assetTotal = manifest.AssetValues.Values.Sum();
        var assetKept = manifest.AssetValues
            .Where(x => Keeps(manifest, selected, "A:" + x.Key))
            .Sum(x => x.Value);
        var liabilityTotal = manifest.LiabilityValues.Values.Sum();
        var liabilityKept = manifest.LiabilityValues
            .Where(x => Keeps(manifest, selected, "L:" + x.Key))
            .Sum(x => x.Value);
        // Each kept share is the fraction of the master's sample value still wanted: if the master
        // holds 400 of assets and the ticked classes keep 100, company is 0.25. If no listed asset
        // is kept, company is zero and every company-based figure scales to zero.
        var company = assetKept / assetTotal;
        // Liabilities are scaled so the kept liabilities total the company share of the full
        // liability total: with total 300, kept 60 and company 0.25, the factor is 1.25, and 60 ×
        // 1.25 = 75 = 0.25 × 300. When nothing listed is kept, liabilityKept is zero and the
        // factor is 1, leaving the liability figures as the master has them.
        var liabilities = liabilityKept == 0 ? 1 : company * liabilityTotal / liabilityKept;
        var lifeChosen = choice.LiabilityKinds.Any(manifest.LifeKinds.Contains);
        var nonLifeChosen = choice.LiabilityKinds.Except(manifest.LifeKinds).Any();
        // The profile base is composite only when both life and non-life kinds are ticked; with no
        // life kind it is general, including when no liability kind is ticked at all.
        var base_ = lifeChosen && nonLifeChosen ? "composite" : lifeChosen ? "life" : "general";

        // Every figure the manifest lists is scaled by its basis, weighted by
        // the ticked choices where the manifest gives weights. Formulas are
        // left alone.
        foreach (var group in master.Cells)
        {
            // The factor is the basis times the sum of the weights whose keys are ticked; with no
            // weights the multiplier is 1, and with weights none of which is ticked the factor is
            // 0 and the figures go to zero (or to one for counts).
            var factor = group.Basis switch
            {
                "company" => company,
                "liabilities" => liabilities,
                "positions" => 1,
                _ => throw new InvalidDataException($"Unknown basis {group.Basis}."),
            } * (group.Weights?.Where(x => selected.Contains(x.Key)).Sum(x => x.Value) ?? 1);
            // A factor of exactly 1 would leave every figure unchanged, so the group is skipped.
            if (factor == 1)
            {
                continue;
            }

            var sheet = book.Sheet(group.Sheet);
            foreach (var reference in group.Cells)
            {
                var address = CellAddress.Parse(reference);
                var cell = sheet.Cell(address.Column, address.Row);
                var value = sheet.Value(cell);
                // Only typed numbers without a formula are rescaled; text, blanks and formulas
                // keep the master's content, so a formula's result follows from the figures it
                // reads.
                if (value.Kind == CellKind.Number && !XlsxSheet.HasFormula(cell))
                {
                    sheet.Set(address.Column, address.Row, CellValue.Of(Scale(value.Number, factor, group.Rounding)));
                }
            }
        }

        // A profile column is kept in step with the liabilities the reader ticked:
        // one whose block was removed would stay filled in against nothing.
        foreach (var cell in master.ProfileCells)
        {
            // Each profile cell must have a value for every base this can produce, or the
            // dictionary lookup throws.
            SetTyped(book, cell, cell.Values[base_], cell.Type);
        }

        foreach (var cell in master.AbsentCells)
        {
            // An absent cell is written only when none of the choices listed in Unless is ticked,
            // leaving the master's value otherwise.
            if (!cell.Unless.Any(selected.Contains))
            {
                SetTyped(book, cell, cell.Value, cell.Type);
            }
        }

        // A switch is computed from the choice, never left as the master set it:
        // a regime is on only when it is ticked and not switched off for lack of
        // business. A text switch carries TRUE or FALSE as text.
        var switchedOff = SwitchedOff(choice);
        foreach (var (regime, sw) in master.Switches)
        {
            // Ticking a regime is not enough: one whose business is wholly unticked stays off.
            var on = choice.Regimes.Contains(regime) && !switchedOff.Contains(regime);
            var address = CellAddress.Parse(sw.Cell);
            book.Sheet(sw.Sheet).Set(address.Column, address.Row,
                sw.Type == "text" ? CellValue.Of(on ? "TRUE" : "FALSE") : CellValue.Of(on));
        }

        SetText(book, master.RunName, RunName);

        // A row that no longer applies is removed; nothing is left in its region.
        var rowsRemoved = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (sheetName, sets) in master.Rows)
        {
            if (!book.HasSheet(sheetName))
            {
                continue;
            }

            // A row goes when any one of its tokens is no longer kept, not only when all are.
            var gone = sets
                .Where(x => x.Value.Any(token => !Keeps(manifest, selected, token)))
                .Select(x => int.Parse(x.Key, CultureInfo.InvariantCulture))
                .ToHashSet();
            if (gone.Count == 0)
            {
                continue;
            }

            var sheet = book.Sheet(sheetName);

            // A table that would lose every row keeps its first one, cleared,
            // so its title and headers are not left with nothing under them.
            foreach (var emptied in EmptiedTables(sheet, gone))
            {
                // The kept row is taken out of the set before the deletion and before the count,
                // so rowsRemoved counts only rows actually deleted.
                gone.Remove(emptied);
                XlsxRowDeleter.ClearRow(sheet, emptied);
            }

            // All of a sheet's rows are deleted in one call, with the workbook passed so
            // references elsewhere can follow the shift.
            XlsxRowDeleter.DeleteRows(book, sheet, gone);

            rowsRemoved[sheetName] = gone.Count;
        }

        // A tab belonging only to regimes that were not ticked is deleted.
        var regimes = new HashSet<string>(choice.Regimes.SelectMany(x => manifest.Regime(x).Tabs), StringComparer.Ordinal);
        foreach (var regime in manifest.Regimes)
        {
            foreach (var tab in regime.Tabs)
            {
                if (!regimes.Contains(tab) && book.HasSheet(tab))
                {
                    book.DeleteSheet(tab);
                }
            }
        }

        // A block's own columns follow its regime. They are hidden rather than
        // deleted, so the master's column letters stay valid for the tabs that
        // cross-reference them.
        var kept = new HashSet<string>(choice.Regimes.SelectMany(x => manifest.Regime(x).Prefixes), StringComparer.Ordinal);
        var regimesHidden = new List<string>();
        foreach (var (prefix, byCurrency) in master.PrefixColumns)
        {
            // A prefix column group is hidden only when no ticked regime claims that prefix.
            if (kept.Contains(prefix))
            {
                continue;
            }

            regimesHidden.Add(prefix);
            foreach (var (currency, columns) in byCurrency)
            {
                // The byCurrency keys are used as sheet names, so each must name a tab that
                // remains after the deletions above.
                book.Sheet(currency).HideColumns(columns);
            }
        }

        // The first remaining tab is selected, since the tab the master opened on may have been
        // deleted.
        book.SelectFirstTab();

        // The figures the guide reports are those of this build rather than
        // the master's.
        var exampleRows = manifest.Tokens.Keys
            .Where(x => x.StartsWith("T:", StringComparison.Ordinal) && Keeps(manifest, selected, x))
            .Select(x => x[2..])
            .ToList();
        var facts = new TailoredBuildFacts(
            basis,
            company,
            liabilities,
            manifest.AssetValues.Keys.Count(x => Keeps(manifest, selected, "A:" + x)),
            manifest.Tokens.Keys.Count(x => x.StartsWith("A:", StringComparison.Ordinal) && Keeps(manifest, selected, x) && !manifest.AssetValues.ContainsKey(x[2..])),
            assetKept,
            manifest.LiabilityValues.Keys.Count(x => Keeps(manifest, selected, "L:" + x)),
            liabilityKept * liabilities,
            exampleRows.Count(x => !x.StartsWith("SFT", StringComparison.Ordinal)),
            exampleRows.Count(x => x.StartsWith("SFT", StringComparison.Ordinal)),
            base_,
            book.SheetNames,
            regimesHidden.OrderBy(x => x, StringComparer.Ordinal).ToList(),
            rowsRemoved,
            switchedOff);

        // The guide comes last, so every count it reports is the one in the
        // workbook it is filed with; only books that ship a guide are touched.
        if (writeGuide && book.HasSheet("Guide"))
        {
            TailoredGuideWriter.Write(book.Sheet("Guide"), manifest, master, choice, facts, version, builtOn, key => Keeps(manifest, selected, key));
        }

        foreach (var sheet in book.Sheets)
        {
            // Dimensions are refreshed after rows are removed and values written, so each sheet's
            // recorded range matches its cells.
            sheet.FixDimension();
        }

        // Full calculation on load is requested whether or not formulas are evaluated here, so a
        // spreadsheet application recomputes on opening.
        book.SetFullCalcOnLoad();

        // A value a consumer reads through a library that never recalculates
        // comes back empty from a formula unless the cached result is already
        // there, so the formulas are evaluated before the save when asked.
        if (evaluateFormulas)
        {
            new XlsxFormulaEvaluator(book).EvaluateAll();
        }

        // Shared strings belonging to removed tabs are dropped before the save.
        book.CompactSharedStrings();

        using var output = new MemoryStream();
        book.Save(output);
        return (output.ToArray(), facts);
    }

    /// <summary>
    /// Everything wrong with a choice. Empty for one the build will accept.
    /// </summary>
    public static IReadOnlyList<string> Problems(TailoredWorkbookManifest manifest, TailoredWorkbookChoice choice)
    {
        var problems = new List<string>();
        if (choice.AssetGroups.Count == 0)
        {
            problems.Add("Tick at least one asset class.");
        }

        if (choice.LiabilityKinds.Count == 0)
        {
            problems.Add("Tick at least one kind of business.");
        }

        if (choice.Regimes.Count == 0)
        {
            problems.Add("Tick at least one regime.");
        }

        var unknown = choice.AssetGroups
            .Where(x => manifest.AssetGroups.All(g => g.Id != x))
            .Concat(choice.LiabilityKinds.Where(x => manifest.LiabilityKinds.All(g => g.Id != x)))
            .Concat(choice.Regimes.Where(x => manifest.Regimes.All(g => g.Id != x)))
            .ToList();
        if (unknown.Count > 0)
        {
            problems.Add("Unknown choice: " + string.Join(", ", unknown) + ".");
        }

        return problems;
    }

    /// <summary>
    /// A scaled figure rounded the way the master rounds its own: figures to two
    /// decimal places, counts to whole numbers and never below one. A count of
    /// zero would say an element exists and writes nothing.
    /// </summary>
    internal static double Scale(double value, double factor, string rounding)
    {
        var scaled = value * factor;
        // Midpoints round to even: 2.5 becomes 2 and 3.5 becomes 4. Any rounding name not listed
        // rounds to two places, so 1.005 scaled by 1 keeps whatever binary value it holds.
        return rounding switch
        {
            "none" => scaled,
            "count" => Math.Max(1, Math.Round(scaled, MidpointRounding.ToEven)),
            "whole" => Math.Round(scaled, MidpointRounding.ToEven),
            _ => Math.Round(scaled, 2, MidpointRounding.ToEven),
        };
    }

    /// <summary>
    /// Whether the choice keeps the item the manifest lists under
    /// <paramref name="token"/>: true when any of its keeping choices is ticked.
    /// </summary>
    private static bool Keeps(TailoredWorkbookManifest manifest, HashSet<string> selected, string token)
    {
        // Every token the code asks about must be in the manifest; a missing one fails the build
        // rather than dropping or keeping the item silently.
        if (!manifest.Tokens.TryGetValue(token, out var keepers))
        {
            throw new InvalidDataException($"The manifest does not say which choices keep {token}.");
        }

        return keepers.Any(selected.Contains);
    }

    private static void SetText(XlsxWorkbook book, ManifestCell cell, string? text)
    {
        SetTyped(book, cell, text, "text");
    }

    // A cell given no text is cleared; otherwise the text is written as the
    // manifest's type for the cell.
    private static void SetTyped(XlsxWorkbook book, ManifestCell cell, string? text, string type)
    {
        var address = CellAddress.Parse(cell.Cell);
        CellValue value = text is null
            ? CellValue.Blank
            : type switch
            {
                "bool" => CellValue.Of(text == "TRUE"),
                "number" => CellValue.Of(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)),
                _ => CellValue.Of(text),
            };
        book.Sheet(cell.Sheet).Set(address.Column, address.Row, value);
    }

    /// <summary>
    /// Of the tables on a sheet, those whose rows with content would all be
    /// removed: for each, the first such row is returned, so it can be cleared
    /// rather than deleted and the table's title and headers still lead somewhere.
    ///
    /// The test is what is there, not what the manifest counted.
    /// </summary>
    internal static IEnumerable<int> EmptiedTables(XlsxSheet sheet, IReadOnlySet<int> gone)
    {
        var starts = sheet.Sections().Select(x => x.Row).ToList();
        var last = sheet.MaxRow;
        var tables = new List<(int First, int Last)>();
        // Rows above the first section, from row 2, form a table of their own; with no sections
        // the whole sheet from row 2 is one table.
        if (starts.Count == 0 || starts[0] > 1)
        {
            tables.Add((2, starts.Count > 0 ? starts[0] - 1 : last));
        }

        for (var i = 0; i < starts.Count; i++)
        {
            // Each section's table starts two rows below its start, skipping its title and header
            // rows, and runs to the row before the next section or to the sheet's last row.
            tables.Add((starts[i] + 2, i + 1 < starts.Count ? starts[i + 1] - 1 : last));
        }

        var emptied = new List<int>();
        foreach (var (first, end) in tables)
        {
            var rows = new List<int>();
            for (var row = first; row <= end; row++)
            {
                // A row counts as content when any cell has a formula or a non-empty value, so an
                // all-blank row neither stops a table from emptying nor is cleared.
                if (sheet.RowCells(row).Any(c => XlsxSheet.HasFormula(c) || !sheet.Value(c).IsEmpty))
                {
                    rows.Add(row);
                }
            }

            // A table with no content rows is never reported, even if some of its rows are in the
            // removal set.
            if (rows.Count > 0 && rows.All(gone.Contains))
            {
                emptied.Add(rows[0]);
            }
        }

        return emptied;
    }
}
