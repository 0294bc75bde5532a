/*
 * Runs the Singapore risk-based capital calculation for one run. The constructor indexes the SGRBC
 * input lines by id and builds a factor book that applies the input overrides. Run then calls a
 * fixed sequence of steps. The early steps set the company type, the SGD rate and the main fund,
 * which later steps read. The calculation steps write into the output package and into
 * per-portfolio states keyed by adjusted fund and portfolio. AggregateC2 and AggregateC1 combine
 * those states into summary totals, and problems found along the way are recorded as coverage
 * issues with a severity, an area and an item id.
 */
namespace MimeNo.Engine.Singapore;

using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>
/// The Singapore RBC engine (MAS Notice 133). Every factor is a named, overridable entry of the
/// book (SgRbcFactors + the Chapter 5 insurance factors).
/// </summary>
internal sealed partial class SgRbcCalculation
{
    /// <summary>
    /// The package that Run returns; every step writes into it, and S is its summary.
    /// </summary>
    private readonly SgRbcCalculationPackage _out = new();
    /// <summary>
    /// Resolved profile per liability id, matched case-insensitively; filled for every run
    /// liability by ResolveCompanyType and read by ResolveMainFund.
    /// </summary>
    private readonly Dictionary<string, SgRbcLiabilityProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Portfolio states keyed "adjustedFund|portfolio" and created on first use by Portfolio; the
    /// C1 and C2 aggregations read all of them.
    /// </summary>
    private readonly Dictionary<string, PortfolioState> _portfolios = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (double Gross, double Currency, double Counterparty)> _currencyExposure =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _unitScale = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _concentrationByFund = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays "Life" until ResolveCompanyType sets the explicit or inferred type.
    /// </summary>
    private string _type = "Life";
    private string _home = "SGD";
    /// <summary>
    /// The rate from SGD to the reporting currency; it is 1.0 when the reporting currency is SGD or
    /// when no usable rate was found.
    /// </summary>
    private double _sgd = 1.0;
    /// <summary>
    /// Default only; ResolveMainFund replaces it, and FundOf falls back to it for blank or
    /// unrecognised fund names.
    /// </summary>
    private string _mainFund = "SIF — Non-participating";
    private List<string> _stressedCurveCurrencies = new();
    private readonly Dictionary<string, LiabilityInput> _liabilityInputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _priorPremium = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _fundIp = new(StringComparer.Ordinal);

