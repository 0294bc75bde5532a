/*
 * Keeps a fixed catalogue of example workbooks that ship as manifest resources inside this
 * assembly, and offers steps a caller can chain. Open streams a workbook, Write copies it into a
 * folder under a name that does not clash, and Check imports the written file and calculates it.
 * IsAvailable, Open and Write all find the resource by joining ResourcePrefix to the entry's
 * FileName, so a catalogue entry and its embedded file must agree on that name. Check turns every
 * failure other than cancellation into a result with a message, and on success its message is the
 * one-line summary built by Summarise.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MimeNo.Engine;
using MimeNo.Models;
namespace MimeNo.Services;

/// <summary>
/// The example workbooks bundled with the program: a small insurer with the inputs of every
/// regime, the same company with one regime's inputs each, and books that vary one kind of
/// liability or one asset class.
/// </summary>
public static class ExampleWorkbooks
{
    /// <summary>
    /// Group labels carried by the catalogue entries in All: AllRegimesGroup tags only the first
    /// entry, while each of the other three tags a run of entries.
    /// </summary>
    public const string AllRegimesGroup = "All regimes";
    public const string OneRegimeGroup = "One regime";
    public const string OneAssetClassGroup = "One asset class";
    public const string OneLiabilityGroup = "One kind of liability";

    /// <summary>
    /// Joined to FileName to form the resource name, so SCR_Example_ICS.xlsx is looked up as
    /// ExampleBooks.SCR_Example_ICS.xlsx.
    /// </summary>
    private const string ResourcePrefix = "ExampleBooks.";

    /// <summary>Whether the workbook is embedded in this build.</summary>
    public static bool IsAvailable(ExampleWorkbook workbook) =>
        typeof(ExampleWorkbooks).Assembly.GetManifestResourceInfo(ResourcePrefix + workbook.FileName) is not null;

    /// <summary>Opens a bundled workbook. The stream is the caller's to dispose.</summary>
    public static Stream Open(ExampleWorkbook workbook) =>
        typeof(ExampleWorkbooks).Assembly.GetManifestResourceStream(ResourcePrefix + workbook.FileName)
        ?? throw new InvalidOperationException($"The example workbook {workbook.FileName} is not included in this installation.");

    /// <summary>Copies a bundled workbook out into a folder, returning where it went.</summary>
    public static string Write(ExampleWorkbook workbook, string folder, bool overwrite)
    {
        // Rejects a null, empty or blank folder before anything touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // CreateDirectory does nothing when the folder already exists, so repeated writes into one
        // folder work.
        Directory.CreateDirectory(folder);
        var destination = Path.Combine(folder, workbook.FileName);
        // Without overwrite, numbered names are tried until one is free. If SCR_Example_ICS.xlsx
        // exists, the next try is SCR_Example_ICS (2).xlsx, then (3), and so on; the first copy
        // never gets a number.
        if (!overwrite)
        {
            var stem = Path.GetFileNameWithoutExtension(workbook.FileName);
            var extension = Path.GetExtension(workbook.FileName);
            for (var n = 2; File.Exists(destination); n++)
                destination = Path.Combine(folder, $"{stem} ({n}){extension}");
        }
        // The copy goes into a sibling file ending in .writing and is moved into place only once
        // it is complete, so a copy that fails part way leaves the destination as it was.
        var temporary = destination + ".writing";
        try
        {
            // Open throws when the resource is not embedded, and that also lands in the catch
            // below; deleting a temporary file that was never created does not throw.
            using (var input = Open(workbook))
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            // overwrite: true lets the move replace an existing workbook when the caller asked for
            // that; otherwise destination was chosen as a free name just before.
            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // Leave no half-written sibling behind; the workbook itself is unchanged.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // The cleanup swallows only I/O and access errors, so the caller sees the original
            // exception, and the bare throw keeps its stack trace.
            throw;
        }
        // The returned path can differ from folder plus FileName when a numbered name was picked,
        // so callers should use it rather than rebuild the path.
        return destination;
    }

    /// <summary>Opens a written workbook and calculates it, summarising what came out.</summary>
    public static ExampleWorkbookResult Check(ExampleWorkbook workbook, string path, ExcelWorkbookService excel,
        SolvencyCalculationEngine engine, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here and again before calculating; neither the import nor
        // the calculation is given the token, so once started each runs to its end.
        cancellationToken.ThrowIfCancellationRequested();
        WorkbookImportResult imported;
        try
        {
            imported = excel.ImportWithDiagnostics(path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every result built in Check passes true in the third position, and the fourth is
            // true only on the final line, after calculation succeeded. Import exceptions become a
            // failed result carrying the exception text.
            return new ExampleWorkbookResult(workbook, path, true, false, $"It could not be opened: {ex.Message}");
        }
        // An import that reports errors counts as failed even if a run came back. Warnings alone
        // do not stop it; Summarise counts them in the message.
        if (imported.Run is null || imported.Diagnostics.HasErrors)
            return new ExampleWorkbookResult(workbook, path, true, false, $"It did not open: {imported.Diagnostics.BuildFailureMessage()}");

        cancellationToken.ThrowIfCancellationRequested();
        CalculationPackage package;
        try
        {
            package = engine.Calculate(imported.Run, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Calculation exceptions other than cancellation become a failed result, so a batch of
            // checks can go on to the next workbook.
            return new ExampleWorkbookResult(workbook, path, true, false, $"It opened but did not calculate: {ex.Message}");
        }
        // Summarise is reached only after the null check on Run above, which it relies on because
        // it reads the run without checking.
        return new ExampleWorkbookResult(workbook, path, true, true, Summarise(imported, package));
    }

    /// <summary>
    /// Builds one sentence: position counts first, then one phrase per regime the imported run
    /// switches on, in a fixed order, then any warning count. The parts are joined by "; " and end
    /// with a full stop, e.g. "12 assets, 30 liabilities, 4 derivatives, 2 financing trades; MCT
    /// ratio 183.4 %."
    /// </summary>
    internal static string Summarise(WorkbookImportResult imported, CalculationPackage package)
    {
        var run = imported.Run;
        var diagnostics = imported.Diagnostics;
        // Invariant culture keeps the output the same on every machine: N0 writes 1234 as 1,234,
        // and P1 uses the invariant percent pattern.
        var invariant = CultureInfo.InvariantCulture;
        // Assets flagged LookThroughOnly are left out of the count, so only assets with that flag
        // false are counted.
        var parts = new List<string>
        {
            string.Create(invariant, $"{run.Assets.Count(x => !x.LookThroughOnly):N0} assets, {run.Liabilities.Count:N0} liabilities, {run.Derivatives.Count:N0} derivatives, {run.SecuritiesFinancingTransactions.Count:N0} financing trades"),
        };

        // Each flag gates the read of its section of the package, so sections of regimes the run
        // leaves off are never touched. Some regimes supply a ready display string; the others go
        // through Percent.
        var regimes = run.RegulatoryCalculations;
        if (regimes.SolvencyII)
            parts.Add("Solvency II ratio " + package.Summary.SolvencyRatioDisplay);
        if (regimes.InsuranceCapitalStandard)
            parts.Add("ICS ratio " + package.InsuranceCapitalStandard.Summary.CapitalRatioDisplay);
        if (regimes.JapanEsr)
            parts.Add("ESR " + package.JapanEsr.Summary.CapitalRatioDisplay);
        if (regimes.KoreaKics)
            parts.Add("K-ICS ratio " + package.KoreaKics.Summary.CapitalRatioDisplay);
        if (regimes.TaiwanIcs)
            parts.Add("TW-ICS ratio " + package.TaiwanIcs.Summary.CapitalRatioDisplay);
        if (regimes.BermudaSolvencyCapitalRequirement)
            parts.Add("Bermuda ECR ratio " + Percent(package.BermudaBscr.Summary.EcrCoverageRatio));
        // The headline NAIC figure is CompanyActionLevelRatio, and TotalAdjustedCapitalRatio
        // follows in brackets, labelled as the code prints them.
        if (regimes.NaicRiskBasedCapital)
        {
            var naic = package.NaicRiskBasedCapital.Summary;
            parts.Add($"NAIC TAC / CAL RBC {Percent(naic.CompanyActionLevelRatio)} (RBC ratio TAC / ACL {Percent(naic.TotalAdjustedCapitalRatio)})");
        }
        if (regimes.CanadaLicat)
            parts.Add("LICAT Total Ratio " + Percent(package.Licat.Summary.TotalRatio));
        if (regimes.CanadaMct)
            parts.Add("MCT ratio " + Percent(package.Mct.Summary.MctRatio));
        if (regimes.ChinaCross)
            parts.Add($"C-ROSS comprehensive ratio {Percent(package.Cross.Summary.ComprehensiveRatio)} (core {Percent(package.Cross.Summary.CoreRatio)})");
        if (regimes.AustraliaLagic)
            parts.Add($"LAGIC PCA coverage {Percent(package.Lagic.Summary.PcaCoverage)} (CET1 {Percent(package.Lagic.Summary.Cet1Coverage)})");
        if (regimes.HongKongRbc)
            parts.Add($"HK RBC solvency ratio {Percent(package.HkRbc.Summary.SolvencyRatio)} (capital base / MCA {Percent(package.HkRbc.Summary.MinimumCapitalRatio)})");
        if (regimes.SingaporeRbc)
            parts.Add($"SG RBC 2 capital adequacy ratio {Percent(package.SgRbc.Summary.CapitalAdequacyRatio)} (Tier 1 ratio {Percent(package.SgRbc.Summary.Tier1Ratio)})");
        // SST and SAM also print an amount with N0, which rounds to whole units, e.g. 1234567.8
        // becomes 1,234,568.
        if (regimes.SwissSst)
            parts.Add($"SST ratio {Percent(package.Sst.Summary.SstRatio)} (target capital {package.Sst.Summary.TargetCapital.ToString("N0", invariant)})");
        if (regimes.SouthAfricaSam)
            parts.Add($"SAM SCR cover {Percent(package.Sam.Summary.ScrCoverRatio)} (SCR {package.Sam.Summary.Scr.ToString("N0", invariant)})");
        if (regimes.SandPCapital)
        {
            var sandP = package.SandP.Summary;
            // The category suffix is added only when the name is non-empty, and it then sits
            // inside the brackets after the 99.99% figure.
            var category = sandP.CapitalCategoryName.Length > 0 ? $"; {sandP.CapitalCategoryName}, indicative" : "";
            parts.Add($"S&P capital ratio at 99.5% {sandP.ModerateRatioDisplay} (at 99.99% {sandP.ExtremeRatioDisplay}{category})");
        }

        // Singular for exactly one warning: 1 gives "1 import warning to review", 3 gives "3
        // import warnings to review". With no warnings nothing is added.
        if (diagnostics.WarningCount > 0)
            parts.Add(string.Create(invariant, $"{diagnostics.WarningCount:N0} import warning{(diagnostics.WarningCount == 1 ? "" : "s")} to review"));

        // The counts part is always present, so the sentence is never empty even when no regime is
        // switched on.
        return string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// Null, NaN and the infinities all print as N/A; any other value is multiplied by 100 with one
    /// decimal, so 1.834 becomes 183.4 %.
    /// </summary>
    private static string Percent(double? value) =>
        value is { } v && double.IsFinite(v) ? v.ToString("P1", CultureInfo.InvariantCulture) : "N/A";

    /// <summary>
    /// Regime label lists attached to catalogue entries as display text; Summarise decides what to
    /// report from the imported run's own flags, not from these lists.
    /// </summary>
    private static readonly string[] SixRegimes = ["Solvency II", "ICS", "Bermuda BSCR", "NAIC RBC", "Canada LICAT", "Canada MCT"];
    // Every regime, for the one book that switches them all on.
    private static readonly string[] EveryRegime = ["Solvency II", "ICS", "Japan ESR", "Korea K-ICS", "Taiwan TW-ICS", "Bermuda BSCR", "NAIC RBC", "Canada LICAT", "Canada MCT", "China C-ROSS", "Australia LAGIC", "Hong Kong RBC", "Singapore RBC 2", "Swiss SST", "South Africa SAM", "S&P capital model"];
    /// <summary>
    /// Life books: the six-regime list without Canada MCT.
    /// </summary>
    private static readonly string[] LifeRegimes = ["Solvency II", "ICS", "Bermuda BSCR", "NAIC RBC", "Canada LICAT"];
    /// <summary>
    /// Non-life books: the six-regime list without Canada LICAT.
    /// </summary>
    private static readonly string[] NonLifeRegimes = ["Solvency II", "ICS", "Bermuda BSCR", "NAIC RBC", "Canada MCT"];

    /// <summary>
    /// Thirty-four entries in display order: the all-regimes book, sixteen one-regime books, five
    /// liability books and twelve asset books. Every FileName is distinct, which Write relies on
    /// for its default names. The ESR, K-ICS, TW-ICS and S&amp;P books list two regimes because
    /// each is calculated beside the ICS or Solvency II.
    /// </summary>
    public static IReadOnlyList<ExampleWorkbook> All { get; } =
    [
        new("AllRegimes", "SCR_Example_AllRegimes.xlsx", "All regimes", AllRegimesGroup,
            "A small insurer with every kind of position and the inputs of every regime: Solvency II, the ICS with Japan ESR, Korea K-ICS and Taiwan TW-ICS, the Bermuda BSCR (with SBA), the US NAIC RBC, the Canadian LICAT and MCT, China C-ROSS, Australia LAGIC, Hong Kong RBC, Singapore RBC 2, the Swiss SST, South Africa SAM and S&P Global Ratings' capital model. Compare how each regime treats the same balance sheet.", EveryRegime),

        // One-regime companions of the all-regimes book.
        new("SolvencyII", "SCR_Example_SolvencyII.xlsx", "Solvency II", OneRegimeGroup,
            "The same company with the Solvency II inputs only: standard formula SCR, own funds, risk margin and ratio.", ["Solvency II"]),
        new("ICS", "SCR_Example_ICS.xlsx", "Insurance Capital Standard", OneRegimeGroup,
            "The same company with the ICS inputs only: MAV balance sheet, prescribed capital requirement and capital resources.", ["ICS"]),
        new("ESR", "SCR_Example_ESR.xlsx", "Japan ESR", OneRegimeGroup,
            "The ICS company with Japan ESR switched on beside the ICS: the same ICS inputs on the ESR basis (cost-of-capital MOCE, ESR life stresses, no equity dampener, operational risk cap), the ESR and the ICS–ESR comparison.", ["ICS", "Japan ESR"]),
        new("KICS", "SCR_Example_KICS.xlsx", "Korea K-ICS", OneRegimeGroup,
            "The ICS company with Korea K-ICS switched on beside the ICS: the same ICS inputs on the K-ICS basis (four modules with general insurance, K-ICS life stresses, no non-default spread risk, infrastructure equity 20%), the K-ICS ratio, the basic capital ratio and the ICS–K-ICS comparison.", ["ICS", "Korea K-ICS"]),
        new("TWICS", "SCR_Example_TWICS.xlsx", "Taiwan TW-ICS", OneRegimeGroup,
            "The ICS company with Taiwan TW-ICS switched on beside the ICS: the same ICS inputs on the TW-ICS basis (TW-ICS life stresses, Taiwan equity at the developed-market stress, real estate 15%, the optional transitional measures), the TW-ICS ratio, the capital level with the net worth ratio and the ICS–TW-ICS comparison.", ["ICS", "Taiwan TW-ICS"]),
        new("Bermuda", "SCR_Example_Bermuda.xlsx", "Bermuda BSCR and SBA", OneRegimeGroup,
            "The same company with the Bermuda inputs only: BSCR charges, capital ratio and the scenario-based approach.", ["Bermuda BSCR"]),
        new("NAIC", "SCR_Example_NAIC.xlsx", "US NAIC RBC", OneRegimeGroup,
            "The same company with the US NAIC inputs only: statutory values, RBC charges C-0 to C-4 and the RBC ratio.", ["NAIC RBC"]),
        new("LICAT", "SCR_Example_LICAT.xlsx", "Canada LICAT", OneRegimeGroup,
            "The same company with the Canadian LICAT inputs only: credit, market and insurance risk by region, the Base Solvency Buffer, available capital and the Total and Core ratios.", ["Canada LICAT"]),
        new("MCT", "SCR_Example_MCT.xlsx", "Canada MCT", OneRegimeGroup,
            "The same company with the Canadian MCT inputs only: margins for claims and unexpired coverage, market and credit risk, the minimum capital required and the MCT ratio.", ["Canada MCT"]),
        new("CROSS", "SCR_Example_CROSS.xlsx", "China C-ROSS", OneRegimeGroup,
            "The same company with the China C-ROSS II inputs only: insurance, market and credit risk minimum capital, the size factor and control risk, the capital tiers and the core and comprehensive solvency ratios.", ["China C-ROSS"]),
        new("LAGIC", "SCR_Example_LAGIC.xlsx", "Australia LAGIC", OneRegimeGroup,
            "The same company with the Australia LAGIC inputs only: the APRA asset, insurance, asset concentration and operational risk charges, the aggregation benefit, the prescribed capital amount, the capital base and the PCA coverage ratio.", ["Australia LAGIC"]),
        new("HKRBC", "SCR_Example_HKRBC.xlsx", "Hong Kong RBC", OneRegimeGroup,
            "The same company with the Hong Kong RBC inputs only: the Cap. 41R market, life, general insurance, counterparty default and operational risks, the prescribed and minimum capital amounts, the capital base and the solvency ratio.", ["Hong Kong RBC"]),
        new("SGRBC", "SCR_Example_SGRBC.xlsx", "Singapore RBC 2", OneRegimeGroup,
            "The same company with the Singapore RBC 2 inputs only: the MAS Notice 133 C1 insurance and C2 asset risk requirements of each insurance fund, the operational risk, the total risk requirement, the financial resources and the capital adequacy ratio.", ["Singapore RBC 2"]),
        new("SST", "SCR_Example_SST.xlsx", "Swiss SST", OneRegimeGroup,
            "The same company with the Swiss SST inputs only: the FINMA standard models of market, credit, life and non-life risk, the scenarios, the expected shortfall target capital, the market value margin, the risk-bearing capital and the SST ratio, with the tail contribution of each holding.", ["Swiss SST"]),
        new("SAM", "SCR_Example_SAM.xlsx", "South Africa SAM", OneRegimeGroup,
            "A South African life insurer reporting in rand, with the SAM inputs: the FSI 4 standardised formula SCR (market risk on the nominal and real curves with the illiquidity premium, life underwriting risk with the simplified calculations, operational risk, participations and deferred taxes), the MCR, the eligible own funds and the SCR cover.", ["South Africa SAM"]),
        new("SANDP", "SCR_Example_SANDP.xlsx", "S&P capital model", OneRegimeGroup,
            "The Solvency II company with S&P Global Ratings' insurer capital model: total adjusted capital against the requirement at 99.99%, 99.95%, 99.8% and 99.5%, the credit, market and insurance risks with their diversification, and the indicative capital and earnings category, which reads the Solvency II ratio of the UK domicile.", ["Solvency II", "S&P capital model"]),

        // Liability variation books: one kind of liability each.
        new("Annuities", "SCR_Example_Annuities.xlsx", "Annuities", OneLiabilityGroup,
            "Pensions in payment and deferred pensions with a longevity swap, backed by long gilts, credit and infrastructure debt. Longevity and interest-rate matching under each regime, the volatility and matching adjustments.", LifeRegimes),
        new("Protection", "SCR_Example_Protection.xlsx", "Protection", OneLiabilityGroup,
            "Term assurance, whole of life and group life with quota share, surplus and catastrophe reinsurance. Mortality, catastrophe and lapse risk, and what the reinsurance saves under each regime.", LifeRegimes),
        new("WithProfits", "SCR_Example_WithProfits.xlsx", "With-profits", OneLiabilityGroup,
            "Endowments, whole of life and pensions with discretionary bonuses, invested in equities and property. How the bonuses absorb losses under Solvency II and LICAT, and why the ICS binds.", LifeRegimes),
        new("Health", "SCR_Example_Health.xlsx", "Health (income protection)", OneLiabilityGroup,
            "Individual and group income protection with claims in payment, quota share and excess of loss. Disability and recovery risk under each regime; both Canadian tests apply to accident and sickness business.", SixRegimes),
        new("GeneralInsurance", "SCR_Example_GeneralInsurance.xlsx", "General insurance", OneLiabilityGroup,
            "Motor, household and commercial liability with quota share and catastrophe reinsurance. Premium, reserve and catastrophe risk under Solvency II, the ICS, Bermuda, the NAIC property and casualty formula and the MCT.", NonLifeRegimes),

        // Asset variation books: one asset class each.
        new("GovernmentBonds", "SCR_Example_GovernmentBonds.xlsx", "Government bonds", OneAssetClassGroup,
            "Gilts, US Treasuries and a euro sovereign, with their hedges and a repo; agencies, a Land, a province, a municipality, a development bank and the EU.", SixRegimes),
        new("CorporateBonds", "SCR_Example_CorporateBonds.xlsx", "Corporate and covered bonds", OneAssetClassGroup,
            "Corporate and covered bonds of banks, an insurer and companies, a rating ladder (AAA to B), credit default swaps and bond lending.", SixRegimes),
        new("Infrastructure", "SCR_Example_Infrastructure.xlsx", "Infrastructure", OneAssetClassGroup,
            "Qualifying infrastructure debt and equity, with a non-qualifying copy of the same bond to compare.", SixRegimes),
        new("Securitisations", "SCR_Example_Securitisations.xlsx", "Securitisations", OneAssetClassGroup,
            "RMBS, CMBS and ABS of every kind (auto, student, card, HELOC, aircraft, receivables, lease, royalty, solar), CLOs, a CDO and fund-backed notes, with their waterfalls.", SixRegimes),
        new("StructuredBonds", "SCR_Example_StructuredBonds.xlsx", "Structured and callable bonds", OneAssetClassGroup,
            "Callable, putable, PIK, perpetual, convertible, equity-linked and credit-linked notes.", SixRegimes),
        new("Loans", "SCR_Example_Loans.xlsx", "Loans and mortgages", OneAssetClassGroup,
            "Prime, buy-to-let, sub-prime and insured mortgages, a commercial mortgage, direct lending, leveraged, PIK, policy and secured loans, a NAV facility and a subscription line.", SixRegimes),
        new("Equity", "SCR_Example_Equity.xlsx", "Equity", OneAssetClassGroup,
            "Listed, emerging-market, unlisted, strategic, infrastructure and long-term equity, with equity hedges.", SixRegimes),
        new("Property", "SCR_Example_Property.xlsx", "Property", OneAssetClassGroup,
            "Office, retail, logistics, residential, land, hotel and owner-occupied property held directly.", SixRegimes),
        new("Funds", "SCR_Example_Funds.xlsx", "Funds and look-through", OneAssetClassGroup,
            "Funds with full, aggregated and target look-through, a fund of funds, hedge, PE, commodity, ILS, money market and real estate funds.", SixRegimes),
        new("Alternatives", "SCR_Example_Alternatives.xlsx", "Alternatives and insurance-linked securities", OneAssetClassGroup,
            "Catastrophe bonds, ILS notes, private equity, a managed account, gold, commodities and a royalty partnership.", SixRegimes),
        new("CashAndOther", "SCR_Example_CashAndOther.xlsx", "Cash, deposits and other assets", OneAssetClassGroup,
            "Cash at bank, a term deposit, a treasury bill, a certificate of deposit, commercial paper and a deposit with a cedant. A starting point for your own holdings.", SixRegimes),
        new("Derivatives", "SCR_Example_Derivatives.xlsx", "Derivatives and financing trades", OneAssetClassGroup,
            "18 derivatives covering every derivative type and 7 financing trades, with the holdings they hedge or lend.", SixRegimes),
    ];
}
