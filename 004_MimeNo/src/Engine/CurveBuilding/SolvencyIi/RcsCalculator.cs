namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// The risk-corrected spread (RCS) step of the volatility adjustment: the published currency and
/// country RCS, or the RCS of the run's representative portfolio built from its model bonds.
/// Each model bond is a zero-coupon bond at its duration worth its normalised composition weight;
/// its cash flows at the market yield, the risk-free yield and the risk-corrected yield are
/// pooled per scope and bond type and each pool's internal rate is solved at the total weight.
/// The spread is the market rate less the risk-free rate, the risk correction the market rate
/// less the risk-corrected rate, and the RCS the spread less the risk correction. The
/// government and corporate RCS are weighted by the run's portfolio mix.
/// </summary>
public sealed class RcsCalculator
{
    /// <summary>Share of the long-term average spread taken as the risk correction of an EEA
    /// central government bond.</summary>
    private const double EeaGovernmentLtasShare = 0.30;

    /// <summary>Share of the long-term average spread taken as the risk correction of any other
    /// bond.</summary>
    private const double OtherLtasShare = 0.35;

    private readonly IrrSolver _irr = new();

    public RcsCalculationResult Calculate(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        Func<string, string, CurrencyCurveResult> buildCurve)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(buildCurve);

        // The published route takes both spreads from the run as given.
        if (settings.RcsMode == RcsMode.Published)
            return new RcsCalculationResult(settings.PublishedCurrencyRcs, settings.PublishedCountryRcs,
                Array.Empty<RcsPortfolioResult>(), Array.Empty<ResolvedModelBondResult>(), Array.Empty<CurrencyCurveResult>());

        // One risk-free curve per currency, built once from the RCS curve data set.
        var curves = new Dictionary<string, CurrencyCurveResult>(StringComparer.OrdinalIgnoreCase);
        CurrencyCurveResult Curve(string currency)
        {
            if (!curves.TryGetValue(currency, out var curve))
                curves[currency] = curve = buildCurve(settings.RcsCurveDataSetId, currency);
            return curve;
        }

        var portfolios = new List<RcsPortfolioResult>();
        var bonds = new List<ResolvedModelBondResult>();
        // Only positive compositions count; each scope and bond type is normalised to a total of 1.
        foreach (var group in package.ModelBonds
                     .Where(x => x.RunId.Equals(settings.RunId, StringComparison.OrdinalIgnoreCase) && x.Composition > 0)
                     .GroupBy(x => (x.Scope, x.BondType))
                     .OrderBy(x => x.Key.Scope).ThenBy(x => x.Key.BondType))
        {
            var total = group.Sum(x => x.Composition);
            var resolved = group.Select(x => Resolve(package, settings, x, x.Composition / total, Curve)).ToList();
            var market = Pool(resolved, x => x.MarketCashFlow);
            var rfr = Pool(resolved, x => x.RfrCashFlow);
            var rc = Pool(resolved, x => x.RcCashFlow);
            // The bonds' present values are their cash flows discounted at the pool's own rate.
            bonds.AddRange(resolved.Select(x => x with
            {
                MarketPresentValue = x.MarketCashFlow / Math.Pow(1 + market.Rate, x.DurationYears),
                RfrPresentValue = x.RfrCashFlow / Math.Pow(1 + rfr.Rate, x.DurationYears),
                RcPresentValue = x.RcCashFlow / Math.Pow(1 + rc.Rate, x.DurationYears)
            }));
            var spread = market.Rate - rfr.Rate;
            var riskCorrection = market.Rate - rc.Rate;
            portfolios.Add(new RcsPortfolioResult(group.Key.Scope, group.Key.BondType, market.Rate, rfr.Rate, rc.Rate,
                spread, riskCorrection, spread - riskCorrection, market.Residual, rfr.Residual, rc.Residual));
        }

        if (!portfolios.Any(x => x.Scope == ScopeType.Currency))
            throw new InvalidOperationException($"No currency reference-portfolio model bonds for run '{settings.RunId}'.");

