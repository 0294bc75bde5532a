/*
 * Computes the Swiss Solvency Test standard model for one run and returns it as an
 * SstCalculationPackage. The constructor indexes the SST tab lines by their ids, and Run then
 * calls a fixed sequence of steps that share their state through the fields. Settings come first,
 * so the currencies and the simulation count are fixed; then FX, the risk-free curves and the
 * calibrated model input are set up. The credit steps gather one-factor positions and Basel
 * exposures into _merton and _basel, and BuildCredit turns these into the model's credit tables.
 * Amounts move between reporting units and millions of the SST currency through Mio, Rep and
 * MioIn.
 */
using System.Globalization;
using System.IO;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

/// <summary>The 2026 Swiss Solvency Test (standard model), computed inside the application. The shared portfolio
/// is one portfolio for every regime: the asset and trade mapping classifies it, further entity data comes from the
/// SST tab, and the worksheet's formulas run as C# (no Excel file is read or written). Money is shown in millions
/// of the SST currency and in the reporting currency.</summary>
internal sealed partial class SstCalculation
{
    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly CancellationToken _ct;
    private readonly SstCalculationPackage _out = new();
    private readonly SstInputs _inputs;
    private readonly CanadaFactorBook _book;
    private readonly Dictionary<string, SstAssetLineInput> _assetLines;
    private readonly Dictionary<string, SstLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, SstOtherLiabilityLineInput> _otherLines;
    private readonly Dictionary<string, SstTradeLineInput> _tradeLines;
    /// <summary>
    /// Starts empty and is replaced by SstCalibration.Build in Run, so anything written to it
    /// before that call is lost.
    /// </summary>
    private MimeNo.Engine.Switzerland.Toolkit.SstModelInput _model = new();
    /// <summary>
    /// The currency defaults here are overwritten by ResolveSettings before any amount is
    /// converted.
    /// </summary>
    private string _sst = "CHF";
    private string _rep = "CHF";
    /// <summary>
    /// Reporting-currency units per unit of the SST currency, set in ResolveFx; it stays 1 until
    /// then, so Mio and Rep only divide or multiply by 1e6 before that step.
    /// </summary>
    private double _repPerSst = 1;
    private string _branch = "Non-life";
    private int _simulations;
    private int _seed;
    /// <summary>The simulation count (ScenarioSimulations) for scenario and projection runs, which keep the
    /// opening calculation's seed. Null for the opening calculation itself, which uses the settings' count.</summary>
    private readonly int? _simulationOverride;
    /// <summary>
    /// Curves per currency with indexes 0 to 50, filled by ResolveCurves; index 0 repeats year 1.
    /// </summary>
    private readonly Dictionary<string, double[]> _annual = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double[]> _continuous = new(StringComparer.Ordinal);
    /// <summary>
    /// CHF is seeded at 1 so that the loop in ResolveFx, which skips CHF, still leaves every
    /// catalog currency with a rate.
    /// </summary>
    private readonly Dictionary<string, double> _fxToChf =
        new(StringComparer.Ordinal) { ["CHF"] = 1.0 };
    private readonly List<LiabilityProfile> _liabilities = [];
    private readonly Dictionary<(string Business, string Currency), double[]> _liabilityCf = [];
    private readonly Dictionary<(string Currency, int Year), List<(Position Position, double Weight)>> _liabilityMembers = [];
    /// <summary>
    /// Filled by BuildCredit with one rating class per counterparty id.
    /// </summary>
    private readonly Dictionary<string, int> _counterpartyClass = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _beTilde = new(StringComparer.Ordinal);
    private MimeNo.Engine.Switzerland.Toolkit.SstRunResult? _result;
    private double _provisionsNet;
    private double _provisionsCeded;
    private double _unitLinked;
    private double _sharedProvisions;
    private readonly double[] _healthMvmProfile = new double[50];
    private readonly double[] _nonLifeMvmProfile = new double[50];
    private string _nonLifeMvmNote = string.Empty;
    private SstNonLifeModel? _nonLife;
    private (double[] Loss, Dictionary<string, double[]> ByNode)? _nonLifeSimulation;
    private double _nonLifeExpectedResult;
    private double _healthExpectedResult;
    private double _mvmNonLife;
    private double _mvmHealth;
    private double _nonLifeCreditRisk;
    private bool _nonLifeLongTail;
    private readonly List<Position> _positions = [];
    private readonly Dictionary<string, Position> _positionByOwner = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Asset, string Component), FixedIncomeRow> _fiRows = [];
    private readonly List<(SstRow Row, Position Position)> _assetRows = [];
    private readonly List<(SstRow Row, Position Position)> _fxForwardRows = [];
    private double _participationValue;
    private double _reinsuranceAssetRows;
    private readonly Dictionary<string, double> _delta = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _gamma = new(StringComparer.Ordinal);
    private double _assetsTotal;
    private double _derivativeLiabilities;
    /// <summary>
    /// One-factor credit positions added by Credit and read by BuildCredit.
    /// </summary>
    private readonly List<MertonPosition> _merton = [];
    /// <summary>
    /// Basel exposures in millions of the SST currency, added by Credit, Commitment and
    /// BuildCredit.
    /// </summary>
    private readonly List<BaselPosition> _basel = [];
    private double _nhmrFactor;
    private readonly Dictionary<string, SstAssetResult> _assetResults = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SstTradeResult> _tradeResults = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string tag, string name, string Currency, double Value)> _deltaRevaluation = [];
    private double _runOffDifference;
    private int _nextRow = 7;
    private readonly Dictionary<string, double> _efrExposure = new(StringComparer.Ordinal);
    private readonly Dictionary<Position, (string Currency, double[] Cf, double Value)> _cashflows = [];
    private readonly Dictionary<string, double> _otherLiabilityLines = new(StringComparer.Ordinal);
    private readonly List<(string Effect, string Name, double Amount, double Probability)> _scenarioInputs = [];
    private readonly HashSet<string> _scenarioDefaultProbability = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SstCounterpartyResult> _counterpartyResults = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _nonLifeBlockTail = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A run without SST inputs gets an empty SstInputs, so the rest of the class never has to
    /// check for null. The factor book is opened under "SST" with the tab's overrides.
    /// </summary>
    public SstCalculation(RunModel run, CalculationPackage shared, int? simulations, CancellationToken ct)
    {
        _run = run;
        _shared = shared;
        _inputs = run.Sst ?? new SstInputs();
        _book = new CanadaFactorBook("SST", _inputs.FactorOverrides);
        _simulationOverride = simulations;
        _ct = ct;
        // Each line collection is keyed by its id, so that later steps can look up the SST line
        // for an asset, liability or trade.
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _otherLines = CanadaCommon.ById(_inputs.OtherLiabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
    }

    /// <summary>
    /// Shorthand for the summary, which Run fills step by step.
    /// </summary>
    private SstSummary S => _out.Summary;

    /// <summary>
    /// An item that is not entered reads as 0.
    /// </summary>
    private double Item(string key) => _inputs.Item(key) ?? 0;

    /// <summary>
    /// Issues are only collected in the package; recording one does not stop the run.
    /// </summary>
    private void Issue(string severity, string area, string itemId, string message) =>
        _out.CoverageIssues.Add(new CanadaCoverageIssue
        {
            Severity = severity, Area = area, ItemId = itemId, Message = message
        });

    /// <summary>
    /// The order of the steps matters. ResolveFx needs the currencies from ResolveSettings, and the
    /// model is built after the curves and before WriteCurvesAndFx writes into it. BuildCredit
    /// reads the positions gathered in _merton and _basel.
    /// </summary>
    public SstCalculationPackage Run()
    {
        // The status is set to complete before the steps run.
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        // A blank entity name becomes "SST entity"; any other name is trimmed.
        S.EntityName = string.IsNullOrWhiteSpace(_inputs.Settings.EntityName)
            ? "SST entity"
            : _inputs.Settings.EntityName.Trim();
        ResolveSettings();
        ResolveFx();
        ResolveCurves();
        _model = SstCalibration.Build(_book);
        WriteCurvesAndFx();
        PrepareAssets();
        PrepareTrades();
        PrepareOtherLiabilities();
        PrepareLiabilities();
        ResolveBranch();
        ComputeDeltaTerms();
        BuildLife();
        BuildHealth();
        BuildNonLife();
        BuildCredit();
        BuildScenarios();
        BuildExpectedFinancialResult();
        BuildBalanceSheet();
        BuildMvm();
        WriteMarketTables();
        RunStandardModel();
        MapResults();
        CalculateContributions();
        Finish();
        // The factor list is taken last, so it holds every factor read from the book during the
        // run.
        _out.Factors = _book.UsedFactors();
        return _out;
    }

    private void ResolveSettings()
    {
        var settings = _inputs.Settings;
        // A missing reporting currency means CHF; codes are trimmed and upper-cased before they
        // are compared.
        _rep = (_run.ReportingCurrency ?? "CHF").Trim().ToUpperInvariant();
        var requested = (settings.SstCurrency ?? string.Empty).Trim().ToUpperInvariant();
        // A blank SstCurrency is allowed, but a code that is not an SST currency stops the
        // calculation.
        if (requested.Length > 0 && !SstItemCatalog.SstCurrencies.Contains(requested))
            throw new InvalidDataException("SstCurrency '" + requested + "' is not an SST currency (CHF, EUR, USD or GBP).");
        // Without a requested currency, the reporting currency is used if it is an SST currency,
        // and CHF otherwise. With a blank entry, reporting EUR gives EUR, while reporting JPY
        // gives CHF.
        _sst = requested.Length > 0 ? requested : SstItemCatalog.SstCurrencies.Contains(_rep) ? _rep : "CHF";
        S.SstCurrency = _sst;
        S.ReportingCurrency = _rep;
        // A scenario or projection count takes precedence over the settings' count.
        _simulations = _simulationOverride ?? settings.Simulations;
        if (!SstRunOptions.IsValidCount(_simulations))
        {
            // The count is rounded to the nearest hundred and clamped. For example, 123,456 gives
            // 123,500, and 450 gives Math.Round(4.5) = 4 (rounding to even), so 400, which is then
            // raised to 1,000.
            var used = Math.Clamp((int)Math.Round(_simulations / 100d) * 100, 1000, 10000000);
            Issue("Warning", "Settings", string.Empty,
                $"The simulation count {_simulations:N0} is not between 1,000 and 10,000,000 and a multiple of 100: {used:N0} is used.");
            _simulations = used;
        }
        // A negative seed is taken as 0.
        _seed = Math.Max(0, settings.Seed);
        S.Simulations = _simulations;
        S.Seed = _seed;
        // The number of worst outcomes in the 1% tail, which the expected shortfall rests on.
        S.TailCount = SstNumerics.TailCount(_simulations, 0.01);
        // The recommendation note is given only for the opening calculation, not for a run with an
        // override count.
        if (_simulations < 1000000 && _simulationOverride is null)
            Issue("Information", "Settings", string.Empty,
                $"{_simulations:N0} simulations (FINMA recommends 1,000,000; the expected shortfall rests on the {S.TailCount:N0} worst outcomes and changes slightly with the seed).");
        if (_simulationOverride is not null)
            Issue("Information", "Settings", string.Empty,
                $"Scenario or projection run with {_simulations:N0} simulations (ScenarioSimulations) and the same seed as the opening calculation.");
        // Only the date part is compared, so a time of day on the valuation date does not trigger
        // the note.
        if (_run.ValuationDate.Date != SstFactors.CalibrationDate)
            Issue("Information", "Calibration", string.Empty,
                $"The built-in SST 2026 calibration is at 31 December 2025 (curves, FX, volatilities); the valuation date is {_run.ValuationDate:dd MMMM yyyy}. Supply SST RiskFree curves (RegimeCurves) and override the factors where a later calibration applies.");
    }

    /// <summary>Reporting-currency units per unit of the given currency: the run's rate, else the built-in
    /// FINMA rates where both currencies are template currencies.</summary>
    private double RepPer(string currency)
    {
        // A blank code or the reporting currency itself has rate 1, without a lookup.
        var code = (currency ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length == 0 || code == _rep)
            return 1;
        try
        {
            // The run's own rate comes first. A non-finite or non-positive rate, or one of the
            // listed lookup exceptions, falls through to the built-in rates.
            var rate = FxConverter.Rate(_run, code, _rep);
            if (double.IsFinite(rate) && rate > 0)
                return rate;
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            // falls back to the built-in rates below
        }
        // A cross rate through CHF. With the code EUR and reporting USD, the result is EUR/CHF
        // divided by USD/CHF.
        if (SstItemCatalog.Currencies.Contains(code) && SstItemCatalog.Currencies.Contains(_rep))
            return SstCalibration.BuiltInFxToChf(code) / SstCalibration.BuiltInFxToChf(_rep);
        // With no usable run rate and a currency outside the catalog, the calculation stops.
        throw new InvalidDataException($"No exchange rate from {code} to the reporting currency {_rep} (FxRates).");
    }

    /// <summary>
    /// Reporting amount to millions of the SST currency. With _repPerSst = 1.1, an amount of
    /// 2,200,000 gives 2.
    /// </summary>
    private double Mio(double reportingAmount) => reportingAmount / _repPerSst / 1e6;

    // + 0 turns a negative zero into zero
    private double Rep(double mio) => mio * 1e6 * _repPerSst + 0d;

    /// <summary>
    /// Like Mio, but into millions of the row's own currency, through RepPer of that currency.
    /// </summary>
    private double MioIn(string rowCurrency, double reportingAmount) =>
        reportingAmount / RepPer(rowCurrency) / 1e6;

    private void ResolveFx()
    {
        // Needs _sst and _rep from ResolveSettings; throws if the SST currency has no rate.
        _repPerSst = RepPer(_sst);
        S.FxSstToReporting = _repPerSst;
        var runRates = new Dictionary<string, double>(StringComparer.Ordinal);
        // Each non-CHF currency's CHF rate is derived from the run as reporting-per-currency
        // divided by reporting-per-CHF. With reporting EUR, 0.9 EUR per USD and 1.07 EUR per CHF
        // give about 0.841 CHF per USD.
        foreach (var currency in SstItemCatalog.Currencies.Where(c => c != "CHF"))
        {
            try
            {
                var rate = RepPer(currency) / RepPer("CHF");
                if (double.IsFinite(rate) && rate > 0)
                    runRates[currency] = rate;
            }
            catch (InvalidDataException)
            {
                // the currency then keeps FINMA's rate
            }
        }
        // The run's rates replace FINMA's only when four were found. Otherwise every currency
        // takes the book value, which defaults to FINMA's rate and can be overridden.
        var fromRun = runRates.Count == 4;
        foreach (var currency in SstItemCatalog.Currencies.Where(c => c != "CHF"))
        {
            var finma = SstCalibration.BuiltInFxToChf(currency);
            _fxToChf[currency] = fromRun
                ? runRates[currency]
                : _book.Get("Market.Fx." + currency + "CHF", finma,
                    "FINMA SST Template 2026 (31.01.2026), Market Initial Values B7:D10 (FX at 31.12.2025, FINMA, Technische Beschreibung SST-Standardmodell Marktrisiko (31.10.2025) p.10)").Value;
            // The deviation note is raised only at the calibration date, where FINMA's rate is the
            // right comparison.
            if (fromRun && Math.Abs(runRates[currency] / finma - 1) > 0.01 &&
                _run.ValuationDate.Date == SstFactors.CalibrationDate)
                Issue("Information", "FX", currency,
                    $"The run's {currency}/CHF rate {runRates[currency]:0.#####} differs from FINMA's {finma:0.#####} at 31 December 2025 by more than 1%.");
        }
        // The stated source follows the same all-or-nothing choice as the rates.
        S.FxSource = fromRun
            ? "The run's FX rates (FxRates) for the template currencies, consistent with the shared valuation — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab"
            : "FINMA FX at 31 December 2025 (the run lacks a rate of a template currency to CHF)";
    }

    private void ResolveCurves()
    {
        var curves = new RegimeCurveSet(_run.RegimeCurves);
        var sources = new List<string>();
        foreach (var currency in SstItemCatalog.Currencies)
        {
            // Index t holds maturity t years, for t from 1 to 50.
            var annual = new double[51];
            var continuous = new double[51];
            var curve = curves.Curve("SST", currency, "RiskFree");
            for (var t = 1; t <= 50; t++)
            {
                // A supplied curve gives annual rates, stored as ln(1 + r). Without one, the
                // built-in continuous rate is stored and its annual rate is e^c − 1, so the two
                // arrays always agree.
                if (curve is not null)
                {
                    annual[t] = curve(t);
                    continuous[t] = Math.Log(1 + annual[t]);
                }
                else
                {
                    continuous[t] = SstCalibration.BuiltInContinuousRate(currency, t);
                    annual[t] = Math.Exp(continuous[t]) - 1;
                }
            }
            // Maturity 0 repeats year 1, so lookups below one year stay flat.
            annual[0] = annual[1];
            continuous[0] = continuous[1];
            _annual[currency] = annual;
            _continuous[currency] = continuous;
            sources.Add(curve is not null
                ? currency + " SST RiskFree curve (RegimeCurves)"
                : currency + " FINMA 31.12.2025" + (currency == "JPY" ? " (= USD)" : string.Empty));
        }
        S.CurveSource = "Risk-free curves: " + string.Join("; ", sources) +
            " (annual rates; the model uses ln(1 + r), SST-Bilanz §3).";
    }

    /// <summary>The annual risk-free rate at maturity t, linear between whole years and flat outside 1–50.</summary>
    private double AnnualRate(string rowCurrency, double t)
    {
        // Only currencies filled by ResolveCurves are in _annual; any other code throws at this
        // dictionary lookup.
        var rates = _annual[rowCurrency];
        if (t <= 1)
            return rates[1];
        if (t >= 50)
            return rates[50];
        // For example, t = 2.5 gives rates[2] + 0.5 × (rates[3] − rates[2]).
        var lower = (int)Math.Floor(t);
        var fraction = t - lower;
        return rates[lower] + fraction * (rates[lower + 1] - rates[lower]);
    }

    /// <summary>
    /// Annual compounding, (1 + r)^−t; a rate of 2% at t = 2.5 gives 1.02^−2.5, about 0.952.
    /// Maturities at or before 0 are not discounted.
    /// </summary>
    private double Df(string rowCurrency, double t) =>
        t <= 0 ? 1 : Math.Pow(1 + AnnualRate(rowCurrency, t), -t);

    private void Credit(Position p, SstAssetResult row, AssetInput asset, AssetResult result, SstAssetProfile profile)
    {
        // Only "One-factor" and "Basel" are handled; any other credit model adds nothing here.
        if (profile.CreditModel == "One-factor")
        {
            if (asset.IsFund)
                return; // funds have no counterparty
            // Kreditrisiko §2.6: the one-factor model — the position is exposed to its counterparty's class.
            Commitment(p, row, asset, SstFactors.CorporateRiskWeight(_book, profile.RatingClass), false,
                "A.6.1", $"the corporate weight of class {profile.RatingClass}");
            // The drawn exposure is in millions of the row currency. Commitment runs before this
            // check, so an undrawn part is still counted when the drawn value is zero or negative.
            var exposure = MioIn(profile.RowCurrency, result.BaseValue);
            if (exposure <= 0)
                return;
            // Migration needs the position's cash flows with at least one positive year. Without
            // them, migration is switched off and only default risk remains, with a note.
            var cf = _cashflows.TryGetValue(p, out var cash) ? cash.Cf : null;
            var migration = profile.Migration && cf is not null &&
                cf.Any(x => x > 0);
            if (profile.Migration && !migration)
                Note(row, "One-factor model: default risk only (no cash flows for the migration).");
            _merton.Add(new MertonPosition
            {
                Position = p, Counterparty = profile.CounterpartyId, ExposureClass = profile.RatingClass,
                PositionClass = profile.PositionClass, Migration = migration, Currency = profile.RowCurrency,
                MarketValue = exposure, Cf = cf ?? new double[51]
            });
            return;
        }
        if (profile.CreditModel == "Basel")
        {
            // Kreditrisiko §2.4/§2.5: mortgages go into the target capital at 8% of their risk-weighted
            // exposure; all other Basel-portfolio positions into the Basel remainder.
            var exposure = Math.Max(0, Mio(result.BaseValue));
            if (exposure <= 0 && LoanCommitments.Undrawn(_run, asset) <= 0)
                return;
            double rw;
            string rwSource;
            bool mortgage;
            // The risk weight is chosen in this order: an entered SST_RiskWeight, then a mortgage
            // class with its loan-to-value band, then the corporate weight for a securitisation
            // tranche, then the other-assets weight.
            if (profile.RiskWeight is double given)
            {
                rw = given;
                rwSource = "SST_RiskWeight";
                mortgage = profile.MortgageClass.Length > 0;
            }
            else if (profile.MortgageClass.Length > 0)
            {
                // A missing loan-to-value is passed as NaN; the note then says the highest band
                // applies.
                var (weight, bucket) = SstFactors.MortgageRiskWeight(_book, profile.MortgageClass,
                    profile.LoanToValue ?? double.NaN);
                rw = weight;
                rwSource = profile.MortgageClass + ", " + bucket +
                    (double.IsNaN(profile.LoanToValue ?? double.NaN)
                        ? " (no loan-to-value: the highest band — enter SST_LoanToValue or LoanCollateralValue)"
                        : $" (LTV {profile.LoanToValue!.Value:P0})");
                mortgage = true;
            }
            else if ((asset.AssetClass ?? string.Empty).Equals("Securitisation tranche", StringComparison.OrdinalIgnoreCase))
            {
                rw = SstFactors.CorporateRiskWeight(_book, profile.RatingClass);
                rwSource = $"A.9.1 at the corporate weight of class {profile.RatingClass} — " +
                    "Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab";
                mortgage = false;
            }
            else
            {
                rw = SstFactors.OtherAssetRiskWeight(_book);
                rwSource = "B.6.6 other positions";
                mortgage = false;
            }
            if (exposure > 0)
            {
                // Stored in reporting units (BaseValue times weight), unlike the Basel entry,
                // which is in millions of the SST currency.
                row.RiskWeightedExposure = result.BaseValue * rw;
                _basel.Add(new BaselPosition(p, "Asset " + asset.Id, mortgage ? profile.MortgageClass : "B.6.6", exposure, rw, mortgage, rwSource));
            }
            // A commitment takes the loan's own weight and class, whether it is a mortgage or not.
            Commitment(p, row, asset, rw, mortgage, mortgage ? profile.MortgageClass : "B.6.6",
                "the loan's weight (" + rwSource + ")");
            Note(row, $"Basel III: risk weight {rw:P0} ({rwSource}); 8% of the risk-weighted exposure" +
                $"{(mortgage ? " added to the target capital (mortgages, Kreditrisiko §2.4)" : " in the Basel remainder (Kreditrisiko §2.5)")}.");
        }
    }

    /// <summary>The undrawn part of a loan commitment, converted to a credit equivalent by the conversion factor
    /// of Annex 1a (Kreditrisiko §2.7.3.2) and added to the Basel exposures at the given risk weight.</summary>
    private void Commitment(Position p, SstAssetResult row, AssetInput asset, double rw, bool mortgage,
        string positionClass, string weight)
    {
        // Zero or negative undrawn amounts add nothing.
        var undrawn = LoanCommitments.Undrawn(_run, asset);
        if (undrawn <= 0)
            return;
        // The conversion factor depends on whether the commitment can be cancelled without
        // conditions.
        var factor = SstFactors.CommitmentConversion(_book, asset.LoanCommitmentCancellable);
        // The undrawn amount is converted to reporting units, then scaled by the factor. A factor
        // of 0 leaves no exposure, only a note.
        var equivalent = undrawn * FxConverter.Rate(_run, asset.Currency, _run.ReportingCurrency) * factor;
        if (equivalent <= 0)
        {
            Note(row, $"Undrawn commitment: conversion factor {factor * 100:0.##}%, no exposure.");
            return;
        }
        row.CommitmentCreditEquivalent = equivalent;
        row.CommitmentRiskWeightedExposure = equivalent * rw;
        // The Basel list keeps the equivalent in millions of the SST currency; the row keeps
        // reporting units.
        _basel.Add(new BaselPosition(p, "Commitment " + asset.Id, positionClass, Mio(equivalent), rw, mortgage, "Undrawn commitment"));
        // Formatted with the invariant culture, so the note reads the same under any system
        // locale.
        Note(row, string.Create(CultureInfo.InvariantCulture,
            $"Undrawn commitment {undrawn:N0}: conversion factor {factor * 100:0.##}%" +
            $"{(asset.LoanCommitmentCancellable ? " (unconditionally cancellable)" : string.Empty)}" +
            $" (Kreditrisiko §2.7.3.2, Annex 1a ERV), credit equivalent {equivalent:N0} at {weight}, " +
            $"risk weight {rw * 100:0.##}%."));
    }

    /// <summary>The credit-risk inputs: the rating class per counterparty, the one-factor portfolio
    /// ("portfolioCreditRisk", 50 yearly cash flows per position), the LGDs of the classes in use and the Basel
    /// exposures (mortgages and the total).</summary>
    private void BuildCredit()
    {
        foreach (var group in _merton.GroupBy(x => x.Counterparty, StringComparer.Ordinal))
        {
            // One rating class per counterparty from its exposures' values and classes; class 4 where none
            // is derived.
            var combined = group.Select(x => (Value: x.MarketValue * ModelFx(x.Currency, _sst), x.ExposureClass)).ToList();
            var derived = SstItemCatalog.CounterpartyClass(combined);
            // A derived class of zero or less falls back to class 4.
            _counterpartyClass[group.Key] = derived > 0 ? derived : 4;
        }
        var lgdList = _model.Table("mappingLGD");
        var used = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<SstRow>();
        // Rows are numbered from 7, and m.Row keeps each position's row so results can be traced
        // back to it.
        var r = 7;
        foreach (var m in _merton)
        {
            // A position class that the LGD mapping does not carry is read with the A.6.1 LGD.
            var lgdClass = lgdList.Any(x => x.Text("class") == m.PositionClass) ? m.PositionClass : "A.6.1";
            used.Add(lgdClass);
            m.Row = r;
            var row = new SstRow { RowNumber = r++ };
            row["positionId"] = m.Position.OwnerId;
            row["includeInCreditRisk"] = "Yes";
            row["counterpartyId"] = m.Counterparty;
            row["rating"] = (double)_counterpartyClass[m.Counterparty];
            row["basel"] = lgdClass;
            row["migration"] = m.Migration;
            row["currency"] = m.Currency;
            row["marketValue"] = m.MarketValue;
            // The yearly cash flows Y1-Y50, zero without migration.
            for (var k = 1; k <= 50; k++)
                row["Y" + k.ToString(CultureInfo.InvariantCulture)] = m.Migration ? Math.Max(0, m.Cf[k]) : 0;
            rows.Add(row);
        }
        // LGDs are set only for the classes in use; the table's current value is passed to
        // SstFactors.Lgd, and a missing one is passed as NaN.
        foreach (var d in lgdList.Where(x => used.Contains(x.Text("class"))))
            d["LGD"] = SstFactors.Lgd(_book, d.Text("class"), d.Num("LGD", double.NaN));
        _model.Objects["portfolioCreditRisk"] = rows;
        foreach (var basel in _inputs.BaselExposures)
        {
            // Entered Basel exposures: a B.3 class counts as a mortgage; without a risk weight the
            // other-assets weight applies.
            var amount = Math.Max(0, Mio(basel.Exposure ?? 0));
            if (amount <= 0)
                continue;
            var posClass = (basel.PositionClass ?? string.Empty).Trim();
            var mortgage = posClass.StartsWith("B.3", StringComparison.OrdinalIgnoreCase);
            // A missing or negative risk weight takes the other-assets weight.
            var weight = basel.RiskWeight is { } rw && rw >= 0 ? rw : SstFactors.OtherAssetRiskWeight(_book);
            _basel.Add(new BaselPosition(null, string.IsNullOrWhiteSpace(basel.Description) ? posClass : basel.Description.Trim(), posClass, amount, weight, mortgage, "SST tab, Basel exposures"));
        }
        // Exposure times risk weight, summed over mortgages alone and over every entry. For
        // example, a mortgage of 10 at 35% and another position of 5 at 100% give 3.5 and 8.5.
        var hypo = _basel.Where(x => x.Mortgage).Sum(x => x.Exposure * x.RiskWeight);
        var total = _basel.Sum(x => x.Exposure * x.RiskWeight);
        _model.Objects["creditRiskHypoExposure"] = hypo;
        _model.Objects["creditRiskTotalExposure"] = total;
        _model.Objects["creditRiskRetroExposure"] = 0d;
        // The note appears only when both lists are empty.
        if (_merton.Count == 0 && _basel.Count == 0)
            Issue("Information", "Credit risk", string.Empty, "No credit exposures: the credit risk is zero.");
    }
}