    public SgRbcCalculation(RunModel run, CalculationPackage shared)
    {
        _run = run;
        _shared = shared;
        // A run without SGRBC inputs is calculated on a new default SgRbcInputs instead of failing
        // here.
        _inputs = run.SgRbc ?? new SgRbcInputs();
        // The book is tagged SGRBC; the factors it hands out are collected at the end of Run
        // through UsedFactors.
        _book = new CanadaFactorBook("SGRBC", _inputs.FactorOverrides);
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _otherLines = CanadaCommon.ById(_inputs.OtherLiabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
    }

    private SgRbcSummary S => _out.Summary;
    private bool Incorporated => _inputs.Settings.IncorporatedInSingapore;

    /// <summary>
    /// A book item that is not supplied counts as zero.
    /// </summary>
    private double Item(string key) => _inputs.Item(key) ?? 0.0;

    private void Issue(string severity, string area, string itemId, string message)
    {
        _out.CoverageIssues.Add(new CanadaCoverageIssue { Severity = severity, Area = area, ItemId = itemId, Message = message });
    }

    /// <summary>
    /// Gets or creates the state for a fund and portfolio pair. The supplied fund is first mapped
    /// to its adjusted fund, so supplied names that map to the same adjusted fund share one state.
    /// </summary>
    private PortfolioState Portfolio(string insuranceFund, string portfolio)
    {
        string fund = SgRbcItemCatalog.AdjustedFundOf(insuranceFund);
        string key = fund + "|" + portfolio;
        if (_portfolios.TryGetValue(key, out var existing)) return existing;
        var state = new PortfolioState { Fund = fund, Portfolio = portfolio };
        _portfolios[key] = state;
        return state;
    }

    /// <summary>
    /// Lookup only: an unknown pair yields a new detached state that is not stored, so nothing
    /// written to it reaches the aggregation.
    /// </summary>
    private PortfolioState PortfolioOf(string adjustedFund, string portfolio)
        => _portfolios.TryGetValue(adjustedFund + "|" + portfolio, out var s) ? s : new PortfolioState { Fund = adjustedFund, Portfolio = portfolio };

    /// <summary>
    /// Sorts by the fund's position in AdjustedFunds (a fund not in that list gets -1 and sorts
    /// first), then non-MA before MA portfolios, then by portfolio name ignoring case.
    /// </summary>
    private IEnumerable<PortfolioState> OrderedPortfolios() => _portfolios.Values
        .OrderBy(x => SgRbcItemCatalog.AdjustedFunds.ToList().IndexOf(x.Fund))
        .ThenBy(x => x.IsMa ? 1 : 0)
        .ThenBy(x => x.Portfolio, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the main fund when normalisation yields an empty string, so it depends on
    /// ResolveMainFund having run.
    /// </summary>
    private string FundOf(string supplied)
    {
        string normalized = SgRbcItemCatalog.NormalizeFund(supplied);
        return normalized.Length > 0 ? normalized : _mainFund;
    }

    /// <summary>
    /// The step order matters. The company type must exist before the main fund, because the main
    /// fund is chosen from the liability profiles, and both aggregations read portfolio states that
    /// the preceding calculation steps fill.
    /// </summary>
    public SgRbcCalculationPackage Run()
    {
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
        // A blank home currency becomes SGD; any other value is trimmed and upper-cased, so " usd"
        // becomes "USD".
        _home = string.IsNullOrWhiteSpace(_inputs.Settings.HomeCurrency) ? "SGD"
            : _inputs.Settings.HomeCurrency.Trim().ToUpperInvariant();
        S.HomeCurrency = _home;
        S.IncorporatedInSingapore = Incorporated;
        // Informational only: the same revised rules are applied whatever the valuation date.
        if (_run.ValuationDate.Date < SgRbcItemCatalog.Revision2026Date)
        {
            Issue("Information", "Settings", string.Empty, "The valuation date is before 31 March 2026: the treatment of structured products and qualifying infrastructure of the 2026 revision of Notice 133 applies from that date (the tool applies Notice 133 as revised on 16 March 2026 at every date).");
        }
        ResolveCompanyType();
        ResolveSgd();
        ResolveMainFund();
        CalculateAssets();
        CalculateDerivatives();
        CalculateFinancing();
        ResolveIlliquidityPremium();
        PrepareLiabilities();
        CalculateInterestRate();
        RevalueCreditSpreads();
        CalculateMaPrime();
        CalculateCurrency();
        CalculateConcentration();
        CalculateLifeInsurance();
        CalculateGeneralInsurance();
        AggregateC2();
        AggregateC1();
        CalculateOperationalAndTrr();
        CalculateFinancialResources();
        Finish();
        _out.Factors = _book.UsedFactors();
        return _out;
    }

    /// <summary>
    /// Resolves every run liability with the explicit type, or with "Life" as fallback, and then
    /// fixes the company type. An explicit type wins. Otherwise a mix of life and general profiles
    /// gives Composite, general only gives General, and anything else gives Life.
    /// </summary>
    private void ResolveCompanyType()
    {
        string explicitType = SgRbcItemCatalog.NormalizeCompanyType(_inputs.Settings.CompanyType);
        string fallback = explicitType.Length > 0 ? explicitType : "Life";
        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var line);
            _profiles[liability.Id] = SgRbcClassifier.ResolveLiability(liability, line, fallback);
        }
        if (explicitType.Length > 0)
        {
            _type = explicitType;
            S.CompanyTypeSource = "SGRBC tab, Settings, CompanyType";
        }
        else
        {
            // Profiles whose business came from the fallback are ignored here, since they would
            // make every inference look like life business.
            var identified = _profiles.Values.Where(x => !x.BusinessFromCompanyType).ToList();
            bool life = identified.Any(x => x.Business == "Life");
            bool general = identified.Any(x => x.Business == "General");
            _type = life && general ? "Composite" : general ? "General" : "Life";
            string how = life && general ? "life and general business" : general ? "general business only"
                : life ? "life business only" : "no identified insurance business";
            S.CompanyTypeSource = "Inferred from the liabilities (" + how + "; set CompanyType on the SGRBC tab)";
            // Once the company is inferred to be General, the liabilities that took the "Life"
            // fallback are resolved again with "General" so that their profiles match the company
            // type.
            if (_type == "General")
            {
                foreach (var liability in _run.Liabilities.Where(x => _profiles[x.Id].BusinessFromCompanyType))
                {
                    _liabilityLines.TryGetValue(liability.Id, out var line);
                    _profiles[liability.Id] = SgRbcClassifier.ResolveLiability(liability, line, _type);
                }
            }
        }
        S.CompanyType = _type;
    }

