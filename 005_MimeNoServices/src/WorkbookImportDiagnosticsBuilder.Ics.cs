/*
 * Checks five ICS worksheets of an imported workbook (asset classifications, currency stresses,
 * risk-charge inputs, operational-risk inputs and capital resources) and records problems in a
 * shared WorkbookImportDiagnostics. Each check method follows the same path. It resolves its
 * header columns through TryGetIcsHeaders and returns early if that fails. It then walks the used
 * rows below the header row, skips rows that IcsRowHasAnyValue reports as empty, and files row
 * numbers into one list per kind of problem. Only after the loop are those lists turned into Error
 * or Warning issues through AddIcsRowsIssue, and the collected keys are handed to
 * AddIcsDuplicateKeys.
 */
using ClosedXML.Excel;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Services;

internal static partial class WorkbookImportDiagnosticsBuilder
{
    /// <summary>
    /// Validates each classification row cell by cell against the ICS choice lists and number
    /// rules. It only records findings: a row may land in several lists, and a row is never removed
    /// from the sheet.
    /// </summary>
    private static void CheckIcsAssetClassificationSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics)
    {
        // The last seven required headers are also the base set of optional numeric columns
        // checked later. Columns such as EconomicTreatment or the mortgage fields are not required
        // and are only validated when their header exists.
        string[] required = ["AssetId", "CreditExposureClass", "RatingCategory", "InDefault", "EquitySegment", "SpreadContributing",
            "ConnectedCounterpartyGroup", "MaturityYears", "CreditExposureAmount", "NonDefaultSpread", "EquityExposure", "RealEstateExposure",
            "NeutralAdjustedDampener", "EquityVolatilityCharge", "Source", "Note"];
        // When header resolution fails, no row checks run and only whatever TryGetIcsHeaders
        // itself recorded stays in diagnostics.
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow))
            return;

        // Each list holds sheet row numbers, which are reported after the loop. duplicateKeys
        // pairs the row number with the trimmed AssetId so that AddIcsDuplicateKeys can name the
        // clashing rows.
        var occupiedWithoutKey = new List<int>();
        var invalidRating = new List<int>();
        var invalidTreatment = new List<int>();
        var invalidFundConcentration = new List<int>();
        var invalidCreditClass = new List<int>();
        var invalidEquitySegment = new List<int>();
        var invalidEquityCategory = new List<int>();
        var missingEquityMarket = new List<int>();
        var missingInfrastructureEquityEvidence = new List<int>();
        var invalidBooleans = new List<int>();
        var invalidCreditBankConfirmation = new List<int>();
        var missingShortTermBankDurationInputs = new List<int>();
        var invalidMortgageBooleans = new List<int>();
        var invalidMortgagePerformanceStatus = new List<int>();
        var invalidMortgageLoanToValue = new List<int>();
        var missingMortgageSource = new List<int>();
        var invalidNumbers = new List<int>();
        var missingSource = new List<int>();
        var duplicateKeys = new List<(int Row, string Key)>();
        List<string> optionalNumberHeaders =
        [
            "MaturityYears", "CreditExposureAmount", "NonDefaultSpread", "EquityExposure", "RealEstateExposure",
            "NeutralAdjustedDampener", "EquityVolatilityCharge"
        ];
        // These optional columns are added only when present, because the numeric check below
        // indexes headers[header] directly and would throw on an absent key.
        if (headers.ContainsKey("CreditOriginalMaturityMonths")) optionalNumberHeaders.Add("CreditOriginalMaturityMonths");
        if (headers.ContainsKey("MortgageLoanToValue")) optionalNumberHeaders.Add("MortgageLoanToValue");
        if (headers.ContainsKey("MortgageDebtServiceCoverageRatio")) optionalNumberHeaders.Add("MortgageDebtServiceCoverageRatio");
        if (headers.ContainsKey("EquityCurrentIndex")) optionalNumberHeaders.Add("EquityCurrentIndex");
        if (headers.ContainsKey("EquityThreeYearAverageIndex")) optionalNumberHeaders.Add("EquityThreeYearAverageIndex");

        // Rows at or above the header row are excluded, so title or banner rows above the headers
        // are never validated.
        foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > headerRow))
        {
            if (!IcsRowHasAnyValue(row, headers)) continue;
            string? asset = row.Cell(headers["AssetId"]).GetString().Trim();
            // A populated row without AssetId is reported once and gets no further checks. It also
            // stays out of the duplicate-key list, so several keyless rows never count as
            // duplicates of each other.
            if (string.IsNullOrWhiteSpace(asset)) { occupiedWithoutKey.Add(row.RowNumber()); continue; }
            duplicateKeys.Add((row.RowNumber(), asset));

            var rating = row.Cell(headers["RatingCategory"]);
            // A blank rating is allowed. A filled one must be a whole number from 1 to 7, so 4
            // passes while 3.5, 0 and 8 are each flagged.
            if (!rating.IsEmpty() && (!TryReadFiniteNumber(rating, out double number) || number != Math.Round(number) || number < 1 || number > 7))
                invalidRating.Add(row.RowNumber());
            if (headers.TryGetValue("EconomicTreatment", out int treatment))
            {
                string? value = row.Cell(treatment).GetString().Trim();
                // The match ignores case, so a differently cased known treatment is accepted. A
                // blank value is not flagged.
                if (!string.IsNullOrWhiteSpace(value) && !IcsEconomicTreatments.All.Contains(value, StringComparer.OrdinalIgnoreCase))
                    invalidTreatment.Add(row.RowNumber());
            }
            // This is an optional boolean: a blank cell passes and only filled text that
            // TryReadWorkbookBoolean rejects is flagged.
            if (headers.TryGetValue("FundGrossConcentrationConfirmed", out int fundConcentration)
                && !string.IsNullOrWhiteSpace(row.Cell(fundConcentration).GetString())
                && !TryReadWorkbookBoolean(row.Cell(fundConcentration), out _))
            {
                invalidFundConcentration.Add(row.RowNumber());
            }
            // A populated but unrecognised choice must remain visibly flagged.
            string? creditClass = row.Cell(headers["CreditExposureClass"]).GetString().Trim();
            if (!string.IsNullOrWhiteSpace(creditClass) && !IcsCreditExposureClasses.All.Contains(creditClass, StringComparer.OrdinalIgnoreCase)) invalidCreditClass.Add(row.RowNumber());
            string? equitySegment = row.Cell(headers["EquitySegment"]).GetString().Trim();
            if (!string.IsNullOrWhiteSpace(equitySegment) && !IcsEquitySegments.All.Contains(equitySegment, StringComparer.OrdinalIgnoreCase)) invalidEquitySegment.Add(row.RowNumber());
            if (headers.TryGetValue("EquityCategory", out int equityCategory))
            {
                string? equityCategoryValue = row.Cell(equityCategory).GetString().Trim();
                if (!string.IsNullOrWhiteSpace(equityCategoryValue)
                    && !IcsEquityCategories.All.Contains(equityCategoryValue, StringComparer.OrdinalIgnoreCase))
                    invalidEquityCategory.Add(row.RowNumber());
                // This runs even when the category itself was flagged as unrecognised. A blank
                // category matches neither name, so a blank skips both equity follow-up checks.
                if (equityCategoryValue.Equals(
                        "Listed equity",
                        StringComparison.OrdinalIgnoreCase)
                    || equityCategoryValue.Equals(
                        "Infrastructure equity",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Listed and infrastructure equity both need a non-blank EquityListingMarket.
                    // A missing column counts the same as a blank cell.
                    if (!headers.TryGetValue("EquityListingMarket", out int listingMarket)
                        || string.IsNullOrWhiteSpace(row.Cell(listingMarket).GetString()))
                    {
                        missingEquityMarket.Add(row.RowNumber());
                    }
                }
                // Infrastructure equity is checked again for evidence, so one infrastructure row
                // can be flagged both here and for a missing market.
                if (equityCategoryValue.Equals(
                        "Infrastructure equity",
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (!headers.ContainsKey("InfrastructureEquityEvidence")
                        || string.IsNullOrWhiteSpace(row.Cell(headers["InfrastructureEquityEvidence"]).GetString()))
                        missingInfrastructureEquityEvidence.Add(row.RowNumber());
                }
            }
            // Unlike the optional booleans, these two cells have no blank guard. How a blank is
            // handled therefore rests on TryReadWorkbookBoolean, and a failure on either cell
            // flags the row once.
            if (!TryReadWorkbookBoolean(row.Cell(headers["InDefault"]), out _)
                || !TryReadWorkbookBoolean(row.Cell(headers["SpreadContributing"]), out _))
                invalidBooleans.Add(row.RowNumber());
            if (headers.TryGetValue("CreditBankRegulationConfirmed", out int bankRegulation)
                && !string.IsNullOrWhiteSpace(row.Cell(bankRegulation).GetString())
                && !TryReadWorkbookBoolean(row.Cell(bankRegulation), out _))
            {
                invalidCreditBankConfirmation.Add(row.RowNumber());
            }
            // Each of the three optional mortgage booleans is checked separately, and any filled
            // cell that is not a readable boolean adds the row number.
            foreach (string mortgageBoolean in new[] { "MortgageRepaymentDependsOnPropertyIncome", "MortgageRatedCommercial", "MortgageExposureNetOfProvisionsConfirmed" })
            {
                if (headers.TryGetValue(mortgageBoolean, out int booleanColumn)
                    && !string.IsNullOrWhiteSpace(row.Cell(booleanColumn).GetString())
                    && !TryReadWorkbookBoolean(row.Cell(booleanColumn), out _))
                {
                    invalidMortgageBooleans.Add(row.RowNumber());
                }
            }
            // Normalize returning null or empty marks the filled status text as unrecognised.
            if (headers.TryGetValue("MortgagePerformanceStatus", out int mortgageStatus)
                && !string.IsNullOrWhiteSpace(row.Cell(mortgageStatus).GetString())
                && string.IsNullOrEmpty(IcsMortgagePerformanceStatuses.Normalize(row.Cell(mortgageStatus).GetString())))
            {
                invalidMortgagePerformanceStatus.Add(row.RowNumber());
            }
            // Only a readable negative ratio is flagged here, so -0.1 is an error while 1.2 passes
            // with no cap. Non-numeric text in this column is caught by the optional-number check,
            // because the column was added to optionalNumberHeaders above.
            if (headers.TryGetValue("MortgageLoanToValue", out int mortgageLoanToValue)
                && TryReadFiniteNumber(row.Cell(mortgageLoanToValue), out double mortgageLoanToValueRatio)
                && mortgageLoanToValueRatio < 0)
            {
                invalidMortgageLoanToValue.Add(row.RowNumber());
            }
            // For a credit class that IcsMortgageFactors.IsMortgage accepts, a missing
            // MortgageSource column is treated the same as a blank cell.
            if (IcsMortgageFactors.IsMortgage(creditClass)
                && (!headers.TryGetValue("MortgageSource", out int mortgageSource)
                    || string.IsNullOrWhiteSpace(row.Cell(mortgageSource).GetString())))
            {
                missingMortgageSource.Add(row.RowNumber());
            }
            // The short-term regulated-bank class needs CreditBankRegulationConfirmed read as TRUE
            // and an original maturity in months within [0, 3). For example, a confirmed row with
            // 2.5 passes, while 3, -1, a blank confirmation or FALSE each flag the row.
            if (creditClass.Equals("Short-term regulated bank", StringComparison.OrdinalIgnoreCase)
                && (!headers.TryGetValue("CreditBankRegulationConfirmed", out int regulationConfirmed)
                    || !TryReadWorkbookBoolean(row.Cell(regulationConfirmed), out bool regulationIsConfirmed)
                    || !regulationIsConfirmed
                    || !headers.TryGetValue("CreditOriginalMaturityMonths", out int originalMaturityMonths)
                    || !TryReadFiniteNumber(row.Cell(originalMaturityMonths), out double originalMaturityMonthsValue)
                    || originalMaturityMonthsValue < 0 || originalMaturityMonthsValue >= 3))
            {
                missingShortTermBankDurationInputs.Add(row.RowNumber());
            }
            // A blank optional number is allowed. The row is flagged once however many of its
            // filled numeric cells fail to read as finite numbers.
            if (optionalNumberHeaders.Any(header => !row.Cell(headers[header]).IsEmpty() && !TryReadFiniteNumber(row.Cell(headers[header]), out _)))
                invalidNumbers.Add(row.RowNumber());
            if (string.IsNullOrWhiteSpace(IcsText(row, headers, "Source"))) missingSource.Add(row.RowNumber());
        }

        // Reporting follows the loop so that each problem kind becomes one issue listing all its
        // rows, with a fixed severity per kind.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications", occupiedWithoutKey,
            "A populated classification row has no AssetId key.", "Enter AssetId or clear the entire unused row.");
        // The suggestion text is built from IcsEconomicTreatments.All, so the listed choices
        // follow that collection.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", invalidTreatment,
            "EconomicTreatment is not recognised.", "Choose one of: " + string.Join(", ", IcsEconomicTreatments.All) + ". Unknown choices remain Partial.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications", invalidFundConcentration,
            "FundGrossConcentrationConfirmed must be TRUE or FALSE when populated.", "A blank field does not confirm gross-MAV concentration eligibility.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications", invalidRating,
            "RatingCategory must be an integer from 1 through 7 or blank.", "Correct the ICS rating category.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", invalidCreditClass,
            "CreditExposureClass is not recognised.", "Choose one of: " + string.Join(", ", IcsCreditExposureClasses.All) + ".");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", invalidEquitySegment,
            "EquitySegment is not recognised.", "Choose one of: " + string.Join(", ", IcsEquitySegments.All) + ".");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", invalidEquityCategory,
            "EquityCategory is not recognised.", "Choose one of: " + string.Join(", ", IcsEquityCategories.All) + ".");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", missingEquityMarket,
            "Listed/infrastructure equity has no EquityListingMarket.",
            "Enter the securities-exchange/equity-market country or code so L2-221/L2-222 can derive Developed/Emerging automatically.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", missingInfrastructureEquityEvidence,
            "Infrastructure equity has no Annex 3 qualification evidence.", "Document the evidence/reference supporting the ICS infrastructure-equity criteria.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications", invalidBooleans,
            "InDefault and SpreadContributing must each be TRUE or FALSE.", "Populate both boolean fields explicitly.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications",
            invalidCreditBankConfirmation, "CreditBankRegulationConfirmed must be TRUE or FALSE when populated.",
            "Correct the optional confirmation field; a blank field does not confirm eligibility.");
        // These rows stay a warning rather than an error. The text tells users to move bank debt
        // that is not eligible to the Corporate class.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications",
            missingShortTermBankDurationInputs,
            "The 0.4% short-term regulated-bank factor lacks L2-250 eligibility inputs.",
            "Confirm Basel bank regulation and enter original maturity in months: 0 for demand deposits, otherwise strictly less than 3. Other bank debt uses Corporate.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications",
            invalidMortgageBooleans, "A populated mortgage boolean must be TRUE or FALSE.",
            "Blank means unknown for income-dependence/rated-commercial fields; it is not FALSE.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications",
            invalidMortgagePerformanceStatus,
            "MortgagePerformanceStatus is not recognised.",
            "Choose Performing, Delinquent, Foreclosure or Non-performing and document the footnote 28 assessment.");
        // The ratio is a decimal fraction, so 0.80 means 80%.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications",
            invalidMortgageLoanToValue, "MortgageLoanToValue cannot be negative.",
            "Enter a non-negative decimal ratio, e.g. 0.80 for 80%; do not cap exposures above 100%.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", missingMortgageSource,
            "Mortgage credit data has no MortgageSource; the mortgage capital will be Partial.",
            "Fill in the optional mortgage fields and MortgageSource; the shared pricing and default assumptions do not set the ICS mortgage treatment.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSAssetClassifications", invalidNumbers,
            "A populated optional exposure/override/index field is not a finite number.", "Enter a finite numeric value or clear the optional cell.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSAssetClassifications", missingSource,
            "The classification source is blank.", "Document the source for each explicit classification/override row.");
        // Duplicate detection runs last, over every keyed row, including rows already flagged for
        // other problems.
        AddIcsDuplicateKeys(diagnostics, "ICSAssetClassifications", duplicateKeys);
    }

    /// <summary>
    /// Each row is keyed by its pair of currencies and needs a stress strictly above 0 and at most
    /// 1.
    /// </summary>
    private static void CheckIcsCurrencyStressSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics)
    {
        string[] required = ["ReportingCurrency", "ForeignCurrency", "Stress", "Source", "Note"];
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow)) return;
        var invalidRows = new List<int>();
        var missingSource = new List<int>();
        var duplicateKeys = new List<(int Row, string Key)>();
        foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > headerRow))
        {
            if (!IcsRowHasAnyValue(row, headers)) continue;
            // Both codes are trimmed and upper-cased, so "usd" and "USD" count as the same
            // currency for both the equality test and the key.
            string reporting = row.Cell(headers["ReportingCurrency"]).GetString().Trim().ToUpperInvariant();
            string foreign = row.Cell(headers["ForeignCurrency"]).GetString().Trim().ToUpperInvariant();
            // With reporting USD and foreign EUR, a stress of 0.25 or 1 passes, while 0, 1.5,
            // text, or USD against USD flags the row.
            if (string.IsNullOrWhiteSpace(reporting) || string.IsNullOrWhiteSpace(foreign) || reporting == foreign
                || !TryReadFiniteNumber(row.Cell(headers["Stress"]), out double stress) || stress <= 0 || stress > 1)
                invalidRows.Add(row.RowNumber());
            else duplicateKeys.Add((row.RowNumber(), reporting + "|" + foreign));
            // The Source check runs for invalid rows too, so one row can raise both the error and
            // the warning.
            if (string.IsNullOrWhiteSpace(IcsText(row, headers, "Source"))) missingSource.Add(row.RowNumber());
        }
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCurrencyStresses", invalidRows,
            "Currency stress rows require different reporting/foreign currencies and a finite stress in (0, 1].",
            "Correct the currency pair and enter the adopted ICS stress as a decimal fraction.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSCurrencyStresses", missingSource,
            "The currency-stress source is blank.", "Document the adopted table or source; otherwise the coverage is Partial.");
        AddIcsDuplicateKeys(diagnostics, "ICSCurrencyStresses", duplicateKeys);
    }

    /// <summary>
    /// Each row is keyed by Module, SubModule and Portfolio, and must give a non-negative Amount
    /// and a boolean IsComplete.
    /// </summary>
    private static void CheckIcsRiskChargeSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics)
    {
        string[] required = ["Module", "SubModule", "Portfolio", "Amount", "IsComplete", "Source", "Note"];
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow)) return;
        var occupiedWithoutKey = new List<int>();
        var invalidAmount = new List<int>();
        var invalidComplete = new List<int>();
        var missingSource = new List<int>();
        var duplicateKeys = new List<(int Row, string Key)>();
        foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > headerRow))
        {
            if (!IcsRowHasAnyValue(row, headers)) continue;
            string module = row.Cell(headers["Module"]).GetString().Trim();
            // A row without a Module is reported as keyless and skips its other checks and the
            // duplicate key.
            if (string.IsNullOrWhiteSpace(module)) { occupiedWithoutKey.Add(row.RowNumber()); continue; }
            string sub = headers.TryGetValue("SubModule", out int subColumn) ? row.Cell(subColumn).GetString().Trim() : "Total";
            // A blank SubModule is keyed as "Total", so a blank entry and an explicit "Total" for
            // the same module and portfolio clash as duplicates. A blank Portfolio stays empty,
            // giving for example "Market|Total|".
            if (string.IsNullOrWhiteSpace(sub)) sub = "Total";
            string portfolio = headers.TryGetValue("Portfolio", out int portfolioColumn) ? row.Cell(portfolioColumn).GetString().Trim() : "Total";
            duplicateKeys.Add((row.RowNumber(), $"{module}|{sub}|{portfolio}"));
            // Amount has no blank guard, so whether a blank cell passes rests on
            // TryReadFiniteNumber. A readable value below zero is always flagged.
            if (!TryReadFiniteNumber(row.Cell(headers["Amount"]), out double amount) || amount < 0) invalidAmount.Add(row.RowNumber());
            if (!TryReadWorkbookBoolean(row.Cell(headers["IsComplete"]), out _)) invalidComplete.Add(row.RowNumber());
            if (string.IsNullOrWhiteSpace(IcsText(row, headers, "Source"))) missingSource.Add(row.RowNumber());
        }
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSRiskChargeInputs", occupiedWithoutKey,
            "A populated risk-charge row has no Module key.", "Enter Module or clear the entire unused row.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSRiskChargeInputs", invalidAmount,
            "Amount must be a finite non-negative number.", "Enter the capital amount; blank is not zero.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSRiskChargeInputs", invalidComplete,
            "IsComplete must be TRUE or FALSE.", "Enter TRUE or FALSE to state whether the input is complete.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSRiskChargeInputs", missingSource,
            "The risk-charge source is blank.", "Document the source; otherwise the module is Partial.");
        AddIcsDuplicateKeys(diagnostics, "ICSRiskChargeInputs", duplicateKeys);
    }

    /// <summary>
    /// Each row is keyed by Region and must give all seven premium and current-estimate measures.
    /// </summary>
    private static void CheckIcsOperationalRiskSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics)
    {
        string[] numeric =
        [
            "NonLifeGrossWrittenPremiumCurrent", "NonLifeGrossWrittenPremiumPrior", "NonLifeGrossCurrentEstimate",
            "LifeRiskGrossWrittenPremiumCurrent", "LifeRiskGrossWrittenPremiumPrior", "LifeRiskGrossCurrentEstimate",
            "LifeNonRiskGrossCurrentEstimate"
        ];
        // The required headers are the shared RegionHeader and SourceNoteHeaders arrays with the
        // numeric measures placed between them.
        string[] required = [.. RegionHeader, .. numeric, .. SourceNoteHeaders];
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow)) return;
        var occupiedWithoutKey = new List<int>();
        var invalidNumbers = new List<int>();
        var missingSource = new List<int>();
        var duplicateKeys = new List<(int Row, string Key)>();
        foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > headerRow))
        {
            if (!IcsRowHasAnyValue(row, headers)) continue;
            string region = row.Cell(headers["Region"]).GetString().Trim();
            if (string.IsNullOrWhiteSpace(region)) { occupiedWithoutKey.Add(row.RowNumber()); continue; }
            duplicateKeys.Add((row.RowNumber(), region));
            // Unlike the optional numbers on the classification sheet, these have no blank guard.
            // Any measure that is unreadable, not finite or negative flags the row once.
            if (numeric.Any(header => !TryReadFiniteNumber(row.Cell(headers[header]), out double value) || value < 0))
                invalidNumbers.Add(row.RowNumber());
            if (string.IsNullOrWhiteSpace(IcsText(row, headers, "Source"))) missingSource.Add(row.RowNumber());
        }
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSOperationalRiskInputs", occupiedWithoutKey,
            "A populated operational-risk row has no Region key.", "Enter Region or clear the entire unused row.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSOperationalRiskInputs", invalidNumbers,
            "Every premium/current-estimate field must be a finite non-negative number.", "Populate every measure explicitly; blank is not treated as zero.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSOperationalRiskInputs", missingSource,
            "The operational-risk exposure source is blank.", "Document the source; the engine will keep operational risk Partial otherwise.");
        AddIcsDuplicateKeys(diagnostics, "ICSOperationalRiskInputs", duplicateKeys);
    }

    /// <summary>
    /// Each row is keyed by Name and Tier and is checked for amount, deduction flag, tier and
    /// source.
    /// </summary>
    private static void CheckIcsCapitalResourceSheet(IXLWorksheet worksheet, WorkbookImportDiagnostics diagnostics)
    {
        string[] required = ["Name", "Tier", "EligibleAmount", "IsDeduction", "Source", "Note"];
        if (!TryGetIcsHeaders(worksheet, diagnostics, required, out var headers, out int headerRow)) return;
        var occupiedWithoutKey = new List<int>();
        var invalidAmount = new List<int>();
        var invalidDeduction = new List<int>();
        var missingClassification = new List<int>();
        var invalidTier = new List<int>();
        var duplicateKeys = new List<(int Row, string Key)>();
        foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > headerRow))
        {
            if (!IcsRowHasAnyValue(row, headers)) continue;
            string name = row.Cell(headers["Name"]).GetString().Trim();
            // Tier is read before the key check because it forms part of the duplicate key, such
            // as "Bond A|Tier 2 Paid-Up". The raw trimmed text is used, not the normalized tier.
            string tier = row.Cell(headers["Tier"]).GetString().Trim();
            if (string.IsNullOrWhiteSpace(name)) { occupiedWithoutKey.Add(row.RowNumber()); continue; }
            duplicateKeys.Add((row.RowNumber(), $"{name}|{tier}"));
            // A residual MAV row may leave EligibleAmount blank.
            // Any populated amount must be a finite non-negative number.
            bool residualMavRow = headers.TryGetValue("MavNetAssetsResidual", out int residualColumn)
                && TryReadWorkbookBoolean(row.Cell(residualColumn), out bool residual) && residual;
            var amountCell = row.Cell(headers["EligibleAmount"]);
            // A blank EligibleAmount is skipped only on a residual MAV row. Any filled amount, or
            // any amount on a non-residual row, must be finite and non-negative.
            if (!residualMavRow || !amountCell.IsEmpty())
            {
                if (!TryReadFiniteNumber(amountCell, out double amount) || amount < 0)
                    invalidAmount.Add(row.RowNumber());
            }
            if (!TryReadWorkbookBoolean(row.Cell(headers["IsDeduction"]), out _))
                invalidDeduction.Add(row.RowNumber());
            // Tier is matched against the ICS tiers only when both Tier and Source are filled. A
            // row with an unknown tier and a blank Source is therefore reported as incomplete
            // classification, not as an invalid tier.
            if (string.IsNullOrWhiteSpace(tier) || string.IsNullOrWhiteSpace(IcsText(row, headers, "Source")))
                missingClassification.Add(row.RowNumber());
            else if (IcsCapitalTiers.Normalize(tier).Length == 0)
                invalidTier.Add(row.RowNumber());
        }
        // An invalid tier is reported first among this sheet's issues. Its text states that the
        // row is excluded and no ICS capital ratio is shown until it is corrected.
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCapitalResources", invalidTier,
            "Tier is not an ICS capital tier.",
            "Use Tier 1 Unlimited, Tier 1 Limited, Tier 1 Limited with principal loss absorbency, Tier 2 Paid-Up or Tier 2 Non-Paid-Up; the row is excluded and no ICS capital ratio is shown until it is corrected.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCapitalResources", occupiedWithoutKey,
            "A populated capital-resource row has no Name key.", "Enter Name or clear the entire unused row.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCapitalResources", invalidAmount,
            "EligibleAmount must be a finite non-negative number.", "Enter the unsigned eligible amount and use IsDeduction for deductions.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Error, "ICSCapitalResources", invalidDeduction,
            "IsDeduction must be TRUE or FALSE.", "State explicitly whether the resource is a deduction.");
        AddIcsRowsIssue(diagnostics, WorkbookIssueSeverity.Warning, "ICSCapitalResources", missingClassification,
            "Tier or Source is blank.", "Complete both fields; the engine will withhold the effective ICS capital ratio otherwise.");
        AddIcsDuplicateKeys(diagnostics, "ICSCapitalResources", duplicateKeys);
    }
}
