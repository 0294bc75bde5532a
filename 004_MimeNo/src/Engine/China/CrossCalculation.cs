/*
 * Computes a C-ROSS solvency result for one run from the shared valuation and the CROSS inputs.
 * Assets, derivatives, financing transactions and liabilities are classified and charged with
 * factors read through a factor book that applies any overrides. The charges are then aggregated
 * into market, credit and insurance risk, minimum capital, tiered actual capital and solvency
 * ratios. Run is the public entry point and calls the steps in a fixed order, because each step
 * reads rows and summary figures that earlier steps wrote into the shared output package. The
 * state shared across steps is the output package, the resolved company type, the CNY rate and the
 * per-liability line and input caches.
 */
namespace MimeNo.Engine.China;

using MimeNo.Engine.Canada;
using MimeNo.Models;

/// <summary>
/// One instance serves one run. Run adds rows to lists it never clears, so a second call on the
/// same instance appends a second set of rows to the same package.
/// </summary>
internal sealed class CrossCalculation
{
    /// <summary>
    /// Separators accepted in a list of hedged asset ids. Entries are trimmed and empty entries are
    /// dropped, so "A1, A2;;A3" gives three ids.
    /// </summary>
    private static readonly char[] SplitCharacters = [',', ';', '|'];

    /// <summary>
    /// Output package built step by step. Its Summary (aliased as S) and its row lists are written
    /// by one step and read by later ones, which is why the order of calls in Run matters.
    /// </summary>
    private readonly CrossCalculationPackage _out = new();
    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly CrossInputs _inputs;
    /// <summary>
    /// Every factor lookup goes through this book. That lets Run list the factors used, and lets
    /// Finish report overrides that were never used or were used without a reason.
    /// </summary>
    private readonly CanadaFactorBook _book;
    /// <summary>
    /// Detail lines keyed by item id. Lookups use TryGetValue, so an item without a detail line
    /// gets null, and each step then falls back to its own default for every null field.
    /// </summary>
    private readonly Dictionary<string, CrossAssetLineInput> _assetLines;
    private readonly Dictionary<string, CrossLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, CrossTradeLineInput> _tradeLines;
    /// <summary>
    /// Line of business and its source for each liability id. It is filled at the start of Run so
    /// the company type can be inferred before the liabilities are prepared; keys are
    /// case-insensitive.
    /// </summary>
    private readonly Dictionary
        <string, (string Line, string Source)> _lines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaced in ResolveCompanyType. "Life" switches interest rate risk from duration factors to
    /// curve scenarios, and "Reinsurer" changes the default business of liabilities and adds the
    /// life trace in Finish.
    /// </summary>
    private string _type = "Property and casualty";
    private string _home = "CNY";
    /// <summary>
    /// Rate between CNY and the reporting currency, set in ResolveSize. It stays 1 when no usable
    /// rate is found, so the CNY bands and thresholds then apply to reporting-currency amounts as
    /// they stand.
    /// </summary>
    private double _cny = 1;
    /// <summary>
    /// Total assets in the reporting currency, set in ResolveSize. It is the base of the real
    /// estate concentration limit, and divided by the CNY rate it gives the size used for bands and
    /// thresholds.
    /// </summary>
    private double _totalAssets;
    /// <summary>
    /// Liability inputs by id, filled in PrepareLiabilities. The non-life and life steps read it
    /// with the indexer, which throws for an id that was not added there.
    /// </summary>
    private readonly Dictionary<string, LiabilityInput> _liabilityInputs = new(StringComparer.OrdinalIgnoreCase);

    public CrossCalculation(RunModel run, CalculationPackage shared)
    {
        _run = run;
        _shared = shared;
        // When the run has no CROSS inputs, an empty set is used instead. Every item then reads as
        // absent and every setting falls to its default.
        _inputs = run.Cross ?? new CrossInputs();
        _book = new CanadaFactorBook("C-ROSS", _inputs.FactorOverrides);
        _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
        _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
        _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
    }

    private CrossSummary S => _out.Summary;
    /// <summary>
    /// An absent item reads as 0. Steps that must tell an absent item from a zero one call
    /// _inputs.Item directly and test for null.
    /// </summary>
    private double Item(string key) => _inputs.Item(key) ?? 0;
    /// <summary>
    /// Compares exactly against the normalized type string set in ResolveCompanyType.
    /// </summary>
    private bool IsLife => _type == "Life";

    /// <summary>
    /// Records a coverage issue. Finish turns a Complete status into Partial when any issue has
    /// severity "Warning"; "Information" issues leave the status unchanged.
    /// </summary>
    private void Issue(string severity, string area, string itemId, string message) =>
        _out.CoverageIssues.Add(new CanadaCoverageIssue
        {
            Severity = severity, Area = area, ItemId = itemId, Message = message
        });

