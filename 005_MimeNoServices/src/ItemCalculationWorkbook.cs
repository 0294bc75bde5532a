/*
 * Builds a ClosedXML workbook that sets out the calculated capital figures of one asset,
 * liability, derivative or securities financing transaction. The constructor reads the
 * investigation object's type to pick the snapshot, kind, id, name, currency and scenario. Export
 * checks the requested id, reuses or builds an explanation, and runs Build. It then saves to a
 * temporary file beside the target and moves that file over it. Page creates each report sheet and
 * records which regime owns a supporting sheet, and ArrangeSheets uses that record to order the
 * tabs. The per-regime result properties find the item's charge rows by kind and by trimmed,
 * case-insensitive id.
 */
using ClosedXML.Excel;
using MimeNo.Models;
using System.IO.Compression;
using System.Text.Json;

namespace MimeNo.Services;

/// <summary>
/// Mechanism-level, Microsoft Excel workbook used for an item-only
/// transparency pack. It documents an item's own calculated SCR components.
/// It does not combine items, diversify the portfolio, or add new
/// calculations.
/// </summary>
internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    /// <summary>
    /// Owned by this instance and released by Dispose, which Export triggers through its using
    /// declaration.
    /// </summary>
    private readonly XLWorkbook _book;
    private readonly ItemCalculationSnapshot _snapshot;
    /// <summary>
    /// Holds the investigation, which is always one of the four types the constructor accepts; the
    /// type-test properties below depend on it.
    /// </summary>
    private readonly object _detail;
    private readonly object _input;
    /// <summary>
    /// _kind is exactly "Asset", "Liability", "Derivative" or "SFT", and the charge-result lookups
    /// compare against these literal strings.
    /// </summary>
    private readonly string _kind, _id, _name, _currency, _scenario;
    private readonly ExplanationScope _scope;
    /// <summary>
    /// Stays null until Export assigns it, just before Build runs.
    /// </summary>
    private ItemExplanation _explanation = null!;
    private readonly List<ItemReportSheet> _pages = [];
    /// <summary>
    /// Maps a sheet name to its regime code; Page fills it and ArrangeSheets reads it to place
    /// supporting tabs after their regime's explanation sheet.
    /// </summary>
    private readonly Dictionary<string, string> _supporting = new(StringComparer.Ordinal);
    private readonly List<CurveRequest> _curveRequests = [];
    private readonly Dictionary<string, string> _alvirioLive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _icsLive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _bmaLive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _naicLive = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(string Reference, int Offset)>> _paymentRows = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Regime, string Boundary, double SignedAmount), string> _fxInputs = [];
    private readonly Dictionary<string, string> _discountFloors = new(StringComparer.Ordinal);
    private readonly HashSet<string> _selfContained = new(StringComparer.OrdinalIgnoreCase);
    private bool _appendices;

    /// <summary>
    /// Static, so a single callback is shared by every workbook built in the process; it is null
    /// unless something assigns it.
    /// </summary>
    internal static Action<string>? WorkingsTrace;

    private const string ItemOnly = "Item diagnostic, not an allocation of diversified portfolio SCR/PCR. Signed losses retain gains; floored row diagnostics must not be summed to calculate portfolio capital.";
    private const string EditingNote = "Blue cells are inputs you can change (a class, rating or category from its drop-down list); the other numbers are Excel formulas. n/a means not available, never zero. Editing this workbook never changes the application's results; cashflow schedules are fixed inputs, so changing contract terms here does not regenerate them. Reopen Investigate after changing model inputs.";
    private const string FixedSchedule = "Discounted cashflows; cashflow schedule fixed";
    private const string FixedPrices = "Arithmetic on fixed scenario prices";
    private const string FixedSelection = "Exposure × factor; factor selection fixed";
    private const string Unrated = "Unrated";
    private const string DateFormat = "yyyy-mm-dd";
    private const string TermsNote = "Inputs: the contract terms the payments below are calculated from (Assets tab). Change one and every payment, value and charge that depends on it follows.";

    // Table names.
    private const string YieldTable = "val.ytm";
    private const string ShiftTable = "val.shift";
    private const string BmaCurves = "bscr.curve";
    private const string BmaPayments = "bscr.cf";
    private const string AlvirioContractPayments = "alvirio.ccf";
    private const string ValuationCurve = "val.curve";
    private const string ValuationCashflows = "val.cf";
    private const string AlvirioCurves = "alvirio.curve";
    private const string AlvirioPayments = "alvirio.ir";
    private const string AlvirioSpreadTable = "alvirio.sp.table";
    private const string IcsCreditTable = "ics.cr.table";
    private const string BmaFactorTable = "bscr.fi.table";
    private const string IcsRfrCurve = "ics.rfr";
    private const string IcsNdsrPayments = "ics.ndsr.cf";
    private const string IcsInterestCurves = "ics.ir.curve";
    private const string IcsInterestPayments = "ics.ir.cf";
    private const string IcsDerivativePayments = "ics.dcf";
    private const string LiabilityCurve = "val.lcurve";
    private const string AlvirioLiabilityCurves = "alvirio.lcurve";
    private const string AlvirioLiabilityPayments = "alvirio.lcf";
    private const string WorkCpi = "val.cpi";
    private const string WorkInflationCurve = "val.icurve";
    private const string WorkTerms = "val.terms";
    private const string WorkTable = "val.work";

    // Column offsets within the tables above.
    private const int YtIteration = 0, YtYield = 1, YtValue = 2, YtSlope = 3, YtNext = 4;
    private const int ShCurve = 0, ShShift = 1, ShValue = 2;
    private const int KcLabel = 0, KcTime = 1, KcCurrency = 2, KcPayment = 3, KcFx = 4, KcRate = 5, KcFactor = 6, KcPv = 7;
    private const int KsLabel = 0, KsTime = 1, KsCurrency = 2, KsUpPayment = 3, KsDownPayment = 4, KsFx = 5, KsUpRate = 6, KsDownRate = 7, KsUpPv = 8, KsDownPv = 9;
    private const int VcPeriod = 0, VcTime = 1, VcPayment = 2, VcSwap = 3, VcRate = 4, VcFactor = 5, VcPv = 6, VcYieldPv = 7, VcTimeYieldPv = 8, VcTimePv = 9;
    private const int ScPeriod = 0, ScTime = 1, ScUpPayment = 2, ScDownPayment = 3, ScSwap = 4, ScBase = 5, ScUp = 6, ScDown = 7, ScUpRate = 8, ScDownRate = 9, ScUpPv = 10, ScDownPv = 11;
    private const int NcPeriod = 0, NcTime = 1, NcPayment = 2, NcRate = 3;
    private const int IcPeriod = 0, IcTime = 1, IcPayment = 2, IcRate = 3, IcBase = 4, IcMean = 5, IcUp = 6, IcDown = 7, IcMeanPv = 8, IcUpPv = 9, IcDownPv = 10;
    private const int DcScenario = 0, DcLeg = 1, DcCurrency = 2, DcTime = 3, DcPayment = 4, DcRate = 5, DcFactor = 6, DcLocalPv = 7, DcFx = 8, DcPv = 9;
    private const int LcPeriod = 0, LcTime = 1, LcPayment = 2, LcRate = 3, LcFactor = 4, LcPv = 5, LcTimePv = 6;
    private const int SlPeriod = 0, SlTime = 1, SlUpPayment = 2, SlDownPayment = 3, SlUp = 4, SlDown = 5, SlUpPv = 6, SlDownPv = 7;

    private const int MaxNewtonIterations = 12;
    private const double ContractFloor = 1e-08;
    private const double LiveTolerance = 1e-10;
    private const double WorkTolerance = 1e-09;

    /// <summary>
    /// These shortcuts read through the snapshot on each access and keep no copy.
    /// </summary>
    private RunModel Run => _snapshot.Run;
    private CalculationPackage Package => _snapshot.Results;
    private IcsCalculationPackage Ics => Package.InsuranceCapitalStandard;
    private BermudaBscrCalculationPackage Bma => Package.BermudaBscr;
    private NaicRbcCalculationPackage Naic => Package.NaicRiskBasedCapital;
    private string MoneyUnit => Run.ReportingCurrency;

    private AssetInvestigation? Asset => _detail as AssetInvestigation;
    private LiabilityInvestigation? Liability => _detail as LiabilityInvestigation;
    private DerivativeInvestigation? Derivative => _detail as DerivativeInvestigation;
    private SecuritiesFinancingTransactionInvestigation? Sft => _detail as SecuritiesFinancingTransactionInvestigation;

    /// <summary>
    /// Returns null when the item is of another kind or when no row matches; if several rows match,
    /// FirstOrDefault takes the first.
    /// </summary>
    private IcsAssetChargeResult? IcsAsset
        => _kind == "Asset" ? Ics.Assets.FirstOrDefault(x => Same(x.AssetId, _id)) : null;

    private IcsLiabilityChargeResult? IcsLiability
        => _kind == "Liability" ? Ics.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, _id)) : null;

    private IcsDerivativeChargeResult? IcsDerivative
        => _kind == "Derivative" ? Ics.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)) : null;

    private IcsSftChargeResult? IcsSft
        => _kind == "SFT" ? Ics.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)) : null;

    private BermudaAssetChargeResult? BmaAsset
        => _kind == "Asset" ? Bma.Assets.FirstOrDefault(x => Same(x.AssetId, _id)) : null;

    /// <summary>
    /// Rows flagged as other liabilities are skipped, so only the item's own liability row can
    /// match.
    /// </summary>
    private BermudaLiabilityChargeResult? BmaLiability
        => _kind == "Liability" ? Bma.Liabilities.FirstOrDefault(x => !x.IsOtherLiability && Same(x.LiabilityId, _id)) : null;

    private BermudaDerivativeChargeResult? BmaDerivative
        => _kind == "Derivative" ? Bma.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, _id)) : null;

    private BermudaSftChargeResult? BmaSft
        => _kind == "SFT" ? Bma.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, _id)) : null;

    private NaicAssetChargeResult? NaicAsset
        => _kind == "Asset" ? Naic.Assets.FirstOrDefault(x => Same(x.AssetId, _id)) : null;

    /// <summary>
    /// Tries each detail type in turn. The constructor rejects every other type, so by the time the
    /// Sft! branch is reached, _detail is an SFT investigation.
    /// </summary>
    private IReadOnlyList<ItemScrComponentRow> Components
        => Asset?.ScrComponents ?? Liability?.ScrComponents ?? Derivative?.ScrComponents ?? Sft!.ScrComponents;

    private double Standalone
        => Asset?.StandaloneMarketScr ?? Liability?.StandaloneMarketScr ?? Derivative?.StandaloneMarketScr ?? Sft!.StandaloneMarketScr;

    /// <summary>
    /// For a liability this reads the best-estimate liability figures, while the other kinds read
    /// values; AlvirioUp and AlvirioDown follow the same pattern.
    /// </summary>
    private double AlvirioBase
        => Asset?.Result.BaseValue ?? Liability?.Result.BaseBel ?? Derivative?.Result.BaseValue ?? Sft!.Result.BaseValue;

    private double AlvirioUp
        => Asset?.Result.InterestUpValue ?? Liability?.Result.InterestUpBel ?? Derivative?.Result.InterestUpValue ?? Sft!.Result.InterestUpValue;

    private double AlvirioDown
        => Asset?.Result.InterestDownValue ?? Liability?.Result.InterestDownBel ?? Derivative?.Result.InterestDownValue ?? Sft!.Result.InterestDownValue;

    /// <summary>
    /// The branch is chosen by which detail type is present, but the regime lookup can still return
    /// null, so the result is nullable. A liability uses its display current estimate.
    /// </summary>
    private double? IcsBase
        => Asset is not null ? IcsAsset?.BaseValue
            : Liability is not null ? IcsLiability?.DisplayCurrentEstimate
            : Derivative is not null ? IcsDerivative?.BaseValue
            : IcsSft?.BaseValue;

    /// <summary>
    /// Private, so instances come only from Export. A derivative's currency is the CDS currency for
    /// credit derivatives, the settlement currency for broader derivatives, and otherwise the first
    /// leg's currency.
    /// </summary>
    private ItemCalculationWorkbook(object detail)
    {
        _detail = detail;
        (_snapshot, _input, _kind, _id, _name, _currency, _scenario) = detail switch
        {
            AssetInvestigation a => (Require(a.CalculationSnapshot), (object)a.Input, "Asset", a.Input.Id, a.Input.Name, a.Input.Currency, a.ActiveScenarioLabel),
            LiabilityInvestigation l => (Require(l.CalculationSnapshot), l.Input, "Liability", l.Input.Id, l.Input.Name, l.Input.Currency, l.ActiveScenarioLabel),
            DerivativeInvestigation d => (
                Require(d.CalculationSnapshot),
                d.Input,
                "Derivative",
                d.Input.Id,
                d.Input.Name,
                d.Input.IsCreditDerivative ? d.Input.CdsCurrency
                    : d.Input.IsBroaderDerivative ? d.Input.BroaderTerms.SettlementCurrency
                    : d.Input.Leg1.Currency,
                d.ActiveScenarioLabel),
            SecuritiesFinancingTransactionInvestigation s => (Require(s.CalculationSnapshot), s.Input, "SFT", s.Input.Id, s.Input.Name, s.Input.Currency, s.ActiveScenarioLabel),
            _ => throw new ArgumentException("Unsupported item investigation.", nameof(detail))
        };
        // The scope is fixed here from the run's valuation date and reporting currency, and Page
        // stamps its text on every sheet.
        _scope = new(_kind, _id, _name, Run.ValuationDate, _scenario, Run.ReportingCurrency);
        _book = new XLWorkbook();
    }

    public void Dispose() => _book.Dispose();

    internal static void Export(string path, object detail, string requestedId, ItemExplanation? explanation = null, bool appendices = false)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An output path is required.", nameof(path));
        // The appendices flag is set in the initializer, before Build reads it. The using
        // declaration disposes the builder, and with it the workbook, when Export returns.
        using var builder = new ItemCalculationWorkbook(detail) { _appendices = appendices };
        var book = builder._book;
        // The comparison goes through Same, so " A1 " matches "a1"; a mismatch stops the export
        // before any sheet is built.
        if (!Same(builder._id, requestedId))
            throw new InvalidOperationException("The requested item does not match the calculated results. Reopen the item investigation.");
        // A supplied explanation is reused only when its id matches the item; otherwise a new one
        // is built from the detail.
        builder._explanation = explanation != null && Same(explanation.Id, builder._id) ? explanation : ExplanationReport.Build(detail);
        builder.Build();
        // Set after Build, so Excel recalculates the formulas whenever the saved workbook is
        // opened.
        book.CalculateMode = XLCalculateMode.Auto;

        // The temporary file sits in the target's own directory, so the final File.Move stays
        // within one folder; its name begins with a dot and carries a random GUID.
        var target = Path.GetFullPath(path);
        var temporary = Path.Combine(
            Path.GetDirectoryName(target)!,
            $".item-report-{Guid.NewGuid():N}.xlsx");
        try
        {
            // The stamp and the translation change the workbook, so both must run before SaveAs to
            // appear in the saved file.
            Licensing.LicenceStamp.Apply(book);
            WorkbookTranslator.Translate(book);
            // Export only a result set calculated by the real workbook engine.
            book.SaveAs(temporary, new SaveOptions
            {
                EvaluateFormulasBeforeSaving = true,
                GenerateCalculationChain = false
            });
            // Overwrite is true, so an existing file at the target path is replaced.
            File.Move(temporary, target, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes a
            // leftover when saving or moving threw.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static ItemCalculationSnapshot Require(ItemCalculationSnapshot? snapshot)
        => snapshot ?? throw new InvalidOperationException(
            "No calculated results are available for this item. Calculate the run and reopen the investigation before downloading a calculation report.");

    /// <summary>
    /// Both sides are trimmed and compared ignoring case: two nulls are equal, but null and "" are
    /// not, because a?.Trim() keeps null.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A sheet whose name carries a supporting prefix links back to that regime's explanation
    /// sheet, or to "Overview" if that sheet has not been created yet. ResultsMode comes from the
    /// results argument, or else is true when the name ends in "Values".
    /// </summary>
    private ItemReportSheet Page(string name, string title, bool? results = null)
    {
        var regime = SupportedRegime(name);
        var returnTarget = regime is null ? null : ExplanationSheetWriter.SheetName(regime);
        if (returnTarget is not null && !_book.Worksheets.Contains(returnTarget))
            returnTarget = "Overview";
        var page = new ItemReportSheet(_book, name, title, _scope.Text, returnTarget)
        {
            ResultsMode = results ?? name.EndsWith("Values", StringComparison.Ordinal)
        };
        if (regime is not null)
        {
            page.Sheet.TabColor = ExplanationSheetWriter.SupportingTabColour(regime);
            // Recording the owner here is what lets ArrangeSheets group this tab under its regime.
            _supporting[name] = regime;
        }
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// The first matching entry in SupportingPrefixes wins. The name must be longer than the
    /// prefix, so a sheet named exactly as a prefix yields null.
    /// </summary>
    internal static string? SupportedRegime(string sheetName)
    {
        foreach (var (prefix, regime) in SupportingPrefixes)
            if (sheetName.StartsWith(prefix, StringComparison.Ordinal) && sheetName.Length > prefix.Length)
                return regime;
        return null;
    }

    // Keep one coherent workbook route: overview, regime explanations, and the
    // model-side supporting detail for the same regime. Other tabs remain at the
    // end so no calculation support is hidden.
    private void ArrangeSheets()
    {
        var order = new List<IXLWorksheet>();
        // Skips sheets that do not exist and sheets already placed, so each sheet appears once in
        // the order.
        void Add(string sheetName)
        {
            if (!_book.Worksheets.TryGetWorksheet(sheetName, out var sheet) || order.Contains(sheet)) return;
            order.Add(sheet);
        }

        Add("Overview");
        // For each regime in RegimeOrder, its explanation sheet comes first, then its supporting
        // sheets in their current tab order.
        foreach (var regime in RegimeOrder)
        {
            Add(ExplanationSheetWriter.SheetName(regime));
            foreach (var sheet in _book.Worksheets.OrderBy(x => x.Position))
                if (_supporting.TryGetValue(sheet.Name, out var ownedRegime) && ownedRegime == regime) Add(sheet.Name);
        }
        // Sheets not claimed above keep their relative order at the end; ToList fixes the sequence
        // before the loop reads it.
        foreach (var sheet in _book.Worksheets.OrderBy(x => x.Position).ToList()) if (!order.Contains(sheet)) order.Add(sheet);

        // Positions are 1-based, so the first entry, normally "Overview", becomes the first tab.
        for (var index = 0; index < order.Count; index++) order[index].Position = index + 1;
    }

    /// <summary>
    /// Only the ALVIRIO title uses run data, embedding Run.Regime; an unlisted code is returned
    /// unchanged as its own title.
    /// </summary>
    private string RegimeTitle(string regime) => regime switch
    {
        "ALVIRIO" => $"Solvency II ({Run.Regime})",
        "ICS" => "ICS",
        "BSCR" => "Bermuda BSCR",
        "NAIC" => "US NAIC RBC",
        "LICAT" => "Canada LICAT",
        "MCT" => "Canada MCT",
        "CROSS" => "China C-ROSS",
        "LAGIC" => "Australia LAGIC",
        "HKRBC" => "Hong Kong RBC",
        "SGRBC" => "Singapore RBC 2",
        "SST" => "Swiss SST",
        "SAM" => "South Africa SAM",
        "SANDP" => "S&P capital model",
        _ => regime
    };

    /// <summary>
    /// For example, Supporting("ICS", "curves") gives "ICS — supporting detail: curves".
    /// </summary>
    private string Supporting(string regime, string what) => $"{RegimeTitle(regime)} — supporting detail: {what}";

    /// <summary>
    /// Produces four lines joined by newlines: method, coverage status, source, then the note as
    /// given.
    /// </summary>
    private static string Coverage(object status, string method, string source, string note)
        => $"Method: {method}\nCalculation coverage: {status}\nSource: {source}\n{note}";

    /// <summary>
    /// NaN and both infinities become null, so callers can treat them as absent rather than as
    /// numbers.
    /// </summary>
    private static double? Finite(double value) => double.IsFinite(value) ? value : null;
}
