/*
 * Runs the LAGIC capital calculation end to end. The constructor indexes the supplied asset,
 * liability and trade lines and opens a factor book with any overrides. Run then classifies each
 * liability, settles the company type and the AUD rate, and calls the risk-charge steps in a fixed
 * order that ends with AggregatePca and Finish. Each step writes into per-fund results, which Fund
 * creates on demand, and into the shared summary S. AggregatePca combines each fund's charges and
 * applies the AUD-scaled minimum, and Finish derives ratios, tests, compliance text, a
 * reconciliation and a status, where any Warning issue turns Complete into Partial.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

/// <summary>
/// LAGIC: the Australian capital adequacy calculation, per fund and for the company.
/// </summary>
internal sealed partial class LagicCalculation
{
    /// <summary>
    /// The package Run returns. S is its Summary, and its Funds, CoverageIssues and Factors are
    /// filled as the run proceeds.
    /// </summary>
    private readonly LagicCalculationPackage _out = new();
    // liability id -> resolved (line of business, risk category)
    private readonly Dictionary<string, (string Class, string Category)> _classes = new(StringComparer.OrdinalIgnoreCase);
    // fund name -> fund result
    private readonly Dictionary<string, LagicFundResult> _funds = new(StringComparer.OrdinalIgnoreCase);
    // fund name -> amount classified as Tier 2 capital
    private readonly Dictionary<string, double> _fundTier2 = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays "General" until ResolveCompanyType runs. IsLife, FundOf, DefaultFund and CapitalFund
    /// all read it, so they give general-insurer answers if used before that step.
    /// </summary>
    private string _type = "General";
    private string _home = "AUD";
    /// <summary>
    /// Reporting-currency amount per AUD, as used by the minimum PCA. It is 1 when reporting in
    /// AUD, and also 1 as a fallback when no usable rate exists.
    /// </summary>
    private double _aud = 1d;
    // liability id -> the packaged model input
    private readonly Dictionary<string, LiabilityInput> _liabilityInputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LifeBlock> _lifeBlocks = new();
    private string _dividendYieldSource = string.Empty;
    private readonly Dictionary<string, double> _equityShares = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (bool RealInterestUp, bool InflationUp, bool CurrencyAppreciation)> _directions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null Lagic section is replaced by empty inputs, so later steps read settings, items and
    /// lines without null checks.
    /// </summary>
    public LagicCalculation(RunModel run, CalculationPackage shared)
    {
        _run = run;
        _shared = shared;
        _inputs = run.Lagic ?? new LagicInputs();
        _book = new CanadaFactorBook("LAGIC", _inputs.FactorOverrides);
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
    }

    private LagicSummary S => _out.Summary;

    /// <summary>
    /// A missing item counts as zero, so an absent SupervisoryAdjustment adds nothing to the PCR.
    /// </summary>
    private double Item(string key) => _inputs.Item(key) ?? 0d;

    private bool IsLife => _type == "Life";

    private void Issue(string severity, string area, string itemId, string message)
        => _out.CoverageIssues.Add(new CanadaCoverageIssue
        {
            Severity = severity, Area = area, ItemId = itemId, Message = message
        });

    // a life company's fund, normalised from the supplied name; a general
    // insurer's models are company-wide (one fund named "Company").
    private string FundOf(string supplied) => IsLife
        ? LagicItemCatalog.NormalizeFund(supplied)
        : "Company";

    /// <summary>
    /// Run creates this fund before any step, so at least one fund is always aggregated even when
    /// no item names a fund.
    /// </summary>
    private string DefaultFund => IsLife ? "Statutory fund 1" : "Company";

    /// <summary>
    /// A life company directs capital to the shareholders' fund only once that fund already exists
    /// in _funds; otherwise capital goes to the default fund.
    /// </summary>
    private string CapitalFund => IsLife && _funds.ContainsKey("Shareholders' fund")
        ? "Shareholders' fund" : DefaultFund;

    /// <summary>
    /// Get-or-create by name. Lookups ignore case, and the spelling first used is the one kept on
    /// the result.
    /// </summary>
    private LagicFundResult Fund(string name)
    {
        if (!_funds.TryGetValue(name, out var fund))
        {
            fund = new LagicFundResult { Fund = name, IsShareholdersFund = LagicItemCatalog.IsShareholdersFund(name) };
            _funds[name] = fund;
        }
        return fund;
    }

    /// <summary>
    /// Statutory funds come first, ordered by their parsed number, so "Statutory fund 2" precedes
    /// "Statutory fund 10". Other funds follow, and the shareholders' fund comes last. Unparsable
    /// numbers sort after parsed ones, and remaining ties are broken by name.
    /// </summary>
    private IEnumerable<LagicFundResult> OrderedFunds()
        => _funds.Values
            .OrderBy(x => x.IsShareholdersFund ? 2 : x.Fund.StartsWith("Statutory fund ", StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(x => x.Fund.StartsWith("Statutory fund ", StringComparison.Ordinal)
                         && int.TryParse(x.Fund["Statutory fund ".Length..], out var n) ? n : int.MaxValue)
            .ThenBy(x => x.Fund, StringComparer.OrdinalIgnoreCase);

    public LagicCalculationPackage Run()
    {
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
        // A blank home currency falls back to AUD; any other value is trimmed and upper-cased
        // before it is stored on the summary.
        _home = string.IsNullOrWhiteSpace(_inputs.Settings.HomeCurrency) ? "AUD" : _inputs.Settings.HomeCurrency.Trim().ToUpperInvariant();
        S.HomeCurrency = _home;
        // Classes are resolved before ResolveCompanyType because the type may be inferred from
        // them. When no matching input line exists, TryGetValue leaves line null and the
        // classifier receives null.
        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var line);
            _classes[liability.Id] = LagicClassifier.ResolveClass(liability, line);
        }
        ResolveCompanyType();
        ResolveAud();
        Fund(DefaultFund);
        CalculateAssets();
        RevalueCreditSpreads();
        CalculateDerivatives();
        CalculateFinancing();
        PrepareLiabilities();
        if (IsLife) CalculateLifeInsurance(); else { CalculateGeneralInsurance(); CalculateInsuranceConcentration(); }
        CalculateRateStresses();
        CalculateCurrency();
        CalculateCapital();
        CalculateAssetConcentration();
        CalculateOperational();
        AggregateAssetRisk();
        if (IsLife) { CalculateCombinedStress(); }
        AggregatePca();
        Finish();
        // Factors are collected after Finish, so factors first read during aggregation and the
        // final tests are included.
        _out.Factors = _book.UsedFactors();
        return _out;
    }

    private void ResolveCompanyType()
    {
        var configured = LagicItemCatalog.NormalizeCompanyType(_inputs.Settings.CompanyType);
        if (configured.Length > 0)
        {
            _type = configured;
            S.CompanyTypeSource = "LAGIC tab, Settings, CompanyType";
        }
        else
        {
            // The type is inferred as Life only when some class is life and no class other than
            // "Other" is general. For example, life classes plus "Other" give Life, while no
            // liabilities at all give General.
            var life = _classes.Values.Any(x => LagicItemCatalog.IsLifeClass(x.Class));
            var general = _classes.Values.Any(x => LagicItemCatalog.IsGeneralClass(x.Class) && x.Class != "Other");
            _type = life && !general ? "Life" : "General";
            S.CompanyTypeSource = _type == "Life"
                ? "Inferred: the run holds life business only (set CompanyType on the LAGIC tab)"
                : "Inferred: the run holds general business or no life business (set CompanyType on the LAGIC tab)";
        }
        S.CompanyType = _type;
        // The lenders-mortgage-insurer flag takes effect only for a general insurer; for a life
        // company it is forced off and reported below.
        _lmi = !IsLife && _inputs.Settings.LendersMortgageInsurer;
        _reinsurer = _inputs.Settings.Reinsurer;
        S.LendersMortgageInsurer = _lmi;
        S.Reinsurer = _reinsurer;
        if (IsLife && _inputs.Settings.LendersMortgageInsurer)
            Issue("Information", "Settings", "", "LendersMortgageInsurer applies to general insurers only: ignored for a life company.");
    }

    private void ResolveAud()
    {
        double? rate = null;
        if (string.Equals(_run.ReportingCurrency, "AUD", StringComparison.OrdinalIgnoreCase))
            rate = 1d;
        else
            try
            {
                var audPer = FxConverter.Rate(_run, "AUD", _run.ReportingCurrency);
                // A rate is accepted only if it is finite and positive. The three listed exception
                // types are swallowed and leave rate null, which leads to the warning and the
                // fallback of 1; any other exception propagates out of Run.
                if (double.IsFinite(audPer) && audPer > 0) rate = audPer;
            }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
            {
            }
        if (rate is null)
            Issue("Warning", "Currency", "",
                  $"No AUD rate to {_run.ReportingCurrency}: the AUD floors and concentration thresholds are applied to the {_run.ReportingCurrency} amounts.");
        _aud = rate ?? 1d;
    }

    private void AggregatePca()
    {
        // The correlation factor depends on both the company type and the LMI flag, and a single
        // value is used for every fund.
        var correlation = LagicFactors.AggregationCorrelation(_book, IsLife, _lmi).Value;
        S.AggregationCorrelation = correlation;
        var order = 0;
        foreach (var fund in OrderedFunds())
        {
            // Order is 1-based and follows OrderedFunds, which is also the order in which funds
            // are added to the output.
            fund.Order = ++order;
            var pca = LagicEngine.AggregatePca(fund.InsuranceRiskCharge, fund.InsuranceConcentrationRiskCharge, fund.AssetRiskCharge, fund.AssetConcentrationRiskCharge, fund.OperationalRiskCharge, correlation, fund.CombinedStressAdjustment);
            fund.AggregationBenefit = pca.AggregationBenefit;
            fund.PrescribedCapitalAmount = pca.PrescribedCapitalAmount;
            // Coverage is left null when the fund's PCA is effectively zero (at or below 1e-9),
            // which avoids division by zero.
            fund.Coverage = fund.PrescribedCapitalAmount > 1e-9 ? fund.CapitalBase / fund.PrescribedCapitalAmount : null;
            _out.Funds.Add(fund);
        }
        S.FundCount = _out.Funds.Count;
        S.InsuranceRiskCharge = _out.Funds.Sum(x => x.InsuranceRiskCharge);
        S.InsuranceConcentrationRiskCharge = _out.Funds.Sum(x => x.InsuranceConcentrationRiskCharge);
        S.AssetRiskBeforeTax = _out.Funds.Sum(x => x.AssetRiskBeforeTax);
        S.AssetRiskTaxBenefit = _out.Funds.Sum(x => x.AssetRiskTaxBenefit);
        S.AssetRiskCharge = _out.Funds.Sum(x => x.AssetRiskCharge);
        S.AssetConcentrationRiskCharge = _out.Funds.Sum(x => x.AssetConcentrationRiskCharge);
        S.OperationalRiskCharge = _out.Funds.Sum(x => x.OperationalRiskCharge);
        S.AggregationBenefit = _out.Funds.Sum(x => x.AggregationBenefit);
        S.CombinedStressAdjustment = _out.Funds.Sum(x => x.CombinedStressAdjustment);
        // A single fund's directions are copied as they are. With several funds, empty entries are
        // skipped and the rest are prefixed by fund name, e.g. "Statutory fund 1: …; Shareholders'
        // fund: …".
        S.AssetRiskDirections = _out.Funds.Count == 1
            ? _out.Funds[0].AssetRiskDirections
            : string.Join("; ", _out.Funds.Where(x => x.AssetRiskDirections.Length > 0).Select(x => x.Fund + ": " + x.AssetRiskDirections));
        S.PcaBeforeFloor = _out.Funds.Sum(x => x.PrescribedCapitalAmount);
        var insurerCategory = LagicItemCatalog.NormalizeInsurerCategory(_inputs.Settings.InsurerCategory);
        // The minimum comes from the factor book in AUD and is scaled into the reporting currency.
        // A factor of 10,000,000 with _aud 0.6 gives 6,000,000.
        S.MinimumPca = LagicFactors.MinimumPcaAud(_book, IsLife, insurerCategory).Value * _aud;
        // The floor is applied only to the company total. Each fund keeps its unfloored PCA.
        S.PrescribedCapitalAmount = Math.Max(S.PcaBeforeFloor, S.MinimumPca);
        if (S.PcaBeforeFloor < S.MinimumPca)
            Issue("Information", "PCA", "", $"The calculated PCA {S.PcaBeforeFloor:N0} is below the minimum {S.MinimumPca:N0}: the minimum applies.");
        S.SupervisoryAdjustment = Item("SupervisoryAdjustment");
        S.PrescribedCapitalRequirement = S.PrescribedCapitalAmount + S.SupervisoryAdjustment;
    }

    private void Finish()
    {
        var pca = S.PrescribedCapitalAmount;
        // The ratios stay unset when the PCA is effectively zero, and the unset PCA coverage later
        // yields "Not available" as the compliance assessment.
        if (pca > 1e-9)
        {
            S.PcaCoverage = S.CapitalBase / pca;
            S.Cet1Coverage = S.CommonEquityTier1 / pca;
            S.Tier1Coverage = S.Tier1 / pca;
        }
        else
            Issue("Warning", "Ratio", "", "The PCA is zero: the coverage ratios are not calculated.");
        if (S.PrescribedCapitalRequirement > 1e-9)
            S.PcrCoverage = S.CapitalBase / S.PrescribedCapitalRequirement;
        S.Surplus = S.CapitalBase - S.PrescribedCapitalRequirement;
        S.Cet1Minimum = LagicFactors.Cet1Minimum(_book, IsLife).Value;
        S.Tier1Minimum = LagicFactors.Tier1Minimum(_book, IsLife).Value;
        // The tests are strict comparisons. With a zero PCA, each one reduces to whether the
        // capital amount is positive.
        S.Cet1TestMet = S.CommonEquityTier1 > S.Cet1Minimum * pca;
        S.Tier1TestMet = S.Tier1 > S.Tier1Minimum * pca;
        S.CapitalBaseTestMet = S.CapitalBase > S.PrescribedCapitalRequirement;
        // The net-assets tests run only when AccountingNetAssets is supplied. The factor multiple
        // of net assets stands in for CET1, and AT1 and then Tier 2 are added in turn for the Tier
        // 1 and PCR tests.
        if (S.AccountingNetAssets is { } netAssets)
        {
            var multiple = LagicFactors.NetAssetsMultiple(_book, IsLife).Value * netAssets;
            S.AccountingEquityTestsMet = multiple > S.Cet1Minimum * pca
                                         && multiple + S.AdditionalTier1 > S.Tier1Minimum * pca
                                         && multiple + S.AdditionalTier1 + S.Tier2 > S.PrescribedCapitalRequirement;
        }
        List<string>? failingFunds = null;
        if (IsLife)
        {
            var fundMinimum = LagicFactors.StatutoryFundTier1Minimum(_book).Value;
            // A statutory fund with a positive PCA fails if capital base excluding Tier 2 is at or
            // below the fund minimum times its PCA, or if capital base is at or below its PCA. For
            // example, PCA 100, base 110, Tier 2 40 and a factor of 0.8 give 70 ≤ 80, so the fund
            // fails.
            failingFunds = _out.Funds
                .Where(f => !f.IsShareholdersFund && f.PrescribedCapitalAmount > 1e-9)
                .Where(f => f.CapitalBase - _fundTier2.GetValueOrDefault(f.Fund) <= fundMinimum * f.PrescribedCapitalAmount || f.CapitalBase <= f.PrescribedCapitalAmount)
                .Select(f => f.Fund)
                .ToList();
            // The shareholders' fund is checked against its PCA only, with no Tier 2 exclusion.
            var shareholders = _out.Funds.FirstOrDefault(f => f.IsShareholdersFund);
            if (shareholders is not null && shareholders.PrescribedCapitalAmount > 1e-9 && shareholders.CapitalBase <= shareholders.PrescribedCapitalAmount)
                failingFunds.Add(shareholders.Fund);
            S.FundTestsMet = failingFunds.Count == 0;
            if (failingFunds.Count > 0)
                Issue("Warning", "Capital base",
                    "", $"Fund test not met ({string.Join(", ", failingFunds)}): a statutory fund needs capital base excluding Tier 2 above 80% of its PCA and capital base above its PCA (its PCR; the supervisory adjustment is set for the company).");
        }
        if (S.PcaCoverage is not { } coverage)
        {
            S.ComplianceAssessment = "Not available";
        }
        else
        {
            var not = new List<string>();
            if (!S.Cet1TestMet) not.Add($"CET1 {S.Cet1Coverage:P1} of the PCA (needs above {S.Cet1Minimum:P0})");
            if (!S.Tier1TestMet) not.Add($"Tier 1 {S.Tier1Coverage:P1} of the PCA (needs above {S.Tier1Minimum:P0})");
            if (!S.CapitalBaseTestMet) not.Add($"capital base {S.CapitalBase:N0} not above the PCR {S.PrescribedCapitalRequirement:N0}");
            // The check compares with false so that an unassessed (null) net-assets test is not
            // listed as a failure.
            if (S.AccountingEquityTestsMet == false) not.Add("the 120% of net assets tests");
            if (S.FundTestsMet == false) not.Add("a fund test");
            S.ComplianceAssessment = not.Count == 0
                ? $"Meets the capital requirements (PCA coverage {coverage:P1}; CET1 above {S.Cet1Minimum:P0} and Tier 1 above {S.Tier1Minimum:P0} of the PCA; capital base above the PCR)"
                  + (S.AccountingEquityTestsMet is null ? "; the 120% of net assets tests are not assessed (no AccountingNetAssets)" : string.Empty)
                : "Does not meet the capital requirements: " + string.Join("; ", not);
        }
        S.ExpectedPca = _inputs.Item("ExpectedPca");
        S.ExpectedCapitalBase = _inputs.Item("ExpectedCapitalBase");
        S.ExpectedCoverage = _inputs.Item("ExpectedCoverage");
        var reconciliation = new List<string>();
        // The tolerance is the larger of 1 and one millionth of the filed figure. A filed PCA of
        // 50,000,000 therefore allows a difference of 50.
        if (S.ExpectedPca is { } expectedPca)
            reconciliation.Add(Math.Abs(S.PrescribedCapitalAmount - expectedPca) <= Math.Max(1d, 1e-6 * Math.Abs(expectedPca)) ? "PCA agrees" : $"PCA differs by {S.PrescribedCapitalAmount - expectedPca:N0}");
        if (S.ExpectedCapitalBase is { } expectedBase)
            reconciliation.Add(Math.Abs(S.CapitalBase - expectedBase) <= Math.Max(1d, 1e-6 * Math.Abs(expectedBase)) ? "Capital base agrees" : $"Capital base differs by {S.CapitalBase - expectedBase:N0}");
        // Coverage uses an absolute tolerance of 0.001 (0.1 percentage points) and is compared
        // only when a computed coverage exists.
        if (S.ExpectedCoverage is { } expectedCoverage && S.PcaCoverage is { } computed)
            reconciliation.Add(Math.Abs(computed - expectedCoverage) <= 0.001 ? "Coverage agrees" : $"Coverage differs by {computed - expectedCoverage:P2}");
        S.ReconciliationStatus = reconciliation.Count == 0 ? "No filed figures supplied" : string.Join("; ", reconciliation);
        foreach (var key in _book.UnusedOverrides) Issue("Information", "Factor overrides", key, $"Factor override '{key}' is not used by this run (check the key).");
        foreach (var key in _book.UsedWithoutReason)
            Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));
        BuildComponents();
        // Only a Complete status is downgraded. For any other status, the switch below keeps the
        // StatusText that was already set.
        if (S.Status == CanadaCalculationStatus.Complete && _out.CoverageIssues.Any(x => x.Severity == "Warning"))
            S.Status = CanadaCalculationStatus.Partial;
        var company = IsLife ? "life company" : _lmi ? "lenders mortgage insurer" : "general insurer";
        S.StatusText = S.Status switch
        {
            CanadaCalculationStatus.Complete => $"LAGIC calculated ({company}): PCA {S.PrescribedCapitalAmount:N0}, PCA coverage {S.PcaCoverageDisplay}.",
            CanadaCalculationStatus.Partial => $"LAGIC calculated ({company}) with coverage notes (see Checks): PCA {S.PrescribedCapitalAmount:N0}, PCA coverage {S.PcaCoverageDisplay}.",
            _ => S.StatusText
        };
    }
}
