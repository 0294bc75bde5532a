/*
 * Values a liability stream under simulated rate and inflation states, in one of three settings
 * modes: discounting explicit cashflows, scaling a supplied PV by key-rate durations, or treating
 * liabilities as zero. The constructor fixes the starting PV and durations for the mode. Project
 * and ProjectConditional then walk each path and step of a model, writing liability values into
 * its arrays, and in cashflows mode also buffer needs and amounts paid.
 */
namespace MimeNo.Bratedor;

public sealed class LiabilityEngine
{
    private readonly StudyInput input;
    private readonly double baseline;
    private readonly double phi;
    private readonly double longRunInflation;
    private readonly double spread;

    public double InitialPv { get; }
    public double[] Krd { get; }
    /// <summary>
    /// Falls back to Settings.Initial when InitialPv is zero or below, as in asset_only mode, so
    /// dividing by it stays defined.
    /// </summary>
    public double Normalizer => InitialPv > 0 ? InitialPv : input.Settings.Initial;

    public LiabilityEngine(StudyInput input)
    {
        this.input = input;
        baseline = input.Settings.Number("base_inflation_annual");
        spread = input.Settings.Number("discount_spread");
        // Monthly persistence of the inflation state (state index 5): an annual reversion speed of
        // 1.2 gives phi = exp(-0.1) ≈ 0.905.
        phi = Math.Exp(-input.Settings.List("mean_reversion_annual")[5] / 12);
        longRunInflation = input.Settings.List("long_run_state")[5];

        if (input.Settings.Mode == "cashflows")
        {
            // Month 0 with CPI 1 makes the re-basing factor exactly 1, so indexed amounts start
            // unscaled.
            InitialPv = Value(input.InitialState, 1, 0);
            Krd = new double[5];
            if (InitialPv <= 0 || !double.IsFinite(InitialPv)) throw new InputException("Liability PV must be positive and finite.");
            for (var i = 0; i < 5; i++)
            {
                var up = input.InitialState; var down = input.InitialState;
                up[i] += 1.0 / 10000;
                down[i] -= 1.0 / 10000;
                Krd[i] = (Value(down, 1, 0) - Value(up, 1, 0)) / (0.0002 * InitialPv);
            }
            // Relative check with a default tolerance of 0.005: a PV of 1005 against a reported
            // 1000 gives exactly 0.005, which is not greater, so it passes.
            if (input.Settings.Optional("reported_pv") is { } reported && Math.Abs(InitialPv / reported - 1) > input.Settings.Number("pv_reconciliation_tolerance", .005))
                throw new InputException($"Liability PV {InitialPv:N2} does not reconcile with reported_pv {reported:N2}.");
        }
        else if (input.Settings.Mode == "sensitivity")
        {
            InitialPv = input.Settings.Number("liability_pv");
            Krd = input.Settings.List("liability_krds");
        }
        else
        {
            // asset_only or any unrecognised mode carries no liability.
            InitialPv = 0;
            Krd = new double[5];
        }
    }

    /// <summary>
    /// Long-run inflation level that the state reverts to, moved by the model's InflationShift when
    /// one is given.
    /// </summary>
    public double InflationLevel(EconomicModel? model) => longRunInflation + (model?.InflationShift ?? 0);

    private double ExpectedAmount(Cashflow cf, double[] state, double cpi, int month, double level)
    {
        if (!cf.Indexed) return cf.Amount;
        var elapsed = cf.Month - month;
        // Sum of expected annual inflation above baseline over the elapsed months. It is the drift
        // of the long-run level plus the current deviation state[5]-level, decaying by phi each
        // month as a geometric series. With phi 0.9 over 2 months, the deviation weight is
        // 0.9*(1-0.81)/0.1 = 1.71, that is 0.9+0.81.
        var expectedInflation = elapsed * (level - baseline) + (state[5] - level) * phi * (1 - Math.Pow(phi, elapsed)) / (1 - phi);
        // CPI divided by exp(baseline*month/12) re-bases realised prices to the baseline path, and
        // dividing the summed annual rates by 12 turns them into a log growth factor.
        return cf.Amount * cpi / Math.Exp(baseline * month / 12.0) * Math.Exp(expectedInflation / 12.0);
    }

    public double Value(double[] state, double cpi, int month) => Value(state, cpi, month, longRunInflation);

    public double Value(double[] state, double cpi, int month, double level)
    {
        double total = 0;
        // Only strictly later cashflows are valued; one due in this month is reported as a payment
        // instead.
        foreach (var cf in input.Cashflows.Where(c => c.Month > month))
        {
            var years = (cf.Month - month) / 12.0;
            var weights = Maths.Interpolation(years);
            double rate = spread;
            // Continuously compounded zero rate for this maturity: the spread plus the
            // interpolated blend of the five curve state entries.
            for (var i = 0; i < 5; i++) rate += weights[i] * state[i];
            total += ExpectedAmount(cf, state, cpi, month, level) * Math.Exp(-rate * years);
        }
        return total;
    }

