/*
 * Checks the imported Hong Kong RBC inputs against the run and records each problem as an
 * Information or Warning finding in the diagnostics collector. Check is the only entry point that
 * runs the checks. The row, settings, item, catastrophe and override checks always run. The
 * business, rules-basis and currency/curve checks run only when the Hong Kong RBC overlay is
 * switched on, because they depend on the resolved company type, rules basis and valuation
 * settings. The Count and Ids helpers format every message, and Ids shows at most ten distinct
 * ids.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Reviews the HK RBC inputs against the run once they are all read (r.8(3), r.15(2)(a), r.17(5),
/// r.33, r.35(7), r.40(2), r.49(2), r.53(2), r.57, r.84(1), r.87, r.88 and Table 11): an item that
/// is not an item of the regime, a value that is not a recognised rating, category or perils, a
/// share or rate outside its range, a transitional arrangement that no longer applies, and a factor
/// override key that is not an HK RBC factor key are reported. Values outside their range are applied
/// clamped, as in the regime; the checks report them because they would otherwise change the capital
/// without a finding.
/// </summary>
internal static partial class HongKongImportChecks
{
    /// <summary>
    /// Sheet name used as the table of most findings. ColumnsLocation is the location for findings
    /// about the HKRBC_ columns on the Assets, Liabilities and Trades tabs.
    /// </summary>
    private const string Tab = "HKRBC";
    private const string ColumnsLocation = "HKRBC_ columns";

    /// <summary>
    /// Numbers in messages are formatted with the invariant culture, so the text does not depend on
    /// the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// CheckOverrides accepts a key if it starts with one of these prefixes, ignoring case. Only
    /// the prefix is tested, so any key beginning with "Market." passes. The same list is shown in
    /// the advice text.
    /// </summary>
    private static readonly string[] FactorKeyPrefixes =
    {
        "Pca.", "Capital.", "Market.", "Life.", "Moce.", "General.", "Counterparty.", "Other.",
        "Operational.", "Transitional."
    };

    /// <summary>
    /// Items entered as positive deductions from Unlimited Tier 1. CheckItems warns when any of
    /// them is negative, because a negative deduction would add to the capital base.
    /// </summary>
    private static readonly string[] DeductionItems =
    {
        "GoodwillIntangibles", "DeferredTaxAssets", "DefinedBenefitSurplus", "OwnCreditGains",
        "SubsidiaryHoldings", "AffiliateHoldings", "OwnTier1Holdings", "EncumberedAssetsExcess",
        "NegativeReservesExcess", "RestrictedCapitalExcess", "NonQualifyingReinsurance", "CryptoAssets"
    };

    /// <summary>
    /// Items the calculation reads as 0 when they are negative, as the CheckItems warning states.
    /// Only entered negative values are reported; blank items are not.
    /// </summary>
    private static readonly string[] NonNegativeItems =
    {
        "MoceRate", "TransitionalMarketRiskReduction", "LifeInsuranceRiskCapital",
        "NaturalCatastropheNetLoss", "ManMadeNonSystemicNetLoss", "ManMadeSystemicNetLoss",
        "OtherCounterpartyExposure", "FutureDiscretionaryBenefits", "MinimumFutureDiscretionaryBenefits",
        "TaxAdjustmentLimit", "LimitedTier1", "Tier2Instruments", "ExpectedSolvencyRatio",
        "MortgageCatastrophePremiumRisk", "MortgageInsuranceRiskCapital",
        "LongTermGrossPremiumPriorYear", "GeneralGrossPremiumPriorYear",
        "MortgageReverseUnsettledRecoveries", "MortgageOffshoreNextYearPremium"
    };

    /// <summary>
    /// CheckRulesBasis compares the date part of the valuation date with this end date. Only dates
    /// strictly after it raise the transitional findings.
    /// </summary>
    private static readonly System.DateTime TransitionalEnd = new(2027, 6, 30);

    /// <summary>
    /// Items that apply only on rules basis 2026. CheckRulesBasis reports them when they are filled
    /// on any other basis.
    /// </summary>
    private static readonly string[] LaterParameterKeys =
    {
        "InfrastructureParameterCreditSpread", "InfrastructureParameterEquity", "PeakZoneScaleDown"
    };

    /// <summary>
    /// The first five checks run even when the overlay is off, so bad inputs are still reported.
    /// The last three are skipped then, because they describe how the capital would be calculated.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A missing HkRbc block or settings block is replaced by an empty instance, so every check
        // below sees empty collections and blank settings instead of null.
        var hk = run.HkRbc ?? new HkRbcInputs();
        var settings = hk.Settings ?? new HkRbcSettingsInput();

        // A null RegulatoryCalculations counts as switched off. The count adds items, factor
        // overrides and catastrophe exposures; for example 3 items, 1 override and 0 exposures
        // give "4". Per-row HKRBC_ values on Assets, Liabilities and Trades are not counted.
        if (run.RegulatoryCalculations?.HongKongRbc != true
            && hk.Items.Count + hk.FactorOverrides.Count + hk.CatastropheExposures.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Selection",
                Count(hk.Items.Count + hk.FactorOverrides.Count + hk.CatastropheExposures.Count)
                + " HKRBC tab input(s) were imported, but the Hong Kong RBC overlay is switched off.",
                "Set CalculateHKRBC to TRUE on the HKRBC tab or tick Hong Kong RBC on the Overview page to calculate it.");
        CheckRows(diagnostics, run, hk);
        CheckSettings(diagnostics, settings);
        CheckItems(diagnostics, hk);
        CheckCatastrophe(diagnostics, hk);
        CheckOverrides(diagnostics, hk);
        // The checks below need the overlay on, because they resolve business, rules basis, tax
        // and currency the way the calculation does.
        if (run.RegulatoryCalculations?.HongKongRbc != true) return;
        CheckBusiness(diagnostics, run, hk, settings);
        CheckRulesBasis(diagnostics, run, hk, settings);
        CheckCurrencyAndCurves(diagnostics, run, hk, settings);
    }

    /// <summary>
    /// Checks the per-position HKRBC_ column values: Ids that match no position, Ids given more
    /// than once, unrecognised text values, numbers out of range, and matching-adjustment stresses
    /// that have no base adjustment.
    /// </summary>
    private static void CheckRows(WorkbookImportDiagnostics diagnostics, RunModel run, HkRbcInputs hk)
    {
        // Position Ids are matched ignoring case, so "a1" on an HKRBC_ row matches asset "A1".
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivatives and securities financing transactions share one Id set, because the Trades
        // tab carries HKRBC_ values for both.
        var tradeIds = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Lists each unmatched Id once, ignoring case. The article follows the first letter of the
        // word: "asset" gives "an asset Id", while "liability" and "trade" give "a".
        void Unknown(string what, IEnumerable<string> ids, HashSet<string> known, string table)
        {
            var unknown = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (unknown.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation,
                    $"HKRBC_ values on {Count(unknown.Count)} row(s) do not match {(what.StartsWith('a') ? "an" : "a")} {what} Id and are not used: {Ids(unknown)}.",
                    "Check the Id of the row; the values apply to the position with the same Id.");
        }

        // Blank Ids are skipped. Ids are trimmed and grouped ignoring case, so "L1" and " l1 "
        // count as the same Id given twice.
        void Duplicated(IEnumerable<string> ids, string table)
        {
            var duplicated = ids.Where(x => !string.IsNullOrWhiteSpace(x)).GroupBy(x => x.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicated.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, ColumnsLocation,
                    $"HKRBC_ values are given more than once for {Count(duplicated.Count)} Id(s): {Ids(duplicated)}. Only the first set is used.",
                    "Keep one set of HKRBC_ values for each position.");
        }

        // The unknown-Id checks run first and the duplicate checks after. Each of the six calls
        // adds at most one finding, for its own tab.
        Unknown("asset", hk.Assets.Select(x => x.AssetId), assetIds, "Assets");
        Unknown("liability", hk.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities");
        Unknown("trade", hk.Trades.Select(x => x.TradeId), tradeIds, "Trades");
        Duplicated(hk.Assets.Select(x => x.AssetId), "Assets");
        Duplicated(hk.Liabilities.Select(x => x.LiabilityId), "Liabilities");
        Duplicated(hk.Trades.Select(x => x.TradeId), "Trades");

        // A text value counts as recognised when the catalog's normaliser returns a non-empty
        // string. The allowed list in the advice is the catalog's own list joined into one string.
        IssueRow("Assets", "Category", hk.Assets, x => x.AssetId, x => x.Category,
            v => HkRbcItemCatalog.NormalizeAssetCategory(v).Length > 0,
            string.Join("; ", HkRbcItemCatalog.AssetCategories), diagnostics);
        // Rating bands are tested with IsKnownBand directly instead of a normaliser, so agency
        // ratings and band numbers are both accepted.
        IssueRow("Assets", "RatingBand", hk.Assets, x => x.AssetId, x => x.RatingBand, HkRbcItemCatalog.IsKnownBand,
            "a band 1 to 7, Unrated or an agency rating (AA-, A2, BBB+)", diagnostics);
        IssueRow("Assets", "Infrastructure", hk.Assets, x => x.AssetId, x => x.Infrastructure,
            v => HkRbcItemCatalog.NormalizeInfrastructure(v).Length > 0,
            string.Join(" or ", HkRbcItemCatalog.InfrastructureCategories), diagnostics);
        IssueRow("Liabilities", "Business", hk.Liabilities, x => x.LiabilityId, x => x.Business,
            v => HkRbcItemCatalog.NormalizeBusiness(v).Length > 0,
            string.Join(" or ", HkRbcItemCatalog.Businesses), diagnostics);
        IssueRow("Liabilities", "Class", hk.Liabilities, x => x.LiabilityId, x => x.Class,
            v => HkRbcItemCatalog.NormalizeLongTermClass(v).Length > 0,
            string.Join("; ", HkRbcItemCatalog.LongTermClasses), diagnostics);
        IssueRow("Liabilities", "Line", hk.Liabilities, x => x.LiabilityId, x => x.Line,
            v => HkRbcItemCatalog.NormalizeLine(v).Length > 0,
            string.Join("; ", HkRbcItemCatalog.GeneralLines), diagnostics);
        IssueRow("Liabilities", "Component", hk.Liabilities, x => x.LiabilityId, x => x.Component,
            v => HkRbcItemCatalog.NormalizeComponent(v).Length > 0,
            string.Join(" or ", HkRbcItemCatalog.Components), diagnostics);
        IssueRow("Liabilities", "MorbidityCategory", hk.Liabilities, x => x.LiabilityId, x => x.MorbidityCategory,
            v => HkRbcItemCatalog.NormalizeMorbidityCategory(v).Length > 0,
            string.Join("; ", HkRbcItemCatalog.MorbidityCategories) + " (or 1 to 4)", diagnostics);
        IssueRow("Liabilities", "ExpenseRegion", hk.Liabilities, x => x.LiabilityId, x => x.ExpenseRegion,
            v => HkRbcItemCatalog.NormalizeExpenseRegion(v).Length > 0,
            string.Join("; ", HkRbcItemCatalog.ExpenseRegions), diagnostics);
        IssueRow("Trades", "CounterpartyBand", hk.Trades, x => x.TradeId, x => x.CounterpartyBand,
            HkRbcItemCatalog.IsKnownBand,
            "a band 1 to 7, Unrated or an agency rating (AA-, A2, BBB+)", diagnostics);
        // Both limits are inclusive. Where the maximum is double.MaxValue, only negative or
        // non-finite values are reported. The consequence text tells the user what the calculation
        // does with each field.
        RangeRow("Assets", "PolicyholderShare", hk.Assets, x => x.AssetId, x => x.PolicyholderShare, 0d, 1d,
            "between 0% and 100%", "The calculation keeps it within 0% to 100%.", diagnostics);
        RangeRow("Assets", "FdbAbsorption", hk.Assets, x => x.AssetId, x => x.FdbAbsorption, 0d, 1d,
            "between 0% and 100%", "The calculation keeps it within 0% to 100%.", diagnostics);
        RangeRow("Assets", "Duration", hk.Assets, x => x.AssetId, x => x.Duration, 0d, double.MaxValue,
            "zero or more years", "The duration of the shared valuation is used instead.", diagnostics);
        RangeRow("Liabilities", "FdbAbsorption", hk.Liabilities, x => x.LiabilityId, x => x.FdbAbsorption, 0d, 1d,
            "between 0% and 100%", "The calculation keeps it within 0% to 100%.", diagnostics);
        RangeRow("Liabilities", "Moce", hk.Liabilities, x => x.LiabilityId, x => x.Moce, 0d, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        RangeRow("Liabilities", "NetPremium", hk.Liabilities, x => x.LiabilityId, x => x.NetPremium, 0d, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        RangeRow("Liabilities", "GrossPremium12m", hk.Liabilities, x => x.LiabilityId, x => x.GrossPremium12m, 0d, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        RangeRow("Liabilities", "AverageLiability", hk.Liabilities, x => x.LiabilityId, x => x.AverageLiability, 0d, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);
        // The four matching-adjustment rates and the base rate are bounded to 0..1 so that a rate
        // typed in basis points stands out. For example, 50 meant as 0.5% is reported, yet it is
        // still applied as entered.
        RangeRow("Liabilities", "MatchingAdjustment", hk.Liabilities, x => x.LiabilityId, x => x.MatchingAdjustment, 0d, 1d,
            "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.", diagnostics);
        RangeRow("Liabilities", "MaInterestUp", hk.Liabilities, x => x.LiabilityId, x => x.MaInterestUp, 0d, 1d,
            "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.", diagnostics);
        RangeRow("Liabilities", "MaInterestDown", hk.Liabilities, x => x.LiabilityId, x => x.MaInterestDown, 0d, 1d,
            "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.", diagnostics);
        RangeRow("Liabilities", "MaSpreadStress", hk.Liabilities, x => x.LiabilityId, x => x.MaSpreadStress, 0d, 1d,
            "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.", diagnostics);
        RangeRow("Liabilities", "MaEquityStress", hk.Liabilities, x => x.LiabilityId, x => x.MaEquityStress, 0d, 1d,
            "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.", diagnostics);
        RangeRow("Trades", "Collateral", hk.Trades, x => x.TradeId, x => x.Collateral, 0d, double.MaxValue,
            "an amount of zero or more", "A negative amount is read as 0.", diagnostics);

        // Selects liabilities that have any of the four recalculated matching-adjustment values
        // but no base HKRBC_MatchingAdjustment. The base is then taken as 0, so this is reported
        // as Information.
        var withoutLine = hk.Liabilities.Where(l => l.MaInterestUp.HasValue || l.MaInterestDown.HasValue
            || l.MaSpreadStress.HasValue || l.MaEquityStress.HasValue)
            .Where(l => l.MatchingAdjustment is null).Select(l => l.LiabilityId).ToList();
        if (withoutLine.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation,
                Count(withoutLine.Count)
                + " liability row(s) have a recalculated matching adjustment (HKRBC_MaInterestUp, HKRBC_MaInterestDown, HKRBC_MaSpreadStress or HKRBC_MaEquityStress) but no HKRBC_MatchingAdjustment, so the base adjustment is taken as 0: "
                + Ids(withoutLine) + ".",
                "Enter the base matching adjustment of the block in HKRBC_MatchingAdjustment.");
    }

    /// <summary>
    /// Reports rows whose value is filled but not recognised by the known predicate. Blank values
    /// are skipped, because the default applies to them anyway. Each row is listed as its Id
    /// followed by the trimmed value; a liability L7 with Class "Term" shows as "L7 ('Term')". The
    /// location is the column name with the HKRBC_ prefix.
    /// </summary>
    private static void IssueRow<T>(string table, string field, IEnumerable<T> rows, Func<T, string> id,
        Func<T, string> value, Func<string, bool> known, string allowed, WorkbookImportDiagnostics diagnostics)
    {
        var issues = rows.Where(x => !string.IsNullOrWhiteSpace(value(x)) && !known(value(x)))
            .Select(x => id(x) + " ('" + (value(x) ?? string.Empty).Trim() + "')").ToList();
        if (issues.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "HKRBC_" + field,
                $"HKRBC_{field} is not a recognised value on {Count(issues.Count)} row(s), so the default applies: {Ids(issues)}.",
                "Use one of: " + allowed + ".");
    }

    /// <summary>
    /// Null values are skipped. NaN and infinite values are always reported, whatever the bounds.
    /// Both bounds are inclusive, so for a 0..1 field 1.0 passes and 1.2 is reported.
    /// </summary>
    private static void RangeRow<T>(string table, string field, IEnumerable<T> rows, Func<T, string> id,
        Func<T, double?> value, double minimum, double maximum, string rule, string consequence,
        WorkbookImportDiagnostics diagnostics)
    {
        var outside = rows.Where(x => value(x) is { } v && (!double.IsFinite(v) || v < minimum || v > maximum))
            .Select(id).ToList();
        if (outside.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "HKRBC_" + field,
                $"HKRBC_{field} must be {rule}; it is not on {Count(outside.Count)} row(s): {Ids(outside)}. {consequence}",
                "Enter " + rule + ".");
    }

    /// <summary>
    /// Checks the four choice settings and the form of HomeCurrency. A blank choice is accepted,
    /// because the calculation then uses the default named in the message.
    /// </summary>
    private static void CheckSettings(WorkbookImportDiagnostics diagnostics, HkRbcSettingsInput settings)
    {
        void Enum(string name, string value, Func<string, string> normalize, string allowed, string blank)
        {
            // A value passes if it is blank or if the normaliser maps it to a non-empty result.
            // Only a filled, unrecognised value gives a warning.
            if (string.IsNullOrWhiteSpace(value) || normalize(value).Length > 0) return;
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, name,
                $"{name} '{value.Trim()}' is not recognised, so the calculation uses the default ({blank}).",
                $"Use {allowed}, or leave it blank.");
        }

        Enum("CompanyType", settings.CompanyType, HkRbcItemCatalog.NormalizeCompanyType,
            string.Join(", ", HkRbcItemCatalog.CompanyTypes), "inferred from the liabilities");
        Enum("RulesBasis", settings.RulesBasis, HkRbcItemCatalog.NormalizeRulesBasis, "2024 or 2026", "by the valuation date");
        Enum("CreditSpreadMethod", settings.CreditSpreadMethod, HkRbcItemCatalog.NormalizeCreditSpreadMethod,
            string.Join(" or ", HkRbcItemCatalog.CreditSpreadMethods), "Revaluation");
        Enum("CurrentEstimateBasis", settings.CurrentEstimateBasis, HkRbcItemCatalog.NormalizeCurrentEstimateBasis,
            string.Join(" or ", HkRbcItemCatalog.CurrentEstimateBases), "Shared valuation");

        // Only the form of the code is checked here: three letters after trimming. "HK$" fails on
        // the symbol and "HKDD" fails on length. Whether the code is HKD is checked later, and
        // only when the overlay is on.
        var home = (settings.HomeCurrency ?? string.Empty).Trim();
        if (home.Length > 0 && (home.Length != 3 || !home.All(char.IsLetter)))
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "HomeCurrency",
                $"HomeCurrency '{home}' is not a three-letter currency code.", "Enter HKD (the currency of the capital base).");
    }

    /// <summary>
    /// Checks the named items of the HKRBC tab: unknown names, negative deductions, negative
    /// amounts, invalid bands, the transitional flag, the two future discretionary benefit values,
    /// and rates outside 0..1.
    /// </summary>
    private static void CheckItems(WorkbookImportDiagnostics diagnostics, HkRbcInputs hk)
    {
        // Item names are looked up in the catalog. The advice lists every catalog item key,
        // however many there are.
        var unknown = hk.Items.Keys.Where(k => HkRbcItemCatalog.Item(k) is null).ToList();
        if (unknown.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items",
                Count(unknown.Count) + " item(s) are not HK RBC items and are not used: " + Ids(unknown) + ".",
                $"Use the item names of the HKRBC tab ({string.Join(", ", HkRbcItemCatalog.Items.Select(x => x.Key))}).");

        // The pattern "is < 0" does not match an item that was not entered, so only entered
        // negative values are listed.
        var deductions = DeductionItems.Where(k => hk.Item(k) is < 0).ToList();
        if (deductions.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items",
                string.Join(", ", deductions) + " " + (deductions.Count == 1 ? "is" : "are")
                + " negative: a deduction from Unlimited Tier 1 is entered as a positive amount, so a negative one adds to the capital base.",
                "Enter the deductions as positive amounts (r.8(3)); signed adjustments go in OtherUt1Adjustments.");

        var negative = NonNegativeItems.Where(k => hk.Item(k) is < 0).ToList();
        if (negative.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Items",
                string.Join(", ", negative) + " cannot be negative; the calculation reads " + (negative.Count == 1 ? "it" : "them") + " as 0.",
                "Enter zero or more.");

        // A band must be a whole number from 1 to 7, within 1e-9. 3 passes, while 3.5, 0 and 8 are
        // reported and the unrated default applies.
        foreach (var key in new[] { "ReinsurerBand", "OtherCounterpartyBand" })
        {
            var band = hk.Item(key);
            if (band.HasValue && (band.Value < 1d || band.Value > 7d || Math.Abs(band.Value - Math.Round(band.Value)) > 1e-9))
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key,
                    $"{key} {band.Value.ToString("G", Inv)} is not a credit rating band 1 to 7, so the default applies (unrated).",
                    "Enter a band 1, 2, 3, 4, 5, 6 or 7.");
        }

        // Values within 1e-9 of 0 or 1 pass. Any other value is read against 0.5: 0.7 is reported
        // as read as 1 (approved), and 0.3 or a negative value as read as 0.
        var arrangement = hk.Item("TransitionalArrangement");
        if (arrangement.HasValue && Math.Abs(arrangement.Value) > 1e-9 && Math.Abs(arrangement.Value - 1d) > 1e-9)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "TransitionalArrangement",
                $"TransitionalArrangement {arrangement.Value.ToString("G", Inv)} is not 0 or 1; the calculation reads {(arrangement.Value >= 0.5 ? "it as 1 (approved)" : "it as 0")}.",
                "Enter 1 when the IA has approved the transitional arrangement of r.88, else 0 or blank.");

        // Reported only when both values are entered and the minimum exceeds the total. The cap on
        // loss absorbing capacity is then 0.
        var mfdb = hk.Item("MinimumFutureDiscretionaryBenefits");
        var fdb = hk.Item("FutureDiscretionaryBenefits");
        if (mfdb.HasValue && fdb.HasValue && mfdb.Value > fdb.Value)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "MinimumFutureDiscretionaryBenefits",
                "MinimumFutureDiscretionaryBenefits is above FutureDiscretionaryBenefits: the cap on the loss absorbing capacity is 0 (r.43(5)).",
                "Check the two present values (both net of reinsurance, on the base assumptions).");

        // Both rates are checked against 0..1 and shown with one decimal; 1.25 appears as
        // "125.0%". EffectiveTaxRate is also compared with the tax-rate cap in CheckRulesBasis,
        // but only when the overlay is on.
        foreach (var key in new[] { "EffectiveTaxRate", "PeakZoneScaleDown" })
        {
            var rate = hk.Item(key);
            if (rate.HasValue && (rate.Value < 0d || rate.Value > 1d))
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, key,
                    $"{key} {rate.Value.ToString("P1", Inv)} is outside 0% to 100%; the calculation keeps it within that range.",
                    "Enter a rate between 0% and 100%.");
        }
    }

    /// <summary>
    /// Each catastrophe row is normalised once and numbered by its position from 1, so findings can
    /// name rows that have no Id.
    /// </summary>
    private static void CheckCatastrophe(WorkbookImportDiagnostics diagnostics, HkRbcInputs hk)
    {
        if (hk.CatastropheExposures.Count == 0) return;
        var rows = hk.CatastropheExposures.Select((x, i) => (n: i + 1, x, Region: HkRbcItemCatalog.NormalizeRegion(x.Region),
            Peril: HkRbcItemCatalog.NormalizePeril(x.Peril), Basis: HkRbcItemCatalog.NormalizeCatastropheBasis(x.Basis))).ToList();

        // A row with any of region, peril or basis unrecognised is left out of the calculation.
        // The message shows the raw text of the first ten such rows, while the count covers all of
        // them.
        var undefined = rows.Where(x => x.Region.Length == 0 || x.Peril.Length == 0 || x.Basis.Length == 0)
            .Select(x => $"row {x.n} ({x.x.Region} / {x.x.Peril} / {x.x.Basis})").ToList();
        if (undefined.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Catastrophe Exposures",
                Count(undefined.Count) + " catastrophe exposure(s) have a region, peril or basis that is not recognised and are left out: "
                + string.Join("; ", undefined.Take(10)) + ".",
                $"Regions: {string.Join(", ", HkRbcItemCatalog.CatastropheRegions)}. Perils: {string.Join(", ", HkRbcItemCatalog.Perils)}. Bases: {string.Join(", ", HkRbcItemCatalog.CatastropheBases)}.");

        // Only fully recognised rows are tested for a Table 11 factor. A recognised combination
        // with no factor gives no loss, so it is reported as Information.
        var matched = rows.Where(x => x.Region.Length > 0 && x.Peril.Length > 0 && x.Basis.Length > 0).ToList();
        var noFactor = matched.Where(x => !HkRbcItemCatalog.HasCatastropheFactor(x.Region, x.Peril))
            .Select(x => $"{x.Region} {x.Peril.ToLowerInvariant()}").ToList();
        if (noFactor.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Catastrophe Exposures",
                $"Table 11 has no factor for {Ids(noFactor)}: {(noFactor.Count == 1 ? "that row gives" : "those rows give")} no natural catastrophe loss.",
                "Check the region and peril; Table 11 has no earthquake factor for Hong Kong, Macao or South Korea and no windstorm factor for Indonesia.");

        // This test covers every row, including unrecognised ones. An Exposure that is NaN or
        // infinite is listed together with negative amounts, and a blank Recoveries value passes.
        var negative = rows.Where(x => x.x.Exposure < 0d || x.x.Recoveries is < 0d || !double.IsFinite(x.x.Exposure))
            .Select(x => $"row {x.n}").ToList();
        if (negative.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Catastrophe Exposures",
                "Exposure and Recoveries cannot be negative (" + string.Join(", ", negative.Take(10)) + "); the calculation reads a negative amount as 0.",
                "Enter zero or more.");

        // Rows are grouped on their normalised region, peril and basis. Different spellings that
        // normalise to the same combination therefore count as duplicates, and their losses are
        // added together.
        var duplicated = matched.GroupBy(x => (x.Region, x.Peril, x.Basis)).Where(g => g.Count() > 1)
            .Select(g => $"{g.Key.Region} {g.Key.Peril.ToLowerInvariant()} ({g.Key.Basis.ToLowerInvariant()})").ToList();
        if (duplicated.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Catastrophe Exposures",
                Ids(duplicated) + " " + (duplicated.Count == 1 ? "appears" : "appear")
                + " on more than one row: the net losses of the same region are added together.",
                "Keep one row per region, peril and basis unless the exposures are meant to be added.");

        // An entered NaturalCatastropheNetLoss replaces the exposure rows. This note is reached
        // only when at least one exposure row exists, because of the early return above.
        if (hk.Item("NaturalCatastropheNetLoss") is not null)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "NaturalCatastropheNetLoss",
                "NaturalCatastropheNetLoss is entered, so it replaces the Catastrophe Exposures section (the exposures are not used).",
                "Leave NaturalCatastropheNetLoss blank to use the r.68 factor-based approach on the exposures.");
    }

    /// <summary>
    /// Checks factor overrides in four passes: rows without a key or a finite factor, keys repeated
    /// ignoring case, keys without a known prefix, and then the reason checks delegated to
    /// FactorOverrideWorkbookRules.
    /// </summary>
    private static void CheckOverrides(WorkbookImportDiagnostics diagnostics, HkRbcInputs hk)
    {
        if (hk.FactorOverrides.Count == 0) return;
        // A row with a key but a non-finite Factor counts as incomplete here, and it is still
        // included in the duplicate and prefix checks below.
        var incomplete = hk.FactorOverrides.Count(x => string.IsNullOrWhiteSpace(x.FactorKey) || !double.IsFinite(x.Factor));
        if (incomplete > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                Count(incomplete) + " factor override(s) have no FactorKey or no finite Factor and are not used.",
                "Give each override a FactorKey, a Factor and a Reason.");

        // Keys are trimmed before grouping, so "Market.X" and " market.x" are counted as the same
        // key.
        var keys = hk.FactorOverrides.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey)).Select(x => x.FactorKey.Trim()).ToList();
        var duplicated = keys.GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicated.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                "Factor override(s) " + Ids(duplicated) + " appear more than once: the last one is used.",
                "Keep one override per factor key.");

        // A key is unknown when it starts with none of the FactorKeyPrefixes. Such an override
        // replaces no factor.
        var unknown = keys.Where(k => !FactorKeyPrefixes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknown.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Factor Overrides",
                $"{Ids(unknown)} {(unknown.Count == 1 ? "is not an HK RBC factor key" : "are not HK RBC factor keys")}, so {(unknown.Count == 1 ? "it replaces" : "they replace")} nothing.",
                "HK RBC factor keys start with " + string.Join(", ", FactorKeyPrefixes) + " — see the HKRBC Factors sheet or the Regulatory parameters page.");

        // The reason checks receive the same sheet name and the full override list, including
        // incomplete rows.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, Tab, hk.FactorOverrides);
    }

    /// <summary>
    /// Resolves each liability's business, class and line as the calculation does (r.78–r.81) and
    /// reports what rests on a default: the company type taken from the liabilities, business
    /// taken from the company type, long-term blocks the life stresses cannot project, general
    /// blocks without a line, and a company type the rows contradict.
    /// </summary>
    private static void CheckBusiness(WorkbookImportDiagnostics diagnostics, RunModel run, HkRbcInputs hk, HkRbcSettingsInput settings)
    {
        // HK liability rows are looked up by Id. The company type is empty when CompanyType is
        // blank or not recognised; the first pass below then resolves rows as long-term.
        var lines = CanadaCommon.ById(hk.Liabilities, x => x.LiabilityId);
        var company = HkRbcItemCatalog.NormalizeCompanyType(settings.CompanyType);
        // Blank rows are resolved as long-term first and again as general only if the liabilities
        // make the company a general insurer, as the calculation does.
        var profiled = run.Liabilities.Select(l => (Liability: l, Row: lines.GetValueOrDefault(l.Id),
            Profile: HkRbcClassifier.ResolveLiability(l, lines.GetValueOrDefault(l.Id), company.Length > 0 ? company : HkRbcItemCatalog.LongTerm))).ToList();
        // With no company type, the type is inferred only from rows whose business came from their
        // own columns. Both kinds give Composite, only general gives General, and anything else
        // gives LongTerm, including the case where no row is classified. For example, one
        // long-term row and one general row give Composite.
        var type = company;
        if (type.Length == 0)
        {
            var classified = profiled.Where(x => !x.Profile.BusinessFromCompanyType).ToList();
            bool longTerm = classified.Any(x => x.Profile.Business == HkRbcItemCatalog.LongTerm);
            bool general = classified.Any(x => x.Profile.Business == HkRbcItemCatalog.General);
            type = longTerm && general ? HkRbcItemCatalog.Composite : general ? HkRbcItemCatalog.General : HkRbcItemCatalog.LongTerm;
            // Rows that took their business from the company type were resolved as long-term in
            // the first pass. When the inferred type is General they are resolved again, so they
            // become general blocks as in the calculation.
            if (type == HkRbcItemCatalog.General)
                profiled = profiled.Select(x => (x.Liability, x.Row,
                    x.Profile.BusinessFromCompanyType ? HkRbcClassifier.ResolveLiability(x.Liability, x.Row, type) : x.Profile)).ToList();
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Company type",
                "CompanyType is blank: HK RBC uses " + type + " from the liabilities.",
                "Set CompanyType to " + string.Join(", ", HkRbcItemCatalog.CompanyTypes) + " on the HKRBC tab.");
        }

        // Rows whose business still comes from the company type have nothing in their own columns
        // to place them, so each one is listed.
        var fromCompany = profiled.Where(x => x.Profile.BusinessFromCompanyType).Select(x => x.Liability.Id).ToList();
        if (fromCompany.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", ColumnsLocation,
                $"Nothing on {Count(fromCompany.Count)} liability row(s) says whether the block is long-term or general business, so the company type decides: {Ids(fromCompany)}.",
                "Set HKRBC_Business (or HKRBC_Class or HKRBC_Line) on the Liabilities tab.");

        // Blocks are split by their resolved business. Both lists feed the checks below, and
        // Composite rows fall into whichever business they resolved to.
        var longTermBlocks = profiled.Where(x => x.Profile.Business == HkRbcItemCatalog.LongTerm).ToList();
        var generalBlocks = profiled.Where(x => x.Profile.Business == HkRbcItemCatalog.General).ToList();
        // An entered LifeInsuranceRiskCapital replaces the measurement per block.
        if (hk.Item("LifeInsuranceRiskCapital") is null)
        {
            // A long-term block whose model kind is None has no insurance component terms, so its
            // life risk is not measured. This is only reported when LifeInsuranceRiskCapital is
            // not entered, because an entered value replaces the measurement per block.
            var unmodelled = longTermBlocks.Where(x => HkRbcClassifier.ModelKind(x.Liability, x.Profile.Class) == LicatModelKind.None)
                .Select(x => x.Liability.Id).ToList();
            if (unmodelled.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "Life insurance risk",
                    $"{Count(unmodelled.Count)} long-term block(s) have no insurance component terms, so their life insurance risk (r.25–r.59) is not measured: {Ids(unmodelled)}.",
                    "Give the blocks ProjectionMode 'Insurance component projection' with a policy count and decrements, or enter LifeInsuranceRiskCapital on the HKRBC tab.");
        }

        // General blocks whose line came from the default are charged on a default line of Table
        // 8.
        var noLine = generalBlocks.Where(x => x.Profile.LineFromDefault).Select(x => x.Liability.Id).ToList();
        if (noLine.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Liabilities", "HKRBC_Line",
                $"{Count(noLine.Count)} general business block(s) have no identified line of business (r.80), so a default line is charged: {Ids(noLine)}.",
                "Set HKRBC_Line on the Liabilities tab (a line of Table 8: " + string.Join("; ", HkRbcItemCatalog.GeneralLines) + ").");

        // These two checks compare the blocks with the entered company type, not the inferred one.
        // An inferred type never produces them, because company is empty in that case.
        if (company == HkRbcItemCatalog.LongTerm && generalBlocks.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Company type",
                $"CompanyType is Long-term but {Count(generalBlocks.Count)} block(s) are general business: they are charged in the general insurance risk all the same ({Ids(generalBlocks.Select(x => x.Liability.Id))}).",
                "Set CompanyType to Composite, or HKRBC_Business on the rows.");
        if (company == HkRbcItemCatalog.General && longTermBlocks.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Company type",
                $"CompanyType is General but {Count(longTermBlocks.Count)} block(s) are long-term business: they are charged in the life insurance risk all the same ({Ids(longTermBlocks.Select(x => x.Liability.Id))}).",
                "Set CompanyType to Composite, or HKRBC_Business on the rows.");
    }

    /// <summary>
    /// Resolves the rules basis from the setting and the valuation date, then checks inputs that
    /// depend on the basis, the countercyclical and tax caps, and the transitional items.
    /// </summary>
    private static void CheckRulesBasis(WorkbookImportDiagnostics diagnostics, RunModel run, HkRbcInputs hk, HkRbcSettingsInput settings)
    {
        var (basis, rulesDate) = HkRbcFactors.RulesBasis(settings.RulesBasis, run.ValuationDate);
        // Any basis other than "2026" is treated as the earlier basis for these findings.
        if (basis != "2026")
        {
            var later = LaterParameterKeys.Where(k => hk.Item(k).HasValue).ToList();
            if (later.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "Rules basis",
                    string.Join(", ", later) + " apply from 31 December 2026 (rules basis 2026) and are not used on rules basis 2024 (" + rulesDate + ").",
                    "Set RulesBasis to 2026 to apply the amendments of L.N. 58 of 2026, or clear the items.");
            // Only infrastructure values the catalog recognises are counted. Unrecognised values
            // were already reported by CheckRows.
            var infrastructure = hk.Assets.Where(x => HkRbcItemCatalog.NormalizeInfrastructure(x.Infrastructure).Length > 0)
                .Select(x => x.AssetId).ToList();
            if (infrastructure.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Assets", "HKRBC_Infrastructure",
                    $"HKRBC_Infrastructure is filled on {Count(infrastructure.Count)} row(s), but the infrastructure reduction factors (Tables 4A and 5A) apply from 31 December 2026 only: {Ids(infrastructure)}.",
                    "Set RulesBasis to 2026 on the HKRBC tab to apply them.");
        }
        else
        {
            // On basis 2026 a positive CryptoAssets item is not deducted. Zero, negative or blank
            // values are not reported here.
            var crypto = hk.Item("CryptoAssets");
            if (crypto is > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "CryptoAssets",
                    "Rules basis 2026: crypto assets are charged in the other risk (r.85A) and not deducted, so CryptoAssets is not used.",
                    "Enter the crypto assets as Assets rows of category Crypto asset.");
        }

        // The factor book is built from the overrides, so both caps below reflect any override of
        // their factor.
        var counter = new CanadaFactorBook(Tab, hk.FactorOverrides);
        var counterAdjustment = hk.Item("CountercyclicalAdjustment");
        if (counterAdjustment.HasValue)
        {
            var limited = counterAdjustment.Value;
            // The entered adjustment was limited when the capped value differs from it by more
            // than 1e-12. The capped value is computed again for the message.
            if (Math.Abs(HkRbcFactors.CountercyclicalAdjustment(counter, limited, basis) - limited) > 1e-12)
                diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "CountercyclicalAdjustment",
                    $"CountercyclicalAdjustment {limited.ToString("P1", Inv)} is outside the cap of r.49(2): the calculation limits it to {HkRbcFactors.CountercyclicalAdjustment(counter, limited, basis).ToString("P1", Inv)}.",
                    "Enter the adjustment the IA published for the quarter.");
        }

        // Only values above the cap are reported here. Values below zero are handled in
        // CheckItems.
        var taxCap = HkRbcFactors.TaxRateCap(counter).Value;
        var effective = hk.Item("EffectiveTaxRate");
        if (effective.HasValue && effective.Value > taxCap)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "EffectiveTaxRate",
                $"EffectiveTaxRate {effective.Value.ToString("P1", Inv)} is above {taxCap.ToString("P1", Inv)}: the adjustment for tax effect uses {taxCap.ToString("P1", Inv)} (r.44).",
                "Enter the effective tax rate of the loss absorbing capacity of deferred tax.");

        // "is > 0d" skips blank and zero values. The reduction is still applied after the end
        // date, so this is a Warning.
        if (hk.Item("TransitionalMarketRiskReduction") is > 0d && run.ValuationDate.Date > TransitionalEnd)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "TransitionalMarketRiskReduction",
                "TransitionalMarketRiskReduction is entered but the valuation date is after 30 June 2027, when the transitional arrangement of r.88 ends. It is still applied.",
                "Clear TransitionalMarketRiskReduction for valuation dates after 30 June 2027.");
        var arrangement = hk.Item("TransitionalArrangement");
        // The 0.5 threshold matches how CheckItems says the flag is read, so any value read as
        // approved is covered.
        if (arrangement is >= 0.5 && run.ValuationDate.Date > TransitionalEnd)
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "TransitionalArrangement",
                "TransitionalArrangement is 1 but the valuation date is after 30 June 2027: the Table 21 percentage is 100%, so there is no reduction (r.88).",
                "Clear TransitionalArrangement for valuation dates after 30 June 2027.");
    }

    /// <summary>
    /// Checks the base currency, the HKD exchange rate needed for the minimum capital base, and, on
    /// the specified-curve basis, the risk-free curve of each liability currency.
    /// </summary>
    private static void CheckCurrencyAndCurves(WorkbookImportDiagnostics diagnostics, RunModel run, HkRbcInputs hk, HkRbcSettingsInput settings)
    {
        // A blank HomeCurrency means HKD. Any other value is normalised before it is compared,
        // ignoring case.
        var home = string.IsNullOrWhiteSpace(settings.HomeCurrency) ? "HKD" : HkRbcItemCatalog.NormalizeCurrency(settings.HomeCurrency);
        if (!home.Equals("HKD", StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(WorkbookIssueSeverity.Information, Tab, "HomeCurrency",
                $"HomeCurrency is {home}: the currency risk is measured against {home}, while Cap. 41R measures it against the Hong Kong dollar (r.51).",
                "Keep HomeCurrency as HKD unless you mean to test another base currency.");

        // The minimum capital base is an HKD amount, so a run reported in another currency needs
        // an HKD rate to convert it.
        if (!run.ReportingCurrency.Equals("HKD", StringComparison.OrdinalIgnoreCase))
        {
            double usToHkdPresent;
            // Only these three exception types are treated as a missing rate; any other exception
            // propagates. A NaN, infinite, zero or negative rate is also treated as missing.
            try { usToHkdPresent = FxConverter.Rate(run, "HKD", run.ReportingCurrency); }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { usToHkdPresent = double.NaN; }
            if (!double.IsFinite(usToHkdPresent) || usToHkdPresent <= 0d)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Setup", "FX rates",
                    "There is no HKD exchange rate, so the HK RBC minimum capital base of HK$20 million is applied to the " + run.ReportingCurrency + " amount.",
                    "Add an HKD rate to the FX rates on the Setup tab.");
        }

        // Curves are checked only when CurrentEstimateBasis normalises to "Specified curve".
        if (HkRbcItemCatalog.NormalizeCurrentEstimateBasis(settings.CurrentEstimateBasis) != "Specified curve")
            return;
        var curves = new RegimeCurveSet(run.RegimeCurves);
        // Liability currencies are normalised, blanks dropped and duplicates removed ignoring
        // case. Each remaining currency needs an HKRBC RiskFree curve. They are sorted ordinally
        // so the message is always in the same order.
        var noCurve = run.Liabilities.Select(l => HkRbcItemCatalog.NormalizeCurrency(l.Currency)).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Where(c => !curves.Has(Tab, c, "RiskFree"))
            .OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (noCurve.Count > 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Tab, "CurrentEstimateBasis",
                $"CurrentEstimateBasis is {"Specified curve"} but there is no HKRBC RiskFree curve for {string.Join(", ", noCurve)}: those liabilities are valued on the run's risk-free curve.",
                "Add the IA's specified risk-free curve of each currency as HKRBC RiskFree rows on the RegimeCurves tab, or build it with the Curve builder.");
    }

    /// <summary>
    /// The sequence is evaluated lazily. Blank fund names are dropped before normalising, and the
    /// normalised names are kept only when the catalog marks them as restricted.
    /// </summary>
    internal static IEnumerable<string> RestrictedFunds(IEnumerable<string?> funds) =>
        funds.Where(f => !string.IsNullOrWhiteSpace(f)).Select(HkRbcItemCatalog.NormalizeFund!)
            .Where(HkRbcItemCatalog.IsRestricted);

    /// <summary>
    /// Formats counts with group separators in the invariant culture, so 1234 becomes "1,234".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", Inv);

    /// <summary>
    /// Removes duplicates ignoring case, keeps the first ten Ids in their original order, and adds
    /// ", …" when there are more. For example, 12 distinct Ids show ten of them and the ellipsis.
    /// Message counts come from the caller's list, so they can exceed the number of Ids shown.
    /// </summary>
    private static string Ids(IEnumerable<string> ids)
    {
        var list = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return string.Join(", ", list.Take(10)) + (list.Count > 10 ? ", …" : string.Empty);
    }
}
