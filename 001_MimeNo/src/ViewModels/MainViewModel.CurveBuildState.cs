/*
 * Copies per-item Solvency II SCR figures from a calculation package onto the asset, liability and
 * derivative inputs. It also exposes the Solvency II and ICS curve-build settings, and lazily
 * created views for the other regulatory regimes. The SCR refresh matches each input to its result
 * by case-insensitive id, then asks _engine for breakdown rows and reads capital and losses from
 * them. The curve settings live in _run.CurveBuild; setters that change a curve source call
 * CurveSourceChanged, while the others only raise property-changed notifications.
 * RegulatoryCurveCalculationNote reads the last stored package to report which curve each enabled
 * regime used.
 */
using System.Collections.ObjectModel;
using System.IO;
using MimeNo.Engine;
using MimeNo.Engine.CurveBuilding;
using MimeNo.Engine.CurveBuilding.SolvencyIi;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// When Solvency II is disabled, every SCR display field is zeroed and the method returns;
    /// otherwise one run snapshot is shared by all engine calls, so every item is measured against
    /// the same run state.
    /// </summary>
    private void RefreshItemScrDisplayFields(CalculationPackage package)
    {
        // Zeroing here keeps figures from an earlier enabled calculation from staying on screen
        // after the regime is switched off.
        if (!SolvencyIiEnabled)
        {
            foreach (AssetInput asset in Assets)
            {
                asset.ScrInterestUpLoss = asset.ScrInterestDownLoss = asset.ScrInterest = asset.ScrSpread = asset.ScrSpreadDuration = 0.0;
                asset.ScrEquity = asset.ScrProperty = asset.ScrFx = asset.ScrConcentration = asset.ScrLongTermEquity = asset.ScrStandaloneMarket = 0.0;
                asset.ScrCoverageStatus = string.Empty;
            }

            foreach (LiabilityInput liability in Liabilities)
            {
                liability.ScrInterestUpLoss = liability.ScrInterestDownLoss = liability.ScrInterest = liability.ScrFx = liability.ScrStandaloneMarket = 0.0;
            }

            foreach (DerivativeInput derivative in Derivatives)
            {
                derivative.ScrInterestUpLoss = derivative.ScrInterestDownLoss = derivative.ScrInterest = derivative.ScrFx = 0.0;
                derivative.ScrCdsSpreadUpLoss = derivative.ScrCdsSpreadDownLoss = derivative.ScrCdsSpread = 0.0;
                derivative.ScrEquitySignedLoss = derivative.ScrPropertySignedLoss = derivative.ScrUnderlyingSpreadSignedLoss = derivative.ScrStandaloneMarket = 0.0;
            }

            return;
        }

        RunModel run = Snapshot();
        // ToDictionary throws if the package holds two results whose ids are equal ignoring case,
        // so result ids must be unique under that comparison.
        Dictionary<string, AssetResult> assetsById = package.Assets.ToDictionary((AssetResult x) => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (AssetInput asset in Assets)
        {
            // An input with no matching result is skipped, not zeroed, so it keeps whatever SCR
            // values it had before.
            if (!assetsById.TryGetValue(asset.Id, out var result))
            {
                continue;
            }

            List<ItemScrComponentRow> rows = _engine.AssetScrBreakdown(run, asset, result);
            // Looks up a component by key ignoring case and yields 0 when the row is absent. The
            // Interest row below uses an exact, case-sensitive match instead.
            double Capital(string key)
            {
                return rows.FirstOrDefault((ItemScrComponentRow x) => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.Capital ?? 0.0;
            }

            ItemScrComponentRow interestRow = rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "Interest");
            asset.ScrInterestUpLoss = interestRow?.UpLoss ?? 0.0;
            asset.ScrInterestDownLoss = interestRow?.DownLoss ?? 0.0;
            asset.ScrInterest = interestRow?.Capital ?? 0.0;
            asset.ScrSpread = Capital("Spread");
            // Spread duration and long-term equity SCR come straight from the result, not from the
            // breakdown rows.
            asset.ScrSpreadDuration = result.SpreadRiskDuration;
            asset.ScrEquity = Capital("Equity");
            asset.ScrProperty = Capital("Property");
            asset.ScrFx = Capital("FX");
            asset.ScrConcentration = Capital("Concentration");
            asset.ScrLongTermEquity = result.LongTermEquityScr;
            // A blank or whitespace status on the result falls back to the catalog's status for
            // the asset.
            asset.ScrCoverageStatus = (string.IsNullOrWhiteSpace(result.ScrCoverageStatus) ? AssetRegulatoryCatalog.ScrCoverageStatus(asset) : result.ScrCoverageStatus);
            // The standalone market figure is computed from the same breakdown rows, using the
            // direction the result marks as binding.
            asset.ScrStandaloneMarket = _engine.StandaloneMarketScr(run, rows, result.BindingDirection);
        }

        Dictionary<string, LiabilityResult> liabilitiesById = package.Liabilities.ToDictionary((LiabilityResult x) => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (LiabilityInput liability in Liabilities)
        {
            if (!liabilitiesById.TryGetValue(liability.Id, out var result))
            {
                continue;
            }

            List<ItemScrComponentRow> rows = _engine.LiabilityScrBreakdown(run, liability, result);
            ItemScrComponentRow interestRow = rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "Interest");
            liability.ScrInterestUpLoss = interestRow?.UpLoss ?? 0.0;
            liability.ScrInterestDownLoss = interestRow?.DownLoss ?? 0.0;
            liability.ScrInterest = interestRow?.Capital ?? 0.0;
            // Liabilities carry only interest and FX components; a missing FX row gives 0.
            liability.ScrFx = rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "FX")?.Capital ?? 0.0;
            liability.ScrStandaloneMarket = _engine.StandaloneMarketScr(run, rows, result.BindingDirection);
        }

        Dictionary<string, DerivativeResult> derivativesById = package.Derivatives.ToDictionary((DerivativeResult x) => x.Id, StringComparer.OrdinalIgnoreCase);
        foreach (DerivativeInput derivative in Derivatives)
        {
            if (!derivativesById.TryGetValue(derivative.Id, out var result))
            {
                continue;
            }

            List<ItemScrComponentRow> rows = _engine.DerivativeScrBreakdown(run, derivative, result);
            ItemScrComponentRow interestRow = rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "Interest");
            derivative.ScrInterestUpLoss = interestRow?.UpLoss ?? 0.0;
            derivative.ScrInterestDownLoss = interestRow?.DownLoss ?? 0.0;
            derivative.ScrInterest = interestRow?.Capital ?? 0.0;
            derivative.ScrFx = rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "FX")?.Capital ?? 0.0;
            // The Spread row is read only for credit derivatives. For any other derivative,
            // spreadRow is null, so the three CDS fields become 0 even if a Spread row exists.
            ItemScrComponentRow spreadRow = (derivative.IsCreditDerivative ? rows.FirstOrDefault((ItemScrComponentRow x) => x.Key == "Spread") : null);
            derivative.ScrCdsSpreadUpLoss = spreadRow?.UpLoss ?? 0.0;
            derivative.ScrCdsSpreadDownLoss = spreadRow?.DownLoss ?? 0.0;
            derivative.ScrCdsSpread = spreadRow?.Capital ?? 0.0;
            // These signed stress losses are copied from the result as is, without going through
            // the breakdown rows.
            derivative.ScrEquitySignedLoss = result.EquityStressLoss;
            derivative.ScrPropertySignedLoss = result.PropertyStressLoss;
            derivative.ScrUnderlyingSpreadSignedLoss = result.UnderlyingSpreadWideningLoss;
            derivative.ScrStandaloneMarket = _engine.StandaloneMarketScr(run, rows, result.BindingDirection);
        }
    }

    /// <summary>
    /// Builds a minimal run holding only the reporting currency and a new list of the current FX
    /// rates. The list is separate from FxRates, but its rate objects are the same ones.
    /// </summary>
    private RunModel SnapshotForFx() => new RunModel
    {
        ReportingCurrency = ReportingCurrency,
        FxRates = FxRates.ToList()
    };

    /// <summary>
    /// Uses MarketValue when it is strictly positive; otherwise it prices from notional and dirty
    /// price. For example, notional 1,000,000 at a dirty price of 101.5 gives 1,000,000 × 101.5 /
    /// 100 = 1,015,000. The negated comparison also sends NaN to the fallback.
    /// </summary>
    private static double EffectiveMarketValue(AssetInput asset)
    {
        if (!(asset.MarketValue > 0.0))
        {
            return asset.Notional * asset.DirtyPricePer100 / 100.0;
        }

        return asset.MarketValue;
    }

    /// <summary>
    /// Clears and refills the existing collection instead of replacing it, so anything bound to
    /// that instance sees the new items. Each Add raises its own change notification.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (T item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// These two accessors read _run.CurveBuild as it stands; RegulatoryInputs, by contrast,
    /// creates it when it is null.
    /// </summary>
    private AlvirioCurveBuildInputs AlvirioBuild => _run.CurveBuild.SolvencyII;

    private IcsCurveBuildInputs IcsBuild => _run.CurveBuild.Ics;

    /// <summary>
    /// Text that does not parse, or names the current source, is ignored. On a change,
    /// volatility-adjustment linking may add messages; Status is overwritten only when there is at
    /// least one, and CurveSourceChanged runs last.
    /// </summary>
    public string SolvencyIiCurveSource
    {
        get => CurveSources.Display(AlvirioBuild.Source);
        set
        {
            if (CurveSources.TryParse(value, out var source) && AlvirioBuild.Source != source)
            {
                AlvirioBuild.Source = source;
                List<string> adjustments = new List<string>();
                LinkVolatilityAdjustmentFromBuild(adjustments);
                if (adjustments.Count > 0)
                {
                    Status = string.Join(" ", adjustments);
                }

                CurveSourceChanged();
            }
        }
    }

    /// <summary>
    /// The resolved path is shown when there is one; otherwise the path as entered.
    /// </summary>
    public string SolvencyIiCurveDataWorkbookPath => AlvirioBuild.DataWorkbookResolvedPath.Length > 0 ? AlvirioBuild.DataWorkbookResolvedPath : AlvirioBuild.DataWorkbookPath;

    public bool HasSolvencyIiCurveData => AlvirioBuild.HasData;

    public bool HasSolvencyIiBuild => AlvirioBuild.Result is not null;

    public string SolvencyIiCurveDataSummary
    {
        get
        {
            AlvirioCurveData data = AlvirioBuild.Data;
            if (data is null)
            {
                // With no data loaded, the message depends on whether a workbook path was ever
                // set.
                return AlvirioBuild.DataWorkbookPath.Length == 0
                    ? "No Solvency II curve data workbook is loaded. Browse to one (or generate the example) to build the EU post-reform curves from market zeros."
                    : $"The curve data workbook {AlvirioBuild.DataWorkbookPath} is not loaded. Reload it to build.";
            }

            List<string> currencies = data.Runs.Select((AlvirioCurveSettings r) => r.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Up to three runs are listed one by one; more are summarised by distinct currency, so
            // five runs over EUR and GBP read "2 currencies (EUR, GBP)".
            string runs = data.Runs.Count <= 3
                ? string.Join(", ", data.Runs.Select((AlvirioCurveSettings r) => $"{r.RunId} ({r.Currency}, {r.ValuationDate:yyyy-MM-dd})"))
                : $"{currencies.Count} currencies ({string.Join(", ", currencies)})";
            // Counts distinct currencies that have at least one run with market data, as judged by
            // CurveBuildService.
            int marketDataCurrencies = data.Runs.Where((AlvirioCurveSettings r) => CurveBuildService.HasSolvencyIiMarketData(data, r)).Select((AlvirioCurveSettings r) => r.Currency).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            return $"{Path.GetFileName(data.SourcePath)}: {data.Runs.Count} run(s) — {runs}; market zeros for {marketDataCurrencies} of {currencies.Count} currencies, {data.ModelBonds.Count} model bonds, {data.InterestRateShocks.Count} shock rows.";
        }
    }

    public IReadOnlyList<string> SolvencyIiCurveDataRuns
    {
        get
        {
            AlvirioCurveData data = AlvirioBuild.Data;
            if (data is null)
            {
                return Array.Empty<string>();
            }

            // "All currencies" always comes first and matches the label the SolvencyIiCurveDataRun
            // getter shows when RunId is empty.
            List<string> ids = new List<string> { "All currencies" };
            ids.AddRange(data.Runs.Select((AlvirioCurveSettings r) => r.RunId));
            return new ReadOnlyCollection<string>(ids);
        }
    }

    public string SolvencyIiCurveDataRun
    {
        get => AlvirioBuild.RunId.Length > 0 ? AlvirioBuild.RunId : "All currencies";
        set
        {
            // The normalised value is what gets stored and compared, so two spellings that
            // normalise alike cause no change.
            string normalised = AlvirioCurveBuildInputs.NormalizeRunId(value);
            if (AlvirioBuild.RunId != normalised)
            {
                AlvirioBuild.RunId = normalised;
                // Works out which run the existing build used: its RunSelection value when
                // present, else its RunId.
                CurveBuildOutcome built = AlvirioBuild.Result;
                string selectedRun;
                if (built is null)
                {
                    selectedRun = string.Empty;
                }
                else
                {
                    string selection = built.Value("RunSelection");
                    selectedRun = !string.IsNullOrEmpty(selection) ? selection : built.Value("RunId");
                }

                // SolvencyIiCurveDataRun already reflects the new RunId here. If a build exists
                // for a different run, it is discarded and Status asks for a rebuild; with a
                // supplied source, the message adds that the supplied curves stay in use until
                // then.
                if (AlvirioBuild.Result is not null && !string.Equals(selectedRun, SolvencyIiCurveDataRun, StringComparison.OrdinalIgnoreCase))
                {
                    AlvirioBuild.Result = null;
                    Status = "Curve data run changed to " + SolvencyIiCurveDataRun + "; build again to use it" + (AlvirioBuild.Source != CurveSource.Supplied ? "." : " (the supplied curves are used until then).");
                    CurveSourceChanged();
                }
                else
                {
                    // Otherwise the build, or its absence, stays valid, and only the displayed run
                    // and summary are refreshed.
                    RaisePropertyChanged("SolvencyIiCurveDataRun");
                    RaisePropertyChanged("SolvencyIiBuildSummary");
                }
            }
        }
    }

    public string SolvencyIiMarketCurvesFrom
    {
        get
        {
            if (AlvirioBuild.MarketCurvesFrom != MarketCurveOrigin.Run)
            {
                return "Curve data workbook";
            }

            return "This run's market swap curves";
        }
        set
        {
            // Any text other than the exact run-curve label maps to CurveData, so an unexpected
            // value selects the workbook.
            MarketCurveOrigin marketCurvesFrom = ((value == "This run's market swap curves") ? MarketCurveOrigin.Run : MarketCurveOrigin.CurveData);
            if (AlvirioBuild.MarketCurvesFrom != marketCurvesFrom)
            {
                AlvirioBuild.MarketCurvesFrom = marketCurvesFrom;
                RaisePropertyChanged("SolvencyIiMarketCurvesFrom");
                RaisePropertyChanged("SolvencyIiUsesRunMarketCurve");
            }
        }
    }

    public bool SolvencyIiUsesRunMarketCurve
    {
        get => AlvirioBuild.MarketCurvesFrom == MarketCurveOrigin.Run;
    }

    public double SolvencyIiMarketCurveCraBps
    {
        get => AlvirioBuild.MarketCurveCraBps;
        set
        {
            // NaN, infinities, negative values and changes under 1e-12 are dropped silently, with
            // no notification.
            if (!double.IsFinite(value) || value < 0.0 || Math.Abs(AlvirioBuild.MarketCurveCraBps - value) < 1e-12)
            {
                return;
            }

            AlvirioBuild.MarketCurveCraBps = value;
            RaisePropertyChanged("SolvencyIiMarketCurveCraBps");
        }
    }

    public bool SolvencyIiLinkVolatilityAdjustment
    {
        get => AlvirioBuild.LinkVolatilityAdjustment;
        set
        {
            // Unlike the source setters, toggling this does not call CurveSourceChanged; it only
            // notifies.
            if (AlvirioBuild.LinkVolatilityAdjustment != value)
            {
                AlvirioBuild.LinkVolatilityAdjustment = value;
                RaisePropertyChanged("SolvencyIiLinkVolatilityAdjustment");
            }
        }
    }

    public string SolvencyIiBuildSummary
    {
        get => DescribeBuild(AlvirioBuild);
    }

    public string IcsCurveSource
    {
        get => CurveSources.Display(IcsBuild.Source);
        set
        {
            // Follows the Solvency II source setter, but with no volatility-adjustment linking and
            // no Status message.
            if (CurveSources.TryParse(value, out var source) && IcsBuild.Source != source)
            {
                IcsBuild.Source = source;
                CurveSourceChanged();
            }
        }
    }

    public string IcsCurveDataWorkbookPath => IcsBuild.DataWorkbookResolvedPath.Length > 0 ? IcsBuild.DataWorkbookResolvedPath : IcsBuild.DataWorkbookPath;

    public bool HasIcsCurveData => IcsBuild.HasData;

    public bool HasIcsBuild => IcsBuild.Result is not null;

    /// <summary>
    /// Each regime view is created on first access and cached in its field, so later reads return
    /// the same instance.
    /// </summary>
    public RegulatoryCurveBuildView BermudaCurveBuild => _bermudaCurveBuild ?? (_bermudaCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Bermuda));

    public RegulatoryCurveBuildView LicatCurveBuild => _licatCurveBuild ?? (_licatCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Licat));

    public RegulatoryCurveBuildView MctCurveBuild => _mctCurveBuild ?? (_mctCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Mct));

    public RegulatoryCurveBuildView NaicCurveBuild => _naicCurveBuild ?? (_naicCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Naic));

    public RegulatoryCurveBuildView CrossCurveBuild => _crossCurveBuild ?? (_crossCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Cross));

    public RegulatoryCurveBuildView LagicCurveBuild => _lagicCurveBuild ?? (_lagicCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Lagic));

    public RegulatoryCurveBuildView HkRbcCurveBuild => _hkRbcCurveBuild ?? (_hkRbcCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.HkRbc));

    public RegulatoryCurveBuildView SgRbcCurveBuild => _sgRbcCurveBuild ?? (_sgRbcCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.SgRbc));

    public RegulatoryCurveBuildView SstCurveBuild => _sstCurveBuild ?? (_sstCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Sst));

    public RegulatoryCurveBuildView SamCurveBuild => _samCurveBuild ?? (_samCurveBuild = new RegulatoryCurveBuildView(this, CurveBuildRegime.Sam));

    /// <summary>
    /// Every read builds a new list in a fixed order, but it holds the same cached view instances,
    /// ten in all.
    /// </summary>
    public IReadOnlyList<RegulatoryCurveBuildView> RegulatoryCurveBuilds => new ReadOnlyCollection<RegulatoryCurveBuildView>(new[]
    {
        BermudaCurveBuild,
        LicatCurveBuild,
        MctCurveBuild,
        NaicCurveBuild,
        CrossCurveBuild,
        LagicCurveBuild,
        HkRbcCurveBuild,
        SgRbcCurveBuild,
        SstCurveBuild,
        SamCurveBuild
    });

    internal RunModel CurrentRun => _run;

    /// <summary>
    /// Creates CurveBuild when it is null, then throws ArgumentException when the regime has no
    /// regulatory inputs.
    /// </summary>
    internal RegulatoryCurveBuildInputs RegulatoryInputs(CurveBuildRegime regime) =>
        (_run.CurveBuild ??= new CurveBuildInputs()).Regulatory(regime)
        ?? throw new ArgumentException($"{regime} is not built from the regulatory curve data.", nameof(regime));

    /// <summary>
    /// These internal wrappers expose CurveSourceChanged and ReplaceCollection to other types in
    /// the assembly.
    /// </summary>
    internal void RegulatoryCurveSourceChanged() => CurveSourceChanged();

    internal static void ReplaceItems<T>(ObservableCollection<T> target, IEnumerable<T> source) =>
        ReplaceCollection(target, source);

    internal string RegulatoryCurveCalculationNote(CurveBuildRegime regime)
    {
        // Taking a local copy means the null check and every read below use the same package, even
        // if the field is replaced meanwhile.
        CalculationPackage packageCopy = _lastCalculationPackage;
        if (packageCopy is null)
        {
            return string.Empty;
        }

        // A regime's note is used only when that regime is enabled. Bermuda, Licat and MCT read
        // their summaries without null checks, while the other regimes tolerate a missing result.
        // The default arm handles NAIC and any other value by taking the first coverage message
        // that contains the phrase, matched case-sensitively.
        string note = regime switch
        {
            CurveBuildRegime.Bermuda => SolvencyCalculationEngine.IsBermudaBscrEnabled(_run) ? packageCopy.BermudaBscr.Summary.LiabilityDiscountCurve : string.Empty,
            CurveBuildRegime.Licat => LicatEnabled ? packageCopy.Licat.Summary.InterestRateCurves : string.Empty,
            CurveBuildRegime.Mct => MctEnabled ? packageCopy.Mct.Summary.InterestRateCurves : string.Empty,
            CurveBuildRegime.Cross => CrossEnabled ? packageCopy.Cross?.Summary.InterestRateCurves ?? string.Empty : string.Empty,
            CurveBuildRegime.Lagic => LagicEnabled ? packageCopy.Lagic?.Summary.InterestRateCurves ?? string.Empty : string.Empty,
            CurveBuildRegime.HkRbc => HkRbcEnabled ? packageCopy.HkRbc?.Summary.InterestRateCurves ?? string.Empty : string.Empty,
            CurveBuildRegime.SgRbc => SgRbcEnabled ? packageCopy.SgRbc?.Summary.InterestRateCurves ?? string.Empty : string.Empty,
            CurveBuildRegime.Sst => SstEnabled ? packageCopy.Sst?.Summary.CurveSource ?? string.Empty : string.Empty,
            CurveBuildRegime.Sam => SamEnabled ? packageCopy.Sam?.Summary.InterestRateCurves ?? string.Empty : string.Empty,
            _ => NaicRbcEnabled ? packageCopy.NaicRiskBasedCapital.CoverageIssues.Select((NaicCoverageIssue i) => i.Message).FirstOrDefault((string m) => m.Contains("NAIC statutory valuation curve", StringComparison.Ordinal)) ?? string.Empty : string.Empty
        };
        // A blank note returns empty, so the prefix never appears on its own.
        if (string.IsNullOrWhiteSpace(note))
        {
            return string.Empty;
        }

        return "Last calculation: " + note;
    }
}
