
/*
 * Coordinates a Solvency II risk-free curve run. Build validates the package, then builds the base
 * currency curve and feeds it through the RCS, CSSR and VA calculators in that order. It then
 * derives the notional CSSR curve, the final VA-adjusted curve and, optionally, regulatory
 * interest-rate shocks, and returns them together with every validation issue. BuildScenario
 * starts from a completed base build, shocks market inputs (and optionally LLFR inputs) for one
 * key-rate bucket, and rebuilds the curve, recomputing RCS or VA only when settings ask.
 * ShockSuppliedCurves runs the shock calculator on caller-supplied zero nodes instead of curves
 * built from package data. All three methods share the helper instances held in readonly fields.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class AlvirioCurveBuilder
{
    private readonly AlvirioCurveDataValidator _validator = new();
    private readonly RfrCurveFactory _curveFactory = new();
    private readonly RcsCalculator _rcs = new();
    private readonly CssrCalculator _cssr = new();
    private readonly VaCalculator _va = new();
    private readonly AlvirioKeyRateShocks _keyRate = new();
    private readonly InterestRateShockCalculator _interestRateShock = new();

    public AlvirioCurveBuild Build(
        AlvirioCurveData package,
        AlvirioCurveSettings settings)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(settings);

        // Validation issues are kept even when none is an error, so warnings are carried into
        // every build this method returns.
        var validationIssues = _validator.Validate(package, settings);

        // Any error-level issue stops the run before calculation; the returned build holds only
        // settings and issues, with Va and CurveParameters left unassigned.
        if (validationIssues.Any(x => x.IsError))
        {
            var invalidBuild = new AlvirioCurveBuild
            {
                Settings = settings
            };

            invalidBuild.Issues.AddRange(validationIssues);
            return invalidBuild;
        }

        try
        {
            var currencyCurve = _curveFactory.Build(
                package,
                settings,
                settings.CurveDataSetId,
                settings.Currency);

            // RCS receives a factory callback rather than a finished curve because it builds
            // curves for other data set and currency pairs itself; here the callback reads the
            // unshocked package.
            var rcsResult = _rcs.Calculate(
                package,
                settings,
                (dataSetId, currency) => _curveFactory.Build(package, settings, dataSetId, currency));

            // CSSR needs the base curve and the currency RCS, so it must follow the RCS step.
            var cssrResult = _cssr.Calculate(
                package,
                settings,
                currencyCurve.Parameters,
                currencyCurve.Curve,
                rcsResult.CurrencyRcs);

            // VA consumes both RCS figures plus the CSSR, so it runs last of the three
            // calculators.
            var vaResult = _va.Calculate(
                package,
                settings,
                rcsResult.CurrencyRcs,
                rcsResult.CountryRcs,
                cssrResult.Cssr);

            // Both adjusted curves share the base parameters and curve; this one uses the notional
            // VA from the CSSR step, the next one the VA actually applied.
            var cssrCurve = _curveFactory.BuildVaCurve(
                currencyCurve.Parameters,
                currencyCurve.Curve,
                cssrResult.NotionalVa,
                settings.MaxMaturityYears,
                "Notional CSSR curve");

            var finalVaCurve = _curveFactory.BuildVaCurve(
                currencyCurve.Parameters,
                currencyCurve.Curve,
                vaResult.AppliedVa,
                settings.MaxMaturityYears,
                "Final RFR with VA");

            InterestRateShockResult? irShocks = null;

            // When shocks are switched off, InterestRateShocks stays null in the result.
            if (settings.CalculateRegulatoryIrShocks)
            {
                irShocks = _interestRateShock.Calculate(
                    package,
                    settings,
                    currencyCurve,
                    vaResult.AppliedVa);
            }

            var build = new AlvirioCurveBuild
            {
                Settings = settings,
                CurveParameters = currencyCurve.Parameters,
                IssuerRfrCurves = rcsResult.IssuerCurves,
                BaseRfr = currencyCurve.Curve,
                CssrCurve = cssrCurve,
                FinalVaCurve = finalVaCurve,
                Cssr = cssrResult,
                Va = vaResult,
                RcsPortfolios = rcsResult.Portfolios,
                ResolvedModelBonds = rcsResult.Bonds,
                InterestRateShocks = irShocks
            };

            build.Issues.AddRange(validationIssues);
            return build;
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            || ex is ArgumentException
            || ex is ArithmeticException
            || ex is IndexOutOfRangeException)
        {
            // Only these four exception types become a CALCULATION error issue carrying the
            // message and run id; any other exception escapes to the caller.
            var errorBuild = new AlvirioCurveBuild
            {
                Settings = settings
            };

            errorBuild.Issues.AddRange(validationIssues);
            errorBuild.Issues.Add(new CurveBuildIssue(
                CurveBuildSeverity.Error,
                "CALCULATION",
                ex.Message,
                string.Empty,
                settings.RunId));

            return errorBuild;
        }
    }

    /// <summary>
    /// Produces one key-rate scenario from an earlier Build; unless a recalculation flag is set,
    /// RCS and VA come from the base build, so only the shocked curve differs.
    /// </summary>
    public AlvirioScenarioCurves BuildScenario(
    AlvirioCurveData package,
    AlvirioCurveSettings settings,
    AlvirioCurveBuild baseBuild,
    KeyRateBucketDefinition bucket,
    double shockBps,
    IReadOnlyList<KeyRateBucketDefinition>? allBuckets = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(baseBuild);
        ArgumentNullException.ThrowIfNull(bucket);

        // A Build that stopped on validation or calculation errors leaves these unset, so it is
        // rejected here.
        if (baseBuild.Va is null || baseBuild.CurveParameters is null)
            throw new InvalidOperationException("The base curve build did not complete.");

        // Without an explicit bucket list, the chosen bucket is treated as the whole bucket set.
        var definitions = allBuckets ?? [bucket];

        var shockedMarket = _keyRate.ApplyMarketShock(
            package.MarketCurves,
            settings.CurveDataSetId,
            settings.Currency,
            shockBps,
            bucket,
            definitions);

        // When LLFR shocking is off, the unshocked LLFR inputs are passed on as a copied array.
        var shockedLlfr = settings.ApplyKrdToLlfrMarketInputs
            ? _keyRate.ApplyLlfrShock(
                package.LlfrMarketInputs,
                settings.CurveDataSetId,
                settings.Currency,
                shockBps,
                bucket,
                definitions)
            : package.LlfrMarketInputs.ToArray();

        // Binds the shocked market and LLFR data; it builds the scenario curve and also serves as
        // the RCS callback, so issuer curves are rebuilt from shocked inputs too.
        CurrencyCurveResult BuildScenarioCurrency(
            string dataSetId,
            string currency)
            => _curveFactory.Build(
                package,
                settings,
                dataSetId,
                currency,
                shockedMarket,
                shockedLlfr);

        var curve = BuildScenarioCurrency(
            settings.CurveDataSetId,
            settings.Currency);

        // The default RCS is reassembled from the base build's currency and country RCS, plus its
        // stored portfolios, bonds and issuer curves.
        var rcs = new RcsCalculationResult(
            baseBuild.Va.CurrencyRcs,
            baseBuild.Va.CountryRcs,
            baseBuild.RcsPortfolios,
            baseBuild.ResolvedModelBonds,
            baseBuild.IssuerRfrCurves);

        if (settings.RecalculateRcsUnderKRD)
        {
            rcs = _rcs.Calculate(
                package,
                settings,
                BuildScenarioCurrency);
        }

        VaResult va;

        // Either flag forces CSSR and VA to be recomputed, since a new RCS changes CSSR and
        // therefore VA. With both flags off, a 1 bp bucket shock moves the curve but AppliedVa
        // stays at the base value.
        if (settings.RecalculateVAUnderKRD || settings.RecalculateRcsUnderKRD)
        {
            var cssr = _cssr.Calculate(
                package,
                settings,
                curve.Parameters,
                curve.Curve,
                rcs.CurrencyRcs);

            va = _va.Calculate(
                package,
                settings,
                rcs.CurrencyRcs,
                rcs.CountryRcs,
                cssr.Cssr);
        }
        else
        {
            va = baseBuild.Va;
        }

        // Applies the scenario's AppliedVa and is returned as FinalVaCurve; scenarios have no
        // separate notional CSSR curve.
        var cssrCurve = _curveFactory.BuildVaCurve(
            curve.Parameters,
            curve.Curve,
            va.AppliedVa,
            settings.MaxMaturityYears,
            "Scenario " + bucket.ScenarioName);

        InterestRateShockResult? irShocks = null;

        // The shocked market and LLFR inputs are passed, so regulatory shocks start from the
        // scenario state rather than the base state.
        if (settings.CalculateRegulatoryIrShocks)
        {
            irShocks = _interestRateShock.Calculate(
                package,
                settings,
                curve,
                va.AppliedVa,
                shockedMarket,
                shockedLlfr);
        }

        // Base buckets report a zero shock whatever shockBps was, even though the shock helpers
        // above still received shockBps.
        return new AlvirioScenarioCurves
        {
            ScenarioName = bucket.ScenarioName,
            ShockBps = bucket.IsBase ? 0 : shockBps,
            BaseRfr = curve.Curve,
            FinalVaCurve = cssrCurve,
            Va = va,
            InterestRateShocks = irShocks
        };
    }

    /// <summary>
    /// The same supplied nodes serve as market inputs and, when no LLFR inputs are given, as LLFR
    /// inputs too.
    /// </summary>
    public InterestRateShockResult ShockSuppliedCurves(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        IReadOnlyList<(double MaturityYears, double Rate)> basicNodes,
        double appliedVa,
        IReadOnlyList<LlfrMarketPoint>? llfrInputs = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(settings);

        // An empty node list cannot form a curve, so the method fails at once with the currency
        // named in the message.
        if (basicNodes.Count == 0)
        {
            throw new InvalidOperationException(
                $"No supplied basic risk-free curve for {settings.Currency}.");
        }

        // Each node is tagged with the run's curve data set and currency, so it has the same form
        // as package market data.
        var marketInputs = basicNodes
            .Select(n => new MarketCurvePoint(
                settings.CurveDataSetId,
                settings.Currency,
                n.MaturityYears,
                n.Rate))
            .ToList();

        // Null or empty LLFR inputs fall back to the nodes; for example, nodes at 10 and 20 years
        // become LLFR points at the same maturities and rates.
        var llfr = llfrInputs is { Count: > 0 }
            ? llfrInputs.ToList()
            : basicNodes
                .Select(n => new LlfrMarketPoint(
                    settings.CurveDataSetId,
                    settings.Currency,
                    n.MaturityYears,
                    n.Rate))
                .ToList();

        // Override mode takes parameters straight from settings, converting the discrete UFR to
        // continuous and passing 1.0 and "Run override" as the last two arguments; otherwise
        // parameters are derived from the supplied market and LLFR data.
        var resolved = settings.CurveParameterMode == CurveParameterMode.Override
            ? new ResolvedCurveParameters(
                settings.CurveDataSetId,
                settings.Currency,
                settings.FspYears,
                settings.UfrDiscrete,
                CurveMath.ToContinuous(settings.UfrDiscrete),
                settings.Alpha,
                settings.LlfrContinuous,
                settings.FirstLlfrWeight,
                1.0,
                "Run override")
            : _curveFactory.ResolveDerivedParameters(
                package,
                settings,
                settings.CurveDataSetId,
                settings.Currency,
                marketInputs,
                llfr);

        // These checks cover both parameter paths: FSP 20 with a 150-year horizon passes, while
        // FSP 0 or FSP 160 fails, and so does an alpha of zero or below.
        if (resolved.FspYears < 1 || settings.MaxMaturityYears < resolved.FspYears)
        {
            throw new InvalidOperationException(
                $"Invalid FSP/horizon for {settings.Currency} in data set '{settings.CurveDataSetId}'.");
        }

        if (resolved.Alpha <= 0)
        {
            throw new InvalidOperationException(
                $"Convergence alpha must be positive for {settings.Currency}.");
        }

        // Pairs the resolved parameters with a curve made from the raw nodes; no VA is folded in
        // here, because appliedVa goes separately to the shock calculator.
        var curve = new CurrencyCurveResult(
            resolved,
            CurveMath.FromAnnualRates(
                basicNodes,
                settings.MaxMaturityYears,
                $"{settings.Currency} supplied basic risk-free curve"));

        return _interestRateShock.Calculate(
            package,
            settings,
            curve,
            appliedVa,
            marketInputs,
            llfr);
    }
}
