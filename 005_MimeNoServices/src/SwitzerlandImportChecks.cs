/*
 * Checks the Swiss SST inputs of an imported run and adds findings to the shared import
 * diagnostics. Each finding has a severity, a tab, a location, a message and a hint. Check is the
 * single entry point. It first notes typed SST inputs when the overlay is off, then always runs
 * the row, settings, item, override and table checks. The business, currency and curve checks run
 * only when the overlay is on. No check changes the run; each compares it with the engine's
 * catalog, classifier and factor definitions, so the findings accept exactly what those accept.
 */
using System.Globalization;

using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The Switzerland SST checks of the import. The SST inputs come from the SST tab, and the ALVIRIO tabs
/// feed it through the classifier. The filled workbook is checked against the engine's own
/// definitions, so a broken SST setup is reported with the other import issues.
/// </summary>
internal static class SwitzerlandImportChecks
{
    /// <summary>
    /// Invariant culture keeps the numbers and percentages in messages the same on every machine
    /// culture, e.g. 1234 always prints as "1,234".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// An override key counts as an SST factor key when it starts with one of these prefixes,
    /// compared without case. A key such as "market.X" passes and "X" does not. The same list is
    /// printed in the hint of the unknown-key finding.
    /// </summary>
    private static readonly string[] FactorKeyPrefixes =
    {
        "Market.", "Credit.", "Life.", "Health.", "NonLife.", "Mvm.", "Efr.", "RunOff.", "Aggregation."
    };

    /// <summary>
    /// Location tab for findings on the SST tab itself; findings about other tabs name their own
    /// tab instead.
    /// </summary>
    private const string Tab = "SST";
    /// <summary>
    /// Location given to the id-mismatch and duplicate findings, which concern the SST_ columns as
    /// a group rather than one column.
    /// </summary>
    private const string ColumnsLocation = "SST_ columns";

    /// <summary>
    /// Formats a count with group separators for messages, e.g. 12345 becomes "12,345".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", Inv);

    /// <summary>
    /// Turns ids or labels into a short list for a message, showing at most ten distinct entries.
    /// </summary>
    private static string Ids(IEnumerable<string> ids)
    {
        // Removes duplicates without regard to case and keeps the first spelling seen, so "A1" and
        // "a1" show once as "A1".
        var list = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // With twelve distinct ids, the ten first are joined and ", …" is appended; with ten or
        // fewer nothing is appended, and an empty input gives an empty string.
        return string.Join(", ", list.Take(10)) + (list.Count > 10 ? ", …" : string.Empty);
    }