    private void ResolveSgd()
    {
        double? rate = null;
        // An SGD reporting currency needs no rate lookup.
        if (string.Equals(_run.ReportingCurrency, "SGD", StringComparison.OrdinalIgnoreCase)) rate = 1.0;
        else
        {
            // A missing or failing conversion leaves the rate null, and so does a NaN, infinite,
            // zero or negative rate.
            try
            {
                double r = FxConverter.Rate(_run, "SGD", _run.ReportingCurrency);
                if (double.IsFinite(r) && r > 0) rate = r;
            }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { }
        }
        if (rate is null)
        {
            Issue("Warning", "Currency", string.Empty, $"No SGD rate to {_run.ReportingCurrency}: the $5 million minimum and the concentration limit floor are applied to the {_run.ReportingCurrency} amount.");
        }
        // Without a rate, SGD amounts are used unconverted in the reporting currency, as the
        // warning above states.
        _sgd = rate ?? 1.0;
        // Informational only; the currency steps measure mismatch against _home.
        if (!string.Equals(_home, "SGD", StringComparison.OrdinalIgnoreCase))
        {
            Issue("Information", "Settings", string.Empty, $"HomeCurrency is {_home}: the foreign currency mismatch risk is measured against {_home} (Notice 133 measures it against the Singapore dollar).");
        }
    }

    /// <summary>
    /// Picks the first fund in the priority list that appears among the liability profiles, with
    /// participating funds last. For example, profiles in "OIF — General" and "SIF — Participating"
    /// give "OIF — General". With no match the default depends on the company type.
    /// </summary>
    private void ResolveMainFund()
    {
        var order = new[] { "SIF — Non-participating", "SIF — General", "SIF — Investment-linked",
            "OIF — Non-participating", "OIF — General", "OIF — Investment-linked", "SIF — Participating", "OIF — Participating" };
        var present = _profiles.Values.Select(x => x.Fund).ToHashSet(StringComparer.Ordinal);
        _mainFund = order.FirstOrDefault(present.Contains) ?? (_type == "General" ? "SIF — General" : "SIF — Non-participating");
    }

