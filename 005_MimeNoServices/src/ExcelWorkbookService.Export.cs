using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using MimeNo.Licensing;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The results workbook, and the sheet writing every export shares: the inputs as they stand, a
/// result object's figures and tables, and the save under the licence stamp.
/// </summary>
public sealed partial class ExcelWorkbookService
{
    private const string ResultsSheet = "Results";
    private const string RunSheet = "Run";
    private const string BermudaInputSheet = "BMA";
    private const string DateFormat = "yyyy-mm-dd";
    private const string NumberFormat = "#,##0.00;[Red](#,##0.00);0.00";

    /// <summary>
    /// Each regime switch, the sheet its results go on (a name the regime palette colours, apart
    /// from the input sheets of the same regime) and the part of the package that holds them.
    /// </summary>
    private static readonly (RegimeOverlay Overlay, string Sheet, Func<CalculationPackage, object> Results)[] RegimeResults =
    [
        (RegimeOverlay.SolvencyII, "Solvency II Results", p => new
        {
            p.Summary, p.Concentration, p.RiskMargin, p.OperationalRisk, p.MinimumCapitalRequirement, p.OwnFundsTiering,
            p.LossAbsorbency, p.Assets, p.Liabilities, p.Derivatives, p.SecuritiesFinancingTransactions,
            p.AlvirioDerivativeCounterparty, p.MatchingAdjustmentStress, p.FxOverlay,
        }),
        (RegimeOverlay.BermudaBscr, "BSCR Results", p => p.BermudaBscr),
        (RegimeOverlay.InsuranceCapitalStandard, "ICS Results", p => p.InsuranceCapitalStandard),
        (RegimeOverlay.JapanEsr, "ESR Results", p => p.JapanEsr),
        (RegimeOverlay.KoreaKics, "K-ICS Results", p => p.KoreaKics),
        (RegimeOverlay.TaiwanIcs, "TW-ICS Results", p => p.TaiwanIcs),
        (RegimeOverlay.NaicRbc, "NAIC Results", p => p.NaicRiskBasedCapital),
        (RegimeOverlay.CanadaLicat, "LICAT Results", p => p.Licat),
        (RegimeOverlay.CanadaMct, "MCT Results", p => p.Mct),
        (RegimeOverlay.ChinaCross, "C-ROSS Results", p => p.Cross),
        (RegimeOverlay.AustraliaLagic, "LAGIC Results", p => p.Lagic),
        (RegimeOverlay.HongKongRbc, "HKRBC Results", p => p.HkRbc),
        (RegimeOverlay.SingaporeRbc, "SGRBC Results", p => p.SgRbc),
        (RegimeOverlay.SwissSst, "SST Results", p => p.Sst),
        (RegimeOverlay.SouthAfricaSam, "SAM Results", p => p.Sam),
        (RegimeOverlay.SandPCapital, "S&P Results", p => p.SandP),
    ];

    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Readable = new();

