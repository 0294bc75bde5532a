namespace MimeNo.Services.Optimiser;

/// <summary>
/// Builds the optimiser inputs for a calculated run. The run is first calculated (Base scenario), so the
/// bonds carry their yields, durations and capital charges. <see cref="OptimiserRunWorkbook.Input"/> is then
/// the complete <c>PortfolioInput</c> for the native optimiser: the plain fixed-rate holdings and a purchase
/// candidate for each, valued on the run's projected cash flows, the run's risk-free curves and FX, its
/// liability payments, the capital coefficients per measure, the BMA credit-cost table per bond, the
/// matching adjustment measures, and what-if constraints that are written switched off.
/// </summary>
public static class OptimiserRunWorkbookBuilder
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly System.Collections.Generic.HashSet<string> BondClasses = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "Sovereign bond", "Nominal gilt", "US Treasury", "Covered bond", "Corporate bond",
        "Infrastructure debt",
    };

    private static readonly System.Collections.Generic.HashSet<string> GovernmentClasses = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "Sovereign bond", "Nominal gilt", "US Treasury",
    };

    // The rate scenarios a collateral constraint is written for, when the input has them.
    private static readonly string[] RateScenarioIds = ["RATES_UP_100", "RATES_DOWN_100"];

    /// <summary>UK matching adjustment benefit per unit of market value: MA spread (UK rules) × spread duration.</summary>
    public const string MaUkMeasure = "MA_UK";

    /// <summary>EU matching adjustment benefit per unit of market value: MA spread (EU rules) × spread duration.</summary>
    public const string MaEuMeasure = "MA_EU";

    /// <summary>UK benefit of highly predictable assets beyond the cap: ((1 if highly predictable, else 0) − cap) × MA_UK.</summary>
    public const string MaHpcfMeasure = "MA_UK_HPCF_EXCESS";

    /// <summary>
    /// Calculates <paramref name="run"/> (Base scenario) and constructs its optimiser inputs.
    /// <paramref name="progress"/> receives a line each time the build moves to the next stage.
    /// </summary>
    public static OptimiserRunWorkbook Build(
        MimeNo.Models.RunModel run,
        OptimiserBuildOptions? options = null,
        System.Action<string>? progress = null)
    {
        System.ArgumentNullException.ThrowIfNull(run);
        options ??= new OptimiserBuildOptions();
        progress?.Invoke("Copying the run");
        var baseRun = MimeNo.Engine.RunModelCloning.Clone(run, "The run could not be copied for the optimiser.");
        baseRun.ActiveScenario = "Base";
        baseRun.ActiveKeyRateBucket = "";
        var calculation = new MimeNo.Engine.SolvencyCalculationEngine();
        progress?.Invoke("Calculating the run (Base scenario)");
        var package = calculation.Calculate(baseRun);
        return Build(baseRun, package, options, progress);
    }

    /// <summary>Builds the optimiser inputs from an existing <paramref name="package"/> of <paramref name="run"/>.</summary>
    public static OptimiserRunWorkbook Build(
        MimeNo.Models.RunModel run,
        MimeNo.Models.CalculationPackage package,
        OptimiserBuildOptions options,
        System.Action<string>? progress = null)
    {
        var asOf = run.ValuationDate.Date;
        var baseCurrency = run.ReportingCurrency.ToUpperInvariant();
        // Duplicate IDs keep their first result, matched case-insensitively, so a repeated ID in
        // the package never throws here.
        var assets = package.Assets.GroupBy(a => a.Id, System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        progress?.Invoke("Projecting the bonds' cash flows");
        var projection = new MimeNo.Engine.SolvencyCalculationEngine().BuildAssetCashflowProjection(run, assets);
        // As with the results, a repeated asset ID keeps its first projected series.
        var series = projection.Assets.GroupBy(s => s.Asset.Id, System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        // Any asset on either leg of a securities financing transaction, or used to reinvest cash
        // collateral, is left out of the optimiser; blank IDs are skipped so they cannot match.
        var transactionAssetIds = run.SecuritiesFinancingTransactions
            .SelectMany(t => new[] { t.UnderlyingAssetId, t.CollateralAssetId, t.CashCollateralReinvestmentAssetId })
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var measures = OptimiserCapitalCoefficients.Measures(run, package);
        // CAP_ALVIRIO is the preferred measure; otherwise the first one listed, and null when the run
        // yields no measures, which leaves every capital factor at 0.
        var primaryMeasure = measures.FirstOrDefault(m => m.Measure == "CAP_ALVIRIO")?.Measure
                             ?? (measures.Count > 0 ? measures[0].Measure : null);
        var notes = new System.Collections.Generic.List<string>();
        var excluded = new System.Collections.Generic.List<OptimiserExcludedAsset>();
        // The base currency is seeded at 1.0 so it is always listed first in FX, even when no bond
        // or liability is held in it.
        var currencies = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase) { [baseCurrency] = 1.0 };
        var holdings = new System.Collections.Generic.List<(MimeNo.Models.AssetInput Asset, MimeNo.Models.AssetResult Result, System.Collections.Generic.List<(System.DateTime Date, double Notional, double Redemption)> Flows)>();
        progress?.Invoke("Selecting the bonds");
        foreach (var asset in run.Assets)
        {
            // A missing result is kept as null so the exclusion still records the asset, with a
            // value of 0.
            assets.TryGetValue(asset.Id, out var result);
            var value = result?.BaseValue ?? 0;
            void Exclude(string reason) => excluded.Add(new OptimiserExcludedAsset(asset.Id, asset.Name, asset.AssetClass, value, reason));

            if (!BondClasses.Contains(asset.AssetClass)) { Exclude("Not a plain bond class (only sovereign, gilt, Treasury, covered, corporate and infrastructure debt bonds are optimised)."); continue; }
            if (asset.LookThroughOnly || !string.IsNullOrWhiteSpace(asset.FundId))
            { Exclude("Held through a fund."); continue; }
            if (result == null) { Exclude("The calculation has no result for the asset."); continue; }
            if (MimeNo.Engine.FixedIncomeDurations.PaysFloatingCoupons(run, asset)) { Exclude("Floating-rate: the optimiser would treat its projected coupons as fixed."); continue; }
            // Amortisation and prepayment are tested against a small tolerance so values at
            // floating-point noise still count as none.
            if (System.Math.Abs(asset.AnnualAmortisation) > 1e-12 || System.Math.Abs(asset.AnnualPrepayment) > 1e-12)
            { Exclude("Amortising or prepaying: the optimiser needs a single redemption."); continue; }
            if (transactionAssetIds.Contains(asset.Id)) { Exclude("Used in a securities financing transaction."); continue; }
            // Nominal, local value and FX must all be positive: nominal and FX are divisors below,
            // and a non-positive dirty price would make the purchase cap meaningless.
            if (asset.Notional <= 0 || result.LocalBaseValue <= 0 || result.FxRateToBase <= 0) { Exclude("No positive nominal, market value or FX rate."); continue; }
            if (!series.TryGetValue(asset.Id, out var cf) || cf.Cashflows.Count == 0) { Exclude("No projected cash flows."); continue; }

            // Only flows strictly after the valuation date count, and same-day flows are summed
            // into one row, so the override list has one row per date in ascending order. Zero
            // amounts are dropped so they cannot become the final "redemption" date.
            var flows = cf.Cashflows
                .Where(f => f.PaymentDate.Date > asOf && System.Math.Abs(f.Amount) > 0)
                .GroupBy(f => f.PaymentDate.Date)
                .OrderBy(g => g.Key)
                .Select(g => (g.Key, g.Sum(f => f.Amount) / asset.Notional * 100d))
                .ToList();
            if (flows.Count == 0) { Exclude("No cash flows after the valuation date."); continue; }
            // The last dated flow must carry at least par (99.99 per 100 nominal allows rounding),
            // because it is split below into a redemption of exactly 100 plus a coupon remainder;
            // a bond whose final payment is smaller has redeemed in parts and would be misread.
            if (flows[^1].Item2 < 99.99) { Exclude("The projected cash flows do not redeem at par in one final payment."); continue; }
            if (flows.Any(f => f.Item2 < -1e-9)) { Exclude("A projected cash flow is negative."); continue; }
            // Amounts are per 100 nominal. On the final date the redemption is fixed at 100 and
            // the rest is the coupon; e.g. a final flow of 102.5 becomes notional 2.5 and
            // redemption 100. Earlier dates carry no redemption.
            var datedFlows = flows.Select((f, i) => i == flows.Count - 1
                ? (Date: f.Key, Notional: System.Math.Round(f.Item2 - 100d, 8), Redemption: 100d)
                : (Date: f.Key, Notional: System.Math.Round(f.Item2, 8), Redemption: 0d)).ToList();

            // The last bond seen in a currency sets its FX rate; bonds in the same currency come
            // from the same run, so the rates agree.
            currencies[asset.Currency] = result.FxRateToBase;
            holdings.Add((asset, result, datedFlows));
        }

        var input = new MimeNo.Optimiser.PortfolioInput { ScenarioName = "From run" };
        input.Settings["BaseCurrency"] = baseCurrency;
        input.Settings["AsOfDate"] = asOf.ToString("yyyy-MM-dd", Inv);
        var holdingsValue = holdings.Sum(s => s.Result.BaseValue);

        var liabilityValues = package.Liabilities
            .GroupBy(l => l.Id, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        if (options.IncludeLiabilities)
        {
            foreach (var l in run.Liabilities)
            {
                // Liabilities only add currencies not already set by a bond, and only when their
                // FX rate is positive.
                if (liabilityValues.TryGetValue(l.Id, out var result) && result.FxRateToBase > 0)
                    currencies.TryAdd(l.Currency, result.FxRateToBase);
            }
        }

        // The base currency goes first at exactly 1, the others in ordinal order, so the output is
        // stable between runs.
        foreach (var (currency, fx) in currencies.OrderBy(kv => kv.Key == baseCurrency ? 0 : 1).ThenBy(kv => kv.Key, System.StringComparer.Ordinal))
            input.Fx.Add(new MimeNo.Optimiser.FxRate(currency, currency == baseCurrency ? 1d : fx, asOf));
        // Curves are added after FX because a curve is written for every FX currency.
        AddCurves(run, input, asOf, notes);

        // Custom fields: the original SCR asset the holding maps to, and — on a purchase candidate row —
        // its CIC code and class (a what-if gives a new purchase the same CIC code and class this way).
        input.CustomFields.Add(new MimeNo.Optimiser.BondFieldDefinition("SCR_ASSET_ID", "TEXT", "SCR Calculator asset ID of the holding; blank for a bond that is not in the run.", 0));
        input.CustomFields.Add(new MimeNo.Optimiser.BondFieldDefinition("SCR_CIC", "TEXT", "CIC code (a what-if gives a new purchase this code).", 0));
        input.CustomFields.Add(new MimeNo.Optimiser.BondFieldDefinition("SCR_ASSET_CLASS", "TEXT", "SCR Calculator asset class (a what-if gives a new purchase this class).", 0));

        // A purchase candidate's ID must not clash with the ID of any asset in the run.
        var heldAssetIds = run.Assets.Select(a => a.Id).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var creditCostTables = new System.Collections.Generic.Dictionary<string, (string Table, int Rating)>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (asset, result, flows) in holdings)
        {
            var government = GovernmentClasses.Contains(asset.AssetClass);
            // The BMA per-bond cost table: the class table at the bond's BSCR rating (1 = AAA ... 8 = worst);
            // government bonds carry none.
            var costMapping = CreditCostMapping(asset, result);
            string costTable = costMapping.HasValue ? CreditTableId(costMapping.Value.Table, costMapping.Value.Rating) : "";
            // The table is recorded once per identity, so bonds sharing a class and rating share
            // one table.
            if (costMapping is { } mapping) creditCostTables[costTable] = mapping;
            // Maturity in years on a 365-day year, used only to choose the collateral haircut.
            var maturityYears = (flows[^1].Date - asOf).TotalDays / 365d;
            var ratingLabel = string.IsNullOrWhiteSpace(result.AlvirioRating) ? "NR" : result.AlvirioRating.ToUpperInvariant();
            var dirty = result.LocalBaseValue / asset.Notional * 100d;
            // Only annual, semiannual, quarterly or monthly frequencies are kept; anything else is
            // treated as annual so 12 / frequency is a whole number of months.
            var frequency = asset.CouponFrequency is 1 or 2 or 4 or 12 ? asset.CouponFrequency : 1;
            var next = flows[0].Date;
            var maturity = flows[^1].Date;
            // The previous coupon date is taken one period before the first remaining flow; e.g.
            // semiannual with next coupon 30 Jun gives 31 Dec (AddMonths(-6)).
            var previous = next.AddMonths(-12 / frequency);
            // Accrued is the coupon per period times the elapsed share of the period, clamped to
            // [0, 1]; the denominator is at least one day. It is also capped at half the dirty
            // price. E.g. a 4% annual coupon, halfway through: 4 × 0.5 = 2 per 100.
            var accrued = System.Math.Clamp(asset.CouponRate * 100d / frequency * System.Math.Clamp((asOf - previous).TotalDays / System.Math.Max(1d, (next - previous).TotalDays), 0, 1), 0, dirty * 0.5);
            // The stated issue date is used only if it falls before both the next coupon and
            // maturity; otherwise the previous coupon date, or a year before maturity, keeps issue
            // < maturity.
            var issue = asset.FirstIssueDate is { } firstIssue && firstIssue < next && firstIssue < maturity
                ? firstIssue
                : (previous < maturity ? previous : maturity.AddYears(-1));
            // Government bonds get no spread duration. Otherwise the spread-risk duration is used,
            // or the modified duration when that is not positive.
            var spreadDuration = government ? 0d : result.SpreadRiskDuration > 0 ? result.SpreadRiskDuration : result.ModifiedDuration;
            // Each coefficient is the charge per unit of base value; e.g. a charge of 50,000 on a
            // value of 1,000,000 gives 0.05. A missing charge or zero value gives 0.
            var byScenario = measures.ToDictionary(m => m.Measure, m => m.ChargeByAsset.TryGetValue(asset.Id, out var charge) && result.BaseValue > 0 ? charge / result.BaseValue : 0d);
            // The capital factor is the primary measure's rate clamped to [0, 1].
            var capitalFactor = primaryMeasure == null ? 0 : System.Math.Clamp(byScenario[primaryMeasure], 0d, 1d);

            string buyId = asset.Id + "-BUY";
            // If "-BUY" is taken, -BUY2, -BUY3 … are tried until the ID is free.
            for (int n = 2; heldAssetIds.Contains(buyId); n++) buyId = $"{asset.Id}-BUY{n}";
            // A purchase candidate may buy up to the option's share of the holdings' value (at least the
            // holding's own nominal).
            double cap = System.Math.Max(
                asset.Notional,
                options.PurchaseCapFraction * holdingsValue / System.Math.Max(1e-9, dirty / 100d * result.FxRateToBase));

            // Both the held bond and its purchase candidate share the asset's economics; only the
            // trading permissions, the existing and maximum nominal and the benchmark weight differ.
            MimeNo.Optimiser.GeneratedLot GeneratedBond(string id, bool buy)
            {
                var score = MimeNo.Optimiser.GeneratedInputs.RatingScore(ratingLabel);
                var lot = new MimeNo.Optimiser.GeneratedLot
                {
                    LotId = id,
                    Isin = asset.Id,
                    Name = Text(asset.Name, asset.Id),
                    IssuerId = Text(asset.Issuer, asset.Id),
                    ParentId = Text(asset.IssuerGroup, Text(asset.Issuer, asset.Id)),
                    Country = Country(asset.Currency),
                    Region = Region(asset.Currency),
                    Sector = Sector(asset.AssetClass),
                    Rating = ratingLabel,
                    RatingScore = score < 18 ? score : 10 + System.Math.Max(0, result.Cqs),
                    Currency = asset.Currency,
                    SecurityType = government ? "GOVT" : asset.AssetClass.Equals("Covered bond", System.StringComparison.OrdinalIgnoreCase) ? "COVERED" : "CORP",
                    CouponType = "FIXED",
                    Coupon = asset.CouponRate,
                    Frequency = frequency,
                    DayCount = "ACT/ACT",
                    IssueDate = issue,
                    NextCouponDate = next,
                    Maturity = maturity,
                    Seniority = government ? "SOVEREIGN" : "SENIOR_UNSECURED",
                    Collateral = asset.AssetClass.Equals("Covered bond", System.StringComparison.OrdinalIgnoreCase) ? "COVER_POOL" : "NONE",
                    DirtyPrice = dirty,
                    AccruedInterest = accrued,
                    Yield = result.YieldToMaturity,
                    SpreadBp = result.SolvedValuationSpread * 10000d,
                    ModifiedDuration = result.ModifiedDuration,
                    Convexity = result.Convexity,
                    SpreadDuration = spreadDuration,
                    Pd = government ? 0d : MimeNo.Optimiser.GeneratedInputs.IllustrativeDefaultProbability(ratingLabel),
                    Lgd = 0.45,
                    CapitalFactor = capitalFactor,
                    AmountOutstanding = System.Math.Max(asset.Notional * 10d, 1e6),
                    MinimumIncrement = 1d,
                    ExistingNominal = buy ? 0d : asset.Notional,
                    MaximumNominal = buy ? cap : asset.Notional,
                    AllowBuy = buy,
                    AllowSell = !buy,
                    HalfSpreadBp = government ? options.GovernmentHalfSpreadBp : options.OtherHalfSpreadBp,
                    BenchmarkWeight = buy || holdingsValue <= 0 ? 0d : result.BaseValue / holdingsValue,
                    IdiosyncraticVolatility = government ? 0.002 : 0.01,
                    LiquidityBucket = government ? "LIQUID" : "STANDARD",
                    CashflowSource = "DATED_OVERRIDE",
                    Notes = buy
                        ? "Purchase candidate: more of " + asset.Id + " at today's price."
                        : $"SCR Calculator asset {asset.Id} ({asset.AssetClass}, CIC {asset.CicCode}).",
                };
                lot.CustomText["SCR_ASSET_ID"] = asset.Id;
                lot.CustomText["SCR_CIC"] = asset.CicCode;
                lot.CustomText["SCR_ASSET_CLASS"] = asset.AssetClass;
                return lot;
            }

            foreach (var (bondId, buy) in new[] { (Id: asset.Id, Buy: false), (Id: buyId, Buy: true) })
            {
                var bond = MimeNo.Optimiser.GeneratedInputs.Bond(GeneratedBond(bondId, buy));
                // The BMA per-bond credit-cost table (blank for bonds without one, e.g. sovereigns).
                bond.Text["CREDIT_COST_TABLE"] = costTable;
                // Collateral eligibility and haircut: government bonds only.
                bond.Numbers["COLLATERAL_ELIGIBLE"] = government ? 1 : 0;
                // Non-government bonds get a haircut of 1, which counts nothing of their value as
                // collateral.
                bond.Numbers["COLLATERAL_HAIRCUT"] = government ? MimeNo.Optimiser.ExampleInputs.CollateralHaircut(maturityYears) : 1;
                // Direct holdings: no asset manager or management fee.
                bond.Text["ASSET_MANAGER"] = "";
                bond.Numbers["MGMT_FEE_BP"] = 0;
                // No inflation linkage.
                bond.Numbers["INFLATION_DUR"] = 0;
                input.Bonds.Add(bond);
                // Both rows get the same dated flows, so the held bond and its candidate share
                // their cash flows.
                foreach (var (date, notional, redemption) in flows)
                    input.CashflowOverrides.Add(new MimeNo.Optimiser.FlowOverride(bondId, date, notional, redemption));
                foreach (var m in measures)
                    input.Coefficients.Add(new MimeNo.Optimiser.CoefficientValue(m.Measure, bondId, byScenario[m.Measure]));
            }
        }
        foreach (var m in measures) input.CoefficientDefinitions.Add(new MimeNo.Optimiser.CoefficientDefinition(m.Measure, "MV_RATE", m.Description));

        // Credit-cost tables referenced by the bonds.
        foreach (var (id, (table, rating)) in creditCostTables.OrderBy(k => k.Key, System.StringComparer.Ordinal)) AddCreditTable(input, id, table, rating);
        // The credit-cost haircuts are on when the run has a Bermuda BSCR measure, unless the options say otherwise.
        bool bscrRequired = measures.Any(m => m.Measure == "CAP_BSCR");
        // An explicit option wins; when it is null the haircuts follow whether CAP_BSCR is among
        // the measures.
        bool bscrOnByDefault = options.CreditCostHaircuts ?? bscrRequired;
        input.Settings["CreditCostHaircuts"] = bscrOnByDefault ? "ON" : "OFF";
        if (creditCostTables.Count > 0) notes.Add("Each non-government bond has a BMA default-and-downgrade cost table (CREDIT_COST_TABLE: covered and infrastructure debt Secured Bonds, subordinated debt Subordinated Bonds, other corporate bonds Sr. Unsecured Bonds, senior secured and unitranche corporate loans 1st Lien Bank Loans, other corporate loans Other Bank Loans) at its BSCR rating, from the built-in tables of the BMA's February 2026 workbook. "
            + (bscrOnByDefault ? "They reduce the bonds' cash flows in the cash ledger (CreditCostHaircuts ON"
                + (options.CreditCostHaircuts == null ? ", because the run calculates Bermuda BSCR" : "") + ")."
                : "They are switched off (CreditCostHaircuts OFF"
                + (options.CreditCostHaircuts == null ? ", because the run does not calculate Bermuda BSCR" : "") + "); switch them on for scenario-based approach matching.")
            + " The mapping is by asset class: correct CREDIT_COST_TABLE where the SBA module's Assets mapping differs.");

        // Rounding can leave the weights a little off 1; the last weighted bond takes up the
        // remainder so they sum to exactly 1.
        var candidates = input.Bonds.Where(b => b.N("BENCHMARK_WEIGHT") > 0).ToList();
        if (candidates.Count > 0)
        {
            var residual = candidates[^1];
            residual.Numbers["BENCHMARK_WEIGHT"] += 1 - input.Bonds.Sum(b => b.N("BENCHMARK_WEIGHT"));
        }

        var projectMonths = 12;
        if (holdings.Count > 0)
            projectMonths = System.Math.Max(projectMonths, MonthsTo(asOf, holdings.Max(s => s.Flows[^1].Date)));
        if (options.IncludeLiabilities)
        {
            progress?.Invoke("Projecting the liability payments");
            projectMonths = AddLiabilities(run, input, asOf, projectMonths, notes);
        }
        else notes.Add("Liability payments were not included: the cash account only has to stay nonnegative after the trades.");
        // The projection is capped at 1,200 months (100 years), matching the liability cut-off.
        projectMonths = System.Math.Min(projectMonths, 1200);

        // The settings are written first without funding cash, so the required funding cash can be
        // worked out from them, and then again with it.
        double holdingsBase = System.Math.Max(1, MimeNo.Optimiser.GeneratedInputs.HoldingsValue(input));
        // The first pass writes zero funding cash; RequiredFundingCash and TradingAllowance read
        // these settings, so it must come first.
        foreach (var (key, value) in MimeNo.Optimiser.GeneratedInputs.Settings(asOf, baseCurrency, holdingsBase, 0, projectMonths, options.Objective)) input.Settings[key] = value;

        // With no holdings there is nothing whose receipts could fall short, so no funding cash is
        // needed.
        double cash0 = holdings.Count == 0
            ? 0
            : MimeNo.Optimiser.GeneratedInputs.RequiredFundingCash(input);
        double allowance = MimeNo.Optimiser.GeneratedInputs.TradingAllowance(input);
        double funding = cash0 + allowance;
        // Second pass: the same settings with the funding cash added, which replace the first
        // pass's values.
        foreach (var (key, value) in MimeNo.Optimiser.GeneratedInputs.Settings(asOf, baseCurrency, holdingsBase, funding, projectMonths, options.Objective)) input.Settings[key] = value;
        if (cash0 > 0) notes.Add($"The bonds' own receipts do not meet every liability payment in time, so the optimiser starts with {baseCurrency} {cash0:N0} of cash for them "
                                 + "(part of FundingCash): the least that keeps today's holdings cash-positive. Assets left out of the optimiser also pay cash in practice; set FundingCash to suit.");
        if (allowance > 0) notes.Add($"FundingCash includes {baseCurrency} {allowance:N0} for trading costs (selling and buying back the whole portfolio at the widest half-spread): "
                                     + "with the total market value fixed, sales pay for purchases and the costs come out of cash. A what-if counts only the costs of the proposed trades.");
        MimeNo.Optimiser.GeneratedInputs.AddDefaultRisk(input);

        // The standard constraints, then the matching adjustment measures and the what-if rules.
        if (holdings.Count > 0)
        {
            // Standard constraints come first, so the matching adjustment and what-if constraints
            // take the IDs after them.
            input.Constraints.AddRange(MimeNo.Optimiser.GeneratedInputs.StandardConstraints(input, primaryMeasure, input.CoefficientDefinitions));
            progress?.Invoke("Adding the matching adjustment measures");
            AddMatchingAdjustment(run, package, projection, input, notes);
            AddMatchingRules(input, primaryMeasure, options, notes);
        }
        else notes.Add("The run has no plain fixed-rate bonds to optimise. Add purchase candidates on the Bonds sheet, or build the example workbook.");

        return new OptimiserRunWorkbook
        {
            Input = input,
            Excluded = excluded,
            Measures = measures,
            Notes = notes,
            RunName = run.RunName,
            ValuationDate = asOf,
            PrimaryMeasure = primaryMeasure,
            Holdings = holdings.Count,
            HoldingsValue = holdingsValue,
            ExcludedValue = excluded.Sum(e => e.BaseValue),
            FundingCash = funding,
        };
    }

    // MA_UK and MA_EU for each bond from the matching adjustment analysis (every eligible bond): the MA
    // spread × the spread duration per unit of market value, so each measure sums over the bonds. When
    // any bond is highly predictable, MA_UK_HPCF_EXCESS is ((1 if highly predictable, else 0) − the cap)
    // × MA_UK, so its sum is the highly predictable benefit beyond the cap. Each measure gets a
    // switched-off constraint at today's value.
    private static void AddMatchingAdjustment(
        MimeNo.Models.RunModel run,
        MimeNo.Models.CalculationPackage package,
        MimeNo.Models.AssetCashflowProjectionPackage projection,
        MimeNo.Optimiser.PortfolioInput input,
        System.Collections.Generic.List<string> notes)
    {
        MimeNo.Models.MatchingAdjustmentReport ma;
        // A failure in the matching adjustment analysis only drops these measures and adds a note;
        // out-of-memory is rethrown.
        try { ma = MimeNo.Engine.MatchingAdjustment.MatchingAdjustmentAnalysis.Build(run, package, projection); }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        {
            notes.Add("The matching adjustment measures were left out: " + ex.Message);
            return;
        }
        var maBond = ma.Bonds.GroupBy(b => b.AssetId, System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
        // A bond's benefit is the MA spread in decimal times the spread duration; e.g. 80 bp × 6 =
        // 0.048. A missing spread or a "Not eligible" status gives 0.
        double benefit(MimeNo.Models.MatchingAdjustmentBondResult r) => r.MaSpreadBp is { } bp && r.Status != "Not eligible" ? bp / 10000d * r.SpreadDuration : 0d;
        double cap = ma.HighlyPredictableBenefitCap;
        bool anyHpf = false;
        var held = new System.Collections.Generic.Dictionary<string, (double Uk, double Eu, double Hpcf)>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var bond in input.Bonds)
        {
            // Rows are matched by SCR_ASSET_ID, so a purchase candidate takes the same benefit as
            // its held bond.
            maBond.TryGetValue(bond.T("SCR_ASSET_ID"), out var b);
            double uk = b == null ? 0 : benefit(b.Uk);
            double eu = b == null ? 0 : benefit(b.Eu);
            // With cap c, a highly predictable bond contributes (1 − c) × MA_UK and any other bond
            // −c × MA_UK; e.g. c = 0.35 gives 0.65 and −0.35. The sum is not positive exactly when
            // highly predictable benefit is at most c of the total.
            double hpcf = b == null ? 0 : ((b.HighlyPredictable ? 1d : 0d) - cap) * uk;
            anyHpf |= b?.HighlyPredictable ?? false;
            held[bond.Id] = (uk, eu, hpcf);
        }
        var measures = new System.Collections.Generic.List<(string Name, System.Func<(double Uk, double Eu, double Hpcf), double> Of, string Description)>
        {
            (MaUkMeasure, v => v.Uk, "UK matching adjustment benefit: MA spread (UK rules) × spread duration per unit of market value; summed, the value-weighted MA benefit. Higher is better."),
            (MaEuMeasure, v => v.Eu, "EU matching adjustment benefit: MA spread (EU rules) × spread duration per unit of market value. Higher is better."),
        };
        // The excess measure is written only when some bond is highly predictable.
        if (anyHpf) measures.Add((MaHpcfMeasure, v => v.Hpcf, $"UK benefit of highly predictable assets beyond {cap:P0} of the total: (1 if highly predictable, else 0) − {cap:P0}, times MA_UK. Keep the sum at or below 0."));
        foreach (var (measure, of, description) in measures)
        {
            input.CoefficientDefinitions.Add(new MimeNo.Optimiser.CoefficientDefinition(measure, "MV_RATE", description));
            foreach (var bond in input.Bonds)
                input.Coefficients.Add(new MimeNo.Optimiser.CoefficientValue(measure, bond.Id, System.Math.Round(of(held[bond.Id]), 10)));
        }
        // A switched-off constraint per measure, bounded at today's value of the existing holdings.
        string currency = input.BaseCurrency;
        // New IDs continue after the highest numeric "Cnnn" ID; IDs that do not parse count as 0.
        int id = input.Constraints.Select(c => int.TryParse(c.Id.TrimStart('C'), System.Globalization.NumberStyles.Integer, Inv, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        foreach (var (measure, which) in new[] { (MaUkMeasure, "UK"), (MaEuMeasure, "EU") })
        {
            var today = Today(measure);
            input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
            {
                Id = $"C{id++:000}", Enabled = false, Type = "COEFFICIENT_SUM", Basis = "MARKET_VALUE", Metric = measure,
                Lower = System.Math.Floor(today),
                Description = $"{measure}: the {which} matching adjustment benefit (Σ market value × spread duration × MA spread) at least today's {currency} {today.ToString("N0", Inv)}. Switch on to keep it.",
            });
        }
        if (anyHpf)
        {
            var today = Today(MaHpcfMeasure);
            input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
            {
                Id = $"C{id++:000}", Enabled = false, Type = "COEFFICIENT_SUM", Basis = "MARKET_VALUE", Metric = MaHpcfMeasure,
                Upper = System.Math.Max(0, System.Math.Ceiling(today)),
                Description = $"Highly predictable assets give at most {cap:P0} of the UK matching adjustment benefit (PRA). Switch on to hold the limit"
                              + (today > 0 ? $"; today they give more, so the bound is today's {currency} {today.ToString("N0", Inv)} excess." : "."),
            });
        }
        notes.Add($"MA_UK and MA_EU are each bond's matching adjustment benefit (MA spread × spread duration) from the Matching adjustment analysis"
                  + (ma.IllustrativeTable ? ", with the ILLUSTRATIVE fundamental spreads" : $" ({ma.TableSource})")
                  + ", for every eligible bond whether or not it is in an MA portfolio, and the highly predictable limit over all of them. Their constraints are off; switch them on to keep the benefit at least today's.");
        double Today(string measure)
        {
            var of = measures.First(m => m.Name == measure).Of;
            // Only existing holdings count, at their existing value, so candidates add nothing to
            // today's figure.
            return input.Bonds
                .Where(b => b.N("EXISTING_NOMINAL") > 0)
                .Sum(b => MimeNo.Optimiser.GeneratedInputs.ExistingValue(input, b) * System.Math.Round(of(held[b.Id]), 10));
        }
    }

    /// <summary>
    /// The bond's BMA credit-cost table and BSCR rating (<c>1</c> = AAA … <c>8</c> = worst): direct loans
    /// other than policy loans and real-estate secured loans → 1st Lien Bank Loans (senior secured or
    /// unitranche) or Other Bank Loans; covered and infrastructure debt → Secured Bonds; bonds whose name
    /// marks them subordinated, Tier 2, AT1 or junior → Subordinated Bonds; other bonds → Sr. Unsecured
    /// Bonds. Government bonds: <c>null</c>, no credit-cost table.
    /// </summary>
    internal static (string Table, int Rating)? CreditCostMapping(MimeNo.Models.AssetInput asset, MimeNo.Models.AssetResult result)
    {
        if (GovernmentClasses.Contains(asset.AssetClass)) return null;
        var name = (asset.Name ?? "").ToUpperInvariant();

        // Policy loans and real-estate secured loans fall through to the bond tables.
        var table = asset.IsDirectLoanMortgage && !asset.LoanSubtype.Equals("Policy loan", System.StringComparison.OrdinalIgnoreCase)
                    && !MimeNo.Models.DirectLoanMortgageCatalog.IsRealEstateSecured(asset.LoanSubtype, asset.LoanCollateralType)
            ? (asset.LoanSeniorityResolved is "Senior secured" or "Unitranche" ? "1st Lien Bank Loans" : "Other Bank Loans")
            : ((asset.AssetClass.Equals("Covered bond", System.StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("Infrastructure debt", System.StringComparison.OrdinalIgnoreCase))
                ? "Secured Bonds"
                : (name.Contains("SUBORDINATED", System.StringComparison.Ordinal) || name.Contains("TIER 2", System.StringComparison.Ordinal) || name.Contains("AT1", System.StringComparison.Ordinal) || name.Contains("JUNIOR", System.StringComparison.Ordinal)
                    ? "Subordinated Bonds" : "Sr. Unsecured Bonds"));

        // The resolved rating is clamped into the table's range 1 to 8.
        var rating = System.Math.Clamp(MimeNo.Engine.Bermuda.BermudaBscrEngine.ResolveRating(asset, result), 1, 8);
        return (table, rating);
    }

    /// <summary>The credit-cost table identity stamped in the input: the class's name (punctuation to underscores) and the BSCR rating.</summary>
    internal static string CreditTableId(string table, int rating)
        => new string([.. table.ToUpperInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')]).Replace("__", "_").Trim('_') + "_R" + rating.ToString(Inv);

    /// <summary>Adds one table's year-by-year cost from the built-in tables: the default rate plus the downgrade rate (rounded to two decimals), percent in the table, decimals on the input.</summary>
    private static void AddCreditTable(MimeNo.Optimiser.PortfolioInput input, string id, string table, int rating)
    {
        var rows = MimeNo.Models.BuiltIn.BuiltInSbaCreditCostTables.Rows.Where(r => r.TableId.Equals(table, System.StringComparison.OrdinalIgnoreCase)).ToList();
        // One point per tenor year, in ascending order; the default and downgrade rows of a year
        // are summed separately.
        foreach (var year in rows.Select(r => r.TenorYear).Distinct().Order())
        {
            var defaultRate = rows.Where(r => r.TenorYear == year && r.Component == "Default").Sum(r => r.Rate(rating));
            // Only the downgrade rate is rounded to two decimals (midpoints away from zero); rates
            // are percent in the table and divided by 100 on the input.
            var downgradeRate = System.Math.Round(rows.Where(r => r.TenorYear == year && r.Component == "Downgrade").Sum(r => r.Rate(rating)) * 100, 2, System.MidpointRounding.AwayFromZero) / 100;
            input.CreditCostTables.Add(new MimeNo.Optimiser.CreditCostPoint(
                id, year, (defaultRate + downgradeRate) / 100, $"BMA {table}, BSCR rating {rating}: default {defaultRate:0.##}% + downgrade {downgradeRate:0.##}% a year (built-in, SCR_Comprehensive_Layout2_BusinessReady_6.0.92.xlsx)"));
        }
    }

    // The cost-of-capital settings and the switched-off what-if rules: collateral cover, the run-off
    // portfolio's rating score, and reinvestment and disinvestment with their caps.
    private static void AddMatchingRules(MimeNo.Optimiser.PortfolioInput input, string primary, OptimiserBuildOptions options, System.Collections.Generic.List<string> notes)
    {
        static string Share(double v) => v.ToString("0.##%", Inv);
        input.Settings["CostOfCapitalRate"] = (options.CostOfCapitalRate).ToString("R", Inv);
        // With no primary measure, the capital cost measure falls back to "CAPITAL".
        input.Settings["CapitalCostMeasure"] = primary ?? "CAPITAL";
        // No liquidity limits.
        input.Settings["LiquidityMaxShareOfOutstanding"] = "0";
        input.Settings["LiquidityAdvMultiple"] = "0";
        input.Settings["LiquidityMinimumOutstanding"] = "0";

        string currency = input.BaseCurrency;
        // IDs continue after any constraints already present, including the matching adjustment
        // ones.
        int id = input.Constraints.Select(c => int.TryParse(c.Id.TrimStart('C'), System.Globalization.NumberStyles.Integer, Inv, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        string NextId() => $"C{id++:000}";

        // Collateral cover: the collateral-eligible government bonds, after each rate scenario's price
        // change and their haircuts, cover at least the bound the user enters.
        if (input.Bonds.Any(b => b.N("COLLATERAL_ELIGIBLE") == 1))
            foreach (var scenarioId in RateScenarioIds.Where(s => input.Scenarios.Any(x => x.Id == s)))
                input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
                {
                    Id = NextId(), Enabled = false, Type = "COLLATERAL", Filter = "COLLATERAL_ELIGIBLE=TRUE",
                    Basis = "MARKET_VALUE", Metric = "COLLATERAL_HAIRCUT", Scenario = scenarioId, Lower = 0,
                    Description = $"Collateral: the government bonds, after the {scenarioId} price change and their haircuts, cover at least LOWER — enter the margin the run's derivatives would need in that scenario ({currency}). Switch on to hold it.",
                });

        // Portfolio rating score: the run-off portfolio's market-value-weighted rating score at each
        // year-end, for up to 20 years, at most today's plus one, rounded up.
        var existingBonds = input.Bonds.Where(b => b.N("EXISTING_NOMINAL") > 0).ToList();
        double Mv(MimeNo.Optimiser.Bond b) => MimeNo.Optimiser.GeneratedInputs.ExistingValue(input, b);
        double existingMv = existingBonds.Sum(Mv);
        if (existingMv > 0)
        {
            double today = existingBonds.Sum(b => Mv(b) * b.N("RATING_SCORE")) / existingMv;
            // The rating check runs to 20 years or the horizon, whichever comes first.
            var projection = input.AsOf.AddYears(20) < input.Horizon ? input.AsOf.AddYears(20) : input.Horizon;
            input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
            {
                Id = NextId(), Enabled = false, Type = "AVERAGE", Basis = "RUNOFF_VALUE",
                Metric = "RATING_SCORE", CheckFrequency = "ANNUAL", Start = input.AsOf, End = projection,
                Upper = System.Math.Ceiling(today + 1),
                Description = $"The run-off portfolio's average rating score (AAA = 1, BBB = 9) at most {System.Math.Ceiling(today + 1):0} at every year-end to {projection:yyyy} (today's is {today:0.0}). Switch on to hold it.",
            });
        }

        // The reinvestment and disinvestment rules and their caps are measured against liability
        // payments, so they are skipped without liabilities.
        if (input.Liabilities.Count == 0) return;
        // The curve for the base currency is used when present; otherwise the name follows the
        // {CCY}_RFR pattern AddCurves writes.
        var discountCurve = input.Curves.FirstOrDefault(c => c.Currency == currency)?.CurveId ?? currency + "_RFR";
        // The basis is at least 1 so the rule has a positive scale with a tiny portfolio.
        double reinvestBasis = System.Math.Max(1, System.Math.Round(existingMv));

        // Reinvestment (lending) and disinvestment (borrowing) rules at the risk-free curve plus the
        // options' margins, written switched off, with their caps as shares of each year's liability payments.
        input.FutureRules.Add(new MimeNo.Optimiser.FutureRule(
            "REINVEST", "REINVESTMENT", false, currency, discountCurve, "ADJACENT", "", 1, 0, true,
            "LEND", options.ReinvestmentMarginBp, 0, reinvestBasis, reinvestBasis * 3, 0, 0));
        input.FutureRules.Add(new MimeNo.Optimiser.FutureRule(
            "DISINVEST", "TRANSFER", false, currency, discountCurve, "ADJACENT", "", 1, 0, true,
            "BORROW", options.DisinvestmentMarginBp, 0, reinvestBasis, reinvestBasis * 3, 0, 0));
        input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
        {
            Id = NextId(), Enabled = false, Type = "FUTURE_NOTIONAL", Basis = "LIABILITY_SHARE",
            Metric = "REINVESTMENT", CheckFrequency = "CALENDAR", Upper = options.ReinvestmentCapShare,
            Description = $"Reinvestment each year at most {Share(options.ReinvestmentCapShare)} of that year's liability payments. Switch on with the REINVEST rule (ReinvestmentRules).",
        });
        input.Constraints.Add(new MimeNo.Optimiser.ConstraintRule
        {
            Id = NextId(), Enabled = false, Type = "FUTURE_NOTIONAL", Basis = "LIABILITY_SHARE",
            Metric = "TRANSFER_BORROW", CheckFrequency = "CALENDAR", Upper = options.DisinvestmentCapShare,
            Description = $"Borrowing (disinvestment) each year at most {Share(options.DisinvestmentCapShare)} of that year's liability payments. Switch on with the DISINVEST rule (SwapRules).",
        });

        notes.Add($"Reinvestment (REINVEST, risk-free + {options.ReinvestmentMarginBp:0} bp) and borrowing as disinvestment (DISINVEST, risk-free + {options.DisinvestmentMarginBp:0} bp) are written switched off, "
                  + $"with caps of {Share(options.ReinvestmentCapShare)} and {Share(options.DisinvestmentCapShare)} of each year's liability payments (FUTURE_NOTIONAL, BASIS LIABILITY_SHARE). "
                  + "Enter your own values for the margins and caps: your reinvestment spread net of default and downgrade costs, your cost of selling and your own limits.");
    }

    /// <summary>
    /// The run's Base technical interest rate curves as the optimiser's <c>CurvePoint</c>s (a <c>CurveId</c>
    /// per currency: <c>{CCY}_RFR</c>, rates converted to continuous compounding), preferring the run's
    /// regime. A currency without a curve takes the base currency's curve, or a flat 3% curve if there is
    /// none; a single-point curve gets a second point a year later. Rates must be above −99%.
    /// </summary>
    private static void AddCurves(MimeNo.Models.RunModel run, MimeNo.Optimiser.PortfolioInput input, System.DateTime asOf, System.Collections.Generic.List<string> notes)
    {
        var points = run.Curves.Where(c => c.Scenario == MimeNo.Models.CurveScenario.Base && c.CurveType == MimeNo.Models.CurveType.RFR).ToList();
        (double TenorYears, double Rate)[] Collect(string currency)
        {
            var ofCurrency = points.Where(c => c.Currency.Equals(currency, System.StringComparison.OrdinalIgnoreCase)).ToList();
            var ofRegime = ofCurrency.Where(c => c.Regime == run.Regime).ToList();
            // Regime-matched points win; other regimes are used only when none match. Each tenor,
            // rounded to six decimals, keeps its first rate.
            return (ofRegime.Count > 0 ? ofRegime : ofCurrency)
                .Where(c => c.TenorYears is >= 0 and <= 150 && double.IsFinite(c.Rate) && c.Rate > -0.99)
                .GroupBy(c => System.Math.Round(c.TenorYears, 6))
                .OrderBy(g => g.Key)
                .Select(g => (g.Key, g.First().Rate))
                .ToArray();
        }
        var baseCurve = Collect(input.BaseCurrency);
        foreach (var fx in input.Fx.Select(f => f.Currency))
        {
            var curve = Collect(fx);
            if (curve.Length == 0 && baseCurve.Length > 0) { curve = baseCurve; notes.Add($"The run has no {fx} risk-free curve; the {input.BaseCurrency} curve is used for {fx} on the Curves sheet."); }
            // Currencies are processed in FX order, with the base currency first, so the fallback
            // notes name the base curve.
            if (curve.Length == 0) { curve = new[] { (1d, 0.03), (30d, 0.03) }; notes.Add($"The run has no {fx} risk-free curve; a flat 3% curve is written. Replace it on the Curves sheet."); }
            // A single point is repeated a year later so every curve has at least two points.
            if (curve.Length == 1) curve = new[] { curve[0], (curve[0].TenorYears + 1, curve[0].Rate) };
            foreach (var (tenor, rate) in curve)
                input.Curves.Add(new MimeNo.Optimiser.CurvePoint(fx + "_RFR", fx, tenor, System.Math.Log(1 + rate), asOf));
        }
    }

    /// <summary>The run's Base liability valuation cash flows as the optimiser's <c>Liability</c> rows, summed per currency per month (dated at the month end; a payment in today's own month moves to the next month end). Returns the projection length in months, extended to the latest liability payment.</summary>
    private static int AddLiabilities(MimeNo.Models.RunModel run, MimeNo.Optimiser.PortfolioInput input, System.DateTime asOf, int months, System.Collections.Generic.List<string> notes)
    {
        var fxCurrencies = input.Fx.Select(f => f.Currency).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var byMonth = new System.Collections.Generic.Dictionary<(string Currency, System.DateTime Date), double>();
        var unmappable = new System.Collections.Generic.List<string>();
        foreach (var template in run.Liabilities)
        {
            // Liabilities in a currency with no FX rate are listed as unmappable and skipped.
            if (!fxCurrencies.Contains(template.Currency)) { unmappable.Add(template.Id); continue; }
            System.Collections.Generic.IReadOnlyList<MimeNo.Models.Cashflow> flows;
            try { flows = MimeNo.Engine.SolvencyCalculationEngine.BaseLiabilityValuationCashflows(run, template); }
            catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException or System.IO.InvalidDataException)
            { unmappable.Add(template.Id); continue; }
            foreach (var cf in flows.Where(f => f.TimeYears > 0 && double.IsFinite(f.Amount)))
            {
                // Year fractions become days on a 365.25-day year, then move to their month end.
                var date = asOf.AddDays(System.Math.Round(cf.TimeYears * 365.25));
                var monthEnd = new System.DateTime(date.Year, date.Month, 1).AddMonths(1).AddDays(-1);
                // A payment landing in or before today's month moves to the end of next month, so
                // every liability date is after the valuation date.
                if (monthEnd <= asOf) monthEnd = new System.DateTime(asOf.Year, asOf.Month, 1).AddMonths(2).AddDays(-1);
                var key = (template.Currency.ToUpperInvariant(), monthEnd);
                byMonth[key] = (byMonth.GetValueOrDefault(key) + cf.Amount);
            }
        }
        if (unmappable.Count > 0) notes.Add("Liabilities without valuation cash flows or FX were left out: " + string.Join(", ", unmappable.Take(10)) + (unmappable.Count > 10 ? ", …" : "") + ".");
        var stubEnd = new System.DateTime(asOf.Year, asOf.Month, 1).AddMonths(1200).AddDays(-1); // payments beyond 100 years are left out
        double positive = 0, beyond = 0;
        foreach (var ((currency, date), amount) in byMonth.OrderBy(kv => kv.Key.Date).ThenBy(kv => kv.Key.Currency, System.StringComparer.Ordinal))
        {
            // Net inflows are totalled in base currency for the note and never written.
            if (amount <= 0) { positive += -amount * input.FxFor(currency); continue; } // only payments count
            // Months after the 1,200-month stub end are totalled in base currency for the note and
            // left out.
            if (date > stubEnd) { beyond += amount * input.FxFor(currency); continue; }
            input.Liabilities.Add(new MimeNo.Optimiser.Liability(date, currency, System.Math.Round(amount, 2), "Liability valuation cash flows (Base), month total"));
            months = System.Math.Max(months, MonthsTo(asOf, date));
        }
        if (positive > 0.5) notes.Add($"Months in which the liabilities pay in more than out (net {input.BaseCurrency} {positive:N0} in all) are left out; the optimiser takes payments only.");
        if (beyond > 0.5) notes.Add($"Liability payments beyond 100 years ({input.BaseCurrency} {beyond:N0}) are outside the optimiser's horizon and left out.");
        return months;
    }

    /// <summary>
    /// Counts months inclusively; e.g. from January to the following March is 3. Always at least 1.
    /// </summary>
    private static int MonthsTo(System.DateTime asOf, System.DateTime date) => System.Math.Max(1, (date.Year - asOf.Year) * 12 + (date.Month - asOf.Month) + 1);

    private static string Text(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    private static string Sector(string assetClass) => assetClass.ToUpperInvariant() switch
    {
        "SOVEREIGN BOND" or "NOMINAL GILT" or "US TREASURY" => "GOVERNMENT",
        "COVERED BOND" => "COVERED",
        "INFRASTRUCTURE DEBT" => "INFRASTRUCTURE",
        _ => "CORPORATE",
    };
    private static string Country(string currency) => currency.ToUpperInvariant() switch
    {
        "GBP" => "GB", "EUR" => "EU", "USD" => "US", "JPY" => "JP", "CHF" => "CH", "CAD" => "CA",
        "AUD" => "AU", "NZD" => "NZ", "HKD" => "HK", "SGD" => "SG", "CNY" => "CN", "KRW" => "KR",
        "ZAR" => "ZA", "SEK" => "SE", "NOK" => "NO", "DKK" => "DK", _ => currency.Length >= 2 ? currency.ToUpperInvariant()[..2] : "XX",
    };
    private static string Region(string currency) => currency.ToUpperInvariant() switch
    {
        "USD" or "CAD" or "BRL" or "MXN" => "AMERICAS",
        "CNY" or "JPY" or "AUD" or "NZD" or "HKD" or "SGD" or "KRW" or "INR" or "TWD" => "ASIA_PACIFIC",
        "ZAR" => "AFRICA",
        _ => "EUROPE",
    };
}
