/*
 * Builds the non-life part of an SST calculation and prepares the asset positions of the market
 * model. BuildNonLife first merges per-line data from the liability blocks and the SST tab's
 * Non-life lines. It then builds an SstNonLifeModel on that data and selects a non-life mode,
 * which it records in _model.Objects and S. From the model it derives the prior-year and
 * current-year risk, the ceded credit risk, the market value margin and one result row per line.
 * PrepareAssets classifies each shared asset, opens a Position for it and routes it by treatment.
 * The helpers below fill per-position and book-wide totals in step: pooled fixed-income rows,
 * asset-price rows and delta/gamma exposures.
 */
using System.IO;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    /// <summary>The non-life layer: the per-line data from the non-life provision blocks and the
    /// SST tab's Non-life lines, the non-life model built on them, and the non-life mode the model
    /// input reports, with the market value margin and the per-line results.</summary>
    private void BuildNonLife()
    {
        // Non-life provision blocks: undiscounted claims per line, premium provisions apart, and the
        // paid pattern of the rest.
        var gross = SstItemCatalog.NormalizeNonLifeBasis(_inputs.Settings.NonLifeBasis) == "Gross";
        // Per-line data keyed by line code. The lookup below receives this dictionary, and every
        // line's data in this method is fetched through its DataFor.
        var itemLines = new Dictionary<string, SstNonLifeLineData>(StringComparer.Ordinal);
        // Per-code sums of the yearly undiscounted flows over 50 years. Only blocks that are not
        // premium provisions contribute.
        var itemPattern = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // Per-code undiscounted claims of the premium provisions. They are kept apart from
        // reserves and only serve as a current-year fallback further down.
        var itemPremiumProv = new Dictionary<string, double>(StringComparer.Ordinal);
        // The lines by their code, each with the calibrated current-year and unexpired-risk patterns.
        var lookup = new NonLifeLineLookup { lines = itemLines, calculation = this };
        SstNonLifeLineData LineData(string line) => lookup.DataFor(line);
        foreach (var item in _liabilities.Where(x => x.Business == "Non-life"))
        {
            var data = LineData(item.Row.Line);
            var paid = gross ? item.NominalGross! : item.NominalNet!;
            // Sums the positive entries from index 1 on, skipping index 0. For example, flows [5,
            // 3, -1, 2] give 3 + 2 = 5.
            double best = paid.Skip(1).Where(v => v > 0d).Sum();
            if (SstClassifier.IsPremiumProvision(item.Input))
            {
                // Premium provisions add neither to the prior-year reserves nor to the paid
                // pattern.
                itemPremiumProv[data.Code] = itemPremiumProv.GetValueOrDefault(data.Code) + best;
                continue;
            }
            data.PyReserves += best;
            if (!itemPattern.TryGetValue(data.Code, out var acc))
                itemPattern[data.Code] = acc = new double[50];
            // Each year's flow is floored at zero before accumulating. This reads indices 1 to 50,
            // so the flow array needs at least 51 entries.
            for (int k = 1; k <= 50; k++) acc[k - 1] += Math.Max(0d, paid[k]);
        }
        foreach (var li in _inputs.NonLifeLines)
        {
            var line = SstItemCatalog.NormalizeNonLifeLine(li.Line);
            if (line.Length == 0) continue;
            var data = LineData(line);
            // Reserves from the tab, when given, replace the sum built from the blocks.
            if (li.PyReserves is { } py) data.PyReserves = Mio(py);
            // The coefficients of variation are copied as given, null included, with no check
            // against the block data.
            data.PyRandomCov = li.PyRandomCov;
            data.PyParameterCovOwn = li.PyParameterCov;
            if (li.ExpectedNormalLosses is { } cy) data.CyLosses = Mio(cy);
            data.ClaimCount = li.ClaimCount;
            // A threshold is accepted only within 1e-9 of one of SstFactors.Thresholds. A missing
            // threshold silently becomes 1, and a listed-out value such as 0.75 becomes 1 with the
            // warning below.
            data.Threshold = li.Threshold is { } t && SstFactors.Thresholds.Any(x => Math.Abs(x - t) < 1e-9)
                ? t : 1d;
            if (li.Threshold is { } bad && !SstFactors.Thresholds.Any(x => Math.Abs(x - bad) < 1e-9))
                Issue("Warning", "Non-life", line,
                    $"{line}: the large-loss threshold must be 0.5, 1, 2 or 5 (Mio. CHF); 1 is used.");
            data.CyParameterCovOwn = li.CyParameterCov;
            data.SingleClaimCovOwn = li.SingleClaimCov;
            if (li.UrrLosses is { } urr) data.UrrLosses = Mio(urr);
            data.LargeFrequencyOwn = li.LargeLossFrequency;
            data.LargeAlphaOwn = li.LargeLossAlpha;
            if (li.LargeLossCap is { } cap) data.LargeCap = Mio(cap);
            // A missing ceded share counts as 0, and any value is held in [0, 1], so 1.3 becomes
            // 1.
            data.LargeCededShare = Math.Clamp(li.LargeLossCededShare ?? 0d, 0d, 1d);
            if (li.WrittenPremium is { } wp) data.WrittenPremium = Mio(wp);
            if (li.EarnedPremium is { } ep) data.EarnedPremium = Mio(ep);
            if (li.Expenses is { } ex) data.Expenses = Mio(ex);
            if (li.OtherResult is { } oth) data.OtherResult = Mio(oth);
            // Every tab line sets its source here, so the default further down applies only to
            // lines known from the blocks alone.
            data.Source = "SST tab, Non-life lines";
        }
        foreach (var data in itemLines.Values)
        {
            // Normalises the block pattern to sum to one. For example, [2, 6, 2] with a total of
            // 10 becomes [0.2, 0.6, 0.2].
            if (itemPattern.TryGetValue(data.Code, out var pattern) && pattern.Sum() > 0d)
            {
                var total = pattern.Sum();
                data.PyPattern = pattern.Select(x => x / total).ToArray();
            }
            else if (data.PyReserves > 0d)
            {
                // When there is no usable block pattern but there are reserves, for instance from
                // the tab only, a run-off pattern is derived from the calibrated accident-year
                // pattern.
                data.PyPattern = SteadyStateReservePattern(SstCalibration.NonLifePattern(data.Code));
            }
            // a line with no separate current-year best estimate defaults to its premium provision's
            // undiscounted claims (the closest actuarial proxy for one accident year's normal losses)
            if (data.CyLosses <= 0d && itemPremiumProv.TryGetValue(data.Code, out var premiumClaims)
                && premiumClaims > 0d)
            {
                // The fallback applies only when the current-year losses are not positive and the
                // line has positive premium-provision claims.
                data.CyLosses = premiumClaims;
                Issue("Information", "Non-life", data.Name,
                    $"{data.Name}: no ExpectedNormalLosses on the Non-life lines section; the premium " +
                    $"provision's undiscounted claims ({Rep(premiumClaims):N0}) stand in for the " +
                    $"current-year normal losses — Model assumption — a reading of the standard model " +
                    $"or a choice it leaves to the insurer; override on the SST tab.");
            }
            if (data.Source.Length == 0) data.Source = "The non-life blocks of the line";
        }
        var mode = SstItemCatalog.NormalizeNonLifeMode(_inputs.Settings.NonLifeMode);
        // Only Lognormal, Distribution and None are tested by name below. Any other name, like the
        // empty default, takes the standard-model branches.
        if (mode.Length == 0) mode = "Standard model";
        // Lines are ordered by their position in NonLifeLineCodes. A code not in that list gets
        // index -1 and sorts first.
        _nonLife = new SstNonLifeModel(_book, year => ModelDf("CHF", year),
            itemLines.Values.OrderBy(x => SstItemCatalog.NonLifeLineCodes.ToList()
                .FindIndex(c => c.Code == x.Code)).ToList(),
            ModelFx("CHF", _sst), _inputs.Settings.LargeLosses);
        foreach (var line in _nonLife.Lines)
            foreach (var note in line.Notes)
                Issue("Information", "Non-life", line.Data.Name, $"{line.Data.Name}: {note}");
        // All three keys start as empty lists so every mode leaves them present. Each branch
        // overwrites only the ones it fills.
        _model.Objects["nonlifeSimulation"] = new List<SstRow>();
        _model.Objects["nonlifeCDF"] = new List<SstRow>();
        _model.Objects["scenarioNL"] = new List<SstRow>();
        // This stays 0 unless the simulated large-loss branch runs, and it is added to the
        // current-year risk and the margin below.
        double largeEs = 0d;
        if (mode == "Lognormal")
        {
            // Annex A option 1: the lognormal parameters are the model's, taken as given (the SST tab
            // items, Non Life!G18:H18)
            if (_inputs.Item("NonLifeMu") is not { } mu || _inputs.Item("NonLifeSigma") is not { } nsigma
                || nsigma < 0d)
                throw new InvalidDataException(
                    "NonLifeMode Lognormal needs the NonLifeMu and NonLifeSigma items (σ ≥ 0).");
            // Mu and sigma come straight from the items. The model's own lognormal fit is not used
            // in this mode.
            _model.Objects["nonlifeType"] = "lognormal parameters";
            _model.Objects["nonlifeMu"] = mu;
            _model.Objects["nonlifeSigma"] = nsigma;
            S.NonLifeMode = $"Lognormal μ {mu:0.######}, σ {nsigma:0.######} (SST tab items, Non Life!G18:H18)";
            S.NonLifeMu = mu;
            S.NonLifeSigma = nsigma;
        }
        else if (mode == "Distribution")
        {
            // Annex A option 2: the distribution's (x, F(x)) points, given as supplied (Non Life!D18:E)
            var cdf = _inputs.NonLifeDistribution.OrderBy(x => x.X).ToList();
            if (cdf.Count == 0)
                throw new InvalidDataException(
                    "NonLifeMode Distribution needs the Non-life distribution section (x, F(x)).");
            var points = new List<SstRow>();
            // Point rows are numbered from 18 upward in ascending x, matching the sheet rows the
            // points stand for.
            int rowNo = 18;
            foreach (var p in cdf)
                points.Add(new SstRow { RowNumber = rowNo++, ["x"] = Mio(p.X), ["cdf"] = p.Cdf });
            _model.Objects["nonlifeType"] = "cumulative distribution function";
            _model.Objects["nonlifeCDF"] = points;
            S.NonLifeMode = $"Distribution of {cdf.Count} points (SST tab, Non-life distribution; " +
                            $"Non Life!D18:E)";
        }
        else if (mode == "None")
        {
            _model.Objects["nonlifeType"] = "no nonlife risk";
            S.NonLifeMode = "No non-life risk (NonLifeMode None)";
        }
        else if (_nonLife.HasLargeLosses)
        {
            // Annex A option 4: normal losses as a lognormal plus compound Poisson–Pareto large losses,
            // simulated (the large-loss point masses spoil the CDF, Annex A's own note)
            var sim = _nonLife.Simulate(_simulations, _seed, _ct);
            // The raw simulation is kept in a field beyond this method.
            _nonLifeSimulation = sim;
            double simMean = sim.Total.Average();
            var scenario = new double[sim.Total.Length];
            // Each scenario is its deviation from the mean with the sign flipped. With a mean of
            // 100, a total of 130 gives -30, so adverse outcomes are negative.
            for (int i = 0; i < scenario.Length; i++) scenario[i] = -(sim.Total[i] - simMean);
            _model.Objects["nonlifeType"] = "simulations";
            _model.Objects["nonlifeSimulation"] = scenario;
            // the large losses' expected shortfall about their simulated mean adds to the
            // current-year risk
            var largeTotal = new double[_simulations];
            // Adds the per-line large-loss draws scenario by scenario. Each line's array needs at
            // least _simulations entries.
            foreach (var med in sim.ByLine.Values)
                for (int i = 0; i < largeTotal.Length; i++) largeTotal[i] += med[i];
            double largeMean = largeTotal.Average();
            // Shortfall at 1% of the mean minus each draw. A draw of 50 against a mean of 20
            // enters as -30.
            largeEs = SstNumerics.ExpectedShortfall(
                largeTotal.Select(x => largeMean - x).ToArray(), _simulations, 0.01);
            S.NonLifeMode = $"Standard model: normal losses as a lognormal (μ {_nonLife.Mu:0.######}, " +
                            $"σ {_nonLife.Sigma:0.######}) plus the large losses of {sim.ByLine.Count} line(s) " +
                            $"(compound Poisson–Pareto), simulated";
        }
        else if (_nonLife.ExpectedTotal > 1e-12)
        {
            _model.Objects["nonlifeType"] = "lognormal parameters";
            _model.Objects["nonlifeMu"] = _nonLife.Mu;
            _model.Objects["nonlifeSigma"] = _nonLife.Sigma;
            S.NonLifeMode = $"Standard model: normal losses as a lognormal μ {_nonLife.Mu:0.######}, " +
                            $"σ {_nonLife.Sigma:0.######} (Schaden §3.9.2)";
        }
        else
        {
            _model.Objects["nonlifeType"] = "no nonlife risk";
            S.NonLifeMode = "No non-life business";
        }
        // the Non life sheet reports the lognormal's parameters (Non Life!G18:H18) in the standard
        // model's modes — blank for the sheet's None and Distribution modes
        if (_nonLife.ExpectedTotal > 1e-12 && mode is not ("Lognormal" or "Distribution" or "None"))
        {
            S.NonLifeMu = _nonLife.Mu;
            S.NonLifeSigma = _nonLife.Sigma;
        }
        S.NonLifeExpectedLosses = Rep(_nonLife.ExpectedTotal);
        S.NonLifeStandardDeviation = Rep(_nonLife.SdTotal);
        _model.Objects["PYrisk"] = _nonLife.PyEs;
        // The current-year risk is the normal-loss shortfall plus the large-loss shortfall, which
        // is zero outside the simulated mode.
        _model.Objects["CYrisk"] = _nonLife.CyNormalEs + largeEs;
        _nonLifeExpectedResult = _nonLife.Lines.Sum(x => x.ExpectedResult);
        // An explicit NonLifeCreditRisk item wins. Otherwise each ceded present value is charged
        // the credit risk factor at the risk weight of the reinsurer's class. For example, a ceded
        // PV of 10 at 8% and a 100% weight gives 0.8.
        _nonLifeCreditRisk = _inputs.Item("NonLifeCreditRisk") is { } nlcr
            ? Mio(nlcr)
            : _liabilities.Where(x => x.Business == "Non-life" && x.CededPv > 0)
                .Sum(lookup.CededCreditRisk);
        (_mvmNonLife, double[] mvmProf, _nonLifeMvmNote) = _nonLife.Mvm(_nonLife.PyEs,
            _nonLife.CyNormalEs + largeEs, _nonLife.UrrEs, _nonLifeCreditRisk,
            _model.Num("param_costOfCapital"));
        // An explicit MvmNonLife item replaces the computed margin, but the run-off profile still
        // comes from the computed one.
        if (_inputs.Item("MvmNonLife") is { } mvmInput)
        {
            _mvmNonLife = Mio(mvmInput);
            _nonLifeMvmNote = "SST tab, MvmNonLife (the profile of the decay method sets the NHMR run-off)";
        }
        // Copies into the existing profile array, so mvmProf must hold at least 50 entries.
        for (int k = 0; k < 50; k++) _nonLifeMvmProfile[k] = mvmProf[k];
        _nonLifeLongTail = _nonLife.LongTail(SstFactors.NhmrChiThreshold(_book));
        // the non-life best estimate: the normal losses' expectation plus the lines' discounted
        // expected large losses
        _beTilde["NonLife"] = _nonLife.ExpectedTotal
            + _nonLife.Lines.Sum(x => x.LargeMeanDiscounted);
        // Result rows are numbered from 1 in the model's line order.
        int largeNo = 0;
        foreach (var line in _nonLife.Lines)
        {
            _out.NonLifeLines.Add(new SstNonLifeLineResult
            {
                Order = ++largeNo, Line = line.Data.Name, Code = line.Data.Code,
                Threshold = line.Data.Threshold,
                PyReserves = Rep(line.Data.PyReserves), PyDiscounted = Rep(line.PyExpected),
                PyCov = line.PyCov, CyExpected = Rep(line.CyExpected), CyCov = line.CyCov,
                UrrExpected = Rep(line.UrrExpected), UrrCov = line.UrrCov,
                InflationFactor = line.PyInflation,
                StandardDeviation = Rep(Math.Sqrt(line.PySd * line.PySd + line.CySd * line.CySd
                    + line.UrrSd * line.UrrSd)),
                LargeLossFrequency = line.LargeFrequency, LargeLossAlpha = line.LargeAlpha,
                LargeLossMean = Rep(line.LargeMeanDiscounted),
                ExpectedResult = Rep(line.ExpectedResult), Source = line.Data.Source,
                Note = string.Join(" ", line.Notes)
            });
        }
    }

    /// <summary>
    /// Rating class for a liability's reinsurer.
    /// </summary>
    private int ReinsurerClass(LiabilityProfile x)
    {
        // A rating class set on the liability's own line wins when it is positive. Otherwise the
        // counterparty CQS is mapped, with -1 passed when none is given, and 0 is returned when
        // neither yields a class.
        _liabilityLines.TryGetValue(x.Input.Id, out var line);
        int own = SstItemCatalog.NormalizeRatingClass(line?.ReinsurerRatingClass);
        if (own > 0) return own;
        int mapped = SstItemCatalog.RatingClassOfCqs(x.Input.InsuranceTerms?.ReinsuranceCounterpartyCqs ?? -1);
        return mapped > 0 ? mapped : 0;
    }

    /// <summary>
    /// Turns a one-accident-year payment pattern into the run-off of a book holding up to 25
    /// accident years at once, normalised over 50 columns.
    /// </summary>
    private static double[] SteadyStateReservePattern(double[] accidentYear)
    {
        int n = accidentYear.Length;
        // outstanding totals from each development year on
        double[] prior = new double[n + 1];
        // prior[k] is the share still unpaid from development year k on, and prior[n] is 0. For
        // the pattern [0.5, 0.3, 0.2], prior is [1, 0.5, 0.2, 0].
        for (int k = n - 1; k >= 0; k--) prior[k] = prior[k + 1] + accidentYear[k];
        var fraction = new double[50];
        int limit = Math.Min(25, n);
        // For the pattern above, age 0 adds 0.3 and 0.2 to columns 1 and 2, age 1 adds 0.2 to
        // column 1, and age 2 is skipped because nothing is left. The result [0.5, 0.2] normalises
        // to about [0.714, 0.286].
        for (int na = 0; na < limit; na++)
        {
            double prev = na + 1 < prior.Length ? prior[na + 1] : 0d;
            if (prev <= 0d) continue;
            for (int k = 1; k <= 50; k++)
            {
                int age = na + k;
                // The factor prev / prior[na + 1] equals 1 here, so each column gains the
                // accident-year share paid at that age.
                if (age < n) fraction[k - 1] += prev * accidentYear[age] / prior[na + 1];
            }
        }
        double f = fraction.Sum();
        // An all-zero pattern is returned as zeros, not divided.
        return f > 0d ? fraction.Select(x => x / f).ToArray() : fraction;
    }

    /// <summary>
    /// Registers the position both in the list and in the map keyed "kind|ownerId". A repeated key
    /// replaces the map entry, while the list keeps both positions.
    /// </summary>
    private Position NewPosition(string kind, string ownerId)
    {
        var p = new Position { Kind = kind, OwnerId = ownerId };
        _positions.Add(p);
        _positionByOwner[kind + "|" + ownerId] = p;
        return p;
    }

    private void AddEfr(string efrClass, double mio)
    {
        // The classes None and Government and zero amounts are left out of the EFR exposure.
        if (efrClass is "None" or "Government" || Math.Abs(mio) <= 0d) return;
        _efrExposure[efrClass] = _efrExposure.GetValueOrDefault(efrClass) + mio;
    }

    /// <summary>Undiscounted cash flows (start year, amount) to a 50-column bucket vector: a flow
    /// between two whole years is split between the two neighbouring columns by its offset at equal
    /// present value, a flow up to year 1 goes to column 1 and one from year 50 on to column 50.</summary>
    private double[] Bucket(string rowCurrency, IEnumerable<(double Start, double Amount)> flows)
    {
        // Columns 1 to 50 are used and index 0 stays empty. A flow at start 2.25 sends three
        // quarters of its present value to column 2 and one quarter to column 3, each grossed up
        // by that column's discount factor.
        var b = new double[50 + 1];
        foreach (var (start, amount) in flows)
        {
            // Non-finite and zero flows are dropped, and a negative start is treated as 0.
            if (!double.IsFinite(start) || !double.IsFinite(amount) || amount == 0d) continue;
            double begin = Math.Max(0d, start);
            double discounted = amount * Df(rowCurrency, begin);
            if (begin <= 1d) b[1] += discounted / Df(rowCurrency, 1);
            else if (begin >= 50) b[50] += discounted / Df(rowCurrency, 50);
            else
            {
                int lo = (int)Math.Floor(begin);
                // A flow falling exactly on a whole year keeps its undiscounted amount in that
                // column.
                if (Math.Abs(begin - lo) < 1e-9) b[lo] += amount;
                else
                {
                    b[lo] += discounted * (lo + 1 - begin) / Df(rowCurrency, lo);
                    b[lo + 1] += discounted * (begin - lo) / Df(rowCurrency, lo + 1);
                }
            }
        }
        return b;
    }

    private double PresentValue(string rowCurrency, double[] cf)
    {
        double v = 0d;
        // Only columns 1 to 50 are used, discounted with ModelDf rather than the Df used in
        // Bucket.
        for (int k = 1; k <= 50; k++) v += cf[k] * ModelDf(rowCurrency, k);
        return v;
    }

    // ---- position builders ----

    private void AddFixedIncome(Position p, string rowCurrency, string spreadClass, double marketValueMio, double[] cf)
    {
        // Fixed-income rows are pooled per (currency, spread class). A new pair takes the next
        // shared row number.
        if (!_fiRows.TryGetValue((rowCurrency, spreadClass), out var row))
        {
            row = new FixedIncomeRow { Currency = rowCurrency, Class = spreadClass, Row = _nextRow++ };
            _fiRows[(rowCurrency, spreadClass)] = row;
        }
        row.MarketValue += marketValueMio;
        for (int k = 1; k <= 50; k++) row.Cf[k] += cf[k];
        // Each member keeps its own flows and market value, so the pooled row can be traced back
        // to its positions.
        row.Members.Add((p, cf, marketValueMio));
    }

    private void AddAssetPrice(Position p, string label, string rowCurrency, double valueMio)
    {
        // Each call opens its own row. The position gets the piece "AP|row" at weight 1.
        var row = new SstRow { RowNumber = _nextRow++ };
        row["label"] = label;
        row["currency"] = rowCurrency;
        row["value"] = valueMio;
        _assetRows.Add((row, p));
        p.Pieces.Add(("AP|" + row.RowNumber, 1d));
    }

    private string? FxDeltaName(string currency)
    {
        string rowCurrency = SstFactors.RowCurrency(currency);
        // Returns null when the row currency is the SST currency. Otherwise it is the row currency
        // followed by _sst, for example "EURCHF" when _sst holds "CHF".
        return rowCurrency == _sst ? null : rowCurrency + _sst;
    }

    private void AddDelta(Position p, string name, double exposureMio)
    {
        // Non-finite or zero exposures are ignored. The position's delta and the book-wide delta
        // always change together.
        if (!double.IsFinite(exposureMio) || exposureMio == 0d) return;
        p.Delta[name] = p.Delta.GetValueOrDefault(name) + exposureMio;
        _delta[name] = _delta.GetValueOrDefault(name) + exposureMio;
    }

    private void AddGamma(Position p, string name, double gammaMio)
    {
        // Gammas below 1e-12 in magnitude or non-finite are ignored. The position and the
        // book-wide total are updated together.
        if (!double.IsFinite(gammaMio) || Math.Abs(gammaMio) < 1e-12) return;
        p.Gamma[name] = p.Gamma.GetValueOrDefault(name) + gammaMio;
        _gamma[name] = _gamma.GetValueOrDefault(name) + gammaMio;
    }

    // ---- assets ----

    private void PrepareAssets()
    {
        // Asset discount adjustments are set to zero for every curve used to value fixed income
        // here.
        var sched = CanadaCommon.ById(_run.Assets, x => x.Id);
        var curves = new CurveSet(_run.Curves, false).WithAssetDiscountAdjustment((_, _) => 0d);
        // unit-linked blocks in the run: their backing assets are expected to be flagged
        bool anyLife = _run.Liabilities.Any(l => SstClassifier.Business(l,
            _liabilityLines.GetValueOrDefault(l.Id)).Item1 == "Life — unit-linked");
        foreach (var r in _shared.Assets)
        {
            _ct.ThrowIfCancellationRequested();
            // Rows with no schedule entry or flagged look-through-only are skipped entirely. They
            // add to no total and get no result row.
            if (!sched.TryGetValue(r.Id, out var src) || src.LookThroughOnly) continue;
            _assetLines.TryGetValue(src.Id, out var line);
            SstAssetProfile a = SstClassifier.Classify(_run, src, r, line, _sst);
            double val = Mio(r.BaseValue);
            // The total includes every processed asset, also those outside the market model.
            _assetsTotal += val;
            var o = new SstAssetResult
            {
                AssetId = src.Id, AssetName = src.Name, AssetClass = src.AssetClass,
                Currency = src.Currency, RowCurrency = a.RowCurrency, Treatment = a.Treatment,
                TreatmentSource = a.TreatmentSource, Label = a.Label, SpreadClass = a.SpreadClass,
                ClassSource = a.ClassSource, EfrClass = a.EfrClass, CreditModel = a.CreditModel,
                CounterpartyId = a.CounterpartyId,
                RatingClass = a.CreditModel == "None" ? null : a.RatingClass,
                RatingSource = a.RatingSource,
                PositionClass = a.CreditModel == "One-factor" ? a.PositionClass : string.Empty,
                Migration = a.CreditModel == "One-factor" ? a.Migration : null,
                MarketValue = r.BaseValue
            };
            foreach (var note in a.Notes) Note(o, note);
            _assetResults[src.Id] = o;
            _out.Assets.Add(o);
            var p = NewPosition("Asset", src.Id);
            // Assets marked as the reinsurers' share are summed separately, in addition to their
            // normal treatment.
            if (a.ReinsurersShare) _reinsuranceAssetRows += val;
            switch (a.Treatment)
            {
                case "Asset price":
                    // funds with look-through exposures pass through to their holdings
                    if (src.IsFund && r.LookThroughExposures.Count > 0)
                        LookThrough(p, o, src, r);
                    else
                    {
                        AddAssetPrice(p, a.Label, a.RowCurrency, MioIn(a.RowCurrency, r.BaseValue));
                        AddEfr(a.EfrClass, val);
                    }
                    break;
                case "Fixed income":
                    FixedIncome(p, o, src, r, a, curves);
                    break;
                case "Delta":
                    DeltaAsset(p, o, src, r, a);
                    break;
                case "Participation":
                    p.Participation += val;
                    _participationValue += val;
                    Note(o, "Immaterial participation: participation value × (exp(σZ − σ²/2) − 1), " +
                            "σ = 25%, comonotone with the market (Marktrisiko §3.2.1).");
                    break;
                case "Unit-linked backing":
                    Note(o, "Backs unit-linked liabilities: its market risk is matched by the " +
                            "unit-linked provisions (outside the market model).");
                    break;
                default:
                    Note(o, "Not in the market risk model.");
                    break;
            }
            // Credit runs for every treatment, the default branch included.
            Credit(p, o, src, r, a);
        }
        // Warns only when unit-linked blocks exist and no asset at all carries the backing
        // treatment.
        if (anyLife && !_out.Assets.Any(x => x.Treatment == "Unit-linked backing"))
            Issue("Information", "Unit-linked", string.Empty,
                  "The run has unit-linked blocks but no Assets row with SST_Treatment 'Unit-linked " +
                  "backing': their backing assets are in the market risk without the matching " +
                  "liabilities. Flag the backing assets.");
    }

    /// <summary>
    /// Appends with a separating space. Trim drops the leading space when there was no earlier
    /// note.
    /// </summary>
    private static void Note(SstAssetResult row, string text) =>
        row.CoverageNote = (row.CoverageNote + " " + text).Trim();
}