    /// <summary>
    /// Writes the results workbook: the Results sheet (the run, the regimes not calculated and
    /// each switched-on regime's summary figures), a sheet of every switched-on regime's figures
    /// and tables, the Bermuda and ICS audit sheets, and the inputs as they stand.
    /// </summary>
    public void ExportResults(string path, RunModel run, CalculationPackage package)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);
        using var book = new XLWorkbook();
        var results = book.AddWorksheet(ResultsSheet);
        int row = Heading(results, "Results — " + run.RunName, run, ("Scenario", package.Summary.ActiveScenarioLabel));
        if (package.RegimeFailures.Count > 0)
        {
            row = Header(results, row + 1, "Not calculated", "Reason");
            foreach (var (regime, reason) in package.RegimeFailures)
            {
                results.Cell(row, 1).Value = regime;
                results.Cell(row++, 2).Value = reason;
            }
        }

        var settings = run.RegulatoryCalculations ?? new RegulatoryCalculationSettings();
        // The Bermuda and ICS audit sheets come first: the ICS audit gathers every sheet named
        // "ICS ..." so far into one, which the ICS results sheet must not join.
        if (RegimeDefaultPolicy.Get(settings, RegimeOverlay.BermudaBscr))
        {
            var bermuda = package.BermudaBscr.Summary;
            BermudaCapitalWorkbook.WriteResults(book, run, bermuda);
            BermudaInsuranceWorkbook.WriteResults(book, bermuda.Insurance, run.ReportingCurrency);
            BermudaFxWorkbook.WriteResults(book, run, bermuda.CurrencyRiskDetails);
        }
        if (RegimeDefaultPolicy.Get(settings, RegimeOverlay.InsuranceCapitalStandard))
        {
            IcsInsuranceWorkbook.WriteAudit(book, package.InsuranceCapitalStandard);
            IcsAssetRatingsWorkbook.WriteAudit(book, package.InsuranceCapitalStandard);
            IcsWorkbookLayout.CompactAudit(book);
        }
        int position = 2;
        foreach (var (overlay, sheetName, select) in RegimeResults.Where(r => RegimeDefaultPolicy.Get(settings, r.Overlay)))
        {
            var label = RegimeDefaultPolicy.Switches.First(s => s.Overlay == overlay).Label;
            var regime = select(package);
            var sheet = book.AddWorksheet(sheetName);
            // The regimes' sheets follow the Results sheet, ahead of the audit sheets.
            sheet.Position = position++;
            Title(sheet, label + " — results");
            WriteObject(sheet, 3, regime, settableOnly: false);

            // The Results sheet carries the regime's summary figures, and a link to its sheet.
            row = Header(results, row + 1, label, "Value");
            ExplanationSheetWriter.Hyperlink(results.Cell(row - 1, 3), "Open " + sheetName, $"'{sheetName}'!A1");
            var summary = Readable.GetOrAdd(regime.GetType(), Properties).FirstOrDefault(p => p.Name == "Summary") is { } property
                ? Read(property, regime) ?? regime
                : regime;
            foreach (var (name, value) in Figures(summary, settableOnly: false, nested: false))
            {
                results.Cell(row, 1).Value = name;
                Put(results.Cell(row++, 2), value);
            }
        }

        results.Columns(1, 3).AdjustToContents(1, 200);
        WriteInputs(book, run);
        Save(book, path);
    }

    /// <summary>
    /// The inputs as they stand: the run's settings on the Run sheet, each list of the run that
    /// has rows on a sheet of its name (headers are the field names, one row per item), ICS asset
    /// ratings and liability terms as their own writers lay them out, and, when their regime is
    /// on, the ICS insurance tables and the Bermuda settings sections on the BMA sheet.
    /// </summary>
    private static void WriteInputs(XLWorkbook book, RunModel run)
    {
        var settings = book.AddWorksheet(UniqueName(book, RunSheet));
        Title(settings, "Run settings — " + run.RunName);
        int row = Header(settings, 3, "Setting", "Value");
        foreach (var (name, value) in Figures(run, settableOnly: true, nested: true))
        {
            settings.Cell(row, 1).Value = name;
            Put(settings.Cell(row++, 2), value);
        }
        settings.Columns(1, 2).AdjustToContents(1, 200);

        var switches = run.RegulatoryCalculations ?? new RegulatoryCalculationSettings();
        if (RegimeDefaultPolicy.Get(switches, RegimeOverlay.InsuranceCapitalStandard))
            IcsInsuranceWorkbook.WriteInputs(book, run);
        foreach (var property in Readable.GetOrAdd(typeof(RunModel), Properties))
        {
            // A list another writer has already laid out keeps that layout.
            if (Read(property, run) is not IEnumerable items || ElementType(property.PropertyType) is not { } element
                || IsScalar(element) || book.Worksheets.Contains(property.Name) || !items.Cast<object>().Any()) continue;
            var sheet = book.AddWorksheet(UniqueName(book, property.Name));
            Table(sheet, 1, items, element, settableOnly: true);
            sheet.SheetView.FreezeRows(1);
        }
        if (book.TryGetWorksheet(nameof(RunModel.Liabilities), out var liabilities))
            InsuranceLiabilityTermsWorkbook.WriteResultAttributes(liabilities, run);
        if (run.Assets.Any(a => a.Ratings.Any(r => r.HasIcsRatingMetadata)))
            IcsAssetRatingsWorkbook.Write(book, run);
        if (RegimeDefaultPolicy.Get(switches, RegimeOverlay.BermudaBscr))
        {
            var bermuda = book.AddWorksheet(UniqueName(book, BermudaInputSheet));
            Title(bermuda, "Bermuda settings");
            BermudaCapitalWorkbook.WriteInputs(bermuda, run);
            BermudaInsuranceWorkbook.WriteInputs(bermuda, run);
            BermudaFxWorkbook.WriteInputs(bermuda, run.BermudaBscrSettings ?? new BermudaBscrSettingsInput());
        }
    }

    /// <summary>
    /// Writes an object's figures (its own scalar values, and by path those of the objects it
    /// holds) and then each of its lists as a table, from <paramref name="row"/> down; returns
    /// the next free row.
    /// </summary>
    private static int WriteObject(IXLWorksheet sheet, int row, object value, bool settableOnly)
    {
        var figures = Figures(value, settableOnly, nested: true).ToList();
        if (figures.Count > 0)
        {
            row = Header(sheet, row, "Figure", "Value");
            foreach (var (name, figure) in figures)
            {
                sheet.Cell(row, 1).Value = name;
                Put(sheet.Cell(row++, 2), figure);
            }
        }
        sheet.Column(1).AdjustToContents(1, 200);
        foreach (var (name, items, element) in Lists(value, string.Empty, 0, new HashSet<object>(ReferenceEqualityComparer.Instance)))
        {
            sheet.Cell(row + 1, 1).Value = name;
            sheet.Cell(row + 1, 1).Style.Font.Bold = true;
            row = Table(sheet, row + 2, items, element, settableOnly) + 1;
        }
        return row;
    }

    /// <summary>
    /// The scalar values of an object by name, with those of the objects it holds under their path
    /// ("Capital.CreditRisk") when <paramref name="nested"/>; lists of scalars read as one text.
    /// </summary>
    private static IEnumerable<(string Name, object? Value)> Figures(object value, bool settableOnly, bool nested,
        string prefix = "", int depth = 0, HashSet<object>? seen = null)
    {
        seen ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
        if (!seen.Add(value)) yield break;
        foreach (var property in Readable.GetOrAdd(value.GetType(), Properties))
        {
            if (settableOnly && property.SetMethod is not { IsPublic: true }) continue;
            var type = property.PropertyType;
            var item = Read(property, value);
            if (IsScalar(type))
                yield return (prefix + property.Name, item);
            else if (ElementType(type) is { } element)
            {
                if (IsScalar(element) && item is IEnumerable values)
                    yield return (prefix + property.Name, string.Join("; ", values.Cast<object?>()));
            }
            else if (nested && item is not null && depth < 3)
                foreach (var figure in Figures(item, settableOnly, nested, prefix + property.Name + ".", depth + 1, seen))
                    yield return figure;
        }
    }

    /// <summary>The lists of objects an object holds, by path, its own and those of the objects it holds.</summary>
    private static IEnumerable<(string Name, IEnumerable Items, Type Element)> Lists(object value, string prefix, int depth, HashSet<object> seen)
    {
        if (!seen.Add(value)) yield break;
        foreach (var property in Readable.GetOrAdd(value.GetType(), Properties))
        {
            if (IsScalar(property.PropertyType) || Read(property, value) is not { } item) continue;
            if (ElementType(property.PropertyType) is { } element)
            {
                if (!IsScalar(element) && item is IEnumerable items) yield return (prefix + property.Name, items, element);
            }
            else if (depth < 3)
                foreach (var list in Lists(item, prefix + property.Name + ".", depth + 1, seen))
                    yield return list;
        }
    }

    /// <summary>
    /// Writes a header row of the element type's scalar fields at <paramref name="row"/> and one
    /// row per item below it; returns the next free row.
    /// </summary>
    private static int Table(IXLWorksheet sheet, int row, IEnumerable items, Type element, bool settableOnly)
    {
        var columns = Readable.GetOrAdd(element, Properties)
            .Where(p => IsScalar(p.PropertyType) && (!settableOnly || p.SetMethod is { IsPublic: true }))
            .ToArray();
        if (columns.Length == 0) return row;
        row = Header(sheet, row, columns.Select(c => c.Name).ToArray());
        foreach (var item in items)
        {
            if (item is null) continue;
            for (int c = 0; c < columns.Length; c++) Put(sheet.Cell(row, c + 1), Read(columns[c], item));
            row++;
        }
        return row;
    }

    /// <summary>A bold header row on the sheet's regime colour; returns the row below it.</summary>
    private static int Header(IXLWorksheet sheet, int row, params string[] headers)
    {
        for (int c = 0; c < headers.Length; c++) sheet.Cell(row, c + 1).Value = headers[c];
        var band = sheet.Range(row, 1, row, headers.Length).Style;
        band.Font.Bold = true;
        band.Font.FontColor = XLColor.White;
        band.Fill.BackgroundColor = XLColor.FromHtml(RegimeSheetTheme.HeaderFill(sheet.Name));
        return row + 1;
    }

    private static void Title(IXLWorksheet sheet, string title)
    {
        sheet.Cell(1, 1).Value = title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;
    }

    /// <summary>The title, the run's name, valuation date and reporting currency and any further lines; returns the next free row.</summary>
    private static int Heading(IXLWorksheet sheet, string title, RunModel run, params (string Name, object? Value)[] more)
    {
        Title(sheet, title);
        int row = 3;
        foreach (var (name, value) in new (string, object?)[]
                 {
                     ("Run", run.RunName), ("Valuation date", run.ValuationDate), ("Reporting currency", run.ReportingCurrency),
                 }.Concat(more))
        {
            sheet.Cell(row, 1).Value = name;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            Put(sheet.Cell(row++, 2), value);
        }
        return row;
    }

    /// <summary>Writes a value as Excel holds it: numbers, flags and dates as such, a number that is not finite as n/a, anything else as its text.</summary>
    private static void Put(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null: break;
            case double d when !double.IsFinite(d): cell.Value = "n/a"; break;
            case double d: cell.Value = d; cell.Style.NumberFormat.Format = NumberFormat; break;
            case float f: cell.Value = f; break;
            case decimal m: cell.Value = (double)m; break;
            case int or long or short or byte: cell.Value = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture); break;
            case bool b: cell.Value = b; break;
            case DateTime date: cell.Value = date; cell.Style.NumberFormat.Format = DateFormat; break;
            default:
                // A cell holds at most 32,767 characters.
                var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                cell.Value = text.Length > 32767 ? text[..32767] : text;
                break;
        }
    }

    /// <summary>
    /// The public instance properties a figure is read from, in declaration order: no indexers,
    /// nothing kept out of a saved result, no "Display" text and no run.
    /// </summary>
    private static PropertyInfo[] Properties(Type type) => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0
            && p.GetCustomAttribute<JsonIgnoreAttribute>() is null && p.PropertyType != typeof(RunModel)
            && !p.Name.StartsWith("Display", StringComparison.Ordinal) && !p.Name.EndsWith("Display", StringComparison.Ordinal))
        .OrderBy(p => p.MetadataToken)
        .ToArray();

    private static object? Read(PropertyInfo property, object owner)
    {
        try
        {
            return property.GetValue(owner);
        }
        catch (TargetInvocationException)
        {
            // A figure that cannot be calculated for this object is left blank.
            return null;
        }
    }

    private static bool IsScalar(Type type)
    {
        var value = Nullable.GetUnderlyingType(type) ?? type;
        return value.IsPrimitive || value.IsEnum || value == typeof(string) || value == typeof(decimal)
            || value == typeof(DateTime) || value == typeof(DateTimeOffset) || value == typeof(TimeSpan) || value == typeof(Guid);
    }

    private static Type? ElementType(Type type) => type == typeof(string)
        ? null
        : type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];

    /// <summary>A sheet name Excel takes (31 characters, none of []:*?/\) that no sheet of the book has yet.</summary>
    private static string UniqueName(XLWorkbook book, string name)
    {
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? ' ' : c).ToArray()).Trim();
        clean = clean.Length == 0 ? "Sheet" : clean[..Math.Min(31, clean.Length)];
        var candidate = clean;
        for (int n = 2; book.Worksheets.Contains(candidate); n++)
        {
            var suffix = $" ({n})";
            candidate = clean[..Math.Min(clean.Length, 31 - suffix.Length)] + suffix;
        }
        return candidate;
    }

    /// <summary>
    /// Colours the tabs by regime, stamps the licence in force, translates the display text and
    /// saves through a temporary file beside the target, so a failed save leaves any earlier file
    /// in place.
    /// </summary>
    private static void Save(XLWorkbook book, string path)
    {
        RegimeSheetTheme.ColourTabs(book);
        LicenceStamp.Apply(book);
        WorkbookTranslator.Translate(book);
        var target = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, $".export-{Guid.NewGuid():N}.xlsx");
        try
        {
            book.SaveAs(temporary);
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
