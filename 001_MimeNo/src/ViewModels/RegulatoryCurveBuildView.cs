using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Infrastructure;
using MimeNo.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace MimeNo.ViewModels;

/// <summary>
/// The editing surface behind one regulatory regime's "Curve data" page: its curve-build
/// inputs and the labels a page binds to.
/// </summary>
public sealed class RegulatoryCurveBuildView : ObservableObject
{
    /// <summary>
    /// What the page can build the regime's curves from.
    /// </summary>
    public IReadOnlyList<string> SourceChoices { get; } =
        [
            "Supplied curves",
            "Built from market curves"
        ];

    public IReadOnlyList<string> MarketCurveOriginChoices { get; } =
        [
            "Curve data workbook",
            "This run's market swap curves"
        ];

    public IReadOnlyList<string> LiabilityDiscountCurveChoices { get; } = BermudaLiabilityDiscountCurves.Choices;

    /// <summary>
    /// Where the regime's curves came from in the build, one item per curve.
    /// </summary>
    public ObservableCollection<CurveBuildProvenanceItem> Provenance { get; } = new();

    /// <summary>
    /// Problems the regime's inputs cause.
    /// </summary>
    public ObservableCollection<CurveBuildIssue> Issues { get; } = new();

    private readonly MainViewModel _owner;

    internal RegulatoryCurveBuildView(MainViewModel owner, CurveBuildRegime regime)
    {
        _owner = owner;
        Regime = regime;
    }

    /// <summary>
    /// The regime the page is for.
    /// </summary>
    public CurveBuildRegime Regime { get; }

    /// <summary>
    /// The regime's enum name, for keying the page.
    /// </summary>
    public string Tag => Regime.ToString();

    public string Label => CurveSources.RegimeLabel(Regime);

    /// <summary>
    /// Whether the regime is Bermuda's.
    /// </summary>
    public bool IsBermuda => Regime == CurveBuildRegime.Bermuda;

    /// <summary>
    /// The regime's input set in the view model.
    /// </summary>
    RegulatoryCurveBuildInputs Inputs => _owner.RegulatoryInputs(Regime);

    /// <summary>
    /// Where the regime's supplied curves are entered, and what applies without them.
    /// </summary>
    public string SuppliedCurvesNote => Regime switch
    {
        CurveBuildRegime.Bermuda => "Supplied curves: the Bermuda table on the Interest curves page (BMA tab: Base, InterestUp, InterestDown and StandardApproach by currency).",
        CurveBuildRegime.Licat => "Supplied curves: LICAT RiskFree and Spread rows of the LICAT, MCT and NAIC table on the Interest curves page (RegimeCurves tab, by region). Without them LICAT uses the run's risk-free curves and the Regions IndexSpreadBp.",
        CurveBuildRegime.Mct => "Supplied curves: MCT RiskFree and Discount rows of the LICAT, MCT and NAIC table on the Interest curves page (RegimeCurves tab, by currency). Without them MCT uses the run's risk-free curves for assets and liabilities.",
        CurveBuildRegime.Cross => "Supplied curves: CROSS Valuation, RiskFree, Discount, AdverseUp and AdverseDown rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency). Without them C-ROSS uses the run's risk-free curve, with the Annex 3 stresses for the adverse scenarios.",
        CurveBuildRegime.Lagic => "Supplied curves: LAGIC RiskFree and Discount rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency). Without them LAGIC uses the run's risk-free curve, plus the IlliquidityPremium item for annuity blocks (else no premium). An IlliquidityPremium item, when entered, takes precedence over the Discount curve's premium.",
        CurveBuildRegime.HkRbc => "Supplied curves: HKRBC RiskFree, AdverseUp and AdverseDown rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency; RMB and CNH as CNY) — the base and stressed specified curves the IA publishes each quarter. Without them HK RBC uses the run's risk-free curve; without AdverseUp and AdverseDown it derives them from RiskFree (the r.47 Table 2 factors on the rates to the last liquid point, none on a negative rate, the UFR × (1 ± 10%) beyond it, each point within 200 bp). The built curves follow Sch. 4 Table 1 (rate type, coupon frequency, credit risk adjustment, last liquid point, convergence point) with a Smith–Wilson extrapolation to the G.N. 4006 UFR; the convergence criterion is a model assumption, flagged in the checks.",
        CurveBuildRegime.SgRbc => "Supplied curves: SGRBC RiskFree, AdverseUp and AdverseDown rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency; RMB and CNH as CNY). Without them SG RBC 2 uses the run's risk-free curve; without AdverseUp and AdverseDown it applies the Table 4E adjustments to RiskFree (each at most 200 bp). The built curve is RiskFree only, by MAS Notice 133 Appendix 3C: government bond spot rates to the last liquid point, Smith–Wilson over the convergence period (alpha the lowest multiple of 0.05 within 0.5 bp of the UFR), the UFR beyond; the engine adds the IP or MA of each liability.",
        CurveBuildRegime.Sst => "Supplied curves: SST RiskFree rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency: CHF, EUR, USD, GBP). Without them the SST uses FINMA's published risk-free curves at 31 December 2025 (the SST 2026 calibration). The built curve follows the Technische Beschreibung SST-Bilanz 2026 §3: the data curve's zero rates at FINMA's input maturities, a Smith–Wilson fit (alpha 0.1) converging to the UFR (CHF 0.55%, EUR 2.1%; USD and GBP: the last data point). The engine uses ln(1 + r) of each rate.",
        CurveBuildRegime.Sam => "Supplied curves: SAM RiskFree and Real rows of the regime curves table on the Interest curves page (RegimeCurves tab, by currency: ZAR), as annual-effective rates (the PA publishes the nominal curve NACA and the real curve NACC). Without them SAM uses the run's risk-free curve, and for the real rates the nominal curve less the ExpectedInflation item. The built curves follow the PA Government Bond Curve: the overnight rate (ZARONIA from 30 June 2026, SADR1T before), the money market rates and the R-series bonds bootstrapped (each bond taken at par: a model assumption), linear in the zero rates, the forward rates linear from the last liquid bond to the UFR at 120 years (the EIOPA real rate on the SAM row + 4.5%; blank: 1.25%, published in 2023, with a warning), and the real curve from the CPI-linked bonds to a 1.5% UFR. The engine applies the FSI 4.1 nominal and real shocks.",
        _ => "Supplied curves: NAIC Valuation rows of the LICAT, MCT and NAIC table on the Interest curves page (RegimeCurves tab, by currency). Without them the statutory reserve of a liability without NAIC_StatutoryReserve is its best estimate × (1 + reserve margin)."
    };