    public CrossCalculationPackage Run()
    {
        // Status starts as Complete. Steps that cannot measure a risk set it to Partial directly,
        // and Finish downgrades it when any warning was raised.
        S.Calculated = true;
        S.Status = CanadaCalculationStatus.Complete;
        S.EntityName = _inputs.Settings.EntityName ?? string.Empty;

        // A blank home currency defaults to CNY. The value is trimmed and upper-cased so the
        // foreign exchange step can compare it against position currencies.
        _home = string.IsNullOrWhiteSpace(_inputs.Settings.HomeCurrency)
            ? "CNY" : _inputs.Settings.HomeCurrency.Trim().ToUpperInvariant();
        S.HomeCurrency = _home;

        // Each run liability's line is resolved once here, using its detail line when one exists.
        // A later liability with the same id, compared without case, replaces the earlier entry.
        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var line);
            _lines[liability.Id] = CrossClassifier.ResolveLine(liability, line);
        }

        // ResolveCompanyType reads the lines cached above. ResolveSize must come before the asset
        // and concentration steps, which use the CNY rate and the total assets in CNY.
        ResolveCompanyType();
        ResolveSize();
        CalculateAssets();
        CalculateConcentration();
        CalculateDerivatives();
        CalculateFinancing();
        // Runs after the asset steps because it checks the asset rows for reinsurance asset
        // categories, and before the non-life and life steps, which read the liability rows it
        // creates.
        PrepareLiabilities();
        CalculateNonLife();
        CalculateLife();
        // Runs after every row exists because it writes the scenario changes onto asset,
        // derivative, financing and liability rows. It and the foreign exchange step must precede
        // AggregateMarketAndCredit, which reads both risks into the market vector.
        CalculateInterestRate();
        CalculateForeignExchange();
        AggregateMarketAndCredit();
        // MinimumCapital needs the life, non-life, market and credit risks. CalculateCapital then
        // reads the life insurance risk for the risk margin, and Finish divides the capital by the
        // minimum capital.
        MinimumCapital();
        CalculateCapital();
        Finish();
        // Taken after every step so the list holds each factor looked up during the run.
        _out.Factors = _book.UsedFactors();
        return _out;
    }

    private void ResolveCompanyType()
    {
        // An explicitly set company type wins. Otherwise the type is inferred: any cached line
        // that is a life line gives "Life", and anything else gives "Property and casualty".
        // "Reinsurer" can only come from the setting.
        var normalized = CrossItemCatalog.NormalizeCompanyType(_inputs.Settings.CompanyType);
        if (normalized.Length > 0)
        {
            _type = normalized;
            S.CompanyTypeSource = "CROSS tab, Settings, CompanyType";
        }
        else
        {
            var hasLife = _lines.Values.Any(x => CrossItemCatalog.IsLifeLine(x.Line));
            _type = hasLife ? "Life" : "Property and casualty";
            S.CompanyTypeSource = hasLife
                ? "Inferred: the run holds long-term life business (set CompanyType on the CROSS tab)"
                : "Inferred: no long-term life business (set CompanyType on the CROSS tab)";
        }
        S.CompanyType = _type;
    }

    private void ResolveSize()
    {
        double? cnyRate = null;
        // A CNY reporting currency takes a rate of 1 without a lookup.
        if (string.Equals(_run.ReportingCurrency, "CNY", StringComparison.OrdinalIgnoreCase))
            cnyRate = 1;
        else
            try
            {
                // A failure of one of the three listed exception types leaves the rate null, and
                // any other exception propagates. A rate that is not finite or not positive is
                // discarded in the same way.
                var rate = FxConverter.Rate(_run, "CNY", _run.ReportingCurrency);
                if (double.IsFinite(rate) && rate > 0) cnyRate = rate;
            }
            catch (Exception exception) when (exception is InvalidOperationException
                                              or KeyNotFoundException
                                              or ArgumentException)
            {
            }

        if (cnyRate is null)
            Issue("Warning", "Size", string.Empty,
                $"No CNY rate to {_run.ReportingCurrency}: the CNY size bands and concentration thresholds are applied to the {_run.ReportingCurrency} amounts.");

        // Falls back to 1 after the warning, so the CNY comparisons then use unconverted amounts.
        _cny = cnyRate ?? 1;
        // The TotalAssets item on the CROSS tab overrides the shared summary. With a rate of 2,
        // for example, total assets of 1,000 count as 500 in the CNY bands, and
        // CalculateConcentration turns a CNY threshold of 100 back into 200.
        _totalAssets = _inputs.Item("TotalAssets") ?? _shared.Summary.TotalAssets;
        S.TotalAssetsCny = _totalAssets / _cny;
    }

    // ------------------------------------------------------------------ assets

    private void CalculateAssets()
    {
        // Iteration follows the shared valuation results. A result with no matching run asset is
        // skipped and produces no row.
        var assets = CanadaCommon.ById(_run.Assets, x => x.Id);
        foreach (var result in _shared.Assets)
        {
            if (!assets.TryGetValue(result.Id, out var asset)) continue;
            _assetLines.TryGetValue(asset.Id, out var line);
            // Gives the category, rating row and duration, each with the source it came from. All
            // of these drive the factor choices in Charge.
            var profile = CrossClassifier.Classify(_run, asset, result, line, _home);
            // An empty account falls back to "General" below. Only "Participating" and "Universal"
            // accounts enter the loss-absorbing effect in MinimumCapital.
            var account = CrossItemCatalog.NormalizeAccount(line?.Account);
            // The counterparty comes from the detail line first, then the issuer group, then the
            // issuer. When all of them are blank it is empty, and an empty counterparty keeps the
            // holding out of the counterparty concentration groups.
            var counterparty = !string.IsNullOrWhiteSpace(line?.Counterparty)
                ? line.Counterparty.Trim()
                : !string.IsNullOrWhiteSpace(asset.IssuerGroup)
                    ? asset.IssuerGroup.Trim()
                    : (asset.Issuer ?? string.Empty).Trim();

            // BalanceSheetValue keeps the sign, while Exposure is floored at 0. Every charge is
            // exposure × factor, so a negative balance ends with zero charges.
            var row = new CrossAssetChargeResult
            {
                AssetId = asset.Id,
                AssetName = asset.Name,
                AssetClass = asset.AssetClass,
                Currency = asset.Currency,
                Category = profile.Category,
                CategorySource = profile.CategorySource,
                Rating = profile.RatingRow,
                RatingSource = profile.RatingSource,
                Counterparty = counterparty,
                Account = account.Length > 0 ? account : "General",
                BalanceSheetValue = result.BaseValue,
                Exposure = Math.Max(0, result.BaseValue),
                Duration = profile.Duration,
                DurationSource = profile.DurationSource,
                InterestDuration = // Annex 1 Art. 19(2): a floating-rate security uses the duration to its next rate reset
                    // unless a duration is entered; for interest rate risk only.
                    line?.Duration is not null
                        ? null
                        : FixedIncomeDurations.FloatingRateDuration(_run, asset, result)?.Value,
                InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(asset)
            };

            // A rated overseas retrocession asset gets its rating re-derived from the asset, the
            // entered rating and the credit quality step, replacing the classifier's rating row.
            if (profile.Category == "Retrocession asset — overseas retrocessionaire (rated)")
            {
                (row.Rating, row.RatingSource) = CrossClassifier.RetrocessionRating(
                    asset, line?.Rating, result.Cqs);
            }

            // Charges are set per row here. The equity factor k1 needs the whole listed-share
            // portfolio, so it is applied only after the loop.
            Charge(row, line);
            if (result.BaseValue < 0) // Annex 1 Art. 12: a negative balance is the adjacent (opposite) item
                row.CoverageNote = (row.CoverageNote + " Negative balance: no charge.").Trim();
            _out.Assets.Add(row);
        }

        // Annex 4 Rule 8 Art. 26: equity characteristic factor k1, computed from the
        // portfolio of listed equity shares and applied to their market risk factors.
        ApplyEquityK1();
    }

    /// <summary>
    /// Appends to the row's note with a space and trims, so the first note has no leading space.
    /// </summary>
    private static void Note(CrossAssetChargeResult row, string text) =>
        row.CoverageNote = (row.CoverageNote + " " + text).Trim();

    /// <summary>
    /// At most one market risk branch applies to a row: equity, domestic property or overseas. The
    /// interest rate, spread and default blocks are independent, so one row can carry all four
    /// charges. Each charge is the row's exposure times its factor.
    /// </summary>
    private void Charge(CrossAssetChargeResult row, CrossAssetLineInput? line)
    {
        var category = row.Category;
        var exposure = row.Exposure;

        // ---- market risk ----
        if (CrossItemCatalog.IsDomesticEquity(category))
        {
            // The factor depends on the category and, where it is given, the holding period.
            var factor = CrossFactors.Equity(_book, category, line?.HoldingYears);
            SetMarket(row, "Equity", factor.Value, 0);

            // The is-pattern binds before &&, so the note is added for any of the three categories
            // when no holding period is entered.
            if (category is "Listed equity — CSI 300 constituent" or "Listed equity — CSI Dividend Low Volatility 100 constituent"
                or "Listed equity — STAR Market" && line?.HoldingYears is null)
                Note(row, "No CROSS_HoldingYears: the long-holding relief of 金规〔2025〕24号 is not applied.");
        }
        else if (CrossItemCatalog.IsDomesticProperty(category))
        {
            // Only investment property in other locations carries an extra k; every other domestic
            // property gets k = 0.
            var k = category == "Investment property — other location"
                ? CrossFactors.RealEstateOtherLocationK(_book).Value
                : 0;
            SetMarket(row, "Real estate", CrossFactors.RealEstate(_book).Value, k);
        }
        else if (CrossItemCatalog.IsOverseas(category))
        {
            // Only a normalized "Emerging" value selects the emerging k. A blank market is treated
            // as developed and noted. Any other value is also treated as not emerging, without a
            // note.
            var market = CrossItemCatalog.NormalizeMarket(line?.Market);
            var emerging = market == "Emerging";
            // The market risk type splits overseas holdings between fixed income and equity or
            // real estate, and AggregateMarketAndCredit sums each type separately.
            var k = CrossFactors.OverseasMarketK(_book, category, emerging).Value;
            SetMarket(
                row,
                CrossItemCatalog.IsOverseasFixedIncome(category)
                    ? "Overseas fixed income"
                    : "Overseas equity and real estate",
                CrossFactors.Overseas(_book, category).Value,
                k);
            if (market.Length == 0) Note(row, "No CROSS_Market: a developed market is assumed.");
        }

        // ---- interest rate risk ----
        // Annex 1 Arts. 18-19: tradable fixed-income assets are ordinary items of the
        // source-of-risk factor RF0(D). A floating-rate security is charged on the
        // duration to the next rate reset (Annex 1 Art. 19(2)).
        if (!IsLife && IsInterestRateAsset(category))
        {
            // Applies to non-life companies only; a life company measures interest rate risk by
            // curve scenarios in CalculateInterestRate. A floating-rate duration to reset takes
            // priority over the classifier's duration.
            var rateDuration = row.InterestDuration ?? row.Duration;
            // A missing or non-positive duration gives no charge. If a floating-rate duration
            // exists but is not positive, the security re-fixes at once and is noted as such.
            if (rateDuration is > 0)
            {
                row.InterestFactor = CrossFactors.InterestFactor(
                    _book, rateDuration.Value, out var source);
                // For example, an exposure of 1,000 with a factor of 0.02 gives an interest rate
                // charge of 20.
                row.InterestCharge = exposure * row.InterestFactor.Value;

                if (row.InterestDuration is not null)
                    Note(row, $"Floating rate: the interest rate factor uses its duration to the next reset, {rateDuration.Value:0.00} years; the spread factor its spread duration.");
            }
            else if (row.InterestDuration is not null)
                Note(row, "Floating rate re-fixed at once: no interest rate charge.");
            else
                Note(row, "No duration: no interest rate charge (enter CROSS_Duration).");
        }

        // ---- credit spread risk ----
        if (CrossItemCatalog.IsSpreadDebt(category))
        {
            // No spread charge is set without a positive duration.
            if (row.Duration is > 0)
            {
                var spread = CrossFactors.SpreadFactor(
                    _book, category, row.Rating, row.Duration.Value, out var source);
                // A green bond adds GreenK to 1. With a base spread factor of 0.02 and a GreenK of
                // −0.1, for example, the spread factor becomes 0.018.
                var greenRelief = line?.Green == true ? CrossFactors.GreenK(_book).Value : 0;
                row.SpreadFactor = spread * (1 + greenRelief);
                row.SpreadCharge = exposure * row.SpreadFactor.Value;
                if (greenRelief != 0) Note(row, $"Green bond: spread factor × (1 − 0.1).");
            }
            else
                Note(row, "No duration: no spread charge (enter CROSS_Duration).");
        }

        // ---- default risk ----
        var defaultFactor = CrossFactors.Default(
            _book, category, row.Rating, line?.CapitalRatio, line?.AgeMonths, out var defaultSource);

        // Default returns null for categories without a default charge, and such rows keep no
        // default factor or charge.
        if (defaultFactor is not null)
        {
            var value = defaultFactor.Value;
            // These two categories scale the factor by the plan and layer adjustments and cap it
            // at 1. With a factor of 0.1, a LayerK of 0.05, three layers and no plan k, for
            // example, the layer relief is 0.1 and the factor becomes 0.1 × 1.1 = 0.11.
            if (category is "Non-basic asset — debt (looked through)" or "Infrastructure debt investment plan")
            {
                // Annex 2 Rule 7 Art. 24: non-basic asset credit charge increases as the
                // number of value-creation layers grows.
                var layers = Math.Max(1d, line?.Layers ?? 1);
                // The number of layers is floored at 1, so one layer or a missing entry adds
                // nothing. Each layer beyond the first adds one LayerK.
                var layerRelief = (layers - 1) * CrossFactors.LayerK(_book).Value;
                var planRelief = category == "Infrastructure debt investment plan"
                    ? CrossFactors.DebtInvestmentPlanK(_book).Value
                    : 0;
                value = Math.Min(1, defaultFactor.Value * (1 + planRelief + layerRelief));
                if (layers > 1) Note(row, $"{layers:0} layers: K_p = {layerRelief:0.0#} (Rule 7).");
            }

            row.DefaultFactor = value;
            row.DefaultCharge = exposure * value;
            if (defaultSource.Length > 0) Note(row, $"Default factor on {defaultSource}.");

            // The band of a deposit depends on the bank's capital ratio. This note prompts for it,
            // except for large state-owned or policy banks, which are not banded by it.
            if (CrossItemCatalog.IsDeposit(category) && line?.CapitalRatio is null
                && category != "Deposit — large state-owned or policy bank")
                Note(row, "Enter the bank's capital adequacy ratio in CROSS_CapitalRatio for its band.");
        }

        if (category == "Other asset (no charge)")
            Note(row, "Other asset: no C-ROSS charge. Set CROSS_Category if it carries market or credit risk.");
        else if (category == "Non-admitted asset (no charge)")
            Note(row, "Non-admitted: no charge; deduct it with NonAdmittedAssets on the CROSS tab.");
    }

    /// <summary>
    /// Categories that take the duration-based interest rate charge. Its text must match the
    /// category strings produced by the classifier exactly.
    /// </summary>
    private static bool IsInterestRateAsset(string c) =>
        c is "Government bond (CGB, local government, central bank)" or "Policy-bank bond"
            or "Government-supported agency bond" or "Corporate or financial bond" or
            "Non-basic asset — debt (looked through)" or "Infrastructure debt investment plan";

    /// <summary>
    /// MarketK and MarketBaseFactor are kept apart so that ApplyEquityK1 can add to k and recompute
    /// the factor from the base. The factor is base × (1 + k); a base of 0.3 with k = 0.1, for
    /// example, gives 0.33.
    /// </summary>
    private static void SetMarket(CrossAssetChargeResult row, string type, double baseFactor, double k)
    {
        row.MarketRiskType = type;
        row.MarketBaseFactor = baseFactor;
        row.MarketK = k;
        row.MarketFactor = baseFactor * (1 + k);
        row.MarketCharge = row.Exposure * row.MarketFactor.Value;
    }

    // Annex 4 Rule 8 Art. 26 - the equity characteristic factor k1 is a single k for
    // the directly held listed shares as a portfolio.
    private void ApplyEquityK1()
    {
        // Only listed shares with positive exposure form the portfolio. When there are none, k1 is
        // not computed and S.EquityK1 keeps its default.
        var listed = _out.Assets
            .Where(x => CrossItemCatalog.IsListedShare(x.Category) && x.Exposure > 0)
            .ToList();
        if (listed.Count == 0) return;

        // A missing or non-positive cost stops the step and leaves k1 at 0. It also keeps the
        // division by cost below from dividing by zero.
        if ((_inputs.Item("ListedEquityCost") ?? 0) <= 0)
        {
            Issue("Information", "Equity price risk", string.Empty,
                "No ListedEquityCost on the CROSS tab: the equity characteristic factor k1 of the listed shares is 0.");
            return;
        }

        var cost = _inputs.Item("ListedEquityCost")!.Value;
        var exposure = listed.Sum(x => x.Exposure);
        // x is the portfolio's gain over its cost. Market exposure of 120 against a cost of 100,
        // for example, gives x = 0.2.
        var x = (exposure - cost) / cost;
        // Piecewise: x² between 0 and 1, −x² between −1 and 0, and capped at ±1 beyond that. x =
        // 0.2 gives 0.04 and x = −0.5 gives −0.25, before the clamp to ±cap.
        var raw = x >= 1 ? 1 : x >= 0 ? x * x : x >= -1 ? -x * x : -1d;
        var cap = CrossFactors.EquityKCap(_book).Value;
        // The clamped value is looked up through the book under its own key, so it is recorded
        // among the used factors with its source text.
        var k = _book.Get("Market.Equity.k1", Math.Clamp(raw, -cap, cap),
            $"C-ROSS II Rule 8 (market risk) Art. 26 (x = {x:P1}, within ±{cap:0.##})").Value;
        S.EquityK1 = k;

        foreach (var row in listed)
        {
            // Added to any k already on the row (0 for equity from SetMarket), and the factor and
            // charge are then recomputed from the unchanged base.
            row.MarketK += k;
            row.MarketFactor = row.MarketBaseFactor.GetValueOrDefault() * (1 + row.MarketK);
            row.MarketCharge = row.Exposure * row.MarketFactor.Value;
        }
    }

    // ------------------------------------------------------------------ concentration

    private void CalculateConcentration()
    {
        // The surcharge scales the holding's market, spread and default charges.
        static double Base(CrossAssetChargeResult p) =>
            p.MarketCharge + p.SpreadCharge + p.DefaultCharge;
        // Annex 4 Rule 8 Art. 28-30 - per-counterparty test on the exposure.

        if (S.TotalAssetsCny < 500_000_000)
            Issue("Information", "Concentration", string.Empty,
                "Total assets below CNY 0.5 billion: exempt from the counterparty concentration test.");
        else
        {
            // The threshold comes in CNY, by company type and size, and is multiplied by the CNY
            // rate into the reporting currency of the exposures. The basis text is used in the
            // summary issue below.
            var threshold = CrossFactors.ConcentrationThreshold(
                _book, IsLife, S.TotalAssetsCny, out var basis) * _cny;
            var k = CrossFactors.ConcentrationK(_book).Value;

            // Groups holdings by counterparty without regard to case, so "Bank A" and "bank a"
            // form one group. Blank counterparties, non-positive exposures and exempt categories
            // are left out.
            var groups = _out.Assets
                .Where(x => x.Counterparty.Length > 0
                            && x.Exposure > 0
                            && !CrossItemCatalog.IsConcentrationExempt(x.Category))
                .GroupBy(x => x.Counterparty, StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                var lines = group.ToList();
                var total = lines.Sum(x => x.Exposure);
                // A group at or below the threshold gets no surcharge.
                if (total <= threshold) continue;

                // For example, a group total of 150 against a threshold of 100 gives an excess of
                // 50 and a share of 1/3. Each holding then gets k × 1/3 of its own market, spread
                // and default charges, and the group's surcharge is k × 1/3 of their sum.
                var excess = total - threshold;
                var share = excess / total;
                var baseCharge = lines.Sum(Base);
                foreach (var p in lines)
                {
                    p.ConcentrationShare = share;
                    // Uses += because the real estate test below can add a second surcharge to the
                    // same row.
                    p.ConcentrationCharge += k * share * Base(p);
                    Note(p, $"Counterparty {group.Key} above the concentration threshold: k = {k:0.##} on {share:P1} of the charge.");
                }

                _out.Concentrations.Add(new CrossConcentrationResult
                {
                    Counterparty = group.Key,
                    Holdings = lines.Count,
                    Exposure = total,
                    Threshold = threshold,
                    Excess = excess,
                    ExcessShare = share,
                    BaseCharge = baseCharge,
                    Surcharge = k * share * baseCharge
                });
            }

            // The count here holds only counterparty groups, because the real estate entry is
            // added after this.
            if (_out.Concentrations.Count > 0)
                Issue("Information", "Concentration", string.Empty,
                    $"Counterparty threshold {threshold:N0} ({basis} of total assets): {_out.Concentrations.Count} counterparty(ies) above it.");
        }

        // ---- Annex 4 Rule 8 Art. 32: real estate is held as one portfolio ----
        var realEstate = _out.Assets
            .Where(x => CrossItemCatalog.IsDomesticProperty(x.Category)
                        || x.Category == "Overseas real estate")
            .ToList();
        // The real estate test covers domestic property and overseas real estate. It runs even
        // when the counterparty test is exempt by size.
        var realEstateExposure = realEstate.Sum(x => x.Exposure);
        // The limit is a share of total assets in the reporting currency. Non-positive total
        // assets give a threshold of 0, which puts any real estate exposure above it.
        var realEstateThreshold = CrossFactors.RealEstateConcentrationLimit(_book).Value
                                  * Math.Max(0, _totalAssets);
        // The 1e-9 guard keeps an empty or zero portfolio from reaching the division below when
        // the threshold is 0.
        if (realEstateExposure > realEstateThreshold && realEstateExposure > 1e-9)
        {
            var rek = CrossFactors.RealEstateConcentrationK(_book).Value;
            var share = (realEstateExposure - realEstateThreshold) / realEstateExposure;
            // Unlike the counterparty test, this surcharge scales the market charge only.
            var baseCharge = realEstate.Sum(x => x.MarketCharge);
            foreach (var row in realEstate)
            {
                row.ConcentrationCharge += rek * share * row.MarketCharge;
                // When both tests hit a row, the larger share is kept for display.
                row.ConcentrationShare = Math.Max(row.ConcentrationShare, share);
                Note(row, $"Real estate above 25% of total assets: k = {rek:0.##} on {share:P1} of the charge.");
            }

            _out.Concentrations.Add(new CrossConcentrationResult
            {
                Counterparty = "Real estate (above 25% of total assets)",
                Holdings = realEstate.Count,
                Exposure = realEstateExposure,
                Threshold = realEstateThreshold,
                Excess = realEstateExposure - realEstateThreshold,
                ExcessShare = share,
                BaseCharge = baseCharge,
                Surcharge = rek * share * baseCharge
            });
        }

        // The total includes both the counterparty and the real estate surcharges.
        // AggregateMarketAndCredit splits each row's surcharge back over its charges through
        // ConcentrationPart.
        S.ConcentrationRisk = _out.Assets.Sum(x => x.ConcentrationCharge);
    }

    // ------------------------------------------------------------------ derivatives

    private static (string Rating, string Source) TradeRating(
        CrossTradeLineInput? line, int? icsCategory, int? cqs)
    {
        // Rating precedence: an entered rating that maps to a rating row, then the ICS rating
        // category, then the credit quality step, and finally the worst row.
        if (!string.IsNullOrWhiteSpace(line?.CounterpartyRating))
        {
            var row = CrossItemCatalog.RatingRow(line.CounterpartyRating);
            if (row.Length > 0) return (row, $"Derivative / financing details, CROSS_CounterpartyRating ({line.CounterpartyRating.Trim()})");
        }

        // ICS categories 1 to 3 map to their own rows and 4 to 7 share the lowest row. Any other
        // value or null falls through to the next source.
        var fromIcs = icsCategory switch
        {
            1 => "AAA", 2 => "AA", 3 => "A", 4 or 5 or 6 or 7 => "BBB+ and below",
            _ => string.Empty
        };
        if (fromIcs.Length > 0) return (fromIcs, $"ICS rating category {icsCategory} of the counterparty");

        var fromCqs = CrossItemCatalog.RatingRowFromCqs(cqs);
        if (fromCqs.Length > 0) return (fromCqs, $"Counterparty credit quality step {cqs}");

        return ("BBB+ and below", "No counterparty rating: BBB+ and below / unrated");
    }

    private void CalculateDerivatives()
    {
        // `unhedged` below holds each asset's equity market charge plus its concentration
        // surcharge. Each hedging derivative takes its offset out of it, so a later derivative
        // hedging the same holding can offset only what remains.
        var definitions = CanadaCommon.ById(_run.Derivatives, x => x.Id);

        // Equity market charge of each directly held asset (with its concentration
        // surcharge). Used to net the equity derivatives against it.
        var unhedged = _out.Assets
            .Where(x => x.MarketRiskType == "Equity")
            .GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.MarketCharge + x.ConcentrationCharge),
                StringComparer.OrdinalIgnoreCase);

        // Iteration follows the shared results; a result with no matching run definition is
        // skipped.
        foreach (var result in _shared.Derivatives)
        {
            if (!definitions.TryGetValue(result.Id, out var derivative)) continue;
            _tradeLines.TryGetValue(derivative.Id, out var line);

            // No credit quality step is passed, so derivatives take their rating from the entered
            // rating or the ICS category, or fall to the default row.
            var (rating, ratingSource) = TradeRating(
                line, derivative.IcsCredit?.RatingCategory, null);

            // Collateral comes from a finite entered amount first, then from eligible ICS
            // collateral after a haircut clamped to [0, 1], and otherwise is 0. Collateral of 100
            // with a 0.2 haircut, for example, counts as 80. The result is floored at 0.
            var row = new CrossDerivativeChargeResult
            {
                DerivativeId = derivative.Id,
                Name = derivative.Name,
                DerivativeType = derivative.DerivativeType,
                Counterparty = derivative.Counterparty,
                CounterpartyRating = rating,
                RatingSource = ratingSource,
                MarketValue = result.BaseValue,

                // 上交示例表第二列: collateral offsets the credit risk exposure.
                Collateral = Math.Max(0,
                    line?.Collateral is { } supplied && double.IsFinite(supplied)
                        ? supplied
                        : derivative.IcsCredit?.CollateralEligible == true
                          && derivative.IcsCredit.CollateralValueBase is { } raw
                          ? Math.Max(0,
                              raw * (1 - Math.Clamp(derivative.IcsCredit.CollateralHaircut ?? 0, 0, 1)))
                          : 0)
            };

            // A negative market value counts as 0 before collateral, and the exposure never goes
            // below 0. A value of 100 with collateral of 80, for example, gives an exposure of 20.
            row.Exposure = Math.Max(0, Math.Max(0, result.BaseValue) - row.Collateral);
            // An exchange-traded or centrally cleared derivative gets a default factor of 0.
            if (CanadaCommon.CentrallyCleared(derivative))
            {
                row.DefaultFactor = 0;
                row.Note = "Exchange-traded or centrally cleared: no counterparty default charge.";
            }
            else
                row.DefaultFactor = CrossFactors.Derivative(_book, rating).Value;

            // Null-coalesced for safety, though both branches above set a factor.
            row.DefaultCharge = row.Exposure * (row.DefaultFactor ?? 0);

            // Annex 4.008-(2) Art. 31 - equity derivatives.
            if (CanadaCommon.IsEquityDerivative(derivative))
            {
                // The delta-equivalent exposure from the shared valuation. Its sign decides
                // whether the position can offset held equities.
                var delta = result.UnderlyingDeltaExposureBase;
                var factor = CrossFactors.IndexFuture(_book).Value;
                // Hedge effectiveness defaults to 1 (fully effective) and is clamped to [0, 1].
                var effectiveness = Math.Clamp(line?.HedgeEffectiveness ?? 1, 0, 1);

                row.EquityExposure = delta;
                row.EquityFactor = factor;
                row.HedgeEffectiveness = effectiveness;

                // The charge on the delta position on its own, whatever its sign.
                var rawCharge = factor * Math.Abs(delta);

                // Annex 4 Rule 8 Art. 31 - a delta-short derivative is an offset to the
                // market risk of its designated hedged items (CROSS_HedgedAssets).
                var hedgedIds = (string.IsNullOrWhiteSpace(line?.HedgedAssets)
                        ? derivative.HedgedExposureIds ?? string.Empty
                        : line.HedgedAssets)
                    .Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(unhedged.ContainsKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Hedged ids come from the detail line first, then from the derivative's own list.
                // Only ids that hold an equity market charge are kept, each once. An offset needs
                // a short delta and at least one such id.
                if (delta < 0 && hedgedIds.Count > 0)
                {
                    // The offset is the effective part of the raw charge, limited to what the
                    // hedged holdings still carry.
                    var maxOffset = rawCharge * effectiveness;
                    var holdings = hedgedIds.Sum(x => Math.Max(0, unhedged[x]));
                    var offset = Math.Min(maxOffset, holdings);

                    // Spread the offset across the hedged holdings in proportion.
                    foreach (var id in hedgedIds)
                    {
                        // Splits the offset in proportion to each holding's remaining charge. An
                        // offset of 60 over holdings of 40 and 80, for example, removes 20 and 40.
                        var share = holdings > 1e-12 ? offset * Math.Max(0, unhedged[id]) / holdings : 0;
                        unhedged[id] -= share;
                    }

                    row.HedgedHoldingsRelief = offset;
                    var residual = rawCharge * (1 - effectiveness);
                    // Asset rows keep their full equity charge, so the relief on them is carried
                    // here as a negative amount. The charge is the unmatched short part (maxOffset
                    // − offset), minus the relief (offset), plus the ineffective part. With a raw
                    // charge of 100, effectiveness 0.8 and holdings of 50, this gives 30 − 50 + 20
                    // = 0. With holdings of 200 it gives −60; AggregateMarketAndCredit floors the
                    // equity total at 0.
                    row.EquityCharge = maxOffset - 2 * offset + residual;
                    row.Note = (row.Note
                                + $" Hedge of held equities ({string.Join(", ", hedgedIds)}) at {effectiveness:P0} effectiveness: offsets {offset:N0} of their charge"
                                + (maxOffset > offset + 1e-6 ? $"; the unmatched short position is charged {maxOffset - offset:N0}" : string.Empty)
                                + (residual > 1e-6 ? $"; the ineffective part is charged {residual:N0}." : ".")).Trim();
                }
                else
                {
                    // Annex 4 Rule 8 Art. 35 - short derivative charged on the spot position.
                    row.EquityCharge = rawCharge;
                    // A long position, or a short one with no usable hedged ids, is charged its
                    // raw charge alone.
                    row.Note = (row.Note
                                + (delta < 0
                                    ? " Short equity position not designated as a hedge (CROSS_HedgedAssets): charged 0.35 on its own (Art. 35)."
                                    : " Equity derivative: the delta-equivalent position is charged like a holding.")).Trim();
                }
            }

            _out.Derivatives.Add(row);
        }
    }

    // ------------------------------------------------------------------ SFT and financing

    private void CalculateFinancing()
    {
        // Same pattern as derivatives: shared results drive the loop and unmatched ids are
        // skipped.
        var definitions = CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);

        foreach (var result in _shared.SecuritiesFinancingTransactions)
        {
            if (!definitions.TryGetValue(result.Id, out var sft)) continue;
            _tradeLines.TryGetValue(sft.Id, out var line);

            // Unlike derivatives, the counterparty credit quality step is passed, so it can set
            // the rating when no entered rating or ICS category maps.
            var (rating, ratingSource) = TradeRating(line, sft.IcsCredit?.RatingCategory, sft.CounterpartyCqs);

            // RegimeExposure returns the collateral and the net exposure, using the entered
            // collateral when one is given.
            var gross = Math.Max(0, result.GrossCounterpartyExposure);
            var (collateral, net) = SecuritiesFinancingTransactionEngine.RegimeExposure(
                result, line?.Collateral);

            // Annex 3.004 Art. 15: repo and buy- / sell-back are charged as secured lending.
            var type = (sft.TransactionType ?? string.Empty).ToLowerInvariant();
            // Repo style comes from the flag or from the lower-cased transaction type containing
            // either repo keyword.
            var regimeRepo = sft.IsRepoStyle || type.Contains("repo") || type.Contains("回购");
            // Repo-style transactions take the reverse-repo factor. Every other transaction takes
            // the derivative counterparty factor for its rating.
            var factor = regimeRepo ? CrossFactors.ReverseRepo(_book) : CrossFactors.Derivative(_book, rating);

            var row = new CrossSftChargeResult
            {
                TransactionId = sft.Id,
                Name = sft.Name,
                TransactionType = sft.TransactionType ?? string.Empty,
                Counterparty = sft.Counterparty,
                CounterpartyRating = rating,
                RatingSource = ratingSource,
                AssetValue = result.AssetValue,
                LiabilityValue = result.LiabilityValue,
                GrossExposure = gross,
                Collateral = collateral,
                NetExposure = net,
                DefaultFactor = factor.Value,
                Note = regimeRepo
                    ? "Repo, reverse repo or buy-/sell-back: secured by the securities, factor 0 (Rule 9 Art. 20)."
                    : $"Securities lending or borrowing: {SecuritiesFinancingTransactionEngine.RegimeExposureNote(result, line?.Collateral)} Charged at the counterparty factor of the rating (Rule 9 Art. 31)."
            };

            // Charged on the net exposure, after collateral.
            row.DefaultCharge = row.NetExposure * row.DefaultFactor;
            _out.SecuritiesFinancingTransactions.Add(row);
        }
    }

    // ------------------------------------------------------------------ foreign exchange

    private void CalculateForeignExchange()
    {
        // Annex 4 Rule 8 Arts. 15-17 - per currency, quantified through the same portfolio
        // revaluation as the solvency calculation (no calculation of its own).
        List<CurrencyHedgeProfileRow> profile;
        // Currency positions come from the solvency engine's portfolio revaluation. A regime
        // calculation failure raises a warning, which makes Finish mark the run Partial, and
        // leaves the foreign exchange risk unset.
        try { profile = new SolvencyCalculationEngine().CurrencyHedgeProfile(_run, _shared); }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            Issue("Warning", "Foreign exchange risk", string.Empty,
                "Currency positions could not be measured: " + exception.Message);
            return;
        }

        // Positions in the home currency carry no foreign exchange risk and are skipped.
        foreach (var position in profile.Where(x =>
                     !x.Currency.Equals(_home, StringComparison.OrdinalIgnoreCase)))
        {
            var factor = CrossFactors.Currency(_book, position.Currency).Value;
            var row = new CrossCurrencyPositionResult
            {
                Currency = position.Currency,
                Assets = position.PhysicalAssets + position.FinancingAssets,
                Liabilities = position.PhysicalLiabilities + position.FinancingLiabilities,
                Derivatives = position.DerivativeHedgeExposure,
                NetPosition = position.ResidualExposure,
                Factor = factor
            };
            // Exposure is computed by the row from the figures set above, and the charge scales it
            // by the currency's factor.
            row.Charge = row.Exposure * factor;
            _out.CurrencyPositions.Add(row);
        }

        S.ForeignExchangeRisk = _out.CurrencyPositions.Sum(x => x.Charge);
    }

    // ------------------------------------------------------------------ aggregation

    private void AggregateMarketAndCredit()
    {
        // Each market type includes the share of each holding's concentration surcharge that falls
        // on its market charge.
        double Market(string type) =>
            _out.Assets.Where(x => x.MarketRiskType == type)
                .Sum(x => x.MarketCharge + ConcentrationPart(x, x.MarketCharge));

        // Floored at 0 because hedging derivatives can carry negative equity charges.
        S.EquityRisk = Math.Max(0,
            Market("Equity")
            + _out.Derivatives.Sum(x => x.EquityCharge));
        S.RealEstateRisk = Market("Real estate");
        S.OverseasFixedIncomeRisk = Market("Overseas fixed income");
        S.OverseasEquityRealEstateRisk = Market("Overseas equity and real estate");

        // The order of the six risks has to match the rows of the market correlation matrix.
        // MinimumCapital builds the participating vector in the same order.
        double[] market = [S.InterestRateRisk, S.EquityRisk, S.RealEstateRisk,
            S.OverseasFixedIncomeRisk, S.OverseasEquityRealEstateRisk, S.ForeignExchangeRisk];
        // The undiversified sum minus the correlated aggregate gives the diversification reported
        // in Finish.
        S.MarketRiskUndiversified = market.Sum();
        S.MarketRisk = CrossFactors.Aggregate(market, CrossFactors.MarketCorrelation(_book));
        S.MarketDiversification = S.MarketRiskUndiversified - S.MarketRisk;

        // Annex 4 Rule 8 Arts. 39-40 - spread/default aggregation.
        S.SpreadRisk = _out.Assets.Sum(x => x.SpreadCharge + ConcentrationPart(x, x.SpreadCharge));

        // Guarantees given are charged as counterparty default risk.
        var guaranteesGiven = Math.Max(0, Item("GuaranteesGiven"))
                              * (Item("GuaranteesGiven") > 0 ? CrossFactors.Guarantee(_book).Value : 0);

        // Default risk adds each asset's default charge and its concentration part, the derivative
        // and financing charges, the reinsurance asset charges set in PrepareLiabilities, and
        // guarantees given. Guarantees are charged only when the entered amount is positive.
        S.DefaultRisk = _out.Assets.Sum(x => x.DefaultCharge + ConcentrationPart(x, x.DefaultCharge))
                        + _out.Derivatives.Sum(x => x.DefaultCharge)
                        + _out.SecuritiesFinancingTransactions.Sum(x => x.DefaultCharge)
                        + _out.Liabilities.Sum(x => x.ReinsuranceDefaultCharge)
                        + guaranteesGiven;

        var r1 = CrossFactors.SpreadDefaultCorrelation(_book).Value;
        // Spread and default are combined with a correlation. Spread 30 and default 40 with a
        // correlation of 0.25, for example, give √(900 + 1,600 + 600) ≈ 55.7 and a diversification
        // of about 14.3.
        S.CreditRisk = Math.Sqrt(Math.Max(0,
            S.SpreadRisk * S.SpreadRisk + S.DefaultRisk * S.DefaultRisk
            + 2 * r1 * S.SpreadRisk * S.DefaultRisk));
        S.CreditDiversification = S.SpreadRisk + S.DefaultRisk - S.CreditRisk;
    }

    // ------------------------------------------------------------------ minimum capital

    private void MinimumCapital()
    {
        // A negative cap counts as 0.
        var cap = Math.Max(0, Item("LossAbsorptionCap"));
        S.LossAbsorptionCap = cap;

        // Annex 4 Rule 8 Art. 43 - the loss-absorbing effect covers the market and credit
        // risk of the participating and universal accounts only.
        var ps = _out.Assets
            .Where(x => x.Account is "Participating" or "Universal")
            .ToList();

        // Same as Market in AggregateMarketAndCredit, but limited to the participating and
        // universal assets passed in.
        static double Market(IReadOnlyList<CrossAssetChargeResult> assets, string type) =>
            assets.Where(x => x.MarketRiskType == type)
                .Sum(x => x.MarketCharge + ParticipatingConcentrationPart(x, x.MarketCharge));

        // Runs when a cap is entered or any asset sits in those accounts. Otherwise the
        // participating risk and the loss-absorbing effect keep their defaults.
        if (cap > 0 || ps.Count > 0)
        {
            // Interest-sensitive exposure: rows that have a scenario change (life) or an interest
            // charge (non-life).
            var bookExposure = _out.Assets
                .Where(x => x.InterestUpChange is not null || x.InterestCharge > 0)
                .Sum(x => x.Exposure);
            var psExposure = ps
                .Where(x => x.InterestUpChange is not null || x.InterestCharge > 0)
                .Sum(x => x.Exposure);
            // A life company shares the whole-company interest rate risk by exposure; a risk of
            // 100 with 300 of 1,000 in these accounts, for example, gives 30. A non-life company
            // sums the accounts' own interest charges, before any hedge offset.
            var psInterest = IsLife
                ? bookExposure > 1e-9 ? S.InterestRateRisk * psExposure / bookExposure : 0
                : ps.Sum(x => x.InterestCharge);

            // Foreign exchange risk takes the last slot as 0, in the same order as the market
            // vector.
            var psMarket = CrossFactors.Aggregate(
                [psInterest,
                    Market(ps, "Equity"),
                    Market(ps, "Real estate"),
                    Market(ps, "Overseas fixed income"),
                    Market(ps, "Overseas equity and real estate"),
                    0],
                CrossFactors.MarketCorrelation(_book));

            var psSpread = ps.Sum(x => x.SpreadCharge + ParticipatingConcentrationPart(x, x.SpreadCharge));
            var psDefault = ps.Sum(x => x.DefaultCharge + ParticipatingConcentrationPart(x, x.DefaultCharge));
            var r1 = CrossFactors.SpreadDefaultCorrelation(_book).Value;
            var psCredit = Math.Sqrt(Math.Max(0,
                psSpread * psSpread + psDefault * psDefault
                + 2 * r1 * psSpread * psDefault));

            var rab = CrossFactors.LossAbsorptionCorrelation(_book).Value;
            // Market and credit risk of these accounts, combined with the loss-absorbing
            // correlation.
            S.ParticipatingMarketCreditRisk = Math.Sqrt(Math.Max(0,
                psMarket * psMarket + 2 * rab * psMarket * psCredit + psCredit * psCredit));

            // Beta = (1 + kab) × min(beta cap, slope × cap ÷ risk + intercept), and the effect is
            // capped at the cap. With a risk of 200, a cap of 100, slope 0.5, intercept 0.2, beta
            // cap 0.6 and kab 0, for example, beta is 0.45 and the effect is min(90, 100) = 90.
            if (cap > 0 && S.ParticipatingMarketCreditRisk > 1e-9)
            {
                var kab = CrossFactors.LossAbsorptionK(_book).Value;
                S.LossAbsorptionBeta = (1 + kab)
                    * Math.Min(CrossFactors.LossAbsorptionBetaCap(_book).Value,
                        CrossFactors.LossAbsorptionBetaSlope(_book).Value * cap / S.ParticipatingMarketCreditRisk
                        + CrossFactors.LossAbsorptionBetaIntercept(_book).Value);
                S.LossAbsorption = Math.Min(S.ParticipatingMarketCreditRisk * S.LossAbsorptionBeta, cap);
            }
            else if (cap > 0)
                Issue("Information", "Loss-absorbing effect", string.Empty,
                    "LossAbsorptionCap is entered but no asset is in a Participating or Universal account (CROSS_Account): no loss-absorbing effect.");
            else if (_out.Liabilities.Any(x => x.Account is "Participating" or "Universal"
                                                || x.Line is "Life — participating" or "Life — universal"))
                Issue("Information", "Loss-absorbing effect", string.Empty,
                    "Participating or universal business without a LossAbsorptionCap on the CROSS tab: no loss-absorbing effect is taken.");
        }

        // The size band is chosen by company type and total assets in CNY.
        var size = CrossFactors.SizeFactor(_book, _type, S.TotalAssetsCny, out var band);
        S.SizeFactor = size;
        S.SizeBand = band;

        // Kept nullable: a missing score is passed on as null and gives a warning. The base score
        // comes from the input or from the company-type default.
        var score = _inputs.Item("SarmraScore");
        S.SarmraScore = score;
        S.SarmraBaseScore = _inputs.Item("SarmraBaseScore") ?? CrossFactors.BaseScore(_book, _type).Value;
        if (score is null)
            Issue("Warning", "Control risk", string.Empty,
                "No SARMRA score (SarmraScore on the CROSS tab): control risk minimum capital is not calculated (Q = 0).");

        // Each additional capital item is floored at 0 before summing.
        var additional = Math.Max(0, Item("CountercyclicalCapital")) + Math.Max(0, Item("DsiiCapital"))
                         + Math.Max(0, Item("GsiiCapital")) + Math.Max(0, Item("OtherAdditionalCapital"));

        var aggregation = CrossEngine.AggregateMinimumCapital(
            _book, _type, S.LifeInsuranceRisk, S.NonLifeInsuranceRisk, S.MarketRisk,
            S.CreditRisk, S.LossAbsorption, size, score, S.SarmraBaseScore, additional);

        // Copies the stages of the aggregation into the summary so the trace in Finish can show
        // each step.
        S.QuantifiableRiskUndiversified = aggregation.Undiversified;
        // Annex 4 Rule 8 Art. 43: quantifiable risk before the loss-absorbing effect.
        S.QuantifiableRiskBeforeLossAbsorption = aggregation.Diversified;   // as aggregated, before size
        S.QuantifiableDiversification = aggregation.Undiversified - aggregation.Diversified;
        S.QuantifiableRiskBeforeSizeFactor = aggregation.BeforeSizeFactor;
        S.QuantifiableRisk = aggregation.AfterSizeFactor;
        S.ControlRiskFactor = aggregation.ControlFactor;
        S.ControlRisk = aggregation.ControlRisk;
        S.AdditionalCapital = aggregation.AdditionalCapital;
        S.MinimumCapital = aggregation.MinimumCapital;

        // A non-life company with life business gets a warning, which marks the run Partial.
        if (!IsLife && S.LifeInsuranceRisk > 0)
            Issue("Warning", "Insurance risk", string.Empty,
                $"A {_type.ToLowerInvariant()} company with long-term life business: the life insurance risk is added to the insurance risk of the {_type.ToLowerInvariant()} matrix.");
    }

    // ------------------------------------------------------------------ capital

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "MA0051", Justification = "The C-ROSS capital walk is deliberately linear.")]
    private void CalculateCapital()
    {
        // Annex 4 Rule 1 Art. 36 - the two-step capital tiering with its adjustments.

        // Annex 4 Rule 1 Art. 33: the starting point is the net assets of the shared valuation.
        var netAssets = CanadaCommon.NetAssets(_shared.Summary);

        // A risk margin entered on the CROSS tab wins. Otherwise, with life lines present, it is
        // the ratio × the life insurance risk; a ratio of 0.5 on a life risk of 200, for example,
        // gives 100. Without life lines it is 0.
        var hasLife = _out.Liabilities.Any(x => CrossItemCatalog.IsLifeLine(x.Line));
        var riskMarginRatio = hasLife && _inputs.Item("RiskMargin") is null
            ? CrossFactors.RiskMarginRatio(_book).Value
            : 0;
        var riskMargin = _inputs.Item("RiskMargin") ?? riskMarginRatio * S.LifeInsuranceRisk;

        // Deductions and reserves are floored at 0. The long-term equity and other core
        // adjustments are kept signed.
        var nonAdmitted = Math.Max(0, Item("NonAdmittedAssets"));
        var deferredTax = Math.Max(0, Item("DeferredTaxAssets"));
        var longTermAdj = Item("LongTermEquityAdjustment");
        var catastrophe = Math.Max(0, Item("CatastropheReserve"));
        var otherCore = Item("OtherCoreTier1Adjustments");

        var fppCoreT1 = Math.Max(0, Item("FppCoreTier1"));
        var fppCoreT2 = Math.Max(0, Item("FppCoreTier2"));
        var fppSupT1 = Math.Max(0, Item("FppSupplementaryTier1"));
        var fppSupT2 = Math.Max(0, Item("FppSupplementaryTier2"));

        var coreInstruments = Math.Max(0, Item("CoreTier2Instruments"));
        var supT1Instruments = Math.Max(0, Item("SupplementaryTier1Instruments"));
        var supT2Instruments = Math.Max(0, Item("SupplementaryTier2Instruments"));

        // Art. 37: FPP of core tier 2 and of supplementary capital is held outside
        // core tier 1 (i.e. it is deducted there) and used up in its own tier.
        var fppToOtherTiers = fppCoreT2 + fppSupT1 + fppSupT2;
        // Core tier 1 starts from net assets. FPP assigned to other tiers is taken out here and
        // added back in its own tier below.
        var core = netAssets - riskMargin - nonAdmitted - deferredTax + longTermAdj
                   + catastrophe + otherCore - fppToOtherTiers;

        // The FPP assigned to each tier joins that tier's instruments.
        var coreInstr2 = coreInstruments + fppCoreT2;
        var supT1 = supT1Instruments + fppSupT1;
        var supT2 = supT2Instruments + fppSupT2;

        var fppCoreCap = CrossFactors.FppCoreLimit(_book).Value;
        // Moving e out of core cuts both the FPP and core capital C by e, so e solves coreFpp − e
        // = limit × (C − e). With a limit of 0.4, C = 100 and core FPP of 60, e = 20 ÷ 0.6 ≈ 33.3,
        // leaving 26.7 of FPP in 66.7 of core capital, which is exactly 40%.
        var coreFpp = fppCoreT1 + fppCoreT2;

        // Art. 41 / 金规〔2023〕5号: core FPP above 40% of core capital is
        // supplementary tier 1.
        var fppPlusExcess = coreFpp > 0 && fppCoreCap < 1
            ? Math.Max(0, (coreFpp - fppCoreCap * Math.Max(0, core + coreInstr2)) / (1 - fppCoreCap))
            : 0;
        // The excess cannot be more than the core FPP itself, which matters when core capital is
        // small or negative.
        fppPlusExcess = Math.Min(fppPlusExcess, coreFpp);

        // Taken from core tier 2 FPP first and then from tier 1. An excess of 33.3 with 10 of tier
        // 2 FPP, for example, takes 10 and 23.3.
        var fppT2Excess = Math.Min(fppPlusExcess, fppCoreT2);
        var fppT1Excess = fppPlusExcess - fppT2Excess;

        coreInstr2 -= fppT2Excess;
        core -= fppT1Excess;

        // The whole excess moves to supplementary tier 1 rather than being dropped.
        supT1 += fppPlusExcess;

        // Art. 33 / 41: core tier 2 is capped at 30% of core capital.
        var coreT2Cap = CrossFactors.CoreTier2Limit(_book).Value;
        // Same algebra as the FPP limit, but the excess is excluded rather than moved. With a
        // limit of 0.3, core of 60 and tier 2 of 40, the excess is 10 ÷ 0.7 ≈ 14.3, leaving 25.7,
        // which is 30% of 85.7.
        var coreT2Excess = coreInstr2 > 0 && coreT2Cap < 1
            ? Math.Max(0, (coreInstr2 - coreT2Cap * Math.Max(0, core + coreInstr2)) / (1 - coreT2Cap))
            : 0;
        coreT2Excess = Math.Min(coreT2Excess, coreInstr2);
        coreInstr2 -= coreT2Excess;

        // Core capital after both core limits; the supplementary limits are measured against it.
        var coreCap = core + coreInstr2;

        // Supplementary limits: tier 2 within 25% (金规〔2023〕5号; Annex 4 Rule 1 Art. 34),
        // then tier 1 within 100% of core capital (Art. 35).
        var t2Limit = CrossFactors.SupplementaryTier2Limit(_book).Value;
        // Non-positive core capital sets both supplementary limits to 0, so all supplementary
        // capital is excluded.
        var tier2T2T1Cap = Math.Max(0, coreCap);
        var t2Excess = Math.Max(0, supT2 - t2Limit * tier2T2T1Cap);
        supT2 -= t2Excess;

        var tier1Limit = CrossFactors.SupplementaryLimit(_book).Value;
        var tier1T2T1Cap = Math.Max(0, coreCap);
        // The overall limit applies to tier 1 plus tier 2, and the excess is taken from tier 2
        // first. With core capital 100, limits 0.25 and 1, tier 2 of 40 and tier 1 of 90, tier 2
        // drops to 25, the total of 115 exceeds 100 by 15, and tier 2 drops again to 10.
        var t1Excess = Math.Max(0, supT1 + supT2 - tier1Limit * tier1T2T1Cap);
        var tier1ReducedFromT2 = Math.Min(t1Excess, supT2);
        supT2 -= tier1ReducedFromT2;
        supT1 -= t1Excess - tier1ReducedFromT2;

        var supplementary = supT1 + supT2;

        S.NetAssets = netAssets;
        S.RiskMargin = riskMargin;
        // Net deductions shown in the summary: the deducted items minus the signed additions.
        S.Deductions = nonAdmitted + deferredTax - longTermAdj - catastrophe - otherCore;
        S.CapitalInstruments = coreInstruments + supT1Instruments + supT2Instruments;
        S.FuturePolicyProfitsRetiered = fppToOtherTiers;
        S.CoreTier1 = core;
        S.CoreTier2 = coreInstr2;
        S.SupplementaryTier1 = supT1;
        S.SupplementaryTier2 = supT2;
        S.CoreCapital = coreCap;
        S.SupplementaryCapital = supplementary;
        // The three excesses are excluded from capital; the FPP excess is not among them because
        // it moved tier.
        S.ExcludedByLimits = coreT2Excess + t2Excess + t1Excess;
        S.ActualCapital = coreCap + supplementary;

        // Shared counter, so lines are numbered 1, 2, … in the order of the calls below.
        var order = 0;
        void Line(string id, string text, string tier, double amount, string source) =>
            _out.CapitalLines.Add(new CanadaCapitalLineResult
            {
                Order = ++order, LineId = id, Line = text, Tier = tier, Amount = amount, Source = source
            });

        // Amounts carry the sign of their effect on their tier: deductions are negative and
        // additions positive.
        Line("NetAssets", "Net assets of the shared valuation", "",
            netAssets, "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities");
        // The source text follows the same three cases that set the risk margin above.
        Line("RiskMargin", "Less: risk margin of the life insurance contract liabilities", "Core tier 1",
            -riskMargin, _inputs.Item("RiskMargin") is not null ? "CROSS Capital Items, RiskMargin"
                : hasLife ? $"F⁻¹(85%) ÷ F⁻¹(99.5%) = {riskMarginRatio:0.0000} × life insurance risk {S.LifeInsuranceRisk:N0} (Rule 3 Art. 21)"
                : "No life business: 0");
        Line("NonAdmittedAssets", "Less: non-admitted assets", "Core tier 1", -nonAdmitted,
            "CROSS Capital Items, NonAdmittedAssets");
        Line("DeferredTaxAssets", "Less: deferred tax assets not admitted", "Core tier 1", -deferredTax,
            "CROSS Capital Items, DeferredTaxAssets");
        Line("LongTermEquityAdjustment", "Long-term equity investment adjustment", "Core tier 1", longTermAdj,
            "CROSS Capital Items, LongTermEquityAdjustment");
        Line("CatastropheReserve", "Add: agricultural catastrophe reserve", "Core tier 1", catastrophe,
            "CROSS Capital Items, CatastropheReserve");
        Line("OtherCoreTier1Adjustments", "Other core tier 1 adjustments", "Core tier 1", otherCore,
            "CROSS Capital Items, OtherCoreTier1Adjustments");
        Line("FppToOtherTiers", "Less: future policy profits counted in other tiers", "Core tier 1",
            -fppToOtherTiers, "FppCoreTier2 + FppSupplementaryTier1 + FppSupplementaryTier2");
        Line("FppCoreExcessTier1", "Less: core tier 1 future policy profits above 40% of core capital (to supplementary tier 1)", "Core tier 1",
            -fppT1Excess, $"Rule 1 Art. 41; 金规〔2023〕5号: core FPP {coreFpp:N0}");
        Line("CoreTier1", "Core tier 1 capital", "Core tier 1", core,
            "Net assets − risk margin − deductions ± adjustments − FPP in other tiers");
        Line("CoreTier2Instruments", "Core tier 2 instruments", "Core tier 2", coreInstruments,
            "CROSS Capital Items, CoreTier2Instruments");
        Line("FppCoreTier2", "Future policy profits in core tier 2", "Core tier 2", fppCoreT2,
            "CROSS Capital Items, FppCoreTier2");
        Line("FppCoreExcessTier2", "Less: core tier 2 future policy profits above 40% of core capital (to supplementary tier 1)", "Core tier 2",
            -fppT2Excess, "Rule 1 Art. 41; 金规〔2023〕5号");
        Line("CoreTier2Excess", "Less: core tier 2 above 30% of core capital (capital liability)", "Core tier 2",
            -coreT2Excess, "Rule 1 Art. 41");
        Line("CoreTier2", "Core tier 2 capital", "Core tier 2", coreInstr2,
            "After the 40% FPP and 30% limits");
        Line("CoreCapital", "Core capital", "Core", coreCap, "Core tier 1 + core tier 2");
        Line("SupplementaryTier1Instruments", "Supplementary tier 1 instruments", "Supplementary tier 1",
            supT1Instruments, "CROSS Capital Items, SupplementaryTier1Instruments");
        Line("FppSupplementaryTier1", "Future policy profits in supplementary tier 1", "Supplementary tier 1",
            fppSupT1 + fppPlusExcess, "FppSupplementaryTier1 + FPP above the core limit");
        Line("SupplementaryTier2Instruments", "Supplementary tier 2 instruments", "Supplementary tier 2",
            supT2Instruments, "CROSS Capital Items, SupplementaryTier2Instruments");
        Line("FppSupplementaryTier2", "Future policy profits in supplementary tier 2", "Supplementary tier 2",
            fppSupT2, "CROSS Capital Items, FppSupplementaryTier2");
        Line("SupplementaryExcess", "Less: supplementary capital above the 25% (tier 2) and 100% limits (capital liability)", "Supplementary",
            -(t2Excess + t1Excess), "Rule 1 Art. 41");
        Line("SupplementaryCapital", "Supplementary capital", "Supplementary",
            supplementary, "Supplementary tier 1 + tier 2 after the limits");
        Line("ActualCapital", "Actual capital", "", S.ActualCapital, "Core capital + supplementary capital");

        // A negative core tier 1 gives a warning, which marks the run Partial.
        if (core < 0)
            Issue("Warning", "Actual capital", string.Empty,
                "Core tier 1 capital is negative: no other tier counts as capital.");
    }

    private void Finish()
    {
        // Annex 4 Rule 1 Art. 32: the solvency standard is expressed as solvency ratios.
        if (S.MinimumCapital > 1e-9)
        {
            // Ratios are set only for a minimum capital above 1e-9. Otherwise they stay unset and
            // the assessment below reads "Not available".
            S.CoreRatio = S.CoreCapital / S.MinimumCapital;
            S.ComprehensiveRatio = S.ActualCapital / S.MinimumCapital;
        }
        else
            Issue("Warning", "Ratio", string.Empty,
                "The minimum capital is zero: the solvency ratios are not calculated.");

        // Surpluses are set even when the ratios are not.
        S.CoreSurplus = S.CoreCapital - S.MinimumCapital;
        S.ComprehensiveSurplus = S.ActualCapital - S.MinimumCapital;

        // The rating is normalized; anything that does not normalize shows as "Not supplied".
        var rating = CrossItemCatalog.IntegratedRiskClass(_inputs.Settings.IntegratedRiskRating);
        S.IntegratedRiskRating = rating.Length > 0 ? rating : "Not supplied";

        if (S.CoreRatio is { } corev && S.ComprehensiveRatio is { } compv)
        {
            // Limits are read from the summary. A missing rating counts as meeting the rating
            // test.
            var meetsRatios = corev >= S.MinimumCoreRatio && compv >= S.MinimumComprehensiveRatio;
            var meetsRating = rating is "" or "A" or "B";
            var onWatchList = corev < S.WatchCoreRatio || compv < S.WatchComprehensiveRatio;

            // Checked in order: failed ratios first, then a rating below B, then the watch list,
            // then whether a rating was supplied. The first case that holds sets the text.
            S.ComplianceAssessment = !meetsRatios
                ? $"Does not meet the solvency standard (core {corev:P1} against 50%, comprehensive {compv:P1} against 100%)"
                : !meetsRating
                    ? $"Ratios met, but integrated risk rating {rating} is below B: does not meet the solvency standard"
                    : onWatchList
                        ? "Meets the standard; on the regulator's watch list (core below 60% or comprehensive below 120%)"
                        : rating.Length == 0
                            ? "Meets the ratio standards (core ≥ 50%, comprehensive ≥ 100%); integrated risk rating not supplied"
                            : "Meets the solvency standard (core ≥ 50%, comprehensive ≥ 100%, rating B or better)";
        }
        else
            S.ComplianceAssessment = "Not available";

        S.ExpectedCoreRatio = _inputs.Item("ExpectedCoreRatio");
        S.ExpectedComprehensiveRatio = _inputs.Item("ExpectedComprehensiveRatio");
        S.ExpectedMinimumCapital = _inputs.Item("ExpectedMinimumCapital");

        var recon = new List<string>();
        // Ratios agree within 0.001 in absolute terms, i.e. 0.1 percentage point; 1.523 against an
        // expected 1.5225, for example, agrees.
        if (S.ExpectedCoreRatio is { } ecr && S.CoreRatio is { } cr)
            recon.Add(Math.Abs(cr - ecr) <= 0.001
                ? "Core ratio agrees"
                : $"Core ratio differs by {cr - ecr:P2}");
        if (S.ExpectedComprehensiveRatio is { } ecp && S.ComprehensiveRatio is { } cp)
            recon.Add(Math.Abs(cp - ecp) <= 0.001
                ? "Comprehensive ratio agrees"
                : $"Comprehensive ratio differs by {cp - ecp:P2}");
        // The tolerance is the larger of 1 and a millionth of the expected figure; 5 billion
        // expected allows a difference of 5,000.
        if (S.ExpectedMinimumCapital is { } emc)
            recon.Add(Math.Abs(S.MinimumCapital - emc) <= Math.Max(1, 1e-6 * Math.Abs(emc))
                ? "Minimum capital agrees"
                : $"Minimum capital differs by {S.MinimumCapital - emc:N0}");
        S.ReconciliationStatus = recon.Count == 0 ? "No filed figures supplied" : string.Join("; ", recon);

        // Override keys that no lookup used, which usually point to a misspelled key.
        foreach (var key in _book.UnusedOverrides)
            Issue("Information", "Factor overrides", key, "Factor override '" + key
                                      + "' is not used by this run (check the key).");

        foreach (var key in _book.UsedWithoutReason)
            Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));

        // ---- component trace ----
        if (S.LifeInsuranceRisk > 0 || IsLife || _type == "Reinsurer")
        {
            // The life trace appears when there is life risk, a life company or a reinsurer.
            // Diversification lines are negated so they read as reductions.
            Component("LifeLossOccurrence", "Life insurance risk", "Loss occurrence (mortality, longevity, morbidity, medical)", S.LifeLossOccurrenceRisk, "Rule 5; sub-risks aggregated with their correlation matrix");
            Component("LifeLapse", "Life insurance risk", "Lapse (level or mass lapse, the larger)", S.LifeLapseRisk, "Rule 5");
            Component("LifeExpense", "Life insurance risk", "Expense (+10%)", S.LifeExpenseRisk, "Rule 5");
            Component("LifeDiversification", "Life insurance risk", "Diversification", -S.LifeDiversification, "Loss/expense 0.4, expense/lapse 0.5, loss/lapse 0");
            Component("LifeInsurance", "Life insurance risk", "Life insurance risk", S.LifeInsuranceRisk);
        }

        // The non-life, market, credit and minimum capital components are always traced, even when
        // they are zero.
        Component("NonLifePremiumReserve", "Non-life insurance risk", "Premium and reserve risk", S.NonLifePremiumReserveRisk, $"{_out.Lines.Count} line(s), line correlation matrix");
        Component("NonLifeCatastrophe", "Non-life insurance risk", "Catastrophe risk", S.NonLifeCatastropheRisk);
        Component("NonLifeDiversification", "Non-life insurance risk", "Diversification", -S.NonLifeDiversification, "Premium and reserve with catastrophe: 0.25");
        Component("NonLifeInsurance", "Non-life insurance risk", "Non-life insurance risk", S.NonLifeInsuranceRisk);

        Component("InterestRate", "Market risk", "Interest rate risk", S.InterestRateRisk, S.InterestRateMethod);
        Component("Equity", "Market risk", "Equity price risk", S.EquityRisk);
        Component("RealEstate", "Market risk", "Real estate price risk", S.RealEstateRisk);
        Component("OverseasFixedIncome", "Market risk", "Overseas fixed income price risk", S.OverseasFixedIncomeRisk);
        Component("OverseasEquityRealEstate", "Market risk", "Overseas equity and real estate price risk", S.OverseasEquityRealEstateRisk);
        Component("ForeignExchange", "Market risk", "Foreign exchange risk", S.ForeignExchangeRisk);
        Component("MarketDiversification", "Market risk", "Diversification", -S.MarketDiversification, "Rule 8 correlation matrix");
        Component("Market", "Market risk", "Market risk", S.MarketRisk);

        Component("Spread", "Credit risk", "Spread risk", S.SpreadRisk);
        Component("Default", "Credit risk", "Counterparty default risk", S.DefaultRisk);
        Component("CreditDiversification", "Credit risk", "Diversification", -S.CreditDiversification, "Spread and default: 0.25");
        Component("Credit", "Credit risk", "Credit risk", S.CreditRisk);

        Component("Concentration", "Market and credit risk", "Concentration surcharge (included above)", S.ConcentrationRisk, "k on the part above the counterparty threshold");

        Component("QuantifiableDiversification", "Minimum capital", "Diversification between the risks", -S.QuantifiableDiversification, _type + " correlation matrix");
        Component("LossAbsorption", "Minimum capital", "Loss-absorbing effect", -S.LossAbsorption);
        Component("QuantifiableBeforeSize", "Minimum capital", "Quantifiable risk before the size factor", S.QuantifiableRiskBeforeSizeFactor);
        Component("SizeFactor", "Minimum capital", "Size factor adjustment", S.QuantifiableRisk - S.QuantifiableRiskBeforeSizeFactor, S.SizeBand);
        Component("Quantifiable", "Minimum capital", "Quantifiable risk minimum capital", S.QuantifiableRisk);
        Component("ControlRisk", "Minimum capital", "Control risk minimum capital", S.ControlRisk,
            S.SarmraScore is { } q ? $"Q = 0.4 × (1 − {q:0.##}/{S.SarmraBaseScore:0.####})" : "No SARMRA score");
        Component("AdditionalCapital", "Minimum capital", "Additional capital", S.AdditionalCapital);
        Component("MinimumCapital", "Minimum capital", "Minimum capital", S.MinimumCapital);

        // Any warning downgrades Complete to Partial; a status already set elsewhere is left
        // alone.
        if (S.Status == CanadaCalculationStatus.Complete
            && _out.CoverageIssues.Any(x => x.Severity == "Warning"))
            S.Status = CanadaCalculationStatus.Partial;

        // Complete and Partial get a new text. Any other status keeps the text it had.
        S.StatusText = S.Status switch
        {
            CanadaCalculationStatus.Complete => $"C-ROSS calculated ({_type}): core ratio {S.CoreRatioDisplay}, comprehensive ratio {S.ComprehensiveRatioDisplay}.",
            CanadaCalculationStatus.Partial =>
                $"C-ROSS calculated ({_type}) with coverage notes (see Checks): core ratio {S.CoreRatioDisplay}, comprehensive ratio {S.ComprehensiveRatioDisplay}.",
            _ => S.StatusText
        };
    }

    // ------------------------------------------------------------------ liabilities

    private void PrepareLiabilities()
    {
        // Shared liability results by id. The reinsurance asset factor is computed once, at the
        // first liability that needs it, and reused.
        var results = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
        CanadaFactor? reinsuranceAssetFactor = null;

        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var line);
            // Reuses the line resolved at the start of Run and resolves it again only when the id
            // is missing from the cache.
            var (lineCategory, lineSource) = _lines.TryGetValue(liability.Id, out var cached)
                ? cached
                : CrossClassifier.ResolveLine(liability, line);

            // Without an entered business, reinsurers default to proportional reinsurance and
            // everyone else to direct business.
            var business = CrossItemCatalog.NormalizeBusiness(line?.Business);
            if (business.Length == 0)
                business = _type == "Reinsurer"
                    ? "Proportional reinsurance" : "Direct";

            // Without an entered account, participating, universal and unit-linked life lines take
            // their own account and every other line gets "General".
            var account = CrossItemCatalog.NormalizeAccount(line?.Account);
            if (account.Length == 0)
                account = lineCategory switch
                {
                    "Life — participating" => "Participating",
                    "Life — universal" => "Universal",
                    "Life — unit-linked" => "Unit-linked",
                    _ => "General"
                };

            // A liability with no shared result has a best estimate of 0.
            var baseBel = results.TryGetValue(liability.Id, out var result) ? result.BaseBel : 0;
            var terms = liability.InsuranceTerms;
            // Liabilities without insurance terms have no ceded share.
            var cededShare = terms is not null ? LicatLiabilityModel.CededShare(terms) : 0;

            // The best estimate is kept gross; the ceded share is recorded separately and
            // applied to the exposures where they are derived.
            var row = new CrossLiabilityChargeResult
            {
                LiabilityId = liability.Id,
                Name = liability.Name,
                LiabilityClass = liability.LiabilityClass,
                Currency = liability.Currency,
                Line = lineCategory,
                LineSource = lineSource,
                Business = CrossItemCatalog.IsNonLifeLine(lineCategory)
                    ? business
                    : CrossItemCatalog.IsLifeLine(lineCategory) && _type == "Reinsurer"
                        ? "Proportional reinsurance"
                        : string.Empty,
                Account = account,
                BestEstimate = baseBel,
                CededShare = cededShare
            };

            // Annex 3.006 last paragraph - best estimate of the ceded proportion of the
            // reinsured business (recoverable claims), which carries default risk "just
            // like an ordinary asset" (Annex 4 Rule 8 Art. 16).
            if (cededShare > 0 && baseBel > 0
                && !_out.Assets.Any(x => CrossItemCatalog.IsReinsuranceAsset(x.Category))) // avoid double counting
            {
                // A reinsurance asset is derived from the ceded best estimate only when no asset
                // row is already classified as a reinsurance asset. Its factor uses the entered
                // reinsurer solvency ratio. A best estimate of 1,000 with 30% ceded, for example,
                // gives an asset of 300.
                reinsuranceAssetFactor ??= CrossFactors.Default(
                    _book, "Reinsurance asset — domestic reinsurer", string.Empty,
                    _inputs.Item("ReinsurerSolvencyRatio"), null, out _);
                row.ReinsuranceAsset = baseBel * cededShare;
                row.ReinsuranceDefaultFactor = reinsuranceAssetFactor.Value;
                row.ReinsuranceDefaultCharge = row.ReinsuranceAsset * reinsuranceAssetFactor.Value;
            }

            // Excluded liabilities are marked as not applicable. The warning is raised only when
            // they carry a non-zero best estimate.
            if (lineCategory == "Excluded — no insurance risk")
            {
                row.Status = "Not applicable";
                row.CoverageNote = "No C-ROSS insurance risk line (set CROSS_Line on the Liabilities tab).";
                if (Math.Abs(baseBel) > 1e-6)
                    Issue("Warning", "Insurance risk", liability.Id,
                        liability.Id + " (" + liability.Name + "): no C-ROSS line of business; no insurance risk.");
            }

            // Kept for the non-life and life steps, which look liabilities up by id.
            _liabilityInputs[liability.Id] = liability;
            _out.Liabilities.Add(row);
        }

        // Other liabilities are converted with the run's rate for their currency. Their empty line
        // keeps them out of the insurance risk steps, while CalculateInterestRate can still
        // revalue them.
        foreach (var other in _run.OtherLiabilities)
            _out.Liabilities.Add(new CrossLiabilityChargeResult
            {
                LiabilityId = other.Id,
                Name = other.Name,
                LiabilityKind = "Other liability",
                LiabilityClass = other.Category,
                Currency = other.Currency,
                Line = string.Empty,
                LineSource = "Other liability",
                BestEstimate = other.Amount * CanadaCommon.Fx(_run, other.Currency),
                Status = "Not applicable",
                CoverageNote = "Other liability: no insurance risk; in a life insurer's interest rate scenarios when it has contractual cash flows."
            });
    }

    // ------------------------------------------------------------------ non-life

    private double MotorPremiumK(out string note)
    {
        // Sums one k per motor input that is present; an absent input adds nothing. The note lists
        // the non-zero parts.
        var parts = new List<string>();
        var k = 0d;

        if (_inputs.Item("MotorCombinedRatio") is { } combined)
            Add("Insurance.Motor.Premium.k1", CrossFactors.MotorK1(combined), $"combined ratio {combined:P1}");
        if (_inputs.Item("MotorCombinedRatioChange") is { } change)
            Add("Insurance.Motor.Premium.k2", CrossFactors.MotorK2(change), $"change {change:P1}");
        if (_inputs.Item("MotorNonProportionalCededRatio") is { } ceded)
            Add("Insurance.Motor.Premium.k3", CrossFactors.MotorK3(ceded), $"net non-proportional ceded ratio {ceded:P1}");
        if (_inputs.Item("MotorMarketShareFactor") is { } share)
            Add("Insurance.Motor.Premium.k4", share, "market share above 20%");
        // The previous-year premium is converted to CNY and compared with CNY 2 billion.
        if (_inputs.Item("PriorYearMotorPremium") is { } prior)
            Add("Insurance.Motor.Premium.k5", prior / _cny < 2_000_000_000 ? -0.15 : 0, $"previous-year motor premium {prior:N0}");

        note = parts.Count > 0 ? "motor " + string.Join(", ", parts) : string.Empty;
        return k;

        // Each k is looked up through the book under its key and added to the total. A non-zero k
        // is listed by the last segment of its key, e.g. "k2 -0.050".
        void Add(string key, double value, string label)
        {
            var factor = _book.Get(key, value, "C-ROSS II Rule 4 (non-life insurance risk) Art. 12 (" + label + ")").Value;
            k += factor;
            if (factor != 0) parts.Add(key[(key.LastIndexOf('.') + 1)..] + " " + factor.ToString("+0.000;-0.000"));
        }
    }

    private void CalculateNonLife()
    {
        // Only liability rows on non-life lines are measured here.
        var rows = _out.Liabilities.Where(x => CrossItemCatalog.IsNonLifeLine(x.Line)).ToList();

        // Used to combine premium and reserve risk, per block and per line group.
        var rbc = CrossFactors.PremiumReserveCorrelation(_book).Value;

        // ---- premium and reserve exposures and factors ----
        var motorPremiumK = MotorPremiumK(out var motorK1Reason);

        // Motor and non-motor reserve k are set once here from their run-off deviations, and each
        // is 0 when its input is absent.
        var reserveRunOffK1 = _inputs.Item("MotorReserveDeviation") is { } motorRunOff
            ? _book.Get("Insurance.Motor.Reserve.k1", CrossFactors.ReserveK1(true, motorRunOff),
                "C-ROSS II Rule 4 (non-life insurance risk) Art. 13 (run-off deviation " + motorRunOff.ToString("P1") + ")").Value
            : 0;
        var reserveNonMotorRunOffK1 = _inputs.Item("NonMotorReserveDeviation") is { } nonMotorRunOff
            ? _book.Get("Insurance.NonMotor.Reserve.k1", CrossFactors.ReserveK1(false, nonMotorRunOff),
                "C-ROSS II Rule 4 (non-life insurance risk) Art. 13 (run-off deviation " + nonMotorRunOff.ToString("P1") + ")").Value
            : 0;
        var agriK = _inputs.Item("AgriculturePolicyShare") is { } agri
            ? _book.Get("Insurance.Agriculture.k", CrossFactors.AgricultureK(agri),
                "C-ROSS II Rule 4 (non-life insurance risk) Art. 12 (policy-supported share " + agri.ToString("P0") + ")").Value
            : 0;

        var premiumDeviation = _inputs.Item("PremiumReserveDeviation");
        // Relief applies only when a deviation is entered and is −5% or better; otherwise the
        // multiplier stays 1.
        var premiumRelief = premiumDeviation is not null && premiumDeviation <= -0.05
            ? CrossFactors.DeviationRelief(_book).Value : 1d;
        var reserveDeviation = _inputs.Item("ClaimsReserveDeviation");
        var reserveRelief = reserveDeviation is not null && reserveDeviation <= -0.05
            ? CrossFactors.DeviationRelief(_book).Value : 1d;

        foreach (var line in rows)
        {
            // Throws if the row's id was not stored by PrepareLiabilities.
            var liability = _liabilityInputs[line.LiabilityId];
            _liabilityLines.TryGetValue(liability.Id, out var cline);
            var terms = liability.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
            var fx = CanadaCommon.Fx(_run, liability.Currency);

            // A null ceded share counts as 0. A negative best estimate is floored at 0 before
            // netting.
            var share = line.CededShare ?? 0;
            var netBestEstimate = Math.Max(0, line.BestEstimate) * (1 - share);

            // A non-life premium provision carries no outstanding claims reserve, so its
            // reserve risk exposure is 0; its unearned premiums still carry premium risk
            // (Rule 4 Art. 10).
            var premiumProvisionBlock = (terms.ProductArchetype ?? string.Empty)
                .Trim().Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase);

            var cededPercent = share > 0 ? $" net of the {share:P0} ceded share" : string.Empty;

            // An entered 12-month premium is converted by the currency's rate and is not reduced
            // by the ceded share. Otherwise policies × premium per policy is netted: 1,000
            // policies at 2 with 20% ceded and a rate of 1, for example, gives 1,600.
            if (cline?.Premium12m is { } premium12m && double.IsFinite(premium12m))
            {
                line.Premium12m = Math.Max(0d, premium12m) * fx; // Rule 4 Art. 9
                line.PremiumSource = "Liabilities tab, CROSS_Premium12m";
            }
            else
            {
                line.Premium12m = Math.Max(0, terms.PolicyCount * terms.PremiumPerPolicy) * fx * (1 - share);
                line.PremiumSource = line.Premium12m > 0
                    ? "PolicyCount × PremiumPerPolicy" + cededPercent
                    : "No premiums on the block (enter CROSS_Premium12m)";
            }

            // Claims reserve precedence: an entered amount, then 0 for a premium provision block,
            // then the net best estimate.
            if (cline?.ClaimsReserve is { } claimsReserve && double.IsFinite(claimsReserve))
            {
                line.ClaimsReserve = Math.Max(0d, claimsReserve) * fx;
                line.ClaimsReserveSource = "Liabilities tab, CROSS_ClaimsReserve";
            }
            else if (premiumProvisionBlock)
            {
                line.ClaimsReserve = 0;
                line.ClaimsReserveSource = "Premium provision block: no outstanding claims reserve";
            }
            else
            {
                line.ClaimsReserve = netBestEstimate;
                line.ClaimsReserveSource = "Best estimate of the block" + cededPercent;
            }

            var directBusiness = line.Business == "Direct";
            // Base premium and reserve factors by line and business.
            var premiumFactor = CrossFactors.NonLife(_book, line.Line, line.Business, premium: true).Value;
            var reserveFactor = CrossFactors.NonLife(_book, line.Line, line.Business, premium: false).Value;

            var premiumK = 0d;
            var reserveK = 0d;
            var reasons = new List<string>();

            // Annex 4 Rule 4 Art. 12: motor and agriculture direct insurance.
            if (directBusiness && line.Line == "Motor")
            {
                // Motor k applies only to direct motor business. The non-motor reserve k goes to
                // every line that is neither motor nor non-proportional reinsurance, so motor
                // reinsurance gets neither k.
                premiumK += motorPremiumK;
                reserveK += reserveRunOffK1;
                if (motorK1Reason.Length > 0) reasons.Add(motorK1Reason);
            }
            else if (line.Business != "Non-proportional reinsurance" && line.Line != "Motor")
                reserveK += reserveNonMotorRunOffK1; // Art. 13

            if (directBusiness && line.Line == "Agriculture" && agriK != 0)
            {
                premiumK += agriK;
                reasons.Add($"agriculture k {agriK:+0.00;-0.00}");
            }

            // The technology k lowers both factors.
            if (cline?.Technology == true)
            {
                var technologyK = CrossFactors.TechnologyK(_book).Value;
                premiumK += technologyK;
                reserveK += technologyK;
                reasons.Add("technology insurance k −0.10");
            }

            // Each factor is base × (1 + k) × relief. A base of 0.1, k of −0.05 and relief of
            // 0.95, for example, give 0.1 × 0.95 × 0.95 ≈ 0.0903.
            line.PremiumFactor = premiumFactor * (1 + premiumK) * premiumRelief;
            line.ReserveFactor = reserveFactor * (1 + reserveK) * reserveRelief;

            line.PremiumRisk = line.Premium12m * line.PremiumFactor.Value;
            line.ReserveRisk = line.ClaimsReserve * line.ReserveFactor.Value;
            // Premium and reserve risk combined with the correlation; the Max guards the root
            // against a negative sum.
            line.InsuranceRisk = Math.Sqrt(Math.Max(0,
                line.PremiumRisk * line.PremiumRisk + line.ReserveRisk * line.ReserveRisk
                + 2 * rbc * line.PremiumRisk * line.ReserveRisk));

            if (premiumRelief < 1) reasons.Add("premium risk × 95% (unearned premium reserve deviation −5% or better)");
            if (reserveRelief < 1) reasons.Add("reserve risk × 95% (claims reserve deviation −5% or better)");

            // Names the correlation group that the non-proportional line falls into.
            if (line.Business == "Non-proportional reinsurance")
                reasons.Add($"non-proportional group: {CrossFactors.GroupNames[CrossFactors.NonProportionalGroup(line.Line)]}");

            line.CoverageNote = (reasons.Count > 0 ? "Factors: " + string.Join("; ", reasons) + ". " : string.Empty)
                                + line.CoverageNote;

            // Annex 3.006: the cession is applied to the exposures above, never netted from the factors.
            if (liability.InsuranceTerms is { } insuranceTerms
                && LicatLiabilityModel.NonProportionalTreaty(insuranceTerms))
                line.CoverageNote += " " + insuranceTerms.ReinsuranceTreatyType
                                    + ": non-proportional outward cover is not deducted from the exposures.";
            // The trim removes the leading space left when the note started empty.
            line.CoverageNote = line.CoverageNote.Trim();
        }

        // ---- premium and reserve risk by line group, for the inter-line aggregation below ----
        var groupRisk = new double[13, 2];
        // groupRisk holds each of the 13 line groups, with premium risk in column 0 and reserve
        // risk in column 1. Several (business, line) pairs can share a group and are summed there
        // before the groups are combined.
        var lineOrder = 0;
        foreach (var group in rows
                     .GroupBy(x => (x.Business, x.Line))
                     .OrderBy(x => CrossFactors.LineGroup(x.Key.Line, x.Key.Business))
                     .ThenBy(x => x.Key.Line))
        {
            var blocks = group.ToList();
            var premiumRisk = blocks.Sum(x => x.PremiumRisk);
            var reserveRisk = blocks.Sum(x => x.ReserveRisk);
            var premium12m = blocks.Sum(x => x.Premium12m);
            var claims = blocks.Sum(x => x.ClaimsReserve);

            // The group number indexes groupRisk and GroupNames, so LineGroup has to return a
            // value from 0 to 12.
            var groupNumber = CrossFactors.LineGroup(group.Key.Line, group.Key.Business);
            groupRisk[groupNumber, 0] += premiumRisk;
            groupRisk[groupNumber, 1] += reserveRisk;

            // The line factors shown are derived as risk ÷ exposure, or 0 when the exposure is
            // negligible.
            _out.Lines.Add(new CrossLineResult
            {
                Order = ++lineOrder,
                Line = group.Key.Line,
                Business = group.Key.Business,
                PremiumExposure = premium12m,
                PremiumFactor = premium12m > 1e-12 ? premiumRisk / premium12m : 0,
                PremiumRisk = premiumRisk,
                ReserveExposure = claims,
                ReserveFactor = claims > 1e-12 ? reserveRisk / claims : 0,
                ReserveRisk = reserveRisk,
                Correlation = rbc,
                PremiumReserveRisk = Math.Sqrt(Math.Max(0, premiumRisk * premiumRisk + reserveRisk * reserveRisk
                                                           + 2 * rbc * premiumRisk * reserveRisk)),
                Note =
                    $"Correlation group {CrossFactors.GroupNames[groupNumber]}; {blocks.Count} block(s)"
            });
        }

        // ---- financing guarantees, held as a pseudo line of business ----
        // Annex 4.008-(1) Art. 11 / Annex 3.006 Arts. 23-25.
        var financingLines = new (string Category, string Key, string Label)[]
        {
            ("Mortgage", "FinancingGuaranteeMortgage", "personal mortgage loans"),
            ("Personal", "FinancingGuaranteePersonal", "other personal loans"),
            ("Enterprise", "FinancingGuaranteeEnterprise", "enterprise loans")
        };

        // Each loan balance that is positive is charged at its category factor.
        var financingBalance = 0d;
        var financingRisk = 0d;
        foreach (var (category, key, _) in financingLines)
        {
            var balance = Math.Max(0, Item(key));
            if (balance <= 0) continue;
            financingBalance += balance;
            financingRisk += balance * CrossFactors.FinancingGuarantee(_book, category).Value;
        }

        if (financingBalance > 0)
        {
            // Financing risk adds only to the premium column of the group, so it takes no reserve
            // correlation.
            var index = 5; // the credit and surety line group of the 13 x 13 matrix
            groupRisk[index, 0] += financingRisk;

            _out.Lines.Add(new CrossLineResult
            {
                Order = ++lineOrder,
                Line = "Credit and surety (financing)",
                Business = "Direct",
                PremiumExposure = financingBalance,
                PremiumFactor = financingRisk / financingBalance,
                PremiumRisk = financingRisk,
                // One risk measure on the loan balances: no reserve component.
                Correlation = rbc,
                PremiumReserveRisk = financingRisk,
                Note =
                    $"Loan balances × 5.2% (personal mortgage), 7.8% (other personal), 10.5% (enterprise); in the credit and surety group"
            });
        }

        // ---- inter-line aggregation through the 13 x 13 matrix ----
        var lineRisk = new double[13];
        // Each group combines its premium and reserve risk before the groups are aggregated.
        for (var i = 0; i < 13; i++)
            lineRisk[i] = Math.Sqrt(Math.Max(0, groupRisk[i, 0] * groupRisk[i, 0]
                                               + groupRisk[i, 1] * groupRisk[i, 1]
                                               + 2 * rbc * groupRisk[i, 0] * groupRisk[i, 1]));

        // The 13 group risks are aggregated through the line correlation matrix.
        S.NonLifePremiumReserveRisk = CrossFactors.Aggregate(lineRisk, CrossFactors.LineCorrelation);

        // ---- catastrophe ----
        // Annex 4 Rule 4 Art. 21: the catastrophe risk of the direct and proportional
        // business is entered; it is not derived here. Non-proportional reinsurance is
        // charged on its premiums.
        var nonProportional = rows
            .Where(x => x.Business == "Non-proportional reinsurance")
            .Sum(x => x.Premium12m);
        // Catastrophe risk is the entered amount plus a charge on the premiums of non-proportional
        // reinsurance.
        var propCat = nonProportional > 0
            ? nonProportional * CrossFactors.NonProportionalCatastrophe(_book).Value
            : 0;
        var suppliedCat = Math.Max(0, Item("CatastropheRisk"));
        S.NonLifeCatastropheRisk = suppliedCat + propCat;

        // The hint is raised only when no catastrophe risk is entered and motor, property or
        // agriculture business exists outside non-proportional reinsurance.
        if (suppliedCat <= 0 && rows.Any(x => x.Business != "Non-proportional reinsurance"
            && x.Line is "Motor" or "Property" or "Agriculture"))
            Issue("Information", "Catastrophe risk", string.Empty,
                "Motor, property or agriculture business without CatastropheRisk on the CROSS tab: the catastrophe risk of the direct and proportional business is 0 (enter the amount from the Rule 4 regional factor tables).");
        var catCorrelation = CrossFactors.CatastropheCorrelation(_book).Value;
        var pr = S.NonLifePremiumReserveRisk;
        var cat = S.NonLifeCatastropheRisk;
        // Premium and reserve risk combined with catastrophe risk; the difference from their sum
        // is the diversification.
        S.NonLifeInsuranceRisk = Math.Sqrt(Math.Max(0, pr * pr + cat * cat + 2 * catCorrelation * pr * cat));
        S.NonLifeDiversification = pr + cat - S.NonLifeInsuranceRisk;
    }

    // ------------------------------------------------------------------ life

    private void CalculateLife()
    {
        // Returns at once when there is no life business, leaving all life summary figures at
        // their defaults.
        var rows = _out.Liabilities.Where(x => CrossItemCatalog.IsLifeLine(x.Line)).ToList();
        if (rows.Count == 0) return;

        var mortality = CrossFactors.Mortality(_book).Value;
        var catastrophe = CrossFactors.MortalityCatastrophe(_book).Value;
        var l1 = CrossFactors.LongevityRate1(_book).Value;
        var l2 = CrossFactors.LongevityRate2(_book).Value;
        var l3 = CrossFactors.LongevityRate3(_book).Value;

        // Annex 4 Rule 5 Art. 13: the mortality reduction compounds at the first rate for
        // ten years, at the second for the next ten and at the third up to year 30.
        static double LongevityFactor(int year, double one, double two, double three)
        {
            // y counts the projection years from 1. Year 0 gives (1 − one), and year 14 (y = 15)
            // gives (1 − one)^10 × (1 − two)^5. From year 29 on, the factor stays at its value for
            // year 30.
            var y = year + 1;
            var factor = Math.Pow(1 - one, Math.Min(y, 10));
            if (y > 10)
                factor *= Math.Pow(1 - two, Math.Min(y, 20) - 10);
            if (y > 20)
                factor *= Math.Pow(1 - three, Math.Min(y, 30) - 20);
            return factor;
        }

        var incidence = CrossFactors.MorbidityIncidence(_book).Value;
        var trend = CrossFactors.MorbidityTrend(_book).Value;
        var medical = CrossFactors.MedicalLossRatio(_book).Value;
        var expense = CrossFactors.Expense(_book).Value;
        var massLapse = CrossFactors.MassLapse(_book).Value;
        var massLapseFloor = CrossFactors.MassLapseFloor(_book).Value;
        var rij = CrossFactors.MorbidityIncidenceTrendCorrelation(_book).Value;

        foreach (var line in rows)
        {
            var liability = _liabilityInputs[line.LiabilityId];
            _liabilityLines.TryGetValue(liability.Id, out var cline);

            (line.LapseType, line.LapseTypeSource) =
                CrossClassifier.ResolveLapseType(line.Line, cline, _type == "Reinsurer");

            // A block without insurance component terms is marked Partial, warned about and
            // skipped.
            var kind = CrossClassifier.ModelKind(liability, line.Line);
            if (kind == LicatModelKind.None)
            {
                // Rule 5: a block without a model result is a coverage warning.
                line.Status = "Partial";
                line.CoverageNote = "No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): life insurance risk is not measured for this block.";
                Issue("Warning", "Insurance risk", liability.Id,
                    liability.Id + " (" + liability.Name + "): no insurance component terms; no C-ROSS life insurance risk.");
                continue;
            }

            var terms = liability.InsuranceTerms;
            // The discount rate is shared by the baseline and every shocked projection, so each
            // shock measures only the change in cash flows.
            var rate = LifeDiscountRate(liability, out var rateSource);
            line.DiscountRate = rate;
            var baseline = LicatLiabilityModel.Project(_run, liability, kind, LicatShock.None, rate, true);

            (line.ModelScale, line.ModelScaleNote) = ModelScale(liability, baseline, rate);
            var fx = CanadaCommon.Fx(_run, liability.Currency);
            // k converts the model result to the reporting currency and scales it to the block's
            // valuation.
            var k = fx * (line.ModelScale ?? 1);
            line.ModelPresentValue = baseline.PresentValue * k;

            // Annex 4 Rule 5 Art. 12: mortality catastrophe, a one-year shock applied once.
            line.MortalityRisk = Shock(new LicatShock { Mortality = _ => 1 + mortality });
            line.MortalityCatastropheRisk = Shock(new LicatShock { FirstYearMortalityAddition = catastrophe });
            line.LongevityRisk = Shock(new LicatShock
            {
                Mortality = year => LongevityFactor(year, l1, l2, l3)
            });

            if (kind == LicatModelKind.Morbidity)
            {
                // A medical expense line takes the medical loss ratio shock alone. Other morbidity
                // lines combine the incidence shock with the trend shock, which compounds for up
                // to ten years.
                if (line.Line == "Life — medical expense")
                    line.MedicalRisk = Shock(new LicatShock { Incidence = _ => 1 + medical });
                else
                {
                    var morbidity = Shock(new LicatShock { Incidence = _ => 1 + incidence });
                    var medicalSw = Shock(new LicatShock { Incidence = y => Math.Pow(1 + trend, Math.Min(y + 1, 10)) });
                    line.MorbidityRisk = Math.Sqrt(Math.Max(0,
                        morbidity * morbidity + medicalSw * medicalSw + 2 * rij * morbidity * medicalSw));
                }
            }

            // Lapse is tested for non-morbidity models, and for morbidity blocks only when they
            // have a positive lapse rate.
            if (terms.LapseRate > 0 || kind != LicatModelKind.Morbidity)
            {
                // Annex 4 Rule 5 Art. 14 - up and down sensitive tests; lapse type I (net
                // reserve strongly linked to the mass lapse test) and II (weakly linked).
                var shift = line.LapseType == "II"
                    ? CrossFactors.LapseTypeII(_book).Value : CrossFactors.LapseTypeI(_book).Value;
                line.LapseUpRisk = Shock(new LicatShock { Lapse = _ => 1 + shift });
                line.LapseDownRisk = Shock(new LicatShock { Lapse = _ => 1 - shift });

                // The mass lapse rate is the stressed lapse rate, raised to the floor and capped
                // at 1. A lapse rate of 0.04 with a stress of 0.5 and a floor of 0.1, for example,
                // gives 0.1, so 0.06 is added in the first year.
                var massLapseRate = Math.Min(1, Math.Max((1 + massLapse) * Math.Max(0, terms.LapseRate),
                    massLapseFloor));
                line.MassLapseRisk = Shock(new LicatShock
                {
                    FirstYearLapseAddition = Math.Max(0, massLapseRate - Math.Max(0, terms.LapseRate))
                });

                // The lapse risk is the largest of the up, down and mass lapse results, not their
                // combination.
                line.LapseRisk = Math.Max(Math.Max(line.LapseUpRisk, line.LapseDownRisk), line.MassLapseRisk);
            }

            line.ExpenseRisk = Shock(new LicatShock { Expense = _ => 1 + expense });

            // A block's risk is a plain sum; sub-risks not tested keep their default. Correlations
            // apply only to the totals below.
            line.InsuranceRisk = line.MortalityRisk + line.MortalityCatastropheRisk + line.LongevityRisk
                                 + line.MorbidityRisk + line.MedicalRisk + line.LapseRisk + line.ExpenseRisk;

            line.CoverageNote = ($"Adverse scenarios applied to the block's insurance component projection, discounted at {rate:P2} ({rateSource}). "
                                 + line.CoverageNote).Trim();

            // Spec Rule 5 - reinsurance is modelled on the block's own terms; the
            // shocked cash flows are taken gross of it rather than net of it.
            if (LicatLiabilityModel.NonProportionalTreaty(terms))
                line.CoverageNote += " " + terms.ReinsuranceTreatyType
                                    + ": non-proportional cover is not deducted from the shocked cash flows.";

            // The loss is the rise in present value from the baseline, converted and scaled by k
            // and floored at 0, so a shock that lowers the value counts as 0.
            double Shock(LicatShock shock) => Math.Max(0,
                (LicatLiabilityModel.Project(_run, liability, kind, shock, rate, true).PresentValue
                 - baseline.PresentValue) * k); // Annex 4 Rule 5 Art. 15
        }

        // Partial blocks were never shocked and are left out of the totals.
        var graded = rows.Where(x => x.Status != "Partial").ToList();
        S.LifeMortalityRisk = graded.Sum(x => x.MortalityRisk);
        S.LifeMortalityCatastropheRisk = graded.Sum(x => x.MortalityCatastropheRisk);
        S.LifeLongevityRisk = graded.Sum(x => x.LongevityRisk);
        S.LifeMorbidityRisk = graded.Sum(x => x.MorbidityRisk);
        S.LifeMedicalRisk = graded.Sum(x => x.MedicalRisk);
        S.LifeOtherRisk = 0;

        // The order must match the life loss correlation matrix. The "other" slot is set to 0.
        double[] loss = [S.LifeMortalityRisk, S.LifeMortalityCatastropheRisk, S.LifeLongevityRisk,
            S.LifeMorbidityRisk, S.LifeMedicalRisk, S.LifeOtherRisk];
        S.LifeLossOccurrenceRisk = CrossFactors.Aggregate(loss, CrossFactors.LifeLossCorrelation(_book));
        S.LifeLapseRisk = graded.Sum(x => x.LapseRisk);
        S.LifeExpenseRisk = graded.Sum(x => x.ExpenseRisk);

        var r1 = CrossFactors.LossExpenseCorrelation(_book).Value;
        var r2 = CrossFactors.ExpenseLapseCorrelation(_book).Value;
        var r3 = CrossFactors.LossLapseCorrelation(_book).Value;
        var a = S.LifeLossOccurrenceRisk;
        var b = S.LifeExpenseRisk;
        var c = S.LifeLapseRisk;

        // Loss occurrence, expense and lapse combined with three pairwise correlations; the
        // difference from their sum is the diversification.
        S.LifeInsuranceRisk = Math.Sqrt(Math.Max(0,
            a * a + b * b + c * c + 2 * r1 * a * b + 2 * r2 * b * c + 2 * r3 * a * c));
        S.LifeDiversification = a + b + c - S.LifeInsuranceRisk;
    }

    /// <summary>
    /// The rate is taken at the liability's present-value weighted duration. Curves are tried in
    /// order: C-ROSS valuation, discount and risk-free curves, then the run's risk-free curve, and
    /// finally a fixed 3%.
    /// </summary>
    private double LifeDiscountRate(LiabilityInput l, out string source)
    {
        var duration = _shared.Liabilities.FirstOrDefault(
            x => x.Id.Equals(l.Id, StringComparison.OrdinalIgnoreCase))?.PvWeightedDuration ?? 0;
        // A missing, non-positive or non-finite duration becomes 10 years; `is not > 0` is also
        // true for NaN.
        if (duration is not > 0 || !double.IsFinite(duration)) duration = 10;

        var curves = new RegimeCurveSet(_run.RegimeCurves);
        var valuation = curves.Curve("CROSS", l.Currency, "Valuation");
        if (valuation is not null)
        {
            source = $"C-ROSS valuation curve at the {duration:0.0}-year duration";
            return valuation(duration); // Annex 3 Rule 1 Art. 4
        }

        var discount = curves.Curve("CROSS", l.Currency, "Discount");
        if (discount is not null)
        {
            source = $"C-ROSS discount curve at the {duration:0.0}-year duration";
            return discount(duration);
        }

        var risk = curves.Curve("CROSS", l.Currency, "RiskFree");
        if (risk is not null)
        {
            source = $"C-ROSS base curve at the {duration:0.0}-year duration";
            return risk(duration);
        }

        // Only an InvalidOperationException from the run's curves falls through to the fixed rate.
        try
        {
            var market = new CurveSet(_run.Curves, false);
            var rate = market.Rate(_run.Regime, l.Currency, CurveType.RFR, CurveScenario.Base, duration);
            source = $"the run's risk-free curve at the {duration:0.0}-year duration (no C-ROSS curve)";
            return rate;
        }
        catch (InvalidOperationException)
        {
            source = "3.0% (no curve for the currency)";
            return 0.03;
        }
    }

    /// <summary>
    /// Scales the modelled shocks to the block's valuation cash flows, unless the block is valued
    /// on its component terms.
    /// </summary>
    private (double Scale, string Note) ModelScale(LiabilityInput l, LicatProjection model, double rate)
    {
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
            return (1, "Valued on its insurance component terms: not scaled.");

        List<Cashflow> valuation;
        try { valuation = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l); }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            return (1, $"The valuation cash flows could not be read ({exception.Message}): not scaled.");
        }

        // Only positive flows are discounted, at the same rate as the model.
        var pv = valuation.Sum(x => Math.Max(0, x.Amount) * CanadaMath.DiscountFactor(rate, x.TimeYears));
        if (pv <= 1e-9 || model.OutflowPresentValue <= 1e-9)
            return (1, "No positive valuation or modelled outflows: not scaled.");

        // Valuation outflows of 900 against modelled outflows of 1,000, for example, scale every
        // shock by 0.9.
        var scale = pv / model.OutflowPresentValue;
        var source = CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource)
            ? "supplied" : "run-off";
        return (scale,
            $"Valued on its {source} cash flows: the shocks are scaled by "
            + $"{scale:G4} = present value of those outflows ({pv:N0}) ÷ present value of the modelled outflows ({model.OutflowPresentValue:N0}).");
    }

    /// <summary>
    /// Non-life companies sum the per-asset duration charges. Life companies revalue the whole
    /// balance sheet under two adverse curves.
    /// </summary>
    private void CalculateInterestRate()
    {
        // Annex 4 Rule 8 Art. 14 - a source-of-risk factor times the modified duration
        // and the asset value.
        if (!IsLife)
        {
            S.InterestRateMethod = "Duration factor RF0(D) on domestic fixed income (Rule 8 Art. 14)";
            var domesticFixedIncome = _out.Assets.Sum(x => x.InterestCharge);
            // The entered hedge offset is floored at 0 and capped at the charge. Charges of 100
            // with an offset of 150, for example, leave a risk of 0.
            S.InterestRateHedgeOffset = Math.Min(domesticFixedIncome, Math.Max(0, Item("InterestRateHedgeOffset")));
            S.InterestRateRisk = domesticFixedIncome - S.InterestRateHedgeOffset;
            S.InterestRateCurves = "Not used: the factors apply to the modified duration of each holding.";
            return;
        }

        // Annex 4 Rule 8 Arts. 18-20 - two plain discount curve stresses.
        S.InterestRateMethod = "Adverse discount-curve scenarios on the net cash flows (Rule 8 Arts. 18–20)";

        // Multipliers applied to the stresses when no adverse curves are supplied.
        var up = CrossFactors.LifeAdverseUp(_book).Value;
        var down = CrossFactors.LifeAdverseDown(_book).Value;
        var curves = new RegimeCurveSet(_run.RegimeCurves);
        var market = new CurveSet(_run.Curves, false);

        // True when any currency has a C-ROSS discount curve, which is when a premium function is
        // passed to the revaluation.
        var cplUsed = curves.Keys.Any(k => k.Item1 == "CROSS" && k.Item3 == "Discount");

        DescribeCurves(curves, up, down);

        // Gives the premium of the discount curve over the risk-free curve per currency, or 0
        // where a currency has no discount curve.
        Func<string, double, double>? finalDiscount = null;
        if (cplUsed)
            finalDiscount = (ccy, t) => Premium(ccy, t, x => MarketRate(ccy, x)).GetValueOrDefault();

        CanadaRevaluation result;
        try
        {
            result = CanadaInterestRevaluation.Revalue(
                _run, _shared,
                new CanadaInterestRevaluation.CurveBuilder(Build),
                finalDiscount,
                ccy => Curve(ccy, "RiskFree") is not null,
                false,
                null);
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            // A failed revaluation leaves the interest rate risk unset and marks the run Partial
            // at once.
            Issue("Warning", "Interest rate risk", string.Empty,
                "The adverse interest rate scenarios could not be revalued: " + exception.Message + ". Interest rate risk is not included.");
            S.Status = CanadaCalculationStatus.Partial;
            return;
        }

        // Currencies without a risk-free curve are left out and warned about; the status is set to
        // Partial further down.
        foreach (var c in result.UncoveredCurrencies)
            Issue("Warning", "Interest rate risk", c,
                "No risk-free curve for " + c + ": its items are left out of the interest rate risk.");

        foreach (var f in result.Failures.Distinct())
            Issue("Warning", "Interest rate risk", string.Empty, "Not revalued: " + f);

        // Rule 8 Art. 17 - one adverse scenario for the insurer as a whole.
        double assetsUp = 0, assetsDown = 0, liabilitiesUp = 0, liabilitiesDown = 0;

        // Changes are recorded on every revalued asset row, but overseas assets are left out of
        // the totals.
        foreach (var row in _out.Assets)
            if (result.Assets.TryGetValue(row.AssetId, out var v))
            {
                row.InterestUpChange = v.Up - v.Base;
                row.InterestDownChange = v.Down - v.Base;
                if (!CrossItemCatalog.IsOverseas(row.Category))
                {
                    assetsUp += v.Up - v.Base; // Rule 8 Art. 19(1)
                    assetsDown += v.Down - v.Base;
                }
            }

        foreach (var row in _out.Derivatives)
            if (result.Derivatives.TryGetValue(row.DerivativeId, out var v))
            {
                row.InterestUpChange = v.Up - v.Base;
                row.InterestDownChange = v.Down - v.Base;
                assetsUp += v.Up - v.Base; // Rule 8 Art. 19(5)
                assetsDown += v.Down - v.Base;
            }

        foreach (var row in _out.SecuritiesFinancingTransactions)
            if (result.Sfts.TryGetValue(row.TransactionId, out var v))
            {
                row.InterestUpChange = v.Up - v.Base;
                row.InterestDownChange = v.Down - v.Base;
                assetsUp += v.Up - v.Base;
                assetsDown += v.Down - v.Base;
            }

        // Insurance and other liabilities are looked up in separate result maps.
        foreach (var row in _out.Liabilities)
        {
            var source = row.LiabilityKind == "Other liability" ? result.OtherLiabilities : result.Liabilities;
            if (!source.TryGetValue(row.LiabilityId, out var v)) continue;
            row.InterestUpChange = v.Up - v.Base;
            row.InterestDownChange = v.Down - v.Base;
            liabilitiesUp += v.Up - v.Base; // Rule 8 Art. 19(7)
            liabilitiesDown += v.Down - v.Base;
        }

        // The charge keeps whichever direction the net position moves adversely
        // under - increase and decrease are not combined.
        var increase = liabilitiesUp - assetsUp;
        // The net position loses when liabilities rise more than assets. For example, liabilities
        // +50 and assets +30 under the increase, against liabilities −20 and assets −35 under the
        // decrease, give 20 and 15, so the increase is kept with a risk of 20.
        var decrease = liabilitiesDown - assetsDown;
        S.InterestRateRisk = Math.Max(0, Math.Max(increase, decrease));
        // A tie counts as an increase.
        S.InterestRateDirection = increase >= decrease ? "Increase" : "Decrease";
        S.AssetInterestChange = increase >= decrease ? assetsUp : assetsDown;
        S.LiabilityInterestChange = increase >= decrease ? liabilitiesUp : liabilitiesDown;

        if (result.UncoveredCurrencies.Count > 0 || result.Failures.Count > 0)
            S.Status = CanadaCalculationStatus.Partial;

        // Null when the currency has no C-ROSS curve of that type.
        Func<double, double>? Curve(string ccy, string type) => curves.Curve("CROSS", ccy, type);

        // Without a discount curve, the discount rate equals the risk-free rate, so there is no
        // premium.
        double DiscountRate(string ccy, double t, double baseRate) => Curve(ccy, "Discount")?.Invoke(t) ?? baseRate;

        // Premium = discount − risk-free. The risk-free side falls back to the given market
        // function when no C-ROSS base curve exists.
        double? Premium(string ccy, double t, Func<double, double> marketRiskFree)
        {
            var discount = Curve(ccy, "Discount");
            if (discount is null) return null;
            var riskFree = (Curve(ccy, "RiskFree") ?? marketRiskFree)(t);
            return discount(t) - riskFree;
        }

        // A missing market curve counts as a rate of 0 here instead of throwing.
        double MarketRate(string ccy, double t)
        {
            try { return market.Rate(_run.Regime, ccy, CurveType.RFR, CurveScenario.Base, t); }
            catch (InvalidOperationException) { return 0; }
        }

        (double RiskFree, double Up, double Down) Build(string ccy, double t, Func<double, double> rf)
        {
            // The adverse rate is the risk-free rate shifted by however much the discount rate
            // moves; the premium itself is not in the result. With a risk-free rate of 0.03, a
            // discount rate of 0.035 and a stressed move of 0.006, for example, Up is 0.036. A
            // supplied adverse curve replaces the computed move.
            var riskFree = (Curve(ccy, "RiskFree") ?? rf)(t); // Annex 3 Rule 1 Arts. 3, 7
            var discount = DiscountRate(ccy, t, riskFree);
            var upDiscounted = Curve(ccy, "AdverseUp")?.Invoke(t)
                               ?? discount + riskFree * up * CrossFactors.AdverseStress(t, true);
            var downDiscounted = Curve(ccy, "AdverseDown")?.Invoke(t)
                                 ?? discount + riskFree * down * CrossFactors.AdverseStress(t, false);

            return (riskFree, riskFree + (upDiscounted - discount), riskFree + (downDiscounted - discount));
        }
    }

    /// <summary>
    /// Builds a summary text per currency of which curves feed the scenarios. Currencies are
    /// trimmed, upper-cased, made distinct and sorted ordinally.
    /// </summary>
    private void DescribeCurves(RegimeCurveSet curves, double up, double down)
    {
        var terms = new List<string>();
        foreach (var ccy in CanadaInterestRevaluation.Currencies(_run). // Annex 3 Rule 1 Art. 3
                     Select(x => (x ?? string.Empty).Trim().ToUpperInvariant()).Where(x => x.Length > 0).Distinct().
                     OrderBy(x => x, StringComparer.Ordinal))
        {
            var hasCplRiskFree = curves.Has("CROSS", ccy, "RiskFree");
            var hasCplDiscount = curves.Has("CROSS", ccy, "Discount");
            // Supplied adverse curves count only when both the up and the down curve exist.
            var hasAdverseUp = curves.Has("CROSS", ccy, "AdverseUp")
                               && curves.Has("CROSS", ccy, "AdverseDown");

            var baseFrom = hasCplRiskFree ? "C-ROSS base curve" : "the run's risk-free curve";
            var discountFrom = hasCplDiscount ? "C-ROSS discount curve" : "no comprehensive premium";
            var adverseFrom = hasAdverseUp
                ? "supplied adverse curves"
                : (up == 1 && down == 1)
                ? "adverse curves = base curve × (1 + the Annex 3 stresses) + premium"
                : $"adverse curves = base curve × (1 + {up:0.##} × the Annex 3 rising stresses / {down:0.##} × the falling stresses) + premium";

            terms.Add(ccy + ": " + baseFrom + ", " + discountFrom + ", " + adverseFrom);
        }

        S.InterestRateCurves = string.Join("; ", terms);
    }

    /// <summary>The part of a holding's concentration surcharge that falls on one of its charges.</summary>
    internal static double ConcentrationPart(CrossAssetChargeResult a, double part)
    {
        // Splits the surcharge in proportion to the charges. Market 60, spread 30 and default 10
        // with a surcharge of 20, for example, put 12 on market; a row with no charges gets 0.
        var total = a.MarketCharge + a.SpreadCharge + a.DefaultCharge;
        return total > 1e-12 ? a.ConcentrationCharge * part / total : 0;
    }

    /// <summary>The same split of the concentration surcharge, for the loss-absorbing effect.</summary>
    internal static double ParticipatingConcentrationPart(CrossAssetChargeResult a, double part)
    {
        // Same split as ConcentrationPart, used for the participating and universal accounts.
        var total = a.MarketCharge + a.SpreadCharge + a.DefaultCharge;
        return total > 1e-12 ? a.ConcentrationCharge * part / total : 0;
    }

    /// <summary>
    /// Numbered by the current count, so the order follows the calls in Finish.
    /// </summary>
    private void Component(string id, string group, string text, double amount, string note = "") =>
        _out.Components.Add(new CanadaComponentResult
        {
            Order = _out.Components.Count + 1,
            ComponentId = id,
            Group = group,
            Component = text,
            Amount = amount,
            Note = note
        });
}
