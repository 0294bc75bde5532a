/*
 * Builds the market-risk model from the toolkit input: a covariance matrix from correlations and
 * volatilities, then instruments whose values depend on named risk factors. The constructor
 * validates the input tables, and BuildRaw turns each instrument table into flat exposure records.
 * Prepare discounts and converts those records into the reference currency, and AddInstrument maps
 * each one to factor loadings, filing it under "all" and under every standalone type its factors
 * belong to. Simulate and SimulateGamma revalue the instruments over simulated factor columns, and
 * MacroScenarios revalues them under fixed macroeconomic shocks. Validation messages are collected
 * on the input and raised in batches through ThrowIfErrors.
 */
namespace MimeNo.Engine.Switzerland.Toolkit;

public sealed class SstMarketModel
{
    private readonly SstModelInput _input;
    private readonly SstFxRates _fx;
    /// <summary>
    /// Initial interest rates keyed by currency and whole year, used for continuous discounting in
    /// Prepare.
    /// </summary>
    private readonly Dictionary<(string Currency, int Year), double> _rates;
    private readonly string _currency;
    /// <summary>
    /// The single target currency that currency risk factors are quoted against; it may differ from
    /// the reference currency _currency.
    /// </summary>
    private readonly string _target;
    /// <summary>
    /// Buckets that instruments are filed under; for each bucket, AddInstrument keeps only the
    /// loadings listed for it in marketRiskFactorsStandalones.
    /// </summary>
    public static readonly string[] StandaloneTypes = ["equity", "hedge fund", "private equity", "real estate", "currency", "interest rate", "CHF rate", "EUR rate", "GBP rate", "JPY rate", "USD rate", "spread", "other", "additional1", "additional2"];
    public static readonly string[] DiversificationTypes = ["equity", "hedge fund", "private equity", "real estate", "currency", "interest rate", "spread", "other", "additional1", "additional2", "participation"];

