using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MimeNo.Localization;

namespace MimeNo.Services;

/// <summary>
/// Translates the English text stored in a workbook's cells into the user's
/// workbook language, for every display tab. Literal text cells are localised
/// through the dictionary; formulas are not text to translate and are skipped
/// outright.
///
/// A formula may depend on a literal, and that dependency has to survive the
/// translation. So every string quoted inside a formula is collected first, and
/// a literal cell holding one of those strings keeps its English value, so that
/// a formula comparing against it still matches.
///
/// The input tabs hold the user's own data and are left untouched.
/// </summary>
public static class WorkbookTranslator
{
    /// <summary>
    /// Captures the body of each double-quoted formula string, treating a doubled quote as part of
    /// the body rather than its end.
    /// </summary>
    private static readonly Regex Quoted = new(@"""((?:[^""]|"""")*)""", RegexOptions.CultureInvariant);

    public static readonly IReadOnlySet<string> InputSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Settings", "Setup", "Options", "Overview", "Checks", "Guide", "Start Here", "StartHere", "Manifest", "FieldGuide",
        "Assets", "Liabilities", "Other Liabilities", "OtherLiabilities", "Derivatives", "Securities Financing",
        "SFTs", "Holdings", "Trades", "Funds", "Fund Holdings", "Fund Allocations", "Cashflows",
        "LiabilityCashflows", "Curves", "MarketCurves", "RegimeCurves", "S2Curves", "ICSCurves", "BuiltCurves",
        "ALVIRIO_Market", "ICS_Market", "FXRates", "RatingMappings", "ScalarParameters", "SpreadParameters",
        "CurrencyParameters", "KeyRateBuckets", "InflationIndexData", "InflationCurves", "InflationSeasonality",
        "PortfolioMix", "OtherScrInputs", "Other SCR Inputs", "Other SCR Matrix", "UnderwritingStress",
        "UnderwritingStressInputs",
        "Underwriting Stress", "Tailored Stresses", "Volatility Adjustment", "Capital Model", "CapitalModel",
        "Securitisation Deals", "Securitisation Pools", "Securitisation Tranches", "CDS Constituents",
        "ProjectionScenarios", "ProjectionCurveShocks", "ProjectionYieldCurves", "ProjectionBRATEDOR", "ProjectionSpreadShocks",
        "ProjectionEquityShocks", "ProjectionFXPaths", "ICSAssetClassifications", "ICSAssetRatings", "ICSRiskChargeInputs",
        "ICSOperationalRiskInputs", "ICSCapitalResources", "ICSBalanceSheetInputs", "ICSCurrencyStresses",
        "ICSConcentrationSettings", "ICSConcentrationExposures", "ICSLiabilityAssignments", "ICSLifeGroups",
        "Solvency II", "NAIC", "NAIC Asset Workpapers",
        "NAIC Statutory BS", "NAIC Projection Components", "NAIC Projection Capital", "NAIC Projection Life Capital",
        "NAIC Projected Statutory BS", "NAIC Projected BS Controls", "NAIC P&C Projection Components",
        "NAIC P&C Projection Capital", "NAIC P&C Proj Capital Lines", "NAIC P&C Projection Formula",
        "NAIC Health Proj Components", "NAIC Health Proj Capital", "NAIC Health Proj Cap Lines",
        "NAIC Health Proj Formula", "BMA", "SBA", "SBAHedges", "LICAT", "MCT", "CROSS", "LAGIC", "HKRBC", "SGRBC",
        "SST", "SAM", "S&P"
    };

    public static void Translate(XLWorkbook workbook) => Translate(workbook, Localizer.Current);

    public static void Translate(XLWorkbook workbook, string language)
    {
        // English workbooks already hold the dictionary's source text, so both passes are skipped.
        if (Localizer.Normalise(language) == "en")
        {
            return;
        }

        // English strings quoted inside any formula: a literal cell holding one
        // of them keeps its English value so the formula still matches it.
        var owned = new HashSet<string>(StringComparer.Ordinal);
        // This pass covers every tab, input tabs included, because a display cell's text can be
        // referenced by a formula anywhere in the workbook.
        foreach (var sheet in workbook.Worksheets)
        {
            foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.Contents))
            {
                if (!cell.HasFormula)
                {
                    continue;
                }

                foreach (Match literal in Quoted.Matches(cell.FormulaA1))
                {
                    // Formula text escapes a quote as two quotes; undoing that makes the stored
                    // string equal to the cell value it is compared with.
                    owned.Add(literal.Groups[1].Value.Replace("\"\"", "\"", StringComparison.Ordinal));
                }
            }
        }

        foreach (var sheet in workbook.Worksheets)
        {
            // The input tabs are the user's own data: a cell there can hold
            // English text that happens to equal a dictionary key while naming
            // no display element, so they are left as they are.
            if (InputSheets.Contains(sheet.Name))
            {
                continue;
            }

            foreach (var cell in sheet.CellsUsed(XLCellsUsedOptions.Contents))
            {
                // Only literal text is translated; numbers, dates and booleans keep their values,
                // and formula results are recomputed from their own text.
                if (cell.HasFormula || cell.DataType != XLDataType.Text)
                {
                    continue;
                }

                var text = cell.GetString();
                // Empty text has nothing to look up, and strings a formula quotes must stay
                // English for the comparison to hold.
                if (text.Length == 0 || owned.Contains(text))
                {
                    continue;
                }

                var translated = Localizer.Translate(text, language);
                // Writing only on an actual change leaves untranslated cells as they were instead
                // of rewriting the same value.
                if (!string.Equals(translated, text, StringComparison.Ordinal))
                {
                    cell.Value = translated;
                }
            }
        }
    }
}