    private void AggregateC2()
    {
        AccumulatePortfolios();
        var ordered = OrderedPortfolios().ToList();
        foreach (var portfolio in ordered)
        {
            // MA portfolios each form their own scenario group, each participating fund forms its
            // own group, and all other portfolios share the "Insurer" group.
            portfolio.ScenarioGroup = portfolio.IsMa ? $"MA portfolio {portfolio.Portfolio} ({portfolio.Fund})"
                : SgRbcItemCatalog.IsParticipatingAdjustedFund(portfolio.Fund) ? portfolio.Fund : "Insurer";
        }
        // The dominant interest rate scenario is one per insurer and per participating fund (4.3.1.5)
        foreach (var group in ordered.GroupBy(x => x.ScenarioGroup, StringComparer.Ordinal))
        {
            double up = group.Sum(x => x.LossUp);
            double down = group.Sum(x => x.LossDown);
            // A tie goes to Up: losses of 10 up and 10 down make every portfolio in the group use
            // the upward scenario.
            foreach (var portfolio in group) portfolio.Up = up >= down;
            if (group.Key == "Insurer")
            {
                // Only the Insurer group sets the summary scenario and the interest rate losses.
                S.DominantScenario = up >= down ? "Up" : "Down";
                S.InterestRateUp = up;
                S.InterestRateDown = down;
            }
        }
        // When no portfolio falls in the Insurer group, the summary scenario defaults to "Up".
        if (S.DominantScenario.Length == 0) S.DominantScenario = "Up";

        // The correlation factors are read once; the two six-risk matrices serve the up and down
        // scenarios.
        double rho = SgRbcFactors.MarketDefaultCorrelation(_book).Value;
        var up6 = SgRbcFactors.MarketCorrelation(_book, true);
        var down6 = SgRbcFactors.MarketCorrelation(_book, false);
        double ca = SgRbcFactors.EquityCorrelationA(_book).Value;
        double cb = SgRbcFactors.EquityCorrelationB(_book).Value;

        // One counter serves all portfolios, so rows are numbered consecutively across portfolios,
        // six per portfolio.
        int order = 0;
        foreach (var portfolio in ordered)
        {
            void Row(string risk, string direction, double assetChange, double liabilityChange, double loss, bool used, string note)
            {
                _out.MarketRisks.Add(new SgRbcMarketRiskResult
                {
                    Order = ++order, Fund = portfolio.Fund, Portfolio = portfolio.Portfolio, Risk = risk,
                    Direction = direction, AssetChange = assetChange, LiabilityChange = liabilityChange,
                    Loss = loss, UsedInAggregation = used, Note = note
                });
            }
            // Combines the four equity segments with the A and B correlation factors.
            portfolio.Equity = SgRbcFactors.EquityRequirement(portfolio.EquityA, portfolio.EquityAPrime,
                portfolio.EquityB, portfolio.EquityBPrime, ca, cb);
            // A fall in MA liabilities (a negative SpreadLiability) offsets the asset loss, but
            // the requirement never goes below zero. For example, 100 of asset loss and -130 of
            // liability change give 0.
            portfolio.CreditSpread = Math.Max(0.0, portfolio.SpreadAssets + portfolio.SpreadLiability);
            // Each portfolio uses the matrix of its group's dominant direction, so portfolios in
            // different groups can use different matrices.
            var c2 = SgRbcEngine.AggregateC2(
                new SgRbcC2Parts(portfolio.Equity, portfolio.InterestRate, portfolio.CreditSpread,
                    portfolio.Property, portfolio.Currency, portfolio.Counterparty, portfolio.Miscellaneous),
                portfolio.Up ? up6 : down6, rho);
            portfolio.MarketUndiversified = c2.MarketUndiversified;
            portfolio.Market = c2.Market;
            portfolio.C2 = c2.C2;

            // The asset change is reported as the negated sum of the equity segments, with no
            // liability change.
            Row("Equity", string.Empty, -(portfolio.EquityA + portfolio.EquityAPrime + portfolio.EquityB + portfolio.EquityBPrime),
                0.0, portfolio.Equity, true,
                $"Segments A {portfolio.EquityA:N0}, A′ {portfolio.EquityAPrime:N0} at {ca:P0}; B {portfolio.EquityB:N0}, B′ {portfolio.EquityBPrime:N0} at {cb:P0} (4.3.2.1(a)(iii)); {S.CcaSource}");
            // Only the row of the dominant direction is flagged as used in the aggregation.
            Row("Interest rate", "Up", portfolio.AssetUp, portfolio.LiabilityUp, portfolio.LossUp, portfolio.Up,
                $"Table 4E upward adjustments × the base rates, at most 200 bp; {(portfolio.Up ? "the dominant" : "not the dominant")} scenario of {portfolio.ScenarioGroup} (4.3.1.5)");
            Row("Interest rate", "Down", portfolio.AssetDown, portfolio.LiabilityDown, portfolio.LossDown, !portfolio.Up,
                $"Table 4E downward adjustments; {(!portfolio.Up ? "the dominant" : "not the dominant")} scenario of {portfolio.ScenarioGroup}");
            Row("Credit spread", string.Empty, -portfolio.SpreadAssets, portfolio.SpreadLiability,
                portfolio.CreditSpread, true, portfolio.IsMa
                    ? "Class × term adjustments (Tables 4F-I to 4F-IV), less the fall in the MA portfolio's liabilities with the modified MA (4.3.3.4)"
                    : "Class × term adjustments (Tables 4F-I to 4F-IV)");
            Row("Property", string.Empty, -portfolio.Property, 0.0, portfolio.Property, true,
                "30% of immovable property; 50% of REITs and property funds without look-through (4.3.4)");
            Row("Foreign currency", string.Empty, -portfolio.Currency, 0.0, portfolio.Currency, true,
                "Outside the insurance funds" == portfolio.Fund ? "Outside the insurance funds: no foreign currency mismatch requirement (4.3.5.3(b))"
                : "12% of the foreign currency risk exposure (4.3.5)");
        }

        S.InterestRateRisk = ordered.Sum(x => x.InterestRate);
        S.EquityRisk = ordered.Sum(x => x.Equity);
        S.CreditSpreadRisk = ordered.Sum(x => x.CreditSpread);
        // Sums only the negative liability spread changes and reports them as a positive
        // reduction. For example, -30 and +5 give 30.
        S.MatchingAdjustmentReduction = -ordered.Sum(x => Math.Min(0.0, x.SpreadLiability));
        S.PropertyRisk = ordered.Sum(x => x.Property);
        S.CurrencyRisk = ordered.Sum(x => x.Currency);
        S.MarketRiskUndiversified = ordered.Sum(x => x.MarketUndiversified);
        S.MarketRisk = ordered.Sum(x => x.Market);
        // Counterparty and miscellaneous amounts are floored at zero per portfolio in the summary,
        // while the C2 parts above receive the unfloored values.
        S.CounterpartyRisk = ordered.Sum(x => Math.Max(0.0, x.Counterparty));
        S.MiscellaneousRisk = ordered.Sum(x => Math.Max(0.0, x.Miscellaneous));
        S.C2 = ordered.Sum(x => x.C2);
    }