    public double BufferNeed(double[] state, double cpi, int month) => BufferNeed(state, cpi, month, longRunInflation);

    public double BufferNeed(double[] state, double cpi, int month, double level)
    {
        // The window is (month, month+buffer]: at month 12 with 6 buffer months it covers
        // cashflows in months 13 to 18, and zero months gives 0.
        var buffer = input.Settings.Integer("cash_buffer_months");
        return input.Cashflows
            .Where(c => c.Month > month && c.Month <= month + buffer)
            .Sum(c => ExpectedAmount(c, state, cpi, month, level));
    }

    public double At(double[] state, double cpi, int month, double? level = null)
    {
        if (input.Settings.Mode == "asset_only") return 0;
        if (input.Settings.Mode == "cashflows") return Value(state, cpi, month, level ?? longRunInflation);

        double shapedLevel = 1;
        var anchor = input.InitialState;
        // First-order KRD proxy: a 0.01 rise at a point with duration 8 removes 0.08, leaving 0.92
        // of the PV before carry.
        for (var i = 0; i < 5; i++) shapedLevel -= Krd[i] * (state[i] - anchor[i]);
        if (shapedLevel <= 0) throw new InputException("KRD liability proxy is nonpositive under a shock.");
        return InitialPv * shapedLevel * Math.Exp(input.Settings.Number("liability_carry_annual") * month / 12.0);
    }

    public void ProjectConditional(ModelPaths model, int startMonth, CancellationToken cancellation = default)
    {
        for (var p = 0; p < model.Paths; p++)
        {
            for (var t = 0; t <= model.Horizon; t++)
            {
                cancellation.ThrowIfCancellationRequested();
                var v = model.V(p, t);
                // Step t maps to calendar month startMonth+t, which drives discounting and decides
                // which cashflows remain.
                var month = startMonth + t;
                var state = Enumerable.Range(0, 7).Select(k => model.States[model.S(p, t, k)]).ToArray();
                var level = model.InflationLevel ?? longRunInflation;
                // In asset_only mode this stores 0 and leaves Buffer untouched.
                model.Liability[v] = At(state, model.Cpi[v], month, level);
                if (input.Settings.Mode == "cashflows")
                {
                    model.Buffer[v] = BufferNeed(state, model.Cpi[v], month, level);
                    // Payments holds Horizon slots per path, one per step after the first, so step
                    // t lands in slot t-1. Indexed amounts are paid at realised CPI re-based to
                    // baseline, with no expected-inflation term.
                    if (t > 0)
                        model.Payments[p * model.Horizon + t - 1] = input.Cashflows
                            .Where(cf => cf.Month == month)
                            .Sum(cf => cf.Amount * (cf.Indexed ? model.Cpi[v] / Math.Exp(baseline * month / 12.0) : 1));
                }
            }
        }
    }

    public void Project(ScenarioSet scenarios, CancellationToken cancellation = default)
    {
        foreach (var model in scenarios.Models)
        {
            // Steps here count calendar months from 0. In asset_only mode Liability and Buffer are
            // not written, only checked below.
            var level = model.InflationLevel ?? longRunInflation;
            for (var p = 0; p < model.Paths; p++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (var month = 0; month <= model.Horizon; month++)
                {
                    var v = model.V(p, month);
                    var state = Enumerable.Range(0, 7).Select(k => model.States[model.S(p, month, k)]).ToArray();
                    if (input.Settings.Mode == "cashflows")
                    {
                        model.Liability[v] = Value(state, model.Cpi[v], month, level);
                        model.Buffer[v] = BufferNeed(state, model.Cpi[v], month, level);
                        if (month > 0)
                            model.Payments[p * model.Horizon + month - 1] = input.Cashflows
                                .Where(c => c.Month == month)
                                .Sum(c => c.Amount * (c.Indexed ? model.Cpi[v] / Math.Exp(baseline * month / 12.0) : 1));
                    }
                    else if (input.Settings.Mode == "sensitivity")
                    {
                        double shapedLevel = 1;
                        var anchor = input.InitialState;
                        for (var i = 0; i < 5; i++) shapedLevel -= Krd[i] * (state[i] - anchor[i]);
                        if (shapedLevel <= 0) throw new InputException("KRD liability proxy is nonpositive under a shock. Supply cashflows or richer stressed valuations.");
                        model.Liability[v] = InitialPv * shapedLevel * Math.Exp(input.Settings.Number("liability_carry_annual") * month / 12.0);
                    }
                    // The check also covers values this pass did not write, such as Buffer outside
                    // cashflows mode.
                    if (!double.IsFinite(model.Liability[v]) || !double.IsFinite(model.Buffer[v])) throw new InputException("Non-finite liability projection.");
                }
            }
        }
    }
}
