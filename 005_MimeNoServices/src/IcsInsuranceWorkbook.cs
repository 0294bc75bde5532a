/*
 * Moves ICS insurance input tables between Excel workbooks and a RunModel, and writes audit and
 * reference tables from a calculation package. Import reads each named sheet by header into an
 * ObservableCollection of a model type through reflection, and replaces a run collection only when
 * its sheet exists. WriteInputs and WriteAudit go the other way through WriteTable, which rebuilds
 * a sheet from the public readable properties of the row type. On reading, Text turns each cell
 * into invariant-culture text and Parse converts that text to the property type. The indexes into
 * SheetNames used by Import and WriteInputs must stay aligned with the order of that array.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Explicit, curated ICS input tables. A missing optional field stays blank
/// (do not parse to zero), and a percent sign is accepted only on percentage fields.
/// </summary>
public static class IcsInsuranceWorkbook
{
    /// <summary>
    /// Import and WriteInputs address these sheets by index 0 to 10, so reordering the array would
    /// pair sheets with the wrong run collections.
    /// </summary>
    public static readonly string[] SheetNames =
    {
        "ICSInsuranceSettings", "ICSLifeGroups", "ICSLifeProjection", "ICSLifeScenarios",
        "ICSNonLifeExposures", "ICSCatastropheInputs", "ICSCatSafeguards", "ICSInsuranceRecoveries",
        "ICSMarketBases", "ICSRealEstateScope", "ICSLiabilityAssignments"
    };

    public static void ExpandInputSections(XLWorkbook workbook)
    {
        CompactWorkbookLayout.Expand(workbook);
    }

    public static void Import(XLWorkbook workbook, RunModel run)
    {
        // Existing workbook templates historically put liability columns on
        // ICSLifeGroups. Read the pure life table from the separate layout in
        // memory; never save the converted workbook back (which would silently
        // upgrade a study file the user did not request to modify).
        using var liabilityLayout = IcsLiabilityColumnsWorkbook.CreateImportView(workbook);
        // The view may be null, and `== true` then selects the original workbook; the view is used
        // for groups only when it actually contains an ICSLifeGroups sheet.
        var groupWorkbook = liabilityLayout?.TryGetWorksheet("ICSLifeGroups", out _) == true
            ? liabilityLayout
            : workbook;
        // Assignments come from the view whenever one exists; the view is disposed when Import
        // returns, so every read from it must happen inside this method.
        var assignmentWorkbook = liabilityLayout ?? workbook;
        // Each Read returns null when its sheet is absent, and throws InvalidDataException on a
        // bad header or cell before any run collection is replaced.
        var settings = Read<IcsInsuranceSettingsInput>(workbook, SheetNames[0]);
        var groups = Read<IcsLifeGroupInput>(groupWorkbook, SheetNames[1]);
        var projections = Read<IcsLifeProjectionInput>(workbook, SheetNames[2]);
        var scenarios = Read<IcsLifeScenarioInput>(workbook, SheetNames[3]);
        var nonLife = Read<IcsNonLifeExposureInput>(workbook, SheetNames[4]);
        var cat = Read<IcsCatastropheInput>(workbook, SheetNames[5]);
        var safeguards = Read<IcsCatSafeguardInput>(workbook, SheetNames[6]);
        var recoveries = Read<IcsInsuranceRecoveryInput>(workbook, SheetNames[7]);
        var marketBases = Read<IcsMarketBasisInput>(workbook, SheetNames[8]);
        var realEstateScope = Read<IcsRealEstateScopeInput>(workbook, SheetNames[9]);
        var assignments = Read<IcsLiabilityAssignmentInput>(assignmentWorkbook, SheetNames[10]);
        // An absent sheet keeps the run's existing collection, while a sheet holding only headers
        // yields an empty collection that does replace it.
        if (settings is not null) run.IcsInsuranceSettings = settings;
        if (groups is not null) run.IcsLifeGroups = groups;
        if (projections is not null) run.IcsLifeProjection = projections;
        if (scenarios is not null) run.IcsLifeScenarios = scenarios;
        if (nonLife is not null) run.IcsNonLifeExposures = nonLife;
        if (cat is not null) run.IcsCatastropheInputs = cat;
        if (safeguards is not null) run.IcsCatSafeguards = safeguards;
        if (recoveries is not null) run.IcsInsuranceRecoveries = recoveries;
        if (marketBases is not null) run.IcsMarketBases = marketBases;
        if (realEstateScope is not null) run.IcsRealEstateScope = realEstateScope;
        if (assignments is not null) run.IcsLiabilityAssignments = assignments;
    }

    /// <summary>
    /// WriteTable deletes and recreates each sheet, so the written headers always match what Read
    /// later requires.
    /// </summary>
    public static void WriteInputs(XLWorkbook workbook, RunModel run)
    {
        WriteTable(workbook, SheetNames[0], run.IcsInsuranceSettings);
        WriteTable(workbook, SheetNames[1], run.IcsLifeGroups);
        WriteTable(workbook, SheetNames[2], run.IcsLifeProjection);
        WriteTable(workbook, SheetNames[3], run.IcsLifeScenarios);
        WriteTable(workbook, SheetNames[4], run.IcsNonLifeExposures);
        WriteTable(workbook, SheetNames[5], run.IcsCatastropheInputs);
        WriteTable(workbook, SheetNames[6], run.IcsCatSafeguards);
        WriteTable(workbook, SheetNames[7], run.IcsInsuranceRecoveries);
        WriteTable(workbook, SheetNames[8], run.IcsMarketBases);
        WriteTable(workbook, SheetNames[9], run.IcsRealEstateScope);
        WriteTable(workbook, SheetNames[10], run.IcsLiabilityAssignments);
    }

    public static void WriteAudit(XLWorkbook workbook, IcsCalculationPackage package)
    {
        WriteTable(workbook, "ICS Insurance Audit", package.InsuranceAudit);
        // The projection flattens each liability into one row, including fields of the nested
        // NdsrAudit; its columns are the properties that Properties returns for the anonymous
        // type.
        WriteTable(workbook, "ICS Liability Curve Audit", package.Liabilities.Select(x => new
        {
            x.LiabilityId, x.LiabilityName, x.Currency, x.Bucket, x.CurveSetId, x.AssignmentKey,
            x.AssignmentStatus, x.AssignmentConfirmed, x.AssignmentEvidence, x.AssignmentSource, x.AssignmentNote,
            x.ValuationMethod, x.CurrentEstimateAvailable, x.CurrentEstimateStatus, x.DisplayCurrentEstimate,
            x.InputBaseBel, x.CurrentEstimateDifference, x.UsesBelCalibration, x.CashflowScale, x.UnscaledCurrentEstimate,
            x.ClosingPolicies, x.ProjectionAssumptions, x.InterestCalculationStatus,
            x.MeanReversionValue, x.InterestUpValue, x.InterestDownValue,
            x.SignedInterestMeanReversionLoss, x.SignedInterestUpLoss, x.SignedInterestDownLoss,
            x.NdsrCalculationStatus, x.NdsrUpValue, x.NdsrDownValue,
            x.NdsrAudit.SignedUpLoss, x.NdsrAudit.SignedDownLoss, x.CoverageStatus, x.CoverageNote
        }));
        // SelectMany puts the projection audit rows of every liability onto a single sheet.
        WriteTable(workbook, "ICS Liability Projection Audit", package.Liabilities.SelectMany(x => x.ProjectionAudit));
        WriteTable(workbook, "ICS Market Coverage", package.MarketCoverage);
        WriteTable(workbook, "ICS Asset Look-through", package.AssetLookThroughAudit);
        WriteTable(workbook, "ICS Asset Interest Audit", package.Assets.Select(x => x.InterestAudit));
        // Each derivative yields one row per currency scenario; with none, a one-element array
        // holding null still gives one row, where Currency falls back to InterestAudit.Currency
        // and the scenario columns stay blank. For example, 3 scenarios give 3 rows and 0
        // scenarios give 1 row.
        WriteTable(workbook, "ICS Derivative Interest Audit", package.Derivatives.SelectMany(d => (d.InterestAudit.CurrencyScenarios.Count != 0
            ? d.InterestAudit.CurrencyScenarios.Cast<IcsDerivativeInterestCurrencyResult>()
            : new IcsDerivativeInterestCurrencyResult[1]).Select(c => new
        {
            d.DerivativeId, d.DerivativeName, Currency = c?.Currency ?? d.InterestAudit.Currency,
            d.InterestAudit.BaseValue, d.InterestAudit.ModelBaseValue, d.InterestAudit.CalibrationResidual,
            MeanReversionValue = c?.MeanReversionValue, InterestUpValue = c?.InterestUpValue, InterestDownValue = c?.InterestDownValue,
            SignedMeanLoss = c?.SignedMeanLoss, SignedUpLoss = c?.SignedUpLoss, SignedDownLoss = c?.SignedDownLoss,
            d.InterestAudit.Availability, d.InterestAudit.Status, d.InterestAudit.PricingMethod,
            d.InterestAudit.CurveExtensionUsed, d.InterestAudit.UsesApproximation, d.InterestAudit.Note
        })));
        WriteTable(workbook, "ICS Derivative Credit Audit", package.Derivatives.Select(d => new
        {
            d.DerivativeId, d.DerivativeName, d.CreditAudit.Method, d.CreditAudit.Availability,
            d.CreditAudit.Status, d.CreditAudit.Counterparty, d.CreditAudit.ExposureClass,
            d.CreditAudit.RatingCategory, d.CreditAudit.CounterpartyGroup, d.CreditAudit.MaturityBasis,
            d.CreditAudit.EffectiveMaturityYears, d.CreditAudit.EffectiveNotionalBase, d.CreditAudit.ReplacementCost,
            d.CreditAudit.AddOnCategory, d.CreditAudit.AddOnFactor, d.CreditAudit.PotentialFutureExposure,
            d.CreditAudit.CreditEquivalentAmount, d.CreditAudit.FactorReference, d.CreditAudit.MaturityBand,
            d.CreditAudit.Factor, d.CreditAudit.Charge, d.CreditAudit.Source, d.CreditAudit.Note
        }));
        WriteTable(workbook, "ICS Asset Coverage", package.Assets.Select(x => new
        {
            x.AssetId, x.AssetName, x.EconomicTreatment, x.MarketCalculationStatus, x.InterestCalculationStatus, x.NdsrAudit.Status,
            x.EquityCalculationStatus, x.RealEstateCalculationStatus, x.CurrencyCalculationStatus, x.CreditCalculationStatus,
            x.ConcentrationCalculationStatus, x.CoverageStatus, x.CoverageNote
        }));
        // Every audit export also refreshes the three reference sheets.
        WriteReferences(workbook);
    }

    public static void WriteReferences(XLWorkbook workbook)
    {
        WriteTable(workbook, "ICS Geography", IcsGeography2024.ReferenceRows);
        WriteTable(workbook, "ICS NonLife Factors", IcsNonLifeFactors2024.Rows);
        WriteTable(workbook, "ICS Life Factors", IcsLifeCalibration2024.ReferenceRows);
    }

    /// <summary>
    /// Both reading and writing use this list, public instance non-indexer properties sorted by
    /// metadata token, so the exported header order and the headers Read expects come from the same
    /// list.
    /// </summary>
    private static PropertyInfo[] Properties<T>() =>
        typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken)
            .ToArray();

    // Read by header names. A mandatory table may be omitted entirely; once a
    // sheet exists, every model column is required while optional/manual-value
    // cells may be blank. Extra columns are allowed for workbook notes.
    private static ObservableCollection<T>? Read<T>(XLWorkbook workbook, string sheetName) where T : new()
    {
        // A null result tells Import to leave the run's collection unchanged.
        if (!workbook.TryGetWorksheet(sheetName, out var sheet)) return null;
        var setters = Properties<T>().Where(p => p.CanWrite).ToArray();
        // Headers map to their 1-based column numbers, compared case-insensitively, so "Rate" and
        // "rate" count as duplicates and throw; blank header cells are skipped.
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in sheet.Row(1).CellsUsed())
        {
            var header = Text(cell).Trim();
            if (header.Length > 0 && !columns.TryAdd(header, cell.Address.ColumnNumber))
                throw new InvalidDataException($"{sheetName}: duplicate header {header}.");
        }
        // Only Note and Notes may lack a header; any other writable property without a column
        // rejects the whole sheet.
        foreach (var p in setters)
            if (p.Name is not "Note" and not "Notes" && !columns.ContainsKey(p.Name))
                throw new InvalidDataException($"{sheetName}: missing required header {p.Name}. Use the exported input layout; optional cells may be blank.");

        var rows = new ObservableCollection<T>();
        foreach (var row in sheet.RowsUsed().Where(r => r.RowNumber() > 1))
        {
            // A row is skipped when every mapped model cell is empty, so a row with text only in
            // an extra notes column does not create an item.
            if (!setters.Any(p => columns.TryGetValue(p.Name, out int c) && !row.Cell(c).IsEmpty()))
                continue;
            var item = new T();
            foreach (var p in setters)
            {
                // This skip only applies to a missing Note or Notes column, since the header check
                // above has already required every other column.
                if (!columns.TryGetValue(p.Name, out int col)) continue;
                var cell = row.Cell(col);
                var text = Text(cell).Trim();
                // Parse errors are rethrown with the sheet, cell address and property name;
                // InvalidDataException raised by Text is not caught here and passes through
                // unchanged.
                try { p.SetValue(item, Parse(text, p.PropertyType, p.Name)); }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                { throw new InvalidDataException($"{sheetName}!{cell.Address} ({p.Name}): {e.Message}", e); }
            }
            rows.Add(item);
        }
        return rows;
    }

    private static string Text(IXLCell cell)
    {
        // Resolve the displayed representation: closed wrappers may contain
        // escaped percentage/date/number text rather than OADate serials.
        var value = cell.CachedValue;
        // A formula whose cached value is blank or an error is rejected, not read as blank,
        // because a blank would otherwise become null or false.
        if (value.IsError || (cell.HasFormula && value.IsBlank))
            throw new InvalidDataException($"{cell.Worksheet.Name}!{cell.Address}: formula cache missing/error; supply an explicit value.");
        // Dates become yyyy-MM-dd, and numbers use round-trip "R" formatting so that 0.035 returns
        // as "0.035" with no precision lost before parsing.
        if (value.IsDateTime)
            return value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (value.IsNumber)
            return value.GetNumber().ToString("R", CultureInfo.InvariantCulture);
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static object? Parse(string text, Type type, string name)
    {
        // Strings return the trimmed text, so a blank string cell becomes an empty string, not
        // null.
        if (type == typeof(string)) return text;
        var underlying = Nullable.GetUnderlyingType(type);
        // Blank becomes null only for nullable types; a blank cell for a non-nullable number fails
        // TryParse below and throws.
        if (underlying is not null && text.Length == 0) return null;
        type = underlying ?? type;
        if (type == typeof(bool))
        {
            // A blank cell on a bool property reads as false, as the error text states.
            return text.ToUpperInvariant() switch
            {
                "FALSE" or "NO" or "0" or "" => false,
                "TRUE" or "YES" or "1" => true,
                _ => throw new FormatException("Use TRUE/FALSE; blank confirmations mean false.")
            };
        }
        if (type.IsEnum)
        {
            // Enum names match case-insensitively; IsDefined rejects numeric text such as "99"
            // that TryParse accepts but that names no member.
            if (!Enum.TryParse(type, text, true, out var enumValue) || enumValue is null || !Enum.IsDefined(type, enumValue))
                throw new FormatException("Unknown category value.");
            return enumValue;
        }
        bool percent = text.EndsWith('%');
        // A trailing percent sign is allowed only on names containing Rate, Share or Inflation, or
        // named AppliedStress; a percent-formatted numeric cell reaches here as a plain number
        // through Text and needs no sign.
        if (percent && !name.Contains("Rate", StringComparison.Ordinal) && !name.Contains("Share", StringComparison.Ordinal)
            && !name.Contains("Inflation", StringComparison.Ordinal) && name != "AppliedStress")
            throw new FormatException("This field is not a percentage.");
        string number = percent ? text[..^1].Trim() : text;
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value))
            throw new FormatException("Enter an explicit finite number, including 0; do not use blank, thousands separators or decimal-comma text.");
        // For example, "3.5%" parses as 3.5 and is stored as 0.035.
        if (percent) value /= 100.0;
        if (type == typeof(int))
        {
            // An int must be whole and in range after any percent scaling, so "2.5" fails and "3"
            // gives 3.
            if (value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue) throw new FormatException("An integer is required.");
            return (int)value;
        }
        return value;
    }

    private static void WriteTable<T>(XLWorkbook workbook, string sheetName, IEnumerable<T> rows)
    {
        // Deleting first removes stale rows and columns from an earlier export.
        if (workbook.TryGetWorksheet(sheetName, out var old)) old.Delete();
        var sheet = workbook.Worksheets.Add(sheetName);
        var props = Properties<T>();
        for (int c = 0; c < props.Length; c++)
        {
            var prop = props[c];
            sheet.Cell(1, c + 1).Value = prop.Name;
            // A DescriptionAttribute on a property becomes a comment on its header cell.
            string? description = prop.GetCustomAttribute<DescriptionAttribute>()?.Description;
            if (!string.IsNullOrWhiteSpace(description))
                sheet.Cell(1, c + 1).GetComment().AddText(description);
            // Free-text columns get width 65; other columns use the name length plus 2, clamped to
            // 16 to 32, so "LiabilityId" (11 + 2 = 13) gets 16.
            sheet.Column(c + 1).Width = prop.Name == "Note" || prop.Name == "Source" || prop.Name == "Evidence" || prop.Name == "Method"
                ? 65 : Math.Clamp(prop.Name.Length + 2, 16, 32);
            // The percent format only changes the display; the stored value stays a fraction such
            // as 0.035, and it reads back as that number.
            if (prop.Name.Contains("Rate", StringComparison.Ordinal) || prop.Name.Contains("Factor", StringComparison.Ordinal)
                || prop.Name.Contains("Share", StringComparison.Ordinal) || prop.Name == "AppliedStress"
                || prop.Name == "ExpenseInflation")
                sheet.Column(c + 1).Style.NumberFormat.Format = "0.0000%";
        }
        int r = 2;
        foreach (var item in rows)
        {
            for (int c = 0; c < props.Length; c++)
            {
                var value = props[c].GetValue(item);
                // Null values leave the cell empty, which Parse reads back as null for nullable
                // properties.
                if (value is null) continue;
                var cell = sheet.Cell(r, c + 1);
                switch (value)
                {
                    case double d: cell.Value = d; break;
                    case int i: cell.Value = i; break;
                    case bool b: cell.Value = b; break;
                    // Enums and other values are written as ToString text; enum names read back
                    // through Enum.TryParse.
                    default: cell.Value = value.ToString() ?? ""; break;
                }
            }
            r++;
        }
        sheet.Range(1, 1, 1, props.Length).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, props.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("DCEAF5");
        // Max keeps the range at least the header row when no data rows were written.
        sheet.Range(1, 1, Math.Max(1, r - 1), props.Length).Style.Alignment.WrapText = true;
        sheet.Row(1).Height = 42;
        sheet.SheetView.FreezeRows(1);
        sheet.SheetView.FreezeColumns(1);
        // r ends one past the last data row, so after n rows the range spans rows 1 to n + 1, and
        // the filter is added only when n is at least 1.
        if (r > 2) sheet.Range(1, 1, r - 1, props.Length).SetAutoFilter();
    }
}