    /// <summary>
    /// Where the regime's curves come from (<see cref="RegulatoryCurveBuildInputs.Source"/>).
    /// A change is reported to the owner.
    /// </summary>
    public string Source
    {
        get => CurveSources.Display(Inputs.Source);
        set
        {
            // An unparsable choice or the current source is ignored, so the owner is
            // told only of a real change this page can make.
            if (!CurveSources.TryParse(value, out CurveSource source)
                || Inputs.Source == source) return;
            Inputs.Source = source;
            _owner.RegulatoryCurveSourceChanged();
        }
    }

    /// <summary>The resolved path of the workbook when there is one, else the path as entered.</summary>
    public string CurveDataWorkbookPath =>
        Inputs.DataWorkbookResolvedPath.Length > 0 ? Inputs.DataWorkbookResolvedPath : Inputs.DataWorkbookPath;

    /// <summary>
    /// True when the inputs hold loaded curve data.
    /// </summary>
    public bool HasCurveData => Inputs.HasData;

    /// <summary>
    /// True once a build has produced a result, even one with issues.
    /// </summary>
    public bool HasBuild => Inputs.Result is not null;

    /// <summary>
    /// Whether the inputs use built curves and the current run uses them for this regime
    /// (<see cref="CurveBuildSelection.UsesBuiltCurves"/>).
    /// </summary>
    public bool CanAdopt => Inputs.UsesBuiltCurves
        && CurveBuildSelection.UsesBuiltCurves(_owner.CurrentRun, Regime);

    public string CurveDataSummary
    {
        get
        {
            RegulatoryCurveData? data = Inputs.Data;
            // Without loaded data, the text depends on whether a path was entered: a path means
            // reload, none means browse.
            if (data is null)
                return Inputs.DataWorkbookPath.Length > 0
                    ? $"The curve data workbook {Inputs.DataWorkbookPath} is not loaded. Reload it to build."
                    : $"No regulatory curve data workbook is loaded for {Label}. Browse to one (or generate the example) to build the curves from government, swap and index curves.";
            // Only the file name is shown, not the full source path.
            return $"{Path.GetFileName(data.SourcePath)}: {data.Describe(Regime)}.";
        }
    }

    /// <summary>
    /// What the build the page holds produced.
    /// </summary>
    public string BuildSummary => MainViewModel.DescribeBuild(Inputs);

