/*
 * Builds one item's calculation workbook. Build writes an overview page, then each enabled
 * regime's explanation sheet, followed by that regime's supporting pages when the explanation
 * report asks for them. It then adds the remaining sheets, live calculations and curve workpapers,
 * orders the sheets, and finally writes the checks, the guide and a contents list read back from
 * the finished sheets. The ItemRow methods pick this item's result row out of a regime package by
 * _kind and _id. WriteCanadaValues turns that row into a values page by reflecting over its public
 * scalar properties.
 */
using ClosedXML.Excel;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Call order matters here: the contents list is built only after every sheet exists and
    /// ArrangeSheets has run, because it reads sheet positions and each sheet's A1 text. The Finish
    /// calls come last, after all writing is done.
    /// </summary>
    private void Build()
    {
        var overview = Page("Overview", $"{_kind} calculation report — {_id} {_name}");
        var explanationReport = new ExplanationReport(_book, _explanation, _scope);
        explanationReport.WriteSummary(overview);
        // Each regime flag is read once from Run, and the same flags decide both the overview note
        // and which regime sheets are written below.
        bool eu = SolvencyCalculationEngine.IsSolvencyIiEnabled(Run);
        bool ics = SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(Run);
        bool bermuda = SolvencyCalculationEngine.IsBermudaBscrEnabled(Run);
        bool naic = SolvencyCalculationEngine.IsNaicRbcEnabled(Run);
        bool licat = SolvencyCalculationEngine.IsLicatEnabled(Run);
        bool mct = SolvencyCalculationEngine.IsMctEnabled(Run);
        bool cross = SolvencyCalculationEngine.IsCrossEnabled(Run);
        bool lagic = SolvencyCalculationEngine.IsLagicEnabled(Run);
        bool hkRbc = SolvencyCalculationEngine.IsHkRbcEnabled(Run);
        bool sgRbc = SolvencyCalculationEngine.IsSgRbcEnabled(Run);
        bool sst = SolvencyCalculationEngine.IsSstEnabled(Run);
        bool sam = SolvencyCalculationEngine.IsSamEnabled(Run);
        bool standardsAndPoors = SolvencyCalculationEngine.IsSandPEnabled(Run);
        // The note appears only when all thirteen flags are false. The VAL, SBA and remaining
        // sheets are still written in that case, because they do not depend on these flags.
        if (!eu && !ics && !bermuda && !naic && !licat && !mct && !cross && !lagic && !hkRbc && !sgRbc && !sst && !sam && !standardsAndPoors)
        {
            overview.Note("No regulatory regime is enabled. Enable a regime and recalculate to obtain regulatory values; no zero-risk result is inferred.");
        }
        overview.Section("The item", new[] { "Field", "Value", "Unit" });
        overview.Metric("Item ID", _id, "", "The selected item. Linked holdings or group context are identified separately.");
        overview.Metric("Name", _name, "", "Item name.");
        overview.Metric("Item type", ProductLabel(), "", "Classification from the item's inputs, not inferred from its name.");
        // Formatting uses the invariant culture and a fixed pattern with a quoted literal UTC
        // suffix, so the timestamp text is the same on any machine locale.
        overview.Metric("Calculated at (UTC)", _snapshot.CapturedAtUtc.ToString("yyyy-MM-dd HH:mm:ss \"UTC\"", CultureInfo.InvariantCulture),
            "", "When Investigate prepared these inputs and results together. Reopen Investigate after changing model inputs.");
        overview.Metric("Valuation date", Run.ValuationDate, "date", "Reporting date of the calculation.");
        overview.Metric("Reporting currency", MoneyUnit, "", "All result amounts are in this currency unless a local currency is shown.");
        overview.Metric("Active scenario", _scenario, "", "The scenario the investigation started from. Every regulatory stress in this report is applied to it.");
        overview.Gap();

        overview.Section("How this workbook is organised", new[] { "Sheets", "What they hold" });
        // Each organisation entry takes one row: the first two columns wrap, columns 2 to 7 merge
        // into one description cell, and the height comes from Height, measured against widths 40
        // and 120, but is never below 24.
        foreach (var entry in Organisation)
        {
            int row = overview.Row(entry.Section, entry.Content);
            overview.Sheet.Range(row, 1, row, 2).Style.Alignment.WrapText = true;
            overview.Sheet.Range(row, 2, row, 7).Merge();
            overview.Sheet.Row(row).Height = Math.Max(24, ExplanationSheetWriter.Height((entry.Section, 40), (entry.Content, 120)));
        }
        overview.Note(EditingNote);

        // The live plans are built from the explanation report before any regime sheet is written,
        // and the live calculations they feed are only written much later, after
        // WriteRemainingSheets.
        BuildLivePlans(explanationReport);
        // VAL is written whatever the regime flags are, so it always comes first among the
        // explanation sheets.
        explanationReport.WriteSheet("VAL");
        if (eu)
        {
            explanationReport.WriteSheet("ALVIRIO");
            // Supporting pages are added only when the explanation report asks for them for this
            // regime. The three pages are written in values, workings, parameters order.
            if (NeedsSupportingSheets(explanationReport, "ALVIRIO"))
            {
                WriteAlvirioValues(Page("S2Values", Supporting("ALVIRIO", "results re-performed from the cashflows")));
                WriteAlvirioWorkings(Page("S2Workings", Supporting("ALVIRIO", "cashflow revaluation and factor workings")));
                WriteAlvirioParameters(Page("S2Parameters", Supporting("ALVIRIO", "parameters used")));
            }
        }
        if (ics)
        {
            explanationReport.WriteSheet("ICS");
            if (NeedsSupportingSheets(explanationReport, "ICS"))
            {
                WriteIcsValues(Page("ICSValues", Supporting("ICS", "results re-performed from the cashflows")));
                WriteIcsWorkings(Page("ICSWorkings", Supporting("ICS", "cashflow revaluation and factor workings")));
                WriteIcsParameters(Page("ICSParameters", Supporting("ICS", "parameters used")));
                // The NDSR revaluation page is written only when the snapshot has NDSR cashflows.
                // The derivative page is written only when a Derivative is present, so an item can
                // have one, both or neither.
                if (_snapshot.IcsNdsrCashflows.Count > 0)
                {
                    WriteIcsNdsrValuation(Page("ICSNdsrWorkings", Supporting("ICS", "full NDSR cashflow revaluation")));
                }
                if (Derivative is not null)
                {
                    WriteIcsDerivativeValuation(Page("ICSDerivativeWorkings", Supporting("ICS", "currency-specific derivative revaluation")));
                }
            }
        }
        if (bermuda)
        {
            explanationReport.WriteSheet("BSCR");
            // BSCR supporting pages need at least one of the four BMA objects to be non-null.
            // NeedsSupportingSheets is asked only after that test passes.
            if (BmaAsset is not null || BmaLiability is not null || BmaDerivative is not null || BmaSft is not null)
            {
                if (NeedsSupportingSheets(explanationReport, "BSCR"))
                {
                    WriteBmaValues(Page("BMAValues", Supporting("BSCR", "results re-performed in Excel")));
                    WriteBmaWorkings(Page("BMAWorkings", Supporting("BSCR", "Excel workings")));
                    WriteBmaParameters(Page("BMAParameters", Supporting("BSCR", "parameters used")));
                }
            }
        }
        // SBA is written for every run, between the Bermuda and NAIC blocks, regardless of which
        // regimes are enabled.
        explanationReport.WriteSheet("SBA");
        if (naic)
        {
            explanationReport.WriteSheet("NAIC");
            // Because && short-circuits, NeedsSupportingSheets is not called at all when NaicAsset
            // is null, and no NAIC supporting page is written.
            if (NaicAsset is not null && NeedsSupportingSheets(explanationReport, "NAIC"))
            {
                WriteNaicValues(Page("NAICValues", Supporting("NAIC", "results re-performed in Excel")));
                WriteNaicWorkings(Page("NAICWorkings", Supporting("NAIC", "asset-charge workings")));
                WriteNaicParameters(Page("NAICParameters", Supporting("NAIC", "inputs used")));
            }
        }
        if (licat)
        {
            explanationReport.WriteSheet("LICAT");
            if (NeedsSupportingSheets(explanationReport, "LICAT"))
            {
                // LICAT and MCT share CanadaItemRow, with the flag choosing the package. This and
                // every later regime write a single values page through WriteCanadaValues rather
                // than separate workings and parameters pages.
                WriteCanadaValues("LICAT", CanadaItemRow(true));
            }
        }
        if (mct)
        {
            explanationReport.WriteSheet("MCT");
            if (NeedsSupportingSheets(explanationReport, "MCT"))
            {
                WriteCanadaValues("MCT", CanadaItemRow(false));
            }
        }
        if (cross)
        {
            explanationReport.WriteSheet("CROSS");
            if (NeedsSupportingSheets(explanationReport, "CROSS"))
            {
                WriteCanadaValues("CROSS", CrossItemRow());
            }
        }
        if (lagic)
        {
            explanationReport.WriteSheet("LAGIC");
            if (NeedsSupportingSheets(explanationReport, "LAGIC"))
            {
                WriteCanadaValues("LAGIC", LagicItemRow());
            }
        }
        if (hkRbc)
        {
            explanationReport.WriteSheet("HKRBC");
            if (NeedsSupportingSheets(explanationReport, "HKRBC"))
            {
                WriteCanadaValues("HKRBC", HkRbcItemRow());
            }
        }
        if (sgRbc)
        {
            explanationReport.WriteSheet("SGRBC");
            if (NeedsSupportingSheets(explanationReport, "SGRBC"))
            {
                WriteCanadaValues("SGRBC", SgRbcItemRow());
            }
        }
        if (sst)
        {
            explanationReport.WriteSheet("SST");
            if (NeedsSupportingSheets(explanationReport, "SST"))
            {
                WriteCanadaValues("SST", SstItemRow());
            }
        }
        if (sam)
        {
            explanationReport.WriteSheet("SAM");
            if (NeedsSupportingSheets(explanationReport, "SAM"))
            {
                WriteCanadaValues("SAM", SamItemRow());
            }
        }
        if (standardsAndPoors)
        {
            explanationReport.WriteSheet("SANDP");
            if (NeedsSupportingSheets(explanationReport, "SANDP"))
            {
                WriteCanadaValues("SANDP", SandPItemRow());
            }
        }
        // The remaining explanation sheets come after all regime-specific ones.
        explanationReport.WriteRemainingSheets();
        WriteLiveCalculations();
        WriteCurveWorkpapers();
        // Sheets are arranged before the checks and the contents list are written, so both see the
        // final sheet order.
        ArrangeSheets();
        // For each sheet, the checks come from the page in results mode with the same sheet name.
        // When no page matches, the null from FirstOrDefault falls through to an empty array.
        explanationReport.WriteChecks(sheet => _pages.FirstOrDefault(p => p.ResultsMode && p.Sheet.Name == sheet.Name)?.Checks() ?? Array.Empty<ReportCheck>());
        explanationReport.WriteOptions();
        // The guide page is created before the contents loop, so it gets its own contents entry
        // even though its body is written later.
        var guide = Page("ReportGuide", "Report guide — methods, sources and limitations");
        // The contents page links to every sheet. Every page has its first cell in A1, so the
        // description is read back from that cell rather than kept in a second list.
        overview.Section("Contents", new[] { "Sheet", "What it holds" });
        // Sheets are listed in workbook position order, and the overview skips itself. A
        // supporting sheet is indented by four spaces and left unbolded, while a top-level sheet
        // is bold. Each description is whatever text sits in the sheet's A1 cell.
        foreach (IXLWorksheet sheet in _book.Worksheets.OrderBy(x => x.Position))
        {
            if (sheet.Name == overview.Sheet.Name)
            {
                continue;
            }
            bool supporting = _supporting.ContainsKey(sheet.Name);
            int row = overview.Link((supporting ? "    " : string.Empty) + sheet.Name, sheet.Name, 1, sheet.Cell("A1").GetString());
            if (!supporting)
            {
                overview.Sheet.Cell(row, 1).Style.Font.Bold = true;
            }
            overview.Sheet.Range(row, 2, row, 7).Merge();
            overview.Sheet.Row(row).Height = 20;
        }
        overview.Gap();
        WriteContractInputs(overview);
        // The documentation writer gets both the guide page and the overview sheet, after the
        // contents list and contract inputs are already on the overview.
        ItemReportDocumentation.For(_book).Write(guide, overview.Sheet);
        explanationReport.Finish();
        // Every page is finished only after all sheets, links and contents have been written.
        foreach (var page in _pages)
        {
            page.Finish();
        }
    }

    /// <summary>
    /// The flag picks the package: true uses the LICAT package, false uses MCT. Within it, _kind
    /// picks the collection and Same matches the id, and the first match wins. Liabilities whose
    /// LiabilityKind is "Other liability" are never returned. An unknown kind or no match gives
    /// null, and the caller then writes no page.
    /// </summary>
    private object CanadaItemRow(bool licat)
    {
        if (licat)
        {
            var licatPackage = Package.Licat;
            return _kind switch
            {
                "Asset" => licatPackage.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
                "Liability" => licatPackage.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
                "Derivative" => licatPackage.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
                "SFT" => (object)licatPackage.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
                _ => null
            };
        }
        var mctPackage = Package.Mct;
        return _kind switch
        {
            "Asset" => mctPackage.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => mctPackage.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => mctPackage.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => (object)mctPackage.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// This follows the same lookup as CanadaItemRow, but against the CROSS package: first matching
    /// row by kind and id, with "Other liability" rows excluded and null on no match.
    /// </summary>
    private object CrossItemRow()
    {
        var package = Package.Cross;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => (object)package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// This is the LAGIC package lookup; a kind outside Asset, Liability, Derivative and SFT
    /// returns null.
    /// </summary>
    private object LagicItemRow()
    {
        var package = Package.Lagic;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => (object)package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// This is the Hong Kong RBC package lookup, using the same kind-to-collection mapping and
    /// liability exclusion as the others.
    /// </summary>
    private object HkRbcItemRow()
    {
        var package = Package.HkRbc;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// This is the Singapore RBC package lookup, using the same kind-to-collection mapping and
    /// liability exclusion as the others.
    /// </summary>
    private object SgRbcItemRow()
    {
        var package = Package.SgRbc;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// The SST package has no separate derivative or SFT lists, so both kinds are looked up in
    /// Trades by TradeId. An id therefore finds the same trade row whether the item is a derivative
    /// or an SFT.
    /// </summary>
    private object SstItemRow()
    {
        var package = Package.Sst;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" or "SFT" => package.Trades.FirstOrDefault(x => Same(x.TradeId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// This is the SAM package lookup, using the same four collections and liability exclusion as
    /// the Canadian lookup.
    /// </summary>
    private object SamItemRow()
    {
        var package = Package.Sam;
        return _kind switch
        {
            "Asset" => package.Assets.FirstOrDefault(x => Same(x.AssetId, _id)),
            "Liability" => package.Liabilities.FirstOrDefault(x => x.LiabilityKind != "Other liability" && Same(x.LiabilityId, _id)),
            "Derivative" => package.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)),
            "SFT" => (object)package.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)),
            _ => null
        };
    }

    /// <summary>
    /// Most S&amp;P rows live in one Charges list, told apart by Kind. In the asset arm, the
    /// pattern `is "Holding" or "Look-through line"` binds before &amp;&amp;, so the id test
    /// applies to both kinds. A liability is sought first among insurance risks and then as a
    /// reinsurers' share charge. A derivative counterparty charge matches when either its own Id or
    /// any of its TradeIds equals the item id.
    /// </summary>
    private object SandPItemRow()
    {
        var package = Package.SandP;
        return _kind switch
        {
            "Asset" => package.Charges.FirstOrDefault(x => x.Kind is "Holding" or "Look-through line" && Same(x.Id, _id)),
            "Liability" => package.InsuranceRisks.FirstOrDefault(x => Same(x.Id, _id))
                ?? (object)package.Charges.FirstOrDefault(x => x.Kind == "Reinsurers' share" && Same(x.Id, _id)),
            "Derivative" => package.Charges.FirstOrDefault(x => x.Kind == "Derivative counterparty" && (x.TradeIds.Any(t => Same(t, _id)) || Same(x.Id, _id))),
            "SFT" => package.Charges.FirstOrDefault(x => x.Kind == "Financing trade" && Same(x.Id, _id)),
            _ => null
        };
    }

    /// <summary>
    /// A null row returns at once, so no values page is added for a regime whose package has no row
    /// for this item.
    /// </summary>
    private void WriteCanadaValues(string regime, object row)
    {
        if (row is null)
        {
            return;
        }
        // Any regime not listed, including "CROSS", gets the China C-ROSS label, so a new regime
        // string added without its own arm would be mislabelled.
        string regimeLabel = regime switch
        {
            "LICAT" => "Canada LICAT",
            "MCT" => "Canada MCT",
            "LAGIC" => "Australia LAGIC",
            "HKRBC" => "Hong Kong RBC",
            "SGRBC" => "Singapore RBC 2",
            "SST" => "Swiss SST",
            "SAM" => "South Africa SAM",
            "SANDP" => "S&P capital model",
            _ => "China C-ROSS"
        };
        // For SANDP the sheet prefix is "S&P": the page is named "S&PValues" and the note refers
        // to "S&PCalculation". For LICAT it would be "LICATValues".
        var calculationSheet = regime == "SANDP" ? "S&P" : regime;
        var page = Page(calculationSheet + "Values", Supporting(regime, "the application's result row"), false);
        page.Note(
            $"For reference: the {regimeLabel} result row of this item exactly as the application calculated it. " +
            $"{calculationSheet}Calculation shows how it is calculated, step by step; the portfolio requirement, capital and ratio are on the " +
            $"{regimeLabel} results page and in the results workbook.");
        // Only public instance properties of type string, double, double? or bool are listed.
        // Properties of any other type, such as int, nested objects or lists, are left off the
        // page. Each kept property's name is passed on for Parameters to read from the row.
        var properties = row.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.PropertyType == typeof(string) || x.PropertyType == typeof(double) || x.PropertyType == typeof(double?) || x.PropertyType == typeof(bool))
            .Select(x => x.Name).ToList();
        page.Parameters(regimeLabel + " result row", row, properties, MoneyUnit);
    }
}
