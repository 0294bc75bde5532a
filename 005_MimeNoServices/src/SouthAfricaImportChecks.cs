/*
 * Validates the South Africa SAM inputs of an imported workbook and records each finding as an
 * Information or Warning entry in the diagnostics collection. Check is the only entry point. It
 * replaces a missing SAM block or settings with empty defaults, then always runs the row,
 * settings, item and factor override checks, so input errors are reported even while the overlay
 * is off. The business classification and the currency and curve checks run only when the South
 * Africa SAM calculation is switched on. Count and Ids format the counts and id lists shared by
 * every message.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The import checks of the South Africa SAM tab.
/// </summary>
internal static class SouthAfricaImportChecks
{
    /// <summary>
    /// Pairs a liability with its SAM_ row, which is null when no row has its Id, and the profile
    /// resolved from both. CheckBusiness uses a with-expression to replace only the profile when
    /// the insurer type is inferred.
    /// </summary>
    private sealed record ProfiledLiability(LiabilityInput Liability, SamLiabilityLineInput? Line,
        SamLiabilityProfile Profile);

    /// <summary>
    /// Counts and percentages in the messages use the invariant culture, so the text is the same on
    /// every machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The prefixes of the SAM factor keys.</summary>
    private static readonly string[] FactorKeyPrefixes =
    [
        "Bscr.", "Market.", "Life.", "NonLife.", "Operational.", "Mcr.", "TechnicalProvisions.",
        "OwnFunds.", "DeferredTax.",
    ];

    /// <summary>
    /// Diagnostics about the SAM tab's own cells use this table name; findings on the position tabs
    /// use the name of that tab with ColumnsLocation or a single SAM_ column as the location.
    /// </summary>
    private const string Tab = "SAM";
    private const string ColumnsLocation = "SAM_ columns";

    /// <summary>
    /// N0 adds group separators and no decimals, so 1234 becomes "1,234".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", Inv);

    private static string Ids(IEnumerable<string> ids)
    {
        // Ids that differ only in case are collapsed, and the first spelling met is the one kept.
        var distinct = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At most ten ids are listed. With 12 distinct ids, the first ten are joined by commas and
        // ", …" is appended; with exactly 10, nothing is appended.
        return string.Join(", ", distinct.Take(10)) + (distinct.Count > 10 ? ", …" : string.Empty);
    }

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A run without a SAM block or settings is checked as if every input were blank, so the
        // later steps need no null checks on these two objects.
        var sam = run.Sam ?? new SamInputs();
        var settings = sam.Settings ?? new SamSettingsInput();

        // The property pattern matches both a null RegulatoryCalculations and a false flag. The
        // note appears only when at least one tab item or factor override exists, and SAM_ row
        // columns do not count towards that total.
        if ((run.RegulatoryCalculations is not { SouthAfricaSam: true }) &&
            sam.Items.Count + sam.FactorOverrides.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Selection",
                $"{Count(sam.Items.Count + sam.FactorOverrides.Count)} SAM tab input(s) were imported, but the South Africa SAM overlay is switched off.",
                "Set CalculateSAM to TRUE on the SAM tab or tick South Africa SAM on the Overview page to calculate it.");
        }

        // These four checks look only at the entered values, so they run whether or not the
        // overlay is on.
        CheckRows(diagnostics, run, sam);
        CheckSettings(diagnostics, settings);
        CheckItems(diagnostics, sam);
        CheckOverrides(diagnostics, sam);

        // Profiling the liabilities and checking exchange rates and curves only matters for a
        // calculation that will run.
        if (run.RegulatoryCalculations is not { SouthAfricaSam: true })
        {
            return;
        }

        // CheckBusiness needs the settings because the insurer type decides the business of the
        // liability blocks that do not state their own.
        CheckBusiness(diagnostics, run, sam, settings);
        CheckCurrencyAndCurves(diagnostics, run, sam, settings);
    }

    /// <summary>The ids of the SAM_ rows are matched to the position ids once all are read.</summary>
    private static void CheckRows(WorkbookImportDiagnostics diagnostics, RunModel run, SamInputs sam)
    {
        // Each id set is case-insensitive, so a SAM_ row for "a1" matches position "A1".
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var otherLiabilityIds = run.OtherLiabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivatives and securities financing transactions share one id set, because the Trades
        // SAM_ rows may refer to either.
        var tradeIds = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Unmatched ids are reported once per table. Blank ids are not skipped here, so they are
        // compared like any other id.
        ReportUnknownIds("asset", sam.Assets.Select(x => x.AssetId), assetIds, "Assets", diagnostics);
        ReportUnknownIds("liability", sam.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities", diagnostics);
        ReportUnknownIds("other liability", sam.OtherLiabilities.Select(x => x.LiabilityId), otherLiabilityIds, "Other Liabilities", diagnostics);
        ReportUnknownIds("trade", sam.Trades.Select(x => x.TradeId), tradeIds, "Trades", diagnostics);

        // Duplicates are counted after trimming, unlike the unknown-id check above.
        ReportDuplicateIds(sam.Assets.Select(x => x.AssetId), "Assets", diagnostics);
        ReportDuplicateIds(sam.Liabilities.Select(x => x.LiabilityId), "Liabilities", diagnostics);
        ReportDuplicateIds(sam.OtherLiabilities.Select(x => x.LiabilityId), "Other Liabilities", diagnostics);
        ReportDuplicateIds(sam.Trades.Select(x => x.TradeId), "Trades", diagnostics);

        // Each catalog normaliser returns an empty string for a value it does not know, which is
        // how these predicates decide recognition. The last text argument lists the allowed values
        // for the message.
        ReportUnknownValues("Assets", "Category", sam.Assets, x => x.AssetId, x => x.Category,
            value => SamItemCatalog.NormalizeAssetCategory(value).Length > 0,
            string.Join("; ", SamItemCatalog.AssetCategories), diagnostics);
        // Asset, liability and trade credit quality steps share one predicate and one hint text.
        ReportUnknownValues("Assets", "CreditQualityStep", sam.Assets, x => x.AssetId, x => x.CreditQualityStep,
            CreditQualityStepRecognised,
            "a credit quality step 1 to 18, Unrated or a global-scale agency rating (AA-, Baa2, BBB+); enter the step of a national-scale rating (zaAA, AA(zaf))",
            diagnostics);

        ReportUnknownValues("Liabilities", "Business", sam.Liabilities, x => x.LiabilityId, x => x.Business,
            value => SamItemCatalog.NormalizeBusiness(value).Length > 0, string.Join(" or ", SamItemCatalog.Businesses),
            diagnostics);
        ReportUnknownValues("Liabilities", "Product", sam.Liabilities, x => x.LiabilityId, x => x.Product,
            value => SamItemCatalog.NormalizeProduct(value).Length > 0, string.Join("; ", SamItemCatalog.LifeProducts),
            diagnostics);
        ReportUnknownValues("Liabilities", "Line", sam.Liabilities, x => x.LiabilityId, x => x.Line,
            value => SamItemCatalog.NormalizeLine(value).Length > 0,
            "a (sub-)line of FSI 4.3 Attachment 3 by name or number: " +
                string.Join("; ", SamItemCatalog.NonLifeLineCodes.Select(x => x.Item2 + " " + x.Item1)), diagnostics);
        ReportUnknownValues("Liabilities", "Component", sam.Liabilities, x => x.LiabilityId, x => x.Component,
            value => SamItemCatalog.NormalizeComponent(value).Length > 0, string.Join(" or ", SamItemCatalog.Components),
            diagnostics);
        ReportUnknownValues("Liabilities", "ReinsurerCqs", sam.Liabilities, x => x.LiabilityId, x => x.ReinsurerCqs,
            CreditQualityStepRecognised,
            "a credit quality step 1 to 18, Unrated or a global-scale agency rating (AA-, Baa2, BBB+); enter the step of a national-scale rating (zaAA, AA(zaf))",
            diagnostics);
        ReportUnknownValues("Other Liabilities", "OwnFundsTier", sam.OtherLiabilities, x => x.LiabilityId, x => x.OwnFundsTier,
            value => SamItemCatalog.NormalizeTier(value).Length > 0, string.Join("; ", SamItemCatalog.OwnFundsTiers),
            diagnostics);
        ReportUnknownValues("Trades", "CreditQualityStep", sam.Trades, x => x.TradeId, x => x.CreditQualityStep,
            CreditQualityStepRecognised,
            "a credit quality step 1 to 18, Unrated or a global-scale agency rating (AA-, Baa2, BBB+); enter the step of a national-scale rating (zaAA, AA(zaf))",
            diagnostics);

        // Negative durations are reported, and a duration of exactly zero passes because the
        // bounds are inclusive.
        ReportOutOfRange("Assets", "Duration", sam.Assets, x => x.AssetId, x => x.Duration, 0, double.MaxValue,
            "zero or more years", "The duration of the shared valuation is used instead.", diagnostics);
        // Fractions are expected here, so a spread shock entered as 25 instead of 0.25 is
        // reported.
        ReportOutOfRange("Assets", "SpreadShock", sam.Assets, x => x.AssetId, x => x.SpreadShock, 0, 1,
            "between 0% and 100%", "The calculation keeps it within 0% to 100%.", diagnostics);
        ReportOutOfRange("Assets", "Collateral", sam.Assets, x => x.AssetId, x => x.Collateral, 0, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        ReportOutOfRange("Assets", "PolicyholderShare", sam.Assets, x => x.AssetId, x => x.PolicyholderShare, 0, 1,
            "between 0% and 100%", "The calculation keeps it within 0% to 100%.", diagnostics);

        // Every listed liability amount has the same rule of zero or more. The tuple array lets
        // one call report each field under its own SAM_ column name.
        foreach (var (name, value) in new (string Name, Func<SamLiabilityLineInput, double?> Value)[]
        {
            ("SurrenderValue", x => x.SurrenderValue), ("CapitalAtRisk", x => x.CapitalAtRisk),
            ("Expenses12m", x => x.Expenses12m), ("AssetsUnderManagement", x => x.AssetsUnderManagement),
            ("EarnedPremium12m", x => x.EarnedPremium12m), ("EarnedPremiumPrior12m", x => x.EarnedPremiumPrior12m),
            ("NetPremiumNext12m", x => x.NetPremiumNext12m), ("NetPremiumLast12m", x => x.NetPremiumLast12m),
            ("FuturePremiumExisting", x => x.FuturePremiumExisting), ("FuturePremiumFuture", x => x.FuturePremiumFuture),
            ("CatMethod2Premium", x => x.CatMethod2Premium),
        })
        {
            ReportOutOfRange("Liabilities", name, sam.Liabilities, x => x.LiabilityId, value, 0, double.MaxValue,
                "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        }

        // Unlike the amounts, an out-of-range decrement rate is reported with a note that the
        // entered value is kept.
        ReportOutOfRange("Liabilities", "AnnualDecrementRate", sam.Liabilities, x => x.LiabilityId,
            x => x.AnnualDecrementRate, 0, 1, "a rate between 0% and 100% (0.2% or 0.002)",
            "The value is applied as entered.", diagnostics);
        ReportOutOfRange("Trades", "Collateral", sam.Trades, x => x.TradeId, x => x.Collateral, 0, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
    }

    /// <summary>
    /// Lists the distinct ids of one table that match no position of the matching kind, in a single
    /// warning. Ids are compared as they stand, without trimming.
    /// </summary>
    private static void ReportUnknownIds(string what, IEnumerable<string> ids, HashSet<string> known, string table,
        WorkbookImportDiagnostics diagnostics)
    {
        var unknown = ids.Distinct(StringComparer.OrdinalIgnoreCase).Where(x => !known.Contains(x)).ToList();
        if (unknown.Count > 0)
        {
            // The article depends on the first letter of the kind: "asset" and "other liability"
            // take "an", while "liability" and "trade" take "a".
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation,
                $"SAM_ values on {Count(unknown.Count)} row(s) do not match " +
                $"{(what.StartsWith('a') || what.StartsWith('o') ? "an" : "a")} {what} Id and are not used: {Ids(unknown)}.",
                "Check the Id of the row; the values apply to the position with the same Id.");
        }
    }

    private static void ReportDuplicateIds(IEnumerable<string> ids, string table, WorkbookImportDiagnostics diagnostics)
    {
        // Blank ids are dropped, and the rest are trimmed before case-insensitive grouping, so
        // "A1" and " a1 " count as a duplicate of "A1". The group key is the first spelling in row
        // order.
        var duplicates = ids.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation,
                $"SAM_ values are given more than once for {Count(duplicates.Count)} Id(s): {Ids(duplicates)}. Only the first set is used.",
                "Keep one set of SAM_ values for each position.");
        }
    }

    /// <summary>
    /// Generic over the row type: id and value pull the row's Id and the checked column, and known
    /// decides recognition. A blank value is never reported, because a blank cell simply takes the
    /// default.
    /// </summary>
    private static void ReportUnknownValues<T>(string table, string field, IEnumerable<T> rows,
        Func<T, string> id, Func<T, string?> value, Func<string, bool> known, string allowed,
        WorkbookImportDiagnostics diagnostics)
    {
        // Each unknown entry reads as the id followed by the trimmed value in quotes, for example
        // "L7 ('Motr')". Because Ids deduplicates these strings, one id with two different bad
        // values appears twice.
        var unknown = rows.Where(x => !string.IsNullOrWhiteSpace(value(x)) && !known(value(x)!))
            .Select(x => id(x) + " ('" + (value(x) ?? string.Empty).Trim() + "')").ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SAM_" + field,
                $"{"SAM_"}{field} is not a recognised value on {Count(unknown.Count)} row(s), so the default applies: {Ids(unknown)}.",
                "Use one of: " + allowed + ".");
        }
    }

    /// <summary>
    /// A step or rating counts as recognised when the catalog's NormalizeStep, called with null as
    /// its second argument, returns anything other than 0. Blank input is screened out by the
    /// callers before this is used.
    /// </summary>
    internal static bool CreditQualityStepRecognised(string? value) => SamItemCatalog.NormalizeStep(value, null) != 0;

    /// <summary>
    /// Reports the ids of rows whose value lies outside the inclusive range [minimum, maximum]. The
    /// rule text is reused in both the message and the suggested action.
    /// </summary>
    private static void ReportOutOfRange<T>(string table, string field, IEnumerable<T> rows, Func<T, string> id,
        Func<T, double?> value, double minimum, double maximum, string rule, string consequence,
        WorkbookImportDiagnostics diagnostics)
    {
        // Null values are skipped. NaN and infinities are always reported, because double.IsFinite
        // fails for them before the range test. With bounds 0 and 1, a value of 1.0 passes and 1.2
        // is listed.
        var unknown = rows.Where(x => { var v = value(x); return v.HasValue && (!double.IsFinite(v.Value) || v.Value < minimum || v.Value > maximum); })
            .Select(id).ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SAM_" + field,
                $"{"SAM_"}{field} must be {rule}; it is not on {Count(unknown.Count)} row(s): {Ids(unknown)}. " +
                consequence,
                $"Enter {rule}.");
        }
    }

    private static void CheckSettings(WorkbookImportDiagnostics diagnostics, SamSettingsInput settings)
    {
        // The text given as the blank argument names the default the calculation falls back to,
        // and it is quoted in the message.
        ReportUnknownValue("InsurerType", settings.InsurerType, SamItemCatalog.NormalizeInsurerType,
            string.Join(", ", SamItemCatalog.InsurerTypes), "inferred from the liabilities", diagnostics);
        ReportUnknownValue("ValuationBasis", settings.ValuationBasis, SamItemCatalog.NormalizeValuationBasis,
            string.Join(" or ", SamItemCatalog.ValuationBases), "Shared valuation", diagnostics);

        // A blank home currency is allowed, and CheckCurrencyAndCurves treats it as ZAR.
        var home = (settings.HomeCurrency ?? string.Empty).Trim();
        // Exactly three letters are required after trimming: "ZA" and "ZA1" are reported, while
        // "usd" passes because case is not checked. char.IsLetter also accepts letters outside
        // A–Z.
        if (home.Length > 0 && (home.Length != 3 || !home.All(char.IsLetter)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "HomeCurrency",
                $"HomeCurrency '{home}' is not a three-letter currency code.",
                "Enter ZAR (the currency of the own funds).");
        }
    }

    /// <summary>
    /// Warns about one SAM tab setting when its non-blank value normalises to an empty string.
    /// Blank values pass because the default applies.
    /// </summary>
    private static void ReportUnknownValue(string name, string? value, Func<string, string> normalize, string allowed,
        string blank, WorkbookImportDiagnostics diagnostics)
    {
        // After the IsNullOrWhiteSpace test, value is known to be non-null, so the Trim in the
        // message is safe.
        if (!string.IsNullOrWhiteSpace(value) && normalize(value) is { Length: 0 })
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, name,
                $"{name} '{value.Trim()}' is not recognised, so the calculation uses the default ({blank}).",
                "Use " + allowed + ", or leave it blank.");
        }
    }

    private static void CheckItems(WorkbookImportDiagnostics diagnostics, SamInputs sam)
    {
        // LacTechnicalProvisions is kept out of the unknown list because it gets its own, more
        // specific warning just below.
        var unknown = sam.Items.Keys.Where(k => SamItemCatalog.Item(k) is null &&
            !k.Equals("LacTechnicalProvisions", StringComparison.OrdinalIgnoreCase)).ToList();
        if (sam.Items.ContainsKey("LacTechnicalProvisions"))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "LacTechnicalProvisions",
                "LacTechnicalProvisions (formerly a reduction of the market risk) is no longer used: FSI 4.1 4.7 and Attachment 2 add Adj_SES, Σ max(0, −(BEL_base − BEL_min − SES_delta_BEL)), to the market risk.",
                "Enter Adj_SES as AdjustmentSes (zero or more) and remove LacTechnicalProvisions.");
        }

        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items",
                $"{Count(unknown.Count)} item(s) are not SAM items and are not used: {Ids(unknown)}.",
                "Use the item names of the SAM tab (" +
                    string.Join(", ", SamItemCatalog.Items.Select(x => x.Key)) + ").");
        }

        // The null-safe pattern "is < 0" skips items that are not entered. Only entered negative
        // values of the listed keys are named.
        var negative = ExcelWorkbookService.SamNonNegativeItems.Where(k => sam.Item(k) is < 0).ToList();
        if (negative.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items",
                $"{string.Join(", ", negative)} cannot be negative; the calculation reads {(negative.Count == 1 ? "it" : "them")} as 0.",
                "Enter zero or more (the reductions are entered as positive amounts).");
        }

        // Both steps must be whole numbers from 1 to 18. The 1e-9 tolerance lets 3.0000000001 pass
        // as step 3, while 3.5 is reported.
        foreach (var key in new[] { "LowestSaBankCqs", "ReinsurerCqs" })
        {
            if (sam.Item(key) is { } step && (step < 1 || step > 18 || Math.Abs(step - Math.Round(step)) > 1e-9))
            {
                // The consequence depends on the side: 0 reads "it is not used", and 19 or 2.5
                // reads "the nearest step applies".
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key,
                    $"{key} {step.ToString("G", Inv)} is not a credit quality step 1 to 18, so " +
                    $"{(step < 1 ? "it is not used" : "the nearest step applies")}.",
                    "Enter a whole step 1 (best) to 18 (FSI 4.1 section 9).");
            }
        }

        foreach (var key in new[] { "SymmetricAdjustmentGlobal", "SymmetricAdjustmentSa" })
        {
            // The tolerance keeps exactly ±0.1 from being reported, while −0.12 is. An entry of
            // 2.5 meant as 2.5% is also caught.
            if (sam.Item(key) is { } adjustment && Math.Abs(adjustment) is > 0.1 + 1e-12)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key,
                    $"{key} is {adjustment.ToString("P1", Inv)}: the symmetric adjustment lies between −10% and +10% " +
                    "(FSI 4.1 6.12); the calculation keeps it within them.",
                    "Enter the adjustment as a decimal (−2.5% or −0.025), or the index values for the calculation.");
            }
        }

        // A rate entered as a whole percentage, such as 27, lies above 1 and is reported. Exactly
        // 0 or 1 passes.
        if (sam.Item("TaxRate") is { } tax && (tax < 0 || tax > 1))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "TaxRate",
                $"TaxRate {tax.ToString("P1", Inv)} is outside 0% to 100%; the calculation keeps it within them.",
                "Enter the tax rate as a decimal (27% or 0.27).");
        }

        // Anything above 0.005 plus a rounding tolerance is noted as Information rather than a
        // warning: 0.004 passes and 0.4 is reported.
        if (sam.Item("IlliquidityPremium") is { } premium && premium > 0.005 + 1e-12)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "IlliquidityPremium",
                $"IlliquidityPremium is {premium.ToString("P2", Inv)}: the illiquidity premium is at most 50 bp (FSI 2.2 13.8), " +
                "so the calculation uses 0.50%. The premium is a decimal (40 bp is 0.40% or 0.004).",
                "Check the value: 50% of the spread on the matching assets, at most 50 bp.");
        }

        // The limit of ±0.2 catches a percentage typed as a whole number, such as 4.5 instead of
        // 0.045.
        if (sam.Item("ExpectedInflation") is { } inflation && Math.Abs(inflation) > 0.2)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "ExpectedInflation",
                $"ExpectedInflation is {inflation.ToString("P1", Inv)}: expected inflation is a decimal " +
                "(4.5% or 0.045).",
                "Check the value; the PA curve's ultimate forward rate uses 4.5%, the midpoint of the 3%–6% inflation target.");
        }

        // Each tuple names the current-level item, the average item and the index label used in
        // the message.
        foreach (var (current, average, label) in new[]
        {
            ("MsciWorldCurrent", "MsciWorldAverage", "MSCI World"),
            ("JseAllShareCurrent", "JseAllShareAverage", "FTSE/JSE All Share"),
        })
        {
            // This is evaluated before the test below, but it is used only when exactly one of the
            // pair is entered, so it then names the absent item as the location.
            var missing = sam.Item(current) is null ? current : average;

            // Comparing the two null tests with != acts as an exclusive or. Nothing is reported
            // when both or neither are entered.
            if ((sam.Item(current) is null) != (sam.Item(average) is null))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, missing,
                    $"Only one of {current} and {average} is entered: the symmetric adjustment of the {label} index needs both, " +
                    "so it is not calculated from them.",
                    $"Enter both {current} and {average} (the three-year average of the month-end index), or the adjustment itself.");
            }
        }
    }

    private static void CheckOverrides(WorkbookImportDiagnostics diagnostics, SamInputs sam)
    {
        // With no overrides there is nothing to check, and the shared reason check is skipped as
        // well.
        if (sam.FactorOverrides.Count == 0) return;

        // An override with a key but a NaN or infinite factor counts here. Its key still takes
        // part in the duplicate and prefix checks below.
        var blank = sam.FactorOverrides.Count(x => string.IsNullOrWhiteSpace(x.FactorKey) || !double.IsFinite(x.Factor));
        if (blank > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                $"{Count(blank)} factor override(s) have no FactorKey or no finite Factor and are not used.",
                "Give each override a FactorKey, a Factor and a Reason.");
        }

        // Keys are trimmed so that "Market.X " and "Market.X" group together.
        var keys = sam.FactorOverrides.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey))
            .Select(x => x.FactorKey.Trim()).ToList();
        // Grouping is case-insensitive, and the reported key is the first spelling met.
        var duplicated = keys.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
            .Select(g => g.Key).ToList();
        if (duplicated.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                $"Factor override(s) {Ids(duplicated)} appear more than once: the last one is used.",
                "Keep one override per factor key.");
        }

        // Only the prefix is tested, case-insensitively: "market.anything" passes, while a key
        // outside the listed families is reported.
        var unknown = keys.Where(k => !FactorKeyPrefixes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                $"{Ids(unknown)} {(unknown.Count == 1 ? "is not a SAM factor key" : "are not SAM factor keys")}, " +
                $"so {(unknown.Count == 1 ? "it replaces" : "they replace")} nothing.",
                "SAM factor keys start with " + string.Join(", ", FactorKeyPrefixes) +
                " — see the SAM Factors sheet or the Regulatory parameters page.");
        }

        // The check that each override gives a reason is shared with other tabs and is given this
        // tab's name for its messages.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, Tab, sam.FactorOverrides);
    }

    private static void CheckBusiness(WorkbookImportDiagnostics diagnostics, RunModel run, SamInputs sam,
        SamSettingsInput settings)
    {
        // The SAM_ liability rows are keyed by LiabilityId, so Create below can look up each
        // liability's row.
        var lines = CanadaCommon.ById(sam.Liabilities, x => x.LiabilityId);
        var insurerType = SamItemCatalog.NormalizeInsurerType(settings.InsurerType);
        // A blank or unrecognised insurer type normalises to an empty string. The first profiling
        // pass then uses Life for blocks that state no business.
        var insurerTypeName = insurerType.Length > 0 ? insurerType : "Life"; // insurer unknown: Life is charged

        // TryGetValue leaves line null when a liability has no SAM_ row, and the classifier is
        // then given null.
        static ProfiledLiability Create(LiabilityInput liability, Dictionary<string, SamLiabilityLineInput> byId,
            string insurerType)
        {
            byId.TryGetValue(liability.Id, out var line);
            return new ProfiledLiability(liability, line, SamClassifier.ResolveLiability(liability, line, insurerType));
        }

        var profiled = run.Liabilities.Select(l => Create(l, lines, insurerTypeName)).ToList();
        // With a blank insurer type, the business of the blocks that do not state their own is
        // inferred from the rows that do.
        var type = insurerType;
        // Only blocks whose business came from their own columns, where BusinessFromInsurerType is
        // false, are considered. Non-life is chosen only when some say non-life and none say life.
        // For example, A stating Non-life and B stating nothing gives Non-life, while a mix or no
        // stated business gives Life.
        if (type.Length == 0)
        {
            var unspecified = profiled.Where(x => !x.Profile.BusinessFromInsurerType).ToList();
            var life = unspecified.Any(x => x.Profile.Business == "Life");
            var nonLife = unspecified.Any(x => x.Profile.Business == "Non-life");
            type = nonLife && !life ? "Non-life" : "Life"; // neither: Life is charged
            if (type == "Non-life")
            {
                // Only blocks that took their business from the insurer type are resolved again,
                // because the first pass assumed Life for them.
                profiled = profiled.Select(x => x.Profile.BusinessFromInsurerType
                    ? x with { Profile = SamClassifier.ResolveLiability(x.Liability, x.Line, type) }
                    : x).ToList();
            }

            // This is reached for any type that normalises to empty, so an unrecognised
            // InsurerType also produces this note.
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Insurer type",
                $"InsurerType is blank: SAM uses {type} from the liabilities.",
                "Set InsurerType to " + string.Join(", ", SamItemCatalog.InsurerTypes) + " on the SAM tab.");
        }

        var lifeBlocks = profiled.Where(x => x.Profile.Business == "Life").ToList();
        var nonLifeBlocks = profiled.Where(x => x.Profile.Business == "Non-life").ToList();
        // Blocks still flagged here after any re-resolution are those with no business column,
        // product or line of their own.
        var noBusiness = profiled.Where(x => x.Profile.BusinessFromInsurerType).Select(x => x.Liability.Id).ToList();
        if (noBusiness.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation,
                $"Nothing on {Count(noBusiness.Count)} liability row(s) says whether the block is life or non-life business, " +
                $"so the insurer type decides: {Ids(noBusiness)}.",
                "Set SAM_Business (or SAM_Product or SAM_Line) on the Liabilities tab.");
        }

        // A composite reinsurer may hold both kinds of business, so mixed blocks are noted only
        // for other types, including an inferred one.
        if (lifeBlocks.Count > 0 && nonLifeBlocks.Count > 0 && insurerType != "Composite reinsurer")
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Insurer type",
                $"The liabilities hold life ({Count(lifeBlocks.Count)}) and non-life ({Count(nonLifeBlocks.Count)}) business" +
                $"{(insurerType.Length > 0 ? " but InsurerType is " + insurerType : string.Empty)}: an insurer is licensed " +
                "for one or the other (Insurance Act 2017); each block is charged in the underwriting risk of its business " +
                "all the same.",
                "Set InsurerType to Composite reinsurer for a reinsurer of both, or SAM_Business on the rows.");
        }

        // The life underwriting risk (FSI 4.2) is measured per block unless a LifeUnderwritingRisk value is entered.
        if (sam.Item("LifeUnderwritingRisk") is not { })
        {
            // A life block is listed when its product has no investment category, it has no
            // projection model, and it either lacks a finite decrement rate or lacks a positive
            // capital at risk. An annuity needs only the rate: product Annuity with a rate of 0.02
            // and no capital at risk is not listed.
            var notMeasured = lifeBlocks.Where(x => SamItemCatalog.InvestmentCategory(x.Profile.Product) == 0 &&
                SamClassifier.ModelKind(x.Liability, x.Profile.Product) == LicatModelKind.None &&
                (x.Line?.AnnualDecrementRate is not { } rate || !double.IsFinite(rate) ||
                 (x.Line?.CapitalAtRisk is not > 0 && x.Profile.Product != "Annuity"))).ToList();
            if (notMeasured.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Life underwriting",
                    $"{Count(notMeasured.Count)} life block(s) have no insurance component terms and no SAM_CapitalAtRisk with " +
                    $"SAM_AnnualDecrementRate, so their life underwriting risk (FSI 4.2) is not measured: {Ids(notMeasured.Select(x => x.Liability.Id))}.",
                    "Give the blocks ProjectionMode 'Insurance component projection' with a policy count and decrements, " +
                    "enter SAM_CapitalAtRisk and SAM_AnnualDecrementRate for the simplified calculations, " +
                    "or enter LifeUnderwritingRisk on the SAM tab.");
            }

            // Line is dereferenced without ?. here because a positive CapitalAtRisk can only come
            // from a non-null line. These rows can also appear in the warning above.
            var noRateWithCapital = lifeBlocks
                .Where(x => x.Line?.CapitalAtRisk is > 0 && x.Line.AnnualDecrementRate is not { })
                .Where(x => SamClassifier.ModelKind(x.Liability, x.Profile.Product) == LicatModelKind.None).ToList();
            if (noRateWithCapital.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SAM_AnnualDecrementRate",
                    $"SAM_CapitalAtRisk is entered without SAM_AnnualDecrementRate on {Count(noRateWithCapital.Count)} row(s): " +
                    $"the simplified calculations need both: {Ids(noRateWithCapital.Select(x => x.Liability.Id))}.",
                    "Enter the average annual decrement rate of the block (death, disability or retrenchment by the product).");
            }
        }

        // These non-life notes are skipped when the non-life underwriting risk is entered directly
        // as an item.
        if (sam.Item("NonLifeUnderwritingRisk") is not { })
        {
            // A line name without its sub-line is charged at the sub-line with the highest
            // capital charge of the line (FSI 4.3 5.13).
            var at = nonLifeBlocks.Where(x => SamItemCatalog.LineWithoutSubLine(x.Line?.Line).Length > 0).ToList();
            // For each listed row, the message shows the id, an arrow and the line name that the
            // catalog found without a sub-line.
            if (at.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SAM_Line",
                    $"SAM_Line names a line without its sub-line on {Count(at.Count)} row(s): each is charged at the " +
                    "sub-line with the highest capital charge of the line (FSI 4.3 5.13), its premium under " +
                    $"catastrophe Method 2 unless SAM_CatMethod2Premium is given (7.4 footnote 10): {Ids(at.Select(x => x.Liability.Id + " → " + SamItemCatalog.LineWithoutSubLine(x.Line?.Line)))}.",
                    "Give the sub-line of FSI 4.3 Attachment 3 (for example Motor — Personal lines or 1a) where the business can be segmented.");
            }

            // The comparison is with the resolved profile line, so it covers a block whether its
            // line came from SAM_Line or from its name.
            var proportional = nonLifeBlocks.Where(x => x.Profile.Line == "Reinsurance — Proportional").ToList();
            if (proportional.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SAM_Line",
                    $"{Count(proportional.Count)} block(s) of Reinsurance — Proportional are read as commercial " +
                    "property (2b): inwards proportional reinsurance takes the parameters of the direct sub-line it reinsures " +
                    "(FSI 4.3 Attachments 4 and 6): " + Ids(proportional.Select(x => x.Liability.Id)) + ".",
                    "Enter proportional reinsurance under the direct sub-line it reinsures.");
            }

            // A block is listed when its SAM_Line is blank or unrecognised and the classifier's
            // name matcher, run on the class and name as lower-case text padded with a space on
            // each side, sets its second result.
            var unclassified = nonLifeBlocks.Where(x => SamItemCatalog.NormalizeLine(x.Line?.Line).Length == 0 &&
                SamClassifier.LineFromName($" {x.Liability.LiabilityClass} {x.Liability.Name} ".ToLowerInvariant()).Item2).ToList();
            if (unclassified.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Non-life underwriting",
                    $"{Count(unclassified.Count)} non-life block(s) have no identified line of business and are charged as " +
                    $"Miscellaneous — Other: {Ids(unclassified.Select(x => x.Liability.Id))}.",
                    "Set SAM_Line on the Liabilities tab (a (sub-)line of FSI 4.3 Attachment 3, by name or number: " +
                        string.Join("; ", SamItemCatalog.NonLifeLineCodes.Select(x => x.Item2 + " " + x.Item1)) + ").");
            }

            // A block is listed when neither net premium is positive. Zero, negative or missing
            // values all count as absent.
            var withoutPremium = nonLifeBlocks.Where(x => x.Profile.Component == "Premium provision" &&
                !(x.Line?.NetPremiumNext12m is > 0 || x.Line?.NetPremiumLast12m is > 0)).ToList();
            if (withoutPremium.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", "SAM_NetPremiumNext12m",
                    $"{Count(withoutPremium.Count)} premium provision block(s) have no SAM_NetPremiumNext12m or SAM_NetPremiumLast12m: " +
                    $"their best estimate stands in for the premium volume P (FSI 4.3 5.10): {Ids(withoutPremium.Select(x => x.Liability.Id))}.",
                    "Enter the net earned premium expected in the next 12 months and of the last 12 months of each line.");
            }
        }

        // A life row is listed when any non-life column holds a value, even zero, since only null
        // counts as blank here.
        var nonLifeColumns = lifeBlocks.Where(x =>
            x.Line?.Line is not null || x.Line?.Component is not null || x.Line?.NetPremiumNext12m is not null ||
            x.Line?.NetPremiumLast12m is not null || x.Line?.FuturePremiumExisting is not null ||
            x.Line?.FuturePremiumFuture is not null || x.Line?.CatMethod2Premium is not null).ToList();
        if (nonLifeColumns.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation,
                $"SAM_Line, SAM_Component, SAM_NetPremiumNext12m, SAM_NetPremiumLast12m, SAM_FuturePremiumExisting, " +
                $"SAM_FuturePremiumFuture and SAM_CatMethod2Premium apply to non-life business: they are not used on " +
                $"{Count(nonLifeColumns.Count)} life row(s): {Ids(nonLifeColumns.Select(x => x.Liability.Id))}.",
                "Leave them blank, or set SAM_Business to Non-life.");
        }

        // This is the mirror check for non-life rows with life-only columns.
        var lifeColumns = nonLifeBlocks.Where(x =>
            x.Line?.Product is not null || x.Line?.GroupBusiness is not null ||
            x.Line?.SurrenderValue is not null || x.Line?.IpEligible is not null ||
            x.Line?.CapitalAtRisk is not null || x.Line?.AnnualDecrementRate is not null ||
            x.Line?.AssetsUnderManagement is not null).ToList();
        if (lifeColumns.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation,
                $"SAM_Product, SAM_GroupBusiness, SAM_SurrenderValue, SAM_IpEligible, SAM_CapitalAtRisk, " +
                $"SAM_AnnualDecrementRate and SAM_AssetsUnderManagement apply to life business: they are not used on " +
                $"{Count(lifeColumns.Count)} non-life row(s): {Ids(lifeColumns.Select(x => x.Liability.Id))}.",
                "Leave them blank, or set SAM_Business to Life.");
        }

        // A liability with a blank currency does not equal ZAR, so it is treated as foreign here.
        var rand = profiled.Where(x => x.Line?.IpEligible is true &&
            !string.Equals((x.Liability.Currency ?? string.Empty).Trim(), "ZAR", StringComparison.OrdinalIgnoreCase)).ToList();
        if (rand.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SAM_IpEligible",
                $"SAM_IpEligible is TRUE on {Count(rand.Count)} foreign currency liability row(s): " +
                $"the illiquidity premium does not apply to foreign currency liabilities (FSI 2.2 13.9): " +
                $"{Ids(rand.Select(x => x.Liability.Id))}.",
                "Leave SAM_IpEligible blank or FALSE on liabilities outside the rand.");
        }

        // Only liabilities with insurance terms whose ceded share is above zero are considered.
        var ceded = profiled.Where(x => x.Liability.InsuranceTerms is { } terms &&
            LicatLiabilityModel.CededShare(terms) > 0).ToList();
        // Any asset row categorised as a reinsurance asset suppresses the warning below, whichever
        // liability it belongs to.
        var hasReinsuranceAssets = sam.Assets.Any(x => SamItemCatalog.NormalizeAssetCategory(x.Category) == "Reinsurance asset");
        // A blank or unrecognised SAM_ReinsurerCqs normalises to step 0, which marks the block as
        // having no reinsurer step of its own.
        var reinsured = ceded.Where(x => SamItemCatalog.NormalizeStep(x.Line?.ReinsurerCqs, null) == 0).ToList();
        if (reinsured.Count > 0 && !hasReinsuranceAssets)
        {
            // A tab-level ReinsurerCqs item covers every block, so the warning is given only when
            // it is also missing.
            if (sam.Item("ReinsurerCqs") is not { })
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "ReinsurerCqs",
                    $"{Count(reinsured.Count)} liability block(s) are partly reinsured with no reinsurer credit quality step, " +
                    "so their reinsurers' share is not in the type 1 default risk (FSI 4.1 section 9): " +
                    $"{Ids(reinsured.Select(x => x.Liability.Id))}.",
                    "Enter the step of the reinsurers in SAM_ReinsurerCqs or the ReinsurerCqs item (1 … 18), or enter Reinsurance asset rows.");
            }
        }
    }

    private static void CheckCurrencyAndCurves(WorkbookImportDiagnostics diagnostics, RunModel run, SamInputs sam,
        SamSettingsInput settings)
    {
        // Blank means ZAR. Other values are upper-cased, so "usd" is shown as USD in the message.
        var home = string.IsNullOrWhiteSpace(settings.HomeCurrency)
            ? "ZAR" : settings.HomeCurrency.Trim().ToUpperInvariant();
        if (!home.Equals("ZAR", StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "HomeCurrency",
                $"HomeCurrency is {home}: the currency risk shocks the other currencies against {home}, " +
                "while FSI 4.1 section 8 shocks them against the rand.",
                "Keep HomeCurrency as ZAR unless you mean to test another base currency.");
        }

        // The rand amounts in the SAM rules need a ZAR rate only when results are reported in
        // another currency.
        if (!run.ReportingCurrency.Equals("ZAR", StringComparison.OrdinalIgnoreCase))
        {
            double zar;
            // Only these three exception types are turned into NaN and then reported as a missing
            // rate; any other exception propagates out of Check.
            try { zar = FxConverter.Rate(run, "ZAR", run.ReportingCurrency); }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { zar = double.NaN; }

            // A zero, negative or non-finite rate is treated like a missing one.
            if (!double.IsFinite(zar) || zar <= 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Setup", "FX rates",
                    $"There is no ZAR exchange rate, so the SAM absolute minimum of R15 million (FSI 3) and the rand bands of " +
                    $"the operational risk of investment business (FSI 4.4) are applied to the {run.ReportingCurrency} amount.",
                    "Add a ZAR rate to the FX rates on the Setup tab.");
            }
        }

        var curves = new RegimeCurveSet(run.RegimeCurves);

        // Liability currencies are trimmed, upper-cased, de-duplicated and sorted ordinally, so
        // the list of missing curves has a stable order.
        var currencies = run.Liabilities.Select(l => (l.Currency ?? string.Empty).Trim().ToUpperInvariant())
            .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.Ordinal).ToList();
        // Currencies come from the positions that SAM_ rows marked inflation-linked point at. A
        // row whose id matches no position yields a null currency and is dropped.
        var inflationLinked = sam.Assets.Where(x => x.InflationLinked == true)
            .Select(x => run.Assets.FirstOrDefault(a => a.Id.Equals(x.AssetId, StringComparison.OrdinalIgnoreCase))?.Currency)
            .Concat(sam.Liabilities.Where(x => x.InflationLinked == true)
                .Select(x => run.Liabilities.FirstOrDefault(l => l.Id.Equals(x.LiabilityId, StringComparison.OrdinalIgnoreCase))?.Currency))
            .Select(c => (c ?? string.Empty).Trim().ToUpperInvariant()).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.Ordinal).ToList();

        // Has is asked for a SAM curve of kind Real in each currency, for example SAM, ZAR, Real.
        var missingReal = inflationLinked.Where(c => !curves.Has(Tab, c, "Real")).ToList();
        if (missingReal.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "RegimeCurves", "SAM curves",
                $"There are inflation-linked items in {string.Join(", ", missingReal)} but no SAM Real curve for " +
                $"{(missingReal.Count == 1 ? "it" : "them")}: the real rates are the nominal rates less ExpectedInflation.",
                "Add the real curve (the CPI-linked government bonds) as SAM Real rows on the RegimeCurves tab, " +
                "or build it with the Curve builder (method SAM).");
        }

        // Risk-free curves matter only for the Prescribed curve basis, so with any other or a
        // blank basis the check ends here.
        if (SamItemCatalog.NormalizeValuationBasis(settings.ValuationBasis) != "Prescribed curve")
        {
            return;
        }

        // Every currency held by a liability needs a SAM RiskFree curve, not just the home
        // currency.
        var missingRf = currencies.Where(c => !curves.Has(Tab, c, "RiskFree")).ToList();
        if (missingRf.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "ValuationBasis",
                $"ValuationBasis is Prescribed curve but there is no SAM RiskFree curve for " +
                $"{string.Join(", ", missingRf)}: those liabilities are valued on the run's risk-free curve.",
                "Add the PA Government Bond Curve (and a risk-free curve of each other currency) as SAM RiskFree rows on the RegimeCurves tab, " +
                "or build the rand curve with the Curve builder (method SAM).");
        }
    }
}
