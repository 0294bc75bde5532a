using MimeNo.Engine.Bermuda;
using MimeNo.Engine.Bermuda.SbaV1;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>The scenario names the engine calculates: the standard scenarios, then each enabled tailored stress.</summary>
    public IReadOnlyList<string> ScenarioValues =>
    [
        .. CashflowScenarios.Standard,
        .. TailoredMarketStresses.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Id)).Select(x => CashflowScenarios.Tailored(x.Id))
    ];

    /// <summary>The active-scenario choices: each scenario name with the label the results show for it.</summary>
    public IReadOnlyList<ScenarioChoice> ScenarioChoices =>
        ScenarioValues.Select(x => new ScenarioChoice(x, ScenarioDisplay(x, ActiveKeyRateBucket))).ToList();

    public IReadOnlyList<CapitalModelMode> CapitalModelModes { get; } = Enum.GetValues<CapitalModelMode>();

    public bool NaicLifeFraternalSelected => _run.NaicRbcSettings?.FormulaType == NaicRbcFormulaType.LifeFraternal;

    // The values offered in the ICS input tables.
    public IReadOnlyList<IcsCurveType> IcsCurveTypes { get; } = Enum.GetValues<IcsCurveType>();
    public IReadOnlyList<IcsLiabilityBucket> IcsLiabilityBuckets { get; } = Enum.GetValues<IcsLiabilityBucket>();
    public IReadOnlyList<IcsLiabilityAssignmentTarget> IcsLiabilityAssignmentTargets { get; } = Enum.GetValues<IcsLiabilityAssignmentTarget>();
    public IReadOnlyList<string> IcsCreditExposureClassValues => IcsCreditExposureClasses.All;
    public IReadOnlyList<string> IcsEquityCategoryValues => IcsEquityCategories.All;
    public IReadOnlyList<string> IcsConcentrationExposureTypeValues => IcsConcentrationExposureTypes.All;
    public IReadOnlyList<string> IcsEquitySegmentValues => IcsEquitySegments.All;

    // The Bermuda currency-risk proxy and first-submission settings, as the BMA parameters hold them.
    public double? BermudaBscrProxyFactor => _run.BermudaBscrSettings.BscrProxyFactor;
    public BermudaBscrProxyMethod BermudaProxyMethod => _run.BermudaBscrSettings.ProxyMethod;
    public IReadOnlyList<BermudaBscrProxyHistoryInput> BermudaProxyHistory => _run.BermudaBscrSettings.ProxyHistory;
    public string BermudaProxyOverrideSource => _run.BermudaBscrSettings.ProxyOverrideSource ?? string.Empty;
    public double? BermudaFirstSubmissionEcr => _run.BermudaBscrSettings.FirstSubmissionEcrExcludingCurrencyRisk;
    public double? BermudaFirstSubmissionLiabilities => _run.BermudaBscrSettings.FirstSubmissionTotalEbsLiabilities;
    public string BermudaFirstSubmissionSource => _run.BermudaBscrSettings.FirstSubmissionSource ?? string.Empty;
    public double? BermudaEligibleCapital => _run.BermudaBscrSettings.EligibleCapital;
    public double? BermudaFullEcr => _run.BermudaBscrSettings.FullEcr;
    public string BermudaCapitalRatioSource => _run.BermudaBscrSettings.CapitalRatioSource ?? string.Empty;

    /// <summary>The capital-allocation factor the settings give the currency risk, with its source and note.</summary>
    public string BermudaProxyPreview
    {
        get
        {
            var proxy = BermudaBscrProxyCalculator.Calculate(_run.BermudaBscrSettings);
            return proxy.AppliedFactor is { } factor ? $"{factor:P2} — {proxy.Source}. {proxy.Note}" : proxy.Note;
        }
    }

    /// <summary>Whether the last calculation holds an SCR result for a grid row (a result line, or an input line by its id).</summary>
    public bool HasScrResult(object? item) => _lastCalculationPackage is { } package && item switch
    {
        AssetResult x => package.Assets.Contains(x),
        LiabilityResult x => package.Liabilities.Contains(x),
        DerivativeResult x => package.Derivatives.Contains(x),
        SecuritiesFinancingTransactionResult x => package.SecuritiesFinancingTransactions.Contains(x),
        AssetInput x => package.Assets.Any(r => r.Id == x.Id),
        LiabilityInput x => package.Liabilities.Any(r => r.Id == x.Id),
        _ => false
    };

    /// <summary>Takes the SBA module's latest result (null when it has none) and links it to the Bermuda BSCR.</summary>
    public void ApplyBermudaSbaResult(BermudaSbaResultPackage? result)
    {
        _latestBermudaSbaResult = result;
        ApplyLatestBermudaSbaResult();
    }

    /// <summary>
    /// Links the latest SBA result to the Bermuda figures of the last calculation. Only a converged
    /// SBA on a base-scenario calculation with the BSCR on is linked; otherwise the BSCR is linked
    /// without it. The explanations then use the SBA result the figures used. Nothing is done
    /// before a calculation, or while there is neither an SBA result nor a link to undo.
    /// </summary>
    private void ApplyLatestBermudaSbaResult()
    {
        if (_lastCalculationPackage is not { } package || (_latestBermudaSbaResult is null && _explanationSbaResult is null)) return;
        var linked = BermudaBscrEnabled && package.ScenarioRun is null && _latestBermudaSbaResult is { Status: "Converged" }
            ? _latestBermudaSbaResult
            : null;
        var run = package.ScenarioRun ?? _run;
        try
        {
            BermudaBscrEngine.ApplySbaResult(run, package, linked!);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException)
        {
            BermudaSbaLink.Apply(run, package.BermudaBscr.Summary, null);
            Status = "The SBA result could not be linked to the Bermuda BSCR: " + ex.Message;
        }
        _explanationSbaResult = linked;
        InvalidateExplanations();
        BermudaBscrSummary = package.BermudaBscr.Summary;
    }

    /// <summary>Writes a curve data workbook for the regimes, with the example market data or blank rates.</summary>
    public void CreateCurveDataWorkbook(string path, IReadOnlyList<CurveBuildRegime> regimes, bool blankRates)
    {
        CurveDataBookWorkbook.Write(path, CurveDataBookDemo.Create().ForScope(regimes), blankRates);
        Status = $"Curve data workbook written to {path}.";
    }

    /// <summary>The regime's curve data workbook: its resolved path when there is one, else the path as entered.</summary>
    private string CurveDataWorkbookPath(CurveBuildRegime regime)
    {
        var inputs = _run.CurveBuild.Get(regime);
        return inputs.DataWorkbookResolvedPath.Length > 0 ? inputs.DataWorkbookResolvedPath : inputs.DataWorkbookPath;
    }
}
