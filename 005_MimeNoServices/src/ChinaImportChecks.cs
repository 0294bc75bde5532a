/*
 * Checks the China C-ROSS part of an imported run and records Information or Warning entries in
 * the diagnostics collector without changing the run. Some checks run whether or not the overlay
 * is on: the switch mismatch, factor override reasons, CROSS_ Ids that match no asset, liability
 * or trade, and hedged asset lists. The rest run only when ChinaCross is set: the SARMRA score,
 * company type, liability line, catastrophe and CNY rate checks. Orphans is the shared Id-matching
 * step.
 */
using System.Globalization;
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.China;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Checks specific to the China C-ROSS workbook: the regulatory switch, the sheet's own pairing rules and the
/// regulator columns that cannot be derived from the rest of the model.
/// </summary>
internal static class ChinaImportChecks
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // A null Cross is read as empty inputs, so the counts and lists below are zero or empty.
        CrossInputs cross = run.Cross ?? new CrossInputs();
        // A null RegulatoryCalculations counts as the overlay being off.
        var calculated = run.RegulatoryCalculations?.ChinaCross ?? false;

        // Any CROSS tab input shows the sheet was filled in; for example, 3 items and 2 overrides
        // report "5 CROSS tab input(s)".
        var sheetSwitch = cross.Items.Count + cross.FactorOverrides.Count;
        if (!calculated && sheetSwitch > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "CROSS", "Selection",
                sheetSwitch.ToString("N0", Inv) + " CROSS tab input(s) were imported, but the China C-ROSS overlay is switched off.",
                "Set CalculateCROSS to TRUE on the CROSS tab or tick China C-ROSS on the Overview page to calculate it.");
        }

        FactorOverrideWorkbookRules.CheckReasons(diagnostics, "CROSS", cross.FactorOverrides);

        // Id sets ignore case, so "a1" on a CROSS_ column matches the position "A1".
        var assetIds = run.Assets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liabilityIds = run.Liabilities.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A CROSS trade row may name either a derivative or a financing trade, so both feed the
        // orphan check; the hedged asset check below narrows to derivatives.
        var tradeIds = run.Derivatives.Select(x => x.Id)
            .Concat(run.SecuritiesFinancingTransactions.Select(x => x.Id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        Orphans(diagnostics, "asset", cross.Assets.Select(x => x.AssetId), assetIds, "Assets");
        Orphans(diagnostics, "liability", cross.Liabilities.Select(x => x.LiabilityId), liabilityIds, "Liabilities");
        Orphans(diagnostics, "trade", cross.Trades.Select(x => x.TradeId), tradeIds, "Trades");

        var derivativeIds = run.Derivatives.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var line in cross.Trades.Where(x => x.HedgedAssets.Length > 0))
        {
            if (!derivativeIds.Contains(line.TradeId))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Trades", "CROSS_HedgedAssets",
                    line.TradeId + ": CROSS_HedgedAssets is only used on equity derivatives, not on a financing trade.",
                    "Clear the cell.");
                continue;
            }

            // The list is split on commas with entries trimmed and blanks dropped, so "A1, ,B2 "
            // yields A1 and B2, and each one that is not an asset Id is reported.
            var unknown = line.HedgedAssets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => !assetIds.Contains(x)).ToList();
            if (unknown.Count > 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Trades", "CROSS_HedgedAssets",
                    $"{line.TradeId}: CROSS_HedgedAssets names {string.Join(", ", unknown)}, which {(unknown.Count == 1 ? "is not an asset Id" : "are not asset Ids")}; " +
                    $"no offset is given for {(unknown.Count == 1 ? "it" : "them")}.",
                    "List the Ids of the held equities that the short position hedges.");
            }
        }

        // The remaining checks concern the calculation itself, so they are skipped when the
        // overlay is off.
        if (!calculated)
        {
            return;
        }

        if (cross.Item("SarmraScore") is null)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "CROSS", "Control risk",
                "There is no SarmraScore on the CROSS tab, so the control risk minimum capital is not calculated (Q = 0).",
                "Enter the SARMRA score of the regulator's most recent assessment and, if known, the sector's base score SarmraBaseScore.");
        }

        // Rows sharing an Id, exactly or differing only in case, keep the first row.
        var lines = cross.Liabilities.GroupBy(x => x.LiabilityId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Every liability in the run is resolved, including those with no CROSS row, for which the
        // lookup passes null to ResolveLine.
        var liabilityLines = run.Liabilities
            .Select(l => (Input: l, Line: CrossClassifier.ResolveLine(l, lines.GetValueOrDefault(l.Id)).Line))
            .ToList();

        // The fallback named here is Life if any resolved line is a life line, else Property and
        // casualty.
        if (CrossItemCatalog.NormalizeCompanyType(cross.Settings.CompanyType).Length == 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Information, "CROSS", "Company type",
                "CompanyType is blank: C-ROSS uses " + (liabilityLines.Any(x => CrossItemCatalog.IsLifeLine(x.Line)) ? "Life" : "Property and casualty") + " from the liabilities.",
                "Set CompanyType to Life, Property and casualty or Reinsurer on the CROSS tab.");
        }

        // Life business is flagged only when its model kind is None, since those blocks have no
        // component terms to measure.
        var unstructured = liabilityLines
            .Where(x => CrossItemCatalog.IsLifeLine(x.Line) && CrossClassifier.ModelKind(x.Input, x.Line) == LicatModelKind.None)
            .Select(x => x.Input.Id).ToList();
        if (unstructured.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "CROSS", "Insurance risk",
                unstructured.Count.ToString("N0", Inv) + " life block(s) have no insurance component terms, so their C-ROSS life insurance risk is not measured: " +
                string.Join(", ", unstructured.Take(10)) + ".",
                "Give the blocks ProjectionMode 'Insurance component projection' with a policy count and decrements, or set CROSS_Line to a non-life line if they are short-term business.");
        }

        // The line resolved for a liability with no C-ROSS line is compared as this exact text.
        var unmapped = liabilityLines.Where(x => x.Line == "Excluded — no insurance risk").Select(x => x.Input.Id).ToList();
        if (unmapped.Count > 0)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, "CROSS", "Insurance risk",
                unmapped.Count.ToString("N0", Inv) + " liability block(s) have no C-ROSS line of business: " + string.Join(", ", unmapped.Take(10)) + ".",
                "Set CROSS_Line on the Liabilities tab.");
        }

        if (cross.Item("CatastropheRisk") is null)
        {
            // The note appears only if the run actually holds motor, property or agriculture
            // lines.
            if (liabilityLines.Any(x => x.Line is "Motor" or "Property" or "Agriculture"))
            {
                diagnostics.Add(WorkbookIssueSeverity.Information, "CROSS", "Catastrophe risk",
                    "Motor, property or agriculture business without CatastropheRisk on the CROSS tab: its catastrophe risk is 0.",
                    "Enter the catastrophe risk minimum capital from the Rule 4 regional factor tables.");
            }
        }

        // When reporting in CNY the thresholds need no conversion, so no rate is looked up.
        if (!run.ReportingCurrency.Equals("CNY", StringComparison.OrdinalIgnoreCase))
        {
            double rate;
            // Lookup failures of these three kinds become NaN and give the same warning as a zero
            // or negative rate; other exceptions are not caught.
            try { rate = FxConverter.Rate(run, "CNY", run.ReportingCurrency); }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { rate = double.NaN; }

            if (!double.IsFinite(rate) || rate <= 0)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Setup", "FX rates",
                    "There is no CNY exchange rate, so the C-ROSS size bands and concentration thresholds (set in CNY) are applied to " + run.ReportingCurrency + " amounts.",
                    "Add a CNY rate to the FX rates on the Setup tab.");
            }
        }
    }

    /// <summary>
    /// Reports CROSS_ Ids absent from the known set; `what` names the kind of Id in the message and
    /// `table` is the tab the entry is filed under.
    /// </summary>
    private static void Orphans(WorkbookImportDiagnostics diagnostics, string what, IEnumerable<string> ids, HashSet<string> known, string table)
    {
        // Duplicates are merged ignoring case, so "x1" and "X1" count once.
        var bad = ids.Where(x => !known.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (bad.Count > 0)
        {
            // Up to ten Ids are listed, with an ellipsis added when there are more.
            diagnostics.Add(WorkbookIssueSeverity.Warning, table, "CROSS_ columns",
                $"CROSS_ values on {bad.Count.ToString("N0", Inv)} row(s) do not match a {what} Id and are not used: " +
                string.Join(", ", bad.Take(10)) + (bad.Count > 10 ? ", …" : string.Empty) + ".",
                "Check the Id of the row; the values apply to the position with the same Id.");
        }
    }
}