    /// <summary>
    /// Combines life and general C1 per portfolio. Diversification requires the setting to be on,
    /// both kinds of business to be present, and the portfolio to be neither an MA portfolio nor in
    /// a participating fund.
    /// </summary>
    private void AggregateC1()
    {
        bool diversify = _inputs.Settings.LifeGeneralDiversification;
        foreach (var portfolio in _portfolios.Values)
        {
            // Life counts as present when there are life blocks or a positive policy liability
            // risk. General counts as present when the two general amounts sum above zero.
            bool lifePresent = portfolio.LifeBlocks > 0 || portfolio.PolicyLiabilityRisk > 0;
            bool generalPresent = portfolio.GeneralExcludingAh + portfolio.GeneralAh > 0;
            bool allowed = diversify && lifePresent && generalPresent && !portfolio.IsMa
                && !SgRbcItemCatalog.IsParticipatingAdjustedFund(portfolio.Fund);
            portfolio.LifeGeneralDiversified = allowed;
            portfolio.C1 = SgRbcEngine.CombineC1(portfolio.PolicyLiabilityRisk,
                portfolio.GeneralExcludingAh, portfolio.GeneralAh, allowed);
            if (lifePresent && generalPresent && !allowed)
            {
                // The text is appended to any existing note, and Trim drops the leading space when
                // the note was empty.
                portfolio.Note = (portfolio.Note
                    + (diversify ? " Life and general C1 added: no diversification in a participating fund or an MA portfolio (4.2.37–4.2.38)."
                       : " Life and general C1 added: LifeGeneralDiversification is FALSE (4.2.37).")).Trim();
            }
        }
        // These totals run over every portfolio state, whatever its order.
        S.PolicyLiabilityRisk = _portfolios.Values.Sum(x => x.PolicyLiabilityRisk);
        S.C1 = _portfolios.Values.Sum(x => x.C1);
    }

