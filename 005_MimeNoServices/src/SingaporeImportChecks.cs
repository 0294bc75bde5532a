/*
 * Inspects the SG RBC 2 inputs of an imported run and adds warnings or information notes to a
 * WorkbookImportDiagnostics collection; it reports problems and does not correct them. Check is
 * the single entry point. It always examines the SGRBC_ columns of the position rows, the SGRBC
 * tab settings, the named items and the factor overrides. It examines the life/general split and
 * the currency and curve setup only when the Singapore RBC 2 overlay is switched on. Helpers such
 * as Unknown, Duplicates, Recognised and Range turn each rule into at most one combined message
 * per table and field. Each message lists up to ten offending Ids through Ids. The only shared
 * state is the read-only constants at the top of the class.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// The import diagnostics of the SGRBC (SG RBC 2) tab, the factor overrides with the SGRBC_ prefix,
/// the business of the SG RBC 2 rows and the SGRBC RiskFree / AdverseUp / AdverseDown curves of the
/// RegimeCurves tab.
/// </summary>
internal static class SingaporeImportChecks
{
    /// <summary>
    /// Formatting uses the invariant culture so that counts and percentages read the same whatever
    /// the culture of the machine running the import.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The prefixes of the SG RBC 2 factor keys.</summary>
    private static readonly string[] FactorKeyPrefixes =
    [
        "Capital.", "C2.", "Market.", "Life.", "General.", "Counterparty.",
        "Miscellaneous", "Operational.", "Ip.", "MaPrime.", "FinancialResources.", "Concentration.",
    ];

    /// <summary>The financial resource deductions that are entered as positive amounts.</summary>
    private static readonly string[] DeductionItems =
        ["DeferredTaxAssets", "IntangibleAssets", "ChargedAssets", "CreditEnhancementSecurities", "RelatedCorporationEquity"];

    /// <summary>
    /// Tab is the sheet reported as the location of messages about the SGRBC tab. ColumnsLocation
    /// marks messages about the SGRBC_ prefixed columns carried on the Assets, Liabilities, Other
    /// Liabilities and Trades tabs.
    /// </summary>
    private const string Tab = "SGRBC";
    private const string ColumnsLocation = "SGRBC_ columns";

    /// <summary>
    /// Uses whole-number formatting with thousands separators, so 12500 is shown as "12,500" and 7
    /// as "7".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", Inv);

    private static string Ids(IEnumerable<string> ids)
    {
        // Duplicates are removed ignoring case, and the first spelling seen is kept, so "L1, l1,
        // L2" becomes "L1, L2".
        var distinct = ids.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        // Only the first ten distinct Ids are listed. With twelve distinct Ids, ten are joined and
        // ", …" is appended. With ten or fewer, nothing is appended.
        return string.Join(", ", distinct.Take(10)) + (distinct.Count > 10 ? ", …" : string.Empty);
    }

    /// <summary>Flags the SGRBC rows that cannot be used and the recognised selections that fall back.</summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A missing SgRbc block or settings object is replaced by an empty instance, so every
        // check below runs against empty inputs instead of testing for null.
        var sg = run.SgRbc ?? new SgRbcInputs();
        var settings = sg.Settings ?? new SgRbcSettingsInput();
        // The overlay counts as on only when the flag is exactly true. A null
        // RegulatoryCalculations object and a false flag both mean off.
        bool turnedOn = run.RegulatoryCalculations?.SingaporeRbc == true;
        // Only the named items and the factor overrides count toward the switched-off notice;
        // SGRBC_ columns on the position rows are not included in this number.
        int rows = sg.Items.Count + sg.FactorOverrides.Count;

        // This note is informational, because the inputs were imported correctly but will not be
        // calculated until the overlay is enabled.
        if (!turnedOn && rows > 0)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Selection",
                $"{Count(rows)} SGRBC tab input(s) were imported, but the Singapore RBC 2 overlay is switched off.",
                "Set CalculateSGRBC to TRUE on the SGRBC tab or tick Singapore RBC 2 on the Overview page to calculate it.");
        }

        // These four checks run whether or not the overlay is on, since they describe the workbook
        // contents themselves. They do not depend on one another, so their order only sets the
        // order of the messages.
        CheckRows(diagnostics, run, sg);
        CheckSettings(diagnostics, settings);
        CheckItems(diagnostics, sg, settings);
        CheckOverrides(diagnostics, sg);

        // Everything after this point needs the calculation to run: the business split re-resolves
        // every liability, and the curve checks only matter for a calculated overlay.
        if (!turnedOn) return;

        CheckBusiness(diagnostics, run, sg, settings);
        CheckCurrencyAndCurves(diagnostics, run, settings);
    }

    /// <summary>The SGRBC_ columns of the Assets, Liabilities, Other Liabilities and Trades rows.</summary>
    private static void CheckRows(WorkbookImportDiagnostics diagnostics, RunModel run, SgRbcInputs sg)
    {
        // All Id sets compare ignoring case, so an SGRBC_ row with Id "abc" matches the position
        // "ABC".
        var assets = run.Assets.Select(x => x.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var liabilities = run.Liabilities.Select(x => x.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var otherLiabilities = run.OtherLiabilities.Select(x => x.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Derivatives and securities financing transactions share one set, because the Trades
        // SGRBC_ columns may refer to either kind of trade.
        var trades = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        // Each call reports SGRBC_ rows whose Id matches no position in the corresponding table.
        // The first argument only shapes the wording of the message.
        Unknown(diagnostics, "asset", sg.Assets.Select(x => x.AssetId), assets, "Assets");
        Unknown(diagnostics, "liability", sg.Liabilities.Select(x => x.LiabilityId), liabilities, "Liabilities");
        Unknown(diagnostics, "other liability", sg.OtherLiabilities.Select(x => x.LiabilityId), otherLiabilities, "Other Liabilities");
        Unknown(diagnostics, "trade", sg.Trades.Select(x => x.TradeId), trades, "Trades");

        // Duplicate detection trims the Ids and ignores blank ones. This is separate from the
        // unknown-Id test above, so one row can appear in both messages.
        Duplicates(diagnostics, sg.Assets.Select(x => x.AssetId), "Assets");
        Duplicates(diagnostics, sg.Liabilities.Select(x => x.LiabilityId), "Liabilities");
        Duplicates(diagnostics, sg.OtherLiabilities.Select(x => x.LiabilityId), "Other Liabilities");
        Duplicates(diagnostics, sg.Trades.Select(x => x.TradeId), "Trades");

        // The list of allowed funds is built once and reused as the hint for all four Fund checks
        // (Assets, Liabilities, Other Liabilities and Trades).
        var funds = string.Join("; ", SgRbcItemCatalog.Funds);
        // For catalogue fields, a value is accepted when its Normalize function returns a
        // non-empty string, so the normaliser alone decides which spellings pass. Blank cells are
        // filtered out inside Recognised before the predicate is called; the null test here only
        // satisfies the nullable signature.
        Recognised(diagnostics, "Assets", "Category", sg.Assets, x => x.AssetId, x => x.Category,
            value => value is not null && SgRbcItemCatalog.NormalizeAssetCategory(value).Length > 0,
            string.Join("; ", SgRbcItemCatalog.AssetCategories));

        // Credit quality uses the asset form of the class test (NormalizeClass with true); the
        // counterparty, reinsurer and trade checks use the form with false.
        Recognised(diagnostics, "Assets", "CreditQualityClass", sg.Assets, x => x.AssetId, x => x.CreditQualityClass,
            SingaporeImportChecks.IsAssetClass, "a class A to G, a short-term class A1 to E1, Unrated or an agency rating (AA-, BBB+, A-1, P-2)");

        Recognised(diagnostics, "Assets", "CounterpartyClass", sg.Assets, x => x.AssetId, x => x.CounterpartyClass,
            SingaporeImportChecks.IsPersonClass, "a class A to G, Unrated or an agency rating (AA-, A2, BBB+)");

        Recognised(diagnostics, "Assets", "Fund", sg.Assets, x => x.AssetId, x => x.Fund,
            SingaporeImportChecks.IsFund, funds);

        Recognised(diagnostics, "Assets", "CounterpartyType", sg.Assets, x => x.AssetId, x => x.CounterpartyType,
            value => value is not null && SgRbcItemCatalog.NormalizeCounterpartyType(value).Length > 0,
            string.Join("; ", SgRbcItemCatalog.CounterpartyTypes));

        Recognised(diagnostics, "Liabilities", "Business", sg.Liabilities, x => x.LiabilityId, x => x.Business,
            value => value is not null && SgRbcItemCatalog.NormalizeBusiness(value).Length > 0,
            string.Join(" or ", SgRbcItemCatalog.Businesses));

        Recognised(diagnostics, "Liabilities", "Fund", sg.Liabilities, x => x.LiabilityId, x => x.Fund,
            SingaporeImportChecks.IsFund, funds);

        Recognised(diagnostics, "Liabilities", "MorbidityRisk", sg.Liabilities, x => x.LiabilityId, x => x.MorbidityRisk,
            value => value is not null && SgRbcItemCatalog.NormalizeMorbidityRisk(value).Length > 0,
            string.Join("; ", SgRbcItemCatalog.MorbidityRisks));

        Recognised(diagnostics, "Liabilities", "Line", sg.Liabilities, x => x.LiabilityId, x => x.Line,
            value => value is not null && SgRbcItemCatalog.NormalizeLine(value).Length > 0,
            string.Join("; ", SgRbcItemCatalog.GeneralLines));

        Recognised(diagnostics, "Liabilities", "Component", sg.Liabilities, x => x.LiabilityId, x => x.Component,
            value => value is not null && SgRbcItemCatalog.NormalizeComponent(value).Length > 0,
            string.Join(" or ", SgRbcItemCatalog.Components));

        Recognised(diagnostics, "Liabilities", "RiskDomicile", sg.Liabilities, x => x.LiabilityId, x => x.RiskDomicile,
            value => value is not null && SgRbcItemCatalog.NormalizeRiskDomicile(value).Length > 0,
            string.Join(" or ", SgRbcItemCatalog.RiskDomiciles));

        Recognised(diagnostics, "Liabilities", "ReinsurerClass", sg.Liabilities, x => x.LiabilityId, x => x.ReinsurerClass,
            SingaporeImportChecks.IsPersonClass, "a class A to G, Unrated or an agency rating (AA-, A2, BBB+)");

        Recognised(diagnostics, "Other Liabilities", "Fund", sg.OtherLiabilities, x => x.LiabilityId, x => x.Fund,
            SingaporeImportChecks.IsFund, funds);

        Recognised(diagnostics, "Trades", "CounterpartyClass", sg.Trades, x => x.TradeId, x => x.CounterpartyClass,
            SingaporeImportChecks.IsPersonClass, "a class A to G, Unrated or an agency rating (AA-, A2, BBB+)");

        Recognised(diagnostics, "Trades", "Fund", sg.Trades, x => x.TradeId, x => x.Fund,
            SingaporeImportChecks.IsFund, funds);

        // Range skips empty cells and flags values that are not finite or lie outside the
        // inclusive bounds. With double.MaxValue as the ceiling, only negative, NaN or infinite
        // values are reported: a Duration of -2 is flagged, while 0 passes.
        Range(diagnostics, "Assets", "Duration", sg.Assets, x => x.AssetId, x => x.Duration,
            0, double.MaxValue, "zero or more years", "The duration of the shared valuation is used instead.");

        // The bounds are inclusive from 0 to 1. A share of 0.5 passes, while 50 (a percentage
        // typed as a whole number) is flagged.
        Range(diagnostics, "Assets", "UnitReserveShare", sg.Assets, x => x.AssetId, x => x.UnitReserveShare,
            0, 1, "between 0% and 100%", "The calculation keeps it within 0% to 100%.");

        // The amount checks that follow all use zero as the floor, so only negative or non-finite
        // amounts are reported.
        Range(diagnostics, "Liabilities", "Pad", sg.Liabilities, x => x.LiabilityId, x => x.Pad,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "SurrenderValue", sg.Liabilities, x => x.LiabilityId, x => x.SurrenderValue,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "ConversionOptionRisk", sg.Liabilities, x => x.LiabilityId, x => x.ConversionOptionRisk,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "UnexpiredRiskReserve", sg.Liabilities, x => x.LiabilityId, x => x.UnexpiredRiskReserve,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "UnearnedPremiumReserve", sg.Liabilities, x => x.LiabilityId, x => x.UnearnedPremiumReserve,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "GrossPremium12m", sg.Liabilities, x => x.LiabilityId, x => x.GrossPremium12m,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "GrossPremiumPrior12m", sg.Liabilities, x => x.LiabilityId, x => x.GrossPremiumPrior12m,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        Range(diagnostics, "Liabilities", "GrossPolicyLiability", sg.Liabilities, x => x.LiabilityId, x => x.GrossPolicyLiability,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        // A ceiling of 1 catches rates typed in basis points: 50 (meaning 50 bp) exceeds 1 and is
        // flagged, while 0.005 passes.
        Range(diagnostics, "Liabilities", "MatchingAdjustment", sg.Liabilities, x => x.LiabilityId, x => x.MatchingAdjustment,
            0, 1, "a rate between 0% and 100% (0.5% or 0.005, not basis points)", "The value is applied as entered.");

        // Negative trade collateral gets the same floor-at-zero check as the liability amounts.
        Range(diagnostics, "Trades", "Collateral", sg.Trades, x => x.TradeId, x => x.Collateral,
            0, double.MaxValue, "an amount of zero or more", "A negative amount is read as 0.");

        // The matching adjustment of a portfolio is taken from a liability row; without the portfolio
        // name on that row it belongs to no portfolio and is not used.
        var withoutPortfolio = sg.Liabilities
            .Where(x => x.MatchingAdjustment.HasValue && !SgRbcItemCatalog.IsMaPortfolio(SgRbcItemCatalog.NormalizePortfolio(x.MaPortfolio)))
            .Select(x => x.LiabilityId)
            .ToList();
        // One combined warning covers every such row. A row counts as without a portfolio when its
        // normalised SGRBC_MaPortfolio is not accepted by IsMaPortfolio, which includes blank
        // names.
        if (withoutPortfolio.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "Liabilities",
                "SGRBC_MatchingAdjustment",
                $"SGRBC_MatchingAdjustment is entered without SGRBC_MaPortfolio on {Count(withoutPortfolio.Count)} row(s), so it is not used: {Ids(withoutPortfolio)}.",
                "Name the matching adjustment portfolio of the block in SGRBC_MaPortfolio (and on the Assets rows that back it).");
    }

    /// <summary>The recognised selections and the home currency of the SGRBC tab.</summary>
    private static void CheckSettings(WorkbookImportDiagnostics diagnostics, SgRbcSettingsInput settings)
    {
        // RecognisedSetting ignores blank settings and reports only entered text that normalises
        // to an empty string. The final argument is the default named in the message.
        RecognisedSetting(diagnostics, "CompanyType", settings.CompanyType, SgRbcItemCatalog.NormalizeCompanyType,
            string.Join(", ", SgRbcItemCatalog.CompanyTypes), "inferred from the liabilities");
        RecognisedSetting(diagnostics, "CreditSpreadMethod", settings.CreditSpreadMethod, SgRbcItemCatalog.NormalizeCreditSpreadMethod,
            string.Join(" or ", SgRbcItemCatalog.CreditSpreadMethods), "Revaluation");
        RecognisedSetting(diagnostics, "ValuationBasis", settings.ValuationBasis, SgRbcItemCatalog.NormalizeValuationBasis,
            string.Join(" or ", SgRbcItemCatalog.ValuationBases), "Shared valuation");

        // A blank HomeCurrency is accepted here; CheckCurrencyAndCurves treats a blank as SGD.
        string currency = (settings.HomeCurrency ?? string.Empty).Trim();
        // Only the shape of the code is tested: any three letters pass, so "usd" is accepted,
        // while "US$" and "EURO" are flagged. The test uses char.IsLetter, so letters outside A–Z
        // also count.
        if (currency.Length > 0 && (currency.Length != 3 || !currency.All(char.IsLetter)))
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "HomeCurrency",
                "HomeCurrency '" + currency + "' is not a three-letter currency code.",
                "Enter SGD (the currency of the financial resources).");
    }

    /// <summary>The recognised item names and the entries the calculation cannot use as entered.</summary>
    private static void CheckItems(WorkbookImportDiagnostics diagnostics, SgRbcInputs sg, SgRbcSettingsInput settings)
    {
        // A selection on the list that the calculation ignores without comment.
        var unknown = sg.Items.Keys.Where(k => SgRbcItemCatalog.Item(k) is null).ToList();
        // A key is unknown when the catalogue lookup returns null for it. The hint lists every
        // catalogue key.
        if (unknown.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Items",
                Count(unknown.Count) + " item(s) are not SG RBC 2 items and are not used: " + Ids(unknown) + ".",
                "Use the item names of the SGRBC tab (" + string.Join(", ", SgRbcItemCatalog.Items.Select(x => x.Key)) + ").");

        // Deductions are entered net of the deferred tax liabilities in Appendix 5E E; a negative amount
        // is not an adjustment of the amount that is deducted.
        var negative = DeductionItems.Where(k => sg.Item(k) < 0).ToList();
        // sg.Item returns a nullable value, and a lifted comparison with null is false, so items
        // that were not entered are never listed here.
        if (negative.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Items",
                string.Join(", ", negative) + " " + (negative.Count == 1 ? "is" : "are")
                    + " negative: a financial resource adjustment is entered as a positive amount; the calculation "
                    + "reads a negative one as 0.",
                "Enter the adjustments as positive amounts (Appendix 5E E); signed adjustments go in OtherFinancialResourceAdjustments.");

        // Deduction items are excluded so that a negative deduction is reported once, by the
        // message above, and not a second time here.
        var nonNegative = ExcelWorkbookService.SgRbcNonNegativeItems.Where(k => !DeductionItems.Contains(k) && sg.Item(k) < 0).ToList();
        if (nonNegative.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Items",
                string.Join(", ", nonNegative) + " cannot be negative; the calculation reads " + (nonNegative.Count == 1 ? "it" : "them") + " as 0.",
                "Enter zero or more.");

        // A counterparty risk class outside 1 to 7 (Class A to G) is not one of the SG RBC 2 classes
        // handled by the tables of Appendix 4G.
        foreach (var key in new[] { "ReinsurerClass", "OtherCounterpartyClass" })
        {
            // Both class items are read as numbers. An item that was not entered is skipped and
            // not reported.
            double? value = sg.Item(key);
            if (value is null) continue;
            double v = value.Value;
            // Only whole numbers from 1 to 7 pass, within a tolerance of 1e-9. For example, 3 and
            // 3.0000000001 pass, while 2.5, 0 and 8 are each reported.
            if (v is < 1 or > 7 || System.Math.Abs(v - System.Math.Round(v)) > 1e-9)
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Tab,
                    key,
                    $"{key} {v.ToString("G", Inv)} is not a counterparty risk class 1 (Class A) to 7 (Class G), "
                        + "so the default applies (unrated, 7.75%).",
                    "Enter 1, 2, 3, 4, 5, 6 or 7.");
        }

        // The empty property pattern binds the value only when the item exists. The bounds are
        // inclusive, so weights of 0 and 1 are accepted.
        if (sg.Item("IpCorporateDebtWeight") is { } corporateDebtWeight && (corporateDebtWeight < 0 || corporateDebtWeight > 1))
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "IpCorporateDebtWeight",
                $"IpCorporateDebtWeight {corporateDebtWeight.ToString("P1", Inv)} is outside 0% to 100%.",
                "Enter the weight of corporate debt in the strategic asset allocation (Appendix 3G paragraph 1).");

        // The threshold is 0.05 (5%). A premium typed in basis points or as a whole percent, such
        // as 35 or 0.35, is noted, while 0.0035 is not. The message is informational only.
        if (sg.Item("IlliquidityPremium") is { } premium && premium > 0.05)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "IlliquidityPremium",
                $"IlliquidityPremium is {premium.ToString("P2", Inv)}: the premium is a decimal (35 bp is 0.35% or 0.0035).",
                "Check the value; the Authority's illiquidity premium for corporate debt has been between 35 and 75 bp (Appendix 3G paragraph 3).");

        foreach (var key in new[] { "StiYoyReturn", "MxwoYoyReturn", "MxefYoyReturn" })
        {
            double? value = sg.Item(key);
            // The value is skipped when it is missing or when its size is at most 1. So -1.0 and
            // 0.12 pass, while 1.5 and -1.2 are noted. NaN is also skipped, because the comparison
            // with 1 is false.
            if (value is null || !(System.Math.Abs(value.Value) > 1)) continue;
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                key,
                $"{key} is {value.Value.ToString("P1", Inv)}: a year-on-year index return above 100% in size is unusual.",
                "Enter the rolling simple monthly average year-on-year return as a rate (12% or 0.12; Appendix 4Q).");
        }

        // The note appears only when the item is positive and the insurer is not incorporated in
        // Singapore. Zero or negative Tier 2 amounts are not reported here.
        if (!settings.IncorporatedInSingapore && sg.Item("Tier2Instruments") is { } tier2 && tier2 > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Tier2Instruments",
                "Tier2Instruments is entered but IncorporatedInSingapore is FALSE: Tier 2 counts only for an insurer incorporated in Singapore (5.1(b)(ii)).",
                "Set IncorporatedInSingapore to TRUE for a Singapore-incorporated insurer, or clear Tier2Instruments.");
    }

    /// <summary>Factor overrides with the SGRBC_ prefix that are not used.</summary>
    private static void CheckOverrides(WorkbookImportDiagnostics diagnostics, SgRbcInputs sg)
    {
        // With no overrides there is nothing to check, and the shared reason check is not run
        // either.
        if (sg.FactorOverrides.Count == 0) return;

        // A row is counted here when its key is blank or its factor is NaN or infinite. A row that
        // has a key but a non-finite factor still takes part in the duplicate and key checks
        // below.
        int blank = sg.FactorOverrides.Count(x => string.IsNullOrWhiteSpace(x.FactorKey) || !double.IsFinite(x.Factor));
        if (blank > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Factor Overrides",
                Count(blank) + " factor override(s) have no FactorKey or no finite Factor and are not used.",
                "Give each override a FactorKey, a Factor and a Reason.");

        // Keys are trimmed, and blank keys are dropped because the count above already reported
        // them.
        var keys = sg.FactorOverrides.Where(x => !string.IsNullOrWhiteSpace(x.FactorKey)).Select(x => x.FactorKey.Trim()).ToList();

        // Grouping ignores case, so "Market.X" and "market.x" count as the same key appearing
        // twice.
        var duplicates = keys.GroupBy(x => x, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Factor Overrides",
                $"Factor override(s) {Ids(duplicates)} appear more than once: the last one is used.",
                "Keep one override per factor key.");

        // A misspelled key matches no factor and replaces nothing.
        var known = keys.Where(k => FactorKeyPrefixes.Any(p => k.StartsWith(p, System.StringComparison.OrdinalIgnoreCase))).ToList();
        // A key is unknown when it starts with none of the FactorKeyPrefixes, compared ignoring
        // case. For example, "market.Equity" is known and "Mkt.Equity" is unknown.
        var unknown = keys.Where(k => !known.Any(x => x.Equals(k, System.StringComparison.OrdinalIgnoreCase))).ToList();
        if (unknown.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "Factor Overrides",
                $"{Ids(unknown)} {(unknown.Count == 1 ? "is not an SG RBC 2 factor key" : "are not SG RBC 2 factor keys")}, so {(unknown.Count == 1 ? "it replaces" : "they replace")} nothing.",
                "SG RBC 2 factor keys start with " + string.Join(", ", FactorKeyPrefixes) + " — see the SGRBC Factors sheet or the Regulatory parameters page.");

        // Checking the reasons is left to the shared override rules, and runs after the key checks
        // so its messages follow them.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, Tab, sg.FactorOverrides);
    }

    /// <summary>The rows that cannot be assigned to the life or the general business (3.4.1).</summary>
    private static void CheckBusiness(WorkbookImportDiagnostics diagnostics, RunModel run, SgRbcInputs sg, SgRbcSettingsInput settings)
    {
        // The SGRBC_ liability rows are indexed by Id. GetValueOrDefault below yields null for a
        // liability that has no SGRBC_ row.
        var lines = CanadaCommon.ById(sg.Liabilities, x => x.LiabilityId);
        // The normaliser returns an empty string for a blank or unrecognised CompanyType, which
        // makes the company type count as not entered.
        string company = SgRbcItemCatalog.NormalizeCompanyType(settings.CompanyType);
        // When no company type is entered, Life is used for the first resolution. Rows whose
        // business came from the company type are resolved again further down if inference lands
        // on General.
        string provisional = company.Length > 0 ? company : "Life";

        // Each run liability is kept together with its SGRBC_ row (which may be null) and its
        // resolved profile. The later checks can then look at both the entered columns and the
        // resolved business, line and fund.
        var profiled = run.Liabilities.Select(l =>
            (Liability: l,
             Row: lines.GetValueOrDefault(l.Id),
             Profile: SgRbcClassifier.ResolveLiability(l, lines.GetValueOrDefault(l.Id), provisional))).ToList();

        // The overall company type is taken from the mix of the liabilities only when it is not entered.
        string type = company;
        // Inference runs only when the company type is blank or unrecognised. An entered type is
        // used as it stands.
        if (type.Length == 0)
        {
            // Only rows whose business was decided by their own data are used for inference. Rows
            // that merely took the provisional Life would otherwise push the result toward Life.
            var inferring = profiled.Where(x => !x.Profile.BusinessFromCompanyType).ToList();
            bool anyLife = inferring.Any(x => x.Profile.Business == "Life");
            bool anyGeneral = inferring.Any(x => x.Profile.Business == "General");
            // If both life and general blocks are found, the type is Composite; if only general
            // blocks are found, it is General. If only life blocks are found, or none decide (for
            // example with no liabilities), the type is Life.
            type = (anyLife, anyGeneral) switch
            {
                (true, true) => "Composite",
                (false, true) => "General",
                _ => "Life",
            };
            // If the inferred type is General, rows that took the provisional Life are resolved
            // again with General, so the counts below match that type. For Life or Composite the
            // first resolution is kept.
            if (type == "General")
                profiled = profiled.Select(x => (x.Liability, x.Row,
                    x.Profile.BusinessFromCompanyType ? SgRbcClassifier.ResolveLiability(x.Liability, x.Row, type) : x.Profile)).ToList();

            // This note is added whenever the company type is not entered, even when there are no
            // liabilities and Life is chosen by default.
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Company type",
                "CompanyType is blank: SG RBC 2 uses " + type + " from the liabilities.",
                "Set CompanyType to " + string.Join(", ", SgRbcItemCatalog.CompanyTypes) + " on the SGRBC tab.");
        }

        // These lists are built after any re-resolution, so they reflect the company type that was
        // finally used.
        var fromCompany = profiled.Where(x => x.Profile.BusinessFromCompanyType).Select(x => x.Liability.Id).ToList();
        // Life and General are compared as exact strings, so a block whose business is neither
        // does not appear in either list.
        var life = profiled.Where(x => x.Profile.Business == "Life").ToList();
        var general = profiled.Where(x => x.Profile.Business == "General").ToList();

        // Rows whose business came only from the company type are listed, so that the user can
        // state their business explicitly.
        if (fromCompany.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                ColumnsLocation,
                $"Nothing on {Count(fromCompany.Count)} liability row(s) says whether the block is life or general business, so the company type decides: {Ids(fromCompany)}.",
                "Set SGRBC_Business (or SGRBC_Fund) on the Liabilities tab.");

        // Without insurance component terms the C1 life requirement of a block (Table 4A) is not measured.
        if (sg.Item("LifeInsuranceRiskRequirement") is null)
        {
            // Only blocks without a model kind are listed; a block with one is measured by its
            // model.
            var defaulted = life.Where(x => SgRbcClassifier.ModelKind(x.Liability) == LicatModelKind.None).Select(x => x.Liability.Id).ToList();

            // This block is skipped when the LifeInsuranceRiskRequirement item is entered. Only
            // life blocks whose model kind is None are listed.
            if (defaulted.Count > 0)
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Tab,
                    "C1 life",
                    Count(defaulted.Count) + " life block(s) have no insurance component terms, so their C1 life requirements (Table 4A) are not measured: " + Ids(defaulted) + ".",
                    "Give the blocks ProjectionMode 'Insurance component projection' with a policy count and decrements, or enter LifeInsuranceRiskRequirement on the SGRBC tab.");
        }

        // Nothing identifies the line of a general block, so it is charged as Others — liability class
        // (Appendix 4A Table 2).
        var unclassified = general.Where(x => x.Profile.LineFromDefault).Select(x => x.Liability.Id).ToList();

        // The note appears only when the GeneralInsuranceRiskRequirement item is absent.
        // LineFromDefault marks blocks whose line fell back to the default.
        if (unclassified.Count > 0 && sg.Item("GeneralInsuranceRiskRequirement") is null)
            diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    Tab,
                    "C1 general",
                    $"{Count(unclassified.Count)} general business block(s) have no identified line of business and are charged as Others — liability class (high volatility): {Ids(unclassified)}.",
                    "Set SGRBC_Line on the Liabilities tab (a line of Appendix 4A Table 2: " + string.Join("; ", SgRbcItemCatalog.GeneralLines) + ").");

        // A company type that disagrees with the business named on the rows.
        if (type == "Life" && general.Count > 0 && company.Length > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Company type",
                $"CompanyType is Life but {Count(general.Count)} block(s) are general business: they are charged "
                    + "in the general C1 all the same (" + Ids(general.Select(x => x.Liability.Id)) + ").",
                "Set CompanyType to Composite, or SGRBC_Business on the rows.");
        // Both mismatch notes require an entered company type (company not empty), so a type that
        // was inferred never triggers them.
        if (type == "General" && life.Count > 0 && company.Length > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "Company type",
                $"CompanyType is General but {Count(life.Count)} block(s) are life business: they are charged "
                    + "in the life C1 all the same (" + Ids(life.Select(x => x.Liability.Id)) + ").",
                "Set CompanyType to Composite, or SGRBC_Business on the rows.");

        // The columns that only the general business has (Appendix 4A Table 2 and Table 3).
        var generalOnlyIn = life
            .Where(x => x.Row?.Line is not null || x.Row?.Component is not null || x.Row?.UnexpiredRiskReserve is not null
                || x.Row?.UnearnedPremiumReserve is not null || x.Row?.RiskDomicile is not null || x.Row?.MaximumLossProvided is not null)
            .Select(x => x.Liability.Id).ToList();
        // The null-conditional access skips life blocks that have no SGRBC_ row. Any one of the
        // six general-only columns being present is enough to list the block.
        if (generalOnlyIn.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                ColumnsLocation,
                "SGRBC_Line, SGRBC_Component, SGRBC_UnexpiredRiskReserve, SGRBC_UnearnedPremiumReserve, SGRBC_RiskDomicile and SGRBC_MaximumLossProvided apply to general business: they are not used on "
                    + Count(generalOnlyIn.Count) + " life row(s): " + Ids(generalOnlyIn) + ".",
                "Leave them blank, or set SGRBC_Business to General.");

        // Only the columns entered on the row are tested.
        var lifeOnlyIn = general
            .Where(x => x.Row is { } row && (row.MaPortfolio.Length > 0 || row.MatchingAdjustment is not null || row.IpEligible is not null
                || row.GroupBusiness is not null || row.SurrenderValue is not null || row.MorbidityRisk.Length > 0
                || row.PremiumRatesGuaranteed is not null || row.ConversionOptionRisk is not null || row.MinimumConditionLiability is not null))
            .Select(x => x.Liability.Id).ToList();
        // On general rows, MaPortfolio and MorbidityRisk are tested by length, as strings, while
        // the other columns are tested by presence. Blocks without an SGRBC_ row are not tested.
        if (lifeOnlyIn.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                ColumnsLocation,
                "The MA portfolio, matching adjustment, illiquidity premium and the life columns (group business, surrender value, morbidity risk, guaranteed premium rates, conversion of options, minimum condition liability) apply to life business (an MA and the IP only to life business, 3.4.1): check "
                    + Count(lifeOnlyIn.Count) + " general row(s): " + Ids(lifeOnlyIn) + ".",
                "Leave them blank, or set SGRBC_Business to Life.");

        // The political risk line of Table 3 is assessed against the country of the risk (4A Table 3).
        var otherLines = general
            .Where(x => x.Profile.Line != "Political risk" && x.Row is not null && SgRbcItemCatalog.NormalizeRiskDomicile(x.Row.RiskDomicile).Length > 0)
            .Select(x => x.Liability.Id).ToList();
        // A row is listed when its resolved line is not political risk but its domicile normalises
        // to a recognised value. Unrecognised domicile text is reported by the Recognised check
        // instead.
        if (otherLines.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                "SGRBC_RiskDomicile",
                "SGRBC_RiskDomicile applies to political risk business only (Appendix 4A Table 3): it is not used on "
                    + Count(otherLines.Count) + " row(s): " + Ids(otherLines) + ".",
                "Leave it blank on the other lines.");

        // The minimum condition liability is measured on the participating funds (Appendix 4C; 300.02 article 3(e)).
        var wrongFund = profiled.Where(x => x.Row?.MinimumConditionLiability is not null && !SgRbcItemCatalog.IsParticipatingFund(x.Profile!.Fund)).Select(x => x.Liability.Id).ToList();
        // A row is listed when it has a minimum condition liability but its resolved fund is not a
        // participating fund.
        if (wrongFund.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                "SGRBC_MinimumConditionLiability",
                $"SGRBC_MinimumConditionLiability applies to the participating funds: it is not used on {Count(wrongFund.Count)} row(s) of another fund: " + Ids(wrongFund) + ".",
                "Check SGRBC_Fund of the rows, or leave the column blank.");

        // The provision for adverse deviation has no blank fallback (regulation 20(1)), so a missing
        // amount is read as 0 unless the PadRate item is entered; flag it where the value is needed.
        if (sg.Item("PadRate") is null)
        {
            // This check runs only without a PadRate item. Every liability whose Pad is missing is
            // listed, including those with no SGRBC_ row at all.
            var noPad = profiled.Where(x => x.Row?.Pad is null).Select(x => x.Liability.Id).ToList();
            // All such blocks share one note, with up to ten Ids named.
            if (noPad.Count > 0)
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    Tab,
                    "PAD",
                    Count(noPad.Count) + " block(s) have no SGRBC_Pad and there is no PadRate item: their provision for adverse deviation is 0: " + Ids(noPad) + ".",
                    "Enter the PAD of each block in SGRBC_Pad (regulation 20(1); general business at 75% sufficiency), or PadRate on the SGRBC tab.");
        }

        // A liability ceded to a reinsurer carries a reinsurance adjustment whose charge is
        // counterparty specific; without a reinsurer class the unrated charge is used.
        var ceded = profiled.Where(x => x.Liability.InsuranceTerms is { } terms && LicatLiabilityModel.CededShare(terms) > 0).ToList();
        // If any asset row is in the reinsurers' share category, the unrated-reinsurer note below
        // is suppressed altogether.
        var anyReinsured = sg.Assets.Any(x => SgRbcItemCatalog.NormalizeAssetCategory(x.Category) == "Reinsurers' share of policy liabilities");
        // These are the ceded blocks whose row class does not normalise, either because it is
        // blank or because the block has no row. For example, with two ceded blocks, one of class
        // "A" and one blank, and with no reinsurer asset and no ReinsurerClass item, one block is
        // reported.
        var reinsured = ceded.Where(x => SgRbcItemCatalog.NormalizeClass(x.Row?.ReinsurerClass, false).Length == 0).ToList();
        // The outer condition needs unclassed ceded blocks and no reinsurer asset; the inner one
        // needs the ReinsurerClass item to be absent as well.
        if (reinsured.Count > 0 && !anyReinsured)
            if (sg.Item("ReinsurerClass") is null)
                diagnostics.Add(
                    WorkbookIssueSeverity.Information,
                    Tab,
                    "ReinsurerClass",
                    Count(reinsured.Count) + " liability block(s) are partly reinsured with no reinsurer class: the reinsurance adjustment uses the unrated charge (7.75%, Appendix 5E D).",
                    "Enter the counterparty risk class of the reinsurers in SGRBC_ReinsurerClass or the ReinsurerClass item (1 = Class A … 7 = Class G).");

        // A matching adjustment portfolio that appears on only one side of the balance sheet.
        var onAssets = Portfolios(sg.Assets.Select(x => x.MaPortfolio).Concat(sg.Trades.Select(x => x.MaPortfolio))).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Asset-side names come from both assets and trades. Liability-side names come only from
        // life blocks, so a portfolio named on a general row does not count as a liability-side
        // portfolio.
        var onLiabilities = Portfolios(life.Select(x => x.Row?.MaPortfolio ?? string.Empty)).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // The difference is taken in both directions. For example, assets {P1, P2} and liabilities
        // {P2, P3} give "P1 (assets only), P3 (liabilities only)".
        var mismatch = onAssets.Except(onLiabilities, System.StringComparer.OrdinalIgnoreCase).Select(x => x + " (assets only)")
            .Concat(onLiabilities.Except(onAssets, System.StringComparer.OrdinalIgnoreCase).Select(x => x + " (liabilities only)")).ToList();
        // This note is informational, since a portfolio named on one side only is still
        // calculated, as its own portfolio.
        if (mismatch.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "SGRBC_MaPortfolio",
                "Matching adjustment portfolio(s) named on one side of the balance sheet only: " + Ids(mismatch) + ". Each name is a "
                    + "non-diversifiable portfolio of its own (4.1.3); a portfolio without debt securities has no modified MA offset.",
                "Check that SGRBC_MaPortfolio is spelt the same on the Assets, Liabilities and trade rows of each portfolio.");

        // Political risk rows without a risk domicile are placed in the low volatility category.
        var defaultedDomicile = general
            .Where(x => x.Profile!.Line == "Political risk" && SgRbcItemCatalog.NormalizeRiskDomicile(x.Row?.RiskDomicile).Length == 0)
            .Select(x => x.Liability.Id).ToList();
        // Political risk blocks without an SGRBC_ row are included, because a missing row gives an
        // empty normalised domicile.
        if (defaultedDomicile.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                "Liabilities",
                "SGRBC_RiskDomicile",
                Count(defaultedDomicile.Count) + " political risk block(s) have no SGRBC_RiskDomicile and are placed in the low volatility category (risks in Singapore): " + Ids(defaultedDomicile) + ".",
                "Set SGRBC_RiskDomicile to Outside Singapore for risks outside Singapore (high volatility, Appendix 4A Table 3).");
    }

    /// <summary>The currency of the calculation and the SGRBC risk-free curve of each currency.</summary>
    private static void CheckCurrencyAndCurves(WorkbookImportDiagnostics diagnostics, RunModel run, SgRbcSettingsInput settings)
    {
        // A blank HomeCurrency means SGD. Other values are trimmed and upper-cased before being
        // compared and shown.
        string homeCurrency = string.IsNullOrWhiteSpace(settings.HomeCurrency) ? "SGD" : settings.HomeCurrency.Trim().ToUpperInvariant();
        if (!homeCurrency.Equals("SGD", System.StringComparison.OrdinalIgnoreCase))
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "HomeCurrency",
                $"HomeCurrency is {homeCurrency}: the foreign currency mismatch risk is measured against {homeCurrency}, while Notice 133 measures it against the Singapore dollar (4.3.5).",
                "Keep HomeCurrency as SGD unless you mean to test another base currency.");

        // The $5 million minimum and the $5 million concentration limit are Singapore dollars; the amounts are
        // taken in the reporting currency, so a run reported in another currency needs an SGD rate.
        if (!run.ReportingCurrency.Equals("SGD", System.StringComparison.OrdinalIgnoreCase))
        {
            // Three exception types from the rate lookup are turned into NaN; any other exception
            // propagates out of the import checks.
            double rate;
            try { rate = FxConverter.Rate(run, "SGD", run.ReportingCurrency); } catch (System.Exception ex) when (ex is System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException or System.ArgumentException) { rate = double.NaN; }
            // A missing rate (NaN), an infinite rate, a zero rate or a negative rate all produce
            // the same warning.
            if (!double.IsFinite(rate) || rate <= 0)
                diagnostics.Add(
                    WorkbookIssueSeverity.Warning,
                    "Setup",
                    "FX rates",
                    $"There is no SGD exchange rate, so the SG RBC 2 minimum of S$5 million and the S$5 million concentration limit floor are applied to the {run.ReportingCurrency} amount.",
                    "Add an SGD rate to the FX rates on the Setup tab.");
        }

        // The curve set is built from the RegimeCurves rows of the run. Has is then asked by tab,
        // currency and curve name.
        var curves = new RegimeCurveSet(run.RegimeCurves);
        // Currencies are trimmed, upper-cased, stripped of blanks, made distinct and sorted
        // ordinally, so the messages list them in a stable order. For example, " usd", "SGD" and
        // "USD" become "SGD, USD".
        var currencies = run.Liabilities
            .Select(l => (l.Currency ?? string.Empty).Trim().ToUpperInvariant())
            .Where(c => c.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, System.StringComparer.Ordinal)
            .ToList();

        // The test for stressed curves without a base curve runs for every valuation basis,
        // because it comes before the return for the Prescribed curve basis.
        var stressOnly = currencies.Where(c => !curves.Has(Tab, c, "RiskFree") && (curves.Has(Tab, c, "AdverseUp") || curves.Has(Tab, c, "AdverseDown"))).ToList();
        if (stressOnly.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                "RegimeCurves",
                "SGRBC curves",
                "There are SGRBC AdverseUp / AdverseDown curves but no SGRBC RiskFree curve for "
                    + string.Join(", ", stressOnly)
                    + ": the stressed curves are not used.",
                "Add the RiskFree curve the stressed curves go with as SGRBC RiskFree rows on the RegimeCurves tab, or build it with the Curve builder.");

        // The remaining checks apply only to the Prescribed curve basis. Blank and other bases
        // return here.
        if (SgRbcItemCatalog.NormalizeValuationBasis(settings.ValuationBasis) != "Prescribed curve") return;

        // Appendix 3C paragraph 2 prescribes the risk-free curve of each currency that matters.
        var missing = currencies.Where(c => !curves.Has(Tab, c, "RiskFree")).ToList();
        if (missing.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Tab,
                "ValuationBasis",
                "ValuationBasis is Prescribed curve but there is no SGRBC RiskFree curve for "
                + $"{string.Join(", ", missing)}: those liabilities are valued on the run's risk-free curve.",
                "Add the Appendix 3C risk-free curve of each currency as SGRBC RiskFree rows on the RegimeCurves tab, or build it with the Curve builder (method SGRBC).");

        // These are the missing currencies for which the factor tables have no Appendix 3C
        // parameters. Each such currency is also named in the warning above; this second note
        // explains why it cannot be built.
        var unknown = missing.Where(c => SgRbcFactors.CurveParameters(c) is null).ToList();
        if (unknown.Count > 0)
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Tab,
                "ValuationBasis",
                $"Appendix 3C gives no last liquid point, convergence period or UFR for {string.Join(", ", unknown)}, so the Curve builder cannot build "
                + $"{(unknown.Count == 1 ? "its" : "their")} risk-free curve.",
                "Supply the risk-free curve of those currencies as SGRBC RiskFree rows on the RegimeCurves tab.");
    }

    /// <summary>An entered value that the calculation does not recognise and that falls back to the default.</summary>
    private static void RecognisedSetting(WorkbookImportDiagnostics diagnostics, string name, string? value, System.Func<string, string> normalize, string allowed, string blank)
    {
        // Blank values silently take the default, and recognised values pass. Only non-blank
        // unrecognised text goes on to produce a message.
        if (string.IsNullOrWhiteSpace(value) || normalize(value).Length > 0) return;
        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            Tab,
            name,
            $"{name} '{value.Trim()}' is not recognised, so the calculation uses the default ({blank}).",
            "Use " + allowed + ", or leave it blank.");
    }

    /// <summary>A row value on the SGRBC tab that no position on the balance sheet or the trade book carries.</summary>
    private static void Unknown(WorkbookImportDiagnostics diagnostics, string what, IEnumerable<string> ids, HashSet<string> known, string table)
    {
        // The set's own comparer makes the membership test ignore case. Unknown Ids are made
        // distinct before they are counted.
        var unknown = ids.Where(x => !known.Contains(x)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (unknown.Count == 0) return;
        // The article depends on the first letter of the noun: "an asset Id" and "an other
        // liability Id", but "a liability Id" and "a trade Id".
        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            table,
            ColumnsLocation,
            $"SGRBC_ values on {Count(unknown.Count)} row(s) do not match "
                + $"{(what.StartsWith('a') || what.StartsWith('o') ? "an" : "a")} {what} Id and are not used: {Ids(unknown)}.",
            "Check the Id of the row; the values apply to the position with the same Id.");
    }

    /// <summary>An Id whose SGRBC_ values appear on more than one row.</summary>
    private static void Duplicates(WorkbookImportDiagnostics diagnostics, IEnumerable<string> ids, string table)
    {
        // Blank Ids are dropped, and the rest are trimmed and grouped ignoring case. For example,
        // "L1" and " l1 " form one duplicate, reported as "L1".
        var duplicates = ids.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
            .GroupBy(x => x, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count == 0) return;
        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            table,
            ColumnsLocation,
            $"SGRBC_ values are given more than once for {Count(duplicates.Count)} Id(s): {Ids(duplicates)}. Only the first set is used.",
            "Keep one set of SGRBC_ values for each position.");
    }

    /// <summary>A recognised selection on the SGRBC tab that is not one of the allowed values.</summary>
    private static void Recognised<T>(WorkbookImportDiagnostics diagnostics, string table, string field, IEnumerable<T> rows, System.Func<T, string> id, System.Func<T, string?> value, System.Func<string?, bool> known, string allowed)
    {
        // Blank cells are skipped, so those rows take the default without a message. Each listed
        // entry reads "Id ('value')", so the message shows what was actually typed.
        var unknown = rows
            .Where(x => !string.IsNullOrWhiteSpace(value(x)) && !known(value(x)))
            .Select(x => id(x) + " ('" + (value(x) ?? string.Empty).Trim() + "')")
            .ToList();
        if (unknown.Count == 0) return;
        // The prefixed field name is used both as the location and at the start of the message.
        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            table,
            "SGRBC_" + field,
            $"{"SGRBC_"}{field} is not a recognised value on {Count(unknown.Count)} row(s), so the default applies: {Ids(unknown)}.",
            "Use one of: " + allowed + ".");
    }

    /// <summary>An SGRBC row value outside the range that the calculation accepts.</summary>
    private static void Range<T>(WorkbookImportDiagnostics diagnostics, string table, string field, IEnumerable<T> rows, System.Func<T, string> id, System.Func<T, double?> value, double minimum, double maximum, string rule, string consequence)
    {
        // Empty cells are skipped, while NaN and infinite values are flagged as outside the range.
        // Only the Ids are listed, not the values.
        var outside = rows.Where(x => value(x) is { } v && (!double.IsFinite(v) || v < minimum || v > maximum)).Select(id).ToList();
        if (outside.Count == 0) return;
        diagnostics.Add(
            WorkbookIssueSeverity.Warning,
            table,
            "SGRBC_" + field,
            $"{"SGRBC_"}{field} must be {rule}; it is not on {Count(outside.Count)} row(s): {Ids(outside)}. {consequence}",
            "Enter " + rule + ".");
    }

    /// <summary>
    /// A rating counts as valid when the normaliser returns a non-empty string. The asset form
    /// passes true; IsPersonClass passes false.
    /// </summary>
    internal static bool IsAssetClass(string? v) => SgRbcItemCatalog.NormalizeClass(v, true).Length > 0;

    internal static bool IsPersonClass(string? v) => SgRbcItemCatalog.NormalizeClass(v, false).Length > 0;

    /// <summary>
    /// A fund counts as recognised when its normalised form is not empty.
    /// </summary>
    internal static bool IsFund(string? v) => SgRbcItemCatalog.NormalizeFund(v).Length > 0;

    /// <summary>The matching adjustment portfolio names of the rows, normalised.</summary>
    internal static IEnumerable<string> Portfolios(IEnumerable<string?> names) => names.Select(SgRbcItemCatalog.NormalizePortfolio).Where(SgRbcItemCatalog.IsMaPortfolio);
}
