/*
 * Fills the import diagnostics from a loaded run model. It records the size of each position
 * collection, flags duplicate IDs and runs a long fixed sequence of domain and jurisdiction
 * checks, each adding issues to the same diagnostics object. It then resolves ICS credit ratings
 * for rated assets, notes a missing solvency side, tests FX conversion for every currency in use
 * and reports cashflow series with no owner. The last three calls work on the full issue list, so
 * any new check must be added before them.
 */
using System.Text.Json; 
using ClosedXML.Excel;
using MimeNo.Models;
using MimeNo.Engine.Ics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    public static void EnrichFromRun(WorkbookImportDiagnostics diagnostics, MimeNo.Models.RunModel run)
    {
        // The counts are copied straight from the run before any check runs; they do not depend on
        // whether the checks later find problems.
        diagnostics.AssetCount = run.Assets.Count;
        diagnostics.LiabilityCount = run.Liabilities.Count;
        diagnostics.DerivativeCount = run.Derivatives.Count;
        diagnostics.SecuritiesFinancingCount = run.SecuritiesFinancingTransactions.Count;
        diagnostics.OtherLiabilityCount = run.OtherLiabilities.Count;
        diagnostics.FundCount = run.Funds.Count;
        diagnostics.CashflowSeriesCount = run.Cashflows.Count;
        // Only these five collections are checked for repeated IDs; funds and cashflow series are
        // counted but not checked.
        CheckDuplicateModelIds(diagnostics, "Assets", run.Assets.Select(static x => x.Id));
        CheckDuplicateModelIds(diagnostics, "Liabilities", run.Liabilities.Select(static x => x.Id));
        CheckDuplicateModelIds(diagnostics, "Derivatives", run.Derivatives.Select(static x => x.Id));
        CheckDuplicateModelIds(diagnostics, "Securities Financing", run.SecuritiesFinancingTransactions.Select(static x => x.Id));
        CheckDuplicateModelIds(diagnostics, "Other Liabilities", run.OtherLiabilities.Select(static x => x.Id));
        // Each check appends to the shared diagnostics. The order here sets the order in which
        // issues are added, but SortIssues reorders them at the end.
        CheckCapitalModelInputs(diagnostics, run);
                CheckSolvencyIiRuleSet(diagnostics, run);
                CheckOtherScrParameterRanges(diagnostics, run);
                CheckRegulatoryParameterValues(diagnostics, run);
                CheckSecuritisationHoldings(diagnostics, run);
                CheckSecuritisationStructures(diagnostics, run);
                SolvencyIiMarketImportChecks.Check(diagnostics, run);
                SolvencyIiCapitalImportChecks.Check(diagnostics, run);
                MatchingAdjustmentImportChecks.Check(diagnostics, run);
                ProductValuationImportChecks.Check(diagnostics, run);
                LoanImportChecks.Check(diagnostics, run);
                CountryImportChecks.Check(diagnostics, run);
                RealEstateImportChecks.Check(diagnostics, run);
                SecuritisationTermsImportChecks.Check(diagnostics, run);
                AssetTypeImportChecks.Check(diagnostics, run);
                InvestmentKindImportChecks.Check(diagnostics, run);
                ProjectionImportChecks.Check(diagnostics, run);
                BermudaImportChecks.Check(diagnostics, run);
                CanadaImportChecks.Check(diagnostics, run); 
                        ChinaImportChecks.Check(diagnostics, run);
                AustraliaImportChecks.Check(diagnostics, run);
                HongKongImportChecks.Check(diagnostics, run);
                SingaporeImportChecks.Check(diagnostics, run);
                SwitzerlandImportChecks.Check(diagnostics, run);
                SouthAfricaImportChecks.Check(diagnostics, run);
                SandPImportChecks.Check(diagnostics, run);
                ReinsuranceImportChecks.Check(diagnostics, run);
                CurveBuildImportChecks.Check(diagnostics, run);
                PopulatedModelInputChecks.Check(diagnostics, run);
        CheckUnderwritingStressInputs(diagnostics, run);
        CheckIcsImportedInputs(diagnostics, run);
        CheckNaicImportedInputs(diagnostics, run);
        // The conflicting keys are computed once across all assets and passed to every Resolve
        // call, so each asset's resolution can see conflicts from the whole portfolio.
        var ambiguous = IcsCdrRatingMapper.ConflictingMappingKeys(run.Assets);
        // Assets with no ratings are skipped entirely and get neither a review warning nor a
        // precedence note.
        foreach (var asset in run.Assets.Where(static x => x.Ratings.Count > 0))
        {
            // LastOrDefault means that when several classification rows match an asset ID,
            // ignoring case, the last row wins.
            var fallback = run.IcsAssetClassifications.LastOrDefault(x => string.Equals(x.AssetId, asset.Id, StringComparison.OrdinalIgnoreCase));
            // The reinsurance flag is true only when the trimmed exposure class equals
            // "Reinsurance", ignoring case. A missing classification row gives false.
            var resolution = IcsCdrRatingMapper.Resolve(asset, IcsCdrRatingMapper.RemainingMaturity(run, asset), string.Equals(fallback?.CreditExposureClass?.Trim(), "Reinsurance", StringComparison.OrdinalIgnoreCase), ambiguous);
            // The message joins, with spaces, the notes of the assessments whose status is "Review
            // required".
            if (resolution.HasIssues) diagnostics.Add(WorkbookIssueSeverity.Warning, "ICSAssetRatings", asset.Id, string.Join(" ", resolution.Assessments.Where(x => x.Status == "Review required").Select(x => x.Note)), "Review the ICS rating inputs in the asset editor. Rejected ratings are not treated as eligible; see the ICS Rating Audit sheet.");
            // Only a supplied category from 1 to 7 inclusive triggers this note. For example, a
            // supplied 3 with an automatic result of 5 reads "Supplied ICS RC3 takes precedence
            // over the automatic RC5 result".
            if (fallback?.RatingCategory is >= 1 and <= 7) diagnostics.Add(WorkbookIssueSeverity.Information, "ICSAssetRatings", asset.Id, $"Supplied ICS RC{fallback.RatingCategory} takes precedence over the automatic {(resolution.Category is null ? "Unrated" : $"RC{resolution.Category}")} result.", "To use the automatic CDR selection, clear ICS_RatingCategory on Assets (or RatingCategory in an older ICSAssetClassifications table) or use the asset editor's automatic-rating option.");
        }
        // Among assets, only equity or fund positions count as asset side. A run holding only
        // bonds and liabilities is reported as missing its asset side unless it has derivatives or
        // financing transactions.
        var hasAssetSide = run.Assets.Any(static x => x.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase) || x.IsFund);
        if (run.Derivatives.Count > 0 || run.SecuritiesFinancingTransactions.Count > 0) hasAssetSide = true;
        var hasLiabilitySide = run.Liabilities.Count > 0 || run.OtherLiabilities.Count > 0;
        if (!hasAssetSide || !hasLiabilitySide)
        {
            // With neither side present, the text reads "asset and liability sides".
            var missing = !hasAssetSide && !hasLiabilitySide ? "asset and liability sides" : !hasAssetSide ? "asset side" : "liability side";
            diagnostics.Add(WorkbookIssueSeverity.Information, "Workbook", string.Empty, $"The run has no {missing}. Valuation and applicable capital calculations can continue, but the solvency ratio will be shown as N/A.", "Add both asset-side and liability-side positions only when you want a complete insurer solvency ratio.");
        }
        // The set ignores case, so "usd" and "USD" are checked once. It is seeded with the
        // reporting currency, which the loop below skips.
        var fxBuyCurrencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { run.ReportingCurrency };
        AddCurrencies(fxBuyCurrencies, run.Assets.Select(static x => x.Currency));
        AddCurrencies(fxBuyCurrencies, run.Liabilities.Select(static x => x.Currency));
        AddCurrencies(fxBuyCurrencies, run.OtherLiabilities.Select(static x => x.Currency));
        AddCurrencies(fxBuyCurrencies, run.SecuritiesFinancingTransactions.Select(static x => x.Currency));
        AddCurrencies(fxBuyCurrencies, run.Funds.Select(static x => x.Currency));
        // Each derivative contributes the currencies of its two legs.
        AddCurrencies(fxBuyCurrencies, run.Derivatives.SelectMany(static x => new[] { x.Leg1.Currency, x.Leg2.Currency }));
        // Sorting gives the FX warnings a stable alphabetical order.
        foreach (var currency in fxBuyCurrencies.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (!currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase) && !MimeNo.Engine.FxConverter.TryRate(run, currency, run.ReportingCurrency, out _))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "FXRates", currency, $"No direct or triangulatable FX path is available from {currency} to {run.ReportingCurrency}.", "Add a positive FX rate that connects the currency to the reporting-currency graph.");
        }
        // Only asset and liability IDs count as owners, so a series pointing at any other record
        // is reported as an orphan.
        var ownerIds = run.Assets.Select(static x => x.Id).Concat(run.Liabilities.Select(static x => x.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Owner IDs are de-duplicated ignoring case and capped at the first 20, so a large
        // mismatch yields at most 20 warnings.
        foreach (var orphan in run.Cashflows.Where(x => !ownerIds.Contains(x.OwnerId)).Select(static x => x.OwnerId).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToList())
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Cashflows", orphan, "The cashflow series refers to an owner ID that is not present in Assets or Liabilities.", "Correct the OwnerId or add the missing asset/liability record.");
        diagnostics.MarkInactiveWarningsAsInformation(run);
        diagnostics.MarkDocumentationWarningsAsInformation();
        diagnostics.SortIssues();
    }
}