    /// <summary>Paragraph 13 of Appendix 5E: the related corporation exposure deducted from the
    /// financial resources.</summary>
    private void CalculateRelatedCorporations()
    {
        // Only asset results whose input line is flagged as a related corporation and whose
        // exposure is positive take part. This also keeps the per-exposure divisions below away
        // from zero.
        var related = _out.Assets.Where(x => _assetLines.TryGetValue(x.AssetId, out var line)
            && line.RelatedCorporation == true && x.Exposure > 0).ToList();
        foreach (var rc in related.Where(x => x.Category is "Loan" or "Other receivable or intra-group balance"
            or "Overdue balance (100% counterparty charge)"
            || (x.Category == "Bank deposit" && SgRbcItemCatalog.ClassIndex(SgRbcItemCatalog.LongTermEquivalent(x.CounterpartyClass)) > 2)))
        {
            // Loans, receivables, overdue balances and bank deposits whose long-term equivalent
            // class index is above 2 lose the class factor on their full exposure. For example, an
            // exposure of 1,000,000 at a factor of 0.5 deducts 500,000, with a share of 0.5.
            double factor = SgRbcFactors.RelatedCorporationFactor(_book, rc.CounterpartyClass).Value;
            rc.FinancialResourceDeduction = rc.Exposure * factor;
            rc.FinancialResourceShare = factor;
            Note(rc, $"Related corporation: {factor:P0} of the exposure deducted from the financial resources (Appendix 5E paragraph 13(a), Table 1).");
        }
        // Related bank deposits of class 1 or 2, per insurance fund (13(a)(i))
        foreach (var group in related.Where(x => x.Category == "Bank deposit"
            && SgRbcItemCatalog.ClassIndex(SgRbcItemCatalog.LongTermEquivalent(x.CounterpartyClass)) <= 2)
            .GroupBy(x => x.InsuranceFund, StringComparer.Ordinal))
        {
            // The fund's assets are the positive balance sheet values of every asset result in the
            // fund except reinsurers' shares; negative values add nothing.
            double fundAssets = _out.Assets.Where(x => x.InsuranceFund == group.Key
                && x.Category != "Reinsurers' share of policy liabilities").Sum(x => Math.Max(0.0, x.BalanceSheetValue));
            double deposits = group.Sum(x => x.Exposure);
            double threshold = SgRbcFactors.RelatedDepositThreshold(_book).Value * fundAssets;
            // The small tolerance keeps deposits equal to the threshold within the limit.
            if (deposits <= threshold + 1e-9)
            {
                foreach (var rc in group) Note(rc, $"Related bank deposits {deposits:N0} within {SgRbcFactors.RelatedDepositThreshold(_book).Value:P0} of the fund's assets: no adjustment (Appendix 5E paragraph 13(a)(i)).");
                continue;
            }
            // The portion above the limit attracts the factor of the related bank deposit with the highest class
            string bank = group.OrderByDescending(x => SgRbcItemCatalog.ClassIndex(SgRbcItemCatalog.LongTermEquivalent(x.CounterpartyClass))).First().CounterpartyClass;
            // The deposit with the highest class index sets a single factor for the whole fund's
            // excess.
            double factor = SgRbcFactors.RelatedCorporationFactor(_book, bank).Value;
            double excess = (deposits - threshold) * factor;
            foreach (var rc in group)
            {
                // The excess is shared in proportion to exposure. For example, deposits of 300
                // against a threshold of 200 at a factor of 0.5 give an excess charge of 50, so a
                // 120 deposit carries 20, a share of about 16.7%.
                rc.FinancialResourceDeduction = excess * rc.Exposure / deposits;
                rc.FinancialResourceShare = rc.FinancialResourceDeduction / rc.Exposure;
                Note(rc, $"Related bank deposits above {SgRbcFactors.RelatedDepositThreshold(_book).Value:P0} of the fund's assets: the excess × {factor:P0} deducted (Appendix 5E paragraph 13(b)).");
            }
        }
    }
}