    /// <summary>
    /// Runs every SST import check against the run. The order only matters for the early return:
    /// the last two checks need the overlay switched on.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A missing SST section or settings block is replaced by a new, empty instance, so every
        // check below can read its collections and fields without null tests.
        var sst = run.Sst ?? new SstInputs();
        var settings = sst.Settings ?? new SstSettingsInput();
        // The overlay counts as on only when RegulatoryCalculations exists and its SwissSst flag
        // is true; a null block counts as off.
        var overlayOn = run.RegulatoryCalculations is { SwissSst: true };
        // Sums the rows of the seven typed SST sections. The SST_ columns of the other tabs are
        // not counted here, so they alone never trigger the note below.
        var typed = sst.Items.Count + sst.FactorOverrides.Count + sst.NonLifeLines.Count + sst.Scenarios.Count
            + sst.BaselExposures.Count + sst.Profiles.Count + sst.NonLifeDistribution.Count;
        if (!overlayOn && typed > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Selection",
                Count(typed) + " SST tab input(s) were imported, but the Swiss SST overlay is switched off.",
                "Set CalculateSST to TRUE on the SST tab or tick Swiss SST on the Overview page to calculate it.");
        }

        // These five checks run whether the overlay is on or off, so bad values are reported even
        // before the SST is switched on.
        CheckRows(diagnostics, run, sst);
        CheckSettings(diagnostics, settings);
        CheckItems(diagnostics, sst);
        CheckOverrides(diagnostics, sst);
        CheckTables(diagnostics, sst, settings);
        // The business and currency checks compare the inputs with what a calculation would do, so
        // they are skipped when no SST is calculated.
        if (!overlayOn) return;
        CheckBusiness(diagnostics, run, sst, settings);
        CheckCurrencyAndCurves(diagnostics, run, settings);
    }

    /// <summary>The SST_ columns of the ALVIRIO tabs reach the engine through the classifier: the Id is
    /// the whole link. A value pointing at an unknown Id belongs to no position and is
    /// silently ignored — every other SST lever would still look right in the SST Summary.</summary>
    private static void CheckRows(WorkbookImportDiagnostics diagnostics, RunModel run, SstInputs sst)
    {
        // Builds case-insensitive sets of the position Ids, one per tab. Derivatives and
        // securities financing transactions share the Trades set because both are matched by
        // TradeId.
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var nonLifeIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lifeIds = run.OtherLiabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var tradeIds = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each call reports the SST_ rows whose Id is absent from the matching position set. The
        // article, table name and location are passed in for the message.
        UnknownIds("asset", sst.Assets.Select(x => x.AssetId), assetIds, "Assets");
        UnknownIds("liability", sst.Liabilities.Select(x => x.LiabilityId), nonLifeIds, "Liabilities");
        UnknownIds("other liability", sst.OtherLiabilities.Select(x => x.LiabilityId), lifeIds, "Other Liabilities");
        UnknownIds("trade", sst.Trades.Select(x => x.TradeId), tradeIds, "Trades");

        // Each call reports Ids that carry SST_ values more than once on the same tab.
        DuplicateIds(sst.Assets.Select(x => x.AssetId), "Assets");
        DuplicateIds(sst.Liabilities.Select(x => x.LiabilityId), "Liabilities");
        DuplicateIds(sst.OtherLiabilities.Select(x => x.LiabilityId), "Other Liabilities");
        DuplicateIds(sst.Trades.Select(x => x.TradeId), "Trades");
        // Each CheckText call flags non-blank values that the catalog normalizer does not
        // recognise, and lists the catalog's accepted values in the hint. The normalizers return
        // an empty string for an unknown value.
        CheckText("Assets", "Treatment", sst.Assets, x => x.AssetId, x => x.Treatment, v => SstItemCatalog.NormalizeAssetTreatment(v).Length > 0,
            string.Join("; ", SstItemCatalog.AssetTreatments));
        CheckText("Assets", "Label", sst.Assets, x => x.AssetId, x => x.Label, v => SstItemCatalog.NormalizeAssetLabel(v).Length > 0,
            string.Join("; ", SstItemCatalog.AssetLabels));
        CheckText("Assets", "SpreadClass", sst.Assets, x => x.AssetId, x => x.SpreadClass, v => SstItemCatalog.NormalizeSpreadClass(v).Length > 0,
            string.Join("; ", SstItemCatalog.SpreadClasses));
        // Currency has no normalizer: the value is trimmed and upper-cased, then looked up in the
        // catalog list, so " chf " is accepted as "CHF".
        CheckText("Assets", "RowCurrency", sst.Assets, x => x.AssetId, x => x.RowCurrency, v => SstItemCatalog.Currencies.Contains((v ?? string.Empty).Trim().ToUpperInvariant()),
            string.Join("; ", SstItemCatalog.Currencies));
        CheckText("Assets", "EfrClass", sst.Assets, x => x.AssetId, x => x.EfrClass, v => SstItemCatalog.NormalizeEfrClass(v).Length > 0,
            string.Join("; ", SstItemCatalog.EfrClasses));
        CheckText("Assets", "CreditModel", sst.Assets, x => x.AssetId, x => x.CreditModel, v => SstItemCatalog.NormalizeCreditModel(v).Length > 0,
            string.Join("; ", SstItemCatalog.CreditModels));
        // Rating columns accept what NormalizeRatingClass maps to a class above zero. The hint
        // text describes both the numbered classes and agency ratings.
        CheckText("Assets", "RatingClass", sst.Assets, x => x.AssetId, x => x.RatingClass, IsRating,
            "a rating class 1 (AAA) … 8 (CC–C) or an agency rating (AA-, Baa2)");
        CheckText("Assets", "MortgageClass", sst.Assets, x => x.AssetId, x => x.MortgageClass, v => SstItemCatalog.NormalizeMortgageClass(v).Length > 0,
            string.Join("; ", SstItemCatalog.MortgageClasses));
        CheckText("Liabilities", "Business", sst.Liabilities, x => x.LiabilityId, x => x.Business, v => SstItemCatalog.NormalizeBusiness(v).Length > 0,
            string.Join("; ", SstItemCatalog.Businesses));
        CheckText("Liabilities", "Line", sst.Liabilities, x => x.LiabilityId, x => x.Line, v => SstItemCatalog.NormalizeNonLifeLine(v).Length > 0,
            string.Join("; ", SstItemCatalog.NonLifeLines));
        CheckText("Liabilities", "Country", sst.Liabilities, x => x.LiabilityId, x => x.Country, v => SstItemCatalog.NormalizeCountry(v).Length > 0,
            string.Join(" or ", SstItemCatalog.Countries));
        CheckText("Liabilities", "ReinsurerRatingClass", sst.Liabilities, x => x.LiabilityId, x => x.ReinsurerRatingClass, IsRating,
            "a rating class 1 (AAA) … 8 (CC–C) or an agency rating (AA-, Baa2)");
        CheckText("Other Liabilities", "BalanceSheetLine", sst.OtherLiabilities, x => x.LiabilityId, x => x.BalanceSheetLine, v => SstItemCatalog.NormalizeBalanceSheetLine(v).Length > 0,
            string.Join("; ", SstItemCatalog.BalanceSheetLines));
        // Other Liabilities reuse the trade-treatment normalizer but reject its "Forward" result.
        // A value that normalizes to Forward is therefore reported as unrecognised here, even
        // though it is valid on Trades.
        CheckText("Other Liabilities", "Treatment", sst.OtherLiabilities, x => x.LiabilityId, x => x.Treatment, v =>
        {
            var normalized = SstItemCatalog.NormalizeTradeTreatment(v);
            return normalized.Length > 0 && normalized != "Forward";
        }, string.Join(" or ", SstItemCatalog.OtherLiabilityTreatments));
        CheckText("Trades", "Treatment", sst.Trades, x => x.TradeId, x => x.Treatment, v => SstItemCatalog.NormalizeTradeTreatment(v).Length > 0,
            string.Join("; ", SstItemCatalog.TradeTreatments));
        CheckText("Trades", "CounterpartyRatingClass", sst.Trades, x => x.TradeId, x => x.CounterpartyRatingClass, IsRating,
            "a rating class 1 (AAA) … 8 (CC–C) or an agency rating (AA-, Baa2)");
        // Percent inputs are checked as fractions, with inclusive bounds: a loan-to-value of 5
        // (500%) passes, 5.2 fails. A risk weight of 12.5 (1250%) passes, 13 fails. Collateral has
        // no practical upper bound, so only negative or non-finite amounts fail.
        CheckNumber("Assets", "LoanToValue", sst.Assets, x => x.AssetId, x => x.LoanToValue, 0, 5, "a loan-to-value from 0% to 500%");
        CheckNumber("Assets", "RiskWeight", sst.Assets, x => x.AssetId, x => x.RiskWeight, 0, 12.5, "a risk weight from 0% to 1250%");
        CheckNumber("Trades", "RiskWeight", sst.Trades, x => x.TradeId, x => x.RiskWeight, 0, 12.5, "a risk weight from 0% to 1250%");
        CheckNumber("Trades", "Collateral", sst.Trades, x => x.TradeId, x => x.Collateral, 0, double.MaxValue, "an amount of zero or more");

        // Mortgage class and loan-to-value feed the Basel credit method: under another credit
        // model the calculation ignores them.
        var inertMortgageIds = sst.Assets
            .Where(x => (SstItemCatalog.NormalizeMortgageClass(x.MortgageClass).Length > 0 || x.LoanToValue.HasValue)
                && SstItemCatalog.NormalizeCreditModel(x.CreditModel) is { Length: > 0 } model && model != "Basel")
            .Select(x => x.AssetId)
            .ToList();
        // Only rows whose credit model is recognised and not Basel are listed; a blank or
        // unrecognised credit model is not flagged here.
        if (inertMortgageIds.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", "SST_MortgageClass", $"SST_MortgageClass and SST_LoanToValue set the Basel risk weight of a mortgage: they are not used on {Count(inertMortgageIds.Count)} row(s) whose SST_CreditModel is not Basel: {Ids(inertMortgageIds)}.", "Set SST_CreditModel to Basel (or leave it blank for a mortgage), or clear the mortgage columns.");
        }

        // Local helper that reads diagnostics from the enclosing method.
        void UnknownIds(string what, IEnumerable<string> ids, HashSet<string> known, string table)
        {
            // Each unknown Id is listed once, without regard to case, so a repeated mismatch
            // counts as one row in the message.
            var unknown = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (unknown.Count > 0)
            {
                // "an" is chosen when the kind starts with 'a' or 'o', giving "an asset" and "an
                // other liability" but "a liability" and "a trade".
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation, $"SST_ values on {Count(unknown.Count)} row(s) do not match {(what.StartsWith('a') || what.StartsWith('o') ? "an" : "a")} {what} Id and are not used: {Ids(unknown)}.", "Check the Id of the row; the values apply to the position with the same Id.");
            }
        }

        // Blank Ids are ignored. Ids are trimmed before grouping, so "A1" and " a1 " count as the
        // same Id; the group key is the first trimmed spelling.
        void DuplicateIds(IEnumerable<string> ids, string table)
        {
            var repeated = ids
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .GroupBy(x => x.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (repeated.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation, $"SST_ values are given more than once for {Count(repeated.Count)} Id(s): {Ids(repeated)}. Only the first set is used.", "Keep one set of SST_ values for each position.");
            }
        }

        // Generic over the row type so that one helper serves all four tabs. Id and value come
        // from selectors, and known decides whether a value is accepted.
        void CheckText<T>(string table, string field, IEnumerable<T> rows, Func<T, string> id, Func<T, string> value, Func<string, bool> known, string allowed)
        {
            // Blank and null values are skipped, which leaves the default in place without a
            // warning. Each offending row is listed as its Id followed by the quoted, trimmed
            // value.
            var wrong = rows
                .Where(x => !string.IsNullOrWhiteSpace(value(x)) && !known(value(x)))
                .Select(x => id(x) + " ('" + (value(x) ?? string.Empty).Trim() + "')")
                .ToList();
            if (wrong.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SST_" + field, $"SST_{field} is not a recognised value on {Count(wrong.Count)} row(s), so the default applies: {Ids(wrong)}.", "Use one of: " + allowed + ".");
            }
        }

        // Like CheckText, but for optional numbers with inclusive bounds.
        void CheckNumber<T>(string table, string field, IEnumerable<T> rows, Func<T, string> id, Func<T, double?> value, double minimum, double maximum, string rule)
        {
            // A null value is not checked. NaN and infinities fail through double.IsFinite,
            // because they would pass the range comparisons.
            var wrong = rows
                .Where(x => value(x) is { } v && (!double.IsFinite(v) || v < minimum || v > maximum))
                .Select(id)
                .ToList();
            if (wrong.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, "SST_" + field, $"SST_{field} must be {rule}; it is not on {Count(wrong.Count)} row(s): {Ids(wrong)}.", "Enter " + rule + ".");
            }
        }

        // A rating is recognised when NormalizeRatingClass returns a class above zero, so a result
        // of zero means unknown.
        static bool IsRating(string v) => SstItemCatalog.NormalizeRatingClass(v) > 0;
    }

    /// <summary>
    /// Checks the scalar settings of the SST tab. Text settings left blank are accepted because the
    /// calculation then uses its default.
    /// </summary>
    private static void CheckSettings(WorkbookImportDiagnostics diagnostics, SstSettingsInput settings)
    {
        CheckSetting("Branch", settings.Branch, SstItemCatalog.NormalizeBranch, string.Join(", ", SstItemCatalog.Branches),
            "the business with the largest best estimate");
        CheckSetting("NonLifeMode", settings.NonLifeMode, SstItemCatalog.NormalizeNonLifeMode, string.Join(", ", SstItemCatalog.NonLifeModes),
            "Standard model");
        CheckSetting("NonLifeBasis", settings.NonLifeBasis, SstItemCatalog.NormalizeNonLifeBasis, string.Join(" or ", SstItemCatalog.NonLifeBases),
            "Net");
        // The raw trimmed currency is kept for the message, and the upper-cased copy is used for
        // the lookup, so "eur" is accepted.
        var currency = (settings.SstCurrency ?? string.Empty).Trim();
        var requested = currency.ToUpperInvariant();
        if (requested.Length > 0 && !SstItemCatalog.SstCurrencies.Contains(requested))
        {
            // This is an Error rather than a Warning because no default replaces an unknown
            // SstCurrency. A blank currency is not reported here; CheckCurrencyAndCurves resolves
            // it.
            diagnostics.Add(WorkbookIssueSeverity.Error, Tab, "SstCurrency", $"SstCurrency '{currency}' is not an SST currency, so the SST cannot be calculated.", "Use " + string.Join(", ", SstItemCatalog.SstCurrencies) + ", or leave it blank (the reporting currency when it is one of them, else CHF).");
        }

        // The calculation rounds a count that is not a multiple of 100 from 1,000 to 10,000,000.
        foreach (var (name, count) in new[] { ("Simulations", settings.Simulations), ("ScenarioSimulations", settings.ScenarioSimulations) })
        {
            // The valid range and step come from SstRunOptions.IsValidCount, so the check follows
            // the engine's own rule. The message states the rule the engine applies.
            if (!SstRunOptions.IsValidCount(count))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, name, $"{name} {count.ToString("N0", Inv)} is not a whole number from 1,000 to 10,000,000 and a multiple of 100: the calculation rounds it.", "Enter a multiple of 100 from 1,000 to 10,000,000 (FINMA recommends 1,000,000 simulations).");
            }
        }

        // The comparison is only reported when Simulations is itself valid; otherwise the warning
        // above already covers the setting.
        if (settings.ScenarioSimulations > settings.Simulations && SstRunOptions.IsValidCount(settings.Simulations))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "ScenarioSimulations", $"ScenarioSimulations ({settings.ScenarioSimulations.ToString("N0", Inv)}) is larger than Simulations ({settings.Simulations.ToString("N0", Inv)}): each sensitivity scenario and projected date runs more simulations than the opening result.", "ScenarioSimulations is meant to be the smaller count that keeps the sensitivity suite and the projection quick.");
        }

        // A setting passes when it is blank or its normalizer returns a non-empty result. The
        // blank argument names the default quoted in the message.
        void CheckSetting(string name, string value, Func<string, string> normalize, string allowed, string blank)
        {
            if (string.IsNullOrWhiteSpace(value) || normalize(value).Length > 0) return;
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, name, $"{name} '{value.Trim()}' is not recognised, so the calculation uses the default ({blank}).", "Use " + allowed + ", or leave it blank.");
        }
    }

    /// <summary>
    /// Checks the named numeric items of the SST tab against the item catalog, the signed-item list
    /// and the ranges of a few special items.
    /// </summary>
    private static void CheckItems(WorkbookImportDiagnostics diagnostics, SstInputs sst)
    {
        // Keys for which SstItemCatalog.Item returns null are not catalog items. The hint lists
        // every catalog item name.
        var unknown = sst.Items.Keys.Where(k => SstItemCatalog.Item(k) == null).ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items", Count(unknown.Count) + " item(s) are not SST items and are not used: " + Ids(unknown) + ".", "Use the item names of the SST tab (" + string.Join(", ", SstItemCatalog.Items.Select(x => x.Key)) + ").");
        }

        // Only known items are tested for sign, so an unknown key is reported once, above, and not
        // again here. Null values fail the "< 0" pattern, and the signed list is compared without
        // case.
        var negative = sst.Items
            .Where(x => x.Value is < 0 && SstItemCatalog.Item(x.Key) != null && !SstItemCatalog.SignedItems.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
            .Select(x => x.Key)
            .ToList();
        if (negative.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items", string.Join(", ", negative) + " cannot be negative.", "Enter deductions, capital and MVM amounts as zero or more; changes in RTK (LifeAddition…, HealthAsEffect, HealthKtgEffect) are signed.");
        }

        foreach (var key in new[] { "HealthAsProbability", "HealthKtgProbability" })
        {
            // Probabilities must lie in [0, 1). A value of 1 or above is flagged, e.g. 1 or 50
            // entered as a percentage, and so is any negative value.
            if (sst.Item(key) is { } p && (p < 0 || p >= 1))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key, $"{key} {p.ToString("P2", Inv)} is not a probability from 0% to below 100%.", "Enter the scenario probability (0.5% or 0.005).");
            }
        }

        foreach (var key in new[] { "HealthAsEffect", "HealthKtgEffect" })
        {
            // A positive health effect is reported as Information because the message states that
            // the value is set to 0, not rejected.
            if (sst.Item(key) is { } effect && effect > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, key, $"{key} is a gain ({effect.ToString("N0", Inv)}): the health scenarios enter only when adverse (Kranken §5.3), so it is set to 0.", "Enter the effect on the RTK as a negative amount (a loss).");
            }
        }

        // Life additions are the change in RTK under the factor's shock: a positive value is a gain.
        var positiveAdditions = SstItemCatalog.Items.Select(x => x.Key)
            .Where(k => k.StartsWith("LifeAddition", StringComparison.Ordinal) && sst.Item(k) is > 0)
            .ToList();
        if (positiveAdditions.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Life additions", string.Join(", ", positiveAdditions) + " " + (positiveAdditions.Count == 1 ? "is" : "are") + " positive: a life addition is the change in RTK under the factor's shock, so a positive value is a gain.", "Check the sign: losses are negative (template Life!E7:E15).");
        }

        // Catches a ratio typed as a percentage number. For example, 0.018 shows as "1.8%" and is
        // flagged, while 1.8 (180%) is not. Zero and negative values are not reported.
        if (sst.Item("ExpectedSstRatio") is { } ratio && ratio > 0 && ratio < 0.2)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "ExpectedSstRatio", "ExpectedSstRatio is " + ratio.ToString("P1", Inv) + ": the SST ratio is entered as a decimal (180% is 1.8).", "Check the value (it is only compared with the result).");
        }
    }

    /// <summary>
    /// Checks the factor override rows, then hands them to the shared reason check.
    /// </summary>
    private static void CheckOverrides(WorkbookImportDiagnostics diagnostics, SstInputs sst)
    {
        // With no overrides there is nothing to report, including the reason check.
        if (sst.FactorOverrides.Count == 0) return;

        // Counts the rows lacking a key or having a NaN or infinite Factor; these are reported as
        // a count only, because there may be no key to name.
        var blank = sst.FactorOverrides.Count(x => string.IsNullOrWhiteSpace(x.FactorKey) || !double.IsFinite(x.Factor));
        if (blank > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides", Count(blank) + " factor override(s) have no FactorKey or no finite Factor and are not used.", "Give each override a FactorKey, a Factor and a Reason.");
        }

        // Duplicates are found among the non-blank keys, trimmed and compared without case, so
        // "Market.A" and " market.a " count as one repeated key.
        var keys = sst.FactorOverrides.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey)).Select(x => x.FactorKey.Trim()).ToList();
        var repeated = keys.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (repeated.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides", "Factor override(s) " + Ids(repeated) + " appear more than once: the last one is used.", "Keep one override per factor key.");
        }

        // Keys are tested against the prefix list without case. The list is not deduplicated, so a
        // key entered twice is counted twice, while Ids shows it once.
        var unknown = keys.Where(k => !FactorKeyPrefixes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknown.Count > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Factor Overrides",
                $"{Ids(unknown)} {(unknown.Count == 1 ? "is not an SST factor key" : "are not SST factor keys")}, so {(unknown.Count == 1 ? "it replaces" : "they replace")} nothing.",
                "SST factor keys start with " + string.Join(", ", FactorKeyPrefixes) + " — see the SST Factors sheet or the Regulatory parameters page.");
        }

        // Reason rules shared with the other regimes' override tables run last, on the same rows.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, Tab, sst.FactorOverrides);
    }

    /// <summary>Rows of the SST tables that the run cannot use as typed: Non-life lines on a line the
    /// standard model does not know or with an unknown large-loss threshold, scenarios with a gain
    /// or without a probability, Basel exposures with neither a position class nor a risk weight,
    /// and a non-life distribution that does not fit the chosen non-life mode.</summary>
    private static void CheckTables(WorkbookImportDiagnostics diagnostics, SstInputs sst, SstSettingsInput settings)
    {
        // A row whose line name does not normalize to a standard-model line is reported by its raw
        // name.
        var unknownLines = sst.NonLifeLines
            .Where(x => SstItemCatalog.NormalizeNonLifeLine(x.Line).Length == 0)
            .Select(x => x.Line)
            .ToList();
        if (unknownLines.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Non-life lines", Count(unknownLines.Count) + " Non-life lines row(s) name no line of the standard model and are not used: " + Ids(unknownLines) + ".", "Use one of: " + string.Join("; ", SstItemCatalog.NonLifeLines) + ".");
        }

        // A threshold is accepted when it lies within 1e-9 of one of SstFactors.Thresholds. This
        // absorbs floating-point noise, e.g. 0.5000000000001 passes. A blank threshold is not
        // checked.
        var badThresholds = sst.NonLifeLines
            .Where(x => x.Threshold is { } t && !SstFactors.Thresholds.Any(v => Math.Abs(v - t) < 1e-9))
            .Select(x => x.Line)
            .ToList();
        if (badThresholds.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Non-life lines", "The large-loss threshold of " + Ids(badThresholds) + " is not 0.5, 1, 2 or 5 (Mio. CHF): 1 is used.", "Enter 0.5, 1, 2 or 5.");
        }

        // A Pareto α of 2 or less has no finite variance: the capital then rides on the seed unless
        // a LargeLossCap bounds the losses.
        if (settings.LargeLosses)
        {
            // Only rows with an entered α of at most 2 and no cap are listed. A blank frequency is
            // read as 1, so only an explicit frequency of zero or less exempts a row. The
            // null-forgiving Value is safe because the filter already requires an α.
            var heavyTail = sst.NonLifeLines
                .Where(x => x.LargeLossAlpha is <= 2 && x.LargeLossCap == null && (x.LargeLossFrequency ?? 1) > 0)
                .Select(x => x.Line + " (α " + x.LargeLossAlpha!.Value.ToString("0.##", Inv) + ")")
                .ToList();
            if (heavyTail.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Non-life lines", Count(heavyTail.Count) + " line(s) have a Pareto large-loss α of 2 or less and no LargeLossCap: the single large losses have no finite variance, so the target capital can move a lot with the seed: " + Ids(heavyTail) + ".", "Enter LargeLossCap (the largest loss the line can produce, e.g. the PML or the reinsurance limit), or check α.");
            }
        }

        // Own scenarios with a gain are a Warning, since the message says they are not aggregated.
        // Regulator scenarios with a gain, below, are only Information.
        var negativeScenarios = sst.Scenarios
            .Where(x => x.Effect is > 0 && IsOwnScenario(x.Label))
            .Select(x => x.Label)
            .ToList();
        if (negativeScenarios.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Scenarios", Count(negativeScenarios.Count) + " own scenario(s) have a positive effect (a gain) and are not aggregated (Szenarien §4): " + Ids(negativeScenarios) + ".", "Enter the effect on the RTK as a negative amount (a loss).");
        }

        var positiveFinma = sst.Scenarios
            .Where(x => x.Effect is > 0 && !IsOwnScenario(x.Label))
            .Select(x => x.Label)
            .ToList();
        if (positiveFinma.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Scenarios", Count(positiveFinma.Count) + " FINMA scenario(s) have a positive effect (a gain): " + Ids(positiveFinma) + ".", "Check the sign: the effect on the RTK of an adverse scenario is negative.");
        }

        // Only own scenarios with a loss lack a default probability; a regulator scenario takes
        // the standard probability, as the hint says. A null Effect fails the "< 0" test, so rows
        // without an effect are left to the next check.
        var unweighted = sst.Scenarios
            .Where(x => x.Effect < 0 && x.Probability == null && IsOwnScenario(x.Label))
            .Select(x => x.Label)
            .ToList();
        if (unweighted.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Scenarios", Count(unweighted.Count) + " own scenario(s) have no probability and are not aggregated: " + Ids(unweighted) + ".", "Enter the probability of each own scenario (a FINMA scenario S2.1 … U1.7 takes FINMA's standard probability when blank).");
        }

        // Rows with a probability but no effect are listed regardless of whether they are own or
        // regulator scenarios.
        var unusedProbabilities = sst.Scenarios
            .Where(x => x.Probability != null && x.Effect == null)
            .Select(x => x.Label)
            .ToList();
        if (unusedProbabilities.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Scenarios", Count(unusedProbabilities.Count) + " scenario(s) have a probability but no effect: " + Ids(unusedProbabilities) + ".", "Enter the effect on the RTK, or remove the row.");
        }

        // Exposures without a description are listed as "(no description)", so they still appear
        // in the message.
        var unweighedExposures = sst.BaselExposures
            .Where(x => x.RiskWeight == null && string.IsNullOrWhiteSpace(x.PositionClass))
            .Select(x => string.IsNullOrWhiteSpace(x.Description) ? "(no description)" : x.Description)
            .ToList();
        if (unweighedExposures.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Basel exposures", Count(unweighedExposures.Count) + " Basel exposure(s) have neither a PositionClass nor a RiskWeight: they take the risk weight of other positions (B.6.6, 100%): " + Ids(unweighedExposures) + ".", "Enter the SA-BIZ position class (B.3.x for mortgages) or the risk weight.");
        }

        // The lognormal non-life mode needs both of its parameters.
        var mode = SstItemCatalog.NormalizeNonLifeMode(settings.NonLifeMode);
        // The Lognormal mode is an Error when either parameter is missing, because the calculation
        // then has no distribution to draw from.
        if (mode == "Lognormal" && (sst.Item("NonLifeMu") is null || sst.Item("NonLifeSigma") is null))
        {
            diagnostics.Add(WorkbookIssueSeverity.Error, Tab, "NonLifeMode", "NonLifeMode is Lognormal but the NonLifeMu and NonLifeSigma items are not both entered, so the SST cannot be calculated.", "Enter NonLifeMu and NonLifeSigma (Non Life!G18:H18), or choose another NonLifeMode.");
        }

        if (mode == "Distribution")
        {
            // Points are sorted by X before the shape checks, so the row order on the tab does not
            // matter.
            var points = sst.NonLifeDistribution.OrderBy(x => x.X).ToList();
            if (points.Count == 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, Tab, "NonLifeMode", "NonLifeMode is Distribution but the Non-life distribution section has no points, so the SST cannot be calculated.", "Enter the points X (change in RTK) and Cdf F(X) of the non-life outcome, or choose another NonLifeMode.");
                // With no points, the shape checks below have nothing to index, and points[^1]
                // would throw, so the method ends here.
                return;
            }

            // Compares each point with the next. The 1e-12 tolerance ignores rounding noise. For
            // example, F = 0.4 at X = 0 followed by F = 0.3 at X = 10 is flagged.
            if (points.Zip(points.Skip(1), (a, b) => (a, b)).Any(p => p.b.Cdf < p.a.Cdf - 1e-12))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Non-life distribution", "The Cdf of the Non-life distribution falls as X rises: a distribution function never decreases.", "Check the points (sorted by X, F(X) from 0 to 1).");
            }

            // The last F(X) must reach 1 within 1e-9. A final value of 0.98 is reported as
            // "98.00%".
            if (points[^1].Cdf < 0.999999999)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Non-life distribution", "The last point of the Non-life distribution has F(X) " + points[^1].Cdf.ToString("P2", Inv) + ": the distribution should reach 100%.", "Add the point where F(X) is 1.");
            }
        }
        else if (sst.NonLifeDistribution.Count > 0)
        {
            // The points are only used in Distribution mode. A blank mode is named "Standard
            // model" in the message.
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Non-life distribution", "The Non-life distribution section has " + Count(sst.NonLifeDistribution.Count) + " point(s) but NonLifeMode is " + (mode.Length == 0 ? "Standard model" : mode) + ": they are not used.", "Set NonLifeMode to Distribution to use them.");
        }

        // A scenario is treated as an own scenario when its label normalizes to nothing or to a
        // "U2." code; every other recognised label counts as a regulator scenario.
        static bool IsOwnScenario(string label)
        {
            var normalized = SstItemCatalog.NormalizeScenarioLabel(label);
            return normalized.Length == 0 || normalized.StartsWith("U2.", StringComparison.Ordinal);
        }
    }

    /// <summary>Gaps between the liabilities and the SST tables that change the result without an
    /// error: a blank Branch, non-life blocks without an identified SST line or a Non-life lines
    /// row, Non-life lines without non-life business, no FINMA scenario effects, and unit-linked
    /// blocks without backing assets.</summary>
    private static void CheckBusiness(WorkbookImportDiagnostics diagnostics, RunModel run, SstInputs sst, SstSettingsInput settings)
    {
        // Looks up each liability's SST_ row by Id, then classifies its business with
        // SstClassifier. The classifier takes the row when there is one, and null otherwise.
        var lines = CanadaCommon.ById(sst.Liabilities, x => x.LiabilityId);
        var blocks = run.Liabilities
            .Select(l => (Liability: l, Input: lines.GetValueOrDefault(l.Id),
                Business: SstClassifier.Business(l, lines.GetValueOrDefault(l.Id)).Item1))
            .ToList();

        // With Branch blank the engine uses the business carrying the largest best estimate; the
        // check states which businesses it chooses from.
        if (SstItemCatalog.NormalizeBranch(settings.Branch).Length == 0 && blocks.Count > 0)
        {
            // Each block's business is reduced to one of three branches: any life business is
            // Life, "Health" is Health, and every other business is Non-life. This list decides
            // the wording of the message.
            var followed = blocks
                .Select(x => SstItemCatalog.IsLifeBusiness(x.Business) ? "Life" : x.Business == "Health" ? "Health" : "Non-life")
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // A single branch among the blocks is named directly. With several branches, all are
            // listed, because the choice depends on best-estimate amounts that this check does not
            // compute.
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Branch", followed.Count == 1
                ? "Branch is blank: the SST uses " + followed[0] + ", the business of the liabilities (the MVM checks and the expected financial result factor follow the branch)."
                : "Branch is blank: the SST uses the business with the largest best estimate of " + string.Join(", ", followed) + " (the MVM checks and the expected financial result factor follow the branch; the SST Summary shows it).",
                "Set Branch to " + string.Join(", ", SstItemCatalog.Branches) + " on the SST tab.");
        }

        var nonLifeBlocks = blocks.Where(x => x.Business == "Non-life").ToList();
        var mode = SstItemCatalog.NormalizeNonLifeMode(settings.NonLifeMode);
        // The line checks apply only when the standard non-life model is used, i.e. a blank mode
        // or "Standard model". Lognormal and Distribution do not use lines.
        if (nonLifeBlocks.Count > 0 && mode is "" or "Standard model")
        {
            // A block is reported as untagged when it has no recognisable SST_Line and the
            // classifier also falls back to "Other (Andere)". A block the classifier maps to a
            // specific line is not reported.
            var untagged = nonLifeBlocks
                .Where(x => SstItemCatalog.NormalizeNonLifeLine(x.Input?.Line).Length == 0
                    && SstClassifier.NonLifeLine(x.Liability, x.Input).Item1 == "Other (Andere)")
                .Select(x => x.Liability.Id)
                .ToList();
            if (untagged.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "SST_Line", Count(untagged.Count) + " non-life block(s) have no identified SST line and are modelled as Other (Andere): " + Ids(untagged) + ".", "Set SST_Line on the Liabilities tab (" + string.Join("; ", SstItemCatalog.NonLifeLines) + ").");
            }

            // Compares the lines the classifier assigns to the blocks with the normalized line
            // names of the Non-life lines section. Each assigned line without a row is reported
            // once.
            var linesUsed = nonLifeBlocks.Select(x => SstClassifier.NonLifeLine(x.Liability, x.Input).Item1).Distinct(StringComparer.Ordinal).ToList();
            var withRows = sst.NonLifeLines.Select(x => SstItemCatalog.NormalizeNonLifeLine(x.Line)).ToHashSet(StringComparer.Ordinal);
            var missing = linesUsed.Where(line => !withRows.Contains(line)).ToList();
            if (missing.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Non-life lines", Count(missing.Count) + " line(s) with non-life liabilities have no Non-life lines row: FINMA's default parameters apply and the premium provisions stand in for the current-year losses: " + Ids(missing) + ".", "Enter the current-year volumes of each line (ExpectedNormalLosses, ClaimCount, premiums, expenses) on the Non-life lines section.");
            }
        }

        // The reverse gap: Non-life lines rows exist but no liability is non-life business. This
        // is also limited to the standard model.
        if (nonLifeBlocks.Count == 0 && sst.NonLifeLines.Count > 0 && mode is "" or "Standard model")
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Non-life lines", "The Non-life lines section has " + Count(sst.NonLifeLines.Count) + " row(s) but no liability block is non-life business: the lines are modelled on their own volumes.", "Check SST_Business on the Liabilities tab, or remove the rows.");
        }

        // Without the FINMA scenario effects no FINMA scenario is aggregated.
        var finma = SstItemCatalog.FinmaScenarios.Select(x => x.Item1).ToHashSet(StringComparer.Ordinal);
        // Labels are matched exactly and case-sensitively against the catalog's scenario codes,
        // without normalization, so only a label spelled exactly as a code counts.
        if (!sst.Scenarios.Any(x => finma.Contains(x.Label)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Scenarios", "No FINMA scenario effect is entered: the target capital has no scenario aggregation (Szenarien; AVO Art. 43 requires the evaluation of the FINMA scenarios).", "Enter the effects of the FINMA scenarios (S2.1 … U1.7) and of the own scenarios on the Scenarios section.");
        }

        // Unit-linked blocks expect their backing assets to be marked on the Assets tab.
        var hasUnitLinked = blocks.Any(x => x.Business == "Life — unit-linked");
        // A single Assets row whose treatment normalizes to unit-linked backing is enough to
        // silence the note, whatever the number of unit-linked blocks.
        var hasBicApproach = sst.Assets.Any(x =>
            SstItemCatalog.NormalizeAssetTreatment(x.Treatment) == "Unit-linked backing");
        if (hasUnitLinked && !hasBicApproach)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", "SST_Treatment", "The run has unit-linked blocks but no Assets row with SST_Treatment 'Unit-linked backing': their backing assets stay in the market risk with the other assets.", "Set SST_Treatment to Unit-linked backing on the assets held for the unit-linked policyholders.");
        }
    }

    private static void CheckCurrencyAndCurves(WorkbookImportDiagnostics diagnostics, RunModel run, SstSettingsInput settings)
    {
        // Works out the calculation currency: the SstCurrency when it is given, otherwise the
        // reporting currency when it is an SST currency, otherwise CHF. For example, reporting
        // "JPY" with SstCurrency blank gives CHF.
        var reporting = (run.ReportingCurrency ?? string.Empty).Trim().ToUpperInvariant();
        var requested = (settings.SstCurrency ?? string.Empty).Trim().ToUpperInvariant();
        var currency = requested.Length > 0
            ? requested
            : SstItemCatalog.SstCurrencies.Contains(reporting) ? reporting : "CHF";
        // Only a blank SstCurrency triggers this note; an explicitly requested currency that
        // differs from the reporting currency is the user's choice.
        if (requested.Length == 0 && currency != reporting)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "SstCurrency", $"The reporting currency {reporting} is not an SST currency, so the SST is calculated in CHF and shown in {reporting}.", "Set SstCurrency to CHF, EUR, USD or GBP on the SST tab.");
        }

        // The amounts are converted from the reporting currency: without a rate the SST cannot be
        // calculated.
        if (currency != reporting && !SstItemCatalog.Currencies.Contains(reporting))
        {
            // Runs only when the calculation currency differs from the reporting currency and the
            // reporting currency is not in the catalog's currency list.
            double rate;
            try
            {
                // FxConverter.Rate may throw when no rate exists. The three exception types caught
                // here are turned into NaN, so every failure reaches the one check below, and any
                // other exception still propagates.
                rate = FxConverter.Rate(run, currency, reporting);
            }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
            {
                rate = double.NaN;
            }

            // NaN, infinite, zero or negative rates all mean there is no usable rate. The finding
            // is an Error placed on the FX rates of the Setup tab, where the rate must be added.
            if (!double.IsFinite(rate) || rate <= 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Error, "Setup", "FX rates", $"There is no {currency} exchange rate to {reporting}, so the SST cannot be calculated.", "Add a " + currency + " rate to the FX rates on the Setup tab.");
            }
        }

        // The engine falls back to FINMA's curves at the calibration date, so ticking Swiss SST for
        // a later valuation date gives a number without any curves of that date.
        if (run.ValuationDate.Date != SstFactors.CalibrationDate
            && !new RegimeCurveSet(run.RegimeCurves).Has(Tab, currency, "RiskFree"))
        {
            // Reached when the valuation date differs from SstFactors.CalibrationDate and
            // RegimeCurves has no curve for the SST regime, the resolved currency and RiskFree.
            // The currency here is the resolved one, so a non-SST reporting currency with
            // SstCurrency blank looks for a CHF curve.
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Curves", $"The valuation date is {run.ValuationDate.ToString("dd MMMM yyyy", Inv)} and there is no SST RiskFree curve for {currency}: the SST uses FINMA's curves and calibration at 31 December 2025.", "Add SST RiskFree rows on the RegimeCurves tab or build them with the Curve builder (method FINMA SST), and override the factors where a later calibration applies.");
        }
    }
}