    /// <summary>
    /// Whether the market curves are the run's market swap curves rather than the curve data
    /// workbook's.
    /// </summary>
    public string MarketCurvesFrom
    {
        // Any origin other than Run shows as the workbook choice.
        get => Inputs.MarketCurvesFrom == MarketCurveOrigin.Run ? MarketCurveOriginChoices[1] : MarketCurveOriginChoices[0];
        set
        {
            // Any text other than the second choice, including null, selects the curve data
            // workbook.
            MarketCurveOrigin origin = value == MarketCurveOriginChoices[1]
                ? MarketCurveOrigin.Run : MarketCurveOrigin.CurveData;
            if (Inputs.MarketCurvesFrom == origin) return;
            Inputs.MarketCurvesFrom = origin;
            // UsesRunMarketCurve depends on the origin, so both are raised together.
            RaisePropertyChanged(nameof(MarketCurvesFrom));
            RaisePropertyChanged(nameof(UsesRunMarketCurve));
        }
    }

    /// <summary>
    /// Only Bermuda inputs use the run's market swap curves; other regimes report false whatever
    /// the origin holds.
    /// </summary>
    public bool UsesRunMarketCurve => IsBermuda && Inputs.MarketCurvesFrom == MarketCurveOrigin.Run;

    public double MarketCurveCraBps
    {
        // Regimes without Bermuda inputs show 10 bp, and the setter ignores their edits.
        get => (Inputs as BermudaCurveBuildInputs)?.MarketCurveCraBps ?? 10d;
        set
        {
            // Negative, NaN or infinite values are dropped, and so is a change under 1e-12 bp,
            // which avoids a property-changed loop from rounding in the binding.
            if (Inputs is not BermudaCurveBuildInputs bermuda || !double.IsFinite(value) || value < 0d ||
                Math.Abs(bermuda.MarketCurveCraBps - value) < 1e-12) return;
            bermuda.MarketCurveCraBps = value;
            RaisePropertyChanged(nameof(MarketCurveCraBps));
        }
    }

    /// <summary>Which curve discounts BSCR liabilities and stressed liabilities.</summary>
    public string LiabilityDiscountCurve
    {
        get => BermudaLiabilityDiscountCurves.Display(_owner.CurrentRun.BermudaBscrSettings?.LiabilityDiscountCurve);
        set
        {
            // Creates the run's Bermuda settings on first edit, so reading never allocates but
            // writing always leaves them set.
            BermudaBscrSettingsInput settings = _owner.CurrentRun.BermudaBscrSettings ??=
                new BermudaBscrSettingsInput();
            // Every choice other than "Standard approach curve" stores "RiskFree".
            string normalised = value == "Standard approach curve"
                ? "StandardApproach" : "RiskFree";
            // Compares in normalised form so a stored value spelt differently from the choice does
            // not count as a change.
            if (BermudaLiabilityDiscountCurves.Normalize(settings.LiabilityDiscountCurve) == normalised) return;
            settings.LiabilityDiscountCurve = normalised;
            RaisePropertyChanged(nameof(LiabilityDiscountCurve));
            // The discount curve changes what the run computes, so the owner is told as well as
            // the page.
            _owner.RegulatoryCurveSourceChanged();
        }
    }

    /// <summary>
    /// The owner's calculation note for the regime.
    /// </summary>
    public string CalculationNote => _owner.RegulatoryCurveCalculationNote(Regime);

    /// <summary>
    /// Reload the provenance and issues tables and raise every computed property.
    /// </summary>
    internal void Refresh()
    {
        // Without a build result both tables are emptied, so stale rows from an earlier build
        // never remain.
        MainViewModel.ReplaceItems(Provenance, Inputs.Result?.Provenance ?? []);
        MainViewModel.ReplaceItems(Issues, Inputs.Result?.Issues ?? []);
        // Every computed property is raised, because they all read Inputs, which the owner may
        // have replaced or changed.
        foreach (string property in new[]
                 {
                     nameof(Source), nameof(CurveDataWorkbookPath), nameof(HasCurveData), nameof(HasBuild),
                     nameof(CanAdopt), nameof(CurveDataSummary), nameof(BuildSummary), nameof(MarketCurvesFrom),
                     nameof(UsesRunMarketCurve), nameof(MarketCurveCraBps), nameof(LiabilityDiscountCurve), nameof(CalculationNote)
                 })
            RaisePropertyChanged(property);
    }

    /// <summary>
    /// Raise the calculation note so the page shows its current text.
    /// </summary>
    internal void RaiseCalculationNote() => RaisePropertyChanged(nameof(CalculationNote));

    /// <summary>
    /// Invariant formatting keeps the text the same under any UI culture.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"{Label}: {Source}");
}
