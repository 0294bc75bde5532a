/*
 * Checks a run's imported Australian LAGIC inputs and appends findings to the diagnostics
 * collection, each with a severity, sheet, field, message and remedy. Check first reports tab
 * inputs imported while the overlay is off, checks factor override reasons, and flags LAGIC_ rows
 * whose Id matches no position; these run whether or not the overlay is on. When it is on, each
 * liability is classified once and the company type is taken from settings or inferred, and that
 * type decides which class and column mismatches are reported. The last two checks cover a missing
 * ASX 200 dividend yield when equities exist and a missing AUD rate for a non-AUD reporting
 * currency.
 */
using MimeNo.Engine.Australia;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Import diagnostics of the Australian LAGIC workbook block: misplaced columns,
/// either company type referenced by the data, and inputs that the overlay cannot
/// act on. Nothing here throws — the import stays usable, and every finding points
/// to the sheet, column and row to fix.
/// </summary>
internal static class AustraliaImportChecks
{
    /// <summary>
    /// Counts are formatted with "N0" in the invariant culture, so 1234 reads "1,234" on any
    /// machine locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The checks run in a fixed order: the checks above the early return apply even when the
    /// overlay is off, and the rest apply only when it is on.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A null Lagic becomes empty inputs, and a null RegulatoryCalculations counts as switched
        // off, so the counts and lookups below need no null checks.
        var lagic = run.Lagic ?? new LagicInputs();
        var enabled = run.RegulatoryCalculations?.AustraliaLagic ?? false;
        // Only tab items and factor overrides are counted, not LAGIC_ columns on position rows;
        // for example, 3 items and 2 overrides give "5 LAGIC tab input(s)".
        var supplied = lagic.Items.Count + lagic.FactorOverrides.Count;
        if (!enabled && supplied > 0)
            diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "Selection",
                $"{supplied.ToString("N0", Inv)} LAGIC tab input(s) were imported, but the Australia LAGIC overlay is switched off.",
                "Set CalculateLAGIC to TRUE on the LAGIC tab or tick Australia LAGIC on the Overview page to calculate it.");

        // Factor override reasons are checked whether or not the overlay is enabled.
        FactorOverrideWorkbookRules.CheckReasons(diagnostics, "LAGIC", lagic.FactorOverrides);

        // -------- LAGIC_ columns must match the id on the same row ----------
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Liability Ids are compared without regard to case, as asset Ids are.
        var liabIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Derivative and securities financing Ids share one set, so a LAGIC_ trade row may match
        // either kind.
        var tradeIds = run.Derivatives.Select(x => x.Id).Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Raises at most one warning per table and lists the first ten unmatched Ids, then ", …"
        // when there are more. For example, 12 unmatched Ids give ten names and an ellipsis.
        void CheckOrphans(string what, IEnumerable<string> ids, HashSet<string> known, string table)
        {
            // Distinct with case-insensitive comparison means "a1" and "A1" count as one unmatched
            // Id.
            var orphans = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (orphans.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, table, "LAGIC_ columns",
                    $"LAGIC_ values on {orphans.Count.ToString("N0", Inv)} row(s) do not match a {what} Id and are not used: "
                    + string.Join(", ", orphans.Take(10)) + (orphans.Count > 10 ? ", …" : string.Empty) + ".",
                    "Check the Id of the row; the values apply to the position with the same Id.");
        }
        CheckOrphans("asset", lagic.Assets.Select(x => x.AssetId), assetIds, "Assets");
        CheckOrphans("liability", lagic.Liabilities.Select(x => x.LiabilityId), liabIds, "Liabilities");
        CheckOrphans("trade", lagic.Trades.Select(x => x.TradeId), tradeIds, "Trades");

        if (!enabled) return; // Base mode: nothing further reads these inputs.

        // Ids that differ only in case count as the same LiabilityId. When a liability has
        // more than one LAGIC_ row, the first one is used.
        var lines = lagic.Liabilities.GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Each liability is paired with its LAGIC_ row, or null when it has none, and with the
        // class from the first item of ResolveClass. All of the company-type checks below reuse
        // this list.
        var liabClasses = run.Liabilities.Select(l => (Block: l, Lagic: lines.GetValueOrDefault(l.Id),
            Class: LagicClassifier.ResolveClass(l, lines.GetValueOrDefault(l.Id)).Item1)).ToList();

        // -------- A general insurer has no life product groups, and vice versa -----
        var settings = lagic.Settings ?? new LagicSettingsInput();
        // An empty normalised value triggers inference from the liability classes.
        var companyType = LagicItemCatalog.NormalizeCompanyType(settings.CompanyType);
        if (companyType.Length == 0)
        {
            // Life is inferred only when some block has a life class and none has a general class
            // other than "Other". One life block plus one "Other" block gives Life. One life block
            // plus one non-Other general block gives General. No liabilities at all gives General.
            var life = liabClasses.Any(x => LagicItemCatalog.IsLifeClass(x.Class));
            var general = liabClasses.Any(x => LagicItemCatalog.IsGeneralClass(x.Class) && x.Class != "Other");
            companyType = life && !general ? "Life" : "General";
            diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "Company type",
                $"CompanyType is blank: LAGIC uses {companyType} from the liabilities.",
                $"Set CompanyType to {string.Join(" or ", LagicItemCatalog.CompanyTypes)} on the LAGIC tab.");
        }

        // Only the exact normalised value "Life" takes this branch, and every other value is
        // handled as a general insurer.
        if (companyType == "Life")
        {
            // A life block with no component terms cannot project its insurance risk.
            var premiumLife = liabClasses
                .Where(x => LagicItemCatalog.IsLifeClass(x.Class)
                    && LagicClassifier.ModelKind(x.Block, x.Class) == MimeNo.Engine.Canada.LicatModelKind.None)
                .Select(x => x.Block.Id).ToList();
            // These are life-class blocks for which LagicClassifier.ModelKind returns None. At
            // most ten Ids are listed, with no ellipsis after them.
            if (premiumLife.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "LAGIC", "Insurance risk",
                    $"{premiumLife.Count.ToString("N0", Inv)} life block(s) have no insurance component terms, so their LPS 115 insurance risk is not measured: "
                    + string.Join(", ", premiumLife.Take(10)) + ".",
                    "Give the blocks ProjectionMode 'Insurance component projection' with a policy count and decrements, or set LAGIC_Class to Excluded — no insurance risk.");

            // A general-insurance class on a life company is misplaced: no LPS 115
            // insurance risk is measured for that block.
            var generalInLife = liabClasses.Where(x => LagicItemCatalog.IsGeneralClass(x.Class))
                .Select(x => x.Block.Id).ToList();
            // Selects every block whose class IsGeneralClass accepts, whether the class was set
            // explicitly or resolved.
            if (generalInLife.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "LAGIC", "Insurance risk",
                    $"{generalInLife.Count.ToString("N0", Inv)} liability block(s) of a life company have a general insurance class (or no class identified), so no LPS 115 insurance risk is measured for them: "
                    + string.Join(", ", generalInLife.Take(10)) + ".",
                    "Set LAGIC_Class on the Liabilities tab to a life product group (Life — …) or to Excluded — no insurance risk.");

            // These settings only affect general insurers, so a value here is reported as advice,
            // not as an error.
            if (settings.LendersMortgageInsurer)
                diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "LendersMortgageInsurer",
                    "LendersMortgageInsurer applies to general insurers only: it is ignored for a life company.",
                    "Set it to FALSE or set CompanyType to General.");
            if (LagicItemCatalog.NormalizeInsurerCategory(settings.InsurerCategory).Length > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "InsurerCategory",
                    "InsurerCategory (D or E) applies to general insurers only: a life company's minimum PCA is A$10 million.",
                    "Clear InsurerCategory or set CompanyType to General.");

            // Counts LAGIC_ liability rows, not liabilities, so orphan and duplicate rows are
            // included. Category, Business and Component are read with Length, so they must be
            // non-null strings.
            var generalColumns = lagic.Liabilities.Count(x =>
                x.Category.Length > 0 || x.Business.Length > 0 || x.Component.Length > 0
                || x.RiskMargin != null || x.Mnwp != null);
            if (generalColumns > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "LAGIC_ columns",
                    $"LAGIC_Category, LAGIC_Business, LAGIC_Component, LAGIC_RiskMargin and LAGIC_Mnwp apply to general insurers: they are not used on {generalColumns.ToString("N0", Inv)} row(s) of this life company.",
                    "Leave them blank, or set CompanyType to General.");
        }
        else
        {
            // In the general branch, every life-class block is listed, whether or not it has
            // component terms.
            var life = liabClasses.Where(x => LagicItemCatalog.IsLifeClass(x.Class))
                .Select(x => x.Block.Id).ToList();
            if (life.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "LAGIC", "Insurance risk",
                    $"{life.Count.ToString("N0", Inv)} liability block(s) of a general insurer have a life product group, so no GPS 115 insurance risk is measured for them: "
                    + string.Join(", ", life.Take(10)) + ".",
                    "Set LAGIC_Class on the Liabilities tab to a GPS 001 class of business, or set CompanyType to Life.");

            // A block of class Other with no category is assumed to be risk category B.
            var unclassified = liabClasses
                .Where(x => x.Class == "Other"
                    && LagicItemCatalog.NormalizeRiskCategory(x.Lagic?.Category).Length == 0)
                .Select(x => x.Block.Id).ToList();
            // A block with no LAGIC_ row passes a null category, which is included when it
            // normalises to empty. Such a block is therefore reported when its class is "Other".
            if (unclassified.Count > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "LAGIC", "Insurance risk",
                    $"{unclassified.Count.ToString("N0", Inv)} general insurance block(s) of class Other have no LAGIC_Category"
                    + ", so risk category B is assumed: " + string.Join(", ", unclassified.Take(10)) + ".",
                    $"Set LAGIC_Class to a GPS 001 class of business or LAGIC_Category to {string.Join(", ", LagicItemCatalog.RiskCategories)} (the Appointed Actuary's allocation).");

            // Item returns a nullable value. Per-block margins matter only when the tab-level
            // RiskMarginRate is absent.
            if (!lagic.Item("RiskMarginRate").HasValue)
            {
                // A general-class block with no LAGIC_ row has a null RiskMargin, so it is listed
                // too.
                var noMargin = liabClasses.Where(x => LagicItemCatalog.IsGeneralClass(x.Class) && x.Lagic?.RiskMargin == null)
                    .Select(x => x.Block.Id).ToList();
                if (noMargin.Count > 0)
                    diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "Risk margin",
                        $"{noMargin.Count.ToString("N0", Inv)} general insurance block(s) have no LAGIC_RiskMargin and there is no RiskMarginRate item: their GPS 340 liabilities are the central estimate only.",
                        "Enter the diversified risk margin of each block in LAGIC_RiskMargin, or RiskMarginRate on the LAGIC tab.");
            }

            // Sums filled LAGIC_Fund cells across the asset, liability and trade rows; for
            // example, 2 asset rows and 1 trade row give 3.
            var lifeColumns = lagic.Assets.Count(x => x.Fund.Length > 0) + lagic.Liabilities.Count(x => x.Fund.Length > 0)
                + lagic.Trades.Count(x => x.Fund.Length > 0);
            if (lifeColumns > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "LAGIC_Fund",
                    $"LAGIC_Fund is filled on {lifeColumns.ToString("N0", Inv)} row(s), but a general insurer has one fund (Company): the values are not used.",
                    "Leave LAGIC_Fund blank, or set CompanyType to Life.");

            // Counts liability rows that carry any life-only column. A row with several of them
            // still counts once.
            var lifeOnly = lagic.Liabilities.Count(x => x.OrcBusiness.Length > 0 || x.PriorLiability != null || x.Payments12m != null);
            if (lifeOnly > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "Liabilities", "LAGIC_ columns",
                    $"LAGIC_OrcBusiness, LAGIC_PriorLiability and LAGIC_Payments12m apply to life companies: they are not used on {lifeOnly.ToString("N0", Inv)} row(s) of this general insurer.",
                    "Leave them blank, or set CompanyType to Life.");
        }

        // -------- the asx200 dividend yield ----------------------------
        // Without a dividend yield the equity stress uses its built-in assumption, so
        // this is advice rather than an error.
        if (!lagic.Item("Asx200DividendYield").HasValue)
        {
            // A duplicate AssetId, compared without regard to case, keeps its first row, in the
            // same way as the liability lookup above.
            var assetLines = lagic.Assets.GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // A LAGIC_Category that normalises to a known asset category overrides the asset's own
            // AssetClass. For example, an "Equity" asset whose LAGIC_Category normalises to a
            // non-equity category is not counted. An asset without a category falls back to the
            // AssetClass values "Equity" or "Fund / CIU".
            var equities = run.Assets.Count(a =>
            {
                // An asset with no LAGIC_ row passes a null category, so its AssetClass decides.
                var category = LagicItemCatalog.NormalizeCategory(assetLines.GetValueOrDefault(a.Id)?.Category,
                    LagicItemCatalog.AssetCategories);
                return category.Length > 0
                    ? LagicItemCatalog.IsEquity(category) || category == "Fund — mixed"
                    : a.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase)
                      || a.AssetClass.Equals("Fund / CIU", StringComparison.OrdinalIgnoreCase);
            });
            // The advice is raised only when at least one asset counts as equity; without equities
            // the missing yield has no effect.
            if (equities > 0)
                diagnostics.Add(WorkbookIssueSeverity.Information, "LAGIC", "Equity stress",
                    "There is no Asx200DividendYield on the LAGIC tab, so the equity stress uses the built-in dividend yield assumption.",
                    "Enter the dividend yield of the S&P/ASX 200 at the reporting date (12 months of dividends ÷ index level).");
        }

        // -------- multi-currency: the AUD thresholds need an AUD rate ---------
        if (!run.ReportingCurrency.Equals("AUD", StringComparison.OrdinalIgnoreCase))
        {
            // This is the rate returned for converting AUD to the reporting currency.
            double rateToAud;
            // Three kinds of lookup failure become NaN and are reported as a missing rate below.
            // Exceptions of other types are not caught here.
            try { rateToAud = MimeNo.Engine.FxConverter.Rate(run, "AUD", run.ReportingCurrency); }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { rateToAud = double.NaN; }
            // A NaN, infinite, zero or negative rate gives the warning, because the AUD thresholds
            // would then be compared with unconverted amounts.
            if (!double.IsFinite(rateToAud) || rateToAud <= 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Setup", "FX rates",
                    $"There is no AUD exchange rate, so the LAGIC minimum PCA and asset concentration thresholds (set in AUD) are applied to {run.ReportingCurrency} amounts.",
                    "Add an AUD rate to the FX rates on the Setup tab.");
        }
    }
}
