/*
 * Loads an SBA calculation input from a saved spreadsheet workbook, read as an Open XML zip
 * archive. Read copies the file into memory and hashes that copy with SHA-256. It then parses the
 * workbook, relationship and shared-string parts, and only those worksheets whose names are in its
 * required set, into Sheet grids. Table turns one section of a grid into header-keyed Rows, whose
 * typed accessors reject blank required values and missing or error formula results. Settings,
 * pools, asset and liability cashflows, credit cost tables, hedges, curves and shocks are gathered
 * into one SbaInput, validated, and returned with the hash and explanatory notes, which
 * VerifyUnchanged later compares against the file on disk.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using MimeNo.Engine;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Models;
using MimeNo.Models.BuiltIn;

namespace MimeNo.Services.BermudaSba;

/// <summary>Reads the revised Layout 2 workbook as a point-in-time SBA snapshot.</summary>
public sealed class BermudaSbaWorkbookReader
{
    /// <summary>
    /// Every number and date in the workbook is parsed and formatted with the invariant culture, so
    /// results do not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The SpreadsheetML main namespace; sheet, row, cell, value and text elements are matched
    /// against it.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// The relationships namespace, used to read the r:id attribute that links a sheet entry to its
    /// part.
    /// </summary>
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Matches dated liability grid headers such as "2030-06-30|Benefits"; group 1 is the date and
    /// group 2 is the cashflow component.
    /// </summary>
    private static readonly Regex FlowHeader = new(@"^(\d{4}-\d{2}-\d{2})\|(Benefits|Premiums|Expenses|ReinsuranceIn|ReinsuranceOut)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches curve tenor headers such as "10Y" or "0.5Y"; group 1 is the tenor in years.
    /// </summary>
    private static readonly Regex TenorHeader = new(@"^(\d+(?:\.\d+)?)Y$", RegexOptions.CultureInvariant);
    private static readonly string[] WorkbookExtensions = [".xlsx", ".xlsm"];
    /// <summary>
    /// An asset cashflow row with none of these columns filled is a request to generate the
    /// schedule rather than an explicit cashflow.
    /// </summary>
    private static readonly string[] AssetCashflowColumns = ["PaymentDate", "Interest", "Principal", "Prepayment", "CallRedemption", "Recovery", "Fee"];
    /// <summary>
    /// Upper bound on the workbook file's size, checked before copying and again while copying.
    /// </summary>
    private const long MaxArchiveBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Upper bound on one XML part, used both as its uncompressed byte size and as the reader's
    /// character limit.
    /// </summary>
    private const long MaxXmlCharacters = 256L * 1024 * 1024;

    /// <summary>
    /// Builds the snapshot in a fixed order: archive and hash, settings, valuation date and
    /// currency, asset cashflows, assets, credit tables, other tables, liabilities, hedges, curves,
    /// then validation and notes. Later steps rely on earlier ones, for example asOf feeding
    /// generated schedules and loadedCashflows deciding asset kinds.
    /// </summary>
    public SbaWorkbookSnapshot Read(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        // The full path is stored in the snapshot, so VerifyUnchanged reopens the same file even
        // if the current directory changes.
        var full = Path.GetFullPath(path);
        // The extension check is case-insensitive, so ".XLSX" is accepted.
        if (!WorkbookExtensions.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Choose an SBA .xlsx or .xlsm workbook.");

        // One point-in-time snapshot is used for both validation and the later hash check.
        using var source = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // This early check uses the length reported when the file is opened; the loop below checks
        // again because FileShare.ReadWrite lets another process keep writing.
        if (source.Length > MaxArchiveBytes) throw new InvalidDataException("SBA workbook exceeds the 128 MB input limit.");
        using var memory = new MemoryStream();
        var buffer = new byte[81920]; int n;
        // Copies in 80 KB blocks, checking for cancellation and the size limit after every block,
        // so an oversized file stops as soon as it passes the limit.
        while ((n = source.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); memory.Write(buffer, 0, n); if (memory.Length > MaxArchiveBytes) throw new InvalidDataException("SBA workbook exceeds the input limit."); }
        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // hashed; the checked cast throws if the length does not fit in an int.
        var hash = Convert.ToHexString(SHA256.HashData(memory.GetBuffer().AsSpan(0, checked((int)memory.Length)))).ToLowerInvariant();
        // Rewinds the copy so the zip reader starts at the first byte; the archive is opened with
        // leaveOpen true, and the stream is disposed by its own using.
        memory.Position = 0;
        using var archive = new ZipArchive(memory, ZipArchiveMode.Read, true);
        var workbook = ReadXml(archive, "xl/workbook.xml");
        // Selects the 1904 date system for serial dates when workbookPr sets date1904 to "1" or
        // "true"; otherwise the 1900 system is used.
        var date1904 = workbook.Root?.Element(Main + "workbookPr")?.Attribute("date1904")?.Value is "1" or "true";
        // Maps each relationship Id to its element, so a sheet's r:id can be resolved to a
        // worksheet part.
        var rels = ReadXml(archive, "xl/_rels/workbook.xml.rels").Root?.Elements().ToDictionary(x => (string?)x.Attribute("Id") ?? "", x => x) ?? throw new InvalidDataException("Missing workbook relationships.");
        var strings = ReadSharedStrings(archive, cancellationToken);
        var sheets = new Dictionary<string, Sheet>(StringComparer.OrdinalIgnoreCase);
        // Only worksheets with these names (case-insensitive) are parsed. A missing one is an
        // error only when Ws asks for it, so the SBA and Setup sheets may be absent.
        var required = new HashSet<string>(["BMA", "SBA", "Assets", "Liabilities", "LiabilityCashflows", "SBAHedges", "Setup"], StringComparer.OrdinalIgnoreCase);
        foreach (var node in workbook.Root?.Element(Main + "sheets")?.Elements(Main + "sheet") ?? [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = (string?)node.Attribute("name") ?? "";
            if (!required.Contains(name)) continue;
            var rid = (string?)node.Attribute(Rel + "id") ?? "";
            // An unknown relationship id, or one that points outside the package, stops the load
            // instead of skipping the sheet.
            if (!rels.TryGetValue(rid, out var rel) || (string?)rel.Attribute("TargetMode") == "External") throw new InvalidDataException("Invalid worksheet relationship: " + name);
            var target = (string?)rel.Attribute("Target") ?? "";
            // Targets are relative to the xl folder unless they start with '/':
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
            // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
            var entry = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            // Targets containing ".." or a backslash are refused, so the entry name is always
            // looked up as given inside the archive.
            if (entry.Contains("..", StringComparison.Ordinal) || entry.Contains('\\')) throw new InvalidDataException("Invalid worksheet target.");
            // Sheet names are compared case-insensitively, so "Assets" and "ASSETS" count as a
            // duplicate.
            if (!sheets.TryAdd(name, ReadSheet(archive, entry, name, strings, cancellationToken))) throw new InvalidDataException("Duplicate SBA worksheet: " + name);
        }

        // Ws throws if the BMA sheet is missing; it also supplies the curves and stands in for the
        // SBA sheet.
        var bma = Ws("BMA");
        // When no SBA sheet exists, the SBA settings and every other SBA section are read from the
        // BMA sheet.
        var control = sheets.GetValueOrDefault("SBA") ?? bma;
        var config = new Dictionary<string, Row>(StringComparer.Ordinal);
        // Settings are keyed by the trimmed Setting text with case-sensitive matching; a repeated
        // name stops the load, so the first value never silently wins.
        foreach (var row in Table(control, "SBA settings", true)) { if (!config.TryAdd(row.Text("Setting", true), row)) throw new InvalidDataException(row.Location + ": duplicate SBA setting."); }
        // A missing Enabled setting reads as FALSE, so the module must be switched on explicitly.
        if (!FlagValue(Cfg("Enabled"), control.Name + " / SBA settings / Enabled")) throw new InvalidDataException(control.Name + " / SBA settings / Enabled is FALSE. Set it to TRUE in the saved workbook to use this optional module.");
        var reinvestment = TextValue(Cfg("Reinvestment"), "Reinvestment", true); var sale = TextValue(Cfg("SaleOrder"), "SaleOrder", true);
        // Only two reinvestment modes and one sale order are accepted; the strings must match
        // exactly, including case.
        if ((reinvestment is not "Cash only" and not "BRATEDOR glidepath") || sale != "Shortest maturity first") throw new InvalidDataException("SBA supports Cash only or BRATEDOR glidepath reinvestment and Shortest maturity first funding sales.");

        var warnings = new List<string>();
        // Cfg and Set return null when the setting or the Setup section is missing, which counts
        // the same as a blank value here.
        var valuationCell = Cfg("ValuationDate");
        var setupValuationCell = Set("ValuationDate");
        // An empty SBA valuation date inherits the Setup date; any explicit date remains authoritative.
        string asOf;
        // Example: SBA ValuationDate blank and Setup ValuationDate 2024-12-31 gives asOf
        // "2024-12-31". If both are blank, the else branch runs and DateValue throws because the
        // SBA date is required.
        if ((valuationCell is null || valuationCell.Empty) && setupValuationCell is { Empty: false }) asOf = DateValue(setupValuationCell, "Setup / Settings — Shared / ValuationDate", date1904);
        else
        {
            asOf = DateValue(valuationCell, control.Name + " / SBA settings / ValuationDate", date1904);
            if (setupValuationCell is { Empty: false })
            {
                // A Setup date that cannot be parsed is ignored here and only suppresses the
                // warning; the SBA date has already been accepted.
                string? setupValuationDate = null; try { setupValuationDate = DateValue(setupValuationCell, "Setup / Settings — Shared / ValuationDate", date1904); } catch (InvalidDataException) { }
                // The dates are compared as normalised yyyy-MM-dd strings, so a serial number and
                // an ISO text for the same day do not trigger the warning.
                if (setupValuationDate is not null && setupValuationDate != asOf) warnings.Add($"The SBA valuation date {asOf} differs from the Setup valuation date {setupValuationDate}; the SBA date is used. Leave the SBA ValuationDate blank to use the Setup date.");
            }
        }
        // Only pools whose Enabled flag is true are kept; a disabled pool's rows elsewhere are not
        // removed here.
        var pools = Table(control, "SBA pools", true).Where(r => r.Flag("Enabled")).Select(r => new SbaPool { Id = r.Text("PoolId", true), Currency = r.Text("Currency", true) }).ToList();
        // An empty SBA reporting currency still inherits Setup; an explicit value must match it.
        var reportingCurrency = TextValue(Cfg("ReportingCurrency"), "ReportingCurrency", false);
        // The Setup currency is upper-cased and the SBA value is not, but the comparison below
        // ignores case, so "usd" and "USD" raise no warning.
        var setupReportingCurrency = TextValue(Set("ReportingCurrency"), "Setup / Settings — Shared / ReportingCurrency").ToUpperInvariant();
        if (reportingCurrency.Length == 0) reportingCurrency = setupReportingCurrency;
        else if (setupReportingCurrency.Length > 0 && !reportingCurrency.Equals(setupReportingCurrency, StringComparison.OrdinalIgnoreCase)) warnings.Add($"The SBA reporting currency {reportingCurrency} differs from the Setup reporting currency {setupReportingCurrency}; SBA results are aggregated in {reportingCurrency}.");
        // If neither sheet gives a currency, the first enabled pool's currency is used; with no
        // enabled pools the value stays empty.
        if (reportingCurrency.Length == 0 && pools.Count > 0) reportingCurrency = pools[0].Currency;
        // Blank text settings fall back to fixed defaults. Numeric settings read through CfgNumber
        // or CfgInt have no default and throw when blank, while rebalance frequency and tolerance
        // default to 12 months and 25 bp.
        var input = new SbaInput
        {
            ValuationDate = asOf,
            Settings = new SbaSettings
            {
                ReportingCurrency = reportingCurrency, Reinvestment = reinvestment, SaleOrder = sale,
                RebalanceFrequencyMonths = Integer(NumberValue(Cfg("RebalanceFrequencyMonths"), "RebalanceFrequencyMonths", 12), "RebalanceFrequencyMonths"),
                RebalanceToleranceBp = NumberValue(Cfg("RebalanceToleranceBp"), "RebalanceToleranceBp", 25),
                BratedorInterpolation = TextValue(Cfg("BratedorInterpolation"), "BratedorInterpolation") is { Length: > 0 } s1 ? s1 : "Linear",
                CreditCostMode = TextValue(Cfg("CreditCostMode"), "CreditCostMode") is { Length: > 0 } s2 ? s2 : "Explicit tables",
                CreditCostMethod = TextValue(Cfg("CreditCostMethod"), "CreditCostMethod") is { Length: > 0 } s3 ? s3 : "Cumulative cashflow haircut",
                FallbackRate = CfgNumber("FallbackRate"), AnnualCreditLossBp = CfgNumber("AnnualCreditLossBp"),
                SaleCostBp = CfgNumber("SaleCostBp"),
                LiquidityFastScenario = TextValue(Cfg("LiquidityFastScenario"), "LiquidityFastScenario") is { Length: > 0 } s4 ? s4 : "SBA_1",
                LiquiditySlowScenario = TextValue(Cfg("LiquiditySlowScenario"), "LiquiditySlowScenario") is { Length: > 0 } s5 ? s5 : "SBA_2",
                AbsoluteTolerance = CfgNumber("AbsoluteTolerance"), RelativeTolerance = CfgNumber("RelativeTolerance"),
                MaxInitialAssets = CfgNumber("MaxInitialAssets"), MaxIterations = CfgInt("MaxIterations"),
                MaxBracketIterations = CfgInt("MaxBracketIterations"),
                RunBscrShockSensitivity = Cfg("BscrShockSensitivity") is { Empty: false } bsk && FlagValue(bsk, control.Name + " / SBA settings / BscrShockSensitivity")
            },
            Pools = pools,
            Scenarios = Table(control, "SBA scenarios", true).Where(r => r.Flag("Enabled")).Select(r => r.Text("ScenarioId", true)).ToList()
        };

        // Holds explicit and generated cashflows per asset id; an asset found here is valued on
        // these flows instead of its contractual terms.
        var loadedCashflows = new Dictionary<string, List<SbaCashflow>>(StringComparer.Ordinal);
        // Generated paths are resolved against the exact Assets payload below. Storing the asset
        // identifier here prevents a path left on one row from ever reaching a neighbouring asset.
        var generatedPaths = new List<(Row Location, string AssetId, string Scenario, string Assumption)>();
        // The section is optional: without it, no asset has loaded cashflows and every selected
        // non-cash asset relies on its contractual terms.
        foreach (var row in Table(control, "SBA asset cashflows").Where(r => r.Flag("Enabled")))
        {
            var id = row.Text("AssetId", true);
            // A row with a blank payment date and amounts is generated from the same Assets payload
            // as the valuation. Any other row is an explicit cashflow and remains authoritative.
            if (AssetCashflowColumns.All(key => row.Get(key) is not { Empty: false }))
            {
                // A blank ScenarioId is stored as "*", the same value explicit rows and generated
                // schedules use for an unspecified scenario.
                generatedPaths.Add((row, id, row.Text("ScenarioId", false) is { Length: > 0 } scenario ? scenario : "*", row.Text("Assumption", false)));
                continue;
            }
            var flow = new SbaCashflow { Scenario = row.Text("ScenarioId", false) is { Length: > 0 } f ? f : "*",
                Date = DateValue(row.Get("PaymentDate"), row.Location + " / PaymentDate", date1904),
                Interest = row.Number("Interest", 0), Principal = row.Number("Principal", 0), Prepayment = row.Number("Prepayment", 0),
                CallRedemption = row.Number("CallRedemption", 0), Recovery = row.Number("Recovery", 0), Fees = row.Number("Fee", 0) };
            // Fees reduce the cash amount. Example: Interest 5, Principal 100 and Fee 1 give
            // Amount 104.
            flow.Amount = flow.Interest + flow.Principal + flow.Prepayment + flow.CallRedemption + flow.Recovery - flow.Fees;
            // Explicit rows for one asset build up in sheet order; several rows with the same
            // scenario form one dated path.
            if (!loadedCashflows.TryGetValue(id, out var list)) loadedCashflows[id] = list = [];
            list.Add(flow);
        }

        // Generated paths are resolved only after every explicit row is loaded, so the duplicate
        // check below also sees explicit flows for the same scenario.
        if (generatedPaths.Count > 0)
        {
            // Asset attributes such as coupon frequency remain owned by Assets, not by a second payload.
            var assetsForPaths = new Dictionary<string, Row>(StringComparer.Ordinal);
            // TryAdd keeps the first row for a repeated Id; an Assets row with a blank Id is
            // stored under the empty key.
            foreach (var asset in Table(Ws("Assets"))) assetsForPaths.TryAdd(asset.Text("Id", false), asset);
            foreach (var generatedPath in generatedPaths)
            {
                if (!assetsForPaths.TryGetValue(generatedPath.AssetId, out var asset)) throw new InvalidDataException($"{generatedPath.Location.Location}: asset {generatedPath.AssetId} is not on Assets, so its cashflows cannot be generated.");
                // Generation is refused for floating-rate assets because AssetSchedule would use
                // only the margin as the rate.
                if (asset.Flag("IsFloating")) throw new InvalidDataException($"{generatedPath.Location.Location}: generated scenario paths are available for fixed-rate assets only; enter the cashflows of floating-rate asset {generatedPath.AssetId} or remove the row.");
                // A blank Assumption on the cashflow row falls back to the asset's own
                // SBA_OptionAssumption.
                var option = string.IsNullOrWhiteSpace(generatedPath.Assumption) ? asset.Text("SBA_OptionAssumption", false) : generatedPath.Assumption;
                // A blank option is allowed here and is treated by AssetSchedule as no exercise.
                if (option is not ("" or "First exercise date" or "No exercise before maturity")) throw new InvalidDataException($"{generatedPath.Location.Location}: when PaymentDate and the amounts are blank, Assumption must be First exercise date or No exercise before maturity (blank uses the asset's SBA_OptionAssumption).");
                if (!loadedCashflows.TryGetValue(generatedPath.AssetId, out var list)) loadedCashflows[generatedPath.AssetId] = list = [];
                // One asset may have only one path per scenario, whether that path is explicit or
                // generated; two generated rows with a blank scenario both become "*" and collide.
                if (list.Any(f => f.Scenario == generatedPath.Scenario)) throw new InvalidDataException($"{generatedPath.Location.Location}: asset {generatedPath.AssetId} has more than one cashflow path for scenario {generatedPath.Scenario}.");
                // Copies the asset's cells and overrides only SBA_OptionAssumption, so the Assets
                // row itself is unchanged and other assets are unaffected.
                var effective = new Row(asset.Location, new Dictionary<string, Cell>(asset.Cells, StringComparer.Ordinal) { ["SBA_OptionAssumption"] = new(option, "") });
                // AssetSchedule marks its flows "*"; each flow is relabelled with this path's
                // scenario before it is added.
                foreach (var generated in AssetSchedule(effective, asOf, date1904)) { generated.Scenario = generatedPath.Scenario; list.Add(generated); }
            }
            // The count of distinct asset ids tells apart several scenario paths of one asset from
            // paths of several assets.
            warnings.Add($"{generatedPaths.Count} scenario cashflow path(s) of {generatedPaths.Select(r => r.AssetId).Distinct(StringComparer.Ordinal).Count()} asset(s) are generated from their Assets rows (rows of the SBA asset cashflows section with a blank payment date and amounts).");
        }

        // The full Assets table is kept so AssetRows can count all rows later, not only selected
        // ones.
        var assets = Table(Ws("Assets"));
        var floatingCashflowAssets = new List<string>();
        var illiquidAssets = new List<string>();
        // Only rows with SBA_Include set to true are valued; a blank flag reads as false.
        foreach (var asset in assets.Where(r => r.Flag("SBA_Include")))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var assetId = asset.Text("Id", true); var assetClass = asset.Text("AssetClass", true);
            // Recognised classes map to a fixed kind. An unrecognised class becomes Structured
            // only when explicit or generated cashflows exist for it; otherwise kind stays empty
            // and the load stops below.
            var kind = assetClass is "Cash" or "Cash / deposit" or "Cash and deposits" ? "Cash" :
                assetClass == "Direct loan / mortgage" ? "Loan" :
                assetClass is "Structured / optional fixed income" or "Securitisation tranche" ? "Structured" :
                assetClass is "Sovereign bond" or "Corporate bond" or "Covered bond" or "Nominal gilt" or "US Treasury" or "Infrastructure debt" ? "Bond" :
                loadedCashflows.ContainsKey(assetId) ? "Structured" : "";
            if (kind == "") throw new InvalidDataException($"{asset.Location}: unsupported selected SBA asset {assetId} / {assetClass}. Add a complete explicit SBA asset cashflow schedule or exclude the row.");
            // A blank bucket defaults by kind: Cash for cash assets, Fixed income for everything
            // else.
            var allocationBucket = asset.Text("SBA_BRATEDOR_Bucket", false); if (allocationBucket == "") allocationBucket = kind == "Cash" ? "Cash" : "Fixed income";
            var generationMethod = asset.Text("SBA_CashflowMethod", false); if (generationMethod == "") generationMethod = loadedCashflows.ContainsKey(assetId) ? "Explicit scenario schedule" : "Generated contractual terms";
            // Cash carries no schedule. Otherwise loaded flows win, and the contractual schedule
            // from AssetSchedule is built only when none were loaded.
            var schedule = kind == "Cash" ? [] : loadedCashflows.GetValueOrDefault(assetId) ?? AssetSchedule(asset, asOf, date1904);
            // An asset is projected as floating only when its schedule came from contractual
            // terms; loaded flows are taken as given even if IsFloating is true.
            var floating = kind != "Cash" && !loadedCashflows.ContainsKey(assetId) && asset.Flag("IsFloating");
            if (floating) floatingCashflowAssets.Add(assetId);
            var explicitSellable = asset.Get("SBA_Sellable") is { Empty: false };
            // A blank SBA_Sellable on a non-cash asset is collected for the held-to-maturity note,
            // since Sellable is then false.
            if (!explicitSellable && kind != "Cash") illiquidAssets.Add(assetId);
            // Each selected asset becomes one SbaAsset. Defaults: option assumption No exercise
            // before maturity, rating 0 for cash and -1 otherwise, downgrade phase-in 100 percent,
            // liquidity bucket equal to the allocation bucket.
            input.Assets.Add(new SbaAsset
            {
                Id = assetId, Pool = asset.Text("SBA_Pool", true), Currency = asset.Text("Currency", true), Kind = kind,
                AssetClass = assetClass, AllocationBucket = allocationBucket,
                // Main import stores principal market value. Do not reapply its percentage quote basis.
                MarketValue = asset.Number("LocalMarketValue"), CashflowMethod = generationMethod,
                OptionAssumption = asset.Text("SBA_OptionAssumption", false) is { Length: > 0 } oa ? oa : "No exercise before maturity",
                // D&D in Layout 2 uses SBA rating bands 0-8 rather than standard-formula BSCR
                // ratings. Blank meant plain cash, -1 meant a truly unmapped security.
                CreditCostTable = asset.Text("SBA_DD_Table", false), CreditCostFloorTable = asset.Text("SBA_DD_FloorTable", false),
                CreditRating = Integer(asset.Number("SBA_DD_Rating", kind == "Cash" ? 0 : -1), asset.Location + " / SBA_DD_Rating"),
                AdditionalDefaultCostPct = asset.Number("SBA_DD_AdditionalDefaultPct", 0), AdditionalDowngradeCostPct = asset.Number("SBA_DD_AdditionalDowngradePct", 0),
                DowngradePhaseInPct = asset.Number("SBA_DD_DowngradePhaseInPct", 100), CreditCostExempt = asset.Flag("SBA_DD_Exempt"),
                CreditCostExemptReason = asset.Text("SBA_DD_ExemptReason", false), CreditApprovalReference = asset.Text("SBA_DD_ApprovalReference", false),
                LiquidityBucket = asset.Text("SBA_LiquidityBucket", false) is { Length: > 0 } lb ? lb : allocationBucket,
                // A blank ready-for-sale indicator is not evidence that the asset can be sold: treating
                // it as sellable would mis-measure funding resilience. It is therefore reported as a
                // visible assumption instead of silently defaulting to TRUE.
                Sellable = explicitSellable && asset.Flag("SBA_Sellable"),
                IsFloating = floating,
                CurrentIndexFixing = floating ? asset.NullableNumber("CurrentIndexFixing") ?? asset.NullableNumber("SBA_FloatingReferenceRate") ?? (asset.NullableNumber("CouponRate") is { } cr && cr != 0 ? cr : null) : null,
                Cashflows = schedule
            });
        }

        // The glidepath section is required only when glidepath reinvestment is chosen; otherwise
        // a missing section yields no targets, and rows that are present are still loaded.
        var glidepathRows = Table(control, "SBA BRATEDOR glidepath", reinvestment == "BRATEDOR glidepath").Where(r => r.Flag("Enabled")).ToList();
        foreach (var row in glidepathRows) input.AllocationTargets.Add(new SbaAllocationTarget { Pool = row.Text("PoolId", true), Year = row.Number("ProjectionYear"), Bucket = row.Text("Bucket", true), Weight = row.Number("TargetWeight") });

        // Records each table, component and tenor key that the workbook defines, enabled or not,
        // so built-in rows can skip them; table and component are compared case-insensitively.
        var policies = new HashSet<(string, string, int)>(CreditKeyComparer.Instance);
        foreach (var section in new[] { "SBA D&D official tables", "SBA D&D user tables" })
            foreach (var row in Table(control, section))
            {
                // A disabled row still claims its table, component and tenor year, so no built-in row replaces it.
                if (!row.Flag("Enabled"))
                {
                    // A disabled row claims its key only when TableId, Component and a
                    // whole-number TenorYear from 0 to 1000 can be read. Otherwise it is skipped
                    // quietly, without the errors an enabled row would raise.
                    if (row.Get("TableId") is { Empty: false } tableCell && row.Get("Component") is { Empty: false } componentCell && row.Get("TenorYear") is { Empty: false } tenorCell && double.TryParse(tenorCell.Text, NumberStyles.Float, Inv, out var tv) && tv == Math.Truncate(tv) && tv is >= 0 and <= 1000) policies.Add((tableCell.Text.Trim(), componentCell.Text.Trim(), (int)tv));
                    continue;
                }
                // Enabled rows must have TableId, Component and an integer TenorYear, or the load
                // stops.
                var id = row.Text("TableId", true); var cm = row.Text("Component", true); var tn = Integer(row.Number("TenorYear"), row.Location + " / TenorYear"); policies.Add((id, cm, tn));
                // Each enabled row expands into eight rates, one per rating 1 to 8, read from
                // columns Rating1 to Rating8. A blank Source becomes "BMA" in the official section
                // and "User" in the user section.
                for (var r = 1; r <= 8; r++) input.CreditCostRates.Add(new SbaCreditCostRate { TableId = id, AssetType = row.Text("AssetType", false), Source = row.Text("Source", false) is { Length: > 0 } s ? s : section.Contains("official", StringComparison.Ordinal) ? "BMA" : "User", Component = cm, TenorYear = tn, Rating = r, AnnualCostPct = row.Number("Rating" + r), Enabled = true, ApprovalReference = row.Text("ApprovalReference", false), Rationale = row.Text("Rationale", false) });
            }
        // The built-in BMA default/downgrade tables (SCR_Comprehensive_Layout2_BusinessReady_6.0.92.xlsx)
        // fill every table the workbook does not configure itself; an explicit row for a table always wins.
        var builtInTableCount = 0;
        // Built-in rows are added after all workbook rows, so they only fill keys the workbook
        // left unclaimed.
        foreach (var builtIn in BuiltInSbaCreditCostTables.Rows)
        {
            // Example: if the workbook claims (T1, Default, 5) in any case, the built-in row for
            // that key is skipped, while (T1, Default, 6) is still added.
            if (policies.Contains((builtIn.TableId, builtIn.Component, builtIn.TenorYear))) continue;
            for (var rating = 1; rating <= 8; rating++) input.CreditCostRates.Add(new SbaCreditCostRate
            {
                TableId = builtIn.TableId, AssetType = builtIn.AssetType, Source = "BMA", Component = builtIn.Component,
                TenorYear = builtIn.TenorYear, Rating = rating, AnnualCostPct = builtIn.Rate(rating), Enabled = true,
                ApprovalReference = builtIn.ApprovalReference,
                Rationale = builtIn.Rationale + " Built-in table (SCR_Comprehensive_Layout2_BusinessReady_6.0.92.xlsx, extracted 2026-09-26)."
            });
            // Counts built-in table rows used, not rating cells; each counted row adds eight
            // rates.
            builtInTableCount++;
        }
        // The warning appears only when at least one built-in row was used.
        if (builtInTableCount > 0) warnings.Add($"Built-in BMA default and downgrade tables used for {builtInTableCount} of {BuiltInSbaCreditCostTables.Rows.Count} table rows; rows in the SBA D&D sections replace the built-in rows with the same table, component and tenor year.");

        // FX rows default their scenario to "*" when ScenarioId is blank; no fallback rate is
        // created for a missing pair here.
        foreach (var row in Table(control, "SBA FX paths").Where(r => r.Flag("Enabled"))) input.FxRates.Add(new SbaFxRate { Scenario = row.Text("ScenarioId", false) is { Length: > 0 } s ? s : "*", Currency = row.Text("Currency", true), ReportingCurrency = row.Text("ReportingCurrency", true), Year = row.Number("ProjectionYear"), Rate = row.Number("Rate"), Source = row.Text("Source", false) });
        foreach (var row in Table(control, "SBA liquidity haircuts").Where(r => r.Flag("Enabled"))) input.LiquidityHaircuts.Add(new SbaLiquidityHaircut { Bucket = row.Text("Bucket", true), OneWeekPct = row.Number("OneWeekPct"), ThreeMonthPct = row.Number("ThreeMonthPct"), OneYearPct = row.Number("OneYearPct"), AffiliateRelated = row.Flag("AffiliateRelated"), Enabled = true, Rationale = row.Text("Rationale", false), ApprovalReference = row.Text("ApprovalReference", false) });
        foreach (var row in Table(control, "Lapse Profile").Where(r => r.Flag("Enabled"))) input.LapseProfile.Add(new SbaLapseProfileInput { Region = row.Text("Region", true), BscrCategory = row.Text("BSCRLapseCategory", true), Product = row.Text("Product", true), ThreeTimesBaseLapsePct = row.Number("ThreeTimesBaseLapsePct", 0), BmaFloor = row.NullableNumber("BMAFloor"), SbaBelWeight = row.Number("SBABELWeight", 0), CurrentStandardApproachBel = row.Number("CurrentStandardApproachBEL", 0), PriorSbaBel = row.Number("PriorSBABEL", 0), PriorStandardApproachBel = row.Number("PriorStandardApproachBEL", 0), AccountValue = row.Number("AccountValue", 0), CashSurrenderValue = row.Number("CashSurrenderValue", 0), RequiredCapitalWithoutManagementActions = row.Number("RequiredCapitalWithoutManagementActions", 0), RequiredCapitalWithManagementActions = row.Number("RequiredCapitalWithManagementActions", 0), PriorYearLapsePayments = row.Number("PriorYearLapsePayments", 0), CurrentYearLapsePayments = row.Number("CurrentYearLapsePayments", 0), TimeRestraintNormalDays = row.Number("TimeRestraintNormalDays", 0), TimeRestraintStressedDays = row.Number("TimeRestraintStressedDays", 0), Enabled = true, EvidenceReference = row.Text("EvidenceReference", false) });
        foreach (var row in Table(control, "SBA Analysis of Change").Where(r => r.Flag("Enabled"))) input.AnalysisOfChange.Add(new SbaAnalysisOfChangeInput { Pool = row.Text("PoolId", true), Step = Integer(row.Number("Step"), row.Location + " / Step"), Description = row.Text("Description", true), BelAfterStep = row.NullableNumber("BELAfterStep"), Change = row.NullableNumber("Change"), ImpliedSbaSpread = row.NullableNumber("ImpliedSBASpread"), Method = row.Text("Method", false) is { Length: > 0 } m ? m : "Model run", Comment = row.Text("Comment", false), Enabled = true });
        // Governance evidence rows are all loaded, with no Enabled filter, so the export shows
        // incomplete approvals as well.
        foreach (var row in Table(control, "SBA governance evidence")) input.GovernanceEvidence.Add(new SbaGovernanceEvidence { EvidenceId = row.Text("EvidenceId", true), Area = row.Text("Area", true), Owner = row.Text("Owner", false), ControlFunctionReviewer = row.Text("ControlFunctionReviewer", false), ApprovalStatus = row.Text("ApprovalStatus", false), ApprovalDate = row.Text("ApprovalDate", false), BoardOrCommittee = row.Text("BoardOrCommittee", false), BmaApprovalRequired = row.Flag("BMAApprovalRequired"), BmaApprovalReference = row.Text("BMAApprovalReference", false), AttestationStatus = row.Text("AttestationStatus", false), EvidenceReference = row.Text("EvidenceReference", false), NextReviewDate = row.Text("NextReviewDate", false), Notes = row.Text("Notes", false) });

        // The Liabilities sheet is required. currency maps each master liability Id to its
        // currency and also serves as the full list of master ids.
        var liabilities = Ws("Liabilities"); var currency = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ids of liabilities whose master block is valued on its generated product terms.
        var generatedBlocks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in Table(liabilities))
        {
            // Liability ids are compared case-sensitively; a repeated id stops the load.
            if (!currency.TryAdd(row.Text("Id", true), row.Text("Currency", true))) throw new InvalidDataException(row.Location + ": duplicate liability ID.");
            // Liabilities whose ValuationCashflowSource counts as generated may be left out of the
            // dated grid and are projected off-grid instead.
            if (row.Get("ValuationCashflowSource") is { Empty: false } rawSource && CashflowSpecificationTypes.IsGenerated(row.Text("ValuationCashflowSource", false))) generatedBlocks.Add(row.Text("Id", true));
        }

        // Dates and numbers of the dated grid remain locale-invariant.
        var lsheet = sheets.TryGetValue("LiabilityCashflows", out var l) ? Table(l) : HasSection(liabilities, "Liability cash flows by date") ? Table(liabilities, "Liability cash flows by date", true) : Table(liabilities, "LiabilityCashflows", true);
        // The dated grid must hold exactly one row for every master liability valued on an explicit
        // schedule, including the unselected ones; generated-block liabilities may be absent from it
        // and are projected off-grid below.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Counts distinct dates per liability row, including unselected rows, so it reports the
        // size of the grid rather than of the valued set.
        var datedEvents = 0;
        foreach (var row in lsheet)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = row.Text("LiabilityId", true); var cur = row.Text("Currency", true);
            // A grid row is rejected if its id repeats, is not a master liability, or has a
            // currency that differs exactly, case included, from the master's.
            if (!ids.Add(id) || !currency.TryGetValue(id, out var expected) || expected != cur) throw new InvalidDataException(row.Location + ": duplicate/unknown liability ID or currency differs from the master: " + id);
            // ISO yyyy-MM-dd keys sort in date order under ordinal comparison, so Cashflows comes
            // out in chronological order.
            var dates = new SortedDictionary<string, SbaCashflow>(StringComparer.Ordinal);
            foreach (var (key, cell) in row.Cells)
            {
                var match = FlowHeader.Match(key);
                // Any header with a '|' that does not match the pattern is an error, so a misspelt
                // component such as "Benefit" cannot be dropped silently.
                if (!match.Success && key.Contains('|')) throw new InvalidDataException(row.Location + ": unsupported cashflow header " + key);
                if (!match.Success || cell.Empty) continue;
                // The header date is wrapped as a text cell, so only ISO or whole serial forms are
                // accepted; a header "45657|Benefits" does not match the pattern and has already
                // been rejected.
                var date = DateValue(new Cell(match.Groups[1].Value, "str"), row.Location + " / " + key, date1904);
                // Several component columns for the same date share one SbaCashflow; for example,
                // Benefits and Premiums headers for 2030-06-30 fill a single flow.
                var flow = dates.GetValueOrDefault(date) ?? (dates[date] = new SbaCashflow { Date = date });
                var value = NumberValue(cell, row.Location + " / " + key);
                // A value goes only to its own component; a blank cell leaves that component at
                // its default.
                switch (match.Groups[2].Value)
                {
                    case "Benefits": flow.Benefits = value; break;
                    case "Premiums": flow.Premiums = value; break;
                    case "Expenses": flow.Expenses = value; break;
                    case "ReinsuranceIn": flow.ReinsuranceIn = value; break;
                    case "ReinsuranceOut": flow.ReinsuranceOut = value; break;
                }
            }

            // Every grid row, selected or not, must carry at least one dated value.
            if (dates.Count == 0) throw new InvalidDataException(row.Location + ": missing dated cashflows for " + id);
            datedEvents += dates.Count;
            // Unselected rows have already been counted in ids, so the coverage check below still
            // treats them as present.
            if (!row.Flag("SBA_Include")) continue;
            input.Liabilities.Add(new SbaLiability { Id = id, Pool = row.Text("SBA_Pool", true), Currency = cur, Cashflows = [.. dates.Values] });
        }

        // A liability booked on its generated product terms has no row in the dated grid
        // above; its schedule is projected from those terms into the SBA.
        var offGridIds = currency.Keys.Where(id => !ids.Contains(id) && generatedBlocks.Contains(id)).ToList();
        if (offGridIds.Count > 0)
        {
            // Off-grid liabilities join the pool of the first grid liability already selected; if
            // none is selected, the pool is "SBA_" plus the liability currency.
            var poolForOffGrid = input.Liabilities.FirstOrDefault()?.Pool;
            // ProjectedLiabilities is lazy, so the import and any failure it raises happen only as
            // this loop runs.
            foreach (var liability in ProjectedLiabilities(full, offGridIds, cancellationToken))
            {
                // Each projected id is added to ids, so that the coverage check below counts it.
                liability.Pool = poolForOffGrid ?? "SBA_" + liability.Currency; datedEvents += liability.Cashflows.Count; input.Liabilities.Add(liability); ids.Add(liability.Id);
            }
        }
        // Every grid id was checked against currency, so equal counts mean every master liability
        // has either a grid row or an off-grid projection.
        if (ids.Count != currency.Count) throw new InvalidDataException("LiabilityCashflows must have exactly one row for every master liability valued on an explicit schedule, including unselected liabilities.");

        // Hedge and collateral projection.
        var hedgeRows = Table(control, "SBA derivative projections");
        // Hedges come from the first non-empty source: the derivative projections section, then
        // the SBAHedges sheet, then an "SBA hedges" section on the control sheet.
        if (hedgeRows.Count == 0) hedgeRows = sheets.TryGetValue("SBAHedges", out var hSheet) ? Table(hSheet) : Table(control, "SBA hedges");
        foreach (var row in hedgeRows.Where(r => r.Flag("Enabled")))
        {
            // DerivativeId and SettlementCurrency take priority when filled; otherwise HedgeId and
            // Currency are required. A blank scenario becomes "*" and the payment date is
            // required.
            input.Hedges.Add(new SbaHedgeEvent { Id = row.Get("DerivativeId") is { Empty: false } ? row.Text("DerivativeId", true) : row.Text("HedgeId", true), Pool = row.Text("PoolId", true), Currency = row.Get("SettlementCurrency") is { Empty: false } ? row.Text("SettlementCurrency", true) : row.Text("Currency", true), Scenario = row.Text("ScenarioId", false) is { Length: > 0 } hs ? hs : "*", Date = DateValue(row.Get("PaymentDate"), row.Location + " / PaymentDate", date1904), Settlement = row.Number("Settlement", 0), Fee = row.Number("Fee", 0), CollateralBalance = row.NullableNumber("CollateralBalance"), InitialMarginBalance = row.NullableNumber("InitialMarginBalance"), CounterpartyDefaultLoss = row.Number("CounterpartyDefaultLoss", 0), ValuationMethod = row.Text("ValuationMethod", false) is { Length: > 0 } vm ? vm : "Entered scenario projection", ApprovalReference = row.Text("ApprovalReference", false) });
        }

        // Only Curves rows whose Scenario is exactly "Base" set the valuation curves; rows with no
        // tenor values are skipped.
        foreach (var row in Table(bma, "Curves").Where(r => r.Text("Scenario", false) == "Base"))
        {
            var nodes = Nodes(row);
            if (nodes.Count > 0) input.Curves.Add(new SbaCurve { Currency = row.Text("Currency", true), Nodes = nodes });
        }

        foreach (var row in Table(bma, "Curves"))
        {
            // Scenario labels "Down" and "Up" are read as InterestDown and InterestUp; any other
            // label, including Base, is ignored in this loop.
            var scenario = row.Text("Scenario", false) switch { "InterestDown" or "Down" => "InterestDown", "InterestUp" or "Up" => "InterestUp", _ => "" };
            if (scenario == "") continue; var nodes = Nodes(row); if (nodes.Count > 0) input.BscrShockCurves.Add(new SbaScenarioCurve { Scenario = scenario, Currency = row.Text("Currency", true), Nodes = nodes });
        }

        foreach (var row in Table(control, "SBA shocks"))
        {
            // Shock rows must name a scenario; rows with no filled tenor columns add no shock.
            var nodes = Nodes(row); if (nodes.Count > 0) input.Shocks.Add(new SbaShock { Scenario = row.Text("ScenarioId", true), Year = row.Number("ProjectionYear"), Nodes = nodes });
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The curve provider is built and then discarded, so that any failure during its
        // construction stops the load before a snapshot is returned.
        BermudaSbaEngine.Validate(input); _ = new BermudaSbaCurveProvider(input);
        var notes = new List<string> { "The SBA is calculated on its own: it does not change the BSCR capital charge or the balance sheet.", "Snapshot of the saved workbook. Unsaved Excel changes and edits in other SCR_Calculator screens are not included. Save and reload to use them.", "Formula cells use their stored Excel results. Recalculate and save in Excel before loading; missing/error caches are rejected.", "Selected assets and liability schedules are controlled by SBA_Include / SBA_Pool. Other portfolio rows are not valued by this run." };
        notes.Add($"Default and downgrade costs use {input.CreditCostRates.Count} explicit table cells and the BMA cumulative cashflow-haircut convention; per-asset mappings, additions, floors and phase-in percentages remain visible on Assets.");
        notes.Add($"Multi-currency conversion uses {input.FxRates.Count} entered scenario FX nodes. A missing pair is an error; no 1:1 fallback is applied.");
        notes.Add(reinvestment == "BRATEDOR glidepath"
            ? $"BRATEDOR glidepath rebalancing is enabled every {input.Settings.RebalanceFrequencyMonths} month(s), with linear interpolation and a {input.Settings.RebalanceToleranceBp:G} bp no-trade tolerance. The projection starts from the selected portfolio's actual weights and trades towards the targets on the rebalance dates."
            : "Surplus remains in cash; no BRATEDOR purchases or scheduled rebalancing are performed.");
        notes.Add("Entered derivative scenario settlements, fees, collateral, initial margin and counterparty losses participate in funding. Trading strategies are not projected beyond these entries.");
        notes.Add("Lapse Profile, Liquidity Projection, Liquidity Sources, SBA Analysis of Change and governance evidence are included in the validation export; incomplete approvals are shown as incomplete.");
        if (illiquidAssets.Count > 0) notes.Add($"SBA_Sellable is blank for {illiquidAssets.Count} selected asset(s), which are therefore treated as not sellable (held to maturity): {IdList(illiquidAssets)}. Enter TRUE for assets that can be sold in the projection.");
        // Exemptions flagged on cash assets are not reported; for the others, the reason text from
        // SbaCreditCostExemption.Check is shown next to each id.
        var exemptWithoutReason = input.Assets.Where(a => a.Kind != "Cash" && a.CreditCostExempt && !SbaCreditCostExemption.Check(a).Item1).ToList();
        if (exemptWithoutReason.Count > 0) notes.Add($"SBA_DD_Exempt is TRUE without a supported reason for {exemptWithoutReason.Count} asset(s), so the exemption is not applied and their default and downgrade costs are charged: {IdList(exemptWithoutReason.Select(a => a.Id + " (" + SbaCreditCostExemption.Check(a).Item2 + ")").ToList())}. Supported reasons in SBA_DD_ExemptReason: {string.Join(", ", SbaCreditCostExemption.SupportedReasons)} (with SBA_DD_ApprovalReference).");

        var creditCostExemptions = input.Assets.Where(a => a.Kind != "Cash" && SbaCreditCostExemption.Applies(a)).ToList();
        if (creditCostExemptions.Count > 0) notes.Add($"Default and downgrade costs are not charged on {creditCostExemptions.Count} exempt asset(s): {IdList(creditCostExemptions.Select(a => a.Id + " (" + SbaCreditCostExemption.Normalize(a.CreditCostExemptReason) + ")").ToList())}.");
        if (floatingCashflowAssets.Count > 0) notes.Add($"{floatingCashflowAssets.Count} floating-rate asset(s) are projected with the index at each scenario's forward rates plus the margin; the first period uses CurrentIndexFixing or SBA_FloatingReferenceRate when entered: {IdList(floatingCashflowAssets)}.");

        // The sensitivity note depends on whether the BMA sheet supplied any InterestDown or
        // InterestUp curve rows.
        if (input.Settings.RunBscrShockSensitivity) notes.Add(input.BscrShockCurves.Count == 0 ? "The BSCR interest shock sensitivity is requested but the BMA sheet has no InterestDown or InterestUp curves, so it will not run." : "The SBA is also re-run under the BSCR downward and upward interest curves as a sensitivity; the reported SBA result is the one without the shock.");
        // Warnings collected during loading are placed after the fixed notes, in the order they
        // arose.
        notes.AddRange(warnings);
        // A pool whose currency has no Base curve, ignoring case, is reported as falling back to
        // FallbackRate, shown as a percentage with four decimals.
        foreach (var pool in input.Pools.Where(p => !input.Curves.Any(c => c.Currency.Equals(p.Currency, StringComparison.OrdinalIgnoreCase)))) notes.Add($"{pool.Currency}: no Base curve; the configured constant fallback {input.Settings.FallbackRate.ToString("P4", Inv)} will be used.");
        // A scenario listed in the scenarios section with no shock rows is reported as unshocked.
        foreach (var scenario in input.Scenarios.Where(s => input.Shocks.All(h => h.Scenario != s))) notes.Add($"{scenario}: no supplied shock path; zero shocks will be used.");
        // AssetRows counts Assets rows whose class is neither Derivative nor Securities financing,
        // selected or not; LiabilityRows counts grid rows only, not off-grid projections.
        return new SbaWorkbookSnapshot { WorkbookPath = full, Sha256 = hash, LoadedUtc = DateTime.UtcNow, Input = input, AssetRows = assets.Count(r => r.Text("AssetClass", false) is not "Derivative" and not "Securities financing"), LiabilityRows = lsheet.Count, DatedLiabilityEvents = datedEvents, Notes = notes };

        // Local helpers below share the parsed sheets, the config dictionary and the control sheet
        // chosen above.
        Sheet Ws(string name) => sheets.GetValueOrDefault(name) ?? throw new InvalidDataException("Missing " + name + ". Use the revised Layout 2 SBA workbook, saved in Excel.");
        // Returns the Value cell of a setting, or null when the setting row is absent.
        Cell? Cfg(string name) => config.TryGetValue(name, out var r) ? r.Get("Value") : null;
        double CfgNumber(string name) => NumberValue(Cfg(name), control.Name + " / SBA settings / " + name);
        int CfgInt(string name) => Integer(CfgNumber(name), name);
        // Reads a value from the Setup sheet's "Settings — Shared" section by trimmed setting
        // name; a missing sheet or section gives null instead of an error.
        Cell? Set(string name) => sheets.TryGetValue("Setup", out var setup) ? Table(setup, "Settings — Shared").FirstOrDefault(r => (r.Get("Setting")?.Text ?? "").Trim() == name)?.Get("Value") : null;
    }

    /// <summary>Remains valid while Excel recalculates unrelated cells; curve, settings and payload inputs may not change.</summary>
    public static void VerifyUnchanged(SbaWorkbookSnapshot snapshot, CancellationToken token = default)
    {
        // Re-reads the whole file from disk with the same sharing mode as Read, so a workbook that
        // is open elsewhere can still be checked.
        token.ThrowIfCancellationRequested();
        using var input = new FileStream(snapshot.WorkbookPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Hashes incrementally in 80 KB blocks, so the file is not held in memory, and produces
        // the same lowercase hex form as Read.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920]; int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            incremental.AppendData(buffer, 0, read);
        }
        // Any byte difference in the saved file fails this check, including saves that changed
        // only unrelated cells.
        if (Convert.ToHexString(incremental.GetHashAndReset()).ToLowerInvariant() != snapshot.Sha256) throw new InvalidDataException("The saved workbook has changed since loading. Click Load / reload saved workbook before running SBA again.");
    }

    /// <summary>
    /// Lists at most 12 ids; with 15 ids the text ends "and 3 more".
    /// </summary>
    private static string IdList(List<string> ids) => string.Join(", ", ids.Take(12)) + (ids.Count > 12 ? $" and {ids.Count - 12} more" : string.Empty);

    /// <summary>
    /// A cell's text plus flags for a formula with no stored result and for an error value. Either
    /// flag makes the cell non-empty, so it is stored and then rejected by CheckCell when read.
    /// </summary>
    private sealed record Cell(string Text, string Type = "", bool Uncached = false, bool Error = false) { public bool Empty => Text.Length == 0 && !Uncached && !Error; }
    /// <summary>
    /// A table row keyed by header name; Location gives "Sheet row N" for error messages, and the
    /// typed readers add the column name.
    /// </summary>
    private sealed class Row(string location, Dictionary<string, Cell> cells)
    {
        public string Location { get; } = location; public Dictionary<string, Cell> Cells { get; } = cells;
        public Cell? Get(string key) => Cells.GetValueOrDefault(key);
        public string Text(string key, bool required = false) => TextValue(Get(key), Location + " / " + key, required);
        public double Number(string key, double? fallback = null) => NumberValue(Get(key), Location + " / " + key, fallback);
        /// <summary>
        /// Blank or missing cells give null; anything else must be a finite number.
        /// </summary>
        public double? NullableNumber(string key) { var c = Get(key); return c is null || c.Empty ? null : NumberValue(c, Location + " / " + key); }
        public bool Flag(string key) => FlagValue(Get(key), Location + " / " + key);
    }
    /// <summary>
    /// Rows keyed by one-based row number, each holding non-empty cells keyed by one-based column
    /// number; SortedDictionary keeps rows in sheet order for Table.
    /// </summary>
    private sealed class Sheet(string name) { public string Name { get; } = name; public SortedDictionary<int, Dictionary<int, Cell>> Rows { get; } = []; }
    /// <summary>A credit cost key (table, component, tenor year); the table and component are compared without regard to case.</summary>
    private sealed class CreditKeyComparer : IEqualityComparer<(string Table, string Component, int Tenor)>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every use.
        /// </summary>
        public static readonly CreditKeyComparer Instance = new();
        public bool Equals((string Table, string Component, int Tenor) x, (string Table, string Component, int Tenor) y) =>
            x.Tenor == y.Tenor && StringComparer.OrdinalIgnoreCase.Equals(x.Table, y.Table) && StringComparer.OrdinalIgnoreCase.Equals(x.Component, y.Component);
        /// <summary>
        /// The hash uses the same case-insensitive string comparer as Equals, so keys that differ
        /// only in case hash alike.
        /// </summary>
        public int GetHashCode((string Table, string Component, int Tenor) key) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Table), StringComparer.OrdinalIgnoreCase.GetHashCode(key.Component), key.Tenor);
    }

    /// <summary>
    /// Builds a contractual cashflow schedule from an asset row, with an optional first exercise
    /// date, prepayment, amortisation, PIK, step-up and floating margin. Every flow gets scenario
    /// "*" and a date after the valuation date.
    /// </summary>
    private static List<SbaCashflow> AssetSchedule(Row row, string asof, bool date1904)
    {
        // Both values are required; a blank MaturityYears or Notional throws.
        var years = row.Number("MaturityYears"); var notional = row.Number("Notional");
        var frequency = Integer(row.Number("CouponFrequency", 1), row.Location + " / CouponFrequency");
        // Term must be more than zero and at most 300 years, notional must be positive, and
        // payments must be annual, semi-annual, quarterly or monthly.
        if (years <= 0 || years > 300 || notional <= 0 || frequency is not (1 or 2 or 4 or 12)) throw new InvalidDataException(row.Location + ": unsupported term, notional or payment frequency.");
        // asof is always an ISO date produced by DateValue, so the exact format parse holds.
        var valuation = DateOnly.ParseExact(asof, "yyyy-MM-dd", Inv);
        var option = row.Text("SBA_OptionAssumption", false).Trim();
        var structuredOption = row.Text("StructuredOptionType", false).Trim();
        DateOnly? exerciseDate = null;
        // When an exercise date is used, the term is cut to the years until that date at 365.25
        // days a year; for example, 730.5 days shortens a 10-year bond to 2.0 years.
        if (option.Equals("First exercise date", StringComparison.OrdinalIgnoreCase))
        {
            var cell = row.Get("StructuredFirstOptionDate");
            if (cell is null || cell.Empty) throw new InvalidDataException(row.Location + ": First exercise date was selected but StructuredFirstOptionDate is blank.");
            exerciseDate = DateOnly.ParseExact(DateValue(cell, row.Location + " / StructuredFirstOptionDate", date1904), "yyyy-MM-dd", Inv);
            // An exercise date on or before valuation would leave no period to project, so it is
            // rejected.
            if (exerciseDate <= valuation) throw new InvalidDataException(row.Location + ": option exercise date must follow valuation date.");
            // A call can remove the asset earlier, but its repayment is floored at par and cannot
            // extend the modelled maturity or create additional interest.
            years = Math.Min(years, (exerciseDate.Value.DayNumber - valuation.DayNumber) / 365.25);
        }
        else if (option is not ("" or "No exercise before maturity" or "Explicit scenario schedule") && structuredOption.ToLowerInvariant() is not ("" or "none" or "no" or "n/a" or "not applicable")) throw new InvalidDataException(row.Location + ": unsupported SBA_OptionAssumption. Use First exercise date, No exercise before maturity or an explicit scenario schedule.");
        // A floating asset accrues only its margin here; the index part is added from the scenario
        // forward rates using the accrual fields recorded on each flow.
        var floating = row.Flag("IsFloating");
        var annual = floating ? row.Number("FloatingMargin", 0) : row.Number("CouponRate", 0);
        var prepay = row.Number("AnnualPrepayment", 0); var amort = row.Number("AnnualAmortisation", 0); var pik = row.Number("StructuredPikRate", 0);
        // Each rate must be finite and in [0, 1); a rate of 1 or more would wipe out or reverse
        // the balance in one period.
        if (new[] { prepay, amort, pik }.Any(x => !double.IsFinite(x) || x < 0 || x >= 1)) throw new InvalidDataException(row.Location + ": prepayment, amortisation and PIK rates must be in [0%,100%).");
        // A blank StructuredStepUpDate means no step-up, even if StructuredStepUpRate is filled.
        DateOnly? stepDate = row.Get("StructuredStepUpDate") is { Empty: false } sc ? DateOnly.ParseExact(DateValue(sc, row.Location + " / StructuredStepUpDate", date1904), "yyyy-MM-dd", Inv) : null;
        var stepRate = row.Number("StructuredStepUpRate", 0);
        // Payment times in years: 2.5 years paid semi-annually gives 0.5, 1, 1.5, 2, 2.5. The
        // small epsilon keeps 2.5 times 2 from flooring to 4 through rounding error.
        var frac = Enumerable.Range(1, (int)Math.Floor(years * frequency + .000000001)).Select(i => (double)i / frequency).ToList();
        // Adds a final stub at maturity when the term is not a whole number of periods: 2.3 years
        // annual gives 1, 2 and 2.3. A term shorter than one period gives the single time years.
        if (frac.Count == 0 || Math.Abs(frac[^1] - years) > .00000001) frac.Add(years);
        // accrualStart begins at valuation and moves to each payment date, so floating flows
        // record the exact period they cover.
        var rows = new List<SbaCashflow>(); double previous = 0; var accrualStart = valuation; var balance = notional;
        foreach (var t in frac)
        {
            // Monthly-or-less whole-year terms stay date-controlled; this avoids one-day drift in long SBA projections.
            var months = t * 12; var date = Math.Abs(months - Math.Round(months)) < .00000001 ? valuation.AddMonths(checked((int)Math.Round(months))) : valuation.AddDays(checked((int)Math.Round(t * 365.25)));
            // With an exercise date, the last flow falls on that date instead of one computed from
            // the shortened term.
            if (t == frac[^1] && exerciseDate is not null) date = exerciseDate.Value;
            // The step-up applies to the whole period whose payment date is on or after the step
            // date, not from the step date itself.
            var period = t - previous; var rate = annual + (stepDate is not null && date >= stepDate.Value ? stepRate : 0);
            // Interest accrues on the balance at the start of the period; with balance 100, coupon
            // 5 percent and period 0.5, interest is 2.5.
            var interest = balance * rate * period;
            // Captured before PIK is added, so floating interest is based on the opening balance.
            var floatingNotional = floating ? balance : 0;
            // PIK capitalises into the balance: balance 100 with PIK 4 percent over 0.5 years
            // becomes 102.
            balance += balance * pik * period;
            // At maturity, this models the contractual annual CPR/SMM over the final partial period.
            var prepayment = t == frac[^1] ? 0 : balance * (1 - Math.Pow(1 - prepay, period));
            // Annual prepay rate p over period d removes 1-(1-p)^d of the balance: 100 with p 10
            // percent over 0.5 years prepays about 5.13. None applies on the final date.
            balance -= prepayment;
            // Amortisation uses the same compounding on the balance left after prepayment: 94.87
            // at 10 percent over 0.5 years gives about 4.87.
            var principal = t == frac[^1] ? 0 : balance * (1 - Math.Pow(1 - amort, period));
            balance -= principal;
            // Option exercise clears the balance; without exercise, the maturity repayment is
            // placed in the final Principal cell. Never do both.
            double callAmount = 0;
            // The final flow clears the balance, so the total of principal, prepayment and call is
            // the notional plus capitalised PIK.
            if (t == frac[^1])
            {
                // With an exercise date, the remaining balance is paid as CallRedemption;
                // otherwise it is added to the final Principal.
                if (exerciseDate is not null) callAmount = balance;
                else principal += balance;
                balance = 0;
            }
            // Accrual fields are filled only for floating assets. Example: notional 100, 5
            // percent, semi-annual, 1 year gives amounts 2.5 and 102.5.
            rows.Add(new SbaCashflow { Date = date.ToString("yyyy-MM-dd", Inv), Scenario = "*", Interest = interest, Principal = principal, Prepayment = prepayment, CallRedemption = callAmount, Amount = interest + principal + prepayment + callAmount, AccrualStart = floating ? accrualStart.ToString("yyyy-MM-dd", Inv) : "", AccrualYears = floating ? period : 0, FloatingNotional = floatingNotional });
            // The next period runs from this payment time and date.
            previous = t; accrualStart = date;
        }
        return rows;
    }

    /// <summary>
    /// Turns filled tenor columns into [tenor, value] pairs; "10Y" with 0.031 gives [10, 0.031].
    /// Blank tenor cells are skipped, and non-tenor columns are ignored.
    /// </summary>
    private static List<double[]> Nodes(Row row) => row.Cells.Where(kv => TenorHeader.IsMatch(kv.Key) && !kv.Value.Empty).Select(kv => new[] { double.Parse(kv.Key[..^1], Inv), NumberValue(kv.Value, row.Location + " / " + kv.Key) }).ToList();
    /// <summary>
    /// Accepts only whole numbers that fit in an int: 12.0 becomes 12, while 12.5 or 3e10 throws.
    /// </summary>
    private static int Integer(double value, string location) { if (value != Math.Truncate(value) || value is < int.MinValue or > int.MaxValue) throw new InvalidDataException(location + " must be an integer."); return (int)value; }
    private static void CheckCell(Cell? cell, string location)
    {
        // A null cell passes, so callers decide separately whether a missing value is allowed.
        if (cell?.Uncached == true || cell?.Error == true) throw new InvalidDataException(location + ": missing/error formula result. Recalculate and save the workbook in Excel, then reload.");
    }
    private static string TextValue(Cell? cell, string location, bool required = false)
    {
        // Surrounding whitespace is trimmed, so a cell holding only spaces counts as blank.
        CheckCell(cell, location); var value = cell?.Text.Trim() ?? "";
        if (required && value.Length == 0) throw new InvalidDataException(location + " is missing.");
        return value;
    }
    private static double NumberValue(Cell? cell, string location, double? fallback = null)
    {
        var value = TextValue(cell, location);
        // A blank cell returns the fallback when one is given; with no fallback, a blank fails the
        // parse below and throws.
        if (value.Length == 0 && fallback is not null) return fallback.Value;
        // NaN and infinity are rejected even when the text parses.
        if (!double.TryParse(value, NumberStyles.Float, Inv, out var number) || !double.IsFinite(number)) throw new InvalidDataException(location + " requires a finite number.");
        return number;
    }
    private static bool FlagValue(Cell? cell, string location)
    {
        var value = TextValue(cell, location).ToLowerInvariant();
        // Accepts TRUE, YES, 1 and 1.0 as true, and FALSE, NO, 0, 0.0 or blank as false, ignoring
        // case; any other text throws.
        return value is "true" or "1.0" or "yes" or "1" ? true : value is "false" or "0.0" or "no" or "0" or "" ? false : throw new InvalidDataException(location + " must be TRUE or FALSE.");
    }
    /// <summary>
    /// Projects nominal cashflows for the given liability ids from the workbook file at path,
    /// through the workbook import rather than the in-memory copy hashed in Read. Results are
    /// yielded one by one, so work starts only on enumeration.
    /// </summary>
    private static IEnumerable<SbaLiability> ProjectedLiabilities(string path, IReadOnlyCollection<string> ids, CancellationToken token)
    {
        var result = new ExcelWorkbookService().ImportWithDiagnostics(path);
        // Any import diagnostics that block continuing are raised as one load error with the built
        // failure message.
        if (!result.CanContinue || result.Run is null) throw new InvalidDataException("The blocks valued on their product terms could not be projected: " + result.Diagnostics.BuildFailureMessage());
        var run = result.Run;
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            // Ids are matched case-sensitively, the same as the master table.
            var liability = run.Liabilities.FirstOrDefault(l => l.Id.Equals(id, StringComparison.Ordinal)) ?? throw new InvalidDataException("Liability " + id + " is not in the workbook.");
            // Product-model nominal flows are preferred; when the model returns none, the
            // base-scenario cashflow basis is used.
            var flows = LiabilityProductModel.NominalCashflows(run, liability)
                ?? LiabilityCashflowBasis.Resolve(run, liability, CurveScenario.Base).Cashflows
                    .Select(c => (c.TimeYears, c.Amount)).ToList();
            var dates = new SortedDictionary<string, SbaCashflow>(StringComparer.Ordinal);
            foreach (var (t, amount) in flows)
            {
                // Amounts of 1e-12 or less in magnitude are dropped, so rounding residue does not
                // create empty dated events.
                if (Math.Abs(amount) <= 1e-12) continue;
                // Each amount is placed on its whole year and fraction of a year after valuation;
                // positive amounts are booked as Benefits and negative ones as Premiums.
                var year = Math.Floor(t + .000000001);
                // Example: t = 1.5 from a 2024-12-31 valuation is 2025-12-31 plus 183 days, since
                // 0.5 times 365.25 is 182.625. The epsilon keeps t just below a whole year, such
                // as 1.9999999999, in the next year.
                var dateValue = run.ValuationDate.Date.AddYears((int)year).AddDays(Math.Round((t - year) * 365.25));
                // An amount on or before valuation day would have no discount period; move it one day forward.
                if (dateValue <= run.ValuationDate.Date) dateValue = run.ValuationDate.Date.AddDays(1);
                // ISO dates sort in order, and flows landing on the same day are combined in one
                // SbaCashflow.
                var date = dateValue.ToString("yyyy-MM-dd", Inv);
                if (!dates.TryGetValue(date, out var flow)) dates[date] = flow = new SbaCashflow { Date = date };
                // Example: an amount of -50 adds 50 to Premiums, and an amount of 80 adds 80 to
                // Benefits.
                if (amount >= 0) flow.Benefits += amount; else flow.Premiums -= amount;
            }
            // Pool is left unset here; Read assigns it.
            yield return new SbaLiability { Id = id, Currency = liability.Currency, Cashflows = [.. dates.Values] };
        }
    }
    /// <summary>
    /// Returns a normalised yyyy-MM-dd string from ISO text, a typed date cell or a whole Excel
    /// serial number; a blank cell throws because the value is required.
    /// </summary>
    private static string DateValue(Cell? cell, string location, bool date1904)
    {
        var value = TextValue(cell, location, true);
        // ISO text is checked first, so a text cell holding "2030-06-30" never reaches serial
        // parsing.
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var iso)) return iso.ToString("yyyy-MM-dd", Inv);
        // Cells of type "d" hold an ISO 8601 date-time; only the calendar date is kept.
        if (cell?.Type == "d" && DateTime.TryParse(value, Inv, DateTimeStyles.RoundtripKind, out var date)) return date.ToString("yyyy-MM-dd", Inv);
        // Serials must be whole numbers in the range checked; fractional time-of-day serials are
        // refused rather than truncated.
        if (double.TryParse(value, NumberStyles.Float, Inv, out var serial) && double.IsFinite(serial) && serial is >= 0 and <= 2958465 && serial == Math.Truncate(serial))
        {
            // In the 1900 system, serial 60 has no real calendar day, so it is rejected.
            if (!date1904 && serial == 60) throw new InvalidDataException(location + ": Excel's fictitious 1900-02-29 is not a valid payment date.");
            try
            {
                // Below 60 the epoch is 1899-12-31, so serial 59 gives 1900-02-28; from 61 on it
                // is 1899-12-30, so serial 61 gives 1900-03-01. In the 1904 system, serial 0 gives
                // 1904-01-01.
                var epoch = date1904 ? new DateOnly(1904, 1, 1) : serial < 60 ? new DateOnly(1899, 12, 31) : new DateOnly(1899, 12, 30);
                return epoch.AddDays((int)serial).ToString("yyyy-MM-dd", Inv);
            }
            catch (ArgumentOutOfRangeException) { }
        }
        throw new InvalidDataException(location + " requires an ISO date (yyyy-MM-dd) or valid whole Excel date serial.");
    }
    /// <summary>
    /// Section markers are the text "SECTION — " plus the name, matched exactly in column A.
    /// </summary>
    private static bool HasSection(Sheet sheet, string section) => sheet.Rows.Any(r => r.Value.GetValueOrDefault(1)?.Text == "SECTION — " + section);
    /// <summary>
    /// Returns the data rows under a header. Without a section, the header is the first row whose
    /// column A reads Id, LiabilityId or HedgeId; with a section, it is the row just below the
    /// marker.
    /// </summary>
    private static List<Row> Table(Sheet sheet, string? section = null, bool required = false)
    {
        int header;
        // When no row matches, FirstOrDefault gives key 0, which the header check below rejects.
        if (section is null) header = sheet.Rows.FirstOrDefault(r => r.Value.GetValueOrDefault(1)?.Text is "Id" or "LiabilityId" or "HedgeId").Key;
        else
        {
            var matches = sheet.Rows.Where(r => r.Value.GetValueOrDefault(1)?.Text == "SECTION — " + section).Select(r => r.Key).ToArray();
            // A section name may appear only once per sheet, so rows are never read from the wrong
            // copy.
            if (matches.Length > 1) throw new InvalidDataException(sheet.Name + ": duplicate section " + section);
            // A missing optional section yields no rows, which lets callers treat it as empty.
            if (matches.Length == 0) { if (required) throw new InvalidDataException(sheet.Name + ": missing section " + section); return []; }
            header = matches[0] + 1;
        }
        // A section marker on the last row, or one whose next row has no cells, leaves no header
        // row.
        if (header == 0 || !sheet.Rows.TryGetValue(header, out var headers)) throw new InvalidDataException(sheet.Name + ": missing header for " + (section ?? "main table"));
        var columns = new Dictionary<int, string>(); var seen = new HashSet<string>(StringComparer.Ordinal); var column = 1;
        // Header columns are read from column A until the first empty cell, so columns after a gap
        // are ignored.
        while (headers.TryGetValue(column, out var c) && !c.Empty)
        {
            // Header names must be unique, with case-sensitive matching, because Rows are keyed by
            // them.
            var name = TextValue(c, sheet.Name + " header", true); if (!seen.Add(name)) throw new InvalidDataException(sheet.Name + ": duplicate header " + name);
            columns[column] = name; column++;
        }
        if (columns.Count == 0) throw new InvalidDataException(sheet.Name + ": empty header.");
        var rows = new List<Row>();
        foreach (var (rowNumber, source) in sheet.Rows.Where(r => r.Key > header))
        {
            // Reading stops at the next section marker, so tables in one sheet do not run into
            // each other.
            var first = source.GetValueOrDefault(1); if (first?.Text.StartsWith("SECTION — ", StringComparison.Ordinal) == true) break;
            // Rows with a blank column A are skipped, even if other columns hold values.
            if (first is null || first.Empty) continue;
            // Every Row gets a cell for every header, with empty text where the sheet has none, so
            // Get returns null only for a column absent from the header.
            rows.Add(new Row(sheet.Name + " row " + rowNumber, columns.ToDictionary(k => k.Value, k => source.GetValueOrDefault(k.Key) ?? new Cell(""), StringComparer.Ordinal)));
        }
        return rows;
    }

    private static XmlReader OpenXml(ZipArchive archive, string entry)
    {
        var item = archive.GetEntry(entry) ?? throw new InvalidDataException("Missing workbook part: " + entry);
        // The uncompressed size recorded for the entry is checked before parsing, and the reader
        // enforces the same limit on characters read.
        if (item.Length > MaxXmlCharacters) throw new InvalidDataException("Workbook XML part exceeds the safety limit: " + entry);
        // A document with a DTD is rejected and no external resolver is used; CloseInput disposes
        // the entry stream with the reader.
        return XmlReader.Create(item.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true, MaxCharactersInDocument = MaxXmlCharacters });
    }

    private static XDocument ReadXml(ZipArchive archive, string entry)
    {
        using var reader = OpenXml(archive, entry);
        return XDocument.Load(reader);
    }

    private static List<string> ReadSharedStrings(ZipArchive archive, CancellationToken token)
    {
        // A workbook with no shared-string part gives an empty list; any cell that then refers to
        // a shared string fails ReadSheet's index check.
        if (archive.GetEntry("xl/sharedStrings.xml") is null) return [];
        using var reader = OpenXml(archive, "xl/sharedStrings.xml");
        var result = new List<string>();
        while (reader.Read())
        {
            // Matches each si item by local name and loads one at a time, so list index i matches
            // shared-string index i.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
            {
                token.ThrowIfCancellationRequested();
                using var item = reader.ReadSubtree();
                var element = XElement.Load(item);
                // Rich-text runs are concatenated without their formatting, so "Cor" and "porate"
                // in two runs read as "Corporate".
                result.Add(string.Concat(element.Descendants(Main + "t").Select(t => t.Value)));
            }
        }
        return result;
    }

    private static Sheet ReadSheet(ZipArchive archive, string entry, string name, List<string> strings, CancellationToken token)
    {
        // Rows are streamed one element at a time, so only one row's XML is held at a time.
        using var reader = OpenXml(archive, entry); var sheet = new Sheet(name);
        while (reader.Read())
        {
            // Only row elements in the SpreadsheetML main namespace are read.
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "row" || reader.NamespaceURI != Main.NamespaceName) continue;
            token.ThrowIfCancellationRequested();
            using var item = reader.ReadSubtree(); var e = XElement.Load(item);
            // Each row must have a numeric r attribute; rows are keyed by it, not by their
            // position in the file.
            if (!int.TryParse((string?)e.Attribute("r"), out var index)) throw new InvalidDataException(name + ": invalid row index.");
            var row = new Dictionary<int, Cell>();
            foreach (var c in e.Elements(Main + "c"))
            {
                var reference = (string?)c.Attribute("r") ?? ""; var col = 0;
                // Column letters convert in base 26: "AB12" gives 1 times 26 plus 2, so column 28;
                // the checked arithmetic throws on references too long for an int.
                foreach (var ch in reference.TakeWhile(ch => ch is >= 'A' and <= 'Z')) col = checked(col * 26 + ch - 'A' + 1);
                if (col == 0) throw new InvalidDataException(name + ": invalid cell reference.");
                var type = (string?)c.Attribute("t") ?? ""; var value = c.Element(Main + "v"); var formula = c.Element(Main + "f") is not null; var raw = value?.Value ?? "";
                // Shared-string cells hold an index into the shared list and are replaced by its
                // text; an index outside the list stops the load.
                if (type == "s") { if (!int.TryParse(raw, out var s) || s < 0 || s >= strings.Count) throw new InvalidDataException(name + "!" + reference + ": invalid shared string."); raw = strings[s]; }
                else if (type == "inlineStr") raw = string.Concat(c.Element(Main + "is")?.Descendants(Main + "t").Select(t => t.Value) ?? []);
                // A formula with no cached value is marked uncached unless its type is str, where
                // an empty result is allowed. Type e marks an error value.
                var cell = new Cell(raw, type, formula && (value is null || value.Value.Length == 0) && type != "str", type == "e");
                // Empty cells are not stored, so a blank cell and a missing cell look the same to
                // Table; a repeated column reference stops the load.
                if (!cell.Empty && !row.TryAdd(col, cell)) throw new InvalidDataException(name + "!" + reference + ": duplicate cell.");
            }
            // Rows with no stored cells are dropped; a row number seen twice stops the load.
            if (row.Count > 0 && !sheet.Rows.TryAdd(index, row)) throw new InvalidDataException(name + ": duplicate row.");
        }
        return sheet;
    }
}