    /// <summary>
    /// Covariance of market factors in the order of the correlationMarket labels; every loading
    /// factor must be one of its names.
    /// </summary>
    public SstMatrix Covariance { get; }
    public string Currency => _currency;
    /// <summary>
    /// Keyed by "all" plus each standalone type. "all" holds each instrument with all its loadings,
    /// and the other keys hold separate instruments restricted to that bucket's factors.
    /// </summary>
    public Dictionary<string, List<SstInstrument>> Instruments { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Gamma instruments of the "all" bucket, kept even when gammaTerms is off so that
    /// SimulateGamma can value them on their own.
    /// </summary>
    public List<SstInstrument> GammaInstruments { get; } = [];
    /// <summary>
    /// Spread per fixed-income row number, either entered by the user or solved in Prepare.
    /// </summary>
    public Dictionary<int, double> FixedIncomeSpreads { get; } = [];

    /// <summary>
    /// Order matters here: the covariance and the target currency must exist before BuildRaw, which
    /// checks the delta mapping against Covariance and builds names from _target.
    /// </summary>
    public SstMarketModel(SstModelInput input, SstFxRates fx)
    {
        _input = input; _fx = fx; _currency = input.Text("referenceCurrency");
        var correlation = input.Matrix("correlationMarket");
        var volatility = input.Vector("marketVolatility");
        EnsureNames(correlation, volatility, "marketVolatility", input);
        // Each entry is the correlation times both volatilities; for example, correlation 0.5 with
        // volatilities 0.2 and 0.1 gives 0.5 × 0.2 × 0.1 = 0.01.
        var covariance = new double[correlation.Size, correlation.Size];
        for (var i = 0; i < correlation.Size; i++)
            for (var j = 0; j < correlation.Size; j++)
                covariance[i, j] = correlation.Values[i, j] * volatility[correlation.Names[i]] * volatility[correlation.Names[j]];
        Covariance = new SstMatrix(correlation.Names, covariance);
        // ToDictionary throws if a currency/year pair appears twice.
        _rates = input.Table("initialInterestRate").ToDictionary(r => (r.Text("currency"), (int)r.Num("time")), r => r.Num("value"));
        // Blank target entries are ignored, and the remaining distinct values must reduce to
        // exactly one; that is what makes targets[0] valid once ThrowIfErrors has passed.
        var targets = input.Table("marketRiskFactorsCurrency").Select(r => r.Text("targetCurrency")).Where(x => x.Length > 0).Distinct().ToArray();
        input.Require(targets.Length != 1, "marketRiskFactorsCurrency", "There must be exactly one target currency.");
        input.ThrowIfErrors();
        _target = targets[0];
        // For example, a EUR factor with target CHF must be named "EURCHF"; the delta remapping in
        // BuildRaw builds names the same way.
        foreach (var row in input.Table("marketRiskFactorsCurrency")) input.Require(row.Text("name") != row.Text("currency") + row.Text("targetCurrency"), "marketRiskFactorsCurrency", "Currency risk factors must be named currency + target currency.");
        var scenarioNames = input.Table("scenarioMacroEconomic").Select(r => r.Text("name")).ToArray();
        input.Require(!scenarioNames.Contains("participation"), "scenarioMacroEconomic", "The participation shock is missing.");
        // The scenario rows other than participation must list the same factors in the same order
        // as the correlation matrix, so that every covariance factor gets a shock in
        // MacroScenarios.
        input.Require(!scenarioNames.Where(x => x != "participation").SequenceEqual(correlation.Names), "scenarioMacroEconomic", "The macroeconomic risk factors must match the market correlation labels and order.");
        // Buckets are created before any instrument is added, because AddInstrument iterates over
        // these keys.
        foreach (var type in StandaloneTypes.Prepend("all")) Instruments[type] = [];
        var raw = BuildRaw();
        Prepare(raw);
        input.ThrowIfErrors();
    }

    /// <summary>
    /// Checks that a sensitivity vector lists exactly the matrix names, in the same order, and
    /// holds only finite values; on failure it raises immediately.
    /// </summary>
    public static void EnsureNames(SstMatrix matrix, Dictionary<string, double> vector, string key, SstModelInput input)
    {
        input.Require(!matrix.Names.SequenceEqual(vector.Keys), key, "The sensitivity names and order must match the correlation matrix.");
        input.Require(vector.Values.Any(v => !double.IsFinite(v)), key, "Sensitivities must be finite.");
        input.ThrowIfErrors();
    }

    /// <summary>
    /// Flattens every instrument table into Raw records, still in their own currencies and at
    /// undiscounted amounts; signs for positions, delivery legs and liabilities are applied here.
    /// Validation errors are raised at the end.
    /// </summary>
    private List<Raw> BuildRaw()
    {
        var raw = new List<Raw>();
        foreach (var row in _input.Table("instrumentAsset"))
            raw.Add(new Raw { Currency = row.Text("currency"), Label = row.Text("label"), Exposure = row.Num("value"), Row = row.RowNumber, Kind = "Equity", Keyword = "instrumentAsset" });
        foreach (var row in _input.Table("instrumentAssetForward"))
        {
            // Any position text other than "long" (case-insensitive) counts as short.
            var v = row.Text("position").Equals("long", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
            raw.Add(new Raw { Currency = row.Text("currency"), Label = row.Text("type"), Exposure = row.Num("exposure") * v, Row = row.RowNumber, Kind = "Asset forward underlying", Keyword = "instrumentAssetForward" });
            // The delivery leg pays the price at the forward time, so it becomes a timed cash flow
            // with the opposite sign to the underlying.
            raw.Add(new Raw { Currency = row.Text("currency"), Time = (int)row.Num("time"), Exposure = -row.Num("price") * v, Row = row.RowNumber, Kind = "Asset forward delivery", Keyword = "instrumentAssetForward" });
        }
        foreach (var row in _input.Table("instrumentFX_Forward"))
        {
            var v = row.Text("position").Equals("long", StringComparison.OrdinalIgnoreCase) ? 1 : -1;
            _input.Require(row.Text("foreign") == _currency, "instrumentFX_Forward", "The foreign currency must differ from the SST currency.");
            // A long FX forward with nominal 100 at rate 0.9 gives +100 in the foreign currency
            // and −90 in the reference currency, both at the forward time.
            raw.Add(new Raw { Currency = row.Text("foreign"), Time = (int)row.Num("time"), Exposure = row.Num("nominal") * v, Row = row.RowNumber, Kind = "FX forward underlying", Keyword = "instrumentFX_Forward" });
            raw.Add(new Raw { Currency = _currency, Time = (int)row.Num("time"), Exposure = -row.Num("nominal") * v * row.Num("rate"), Row = row.RowNumber, Kind = "FX forward delivery", Keyword = "instrumentFX_Forward" });
        }
        // Rows that share a row number form one bond, with one cash flow per row; Prepare takes
        // the market value and spread from the group's first row.
        foreach (var group in _input.Table("instrumentFixedIncome").GroupBy(r => r.RowNumber))
        {
            var rows = group.ToArray();
            // A bond must supply both cash flows and a market value or neither of them; negative
            // cash flows also need an explicit spread.
            var withCf = rows.Any(r => r.Num("value") != 0);
            var withMv = rows.Any(r => r.Num("marketValue") != 0);
            _input.Require(withCf != withMv, "instrumentFixedIncome", $"Row {group.Key}: the market value and the cash flows must both be zero or both be provided.");
            _input.Require(rows.Any(r => r.Num("value") < 0 && double.IsNaN(r.Num("spread"))), "instrumentFixedIncome", $"Row {group.Key}: a spread is required for negative cash flows.");
            foreach (var row in rows)
                raw.Add(new Raw { Currency = row.Text("currency"), Rating = row.Text("rating"), Time = (int)row.Num("time"), Exposure = row.Num("value"), Spread = row.Num("spread"), MarketValue = row.Num("marketValue"), Row = row.RowNumber, Kind = "Fixed income", Keyword = "instrumentFixedIncome" });
        }
        // Liability cash flows are summed per currency and year and entered as negative exposures,
        // tagged with the first contributing row number for messages.
        foreach (var group in _input.Table("instrumentLiability").GroupBy(r => (r.Text("currency"), (int)r.Num("time"))))
            raw.Add(new Raw { Currency = group.Key.Item1, Time = group.Key.Item2, Exposure = -group.Sum(r => r.Num("value")), Row = group.First().RowNumber, Kind = "Insurance liabilities", Keyword = "instrumentLiability" });
        // Currencies of the currency factors, plus the target currency.
        var currencies = _input.Table("marketRiskFactorsCurrency").Select(r => r.Text("currency")).Append(_target).Distinct().ToArray();
        var delta = _input.Table("instrumentDelta");
        var riskFactors = _input.Table("marketRiskFactorsDelta").Select(r => r.Text("name")).ToArray();
        // Delta FX names are quoted against the reference currency (for example "EURCHF" when the
        // reference currency is CHF), while the covariance factors are quoted against the target.
        var deltaFx = currencies.Where(c => c != _currency).Select(c => c + _currency).ToArray();
        // Expected covariance names: the non-FX delta factors plus one currency-versus-target
        // factor for each non-target currency. They are compared in sorted order, so their order
        // is ignored.
        var mappageNamesNach = riskFactors.Except(deltaFx).Concat(currencies.Where(c => c != _target).Select(c => c + _target)).Distinct().ToArray();
        _input.Require(mappageNamesNach.Length != Covariance.Size || !mappageNamesNach.Order(StringComparer.Ordinal).SequenceEqual(Covariance.Names.Order(StringComparer.Ordinal)), "marketRiskFactorsDelta", "The delta risk-factor mapping does not match the market covariance matrix.");
        foreach (var row in delta)
        {
            var name = row.Text("name"); var exposure = row.Num("exposure");
            // A delta to currency c against reference currency S is split using log(c/S) =
            // log(c/T) − log(S/T) for target T. The exposure goes on cT and its negative on ST,
            // and whichever term is c against itself is skipped.
            if (deltaFx.Contains(name)) {
                var currency = currencies.First(c => c + _currency == name);
                if (currency != _target && currency != _currency) raw.Add(new Raw { Name = currency + _target, Exposure = exposure, Row = row.RowNumber, Kind = "Delta terms", Keyword = "instrumentDelta" });
                if (currency != _currency && _currency != _target) raw.Add(new Raw { Name = _currency + _target, Exposure = -exposure, Row = row.RowNumber, Kind = "Delta terms", Keyword = "instrumentDelta" });
            } else {
                _input.Require(!riskFactors.Contains(name), "instrumentDelta", "Unknown delta risk factor " + name + ".");
                raw.Add(new Raw { Name = name, Exposure = exposure, Row = row.RowNumber, Kind = "Delta terms", Keyword = "instrumentDelta" });
            }
        }
        foreach (var row in _input.Table("instrumentGamma"))
        {
            var name = row.Text("name");
            // Gamma rows are not remapped the way delta rows are, so they must name a declared
            // delta factor other than a reference-currency FX name.
            _input.Require(!riskFactors.Contains(name) || deltaFx.Contains(name), "instrumentGamma", "Unknown or unsupported gamma risk factor " + name + ".");
            raw.Add(new Raw { Name = name, Exposure = row.Num("gamma"), Row = row.RowNumber, Kind = "Gamma terms", Keyword = "instrumentGamma", Quadratic = true });
        }
        // Every non-currency delta factor must appear in instrumentDelta, even with zero exposure;
        // reference-currency FX names are exempt.
        foreach (var required in riskFactors.Except(_input.Table("marketRiskFactorsCurrency").Select(r => r.Text("name"))))
            if (!deltaFx.Contains(required)) _input.Require(!delta.Any(r => r.Text("name") == required), "instrumentDelta", "Missing delta risk factor " + required + " (zero exposure is allowed).");
        _input.ThrowIfErrors();
        return raw;
    }

    /// <summary>
    /// Discounts timed records on the initial curve, converts them to the reference currency and
    /// applies fixed-income spreads, all before building instruments. Errors stop the work before
    /// any instrument is added. It is also called for MVM flows, which then add to the existing
    /// buckets.
    /// </summary>
    private void Prepare(List<Raw> raw)
    {
        // Zero exposures are dropped first, so a bond whose cash flows are all zero forms no group
        // below.
        raw = [.. raw.Where(r => r.Exposure != 0)];
        foreach (var r in raw)
        {
            if (!double.IsFinite(r.Exposure)) { _input.Require(true, r.Keyword, $"Row {r.Row}: non-finite exposure."); continue; }
            // Delta and gamma records carry no currency, so they skip discounting and conversion.
            if (r.Currency.Length == 0) continue;
            if (r.Time is { } time)
            {
                if (!_rates.TryGetValue((r.Currency, time), out var rate)) { _input.Require(true, r.Keyword, $"Row {r.Row}: no initial interest curve for {r.Currency}, year {time}."); continue; }
                // Continuous discounting: 100 at year 5 with rate 0.02 becomes 100 × e^−0.1 ≈
                // 90.48.
                r.Exposure *= Math.Exp(-time * rate);
            }
            // Market value is converted with the same factor, so the spread check below compares
            // amounts in the same currency.
            var fx = _fx.Convert(r.Currency, _currency);
            r.Exposure *= fx; r.MarketValue *= fx;
        }
        foreach (var group in raw.Where(r => r.Keyword == "instrumentFixedIncome").GroupBy(r => r.Row))
        {
            var rows = group.ToArray();
            var spread = rows[0].Spread;
            // When no spread was entered, it is solved from the first row's market value against
            // the curve-discounted cash flows and their times.
            if (double.IsNaN(spread)) spread = SstNumerics.ImpliedSpread(rows[0].MarketValue, rows.Select(r => (double)r.Time!.Value).ToArray(), rows.Select(r => r.Exposure).ToArray());
            if (!double.IsFinite(spread)) _input.Require(true, "instrumentFixedIncome", $"Row {group.Key}: cannot solve the implied spread; enter it explicitly.");
            else
            {
                // Checks the present value at the spread against the market value with a 0.01%
                // tolerance; for example, a market value of 1000 allows a gap of 0.1. A mismatch
                // only raises a warning.
                if (Math.Abs(rows.Sum(r => r.Exposure * Math.Exp(-r.Time!.Value * spread)) - rows[0].MarketValue) > Math.Abs(rows[0].MarketValue) * 0.0001)
                    _input.Warn("instrumentFixedIncome", $"Row {group.Key}: the supplied spread does not reconcile the cash-flow present value and the market value.");
                if (spread is > 0.30 or < -0.10) _input.Warn("instrumentFixedIncome", $"Row {group.Key}: the spread is outside the toolkit's warning range (-10%, 30%).");
                FixedIncomeSpreads[group.Key] = spread;
                // Exposures are discounted a second time, now by the spread, so they hold present
                // values that include credit.
                foreach (var r in rows) { r.Spread = spread; r.Exposure *= Math.Exp(-r.Time!.Value * spread); }
            }
        }
        _input.ThrowIfErrors();
        foreach (var r in raw) AddInstrument(r);
        if (raw.Count == 0) _input.Warn("instrumentAsset", "No market-risk exposure is provided.");
    }

    /// <summary>
    /// Collects the factor loadings for one record from the mapping tables, checks them against the
    /// covariance, and adds one instrument for each bucket that has loadings. Gamma records become
    /// quadratic instruments and delta records linear ones; all others are exponential in their
    /// factors.
    /// </summary>
    private void AddInstrument(Raw r)
    {
        var loads = new List<SstRiskLoading>();
        if (r.Time is { } t)
        {
            // Rate loadings: the year's projection labels select rate factors in the record's
            // currency, with scale −scale × t, the sensitivity of a discount factor e^−rt to the
            // rate.
            var projections = _input.Table("maturitiesInterestRate").Where(x => (int)x.Num("time") == t).Select(x => x.Text("projection")).ToArray();
            Add("marketRiskFactorsRate", x => x.Text("currency") == r.Currency && projections.Contains(x.Text("horizon")), x => -x.Num("scale") * t);
        }
        // Spread loadings use the same −scale × time form; only fixed-income records carry a
        // rating, and those always have a time.
        if (r.Rating.Length > 0) Add("marketRiskFactorsSpread", x => x.Text("currency") == r.Currency && x.Text("rating") == r.Rating, x => -x.Num("scale") * r.Time!.Value);
        if (r.Label.Length > 0) Add("marketRiskFactorsAsset", x => x.Text("currency") == r.Currency && x.Text("label") == r.Label, x => x.Num("scale"));
        // A foreign amount moves with its currency against the target and inversely with the
        // reference currency against the target, matching the delta split in BuildRaw.
        if (r.Currency.Length > 0 && r.Currency != _currency)
        {
            if (r.Currency != _target) Add("marketRiskFactorsCurrency", x => x.Text("currency") == r.Currency, x => x.Num("scale"));
            if (_currency != _target) Add("marketRiskFactorsCurrency", x => x.Text("currency") == _currency, x => -x.Num("scale"));
        }
        if (r.Name.Length > 0) Add("marketRiskFactorsDelta", x => x.Text("name") == r.Name, x => x.Num("scale"));
        // Every mapping that applies must match at least one factor row; otherwise the record gets
        // an error naming its kind and keys.
        void Add(string table, Func<SstRow, bool> predicate, Func<SstRow, double> scale)
        {
            var rows = _input.Table(table).Where(predicate).ToArray();
            if (rows.Length == 0) _input.Require(true, r.Keyword, $"Row {r.Row}: no risk factor for {r.Kind}, {r.Currency}, {r.Label}, {r.Rating}, year {r.Time}.");
            foreach (var x in rows) loads.Add(new SstRiskLoading(x.Text("name"), scale(x), x.Text("factorId")));
        }
        _input.ThrowIfErrors();
        foreach (var load in loads) _input.Require(!Covariance.Names.Contains(load.Factor), r.Keyword, "Risk factor " + load.Factor + " is not in the market covariance matrix.");
        _input.ThrowIfErrors();
        var membership = _input.Table("marketRiskFactorsStandalones");
        var source = new SstInstrumentSource(r.Keyword, r.Row, r.Currency, r.Time, r.Label, r.Rating, r.Name);
        // A gamma record uses only the first loading of each bucket. Its constant −s²σ² makes
        // ½·E·((s·f)² + constant) zero on average when f has variance σ².
        if (r.Quadratic)
        {
            var gt = _input.Bool("gammaTerms");
            foreach (var standalone in Instruments.Keys)
            {
                var selected = standalone == "all" ? loads.ToArray() : loads.Where(l => membership.Any(m => m.Text("factorId") == l.FactorId && m.Text("standalones") == standalone)).ToArray();
                if (selected.Length == 0) continue;
                var load = selected[0];
                var index = Array.IndexOf(Covariance.Names, load.Factor);
                var instrument = new SstInstrument(r.Exposure, false, [load], -load.Scale * load.Scale * Covariance.Values[index, index], r.Kind, source, true);
                // The "all" copy always goes to GammaInstruments, but the buckets receive gamma
                // terms only when gammaTerms is set.
                if (standalone == "all") GammaInstruments.Add(instrument);
                if (gt) Instruments[standalone].Add(instrument);
            }
            return;
        }
        foreach (var standalone in Instruments.Keys)
        {
            var selected = standalone == "all" ? loads.ToArray() : loads.Where(l => membership.Any(m => m.Text("factorId") == l.FactorId && m.Text("standalones") == standalone)).ToArray();
            if (selected.Length == 0) continue;
            // Delta records stay linear in their factor. Other records are exponential, with
            // constant −½·sᵀΣs over the selected loadings; this is the lognormal correction that
            // centres e^x − 1 at zero when x has covariance Σ.
            var exponential = r.Name.Length == 0;
            var constant = 0.0;
            if (exponential) for (var i = 0; i < selected.Length; i++) for (var j = 0; j < selected.Length; j++) constant -= 0.5 * selected[i].Scale * selected[j].Scale * Covariance.Values[Array.IndexOf(Covariance.Names, selected[i].Factor), Array.IndexOf(Covariance.Names, selected[j].Factor)];
            Instruments[standalone].Add(new SstInstrument(r.Exposure, exponential, selected, constant, r.Kind, source, false));
        }
    }

    /// <summary>
    /// Adds market-value-margin cash flows in the reference currency. They go through the same
    /// discounting and bucketing as other records, and Simulate can leave them out through
    /// excludeMvm.
    /// </summary>
    public void AddMvmCashFlows(IEnumerable<(int Time, double Exposure)> flows)
    {
        Prepare(flows.Select(f => new Raw { Currency = _currency, Time = f.Time, Exposure = f.Exposure, Kind = "MVM liability", Keyword = "MVM_CashFlows" }).ToList());
    }

    /// <summary>
    /// Values one instrument for given factor values. With centered true the stored constant is
    /// added, as Simulate also does; MacroScenarios passes false so the raw shocks are used.
    /// </summary>
    public static double Value(SstInstrument instrument, Func<string, double> factor, bool centered)
    {
        if (instrument.Exponential) {
            var exponent = centered ? instrument.Constant : 0.0;
            foreach (var load in instrument.Loadings) exponent += load.Scale * factor(load.Factor);
            return instrument.Exposure * SstNumerics.Expm1(exponent);
        }
        // Linear and gamma instruments read only their first loading.
        var l = instrument.Loadings[0];
        if (instrument.Quadratic) { var f = l.Scale * factor(l.Factor); return 0.5 * instrument.Exposure * (f * f + (centered ? instrument.Constant : 0.0)); }
        return instrument.Exposure * l.Scale * factor(l.Factor);
    }

    /// <summary>
    /// Sums, per scenario, only the gamma instruments of the "all" bucket, including the centering
    /// constant, whatever the gammaTerms setting.
    /// </summary>
    public double[] SimulateGamma(SstSimulationTable factors, CancellationToken ct)
    {
        var result = new double[factors.Count];
        foreach (var i in GammaInstruments) { ct.ThrowIfCancellationRequested(); var l = i.Loadings[0]; var col = factors[l.Factor]; for (var j = 0; j < result.Length; j++) { var v = l.Scale * col[j]; result[j] += 0.5 * i.Exposure * (v * v + i.Constant); } }
        return result;
    }

    public SstSimulationTable Simulate(SstSimulationTable factors, CancellationToken ct, bool excludeMvm = false)
    {
        var table = new SstSimulationTable(factors.Count);
        var keys = Instruments.Keys.ToArray();
        var columns = new double[keys.Length][];
        // Buckets are valued in parallel, and each writes only its own slot of columns; the table
        // is filled afterwards on one thread.
        Parallel.For(0, keys.Length, new ParallelOptions { CancellationToken = ct }, k =>
        {
            var instruments = Instruments[keys[k]].Where(x => !excludeMvm || x.Kind != "MVM liability").ToArray();
            // An empty bucket gets a one-element zero array rather than a full-length column.
            if (instruments.Length == 0) { columns[k] = new double[1]; return; }
            var column = new double[factors.Count];
            foreach (var instrument in instruments)
            {
                var loadings = instrument.Loadings.Select(l => factors[l.Factor]).ToArray();
                for (var j = 0; j < column.Length; j++)
                {
                    // Cancellation is checked once every 65,536 scenarios to keep the inner loop
                    // cheap.
                    if ((j & 0xffff) == 0) ct.ThrowIfCancellationRequested();
                    if (instrument.Exponential) { var x = instrument.Constant; for (var i = 0; i < instrument.Loadings.Length; i++) x += instrument.Loadings[i].Scale * loadings[i][j]; column[j] += instrument.Exposure * SstNumerics.Expm1(x); }
                    else if (instrument.Quadratic) { var x = instrument.Loadings[0].Scale * loadings[0][j]; column[j] += 0.5 * instrument.Exposure * (x * x + instrument.Constant); }
                    else column[j] += instrument.Exposure * instrument.Loadings[0].Scale * loadings[0][j];
                }
            }
            columns[k] = column;
        });
        for (var i = 0; i < keys.Length; i++) table[keys[i]] = columns[i];
        return table;
    }

    /// <summary>
    /// Reads one shock set per scenario column, keyed by factor name, and converts each value
    /// according to the unit in its row.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> MacroScenarioShocks()
    {
        var rows = _input.Table("scenarioMacroEconomic");
        var result = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        if (rows.Count == 0) return result;
        foreach (var column in rows[0].Keys.Where(k => k is not "name" and not "unit"))
        {
            var current = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var v = row.Num(column);
                // Basis points become decimals (50 bp → 0.005). Percentage values become log
                // changes: 0.1 → ln 1.1 ≈ 0.0953, which an exponential instrument with scale 1
                // turns back into +10% through Expm1. Values at or below −1 have no logarithm, so
                // they throw.
                if (row.Text("unit") == "bp") v /= 10000;
                else if (row.Text("unit") == "%") { if (v <= -1) throw new InvalidDataException(column + "/" + row.Text("name") + ": a percentage shock must exceed -100%."); v = Math.Log(1 + v); }
                current[row.Text("name")] = v;
            }
            result[column] = current;
        }
        return result;
    }

    /// <summary>
    /// Gives the profit and loss of each macro scenario: the participation value moved by its
    /// shock, plus every "all" instrument valued at the uncentered shocks.
    /// </summary>
    public Dictionary<string, double> MacroScenarios()
    {
        var output = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (scenario, shocks) in MacroScenarioShocks())
        {
            var result = _input.Num("participationValue") * SstNumerics.Expm1(shocks["participation"]);
            // The shocks dictionary throws if an instrument's factor has no shock; the
            // constructor's order check ties the scenario factors to the covariance names.
            foreach (var i in Instruments["all"]) result += Value(i, n => shocks[n], false);
            output[scenario] = result;
        }
        return output;
    }

    /// <summary>
    /// An intermediate record of one exposure before it is mapped to factors; Prepare rewrites
    /// Exposure, MarketValue and Spread in place.
    /// </summary>
    private sealed class Raw
    {
        public string Currency = string.Empty, Label = string.Empty, Rating = string.Empty, Name = string.Empty, Kind = string.Empty, Keyword = string.Empty;
        public int? Time;
        public double Exposure;
        /// <summary>
        /// NaN marks a spread that still has to be solved; market value is only used for
        /// fixed-income records.
        /// </summary>
        public double Spread = double.NaN, MarketValue = double.NaN;
        public int Row;
        public bool Quadratic;
        public SstInstrumentSource Source() => new(Keyword, Row, Currency, Time, Label, Rating, Name);
    }
}
