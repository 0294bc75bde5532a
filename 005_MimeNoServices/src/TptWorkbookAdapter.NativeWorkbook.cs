/*
 * Builds the model's native input workbook from a parsed TPT report. It finds the Assets,
 * Derivatives, Settings and FX sheets and their header rows in the template and clears old rows.
 * It then applies the asset-only overrides and updates settings and FX rates. After that it writes
 * one Assets row per asset line and two Derivatives rows per derivative model, followed by the
 * fund, SCR-contribution and audit sheets. Each source line gets its OutputRow and ModelId, and
 * notes and warnings collect on the lines and the report. The order matters: the regime, FX rates
 * and type 1 private equity assessment must exist before the row loop, and market-value
 * calibration runs on the saved file.
 */
using System.IO.Compression;
using System.Xml;
using ClosedXML.Excel;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>Converts a TPT-generated calculation workbook into the open model's native input workbook.</summary>
public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// Throws InvalidDataException when a required sheet is missing. In strict mode it also throws
    /// when the imported values break the NAV tolerance, which happens before anything is saved.
    /// </summary>
    private static TptImportSummary WriteNativeWorkbook(XLWorkbook workbook, TptReport report, string outputPath, TptImportOptions options)
    {
        var assets = FindSheet(workbook, "Assets") ?? throw new InvalidDataException("The model template has no Assets worksheet.");
        var derivatives = FindSheet(workbook, "Derivatives") ?? throw new InvalidDataException("The model template has no Derivatives worksheet.");
        var settings = FindSheet(workbook, "Settings") ?? throw new InvalidDataException("The model template has no Settings worksheet.");
        // The FX sheet is accepted under either of two names.
        var fx = FindSheet(workbook, "FXRates", "FX Rates") ?? throw new InvalidDataException("The model template has no FXRates worksheet.");
        // Later writes reach columns through these header objects by name, often passing several
        // alternative names for the same field.
        var assetHeader = NativeHeader.Detect(assets, "Id", "AssetClass", "LocalMarketValue");
        var derivativeHeader = NativeHeader.Detect(derivatives, "DerivativeId", "Type", "Leg");
        var settingsHeader = NativeHeader.Detect(settings, "Setting", "Value");
        var fxHeader = NativeHeader.Detect(fx, "FromCurrency", "ToCurrency", "Rate");

        // Rows below each header are cleared so that data from an earlier fill does not survive;
        // Settings is not cleared because UpdateSettings edits it in place.
        ClearBelowHeader(assets, assetHeader.Row);
        ClearBelowHeader(derivatives, derivativeHeader.Row);
        ClearBelowHeader(fx, fxHeader.Row);
        ClearOptionalInputSheets(workbook);
        ClearBermudaInsuranceSections(workbook, report.Notes);
        ApplyAssetOnlyScalarOverrides(workbook, report.Warnings, report.Notes);
        ApplyAssetOnlyOtherScrOverrides(workbook, report.Warnings, report.Notes);
        WriteAssetOnlyUnderwritingRows(workbook, report.Notes);
        // The regime must be known before the asset loop, because SpreadTreatment and
        // EquityListingType both take it as an argument.
        report.Regime = ReadRegime(settings, settingsHeader);
        report.Notes.Add(report.Regime == Regime.UK
            ? "Sovereign treatment on the UK basis (template Setup Regime = UK): UK gilts in GBP are zero-rated; EEA sovereigns in their own currency are third-country exposures (Art 180(3))."
            : "Sovereign treatment on the EU basis (template Setup Regime = EUPostReform): EEA sovereigns in their domestic currency are zero-rated; UK gilts in GBP are third-country exposures (Art 180(3)).");
        UpdateSettings(settings, settingsHeader, report);
        // The keys of the inferred rate map are currencies; they drive both the conversions in the
        // loop and the curves EnsureCurrencyCurves adds.
        var fxRates = InferFxRates(report);
        WriteFxRates(fx, fxHeader, report, fxRates);
        EnsureCurrencyCurves(workbook, report, fxRates.Keys);
        // Runs before the loop because the loop reads line.Type1PrivateEquity for equity rows.
        AssessType1PrivateEquity(report);

        // Ids are compared ignoring case, so UniqueId also treats ids that differ only in case as
        // clashes.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var row = assetHeader.Row + 1;
        // mvValue sums reporting-currency values of modelled lines only; look-through lines are
        // counted separately and add nothing here.
        var mvValue = 0.0;
        var modelled = 0;
        var lookThrough = 0;
        // Bank deposits: counterparty default type 1 exposures (Art 189(2)), kept out of the concentration base.
        var bankCash = new List<(string Name, double Value)>();

        // Look-through holdings are flagged in their own column.
        if (report.Lines.Any(x => x.IsLookThrough && x.Action == "Asset"))
        {
            // The column is added only when at least one look-through asset exists; every row
            // later writes its flag to it.
            assetHeader.Ensure("LookThroughOnly");
        }

        foreach (var line in report.Lines.Where(x => x.Action == "Asset"))
        {
            // The first data row under the header is the style source; on the first pass it is
            // also the target row.
            CopyTemplateStyle(assets, assetHeader.Row + 1, row);
            var currency = Currency(Text(line.Get("position_currency")), report.ReportingCurrency);
            // A missing rate gives 1 for the reporting currency and 0 otherwise, and a zero rate
            // switches off the conversions below.
            var fxRate = fxRates.GetValueOrDefault(currency, currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            var valueReporting = Number(line.Get("market_value_reporting"), 0);
            var valueLocal = Number(line.Get("market_value_local"), 0);
            // Fills whichever side of the value is missing from the other. For example, a
            // reporting value of 920 at rate 0.92 gives a local value of 1,000, and a local value
            // of 1,000 gives back 920.
            if (Math.Abs(valueLocal) < 1e-12 && Math.Abs(valueReporting) > 1e-12 && fxRate > 0) valueLocal = valueReporting / fxRate;
            if (Math.Abs(valueReporting) < 1e-12 && Math.Abs(valueLocal) > 1e-12 && fxRate > 0) valueReporting = valueLocal * fxRate;
            // A fund's derivatives are carried in the Derivatives table, so their value is taken out of the fund asset.
            var fund = line.Fund;
            // The pulled derivative value is in reporting currency, so it is divided by the rate
            // for the local side; with no rate it is subtracted unconverted.
            if (fund is { PulledDerivativeValue: var pulledDerivatives } && Math.Abs(pulledDerivatives) > 1e-9)
            {
                valueReporting -= pulledDerivatives;
                valueLocal -= fxRate > 0 ? pulledDerivatives / fxRate : pulledDerivatives;
                line.Notes.Add($"The fund's derivatives ({pulledDerivatives:N0} {report.ReportingCurrency} at the portfolio's share) are carried in the Derivatives table; the fund asset keeps {valueReporting:N0} {report.ReportingCurrency}.");
            }

            var id = Text(line.Get("instrument_id"));
            // A blank instrument id falls back to the source row number, so every row still gets
            // an id.
            if (string.IsNullOrWhiteSpace(id)) id = $"TPT-{line.Row}";
            // Look-through ids are prefixed with the fund id so that the same instrument held in
            // two funds gives two distinct ids.
            if (line.IsLookThrough) id = line.FundId + "_" + id;
            var assetId = UniqueId(id, line.Row, usedIds);
            var name = Text(line.Get("instrument_name"));
            if (string.IsNullOrWhiteSpace(name)) name = assetId;
            var rateType = NormaliseRateType(Text(line.Get("interest_rate_type")));
            // When the coupon frequency is absent, family '7' lines default to 1 payment a year
            // and all others to 2.
            var frequency = Frequency(line.Get("coupon_frequency"), line.Family == '7' ? 1 : 2);
            var assetClass = AssetClass(line, currency, frequency, rateType);
            AddSovereignRoutingWarning(line, assetClass, currency, frequency, rateType);
            var date = Date(line.Get("expected_maturity")) ?? Date(line.Get("maturity_date"));
            // With a maturity date, the term is days over 365.25, floored at one day; for example,
            // 730.5 days gives 2.0 years. Without a date, modified duration is used, floored at 1
            // year.
            var maturityYears = date is { } maturityDate
                ? Math.Max(1.0 / 365, (maturityDate - report.ValuationDate).TotalDays / 365.25)
                : Math.Max(1, Number(line.Get("modified_duration"), 1));
            // The notional comes from nominal, then quantity, then the absolute local value,
            // taking the first that is non-zero.
            var quantity = FirstNonZero(Number(line.Get("nominal"), 0), Number(line.Get("quantity"), 0), Math.Abs(valueLocal));
            // A negative local value or a liability flag makes the notional negative.
            var sign = valueLocal < 0 || IsLiabilityFlag(line.Get("asset_liability")) ? -1.0 : 1.0;
            var notional = Math.Abs(quantity) * sign;
            // A zero notional becomes ±1 so that the price divisions below never divide by zero.
            if (Math.Abs(notional) < 1e-12) notional = sign;
            // Price per 100 of notional: a local value of 1,020,000 on a notional of 1,000,000
            // gives 102. A non-finite or zero result falls back to 100.
            var dirty = valueLocal / notional * 100.0;
            if (!double.IsFinite(dirty) || Math.Abs(dirty) < 1e-12) dirty = 100.0;
            // Without a clean value, the local value is used, so clean equals dirty.
            var clean = Number(line.Get("clean_market_value_local"), valueLocal) / notional * 100.0;
            if (!double.IsFinite(clean)) clean = dirty;
            var accruedValue = Number(line.Get("accrued_interest_local"), 0);
            // Accrued interest is expressed per 100 of absolute notional, so the sign of a
            // liability does not flip it.
            var accrued = Math.Abs(notional) > 1e-12 ? accruedValue / Math.Abs(notional) * 100.0 : 0.0;
            var couponRate = RateFraction(line.Get("coupon_rate"));
            var cqs = Cqs(line.Get("cqs"));
            var spreadTreatment = SpreadTreatment(line, cqs, currency, report.Regime);
            var zSpread = SpreadFraction(line.Get("z_spread"));
            // Floating-rate lines do not fall back to credit_sensitivity for their rate duration,
            // because that field measures spread risk, not coupon reset.
            var modifiedDuration = rateType == "Floating"
                ? FirstNonZero(Number(line.Get("expected_duration"), 0), Number(line.Get("modified_duration"), 0))
                : FirstNonZero(Number(line.Get("expected_duration"), 0), Number(line.Get("modified_duration"), 0), Number(line.Get("credit_sensitivity"), 0));
            var spreadDuration = FirstNonZero(Number(line.Get("expected_credit_sensitivity"), 0), Number(line.Get("credit_sensitivity"), 0));

            assetHeader.Set(row, assetId, "Id", "AssetId");
            assetHeader.Set(row, name, "Name", "AssetName");
            assetHeader.Set(row, assetClass, "AssetClass");
            assetHeader.Set(row, currency, "Currency");
            assetHeader.Set(row, valueLocal, "LocalMarketValue");
            assetHeader.Set(row, IsInterestRateSensitive(line), "InterestRateSensitive");
            assetHeader.Set(row, notional, "Notional");
            assetHeader.Set(row, dirty, "DirtyPricePer100");
            assetHeader.Set(row, maturityYears, "MaturityYears");
            assetHeader.Set(row, couponRate, "CouponRate");
            assetHeader.Set(row, frequency, "CouponFrequency");
            assetHeader.Set(row, rateType == "Floating", "IsFloating");
            assetHeader.Set(row, RateFraction(line.Get("floating_margin")), "FloatingMargin");
            assetHeader.Set(row, zSpread, "ValuationSpread");
            assetHeader.Set(row, spreadTreatment, "SpreadTreatment");
            assetHeader.Set(row, cqs, "CQS", "CreditQualityStep");
            assetHeader.Set(row, Text(line.Get("issuer")), "Issuer");
            assetHeader.Set(row, Text(line.Get("issuer_group")), "IssuerGroup");
            assetHeader.Set(row, CountryName(line.Get("issuer_country")), "IssuerCountry");
            assetHeader.Set(row, Text(line.Get("issuer_sector")), "IssuerSector", "Sector");
            assetHeader.Set(row, Text(line.Get("rating")), "RatingSP", "RatingS&P", "Rating_SP", "Rating");
            assetHeader.Set(row, line.Category, "CicCode", "CIC");
            // Family '3' rows get an equity type. An infrastructure classification takes
            // precedence over a type 1 private equity designation, and both replace the
            // listing-based type.
            if (line.Family == '3')
            {
                var (listingClass, listingNote) = EquityListingType(CicPrefix(line.Cic), report.Regime);
                var assetType = listingClass;
                var basis = listingNote;
                if (InfrastructureEquityType(line) is { } infra)
                {
                    (assetType, basis) = infra;
                }
                else if (line.Type1PrivateEquity is { } designatedBasis)
                {
                    // A private equity assessed as type 1 carries its designated basis.
                    basis = designatedBasis;
                    assetType = "Type 1";
                }
                // The column is ensured before writing, because the template may not have it.
                assetHeader.Ensure("ALVIRIO_EquityType");
                assetHeader.Set(row, assetType, "ALVIRIO_EquityType");
                line.Notes.Add(basis);
            }
            // Art 189(2): cash at bank is a counterparty default type 1 exposure and stays out of the concentration base.
            var bankCashDeposit = line.Family == '7' && IsCounterpartyDefaultCash(line.Category);
            assetHeader.Set(row, bankCashDeposit ? "Excluded from concentration base" : "Auto by CIC / asset treatment", "ConcentrationTreatment");
            if (bankCashDeposit)
            {
                bankCash.Add((Text(line.Get("issuer")), valueReporting));
                line.Notes.Add("Cash / deposit: counterparty default type 1 exposure (Art 189(2)), excluded from concentration; enter it in the counterparty default inputs.");
            }
            // CIC 73 and 74 deposits carry the bank's own credit quality step.
            if (line.Family == '7' && line.Category is "73" or "74")
            {
                assetHeader.Ensure("ALVIRIO_CQS_Override");
                assetHeader.Set(row, cqs, "ALVIRIO_CQS_Override");
                line.Notes.Add($"CIC {line.Category} deposit: interest rate and spread risk at the bank's credit quality step ({(cqs == 9 ? "unrated" : $"CQS {cqs}")}, field 59), and market risk concentration; not cash at bank (Art 189(2)).");
            }
            // The branches are exclusive and checked in order: loans (family '8'), then
            // insurance-linked categories, then family '0' and commodity-linked notes, then
            // structured notes (family '5' or category 22).
            if (line.Family == '8')
            {
                assetHeader.Set(row, line.Category, "LoanCicCode");
                assetHeader.Set(row, "Other loan", "LoanSubtype");
                if (line.Category is "84" or "86")
                {
                    line.Notes.Add(line.Category == "84"
                        ? "CIC 84 mortgage: spread risk as a loan. A residential mortgage loan meeting Art 191(2) to (13) is a counterparty default type 2 exposure instead; TPT does not give the evidence."
                        : "CIC 86 loan on policies: spread risk as a loan. A loan fully secured by the policy's surrender value is a counterparty default type 2 exposure instead (Art 189(3)); TPT does not give the evidence.");
                }
            }
            else if (line.Category is "57" or "58" or "67" or "68")
            {
                assetHeader.Ensure("AlternativeSubtype");
                assetHeader.Ensure("AlternativeCicCode");
                assetHeader.Set(row, line.Category is "57" or "67" ? "Catastrophe bond / ILS" : "Other insurance-linked security", "AlternativeSubtype");
                assetHeader.Set(row, line.Category, "AlternativeCicCode");
                line.Notes.Add("Insurance-linked note: enter its trigger, peril and catastrophe module (AlternativeTriggerType, AlternativePeril, AlternativeCatastropheModule) for the catastrophe risk it transfers.");
            }
            else if (line.Family == '0' || line.Category is "56" or "66")
            {
                assetHeader.Ensure("AlternativeSubtype");
                assetHeader.Ensure("AlternativeCicCode");
                assetHeader.Set(row, line.Family == '0' ? "Other alternative" : "Commodity-linked security / ETC", "AlternativeSubtype");
                // Family '0' rows always get the code 09, whatever their category.
                assetHeader.Set(row, line.Family == '0' ? "09" : line.Category, "AlternativeCicCode");
                line.Warnings.Add(line.Family == '0'
                    ? "CIC 09 other investment: type 2 equity on its value (Art 168(3)). A receivable is a counterparty default exposure instead; enter it there."
                    : "CIC " + line.Category + " commodity-linked note: type 2 equity on its value (Art 168(3)); its interest rate and spread risk are not charged separately.");
            }
            else if (line.Family == '5' || line.Category == "22")
            {
                WriteStructuredNote(assetHeader, row, line, valueLocal);
            }
            // Spread calibration is switched on only for interest-rate-sensitive lines with a
            // non-zero local value.
            var autoCalibrate = IsInterestRateSensitive(line) && Math.Abs(valueLocal) > 1e-8;
            assetHeader.Set(row, autoCalibrate, "AutoCalibrateSpread");
            assetHeader.Set(row, "Generated", "ValuationCashflowSource");
            assetHeader.Set(row, "Dirty price", "PriceQuoteBasis");
            assetHeader.Set(row, clean, "CleanPricePer100");
            assetHeader.Set(row, accrued, "AccruedInterestPer100");
            assetHeader.Set(row, date, "MaturityDate");
            // An override column is added only when the line has a positive duration and no column
            // exists under any accepted name. Lines without a value write null to the column.
            if (IsInterestRateSensitive(line) && modifiedDuration > 0 && assetHeader.Find("ModifiedDuration_Override", "ModifiedDurationOverride") is null)
            {
                assetHeader.Ensure("ModifiedDuration_Override");
            }
            if (IsInterestRateSensitive(line) && spreadDuration > 0 && assetHeader.Find("SpreadDuration_Override", "CreditSensitivity_Override", "SpreadDurationOverride", "CreditSensitivityOverride") is null)
            {
                assetHeader.Ensure("SpreadDuration_Override");
            }
            assetHeader.Set(row, IsInterestRateSensitive(line) && modifiedDuration > 0 ? modifiedDuration : null, "ModifiedDuration_Override", "ModifiedDurationOverride");
            assetHeader.Set(row, IsInterestRateSensitive(line) && spreadDuration > 0 ? spreadDuration : null, "SpreadDuration_Override", "CreditSensitivity_Override", "SpreadDurationOverride", "CreditSensitivityOverride");
            assetHeader.Set(row, "Auto by currency", "FinancialCentre");
            assetHeader.Set(row, "Following", "BusinessDayConvention");
            assetHeader.Set(row, "ACT/ACT ICMA", "DayCountConvention");
            assetHeader.Set(row, Text(line.Get("pik")), "PikClassification", "PIKClassification");
            assetHeader.Set(row, Text(line.Get("bail_in")), "BailInEligibility");
            assetHeader.Set(row, Text(line.Get("custodian")), "Custodian");
            assetHeader.Set(row, CountryName(line.Get("custodian_country")), "CustodianCountry");
            // Units and value are stored on the fund object for WriteFunds, which is why that call
            // follows the loop.
            if (line.Family == '4' && line.Fund is { } res)
            {
                assetHeader.Ensure("FundId");
                assetHeader.Set(row, res.FundId, "FundId");
                res.Units = Math.Abs(Number(line.Get("quantity"), 0));
                res.LocalMarketValue = Math.Abs(valueLocal);
            }
            // Categories 67 and 68 are excluded here because they already got the insurance-linked
            // treatment above.
            if (line.Family == '6' && line.Category is not ("67" or "68"))
            {
                line.Warnings.Add("Securitisation imported without its pool and waterfall, which TPT does not report: it is valued from its reported price and terms, and every regime charges it as a securitisation position (the tranche nature and STS fields set its Solvency II treatment). Link it to a structure to value it through its waterfall.");
            }
            assetHeader.Set(row, line.IsLookThrough, "LookThroughOnly");
            // These links let later sheets trace each source line to the row and id it produced.
            line.OutputRow = row;
            line.ModelId = assetId;
            row++;
            // Look-through rows add only to their own count; modelled rows add their reporting
            // value to mvValue.
            if (line.IsLookThrough) lookThrough++; else { modelled++; mvValue += valueReporting; }
        }

        WriteFunds(workbook, report);

        if (bankCash.Count > 0)
        {
            // Bank balances are grouped by bank for the warning.
            var banks = bankCash
                .GroupBy(x => string.IsNullOrWhiteSpace(x.Name) ? "(bank not named)" : x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => $"{g.Key} {g.Sum(x => x.Value):N0}");
            report.Warnings.Add($"Cash and deposits of {bankCash.Sum(x => x.Value):N0} {report.ReportingCurrency} ({bankCash.Count:N0} lines) are counterparty default type 1 exposures without a counterparty default input: {string.Join("; ", banks.Take(10))}. Enter them in the counterparty default inputs (Solvency II tab) for a complete SCR.");
        }

        // Option, swap, forward and credit derivatives carry no counterparty default charge until their exposures are entered.
        var unentered = report.DerivativeGroups.Count(x => x.Family is >= 'B' and <= 'F');
        if (unentered > 0)
        {
            report.Warnings.Add($"{unentered:N0} option, swap, forward or credit derivative contract(s) carry no counterparty default charge in the converted run; enter the counterparty exposures (replacement cost less collateral) in the counterparty default inputs.");
        }

        var derivativeRow = derivativeHeader.Row + 1;
        var derivativeMtM = 0.0;
        var derivativeModels = 0;
        var calibrationTargets = new List<CalibrationTarget>();
        var byType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in report.DerivativeGroups)
        {
            var models = BuildDerivativeModels(group, report, fxRates);
            foreach (var model in models)
            {
                // Each model takes two consecutive rows, leg 1 then leg 2, each styled from the
                // first data row.
                for (var legNo = 1; legNo <= 2; legNo++)
                {
                    CopyTemplateStyle(derivatives, derivativeHeader.Row + 1, derivativeRow);
                    var leg = legNo == 1 ? model.Leg1 : model.Leg2;
                    WriteDerivativeRow(derivativeHeader, derivativeRow, model, leg, legNo);
                    derivativeRow++;
                }
                // Every source line of the model links to the row of its first leg.
                foreach (var line in model.SourceLines)
                {
                    // After both increments, derivativeRow - 2 is the row of leg 1.
                    line.OutputRow = derivativeRow - 2;
                    line.ModelId = model.Id;
                }
                // The owning line, when present, also records the model id.
                group.Owner?.ExtraModelIds.Add(model.Id);
                if (model.Calibration is { } calibrationKind)
                    calibrationTargets.Add(new CalibrationTarget(model.Id, calibrationKind));
                derivativeMtM += model.CurrentMtmBase;
                derivativeModels++;
                var typeKey = group.Family.ToString();
                // The tally is keyed by the group's family character and counts models, not
                // groups.
                byType[typeKey] = byType.GetValueOrDefault(typeKey) + 1;
            }
        }

        var imported = mvValue + derivativeMtM;
        // Field 5 is used only when it parses and is non-zero; otherwise the NAV base falls back
        // to the imported total and navDifference is 0.
        var portfolioNav = TryNumber(report.Portfolio.GetValueOrDefault("portfolio_nav"), out var fieldNav) && Math.Abs(fieldNav) > 1e-9 ? fieldNav : (double?)null;
        var scrNav = portfolioNav ?? imported;
        var navDifference = imported - scrNav;
        if (portfolioNav is null)
        {
            report.Warnings.Add($"The portfolio's net asset value (field 5) is not reported: the NAV check was not made, and the SCR weights (fields 97–105b) are over the imported market value, {imported:N2} {report.ReportingCurrency}.");
        }
        else
        {
            // The tolerance is relative to the NAV, and a negative option is clamped to 0. For
            // example, 0.005 on a NAV of 10,000,000 allows a difference of 50,000.
            var tolerance = Math.Max(0, options.NavTolerance) * Math.Abs(scrNav);
            if (Math.Abs(navDifference) > tolerance)
            {
                var breakNote = $"The imported market values ({imported:N2} {report.ReportingCurrency}) differ from the reported NAV (field 5, {scrNav:N2}) by {navDifference:N2}, {navDifference / scrNav:P2} of it, more than the tolerance of {options.NavTolerance:P2}. Check for missing or excluded lines, or a share class NAV in field 5; the SCR weights are over field 5.";
                // Strict mode aborts here, before the workbook is saved.
                if (options.Strict) throw new InvalidDataException(breakNote);
                report.Warnings.Add(breakNote);
            }
        }

        // SCR contributions are weighted over scrNav, which is field 5 when it is reported and the
        // imported total otherwise.
        var scrRows = WriteScrContributions(workbook, report, scrNav);
        WriteAuditSheets(workbook, report, modelled, lookThrough, byType, mvValue, derivativeMtM, scrNav, navDifference);

        workbook.CalculateMode = XLCalculateMode.Auto;
        // The output folder is created if needed; Path.GetFullPath gives a relative output path a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        MimeNo.Licensing.LicenceStamp.Apply(workbook);
        workbook.SaveAs(outputPath);
        // Calibration works on the saved file, so it must follow SaveAs. Its problems are added to
        // the report's warnings.
        CalibrateToMarketValues(outputPath, calibrationTargets, report.Warnings);
        var warningGroups = GroupedWarnings(report).Count;
        // Line counts leave out look-through lines; the asset total also leaves out excluded
        // lines. ScrNav is set both positionally and in the initializer.
        return new TptImportSummary(Version, report.SourceVersion, Text(report.Portfolio.GetValueOrDefault("portfolio_id")), Text(report.Portfolio.GetValueOrDefault("portfolio_name")), report.ValuationDate, report.ReportingCurrency, report.Lines.Count(x => x.Action != "Excluded" && !x.IsLookThrough), modelled, report.Lines.Count(x => x.Action == "Derivative" && !x.IsLookThrough), derivativeModels, byType, mvValue, derivativeMtM, imported, scrNav, navDifference, warningGroups, Path.GetFullPath(outputPath), scrRows, report.SourcePath, report.FundReportCount, report.Funds.Count(x => x.IsFullHoldings), lookThrough, report.Funds.Count(x => !x.IsFullHoldings)){ Source = report.Layout, ScrNav = scrNav };
    }
}
