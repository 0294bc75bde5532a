/*
 * Checks the S&P inputs of an imported run and records each problem as a warning or an information
 * note in the diagnostics collection it is given. Check is the entry point. It first notes S&P
 * inputs that were imported while the S&P capital model is switched off. It then checks the SP_
 * row values, the settings, the items, the economic risk groups and the factor overrides whether
 * the model is on or off. Only when the model is on does it go further: it classifies every
 * liability to check the business inputs and looks for a USD rate. The shared helpers gather the
 * offending Ids for one table and field into a single message, and Ids caps that list at ten.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Engine.SandP;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Checks the inputs of the S&amp;P tab and the SP_ columns of the asset, liability and
/// trade tabs: the settings, the items, the economic risk groups and the factor overrides. When the
/// S&amp;P capital model is switched on, the business, the domicile and the USD rate it relies on
/// are checked as well.
///
/// These checks warn or inform; none of them blocks.</summary>
internal static class SandPImportChecks
{
    /// <summary>
    /// A factor override key is treated as an S&amp;P key when it starts with one of these
    /// prefixes, compared case-insensitively, so "credit.Spread" is accepted.
    /// </summary>
    private static readonly IReadOnlyList<string> FactorKeyPrefixes = ["Credit.", "Market.", "Other.", "NonLife.", "NatCat.", "Life.", "Product.", "Diversification.", "Tac.", "CapitalEarnings."];
    /// <summary>
    /// Counts and numbers in messages are formatted with the invariant culture, so the text reads
    /// the same whatever culture the machine runs under.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const string Tab = "S&P";
    private const string ColumnsLocation = "SP_ columns";

    /// <summary>
    /// "N0" adds group separators and no decimals: 12345 becomes "12,345".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", Inv);

    /// <summary>
    /// Removes duplicates case-insensitively, keeping the first spelling seen, then lists at most
    /// ten. With twelve distinct Ids the output is the first ten followed by ", …". An empty input
    /// gives an empty string.
    /// </summary>
    private static string Ids(IEnumerable<string> ids)
    {
        var distinct = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return string.Join(", ", distinct.Take(10)) + (distinct.Count > 10 ? ", …" : string.Empty);
    }

    /// <summary>
    /// Runs every check in a fixed order and adds its findings to diagnostics. Nothing here stops
    /// the import.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A run with no S&P section or no settings is checked against empty defaults, so the
        // checks below need no null tests for these two objects.
        var sandP = run.SandP ?? new SandPInputs();
        var settings = sandP.Settings ?? new SandPSettingsInput();
        // A missing RegulatoryCalculations counts as switched off, because only an explicit true
        // passes the == true test.
        var calculated = run.RegulatoryCalculations?.SandPCapital == true;
        // Only the tab-level collections are counted. SP_ values on the asset, liability and trade
        // rows do not raise the "switched off" note on their own.
        var indicated = sandP.Items.Count + sandP.EconomicRiskGroups.Count + sandP.NonLifeLines.Count + sandP.FactorOverrides.Count;
        if (!calculated && indicated > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Selection",
                Count(indicated) + " S&P tab input(s) were imported, but the S&P capital model is switched off.",
                "Set CalculateSP to TRUE on the S&P tab or tick S&P capital model on the Overview page to calculate it.");
        }

        // These five checks run even when the model is off, so wrong inputs are reported before
        // the model is switched on.
        CheckRows(diagnostics, run, sandP);
        CheckSettings(diagnostics, settings);
        CheckItems(diagnostics, sandP);
        CheckEconomicRiskGroups(diagnostics, sandP);
        CheckOverrides(diagnostics, sandP);
        // The business and currency checks classify liabilities and look up FX rates, which
        // matters only for a calculation that will actually run.
        if (!calculated)
        {
            return;
        }

        CheckBusiness(diagnostics, run, sandP, settings);
        CheckCurrency(diagnostics, run, sandP);
    }

    /// <summary>The values attach to their rows by Id. A value whose Id matches no row of its
    /// section is left unused, the values of one position given twice apply once, and the text of a
    /// field the model does not recognise reads the same as a value left blank — each is reported.</summary>
    private static void CheckRows(WorkbookImportDiagnostics diagnostics, RunModel run, SandPInputs sandP)
    {
        // The Id sets ignore case, so an SP_ row with Id "a1" still matches an asset with Id "A1".
        HashSet<string> assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> liabilityIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivatives and securities financing transactions share one Id space for the Trades tab.
        HashSet<string> tradeIds = run.Derivatives.Select(x => x.Id).Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Stale values are SP_ rows whose Id matches no position of the same kind. They are
        // reported once per distinct Id.
        ReportStale(diagnostics, "asset", sandP.Assets.Select(x => x.AssetId), assetIds, "Assets");
        ReportStale(diagnostics, "liability", sandP.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities");
        ReportStale(diagnostics, "trade", sandP.Trades.Select(x => x.TradeId), tradeIds, "Trades");

        // Repeated Ids are reported separately from stale ones. An Id can be both stale and
        // repeated and then appears in both messages.
        ReportDuplicates(diagnostics, sandP.Assets.Select(x => x.AssetId), "Assets");
        ReportDuplicates(diagnostics, sandP.Liabilities.Select(x => x.LiabilityId), "Liabilities");
        ReportDuplicates(diagnostics, sandP.Trades.Select(x => x.TradeId), "Trades");

        // Each catalog normaliser returns an empty string for text it does not recognise, so a
        // Length > 0 test counts as "known". The allowed values are listed in the hint.
        CheckKnownText(diagnostics, "Assets", "Class", sandP.Assets, x => x.AssetId, x => x.Class, v => SandPItemCatalog.NormalizeAssetClass(v).Length > 0, string.Join("; ", SandPItemCatalog.AssetClasses));
        // Ratings are accepted when SandPFactors.TryParseRating succeeds, so the same predicate
        // serves the assets, the reinsurers and the trades.
        CheckKnownText(diagnostics, "Assets", "RatingInput", sandP.Assets, x => x.AssetId, x => x.RatingInput, KnownRating, "AAA, AA, A, BBB, BB, B, CCC or D (with + or - if wanted), or a Moody's or Fitch rating (Baa2, A+)");
        CheckKnownText(diagnostics, "Assets", "Sector", sandP.Assets, x => x.AssetId, x => x.Sector, v => SandPItemCatalog.NormalizeSector(v).Length > 0, string.Join("; ", SandPItemCatalog.Sectors));
        CheckKnownText(diagnostics, "Assets", "Country", sandP.Assets, x => x.AssetId, x => x.Country, KnownCountry, "a country name or ISO code (United Kingdom, GB)");
        CheckKnownText(diagnostics, "Assets", "MortgageStatus", sandP.Assets, x => x.AssetId, x => x.MortgageStatus, v => SandPItemCatalog.NormalizeMortgageStatus(v).Length > 0, string.Join("; ", SandPItemCatalog.MortgageStatuses));
        CheckKnownText(diagnostics, "Liabilities", "Business", sandP.Liabilities, x => x.LiabilityId, x => x.Business, v => SandPItemCatalog.NormalizeBusiness(v).Length > 0, string.Join(" or ", SandPItemCatalog.Businesses));
        // Region is checked differently from the other fields: its normalised form must appear in
        // SandPFactors.Regions, rather than simply being non-empty.
        CheckKnownText(diagnostics, "Liabilities", "Region", sandP.Liabilities, x => x.LiabilityId, x => x.Region, v => SandPFactors.Regions.Contains(SandPFactors.NormalizeRegion(v)), string.Join("; ", SandPFactors.Regions));
        CheckKnownText(diagnostics, "Liabilities", "LifeRisk", sandP.Liabilities, x => x.LiabilityId, x => x.LifeRisk, v => SandPItemCatalog.NormalizeLifeRisk(v).Length > 0, string.Join("; ", SandPItemCatalog.LifeRisks));
        CheckKnownText(diagnostics, "Liabilities", "Market", sandP.Liabilities, x => x.LiabilityId, x => x.Market, v => SandPItemCatalog.NormalizeMarket(v).Length > 0, string.Join(" or ", SandPItemCatalog.Markets));
        CheckKnownText(diagnostics, "Liabilities", "DisabilityProduct", sandP.Liabilities, x => x.LiabilityId, x => x.DisabilityProduct, v => SandPItemCatalog.NormalizeDisabilityProduct(v).Length > 0, string.Join("; ", SandPItemCatalog.DisabilityProducts));
        CheckKnownText(diagnostics, "Liabilities", "Country", sandP.Liabilities, x => x.LiabilityId, x => x.Country, KnownCountry, "a country name or ISO code (United Kingdom, GB)");
        CheckKnownText(diagnostics, "Liabilities", "ReinsurerRating", sandP.Liabilities, x => x.LiabilityId, x => x.ReinsurerRating, KnownRating, "AAA, AA, A, BBB, BB, B, CCC or D (with + or - if wanted), or a Moody's or Fitch rating (Baa2, A+)");
        CheckKnownText(diagnostics, "Trades", "RatingInput", sandP.Trades, x => x.TradeId, x => x.RatingInput, KnownRating, "AAA, AA, A, BBB, BB, B, CCC or D (with + or - if wanted), or a Moody's or Fitch rating (Baa2, A+)");

        // Each CheckNumber call passes inclusive bounds, a rule phrase and a consequence sentence,
        // and these two sentences become the message text. Tenor accepts 0 to 200 years inclusive.
        CheckNumber(diagnostics, "Assets", "Tenor", sandP.Assets, x => x.AssetId, x => x.Tenor, 0, 200, "zero or more years", "The tenor of the shared valuation is used instead.");
        // The upper bound of 10 is also enforced, although the rule text names only the lower
        // bound.
        CheckNumber(diagnostics, "Assets", "Ltv", sandP.Assets, x => x.AssetId, x => x.Ltv, 0, 10, "a loan-to-value of 0% or more", "The value is applied as entered.");
        CheckNumber(diagnostics, "Assets", "Dscr", sandP.Assets, x => x.AssetId, x => x.Dscr, 0, 100, "a coverage ratio of zero or more (1.4 for 1.4x)", "The value is applied as entered.");
        CheckNumber(diagnostics, "Assets", "RecoveryCategory", sandP.Assets, x => x.AssetId, x => x.RecoveryCategory, 1, 4, "a whole number 1 to 4 (Table 37)", "The value is not used and the default applies.");
        CheckNumber(diagnostics, "Assets", "EquityGroup", sandP.Assets, x => x.AssetId, x => x.EquityGroup, 1, 4, "a whole number 1 to 4 (Table 14)", "The value is not used and the default applies.");
        CheckNumber(diagnostics, "Assets", "RealEstateGroup", sandP.Assets, x => x.AssetId, x => x.RealEstateGroup, 1, 4, "a whole number 1 to 4 (Table 15)", "The value is not used and the default applies.");
        // The six liability amounts share one rule. Each name and accessor pair is checked against
        // 0 to double.MaxValue, so only negative, NaN or infinite amounts are flagged.
        foreach (var field in new (string Name, Func<SandPLiabilityLineInput, double?> Value)[]
        {
            ("NetPremium", x => x.NetPremium),
            ("NetReserves", x => x.NetReserves),
            ("NetAmountAtRisk", x => x.NetAmountAtRisk),
            ("Claims", x => x.Claims),
            ("ClaimReserves", x => x.ClaimReserves),
            ("ReinsuranceRecoverable", x => x.ReinsuranceRecoverable),
        })
        {
            CheckNumber(diagnostics, "Liabilities", field.Name, sandP.Liabilities, x => x.LiabilityId, field.Value, 0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");
        }

        // ReserveConfidence is a fraction, so 0.75 means 75% and passes, while 75 is flagged.
        CheckNumber(diagnostics, "Liabilities", "ReserveConfidence", sandP.Liabilities, x => x.LiabilityId, x => x.ReserveConfidence, 0, 1, "between 0% and 100%", "The value is applied as entered.");
        CheckNumber(diagnostics, "Liabilities", "LongevityCategory", sandP.Liabilities, x => x.LiabilityId, x => x.LongevityCategory, 1, 3, "a whole number 1 to 3 (Table 27)", "The value is not used and the default applies.");
        CheckNumber(diagnostics, "Liabilities", "OtherLifeCategory", sandP.Liabilities, x => x.LiabilityId, x => x.OtherLifeCategory, 1, 3, "a whole number 1 to 3 (Table 28)", "The value is not used and the default applies.");
    }

    /// <summary>
    /// Blank settings are fine here. Each setting is warned about only when it has text that cannot
    /// be used.
    /// </summary>
    private static void CheckSettings(WorkbookImportDiagnostics diagnostics, SandPSettingsInput settings)
    {
        // The value is trimmed first, so text made only of spaces counts as blank, and the message
        // quotes the trimmed text.
        var insurer = (settings.InsurerType ?? string.Empty).Trim();
        if (insurer.Length > 0 && SandPItemCatalog.NormalizeInsurerType(insurer).Length == 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "InsurerType", $"InsurerType '{insurer}' is not recognised, so the calculation uses the default (inferred from the liabilities).", "Use " + string.Join(", ", SandPItemCatalog.InsurerTypes) + ", or leave it blank.");
        }

        var domicile = (settings.Domicile ?? string.Empty).Trim();
        // Domicile is accepted when SandPCountries.Code resolves it to a non-empty code, the same
        // test as KnownCountry.
        if (domicile.Length > 0 && SandPCountries.Code(domicile).Length == 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Domicile", $"Domicile '{domicile}' is not a country, so the calculation uses the country of the reporting currency.", "Enter the country's name or ISO code (United Kingdom, GB), or leave it blank.");
        }

        var currency = (settings.YieldStressCurrency ?? string.Empty).Trim();
        // Only the form of the code is checked, not whether the currency exists: "GB" fails on
        // length and "US1" fails on the digit, but "XYZ" passes.
        if (currency.Length > 0 && (currency.Length != 3 || !currency.All(char.IsLetter)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "YieldStressCurrency", $"YieldStressCurrency '{currency}' is not a three-letter currency code.", "Enter the currency whose yield stress applies to the capital segment (GBP), or leave it blank.");
        }
    }

    /// <summary>
    /// Checks the named items of the S&amp;P tab: unknown names, negative amounts, and the lever,
    /// stress-direction and flag items whose values are restricted.
    /// </summary>
    private static void CheckItems(WorkbookImportDiagnostics diagnostics, SandPInputs sandP)
    {
        // An item name is unrecognised when the catalog lookup returns null. Such names are listed
        // once, case-insensitively, through Ids.
        var unrecognised = sandP.Items.Keys.Where(k => SandPItemCatalog.Item(k) is null).ToList();
        if (unrecognised.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items", Count(unrecognised.Count) + " item(s) are not S&P items and are not used: " + Ids(unrecognised) + ".", "Use the item names of the S&P tab (" + string.Join(", ", SandPItemCatalog.Items.Select(x => x.Key)) + ").");
        }

        // The loop goes through the catalog keys and skips SignedItems, which may be negative. A
        // blank item makes the "is < 0" pattern false, so blanks are never flagged.
        var negative = SandPItemCatalog.Items.Select(x => x.Key).Where(k => !SandPItemCatalog.SignedItems.Contains(k) && sandP.Item(k) is < 0).ToList();
        if (negative.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items", string.Join(", ", negative) + " cannot be negative; the calculation reads " + (negative.Count == 1 ? "it" : "them") + " as 0.", "Enter zero or more (the deductions of Table 1 are entered as positive amounts).");
        }

        foreach (var key in SandPItemCatalog.Step4Items)
        {
            // A lever must be −1, 0 or 1 within a tolerance of 1e-9. For example, 0.5 is flagged
            // for being part of a category, 2 for being out of range, and 1.0000000001 passes.
            if (sandP.Item(key) is { } lever && (lever < -1 || lever > 1 || Math.Abs(lever - Math.Round(lever)) > 1e-9))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key, $"{key} {lever.ToString("G", Inv)} moves the rating inputs by more than one category or by part of one; the calculation rounds it within −1 to 1.", "Enter −1, 0 or 1.");
            }
        }

        // Breaching the regulatory minimum and an onerous concentration stress take two unit values
        // each (the direction of the respective stress); a relieving adjustment is a 1 or it is
        // nothing.
        foreach (var key in SandPItemCatalog.OnerousStressItems)
        {
            // The test is on the absolute value, so 1 and −1 pass, while 0, 0.5 and 2 are flagged.
            // A blank item skips the check.
            if (sandP.Item(key) is { } tested && Math.Abs(Math.Abs(tested) - 1) > 1e-9)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key, $"{key} is {tested.ToString("G", Inv)}: it is 1 (the up stress is the most onerous) or −1 (the down stress).", "Enter 1 or −1, or leave it blank.");
            }
        }

        foreach (var key in SandPItemCatalog.FlagItems)
        {
            // Flags must equal exactly 0 or 1, with no tolerance, so 0.999 is flagged.
            if (sandP.Item(key) is { } flag && flag != 0 && flag != 1)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key, $"{key} is {flag.ToString("G", Inv)}: it is 1 or 0.", "Enter 1 or 0, or leave it blank.");
            }
        }

        // This is only a note because the calculation floors the value itself. The "0.##" format
        // shows 0.333 as "0.33".
        if (sandP.Item("DurationMismatch") is { } mismatch && mismatch < 0.5)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "DurationMismatch", $"DurationMismatch is {mismatch.ToString("0.##", Inv)} years: step 1 of chart 5 floors the mismatch at 0.5 years, so the calculation uses 0.5.", "Enter the company-specific duration mismatch in years (0.5 or more).");
        }

        // A zero or negative UsdRate is warned about here, and CheckCurrency then ignores it
        // because it looks only for a positive UsdRate.
        if (sandP.Item("UsdRate") is { } rate && rate <= 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "UsdRate", "UsdRate must be above zero; it is not used.", "Enter the units of the reporting currency per US dollar.");
        }
    }

    /// <summary>
    /// Returns early when there are no rows, so an empty section produces no messages.
    /// </summary>
    private static void CheckEconomicRiskGroups(WorkbookImportDiagnostics diagnostics, SandPInputs sandP)
    {
        if (sandP.EconomicRiskGroups.Count == 0)
        {
            return;
        }

        // A row counts as unreadable when its Country text resolves to no code. The raw text is
        // shown in the message.
        var unreadable = sandP.EconomicRiskGroups.Where(x => SandPCountries.Code(x.Country).Length == 0).Select(x => x.Country).ToList();
        if (unreadable.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Economic Risk Groups", Count(unreadable.Count) + " row(s) name no country and are not used: " + Ids(unreadable) + ".", "Enter the country's name or ISO code.");
        }

        // Each offending row is shown as "Country (Group)", so the same country with two bad
        // groups appears twice.
        var outOfRange = sandP.EconomicRiskGroups.Where(x => x.Group is < 1 or > 10).Select(x => $"{x.Country} ({x.Group})").ToList();
        if (outOfRange.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Economic Risk Groups", $"The economic risk group is a whole number 1 to 10; it is not on {Count(outOfRange.Count)} row(s), which are not used: {Ids(outOfRange)}.", "Enter the BICRA economic risk group 1 (lowest risk) to 10.");
        }

        // Rows are grouped by resolved country code, so two spellings of the same country collide
        // when both resolve to one code. Rows whose country is unreadable are left out here.
        var repeated = sandP.EconomicRiskGroups
            .Where(x => SandPCountries.Code(x.Country) is { Length: > 0 })
            .GroupBy(x => SandPCountries.Code(x.Country), StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (repeated.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Economic Risk Groups", "Countries " + Ids(repeated) + " appear more than once: the last row is used.", "Keep one row per country.");
        }
    }

    /// <summary>
    /// Checks the S&amp;P factor overrides: incomplete rows, repeated keys, keys without an S&amp;P
    /// prefix, and finally the Reason rule shared with other tabs.
    /// </summary>
    private static void CheckOverrides(WorkbookImportDiagnostics diagnostics, SandPInputs sandP)
    {
        if (sandP.FactorOverrides.Count == 0)
        {
            return;
        }

        // An override with a blank key or a NaN or infinite Factor is counted once, even if both
        // are wrong.
        var missing = sandP.FactorOverrides.Count(x => string.IsNullOrWhiteSpace(x.FactorKey) || !double.IsFinite(x.Factor));
        if (missing > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides", Count(missing) + " factor override(s) have no FactorKey or no finite Factor and are not used.", "Give each override a FactorKey, a Factor and a Reason.");
        }

        // The key names a factor, so the key space is the one the overrides of Regulatory
        // parameters use: a key the S&P model does not compose replaces nothing.
        var keys = sandP.FactorOverrides.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey)).Select(x => x.FactorKey.Trim()).ToList();
        // Keys are compared after trimming and ignoring case, so "Credit.X" and "credit.x " are
        // treated as one key. The first spelling is reported.
        var repeated = keys.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (repeated.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides", "Factor override(s) " + Ids(repeated) + " appear more than once: the last one is used.", "Keep one override per factor key.");
        }

        // Only the prefix is tested, so a key with a valid prefix but an unknown remainder is not
        // reported here.
        var unknown = keys.Where(k => !FactorKeyPrefixes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides", $"{Ids(unknown)} {(unknown.Count == 1 ? "is not an S&P factor key" : "are not S&P factor keys")}, so {(unknown.Count == 1 ? "it replaces" : "they replace")} nothing.", "S&P factor keys start with " + string.Join(", ", FactorKeyPrefixes) + " — see the S&P Factors sheet or the Regulatory parameters page.");
        }

        // The Reason check is delegated to shared workbook rules and reported under this tab's
        // name.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, Tab, sandP.FactorOverrides);
    }

    /// <summary>
    /// Runs only with the model on. It explains which defaults the classifier falls back on and
    /// flags blocks whose charge will be zero or computed from a fallback.
    /// </summary>
    private static void CheckBusiness(WorkbookImportDiagnostics diagnostics, RunModel run, SandPInputs sandP, SandPSettingsInput settings)
    {
        // The context is built once from the run and passed to every Classify call below. It
        // supplies the inferred insurer type and domicile used in the messages.
        var context = SandPClassifier.Context(run);
        // This test is applied to the raw setting, so an InsurerType that CheckSettings already
        // warned about as unrecognised also leads to this note.
        if (SandPItemCatalog.NormalizeInsurerType(settings.InsurerType).Length == 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "InsurerType", $"InsurerType is blank: the S&P capital model uses {context.InsurerType} from the liabilities.", "Set InsurerType to " + string.Join(", ", SandPItemCatalog.InsurerTypes) + " on the S&P tab.");
        }

        if (SandPCountries.Code(settings.Domicile).Length == 0)
        {
            // This is a note when the reporting currency gives a domicile, and a warning when it
            // gives none, because the latter case falls back to 'CCC' ratings and the highest
            // yield stress.
            diagnostics.Add(context.Domicile.Length > 0 ? WorkbookIssueSeverity.Information : WorkbookIssueSeverity.Warning, Tab, "Domicile",
                context.Domicile.Length > 0
                    ? $"Domicile is blank: the S&P capital model takes {context.Domicile}, the country of the reporting currency {run.ReportingCurrency}, for the economic risk group of holdings without an issuer country, the life market, the duration mismatch group and the regime whose ratio flags the risk of breaching the regulatory minimum."
                    : $"Domicile is blank and {run.ReportingCurrency} names no country: unrated holdings without a country are rated 'CCC' (step 5) and the capital segment takes the highest yield stress.",
                "Set Domicile on the S&P tab (the country's name or ISO code).");
        }

        // The lines keyed by their row Id, the first row of an Id winning.
        var lines = (sandP.Liabilities ?? []).Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId))
            .GroupBy(x => x.LiabilityId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A liability with no SP_ row gets a null line from GetValueOrDefault, and Classify
        // receives that null line.
        var classified = run.Liabilities.Select(l => (Liability: l, Line: lines.GetValueOrDefault(l.Id), Profile: SandPClassifier.Classify(run, context, l, lines.GetValueOrDefault(l.Id))))
            .ToList();

        // The insurer type decides the business when a block says nothing.
        var byDefault = classified.Where(x => x.Profile.BusinessSource.StartsWith("The insurer type", StringComparison.Ordinal)).Select(x => x.Liability.Id).ToList();
        if (byDefault.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation, $"Nothing on {Count(byDefault.Count)} liability row(s) says whether the block is life or non-life business, so the insurer type decides: {Ids(byDefault)}.", "Set SP_Business (or SP_Line or SP_LifeRisk) on the Liabilities tab.");
        }

        var nonLife = classified.Where(x => x.Profile.Business == "Non-life").ToList();
        // The SP_Line check applies only when the S&P tab has no non-life lines of its own.
        if (sandP.NonLifeLines.Count == 0)
        {
            // A row is reported when it has SP_Line text but the classifier took its line from
            // somewhere other than SP_Line, meaning the text matched no line of the block's
            // region.
            var region = nonLife.Where(x => !string.IsNullOrWhiteSpace(x.Line?.Line) && !x.Profile.LineSource.StartsWith("Liabilities tab, SP_Line", StringComparison.Ordinal)).Select(x => $"{x.Liability.Id} ('{x.Line!.Line!.Trim()}', {x.Profile.Region})").ToList();
            if (region.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", "SP_Line", $"SP_Line is not a line of the block's region in Tables 18-19 on {Count(region.Count)} row(s), so the line is inferred from the class and name: {Ids(region)}.", "Use the line's name as the Factors used page lists it for the region (General liability, Motor vehicle liability …), or set SP_Region.");
            }
        }

        // "!(NetAmountAtRisk > 0)" is true for null, zero, negative and NaN, so all of these count
        // as having no amount at risk.
        var expected = classified.Where(x => x.Profile.Business == "Life" && x.Profile.LifeRisk is "Mortality" or "Critical illness" && !(x.Profile.NetAmountAtRisk > 0)).Select(x => x.Liability.Id).ToList();
        if (expected.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", "SP_NetAmountAtRisk", $"{Count(expected.Count)} mortality or critical illness block(s) have no net amount at risk, so Tables 21-24 charge nothing for them: {Ids(expected)}.", "Enter SP_NetAmountAtRisk, or the policy count and the guaranteed benefit per policy of the block.");
        }

        // A block is reported when it has no SP_ReinsurerRating and either a positive
        // SP_ReinsuranceRecoverable or reinsurance on its insurance terms, as IsReinsured tests. A
        // missing line counts as having no rating.
        var discounted = classified.Where(x => string.IsNullOrWhiteSpace(x.Line?.ReinsurerRating) && (x.Line?.ReinsuranceRecoverable > 0 || IsReinsured(x.Liability.InsuranceTerms))).Select(x => x.Liability.Id).ToList();
        if (discounted.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SP_ReinsurerRating", $"{Count(discounted.Count)} reinsured block(s) give no SP_ReinsurerRating, so the recoverables are charged at the rating of the reinsurer's credit quality step on the block's insurance terms (step 3 of chart 4, Table 9): {Ids(discounted)}.", "Enter SP_ReinsurerRating (the reinsurers' S&P rating) where it differs.");
        }
    }

    private static void CheckCurrency(WorkbookImportDiagnostics diagnostics, RunModel run, SandPInputs sandP)
    {
        // The dollar tiers of Tables 21-25 (the net amount at risk, the disability premiums) need
        // UsdRate or a USD exchange rate unless the reporting currency is USD.
        if (sandP.Item("UsdRate") is > 0 || run.ReportingCurrency.Equals("USD", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Lookup failures and missing rates end in the same check below: the three caught
        // exception types become NaN.
        double rate;
        try
        {
            rate = FxConverter.Rate(run, "USD", run.ReportingCurrency);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            rate = double.NaN;
        }

        // A rate is usable only when it is finite and positive. NaN, infinity, zero and negative
        // rates all raise the same warning.
        if (!double.IsFinite(rate) || rate <= 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Setup", "FX rates", $"There is no USD exchange rate, so the dollar tiers of Tables 21-25 (the net amount at risk and the disability premiums) are applied to the {run.ReportingCurrency} amounts.", "Add a USD rate to the FX rates on the Setup tab, or enter UsdRate on the S&P tab.");
        }
    }

    /// <summary>
    /// A block counts as reinsured only when its ceded share is positive and the treaty type is one
    /// of the four exact, case-sensitive names. Any other type, blank included, counts as not
    /// reinsured.
    /// </summary>
    private static bool IsReinsured(InsuranceLiabilityTermsInput? terms) => terms is not null && terms.CededShare > 0
        && terms.ReinsuranceTreatyType is "Quota share" or "Surplus" or "Facultative / other" or "Longevity reinsurance / swap";

    private static void ReportStale(WorkbookImportDiagnostics diagnostics, string what, IEnumerable<string> ids, HashSet<string> known, string table)
    {
        // The Ids are not trimmed, so an Id with a trailing space matches no position and is
        // reported as stale.
        var stale = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (stale.Count > 0)
        {
            // The article follows the first letter of "what", giving "an asset" but "a liability"
            // and "a trade".
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation, $"SP_ values on {Count(stale.Count)} row(s) do not match {(what.StartsWith('a') ? "an" : "a")} {what} Id and are not used: {Ids(stale)}.", "Check the Id of the row; the values apply to the position with the same Id.");
        }
    }

    private static void ReportDuplicates(WorkbookImportDiagnostics diagnostics, IEnumerable<string?> ids, string table)
    {
        // Blank Ids are skipped and the others are trimmed before grouping. This matches how
        // CheckBusiness keys its lines, where the first row of an Id wins, as the message says.
        var repeated = ids.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim())
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (repeated.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation, $"SP_ values are given more than once for {Count(repeated.Count)} Id(s): {Ids(repeated)}. Only the first set is used.", "Keep one set of SP_ values for each position.");
        }
    }

    private static void CheckKnownText<T>(WorkbookImportDiagnostics diagnostics, string table, string field, IEnumerable<T> rows, Func<T, string> id, Func<T, string?> value, Func<string, bool> known, string allowed)
    {
        // Blank values are skipped, so only text that the predicate rejects is reported, shown as
        // "Id ('text')".
        var unknown = rows.Where(x => !string.IsNullOrWhiteSpace(value(x)) && !known(value(x)!))
            .Select(x => $"{id(x)} ('{(value(x) ?? string.Empty).Trim()}')").ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SP_" + field, $"{"SP_"}{field} is not a recognised value on {Count(unknown.Count)} row(s), so the default applies: {Ids(unknown)}.", "Use one of: " + allowed + ".");
        }
    }

    /// <summary>
    /// A null value is passed to the parser as an empty string, and the parsed rating is discarded,
    /// so only the success of the parse counts.
    /// </summary>
    internal static bool KnownRating(string v) { SandPRating _; return SandPFactors.TryParseRating(v ?? string.Empty, out _); }
    /// <summary>
    /// Any text that SandPCountries.Code resolves to a non-empty code is a known country.
    /// </summary>
    internal static bool KnownCountry(string v) => SandPCountries.Code(v).Length > 0;

    private static void CheckNumber<T>(WorkbookImportDiagnostics diagnostics, string table, string field, IEnumerable<T> rows, Func<T, string> id, Func<T, double?> value, double minimum, double maximum, string rule, string consequence)
    {
        // Blank values are skipped and both bounds are inclusive. With Tenor bounds of 0 to 200,
        // 200 passes, while 200.5, −0.1 and NaN are flagged.
        var outOfRange = rows.Where(x => value(x) is { } v && (!double.IsFinite(v) || v < minimum || v > maximum)).Select(id).ToList();
        if (outOfRange.Count > 0)
        {
            // The consequence sentence is appended as given, and the hint repeats the rule: "Enter
            // zero or more years."
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SP_" + field, $"{"SP_"}{field} must be {rule}; it is not on {Count(outOfRange.Count)} row(s): {Ids(outOfRange)}. {consequence}", "Enter " + rule + ".");
        }
    }
}