        return new RcsCalculationResult(
            Combine(package, settings, ScopeType.Currency, portfolios),
            Combine(package, settings, ScopeType.Country, portfolios),
            portfolios, bonds, curves.Values.ToList());
    }

    /// <summary>
    /// The government and corporate weights of one scope: the run's portfolio mix for the scope,
    /// normalised to bond-only weights; without a mix, all the weight on the one bond type that
    /// has a portfolio, and (0, 0) when the scope has none.
    /// </summary>
    public static (double Government, double Corporate) Weights(
        AlvirioCurveData package, AlvirioCurveSettings settings, ScopeType scope, IReadOnlyList<RcsPortfolioResult> portfolios)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(portfolios);
        var mix = package.PortfolioMixes
            .Where(x => x.RunId.Equals(settings.RunId, StringComparison.OrdinalIgnoreCase) && x.Scope == scope)
            .ToList();
        var government = mix.Sum(x => Math.Max(0, x.GovernmentExposure));
        var corporate = mix.Sum(x => Math.Max(0, x.CorporateExposure));
        if (government + corporate > 0)
            return (government / (government + corporate), corporate / (government + corporate));

        var hasGovernment = portfolios.Any(x => x.Scope == scope && x.BondType == BondType.Government);
        var hasCorporate = portfolios.Any(x => x.Scope == scope && x.BondType == BondType.Corporate);
        if (hasGovernment && hasCorporate)
            throw new InvalidOperationException($"Run '{settings.RunId}' has government and corporate {scope} model bonds but no positive PortfolioMix row for the scope.");
        return (hasGovernment ? 1 : 0, hasCorporate ? 1 : 0);
    }

    /// <summary>The mix-weighted RCS of one scope; zero when the scope has no portfolio.</summary>
    private static double Combine(AlvirioCurveData package, AlvirioCurveSettings settings, ScopeType scope, IReadOnlyList<RcsPortfolioResult> portfolios)
    {
        var (government, corporate) = Weights(package, settings, scope, portfolios);
        double Rcs(BondType type) => portfolios.FirstOrDefault(x => x.Scope == scope && x.BondType == type)?.Rcs ?? 0;
        return government * Rcs(BondType.Government) + corporate * Rcs(BondType.Corporate);
    }

    /// <summary>The internal rate of one pool of zero-coupon cash flows priced at the pool's total weight.</summary>
    private IrrSolution Pool(IReadOnlyList<ResolvedModelBondResult> bonds, Func<ResolvedModelBondResult, double> cashflow) =>
        _irr.Solve(bonds.Select(x => (cashflow(x), x.DurationYears)).ToList(), bonds.Sum(x => x.NormalisedWeight));

    /// <summary>
    /// Resolves one model bond: its risk-free currency and yield, its market yield and long-term
    /// average spread from the government or corporate yield curves, its risk correction and the
    /// three cash flows. Frozen cash flows are taken as given and the matching yield is read back
    /// from them.
    /// </summary>
    private static ResolvedModelBondResult Resolve(AlvirioCurveData package, AlvirioCurveSettings settings, ModelBondInput bond,
        double weight, Func<string, CurrencyCurveResult> curve)
    {
        var duration = bond.DurationYears;
        var government = bond.BondType == BondType.Government;
        var country = government && !string.IsNullOrWhiteSpace(bond.IssuerCountry)
            ? DataSelection.ByDataSet(package.CountryParameters, settings.RcsCurveDataSetId, x => x.DataSetId,
                x => x.Country.Equals(bond.IssuerCountry.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault()
            : null;
        var rfrCurrency = !string.IsNullOrWhiteSpace(bond.RfrCurrencyOverride) ? bond.RfrCurrencyOverride.Trim()
            : country is not null && !string.IsNullOrWhiteSpace(country.Currency) ? country.Currency.Trim()
            : settings.Currency;
        var isEeaGovernment = bond.IsEeaGovernmentOverride ?? (government && country?.IsEea == true);

        double Yield(double? cashflow) => Math.Pow(cashflow!.Value / weight, 1 / duration) - 1;
        double Cashflow(double? frozen, double yield) => frozen ?? weight * Math.Pow(1 + yield, duration);

        // Candidate keys in order: the override, then the issuer (its peer country for a country
        // that uses a peer's bonds) or the corporate sector and CQS, then the bond's own name.
        string?[] candidates = !string.IsNullOrWhiteSpace(bond.YieldKeyOverride) ? [bond.YieldKeyOverride]
            : government ? [bond.IssuerCountry, country is { UsesPeer: true } ? country.PeerCountry : null, bond.Name]
            : [bond.Sector is { Length: > 0 } && bond.Cqs is { } cqs ? $"{bond.Sector.Trim()}_{cqs}" : null, bond.Name];
        var keys = candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToArray();
        var yields = government ? package.GovernmentRates : package.CorporateRates;
        var (yieldKey, yieldPoints) = Lookup(yields, settings.RcsDataSetId, keys);
        var ltasKey = !string.IsNullOrWhiteSpace(bond.LtasKeyOverride) ? bond.LtasKeyOverride.Trim() : yieldKey;
        var (_, ltasPoints) = Lookup(package.Ltas, settings.RcsDataSetId, ltasKey.Length == 0 ? [] : [ltasKey]);
        var ltas = ltasPoints.Count > 0 ? CurveMath.Interpolate(ltasPoints, duration) : 0;

        var rfrYield = bond.FrozenRfrCashFlow.HasValue ? Yield(bond.FrozenRfrCashFlow) : CurveMath.InterpolateZero(curve(rfrCurrency).Curve, duration);
        var marketYield = bond.FrozenMarketCashFlow.HasValue ? Yield(bond.FrozenMarketCashFlow)
            : bond.MarketYield ?? (yieldPoints.Count > 0 ? CurveMath.Interpolate(yieldPoints, duration)
                : throw new InvalidOperationException($"No market yield for model bond '{bond.Name}' ({bond.Scope} {bond.BondType}): enter MarketYield or a {(government ? "GovRates" : "CorpRates")} curve for {string.Join(" / ", keys.DefaultIfEmpty("its key"))}."));
        double riskCorrection;
        string source;
        if (bond.FrozenRcCashFlow.HasValue)
        {
            riskCorrection = marketYield - Yield(bond.FrozenRcCashFlow);
            source = "Frozen cash flows";
        }
        else if (bond.RiskCorrection.HasValue || bond.RiskCorrectedYield.HasValue)
        {
            riskCorrection = bond.RiskCorrection ?? marketYield - bond.RiskCorrectedYield!.Value;
            source = "Supplied risk correction";
        }
        else if (ltasPoints.Count > 0)
        {
            riskCorrection = (isEeaGovernment ? EeaGovernmentLtasShare : OtherLtasShare) * Math.Max(0, ltas);
            source = $"{(isEeaGovernment ? "30%" : "35%")} of LTAS '{ltasKey}'";
        }
        else
        {
            throw new InvalidOperationException($"No risk correction for model bond '{bond.Name}' ({bond.Scope} {bond.BondType}): enter RiskCorrection or an LTAS curve for '{ltasKey}'.");
        }
        var riskCorrectedYield = marketYield - riskCorrection;
        if (!bond.FrozenMarketCashFlow.HasValue)
            source = (bond.MarketYield.HasValue ? "Supplied market yield" : $"Market yield from key '{yieldKey}'") + "; " + source;

        return new ResolvedModelBondResult(bond.Scope, bond.BondType, bond.Name, weight, duration, rfrCurrency, yieldKey, ltasKey,
            isEeaGovernment, marketYield, rfrYield, marketYield - rfrYield, ltas, riskCorrection, riskCorrectedYield,
            Cashflow(bond.FrozenMarketCashFlow, marketYield), Cashflow(bond.FrozenRfrCashFlow, rfrYield), Cashflow(bond.FrozenRcCashFlow, riskCorrectedYield),
            weight, weight, weight, source);
    }

    /// <summary>The first key with points in the data set (or GLOBAL), with its (maturity, yield) points.</summary>
    private static (string Key, IReadOnlyList<(double X, double Y)> Points) Lookup(IEnumerable<YieldCurvePoint> rows, string dataSetId, IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            var points = DataSelection.ByDataSet(rows, dataSetId, x => x.DataSetId, x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                .Select(x => (x.MaturityYears, x.Yield)).ToArray();
            if (points.Length > 0) return (key, points);
        }
        return (keys.FirstOrDefault() ?? string.Empty, []);
    }
}
