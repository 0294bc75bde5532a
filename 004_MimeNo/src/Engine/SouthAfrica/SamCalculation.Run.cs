/*
 * Works out the SAM capital figures for one run. The constructor indexes the SAM input rows by id
 * and builds a factor book that carries the run's overrides. Run then calls the steps in a fixed
 * order, and each step writes into the summary S or the output tables of _out. The insurer type
 * and the rand rate are settled first, because later steps classify by the liability profiles and
 * scale rand thresholds by _rand. The MCR reads S.Scr, so it comes after the SCR, and own funds
 * come last because they read the MCR and the risk margin. Findings are collected through Issue as
 * coverage issues.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

/// <summary>
/// The South African Prudential Standards' SCR, MCR and own funds for one run, worked from the shared
/// calculation package and the <see cref="SamInputs"/> of the run. Rand thresholds, such as the
/// R15 million absolute minimum MCR, are converted to the run's reporting currency.
/// </summary>
internal sealed partial class SamCalculation
{
    // Entities without a credit rating, set apart for the concentration screen.
    private readonly HashSet<string> _unratedForConcentration = new(StringComparer.OrdinalIgnoreCase);

    // Equity-risk shares of CIS funds and of derivatives, by id.
    private readonly Dictionary<string, double> _cisEquity = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _derivativeEquity = new(StringComparer.Ordinal);

    // The headline figures; per-item tables feed the output sheets.
    private readonly SamCalculationPackage _out = new();

    // Classification profile per liability id, resolved in ResolveInsurerType.
    private readonly Dictionary<string, SamLiabilityProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

    // Insurer type and home currency of the run, resolved at the top of Run.
    private string _type = "Life";
    private string _home = "ZAR";

    // Reporting-currency amount of one rand: 1 for a ZAR run or when no rate is found (see ResolveRand).
    private double _rand = 1d;
    private readonly Dictionary<string, LiabilityInput> _liabilityInputs = new(StringComparer.OrdinalIgnoreCase);

    // Liability block id -> the share of its best estimates the reinsurers take on.
    private Dictionary<string, double> _reinsuranceShare = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Asset, liability, other-liability and trade rows are indexed by their own ids through
    /// CanadaCommon.ById. A run with no SAM inputs gets an empty SamInputs, so later steps read
    /// defaults instead of null.
    /// </summary>
    public SamCalculation(RunModel run, CalculationPackage shared)
    {
        _run = run;
        _shared = shared;
        _inputs = run.Sam ?? new SamInputs();
        _book = new CanadaFactorBook("SAM", _inputs.FactorOverrides);
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _otherLines = CanadaCommon.ById(_inputs.OtherLiabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
    }

    private SamSummary S => _out.Summary;

    /// <summary>
    /// An item left blank reads as zero. CalculateMcr reads FutureDiscretionaryBenefits and
    /// WithProfitsFloorFactor through _inputs.Item directly, because there a blank must fall back
    /// to a computed value rather than to zero.
    /// </summary>
    private double Item(string key) => _inputs.Item(key) ?? 0d;

    /// <summary>
    /// Records a finding on the coverage table of the output package; the run goes on afterwards.
    /// </summary>
    private void Issue(string severity, string area, string itemId, string message)
        => _out.CoverageIssues.Add(new CanadaCoverageIssue
        {
            Severity = severity,
            Area = area,
            ItemId = itemId,
            Message = message,
        });

    /// <summary>
    /// Appends to any existing note with a space, and Trim drops the leading space when the note
    /// was empty: a first note "A" reads "A", and a second "B" then gives "A B".
    /// </summary>
    private static void Note(SamAssetChargeResult row, string text)
        => row.CoverageNote = (row.CoverageNote + " " + text).Trim();

    /// <summary>
    /// Joins liability-row notes by the same rule as asset-row notes.
    /// </summary>
    private static void Note(SamLiabilityChargeResult row, string text)
        => row.CoverageNote = (row.CoverageNote + " " + text).Trim();

    /// <summary>
    /// Only these two type strings count; a composite reinsurer and the non-life types do not.
    /// </summary>
    private bool IsLifeInsurer => _type is "Life" or "Life reinsurer";

    public SamCalculationPackage Run()
    {
        // Marked calculated and complete up front; the steps below report their findings through
        // Issue.
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
        // A blank home currency means rand; anything else is trimmed and upper-cased, so " usd "
        // becomes "USD".
        _home = string.IsNullOrWhiteSpace(_inputs.Settings.HomeCurrency)
            ? "ZAR"
            : _inputs.Settings.HomeCurrency!.Trim().ToUpperInvariant();
        S.HomeCurrency = _home;
        // Order matters here. The profiles and _rand feed the charge steps, AggregateBscr reads
        // the market, life and non-life results set before it, and CalculateMcr reads S.Scr, so it
        // must follow CalculateScr.
        ResolveInsurerType();
        ResolveRand();
        CalculateAssets();
        CalculateDerivatives();
        CalculateFinancing();
        PrepareLiabilities();
        CalculateInterestRate();
        CalculateIlliquidityPremium();
        CalculateEquity();
        CalculateSpreadDefault();
        CalculateCurrency();
        CalculateConcentration();
        CalculateLife();
        CalculateNonLife();
        AggregateMarket();
        AggregateBscr();
        CalculateOperational();
        CalculateParticipations();
        CalculateTechnicalProvisions();
        CalculateScr();
        CalculateMcr();
        CalculateOwnFunds();
        Finish();
        // Read only after every step has drawn its factors from the book.
        _out.Factors = _book.UsedFactors();
        // Counts built-in factors whose citation is flagged as a model assumption. An overridden
        // factor is not counted, because the insurer has supplied its own value.
        S.ModelAssumptionsUsed = _out.Factors.Count(x => !x.Overridden && SamFactors.FlagKind(x.Citation) == "model assumption");
        if (S.ModelAssumptionsUsed > 0)
        {
            Issue("Information", "Factors", string.Empty,
                $"{S.ModelAssumptionsUsed} built-in factor(s) of this run rest on a reading of the Prudential Standards or a choice they leave to the insurer (flagged Model assumption on the Factors used table): replace them on the SAM tab (Factor Overrides) where the insurer reads them otherwise.");
        }
        return _out;
    }

    /// <summary>The insurer type and the per-liability profiles the calculation classifies by.</summary>
    private void ResolveInsurerType()
    {
        // The normalized entry is empty when nothing usable was entered. In that case liabilities
        // are classified with Life as the fallback in this first pass.
        var entered = SamItemCatalog.NormalizeInsurerType(_inputs.Settings.InsurerType);
        var fallback = entered.Length > 0 ? entered : "Life";
        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var line);
            // A liability without a row on the SAM Liabilities input is still classified, with a
            // null line.
            _profiles[liability.Id] = SamClassifier.ResolveLiability(liability, line, fallback);
        }
        if (entered.Length > 0)
        {
            _type = entered;
            S.InsurerTypeSource = "SAM tab, Settings, InsurerType";
        }
        else
        {
            // Only profiles whose business came from the liability itself count as evidence. Those
            // that took the fallback would all say Life.
            var inferable = _profiles.Values.Where(x => !x.BusinessFromInsurerType).ToList();
            var hasLife = inferable.Any(x => x.Business == "Life");
            var hasNonLife = inferable.Any(x => x.Business == "Non-life");
            // Non-life is chosen only when there is non-life business and no life business. A mix,
            // or no evidence at all, gives Life.
            _type = hasNonLife && !hasLife ? "Non-life" : "Life";
            var basis = hasLife && hasNonLife
                ? "life and non-life business: a life insurer (set InsurerType for a composite reinsurer)"
                : hasNonLife ? "non-life business only"
                : hasLife ? "life business only"
                : "no identified insurance business";
            S.InsurerTypeSource = $"Inferred from the liabilities ({basis}; set InsurerType on the SAM tab)";
            if (_type == "Non-life")
            {
                // The profiles built from the fallback in the first pass used Life, so they are
                // redone with Non-life to match the inferred type.
                foreach (var liability in _run.Liabilities.Where(l => _profiles[l.Id].BusinessFromInsurerType))
                {
                    _liabilityLines.TryGetValue(liability.Id, out var line);
                    _profiles[liability.Id] = SamClassifier.ResolveLiability(liability, line, _type);
                }
            }
            if (hasLife && hasNonLife)
            {
                Issue("Information", "Settings", string.Empty,
                    "The liabilities hold life and non-life business: an insurer is licensed for one or the other (Insurance Act 2017); set InsurerType (a composite reinsurer may hold both).");
            }
        }
        S.InsurerType = _type;
    }

    /// <summary>The rand conversion of the run, as <see cref="_rand"/>.</summary>
    private void ResolveRand()
    {
        double? rate = null;
        // A rand reporting currency needs no conversion.
        if (string.Equals(_run.ReportingCurrency, "ZAR", StringComparison.OrdinalIgnoreCase))
        {
            rate = 1d;
        }
        else
        {
            try
            {
                var r = FxConverter.Rate(_run, "ZAR", _run.ReportingCurrency);
                // A zero, negative, NaN or infinite rate is treated as missing.
                if (double.IsFinite(r) && r > 0d)
                {
                    rate = r;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException)
            {
                // Only these three exception types from the rate lookup are absorbed; any other
                // exception propagates out of Run.
                rate = null;
            }
        }
        if (rate is null)
        {
            Issue("Warning", "Currency", string.Empty, $"No ZAR rate to {_run.ReportingCurrency}: the R15 million minimum and the AUM bands of the operational risk are applied to the {_run.ReportingCurrency} amount.");
        }
        // Without a usable rate, one rand counts as one unit of the reporting currency, so the
        // rand thresholds are applied at face value, as the warning states.
        _rand = rate ?? 1d;
        if (!string.Equals(_home, "ZAR", StringComparison.OrdinalIgnoreCase))
        {
            Issue("Information", "Settings", string.Empty, $"HomeCurrency is {_home}: the currency risk shocks the other currencies against {_home} (FSI 4.1 section 8 shocks them against the rand).");
        }
    }

    private void AggregateBscr()
    {
        var correlation = SamFactors.BscrCorrelation(_book);
        var risks = new[] { S.MarketRisk, S.LifeRisk, S.NonLifeRisk };
        // Negative module results are clipped to zero only in the undiversified sum. The
        // diversified BSCR passes the raw values to SamFactors.Aggregate.
        S.BscrUndiversified = risks.Sum(x => Math.Max(0d, x));
        S.Bscr = SamFactors.Aggregate(risks, correlation);
    }

    /// <summary>
    /// The minimum capital requirement (FSI 3): the life and non-life linear formulas, held within the
    /// floor and cap on the SCR and not below the absolute minimum, the higher of the rand amount and the
    /// expense share of the annual operating expenses.
    /// </summary>
    private void CalculateMcr()
    {
        // Other liability rows are left out, so only insurance blocks carry a linear MCR.
        var liabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability").ToList();
        var life = liabilities.Where(x => x.Business == "Life").ToList();
        double mcrLifeLinear = 0d;
        if (life.Count > 0)
        {
            var participatingTotal = life.Where(x => x.Product == "Participating").ToList();
            var participating = Math.Max(0d, participatingTotal.Sum(x => x.NetBestEstimate));
            // FDB is the entered item when present (clipped at zero), else the sum over the
            // participating rows, and never more than the participating best estimate. For
            // example, with a participating total of 100 and 150 entered, fdb is 100 and the
            // guaranteed part, participating - fdb, is 0.
            var fdb = Math.Min(participating, _inputs.Item("FutureDiscretionaryBenefits") is { } enteredFdb ? Math.Max(0d, enteredFdb) : participatingTotal.Sum(x => x.FutureDiscretionaryBenefits));
            // One factor applies to the guaranteed part and one to the discretionary part, and the
            // result is clipped at zero. It is zero when there are no participating rows.
            var withProfits = participatingTotal.Count > 0 ? Math.Max(0d, SamFactors.McrLifeParticipating(_book).Value * (participating - fdb) + SamFactors.McrLifeFdb(_book).Value * fdb) : 0d;
            // An entered floor factor wins. Otherwise the book's floor factor applies only when
            // participating rows exist. The floor is charged on the guaranteed part alone.
            var floor = (_inputs.Item("WithProfitsFloorFactor") is { } p ? Math.Max(0d, p) : participatingTotal.Count > 0 ? SamFactors.McrWithProfitsFloor(_book).Value : 0d) * (participating - fdb);
            var linked = SamFactors.McrLifeLinked(_book).Value;
            var guaranteed = SamFactors.McrLifeGuaranteed(_book).Value;
            var other = SamFactors.McrLifeOther(_book).Value;
            var capitalAtRisk = SamFactors.McrLifeCapitalAtRisk(_book).Value;
            foreach (var row in life)
            {
                // Negative best estimates add nothing to the linear charge, while the
                // capital-at-risk term is not clipped. Product picks the MCR class and its
                // best-estimate factor, and unknown products fall to C.3.
                var best = Math.Max(0d, row.NetBestEstimate);
                (row.McrClass, var linearFactor) = row.Product switch
                {
                    "Participating" => ("C.1.1", 0d),
                    "Linked" or "Market-related" => ("C.2.1", linked),
                    "Other investment" => ("C.2.2", guaranteed),
                    _ => ("C.3", other),
                };
                // Participating rows get a zero best-estimate factor, so in this pass they carry
                // only their capital-at-risk term. Their with-profits charge is added once for the
                // whole block below.
                row.McrLinear = linearFactor * best + capitalAtRisk * row.CapitalAtRisk;
                mcrLifeLinear += row.McrLinear;
            }
            // The with-profits charge is the higher of the formula and the floor, counted once for
            // all participating rows.
            mcrLifeLinear += Math.Max(withProfits, floor);
            if (participatingTotal.Count > 0)
            {
                foreach (var row in participatingTotal)
                {
                    // For the output table, the block charge is spread over the participating rows
                    // by positive best estimate. Rows of 60 and 40 under a charge of 10 get 6 and
                    // 4, plus their own capital-at-risk term. This leaves mcrLifeLinear unchanged,
                    // and with a near-zero total the rows keep their first-pass value.
                    row.McrLinear = participating > 1e-9
                        ? Math.Max(withProfits, floor) * Math.Max(0d, row.NetBestEstimate) / participating + capitalAtRisk * row.CapitalAtRisk
                        : row.McrLinear;
                }
            }
        }
        S.McrLinearLife = mcrLifeLinear;
        double mcrNonLifeLinear = 0d;
        // Non-life rows are pooled by MCR class, so the higher of the reserve and premium charges
        // is taken per class, not per row.
        foreach (var group in liabilities.Where(x => x.Business == "Non-life").GroupBy(x => SamFactors.McrClass(x.Line)))
        {
            var (bestFactor, premiumFactor) = SamFactors.McrNonLife(_book, group.Key);
            var best = group.Sum(x => Math.Max(0d, x.NetBestEstimate));
            var premium = group.Sum(x => x.PremiumLast12m);
            // Example: a reserve factor of 0.1 on 500 gives 50 and a premium factor of 0.2 on 300
            // gives 60, so the class needs 60.
            var requirement = Math.Max(bestFactor * best, premiumFactor * premium);
            mcrNonLifeLinear += requirement;
            var denominator = group.Sum(x => Math.Max(0d, x.NetBestEstimate) + x.PremiumLast12m);
            foreach (var row in group)
            {
                row.McrClass = group.Key;
                // The class charge is split by each row's positive best estimate plus its premium.
                // Rows of (100, 0) and (0, 100) in a class needing 60 get 30 each; an empty class
                // gives zero.
                row.McrLinear = denominator > 1e-9 ? requirement * (Math.Max(0d, row.NetBestEstimate) + row.PremiumLast12m) / denominator : 0d;
            }
        }
        S.McrLinearNonLife = mcrNonLifeLinear;
        S.McrLinear = mcrLifeLinear + mcrNonLifeLinear;
        var floorFactor = SamFactors.McrFloor(_book).Value;
        var capFactor = SamFactors.McrCap(_book).Value;
        // Floor and cap are shares of the SCR, and the combined MCR is the linear total held
        // between them.
        S.McrFloor = floorFactor * S.Scr;
        S.McrCap = capFactor * S.Scr;
        S.McrCombined = Math.Min(Math.Max(S.McrLinear, S.McrFloor), S.McrCap);
        var composite = _type == "Composite reinsurer";
        // The rand amount, chosen by the composite flag, is converted with _rand into the
        // reporting currency.
        var absoluteRand = SamFactors.AbsoluteMinimumRand(_book, composite).Value * _rand;
        var opex = Math.Max(0d, Item("AnnualOperatingExpenses"));
        var expenseFactor = SamFactors.AbsoluteMinimumExpenseShare(_book).Value;
        // The absolute minimum is the larger of the converted rand amount and the expense share of
        // operating expenses, with negative expenses counted as zero.
        S.AbsoluteMinimum = Math.Max(absoluteRand, expenseFactor * opex);
        // The source text shows the unconverted rand figure in millions next to the converted
        // amount.
        S.AbsoluteMinimumSource = $"max(R{SamFactors.AbsoluteMinimumRand(_book, composite).Value / 1e6:0} million = {absoluteRand:N0}, {expenseFactor:P0} × operating expenses {opex:N0}) (FSI 3)";
        // The final figure comes from SamEngine.Mcr, given the same linear total, SCR, factors and
        // absolute minimum used for the figures above.
        S.MinimumCapitalRequirement = SamEngine.Mcr(S.McrLinear, S.Scr, floorFactor, capFactor, S.AbsoluteMinimum);
        if (composite)
        {
            Issue("Information", "MCR", string.Empty, "Composite reinsurer: the life and non-life linear formulas are added and the 25%–45% corridor applied to the total SCR, which is the sum of the notional combined MCRs of FSI 3 section 9.");
        }
        if (opex <= 0d)
        {
            Issue("Information", "MCR", string.Empty, "No AnnualOperatingExpenses: the absolute minimum is the rand amount alone.");
        }
    }

    /// <summary>A block part of which is ceded under the run's reinsurance inputs.</summary>
    private bool IsReinsuredLine(SamLiabilityChargeResult x) => ReinsuranceAsset.ShareOf(_reinsuranceShare, x.LiabilityId) > 0;

    /// <summary>The subordinated liabilities counted as own funds of one tier: the Other Liabilities rows with
    /// that SAM_OwnFundsTier, at their value.</summary>
    private double SubordinatedInTier(string tier) => _out.Liabilities
        .Where(x => x.LiabilityKind == "Other liability" && x.OwnFundsTier == tier)
        .Sum(x => Math.Max(0d, x.BestEstimate));

    /// <summary>One line of the own funds table, numbered in order.</summary>
    private void Step(ref int order, string id, string text, string tier, double amount, string source)
        => _out.CapitalLines.Add(new CanadaCapitalLineResult { Order = ++order, LineId = id, Line = text, Tier = tier, Amount = amount, Source = source });

    /// <summary>Own funds per FSI 2.3: the excess of assets over liabilities on the SAM valuation, the deductions,
    /// the tiers and the eligible amounts for the SCR and the MCR.</summary>
    private void CalculateOwnFunds()
    {
        // Starts from the shared net assets and swaps the shared reinsurance recoverable for the
        // reinsurers' share on the SAM basis.
        var netAssets = CanadaCommon.NetAssets(_shared.Summary);
        var insuranceLiabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability").ToList();
        // When any insurance block is ceded under the SAM reinsurance inputs, the Reinsurance
        // asset rows are replaced by that share. Otherwise those rows stay in net assets.
        var fromInputs = insuranceLiabilities.Any(IsReinsuredLine);
        var grossBest = insuranceLiabilities.Sum(x => x.ReinsurersShare);
        var sharedBest = _shared.Summary.ReinsuranceRecoverables;
        var reinsuranceAssets = fromInputs ? _out.Assets.Where(x => x.Category == "Reinsurance asset").Sum(x => x.BalanceSheetValue) : 0d;
        // Example: a SAM-basis share of 300, a shared recoverable of 200 and Reinsurance asset
        // rows of 50 add 50.
        var reinsurerShare = grossBest - sharedBest - reinsuranceAssets;
        var valuationAdjustment = Item("ValuationAdjustment");
        var tiered = SamItemCatalog.OwnFundsTiers.Sum(x => SubordinatedInTier(x));
        // Beyond the reinsurance swap, the excess of assets over liabilities takes off the
        // prescribed-curve and illiquidity adjustments, the risk margin and any entered valuation
        // adjustment.
        var valuation = netAssets + reinsurerShare - _curveValuationAdjustment - S.IlliquidityAdjustment - S.RiskMargin - valuationAdjustment;
        var assetDeductions = _out.Assets.Sum(x => x.Deduction);
        // The remainder is the positive intangible balances less the deductions of all asset rows.
        // With 100 of intangibles and 80 deducted, 20 remains and is placed in Tier 3.
        var intangibles = _out.Assets.Where(x => x.Category == "Intangible asset").Sum(x => Math.Max(0d, x.BalanceSheetValue)) - assetDeductions;
        var dividends = Math.Max(0d, Item("ForeseeableDividends"));
        var other = Math.Max(0d, Item("OtherDeductions"));
        var restricted = Math.Max(0d, Item("Tier1RestrictedCapital"));
        var tier2 = Math.Max(0d, Item("Tier2BasicOwnFunds"));
        var tier3 = Math.Max(0d, Item("Tier3BasicOwnFunds"));
        S.NetAssets = netAssets;
        S.ExcessOfAssetsOverLiabilities = valuation;
        S.Deductions = assetDeductions + dividends + other;
        // Subordinated Other Liabilities rows add to their own tier, on top of any entered amount.
        S.Tier1Restricted = restricted + SubordinatedInTier("Tier 1 restricted");
        S.Tier2 = tier2 + SubordinatedInTier("Tier 2");
        S.Tier3 = tier3 + SubordinatedInTier("Tier 3") + Math.Max(0d, intangibles);
        // The entered restricted, Tier 2 and Tier 3 amounts and the intangible remainder are taken
        // out of Tier 1 unrestricted, so they reclassify part of the excess rather than add to it.
        // Only subordinated rows in Tier 1 are added back, and the result can be negative.
        S.Tier1Unrestricted = valuation - S.Deductions - restricted - tier2 - tier3 - Math.Max(0d, intangibles) + SubordinatedInTier("Tier 1");
        S.AncillaryOwnFunds = Math.Max(0d, Item("Tier2AncillaryOwnFunds"));
        S.BasicOwnFunds = S.Tier1Unrestricted + S.Tier1Restricted + S.Tier2 + S.Tier3;
        // Ancillary own funds go in with Tier 2 for the SCR limits, and the fourth returned value
        // is discarded.
        var (restrictedEligible, tier2Scr, tier3Scr, _) = SamEngine.EligibleForScr(S.Tier1Unrestricted, S.Tier1Restricted, S.Tier2 + S.AncillaryOwnFunds, S.Tier3, S.Scr, SamFactors.Tier1RestrictedMaximum(_book).Value, SamFactors.Tier3MaximumScr(_book).Value, SamFactors.Tier2Tier3MaximumScr(_book).Value);
        S.EligibleTier1Restricted = restrictedEligible;
        S.EligibleTier2Scr = tier2Scr;
        S.EligibleTier3Scr = tier3Scr;
        S.EligibleOwnFundsScr = S.Tier1Unrestricted + restrictedEligible + tier2Scr + tier3Scr;
        // With negative Tier 1 unrestricted, Tier 2 and Tier 3 are dropped from the SCR figure.
        if (S.Tier1Unrestricted < 0d) {
            S.EligibleOwnFundsScr = S.Tier1Unrestricted + restrictedEligible;
        }
        var tier1Floor = SamFactors.Tier1MinimumMcr(_book).Value;
        // For the MCR, only basic Tier 2 counts, plus the restricted Tier 1 that did not fit
        // within its SCR limit; ancillary funds are left out.
        var basicForMcr = S.Tier2 + (S.Tier1Restricted - restrictedEligible);
        // The cap keeps Tier 1 at its minimum share of the MCR: with a factor of 0.8 and an MCR of
        // 1,000, at most 200 counts.
        S.EligibleTier2Mcr = Math.Min(Math.Max(0d, basicForMcr), (1d - tier1Floor) * S.MinimumCapitalRequirement);
        // Tier 2 counts toward the MCR only while Tier 1 unrestricted is positive.
        S.EligibleOwnFundsMcr = S.Tier1Unrestricted + restrictedEligible + (S.Tier1Unrestricted > 0d ? S.EligibleTier2Mcr : 0d);
        // Step pre-increments the counter, so the first line is numbered 1 and the table follows
        // the order of the calls below.
        var order = 0;
        Step(ref order, "NetAssets", "Net assets of the shared valuation", string.Empty, netAssets, $"Assets with the reinsurers' share of the best estimates ({sharedBest:N0}), less the risk-free best estimate (gross), other, derivative and financing liabilities");
        Step(ref order, "ReinsurersShare", "Add: reinsurers' share on the SAM basis less the shared one", string.Empty, reinsurerShare, reinsuranceAssets != 0d ? $"Best estimate × reinsurance share ({grossBest:N0}) less the shared one ({sharedBest:N0}) and the Reinsurance asset rows it replaces ({reinsuranceAssets:N0})" : fromInputs ? $"Best estimate × reinsurance share ({grossBest:N0}) less the shared one ({sharedBest:N0}); the technical provisions are net of reinsurance" : "No reinsurance share on the blocks: the Reinsurance asset rows, if any, stay in the net assets");
        // Optional lines appear only when their amount is nonzero beyond 1e-9, or positive.
        // Amounts that lower own funds are shown negated.
        if (Math.Abs(_curveValuationAdjustment) > 1e-9)
        {
            Step(ref order, "PrescribedCurve", "Less: best estimates on the PA Government Bond Curve", string.Empty, -_curveValuationAdjustment, "Gross best estimates on the SAM curve less the shared values; the reinsurers' share above is on the SAM curve too (FSI 2.2 13.1)");
        }
        if (Math.Abs(S.IlliquidityAdjustment) > 1e-9)
        {
            // The premium is shown in basis points, so 0.0035 reads 35 bp.
            Step(ref order, "IlliquidityPremium", "Add: illiquidity premium on eligible annuities", string.Empty, -S.IlliquidityAdjustment, $"{S.IlliquidityPremium * 10000d:0.#} bp × duration × net best estimate (FSI 2.2 13.7–13.8)");
        }
        Step(ref order, "RiskMargin", "Less: risk margin", string.Empty, -S.RiskMargin, S.RiskMarginSource);
        if (Math.Abs(valuationAdjustment) > 1e-9)
        {
            Step(ref order, "ValuationAdjustment", "Less: valuation adjustment", string.Empty, -valuationAdjustment, "SAM tab, ValuationAdjustment");
        }
        Step(ref order, "Excess", "Excess of assets over liabilities", string.Empty, valuation, "FSI 2.1 and 2.2 valuation");
        if (tiered > 0d)
        {
            Step(ref order, "Subordinated", "Add: subordinated liabilities in own funds", string.Empty, tiered, "Other Liabilities rows with SAM_OwnFundsTier");
        }
        Step(ref order, "Intangibles", "Less: intangible assets deducted", string.Empty, -assetDeductions, "80% of the Intangible asset rows (FSI 2.3 section 8)");
        if (dividends > 0d)
        {
            Step(ref order, "Dividends", "Less: foreseeable dividends", string.Empty, -dividends, "SAM tab, ForeseeableDividends");
        }
        if (other > 0d)
        {
            Step(ref order, "OtherDeductions", "Less: other deductions", string.Empty, -other, "SAM tab, OtherDeductions");
        }
        Step(ref order, "BasicOwnFunds", "Basic own funds", string.Empty, S.BasicOwnFunds, "FSI 2.3 section 6");
        Step(ref order, "Tier1", "Tier 1 unrestricted", "Tier 1", S.Tier1Unrestricted, "Basic own funds less the restricted Tier 1, Tier 2 and Tier 3 items and the intangible assets left after the deduction");
        Step(ref order, "Tier1Restricted", "Tier 1 restricted (other paid-in capital)", "Tier 1", S.Tier1Restricted, $"Eligible {restrictedEligible:N0}: at most 20% of Tier 1 (FSI 2.3 9.2)");
        Step(ref order, "Tier2", "Tier 2 (basic and ancillary)", "Tier 2", S.Tier2 + S.AncillaryOwnFunds, $"Eligible for the SCR {tier2Scr:N0}; for the MCR {S.EligibleTier2Mcr:N0} (basic only, at most 20% of the MCR)");
        // The Tier 3 note mentions the intangible remainder only when there is one.
        Step(ref order, "Tier3", "Tier 3", "Tier 3", S.Tier3, $"Eligible for the SCR {tier3Scr:N0} (at most 15% of the SCR); not for the MCR" + (intangibles > 1e-9 ? $"; includes the 20% of the intangible assets left after the deduction, {intangibles:N0} (FSI 2.3 section 8)" : string.Empty));
        Step(ref order, "EligibleScr", "Eligible own funds for the SCR", string.Empty, S.EligibleOwnFundsScr, "Tier 2 and Tier 3 at most 50% of the SCR (FSI 2.3 9.2)");
        Step(ref order, "EligibleMcr", "Eligible own funds for the MCR", string.Empty, S.EligibleOwnFundsMcr, "Tier 1 at least 80% of the MCR (FSI 2.3 9.3)");
    }
}
